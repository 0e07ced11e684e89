// A plain stand-in for Microsoft SQL Server and the ERP database, for running the reports here;
// it holds no business rows. This file: the data adapter (DbDataAdapter does all the work).
using System.Data.Common;

namespace SqlServer.StandIn
{
    /// <summary>Fills DataSets and DataTables from the stand-in's commands.</summary>
    public sealed class StandInDataAdapter : DbDataAdapter
    {
    }
}
