using System;



using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;




namespace ToolControlService.UpdateManagers
{
    /// <summary>
    /// Specialized service updater class for LocalFileServer updatees.
    /// Performs updates by delegating to a <see cref="LocalFileServerUpdater"/>, and optionally returns a callback.
    /// </summary>
    public class LocalFileServerServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfLocalFileServer mUpdate;

        /// <summary>
        /// The database updater is built with the same update object; the flag is passed straight
        /// through.
        /// </summary>
        public LocalFileServerServiceUpdater( WcfLocalFileServer update ) : base( new LocalFileServerUpdater( update, true ) )
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new LocalFileServerUpdateCallback( mUpdate );
        }

        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            // Keyed by the file server's own ID, so devices fetch only that server's record.
            return new WcfPendingUpdate( PendingUpdateTypes.pupLocalFileServer, mUpdate.Id, updateTime );
        }
    }
}
