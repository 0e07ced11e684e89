/*
 * Builds a points statement for each VIP member. InitData narrows the member filter by the user's
 * rights, reads an end date and an optional shop from OtherFilter, and trims the filter down to
 * that shop's members. pssOpenData then fills temp tables in a fixed order: the last settlement
 * date per member, consumption points from sales since that date, accumulated points from a stored
 * procedure, and manual adjustments since that date. GetResultData left-joins all of them onto
 * CustomerVIP. The consumption and adjustment steps read the settlement table, so GenerJieChuData
 * must run before them.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;

using Dorvitec.DB;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptPointsSearch
    {
        #region 成员字段
        #region Data definition
        StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Name of the member filter table returned by the rights helper; each query joins on it
        /// only when the name is not empty.
        /// </summary>
        string dtCustomerVipFilter = "";

        string tbBillData = "";

        /// <summary>
        /// Defaults to today's date in the current culture's short format; an OtherFilter row can
        /// replace it, and the steps parse it back with DateTime.Parse under the same culture.
        /// </summary>
        string EndDate = DateTime.Today.ToShortDateString();

        /// <summary>
        /// Temp table names, drawn fresh by GetTempTableName on every run, for the result shell,
        /// settlement dates, consumption, accumulated and adjustment points.
        /// </summary>
        private string strTbResult = "";

        private string strTbLJJiFei = "";

        private string strTbJieChu = "";

        private string strTbXFJiFei = "";

        private string strTbTZJiFei = "";
        #endregion

        #region DataBase definition
        private DataSet _DsCondition;

        private string _UserNo;

        DataAccess da;

        private OutItemHelper outItemHelper;

        /// <summary>
        /// Set only from an OtherFilter row with ID 'Customer_ID'; when it stays null or empty, the
        /// shop restriction in InitData is skipped.
        /// </summary>
        private string Customer_ID = null;
        #endregion
        #endregion

        #region 属性
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion
        #region 私有方法
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == System.Data.ConnectionState.Closed)
            {
                da.Open();
            }
            if (_DsCondition.Tables.Contains("CustomerVipFilter"))
            {
                this.dtCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVipFilter"], _UserNo);
            }
            else
            {
                this.dtCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }
            #region 控制
            // OtherFilter rows are keyed by ID with the value in the Data column, and only the
            // first match for each key is used.
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                System.Data.DataTable dt = _DsCondition.Tables["OtherFilter"];
                System.Data.DataRow[] dr = dt.Select("ID = 'dateEnd'");
                if (dr.Length > 0)
                {
                    EndDate = dr[0]["Data"].ToString();
                }

                dr = dt.Select("ID = 'Customer_ID'");
                if (dr.Length > 0)
                {
                    Customer_ID = dr[0]["Data"].ToString();
                }
            }
            // Example: shop S01 with VipUseGroup G1 keeps the members issued by S01 plus the
            // members of any shop whose group is G1. The second statement then deletes every ID
            // not in that set from the filter table, so all later steps see only those members.
            // Single quotes are doubled before the values are spliced in.
            if (string.IsNullOrEmpty(Customer_ID) == false)
            {
               string tbShopVips= Generic.GetTmpTableName();

                string strVipUseGroup = ConvertService.ConvertToString(Generic.GetScaleData(da, "Customer", "Customer_ID", Customer_ID, "VipUseGroup"));
                sb.Length = 0;
                sb.AppendLine(" SELECT Vip ");
                sb.AppendLine(" INTO [" + tbShopVips + "]");
                sb.AppendLine(" FROM CustomerVip A");
                sb.AppendLine(" WHERE Customer_ID = '" + Customer_ID.Replace("'", "''") + "'");
                sb.AppendLine("    OR EXISTS( SELECT 1 FROM Customer WHERE Customer_ID = A.Customer_ID AND VipUseGroup = '" + (strVipUseGroup ?? "").Replace("'", "''") + "')");
                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                sb.AppendLine("DELETE FROM  ["+this.dtCustomerVipFilter+"]");
                sb.AppendLine("WHERE NOT EXISTS( SELECT 1 FROM ["+tbShopVips+"] A WHERE A.VIP = ID)");
                da.ExecuteNonQuery(sb.ToString());

            }
            #endregion
            // Read outside the OtherFilter checks, so the condition set must contain an OutItem
            // table.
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
                // Runs even when a step throws, so the connection opened in InitData is closed on
                // every path once da exists.
                if (da != null) da.Close();
            }
        }
        #endregion
        #region 方法
        /// <summary>
        /// 打开
        /// </summary>
        private DataSet pssOpenData()
        {
            // A new builder for each run; each step resets its Length before composing its own
            // statement.
            sb = new StringBuilder();

            this.GetTempTableName();
            //#1.创建临时表
            this.CreateTempTable();

            //#2.生成上期结存信息(会员、上期结存日期、上期结存总额)
            this.GenerJieChuData();

            //#3生成消费积分信息
            this.GenerXFJiFeiData();

            //#4生成累计积分
            this.GenerLJJiFeiData();

            //#5生成调整积分
            this.GenerTZJiFeiData();

            //#6从各临时表中抽取数据动态化处理
            DataSet dataReport = this.GetResultData();
            // Marks every loaded row as unchanged, so the DataSet reaches the caller with no
            // pending row states.
            dataReport.AcceptChanges();
            return dataReport;

        }

        private void GetTempTableName()
        {
            strTbResult = Generic.GetTmpTableName();
            strTbTZJiFei = Generic.GetTmpTableName();
            strTbLJJiFei = Generic.GetTmpTableName();
            strTbJieChu = Generic.GetTmpTableName();
            strTbXFJiFei = Generic.GetTmpTableName();
        }

        private void CreateTempTable()
        {
            sb.Length = 0;
            // SELECT TOP 0 ... INTO creates an empty table that takes the column types of the
            // listed source columns; the three-table FROM only supplies those types.
            sb.AppendLine("  SELECT TOP 0  ct.Customer_id 店铺编号,B.Quantity  本期销售数");
            sb.AppendLine("  , Amount 本期生意额, Amount 本期吊牌额, Amount 本月累计, Amount 本年累计 ");
            sb.AppendLine("  , Amount 上月生意额, Amount 去年同期生意额 ");
            sb.AppendLine("  INTO " + strTbResult + " ");
            sb.AppendLine("  FROM CheckGoods B ,Customer ct,Payment ");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// For each member, takes the latest SaveDate in vipintegralhis strictly before EndDate.
        /// Example: settlements on day 5 and day 20 with end date day 15 give day 5. A member with
        /// no earlier settlement gets no row here and therefore no row in the later inner joins.
        /// </summary>
        private void GenerJieChuData()
        {
            sb.Length = 0;
            sb.AppendLine(" SELECT A.VIP 会员号,MAX(SaveDate) 上期结存日期 ");
            sb.AppendLine("  INTO " + strTbJieChu + " FROM vipintegralhis A "); 
            if (!string.IsNullOrEmpty(this.dtCustomerVipFilter))
                sb.AppendLine("  INNER JOIN " + this.dtCustomerVipFilter + " B ON A.VIP=B.ID");
            // Style 23 renders yyyy-mm-dd, so comparing it as text with the same format orders
            // correctly by date.
            if (!string.IsNullOrEmpty(EndDate))
                sb.AppendLine(" WHERE CONVERT(VARCHAR(20),A.SaveDate,23)<'" + DateTime.Parse(EndDate).ToString("yyyy-MM-dd") + "' ");
            sb.AppendLine(" GROUP BY A.VIP ");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Sums Integral per member from both sale sources, Check/CheckGoods and
        /// CheckL/CheckLGoods. It counts checks dated after the member's settlement day through
        /// EndDate inclusive.
        /// </summary>
        private void GenerXFJiFeiData()
        {
            string TmpTableName = Generic.GetTmpTableName();
            // Distinct member and settlement pairs copied into their own temp table, which both
            // sales branches join against.
            da.ExecuteNonQuery("SELECT DISTINCT 会员号,上期结存日期 INTO " + TmpTableName + " FROM " + strTbJieChu + " ");
            sb.Length = 0;
            sb.AppendLine(" CREATE   TABLE " + strTbXFJiFei + "  ");
            sb.AppendLine(" ( ");
            sb.AppendLine(" 会员号 VARCHAR(30), ");
            sb.AppendLine(" 消费积分 VARCHAR(20) ");
            sb.AppendLine(" ) ");
            sb.AppendLine(" INSERT INTO  " + strTbXFJiFei + "  ");
            sb.AppendLine("  SELECT 会员号,SUM(ISNULL(消费积分,0)) 消费积分 FROM (  ");
            sb.AppendLine("  SELECT A.VIP_Card 会员号,B.Integral 消费积分 FROM [Check] A   ");
            sb.AppendLine(string.Format("  INNER JOIN {0} tmp ON a.VIP_Card=tmp.会员号", TmpTableName));
            sb.AppendLine(" INNER JOIN CheckGoods B ON A.CheckID=B.CheckID  ");
            // Adding 1 to the settlement datetime moves it one day forward, so checks on the
            // settlement day itself are left out. SQL Server converts the yyyy-mm-dd string on the
            // left to a datetime for the comparison.
            sb.AppendLine("  AND CONVERT(VARCHAR(20),A.CheckDate,23)>=(tmp.上期结存日期+1)");       
            if (!string.IsNullOrEmpty(EndDate))
                sb.AppendLine("  AND CONVERT(VARCHAR(20),A.CheckDate,23)<='" + DateTime.Parse(EndDate).ToString("yyyy-MM-dd") + "'  ");        
            // UNION ALL keeps identical rows from the two sources, so equal point values are all
            // counted.
            sb.AppendLine("  UNION ALL  ");
            sb.AppendLine(" SELECT A.VIP_Card 会员号,B.Integral 消费积分 FROM [CheckL] A   ");
            sb.AppendLine(string.Format("  INNER JOIN {0} tmp ON a.VIP_Card=tmp.会员号", TmpTableName));
            sb.AppendLine(" INNER JOIN CheckLGoods B ON A.CheckID=B.CheckID  ");
            sb.AppendLine("  AND CONVERT(VARCHAR(20),A.CheckDate,23)>=(tmp.上期结存日期+1)");      
            if (!string.IsNullOrEmpty(EndDate))
                sb.AppendLine("  AND CONVERT(VARCHAR(20),A.CheckDate,23)<='" + DateTime.Parse(EndDate).ToString("yyyy-MM-dd") + "'  ");        
            sb.AppendLine("  ) A  "); 
            sb.AppendLine("  GROUP BY 会员号 ");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Builds the member list: the filter table when there is one, otherwise every CustomerVip
        /// member. p_VipGetIntegral then receives that list's name, the end date and the name
        /// strTbLJJiFei, and GetResultData later reads VIP and IntegralAmount from that table. An
        /// empty EndDate falls back to today.
        /// </summary>
        private void GenerLJJiFeiData()
        {
            string TmpTableName = Generic.GetTmpTableName();
            if (!string.IsNullOrEmpty(this.dtCustomerVipFilter))
                da.ExecuteNonQuery("SELECT [ID] AS VIP INTO " + TmpTableName + " FROM " + this.dtCustomerVipFilter);
            else
                da.ExecuteNonQuery("SELECT [VIP] AS VIP INTO " + TmpTableName + " FROM CustomerVip");

            DateTime dEndDate = string.IsNullOrEmpty(EndDate) ? DateTime.Today : DateTime.Parse(EndDate);
            string sP1 = "EXEC   [p_VipGetIntegral] @VipTable = N'" + TmpTableName + "',@EndDate = N'" + dEndDate.ToString("yyyy-MM-dd") + "',@DataTable = N'" + strTbLJJiFei + "'";
            da.ExecuteNonQuery(sP1);
        }

        /// <summary>
        /// Sums VIPAddIntegral.Integral per member over the same window as the consumption points,
        /// from the day after the settlement through EndDate.
        /// </summary>
        private void GenerTZJiFeiData()
        {
            string TmpTableName = Generic.GetTmpTableName();
            da.ExecuteNonQuery("SELECT DISTINCT 会员号,上期结存日期 INTO " + TmpTableName + " FROM " + strTbJieChu + " ");
            sb.Length = 0;
            sb.AppendLine(" CREATE   TABLE " + strTbTZJiFei + "  ");
            sb.AppendLine(" ( ");
            sb.AppendLine(" 会员号 VARCHAR(30), ");
            sb.AppendLine(" 积分调整 VARCHAR(20) ");
            sb.AppendLine(" ) ");
            sb.AppendLine(" INSERT INTO  " + strTbTZJiFei + "  ");
            sb.AppendLine(" SELECT VIP 会员号,SUM(ISNULL(Integral,0))积分调整 FROM VIPAddIntegral  ");
            sb.AppendLine(string.Format("  INNER JOIN {0} tmp ON VIP=tmp.会员号", TmpTableName));
            // These date conditions sit in the INNER JOIN's ON clause, which for an inner join
            // filters the same way a WHERE clause would.
            sb.AppendLine(" AND CONVERT(VARCHAR(20),VipAddIntegral_Date,23)>=(tmp.上期结存日期+1) ");
            if (!string.IsNullOrEmpty(EndDate))
                sb.AppendLine(" AND CONVERT(VARCHAR(20),VipAddIntegral_Date,23)<='" + DateTime.Parse(EndDate).ToString("yyyy-MM-dd") + "'  ");        
            sb.AppendLine(" GROUP BY VIP ");
            da.ExecuteNonQuery(sb.ToString());
        }

        private DataSet GetResultData()
        {
            sb.Length = 0;
            // Age counts the year boundaries crossed since BirthDate, plus one. Example: born in
            // December and queried the next January gives 1 + 1 = 2.
            sb.AppendLine(" SELECT V.VIP 会员号,V.Name 姓名,DateDiff(yy,V.BirthDate,GETDATE())+1 年龄,V.VipGrade 等级,V.Customer_ID 发卡店铺  ");
            // The helper's column text is lower-cased and every "max" removed, so an aggregate
            // such as MAX(x) becomes (x), because this query has no GROUP BY.
            if (this.outItemHelper.OutItem != "") sb.AppendLine("," + this.outItemHelper.OutItem.ToLower().Replace("max", ""));        
            sb.AppendLine(" ,上期结存日期,消费积分,积分调整,IntegralAmount 累计积分 ");
            sb.AppendLine(" FROM CustomerVIP V  ");
            if (!string.IsNullOrEmpty(this.dtCustomerVipFilter))
                sb.AppendLine(" INNER JOIN " + this.dtCustomerVipFilter + " A ON V.VIP=A.[ID] ");
            sb.AppendLine(" LEFT JOIN Customer C ON V.Customer_ID=C.Customer_id ");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV2 ON V.OriginalCustomer=CV2.CUSTOMER_ID");
            // Left joins keep every member from the filter even when a temp table has no row for
            // them; those columns then read NULL.
            sb.AppendLine("  LEFT JOIN  " + strTbJieChu + " B ON V.VIP=B.会员号 ");
            sb.AppendLine("  LEFT JOIN   " + strTbXFJiFei + " D ON V.VIP=D.会员号 ");
            sb.AppendLine(" LEFT JOIN   " + strTbLJJiFei + " E ON V.VIP=E.VIP ");
            sb.AppendLine(" LEFT JOIN  " + strTbTZJiFei + " F ON V.VIP=F.会员号 ");
            DataSet dataReport = da.ExecuteQueryDataSet(sb.ToString());
            // The result table is named ReportData.
            dataReport.Tables[0].TableName = "ReportData";

            return dataReport;
        }
        #endregion
    }
}
