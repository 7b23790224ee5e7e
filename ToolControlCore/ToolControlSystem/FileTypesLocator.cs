using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem
{
    /// <summary>
    /// Maps a file type (and, for per-object files, a transfer request) to the folder and file name
    /// the program keeps it under. Everything lives under <see cref="ProgramDataFolder"/>, except
    /// that files shared with clients go under the preferences' file server path when one is set.
    /// </summary>
    public class FileTypesLocator
    {
        /// <summary>Name of the appSettings key and of the environment variable that set the override.</summary>
        public const string ProgramDataFolderOverrideSetting = "ProgramDataFolderOverride";
        public const string DefaultServiceFolderName = "Service";

        private static readonly object sLock = new object();
        private static string sServiceFolderName = DefaultServiceFolderName;
        private static string sFileServerPath;

        private static readonly Dictionary<FileTypes, string[]> sFixedFiles = new Dictionary<FileTypes, string[]>
        {
            { FileTypes.ServicePreferences, new[] { "", "ServicePreferences.xml" } },
            { FileTypes.License, new[] { "License", "License.xml" } },
            { FileTypes.kCurrentLicense, new[] { "License", "License.xml" } },
            { FileTypes.LicensePath_V9_0_6_5, new[] { "License", "License.xml" } },
            { FileTypes.RsaPrivate, new[] { "Keys", "Private.xml" } },
            { FileTypes.RsaPrivateV9052, new[] { "Keys", "PrivateV9052.xml" } },
            { FileTypes.RsaPublic, new[] { "Keys", "Public.xml" } },
            { FileTypes.kPlatformKey, new[] { "Keys", "Platform.key" } },
            { FileTypes.Log, new[] { "Logs", null } },
            { FileTypes.ScheduledReports, new[] { "Reports", null } },
        };

        /// <summary>Files handed to or taken from clients: kept on the file server path when one is set.</summary>
        private static readonly HashSet<FileTypes> sSharedFiles = new HashSet<FileTypes>
        {
            FileTypes.EmployeeImage, FileTypes.kEmployeeImage, FileTypes.kToolImage, FileTypes.ToolImageLow,
            FileTypes.ToolImageMed, FileTypes.ToolImageHigh, FileTypes.ToolImageFull, FileTypes.kPocketImage,
            FileTypes.kContainerImage, FileTypes.kApparelEmployeeImage, FileTypes.kApparelCompanyImage,
            FileTypes.kLabelTypeImage, FileTypes.kLabelTypePdf, FileTypes.kAttachmentZip, FileTypes.AttachmentPush,
            FileTypes.Upgrades, FileTypes.KioskUpgrades, FileTypes.ToolCribUpgrades, FileTypes.PortalUpgrades,
        };

        /// <summary>Files that only pass through the service; kept in <see cref="TemporaryFileDir"/>.</summary>
        private static readonly HashSet<FileTypes> sTransferFiles = new HashSet<FileTypes>
        {
            FileTypes.DesktopPull, FileTypes.DesktopPush, FileTypes.DevicePush, FileTypes.UserSound,
            FileTypes.ToolImageApply, FileTypes.ToolImageUpload, FileTypes.LicenseApply, FileTypes.LicenseTransfer,
            FileTypes.LicenseTransferInstall, FileTypes.LicenseTransferUninstall, FileTypes.LicenseTransferUpload,
            FileTypes.kLogZip, FileTypes.kDbZipFile, FileTypes.kReportArchive, FileTypes.kSystemReport,
        };

        static FileTypesLocator()
        {
            string setting = ConfigurationManager.AppSettings[ProgramDataFolderOverrideSetting];
            if (string.IsNullOrEmpty(setting))
            {
                setting = Environment.GetEnvironmentVariable(ProgramDataFolderOverrideSetting);
            }
            ProgramDataFolderOverride = string.IsNullOrEmpty(setting) ? null : setting;
        }

        /// <summary>
        /// When set, the program data folder itself (preferences, logs, keys, files). Read at start
        /// from the appSettings key or environment variable named <see cref="ProgramDataFolderOverrideSetting"/>.
        /// </summary>
        public static string ProgramDataFolderOverride { get; set; }

        public static string ProgramDataFolder
        {
            get
            {
                lock (sLock)
                {
                    return ProgramDataFolderOverride ?? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ToolControl", sServiceFolderName);
                }
            }
        }

        public static string TemporaryFileDir => Path.Combine(ProgramDataFolder, "Temp");

        /// <summary>
        /// Applies the preferences that decide where files live: the file server path for files
        /// shared with clients, and the sub-folder of the common data folder that holds the
        /// service's files (default <see cref="DefaultServiceFolderName"/>). With
        /// <paramref name="createDirectories"/> the data and temporary folders are created now.
        /// </summary>
        public static void ConfigForServiceOrServiceConfig(ServicePreferences preferences, bool createDirectories = false, string serviceFolderName = null)
        {
            lock (sLock)
            {
                sFileServerPath = string.IsNullOrWhiteSpace(preferences?.FileServerPath) ? null : preferences.FileServerPath;
                if (serviceFolderName != null)
                {
                    sServiceFolderName = serviceFolderName;
                }
            }
            if (createDirectories)
            {
                System.IO.Directory.CreateDirectory(TemporaryFileDir);
            }
        }

        public static string GetEmployeeImageFileName(int employeeId, long timeStampTicks)
        {
            return $"{employeeId}_{timeStampTicks}.jpg";
        }

        public FileTypesLocator(FileTypes type, bool constructingFileTransferrables = false)
            : this(new WcfFileTransferRequest { Type = type }, null, false)
        {
            if (constructingFileTransferrables)
            {
                CreateDirectoryIfDoesNotExist();
            }
        }

        public FileTypesLocator(WcfFileTransferRequest request, bool constructingFileTransferrables)
            : this(request, null, false)
        {
            if (constructingFileTransferrables)
            {
                CreateDirectoryIfDoesNotExist();
            }
        }

        /// <summary>
        /// Locates the file a request names. <paramref name="relativePaths"/> are sub-folders added
        /// under the type's folder; <paramref name="isLocal"/> keeps a shared file in the local
        /// data folder even when a file server path is set.
        /// </summary>
        public FileTypesLocator(WcfFileTransferRequest request, string[] relativePaths = null, bool isLocal = false)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            var type = request.Type;
            string folder;
            if (type == FileTypes.EulaFile)
            {
                folder = AppDomain.CurrentDomain.BaseDirectory;
                FileName = "Eula.rtf";
            }
            else if (type == FileTypes.PrimaryLog)
            {
                folder = Path.Combine(ProgramDataFolder, "Logs", (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name);
            }
            else if (request is WcfAttachmentInfoTransferRequest attachmentRequest)
            {
                folder = GetAttachmentFolder(attachmentRequest);
                FileName = attachmentRequest.FileName ?? AttachmentIndexFileName;
            }
            else if (sFixedFiles.TryGetValue(type, out string[] fixedFile))
            {
                folder = Path.Combine(ProgramDataFolder, fixedFile[0]);
                FileName = request.FileName ?? fixedFile[1];
                if (fixedFile[0] == "Keys")
                {
                    // The service's keys are made at the first start, where nothing has made their folder.
                    System.IO.Directory.CreateDirectory(folder);
                }
            }
            else
            {
                folder = Path.Combine(GetRoot(type, isLocal), GetTypeFolder(request));
                FileName = request.FileName ?? GetDefaultFileName(request);
            }
            foreach (string part in relativePaths ?? new string[0])
            {
                folder = Path.Combine(folder, part);
            }
            Directory = folder;
        }

        /// <summary>
        /// Locates an object's attachment index (no file name in the request) or one of its
        /// attachment files, in the store or its recycle bin; <paramref name="extension"/> is added
        /// to the file name when given.
        /// </summary>
        public FileTypesLocator(WcfAttachmentInfoTransferRequest request, string extension, bool constructingFileTransferrables)
        {
            Directory = GetAttachmentFolder(request);
            FileName = (request.FileName ?? AttachmentIndexFileName) + extension;
            if (constructingFileTransferrables)
            {
                CreateDirectoryIfDoesNotExist();
            }
        }

        private const string AttachmentIndexFileName = "AttachmentInfo.json";

        private static string GetAttachmentFolder(WcfAttachmentInfoTransferRequest request)
        {
            string folder = Path.Combine(GetRoot(FileTypes.kAttachmentZip, false), "Attachments", request.ObjectType.ToString(),
                request.TypeIndex.ToString());
            return request.RecycleBin ? Path.Combine(folder, "RecycleBin") : folder;
        }

        public string Directory { get; }

        /// <summary>The file name, or null when the type names a folder (such as the log folder).</summary>
        public string FileName { get; }

        public string FullPath => FileName == null ? Directory : Path.Combine(Directory, FileName);

        public void CreateDirectoryIfDoesNotExist()
        {
            System.IO.Directory.CreateDirectory(Directory);
        }

        private static string GetRoot(FileTypes type, bool isLocal)
        {
            if (sTransferFiles.Contains(type))
            {
                return TemporaryFileDir;
            }
            lock (sLock)
            {
                if (!isLocal && sFileServerPath != null && sSharedFiles.Contains(type))
                {
                    return sFileServerPath;
                }
            }
            return ProgramDataFolder;
        }

        private static string GetTypeFolder(WcfFileTransferRequest request)
        {
            switch (request.Type)
            {
                case FileTypes.EmployeeImage:
                case FileTypes.kEmployeeImage:
                    return Path.Combine("Images", "Employees");
                case FileTypes.kAttachmentZip:
                case FileTypes.AttachmentPush:
                    return Path.Combine("Attachments", "Uploads");
            }
            string typeFolder = request.Type.ToString();
            if (sTransferFiles.Contains(request.Type))
            {
                return typeFolder;
            }
            return string.IsNullOrEmpty(request.SerialNumber)
                ? Path.Combine("Files", typeFolder)
                : Path.Combine("Devices", request.SerialNumber, typeFolder);
        }

        private static string GetDefaultFileName(WcfFileTransferRequest request)
        {
            switch (request.Type)
            {
                case FileTypes.EmployeeImage:
                case FileTypes.kEmployeeImage:
                    return GetEmployeeImageFileName(request.TypeIndex, request.TimeStampTicks);
                default:
                    return request.TimeStampTicks == 0 ? request.TypeIndex.ToString() : $"{request.TypeIndex}_{request.TimeStampTicks}";
            }
        }
    }
}
