/*
 * Builds the "members with no consumption" report: a list of VIP members who have no posted sale
 * in CHECK or CHECKL within a date range. The caller sets DsCondition and UserNo, then calls
 * Calculate. Calculate opens one connection and runs InitData, which reads the filters, narrows a
 * member filter table and loads the extra output columns. It then runs GetResultData through
 * pssOpenData, which assembles one SQL statement. All of these steps share the instance's
 * connection and StringBuilder, and the finally block in Calculate closes the connection.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 未消费会员查询
    /// </summary>
    public class RptNoConsumption
    {
        #region 初始化参数据
        /// <summary>
        /// Shared SQL buffer; each query resets it with Length = 0 before appending, so leftovers
        /// from an earlier statement never leak into the next one.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private DataSet _DsCondition = null;
        private string _UserNo = null;
        private DataAccess da = null;
        /// <summary>
        /// Holds a table name, not a DataTable: it is spliced into the SQL as [name] and in joins
        /// on its ID column.
        /// </summary>
        private string dtCustomerVipFilter = "";
        private string tbBillData = "";
        private string strBeginT = "";
        private string strEndT = "";
        private OutItemHelper outItemHelper = null;
        public DataSet DsCondition
        {
            set
            {
                _DsCondition = value;
            }
        }
        public string UserNo
        {
            set
            {
                _UserNo = value;
            }
        }
        //截止时间
        private string EndDate;
        //起始时间
        private string BeginDate;
        //消费店铺
        private string Customer_ID;
        /// <summary>
        /// Must run before GetResultData because it fills the connection, dates, store filter and
        /// outItemHelper that the query needs. A null DsCondition throws here.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // Manual connection mode keeps one open connection across the statements, so the temp
            // tables created here stay visible to the later query.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // Without a CustomerVipFilter table, the helper is still called with null, so the
            // member filter table name can still be set from UserNo.
            if (_DsCondition.Tables.Contains("CustomerVipFilter"))
            {
                dtCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVipFilter"], _UserNo);
            }
            else
            {
                dtCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
                // Filter rows are key/value pairs: ID names the filter and Data holds its value.
                // When an ID repeats, only the first match is used.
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
                drs = dtOtherFilter.Select("ID = 'Customer_ID'");
                if (drs.Length != 0)
                {
                    Customer_ID = drs[0]["Data"].ToString();
                }
            }
            if (!string.IsNullOrEmpty(Customer_ID))
            {
                // When a store is chosen, this collects that store's members into a temp table.
                // Members of every store in the same VipUseGroup are added too.
                string tbVIP = Generic.GetTmpTableName();
                string groupID = ConvertService.ConvertToString(Generic.GetScaleData(da, "Customer", "Customer_ID", Customer_ID, "VipUseGroup"));
                sb.Length = 0;
                sb.AppendLine(" SELECT Vip ");
                sb.AppendLine(" INTO [" + tbVIP + "]");
                sb.AppendLine(" FROM CustomerVip A");
                sb.AppendLine(" WHERE Customer_ID = '" + Customer_ID.Replace("'", "''") + "'");
                // The group clause is added only when the store has a group, so the query falls
                // back to the single store otherwise.
                if (!string.IsNullOrEmpty(groupID)) sb.AppendLine("    OR EXISTS( SELECT 1 FROM Customer WHERE Customer_ID = A.Customer_ID AND VipUseGroup = '" + groupID.Replace("'", "''") + "')");
                da.ExecuteNonQuery(sb.ToString());
                sb.Length = 0;
                // Removes from the member filter table every member outside the collected set, so
                // later joins on this table see only the chosen store's members.
                sb.AppendLine("DELETE FROM  [" + dtCustomerVipFilter + "]");
                sb.AppendLine("WHERE NOT EXISTS( SELECT 1 FROM [" + tbVIP + "] A WHERE A.VIP = ID)");
                da.ExecuteNonQuery(sb.ToString());
            }
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        #endregion

        ///<summary>
        ///返回结果数据集
        ///</summary>
        public DataSet Calculate()
        {
            // The finally block closes the connection even when InitData or the query throws. If
            // DataAccess construction failed, da is still null and the close is skipped.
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
        ///打开报表数据
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            // A fresh buffer is created before the main query is assembled.
            sb = new StringBuilder();
            //获取报表结果数据集
            DataSet dsData = GetResultData();
            // Marks all loaded rows as unchanged, so consumers see no pending edits.
            dsData.AcceptChanges();
            return dsData;
        }

        //根据过滤条件得到的结果数据集
        private DataSet GetResultData()
        {
            //开始时间
            if (!string.IsNullOrEmpty(this.BeginDate))
            {
                // Dates are cut to the day: the begin date becomes midnight and the end date
                // 23:59:59. Missing bounds become 1900-1-1 and 2900-1-1, which leaves that side
                // effectively open.
                strBeginT = DateTime.Parse(this.BeginDate).ToString("yyyy-MM-dd") + " 00:00:00";
            }
            else
            {
                strBeginT = "1900-1-1 00:00:00";
            }
            //结束时间
            if (!string.IsNullOrEmpty(this.EndDate))
            {
                strEndT = DateTime.Parse(this.EndDate).ToString("yyyy-MM-dd") + " 23:59:59";
            }
            else
            {
                strEndT = "2900-1-1 00:00:00";
            }
            sb.Length = 0;
            // Days is the whole-day gap between the last consumption date and the end date. For
            // example, a last purchase 10 days before the end date gives 10. Members who never
            // bought get 0.
            sb.AppendLine(" SELECT 会员号,姓名,年龄,等级,发卡店铺,最后消费日期,天数=CASE WHEN ISNULL(最后消费日期,'')<>'' THEN DateDiff(dd,最后消费日期,'" + DateTime.Parse(strEndT).ToString("yyyy-MM-dd") + "') ELSE 0 END ");
            sb.AppendLine(" ,累计积分,V.UpdateTime 升级日期,Convert(Char(10),v.BirthDate,120) 生日日期,v.[Address] 地址,v.[Email] 邮箱,v.[MobileTel] 手机 ");
            // Extra columns from OutItem are lowercased and have "max" removed. For example,
            // "Max(C.Name) 店铺名" becomes "(c.name) 店铺名", so a plain column from the joined aliases
            // C, V, CV or CV2 is selected.
            if (outItemHelper.OutItem != "") sb.AppendLine("," + outItemHelper.OutItem.ToLower().Replace("max", ""));
            sb.AppendLine(" FROM(");
            // Age counts the calendar-year boundaries between birth and today, plus one. The
            // result can exceed the completed years of age.
            sb.AppendLine(" SELECT VIP 会员号,V.Name 姓名,DateDiff(yy,V.BirthDate,GETDATE())+1 年龄,V.VipGrade 等级 ");
            sb.AppendLine(" ,V.Customer_ID 发卡店铺");
            sb.AppendLine("  ,( ");
            sb.AppendLine(" SELECT CONVERT(VARCHAR(20),MAX(CheckDate),23) 最后消费日期 ");
            sb.AppendLine(" FROM( ");
            sb.AppendLine(" SELECT CheckDate FROM [CHECK] A ");
            sb.AppendLine(" WHERE ISNULL(VIP_Card,'')<>'' AND Posted=1  AND A.VIP_Card=V.VIP ");
            // Style 23 renders yyyy-mm-dd, so comparing these strings orders dates by day and
            // ignores the time of day.
            sb.AppendLine(" AND CONVERT(VARCHAR(20),CheckDate,23)<'" + DateTime.Parse(strEndT).ToString("yyyy-MM-dd") + "' ");
            sb.AppendLine(" UNION  ");
            sb.AppendLine(" SELECT CheckDate FROM [CHECKL] A ");
            sb.AppendLine(" WHERE ISNULL(VIP_Card,'')<>'' AND Posted=1  AND A.VIP_Card=V.VIP ");
            sb.AppendLine(" AND CONVERT(VARCHAR(20),CheckDate,23)<'" + DateTime.Parse(strEndT).ToString("yyyy-MM-dd") + "' ");
            sb.AppendLine(" ) A ");
            sb.AppendLine(" ) 最后消费日期 ");
            sb.AppendLine(" ,( ");
            sb.AppendLine(" SELECT SUM(ISNULL(Integral,0))累计积分 FROM ( ");
            sb.AppendLine(" SELECT ISNULL(B.Integral,0) Integral FROM [Check] A INNER JOIN CheckGoods B  ");
            sb.AppendLine(" ON A.CheckID=B.CheckID AND CONVERT(VARCHAR(20),A.CheckDate,23)<='" + DateTime.Parse(strEndT).ToString("yyyy-MM-dd") + "' ");
            sb.AppendLine(" AND A.Posted=1  ");
            sb.AppendLine(" AND A.VIP_Card=V.VIP ");
            sb.AppendLine(" UNION ALL  ");
            sb.AppendLine(" SELECT ISNULL(B.Integral,0) Integral FROM [CheckL] A INNER JOIN CheckLGoods B  ");
            sb.AppendLine("  ON A.CheckID=B.CheckID AND CONVERT(VARCHAR(20),A.CheckDate,23)<='" + DateTime.Parse(strEndT).ToString("yyyy-MM-dd") + "' ");
            sb.AppendLine(" AND A.Posted=1  ");
            sb.AppendLine(" AND A.VIP_Card=V.VIP) A ");
            sb.AppendLine(" ) 累计积分 ");
            // The core rule: a member is kept only when the member's card appears on no posted
            // CHECK or CHECKL row dated from the begin day through the end day. Blank cards are
            // excluded from the list.
            sb.AppendLine("  FROM CustomerVIP V WHERE V.VIP NOT IN( ");
            sb.AppendLine(" SELECT DISTINCT VIP_Card FROM [CHECK] A ");
            // When a filter table exists, the sale lists are limited to members in it as well.
            if (!string.IsNullOrEmpty(dtCustomerVipFilter)) sb.AppendLine(" INNER JOIN " + this.dtCustomerVipFilter + " B ON A.VIP_Card=B.[ID]  ");
            sb.AppendLine(" WHERE ISNULL(VIP_Card,'')<>'' AND Posted=1 ");
            sb.AppendLine(" AND CONVERT(VARCHAR(23),CheckDate,23)>='" + DateTime.Parse(strBeginT).ToString("yyyy-MM-dd") + "' AND CONVERT(VARCHAR(23),CheckDate,23)<='" + DateTime.Parse(strEndT).ToString("yyyy-MM-dd") + "'  ");
            sb.AppendLine("  UNION  ");
            sb.AppendLine(" SELECT DISTINCT VIP_Card FROM [CHECKL] A ");
            if (!string.IsNullOrEmpty(dtCustomerVipFilter)) sb.AppendLine(" INNER JOIN " + this.dtCustomerVipFilter + " B ON A.VIP_Card=B.[ID]  ");
            sb.AppendLine("  WHERE ISNULL(VIP_Card,'')<>'' AND Posted=1 ");
            sb.AppendLine("  AND CONVERT(VARCHAR(23),CheckDate,23)>='" + DateTime.Parse(strBeginT).ToString("yyyy-MM-dd") + "' AND CONVERT(VARCHAR(23),CheckDate,23)<='" + DateTime.Parse(strEndT).ToString("yyyy-MM-dd") + "'  ");
            sb.AppendLine("  )) A INNER JOIN Customer C ON A.发卡店铺=C.Customer_ID ");
            // This join removes members not in the filter table from the final result.
            if (!string.IsNullOrEmpty(dtCustomerVipFilter)) sb.AppendLine("INNER JOIN " + dtCustomerVipFilter + " E ON A.会员号=E.ID");
            sb.AppendLine(" LEFT JOIN CustomerVIP V ON A.会员号=V.VIP ");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV ON V.CUSTOMER_ID=CV.CUSTOMER_ID");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV2 ON V.OriginalCustomer=CV2.CUSTOMER_ID");
            sb.AppendLine(" ORDER BY  A.会员号 DESC,发卡店铺 DESC,最后消费日期 DESC");
            DataSet dsData = da.ExecuteQueryDataSet(sb.ToString());
            // Renames the first table to ReportData for callers.
            dsData.Tables[0].TableName = "ReportData";
            return dsData;
        }
    }
}
