/*
 * Checks ServicePreferences and returns every problem found as a list of ValidationError; an empty
 * list means the settings passed. DbInfoValidate covers only the database fields. Validate appends
 * the HTTPS host-name, port-range and port-clash checks to that same list. Bad values never throw,
 * but a null preferences argument fails on its first property access.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    public static class ServicePreferencesValidator
    {
        /// <summary>
        /// Ports 1 to 65535 are accepted; 0 or a negative value is out of range.
        /// </summary>
        private const int cMinPort = 1;
        private const int cMaxPort = 65535;

        /// <summary>
        /// The database settings: server and database always, the user unless Windows
        /// authentication is used.
        /// </summary>
        public static List<ValidationError> DbInfoValidate(ServicePreferences preferences)
        {
            var errors = new List<ValidationError>();
            Require(errors, FieldTypes.DatabaseServer, preferences.DatabaseServer);
            Require(errors, FieldTypes.DatabaseName, preferences.DatabaseName);
            if (!preferences.DatabaseUseWindowsAuthentication)
            {
                Require(errors, FieldTypes.DatabaseUser, preferences.DatabaseUser);
            }
            return errors;
        }

        /// <summary>
        /// All settings: the database settings, and the ports of every enabled endpoint, which
        /// must be valid and distinct.
        /// </summary>
        public static List<ValidationError> Validate(ServicePreferences preferences)
        {
            var errors = DbInfoValidate(preferences);
            // Only enabled endpoints are collected, so a disabled endpoint's port is neither
            // range-checked nor compared with the others.
            var ports = new List<(FieldTypes Field, int Port)>();
            if (preferences.IsTcpServiceEnabled)
            {
                ports.Add((FieldTypes.ServicePort, preferences.ServicePort));
                ports.Add((FieldTypes.ServiceStreamingPort, preferences.ServiceStreamingPort));
            }
            if (preferences.IsHttpsServiceEnabled)
            {
                Require(errors, FieldTypes.ServiceHttpsHostName, preferences.ServiceHttpsHostName);
                ports.Add((FieldTypes.ServiceHttpsPort, preferences.ServiceHttpsPort));
            }
            if (preferences.IsApiHttpEnabled)
            {
                ports.Add((FieldTypes.ApiHttpPort, preferences.ApiHttpPort));
            }
            if (preferences.IsApiHttpsEnabled)
            {
                ports.Add((FieldTypes.ApiHttpsPort, preferences.ApiHttpsPort));
            }

            foreach (var port in ports)
            {
                if (port.Port < cMinPort || port.Port > cMaxPort)
                {
                    errors.Add(new ValidationError(-1, ValidationErrorTypes.OutOfRange, port.Field, port.Port.ToString(),
                        $"Port must be between {cMinPort} and {cMaxPort}"));
                }
            }
            // Example: ServicePort and ApiHttpPort are both 8000, so the group for 8000 holds two
            // entries. One Conflict error is added, on the second field in collection order
            // (ApiHttpPort), reading "Port is used by ServicePort, ApiHttpPort". Three ports
            // sharing a value still give a single error.
            foreach (var duplicate in ports.GroupBy(p => p.Port).Where(g => g.Count() > 1))
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.Conflict, duplicate.Skip(1).First().Field, duplicate.Key.ToString(),
                    "Port is used by " + string.Join(", ", duplicate.Select(p => p.Field))));
            }
            return errors;
        }

        private static void Require(List<ValidationError> errors, FieldTypes field, string value)
        {
            // Null, empty and whitespace-only values all count as missing. The message uses the
            // enum member's name, for example "DatabaseName is required".
            if (string.IsNullOrWhiteSpace(value))
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.Required, field, value, $"{field} is required"));
            }
        }
    }
}
