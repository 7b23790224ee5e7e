/*
 * Exercises the lower-level transfer classes: the zip and plain file receivers with their hooks,
 * archive image retention, signature saving and ServiceOperationWrapper's mapping of failures to
 * conditions. Each test instance points the static FileTypesLocator override at its own temporary
 * folder and restores the old value in Dispose, and the "Static state" collection keeps this from
 * running in parallel with other tests that change it. WriteFile places source files under that
 * folder and can backdate them for the retention test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Text;
using ToolControlOperations;
using ToolControlOperations.FileManagement;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Operations
{
    [Collection("Static state")]
    public class FileTransferTests : IDisposable
    {
        /// <summary>
        /// Restored in Dispose, so later tests see the override that was in place before this
        /// instance.
        /// </summary>
        private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;
        private readonly string mData = Path.Combine(Path.GetTempPath(), "OpsFiles_" + Guid.NewGuid().ToString("N"));

        public FileTransferTests()
        {
            FileTypesLocator.ProgramDataFolderOverride = mData;
            FileTypesLocator.ConfigForServiceOrServiceConfig(new ServicePreferences(), true);
        }

        public void Dispose()
        {
            FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
            Directory.Delete(mData, true);
        }

        /// <summary>
        /// The optional UTC write time lets the retention test place each file before or after its
        /// cutoff.
        /// </summary>
        private string WriteFile(string folder, string name, string text, DateTime? lastWriteUtc = null)
        {
            var path = Path.Combine(mData, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            if (lastWriteUtc != null)
            {
                File.SetLastWriteTimeUtc(path, lastWriteUtc.Value);
            }
            return path;
        }

        [Fact]
        public void ZippedFilesArriveThroughAZipReceiver()
        {
            var first = WriteFile("src", "one.wav", "first sound");
            // The second file is much larger, and its name has an uppercase extension.
            var second = WriteFile("src", "two.WAV", new string('x', 100000));
            var target = Path.Combine(mData, "sounds");

            // The second file stays open with ReadWrite sharing while it is zipped, so the zipping
            // must read a file that another handle holds open.
            using (new FileStream(second, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            using (var zip = StreamSaving.ZipFilesIntoStream(new[] { first, second }))
            {
                var receiver = new ZipFileReceiver(new FileTransferInfo(target, null))
                {
                    ValidateEntries = names => Assert.Equal(new[] { "one.wav", "two.WAV" }, names),
                };
                receiver.Push(zip);

                Assert.Equal(new[] { "one.wav", "two.WAV" }, receiver.ExtractedFileList);
            }

            Assert.Equal("first sound", File.ReadAllText(Path.Combine(target, "one.wav")));
            Assert.Equal(File.ReadAllText(second), File.ReadAllText(Path.Combine(target, "two.WAV")));
            // The receiver leaves no files in the temporary folder once it is done.
            Assert.Empty(Directory.GetFiles(FileTypesLocator.TemporaryFileDir));
        }

        [Fact]
        public void RefusedOrEscapingZipWritesNothing()
        {
            var target = Path.Combine(mData, "sounds");
            // A validator that throws stops the push, and its exception reaches the caller
            // unchanged.
            var refused = new ZipFileReceiver(new FileTransferInfo(target, null)) { ValidateEntries = names => throw new ArgumentException("bad") };
            Assert.Throws<ArgumentException>(() => refused.Push(MakeZip("a.wav", "b.txt")));

            var escaping = new ZipFileReceiver(new FileTransferInfo(target, null));
            // The second entry would resolve outside the target folder, and the receiver throws
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => escaping.Push(MakeZip("ok.wav", "../outside.wav")));

            // The target is absent or empty after both refusals. Even ok.wav, which comes before
            // the escaping entry, is not left behind.
            Assert.False(Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any());
            Assert.False(File.Exists(Path.Combine(mData, "outside.wav")));
            Assert.Empty(Directory.GetFiles(FileTypesLocator.TemporaryFileDir));
        }

        /// <summary>
        /// Each entry's content is its own name. The stream is rewound so the receiver reads from
        /// the start.
        /// </summary>
        private static Stream MakeZip(params string[] names)
        {
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var name in names)
                {
                    using (var entry = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        entry.Write(name);
                    }
                }
            }
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void FinalHookRunsWhenTheWrittenFileIsRefused()
        {
            var calls = new List<string>();
            var receiver = new FileReceiver(new FileTransferInfo(Path.Combine(mData, "in"), "big.jpg"))
            {
                // PreHook runs before anything is written. PostHook gets the pushed stream after
                // it was read to the end, which is why its position is 5000.
                PreHook = info => calls.Add("pre"),
                PostHook = (info, data) =>
                {
                    calls.Add("post " + data.Position);
                    File.Delete(info.FullPath);
                    throw new InvalidOperationException("too big");
                },
                FinalHook = (info, data) => calls.Add("final"),
            };

            Assert.Throws<InvalidOperationException>(() => receiver.Push(new MemoryStream(new byte[5000])));

            Assert.Equal(new[] { "pre", "post 5000", "final" }, calls);
            // A plain file receiver that failed leaves ExtractedFileList null.
            Assert.Null(receiver.ExtractedFileList);
            Assert.False(File.Exists(receiver.FileInfo.FullPath));
        }

        [Fact]
        public void OldArchiveImagesOfEveryDeviceArePurged()
        {
            var cutoff = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The two old files sit under different devices, and one is in a subfolder, so the
            // search covers every device and nested folders.
            var old = new[]
            {
                WriteFile(Path.Combine("Devices", "Z24AA001", "kAcquiredData"), "1", "a", cutoff.AddDays(-1)),
                WriteFile(Path.Combine("Devices", "T24AB002", "kAcquiredData", "drawer"), "open.jpg", "b", cutoff.AddYears(-2)),
            };
            // One file is newer than the cutoff, and one is old but under kDrawerData. Both must
            // survive, so only old kAcquiredData files are purged.
            var recent = WriteFile(Path.Combine("Devices", "Z24AA001", "kAcquiredData"), "2", "c", cutoff.AddDays(1));
            var otherKind = WriteFile(Path.Combine("Devices", "Z24AA001", "kDrawerData"), "1", "d", cutoff.AddYears(-2));
            var counts = new List<int>();
            var messages = new List<(string Text, bool Finished)>();

            // Counts go to the counts list. Every question is answered false, and each message's
            // text and finished flag are recorded.
            var retention = new ArchiveImageDataRetention(cutoff, counts.Add, (question, answer) => answer(false),
                (text, callback, finished) => messages.Add((text, finished)));
            var files = retention.GetFilesToDelete();
            retention.DeleteImageFiles();

            Assert.Equal(old.OrderBy(f => f), files.OrderBy(f => f));
            Assert.All(old, f => Assert.False(File.Exists(f)));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(otherKind));
            // The last count reported matches the two old files.
            Assert.Equal(2, counts.Last());
            // Exactly one message was reported during the purge, and it is marked finished.
            Assert.True(messages.Single().Finished);
            // With nothing left to purge, the second call returns null, and its message is also
            // marked finished.
            Assert.Null(retention.GetFilesToDelete());
            Assert.True(messages.Last().Finished);
        }

        [Fact]
        public void SeatSignatureIsKeptAsTheSessionsAcquiredData()
        {
            var image = Encoding.ASCII.GetBytes("\u0089PNG signature");

            // Save decodes the base64 and writes the bytes at the kAcquiredData path for this
            // serial number and session index.
            EmployeeSignatureMaker.Save(Convert.ToBase64String(image), "Z24AA001", 311);

            var request = new WcfFileTransferRequest { Type = FileTypes.kAcquiredData, SerialNumber = "Z24AA001", TypeIndex = 311 };
            Assert.Equal(image, File.ReadAllBytes(new FileTypesLocator(request).FullPath));
            // Text that is not base64 fails in decoding with FormatException.
            Assert.Throws<FormatException>(() => EmployeeSignatureMaker.Save("not base64!", "Z24AA001", 312));
        }

        [Fact]
        public void ServiceCallFailuresBecomeConditions()
        {
            var fault = new FaultException<CustomFault>(new CustomFault(new ConditionInfo(ConditionCodes.LicenseNotFound, ConditionLocations.SystemService_AdminConnect)));

            // With forceThrowException false, a failure is returned as a ConditionInfo instead of
            // thrown. A FaultException carrying a CustomFault yields that fault's own condition
            // code.
            var faulted = ServiceOperationWrapper.TryServiceOp(null, ConditionLocations.DiagnosticTestVM_TestServicePort, () => throw fault,
                ConditionCodes.NoError, forceThrowException: false);
            // A missing endpoint maps to UnableToConnectToService.
            var unreachable = ServiceOperationWrapper.TryServiceOp(null, ConditionLocations.DiagnosticTestVM_TestServicePort,
                () => throw new EndpointNotFoundException("no listener"), ConditionCodes.NoError, forceThrowException: false);
            // When nothing throws, the code passed in, here NoError, is returned.
            var passed = ServiceOperationWrapper.TryServiceOp(null, ConditionLocations.DiagnosticTestVM_TestServicePort, () => { },
                ConditionCodes.NoError, forceThrowException: false);
            // With only the location and action passed, a failure is thrown as
            // ToolControlException. A TimeoutException maps to COMM_TIMEOUT, and the condition
            // keeps the location passed in.
            var thrown = Assert.Throws<ToolControlException>(() => ServiceOperationWrapper.TryServiceOp(null,
                ConditionLocations.DiagnosticTestVM_StreamServicePortTest, () => throw new TimeoutException()));

            Assert.Equal(ConditionCodes.LicenseNotFound, faulted.Condition);
            Assert.Equal(ConditionCodes.UnableToConnectToService, unreachable.Condition);
            Assert.Equal(ConditionCodes.NoError, passed.Condition);
            Assert.Equal(ConditionCodes.COMM_TIMEOUT, thrown.Condition.Condition);
            Assert.Equal(ConditionLocations.DiagnosticTestVM_StreamServicePortTest, thrown.Condition.Location);
        }
    }
}
