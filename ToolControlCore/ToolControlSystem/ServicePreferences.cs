/*
 * Holds the service's settings: the database connection and administrator credentials, the service
 * names, and the ports of the TCP, streaming, HTTPS and API HTTP/HTTPS endpoints. It also holds a
 * file server path and an attachments switch. Each property reads a private field that starts with
 * a default and is written through the base class's SetProperty. ServicePreferencesValidator reads
 * these values to check required fields and ports, and LogInfo renders them as one log line.
 * Nothing in this class encrypts, decrypts or converts the password fields; they are held as plain
 * strings.
 */
using System.Text;
using Common;

namespace ToolControlSystem
{
    /// <summary>
    /// The service's settings, kept as XML in the program data folder and edited by Service_Config.
    /// Passwords are stored encrypted; the unsuffixed and V9_0_5_X passwords are older formats
    /// that are converted to <see cref="DatabasePassword_V9_0_6_X"/>.
    /// </summary>
    public class ServicePreferences : NotifyPropertyChangedBase
    {
        private string mDatabaseServer = "localhost";
        private string mDatabaseName = "ToolControl";
        private string mDatabaseUser = "ToolControlUser";
        /// <summary>
        /// False by default, so SQL Server authentication is assumed and
        /// ServicePreferencesValidator requires DatabaseUser until this is set.
        /// </summary>
        private bool mDatabaseUseWindowsAuthentication;
        private string mDatabasePassword;
        private string mDatabasePassword_V9_0_5_X;
        private string mDatabasePassword_V9_0_6_X;
        private string mAdminDatabaseUser;
        private string mAdminDatabasePassword;
        private bool mUseServiceForDbCalls;
        private string mServiceName = "ToolControlService";
        private string mWindowsServiceName = "ToolControlService";
        /// <summary>
        /// The TCP service is enabled by default, so the validator checks this port and the
        /// streaming port. The defaults 8000, 8001, 8443, 8080 and 8444 are all distinct and in
        /// range, so unchanged settings pass the port checks.
        /// </summary>
        private int mServicePort = 8000;
        private int mServiceStreamingPort = 8001;
        private bool mIsTcpServiceEnabled = true;
        /// <summary>
        /// HTTPS and both API endpoints start disabled, so validation ignores their ports and the
        /// HTTPS host name until they are switched on.
        /// </summary>
        private bool mIsHttpsServiceEnabled;
        private string mServiceHttpsHostName = "localhost";
        private int mServiceHttpsPort = 8443;
        private bool mIsApiHttpEnabled;
        private int mApiHttpPort = 8080;
        private bool mIsApiHttpsEnabled;
        private int mApiHttpsPort = 8444;
        private bool mIsServiceModelOverriddenByConfigFiles;
        private string mFileServerPath;
        private bool mDisableAttachments;

