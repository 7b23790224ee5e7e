using System;
using System.ServiceModel;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations
{
    /// <summary>
    /// Runs a call to the service and turns what went wrong into a condition: the service's own
    /// fault, an unreachable endpoint, a timeout or any other failure.
    /// </summary>
    public static class ServiceOperationWrapper
    {
        /// <summary>
        /// Returns <paramref name="successCode"/> at <paramref name="location"/> when the operation
        /// completes. On failure the channel, when given, is aborted and the failure's condition
        /// is thrown as a ToolControlException, or returned when
        /// <paramref name="forceThrowException"/> is false.
        /// </summary>
        public static ConditionInfo TryServiceOp(ICommunicationObject channel, ConditionLocations location, Action operation,
            ConditionCodes successCode = ConditionCodes.Success, bool forceThrowException = true)
        {
            ConditionInfo condition;
            Exception failure;
            try
            {
                operation();
                return new ConditionInfo(successCode, location);
            }
            catch (FaultException<CustomFault> e)
            {
                failure = e;
                condition = e.Detail?.Condition ?? new ConditionInfo(ConditionCodes.EXCEPTION, location, e.Message);
                Log.Write(Log.Type.Warning, $"Service fault at {location}: {e.Detail?.GetConditionForLog()}");
            }
            catch (ToolControlException e)
            {
                failure = e;
                condition = e.Condition;
                Log.Write(e);
            }
            catch (EndpointNotFoundException e)
            {
                failure = e;
                condition = new ConditionInfo(ConditionCodes.UnableToConnectToService, location, e.Message);
                Log.Write(Log.Type.Warning, condition.DevInfo());
            }
            catch (TimeoutException e)
            {
                failure = e;
                condition = new ConditionInfo(ConditionCodes.COMM_TIMEOUT, location, e.Message);
                Log.Write(Log.Type.Warning, condition.DevInfo());
            }
            catch (CommunicationException e)
            {
                failure = e;
                condition = new ConditionInfo(ConditionCodes.ServiceNotRespnding, location, e.Message);
                Log.Write(Log.Type.Warning, condition.DevInfo());
            }
            catch (Exception e)
            {
                failure = e;
                condition = new ConditionInfo(ConditionCodes.EXCEPTION, location, e.Message);
                Log.Write(e);
            }

            channel?.Abort();
            if (forceThrowException)
            {
                throw failure as ToolControlException ?? new ToolControlException(condition, failure);
            }
            return condition;
        }
    }
}
