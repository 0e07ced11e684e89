// A plain stand-in for Microsoft SQL Server and the ERP database, for running the reports here;
// it holds no business rows. This file: the connection (it only tracks its state and reads its
// connection string: "Size Count" and "Log File"; other keys are allowed and ignored).
using System;
using System.Data;
using System.Data.Common;

namespace SqlServer.StandIn
{
    /// <summary>A connection to the stand-in server.</summary>
    public sealed class StandInConnection : DbConnection
    {
        private string _connectionString = string.Empty;
        private ConnectionState _state = ConnectionState.Closed;

        /// <summary>The value of "Size Count=" in the connection string, or null.</summary>
        internal string SizeCount { get; private set; }

        /// <summary>The value of "Log File=" in the connection string, or null.</summary>
        internal string LogFile { get; private set; }

        #region DbConnection

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = value ?? string.Empty;
                SizeCount = Read(builder, "Size Count");
                LogFile = Read(builder, "Log File");
                _connectionString = value ?? string.Empty;
            }
        }

        public override string Database { get { return "ERP"; } }
        public override string DataSource { get { return "SqlServer.StandIn"; } }
        public override string ServerVersion { get { return "17.00.0000"; } }
        public override ConnectionState State { get { return _state; } }
        protected override DbProviderFactory DbProviderFactory { get { return StandInProviderFactory.Instance; } }

        public override void Open()
        {
            if (_state == ConnectionState.Open)
            {
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            }
            _state = ConnectionState.Open;
        }

        public override void Close() { _state = ConnectionState.Closed; }
        public override void ChangeDatabase(string databaseName) { }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException("The SQL Server stand-in has no transactions.");
        }

        protected override DbCommand CreateDbCommand()
        {
            StandInCommand command = new StandInCommand();
            command.Connection = this;
            return command;
        }

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }

        #endregion

        private static string Read(DbConnectionStringBuilder builder, string key)
        {
            object value;
            return builder.TryGetValue(key, out value) && value != null ? value.ToString() : null;
        }
    }
}
