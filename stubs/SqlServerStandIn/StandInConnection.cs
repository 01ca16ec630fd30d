// Stand-in for SQL Server's connection (SqlConnection): a SQLite connection (for example
// "Data Source=ks2.db") with the SQL Server functions that the library's SQL calls.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    public sealed class StandInConnection : DbConnection
    {
        private readonly SqliteConnection inner = new SqliteConnection();
        private SqliteTransaction transaction;

        /// <summary>
        /// The transaction begun on this connection and not yet committed or rolled back; a
        /// command must run in it, as on SQL Server.
        /// </summary>
        internal SqliteTransaction Pending
        {
            get { return transaction != null && transaction.Connection != null ? transaction : null; }
        }

        internal SqliteConnection Inner
        {
            get { return inner; }
        }

        public override string ConnectionString
        {
            get { return inner.ConnectionString; }
            set { inner.ConnectionString = value; }
        }

        public override string Database
        {
            get { return inner.Database; }
        }

        public override string DataSource
        {
            get { return inner.DataSource; }
        }

        public override string ServerVersion
        {
            get { return inner.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return inner.State; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            inner.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            inner.Open();
            raw.sqlite3_busy_timeout(inner.Handle, 30000);
            inner.CreateFunction("GETDATE", () => SqlTypes.FormatDate(DateTime.Now), false);
            // The date part argument is ignored, so this always counts whole calendar days between
            // the two dates, whereas SQL Server's DATEDIFF counts boundaries of the part it is
            // given.
            inner.CreateFunction<string, object, object, object>("DATEDIFF", (part, start, end) => IsNull(start) || IsNull(end)
                ? null : (object)(long)(SqlTypes.ParseDate(end).Date - SqlTypes.ParseDate(start).Date).TotalDays, false);
            // The date part argument is ignored, so the number is always added as days, whereas
            // SQL Server's DATEADD adds it in the units of the part it is given.
            inner.CreateFunction<string, object, object, object>("DATEADD", (part, number, date) => IsNull(number) || IsNull(date)
                ? null : SqlTypes.FormatDate(SqlTypes.ParseDate(date).AddDays(Convert.ToDouble(number, CultureInfo.InvariantCulture))), false);
            inner.CreateFunction<string, object, object>("CONVERT", (type, value) => ConvertTo(type, value, null), false);
            inner.CreateFunction<string, object, object, object>("CONVERT", (type, value, style) => ConvertTo(type, value, style), false);
        }

        public override void Close()
        {
            if (inner.State == ConnectionState.Open)
            {
                if (Pending != null)
                {
                    Pending.Rollback();
                }
                // A pooled connection starts again without temporary tables, as on SQL Server.
                foreach (object[] table in SqlTypes.Rows(inner, "SELECT name FROM temp.sqlite_master WHERE type = 'table'"))
                {
                    SqlTypes.Rows(inner, "DROP TABLE temp.[" + ((string)table[0]).Replace("]", "]]") + "]");
                }
            }
            inner.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // The isolation level is ignored and SQLite's default transaction is begun, whereas
            // SqlConnection begins the transaction at the requested level.
            transaction = inner.BeginTransaction();
            return transaction;
        }

        protected override DbCommand CreateDbCommand()
        {
            return new StandInCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
                inner.Dispose();
            }
            base.Dispose(disposing);
        }

        private static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value;
        }

        /// <summary>
        /// CONVERT(type, value[, style]) for text (styles 120 and 112 for dates), whole numbers and
        /// dates. A value that does not convert fails the statement.
        /// </summary>
        private static object ConvertTo(string type, object value, object style)
        {
            if (IsNull(value))
            {
                return null;
            }
            string name = type.Split('(')[0].Trim().ToLowerInvariant();
            Type clr = SqlTypes.ToClrType(name);
            if (clr == typeof(DateTime))
            {
                return SqlTypes.FormatDate(SqlTypes.ParseDate(value));
            }
            if (clr == typeof(int) || clr == typeof(short) || clr == typeof(long) || clr == typeof(byte))
            {
                return value is string ? long.Parse(((string)value).Trim(), CultureInfo.InvariantCulture) : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            if (clr != typeof(string))
            {
                return value;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            DateTime date;
            if (!IsNull(style) && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                text = date.ToString(Convert.ToInt32(style) == 112 ? "yyyyMMdd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            int open = type.IndexOf('(');
            int length;
            if (open > 0 && int.TryParse(type.Substring(open + 1).TrimEnd(')', ' '), out length) && text.Length > length)
            {
                text = text.Substring(0, length);
            }
            return text;
        }
    }
}
