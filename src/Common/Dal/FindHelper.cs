using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Builds the WHERE conditions of a search from the first row of a condition DataSet, one
    /// column a condition.
    /// </summary>
    public class FindHelper
    {
        private readonly DataRow conditionRow;
        private readonly StringBuilder conditionSql = new StringBuilder();
        private readonly List<FindParameter> parameters = new List<FindParameter>();

        /// <summary>
        /// Reads the conditions from dsFindCondition.Tables[0].Rows[0]; a null or empty DataSet
        /// gives no condition.
        /// </summary>
        public FindHelper(DataSet dsFindCondition)
        {
            if (dsFindCondition != null && dsFindCondition.Tables.Count > 0 && dsFindCondition.Tables[0].Rows.Count > 0)
            {
                conditionRow = dsFindCondition.Tables[0].Rows[0];
            }
        }

        /// <summary>
        /// The parameters of the conditions added so far.
        /// </summary>
        public List<FindParameter> Parameters
        {
            get { return parameters; }
        }

        /// <summary>
        /// Appends " AND field op @name" when the condition row has a non-empty value for name.
        /// A LIKE value is put between % signs.
        /// </summary>
        public void AddCondition(string name, string field, DbType dbType, string op = "LIKE")
        {
            if (conditionRow == null || !conditionRow.Table.Columns.Contains(name))
            {
                return;
            }
            object value = conditionRow[name];
            string text = ConvertService.ConvertToString(value);
            if (text.Length == 0)
            {
                return;
            }
            bool isLike = string.Equals(op, "LIKE", StringComparison.OrdinalIgnoreCase);
            conditionSql.AppendFormat(" AND {0} {1} @{2}", field, op, name);
            parameters.Add(new FindParameter(name, dbType, isLike ? "%" + text + "%" : value));
        }

        /// <summary>
        /// The conditions added so far, each starting with " AND".
        /// </summary>
        public string GetConditionSQL()
        {
            return conditionSql.ToString();
        }
    }
}
