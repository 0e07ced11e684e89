/*
 * Builds a cost-adjustment report. Calculate first opens a connection and resolves the
 * cost-account filter table for UserNo. It then runs one SELECT ... INTO a temp table, joining
 * adjustment headers, their lines, goods, cost accounts and the operator and poster user rows, and
 * returns that table through Generic.BuildPageDataTable. DsCondition and UserNo must be set before
 * Calculate. DsCondition supplies an OutItem table for the output columns, grouping and ordering,
 * and may supply CostAccountFilter and OtherFilter tables.
 */
using System;
using System.Data;
using Dorvitec.DB;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 成本调整查询
    /// </summary>
    public class RptCostAdjust
    {
        /// <summary>
        /// Write-only input holding the condition tables. It is read by InitData and
        /// GetOtherFilterString.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// Prepares the connection, filter table and output layout that pssOpenData needs.
        /// ManualConnection is switched on here before opening and switched back off in pssOpenData
        /// after Close.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();

            #region 获取过滤列表

            // Without a CostAccountFilter table the helper receives null in its place, but it
            // still receives UserNo.
            if (_DsCondition.Tables.Contains("CostAccountFilter"))
            {
                tbCostAccountFilter = Generic.GetCostAccountsFilterByRight(da, _DsCondition.Tables["CostAccountFilter"], _UserNo);
            }
            else
            {
                tbCostAccountFilter = Generic.GetCostAccountsFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column of the returned table, which the EXISTS test in pssOpenData
            // probes once per adjustment row.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCostAccountFilter));
            #endregion

            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算表格
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // InitData must run first because pssOpenData uses da, tbCostAccountFilter and
            // outItemHelper, which InitData fills.
            InitData();
            return pssOpenData();
        }
        /// <summary>
        /// 打开数据
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Runs after InitData because it creates its parameters through da.
            string strWhere = GetOtherFilterString(ref lstPs);

            string tbResult = Generic.GetTmpTableName();
            // sb is a shared field, so it is cleared before the statement is built.
            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItemHelper.OutItem);
            sb.AppendLine(" INTO " + tbResult);
            sb.AppendLine(" FROM CostAdjust a ");
            sb.AppendLine("    INNER JOIN CostAdjustAdd b ON a.CostAdjustID=b.CostAdjustID");
            sb.AppendLine("    INNER JOIN Goods g ON b.Goods_No=g.Goods_No");
            sb.AppendLine("    INNER JOIN CostAccount c ON a.CostAccountNo=c.CostAccountNo");
            sb.AppendLine("    LEFT JOIN [Right] R On A.Operator=R.UserNo  ");
            sb.AppendLine("    LEFT JOIN [Right] RG On A.PostUser=RG.UserNo  ");
            // The constant true condition lets every later condition, including those in strWhere,
            // start with AND.
            sb.AppendLine(" WHERE 1=1");
            sb.AppendFormat(" and Exists (select 1 from {0} where ID=a.CostAccountNo) \n", tbCostAccountFilter);
            sb.AppendLine(strWhere);
            // GroupItem and OrderItem are appended as given, after the WHERE conditions, so any
            // GROUP BY or ORDER BY keywords must come from the helper's text.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            DataAccess.CommandStruct cs;

            cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            // The query writes into tbResult and returns no rows itself; BuildPageDataTable reads
            // that table back.
            da.ExecuteNonQuery(cs);
            DataSet result = Generic.BuildPageDataTable(da, tbResult);

            da.Close();
            da.ManualConnection = false;
            return result;
        }

        /// <summary>
        /// 获取其他过滤条件 
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // With no OtherFilter table, no condition is added and lstPs stays empty.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
                return "";
            StringBuilder sb = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                string strValue = dr["Data"].ToString();
                // IDs are matched case-insensitively. Rows with any other ID are ignored.
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.CostAdjustDate >= @DateBegin");
                        IDataParameter ptDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws if the Data text is not a date, which stops the
                        // report before the query runs.
                        ptDateBegin.Value = DateTime.Parse(strValue);
                        lstPs.Add(ptDateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.CostAdjustDate <= @DateEnd");
                        IDataParameter ptDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        ptDateEnd.Value = DateTime.Parse(strValue);
                        lstPs.Add(ptDateEnd);
                        break;
                    case "posted":
                        sb.AppendLine("     AND a.posted = @posted");
                        IDataParameter ptPosted = da.AddParameter("@posted", DataAccess.DataType.Int);
                        ptPosted.Value = strValue;
                        lstPs.Add(ptPosted);
                        break;
                }
            }
            return sb.ToString();
        }

        private OutItemHelper outItemHelper = new OutItemHelper();
        private DataSet _DsCondition;
        private string _UserNo;
        private DataAccess da;
        /// <summary>
        /// Name of the filter temp table, set in InitData and used in the EXISTS test of the main
        /// query.
        /// </summary>
        private string tbCostAccountFilter = "";
        private StringBuilder sb = new StringBuilder();
    }
}
