/*
 * Checks how KS2_Customer loads, saves, deletes and searches a channel together with the child
 * tables keyed by KSCustomer_ID. Most tests seed a complete channel with FullChannel and load it
 * with SelectByID. They then edit the returned DataSet in place, by changing, deleting or adding
 * rows or by adding or swapping whole tables, hand it back to Save, and read the tables directly
 * to see what was written. One test swaps in TrackingFactory to check that the connections used
 * end up closed, and Conditions and NewRow build the filter sets and rows the calls take.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using SqlServerStandIn;
using Torvoza.Common.Dal;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class ChannelTests : DatabaseTest
    {
        private readonly KS2_Customer customer = new KS2_Customer();

        /// <summary>
        /// The tables SelectByID is expected to return, in this order; the delete test also uses
        /// the list for the tables that must lose every row of the deleted channel.
        /// </summary>
        private static readonly string[] ChannelTables =
        {
            "KS2_Customer", "KS2_CustomerAdd", "KS2_JITCooperationNo", "KS2_StoreInfo", "KS2_StoreStockRange",
            "KS2_PickUpStationSetting", "KS2_PlatformAutoSortingExcludeStock"
        };

        /// <summary>
        /// The stand-in's provider, keeping each connection it makes so that a test can see any
        /// left open.
        /// </summary>
        private sealed class TrackingFactory : DbProviderFactory
        {
            public readonly List<DbConnection> Connections = new List<DbConnection>();

            /// <summary>
            /// Delegates to StandInFactory.Instance and records the connection before returning it;
            /// commands, parameters and adapters pass through unrecorded.
            /// </summary>
            public override DbConnection CreateConnection()
            {
                DbConnection conn = StandInFactory.Instance.CreateConnection();
                Connections.Add(conn);
                return conn;
            }

            public override DbCommand CreateCommand()
            {
                return StandInFactory.Instance.CreateCommand();
            }

            public override DbParameter CreateParameter()
            {
                return StandInFactory.Instance.CreateParameter();
            }

            public override DbDataAdapter CreateDataAdapter()
            {
                return StandInFactory.Instance.CreateDataAdapter();
            }
        }

        /// <summary>
        /// Seeds a row in every table of ChannelTables, plus the customer, warehouse, logistics and
        /// e-bill type rows its columns join to and one option. The channel has Status 1, and its
        /// stock ranges hold one Type 1 row pointing at the customer and one Type 2 row pointing at
        /// warehouse W1.
        /// </summary>
        private static void FullChannel(string id)
        {
            Insert("Customer", "Customer_ID,Customer_Na,Abbrev", "CU1", "Customer one", "Cust1");
            Insert("Warehouse", "Warehouse_No,Warehouse_Na", "W1", "Main warehouse");
            Insert("Warehouse", "Warehouse_No,Warehouse_Na", "W2", "Return warehouse");
            Insert("KS2_Logistics", "LogisticsID,LogisticsName", "L1", "Express");
            Insert("KS2_ExpressEBillType", "ID,EExpressType", 3, "E-bill");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,SellerNo,Customer_ID,Warehouse_No,LogisticsID,ReturnWarehouse,EExpressType,Status",
                id, 1, "Seller", "CU1", "W1", "L1", "W2", 3, 1);
            Insert("KS2_CustomerAdd", "KSCustomer_ID,Customer_ID,Scale", id, "CU1", 0.5m);
            Insert("KS2_JITCooperationNo", "KSCustomer_ID,CooperationNo", id, "J1");
            Insert("KS2_StoreInfo", "KSCustomer_ID,StoreID,StoreName,MaxStock,MinStock", id, "S1", "Store", 10, 1);
            Insert("KS2_StoreStockRange", "KSCustomer_ID,StoreID,Type,StockID", id, "S1", 1, "CU1");
            Insert("KS2_StoreStockRange", "KSCustomer_ID,StoreID,Type,StockID", id, "S1", 2, "W1");
            Insert("KS2_PickUpStationSetting", "KSCustomer_ID,PickUpStationName,Customer_ID,StoreID", id, "Station", "CU1", "S1");
            Insert("KS2_PlatformAutoSortingExcludeStock", "KSCustomer_ID,StockID,StockType", id, "W1", 2);
            Insert("KS2_Options", "KSCustomer_ID,Key,Data", id, "KS2_AutoMerge", "True");
        }

        [Fact]
        public void SelectByIDLoadsTheChannelWithItsLookupsAndChildTables()
        {
            FullChannel("C1");

            DataSet ds = customer.SelectByID("C1");

            Assert.Equal(ChannelTables, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.All(ds.Tables.Cast<DataTable>(), t => Assert.Equal(t.TableName == "KS2_StoreStockRange", t.PrimaryKey.Length == 0));
            Assert.Equal(new[] { "KSCustomer_ID" }, ds.Tables["KS2_Customer"].PrimaryKey.Select(c => c.ColumnName));
            DataRow channel = ds.Tables["KS2_Customer"].Rows[0];
            // Display columns are joined in: Abbrev from the customer, names from the warehouse,
            // logistics, e-bill type and return warehouse rows, and Status 1 shows as KS_Status
            // true.
            Assert.Equal(new object[] { "Cust1", "Main warehouse", "Express", "E-bill", "Return warehouse", true },
                new[] { "Abbrev", "Warehouse_Na", "KS_Logistics_Name", "EExpressTypeName", "ReturnWarehouse_Na", "KS_Status" }.Select(c => channel[c]));
            // StockName depends on Type: the Type 1 row takes the customer's Abbrev and the Type 2
            // row takes the warehouse name, hence the sort by Type.
            Assert.Equal(new object[] { "Cust1", "Main warehouse" }, ds.Tables["KS2_StoreStockRange"].Rows.Cast<DataRow>().OrderBy(r => r["Type"]).Select(r => r["StockName"]));
            Assert.Equal("Cust1", ds.Tables["KS2_PickUpStationSetting"].Rows[0]["Abbrev"]);
            Assert.All(ds.Tables.Cast<DataTable>(), t => Assert.NotEmpty(t.Rows));
        }

        [Fact]
        public void SelectByIDOfAnUnknownChannelGivesEmptyTablesWithTypedColumns()
        {
            // An unknown ID still gives every table, empty but with columns typed from the schema;
            // the new-channel test adds its rows to exactly such a set.
            DataSet ds = customer.SelectByID("NONE");

            Assert.Equal(ChannelTables, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.All(ds.Tables.Cast<DataTable>(), t => Assert.Empty(t.Rows));
            Assert.Equal(typeof(bool), ds.Tables["KS2_Customer"].Columns["KS_Status"].DataType);
            Assert.Equal(typeof(int), ds.Tables["KS2_Customer"].Columns["PlatformID"].DataType);
            Assert.Equal(typeof(Guid), ds.Tables["KS2_Customer"].Columns["ThirdPlatformManagementAutoID"].DataType);
        }

        [Fact]
        public void SaveNewChannelInsertsItWithItsChildrenAndPlatformKeys()
        {
            // The expected saved row takes AppKey from this Options row with its spaces trimmed,
            // and takes AppSecret as the option key in angle brackets because that option's Data
            // is empty.
            Insert("Options", "Key,Data", "JD_APPKEY", " jd-key ");
            Insert("Options", "Key,Data", "JD_APP_SECRET", "");
            DataSet ds = customer.SelectByID("N1");
            // The ID typed into the row does not survive: the saved row carries N1, the ID passed
            // to Save, and Status 0 although none was set.
            ds.Tables["KS2_Customer"].Rows.Add(NewRow(ds.Tables["KS2_Customer"], "KSCustomer_ID", "ignored", "PlatformID", 2, "SellerNo", "New"));
            ds.Tables["KS2_CustomerAdd"].Rows.Add(NewRow(ds.Tables["KS2_CustomerAdd"], "KSCustomer_ID", "N1", "Customer_ID", "CU1", "Scale", 1m));
            ds.Tables["KS2_JITCooperationNo"].Rows.Add(NewRow(ds.Tables["KS2_JITCooperationNo"], "KSCustomer_ID", "N1", "CooperationNo", "J1"));
            ds.Tables["KS2_StoreStockRange"].Rows.Add(NewRow(ds.Tables["KS2_StoreStockRange"], "KSCustomer_ID", "N1", "StoreID", "S1", "Type", 2, "StockID", "W1"));
            ds.Tables["KS2_PickUpStationSetting"].Rows.Add(NewRow(ds.Tables["KS2_PickUpStationSetting"], "KSCustomer_ID", "N1", "Customer_ID", "CU1", "PickUpStationName", "P", "StoreID", "S1"));

            // false marks the channel as new, so it is inserted together with each child row.
            customer.Save(ds, false, "N1", "admin");

            DataRow saved = Query("SELECT * FROM KS2_Customer").Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "N1", 0, "jd-key", "<JD_APP_SECRET>", "New" },
                new[] { "KSCustomer_ID", "Status", "AppKey", "AppSecret", "SellerNo" }.Select(c => saved[c]));
            Assert.Equal("S1", Scalar("SELECT StoreID FROM KS2_PickUpStationSetting WHERE KSCustomer_ID = 'N1'"));
            foreach (string table in new[] { "KS2_CustomerAdd", "KS2_JITCooperationNo", "KS2_StoreStockRange" })
            {
                Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM " + table + " WHERE KSCustomer_ID = 'N1'"));
            }
        }

        [Fact]
        public void SaveModifiedChannelUpdatesItAndReplacesItsChildren()
        {
            FullChannel("C1");
            // A second channel's store with the same StoreID, which must keep its MaxStock of 7
            // when C1's store is updated.
            Insert("KS2_StoreInfo", "KSCustomer_ID,StoreID,MaxStock", "C2", "S1", 7);
            DataSet ds = customer.SelectByID("C1");
            ds.Tables["KS2_Customer"].Rows[0]["SellerNo"] = "Renamed";
            // Platform 14 has no Options row, yet the saved AppKey is expected to be the bracketed
            // key name of that platform's option.
            ds.Tables["KS2_Customer"].Rows[0]["PlatformID"] = 14;
            ds.Tables["KS2_StoreInfo"].Rows[0]["MaxStock"] = 99;
            // Of the store row edits, only MaxStock is expected to be written; StoreName keeps its
            // stored value.
            ds.Tables["KS2_StoreInfo"].Rows[0]["StoreName"] = "Not saved";
            ds.Tables["KS2_JITCooperationNo"].Rows[0].Delete();
            ds.Tables["KS2_JITCooperationNo"].Rows.Add("C1", "J2");
            // The replacement pick-up table lacks KSCustomer_ID and StoreID columns; Save is
            // expected to fill KSCustomer_ID from its argument and leave StoreID null.
            ds.Tables.Remove("KS2_PickUpStationSetting");
            DataTable pickUp = new DataTable("KS2_PickUpStationSetting");
            pickUp.Columns.Add("PickUpStationName");
            pickUp.Columns.Add("Customer_ID");
            pickUp.Rows.Add("Plain", "CU2");
            ds.Tables.Add(pickUp);

            // true marks an existing channel, so its row is updated and its child tables replaced.
            customer.Save(ds, true, "C1", "admin");

            DataRow saved = Query("SELECT * FROM KS2_Customer WHERE KSCustomer_ID = 'C1'").Rows[0];
            Assert.Equal(new object[] { "Renamed", 14, "<AL_APPKEY>", 1 }, new[] { "SellerNo", "PlatformID", "AppKey", "Status" }.Select(c => saved[c]));
            DataRow store = Query("SELECT StoreName, MaxStock FROM KS2_StoreInfo WHERE KSCustomer_ID = 'C1'").Rows[0];
            Assert.Equal(new object[] { "Store", 99 }, store.ItemArray);
            Assert.Equal(7, Scalar("SELECT MaxStock FROM KS2_StoreInfo WHERE KSCustomer_ID = 'C2'"));
            Assert.Equal("J2", Scalar("SELECT CooperationNo FROM KS2_JITCooperationNo"));
            DataRow station = Query("SELECT * FROM KS2_PickUpStationSetting").Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "C1", "CU2", DBNull.Value }, new[] { "KSCustomer_ID", "Customer_ID", "StoreID" }.Select(c => station[c]));
        }

        [Fact]
        public void SaveReplacesChainWarehousesConfigsShopsAndExcludedStock()
        {
            FullChannel("C1");
            // Old rows the save must clear: chain warehouse OLD with number OLDNO, goods configs
            // for OLDNO and NO1, multi-point goods for OLDNO and two shop configs under OLD.
            Insert("KS2_RetailChainWarehouse", "KSCustomer_ID,WarehouseID,WarehouseNo,Status", "C1", "OLD", "OLDNO", 1);
            Insert("KS2_OnlineWarehouseGoodsConfig", "KSCustomer_ID,WarehouseID", "C1", "OLDNO");
            Insert("KS2_OnlineWarehouseGoodsConfig", "KSCustomer_ID,WarehouseID", "C1", "NO1");
            Insert("KS2_MultiPointOnlineGoods", "KSCustomer_ID,OnlineArea_ID", "C1", "OLDNO");
            Insert("KS2_WarehouseShopConfig", "MainID,ID,KSCustomer_ID,UnitType", "OLD", "X", "C1", 2);
            Insert("KS2_WarehouseShopConfig", "MainID,ID,KSCustomer_ID,UnitType", "OLD", "X", "C1", 3);
            DataSet ds = customer.SelectByID("C1");
            DataTable wh = new DataTable("KS2_RetailChainWarehouse");
            // Every column is a string column; the two Status labels in the rows are expected to
            // be stored as 1 and 2.
            foreach (string column in new[] { "WarehouseID", "WarehouseNo", "WarehouseName", "Type", "Longitude", "Latitude", "Province", "City", "Area", "Address", "Tel", "Status", "MaxStock", "DeductionInventory" })
            {
                wh.Columns.Add(column);
            }
            wh.Rows.Add("WH1", "NO1", "One", "1", null, null, null, null, null, null, null, "启用", "5", "1");
            wh.Rows.Add("WH2", "NO2", "Two", "2", null, null, null, null, null, null, null, "停用", "6", "0");
            ds.Tables.Add(wh);
            // WarehouseConfig rows land in KS2_WarehouseShopConfig with their Utype labels turned
            // into UnitType 1 and 2, and the ShopConfig row adds ID WH1 as UnitType 3, replacing
            // both old rows.
            DataTable config = ds.Tables.Add("WarehouseConfig");
            config.Columns.Add("MainID");
            config.Columns.Add("ID");
            config.Columns.Add("Utype");
            config.Columns.Add("Scale", typeof(decimal));
            config.Columns.Add("IsPriorityDelivery", typeof(bool));
            config.Rows.Add("WH1", "CU1", "店铺", 1m, true);
            config.Rows.Add("WH1", "W1", "仓库", 2m, false);
            DataTable shopConfig = ds.Tables.Add("ShopConfig");
            shopConfig.Columns.Add("MainID");
            shopConfig.Columns.Add("ID");
            shopConfig.Rows.Add("SHOP1", "WH1");
            // Copy gives a separate table, since a DataTable can belong to only one DataSet and
            // the added row must not change the table CreateChainShopTB returned.
            DataTable shops = customer.CreateChainShopTB().Copy();
            shops.Rows.Add(NewRow(shops, "KSCustomer_ID", "C1", "ShopNo", "SHOP1", "ShopName", "Shop", "Customer_ID", "CU1"));
            ds.Tables.Add(shops);
            // A row for another channel in C1's set is expected not to be written, while C1's
            // existing excluded-stock row survives.
            ds.Tables["KS2_PlatformAutoSortingExcludeStock"].Rows.Add("C2", "W9", 2);

            customer.Save(ds, true, "C1", "admin");

            Assert.Equal(new[] { "WH1:1", "WH2:2" }, Rows("SELECT WarehouseID, Status FROM KS2_RetailChainWarehouse ORDER BY WarehouseID"));
            // Goods configs for warehouse numbers no longer in the chain go (OLDNO) while NO1
            // stays, and OLDNO's multi-point goods are removed too.
            Assert.Equal("NO1", Scalar("SELECT WarehouseID FROM KS2_OnlineWarehouseGoodsConfig"));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM KS2_MultiPointOnlineGoods"));
            Assert.Equal(new[] { "CU1:1", "W1:2", "WH1:3" }, Rows("SELECT ID, UnitType FROM KS2_WarehouseShopConfig ORDER BY ID"));
            Assert.Equal("Shop", Scalar("SELECT ShopName FROM KS2_RetailChainShop WHERE KSCustomer_ID = 'C1'"));
            Assert.Equal(new[] { "C1:W1:2" }, Rows("SELECT * FROM KS2_PlatformAutoSortingExcludeStock"));
        }

        [Fact]
        public void SaveWithChainWarehouseAndChainShopOnlyEditsTheirStockAndMappings()
        {
            FullChannel("C1");
            Insert("KS2_RetailChainWarehouse", "KSCustomer_ID,WarehouseID,WarehouseName,MaxStock,DeductionInventory", "C1", "WH1", "One", 1, 0);
            Insert("KS2_RetailChainShop", "KSCustomer_ID,ShopNo,ShopName,Warehouse_No,Customer_ID", "C1", "SHOP1", "Shop", "W1", "CU1");
            DataSet ds = customer.SelectByID("C1");
            // The chain tables come from their own select methods, named ChainWarehouse and
            // ChainShop, and are copied because each already belongs to that method's DataSet.
            DataTable chainWarehouse = customer.SelectChainWarehouseByKSCustomerID("C1").Tables["ChainWarehouse"].Copy();
            chainWarehouse.Rows[0]["MaxStock"] = 50;
            chainWarehouse.Rows[0]["WarehouseName"] = "Not saved";
            ds.Tables.Add(chainWarehouse);
            DataTable chainShop = customer.SelectChainShopByKSCustomerID("C1").Tables["ChainShop"].Copy();
            chainShop.Rows[0]["Warehouse_No"] = "W2";
            chainShop.Rows[0]["ShopName"] = "Not saved";
            ds.Tables.Add(chainShop);

            customer.Save(ds, true, "C1", "admin");

            // Only MaxStock and the shop's Warehouse_No are expected to persist; both name changes
            // are dropped.
            Assert.Equal(new object[] { "One", 50 }, Query("SELECT WarehouseName, MaxStock FROM KS2_RetailChainWarehouse").Rows[0].ItemArray);
            Assert.Equal(new object[] { "Shop", "W2" }, Query("SELECT ShopName, Warehouse_No FROM KS2_RetailChainShop").Rows[0].ItemArray);
        }

        [Fact]
        public void StoppingAChannelWithUnfinishedOrdersThrowsAndKeepsNothing()
        {
            FullChannel("C1");
            // Starting from Status 0 makes setting KS_Status true a change of status, and O1, with
            // OperatorStatusID 2 and no IsSplit, is expected to count as unfinished.
            Execute("UPDATE KS2_Customer SET Status = 0");
            Insert("KS2_RetailOrder", "RetailOrderID,KSCustomer_ID,OperatorStatusID", "O1", "C1", 2);
            DataSet ds = customer.SelectByID("C1");
            ds.Tables["KS2_Customer"].Rows[0]["KS_Status"] = true;
            ds.Tables["KS2_Customer"].Rows[0]["SellerNo"] = "Changed";
            ds.Tables["KS2_JITCooperationNo"].Clear();
            TrackingFactory factory = new TrackingFactory();
            // Swapped in after the seeding and loading, so it records the connections of the saves
            // and of the helper calls that follow; the next test's constructor restores the
            // default factory.
            DatabaseService.ProviderFactory = factory;

            Exception ex = Assert.ThrowsAny<Exception>(() => customer.Save(ds, true, "C1", "admin"));

            // The error names the channel, and neither the SellerNo change nor the cleared JIT
            // rows were kept, so none of the failed save's writes remain.
            Assert.Contains("C1", ex.Message);
            Assert.Equal(new object[] { "Seller", 0 }, Query("SELECT SellerNo, Status FROM KS2_Customer").Rows[0].ItemArray);
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM KS2_JITCooperationNo"));

            // Setting IsSplit is expected to take O1 out of the check, so the same set then saves.
            Execute("UPDATE KS2_RetailOrder SET IsSplit = 1");
            customer.Save(ds, true, "C1", "admin");
            Assert.Equal(1, Scalar("SELECT Status FROM KS2_Customer"));
            // Every recorded connection, including any used by the failed save, must end closed.
            Assert.All(factory.Connections, conn => Assert.Equal(ConnectionState.Closed, conn.State));
        }

        [Fact]
        public void ResavingAStoppedChannelSkipsTheOrderCheck()
        {
            FullChannel("C1");
            // The channel already has Status 1 and the save leaves it there, so this order with
            // OperatorStatusID 0 does not block it.
            Insert("KS2_RetailOrder", "RetailOrderID,KSCustomer_ID,OperatorStatusID", "O1", "C1", 0);
            DataSet ds = customer.SelectByID("C1");
            ds.Tables["KS2_Customer"].Rows[0]["SellerNo"] = "Changed";

            customer.Save(ds, true, "C1", "admin");

            Assert.Equal("Changed", Scalar("SELECT SellerNo FROM KS2_Customer"));
        }

        [Fact]
        public void DeleteByIDRemovesTheChannelAndEveryTableKeyedByIt()
        {
            FullChannel("C1");
            Insert("KS2_RetailChainWarehouse", "KSCustomer_ID,WarehouseID", "C1", "WH1");
            Insert("KS2_RetailChainShop", "KSCustomer_ID,ShopNo", "C1", "SHOP1");
            Insert("KS2_WarehouseShopConfig", "MainID,ID,KSCustomer_ID,UnitType", "WH1", "X", "C1", 1);
            Channel("C2", 1, "KS2_AutoMerge", "True");

            customer.DeleteByID("C1", "admin");

            foreach (string table in ChannelTables.Concat(new[] { "KS2_Options", "KS2_RetailChainWarehouse", "KS2_RetailChainShop", "KS2_WarehouseShopConfig" }))
            {
                Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM " + table + " WHERE KSCustomer_ID = 'C1'"));
            }
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM KS2_Options WHERE KSCustomer_ID = 'C2'"));
        }

        [Fact]
        public void FindFiltersByTextLikePlatformAndStatus()
        {
            FullChannel("C1");
            Channel("C2", 2);
            Channel("D3", 2);
            Execute("UPDATE KS2_Customer SET Status = 1 WHERE KSCustomer_ID = 'D3'");
            Execute("UPDATE KS2_Customer SET SellerNo = NULL WHERE KSCustomer_ID = 'C2'");
            Insert("KS2_Platform", "ID,PlatformName", 2, "JD");

            // Text fields are matched partially: C finds C1 and C2 but not D3, and an empty
            // SellerNo applies no filter, since C2 with a null SellerNo is still found.
            DataTable byText = customer.Find(Conditions("KSCustomer_ID", "C", "SellerNo", "")).Tables["KS2_Customer"];
            // Platform 2 with Status 0 keeps C2 and drops D3, set to Status 1 above; C1 is on
            // platform 1.
            DataTable byPlatform = customer.Find(Conditions("PlatformID", "2", "Status", "0")).Tables["KS2_Customer"];
            DataTable all = customer.Find(null).Tables["KS2_Customer"];

            Assert.Equal(new[] { "C1", "C2" }, byText.Rows.Cast<DataRow>().Select(r => (string)r["KSCustomer_ID"]).OrderBy(s => s));
            DataRow found = byPlatform.Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "C2", false, false, "JD" }, new[] { "KSCustomer_ID", "Selected", "KS_Status", "PlatformName" }.Select(c => found[c]));
            Assert.Equal("Cust1", all.Select("KSCustomer_ID = 'C1'")[0]["Abbrev"]);
            // Find names the logistics column KS2_Logistics_Name, unlike SelectByID's
            // KS_Logistics_Name; null conditions return all three channels.
            Assert.Equal("Express", all.Select("KSCustomer_ID = 'C1'")[0]["KS2_Logistics_Name"]);
            Assert.Equal(3, all.Rows.Count);
        }

        [Fact]
        public void FindAccessControlKeepsOnlyChannelsOfTheUsersCustomers()
        {
            Insert("Customer", "Customer_ID,Abbrev", "CU1", "One");
            Insert("Customer", "Customer_ID,Abbrev", "CU2", "Two");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,Customer_ID", "C1", 1, "CU1");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,Customer_ID", "C2", 1, "CU2");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,Customer_ID", "C3", 2, "CU1");
            Insert("RIGHTCUST", "USERNO,CUSTOMER_ID", "U1", "CU1");

            // C2 is dropped by the rights, since U1 holds only CU1, and C3 is dropped by the
            // platform filter.
            DataTable found = customer.FindAccessControl(Conditions("PlatformID", "1"), "U1").Tables["KS2_Customer"];

            Assert.Equal("C1", found.Rows.Cast<DataRow>().Single()["KSCustomer_ID"]);
        }

        /// <summary>
        /// Turns alternating field names and values into a one-row table of string columns inside a
        /// new DataSet. With no arguments it still adds one empty row; with an odd count the last
        /// name becomes a column whose value stays null.
        /// </summary>
        internal static DataSet Conditions(params string[] pairs)
        {
            DataTable table = new DataTable();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                table.Columns.Add(pairs[i]);
            }
            table.Rows.Add(Enumerable.Range(0, pairs.Length / 2).Select(i => (object)pairs[i * 2 + 1]).ToArray());
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }

        /// <summary>
        /// Fills a new row of the table without adding it, so callers still call Rows.Add; each
        /// name must be a string and each value must fit its column's type, or the indexer throws.
        /// </summary>
        internal static DataRow NewRow(DataTable table, params object[] pairs)
        {
            DataRow row = table.NewRow();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                row[(string)pairs[i]] = pairs[i + 1];
            }
            return row;
        }
    }
}
