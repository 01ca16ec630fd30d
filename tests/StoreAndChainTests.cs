/*
 * Exercises the channel data layer for online stores, pickup stations, retail chain warehouses and
 * shops, and authorization and service expiry reminders. Each test seeds tables directly, builds
 * input tables from the empty templates the data layer creates, and calls a save or select method.
 * It then compares stored rows, rendered as colon-joined strings, with the expected
 * replace-and-merge results. The save tests share one rule: rows given in the input replace the
 * stored ones for that channel, while some stored columns and related rows survive as the
 * assertions show.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using static Torvoza.Kingshop.NewDal.Tests.ChannelTests;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class StoreAndChainTests : DatabaseTest
    {
        private readonly KS2_Customer customer = new KS2_Customer();

        [Fact]
        public void SaveOnlineStoresMergesTheChannelsStoresAndDropsRangesOfRemovedOnes()
        {
            Insert("KS2_StoreInfo", "KSCustomer_ID,StoreID,StoreName", "C1", "S1", "Old");
            Insert("KS2_StoreInfo", "KSCustomer_ID,StoreID,StoreName", "C1", "S2", "Gone");
            Insert("KS2_StoreStockRange", "KSCustomer_ID,StoreID,Type,StockID", "C1", "S2", 1, "CU1");
            Insert("KS2_StoreStockRange", "KSCustomer_ID,StoreID,Type,StockID", "C1", "S1", 1, "CU1");
            DataTable stores = customer.CreateOnlineStoresTB();
            // The template table comes back with no rows, so every row the test adds is new input.
            Assert.Empty(stores.Rows);
            stores.Rows.Add(NewRow(stores, "KSCustomer_ID", "C1", "StoreID", "S1", "StoreName", "New name", "StoreNo", "N1"));
            // S3 is added without a StoreNo. S2 is left out of the input, so it counts as removed.
            stores.Rows.Add(NewRow(stores, "KSCustomer_ID", "C1", "StoreID", "S3", "StoreName", "Added", "IsHeadStore", true));

            // With false as the last argument, only channel C1's stores are merged.
            Assert.True(customer.SaveOnlineStores("C1", stores, false));

            // S1 is updated in place, S3 is inserted with an empty StoreNo, and S2 is deleted.
            Assert.Equal(new[] { "S1:New name:N1", "S3:Added:" }, Rows("SELECT StoreID, StoreName, StoreNo FROM KS2_StoreInfo ORDER BY StoreID"));
            // The stock range of the removed store S2 is deleted, while S1's range stays.
            Assert.Equal(new[] { "S1" }, Rows("SELECT StoreID FROM KS2_StoreStockRange"));
        }

        [Fact]
        public void SaveAllOnlineStoresReplacesTheStoresOfEveryChannelGiven()
        {
            Insert("KS2_StoreInfo", "KSCustomer_ID,StoreID,StoreName", "C1", "S1", "Old");
            Insert("KS2_StoreInfo", "KSCustomer_ID,StoreID,StoreName", "C2", "S9", "Old");
            Insert("KS2_StoreInfo", "KSCustomer_ID,StoreID,StoreName", "C3", "S5", "Kept");
            DataTable stores = customer.CreateOnlineStoresTB();
            stores.Rows.Add(NewRow(stores, "KSCustomer_ID", "C1", "StoreID", "S2", "StoreName", "A"));
            stores.Rows.Add(NewRow(stores, "KSCustomer_ID", "C2", "StoreID", "S8", "StoreName", "B"));

            // With true as the last argument, the stores of every channel present in the table (C1
            // and C2) are replaced, whatever the first argument is.
            customer.SaveOnlineStores("C1", stores, true);

            // C3 does not appear in the input, so its store S5 is kept.
            Assert.Equal(new[] { "C1:S2", "C2:S8", "C3:S5" }, Rows("SELECT KSCustomer_ID, StoreID FROM KS2_StoreInfo ORDER BY KSCustomer_ID"));
        }

        [Fact]
        public void CheckStoreChannelNoListsStoresWithoutACustomerExceptHeadStores()
        {
            // Only CU1 exists as a customer, so only a StoreNo of CU1 matches.
            Insert("Customer", "Customer_ID", "CU1");
            DataTable stores = customer.CreateOnlineStoresTB();
            stores.Rows.Add(NewRow(stores, "KSCustomer_ID", "C1", "StoreID", "S1", "StoreNo", "CU1"));
            stores.Rows.Add(NewRow(stores, "KSCustomer_ID", "C1", "StoreID", "S2", "StoreNo", "NOPE"));
            stores.Rows.Add(NewRow(stores, "KSCustomer_ID", "C1", "StoreID", "S3", "StoreNo", "NOPE", "IsHeadStore", true));
            // S4 has no StoreNo and is not a head store, so it is expected in the result.
            stores.Rows.Add(NewRow(stores, "KSCustomer_ID", "C1", "StoreID", "S4", "IsHeadStore", false));

            // S2 is listed because NOPE matches no customer. S3 is skipped even though NOPE
            // matches no customer, because it is a head store.
            Assert.Equal(new object[] { "S2", "S4" }, customer.CheckStoreChannelNo(stores).Rows.Cast<DataRow>().Select(r => r["StoreID"]));
        }

        [Fact]
        public void SaveStoresAndPickUpStationsRebindsRangesAndReplacesStations()
        {
            Insert("KS2_StoreInfo", "KSCustomer_ID,StoreID,IsHeadStore", "C1", "S1", false);
            Insert("KS2_StoreInfo", "KSCustomer_ID,StoreID,IsHeadStore", "C1", "H1", true);
            Insert("KS2_StoreStockRange", "KSCustomer_ID,StoreID,Type,StockID,IsBind", "C1", "S1", 1, "CU1", true);
            Insert("KS2_StoreStockRange", "KSCustomer_ID,StoreID,Type,StockID,IsBind", "C1", "S1", 1, "CU2", true);
            Insert("KS2_StoreStockRange", "KSCustomer_ID,StoreID,Type,StockID,IsBind", "C1", "H1", 1, "CU3", true);
            Insert("KS2_PickUpStationSetting", "KSCustomer_ID,Customer_ID,PickUpStationName", "C1", "CU8", "Old");
            // Loads the channel's full data set, which includes the stock range and pickup station
            // tables that are changed below.
            DataSet ds = customer.SelectByID("C1");
            // DataTable.Clear removes the rows outright instead of marking them deleted, so the
            // save sees only the two rows added next.
            ds.Tables["KS2_StoreStockRange"].Clear();
            ds.Tables["KS2_StoreStockRange"].Rows.Add(NewRow(ds.Tables["KS2_StoreStockRange"], "KSCustomer_ID", "C1", "StoreID", "S1", "Type", 1, "StockID", "CU1", "IsBind", true));
            // Adds a Type 2 range row for W1 with IsBind false, alongside the existing CU1
            // binding.
            ds.Tables["KS2_StoreStockRange"].Rows.Add(NewRow(ds.Tables["KS2_StoreStockRange"], "KSCustomer_ID", "C1", "StoreID", "S1", "Type", 2, "StockID", "W1", "IsBind", false));
            DataTable stations = customer.CreateOnlinePickUpStationTB();
            stations.Rows.Add(NewRow(stations, "KSCustomer_ID", "C1", "Customer_ID", "CU9", "PickUpStationName", "New", "StoreID", "S1"));
            // Swaps the loaded station table for a new one holding a single station, CU9.
            ds.Tables.Remove("KS2_PickUpStationSetting");
            ds.Tables.Add(stations.Copy());

            Assert.True(customer.SaveOnlineStoreAndPickUpStation("C1", ds));

            // H1, a head store, keeps its CU3 range. CU2 was left out of S1's input, yet it is
            // kept with IsBind set to false instead of being deleted. W1 is added.
            Assert.Equal(new[] { "H1:1:CU3:True", "S1:1:CU1:True", "S1:1:CU2:False", "S1:2:W1:False" },
                Rows("SELECT StoreID, Type, StockID, IsBind FROM KS2_StoreStockRange ORDER BY StoreID, Type, StockID"));
            // The old station CU8 is replaced by the single submitted station.
            Assert.Equal(new[] { "CU9:New:S1" }, Rows("SELECT Customer_ID, PickUpStationName, StoreID FROM KS2_PickUpStationSetting"));

            ds.Tables["KS2_PickUpStationSetting"].Rows[0]["PickUpStationName"] = "Renamed";
            // Saving the same data set a second time updates the station instead of adding a
            // duplicate.
            Assert.True(customer.SaveOnlineStoreAndPickUpStation("C1", ds));

            Assert.Equal(new[] { "CU9:Renamed:S1" }, Rows("SELECT Customer_ID, PickUpStationName, StoreID FROM KS2_PickUpStationSetting"));
        }

        [Fact]
        public void ChainWarehousesAndShopsAreLabelledByPlatform()
        {
            // The two channels differ only by platform, 37 and 18. This platform difference drives
            // the labels checked below.
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID", "C37", 37);
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID", "C18", 18);
            Insert("Warehouse", "Warehouse_No,Warehouse_Na", "W1", "Main");
            Insert("Customer", "Customer_ID,Customer_Na,Abbrev", "CU1", "Customer", "Cu");
            // Both warehouses have Type 3 but different statuses (1 and 2), so each gets a
            // different type label and a different status label.
            Insert("KS2_RetailChainWarehouse", "KSCustomer_ID,WarehouseID,Type,Status", "C37", "WH1", 3, 1);
            Insert("KS2_RetailChainWarehouse", "KSCustomer_ID,WarehouseID,Type,Status", "C18", "WH2", 3, 2);
            Insert("KS2_WarehouseShopConfig", "MainID,ID,KSCustomer_ID,UnitType,Scale", "WH1", "W1", "C37", 2, 1m);
            Insert("KS2_WarehouseShopConfig", "MainID,ID,KSCustomer_ID,UnitType,Scale", "WH1", "CU1", "C37", 1, 2m);
            Insert("KS2_WarehouseShopConfig", "MainID,ID,KSCustomer_ID,UnitType", "SHOP1", "WH2", "C18", 3);
            Insert("KS2_RetailChainShop", "KSCustomer_ID,ShopNo,VIPCustomer_ID", "C18", "SHOP1", "CU1");

            DataSet warehouses37 = customer.SelectChainWarehouseByKSCustomerID("C37");
            DataSet warehouses18 = customer.SelectChainWarehouseByKSCustomerID("C18");
            DataSet shops = customer.SelectChainShopByKSCustomerID("C18");

            Assert.Equal(new[] { "WH1:前置仓:启用" }, warehouses37.Tables["ChainWarehouse"].Rows.Cast<DataRow>().Select(r => r["WarehouseID"] + ":" + r["Wtype"] + ":" + r["Status"]));
            Assert.Equal(new[] { "WH2:外部仓:停用" }, warehouses18.Tables["ChainWarehouse"].Rows.Cast<DataRow>().Select(r => r["WarehouseID"] + ":" + r["Wtype"] + ":" + r["Status"]));
            Assert.Equal(new[] { "仓库:Main", "店铺:Customer" }, warehouses37.Tables["WarehouseConfig"].Rows.Cast<DataRow>().Select(r => r["Utype"] + ":" + r["Name"]));
            Assert.Equal("Cu", shops.Tables["ChainShop"].Rows[0]["VIPCustomer_Abbrev"]);
            // The shop's configuration row is labelled with the type label of warehouse WH2, the
            // same label used on platform 18.
            Assert.Equal(new[] { "WH2:外部仓" }, shops.Tables["ShopConfig"].Rows.Cast<DataRow>().Select(r => r["ID"] + ":" + r["Wtype"]));
        }

        [Fact]
        public void SaveChainWarehouseAndShopReplaceButKeepStoredSettings()
        {
            // WH1 starts with stored MaxStock 40 and DeductionInventory 2. The input gives WH1 a
            // MaxStock of 1.
            Insert("KS2_RetailChainWarehouse", "KSCustomer_ID,WarehouseID,WarehouseName,MaxStock,DeductionInventory", "C1", "WH1", "Old", 40, 2);
            Insert("KS2_RetailChainWarehouse", "KSCustomer_ID,WarehouseID,WarehouseName", "C1", "GONE", "Gone");
            Insert("KS2_RetailChainShop", "KSCustomer_ID,ShopNo,ShopName,Warehouse_No,Customer_ID", "C1", "SHOP1", "Old", "W1", "CU1");
            DataTable warehouses = customer.CreateChainWarehouseTB().Copy();
            warehouses.Rows.Add(NewRow(warehouses, "KSCustomer_ID", "C1", "WarehouseID", "WH1", "WarehouseName", "New", "MaxStock", 1));
            warehouses.Rows.Add(NewRow(warehouses, "KSCustomer_ID", "C1", "WarehouseID", "WH3", "WarehouseName", "Added", "MaxStock", 3));
            DataTable shops = customer.CreateChainShopTB().Copy();
            shops.Rows.Add(NewRow(shops, "KSCustomer_ID", "C1", "ShopNo", "SHOP1", "ShopName", "New", "Warehouse_No", "W9", "Customer_ID", "CU9"));
            shops.Rows.Add(NewRow(shops, "KSCustomer_ID", "C1", "ShopNo", "SHOP2", "ShopName", "Added", "Warehouse_No", "W2"));

            Assert.True(customer.SaveChainWarehouse(warehouses));
            Assert.True(customer.SaveChainShop(shops, "C1"));

            // Existing WH1 takes the new name but keeps MaxStock 40 and DeductionInventory 2. New
            // WH3 takes its submitted MaxStock 3. GONE is deleted because it is absent from the
            // input.
            Assert.Equal(new[] { "WH1:New:40:2", "WH3:Added:3:" }, Rows("SELECT WarehouseID, WarehouseName, MaxStock, DeductionInventory FROM KS2_RetailChainWarehouse ORDER BY WarehouseID"));
            Assert.Equal(new[] { "SHOP1:New:W1:CU1", "SHOP2:Added:W2:" }, Rows("SELECT ShopNo, ShopName, Warehouse_No, Customer_ID FROM KS2_RetailChainShop ORDER BY ShopNo"));
        }

        [Fact]
        public void SaveChainShopAndWareReplacesBothAndDropsConfigOfRemovedWarehouses()
        {
            Insert("KS2_RetailChainWarehouse", "KSCustomer_ID,WarehouseID,MaxStock", "C1", "WH1", 40);
            Insert("KS2_RetailChainWarehouse", "KSCustomer_ID,WarehouseID", "C1", "GONE");
            Insert("KS2_RetailChainShop", "KSCustomer_ID,ShopNo,Warehouse_No,VIPCustomer_ID", "C1", "SHOP1", "W1", "V1");
            Insert("KS2_WarehouseShopConfig", "MainID,ID,KSCustomer_ID,UnitType", "WH1", "W1", "C1", 2);
            Insert("KS2_WarehouseShopConfig", "MainID,ID,KSCustomer_ID,UnitType", "GONE", "W1", "C1", 2);
            // A config row for a shop, SHOP0, that is not in the input.
            Insert("KS2_WarehouseShopConfig", "MainID,ID,KSCustomer_ID,UnitType", "SHOP0", "WH1", "C1", 3);
            DataSet ds = customer.CreateChainShopAndWareTB();
            // The template data set holds exactly these three tables, in this order.
            Assert.Equal(new[] { "KS2_RetailChainWarehouse", "KS2_RetailChainShop", "KS2_WarehouseShopConfig" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            ds.Tables["KS2_RetailChainWarehouse"].Rows.Add(NewRow(ds.Tables["KS2_RetailChainWarehouse"], "KSCustomer_ID", "C1", "WarehouseID", "WH1", "MaxStock", 1));
            ds.Tables["KS2_RetailChainShop"].Rows.Add(NewRow(ds.Tables["KS2_RetailChainShop"], "KSCustomer_ID", "C1", "ShopNo", "SHOP1", "Warehouse_No", "W9", "VIPCustomer_ID", "V9"));
            ds.Tables["KS2_WarehouseShopConfig"].Rows.Add(NewRow(ds.Tables["KS2_WarehouseShopConfig"], "KSCustomer_ID", "C1", "MainID", "SHOP1", "ID", "WH1", "UnitType", 3));

            Assert.True(customer.SaveChainShopAndWare(ds, "C1"));

            // The warehouse keeps its stored MaxStock (40 over the submitted 1), and GONE is
            // removed.
            Assert.Equal(new[] { "WH1:40" }, Rows("SELECT WarehouseID, MaxStock FROM KS2_RetailChainWarehouse"));
            // SHOP1 keeps its stored Warehouse_No and VIPCustomer_ID over the submitted W9 and V9.
            Assert.Equal(new[] { "SHOP1:W1:V1" }, Rows("SELECT ShopNo, Warehouse_No, VIPCustomer_ID FROM KS2_RetailChainShop"));
            // The submitted SHOP1 config is stored and WH1's existing config survives. The configs
            // for GONE and SHOP0 are dropped.
            Assert.Equal(new[] { "SHOP1:WH1:3", "WH1:W1:2" }, Rows("SELECT MainID, ID, UnitType FROM KS2_WarehouseShopConfig ORDER BY MainID"));
        }

        [Fact]
        public void ExpiryRemindersListChannelsDueWithinTheirRemindDays()
        {
            DateTime today = DateTime.Today;
            // KS2_Platform supplies the PlatformName column of the result.
            Insert("KS2_Platform", "ID,PlatformName", 1, "Taobao");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,SessionKeyOverdue", "D6", 1, today.AddDays(6));
            // D8 has an empty remind-day option, so it falls back to the default window. That
            // window covers D6 at 6 days but not D8 at 8 days.
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,SessionKeyOverdue", "D8", 1, today.AddDays(8));
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,SessionKeyOverdue", "D9", 2, today.AddDays(9));
            // D9's own option of 10 days covers its expiry in 9 days.
            Insert("KS2_Options", "KSCustomer_ID,Key,Data", "D9", "KS2_AuthorizationExpiredRemindDayNum", "10");
            Insert("KS2_Options", "KSCustomer_ID,Key,Data", "D8", "KS2_AuthorizationExpiredRemindDayNum", "");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,SessionKeyOverdue", "PAST", 1, today.AddDays(-1));
            // STOP has status 1 and ONE has a session key of "1". Both are expected to be left out
            // even though they expire today.
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,SessionKeyOverdue,Status", "STOP", 1, today, 1);
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,SessionKeyOverdue,SessionKey", "ONE", 1, today, "1");
            // A channel with no SessionKeyOverdue is listed with the same label as an
            // already-passed date.
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID", "NULL", 1);

            // A null platform argument means channels of all platforms are included.
            DataTable all = customer.SelectAuthorizationExpiredKS2CustomerByPlatform(null).Tables[0];
            // The argument mixes a number, a quoted number, a non-numeric token and trailing SQL
            // text. The test expects only platform 1 rows back, and the table still exists for
            // later queries.
            DataTable platformOne = customer.SelectAuthorizationExpiredKS2CustomerByPlatform("1, '3',x);DROP TABLE KS2_Customer--").Tables[0];

            // SessionRemain holds the number of days left, or a fixed label for a past or missing
            // date. The results are sorted here, so row order does not matter.
            Assert.Equal(new[] { "D6:6", "D9:9", "NULL:已过期", "PAST:已过期" }, all.Rows.Cast<DataRow>().Select(r => r["KSCustomer_ID"] + ":" + r["SessionRemain"]).OrderBy(s => s));
            // The due date is returned as text in yyyy-MM-dd HH:mm:ss format.
            Assert.Equal(today.AddDays(6).ToString("yyyy-MM-dd HH:mm:ss"), all.Select("KSCustomer_ID = 'D6'")[0]["SessionKeyOverdueDate"]);
            Assert.Equal("Taobao", all.Select("KSCustomer_ID = 'D6'")[0]["PlatformName"]);
            Assert.Equal(new[] { "D6", "NULL", "PAST" }, platformOne.Rows.Cast<DataRow>().Select(r => (string)r["KSCustomer_ID"]).OrderBy(s => s));
            // A platform list with no usable number yields no rows.
            Assert.Empty(customer.SelectAuthorizationExpiredKS2CustomerByPlatform("x").Tables[0].Rows);
        }

        [Fact]
        public void ServiceExpiryRemindersReadTheLinkedThirdPlatform()
        {
            DateTime today = DateTime.Today;
            Guid soon = Guid.NewGuid(), later = Guid.NewGuid(), masked = Guid.NewGuid();
            Insert("ThirdPlatformManagement", "AutoID,ServiceExpireTime", soon, today.AddDays(3));
            Insert("ThirdPlatformManagement", "AutoID,ServiceExpireTime", later, today.AddDays(30));
            // This entry expires today, but its session key is a masked string. The test expects
            // it to be left out.
            Insert("ThirdPlatformManagement", "AutoID,ServiceExpireTime,SessionKey", masked, today, "********");
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,ThirdPlatformManagementAutoID", "S1", 1, soon);
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,ThirdPlatformManagementAutoID", "S2", 1, later);
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,ThirdPlatformManagementAutoID", "S3", 1, masked);
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID", "S4", 1);
            // S2's option of 31 days widens its window enough to cover the 30 days left on its
            // linked platform.
            Insert("KS2_Options", "KSCustomer_ID,Key,Data", "S2", "KS2_AuthorizationExpiredRemindDayNum", "31");

            DataTable due = customer.SelectServiceExpiredByThirdPlatform("1").Tables[0];

            // Days remaining come from the linked ServiceExpireTime. S3, with the masked key, and
            // S4, with no link, are absent.
            Assert.Equal(new[] { "S1:3", "S2:30" }, due.Rows.Cast<DataRow>().Select(r => r["KSCustomer_ID"] + ":" + r["SessionRemain"]).OrderBy(s => s));
            Assert.Empty(customer.SelectServiceExpiredByThirdPlatform("2").Tables[0].Rows);
        }
    }
}
