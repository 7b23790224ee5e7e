/*
 * Loads the installed license file, validates it against the local installation id, and publishes
 * a status string and error flag for the view to bind to. Three commands drive it: one copies the
 * installation id to the clipboard, one imports a user-chosen XML license, and one reloads the
 * installed file. Import first runs the same Refresh path against the chosen file, and only copies
 * it over the installed file (after a timestamped backup) when validation succeeds. A failed
 * import sets ImportFailed, which enables the refresh command.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Common;
using Microsoft.Win32;
using ToolControlGUI;
using ToolControlGUI.Licensing;
using ToolControlGUI.Shared;
using ToolControlOperations;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using Clipboard = System.Windows.Clipboard;

namespace Service_Config.UserControls
{
    public class LicensingVM : NotifyPropertyChangedBase, IServiceConfigDetailsVM
    {
        /// <summary>
        /// Starts as invalid, in the same "name (number)" form the default branch of Refresh uses,
        /// until the constructor's first refresh replaces it.
        /// </summary>
        private string mLicenseStatus = $"{ConditionCodes.License_Invalid} ({(int) ConditionCodes.License_Invalid})";
        private bool mIsLicenseError = true;

        private readonly IServiceConfigScreenManager mManager;
        private readonly FileTypesLocator mLicenseFileLocator;
        /// <summary>
        /// Set only when validating an explicitly supplied file fails; cleared by
        /// RefreshLicenseCommandExecute, and the only gate on RefreshLicenseCommand's CanExecute.
        /// </summary>
        private bool mImportFailed;
        /// <inheritdoc />
        public bool IsChanged
        {
            get => mIsChanged;
            set
            {
                // Notifies only on an actual change, unlike the other setters here, which notify
                // on every assignment.
                if (mIsChanged != value)
                {
                    mIsChanged = value;
                    OnPropertyChanged(nameof(IsChanged));
                }
            }
        }

        /// <summary>
        /// Displayed view model to group license options
        /// </summary>
        public LicenseInfoVM LicenseInfoVM { get; }

        /// <summary>
        /// Id of local installation
        /// </summary>
        public string LocalInstallationId { get; }

        /// <summary>
        /// Status of license
        /// </summary>
        public string LicenseStatus
        {
            get => mLicenseStatus;
            set
            {
                mLicenseStatus = value;
                OnPropertyChanged(nameof(LicenseStatus));
            }
        }

        /// <summary>
        /// Whether has error
        /// </summary>
        public bool IsLicenseError
        {
            get => mIsLicenseError;
            set
            {
                mIsLicenseError = value;
                OnPropertyChanged(nameof(IsLicenseError));
            }
        }

        /// <summary>
        /// Whether license was just imported and failed
        /// </summary>
        public bool ImportFailed
        {
            get => mImportFailed;
            set
            {
                mImportFailed = value;
                OnPropertyChanged(nameof(ImportFailed));
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mgr">screen manager</param>
        public LicensingVM(IServiceConfigScreenManager mgr)
        {
            mManager = mgr;
            LicenseInfoVM = new LicenseInfoVM();
            // Must be set before the first refresh, because validation compares the license
            // against this id; a null id also disables the copy command.
            LocalInstallationId = LicensingHelper.GetInstallationId();
            mLicenseFileLocator = new FileTypesLocator(FileTypes.License);
            // Loads and validates the installed license before the commands are built, so the
            // initial status reflects the file on disk; this also clears ImportFailed.
            RefreshLicenseCommandExecute();

            CopyToClipboardCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.LicensingVM_CopyToClipboardCommand)
            {
                ExecuteDelegate = x => CopyToClipboardCommandExecute(),
                CanExecuteDelegate = x => LocalInstallationId != null
            };

            ImportLicenseCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.LicensingVM_ImportLicenseCommand)
            {
                ExecuteDelegate = x => ImportLicenseCommandExecute(),
                CanExecuteDelegate = x => true
            };

            // Refresh is enabled only after a failed import, letting the user go back to the
            // installed license's status.
            RefreshLicenseCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.LicensingVM_RefreshLicenseCommand)
            {
                ExecuteDelegate = x => RefreshLicenseCommandExecute(),
                CanExecuteDelegate = x => ImportFailed
            };

        }
        /// <summary>
        /// Refreshes the license information from HD or a given file.  Sets an error if indicated.
        /// </summary>
        /// <param name="licenseFilePath">file to refresh from or null to use hd</param>
        public void Refresh(string licenseFilePath = null)
        {
            // A null argument falls back to the installed license path, so one method serves both
            // the installed-license check and the check of a candidate import file.
            LicenseInfoVM.LoadFromFile(licenseFilePath ?? mLicenseFileLocator.FullPath);

            var validationResult = LicensingHelper.LicenseValidationCheck(LicenseInfoVM.LicenseInfo, LocalInstallationId);
            switch (validationResult)
            {
                case ConditionCodes.Success:
                    IsLicenseError = false;
                    LicenseStatus = GUIStrings.OK;
                    break;

                default:
                    IsLicenseError = true;
                    // Only a failed check of an explicitly supplied file marks the import as
                    // failed; an invalid installed license leaves ImportFailed as it was.
                    if (licenseFilePath != null)
                    {
                        ImportFailed = true;
                    }
                    // The status shows the enum name followed by its numeric value in parentheses,
                    // the same form as the initial value.
                    LicenseStatus = $"{validationResult} ({(int) validationResult})";
                    break;
            }
        }

        /// <summary>
        /// CopyToClipboardCommand
        /// </summary>
        public ICommand CopyToClipboardCommand { get; }

        private void CopyToClipboardCommandExecute()
        {
            // With no id, the clipboard is still overwritten, with the error text, and an overlay
            // reports the failure; the command's CanExecute is false in this case.
            if (LocalInstallationId == null)
            {
                Clipboard.SetText(GUIStrings.Error);
                new MessageOverlayVM($"{GUIStrings.Copy}: {GUIStrings.Error}", mManager).Launch();
                return;
            }

            Clipboard.SetText(LocalInstallationId);
            new MessageOverlayVM($"{GUIStrings.Copy}: {GUIStrings.Success}", mManager).Launch();
        }

        /// <summary>
        /// ImportLicenseCommand
        /// </summary>
        public ICommand ImportLicenseCommand { get; }
        private void ImportLicenseCommandExecute()
        {
            // The file dialog has to run on the UI thread; exceptions raised there are rethrown on
            // this calling thread so the command's error handling receives them.
            var selectedFile = ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(GetLicenseFileNameDialogMustBeOnUiThread);
            if (string.IsNullOrEmpty(selectedFile))
            {
                Log.Write("User cancelled at file dialog");
                return;
            }
            // The directory must exist before the copy into the installed path at the end of this
            // method.
            if (!Directory.Exists(mLicenseFileLocator.Directory))
            {
                Log.Write($"{mLicenseFileLocator.Directory}: Creating");
                Directory.CreateDirectory(mLicenseFileLocator.Directory);
            }

            Log.Write("Checking user selected file for valid license");
            // Validates the candidate in place, so on success the displayed license info and
            // status already reflect the chosen file before it is copied.
            Refresh(selectedFile);
            if (IsLicenseError)
            {
                //Error occurred in refresh, let error handler deal with it.
                //This may cause the selected file to be displayed
                throw new ToolControlException(new ConditionInfo(ConditionCodes.License_Invalid, ConditionLocations.ImportLicense));
            }

            // Comparing full paths also matches relative or differently written paths to the
            // installed file, so the file is never backed up and copied onto itself.
            if (Equals(Path.GetFullPath(selectedFile), Path.GetFullPath(mLicenseFileLocator.FullPath)))
            {
                Log.Write("User selected already installed file path.  Skipping backup/copy operation");
                return;
            }


            //Backup existing license file
            if (File.Exists(mLicenseFileLocator.FullPath))
            {
                try
                {
                    // For an installed file named license.xml, the backup is "license", then the
                    // current UTC tick count, then ".xml", in the same directory, so each import
                    // gets its own backup name.
                    var backupSavePath = Path.Combine(mLicenseFileLocator.Directory, $"{Path.GetFileNameWithoutExtension(mLicenseFileLocator.FileName)}{DateTime.UtcNow.Ticks}{Path.GetExtension(mLicenseFileLocator.FileName)}");
                    Log.Write($"Making backup: {mLicenseFileLocator.FullPath} => {backupSavePath}");
                    File.Copy(mLicenseFileLocator.FullPath, backupSavePath);
                }
                catch (Exception e)
                {
                    // A failed backup is only logged and does not stop the import.
                    Log.Write(Log.Type.ErrorExternal, $"License Backup: {e}");
                }
            }

            // Overwrites the installed license; a failure here propagates to the command's error
            // handler.
            File.Copy(selectedFile, mLicenseFileLocator.FullPath, true);
        }

        /// <summary>
        /// Prompt user to select new license file.  Must execute on UI thread
        /// </summary>
        /// <returns>selected file path, or null if cancelled</returns>
        private string GetLicenseFileNameDialogMustBeOnUiThread()
        {
            // Single selection, restricted to XML files; RestoreDirectory restores the process's
            // current directory after the dialog closes.
            var dialog = new OpenFileDialog
            {
                Multiselect = false,
                RestoreDirectory = true,
                Filter = "XML Files|*.xml",
            };

            // ShowDialog returns a nullable bool, and only an explicit true counts as a choice, so
            // cancelling or closing the dialog returns null.
            if (dialog.ShowDialog() == true)
            {
                return dialog.FileName;
            }

            return null;
        }

        private bool mIsChanged;

        /// <inheritdoc />
        public void PreferencesChanged(string propertyName)
        {
        }

        /// <summary>
        /// RefreshLicenseCommand
        /// </summary>
        public ICommand RefreshLicenseCommand { get; }

        private void RefreshLicenseCommandExecute()
        {
            // Clears the failed-import flag before reloading from the installed file, which
            // disables this command again.
            ImportFailed = false;
            Refresh();
        }
    }
}
