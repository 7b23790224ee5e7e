#!/usr/bin/env bash
# Prepares this machine for the service host (README "Service host"): in the program data folder the
# service's keys, the certificate AtcCert.pfx and the preferences (database: the SQL Server stand-in,
# sa login); beside ToolControlServiceHost.exe this machine's WCF config files, which the preference
# IsServiceModelOverriddenByConfigFiles keeps: the generated ones less what Mono's WCF lacks.
# Usage: setup-this-machine.sh <data folder> [<service port> [<database name>]]
#        (HOST_BIN: the host's folder, default ToolControlServiceHost/bin/Debug)
set -euo pipefail
export DATA=$(realpath -m "$1") PORT=${2:-8000} DATABASE=${3:-ToolControl}
export SERVER=${SQLSERVER_STANDIN:-127.0.0.1,14330} SA_PASSWORD=${SQLSERVER_STANDIN_SA_PASSWORD:-StandIn#2024}
export HOST_BIN=$(realpath "${HOST_BIN:-$(dirname "$0")/bin/Debug}")
mkdir -p "$DATA"

# The certificate, its password encrypted as Common.Encryption.LegacyDesDecrypt reads it (DES-CBC,
# key "KEY1" and IV "IV01" in UTF-16).
export CERT_PASSWORD=$(openssl rand -hex 16)
openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 3650 \
    -keyout "$DATA/AtcCert.key" -out "$DATA/AtcCert.crt" 2>/dev/null
openssl pkcs12 -export -legacy -in "$DATA/AtcCert.crt" -inkey "$DATA/AtcCert.key" -out "$DATA/AtcCert.pfx" -passout env:CERT_PASSWORD
rm "$DATA/AtcCert.key" "$DATA/AtcCert.crt"
credential=$(printf %s "$CERT_PASSWORD" | openssl enc -des-cbc -provider legacy -provider default \
    -K 4b00450059003100 -iv 4900560030003100 | base64 -w0)

ProgramDataFolderOverride="$DATA" csharp -r:"$HOST_BIN/System.Web.Http.dll" -r:"$HOST_BIN/ToolControlCore.dll" -r:"$HOST_BIN/ToolControlService.dll" \
    -r:"$HOST_BIN/ToolControlServiceHost.exe" -e '
try
{
    Func<string, string> env = Environment.GetEnvironmentVariable;
    ToolControlService.ServiceKeyManager.MakeNewAsymmetricKeys();
    var preferences = new ToolControlSystem.ServicePreferences
    {
        DatabaseServer = env("SERVER"), DatabaseName = env("DATABASE"), DatabaseUser = "sa", DatabaseUseWindowsAuthentication = false,
        DatabasePassword_V9_0_6_X = ToolControlOperations.KeyManager.EncryptKey(env("SA_PASSWORD")),
        ServicePort = int.Parse(env("PORT")), ServiceStreamingPort = int.Parse(env("PORT")) + 1,
    };
    Environment.CurrentDirectory = env("HOST_BIN");
    ToolControlServiceHost.ConfigFileUpdater.Update(preferences);
    preferences.IsServiceModelOverriddenByConfigFiles = true;
    new ToolControlService.FileManagement.ServicePreferencesFileManager().SaveToFile(preferences);
}
catch (Exception e)
{
    Console.Error.WriteLine(e);
    Environment.Exit(1);
}'

# Mono resolves no quoted assembly name in a type name, has no netHttpBinding, no netTcpBinding
# Message security (secure conversation) and no reliable sessions; it listens for "localhost" on
# every interface, for 127.0.0.1 on that one.
cd "$HOST_BIN"
sed -i 's|net.tcp://localhost:|net.tcp://127.0.0.1:|' services.config
sed -i "s/, 'ToolControlServiceHost'/, ToolControlServiceHost/" extensions.config
sed -i -e '/<netHttpBinding>/,/<\/netHttpBinding>/d' -e '/<reliableSession /d' \
    -e '/<security mode="Message">/,/<\/security>/c\        <security mode="None" />' bindings.config
sed -i -e "s|\"AtcCert.pfx\"|\"$DATA/AtcCert.pfx\"|" -e "s|CERTIFICATE_CREDENTIAL_PLACEHOLDER|$credential|" behaviors.config
echo "Prepared $DATA and the config files in $HOST_BIN (net.tcp port $PORT)"
