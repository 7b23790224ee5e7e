namespace ToolControlDatabase
{
    public partial class TableCreation
    {
        private static readonly Table[] LocationTables =
        {
        };

        private static readonly string[] LocationDefaults =
        {
        };
    }
}
