using System;
using System.IO;

namespace MigrationLegacyService
{
    /// <summary>
    /// Console start of the migration tool: reads the legacy database, copies its numbered image
    /// files and writes everything to the output folder that Service_Config imports.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: MigrationLegacyService.exe <legacy connection string> <identifier> <output folder> <legacy image folder>");
                return 1;
            }

            var importer = new Importer();
            importer.ImportLegacyDbData(args[0]);

            foreach (var folder in new[] { Importer.IMPORTED_EMPLOYEE_IMAGES_FOLDER, Importer.IMPORTED_TOOL_IMAGES_FOLDER, Importer.IMPORTED_ALIAS_IMAGES_FOLDER })
            {
                var source = Path.Combine(args[3], folder);
                var target = Path.Combine(args[2], folder);
                // Service_Config's import lists EmployeeImages here, so every folder exists even without legacy images.
                var count = Directory.Exists(source) ? importer.ImportNumberedImageFiles(source, target) : 0;
                Directory.CreateDirectory(target);
                Console.WriteLine($"{folder}: {count} files copied");
            }

            importer.WriteLegacyDbDataToFile(args[1], args[2]);
            Console.WriteLine($"Legacy data written to {args[2]}");
            return 0;
        }
    }
}
