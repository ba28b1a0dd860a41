using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Text.RegularExpressions;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>
    /// Runs SQL on the local database (Settings.ConnectionString), one connection per call.
    /// </summary>
    public static class SqlCeHelper
    {
        private static readonly Regex TableOfStatement = new Regex(@"\b(?:FROM|UPDATE|INTO)\s+(\[(?:[^\]]|\]\])+\]|[A-Za-z_][\w]*)",
            RegexOptions.IgnoreCase);

        // A ';' with an even number of quotes after it ends a statement.
        private static readonly Regex StatementEnd = new Regex(";(?=(?:[^']*'[^']*')*[^']*$)");

        /// <summary>
        /// Fills a DataSet; its first table is named after the table the statement reads or
        /// writes (the first one named after FROM, UPDATE or INTO). SQL CE runs one statement per
        /// command, so a batch runs statement by statement and the DataSet holds what its last
        /// SELECT returns.
        /// </summary>
        public static DataSet _ExecDataSet(string sql)
        {
            var ds = new DataSet();
            foreach (string statement in Statements(sql))
            {
                DataSet result = ExecDataSet(statement);
                if (result.Tables.Count > 0)
                {
                    ds = result;
                }
            }
            return ds;
        }

        internal static DataSet ExecDataSet(string sql, params SqlCeParameter[] parameters)
        {
            var ds = new DataSet();
            using (var conn = Open())
            using (var cmd = Command(conn, sql, parameters))
                new SqlCeDataAdapter(cmd).Fill(ds);
            Match m = TableOfStatement.Match(sql);
            if (ds.Tables.Count > 0 && m.Success)
            {
                ds.Tables[0].TableName = Unquote(m.Groups[1].Value);
            }
            return ds;
        }

        /// <summary>Runs a batch statement by statement; the rows its statements changed.</summary>
        public static int _ExecNonQuery(string sql)
        {
            int changed = 0;
            foreach (string statement in Statements(sql))
            {
                changed += Math.Max(0, ExecNonQuery(statement));
            }
            return changed;
        }

        internal static int ExecNonQuery(string sql, params SqlCeParameter[] parameters)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, parameters))
                return cmd.ExecuteNonQuery();
        }

        public static object _ExecScalar(string sql)
        {
            return ExecScalar(sql);
        }

        internal static object ExecScalar(string sql, params SqlCeParameter[] parameters)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, parameters))
                return cmd.ExecuteScalar();
        }

        /// <summary>The values of the first row, or null when there is none.</summary>
        public static object[] _ReadOne(string sql)
        {
            return ReadOne(sql);
        }

        internal static object[] ReadOne(string sql, params SqlCeParameter[] parameters)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, parameters))
            using (var reader = cmd.ExecuteReader())
            {
                if (!reader.Read())
                {
                    return null;
                }
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                return row;
            }
        }

        /// <summary>
        /// A reader over the given database on its own connection, closed with the reader (the
        /// add-in passes useGlobalConnection false).
        /// </summary>
        public static IDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText,
            bool useGlobalConnection)
        {
            var conn = new SqlCeConnection(connectionString);
            conn.Open();
            var cmd = new SqlCeCommand(commandText, conn) { CommandType = commandType };
            return cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public static bool HasTable(string tableName)
        {
            return GetColumns(tableName) != null;
        }

        /// <summary>The column names of a table, or null when the database has no such table.</summary>
        internal static List<string> GetColumns(string tableName)
        {
            try
            {
                var columns = new List<string>();
                foreach (DataColumn c in ExecDataSet("SELECT TOP 0 * FROM " + Quote(tableName)).Tables[0].Columns)
                {
                    columns.Add(c.ColumnName);
                }
                return columns;
            }
            catch (System.Data.Common.DbException)
            {
                return null;
            }
        }

        private static List<string> Statements(string sql)
        {
            var statements = new List<string>();
            foreach (string statement in StatementEnd.Split(sql))
            {
                if (statement.Trim().Length > 0)
                {
                    statements.Add(statement);
                }
            }
            return statements;
        }

        internal static string Quote(string identifier)
        {
            return "[" + identifier.Replace("]", "]]") + "]";
        }

        private static string Unquote(string identifier)
        {
            return identifier.StartsWith("[") ? identifier.Substring(1, identifier.Length - 2).Replace("]]", "]") : identifier;
        }

        private static SqlCeConnection Open()
        {
            var conn = new SqlCeConnection(Settings.ConnectionString);
            conn.Open();
            return conn;
        }

        private static SqlCeCommand Command(SqlCeConnection conn, string sql, SqlCeParameter[] parameters)
        {
            var cmd = new SqlCeCommand(sql, conn);
            if (parameters != null)
            {
                foreach (SqlCeParameter p in parameters)
                {
                    cmd.Parameters.Add(p);
                }
            }
            return cmd;
        }

        internal static SqlCeParameter Param(string name, object value)
        {
            return new SqlCeParameter(name, value ?? DBNull.Value);
        }
    }
}
