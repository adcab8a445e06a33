// Stand-in for the Oracle server: runs one connection's commands on its SQLite file (not the real client).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Oracle.ManagedDataAccess.Types;

namespace Oracle.ManagedDataAccess.Client
{
    internal sealed partial class OracleStandIn
    {
        internal sealed class Column
        {
            public string Name, Type;
            public long Pk;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        private readonly OracleConnection owner;
        private SqliteConnection sqlite;
        private long schemaVersion = -1;
        private Dictionary<string, (string Name, List<Column> Columns)> tables;
        private HashSet<string> rawColumns;

        public OracleStandIn(OracleConnection owner) => this.owner = owner;

        // A new database file gets schema.sql; every connection gets the stand-in functions.
        public void Attach(SqliteConnection connection)
        {
            sqlite = connection;
            schemaVersion = -1;
            // SQLite lets only one writer at a time into the whole file, where Oracle locks rows.
            // Writing sessions therefore wait here up to 60 seconds for each other and then fail.
            Raw("PRAGMA busy_timeout=60000; PRAGMA synchronous=NORMAL");
            if (!HasSchema())
            {
                Raw("PRAGMA journal_mode=WAL");
                // Another connection may be making the same new file: the check runs again under the write lock.
                Raw("BEGIN IMMEDIATE");
                try
                {
                    if (!HasSchema())
                    {
                        using (var stream = typeof(OracleStandIn).Assembly.GetManifestResourceStream("schema.sql"))
                        using (var reader = new StreamReader(stream))
                            Raw(reader.ReadToEnd());
                    }
                    Raw("COMMIT");
                }
                catch
                {
                    Raw("ROLLBACK");
                    throw;
                }
            }
            // Sysdate gives the local machine's time as text to the second. Oracle's SYSDATE is a
            // DATE value taken from the server clock.
            sqlite.CreateFunction("Sysdate", () => DateTime.Now.ToString(DateFormat, Inv));
            sqlite.CreateFunction("to_date", (object[] a) => ToDate(a));
            sqlite.CreateFunction("decode", (object[] a) => Decode(a));
            foreach (var routine in Routines)
            {
                var r = routine.Value;
                sqlite.CreateFunction(routine.Key.Replace('.', '_'), (object[] a) => ToDb(Invoke(r, a.Select(FromDb).ToList())));
            }
        }

        private bool HasSchema()
        {
            using (var cmd = RawCommand("select count(*) from sqlite_master where name='DUAL'"))
                return Convert.ToInt64(cmd.ExecuteScalar(), Inv) > 0;
        }

        private SqliteCommand RawCommand(string sql)
        {
            var cmd = sqlite.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = owner.CurrentTransaction?.Inner;
            return cmd;
        }

        private void Raw(string sql)
        {
            using (var cmd = RawCommand(sql))
                cmd.ExecuteNonQuery();
        }

        // The locks of this session go when the connection closes (best effort: a lock left behind
        // by a failure here is only stale).
        public void ReleaseLocks()
        {
            try
            {
                Exec("delete from SMOBJLOCKS where SESSIONID=@p0", sessionId);
            }
            catch (Exception e) when (e is OracleException || e is SqliteException)
            {
            }
        }

        public OracleDataReader Execute(OracleCommand cmd)
        {
            try
            {
                RefreshTables();
                if (cmd.CommandType == CommandType.StoredProcedure)
                    return CallProcedure(cmd);
                var statements = SqlDialect.Parse(cmd.CommandText, out bool block);
                Func<string, object> value = name =>
                {
                    int i = cmd.Parameters.IndexOf(name);
                    if (i < 0)
                        throw OracleException.Raise(1008, "not all variables bound (" + name + ")");
                    return ArgValue(cmd.Parameters[i]);
                };
                if (!block)
                    return statements.Count == 0 ? Empty(-1) : RunStatement(statements[0], value);
                // A block runs whole or not at all, as in Oracle.
                Raw("SAVEPOINT standin_block");
                try
                {
                    foreach (var st in statements)
                    {
                        if (SqlDialect.IsCall(st, out string name, out var args))
                            Invoke(FindRoutine(name), args.Select(a => SqlDialect.Literal(a, value)).ToList());
                        else
                            RunStatement(st, value).Dispose();
                    }
                }
                catch
                {
                    Raw("ROLLBACK TO standin_block");
                    Raw("RELEASE standin_block");
                    throw;
                }
                Raw("RELEASE standin_block");
                return Empty(-1);
            }
            catch (SqliteException e)
            {
                throw OracleException.From(e);
            }
        }

