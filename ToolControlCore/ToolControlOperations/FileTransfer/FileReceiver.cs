using System;
using System.Collections.Generic;
using System.IO;
using ToolControlSystem;

namespace ToolControlOperations.FileTransfer
{
    /// <summary>
    /// Writes one pushed stream to the file its <see cref="FileTransferInfo"/> names. The hooks
    /// get the pushed stream, whose position tells how much was read.
    /// </summary>
    public class FileReceiver
    {
        public FileReceiver(FileTransferInfo fileInfo)
        {
            FileInfo = fileInfo;
        }

        public FileTransferInfo FileInfo { get; }

        /// <summary>
        /// Runs before anything is written; throwing refuses the push. When it returns,
        /// <see cref="FinalHook"/> is sure to run.
        /// </summary>
        public Action<FileTransferInfo> PreHook { get; set; }

        /// <summary>
        /// Runs once the data is written; throwing fails the push.
        /// </summary>
        public Action<FileTransferInfo, Stream> PostHook { get; set; }

        /// <summary>
        /// Runs after every push that got past <see cref="PreHook"/>, whether it succeeded or not.
        /// </summary>
        public Action<FileTransferInfo, Stream> FinalHook { get; set; }

        /// <summary>
        /// The names of the files taken out of a pushed archive; null when the push was one file.
        /// </summary>
        public IEnumerable<string> ExtractedFileList { get; protected set; }

        public void Push(Stream data)
        {
            PreHook?.Invoke(FileInfo);
            try
            {
                Receive(data);
                PostHook?.Invoke(FileInfo, data);
            }
            finally
            {
                FinalHook?.Invoke(FileInfo, data);
            }
        }

        protected virtual void Receive(Stream data)
        {
            StreamSaving.SaveToFile(data, FileInfo.FullPath);
        }
    }

    /// <summary>
    /// Receives a zip: keeps it in the temporary folder while its files are extracted into the
    /// folder of its <see cref="FileTransferInfo"/>, then deletes it.
    /// </summary>
    public class ZipFileReceiver : FileReceiver
    {
        public ZipFileReceiver(FileTransferInfo fileInfo) : base(fileInfo)
        {
        }

        /// <summary>
        /// Gets the names of the zip's files before any is extracted; throwing refuses the zip.
        /// </summary>
        public Action<IEnumerable<string>> ValidateEntries { get; set; }

        protected override void Receive(Stream data)
        {
            var zipPath = Path.Combine(FileTypesLocator.TemporaryFileDir, Path.GetRandomFileName() + ".zip");
            try
            {
                StreamSaving.SaveToFile(data, zipPath);
                ExtractedFileList = StreamSaving.ExtractZip(zipPath, FileInfo.FileDirectoryPath, ValidateEntries);
            }
            finally
            {
                File.Delete(zipPath);
            }
        }
    }
}
