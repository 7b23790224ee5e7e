/*
 * Runs a client-requested operation and turns any exception it throws into a WCF
 * FaultException<CustomFault>, so the client always receives a typed fault carrying a condition.
 * The Action overload wraps the action in a Func that returns null and reuses the generic path.
 * Validation failures keep their error list, known tool-control failures keep their condition, and
 * anything else is reported as ConditionCodes.Exception at the caller-supplied location.
 */
using Common;
using System;
using System.ServiceModel;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
    public static class ClientOperationWrapper
    {
        public static void TryClientRequest(ConditionLocations location, Action action)
        {
            TryClientRequest<object>(location, () =>
            {
                action();
                return null;
            });
        }
        public static T TryClientRequest<T>(ConditionLocations location, Func<T> function)
        {
            try
            {
                return function();
            }
            catch (FaultException<CustomFault>)
            {
                throw;
            }
            catch (ToolControlValidationException ex)
            {
                // Only the message is logged here, while the other handlers log the whole
                // exception.
                Log.Write(ex.Message);
                throw new FaultException<CustomFault>(new CustomFault(ex.Condition, ex.ValidationErrors.ToArray()));
            }
            catch (ToolControlException ex)
            {
                Log.Write(ex);
                throw new FaultException<CustomFault>(new CustomFault(ex.Condition));
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw new FaultException<CustomFault>(new CustomFault(new ConditionInfo(ConditionCodes.Exception, location, ex.Message)));
            }
        }
    }
}
