using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Mail;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem
{
    public static class SmtpParametersValidator
    {
        /// <summary>
        /// Checks mail settings before they are saved. Settings without a host name turn mail off
        /// and are valid. Otherwise the port must be valid and the sender address well formed;
        /// with SSL a user name is needed, and a password: <paramref name="encryptedPassword"/>,
        /// or when that is null (keep the stored one) and <paramref name="checkStoredPassword"/>
        /// is set, the SmtpPassword parameter already in the database.
        /// </summary>
        public static List<ValidationError> Validate(SmtpParameters parameters, string encryptedPassword, DbConnection dbConnection, bool checkStoredPassword)
        {
            var errors = new List<ValidationError>();
            if (parameters == null || !parameters.Enable)
            {
                return errors;
            }
            if (parameters.HostPort < 1 || parameters.HostPort > 65535)
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.OutOfRange, FieldTypes.SmtpHostPort, parameters.HostPort.ToString(),
                    "Port must be between 1 and 65535"));
            }
            if (!IsMailAddress(parameters.FromAddress))
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.InvalidFormat, FieldTypes.SmtpFromAddress, parameters.FromAddress,
                    "A valid sender address is required"));
            }
            if (parameters.UseSsl)
            {
                if (string.IsNullOrWhiteSpace(parameters.UserName))
                {
                    errors.Add(new ValidationError(-1, ValidationErrorTypes.Required, FieldTypes.SmtpUserName, parameters.UserName,
                        "A user name is required with SSL"));
                }
                bool hasPassword = encryptedPassword != null
                    ? encryptedPassword.Length > 0
                    : !checkStoredPassword || !string.IsNullOrEmpty(GetStoredPassword(dbConnection));
                if (!hasPassword)
                {
                    errors.Add(new ValidationError(-1, ValidationErrorTypes.Required, FieldTypes.SmtpPassword, null,
                        "A password is required with SSL"));
                }
            }
            return errors;
        }

        private static bool IsMailAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }
            try
            {
                return new MailAddress(address).Address == address.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static string GetStoredPassword(DbConnection dbConnection)
        {
            using (var command = dbConnection.CreateCommand())
            {
                command.CommandText = "SELECT ValueText FROM Parameters WHERE NAME = @name";
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@name";
                parameter.Value = ParameterNamesService.SmtpPassword.ToString();
                command.Parameters.Add(parameter);
                return command.ExecuteScalar() as string;
            }
        }
    }
}
