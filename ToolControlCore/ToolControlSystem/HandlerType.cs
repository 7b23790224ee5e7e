namespace ToolControlSystem
{
    /// <summary>
    /// How a caught error is shown: chosen from the condition (Auto), shown as a warning, or only
    /// logged (DisplayNone).
    /// </summary>
    public enum HandlerType
    {
        Auto = 0,
        Warning = 1,
        DisplayNone = 2,
    }
}
