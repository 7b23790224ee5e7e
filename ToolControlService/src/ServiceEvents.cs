/*
 * Event types published on the service's event aggregator. Payloads are a scheduled-report id, an
 * event-log entry, and SMTP parameters paired with a key.
 */
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
    class ServiceEvents
    {
        /// <summary>
        /// The int payload is a scheduled report id; ScheduledReportQueue subscribes and refreshes
        /// its schedule on each publish.
        /// </summary>
        public class ScheduledReportUpdatedEvent : CompositePresentationEvent<int>
        {
        }

        public class ReportSystemErrorEvent : CompositePresentationEvent<WcfEventLog>
        {
        }

        public class SmtpParametersUpdatedEvent : CompositePresentationEvent<(SmtpParameters Parameters, string Key)>
        {
        }
    }

}