        /// <summary>
        /// Each setter passes the backing field by reference to SetProperty. Writing a field
        /// directly elsewhere would bypass whatever the base class does there.
        /// </summary>
        public string DatabaseServer { get => mDatabaseServer; set => SetProperty(ref mDatabaseServer, value); }
        public string DatabaseName { get => mDatabaseName; set => SetProperty(ref mDatabaseName, value); }
        public string DatabaseUser { get => mDatabaseUser; set => SetProperty(ref mDatabaseUser, value); }
        public bool DatabaseUseWindowsAuthentication { get => mDatabaseUseWindowsAuthentication; set => SetProperty(ref mDatabaseUseWindowsAuthentication, value); }
        /// <summary>Legacy (DES) encrypted password.</summary>
        public string DatabasePassword { get => mDatabasePassword; set => SetProperty(ref mDatabasePassword, value); }
        public string DatabasePassword_V9_0_5_X { get => mDatabasePassword_V9_0_5_X; set => SetProperty(ref mDatabasePassword_V9_0_5_X, value); }
        public string DatabasePassword_V9_0_6_X { get => mDatabasePassword_V9_0_6_X; set => SetProperty(ref mDatabasePassword_V9_0_6_X, value); }
        public string AdminDatabaseUser { get => mAdminDatabaseUser; set => SetProperty(ref mAdminDatabaseUser, value); }
        public string AdminDatabasePassword { get => mAdminDatabasePassword; set => SetProperty(ref mAdminDatabasePassword, value); }
        public bool UseServiceForDbCalls { get => mUseServiceForDbCalls; set => SetProperty(ref mUseServiceForDbCalls, value); }
        public string ServiceName { get => mServiceName; set => SetProperty(ref mServiceName, value); }
        public string WindowsServiceName { get => mWindowsServiceName; set => SetProperty(ref mWindowsServiceName, value); }
        public int ServicePort { get => mServicePort; set => SetProperty(ref mServicePort, value); }
        public int ServiceStreamingPort { get => mServiceStreamingPort; set => SetProperty(ref mServiceStreamingPort, value); }
        public bool IsTcpServiceEnabled { get => mIsTcpServiceEnabled; set => SetProperty(ref mIsTcpServiceEnabled, value); }
        public bool IsHttpsServiceEnabled { get => mIsHttpsServiceEnabled; set => SetProperty(ref mIsHttpsServiceEnabled, value); }
        public string ServiceHttpsHostName { get => mServiceHttpsHostName; set => SetProperty(ref mServiceHttpsHostName, value); }
        public int ServiceHttpsPort { get => mServiceHttpsPort; set => SetProperty(ref mServiceHttpsPort, value); }
        public bool IsApiHttpEnabled { get => mIsApiHttpEnabled; set => SetProperty(ref mIsApiHttpEnabled, value); }
        public int ApiHttpPort { get => mApiHttpPort; set => SetProperty(ref mApiHttpPort, value); }
        public bool IsApiHttpsEnabled { get => mIsApiHttpsEnabled; set => SetProperty(ref mIsApiHttpsEnabled, value); }
        public int ApiHttpsPort { get => mApiHttpsPort; set => SetProperty(ref mApiHttpsPort, value); }
        /// <summary>When set, the host leaves the WCF config files as they are instead of rewriting them.</summary>
        public bool IsServiceModelOverriddenByConfigFiles { get => mIsServiceModelOverriddenByConfigFiles; set => SetProperty(ref mIsServiceModelOverriddenByConfigFiles, value); }
        public string FileServerPath { get => mFileServerPath; set => SetProperty(ref mFileServerPath, value); }
        public bool DisableAttachments { get => mDisableAttachments; set => SetProperty(ref mDisableAttachments, value); }

        /// <summary>
        /// The settings for the log; passwords are reported only as set or not set.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder("ServicePreferences: ");
            sb.Append($"DatabaseServer={DatabaseServer}; DatabaseName={DatabaseName}; DatabaseUser={DatabaseUser}; ");
            // Only the current-format password is reported, and it appears under the label
            // DatabasePassword. The older DatabasePassword and DatabasePassword_V9_0_5_X fields,
            // and AdminDatabasePassword, never appear in the line.
            sb.Append($"WindowsAuthentication={DatabaseUseWindowsAuthentication}; DatabasePassword={IsSet(DatabasePassword_V9_0_6_X)}; ");
            // Strings are inserted as they are. AdminDatabaseUser has no default, so a fresh
            // instance logs "AdminDatabaseUser=;" with nothing after the equals sign.
            sb.Append($"AdminDatabaseUser={AdminDatabaseUser}; UseServiceForDbCalls={UseServiceForDbCalls}; ");
            sb.Append($"ServiceName={ServiceName}; WindowsServiceName={WindowsServiceName}; ");
            sb.Append($"Tcp={IsTcpServiceEnabled} (port {ServicePort}, streaming {ServiceStreamingPort}); ");
            // With the defaults this produces "Https=False (localhost:8443); ".
            sb.Append($"Https={IsHttpsServiceEnabled} ({ServiceHttpsHostName}:{ServiceHttpsPort}); ");
            sb.Append($"ApiHttp={IsApiHttpEnabled} ({ApiHttpPort}); ApiHttps={IsApiHttpsEnabled} ({ApiHttpsPort}); ");
            sb.Append($"ServiceModelOverriddenByConfigFiles={IsServiceModelOverriddenByConfigFiles}; ");
            // The last entry has no trailing separator, so the returned line ends with the
            // DisableAttachments value.
            sb.Append($"FileServerPath={FileServerPath}; DisableAttachments={DisableAttachments}");
            return sb.ToString();
        }

        /// <summary>
        /// Null and "" count as not set. A string of spaces counts as set. The value itself is
        /// never returned.
        /// </summary>
        private static string IsSet(string value) => string.IsNullOrEmpty(value) ? "not set" : "set";
    }
}
