using System.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// A query result handed back as a DataSet.
    /// </summary>
    public class ResultDataSet
    {
        /// <summary>
        /// The data of the result.
        /// </summary>
        public DataSet Result { get; set; }
    }
}
