/*
 * Tests for the static Log, each writing into a fresh temporary folder: that an initialized log
 * writes its lines and a header, that a full file rolls over to a new one and raises
 * LogRolloverEvent, and that GetRangeOfLogs picks files by time. Dispose puts back the size limit
 * and points Log at another folder before deleting the test's folder.
 */
using System;
using System.IO;
using System.Linq;
using Common;
using Xunit;

namespace BackEnd.Tests.Common
{
    /// <summary>
    /// Tests that touch process-wide state (the static log, the data folder override) run one at a time.
    /// </summary>
    [CollectionDefinition("Static state", DisableParallelization = true)]
    public class StaticStateCollection { }

    /// <summary>
    /// Runs these tests one after another, together with others in the same named collection.
    /// </summary>
    [Collection("Static state")]
    public class LogTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a folder of its own.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "LogTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read when the instance is made, so Dispose can put it back after a test changes it.
        /// </summary>
        private readonly long mOldMaxSize = Log.MaxFileSize;

        public void Dispose()
        {
            Log.MaxFileSize = mOldMaxSize;
            Log.Initialize(Path.Combine(Path.GetTempPath(), "LogTests_after"));
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void InitializedLogWritesHeaderAndLinesToTheFolder()
        {
            mFolder.InitializeLog();
            Log.Write("formatted {0}", "line");
            Log.Write(Log.Type.Warning, "after");
            Log.Flush();

            // ReadShared opens with FileShare.ReadWrite, so files the log may still hold open can
            // be read.
            var text = string.Join("\n", Directory.GetFiles(mFolder).Select(ReadShared));
            Assert.Contains("formatted line", text);
            Assert.Contains("[Warning]", text);
            Assert.Contains("after", text);
            Assert.Contains(Environment.MachineName, text);
        }

        [Fact]
        public void FullFileRollsOverToANewFileAndRaisesTheEvent()
        {
            Log.Initialize(mFolder);
            // At 2000 bytes, 100 lines of over 55 characters each, about 5500 bytes before any
            // formatting, need at least three files.
            Log.MaxFileSize = 2000;
            int rollovers = 0;
            Action onRollover = () => rollovers++;
            Log.LogRolloverEvent += onRollover;
            try
            {
                for (int i = 0; i < 100; i++)
                {
                    Log.Write("line " + i + new string('x', 50));
                }
            }
            finally
            {
                Log.LogRolloverEvent -= onRollover;
            }
            Log.Flush();

            var files = Directory.GetFiles(mFolder);
            Assert.True(files.Length >= 3);
            // Each rollover starts one new file, so three files mean two events.
            Assert.Equal(files.Length - 1, rollovers);
            // The 200-byte margin lets a file pass the limit by about one line.
            Assert.All(files, f => Assert.True(new FileInfo(f).Length < 2000 + 200));
            var all = string.Join("\n", Log.GetRangeOfLogs(null, null).Select(f => ReadShared(f.FullName)));
            Assert.Contains("line 0x", all);
            Assert.Contains("line 99x", all);
        }

        [Fact]
        public void RangeOfLogsHoldsOnlyFilesOverlappingTheTimes()
        {
            Log.Initialize(mFolder);
            Log.Write("current");
            string old = Path.Combine(mFolder, Log.FilePrefix + "20000101_000000.txt");
            File.WriteAllText(old, "old");
            // The old file's write time lies inside the 06:00-to-next-day window and far outside
            // the current one.
            File.SetLastWriteTime(old, new DateTime(2000, 1, 1, 12, 0, 0));

            var recent = Log.GetRangeOfLogs(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
            var past = Log.GetRangeOfLogs(new DateTime(2000, 1, 1, 6, 0, 0), new DateTime(2000, 1, 2));

            Assert.DoesNotContain(recent, f => f.FullName == old);
            // The fresh folder holds only the file Initialize started, besides the old one.
            Assert.Single(recent);
            Assert.Equal(old, Assert.Single(past).FullName);
        }

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
