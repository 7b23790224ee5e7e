using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// A getter that also reads one page of its items (for the REST API) and that may be ordered
    /// by a column of the item named by the caller.
    /// </summary>
    public abstract class AbstractPagedGetter<T> : AbstractGetter<T> where T : class
    {
        private readonly string mOrderBy;

        /// <summary>
        /// orderByColumn names a stored property of the item (null keeps the getter's own order);
        /// orderDirection is ASC (or null) or DESC.
        /// </summary>
        protected AbstractPagedGetter(DbConnection dbConnection, string orderByColumn = null, string orderDirection = null) : base(dbConnection)
        {
            if (orderByColumn == null)
            {
                return;
            }
            var column = DbRows.Columns(typeof(T)).FirstOrDefault(p => string.Equals(p.Name, orderByColumn, StringComparison.OrdinalIgnoreCase))
                         ?? throw new ArgumentException($"{typeof(T).Name} has no column {orderByColumn}", nameof(orderByColumn));
            string direction = (orderDirection ?? "ASC").ToUpperInvariant();
            if (direction != "ASC" && direction != "DESC")
            {
                throw new ArgumentException($"Unknown order direction {orderDirection}", nameof(orderDirection));
            }
            mOrderBy = $"{ColumnPrefix}{column.Name} {direction}";
        }

        /// <summary>
        /// The table alias the select gives the item's columns ("t.").
        /// </summary>
        protected virtual string ColumnPrefix => "";

        protected abstract string DefaultOrderBy { get; }

        protected sealed override string OrderBy => mOrderBy ?? DefaultOrderBy;

        public List<T> GetAll(int offset, int limit, out int count) => Page(offset, limit, out count, null);

        /// <summary>
        /// The items from offset (at most limit of them) of those matching the condition (null
        /// for all); count is the number of all matching items.
        /// </summary>
        protected List<T> Page(int offset, int limit, out int count, string where, params object[] parameters)
        {
            string filtered = SelectSql + (where == null ? "" : " WHERE " + where);
            count = Convert.ToInt32(DbRows.Scalar(mDbConnection, $"SELECT COUNT(*) FROM ({filtered}) AS counted", parameters));
            var paged = parameters.Concat(new object[] { "@pageOffset", Math.Max(offset, 0), "@pageLimit", Math.Max(limit, 0) }).ToArray();
            return Complete(DbRows.Query(mDbConnection, filtered + $" ORDER BY {OrderBy} OFFSET @pageOffset ROWS FETCH NEXT @pageLimit ROWS ONLY", Read, paged));
        }

        /// <summary>
        /// The page of the items meeting the conditions whose value is given (not null), each
        /// condition naming its value as @value.
        /// </summary>
        protected List<T> PageWhere(int offset, int limit, out int count, params (string Condition, object Value)[] filters)
        {
            var given = filters.Where(f => f.Value != null).Select((f, i) => (Condition: f.Condition.Replace("@value", "@value" + i), Name: "@value" + i, f.Value)).ToList();
            return Page(offset, limit, out count, given.Count == 0 ? null : string.Join(" AND ", given.Select(f => f.Condition)),
                given.SelectMany(f => new[] { f.Name, f.Value }).ToArray());
        }

        /// <summary>
        /// Adds to items read what needs queries of its own (run once the reader is closed).
        /// </summary>
        protected virtual List<T> Complete(List<T> items) => items;

        public override List<T> GetAll() => Complete(base.GetAll());

        public override T GetByPrimaryKey(int id) => Complete(Filter(PrimaryKeyColumn + " = @pk", "@pk", id)).FirstOrDefault();

        /// <summary>
        /// Sets the item's stored properties from the columns of the current row named prefix +
        /// property, for items without a parameterless constructor or read from a join.
        /// </summary>
        protected static TItem Fill<TItem>(TItem item, DbDataReader reader, string prefix = "")
        {
            var columns = DbRows.Columns(typeof(TItem)).ToDictionary(p => prefix + p.Name, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (columns.TryGetValue(reader.GetName(i), out var property))
                {
                    property.SetValue(item, DbRows.FromDbValue(reader.GetValue(i), property.PropertyType));
                }
            }
            return item;
        }
    }
}
