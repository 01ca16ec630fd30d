using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// Reads the system options.
    /// </summary>
    public static class Generic
    {
        /// <summary>
        /// The value of a system option from the Options table; "" when there is none.
        /// </summary>
        public static string GetOptions(string name)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "SELECT [Data] FROM Options WHERE [Key] = @Key";
            try
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    db.AddInParameter(cmd, "Key", DbType.AnsiString, name);
                    return ConvertService.ConvertToString(db.ExecuteScalar(cmd));
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Generic(GetOptions)", ex, sql);
                throw;
            }
        }
    }
}
