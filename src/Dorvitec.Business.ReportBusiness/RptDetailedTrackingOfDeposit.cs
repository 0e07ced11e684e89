/*
 * Produces a check-order tracking report for a date range. It covers each check order in range for
 * an allowed customer, the checks made against it and its payments, grouped by output fields the
 * caller chooses. Calculate opens one connection through InitData; pssOpenData then fills a
 * check-order table, derives a checks table from it, and joins both with payments and customers
 * into a final table returned as a paged DataSet. Each step resets the shared StringBuilder sb, so
 * the steps run one at a time in this order, and the connection is closed in Calculate's finally.
 */
using System;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Torvoza.Common.Dal;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 订金单详细跟踪
    /// </summary>
    class RptDetailedTrackingOfDeposit
    {
        private OutItemHelper outItemHelper = new OutItemHelper();
        
        /// <summary>
        /// 过滤条件
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        private DataSet _DsCondition;

        /// <summary>
        /// 操作人
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        private string _UserNo;
        /// <summary>
        /// Single connection opened by InitData and used by every query; Calculate closes it.
        /// </summary>
        private DataAccess da = null;

        /// <summary>
        /// 客户过滤
        /// </summary>
        string tbCustomerFilter = string.Empty;

        /// <summary>
        /// 拆分SQL语句
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// 时间段
        /// </summary>
        private DateTime _DateBegin;
        /// <summary>
        /// If OtherFilter has no dateBegin or dateEnd row, the matching field keeps
        /// DateTime.MinValue.
        /// </summary>
        private DateTime _DateEnd;

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == System.Data.ConnectionState.Closed)
            {
                da.Open();
            }

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table's ID column because GetCheckOrderData probes it with
            // EXISTS.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));


            // OtherFilter must be present; each date comes from the Data column of the row whose
            // ID is dateBegin or dateEnd.
            DataRow[] filterDateBegin = _DsCondition.Tables["OtherFilter"].Select("ID = 'dateBegin'");
            if (filterDateBegin.Length > 0)
            {
                _DateBegin = Convert.ToDateTime(filterDateBegin[0]["Data"].ToString());
            }
            DataRow[] filterDateEnd = _DsCondition.Tables["OtherFilter"].Select("ID = 'dateEnd'");
            if (filterDateEnd.Length > 0)
            {
                _DateEnd = Convert.ToDateTime(filterDateEnd[0]["Data"].ToString());
            }
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 取付款方式字段语句
        /// </summary>
        /// <returns></returns>
        private string GetFiledStr()
        {
            StringBuilder strSelect = new StringBuilder();
            sb.Length = 0;
            // Produces SQL text from a query: one SUM(CASE ...) column per payment type. The ID
            // and the name are quoted with QUOTENAME, and each column sums PayMoney from the p
            // alias that GetResult gives CheckOrderPay.
            sb.AppendLine("Select 'sum(case when p.PaymentID='+ QUOTENAME(rtrim(PaymentID), '''') + ' then p.PayMoney else 0 end) As '+ QUOTENAME(PaymentName, '''')");
            sb.AppendLine("From RetailPayment");
            sb.AppendLine("Group By RetailPayment.PaymentID,PaymentName");

            DataTable dt = da.ExecuteQueryDataTable(sb.ToString());

            if (dt != null && dt.Rows.Count > 0)
            {
                // Rows are joined with commas and no trailing comma; with no rows the result is an
                // empty string.
                for (int i = 1; i <= dt.Rows.Count; i++)
                {
                    strSelect.Append(dt.Rows[i - 1][0].ToString());

                    if (i != dt.Rows.Count)
                    {
                        strSelect.Append(",");
                    }
                }
            }
            return strSelect.ToString();
        }

        private void GetCheckOrderData(string tbCheckOrder)
        {
            sb.Length = 0;
            sb.AppendLine("Select a.CheckOrderID,SUM(a.Quantity) as Quantity,SUM(a.Quantity*a.DiscountPrice) as CheckOrderPrice, SUM(vg.DpPriceByBatch*a.Quantity) as DPTotal");
            sb.AppendLine(" ,b.Customer_ID,b.CheckOrderDate,b.Input_Date,b.Remark,b.Operator ");
            sb.AppendFormat(" into [{0}] ", tbCheckOrder);
            sb.AppendLine("From CheckOrderGoods as a ");
            sb.AppendLine("left join Checkorder as b");
            sb.AppendLine("on a.CheckOrderID = b.CheckOrderID");
            sb.AppendLine(" left join vGoodsDpPrice vg on vg.Customer_id=b.Customer_id and vg.Goods_no=a.Goods_no");
            // Dates are written into the SQL with default DateTime formatting, and both bounds are
            // inclusive.
            sb.AppendFormat(" Where b.CheckOrderDate >='{0}' and  b.CheckOrderDate<= '{1}' ",_DateBegin, _DateEnd);
            sb.AppendFormat(" and Exists (select 1 from {0} where ID=b.Customer_ID) \n",tbCustomerFilter);
            sb.AppendLine("Group by a.CheckOrderID");
            sb.AppendLine(" ,b.Customer_ID,b.CheckOrderDate,b.Input_Date,b.Remark,b.Operator ");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Reads tbCheckOrder, so it must run after GetCheckOrderData. The inner join keeps only
        /// orders that have checks, with one row per check totalling its discount amount and batch
        /// DP value.
        /// </summary>
        private void GetCheckData(string tbCheckOrder,string tbCheck)
        {
            sb.Length = 0;
            sb.AppendLine("Select c.CheckOrderID,v.CheckID,v.CheckDate,v.PostedDate,SUM(g.Quantity * g.DiscountPrice) as CheckPrice, SUM(vg.DpPriceByBatch*g.Quantity) as DPTotal");
            sb.AppendFormat(" into [{0}]  ", tbCheck);
            sb.AppendFormat(" From [{0}] as c ", tbCheckOrder);
            sb.AppendLine(" inner join vn_Check as v on c.CheckOrderID  = v.CheckOrderID ");
            sb.AppendLine(" left join vn_CheckGoods as g on v.CheckID = g.CheckID ");
            sb.AppendLine(" left join vGoodsDpPrice vg on vg.Customer_id=v.Customer_id and vg.Goods_no=g.Goods_no");
            sb.AppendLine(" group by  c.CheckOrderID,v.CheckID,v.CheckDate,v.PostedDate ");
            da.ExecuteNonQuery(sb.ToString());
        }

        private DataSet GetResult(string tbCheckOrder, string tbCheck)
        {
            //如何分组,统计哪些数据
            string outItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;

            // GetFiledStr runs before sb is cleared below because it reuses sb itself; its payment
            // columns replace the placeholder in the item list.
            if (outItem.Contains("#付款方式#"))
            {
                string payColumn = this.GetFiledStr();
                outItem = outItem.Replace("#付款方式#", payColumn);
            }

            string tbTemp = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" Select " + outItem);
            sb.AppendLine(" INTO " + tbTemp);
            sb.AppendFormat(" From [{0}] as tbCheckOrder ", tbCheckOrder);
            // The left joins keep check orders that have no checks or no payments in the result.
            sb.AppendFormat(" left join [{0}] as  tbCheck ", tbCheck);
            sb.AppendLine(" on tbCheckOrder.CheckOrderID = tbCheck.CheckOrderID ");
            sb.AppendFormat(" left join CheckOrderPay as p on tbCheckOrder.CheckOrderID = p.CheckOrderID ");
            sb.AppendFormat(" left join Customer on tbCheckOrder.Customer_ID = Customer.Customer_id ");
            sb.AppendLine(groupItem);
            da.ExecuteNonQuery(sb.ToString());

            DataSet ds = Generic.BuildPageDataTable(da, tbTemp);

            return ds;
        }

        /// <summary>
        /// 统计计算
        /// </summary>
        public DataSet Calculate()
        {
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                // Closes the connection whether InitData or the queries fail.
                if (da != null) da.Close();
            }
        }

        private DataSet pssOpenData()
        {
            string tbCheckOrder = Generic.GetTmpTableName();
            string tbCheck = Generic.GetTmpTableName();
            this.GetCheckOrderData(tbCheckOrder);
            this.GetCheckData(tbCheckOrder,tbCheck);
            DataSet ds = GetResult(tbCheckOrder,tbCheck);
            return ds;
        }
    }

}
