/*
 * Builds a report of posted checks that have a CheckAlipay record, limited to the customers the
 * user may see and to an optional date range. Calculate runs InitData, which opens one manual
 * connection, resolves and indexes the customer filter table, and reads the date bounds and output
 * column settings. pssOpenData then calls GetResultData, which totals each check's sale amount
 * into a temp table and selects the configured columns from it joined to CheckAlipay. All steps
 * share the connection, the filter table name and the StringBuilder, and Calculate closes the
 * connection in its finally block. DsCondition and UserNo must be set before Calculate.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptCheckAlipayDetail
    {
        /// <summary>
        /// Condition set with the CustomerFilter, OtherFilter and OutItem tables; write-only, and
        /// InitData dereferences it, so it must be set first.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;
        private DataAccess da;
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Despite the prefix, holds a string: the filter table name returned by
        /// GetCustomerFilterByRight, used as a table in the EXISTS clause.
        /// </summary>
        private string dtCustomerFilter = "";
        private OutItemHelper outItemHelper;
        /// <summary>
        /// Raw Data strings from OtherFilter; they stay null when the row is missing, which drops
        /// that bound from the query.
        /// </summary>
        private string BeginDate, EndDate;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        private void InitData()
        {
            // The connection is opened once here and reused by every later statement until
            // Calculate closes it.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //过滤客户
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                dtCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                dtCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table's ID column, which GetResultData probes once per check row
            // through EXISTS.
            da.ExecuteNonQuery(string.Format(
                "CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]",
                dtCustomerFilter));
            //其他过滤条件赋值
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
                // Only the first matching row's Data is used.
                DataRow[] drs = dtOtherFilter.Select("ID = 'DateEnd'");
                if (drs.Length != 0)
                {
                    EndDate = drs[0]["Data"].ToString();
                }
                drs = dtOtherFilter.Select("ID = 'DateBegin'");
                if (drs.Length != 0)
                {
                    BeginDate = drs[0]["Data"].ToString();
                }
            }

            // The helper's OutItem, GroupItem and OrderItem strings are spliced verbatim into the
            // final query.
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
                // Closes the connection even when a query throws; the null check covers a failure
                // before InitData assigned da.
                if (da != null) da.Close();
            }
        }
        /// <summary>
        /// 数据处理
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            sb = new StringBuilder();
            DataSet ds = GetResultData();
            // Marks every row unchanged, so callers see no pending changes in the returned set.
            ds.AcceptChanges();
            return ds;
        }
        #region 取结果集
        /// <summary>
        /// 取结果集
        /// </summary>
        /// <returns></returns>
        private DataSet GetResultData()
        {
            // Fresh temp table holding one row per check with its total.
            string tbBillData = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.Customer_ID, A.CheckID, A.Manual_ID, A.MachineID, A.CheckDate, ");
            // Nulls count as 0. Example: lines (2 × 10.5) and (1 × null) give 21 + 0 = 21.
            sb.AppendLine("        SUM(ISNULL(b.Quantity,0)*ISNULL(b.DiscountPrice,0)) As SaleAmount,");
            sb.AppendLine("        A.Operator, A.PostUser");
            sb.AppendLine(" INTO " + tbBillData);
            sb.AppendLine(" FROM vn_Check a ");
            sb.AppendLine("     INNER JOIN [vn_CheckGoods] b ON a.CheckID=b.CheckID");
            sb.AppendLine("     LEFT JOIN Customer ct ON a.Customer_ID=ct.Customer_ID");
            sb.AppendLine(" WHERE a.Posted=1 ");
            // Keeps only checks whose customer appears in the filter table.
            sb.AppendFormat(" and Exists (select 1 from {0} where ID=a.Customer_ID) \n",
                dtCustomerFilter);
            // Quotes are doubled before embedding, and both bounds are inclusive.
            if (!string.IsNullOrEmpty(BeginDate)) sb.AppendLine(" and a.CheckDate>='" + BeginDate.Replace("'", "''") + "'");
            if (!string.IsNullOrEmpty(EndDate)) sb.AppendLine(" and a.CheckDate<='" + EndDate.Replace("'", "''") + "'");
            sb.AppendLine(" GROUP BY A.Customer_ID, A.CheckID, A.Manual_ID, A.MachineID, A.CheckDate,");
            sb.AppendLine("         A.Operator, A.PostUser");
            da.ExecuteNonQuery(sb.ToString());

            //生成最终的结果集
            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItemHelper.OutItem);
            sb.AppendLine(" FROM " + tbBillData + " a ");
            // The inner join drops checks without a CheckAlipay row and repeats a check for each
            // matching row.
            sb.AppendLine("    INNER JOIN [CheckAlipay] b ON a.CheckID = b.CheckID");
            sb.AppendLine("    LEFT JOIN Customer ct ON a.Customer_ID=ct.Customer_ID");
            // r1 resolves the operator and r2 the posting user, for use in the output columns.
            sb.AppendLine("    LEFT JOIN [Right] r1 ON r1.UserNo=a.Operator");
            sb.AppendLine("    LEFT JOIN [Right] r2 ON r2.UserNo=a.PostUser");

            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            DataSet dsResult = da.ExecuteQueryDataSet(sb.ToString());
            // Callers look the result up by the name ReportData.
            dsResult.Tables[0].TableName = "ReportData";
            return dsResult;
        }

        #endregion
    }
}
