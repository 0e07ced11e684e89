/*
 * Builds a table comparing each customer's total posted sales with the part paid on member cards,
 * using the Check/CheckGoods and CheckL/CheckLGoods tables. A caller sets DsCondition and UserNo,
 * then calls Calculate. Calculate opens one connection in InitData, which also turns the filter
 * tables into temp tables on the server. GetCheck then fills a scratch table, and GetResult reads
 * it back through the caller's output items. The private steps share the connection, the
 * StringBuilder and the filter and date fields, so they only work in that order.
 */
using System.Data;
using System.Text;

using Dorvitec.DB;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 消费对比分析
    /// </summary>
    public class RptConsumptionPre
    {
        /// <summary>
        /// Shared buffer for every SQL text in the class; each step clears it with Length = 0
        /// before building, otherwise the previous statement's text would be sent again in front of
        /// the new one.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Holds the caller's condition tables (CustomerFilter, CustomerVipFilter, OtherFilter,
        /// OutItem); it must be set before Calculate, since InitData reads its Tables without a
        /// null check.
        /// </summary>
        private DataSet _DsCondition = null;
        private string _UserNo = null;

        public System.Data.DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo { 
            set { _UserNo = value; }
        }

        /// <summary>
        /// Created in InitData with one connection opened on it; every later statement, including
        /// each SELECT ... INTO of a temp table, goes through this same connection until
        /// Calculate's finally block disposes it.
        /// </summary>
        private DataAccess da;
        /// <summary>
        /// 中间临时表：客户过滤
        /// </summary>
        private string dtCustomerFilter = "";
        /// <summary>
        /// Name of the temp table of permitted member cards; InitData may delete rows from it when
        /// a Customer_ID is given, and GetCheck applies it only to the card-paid half and only when
        /// the name is not empty.
        /// </summary>
        private string dtCustomerVipFilter = "";
        /// <summary>
        /// 中间表：总销售
        /// </summary>
        private string tbBillData = "";

        OutItemHelper outItemHelper;
        /// <summary>
        /// EndDate and BeginDate keep the OtherFilter values with single quotes doubled, because
        /// they are pasted inside SQL string literals; null means no bound on that side.
        /// </summary>
        private string EndDate = null;
        private string BeginDate = null;
        /// <summary>
        /// Kept as read; its quotes are doubled at the point where it goes into SQL.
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

            //客户过滤表
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                dtCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                dtCustomerFilter = Generic.GetCustomerFilterByRight(da, null,_UserNo);
            }
            // The index on ID serves the EXISTS lookups by ID that all four sales queries in
            // GetCheck run against this table; the statement needs the returned table to have an
            // ID column.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtCustomerFilter));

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
                // Only the first row with each ID is used; a missing row leaves the field null, so
                // that condition is not added to the queries.
                drSearch = dtTemp.Select("ID = 'DateEnd'");
                if (drSearch.Length != 0)
                {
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
                // Deleting in place means every later query that checks dtCustomerVipFilter sees
                // only the narrowed card list.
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
            // InitData must come first because it sets da, the filter table names, the dates and
            // outItemHelper. The finally block runs even when a step throws, and its null checks
            // cover a failure before da or its connection exists.
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                if (da != null && da.Connection != null) da.Connection.Dispose();
            }
        }

        /// <summary>
        /// 消费对比分析
        /// </summary>
        /// <returns></returns>

        private System.Data.DataSet pssOpenData()
        {
            // A new temp name per run; the new StringBuilder replaces the buffer InitData used.
            tbBillData = Generic.GetTmpTableName();
            sb = new StringBuilder();

            GetCheck(tbBillData);
            
            System.Data.DataSet dsResult = GetResult(tbBillData);

            dsResult.AcceptChanges();
            return dsResult;
        }

        /// <summary>
        /// 销售总表
        /// </summary>
        private void GetCheck(string tbBillData)
        {
            // One batch: a SELECT ... INTO creates tbBillData with card-paid sales, then an INSERT
            // adds all sales. Each row fills only one of Amount and VIPAmount, so summing both per
            // customer gives total and card-paid spend side by side.
            sb.Length = 0;
            sb.AppendLine("select a.Customer_ID,a.CheckDate");
            // SUM(0*DiscountPrice) is zero for non-null prices, but unlike a literal 0 it gives
            // the Amount column that SELECT ... INTO creates the numeric type of the price
            // expression, so the amounts the INSERT adds keep their decimals.
            sb.AppendLine(",sum(0*b.DiscountPrice) as Amount");
            // A null or blank VIP_Card gives 0; because the CASE reads VIP_Card outside an
            // aggregate, VIP_Card has to be in the GROUP BY, which splits each customer and date
            // into one row per card.
            sb.AppendLine(",case when isnull(a.VIP_Card,'')='' then 0 else sum(b.Quantity*b.DiscountPrice) end as VIPAmount");
            // INTO may only appear in the first SELECT of a UNION ALL; the table it creates also
            // receives the CheckL rows below.
            sb.AppendLine("into "+tbBillData);
            sb.AppendLine("from [Check] a ");
            sb.AppendLine("inner join  CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n ", dtCustomerFilter);
            // When the card filter applies, checks without a card fail this EXISTS and drop out.
            // Example: 100 on card V1 plus 50 without a card on one day gives (0, 100) here, and
            // the INSERT adds (100, 0) and (50, 0), so the sums are Amount 150 and VIPAmount 100.
            if (!string.IsNullOrEmpty(dtCustomerVipFilter)) sb.AppendLine(string.Format("and exists(Select 1 from {0} vip1 where vip1.[ID] = a.VIP_Card)", dtCustomerVipFilter));
            if (!string.IsNullOrEmpty(BeginDate)) sb.AppendFormat(" and a.checkdate >= '{0}' ", BeginDate);
            if (!string.IsNullOrEmpty(EndDate)) sb.AppendFormat(" and a.checkdate <= '{0}' ", EndDate);
            sb.AppendLine("group by a.Customer_ID,a.CheckDate,a.VIP_Card");

            sb.AppendLine("UNION ALL");

            sb.AppendLine("select a.Customer_ID,a.CheckDate");
            sb.AppendLine(",sum(0*b.DiscountPrice) as Amount");
            sb.AppendLine(",case when isnull(a.VIP_Card,'')='' then 0 else sum(b.Quantity*b.DiscountPrice) end as VIPAmount");
            sb.AppendLine("from [CheckL] a ");
            sb.AppendLine("inner join  CheckLGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n ", dtCustomerFilter);
            if (!string.IsNullOrEmpty(dtCustomerVipFilter)) sb.AppendLine(string.Format("and exists(Select 1 from {0} vip1 where vip1.[ID] = a.VIP_Card)", dtCustomerVipFilter));
            if (!string.IsNullOrEmpty(BeginDate)) sb.AppendFormat(" and a.checkdate >= '{0}' ", BeginDate);
            if (!string.IsNullOrEmpty(EndDate)) sb.AppendFormat(" and a.checkdate <= '{0}' ", EndDate);
            sb.AppendLine("group by a.Customer_ID,a.CheckDate,a.VIP_Card");

            // Total-sales half: no card filter, so every posted check of a permitted customer
            // within the dates counts toward Amount; it relies on the SELECT ... INTO earlier in
            // this same batch having created the table.
            sb.AppendLine("insert into "+tbBillData);
            sb.AppendLine("select a.Customer_ID,a.CheckDate");
            sb.AppendLine(",sum(b.Quantity*b.DiscountPrice) as Amount");
            sb.AppendLine(",0 as VIPAmount");
            sb.AppendLine("from [Check] a ");
            sb.AppendLine("inner join  CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n ", dtCustomerFilter);
            if (!string.IsNullOrEmpty(BeginDate)) sb.AppendFormat(" and a.checkdate >= '{0}' ", BeginDate);
            if (!string.IsNullOrEmpty(EndDate)) sb.AppendFormat(" and a.checkdate <= '{0}' ", EndDate);
            sb.AppendLine("group by a.Customer_ID,a.CheckDate,a.VIP_Card");

            sb.AppendLine("UNION ALL");

            sb.AppendLine("select a.Customer_ID,a.CheckDate");
            sb.AppendLine(",sum(b.Quantity*b.DiscountPrice) as Amount");
            sb.AppendLine(",0 as VIPAmount");
            sb.AppendLine("from [CheckL] a ");
            sb.AppendLine("inner join  CheckLGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n ", dtCustomerFilter);
            if (!string.IsNullOrEmpty(BeginDate)) sb.AppendFormat(" and a.checkdate >= '{0}' ", BeginDate);
            if (!string.IsNullOrEmpty(EndDate)) sb.AppendFormat(" and a.checkdate <= '{0}' ", EndDate);
            sb.AppendLine("group by a.Customer_ID,a.CheckDate,a.VIP_Card");

            // Both halves go to the server as one batch through a single call.
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 结果返回
        /// </summary>
        private System.Data.DataSet GetResult(string tbBillData)
        {

            // Here OutItem alone forms the whole select list, and GroupItem and OrderItem are
            // appended as complete clauses, so the report's columns, grouping and order all come
            // from the caller's output-item settings.
            string OutItem = outItemHelper.OutItem ;
            
            sb.Length = 0;
            sb.AppendLine("select "+OutItem);
           
            sb.AppendFormat("from {0} t1 \n",tbBillData); 
            sb.AppendLine(@"inner join Customer ct on ct.Customer_ID=t1.Customer_ID");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);

            System.Data.DataSet dsResult = da.ExecuteQueryDataSet(sb.ToString());
            dsResult.Tables[0].TableName = "ReportData";
            return dsResult;
        }
        #endregion
    }
}
