using System;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase
{
    /// <summary>
    /// Checks an employee's user name and password: against the stored salted hash (internal
    /// sign-in) and/or with a Windows domain the settings allow, as the current authentication
    /// parameters say (internal sign-in when none are set). Only active employees sign in.
    /// </summary>
    public class Authenticator
    {
        private const int Logon32LogonNetwork = 3;
        private const int Logon32ProviderDefault = 0;

        public WcfAuthenticationParameters AuthenticationParametersCurrent { get; set; }

        /// <summary>
        /// Success, or SuccessRenewalPeriodExpired when the employee must change the password
        /// first; employeeId is then the employee's id, else StdId.NewId.
        /// </summary>
        public AuthenticationResult AuthenticateUser(string userName, string password, DbConnection dbConnection, out int employeeId)
        {
            employeeId = StdId.NewId;
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
            {
                return AuthenticationResult.InvalidCredentials;
            }
            var mode = AuthenticationParametersCurrent?.Mode ?? AuthenticationMode.Internal;
            if (mode != AuthenticationMode.Domain)
            {
                var access = DbRows.Query(dbConnection, "SELECT e.ID, a.PwHash, a.PwSalt, a.ForcePwChange FROM Employees AS e JOIN EmployeeAccess AS a ON a.EmployeeID = e.ID"
                        + " WHERE e.UserName = @userName AND e.Deactivated = 0 AND a.PwHash IS NOT NULL",
                    r => (Id: Convert.ToInt32(r["ID"]), Hash: (string)r["PwHash"], Salt: r["PwSalt"] as string ?? "", Force: (bool)r["ForcePwChange"]), "@userName", userName.Trim());
                var clientHash = SaltedHasher.GetHash(password, SaltedHasher.PasswordSalt);
                foreach (var candidate in access.Where(a => a.Hash == SaltedHasher.GetHash(clientHash, a.Salt)))
                {
                    employeeId = candidate.Id;
                    return candidate.Force ? AuthenticationResult.SuccessRenewalPeriodExpired : AuthenticationResult.Success;
                }
            }
            if (mode != AuthenticationMode.Internal && IsDomainUser(userName, password))
            {
                var id = DbRows.Scalar(dbConnection, "SELECT TOP 1 ID FROM Employees WHERE UserName = @userName AND Deactivated = 0", "@userName", userName.Trim());
                if (id != null)
                {
                    employeeId = Convert.ToInt32(id);
                    return AuthenticationResult.Success;
                }
            }
            return AuthenticationResult.InvalidCredentials;
        }

        /// <summary>
        /// The domain of DOMAIN\user or user@domain; null for a name without one.
        /// </summary>
        public static string DomainOf(string userName)
        {
            int slash = userName.IndexOf('\\');
            if (slash > 0)
            {
                return userName.Substring(0, slash);
            }
            int at = userName.LastIndexOf('@');
            return at > 0 && at < userName.Length - 1 ? userName.Substring(at + 1) : null;
        }

        /// <summary>
        /// The user belongs to an allowed domain (a name without one is taken as of the only
        /// allowed domain) and Windows accepts the password there.
        /// </summary>
        private bool IsDomainUser(string userName, string password)
        {
            var domains = AuthenticationParametersCurrent?.UserDomains ?? new string[0];
            var domain = DomainOf(userName) ?? (domains.Length == 1 ? domains[0] : null);
            if (domain == null || !domains.Contains(domain, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            var user = userName.Contains('\\') ? userName.Substring(userName.IndexOf('\\') + 1) : userName.Contains('@') ? userName.Substring(0, userName.LastIndexOf('@')) : userName;
            try
            {
                if (!LogonUser(user, domain, password, Logon32LogonNetwork, Logon32ProviderDefault, out var token))
                {
                    return false;
                }
                CloseHandle(token);
                return true;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                Common.Log.Write(Common.Log.Type.Error, $"Domain sign-in of {userName} is not available on this system: {e.Message}");
                return false;
            }
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
