namespace ToolControlDatabase
{
    public partial class TableCreation
    {
        private static readonly Table[] EventTables =
        {
        };

        private static readonly string[] EventDefaults =
        {
        };
    }
}
