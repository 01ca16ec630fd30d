/*
 * Copies the current row of a data reader into a flat sales-channel object, one property per
 * column. Text and int columns go through ConvertService, so NULL becomes "" or 0. Dates go
 * through the local ToDateTime, so NULL stays null, and IsCentral goes through ConvertToBool. The
 * reader must already be on a row and must supply every column by name except DelCustomer_ID,
 * which is found by scanning the column names.
 */
using System;
using System.Data;
using Torvoza.Core;

namespace Torvoza.Kingshop.Entity
{
    /// <summary>
    /// A sales channel as KS2_Customer.GetKS2CustomerHasSameOnlineGoods reads it.
    /// </summary>
    public class KSCustomerEx
    {
        /// <summary>
        /// Reads the reader's current row; DelCustomer_ID only when the reader has that column.
        /// </summary>
        public KSCustomerEx(IDataReader dr)
        {
            KSCustomer_ID = ConvertService.ConvertToString(dr["KSCustomer_ID"]);
            // ConvertToInt turns any failure into 0: DBNull or text like "abc" gives 0, so a
            // missing platform and platform 0 look the same.
            PlatformID = ConvertService.ConvertToInt(dr["PlatformID"]);
            SellerNo = ConvertService.ConvertToString(dr["SellerNo"]);
            AppKey = ConvertService.ConvertToString(dr["AppKey"]);
            AppSecret = ConvertService.ConvertToString(dr["AppSecret"]);
            SessionKey = ConvertService.ConvertToString(dr["SessionKey"]);
            LogisticsID = ConvertService.ConvertToString(dr["LogisticsID"]);
            // A NULL start time stays null rather than becoming DateTime.MinValue, so an unset
            // time can be told apart from a real one.
            StockBeginTime = ToDateTime(dr["StockBeginTime"]);
            StockInterval = ConvertService.ConvertToInt(dr["StockInterval"]);
            OrderBeginTime = ToDateTime(dr["OrderBeginTime"]);
            OrderInterval = ConvertService.ConvertToInt(dr["OrderInterval"]);
            GoodsBeginTime = ToDateTime(dr["GoodsBeginTime"]);
            GoodsInterval = ConvertService.ConvertToInt(dr["GoodsInterval"]);
            Warehouse_No = ConvertService.ConvertToString(dr["Warehouse_No"]);
            // DelCustomer_ID is optional, so its name is matched case-insensitively over all
            // columns instead of being read by name. When the column is absent the property stays
            // null, not "", and if the name occurred twice the last match would win.
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (string.Equals(dr.GetName(i), "DelCustomer_ID", StringComparison.OrdinalIgnoreCase))
                {
                    DelCustomer_ID = ConvertService.ConvertToString(dr[i]);
                }
            }
            MarketID = ConvertService.ConvertToString(dr["MarketID"]);
            DeliveryType = ConvertService.ConvertToString(dr["DeliveryType"]);
            LastAutoOrderTime = ToDateTime(dr["LastAutoOrderTime"]);
            LastAutoStockTime = ToDateTime(dr["LastAutoStockTime"]);
            // IsFenXiao and MatchByGoodsNo keep the raw text read, such as "1" or "True", with no
            // conversion to bool here.
            IsFenXiao = ConvertService.ConvertToString(dr["IsFenXiao"]);
            MatchByGoodsNo = ConvertService.ConvertToString(dr["MatchByGoodsNo"]);
            EExpressType = ConvertService.ConvertToInt(dr["EExpressType"]);
            RealUserId = ConvertService.ConvertToString(dr["RealUserId"]);
            PlatformCode = ConvertService.ConvertToString(dr["PlatformCode"]);
            // ConvertToBool gives true for "true" in any case or a non-zero number, such as
            // "True", 1 or "2.5"; DBNull, "0", "yes" or "" give false.
            IsCentral = ConvertService.ConvertToBool(dr["IsCentral"]);
        }

        /// <summary>渠道编码</summary>
        public string KSCustomer_ID { get; set; }
        /// <summary>平台</summary>
        public int PlatformID { get; set; }
        /// <summary>卖家</summary>
        public string SellerNo { get; set; }
        /// <summary>AppKey</summary>
        public string AppKey { get; set; }
        /// <summary>AppSecret</summary>
        public string AppSecret { get; set; }
        /// <summary>SessionKey</summary>
        public string SessionKey { get; set; }
        /// <summary>物流公司</summary>
        public string LogisticsID { get; set; }
        /// <summary>库存同步开始时间</summary>
        public DateTime? StockBeginTime { get; set; }
        /// <summary>库存同步间隔</summary>
        public int StockInterval { get; set; }
        /// <summary>订单下载开始时间</summary>
        public DateTime? OrderBeginTime { get; set; }
        /// <summary>订单下载间隔</summary>
        public int OrderInterval { get; set; }
        /// <summary>商品下载开始时间</summary>
        public DateTime? GoodsBeginTime { get; set; }
        /// <summary>商品下载间隔</summary>
        public int GoodsInterval { get; set; }
        /// <summary>发货仓库</summary>
        public string Warehouse_No { get; set; }
        /// <summary>发货客户</summary>
        public string DelCustomer_ID { get; set; }
        /// <summary>MarketID</summary>
        public string MarketID { get; set; }
        /// <summary>发货方式</summary>
        public string DeliveryType { get; set; }
        /// <summary>最后自动下载订单时间</summary>
        public DateTime? LastAutoOrderTime { get; set; }
        /// <summary>最后自动同步库存时间</summary>
        public DateTime? LastAutoStockTime { get; set; }
        /// <summary>经销商模式选项</summary>
        public string IsFenXiao { get; set; }
        /// <summary>按网店系统编码匹配选项</summary>
        public string MatchByGoodsNo { get; set; }
        /// <summary>电子面单类型</summary>
        public int EExpressType { get; set; }
        /// <summary>RealUserId</summary>
        public string RealUserId { get; set; }
        /// <summary>平台代码</summary>
        public string PlatformCode { get; set; }
        /// <summary>是否中心平台</summary>
        public bool IsCentral { get; set; }

        /// <summary>
        /// Unlike the other conversions, this one throws on a value that is not a date. Text is
        /// parsed with the current culture, so day/month and month/day forms read differently on
        /// machines with different cultures.
        /// </summary>
        private static DateTime? ToDateTime(object value)
        {
            return value == null || value == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(value);
        }
    }
}
