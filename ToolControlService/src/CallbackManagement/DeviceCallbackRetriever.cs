/*
 * Delivers update callbacks to one device location through a ChannelManager. They come first from
 * an in-memory queue filled by AddCallback, then from pending updates stored in the database for
 * that location. AddCallback, ExecuteCallback and the worker ProcessCallbackQueue share
 * mCallbackQueue, mCallbackBusy and mRetryTimeoutActive under mUpdateLock, so a second worker or a
 * direct send cannot start while the busy flag is set. The worker opens one database connection
 * and drains the queue. It then repeatedly takes the top-priority stored update, turns it into a
 * callback with GetCallbackForPendingUpdate, sends it and deletes the stored row or batch. On a
 * failed send, lookup or delete it stops, marks a retry as pending and starts a 30-second one-shot
 * timer whose handler starts a fresh worker through AddCallback(null); CallbackChannel has to be
 * assigned before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;

using ToolControlOperations;

using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

using ToolControlService.CallbackUpdates;

using Common;
using Common.Timers;

namespace ToolControlService.CallbackManagement
{
    /// <summary>
    /// One instance serves one device location, fixed at construction; the queue, the flags and the
    /// retry timer are per instance.
    /// </summary>
    public class DeviceCallbackRetriever : ICallbackRetriever
    {
        /// <summary>
        /// Both the worker and ExecuteCallback call SendCallback on this without a null check, so a
        /// null value here ends a worker run with a logged exception and a scheduled retry.
        /// </summary>
        private ChannelManager mChannelManager;
        public ChannelManager CallbackChannel { set { mChannelManager = value; } }
        /// <summary>
        /// Guards mCallbackQueue and both flags; every read or change of them in this class happens
        /// under it. Monitor locks are reentrant, so giveUpAndTryAgainLater can take it while the
        /// worker already holds it.
        /// </summary>
        private readonly object mUpdateLock = new object();
        /// <summary>
        /// Callbacks handed in by AddCallback, sent oldest first and always before any stored
        /// update. A callback that fails with UnableToConnectToService is put back at the front.
        /// </summary>
        private readonly Queue<ICallbackUpdate> mCallbackQueue = new Queue<ICallbackUpdate>();
        /// <summary>
        /// The worker opens a new connection from these settings on each run and disposes it when
        /// the run ends, whether it ends normally or by an exception.
        /// </summary>
        private readonly DbConnectionStringBuilder mDbConnectionString;
        /// <summary>
        /// When false, GetCallbackForPendingUpdate returns null for every stored update whose type
        /// is not flagged SendToDeviceWithoutLocalDb.
        /// </summary>
        private readonly bool mDeviceHasLocalDb;
        /// <summary>
        /// Key for the top-priority lookup, so only stored updates addressed to this location are
        /// read and sent by the worker.
        /// </summary>
        private readonly int mDeviceLocationId;
        /// <summary>
        /// Set when a worker is queued or ExecuteCallback starts sending, and cleared when that
        /// work goes idle or gives up. While it is set, AddCallback only enqueues and
        /// ExecuteCallback throws.
        /// </summary>
        private volatile bool mCallbackBusy;
        /// <summary>
        /// True while a retry timer is pending. AddCallback then only enqueues and starts no worker
        /// until OnRetryTimeoutExpired clears it; ExecuteCallback does not look at this flag.
        /// </summary>
        private volatile bool mRetryTimeoutActive;
        /// <summary>
        /// Delay before a new worker is started after a failure: 30 * 1000 = 30000 ms, that is 30
        /// seconds.
        /// </summary>
        private const int RETRY_CONNECT_INTERVAL_MILLISECONDS = 30 * 1000;
        /// <summary>
        /// Upper bound on how many stored MasterTool updates for one location are read into a
        /// single MasterToolsUpdateCallback.
        /// </summary>
        private const int MASTER_TOOL_PENDING_UPDATE_BATCH_SIZE = 100;
        /// <summary>
        /// Upper bound on how many stored DefaultTool updates for one location are read into a
        /// single DefaultToolUpdateCallback.
        /// </summary>
        private const int DEFAULT_TOOL_PENDING_UPDATE_BATCH_SIZE = 100;

        /// <summary>
        /// Passed on to the master tool lookups in the MasterTool, MasterToolIndividual,
        /// Verification and Device cases.
        /// </summary>
        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        /// <summary>
        /// Keeps only the location id and the result of HasInternalDb for the location type, so
        /// deviceLocation must not be null and is not consulted again after this.
        /// </summary>
        public DeviceCallbackRetriever(DbConnectionStringBuilder dbConnectionString, WcfLocation deviceLocation,
            IUserDefinedFieldCacheProvider udfCache)
        {
            mDbConnectionString = dbConnectionString;
            mDeviceLocationId = deviceLocation.Id;
            mDeviceHasLocalDb = deviceLocation.LocationType.HasInternalDb();
            mUdfCache = udfCache;
        }

        /// <summary>
        /// Handler for the timer started by giveUpAndTryAgainLater. It disposes the timer it is
        /// given and clears the retry mark under the lock. It then calls AddCallback(null), which
        /// starts a worker even when the queue is empty, so stored updates in the database are
        /// tried again too. Exceptions are logged and not rethrown.
        /// </summary>
        private void OnRetryTimeoutExpired(AbstractTimer retryTimer)
        {
            try
            {
                retryTimer.Dispose();
                retryTimer = null;

                lock (mUpdateLock)
                {
                    mRetryTimeoutActive = false;
                }

                AddCallback(null);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Queues the callback and starts ProcessCallbackQueue on the thread pool if no worker or
        /// direct send holds the busy flag and no retry is pending; a null callback only nudges the
        /// worker. Setting mCallbackBusy inside the same lock, before the work item is queued,
        /// keeps two concurrent calls from both starting a worker. Example: with both flags false,
        /// the first of two calls starts a worker and the second only enqueues.
        /// </summary>
        public void AddCallback(ICallbackUpdate callback)
        {
            lock (mUpdateLock)
            {
                if (callback != null)
                {
                    mCallbackQueue.Enqueue(callback);
                }

                if (!mCallbackBusy && !mRetryTimeoutActive)
                {
                    mCallbackBusy = true;
                    ThreadPool.QueueUserWorkItem(ProcessCallbackQueue);
                }
            }
        }

        /// <summary>
        /// Sends one callback on the caller's thread instead of through the queue. If the busy flag
        /// is already set it throws UnableToSendCallback at once, and the callback is not queued.
        /// Any exception from SendCallback also reaches the caller after the finally block, and the
        /// callback is not queued for a retry either.
        /// </summary>
        public void ExecuteCallback(ICallbackUpdate callback)
        {
            lock (mUpdateLock)
            {
                if (!mCallbackBusy)
                {
                    mCallbackBusy = true;
                }
                else
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.UnableToSendCallback,
                        ConditionLocations.DeviceCallbackRetriever));
                }
            }

            try
            {
                mChannelManager.SendCallback(callback);
            }
            finally
            {
                // The flag is cleared before AddCallback(null) is called so that the call can
                // start a worker for callbacks queued during the send and for stored updates; if a
                // retry is pending, AddCallback only returns.
                lock (mUpdateLock)
                {
                    mCallbackBusy = false;
                }

                AddCallback(null);
            }
        }

        /// <summary>
        /// Returns the oldest queued callback, or null when the queue is empty; null is what sends
        /// the worker on to the stored updates.
        /// </summary>
        private ICallbackUpdate PullCallbackFromQueue()
        {
            lock (mUpdateLock)
            {
                return mCallbackQueue.Count == 0 ? null : mCallbackQueue.Dequeue();
            }
        }

        /// <summary>
        /// Worker body, entered on a thread-pool thread with mCallbackBusy already set by
        /// AddCallback. Each pass takes a queued callback if there is one. Otherwise it reads one
        /// stored update, builds and sends its callback and deletes the stored row or rows. The run
        /// ends either idle, with the busy flag cleared and no retry, or after a failure, with a
        /// retry scheduled in 30 seconds.
        /// </summary>
        private void ProcessCallbackQueue(object threadContext)
        {
            // Used on every failure exit. It clears the busy flag and marks a retry as pending in
            // one locked step, so AddCallback keeps queueing but starts nothing until the timer
            // calls OnRetryTimeoutExpired.
            Action giveUpAndTryAgainLater = () =>
            {
                lock (mUpdateLock)
                {
                    mCallbackBusy = false;
                    mRetryTimeoutActive = true;
                    new OneShotTimer(OnRetryTimeoutExpired, RETRY_CONNECT_INTERVAL_MILLISECONDS).Start();
                }
            };

            try
            {
                bool moreCallbacksToProcess = true;

                // One connection serves the whole run, for the lookups, the building of callbacks
                // and the deletes. A failure to open it lands in the outer catch, which logs it
                // and schedules a retry.
                using (var dbConnection = DalFactory.GetDbConnection(mDbConnectionString))
                {
                    dbConnection.Open();

                    var dbPendingUpdates = new PendingUpdateDb(dbConnection);

                    while (moreCallbacksToProcess)
                    {
                        // Queued callbacks always go first; a stored update is read only in a pass
                        // where this returns null.
                        ICallbackUpdate callback = PullCallbackFromQueue();

                        if (callback != null)
                        {
                            try
                            {
                                // A queued callback has no stored row behind it, so nothing is
                                // deleted after it is sent. An exception that is not a
                                // ToolControlException skips the catch below and ends the run in
                                // the outer catch.
                                mChannelManager.SendCallback(callback);
                            }
                            catch (ToolControlException ex)
                            {
                                // Only UnableToConnectToService stops the loop and starts a retry;
                                // the callback goes back to the head of the queue, so the retry
                                // sends it first. On any other ToolControlException the queued
                                // callback has already been dequeued, and it is dropped without
                                // being resent.
                                moreCallbacksToProcess = (ConditionCodes.UnableToConnectToService != ex.Condition.Condition);

                                if (!moreCallbacksToProcess)
                                {
                                    lock (mUpdateLock)
                                    {
                                        // Rebuilds the queue with the failed callback in front.
                                        // Example: the queue holds [B, C] and A fails to connect;
                                        // afterwards it holds [A, B, C].
                                        var waiting = mCallbackQueue.ToArray();
                                        mCallbackQueue.Clear();
                                        mCallbackQueue.Enqueue(callback);
                                        Array.ForEach(waiting, mCallbackQueue.Enqueue);
                                    }
                                    giveUpAndTryAgainLater();
                                }
                            }

                            // Goes back to the top after each queued callback, whether it was sent
                            // or dropped. After a connect failure, moreCallbacksToProcess is false
                            // and the while test ends the run.
                            continue;
                        }

                        WcfPendingUpdate priorityUpdate = null;

                        // The lookup runs under the lock so that "no stored update" and clearing
                        // the busy flag happen together. An AddCallback that is waiting on the
                        // lock will then see the worker as idle and start a new one; a callback
                        // queued since the queue was found empty keeps this worker going.
                        lock (mUpdateLock)
                        {
                            try
                            {
                                SqlErrorCatcher.SqlToToolControlWrapper(() =>
                                {
                                    priorityUpdate = dbPendingUpdates.GetTopPriorityByLocationId(mDeviceLocationId);
                                },
                                ConditionLocations.ProcessCallbackQueueGetPriorityUpdate);

                                if (priorityUpdate == null)
                                {
                                    if (mCallbackQueue.Count > 0)
                                    {
                                        // This continue releases the lock and returns to the top
                                        // of the while loop with the busy flag still set, where
                                        // the newly queued callback is pulled.
                                        continue;
                                    }
                                    // Once this runs, AddCallback may start a new worker while
                                    // this one is still leaving the loop and disposing its
                                    // connection.
                                    mCallbackBusy = false;
                                }
                            }
                            catch (Exception)
                            {
                                // giveUpAndTryAgainLater takes mUpdateLock again on a thread that
                                // already holds it. priorityUpdate stays null, so the check below
                                // leaves the loop without reaching the second
                                // giveUpAndTryAgainLater call at the end of the pass.
                                moreCallbacksToProcess = false;
                                giveUpAndTryAgainLater();
                            }
                        }

                        if (priorityUpdate == null)
                        {
                            // Reached both after going idle and after a failed lookup. The
                            // continue skips the rest of the pass, and the while test then ends
                            // the run.
                            moreCallbacksToProcess = false;
                            continue;
                        }

                        try
                        {
                            // A null result means nothing is sent, but moreCallbacksToProcess
                            // stays true, so the stored update is still deleted below. This is how
                            // missing records, unhandled types and types not meant for a device
                            // without a local database leave the table.
                            callback = GetCallbackForPendingUpdate(priorityUpdate, dbConnection);

                            if (callback != null)
                            {
                                try
                                {
                                    mChannelManager.SendCallback(callback);
                                }
                                catch (ToolControlException)
                                {
                                    // A failed send keeps the stored update for the retry.
                                    // Exceptions of other types go to the catch below, which logs
                                    // them and does the same.
                                    moreCallbacksToProcess = false;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Errors from GetCallbackForPendingUpdate also land here. Nothing is
                            // deleted, so the stored update is still in the table when the retry
                            // runs.
                            Log.Write(e);
                            moreCallbacksToProcess = false;
                        }

                        // Deletes happen only after a successful send or a null callback, so a
                        // stored update whose send failed stays for the next run.
                        if (moreCallbacksToProcess)
                        {
                            try
                            {
                                // For a batched callback, the rows listed in BatchedPendingUpdates
                                // are deleted instead of priorityUpdate alone. Example: if a
                                // callback built from 100 stored rows lists all 100, all 100 are
                                // deleted here in one pass.
                                var batchCallback = callback as IBatchedCallbackUpdate;
                                if (batchCallback != null)
                                {
                                    SqlErrorCatcher.SqlToToolControlWrapper(() =>
                                    {
                                        if (batchCallback.BatchedPendingUpdates != null)
                                        {
                                            foreach (WcfPendingUpdate update in batchCallback.BatchedPendingUpdates)
                                            {
                                                dbPendingUpdates.Delete(update);
                                            }
                                        }
                                        else
                                        {
                                            // A batched callback without a list is only logged; no
                                            // rows are deleted and the loop carries on to the next
                                            // pass.
                                            Log.Write(Log.Type.Error, "Did not expect null BatchedPendingUpdate from " + priorityUpdate.LogInfo());
                                        }
                                    },
                                    ConditionLocations.RemovePendingUpdatesBatched);
                                }
                                else
                                {
                                    SqlErrorCatcher.SqlToToolControlWrapper(() =>
                                    {
                                        dbPendingUpdates.Delete(priorityUpdate);
                                    },
                                    ConditionLocations.RemovePendingUpdatePriority);
                                }
                            }
                            catch (Exception)
                            {
                                // A failed delete after a successful send stops the run. The row
                                // stays in the table, so its callback can be built and sent again
                                // after the retry.
                                moreCallbacksToProcess = false;
                            }
                        }

                        if (!moreCallbacksToProcess)
                        {
                            // Shared exit for failures to build, send or delete within a pass; the
                            // lookup-failure path has already called it and never reaches this
                            // line.
                            giveUpAndTryAgainLater();
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Covers a failed connection open and any exception that escapes the inner
                // handlers, such as a non-ToolControlException while sending a queued callback;
                // the run ends with a retry.
                Log.Write(ex);
                giveUpAndTryAgainLater();
            }
        }

        /// <summary>
        /// Builds the callback for one stored update, reading what it needs over the given
        /// connection. It returns null for a null input, for a type that must not go to a device
        /// without a local database, for a type with no case, and in several cases when the
        /// referenced record no longer exists. The worker then deletes the stored update without
        /// sending anything. Other cases send a record holding only the id and Delete = true
        /// instead, so that the device removes it.
        /// </summary>
        private ICallbackUpdate GetCallbackForPendingUpdate(WcfPendingUpdate pendingUpdate, DbConnection dbConnection)
        {
            if (pendingUpdate == null)
            {
                return null;
            }

            // Example: with no internal database, a type whose SendToDeviceWithoutLocalDb is false
            // returns null here. With an internal database, every type goes on to the switch.
            if (!(mDeviceHasLocalDb || pendingUpdate.UpdateType.SendToDeviceWithoutLocalDb()))
            {
                return null;
            }

            switch (pendingUpdate.UpdateType)
            {
                case PendingUpdateTypes.AuditType:
                {
                    var getter = new WcfAuditTypeGetter(dbConnection);
                    WcfAuditType auditType = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    // A missing audit type becomes a delete marker. An existing one is sent
                    // together with its linked locations, maintenance types and status types.
                    if (auditType == null)
                    {
                        return new AuditTypeUpdateCallback(new WcfAuditTypeUpdate() { AuditType = new WcfAuditType() { Id = pendingUpdate.UpdateId }, Delete = true });
                    }
                    
                    return new AuditTypeUpdateCallback(new WcfAuditTypeUpdate()
                    {
                        AuditType = auditType, 
                        Locations = new AuditTypesLocationsDb(dbConnection).GetLocationsForAuditType(auditType.Id).ToArray(),
                        MaintenanceTypes = new AuditTypesMaintenanceTypesDb(dbConnection).GetMaintenanceTypesForAuditType(auditType.Id).ToArray(),
                        StatusTypes = new AuditTypesStatusTypesDb(dbConnection).GetStatusTypesForAuditType(auditType.Id).ToArray(),
                    });
                }

                case PendingUpdateTypes.Certification:
                {
                    var getter = new WcfCertificationGetter(dbConnection);
                    WcfCertification certification = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    // A missing certification is sent as a delete marker that holds only the id.
                    if (certification == null)
                    {
                        certification = new WcfCertification() { Id = pendingUpdate.UpdateId, Delete = true };
                    }

                    return new CertificationUpdateCallback(certification);
                }

                case PendingUpdateTypes.Customization:
                {
                    var getter = new WcfCustomizationUpdateGetter(dbConnection);
                    // The customization is passed on as returned; this case has no check for a
                    // missing record.
                    WcfCustomizationUpdate customization = getter.GetPendingUpdate(pendingUpdate.UpdateId);
                    return new CustomizationUpdateCallback(customization);
                }

                case PendingUpdateTypes.DefaultTool:
                {
                    // Batched case: it reads up to 100 stored DefaultTool updates for the same
                    // location and sends their tools in a single callback.
                    var getter = new WcfDefaultToolGetter(dbConnection);
                    var pendingUpdateDb = new PendingUpdateDb(dbConnection);
                    List<WcfPendingUpdate> batchedPendingUpdates =
                     pendingUpdateDb.GetByTypeForLocationWithLimit(pendingUpdate.UpdateType, pendingUpdate.LocationId, 
                     DEFAULT_TOOL_PENDING_UPDATE_BATCH_SIZE);

                    var tools = new List<WcfDefaultTool>(batchedPendingUpdates.Count);

                    foreach (WcfPendingUpdate wcfPendingUpdate in batchedPendingUpdates)
                    {
                        WcfDefaultTool tool = getter.GetByPrimaryKey(wcfPendingUpdate.UpdateId);

                        // A missing tool is left out of the tool list, but its stored update stays
                        // in batchedPendingUpdates, so the worker deletes it along with the rest
                        // after the send.
                        if (tool == null)
                        {
                            Log.Write(Log.Type.Warning, "Default tool id {0} does not exist for pending update", wcfPendingUpdate.UpdateId);
                            continue;
                        }

                        tools.Add(tool);
                    }

                    return new DefaultToolUpdateCallback(tools, batchedPendingUpdates);
                }

                case PendingUpdateTypes.Employee:
                {
                    var getter = new WcfEmployeeUpdateGetter(dbConnection);
                    WcfEmployeeUpdate employee = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    // Here, and for groups, locations, generic locations and status types, a
                    // missing record is logged and skipped, not sent as a deletion; the null
                    // result still removes the stored update.
                    if (employee == null)
                    {
                        Log.Write(Log.Type.Warning, "Employee id {0} does not exist for pending update", pendingUpdate.UpdateId);
                        return null;
                    }

                    return new EmployeeUpdateCallback(employee);
                }

                case PendingUpdateTypes.Group:
                {
                    var getter = new WcfGroupUpdateGetter(dbConnection);
                    WcfGroupUpdate group = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    if (group == null)
                    {
                        Log.Write(Log.Type.Warning, "Group id {0} does not exist for pending update", pendingUpdate.UpdateId);
                        return null;
                    }

                    return new GroupUpdateCallback(group);
                }

                case PendingUpdateTypes.LocalFileServer:
                {
                    var getter = new WcfLocalFileServerGetter(dbConnection);
                    WcfLocalFileServer fileServer = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    if (fileServer == null)
                    {
                        fileServer = new WcfLocalFileServer() {Id = pendingUpdate.UpdateId, Delete = true};
                    }

                    return new LocalFileServerUpdateCallback(fileServer);
                }

                case PendingUpdateTypes.Location:
                {
                    var getter = new WcfLocationUpdateGetter(dbConnection);
                    WcfLocationUpdate location = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    if (location == null)
                    {
                        Log.Write(Log.Type.Warning, "Location id {0} does not exist for pending update", pendingUpdate.UpdateId);
                        return null;
                    }

                    return new LocationUpdateCallback(location);
                }

                case PendingUpdateTypes.LocationContact:
                {
                    // UpdateId is a location id here; the callback pairs it with the contact id
                    // found for that location.
                    int personId = new LocationsContactsDb(dbConnection).GetContactIdForLocationId(pendingUpdate.UpdateId);

                    var locationContact = new WcfIdRelation() {Id1 = pendingUpdate.UpdateId, Id2 = personId};

                    return new LocationContactUpdateCallback(locationContact);
                }

                case PendingUpdateTypes.LocationGeneric:
                {
                    var locGenericDb = new LocationGenericDb(dbConnection, true);

                    WcfLocationGeneric locationGeneric = locGenericDb.GetById(pendingUpdate.UpdateId);

                    if (locationGeneric == null)
                    {
                        Log.Write(Log.Type.Warning, "LocationGeneric id {0} does not exist for pending update", pendingUpdate.UpdateId);
                        return null;
                    }

                    return new LocationGenericUpdateCallback(locationGeneric);
                }

                case PendingUpdateTypes.LocationFavorites:
                {
                    // Sends the location with the Id2 values of its favorite rows. A missing or
                    // deactivated location produces no callback.
                    var getter = new WcfLocationGetter(dbConnection);

                    WcfLocation location = getter.GetByPrimaryKey(pendingUpdate.UpdateId);
                    if (location == null)
                    {
                        Log.Write(Log.Type.Warning, string.Format("Location id {0} does not exist for pending update (favorites)", pendingUpdate.UpdateId));
                        return null;
                    }

                    if (location.Deactivated)
                    {
                        Log.Write(Log.Type.Warning, string.Format("Location id {0} is deactivate ... ignore the pending update", pendingUpdate.UpdateId));
                        return null;
                    }

                    return new LocationUpdateCallback(new WcfLocationUpdate()
                                                      {
                                                          Location = location,
                                                          LocationFavoriteIds = new WcfLocationsFavoritesGetter(dbConnection).FilterByLocationId(
                                                                  pendingUpdate.UpdateId)
                                                              .Select(
                                                                  fav => fav.Id2)
                                                              .ToList()
                                                      });
                }

                case PendingUpdateTypes.Template:
                {
                    var locTempDb = new LocationTemplateDb(dbConnection, true);
                    WcfTemplateUpdate dbTemplate = locTempDb.GetById(pendingUpdate.UpdateId);

                    // A missing template is sent as a delete marker that holds only the id.
                    if (dbTemplate == null)
                    {
                        dbTemplate = new WcfTemplateUpdate() { Id = pendingUpdate.UpdateId, Delete = true };
                    }

                    return new LocationTemplateUpdateCallback(dbTemplate);
                }

                case PendingUpdateTypes.LocationTree:
                {
                    var locTreeDb = new LocationTreeDb(dbConnection);
                    // UpdateId is ignored and every tree link is sent, so a single update of this
                    // type refreshes the whole tree.
                    WcfLocationTreeLink[] allLinks = locTreeDb.GetCompleteLinkList().ToArray();

                    return new LocationTreeUpdateCallback(allLinks);
                }

                case PendingUpdateTypes.MaintenanceType:
                {
                    var getter = new WcfMaintenanceTypeGetter(dbConnection);
                    WcfMaintenanceType maintenanceType = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    // A missing maintenance type is sent as a delete marker that holds only the
                    // id.
                    if (maintenanceType == null)
                    {
                        maintenanceType = new WcfMaintenanceType {Id = pendingUpdate.UpdateId, Delete = true};
                    }

                    return new MaintenanceTypeCallback(maintenanceType);
                }

                case PendingUpdateTypes.MasterTool:
                {
                    var pendingUpdateDb = new PendingUpdateDb(dbConnection);
                    // Batched like DefaultTool, up to 100 stored MasterTool updates for the
                    // location. A master tool that comes back null is dropped from the list, but
                    // its stored update stays in the batch to be deleted.
                    List<WcfPendingUpdate> batchedPendingUpdates =
                        pendingUpdateDb.GetByTypeForLocationWithLimit(pendingUpdate.UpdateType, pendingUpdate.LocationId,
                        MASTER_TOOL_PENDING_UPDATE_BATCH_SIZE);
                    
                    var masterTools = new List<WcfMasterToolUpdate>(batchedPendingUpdates.Count);

                    foreach (WcfPendingUpdate update in batchedPendingUpdates)
                    {
                        WcfMasterToolUpdate masterTool = MasterToolUpdater.GetMasterToolUpdate(update.UpdateId, dbConnection, mUdfCache);

                        if (masterTool != null)
                        {
                            // KitTemplate is cleared, so these updates carry no kit list; the
                            // MasterToolKitOnly case is the one that fills it.
                            masterTool.KitTemplate = null;

                            masterTools.Add(masterTool);
                        }
                    }

                    return new MasterToolsUpdateCallback(masterTools, batchedPendingUpdates);
                }

                case PendingUpdateTypes.MasterToolIndividual:
                {
                    WcfMasterToolUpdate masterTool = MasterToolUpdater.GetMasterToolUpdate(pendingUpdate.UpdateId, dbConnection, mUdfCache);

                    if (masterTool == null)
                    {
                        return null;
                    }
                    
                    // A single master tool, with its own stored update as the list, in the same
                    // shape the batched case builds.
                    return new MasterToolsUpdateCallback(new List<WcfMasterToolUpdate> { masterTool }, new List<WcfPendingUpdate> { pendingUpdate });
                }

                case PendingUpdateTypes.MasterToolKitOnly:
                {
                    // Carries only the id, plus the child rows found for that parent id as
                    // KitTemplate.
                    var masterTool = new WcfMasterToolUpdate(pendingUpdate.UpdateId);
                    var getter = new WcfMasterToolParentChildGetter(dbConnection);

                    masterTool.KitTemplate = getter.FilterByParentId(pendingUpdate.UpdateId).ToArray();

                    return new MasterToolsUpdateCallback(new List<WcfMasterToolUpdate> { masterTool }, new List<WcfPendingUpdate> { pendingUpdate });
                }

                case PendingUpdateTypes.ServiceParameters:
                {
                    var serviceParamDb = new ServiceParametersDb(dbConnection);
                    // UpdateId is ignored and the current service parameters are sent.
                    WcfServiceParameters paramsToSend = serviceParamDb.GetServiceParameters();

                    return new ParametersUpdateCallback(paramsToSend);
                }

                case PendingUpdateTypes.Profile:
                {
                    var getter = new WcfProfileGetter(dbConnection);
                    WcfProfile profile = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    // A missing profile is sent as a delete marker that holds only the id.
                    if (profile == null)
                    {
                        profile = new WcfProfile {Id = pendingUpdate.UpdateId, Delete = true};
                    }

                    return new ProfileUpdateCallback(profile);
                }

                case PendingUpdateTypes.ProfilesGranting:
                {
                    var getter = new WcfProfileGetter(dbConnection);
                    WcfProfile profile = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    // Unlike the Profile case, a missing profile here gives no delete marker, and
                    // the granting update is dropped.
                    if (profile == null)
                    {
                        Log.Write(Log.Type.Warning, "Ignoring pending profiles granting update for deleted profile");
                        return null;
                    }

                    var profilesGrantingDb = new ProfilesGrantingDb(dbConnection);
                    WcfProfileGranted[] granted = profilesGrantingDb.GetProfilesGrantingForId(pendingUpdate.UpdateId).ToArray();

                    var wcfProfilesGrantingUpdate = new WcfProfilesGrantingUpdate
                                                    {
                                                        ProfileId = pendingUpdate.UpdateId,
                                                        ProfilesGranted = granted
                                                    };

                    return new ProfilesGrantingUpdateCallback(wcfProfilesGrantingUpdate);
                }

                case PendingUpdateTypes.ScheduledReport:
                {
                    var getter = new WcfScheduledReportGetter(dbConnection);
                    WcfScheduledReport scheduledReport = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    // A missing scheduled report, shift or unit is sent as a delete marker that
                    // holds only the id.
                    if (scheduledReport == null)
                    {
                        scheduledReport = new WcfScheduledReport() {Id = pendingUpdate.UpdateId, Delete = true};
                    }

                    return new ScheduledReportUpdateCallback(scheduledReport);
                }

                case PendingUpdateTypes.Shift:
                {
                    var getter = new WcfShiftGetter(dbConnection);
                    WcfShift shift = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    if (shift == null)
                    {
                        shift = new WcfShift() {Id = pendingUpdate.UpdateId, Delete = true};
                    }

                    return new ShiftUpdateCallback(shift);
                }

                case PendingUpdateTypes.StatusType:
                {
                    var getter = new WcfStatusTypeGetter(dbConnection);
                    WcfStatusType status = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    if (status == null)
                    {
                        Log.Write(Log.Type.Warning, "StatusType id {0} does not exist for pending update", pendingUpdate.UpdateId);
                        return null;
                    }

                    return new StatusTypeUpdateCallback(status);
                }

                case PendingUpdateTypes.Unit:
                {
                    var getter = new WcfUnitGetter(dbConnection);
                    WcfUnit unit = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    if (unit == null)
                    {
                        unit = new WcfUnit() {Id = pendingUpdate.UpdateId, Delete = true};
                    }

                    return new UnitUpdateCallback(unit);
                }

                case PendingUpdateTypes.UserDefinedField:
                {
                    var getter = new WcfUserDefinedFieldGetter(dbConnection);
                    WcfUserDefinedField field = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    if (field == null)
                    {
                        // The delete marker also sets TargetTable and DataType to fixed values
                        // rather than to values read from the database.
                        field = new WcfUserDefinedField()
                                {
                                    ID = pendingUpdate.UpdateId,
                                    Delete = true,
                                    TargetTable = UserDefinedFieldTargets.MasterTool,
                                    DataType = UserDefinedFieldDataTypes.Numeric
                                };
                    }

                    return new UserDefinedFieldUpdateCallback(field);
                }

                case PendingUpdateTypes.Verification:
                {
                    var getter = new WcfVerificationGetter(dbConnection);
                    WcfVerification verification = getter.GetByPrimaryKey(pendingUpdate.UpdateId);

                    WcfVerificationUpdate verificationUpdate;

                    // A missing verification becomes a delete marker. An existing one is sent with
                    // the master tool ids linked to it for issue and for return.
                    if (verification == null)
                    {
                        verificationUpdate = new WcfVerificationUpdate()
                                   {
                                       Delete = true,
                                       Verification = new WcfVerification() {Id = pendingUpdate.UpdateId}
                                   };
                    }
                    else
                    {
                        var masterToolDb = new MasterToolDb(dbConnection, true, mUdfCache);

                        verificationUpdate = new WcfVerificationUpdate()
                                   {
                                       Verification = verification,
                                       Delete = false,
                                       MasterToolIdsForIssue = masterToolDb.GetIdsForIssueVerification(verification.Id).ToArray(),
                                       MasterToolIdsForReturn = masterToolDb.GetIdsForReturnVerification(verification.Id).ToArray()
                                   };
                    }

                    return new VerificationUpdateCallback(verificationUpdate);
                }

                case PendingUpdateTypes.Device:
                {
                    // pending update ID is location ID of device

                    var deviceGetter = new WcfDeviceGetter(dbConnection);

                    // A device is looked up by its inventory location id; if none is found, the
                    // update is logged and dropped.
                    WcfDevice device = deviceGetter.GetByInventoryLocationId(pendingUpdate.UpdateId);

                    if (device == null)
                    {
                        Log.Write(Log.Type.Warning, "Device for location id {0} does not exist for pending update", pendingUpdate.UpdateId);
                        return null;
                    }

                    // parentLocationId stays null when no location is found above this one.
                    int? parentLocationId = new WcfLocationGetter(dbConnection).GetByChildLocationId(pendingUpdate.UpdateId)?.Id;

                    // The tool, master tool and default tool all stay null when the device has no
                    // ToolId. The master tool and the default tool are read through the tool's own
                    // ids.
                    WcfTool tool = device?.ToolId != null
                                       ? new WcfToolGetter(dbConnection).GetByPrimaryKey(device.ToolId.Value)
                                       : null;

                    WcfMasterTool masterTool = tool != null
                                                   ? new WcfMasterToolGetter(dbConnection, mUdfCache).GetByPrimaryKey(tool.MasterToolID)
                                                   : null;

                    WcfDefaultTool defaultTool = tool != null
                                                     ? new WcfDefaultToolGetter(dbConnection).GetByPrimaryKey(tool.DefaultToolID)
                                                     : null;

                    var deviceUpdate = new WcfDeviceUpdate()
                                       {
                                           Device = device,
                                           Tool = tool,
                                           MasterTool = masterTool,
                                           DefaultTool = defaultTool,
                                           ParentLocationId = parentLocationId
                                       };

                    return new DeviceUpdateCallback(deviceUpdate);
                }

                case PendingUpdateTypes.ToolQuantityMonitor:
                {
                    var dbToolQuantityMonitors = new ToolQuantityMonitorsDb(dbConnection);
                    // Keyed by location id (UpdateId) and master tool id (ToolId). A missing
                    // monitor is sent with only those two ids set, which the log calls a deleted
                    // value.
                    WcfToolQuantityMonitor dbToolQuantityMonitor = dbToolQuantityMonitors.GetByIds(pendingUpdate.UpdateId, pendingUpdate.ToolId);

                    if (dbToolQuantityMonitor == null)
                    {
                        Log.Write(Log.Type.Warning, $"ToolQuantityMonitor for location id {pendingUpdate.UpdateId} master tool id {pendingUpdate.ToolId} does not exist for pending update ... sending deleted value");
                        return new ToolQuantityMonitorCallback(new WcfToolQuantityMonitor()
                                                               {
                                                                   MasterToolID = pendingUpdate.ToolId,
                                                                   LocationID = pendingUpdate.UpdateId
                                                               });
                    }
                    
                    return new ToolQuantityMonitorCallback(dbToolQuantityMonitor);
                }

                case PendingUpdateTypes.IssueTool:
                {
                    // The three issued-tool cases each put UpdateId in a different argument: the
                    // third for IssueTool, the second for ReturnTool and the fourth for
                    // ConfirmTool. ToolId, TimeUpdated and SecondaryId keep the same positions in
                    // all three.
                    return new IssuedToolUpdateCallback(pendingUpdate.ToolId,
                                                        null,
                                                        pendingUpdate.UpdateId,
                                                        null,
                                                        pendingUpdate.TimeUpdated,
                                                        pendingUpdate.SecondaryId);
                }

                case PendingUpdateTypes.ReturnTool:
                {
                    return new IssuedToolUpdateCallback(pendingUpdate.ToolId,
                                                        pendingUpdate.UpdateId,
                                                        null,
                                                        null,
                                                        pendingUpdate.TimeUpdated,
                                                        pendingUpdate.SecondaryId);
                }

                // Both signature types build the same status change. SecondaryId is the employee
                // id, UpdateId is the status id, and the last WcfToolStatusUpdate argument is true
                // only for SignatureReturn.
                case PendingUpdateTypes.SignatureIssue:
                case PendingUpdateTypes.SignatureReturn:
                {
                    int employeeId = pendingUpdate.SecondaryId;

                    var updates = new List<WcfToolChangeUpdate>();

                    updates.Add(new WcfToolChangeUpdate(pendingUpdate.ToolId,
                                                        null,
                                                        null,
                                                        new[] { new WcfToolStatusUpdate(new WcfToolStatus()
                                                                                        {
                                                                                            DateApplied = pendingUpdate.TimeUpdated,
                                                                                            EmployeeID = employeeId,
                                                                                            StatusID = pendingUpdate.UpdateId,
                                                                                            ToolID = pendingUpdate.ToolId
                                                                                        },
                                                                                        employeeId, StatusLogReasons.None, pendingUpdate.UpdateType == PendingUpdateTypes.SignatureReturn) },
                                                        null, null, null, null));

                    return new ToolChangeUpdateCallback(updates, employeeId, null);
                }

                case PendingUpdateTypes.ConfirmTool:
                {
                    return new IssuedToolUpdateCallback(pendingUpdate.ToolId,
                                                        null,
                                                        null,
                                                        pendingUpdate.UpdateId,
                                                        pendingUpdate.TimeUpdated,
                                                        pendingUpdate.SecondaryId);
                }

                default:
                {
                    // Types without a case are logged as errors; the null result means the worker
                    // deletes the stored update without sending it.
                    Log.Write(Log.Type.Error, "Did not implement callback retriever for {0}", pendingUpdate.LogInfo());
                    return null;
                }
            }
        }
    }
}
