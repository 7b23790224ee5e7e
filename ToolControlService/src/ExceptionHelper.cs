/*
 * Runs a caller-supplied action and, if it throws, logs the exception and publishes a system-error
 * event whose payload is a shutdown event log built from the failure's condition.
 */
using System;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
	public static class ExceptionHelper
	{
		public static void ExceptionEventLogHandler(ConditionLocations location, IEventAggregator eventManager, Action action)
		{
			try
			{
				action();
			}
			catch (ToolControlException e)
			{
				Log.Write(e);
				// A ToolControlException already carries its own condition, so it is reported
				// unchanged and no location is added.
				eventManager.GetEvent<ServiceEvents.ReportSystemErrorEvent>().Publish(EventLogForSystemError(e.Condition));
			}
			catch (Exception e)
			{
				// Any other exception is wrapped as an UncaughtError tagged with the caller's
				// location and the exception message.
				var cInfo = new ConditionInfo(ConditionCodes.UncaughtError, location, e.Message);
				Log.Write(Log.Type.ERROR, $"{cInfo.DevInfo()}: {e}");
				eventManager.GetEvent<ServiceEvents.ReportSystemErrorEvent>().Publish(EventLogForSystemError(cInfo));
			}
		}

		/// <summary>
		/// Every report uses the ShutDown action, the current UTC time and source IDs fixed at 1.
		/// </summary>
		private static WcfEventLog EventLogForSystemError(ConditionInfo cInfo) =>
			new WcfEventLog
			{
				Action = LogActions.ShutDown,
				EventTime = DateTime.UtcNow,
				LocationSourceID = 1,
				ParentSourceID = 1,
				Data = cInfo.DevInfo(),
			};
	}
}
