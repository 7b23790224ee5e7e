/*
 * Checks where FileTypesLocator puts settings, logs, keys, shared files, device files and
 * attachments once its static data folder is pointed at a temporary folder. The constructor sets
 * the override and resets the service configuration, each test builds locators and compares their
 * paths, and Dispose puts the previous override back. Because the override and the file server
 * path are static, every test depends on that constructor-then-Dispose order.
 */
using System;
using System.IO;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.System
{
    /// <summary>
    /// These tests change static locator state, and xUnit runs tests in one collection one after
    /// another, so they cannot overlap with others that share it.
    /// </summary>
    [Collection("Static state")]
    public class FileTypesLocatorTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the override that
        /// was in place before this test changed it.
        /// </summary>
        private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own uniquely named
        /// data and server folders.
        /// </summary>
        private readonly string mData = Path.Combine(Path.GetTempPath(), "DataFolder_" + Guid.NewGuid().ToString("N"));
        private readonly string mServer = Path.Combine(Path.GetTempPath(), "FileServer_" + Guid.NewGuid().ToString("N"));

        public FileTypesLocatorTests()
        {
            FileTypesLocator.ProgramDataFolderOverride = mData;
            // Reconfiguring with default preferences clears any file server path left by an
            // earlier configuration.
            FileTypesLocator.ConfigForServiceOrServiceConfig(new ServicePreferences());
        }

        public void Dispose()
        {
            FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
            // Configures again after restoring the override, so the next test sees defaults.
            FileTypesLocator.ConfigForServiceOrServiceConfig(new ServicePreferences());
            if (Directory.Exists(mData))
            {
                Directory.Delete(mData, true);
            }
        }

        [Fact]
        public void SettingsLogsAndKeysLiveInTheOverriddenDataFolder()
        {
            // With constructingFileTransferrables set, the data folder is expected to exist
            // afterwards, as the next assertions check.
            var preferences = new FileTypesLocator(FileTypes.ServicePreferences, constructingFileTransferrables: true);
            var log = new FileTypesLocator(FileTypes.Log, false);

            Assert.Equal(Path.Combine(mData, "ServicePreferences.xml"), preferences.FullPath);
            Assert.True(Directory.Exists(mData));
            // A log locator names only a folder, the Logs subfolder, and has no file name.
            Assert.Null(log.FileName);
            Assert.Equal(Path.Combine(mData, "Logs"), log.FullPath);
            Assert.StartsWith(mData, new FileTypesLocator(FileTypes.RsaPrivate, false).FullPath);
            Assert.StartsWith(mData, FileTypesLocator.TemporaryFileDir);
        }

        [Fact]
        public void SharedFilesMoveToTheFileServerPathUnlessLocal()
        {
            var request = new WcfFileTransferRequest { Type = FileTypes.EmployeeImage, TypeIndex = 5, TimeStampTicks = 123 };
            // Expected local path: data folder, then Images/Employees, then the name built from
            // index 5 and ticks 123.
            string local = Path.Combine(mData, "Images", "Employees", FileTypesLocator.GetEmployeeImageFileName(5, 123));
            Assert.Equal(local, new FileTypesLocator(request).FullPath);

            // Once a file server path is configured, shared files resolve under it, isLocal forces
            // the local path back, and service preferences stay in the data folder.
            FileTypesLocator.ConfigForServiceOrServiceConfig(new ServicePreferences { FileServerPath = mServer }, false, null);

            Assert.StartsWith(mServer, new FileTypesLocator(request).FullPath);
            Assert.Equal(local, new FileTypesLocator(request, relativePaths: null, isLocal: true).FullPath);
            Assert.StartsWith(mData, new FileTypesLocator(FileTypes.ServicePreferences).FullPath);
        }

        [Fact]
        public void DeviceFilesAndAttachmentsGetTheirOwnFolders()
        {
            // Device files nest by serial number, then file type, then type index, giving
            // Devices/SN1/kDrawerData/3 under the data folder.
            var deviceFile = new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.kDrawerData, SerialNumber = "SN1", TypeIndex = 3 });
            var attachment = new FileTypesLocator(
                request: new WcfAttachmentInfoTransferRequest(WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType, 42, "a.pdf", recycleBin: true),
                extension: null, constructingFileTransferrables: false);
            var index = new FileTypesLocator(
                request: new WcfAttachmentInfoTransferRequest(WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType, 42),
                extension: ".bak", constructingFileTransferrables: true);

            Assert.Equal(Path.Combine(mData, "Devices", "SN1", "kDrawerData", "3"), deviceFile.FullPath);
            // Everything before the Attachments segment must be exactly the data folder plus a
            // separator, so attachments sit directly under it.
            Assert.Equal(mData + Path.DirectorySeparatorChar, attachment.FullPath.Split(new[] { "Attachments" }, StringSplitOptions.None)[0]);
            Assert.EndsWith(Path.Combine("42", "RecycleBin", "a.pdf"), attachment.FullPath);
            // For a.pdf in the recycle bin the path ends 42/RecycleBin/a.pdf, so two directory
            // levels up is the folder for object 42. The request without a file name must resolve
            // to that folder, use the given .bak extension, and create the folder.
            Assert.Equal(Path.GetDirectoryName(Path.GetDirectoryName(attachment.FullPath)), index.Directory);
            Assert.EndsWith(".bak", index.FileName);
            Assert.True(Directory.Exists(index.Directory));
        }
    }
}
