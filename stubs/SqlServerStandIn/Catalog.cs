// Stand-in for SQL Server for the project's jobs and tests; it is not a SQL engine.
// This file holds the catalog of databases kept in memory and the few statement shapes the jobs send,
// matched with regular expressions: USE, CREATE / RESTORE / DROP / ALTER DATABASE, WAITFOR DELAY
// and SELECT over sys.databases, sys.master_files, sys.database_files (and their old
// sysdatabases / sysaltfiles / sysfiles names) or over no table, with DB_ID, DB_NAME, SERVERPROPERTY,
// DATABASEPROPERTYEX, IS_SRVROLEMEMBER, @@VERSION, @@SERVERNAME and a few more. Any other statement
// completes with no rows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>The state of one connection that the statements read and change.</summary>
    internal sealed class Session
    {
        public int Spid;
        public string Login = "sa";
        public string Database = "master";
    }

    /// <summary>What one statement gives back.</summary>
    internal sealed class Result
    {
        public List<string> Columns;
        public List<object[]> Rows = new List<object[]>();
        public List<string> Messages = new List<string>();
        public string Error, NewDatabase;
        public int ErrorNumber;
        public TimeSpan Wait;

        public static Result Fail(int number, string format, params object[] args)
        {
            return new Result { ErrorNumber = number, Error = string.Format(format, args) };
        }
    }

    internal sealed class Database
    {
        public string Name;
        public int Id;
        public int State;           // 0 ONLINE, 1 RESTORING, 5 EMERGENCY, 6 OFFLINE
        public int UserAccess;      // 0 MULTI_USER, 1 SINGLE_USER, 2 RESTRICTED_USER
        public bool ReadOnly, Standby;
        public string Recovery = "FULL";
        public DateTime Created = DateTime.Now;
        public List<DatabaseFile> Files = new List<DatabaseFile>();
    }

    internal sealed class DatabaseFile
    {
        public int Id;
        public bool Log;
        public string Name, Path;
    }

    internal static class Catalog
    {
        #region Fields

        private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string Name = @"(\[(?:[^\]]|\]\])+\]|""[^""]+""|N?'(?:[^']|'')*'|[^\s;,()'""\[\]]+)";
        private const string Quoted = @"'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|""[^""]*""";
        private const string Literal = @"(N?'(?:[^']|'')*')";
        private const string DataFolder = @"C:\Program Files\Microsoft SQL Server\MSSQL15.MSSQLSERVER\MSSQL\DATA\";
        private const string ProductVersion = "15.0.2000.5";
        private const string CollationName = "SQL_Latin1_General_CP1_CI_AS";
        private static readonly string[] StateNames = { "ONLINE", "RESTORING", "RECOVERING", "RECOVERY_PENDING", "SUSPECT", "EMERGENCY", "OFFLINE" };
        private static readonly string[] AccessNames = { "MULTI_USER", "SINGLE_USER", "RESTRICTED_USER" };

        private static readonly object sync = new object();
        private static readonly List<Database> databases = new List<Database>();
        private static int nextId = 5;

        #endregion

        static Catalog()
        {
            string[] system = { "master", "master", "mastlog", "tempdb", "tempdev", "templog", "model", "modeldev", "modellog", "msdb", "MSDBData", "MSDBLog" };
            for (int i = 0; i < system.Length; i += 3)
            {
                Database d = new Database { Name = system[i], Id = i / 3 + 1, Recovery = system[i] == "model" ? "FULL" : "SIMPLE" };
                d.Files.Add(new DatabaseFile { Name = system[i + 1], Path = DataFolder + system[i + 1] + ".mdf" });
                d.Files.Add(new DatabaseFile { Name = system[i + 2], Path = DataFolder + system[i + 2] + ".ldf", Log = true });
                Number(d);
                databases.Add(d);
            }
        }

        internal static Database Find(string name)
        {
            lock (sync)
            {
                return databases.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        #region Statements

        /// <summary>Cuts a batch into statements at top-level semicolons and GO lines; comments are dropped.</summary>
        internal static List<string> Split(string sql)
        {
            string text = Regex.Replace(sql, Quoted + @"|--[^\n]*|/\*.*?\*/",
                m => m.Value.StartsWith("--") || m.Value.StartsWith("/*") ? new string(' ', m.Length) : m.Value, RegexOptions.Singleline);
            // A GO line with a repeat count becomes a single separator here, so the batch before
            // it runs once. In sqlcmd and Management Studio, GO n runs that batch n times.
            text = Regex.Replace(text, @"^[ \t]*GO[ \t]*\d*[ \t]*\r?$", ";", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return SplitTop(text, ";").Select(t => Regex.Replace(t, @"\s+GO\s*$", "", Opt).Trim()).Where(t => t.Length > 0).ToList();
        }

        internal static Result Execute(string statement, Session session, Dictionary<string, object> parameters)
        {
            lock (sync)
            {
                try
                {
                    return Run(statement.Trim(), new Context { Session = session, Parameters = parameters });
                }
                catch (Exception e)
                {
                    return Result.Fail(50000, "The SQL Server stand-in could not answer this statement: {0}", e.Message);
                }
            }
        }

        private static Result Run(string s, Context c)
        {
            Match m;
            if ((m = Regex.Match(s, @"^USE\s+" + Name + @"\s*(.*)$", Opt)).Success)
            {
                Database d = Find(Unquote(m.Groups[1].Value));
                // A database that exists but is not ONLINE (restoring, offline, emergency) gets
                // the same 911 "does not exist" error here. SQL Server instead reports that the
                // database cannot be opened.
                if (d == null || d.State != 0)
                {
                    return Result.Fail(911, "Database '{0}' does not exist. Make sure that the name is entered correctly.", Unquote(m.Groups[1].Value));
                }
                c.Session.Database = d.Name;
                Result r = m.Groups[2].Value.Trim().Length > 0 ? Run(m.Groups[2].Value.Trim(), c) : new Result();
                r.NewDatabase = r.NewDatabase ?? d.Name;
                return r;
            }
            // No pause happens in this method. The delay is returned in Result.Wait and the
            // statement completes at once. SQL Server holds the batch for the whole delay.
            if ((m = Regex.Match(s, @"^WAITFOR\s+DELAY\s+N?'(\d+):(\d+):(\d+)(?:\.(\d+))?'", Opt)).Success)
            {
                return new Result { Wait = new TimeSpan(0, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), m.Groups[4].Success ? int.Parse(m.Groups[4].Value.PadRight(3, '0').Substring(0, 3)) : 0) };
            }
            if ((m = Regex.Match(s, @"^CREATE\s+DATABASE\s+" + Name + @"(.*)$", Opt)).Success)
            {
                return CreateDatabase(Unquote(m.Groups[1].Value), m.Groups[2].Value);
            }
            if ((m = Regex.Match(s, @"^RESTORE\s+(DATABASE|LOG)\s+" + Name + @"(.*)$", Opt)).Success)
            {
                return RestoreDatabase(m.Groups[1].Value.ToUpperInvariant() == "LOG", Unquote(m.Groups[2].Value), m.Groups[3].Value);
            }
            // Dropping a database that a session is using is not refused here. SQL Server refuses
            // to drop a database while it is in use.
            if ((m = Regex.Match(s, @"^DROP\s+DATABASE\s+(IF\s+EXISTS\s+)?(.+)$", Opt)).Success)
            {
                foreach (string name in SplitTop(m.Groups[2].Value, ","))
                {
                    Database d = Find(Unquote(name));
                    if (d == null && !m.Groups[1].Success)
                    {
                        return Result.Fail(3701, "Cannot drop the database '{0}', because it does not exist or you do not have permission.", Unquote(name));
                    }
                    if (d != null && d.Id <= 4)
                    {
                        return Result.Fail(3708, "Cannot drop the database '{0}' because it is a system database.", d.Name);
                    }
                    databases.Remove(d);
                }
                return new Result();
            }
            if ((m = Regex.Match(s, @"^ALTER\s+DATABASE\s+" + Name + @"\s+(SET|MODIFY)\s+(.*)$", Opt)).Success)
            {
                return AlterDatabase(m.Groups[1].Value.Equals("CURRENT", StringComparison.OrdinalIgnoreCase) ? c.Session.Database : Unquote(m.Groups[1].Value), m.Groups[3].Value);
            }
            if (Regex.IsMatch(s, @"^SELECT\b", Opt))
            {
                return Select(s, c);
            }
            return new Result();
        }

        private static Result CreateDatabase(string name, string rest)
        {
            if (Find(name) != null)
            {
                return Result.Fail(1801, "Database '{0}' already exists. Choose a different database name.", name);
            }
            // No data or log file is created or checked on disk. The FILENAME paths are only
            // recorded. SQL Server creates the files and fails if it cannot.
            Database d = new Database { Name = name, Id = nextId++ };
            Match logOn = Regex.Match(Mask(rest), @"\bLOG\s+ON\b", Opt);
            foreach (Match f in Regex.Matches(rest, @"\(([^()]*\bFILENAME\s*=\s*" + Literal + @"[^()]*)\)", Opt))
            {
                Match logical = Regex.Match(f.Groups[1].Value, @"(?:^|,)\s*NAME\s*=\s*" + Name, Opt);
                string path = Unquote(f.Groups[2].Value);
                d.Files.Add(new DatabaseFile
                {
                    Path = path,
                    Name = logical.Success ? Unquote(logical.Groups[1].Value) : Regex.Replace(path, @"^.*[\\/]|\.[^.\\/]*$", ""),
                    Log = (logOn.Success && f.Index > logOn.Index) || path.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase)
                });
            }
            DefaultFiles(d);
            databases.Add(d);
            return new Result();
        }

        private static Result RestoreDatabase(bool log, string name, string rest)
        {
            // The backup named in FROM is never opened, so a missing or unrelated backup file is
            // no error. RESTORE LOG is also accepted for a database that is ONLINE. SQL Server
            // needs the database to be restoring before it applies a log.
            Database d = Find(name);
            if (log && d == null)
            {
                return Result.Fail(3013, "RESTORE LOG is terminating abnormally. Database '{0}' does not exist.", name);
            }
            if (d == null)
            {
                d = new Database { Name = name, Id = nextId++ };
                databases.Add(d);
            }

            MatchCollection moves = Regex.Matches(rest, @"\bMOVE\s+" + Literal + @"\s+TO\s+" + Literal, Opt);
            if (!log && moves.Count > 0)
            {
                d.Files.Clear();
                foreach (Match move in moves)
                {
                    string path = Unquote(move.Groups[2].Value);
                    d.Files.Add(new DatabaseFile { Name = Unquote(move.Groups[1].Value), Path = path, Log = path.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase) });
                }
            }
            DefaultFiles(d);

            d.Standby = Regex.IsMatch(rest, @"\bSTANDBY\b", Opt);
            d.ReadOnly = d.Standby;
            d.State = Regex.IsMatch(rest, @"\bNORECOVERY\b", Opt) ? 1 : 0;

            Result r = new Result();
            foreach (DatabaseFile file in d.Files)
            {
                r.Messages.Add(string.Format("Processed 0 pages for database '{0}', file '{1}' on file 1.", d.Name, file.Name));
            }
            r.Messages.Add(string.Format("RESTORE {0} successfully processed 0 pages in 0.001 seconds (0.000 MB/sec).", log ? "LOG" : "DATABASE"));
            return r;
        }

        private static Result AlterDatabase(string name, string options)
        {
            Database d = Find(name);
            if (d == null)
            {
                return Result.Fail(5011, "User does not have permission to alter database '{0}', the database does not exist, or the database is not in a state that allows access checks.", name);
            }
            foreach (Match word in Regex.Matches(options, @"\b(ONLINE|OFFLINE|EMERGENCY|MULTI_USER|SINGLE_USER|RESTRICTED_USER|READ_ONLY|READ_WRITE|FULL|SIMPLE|BULK_LOGGED)\b", Opt))
            {
                string w = word.Value.ToUpperInvariant();
                int i;
                if ((i = Array.IndexOf(StateNames, w)) >= 0)
                {
                    d.State = i;
                }
                else if ((i = Array.IndexOf(AccessNames, w)) >= 0)
                {
                    d.UserAccess = i;
                }
                else if (w.StartsWith("READ_"))
                {
                    d.ReadOnly = w == "READ_ONLY";
                }
                else
                {
                    d.Recovery = w;
                }
            }
            return new Result();
        }

        private static void DefaultFiles(Database d)
        {
            if (d.Files.Count == 0)
            {
                d.Files.Add(new DatabaseFile { Name = d.Name, Path = DataFolder + d.Name + ".mdf" });
                d.Files.Add(new DatabaseFile { Name = d.Name + "_log", Path = DataFolder + d.Name + "_log.ldf", Log = true });
            }
            Number(d);
        }

        /// <summary>File ids as SQL Server gives them: the primary data file 1, the first log file 2, the rest from 3.</summary>
        private static void Number(Database d)
        {
            int next = 3;
            DatabaseFile primary = d.Files.FirstOrDefault(f => !f.Log), firstLog = d.Files.FirstOrDefault(f => f.Log);
            foreach (DatabaseFile f in d.Files)
            {
                f.Id = f == primary ? 1 : f == firstLog ? 2 : next++;
            }
            d.Files.Sort((a, b) => a.Id.CompareTo(b.Id));
        }

        #endregion

        #region SELECT

        private sealed class Context
        {
            public Session Session;
            public Dictionary<string, object> Parameters;
            public Dictionary<string, object> Db, File;
            public List<Context> Group;
            public Dictionary<string, char> Aliases = new Dictionary<string, char>(StringComparer.OrdinalIgnoreCase);

            public Context Row(Dictionary<string, object> db, Dictionary<string, object> file)
            {
                return new Context { Session = Session, Parameters = Parameters, Db = db, File = file, Aliases = Aliases };
            }
        }

        private static Result Select(string s, Context outer)
        {
            string mask = Mask(s);
            // DISTINCT is matched and then dropped, so duplicate rows are kept. SQL Server removes
            // them.
            Match head = Regex.Match(s, @"^SELECT\s+(?:ALL\s+|DISTINCT\s+)?(?:TOP\s*\(?\s*(\d+)\s*\)?\s+(?:PERCENT\s+)?)?", Opt);
            // TOP n PERCENT is taken here as a plain row count. For example, TOP 10 PERCENT gives
            // up to 10 rows. SQL Server would give a tenth of the rows.
            int top = head.Groups[1].Success ? int.Parse(head.Groups[1].Value) : int.MaxValue;

            // Only the select list, FROM, WHERE and the first ORDER BY key take effect. INTO,
            // GROUP BY, HAVING, OPTION, FOR and UNION only mark where the earlier parts end. So
            // SELECT INTO creates no table, and the query after a UNION is dropped.
            string[] keys = { "INTO", "FROM", "WHERE", "GROUP BY", "HAVING", "ORDER BY", "OPTION", "UNION", "FOR" };
            int[] at = new int[keys.Length], after = new int[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                Match k = new Regex(@"\b" + keys[i].Replace(" ", @"\s+") + @"\b", Opt).Match(mask, head.Length);
                at[i] = k.Success ? k.Index : -1;
                after[i] = k.Success ? k.Index + k.Length : -1;
            }
            Func<int, int> endOf = from => at.Where(a => a > from).DefaultIfEmpty(s.Length).Min();
            Func<string, string> part = key =>
            {
                int i = Array.IndexOf(keys, key);
                return at[i] < 0 ? null : s.Substring(after[i], endOf(at[i]) - after[i]);
            };
            string list = s.Substring(head.Length, endOf(head.Length - 1) - head.Length);
            string from = part("FROM"), where = part("WHERE");

            #region Rows of the tables named in FROM

            Context c = new Context { Session = outer.Session, Parameters = outer.Parameters };
            List<Context> rows = new List<Context>();
            char primary = '\0';
            bool empty = false;
            if (from == null)
            {
                rows.Add(c);
            }
            else
            {
                // ON conditions are never read. Rows come from the tables' kinds alone, each file
                // paired with its own database, whatever the join says.
                foreach (Match t in Regex.Matches(from, @"(?:^|(?<outer>\b(?:LEFT|RIGHT|FULL)\s+(?:OUTER\s+)?)?\bJOIN\b|,)\s*(?<table>(?:\[[^\]]*\]|[\w#@]+)(?:\s*\.\s*(?:\[[^\]]*\]|[\w#@]*))*)(?:\s+(?:AS\s+)?(?!(?:WITH|ON|INNER|LEFT|RIGHT|FULL|OUTER|CROSS|JOIN|WHERE)\b)(?<alias>\w+))?", Opt))
                {
                    string[] parts = t.Groups["table"].Value.Split('.').Select(p => Unquote(p)).ToArray();
                    string table = parts[parts.Length - 1].ToLowerInvariant();
                    char kind = table == "databases" || table == "sysdatabases" ? 'D'
                        : table == "master_files" || table == "sysaltfiles" ? 'F'
                        : table == "database_files" || table == "sysfiles" ? 'f' : table == "filegroups" || table == "data_spaces" ? 'G' : 'O';
                    c.Aliases[table] = kind;
                    if (t.Groups["alias"].Success)
                    {
                        c.Aliases[t.Groups["alias"].Value] = kind;
                    }
                    // Any table other than the database and file views listed above gives no rows
                    // here, for example a user table or a name that does not exist. SQL Server
                    // would return that table's rows or report an invalid object name. Only an
                    // outer-joined other table leaves the rows in place.
                    empty |= kind == 'O' && !t.Groups["outer"].Success;
                }
                primary = c.Aliases.ContainsValue('F') ? 'F' : c.Aliases.ContainsValue('f') ? 'f' : c.Aliases.ContainsValue('D') ? 'D' : 'O';
                foreach (Database d in empty ? new List<Database>() : databases)
                {
                    if (primary == 'D')
                    {
                        rows.Add(c.Row(DbRow(d), null));
                    }
                    else if (primary == 'F' || (primary == 'f' && string.Equals(d.Name, c.Session.Database, StringComparison.OrdinalIgnoreCase)))
                    {
                        rows.AddRange(d.Files.Select(f => c.Row(DbRow(d), FileRow(d, f))));
                    }
                }
            }
            rows = where == null ? rows : rows.Where(r => Condition(where, r)).ToList();
            // Only the first ORDER BY key is used, and later keys are ignored. SQL Server sorts by
            // every key in turn.
            Match order = part("ORDER BY") == null ? Match.Empty : Regex.Match(SplitTop(part("ORDER BY"), ",")[0], @"^\s*(.*?)(\s+DESC)?\s*$", Opt);
            if (order.Success)
            {
                rows = rows.OrderBy(r => Evaluate(order.Groups[1].Value, r), Comparer<object>.Create(Compare)).ToList();
                rows.Reverse(0, order.Groups[2].Success ? rows.Count : 0);
            }

            #endregion

            #region Columns and values

            List<string> items = SplitTop(list, ",");
            Result result = new Result { Columns = new List<string>() };
            List<string> expressions = new List<string>();
            foreach (string item in items.Select(i => i.Trim()))
            {
                string itemMask = Mask(item);
                Match star = Regex.Match(item, @"^(?:(\w+)\s*\.\s*)?\*$");
                Match alias = Regex.Match(itemMask, @"^(.*?[\w\)\]'""])\s+(?:AS\s+)?([A-Za-z_#][\w#$]*|\[_*\]|'_*'|""_*"")$", Opt);
                Match assign = Regex.Match(itemMask, @"^([A-Za-z_][\w]*|\[_*\])\s*=\s*(.+)$", Opt);
                if (star.Success)
                {
                    Dictionary<string, object> sample = primary == 'F' || primary == 'f' ? FileRow(databases[0], databases[0].Files[0]) : DbRow(databases[0]);
                    foreach (string column in sample.Keys)
                    {
                        result.Columns.Add(column);
                        expressions.Add(column);
                    }
                }
                else if (alias.Success && !(alias.Groups[2].Value.Equals("END", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(item, @"^CASE\b", Opt)))
                {
                    result.Columns.Add(Unquote(Text(item, alias.Groups[2])));
                    expressions.Add(Text(item, alias.Groups[1]));
                }
                else if (assign.Success)
                {
                    result.Columns.Add(Unquote(Text(item, assign.Groups[1])));
                    expressions.Add(Text(item, assign.Groups[2]));
                }
                else
                {
                    Match column = Regex.Match(item.Trim(), @"(?:^|\.)\s*(\[[^\]]*\]|[A-Za-z_]\w*)$");
                    result.Columns.Add(column.Success && Regex.IsMatch(item.Trim(), @"^[\w.\[\]\s]+$") && !item.Trim().StartsWith("@") ? Unquote(column.Groups[1].Value) : "");
                    expressions.Add(item);
                }
            }
            if (result.Columns.Count == 0)
            {
                result.Columns.Add("");
                expressions.Add("NULL");
            }

            // If any aggregate appears, all rows fold into one group, even with GROUP BY present.
            // For example, grouping files by database still yields one row. With no rows, COUNT
            // gives 0 and the other aggregates give NULL, as in SQL Server without GROUP BY.
            if (expressions.Any(e => Regex.IsMatch(e, @"\b(COUNT|SUM|MAX|MIN|AVG)\s*\(", Opt)))
            {
                Context group = rows.Count > 0 ? rows[0].Row(rows[0].Db, rows[0].File) : c.Row(null, null);
                group.Group = rows;
                rows = new List<Context> { group };
            }
            foreach (Context row in rows.Take(top))
            {
                result.Rows.Add(expressions.Select(e => Evaluate(e, row)).ToArray());
            }

            #endregion

            return result;
        }

        private static Dictionary<string, object> DbRow(Database d)
        {
            DatabaseFile primaryFile = d.Files.FirstOrDefault();
            int status = (d.Recovery == "SIMPLE" ? 8 : 0) | (d.State == 1 ? 32 : 0) | (d.State == 6 ? 512 : 0) | (d.ReadOnly ? 1024 : 0) | (d.UserAccess == 2 ? 2048 : 0) | (d.UserAccess == 1 ? 4096 : 0);
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "name", d.Name }, { "database_id", d.Id }, { "source_database_id", DBNull.Value }, { "owner_sid", new byte[] { 1 } },
                { "create_date", d.Created }, { "compatibility_level", (byte)150 }, { "collation_name", CollationName },
                { "user_access", (byte)d.UserAccess }, { "user_access_desc", AccessNames[d.UserAccess] }, { "is_read_only", d.ReadOnly },
                { "is_auto_close_on", false }, { "is_auto_shrink_on", false }, { "state", (byte)d.State }, { "state_desc", StateNames[d.State] },
                { "is_in_standby", d.Standby }, { "recovery_model", (byte)(d.Recovery == "FULL" ? 1 : d.Recovery == "BULK_LOGGED" ? 2 : 3) },
                { "recovery_model_desc", d.Recovery }, { "is_distributor", false }, { "is_published", false }, { "is_encrypted", false },
                { "replica_id", DBNull.Value }, { "group_database_id", DBNull.Value },
                { "dbid", (short)d.Id }, { "sid", new byte[] { 1 } }, { "mode", (short)0 }, { "status", status }, { "status2", 0 },
                { "crdate", d.Created }, { "category", 0 }, { "cmptlevel", (byte)150 }, { "filename", primaryFile == null ? (object)DBNull.Value : primaryFile.Path }, { "version", 904 }
            };
        }

        private static Dictionary<string, object> FileRow(Database d, DatabaseFile f)
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "database_id", d.Id }, { "file_id", f.Id }, { "type", (byte)(f.Log ? 1 : 0) }, { "type_desc", f.Log ? "LOG" : "ROWS" },
                { "data_space_id", f.Log ? 0 : 1 }, { "name", f.Name }, { "physical_name", f.Path }, { "state", (byte)(d.State == 6 ? 6 : 0) },
                { "state_desc", d.State == 6 ? "OFFLINE" : "ONLINE" }, { "size", 1024 }, { "max_size", -1 }, { "growth", 1024 },
                { "is_media_read_only", false }, { "is_read_only", d.ReadOnly }, { "is_percent_growth", false },
                { "fileid", (short)f.Id }, { "groupid", (short)(f.Log ? 0 : 1) }, { "filename", f.Path }, { "dbid", (short)d.Id },
                { "status", f.Log ? 0x42 : 0x2 }, { "maxsize", -1 }, { "perf", 0 }
            };
        }

        #endregion

        #region Expressions and conditions

        private static object Evaluate(string e, Context c)
        {
            e = e.Trim();
            string m = Mask(e);
            Match x;
            if (m.Length > 1 && m[0] == '(' && m.IndexOf(')') == m.Length - 1)
            {
                string inner = e.Substring(1, e.Length - 2).Trim();
                if (Regex.IsMatch(inner, @"^SELECT\b", Opt))
                {
                    Result sub = Select(inner, c);
                    return sub.Rows.Count > 0 ? sub.Rows[0][0] : DBNull.Value;
                }
                return Evaluate(inner, c);
            }
            if ((x = Regex.Match(m, @"^CASE\s+WHEN\s+(.+?)\s+THEN\s+(.+?)(?:\s+ELSE\s+(.+?))?\s+END$", Opt)).Success)
            {
                return Condition(Text(e, x.Groups[1]), c) ? Evaluate(Text(e, x.Groups[2]), c) : x.Groups[3].Success ? Evaluate(Text(e, x.Groups[3]), c) : DBNull.Value;
            }
            // Only +, &, |, * and / are recognized. Subtraction and % fall through to NULL. A
            // string added to a number is concatenated here: 'a' + 1 gives "a1", where SQL Server
            // tries to convert 'a' to int and fails.
            if ((x = Regex.Match(m, @"^(.+)([+&|])(.+)$", Opt)).Success || (x = Regex.Match(m, @"^(.+)([*/])(.+)$", Opt)).Success)
            {
                object a = Evaluate(Text(e, x.Groups[1]), c), b = Evaluate(Text(e, x.Groups[3]), c);
                if (a is DBNull || b is DBNull)
                {
                    return DBNull.Value;
                }
                if (a is string || b is string)
                {
                    return Convert.ToString(a) + Convert.ToString(b);
                }
                long la = Convert.ToInt64(a), lb = Convert.ToInt64(b);
                double da = Convert.ToDouble(a), db = Convert.ToDouble(b);
                bool whole = IsWhole(a) && IsWhole(b);
                string op = x.Groups[2].Value;
                return op == "&" ? (int)(la & lb) : op == "|" ? (int)(la | lb) : whole ? (object)(op == "+" ? la + lb : op == "*" ? la * lb : la / lb) : op == "+" ? da + db : op == "*" ? da * db : da / db;
            }
            if (Regex.IsMatch(e, @"^NULL$", Opt))
            {
                return DBNull.Value;
            }
            if (Regex.IsMatch(e, @"^-?\d+$|^-?\d*\.\d+$"))
            {
                double n = double.Parse(e, CultureInfo.InvariantCulture);
                return e.Contains(".") ? n : n >= int.MinValue && n <= int.MaxValue ? (object)(int)n : (long)n;
            }
            if (Regex.IsMatch(m, @"^N?'_*'$", Opt))
            {
                return Unquote(e);
            }
            if ((x = Regex.Match(e, @"^@@(\w+)$")).Success)
            {
                return Global(x.Groups[1].Value.ToUpperInvariant(), c);
            }
            if (e.StartsWith("@"))
            {
                object value;
                return c.Parameters.TryGetValue(e, out value) || c.Parameters.TryGetValue(e.Substring(1), out value) ? value ?? DBNull.Value : DBNull.Value;
            }
            if ((x = Regex.Match(m, @"^([\w.\[\]]+)\s*\((_*)\)$")).Success)
            {
                return Call(Unquote(Text(e, x.Groups[1]).Split('.').Last()).ToUpperInvariant(), Text(e, x.Groups[2]), c);
            }
            if ((x = Regex.Match(e, @"^(?:(\[[^\]]*\]|\w+)\s*\.\s*)*(\[[^\]]*\]|\w+)$")).Success)
            {
                string qualifier = x.Groups[1].Success ? Unquote(x.Groups[1].Captures[x.Groups[1].Captures.Count - 1].Value) : null;
                string column = Unquote(x.Groups[2].Value);
                char kind;
                if (qualifier == null || !c.Aliases.TryGetValue(qualifier, out kind))
                {
                    kind = '?';
                }
                object value;
                if (kind == 'G')
                {
                    // sys.filegroups joined to the files: data files are in PRIMARY, the log in none.
                    return c.File != null && !c.File["type"].Equals((byte)1) && column.Equals("name", StringComparison.OrdinalIgnoreCase) ? "PRIMARY" : (object)DBNull.Value;
                }
                if ((kind != 'D' && kind != 'O' && c.File != null && c.File.TryGetValue(column, out value)) || (kind != 'O' && c.Db != null && c.Db.TryGetValue(column, out value)))
                {
                    return value;
                }
            }
            return DBNull.Value;
        }

        private static object Call(string function, string inner, Context c)
        {
            List<string> args = SplitTop(inner, ",");
            Func<int, string> text = i => i < args.Count ? Convert.ToString(Evaluate(args[i], c)) : null;
            Func<int, Database> database = i => i < args.Count ? Find(text(i)) : Find(c.Session.Database);
            switch (function)
            {
                // TRY_CAST and TRY_CONVERT behave exactly like CAST and CONVERT. A value that
                // cannot convert throws, and Execute turns that into error 50000 instead of the
                // NULL SQL Server gives. CONVERT's style argument is ignored.
                case "CAST": case "TRY_CAST":
                    Match cast = Top(@"^(.+)\s+AS\s+(.+)$", inner);
                    return ConvertTo(Evaluate(Text(inner, cast.Groups[1]), c), Text(inner, cast.Groups[2]));
                case "CONVERT": case "TRY_CONVERT": return ConvertTo(Evaluate(args[1], c), args[0]);
                case "ISNULL": case "COALESCE": return args.Select(a => Evaluate(a, c)).FirstOrDefault(v => !(v is DBNull)) ?? DBNull.Value;
                case "DB_ID":
                    Database byName = database(0);
                    return byName == null ? (object)DBNull.Value : byName.Id;
                case "DB_NAME":
                    Database byId = args.Count == 0 ? Find(c.Session.Database) : databases.FirstOrDefault(d => d.Id.ToString() == text(0));
                    return byId == null ? (object)DBNull.Value : byId.Name;
                case "SERVERPROPERTY":
                    object property;
                    return ServerProperties.TryGetValue(text(0).ToLowerInvariant(), out property) ? property : DBNull.Value;
                case "DATABASEPROPERTYEX": case "DATABASEPROPERTY":
                    Database d = database(0);
                    Func<Database, object> read;
                    return d != null && DatabaseProperties.TryGetValue(text(1).ToLowerInvariant(), out read) ? read(d) : DBNull.Value;
                // Every role or permission check answers 1 here, whatever the login, role or
                // object. SQL Server answers per login and gives NULL for a role that does not
                // exist.
                case "IS_SRVROLEMEMBER": case "IS_MEMBER": case "IS_ROLEMEMBER": case "HAS_PERMS_BY_NAME": return 1;
                case "HAS_DBACCESS":
                    Database access = database(0);
                    return access == null ? (object)DBNull.Value : access.State == 0 ? 1 : 0;
                case "SUSER_SNAME": case "SUSER_NAME": case "ORIGINAL_LOGIN": return c.Session.Login;
                case "USER_NAME": return "dbo";
                case "GETDATE": case "SYSDATETIME": return DateTime.Now;
                case "GETUTCDATE": case "SYSUTCDATETIME": return DateTime.UtcNow;
                case "COUNT": case "SUM": case "MAX": case "MIN": case "AVG":
                    List<Context> group = c.Group ?? new List<Context> { c };
                    if (function == "COUNT")
                    {
                        return inner.Trim() == "*" ? group.Count : group.Count(r => !(Evaluate(inner, r) is DBNull));
                    }
                    List<object> values = group.Select(r => Evaluate(inner, r)).Where(v => !(v is DBNull)).OrderBy(v => v, Comparer<object>.Create(Compare)).ToList();
                    double sum = values.Sum(v => Convert.ToDouble(v));
                    return values.Count == 0 ? DBNull.Value : function == "MAX" ? values.Last() : function == "MIN" ? values.First()
                        : function == "AVG" ? sum / values.Count : values.All(IsWhole) ? (object)(long)sum : sum;
                // An unrecognized function name gives NULL here instead of the error SQL Server
                // raises.
                default: return DBNull.Value;
            }
        }

        private static object Global(string name, Context c)
        {
            switch (name)
            {
                case "VERSION": return "Microsoft SQL Server 2019 (RTM) - " + ProductVersion + " (X64) \n\tDeveloper Edition (64-bit) on a stand-in for the project's jobs (not a SQL engine)\n";
                case "SERVERNAME": return Environment.MachineName;
                case "SERVICENAME": return "MSSQLSERVER";
                case "SPID": return (short)c.Session.Spid;
                case "LANGUAGE": return "us_english";
                case "MICROSOFTVERSION": return (15 << 24) | 2000;
                // These counters are always 0, whatever earlier statements did. SQL Server tracks
                // open transactions, affected rows and the last error number.
                case "TRANCOUNT": case "ROWCOUNT": case "ERROR": return 0;
                default: return DBNull.Value;
            }
        }

        /// <summary>SERVERPROPERTY values (lower-case names); a name not listed, InstanceName among them, gives NULL.</summary>
        private static readonly Dictionary<string, object> ServerProperties = new Dictionary<string, object>
        {
            { "productversion", ProductVersion }, { "productlevel", "RTM" }, { "productmajorversion", "15" }, { "productminorversion", "0" },
            { "productbuild", "2000" }, { "edition", "Developer Edition (64-bit)" }, { "engineedition", 3 }, { "editionid", -2117995310 },
            { "machinename", Environment.MachineName }, { "servername", Environment.MachineName }, { "computernamephysicalnetbios", Environment.MachineName },
            { "isclustered", 0 }, { "ishadrenabled", 0 }, { "isintegratedsecurityonly", 0 }, { "issingleuser", 0 }, { "isfulltextinstalled", 0 },
            { "collation", CollationName }, { "lcid", 1033 }, { "sqlcharset", 1 }, { "sqlsortorder", 52 }, { "processid", Process.GetCurrentProcess().Id },
            { "buildclrversion", "v4.0.30319" }, { "resourceversion", "15.00.2000" }
        };

        /// <summary>DATABASEPROPERTYEX and DATABASEPROPERTY values (lower-case names); a name not listed gives NULL.</summary>
        private static readonly Dictionary<string, Func<Database, object>> DatabaseProperties = new Dictionary<string, Func<Database, object>>
        {
            { "status", d => StateNames[d.State] }, { "updateability", d => d.ReadOnly ? "READ_ONLY" : "READ_WRITE" },
            { "useraccess", d => AccessNames[d.UserAccess] }, { "recovery", d => d.Recovery }, { "collation", d => CollationName }, { "version", d => 904 },
            { "isinstandby", d => d.Standby ? 1 : 0 }, { "istrunclog", d => d.Recovery == "SIMPLE" ? 1 : 0 }, { "isoffline", d => d.State == 6 ? 1 : 0 },
            { "isinload", d => d.State == 1 ? 1 : 0 }, { "isinrecovery", d => d.State == 1 ? 1 : 0 }, { "isreadonly", d => d.ReadOnly ? 1 : 0 },
            { "issingleuser", d => d.UserAccess == 1 ? 1 : 0 }, { "isdboonly", d => d.UserAccess == 2 ? 1 : 0 }, { "isemergencymode", d => d.State == 5 ? 1 : 0 },
            { "isautoclose", d => 0 }, { "isautoshrink", d => 0 }, { "isfulltextenabled", d => 0 }, { "issuspect", d => 0 }, { "isshutdown", d => 0 }
        };

        /// <summary>CAST / CONVERT targets by type name; any other type converts to text.</summary>
        private static readonly Dictionary<string, Func<object, object>> Conversions = new Dictionary<string, Func<object, object>>
        {
            { "bit", v => v is string ? (object)((string)v == "1" || ((string)v).Equals("true", StringComparison.OrdinalIgnoreCase)) : Convert.ToBoolean(v) },
            { "tinyint", v => Convert.ToByte(v) }, { "smallint", v => Convert.ToInt16(v) }, { "int", v => Convert.ToInt32(v) }, { "bigint", v => Convert.ToInt64(v) },
            { "numeric", v => Convert.ToDecimal(v) }, { "decimal", v => Convert.ToDecimal(v) }, { "money", v => Convert.ToDecimal(v) },
            { "float", v => Convert.ToDouble(v) }, { "real", v => Convert.ToDouble(v) }, { "datetime", v => Convert.ToDateTime(v) },
            { "datetime2", v => Convert.ToDateTime(v) }, { "date", v => Convert.ToDateTime(v) }, { "smalldatetime", v => Convert.ToDateTime(v) },
            { "uniqueidentifier", v => v is Guid ? v : new Guid(Convert.ToString(v)) }, { "sql_variant", v => v },
            { "varbinary", v => v as byte[] ?? System.Text.Encoding.Unicode.GetBytes(Convert.ToString(v)) }
        };

        private static object ConvertTo(object value, string type)
        {
            Func<object, object> conversion;
            if (value is DBNull)
            {
                return value;
            }
            return Conversions.TryGetValue(Regex.Replace(type.Trim().ToLowerInvariant(), @"\s*\(.*$", ""), out conversion) ? conversion(value) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool Condition(string e, Context c)
        {
            e = e.Trim();
            string m = Mask(e);
            Match x;
            if (m.Length > 1 && m[0] == '(' && m.IndexOf(')') == m.Length - 1 && !Regex.IsMatch(e, @"^\(\s*SELECT\b", Opt))
            {
                return Condition(e.Substring(1, e.Length - 2), c);
            }
            List<string> any = SplitTop(e, @"\bOR\b");
            if (any.Count > 1)
            {
                return any.Any(p => Condition(p, c));
            }
            List<string> all = SplitTop(e, @"\bAND\b");
            if (all.Count > 1)
            {
                return all.All(p => Condition(p, c));
            }
            if ((x = Regex.Match(e, @"^NOT\s+(.+)$", Opt)).Success)
            {
                return !Condition(x.Groups[1].Value, c);
            }
            if ((x = Top(@"^EXISTS\s*\((_*)\)$", e)).Success)
            {
                return Select(Text(e, x.Groups[1]).Trim(), c).Rows.Count > 0;
            }
            if ((x = Top(@"^(.+?)\s+IS\s+(NOT\s+)?NULL$", e)).Success)
            {
                return (Evaluate(Text(e, x.Groups[1]), c) is DBNull) != x.Groups[2].Success;
            }
            if ((x = Top(@"^(.+?)\s+(NOT\s+)?IN\s*\((_*)\)$", e)).Success)
            {
                object value = Evaluate(Text(e, x.Groups[1]), c);
                string list = Text(e, x.Groups[3]);
                IEnumerable<object> candidates = Regex.IsMatch(list, @"^\s*SELECT\b", Opt)
                    ? Select(list.Trim(), c).Rows.Select(r => r[0])
                    : SplitTop(list, ",").Select(i => Evaluate(i, c));
                return candidates.Any(v => Compare(value, v) == 0 && !(v is DBNull) && !(value is DBNull)) != x.Groups[2].Success;
            }
            if ((x = Top(@"^(.+?)\s*(<>|!=|>=|<=|=|<|>)\s*(.+)$", e)).Success)
            {
                object a = Evaluate(Text(e, x.Groups[1]), c), b = Evaluate(Text(e, x.Groups[3]), c);
                if (a is DBNull || b is DBNull)
                {
                    return false;
                }
                int order = Compare(a, b);
                string op = x.Groups[2].Value;
                return op == "=" ? order == 0 : op == "<>" || op == "!=" ? order != 0 : op == ">=" ? order >= 0 : op == "<=" ? order <= 0 : op == "<" ? order < 0 : order > 0;
            }
            // A predicate not recognized above counts as true and filters nothing. LIKE is an
            // example. BETWEEN is another: its AND is split off first, and both halves end here.
            return true;
        }

        private static int Compare(object a, object b)
        {
            if (a is DBNull || b is DBNull)
            {
                return (a is DBNull ? 0 : 1) - (b is DBNull ? 0 : 1);
            }
            double da, db;
            if (double.TryParse(Convert.ToString(a is bool ? Convert.ToInt32(a) : a, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out da)
                && double.TryParse(Convert.ToString(b is bool ? Convert.ToInt32(b) : b, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out db)
                && !(a is string && b is string))
            {
                return da.CompareTo(db);
            }
            if (a is DateTime && b is DateTime)
            {
                return ((DateTime)a).CompareTo((DateTime)b);
            }
            return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture).TrimEnd(), Convert.ToString(b, CultureInfo.InvariantCulture).TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWhole(object v)
        {
            return v is byte || v is short || v is int || v is long || v is bool;
        }

        #endregion

        #region Text helpers

        /// <summary>
        /// The text with everything inside quotes, brackets and nested parentheses replaced by '_' (the
        /// outermost parentheses and the quote marks stay), so that patterns see only the top level.
        /// </summary>
        private static string Mask(string s)
        {
            char[] m = Regex.Replace(s, Quoted, q => q.Value[0] + new string('_', q.Length - 2) + q.Value[q.Length - 1]).ToCharArray();
            for (int i = 0, depth = 0; i < m.Length; i++)
            {
                bool open = m[i] == '(';
                depth -= m[i] == ')' ? 1 : 0;
                m[i] = depth > 0 ? '_' : m[i];
                depth += open ? 1 : 0;
            }
            return new string(m);
        }

        /// <summary>Matches a pattern against the masked text; the groups' positions hold for the text itself.</summary>
        private static Match Top(string pattern, string s)
        {
            return Regex.Match(Mask(s), pattern, Opt);
        }

        private static string Text(string s, Group g)
        {
            return g.Success ? s.Substring(g.Index, g.Length) : "";
        }

        private static List<string> SplitTop(string s, string separator)
        {
            List<string> parts = new List<string>();
            int start = 0;
            foreach (Match sep in Regex.Matches(Mask(s), separator, Opt))
            {
                parts.Add(s.Substring(start, sep.Index - start));
                start = sep.Index + sep.Length;
            }
            parts.Add(s.Substring(start));
            return parts.Where(p => p.Trim().Length > 0).ToList();
        }

        private static string Unquote(string s)
        {
            s = s.Trim();
            if (s.StartsWith("[") && s.EndsWith("]") && s.Length >= 2)
            {
                return s.Substring(1, s.Length - 2).Replace("]]", "]");
            }
            if (s.StartsWith("\"") && s.EndsWith("\"") && s.Length >= 2)
            {
                return s.Substring(1, s.Length - 2);
            }
            Match literal = Regex.Match(s, @"^N?'(.*)'$", Opt);
            return literal.Success ? literal.Groups[1].Value.Replace("''", "'") : s;
        }

        #endregion
    }
}
