/*
 * Checks KS2_Customer's single-value lookups, its platform and order-status queries, the shop
 * upload data and the one-time shop-number write, and the search for channels that share online
 * goods. Each test seeds rows and compares the results with expected values, with attention to
 * what a missing row or a null column yields and to the types values arrive as.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Torvoza.Kingshop.Entity;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class LookupTests : DatabaseTest
    {
        private readonly KS2_Customer customer = new KS2_Customer();

        [Fact]
        public void ChannelLookupsReadTheChannelRowOrEmptyValues()
        {
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,LogisticsID,EExpressType,Customer_ID,StockInterval,Warehouse_No", "C1", 20, "L1", 3, "CU1", 15, "W1");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID", "C2", 20);
            Insert("KS2_JITCooperationNo", "KSCustomer_ID,CooperationNo", "C1", "J1");
            Insert("KS2_OnlineStock", "KSCustomer_ID,Type,Stock_ID,OnlineStock_ID", "C1", 1, "CU1", "OS1");
            Insert("KS2_OnlineStock", "KSCustomer_ID,Type,Stock_ID,OnlineStock_ID", "C1", 2, "CU1", "OS2");
            Insert("KS2_OnlineStock", "KSCustomer_ID,Type,Stock_ID,OnlineStock_ID", "C1", 1, "CU2", "OS3");
            Insert("KS2_RetailOrder", "RetailOrderID,KSCustomer_ID,Customer_ID", "O1", "C1", "CU1");

            Assert.Equal(new object[] { "L1", 3, "CU1", 15, "W1" }, new object[] { customer.GetLogisticsIDByID("C1"), customer.GetEExpressTypeByID("C1"),
                customer.GetCustomerIDByKSCustomerID("C1"), customer.GetStockIntervalByKSCustomerID("C1"), customer.GetWareHouseIdForKsCustomerID("C1") });
            // Missing values come back as an empty string for text and 0 for numbers, both for a
            // channel with null columns (C2) and for one that does not exist (NONE).
            Assert.Equal(new object[] { "", 0, "", 0, "" }, new object[] { customer.GetLogisticsIDByID("C2"), customer.GetEExpressTypeByID("C2"),
                customer.GetCustomerIDByKSCustomerID("NONE"), customer.GetStockIntervalByKSCustomerID("C2"), customer.GetWareHouseIdForKsCustomerID("NONE") });
            Assert.Equal(new List<string> { "C1", "C2" }, customer.GetKSCustomer_ID(20).OrderBy(s => s).ToList());
            Assert.Empty(customer.GetKSCustomer_ID(1));
            // Of C1's online stock rows, only OS1 has Type 1 and the order's Customer_ID CU1; OS2
            // has Type 2 and OS3 belongs to CU2.
            Assert.Equal("OS1", customer.GetOnlineCustomerID("O1").Rows.Cast<DataRow>().Single()["OnlineStock_ID"]);
            Assert.Equal("J1", customer.GetCooperationNo("C1").Rows[0]["CooperationNo"]);
        }

        [Fact]
        public void YouZanChannelsOfCentralModeAreFoundByOneOrTrue()
        {
            Channel("Y1", 20, "KS2_YouZanUseMode", "1");
            Channel("Y2", 20, "KS2_YouZanUseMode", "true");
            Channel("Y3", 20, "KS2_YouZanUseMode", "0");
            Channel("Y4", 1, "KS2_YouZanUseMode", "1");

            // Only platform-20 channels whose use-mode option is 1 or true are returned; Y3 has 0
            // and Y4 is on platform 1.
            Assert.Equal(new object[] { "Y1", "Y2" }, customer.GetAllYouZanByCentralKSCustomer().Rows.Cast<DataRow>().Select(r => r[0]).OrderBy(s => s));
        }

        [Fact]
        public void JDShopUploadReadsTheChannelsAndWritesTheShopNumberOnce()
        {
            Insert("KS2_Platform", "ID,JDPlatformNo", 2, "JDP");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,SellerNo,SendPerson,SendMobile,SendAddress", "C1", 2, "Shop", "Li", "138", "Road");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID", "C2", 2);
            DataSet ds = new DataSet();
            // Copy detaches the table from Query's DataSet so it can be added to this one; only C1
            // is listed, so C2 is not uploaded.
            ds.Tables.Add(Query("SELECT KSCustomer_ID FROM KS2_Customer WHERE KSCustomer_ID = 'C1'").Copy());
            ds.Tables[0].TableName = "KS2_Customer";

            Assert.Equal(1, customer.SaveJDCustomerNo("C1", "JD-1"));
            DataRow row = customer.GetKSCustomerForUpload(ds).Rows.Cast<DataRow>().Single();

            // isvShopNo is the channel ID, spSourceNo is the platform's number, afterSaleContacts
            // repeats SendPerson, shopNo is the number just written and email is an empty string.
            Assert.Equal(new object[] { "C1", "JDP", "Shop", "Li", "138", "Road", "Li", "JD-1", "" },
                new[] { "isvShopNo", "spSourceNo", "shopName", "contacts", "phone", "address", "afterSaleContacts", "shopNo", "email" }.Select(c => row[c]));
            // A second write to the same channel and a write to an unknown channel are both
            // expected to throw, and the first value stays.
            Assert.ThrowsAny<Exception>(() => customer.SaveJDCustomerNo("C1", "JD-2"));
            Assert.ThrowsAny<Exception>(() => customer.SaveJDCustomerNo("NONE", "JD-3"));
            Assert.Equal("JD-1", Scalar("SELECT JDCustomerNo FROM KS2_Customer WHERE KSCustomer_ID = 'C1'"));
        }

        [Fact]
        public void PlatformsAndOrderStatusSettings()
        {
            Insert("KS2_Platform", "ID,PlatformName,DisplayIndex", 1, "Taobao", 2);
            Insert("KS2_Platform", "ID,PlatformName", 2, "JD");
            Insert("KS2_ExchangeOrderStatusAdd", "PlatformID,OrderStatus", 1, "SHIPPED");
            Insert("KS2_ResendOrderStatusAdd", "PlatformID,OrderStatus", 2, "RESENT");

            DataTable all = customer.GetPlatform(null).Result.Tables["KS2_Platform"];
            DataTable some = customer.GetPlatform(new[] { 2 }).Result.Tables["KS2_Platform"];

            // A platform without DisplayIndex reads as 32767, short.MaxValue, and the column is
            // typed short; null and an empty ID array both return every platform.
            Assert.Equal(new[] { "1:Taobao:2", "2:JD:32767" }, all.Rows.Cast<DataRow>().Select(r => r["ID"] + ":" + r["PlatformName"] + ":" + r["DisplayIndex"]).OrderBy(s => s));
            Assert.Equal(typeof(short), all.Columns["DisplayIndex"].DataType);
            Assert.Equal(2, some.Rows.Cast<DataRow>().Single()["ID"]);
            Assert.Equal(2, customer.GetPlatform(new int[0]).Result.Tables[0].Rows.Count);
            DataTable exchange = customer.GetExchangeOrderStatus(1).Tables["KS2_ExchangeOrderStatusAdd"];
            Assert.Equal("SHIPPED", exchange.Rows.Cast<DataRow>().Single()["OrderStatus"]);
            // The exchange status table is keyed on two columns, and a platform with no rows still
            // gets the table.
            Assert.Equal(2, exchange.PrimaryKey.Length);
            Assert.Empty(customer.GetExchangeOrderStatus(2).Tables[0].Rows);
            Assert.Equal("RESENT", customer.GetResendOrderStatus(2).Tables["KS2_ResendOrderStatusAdd"].Rows[0]["OrderStatus"]);
        }

        [Fact]
        public void ChannelsSharingOnlineGoodsComeWithTheirDownloadSettings()
        {
            Insert("KS2_Platform", "ID,PlatformCode,IsCentral", 2, "JD", true);
            Channel("G1", 2, "KS2_IsAutoDownLoad", "True", "LastAutoOrderTime", "2026-11-01 08:00:00", "KS2_IsFenXiao", "1");
            Channel("G2", 1, "KS2_IsAutoDownLoad", "1", "KS2_MatchByGoodsNo", "True");
            Channel("G3", 1, "KS2_IsAutoDownLoad", "False");
            Channel("G4", 1, "KS2_IsAutoDownLoad", "True");
            // StockIDPriority is 21 for all channels but G2, which has 12; the expected results
            // keep DelCustomer_ID and blank Warehouse_No for G1, and do the reverse for G2.
            Execute("UPDATE KS2_Customer SET Warehouse_No = 'W1', DelCustomer_ID = 'CU1', StockIDPriority = '21'");
            Execute("UPDATE KS2_Customer SET StockIDPriority = '12' WHERE KSCustomer_ID = 'G2'");
            foreach (string[] goods in new[] { new[] { "G1", "B1" }, new[] { "G1", "B2" }, new[] { "G2", "B1" }, new[] { "G3", "B1" }, new[] { "G4", "B2" } })
            {
                Insert("KS2_OnlineGoods", "KSCustomer_ID,Barcode", goods[0], goods[1]);
            }
            DataTable barcodes = new DataTable();
            barcodes.Columns.Add("Barcode");
            barcodes.Rows.Add("B1");

            List<KSCustomerEx> all = customer.GetKS2CustomerHasSameOnlineGoods("G1", null);
            List<KSCustomerEx> byBarcode = customer.GetKS2CustomerHasSameOnlineGoods("G1", barcodes);

            // G3 is left out because its auto-download option is False; the other sharing channels
            // come first and G1 itself comes last. With only B1, G4, which shares just B2, drops
            // out.
            Assert.Equal(new[] { "G2", "G4", "G1" }, all.Select(c => c.KSCustomer_ID));
            Assert.Equal(new[] { "G2", "G1" }, byBarcode.Select(c => c.KSCustomer_ID));
            KSCustomerEx g1 = all[2];
            // G1 also carries its parsed last order time, its options as text, the platform's code
            // and central flag, and its SessionKey; G2 has no such time, so its value is null.
            Assert.Equal(new object[] { "", "CU1", new DateTime(2026, 11, 1, 8, 0, 0), "1", "JD", true, "session-G1" },
                new object[] { g1.Warehouse_No, g1.DelCustomer_ID, g1.LastAutoOrderTime, g1.IsFenXiao, g1.PlatformCode, g1.IsCentral, g1.SessionKey });
            Assert.Equal(new object[] { "W1", "", "True", null }, new object[] { all[0].Warehouse_No, all[0].DelCustomer_ID, all[0].MatchByGoodsNo, all[0].LastAutoOrderTime });
        }
    }
}
