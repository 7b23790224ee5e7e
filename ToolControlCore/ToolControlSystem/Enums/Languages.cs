namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Languages the product's texts come in; stored by number (employee and report language).
    /// </summary>
    public enum Languages
    {
        English = 0,
        German = 1,
        Spanish = 2,
        French = 3,
        Italian = 4,
        Japanese = 5,
        Korean = 6,
        Portuguese = 7,
        Chinese = 8,
    }

    public static class LanguagesExtensions
    {
        private static readonly string[] sCultures = { "en", "de", "es", "fr", "it", "ja", "ko", "pt", "zh" };

        /// <summary>
        /// The two-letter culture name; it is also the name of the matching WcfCustomText property.
        /// </summary>
        public static string ToCultureString(this Languages language)
        {
            int index = (int)language;
            return index >= 0 && index < sCultures.Length ? sCultures[index] : sCultures[0];
        }
    }
}
