/*
 * Static helpers that give report code a Database on DataAccess's connection string and provider
 * factory, and a fresh temporary table name from Generic.
 */
using System;
using Dorvitec.Business.ReportBusiness;
using Dorvitec.DB;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据库服务:配置的数据库与临时表名
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// 配置的连接串与数据提供程序上的 Database(与 DataAccess 同一配置)
        /// </summary>
        public static Database NewDatabase()
        {
            // Each call builds a new DataAccess and a new Database; nothing is cached between
            // calls.
            return new Database(new DataAccess().ConnectionString, DataAccess.GetFactory());
        }

        /// <summary>
        /// 新临时表名,同 Generic.GetTmpTableName()
        /// </summary>
        public static string NewTempTableName()
        {
            return Generic.GetTmpTableName();
        }
    }
}
