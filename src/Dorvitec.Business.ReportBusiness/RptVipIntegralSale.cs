/*
 * Builds a per-member points summary over a date range, with opening balance, points earned from
 * sales, points offset or spent, manual adjustments and closing balance. InitData opens a
 * connection that stays open, puts the members this user may see into a table, and reads the date
 * range and output columns from the condition DataSet, so DsCondition (and UserNo where needed)
 * must be set before Calculate. Calculate creates a work table with one zeroed row per permitted
 * member. It then fills each column with an UPDATE joined to a table that one of the helper
 * methods has built, where each helper writes per-Vip totals into a table from
 * Generic.GetTmpTableName and returns that table's name. The requested columns are then selected
 * into a result table, which is handed to Generic.BuildPageDataTable.
 */
using System;
using Dorvitec.DB;
using System.Data;
using System.Text;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 会员积分汇总报表
    /// </summary>
    public class RptVipIntegralSale
    {
        /// <summary>
        /// Created in InitAccess with ManualConnection set, so every statement of one Calculate
        /// call runs on the same open connection and later statements can read the tables that
        /// earlier ones built.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Name of the final table that Calculate fills and pages.
        /// </summary>
        private string resultTable;
        /// <summary>
        /// Name of the table whose Vip column lists the members the report may include; set in
        /// InitData and joined on Vip by every query.
        /// </summary>
        private string customerVipTable;

        /// <summary>
        /// Read for its CustomerVip, OtherFilter and OutItem tables; InitData uses it without a
        /// null check, so it must be assigned before Calculate.
        /// </summary>
        private System.Data.DataSet _DsCondition;
        /// <summary>
        /// Used only when no CustomerVip rows are supplied, and embedded into SQL with single
        /// quotes doubled.
        /// </summary>
        private string _UserNo;

        public System.Data.DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }

        #region 初始化数据

        /// <summary>
        /// 是否手动连接
        /// </summary>
        private void InitAccess()
        {
            // ManualConnection must be set before the connection is assigned and opened, so that
            // the connection is held across the many ExecuteNonQuery calls that follow.
            da = new DataAccess();
            //初始化手动连接数据库
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();

        }
        /// <summary>
        /// 处理条件
        /// </summary>
        private void InitData()
        {
            InitAccess();
            StringBuilder sb = new StringBuilder();

            // 会员权限
            if (_DsCondition.Tables.Contains("CustomerVip") && _DsCondition.Tables["CustomerVip"].Rows.Count != 0)
            {
                // Supplied member rows are copied into a SQL table and used as the member set as
                // they are; the RightCust lookup below is not applied to them.
                customerVipTable = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["CustomerVip"]);
            }
            else
            {
                // With no CustomerVip rows, the set is built from CustomerVIP: a member is kept
                // when the user has a RightCust row for that member's Customer_ID, or a RightCust
                // row whose Customer_ID is '全部', which admits every member.
                customerVipTable = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine(" SELECT Vip AS Vip ");
                sb.AppendLine(string.Format(" INTO {0}", customerVipTable));
                sb.AppendLine(" FROM CustomerVIP a");
                // Doubling quotes keeps a user number such as a'b inside the literal as 'a''b'; a
                // null UserNo becomes an empty string.
                sb.AppendLine(string.Format("WHERE EXISTS(SELECT 1 FROM [RightCust] WHERE (Customer_ID = a.Customer_ID OR Customer_ID = '全部') AND UserNo = '{0}')", (_UserNo ?? string.Empty).Replace("'", "''")));
                da.ExecuteNonQuery(sb.ToString());
            }

            #region 时间范围
            Object objData;

            // These defaults make the range effectively open when OtherFilter is absent or a bound
            // is missing; with the default start, the opening-balance date becomes 1900-01-31.
            beginDate = new DateTime(1900, 2, 1);
            endDate = new DateTime(2900, 1, 1);
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
                // A bound replaces its default only when GetDataTableValue returns true and gives
                // a non-null value; Convert.ToDateTime throws if the value cannot be read as a
                // date.
                if (Generic.GetDataTableValue(dtOtherFilter, "BillDateBegin", out objData))
                {
                    if (objData != null)
                        beginDate = Convert.ToDateTime(objData);
                }
                if (Generic.GetDataTableValue(dtOtherFilter, "BillDateEnd", out objData))
                {
                    if (objData != null)
                        endDate = Convert.ToDateTime(objData);
                }
            }
            #endregion

            // The OutItem table is read whether or not it exists in the DataSet; the helper's
            // OutItem string becomes the SELECT list of the final query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        #endregion

        #region 计算

        /// <summary>
        /// Placeholder only; InitData replaces it before Calculate reads it.
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();
        private DateTime beginDate;
        private DateTime endDate;


        /// <summary>
        /// 计算
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {

            // Sets up the connection, member table, dates and output items that every following
            // statement relies on.
            InitData();

            //计算会员积分汇总
            StringBuilder sb = new StringBuilder();

            //插入会员信息，初始会员积分
            string strData = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.Vip");
            // UpSaveDate holds the day before the range start, formatted by Convert.ToString in
            // the current culture; the VARCHAR(10) cast keeps only its first ten characters.
            sb.AppendLine("     ,CAST('" + Convert.ToString(beginDate.AddDays(-1)) + "' AS VARCHAR(10)) AS UpSaveDate");
            sb.AppendLine("     ,CAST(0 AS NUMERIC(16,4)) AS UpIntegral");
            sb.AppendLine("     ,CAST(0 AS NUMERIC(16,4)) AS SaleIntegral");
            sb.AppendLine("     ,CAST(0 AS NUMERIC(16,4)) AS CounteractIntegral");
            sb.AppendLine("     ,CAST(0 AS NUMERIC(16,4)) AS AdjustIntegral");
            sb.AppendLine("     ,CAST(0 AS NUMERIC(16,4)) AS TotalIntegral");
            sb.AppendLine(string.Format(" INTO {0}", strData));
            sb.AppendLine(" FROM CustomerVip A ");
            // The inner join gives a row only to members found both in CustomerVip and in the
            // permitted table, and every amount starts at 0, so a member with no activity in a
            // category keeps 0 there.
            sb.AppendLine(string.Format(" INNER JOIN {0} B ON A.Vip = B.Vip", customerVipTable));
            da.ExecuteNonQuery(sb.ToString());

            //期初积分
            string upIntegralData = GetIntegralData(strData, Convert.ToString(beginDate.AddDays(-1).ToShortDateString()));

            sb.Length = 0;
            sb.AppendLine(" UPDATE A SET A.UpIntegral = B.IntegralAmount ");
            sb.AppendLine(string.Format(" FROM {0} A ", strData));
            sb.AppendLine(string.Format(" INNER JOIN {0} B ON A.Vip = B.Vip ", upIntegralData));
            // Each of these UPDATE ... INNER JOIN steps changes only members present in the
            // helper's table, so the others keep their initial 0.
            da.ExecuteNonQuery(sb.ToString());

            //销售积分
            string saleIntegralData = GetSaleIntegralData(strData, beginDate.ToShortDateString(),
                                                       endDate.ToShortDateString());
            sb.Length = 0;
            sb.AppendLine(" UPDATE A SET A.SaleIntegral = B.IntegralAmount");
            sb.AppendLine(string.Format(" FROM {0} A ", strData));
            sb.AppendLine(string.Format(" INNER JOIN {0} B ON A.Vip = B.Vip ", saleIntegralData));
            da.ExecuteNonQuery(sb.ToString());

            //抵消积分
            string counteractIntegralData = GetCounteractIntegralData(strData, beginDate.ToShortDateString(),
                                                                endDate.ToShortDateString());
            sb.Length = 0;
            sb.AppendLine(" UPDATE A SET A.CounteractIntegral = B.IntegralAmount");
            sb.AppendLine(string.Format(" FROM {0} A ", strData));
            sb.AppendLine(string.Format(" INNER JOIN {0} B ON A.Vip = B.Vip ", counteractIntegralData));
            da.ExecuteNonQuery(sb.ToString());

            //调整积分
            string addIntegralData = GetAddIntegralData(strData, beginDate.ToShortDateString(),
                                                        endDate.ToShortDateString());
            sb.Length = 0;
            sb.AppendLine(" UPDATE A SET A.AdjustIntegral = B.IntegralAmount");
            sb.AppendLine(string.Format(" FROM {0} A ", strData));
            sb.AppendLine(string.Format(" INNER JOIN {0} B ON A.Vip = B.Vip ", addIntegralData));
            da.ExecuteNonQuery(sb.ToString());

            //期末积分
            string totalIntegralData = GetIntegralData(strData, endDate.ToShortDateString());

            sb.Length = 0;
            sb.AppendLine(" UPDATE A SET A.TotalIntegral = B.IntegralAmount ");
            sb.AppendLine(string.Format(" FROM {0} A ", strData));
            sb.AppendLine(string.Format(" INNER JOIN {0} B ON A.Vip = B.Vip ", totalIntegralData));
            da.ExecuteNonQuery(sb.ToString());

            // The OutItem text is inserted verbatim, so its column references must use alias A for
            // the work table and B for CustomerVIP.
            string strOutItem = this.outItemHelper.OutItem;
            resultTable = Generic.GetTmpTableName();

            //插入数据
            sb.Length = 0;
            sb.AppendLine(string.Format(" SELECT {0}", strOutItem));
            sb.AppendLine(string.Format(" INTO {0}", resultTable));
            sb.AppendLine(string.Format(" FROM {0} A ", strData));
            sb.AppendLine(" INNER JOIN CustomerVIP B ON A.Vip = B.Vip");
            da.ExecuteNonQuery(sb.ToString());
            // The result table's name is handed to Generic.BuildPageDataTable, and the DataSet it
            // builds is what the report returns.
            DataSet dsResult = Generic.BuildPageDataTable(da, resultTable);

            return dsResult;
        }

        /// <summary>
        /// 获取会员积分
        /// </summary>
        /// <param name="strVipTable"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        private string GetIntegralData(string strVipTable, string endDate)
        {
            // Reused by Calculate for both the opening and the closing balance, which differ only
            // in the date passed.
            StringBuilder sb = new StringBuilder();
            string strResultTable = string.Empty;

            //提取结果数据
            strResultTable = Generic.GetTmpTableName();
            sb.Length = 0;
            // A batch that starts with a procedure name runs that procedure, so this calls
            // p_VipGetIntegral with the new table name, the member table and the date as quoted
            // text; Calculate then joins the named table on Vip and reads its IntegralAmount
            // column.
            sb.AppendLine(string.Format("p_VipGetIntegral @Datatable = '{0}', @VipTable = '{1}', @EndDate = '{2}'",
                                        strResultTable, strVipTable, endDate));
            da.ExecuteNonQuery(sb.ToString());

            return strResultTable;
        }

        /// <summary>
        /// 获取会员销售积分
        /// </summary>
        /// <param name="vipTable"></param>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        private string GetSaleIntegralData(string vipTable, string beginDate, string endDate)
        {
            StringBuilder sb = new StringBuilder();
            string strData = Generic.GetTmpTableName();
            sb.Length = 0;
            // UNION ALL keeps every bill from both [Check] and [CheckL], so a member with bills in
            // both tables has all of them summed; e.g. 30 points in one table and 20 in the other
            // give IntegralAmount 50.
            sb.AppendLine(" SELECT Vip,SUM(IntegralAmount) AS IntegralAmount ");
            sb.AppendLine(string.Format(" INTO {0}", strData));
            sb.AppendLine(" FROM (");
            sb.AppendLine(" SELECT A.Vip_Card AS Vip, A.IntegralAmount");
            sb.AppendLine(" FROM [Check] A ");
            sb.AppendLine(string.Format(" INNER JOIN {0} B ON A.Vip_Card = B.Vip", vipTable));
            // Both bounds are inclusive and are compared with CheckDate as quoted date text.
            sb.AppendLine(string.Format(" WHERE A.CheckDate >='{0}' AND A.CheckDate <= '{1}'", beginDate, endDate));
            sb.AppendLine(" UNION ALL ");
            sb.AppendLine(" SELECT A.Vip_Card AS Vip, A.IntegralAmount");
            sb.AppendLine(" FROM [CheckL] A ");
            sb.AppendLine(string.Format(" INNER JOIN {0} B ON A.Vip_Card = B.Vip", vipTable));
            sb.AppendLine(string.Format(" WHERE A.CheckDate >='{0}' AND A.CheckDate <= '{1}'", beginDate, endDate));
            sb.AppendLine(" ) Z ");
            sb.AppendLine(" GROUP BY Vip");
            da.ExecuteNonQuery(sb.ToString());
            return strData;
        }

        /// <summary>
        /// 获取会员抵消积分
        /// </summary>
        /// <param name="strVipTable"></param>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        private string GetCounteractIntegralData(string strVipTable, string beginDate, string endDate)
        {
            string strData = Generic.GetTmpTableName();
            StringBuilder sb = new StringBuilder();
            //销售单抵消积分
            sb.Length = 0;
            // Three sources are summed per member: offsets tied to [Check] bills, offsets tied to
            // [CheckL] bills, and VipIntegralExchange amounts. The third branch's Amount lands in
            // the Integral column because UNION ALL matches columns by position.
            sb.AppendLine(" SELECT Vip, SUM(Integral) AS IntegralAmount");
            sb.AppendLine(string.Format(" INTO {0}", strData));
            sb.AppendLine(" FROM (");
            sb.AppendLine(" SELECT B.Vip_Card AS Vip, A.Integral ");
            sb.AppendLine(" FROM CheckCounteractIntegral A ");
            sb.AppendLine(" INNER JOIN [Check] B ON A.[CheckID] = B.[CheckID]");
            // Offsets are dated by the CheckDate of their bill, not by any date of their own, and
            // EXISTS keeps each offset row once even if the member table lists a Vip twice.
            sb.AppendLine(string.Format(" WHERE EXISTS(SELECT * FROM {0} C WHERE B.Vip_Card = C.Vip)", strVipTable));
            sb.AppendLine(string.Format(" AND B.CheckDate >= '{0}' AND B.CheckDate <= '{1}'", beginDate, endDate));
            sb.AppendLine(" UNION ALL");
            sb.AppendLine(" SELECT B.Vip_Card AS Vip, A.Integral ");
            sb.AppendLine(" FROM CheckCounteractIntegral A ");
            sb.AppendLine(" INNER JOIN [CheckL] B ON A.[CheckID] = B.[CheckID]");
            sb.AppendLine(string.Format(" WHERE EXISTS(SELECT * FROM {0} C WHERE B.Vip_Card = C.Vip)", strVipTable));
            sb.AppendLine(string.Format(" AND B.CheckDate >= '{0}' AND B.CheckDate <= '{1}'", beginDate, endDate));
            sb.AppendLine(" UNION ALL ");
            sb.AppendLine(" SELECT A.Vip, A.Amount ");
            sb.AppendLine(" FROM VipIntegralExchange A ");
            sb.AppendLine(string.Format(" WHERE EXISTS(SELECT * FROM {0} B WHERE A.VIP = B.Vip)", strVipTable));
            // Exchanges are dated by their own ExchangeDate.
            sb.AppendLine(string.Format(" AND A.ExchangeDate >= '{0}' AND A.ExchangeDate <= '{1}'", beginDate, endDate));
            sb.AppendLine(") Z ");
            sb.AppendLine(" GROUP BY Vip");
            da.ExecuteNonQuery(sb.ToString());

            return strData;
        }

        /// <summary>
        /// 获取会员调整积分
        /// </summary>
        /// <param name="strVipTable"></param>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        private string GetAddIntegralData(string strVipTable, string beginDate, string endDate)
        {
            string strData = Generic.GetTmpTableName();
            StringBuilder sb = new StringBuilder();

            //会员积分调整单积分
            sb.Length = 0;
            // Manual adjustments from VIPAddIntegral are summed per member within the inclusive
            // range on VIPAddIntegral_Date.
            sb.AppendLine(" SELECT A.Vip, SUM(Integral) AS IntegralAmount");
            sb.AppendLine(string.Format(" INTO {0}", strData));
            sb.AppendLine(" FROM VIPAddIntegral A ");
            sb.AppendLine(string.Format(" WHERE EXISTS(SELECT * FROM {0} B WHERE A.Vip = B.Vip)", strVipTable));
            sb.AppendLine(string.Format(" AND A.VIPAddIntegral_Date >= '{0}' AND A.VIPAddIntegral_Date <= '{1}'", beginDate, endDate));
            sb.AppendLine(" GROUP BY A.Vip");
            da.ExecuteNonQuery(sb.ToString());
            return strData;
        }

        #endregion
    }
}
