using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Common;
using LicenseVendor;
using Microsoft.Win32;
using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    public static class LicensingHelper
    {
        /// <summary>
        /// The installed licence when it validates for this installation, otherwise null.
        /// </summary>
        /// <param name="quiet">true leaves the outcome out of the log</param>
        public static LicenseInfo GetCurrent(bool quiet)
        {
            var path = new FileTypesLocator(FileTypes.License).FullPath;
            LicenseInfo license = null;
            try
            {
                license = File.Exists(path) ? XmlReaderSafe.ReadFromXmlFile<LicenseInfo>(path) : null;
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ErrorExternal, $"License {path} unreadable: {e.Message}");
            }

            var result = LicenseValidationCheck(license, GetInstallationId(quiet));
            if (!quiet)
            {
                Log.Write(result == ConditionCodes.Success
                    ? $"License {path}: tool cribs {license.NumberOfToolCribInstances}, tool crib seats {license.NumberOfToolCribSeats}, customer API {license.CustomerApiEnabled}, products {string.Join(", ", license.Products.Select(p => p.Name))}"
                    : $"License {path}: {result}");
            }
            return result == ConditionCodes.Success ? license : null;
        }

        /// <summary>
        /// Identifies this installation's machine, for the licence to be issued for; null when the
        /// machine's identity cannot be read.
        /// </summary>
        /// <param name="quiet">true leaves the id out of the log</param>
        public static string GetInstallationId(bool quiet = false)
        {
            try
            {
                byte[] hash;
                using (var sha = SHA256.Create())
                {
                    hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant() + "|" + MachineGuid()));
                }
                var hex = BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty);
                var id = string.Join("-", Enumerable.Range(0, 8).Select(i => hex.Substring(i * 4, 4)));
                if (!quiet)
                {
                    Log.Write($"Installation id {id}");
                }
                return id;
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ErrorExternal, $"Installation id unavailable: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Success only for a licence issued for <paramref name="installationId"/> whose signature
        /// the licence vendor's validation accepts.
        /// </summary>
        public static ConditionCodes LicenseValidationCheck(LicenseInfo license, string installationId)
        {
            if (license == null)
            {
                return ConditionCodes.LicenseNotFound;
            }
            if (installationId == null || !string.Equals(license.InstallationId, installationId, StringComparison.OrdinalIgnoreCase))
            {
                return ConditionCodes.License_Invalid;
            }
            return LicenseSignature.Verify(license.SignedContent(), license.Signature) ? ConditionCodes.Success : ConditionCodes.License_Invalid;
        }

        private static string MachineGuid()
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (key?.GetValue("MachineGuid") is string guid)
                {
                    return guid;
                }
            }
            // Mono on Linux has no such key; the system's machine id stands for it.
            return File.ReadAllText("/etc/machine-id").Trim();
        }
    }
}
