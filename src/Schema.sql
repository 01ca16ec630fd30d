-- The tables that the library's SQL names, with the columns it reads or writes. T-SQL that
-- SQL Server and the SQLite stand-in both run.
CREATE TABLE KS2_Customer (
    KSCustomer_ID varchar(50) NOT NULL PRIMARY KEY,
    SellerNo nvarchar(100), AppKey varchar(200), AppSecret varchar(200), SessionKey varchar(500),
    PlatformID int, Customer_ID varchar(50), Warehouse_No varchar(50), LogisticsID varchar(50),
    SendPerson nvarchar(50), SendMobile varchar(50), SendPhone varchar(50), SendZip varchar(20), SendAddress nvarchar(200),
    OrderBeginTime datetime, OrderInterval int, StockBeginTime datetime, StockInterval int,
    DeliveryType varchar(50), RealUserId varchar(100), MarketID varchar(100),
    DelCustomer_ID varchar(50), StockIDPriority varchar(20), ReturnWarehouse varchar(50), ReturnExplain nvarchar(200),
    EExpressType int, ExchangeBeginTime datetime, ExchangeInterval int,
    RefreshKey varchar(500), SessionKeyOverdue datetime, RefreshKeyOverdue datetime,
    ThirdPlatformManagementAutoID uniqueidentifier, Status int,
    GoodsBeginTime datetime, GoodsInterval int, RetailOrderGeneratePurchaseFirst bit,
    OuterCustomerID varchar(50), OuterRouteID varchar(50), JDCustomerNo varchar(50)
)
CREATE TABLE KS2_Options (
    KSCustomer_ID varchar(50) NOT NULL, [Key] varchar(100) NOT NULL, [Data] nvarchar(4000)
)
CREATE TABLE Options (
    [Key] varchar(100) NOT NULL PRIMARY KEY, [Data] nvarchar(4000)
)
CREATE TABLE Customer (
    Customer_ID varchar(50) NOT NULL PRIMARY KEY, Customer_Na nvarchar(100), Abbrev nvarchar(50)
)
CREATE TABLE Warehouse (
    Warehouse_No varchar(50) NOT NULL PRIMARY KEY, Warehouse_Na nvarchar(100)
)
CREATE TABLE RIGHTCUST (
    USERNO varchar(50) NOT NULL, CUSTOMER_ID varchar(50) NOT NULL, PRIMARY KEY (USERNO, CUSTOMER_ID)
)
CREATE TABLE KS2_Logistics (
    LogisticsID varchar(50) NOT NULL PRIMARY KEY, LogisticsName nvarchar(100)
)
CREATE TABLE KS2_ExpressEBillType (
    ID int NOT NULL PRIMARY KEY, EExpressType nvarchar(100)
)
CREATE TABLE KS2_LogisticsEExpressAdd (
    LogisticsID varchar(50) NOT NULL, EExpressType int NOT NULL, CpCode varchar(50), PRIMARY KEY (LogisticsID, EExpressType)
)
CREATE TABLE KS2_Platform (
    ID int NOT NULL PRIMARY KEY, PlatformName nvarchar(100), PlatformCode varchar(50), OrderChannelsType int,
    JDPlatformNo varchar(50), ApiUrl varchar(500), DisplayIndex smallint, IsCentral bit
)
CREATE TABLE ThirdPlatformManagement (
    AutoID uniqueidentifier NOT NULL PRIMARY KEY, AppKey varchar(200), AppSecret varchar(200), SessionKey varchar(500),
    SessionKeyExpireTime datetime, RefreshKey varchar(500), RefreshKeyExpireTime datetime, ServiceExpireTime datetime
)
CREATE TABLE ThirdPlatformOptionsSet (
    [Name] varchar(100) NOT NULL PRIMARY KEY, Caption nvarchar(100), [Description] nvarchar(500), ControlType varchar(50), DisplayIndex int
)
CREATE TABLE ThirdPlatformOptions (
    ThirdPlatformManagementAutoID uniqueidentifier NOT NULL, [Name] varchar(100) NOT NULL, [Data] nvarchar(4000),
    PRIMARY KEY (ThirdPlatformManagementAutoID, [Name])
)
CREATE TABLE OptionsComboList (
    [Name] varchar(100) NOT NULL, ListIndex int NOT NULL, [Data] nvarchar(200), PRIMARY KEY ([Name], ListIndex)
)
CREATE TABLE ThirdPlatformCustomisationOptions (
    AutoID uniqueidentifier NOT NULL, [Name] varchar(100) NOT NULL, [Data] nvarchar(4000), DisplayIndex int,
    PRIMARY KEY (AutoID, [Name])
)
CREATE TABLE KS2_CustomerAdd (
    KSCustomer_ID varchar(50) NOT NULL, Customer_ID varchar(50) NOT NULL, Scale decimal(18,4), PRIMARY KEY (KSCustomer_ID, Customer_ID)
)
CREATE TABLE KS2_JITCooperationNo (
    KSCustomer_ID varchar(50) NOT NULL, CooperationNo varchar(50) NOT NULL, PRIMARY KEY (KSCustomer_ID, CooperationNo)
)
CREATE TABLE KS2_StoreInfo (
    KSCustomer_ID varchar(50) NOT NULL, StoreID varchar(50) NOT NULL, StoreName nvarchar(100), StoreNo varchar(50),
    Province nvarchar(50), City nvarchar(50), Region nvarchar(50), Address nvarchar(200), Mobile varchar(50),
    IsPickUpStation bit, StoreStatus int, IsHeadStore bit, MaxStock int, MinStock int,
    PRIMARY KEY (KSCustomer_ID, StoreID)
)
CREATE TABLE KS2_StoreStockRange (
    KSCustomer_ID varchar(50) NOT NULL, StoreID varchar(50) NOT NULL, [Type] int NOT NULL, StockID varchar(50) NOT NULL,
    Scale decimal(18,4), IsBind bit, IsPriorityDelivery bit
)
CREATE TABLE KS2_PickUpStationSetting (
    KSCustomer_ID varchar(50) NOT NULL, PickUpStationName nvarchar(100), Customer_ID varchar(50) NOT NULL,
    StoreID varchar(50), StoreName nvarchar(100), PickUpStationID varchar(50), Province nvarchar(50), City nvarchar(50),
    Region nvarchar(50), Address nvarchar(200), Mobile varchar(50), PickUpStationStatus int,
    PRIMARY KEY (KSCustomer_ID, Customer_ID)
)
CREATE TABLE KS2_PlatformAutoSortingExcludeStock (
    KSCustomer_ID varchar(50) NOT NULL, StockID varchar(50) NOT NULL, StockType int NOT NULL,
    PRIMARY KEY (KSCustomer_ID, StockID, StockType)
)
CREATE TABLE KS2_RetailChainWarehouse (
    KSCustomer_ID varchar(50) NOT NULL, WarehouseID varchar(50) NOT NULL, WarehouseNo varchar(50), WarehouseName nvarchar(100),
    [Type] int, Longitude decimal(18,6), Latitude decimal(18,6), Province nvarchar(50), City nvarchar(50), Area nvarchar(50),
    [Address] nvarchar(200), Tel varchar(50), LinkMan nvarchar(50), [Status] int, MaxStock int, DeductionInventory int,
    PRIMARY KEY (KSCustomer_ID, WarehouseID)
)
CREATE TABLE KS2_WarehouseShopConfig (
    MainID varchar(50) NOT NULL, ID varchar(50) NOT NULL, KSCustomer_ID varchar(50) NOT NULL, UnitType int NOT NULL,
    Scale decimal(18,4), IsPriorityDelivery bit, PRIMARY KEY (KSCustomer_ID, UnitType, MainID, ID)
)
CREATE TABLE KS2_RetailChainShop (
    KSCustomer_ID varchar(50) NOT NULL, ShopNo varchar(50) NOT NULL, ShopName nvarchar(100), ShopDescription nvarchar(200),
    ShopPattern varchar(50), [Role] varchar(50), ParentShopNo varchar(50), ParentShopName nvarchar(100), ChannelNo varchar(50),
    VIPCustomer_ID varchar(50), Customer_ID varchar(50), Warehouse_No varchar(50), Longitude decimal(18,6), Latitude decimal(18,6),
    Province nvarchar(50), City nvarchar(50), District nvarchar(50), [Address] nvarchar(200), Zipcode varchar(20), Areacode varchar(20),
    Tele varchar(50), IsSelfFetch bit, IsStore bit, IsHeadStore bit, [Status] int, CreateDate datetime, ModifiedDate datetime,
    PRIMARY KEY (KSCustomer_ID, ShopNo)
)
CREATE TABLE KS2_OnlineWarehouseGoodsConfig (
    KSCustomer_ID varchar(50) NOT NULL, WarehouseID varchar(50) NOT NULL
)
CREATE TABLE KS2_MultiPointOnlineGoods (
    KSCustomer_ID varchar(50) NOT NULL, OnlineArea_ID varchar(50) NOT NULL
)
CREATE TABLE KS2_OnlineGoods (
    KSCustomer_ID varchar(50) NOT NULL, Barcode varchar(100) NOT NULL, PRIMARY KEY (KSCustomer_ID, Barcode)
)
CREATE TABLE KS2_OnlineStock (
    KSCustomer_ID varchar(50) NOT NULL, [Type] int NOT NULL, Stock_ID varchar(50) NOT NULL, OnlineStock_ID varchar(50),
    PRIMARY KEY (KSCustomer_ID, [Type], Stock_ID)
)
CREATE TABLE KS2_RetailOrder (
    RetailOrderID varchar(50) NOT NULL PRIMARY KEY, KSCustomer_ID varchar(50), Customer_ID varchar(50),
    OperatorStatusID int, IsSplit bit, IsMerge bit
)
CREATE TABLE KS2_ExchangeOrderStatusAdd (
    PlatformID int NOT NULL, OrderStatus varchar(50) NOT NULL, PRIMARY KEY (PlatformID, OrderStatus)
)
CREATE TABLE KS2_ResendOrderStatusAdd (
    PlatformID int NOT NULL, OrderStatus varchar(50) NOT NULL, PRIMARY KEY (PlatformID, OrderStatus)
)
