// A plain stand-in for Microsoft SQL Server and the ERP database, for running the reports here;
// it holds no business rows. This file: the command, which hands its batch to StandInServer.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace SqlServer.StandIn
{
    /// <summary>A batch or procedure call sent to the stand-in server.</summary>
    public sealed class StandInCommand : DbCommand
    {
        private readonly StandInParameterCollection _parameters = new StandInParameterCollection();
        private string _commandText = string.Empty;

        public StandInCommand()
        {
            CommandTimeout = 30;
            CommandType = CommandType.Text;
            UpdatedRowSource = UpdateRowSource.Both;
        }

        #region DbCommand

        public override string CommandText { get { return _commandText; } set { _commandText = value ?? string.Empty; } }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }

        protected override DbParameterCollection DbParameterCollection { get { return _parameters; } }
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new StandInParameter(); }

        public override int ExecuteNonQuery()
        {
            Run();
            return 0;
        }

        public override object ExecuteScalar()
        {
            List<DataTable> results = Run();
            return results.Count > 0 && results[0].Rows.Count > 0 ? results[0].Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            List<DataTable> results = Run();
            // A batch without result sets: a reader over one table with no columns reads nothing.
            return new DataTableReader(results.Count > 0 ? results.ToArray() : new DataTable[] { new DataTable() });
        }

        #endregion

        private List<DataTable> Run()
        {
            StandInConnection connection = Connection as StandInConnection;
            if (connection == null || connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The command needs an open StandInConnection.");
            }
            if (CommandText.Trim().Length == 0)
            {
                throw new InvalidOperationException("The CommandText property has not been initialized.");
            }
            return StandInServer.Execute(this, connection.LogFile, connection.SizeCount);
        }
    }
}
