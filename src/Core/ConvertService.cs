using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// Converts database values to plain .NET values, treating null and DBNull as empty.
    /// </summary>
    public static class ConvertService
    {
        /// <summary>
        /// The value as text; "" for null or DBNull.
        /// </summary>
        public static string ConvertToString(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value as an int; 0 for null, DBNull or a value that is not a number.
        /// </summary>
        public static int ConvertToInt(object value)
        {
            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// True for the text "true" in any case or a non-zero number; false for anything else.
        /// </summary>
        public static bool ConvertToBool(object value)
        {
            string text = ConvertToString(value).Trim();
            if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            decimal number;
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out number) && number != 0;
        }
    }
}
