using System;
using System.IO;

namespace Torvoza.Core
{
    /// <summary>
    /// Appends failures to a plain text log file under the program's base directory.
    /// </summary>
    public sealed class Log
    {
        /// <summary>
        /// The one log of the program.
        /// </summary>
        public static readonly Log Instance = new Log();

        private Log()
        {
        }

        /// <summary>
        /// Writes the time, the source, the exception's message and the SQL. A failure to write
        /// is ignored, so that the caller goes on to rethrow its own exception.
        /// </summary>
        public void SaveLog(string source, Exception ex, string sql)
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "Torvoza.log");
                string text = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}: {2}{3}{4}{3}", DateTime.Now, source,
                    ex == null ? string.Empty : ex.Message, Environment.NewLine, sql);
                File.AppendAllText(path, text);
            }
            catch (Exception)
            {
            }
        }
    }
}
