// Part of the stand-in for SQL Server: the rows of one result set, with the .NET type of each
// column as SQL Server would give it.
using System;
using System.Collections.Generic;
using System.Data;

namespace SqlServerStandIn
{
    internal sealed class ResultSet
    {
        public string[] Names { get; set; }

        public Type[] Types { get; set; }

        public List<object[]> Rows { get; } = new List<object[]>();

        public DataTable Schema { get; set; }
    }
}
