/*
 * Saves the service's system settings as named parameter rows. ValidateUpdate checks the card
 * scanner value, the battery shutdown delay and the past-due length, and hands the SMTP, device
 * service lockout and authentication parts, with the separate SMTP password, to their validators.
 * ReadStored loads the stored settings and nulls each optional part the update omits, so
 * descriptions of the stored and new states cover the same parts. Write sets only the parts
 * present, plus the card scanner setting, which it writes on every update.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlDatabase.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Writes the system settings the update has; a null part is left as stored. The encrypted
    /// SMTP password is written when given (an empty one removes it), and the device service
    /// access only when the update has one.
    /// </summary>
    public class ServiceParameterUpdater : AbstractDbUpdater<WcfServiceParameters>
    {
        /// <summary>
        /// Held apart from the update and written by Write whatever SmtpParams holds; Describe
        /// never prints its text.
        /// </summary>
        private readonly string mSmtpPassword;

        public ServiceParameterUpdater(WcfServiceParameters update, string smtpPassword, bool checkDatabase) : base(update, checkDatabase)
        {
            mSmtpPassword = smtpPassword;
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Parameter;

        /// <summary>
        /// The settings form one set with no key of its own, so a fixed 0 identifies it.
        /// </summary>
        protected override int Id => 0;

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            var errors = new List<ValidationError>();
            // Any value outside the enum's defined members, such as an arbitrary number cast to
            // it, is refused.
            if (!Enum.IsDefined(typeof(CardScannerConfig), mUpdate.CardScannerConfig))
            {
                errors.Add(UpdateErrors.Error(-1, ValidationErrorTypes.OutOfRange, mUpdate.CardScannerConfig.ToString(), "unknown card scanner setting"));
            }
            // The delay is checked only when present; the past-due length goes to its validator
            // even when null.
            if (mUpdate.DeviceBatteryControlShutdownDelaySeconds != null
                && !WcfServiceParametersValidator.ValidateDeviceBatteryControlShutdownDelay(mUpdate.DeviceBatteryControlShutdownDelaySeconds, out var delayError))
            {
                errors.Add(delayError);
            }
            if (!WcfServiceParametersValidator.ValidateIssuedToolsPastDueTimeLength(mUpdate.IssuedToolsPastDueTimeLength, out var pastDueError))
            {
                errors.Add(pastDueError);
            }
            // The three part validators receive the connection and the database flag and decide on
            // database checks themselves.
            errors.AddRange(SmtpParametersValidator.Validate(mUpdate.SmtpParams, mSmtpPassword, connection, mCheckDatabase));
            errors.AddRange(DeviceServiceLockoutParametersValidator.Validate(mUpdate.DeviceServiceParams, connection, mCheckDatabase));
            errors.AddRange(AuthenticationParametersValidator.Validate(mUpdate.AuthenticationParams, connection, mCheckDatabase));
            return errors;
        }

        protected override WcfServiceParameters ReadStored(DbConnection dbConnection)
        {
            // Each optional part the update leaves null is nulled here too, mirroring Write, which
            // skips those parts, so the before and after descriptions show only what can change;
            // CardScannerConfig is kept because Write always sets it.
            var stored = new ServiceParametersDb(dbConnection).GetServiceParameters();
            stored.AuthenticationParams = mUpdate.AuthenticationParams == null ? null : stored.AuthenticationParams;
            stored.DeviceServiceParams = mUpdate.DeviceServiceParams == null ? null : stored.DeviceServiceParams;
            stored.SmtpParams = mUpdate.SmtpParams == null ? null : stored.SmtpParams;
            stored.MaintenanceDateLockout = mUpdate.MaintenanceDateLockout == null ? null : stored.MaintenanceDateLockout;
            stored.DeviceBanner = mUpdate.DeviceBanner == null ? null : stored.DeviceBanner;
            stored.DeviceBatteryControlShutdownDelaySeconds = mUpdate.DeviceBatteryControlShutdownDelaySeconds == null ? null : stored.DeviceBatteryControlShutdownDelaySeconds;
            stored.IssuedToolsPastDueTimeLength = mUpdate.IssuedToolsPastDueTimeLength == null ? null : stored.IssuedToolsPastDueTimeLength;
            stored.UserDefinedFieldTitleTool01 = mUpdate.UserDefinedFieldTitleTool01 == null ? null : stored.UserDefinedFieldTitleTool01;
            stored.UserDefinedFieldTitleTool02 = mUpdate.UserDefinedFieldTitleTool02 == null ? null : stored.UserDefinedFieldTitleTool02;
            return stored;
        }

        protected override void Write(LogInfo logInfo)
        {
            var db = new ServiceParametersDb(logInfo.DbConnection);
            // Writes one named parameter with up to three typed values; the long is narrowed to
            // int? for ValueLong.
            void Set(string name, string text = null, long? number = null, bool? flag = null) =>
                db.Set(new ServiceParameter { Name = name, ValueText = text, ValueLong = (int?)number, ValueBoolean = flag });

            var authentication = mUpdate.AuthenticationParams;
            if (authentication != null)
            {
                Set(ServiceParametersDb.AuthenticationMode, number: (int)authentication.Mode);
                // Domains are stored as one newline-joined text, e.g. domains a and b become a,
                // newline, b; an empty or null list stores null.
                Set(ServiceParametersDb.UserDomains, authentication.UserDomains?.Length > 0 ? string.Join("\n", authentication.UserDomains) : null);
            }
            var device = mUpdate.DeviceServiceParams;
            if (device != null)
            {
                // Access is written only when supplied, so a lockout change alone keeps the stored
                // access.
                if (device.Access != null)
                {
                    Set(ServiceParametersDb.DeviceServiceAccess, device.Access);
                }
                // Attempt count and enabled flag share one parameter row, as number and boolean.
                Set(ServiceParametersDb.DeviceServiceLockout, number: device.AllowedAttempts, flag: device.Enabled);
                Set(ServiceParametersDb.DeviceServiceLockoutDuration, number: device.LockoutDuration);
            }
            var smtp = mUpdate.SmtpParams;
            if (smtp != null)
            {
                // Host, port and SSL flag share one parameter row as text, number and boolean.
                Set(ParameterNamesService.SmtpHostName.ToString(), smtp.HostName, smtp.HostPort, smtp.UseSsl);
                Set(ParameterNamesService.SmtpFromName.ToString(), smtp.FromName);
                Set(ParameterNamesService.SmtpFromAddress.ToString(), smtp.FromAddress);
                Set(ParameterNamesService.SmtpUserName.ToString(), smtp.UserName);
            }
            // Checked apart from SmtpParams, so a password can change while the SMTP settings stay
            // as stored; an empty string stores null.
            if (mSmtpPassword != null)
            {
                Set(ParameterNamesService.SmtpPassword.ToString(), mSmtpPassword.Length > 0 ? mSmtpPassword : null);
            }
            // Written on every update, unlike the optional parts.
            Set(ServiceParametersDb.CardScannerConfig, number: (int)mUpdate.CardScannerConfig);
            if (mUpdate.MaintenanceDateLockout != null)
            {
                Set(ServiceParametersDb.MaintenanceDateLockout, flag: mUpdate.MaintenanceDateLockout);
            }
            if (mUpdate.DeviceBanner != null)
            {
                // An empty banner is stored as null, clearing it.
                Set(ServiceParametersDb.DeviceBanner, mUpdate.DeviceBanner.Length > 0 ? mUpdate.DeviceBanner : null);
            }
            if (mUpdate.DeviceBatteryControlShutdownDelaySeconds != null)
            {
                Set(ServiceParametersDb.DeviceBatteryControlShutdownDelaySeconds, number: mUpdate.DeviceBatteryControlShutdownDelaySeconds);
            }
            if (mUpdate.IssuedToolsPastDueTimeLength != null)
            {
                Set(ServiceParametersDb.IssuedToolsPastDueTimeLength, number: mUpdate.IssuedToolsPastDueTimeLength);
            }
            if (mUpdate.UserDefinedFieldTitleTool01 != null)
            {
                // Tool field titles are stored as given, so an empty title is kept as empty text,
                // unlike the banner.
                Set(ParameterNamesService.ToolUserDefined1LabelService.ToString(), mUpdate.UserDefinedFieldTitleTool01);
            }
            if (mUpdate.UserDefinedFieldTitleTool02 != null)
            {
                Set(ParameterNamesService.ToolUserDefined2LabelService.ToString(), mUpdate.UserDefinedFieldTitleTool02);
            }
        }

        /// <summary>
        /// The device service access and the SMTP password never appear in the text; only when the
        /// state is the update object itself does it note that they changed, so the stored state
        /// never gets that note.
        /// </summary>
        protected override string Describe(WcfServiceParameters state)
        {
            var a = state.AuthenticationParams;
            var d = state.DeviceServiceParams;
            return "Parameters"
                + (a == null ? "" : $" authentication={a.Mode} domains=[{string.Join(",", a.UserDomains ?? new string[0])}]")
                + (d == null ? "" : $" deviceServiceLockout={d.Enabled} attempts={d.AllowedAttempts} minutes={d.LockoutDuration}"
                    + (ReferenceEquals(state, mUpdate) && d.Access != null ? " access changed" : ""))
                + (state.SmtpParams == null ? "" : " " + state.SmtpParams.LogInfo())
                + (ReferenceEquals(state, mUpdate) && mSmtpPassword != null ? " smtp password changed" : "")
                + $" cardScanner={state.CardScannerConfig} maintenanceDateLockout={state.MaintenanceDateLockout} banner={state.DeviceBanner}"
                + $" batteryShutdownDelay={state.DeviceBatteryControlShutdownDelaySeconds} pastDueMinutes={state.IssuedToolsPastDueTimeLength}"
                + $" toolField1={state.UserDefinedFieldTitleTool01} toolField2={state.UserDefinedFieldTitleTool02}";
        }
    }
}
