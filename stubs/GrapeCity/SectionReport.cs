// Stand-in for the GrapeCity section-report rendering and its HTML / MHT export (GrapeCityInterface),
// which is outside code and not available here. It lays out the rows the project computed as a
// plain table, page by page, and writes them to an HTML file or a MIME HTML (.mht) message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace GrapeCityInterface
{
    /// <summary>
    /// A tabular report: a title, a page header and footer line, column titles and rows of text.
    /// </summary>
    public class SectionReport
    {
        public string Title { get; set; }
        public string PageHeader { get; set; }
        public string PageFooter { get; set; }
        public List<string> Columns { get; } = new List<string>();
        public List<string[]> Rows { get; } = new List<string[]>();

        /// <summary>
        /// Lays the rows out on pages of RowsPerPage, each with the title, header and footer;
        /// otherwise one continuous page holds every row.
        /// </summary>
        public bool AllPages { get; set; }

        public int RowsPerPage { get; set; } = 50;

        /// <summary>
        /// The rows of each page; a report without rows still has one page.
        /// </summary>
        public List<List<string[]>> Run()
        {
            if (!AllPages || Rows.Count == 0)
            {
                return new List<List<string[]>> { Rows.ToList() };
            }
            var size = Math.Max(1, RowsPerPage);
            return Enumerable.Range(0, (Rows.Count + size - 1) / size)
                .Select(p => Rows.Skip(p * size).Take(size).ToList()).ToList();
        }
    }

    public enum HtmlOutputTypes
    {
        Html,
        Mht,
    }

    /// <summary>
    /// Writes a report as HTML: a table per page. IncludeHtmlHeader writes a whole document rather
    /// than the page elements alone; IncludePageMargins gives each page the printed page margins.
    /// </summary>
    public class HtmlExport
    {
        public bool IncludeHtmlHeader { get; set; } = true;
        public bool IncludePageMargins { get; set; }
        public HtmlOutputTypes OutputType { get; set; }

        /// <summary>
        /// Writes the file at path plus the type's extension and returns that extension.
        /// </summary>
        public string Export(SectionReport report, string path)
        {
            var extension = OutputType == HtmlOutputTypes.Mht ? ".mht" : ".html";
            var html = Html(report);
            if (OutputType == HtmlOutputTypes.Mht)
            {
                var boundary = "----=_Part_" + Guid.NewGuid().ToString("N");
                html = "MIME-Version: 1.0\r\n" +
                       $"Content-Type: multipart/related; type=\"text/html\"; boundary=\"{boundary}\"\r\n\r\n" +
                       $"--{boundary}\r\nContent-Type: text/html; charset=\"utf-8\"\r\nContent-Transfer-Encoding: 8bit\r\n" +
                       "Content-Location: report.html\r\n\r\n" +
                       $"{html}\r\n--{boundary}--\r\n";
            }
            File.WriteAllText(path + extension, html, new UTF8Encoding(false));
            return extension;
        }

        private string Html(SectionReport report)
        {
            string E(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
            var pages = report.Run();
            var sb = new StringBuilder();
            if (IncludeHtmlHeader)
            {
                sb.Append("<!DOCTYPE html>\r\n<html>\r\n<head>\r\n<meta charset=\"utf-8\">\r\n")
                  .Append($"<title>{E(report.Title)}</title>\r\n")
                  .Append("<style>table{border-collapse:collapse}th,td{border:1px solid #999;padding:2px 6px;text-align:left}.page{page-break-after:always}</style>\r\n")
                  .Append("</head>\r\n<body>\r\n");
            }
            for (int p = 0; p < pages.Count; p++)
            {
                sb.Append(IncludePageMargins ? "<div class=\"page\" style=\"margin:0.5in\">\r\n" : "<div class=\"page\">\r\n")
                  .Append($"<h1>{E(report.Title)}</h1>\r\n<p>{E(report.PageHeader)}</p>\r\n<table>\r\n<tr>");
                foreach (var column in report.Columns)
                {
                    sb.Append($"<th>{E(column)}</th>");
                }
                sb.Append("</tr>\r\n");
                foreach (var row in pages[p])
                {
                    sb.Append("<tr>");
                    foreach (var value in row)
                    {
                        sb.Append($"<td>{E(value)}</td>");
                    }
                    sb.Append("</tr>\r\n");
                }
                sb.Append($"</table>\r\n<p>{E(report.PageFooter)} - {p + 1} / {pages.Count}</p>\r\n</div>\r\n");
            }
            if (IncludeHtmlHeader)
            {
                sb.Append("</body>\r\n</html>\r\n");
            }
            return sb.ToString();
        }
    }
}
