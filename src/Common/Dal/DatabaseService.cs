using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Opens the program's database and moves DataTables into temporary tables.
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>
        /// The provider of the program's database, set once by the calling program at its start.
        /// </summary>
        public static DbProviderFactory ProviderFactory { get; set; }

        /// <summary>
        /// The connection string of the program's database, set once with ProviderFactory.
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// A Database over the program's settings.
        /// </summary>
        public static Database NewDatabase()
        {
            return new Database(ConnectionString, ProviderFactory);
        }

        /// <summary>
        /// Runs the command on a connection of its own and fills a DataSet with primary-key
        /// information.
        /// </summary>
        public static DataSet ExecuteDataSetWithKey(DbCommand cmd)
        {
            Database db = NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    cmd.Connection = conn;
                    DbDataAdapter adapter = ProviderFactory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("DatabaseService(ExecuteDataSetWithKey)", ex, cmd.CommandText);
                throw;
            }
        }

        /// <summary>
        /// Copies the table into a new local temporary table on the connection and returns its
        /// name.
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            return DataTableToSqlTmpTable(db, conn, null, dt);
        }

        /// <summary>
        /// Copies the table into a new local temporary table on the connection, in the
        /// transaction when one is given, and returns its name. Each column gets the SQL type of
        /// its .NET type, and every row is copied with parameters.
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DbTransaction tran, DataTable dt)
        {
            string tableName = NewTempTableName();
            StringBuilder sb = new StringBuilder();
            try
            {
                StringBuilder columns = new StringBuilder();
                StringBuilder values = new StringBuilder();
                sb.Append("CREATE TABLE [" + tableName + "] (");
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    string separator = i == 0 ? string.Empty : ", ";
                    sb.Append(separator + "[" + dt.Columns[i].ColumnName + "] " + ToSqlType(dt.Columns[i].DataType));
                    columns.Append(separator + "[" + dt.Columns[i].ColumnName + "]");
                    values.Append(separator + "@p" + i);
                }
                sb.AppendLine(")");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    cmd.ExecuteNonQuery();
                }

                sb.Length = 0;
                sb.AppendLine("INSERT INTO [" + tableName + "] (" + columns + ") VALUES (" + values + ")");
                foreach (DataRow dr in dt.Rows)
                {
                    if (dr.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        for (int i = 0; i < dt.Columns.Count; i++)
                        {
                            db.AddInParameter(cmd, "p" + i, ToDbType(dt.Columns[i].DataType), dr[i]);
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                return tableName;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("DatabaseService(DataTableToSqlTmpTable)", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// Drops the table on the connection.
        /// </summary>
        public static void DropTable(DbConnection conn, string tableName)
        {
            string sql = "DROP TABLE [" + tableName + "]";
            try
            {
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("DatabaseService(DropTable)", ex, sql);
                throw;
            }
        }

        /// <summary>
        /// A unique name for a local temporary table, starting with '#'.
        /// </summary>
        public static string NewTempTableName()
        {
            return "#Tmp" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The value as text, by the rules of ConvertService.
        /// </summary>
        public static string ConvertToString(object value)
        {
            return ConvertService.ConvertToString(value);
        }

        /// <summary>
        /// The value as an int, by the rules of ConvertService.
        /// </summary>
        public static int ConvertToInt(object value)
        {
            return ConvertService.ConvertToInt(value);
        }

        private static string ToSqlType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.String: return "nvarchar(4000)";
                case TypeCode.Boolean: return "bit";
                case TypeCode.Byte: return "tinyint";
                case TypeCode.Int16: return "smallint";
                case TypeCode.Int32: return "int";
                case TypeCode.Int64: return "bigint";
                case TypeCode.Decimal: return "decimal(28,8)";
                case TypeCode.Single: return "real";
                case TypeCode.Double: return "float";
                case TypeCode.DateTime: return "datetime";
            }
            if (type == typeof(Guid))
            {
                return "uniqueidentifier";
            }
            return type == typeof(byte[]) ? "varbinary(8000)" : "sql_variant";
        }

        private static DbType ToDbType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.String: return DbType.String;
                case TypeCode.Boolean: return DbType.Boolean;
                case TypeCode.Byte: return DbType.Byte;
                case TypeCode.Int16: return DbType.Int16;
                case TypeCode.Int32: return DbType.Int32;
                case TypeCode.Int64: return DbType.Int64;
                case TypeCode.Decimal: return DbType.Decimal;
                case TypeCode.Single: return DbType.Single;
                case TypeCode.Double: return DbType.Double;
                case TypeCode.DateTime: return DbType.DateTime;
            }
            if (type == typeof(Guid))
            {
                return DbType.Guid;
            }
            return type == typeof(byte[]) ? DbType.Binary : DbType.Object;
        }
    }
}
