/*
 * Turns tool event logs into email and text-message notifications. FilterEvents and
 * FilterStatusChangeRequests are the entry points: events that need no waiting are sent at once,
 * while delayed-type display events and status requests from online devices are parked in two
 * lists. A parked event stays there until a matching reverse event cancels it or a flush condition
 * releases it. Released events go through GroupByNotification, which looks up recipients per
 * location and status and merges events per recipient key; SendNotifications then builds a body
 * for each grouping and hands it to the email support. Both parked lists are shared state guarded
 * by one lock object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
    /// <summary>
    /// Holds the email support taken from the service info at construction and disposes that same
    /// instance in Dispose.
    /// </summary>
    public class NotificationsManager : IDisposable
    {
        /// <summary>
        /// Part numbers longer than this are cut to this many characters in each body line.
        /// </summary>
        private const int PART_NUMBER_LENGTH_MAX = 20;
        /// <summary>
        /// Tool descriptions longer than this are cut to this many characters in each body line.
        /// </summary>
        private const int TOOL_NAME_LENGTH_MAX = 55;
        private IServiceInfo mInfo;
        /// <summary>
        /// Unmatched connect or disconnect events of delayed statuses wait here for the opposite
        /// event of the same tool and status, or for a StatusChanged on their device.
        /// </summary>
        private List<WcfEventLog> mDelayedStatusEvents = new List<WcfEventLog>();
        /// <summary>
        /// Status requests from devices that were online, waiting for a matching display event or a
        /// Failed disconnect from the same device.
        /// </summary>
        private List<WcfEventLog> mPendingStatusRequestEventsFromOnlineDevice = new List<WcfEventLog>();
        private IEmailSupport mEmailSupport;
        /// <summary>
        /// Guards both parked lists; each method that reads or changes them takes it.
        /// </summary>
        private object mLockObject = new object();

        public NotificationsManager(IServiceInfo serviceInfo)
        {
            mInfo = serviceInfo;
            mEmailSupport = serviceInfo.EmailManager;
        }

        public void FilterEvents(List<WcfEventLog> events)
        {
            if (events == null || events.Count == 0)
            {
                return;
            }
            // Only these three actions are handled; any other event in the list is ignored here.
            var evtsSources = events.Where(x => x.Action == LogActions.DisplayConnected || x.Action == LogActions.DisplayDisconnected || x.Action == LogActions.StatusChanged);

            // StatusChanged always counts as delayed because it is what flushes queued events;
            // connect or disconnect events count only when their data is a status whose type is a
            // delayed-notification type.
            var delayedNotifications = evtsSources.Where(x => x.Action == LogActions.StatusChanged || (x.DataType == EventLogDataTypes.Status && ((ToolStatuses) x.DataIDIs.Value).IsDelayedNotificationType())).ToList();

            // Everything not delayed is notified immediately.
            var notPendingOfflineNotifications = evtsSources.Except(delayedNotifications).ToList();

            if (notPendingOfflineNotifications.Count > 0)
            {
                GroupByNotification(notPendingOfflineNotifications);
            }

            if (delayedNotifications.Count > 0)
            {
                ProcessDelayedNotifications(delayedNotifications);
            }

            // The immediate events are then matched against pending status requests, which may
            // release or cancel some of them.
            if (notPendingOfflineNotifications.Count > 0)
            {
                ProcessDeviceOfflineEvents(notPendingOfflineNotifications);
            }
        }

        /// <summary>
        /// Groups status requests by device; requests from devices in deviceIdsOnline are held, the
        /// others are notified at once.
        /// </summary>
        public void FilterStatusChangeRequests(List<WcfEventLog> events, int[] deviceIdsOnline)
        {
            lock (mLockObject)
            {
                if (events == null || events.Count == 0)
                {
                    return;
                }

                foreach (var device in events.Where(x => x.Action == LogActions.StatusRequestByID || x.Action == LogActions.StatusRequestByBarcode).GroupBy(x => x.DeviceID))
                {
                    if (deviceIdsOnline.Any(d => d == device.Key))
                    {
                        // Only this device's status requests wait for its reverse event.
                        mPendingStatusRequestEventsFromOnlineDevice.AddRange(device);
                    }
                    else
                    {
                        // send notifications right away
                        GroupByNotification(device.ToList());
                    }
                }
            }
        }

        private void ProcessDeviceOfflineEvents(List<WcfEventLog> events)
        {
            lock (mLockObject)
            {
                // With nothing pending there is nothing to match, so the events are not scanned.
                if (mPendingStatusRequestEventsFromOnlineDevice.Count == 0)
                {
                    return;
                }

                foreach (var evt in events)
                {
                    if (evt.Action == LogActions.DisplayDisconnected)
                    {
                        // A disconnect with status Failed releases every pending request of that
                        // device as notifications.
                        if (evt.DataIDIs == (int) ToolStatuses.Failed)
                        {
                            var recordsReturnedLater = mPendingStatusRequestEventsFromOnlineDevice.Where(e => e.DeviceID == evt.DeviceID).ToList();
                            foreach (var rec in recordsReturnedLater)
                            {
                                mPendingStatusRequestEventsFromOnlineDevice.Remove(rec);
                            }

                            if(recordsReturnedLater.Count > 0)
                            {
                                GroupByNotification(recordsReturnedLater);
                            }
                        }
                        else
                        {
                            // A disconnect with the same tool and status cancels one pending by-ID
                            // request without notifying; only the first match is removed per
                            // event.
                            var delay = mPendingStatusRequestEventsFromOnlineDevice.FirstOrDefault(e => e.ToolId == evt.ToolId && e.DataIDIs == evt.DataIDIs && e.Action == LogActions.StatusRequestByID);
                            if (delay != null)
                            {
                                mPendingStatusRequestEventsFromOnlineDevice.Remove(delay);
                            }
                        }
                    }
                    else if (evt.Action == LogActions.DisplayConnected)
                    {
                        // A connect with the same tool and status cancels one pending by-barcode
                        // request in the same way.
                        var delay = mPendingStatusRequestEventsFromOnlineDevice.FirstOrDefault(e => e.ToolId == evt.ToolId && e.DataIDIs == evt.DataIDIs && e.Action == LogActions.StatusRequestByBarcode);
                        if (delay != null)
                        {
                            mPendingStatusRequestEventsFromOnlineDevice.Remove(delay);
                        }
                    }
                }
            }
        }

        private void GroupByNotification(List<WcfEventLog> events)
        {
            var groupingsList = new List<NotificationGroupings>();
            // Events are keyed by location source and status, so both values must be set on every
            // event passed in.
            var groupedEvents = events.GroupBy(x => new {LocSrc = x.LocationSourceID.Value, StatusType = (ToolStatuses) x.DataIDIs.Value});

            using (var conn = ToolControlDatabase.DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();
                var notificationsDb = new ToolControlDatabase.Update.NotificationsDb(conn, true);
                foreach (var group in groupedEvents)
                {
                    var recipients = notificationsDb.GetRecipientsForEvent(group.Key.StatusType, group.Key.LocSrc);
                    // Recipient rows are split by source, destination employee, destination group
                    // and email flag; each key becomes one message.
                    var notificationGroups = recipients.GroupBy(n => new {n.SourceId, n.DestEmployeeId, n.DestGroupId, sendEmail = n.SendEmail});

                    foreach (var notGroup in notificationGroups.Select(n => new NotificationGroupings
                    {
                        SourceId = n.Key.SourceId,
                        DestEmployee = n.Key.DestEmployeeId,
                        DestGroup = n.Key.DestGroupId,
                        SendEmail = n.Key.sendEmail,
                        Events = group.ToList(),
                        ContactInfos = n.ToList()
                    }))
                    {
                        // The same recipient key from different location/status groups merges into
                        // one message. For example, if two groups each return a row with source 3,
                        // employee 10, no group and email on, one grouping holds the events of
                        // both; the contact list of the first grouping is kept.
                        var existingGrouping = groupingsList.FirstOrDefault(g => g.SourceId == notGroup.SourceId && g.DestEmployee == notGroup.DestEmployee &&
                                                                                 g.DestGroup == notGroup.DestGroup && g.SendEmail == notGroup.SendEmail);

                        if (existingGrouping != null)
                        {
                            existingGrouping.Events.AddRange(notGroup.Events);
                        }
                        else
                        {
                            groupingsList.Add(notGroup);
                        }
                    }
                }
            }

            // Sending happens after the recipient connection is closed; CreateBodyString opens its
            // own.
            SendNotifications(groupingsList);
        }

        private void ProcessDelayedNotifications(List<WcfEventLog> delayedNotifications)
        {
            lock (mLockObject)
            {
                foreach (var evt in delayedNotifications)
                {
                    if (evt.Action == LogActions.StatusChanged)
                    {
                        var evtsToSendNow = new List<WcfEventLog>();
                        // ToList copies the matches so they can be removed from the list inside
                        // the loop.
                        foreach (var e in mDelayedStatusEvents.Where(e => e.DeviceID == evt.DeviceID).ToList())
                        {
                            evtsToSendNow.Add(e);
                            mDelayedStatusEvents.Remove(e);
                        }

                        if (evtsToSendNow.Count > 0)
                        {
                            GroupByNotification(evtsToSendNow);
                        }
                    }
                    else if (evt.Action == LogActions.DisplayDisconnected)
                    {
                        // A disconnect that finds an earlier queued connect for the same tool and
                        // status cancels both, so neither is notified.
                        var q = from x in mDelayedStatusEvents
                            where x.Action == LogActions.DisplayConnected && x.ToolId == evt.ToolId && x.DataIDIs == evt.DataIDIs
                            select x;

                        var g = q.FirstOrDefault();
                        if (g != null)
                        {
                            //the tool was put back
                            mDelayedStatusEvents.Remove(g);
                        }
                        else
                        {
                            //send the event to our queue to wait to see if the tool gets put back
                            mDelayedStatusEvents.Add(evt);
                        }
                    }
                    else if (evt.Action == LogActions.DisplayConnected)
                    {
                        // Mirror of the disconnect case: a queued disconnect for the same tool and
                        // status cancels this connect.
                        var q = from x in mDelayedStatusEvents
                            where x.Action == LogActions.DisplayDisconnected && x.ToolId == evt.ToolId && x.DataIDIs == evt.DataIDIs
                            select x;

                        var g = q.FirstOrDefault();
                        if (g != null)
                        {
                            //tool put back so remove the original event as well.
                            mDelayedStatusEvents.Remove(g);
                        }
                        else
                        {
                            //send the event to our queue to wait to see if the tool gets put back
                            mDelayedStatusEvents.Add(evt);
                        }
                    }
                }
            }
        }

        private void SendNotifications(List<NotificationGroupings> groupings)
        {
            foreach (var notGroup in groupings)
            {
                var body = CreateBodyString(notGroup);
                var addresses = GetEmailAddresses(notGroup.ContactInfos);
                // Email groupings get the notification subject; text-message groupings are sent
                // with an empty subject.
                if (notGroup.SendEmail)
                {
                    mEmailSupport.SendEmail(GUIStrings.ToolControlSystemNotification, body, addresses);
                }
                else
                {
                    mEmailSupport.SendEmail(string.Empty, body, addresses);
                }
            }
        }

        private string[] GetEmailAddresses(List<ToolControlDatabase.Update.NotificationOut> contactInfos)
        {
            var addresses = new List<string>();
            foreach (var info in contactInfos)
            {
                // Contacts without the email flag are reached through a carrier gateway, addressed
                // as phone number, "@" and the domain.
                if (!info.SendEmail)
                {
                    string domain;
                    switch (info.Carrier)
                    {
                        // Carrier codes 1 to 4 each map to a gateway domain; any other code yields
                        // an empty domain.
                        case 1:

                            domain = "txt.att.net";
                            break;
                        case 2:
                            domain = "vtext.com";
                            break;
                        case 3:
                            domain = "messaging.sprintpcs.com";
                            break;
                        case 4:
                            domain = "tmomail.net";
                            break;
                        default:
                            domain = string.Empty;
                            break;
                    }

                    // A contact with an unknown carrier gets no address and is left out without
                    // notice.
                    if (!string.IsNullOrEmpty(domain))
                    {
                        addresses.Add(info.CellPhone + "@" + domain);
                    }
                }
                else
                {
                    addresses.Add(info.EmailAddress);
                }
            }

            return addresses.ToArray();
        }

        private string CreateBodyString(NotificationGroupings group)
        {
            var body = new StringBuilder();
            using (var conn = ToolControlDatabase.DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();
                var toolGetter = new ToolControlDatabase.Getters.WcfMasterToolGetter(conn, mInfo.UserDefinedFieldCache);
                var locGetter = new ToolControlDatabase.Getters.WcfLocationGetter(conn);
                var empGetter = new ToolControlDatabase.Getters.WcfEmployeeGetter(conn);
                var statusTypeGetter = new ToolControlDatabase.Getters.WcfStatusTypeGetter(conn);

                // Text messages with several events get a one-line summary instead of per-event
                // lines.
                if (!group.SendEmail && group.Events.Count > 1)
                {
                    // For example, four events at one location give its display name, the events
                    // label and 4.
                    return string.Format("{0}: {1} {2}", locGetter.GetByPrimaryKey(group.SourceId).DisplayName, GUIStrings.TextEvents, group.Events.Count);
                }

                foreach (var evt in group.Events)
                {
                    // The employee is optional, but tool id, location source and status must have
                    // values or .Value throws.
                    var emp = !evt.EmployeeId.HasValue ? string.Empty : empGetter.GetByPrimaryKey(evt.EmployeeId.Value).DisplayName;
                    var tool = toolGetter.GetByToolId(evt.ToolId.Value);
                    // For example, a 25-character part number keeps its first 20 characters;
                    // shorter ones are used whole.
                    var pn = tool.PartNumber.Length > PART_NUMBER_LENGTH_MAX ? tool.PartNumber.Substring(0, PART_NUMBER_LENGTH_MAX) : tool.PartNumber;
                    var tl = tool.Description.Length > TOOL_NAME_LENGTH_MAX ? tool.Description.Substring(0, TOOL_NAME_LENGTH_MAX) : tool.Description;
                    // The action enum is turned into text for the current UI culture through its
                    // type converter.
                    var action = TypeDescriptor.GetConverter(typeof(LogActions)).ConvertToString(null, CultureInfo.CurrentUICulture, evt.Action);
                    var loc = locGetter.GetByPrimaryKey(evt.LocationSourceID.Value).DisplayName;
                    var status = statusTypeGetter.GetByPrimaryKey(evt.DataIDIs.Value).DisplayName;

                    // Entries are separated by a newline, with none before the first.
                    if (body.Length > 0)
                    {
                        body.Append("\n");
                    }

                    body.Append(
                        $"  {action} {emp}. {GUIStrings.Tool}-{pn}/{tl}. {GUIStrings.Device}-{loc}. {GUIStrings.Status}-{status}");
                }
            }

            return body.ToString();
        }

        public void Dispose()
        {
            // This is the EmailManager instance of the service info, so it is disposed for every
            // holder of that reference.
            mEmailSupport.Dispose();
        }
    }

    /// <summary>
    /// One message to one recipient key: the events it reports and the contact rows its addresses
    /// are built from.
    /// </summary>
    public class NotificationGroupings
    {
        public int SourceId;
        public int? DestEmployee;
        public int? DestGroup;
        public bool SendEmail;
        public List<WcfEventLog> Events;
        public List<ToolControlDatabase.Update.NotificationOut> ContactInfos;
    }
}
