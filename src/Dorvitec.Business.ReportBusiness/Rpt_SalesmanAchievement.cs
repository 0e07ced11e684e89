/*
 * Builds a salesman performance report as a paged DataSet. Calculate runs InitData, which opens a
 * manually managed connection, indexes the customer and goods rights filter tables, and optionally
 * loads the Salesman table into a database table. It also reads the dateBegin and dateEnd bounds.
 * pssOpenData then runs one SELECT INTO over check goods lines that have a salesman and passes the
 * result to the paging helper. The connection is closed in Calculate's finally block.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 营业员业绩
    /// </summary>
    class Rpt_SalesmanAchievement
    {
        /// <summary>
        /// 接收条件Dataset
        /// </summary>
        private DataSet _DsCondition = null;
        /// <summary>
        /// Write-only input, read by InitData without a null check, so it must be set before
        /// Calculate.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// 接收User编号
        /// </summary>
        private string _UserNo = null;
        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// 客户临时表
        /// </summary>
        private string tbCustomerFilter;

        /// <summary>
        /// 商品临时表
        /// </summary>
        private string tbGoodsFilter;

        /// <summary>
        /// 营业员临时表
        /// </summary>
        private string tbBuisnessManFilter;

        /// <summary>
        /// Set to true only when a Salesman table with at least one row is supplied. It chooses
        /// between the salesman EXISTS filter and the rights clause in pssOpenData.
        /// </summary>
        private Boolean hasBuisnessManFilter = false;
        

        private DataAccess da;

        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// If dateBegin is missing or blank, this start bound is kept. EndDate gets its default,
        /// today, in InitData.
        /// </summary>
        private DateTime BeginDate = new DateTime(1900, 1, 1);

        private DateTime EndDate;

 
        OutItemHelper outItemHelper = new OutItemHelper();

        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();

            //获取客户条件数据
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            { //包含Filter
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // This class indexes the filter table's ID column directly and later matches it on ID.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            //获取商品条件数据
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            { //包含Filter
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            //获取营业员条件数据
            if (_DsCondition.Tables.Contains("Salesman"))
            {
                if (_DsCondition.Tables["Salesman"].Rows.Count > 0)
                {
                    hasBuisnessManFilter = true;
                    // The name returned by DataTableToSqlTmpTable is stored and later used in
                    // pssOpenData's salesman EXISTS filter.
                    tbBuisnessManFilter = da.DataTableToSqlTmpTable(tbBuisnessManFilter, _DsCondition.Tables["Salesman"]);
                }
            }

            EndDate = System.DateTime.Today;
             // 其他过滤条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] drEndDate = _DsCondition.Tables["OtherFilter"].Select("ID = 'dateEnd'");
                if (drEndDate.Length != 0)
                {
                    // A blank or whitespace-only Data value keeps the default, so a dateEnd row
                    // holding "  " still gives today.
                    if(drEndDate[0]["Data"].ToString().Trim().Length != 0)
                        EndDate = Convert.ToDateTime(drEndDate[0]["Data"]);
                }
                else
                {
                    EndDate = System.DateTime.Today;
                }
                // The same variable is reused to look up the dateBegin row.
                drEndDate = _DsCondition.Tables["OtherFilter"].Select("ID = 'dateBegin'");
                if (drEndDate.Length != 0)
                {
                    if(drEndDate[0]["Data"].ToString().Trim().Length != 0)
                        BeginDate = Convert.ToDateTime(drEndDate[0]["Data"]);
                }
            }

            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            try
            {
                InitData();
            
                return pssOpenData();
            }
            finally
            {
                // Runs even when InitData or the query fails.
                if (da != null) da.Close();
            }
           
        }

        private DataSet pssOpenData()
        {
            string tbResult = Generic.GetTmpTableName();

            string outItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;

            sb.Length = 0;
            // Selects from check goods lines, joined to their check header, goods, customer and
            // price rows. DictSaleType and a second BuisnessMan alias, bsr, are joined for the
            // output list and the rights clause.
            sb.AppendLine("SELECT " + outItem);
            sb.AppendLine("INTO " + tbResult);
            sb.AppendLine("FROM  vn_CheckGoods cg  LEFT JOIN BuisnessMan bm on bm.BuisnessManID = cg.BusiManid");
            sb.AppendLine("INNER JOIN [vn_Check] a on cg.CheckID = a.CheckID");
            sb.AppendLine("INNER JOIN Goods g on g.Goods_No = cg.Goods_No");
            sb.AppendLine("INNER JOIN Customer ct on ct.Customer_ID = a.Customer_ID");
            sb.AppendLine("INNER JOIN vGoodsDpPrice vdp ON vdp.Customer_ID = a.Customer_ID AND vdp.Goods_No = cg.Goods_No");
            sb.AppendLine("LEFT JOIN DictSaleType dst ON ISNULL(cg.SaleTypeID,0)=dst.ID");
            sb.AppendLine("LEFT JOIN buisnessman bsr ON  cg.busimanid = bsr.buisnessmanID");
            sb.AppendLine("WHERE (cg.BusiManid <> '' AND cg.BusiManid IS NOT NULL)");

            // Both bounds are inclusive, and .Date drops any time part of the input values before
            // they are written into the SQL text.
            sb.AppendFormat("AND  a.Checkdate<='{0}' AND a.Checkdate>='{1}' \n", EndDate.Date, BeginDate.Date);
            sb.AppendFormat("AND EXISTS(SELECT 1 FROM {0} WHERE ID=a.Customer_ID) \n",tbCustomerFilter);
            sb.AppendFormat("AND EXISTS(SELECT 1 FROM {0} WHERE ID=cg.Goods_No) \n",tbGoodsFilter);
            if (hasBuisnessManFilter)
            {
                sb.AppendFormat("AND EXISTS(SELECT 1 FROM {0} WHERE ID=cg.BusiManid) \n",tbBuisnessManFilter);
            }
            //批发和退货的数据 或者 零售订单中的批发和退货

            sb.AppendLine(" AND ( (A.RetailOrderID IS NULL OR A.RetailOrderID = '' OR ( cg.Status = '退货' ) ");
            // AND binds more tightly than OR, so a row is kept when RetailOrderID is NULL or
            // empty, or when the line is a 退货 line whose retail order has SaleTypeID 1 or 2.
            sb.AppendLine(" AND EXISTS(SELECT 1 FROM KS2_RetailOrder  WHERE RetailOrderID=A.RetailOrderID AND ISNULL(SaleTypeID,0) IN (1,2)  ) ) )");

            // Without a salesman filter, a line is kept only when its salesman has no CustomerID,
            // when that CustomerID is among the user's RightCust customers, or when the user has a
            // '全部' RightCust entry.
            if (!hasBuisnessManFilter)//如果选择了营业员条件，就没有空的营业员信息
            { 
                sb.AppendLine("and ((cg.busimanid IS NULL OR cg.busimanid = '') ");
                // 如果营业员的客户ID为空 或者 客户ID是全部，则不判断权限!!!!
                sb.AppendLine("OR (bsr.CustomerID IS NULL OR bsr.CustomerID = '') ");
                // A blank user number is matched against RightCust rows whose UserNo is empty.
                if (string.IsNullOrWhiteSpace(_UserNo))
                {
                    sb.AppendLine(" OR (bsr.CustomerID in (select customer_id from RightCust where UserNo =''))");
                    sb.AppendLine("OR  EXISTS ( SELECT * FROM   RightCust WHERE  userNo = '' AND Customer_Id = '全部' ))  ");
                }
                else
                {
                    // Quotes are doubled so the user number stays inside the SQL string literal.
                    string userNo = _UserNo.Replace("'", "''");
                    sb.AppendFormat(" OR (bsr.CustomerID in (select customer_id from RightCust where UserNo ='{0}')) \n ", userNo);
                    sb.AppendFormat("OR  EXISTS ( SELECT * FROM   RightCust WHERE  userNo = '{0}' AND Customer_Id = '全部' ))  \n",userNo);
                }
            }
            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);

            da.ExecuteNonQuery(sb.ToString());

            // The SELECT INTO result table is handed to the paging helper, which builds the
            // returned DataSet.
            DataSet ds = Generic.BuildPageDataTable(da, tbResult);

            return ds;
 
        }

    }
}
