/*
 * Backs the database settings screen. It tests the configured connection, changes the stored
 * database password, and opens overlays that create a blank database or import a legacy one. All
 * four commands can run only while CommandIsRunning is false. TestDbConnection is public and
 * static so the diagnostics screen can use the same check; it turns any failure into a
 * ConditionInfo instead of throwing. Writing IsChanged always clears DbStatus, so an old test
 * result disappears whenever the change flag is set.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Input;
using ToolControlDatabase;
using ToolControlDatabase.Validators;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace Service_Config.UserControls
{
    public class DatabaseVM : NotifyPropertyChangedBase, IServiceConfigDetailsVM
    {
        #region Factory Fields

        private string mDbStatus;
        private bool mCommandIsRunning;
        private bool mIsChanged;

        #endregion Factory Fields

        #region Public Properties (has backing field)

        public IServiceConfigScreenManager Manager { get; }

        #endregion Public Properties

        #region Constructor

        public DatabaseVM(IServiceConfigScreenManager mgr)
        {
            Manager = mgr;

            TestDatabaseCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.DatabaseVM_TestDatabaseCommand)
            {
                CanExecuteDelegate = x => !CommandIsRunning,
                ExecuteDelegate = x => TestDatabaseCommandExecute(),
            };
            ChangePasswordCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.DatabaseVM_ChangeDbPasswordCommand)
            {
                CanExecuteDelegate = x => !CommandIsRunning,
                ExecuteDelegate = x => ChangePasswordExecute(),
            };
            CreateBlankDatabaseCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.DatabaseVM_CreateDatabaseCommand)
            {
                CanExecuteDelegate = x => !CommandIsRunning,
                ExecuteDelegate = x => CreateBlankDatabaseCommandExecute(),
            };
            ImportLegacyDatabaseCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.DatabaseVM_ImportLegacyDatabaseCommand)
            {
                CanExecuteDelegate = x => !CommandIsRunning,
                ExecuteDelegate = x => ImportLegacyDatabaseCommandExecute(),
            };
        }

        #endregion Constructor

        #region Public ICommand Properties

        public ICommand ChangePasswordCommand { get; }
        public ICommand TestDatabaseCommand { get; }
        public ICommand CreateBlankDatabaseCommand { get; }
        public ICommand ImportLegacyDatabaseCommand { get; }

        #endregion Public ICommand Properties

        #region Private Command Methods

        // Opens an overlay for entering a new password
        private void ChangePasswordExecute() => new PasswordChangeOverlayVM(Manager, LocalizedText.GUIStrings.NewPassword, false, OnPasswordChanged).Launch();
        /// <summary>
        /// Receives the result of the password overlay. A null result is only logged and leaves
        /// preferences unchanged. An empty result raises a validation error, which the surrounding
        /// display handler shows. A non-empty result is turned into a plain string, encrypted with
        /// KeyManager.EncryptKey and stored in the preferences.
        /// </summary>
        private void OnPasswordChanged(SecureString result, string userName)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.DatabaseVM_OnPasswordChanged, Manager, () =>
            {
                if (result != null)
                {
                    if (result.Length != 0)
                    {
                        Log.Write("Password changed");
                        Manager.Preferences.DatabasePassword_V9_0_6_X = KeyManager.EncryptKey(SecureStringConverter.SecureStringToString(result));
                    }
                    else
                    {
                        // The validation error uses index -1 and the SQL password field type, so
                        // the message points to the password rather than to a list entry.
                        throw new ToolControlValidationException(ConditionLocations.DatabaseVM_OnPasswordChanged, new List<ValidationError> { new ValidationError(-1, ValidationErrorTypes.NotApplicable, FieldTypes.SqlPassword, string.Empty) });
                    }
                }
                else
                {
                    Log.Write("Null password");
                }
            });
        }
        /// <summary>
        /// Proves the connection works end to end by opening it and running "SELECT 1". Success
        /// returns NoError. A ToolControlException returns its own condition. Any other exception
        /// is logged and mapped to DBConnectionFailure, carrying the exception message.
        /// </summary>
        public static ConditionInfo TestDbConnection(IServiceConfigScreenManager manager, ConditionLocations location)
        {
            try
            {
                // The log shows server, database and user but not the password.
                Log.Write($"Connecting to server: {manager.Preferences.DatabaseServer}; db: {manager.Preferences.DatabaseName}; user: {manager.Preferences.DatabaseUser};");
                SqlErrorCatcher.SqlToToolControlWrapper(() =>
                {
                    using (var conn = DalFactory.GetDbConnection(manager.DbConnectionString))
                    {
                        conn.Open();
                        using (var cmd = DalFactory.GetDbCommand("SELECT 1", conn))
                        {
                            cmd.ExecuteScalar();
                        }
                    }
                }, location);

                return new ConditionInfo(ConditionCodes.NoError, location);
            }
            catch (ToolControlException ex)
            {
                return ex.Condition;
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.ERROR, ex.Message);
                return new ConditionInfo(ConditionCodes.DBConnectionFailure, location, ex.Message);
            }
        }
        private void TestDatabaseCommandExecute()
        {
            // Preferences are validated before any connection attempt. Any errors are joined one
            // per line, logged and shown in a message overlay, and the method returns without
            // testing.
            var validErrors = ServicePreferencesValidator.DbInfoValidate(Manager.Preferences);
            if (validErrors.Count > 0)
            {
                var validStr = string.Join("\n", validErrors.Select(e => e.ToDisplayString()));
                Log.Write(validStr);
                new MessageOverlayVM(validStr, Manager).Launch();
                return ;
            }

            // The test runs synchronously between these two assignments. Because TestDbConnection
            // catches every exception from its work, the reset below is reached after a failed
            // connection too.
            CommandIsRunning = true;
            // Only the result's short display text is kept, and it becomes the status shown on the
            // screen.
            DbStatus = TestDbConnection(Manager, ConditionLocations.ServiceInitializationMgr_InitializeDbConnection).ShortDisplay;
            Log.Write(DbStatus);
            CommandIsRunning = false;
        }
        private void CreateBlankDatabaseCommandExecute() => new DatabaseCreateOverlayVM(Manager).Launch();
        private void ImportLegacyDatabaseCommandExecute() => new LegacyImporter(Manager).Launch();
        #endregion Private Properties

        #region Public "Get/Set Property" Properties (has backing field)

        public string DbStatus
        {
            get => mDbStatus;
            set
            {
                mDbStatus = value;
                OnPropertyChanged(nameof(DbStatus));
            }
        }
        public bool CommandIsRunning
        {
            get => mCommandIsRunning;
            set
            {
                mCommandIsRunning = value;
                OnPropertyChanged(nameof(CommandIsRunning));
            }
        }
        public bool IsChanged
        {
            get => mIsChanged;
            set
            {
                // Runs on every set, even when the value is unchanged, so any write to IsChanged
                // blanks the last test result.
                DbStatus = string.Empty;
                if (mIsChanged != value)
                {
                    mIsChanged = value;
                    OnPropertyChanged(nameof(IsChanged));
                }
            }
        }

        #endregion Public Properties

        #region Public Methods

        public void PreferencesChanged(string propertyName) { }

        #endregion Public Methods

    }
}
