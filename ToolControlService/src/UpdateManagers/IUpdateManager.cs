/*
 * Contract for an update applied through a caller-supplied DbConnection, with before and after
 * text and a read-only list of resulting callbacks.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using ToolControlService.CallbackUpdates;

namespace ToolControlService.UpdateManagers
{
    public interface IUpdateManager
    {
        void ManageUpdate(DbConnection dbConnection);
        string GetUpdateInfo();
        string GetPreviousInfo();

        ReadOnlyCollection<ICallbackUpdate> Callbacks { get; }
    }
}
