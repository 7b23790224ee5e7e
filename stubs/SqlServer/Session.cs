// SQL Server stand-in (see Program.cs): one client session, carried out on one PostgreSQL session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn
{
    /// <summary>One client connection: login, then SQL batches, RPC calls and transaction requests, on one PostgreSQL session.</summary>
    public sealed class Session
    {
        private const byte Done = 0xFD, DoneInProc = 0xFF, DoneProc = 0xFE;
        private static long sTransactions;

        private readonly TcpClient mClient;
        private TdsStream mTds;
        private NpgsqlConnection mPg;
        private string mLogin, mLoginDatabase, mDatabase;
        private bool mNoCount, mInTransaction, mBroken;
        private long mTransaction;

        public Session(TcpClient client)
        {
            mClient = client;
        }

        public void Run()
        {
            try
            {
                mTds = new TdsStream(mClient.GetStream());
                if (!Login())
                {
                    return;
                }
                while (!mBroken && mTds.Read() is { } message)
                {
                    var reply = new TdsWriter();
                    if ((message.Status & 0x18) != 0)
                    {
                        Reset(reply, (message.Status & 0x10) != 0);
                    }
                    switch (message.Type)
                    {
                        case 1:
                            Batch(reply, message.Data);
                            break;
                        case 3:
                            Rpc(reply, message.Data);
                            break;
                        case 14:
                            TransactionManager(reply, message.Data);
                            break;
                        case 6:
                            reply.Done(Done, TdsWriter.DoneAttention, 0, 0);
                            break;
                        default:
                            return;
                    }
                    mTds.Send(4, reply.ToArray());
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is SocketException || e is ObjectDisposedException))
                {
                    Console.Error.WriteLine(e);
                }
            }
            finally
            {
                mPg?.Dispose();
                mClient.Dispose();
            }
        }

        private bool Login()
        {
            if (mTds.Read() is not { Type: 0x12 })
            {
                return false;
            }
            // PRELOGIN reply: VERSION 15.0.2000, ENCRYPTION 2 (not supported), INSTOPT 0, THREADID, MARS 0.
            mTds.Send(4, new byte[]
            {
                0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0,
            });
            if (mTds.Read() is not { Type: 0x10 } login)
            {
                return false;
            }
            // LOGIN7: packet size at 8, OptionFlags2 at 25 (0x80: integrated security), then offset and
            // length of the user name at 40, the password at 44, the database at 68.
            var r = new TdsReader(login.Data, 8);
            int packetSize = r.I32();
            r.Position = 25;
            bool integrated = (r.B() & 0x80) != 0;
            string Text(int at)
            {
                r.Position = at;
                int offset = r.U16(), length = r.U16();
                r.Position = offset;
                return r.Unicode(length);
            }
            mLogin = Text(40);
            r.Position = 44;
            int passwordOffset = r.U16(), passwordLength = r.U16();
            var password = new TdsReader(login.Data, passwordOffset).Bytes(passwordLength * 2);
            for (int i = 0; i < password.Length; i++)
            {
                int b = password[i] ^ 0xA5;
                password[i] = (byte)(b << 4 | b >> 4);
            }
            string database = Text(68);
            mLoginDatabase = database.Length == 0 ? "master" : database;
            var reply = new TdsWriter();
            try
            {
                if (integrated)
                {
                    throw new TdsError(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14);
                }
                if (!Catalog.LoginValid(mLogin, System.Text.Encoding.Unicode.GetString(password)))
                {
                    throw new TdsError(18456, $"Login failed for user '{mLogin}'.", 14);
                }
                Catalog.Prepare(mLoginDatabase, IsAdministrator);
                Connect(mLoginDatabase);
            }
            catch (Exception e)
            {
                Error(reply, e);
                reply.Done(Done, TdsWriter.DoneError, 0, 0);
                mTds.Send(4, reply.ToArray());
                return false;
            }
            reply.EnvChange(1, mLoginDatabase, "");
            reply.EnvChange(7, TdsWriter.Collation, Array.Empty<byte>());
            reply.EnvChange(2, "us_english", "");
            reply.LoginAck();
            reply.EnvChange(4, packetSize.ToString(), "4096");
            reply.Done(Done, 0, 0, 0);
            mTds.Send(4, reply.ToArray());
            mTds.PacketSize = packetSize;
            return true;
        }

        private bool IsAdministrator => mLogin.Equals(Catalog.Administrator, StringComparison.OrdinalIgnoreCase);

        private void Connect(string database)
        {
            var connection = Catalog.Open(database);
            if (!Catalog.MayUse(connection, mLogin, database))
            {
                connection.Dispose();
                throw new TdsError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
            }
            mPg?.Dispose();
            mPg = connection;
            mDatabase = database;
        }

        /// <summary>sp_reset_connection: a pooled connection is handed out again.</summary>
        private void Reset(TdsWriter reply, bool keepTransaction)
        {
            if (mInTransaction && !keepTransaction)
            {
                Catalog.Execute(mPg, "ROLLBACK");
                mInTransaction = false;
            }
            mNoCount = false;
            if (!mDatabase.Equals(mLoginDatabase, StringComparison.OrdinalIgnoreCase))
            {
                Connect(mLoginDatabase);
            }
            reply.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
        }

        private void Batch(TdsWriter reply, byte[] data)
        {
            var r = new TdsReader(data);
            r.Headers();
            Run(reply, false, () => r.Unicode((data.Length - r.Position) / 2), () => new List<Param>());
        }

        private void Rpc(TdsWriter reply, byte[] data)
        {
            var r = new TdsReader(data);
            var parameters = new List<Param>();
            Run(reply, true, () =>
            {
                r.Headers();
                int length = r.U16();
                string procedure = length == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "") : r.Unicode(length);
                r.U16();
                while (!r.End)
                {
                    parameters.Add(r.Parameter());
                }
                if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0)
                {
                    throw new TdsError(2812, $"Could not find stored procedure '{procedure}'.");
                }
                return (string)parameters[0].Value;
            }, () => parameters.Skip(2).ToList());
        }

        private void Run(TdsWriter reply, bool rpc, Func<string> sql, Func<List<Param>> parameters)
        {
            int status = 0;
            try
            {
                var text = sql();
                Execute(reply, Translator.Translate(text, parameters()), rpc);
            }
            catch (Exception e)
            {
                Error(reply, e);
                status = TdsWriter.DoneError;
            }
            if (rpc)
            {
                reply.B(0x79);
                reply.I32(0);
            }
            reply.Done(rpc ? DoneProc : Done, status, 0, 0);
        }

        private void Execute(TdsWriter reply, List<Statement> statements, bool rpc)
        {
            byte done = rpc ? DoneInProc : Done;
            foreach (var s in statements)
            {
                switch (s.Kind)
                {
                    case Kind.Sql:
                        Query(reply, s, done);
                        continue;
                    case Kind.Block:
                        Execute(reply, s.Then, rpc);
                        continue;
                    case Kind.If:
                        bool condition = Guard(() =>
                        {
                            using var command = Command(s);
                            return Convert.ToInt32(command.ExecuteScalar()) == 1;
                        });
                        Execute(reply, condition ? s.Then : s.Else ?? new List<Statement>(), rpc);
                        continue;
                    case Kind.Use:
                        if (mInTransaction)
                        {
                            throw new TdsError(3902, "The stand-in cannot change the database inside a transaction.");
                        }
                        if (!Catalog.Exists(s.Name))
                        {
                            throw new TdsError(911, $"Database '{s.Name}' does not exist. Make sure that the name is entered correctly.");
                        }
                        var previous = mDatabase;
                        Catalog.Prepare(s.Name, false);
                        Connect(s.Name);
                        reply.EnvChange(1, s.Name, previous);
                        reply.Message(false, 5701, 0, $"Changed database context to '{s.Name}'.");
                        break;
                    case Kind.NoCount:
                        mNoCount = s.Value == "ON";
                        break;
                    case Kind.CreateDatabase:
                        Administrator("CREATE DATABASE");
                        Catalog.CreateDatabase(s.Name);
                        break;
                    case Kind.DropDatabase:
                        Administrator("DROP DATABASE");
                        Catalog.DropDatabase(s.Name);
                        break;
                    case Kind.AlterDatabase:
                        Administrator("ALTER DATABASE");
                        if (s.Value == "SINGLE_USER")
                        {
                            Catalog.Disconnect(s.Name, mPg.ProcessID);
                        }
                        break;
                    case Kind.CreateLogin:
                        Administrator("CREATE LOGIN");
                        Catalog.CreateLogin(s.Name, s.Value);
                        break;
                    case Kind.CreateUser:
                        if (!Catalog.LoginExists(s.Value))
                        {
                            throw new TdsError(15007, $"'{s.Value}' is not a valid login or you do not have permission.");
                        }
                        if (Guard(() => Catalog.Execute(mPg, "INSERT INTO standin.users (name, login) VALUES ($1, $2) ON CONFLICT DO NOTHING RETURNING 1", s.Name, s.Value)) == null)
                        {
                            throw new TdsError(15023, $"User, group, or role '{s.Name}' already exists in the current database.");
                        }
                        break;
                    case Kind.AddRoleMember:
                        if (Guard(() => Catalog.Execute(mPg, "UPDATE standin.users SET roles = array_append(array_remove(roles, $2), $2) WHERE name = $1::citext RETURNING 1", s.Value, s.Name)) == null)
                        {
                            throw new TdsError(15151, $"Cannot add the principal '{s.Value}', because it does not exist or you do not have permission.");
                        }
                        break;
                }
                reply.Done(done, TdsWriter.DoneMore, 0, 0);
            }
        }

        private void Administrator(string what)
        {
            if (!IsAdministrator)
            {
                throw new TdsError(262, $"{what} permission denied in database '{mDatabase}'.", 14);
            }
        }

        /// <summary>Inside a transaction a failed statement is undone alone, as SQL Server does.</summary>
        private T Guard<T>(Func<T> work)
        {
            if (!mInTransaction)
            {
                return work();
            }
            Catalog.Execute(mPg, "SAVEPOINT standin_statement");
            try
            {
                var result = work();
                Catalog.Execute(mPg, "RELEASE SAVEPOINT standin_statement");
                return result;
            }
            catch (PostgresException e) when (e.SqlState != "40001" && e.SqlState != "40P01")
            {
                Catalog.Execute(mPg, "ROLLBACK TO SAVEPOINT standin_statement");
                throw;
            }
        }

        private void Query(TdsWriter reply, Statement s, byte done)
        {
            long count = Guard(() =>
            {
                using var command = Command(s);
                using var reader = command.ExecuteReader();
                int rows = reader.FieldCount > 0 ? Send(reply, reader, s) : 0;
                reader.Close();
                foreach (var name in s.Declared)
                {
                    Catalog.Record(mPg, mDatabase, name);
                }
                return s.Command == 0xC1 ? rows : reader.RecordsAffected;
            });
            bool counted = !mNoCount && s.Command != 0;
            reply.Done(done, TdsWriter.DoneMore | (counted ? TdsWriter.DoneCount : 0), s.Command, counted ? count : 0);
        }

        /// <summary>Sends a result set, its columns named as the statement or the DDL wrote them.</summary>
        private int Send(TdsWriter reply, NpgsqlDataReader reader, Statement s)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var names = Catalog.Names(mDatabase);
            var columns = Enumerable.Range(0, reader.FieldCount).Select(i =>
            {
                string name = reader.GetName(i);
                name = name == "?column?" ? "" : s.Names.TryGetValue(name, out var written) || names.TryGetValue(name, out written) ? written : name;
                return Column.For(name, reader.GetFieldType(i), reader.GetDataTypeName(i), rows.Select(row => row[i]));
            }).ToList();
            reply.Rows(columns, rows);
            return rows.Count;
        }

        private NpgsqlCommand Command(Statement s)
        {
            var command = new NpgsqlCommand(s.Sql, mPg) { CommandTimeout = 0 };
            foreach (var p in s.Parameters)
            {
                var parameter = new NpgsqlParameter { Value = p.Value ?? DBNull.Value };
                if (p.Type is { } type)
                {
                    parameter.NpgsqlDbType = type;
                }
                else
                {
                    parameter.DataTypeName = "citext";
                }
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private void TransactionManager(TdsWriter reply, byte[] data)
        {
            var r = new TdsReader(data);
            r.Headers();
            int request = r.U16();
            try
            {
                switch (request)
                {
                    case 5:
                        Begin(reply, r.B());
                        break;
                    case 7:
                    case 8:
                        r.BVarChar();
                        End(reply, request == 7);
                        if (!r.End && (r.B() & 1) != 0)
                        {
                            Begin(reply, r.End ? 0 : r.B());
                        }
                        break;
                    default:
                        throw new TdsError(8501, "The stand-in takes part in neither savepoints nor distributed transactions.");
                }
                reply.Done(Done, 0, 0, 0);
            }
            catch (Exception e)
            {
                Error(reply, e);
                reply.Done(Done, TdsWriter.DoneError, 0, 0);
            }
        }

        private void Begin(TdsWriter reply, int isolation)
        {
            if (mInTransaction)
            {
                throw new TdsError(3902, "The stand-in does not nest transactions.");
            }
            var level = isolation switch { 1 => "READ UNCOMMITTED", 3 or 5 => "REPEATABLE READ", 4 => "SERIALIZABLE", _ => "READ COMMITTED" };
            Catalog.Execute(mPg, "BEGIN ISOLATION LEVEL " + level);
            mInTransaction = true;
            mTransaction = Interlocked.Increment(ref sTransactions);
            reply.EnvChange(8, BitConverter.GetBytes(mTransaction), Array.Empty<byte>());
        }

        private void End(TdsWriter reply, bool commit)
        {
            if (!mInTransaction)
            {
                throw new TdsError(commit ? 3902 : 3903, $"The {(commit ? "COMMIT" : "ROLLBACK")} TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            }
            mInTransaction = false;
            reply.EnvChange(commit ? (byte)9 : (byte)10, Array.Empty<byte>(), BitConverter.GetBytes(mTransaction));
            Catalog.Execute(mPg, commit ? "COMMIT" : "ROLLBACK");
        }

        private void Error(TdsWriter reply, Exception e)
        {
            switch (e)
            {
                case TdsError error:
                    reply.Message(true, error.Number, error.Severity, error.Message);
                    break;
                case PostgresException pg:
                    if (pg.SqlState is "40001" or "40P01" && mInTransaction)
                    {
                        End(reply, false);
                    }
                    var number = pg.SqlState switch
                    {
                        "23505" => 2627, "23503" or "23514" => 547, "23502" => 515, "42P01" => 208, "42703" => 207, "42601" => 102,
                        "42883" => 195, "22001" => 8152, "22003" => 8115, "22P02" => 245, "22007" or "22008" => 241, "22012" => 8134,
                        "40001" or "40P01" => 1205, "42P07" => 2714, "42701" => 2705, "42P04" => 1801, "3D000" => 911, _ => 50000,
                    };
                    mBroken = pg.SqlState.StartsWith("57P") || pg.SqlState.StartsWith("08");
                    reply.Message(true, number, mBroken ? (byte)20 : (byte)16, pg.MessageText + (pg.Detail == null ? "" : " " + pg.Detail));
                    break;
                default:
                    mBroken = e is NpgsqlException;
                    reply.Message(true, 50000, mBroken ? (byte)20 : (byte)16, e.Message);
                    break;
            }
        }
    }
}
