using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Data;
using SqlServerStandIn;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.NewDal;

namespace Torvoza.Kingshop.NewDal.Example
{
    /// <summary>
    /// Saves a sales channel and one of its options into a local database, then reads them back.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The stand-in for SQL Server runs the library's T-SQL on a local SQLite file.
            string file = Path.Combine(Path.GetTempPath(), "ks2-example.db");
            // Removing the file left by an earlier run lets Schema.sql run on an empty database;
            // File.Delete does nothing when the file is missing.
            File.Delete(file);
            DatabaseService.ProviderFactory = StandInFactory.Instance;
            DatabaseService.ConnectionString = "Data Source=" + file;
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"))))
            {
                db.ExecuteNonQuery(cmd);
            }

            KS2_Customer customer = new KS2_Customer();
            DataSet ds = customer.SelectByID("SHOP01");
            // The new row takes its columns from the table that the select returned, so the
            // DataSet must come from SelectByID before the row is built.
            DataRow row = ds.Tables["KS2_Customer"].NewRow();
            row["KSCustomer_ID"] = "SHOP01";
            row["SellerNo"] = "Example shop";
            row["PlatformID"] = 1;
            row["KS_Status"] = false;
            ds.Tables["KS2_Customer"].Rows.Add(row);
            customer.Save(ds, false, "SHOP01", "admin");

            DataRow saved = customer.SelectByID("SHOP01").Tables["KS2_Customer"].Rows[0];
            Console.WriteLine("Channel {0}: seller {1}, platform {2}, app key {3}, stopped {4}",
                saved["KSCustomer_ID"], saved["SellerNo"], saved["PlatformID"], saved["AppKey"], saved["KS_Status"]);

            KS2_OptionsProcess options = new KS2_OptionsProcess();
            options.SaveOptions("SHOP01", KS2_OptionsProcess.OptionsKey.KS2_DownLoadOrder.ToString(), "True");
            Console.WriteLine("Option {0}: {1}", KS2_OptionsProcess.OptionsKey.KS2_DownLoadOrder,
                options.IsOptionsTrue("SHOP01", KS2_OptionsProcess.OptionsKey.KS2_DownLoadOrder));
        }
    }
}
