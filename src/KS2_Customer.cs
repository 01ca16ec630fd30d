/*
 * Reads and writes e-commerce channel customer rows in KS2_Customer and the child tables keyed by
 * the same KSCustomer_ID. Each method gets its own Database from DatabaseService, builds SQL text
 * in a StringBuilder, binds named parameters and runs the command; on failure it logs the SQL
 * built so far and rethrows. Token and key lookups mostly prefer columns from a linked
 * ThirdPlatformManagement row through ISNULL, and fall back to the customer's own columns. Writes
 * first turn caller DataTables into server-side tables on one open connection, then begin a
 * transaction and replace child rows by delete-then-insert before committing. SelectByID,
 * SelectChainWarehouseByKSCustomerID and SelectChainShopByKSCustomerID name their result tables
 * with the names Save looks up, and the Create...TB methods return empty schemas for the matching
 * Save methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Torvoza.DataTableEx;


using Microsoft.Practices.EnterpriseLibrary.Data;


using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Entity;
using Torvoza.Fgs.DAL;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 数据表译名: KS2_Customer
    /// </summary>
    public class KS2_Customer
    {
        #region 选择 SelectByID, 保存 InsertOrUpdate, 删除 DeleteByID
        /// <summary>
        /// 选择 SelectByID
        /// </summary>
        public DataSet SelectByID(string ksCustomer_ID)
        {
            // Sends seven SELECT statements as one batch that shares a single @KSCustomer_ID, so
            // one round trip returns the customer header plus six child result sets in a fixed
            // order. For an unknown ID every table still comes back, with zero rows.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                // The header joins Warehouse twice: alias C resolves Warehouse_No into
                // Warehouse_Na, and alias E resolves ReturnWarehouse into ReturnWarehouse_Na.
                // Every lookup is a LEFT JOIN, so the customer row is still returned when a
                // referenced customer, warehouse, logistics or e-bill type row is absent; the name
                // columns are then null.
                sb.AppendLine("SELECT A.*, B.Abbrev, C.Warehouse_Na, D.LogisticsName AS KS_Logistics_Name,F.EExpressType as EExpressTypeName, E.Warehouse_Na ReturnWarehouse_Na");
                //店铺启用禁用状态码表CAST(Status AS BIT)
                //0正常启用，1暂停使用
                sb.AppendLine(",CAST(ISNULL(A.Status,0) AS BIT) AS KS_Status");
                sb.AppendLine(" FROM KS2_Customer A LEFT JOIN Customer B ON A.Customer_ID = B.Customer_ID");
                sb.AppendLine("                    LEFT JOIN Warehouse C ON A.Warehouse_No = C.Warehouse_No");
                sb.AppendLine("                    LEFT JOIN KS2_Logistics D ON A.LogisticsID = D.LogisticsID");
                sb.AppendLine("                    LEFT JOIN Warehouse E ON A.ReturnWarehouse = E.Warehouse_No");
                sb.AppendLine("                    LEFT JOIN KS2_ExpressEBillType F ON A.EExpressType=F.ID");
                sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("SELECT A.*, B.Abbrev");
                sb.AppendLine(" FROM KS2_CustomerAdd A LEFT JOIN Customer B ON A.Customer_ID = B.Customer_ID");
                sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("SELECT A.*");
                sb.AppendLine(" FROM KS2_JITCooperationNo A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
                sb.AppendLine("SELECT A.*");
                sb.AppendLine(" FROM KS2_StoreInfo A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
                // StockName comes from Customer when Type is 1 and from Warehouse otherwise. Each
                // join also tests Type, so a row can match at most one lookup. A Type of 1 with an
                // unknown StockID, or any Type other than 1 or 2, gives a null StockName.
                sb.AppendLine("SELECT A.*, CASE WHEN A.[Type] = 1 THEN C.Abbrev ELSE W.Warehouse_Na END StockName");
                sb.AppendLine(" FROM KS2_StoreStockRange A");
                sb.AppendLine(" LEFT JOIN Customer C ON C.Customer_ID= A.StockID AND A.[Type] = 1");
                sb.AppendLine(" LEFT JOIN Warehouse W ON W.Warehouse_no= A.StockID AND A.[Type] = 2");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
                // This set uses an INNER JOIN, so a pick-up station row whose Customer_ID has no
                // Customer row is left out of the returned table.
                sb.AppendLine("SELECT A.*, C.Abbrev");
                sb.AppendLine("FROM KS2_PickUpStationSetting A");
                sb.AppendLine("INNER JOIN Customer C ON C.Customer_ID= A.Customer_ID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
                sb.AppendLine("SELECT A.KSCustomer_ID, A.StockID, A.StockType");
                sb.AppendLine("FROM KS2_PlatformAutoSortingExcludeStock A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
                
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    // One parameter serves every statement in the batch, because they all filter
                    // on the same @KSCustomer_ID name.
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    DataSet dsCustomer = DatabaseService.ExecuteDataSetWithKey(cmd);
                    // The renames rely on the order of the SELECTs above: index 0 is the first
                    // statement, and so on up to index 6. Adding or moving a SELECT shifts every
                    // index after it. Save looks these tables up by name, so the names have to
                    // stay as they are for a loaded DataSet to be saved back.
                    dsCustomer.Tables[0].TableName = "KS2_Customer";  
                    dsCustomer.Tables[1].TableName = "KS2_CustomerAdd";
                    dsCustomer.Tables[2].TableName = "KS2_JITCooperationNo";
                    dsCustomer.Tables[3].TableName = "KS2_StoreInfo";
                    dsCustomer.Tables[4].TableName = "KS2_StoreStockRange";
                    dsCustomer.Tables[5].TableName = "KS2_PickUpStationSetting";
                    dsCustomer.Tables[6].TableName = "KS2_PlatformAutoSortingExcludeStock";
                    return dsCustomer;
                }
            }
            catch (Exception ex)
            {
                // The logged text is the full SQL batch, so the log shows which statements ran
                // with the failing ID.
                Log.Instance.SaveLog("KS2_Customer(SelectByID)", ex, sb.ToString());
                throw ex;
            }
        }

        public string GetApiUrlForPlatformID(int PlatformID)
        {
            // Reads a single scalar. ISNULL turns a null ApiUrl into an empty string. When no
            // KS2_Platform row has the ID, ExecuteScalar returns null, and the value handed back
            // is whatever DatabaseService.ConvertToString makes of null.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                    sb.AppendLine("Select ISNULL(A.ApiUrl,'') apiUrl");
                    sb.AppendLine(" From KS2_Platform A");
                    sb.AppendLine(" Where 1=1");
                    sb.AppendLine(" And A.ID=@PlatformID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "PlatformID", DbType.Int16, PlatformID);
                        return DatabaseService.ConvertToString(cmd.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetApiUrlForPlatformID)", ex, sb.ToString());
                throw ex;
            }
        }

        public int RefreshToken(string KS_CustomerID, DataTable dtTokeninfo)
        {
            // Copies up to four token values from a Code/Data table into the customer's own token
            // columns. sessionkey goes to SessionKey, access_expires_in to SessionKeyOverdue,
            // refresh_token to RefreshKey and refresh_expires_in to RefreshKeyOverdue. It returns
            // the number of rows updated, or 0 when there is nothing to write.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string sessionKey = "";
                    string access_expires_in = "";
                    string refresh_token = "";
                    string refresh_expires_in = "";

                    // FirstRow returns the first row whose Code passes the test, or null. The test
                    // uses C# ==, which compares case-sensitively, so a Code of "SessionKey" would
                    // not match "sessionkey" and that value would be skipped.
                    DataRow drKey = dtTokeninfo.FirstRow(a => ConvertService.ConvertToString(a["Code"]) == "sessionkey");
                    if (drKey != null)
                    {
                        // Trimming here means a Data cell that holds only spaces counts as empty
                        // in the IsNullOrEmpty checks below, so it never becomes a SET item.
                        sessionKey = ConvertService.ConvertToString(drKey["Data"]).Trim();
                    }
                    drKey = dtTokeninfo.FirstRow(a => ConvertService.ConvertToString(a["Code"]) == "access_expires_in");
                    if (drKey != null)
                    {
                        access_expires_in = ConvertService.ConvertToString(drKey["Data"]).Trim();
                    }
                    drKey = dtTokeninfo.FirstRow(a => ConvertService.ConvertToString(a["Code"]) == "refresh_token");
                    if (drKey != null)
                    {
                        refresh_token = ConvertService.ConvertToString(drKey["Data"]).Trim();
                    }
                    drKey = dtTokeninfo.FirstRow(a => ConvertService.ConvertToString(a["Code"]) == "refresh_expires_in");
                    if (drKey != null)
                    {
                        refresh_expires_in = ConvertService.ConvertToString(drKey["Data"]).Trim();
                    }

                    // The four strings are joined only to test whether all of them are empty. In
                    // that case the method runs no SQL and falls through to return 0.
                    if (!string.IsNullOrEmpty(sessionKey + access_expires_in + refresh_token + refresh_expires_in))
                    {
                        sb.Clear();
                        // The SET list holds only the columns that have a value. For example, with
                        // only sessionkey and access_expires_in present the statement becomes
                        // "Update KS2_Customer Set SessionKey=@SessionKey,
                        // SessionKeyOverdue=@Access_Expires_In Where 1=1 And
                        // KSCustomer_ID=@KSCustomer_ID", after the trailing comma is removed.
                        sb.AppendLine("Update KS2_Customer Set");
                        if (!string.IsNullOrEmpty(sessionKey))
                        {
                            sb.AppendLine(" SessionKey=@SessionKey,");
                        }
                        if (!string.IsNullOrEmpty(access_expires_in))
                        {
                            sb.AppendLine(" SessionKeyOverdue=@Access_Expires_In,");
                        }
                        if (!string.IsNullOrEmpty(refresh_token))
                        {
                            sb.AppendLine(" RefreshKey=@Refresh_Token,");
                        }
                        if (!string.IsNullOrEmpty(refresh_expires_in))
                        {
                            sb.AppendLine(" RefreshKeyOverdue=@Refresh_Expires_In,");
                        }
                        // Every SET item ends with a comma and AppendLine's line break, which is
                        // "\r\n" or "\n" by system. Removing the last comma keeps the line break,
                        // so " SessionKey=@SessionKey,\n" becomes " SessionKey=@SessionKey\n". This
                        // only holds while each item ends in a comma.
                        sb = sb.Remove(sb.ToString().LastIndexOf(','), 1);
                        sb.AppendLine(" Where 1=1");
                        sb.AppendLine(" And KSCustomer_ID=@KSCustomer_ID");
                        
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            // Parameters are added under the same conditions as the SET items
                            // above, so every placeholder in the text has a bound value. A
                            // condition changed in one place must be changed in the other.
                            db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KS_CustomerID);
                            if (!string.IsNullOrEmpty(sessionKey))
                            {
                                db.AddInParameter(cmd, "SessionKey", DbType.AnsiString, sessionKey);
                            }
                            if (!string.IsNullOrEmpty(access_expires_in))
                            {
                                // The expiry text is bound as DbType.DateTime and converted when
                                // the command runs. Data for the two expiry codes therefore has to
                                // be text the provider can read as a date-time; if it is not,
                                // ExecuteNonQuery fails and the catch logs and rethrows.
                                db.AddInParameter(cmd, "Access_Expires_In", DbType.DateTime, access_expires_in);
                            }
                            if (!string.IsNullOrEmpty(refresh_token))
                            {
                                db.AddInParameter(cmd, "Refresh_Token", DbType.AnsiString, refresh_token);
                            }
                            if (!string.IsNullOrEmpty(refresh_expires_in))
                            {
                                db.AddInParameter(cmd, "Refresh_Expires_In", DbType.DateTime, refresh_expires_in);
                            }


                            // The row count is 0 when no KS2_Customer row has the given ID, and at
                            // most the number of rows sharing that ID otherwise.
                            return cmd.ExecuteNonQuery();
                        }
                    }
                }
                // Reached only when all four token values were empty, so no update was attempted.
                return 0;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(RefreshToken)", ex, sb.ToString());
                throw ex;
            }
        }

        public DataTable GetOnlineCustomerID(string RetailOrderID)
        {
            // Returns the ks2_onlinestock entries that belong to the order's channel customer and
            // whose Stock_ID equals the order's Customer_id. Only Type 1 stock rows are
            // considered.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Clear();
                    sb.AppendLine("SELECT a.KSCustomer_ID, a.[Type], a.Stock_ID, a.OnlineStock_ID");
                    sb.AppendLine(" FROM ks2_onlinestock a");
                    // The join carries the Type filter, so stock rows of other types never pair
                    // with the order; an order with no matching Type 1 stock yields an empty
                    // table.
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder B on a.KSCustomer_ID=B.KSCustomer_ID and B.Customer_id=a.Stock_ID And A.[Type]=1");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND B.RetailOrderID=@RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        // Copy returns a table that is detached from the DataSet ExecuteDataSet
                        // created, holding the same columns and rows.
                        return db.ExecuteDataSet(cmd).Tables[0].Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetApiInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 取得API认证信息
        /// </summary>
        public DataRow GetApiInfo(string ksCustomer_ID)
        {
            // Returns one row of API credentials for the customer, or null when the ID is unknown.
            // Keys, secrets, tokens and expiry times come from the linked ThirdPlatformManagement
            // row when it has them, and otherwise from the customer's own columns.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                // Each ISNULL picks the ThirdPlatformManagement value first. A customer with no
                // link, or a linked row whose column is null, gets its own KS2_Customer value.
                // DeliveryType is never null in the result, because a null becomes an empty
                // string.
                sb.AppendLine("SELECT a.PlatformID, a.SellerNo, ISNULL(C.AppKey,a.AppKey) AppKey,ISNULL(C.AppSecret,a.AppSecret) AppSecret,ISNULL(C.SessionKey,a.SessionKey) AS SessionKey, ISNULL(a.DeliveryType,'') AS DeliveryType");
                sb.AppendLine("       , ISNULL(a.MarketID,'') AS MarketID ,ISNULL(a.RealUserId,'') RealUserId");
                sb.AppendLine(" ,b.PlatformCode,c.AutoID,ISNULL(C.SessionKeyExpireTime,a.SessionKeyOverdue) SessionKeyExpireTime,ISNULL(C.RefreshKeyExpireTime,a.RefreshKeyOverdue) RefreshKeyExpireTime");
                sb.AppendLine(",ISNULL(c.RefreshKey,a.RefreshKey) RefreshKey");
                // AccessThridPartType comes from the customer's KS2_AccessThridPartType option.
                // When no such option row exists, the column is the string '0'.
                sb.AppendLine(" ,ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_AccessThridPartType'),'0') AccessThridPartType");
                sb.AppendLine(" FROM KS2_Customer a");
                sb.AppendLine(" LEFT JOIN KS2_Platform b ON a.PlatformID=b.ID");
                // LEFT JOIN keeps customers that have no ThirdPlatformManagementAutoID, or whose
                // ID matches no row, so the ISNULL fallbacks above apply to them.
                sb.AppendLine(" LEFT JOIN ThirdPlatformManagement C ON A.ThirdPlatformManagementAutoID=C.AutoID");
                sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    DataTable dtApi = db.ExecuteDataSet(cmd).Tables[0];
                    // Only the first row is returned; when the table is empty the caller gets null
                    // and has to check for it.
                    if (dtApi.Rows.Count > 0)
                    {
                        return dtApi.Rows[0];
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetApiInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 取得API认证信息
        /// </summary>
        public DataRow GetApiInfoAndCpCode(string ksCustomer_ID, int eExpressType, string logisticsID)
        {
            // Unlike GetApiInfo, every credential here comes from KS2_Customer alone, with no
            // ThirdPlatformManagement override. The extra CpCode column is looked up by logistics
            // ID and e-bill type.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT PlatformID, SellerNo, AppKey, AppSecret, SessionKey, ISNULL(DeliveryType,'') AS DeliveryType");
                sb.AppendLine("       , ISNULL(MarketID,'') AS MarketID ,ISNULL(RealUserId,'') RealUserId");
                // The scalar subquery yields null when KS2_LogisticsEExpressAdd has no row for the
                // pair, so CpCode can be DBNull even when the customer row exists.
                sb.AppendLine(",(SELECT TOP 1 CA.CpCode FROM KS2_LogisticsEExpressAdd CA WHERE CA.LogisticsID=@LogisticsID AND CA.EExpressType=@EExpressType) AS CpCode");
                sb.AppendLine(" FROM KS2_Customer");
                sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    db.AddInParameter(cmd, "LogisticsID", DbType.AnsiString, logisticsID);
                    // The three parameters are independent: an unknown logistics ID only empties
                    // CpCode, while an unknown customer ID makes the method return null.
                    db.AddInParameter(cmd, "EExpressType", DbType.Int16, eExpressType);
                    DataTable dtApi = db.ExecuteDataSet(cmd).Tables[0];
                    if (dtApi.Rows.Count > 0)
                    {
                        return dtApi.Rows[0];
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetApiInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 取得API认证信息
        /// </summary>
        public string GetTaoBaoSessionKey()
        {
            // Takes no customer ID. It returns the SessionKey of one PlatformID 1 customer whose
            // KS2_EExpressNo option is switched on, or an empty string when no such customer
            // exists.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT TOP 1 A.SessionKey ");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]='KS2_EExpressNo' ");
                // When the option row is absent, the LEFT JOIN gives a null Data value and ISNULL
                // substitutes 'False' or '0', which fail both tests. Only customers whose option
                // Data is 'True' or '1' qualify.
                sb.AppendLine("WHERE A.PlatformID = 1 AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1')");
                // Descending order with TOP 1 picks the greatest SessionKey text. SQL Server sorts
                // nulls lowest, so a non-null key wins over a null one when both qualify.
                sb.AppendLine("ORDER BY SessionKey DESC");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    DataTable dtApi = db.ExecuteDataSet(cmd).Tables[0];
                    if (dtApi.Rows.Count > 0)
                    {
                        // A DBNull SessionKey turns into an empty string through ToString.
                        return dtApi.Rows[0]["SessionKey"].ToString().Trim();
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetApiInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 取得JD快捷发货商家信息
        /// </summary>
        public string GetWaybillSessionKey(string  KSCustomer_ID,ref string realUserId)
        {
            // Returns a SessionKey and, through the ref argument, a RealUserId. The batch unions
            // the requested customer's row with one row from any PlatformID 1 customer whose
            // KS2_EExpressNo option is on, so a value comes back whenever any flagged customer
            // exists.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT A.SessionKey,A.RealUserId");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]='KS2_EExpressNo' ");
                sb.AppendLine("WHERE A.PlatformID = 1 AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1') AND A.KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("UNION ALL");
                sb.AppendLine("SELECT TOP 1 A.SessionKey,A.RealUserId");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]='KS2_EExpressNo' ");
                // The second branch has no customer filter; its TOP 1 applies only to that branch,
                // so the union holds at most one fallback row plus the requested customer's rows.
                sb.AppendLine("WHERE A.PlatformID = 1 AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1')");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                    DataTable dtApi = db.ExecuteDataSet(cmd).Tables[0];
                    if (dtApi.Rows.Count > 0)
                    {
                        // realUserId is written only when a row exists; on the empty path the
                        // caller's ref value stays as it was. The column is read as "realUserId",
                        // which finds RealUserId because DataTable column lookup falls back to a
                        // case-insensitive match.
                        realUserId = dtApi.Rows[0]["realUserId"].ToString().Trim();
                        return dtApi.Rows[0]["SessionKey"].ToString().Trim();
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetApiInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        public DataTable GetJDWebBillCustomerInfo(string KSCustomer_ID)
        {
            // Returns every row of a union: the requested customer's row when it is on PlatformID
            // 2 or 43 with KS2_ISOpenJDExpress switched on, plus one such row from any customer.
            // The table can therefore hold zero, one or two rows, and the caller picks among them.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT ISNULL(C.SessionKey,A.SessionKey) SessionKey,A.AppKey,A.MarketID,A.PlatformID");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]='KS2_ISOpenJDExpress' ");
                sb.AppendLine("LEFT JOIN ThirdPlatformManagement C ON C.AutoID=A.ThirdPlatformManagementAutoID");
                // An absent option row gives null Data, and null never equals 'True' or '1', so
                // customers without the option are excluded here without any ISNULL.
                sb.AppendLine("WHERE A.PlatformID in (2,43) AND (b.[Data]='True' OR b.[Data]='1') AND A.KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("UNION ALL");
                sb.AppendLine("SELECT TOP 1 ISNULL(C.SessionKey,A.SessionKey) SessionKey,A.AppKey,A.MarketID,A.PlatformID");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]='KS2_ISOpenJDExpress' ");
                sb.AppendLine("LEFT JOIN ThirdPlatformManagement C ON C.AutoID=A.ThirdPlatformManagementAutoID");
                // The fallback row also needs a MarketID that is not empty. A null MarketID fails
                // the comparison too, so only customers with a real MarketID can be borrowed.
                sb.AppendLine("WHERE A.PlatformID in (2,43) AND (b.[Data]='True' OR b.[Data]='1') AND A.MarketID<>'' ");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                    DataTable dtApi = db.ExecuteDataSet(cmd).Tables[0];
                    return dtApi.Copy();                    
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetJDWebBillCustomerInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取快速发货key
        /// </summary>
        /// <param name="ksCustomer_ID">店铺id</param>
        /// <param name="platformID">平台id</param>
        /// <param name="keyName">开关选项名</param>
        public DataTable GetWaybillKS2Customer(string ksCustomer_ID, int platformID, string keyName)
        {
            // A parameterised form of the waybill lookups. It filters by the given platform and by
            // an option Key passed in, and returns the full union: the requested customer's rows
            // plus one fallback row from any customer on that platform with the option on.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT A.KSCustomer_ID, A.SellerNo, A.PlatformID, A.MarketID, A.RealUserId");
                // The credential columns prefer the ThirdPlatformManagement row TPM over the
                // customer's own values, in the same way as GetApiInfo.
                sb.AppendLine(" , ISNULL(TPM.AppKey, A.AppKey) AppKey, ISNULL(TPM.AppSecret, A.AppSecret) AppSecret, ISNULL(TPM.SessionKey, A.SessionKey) AS SessionKey, ISNULL(TPM.RefreshKey, A.RefreshKey) RefreshKey");
                sb.AppendLine(" , ISNULL(TPM.SessionKeyExpireTime, A.SessionKeyOverdue) SessionKeyExpireTime, ISNULL(TPM.RefreshKeyExpireTime, A.RefreshKeyOverdue) RefreshKeyExpireTime, A.ThirdPlatformManagementAutoID");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]= @Key ");
                sb.AppendLine("LEFT JOIN ThirdPlatformManagement TPM ON A.ThirdPlatformManagementAutoID = TPM.AutoID");
                sb.AppendLine("WHERE A.PlatformID = @PlatformID AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1' ) AND A.KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("UNION ALL");
                sb.AppendLine("SELECT TOP 1 A.KSCustomer_ID, A.SellerNo, A.PlatformID, A.MarketID, A.RealUserId");
                sb.AppendLine(" , ISNULL(TPM.AppKey, A.AppKey) AppKey, ISNULL(TPM.AppSecret, A.AppSecret) AppSecret, ISNULL(TPM.SessionKey, A.SessionKey) AS SessionKey, ISNULL(TPM.RefreshKey, A.RefreshKey) RefreshKey");
                sb.AppendLine(" , ISNULL(TPM.SessionKeyExpireTime, A.SessionKeyOverdue) SessionKeyExpireTime, ISNULL(TPM.RefreshKeyExpireTime, A.RefreshKeyOverdue) RefreshKeyExpireTime, A.ThirdPlatformManagementAutoID");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]= @Key");
                sb.AppendLine("LEFT JOIN ThirdPlatformManagement TPM ON A.ThirdPlatformManagementAutoID = TPM.AutoID");
                sb.AppendLine("WHERE A.PlatformID = @PlatformID AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1') ");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    // The @Key parameter is used by both branches of the union, so the same option
                    // switch decides both the requested customer's row and the fallback row.
                    db.AddInParameter(cmd, "Key", DbType.AnsiString, keyName);
                    db.AddInParameter(cmd, "PlatformID", DbType.AnsiString, platformID);
                    return db.ExecuteDataSet(cmd).Tables[0];
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetWaybillSessionKey)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 取得菜鸟发货商家信息
        /// </summary>
        public void GetAlphaWaybillKey(string KSCustomer_ID, ref string AppKey, ref string AppSecret, ref string SessionKey, ref string MarketID, ref string SellerNo)
        {
            // Fills the five ref strings from the first row of a union over PlatformID 2 and 43
            // customers that have KS2_EAlphaExpressNo switched on: first the requested customer,
            // then one row from any such customer. When the union is empty, the ref values are
            // left unchanged.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT ISNULL(C.SessionKey,A.SessionKey) SessionKey,A.AppKey,A.AppSecret,A.RealUserId,RealUserId,SellerNo,A.PlatformID");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]='KS2_EAlphaExpressNo' ");
                sb.AppendLine("LEFT JOIN ThirdPlatformManagement C ON C.AutoID=A.ThirdPlatformManagementAutoID");
                sb.AppendLine("WHERE A.PlatformID IN (2,43) AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1') AND A.KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("UNION ALL");
                sb.AppendLine("SELECT TOP 1 ISNULL(C.SessionKey,A.SessionKey) SessionKey,A.AppKey,A.AppSecret,A.RealUserId,MarketID,SellerNo,A.PlatformID");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]='KS2_EAlphaExpressNo' ");
                sb.AppendLine("LEFT JOIN ThirdPlatformManagement C ON C.AutoID=A.ThirdPlatformManagementAutoID");
                sb.AppendLine("WHERE A.PlatformID IN (2,43) AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1')");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                    DataTable dtApi = db.ExecuteDataSet(cmd).Tables[0];
                    // Every assigned value is trimmed. A DBNull column becomes an empty string
                    // through ToString.
                    if (dtApi.Rows.Count > 0)
                    {
                        AppKey = dtApi.Rows[0]["AppKey"].ToString().Trim();
                        AppSecret = dtApi.Rows[0]["AppSecret"].ToString().Trim();
                        SessionKey = dtApi.Rows[0]["SessionKey"].ToString().Trim();
                        MarketID = dtApi.Rows[0]["RealUserId"].ToString().Trim();
                        SellerNo = dtApi.Rows[0]["SellerNo"].ToString().Trim();
                        // For PlatformID 43 the key, secret and session key are passed through
                        // Commons.Common.Decode with the global SetKEY and SetVI; for PlatformID 2
                        // they are returned as read. The SessionKey decoded is whichever ISNULL
                        // picked, from ThirdPlatformManagement or from KS2_Customer.
                        if (dtApi.Rows[0]["PlatformID"].ToString().Trim() == "43")
                        {
                            AppKey = Commons.Common.Decode(AppKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                            AppSecret = Commons.Common.Decode(AppSecret, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                            SessionKey = Commons.Common.Decode(SessionKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetApiInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Calls the seven-argument overload with a throwaway local, so the caller receives
        /// everything except RealUserId. KSCustomer_ID is still passed by ref and can be replaced.
        /// </summary>
        public void GetAlphaWaybillKey(ref string KSCustomer_ID, ref string AppKey, ref string AppSecret, ref string SessionKey, ref string MarketID, ref string SellerNo)
        {
            string realUserId = string.Empty;
            GetAlphaWaybillKey(ref KSCustomer_ID, ref AppKey, ref AppSecret, ref SessionKey, ref MarketID, ref realUserId, ref SellerNo);
        }

        /// <summary>
        /// Same union as the string overload, but it also returns the KSCustomer_ID of the row
        /// actually used. When the requested customer does not qualify and the fallback row is
        /// taken, KSCustomer_ID is overwritten with that other customer's ID, so a caller can
        /// compare it with what it passed in.
        /// </summary>
        public void GetAlphaWaybillKey(ref string KSCustomer_ID, ref string AppKey, ref string AppSecret, ref string SessionKey, ref string RealUserId, ref string MarketID, ref string SellerNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT A.KSCustomer_ID,ISNULL(C.SessionKey,A.SessionKey) SessionKey,A.AppKey,A.AppSecret,A.RealUserId,MarketID,SellerNo,A.PlatformID");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]='KS2_EAlphaExpressNo' ");
                sb.AppendLine("LEFT JOIN ThirdPlatformManagement C ON C.AutoID=A.ThirdPlatformManagementAutoID");
                sb.AppendLine("WHERE A.PlatformID IN (2,43) AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1') AND A.KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("UNION ALL");
                sb.AppendLine("SELECT TOP 1 A.KSCustomer_ID,ISNULL(C.SessionKey,A.SessionKey) SessionKey,A.AppKey,A.AppSecret,A.RealUserId,MarketID,SellerNo,A.PlatformID");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("LEFT JOIN KS2_Options b ON A.KSCustomer_ID=b.KSCustomer_ID AND b.[Key]='KS2_EAlphaExpressNo' ");
                sb.AppendLine("LEFT JOIN ThirdPlatformManagement C ON C.AutoID=A.ThirdPlatformManagementAutoID");
                sb.AppendLine("WHERE A.PlatformID IN (2,43) AND (ISNULL(b.Data,'False')='True' OR ISNULL(b.Data,'0')='1')");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                    DataTable dtApi = db.ExecuteDataSet(cmd).Tables[0];
                    if (dtApi.Rows.Count > 0)
                    {
                        // When no row is found the assignments are skipped, so KSCustomer_ID and
                        // the other ref values keep whatever the caller passed.
                        KSCustomer_ID = dtApi.Rows[0]["KSCustomer_ID"].ToString().Trim();
                        AppKey = dtApi.Rows[0]["AppKey"].ToString().Trim();
                        AppSecret = dtApi.Rows[0]["AppSecret"].ToString().Trim();
                        SessionKey = dtApi.Rows[0]["SessionKey"].ToString().Trim();
                        RealUserId = dtApi.Rows[0]["RealUserId"].ToString().Trim();
                        MarketID = dtApi.Rows[0]["MarketID"].ToString().Trim();
                        SellerNo = dtApi.Rows[0]["SellerNo"].ToString().Trim();
                        if (dtApi.Rows[0]["PlatformID"].ToString().Trim() == "43")
                        {
                            AppKey = Commons.Common.Decode(AppKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                            AppSecret = Commons.Common.Decode(AppSecret, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                            // Decoding happens only after all seven values are read, and only for
                            // PlatformID 43, as in the string overload.
                            SessionKey = Commons.Common.Decode(SessionKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetApiInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        public void GetWaybillAppKey(string KSCustomer_ID, out string realUserId, out string appKey)
        {
            // 将方法改成公用方法，使第三方APP（京东菜鸟等）通过方法动态传递“平台ID”与“平台选项”确定是否需要获取真实用户名ID和AppKey
            GetWaybillAppKeyCommon(KSCustomer_ID, out realUserId, out appKey, null, null);
        }

        /// <summary>
        /// Returns the AppKey and RealUserId of the given customer when it is on the chosen
        /// platform and has the chosen option switched on; otherwise it uses the first qualifying
        /// customer on that platform. Both out values are set on every path that returns, to empty
        /// strings when nothing qualifies.
        /// </summary>
        public void GetWaybillAppKeyCommon(string KSCustomer_ID, out string realUserId, out string appKey, string sPlatformID, string sChannelOptionsName)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            // The defaults are applied before the query is built, so null, empty or whitespace
            // arguments all behave as platform "1" with option KS2_EExpressNo. GetWaybillAppKey
            // depends on this by passing nulls.
            if (string.IsNullOrWhiteSpace(sPlatformID)) sPlatformID = "1";              // 平台编码 淘宝
            if (string.IsNullOrWhiteSpace(sChannelOptionsName)) sChannelOptionsName = "KS2_EExpressNo";

            try
            {
                sb.Clear();
                sb.AppendLine("SELECT A.AppKey");
                sb.AppendLine("    ,A.RealUserId");
                // WITH(NOLOCK) lets the read see uncommitted rows instead of waiting on locks, so
                // a customer being saved in another transaction can be read mid-change.
                sb.AppendLine(" FROM KS2_Customer A WITH(NOLOCK)");
                sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine(" AND A.PlatformID = @PlatformID");      // 筛选指定平台
                sb.AppendLine(" AND EXISTS(SELECT 1 ");
                sb.AppendLine("             FROM KS2_Options CA WITH(NOLOCK)");
                sb.AppendLine("             WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                sb.AppendLine("             AND CA.[Key] = @ChannelOptionsName");
                // UPPER makes 'true', 'True' and 'TRUE' all match, and '1' also counts as switched
                // on. Any other Data value, or no option row, excludes the customer.
                sb.AppendLine("             AND (UPPER(CA.Data) = 'TRUE' OR CA.Data='1'))");    // 筛选指定KSCustomerID并支持打印子母单渠道的店铺
                DataTable dtApi;
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                    db.AddInParameter(cmd, "PlatformID", DbType.AnsiString, sPlatformID);
                    db.AddInParameter(cmd, "ChannelOptionsName", DbType.AnsiString, sChannelOptionsName);
                    dtApi = db.ExecuteDataSet(cmd).Tables[0];
                }
                // 没有找到KSCustomerID时使用默认值
                if (dtApi.Rows.Count == 0)
                {
                    // The fallback is the two-argument overload with the same defaulted platform
                    // and option name. It returns at most one row: the qualifying customer with
                    // the smallest KSCustomer_ID.
                    dtApi = GetWaybillAppKeyCommon(sPlatformID, sChannelOptionsName);
                }
                if (dtApi.Rows.Count > 0)
                {
                    // Values are trimmed, and DBNull becomes an empty string through ToString.
                    realUserId = dtApi.Rows[0]["RealUserId"].ToString().Trim();
                    appKey = dtApi.Rows[0]["AppKey"].ToString().Trim();
                }
                else
                {
                    realUserId = string.Empty;
                    appKey = string.Empty;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer.GetWaybillAppKey -> GetWaybillAppKeyCommon(string KSCustomer_ID, out string realUserId, out string appKey, string sPlatformID, string sChannelOptionsName)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 取得淘宝母体平台实际用户名ID和key
        /// </summary>
        public DataTable GetWaybillAppKey()
        {
            // Empty strings trigger the same defaults as nulls in the overload, so this returns
            // the first KS2_EExpressNo-enabled customer on platform "1".
            return GetWaybillAppKeyCommon(string.Empty, string.Empty);
        }

        /// <summary>
        /// 获取包含淘宝母体平台获取方式为Aliexpress获取方式的信息
        /// </summary>
        /// <param name="sPlatformID">平台编码</param>
        /// <param name="sChannelOptionsName">渠道打单选项Key</param>
        public DataTable GetWaybillAppKeyCommon(string sPlatformID, string sChannelOptionsName)
        {
            // Returns a table with zero or one row: the qualifying customer with the lowest
            // KSCustomer_ID, together with its AppKey, RealUserId, SellerNo and PlatformID.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            if (string.IsNullOrWhiteSpace(sPlatformID)) sPlatformID = "1";              // 平台编码 淘宝
            if (string.IsNullOrWhiteSpace(sChannelOptionsName)) sChannelOptionsName = "KS2_EExpressNo";

            try
            {
                sb.Clear();
                sb.AppendLine("SELECT TOP(1) A.AppKey");
                sb.AppendLine("    ,A.RealUserId,A.KSCustomer_ID,A.SellerNo,A.PlatformID");
                sb.AppendLine(" FROM KS2_Customer A WITH(NOLOCK)");
                sb.AppendLine(" WHERE A.PlatformID = @PlatformID ");       // 筛选指定淘宝平台
                sb.AppendLine(" AND EXISTS(SELECT 1 ");                 // 筛选上传物流信息的KSCustomer_ID
                sb.AppendLine("             FROM KS2_Options CA WITH(NOLOCK) ");      //获取物流接口配置的ID
                sb.AppendLine("             WHERE CA.KSCustomer_ID = A.KSCustomer_ID ");
                sb.AppendLine("             AND CA.[Key] = @ChannelOptionsName");
                sb.AppendLine("             AND (UPPER(CA.Data) = 'TRUE' OR CA.Data='1'))");
                // TOP(1) with this ORDER BY makes the choice repeatable between calls as long as
                // the qualifying set stays the same; without it, any qualifying row could come
                // back.
                sb.AppendLine(" ORDER BY A.KSCustomer_ID ASC");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "PlatformID", DbType.AnsiString, sPlatformID);
                    db.AddInParameter(cmd, "ChannelOptionsName", DbType.AnsiString, sChannelOptionsName);
                    return db.ExecuteDataSet(cmd).Tables[0];
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer.GetWaybillAppKeyCommon(string sPlatformID, string sChannelOptionsName)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        #region 删除 DeleteByID

        /// <summary>
        /// 删除 DeleteByID
        /// </summary>
        public void DeleteByID(string ksCustomer_ID, string userNo)
        {
            // Removes the customer row and the rows in ten tables keyed by the same KSCustomer_ID,
            // all in one batch that shares one parameter. An unknown ID deletes nothing and raises
            // no error.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("DELETE FROM KS2_Customer WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("DELETE FROM KS2_Options WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("DELETE FROM KS2_CustomerAdd WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("DELETE FROM KS2_JITCooperationNo WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("DELETE FROM KS2_StoreInfo WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("DELETE FROM KS2_StoreStockRange WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("DELETE FROM KS2_PickUpStationSetting WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("DELETE FROM KS2_RetailChainWarehouse WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("DELETE FROM KS2_WarehouseShopConfig WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("DELETE FROM KS2_RetailChainShop WHERE KSCustomer_ID = @KSCustomer_ID");

                sb.AppendLine("DELETE FROM KS2_PlatformAutoSortingExcludeStock WHERE KSCustomer_ID = @KSCustomer_ID");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);

                    // The command has no connection set, so db.ExecuteNonQuery opens one for this
                    // call and closes it when the batch ends.
                    db.ExecuteNonQuery(cmd);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(DeleteByID)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion
        #region 插入或更新（Save）

        /// <summary>
        /// 插入或更新（Save）
        /// </summary>
        public void Save(DataSet ds, bool isModify, string ksCustomer_ID, string userNo)
        {
            // Writes the header row and its child tables for one channel customer. Caller tables
            // are first made into server-side tables on one connection, then a transaction covers
            // the stop check, the insert or update of KS2_Customer, and the replacement of each
            // child set. Optional sections run only when their DataTable is present. Any exception
            // rolls back everything done since BeginTransaction.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            DbConnection conn = null;
            DbTransaction tran = null;

            try
            {
                // The connection is opened here and closed in finally, because the server-side
                // tables and the transaction must stay on the same connection across many
                // commands.
                conn = db.CreateConnection();
                conn.Open();

                DataTable dtCustomer = ds.Tables["KS2_Customer"];
                DataTable dtCustAdd = ds.Tables["KS2_CustomerAdd"];
                // UpdateKey runs before the tables are copied to the server, so any AppKey or
                // AppSecret it rewrites from the system options is the value that gets saved.
                UpdateKey("PlatformID", new[] { dtCustomer, dtCustAdd });

                DataTable dtJITCooperationNo = ds.Tables["KS2_JITCooperationNo"];
                DataTable dtOnlineStore = ds.Tables["KS2_StoreInfo"];
                DataTable dtOnlineStoreStockRange = ds.Tables["KS2_StoreStockRange"];
                DataTable dtOnlinePickUpStation = ds.Tables["KS2_PickUpStationSetting"];

                // These six tables are read on every call. The names returned are the sources for
                // the INSERT and UPDATE statements below, and all those statements run on this
                // same conn.
                string tmpCustomer = DatabaseService.DataTableToSqlTmpTable(db, conn, dtCustomer);
                string tmpCustomerAdd = DatabaseService.DataTableToSqlTmpTable(db, conn, dtCustAdd);
                string tmpJITCooperationNo = DatabaseService.DataTableToSqlTmpTable(db, conn, dtJITCooperationNo);
                string tmpOnlineStore = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineStore);
                string tmpOnlineStoreStockRange = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineStoreStockRange);
                string tmpOnlinePickUpStation = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlinePickUpStation);

                string sTmpChainWarehouse = "";
                // The chain tables are optional. An empty name means the full-replace section for
                // that table is skipped, and the update-only alternative further down may run
                // instead.
                if (ds.Tables.Contains("KS2_RetailChainWarehouse"))
                {
                    DataTable dtChainWarehouse = ds.Tables["KS2_RetailChainWarehouse"];
                    sTmpChainWarehouse = DatabaseService.DataTableToSqlTmpTable(db, conn, dtChainWarehouse);
                }

                string sTmpChainShop = "";
                if (ds.Tables.Contains("KS2_RetailChainShop"))
                {
                    DataTable dtChainShop = ds.Tables["KS2_RetailChainShop"];
                    sTmpChainShop = DatabaseService.DataTableToSqlTmpTable(db, conn, dtChainShop);
                }

                // Tables built before this point were created outside the transaction. From here
                // on every command sets cmd.Transaction, and later table copies use the overload
                // that takes tran, because a command on a connection with a pending transaction
                // has to be enlisted in it.
                tran = conn.BeginTransaction();

                if (isModify)
                {
                    sb.Length = 0;
                    // The query yields a row only when the stored status differs from the incoming
                    // KS_Status and the incoming value is 1. For example, stored null or 0 with
                    // incoming 1 gives a row and runs the open-order check; stored 1 with incoming
                    // 1 gives none, and incoming 0 never runs it.
                    sb.AppendLine("SELECT 1 FROM KS2_Customer A INNER JOIN [" + tmpCustomer + "] B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sb.AppendLine("WHERE ISNULL(A.Status,0) ! = B.KS_Status AND B.KS_Status=1 ");
                    sb.AppendLine("AND A.KSCustomer_ID = @KSCustomer_ID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        // With no matching row ExecuteScalar returns null; ToBool is called with
                        // false as its fallback argument, and the open-order check runs only when
                        // the result is true.
                        if (cmd.ExecuteScalar().ToBool(false))
                        {
                            sb.Length = 0;
                            // The same command object is reused for the count, so its bound
                            // KSCustomer_ID parameter and its transaction carry over; only
                            // CommandText changes.
                            sb.AppendLine("SELECT COUNT(*) FROM KS2_RetailOrder A WHERE A.ksCustomer_ID=@ksCustomer_ID AND A.OperatorStatusID IN (0 ,1, 2, 3, 4 ,9) and ISNULL(IsSplit,0)<>1 AND ISNULL(IsMerge,0)<>1");
                            cmd.CommandText = sb.ToString();
                            // Any count above zero throws. The catch then rolls back and the whole
                            // save is refused, including the status change.
                            if (cmd.ExecuteScalar().ToInt16(0) > 0)
                            {
                                throw new Exception("电商渠道[" + ksCustomer_ID + "]存在未处理完成的订单，不能停用请检查");
                            }
                        }
                    }
                    #region Update KS2_Customer

                    sb.Length = 0;
                    // UPDATE ... FROM joins the live row to the incoming row by KSCustomer_ID and
                    // also requires it to equal the parameter. If the incoming table's
                    // KSCustomer_ID differs from ksCustomer_ID, zero rows are updated and no error
                    // is raised.
                    sb.AppendLine("UPDATE KS2_Customer SET SellerNo       = B.SellerNo");
                    sb.AppendLine("                     , AppKey         = B.AppKey");
                    sb.AppendLine("                     , AppSecret      = B.AppSecret");
                    sb.AppendLine("                     , SessionKey     = B.SessionKey");
                    sb.AppendLine("                     , PlatformID     = B.PlatformID");
                    sb.AppendLine("                     , Customer_ID    = B.Customer_ID");
                    sb.AppendLine("                     , Warehouse_No   = B.Warehouse_No");
                    sb.AppendLine("                     , LogisticsID    = B.LogisticsID");
                    sb.AppendLine("                     , SendPerson     = B.SendPerson");
                    sb.AppendLine("                     , SendMobile     = B.SendMobile");
                    sb.AppendLine("                     , SendPhone      = B.SendPhone");
                    sb.AppendLine("                     , SendZip        = B.SendZip");
                    sb.AppendLine("                     , SendAddress    = B.SendAddress");
                    sb.AppendLine("                     , OrderBeginTime = B.OrderBeginTime");
                    sb.AppendLine("                     , OrderInterval  = B.OrderInterval");
                    sb.AppendLine("                     , StockBeginTime = B.StockBeginTime");
                    sb.AppendLine("                     , StockInterval  = B.StockInterval");
                    sb.AppendLine("                     , DeliveryType   = B.DeliveryType");
                    sb.AppendLine("                     , RealUserId     = B.RealUserId ");
                    sb.AppendLine("                     , MarketID       = B.MarketID");


                    sb.AppendLine("                     , DelCustomer_ID = B.DelCustomer_ID");
                    sb.AppendLine("                     , StockIDPriority = B.StockIDPriority");


                    sb.AppendLine("                     , ReturnWarehouse = B.ReturnWarehouse");
                    sb.AppendLine("                     , ReturnExplain = B.ReturnExplain");

                    sb.AppendLine("                     , EExpressType = B.EExpressType");
                    sb.AppendLine("                     , ExchangeBeginTime = B.ExchangeBeginTime");
                    sb.AppendLine("                     , ExchangeInterval = B.ExchangeInterval");

                    sb.AppendLine("                     , RefreshKey = B.RefreshKey");
                    sb.AppendLine("                     , SessionKeyOverdue = B.SessionKeyOverdue");
                    sb.AppendLine("                     , RefreshKeyOverdue = B.RefreshKeyOverdue");
                    sb.AppendLine("                     , ThirdPlatformManagementAutoID=B.ThirdPlatformManagementAutoID");           
                    // Status is taken from KS_Status, the column SelectByID adds to the header
                    // table, so a DataSet loaded there and edited by the caller carries the value
                    // to write.
                    sb.AppendLine("                     ,Status=B.KS_Status");
                    sb.AppendLine("                     , GoodsBeginTime = B.GoodsBeginTime");
                    sb.AppendLine("                     , GoodsInterval  = B.GoodsInterval");
                    sb.AppendLine("                     , RetailOrderGeneratePurchaseFirst  = B.RetailOrderGeneratePurchaseFirst");
                    sb.AppendLine(" FROM KS2_Customer A INNER JOIN [" + tmpCustomer + "] B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    #endregion
                }
                else
                {
                    #region Insert KS2_Customer
                    sb.Length = 0;
                    // The insert takes KSCustomer_ID from the parameter, not from the incoming
                    // row. Every row in the header table is inserted with that ID, so the table is
                    // expected to hold exactly one row.
                    sb.AppendLine("INSERT INTO KS2_Customer (KSCustomer_ID, SellerNo, AppKey, AppSecret, SessionKey, PlatformID, Customer_ID");
                    sb.AppendLine("                       , Warehouse_No, LogisticsID, SendPerson, SendMobile, SendPhone, SendZip, SendAddress");
                    sb.AppendLine("                       , OrderBeginTime, OrderInterval, StockBeginTime, StockInterval");
                    sb.AppendLine("                       , DeliveryType, RealUserId, MarketID, DelCustomer_ID, StockIDPriority, ReturnWarehouse, ReturnExplain");
                    sb.AppendLine("                       , EExpressType, ExchangeBeginTime, ExchangeInterval,RefreshKey,SessionKeyOverdue,RefreshKeyOverdue,ThirdPlatformManagementAutoID,Status, GoodsBeginTime, GoodsInterval");
                    sb.AppendLine("                       , RetailOrderGeneratePurchaseFirst");
                    sb.AppendLine("                       )");
                    sb.AppendLine("SELECT @KSCustomer_ID, B.SellerNo, B.AppKey, B.AppSecret, B.SessionKey, B.PlatformID, B.Customer_ID");
                    sb.AppendLine("     , B.Warehouse_No, B.LogisticsID, B.SendPerson, B.SendMobile, B.SendPhone, B.SendZip, B.SendAddress");
                    sb.AppendLine("     , B.OrderBeginTime, B.OrderInterval, B.StockBeginTime, B.StockInterval");
                    sb.AppendLine("     , B.DeliveryType, B.RealUserId, B.MarketID, B.DelCustomer_ID, B.StockIDPriority, B.ReturnWarehouse, B.ReturnExplain");
                    sb.AppendLine("     , B.EExpressType, B.ExchangeBeginTime, B.ExchangeInterval,B.RefreshKey,B.SessionKeyOverdue,B.RefreshKeyOverdue,B.ThirdPlatformManagementAutoID");
                    // On insert a null KS_Status is stored as 0; the update path copies KS_Status
                    // as it stands.
                    sb.AppendLine("     , ISNULL(B.KS_Status,0) AS Status, B.GoodsBeginTime, B.GoodsInterval");
                    sb.AppendLine("     , B.RetailOrderGeneratePurchaseFirst");
                    sb.AppendLine(" FROM [" + tmpCustomer + "] B");
                    #endregion
                }
                // Whichever branch built sb, this command runs it with the same single parameter.
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    cmd.ExecuteNonQuery();
                }

                #region Insert KS2_CustomerAdd
                // Delete-then-insert in one batch makes the incoming table the complete new set:
                // an empty table leaves the customer with no KS2_CustomerAdd rows. Rows are
                // inserted under the parameter ID, whatever KSCustomer_ID the incoming rows hold.
                sb.Length = 0;
                sb.AppendLine("DELETE KS2_CustomerAdd");
                sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("INSERT INTO KS2_CustomerAdd (KSCustomer_ID, Customer_ID, Scale)");
                sb.AppendLine(" SELECT @KSCustomer_ID, Customer_ID, Scale");
                sb.AppendLine(" FROM [" + tmpCustomerAdd + "]");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region Insert KS2_JITCooperationNo
                sb.Clear();
                // Same replace rule for the JIT cooperation numbers: the stored set becomes
                // exactly the incoming rows, under the parameter ID.
                sb.AppendLine("DELETE KS2_JITCooperationNo");
                sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("INSERT INTO KS2_JITCooperationNo (KSCustomer_ID, CooperationNo)");
                sb.AppendLine(" SELECT @KSCustomer_ID, CooperationNo");
                sb.AppendLine(" FROM [" + tmpJITCooperationNo + "]");
                sb.AppendLine("WHERE 1=1");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region Update KS2_OnlineStore

                sb.Clear();
                // Store rows are only updated, never inserted or deleted here. Only MaxStock and
                // MinStock change, only for StoreIDs that already exist for this customer, and
                // incoming rows with unknown StoreIDs are ignored.
                sb.AppendLine("UPDATE A SET A.MaxStock = B.MaxStock, A.MinStock = B.MinStock");
                sb.AppendLine("FROM KS2_StoreInfo A");
                sb.AppendLine("INNER JOIN [" + tmpOnlineStore + "] B ON A.StoreID = B.StoreID");
                sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region Insert KS2_OnlineStoreStockRange
                sb.Length = 0;
                // Stock ranges are fully replaced by the incoming rows, so removing a row from the
                // DataTable removes it from the database.
                sb.AppendLine("DELETE KS2_StoreStockRange");
                sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("INSERT INTO KS2_StoreStockRange (KSCustomer_ID, StoreID, Type, StockID, Scale, IsBind, IsPriorityDelivery)");
                sb.AppendLine(" SELECT @KSCustomer_ID, StoreID, Type, StockID, Scale, IsBind, IsPriorityDelivery");
                sb.AppendLine(" FROM [" + tmpOnlineStoreStockRange + "]");
                sb.AppendLine("WHERE 1=1");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region Insert KS2_OnlinePickUpStationSetting

                sb.Length = 0;
                sb.AppendLine("DELETE KS2_PickUpStationSetting");
                sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                sb.AppendLine("INSERT INTO KS2_PickUpStationSetting (KSCustomer_ID, PickUpStationName, Customer_ID");
                // The longer column list is used only when the incoming table has a StoreID
                // column. This test and the one for the SELECT list must stay in step, otherwise
                // the INSERT and SELECT column counts differ and the batch fails.
                if (dtOnlinePickUpStation.Columns.Contains("StoreID"))
                {
                    sb.AppendLine(" , StoreID, StoreName, PickUpStationID, Province, City, Region, Address, Mobile, PickUpStationStatus");
                }
                sb.AppendLine(" )");
                sb.AppendLine(" SELECT @KSCustomer_ID, PickUpStationName, Customer_ID");
                if (dtOnlinePickUpStation.Columns.Contains("StoreID"))
                {
                    sb.AppendLine(" , StoreID, StoreName, PickUpStationID, Province, City, Region, Address, Mobile, PickUpStationStatus");
                }
                sb.AppendLine(" FROM [" + tmpOnlinePickUpStation + "]");
                sb.AppendLine("WHERE 1=1");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region KS2_RetailChainWarehouse
                // When a KS2_RetailChainWarehouse table was supplied, the chain warehouse set is
                // fully replaced and configs pointing at removed warehouses are deleted; otherwise
                // a ChainWarehouse table, if present, only has its stock columns applied.
                if (!string.IsNullOrWhiteSpace(sTmpChainWarehouse))
                {
                    sb.Length = 0;
                    sb.AppendLine("DELETE KS2_RetailChainWarehouse");
                    sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("INSERT INTO KS2_RetailChainWarehouse (KSCustomer_ID, WarehouseID, WarehouseNo, WarehouseName, [Type], Longitude, Latitude");
                    sb.AppendLine("     , Province, City, Area, [Address], Tel, [Status], MaxStock, DeductionInventory");
                    sb.AppendLine(" )");
                    sb.AppendLine(" SELECT @KSCustomer_ID, WarehouseID, WarehouseNo, WarehouseName, [Type], Longitude, Latitude");
                    // Status text equal to the literal in the CASE is stored as 1 and anything
                    // else as 2. This reverses the 1-to-text mapping in
                    // SelectChainWarehouseByKSCustomerID, so a value of 1 round-trips as 1 and
                    // every other value comes back as 2.
                    sb.AppendLine("     , Province, City, Area, [Address], Tel, CASE WHEN [Status] = '启用' THEN 1 ELSE 2 END, MaxStock, DeductionInventory");
                    sb.AppendLine(" FROM [" + sTmpChainWarehouse + "]");
                    sb.AppendLine("WHERE 1=1");

                    //删除商品售卖配置表中仓库不存在的配置
                    sb.AppendLine("DELETE A FROM KS2_OnlineWarehouseGoodsConfig A");
                    sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    // This runs after the INSERT in the same batch, so it checks against the new
                    // warehouse set. A goods config whose WarehouseID matches no WarehouseNo in
                    // the new set is deleted; for example, dropping warehouse W from the incoming
                    // table also removes W's goods config.
                    sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_RetailChainWarehouse CA WHERE A.KSCustomer_ID = CA.KSCustomer_ID AND A.WarehouseID = CA.WarehouseNo )");
                    //解决通用版上传分享平台打印查询错误
                    sb.AppendLine("DELETE A FROM KS2_MultiPointOnlineGoods A");
                    sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    // The same cleanup for KS2_MultiPointOnlineGoods: rows whose OnlineArea_ID is
                    // no longer a WarehouseNo of this customer are removed.
                    sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_RetailChainWarehouse CA WHERE A.KSCustomer_ID = CA.KSCustomer_ID AND A.OnlineArea_ID = CA.WarehouseNo )");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }
                }
                //只修改最大库存
                else if (ds.Tables.Contains("ChainWarehouse"))
                {
                    // ChainWarehouse is the name SelectChainWarehouseByKSCustomerID gives its
                    // first table. Only MaxStock and DeductionInventory are copied, keyed on
                    // WarehouseID and the incoming rows' own KSCustomer_ID; the statement has no
                    // @KSCustomer_ID, so rows for any customer listed in the table are updated.
                    string tmpChainWarehouse = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, ds.Tables["ChainWarehouse"]);
                    sb.Clear();
                    sb.AppendLine("UPDATE A SET A.MaxStock=B.MaxStock ,A.DeductionInventory=B.DeductionInventory ");
                    sb.AppendLine("FROM KS2_RetailChainWarehouse A INNER JOIN " + tmpChainWarehouse + " B ");
                    sb.AppendLine("ON A.WarehouseID=B.WarehouseID AND A.KSCustomer_ID=B.KSCustomer_ID ");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                }
                #endregion

                #region KS2_WarehouseShopConfig 配送优先级

                // WarehouseConfig is the second table from SelectChainWarehouseByKSCustomerID. The
                // customer's UnitType 1 and 2 rows are replaced, and the Utype text is turned back
                // into its number; text other than the two literals becomes 0.
                if (ds.Tables.Contains("WarehouseConfig"))
                {
                    string tmpWarehouseConfig = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, ds.Tables["WarehouseConfig"]);

                    sb.Clear();
                    sb.AppendLine("DELETE KS2_WarehouseShopConfig");
                    sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID AND UnitType in (1,2)"); //1店铺；2仓库
                    sb.AppendLine("INSERT INTO KS2_WarehouseShopConfig (MainID, ID, KSCustomer_ID,UnitType,Scale,IsPriorityDelivery)");
                    sb.AppendLine("Select MainID, ID, @KSCustomer_ID,CASE Utype WHEN '店铺' THEN 1 WHEN  '仓库' THEN 2 ELSE 0 END AS UnitType,Scale,IsPriorityDelivery From " + tmpWarehouseConfig);
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }
                }

                // ShopConfig is the second table from SelectChainShopByKSCustomerID. UnitType 3
                // rows are replaced using only MainID and ID; Scale and IsPriorityDelivery are not
                // part of this insert.
                if (ds.Tables.Contains("ShopConfig"))
                {
                    string tmpShopConfig = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, ds.Tables["ShopConfig"]);
                    sb.Clear();
                    sb.AppendLine("DELETE KS2_WarehouseShopConfig");
                    sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID AND UnitType =3 ");
                    sb.AppendLine("INSERT INTO KS2_WarehouseShopConfig (MainID, ID, KSCustomer_ID,UnitType)");
                    sb.AppendLine("Select MainID, ID, @KSCustomer_ID,3 From "+ tmpShopConfig);
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }
                }

                #endregion

                #region KS2_RetailChainShop
                // Same pattern as the warehouses: a KS2_RetailChainShop table fully replaces the
                // customer's shops, while a ChainShop table (the first table from
                // SelectChainShopByKSCustomerID) only updates three columns.
                if (!string.IsNullOrWhiteSpace(sTmpChainShop))
                {
                    sb.Length = 0;
                    sb.AppendLine("DELETE KS2_RetailChainShop");
                    sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("INSERT INTO KS2_RetailChainShop (KSCustomer_ID, ShopNo, ShopName, ShopPattern, [Role], ParentShopNo, ParentShopName, VIPCustomer_ID");
                    sb.AppendLine("     , Customer_ID, Warehouse_No, province, city, district, [address], tele, isSelfFetch");
                    sb.AppendLine(" )");
                    sb.AppendLine(" SELECT @KSCustomer_ID, ShopNo, ShopName, ShopPattern, [Role], ParentShopNo, ParentShopName, VIPCustomer_ID");
                    sb.AppendLine("     , Customer_ID, Warehouse_No, province, city, district, [address], tele, isSelfFetch");
                    sb.AppendLine(" FROM [" + sTmpChainShop + "]");
                    sb.AppendLine("WHERE 1=1");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }
                }
                //只修改客户编码和仓库编码
                else if (ds.Tables.Contains("ChainShop"))
                {
                    // The update-only path changes Warehouse_No, Customer_ID and VIPCustomer_ID
                    // for shops matched by ShopNo and the incoming rows' KSCustomer_ID; shops
                    // absent from the table are left as they are.
                    string tmpChainShop = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, ds.Tables["ChainShop"]);
                    sb.Clear();
                    sb.AppendLine("UPDATE A SET A.Warehouse_No=B.Warehouse_No ,A.Customer_ID=B.Customer_ID,A.VIPCustomer_ID=B.VIPCustomer_ID ");
                    sb.AppendLine("FROM KS2_RetailChainShop A INNER JOIN " + tmpChainShop + " B ");
                    sb.AppendLine("ON A.ShopNo=B.ShopNo AND A.KSCustomer_ID=B.KSCustomer_ID ");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }
                }
                #endregion

                #region 平台自动排单排除可用库存仓店
                // The DELETE clears the customer's exclusion list, and the INSERT copies back only
                // incoming rows whose KSCustomer_ID equals the parameter, so rows tagged with
                // another ID are silently dropped.
                if (ds.Tables.Contains("KS2_PlatformAutoSortingExcludeStock"))
                {
                    string sTmpExcludeStock = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, ds.Tables["KS2_PlatformAutoSortingExcludeStock"]);
                    sb.Clear();
                    sb.AppendLine("DELETE A FROM KS2_PlatformAutoSortingExcludeStock A WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("INSERT KS2_PlatformAutoSortingExcludeStock(KSCustomer_ID, StockID, StockType)");
                    sb.AppendLine("SELECT A.KSCustomer_ID, A.StockID, A.StockType ");
                    sb.AppendLine("FROM [" + sTmpExcludeStock + "] A ");
                    sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }
                }
                #endregion

                // The single commit point: every change since BeginTransaction becomes permanent
                // together, or, if anything threw before here, none of it does.
                tran.Commit();
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(Save)", ex, sb.ToString());
                // tran is still null when the failure happened before BeginTransaction, for
                // example while building the server-side tables, so there is nothing to roll back
                // in that case.
                if (tran != null) tran.Rollback();
                throw ex;
            }
            finally
            {
                // Disposing closes the connection whether the save succeeded or failed; the
                // connection was opened manually, so nothing else closes it.
                if (conn != null) conn.Dispose();
            }
        }

        /// <summary>
        /// Builds a small lookup of platform ID, option name and target column, fills each entry's
        /// Value from Generic.GetOptions, and then overwrites the AppKey and AppSecret columns of
        /// every row whose platform column matches an entry. The rows of the passed tables are
        /// changed in place.
        /// </summary>
        private void UpdateKey(String platFormIDName, params DataTable[] dt)
        {
            DataTable keyDT = new DataTable();
            keyDT.Columns.Add("ID");
            keyDT.Columns.Add("KeyOptionsName");
            keyDT.Columns.Add("KeyColumnsName");
            keyDT.Columns.Add("Value");
            // Platform IDs 1, 2, 22 and 14 each get one AppKey entry and one AppSecret entry; 2
            // and 22 read the same two option names. Each Value keeps the literal given here
            // unless the option lookup below returns non-empty text.
            keyDT.Rows.Add("1", "TB_APPKEY", "AppKey", "<TB_APPKEY>");
            keyDT.Rows.Add("1", "TB_APP_SECRET", "AppSecret", "<TB_APP_SECRET>");
            keyDT.Rows.Add("2", "JD_APPKEY", "AppKey", "<JD_APPKEY>");
            keyDT.Rows.Add("2", "JD_APP_SECRET", "AppSecret", "<JD_APP_SECRET>");
            keyDT.Rows.Add("22", "JD_APPKEY", "AppKey", "<JD_APPKEY>");
            keyDT.Rows.Add("22", "JD_APP_SECRET", "AppSecret", "<JD_APP_SECRET>");
            keyDT.Rows.Add("14", "AL_APPKEY", "AppKey", "<AL_APPKEY>");
            keyDT.Rows.Add("14", "AL_APP_SECRET", "AppSecret", "<AL_APP_SECRET>");

            foreach (DataRow dr in keyDT.Select())
            {
                string optionsName = dr["KeyOptionsName"].ToString().Trim();
                string optionsValue = Generic.GetOptions(optionsName);
                // An empty or null option result leaves the literal Value in place; a non-empty
                // one is trimmed before it is stored.
                if (!string.IsNullOrEmpty(optionsValue))
                {
                    dr["Value"] = optionsValue.Trim();
                }
            }

            foreach (DataTable dtTable in dt)
            {
                if (dtTable.Columns.Contains(platFormIDName))
                {
                    foreach (DataRow dr in dtTable.Rows)
                    {
                        // A row with a null or empty platform value is skipped and keeps its own
                        // keys.
                        if (string.IsNullOrEmpty(ConvertService.ConvertToString(dr[platFormIDName])))
                        {
                            continue;
                        }
                        // The filter compares the trimmed platform value as text with ID. For "22"
                        // it matches two entries, so AppKey and AppSecret are both overwritten;
                        // for an ID with no entry, such as 43, drs is empty and the row is left as
                        // it is.
                        DataRow[] drs = keyDT.Select("ID='" + dr[platFormIDName].ToString().Trim() + "'");
                        if (drs.Length == 0) continue;
                        foreach (DataRow item in drs)
                        {
                            string keyColumnsName = item["KeyColumnsName"].ToString().Trim();
                            // Only columns the table actually has are written, so a table without
                            // AppSecret gets only AppKey replaced.
                            if (dtTable.Columns.Contains(keyColumnsName))
                            {
                                dr[keyColumnsName] = item["Value"];
                            }
                        }
                    }
                }
            }
        }

        #endregion
        #region 按条件查询 Find

        /// <summary>
        /// 按条件查询 Find
        /// </summary>
        public DataSet Find(DataSet dsFindCondition)
        {
            // FindHelper reads the condition DataSet and, for each registered field that has a
            // value, contributes an SQL fragment and a matching parameter. Fields with no operator
            // argument use FindHelper's own default comparison, while PlatformID and Status use
            // equality.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                FindHelper fh = new FindHelper(dsFindCondition);
                fh.AddCondition("KSCustomer_ID", "A.KSCustomer_ID", DbType.AnsiString);
                fh.AddCondition("SellerNo", "A.SellerNo", DbType.AnsiString);
                fh.AddCondition("AppKey", "A.AppKey", DbType.AnsiString);
                fh.AddCondition("AppSecret", "A.AppSecret", DbType.AnsiString);
                fh.AddCondition("SessionKey", "A.SessionKey", DbType.AnsiString);
                fh.AddCondition("PlatformID", "A.PlatformID", DbType.Int16, "=");
                fh.AddCondition("Customer_ID", "A.Customer_ID", DbType.AnsiString);
                fh.AddCondition("Warehouse_No", "A.Warehouse_No", DbType.AnsiString);
                fh.AddCondition("LogisticsID", "A.LogisticsID", DbType.AnsiString);
                // Status is compared through ISNULL, so a condition of 0 also matches customers
                // whose Status is null.
                fh.AddCondition("Status", "ISNULL(A.Status,0)", DbType.Int16, "=");
                
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    // Every row gets a Selected bit of 0, plus KS_Status, the same status-as-bit
                    // column SelectByID returns.
                    sb.AppendLine("SELECT CAST(0 AS BIT) AS Selected,A.*, B.Abbrev, C.Warehouse_Na, D.LogisticsName AS KS2_Logistics_Name, E.PlatformName");
                    //店铺启用禁用状态码表CAST(Status AS BIT)
                    //0正常启用，1暂停使用
                    sb.AppendLine(",CAST(ISNULL(A.Status,0) AS BIT) AS KS_Status");
                    sb.AppendLine(" FROM KS2_Customer A LEFT JOIN Customer B ON A.Customer_ID = B.Customer_ID");
                    sb.AppendLine("                    LEFT JOIN Warehouse C ON A.Warehouse_No = C.Warehouse_No");
                    sb.AppendLine("                    LEFT JOIN KS2_Logistics D ON A.LogisticsID = D.LogisticsID");
                    sb.AppendLine("                    LEFT JOIN KS2_Platform E ON A.PlatformID = E.ID");
                    // The fragment is appended straight after "WHERE 1 = 1"; the fixed true
                    // condition lets the fragment be empty or begin with its own connector.
                    sb.AppendLine(" WHERE 1 = 1" + fh.GetConditionSQL());
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        // Each FindParameter is bound with its own name, type and value, matching
                        // the placeholders inside the fragment.
                        foreach (FindParameter fp in fh.Parameters)
                        {
                            db.AddInParameter(cmd, fp.Name, fp.DbType, fp.Value);
                        }

                        DataSet dsQuery = db.ExecuteDataSet(cmd);
                        // Only the first table is renamed; the query returns a single result set.
                        dsQuery.Tables[0].TableName = "KS2_Customer";
                        return dsQuery;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(Find)", ex, sb.ToString());
                throw ex;
            }
        }

        #endregion
        #region 按条件查询 FindAccessControl

        /// <summary>
        /// 按条件查询 Find
        /// </summary>
        public DataSet FindAccessControl(DataSet dsFindCondition, string UserNo)
        {
            // Works like Find without the Status condition, and also limits rows to customers the
            // user may see; it returns neither the Selected nor the KS_Status column.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                FindHelper fh = new FindHelper(dsFindCondition);
                fh.AddCondition("KSCustomer_ID", "A.KSCustomer_ID", DbType.AnsiString);
                fh.AddCondition("SellerNo", "A.SellerNo", DbType.AnsiString);
                fh.AddCondition("AppKey", "A.AppKey", DbType.AnsiString);
                fh.AddCondition("AppSecret", "A.AppSecret", DbType.AnsiString);
                fh.AddCondition("SessionKey", "A.SessionKey", DbType.AnsiString);
                fh.AddCondition("PlatformID", "A.PlatformID", DbType.Int16, "=");
                fh.AddCondition("Customer_ID", "A.Customer_ID", DbType.AnsiString);
                fh.AddCondition("Warehouse_No", "A.Warehouse_No", DbType.AnsiString);
                fh.AddCondition("LogisticsID", "A.LogisticsID", DbType.AnsiString);

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // The allowed-customer table is built on this same conn before the query is
                    // built, because the query below reads it by name on the same connection.
                    String sqlSingleCustomerName = GetRightCustomer(UserNo, conn);

                    sb.Length = 0;

                    sb.AppendLine("SELECT A.*, B.Abbrev, C.Warehouse_Na, D.LogisticsName AS KS2_Logistics_Name, E.PlatformName");
                    sb.AppendLine(" FROM KS2_Customer A LEFT JOIN Customer B ON A.Customer_ID = B.Customer_ID");
                    sb.AppendLine("                    LEFT JOIN Warehouse C ON A.Warehouse_No = C.Warehouse_No");
                    sb.AppendLine("                    LEFT JOIN KS2_Logistics D ON A.LogisticsID = D.LogisticsID");
                    sb.AppendLine("                    LEFT JOIN KS2_Platform E ON A.PlatformID = E.ID");
                    sb.AppendLine(" WHERE 1 = 1" + fh.GetConditionSQL());
                    // The EXISTS tests B.Customer_ID, and B comes from a LEFT JOIN, so a channel
                    // customer whose Customer_ID has no Customer row has a null B.Customer_ID and
                    // is always excluded.
                    sb.AppendFormat(" AND EXISTS (SELECT 1 FROM {0} WHERE Customer_ID=B.Customer_ID)\n", sqlSingleCustomerName);

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        foreach (FindParameter fp in fh.Parameters)
                        {
                            db.AddInParameter(cmd, fp.Name, fp.DbType, fp.Value);
                        }

                        DataSet dsQuery = db.ExecuteDataSet(cmd);
                        dsQuery.Tables[0].TableName = "KS2_Customer";
                        return dsQuery;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(FindAccessControl)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Passing null selects the two-argument overload, which passes isStop as true, so every
        /// permitted customer on every platform is returned, stopped ones included.
        /// </summary>
        public DataSet GetRightCustomer(string UserNo)
        {
            return GetRightCustomerByPlatform(UserNo, null).Result;
        }

        public ResultDataSet GetRightCustomerByPlatform(string UserNo, int[] existsPlatformID, bool isStop)
        {
            // Lists the channel customers the user may see, optionally limited to some platforms
            // and with stopped customers optionally excluded, inside a ResultDataSet whose Result
            // holds one table named KS2_Customer.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            ResultDataSet Result = new ResultDataSet();
            try
            {
                string sPlatformID = string.Empty;
                if (existsPlatformID != null)
                {
                    // The IDs are joined as integers, for example {1, 20} becomes "1,20". A null
                    // or empty array leaves the string empty, and then no platform filter is
                    // added.
                    sPlatformID = string.Join(",", existsPlatformID);
                }

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string sqlSingleCustomerName = GetRightCustomer(UserNo, conn);

                    sb.Length = 0;               
                    sb.AppendLine("SELECT A.*,Cus.Customer_Na,Cus.Abbrev");
                    // StatusStr shows one label for Status 1 and the other label for 0 or null.
                    sb.AppendLine(",CASE WHEN  ISNULL(A.Status,0)=1 THEN '停用' ELSE '未停用' END AS StatusStr");
                    sb.AppendLine(" FROM KS2_Customer A ");
                    sb.AppendLine(" LEFT JOIN Customer Cus ON A.Customer_ID=Cus.Customer_ID");
                    sb.AppendFormat("WHERE EXISTS (SELECT 1 FROM {0} WHERE Customer_ID=A.Customer_ID)\n", sqlSingleCustomerName);
                    if (sPlatformID.Length > 0)
                    {
                        sb.AppendLine(" AND A.PlatformID IN(" + sPlatformID + ")");
                    }
                    // When isStop is false, rows with Status 1 are dropped; a null Status counts
                    // as 0 and is kept.
                    if (!isStop) //查询排除停用的
                    {
                        sb.AppendLine(" AND ISNULL(A.Status,0) <>1");
                    }
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        var result = db.ExecuteDataSet(cmd);
                        result.Tables[0].TableName = "KS2_Customer";
                        // Result gets a copy of the DataSet, with the renamed table, that is
                        // detached from the adapter-filled instance.
                        Result.Result = result.Copy();
                        return Result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetRightCustomer)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Convenience overload that keeps stopped customers, because it always passes isStop as
        /// true.
        /// </summary>
        public ResultDataSet GetRightCustomerByPlatform(string UserNo, int[] existsPlatformID)
        {
            return GetRightCustomerByPlatform(UserNo, existsPlatformID, true);
        }

        #endregion

        public string GetRightCustomer(string UserNo, DbConnection conn)
        {
            // Uses the caller's already open connection to create and fill a table of the
            // Customer_IDs the user may see, and returns that table's name. The table is created
            // on conn, so the caller has to read it with commands on the same connection.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                string tableName = DatabaseService.NewTempTableName();

                sb.Length = 0;
                // SELECT TOP 0 ... INTO creates the table with Customer_ID's column definition and
                // no rows, ready for the INSERT below.
                sb.AppendFormat("SELECT TOP 0 Customer_ID INTO {0}  FROM CUSTOMER \n", tableName);
                sb.AppendLine("DECLARE @CNT INT");
                sb.AppendLine("SET @CNT=0");
                // A RIGHTCUST row for the user whose CUSTOMER_ID is the literal marker grants
                // every customer. For example, a user with the marker row gets all CUSTOMER ids, a
                // user with two ordinary rows gets those two, and a user with no rows gets an
                // empty table, so callers' EXISTS filters return nothing.
                sb.AppendLine("SELECT @CNT=COUNT(*) FROM RIGHTCUST WHERE USERNO=@UserNo AND CUSTOMER_ID='全部'");
                sb.AppendLine("IF @CNT>0");
                sb.AppendLine("BEGIN");
                sb.AppendFormat("INSERT INTO {0}\n", tableName);
                sb.AppendLine("SELECT Customer_id FROM CUSTOMER");
                sb.AppendLine("END");
                sb.AppendLine("ELSE");
                sb.AppendLine("BEGIN");
                sb.AppendFormat("INSERT INTO {0} \n", tableName);
                sb.AppendLine("SELECT a.Customer_id FROM CUSTOMER A INNER JOIN RIGHTCUST B ON A.CUSTOMER_ID=B.CUSTOMER_ID");
                sb.AppendLine("WHERE B.USERNO=@UserNo");
                sb.AppendLine("END");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, UserNo);
                    cmd.ExecuteNonQuery();
                }
                // The name is returned only after the batch succeeded, so a caller never receives
                // a table that was not created.
                return tableName;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetRightCustomer-conn)", ex, sb.ToString());
                throw ex;
            }
        }

        public string GetLogisticsIDByID(string KSCustomer_ID)
        {
            // Returns the customer's LogisticsID as text. An unknown ID makes ExecuteScalar return
            // null and a null column returns DBNull; both give an empty string.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT LogisticsID");
                sb.AppendLine(" FROM KS2_Customer");
                sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                    object obj = db.ExecuteScalar(cmd);
                    if (obj == null || (obj == System.DBNull.Value))
                    {
                        return "";
                    }
                    else
                    {
                        return obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetLogisticsIDByID)", ex, sb.ToString());
                throw ex;
            }
        }

        public int GetEExpressTypeByID(string KSCustomer_ID)
        {
            // Returns EExpressType as an int, with 0 for an unknown customer or a null column, so
            // 0 cannot be told apart from "not set".
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT EExpressType");
                sb.AppendLine(" FROM KS2_Customer");
                sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                    object obj = db.ExecuteScalar(cmd);
                    if (obj == null || (obj == System.DBNull.Value))
                    {
                        return 0;
                    }
                    else
                    {
                        return DatabaseService.ConvertToInt(obj);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetEExpressTypeByID)", ex, sb.ToString());
                throw ex;
            }
        }


        public string GetCustomerIDByKSCustomerID(string KSCustomer_ID)
        {
            // Returns the channel customer's linked Customer_ID. The scalar, which may be null for
            // an unknown ID, is passed to ConvertService.ConvertToString.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            string CustomerID = string.Empty;

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("SELECT Customer_ID");
                    sb.AppendLine("FROM [KS2_Customer]");
                    sb.AppendLine("WHERE KSCustomer_ID=@KSCustomerID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomerID", DbType.AnsiString, KSCustomer_ID);
                        object ret = cmd.ExecuteScalar();
                        CustomerID = ConvertService.ConvertToString(ret);
                    }
                }
                return CustomerID;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetCustomerIDByKSCustomerID)", ex, sb.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// 根据店铺ID得到备货时间
        /// </summary>
        /// <param name="KSCustomer_ID">subuser</param>
        /// <returns>备货时间</returns>
        public int GetStockIntervalByKSCustomerID(string KSCustomer_ID)
        {
            // Returns StockInterval for the customer, or 0 when the customer is unknown or the
            // column is null.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            int stockInterval = 0;
            try
            {                
                sb.Length = 0;
                sb.AppendLine("SELECT a.StockInterval");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("WHERE A.KSCustomer_ID=@KSCustomer_ID");     
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);                   
                    object ret = db.ExecuteScalar(cmd);
                    if (ret == null || (ret == System.DBNull.Value))
                        return 0;         

                    stockInterval = ConvertService.ConvertToInt(ret);
                }
                return stockInterval;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetStockIntervalByKSCustomerID)", ex, sb.ToString());
                throw ex;
            }
        }

        public DataTable GetKSCustomerForUpload(DataSet dsKS2_Customer)
        {
            // Copies the caller's KS2_Customer table to the server, indexes it, and selects upload
            // fields for the listed customers that exist and have a KS2_Platform row; the INNER
            // JOIN drops customers whose PlatformID matches no platform.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                string tmpCustomer = DatabaseService.DataTableToSqlTmpTable(db, conn, dsKS2_Customer.Tables["KS2_Customer"]);
                // CreateClusteredIndex shares sb and clears it itself; sb is cleared again below
                // before the query text is built. Failures while copying or indexing happen before
                // the try, so this method does not log them.
                CreateClusteredIndex(db, conn, sb, tmpCustomer, "KSCustomer_ID");

                try
                {
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.KSCustomer_ID AS isvShopNo");
                    sb.AppendLine("    , B.JDPlatformNo AS spSourceNo");
                    sb.AppendLine("    , '' AS deptNo");
                    sb.AppendLine("    , '' AS spShopNo");
                    // Several output columns reuse the same source: SellerNo becomes shopName, and
                    // the send person, mobile and address fill both the main and the after-sale
                    // contact fields. Fields with no source are fixed empty strings.
                    sb.AppendLine("    , A.SellerNo AS shopName");
                    sb.AppendLine("    , A.SendPerson AS contacts");
                    sb.AppendLine("    , A.SendMobile AS phone");
                    sb.AppendLine("    , A.SendAddress AS [address]");
                    sb.AppendLine("    , '' AS email");
                    sb.AppendLine("    , '' AS fax");
                    sb.AppendLine("    , A.SendPerson AS afterSaleContacts");
                    sb.AppendLine("    , A.SendMobile AS afterSalePhone");
                    sb.AppendLine("    , A.SendAddress AS afterSaleAddress");
                    sb.AppendLine("    , '' AS bdOwnerNo");
                    sb.AppendLine("    , A.JDCustomerNo AS shopNo");
                    sb.AppendLine(" FROM KS2_Customer A ");
                    sb.AppendLine(" INNER JOIN KS2_Platform B ON A.PlatformID = B.ID");
                    sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tmpCustomer + "] CA WHERE A.KSCustomer_ID = CA.KSCustomer_ID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = "KS2_Customer";
                        // The returned table is still attached to the DataSet ds.
                        return ds.Tables["KS2_Customer"];
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.SaveLog("KS2_Customer(GetKSCustomerForUpload)", ex, sb.ToString());
                    throw ex;
                }
            }
        }

        public int SaveJDCustomerNo(string KSCustomer_ID, string JDCustomerNo)
        {
            // Writes JDCustomerNo only when the stored value is null or empty, and returns the row
            // count. Zero rows is treated as an error, so a caller either gets a positive count or
            // an exception.
            int result = 0;
            DbTransaction tran;

            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // The transaction starts before the try; the connection's using block closes the
                // connection whether or not Commit is reached.
                tran = conn.BeginTransaction();
                try
                {
                    sb.Length = 0;
                    sb.AppendLine("UPDATE KS2_Customer");
                    sb.AppendLine(" SET JDCustomerNo = @JDCustomerNo");
                    sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                    // Because of this condition the number is write-once: a customer that already
                    // has a non-empty JDCustomerNo also updates zero rows.
                    sb.AppendLine(" AND ISNULL(JDCustomerNo, '') = ''");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        db.AddInParameter(cmd, "JDCustomerNo", DbType.AnsiString, JDCustomerNo);
                        result = cmd.ExecuteNonQuery();
                    }

                    // Zero rows means either an unknown KSCustomer_ID or a number that was already
                    // set. Both raise the same exception, whose text speaks of a missing record,
                    // and the commit below is skipped.
                    if (result == 0)
                    {
                        throw new Exception(string.Format("未找到KSCustomer_ID = '{0}'的记录，JDCustomerNo：{1}未保存。", KSCustomer_ID, JDCustomerNo));
                    }

                    tran.Commit();                        
                }
                catch (Exception ex)
                {
                    // The log entry puts the ID and the number in front of the SQL text, so both
                    // are kept even though the exception message already has them.
                    Log.Instance.SaveLog("KS2_Customer(SaveJDCustomerNo)", ex, string.Format("更新失败KSCustomer_ID = '{0}'，JDCustomerNo：{1}未保存。", KSCustomer_ID, JDCustomerNo) + sb.ToString());
                    throw ex;
                }
            }

            return result;
        }
        
        /// <summary>
        /// Adds a clustered index named IX_ followed by the table name on one column. It runs on
        /// conn with no transaction, so callers use it before they begin one.
        /// </summary>
        private void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string columnName)
        {
            sb.Length = 0;
            sb.AppendLine(string.Format("CREATE CLUSTERED INDEX IX_{0} ON [{0}]({1})", tableName, columnName));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 获取指定平台多有的KSCustomerID
        /// </summary>
        /// <param name="platformID">平台</param>
        /// <returns>ksCustomerID值全集</returns>
        public List<string> GetKSCustomer_ID(int platformID)
        {
            // Lists every KSCustomer_ID on the platform, with an empty list when there are none; a
            // null ID becomes an empty string through ToString.
            List<string> localList = new List<string>();
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT A.KSCustomer_ID");
                sb.AppendLine("  FROM KS2_Customer A");
                sb.AppendLine(" WHERE A.PlatformID = @PlatformID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "PlatformID", DbType.Int32, platformID);

                    DataTable dtCustomer = db.ExecuteDataSet(cmd).Tables[0];
                    foreach (DataRow dr in dtCustomer.Rows)
                    {
                        localList.Add(dr["KSCustomer_ID"].ToString());
                    }
                }
                return localList;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer.GetKSCustomer_ID", ex, sb.ToString());
                // A bare throw keeps the original stack trace of the caught exception.
                throw;
            }
        }

        /// <summary>
        /// 取得JD快捷发货商家信息
        /// </summary>
        public string GetWaybillBranchCodeSessionKey(string KSCustomer_ID, ref string realUserId)
        {
            // Like GetWaybillSessionKey but with no option check and no fallback: only the given
            // customer, and only when it is on PlatformID 1. Otherwise it returns an empty string
            // and leaves realUserId unchanged.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT A.SessionKey,A.RealUserId");
                sb.AppendLine("FROM KS2_Customer A");
                sb.AppendLine("WHERE A.PlatformID = 1 AND A.KSCustomer_ID = @KSCustomer_ID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                    DataTable dtApi = db.ExecuteDataSet(cmd).Tables[0];
                    if (dtApi.Rows.Count > 0)
                    {
                        realUserId = dtApi.Rows[0]["realUserId"].ToString().Trim();
                        return dtApi.Rows[0]["SessionKey"].ToString().Trim();
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetApiInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 根据ksCustomerId查询出仓库编码
        /// </summary>
        /// <param name="KSCustomer_ID">ksCustomer_Id</param>
        public string GetWareHouseIdForKsCustomerID(string KSCustomer_ID)
        {
            // Returns the customer's Warehouse_No, with an empty string for an unknown customer;
            // how a null column is turned into text is left to ConvertService.ConvertToString.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("Select WareHouse_No");
                sb.AppendLine(" from KS2_Customer");
                sb.AppendLine(" where KSCustomer_ID=@KSCustomer_ID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                    DataTable dtApi = db.ExecuteDataSet(cmd).Tables[0];
                    if (dtApi.Rows.Count > 0)
                    {
                        return ConvertService.ConvertToString(dtApi.Rows[0]["WareHouse_No"]);
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetWareHouseIdForKsCustomerID)", ex, sb.ToString());
                throw ex;
            }
        }

        #region 电商渠道维护 GetPlatform
        /// <summary>
        /// 取得平台资料
        /// </summary>
        public ResultDataSet GetPlatform(int[] existsPlatformID)
        {
            // Returns KS2_Platform rows, optionally limited to the given IDs, wrapped in a
            // ResultDataSet with the table named KS2_Platform. A null or empty array returns every
            // platform.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            ResultDataSet Result = new ResultDataSet();
            try
            {
                string sPlatformID = string.Empty;
                if (existsPlatformID != null)
                {
                    sPlatformID = string.Join(",", existsPlatformID);
                }

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;

                    // A null DisplayIndex becomes 32767, the largest smallint value, so such rows
                    // carry the highest index.
                    sb.AppendLine("SELECT ID,PlatformName,OrderChannelsType,JDPlatformNo,ApiUrl,ISNULL(DisplayIndex,32767) DisplayIndex");
                    sb.AppendLine(" FROM KS2_Platform A ");
                    if (sPlatformID.Length > 0)
                    {
                        sb.AppendLine(" WHERE ID IN(" + sPlatformID + ")");
                    }
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        var result = db.ExecuteDataSet(cmd);
                        result.Tables[0].TableName = "KS2_Platform";
                        Result.Result= result.Copy();
                        return Result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetPlatform)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        public List<KSCustomerEx> GetKS2CustomerHasSameOnlineGoods(string ksCustomer_ID, DataTable dtBarcode)        // 查询
        {
            // Finds the channel customers that share at least one online-goods Barcode with the
            // given customer, optionally limited to the barcodes in dtBarcode, and returns only
            // those with KS2_IsAutoDownLoad switched on, as KSCustomerEx objects ordered by
            // platform and ID.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            List<KSCustomerEx> ls = new List<KSCustomerEx>();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tBarcode = string.Empty;
                    // A null dtBarcode means no barcode limit. Otherwise the barcodes go into a
                    // server-side table that gets a clustered index on Barcode before it is
                    // joined.
                    if (dtBarcode != null)
                    {
                        tBarcode = DatabaseService.DataTableToSqlTmpTable(db, conn, dtBarcode);
                        sb.Length = 0;
                        sb.AppendLine("CREATE CLUSTERED INDEX IX_" + tBarcode + " ON [" + tBarcode + "](Barcode)");      // 编码加索引                        
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    //find
                    sb.Length = 0;
                    // #TA gets each distinct customer owning a barcode the given customer also
                    // owns, including the given customer itself. For example, K with {a,b}, M with
                    // {b,c} and N with {c} give {K, M}; with dtBarcode {a} only K remains.
                    sb.AppendLine("SELECT DISTINCT A.KSCustomer_ID");
                    // #TA is created and read in the same batch on the same command, so the second
                    // SELECT can see it.
                    sb.AppendLine(" INTO #TA");
                    sb.AppendLine(" FROM KS2_OnlineGoods A WITH(NOLOCK)");
                    sb.AppendLine(" WHERE EXISTS(SELECT 1 ");
                    sb.AppendLine("               FROM KS2_OnlineGoods CA WITH(NOLOCK)");
                    sb.AppendLine("               WHERE CA.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("               AND A.Barcode = CA.Barcode) ");
                    if (tBarcode.Length > 0)
                    {
                        sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tBarcode + "] CA WHERE A.Barcode = CA.Barcode)");
                    }
                    sb.AppendLine("SELECT A.KSCustomer_ID");
                    sb.AppendLine("    , A.PlatformID");
                    sb.AppendLine("    , A.SellerNo");
                    sb.AppendLine("    , A.AppKey");
                    sb.AppendLine("    , A.AppSecret");
                    sb.AppendLine("    , A.SessionKey");
                    sb.AppendLine("    , A.LogisticsID");
                    sb.AppendLine("    , A.StockBeginTime");
                    sb.AppendLine("    , A.StockInterval");
                    sb.AppendLine("    , A.OrderBeginTime");
                    sb.AppendLine("    , A.OrderInterval");
                    sb.AppendLine("    , A.GoodsBeginTime");
                    sb.AppendLine("    , A.GoodsInterval");
                    // IsContainDeliveryCustomer opens its own connection to check the schema. When
                    // both columns exist, a StockIDPriority starting with '2' or '3' blanks
                    // Warehouse_No and returns DelCustomer_ID, and any other first character does
                    // the reverse; for example "21" gives an empty Warehouse_No and the stored
                    // DelCustomer_ID.
                    if (IsContainDeliveryCustomer())
                    {
                        sb.AppendLine("    , CASE WHEN SUBSTRING(A.StockIDPriority, 1, 1) IN('2', '3') THEN '' ELSE A.Warehouse_No END Warehouse_No");
                        sb.AppendLine("    , CASE WHEN SUBSTRING(A.StockIDPriority, 1, 1) IN('2', '3') THEN A.DelCustomer_ID ELSE '' END DelCustomer_ID");
                    }
                    else
                    {
                        sb.AppendLine("    , A.Warehouse_No");
                    }
                    sb.AppendLine("    , A.MarketID");
                    sb.AppendLine("    , ISNULL(A.DeliveryType ,'') AS DeliveryType");
                    // Each option column is a correlated subquery on one key; the two time options
                    // are converted to DATETIME, and a customer with no such option gets null.
                    sb.AppendLine("    , (SELECT TOP(1) CONVERT(DATETIME, CA.Data) AS LastAutoOrderTime");
                    sb.AppendLine("        FROM KS2_Options CA WITH(NOLOCK)");
                    sb.AppendLine("        WHERE CA.KSCustomer_ID = A.KSCustomer_ID ");
                    sb.AppendLine("        AND CA.[Key] = 'LastAutoOrderTime') LastAutoOrderTime");
                    sb.AppendLine("    , (SELECT TOP(1) CONVERT(DATETIME, CA.Data) AS LastAutoStockTime");
                    sb.AppendLine("        FROM KS2_Options CA WITH(NOLOCK)");
                    sb.AppendLine("        WHERE CA.KSCustomer_ID = A.KSCustomer_ID ");
                    sb.AppendLine("        AND CA.[Key] = 'LastAutoStockTime') LastAutoStockTime");
                    sb.AppendLine("    , (SELECT TOP(1) CA.Data");
                    sb.AppendLine("        FROM KS2_Options CA WITH(NOLOCK)");
                    sb.AppendLine("        WHERE CA.KSCustomer_ID = A.KSCustomer_ID ");
                    sb.AppendLine("        AND CA.[Key] = 'KS2_IsFenXiao') IsFenXiao");
                    sb.AppendLine("    , (SELECT TOP(1) CA.Data");
                    sb.AppendLine("        FROM KS2_Options CA WITH(NOLOCK)");
                    sb.AppendLine("        WHERE CA.KSCustomer_ID = A.KSCustomer_ID ");
                    sb.AppendLine("        AND CA.[Key] = 'KS2_MatchByGoodsNo') MatchByGoodsNo");
                    sb.AppendLine("    ,A.EExpressType");
                    sb.AppendLine("    ,A.RealUserId");
                    sb.AppendLine("    ,plat.PlatformCode");
                    sb.AppendLine("    ,plat.IsCentral");
                    sb.AppendLine(" FROM KS2_Customer A");
                    sb.AppendLine(" LEFT JOIN KS2_Platform plat ON A.PlatformID=plat.ID");
                    sb.AppendLine(" WHERE EXISTS(SELECT 1");
                    sb.AppendLine("               FROM #TA CA");
                    sb.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    sb.AppendLine("             )");
                    // Only customers whose KS2_IsAutoDownLoad option Data is TRUE in any case or
                    // '1' are returned, even if they share barcodes.
                    sb.AppendLine(" AND EXISTS(SELECT 1");
                    sb.AppendLine("               FROM KS2_Options CA");
                    sb.AppendLine("               WHERE CA.KSCustomer_ID = A.KSCustomer_ID");
                    sb.AppendLine("               AND CA.[Key] = 'KS2_IsAutoDownLoad'");
                    sb.AppendLine("               AND (UPPER(CA.[Data]) = 'TRUE' OR CA.Data='1')");
                    sb.AppendLine("             )");
                    sb.AppendLine(" ORDER BY A.PlatformID, A.KSCustomer_ID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        // Each row is handed to the KSCustomerEx constructor, so the column
                        // aliases above are the names it receives; renaming one changes what the
                        // object can read.
                        using (IDataReader dr = db.ExecuteReader(cmd))
                        {
                            while (dr.Read())
                            {
                                ls.Add(new KSCustomerEx(dr));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer.GetKS2CustomerHasSameOnlineGoods(string ksCustomer_ID)", ex, sb.ToString());
                throw ex;
            }
            // When nothing matches, the list is returned empty rather than null.
            return ls;
        }

        /// <summary>
        /// 判断KS2_Customer 物理表是否有StockIDPriority与DelCustomer_ID两个字段(库存优先级)
        /// </summary>
        private bool IsContainDeliveryCustomer()
        {
            // Reports whether KS2_Customer has both StockIDPriority and DelCustomer_ID. COL_LENGTH
            // is null for a column that does not exist, so a table with only one of the two gives
            // false.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("IF (COL_LENGTH('KS2_Customer','StockIDPriority') IS NOT NULL AND COL_LENGTH('KS2_Customer','DelCustomer_ID') IS NOT NULL)");
                    sb.AppendLine("  SELECT 1 AS ID");
                    sb.AppendLine("ELSE");
                    sb.AppendLine("  SELECT 0 AS ID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // The batch always returns one value, 1 or 0, so the conversion always has
                        // a number to work on.
                        return Convert.ToInt32(db.ExecuteScalar(cmd)) == 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer.IsContainDeliveryCustomer", ex, sb.ToString());
                throw;
            }
        }

        public DataTable GetCooperationNo(string ksCustomerID)          // 查询
        {
            // Returns every KS2_JITCooperationNo row of the customer, the same rows SelectByID
            // returns as its third table.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("SELECT * FROM KS2_JITCooperationNo A");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine("   AND A.KSCustomer_ID=@KSCustomer_ID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer.GetCooperationNo", ex, sb.ToString());
                throw ex;
            }
        }

        public DataTable GetAllYouZanByCentralKSCustomer()          // 查询
        {
            // Lists distinct non-empty KSCustomer_IDs on PlatformID 20 whose KS2_YouZanUseMode
            // option is '1' or TRUE in any case; DISTINCT collapses customers that have more than
            // one such option row.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("SELECT DISTINCT A.KSCustomer_ID FROM KS2_Customer A");
                    sb.AppendLine("INNER JOIN KS2_Options B ON A.KSCustomer_ID=B.KSCustomer_ID AND B.[Key]='KS2_YouZanUseMode'");
                    sb.AppendLine(" WHERE ISNULL(A.KSCustomer_ID,'')<>'' AND A.PlatformID=20 AND (ISNULL(B.Data,0)='1' OR upper(ISNULL(B.Data,'FALSE'))='TRUE')");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer.GetAllYouZanByCentralKSCustomer", ex, sb.ToString());
                throw ex;
            }
        }


        public DataTable CreateOnlineStoresTB()   //供渠道查询
        {
            // TOP 0 returns the column schema of KS2_StoreInfo with no rows, giving the caller an
            // empty table to fill for SaveOnlineStores.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT TOP 0 * FROM KS2_StoreInfo");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    DataSet dsQuery = DatabaseService.ExecuteDataSetWithKey(cmd);
                    dsQuery.Tables[0].TableName = "KS2_StoreInfo";
                    return dsQuery.Tables[0];
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(CreateOnlineStoresTB)", ex, sb.ToString());
                throw ex;
            }
        }

        public bool SaveOnlineStores(string ksCustomer_ID, DataTable dtOnlineGoods, bool isAll)
        {
            // Writes store rows from a DataTable in one transaction. With isAll, every store of
            // each customer in the table is replaced; without it, the stores of ksCustomer_ID are
            // synced to the table and stock ranges of stores that disappear are removed.
            Database db = DatabaseService.NewDatabase();
            DbTransaction tran = null;
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // The table is copied before BeginTransaction, so the copy is not part of the
                    // transaction.
                    string tmpOnline = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineGoods);

                    tran = conn.BeginTransaction();
                    sb.Length = 0;
                    if (isAll)
                    {
                        // The isAll branch deletes the stores of every KSCustomer_ID found in the
                        // incoming table and ignores the parameter. It reinserts DISTINCT rows
                        // without StoreNo, StoreStatus or IsHeadStore.
                        sb.AppendLine("DELETE [KS2_StoreInfo]");
                        sb.AppendLine("WHERE 2=2");
                        sb.AppendLine(" AND KSCustomer_ID IN (SELECT DISTINCT KSCustomer_ID FROM [" + tmpOnline + "] )");
                        sb.AppendLine("INSERT INTO [KS2_StoreInfo](KSCustomer_ID, StoreID, StoreName, Province, City, Region ");
                        sb.AppendLine("                            , Address, Mobile, IsPickUpStation");
                        sb.AppendLine("                            )");
                        sb.AppendLine("SELECT DISTINCT KSCustomer_ID, StoreID, StoreName, Province, City, Region ");
                        sb.AppendLine("                            , Address, Mobile, IsPickUpStation");
                        sb.AppendLine("FROM " + tmpOnline);
                    }
                    else
                    {
                        sb.AppendLine();
                        // Sync order: delete the customer's stores not in the table, update
                        // matching ones, insert new ones, then delete stock ranges whose store is
                        // gone. For example, stored {S1,S2} with incoming {S2,S3} deletes S1 and
                        // its ranges, updates S2 and inserts S3.
                        sb.AppendLine("DELETE A FROM [KS2_StoreInfo] A");
                        sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");
                        sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM [" + tmpOnline + "] B");
                        sb.AppendLine("WHERE A.KSCustomer_ID = B.KSCustomer_ID AND A.StoreID = B.StoreID )");
                        sb.AppendLine();

                        sb.AppendLine("UPDATE A SET A.StoreName = B.StoreName, A.StoreNo = B.StoreNo, A.Province = B.Province, A.City = B.City, A.Region = B.Region, A.Address = B.Address, A.Mobile = B.Mobile, A.IsPickUpStation = B.IsPickUpStation, A.StoreStatus = B.StoreStatus, A.IsHeadStore = B.IsHeadStore");
                        sb.AppendLine("FROM KS2_StoreInfo A");
                        sb.AppendLine("INNER JOIN [" + tmpOnline + "] B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.StoreID = B.StoreID");
                        sb.AppendLine();
                        sb.AppendLine("INSERT INTO [KS2_StoreInfo](KSCustomer_ID, StoreID, StoreName, StoreNo, Province, City, Region ");
                        sb.AppendLine("                            , Address, Mobile, IsPickUpStation, StoreStatus, IsHeadStore");
                        sb.AppendLine("                            )");
                        sb.AppendLine("SELECT DISTINCT KSCustomer_ID, StoreID, StoreName, StoreNo, Province, City, Region ");
                        sb.AppendLine("                            , Address, Mobile, IsPickUpStation, StoreStatus, IsHeadStore");
                        sb.AppendLine("FROM " + tmpOnline + " A");
                        sb.AppendLine("WHERE 1 = 1");
                        // The insert's NOT EXISTS is checked after the UPDATE, so only StoreIDs
                        // still absent from KS2_StoreInfo are added.
                        sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_StoreInfo B");
                        sb.AppendLine("WHERE A.KSCustomer_ID = B.KSCustomer_ID AND A.StoreID = B.StoreID )");
                        sb.AppendLine();
                        // Range cleanup runs last, against the store set left by the delete and
                        // insert above.
                        sb.AppendLine("DELETE A FROM [KS2_StoreStockRange] A");
                        sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");
                        sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_StoreInfo B");
                        sb.AppendLine("WHERE A.KSCustomer_ID = B.KSCustomer_ID AND A.StoreID = B.StoreID )");
                    }
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.ExecuteNonQuery(cmd);
                        // The commit comes before the server-side table is dropped, and the drop
                        // runs on the same connection outside the transaction.
                        tran.Commit();
                        DatabaseService.DropTable(conn, tmpOnline);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveOnlineStores)", ex, sb.ToString());
                throw ex;
            }
        }

        public DataTable CreateOnlinePickUpStationTB()   //供渠道查询
        {
            // Returns the empty column schema of KS2_PickUpStationSetting for a caller to fill.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT TOP 0 * FROM KS2_PickUpStationSetting");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    DataSet dsQuery = DatabaseService.ExecuteDataSetWithKey(cmd);
                    dsQuery.Tables[0].TableName = "KS2_PickUpStationSetting";
                    return dsQuery.Tables[0];
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(CreateOnlinePickUpStationTB)", ex, sb.ToString());
                throw ex;
            }
        }

        public DataTable CheckStoreChannelNo(DataTable dtCust)         // 检查电商客户对应的渠道是否存在
        {
            // Returns the incoming rows whose StoreNo matches no Customer_id and that are not head
            // stores. For example, a non-head row with StoreNo "X" and no customer X is returned,
            // while a head-store row or a row whose StoreNo exists is not.
            DbCommand cmd;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tCust = DatabaseService.DataTableToSqlTmpTable(db, conn, dtCust);

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.* ");
                    sb.AppendLine(" FROM [" + tCust + "] A");
                    sb.AppendLine(" LEFT JOIN Customer B ON A.StoreNo = B.Customer_id");
                    // A null StoreNo matches no customer, so a non-head row with no StoreNo is
                    // also returned; a null IsHeadStore counts as 0.
                    sb.AppendLine("WHERE ISNULL(B.Customer_id, '') = '' AND ISNULL(IsHeadStore, 0) = 0");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(CheckStoreChannelNo)", ex, sb.ToString());
                throw ex;
            }
        }

        public bool SaveOnlineStoreAndPickUpStation(string ksCustomer_ID, DataSet dsInfo)
        {

            // Syncs stores, stock ranges and pick-up stations for one customer in a single batch
            // inside one transaction, and then drops the three server-side tables.
            Database db = DatabaseService.NewDatabase();
            DbTransaction tran = null;
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // All three named tables have to be present in dsInfo; they are copied before
                    // the transaction begins.
                    string tmpOnline = DatabaseService.DataTableToSqlTmpTable(db, conn, dsInfo.Tables["KS2_StoreInfo"]);
                    string tmpRange = DatabaseService.DataTableToSqlTmpTable(db, conn, dsInfo.Tables["KS2_StoreStockRange"]);
                    string tmpPickUp = DatabaseService.DataTableToSqlTmpTable(db, conn, dsInfo.Tables["KS2_PickUpStationSetting"]);

                    tran = conn.BeginTransaction();
                    sb.Length = 0;

                    sb.AppendLine();
                    sb.AppendLine("DELETE A FROM [KS2_StoreInfo] A");
                    sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM [" + tmpOnline + "] B");
                    sb.AppendLine("WHERE A.KSCustomer_ID = B.KSCustomer_ID AND A.StoreID = B.StoreID )");
                    sb.AppendLine();

                    sb.AppendLine("UPDATE A SET A.StoreName = B.StoreName, A.StoreNo = B.StoreNo, A.Province = B.Province, A.City = B.City, A.Region = B.Region, A.Address = B.Address, A.Mobile = B.Mobile, A.IsPickUpStation = B.IsPickUpStation, A.StoreStatus = B.StoreStatus, A.IsHeadStore = B.IsHeadStore");
                    sb.AppendLine("FROM KS2_StoreInfo A");
                    sb.AppendLine("INNER JOIN [" + tmpOnline + "] B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.StoreID = B.StoreID");
                    sb.AppendLine();
                    sb.AppendLine("INSERT INTO [KS2_StoreInfo](KSCustomer_ID, StoreID, StoreName, StoreNo, Province, City, Region ");
                    sb.AppendLine("                            , Address, Mobile, IsPickUpStation, StoreStatus, IsHeadStore");
                    sb.AppendLine("                            )");
                    sb.AppendLine("SELECT DISTINCT KSCustomer_ID, StoreID, StoreName, StoreNo, Province, City, Region ");
                    sb.AppendLine("                            , Address, Mobile, IsPickUpStation, StoreStatus, IsHeadStore");
                    sb.AppendLine("FROM " + tmpOnline + " A");
                    sb.AppendLine("WHERE 1 = 1");
                    sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_StoreInfo B");
                    sb.AppendLine("WHERE A.KSCustomer_ID = B.KSCustomer_ID AND A.StoreID = B.StoreID )");
                    sb.AppendLine();
                    sb.AppendLine("DELETE A FROM [KS2_StoreStockRange] A");
                    sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_StoreInfo B");
                    sb.AppendLine("WHERE A.KSCustomer_ID = B.KSCustomer_ID AND A.StoreID = B.StoreID )");

                    //非门店账号更新
                    sb.AppendLine();
                    // Ranges whose store is not a head store, or has no KS2_StoreInfo row, lose
                    // their binding. The store join matches on StoreID only.
                    sb.AppendLine("UPDATE A SET A.IsBind = 0 FROM [KS2_StoreStockRange] A");
                    sb.AppendLine("LEFT JOIN [KS2_StoreInfo] B ON A.StoreID = B.StoreID");
                    sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID AND ISNULL(B.IsHeadStore,0) = 0");

                    //门店账号更新
                    sb.AppendLine();
                    // After the reset, IsBind is set again only for existing Type 1 ranges that
                    // match an incoming row whose IsBind is 1 on customer, store, type and
                    // StockID.
                    sb.AppendLine("UPDATE A SET A.IsBind = B.IsBind FROM [KS2_StoreStockRange] A");
                    sb.AppendLine("INNER JOIN [" + tmpRange + "] B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.StoreID = B.StoreID AND A.[Type] = B.[Type] AND A.StockID = B.StockID AND A.[Type] = 1 AND B.IsBind = 1");

                    sb.AppendLine();
                    // An incoming range is skipped only when a bound Type 1 row with the same keys
                    // already exists; every other incoming row is inserted.
                    sb.AppendLine("INSERT INTO [KS2_StoreStockRange](KSCustomer_ID, StoreID, [Type], StockID, Scale, IsBind, IsPriorityDelivery ");
                    sb.AppendLine("                            )");
                    sb.AppendLine("SELECT DISTINCT KSCustomer_ID, StoreID, [Type], StockID, Scale, IsBind, IsPriorityDelivery ");
                    sb.AppendLine("FROM " + tmpRange + " A");
                    sb.AppendLine("WHERE 1 = 1");
                    sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_StoreStockRange B");
                    sb.AppendLine("WHERE A.KSCustomer_ID = B.KSCustomer_ID AND A.StoreID = B.StoreID AND A.[Type] = B.[Type] AND A.StockID = B.StockID AND A.[Type] = 1 AND B.IsBind = 1 )");

                    sb.AppendLine();
                    // Pick-up stations are fully replaced. The DELETE uses the parameter, but the
                    // INSERT keeps each incoming row's own KSCustomer_ID.
                    sb.AppendLine("DELETE KS2_PickUpStationSetting");
                    sb.AppendLine(" WHERE KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine();
                    sb.AppendLine("INSERT INTO KS2_PickUpStationSetting (KSCustomer_ID, PickUpStationName, Customer_ID");
                    sb.AppendLine(" , StoreID, StoreName, PickUpStationID, Province, City, Region, Address, Mobile, PickUpStationStatus");
                    sb.AppendLine(" )");
                    sb.AppendLine(" SELECT KSCustomer_ID, PickUpStationName, Customer_ID");
                    sb.AppendLine(" , StoreID, StoreName, PickUpStationID, Province, City, Region, Address, Mobile, PickUpStationStatus");
                    sb.AppendLine(" FROM [" + tmpPickUp + "]");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.ExecuteNonQuery(cmd);
                        // The commit comes before the three drops, and the drops run outside the
                        // transaction on the same connection.
                        tran.Commit();
                        DatabaseService.DropTable(conn, tmpOnline);
                        DatabaseService.DropTable(conn, tmpRange);
                        DatabaseService.DropTable(conn, tmpPickUp);

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineGoods(SaveOnlineStores)", ex, sb.ToString());
                throw ex;
            }
        }

        //运输仓和仓库配置信息
        public DataSet SelectChainWarehouseByKSCustomerID(string ksCustomer_ID)
        {
            // Returns the customer's chain warehouses as ChainWarehouse and its UnitType 1 and 2
            // configs as WarehouseConfig, the two names Save checks for.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.WarehouseID ,A.KSCustomer_ID,A.WarehouseNo ,A.WarehouseName, A.Type");
                    sb.AppendLine(" , CASE B.PlatformID");
                    // The Wtype label depends on both the customer's PlatformID and the warehouse
                    // Type: PlatformID 37 has its own four labels, and Type 3 on other platforms
                    // is labelled only for PlatformID 18 or 20.
                    sb.AppendLine("     WHEN 37 THEN CASE A.Type WHEN 1 THEN '总部仓' WHEN 2 THEN '区域仓' WHEN 3 THEN '前置仓' WHEN 4 THEN '店仓' ELSE '' END");
                    sb.AppendLine("     ELSE CASE A.Type WHEN 1 THEN '商家仓' WHEN 2 THEN '门店仓' WHEN 3 THEN (CASE B.PlatformID WHEN 18 THEN '外部仓' WHEN 20 THEN '独立仓' ELSE '' END) ELSE '' END END Wtype");
                    sb.AppendLine(",A.Longitude ,A.Latitude ,A.Province ");
                    sb.AppendLine(",A.City ,A.Area ,A.Address ,A.Tel ");
                    // Status 1 becomes the enabled label and every other value the disabled one;
                    // Save maps the enabled label back to 1 and anything else to 2.
                    sb.AppendLine(",CASE  A.Status WHEN 1 THEN '启用' else '停用' end Status");
                    sb.AppendLine(",A.MaxStock,A.DeductionInventory ");
                    sb.AppendLine(" FROM [KS2_RetailChainWarehouse] A");
                    sb.AppendLine("INNER JOIN KS2_Customer B on A.KSCustomer_ID=b.KSCustomer_ID");
                    sb.AppendLine("WHERE A.KSCustomer_ID =@KSCustomerID");
                    sb.AppendLine("SELECT * FROM (");
                    sb.AppendLine(" select A.MainID,'仓库' Utype,A.ID ,b.Warehouse_Na Name,A.Scale , A.IsPriorityDelivery  ");
                    sb.AppendLine("     from KS2_WarehouseShopConfig A");
                    sb.AppendLine("     INNER JOIN Warehouse B ON A.ID=b.Warehouse_No");
                    sb.AppendLine("     where A.KSCustomer_ID=@KSCustomerID AND A.UnitType=2");
                    // UNION rather than UNION ALL removes rows that are identical in every column.
                    sb.AppendLine(" UNION"); 
                    sb.AppendLine(" select A.MainID,'店铺' Utype,A.ID ,B.Customer_Na Name,A.Scale , A.IsPriorityDelivery  ");
                    sb.AppendLine("     from KS2_WarehouseShopConfig A ");
                    sb.AppendLine("     INNER JOIN Customer B ON A.ID=b.Customer_ID");
                    sb.AppendLine("     where A.KSCustomer_ID=@KSCustomerID AND A.UnitType=1");
                    // Ordering by MainID and then Utype groups each warehouse's config rows
                    // together.
                    sb.AppendLine(") A ORDER BY MainID ,Utype");
                    
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomerID", DbType.AnsiString, ksCustomer_ID);
                        DataSet ds = db.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = "ChainWarehouse";
                        ds.Tables[1].TableName = "WarehouseConfig";
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(SelectChainWarehouseByKSCustomerID)", ex, sb.ToString());
                throw ex;
            }
        }

        public DataSet SelectChainShopByKSCustomerID(string ksCustomer_ID)
        {
            // Returns the customer's chain shops as ChainShop and its UnitType 3 warehouse configs
            // as ShopConfig, the names Save uses for its update-only and config paths.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    sb.AppendLine("select A.ShopNo ,A.ShopName ,A.ShopPattern ,A.[Role] ");
                    sb.AppendLine(",A.ParentShopNo ,A.ParentShopName ,");
                    sb.AppendLine("A.VIPCustomer_ID, CT.Abbrev AS VIPCustomer_Abbrev, ");
                    sb.AppendLine("A.Customer_ID ,A.Warehouse_No ,A.province ,A.city ,A.district ,");
                    sb.AppendLine("A.address ,A.tele ,A.isSelfFetch,A.KSCustomer_ID ");
                    sb.AppendLine(" from KS2_RetailChainShop A");
                    sb.AppendLine(" LEFT JOIN Customer CT ON A.VIPCustomer_ID=CT.Customer_ID");
                    sb.AppendLine("WHERE A.KSCustomer_ID =@KSCustomerID");
                    // The second set links UnitType 3 configs to chain warehouses by ID equal to
                    // WarehouseID within the same customer, and labels Wtype with the same rules
                    // as SelectChainWarehouseByKSCustomerID.
                    sb.AppendLine(" select  A.MainID,A.ID ,b.WarehouseName ,B.WarehouseNo  ");
                    sb.AppendLine(" , CASE C.PlatformID");
                    sb.AppendLine("     WHEN 37 THEN CASE B.Type WHEN 1 THEN '总部仓' WHEN 2 THEN '区域仓' WHEN 3 THEN '前置仓' WHEN 4 THEN '店仓' ELSE '' END");
                    sb.AppendLine("     ELSE CASE B.Type WHEN 1 THEN '商家仓' WHEN 2 THEN '门店仓' WHEN 3 THEN (CASE C.PlatformID WHEN 18 THEN '外部仓' WHEN 20 THEN '独立仓' ELSE '' END) ELSE '' END END Wtype");
                    sb.AppendLine("     from KS2_WarehouseShopConfig A");
                    sb.AppendLine("     INNER JOIN KS2_RetailChainWarehouse B ON A.ID=b.WarehouseID AND a.KSCustomer_ID = b.KSCustomer_ID");
                    sb.AppendLine("     INNER JOIN KS2_Customer C on A.KSCustomer_ID=C.KSCustomer_ID");
                    sb.AppendLine("     where A.KSCustomer_ID=@KSCustomerID AND A.UnitType=3");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "KSCustomerID", DbType.AnsiString, ksCustomer_ID);
                        DataSet ds = db.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = "ChainShop";
                        ds.Tables[1].TableName = "ShopConfig";
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(SelectChainShopByKSCustomerID)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 运输仓
        /// </summary>
        public DataTable CreateChainWarehouseTB()
        {
            // Returns the empty column schema of KS2_RetailChainWarehouse for SaveChainWarehouse.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT TOP 0 * FROM KS2_RetailChainWarehouse");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    DataSet dsQuery = DatabaseService.ExecuteDataSetWithKey(cmd);
                    dsQuery.Tables[0].TableName = "KS2_RetailChainWarehouse";
                    return dsQuery.Tables[0];
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(CreateChainWarehouseTB)", ex, sb.ToString());
                throw ex;
            }
        }


        public bool SaveChainWarehouse(DataTable data)
        {
            // Replaces the chain warehouses of every customer present in the incoming table, while
            // keeping the stored MaxStock and DeductionInventory of warehouses that already exist.
            Database db = DatabaseService.NewDatabase();
            DbTransaction tran = null;
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tmp = DatabaseService.DataTableToSqlTmpTable(db, conn, data);

                    // The UPDATE targets the server-side copy, not the live table: for a warehouse
                    // already stored, the incoming stock values are overwritten with the stored
                    // ones, with null becoming 0. For example, stored MaxStock 50 with incoming 80
                    // saves 50, while a new warehouse keeps 80.
                    sb.AppendLine("UPDATE A SET A.MaxStock=ISNULL(B.MaxStock,0),A.DeductionInventory=ISNULL(B.DeductionInventory,0)");
                    sb.AppendLine(" FROM " + tmp + " A INNER  JOIN KS2_RetailChainWarehouse B ");
                    sb.AppendLine("ON A.WarehouseID=B.WarehouseID AND A.KSCustomer_ID=B.KSCustomer_ID");

                    tran = conn.BeginTransaction();

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }

                    sb.Clear();
                    // The delete keys on each incoming row's KSCustomer_ID, so every customer
                    // represented in the table loses all stored warehouses before the insert.
                    sb.AppendLine("DELETE A FROM KS2_RetailChainWarehouse A INNER JOIN [" + tmp + "] B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sb.AppendLine("INSERT INTO KS2_RetailChainWarehouse( WarehouseID,KSCustomer_ID,WarehouseNo,WarehouseName,Type,Longitude,Latitude,Province,City,Area,Address,Tel,LinkMan,Status,MaxStock,DeductionInventory) ");
                    sb.AppendLine("SELECT  WarehouseID,KSCustomer_ID,WarehouseNo,WarehouseName,Type,Longitude,Latitude,Province,City,Area,Address,Tel,LinkMan,Status,MaxStock,DeductionInventory  FROM " + tmp);
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }

                    // The commit covers both the copy-back and the replace; if either throws, the
                    // connection is disposed without a commit.
                    tran.Commit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(SaveChainWarehouse)", ex, sb.ToString());
                throw;
            }
        }


        /// <summary>
        /// 门店
        /// </summary>
        public DataTable CreateChainShopTB()
        {
            // Returns the empty column schema of KS2_RetailChainShop for SaveChainShop.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT TOP 0 * FROM KS2_RetailChainShop");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    DataSet dsQuery = DatabaseService.ExecuteDataSetWithKey(cmd);
                    dsQuery.Tables[0].TableName = "KS2_RetailChainShop";
                    return dsQuery.Tables[0];
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(CreateChainShopTB)", ex, sb.ToString());
                throw ex;
            }
        }
        public bool SaveChainShop(DataTable data,string kSCustomer_ID)
        {
            // Replaces a customer's chain shops with the incoming rows, while keeping the stored
            // Warehouse_No and Customer_ID of shops that already exist.
            Database db = DatabaseService.NewDatabase();
            DbTransaction tran = null;
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, data);

                    // As in SaveChainWarehouse, the server-side copy is updated from the live
                    // rows, so mappings already stored for a ShopNo win over incoming values.
                    sb.AppendLine("UPDATE A SET A.Warehouse_No=B.Warehouse_No,A.Customer_ID=B.Customer_ID ");
                    sb.AppendLine(" FROM " + tmpTable + " A INNER  JOIN KS2_RetailChainShop B ");
                    sb.AppendLine("ON A.ShopNo=B.ShopNo AND A.KSCustomer_ID=B.KSCustomer_ID");
                    tran = conn.BeginTransaction();
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }

                    sb.Clear();
                    // The delete uses the parameter, while the insert copies every incoming row
                    // with its own KSCustomer_ID.
                    sb.AppendLine("DELETE FROM KS2_RetailChainShop WHERE kSCustomer_ID=@KSCustomer_ID");
                    sb.AppendLine("INSERT INTO KS2_RetailChainShop (ShopNo,Warehouse_No,Customer_ID,KSCustomer_ID,ShopName,ShopDescription,ShopPattern,Role,ParentShopNo,ParentShopName,ChannelNo,Longitude,Latitude,Province,City,District,Address,Zipcode,Areacode,Tele,IsSelfFetch,IsStore,IsHeadStore,Status,CreateDate,ModifiedDate) ");
                    sb.AppendLine("SELECT ShopNo,Warehouse_No,Customer_ID,KSCustomer_ID,ShopName,ShopDescription,ShopPattern,Role,ParentShopNo,ParentShopName,ChannelNo,Longitude,Latitude,Province,City,District,Address,Zipcode,Areacode,Tele,IsSelfFetch,IsStore,IsHeadStore,Status,CreateDate,ModifiedDate  FROM " + tmpTable);
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, kSCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                    tran.Commit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(SaveChainShop)", ex, sb.ToString());
                throw;
            }
        }

        private static string ToPlatformIDList(string platformIds)
        {
            // Turns a comma-separated list into a list of integers for an IN clause. Each item is
            // trimmed of spaces and single quotes and kept only if it parses: "1, '2', x" gives
            // "1,2".
            List<string> ids = new List<string>();
            foreach (string item in platformIds.Split(','))
            {
                int id;
                if (int.TryParse(item.Trim().Trim('\''), out id))
                {
                    ids.Add(id.ToString());
                }
            }
            // When nothing parses, "NULL" is returned, so "IN (NULL)" matches no rows instead of
            // producing invalid SQL.
            return ids.Count > 0 ? string.Join(",", ids) : "NULL";
        }

        /// <summary>
        /// 根据平台查询授权已过期的客户
        /// </summary>
        /// <param name="platformIds">平台id</param>
        public DataSet SelectAuthorizationExpiredKS2CustomerByPlatform(string platformIds)
        {
            // Lists active customers, with Status not 1 and SessionKey not '1', whose
            // SessionKeyOverdue falls on or before today plus a reminder window; the window is the
            // customer's KS2_AuthorizationExpiredRemindDayNum option, or 7 days.
            string remindDayNum = "7";  // 默认提前七天

            DbCommand cmd;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                // SessionRemain holds the whole days left as text when positive, and the expired
                // label otherwise; a null overdue date counts as now, so it shows the label.
                sb.AppendLine(@"SELECT A.KSCustomer_ID, A.SellerNo, A.PlatformID 
         , pf.PlatformName
         , CONVERT(varchar(19), a.SessionKeyOverdue, 120)  SessionKeyOverdueDate 
         , (CASE WHEN DATEDIFF(day, GETDATE(), ISNULL(A.SessionKeyOverdue, GETDATE())) > 0 THEN CONVERT(VARCHAR(10), DATEDIFF(day, GETDATE(), ISNULL(A.SessionKeyOverdue, GETDATE()))) ELSE '已过期' END) SessionRemain
     FROM KS2_Customer a
         LEFT JOIN KS2_Platform pf ON a.PlatformID = pf.ID
     WHERE 1=1 
         AND ISNULL(A.Status,0) <> 1");

                sb.AppendLine("AND ISNULL(A.SessionKey,'') <> '1' ");

                if (!string.IsNullOrEmpty(platformIds))
                {
                    // The platform filter is added only for a non-empty argument, and
                    // ToPlatformIDList reduces it to integers.
                    sb.AppendLine(" and PlatformID in (" + ToPlatformIDList(platformIds) + ")");
                }

                // Style 112 formats dates as yyyymmdd, so comparing the strings compares whole
                // days. With the default of 7, a key expiring in 5 days is listed and one expiring
                // in 10 is not; an empty option value becomes NULL and falls back to 7.
                sb.AppendLine(@"AND CONVERT (nvarchar(12),ISNULL(A.SessionKeyOverdue,GETDATE()),112) <=
CONVERT (nvarchar(12),dateadd(day,convert(int,ISNULL((Select top 1 CASE WHEN ISNULL(data,'')='' THEN NULL ELSE data END AS data from ks2_Options where KSCustomer_ID=A.KSCustomer_ID AND [Key]='KS2_AuthorizationExpiredRemindDayNum'),'" + remindDayNum + @"')), GETDATE()),112)");


                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // The DataSet is returned as filled, so its table keeps the adapter's
                        // default name.
                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(SelectAuthorizationExpiredKS2CustomerByPlatform)", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 根据第三方平台ID查询API对接服务已过期的客户
        /// </summary>
        /// <param name="platformIds">平台id</param>
        public DataSet SelectServiceExpiredByThirdPlatform(string platformIds)
        {
            string remindDayNum = "7";  // 默认提前七天

            // Like SelectAuthorizationExpiredKS2CustomerByPlatform, but the date is
            // ServiceExpireTime on the linked ThirdPlatformManagement row; the INNER JOIN leaves
            // out customers that have no such row.
            DbCommand cmd;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                // The SessionKey filter in this statement leaves out linked rows whose key is
                // null, empty or one of the fixed values in the NOT IN list.
                sb.AppendLine(@"SELECT kc.KSCustomer_ID, kc.SellerNo, kc.PlatformID, pf.PlatformName, CONVERT(VARCHAR(19), tpm.ServiceExpireTime, 120) SessionKeyOverdueDate 
       , (CASE WHEN DATEDIFF(DAY, GETDATE(), ISNULL(tpm.ServiceExpireTime, GETDATE())) > 0 THEN 
                   CONVERT(VARCHAR(10), DATEDIFF(DAY, GETDATE(), ISNULL(tpm.ServiceExpireTime, GETDATE()))) 
               ELSE '已过期' END ) SessionRemain
FROM KS2_Customer AS kc
INNER JOIN ThirdPlatformManagement AS tpm ON kc.ThirdPlatformManagementAutoID = tpm.AutoID
LEFT JOIN KS2_Platform pf ON kc.PlatformID = pf.ID 
WHERE 1 = 1
      AND ISNULL(kc.Status, 0) <> 1 
      AND ISNULL(tpm.SessionKey, '') NOT IN ('1', 'lVhcZ5QTN7c=', '********') 
      AND ISNULL(kc.Status, 0) <> 1 ");

                if (!string.IsNullOrEmpty(platformIds))
                {
                    sb.AppendLine("      AND kc.PlatformID IN (" + ToPlatformIDList(platformIds) + ")");
                }

                // The same day-level window test as the authorization query, with the same option
                // and the same default of 7 days.
                sb.AppendLine(@"      AND CONVERT(NVARCHAR(12), ISNULL(tpm.ServiceExpireTime, GETDATE()), 112) <= CONVERT(NVARCHAR(12), DATEADD(DAY, CONVERT(INT, ISNULL((
         SELECT TOP 1 CASE WHEN ISNULL(Data, '') = '' THEN NULL ELSE Data END AS data FROM KS2_Options 
            WHERE KSCustomer_ID = kc.KSCustomer_ID AND [Key] = 'KS2_AuthorizationExpiredRemindDayNum'), '" + remindDayNum + @"')), GETDATE()), 112)");


                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(SelectServiceExpiredByThirdPlatform)", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 换货强制上传 z根据订单平台取上传统一订单状态设置
        /// </summary>
        /// <param name="intPlatform">平台id</param>
        public DataSet GetExchangeOrderStatus(int intPlatform)
        {
            // Returns the KS2_ExchangeOrderStatusAdd rows of one platform in a DataSet with the
            // table renamed; an unknown platform gives an empty table.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT * FROM KS2_ExchangeOrderStatusAdd A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND A.[PlatformID]=@PlatformID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "PlatformID", DbType.Int16, intPlatform);
                    DataSet dsQuery = DatabaseService.ExecuteDataSetWithKey(cmd);
                    dsQuery.Tables[0].TableName = "KS2_ExchangeOrderStatusAdd";
                    return dsQuery;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetExchangeOrderStatus)", ex, sb.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 补发货强制上传 z根据订单平台取上传统一订单状态设置
        /// </summary>
        /// <param name="intPlatform">平台id</param>
        public DataSet GetResendOrderStatus(int intPlatform)
        {
            // The same lookup against KS2_ResendOrderStatusAdd.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT * FROM KS2_ResendOrderStatusAdd A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine(" AND A.[PlatformID]=@PlatformID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, "PlatformID", DbType.Int16, intPlatform);
                    DataSet dsQuery = DatabaseService.ExecuteDataSetWithKey(cmd);
                    dsQuery.Tables[0].TableName = "KS2_ResendOrderStatusAdd";
                    return dsQuery;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(GetResendOrderStatus)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 刷新第三方平台Token
        /// </summary>
        /// <param name="KS_CustomerID">电商客户Id</param>
        /// <param name="dtTokeninfo">HTTP返回的json解析</param>
        /// <returns>成功与否</returns>
        public int RefreshTokenByThirdPlatform(string KS_CustomerID, DataTable dtTokeninfo)
        {
            // Reads the same four token codes as RefreshToken, but writes them to the
            // ThirdPlatformManagement row linked to the customer instead of to KS2_Customer.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string sessionKey = "";
                    string access_expires_in = "";
                    string refresh_token = "";
                    string refresh_expires_in = "";

                    DataRow drKey = dtTokeninfo.FirstRow(a => ConvertService.ConvertToString(a["Code"]) == "sessionkey");
                    if (drKey != null)
                    {
                        sessionKey = ConvertService.ConvertToString(drKey["Data"]).Trim();
                    }
                    drKey = dtTokeninfo.FirstRow(a => ConvertService.ConvertToString(a["Code"]) == "access_expires_in");
                    if (drKey != null)
                    {
                        access_expires_in = ConvertService.ConvertToString(drKey["Data"]).Trim();
                    }
                    drKey = dtTokeninfo.FirstRow(a => ConvertService.ConvertToString(a["Code"]) == "refresh_token");
                    if (drKey != null)
                    {
                        refresh_token = ConvertService.ConvertToString(drKey["Data"]).Trim();
                    }
                    drKey = dtTokeninfo.FirstRow(a => ConvertService.ConvertToString(a["Code"]) == "refresh_expires_in");
                    if (drKey != null)
                    {
                        refresh_expires_in = ConvertService.ConvertToString(drKey["Data"]).Trim();
                    }

                    if (!string.IsNullOrEmpty(sessionKey + access_expires_in + refresh_token + refresh_expires_in))
                    {
                        sb.Clear();
                        // UPDATE A changes the linked ThirdPlatformManagement row. Every customer
                        // that shares the same AutoID reads the new tokens afterwards, because
                        // they all join to this one row.
                        sb.AppendLine("UPDATE A SET");
                        if (!string.IsNullOrEmpty(sessionKey))// update sessionkey, sessionkeyExpiretime
                        {
                            sb.AppendLine(" A.SessionKey=@SessionKey,");
                        }
                        if (!string.IsNullOrEmpty(access_expires_in))
                        {
                            sb.AppendLine(" A.SessionKeyExpireTime=@Access_Expires_In,");
                        }
                        if (!string.IsNullOrEmpty(refresh_token))
                        {
                            sb.AppendLine(" A.RefreshKey=@Refresh_Token,");
                        }
                        if (!string.IsNullOrEmpty(refresh_expires_in))
                        {
                            sb.AppendLine(" A.RefreshKeyExpireTime=@Refresh_Expires_In,");
                        }
                        // This is the same comma trim as in RefreshToken: the last "X=@Y," line
                        // loses its comma, whatever its line break, before FROM is appended.
                        sb = sb.Remove(sb.ToString().LastIndexOf(','), 1);
                        // A customer with no ThirdPlatformManagementAutoID, or one that matches no
                        // row, joins nothing, and the update affects 0 rows.
                        sb.AppendLine(" FROM ThirdPlatformManagement A ");
                        sb.AppendLine(" INNER JOIN KS2_Customer B ON A.AutoID = B.ThirdPlatformManagementAutoID ");
                        sb.AppendLine(" Where 1=1");
                        sb.AppendLine(" AND B.KSCustomer_ID = @KSCustomer_ID");

                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KS_CustomerID);
                            if (!string.IsNullOrEmpty(sessionKey))
                            {
                                db.AddInParameter(cmd, "SessionKey", DbType.AnsiString, sessionKey);
                            }
                            if (!string.IsNullOrEmpty(access_expires_in))
                            {
                                db.AddInParameter(cmd, "Access_Expires_In", DbType.DateTime, access_expires_in);
                            }
                            if (!string.IsNullOrEmpty(refresh_token))
                            {
                                db.AddInParameter(cmd, "Refresh_Token", DbType.AnsiString, refresh_token);
                            }
                            if (!string.IsNullOrEmpty(refresh_expires_in))
                            {
                                db.AddInParameter(cmd, "Refresh_Expires_In", DbType.DateTime, refresh_expires_in);
                            }
                            // The returned count is rows changed in ThirdPlatformManagement,
                            // normally 0 or 1.
                            return cmd.ExecuteNonQuery();
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(RefreshTokenByThirdPlatform)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 店铺运输仓模板
        /// </summary>
        public DataSet CreateChainShopAndWareTB()
        {
            // Returns three empty schemas in one DataSet, named as SaveChainShopAndWare reads
            // them.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT TOP 0 * FROM KS2_RetailChainWarehouse");
                sb.AppendLine("SELECT TOP 0 * FROM KS2_RetailChainShop");
                sb.AppendLine("SELECT TOP 0 * FROM KS2_WarehouseShopConfig");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    DataSet dsQuery = DatabaseService.ExecuteDataSetWithKey(cmd);
                    dsQuery.Tables[0].TableName = "KS2_RetailChainWarehouse";
                    dsQuery.Tables[1].TableName = "KS2_RetailChainShop";
                    dsQuery.Tables[2].TableName = "KS2_WarehouseShopConfig";
                    return dsQuery;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(CreateChainWarehouseTB)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 导入店铺和运输仓
        /// </summary>
        public bool SaveChainShopAndWare(DataSet data, string kSCustomer_ID)
        {
            // Imports shops, chain warehouses and UnitType 3 configs for one customer in one
            // transaction, keeping stored mappings and stock values for existing entries, then
            // removes UnitType 1 and 2 configs that point at warehouses no longer present.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tmpChainShop = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables["KS2_RetailChainShop"]);
                    string tmpChainWare = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables["KS2_RetailChainWarehouse"]);
                    string tmpWareShopConfig = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables["KS2_WarehouseShopConfig"]);
                    // All three server-side tables exist before the transaction begins; every
                    // command after this enlists in tran.
                    DbTransaction tran = conn.BeginTransaction();
                                      
                    sb.Clear();
                    // Existing shops keep their stored Warehouse_No, Customer_ID and
                    // VIPCustomer_ID, because those values are copied into the incoming rows
                    // before the replace.
                    sb.AppendLine("UPDATE A SET A.Warehouse_No=B.Warehouse_No, A.Customer_ID=B.Customer_ID, A.VIPCustomer_ID=B.VIPCustomer_ID ");
                    sb.AppendLine(" FROM " + tmpChainShop + " A INNER  JOIN KS2_RetailChainShop B ");
                    sb.AppendLine("ON A.ShopNo=B.ShopNo AND A.KSCustomer_ID=B.KSCustomer_ID");                  
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString())) //店铺仓库
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }

                    sb.Clear();
                    // Existing warehouses keep their stored MaxStock and DeductionInventory, with
                    // null becoming 0, in the same way as SaveChainWarehouse.
                    sb.AppendLine("UPDATE A SET A.MaxStock=ISNULL(B.MaxStock,0),A.DeductionInventory=ISNULL(B.DeductionInventory,0)");
                    sb.AppendLine(" FROM " + tmpChainWare + " A INNER  JOIN KS2_RetailChainWarehouse B ");
                    sb.AppendLine("ON A.WarehouseID=B.WarehouseID AND A.KSCustomer_ID=B.KSCustomer_ID");  //运输仓
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }

                    sb.Clear();
                    // Deletion uses the parameter; the inserted rows keep their own KSCustomer_ID.
                    sb.AppendLine("DELETE FROM KS2_RetailChainShop WHERE kSCustomer_ID=@KSCustomer_ID");
                    sb.AppendLine("INSERT INTO KS2_RetailChainShop (ShopNo,Warehouse_No,Customer_ID,VIPCustomer_ID,KSCustomer_ID,ShopName,ShopDescription,ShopPattern,Role,ParentShopNo,ParentShopName,ChannelNo,Longitude,Latitude,Province,City,District,Address,Zipcode,Areacode,Tele,IsSelfFetch,IsStore,IsHeadStore,Status,CreateDate,ModifiedDate) ");
                    sb.AppendLine("SELECT ShopNo,Warehouse_No,Customer_ID,VIPCustomer_ID,KSCustomer_ID,ShopName,ShopDescription,ShopPattern,Role,ParentShopNo,ParentShopName,ChannelNo,Longitude,Latitude,Province,City,District,Address,Zipcode,Areacode,Tele,IsSelfFetch,IsStore,IsHeadStore,Status,CreateDate,ModifiedDate  FROM " + tmpChainShop);
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, kSCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }


                    sb.Clear();
                    sb.AppendLine("DELETE FROM KS2_RetailChainWarehouse WHERE kSCustomer_ID=@KSCustomer_ID");
                    sb.AppendLine("INSERT INTO KS2_RetailChainWarehouse( WarehouseID,KSCustomer_ID,WarehouseNo,WarehouseName,Type,Longitude,Latitude,Province,City,Area,Address,Tel,LinkMan,Status,MaxStock,DeductionInventory) ");
                    sb.AppendLine("SELECT  WarehouseID,KSCustomer_ID,WarehouseNo,WarehouseName,Type,Longitude,Latitude,Province,City,Area,Address,Tel,LinkMan,Status,MaxStock,DeductionInventory  FROM " + tmpChainWare);
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, kSCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                    sb.Clear();
                    // Only UnitType 3 rows are deleted, but the insert copies the incoming
                    // UnitType column as it is.
                    sb.AppendLine("DELETE FROM KS2_WarehouseShopConfig WHERE KSCustomer_ID = @KSCustomer_ID AND UnitType = 3 ");
                    sb.AppendLine("INSERT INTO KS2_WarehouseShopConfig (MainID, ID, KSCustomer_ID, UnitType, Scale, IsPriorityDelivery) ");
                    sb.AppendLine("SELECT MainID, ID, KSCustomer_ID, UnitType, Scale, IsPriorityDelivery FROM " + tmpWareShopConfig + " ");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, kSCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                    sb.Clear();
                    // Runs after the warehouse replace, so configs whose MainID is no longer a
                    // WarehouseID of this customer are removed. For example, dropping warehouse W
                    // from the import also drops W's UnitType 1 and 2 configs.
                    sb.AppendLine("DELETE A FROM KS2_WarehouseShopConfig A ");
                    sb.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID AND A.UnitType IN (1, 2) ");
                    sb.AppendLine("    AND NOT EXISTS (SELECT 1 FROM KS2_RetailChainWarehouse CA WHERE CA.KSCustomer_ID = A.KSCustomer_ID AND A.MainID = CA.WarehouseID) ");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))    //清除不存在仓库的仓库配置
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, kSCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }

                    // The commit covers all five steps; if any step throws, the using block
                    // disposes the connection without a commit.
                    tran.Commit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer(SaveChainShopAndWare)", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 第三方平台更新API服务过期时间
        /// </summary>
        public void UpdateThirdPlatformServiceExpireTime(string ksCustomer_ID, string expire_time)
        {
            // Sets ServiceExpireTime on the ThirdPlatformManagement row linked to the customer.
            // The text is bound as AnsiString and converted by the server to the column's type; a
            // customer without a link changes nothing.
            DbCommand cmd;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                    sb.AppendLine("UPDATE tpm ");
                    sb.AppendLine("SET tpm.ServiceExpireTime = @ExpireTime ");
                    sb.AppendLine("FROM KS2_Customer AS kc ");
                    sb.AppendLine("INNER JOIN ThirdPlatformManagement AS tpm ON kc.ThirdPlatformManagementAutoID = tpm.AutoID ");
                    sb.AppendLine("WHERE kc.KSCustomer_ID = @KSCustomer_ID ");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "ExpireTime", DbType.AnsiString, expire_time);
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer.UpdateThirdPlatformServiceExpireTime", ex, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 查询第三方平台AppKey
        /// </summary>
        /// <param name="autoId"></param>
        public static DataRow SelectThirdPlatformInfo(string autoId)
        {
            // Static lookup of one ThirdPlatformManagement row by AutoID, returning its keys and
            // expiry times, or null when no row has that ID; no customer row is involved.
            DbCommand cmd;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                    sb.AppendLine("SELECT C.AppKey AppKey,C.AppSecret AppSecret,C.SessionKey AS SessionKey");
                    sb.AppendLine(" ,C.SessionKeyExpireTime SessionKeyExpireTime,C.RefreshKeyExpireTime RefreshKeyExpireTime");
                    sb.AppendLine(",c.RefreshKey RefreshKey");
                    sb.AppendLine(" FROM ThirdPlatformManagement C ");
                    sb.AppendLine(" WHERE C.AutoID = @AutoID");
                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "AutoID", DbType.AnsiString, autoId);
                        DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                        if (dt.Rows.Count > 0)
                        {
                            return dt.Rows[0];
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Customer.SelectThirdPlatformInfo", ex, sb.ToString());
                throw;
            }
        }

    }
}
