// Stand-in for the Oracle client classes (Oracle.ManagedDataAccess.Client) the library calls, over SQLite (not the real client).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType
    {
        Blob = 102, Char = 104, Clob = 105, Date = 106, Decimal = 107, Int32 = 112,
        NChar = 117, NVarchar2 = 119, Raw = 120, RefCursor = 121, TimeStamp = 123, Varchar2 = 126
    }

    public sealed class OracleException : DbException
    {
        internal OracleException(int number, string message, Exception inner = null)
            : base(message, inner)
        {
            Number = number;
        }

        public int Number { get; }

        internal static OracleException Raise(int number, string text)
            => new OracleException(number, string.Format(CultureInfo.InvariantCulture, "ORA-{0:00000}: {1}", number, text));

        internal static OracleException From(SqliteException e)
        {
            string m = e.Message;
            // SQLite errors outside these mapped codes get Number 0 here, whereas the real client
            // reports the server's ORA error number.
            int n = e.SqliteExtendedErrorCode == 1555 || e.SqliteExtendedErrorCode == 2067 ? 1
                : e.SqliteExtendedErrorCode == 1299 ? 1400
                : m.Contains("no such table") || m.Contains("unknown database") ? 942
                : m.Contains("no such column") ? 904 : 0;
            string text = n == 1 ? "unique constraint violated (" + m + ")" : m;
            return new OracleException(n, n == 0 ? m : string.Format(CultureInfo.InvariantCulture, "ORA-{0:00000}: {1}", n, text), e);
        }
    }

    public sealed class OracleConnection : DbConnection
    {
        private string connectionString;

        public OracleConnection(string connectionString)
        {
            this.connectionString = connectionString;
            StandIn = new OracleStandIn(this);
        }

        internal OracleStandIn StandIn { get; }
        internal SqliteConnection Sqlite { get; private set; }
        internal OracleTransaction CurrentTransaction { get; set; }

        public override string ConnectionString { get => connectionString; set => connectionString = value; }

        public override string Database => string.Empty;
        public override string DataSource => FilePath;
        /// <summary>
        /// A fixed text here. The real client reports the version of the server it is connected to.
        /// </summary>
        public override string ServerVersion => "SQLite stand-in";
        public override ConnectionState State => Sqlite == null ? ConnectionState.Closed : ConnectionState.Open;

        private string FilePath
        {
            get
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
                return builder.TryGetValue("Data Source", out object path) ? Convert.ToString(path, CultureInfo.InvariantCulture) : null;
            }
        }

        public override void Open()
        {
            // Data Source is read here as a SQLite file path. The real client resolves it as an
            // Oracle connect identifier.
            string path = FilePath;
            if (string.IsNullOrEmpty(path))
                throw OracleException.Raise(12154, "TNS:could not resolve the connect identifier specified (no Data Source)");
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 60 };
            var sqlite = new SqliteConnection(builder.ToString());
            try
            {
                sqlite.Open();
                StandIn.Attach(sqlite);
            }
            catch (SqliteException e)
            {
                sqlite.Dispose();
                throw OracleException.From(e);
            }
            Sqlite = sqlite;
        }

        public override void Close()
        {
            if (Sqlite == null)
                return;
            try
            {
                if (CurrentTransaction != null)
                    CurrentTransaction.Rollback();
                StandIn.ReleaseLocks();
            }
            finally
            {
                Sqlite.Dispose();
                Sqlite = null;
                CurrentTransaction = null;
            }
        }

        public new OracleTransaction BeginTransaction() => (OracleTransaction)BeginDbTransaction(IsolationLevel.Unspecified);
        public new OracleCommand CreateCommand() => new OracleCommand { Connection = this };
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        /// <summary>
        /// The isolation level argument is ignored and IsolationLevel always reports ReadCommitted.
        /// The real client also accepts Serializable.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            CurrentTransaction = new OracleTransaction(this, Sqlite.BeginTransaction());
            return CurrentTransaction;
        }

        protected override DbCommand CreateDbCommand() => CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }

    public sealed class OracleTransaction : DbTransaction
    {
        private readonly OracleConnection connection;

        internal OracleTransaction(OracleConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; private set; }
        public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;
        protected override DbConnection DbConnection => connection;

        public override void Commit() => End(true);
        public override void Rollback() => End(false);

        private void End(bool commit)
        {
            var inner = Inner;
            Inner = null;
            connection.CurrentTransaction = null;
            try
            {
                if (commit)
                    inner.Commit();
                else
                    inner.Rollback();
            }
            catch (SqliteException e)
            {
                throw OracleException.From(e);
            }
            finally
            {
                inner.Dispose();
            }
        }
    }

    public sealed class OracleCommand : DbCommand
    {
        private readonly OracleParameterCollection parameters = new OracleParameterCollection();

        public override string CommandText { get; set; }
        /// <summary>
        /// Stored but never applied here. The real client stops a command that runs longer than
        /// this many seconds.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public new OracleConnection Connection { get; set; }
        // The stand-in always binds by name, as the library asks.
        public bool BindByName { set { } }
        public new OracleParameterCollection Parameters => parameters;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection { get => Connection; set => Connection = (OracleConnection)value; }

        protected override DbParameterCollection DbParameterCollection => parameters;

        // Transactions are implicit: a command runs in its connection's open transaction.
        protected override DbTransaction DbTransaction { get => Connection?.CurrentTransaction; set { } }

        /// <summary>
        /// Empty here. The real client asks the server to stop the running command.
        /// </summary>
        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        public override int ExecuteNonQuery()
        {
            using (var reader = Execute())
                return reader.RecordsAffected;
        }

        public override object ExecuteScalar()
        {
            using (var reader = Execute())
                return reader.FieldCount > 0 && reader.Read() ? reader.GetValue(0) : null;
        }

        public new OracleDataReader ExecuteReader() => Execute();
        /// <summary>
        /// The behavior argument is ignored, so flags such as CloseConnection or SingleRow have no
        /// effect here, unlike in the real client.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Execute();
        protected override DbParameter CreateDbParameter() => new OracleParameter();

        private OracleDataReader Execute() => Connection.StandIn.Execute(this);
    }

    public sealed class OracleParameter : DbParameter
    {
        private string parameterName = string.Empty;
        private string sourceColumn = string.Empty;

        internal OracleParameter()
        {
        }

        public OracleParameter(string parameterName, OracleDbType type)
        {
            ParameterName = parameterName;
            OracleDbType = type;
        }

        public OracleDbType OracleDbType { get; set; } = OracleDbType.Varchar2;
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override int Size { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }

        public override string ParameterName { get => parameterName; set => parameterName = value ?? string.Empty; }
        public override string SourceColumn { get => sourceColumn; set => sourceColumn = value ?? string.Empty; }

        public override void ResetDbType()
        {
        }
    }

    public sealed class OracleParameterCollection : DbParameterCollection
    {
        private readonly List<OracleParameter> items = new List<OracleParameter>();

        public override int Count => items.Count;
        public override object SyncRoot => items;

        public new OracleParameter this[int index] { get => items[index]; set => items[index] = value; }

        public OracleParameter Add(OracleParameter param)
        {
            items.Add(param);
            return param;
        }


        public override int Add(object value)
        {
            items.Add((OracleParameter)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains(value as OracleParameter);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        public override int IndexOf(object value) => items.IndexOf(value as OracleParameter);
        public override int IndexOf(string parameterName) => items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => items.Insert(index, (OracleParameter)value);
        public override void Remove(object value) => items.Remove(value as OracleParameter);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => items[index];
        protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => items[index] = (OracleParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = (OracleParameter)value;
    }

    // Rows are read whole when the command runs, typed by the declared column types.
    public sealed class OracleDataReader : DbDataReader
    {
        private readonly string[] names;
        private readonly Type[] types;
        private readonly List<object[]> rows;
        private int position = -1;
        private bool closed;

        internal OracleDataReader(string[] names, Type[] types, List<object[]> rows, int recordsAffected)
        {
            this.names = names;
            this.types = types;
            this.rows = rows;
            RecordsAffected = recordsAffected;
        }

        public override int FieldCount => names.Length;
        public override int RecordsAffected { get; }
        public override bool HasRows => rows.Count > 0;
        public override bool IsClosed => closed;
        public override int Depth => 0;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        private object[] Row => rows[position];

        public override bool Read()
        {
            if (closed || position >= rows.Count)
                return false;
            return ++position < rows.Count;
        }

        /// <summary>
        /// Always false here. The real client moves on to the next result set when a command
        /// returns several.
        /// </summary>
        public override bool NextResult() => false;
        public override void Close() => closed = true;
        public override string GetName(int ordinal) => names[ordinal];
        public override Type GetFieldType(int ordinal) => types[ordinal];
        public override string GetDataTypeName(int ordinal) => types[ordinal].Name;
        public override object GetValue(int ordinal) => Row[ordinal];
        public override bool IsDBNull(int ordinal) => Row[ordinal] is DBNull;
        public override IEnumerator GetEnumerator() => new DbEnumerator(this, false);

        public override int GetOrdinal(string name)
        {
            int i = Array.FindIndex(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
                throw new IndexOutOfRangeException(name);
            return i;
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(Row, values, n);
            return n;
        }

        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override Guid GetGuid(int ordinal) => new Guid((byte[])GetValue(ordinal));
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override string GetString(int ordinal) => Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
            => Copy((byte[])GetValue(ordinal), dataOffset, buffer, bufferOffset, length);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
            => Copy(GetString(ordinal).ToCharArray(), dataOffset, buffer, bufferOffset, length);

        private static long Copy<T>(T[] data, long dataOffset, T[] buffer, int bufferOffset, int length)
        {
            if (buffer == null)
                return data.Length;
            int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, n);
            return n;
        }
    }

    /// <summary>
    /// Only the parameterless constructor exists here. The real adapter also has constructors that
    /// take the select command text and a connection.
    /// </summary>
    public sealed class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter()
        {
        }

        public new OracleCommand SelectCommand { get => (OracleCommand)base.SelectCommand; set => base.SelectCommand = value; }
        public new OracleCommand InsertCommand { get => (OracleCommand)base.InsertCommand; set => base.InsertCommand = value; }
        public new OracleCommand UpdateCommand { get => (OracleCommand)base.UpdateCommand; set => base.UpdateCommand = value; }
        public new OracleCommand DeleteCommand { get => (OracleCommand)base.DeleteCommand; set => base.DeleteCommand = value; }
    }
}
