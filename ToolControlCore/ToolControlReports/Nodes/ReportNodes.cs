using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ToolControlReports.Nodes
{
    /// <summary>
    /// A customer-defined report as stored in its XML: a title and the columns it shows, in order.
    /// </summary>
    [DataContract]
    public class ReportNodes
    {
        [DataMember] public string Title { get; set; }
        [DataMember] public List<ColumnNode> Columns { get; set; }
    }

    /// <summary>
    /// One column of a report's data, by field name; Caption replaces the column's own title.
    /// </summary>
    [DataContract]
    public class ColumnNode
    {
        [DataMember] public string Field { get; set; }
        [DataMember] public string Caption { get; set; }
    }
}
