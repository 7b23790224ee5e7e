using System;
using System.Windows.Input;
using static Service_Config.UserControls.LegacyImporter;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;

namespace Service_Config.UserControls
{
    /// <summary>
    /// Display manager's class responsible for presenting options to user before finalizing load
    /// </summary>
    public class LegacyImportOptionsSelectVM : AbstractOverlayVM
    {
        private readonly Action<ImportOptions> mCallback;
        /// <summary>
        /// Options selected
        /// </summary>
        public ImportOptions SelectedOptions { get; }

        /// <summary>
        /// Done command
        /// </summary>
        public ICommand DoneCommand { get; }

        /// <summary>
        /// Public constructor
        /// </summary>
        /// <param name="callback">method to call at completion of options selection, passes selected options as parameter</param>
        /// <param name="info">display manager</param>
        public LegacyImportOptionsSelectVM(Action<ImportOptions> callback, IDisplayManagerInfo info) : base(info)
        {
            mCallback = callback;
            SelectedOptions = new ImportOptions();
            DoneCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LegacyImportOptionsSelectVM_DoneCommand)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => OnUserSelection((bool) x)
            };
        }

        /// <summary>
        /// The command parameter must be a bool; true hands the selected options to the callback,
        /// false hands it null so the caller can tell a cancel from a choice.
        /// </summary>
        private void OnUserSelection(bool confirmed)
        {
            if (confirmed)
            {
                SelectedOptions.LogInfo();
                mCallback?.Invoke(SelectedOptions);
            }
            else
            {
                mCallback?.Invoke(null);
            }
            // Runs on both paths, so the overlay closes whether the user confirmed or cancelled.
            OnFinished();
        }
    }
}
