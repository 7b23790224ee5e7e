using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Transactions;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDatabase
{
    /// <summary>
    /// Runs database work and reports the SQL Server errors it meets as the product's conditions.
    /// </summary>
    public static class SqlErrorCatcher
    {
        /// <summary>SQL Server chose the session as a deadlock victim and rolled its transaction back.</summary>
        private const int Deadlock = 1205;
        private const int Runs = 3;

        /// <summary>Refusals of the login or of its database, and client-side login failures (number 0).</summary>
        private static readonly int[] LoginRefusals = { 0, 916, 4060, 18452, 18456, 18470, 18486, 18487, 18488 };

        private static readonly Random sRandom = new Random();

        /// <summary>
        /// Runs the action. A deadlock victim runs it again, up to three runs in all, since the server
        /// rolled its whole transaction back; the action must therefore start each run afresh. A
        /// SqlException, also one a transaction's end carries, becomes a ToolControlException at the
        /// location: DatabaseUnavailable when the server cannot be reached or the connection broke
        /// (severity 20 and above, or a timeout), DBConnectionFailure when the login or its database
        /// is refused, DatabaseError for any other error of a statement.
        /// </summary>
        public static void SqlToToolControlWrapper(Action action, ConditionLocations location)
        {
            for (int run = 1; ; run++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception e) when ((e as SqlException ?? (e as TransactionException)?.InnerException as SqlException) != null)
                {
                    var sql = e as SqlException ?? (SqlException)e.InnerException;
                    if (sql.Number == Deadlock && run < Runs)
                    {
                        Common.Log.Write($"Deadlock at {location}, run {run} of {Runs}: running again");
                        int pause;
                        lock (sRandom)
                        {
                            pause = sRandom.Next(50, 250);
                        }
                        Thread.Sleep(pause);
                        continue;
                    }
                    var code = sql.Class >= 20 || sql.Number == -2 ? ConditionCodes.DatabaseUnavailable
                        : LoginRefusals.Contains(sql.Number) ? ConditionCodes.DBConnectionFailure
                        : ConditionCodes.DatabaseError;
                    throw new ToolControlException(new ConditionInfo(code, location, sql.Message), sql);
                }
            }
        }
    }
}
