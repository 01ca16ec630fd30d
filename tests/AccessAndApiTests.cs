/*
 * Checks which channels KS2_Customer lets a user see, which credentials it gathers for a channel's
 * API calls, and how it writes refreshed tokens. Each test seeds rows with the inherited Insert
 * helper, calls one group of methods, and checks either the returned data or, for writes, the
 * tables read back with Query and Scalar. Customers seeds the rights fixture, and Token builds the
 * input table the refresh methods read.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class AccessAndApiTests : DatabaseTest
    {
        private readonly KS2_Customer customer = new KS2_Customer();

        /// <summary>
        /// CU1 gets C1 on platform 1 with Status 1 and C2 on platform 2 with no Status, and CU2
        /// gets C3 on platform 1, so granting a user only CU1 should show C1 and C2 and hide C3.
        /// </summary>
        private static void Customers()
        {
            Insert("Customer", "Customer_ID,Customer_Na,Abbrev", "CU1", "One", "1");
            Insert("Customer", "Customer_ID,Customer_Na,Abbrev", "CU2", "Two", "2");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,Customer_ID,Status", "C1", 1, "CU1", 1);
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,Customer_ID", "C2", 2, "CU1");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,Customer_ID", "C3", 1, "CU2");
        }

        /// <summary>
        /// Sorting keeps the assertions independent of the order the query returns rows in; if the
        /// set has no KS2_Customer table, the lookup yields null and the call fails.
        /// </summary>
        private static string[] Ids(DataSet ds)
        {
            return ds.Tables["KS2_Customer"].Rows.Cast<DataRow>().Select(r => (string)r["KSCustomer_ID"]).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void ChannelsAUserMaySeeFollowTheRightsPlatformsAndStopFlag()
        {
            Customers();
            Insert("RIGHTCUST", "USERNO,CUSTOMER_ID", "U1", "CU1");

            DataSet all = customer.GetRightCustomer("U1");

            Assert.Equal(new[] { "C1", "C2" }, Ids(all));
            // StatusStr is a label derived from Status: C1, seeded with Status 1, and C2, seeded
            // with none, are expected to carry the two different labels.
            Assert.Equal("停用", all.Tables[0].Select("KSCustomer_ID = 'C1'")[0]["StatusStr"]);
            Assert.Equal("未停用", all.Tables[0].Select("KSCustomer_ID = 'C2'")[0]["StatusStr"]);
            Assert.Equal("One", all.Tables[0].Rows[0]["Customer_Na"]);
            Assert.Equal(new[] { "C1" }, Ids(customer.GetRightCustomerByPlatform("U1", new[] { 1 }).Result));
            // The expected rows fit false leaving out C1, the channel with Status 1: platform 1
            // then yields nothing, and an empty platform list applies no platform filter and
            // yields only C2.
            Assert.Empty(Ids(customer.GetRightCustomerByPlatform("U1", new[] { 1 }, false).Result));
            Assert.Equal(new[] { "C2" }, Ids(customer.GetRightCustomerByPlatform("U1", new int[0], false).Result));
            Assert.Empty(Ids(customer.GetRightCustomerByPlatform("NOBODY", null).Result));
        }

        [Fact]
        public void AllRowGrantsEveryCustomerOnTheCallersConnection()
        {
            Customers();
            // The RIGHTCUST row holds this literal instead of a customer ID, and the test expects
            // it to grant every customer.
            Insert("RIGHTCUST", "USERNO,CUSTOMER_ID", "U1", "全部");
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // This overload works on the caller's already open connection and returns the name
                // of a table of granted Customer_ID values instead of rows; the test reads that
                // table on the same connection before disposing it.
                string table = customer.GetRightCustomer("U1", conn);
                using (DbCommand cmd = db.GetSqlStringCommand("SELECT Customer_ID FROM " + table + " ORDER BY Customer_ID"))
                {
                    cmd.Connection = conn;
                    Assert.Equal(new object[] { "CU1", "CU2" }, db.ExecuteDataSet(cmd).Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
                }
            }
            Assert.Equal(new[] { "C1", "C2", "C3" }, Ids(customer.GetRightCustomer("U1")));
        }

        [Fact]
        public void ApiInfoPrefersThirdPlatformValuesAndDefaultsAccessType()
        {
            Guid tpm = Guid.NewGuid();
            Insert("ThirdPlatformManagement", "AutoID,AppKey,SessionKey,RefreshKey,SessionKeyExpireTime", tpm, "tpm-key", "tpm-session", "tpm-refresh", new DateTime(2027, 1, 2));
            Insert("KS2_Platform", "ID,PlatformCode,ApiUrl", 1, "TB", "http://api");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,AppKey,AppSecret,SessionKey,ThirdPlatformManagementAutoID", "C1", 1, "own-key", "own-secret", "own-session", tpm);
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,AppKey", "C2", 1, "key2");
            Insert("KS2_Options", "KSCustomer_ID,Key,Data", "C2", "KS2_AccessThridPartType", "2");
            Insert("KS2_LogisticsEExpressAdd", "LogisticsID,EExpressType,CpCode", "L1", 3, "CP");

            DataRow linked = customer.GetApiInfo("C1");
            DataRow own = customer.GetApiInfo("C2");

            // For C1 the expected row takes AppKey, SessionKey, RefreshKey and the expiry from the
            // linked row but keeps C1's own AppSecret, and AccessThridPartType is the text 0
            // because C1 has no KS2_Options row for it.
            Assert.Equal(new object[] { "tpm-key", "own-secret", "tpm-session", "tpm-refresh", new DateTime(2027, 1, 2), "TB", tpm, "0" },
                new[] { "AppKey", "AppSecret", "SessionKey", "RefreshKey", "SessionKeyExpireTime", "PlatformCode", "AutoID", "AccessThridPartType" }.Select(c => linked[c]));
            Assert.Equal(new object[] { "key2", "2", DBNull.Value }, new[] { "AppKey", "AccessThridPartType", "AutoID" }.Select(c => own[c]));
            Assert.Null(customer.GetApiInfo("NONE"));
            // CpCode is joined in only when both logistics ID and e-bill type match: type 3 finds
            // CP, type 4 still returns the channel row with CpCode DBNull, and an unknown channel
            // returns null.
            Assert.Equal("CP", customer.GetApiInfoAndCpCode("C2", 3, "L1")["CpCode"]);
            Assert.Equal(DBNull.Value, customer.GetApiInfoAndCpCode("C2", 4, "L1")["CpCode"]);
            Assert.Null(customer.GetApiInfoAndCpCode("NONE", 3, "L1"));
            Assert.Equal("http://api", customer.GetApiUrlForPlatformID(1));
            Assert.Equal("", customer.GetApiUrlForPlatformID(2));
            Assert.Equal("tpm-session", KS2_Customer.SelectThirdPlatformInfo(tpm.ToString())["SessionKey"]);
            Assert.Null(KS2_Customer.SelectThirdPlatformInfo(Guid.NewGuid().ToString()));
        }

        /// <summary>
        /// Expects an even number of arguments, each code followed by its data; both columns are
        /// string-typed.
        /// </summary>
        private static DataTable Token(params string[] pairs)
        {
            DataTable table = new DataTable();
            table.Columns.Add("Code");
            table.Columns.Add("Data");
            for (int i = 0; i < pairs.Length; i += 2)
            {
                table.Rows.Add(pairs[i], pairs[i + 1]);
            }
            return table;
        }

        [Fact]
        public void RefreshTokenWritesOnlyTheGivenValues()
        {
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,SessionKey,RefreshKey", "C1", 1, "old", "old-refresh");

            int changed = customer.RefreshToken("C1", Token("sessionkey", " new ", "access_expires_in", "2027-03-04 05:06:07"));

            Assert.Equal(1, changed);
            // RefreshKey keeps its old value and RefreshKeyOverdue stays DBNull, so only codes
            // present in the token table are written.
            Assert.Equal(new object[] { "new", new DateTime(2027, 3, 4, 5, 6, 7), "old-refresh", DBNull.Value },
                Query("SELECT SessionKey, SessionKeyOverdue, RefreshKey, RefreshKeyOverdue FROM KS2_Customer").Rows[0].ItemArray);
            Assert.Equal(1, customer.RefreshToken("C1", Token("refresh_token", "r2", "refresh_expires_in", "2027-05-06")));
            Assert.Equal("r2", Scalar("SELECT RefreshKey FROM KS2_Customer"));
            // A blank sessionkey and an unknown code leave nothing to write, so the expected count
            // is 0.
            Assert.Equal(0, customer.RefreshToken("C1", Token("sessionkey", " ", "other", "x")));
            Assert.ThrowsAny<Exception>(() => customer.RefreshToken("C1", Token("access_expires_in", "no date")));
        }

        [Fact]
        public void RefreshTokenByThirdPlatformWritesTheLinkedRowAndItsServiceExpiry()
        {
            Guid tpm = Guid.NewGuid();
            Insert("ThirdPlatformManagement", "AutoID,SessionKey,RefreshKey", tpm, "old", "old-refresh");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,ThirdPlatformManagementAutoID", "C1", 1, tpm);
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID", "C2", 1);

            // For a linked channel the write goes to the ThirdPlatformManagement row, not
            // KS2_Customer, with refresh_expires_in stored as RefreshKeyExpireTime.
            Assert.Equal(1, customer.RefreshTokenByThirdPlatform("C1", Token("sessionkey", "new", "refresh_expires_in", "2027-01-01")));
            Assert.Equal(0, customer.RefreshTokenByThirdPlatform("C2", Token("sessionkey", "other")));
            Assert.Equal(0, customer.RefreshTokenByThirdPlatform("C1", Token()));
            // Writes ServiceExpireTime on C1's linked row; RefreshKey still holds the old value
            // afterwards because no refresh_token code was ever sent.
            customer.UpdateThirdPlatformServiceExpireTime("C1", "2027-02-03");

            Assert.Equal(new object[] { "new", "old-refresh", new DateTime(2027, 1, 1), new DateTime(2027, 2, 3) },
                Query("SELECT SessionKey, RefreshKey, RefreshKeyExpireTime, ServiceExpireTime FROM ThirdPlatformManagement").Rows[0].ItemArray);
        }
    }
}
