/*
 * For each member card, shows spending and the latest purchase date per selling customer (the
 * check's Customer_ID), with each group's share of the card's total. Calculate runs InitData to
 * open one connection and resolve the permitted cards, the dates and an optional Customer_ID.
 * pssOpenData then sums posted Check and CheckL sales per card and selling customer and totals
 * them per card. GetResult joins both back to the CustomerVIP rows. The connection, buffer, filter
 * name and dates are shared fields set in InitData, so the steps must run in that order.
 */
using System.Data;
using System.Text;

using Dorvitec.DB;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 会员消费门店
    /// </summary>
    public class RptConsumptionVenues
    {

        /// <summary>
        /// Shared SQL buffer, cleared before each statement.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private DataSet _DsCondition = null;
        private string _UserNo = null;

        public System.Data.DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        private DataAccess da;
        /// <summary>
        /// Name of the permitted-card temp table; GetVIPCheck and GetResult only apply it when the
        /// name is not empty.
        /// </summary>
        private string dtCustomerVipFilter = "";

        OutItemHelper outItemHelper;
        private string EndDate = null;
        private string BeginDate = null;
        /// <summary>
        /// Kept as read; quotes are doubled where it is put into SQL.
        /// </summary>
        private string Customer_ID = null;

        #region private

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            //会员过滤表
            if (_DsCondition.Tables.Contains("CustomerVipFilter"))
            {
                dtCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVipFilter"], _UserNo);
            }
            else
            {
                dtCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }

            //其他参数条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtTemp = _DsCondition.Tables["OtherFilter"];
                System.Data.DataRow[] drSearch;
                drSearch = dtTemp.Select("ID = 'DateEnd'");
                if (drSearch.Length != 0)
                {
                    // Quotes are doubled because the dates are pasted inside SQL string literals;
                    // a missing row leaves that date bound off.
                    EndDate = drSearch[0]["Data"].ToString().Replace("'", "''");
                }
                drSearch = dtTemp.Select("ID = 'DateBegin'");
                if (drSearch.Length != 0)
                {
                    BeginDate = drSearch[0]["Data"].ToString().Replace("'", "''");
                }
                drSearch = dtTemp.Select("ID = 'Customer_ID'");
                if (drSearch.Length != 0)
                {
                    Customer_ID = drSearch[0]["Data"].ToString();
                }
            }
            //会员过滤处理
            if (!string.IsNullOrEmpty(Customer_ID))
            {
                string strTemp = Generic.GetTmpTableName();
                string strVipUseGroup = ConvertService.ConvertToString(Generic.GetScaleData(da, "Customer", "Customer_ID", Customer_ID, "VipUseGroup"));

                sb.Length = 0;
                sb.AppendLine(" SELECT Vip ");
                sb.AppendLine(" INTO [" + strTemp + "]");
                sb.AppendLine(" FROM CustomerVip A");
                sb.AppendLine(" WHERE Customer_ID = '" + Customer_ID.Replace("'", "''") + "'");
                sb.AppendLine("    OR EXISTS( SELECT 1 FROM Customer WHERE Customer_ID = A.Customer_ID AND VipUseGroup = '" + (strVipUseGroup ?? "").Replace("'", "''") + "')");
                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                sb.AppendLine("DELETE FROM  [" + dtCustomerVipFilter + "]");
                sb.AppendLine("WHERE NOT EXISTS( SELECT 1 FROM [" + strTemp + "] A WHERE A.VIP = ID)");
                da.ExecuteNonQuery(sb.ToString());
            }
            /// 输出项
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }


        /// <summary>
        /// 执行查询
        /// </summary>
        public DataSet Calculate()
        {
            // InitData must run before pssOpenData; the finally block closes the connection
            // through da even when a step throws, and the null check covers a failure before da is
            // created.
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                if (da != null) da.Close();
            }
        }

        /// <summary>
        /// 会员消费门店分析
        /// </summary>
        /// <returns></returns>

        private System.Data.DataSet pssOpenData()
        {
            // A fresh buffer replaces the one InitData used.
            sb = new StringBuilder();

            //会员销售中间表
            string tbVipCheck = Generic.GetTmpTableName();
            string tbVipCheckTotal = Generic.GetTmpTableName();

            // GetVIPCheck must create both tables before GetResult joins them.
            GetVIPCheck(tbVipCheck, tbVipCheckTotal);
            
            System.Data.DataSet dsResult = GetResult(tbVipCheck, tbVipCheckTotal);

            dsResult.AcceptChanges();
            return dsResult;
        }

        /// <summary>
        /// 会员销售表
        /// </summary>
        private void GetVIPCheck(string tbVipCheck, string tbVipCheckTotal)
        {
            ///创建 会员销售临时表
            string tbTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            // Rows are per card and selling customer; MAX(CheckDate) keeps the latest posted date
            // within the range, and unlike a filter on card expiry, every permitted card counts.
            sb.AppendLine("select a.VIP_Card,a.Customer_ID,MAX(a.CheckDate) as CheckDate");
            sb.AppendLine(",SUM(b.Quantity) as Quantity ");
            sb.AppendLine(",SUM(b.Quantity*b.DiscountPrice) as DiscountAmount ");
            sb.AppendLine("into "+tbTemp);
            sb.AppendLine("from [Check] a");
            sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("where a.Posted=1 ");

            if (!string.IsNullOrEmpty(dtCustomerVipFilter))
            {
                sb.AppendFormat("and exists (select 1 from {0} fv where fv.[ID]=a.VIP_Card) \n", dtCustomerVipFilter);
            }
            if (!string.IsNullOrEmpty(BeginDate))
            {
                sb.AppendFormat("and a.CheckDate>='{0}' \n", BeginDate);
            }
            if (!string.IsNullOrEmpty(EndDate))
            {
                sb.AppendFormat("and a.CheckDate<='{0}' \n",EndDate);
            }
            sb.AppendLine("group by a.VIP_Card,a.Customer_ID");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // CheckL sales go into the same temp table, so a card and customer pair can now have
            // two rows.
            sb.AppendLine("insert into "+tbTemp);
            sb.AppendLine("select a.VIP_Card,a.Customer_ID,MAX(a.CheckDate) as CheckDate");
            sb.AppendLine(",SUM(b.Quantity) as Quantity ");
            sb.AppendLine(",SUM(b.Quantity*b.DiscountPrice) as DiscountAmount ");
            sb.AppendLine("from [CheckL] a");
            sb.AppendLine("inner join CheckLGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("where a.Posted=1 ");
            if (!string.IsNullOrEmpty(dtCustomerVipFilter))
            {
                sb.AppendFormat("and exists (select 1 from {0} fv where fv.[ID]=a.VIP_Card) \n", dtCustomerVipFilter);
            }
            if (!string.IsNullOrEmpty(BeginDate))
            {
                sb.AppendFormat("and a.CheckDate>='{0}' \n", BeginDate);
            }
            if (!string.IsNullOrEmpty(EndDate))
            {
                sb.AppendFormat("and a.CheckDate<='{0}' \n", EndDate);
            }
            sb.AppendLine("group by a.VIP_Card,a.Customer_ID");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Merges the halves: dates take the later one and amounts add up; example: 400 from
            // Check and 200 from CheckL for one card and customer become one row with 600.
            sb.AppendLine("select VIP_Card,Customer_ID,MAX(CheckDate) as CheckDate");
            sb.AppendLine(",SUM(Quantity) as Quantity,SUM(DiscountAmount) as DiscountAmount");
            sb.AppendLine("into " + tbVipCheck);
            sb.AppendLine("from " + tbTemp);
            sb.AppendLine("group by VIP_Card,Customer_ID");
            da.ExecuteNonQuery(sb.ToString());
            da.ExecuteNonQuery("p_DropTable " + tbTemp);

            sb.Length = 0;
            // One row per card with its overall quantity and amount, the denominator of 占比.
            sb.AppendLine("select VIP_Card");
            sb.AppendLine(",SUM(Quantity) as Quantity,SUM(DiscountAmount) as DiscountAmount");
            sb.AppendLine("into "+tbVipCheckTotal);
            sb.AppendLine("from "+tbVipCheck);
            sb.AppendLine("group by VIP_Card");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 结果返回
        /// </summary>
        private System.Data.DataSet GetResult(string tbVipCheck, string tbVipCheckTotal)
        {

            string OutItem =outItemHelper.OutItem  ;
            // The comma is needed because OutItem follows the fixed columns.
            if (OutItem.Length > 0)
            {
                OutItem = "," + OutItem;
            }
            
            sb.Length = 0;
            sb.AppendLine("select a.VIP as 会员号,a.Name as 姓名, DATEDIFF(year,a.BirthDate,GETDATE())+1 as 年龄,a.VipGrade as 等级");
            // This column has no line break; the next line continues the same select list, and
            // OutItem's leading comma keeps the syntax valid.
            sb.AppendFormat(",MAX(t1.CheckDate) as 最近消费日期");
            sb.AppendLine(OutItem);
            sb.AppendLine(",case when isnull(MAX(t2.DiscountAmount),0)=0 then null");
            // Share is the group's amount over the card's total. With no extra grouping, all store
            // rows of a card form one group, e.g. 400+200 over 600 gives 1.00. Grouping by ct
            // columns splits it into 0.67 and 0.33. The result is null when the total is 0.
            sb.AppendFormat("  else cast(SUM(t1.DiscountAmount)/MAX(t2.DiscountAmount) as numeric(30,{0})) end as 占比 \n", 2);

            sb.AppendLine("from CustomerVIp a");
            // Joins the permitted-card table again when it is set, so only permitted cards are
            // listed.
            if (!string.IsNullOrEmpty(dtCustomerVipFilter))
            {
                sb.AppendFormat("inner join {0} fv on fv.[ID]=a.VIP \n", dtCustomerVipFilter);
            }
            sb.AppendFormat("INNER join {0} t1 on t1.VIP_Card=a.VIP \n", tbVipCheck);
            sb.AppendFormat("left join {0} t2 on t2.VIP_Card=a.VIP \n", tbVipCheckTotal);
            // ct is the selling customer of each t1 row and v the card row reached through t1; ct,
            // v, CV and CV2 are not used by the fixed columns, so only the caller's OutItem and
            // GroupItem can refer to them.
            sb.AppendLine("INNER join Customer ct on ct.Customer_ID=t1.Customer_ID");
            sb.AppendLine(" INNER JOIN CustomerVIP v ON t1.VIP_Card=v.VIP");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV ON a.CUSTOMER_ID=CV.CUSTOMER_ID");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV2 ON a.OriginalCustomer=CV2.CUSTOMER_ID");
            // Every non-aggregated fixed column is grouped, BirthDate included for the age
            // expression; the caller's GroupItem loses its leading GROUP BY and extends this list.
            sb.AppendLine("group by a.VIP,a.Name ,a.BirthDate,a.VipGrade");
            if (outItemHelper.GroupItem.Length > 0)
            {
                sb.AppendLine("," + outItemHelper.GroupItem.Replace("GROUP BY ", ""));
            }
            sb.AppendLine("order by a.VIP");
            System.Data.DataSet dsResult = da.ExecuteQueryDataSet(sb.ToString());
            // The first result table is renamed ReportData before the DataSet is returned.
            dsResult.Tables[0].TableName = "ReportData";
            return dsResult;
        }
        #endregion
    }
}
