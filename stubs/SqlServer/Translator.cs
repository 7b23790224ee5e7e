// SQL Server stand-in (see Program.cs): the T-SQL the project sends, turned into PostgreSQL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    public enum Kind { Sql, If, Block, Use, CreateDatabase, AlterDatabase, DropDatabase, CreateLogin, CreateUser, AddRoleMember, NoCount, Nothing }

    /// <summary>One statement of a batch: PostgreSQL text, or a statement the stand-in carries out itself.</summary>
    public sealed class Statement
    {
        public Kind Kind;
        /// <summary>PostgreSQL text (Kind.Sql; for Kind.If the condition as a query giving 1 or 0).</summary>
        public string Sql;
        /// <summary>For Kind.Sql and Kind.If: the batch parameters behind $1, $2, ...</summary>
        public List<Param> Parameters = new List<Param>();
        /// <summary>Database, login, user or role name; Value is the password, login, member or option.</summary>
        public string Name, Value;
        /// <summary>The command code of the DONE token: 0xC1 select, 0xC3 insert, 0xC4 delete, 0xC5 update.</summary>
        public byte Command;
        /// <summary>Result column names as this statement writes them, by lower-case name.</summary>
        public Dictionary<string, string> Names = new Dictionary<string, string>();
        /// <summary>Table and column names this DDL statement defines.</summary>
        public List<string> Declared = new List<string>();
        public List<Statement> Then, Else;
    }

    /// <summary>
    /// Turns the T-SQL the project sends into PostgreSQL. Names are left unquoted, so PostgreSQL folds
    /// them to lower case and they match whatever case the SQL writes them in, as in SQL Server.
    /// </summary>
    public static class Translator
    {
        private enum T { Word, Name, Str, Num, Param, Op }

        private readonly record struct Tok(T Type, string Text)
        {
            public bool Is(string word) => (Type == T.Word || Type == T.Name) && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
            public bool IsOp(string op) => Type == T.Op && Text == op;
        }

        private static readonly HashSet<string> TableConstraints = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX" };
        private static readonly HashSet<string> AfterIf = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "TABLE", "INDEX", "VIEW", "DATABASE", "COLUMN", "CONSTRAINT", "PROCEDURE", "FUNCTION", "TRIGGER", "SCHEMA" };
        private static readonly HashSet<string> IfBody = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "BEGIN", "EXEC", "EXECUTE", "SET", "PRINT", "RETURN", "USE", "DECLARE", "IF", "TRUNCATE"
        };
        private static readonly HashSet<string> FixedDbRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter"
        };

        public static List<Statement> Translate(string sql, IReadOnlyList<Param> parameters)
        {
            var tokens = Tokenize(sql);
            int i = 0;
            return new Parser(tokens, parameters).Block(ref i, false);
        }

        private sealed class Parser
        {
            private readonly List<Tok> t;
            private readonly IReadOnlyList<Param> mParameters;

            public Parser(List<Tok> tokens, IReadOnlyList<Param> parameters)
            {
                t = tokens;
                mParameters = parameters;
            }

            public List<Statement> Block(ref int i, bool untilEnd)
            {
                var result = new List<Statement>();
                while (i < t.Count)
                {
                    if (t[i].IsOp(";"))
                    {
                        i++;
                    }
                    else if (untilEnd && t[i].Is("END"))
                    {
                        i++;
                        return result;
                    }
                    else
                    {
                        result.Add(One(ref i));
                    }
                }
                if (untilEnd)
                {
                    throw new TdsError(102, "Incorrect syntax: BEGIN without END.");
                }
                return result;
            }

            private Statement One(ref int i)
            {
                if (t[i].Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION"))))
                {
                    i++;
                    return new Statement { Kind = Kind.Block, Then = Block(ref i, true) };
                }
                if (t[i].Is("IF"))
                {
                    int start = ++i;
                    for (int depth = 0; i < t.Count && !(depth == 0 && i > start && t[i].Type == T.Word && IfBody.Contains(t[i].Text)); i++)
                    {
                        depth += t[i].IsOp("(") ? 1 : t[i].IsOp(")") ? -1 : 0;
                    }
                    var condition = t.GetRange(start, i - start);
                    condition.InsertRange(0, new[] { new Tok(T.Word, "SELECT"), new Tok(T.Word, "CASE"), new Tok(T.Word, "WHEN") });
                    condition.AddRange(new[] { new Tok(T.Word, "THEN"), new Tok(T.Num, "1"), new Tok(T.Word, "ELSE"), new Tok(T.Num, "0"), new Tok(T.Word, "END") });
                    var statement = Rewrite(condition);
                    statement.Kind = Kind.If;
                    if (i >= t.Count)
                    {
                        throw new TdsError(102, "Incorrect syntax near the end of IF.");
                    }
                    statement.Then = new List<Statement> { One(ref i) };
                    int next = i < t.Count && t[i].IsOp(";") ? i + 1 : i;
                    if (next < t.Count && t[next].Is("ELSE"))
                    {
                        i = next + 1;
                        statement.Else = new List<Statement> { One(ref i) };
                    }
                    return statement;
                }
                int begin = i;
                if (t[i].Is("USE"))
                {
                    i += 2;
                }
                else if (t[i].Is("SET") && i + 1 < t.Count && t[i + 1].Type == T.Word)
                {
                    while (i < t.Count && !t[i].Is("ON") && !t[i].Is("OFF"))
                    {
                        i++;
                    }
                    i++;
                }
                else
                {
                    for (int depth = 0, cases = 0; i < t.Count; i++)
                    {
                        var k = t[i];
                        if (depth == 0 && cases == 0 && i > begin && (k.IsOp(";") || k.Is("ELSE") || k.Is("END") || Starts(i, begin)))
                        {
                            break;
                        }
                        depth += k.IsOp("(") ? 1 : k.IsOp(")") ? -1 : 0;
                        cases += k.Is("CASE") ? 1 : k.Is("END") ? -1 : 0;
                    }
                }
                return Build(t.GetRange(begin, Math.Min(i, t.Count) - begin));
            }

            /// <summary>Whether the token at i begins a new statement of a batch written without semicolons.</summary>
            private bool Starts(int i, int first)
            {
                var k = t[i];
                if (k.Type != T.Word)
                {
                    return false;
                }
                var previous = t[i - 1];
                var head = t[first];
                switch (k.Text.ToUpperInvariant())
                {
                    case "CREATE": case "USE": case "DECLARE": case "EXEC": case "EXECUTE": case "BEGIN": case "IF" when !AfterIf.Contains(previous.Text) && !previous.Is("DROP"):
                        return true;
                    case "ALTER": case "DROP":
                        return !head.Is("ALTER");
                    case "INSERT": case "UPDATE": case "DELETE":
                        return !previous.Is("ON") && !previous.Is("FOR") && !head.Is("CREATE") && !head.Is("ALTER") && !head.Is("GRANT") && !head.Is("DENY") && !head.Is("REVOKE");
                    case "SELECT":
                        return head.Is("UPDATE") || head.Is("DELETE") || head.Is("SET") || (head.Is("INSERT") && Enumerable.Range(first, i - first).Any(j => t[j].Is("VALUES")) && previous.IsOp(")"));
                    default:
                        return false;
                }
            }

            private Statement Build(List<Tok> s)
            {
                string Word(int n) => n < s.Count ? s[n].Text.ToUpperInvariant() : "";
                string NameAt(int n) => n < s.Count ? s[n].Text : throw new TdsError(102, "Incorrect syntax near the end of the statement.");
                switch (Word(0) + " " + Word(1))
                {
                    case "CREATE DATABASE":
                        return new Statement { Kind = Kind.CreateDatabase, Name = NameAt(2) };
                    case "DROP DATABASE":
                        return new Statement { Kind = Kind.DropDatabase, Name = s.Last().Text };
                    case "ALTER DATABASE":
                        // Only SINGLE_USER is noted. Any other ALTER DATABASE option leaves Value
                        // empty and is not passed on, whereas SQL Server applies it.
                        return new Statement { Kind = Kind.AlterDatabase, Name = NameAt(2), Value = s.Any(k => k.Is("SINGLE_USER")) ? "SINGLE_USER" : "" };
                    case "CREATE LOGIN":
                    {
                        int password = s.FindIndex(k => k.Is("PASSWORD"));
                        if (password < 0 || password + 2 >= s.Count || s[password + 2].Type != T.Str)
                        {
                            throw new TdsError(15021, "The stand-in creates SQL logins only: CREATE LOGIN name WITH PASSWORD = N'...'.");
                        }
                        return new Statement { Kind = Kind.CreateLogin, Name = NameAt(2), Value = s[password + 2].Text.Replace("''", "'") };
                    }
                    case "CREATE USER":
                    {
                        int login = s.FindIndex(k => k.Is("LOGIN"));
                        return new Statement { Kind = Kind.CreateUser, Name = NameAt(2), Value = login > 0 ? NameAt(login + 1) : NameAt(2) };
                    }
                    case "ALTER ROLE":
                        // Only fixed database roles can be joined. ADD MEMBER on a user-defined
                        // role, or DROP MEMBER, gets error 15151, which SQL Server does not raise
                        // for a role that exists.
                        if (!Word(3).Equals("ADD") || !FixedDbRoles.Contains(NameAt(2)))
                        {
                            throw new TdsError(15151, $"Cannot alter the role '{NameAt(2)}', because it does not exist or you do not have permission.");
                        }
                        return new Statement { Kind = Kind.AddRoleMember, Name = NameAt(2).ToLowerInvariant(), Value = NameAt(5) };
                }
                if (Word(0) == "USE")
                {
                    return new Statement { Kind = Kind.Use, Name = NameAt(1) };
                }
                if (Word(0) == "SET")
                {
                    // Any SET option other than NOCOUNT, such as XACT_ABORT or ANSI_NULLS, becomes
                    // Kind.Nothing, whereas SQL Server applies it to the session.
                    return Word(1) == "NOCOUNT" ? new Statement { Kind = Kind.NoCount, Value = Word(2) } : new Statement { Kind = Kind.Nothing };
                }
                // Variables, EXEC, PRINT and transaction control are refused with error 102, while
                // SQL Server runs them. BEGIN TRAN reaches this point because One does not treat
                // it as a block.
                if (s[0].Type != T.Word || Word(0) is "DECLARE" or "EXEC" or "EXECUTE" or "BEGIN" or "COMMIT" or "ROLLBACK" or "SAVE" or "PRINT")
                {
                    throw new TdsError(102, $"The stand-in does not run T-SQL statements of this kind: '{s[0].Text}'.");
                }
                return Rewrite(s);
            }

            private Statement Rewrite(List<Tok> s)
            {
                var statement = new Statement();
                string head = s[0].Text.ToUpperInvariant();
                statement.Command = head switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
                int from = head == "SELECT" ? Find(s, 0, "FROM") : -1;
                foreach (var k in s.Take(from < 0 ? s.Count : from).Where(k => k.Type == T.Word || k.Type == T.Name))
                {
                    statement.Names.TryAdd(k.Text.ToLowerInvariant(), k.Text);
                }
                for (int i = s.Count - 2; i >= 0; i--)
                {
                    if (s[i].Is("dbo") && s[i + 1].IsOp("."))
                    {
                        s.RemoveRange(i, 2);
                    }
                    else if (s[i].Is("INFORMATION_SCHEMA") && s[i + 1].IsOp("."))
                    {
                        s[i] = new Tok(T.Word, "standin");
                    }
                    else if (s[i].Is("ISNULL") && s[i + 1].IsOp("("))
                    {
                        // COALESCE takes the common type of all its arguments, whereas SQL
                        // Server's ISNULL returns the type of its first argument, so the result's
                        // type and length can differ.
                        s[i] = new Tok(T.Word, "COALESCE");
                    }
                    else if (s[i].Is("COUNT_BIG") && s[i + 1].IsOp("("))
                    {
                        s[i] = new Tok(T.Word, "count");
                    }
                    else if (s[i].Is("COUNT") && s[i + 1].IsOp("("))
                    {
                        // COUNT is an int in SQL Server, a bigint in PostgreSQL.
                        int end = Close(s, i + 1);
                        end = end + 2 < s.Count && s[end + 1].Is("OVER") && s[end + 2].IsOp("(") ? Close(s, end + 2) : end;
                        s.Insert(end + 1, new Tok(T.Word, "AS integer)"));
                        s.Insert(i, new Tok(T.Word, "CAST("));
                    }
                }
                for (int i = 0; i < s.Count; i++)
                {
                    if (s[i].Is("@@IDENTITY"))
                    {
                        // @@IDENTITY is written as scope_identity(), though in SQL Server
                        // @@IDENTITY also returns identity values made by triggers outside the
                        // current scope.
                        s[i] = new Tok(T.Word, "scope_identity()");
                    }
                    else if (s[i].Is("CAST") && i + 1 < s.Count && s[i + 1].IsOp("("))
                    {
                        int close = Close(s, i + 1), depth = 0;
                        for (int j = close - 1; j > i + 1; j--)
                        {
                            depth += s[j].IsOp(")") ? 1 : s[j].IsOp("(") ? -1 : 0;
                            if (depth == 0 && s[j].Is("AS"))
                            {
                                MapType(s, j + 1);
                                break;
                            }
                        }
                    }
                }
                if (head == "CREATE" || head == "ALTER")
                {
                    Ddl(s, statement);
                }
                Top(s);
                NullsFirst(s);
                Output(s, head);
                statement.Sql = Render(s, statement);
                return statement;
            }

            /// <summary>Column types, IDENTITY, and the storage options PostgreSQL has no use for.</summary>
            private static void Ddl(List<Tok> s, Statement statement)
            {
                for (int i = s.Count - 1; i >= 0; i--)
                {
                    if (s[i].Is("CLUSTERED") || s[i].Is("NONCLUSTERED"))
                    {
                        s.RemoveAt(i);
                    }
                    else if ((s[i].Is("ON") || s[i].Is("TEXTIMAGE_ON")) && i + 1 < s.Count && s[i + 1].Is("PRIMARY") && !(i + 2 < s.Count && s[i + 2].Is("KEY")))
                    {
                        s.RemoveRange(i, 2);
                    }
                    else if (s[i].Is("WITH") && i + 1 < s.Count && s[i + 1].IsOp("("))
                    {
                        s.RemoveRange(i, Close(s, i + 1) - i + 1);
                    }
                    else if (s[i].Is("WITH") && i + 1 < s.Count && (s[i + 1].Is("CHECK") || s[i + 1].Is("NOCHECK")))
                    {
                        // Dropping WITH NOCHECK means PostgreSQL checks existing rows when the
                        // constraint is added, unlike SQL Server, where NOCHECK skips that check.
                        s.RemoveRange(i, 2);
                    }
                }
                if (s.Count < 4 || !s[1].Is("TABLE"))
                {
                    return;
                }
                statement.Declared.Add(s[2].Text);
                int open, end;
                if (s[0].Is("CREATE"))
                {
                    open = s.FindIndex(k => k.IsOp("("));
                    end = Close(s, open);
                }
                else if (s[3].Is("ADD"))
                {
                    open = 3;
                    end = s.Count;
                }
                else
                {
                    return;
                }
                var starts = new List<int> { open + 1 };
                for (int i = open + 1, depth = 0; i < end; i++)
                {
                    depth += s[i].IsOp("(") ? 1 : s[i].IsOp(")") ? -1 : 0;
                    if (depth == 0 && s[i].IsOp(","))
                    {
                        starts.Add(i + 1);
                    }
                }
                for (int n = starts.Count - 1; n >= 0; n--)
                {
                    int a = starts[n], b = n + 1 < starts.Count ? starts[n + 1] - 1 : end;
                    if (a >= b)
                    {
                        continue;
                    }
                    if (TableConstraints.Contains(s[a].Text) && s[a].Type == T.Word)
                    {
                        for (int i = b - 1; i >= a; i--)
                        {
                            if (s[i].Is("ASC") || s[i].Is("DESC"))
                            {
                                s.RemoveAt(i);
                            }
                        }
                    }
                    else
                    {
                        statement.Declared.Add(s[a].Text);
                        int identity = s.FindIndex(a, b - a, k => k.Is("IDENTITY"));
                        if (identity > 0)
                        {
                            bool seeded = identity + 5 < s.Count && s[identity + 1].IsOp("(") && s[identity + 5].IsOp(")");
                            // GENERATED BY DEFAULT accepts explicit values in the column, whereas
                            // SQL Server refuses them unless IDENTITY_INSERT is on.
                            var text = "GENERATED BY DEFAULT AS IDENTITY" + (seeded ? $" (START WITH {s[identity + 2].Text} INCREMENT BY {s[identity + 4].Text})" : "");
                            s.RemoveRange(identity, seeded ? 6 : 1);
                            s.Insert(identity, new Tok(T.Word, text));
                        }
                        MapType(s, a + 1);
                    }
                    if (s[0].Is("ALTER") && n > 0)
                    {
                        s.Insert(a, new Tok(T.Word, "ADD"));
                    }
                }
            }

            /// <summary>SELECT TOP n ... becomes SELECT ... LIMIT n at the end of that SELECT.</summary>
            private static void Top(List<Tok> s)
            {
                for (int i = 0; i + 2 < s.Count; i++)
                {
                    if (!s[i].Is("SELECT"))
                    {
                        continue;
                    }
                    int top = s[i + 1].Is("DISTINCT") ? i + 2 : i + 1;
                    if (top + 1 >= s.Count || !s[top].Is("TOP"))
                    {
                        continue;
                    }
                    int last = s[top + 1].IsOp("(") ? Close(s, top + 1) : top + 1;
                    var count = s.GetRange(top + 1, last - top);
                    s.RemoveRange(top, last - top + 1);
                    int end = i + 1;
                    for (int depth = 0; end < s.Count; end++)
                    {
                        if (s[end].IsOp("(")) depth++;
                        else if (s[end].IsOp(")") && depth-- == 0) break;
                        else if (depth == 0 && (s[end].IsOp(";") || s[end].Is("UNION") || s[end].Is("EXCEPT") || s[end].Is("INTERSECT"))) break;
                    }
                    s.Insert(end, new Tok(T.Word, "LIMIT"));
                    s.InsertRange(end + 1, count);
                }
            }

            /// <summary>SQL Server sorts NULL before every value; PostgreSQL sorts it last unless told.</summary>
            private static void NullsFirst(List<Tok> s)
            {
                for (int i = 0; i + 1 < s.Count; i++)
                {
                    if (!s[i].Is("ORDER") || !s[i + 1].Is("BY"))
                    {
                        continue;
                    }
                    for (int j = i + 2, depth = 0; ; j++)
                    {
                        bool stop = j >= s.Count || (depth == 0 && (s[j].IsOp(")") || s[j].IsOp(";") || s[j].Is("OFFSET") || s[j].Is("FETCH") || s[j].Is("LIMIT") || s[j].Is("FOR") || s[j].Is("UNION") || s[j].Is("OPTION")));
                        if (stop || (depth == 0 && s[j].IsOp(",")))
                        {
                            bool descending = s[j - 1].Is("DESC");
                            s.Insert(j, new Tok(T.Word, descending ? "NULLS LAST" : "NULLS FIRST"));
                            j++;
                            if (stop)
                            {
                                i = j;
                                break;
                            }
                            continue;
                        }
                        depth += s[j].IsOp("(") ? 1 : s[j].IsOp(")") ? -1 : 0;
                    }
                }
            }

            /// <summary>OUTPUT INSERTED.x becomes RETURNING x.</summary>
            private static void Output(List<Tok> s, string head)
            {
                int output = head is "INSERT" or "UPDATE" or "DELETE" ? Find(s, 0, "OUTPUT") : -1;
                if (output < 0)
                {
                    return;
                }
                int end = output + 1;
                while (end < s.Count && !new[] { "VALUES", "SELECT", "FROM", "WHERE", "DEFAULT" }.Any(w => s[end].Is(w)))
                {
                    end++;
                }
                var columns = s.GetRange(output + 1, end - output - 1);
                columns.RemoveAll(k => k.Is("INSERTED") || k.Is("DELETED"));
                columns.RemoveAll(k => k.IsOp("."));
                s.RemoveRange(output, end - output);
                // Both the INSERTED. and DELETED. prefixes are stripped, so UPDATE ... OUTPUT
                // DELETED.x returns the new value through RETURNING, unlike SQL Server, which
                // returns the old one.
                s.Add(new Tok(T.Word, "RETURNING"));
                s.AddRange(columns);
            }

            private static void MapType(List<Tok> s, int i)
            {
                if (i >= s.Count || (s[i].Type != T.Word && s[i].Type != T.Name))
                {
                    return;
                }
                int close = i + 1 < s.Count && s[i + 1].IsOp("(") ? Close(s, i + 1) : i;
                // Precision is capped at 6, PostgreSQL's maximum, and defaults to 6. SQL Server's
                // datetime2, datetimeoffset and time go to 7 digits and default to 7, so the last
                // 100 ns digit is lost.
                int precision = close > i && s[i + 2].Type == T.Num ? Math.Min(int.Parse(s[i + 2].Text), 6) : 6;
                // The type's length goes with it, so text longer than the declared length is kept
                // rather than rejected as in SQL Server. timestamp(3) keeps any millisecond, where
                // datetime rounds to steps of 1/300 second. Every FLOAT becomes double precision,
                // even FLOAT(n) with n up to 24, which SQL Server stores as real. TINYINT's range
                // of 0 to 255 widens to smallint's.
                string type = s[i].Text.ToUpperInvariant() switch
                {
                    "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" or "NTEXT" or "TEXT" or "SYSNAME" or "XML" => "citext",
                    "BIT" => "boolean",
                    "DATETIME" => "timestamp(3)",
                    "SMALLDATETIME" => "timestamp(0)",
                    "DATETIME2" => $"timestamp({precision})",
                    "DATETIMEOFFSET" => $"timestamptz({precision})",
                    "TIME" => $"time({precision})",
                    "VARBINARY" or "BINARY" or "IMAGE" => "bytea",
                    "UNIQUEIDENTIFIER" => "uuid",
                    "FLOAT" => "double precision",
                    "TINYINT" => "smallint",
                    "MONEY" => "numeric(19,4)",
                    "SMALLMONEY" => "numeric(10,4)",
                    _ => null,
                };
                if (type != null)
                {
                    s.RemoveRange(i, close - i + 1);
                    s.Insert(i, new Tok(T.Word, type));
                }
            }

            private string Render(List<Tok> s, Statement statement)
            {
                var text = new StringBuilder();
                for (int i = 0; i < s.Count; i++)
                {
                    var k = s[i];
                    if (i > 0 && !k.IsOp(".") && !s[i - 1].IsOp("."))
                    {
                        text.Append(' ');
                    }
                    switch (k.Type)
                    {
                        case T.Name:
                            text.Append('"').Append(k.Text.ToLowerInvariant().Replace("\"", "\"\"")).Append('"');
                            break;
                        case T.Str:
                            text.Append('\'').Append(k.Text).Append('\'');
                            break;
                        case T.Param:
                            var parameter = mParameters.FirstOrDefault(p => string.Equals(p.Name, k.Text, StringComparison.OrdinalIgnoreCase))
                                ?? throw new TdsError(137, $"Must declare the scalar variable \"{k.Text}\".", 15);
                            if (parameter.Value == null)
                            {
                                // A NULL is written in place: it then takes the type of whatever
                                // it meets (a column, a comparison, IS NULL), as SQL Server's does.
                                text.Append("NULL");
                                break;
                            }
                            int index = statement.Parameters.IndexOf(parameter);
                            if (index < 0)
                            {
                                statement.Parameters.Add(parameter);
                                index = statement.Parameters.Count - 1;
                            }
                            text.Append('$').Append(index + 1);
                            break;
                        default:
                            text.Append(k.Text);
                            break;
                    }
                }
                return text.ToString();
            }
        }

        private static int Find(List<Tok> s, int start, string word)
        {
            for (int i = start, depth = 0; i < s.Count; i++)
            {
                depth += s[i].IsOp("(") ? 1 : s[i].IsOp(")") ? -1 : 0;
                if (depth == 0 && s[i].Is(word))
                {
                    return i;
                }
            }
            return -1;
        }

        private static int Close(List<Tok> s, int open)
        {
            for (int i = open, depth = 0; i < s.Count; i++)
            {
                depth += s[i].IsOp("(") ? 1 : s[i].IsOp(")") ? -1 : 0;
                if (depth == 0)
                {
                    return i;
                }
            }
            throw new TdsError(102, "Incorrect syntax: missing ')'.");
        }

        private static List<Tok> Tokenize(string s)
        {
            var list = new List<Tok>();
            for (int i = 0; i < s.Length;)
            {
                char c = s[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '-' && At(s, i + 1, '-'))
                {
                    i = s.IndexOf('\n', i) is int e && e >= 0 ? e : s.Length;
                }
                else if (c == '/' && At(s, i + 1, '*'))
                {
                    i = s.IndexOf("*/", i + 2, StringComparison.Ordinal) is int e && e >= 0 ? e + 2 : s.Length;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && At(s, i + 1, '\'')))
                {
                    i = s.IndexOf('\'', i) + 1;
                    int from = i;
                    while (i < s.Length && !(s[i] == '\'' && !At(s, i + 1, '\'')))
                    {
                        i += s[i] == '\'' ? 2 : 1;
                    }
                    list.Add(new Tok(T.Str, s.Substring(from, Math.Min(i, s.Length) - from)));
                    i++;
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    var name = new StringBuilder();
                    for (i++; i < s.Length && !(s[i] == close && !At(s, i + 1, close)); i++)
                    {
                        name.Append(s[i]);
                        i += s[i] == close ? 1 : 0;
                    }
                    list.Add(new Tok(T.Name, name.ToString()));
                    i++;
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.' || ((s[i] == '+' || s[i] == '-') && (s[i - 1] == 'e' || s[i - 1] == 'E'))))
                    {
                        i++;
                    }
                    list.Add(new Tok(T.Num, s.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@'); i++)
                    {
                    }
                    var word = s.Substring(start, i - start);
                    list.Add(new Tok(word.StartsWith('@') && !word.StartsWith("@@") ? T.Param : T.Word, word));
                }
                else
                {
                    var two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    bool pair = two is "<>" or "!=" or ">=" or "<=" or "||";
                    list.Add(new Tok(T.Op, pair ? (two == "!=" ? "<>" : two) : c.ToString()));
                    i += pair ? 2 : 1;
                }
            }
            return list;
        }

        private static bool At(string s, int i, char c) => i < s.Length && s[i] == c;
    }
}
