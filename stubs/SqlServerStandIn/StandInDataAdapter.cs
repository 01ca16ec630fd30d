// Stand-in for SQL Server's data adapter (SqlDataAdapter): the plain DbDataAdapter over the
// stand-in's commands.
using System.Data.Common;

namespace SqlServerStandIn
{
    public sealed class StandInDataAdapter : DbDataAdapter
    {
    }
}
