/*
 * Maps objects to table rows by reflection. Columns picks a type's stored properties, Parameters
 * turns them into the name/value pairs Command reads, and Insert, InsertAll and Update build their
 * SQL text from the property names while every value goes in as a parameter. Query reads all rows
 * before the reader closes, and Map and FromDbValue convert each column back to the property's
 * type. ToDbValue and FromDbValue are paired: enums travel as Int32 and TimeSpans as Int64 ticks,
 * and reading rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace ToolControlDatabase
{
    /// <summary>
    /// Reads and writes table rows whose column names are the property names of the objects
    /// they are read into or written from. Values always travel as parameters.
    /// </summary>
    public static class DbRows
    {
        /// <summary>
        /// Creates a command; parameters come as name/value pairs ("@id", 5, "@name", "x").
        /// </summary>
        public static DbCommand Command(DbConnection connection, string sql, params object[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // Walks the list two at a time, so an odd trailing element is skipped: ("@id", 5,
            // "@x") gives only @id. A non-string in a name slot throws InvalidCastException.
            for (int i = 0; i + 1 < parameters.Length; i += 2)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = (string)parameters[i];
                parameter.Value = ToDbValue(parameters[i + 1]);
                command.Parameters.Add(parameter);
            }
            return command;
        }

        public static List<T> Query<T>(DbConnection connection, string sql, params object[] parameters)
        {
            return Query(connection, sql, Map<T>, parameters);
        }

        public static List<T> Query<T>(DbConnection connection, string sql, Func<DbDataReader, T> read, params object[] parameters)
        {
            var result = new List<T>();
            // All rows are in the list before the reader and command are disposed, so the caller
            // can use the connection again at once.
            using (var command = Command(connection, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(read(reader));
                }
            }
            return result;
        }

        /// <summary>
        /// The first column of every row, converted to T.
        /// </summary>
        public static List<T> Values<T>(DbConnection connection, string sql, params object[] parameters)
        {
            return Query(connection, sql, r => (T)FromDbValue(r.GetValue(0), typeof(T)), parameters);
        }

        public static object Scalar(DbConnection connection, string sql, params object[] parameters)
        {
            using (var command = Command(connection, sql, parameters))
            {
                var value = command.ExecuteScalar();
                // SQL NULL becomes null. ExecuteScalar already gives null when no row came back.
                return value == DBNull.Value ? null : value;
            }
        }

        public static int Execute(DbConnection connection, string sql, params object[] parameters)
        {
            using (var command = Command(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts the row's columns except the identity column and returns the new identity.
        /// </summary>
        public static int Insert(DbConnection connection, string table, object row, string identityColumn = "ID", params string[] skipColumns)
        {
            // Skipping is case-insensitive. For a row with ID, Name and Count the SQL is INSERT
            // INTO t (Name, Count) VALUES (@Name, @Count); SELECT CAST(SCOPE_IDENTITY() AS INT).
            // The table and column names go into the text; only the values are parameters.
            var columns = Columns(row.GetType()).Where(p => !Is(p.Name, identityColumn) && !skipColumns.Any(s => Is(s, p.Name))).ToList();
            var sql = $"INSERT INTO {table} ({string.Join(", ", columns.Select(c => c.Name))}) VALUES ({string.Join(", ", columns.Select(c => "@" + c.Name))}); SELECT CAST(SCOPE_IDENTITY() AS INT)";
            var id = Scalar(connection, sql, Parameters(row, columns));
            // SCOPE_IDENTITY() is NULL when the insert made no identity value, and that comes back
            // here as 0.
            return id == null ? 0 : Convert.ToInt32(id);
        }

        /// <summary>
        /// Inserts every column of the row, for tables whose key is not an identity.
        /// </summary>
        public static void InsertAll(DbConnection connection, string table, object row, params string[] skipColumns)
        {
            // Unlike Insert, this keeps the key column, so the row must carry the key's value.
            var columns = Columns(row.GetType()).Where(p => !skipColumns.Any(s => Is(s, p.Name))).ToList();
            Execute(connection, $"INSERT INTO {table} ({string.Join(", ", columns.Select(c => c.Name))}) VALUES ({string.Join(", ", columns.Select(c => "@" + c.Name))})", Parameters(row, columns));
        }

        /// <summary>
        /// Updates the row's columns in the row whose key column has the row's key value.
        /// </summary>
        public static int Update(DbConnection connection, string table, object row, string keyColumn = "ID", params string[] skipColumns)
        {
            var all = Columns(row.GetType()).ToList();
            // First throws InvalidOperationException when no stored property of the row is named
            // like keyColumn.
            var key = all.First(p => Is(p.Name, keyColumn));
            var columns = all.Where(p => p != key && !skipColumns.Any(s => Is(s, p.Name))).ToList();
            // The key goes last so that Take(Count - 1) leaves it out of the SET list while
            // Parameters still sends its value. For ID, Name and Count this gives UPDATE t SET
            // Name = @Name, Count = @Count WHERE ID = @ID.
            columns.Add(key);
            var sql = $"UPDATE {table} SET {string.Join(", ", columns.Take(columns.Count - 1).Select(c => c.Name + " = @" + c.Name))} WHERE {key.Name} = @{key.Name}";
            return Execute(connection, sql, Parameters(row, columns));
        }

        public static int Delete(DbConnection connection, string table, string keyColumn, object key)
        {
            return Execute(connection, $"DELETE FROM {table} WHERE {keyColumn} = @key", "@key", key);
        }

        /// <summary>
        /// Reads the current row into a new T, matching columns to properties by name.
        /// </summary>
        public static T Map<T>(DbDataReader reader)
        {
            var type = typeof(T);
            // A simple T such as int or string is read from the first column, so Query<int>
            // returns the first column of each row.
            if (IsSimple(type))
            {
                return (T)FromDbValue(reader.GetValue(0), type);
            }
            // T needs a public parameterless constructor. Columns with no writable simple property
            // of that name (case ignored) are skipped, and properties with no column keep their
            // defaults. An alias such as ActionID AS Action is how a column reaches a property of
            // another name.
            var item = Activator.CreateInstance<T>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var property = type.GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null && property.CanWrite && IsSimple(property.PropertyType))
                {
                    property.SetValue(item, FromDbValue(reader.GetValue(i), property.PropertyType));
                }
            }
            return item;
        }

        /// <summary>
        /// The properties that are stored as columns: the data members of a data contract (or
        /// every public property of other types) whose type is a plain value.
        /// </summary>
        public static IEnumerable<PropertyInfo> Columns(Type type)
        {
            // For a [DataContract] type, public properties without [DataMember] are neither
            // written nor read as columns.
            bool contract = type.GetCustomAttribute<DataContractAttribute>() != null;
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType)
                            && (!contract || p.GetCustomAttribute<DataMemberAttribute>() != null));
        }

        private static object[] Parameters(object row, IEnumerable<PropertyInfo> columns)
        {
            // Flattens to "@Name", value, "@Count", value in the columns' order, the pairs that
            // Command expects.
            return columns.SelectMany(c => new[] { "@" + c.Name, c.GetValue(row) }).ToArray();
        }

        private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // IsPrimitive covers int, long, bool and double but not decimal, string, DateTime or
            // Guid, so those are listed here. Nullable types are unwrapped first, so int? counts
            // as simple.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal)
                   || type == typeof(Guid) || type == typeof(byte[]) || type == typeof(TimeSpan);
        }

        private static object ToDbValue(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is Enum) return Convert.ToInt32(value);
            if (value is TimeSpan span) return span.Ticks;
            return value;
        }

        public static object FromDbValue(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value == DBNull.Value)
            {
                // NULL becomes the default of a non-nullable value type (0, false,
                // DateTime.MinValue), and null for reference and nullable types.
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (target.IsInstanceOfType(value)) return value;
            // A stored 3 becomes the enum member whose value is 3, from any integer column type.
            if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt64(value));
            if (target == typeof(TimeSpan)) return new TimeSpan(Convert.ToInt64(value));
            if (target == typeof(Guid)) return Guid.Parse(value.ToString());
            // Anything else is converted: a long 7 read for an int? property becomes int 7. An
            // incompatible value throws from Convert.ChangeType.
            return Convert.ChangeType(value, target);
        }
    }
}
