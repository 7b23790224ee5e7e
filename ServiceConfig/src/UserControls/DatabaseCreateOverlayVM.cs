/*
 * Creates a blank service database on the configured SQL Server through a chain of dialogs and a
 * background worker. Activate validates the preferences. The user then confirms, picks SQL Server
 * login or Windows authentication, and for SQL login enters admin credentials. The credentials
 * travel in a CreateDbStartInfo to a thread-pool thread. There, on a master connection, it checks
 * for the database, creates the service login when needed and creates the database. Then, on a
 * connection to the new database, it adds the user, grants roles and builds the tables. If that
 * second phase throws, the new database is dropped and the exception is rethrown.
 */
using ToolControlGUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Security;
using ToolControlSystem;
using ToolControlDatabase.Validators;
using ToolControlDatabase;
using ToolControlGUI.Shared;
using ToolControlSystem.LocalizedText;
using ToolControlService;
using Common;

using Shared = ToolControlGUI.Shared.SelectorButtons;
using System.Threading;

namespace Service_Config.UserControls {
    public class DatabaseCreateOverlayVM : AbstractBackgroundWithUpdatesOverlayVM {
        public DatabaseCreateOverlayVM(IServiceConfigScreenManager manager) : base(manager) {
            // Starts active so that neither Cancel nor Finish is enabled until EndProcess runs.
            ProcessActive = true;
        }

        public override void Activate() {
            List<ValidationError> errors = ServicePreferencesValidator.Validate(mManager.Preferences);
            if(errors.Count > 0) {
                // Full validation failed: the overlay closes and the errors are shown by throwing
                // a validation exception inside the display handler.
                OnFinished();
                ExceptionHelper.ExceptionDisplayHandler(Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMActivateValidateCatch, mManager,
                    () => { throw new ToolControlValidationException(Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMActivateValidateCatch, errors); });
            }
            else {
                PromptUserToConfirm();
            }
        }

        private void PromptUserToConfirm() {
            // Only the database fields are checked here. Errors are joined one per line into a
            // status message, and the process ends as failed.
            List<ValidationError> errors = ServicePreferencesValidator.DbInfoValidate(mManager.Preferences);
            if(errors.Count > 0) {
                EndProcess(string.Join("\n", errors), false);
            }
            else {
                new Shared.DialogOverlayVM(GUIStrings.CreateBlankDbAreYouSure, mManager, OnUserConfirm).Launch();
            }
        }

        private void OnUserConfirm(bool confirmed) {
            Log.Write($"User response: {confirmed}");
            if(confirmed) {
                PromptForSelectLoginType();
            }
            else {
                EndProcess(GUIStrings.Cancelled, false);
            }
        }

        private void PromptForSelectLoginType() {
            // The yes button is labelled SQL Server login and the no button Windows
            // authentication, so a true result means SQL login.
            new Shared.DialogOverlayVM(GUIStrings.DbAdminAccountLoginType, mManager, OnPromptForSelectLoginType, GUIStrings.SqlServerLogin, GUIStrings.WindowsAuthentication, Shared.DialogOverlayOptions.YesNo, false).Launch();
        }

        private void OnPromptForSelectLoginType(bool useSqlLogin) {
            Log.Write($"User response: useSqlLogin = {useSqlLogin}");
            // Both branches end in CreateDatabaseProcessWrapped on a thread-pool thread, so the
            // SQL work runs off the UI thread.
            if(useSqlLogin) {
                PromptUserForDbCredentials();
            }
            else {
                // We dont actually care about the username and password in this context.
                // Use some placeholder values and decide if we used windows credentials or not before creating the 
                // connection to the database.
                ThreadPool.QueueUserWorkItem(CreateDatabaseProcessWrapped, new CreateDbStartInfo(string.Empty, null, true));

            }
        }

        /// <summary>
        /// Carries the admin credentials to the worker as the QueueUserWorkItem state object. For
        /// integrated security, UserName is empty and Password is null.
        /// </summary>
        private class CreateDbStartInfo {
            public string UserName;
            public SecureString Password;
            public bool UseIntegratedSecurity;

