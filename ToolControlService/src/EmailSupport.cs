/*
 * Queues outgoing mail and sends it from a background flush loop through a single SmtpClient,
 * retrying after server outages. Senders append an EmailPayload to a list under the list's own
 * lock and ask a Throttler to run the flush. The flush peeks at the head, sends it, and removes it
 * only after success or after a failure that will not be retried. A transient SMTP failure leaves
 * the head in place and starts a 90-second one-shot timer; while it runs, flush requests are
 * ignored and the queue is capped by dropping the oldest mail. SMTP settings are read from the
 * database at construction and later arrive through an aggregator event; they are stored under the
 * queue lock and applied by the flush loop through a reload flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using Common;
using Common.Misc;
using Common.Timers;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlOperations;
using ToolControlOperations.EventLog.DbChange;
using ToolControlReports;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
    public class EmailSupport : IDisposable, IEmailSupport
    {
        #region Constants

        /// <summary>
        /// 90,000 ms, i.e. 90 seconds of waiting after a retryable send failure before the flusher
        /// is asked to try again.
        /// </summary>
        private const Int32 SMTP_FAILURE_TIMER_DURATION_MS = 90 * 1000;
        /// <summary>
        /// This limit applies only while the failure timer is enabled; otherwise the queue has no
        /// cap.
        /// </summary>
        private const Int32 EMAIL_QUEUE_MAX_SIZE           = 500;

        #endregion

        #region Private/Protected Attributes

        /// <summary>
        /// Source of the connection string and of the event aggregator used for settings updates
        /// and error reports.
        /// </summary>
        private readonly IServiceInfo mInfo;

        /// <summary>
        /// Runs the flush action built in the constructor; nulled in Dispose.
        /// </summary>
        private Throttler mEmailFlusherThrottler;

        /// <summary>
        /// Sender address and name applied by LoadSmtpParams; if either is null, a fixed no-reply
        /// sender is used.
        /// </summary>
        private String           mSmtpFromAddress;
        private String           mSmtpFromName;
        /// <summary>
        /// Last non-null encrypted password; an update carrying a null password keeps this one.
        /// </summary>
        private String           mSmtpEncryptedPassword;
        /// <summary>
        /// Created on the first retryable failure and restarted for each later one; while it is
        /// enabled, flushes are skipped.
        /// </summary>
        private OneShotTimer     mSMTPFailureTimer;
        /// <summary>
        /// A single client is reused for every send; its host, port, SSL setting and credentials
        /// change only in LoadSmtpParams.
        /// </summary>
        private SmtpClient       mSmtp = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.Network, UseDefaultCredentials = false };
        /// <summary>
        /// Latest settings received from the constructor or the update event; written under the
        /// queue lock and not applied until LoadSmtpParams runs.
        /// </summary>
        private (SmtpParameters SmtpParams, String SmtpEncryptedPassword) mSmtpParamsUpdate;
        private volatile Boolean mReloadSmtpParams; // Semaphore/event to notify consumer thread that a new set of SMTP params needs to be loaded

        /// <summary>
        /// FIFO of pending mail; it is also the lock object that guards mSmtpParamsUpdate and the
        /// reload.
        /// </summary>
        private readonly List<EmailPayload> mEmailQueue = new List<EmailPayload>();
        /// <summary>
        /// Counters that are printed at each log rollover.
        /// </summary>
        private readonly EmailStats         mStats      = new EmailStats();

        #endregion

        /// <summary>
        /// Reads the SMTP settings from the database, applies them at once, subscribes for updates
        /// and builds the flusher; database errors here are not caught and reach the caller.
        /// </summary>
        public EmailSupport(IServiceInfo serviceInfo)
        {
            Log.Write("Initializing...");
            Log.LogRolloverEvent += OnLogRolloverEvent;

            //------------------------------------------------
            // Smtp Initialization
            mInfo = serviceInfo;

            // Load smtp params:
            // -----------------
            var  smtpParams = new SmtpParameters();
            var  smtpEncryptedPassword = "";

            using(var dbConn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                dbConn.Open();
                var paramDb = new ServiceParametersDb(dbConn);

                // Host name, port and SSL flag all come from this one parameter row, as its text,
                // long and boolean values.
                var smtpHostConfig    = paramDb.Get(ParameterNamesService.SmtpHostName); // name of the host address

                smtpParams.HostName = smtpHostConfig.ValueText;

                if(smtpHostConfig.ValueLong != null)
                {
                    // Without a stored port, HostPort keeps the initial value of the new
                    // SmtpParameters.
                    smtpParams.HostPort = smtpHostConfig.ValueLong.Value;
                }
                else if(smtpParams.Enable)
                {
                    Log.Write(Log.Type.AppError, "NULL SMTP port");
                }

                // A missing SSL flag means no SSL.
                smtpParams.UseSsl = smtpHostConfig.ValueBoolean ?? false;
                smtpParams.FromName = paramDb.Get(ParameterNamesService.SmtpFromName).ValueText;
                smtpParams.FromAddress = paramDb.Get(ParameterNamesService.SmtpFromAddress).ValueText;
                smtpParams.UserName = paramDb.Get(ParameterNamesService.SmtpUserName).ValueText;

                smtpEncryptedPassword = paramDb.Get(ParameterNamesService.SmtpPassword).ValueText; // encrypted password
            }

            // Set initial SMTP params
            OnSmtpParametersUpdated((smtpParams, smtpEncryptedPassword));
            // Reads the tuple just stored by OnSmtpParametersUpdated and clears the reload flag it
            // set, so the client is configured before the first flush.
            LoadSmtpParams(); // load smtp params for use by SmtpClient (mSmtp)

            // Subscribe for future updated Smtp configuration
            mInfo.ServiceEventAggregator.GetEvent<ServiceEvents.SmtpParametersUpdatedEvent>()
                 .Subscribe(OnSmtpParametersUpdated);

            // Initialize the email flusher throttler
            mEmailFlusherThrottler = new Throttler(() =>
            {
                try
                {
                    Log.Write("Email action started");

                    // While the failure timer runs, requests coming from new sends are turned
                    // away; the timer's handler requests the flush again when it fires.
                    if(mSMTPFailureTimer?.Enabled ?? false)
                    {
                        Log.Write("Ignoring email flush request due to enabled failure timer");
                        return;
                    }

                    FlushEmailQueue();

                    // Mail can remain queued here, for example after a retryable failure made the
                    // flush return early, so another run is requested; while the failure timer is
                    // enabled, that run stops at the check above.
                    if(mEmailQueue.Count > 0)
                    {
                        Log.Write("Email queue not empty ... kick the flusher");
                        mEmailFlusherThrottler.RequestAction(false);
                    }

                    Log.Write("Email action complete");
                }
                catch(Exception e)
                {
                    Log.Write(e);
                }

            }, 10);

            Log.Write("Complete");
        }

        /// <summary>
        /// Writes the current settings, counters and queue length on each log rollover; only the
        /// count is taken under the queue lock.
        /// </summary>
        private void OnLogRolloverEvent()
        {
            int queueCount;

            lock(mEmailQueue)
            {
                queueCount = mEmailQueue.Count;
            }

            Log.Write($"\r\n{nameof(EmailSupport)} Status:\r\n\r\n{nameof(SmtpParameters)}:\r\n{mSmtpParamsUpdate.SmtpParams?.LogInfo()}\r\n\r\n{nameof(EmailStats)}:\r\n{mStats.LogInfo()}\r\n\r\nCurrent Queue Count = {queueCount}\r\n");
        }

        #region Smtp Params
        /// <summary>
        /// Copies mSmtpParamsUpdate into the sender fields and the SmtpClient; on the flush path
        /// the caller holds the queue lock. An exception is logged and leaves in place whatever was
        /// set before it.
        /// </summary>
        private void LoadSmtpParams()
        {
            try
            {
                Log.Write("Loading smtp params: " + mSmtpParamsUpdate.SmtpParams.LogInfo());

                // Clearing the flag first, while the caller holds the lock, means an update that
                // arrives afterwards sets it again and is picked up on the next pass of the flush
                // loop.
                mReloadSmtpParams = false;

                var smtpParams     = mSmtpParamsUpdate.SmtpParams;
                var smtpEncryptedPw = mSmtpParamsUpdate.SmtpEncryptedPassword;

                // Set the smtp password if it has been specified (null means stay with the same password)
                if(smtpEncryptedPw != null)
                {
                    mSmtpEncryptedPassword = smtpEncryptedPw;
                }

                mSmtpFromAddress = smtpParams.FromAddress;
                mSmtpFromName    = smtpParams.FromName;

                // An empty host leaves the client's host, port, SSL setting and credentials as
                // they were; if no host has ever been set, sends are skipped with an error log.
                if(!string.IsNullOrEmpty(smtpParams.HostName))
                {
                    mSmtp.Host = smtpParams.HostName;
                    mSmtp.Port = smtpParams.HostPort;
                    mSmtp.EnableSsl = smtpParams.UseSsl;
                    try
                    {
                        // MaxIdleTime is in milliseconds, so pooled connections to the server are
                        // closed almost as soon as they go idle instead of being kept between
                        // sends.
                        mSmtp.ServicePoint.MaxIdleTime = 2;
                    }
                    catch(NotImplementedException)
                    {
                        // Mono's SmtpClient has no ServicePoint; it opens a connection per send.
                    }
                    // 300,000 ms, i.e. five minutes allowed per Send call.
                    mSmtp.Timeout = 300000;

                    // Credentials are set whenever a user name is configured, with or without
                    // SSL; without one, earlier Credentials are cleared.
                    if(!string.IsNullOrEmpty(smtpParams.UserName))
                    {
                        // If decryption fails, this empty string is still used as the password
                        // with the configured user name.
                        var decryptedSmtpPassword = string.Empty;

                        try
                        {
                            decryptedSmtpPassword = ServiceKeyManager.DecryptKey(mSmtpEncryptedPassword);
                        }
                        catch(Exception e)
                        {
                            Log.Write(Log.Type.AppError, $"Failed to decrypt STMP password: {e}");
                        }

                        // use username and password for SMTP authentication
                        mSmtp.UseDefaultCredentials = false;
                        mSmtp.Credentials = new NetworkCredential(smtpParams.UserName, decryptedSmtpPassword);
                    }
                    else
                    {
                        mSmtp.Credentials = null;
                    }
                }
            }
            catch(Exception e)
            {
                Log.Write(e);
            }
        }

        /// <summary>
        /// Stores the update instead of changing the SmtpClient here; the flush loop applies it
        /// under the same lock before its next send.
        /// </summary>
        private void OnSmtpParametersUpdated((SmtpParameters SmtpParams, String SmtpEncryptedPassword) update)
        {
            lock(mEmailQueue)
            {
                // Save updated params for the next send
                mSmtpParamsUpdate = update;

                // Mirror the 'threaded' smtp params load down in the OnFlushEmailQueue method
                mReloadSmtpParams = true;
            }

            // If the timer is currently set (indication of SMTP issues), reset it and start the process with the new parameters
            if(mSMTPFailureTimer?.Enabled ?? false)
            {
                // The timer is stopped and its handler called directly, so a retry with the new
                // settings is requested now instead of after the rest of the 90-second wait.
                mSMTPFailureTimer?.Stop();
                Log.Write("Stopping in process SMTP failure timer");
                OnSMTPFailureTimerElapsed();
            }
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Unsubscribes before tearing down the throttler, the timer and the client; exceptions
        /// from the client's Dispose are ignored.
        /// </summary>
        public void Dispose()
        {
            Log.Write("Disposing...");

            // Unsubscribe from events
            mInfo.ServiceEventAggregator.GetEvent<ServiceEvents.SmtpParametersUpdatedEvent>()
                 .Unsubscribe(OnSmtpParametersUpdated);

            Log.LogRolloverEvent -= OnLogRolloverEvent;

            mEmailFlusherThrottler?.Dispose();
            mEmailFlusherThrottler = null;

            if(mSMTPFailureTimer != null)
            {
                mSMTPFailureTimer?.Dispose();
                mSMTPFailureTimer = null;
            }

            if(mSmtp != null)
            {
                try
                {
                    mSmtp.Dispose();
                }
                catch(Exception)
                {}

                mSmtp = null;
            }
        }
        #endregion

        /// <summary>
        /// One instance is reused: Start is called on the same timer for every retryable failure.
        /// </summary>
        private void StartTheSMTPFailureTimer()
        {
            Log.Write($"Starting the SMTP Failure timer for {SMTP_FAILURE_TIMER_DURATION_MS} ms");

            if(mSMTPFailureTimer == null)
            {
                mSMTPFailureTimer = new OneShotTimer(OnSMTPFailureTimerElapsed, SMTP_FAILURE_TIMER_DURATION_MS);
            }

            mSMTPFailureTimer.Start();
        }

        /// <summary>
        /// Only requests a flush; the queued mail, including the one that failed, is sent by the
        /// throttled action.
        /// </summary>
        private void OnSMTPFailureTimerElapsed()
        {
            // Try sending email again
            Log.Write("SMTP Failure timer expired");
            mEmailFlusherThrottler.RequestAction(false);
        }

        #region Send Email

        public void SendEmail(String subject, String body, String[] emailAddresses)
        {
            SendEmail(subject, body, emailAddresses, null, false, false);
        }

        /// <summary>
        /// Wraps the single address, which may itself be a semicolon-separated list, into the array
        /// form.
        /// </summary>
        public void SendEmail(String subject, String body, String emailAddress)
        {
            String[] emailAddresses = { emailAddress };
            SendEmail(subject, body, emailAddresses, null, false, false);
        }

        /// <summary>
        /// Queues the payload and returns without sending. The attachment path is opened only at
        /// send time, and deleteAttachment removes the file once the mail leaves the queue.
        /// </summary>
        public void SendEmail(String subject, String body, String[] emailAddresses, String attachmentFileName, Boolean deleteAttachment, bool inline)
        {
            var emailData = new EmailPayload
            {
                Subject = subject,
                Body = body,
                EmailAddresses = emailAddresses,
                DeleteAttachment = deleteAttachment,
                AttachmentPath = attachmentFileName,
                AttachmentIsInline = inline
            };

            lock(mEmailQueue)
            {
                mEmailQueue.Add(emailData);
                mStats.SendRequests++;
                Log.Write($"Added {subject} to queue for {emailAddresses.Count()} addresses" + $" (Queued={mEmailQueue.Count};TotalRequests={mStats.SendRequests};TotalDropped={mStats.Dropped})");

                // If SMTP failures are being tolerated (i.e. timer is running), make sure to drop the oldest messages while over Max queue size
                UInt32 dropped = 0;

                // Worked example: with the timer running and 500 mails queued, one more request
                // makes 501, so index 0, the oldest, is removed and dropped becomes 1.
                while(mSMTPFailureTimer != null && mSMTPFailureTimer.Enabled && mEmailQueue.Count > EMAIL_QUEUE_MAX_SIZE)
                {
                    mEmailQueue.RemoveAt(0);
                    dropped++;
                }

                if(dropped > 0)
                {
                    mStats.Dropped += dropped;
                    Log.Write(Log.Type.AppError, $"{dropped} emails were dropped due to the queue size during a SMTP failure.");
                    // One error report is made per call, however many mails were dropped.
                    ReportError(GUIStrings.QueueOverflow);
                }
            }

            // kick off the email flusher action
            BaseThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
            {
                // The flush request is issued from a background task rather than on the caller's
                // thread.
                mEmailFlusherThrottler.RequestAction(false);
            });
        }
        #endregion

        #region Send Email from Queue

        /// <summary>
        /// Sends queued mail head first until the queue is empty, or returns early after a
        /// retryable failure. The head is removed only after its attempt is settled, so a retried
        /// mail keeps its place.
        /// </summary>
        private void FlushEmailQueue()
        {
            var keepFlushingQueue = true;

            Log.Write("Starting Queue Flush");

            // Continue until the queue is empty and there are no SMTP issues
            while(keepFlushingQueue)
            {
                // new set of SMTP params loaded
                if(mReloadSmtpParams)
                {
                    lock(mEmailQueue)
                    {
                        LoadSmtpParams();
                    }
                }

                EmailPayload emailData = null;
                var countDelivered = false;
                var bringDownMail  = false;

                try
                {
                    lock(mEmailQueue)
                    {
                        if(mEmailQueue.Count > 0)
                        {
                            Log.Write($"Sending from queue ({mEmailQueue.Count - 1} remaining)");
                            emailData = mEmailQueue[0]; // Don't remove yet ... wait until success
                        }
                        else // Queue is empty so quit the process and wait for another email request
                        {
                            Log.Write("Queue already emptied, exiting with no send");
                            keepFlushingQueue = false;
                            // break leaves the outer while loop directly, skipping the removal,
                            // the stats and the cleanup below.
                            break;
                        }
                    }

                    mStats.SendAttempts++;
                    // This also returns normally when the host is unset or no recipients remain,
                    // so those cases count as successful sends.
                    SendEmailToAddresses(emailData);
                    countDelivered = true;
                }
                catch(SmtpFailedRecipientsException recError)
                {
                    // Both recipient exceptions derive from SmtpException, the plural one from the
                    // singular, so these handlers must stay ahead of the SmtpException one.
                    // Rejected recipients are not retried, and the mail is removed and counted as
                    // failed.
                    Log.Write(Log.Type.AppError, $"Failed to send ({emailData?.Subject})\n{recError}");
                    ReportError("Failed Recipients", emailData?.Subject);
                    // Don't exit the processing loop
                }
                catch(SmtpFailedRecipientException recError)
                {
                    Log.Write(Log.Type.AppError, $"Failed to send ({emailData?.Subject})\n{recError}");
                    ReportError("Failed Recipient", emailData?.Subject);
                    // Don't exit the processing loop
                }
                catch(SmtpException smtpError) // Most likely a server error or failure
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Failed to send: " + emailData?.Subject);

                    try
                    {
                        if(smtpError.StatusCode == SmtpStatusCode.GeneralFailure)
                        {
                            sb.Append("SmtpException (GeneralFailure)");
                            var inner = smtpError.InnerException;

                            // Under GeneralFailure, a WebException or any inner exception other
                            // than OutOfMemoryException sets bringDownMail; the inner type only
                            // changes the logged detail.
                            if(inner is WebException webEx)
                            {
                                bringDownMail = true; // send back for a later retry
                                sb.Append(" : WebException");

                                if(webEx.InnerException != null)
                                {
                                    if(webEx.InnerException is SocketException socketEx)
                                    {
                                        sb.AppendLine($" : {nameof(SocketException)} ({socketEx.ErrorCode})");
                                        sb.AppendLine(socketEx.ToString());
                                    }
                                    else
                                    {
                                        sb.AppendLine();
                                        sb.AppendLine(webEx.ToString());
                                    }
                                }
                                else if(webEx.Status == WebExceptionStatus.NameResolutionFailure)
                                {
                                    sb.AppendLine(" (NameResolutionFailure)");
                                }
                            }
                            else if(inner is OutOfMemoryException)
                            {
                                sb.Append(" : OutOfMemoryException");
                                ReportError(GUIStrings.OutOfMemory, emailData?.Subject);
                                // Do not send back to the queue (ignore the email)
                            }
                            else // Some other generic failure
                            {
                                bringDownMail = true; // send back for a later retry
                                sb.AppendLine();
                                sb.AppendLine(smtpError.ToString());
                            }
                        }
                        else if(smtpError.StatusCode == SmtpStatusCode.MailboxBusy ||
                                smtpError.StatusCode == SmtpStatusCode.ServiceClosingTransmissionChannel ||
                                smtpError.StatusCode == SmtpStatusCode.ServiceNotAvailable)
                        {
                            // These three codes are treated as a temporary outage: the mail stays
                            // at the head and the failure timer starts.
                            sb.AppendLine($"{nameof(SmtpException)} ({smtpError.StatusCode}) ... temporary SMTP outage");
                            bringDownMail = true; // send back to the queue
                        }
                        else if(smtpError.StatusCode == SmtpStatusCode.ExceededStorageAllocation)
                        {
                            sb.AppendLine("SmtpException (ExceededStorageAllocation)");
                            sb.AppendLine(smtpError.ToString());
                            ReportError(GUIStrings.ExceedsSize, emailData?.Subject);
                            // Do not send back to the queue (ignore the email)
                        }
                        else // Some other SMTP exception reason (likely incorrect setup)
                        {
                            sb.AppendLine(smtpError.ToString());
                            ReportError(emailData?.Subject);
                            // Do not send back to the queue (ignore the email)
                        }
                    }
                    finally
                    {
                        // Logging in finally records the collected detail even if building it
                        // throws.
                        Log.Write(Log.Type.AppError, sb);
                    }
                }
                catch(Exception e) // Generic exception
                {
                    // Anything else, including an invalid recipient address rejected by
                    // MailAddress, drops the mail without a retry.
                    Log.Write(Log.Type.AppError, $"Failed to send {emailData?.Subject}\n{e}");
                    ReportError(emailData?.Subject);
                    // Do not send back to the queue (ignore the email)
                }

                // SMTP issues brought down the mail ... start timer to wait and try again
                if(bringDownMail)
                {
                    // Returning before the removal leaves the failed mail at the head for the
                    // retry; it also skips the attachment cleanup, so the file still exists for
                    // the next attempt.
                    Log.Write(Log.Type.AppWarning, $"Server error detected ... going to retry send in a little while (Sent={mStats.SuccessfulSends};SendAttempts={mStats.SendAttempts};Failed={mStats.Failed})");
                    StartTheSMTPFailureTimer();
                    return;
                }

                // Either success or no retry required
                if(countDelivered)
                {
                    mStats.SuccessfulSends++;
                    Log.Write($"Sent {emailData?.Subject} from queue for {emailData?.EmailAddresses?.Count()} addresses");
                }
                else
                {
                    // Failed counts every mail dropped after a failed attempt, whatever the
                    // reason.
                    mStats.Failed++;
                }

                lock(mEmailQueue)
                {
                    // Removes the head that was just sent or dropped; the loop ends once this
                    // leaves the queue empty.
                    mEmailQueue.RemoveAt(0);

                    if(mEmailQueue.Count == 0)
                    {
                        keepFlushingQueue = false;
                        Log.Write($"Queue Emptied - Updated Stats: (Sent={mStats.SuccessfulSends};SendAttempts={mStats.SendAttempts};Failed={mStats.Failed})");
                    }
                }

                // Cleanup attached file used
                try
                {
                    // Cleanup runs only for mail that has left the queue, and only when the
                    // payload asked for deletion.
                    if(emailData != null && emailData.DeleteAttachment && !string.IsNullOrEmpty(emailData.AttachmentPath))
                    {
                        if(File.Exists(emailData.AttachmentPath))
                        {
                            File.Delete(emailData.AttachmentPath);
                        }
                    }
                }
                catch(Exception e)
                {
                    Log.Write(Log.Type.AppError, $"Failed to delete {emailData.AttachmentPath}\n{e}");
                }
            }
        }

        /// <summary>
        /// Builds one plain-text message with every recipient on BCC and sends it synchronously
        /// through the shared client.
        /// </summary>
        private void SendEmailToAddresses(EmailPayload emailData)
        {
            if(!string.IsNullOrEmpty(mSmtp.Host))
            {
                MailAddress fromAddress;

                // Both sender fields are required; if either is missing, the fixed no-reply sender
                // is used.
                if(mSmtpFromAddress != null && mSmtpFromName != null)
                {
                    fromAddress = new MailAddress(mSmtpFromAddress, mSmtpFromName);
                }
                else
                {
                    fromAddress = new MailAddress("NOREPLY@NOREPLY.COM", "NO REPLY");
                }

                using(MailMessage m = new MailMessage
                {
                    Subject = emailData.Subject,
                    Body = emailData.Body,
                    From = fromAddress,
                    IsBodyHtml = false
                })
                {
                    // add the emails to the BCC list
                    foreach(var email in emailData.EmailAddresses.Where(a => !string.IsNullOrEmpty(a)))
                    {
                        // the email can be a semi-colon separated list of email addresses - 'cause that makes sense!?!?!
                        foreach(var singleEmail in email.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // An entry made of two addresses joined by a semicolon adds two BCC
                            // recipients; null or empty entries add none.
                            m.Bcc.Add(new MailAddress(singleEmail));
                        }
                    }

                    // Returning normally here means FlushEmailQueue counts the mail as sent and
                    // removes it.
                    if(m.Bcc.Count == 0)
                    {
                        Log.Write(Log.Type.AppWarning, $"Subject {emailData.Subject} has no recipients ... ignoring request");
                        return;
                    }

                    // Inline payloads, and paths whose file no longer exists, go out without any
                    // attachment; the body stays plain text either way.
                    if(!emailData.AttachmentIsInline && emailData.AttachmentPath != null && File.Exists(emailData.AttachmentPath))
                    {
                        // The Attachment is disposed right after Send, which releases the file
                        // before FlushEmailQueue may delete it.
                        using(Attachment a = new Attachment(emailData.AttachmentPath))
                        {
                            m.Attachments.Add(a);
                            mSmtp.Send(m);
                        }
                    }
                    else
                    {
                        mSmtp.Send(m);
                    }
                }
            }
            else
            {
                Log.Write(Log.Type.AppError, "SMTP server not specified");
            }
        }

        /// <summary>
        /// Publishes a system-error event whose text is the localized failure prefix, then info,
        /// then additionalInfo when given, each joined by a colon and a space.
        /// </summary>
        private void ReportError(String info, String additionalInfo = null)
        {
            var sb = new StringBuilder(GUIStrings.EmailFailed);
            sb.Append(": " + info);

            if(additionalInfo != null)
            {
                sb.Append(": " + additionalInfo);
            }

            mInfo.ServiceEventAggregator.GetEvent<ServiceEvents.ReportSystemErrorEvent>().Publish(
                EmailSupportLogBuilder.ReportError(sb.ToString()));
        }

        /// <summary>
        /// The counters are never reset. SendRequests and Dropped change under the queue lock; the
        /// others change on the flush path.
        /// </summary>
        private class EmailStats : ILoggable
        {
            public UInt32 SendRequests;
            public UInt32 Dropped;
            public UInt32 SuccessfulSends;
            public UInt32 SendAttempts;
            public UInt32 Failed;

            public String LogInfo()
            {
                var sb = new StringBuilder();

                sb.Append($"{nameof(SendRequests)} = {SendRequests}; ");
                sb.Append($"{nameof(Dropped)} = {Dropped}; ");
                sb.Append($"{nameof(SuccessfulSends)} = {SuccessfulSends}; ");
                sb.Append($"{nameof(SendAttempts)} = {SendAttempts}; ");
                sb.Append($"{nameof(Failed)} = {Failed}; ");

                return sb.ToString();
            }
        }
        #endregion
    }
}
