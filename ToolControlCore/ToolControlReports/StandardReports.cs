/*
 * Four standard reports, each giving AbstractReport the same pieces: a default title, a column
 * table, a FROM and WHERE clause and an ORDER BY list, all as SQL text. The customer-defined nodes
 * go unchanged to the base class through each constructor. The Tools, Issued tools and Event log
 * reports append UnderLocation to a location id column to filter by location; the Employees report
 * has no location filter. TagOf is shared so every report shows a tool's tag the same way.
 */
using ToolControlReports.Nodes;

namespace ToolControlReports
{
    /// <summary>
    /// Active tools whose home is at or under the location.
    /// </summary>
    public class ToolsReport : AbstractReport
    {
        /// <summary>
        /// Nodes is null for the standard report, because GetReportData passes null when the
        /// request has no report XML.
        /// </summary>
        public ToolsReport(ReportNodes nodes) : base(nodes)
        {
        }

        protected override string DefaultTitle => "Tools";

        /// <summary>
        /// Each Column takes the field name, the default caption and an SQL expression written
        /// against the table aliases of FromSql, so renaming an alias there means changing these
        /// expressions too.
        /// </summary>
        protected override Column[] Columns { get; } = new[]
        {
            new Column("ToolId", "Tool ID", "t.ID"),
            new Column("PartNumber", "Part number", "mt.PartNumber"),
            new Column("Description", "Description", "mt.Description"),
            new Column("Tag", "Tag", TagOf("t.ID")),
            new Column("HomeLocation", "Home location", "l.Name"),
            new Column("User01", "User defined 1", "t.User01"),
            new Column("User02", "User defined 2", "t.User02"),
        };

        /// <summary>
        /// UnderLocation is joined straight after the column name, so its text has to complete the
        /// comparison; Deactivated = 0 leaves out retired tools.
        /// </summary>
        protected override string FromSql =>
            "FROM Tools AS t INNER JOIN MasterTools AS mt ON mt.ID = t.MasterToolID INNER JOIN Locations AS l ON l.ID = t.HomeLocationID " +
            "WHERE t.Deactivated = 0 AND t.HomeLocationID " + UnderLocation;

        /// <summary>
        /// t.ID breaks ties, so tools that share a part number still come out in a fixed order.
        /// </summary>
        protected override string OrderBySql => "mt.PartNumber, t.ID";

        /// <summary>
        /// A tool's first tag; a tool may carry several.
        /// </summary>
        internal static string TagOf(string toolId) =>
            $"(SELECT TOP 1 tag.Tag FROM Tags AS tag WHERE tag.ToolID = {toolId} ORDER BY tag.Tag)";
    }

    /// <summary>
    /// Tools issued now, whose home is at or under the location, oldest issue first.
    /// </summary>
    public class IssuedToolsReport : AbstractReport
    {
        public IssuedToolsReport(ReportNodes nodes) : base(nodes)
        {
        }

        protected override string DefaultTitle => "Issued tools";

        /// <summary>
        /// TagOf gets it.ToolID, so its subquery matches the issued row's own tool.
        /// </summary>
        protected override Column[] Columns { get; } = new[]
        {
            new Column("ToolId", "Tool ID", "it.ToolID"),
            new Column("PartNumber", "Part number", "mt.PartNumber"),
            new Column("Description", "Description", "mt.Description"),
            new Column("Tag", "Tag", ToolsReport.TagOf("it.ToolID")),
            new Column("EmployeeNumber", "Employee number", "e.CustomerID"),
            new Column("LastName", "Last name", "e.LastName"),
            new Column("FirstName", "First name", "e.FirstName"),
            new Column("IssuedTime", "Issued", "it.IssuedTime", ValueKinds.UtcTime),
            new Column("IssuedAt", "Issued at", "l.Name"),
            new Column("WorkOrder", "Work order", "it.WorkOrder"),
        };

