using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// One row of the Parameters table: a named value kept as text, number and/or flag.
    /// </summary>
    public class ServiceParameter
    {
        public string Name { get; set; }
        public string ValueText { get; set; }
        public int? ValueLong { get; set; }
        public bool? ValueBoolean { get; set; }
    }

    /// <summary>
    /// The system's settings, kept one per row of the Parameters table. ParameterNamesService
    /// names the rows the service reads by name; the names here those of the other settings.
    /// </summary>
    public class ServiceParametersDb
    {
        public const string AuthenticationMode = "AuthenticationMode";
        /// <summary>The domains, one per line.</summary>
        public const string UserDomains = "UserDomains";
        public const string DeviceServiceAccess = "DeviceServiceAccess";
        /// <summary>Lockout on (flag) and the attempts allowed (number).</summary>
        public const string DeviceServiceLockout = "DeviceServiceLockout";
        public const string DeviceServiceLockoutDuration = "DeviceServiceLockoutDuration";
        public const string CardScannerConfig = "CardScannerConfig";
        public const string MaintenanceDateLockout = "MaintenanceDateLockout";
        public const string DeviceBanner = "DeviceBanner";
        public const string DeviceBatteryControlShutdownDelaySeconds = "DeviceBatteryControlShutdownDelaySeconds";
        public const string IssuedToolsPastDueTimeLength = "IssuedToolsPastDueTimeLength";

        private readonly DbConnection mDbConnection;

        public ServiceParametersDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// The parameter's row; one without values when the row is missing.
        /// </summary>
        public ServiceParameter Get(ParameterNamesService name) => Get(name.ToString());

        public ServiceParameter Get(string name) =>
            DbRows.Query<ServiceParameter>(mDbConnection, "SELECT Name, ValueText, ValueLong, ValueBoolean FROM Parameters WHERE Name = @name", "@name", name)
                .FirstOrDefault() ?? new ServiceParameter { Name = name };

        /// <summary>
        /// Writes the row's values, adding the row when it is missing; null values travel as typed
        /// nulls (SqlTypes).
        /// </summary>
        public void Set(ServiceParameter parameter)
        {
            var values = new object[]
            {
                "@name", parameter.Name, "@text", parameter.ValueText, "@long", (object)parameter.ValueLong ?? SqlInt32.Null,
                "@boolean", (object)parameter.ValueBoolean ?? SqlBoolean.Null,
            };
            if (DbRows.Execute(mDbConnection, "UPDATE Parameters SET ValueText = @text, ValueLong = @long, ValueBoolean = @boolean WHERE Name = @name", values) == 0)
            {
                DbRows.Execute(mDbConnection, "INSERT INTO Parameters (Name, ValueText, ValueLong, ValueBoolean) VALUES (@name, @text, @long, @boolean)", values);
            }
        }

        /// <summary>
        /// The titles of the tools' two user-defined fields.
        /// </summary>
        public string[] GetUserDefinedFieldTitles() => new[]
        {
            Get(ParameterNamesService.ToolUserDefined1LabelService).ValueText,
            Get(ParameterNamesService.ToolUserDefined2LabelService).ValueText,
        };

        public WcfAuthenticationParameters GetAuthenticationParams() => GetServiceParameters().AuthenticationParams;

        /// <summary>
        /// Every setting; the SMTP password stays out (it is read by name where mail is sent).
        /// </summary>
        public WcfServiceParameters GetServiceParameters()
        {
            var all = DbRows.Query<ServiceParameter>(mDbConnection, "SELECT Name, ValueText, ValueLong, ValueBoolean FROM Parameters")
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            ServiceParameter Row(string name) => all.TryGetValue(name, out var row) ? row : new ServiceParameter { Name = name };
            var host = Row(ParameterNamesService.SmtpHostName.ToString());
            var lockout = Row(DeviceServiceLockout);
            return new WcfServiceParameters
            {
                AuthenticationParams = new WcfAuthenticationParameters
                {
                    Mode = (AuthenticationMode)(Row(AuthenticationMode).ValueLong ?? 0),
                    UserDomains = (Row(UserDomains).ValueText ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToArray(),
                },
                DeviceServiceParams = new WcfDeviceServiceLockoutParameters
                {
                    Access = Row(DeviceServiceAccess).ValueText,
                    Enabled = lockout.ValueBoolean ?? false,
                    AllowedAttempts = lockout.ValueLong ?? 0,
                    LockoutDuration = Row(DeviceServiceLockoutDuration).ValueLong ?? 0,
                },
                SmtpParams = new SmtpParameters
                {
                    HostName = host.ValueText,
                    HostPort = host.ValueLong ?? 25,
                    UseSsl = host.ValueBoolean ?? false,
                    FromName = Row(ParameterNamesService.SmtpFromName.ToString()).ValueText,
                    FromAddress = Row(ParameterNamesService.SmtpFromAddress.ToString()).ValueText,
                    UserName = Row(ParameterNamesService.SmtpUserName.ToString()).ValueText,
                },
                CardScannerConfig = (CardScannerConfig)(Row(CardScannerConfig).ValueLong ?? 0),
                MaintenanceDateLockout = Row(MaintenanceDateLockout).ValueBoolean,
                DeviceBanner = Row(DeviceBanner).ValueText,
                DeviceBatteryControlShutdownDelaySeconds = Row(DeviceBatteryControlShutdownDelaySeconds).ValueLong,
                IssuedToolsPastDueTimeLength = Row(IssuedToolsPastDueTimeLength).ValueLong,
                UserDefinedFieldTitleTool01 = Row(ParameterNamesService.ToolUserDefined1LabelService.ToString()).ValueText,
                UserDefinedFieldTitleTool02 = Row(ParameterNamesService.ToolUserDefined2LabelService.ToString()).ValueText,
            };
        }
    }
}
