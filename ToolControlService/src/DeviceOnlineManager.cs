/*
 * Debounces device connect and disconnect reports by serial number and turns the settled ones into
 * tool-status event logs. DeviceOnlineStatusChange routes each report into one of two timestamped
 * pending dictionaries under a shared lock. An opposite report for a device that is already
 * pending cancels the pending entry instead of queuing a new one. A one-minute one-shot timer,
 * started on demand, pulls entries that are old enough out of the dictionaries and restarts itself
 * while anything remains pending. Then, outside the lock, it resolves each device and its parent
 * location in the database and hands the resulting logs to the event-log reporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Timers;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlOperations.EventLog.DbChange;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
    public class DeviceOnlineManager : IDisposable
    {
        #region Constants

        /// <summary>
        /// A pending dictionary releases anything only once at least one of its entries is older
        /// than this many minutes.
        /// </summary>
        private const int ONLINE_OFFLINE_WAIT_MAX_MINUTES = 2;

        /// <summary>
        /// Once a release is triggered, every entry older than this many minutes goes with it, so
        /// entries between one and two minutes old leave together with an older one.
        /// </summary>
        private const int ONLINE_OFFLINE_WAIT_MIN_MINUTES = 1;

        #endregion

        #region Private/Protected Attributes

        /// <summary>
        /// Supplies the connection string used when the timer handler resolves devices.
        /// </summary>
        private readonly IServiceInfo mInfo;

        /// <summary>
        /// Receives the batch of tool-status logs built on each timer run.
        /// </summary>
        private readonly IReportEventLog mReportEventLog;

        // Lock to be used when attribute items are updated
        private readonly Object mLockObject = new Object();

        // List of devices wanting to come online
        private Dictionary<String, DateTime> mDevicesComingOnline = new Dictionary<string, DateTime>();

        // List of devices wanting to go offline
        private Dictionary<String, DateTime> mDevicesGoingOffline = new Dictionary<string, DateTime>();

        // Timer used to refresh device list and expired wants
        private OneShotTimer mDevicesOnlineOfflineTimer;

        #endregion

        #region Public Interface

        /// <summary>
        /// Only stores the collaborators; no timer runs until the first status change arrives.
        /// </summary>
        public DeviceOnlineManager(IServiceInfo serviceInfo, IReportEventLog reportEventLog)
        {
            mInfo = serviceInfo;
            mReportEventLog = reportEventLog;
            Log.Write("DeviceOnlineManager Initialized");
        }

        /// <summary>
        /// suppressLogs only silences the log lines; queuing and cancelling happen the same way
        /// either way.
        /// </summary>
        public void DeviceOnlineStatusChange(String serialNumber, Boolean isConnecting, Boolean suppressLogs = false)
        {
            if(isConnecting)
            {
                NewDeviceOnline(serialNumber, suppressLogs);
            }
            else
            {
                NewDeviceOffline(serialNumber, suppressLogs);
            }
        }

        // Called to a add a device to the list of those to be brought online
        private void NewDeviceOnline(String serialNumber, Boolean suppressLogs)
        {
            // The check of the opposite dictionary and the write to this one happen under the same
            // lock the timer handler takes, so a report cannot interleave with a batch being
            // pulled out.
            lock(mLockObject)
            {
                // A pending offline entry is cancelled by this report. For example, an offline
                // report at 10:00:00 followed by an online one at 10:00:40, before any release,
                // leaves neither entry, so neither event is ever logged.
                if(!mDevicesGoingOffline.ContainsKey(serialNumber))
                {
                    if(!suppressLogs)
                    {
                        Log.Write("Device " + serialNumber + " coming online.  Putting that status in the queue");
                    }

                    // A repeated online report keeps the first timestamp, so the wait is measured
                    // from the earliest report and that time becomes the logged EventTime.
                    if(!mDevicesComingOnline.ContainsKey(serialNumber))
                    {
                        mDevicesComingOnline.Add(serialNumber, DateTime.UtcNow);
                    }

                    StartTheDevicesOnlineOfflineTimer();
                }
                else
                {
                    if(!suppressLogs)
                    {
                        Log.Write($"Device {serialNumber} coming online but recently ({mDevicesGoingOffline[serialNumber]}) went offline.  Removing the offline notification from the queue.");
                    }

                    // The cancel branch starts no timer; if this empties both dictionaries, the
                    // running timer finds nothing to do and does not restart.
                    mDevicesGoingOffline.Remove(serialNumber);
                }
            }
        }

        // Called to a add a device to the list of those to be brought offline
        private void NewDeviceOffline(String serialNumber, Boolean suppressLogs)
        {
            lock(mLockObject)
            {
                // Mirror of NewDeviceOnline: a pending online entry is cancelled by this offline
                // report rather than an offline entry being queued.
                if(!mDevicesComingOnline.ContainsKey(serialNumber))
                {
                    if(!suppressLogs)
                    {
                        Log.Write("Device " + serialNumber + " going offline.  Putting that status in the queue");
                    }

                    // Duplicate offline reports also keep the earliest timestamp.
                    if(!mDevicesGoingOffline.ContainsKey(serialNumber))
                    {
                        mDevicesGoingOffline.Add(serialNumber, DateTime.UtcNow);
                    }

                    StartTheDevicesOnlineOfflineTimer();
                }
                else
                {
                    if(!suppressLogs)
                    {
                        Log.Write($"Device {serialNumber} going offline but recently ({mDevicesComingOnline[serialNumber]}) came online.  Removing the online notification from the queue.");
                    }

                    mDevicesComingOnline.Remove(serialNumber);
                }
            }
        }

        // Called to start the Devices Online Offline timer if needed
        private void StartTheDevicesOnlineOfflineTimer()
        {
            // Only one timer exists at a time, and later reports do not push its due time back, so
            // the first run comes one minute after the report that created it.
            if(mDevicesOnlineOfflineTimer == null)
            {
                Log.Write("Starting the DevicesOnlineOffline timer");
                mDevicesOnlineOfflineTimer = new OneShotTimer(OnDevicesOnlineOfflineTimerElapsed, 60000); //  1 minute
                mDevicesOnlineOfflineTimer.Start();
            }
        }

        // Called when the Devices Online Offline timer elapses
        private void OnDevicesOnlineOfflineTimerElapsed()
        {
            try
            {
                List<DeviceOnlineEvent> expiredOnline = new List<DeviceOnlineEvent>();
                List<DeviceOnlineEvent> expiredOffline = new List<DeviceOnlineEvent>();

                Log.Write("DevicesOnlineOffline timer elapsed");

                lock(mLockObject)
                {
                    // Cleanup the timer...it isn't enabled, but a timer can't be re-used, so dispose and reset it
                    mDevicesOnlineOfflineTimer.Dispose();
                    // Clearing the field inside the lock lets the restart below, or a report
                    // arriving after the lock is released, create the next timer.
                    mDevicesOnlineOfflineTimer = null;

                    // One timestamp serves both dictionaries so their age tests agree.
                    DateTime currentTime = DateTime.UtcNow;

                    // Check if there are any devices coming online that have waited long enough
                    if(mDevicesComingOnline.Any(d => d.Value < currentTime.Subtract(new TimeSpan(0, ONLINE_OFFLINE_WAIT_MAX_MINUTES, 0))))
                    {
                        // Worked example for a run at 10:02:30 with entries from 10:00:10 and
                        // 10:01:20: the first is over two minutes old, which opens the release,
                        // and the second is over one minute old, so both go. An entry from
                        // 10:02:00 would stay for the next run.
                        expiredOnline.AddRange(mDevicesComingOnline.Where(d => d.Value < currentTime.Subtract(new TimeSpan(0, ONLINE_OFFLINE_WAIT_MIN_MINUTES, 0))).Select(d => new DeviceOnlineEvent { SerialNumber = d.Key, EventTime = d.Value }));
                        // Removal happens after AddRange has materialised the list, so the
                        // dictionary is not changed while its query is being enumerated.
                        expiredOnline.ForEach(d => mDevicesComingOnline.Remove(d.SerialNumber));
                    }

                    // Check if there are any devices going offline that have waited long enough
                    if(mDevicesGoingOffline.Any(d => d.Value < currentTime.Subtract(new TimeSpan(0, ONLINE_OFFLINE_WAIT_MAX_MINUTES, 0))))
                    {
                        expiredOffline.AddRange(mDevicesGoingOffline.Where(d => d.Value < currentTime.Subtract(new TimeSpan(0, ONLINE_OFFLINE_WAIT_MIN_MINUTES, 0))).Select(d => new DeviceOnlineEvent { SerialNumber = d.Key, EventTime = d.Value }));
                        expiredOffline.ForEach(d => mDevicesGoingOffline.Remove(d.SerialNumber));
                    }

                    // If there are any devices still coming online or going offline, re-run the timer
                    if(mDevicesComingOnline.Count > 0 || mDevicesGoingOffline.Count > 0)
                    {
                        // Arms a fresh one-minute timer while anything is still pending.
                        StartTheDevicesOnlineOfflineTimer();
                    }
                }

                // The database work runs after the lock is released, so status reports are not
                // blocked by it. The entries handled here have already left the dictionaries, so
                // if this part throws they are only logged by the catch below.
                List<WcfEventLog> logs = new List<WcfEventLog>();

                // Handle online/offline status events
                using(var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    conn.Open();
                    WcfLocationGetter locGetter = new WcfLocationGetter(conn);
                    WcfDeviceGetter devGetter = new WcfDeviceGetter(conn);

                    if(expiredOnline.Count > 0)
                    {
                        foreach(DeviceOnlineEvent eventLog in expiredOnline)
                        {
                            // The serial number is used as the device's primary key.
                            WcfDevice device = devGetter.GetByPrimaryKey(eventLog.SerialNumber);
                            // An entry whose device, tool or parent location cannot be found is
                            // skipped, so the rest of the batch is still reported.
                            Int32? parentLocationId = device?.ToolId == null ? null : locGetter.GetByChildLocationId(device.InventoryLocationId)?.Id;
                            if(parentLocationId == null)
                            {
                                continue;
                            }
                            // Each settled online entry becomes a Deleted tool-status log for the
                            // device's tool, stamped with the first online report's time rather
                            // than the release time; the ToolId cast relies on the null check
                            // above.
                            logs.Add(ToolStatusLogBuilder.Deleted(null, null, (Int32)device.ToolId, device.InventoryLocationId, parentLocationId.Value,
                                                                  (Int32)WcfEventLog.EventType.RetrievedAtEdge,
                                                                  new EventLogInfo { DeviceLocationId = device.InventoryLocationId },
                                                                  eventLog.EventTime));
                        }
                    }

                    if(expiredOffline.Count > 0)
                    {
                        foreach(DeviceOnlineEvent eventLog in expiredOffline)
                        {
                            WcfDevice device = devGetter.GetByPrimaryKey(eventLog.SerialNumber);
                            Int32? parentLocationId = device?.ToolId == null ? null : locGetter.GetByChildLocationId(device.InventoryLocationId)?.Id;
                            if(parentLocationId == null)
                            {
                                continue;
                            }
                            // Settled offline entries produce the Added counterpart with the same
                            // event type and info.
                            logs.Add(ToolStatusLogBuilder.Added(null, null, (Int32)device.ToolId, device.InventoryLocationId, parentLocationId.Value,
                                                                (Int32)WcfEventLog.EventType.RetrievedAtEdge,
                                                                new EventLogInfo { DeviceLocationId = device.InventoryLocationId },
                                                                eventLog.EventTime));
                        }
                    }
                }

                // This is called on every run, with an empty list when nothing was released or
                // every entry was skipped.
                mReportEventLog.ReportEventLogs(logs);
            }
            catch(Exception e)
            {
                Log.Write(e);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes any pending timer; entries still in the dictionaries are never reported.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if(mDevicesOnlineOfflineTimer != null)
                {
                    mDevicesOnlineOfflineTimer?.Dispose();
                    mDevicesOnlineOfflineTimer = null;
                }
            }
            catch(Exception e)
            {
                Log.Write(e);
            }
        }
        #endregion
    }

    /// <summary>
    /// Snapshot of a released dictionary entry, carried out of the lock into the database step.
    /// </summary>
    class DeviceOnlineEvent
    {
        public String SerialNumber;
        public DateTime EventTime;
    }
}
