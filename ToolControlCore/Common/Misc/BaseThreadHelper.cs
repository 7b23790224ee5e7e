using System;
using System.Threading.Tasks;

namespace Common.Misc
{
    public static class BaseThreadHelper
    {
        /// <summary>
        /// Runs <paramref name="action"/> on a pool thread; an exception it throws is logged, not
        /// rethrown.
        /// </summary>
        public static Task BackgroundTaskWithExceptionLoggingAsync(Action action)
        {
            return Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }
            });
        }
    }
}
