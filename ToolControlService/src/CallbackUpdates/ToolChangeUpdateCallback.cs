/*
 * Sends a list of tool change updates to device clients only, together with the responsible
 * employee id and event log info. GetAdminUpdate throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class ToolChangeUpdateCallback : ICallbackUpdate
    {
        private List<WcfToolChangeUpdate> mUpdates;
        private int mRespEmpId;
        private EventLogInfo mEventInfo;

        public ToolChangeUpdateCallback(List<WcfToolChangeUpdate> updates, int respEmpId, EventLogInfo eventInfo = null)
        {
            mUpdates = updates;
            mRespEmpId = respEmpId;
            // A null or omitted eventInfo is replaced with a new EventLogInfo, so the delegate
            // never passes null event info to OnToolChangeUpdate.
            mEventInfo = eventInfo ?? new EventLogInfo();
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            throw new NotSupportedException();
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnToolChangeUpdate(mUpdates, mRespEmpId, mEventInfo);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
