using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// A getter whose caller may narrow its rows with a further condition and choose their
    /// order, and that reads them a page at a time. Derived getters may complete the items read
    /// (lists of related rows) once the reader is closed.
    /// </summary>
    public abstract class ConditionalGetter<T> : AbstractGetter<T> where T : class
    {
        private readonly string mCondition;
        private readonly string mOrderBy;

        protected ConditionalGetter(DbConnection connection, string condition, string orderBy) : base(connection)
        {
            mCondition = condition;
            mOrderBy = orderBy;
        }

        protected override string OrderBy => mOrderBy ?? PrimaryKeyColumn;

        /// <summary>
        /// Fills in what the select does not read; runs after the reader is closed.
        /// </summary>
        protected virtual List<T> Complete(List<T> items) => items;

        public override List<T> GetAll() => Where(null);

        public override T GetByPrimaryKey(int id) => Where(PrimaryKeyColumn + " = @pk", "@pk", id).FirstOrDefault();

        /// <summary>
        /// The page of limit items from offset on, and the count of all items.
        /// </summary>
        public List<T> GetAll(int offset, int limit, out int count) => Page(null, offset, limit, out count);

        protected List<T> Where(string where, params object[] parameters) => Complete(Filter(And(where), parameters));

        protected List<T> Page(string where, int offset, int limit, out int count, params object[] parameters)
        {
            where = And(where);
            var sql = SelectSql + (where == null ? "" : " WHERE " + where);
            count = Convert.ToInt32(DbRows.Scalar(mDbConnection, $"SELECT COUNT(*) FROM ({sql}) AS counted", parameters));
            var paged = parameters.Concat(new object[] { "@offset", Math.Max(offset, 0), "@limit", Math.Max(limit, 0) }).ToArray();
            return Complete(DbRows.Query(mDbConnection, $"{sql} ORDER BY {OrderBy} OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY", Read, paged));
        }

        private string And(string where) =>
            mCondition == null ? where : where == null ? mCondition : $"({mCondition}) AND ({where})";
    }
}
