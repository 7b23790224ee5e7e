/*
 * Backs a service configuration screen that deletes event-log rows from the database and archive
 * image files older than a cutoff date the user picks. Each purge has two phases: it first
 * measures what would be removed (a database count for events, a file list for images) and shows
 * that count in a yes/no overlay. Only on "yes" does it run the delete on a background task
 * through ThreadHelper. Both purges share IsProcessing, which makes both CanExecute checks return
 * false while either one runs, and each purge has its own status string showing a running deleted
 * count.
 */
using System;
using System.Data.Common;
using System.Windows.Input;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDatabase.Validators;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlOperations;
using ToolControlOperations.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace Service_Config.UserControls
{
    public class DataRetentionVM : NotifyPropertyChangedBase, IServiceConfigDetailsVM
    {
        #region Factory Fields

        /// <summary>
        /// Set to true for the whole of a purge and read by both CanExecute methods, so one flag
        /// blocks starting either purge while any purge is in progress.
        /// </summary>
        private bool mIsProcessing;
        private string mEventLogPurgeStatus;
        private string mImagePurgeStatus;

        #endregion Factory Fields

        #region Public Properties (has backing field)
        public IServiceConfigScreenManager Manager { get; }
        /// <summary>
        /// Defaults to six months before the moment this view model is built, in local time; it is
        /// converted to UTC only when a purge starts.
        /// </summary>
        public DateTime EventLogPurgeMaxDate { get; set; } = DateTime.Now.AddMonths(-6);
        public DateTime ImagePurgeMaxDate { get; set; } = DateTime.Now.AddMonths(-6);
        #endregion Public Properties

        #region Constructor

        public DataRetentionVM(IServiceConfigScreenManager mgr)
        {
            Manager = mgr;

            // Each command reports its errors through the manager's error handler factory, tagged
            // with its own condition location, so failures from the two purges can be told apart.
            EventLogPurge = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.DataRetentionVM_EventLogPurge)
            {
                CanExecuteDelegate = x => EventLogPurgeCanExecute(),
                ExecuteDelegate = x => EventLogPurgeExecute(),
            };
            ImagePurge = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.DataRetentionVM_ImagePurge)
            {
                CanExecuteDelegate = x => ImagePurgeCanExecute(),
                ExecuteDelegate = x => ImagePurgeExecute(),
            };
        }

        #endregion Constructor

        #region Public ICommand Properties

        public ICommand EventLogPurge { get; }
        public ICommand ImagePurge { get; }

        #endregion Public ICommand Properties

        #region Public "Get/Set Property" Properties (has backing field)

        public bool IsProcessing
        {
            get => mIsProcessing;
            set
            {
                // Change notification is raised only when the value actually differs, so repeated
                // resets to false do not cause extra UI refreshes.
                if (mIsProcessing != value)
                {
                    mIsProcessing = value;
                    OnPropertyChanged(nameof(IsProcessing));
                }
            }
        }
        public string EventLogPurgeStatus
        {
            get => mEventLogPurgeStatus;
            set
            {
                mEventLogPurgeStatus = value;
                OnPropertyChanged(nameof(EventLogPurgeStatus));
            }
        }
        public string ImagePurgeStatus
        {
            get => mImagePurgeStatus;
            set
            {
                mImagePurgeStatus = value;
                OnPropertyChanged(nameof(ImagePurgeStatus));
            }
        }
        /// <summary>
        /// Plain auto-property that nothing in this class writes; it is present to meet the details
        /// view model interface.
        /// </summary>
        public bool IsChanged { get; set; }

        #endregion Public Properties

        #region Private Command Methods

        private bool EventLogPurgeCanExecute() => !IsProcessing;
        private void EventLogPurgeExecute()
        {
            // The cutoff is converted to UTC once and captured by both the count closure and the
            // delete closure, so the number shown in the dialog and the rows later deleted use the
            // same instant.
            var maxDate = EventLogPurgeMaxDate.ToUniversalTime();
            Log.Write($"Requested History Delete for events older than: {EventLogPurgeMaxDate.ToShortDateString()}");

            // Written inside the wrapped closure and read afterwards only to build the dialog
            // text.
            var numToDelete = 0;
            SqlErrorCatcher.SqlToToolControlWrapper(() =>
            {
                using (var conn = DalFactory.GetDbConnection(Manager.DbConnectionString))
                {
                    conn.Open();
                    var logDb = new EventLogDb(conn);
                    numToDelete = logDb.GetCount(maxDate);
                }
            }, ConditionLocations.DataRetentionVM_EventLogPurge_GetCount);

            // The question is built from localized words: the cutoff as a short local date, then
            // the count on its own line, so a count of 42 shows as "(Count = 42)", followed by the
            // "are you sure" line.
            var dialog = new DialogOverlayVM
            (
                GUIStrings.Delete + ": " + GUIStrings.History + " < " + EventLogPurgeMaxDate.ToShortDateString() + $"{Environment.NewLine}({GUIStrings.Count} = {numToDelete})" + Environment.NewLine + GUIStrings.AreYouSure, Manager,
                (ans) =>
                {
                    // A "no" answer returns before any state changes, so nothing is deleted and
                    // IsProcessing stays false.
                    if (ans == false)
                        return;

                    ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.DataRetentionVM_EventLogPurge, Manager, () =>
                    {
                        try
                        {
                            Log.Write("Starting History Delete: " + EventLogPurgeMaxDate.ToShortDateString());
                            // The flag is raised only inside the background task, after the user
                            // confirms, so both commands stay available while the dialog is open.
                            IsProcessing = true;

                            var numDeleted = 0;
                            SqlErrorCatcher.SqlToToolControlWrapper(() =>
                            {
                                using (var conn = DalFactory.GetDbConnection(Manager.DbConnectionString))
                                {
                                    conn.Open();
                                    var logDb = new EventLogDb(conn);
                                    // The progress callback gets the running deleted count; its
                                    // last value becomes numDeleted, which is used for the log
                                    // line and the success message.
                                    logDb.DeleteByMaxDate(maxDate, nDeleted =>
                                    {
                                        numDeleted = nDeleted;
                                        EventLogPurgeStatus = $"{GUIStrings.Deleting}: {nDeleted}";
                                    });
                                }
                            }, ConditionLocations.DataRetentionVM_EventLogPurge_Delete);
                            Log.Write($"Completed: {numDeleted} logs deleted");
                            new MessageOverlayVM($"{GUIStrings.Success}: {GUIStrings.Deleted} ({numDeleted})", Manager).Launch();
                        }
                        finally
                        {
                            // The finally block clears the status and the flag even when the
                            // delete throws, so the purge commands become usable again.
                            EventLogPurgeStatus = null;
                            IsProcessing = false;
                        }
                    });
                }
            );
            dialog.Launch();
        }
        private bool ImagePurgeCanExecute() => !IsProcessing;
        private void ImagePurgeExecute()
        {
            // The retention helper gets the UTC cutoff plus three callbacks: a progress updater
            // for ImagePurgeStatus, a question callback and a message callback, which are defined
            // below.
            var imageMgr = new ArchiveImageDataRetention(ImagePurgeMaxDate.ToUniversalTime(),
                nDeleted => { ImagePurgeStatus = $"{GUIStrings.Deleting}: {nDeleted}"; }, //update status callback
                OnQuestionCallback, OnMessageCallback);

            var filesToDelete = imageMgr.GetFilesToDelete();
            // A null list ends the command without showing the confirmation dialog.
            if (filesToDelete == null)
                return;

            var dialog = new DialogOverlayVM(GUIStrings.Delete + ": " + GUIStrings.ArchiveImage + " < " + ImagePurgeMaxDate.ToShortDateString() + $"{Environment.NewLine}({GUIStrings.Count} = {filesToDelete.Count})" + Environment.NewLine +
                GUIStrings.AreYouSure, Manager,
                (ans) =>
                {
                    if (ans == false)
                        return;

                    ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.DataRetentionVM_ImagePurge, Manager, () =>
                    {
                        Log.Write("Starting archive image Delete: " + ImagePurgeMaxDate.ToShortDateString());
                        // There is no finally here. IsProcessing is cleared only when the helper
                        // calls OnMessageCallback with finished set to true.
                        IsProcessing = true;

                        imageMgr.DeleteImageFiles();
                    });
                }
            );
            dialog.Launch();

        }

        #endregion Private Command Methods

        #region Private Helpers

        /// <summary>
        /// Turns the helper's question into a yes/no overlay and passes the user's answer back to
        /// the helper through its callback.
        /// </summary>
        private void OnQuestionCallback(string message, Action<bool> callback) => new DialogOverlayVM(message, Manager, (ans) => callback(ans)).Launch();
        /// <summary>
        /// Shows the helper's message, and when finished is true it also clears the image status
        /// and IsProcessing. This is the only place where the image purge releases the shared flag.
        /// </summary>
        private void OnMessageCallback(string message, Action callback, bool finished)
        {
            new MessageOverlayVM(message, Manager, callback).Launch();
            if (finished)
            {
                ImagePurgeStatus = null;
                IsProcessing = false;
            }
        }
        #endregion Private Helpers

        #region Public Methods

        /// <summary>
        /// Does nothing; this screen does not react to preference changes.
        /// </summary>
        public void PreferencesChanged(string propertyName) { }

        #endregion Public Methods
    }
}
