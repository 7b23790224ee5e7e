/*
 * Hosts the configuration window. It creates the Mediator as the binding source, asks for EULA
 * acceptance when no acceptance file exists, and intercepts closing so unsaved changes can be
 * confirmed. Every real close goes through CloseWithNoChangeCheck, which disposes the mediator on
 * a background task, flushes the log and then calls Close back on the UI thread.
 */
using System;
using ToolControlSystem;
using ToolControlGUI;
using System.Windows;
using System.ComponentModel;
using Common;
using ToolControlGUI.Shared;
using ToolControlOperations.FileTransfer;
using Shared = ToolControlGUI.Shared.SelectorButtons;

namespace Service_Config {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        private Mediator mMediator;
        
        public MainWindow() {
            // Later relative paths resolve against the executable's folder instead of the folder
            // the program was launched from.
            System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            mMediator = new Mediator();
            // Set before InitializeComponent so the XAML bindings find the mediator when they are
            // created.
            DataContext = mMediator;
            InitializeComponent();

            var file = new FileTypesLocator(Enums.FileTypes.EulaFile, false).FullPath;
            if(!System.IO.File.Exists(file)) {
                Log.Write($"Prompting user for EULA acceptance");
                // The dialog is given a callback that closes the window without the
                // unsaved-changes check.
                new EulaDialogOverlayVM(mMediator.TheScreenManager, file, () => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(CloseWithNoChangeCheck)).Launch();
            }
            else {
                Log.Write($"Confirmed EULA acceptance");
            }
        }

        private void OnWindowClosing(object sender, CancelEventArgs e) {
            // The close is always cancelled here. The window only closes when
            // CloseWithNoChangeCheck calls Close with this handler removed.
            e.Cancel = true;
            if(mMediator.TheScreenManager?.IsChanged ?? false) {
                Log.Write("Unsaved changes, asking user to confirm close");
                // The Yes/No dialog is launched from a background task. If that task fails, its
                // error callback closes the window anyway.
                ThreadHelper.BackgroundTaskWithErrorCallback(Enums.ConditionLocations.ServiceConfigOnWindowClosingBackgroundTask,
                    (_) => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(CloseWithNoChangeCheck),
                    () => Shared.DialogOverlayVMFactory.Create(Shared.DialogOverlayOptions.YesNo, mMediator.TheScreenManager, (x) => OnDiscardChangesDialogResult(x, CloseWithNoChangeCheck)).Launch());
            }
            else {
                ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(CloseWithNoChangeCheck);
            }
        }

        private void Dispose(Action callback) {
            Log.Write("Disposing");
            DisposeMediator(() => {
                Log.Flush();
                callback();
            });
        }

        private void CloseWithNoChangeCheck() {
            // Removed first so that the Close at the end of disposal is not cancelled again by
            // OnWindowClosing.
            Closing -= OnWindowClosing;
            Dispose(Close);
        }

        private void DisposeMediator(Action callback) {
            if(mMediator != null) {
                ThreadHelper.BackgroundTaskWithErrorCallback(Enums.ConditionLocations.ServiceConfigDisposeMediator,
                    (_) => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(callback),
                    () => {
                        mMediator.Dispose();
                        // Nulled so that a later call skips straight to the callback.
                        mMediator = null;
                        ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(callback);
                    });
            }
            else {
                callback();
            }
        }

        private void OnDiscardChangesDialogResult(bool result, Action continueCallback) {
            Log.Write($"User response: {result}");
            // A false answer does nothing, and the window stays open because the close was already
            // cancelled.
            if(result) {
                continueCallback?.Invoke();
            }
        }
    }
}
