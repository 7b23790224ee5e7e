/*
 * Static helpers for tests that use a SQL Server reached through DalFactory. The server and sa
 * password come from the environment when set; NewDatabase recreates an empty database over a
 * master connection, Open returns an open connection the caller disposes, and Command, Execute and
 * Scalar build parameterized commands on it and dispose them after one use.
 */
using System;
using System.Data;
using System.Data.Common;
using ToolControlDatabase;

namespace BackEnd.Tests.Database
{
    /// <summary>
    /// The SQL Server stand-in (stubs/SqlServer) that .ci/run starts, reached through DalFactory and
    /// SqlClient. SQLSERVER_STANDIN and SQLSERVER_STANDIN_SA_PASSWORD name another one.
    /// </summary>
    internal static class StandIn
    {
        /// <summary>
        /// An environment value, when present, replaces the built-in server for every test.
        /// </summary>
        public static readonly string Server = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN") ?? "127.0.0.1,14330";
        public static readonly string SaPassword = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_SA_PASSWORD") ?? "StandIn#2024";

        /// <summary>An empty database of the test's own, dropped first if an earlier run left it.</summary>
        public static string NewDatabase(string name)
        {
            using (var master = Open("master"))
            {
                // The name is placed in the SQL text, as a string and as a bracketed identifier,
                // so it has to be a plain database name.
                Execute(master, $"IF DB_ID(N'{name}') IS NOT NULL DROP DATABASE [{name}]");
                Execute(master, $"CREATE DATABASE [{name}]");
            }
            return name;
        }

        public static DbConnection Open(string database, string user = "sa", string password = null)
        {
            // The user defaults to sa, and a null password falls back to SaPassword; the
            // connection comes back open, and the caller disposes it.
            var connection = DalFactory.GetDbConnection(DalFactory.CreateSqlDatabaseConnectionString(Server, database, user, password ?? SaPassword));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Each (Name, Type, Value) tuple becomes one parameter, added in the order given.
        /// </summary>
        public static DbCommand Command(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            var command = DalFactory.GetDbCommand(sql, connection);
            foreach (var p in parameters)
            {
                command.Parameters.Add(DalFactory.GetDbParameter(p.Name, p.Type, p.Value));
            }
            return command;
        }

        public static int Execute(DbConnection connection, string sql, params (string, SqlDbType, object)[] parameters)
        {
            using (var command = Command(connection, sql, parameters))
            {
                // Returns the affected row count that the provider reports.
                return command.ExecuteNonQuery();
            }
        }

        public static object Scalar(DbConnection connection, string sql, params (string, SqlDbType, object)[] parameters)
        {
            using (var command = Command(connection, sql, parameters))
            {
                // Returns the first column of the first row, or null when there are no rows.
                return command.ExecuteScalar();
            }
        }
    }
}
