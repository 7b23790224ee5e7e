namespace ToolControlSystem.Enums
{
    /// <summary>
    /// How a tool is issued; stored by number with master tools, default tools and issued tools.
    /// </summary>
    public enum IssueBehavior
    {
        Durable = 0,
        Consumable = 1,
        ReturnableConsumable = 2,
    }

    public static class IssueBehaviorExtensions
    {
        public static bool IsDurable(this IssueBehavior behavior)
        {
            return behavior == IssueBehavior.Durable;
        }
    }
}
