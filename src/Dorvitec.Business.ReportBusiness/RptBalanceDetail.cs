/*
 * Builds a stored-value statement for one member as a table. It holds an opening balance row, one
 * row per posted check that pays from the balance, one row per posted recharge, and a closing
 * balance row. Calculate first runs InitData, which opens the connection and reads the member, end
 * date and snapshot date from the OtherFilter table. GetResult then runs the Gener* steps in a
 * fixed order, because they share state: the opening row must be row 0, the date bound it sets
 * limits the later queries, and BlancePriceEnd is carried from step to step. The connection is
 * closed whether or not the build succeeds.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 充值单明细表
    /// </summary>
    public class Rpt_BalanceDetail
    {
        OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// Caller-supplied conditions. InitData reads only its OtherFilter table, where each row
        /// pairs an ID with a Data value.
        /// </summary>
        DataSet _DsCondition;

        string _UserNo;

        /// <summary>
        /// Opened by InitData with manual connection handling and closed only by Calculate, so
        /// every query method here must run inside Calculate.
        /// </summary>
        DataAccess da;

        #region 参数

        /// <summary>
        /// Shared SQL buffer. Each query step clears it with Length = 0 before appending, so text
        /// from one query never carries into the next.
        /// </summary>
        System.Text.StringBuilder sb = new System.Text.StringBuilder(); 

        string tbVipFilter;

        string SEndDate;
        string sVip;

        string sLastDate;
        /// <summary>
        /// Lower date bound for the check and recharge queries: the day after the opening
        /// snapshot's saveDate. It stays empty when no snapshot row is found, and those queries
        /// then compare against an empty literal.
        /// </summary>
        string strLasttime = "";
        /// <summary>
        /// Running balance. It starts from the opening amount, drops by each check total, rises by
        /// each recharge, and is rounded for the closing row.
        /// </summary>
        decimal BlancePriceEnd = 0;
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

        /// <summary>
        /// Returns the statement or lets an exception propagate; the finally block closes the
        /// connection in both cases.
        /// </summary>
        public DataSet Calculate()
        {
            DataSet resultDs = null;
            
            try
            {
                InitData();
                resultDs = GetResult();
            }
            finally
            {
                if (da != null) da.Close();
            }
            return resultDs;
        }

        #region 获取初始条件
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            

            
            // 其它筛选条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                foreach (DataRow dr in _DsCondition.Tables["OtherFilter"].Rows)
                {
                    // IDs are compared after ToLower, so DateEnd and DATEEND both match; if an ID
                    // appears twice, the later row overwrites the earlier value.
                    if (dr["ID"].ToString().ToLower() == "dateend")
                    {
                        SEndDate = dr["Data"].ToString();
                    }
                    else if (dr["ID"].ToString().ToLower() == "vip")
                    {
                        sVip = dr["Data"].ToString();
                    } 
                    else if(dr["ID"].ToString().ToLower() == "datelast")

                {

                sLastDate = dr["Data"].ToString(); }
                }
            }
            
        }
        #endregion

        /// <summary>
        /// Doubles each single quote so the value stays inside one quoted SQL literal, e.g. a'b
        /// becomes a''b; null yields an empty string.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        #region　分区
        DataTable dt;
        private DataSet GetResult()
        {
            sb = new System.Text.StringBuilder();
            // The steps below must keep this order: the check step reads the opening row at index
            // 0, and the closing step reads the balance the two middle steps build.
            AddDtColumns();
            GenerjieChuData();
            GenerHeXiaoData();
            GenerCongZhiData();
            GenerYuEData();
            // Adds a fifth column with a blank header and fills it with empty strings; index 4 is
            // that new column, after the four created by AddDtColumns.
            dt.Columns.Add(" ", typeof(string));
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                dt.Rows[i][4] = "";

            }
            DataSet ds = new DataSet();
            // dt is created fresh by AddDtColumns and not attached to any DataSet here, so the
            // wrapper branch runs. The check avoids adding a table that a DataSet already owns,
            // which Tables.Add rejects.
            if (dt.DataSet != null)
            {
                return dt.DataSet;
            }
            else
            {
                ds.Tables.Add(dt);
                return ds;
            }
        }

        /// <summary>
        /// Gener* methods write by index, so the column order here matters: 0 type, 1 date, 2
        /// number, 3 amount. The date column is DateTime, and the string values assigned to it are
        /// converted by the DataRow.
        /// </summary>
        private void AddDtColumns()
        {
            dt = new DataTable();
            dt.Columns.Add("单据类型", typeof(string));
            dt.Columns.Add("日期", typeof(DateTime));
            dt.Columns.Add("单号", typeof(String));
            dt.Columns.Add("金额",typeof(decimal));
        }

        #endregion


        #region 生成数据
       
        /// <summary>
        /// 生成上期余额
        /// </summary>
        private void GenerjieChuData()
        {
            // The opening row is added even when no snapshot matches; its date and amount then
            // stay DBNull, and GenerHeXiaoData reads that amount as 0.00.
            DataRow newDr = dt.NewRow();
            newDr[0] = "上期余额";
            sb.Length = 0;
            sb.AppendLine("select * from vipamounthis vph WITH (NOLOCK)");
            sb.AppendLine(" WHERE vip = '" + SqlEscape(sVip) + "' ");
            sb.AppendLine("AND saveDate = '" + SqlEscape(sLastDate) + "'");
            DataTable dtJieChu = da.ExecuteQueryDataTable(sb.ToString());
            if (dtJieChu.Rows.Count > 0)
            {
                newDr[1] = dtJieChu.Rows[0]["saveDate"].ToString();
                newDr[2] = ""; 
                newDr[3] = dtJieChu.Rows[0]["Amount"].ToString();
 
                try
                {
                    // The next day at midnight becomes the start of the period. If saveDate cannot
                    // be parsed, the fallback literal is used instead.
                    strLasttime =(DateTime.Parse(dtJieChu.Rows[0]["saveDate"].ToString())).AddDays(1).ToString();
                }
                catch(Exception )
                { strLasttime = "1900-1-1 00:00:00"; }

            }
            dt.Rows.Add(newDr);

        }
       

        /// <summary>
        /// 生成核销与购卡会员的使用信息
        /// </summary>
        private void GenerHeXiaoData()
        {
            sb.Length = 0;
            sb.Length = 0;
            sb.AppendLine("SELECT  a.checkId,b.Customer_ID,a.VIP,b.CheckDate,a.Amount Total");
            sb.AppendLine("FROM checkvipamount a ");
            sb.AppendLine("INNER JOIN [checkl] b ON a.CheckID=b.CheckID");
            sb.AppendLine("Where b.Posted=1 ");
            sb.AppendLine("AND b.checkdate between '"+strLasttime+"' and '"+SqlEscape(SEndDate)+"'");
            sb.AppendLine("AND a.VIP   = '" + SqlEscape(sVip) + "'");
            // UNION ALL keeps rows from both the checkl and check tables, including rows that
            // appear in both.
            sb.AppendLine("UNION ALL ");

            sb.AppendLine("SELECT  a.checkId,b.Customer_ID,a.VIP,b.CheckDate,a.Amount Total");
            sb.AppendLine("FROM checkvipamount a ");
            sb.AppendLine("INNER JOIN [check] b ON a.CheckID=b.CheckID");
            sb.AppendLine("Where b.Posted=1 ");
            sb.AppendLine("AND b.checkdate between '" + strLasttime + "' and '" + SqlEscape(SEndDate) + "'");
            sb.AppendLine("AND a.VIP   = '" + SqlEscape(sVip) + "'");
            DataTable dtHeXiao = da.ExecuteQueryDataTable(sb.ToString());

            string sB = "";
            // Row 0 is the opening row, so GenerjieChuData must run first. An empty amount there,
            // meaning no snapshot, starts the balance at 0.00.
            if (string.IsNullOrEmpty((dt.Rows[0][3]).ToString()))
            {
                sB = "0.00";
            }
            else
            {
                sB = (dt.Rows[0][3]).ToString();
            }

            BlancePriceEnd = decimal.Parse(sB);
            decimal priceTmp = 0;
            for (int i = 0; i < dtHeXiao.Rows.Count; i++)
            {
                DataRow newDr = dt.NewRow();
                newDr[0] = "核销单";
                newDr[1] = dtHeXiao.Rows[i]["CheckDate"].ToString();
                newDr[2] = dtHeXiao.Rows[i]["checkId"].ToString();
                // A DBNull total prints as empty and is stored as 0, so decimal.Parse below
                // succeeds. Example: an opening 100.00 with checks of 30 and 20.50 leaves 49.50.
                newDr[3] = dtHeXiao.Rows[i]["Total"].ToString() == "" ? "0" : dtHeXiao.Rows[i]["Total"].ToString();

                dt.Rows.Add(newDr);
                priceTmp = decimal.Parse(newDr[3].ToString());
                BlancePriceEnd = BlancePriceEnd - priceTmp;
            }
            
        }
        /// <summary>
        /// 生成充值会员的信息
        /// </summary>
        private void GenerCongZhiData()
        {
            

            sb.Length = 0;
            sb.AppendLine("select vav.vipAddValueID,vav.VipAddValue_date,vav.Amount from VIPAddValue   vav WITH (NOLOCK)");
            sb.AppendLine("left join CustomerVIP ctv");
            sb.AppendLine(" on vav.vip = ctv.vip  ");
            sb.AppendLine("Where vav.VipAddValue_date between '" + strLasttime + "' and '" + SqlEscape(SEndDate) + "'");
            // Null amounts are filtered out in SQL, so decimal.Parse below never receives an empty
            // string.
            sb.AppendLine("and vav.Amount is not null  ");
            sb.AppendLine("and vav.POSTED = 1  ");
            sb.AppendLine("and vav.VIP   = '" + SqlEscape(sVip) + "'");
            DataTable dtCongZhi = da.ExecuteQueryDataTable(sb.ToString());
            decimal priceTmp = 0;
            for (int i = 0; i < dtCongZhi.Rows.Count; i++)
            {
                DataRow newDr = dt.NewRow();
                newDr[0] = "充值单";
                newDr[1] = dtCongZhi.Rows[i]["VipAddValue_date"].ToString();
                newDr[2] = dtCongZhi.Rows[i]["vipAddValueID"].ToString();
                newDr[3] = dtCongZhi.Rows[i]["Amount"].ToString();
                dt.Rows.Add(newDr);
                priceTmp = decimal.Parse(dtCongZhi.Rows[i]["Amount"].ToString());
                // Continuing the example, a 50.00 recharge raises 49.50 to 99.50.
                BlancePriceEnd = BlancePriceEnd + priceTmp;
            }
        }
        /// <summary>
        /// 生成余额最后信息
        /// </summary>
        private void GenerYuEData()
        {
            DataRow newDr = dt.NewRow();
            newDr[0] = "累计余额";
            // The raw end-date string goes into the DateTime column and is converted on
            // assignment.
            newDr[1] = SEndDate;
            newDr[2] = "";
            // decimal.Round with no mode rounds ties to even, e.g. 99.505 becomes 99.50.
            newDr[3] = decimal.Round(BlancePriceEnd,2);
            dt.Rows.Add(newDr);
        }
        #endregion
    }
}
