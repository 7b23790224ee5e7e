namespace ToolControlDatabase
{
    public partial class TableCreation
    {
        private static readonly Table[] PeopleTables =
        {
        };

        private static readonly string[] PeopleDefaults =
        {
        };
    }
}