        /// <summary>
        /// The inner joins drop issued rows with no tool or master tool, and the left joins keep
        /// rows whose employee or issuing location is missing, with empty names. The filter uses
        /// the tool's home location, not l, the location it was issued at.
        /// </summary>
        protected override string FromSql =>
            "FROM IssuedTools AS it INNER JOIN Tools AS t ON t.ID = it.ToolID INNER JOIN MasterTools AS mt ON mt.ID = t.MasterToolID " +
            "LEFT JOIN Employees AS e ON e.ID = it.EmployeeID LEFT JOIN Locations AS l ON l.ID = it.LocationID " +
            "WHERE t.HomeLocationID " + UnderLocation;

        /// <summary>
        /// The tool id orders issues that share the same time.
        /// </summary>
        protected override string OrderBySql => "it.IssuedTime, it.ToolID";
    }

    /// <summary>
    /// Events that came from or went to a location at or under the location, in time order.
    /// </summary>
    public class EventLogReport : AbstractReport
    {
        public EventLogReport(ReportNodes nodes) : base(nodes)
        {
        }

        protected override string DefaultTitle => "Event log";

        /// <summary>
        /// The Action column reads the numeric e.ActionID and marks it as a LogAction value.
        /// </summary>
        protected override Column[] Columns { get; } = new[]
        {
            new Column("EventId", "Event ID", "e.ID"),
            new Column("EventTime", "Time", "e.EventTime", ValueKinds.UtcTime),
            new Column("Action", "Action", "e.ActionID", ValueKinds.LogAction),
            new Column("EmployeeNumber", "Employee number", "emp.CustomerID"),
            new Column("LastName", "Last name", "emp.LastName"),
            new Column("FirstName", "First name", "emp.FirstName"),
            new Column("PartNumber", "Part number", "mt.PartNumber"),
            new Column("Tag", "Tag", ToolsReport.TagOf("e.ToolID")),
            new Column("SourceLocation", "From", "src.Name"),
            new Column("DestinationLocation", "To", "dst.Name"),
            new Column("WorkOrder", "Work order", "e.WorkOrder"),
            new Column("Data", "Details", "e.Data"),
        };

        /// <summary>
        /// Every join is a left join, so an event with no employee, tool or location still appears
        /// if either location matches. The WHERE clause holds a bare OR, so any further condition
        /// joined with AND needs parentheses around the two location tests.
        /// </summary>
        protected override string FromSql =>
            "FROM EventLog AS e LEFT JOIN Employees AS emp ON emp.ID = e.EmployeeID " +
            "LEFT JOIN Tools AS t ON t.ID = e.ToolID LEFT JOIN MasterTools AS mt ON mt.ID = t.MasterToolID " +
            "LEFT JOIN Locations AS src ON src.ID = e.LocationSourceID LEFT JOIN Locations AS dst ON dst.ID = e.LocationDestID " +
            "WHERE e.LocationSourceID " + UnderLocation + " OR e.LocationDestID " + UnderLocation;

        /// <summary>
        /// e.ID orders events that share a time.
        /// </summary>
        protected override string OrderBySql => "e.EventTime, e.ID";
    }

    /// <summary>
    /// Active employees by name; employees belong to no location, so every one is listed.
    /// </summary>
    public class EmployeesReport : AbstractReport
    {
        public EmployeesReport(ReportNodes nodes) : base(nodes)
        {
        }

        protected override string DefaultTitle => "Employees";

        protected override Column[] Columns { get; } = new[]
        {
            new Column("EmployeeId", "Employee ID", "e.ID"),
            new Column("EmployeeNumber", "Employee number", "e.CustomerID"),
            new Column("LastName", "Last name", "e.LastName"),
            new Column("FirstName", "First name", "e.FirstName"),
            new Column("UserName", "User name", "e.UserName"),
            new Column("Email", "E-mail", "e.Email"),
        };

        /// <summary>
        /// This clause has no location filter, so the location in the request does not narrow the
        /// list.
        /// </summary>
        protected override string FromSql => "FROM Employees AS e WHERE e.Deactivated = 0";

        /// <summary>
        /// e.ID keeps employees with equal names in a fixed order.
        /// </summary>
        protected override string OrderBySql => "e.LastName, e.FirstName, e.ID";
    }
}
