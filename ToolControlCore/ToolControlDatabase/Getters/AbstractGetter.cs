using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads the objects of one table (or view-like select) through the given open connection.
    /// Derived getters name the select and add their filters with <see cref="Filter"/>.
    /// </summary>
    public abstract class AbstractGetter<T> where T : class
    {
        protected readonly DbConnection mDbConnection;

        protected AbstractGetter(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// The select without its WHERE clause, e.g. "SELECT * FROM Units".
        /// </summary>
        protected abstract string SelectSql { get; }

        protected virtual string PrimaryKeyColumn => "ID";

        protected virtual string OrderBy => null;

        /// <summary>
        /// Turns the current row into an item; by default columns are matched to properties.
        /// </summary>
        protected virtual T Read(DbDataReader reader) => DbRows.Map<T>(reader);

        public virtual List<T> GetAll() => Filter(null);

        public virtual T GetByPrimaryKey(int id) => Filter(PrimaryKeyColumn + " = @pk", "@pk", id).FirstOrDefault();

        /// <summary>
        /// The items matching the WHERE condition (null for all); parameters as name/value pairs.
        /// </summary>
        protected List<T> Filter(string where, params object[] parameters)
        {
            var sql = SelectSql + (where == null ? "" : " WHERE " + where) + (OrderBy == null ? "" : " ORDER BY " + OrderBy);
            return DbRows.Query(mDbConnection, sql, Read, parameters);
        }
    }
}
