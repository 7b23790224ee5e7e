using System;
using System.Data.SqlClient;
using System.Linq;

namespace MigrationLegacyService
{
    /// <summary>
    /// Starting point for migration tool.  Reads data from legacy database and serializes result to local files.
    /// </summary>
    public class Importer
    {
        public const string IMPORTED_EMPLOYEE_IMAGES_FOLDER = "EmployeeImages";
        public const string IMPORTED_TOOL_IMAGES_FOLDER = "ToolImages";
        public const string IMPORTED_ALIAS_IMAGES_FOLDER = "AliasImages";

        /// <summary>
        /// Stays null until ImportLegacyDbData succeeds; WriteLegacyDbDataToFile refuses to run
        /// while it is null.
        /// </summary>
        private LegacyClasses.LegacyServiceData mImportedData;

       /// <summary>
       /// Import data from legacy database into memory
       /// </summary>
        public void ImportLegacyDbData(string dbConnectionString)
        {
            // The connection is only open for the duration of the read, so every table has to be
            // read inside Read before this block closes it.
            using (var dbConnection = new SqlConnection(dbConnectionString))
            {
                dbConnection.Open();
                mImportedData = new LegacyDb.LegacyServiceDataDb(dbConnection).Read();
            }
        }

       /// <summary>
       /// Import legacy image files into the new service data directory
       /// </summary>
        public int ImportNumberedImageFiles(string searchDirectoryPath, string putDirectoryPath)
        {
            var di = new System.IO.DirectoryInfo(searchDirectoryPath);
            // Only the top level of the folder is listed; files in subfolders are not copied.
            var fileInfos = di.GetFiles();

            if (!System.IO.Directory.Exists(putDirectoryPath))
            {
                System.IO.Directory.CreateDirectory(putDirectoryPath);
            }

            var fileCount = 0;
            foreach (
                var fileName in
                    fileInfos.Where(f => f.Name.EndsWith("jpg", StringComparison.OrdinalIgnoreCase))
                        .Select(f => f.FullName))
            {
                var justName = System.IO.Path.GetFileName(fileName);
                // Overwrite is true, so running the import again replaces earlier copies without
                // raising an error.
                System.IO.File.Copy(fileName, System.IO.Path.Combine(putDirectoryPath, justName), true);
                fileCount++;
            }

            // This is the number of files copied, not the number of files found in the search
            // folder.
            return fileCount;
        }

       /// <summary>
       /// Save all LegacyServiceData in memory to local files that can be read by newer service version
       /// </summary>
        public void WriteLegacyDbDataToFile(string identifier, string directoryPath)
        {
            // Without this check Serializer would fail on the first list access with a less clear
            // null-reference error.
            if (mImportedData == null)
            {
                throw new Exception("Import data before writing to file");
            }
            Serializer.WriteToFiles(identifier, mImportedData, directoryPath);
        }
    }
}
