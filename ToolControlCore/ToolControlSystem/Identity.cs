using System.Reflection;

namespace ToolControlSystem
{
    public static class StdId
    {
        /// <summary>The id of an object not yet stored (and of no employee).</summary>
        public const int NewId = -1;
    }

    public static class Versions
    {
        /// <summary>
        /// The software version: the informational version of this library, else its version.
        /// </summary>
        public static string SoftwareRevisionTag
        {
            get
            {
                var assembly = typeof(Versions).Assembly;
                return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? assembly.GetName().Version.ToString();
            }
        }
    }

    /// <summary>
    /// Why the service stopped, as a process exit code.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ExceptionOnInitialization = 1,
    }
}
