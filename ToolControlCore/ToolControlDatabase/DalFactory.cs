using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Transactions;

namespace ToolControlDatabase
{
    /// <summary>
    /// Creates the data layer's SQL Server connections, commands and parameters
    /// (System.Data.SqlClient).
    /// </summary>
    public static class DalFactory
    {
        /// <summary>
        /// The SQL Server editions the code names: the full server the service uses and the desktop
        /// engine Service_Config creates databases on. Both are reached through SqlClient alike.
        /// </summary>
        public enum SQLEngineType
        {
            SqlServer,
            MSDE
        }

        public static SQLEngineType SQLEngine { get; set; } = SQLEngineType.SqlServer;

        /// <summary>
        /// Integrated security: the server accepts the Windows account the process runs as. Mono has no
        /// Windows account to offer (SqlClient then fails to open with a SqlException), so on Linux the
        /// preferences use a SQL login (DatabaseUseWindowsAuthentication false).
        /// </summary>
        public static DbConnectionStringBuilder CreateSqlDatabaseConnectionString(string server, string database)
        {
            return new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, IntegratedSecurity = true };
        }

        public static DbConnectionStringBuilder CreateSqlDatabaseConnectionString(string server, string database, string user, string password)
        {
            return new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, UserID = user, Password = password };
        }

        public static DbConnection GetDbConnection(DbConnectionStringBuilder connectionString)
        {
            return GetDbConnection(connectionString.ConnectionString);
        }

        public static DbConnection GetDbConnection(string connectionString)
        {
            return new TransactionalConnection(connectionString);
        }

        public static DbCommand GetDbCommand(string sql, DbConnection connection)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            return command;
        }

        /// <summary>
        /// A null value is sent as SQL NULL.
        /// </summary>
        public static DbParameter GetDbParameter(string name, SqlDbType type, object value)
        {
            return new SqlParameter(name, type) { Value = value ?? DBNull.Value };
        }
    }

    /// <summary>
    /// A SqlConnection that joins the ambient System.Transactions transaction through a SqlTransaction
    /// of its own. Mono's System.Transactions cannot finish SqlClient's own enlistment (disposing
    /// SqlClient's clone of the finished transaction rolls it back again, and the scope throws), so the
    /// SqlConnections underneath are opened with Enlist=false. As with SqlClient's enlistment, every
    /// connection opened in one transaction works on the same server session, which the end of the
    /// transaction commits or rolls back.
    /// </summary>
    internal sealed class TransactionalConnection : DbConnection
    {
        private static readonly Dictionary<string, TransactionSession> sSessions = new Dictionary<string, TransactionSession>();

        private readonly string mConnectionString;
        private SqlConnection mOwn;
        private SqlConnection mConnection;
        private TransactionSession mSession;

        public TransactionalConnection(string connectionString)
        {
            mConnectionString = new SqlConnectionStringBuilder(connectionString) { Enlist = false }.ConnectionString;
            mOwn = new SqlConnection(mConnectionString);
        }

        public override string ConnectionString
        {
            get => mConnectionString;
            set => throw new NotSupportedException("The connection string is fixed when DalFactory creates the connection.");
        }

        public override string Database => Current.Database;
        public override string DataSource => Current.DataSource;
        public override string ServerVersion => Current.ServerVersion;
        public override ConnectionState State => mConnection?.State ?? ConnectionState.Closed;

        private SqlConnection Current => mConnection ?? mOwn;

        private SqlTransaction Transaction => mSession != null && !mSession.Ended ? mSession.Transaction : null;

        public override void ChangeDatabase(string databaseName) => Current.ChangeDatabase(databaseName);

        public override void Open()
        {
            if (mConnection != null)
            {
                throw new InvalidOperationException("The connection is already open.");
            }
            var ambient = System.Transactions.Transaction.Current;
            if (ambient == null)
            {
                mOwn.Open();
                mConnection = mOwn;
            }
            else
            {
                Join(ambient);
            }
        }

        public override void EnlistTransaction(System.Transactions.Transaction transaction)
        {
            if (mConnection == null)
            {
                throw new InvalidOperationException("The connection must be open to enlist.");
            }
            if (Transaction == null && transaction != null)
            {
                Join(transaction);
            }
        }

        public override void Close()
        {
            if (mConnection == null)
            {
                return;
            }
            if (mSession != null)
            {
                mSession.Leave();
                if (mConnection == mOwn)
                {
                    mOwn = new SqlConnection(mConnectionString);
                }
            }
            else
            {
                mConnection.Close();
            }
            mConnection = null;
            mSession = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
                mOwn.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel) => Current.BeginTransaction(isolationLevel);

        protected override DbCommand CreateDbCommand()
        {
            var command = Current.CreateCommand();
            command.Transaction = Transaction;
            return command;
        }

        /// <summary>
        /// Works on the transaction's session; the first connection of a transaction starts it on
        /// its own SqlConnection.
        /// </summary>
        private void Join(System.Transactions.Transaction transaction)
        {
            string key = transaction.TransactionInformation.LocalIdentifier;
            lock (sSessions)
            {
                if (!sSessions.TryGetValue(key, out mSession))
                {
                    if (mOwn.State != ConnectionState.Open)
                    {
                        mOwn.Open();
                    }
                    mSession = new TransactionSession(key, mOwn, transaction.IsolationLevel);
                    sSessions[key] = mSession;
                    transaction.EnlistVolatile(mSession, EnlistmentOptions.None);
                }
                mSession.Holders++;
            }
            if (mConnection == mOwn && mSession.Connection != mOwn)
            {
                mOwn.Close();
            }
            mConnection = mSession.Connection;
        }

        /// <summary>
        /// A transaction's server session: its SqlConnection and SqlTransaction, ended by the
        /// transaction's outcome.
        /// </summary>
        private sealed class TransactionSession : ISinglePhaseNotification
        {
            private readonly string mKey;

            public TransactionSession(string key, SqlConnection connection, System.Transactions.IsolationLevel isolation)
            {
                mKey = key;
                Connection = connection;
                var level = isolation == System.Transactions.IsolationLevel.Unspecified ? System.Data.IsolationLevel.ReadCommitted
                    : (System.Data.IsolationLevel)Enum.Parse(typeof(System.Data.IsolationLevel), isolation.ToString());
                Transaction = connection.BeginTransaction(level);
            }

            public SqlConnection Connection { get; }
            public SqlTransaction Transaction { get; }
            public bool Ended { get; private set; }

            /// <summary>
            /// The connections working on the session; the SqlConnection closes once the transaction
            /// has ended and none is left.
            /// </summary>
            public int Holders { get; set; }

            public void Leave()
            {
                lock (sSessions)
                {
                    if (--Holders > 0 || !Ended)
                    {
                        return;
                    }
                }
                Connection.Close();
            }

            public void Prepare(PreparingEnlistment preparingEnlistment) => preparingEnlistment.Prepared();

            public void Commit(Enlistment enlistment)
            {
                End(true);
                enlistment.Done();
            }

            public void Rollback(Enlistment enlistment)
            {
                End(false);
                enlistment.Done();
            }

            public void InDoubt(Enlistment enlistment)
            {
                End(false);
                enlistment.Done();
            }

            public void SinglePhaseCommit(SinglePhaseEnlistment singlePhaseEnlistment)
            {
                try
                {
                    End(true);
                    singlePhaseEnlistment.Committed();
                }
                catch (Exception e)
                {
                    singlePhaseEnlistment.Aborted(e);
                }
            }

            /// <summary>
            /// A transaction the server already rolled back (a deadlock victim) cannot commit; a
            /// rollback that fails leaves the server to roll back when the connection closes.
            /// </summary>
            private void End(bool commit)
            {
                bool unused;
                lock (sSessions)
                {
                    sSessions.Remove(mKey);
                    Ended = true;
                    unused = Holders == 0;
                }
                try
                {
                    if (commit)
                    {
                        if (Transaction.Connection == null)
                        {
                            throw new TransactionAbortedException("The server rolled the transaction back.");
                        }
                        Transaction.Commit();
                    }
                    else if (Transaction.Connection != null)
                    {
                        try
                        {
                            Transaction.Rollback();
                        }
                        catch (Exception e) when (e is SqlException || e is InvalidOperationException)
                        {
                        }
                    }
                }
                finally
                {
                    if (unused)
                    {
                        Connection.Close();
                    }
                }
            }
        }
    }
}
