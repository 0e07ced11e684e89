/*
 * Builds a commission report from the CommissionIO table for the caller's date range, goods and
 * customers. InitData opens one connection that every later statement reuses. It builds the goods
 * and customer filter tables allowed for the operator, reads the date bounds and loads the output
 * column spec. GetBillData copies the matching commission rows into a temporary table.
 * GetResultData joins that table to customer, goods and three salesman roles into a result table
 * and pages it. The steps share the StringBuilder and the table-name fields, so they must run in
 * the order Calculate uses.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;

using Torvoza.Common.Dal;


namespace Dorvitec.Business.ReportBusiness
{
    public class RptCommissionIO
    {
        /// <summary>
        /// 条件数据源
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// 条件数据源
        /// </summary>
        public DataSet DsCondition
        {
            // Must be set before Calculate: InitData reads its GoodsFilter, CustomerFilter,
            // OtherFilter and OutItem tables, and only the first three are checked for presence.
            set { _DsCondition = value; }
        }
        /// <summary>
        /// 操作员no
        /// </summary>
        private string _UserNo;
        /// <summary>
        /// 操作员no
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// ado.net操作类
        /// </summary>
        DataAccess da;

        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Names of the filter and bill-detail tables built during Calculate; they are empty until
        /// InitData and GetBillData fill them.
        /// </summary>
        string dtCustomerFilter = "";
        string dtGoodsTable = "";
        string tbBillData = "";

        OutItemHelper outItemHelper;

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            //加载条件数据
            da = new DataAccess();
            // A manual connection lets all statements of one Calculate run on this single
            // connection, which Calculate closes in its finally block.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                dtGoodsTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"]
                    , _UserNo);
            }
            else
            {
                dtGoodsTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes ID because GetBillData's EXISTS subqueries look up each row's Goods_No
            // against this column.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtGoodsTable));

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                dtCustomerFilter = Generic.GetCustomerFilterByRight(da
                    , _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                dtCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtCustomerFilter));

            //查询条件filter表
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable otherFilter = _DsCondition.Tables["OtherFilter"];
                //单据结束日期
                DataRow[] drs = otherFilter.Select("ID = 'dateEnd'");
                if (drs.Length > 0)
                {
                    EndDate = drs[0]["Data"].ToString();
                }
                //单据开始时期
                drs = otherFilter.Select("ID = 'dateBegin'");
                if (drs.Length > 0)
                {
                    beginDate = drs[0]["Data"].ToString();
                }
            }

            // The helper supplies the select list, GROUP BY and ORDER BY text that GetResultData
            // inserts into its query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        /// <summary>
        /// 计算报表
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                // Runs whether or not InitData or the queries throw, so the manually opened
                // connection is released.
                if (da != null) da.Close();
            }
        }

        private DataSet pssOpenData()
        {
            sb = new StringBuilder();

            //查找数据
            GetBillData();

            DataSet ds = GetResultData();
            ds.AcceptChanges();

            return ds;
        }

        /// <summary>
        /// 查询所有单据的明细信息
        /// </summary>
        private void GetBillData()
        {
            tbBillData = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT c.Name,a.BillID,a.RetailOrderID,a.Customer_ID,a.Goods_No,a.Quantity,a.SalePrice,a.DpPrice");
            sb.AppendLine(",a.Discount,a.SaleAmount,a.DpAmount,a.DevScale,a.MaiScale,a.SaleScale,a.CommissionPolicyID");
            sb.AppendLine(",a.SaleManID,a.DevBuisnessManID,a.MaiBuisnessManID,a.DevPayAmount,a.MaiPayAmount,a.SalePayAmount,b.Manual_ID,b.Remark");
            sb.AppendLine(" INTO " + tbBillData);
            sb.AppendLine(" FROM CommissionIO a");
            sb.AppendLine(" INNER JOIN CommissionIOBillType c on c.BillTypeID=a.BillTypeID");
            sb.AppendLine(" LEFT JOIN CommissionPolicy b on a.CommissionPolicyID=b.CommissionPolicyID");
            // Single quotes are doubled so the date text stays inside its literal. Both bounds are
            // inclusive.
            sb.AppendFormat(" WHERE a.BillDate>='{0}' and a.BillDate<='{1}'", (beginDate ?? "").Replace("'", "''"), (EndDate ?? "").Replace("'", "''"));
            // The EXISTS tests keep only rows whose goods and customer appear in the filter tables
            // built by InitData.
            sb.AppendFormat(" and Exists (select 1 from {0} where ID=a.Goods_No) \n", dtGoodsTable);
            sb.AppendFormat(" and Exists (select 1 from {0} where ID=a.Customer_ID) \n", dtCustomerFilter);
            da.ExecuteNonQuery(sb.ToString());
        }

        private string EndDate;//单据结束日期
        private string beginDate;//单据开始日期

        private DataSet GetResultData()
        {
            //这里将在客户端组织显示需要的数据
            string result = Generic.GetTmpTableName();
            sb.Length = 0;
            // The output spec refers to the aliases a, ct, g, b, c and d defined in the joins
            // below, so those aliases must stay in step with it.
            sb.AppendLine("SELECT " + outItemHelper.OutItem);
            sb.AppendLine(" INTO " + result);
            // AppendFormat adds no line break, and the next line starts with a space so the join
            // stays separated.
            sb.AppendFormat(" FROM {0} a", this.tbBillData);
            sb.AppendLine(" INNER JOIN Customer ct on ct.Customer_ID=a.Customer_ID \n");
            sb.AppendLine(" INNER JOIN Goods g on g.Goods_No=a.Goods_No \n");
            sb.AppendLine(" LEFT JOIN BuisnessMan b on a.SaleManID=b.BuisnessManID \n");
            sb.AppendLine(" LEFT JOIN BuisnessMan c on a.DevBuisnessManID=c.BuisnessManID \n");
            sb.AppendLine(" LEFT JOIN BuisnessMan d on a.MaiBuisnessManID=d.BuisnessManID \n");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());
            // Reads the result table back through the paging helper and renames the first table
            // ReportData for the caller.
            DataSet ds = Generic.BuildPageDataTable(da, result);
            ds.Tables[0].TableName = "ReportData";
            return ds;
        }
    }
}
