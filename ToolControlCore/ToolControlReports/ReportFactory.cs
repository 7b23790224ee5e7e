using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Common;
using GrapeCityInterface;
using ToolControlReports.Nodes;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlReports
{
    /// <summary>
    /// Builds reports from their requests, reads their data and renders them to files.
    /// </summary>
    public static class ReportFactory
    {
        /// <summary>
        /// The rows of the requested report (standard, or customer-defined when the request carries
        /// its XML), one value per header of GetReportHeaders(false, false, ...).
        /// </summary>
        public static List<string[]> GetReportData(WcfReportRequestData request)
        {
            var nodes = string.IsNullOrWhiteSpace(request.ReportXmlString)
                ? null
                : AbstractReport.DataContractDeserializeReportNodes(request.ReportXmlString);
            var report = CreateReport(request, nodes);
            var headers = report.GetReportHeaders(false, false, out var writeError);
            if (writeError != null)
            {
                Log.Write(Log.Type.AppWarning, writeError);
            }
            return report.GetReportData(headers, request);
        }

        public static AbstractReport CreateReport(WcfReportRequestData request, ReportNodes reportNodes)
        {
            switch (request.ReportType)
            {
                case ReportTypes.Tools:
                    return new ToolsReport(reportNodes);
                case ReportTypes.IssuedTools:
                    return new IssuedToolsReport(reportNodes);
                case ReportTypes.EventLog:
                    return new EventLogReport(reportNodes);
                case ReportTypes.Employees:
                    return new EmployeesReport(reportNodes);
                default:
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.NotSupported, ConditionLocations.ReportError,
                        $"Report type {request.ReportType}"));
            }
        }

        /// <summary>
        /// Lays out the report's shown columns, with the location in the page header and the time
        /// printed (in the time zone, formatted for the culture) in the page footer.
        /// </summary>
        public static SectionReport CreateStandardSectionReport(AbstractReport report, List<ReportHeader> headers, List<string[]> data,
            CultureInfo culture, TimeZoneInfo timeZone, WcfLocation location, bool reportAllPages)
        {
            var sectionReport = new SectionReport
            {
                Title = report.Title,
                PageHeader = location?.DisplayName,
                PageFooter = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone).ToString("g", culture),
                AllPages = reportAllPages,
            };
            sectionReport.Columns.AddRange(headers.Select(h => h.Title));
            sectionReport.Rows.AddRange(data.Select(row => headers.Select(h => row[h.Index]).ToArray()));
            return sectionReport;
        }

        /// <summary>
        /// Writes the report at path plus the extension of the attachment type and returns that
        /// extension.
        /// </summary>
        public static string ExportReport(SectionReport sectionReport, ReportAttachmentTypes attachmentType, string path,
            bool includeHtmlHeader, bool includePageMargins)
        {
            var export = new HtmlExport
            {
                IncludeHtmlHeader = includeHtmlHeader,
                IncludePageMargins = includePageMargins,
                OutputType = attachmentType == ReportAttachmentTypes.MIMEHTML ? HtmlOutputTypes.Mht : HtmlOutputTypes.Html,
            };
            return export.Export(sectionReport, path);
        }
    }
}
