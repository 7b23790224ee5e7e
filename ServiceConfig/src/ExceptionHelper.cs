using System;
using ToolControlGUI;
using ToolControlSystem.Enums;

namespace Service_Config
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Runs <paramref name="action"/>; an exception is shown on the screen and then
        /// <paramref name="onError"/> runs.
        /// </summary>
        public static void ExceptionDisplayHandler(ConditionLocations location, IDisplayManagerInfo info, Action action, Action onError = null)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                info.ErrorHandlerFactory.Create(location)(e);
                onError?.Invoke();
            }
        }
    }
}
