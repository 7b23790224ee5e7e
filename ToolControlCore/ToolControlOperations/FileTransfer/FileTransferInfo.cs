using System.IO;
using ToolControlSystem;

namespace ToolControlOperations.FileTransfer
{
    /// <summary>
    /// Where a transferred file is written: the folder and the file's name in it.
    /// </summary>
    public class FileTransferInfo
    {
        public FileTransferInfo(string fileDirectoryPath, string fileName)
        {
            FileDirectoryPath = fileDirectoryPath;
            FileName = fileName;
        }

        public FileTransferInfo(FileTypesLocator locator) : this(locator.Directory, locator.FileName)
        {
        }

        public string FileDirectoryPath { get; }

        public string FileName { get; }

        public string FullPath => Path.Combine(FileDirectoryPath, FileName);
    }
}
