using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using ToolControlDatabase;
using ToolControlSystem;
using ToolControlSystem.Enums;
using Xunit;

namespace BackEnd.Tests.Database
{
    /// <summary>
    /// The SQL Server stand-in (stubs/SqlServer) that .ci/run starts, reached through DalFactory and
    /// SqlClient. SQLSERVER_STANDIN and SQLSERVER_STANDIN_SA_PASSWORD name another one.
    /// </summary>
    internal static class StandIn
    {
        public static readonly string Server = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN") ?? "127.0.0.1,14330";
        public static readonly string SaPassword = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_SA_PASSWORD") ?? "StandIn#2024";

        /// <summary>An empty database of the test's own, dropped first if an earlier run left it.</summary>
        public static string NewDatabase(string name)
        {
            using (var master = Open("master"))
            {
                Execute(master, $"IF DB_ID(N'{name}') IS NOT NULL DROP DATABASE [{name}]");
                Execute(master, $"CREATE DATABASE [{name}]");
            }
            return name;
        }

        public static DbConnection Open(string database, string user = "sa", string password = null)
        {
            var connection = DalFactory.GetDbConnection(DalFactory.CreateSqlDatabaseConnectionString(Server, database, user, password ?? SaPassword));
            connection.Open();
            return connection;
        }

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
                return command.ExecuteNonQuery();
            }
        }

        public static object Scalar(DbConnection connection, string sql, params (string, SqlDbType, object)[] parameters)
        {
            using (var command = Command(connection, sql, parameters))
            {
                return command.ExecuteScalar();
            }
        }
    }

    public class StandInTests
    {
        [Fact]
        public void ParameterisedInsertAndSelectRoundTripKeepsValuesAndTypes()
        {
            using (var c = StandIn.Open(StandIn.NewDatabase("StandInRoundTrip")))
            {
                StandIn.Execute(c, "CREATE TABLE [dbo].[Items] (ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, Name NVARCHAR(50) NOT NULL, Active BIT NOT NULL DEFAULT ((0)), " +
                    "Added DATETIME NULL, Price DECIMAL(10,2) NULL, Weight FLOAT NULL, Photo VARBINARY(MAX) NULL, Tag UNIQUEIDENTIFIER NULL, Notes NVARCHAR(MAX) NULL)");
                var added = new DateTime(2024, 5, 6, 7, 8, 9);
                var photo = new byte[] { 0, 1, 254, 255 };
                var tag = Guid.NewGuid();
                var notes = new string('n', 5000);
                var id = StandIn.Scalar(c, "INSERT INTO Items (Name, Active, Added, Price, Weight, Photo, Tag, Notes) VALUES (@name, @active, @added, @price, @weight, @photo, @tag, @notes); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@name", SqlDbType.NVarChar, "Wrench ½\""), ("@active", SqlDbType.Bit, true), ("@added", SqlDbType.DateTime, added), ("@price", SqlDbType.Decimal, 12.34m),
                    ("@weight", SqlDbType.Float, null), ("@photo", SqlDbType.VarBinary, photo), ("@tag", SqlDbType.UniqueIdentifier, tag), ("@notes", SqlDbType.NVarChar, notes));

                using (var select = StandIn.Command(c, "SELECT * FROM Items WHERE name = @name AND Active = 1", ("@name", SqlDbType.NVarChar, "WRENCH ½\"")))
                using (var r = select.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(new[] { "ID", "Name", "Active", "Added", "Price", "Weight", "Photo", "Tag", "Notes" }, Enumerable.Range(0, r.FieldCount).Select(r.GetName));
                    Assert.Equal(id, r.GetInt32(0));
                    Assert.Equal("Wrench ½\"", r.GetString(1));
                    Assert.True(r.GetBoolean(2));
                    Assert.Equal(added, r.GetDateTime(3));
                    Assert.Equal(12.34m, r.GetDecimal(4));
                    Assert.True(r.IsDBNull(5));
                    Assert.Equal(photo, (byte[])r["Photo"]);
                    Assert.Equal(tag, r.GetGuid(7));
                    Assert.Equal(notes, r.GetString(8));
                    Assert.False(r.Read());
                }
            }
        }

        /// <summary>As WebServiceDb.GetToolsInDeviceFromSerialNumber reads: labels, then tools sorted with NULL first.</summary>
        [Fact]
        public void BatchReturnsTwoResultSetsAndSortsNullFirst()
        {
            using (var c = StandIn.Open(StandIn.NewDatabase("StandInTwoResults")))
            {
                StandIn.Execute(c, "CREATE TABLE Parameters (ID INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100) NOT NULL, ValueText NVARCHAR(MAX) NULL);" +
                    "CREATE TABLE Tools (ID INT NOT NULL PRIMARY KEY, SerialNumber NVARCHAR(50) NULL);" +
                    "CREATE TABLE ToolMaintenance (ToolID INT NOT NULL, DueDate DATETIME NULL)");
                StandIn.Execute(c, "INSERT INTO Parameters (Name, ValueText) VALUES ('ToolUserDefined1LabelService', 'Colour'), ('ToolUserDefined2LabelService', 'Size'), ('Other', 'x');" +
                    "INSERT INTO Tools VALUES (1, 'A'), (2, 'A'), (3, 'B');" +
                    "INSERT INTO ToolMaintenance VALUES (1, '2024-01-01'), (2, NULL)");
                var sql = @"SELECT ValueText FROM Parameters AS p
                WHERE p.NAME = @user01 OR p.NAME = @user02;" + @"  SELECT t.ID,
                tm.DueDate AS calDate
            FROM Tools AS t
            LEFT JOIN ToolMaintenance AS tm ON tm.ToolID = t.ID
            WHERE (t.SerialNumber = @serialNumber)
            ORDER BY tm.DueDate
            ";
                using (var command = StandIn.Command(c, sql, ("@user01", SqlDbType.NVarChar, "ToolUserDefined1LabelService"),
                    ("@user02", SqlDbType.NVarChar, "ToolUserDefined2LabelService"), ("@serialNumber", SqlDbType.NVarChar, "a")))
                using (var r = command.ExecuteReader())
                {
                    var labels = new List<string>();
                    while (r.Read())
                    {
                        labels.Add(r.GetString(0));
                    }
                    Assert.Equal(new[] { "Colour", "Size" }, labels.OrderBy(l => l));
                    Assert.True(r.NextResult());
                    Assert.True(r.Read());
                    Assert.Equal(2, r.GetInt32(0));
                    Assert.True(r.IsDBNull(r.GetOrdinal("calDate")));
                    Assert.True(r.Read());
                    Assert.Equal(1, r.GetInt32(0));
                    Assert.Equal(new DateTime(2024, 1, 1), r.GetDateTime(1));
                    Assert.False(r.Read());
                    Assert.Equal("calDate", r.GetName(1));
                }
            }
        }

        [Fact]
        public void TransactionScopeRollsBackUnlessCompletedAndSharesOneSession()
        {
            var db = StandIn.NewDatabase("StandInScope");
            using (var c = StandIn.Open(db))
            {
                StandIn.Execute(c, "CREATE TABLE Log (ID INT IDENTITY(1,1) PRIMARY KEY, Text NVARCHAR(50) NOT NULL)");
            }
            void Insert(string text)
            {
                using (var c = StandIn.Open(db))
                {
                    StandIn.Execute(c, "INSERT INTO Log (Text) VALUES (@text)", ("@text", SqlDbType.NVarChar, text));
                }
            }
            object Count(string text)
            {
                using (var c = StandIn.Open(db))
                {
                    return StandIn.Scalar(c, "SELECT COUNT(*) FROM Log WHERE Text = @text", ("@text", SqlDbType.NVarChar, text));
                }
            }

            using (new TransactionScope())
            {
                Insert("dropped");
                Assert.Equal(1, Count("dropped"));
            }
            Assert.Equal(0, Count("dropped"));
            Assert.Throws<SqlException>(() =>
            {
                using (var scope = new TransactionScope())
                {
                    Insert("failed");
                    Insert(null);
                    scope.Complete();
                }
            });
            Assert.Equal(0, Count("failed"));
            using (var scope = new TransactionScope())
            {
                Insert("kept");
                scope.Complete();
            }
            Assert.Equal(1, Count("kept"));
        }

        [Fact]
        public void SqlErrorArrivesAsSqlExceptionAndAsDatabaseCondition()
        {
            using (var c = StandIn.Open(StandIn.NewDatabase("StandInErrors")))
            {
                StandIn.Execute(c, "CREATE TABLE Codes (ID INT NOT NULL PRIMARY KEY)");
                var duplicate = Assert.Throws<SqlException>(() => StandIn.Execute(c, "INSERT INTO Codes VALUES (1); INSERT INTO Codes VALUES (1)"));
                Assert.Equal(2627, duplicate.Number);
                Assert.Contains("duplicate key", duplicate.Message);

                var wrapped = Assert.Throws<ToolControlException>(() => SqlErrorCatcher.SqlToToolControlWrapper(
                    () => StandIn.Scalar(c, "SELECT Code FROM Missing"), ConditionLocations.kDbUpdate));
                Assert.Equal(ConditionCodes.DatabaseError, wrapped.Condition.Condition);
                Assert.Equal(ConditionLocations.kDbUpdate, wrapped.Condition.Location);
                Assert.Equal(208, ((SqlException)wrapped.InnerException).Number);
                Assert.Equal(1, StandIn.Scalar(c, "SELECT COUNT(*) FROM Codes"));
            }
        }

        [Fact]
        public void SelectTopReturnsTheFirstRowsOfTheOrder()
        {
            using (var c = StandIn.Open(StandIn.NewDatabase("StandInTop")))
            {
                StandIn.Execute(c, "CREATE TABLE Numbers (N INT NOT NULL); INSERT INTO Numbers VALUES (1), (2), (3), (4), (5)");
                Assert.Equal(4, StandIn.Scalar(c, "SELECT TOP 1 N FROM Numbers WHERE N < @max ORDER BY N DESC", ("@max", SqlDbType.Int, 5)));
                Assert.Equal(2, StandIn.Scalar(c, "SELECT COUNT(*) FROM (SELECT TOP (2) N FROM Numbers ORDER BY N) AS t"));
            }
        }

        [Fact]
        public void WrongPasswordIsRefusedAsConnectionFailure()
        {
            var wrong = DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, "master", "sa", "not the password");
            var refused = Assert.Throws<ToolControlException>(() => SqlErrorCatcher.SqlToToolControlWrapper(() =>
            {
                using (var c = DalFactory.GetDbConnection(wrong))
                {
                    c.Open();
                }
            }, ConditionLocations.DiagnosticTestVM_DbConnectTest));
            Assert.Equal(ConditionCodes.DBConnectionFailure, refused.Condition.Condition);
            Assert.Equal(18456, ((SqlException)refused.InnerException).Number);
        }

        /// <summary>The statements Service_Config's database creation sends, and what the new login may reach.</summary>
        [Fact]
        public void CreatedLoginReachesTheDatabaseOnceItIsAUserThere()
        {
            string db = "StandInCreated", login = "standin_" + Guid.NewGuid().ToString("N").Substring(0, 8), password = "it's secret";
            using (var master = StandIn.Open("master"))
            {
                StandIn.Execute(master, $"IF DB_ID(N'{db}') IS NOT NULL DROP DATABASE [{db}]");
                Assert.Equal(DBNull.Value, StandIn.Scalar(master, "SELECT db_id(@dbName)", ("@dbName", SqlDbType.NVarChar, db)));
                Assert.Equal(DBNull.Value, StandIn.Scalar(master, "SELECT SUSER_ID(@loginName)", ("@loginName", SqlDbType.NVarChar, login)));
                StandIn.Execute(master, $"USE [MASTER] CREATE LOGIN [{login}] WITH PASSWORD = N'{password.Replace("'", "''")}'," +
                    "\r\n                    DEFAULT_DATABASE = MASTER, DEFAULT_LANGUAGE = US_ENGLISH, CHECK_EXPIRATION=OFF, CHECK_POLICY=ON");
                StandIn.Execute(master, $"USE [MASTER] CREATE DATABASE [{db}]");
                Assert.NotEqual(DBNull.Value, StandIn.Scalar(master, "SELECT db_id(@dbName)", ("@dbName", SqlDbType.NVarChar, db)));
                Assert.Throws<SqlException>(() => StandIn.Execute(master, $"USE [MASTER] CREATE LOGIN [{login}] WITH PASSWORD = N'other'"));
            }
            var unpooled = DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, db, login, password).ConnectionString + ";Pooling=false";
            Assert.Equal(4060, Assert.Throws<SqlException>(() => new SqlConnection(unpooled).Open()).Number);
            using (var admin = StandIn.Open(db))
            {
                StandIn.Execute(admin, $"CREATE USER [{login}] FOR LOGIN [{login}]");
                StandIn.Execute(admin, $"ALTER ROLE db_datareader ADD MEMBER [{login}]");
            }
            using (var user = StandIn.Open(db, login, password))
            {
                Assert.Equal(1, StandIn.Scalar(user, "SELECT 1"));
                Assert.Equal(262, Assert.Throws<SqlException>(() => StandIn.Execute(user, "CREATE DATABASE [StandInNotAllowed]")).Number);
            }
            using (var master = StandIn.Open("master"))
            {
                StandIn.Execute(master, $"USE [MASTER]; ALTER DATABASE [{db}] SET single_user with rollback immediate; DROP DATABASE [{db}]");
                Assert.Equal(DBNull.Value, StandIn.Scalar(master, "SELECT db_id(@dbName)", ("@dbName", SqlDbType.NVarChar, db)));
            }
        }
    }
}
