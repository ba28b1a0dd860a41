// Stand-in for System.Data.SqlServerCe (SQL Server Compact 4.0), which is not served here.
// The local database is a SQLite file (Microsoft.Data.Sqlite over Debian's libsqlite3) at the
// path the connection string names. As in SQL CE, a command runs one statement: a command text
// holding more throws. It is rewritten only for the T-SQL the code uses: TOP n / TOP (n) becomes
// LIMIT n at the end of the statement, and WITH (NOLOCK) is dropped.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        internal readonly SqliteConnection Inner;
        private string _connectionString;

        public SqlCeConnection(string connectionString)
        {
            Inner = new SqliteConnection();
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => _connectionString;
            set { _connectionString = value ?? ""; Inner.ConnectionString = ToSqlite(_connectionString, SqliteOpenMode.ReadWrite); }
        }

        // Only "Data Source" is read; SQL CE's other keywords (password, max size, ...) have no
        // meaning for the SQLite file. No pooling, as in SQL CE: a pooled connection would keep a
        // deleted database file open, and a database rebuilt at the same path would be read-only.
        internal static string ToSqlite(string connectionString, SqliteOpenMode mode)
        {
            var source = "";
            foreach (var part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                var key = part.Substring(0, eq).Trim().ToLowerInvariant();
                if (key == "data source" || key == "datasource")
                    source = part.Substring(eq + 1).Trim().Trim('"');
            }
            return new SqliteConnectionStringBuilder { DataSource = source, Mode = mode, Pooling = false }.ToString();
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public override void Close() => Inner.Close();
        public override void Open() => Inner.Open();
        protected override DbCommand CreateDbCommand() => new SqlCeCommand("", this);
        /// <summary>
        /// The transaction returned is Microsoft.Data.Sqlite's own, not the SqlCeTransaction that
        /// SQL CE's connection returns, so code that casts it to SqlCeTransaction fails here.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        internal readonly SqliteCommand Inner = new SqliteCommand();
        private SqlCeConnection _connection;
        private string _text = "";

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public override string CommandText
        {
            get => _text;
            set { _text = value ?? ""; Inner.CommandText = Rewrite(_text); }
        }

        public new SqlCeConnection Connection
        {
            get => _connection;
            set { _connection = value; Inner.Connection = value?.Inner; }
        }

        protected override DbConnection DbConnection
        {
            get => Connection;
            set => Connection = (SqlCeConnection)value;
        }

        public new SqlCeParameterCollection Parameters => new SqlCeParameterCollection(Inner.Parameters);
        protected override DbParameterCollection DbParameterCollection => Inner.Parameters;
        protected override DbTransaction DbTransaction { get => Inner.Transaction; set => Inner.Transaction = (SqliteTransaction)value; }
        public override int CommandTimeout { get => Inner.CommandTimeout; set => Inner.CommandTimeout = value; }
        /// <summary>
        /// This value is stored but never passed to the inner command. A TableDirect command, which
        /// SQL CE supports, runs its table name as SQL text here.
        /// </summary>
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public override void Cancel() => Inner.Cancel();
        public override void Prepare() => Inner.Prepare();
        protected override DbParameter CreateDbParameter() => new SqlCeParameter(new SqliteParameter());
        public override int ExecuteNonQuery() => OneStatement().ExecuteNonQuery();
        public override object ExecuteScalar() => OneStatement().ExecuteScalar();
        public new SqlCeDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
        public new SqlCeDataReader ExecuteReader(CommandBehavior behavior) => new SqlCeDataReader(OneStatement().ExecuteReader(behavior));

        // SQL CE parses one statement per command and refuses a batch.
        private SqliteCommand OneStatement()
        {
            if (SplitOutsideQuotes(_text, ';').Count(s => s.Trim().Length > 0) > 1)
                throw new SqlCeException("There was an error parsing the query: a command holds one statement. [ " + _text + " ]");
            return Inner;
        }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

        private static readonly Regex Top = new Regex(@"\bTOP\s*(?:\(\s*(\d+)\s*\)|(\d+))", RegexOptions.IgnoreCase);
        private static readonly Regex NoLock = new Regex(@"\bWITH\s*\(\s*NOLOCK\s*\)", RegexOptions.IgnoreCase);

        // Rewrites each statement (split on ';' outside quotes); quoted literals are never touched.
        internal static string Rewrite(string sql)
        {
            var result = new StringBuilder();
            foreach (var statement in SplitOutsideQuotes(sql, ';'))
            {
                if (result.Length > 0) result.Append(';');
                string limit = null;
                var parts = SplitLiterals(statement);
                for (int i = 0; i < parts.Count; i += 2)
                {
                    parts[i] = NoLock.Replace(parts[i], "");
                    parts[i] = Top.Replace(parts[i], m =>
                    {
                        if (limit != null) return m.Value;
                        // Only the first TOP of a statement becomes the LIMIT, and the LIMIT
                        // always goes at the end of the whole statement. A TOP in a subquery
                        // therefore limits the outer query, and any later TOP is left as it
                        // stands. Example: SELECT TOP (5) a FROM t WITH (NOLOCK) WHERE b = 'TOP 3'
                        // becomes SELECT  a FROM t  WHERE b = 'TOP 3' LIMIT 5.
                        limit = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                        return "";
                    });
                }
                var text = string.Concat(parts);
                if (limit != null) text = text.TrimEnd() + " LIMIT " + limit;
                result.Append(text);
            }
            return result.ToString();
        }

        // Alternates text outside quotes (even indexes) with quoted literals (odd indexes).
        private static System.Collections.Generic.List<string> SplitLiterals(string sql)
        {
            var parts = new System.Collections.Generic.List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in sql)
            {
                if (c == '\'' && !quoted) { parts.Add(current.ToString()); current.Clear(); quoted = true; current.Append(c); continue; }
                current.Append(c);
                if (c == '\'' && quoted) { quoted = false; parts.Add(current.ToString()); current.Clear(); }
            }
            parts.Add(current.ToString());
            return parts;
        }

        // Splits outside quoted literals and -- comments.
        private static System.Collections.Generic.IEnumerable<string> SplitOutsideQuotes(string sql, char separator)
        {
            var current = new StringBuilder();
            bool quoted = false, comment = false;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (comment) comment = c != '\n';
                else if (c == '\'') quoted = !quoted;
                else if (!quoted && c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') comment = true;
                else if (c == separator && !quoted) { yield return current.ToString(); current.Clear(); continue; }
                current.Append(c);
            }
            yield return current.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// This exception carries only a message, unlike SQL CE's, which also has an Errors collection
    /// and native error numbers. Errors raised by SQLite itself come through as SqliteException.
    /// </summary>
    public sealed class SqlCeException : DbException
    {
        internal SqlCeException(string message) : base(message) { }
    }

    public sealed class SqlCeParameter : DbParameter
    {
        private readonly SqliteParameter _inner;
        public SqlCeParameter(string parameterName, object value) : this(new SqliteParameter(parameterName, value ?? DBNull.Value)) { }
        internal SqlCeParameter(SqliteParameter inner) { _inner = inner; }
        internal SqliteParameter Inner => _inner;
        public override DbType DbType { get => _inner.DbType; set => _inner.DbType = value; }
        public override ParameterDirection Direction { get => _inner.Direction; set => _inner.Direction = value; }
        public override bool IsNullable { get => _inner.IsNullable; set => _inner.IsNullable = value; }
        public override string ParameterName { get => _inner.ParameterName; set => _inner.ParameterName = value; }
        public override string SourceColumn { get => _inner.SourceColumn; set => _inner.SourceColumn = value; }
        public override object Value { get => _inner.Value; set => _inner.Value = value ?? DBNull.Value; }
        public override bool SourceColumnNullMapping { get => _inner.SourceColumnNullMapping; set => _inner.SourceColumnNullMapping = value; }
        public override int Size { get => _inner.Size; set => _inner.Size = value; }
        public override void ResetDbType() => _inner.ResetDbType();
    }

    /// <summary>
    /// Only Add(SqlCeParameter) is offered, where SQL CE's collection also has AddWithValue,
    /// indexers, Clear and the rest.
    /// </summary>
    public sealed class SqlCeParameterCollection
    {
        private readonly SqliteParameterCollection _inner;
        internal SqlCeParameterCollection(SqliteParameterCollection inner) { _inner = inner; }
        public SqlCeParameter Add(SqlCeParameter parameter) { _inner.Add(parameter.Inner); return parameter; }
    }

    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader _inner;
        internal SqlCeDataReader(SqliteDataReader inner) { _inner = inner; }
        /// <summary>
        /// Values come back with SQLite's types: an integer column gives Int64 where SQL CE gives
        /// Int32, so (int)reader[0] throws here while GetInt32 works.
        /// </summary>
        public override object this[int ordinal] => _inner[ordinal];
        public override object this[string name] => _inner[name];
        public override int Depth => _inner.Depth;
        public override int FieldCount => _inner.FieldCount;
        public override bool HasRows => _inner.HasRows;
        public override bool IsClosed => _inner.IsClosed;
        public override int RecordsAffected => _inner.RecordsAffected;
        public override bool GetBoolean(int ordinal) => _inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _inner.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => _inner.GetEnumerator();
        public override Type GetFieldType(int ordinal) => _inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => _inner.GetName(ordinal);
        public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
        public override string GetString(int ordinal) => _inner.GetString(ordinal);
        public override object GetValue(int ordinal) => _inner.GetValue(ordinal);
        public override int GetValues(object[] values) => _inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);
        public override bool NextResult() => _inner.NextResult();
        public override bool Read() => _inner.Read();
        public override DataTable GetSchemaTable() => _inner.GetSchemaTable();
        public override void Close() => _inner.Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeDataAdapter : DbDataAdapter
    {
        public SqlCeDataAdapter(SqlCeCommand selectCommand) { SelectCommand = selectCommand; }
    }

    public sealed class SqlCeEngine : IDisposable
    {
        public SqlCeEngine(string connectionString) { LocalConnectionString = connectionString; }
        public string LocalConnectionString { get; }

        // As SQL CE does, creating over an existing file fails.
        public void CreateDatabase()
        {
            string path;
            using (var probe = new SqlCeConnection(LocalConnectionString))
                path = probe.Inner.DataSource;
            if (System.IO.File.Exists(path))
                throw new InvalidOperationException("The database file already exists: " + path);
            System.IO.File.Delete(path + "-wal");
            System.IO.File.Delete(path + "-shm");
            using (var create = new SqliteConnection(SqlCeConnection.ToSqlite(LocalConnectionString, SqliteOpenMode.ReadWriteCreate)))
            {
                create.Open();
                // Write-ahead logging lets a writer save while another connection's reader is open,
                // as SQL CE does (the add-in writes fields while it reads the field list).
                using (var cmd = create.CreateCommand()) { cmd.CommandText = "PRAGMA user_version = 1; PRAGMA journal_mode = WAL"; cmd.ExecuteNonQuery(); }
            }
        }

        /// <summary>
        /// This body is empty, unlike SQL CE's engine, which frees native resources here.
        /// CreateDatabase opens and disposes its own connections, so nothing is held between calls.
        /// </summary>
        public void Dispose() { }
    }
}
