using System;
using System.Data;
using System.Globalization;

namespace Torvoza.DataTableEx
{
    /// <summary>
    /// Extension methods for reading DataTables and database values.
    /// </summary>
    public static class DataTableExtension
    {
        /// <summary>
        /// The first row that matches, or null when none does.
        /// </summary>
        public static DataRow FirstRow(this DataTable table, Func<DataRow, bool> predicate)
        {
            foreach (DataRow row in table.Rows)
            {
                if (predicate(row))
                {
                    return row;
                }
            }
            return null;
        }

        /// <summary>
        /// The value as a bool; the default for null, DBNull or a value that doesn't convert.
        /// </summary>
        public static bool ToBool(this object value, bool defaultValue)
        {
            try
            {
                return value == null || value == DBNull.Value ? defaultValue : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// The value as a short; the default for null, DBNull or a value that doesn't convert.
        /// </summary>
        public static short ToInt16(this object value, short defaultValue)
        {
            try
            {
                return value == null || value == DBNull.Value ? defaultValue : Convert.ToInt16(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