        private OracleDataReader RunStatement(List<Token> statement, Func<string, object> value)
        {
            var parameters = statement.Where(x => x.Kind == TokenKind.Param).Select(x => x.Text).Distinct()
                .ToDictionary(n => n, n => ToDb(value(n.Substring(1))));
            return Run(SqlDialect.Translate(statement, this), parameters);
        }

        private static OracleDataReader Empty(int recordsAffected)
        {
            return new OracleDataReader(new string[0], new Type[0], new List<object[]>(), recordsAffected);
        }

        // Runs one SQLite statement and reads its rows whole, typed by the declared column types.
        private OracleDataReader Run(string sql, IDictionary<string, object> parameters)
        {
            using (var cmd = RawCommand(sql))
            {
                foreach (var p in parameters)
                    cmd.Parameters.AddWithValue(p.Key, p.Value);
                using (var r = cmd.ExecuteReader())
                {
                    int n = r.FieldCount;
                    var names = new string[n];
                    var declared = new string[n];
                    for (int i = 0; i < n; i++)
                    {
                        // Column names come back upper-cased even for quoted aliases. Oracle keeps
                        // the case of a quoted alias such as "Title".
                        names[i] = r.GetName(i).ToUpperInvariant();
                        declared[i] = r.GetDataTypeName(i);
                    }
                    var rows = new List<object[]>();
                    while (r.Read())
                    {
                        var row = new object[n];
                        for (int i = 0; i < n; i++)
                        {
                            row[i] = r.GetValue(i);
                            // Before the first row a column without a declared type says BLOB.
                            if (declared[i] == "BLOB" && !(row[i] is DBNull) && !(row[i] is byte[]))
                                declared[i] = r.GetDataTypeName(i);
                        }
                        rows.Add(row);
                    }
                    var types = declared.Select(TypeOf).ToArray();
                    foreach (var row in rows)
                        for (int i = 0; i < n; i++)
                            row[i] = Typed(row[i], types[i]);
                    r.Close();
                    return new OracleDataReader(names, types, rows, r.RecordsAffected);
                }
            }
        }

        private static Type TypeOf(string declared)
        {
            string d = (declared ?? string.Empty).ToUpperInvariant();
            if (d.Contains("RAW") || d.Contains("BLOB"))
                return typeof(byte[]);
            if (d.Contains("DATE") || d.Contains("TIME"))
                return typeof(DateTime);
            if (d.Contains("CHAR") || d.Contains("CLOB") || d.Contains("TEXT"))
                return typeof(string);
            if (new[] { "NUM", "INT", "DEC", "REAL", "FLOA", "DOUB" }.Any(d.Contains))
                return typeof(decimal);
            return typeof(string);
        }

        // A stored SQLite value as the .NET value of the column type (left as it is when it does not convert).
        private static object Typed(object v, Type type)
        {
            // A value that does not convert stays as stored, so a column declared NUMBER can hand
            // back non-numeric text. Oracle would have refused such text when it was inserted,
            // with ORA-01722.
            if (v is DBNull || v.GetType() == type)
                return v;
            if (type == typeof(decimal))
                return v is long l ? (decimal)l : v is double d ? (decimal)d
                    : decimal.TryParse(v as string, NumberStyles.Float, Inv, out decimal m) ? m : v;
            if (type == typeof(DateTime))
                return ParseDate(v as string) ?? v;
            if (type == typeof(string))
                return v is double d ? ((decimal)d).ToString(Inv) : v is byte[] b ? Convert.ToHexString(b) : Convert.ToString(v, Inv);
            if (type == typeof(byte[]) && v is string s && s.Length % 2 == 0 && s.All(Uri.IsHexDigit))
                return Convert.FromHexString(s);
            return v;
        }

