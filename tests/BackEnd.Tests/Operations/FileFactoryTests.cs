/*
 * Drives FileReceiverFactory and FileGetterFactory, the attachment helpers and the
 * device-parameter updater against a program data folder unique to each test. The constructor
 * points the static FileTypesLocator override at that folder and configures it with one
 * ServicePreferences instance, and Dispose restores the old override. The "Static state"
 * collection keeps xUnit from running these tests in parallel with the other classes that change
 * the override. The class passes itself as IReportEventLog, so the event logs from attachment
 * changes collect in mReported. Push and Pull send bytes through a receiver and read them back
 * through a getter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ToolControlOperations.Attachments;
using ToolControlService.FileManagement;
using Newtonsoft.Json;
using ToolControlDatabase.ChangeLogging;
using ToolControlService.FileManagement.Attachments;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Operations
{
    [Collection("Static state")]
    public class FileFactoryTests : IDisposable, IReportEventLog
    {
        /// <summary>
        /// Captured when the instance is created, so Dispose can put back whatever override was set
        /// before.
        /// </summary>
        private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
        /// folder name.
        /// </summary>
        private readonly string mData = Path.Combine(Path.GetTempPath(), "OpsFactories_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The same instance is handed to every factory call. DisableAttachments is changed
        /// mid-test, and later calls honour the new value.
        /// </summary>
        private readonly ServicePreferences mPreferences = new ServicePreferences();
        private readonly List<WcfEventLog> mReported = new List<WcfEventLog>();

        public FileFactoryTests()
        {
            FileTypesLocator.ProgramDataFolderOverride = mData;
            FileTypesLocator.ConfigForServiceOrServiceConfig(mPreferences, true);
        }

        public void Dispose()
        {
            FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
            Directory.Delete(mData, true);
        }

        /// <summary>
        /// Every reported log is kept, so a test can check how many were reported and what they
        /// contained.
        /// </summary>
        public void ReportEventLogs(List<WcfEventLog> eventLogs) => mReported.AddRange(eventLogs);

        /// <summary>
        /// Returns the content it pushed, so a call site can push and keep the bytes in one
        /// expression.
        /// </summary>
        private byte[] Push(WcfFileTransferRequest request, byte[] content)
        {
            var receiver = FileReceiverFactory.FileReceiverCreate(request, mPreferences);
            receiver.Push(new MemoryStream(content));
            return content;
        }

        private byte[] Pull(WcfFileTransferRequest request)
        {
            // The whole stream is copied into an array, and both streams are disposed when the
            // copy ends.
            using (var stream = FileGetterFactory.GetFileStream(request, mPreferences))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void PushedEmployeeImageIsPulledBackAndOversizedImagesAreRefused()
        {
            var ticks = new DateTime(2024, 5, 1, 10, 0, 0).Ticks;
            // Every Request() carries the same type, index and TimeStampTicks, so all of them
            // address one stored file.
            WcfFileTransferRequest Request() => new WcfFileTransferRequest { Type = FileTypes.EmployeeImage, TypeIndex = 8, TimeStampTicks = ticks };
            var image = Push(Request(), Encoding.ASCII.GetBytes("jpeg bytes"));

            for (int i = 0; i < 5; i++)
            {
                // Each of the five 4,095,549-byte pushes is refused with exactly one kMaxSize
                // error.
                var refused = Assert.Throws<ToolControlValidationException>(() => Push(Request(), new byte[4095549]));
                Assert.Equal(ValidationErrorTypes.kMaxSize, refused.ValidationErrors.Single().Type);
            }
            // None of the refused pushes left a file behind, so pulling finds nothing.
            Assert.Throws<FileNotFoundException>(() => Pull(Request()));

            // Pushing the same small content again after the refusals works, and pulling returns
            // identical bytes.
            Assert.Equal(image, Push(Request(), image));
            Assert.Equal(image, Pull(Request()));
            // kDbZipFile can be pulled but has no receiver, and the factory throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => FileReceiverFactory.FileReceiverCreate(new WcfFileTransferRequest { Type = FileTypes.kDbZipFile }, mPreferences));
        }

        [Fact]
        public void AttachmentPushedIsIndexedPulledAndDeleted()
        {
            var push = new WcfAttachmentPushRequest
            {
                ObjectType = WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType, TypeIndex = 42, FileName = "manual.pdf",
                DisplayName = "Manual", UploadedByEmployeeId = 3,
            };
            var content = Push(push, Encoding.UTF8.GetBytes("%PDF manual"));
            // Storing the file and updating the index are separate steps. This call writes the
            // index entry for tool 42 and reports exactly one event log through this.
            push.UpdateAttachmentInfoFile(this);

            var index = WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType.LoadFromFile(42);
            var entry = index.Attachments.Single();
            Assert.Equal("manual.pdf", entry.FileName);
            Assert.Equal(42, mReported.Single().ToolId);

            var pull = new WcfAttachmentPullRequest
            {
                ObjectType = WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType, TypeIndex = 42, FileName = "manual.pdf", AttachmentId = entry.Id,
            };
            Assert.Equal(content, Pull(pull));
            // A second push of the same request, after the entry was indexed, is refused with
            // AttachmentSaveFailedPrecondition.
            var again = Assert.Throws<ToolControlException>(() => Push(push, content));
            Assert.Equal(ConditionCodes.AttachmentSaveFailedPrecondition, again.Condition.Condition);
            // An AttachmentId with no index entry makes the pull fail.
            pull.AttachmentId++;
            Assert.Throws<ToolControlException>(() => Pull(pull));

            // The deleted entry leaves the live index and appears in the recycle-bin index.
            WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType.DeleteAttachment(42, entry, 3, this);
            Assert.Empty(WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType.LoadFromFile(42).Attachments);
            Assert.Single(WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType.LoadFromFile(42, recycleBin: true).Attachments);

            mPreferences.DisableAttachments = true;
            // After DisableAttachments is set, push and pull both fail with
            // kAttachmentsAreDisallowed, so the flag is read on each call.
            Assert.Equal(ConditionCodes.kAttachmentsAreDisallowed, Assert.Throws<ToolControlException>(() => Push(push, content)).Condition.Condition);
            Assert.Equal(ConditionCodes.kAttachmentsAreDisallowed, Assert.Throws<ToolControlException>(() => Pull(pull)).Condition.Condition);
        }

        [Fact]
        public void CustomSoundZipIsExtractedAndDatabaseZipIsServed()
        {
            var zip = new MemoryStream();
            // leaveOpen is true, so zip.ToArray still works after the archive is disposed and has
            // written its directory.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var name in new[] { "beep.wav", "ok.WAV" })
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write(name);
                    }
                }
            }
            var sound = new WcfFileTransferRequest { Type = FileTypes.UserSound, TypeIndex = 2 };
            var receiver = FileReceiverFactory.FileReceiverCreate(sound, mPreferences);
            receiver.Push(new MemoryStream(zip.ToArray()));
            // Entry names come back in archive order, with their original case.
            Assert.Equal(new[] { "beep.wav", "ok.WAV" }, receiver.ExtractedFileList);
            // Each extracted file is placed in the UserSound directory for index 2, and its
            // content is its own name.
            Assert.Equal("ok.WAV", File.ReadAllText(Path.Combine(new FileTypesLocator(sound).Directory, "ok.WAV")));

            var database = new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.kDbZipFile, FileName = "Tools.bak" }, true);
            File.WriteAllText(database.FullPath, "backup");
            // The getter wraps the stored backup in a zip that holds one entry named after the
            // requested file.
            using (var served = new ZipArchive(new MemoryStream(Pull(new WcfFileTransferRequest { Type = FileTypes.kDbZipFile, FileName = "Tools.bak" }))))
            using (var reader = new StreamReader(served.GetEntry("Tools.bak").Open()))
            {
                Assert.Equal("backup", reader.ReadToEnd());
            }
        }

        [Fact]
        public void ParametersBackedUpByADeviceAreServedBack()
        {
            var parameters = new List<WcfParameter> { new WcfParameter { Name = "Volume", Value = "7" }, new WcfParameter { Name = "Lang", Value = "de" } };
            IServiceUpdateManager updater = new DeviceParametersServiceUpdater(parameters, "Z24AA001");

            // The LogInfo has no connection, and the parameters are still stored where the
            // kDeviceParameters getter finds them.
            updater.ManageUpdate(new LogInfo(null, 5, DateTime.UtcNow));

            var served = JsonConvert.DeserializeObject<List<WcfParameter>>(Encoding.UTF8.GetString(
                Pull(new WcfFileTransferRequest { Type = FileTypes.kDeviceParameters, SerialNumber = "Z24AA001" })));
            // The lists are compared through each parameter's LogInfo() string, in order.
            Assert.Equal(parameters.Select(p => p.LogInfo()), served.Select(p => p.LogInfo()));
            // The parameters are stored per serial number and per file type, so another serial, or
            // preferences for the same serial, find nothing. ThrowsAny accepts any IOException
            // subtype.
            Assert.ThrowsAny<IOException>(() => Pull(new WcfFileTransferRequest { Type = FileTypes.kDeviceParameters, SerialNumber = "Z24AA002" }));
            Assert.ThrowsAny<IOException>(() => Pull(new WcfFileTransferRequest { Type = FileTypes.kDevicePreferences, SerialNumber = "Z24AA001" }));
        }
    }
}
