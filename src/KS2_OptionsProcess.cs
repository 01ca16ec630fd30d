/*
 * Stores and reads per-customer option values kept as KSCustomer_ID/Key/Data rows in KS2_Options,
 * plus two values held as columns of KS2_Customer (OuterCustomerID, OuterRouteID), and reads
 * option data for third-party platforms. SaveOptions(DataSet) takes those two column values out of
 * the incoming table as pseudo keys before bulk-replacing the rest, and GetOptionsByKSCustomer_ID
 * adds them back under the same key names, so a read, edit and save round trip keeps them.
 * IsOptionsTrue builds on GetOptionsData, which reads one stored value. Every public method except
 * the SaveOptions overload that takes a Database and connection opens and disposes its own
 * connection. Each method logs a failure together with the SQL text it built and then rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Entity;
using Torvoza.Common;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_OptionsProcess
    {
        /// <summary>
        /// Every customer update appends this clause after "WHERE 1=1", so the caller must also add
        /// a KSCustomer_ID parameter for the update to be limited to one customer.
        /// </summary>
        private const string SQL_UPDATECustomerCondition = "   AND KSCustomer_ID=@KSCustomer_ID";
        /// <summary>
        /// IsOptionsTrue passes members of this enum as the Key lookup value. KS2_OuterCustomerID
        /// and KS2_OuterRouteID are not members, because they live in KS2_Customer columns rather
        /// than in KS2_Options.
        /// </summary>
        public enum OptionsKey
        {
            /// <summary>
            /// 自动下载订单(='True' : 自动下载订单)
            /// </summary>
            KS2_DownLoadOrder,
            /// <summary>
            /// 下载获取订单类型：赠品、预售并发货订单、客服备注的WARP订单(='NowGen'：退出立即弹出，不显示主菜单) 
            /// </summary>
            KS2_DownLoadOrderType,
            /// <summary>
            /// 手工下载订单后，直接进入退货登记模块#(='FALSE')
            /// </summary>
            KS2_RefundSortingType,
            /// <summary>
            /// 下载时是否锁定订单(='TRUE'：锁定)
            /// </summary>
            KS2_DownLoadIsLock,
            /// <summary>
            /// 自动合并完成
            /// </summary>
            KS2_AutoMerge,
            /// <summary>
            /// 未付款的订单是否需要分拣(系统参数是否启用未付款订单综合分拣)
            /// </summary>
            KS2_SortingNotPay,
            /// <summary>
            /// 订单分拣是否检查库存
            /// </summary>
            KS2_SortingCheckStock,
            /// <summary>
            /// 未付款订单是否占用库存
            /// </summary>
            KS2_NotPayOrderOccupyStock,
            /// <summary>
            /// 退货发货时是否修改订单状态
            /// </summary>
            KS2_DeliveryChangOnlineStatus,
            /// <summary>
            /// 退货发货时是否发送短信
            /// </summary>
            KS2_DeliverySendSms,
            /// <summary>
            /// 退货发货时发送的短信内容
            /// </summary>
            KS2_DeliverySmsContent,
            /// <summary>
            /// 订单发货是否强制检查商品
            /// </summary>
            KS2_MustCheckGoods,
            /// <summary>
            /// 检查商品的方式，如：逐条检查全检，或者统一检查抽检
            /// </summary>
            KS2_CheckGoodsType,
            /// <summary>
            /// 自动传送订单
            /// </summary>
            KS2_IsAutoPostOrders,
            /// <summary>
            /// 订单发货缺货
            /// </summary>
            KS2_IsLackStock,
            /// <summary>
            /// 订单发货允许改价
            /// </summary>
            KS2_OrderModifyPrice,
            /// <summary>
            /// 订单发货允许信用消费
            /// </summary>
            KS2_LineCredit,
            /// <summary>
            /// 发货订单是否打印E邮宝单
            /// </summary>
            KS2_EExpressNo,
            /// <summary>
            /// 发货时应收邮费跟线上邮费不相同时，是否改为线上邮费为准
            /// </summary>
            KS2_DeliveryFactPostFee,
            /// <summary>
            /// 是否允许下载未付款订单
            /// </summary>
            KS2_DownloadNoPay,
            /// <summary>
            /// 下载订单前进行库存调整与否
            /// </summary>
            KS2_StockInventoryBeforeDownOrder,
            /// <summary>
            /// 发货时是否检查重量
            /// </summary>
            KS2_DeliveryNotWeigh,
            /// <summary>
            /// 订单拆分时是否需要分拆子套装
            /// </summary>
            KS2_IsSplitGoodsChild,
            /// <summary>
            /// 是否自动覆盖订单收货地址
            /// </summary>
            KS2_AutoCoverReceiveAddress,
            /// <summary>
            /// 经销商模式
            /// </summary>
            KS2_IsFenXiao,
            /// <summary>
            /// 系统规格匹配使用网店系统编码
            /// </summary>
            KS2_MatchByGoodsNo,
            /// <summary>
            /// 不自动覆盖卖家备注
            /// </summary>
            KS2_NOAutoCoverSellerRemark,
            /// <summary>
            /// 退货单是否可以发货
            /// </summary>
            KS2_RefundCanDelivery,
            /// <summary>
            /// 默认快递公司
            /// </summary>
            KS2_ExpressCompanySetting,
            /// <summary>
            /// 录入快递单号的时候判断线上订单的状态 
            /// </summary>
            KS2_DeliveryJudgeOnlineStatus,
            /// <summary>
            /// 下载订单后是否录入库存
            /// </summary>
            KS2_StockAfterDownload,
            /// <summary>
            /// 订单下载完成以后是否允许修改备注和帖纸
            /// </summary>
            KS2_NoEditRemarkAfterDownload,
            /// <summary>
            /// 订单发货时是否提示修改卖家备注
            /// </summary>
            KS2_NoEditSellerRemark,
            /// <summary>
            /// 程序客户确认后线上的备货单直接发货
            /// </summary>
            KS2_JITDeliveryAfterConfirm,
            /// <summary>
            /// 套装组合线上库存 
            /// </summary>
            KS2_SuiteStockUpdateOnline,
            /// <summary>
            /// 是否允许把待退货的订单生成分拣单供仓库收货
            /// </summary>
            KS2_RefundGoodsCanSorting,
            /// <summary>
            /// 是否多店铺开关
            /// </summary>
            KS2_OpenMultipleStores,
            /// <summary>
            /// 是否开启店铺独立库存
            /// </summary>
            KS2_IndependentStock,
            /// <summary>
            /// 是否打开有赞连锁功能
            /// </summary>
            KS2_OpenYouZanChain,
            /// <summary>
            /// 是否通过分组id下载有赞商品
            /// </summary>
            KS2_DownYouZanGoodsByGroupId,
            /// <summary>
            /// 同步下架商品（包括淘宝线上商品下架同步下架中间库和有赞线上商品下架同步下架中间库）
            /// </summary>
            SynchronousOffShelfGoods,
            /// <summary>
            /// 是否打开有赞全渠道新商品api下载开关
            /// </summary>
            KS2_OpenYouZanChainNewGoodsApi,
            /// <summary>
            /// 是否打开一颗多店
            /// </summary>
            KS2_OpenYikeMultipleStores,
            /// <summary>
            /// 是否下载风控订单并占用库存
            /// </summary>
            KS2_DownloadRiskOrderAndOccupyStock,
        }

        /// <summary>
        /// 保存选项
        /// </summary>
        /// <param name="dsOptions">参数集,ds.tables[0].Columns(KSCustomer_ID, Key, Data)</param>
        /// <returns></returns>
        public bool SaveOptions(DataSet dsOptions)
        {
            DbCommand cmd;
            // Each call creates its own Database instance, and everything below runs on the single
            // connection opened from it.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbCmd = new StringBuilder();
            string tmpTableName = string.Empty;

            try
            {
                // The using block disposes the connection on return or on an exception, and the
                // temp table created below is tied to this connection.
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // The DataTable filter syntax is used here. The customer-column keys are
                    // pulled out first so they never reach KS2_Options, but only rows[0] is
                    // handled, so any further row with this key stays in the table and is saved
                    // like an ordinary option.
                    var rows = dsOptions.Tables[0].Select("Key='KS2_OuterCustomerID'");
                    if (rows != null && rows.Length > 0)
                    {
                        var ksCustomerId = ConvertService.ConvertToString(rows[0]["KSCustomer_ID"]);
                        var outerCustomerID = ConvertService.ConvertToString(rows[0]["Data"]);

                        #region KS2_OuterCustomerID
                        // The same builder is reused for every statement, so it is cleared before
                        // each one. That also leaves the catch block logging only the statement
                        // most recently built.
                        sbCmd.Clear();
                        sbCmd.AppendLine("UPDATE KS2_Customer");
                        sbCmd.AppendLine("   SET OuterCustomerID=@OuterCustomerID");
                        // "1=1" lets the shared condition constant, which starts with AND, be
                        // appended without a special case.
                        sbCmd.AppendLine(" WHERE 1=1");
                        sbCmd.AppendLine(SQL_UPDATECustomerCondition);

                        using (cmd = db.GetSqlStringCommand(sbCmd.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "OuterCustomerID", DbType.AnsiString, outerCustomerID);
                            db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerId);
                            // If no KS2_Customer row matches the ID, the update affects zero rows
                            // and no error is raised.
                            db.ExecuteNonQuery(cmd);
                        }

                        #endregion KS2_OuterCustomerID
                        // This removes the row from the caller's DataSet itself, so after the call
                        // the caller's table no longer contains this key.
                        dsOptions.Tables[0].Rows.Remove(rows[0]);

                    }

                    // The route ID follows the same steps as the customer ID above: update the
                    // column, then remove the row from the table.
                    rows = dsOptions.Tables[0].Select("Key='KS2_OuterRouteID'");
                    if (rows != null && rows.Length > 0)
                    {
                        var ksCustomerId = ConvertService.ConvertToString(rows[0]["KSCustomer_ID"]);
                        var outerRouteID = ConvertService.ConvertToString(rows[0]["Data"]);

                        #region KS2_OuterRouteID
                        sbCmd.Clear();
                        sbCmd.AppendLine("UPDATE KS2_Customer");
                        sbCmd.AppendLine("   SET OuterRouteID=@OuterRouteID");
                        sbCmd.AppendLine(" WHERE 1=1");
                        sbCmd.AppendLine(SQL_UPDATECustomerCondition);

                        using (cmd = db.GetSqlStringCommand(sbCmd.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "OuterRouteID", DbType.AnsiString, outerRouteID);
                            db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerId);
                            db.ExecuteNonQuery(cmd);
                        }

                        #endregion KS2_OuterRouteID
                        dsOptions.Tables[0].Rows.Remove(rows[0]);

                    }
                    // The remaining rows are copied into a SQL temp table on this same connection.
                    // The batch below refers to its KSCustomer_ID, Key and Data columns, so the
                    // incoming table must carry exactly those column names.
                    tmpTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsOptions.Tables[0]);

                    sbCmd.Length = 0;
                    // The DELETE removes only the existing rows whose customer and key pair
                    // appears in the temp table, and the INSERT then writes every temp row. For
                    // example, if C1 has A=True and B=False and the table holds only (C1, A,
                    // False), A is rewritten as False and B is kept.
                    sbCmd.AppendLine("DELETE KS2_Options");
                    sbCmd.AppendLine("WHERE 2=2");
                    sbCmd.AppendLine(" AND EXISTS (SELECT 1 FROM [" + tmpTableName
                                         + "] WHERE [KSCustomer_ID] = KS2_Options.[KSCustomer_ID] AND [Key] = KS2_Options.[Key] )");
                    // The INSERT uses no DISTINCT, so two temp rows with the same customer and key
                    // both become rows in KS2_Options.
                    sbCmd.AppendLine("INSERT INTO [KS2_Options]([KSCustomer_ID],[Key],[Data]) ");
                    sbCmd.AppendLine("SELECT [KSCustomer_ID],[Key],[Data]");
                    sbCmd.AppendLine("FROM " + tmpTableName);
                    
                    using (cmd = db.GetSqlStringCommand(sbCmd.ToString()))
                    {
                        cmd.Connection = conn;
                        // The DELETE and INSERT are sent as one batch through a single
                        // ExecuteNonQuery call.
                        db.ExecuteNonQuery(cmd);

                        // This drop is reached only if the batch succeeds. If the batch throws,
                        // control goes straight to the catch and the drop is skipped.
                        DatabaseService.DropTable(conn, tmpTableName);
                    }

                    // Every path that does not throw returns true, so failures reach the caller as
                    // exceptions and never as false.
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The logged text is whatever sbCmd held at the moment of failure, which can be a
                // customer update or the temp-table batch.
                Log.Instance.SaveLog("KS2_OptionsProcess(SaveOptions)", ex, sbCmd.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 保存KSCustomer_ID相关的Options
        /// </summary>
        /// <param name="KSCustomer_ID"></param>
        /// <param name="Key"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public bool SaveOptions(string KSCustomer_ID, string Key, string Value)
        {
            // This overload only supplies a new Database and an opened connection, then hands the
            // work to the overload that takes them.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbCmd = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    return this.SaveOptions(db, conn, KSCustomer_ID, Key, Value);
                }
            }
            catch (Exception ex)
            {
                // sbCmd is never appended to in this method. The inner overload has already logged
                // its own SQL before rethrowing, so one failure produces two log entries.
                Log.Instance.SaveLog("KS2_OptionsProcess(SaveOptions)", ex, sbCmd.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// This overload uses the caller's Database and connection and neither opens nor closes the
        /// connection, so the connection must already be open. It lets a caller save several keys
        /// over one connection.
        /// </summary>
        public bool SaveOptions(Database db, DbConnection conn, string KSCustomer_ID, string Key, string Value)
        {
            DbCommand cmd;
            StringBuilder sbCmd = new StringBuilder();
            try
            {
                sbCmd.Length = 0;
                // The DELETE and INSERT form an upsert for one customer and key pair: any existing
                // row for the pair is replaced by a single new row.
                sbCmd.AppendLine("DELETE KS2_Options");
                sbCmd.AppendLine("WHERE 2=2");
                sbCmd.AppendLine(" AND KSCustomer_ID = @KSCustomer_ID AND [Key] = @Key ");

                sbCmd.AppendLine("INSERT INTO KS2_Options ( KSCustomer_ID, [Key], [Data]) ");
                sbCmd.Append("VALUES (@KSCustomer_ID, @Key, @Value) ");
                
                using (cmd = db.GetSqlStringCommand(sbCmd.ToString()))
                {
                    // Null arguments are saved as empty strings, so a null key is stored under an
                    // empty Key rather than failing on a null parameter.
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID ?? string.Empty);
                    db.AddInParameter(cmd, "Key", DbType.AnsiString, Key ?? string.Empty);
                    db.AddInParameter(cmd, "Value", DbType.AnsiString, Value ?? string.Empty);
                    cmd.Connection = conn;
                    db.ExecuteNonQuery(cmd);

                    // This returns true whenever the batch runs, even if the DELETE found no row
                    // to remove.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OptionsProcess(SaveOptions)", ex, sbCmd.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 判断订单下载选项是否为真，默认为否
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool IsOptionsTrue(string ksCustomer_ID, OptionsKey key)
        {
            // An option that is missing or empty counts as false.
            return IsOptionsTrue(ksCustomer_ID, key, false);
        }

        /// <summary>
        /// 判断订单下载选项是否为真
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public bool IsOptionsTrue(string ksCustomer_ID, OptionsKey key, bool defaultValue)
        {
            // Each call runs one query on a newly opened connection, so checking several options
            // means several round trips to the database.
            string optionsData = this.GetOptionsData(ksCustomer_ID, key);
            // A missing row, a NULL Data value and a stored empty string all fall back to
            // defaultValue, because GetOptionsData returns an empty string in each of those cases.
            if(string.IsNullOrEmpty(optionsData))
            {
                return defaultValue;
            }
            // Any non-empty text is handed to ConvertService.ConvertToBool, so how values such as
            // "1" or "yes" are read depends on that helper.
            return ConvertService.ConvertToBool(optionsData);
        }

        /// <summary>
        /// 获取KS2_Customer下所有自定义选项
        /// </summary>
        /// <param name="KSCustomer_ID"></param>
        /// <returns></returns>
        public DataSet GetOptionsByKSCustomer_ID(string KSCustomer_ID)
        {
            DbCommand cmd;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbCmd = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbCmd.Length = 0;
                    // DISTINCT applies only to this first SELECT, which collapses exact duplicate
                    // option rows. The result columns take their names from this SELECT:
                    // OptionType, KSCustomer_ID, Key and Data.
                    sbCmd.AppendLine("SELECT DISTINCT 'KS_Customer' OptionType, a.KSCustomer_ID,a.[Key],a.Data ");
                    sbCmd.AppendLine("FROM [KS2_Options] a ");
                    sbCmd.AppendLine("WHERE a.KSCustomer_ID=@KSCustomer_ID");
                    
                    // The two customer columns are returned as rows under the same pseudo keys
                    // that SaveOptions(DataSet) looks for. TOP 1 caps each at one row, and each is
                    // absent if the customer row does not exist, so a customer with three options
                    // yields up to five rows.
                    sbCmd.AppendLine("UNION ALL");
                    sbCmd.AppendLine("SELECT TOP 1 'KS_Customer' OptionType,A.KSCustomer_ID,'KS2_OuterCustomerID',A.OuterCustomerID");
                    sbCmd.AppendLine(" FROM KS2_Customer A");
                    sbCmd.AppendLine("WHERE 1=1");
                    sbCmd.AppendLine(" AND A.KSCustomer_ID=@KSCustomer_ID");

                    sbCmd.AppendLine("UNION ALL");
                    sbCmd.AppendLine("SELECT TOP 1 'KS_Customer' OptionType,A.KSCustomer_ID,'KS2_OuterRouteID',A.OuterRouteID");
                    sbCmd.AppendLine(" FROM KS2_Customer A");
                    sbCmd.AppendLine("WHERE 1=1");
                    sbCmd.AppendLine(" AND A.KSCustomer_ID=@KSCustomer_ID");
                    
                    using (cmd = db.GetSqlStringCommand(sbCmd.ToString()))
                    {
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        cmd.Connection = conn;
                        DataSet dsData = db.ExecuteDataSet(cmd);
                        // The first table is renamed so that callers can find it by the name
                        // KS2_Options.
                        dsData.Tables[0].TableName = "KS2_Options";

                        return dsData;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OptionsProcess(GetOptionsByKSCustomer_ID)", ex, sbCmd.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取指定选项的数据
        /// </summary>
        /// <param name="KSCustomer_ID"></param>
        /// <param name="optionsKey"></param>
        /// <returns></returns>
        public string GetOptionsData(string KSCustomer_ID, object optionsKey)
        {
            DbCommand cmd;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbCmd = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbCmd.Length = 0;
                    sbCmd.AppendLine("SELECT a.Data ");
                    sbCmd.AppendLine("FROM [KS2_Options] a ");
                    sbCmd.AppendLine("WHERE a.KSCustomer_ID=@KSCustomer_ID");
                    sbCmd.AppendLine(" AND a.[Key]=@Key");
                    
                    using (cmd = db.GetSqlStringCommand(sbCmd.ToString()))
                    {
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        // optionsKey is an object and is passed through unchanged as the
                        // AnsiString parameter value.
                        db.AddInParameter(cmd, "Key", DbType.AnsiString, optionsKey);
                        cmd.Connection = conn;
                        // ExecuteScalar returns the first column of the first row, or null when no
                        // row matches. If duplicate rows exist, one of them is returned.
                        object data = db.ExecuteScalar(cmd);
                        if (data != null)
                        {
                            // A NULL Data column comes back as DBNull, and its ToString() is an
                            // empty string.
                            return data.ToString();
                        }
                        else
                        {
                            // A missing option yields an empty string, never null, so callers test
                            // it with string.IsNullOrEmpty.
                            return "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OptionsProcess(GetOptionsData)", ex, sbCmd.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 查询第三方平台选项
        /// </summary>
        /// <param name="thirdPlatformManagementAutoID"></param>
        /// <returns></returns>
        public DataSet SelectThirdPlatformOptions(string thirdPlatformManagementAutoID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbCmd = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbCmd.Length = 0;
                    // The LEFT JOIN lists every defined option even when this platform has no
                    // saved value, in which case ISNULL turns Data into an empty string. The
                    // result is cast to sql_variant.
                    sbCmd.AppendLine("SELECT B.ThirdPlatformManagementAutoID, A.[Name], A.Caption, A.[Description], CAST(ISNULL(B.[Data], '') AS sql_variant) AS [Data], A.ControlType ");
                    sbCmd.AppendLine("FROM ThirdPlatformOptionsSet A");
                    sbCmd.AppendLine("LEFT JOIN ThirdPlatformOptions B ON A.[Name] = B.[Name]");
                    // The platform filter sits in the ON clause, not in WHERE, so definitions
                    // without a matching saved row are still returned. The ID is compared as
                    // VARCHAR(36) text, so the argument must match that text form exactly.
                    sbCmd.AppendLine("     AND CAST(B.ThirdPlatformManagementAutoID AS VARCHAR(36)) = @ThirdPlatformManagementAutoID");
                    sbCmd.AppendLine("ORDER BY A.DisplayIndex");
                    sbCmd.AppendLine("");

                    sbCmd.AppendLine(" SELECT A.* ");
                    sbCmd.AppendLine(" FROM OptionsComboList A");
                    // The combo entries are not filtered by platform and include the lists for
                    // every option name in ThirdPlatformOptionsSet. A name that appears more than
                    // once in that set repeats its combo rows.
                    sbCmd.AppendLine(" INNER JOIN ThirdPlatformOptionsSet B ON A.[Name] = B.[Name]");
                    sbCmd.AppendLine(" ORDER BY A.[Name], A.ListIndex");
                    sbCmd.AppendLine("");

                    sbCmd.AppendLine(" SELECT A.* ");
                    sbCmd.AppendLine(" FROM ThirdPlatformCustomisationOptions A");
                    // The customisation rows are chosen by their own AutoID being equal to the
                    // platform management ID passed in.
                    sbCmd.AppendLine(" WHERE CAST(A.AutoID AS VARCHAR(36)) = @ThirdPlatformManagementAutoID");
                    sbCmd.AppendLine(" ORDER BY A.[DisplayIndex]");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbCmd.ToString()))
                    {
                        db.AddInParameter(cmd, "ThirdPlatformManagementAutoID", DbType.AnsiString, thirdPlatformManagementAutoID);
                        cmd.Connection = conn;
                        DataSet dsData = db.ExecuteDataSet(cmd);
                        // Tables are named by position, so the order of the three SELECT
                        // statements above must stay the same as these assignments.
                        dsData.Tables[0].TableName = "ThirdPlatformOptions";
                        dsData.Tables[1].TableName = "OptionsComboList";
                        dsData.Tables[2].TableName = "ThirdPlatformCustomisationOptions";

                        return dsData;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OptionsProcess.SelectThirdPlatformOptions", ex, sbCmd.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取指定选项的数据
        /// </summary>
        /// <param name="KSCustomer_ID"></param>
        /// <param name="optionsName"></param>
        /// <returns></returns>
        public string GetThirdPlatformOptionsData(string KSCustomer_ID, string optionsName)
        {
            DbCommand cmd;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbCmd = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbCmd.Length = 0;
                    sbCmd.AppendLine("SELECT A.[Data] ");
                    sbCmd.AppendLine("FROM [ThirdPlatformOptions] A ");
                    // The query reaches the option through the customer's
                    // ThirdPlatformManagementAutoID, so a customer with no matching platform row
                    // gets no result.
                    sbCmd.AppendLine("INNER JOIN KS2_Customer B ON A.ThirdPlatformManagementAutoID = B.ThirdPlatformManagementAutoID ");
                    sbCmd.AppendLine("WHERE B.KSCustomer_ID = @KSCustomer_ID AND A.[Name] = @Name ");

                    using (cmd = db.GetSqlStringCommand(sbCmd.ToString()))
                    {
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        db.AddInParameter(cmd, "Name", DbType.AnsiString, optionsName);

                        cmd.Connection = conn;
                        // If no row matches, this falls through to an empty string. A NULL Data
                        // value also becomes an empty string through DBNull.ToString().
                        object data = db.ExecuteScalar(cmd);
                        if (data != null)
                        {
                            return data.ToString();
                        }
                        else
                        {
                            return "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OptionsProcess(GetThirdPlatformOptionsData)", ex, sbCmd.ToString());
                throw ex;
            }
        }
    }
}
