/*
 * ScreenManager runs the service configuration tool. It holds one ServicePreferences object,
 * loaded and saved through a preferences file manager, and offers six settings pages, each built
 * from a factory lambda for its view model. A change handler on the preferences marks the screen
 * and the current details page as changed, then passes the property name on to the pages that are
 * active. Save validates, writes the file and reloads it, while Clear only reloads it, which
 * throws away any edits. When a page is selected, its view model is resolved on a background task.
 * Search, New, Delete, Restore, Import and clear-filter are disabled no-op commands, and many
 * interface members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Common;
using static Service_Config.UserControls.LegacyImporter;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase;
using ToolControlDatabase.Validators;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using DalFactory = ToolControlDatabase.DalFactory;

namespace Service_Config.UserControls
{
    public class ScreenManager: NotifyPropertyChangedBase, IServiceConfigScreenManager
    {
        /// <summary>
        /// Backing field for Preferences. Assign it only through the property, so that the change
        /// handler moves from the old object to the new one.
        /// </summary>
        private ServicePreferences mPreferences;
        /// <summary>
        /// Set once in the constructor. It is used both to write preferences on Save and to reload
        /// them on Save and Clear.
        /// </summary>
        private readonly ToolControlService.FileManagement.ServicePreferencesFileManager mPreferencesFileMgr ;
        private IServiceConfigDetailsVM mDetailsControl;

        public int SelectedFilterChoiceIndex { get; set; }
        public bool SupportsDeactivated { get; }
        public bool ShowDeactivated { get; set; }
        public bool ItemIsNew { get; }
        public bool SupportsSearch { get; }
        /// <summary>
        /// Fixed at false because this screen has no deactivated items and no filter text.
        /// </summary>
        public bool AllowToggleShowDeactivated => false;
        public bool FilterTextDisabled => false;
        public string FilterText { get; set; } = string.Empty;
        /// <summary>
        /// Builds a new connection string from the current preferences on every read. Windows
        /// authentication passes only server and database name. SQL authentication also passes the
        /// user and the decrypted password. For example, with Windows authentication off and an
        /// empty stored password, the read throws a MissingRequiredProperty condition rather than
        /// building a string.
        /// </summary>
        public DbConnectionStringBuilder DbConnectionString
        {
            get
            {
                // Without Windows authentication a stored password is required; checking first
                // avoids decrypting an empty value.
                if (!mPreferences.DatabaseUseWindowsAuthentication && string.IsNullOrEmpty(mPreferences.DatabasePassword_V9_0_6_X))
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.MissingRequiredProperty, ConditionLocations.ServicePreferencesValidator_DatabasePassword_is_empty));
                }
                if (!mPreferences.DatabaseUseWindowsAuthentication)
                {
                    return DalFactory.CreateSqlDatabaseConnectionString(mPreferences.DatabaseServer, mPreferences.DatabaseName, mPreferences.DatabaseUser, ToolControlService.ServiceKeyManager.DecryptKey(mPreferences.DatabasePassword_V9_0_6_X));
                }
                return DalFactory.CreateSqlDatabaseConnectionString(mPreferences.DatabaseServer, mPreferences.DatabaseName);
            }
        }

        public CustomizationManager CustomizationOptions { get; protected set; }
        /// <summary>
        /// This tool has no user-defined fields, so the cache is always null.
        /// </summary>
        public UserDefinedFieldCacheManager UserDefinedFieldCache => null;

        public List<ServiceConfigItem> Items { get; }



        /// <summary>
        /// Assigned inside the constructor on the UI thread. It stays null until that call returns.
        /// </summary>
        public ICollectionView ScreenObjectCollectionView { get; set; }
        public List<string> FilterDropDownChoices { get; } = new List<string>();
        public ServicePreferences Preferences
        {
            get => mPreferences;
            set
            {
                // Detaches the old handler so replaced preference objects no longer mark this
                // screen as changed.
                if (mPreferences!=null)
                    RemovePropertyChangeHandler(mPreferences);

                mPreferences = value;

                if (mPreferences!=null)
                    AddPropertyChangeHandler(mPreferences,(sender, e) =>
                    {
                        if (DetailsControl != null)
                            DetailsControl.IsChanged = true;
                        IsChanged = true;
                        PreferencesChanged(e.PropertyName);
                    });

                OnPropertyChanged(nameof(Preferences));
                // Runs on every assignment, including reload after save or clear, so active pages
                // see the new object.
                PreferencesChanged();
            }
        }


        /// <summary>
        /// The preferences argument must not be null, because the constructor logs it right after
        /// assigning it. Order matters here: Items is still null when Preferences is assigned, so
        /// the setter's PreferencesChanged call only sets up file types and notifies no pages.
        /// </summary>
        public ScreenManager(IEventAggregator eventMgr, ToolControlService.FileManagement.ServicePreferencesFileManager preferencesFileMgr, ServicePreferences preferences)
        {
            EventManager = eventMgr;
            ErrorHandlerFactory = new ErrorHandlerFactory(this, HandlerType.Auto);
            mPreferencesFileMgr = preferencesFileMgr;
            Preferences = preferences;
            CustomizationOptions = new CustomizationManager(this, CustomizationManager.RefreshOptions.AutoModeDatabase);
            Log.Write(mPreferences.LogInfo());

            // Done before pages are built, since the pages may encrypt or decrypt keys.
            ToolControlService.ServiceKeyManager.MakeNewAsymmetricKeys();


            // The list must exist before BuildSettings fills it and before the default view wraps
            // it.
            Items = new List<ServiceConfigItem>();
            BuildSettings();

            // The default collection view is created on the UI thread.
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(()=>
            {
                ScreenObjectCollectionView = CollectionViewSource.GetDefaultView(Items);
            });

            // The IsChanged getter reads Overlay with a null check, so a read before this line
            // just ignores the overlay.
            Overlay = new OverlayManager(this);

            // Save and Clear share one CanExecute test, so both are enabled exactly while
            // IsChanged is true.
            SaveCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.SaveCommand_Execute)
            {
                ExecuteDelegate = x => ExecuteSave(),
                CanExecuteDelegate = x => CanExecuteSaveClear()
            };

            ClearCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ClearCommand_Execute)
            {
                ExecuteDelegate = x => ExecuteClear(),
                CanExecuteDelegate = x => CanExecuteSaveClear()
            };

            // These commands report CanExecute false permanently, so their NoOp bodies should
            // never be invoked from the UI.
            SearchExecuteCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ScreenManager_SearchExecuteCommand_Execute)
            {
                ExecuteDelegate = x => NoOp(), CanExecuteDelegate = x => false
            };
            NewCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ScreenManager_NewCommand_Execute)
            {
                ExecuteDelegate = x => NoOp(), CanExecuteDelegate = x => false
            };
            DeleteCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ScreenManager_DeleteCommand_Execute)
            {
                ExecuteDelegate = x => NoOp(), CanExecuteDelegate = x => false
            };
            RestoreCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ScreenManager_RestoreCommand_Execute)
            {
                ExecuteDelegate = x => NoOp(), CanExecuteDelegate = x => false
            };
            ImportCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ScreenManager_ImportCommand_Execute)
            {
                ExecuteDelegate = x => NoOp(), CanExecuteDelegate = x => false
            };

            ClearFilterTextCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.ScreenManager_ClearFilterTextCommand)
            {
                ExecuteDelegate = x => NoOp(), CanExecuteDelegate = x => false
            };
        }

        /// <summary>
        /// Setting Preferences to null detaches the change handler. The setter still runs
        /// PreferencesChanged, which skips file-type setup when the value is null but still
        /// notifies active pages with a null property name.
        /// </summary>
        public void Dispose()
        {
            Preferences = null;
            CustomizationOptions?.Dispose();
            CustomizationOptions = null;
            Overlay?.Dispose();
        }

        /// <summary>
        /// propertyName is null when the whole preferences object was replaced through the setter.
        /// It is the edited property's name when called from the change handler.
        /// </summary>
        private void PreferencesChanged(string propertyName = null)
        {
            if (Preferences!=null)
            {
                // Runs on every single property edit as well as on each replacement, so file-type
                // locations always follow the current preferences.
                FileTypesLocator.ConfigForServiceOrServiceConfig(Preferences, false, "Service");
            }
            // Only pages already created are told; creating a page here would build every page on
            // each edit.
            if (Items != null)
            {
                foreach (var i in Items)
                {
                    // Inactive pages are skipped. They pick up the current preferences when next
                    // shown, if at all, through their own code.
                    if (!i.IsActive)
                        continue;


                    i.DetailsControlVM?.PreferencesChanged(propertyName);
                }
            }
        }

        public ICommand SearchExecuteCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand NewCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RestoreCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand ClearFilterTextCommand { get; }
        private void NoOp()
        {
            /* do nothing */
        }

        /// <summary>
        /// This includes changes that are pending in an open overlay, because the IsChanged getter
        /// adds those in.
        /// </summary>
        private bool CanExecuteSaveClear()
        {
            return IsChanged;
        }

        /// <summary>
        /// If validation returns any errors, the method throws with the whole list and writes
        /// nothing. Only a clean result is saved and then reloaded.
        /// </summary>
        private void ExecuteSave()
        {
            var validationErrorList = ServicePreferencesValidator.Validate(mPreferences);
            if (validationErrorList.Count > 0)
            {
                throw new ToolControlValidationException(ConditionLocations.SaveCommand_Execute, validationErrorList);
            }

            mPreferencesFileMgr.SaveToFile(mPreferences);
            ClearChanges();
        }

        /// <summary>
        /// The reload happens first. The setter moves the handler to the new object and notifies
        /// active pages, and only then are the change flags reset. A freshly loaded object does not
        /// fire the handler when it is assigned, so the flags stay false afterward.
        /// </summary>
        private void ClearChanges()
        {
            // Reloading from file both discards unsaved edits and replaces the handler-attached
            // object.
            Preferences = mPreferencesFileMgr.GetFromFile();
            IsChanged = false;
            if (DetailsControl != null)
                DetailsControl.IsChanged = false;
            
        }


        private void ExecuteClear()
        {
            ClearChanges();
        }

        /// <summary>
        /// Set only when a screen object is selected. That happens on a background task, so
        /// PropertyChanged for this property is raised off the UI thread.
        /// </summary>
        public IServiceConfigDetailsVM DetailsControl
        {
            get => mDetailsControl;
            private set
            {
                mDetailsControl = value;
                OnPropertyChanged(nameof(DetailsControl));
            }
        }

        /// <summary>
        /// Tracks the screen's own edits only. Overlay edits are combined in the getter and never
        /// stored here.
        /// </summary>
        private bool mIsChanged;
        public bool IsChanged
        {
            // An open overlay with its own changes also counts as unsaved, keeping Save and Clear
            // enabled.
            get => mIsChanged || (Overlay?.IsChanged ?? false);
            set
            {
                // Assigning an unchanged value does nothing, which avoids extra notifications and
                // requeries. Setting false still reads true while the overlay reports changes.
                if (mIsChanged != value)
                {
                    mIsChanged = value;
                    OnPropertyChanged(nameof(IsChanged));
                    // Commands only requery CanExecute when told, so Save and Clear would
                    // otherwise stay stale.
                    ThreadHelper.RefreshCommandCanExecute();
                }
            }
        }

        /// <summary>
        /// The pages appear in the list in the order they are added here. Each lambda receives this
        /// manager so the page can reach the preferences and services.
        /// </summary>
        private void BuildSettings()
        {
            Items.Add(new ServiceConfigItem(GUIStrings.Diagnostics, ()=>new DiagnosticTestVM(this)));
            Items.Add(new ServiceConfigItem(GUIStrings.Info, ()=>new InfoVM(this)));
            Items.Add(new ServiceConfigItem(GUIStrings.Database, ()=>new DatabaseVM(this)));
            Items.Add(new ServiceConfigItem(GUIStrings.Licensing, ()=> new LicensingVM(this)));
            Items.Add(new ServiceConfigItem(GUIStrings.DataRetention, ()=> new DataRetentionVM(this)));
            Items.Add(new ServiceConfigItem(GUIStrings.TimeSync, ()=> new TimeSyncVM(this)));
        }
        private IScreenObject mSelectedScreenObject;
        /// <summary>
        /// The field is updated and announced right away. DetailsControl follows later, once the
        /// background task has finished.
        /// </summary>
        public IScreenObject SelectedScreenObject
        {
            get => mSelectedScreenObject;
            set
            {
                mSelectedScreenObject = value;
                OnPropertyChanged(nameof(SelectedScreenObject));
                // The page is created on a background task, so a slow page constructor does not
                // block the UI.
                ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.SearchExecuteCommand_Execute, this, () =>
                {
                    OnSelectedScreenObjectChanged(value);
                });
            }
        }

        public IEventAggregator EventManager { get; }

        /// <summary>
        /// A null value, or any value that is not a ServiceConfigItem, sets DetailsControl to null
        /// and logs an empty name. For example, clearing the selection empties the details area.
        /// </summary>
        private void OnSelectedScreenObjectChanged(IScreenObject value)
        {
            var item = value as ServiceConfigItem;
            Log.Write($"Selected object is {item?.DisplayName}");
            DetailsControl = item?.DetailsControlVM;
        }

        /// <inheritdoc />
        public IErrorHandlerFactory ErrorHandlerFactory { get; }
        /// <inheritdoc />
        public OverlayManager Overlay { get; }
        /// <inheritdoc />
        public bool IsOverlayShowing(AbstractOverlayVM ignoredOverlay = null) => Overlay.IsOverlayShowing(ignoredOverlay);
        /// <inheritdoc />
        public string SystemIdentifier => "Service Config";

        // Interface members not supported by this tool.
        /// <inheritdoc />
        public IAdminClientService ServiceInterface => throw new NotSupportedException();

        /// <inheritdoc />
        public IFileStreamService StreamInterface => throw new NotSupportedException();

        /// <inheritdoc />
        public WcfEmployee CurrentEmployee => throw new NotSupportedException();

        /// <inheritdoc />
        public WcfLocation CurrentLocation => throw new NotSupportedException();

        /// <inheritdoc />
        public WcfServiceInfo ServiceInfo => throw new NotSupportedException();

        /// <inheritdoc />
        public Languages SelectedLanguage => throw new NotSupportedException();

        /// <inheritdoc />
        public EventLogInfo EventInfo => throw new NotSupportedException();

        /// <inheritdoc />
        public GuiTypes GuiType => throw new NotSupportedException();

        /// <inheritdoc />
        public bool IsEmployeeLoggedIn => throw new NotSupportedException();

        /// <inheritdoc />
        public bool CustomerApiEnabled => throw new NotSupportedException();

        /// <inheritdoc />
        public List<ToolControlGUI.Printer.PrinterConfig> Printers => throw new NotSupportedException();

        /// <inheritdoc />
        public ToolControlGUI.Employees.EmployeeIdCardVM CurrentEmployeeIdCardVM => throw new NotSupportedException();

        /// <inheritdoc />
        public ToolControlGUI.Tools.AbstractToolDisplayListVM ToolListManager => null;
    }
}
