// 替代品:Microsoft Enterprise Library 数据访问块 (Microsoft.Practices.EnterpriseLibrary.Data) 的 Database 类,
// NuGet 在此不提供该库。只含报表调用的成员,在给定的连接串与数据提供程序上做真实的 ADO.NET 工作。
using System;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    /// <summary>
    /// 一个数据库:连接串加数据提供程序
    /// </summary>
    public class Database
    {
        private readonly string _ConnectionString;
        private readonly DbProviderFactory _DbProviderFactory;

        /// <summary>
        /// Public and used directly in this stub, whereas the library's Database is abstract with a
        /// protected constructor and is used through a subclass such as SqlDatabase.
        /// </summary>
        public Database(string connectionString, DbProviderFactory dbProviderFactory)
        {
            _ConnectionString = connectionString;
            _DbProviderFactory = dbProviderFactory;
        }

        #region 连接、命令、参数

        public DbConnection CreateConnection()
        {
            DbConnection connection = _DbProviderFactory.CreateConnection();
            connection.ConnectionString = _ConnectionString;
            return connection;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            DbCommand command = _DbProviderFactory.CreateCommand();
            command.CommandText = query;
            command.CommandType = CommandType.Text;
            // Zero means no time limit; the library's GetSqlStringCommand sets no timeout, so its
            // commands keep the provider default.
            command.CommandTimeout = 0;
            return command;
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            AddParameter(command, name, dbType, 0, ParameterDirection.Input, value);
        }

        public void AddOutParameter(DbCommand command, string name, DbType dbType, int size)
        {
            AddParameter(command, name, dbType, size, ParameterDirection.Output, DBNull.Value);
        }

        public object GetParameterValue(DbCommand command, string name)
        {
            return command.Parameters[BuildParameterName(name)].Value;
        }

        private void AddParameter(DbCommand command, string name, DbType dbType, int size, ParameterDirection direction, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = BuildParameterName(name);
            parameter.DbType = dbType;
            parameter.Size = size;
            parameter.Direction = direction;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// SQL Server 的参数名以 @ 开头
        /// </summary>
        private static string BuildParameterName(string name)
        {
            return name.StartsWith("@") ? name : "@" + name;
        }

        #endregion

        #region 执行

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return Execute(command, delegate
            {
                DbDataAdapter adapter = _DbProviderFactory.CreateDataAdapter();
                adapter.SelectCommand = command;
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                return dataSet;
            });
        }

        public object ExecuteScalar(DbCommand command)
        {
            return Execute(command, delegate { return command.ExecuteScalar(); });
        }

        /// <summary>
        /// 命令没有连接时,打开一个连接执行后关闭
        /// </summary>
        private T Execute<T>(DbCommand command, Func<T> action)
        {
            if (command.Connection != null) return action();

            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                command.Connection = connection;
                try
                {
                    return action();
                }
                finally
                {
                    command.Connection = null;
                }
            }
        }

        #endregion
    }
}
