/*
 * Starts the log in a folder and writes three identifying lines as its first Info lines, built
 * from the three properties below. Lines queued before the log had a folder are written by
 * Log.Initialize ahead of these three.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace Common
{
    public static class LogExtensions
    {
        /// <summary>
        /// Starts the log in <paramref name="directory"/> and writes the header that identifies the
        /// program, the machine, the culture and the OS.
        /// </summary>
        public static void InitializeLog(this string directory)
        {
            Log.Initialize(directory);
            Log.Write(CommonIdInfoString);
            Log.Write(CultureInfoString);
            Log.Write(OsVersionInfo);
        }

        public static string CommonIdInfoString
        {
            get
            {
                // GetEntryAssembly is null when managed code is entered from an unmanaged host;
                // the executing assembly is named instead.
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var name = assembly.GetName();
                // The Process object is disposed as soon as its id has been read.
                using (var process = Process.GetCurrentProcess())
                {
                    return $"Program: {name.Name} {name.Version}; Machine: {Environment.MachineName}; User: {Environment.UserName}; Process id: {process.Id}";
                }
            }
        }

        public static string CultureInfoString =>
            $"Culture: {CultureInfo.CurrentCulture.Name}; UI culture: {CultureInfo.CurrentUICulture.Name}; Time zone: {TimeZoneInfo.Local.Id}";

        public static string OsVersionInfo =>
            $"OS: {Environment.OSVersion}; 64-bit OS: {Environment.Is64BitOperatingSystem}; 64-bit process: {Environment.Is64BitProcess}; CLR: {Environment.Version}";
    }
}