        private static object ParseDate(string s)
        {
            string[] formats = { DateFormat, "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss" };
            return DateTime.TryParseExact(s, formats, Inv, DateTimeStyles.None, out DateTime d) ? d : null;
        }

        // A parameter's value as a plain .NET value: null, string, decimal, DateTime or byte[].
        private static object ArgValue(OracleParameter p)
        {
            object v = FromClient(p.Value);
            if (v is byte[] b && p.OracleDbType == OracleDbType.Raw && p.Size > 0 && p.Size < b.Length)
                return b.Take(p.Size).ToArray();
            if ((p.OracleDbType == OracleDbType.Decimal || p.OracleDbType == OracleDbType.Int32) && v is string s
                && decimal.TryParse(s, NumberStyles.Float, Inv, out decimal m))
                return m;
            return v;
        }

        private static object FromClient(object v)
        {
            if (v is OracleDecimal od)
                return od.IsNull ? null : od.Value;
            if (v is OracleDate dt)
                return dt.IsNull ? null : dt.Value;
            if (v is DBNull || v is string s && s.Length == 0)
                return null;
            if (v is int || v is long || v is short || v is byte || v is double || v is float || v is uint || v is ulong)
                return Convert.ToDecimal(v, Inv);
            return v;
        }

        // An argument of a SQLite function as a plain .NET value.
        private static object FromDb(object v)
        {
            return v is long || v is double ? Convert.ToDecimal(v, Inv) : FromClient(v);
        }

        // A plain .NET value as SQLite stores it: '' is NULL, dates are text, numbers are numbers.
        private static object ToDb(object v)
        {
            v = FromClient(v);
            if (v == null)
                return DBNull.Value;
            if (v is DateTime d)
                return d.ToString(DateFormat, Inv);
            if (v is decimal m)
                return m == decimal.Truncate(m) && Math.Abs(m) < long.MaxValue ? (object)(long)m : (double)m;
            if (v is bool b)
                return b ? 1L : 0L;
            if (v is string || v is byte[])
                return v;
            return Convert.ToString(v, Inv);
        }

        // An output value as the real client gives it for the parameter's type.
        private static object OutValue(object v, OracleDbType type)
        {
            v = v is DBNull ? null : v;
            switch (type)
            {
                case OracleDbType.Decimal:
                case OracleDbType.Int32:
                    return v == null ? OracleDecimal.Null : new OracleDecimal(Convert.ToDecimal(v, Inv));
                case OracleDbType.Date:
                case OracleDbType.TimeStamp:
                    return v == null ? default(OracleDate) : new OracleDate(v as DateTime? ?? (DateTime)ParseDate(v as string));
                case OracleDbType.Char:
                case OracleDbType.Varchar2:
                case OracleDbType.NChar:
                case OracleDbType.NVarchar2:
                case OracleDbType.Clob:
                    return v == null ? DBNull.Value : Convert.ToString(v, Inv);
                default:
                    return v ?? DBNull.Value;
            }
        }

        // Helpers for the stand-in routines: @p0, @p1, ... take the arguments.
        private OracleDataReader Query(string sql, params object[] args)
        {
            return Run(sql, args.Select((a, i) => (a, i)).ToDictionary(x => "@p" + x.i.ToString(Inv), x => ToDb(x.a)));
        }

        private int Exec(string sql, params object[] args)
        {
            using (var r = Query(sql, args))
                return r.RecordsAffected;
        }

        private object Scalar(string sql, params object[] args)
        {
            using (var r = Query(sql, args))
                return r.Read() ? FromClient(r.GetValue(0)) : null;
        }

