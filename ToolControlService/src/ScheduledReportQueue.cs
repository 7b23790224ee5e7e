/*
 * Finds scheduled reports that are due, builds each one and emails it to its recipients. Refresh
 * is run by a one-shot timer and by schedule-updated events. Under a lock, it reads every
 * schedule, queues those due within the next 90 seconds, and rearms the timer for the earliest
 * following time. Queuing asks a Throttler to run ProcessReportQueue. That method drains the
 * queue, exporting each report to a file and mailing it. mLastReportSendTime is carried between
 * refreshes, so each search starts after the latest time already queued.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Timers;
using GrapeCityInterface;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlOperations.FileTransfer;
using ToolControlReports;
using ToolControlReports.Nodes;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
    public class ScheduledReportQueue : IDisposable
    {
        #region PrivateVariables

        /// <summary>
        /// Supplies the connection string, the event aggregator and the email manager used
        /// throughout.
        /// </summary>
        private readonly IServiceInfo mInfo;

        /// <summary>
        /// Filled by CheckForPendingReports and drained by ProcessReportQueue on different threads;
        /// touched only while holding mReportQueueLockObject.
        /// </summary>
        private readonly Queue<WcfScheduledReport> mReportQueue;
        private readonly object mReportQueueLockObject = new object();

        /// <summary>
        /// Serializes Refresh, which can be entered at once from the timer callback and from
        /// thread-pool work items queued by update events.
        /// </summary>
        private readonly object mRefreshLockObject = new object();

        /// <summary>
        /// Latest scheduled time already queued; next-time searches never start before it, so an
        /// occurrence that was queued is not queued again.
        /// </summary>
        private DateTime mLastReportSendTime;
        /// <summary>
        /// Time the timer is armed for, which is 10 seconds before the next scheduled occurrence;
        /// null when no schedules exist.
        /// </summary>
        private DateTime? mScheduledReportTime;
        private OneShotTimer mTimer;
        private Throttler mReportFlushThrottler;

        #endregion

        #region Constructor

        public ScheduledReportQueue(IServiceInfo serviceInfo)
        {
            Log.Write("SchdRpt: Initializing scheduled reporting queue.");

            // note that DatabaseUpdaters are NOT thread-safe, but any created within ScheduledReportQueue are 
            //      safe because ScheduleReportQueue itself is made thread-safe.

            // backing info
            mInfo = serviceInfo;

            // init queue
            mReportQueue = new Queue<WcfScheduledReport>();
            // Starting at construction time means the first refresh only looks for occurrences
            // from service start onward.
            mLastReportSendTime = DateTime.UtcNow;

            // init timer
            mTimer = new OneShotTimer(() =>
            {
                Log.Write("SchdRpt: Timer expired");
                Refresh(null);
            }, 1000);

            // Flushes go through the throttler rather than calling ProcessReportQueue directly.
            mReportFlushThrottler = new Throttler(ProcessReportQueue, 10);

            // Register event
            mInfo.ServiceEventAggregator.GetEvent<ServiceEvents.ScheduledReportUpdatedEvent>()
                .Subscribe(OnScheduledReportUpdated, true);

            Log.Write("SchdRpt: Initialization of scheduled reporting queue complete.");
        }

        #endregion
        
        #region Event Response

        /// <summary>
        /// The id is only logged; any update triggers a full re-read of all schedules.
        /// </summary>
        public void OnScheduledReportUpdated(int id)
        {
            Log.Write($"SchdRpt: Update received {id}");
            // Refresh takes a lock and reads the database, so it runs on the thread pool rather
            // than on the publishing thread; a save publishes this inside its transaction, so the
            // refresh waits for that to end and reads the saved schedule.
            var transaction = System.Transactions.Transaction.Current;
            // TransactionCompleted fires on commit and on rollback, so a refresh is queued either
            // way.
            if (transaction != null)
                transaction.TransactionCompleted += (s, e) => ThreadPool.QueueUserWorkItem(Refresh);
            else
                ThreadPool.QueueUserWorkItem(Refresh);
        }
 
        #endregion

        #region PrivateMethods

        /// <summary>
        /// Signature matches WaitCallback so it can be queued on the thread pool; threadContext is
        /// ignored.
        /// </summary>
        private void Refresh(object threadContext)
        {
            Log.Write("SchdRpt: Waiting for refresh lock");
            lock (mRefreshLockObject)
            {
                Log.Write("SchdRpt: Refresh Lock taken");
                // Stays true if the delegate throws, so the fallback below rearms the timer after
                // a failure.
                var timerShouldBeRunning = true;

                ExceptionHelper.ExceptionEventLogHandler(
                    ConditionLocations.ScheduledReportRefresh,
                    mInfo.ServiceEventAggregator,
                    () =>
                {
                    // Searches from the earlier of the pending target and now. Example: target
                    // 09:59:50 and the timer fires at 09:59:50.3, so the search starts at
                    // 09:59:50. If an update arrives while the target is an hour away, the search
                    // starts at now.
                    var scheduleStartTime = mScheduledReportTime.HasValue
                        ? (mScheduledReportTime.Value > DateTime.UtcNow ? DateTime.UtcNow : mScheduledReportTime.Value)
                        : DateTime.UtcNow;
                    var newTime = CheckForPendingReports(scheduleStartTime);
                    if (newTime.HasValue)
                    {
                        // A somewhat hackish but sufficient fix:
                        // Decrement by 10 seconds to account for processing delay during report generation.
                        //
                        // Oddly, GetNextScheduledTime() sets time to exact match query-datetime,
                        // not datetime or newer
                        // e.g. if you are scheduling for 10:00:00, and time is currently 09:59:59.400
                        //      GetNextScheduledTime() will return 9:59:59.400 instead of 10:00:00
                        //      when running the internal Enum logic for weekly scheduling 
                        mScheduledReportTime = newTime - TimeSpan.FromSeconds(10);
                        // Timer intervals are int milliseconds, so long waits clamp to
                        // int.MaxValue (about 24.8 days). Example: now 09:00:00 and next
                        // occurrence 10:00:00 give target 09:59:50, which is 3,590,000 ms.
                        var millis =
                            (int)Math.Min(int.MaxValue, (mScheduledReportTime.Value - DateTime.UtcNow).TotalMilliseconds);
                        // If the target is already past, for example when an occurrence is under
                        // 10 seconds away, the timer retries in one second.
                        if (millis <= 0)
                            millis = 1000;
                        Log.Write($"SchdRpt: Timer set for {millis} millisecs ... target time = {mScheduledReportTime.Value} (UTC)");
                        mTimer.Start(millis);
                    }
                    else
                    {
                        Log.Write("SchdRpt: No reports to schedule");
                        mScheduledReportTime = null;
                        timerShouldBeRunning = false;
                    }
                });

                // We expect timer to be running, but it has screwd up much before this. Lets restart the monster.
                if (!mTimer?.Enabled == true && timerShouldBeRunning)
                {
                    mTimer.Start(300000);
                    Log.Write($"SchdRpt: Something went wrong. Try again in {mTimer.Interval} ms");
                }
            }
            Log.Write("SchdRpt: Finished refresh");
        }

        /// <summary>
        /// Returns null when no schedules exist. Otherwise it returns the earliest next occurrence
        /// across all schedules, after queuing those that fall inside the 90-second window.
        /// </summary>
        private DateTime? CheckForPendingReports(DateTime scheduledTimeUtc)
        {
            List<WcfScheduledReport> scheduledReports;
            using (var dbConn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                dbConn.Open();
                scheduledReports = new WcfScheduledReportGetter(dbConn, null, null).GetAll();
            }
            if (scheduledReports.Count == 0)
                return null;


            // Example: last queued 10:00:00 and scheduledTimeUtc 09:59:50, so the search starts at
            // 10:00:00 and that occurrence is not found again.
            var reportStartTime = mLastReportSendTime > scheduledTimeUtc ? mLastReportSendTime : scheduledTimeUtc;

            // We need to make sure that scheduled report times are reasonably close to each other.
            // Otherwise a silly report can end up taking an enormous amount of time loading due to caching.
            var endTimeForClusteredReportScheduling = DateTime.UtcNow.AddSeconds(90);
            // Stays MaxValue only if every schedule returns MaxValue; Refresh then clamps the wait
            // to int.MaxValue milliseconds.
            var nextNewTime = DateTime.MaxValue;
            var addedToQueue = false;
            foreach (var scheduledReport in scheduledReports)
            {
                var newTime = scheduledReport.GetNextScheduledTime(reportStartTime);
                // Occurrences within 90 seconds of now are queued together in this pass instead of
                // each getting its own timer cycle.
                if (newTime < endTimeForClusteredReportScheduling)
                {
                    // Moves the shared search floor forward to the newest queued occurrence.
                    if (mLastReportSendTime < newTime)
                        mLastReportSendTime = newTime;

                    lock (mReportQueueLockObject)
                    {
                        addedToQueue = true;
                        mReportQueue.Enqueue(scheduledReport);
                        Log.Write($"SchdRpt: Queue size increased to {mReportQueue.Count}");
                    }

                    // Recomputes from the window end so the schedule's following occurrence, not
                    // the one just queued, competes for the timer. Example: a daily 10:00 report
                    // queued with the window ending 10:01:20 yields 10:00 the next day.
                    newTime = scheduledReport.GetNextScheduledTime(endTimeForClusteredReportScheduling);
                }

                if (nextNewTime > newTime)
                    nextNewTime = newTime;

            }

            if (addedToQueue)
            {
                // The flush request runs on a separate task, off the thread holding the refresh
                // lock.
                Task.Run(() =>
                {
                    mReportFlushThrottler?.RequestAction(false);
                });
            }
            
            return nextNewTime;
        }

        /// <summary>
        /// Loops until a dequeue finds the queue empty. Each report runs in its own
        /// ExceptionEventLogHandler call, and reports queued during the loop are picked up too.
        /// </summary>
        private void ProcessReportQueue()
        {
            Log.Write("SchdRpt: Starting to process report queue");
            var keepLooping = true;
            while (keepLooping)
            {
                ExceptionHelper.ExceptionEventLogHandler(
                    ConditionLocations.ScheduledReportCreateAndMail,
                    mInfo.ServiceEventAggregator,
                    () =>
                    {
                        WcfScheduledReport scheduledReport;

                        // The lock covers only the dequeue, so report generation never blocks
                        // CheckForPendingReports from enqueuing.
                        lock (mReportQueueLockObject)
                        {
                            if (mReportQueue.Count > 0)
                            {
                                scheduledReport = mReportQueue.Dequeue();
                                Log.Write($"SchdRpt: Queue size decreased to {mReportQueue.Count}");
                            }
                            else
                            {
                                scheduledReport = null;
                                keepLooping = false;
                            }
                        }

                        if (scheduledReport != null)
                        {
                            Log.Write("Scheduling report " + scheduledReport.LogInfo());
                            // Culture is set on the worker thread before building, so formatting
                            // follows each report's DateTimeFormat and Language. It remains set on
                            // the thread afterward.
                            System.Threading.Thread.CurrentThread.CurrentCulture =
                                new System.Globalization.CultureInfo(scheduledReport.DateTimeFormat);
                            System.Threading.Thread.CurrentThread.CurrentUICulture =
                                new System.Globalization.CultureInfo(scheduledReport.Language.ToCultureString());
                            CreateScheduledReportFile(scheduledReport);
                        }
                    });
            }
            Log.Write("SchdRpt: finished processing report queue");
        }

        /// <summary>
        /// Looks up recipients, loads the report definition and location, builds and exports the
        /// report to a file, then emails it. On failure it sends an error email and rethrows.
        /// </summary>
        private void CreateScheduledReportFile(WcfScheduledReport scheduledReport)
        {
            ReportTypes reportType;
            WcfLocation location;
            string reportXmlString;
            int reportIdentifier;
            // Recipients are resolved first; with none, nothing is built and only an event-log
            // entry records it.
            string[] emailAddresses = GetEmailAddresses(scheduledReport);
            if (emailAddresses.Length == 0)
            {
                Log.Write(Log.Type.EventLog,
                    "SchdRpt: No recipients for scheduled report: " + scheduledReport.LogInfo());
                return;
            }

            try
            {
                using (var dbConn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    dbConn.Open();
                    // A standard report is identified by its enum value alone. Otherwise
                    // ReportCustomId is read with .Value, so one of the two ids must be set; the
                    // custom report supplies its type, XML data and id.
                    if (scheduledReport.ReportStandardId != null)
                    {
                        reportType = scheduledReport.ReportStandardId.Value;
                        reportXmlString = null;
                        reportIdentifier = (int) scheduledReport.ReportStandardId.Value;
                    }
                    else
                    {
                        var wcfReport =
                            new WcfReportGetter(dbConn, null, null).GetByPrimaryKey(scheduledReport.ReportCustomId.Value);
                        reportType = wcfReport.ReportType;
                        reportXmlString = wcfReport.Data;
                        reportIdentifier = wcfReport.Id;
                    }

                    location = new WcfLocationGetter(dbConn, null, null).GetByPrimaryKey(scheduledReport.LocationId);
                }

                var reportRequestData = new WcfReportRequestData(reportType, mInfo.DbConnectionString,
                    scheduledReport.DateTimeFormat,
                    scheduledReport.TimeZoneId, scheduledReport.LocationId, reportXmlString, reportIdentifier, false);
                // Report nodes exist only for custom reports, deserialized from their stored XML.
                var reportNodes = scheduledReport.ReportCustomId != null
                    ? AbstractReport.DataContractDeserializeReportNodes(reportRequestData.ReportXmlString)
                    : null;
                var report = ReportFactory.CreateReport(reportRequestData, reportNodes);
                var reportHeaders = report.GetReportHeaders(false, false, out string writeError);
                var reportData = report.GetReportData(reportHeaders, reportRequestData);
                var dateTimeFormat = new System.Globalization.CultureInfo(scheduledReport.DateTimeFormat);
                // Headers marked NotForDisplay are dropped. All pages are rendered for every
                // attachment type except HTML.
                var standardSectionReport = ReportFactory.CreateStandardSectionReport(
                    report, reportHeaders.Where(x => x.NotForDisplay == false).ToList(),
                    reportData, dateTimeFormat, TimeZoneInfo.FindSystemTimeZoneById(scheduledReport.TimeZoneId),
                    location, reportAllPages: scheduledReport.AttachmentType != ReportAttachmentTypes.HTML);

                // Identifier plus local-time ticks, e.g. report 12 gives "12-<ticks>".
                // ExportReport adds the extension afterward.
                var fileName = $"{reportIdentifier}-{DateTime.Now.Ticks}";
                var fileLocator = new FileTypesLocator(new WcfFileTransferRequest
                    {
                        Type = FileTypes.ScheduledReports, FileName = fileName
                    }, null, false
                );
                var path = Path.Combine(fileLocator.Directory, fileName);

                if (!Directory.Exists(fileLocator.Directory))
                    Directory.CreateDirectory(fileLocator.Directory);

                // ExportReport returns the extension it used, so path only names the real file
                // after the append.
                var extension = ReportFactory.ExportReport(standardSectionReport, scheduledReport.AttachmentType, path, true, false);
                path = path + extension;

                // MIMEHTML sends the exported file's text as the body as well as attaching the
                // file; other types use the description as body.
                if (scheduledReport.AttachmentType == ReportAttachmentTypes.MIMEHTML)
                    mInfo.EmailManager.SendEmail(scheduledReport.Description, ReadAttachment(path), emailAddresses,
                        path, true, true);
                else
                    mInfo.EmailManager.SendEmail(scheduledReport.Description, scheduledReport.Description,
                        emailAddresses,
                        path, true, false);
            }
            catch (ToolControlException ex)
            {
                // A failure while sending the error email is logged and swallowed, so the original
                // ToolControlException is still rethrown unchanged.
                try
                {
                    var emailBody = ex.Message ?? $"{GUIStrings.ScheduleReport}: {GUIStrings.ErrorAtService}";
                    Log.Write(emailBody);
                    mInfo.EmailManager.SendEmail(scheduledReport.Description, emailBody, emailAddresses);
                }
                catch (Exception emailException)
                {
                    Log.Write(emailException);
                    // Do not Rethrow this exception
                }

                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions are rethrown as a ToolControlException tagged ReportError,
                // carrying only the original message text.
                var thrownEx = new ToolControlException(
                    new ConditionInfo(ConditionCodes.Exception, ConditionLocations.ReportError, ex.Message),
                    null);
                try
                {
                    this.mInfo.EmailManager.SendEmail(scheduledReport.Description, thrownEx.Message,
                        emailAddresses);
                }
                catch (Exception emailException)
                {
                    Log.Write(emailException);
                    // Do not Rethrow this exception
                }

                throw thrownEx;
            }
        }

        /// <summary>
        /// An employee destination takes priority over a group; with neither set the list is empty.
        /// Null or whitespace addresses are removed.
        /// </summary>
        private string[] GetEmailAddresses(WcfScheduledReport report)
        {
            List<string> emails = new List<string>();
            using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();
                if (report.DestEmployeeId != null)
                {
                    var employeeDb = new EmployeeDb(conn, true);
                    var employee = employeeDb.GetById(report.DestEmployeeId.Value);
                    emails.Add(employee.Email);
                }
                else if (report.DestGroupId != null)
                {
                    emails = new EmployeesGroupsDb(conn).GetEmployeeEmailsForGroup(report.DestGroupId.Value);
                }
            }

            return emails.Where(a => !string.IsNullOrWhiteSpace(a)).ToArray();
        }

        /// <summary>
        /// Returns an empty string for a missing file. Each line is indented by two spaces and ends
        /// with "\n", whatever the file's original line endings were.
        /// </summary>
        private string ReadAttachment(string attachmentPath)
        {
            if (!File.Exists(attachmentPath))
                return string.Empty;

            var htmlStringBuilder = new StringBuilder();
            using (var file = new StreamReader(attachmentPath))
            {
                string line;
                while ((line = file.ReadLine()) != null)
                {
                    htmlStringBuilder.Append("  ");
                    htmlStringBuilder.Append(line);
                    htmlStringBuilder.Append("\n");
                }
            }

            return htmlStringBuilder.ToString();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Unsubscribing is needed because the subscription was made with a strong reference.
        /// Nulling the timer and throttler makes the later null-conditional checks skip them.
        /// </summary>
        public void Dispose()
        {
            mInfo.ServiceEventAggregator.GetEvent<ServiceEvents.ScheduledReportUpdatedEvent>()
                .Unsubscribe(OnScheduledReportUpdated);
            mTimer?.Dispose();
            mTimer = null;
            mReportFlushThrottler?.Dispose();
            mReportFlushThrottler = null;
        }

        #endregion
    }
}
