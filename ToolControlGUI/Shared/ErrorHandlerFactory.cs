using System;
using System.Linq;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    public interface IErrorHandlerFactory
    {
        /// <summary>
        /// The handler for an exception caught at <paramref name="location"/>; a null type uses
        /// the factory's default.
        /// </summary>
        Action<Exception> Create(ConditionLocations location, HandlerType? type = null);
    }

    /// <summary>
    /// Makes handlers that log an exception and show it to the user of one screen as a message.
    /// </summary>
    public class ErrorHandlerFactory : IErrorHandlerFactory
    {
        private readonly IDisplayManagerInfo mInfo;
        private readonly HandlerType mDefaultType;

        public ErrorHandlerFactory(IDisplayManagerInfo info, HandlerType defaultType)
        {
            mInfo = info;
            mDefaultType = defaultType;
        }

        public Action<Exception> Create(ConditionLocations location, HandlerType? type = null)
        {
            var handlerType = type ?? mDefaultType;
            return e =>
            {
                // Auto logs the conditions the code raises on purpose as warnings and anything
                // else as an error.
                var expected = handlerType == HandlerType.Warning || (handlerType == HandlerType.Auto && e is ToolControlException);
                Log.Write(expected ? Log.Type.Warning : Log.Type.ERROR, $"{location}: {e}");
                if (handlerType != HandlerType.DisplayNone)
                {
                    new MessageOverlayVM(DisplayText(location, e), mInfo).Launch();
                }
            };
        }

        private static string DisplayText(ConditionLocations location, Exception e)
        {
            switch (e)
            {
                case ToolControlValidationException validation:
                    return string.Join("\n", validation.ValidationErrors.Select(v => v.ToDisplayString()));
                case ToolControlException condition:
                    return condition.Condition.ShortDisplay;
                default:
                    return $"{new ConditionInfo(ConditionCodes.UncaughtError, location).ShortDisplay}: {e.Message}";
            }
        }
    }
}
