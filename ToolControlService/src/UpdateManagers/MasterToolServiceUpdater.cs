/*
 * Writes a batch of master tools through one MasterToolUpdater. The second constructor argument is
 * null, and the callback receives the whole list together with an empty pending-update list.
 */
using System;
using System.Collections.Generic;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class MasterToolServiceUpdater : AbstractServiceUpdater
    {
        private readonly List<WcfMasterToolUpdate> mUpdateList;

        public MasterToolServiceUpdater(List<WcfMasterToolUpdate> updateList, ToolControlSystem.Interfaces.IUserDefinedFieldCacheProvider udfCache)
            : base(new MasterToolUpdater(updateList, null, udfCache, true))
        {
            mUpdateList = updateList;
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new MasterToolsUpdateCallback(mUpdateList, new List<WcfPendingUpdate>());

        /// <summary>
        /// A batch has no single id, so no pending update is returned here.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => null;
    }
}
