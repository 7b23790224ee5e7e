namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The standard reports; a customer-defined report names one of them as the data it selects
    /// its columns from. The value is the report type id stored with reports and schedules.
    /// </summary>
    public enum ReportTypes
    {
        Tools = 0,
        IssuedTools = 1,
        EventLog = 2,
        Employees = 3,
    }
}
