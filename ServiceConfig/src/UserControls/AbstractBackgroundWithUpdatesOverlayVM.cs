/*
 * Base for overlays that run a long operation and show its progress: subclasses call
 * AddStatusMessage as steps happen and EndProcess once at the end. ProcessActive and Success
 * together decide which button is enabled. While active, neither is enabled; after a failure only
 * Cancel is, and after a success only Finish is. Both close the overlay through OnFinished.
 */
using System.Windows.Input;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using Common;

namespace Service_Config.UserControls {
    public abstract class AbstractBackgroundWithUpdatesOverlayVM : AbstractOverlayVM {

        public ObservableCollectionRange<string> StatusMessages { get; } = new ObservableCollectionRange<string>();

        /// <summary>
        /// Subclasses read Preferences through this field.
        /// </summary>
        protected readonly IServiceConfigScreenManager mManager;

        private bool mProcessActive = false;
        public bool ProcessActive {
            get { return mProcessActive; }
            set {
                mProcessActive = value;
                OnPropertyChanged(nameof(ProcessActive));
            }
        }

        private bool mSuccess = false;
        public bool Success {
            get { return mSuccess; }
            set {
                mSuccess = value;
                OnPropertyChanged(nameof(Success));
            }
        }

        protected void AddStatusMessage(string message) {
            Log.Write(message);
            // Inserting at index 0 keeps the newest message first. Adding "A" and then "B" shows
            // "B", "A".
            StatusMessages.Insert(0, message);
        }

        protected void ReplaceStatusMessage(string message) {
            StatusMessages.ModifyCollection(
                (items) => {
                    // Index 0 holds the newest message, so this overwrites the last one added. The
                    // list must not be empty.
                    items[0] = message;
                },
                true, false
                );
        }

        protected AbstractBackgroundWithUpdatesOverlayVM(IServiceConfigScreenManager manager)
            : base(manager) {
            mManager = manager;
            CancelCommand = new AdvancedCommand(manager.ErrorHandlerFactory, Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMCancelCommand, HandlerType.DisplayNone, true) {
                CanExecuteDelegate = (x) => CancelCommandCanExecute(),
                ExecuteDelegate = (x) => CancelCommandExecute()
            };
            FinishCommand = new AdvancedCommand(manager.ErrorHandlerFactory, Enums.ConditionLocations.ServiceConfigDatabaseCreateOverlayVMFinishCommand, HandlerType.DisplayNone, true) {
                CanExecuteDelegate = (x) => FinishCommandCanExecute(),
                ExecuteDelegate = (x) => FinishCommandExecute()
            };
        }

        public ICommand CancelCommand { get; }

        private bool CancelCommandCanExecute() {
            return !mProcessActive && !mSuccess;
        }

        private void CancelCommandExecute() {
            OnFinished();
        }

        public ICommand FinishCommand { get; }

        private bool FinishCommandCanExecute() {
            return !mProcessActive && mSuccess;
        }

        private void FinishCommandExecute() {
            OnFinished();
        }

        protected virtual void EndProcess(string message, bool success) {
            AddStatusMessage(message);
            ProcessActive = false;
            Success = success;
            // Commands are told to re-evaluate CanExecute so that Cancel or Finish reflects the
            // new ProcessActive and Success values.
            ThreadHelper.RefreshCommandCanExecute();
        }
    }
}
