using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.FileManagement
{
    /// <summary>
    /// Deletes the archive images (the data devices acquire, kept per device) last written before
    /// a date. The user is told and asked through the callbacks; the message callback's last
    /// argument is true when the purge is over.
    /// </summary>
    public class ArchiveImageDataRetention
    {
        private const int ReportEvery = 50;

        private readonly DateTime mMaxDateUtc;
        private readonly Action<int> mDeletedCountCallback;
        private readonly Action<string, Action<bool>> mQuestionCallback;
        private readonly Action<string, Action, bool> mMessageCallback;
        private List<string> mFilesToDelete;

        public ArchiveImageDataRetention(DateTime maxDateUtc, Action<int> deletedCountCallback,
            Action<string, Action<bool>> questionCallback, Action<string, Action, bool> messageCallback)
        {
            mMaxDateUtc = maxDateUtc;
            mDeletedCountCallback = deletedCountCallback;
            mQuestionCallback = questionCallback;
            mMessageCallback = messageCallback;
        }

        /// <summary>
        /// The archive images older than the date; null, after telling the user, when there are
        /// none.
        /// </summary>
        public List<string> GetFilesToDelete()
        {
            mFilesToDelete = GetArchiveFolders()
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                .Where(file => File.GetLastWriteTimeUtc(file) < mMaxDateUtc)
                .ToList();
            Log.Write($"{mFilesToDelete.Count} archive images before {mMaxDateUtc:u}");
            if (mFilesToDelete.Count == 0)
            {
                mMessageCallback($"{GUIStrings.ArchiveImage}: {GUIStrings.Count} = 0", null, true);
                return null;
            }
            return mFilesToDelete;
        }

        /// <summary>
        /// Deletes the files <see cref="GetFilesToDelete"/> found, reporting the running count. When
        /// a file cannot be deleted the user is asked whether to go on, and this waits for the
        /// answer.
        /// </summary>
        public void DeleteImageFiles()
        {
            int deleted = 0;
            int failed = 0;
            foreach (var file in mFilesToDelete ?? new List<string>())
            {
                try
                {
                    File.Delete(file);
                    deleted++;
                    if (deleted % ReportEvery == 0)
                    {
                        mDeletedCountCallback(deleted);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    failed++;
                    Log.Write(Log.Type.Warning, $"Failed to delete archive image {file}: {e.Message}");
                    if (!AskToContinue($"{GUIStrings.Failed}: {file}{Environment.NewLine}{e.Message}{Environment.NewLine}{GUIStrings.AreYouSure}"))
                    {
                        break;
                    }
                }
            }
            mDeletedCountCallback(deleted);
            Log.Write($"Archive image purge: {deleted} deleted, {failed} failed");
            var result = failed == 0 ? GUIStrings.Success : GUIStrings.Finished;
            var text = $"{result}: {GUIStrings.Deleted} ({deleted})";
            mMessageCallback(failed == 0 ? text : $"{text}, {GUIStrings.Failed} ({failed})", null, true);
        }

        private bool AskToContinue(string question)
        {
            bool answer = false;
            using (var answered = new ManualResetEventSlim())
            {
                mQuestionCallback(question, ans =>
                {
                    answer = ans;
                    answered.Set();
                });
                answered.Wait();
            }
            return answer;
        }

        /// <summary>
        /// The acquired-data folder of each device, and the one of no device, that exists.
        /// </summary>
        private static IEnumerable<string> GetArchiveFolders()
        {
            var folders = new List<string> { Locate(null) };
            var devicesRoot = Path.GetDirectoryName(Path.GetDirectoryName(Locate("_")));
            if (Directory.Exists(devicesRoot))
            {
                folders.AddRange(Directory.GetDirectories(devicesRoot).Select(d => Locate(Path.GetFileName(d))));
            }
            return folders.Where(Directory.Exists);
        }

        private static string Locate(string serialNumber) =>
            new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.kAcquiredData, SerialNumber = serialNumber }).Directory;
    }
}