            public CreateDbStartInfo(string userName, SecureString password, bool useIntegratedSecurity) {
                UserName = userName;
                Password = password;
                UseIntegratedSecurity = useIntegratedSecurity;
            }
        }
        private void PromptUserForDbCredentials() {
            new PasswordChangeOverlayVM(mManager, GUIStrings.SqlServerAdminCredentialsPrompt, true,
                (password, userName) => {
                    OnCredentialsEntered(password, userName);
                },
                false,
                false).Launch();
        }

        private void OnCredentialsEntered(SecureString password, string userName) {
            // A null password means the credential prompt was dismissed, which is treated as a
            // cancel.
            if(password == null) {
                EndProcess(GUIStrings.Cancelled, false);
            }
            else {
                ThreadPool.QueueUserWorkItem(CreateDatabaseProcessWrapped, new CreateDbStartInfo(userName, password, false));                
            }
        }

        private static string EscapeIdentifier(string name) {
            // Doubles closing brackets so the name stays inside its [ ] delimiters; "a]b" becomes
            // "a]]b". A null name is returned as null.
            return name?.Replace("]", "]]");
        }

        private bool DoesDatabaseExist(string databaseName, DbConnection dbConnectionMaster) {
            // Stays true unless the query runs and returns NULL. db_id gives NULL for an unknown
            // name, and ExecuteScalar reports that as DBNull.Value.
            bool exists = true;
            SqlErrorCatcher.SqlToToolControlWrapper(() => {
                using(DbCommand command = dbConnectionMaster.CreateCommand()) {
                    command.CommandText = "SELECT db_id(@dbName)";
                    command.Parameters.Add(DalFactory.GetDbParameter("@dbName", SqlDbType.NVarChar, databaseName));
                    exists = command.ExecuteScalar() != DBNull.Value;
                }
            }, Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMDoesDatabaseExist);
            return exists;
        }

        private bool DoesLoginExist(string loginName, DbConnection dbConnectionMaster) {
            // Same pattern as DoesDatabaseExist. SUSER_ID returns NULL when the login does not
            // exist.
            bool exists = true;
            SqlErrorCatcher.SqlToToolControlWrapper(() => {
                using(DbCommand command = dbConnectionMaster.CreateCommand()) {
                    command.CommandText = "SELECT SUSER_ID(@loginName)";
                    command.Parameters.Add(DalFactory.GetDbParameter("@loginName", SqlDbType.NVarChar, loginName));
                    exists = command.ExecuteScalar() != DBNull.Value;
                }
            }, Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMDoesLoginExist);
            return exists;
        }

        private void CreateDatabase(string safeDatabaseName, DbConnection dbConnectionMaster) {
            SqlErrorCatcher.SqlToToolControlWrapper(() => {
                using(DbCommand command = dbConnectionMaster.CreateCommand()) {
                    // Identifiers cannot be passed as parameters, so the name is bracketed and
                    // escaped instead.
                    command.CommandText = $"USE [MASTER] CREATE DATABASE [{EscapeIdentifier(safeDatabaseName)}]";
                    command.ExecuteNonQuery();
                }
            }, Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMCreateDatabase);
        }

        private void CreateLogin(string safeLoginName, string credential, DbConnection dbConnectionMaster) {
            SqlErrorCatcher.SqlToToolControlWrapper(() => {
                using(DbCommand command = dbConnectionMaster.CreateCommand()) {
                    // The stored credential is decrypted, and the password is embedded inside an
                    // N'...' literal, so a value like o'k is written as o''k.
                    string password = ServiceKeyManager.DecryptKey(credential).Replace("'", "''"); // Single Quotes must be doubled
                    command.CommandText = $"USE [MASTER] CREATE LOGIN [{EscapeIdentifier(safeLoginName)}] WITH PASSWORD = N'{password}'," +
                        $"\r\n                    DEFAULT_DATABASE = MASTER, DEFAULT_LANGUAGE = US_ENGLISH, CHECK_EXPIRATION=OFF, CHECK_POLICY=ON";
                    command.ExecuteNonQuery();
                }
            }, Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMCreateLogin);
        }

        private void CreateDbUser(string safeUserName, DbConnection dbConnection) {
            SqlErrorCatcher.SqlToToolControlWrapper(() => {
                using(DbCommand command = dbConnection.CreateCommand()) {
                    string escapedUserName = EscapeIdentifier(safeUserName);
                    // Runs on the connection to the new database, so the user is created there and
                    // mapped to the login of the same name.
                    command.CommandText = $"CREATE USER [{escapedUserName}] FOR LOGIN [{escapedUserName}]";
                    command.ExecuteNonQuery();
                }
            }, Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMCreateDbUser);
        }

