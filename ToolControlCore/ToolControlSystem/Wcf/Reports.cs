using System;
using System.Data.Common;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf.Reports;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A customer-defined report: its kind and its XML definition.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfReport
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public ReportTypes ReportType { get; set; }
        [DataMember] public string Data { get; set; }
    }

    /// <summary>
    /// A report e-mailed on a schedule to an employee or a group. The schedule starts at
    /// FirstRunTime, a wall-clock time in the report's time zone, and repeats every RepeatEvery
    /// days, weeks or months.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfScheduledReport
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Description { get; set; }
        /// <summary>
        /// A standard report; when null, ReportCustomId names a customer-defined report.
        /// </summary>
        [DataMember] public ReportTypes? ReportStandardId { get; set; }
        [DataMember] public int? ReportCustomId { get; set; }
        [DataMember] public int LocationId { get; set; }
        [DataMember] public int? DestEmployeeId { get; set; }
        [DataMember] public int? DestGroupId { get; set; }
        [DataMember] public ReportAttachmentTypes AttachmentType { get; set; }
        /// <summary>
        /// Culture name whose date and number formats the report uses.
        /// </summary>
        [DataMember] public string DateTimeFormat { get; set; }
        [DataMember] public Languages Language { get; set; }
        [DataMember] public string TimeZoneId { get; set; }
        [DataMember] public DateTime FirstRunTime { get; set; }
        [DataMember] public ReportScheduleFrequency Frequency { get; set; }
        [DataMember] public int RepeatEvery { get; set; }
        [DataMember] public bool Delete { get; set; }

        /// <summary>
        /// The first scheduled run strictly after afterUtc, in UTC.
        /// </summary>
        public DateTime GetNextScheduledTime(DateTime afterUtc)
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
            var first = DateTime.SpecifyKind(FirstRunTime, DateTimeKind.Unspecified);
            var afterLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(afterUtc, DateTimeKind.Utc), zone);
            int every = Math.Max(1, RepeatEvery);

            // Whole periods between the first run and afterUtc, less one to allow for a
            // daylight-saving shift; the loop then steps to the first run after afterUtc.
            int periods = 0;
            if (afterLocal > first)
            {
                switch (Frequency)
                {
                    case ReportScheduleFrequency.Daily:
                        periods = (int)((afterLocal - first).TotalDays / every);
                        break;
                    case ReportScheduleFrequency.Weekly:
                        periods = (int)((afterLocal - first).TotalDays / (7 * every));
                        break;
                    default:
                        periods = ((afterLocal.Year - first.Year) * 12 + afterLocal.Month - first.Month) / every;
                        break;
                }
                periods = Math.Max(0, periods - 1);
            }

            DateTime next;
            while ((next = ToUtc(Occurrence(first, periods * every), zone)) <= afterUtc)
                periods++;
            return next;
        }

        private DateTime Occurrence(DateTime first, int units)
        {
            switch (Frequency)
            {
                case ReportScheduleFrequency.Daily:
                    return first.AddDays(units);
                case ReportScheduleFrequency.Weekly:
                    return first.AddDays(7 * units);
                default:
                    return first.AddMonths(units);
            }
        }

        private static DateTime ToUtc(DateTime local, TimeZoneInfo zone)
        {
            // A time skipped by a daylight-saving change runs at the same time one hour later.
            while (zone.IsInvalidTime(local))
                local = local.AddHours(1);
            return TimeZoneInfo.ConvertTimeToUtc(local, zone);
        }

        public string LogInfo() =>
            $"Scheduled report {Id} '{Description}' standard={ReportStandardId} custom={ReportCustomId} location={LocationId} " +
            $"employee={DestEmployeeId} group={DestGroupId} {Frequency}/{RepeatEvery} from {FirstRunTime:s} {TimeZoneId} as {AttachmentType}";
    }

    /// <summary>
    /// What a report is built from. The database connection is set by the service and never sent.
    /// </summary>
    [DataContract]
    public class WcfReportRequestData
    {
        public WcfReportRequestData(ReportTypes reportType, DbConnectionStringBuilder dbConnectionString, string dateTimeFormat,
            string timeZoneId, int locationId, string reportXmlString, int reportId, bool isPreview)
        {
            ReportType = reportType;
            DbConnectionString = dbConnectionString;
            DateTimeFormat = dateTimeFormat;
            TimeZoneId = timeZoneId;
            LocationId = locationId;
            ReportXmlString = reportXmlString;
            ReportId = reportId;
            IsPreview = isPreview;
        }

        [IgnoreDataMember] public DbConnectionStringBuilder DbConnectionString { get; set; }
        [DataMember] public ReportTypes ReportType { get; set; }
        [DataMember] public int ReportId { get; set; }
        [DataMember] public string ReportXmlString { get; set; }
        [DataMember] public string DateTimeFormat { get; set; }
        [DataMember] public string TimeZoneId { get; set; }
        [DataMember] public int LocationId { get; set; }
        /// <summary>
        /// A preview for display rather than a full report.
        /// </summary>
        [DataMember] public bool IsPreview { get; set; }

        /// <summary>
        /// With verbose, the report definition is included too.
        /// </summary>
        public string LogInfo(bool verbose)
        {
            var text = $"Report request {ReportType} id={ReportId} location={LocationId} format={DateTimeFormat} zone={TimeZoneId} preview={IsPreview}";
            return verbose ? $"{text}\n{ReportXmlString}" : text;
        }
    }
}

namespace ToolControlSystem.Wcf.Reports
{
    public enum ReportScheduleFrequency
    {
        Daily = 0,
        Weekly = 1,
        Monthly = 2,
    }
}
