using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;

namespace ToolControlSystem.LocalizedText
{
    /// <summary>
    /// Serves texts without resource files, the same text for every culture: the value of a public
    /// static string property of the given class, or else the key made readable ("Permissions_ReadTool"
    /// becomes "Read Tool").
    /// </summary>
    internal class TextResourceManager : ResourceManager
    {
        private readonly Type mTexts;

        public TextResourceManager(Type texts)
        {
            mTexts = texts;
        }

        public override string GetString(string name)
        {
            return GetString(name, null);
        }

        public override string GetString(string name, CultureInfo culture)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            var property = mTexts?.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            if (property?.PropertyType == typeof(string))
            {
                return (string)property.GetValue(null);
            }
            int separator = name.IndexOf('_');
            string member = separator >= 0 && separator < name.Length - 1 ? name.Substring(separator + 1) : name;
            return Regex.Replace(member.Replace('_', ' '), "(?<=[a-z0-9])(?=[A-Z])", " ");
        }
    }
}
