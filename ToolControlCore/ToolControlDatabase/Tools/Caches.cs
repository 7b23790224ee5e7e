using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Transactions;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase
{
    /// <summary>
    /// The user-defined fields kept in memory, read from the database when first asked for, on
    /// RefreshCache, and (with a maximum age) once they are older than that. Reads run outside the
    /// caller's transaction, so the cache holds committed fields only.
    /// </summary>
    public class UserDefinedFieldCacheManager : IUserDefinedFieldCacheProvider
    {
        private readonly string mDbConnectionString;
        private readonly TimeSpan? mMaxAge;
        private readonly object mLock = new object();
        private List<WcfUserDefinedField> mFields;
        private DateTime mLoadedUtc;

        public UserDefinedFieldCacheManager(string dbConnectionString, TimeSpan? maxAge)
        {
            mDbConnectionString = dbConnectionString;
            mMaxAge = maxAge;
        }

        /// <summary>
        /// The fields of the target, by id.
        /// </summary>
        public List<WcfUserDefinedField> GetUserDefinedFieldCache(UserDefinedFieldTargets target)
        {
            lock (mLock)
            {
                if (mFields == null || (mMaxAge != null && DateTime.UtcNow - mLoadedUtc > mMaxAge))
                {
                    Load();
                }
                return mFields.Where(f => f.TargetTable == target).OrderBy(f => f.ID).ToList();
            }
        }

        public void RefreshCache()
        {
            lock (mLock)
            {
                Load();
            }
        }

        public void Dispose()
        {
            lock (mLock)
            {
                mFields = null;
            }
        }

        private void Load()
        {
            using (new TransactionScope(TransactionScopeOption.Suppress))
            using (var connection = DalFactory.GetDbConnection(mDbConnectionString))
            {
                connection.Open();
                mFields = new WcfUserDefinedFieldGetter(connection).GetAll();
                mLoadedUtc = DateTime.UtcNow;
            }
        }
    }
}

namespace ToolControlDatabase.UserDefinedFields
{
    /// <summary>
    /// The service's cache of user-defined fields; unless noTimeout, fields read more than five
    /// minutes ago are read again, so changes made by other programs show.
    /// </summary>
    public class UdfCacheManager : UserDefinedFieldCacheManager
    {
        public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);

        public UdfCacheManager(DbConnectionStringBuilder dbConnectionString, bool noTimeout) : base(dbConnectionString.ConnectionString, noTimeout ? (TimeSpan?)null : MaxAge)
        {
        }
    }
}

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>
    /// What a drop-off kiosk shows with tools: the status types, the titles of the tools' two
    /// user-defined fields and the minutes after which an issued tool is past due.
    /// </summary>
    public class ToolDisplayCache
    {
        public ToolDisplayCache(DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache)
        {
            StatusTypes = new WcfStatusTypeGetter(dbConnection).GetAll();
            var parameters = new ServiceParametersDb(dbConnection);
            var titles = udfCache?.GetUserDefinedFieldCache(UserDefinedFieldTargets.Tool).Select(f => f.Title).ToArray() ?? new string[0];
            var storedTitles = parameters.GetUserDefinedFieldTitles();
            UserDefinedFieldTitle01 = titles.Length > 0 ? titles[0] : storedTitles[0];
            UserDefinedFieldTitle02 = titles.Length > 1 ? titles[1] : storedTitles[1];
            IssuedToolsPastDueTimeMinutes = parameters.Get(ServiceParametersDb.IssuedToolsPastDueTimeLength)?.ValueLong ?? 0;
        }

        public List<WcfStatusType> StatusTypes { get; }
        public string UserDefinedFieldTitle01 { get; }
        public string UserDefinedFieldTitle02 { get; }
        public int IssuedToolsPastDueTimeMinutes { get; }
    }
}