        private void GrantRequiredRolesToDbUser(string safeUserName, DbConnection dbConnection) {
            SqlErrorCatcher.SqlToToolControlWrapper(() => {
                List<string> roles = new List<string>();
                roles.Add("db_backupoperator");
                roles.Add("db_datareader");
                roles.Add("db_datawriter");
                roles.Add("db_ddladmin");

                // One ALTER ROLE statement per role. The role names are fixed literals; only the
                // user name is escaped.
                foreach(string role in roles) {
                    using(DbCommand command = dbConnection.CreateCommand()) {
                        command.CommandText = $"ALTER ROLE {role} ADD MEMBER [{EscapeIdentifier(safeUserName)}]";
                        command.ExecuteNonQuery();
                    }
                }
            }, Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMGrantRequiredRolesToDbUser);
        }

        private void CreateDatabaseProcessWrapped(object state) {
            CreateDbStartInfo connectionInfo = (CreateDbStartInfo)state;
            // The process runs inside the SQL wrapper and the display handler. The second delegate
            // passed here ends the process as failed with the Error message.
            ExceptionHelper.ExceptionDisplayHandler(Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMCreateDatabaseProcessWrapped, mManager,
                () => {
                    SqlErrorCatcher.SqlToToolControlWrapper(() => {
                        CreateDatabaseProcess(connectionInfo.UserName, connectionInfo.Password, connectionInfo.UseIntegratedSecurity);
                    }, Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMCreateDatabaseProcessWrapped);
                }, () => {
                    EndProcess(GUIStrings.Error, false);
                });
        }

        private void CreateDatabaseTables(DbConnection dbConnection) {
            SqlErrorCatcher.SqlToToolControlWrapper(() => {
                TableCreation tableCreation = new TableCreation(dbConnection, TableCreation.DatabaseTargets.Service);

                tableCreation.CreateDatabaseTablesFromScratch();
                //This needs to be called at least once immediately after table creation to pre-populate any existing tables
                tableCreation.DefaultTableInitialization(true);

            }, Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMCreateDatabaseTables);

        }

        private void CreateDatabaseProcess(string userName, SecureString password, bool useIntegratedSecurity) {
            // Sets the shared DalFactory engine before any connection string or connection below
            // is built.
            DalFactory.SQLEngine = DalFactory.SQLEngineType.MSDE;

            if(useIntegratedSecurity) {
                AddStatusMessage($"{GUIStrings.CreatingBlankDatabase}: {GUIStrings.WindowsAuthentication}");
            }
            else {
                AddStatusMessage($"{GUIStrings.CreatingBlankDatabase}: {GUIStrings.SqlServerLogin} {userName}");
            }
            AddStatusMessage(GUIStrings.CheckingForDatabase);
            // Integrated security builds the string without credentials. Otherwise the
            // SecureString is converted to plain text for the string.
            DbConnectionStringBuilder dbMasterString = useIntegratedSecurity ? DalFactory.CreateSqlDatabaseConnectionString(mManager.Preferences.DatabaseServer, "master")
                                                                             : DalFactory.CreateSqlDatabaseConnectionString(mManager.Preferences.DatabaseServer, "master", userName, SecureStringConverter.SecureStringToString(password));
            // False means the database already existed. EndProcess has already run with that
            // message, so this adds Cancelled and keeps Success false.
            if(!CreateLoginAndDatabase(dbMasterString)) {
                EndProcess(GUIStrings.Cancelled, false);
                return;
            }

            try {
                CreateDbAccessAndTables(userName, password, useIntegratedSecurity);
            }
            catch(Exception ex) {
                Log.Write(ex.Message);
                AddStatusMessage($"{GUIStrings.Error}: {GUIStrings.AttemptingRecovery}");

                try {
                    // Only reached after CreateLoginAndDatabase found the database absent and
                    // created it, so this drops just the newly created database.
                    DeleteDatabase(dbMasterString, mManager.Preferences.DatabaseName);
                }
                catch(Exception ex2) {
                    Log.Write(ex2);
                    AddStatusMessage(GUIStrings.FailedDbDelete);
                }
                // Rethrown so the handlers in CreateDatabaseProcessWrapped still see the failure
                // after the recovery attempt.
                throw;
            }
            EndProcess(GUIStrings.Finished, true);
        }

