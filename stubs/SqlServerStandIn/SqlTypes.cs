// Part of the stand-in for SQL Server: SQL Server's column types and values on SQLite's storage.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    internal static class SqlTypes
    {
        /// <summary>
        /// The .NET type of a declared SQL Server type; null for none or sql_variant.
        /// </summary>
        public static Type ToClrType(string declared)
        {
            if (string.IsNullOrWhiteSpace(declared))
            {
                return null;
            }
            string name = declared.Split('(')[0].Trim().ToLowerInvariant();
            switch (name)
            {
                case "char":
                case "varchar":
                case "nchar":
                case "nvarchar":
                case "text":
                case "ntext":
                    return typeof(string);
                case "int":
                case "integer":
                    return typeof(int);
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bigint": return typeof(long);
                case "bit": return typeof(bool);
                case "date":
                case "datetime":
                case "datetime2":
                case "smalldatetime":
                    return typeof(DateTime);
                case "decimal":
                case "numeric":
                case "money":
                    return typeof(decimal);
                case "float": return typeof(double);
                case "real": return typeof(float);
                case "uniqueidentifier": return typeof(Guid);
                case "binary":
                case "varbinary":
                case "image":
                    return typeof(byte[]);
            }
            // Names outside this list, such as smallmoney, time, datetimeoffset or xml, give null
            // here, while SQL Server reads them as decimal, TimeSpan, DateTimeOffset and string.
            return null;
        }

        /// <summary>
        /// The stored value as the column's .NET type.
        /// </summary>
        public static object ToClrValue(object value, Type type)
        {
            if (value == DBNull.Value || type == typeof(object) || type == value.GetType())
            {
                return value;
            }
            string text = value as string;
            if (type == typeof(string))
            {
                return value is byte[] ? Encoding.UTF8.GetString((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (type == typeof(bool))
            {
                return text != null ? text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(value) != 0;
            }
            if (type == typeof(DateTime))
            {
                return ParseDate(value);
            }
            if (type == typeof(Guid))
            {
                return value is byte[] ? new Guid((byte[])value) : Guid.Parse(text);
            }
            if (type == typeof(byte[]))
            {
                return Encoding.UTF8.GetBytes(text ?? Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            object number = text != null ? decimal.Parse(text, NumberStyles.Any, CultureInfo.InvariantCulture) : value;
            return Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// How the stand-in stores a date.
        /// </summary>
        public static string FormatDate(DateTime date)
        {
            // Dates are kept to the millisecond, whereas SQL Server's datetime rounds to steps of
            // one three-hundredth of a second and datetime2 keeps up to 100 nanoseconds.
            return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The stored text as a date; fails when it is no date, as SQL Server's conversion does.
        /// </summary>
        public static DateTime ParseDate(object value)
        {
            return value is DateTime ? (DateTime)value : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The rows of a query about the schema, with text arguments; it runs in the connection's
        /// pending transaction, if any.
        /// </summary>
        public static List<object[]> Rows(SqliteConnection connection, string sql, params string[] args)
        {
            List<object[]> rows = new List<object[]>();
            sqlite3_stmt stmt;
            raw.sqlite3_prepare_v2(connection.Handle, sql, out stmt);
            using (stmt)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    raw.sqlite3_bind_text(stmt, i + 1, args[i]);
                }
                while (raw.sqlite3_step(stmt) == raw.SQLITE_ROW)
                {
                    object[] row = new object[raw.sqlite3_column_count(stmt)];
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = raw.sqlite3_column_type(stmt, i) == raw.SQLITE_INTEGER ? (object)raw.sqlite3_column_int64(stmt, i) : raw.sqlite3_column_text(stmt, i).utf8_to_string();
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// The schema of a result set as a data reader describes it. With keys, a column is a key
        /// when its table's whole primary key is among the result's columns.
        /// </summary>
        public static DataTable SchemaTable(SqliteConnection connection, ResultSet result, string[] tables, string[] origins, bool withKeys)
        {
            DataTable schema = new DataTable("SchemaTable");
            schema.Columns.Add("ColumnName", typeof(string));
            schema.Columns.Add("ColumnOrdinal", typeof(int));
            schema.Columns.Add("ColumnSize", typeof(int));
            schema.Columns.Add("DataType", typeof(Type));
            schema.Columns.Add("AllowDBNull", typeof(bool));
            schema.Columns.Add("IsKey", typeof(bool));
            schema.Columns.Add("IsUnique", typeof(bool));
            schema.Columns.Add("IsReadOnly", typeof(bool));
            schema.Columns.Add("IsAutoIncrement", typeof(bool));
            schema.Columns.Add("BaseTableName", typeof(string));
            schema.Columns.Add("BaseColumnName", typeof(string));
            Dictionary<string, List<string>> keys = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> notNull = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string table in withKeys ? tables.Where(t => t != null).Distinct(StringComparer.OrdinalIgnoreCase) : Enumerable.Empty<string>())
            {
                keys[table] = new List<string>();
                foreach (object[] column in Rows(connection, "SELECT name, pk, [notnull] FROM pragma_table_info(?) ORDER BY pk", table))
                {
                    if ((long)column[1] > 0)
                    {
                        keys[table].Add((string)column[0]);
                    }
                    if ((long)column[2] != 0)
                    {
                        notNull.Add(table + "." + column[0]);
                    }
                }
            }
            for (int i = 0; i < result.Names.Length; i++)
            {
                List<string> key;
                bool isKey = tables[i] != null && keys.TryGetValue(tables[i], out key) && key.Contains(origins[i], StringComparer.OrdinalIgnoreCase)
                    && key.All(k => Enumerable.Range(0, tables.Length).Any(c => string.Equals(tables[c], tables[i], StringComparison.OrdinalIgnoreCase) && string.Equals(origins[c], k, StringComparison.OrdinalIgnoreCase)));
                bool allowNull = !isKey && !notNull.Contains(tables[i] + "." + origins[i]);
                // ColumnSize is always -1 here, and IsUnique, IsReadOnly and IsAutoIncrement are
                // always false. SQL Server's reader reports the declared length and marks identity
                // columns as auto-increment. Without keys, every column also allows null here,
                // while SQL Server reports each column's real nullability.
                schema.Rows.Add(result.Names[i], i, -1, result.Types[i], allowNull, isKey, false, false, false, tables[i], origins[i]);
            }
            return schema;
        }
    }
}
