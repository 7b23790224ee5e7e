using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ToolControlSystem;

namespace ToolControlOperations.FileTransfer
{
    /// <summary>
    /// Writes transferred streams to files and packs files into a zip stream.
    /// </summary>
    public static class StreamSaving
    {
        private const int BufferSize = 81920;

        /// <summary>
        /// Zips the files, each under its own name, into a temporary file that is deleted when the
        /// returned stream (positioned at its start) is closed. Files still open for writing, such
        /// as the current log, are read as they are.
        /// </summary>
        public static Stream ZipFilesIntoStream(IEnumerable<string> filePaths)
        {
            Directory.CreateDirectory(FileTypesLocator.TemporaryFileDir);
            var zipPath = Path.Combine(FileTypesLocator.TemporaryFileDir, Path.GetRandomFileName() + ".zip");
            var stream = new FileStream(zipPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, BufferSize, FileOptions.DeleteOnClose);
            try
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (var filePath in filePaths)
                    {
                        using (var source = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var entry = archive.CreateEntry(Path.GetFileName(filePath), CompressionLevel.Optimal).Open())
                        {
                            source.CopyTo(entry, BufferSize);
                        }
                    }
                }
                stream.Seek(0, SeekOrigin.Begin);
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Copies the data into a new or replaced file, creating its folder.
        /// </summary>
        public static void SaveToFile(Stream data, string filePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (var file = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize))
            {
                data.CopyTo(file, BufferSize);
            }
        }

        /// <summary>
        /// Extracts every file entry of the zip into the folder, replacing files of the same name,
        /// and returns the entries' names. The names are first passed to
        /// <paramref name="validateNames"/>, which throws to refuse the zip before anything is
        /// written; an entry whose path would leave the folder is refused too.
        /// </summary>
        public static List<string> ExtractZip(string zipPath, string directory, Action<IEnumerable<string>> validateNames = null)
        {
            var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var archive = new ZipArchive(File.OpenRead(zipPath), ZipArchiveMode.Read))
            {
                var entries = archive.Entries.Where(e => e.Name.Length > 0).ToList();
                var names = entries.Select(e => e.FullName).ToList();
                validateNames?.Invoke(names);
                foreach (var entry in entries)
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(root))
                    {
                        throw new InvalidDataException($"Zip entry {entry.FullName} lies outside the target folder");
                    }
                }
                foreach (var entry in entries)
                {
                    using (var source = entry.Open())
                    {
                        SaveToFile(source, Path.Combine(root, entry.FullName));
                    }
                }
                return names;
            }
        }
    }
}
