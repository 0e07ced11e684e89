/*
 * Reports use this single class to reach the database through whatever provider the configuration
 * names. Each call builds a command with fresh provider parameters copied from a CommandStruct.
 * The command then runs on either a new connection opened and closed around the call, or on
 * Connection when ManualConnection is set. Output parameter values are copied back into the
 * caller's parameters afterwards. DataTableToSqlTmpTable turns a DataTable into a database table
 * by switching to manual mode for the whole create-and-insert sequence. It then restores the
 * caller's connection settings.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Text;
using Dorvitec.Business.ReportBusiness;

namespace Dorvitec.DB
{
    /// <summary>
    /// 报表访问数据库的统一入口
    /// 连接串与数据提供程序取自宿主程序配置文件中名为 Dorvitec 的 connectionStrings 项,
    /// 提供程序由宿主在启动时用 DbProviderFactories 注册
    /// </summary>
    public class DataAccess
    {
        #region 常量、类型

        /// <summary>
        /// 配置文件中连接串的名称
        /// </summary>
        public const string ConnectionStringName = "Dorvitec";

        /// <summary>
        /// 参数的数据类型
        /// </summary>
        public enum DataType
        {
            DateTime,
            Date,
            VarChar,
            NVarChar,
            Char,
            String,
            Int
        }

        /// <summary>
        /// 命令结构:命令文本、命令类型、参数
        /// </summary>
        public struct CommandStruct
        {
            public string CommandText;
            public CommandType CommandType;
            public IDataParameter[] Parameters;
        }

        #endregion

        #region 属性

        /// <summary>
        /// In manual mode Connection must already be open: Execute neither opens nor closes it.
        /// </summary>
        private bool _ManualConnection;
        private IDbConnection _Connection;
        private string _ConnectionString;

        /// <summary>
        /// true:在 Connection 上执行,由调用者打开、关闭;false:每次调用自行打开、关闭连接
        /// </summary>
        public bool ManualConnection
        {
            get { return _ManualConnection; }
            set { _ManualConnection = value; }
        }

        public IDbConnection Connection
        {
            get { return _Connection; }
            set { _Connection = value; }
        }

        public string ConnectionString
        {
            get { return _ConnectionString; }
            set { _ConnectionString = value; }
        }

        #endregion

        public DataAccess()
        {
            // Without a Dorvitec entry the connection string stays null until the caller sets
            // ConnectionString.
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[ConnectionStringName];
            if (settings != null) _ConnectionString = settings.ConnectionString;
        }

        #region 连接

        /// <summary>
        /// 配置的数据提供程序
        /// </summary>
        public static DbProviderFactory GetFactory()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[ConnectionStringName];
            // A missing entry or an empty provider name falls back to System.Data.SqlClient, which
            // the host registers under that name.
            string providerName = settings == null || string.IsNullOrEmpty(settings.ProviderName) ? "System.Data.SqlClient" : settings.ProviderName;
            return DbProviderFactories.GetFactory(providerName);
        }

        public IDbConnection NewConnection()
        {
            // Each call builds a new, unopened connection with the current connection string; the
            // caller owns it.
            IDbConnection conn = GetFactory().CreateConnection();
            conn.ConnectionString = _ConnectionString;
            return conn;
        }

        public void Open()
        {
            // Needs Connection set beforehand; this only opens it.
            _Connection.Open();
        }

        public void Close()
        {
            // Does nothing when no connection is set or it is already closed.
            if (_Connection != null && _Connection.State != ConnectionState.Closed) _Connection.Close();
        }

        #endregion

        #region 命令、参数

        public IDbCommand NewCommand(string commandText, IDbConnection connection)
        {
            return NewCommand(TextCommand(commandText), connection);
        }

        /// <summary>
        /// 生成命令;参数复制为本提供程序的参数,同一参数可用于多次执行
        /// </summary>
        public IDbCommand NewCommand(CommandStruct cs, IDbConnection connection)
        {
            IDbCommand cmd = connection.CreateCommand();
            cmd.CommandText = cs.CommandText;
            cmd.CommandType = cs.CommandType;
            // A timeout of 0 lets a command run without time limit.
            cmd.CommandTimeout = 0;
            if (cs.Parameters != null)
            {
                foreach (IDataParameter source in cs.Parameters)
                {
                    // Each caller parameter is copied into a new provider parameter, so the same
                    // CommandStruct can be executed again on another command.
                    IDbDataParameter parameter = cmd.CreateParameter();
                    parameter.ParameterName = source.ParameterName;
                    parameter.DbType = source.DbType;
                    parameter.Direction = source.Direction;
                    // Size is copied only when the source carries one.
                    if (source is IDbDataParameter) parameter.Size = ((IDbDataParameter)source).Size;
                    // A null value is sent as DBNull, which the database reads as NULL.
                    parameter.Value = source.Value == null ? DBNull.Value : source.Value;
                    cmd.Parameters.Add(parameter);
                }
            }
            return cmd;
        }

        /// <summary>
        /// Returns a new, unattached parameter for the caller to place in CommandStruct.Parameters.
        /// </summary>
        public IDbDataParameter AddParameter(string parameterName, DataType dataType)
        {
            return AddParameter(parameterName, dataType, 0);
        }

        public IDbDataParameter AddParameter(string parameterName, DataType dataType, int size)
        {
            IDbDataParameter parameter = GetFactory().CreateParameter();
            parameter.ParameterName = parameterName;
            parameter.DbType = ToDbType(dataType);
            // A size of 0 leaves the provider's default size.
            if (size > 0) parameter.Size = size;
            return parameter;
        }

        private static DbType ToDbType(DataType dataType)
        {
            // NVarChar and String both fall to DbType.String, while VarChar and Char map to the
            // ANSI types.
            switch (dataType)
            {
                case DataType.DateTime: return DbType.DateTime;
                case DataType.Date: return DbType.Date;
                case DataType.VarChar: return DbType.AnsiString;
                case DataType.Char: return DbType.AnsiStringFixedLength;
                case DataType.Int: return DbType.Int32;
                default: return DbType.String;
            }
        }

        #endregion

        #region 执行

        /// <summary>
        /// 在连接上执行命令:非手动连接时自行打开、关闭;输出参数的值写回调用者的参数
        /// </summary>
        private T Execute<T>(CommandStruct cs, Func<IDbCommand, T> action)
        {
            // Manual mode reuses the caller's open connection; otherwise a new connection is
            // opened here and closed in finally, even when the command throws.
            IDbConnection conn = _ManualConnection ? _Connection : NewConnection();
            try
            {
                if (!_ManualConnection) conn.Open();
                IDbCommand cmd = NewCommand(cs, conn);
                T result = action(cmd);
                // Output values are copied back by position, which holds because NewCommand added
                // the parameters in the same order as cs.Parameters.
                for (int i = 0; cs.Parameters != null && i < cs.Parameters.Length; i++)
                {
                    if (cs.Parameters[i].Direction != ParameterDirection.Input)
                        cs.Parameters[i].Value = ((IDataParameter)cmd.Parameters[i]).Value;
                }
                return result;
            }
            finally
            {
                if (!_ManualConnection) conn.Close();
            }
        }

        private static CommandStruct TextCommand(string commandText)
        {
            CommandStruct cs = new CommandStruct();
            cs.CommandText = commandText;
            cs.CommandType = CommandType.Text;
            return cs;
        }

        public int ExecuteNonQuery(string commandText)
        {
            return ExecuteNonQuery(TextCommand(commandText));
        }

        public int ExecuteNonQuery(CommandStruct cs)
        {
            return Execute(cs, delegate(IDbCommand cmd) { return cmd.ExecuteNonQuery(); });
        }

        public object ExecuteScalar(string commandText)
        {
            return ExecuteScalar(TextCommand(commandText));
        }

        public object ExecuteScalar(CommandStruct cs)
        {
            return Execute(cs, delegate(IDbCommand cmd) { return cmd.ExecuteScalar(); });
        }

        public DataSet ExecuteQueryDataSet(string commandText)
        {
            return ExecuteQueryDataSet(TextCommand(commandText));
        }

        public DataSet ExecuteQueryDataSet(CommandStruct cs)
        {
            return Execute(cs, delegate(IDbCommand cmd)
            {
                // The adapter comes from the configured factory, and the provider's command must
                // derive from DbCommand for this cast.
                DbDataAdapter adapter = GetFactory().CreateDataAdapter();
                adapter.SelectCommand = (DbCommand)cmd;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            });
        }

        public DataTable ExecuteQueryDataTable(string commandText)
        {
            return ExecuteQueryDataTable(TextCommand(commandText));
        }

        public DataTable ExecuteQueryDataTable(CommandStruct cs)
        {
            DataSet ds = ExecuteQueryDataSet(cs);
            // A batch without a result set gives an empty DataTable instead of null.
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }

        #endregion

        #region 临时表

        /// <summary>
        /// 以 DataTable 的列建临时表并插入其各行,返回表名;表名为空时取 Generic.GetTmpTableName()
        /// </summary>
        public string DataTableToSqlTmpTable(string tableName, DataTable dataTable)
        {
            // Returns the name actually used, so a caller passing none learns the generated one.
            if (string.IsNullOrEmpty(tableName)) tableName = Generic.GetTmpTableName();

            StringBuilder create = new StringBuilder();
            StringBuilder insert = new StringBuilder();
            StringBuilder values = new StringBuilder();
            foreach (DataColumn column in dataTable.Columns)
            {
                // Closing brackets are doubled inside the quoted name, so column a]b becomes
                // [a]]b].
                string name = "[" + column.ColumnName.Replace("]", "]]") + "]";
                // With columns Id (int) and Name (string), this builds "[Id] INT NULL, [Name]
                // NVARCHAR(4000) NULL"; the column list becomes "[Id], [Name]" and the values list
                // "@P0, @P1".
                create.AppendFormat("{0}{1} {2} NULL", create.Length == 0 ? "" : ", ", name, ToSqlType(column.DataType));
                insert.AppendFormat("{0}{1}", insert.Length == 0 ? "" : ", ", name);
                values.AppendFormat("{0}@P{1}", values.Length == 0 ? "" : ", ", column.Ordinal);
            }

            // 建表与插入在同一连接上执行
            bool manualConnection = _ManualConnection;
            // Non-manual calls would each open their own connection; one connection for create and
            // inserts keeps a session-scoped table reachable and avoids a connection per row. A
            // caller already in manual mode keeps its open connection, which is left open.
            IDbConnection connection = _Connection;
            if (!manualConnection)
            {
                _Connection = NewConnection();
                _Connection.Open();
                _ManualConnection = true;
            }
            try
            {
                ExecuteNonQuery(string.Format("CREATE TABLE [{0}] ({1})", tableName, create));
                foreach (DataRow row in dataTable.Rows)
                {
                    // Reading fields of a deleted row throws, so deleted rows are skipped.
                    if (row.RowState == DataRowState.Deleted) continue;
                    IDataParameter[] parameters = new IDataParameter[dataTable.Columns.Count];
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // Parameter names follow the column order, matching the @P ordinal list;
                        // DbType is not set, so the provider derives it from each value.
                        parameters[i] = GetFactory().CreateParameter();
                        parameters[i].ParameterName = "@P" + i;
                        parameters[i].Value = row[i];
                    }
                    CommandStruct cs = TextCommand(string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", tableName, insert, values));
                    cs.Parameters = parameters;
                    ExecuteNonQuery(cs);
                }
            }
            finally
            {
                // Restores the caller's Connection and mode even when an insert fails; rows
                // already inserted and the table stay.
                if (!manualConnection)
                {
                    _Connection.Close();
                    _Connection = connection;
                    _ManualConnection = false;
                }
            }
            return tableName;
        }

        private static string ToSqlType(Type type)
        {
            // short and byte widen to INT.
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte)) return "INT";
            if (type == typeof(long)) return "BIGINT";
            // Decimals are stored with 8 places, leaving 20 integer digits.
            if (type == typeof(decimal)) return "DECIMAL(28, 8)";
            if (type == typeof(double) || type == typeof(float)) return "FLOAT";
            if (type == typeof(bool)) return "BIT";
            if (type == typeof(DateTime)) return "DATETIME";
            if (type == typeof(Guid)) return "UNIQUEIDENTIFIER";
            // Strings and every type not listed, such as char or TimeSpan, become NVARCHAR(4000).
            return "NVARCHAR(4000)";
        }

        #endregion
    }
}
