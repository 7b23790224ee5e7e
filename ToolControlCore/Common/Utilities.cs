using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;

namespace Common
{
    public static class AsyncUtil
    {
        /// <summary>
        /// Runs an asynchronous operation to completion on a pool thread and returns its result,
        /// so a synchronous caller cannot deadlock on its own synchronization context.
        /// </summary>
        public static T RunSync<T>(Func<Task<T>> operation)
        {
            return Task.Run(operation).GetAwaiter().GetResult();
        }

        public static void RunSync(Func<Task> operation)
        {
            Task.Run(operation).GetAwaiter().GetResult();
        }
    }

    public static class DateTimeTrimmer
    {
        public static DateTime TrimToSeconds(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);
        }
    }

    public static class SecureStringConverter
    {
        public static string SecureStringToString(SecureString value)
        {
            if (value == null)
            {
                return null;
            }
            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
