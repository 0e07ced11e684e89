// A plain stand-in for Microsoft SQL Server and the ERP database, for running the reports here;
// it holds no business rows. This file: the ADO.NET provider factory.
using System.Data.Common;

namespace SqlServer.StandIn
{
    /// <summary>The stand-in's provider factory; register it as "SqlServer.StandIn".</summary>
    public sealed class StandInProviderFactory : DbProviderFactory
    {
        /// <summary>The invariant name the host registers the factory under.</summary>
        public const string InvariantName = "SqlServer.StandIn";

        /// <summary>The one instance (DbProviderFactories looks for this field).</summary>
        public static readonly StandInProviderFactory Instance = new StandInProviderFactory();

        private StandInProviderFactory()
        {
        }

        public override bool CanCreateDataAdapter { get { return true; } }
        public override DbConnection CreateConnection() { return new StandInConnection(); }
        public override DbCommand CreateCommand() { return new StandInCommand(); }
        public override DbParameter CreateParameter() { return new StandInParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new StandInDataAdapter(); }
    }
}
