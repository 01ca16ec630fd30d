/*
 * Exercises the options data layer against a live test database: saving and reading per-channel
 * key/value options, judging whether an option is set, and listing third-party platform settings.
 * Each test seeds rows with the base class helpers, calls one or more public methods of the
 * options class, and checks both the returned objects and the stored rows with direct SQL. Options
 * live in KS2_Options keyed by channel and key. The two outer codes are exposed as options but are
 * stored as columns of KS2_Customer.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Xunit;
using static Torvoza.Kingshop.NewDal.KS2_OptionsProcess;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class OptionsProcessTests : DatabaseTest
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own options
        /// object.
        /// </summary>
        private readonly KS2_OptionsProcess options = new KS2_OptionsProcess();

        [Fact]
        public void SaveOptionsAsSetReplacesGivenKeysAndMovesOuterCodesToTheChannel()
        {
            // Seeds channel C1 on platform 1 with two options given as key/value pairs: AutoMerge
            // is False and DownLoadOrder is True.
            Channel("C1", 1, "KS2_AutoMerge", "False", "KS2_DownLoadOrder", "True");
            DataSet ds = options.GetOptionsByKSCustomer_ID("C1");
            DataTable table = ds.Tables["KS2_Options"];
            // Keeps only the AutoMerge row in the loaded table, so the save receives one real
            // option plus the two outer-code rows added below.
            table.Rows.Cast<DataRow>().Where(r => (string)r["Key"] != "KS2_AutoMerge").ToList().ForEach(table.Rows.Remove);
            table.Rows[0]["Data"] = "True";
            // The added rows follow the column order of the KS2_Options table: owner type, channel
            // id, key, data.
            table.Rows.Add("KS_Customer", "C1", "KS2_OuterCustomerID", "OUT-1");
            table.Rows.Add("KS_Customer", "C1", "KS2_OuterRouteID", "ROUTE-1");

            Assert.True(options.SaveOptions(ds));

            // The save is expected to strip the two outer-code rows from the caller's table,
            // leaving only the AutoMerge row.
            Assert.Equal(1, table.Rows.Count);
            Assert.Equal("True", options.GetOptionsData("C1", OptionsKey.KS2_AutoMerge));
            // DownLoadOrder was absent from the saved table yet is still stored, which shows the
            // save replaces only the keys it is given.
            Assert.Equal("True", options.GetOptionsData("C1", OptionsKey.KS2_DownLoadOrder));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM KS2_Options WHERE KSCustomer_ID = 'C1' AND [Key] = 'KS2_AutoMerge'"));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM KS2_Options WHERE [Key] LIKE 'KS2_Outer%'"));
            DataRow channel = Query("SELECT OuterCustomerID, OuterRouteID FROM KS2_Customer WHERE KSCustomer_ID = 'C1'").Rows[0];
            Assert.Equal("OUT-1", channel["OuterCustomerID"]);
            Assert.Equal("ROUTE-1", channel["OuterRouteID"]);
        }

        [Fact]
        public void SaveOneOptionReplacesAndStoresNullAsEmpty()
        {
            // Saves two options through the overload that takes an open connection, then saves one
            // more through the overload that opens its own connection.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                options.SaveOptions(db, conn, "C1", "KS2_IsLackStock", "True");
                options.SaveOptions(db, conn, "C1", "KS2_AutoMerge", "1");
            }
            // Saving a key a second time replaces the stored row. A null value is expected to be
            // stored as an empty string.
            options.SaveOptions("C1", "KS2_IsLackStock", null);

            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM KS2_Options WHERE [Key] = 'KS2_IsLackStock'"));
            Assert.Equal("", Scalar("SELECT Data FROM KS2_Options WHERE [Key] = 'KS2_IsLackStock'"));
            // A stored value of "1" counts as true, just as "True" does.
            Assert.True(options.IsOptionsTrue("C1", OptionsKey.KS2_AutoMerge));
        }

        [Fact]
        public void ReadOptionsAddsTheOuterCodesOfAnExistingChannel()
        {
            Channel("C1", 1, "KS2_AutoMerge", "True");
            Execute("UPDATE KS2_Customer SET OuterCustomerID = 'OUT-1'");
            // C2 has options but no KS2_Customer row, so nothing supplies outer codes for it.
            Insert("KS2_Options", "KSCustomer_ID,Key,Data", "C2", "KS2_AutoMerge", "False");

            DataTable withChannel = options.GetOptionsByKSCustomer_ID("C1").Tables["KS2_Options"];
            DataTable withoutChannel = options.GetOptionsByKSCustomer_ID("C2").Tables["KS2_Options"];

            Assert.Equal(new[] { "KS2_AutoMerge", "KS2_OuterCustomerID", "KS2_OuterRouteID" }, withChannel.Rows.Cast<DataRow>().Select(r => (string)r["Key"]));
            Assert.Equal("OUT-1", withChannel.Rows[1]["Data"]);
            Assert.Equal(new[] { "KS2_AutoMerge" }, withoutChannel.Rows.Cast<DataRow>().Select(r => (string)r["Key"]));
            Assert.Equal("True", options.GetOptionsData("C1", "KS2_AutoMerge"));
            // A key that has no stored row reads back as an empty string, not null.
            Assert.Equal("", options.GetOptionsData("C1", OptionsKey.KS2_IsFenXiao));
        }

        [Fact]
        public void IsOptionsTrueReadsTrueOrOneAndFallsBackToTheDefault()
        {
            // Stores the values "1", "True", an empty string and "False" under four keys.
            // DownLoadOrder is left unset.
            Channel("C1", 1, "KS2_AutoMerge", "1", "KS2_IsFenXiao", "True", "KS2_IsLackStock", "", "KS2_MustCheckGoods", "False");

            Assert.True(options.IsOptionsTrue("C1", OptionsKey.KS2_AutoMerge));
            Assert.True(options.IsOptionsTrue("C1", OptionsKey.KS2_IsFenXiao));
            // A stored "False" overrides a default of true.
            Assert.False(options.IsOptionsTrue("C1", OptionsKey.KS2_MustCheckGoods, true));
            // An empty stored value falls back to the default, here true.
            Assert.True(options.IsOptionsTrue("C1", OptionsKey.KS2_IsLackStock, true));
            Assert.True(options.IsOptionsTrue("C1", OptionsKey.KS2_DownLoadOrder, true));
            // An unset key with no default given is false.
            Assert.False(options.IsOptionsTrue("C1", OptionsKey.KS2_DownLoadOrder));
        }

        [Fact]
        public void ThirdPlatformOptionsListEveryDefinedOptionWithThePlatformsValues()
        {
            Guid platform = Guid.NewGuid();
            Guid other = Guid.NewGuid();
            // The options set defines Mode with DisplayIndex 2 and Url with DisplayIndex 1. The
            // listing is expected in DisplayIndex order, so Url comes first.
            Insert("ThirdPlatformOptionsSet", "Name,Caption,ControlType,DisplayIndex", "Mode", "Mode", "Combo", 2);
            Insert("ThirdPlatformOptionsSet", "Name,Caption,ControlType,DisplayIndex", "Url", "Url", "Text", 1);
            Insert("ThirdPlatformOptions", "ThirdPlatformManagementAutoID,Name,Data", platform, "Mode", "Fast");
            // This Url value belongs to a different platform, so it must not show up in the
            // requested platform's listing.
            Insert("ThirdPlatformOptions", "ThirdPlatformManagementAutoID,Name,Data", other, "Url", "http://other");
            Insert("OptionsComboList", "Name,ListIndex,Data", "Mode", 2, "Slow");
            Insert("OptionsComboList", "Name,ListIndex,Data", "Mode", 1, "Fast");
            // Combo entries for a name that has no options set definition are expected to be left
            // out of the combo list.
            Insert("OptionsComboList", "Name,ListIndex,Data", "Undefined", 1, "X");
            Insert("ThirdPlatformCustomisationOptions", "AutoID,Name,Data,DisplayIndex", platform, "Extra", "1", 1);
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,ThirdPlatformManagementAutoID", "C1", 1, platform);
            // C2 has no linked third-party platform, so its third-party lookups return an empty
            // string.
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID", "C2", 1);

            DataSet ds = options.SelectThirdPlatformOptions(platform.ToString());

            DataTable values = ds.Tables["ThirdPlatformOptions"];
            Assert.Equal(new[] { "Url", "Mode" }, values.Rows.Cast<DataRow>().Select(r => (string)r["Name"]));
            // Every defined option is listed. Url has no value for this platform, so its Data is
            // an empty string rather than the other platform's URL.
            Assert.Equal(new object[] { "", "Fast" }, values.Rows.Cast<DataRow>().Select(r => r["Data"]));
            // Combo entries come back in ListIndex order: Fast (index 1) before Slow (index 2),
            // even though they were inserted the other way round.
            Assert.Equal(new object[] { "Fast", "Slow" }, ds.Tables["OptionsComboList"].Rows.Cast<DataRow>().Select(r => r["Data"]));
            Assert.Equal("Extra", ds.Tables["ThirdPlatformCustomisationOptions"].Rows.Cast<DataRow>().Single()["Name"]);
            // The channel-based lookup goes through C1's ThirdPlatformManagementAutoID to reach
            // the platform's stored values.
            Assert.Equal("Fast", options.GetThirdPlatformOptionsData("C1", "Mode"));
            Assert.Equal("", options.GetThirdPlatformOptionsData("C1", "Url"));
            Assert.Equal("", options.GetThirdPlatformOptionsData("C2", "Mode"));
        }
    }
}
