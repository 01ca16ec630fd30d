/*
 * Gives each test a private database file, plus helpers that seed and read it without going
 * through KS2_Customer. The constructor points the static DatabaseService settings at a new
 * temporary file and runs Schema.sql against it, and Dispose removes the file. Every helper builds
 * a parameterised command through Command on a Database from DatabaseService.NewDatabase. Because
 * the settings are static, the assembly attribute turns off parallel test runs so one test cannot
 * repoint another's connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Practices.EnterpriseLibrary.Data;
using SqlServerStandIn;
using Torvoza.Common.Dal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Kingshop.NewDal.Tests
{
    /// <summary>
    /// Each test gets a fresh database made from Schema.sql, reached through the SQL Server
    /// stand-in as the program itself sets it up.
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        /// <summary>
        /// The GUID keeps each test's file name distinct.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "ks2-test-" + Guid.NewGuid().ToString("N") + ".db");

        protected DatabaseTest()
        {
            // Reassigned in every constructor, which also undoes a factory that a previous test
            // swapped in.
            DatabaseService.ProviderFactory = StandInFactory.Instance;
            DatabaseService.ConnectionString = "Data Source=" + file;
            // Schema.sql is read from the test output directory, so it must be copied there.
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
        }

        public void Dispose()
        {
            // Pooled connections keep the file open; clearing the pools first lets File.Delete
            // remove it.
            SqliteConnection.ClearAllPools();
            File.Delete(file);
        }

        /// <summary>
        /// Inserts one row: Insert("Customer", "Customer_ID,Abbrev", "C1", "Shop").
        /// </summary>
        protected static void Insert(string table, string columns, params object[] values)
        {
            string[] names = columns.Split(',');
            string[] marks = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                marks[i] = "@p" + i;
            }
            // Column names are bracketed and values bound in order as @p0, @p1 and so on, so the
            // value count must equal the column count; the table name goes in unbracketed.
            Execute("INSERT INTO " + table + " ([" + string.Join("],[", names) + "]) VALUES (" + string.Join(",", marks) + ")", values);
        }

        protected static int Execute(string sql, params object[] values)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = Command(db, sql, values))
            {
                return db.ExecuteNonQuery(cmd);
            }
        }

        protected static object Scalar(string sql, params object[] values)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = Command(db, sql, values))
            {
                return db.ExecuteScalar(cmd);
            }
        }

        protected static DataTable Query(string sql, params object[] values)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = Command(db, sql, values))
            {
                return db.ExecuteDataSet(cmd).Tables[0];
            }
        }

        /// <summary>
        /// Each row of the query as its values joined by ':'.
        /// </summary>
        protected static string[] Rows(string sql, params object[] values)
        {
            return Query(sql, values).Rows.Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)).ToArray();
        }

        /// <summary>
        /// A channel row with the given platform, customer and options (key, value pairs).
        /// </summary>
        protected static void Channel(string id, int platformId, params string[] options)
        {
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,SellerNo,AppKey,SessionKey,RealUserId,MarketID", id, platformId, "Seller " + id, "key-" + id, "session-" + id, "user-" + id, "market-" + id);
            // The i + 1 bound drops a trailing key that has no value instead of throwing.
            for (int i = 0; i + 1 < options.Length; i += 2)
            {
                Insert("KS2_Options", "KSCustomer_ID,Key,Data", id, options[i], options[i + 1]);
            }
        }

        private static DbCommand Command(Database db, string sql, object[] values)
        {
            DbCommand cmd = db.GetSqlStringCommand(sql);
            for (int i = 0; i < values.Length; i++)
            {
                object value = values[i];
                // Anything not matched here, including long, double and null, is bound as
                // DbType.String.
                DbType type = value is int ? DbType.Int32 : value is bool ? DbType.Boolean : value is DateTime ? DbType.DateTime
                    : value is Guid ? DbType.Guid : value is decimal ? DbType.Decimal : DbType.String;
                db.AddInParameter(cmd, "p" + i, type, value);
            }
            return cmd;
        }
    }
}
