/*
 * Builds a VIP points report that combines several figures for each selected VIP: opening points,
 * points earned in the period, redemptions, transfers in and out, and retail-order points.
 * Calculate runs InitData, which opens the connection, reads OtherFilter values into fields and
 * prepares permission filter tables. pssOpenData then creates one temp table per figure on that
 * open connection, and GetResult left-joins them onto CustomerVip. Each figure method restricts
 * its rows to the VIP table filled by GetSelectedVIP, so that call comes first. All methods share
 * the sb buffer and the da connection, and they reset sb before each statement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    public class VipIntegral
    {

        StringBuilder sb = new StringBuilder();

        private DataSet _DsCondition;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;

        public string UserNo
        {
            set { _UserNo = value; }
        }


        /// <summary>
        /// Names of the permission tables built in InitData. The VIP filter is trimmed to one store
        /// when customer_id is given. CustomerFilter2 always limits VIP selection. The optional
        /// CustomerFilter splits earned points by customer.
        /// </summary>
        string tbCustomerVipFilter = "";
        string tbCustomerFilter;
        string tbCustomerFilter2 = "";
        /// <summary>
        /// Set only when a CustomerFilter table is supplied. GetIntegral then groups and filters by
        /// Customer_ID as well.
        /// </summary>
        bool hasCustomerFilter = false;
        /// <summary>
        /// Period start kept as text. The figure methods convert it with Convert.ToDateTime, and
        /// earned, exchanged and transferred points start on the day after it.
        /// </summary>
        string beginDate = "1900-1-1";//默认最小日期
        //如果没有输入结束日期，那么默认是最大日期
        DateTime endDate = DateTime.MaxValue;
        /// <summary>
        /// Lower and upper bounds on the balance in the HAVING clause of GetResult. A value of 0 or
        /// empty text means no bound.
        /// </summary>
        string dowIntegral = "0";
        string upIntegral = "0";
        /// <summary>
        /// Unless this is 1, GetResult drops VIPs whose six figures are all zero or missing.
        /// </summary>
        string ShowAllVip = "0";
        /// <summary>
        /// Supplies the selected-column, GROUP BY and ORDER BY text used by GetResult. InitData
        /// replaces it with the result built from the OutItem table.
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Chooses how customer_ID limits VIPs in InitData. Rule 0 matches the store or any store
        /// in the same VipUseGroup, rule 2 matches OriginalCustomer, and any other value matches
        /// the VIP's own Customer_ID.
        /// </summary>
        string PosReportVipFilterRule = string.Empty;
        string customer_ID = string.Empty;
        DataAccess da;
        /// <summary>
        /// 初始化数据，包括用到的DA对象、过滤条件
        /// </summary>
        private void InitData()
        {
            // The connection is opened once here and stays open through every temp-table statement
            // until pssOpenData closes it.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            #region 货品信息
            // Only the presence of a HasVipFilter row matters, not its Data value. When present,
            // GetCustomerVipFilterByRight2 is called and receives the whole condition DataSet.
            bool HasVipFilter = false;
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtFilter = _DsCondition.Tables["OtherFilter"];
                DataRow[] drs;
                #region 获取动态条件
                drs = dtFilter.Select("ID = 'Upintegral'");
                if (drs.Length != 0)
                {
                    upIntegral = drs[0]["Data"].ToString();
                }
                drs = dtFilter.Select("ID = 'Dowintegral'");
                if (drs.Length != 0)
                {
                    dowIntegral = drs[0]["Data"].ToString();
                }

                drs = dtFilter.Select("ID = 'dateBegin'");
                if (drs.Length != 0)
                {
                    beginDate = drs[0]["Data"].ToString();
                }

                drs = dtFilter.Select("ID = 'dateEnd'");
                if (drs.Length != 0)
                {
                    endDate = Convert.ToDateTime(drs[0]["Data"]);
                }
                drs = dtFilter.Select("ID = 'ShowAllVip'");
                if (drs.Length != 0)
                {
                    ShowAllVip = drs[0]["Data"].ToString();
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'customer_id'");
                if (drs.Length != 0)
                {
                    customer_ID = drs[0]["Data"].ToString();
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PosReportVipFilterRule'");
                if (drs.Length != 0)
                {
                    PosReportVipFilterRule = drs[0]["Data"].ToString();
                }
                drs = dtFilter.Select("ID = 'HasVipFilter'");
                if (drs.Length != 0) HasVipFilter = true ;
                #endregion
            }
            //如果条件里面没有特定选择的会员编号,那么就生成所有有权限的会员编号
            if (HasVipFilter)
            {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight2(da, _DsCondition, _UserNo);
            }
            else
            {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }

            //条件附带的客户过滤表，类型会直接附带CustomerFilter2表，用于限行会员积分连录查询条件
            //如果条件里面没有特定选择的客户编号,那么就生成所有有权限的客户编号
            if (_DsCondition.Tables.Contains("CustomerFilter2"))
            {
                // CustomerFilter2 is always turned into a table, from the supplied rows or from
                // null, because GetSelectedVIP always tests against it. The index on ID serves
                // that EXISTS test.
                tbCustomerFilter2 = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter2"], _UserNo);
            }
            else
            {
                tbCustomerFilter2 = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter2));

            //条件附带的客户过滤表
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // tbCustomerFilter stays null without a CustomerFilter table, and every use of it
                // is guarded by hasCustomerFilter.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
                hasCustomerFilter = true;
            }

            #region 过滤店铺，按会员所属店铺
            //先取出符合店铺条件的会员到临时表，再删除会员过滤表中不在临时表里的记录，
            //减少每次卷积时查询Customer与VipUseGroup的时间
            if (!string.IsNullOrEmpty(customer_ID))
            {
                // Temp table holding the VIPs of the chosen store. It is used only by the DELETE
                // below.
                string tmp_VipTable = Generic.GetTmpTableName();

                // The store's VipUseGroup is looked up through Generic.GetScaleData, and only rule
                // 0 uses it.
                string Customer_VipUseGroup = ConvertService.ConvertToString(Generic.GetScaleData(da, "Customer", "Customer_ID", customer_ID, "VipUseGroup"));

                List<IDataParameter> lstPs = new List<IDataParameter>();
                sb.Length = 0;

                sb.AppendLine(" SELECT Vip ");
                sb.AppendLine(" INTO [" + tmp_VipTable + "]");
                sb.AppendLine(" FROM CustomerVip A");
                sb.AppendLine(" WHERE 1=1 ");

                // Rule 0 keeps VIPs of the store or of any store in the same VipUseGroup. Because
                // AND binds before OR, the clause evaluates as the Customer_ID match OR the group
                // match.
                if (this.PosReportVipFilterRule == "0")
                {
                    sb.AppendLine(" And Customer_ID = @Customer_ID");
                    sb.AppendLine("    OR EXISTS( SELECT 1 FROM Customer WHERE Customer_ID = A.Customer_ID AND VipUseGroup = @VipUseGroup)");
                    lstPs.Add(CreateVarCharParameter("@VipUseGroup", Customer_VipUseGroup));
                }
                else if (this.PosReportVipFilterRule == "2")//发卡店查数据
                {
                    sb.AppendLine(" And OriginalCustomer = @Customer_ID");
                }
                else
                    sb.AppendLine(" And Customer_ID = @Customer_ID");
                // @Customer_ID is added for every rule, since each branch references it.
                lstPs.Add(CreateVarCharParameter("@Customer_ID", customer_ID));

                // SELECT INTO returns no rows, so ExecuteWithParameters serves only to send the
                // statement with its parameters.
                ExecuteWithParameters(sb.ToString(), lstPs);

                sb.Length = 0;
                // Deletes from the VIP filter every VIP that is not in the store's list, so later
                // steps that test tbCustomerVipFilter see only that store's VIPs.
                sb.AppendLine("DELETE FROM  [" + tbCustomerVipFilter + "]");
                sb.AppendLine("WHERE NOT EXISTS( SELECT 1 FROM [" + tmp_VipTable + "] A WHERE A.VIP = ID)");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion

            #region 导出单据明细中选择的导出单据项目，影响显示的条件
            // The helper built here from the OutItem table gives GetResult its column list,
            // grouping and ordering.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            #endregion
            #endregion
        }

        /// <summary>
        /// 调用这个方面直接返回结果集
        /// </summary>
        /// <returns>显示结果</returns>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 数据处理入口
        /// </summary>
        /// <returns>显示结果</returns>
        private DataSet pssOpenData()
        {
            // Any end date in year 9999, including the DateTime.MaxValue default, is moved back
            // one day. This keeps endDate.AddDays(1) in GetKS2_RetailOrderIntegral from throwing
            // ArgumentOutOfRangeException.
            if (endDate.Year == 9999)
                endDate = endDate.AddDays(-1);
            //先生成动态表
            string tmpResult = Generic.GetTmpTableName();
            // Each figure gets its own temp table name. The methods below create those tables with
            // SELECT INTO or the stored procedure.
            string tmpBeginIntegral = Generic.GetTmpTableName();
            string tmpIntegral = Generic.GetTmpTableName();
            string tmpIntegralExchange = Generic.GetTmpTableName();
            string tmpIntegralTurnCardIn = Generic.GetTmpTableName();
            string tmpIntegralTurnCardOut = Generic.GetTmpTableName();
            string tmpKS2_RetailOrderIntegral = Generic.GetTmpTableName();
            string tmpVIPNo = Generic.GetTmpTableName();
            //生成基础资料
            GetSelectedVIP(tmpVIPNo);//会员
            // GetBeginIntegral and every figure method after it read tmpVIPNo, so GetSelectedVIP
            // must run before them.
            GetBeginIntegral(tmpBeginIntegral, tmpVIPNo);//期初积分
            GetIntegral(tmpIntegral, tmpVIPNo);//累计积分
            GetIntegralExchange(tmpIntegralExchange, tmpVIPNo);//积分换购
            GetIntegralTurnCardIn(tmpIntegralTurnCardIn, tmpVIPNo);//积分转入
            GetIntegralTurnCardOut(tmpIntegralTurnCardOut, tmpVIPNo);//积分转出
            GetKS2_RetailOrderIntegral(tmpKS2_RetailOrderIntegral, tmpVIPNo);//零售订单积分
            //合并上述基础资料
            DataSet ds = GetResult(tmpResult, tmpBeginIntegral, tmpIntegral, tmpIntegralExchange,
                tmpIntegralTurnCardIn, tmpIntegralTurnCardOut,tmpKS2_RetailOrderIntegral, tmpVIPNo);
            //关闭连接
            da.Close();
            da.ManualConnection = false;
            // Rows are marked Unchanged before the DataSet is returned.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 合并各个资料表，得到数据
        /// </summary>
        /// <param name="tbResult"></param>
        /// <param name="tbBeginIntegral"></param>
        /// <param name="tbIntegral"></param>
        /// <param name="tbIntegralExchange"></param>
        /// <param name="tbIntegralTurnCardIn"></param>
        /// <param name="tbIntegralTurnCardOut"></param>
        /// <param name="tbKS2_RetailOrderIntegral"></param>
        /// <param name="tbVIPNo"></param>
        /// <returns></returns>
        private DataSet GetResult(string tbResult, string tbBeginIntegral, string tbIntegral
            , string tbIntegralExchange, string tbIntegralTurnCardIn, string tbIntegralTurnCardOut
            ,string tbKS2_RetailOrderIntegral, string tbVIPNo)
        {
                // The same helper also supplies the GROUP BY and ORDER BY clauses, so every sum is
                // computed per distinct output row.
                string outItem = outItemHelper.OutItem;

            sb.Length = 0;
            sb.AppendLine("select " + outItem + " ,sum(t1.IntegralAmount) AS 上期积分,sum(t2.IntegralAmount) AS 本期积分,sum(t3.Amount)as 积分换购");
            sb.AppendLine(",sum(t4.Amount) as 积分转入");
            sb.AppendLine(",sum(t5.Amount) as 积分转出");
            sb.AppendLine(",sum(t6.Amount) as 零售订单积分");
            // The balance is opening + earned + transferred in - transferred out + retail-order
            // points, with each null treated as 0. For example, 100 opening, 50 earned and 20 out
            // give 130. The redemption sum t3 is shown but is not part of this column.
            sb.AppendLine(" ,isnull(sum(t1.IntegralAmount),0)+isnull(sum(t2.IntegralAmount),0) + isnull(sum(t4.Amount),0)-isnull(sum(t5.Amount),0)+ isnull(sum(t6.Amount),0) as 累计积分");
            // Share of earned points in that balance, cast to two decimals. A zero balance yields
            // 0 instead of dividing by zero.
            sb.AppendLine(" ,case when isnull(sum(t1.IntegralAmount),0)+isnull(sum(t2.IntegralAmount),0) + isnull(sum(t4.Amount),0)-isnull(sum(t5.Amount),0)+ isnull(sum(t6.Amount),0)=0 then 0 else cast(sum(t2.IntegralAmount)/(isnull(sum(t1.IntegralAmount),0)+isnull(sum(t2.IntegralAmount),0) + isnull(sum(t4.Amount),0)-isnull(sum(t5.Amount),0)+ isnull(sum(t6.Amount),0)) as numeric(18,2)) end   as 占比");
            sb.AppendLine("from CustomerVIP a ");
            sb.AppendLine("left join Customer on Customer.Customer_ID=a.Customer_ID");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV2 ON a.OriginalCustomer=CV2.CUSTOMER_ID");
            
            sb.AppendFormat("left join {0} t1 on t1.VIP=a.VIP \n",tbBeginIntegral);
            // Earned points are summed again per VIP because GetIntegral may hold one row per VIP
            // and customer when a CustomerFilter is present.
            sb.AppendFormat("left join (select VIP, sum(IntegralAmount) as IntegralAmount from {0} group by VIP) t2 on t2.VIP=a.VIP \n",tbIntegral);
            // Tables t3 to t6 are grouped by VIP in their methods, so each joins at most one row
            // per VIP.
            sb.AppendFormat("left join {0} t3 on t3.VIP=a.VIP \n",tbIntegralExchange);
            sb.AppendFormat("left join {0} t4 on t4.VIP=a.VIP \n",tbIntegralTurnCardIn);
            sb.AppendFormat("left join {0} t5 on t5.VIP=a.VIP \n",tbIntegralTurnCardOut);
            sb.AppendFormat("left join {0} t6 on t6.VIP=a.VIP \n", tbKS2_RetailOrderIntegral);
            
            //过滤使用此会员的客户权限
            sb.AppendFormat("where Exists(select 1 from {0} where VIP=a.VIP) \n", tbVIPNo);
            // GroupItem supplies the GROUP BY clause, so it must come after WHERE and before
            // HAVING.
            sb.AppendLine(outItemHelper.GroupItem);
            // having 1=1 lets each optional condition below begin with AND.
            sb.AppendLine("having 1=1");
            if(ShowAllVip != "1")
            {
                sb.AppendLine(" AND (  isnull(sum(t1.IntegralAmount),0) <> 0 ");
                sb.AppendLine("     OR isnull(sum(t2.IntegralAmount),0) <> 0 ");
                sb.AppendLine("     OR isnull(sum(t3.Amount),0) <> 0 ");
                sb.AppendLine("     OR isnull(sum(t4.Amount),0) <> 0 ");
                sb.AppendLine("     OR isnull(sum(t5.Amount),0) <> 0 ");
                sb.AppendLine("     OR isnull(sum(t6.Amount),0) <> 0 )");
            }
            // The bounds test opening + earned - redeemed + transferred in - transferred out +
            // retail-order points. Each bound is parsed and rewritten with invariant culture, so
            // only number text enters the SQL; for example, Dowintegral 100.5 gives >=100.5.
            // Non-numeric text throws FormatException.
            if (dowIntegral != "0" && dowIntegral != "") 
            {
                sb.AppendFormat(
                    "and isnull(sum(t1.IntegralAmount),0)+isnull(sum(t2.IntegralAmount),0)-isnull(sum(t3.Amount),0)+ isnull(sum(t4.Amount),0)-isnull(sum(t5.Amount),0)+ isnull(sum(t6.Amount),0)>={0} \n",
                    Convert.ToDecimal(dowIntegral, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            if (upIntegral != "0" && upIntegral != "")
            {
                sb.AppendFormat(
                    "and isnull(sum(t1.IntegralAmount),0)+isnull(sum(t2.IntegralAmount),0)-isnull(sum(t3.Amount),0)+ isnull(sum(t4.Amount),0)-isnull(sum(t5.Amount),0)+ isnull(sum(t6.Amount),0)<={0} \n",
                    Convert.ToDecimal(upIntegral, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            // MobileTel is stripped from the ORDER BY text, in both its comma-led and bare forms.
            sb.AppendLine(outItemHelper.OrderItem.Replace(", a.[MobileTel]", "").Replace("a.[MobileTel]", ""));
            // Runs with no parameters, since every value here is already written into the text.
            return da.ExecuteQueryDataSet(sb.ToString());
        }

        /// <summary>
        /// 得到会员
        /// </summary>
        /// <param name="tbVIPNo"></param>
        private void GetSelectedVIP(string tbVIPNo)
        {
            // Fills tbVIPNo with each CustomerVIP row allowed by both the VIP filter and the
            // CustomerFilter2 table that also matches the optional OtherFilter ranges. The other
            // figure methods then use this table as their VIP list.
            List<IDataParameter> lstPs = new List<IDataParameter>();
            sb.Length = 0;
            sb.AppendLine("select VIP ");
            sb.AppendLine("into " + tbVIPNo);
            sb.AppendLine("from CustomerVIP a");
            //过滤使用此会员的客户权限
            sb.AppendFormat("where Exists(select 1 from {0} where ID=a.VIP) \n", tbCustomerVipFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter2);

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtFilter = _DsCondition.Tables["OtherFilter"];
                DataRow[] drs;
                // Input and expiry dates are passed as VarChar parameters, so the server converts
                // the text when comparing it with the date columns.
                drs = dtFilter.Select("ID = 'dateInputBegin'");
                if (drs.Length != 0)
                {
                    sb.AppendLine("and a.Input_Date>=@InputDateBegin ");
                    lstPs.Add(CreateVarCharParameter("@InputDateBegin", drs[0]["Data"].ToString()));
                }
                drs = dtFilter.Select("ID = 'dateInputEnd'");
                if (drs.Length != 0)
                {
                    sb.AppendLine("and a.Input_Date<=@InputDateEnd ");
                    lstPs.Add(CreateVarCharParameter("@InputDateEnd", drs[0]["Data"].ToString()));
                }
                drs = dtFilter.Select("ID = 'dateExpire'");
                if (drs.Length != 0)
                {
                    sb.AppendLine("and a.ExpireDate<=@DateExpire ");
                    lstPs.Add(CreateVarCharParameter("@DateExpire", drs[0]["Data"].ToString()));
                }

                drs = dtFilter.Select("ID = 'YearBegin'");
                if (drs.Length != 0)
                {
                    // Convert.ToInt32 turns the year and month values into integers before they
                    // are written into the SQL, and throws on non-numeric text. Month bounds
                    // compare the month alone, so MonthBegin 3 and MonthEnd 5 keep birthdays from
                    // March to May of any year.
                    sb.AppendFormat(" and DatePart(year,BirthDate) >= {0} ", Convert.ToInt32(drs[0]["Data"]));
                }

                drs = dtFilter.Select("ID = 'YearEnd'");
                if (drs.Length != 0)
                {
                    sb.AppendFormat(" and DatePart(year,BirthDate) <= {0} ", Convert.ToInt32(drs[0]["Data"]));
                }

                drs = dtFilter.Select("ID = 'MonthBegin'");
                if (drs.Length != 0)
                {
                    sb.AppendFormat(" and DatePart(month,BirthDate) >= {0} ", Convert.ToInt32(drs[0]["Data"]));
                }

                drs = dtFilter.Select("ID = 'MonthEnd'");
                if (drs.Length != 0)
                {
                    sb.AppendFormat(" and DatePart(month,BirthDate) <= {0} ", Convert.ToInt32(drs[0]["Data"]));
                }
            }
            ExecuteWithParameters(sb.ToString(), lstPs);
        }

        /// <summary>
        /// Creates a VarChar parameter through da and sets its value. Callers collect it in their
        /// own list.
        /// </summary>
        private IDataParameter CreateVarCharParameter(string name, string value)
        {
            IDataParameter parameter = da.AddParameter(name, DataAccess.DataType.VarChar);
            parameter.Value = value;
            return parameter;
        }

        /// <summary>
        /// Runs the text with its parameters through ExecuteQueryDataSet and discards the result.
        /// It is used for statements that only write into tables.
        /// </summary>
        private void ExecuteWithParameters(string commandText, List<IDataParameter> lstPs)
        {
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = commandText;
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            da.ExecuteQueryDataSet(cs);
        }

        /// <summary>
        /// 得到累计积分。
        /// </summary>
        /// <param name="tbIntegral"></param>
        /// <param name="tbVIPNo"></param>
        private void GetIntegral(string tbIntegral, string tbVIPNo)
        {
            // Earned points come from vVipIntegralCheckList, excluding BillType 6 and 7, for VIPs
            // in tbVIPNo. They are summed per VIP, or per VIP and customer when hasCustomerFilter
            // is set.
            sb.Length = 0;
            sb.AppendLine("select vip, sum(IntegralAmount) as IntegralAmount");
            if (hasCustomerFilter)
                sb.AppendLine(" ,Customer_ID ");
            sb.AppendLine("into " + tbIntegral);
            sb.AppendLine("from vVipIntegralCheckList a");
            sb.AppendFormat("where BillType<>6  and  BillType<>7  and Exists (select 1 from {0} where vip=a.VIP) \n", tbVIPNo);
            // The window runs from the day after beginDate through endDate, which GetBeginIntegral
            // passes as the procedure's @EndDate. ToShortDateString follows the current culture's
            // date format.
            sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", Convert.ToDateTime(beginDate).AddDays(1).ToShortDateString(), endDate.ToShortDateString());
            if (hasCustomerFilter)
                sb.AppendFormat(" and Exists (select 1 from {0} where ID=Customer_ID) \n", tbCustomerFilter);
            sb.AppendLine("group by vip");
            if (hasCustomerFilter)
                sb.AppendLine(" ,Customer_ID ");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 得到积分换购数额
        /// </summary>
        /// <param name="tbIntegralExchange"></param>
        /// <param name="tbVIPNo"></param>
        private void GetIntegralExchange(string tbIntegralExchange, string tbVIPNo)
        {
            // Redemptions come from two sources. Both are staged in TmpTable1 and then summed per
            // VIP into tbIntegralExchange.
            string TmpTable1 = Generic.GetTmpTableName();

            sb.Length = 0;

            sb.AppendLine("SELECT Vip, Amount");
            sb.AppendLine("INTO " + TmpTable1);
            sb.AppendLine("FROM VIPIntegralExchange A");
            sb.AppendLine("WHERE A.Posted = 1");
            sb.AppendLine("  AND EXISTS (SELECT 1 FROM [" + tbVIPNo + "] WHERE Vip = A.VIP )");
            // The yyyy-MM-dd pattern keeps these dates independent of the current culture, and the
            // window again starts on the day after beginDate.
            sb.AppendLine("  AND A.ExchangeDate BETWEEN '" + Convert.ToDateTime(beginDate).AddDays(1).ToString("yyyy-MM-dd") + "' ");
            sb.AppendLine("                         AND '" + endDate.ToString("yyyy-MM-dd") + "'");

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Adds points counteracted on posted checks, keyed by each check's VIP_Card and
            // limited to the same date window.
            sb.AppendLine("INSERT INTO " + TmpTable1 + "(Vip, Amount)");
            sb.AppendLine("SELECT b.VIP_Card, a.Integral");
            sb.AppendLine("FROM CheckCounteractIntegral A");
            sb.AppendLine("     INNER JOIN vn_Check B ON A.CheckID = B.CheckID");
            sb.AppendLine("WHERE B.Posted = 1");
            sb.AppendLine("  AND EXISTS (SELECT 1 FROM [" + tbVIPNo + "] WHERE Vip = B.VIP_Card )");
            sb.AppendLine("  AND B.CheckDate BETWEEN '" + Convert.ToDateTime(beginDate).AddDays(1).ToString("yyyy-MM-dd") + "' ");
            sb.AppendLine("                      AND '" + endDate.ToString("yyyy-MM-dd") + "'");
            
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("SELECT Vip, SUM(Amount) As Amount");
            sb.AppendLine("INTO " + tbIntegralExchange);
            sb.AppendLine("FROM " + TmpTable1) ;
            sb.AppendLine("GROUP BY Vip");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 得到积分转入数额
        /// </summary>
        /// <param name="tbIntegralTurnCardIn"></param>
        /// <param name="tbVIPNo"></param>
        private void GetIntegralTurnCardIn(string tbIntegralTurnCardIn, string tbVIPNo)
        {
            sb.Length = 0;
            // Transfers count for the receiving card, TurnInCard, and are summed per card over
            // posted IntegralTurnCard rows in the window.
            sb.AppendLine("select a.TurnInCard vip, sum(a.TurnInIntegral) Amount");
            sb.AppendLine("into " + tbIntegralTurnCardIn);
            sb.AppendLine("from IntegralTurnCard a");
            sb.AppendLine("where a.Posted=1");   
            sb.AppendFormat("and Exists (select 1 from {0} where vip=a.TurnInCard) \n", tbVIPNo);
            sb.AppendFormat("and a.IntegralTurnCard_Date between '{0}' and '{1}' \n", Convert.ToDateTime(beginDate).AddDays(1).ToShortDateString(), endDate.ToShortDateString());
            sb.AppendLine("GROUP BY a.TurnInCard");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 得到积分转出数额
        /// </summary>
        /// <param name="tbIntegralTurnCardOut"></param>
        /// <param name="tbVIPNo"></param>
        private void GetIntegralTurnCardOut(string tbIntegralTurnCardOut, string tbVIPNo)
        {
            sb.Length = 0;
            // Reads the same table as transfers in but keys by the sending card, TurnOutCard. The
            // amount summed is the TurnInIntegral column here too.
            sb.AppendLine("select a.TurnOutCard vip, sum(a.TurnInIntegral) Amount");
            sb.AppendLine("into " + tbIntegralTurnCardOut);
            sb.AppendLine("from IntegralTurnCard a");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists (select 1 from {0} where vip=a.TurnOutCard) \n", tbVIPNo);
            sb.AppendFormat("and a.IntegralTurnCard_Date between '{0}' and '{1}' \n", Convert.ToDateTime(beginDate).AddDays(1).ToShortDateString(), endDate.ToShortDateString());
            sb.AppendLine("GROUP BY TurnOutCard");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 得到零售订单积分数额
        /// </summary>
        /// <param name="tbKS2_RetailOrderIntegral"></param>
        /// <param name="tbVIPNo"></param>
        private void GetKS2_RetailOrderIntegral(string tbKS2_RetailOrderIntegral, string tbVIPNo)
        {
            sb.Length = 0;
            sb.AppendLine("select a.vip, sum(a.Integral) Amount");
            sb.AppendLine("into " + tbKS2_RetailOrderIntegral);
            sb.AppendLine("from KS2_RetailOrderIntegral a");
            sb.AppendFormat("where Exists (select 1 from {0} where vip=a.vip) \n", tbVIPNo);
            // InputTime must be later than midnight at the start of beginDate and earlier than
            // midnight after endDate, so the whole endDate day counts. endDate.AddDays(1) relies
            // on the year-9999 adjustment in pssOpenData.
            sb.AppendFormat("and a.InputTime> '{0}' and a.InputTime<'{1}' \n", Convert.ToDateTime(beginDate).ToShortDateString(), endDate.AddDays(1).ToShortDateString());
            sb.AppendLine("GROUP BY a.vip");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 运用存储过程得到期初积分
        /// </summary>
        /// <param name="tbBeginIntegral"></param>
        /// <param name="tbVIPNo"></param>
        private void GetBeginIntegral(string tbBeginIntegral, string tbVIPNo)
        {
            
            // Opening points come from the stored procedure p_VipGetIntegral. It receives the VIP
            // table name, beginDate as its @EndDate and the target table name, and GetResult later
            // reads VIP and IntegralAmount from that target table.
            List<IDataParameter> lstPs = new List<IDataParameter>();
            lstPs.Add(CreateVarCharParameter("@BeginDate", beginDate));
            ExecuteWithParameters(string.Format("exec p_VipGetIntegral @VipTable='{0}',@EndDate=@BeginDate,@DataTable='{1}'", tbVIPNo, tbBeginIntegral), lstPs);
        }
    }
}
