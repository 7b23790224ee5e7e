/*
 * Wraps an employee update for the service layer, supplying its callback, the pending update
 * record and a validation that puts authorization ahead of the base checks.
 */
using System.Collections.Generic;
using ToolControlDatabase.UpdateManagers;
using ToolControlDatabase.Validators;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System;
using ToolControlDatabase.ChangeLogging;

namespace ToolControlService.UpdateManagers
{
    public class EmployeeServiceUpdater : AbstractServiceUpdater
    {
        readonly WcfEmployeeUpdate mUpdate;
        public EmployeeServiceUpdater(WcfEmployeeUpdate update) :
            base(new EmployeeUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new EmployeeUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // The pending update is keyed by the employee's Id and the time passed in.
            return new WcfPendingUpdate(PendingUpdateTypes.kEmployee, mUpdate.Employee.Id, updateTime);
        }

        public override List<ValidationError> Validate(LogInfo logInfo)
        {
            // If authorization reports any error, those errors are returned alone and the base
            // validation is not run.
            List<ValidationError> ve = WcfEmployeeUpdateValidator.ValidateAuthorization(mUpdate, logInfo);
            if (ve.Count > 0)
            {
                return ve;
            }

            ve.AddRange(base.Validate(logInfo));
            return ve;
        }
    }
}
