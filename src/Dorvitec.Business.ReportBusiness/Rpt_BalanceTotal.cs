/*
 * Builds a per-VIP balance report by staging several temporary tables on one manually held
 * connection and joining them in a final query. Callers set DsCondition and UserNo, then call
 * Calculate. Calculate runs InitData, which opens the connection, builds the permission-filtered
 * VIP table and reads the date range and output columns. It then runs GetResult and disposes the
 * connection afterwards. GetResult fills four temp tables in a fixed order: p_VipGetAmount output,
 * posted check amounts, posted add-value amounts, and the filtered Customervip rows.
 * GetSecondDetail is a separate entry point that lists the documents behind one card's amount,
 * opening its own connection when none is held. Every step shares the sb builder and the da field,
 * so one instance must not run two calculations at once.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 客户提成余额表
    /// </summary>
    public class Rpt_BalanceTotal
    {
        //内存传入参数FilterData
        private DataSet _DsCondition;
        //当前用户
        private string _UserNo;

        /// <summary>
        /// Shared SQL builder; each step empties it (Length = 0 or Clear) before building its own
        /// statement, so text from an earlier step never leaks into the next.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        //数据库
        DataAccess da;
        
        //客户权限过滤临时表
        string tbVipFilter;

        //输出项类型变量
        private OutItemHelper outItemHelper = new OutItemHelper();
        //结束日期
        string SEndDate;
        //开始日期
        DateTime _DateBegin;
        /// <summary>
        /// Temp table names assigned in GetResult; the DisTill methods create and fill them with
        /// SELECT INTO, and the final query joins them by VIP.
        /// </summary>
        string strTbJieChu;
        string strTbXiaoFei;
        string strTbTiaoZhen;
        string strTbCustomervip;

        #region 设置内存传入参数值

        /// <summary>
        /// 查询条件集合
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// 当前用户
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion

        #region 计算

        /// <summary>
        /// 主过程
        /// </summary>
        /// <returns>返回计算结果</returns>
        public DataSet Calculate()
        {
            DataSet ds = null;

            // The finally block disposes the connection even when InitData or GetResult throws,
            // and resets da to null so a later GetSecondDetail call opens a fresh connection
            // instead of reusing a disposed one.
            try
            {
                InitData();
                ds = GetResult();
            }
            finally
            {
                if (da != null && da.Connection != null)
                {
                    da.Connection.Dispose();
                }
                da = null;
            }
            return ds;
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // One connection is kept open for the whole run, so every statement below, including
            // the temp table work, goes through the same connection.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //计算结果过滤条件按权限设置要求得出
            if (_DsCondition.Tables.Contains("VIPFilter"))
            {
                // When the condition set has no VIPFilter table, null is passed instead, and the
                // filter is derived from the user's rights alone.
                tbVipFilter = Generic.GetCustomerVipFilterByRight(da
                , _DsCondition.Tables["VIPFilter"], _UserNo);
            }
            else
            {
                tbVipFilter = Generic.GetCustomerVipFilterByRight(da
                , null, _UserNo);
            }
            // Indexes the ID column of the filter table, which every later EXISTS or IN lookup
            // probes.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]",tbVipFilter));
            
            //结束日期
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                foreach (DataRow drnew in _DsCondition.Tables["OtherFilter"].Rows)
                {
                    // The ID match is case-insensitive here, and single quotes are doubled because
                    // SEndDate is pasted directly into SQL string literals later.
                    if (drnew["ID"].ToString().ToLower() == "dateend")
                    {
                        SEndDate += drnew["Data"].ToString().Replace("'", "''");
                    }
                }
            }
            // Default begin date, kept when there is no DateBegin row or its value fails to parse.
            // Unlike the DateEnd loop above, the Select call below requires the OtherFilter table
            // to exist.
            _DateBegin = new DateTime(1900, 1, 1);
            DataRow[] rows;
            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (rows.Length != 0)
            {
                DateTime dateBeginTemp = _DateBegin;
                if (DateTime.TryParse(rows[0]["Data"].ToString(), out dateBeginTemp))
                    _DateBegin = dateBeginTemp;
            }
            //输出列组装
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 得到计算结果
        /// </summary>
        /// <returns></returns>
        private DataSet GetResult()
        {
            // 客户提成表

            // 获取临时表名
            strTbJieChu = Generic.GetTmpTableName();
            strTbXiaoFei = Generic.GetTmpTableName();
            strTbTiaoZhen = Generic.GetTmpTableName();
            strTbCustomervip = Generic.GetTmpTableName();

            // DisTillJieChuData must run before the next two methods, because their queries
            // left-join strTbJieChu.
            DisTillJieChuData();
            DisTillXiaoFeiData();
            DisTillTiaoZhenData();
            DisTillCustomervipData();

            #region 处理输出项目

            string sOutItem = outItemHelper.OutItem;

            //只取起始日期和结束日期之间的信息                       
            sb.Length = 0;
            sb.AppendLine("select " + sOutItem);
            // Customervip rows for the permitted VIPs drive the report; Customer is joined three
            // times, twice on Customer_id and once on OriginalCustomer, so the output columns can
            // use either customer.
            sb.AppendLine("from " + strTbCustomervip + " ctv  ");
            sb.AppendLine("LEFT join Customer  ct");
            sb.AppendLine("on ctv.Customer_id = ct.Customer_id");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV ON ctv.Customer_id=CV.CUSTOMER_ID");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV2 ON ctv.OriginalCustomer=CV2.CUSTOMER_ID");
            sb.AppendLine("LEFT join " + strTbJieChu + " jc");
            sb.AppendLine("on ctv.VIP = jc.VIP");
            sb.AppendLine(" LEFT join " + strTbXiaoFei + "   cf");
            sb.AppendLine("on ctv.VIP = cf.VIP_Card");
            sb.AppendLine("LEFT join " + strTbTiaoZhen + "   tz");
            sb.AppendLine("on ctv.VIP = tz.VIP");
            // Keeps only VIPs that have a row in at least one of the three amount tables; cards
            // with no opening amount, checks or add-values are dropped.
            sb.AppendLine("WHERE  jc.VIP is not null or cf.vip_card is not null or  tz.vip is not null ");

            sb.AppendLine(outItemHelper.GroupItem);

            string ssOrderItem = outItemHelper.OrderItem;
            // Exact, case-sensitive substring removal of the customer name sort key; a variant
            // written with a space after the comma or in other case is left in the ORDER BY.
            ssOrderItem = ssOrderItem.Replace(",ct.customer_na","");
            sb.AppendLine(ssOrderItem);
            #endregion

            DataAccess.CommandStruct cmd;
            cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sb.ToString();
            cmd.CommandType = CommandType.Text;

            return da.ExecuteQueryDataSet(cmd);
        }

        private void DisTillJieChuData()
        {
            // 计算客户提成表
            string tenpvipFilter = Generic.GetTmpTableName();
            //复制vip过滤条件
            da.ExecuteNonQuery(string.Format("SELECT ID Vip INTO {0} FROM {1}", tenpvipFilter, tbVipFilter));
            sb.Length = 0;
            sb.Length = 0;
            sb.AppendLine("EXEC p_VipGetAmount ");
            sb.AppendLine(string.Format("@VipTable = '{0}',", tenpvipFilter));
            sb.AppendLine(string.Format("@EndDate = '{0}', ", _DateBegin.ToShortDateString()));
            sb.AppendLine(string.Format("@DataTable = '{0}' ", strTbJieChu));
            da.ExecuteNonQuery(sb.ToString());
        }

        private void DisTillXiaoFeiData()
        {
            //计算消费余额
            sb.Length = 0;
            // Sums posted CHECKvipamount rows from both Check and CheckL headers per Customer_ID
            // and card, renaming VIP to VIP_Card for the final join. UNION ALL keeps identical
            // rows from both sources, so both are counted.
            sb.AppendLine("SELECT Customer_ID,VIP VIP_Card,cast(SUM(Amount) as Decimal(20,2)) Amount  ");
            sb.AppendLine("INTO " + strTbXiaoFei);
            sb.AppendLine("FROM( ");
            sb.AppendLine("SELECT  B.Customer_ID,A.VIP");
            sb.AppendLine(",A.Amount ");
            sb.AppendLine(" FROM CHECKvipamount A");
            sb.AppendLine(" INNER JOIN [Check] b ON a.CheckID = b.CheckID");
            sb.AppendLine("LEFT JOIN " + strTbJieChu + " jc on A.VIP = jc.vip");
            sb.AppendFormat("WHERE Exists (select 1 from {0} where ID=a.VIP) \n", tbVipFilter);
            // Both bounds are inclusive; _DateBegin uses the current culture's ToString format,
            // while SEndDate is the raw filter text. An end value with no time part compares as
            // midnight, so later entries on that day fall outside the range.
            sb.AppendLine("AND B.CheckDate >= '" + _DateBegin.ToString() + "'");
            sb.AppendLine("AND B.CheckDate <= '" + SEndDate + "'");
            sb.AppendLine(" AND B.Posted = 1");
            sb.AppendLine("UNION ALL ");
            sb.AppendLine("SELECT  B.Customer_ID,A.VIP ");
            sb.AppendLine(",A.Amount ");
            sb.AppendLine(" FROM CHECKvipamount A");
            sb.AppendLine(" INNER JOIN [CheckL] b ON a.CheckID = b.CheckID");
            sb.AppendLine("LEFT JOIN " + strTbJieChu + " jc on A.VIP = jc.vip");
            sb.AppendFormat("WHERE Exists (select 1 from {0} where ID=a.VIP) \n", tbVipFilter);
            sb.AppendLine("AND B.CheckDate >= '" + _DateBegin.ToString() + "'");
            sb.AppendLine("AND B.CheckDate <= '" + SEndDate + "'");
            sb.AppendLine(" AND B.Posted = 1");
            sb.AppendLine(") T GROUP BY Customer_ID,VIP");
            da.ExecuteNonQuery(sb.ToString());
        }

        private void DisTillTiaoZhenData()
        {
            //计算调整余额					
            sb.Clear();
            // Totals posted VIPAddValue amounts per card within the same inclusive date range,
            // cast to Decimal(20,2) like the check totals.
            sb.AppendLine("SELECT A.VIP, cast(SUM(A.Amount) as Decimal(20,2)) AS Amount");
            sb.AppendLine(" INTO " + strTbTiaoZhen + " ");
            sb.AppendLine(" FROM VIPAddValue A LEFT JOIN " + strTbJieChu + " B ON A.VIP = B.VIP");
            sb.AppendLine(" WHERE A.VipAddValue_Date >= '" + _DateBegin.ToString() + "'");
            sb.AppendLine("     AND A.VipAddValue_Date <= '" + SEndDate + "'");
            sb.AppendLine("     AND A.Posted = 1");
            sb.AppendLine("     AND EXISTS (SELECT 1 FROM " + tbVipFilter + " WHERE ID = A.VIP)");
            sb.AppendLine(" GROUP BY A.VIP");
            da.ExecuteNonQuery(sb.ToString());

        }
        private void DisTillCustomervipData()
        {
            // 获取所有符合条件的VIP信息
            sb.Length = 0;
            // Copies every Customervip column for the permitted VIPs; the final query's output
            // columns select from this copy as ctv.
            sb.AppendLine("select * ");
            sb.AppendLine("INTO " + strTbCustomervip + " ");
            sb.AppendLine("from  Customervip ctv");
            sb.AppendLine("WHERE  ctv.VIP IN (SELECT ID FROM " + tbVipFilter + ") ");
            da.ExecuteNonQuery(sb.ToString());
        }
        #endregion

        #region 得到提成余额某选项的二级明细

        /// <summary>
        /// SelectedIndex 0 moves the begin date forward one day (a begin of day D queries from
        /// D+1), while 1 uses it unchanged. Dates before 1900-01-01 are clamped in both cases. Any
        /// other index keeps whatever _DateBegin and SEndDate already hold.
        /// </summary>
        public DataTable GetSecondDetail(string VipCare, string detailType, DateTime dateBegin, DateTime dateEnd, int SelectedIndex)
        {
            if (SelectedIndex == 0)
            {
                if (dateBegin < new DateTime(1900, 1, 1))
                {
                    _DateBegin = new DateTime(1900, 1, 1);
                }
                else
                {
                    _DateBegin = dateBegin.AddDays(1);
                }
                if (dateEnd < new DateTime(1900, 1, 1))
                {
                    SEndDate = "1900-01-01 00:00:00";
                }
                else SEndDate = dateEnd.ToShortDateString();
            }
            else if (SelectedIndex == 1)
            {
                if (dateBegin < new DateTime(1900, 1, 1))
                {
                    _DateBegin = new DateTime(1900, 1, 1);
                }
                else _DateBegin = dateBegin;
                if (dateEnd < new DateTime(1900, 1, 1))
                {
                    SEndDate = "1900-01-01 00:00:00";
                }
                else SEndDate = dateEnd.ToShortDateString();
            }

            // Opens a connection only when none is held; this method does not dispose it, so it
            // stays in da for later detail calls.
            if (da == null)
            {
                da = new DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
            DataSet ds = null;
            // detailType must be exactly "Add" or "Check"; any other value leaves ds null, so the
            // Tables access below throws.
            if (detailType == "Add")
                ds = GetAddDetail(VipCare, _DateBegin.ToShortDateString(), SEndDate);
            else if (detailType == "Check")
                ds = GetCheckDetail(VipCare, _DateBegin.ToShortDateString(), SEndDate);
            return ds.Tables[0];
        }
        /// <summary>
        /// 得到核销二级明细
        /// </summary>
        /// <param name="VipCare">卡号</param>
        /// <param name="_DateBegin">开始期间</param>
        /// <param name="SEndDate">结束期间</param>
        /// <returns></returns>
        private DataSet GetCheckDetail(string VipCare, string _DateBegin, string SEndDate)
        {
            // Doubles single quotes because the card number is embedded in SQL literals; null is
            // treated as an empty card number.
            string vipCareSql = (VipCare ?? string.Empty).Replace("'", "''");
            sb.Length = 0;
            // Lists each posted check from both Check and CheckL for one card, summing its amounts
            // per VIP, date and CheckID. The parameters shadow the class fields of the same names,
            // so the strings passed in are used rather than the fields.
            sb.AppendLine("SELECT '核销单' as[单据类型],T.CheckDate as [日期],CheckID as [单号],SUM(Amount) [金额]  ");
            sb.AppendLine("FROM( ");
            sb.AppendLine("SELECT  A.VIP,b.CheckDate,a.CheckID");
            sb.AppendLine(",A.Amount ");
            sb.AppendLine(" FROM CHECKvipamount A");
            sb.AppendLine(" INNER JOIN [Check] b ON a.CheckID = b.CheckID");
            sb.AppendFormat("WHERE a.VIP='{0}' \n", vipCareSql);
            sb.AppendLine("AND B.CheckDate >= '" + _DateBegin + "'");
            sb.AppendLine("AND B.CheckDate <= '" + SEndDate + "'");
            sb.AppendLine(" AND B.Posted = 1");
            sb.AppendLine("UNION ALL ");
            sb.AppendLine("SELECT  A.VIP,b.CheckDate,a.CheckID ");
            sb.AppendLine(",A.Amount ");
            sb.AppendLine(" FROM CHECKvipamount A");
            sb.AppendLine(" INNER JOIN [CheckL] b ON a.CheckID = b.CheckID");
            sb.AppendFormat("WHERE a.VIP='{0}' \n", vipCareSql);
            sb.AppendLine("AND B.CheckDate >= '" + _DateBegin + "'");
            sb.AppendLine("AND B.CheckDate <= '" + SEndDate + "'");
            sb.AppendLine(" AND B.Posted = 1");
            sb.AppendLine(") T GROUP BY VIP,CheckDate,CheckID");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
        /// <summary>
        /// 得到调整二级明细
        /// </summary>
        /// <param name="VipCare">卡号</param>
        /// <param name="_DateBegin">开始日期</param>
        /// <param name="SEndDate">结束日期</param>
        /// <returns></returns>
        private DataSet GetAddDetail(string VipCare, string _DateBegin, string SEndDate)
        {
            sb.Clear();
            // Lists each posted add-value document for the card within the range, summing amounts
            // per date and VipAddValueID.
            sb.AppendLine("SELECT '充值单' as [单据类型],VipAddValue_Date as [日期], A.VipAddValueID [单号], SUM(A.Amount) AS [金额]");
            sb.AppendLine(" FROM VIPAddValue A");
            sb.AppendLine(" WHERE A.VipAddValue_Date >= '" + _DateBegin + "'");
            sb.AppendLine("     AND A.VipAddValue_Date <= '" + SEndDate + "'");
            sb.AppendLine("     AND A.Posted = 1");
            sb.AppendLine(string.Format("     AND  A.VIP='{0}'", (VipCare ?? string.Empty).Replace("'", "''")));
            sb.AppendLine(" GROUP BY A.VipAddValue_Date,VipAddValueID");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
        #endregion
    }
}
