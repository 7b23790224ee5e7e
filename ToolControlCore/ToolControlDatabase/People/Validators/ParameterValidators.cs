using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Validators
{
    /// <summary>
    /// Rules for how employees sign in.
    /// </summary>
    public static class AuthenticationParametersValidator
    {
        /// <summary>
        /// The mode must be known and a domain mode needs domains. Unless BypassLoginCheck is set,
        /// checkDatabase also requires that an active employee could still sign in: one with a
        /// password when internal sign-in is allowed, or one whose user name is in an allowed
        /// domain (DOMAIN\user or user@domain).
        /// </summary>
        public static List<ValidationError> Validate(WcfAuthenticationParameters parameters, DbConnection dbConnection, bool checkDatabase)
        {
            var errors = new List<ValidationError>();
            if (parameters == null)
            {
                return errors;
            }
            if (!Enum.IsDefined(typeof(AuthenticationMode), parameters.Mode))
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.OutOfRange, FieldTypes.SerialNumber, parameters.Mode.ToString(), "unknown authentication mode"));
                return errors;
            }
            var domains = (parameters.UserDomains ?? new string[0]).Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()).ToList();
            bool internalAllowed = parameters.Mode != AuthenticationMode.Domain;
            if (!internalAllowed && domains.Count == 0)
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.Required, FieldTypes.SerialNumber, null, "domain sign-in needs at least one domain"));
            }
            if (errors.Count > 0 || !checkDatabase || parameters.BypassLoginCheck)
            {
                return errors;
            }
            bool someoneCanSignIn = internalAllowed && Convert.ToInt32(DbRows.Scalar(dbConnection,
                "SELECT COUNT(*) FROM Employees AS e JOIN EmployeeAccess AS a ON a.EmployeeID = e.ID WHERE e.Deactivated = 0 AND a.PwHash IS NOT NULL AND e.UserName IS NOT NULL")) > 0;
            if (!someoneCanSignIn && parameters.Mode != AuthenticationMode.Internal)
            {
                var userNames = DbRows.Values<string>(dbConnection, "SELECT UserName FROM Employees WHERE Deactivated = 0 AND UserName IS NOT NULL");
                someoneCanSignIn = userNames.Any(n => domains.Contains(Authenticator.DomainOf(n), StringComparer.OrdinalIgnoreCase));
            }
            if (!someoneCanSignIn)
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.ValidLoginRequired, FieldTypes.SerialNumber, parameters.Mode.ToString(),
                    "no active employee could sign in with these settings"));
            }
            return errors;
        }
    }

    /// <summary>
    /// Rules for the devices' service access and its lockout.
    /// </summary>
    public static class DeviceServiceLockoutParametersValidator
    {
        /// <summary>
        /// The access, when given, is a salted hash (DeviceServiceAccessHelper); an enabled
        /// lockout needs at least one attempt and one minute. With checkDatabase, enabling the
        /// lockout without giving an access needs a stored one.
        /// </summary>
        public static List<ValidationError> Validate(WcfDeviceServiceLockoutParameters parameters, DbConnection dbConnection, bool checkDatabase)
        {
            var errors = new List<ValidationError>();
            if (parameters == null)
            {
                return errors;
            }
            if (parameters.Access != null && !DeviceServiceAccessHelper.IsSaltAndHash(parameters.Access))
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.InvalidFormat, FieldTypes.SqlPassword, null, "the service access is not a salted hash"));
            }
            if (!parameters.Enabled)
            {
                return errors;
            }
            if (parameters.AllowedAttempts < 1)
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.OutOfRange, FieldTypes.SerialNumber, parameters.AllowedAttempts.ToString(), "at least one attempt must be allowed"));
            }
            if (parameters.LockoutDuration < 1)
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.OutOfRange, FieldTypes.SerialNumber, parameters.LockoutDuration.ToString(), "the lockout must last at least a minute"));
            }
            if (checkDatabase && parameters.Access == null
                && string.IsNullOrEmpty(new Update.ServiceParametersDb(dbConnection).Get(Update.ServiceParametersDb.DeviceServiceAccess).ValueText))
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.Required, FieldTypes.SqlPassword, null, "a lockout needs a service access"));
            }
            return errors;
        }
    }
}
