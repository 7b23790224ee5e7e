namespace ToolControlDatabase
{
    public partial class TableCreation
    {
        private static readonly Table[] ToolTables =
        {
        };

        private static readonly string[] ToolDefaults =
        {
        };
    }
}
