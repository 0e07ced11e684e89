/*
 * Produces a report of VIP card holders whose shopping over a date range meets thresholds for
 * daily visit count, daily amount, monthly visit count and amount paid with payment types flagged
 * IsTokenCoil. The caller sets DsCondition and UserNo, then calls Calculate. Calculate runs
 * InitData, which opens one connection, reads the filters and thresholds and works out the month
 * and day counts. It then runs pssOpenData, which builds three tables in turn: checks of the
 * filtered cards, per-card totals and averages, and the rows that pass the thresholds. These steps
 * share da, the StringBuilder sb and the fields that InitData sets, so InitData must come first.
 * The connection is closed in Calculate's finally.
 */
using System;
using System.Linq;
using System.Text;
using Dorvitec.DB;
using System.Data;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptAbnormalConsumption
    {
        #region 声明变量
        /// <summary>
        /// InitData reads the OtherFilter and OutItem tables from this DataSet without checking
        /// that they exist; the CustomerVipFilter table is optional.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;

        /// <summary>
        /// Created in each InitData run and closed in Calculate's finally block.
        /// </summary>
        private DataAccess da;

        //会员查询条件
        private string tbCustomerVipFilter;

        /// <summary>
        /// Reset with Length = 0 before each statement; every step's SQL is built in this one
        /// instance.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Replaced in InitData by the result of Generic.GetOutItem.
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();

        //时间：几月
        private DateTime _DateBegin;
        /// <summary>
        /// Both dates stay DateTime.MinValue when OtherFilter lacks the row. Then days and months
        /// both floor to 1.
        /// </summary>
        private DateTime _DateEnd;

        //每天：次数
        private decimal _DayCount;
        //每天：金额
        private decimal _DayAmount;
        //每月：次数
        private decimal _MonthCount;
        //一个周期内购物金额使用掌上货
        private decimal _TokenAmount;

        //多少月
        private int months;
        //多少天
        private int days;

        #endregion

        #region//属性

        /// <summary>
        /// Write-only input; read only inside InitData.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
            
        }

        public string UserNo
        {
            set { _UserNo = value; }

        }
        #endregion

        #region 初始化数据 InitData()
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData() 
        {
            // The connection opened here serves every later statement and is closed only by
            // Calculate, so tables written by one step are read by the next on the same
            // connection.
            da = new DataAccess();
            //采用手动管理连接对象来避免事务问题
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            #region 统一查询会员查询条件
            if (_DsCondition.Tables.Contains("CustomerVipFilter"))
            {
                // The returned table name has an ID column that GetCheckData matches against
                // VIP_Card. When no CustomerVipFilter table is supplied, null is passed along with
                // the user.
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVipFilter"], _UserNo);

            }
            else
            {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }
            #endregion

            #region 时间：几月
            // Each setting is the Data column of the first OtherFilter row with the matching ID. A
            // missing row leaves the field at MinValue or 0. Text that does not parse makes
            // Convert throw, which ends Calculate.
            DataRow[] _DateBeginArr = _DsCondition.Tables["OtherFilter"].Select("ID = 'dateBegin'");
            if (_DateBeginArr.Length > 0)
            {
                _DateBegin = Convert.ToDateTime(_DateBeginArr[0]["Data"].ToString());
            }

            DataRow[] _DateEndArr = _DsCondition.Tables["OtherFilter"].Select("ID = 'dateEnd'");
            if (_DateEndArr.Length > 0)
            {
                _DateEnd = Convert.ToDateTime(_DateEndArr[0]["Data"].ToString());
            }
            #endregion

            #region 每天：次数
            DataRow[] _DayCountArr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DayCount'");
            if (_DayCountArr.Length > 0)
            {
                _DayCount = Convert.ToDecimal(_DayCountArr[0]["Data"].ToString());
            }
            #endregion

            #region 每天：金额
            DataRow[] _DayAmountArr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DayAmount'");
            if (_DayAmountArr.Length > 0)
            {
                _DayAmount = Convert.ToDecimal(_DayAmountArr[0]["Data"].ToString());
            }
            #endregion

            #region 每月：次数
            DataRow[] _MonthCountArr = _DsCondition.Tables["OtherFilter"].Select("ID = 'MonthCount'");
            if (_MonthCountArr.Length > 0)
            {
                _MonthCount = Convert.ToDecimal(_MonthCountArr[0]["Data"].ToString());
            }
            #endregion

            #region 掌上货：金额
            DataRow[] _TokenAmountArr = _DsCondition.Tables["OtherFilter"].Select("ID = 'TokenAmount'");
            if (_TokenAmountArr.Length > 0)
            {
                _TokenAmount = Convert.ToDecimal(_TokenAmountArr[0]["Data"].ToString());
            }
            #endregion


            //算出多少月
            months = Math.Max(GetMonthCount(_DateBegin, _DateEnd), 1);
            //算出多少天
            days = Math.Max((_DateEnd - _DateBegin).Days, 1);

            //取得输出项数据
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }
        #endregion

        #region 获之月份数
        /// <summary>
        /// Counts calendar months and adds one when the end day is later than the begin day. Begin
        /// month 11 day 20 and end month 2 of the next year day 10 give 12 + (2 − 11) = 3; 10 is
        /// not above 20, so the count is 3, and ending on day 25 gives 4. The time of day is
        /// ignored, and an end before the begin gives zero or less, which InitData raises to 1.
        /// </summary>
        private int GetMonthCount(DateTime _DateBegin, DateTime _DateEnd)
        {
            int result = 0;

            //年份相减
            result = (Convert.ToInt32(_DateEnd.Year) - Convert.ToInt32(_DateBegin.Year)) * 12;

            //月份相减
            result += Convert.ToInt32(_DateEnd.Month) - Convert.ToInt32(_DateBegin.Month);

            if (_DateEnd.Day > _DateBegin.Day)
            {
                result = result + 1;
            }

            return result;

        }
        #endregion

        #region 获取满足会员筛选的销售消费，找到满足会员的销售数据
        /// <summary>
        /// 获取满足会员筛选的购物消费，找到满足会员的购物数据
        /// </summary>
        /// <param name="tbCheckSource"></param>
        private void GetCheckData(string tbCheckSource)
        {
            sb.Length = 0;
            // Copies into tbCheckSource each vn_Check row within the inclusive date range whose
            // card matches the filter table, with the filter table's columns included through
            // Select *. The dates are spliced in as DateTime's default text for the current
            // culture.
            sb.AppendFormat(@"Select * Into [{0}] From vn_Check as a Right join [{1}] as b on a.VIP_Card = b.ID Where a.VIP_Card is not null and RTRIM(VIP_Card)<>'' and a.CheckDate >= '{2}' and a.CheckDate<='{3}'",
                tbCheckSource,tbCustomerVipFilter, _DateBegin, _DateEnd);
            da.ExecuteNonQuery(sb.ToString());

        }
        #endregion

        #region      要求的购物数据表，并统计各项数据
        /// <summary>
        /// 获取要查询的数据的表
        /// </summary>
        /// <param name="tbResultSource">要求数据的表</param>
        /// <param name="tbCheckSource">满足会员筛选的销售数据的表</param>
        private void GetResultSource(string tbResultSource, string tbCheckSource)
        {
            sb.Length = 0;
            // Builds per-card totals and appends averages. days and months were floored at 1 in
            // InitData, so the divisions never divide by zero. countOfAll is converted to float so
            // that 7 checks over 15 days give 0.47 rather than an integer 0. Likewise 30 checks
            // and amountOfAll 4500 over 15 days and 1 month give countOfDay 2.00, amountOfDay
            // 300.00 and amountOfMonth 4500.00.
            sb.AppendLine("Select a.*,");
            //每天平均消费金额
            sb.AppendFormat("cast(a.amountOfAll/{0} as decimal(18,2)) as amountOfDay, ", days);
            //每天平均消费次数
            sb.AppendFormat("cast(CONVERT(float,a.countOfAll)/{0} as decimal(10,2)) as countOfDay, ", days);
            //每月平均消费金额
            sb.AppendFormat("cast(a.amountOfAll/{0} as decimal(18,2)) as amountOfMonth, ", months);
            //每月平均消费次数
            sb.AppendFormat("cast(CONVERT(float,a.countOfAll)/{0} as decimal(10,2)) as countOfMonth  ", months);
            sb.AppendFormat("Into [{0}] ", tbResultSource);
            sb.AppendLine("From");
            sb.AppendLine("(");
                // Cards with no IsTokenCoil payments get 0 instead of NULL, so a token threshold
                // of 0 still lets them through in GetResult.
                sb.AppendLine("Select tableCount.VIP_Card,tableCount.countOfAll,tableAmount.amountOfAll,(case when tableTokenAmount.tokenAmountOfAll is null then 0 else tableTokenAmount.tokenAmountOfAll end) as tokenAmountOfAll");
                sb.AppendLine("From ");
                sb.AppendLine("(");
                    //购物总次数
                    sb.AppendLine("Select VIP_Card,count(VIP_Card) as countOfAll ");
                    sb.AppendFormat("From [{0}] Where ", tbCheckSource);
                    sb.AppendLine("VIP_Card is not null and RTRIM(VIP_Card)<>''");
                    sb.AppendLine("Group by VIP_Card");
                sb.AppendLine(") as tableCount");
                sb.AppendLine("left join");
                sb.AppendLine("(");
                    //购物总金额
                    sb.AppendLine("Select tbCheck.VIP_Card,Sum(vn_CheckGoods.Quantity*vn_CheckGoods.DiscountPrice) as amountOfAll ");
                    // Sums Quantity × DiscountPrice over the goods lines of each card's checks. If
                    // none of a card's checks has goods lines, the sum is NULL, and that card then
                    // fails the amountOfDay comparison in GetResult.
                    sb.AppendFormat("From [{0}] as tbCheck left join vn_CheckGoods on vn_CheckGoods.CheckID = tbCheck.CheckID", tbCheckSource);
                    sb.AppendLine(" Where tbCheck.VIP_Card is not null and RTRIM(VIP_Card)<>''");
                    sb.AppendLine("Group by tbCheck.VIP_Card");
                sb.AppendLine(") as tableAmount ");
                sb.AppendLine("on tableCount.VIP_Card = tableAmount.VIP_Card ");
                sb.AppendLine("left join");
                sb.AppendLine("(");
                    //购物使用掌上货总金额
                    sb.AppendLine("Select tbCheck1.VIP_Card,Sum(PayMoney) as tokenAmountOfAll ");
                    // Starts from CheckPay. Payments of checks outside tbCheckSource join to a
                    // NULL VIP_Card and are removed by the WHERE, and only payment types with
                    // IsTokenCoil = '1' are summed.
                    sb.AppendFormat("From CheckPay left join [{0}] as tbCheck1 on tbCheck1.CheckID = CheckPay.CheckID ",tbCheckSource);
                    sb.AppendLine("left join RetailPayment on CheckPay.PaymentID = RetailPayment.PaymentID");
                    sb.AppendLine(" Where tbCheck1.VIP_Card is not null and RTRIM(VIP_Card)<>''");
                    sb.AppendLine("and RetailPayment.IsTokenCoil = '1'");
                    sb.AppendLine("Group by tbCheck1.VIP_Card");
                sb.AppendLine(") as tableTokenAmount on tableCount.VIP_Card = tableTokenAmount.VIP_Card");
            sb.AppendLine(") as a");

            da.ExecuteNonQuery(sb.ToString());

        }
        #endregion

        #region 获取想要的数据,返回前台显示
        /// <summary>
        /// 获取想要的数据,返回前台显示
        /// </summary>
        /// <param name="tbResultSource"></param>
        /// <returns></returns>
        private DataSet GetResult(string tbResultSource)
        {
            string _OutItem = outItemHelper.OutItem;
            string _OrderItem = outItemHelper.OrderItem; 

            DataTable dtResult = new DataTable();
            string tmpTable = Generic.GetTmpTableName();

            #region 获取数据

            sb.Length = 0;
            // The OutItem text is the SELECT list and can refer to the aliases defined below: a
            // for the per-card figures, b for CustomerVIP and ct for Customer.
            sb.AppendLine("Select " + _OutItem);
            sb.AppendLine(" INTO " + tmpTable);
            sb.AppendFormat(" From [{0}] as a ", tbResultSource);
            sb.AppendLine("left join CustomerVIP as b ");
            sb.AppendLine("on a.VIP_Card = b.VIP ");
            sb.AppendLine("left join Customer as ct");
            sb.AppendLine("on b.Customer_ID = ct.Customer_id Where 1=1 ");
            // Every threshold is a >= test, so a threshold left at 0 keeps any row whose value is
            // not NULL.
            sb.AppendFormat(" and a.countOfDay >= {0} ",_DayCount);
            sb.AppendFormat(" and a.amountOfDay >= {0} ",_DayAmount);
            sb.AppendFormat(" and a.countOfMonth >= {0} ",_MonthCount);
            sb.AppendFormat(" and a.tokenAmountOfAll >= {0} ", _TokenAmount);
            // GroupItem and OrderItem from GetOutItem are appended after the WHERE conditions
            // exactly as they are.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());

            // The rows that pass sit in tmpTable. Generic.BuildPageDataTable turns that table into
            // the returned DataSet.
            DataSet dts = Generic.BuildPageDataTable(da, tmpTable);
            #endregion
            
            return dts;
        }
        #endregion

        #region 实现接口
        /// <summary>
        /// 实现接口
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            try
            {
                // InitData must run before pssOpenData because it opens da and sets the
                // thresholds. The finally closes da even when InitData fails after creating it.
                InitData();
                return pssOpenData();
            }
            finally
            {
                if (da != null) da.Close();
            }
        }
        #endregion

        #region 获取数据 pssOpenData()
        private DataSet pssOpenData()
        { 
             // Takes two new names from Generic.GetTmpTableName. The three calls below must keep
             // this order, since each reads the table the previous one wrote.
             string tbCheckSource = Generic.GetTmpTableName();
             string tbResultSource = Generic.GetTmpTableName();

             //满足会员筛选的数据的表
             GetCheckData(tbCheckSource);
            //要查询的数据的表
             GetResultSource(tbResultSource, tbCheckSource);
            //获取主表数据
             DataSet dts = GetResult(tbResultSource);

            return dts;
        }
        #endregion
    }
}
