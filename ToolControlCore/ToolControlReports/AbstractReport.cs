using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using ToolControlDatabase;
using ToolControlReports.Nodes;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.Wcf;

namespace ToolControlReports
{
    /// <summary>
    /// A column of a report's data. Index is the column's place in each data row; a column that is
    /// NotForDisplay (the row's key) is read with the data but not shown.
    /// </summary>
    public class ReportHeader
    {
        public ReportHeader(string field, string title, int index, bool notForDisplay)
        {
            Field = field;
            Title = title;
            Index = index;
            NotForDisplay = notForDisplay;
        }

        public string Field { get; }
        public string Title { get; }
        public int Index { get; }
        public bool NotForDisplay { get; }
    }

    /// <summary>
    /// A report over one kind of data: the columns it offers, each a T-SQL expression over the
    /// report's FROM clause, which may limit rows to those under the requested location
    /// (@locationId). A standard report shows every column; a customer-defined one (ReportNodes)
    /// shows the columns it selects.
    /// </summary>
    public abstract class AbstractReport
    {
        protected enum ValueKinds
        {
            Text,
            UtcTime,
            LogAction,
        }

        protected class Column
        {
            public Column(string field, string title, string sql, ValueKinds kind = ValueKinds.Text)
            {
                Field = field;
                Title = title;
                Sql = sql;
                Kind = kind;
            }

            public string Field { get; }
            public string Title { get; }
            public string Sql { get; }
            public ValueKinds Kind { get; }
        }

        /// <summary>
        /// Condition that a location id column lies at or under the requested location.
        /// </summary>
        protected const string UnderLocation = "IN (SELECT lc.Descendant FROM LocationsClosure AS lc WHERE lc.Ancestor = @locationId)";

        private const int PreviewRows = 100;

        private readonly ReportNodes mNodes;

        protected AbstractReport(ReportNodes nodes)
        {
            mNodes = nodes;
        }

        protected abstract string DefaultTitle { get; }

        /// <summary>
        /// The first column is the row's key, hidden unless a customer-defined report selects it.
        /// </summary>
        protected abstract Column[] Columns { get; }

        protected abstract string FromSql { get; }

        protected abstract string OrderBySql { get; }

        public string Title => string.IsNullOrWhiteSpace(mNodes?.Title) ? DefaultTitle : mNodes.Title;

        public static ReportNodes DataContractDeserializeReportNodes(string xml)
        {
            try
            {
                using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                {
                    return (ReportNodes)new DataContractSerializer(typeof(ReportNodes)).ReadObject(reader);
                }
            }
            catch (Exception e) when (e is SerializationException || e is XmlException)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidValue, ConditionLocations.ReportError, e.Message), e);
            }
        }

        /// <summary>
        /// With allColumns, every column the report offers regardless of a customer's selection; with
        /// omitHidden, the key column is left out unless shown. writeError names selected columns
        /// this kind of report does not have (they are skipped), or is null.
        /// </summary>
        public List<ReportHeader> GetReportHeaders(bool allColumns, bool omitHidden, out string writeError)
        {
            writeError = null;
            var headers = new List<ReportHeader>();
            void Add(Column column, string caption, bool hidden)
            {
                if (!hidden || !omitHidden)
                {
                    headers.Add(new ReportHeader(column.Field, string.IsNullOrWhiteSpace(caption) ? column.Title : caption, headers.Count, hidden));
                }
            }

            var key = Columns[0];
            if (allColumns || mNodes?.Columns == null)
            {
                Add(key, null, true);
                foreach (var column in Columns.Skip(1))
                {
                    Add(column, null, false);
                }
                return headers;
            }

            if (!mNodes.Columns.Any(n => Matches(key, n.Field)))
            {
                Add(key, null, true);
            }
            var unknown = new List<string>();
            foreach (var node in mNodes.Columns)
            {
                var column = Columns.FirstOrDefault(c => Matches(c, node.Field));
                if (column == null)
                {
                    unknown.Add(node.Field);
                }
                else
                {
                    Add(column, node.Caption, false);
                }
            }
            if (unknown.Count > 0)
            {
                writeError = $"{Title}: no such columns: {string.Join(", ", unknown)}";
            }
            return headers;
        }

        /// <summary>
        /// The rows for the headers, each value at its header's Index, formatted for the request's
        /// culture with times in its time zone; a preview reads only the first rows.
        /// </summary>
        public List<string[]> GetReportData(List<ReportHeader> headers, WcfReportRequestData request)
        {
            var culture = new CultureInfo(request.DateTimeFormat);
            var zone = TimeZoneInfo.FindSystemTimeZoneById(request.TimeZoneId);
            if (headers.Count == 0)
            {
                return new List<string[]>();
            }
            var columns = headers.Select(h => Columns.FirstOrDefault(c => Matches(c, h.Field))
                ?? throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidParameter, ConditionLocations.ReportError, $"{Title}: no column {h.Field}"))).ToList();
            var width = headers.Max(h => h.Index) + 1;
            var sql = $"SELECT {(request.IsPreview ? $"TOP {PreviewRows} " : "")}{string.Join(", ", columns.Select(c => c.Sql))} {FromSql} ORDER BY {OrderBySql}";

            using (var connection = DalFactory.GetDbConnection(request.DbConnectionString))
            {
                connection.Open();
                return DbRows.Query(connection, sql, reader =>
                {
                    var row = new string[width];
                    for (int i = 0; i < columns.Count; i++)
                    {
                        row[headers[i].Index] = Format(reader.GetValue(i), columns[i].Kind, culture, zone);
                    }
                    return row;
                }, "@locationId", request.LocationId);
            }
        }

        private static bool Matches(Column column, string field) =>
            string.Equals(column.Field, field, StringComparison.OrdinalIgnoreCase);

        private static string Format(object value, ValueKinds kind, CultureInfo culture, TimeZoneInfo zone)
        {
            if (value == null || value is DBNull)
            {
                return string.Empty;
            }
            switch (kind)
            {
                case ValueKinds.UtcTime:
                    return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc), zone).ToString("g", culture);
                case ValueKinds.LogAction:
                    var action = (LogActions)Convert.ToInt32(value);
                    return Enum.IsDefined(typeof(LogActions), action)
                        ? EnumStrings.ResourceManager.GetString($"{nameof(LogActions)}_{action}", culture)
                        : Convert.ToString(value, culture);
                default:
                    return value is IFormattable formattable ? formattable.ToString(null, culture) : value.ToString();
            }
        }
    }
}