        private bool CreateLoginAndDatabase(DbConnectionStringBuilder dbMasterString) {
            using(DbConnection dbConnectionMaster = DalFactory.GetDbConnection(dbMasterString)) {
                dbConnectionMaster.Open();

                if(DoesDatabaseExist(mManager.Preferences.DatabaseName, dbConnectionMaster)) {
                    EndProcess(GUIStrings.DatabaseAlreadyExists, false);
                    return false;
                }

                // This is the stored preference for the service's own account, not the login type
                // picked in the dialog. When it is set, no login is created, but the database
                // still is.
                if(mManager.Preferences.DatabaseUseWindowsAuthentication) {
                    AddStatusMessage(@"********************");
                    AddStatusMessage("Automatic creation/configuration of database account is not currently supported when using integrated security.\nPlease contact technical support if you require assistance.");
                    AddStatusMessage(@"********************");
                }
                else {
                    AddStatusMessage(GUIStrings.CheckingForLogin);
                    if(DoesLoginExist(mManager.Preferences.DatabaseUser, dbConnectionMaster)) {
                        AddStatusMessage(GUIStrings.DatabaseLoginAlreadyExists);
                    }
                    else {
                        AddStatusMessage(GUIStrings.CreatingDatabaseLogin);
                        // The preference holds the password in encrypted form, and CreateLogin
                        // decrypts it before use.
                        CreateLogin(mManager.Preferences.DatabaseUser, mManager.Preferences.DatabasePassword_V9_0_6_X, dbConnectionMaster);
                    }
                }

                AddStatusMessage(GUIStrings.CreatingBlankDatabase);
                CreateDatabase(mManager.Preferences.DatabaseName, dbConnectionMaster);
                return true;
            }
        }

        private void CreateDbAccessAndTables(string userName, SecureString password, bool useIntegratedSecurity) {
            // Targets the new database with the same admin credentials that were used for the
            // master connection.
            DbConnectionStringBuilder dbSpecificString = useIntegratedSecurity ? DalFactory.CreateSqlDatabaseConnectionString(mManager.Preferences.DatabaseServer, mManager.Preferences.DatabaseName)
                                                                               : DalFactory.CreateSqlDatabaseConnectionString(mManager.Preferences.DatabaseServer, mManager.Preferences.DatabaseName, userName, SecureStringConverter.SecureStringToString(password));
            using(DbConnection dbConnection = DalFactory.GetDbConnection(dbSpecificString)) {
                dbConnection.Open();
                AddStatusMessage(GUIStrings.CreatingDatabaseUser);
                CreateDbUser(mManager.Preferences.DatabaseUser, dbConnection);

                AddStatusMessage(GUIStrings.GrantingDatabaseUserPrivileges);
                GrantRequiredRolesToDbUser(mManager.Preferences.DatabaseUser, dbConnection);

                AddStatusMessage(GUIStrings.CreatingDatabaseTables);
                CreateDatabaseTables(dbConnection);
            }
        }

        private void DeleteDatabase(DbConnectionStringBuilder dbMasterString, string dbName) {
            // This will delete any database assuming the user has permission to do so.
            // Be sure the database does not already exist before calling this method.
            Log.Write(Log.Type.DebugSql, "Attempting to delete database");
            using(DbConnection dbConnectionMaster = DalFactory.GetDbConnection(dbMasterString)) {
                dbConnectionMaster.Open();
                SqlErrorCatcher.SqlToToolControlWrapper(() => {
                    using(DbCommand command = dbConnectionMaster.CreateCommand()) {
                        string escapedDbName = EscapeIdentifier(dbName);
                        // Single-user mode with immediate rollback disconnects other sessions so
                        // that open connections do not block the drop.
                        command.CommandText = $"USE [MASTER]; ALTER DATABASE [{escapedDbName}] SET single_user with rollback immediate; DROP DATABASE [{escapedDbName}]";
                        command.ExecuteNonQuery();
                    }
                }, Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMDeleteDatabase);
            }
        }
    }
}
