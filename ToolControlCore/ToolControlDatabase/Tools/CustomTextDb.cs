using System;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Texts in every language (table CustomTexts), kept apart from the status types, units,
    /// maintenance types and verifications that refer to them by id.
    /// </summary>
    internal static class CustomTextDb
    {
        private static readonly string[] sColumns = DbRows.Columns(typeof(WcfCustomText)).Select(p => p.Name).ToArray();

        /// <summary>
        /// The text columns of the joined table alias, each named prefix + property.
        /// </summary>
        public static string Select(string alias, string prefix) => string.Join(", ", sColumns.Select(c => $"{alias}.{c} AS {prefix}{c}"));

        public static WcfCustomText Read(DbDataReader reader, string prefix)
        {
            if (reader[prefix + "Id"] is DBNull)
            {
                return null;
            }
            var text = new WcfCustomText();
            foreach (var property in DbRows.Columns(typeof(WcfCustomText)))
            {
                property.SetValue(text, DbRows.FromDbValue(reader[prefix + property.Name], property.PropertyType));
            }
            return text;
        }

        /// <summary>
        /// Stores the text in the row storedId (the one its owner refers to) or in a new row, and
        /// returns the row's id; a null text removes the stored row.
        /// </summary>
        public static int? Save(DbConnection connection, WcfCustomText text, int? storedId)
        {
            if (text == null)
            {
                Delete(connection, storedId);
                return null;
            }
            if (storedId != null)
            {
                text.Id = storedId.Value;
                DbRows.Update(connection, "CustomTexts", text, "Id");
            }
            else
            {
                text.Id = DbRows.Insert(connection, "CustomTexts", text, "Id");
            }
            return text.Id;
        }

        public static void Delete(DbConnection connection, int? id)
        {
            if (id != null)
            {
                DbRows.Delete(connection, "CustomTexts", "ID", id.Value);
            }
        }
    }
}
