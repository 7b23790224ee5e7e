/*
 * Each line is formatted with its time, type and managed thread id, then appended to the current
 * file under one lock and flushed at once. Until Initialize runs, lines wait in a bounded memory
 * queue that drops the oldest when full; Initialize writes that queue into its new file. Before
 * each write the date and byte count are checked, and a rollover opens a fresh file named from the
 * current time. The rollover event is raised after the lock is released, so handler code such as
 * rewriting a header runs without holding it. GetRangeOfLogs chooses files by the start time in
 * their names and their last write time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Common
{
    /// <summary>
    /// The program's text log. Lines go to a file in the folder given to <see cref="Initialize"/>;
    /// a new file is started when the date changes or the file reaches <see cref="MaxFileSize"/>,
    /// and <see cref="LogRolloverEvent"/> is raised so owners can write their header again.
    /// Lines written before the folder is known are kept and written once it is.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Only written into each line by name, in brackets; the type does not filter lines or
        /// change where they go.
        /// </summary>
        public enum Type
        {
            Info,
            kVerbose,
            DebugSql,
            System0,
            System1,
            EventLog,
            Warning,
            WARN,
            AppWarning,
            Error,
            ERROR,
            AppError,
            ErrorExternal,
            Exception,
        }

        public const string FilePrefix = "Log_";
        private const string cFileExtension = ".txt";
        private const string cFileTimeFormat = "yyyyMMdd_HHmmss";
        /// <summary>
        /// Caps memory before Initialize: once 10000 lines are queued, each new line pushes out the
        /// oldest one.
        /// </summary>
        private const int cMaxPendingLines = 10000;

        /// <summary>
        /// Guards the writer, folder, pending queue and the current file's date and byte count;
        /// every read or change of them takes this lock.
        /// </summary>
        private static readonly object sLock = new object();
        private static readonly Queue<string> sPending = new Queue<string>();
        private static string sFolder;
        private static StreamWriter sWriter;
        private static DateTime sFileDate;
        /// <summary>
        /// Counted from the lines written rather than read from disk, and reset to zero by
        /// OpenNewFile.
        /// </summary>
        private static long sFileBytes;

        /// <summary>Size in bytes at which a new file is started.</summary>
        public static long MaxFileSize { get; set; } = 10 * 1024 * 1024;

        public static event Action LogRolloverEvent;

        public static string Folder
        {
            get { lock (sLock) { return sFolder; } }
        }

        /// <summary>
        /// Directs the log to <paramref name="folder"/> (created if missing), starting a new file.
        /// </summary>
        public static void Initialize(string folder)
        {
            lock (sLock)
            {
                // Closing first lets Initialize be called again to move the log; the old file is
                // left as it is and a new one starts in the new folder.
                CloseWriter();
                Directory.CreateDirectory(folder);
                sFolder = folder;
                OpenNewFile(DateTime.Now);
                // Queued lines keep their own timestamps, so the first lines of a file may be
                // older than the time in its name.
                while (sPending.Count > 0)
                {
                    sWriter.WriteLine(sPending.Dequeue());
                }
                sWriter.Flush();
            }
        }

        public static void Write(string text)
        {
            WriteLine(Type.Info, text);
        }

        public static void Write(string format, params object[] args)
        {
            WriteLine(Type.Info, Format(format, args));
        }

        public static void Write(StringBuilder text)
        {
            WriteLine(Type.Info, text?.ToString());
        }

        public static void Write(Exception exception)
        {
            WriteLine(Type.Exception, exception?.ToString());
        }

        public static void Write(Type logType, string text)
        {
            WriteLine(logType, text);
        }

        public static void Write(Type logType, StringBuilder text)
        {
            WriteLine(logType, text?.ToString());
        }

        public static void Write(Type logType, string format, params object[] args)
        {
            WriteLine(logType, Format(format, args));
        }

        public static void Flush()
        {
            lock (sLock)
            {
                sWriter?.Flush();
            }
        }

        /// <summary>
        /// The log files of the current folder holding lines written between
        /// <paramref name="start"/> and <paramref name="end"/> (either may be open), oldest first.
        /// </summary>
        public static List<FileInfo> GetRangeOfLogs(DateTime? start, DateTime? end)
        {
            string folder;
            lock (sLock)
            {
                folder = sFolder;
                // Flushing under the lock puts the current file's last lines on disk before the
                // files are listed and their write times compared.
                sWriter?.Flush();
            }
            if (folder == null || !Directory.Exists(folder))
            {
                return new List<FileInfo>();
            }

            // An open end becomes the widest possible bound; UTC bounds are converted because file
            // names and write times are both local.
            DateTime from = ToLocal(start) ?? DateTime.MinValue;
            DateTime to = ToLocal(end) ?? DateTime.MaxValue;
            // A file matches when it started no later than the end and was last written no earlier
            // than the start, so a file started at 09:00 and last written at 11:00 matches 10:00
            // to 10:30; names that do not parse are skipped.
            return new DirectoryInfo(folder).GetFiles(FilePrefix + "*" + cFileExtension)
                .Select(f => new { File = f, Started = GetFileStart(f) })
                .Where(f => f.Started.HasValue && f.Started.Value <= to && f.File.LastWriteTime >= from)
                .OrderBy(f => f.Started.Value)
                .Select(f => f.File)
                .ToList();
        }

        private static DateTime? ToLocal(DateTime? time)
        {
            return time.HasValue && time.Value.Kind == DateTimeKind.Utc ? time.Value.ToLocalTime() : time;
        }

        private static DateTime? GetFileStart(FileInfo file)
        {
            // The stamp is cut to the format's 15 characters so the _1, _2 suffix OpenNewFile adds
            // on a name clash does not stop the parse.
            string stamp = Path.GetFileNameWithoutExtension(file.Name).Substring(FilePrefix.Length);
            if (stamp.Length > cFileTimeFormat.Length)
            {
                stamp = stamp.Substring(0, cFileTimeFormat.Length);
            }
            return DateTime.TryParseExact(stamp, cFileTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime started)
                ? started
                : (DateTime?)null;
        }

        private static string Format(string format, object[] args)
        {
            // Text without arguments is returned as it is, so braces in a plain message never
            // cause a FormatException.
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                // A format that does not match its arguments is still logged, as the raw format
                // followed by the arguments joined with commas.
                return format + " " + string.Join(", ", args);
            }
        }

        private static void WriteLine(Type logType, string text)
        {
            DateTime now = DateTime.Now;
            // The time is taken once and used both in the line and in the rollover check;
            // formatting happens before the lock is taken.
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}",
                now, logType, Thread.CurrentThread.ManagedThreadId, text);
            bool rolledOver = false;
            lock (sLock)
            {
                if (sWriter == null)
                {
                    if (sPending.Count >= cMaxPendingLines)
                    {
                        sPending.Dequeue();
                    }
                    sPending.Enqueue(line);
                    return;
                }
                // Checked before writing, so a file can pass MaxFileSize by one line; the date
                // test starts a new file with the first line written after midnight.
                if (now.Date != sFileDate || sFileBytes >= MaxFileSize)
                {
                    CloseWriter();
                    OpenNewFile(now);
                    rolledOver = true;
                }
                sWriter.WriteLine(line);
                // Adds the line's encoded bytes plus the newline's length in characters.
                sFileBytes += sWriter.Encoding.GetByteCount(line) + sWriter.NewLine.Length;
                // Flushed after every line, so readers sharing the file, which FileShare.ReadWrite
                // allows, see each line at once.
                sWriter.Flush();
            }
            if (rolledOver)
            {
                LogRolloverEvent?.Invoke();
            }
        }

        private static void OpenNewFile(DateTime now)
        {
            string baseName = FilePrefix + now.ToString(cFileTimeFormat, CultureInfo.InvariantCulture);
            string path = Path.Combine(sFolder, baseName + cFileExtension);
            // Files started in the same second get _1, _2 and further suffixes; CreateNew throws
            // rather than overwrite if a file of that name exists when it opens.
            for (int i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(sFolder, baseName + "_" + i + cFileExtension);
            }
            // UTF-8 without a byte-order mark; the date and byte count restart for the new file.
            sWriter = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
            sFileDate = now.Date;
            sFileBytes = 0;
        }

        private static void CloseWriter()
        {
            sWriter?.Dispose();
            sWriter = null;
        }
    }
}
