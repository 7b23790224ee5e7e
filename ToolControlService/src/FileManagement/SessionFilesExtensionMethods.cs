/*
 * Fills a session's list of available files with those session file types whose file exists on
 * disk, building each path from the session id and serial number through FileTypesLocator.
 */
using ToolControlSystem.Wcf;
using System.Linq;
using System.Collections.Generic;
using ToolControlSystem.Enums;
using ToolControlOperations.FileTransfer;
using System.IO;
using ToolControlSystem;

namespace ToolControlService.FileManagement
{
    public static class SessionFilesExtensionMethods
    {
        /// <summary>
        /// Only WcfSessionLog is checked; adding a type here makes LoadAvailableFiles test for it
        /// too.
        /// </summary>
        private static readonly List<FileTypes> mSessionFileTypes = new List<FileTypes> { FileTypes.WcfSessionLog };

        public static void LoadAvailableFiles(this WcfSession session) 
            => session.FilesAvailable = mSessionFileTypes.Where(ft => FileExists(session: session, fileType: ft)).ToArray();

        private static bool FileExists(WcfSession session, FileTypes fileType)
        {
            var request = new WcfFileTransferRequest
            {
                TypeIndex = session.SessionID,
                SerialNumber = session.SerialNumber,
                Type = fileType,
            };

            var locator = new FileTypesLocator(request: request, constructingFileTransferrables: false);

            return File.Exists(path: locator.FullPath);
        }
    }
}
