/*
 * Lists supplier master records that the user may see, with columns chosen by the output items.
 * Calculate runs InitData, which opens the connection and builds a temp table of permitted
 * supplier IDs from SupplyFilter and the user's rights. GetResult then copies the filtered Supply
 * rows into one temp table and selects the output items from it into a second temp table, which is
 * paged. The connection is closed and released in Calculate's finally block.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
namespace Dorvitec.Business.ReportBusiness
{
    public class Rpt_SupplyInfo
    {
        #region 构造函数
        /// <summary>
        /// One builder shared by both statements in GetResult, emptied with Length = 0 before each.
        /// </summary>
        StringBuilder SB = new StringBuilder();
        private string ss = Generic.GetTmpTableName();
        #endregion
       #region 相关属性
        // 变量初始化并使用DataSet作为筛选条件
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
        #endregion

        /// <summary>
        /// Name of the temp table of permitted supplier IDs that GetResult tests with EXISTS.
        /// </summary>
        private string tbSupplyFilter; // filter 筛选

        OutItemHelper outItemHelper;

        #region 数据读取

        // 初始化 数据
        private Dorvitec.DB.DataAccess da;
        private void InitAccess()
        {
            // A new DataAccess is created only when none exists. Calculate sets it back to null,
            // so each run gets a fresh connection.
            if(da == null) {
                da = new Dorvitec.DB.DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();

                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
        }

        private void InitData()
        {
            InitAccess();

            // 初始化过滤条件
			//供应商是否有筛选
			if (_DsCondition.Tables.Contains("SupplyFilter"))
			{
				// SupplyFilter is optional; without it, null is passed and the user's rights alone
				// shape the list.
				tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
			} else {
                    tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
			}
            // 增加供应商表 临时表的索引, 提高业务效率
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}]" +
                                             "(ID ASC) ON [PRIMARY]", tbSupplyFilter));

            // 输出项初始化
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        #endregion

        #region 取得结果集

        public DataSet Calculate()
        {
            DataSet ds = null;
            try
            {
                InitData();
                ds = GetResult();
            }
            finally
            {
                // The connection is closed and released even when InitData or GetResult throws.
                if (da != null)
                {
                    da.Close();
                    da = null;
                }
            }
            return ds;
        }

        // 取得结果集
        private DataSet GetResult()
        {
            string tbSupply = Generic.GetTmpTableName();
            SB.Length = 0;
            SB.AppendLine(" SELECT a.Supply_No,a.Supply_Abv,a.Supply_Na,a.Address ,a.Tele1 ,a.Tele2 ,a.Zipcode ,a.Fax ,a.KeyMan ,a.E_mail");
            SB.AppendLine(",a.Bank,a.Accounts,a.AccountsName,a.WebAddress,a.Status,a.Remark,a.Recipients,a.Region,a.[Group],a.Province");
            SB.AppendLine(",a.City,a.Sort,a.TaxRate,a.ProcessUser,a.Payment,a.xingzhi,a.Company_ID");
            SB.AppendFormat(" INTO {0}", tbSupply);
            SB.AppendLine(" FROM Supply a ");
            SB.AppendLine(" Where 1=1 ");
            //供应商 过滤条件
            SB.AppendFormat("and Exists (select 1 from {0} where ID=a.Supply_No) \n", tbSupplyFilter);
            da.ExecuteNonQuery(SB.ToString());

            string tbTemp = Generic.GetTmpTableName();
            SB.Length = 0;
            SB.AppendFormat(" SELECT " + outItemHelper.OutItem);
            SB.AppendLine(" INTO " + tbTemp);
            SB.AppendFormat(" FROM {0} a ", tbSupply);
            // Company is joined as e so that output items can refer to its columns.
            SB.AppendLine(" LEFT JOIN Company e on e.Company_ID=a.Company_ID");
            SB.AppendLine(outItemHelper.GroupItem);
            SB.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(SB.ToString());
            DataSet ds = Generic.BuildPageDataTable(da, tbTemp);
            return ds;
        }
        #endregion
    }
}
