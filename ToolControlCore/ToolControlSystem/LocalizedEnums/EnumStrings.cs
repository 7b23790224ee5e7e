using System.Resources;
using ToolControlSystem.LocalizedText;

namespace ToolControlSystem.LocalizedEnums
{
    /// <summary>
    /// Display texts of enum values, keyed "EnumType_Member".
    /// </summary>
    public static class EnumStrings
    {
        public static ResourceManager ResourceManager { get; } = new TextResourceManager(null);
    }
}
