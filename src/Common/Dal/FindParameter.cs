using System.Data;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// One parameter of a search condition built by FindHelper.
    /// </summary>
    public class FindParameter
    {
        /// <summary>
        /// A parameter with its name (without '@'), type and value.
        /// </summary>
        public FindParameter(string name, DbType dbType, object value)
        {
            Name = name;
            DbType = dbType;
            Value = value;
        }

        /// <summary>
        /// The parameter name, without '@'.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The parameter's database type.
        /// </summary>
        public DbType DbType { get; set; }

        /// <summary>
        /// The parameter's value.
        /// </summary>
        public object Value { get; set; }
    }
}
