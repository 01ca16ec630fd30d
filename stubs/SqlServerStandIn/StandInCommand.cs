// Stand-in for SQL Server's command (SqlCommand): runs a T-SQL batch on SQLite, statement by
// statement, after translating each one (see TSql).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    public sealed class StandInCommand : DbCommand
    {
        // Only the parameter collection of this command is used.
        private readonly SqliteCommand parameterHolder = new SqliteCommand();
        private Dictionary<string, object> variables;
        private List<ResultSet> results;
        private int changed;
        private bool anyChange;
        private bool withKeys;

        public override string CommandText { get; set; }

        /// <summary>
        /// The timeout is stored but never read, so a batch runs for as long as it takes;
        /// SqlCommand defaults to 30 seconds and stops a command that runs longer.
        /// </summary>
        public override int CommandTimeout { get; set; }

        /// <summary>
        /// This is stored but never read, and Run always treats CommandText as a T-SQL batch.
        /// SqlCommand defaults to Text and runs a stored procedure by name when this is
        /// StoredProcedure.
        /// </summary>
        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection { get; set; }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return parameterHolder.Parameters; }
        }

        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Does nothing here; SqlCommand.Cancel tries to stop a command that is running.
        /// </summary>
        public override void Cancel()
        {
        }

        /// <summary>
        /// Does nothing here; SqlCommand.Prepare creates a prepared version of the command on the
        /// server.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            // Gives a SqliteParameter where SqlCommand gives a SqlParameter; Run reads only its
            // name, value and DbType.
            return new SqliteParameter();
        }

        public override int ExecuteNonQuery()
        {
            Run(false);
            return anyChange ? changed : -1;
        }

        public override object ExecuteScalar()
        {
            Run(false);
            ResultSet first = results.FirstOrDefault();
            return first != null && first.Rows.Count > 0 ? first.Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // Runs the whole batch and buffers every row of every result set before the reader is
            // returned, unlike SqlCommand, whose reader streams rows as the server sends them.
            Run((behavior & CommandBehavior.KeyInfo) != 0);
            return new StandInDataReader(results, anyChange ? changed : -1,
                (behavior & CommandBehavior.CloseConnection) != 0 ? DbConnection : null);
        }

        private SqliteConnection Sqlite
        {
            get
            {
                StandInConnection connection = DbConnection as StandInConnection;
                if (connection == null || connection.State != ConnectionState.Open)
                {
                    throw new InvalidOperationException("The command needs an open connection.");
                }
                if (connection.Pending != null && DbTransaction != connection.Pending)
                {
                    throw new InvalidOperationException("The command needs the connection's pending transaction.");
                }
                return connection.Inner;
            }
        }

        private void Run(bool keys)
        {
            withKeys = keys;
            results = new List<ResultSet>();
            changed = 0;
            anyChange = false;
            variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DbParameter parameter in Parameters)
            {
                string name = parameter.ParameterName.StartsWith("@", StringComparison.Ordinal) ? parameter.ParameterName : "@" + parameter.ParameterName;
                variables[name] = ToSqlite(parameter.Value, parameter.DbType);
            }
            Run(TSql.Parse(TSql.Tokenize(CommandText)));
        }

        private void Run(List<Statement> statements)
        {
            foreach (Statement statement in statements)
            {
                if (statement.Body != null)
                {
                    Run(statement.Body);
                }
                else if (statement.Condition != null)
                {
                    object value = Query("SELECT CASE WHEN " + TSql.TranslateExpression(statement.Condition) + " THEN 1 ELSE 0 END", null).Rows[0][0];
                    Statement branch = Convert.ToInt64(value) == 1 ? statement.Then : statement.Else;
                    if (branch != null)
                    {
                        Run(new List<Statement> { branch });
                    }
                }
                else
                {
                    RunPlain(statement.Tokens);
                }
            }
        }

        private void RunPlain(List<Token> s)
        {
            bool assigns = s.Count > 2 && s[1].Kind == TokenKind.Variable && s[2].IsSymbol("=");
            if (s[0].Is("DECLARE"))
            {
                foreach (Token variable in s.Where(t => t.Kind == TokenKind.Variable))
                {
                    variables[variable.Value] = DBNull.Value;
                }
            }
            else if (assigns && (s[0].Is("SET") || s[0].Is("SELECT")))
            {
                // SET @v = expression, or SELECT @v = expression FROM ...: the last row's value.
                List<Token> select = new List<Token> { Token.Word("SELECT") };
                select.AddRange(s.Skip(3));
                ResultSet result = Query(TSql.Translate(select), null);
                if (result.Rows.Count > 0)
                {
                    variables[s[1].Value] = ToSqlite(result.Rows[result.Rows.Count - 1][0], DbType.Object);
                }
            }
            else
            {
                ResultSet result = Query(TSql.Translate(s), TSql.ColumnTypes(s, DeclaredType));
                if (result != null)
                {
                    results.Add(result);
                }
            }
        }

        /// <summary>
        /// Runs the SQLite statement with the command's parameters and variables, and returns its
        /// rows, or null for a statement that returns none.
        /// </summary>
        private ResultSet Query(string sql, Dictionary<string, string> columnTypes)
        {
            sqlite3 db = Sqlite.Handle;
            sqlite3_stmt stmt;
            string tail;
            Check(raw.sqlite3_prepare_v2(db, sql, out stmt, out tail), db, sql);
            using (stmt)
            {
                for (int i = 1; i <= raw.sqlite3_bind_parameter_count(stmt); i++)
                {
                    string name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                    object value;
                    if (!variables.TryGetValue(name, out value))
                    {
                        // Fails with a SqliteException carrying SQLite's code 1, where SQL
                        // Server's client would raise a SqlException for an undeclared variable.
                        throw new SqliteException("Must declare the scalar variable \"" + name + "\".", 1);
                    }
                    Bind(stmt, i, value);
                }
                int count = raw.sqlite3_column_count(stmt);
                ResultSet result = new ResultSet { Names = new string[count], Types = new Type[count] };
                string[] declared = new string[count];
                string[] tables = new string[count];
                string[] origins = new string[count];
                for (int i = 0; i < count; i++)
                {
                    result.Names[i] = raw.sqlite3_column_name(stmt, i).utf8_to_string();
                    declared[i] = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
                    tables[i] = raw.sqlite3_column_table_name(stmt, i).utf8_to_string();
                    origins[i] = raw.sqlite3_column_origin_name(stmt, i).utf8_to_string();
                }
                int rc;
                while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                {
                    object[] row = new object[count];
                    for (int i = 0; i < count; i++)
                    {
                        row[i] = ReadValue(stmt, i);
                    }
                    result.Rows.Add(row);
                }
                Check(rc == raw.SQLITE_DONE ? raw.SQLITE_OK : rc, db, sql);
                if (count == 0)
                {
                    if (raw.sqlite3_stmt_readonly(stmt) == 0 && !sql.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase) && !sql.StartsWith("DROP", StringComparison.OrdinalIgnoreCase))
                    {
                        changed += raw.sqlite3_changes(db);
                        anyChange = true;
                    }
                    return null;
                }
                for (int i = 0; i < count; i++)
                {
                    string hint = null;
                    Type type = SqlTypes.ToClrType(declared[i]) ?? (columnTypes != null && columnTypes.TryGetValue(result.Names[i], out hint) ? SqlTypes.ToClrType(hint) : null);
                    if (type == null)
                    {
                        object first = result.Rows.Select(r => r[i]).FirstOrDefault(v => v != DBNull.Value);
                        type = first == null ? typeof(object) : first.GetType();
                    }
                    result.Types[i] = type;
                    foreach (object[] row in result.Rows)
                    {
                        row[i] = SqlTypes.ToClrValue(row[i], type);
                    }
                }
                result.Schema = SqlTypes.SchemaTable(Sqlite, result, tables, origins, withKeys);
                return result;
            }
        }

        private string DeclaredType(string table, string column)
        {
            return SqlTypes.Rows(Sqlite, "SELECT type FROM pragma_table_info(?) WHERE name = ? COLLATE NOCASE", table, column).Select(r => (string)r[0]).FirstOrDefault();
        }

        private static void Check(int rc, sqlite3 db, string sql)
        {
            if (rc != raw.SQLITE_OK)
            {
                throw new SqliteException(raw.sqlite3_errmsg(db).utf8_to_string() + " [" + sql + "]", rc);
            }
        }

        private static object ReadValue(sqlite3_stmt stmt, int i)
        {
            switch (raw.sqlite3_column_type(stmt, i))
            {
                case raw.SQLITE_INTEGER: return raw.sqlite3_column_int64(stmt, i);
                case raw.SQLITE_FLOAT: return raw.sqlite3_column_double(stmt, i);
                case raw.SQLITE_TEXT: return raw.sqlite3_column_text(stmt, i).utf8_to_string();
                case raw.SQLITE_BLOB: return raw.sqlite3_column_blob(stmt, i).ToArray();
                default: return DBNull.Value;
            }
        }

        private static void Bind(sqlite3_stmt stmt, int i, object value)
        {
            if (value is long)
            {
                raw.sqlite3_bind_int64(stmt, i, (long)value);
            }
            else if (value is double)
            {
                raw.sqlite3_bind_double(stmt, i, (double)value);
            }
            else if (value is string)
            {
                raw.sqlite3_bind_text(stmt, i, (string)value);
            }
            else if (value is byte[])
            {
                raw.sqlite3_bind_blob(stmt, i, (byte[])value);
            }
            else
            {
                raw.sqlite3_bind_null(stmt, i);
            }
        }

        /// <summary>
        /// The value as SQL Server's client sends it for the parameter's DbType.
        /// </summary>
        private static object ToSqlite(object value, DbType dbType)
        {
            if (value == null || value == DBNull.Value)
            {
                return DBNull.Value;
            }
            switch (dbType)
            {
                case DbType.AnsiString:
                case DbType.AnsiStringFixedLength:
                case DbType.String:
                case DbType.StringFixedLength:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                case DbType.Date:
                case DbType.DateTime:
                case DbType.DateTime2:
                    return SqlTypes.FormatDate(value is DateTime ? (DateTime)value : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                case DbType.Guid:
                    return (value is Guid ? (Guid)value : Guid.Parse(value.ToString())).ToString().ToUpperInvariant();
                case DbType.Boolean:
                    return ConvertToBoolean(value) ? 1L : 0L;
                case DbType.Byte:
                case DbType.Int16:
                case DbType.Int32:
                case DbType.Int64:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case DbType.Decimal:
                case DbType.Double:
                case DbType.Single:
                case DbType.Currency:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            if (value is DateTime || value is Guid)
            {
                return ToSqlite(value, value is Guid ? DbType.Guid : DbType.DateTime);
            }
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is byte[] || value is string || value is Enum)
            {
                return value is byte[] ? value : value.ToString();
            }
            return value is float || value is double || value is decimal ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : (object)Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        private static bool ConvertToBoolean(object value)
        {
            string text = value as string;
            return text != null ? text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                parameterHolder.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