        // The file's tables and views with their columns, read again at the start of each command
        // when the schema has changed.
        private void RefreshTables()
        {
            long version;
            using (var cmd = RawCommand("PRAGMA schema_version"))
                version = Convert.ToInt64(cmd.ExecuteScalar(), Inv);
            if (version != schemaVersion)
            {
                var result = new Dictionary<string, (string Name, List<Column> Columns)>(StringComparer.OrdinalIgnoreCase);
                var names = new List<string>();
                using (var cmd = RawCommand("select name from sqlite_master where type in ('table','view') and name not like 'sqlite%'"))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        names.Add(r.GetString(0));
                foreach (string name in names)
                {
                    var columns = new List<Column>();
                    using (var cmd = RawCommand("select name, type, pk from pragma_table_info(@t) order by cid"))
                    {
                        cmd.Parameters.AddWithValue("@t", name);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                columns.Add(new Column { Name = r.GetString(0), Type = r.GetString(1), Pk = r.GetInt64(2) });
                    }
                    result[name] = (name, columns);
                }
                tables = result;
                rawColumns = new HashSet<string>(result.Values.SelectMany(t => t.Columns)
                    .Where(c => TypeOf(c.Type) == typeof(byte[])).Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
                schemaVersion = version;
            }
        }

        private (string Name, List<Column> Columns) Table(string name)
        {
            // An unknown table or view gives ORA-20001 with this text here. Oracle reports
            // ORA-00942 for it.
            if (name == null || !tables.TryGetValue(name, out var table))
                throw Refuse("Таблица или представление " + name + " не найдены");
            return table;
        }

        public bool IsTableOrRoutine(string name) => tables.ContainsKey(name) || Routines.ContainsKey(name);

        public bool IsRawColumn(string name) => rawColumns.Contains(name);

        public bool IsParameterlessFunction(string name)
        {
            return name.Equals("Sysdate", StringComparison.OrdinalIgnoreCase)
                || Routines.Any(r => r.Value.Formals.Length == 0 && r.Key.Replace('.', '_').Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        // A where-text handed to a procedure, in the SQLite dialect.
        private string Where(object condition)
        {
            string text = condition as string;
            return string.IsNullOrWhiteSpace(text) ? string.Empty : " where " + SqlDialect.Translate(SqlDialect.Tokenize(text), this);
        }

        private static OracleException Refuse(string message)
        {
            return OracleException.Raise(20001, message);
        }

        private static object ToDate(object[] a)
        {
            if (a.Length != 2)
                throw OracleException.Raise(909, "invalid number of arguments");
            if (a[0] is DBNull)
                return DBNull.Value;
            // Only the masks YYYY, HH24, MI, SS, DD and MM are translated to .NET format letters.
            // Oracle's other masks, such as MON, are not understood, and text that does not fit
            // the mask gives ORA-01861.
            string format = Convert.ToString(a[1], Inv).ToUpperInvariant()
                .Replace("YYYY", "yyyy").Replace("HH24", "H").Replace("MI", "m").Replace("SS", "s").Replace("DD", "d").Replace("MM", "M");
            if (!DateTime.TryParseExact(Convert.ToString(a[0], Inv), format, Inv, DateTimeStyles.None, out DateTime d))
                throw OracleException.Raise(1861, "literal does not match format string");
            return d.ToString(DateFormat, Inv);
        }

        // decode(x, a1, r1, ..., default); NULL matches NULL.
        private static object Decode(object[] a)
        {
            for (int i = 1; i + 1 < a.Length; i += 2)
                if (Same(a[0], a[i]))
                    return a[i + 1];
            return a.Length % 2 == 0 ? a[a.Length - 1] : DBNull.Value;
        }

        private static bool Same(object x, object y)
        {
            if (x is DBNull || y is DBNull)
                return x is DBNull && y is DBNull;
            string sx = Convert.ToString(x, Inv), sy = Convert.ToString(y, Inv);
            if (decimal.TryParse(sx, NumberStyles.Float, Inv, out decimal mx) && decimal.TryParse(sy, NumberStyles.Float, Inv, out decimal my))
                return mx == my;
            return sx == sy;
        }
    }
}
