/*
 * Lists warehouse master records that the user may see, with columns chosen by the output items.
 * Calculate runs InitData, which opens the connection, builds a temp table of permitted warehouse
 * IDs and reads the output items. GetResultData then runs a single SELECT over Warehouse and
 * Company straight into a DataSet whose first table is named ReportData. The connection is closed
 * in Calculate's finally block.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace Dorvitec.Business.ReportBusiness
{
    public class Rpt_WarehouseInfo
    {       
        #region 变量定义

        StringBuilder sb = new StringBuilder();
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// Holds the name of a temp table of permitted warehouse IDs, not a DataTable.
        /// </summary>
        private string dtWarehouseTable = "";
        private string tbBillData = "";
        #endregion

        #region 构造函数

        // 变量 声明为 内存中的 临时表 用以存放 需要在 下面过程中使用到的数据
        // dtWarehouseTable 仓库资料的ID，用于筛选需要的仓库资料，这个参数 需要 Generic 模块里 GetWarehouseFilterByRight 方法来获得

        Dorvitec.DB.DataAccess da;
        OutItemHelper outItemHelper; // 输出项变量
        string EndDate;
        //初始化 数据
        private void InitData()
        {

            // 首先 生成一个 da（Dorvitec.DB.DataAccess） 数据库访问引擎的变量

            da = new Dorvitec.DB.DataAccess();

            da.ManualConnection = true; //  使用手动连接，就是说 底下的 判断是否为打开 动作要在手动执行

            // 取得 da.Connection 数据库连接
            // 然后 判断 是否为 打开，如果为否，则打开该连接

             da.Connection = da.NewConnection();
            // A new connection may come back closed, so it is opened here before any statement
            // runs.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
			//仓库筛选按照用户权限
			if (_DsCondition.Tables.Contains("WarehouseFilter"))
			{
				// WarehouseFilter is optional; without it, null is passed and the user's rights
				// alone decide.
				dtWarehouseTable =
					Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
			}
			else
			{
                dtWarehouseTable = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
			}

			// 增加仓库表 临时表的索引, 提高业务效率
			da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}]" +
                                             "(ID ASC) ON [PRIMARY]", dtWarehouseTable));
            // 输出项初始化 outItemHelper 这个是什么项 可以 自己看
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        #endregion

        #region 数据计算和结果输出

        // 计算
        public DataSet Calculate()
        {
            try
            {
                // 该 Class 需要的 变量初始化
                InitData();
                // 开始打开数据
                return pssOpenData();
            }
            finally
            {
                // Closes the connection even when InitData or the query throws.
                if (da != null) da.Close();
            }
        }

        // 打开数据
        private DataSet pssOpenData()
        {
            sb = new StringBuilder();

            DataSet ds = GetResultData();
            // Marks the returned rows as unchanged.
            ds.AcceptChanges();
            return ds;
        }

        // 结果资料
        private DataSet GetResultData()
        {
            sb.Length = 0;
			
            sb.AppendLine("SELECT " + outItemHelper.OutItem);
            sb.AppendLine(" FROM Warehouse w");
            sb.AppendLine(" LEFT JOIN Company e on e.Company_ID=w.Company_ID");
            // Keeps only warehouses whose Warehouse_No is in the filter table.
            sb.AppendFormat(" WHERE EXISTS (select 1 from {0} where ID=w.Warehouse_No) \n", dtWarehouseTable);
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());

            // The first result table is renamed ReportData.
            ds.Tables[0].TableName = "ReportData";
            return ds;
        }
        #endregion
    }
}
