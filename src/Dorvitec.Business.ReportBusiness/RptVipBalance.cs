/*
 * Builds a stored-value balance report for member cards over a date range, and a per-card ledger
 * for one card. Calculate runs InitData, which opens one manually held connection, reads the
 * filter rows from DsCondition and trims the permitted-card table down to matching cards.
 * pssOpenData then fills a scratch table in stages, and GetResult aggregates it into the returned
 * DataSet. GetSecondDetail is a separate entry that opens its own connection, writes one card's
 * opening, movement and closing rows into another scratch table and computes a running balance in
 * C#. Every step builds SQL text in the shared StringBuilder sb and runs it through da, so the
 * steps must run in the order their callers use.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Core;
using Dorvitec;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Callers set DsCondition and UserNo before Calculate, since InitData reads both; the steps
    /// after it share the dates, the filter table name and the open connection through fields, so
    /// they belong to a single run.
    /// </summary>
    public class RptVipBalance
    {
        /// <summary>
        /// 查询条件
        /// </summary>
        private DataSet _DsCondition;

        /// <summary>
        /// 用户编号
        /// </summary>
        private string _UserNo;

        /// <summary>
        /// 输出项帮助类
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// 查询条件
        /// </summary>
        public DataSet DsCondition
        {
            // InitData reads the optional "CustomerVipFilter" and "OtherFilter" tables from this
            // DataSet and passes its "OutItem" table to Generic.GetOutItem.
            set { this._DsCondition = value; }
        }

        /// <summary>
        /// 用户编号
        /// </summary>
        public string UserNo
        {
            // Passed to Generic.GetCustomerVipFilterByRight, which yields the table of cards the
            // report starts from.
            set { this._UserNo = value; }
        }

        /// <summary>
        /// sql拼写
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// 其它过滤条件
        /// </summary>
        private DataTable dtOtherFilter;

        /// <summary>
        /// 开始日期
        /// </summary>
        private DateTime _DateBegin = DateTime.Parse("1900-01-01");

        /// <summary>
        /// 结束日期
        /// </summary>
        private DateTime _DateEnd = DateTime.Parse("2999-12-31");

        /// <summary>
        /// 开始日期
        /// </summary>
        private DateTime _DateCardBegin = DateTime.Parse("1900-01-01");

        /// <summary>
        /// 结束日期
        /// </summary>
        private DateTime _DateCardEnd = DateTime.Parse("2999-12-31");

        /// <summary>
        /// VIP过滤
        /// </summary>
        private string tbCustomerVipFilter;

        /// <summary>
        /// 管理店铺
        /// </summary>
        private string customer_ID;

        /// <summary>
        /// 余额下限
        /// </summary>
        private string downamount = "0";

        /// <summary>
        /// 余额上限
        /// </summary>
        private string upamount = "0";

        /// <summary>
        /// 显示全部VIP
        /// </summary>
        private string ShowAllVip = "0";

        /// <summary>
        /// 数据实体访问类
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// 尺码的数量
        /// </summary>
        private int intSizeCount = Generic.GetMaxSizeCount();

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubles each single quote so the value can sit inside a '...' SQL literal, e.g.
            // O'Neil becomes O''Neil; null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // ManualConnection with a connection opened here keeps every following statement on
            // the same connection until pssOpenData closes it; the scratch tables named by
            // Generic.GetTmpTableName are created and read across many separate ExecuteNonQuery
            // calls.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // Without a "CustomerVipFilter" table, null is passed and the permitted-card table is
            // built from the user alone; either way tbCustomerVipFilter holds a table name whose
            // ID column lists card numbers.
            if (_DsCondition.Tables.Contains("CustomerVipFilter"))
            {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVipFilter"], _UserNo);
            }
            else
            {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }
            
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                    // The copy is kept for the birth year and month filters below; each filter is
                    // a row whose ID names the setting and whose Data holds its text value, and
                    // only the first row for each ID is read.
                    dtOtherFilter = _DsCondition.Tables["OtherFilter"].Copy();

                    DataRow[] rows1 = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
                    if (rows1.Length > 0)
                    {
                        // Convert.ToDateTime throws on text that is not a date, so a bad DateBegin
                        // row stops the run before tmpFilterVip is created; a missing row leaves
                        // the wide default range in place.
                        this._DateBegin = Convert.ToDateTime(rows1[0]["Data"].ToString());
                    }

                    DataRow[] rows2 = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
                    if (rows2.Length > 0)
                    {
                        this._DateEnd = Convert.ToDateTime(rows2[0]["Data"].ToString());
                    }

                    DataRow[] rows3 = _DsCondition.Tables["OtherFilter"].Select("ID = 'Customer_ID'");
                    if (rows3.Length > 0)
                    {
                        customer_ID = rows3[0]["Data"].ToString();
                    }

                    DataRow[] rows4 = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateCardBegin'");
                    if (rows4.Length > 0)
                    {
                        this._DateCardBegin = Convert.ToDateTime(rows4[0]["Data"].ToString());
                    }

                    DataRow[] rows5 = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateCardEnd'");
                    if (rows5.Length > 0)
                    {
                        this._DateCardEnd = Convert.ToDateTime(rows5[0]["Data"].ToString());
                    }
            }
            //按店铺、开卡日期及生日筛选会员
            string tmpFilterVip = Generic.GetTmpTableName();
            // Reads the VipUseGroup value for the chosen store through Generic.GetScaleData; the
            // value is only used below when customer_ID is not empty.
            string prmCustomer_ID = ConvertService.ConvertToString(Generic.GetScaleData(da, "Customer", "Customer_ID", customer_ID, "VipUseGroup"));

            sb.Length = 0;
            sb.AppendLine(" SELECT Vip ");
            sb.AppendLine(" INTO [" + tmpFilterVip + "]");
            sb.AppendLine(" FROM CustomerVip A");
            sb.AppendLine(" WHERE 1 = 1 ");
            // With a store chosen, a card qualifies if it was issued at that store or at any store
            // whose VipUseGroup equals that store's value; with no store chosen, every card passes
            // this part.
            if (!string.IsNullOrEmpty(customer_ID))
            {
                sb.AppendLine(" AND (Customer_ID = '" + EscapeSql(customer_ID) + "'");
                sb.AppendLine("    OR EXISTS( SELECT 1 FROM Customer WHERE Customer_ID = A.Customer_ID AND VipUseGroup = '" + EscapeSql(prmCustomer_ID) + "'))");
            }

            // The card issue-date range always applies; with the defaults it is wide enough to
            // admit every dated card.
            sb.AppendFormat(" AND A.BegainDate >= '{0}'", _DateCardBegin.ToString("yyyy-MM-dd"));
            sb.AppendFormat(" AND A.BegainDate <= '{0}'", _DateCardEnd.ToString("yyyy-MM-dd"));

            // An empty ID/Data table is created when no OtherFilter was given, so the four Select
            // calls below find nothing and add no birth-date conditions.
            if (dtOtherFilter == null)
            {
                dtOtherFilter = new DataTable("OtherFilter");
                dtOtherFilter.Columns.Add("ID");
                dtOtherFilter.Columns.Add("Data");
            }
            DataRow[] rows6 = dtOtherFilter.Select("ID = 'YearBegin'");
            if (rows6.Length > 0)
            {
                // Year and month bounds are parsed with Convert.ToInt32 and appended as bare
                // numbers; the month bounds compare months alone, so MonthBegin 3 and MonthEnd 5
                // keep birthdays in March to May of any year.
                sb.AppendFormat(" and DatePart(year,BirthDate) >= {0} ", Convert.ToInt32(rows6[0]["Data"].ToString()));
            }
            DataRow[] rows7 = dtOtherFilter.Select("ID = 'YearEnd'");
            if (rows7.Length > 0)
            {
                sb.AppendFormat(" and DatePart(year,BirthDate) <= {0} ", Convert.ToInt32(rows7[0]["Data"].ToString()));
            }
            DataRow[] rows8 = dtOtherFilter.Select("ID = 'MonthBegin'");
            if (rows8.Length > 0)
            {
                sb.AppendFormat(" and DatePart(month,BirthDate) >= {0} ", Convert.ToInt32(rows8[0]["Data"].ToString()));
            }
            DataRow[] rows9 = dtOtherFilter.Select("ID = 'MonthEnd'");
            if (rows9.Length > 0)
            {
                sb.AppendFormat(" and DatePart(month,BirthDate) <= {0} ", Convert.ToInt32(rows9[0]["Data"].ToString()));
            }

            // Creates tmpFilterVip via SELECT INTO; the DELETE below depends on that table
            // existing.
            da.ExecuteNonQuery(sb.ToString());

            //从会员过滤表中去掉不符合条件的卡
            sb.Length = 0;
            // Removes from the permitted-card table every card missing from tmpFilterVip, so each
            // later query that joins tbCustomerVipFilter sees only cards passing both the user's
            // rights and the store, issue-date and birth filters.
            sb.AppendLine("DELETE FROM  [" + tbCustomerVipFilter + "]");
            sb.AppendLine("WHERE NOT EXISTS( SELECT 1 FROM [" + tmpFilterVip + "] A WHERE A.VIP = ID)");
            
            da.ExecuteNonQuery(sb.ToString());

            // The result supplies the SELECT list and the trailing GROUP BY text that GetResult
            // splices into its final query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        #region 计算

        /// <summary>
        /// 计算 返回结果
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // InitData must run first, because it opens da and sets tbCustomerVipFilter, and
            // pssOpenData uses both.
            InitData();
            return pssOpenData();
        }


        /// <summary>
        /// 获取计算结果
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            // TbReport is filled by separate INSERTs, so one card can have a row from GetBaseData
            // plus one row from each later step that finds data for it; GetResult collapses these
            // by grouping on the card number.
            string TbReport = Generic.GetTmpTableName();

            //创建统计表
            CreateTable(TbReport);

            //基本数据
            GetBaseData(TbReport);

            //获取会员期初余额
            GetBDateAmount(TbReport);

            //获取增提数据
            getZengTi(TbReport);

            //获取转出数据
            getTurnOutCard(TbReport);

            //获取转入数据
            getTurnInCard(TbReport);

            //获取提货数据
            getTiHuo(TbReport);


            // GetResult reads the final rows before the connection closes; AcceptChanges then
            // marks all returned rows as unchanged.
            DataSet ds= GetResult(TbReport);

            da.Close();
            da.ManualConnection = false;

            ds.AcceptChanges();

            return ds;
        }

        /// <summary>
        /// CreateTable 创建统计表
        /// </summary>
        private void CreateTable(string TbReport)
        {
            // Every column but 卡号 starts null; each amount column is filled by a different step,
            // and 余额 is not written in this table at all but computed later in GetResult's second
            // table.
            sb.Length = 0;
            sb.AppendLine("CREATE TABLE " + TbReport);
            sb.AppendLine("([卡号] VARCHAR(50) NULL");
            sb.AppendLine(",[首次消费日期] VARCHAR(10)");
            sb.AppendLine(",[最后消费日期] VARCHAR(10)");
            sb.AppendLine(",[最后消费店铺] VARCHAR(50)");
            sb.AppendLine(",[消费金额] DECIMAL(30,2)");
            sb.AppendLine(",[活跃度] NVARCHAR(50)");
            sb.AppendLine(",[活跃度2] INT");

            sb.AppendLine(",[期初余额] DECIMAL(30,2) NULL");
            
            sb.AppendLine(",[增提实际金额] DECIMAL(30,2) NULL");
            sb.AppendLine(",[增提面额] DECIMAL(30,2) NULL");
            sb.AppendLine(",[增提撤消面额] DECIMAL(30,2) NULL");
            sb.AppendLine(",[提货面额] DECIMAL(30,2) NULL");
            sb.AppendLine(",[退货面额] DECIMAL(30,2) NULL");
            sb.AppendLine(",[调整金额] DECIMAL(30,2) NULL");
            sb.AppendLine(",[转出面额] DECIMAL(30,2) NULL");
            sb.AppendLine(",[转入面额] DECIMAL(30,2) NULL");
            sb.AppendLine(",[余额] DECIMAL(30,2) NULL)");
            da.ExecuteNonQuery(sb.ToString());
        }


        /// <summary>
        /// 初始化基础数据
        /// </summary>
        /// <param name="TbReport">初始化报表</param>
        private void GetBaseData(string TbReport)
        {
            sb.Clear();
            // Every permitted card gets a base row marked '深度休眠'; cards with no purchase dates
            // keep that label because each later activity update requires a last purchase date.
            sb.AppendLine("INSERT INTO " + TbReport + "(卡号,活跃度)");
            sb.AppendLine("SELECT ID,'深度休眠' FROM " + tbCustomerVipFilter);
            da.ExecuteNonQuery(sb.ToString());

            //首次消费日期，最后消费日期
            sb.Clear();
            // First and last purchase dates come from all vn_check rows of the card, with no
            // Posted or report-date filter, and are stored as yyyy-mm-dd text via style 120.
            sb.AppendLine(";WITH cteData ");
            sb.AppendLine("AS (");
            sb.AppendLine("    SELECT A.Vip_Card, MIN(CheckDate) AS MinDate, MAX(CheckDate) AS MaxDate ");
            sb.AppendLine("    FROM vn_check A ");
            sb.AppendLine("    WHERE EXISTS(SELECT 1 FROM " + tbCustomerVipFilter + " B WHERE A.Vip_Card = B.ID)");
            sb.AppendLine("    GROUP BY A.Vip_Card");
            sb.AppendLine(")");
            sb.AppendLine("UPDATE A SET A.首次消费日期 = CONVERT(VARCHAR(10),B.MinDate,120)");
            sb.AppendLine("      ,A.最后消费日期 = CONVERT(VARCHAR(10),B.MaxDate,120)");
            sb.AppendLine("FROM " + TbReport + " A ");
            sb.AppendLine("INNER JOIN cteData B ON A.卡号 = B.Vip_Card");
            da.ExecuteNonQuery(sb.ToString());

            //最后消费店铺
            sb.Clear();
            // Finds the store of the latest posted purchase: cteLastSale takes each card's latest
            // date per store, cteMax the latest overall, and cteSet keeps the store rows matching
            // it; if two stores share that exact time, the UPDATE takes the abbreviation from one
            // of them.
            sb.AppendLine(";WITH cteLastSale");
            sb.AppendLine("AS (");
            sb.AppendLine("    SELECT A.Customer_ID, A.Vip_Card, MAX(A.CheckDate) AS CheckDate");
            sb.AppendLine("    FROM vn_Check A ");
            sb.AppendLine("    WHERE ISNULL(A.Posted,0) = 1");
            sb.AppendLine("    AND EXISTS(SELECT 1 FROM " + tbCustomerVipFilter + " B WHERE A.Vip_Card = B.ID)");
            sb.AppendLine("    GROUP BY A.Customer_ID, A.Vip_Card");
            sb.AppendLine(")");
            sb.AppendLine(",cteMax ");
            sb.AppendLine("AS (");
            sb.AppendLine("    SELECT Vip_Card, MAX(CheckDate) AS CheckDate");
            sb.AppendLine("    FROM cteLastSale ");
            sb.AppendLine("    GROUP BY Vip_Card");
            sb.AppendLine(")");
            sb.AppendLine(",cteSet");
            sb.AppendLine("AS (");
            sb.AppendLine("    SELECT A.* ");
            sb.AppendLine("    FROM cteLastSale A ");
            sb.AppendLine("    WHERE EXISTS(SELECT 1 FROM cteMax B WHERE A.Vip_Card = B.Vip_Card AND A.CheckDate = B.CheckDate)");
            sb.AppendLine(")");
            sb.AppendLine("UPDATE A SET A.最后消费店铺 = C.Abbrev ");
            sb.AppendLine("FROM " + TbReport + " A ");
            sb.AppendLine("INNER JOIN cteSet B ON A.卡号 = B.Vip_Card ");
            sb.AppendLine("INNER JOIN Customer C ON B.Customer_ID = C.Customer_ID ");
            da.ExecuteNonQuery(sb.ToString());

            //消费金额
            sb.Clear();
            // Spend is summed from checkvipamount for posted checks dated from _DateBegin itself
            // through the end of _DateEnd, unlike the movement steps, which start a day later.
            sb.AppendLine(";WITH cteSaleData ");
            sb.AppendLine("AS (");
            sb.AppendLine("    SELECT A.Vip, sum(A.Amount) AS Amount ");
            sb.AppendLine("    FROM checkvipamount A ");
            sb.AppendLine("    INNER JOIN vn_check B ON A.CheckID = B.CheckID ");
            sb.AppendLine("    WHERE B.Posted = 1 ");
            sb.AppendLine("    AND EXISTS(SELECT 1 FROM " + tbCustomerVipFilter + " B WHERE A.Vip = B.ID)");
            sb.AppendLine("    AND b.CheckDate>='" + _DateBegin.ToShortDateString() + "' and b.CheckDate<='" + _DateEnd.ToShortDateString() + " 23:59:59'");
            sb.AppendLine("    GROUP BY A.Vip");
            sb.AppendLine(")");
            sb.AppendLine("UPDATE A SET A.消费金额 = B.Amount");
            sb.AppendLine("FROM " + TbReport + " A ");
            sb.AppendLine("INNER JOIN cteSaleData B ON A.卡号 = B.Vip");
            da.ExecuteNonQuery(sb.ToString());

            //获取活跃度2
            sb.Clear();
            sb.AppendLine("UPDATE A SET A.卡号 = A.卡号");
            // 活跃度2 is the number of days from the last purchase date to now, e.g. a last purchase
            // 100 days ago gives 100.
            sb.AppendLine("      ,A.活跃度2 = DATEDIFF(DAY,CAST(A.最后消费日期 AS DATETIME),GETDATE())");
            sb.AppendLine("FROM " + TbReport + " A ");
            sb.AppendLine("WHERE ISNULL(A.最后消费日期,'') != ''");
            da.ExecuteNonQuery(sb.ToString());

            //获取活跃度
            sb.Clear();
            // The five updates run in order and a later match overwrites an earlier one, so a card
            // at exactly 90 days first gets '活跃' and then '较活跃'; 100 days ends as '较活跃', 400 as
            // '休眠' and 800 as '深度休眠'.
            sb.AppendLine("UPDATE A SET A.活跃度 = '活跃'");
            sb.AppendLine("FROM " + TbReport + " A ");
            sb.AppendLine("WHERE ISNULL(A.最后消费日期,'') != ''");
            sb.AppendLine("AND CAST(A.活跃度2 AS INT) <= 90 ");
            da.ExecuteNonQuery(sb.ToString());

            sb.Clear();
            sb.AppendLine("UPDATE A SET A.活跃度 = '较活跃'");
            sb.AppendLine("FROM " + TbReport + " A ");
            sb.AppendLine("WHERE ISNULL(A.最后消费日期,'') != ''");
            sb.AppendLine("AND CAST(A.活跃度2 AS INT) >= 90 ");
            sb.AppendLine("AND CAST(A.活跃度2 AS INT) < 180 ");
            da.ExecuteNonQuery(sb.ToString());

            sb.Clear();
            sb.AppendLine("UPDATE A SET A.活跃度 = '警戒'");
            sb.AppendLine("FROM " + TbReport + " A ");
            sb.AppendLine("WHERE ISNULL(A.最后消费日期,'') != ''");
            sb.AppendLine("AND CAST(A.活跃度2 AS INT) >= 180 ");
            sb.AppendLine("AND CAST(A.活跃度2 AS INT) < 365 ");
            da.ExecuteNonQuery(sb.ToString());
            
            sb.Clear();
            sb.AppendLine("UPDATE A SET A.活跃度 = '休眠'");
            sb.AppendLine("FROM " + TbReport + " A ");
            sb.AppendLine("WHERE ISNULL(A.最后消费日期,'') != ''");
            sb.AppendLine("AND CAST(A.活跃度2 AS INT) >= 365 ");
            sb.AppendLine("AND CAST(A.活跃度2 AS INT) < 730 ");
            da.ExecuteNonQuery(sb.ToString());
            
            sb.Clear();
            sb.AppendLine("UPDATE A SET A.活跃度 = '深度休眠'");
            sb.AppendLine("FROM " + TbReport + " A ");
            sb.AppendLine("WHERE ISNULL(A.最后消费日期,'') != ''");
            sb.AppendLine("AND CAST(A.活跃度2 AS INT) >= 730 ");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 查找期初，使用存储过程
        /// </summary>
        private void GetBDateAmount(string TbReport)
        {
            // tmpVipList copies the permitted card IDs under the column Vip and is passed by name
            // to p_VipGetAmount, which writes its rows into the table named by tmpVipAmt.
            string tmpVipAmt = Generic.GetTmpTableName();
            string tmpVipList = Generic.GetTmpTableName();
            da.ExecuteNonQuery(string.Format("SELECT ID Vip INTO {0} FROM {1}", tmpVipList, tbCustomerVipFilter));

            sb.Length = 0;
            sb.Length = 0;
            sb.AppendLine("EXEC p_VipGetAmount ");
            sb.AppendLine(string.Format("@VipTable = '{0}',", tmpVipList));
            // @EndDate is _DateBegin, the same day the movement queries skip by starting at
            // _DateBegin plus one day; ToShortDateString follows the current culture's date
            // format.
            sb.AppendLine(string.Format("@EndDate = '{0}', ", _DateBegin.ToShortDateString()));
            sb.AppendLine(string.Format("@DataTable = '{0}' ", tmpVipAmt));
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Opening balances are inserted as new rows, one per card, rather than merged into the
            // base rows; each sums all amounts the procedure returned for that card.
            sb.AppendLine("INSERT INTO " + TbReport + " ([卡号],[期初余额])");
            sb.AppendLine("SELECT A.VIP,SUM(ISNULL(A.Amount,0))");
            sb.AppendLine(string.Format("FROM {0} A", tmpVipAmt));
            sb.AppendLine("GROUP BY A.VIP");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 增提
        /// </summary>
        private void getZengTi(string TbReport)
        {
            // Both the face amount (增提面额) and the amount paid (增提实际金额) are summed per card; only
            // 增提面额 enters the balance in GetResult.
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([卡号],[增提面额],[增提实际金额])");
            sb.AppendLine("SELECT ");
            sb.AppendLine("a.VIP");
            sb.AppendLine(",SUM(ISNULL(a.Amount,0)) Amount");
            sb.AppendLine(",SUM(ISNULL(a.PayAmount,0)) PayAmount");
            sb.AppendLine("FROM VIPAddValue a");
            sb.AppendLine("INNER JOIN " + tbCustomerVipFilter + " B ON A.VIP=B.Id");
            sb.AppendLine("WHERE a.Posted = 1");
            // Movement steps cover posted rows from midnight of the day after _DateBegin through
            // 23:59:59 of _DateEnd, so a _DateBegin of day D counts rows from D+1 onward.
            sb.AppendLine("AND  A.VipAddValue_Date>='" + _DateBegin.AddDays(1).ToShortDateString() + "' AND A.VipAddValue_Date<='" + _DateEnd.ToShortDateString() + " 23:59:59'");
            sb.AppendLine("GROUP BY a.VIP");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 卡转出，扣减
        /// </summary>
        private void getTurnOutCard(string TbReport)
        {
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([卡号],[转出面额])");
            sb.AppendLine("SELECT ");
            // The TurnInAmount of each transfer is summed against the card it left, stored
            // positive in 转出面额 and subtracted in GetResult; getTurnInCard sums the same column
            // against the receiving card.
            sb.AppendLine("a.TurnOutCard,SUM(ISNULL(a.TurnInAmount,0)) TurnInAmount");
            sb.AppendLine("FROM RechargeTurnCard a");
            sb.AppendLine("INNER JOIN " + tbCustomerVipFilter + " B ON A.TurnOutCard=B.Id");
            sb.AppendLine("WHERE a.Posted = 1");
            sb.AppendLine("AND  A.RechargeTurnCard_Date>='" + _DateBegin.AddDays(1).ToShortDateString() + "' AND A.RechargeTurnCard_Date<='" + _DateEnd.ToShortDateString() + " 23:59:59'");
            sb.AppendLine("GROUP BY a.TurnOutCard");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 卡转入，加
        /// </summary>
        private void getTurnInCard(string TbReport)
        {
            // Mirrors getTurnOutCard keyed on TurnInCard, so a transfer between two permitted
            // cards appears once as 转出面额 on one and once as 转入面额 on the other.
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([卡号],[转入面额])");
            sb.AppendLine("SELECT ");
            sb.AppendLine("a.TurnInCard,SUM(ISNULL(a.TurnInAmount,0)) TurnInAmount");
            sb.AppendLine("FROM RechargeTurnCard a");
            sb.AppendLine("INNER JOIN " + tbCustomerVipFilter + " B ON A.TurnInCard=B.Id");
            sb.AppendLine("WHERE a.Posted = 1");
            sb.AppendLine("AND  A.RechargeTurnCard_Date>='" + _DateBegin.AddDays(1).ToShortDateString() + "' AND A.RechargeTurnCard_Date<='" + _DateEnd.ToShortDateString() + " 23:59:59'");
            sb.AppendLine("GROUP BY a.TurnInCard");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 提货，扣减
        /// </summary>
        private void getTiHuo(string TbReport)
        {
            sb.Length = 0;
            // Pickups are summed from both [Check] and [CheckL]; UNION ALL keeps a separate row
            // from each source, and GetResult adds them together.
            sb.AppendLine("INSERT INTO " + TbReport + " ([卡号],[提货面额])");
            sb.AppendLine("SELECT ");
            sb.AppendLine("a.VIP,SUM(ISNULL(a.Amount,0)) Amount ");
            sb.AppendLine("FROM CheckVipAmount a");
            sb.AppendLine("INNER JOIN [Check] b ON a.CheckID = b.CheckID");
            sb.AppendLine("INNER JOIN " + tbCustomerVipFilter + " C ON A.VIP=C.Id");
            sb.AppendLine("WHERE b.Posted = 1");
            sb.AppendLine("AND  b.CheckDate>='" + _DateBegin.AddDays(1).ToShortDateString() + "' AND b.CheckDate<='" + _DateEnd.ToShortDateString() + " 23:59:59'");
            sb.AppendLine("GROUP BY a.VIP");
            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT ");
            sb.AppendLine("a.VIP,SUM(ISNULL(a.Amount,0)) Amount ");
            sb.AppendLine("FROM CheckVipAmount a");
            sb.AppendLine("INNER JOIN [CheckL] b ON a.CheckID = b.CheckID");
            sb.AppendLine("INNER JOIN " + tbCustomerVipFilter + " C ON A.VIP=C.Id");
            sb.AppendLine("WHERE b.Posted = 1");
            sb.AppendLine("AND  b.CheckDate>='" + _DateBegin.AddDays(1).ToShortDateString() + "' AND b.CheckDate<='" + _DateEnd.ToShortDateString() + " 23:59:59'");
            sb.AppendLine("GROUP BY a.VIP");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// GetResult 获取最终的计算结果
        /// </summary>
        /// <returns>计算结果</returns>
        private DataSet GetResult(string TbReport)
        {
            string TbReport2 = Generic.GetTmpTableName();
            sb.Length = 0;           

            // Groups all rows of a card together with its issuing store from customervip and
            // Customer; cards without a CustomerVip row, or whose store has no Customer row, drop
            // out here. The date, store and activity columns start empty because they are not
            // aggregated, and are copied back below.
            sb.AppendLine("SELECT RTRIM(CV.CUSTOMER_ID) 店铺编号,CV.ABBREV 店铺简称,CV.Customer_Na AS 店铺名称,RTRIM([卡号]) [卡号],SUM(ISNULL([期初余额],0)) AS [期初余额],SUM(ISNULL([增提实际金额],0)) AS [增提实际金额],SUM(ISNULL([增提面额],0)) AS [增提面额],");
            sb.AppendLine("    SUM(ISNULL([提货面额],0)) AS [提货面额],SUM(ISNULL([转出面额],0)) 转出面额,SUM(ISNULL([转入面额],0)) 转入面额,SUM(ISNULL([余额],0)) AS [余额],");
            sb.AppendLine("    SUM(ISNULL([消费金额],0)) AS [消费金额],");
            sb.AppendLine("    CAST('' AS VARCHAR(10)) AS 首次消费日期,");
            sb.AppendLine("    CAST('' AS VARCHAR(10)) AS 最后消费日期,");
            sb.AppendLine("    CAST('' AS VARCHAR(50)) AS 最后消费店铺,");
            sb.AppendLine("    CAST('' AS VARCHAR(10)) AS 活跃度");
            sb.AppendLine("INTO " + TbReport2);
            sb.AppendLine("FROM " + TbReport + " A ");
            sb.AppendLine(" INNER JOIN customervip C ON A.卡号=C.VIP");
            sb.AppendLine(" INNER JOIN CUSTOMER CV ON CV.CUSTOMER_ID=C.CUSTOMER_ID ");
            sb.AppendLine("WHERE 1 = 1 ");
            sb.AppendLine("GROUP BY CV.CUSTOMER_ID ,CV.ABBREV,CV.Customer_Na,[卡号]");
            sb.AppendLine("ORDER BY CV.CUSTOMER_ID ,CV.ABBREV,CV.Customer_Na,[卡号]");
            da.ExecuteNonQuery(sb.ToString());

            sb.Clear();
            // Closing balance = opening + top-up face − pickups − transfers out + transfers in,
            // e.g. 100 + 50 − 30 − 10 + 5 = 115; 增提实际金额 and 消费金额 are shown but are not part of it.
            sb.AppendLine("UPDATE " + TbReport2 + " SET [余额]=ISNULL(期初余额,0)+ISNULL(增提面额,0)-ISNULL(提货面额,0)-ISNULL(转出面额,0)+ISNULL(转入面额,0)");
            da.ExecuteNonQuery(sb.ToString());

            // With ShowAllVip "0", cards whose closing balance is zero are dropped.
            if (ShowAllVip == "0")
            {
                sb.Clear();
                sb.AppendLine("DELETE FROM A ");
                sb.AppendLine("FROM " + TbReport2 + " A ");
                sb.AppendLine("WHERE ISNULL(余额,0) = 0");
                da.ExecuteNonQuery(sb.ToString());
            }

            sb.Clear();
            sb.AppendLine("DELETE FROM A ");
            sb.AppendLine("FROM " + TbReport2 + " A ");
            // downamount is spliced in as raw SQL text; with its value "0", cards with a negative
            // balance are removed.
            sb.AppendFormat("WHERE ISNULL(余额,0) < {0} ", downamount);
            da.ExecuteNonQuery(sb.ToString());

            // An upamount of "0" means no upper bound; any other value removes cards whose balance
            // is above it.
            if (upamount != "0")
            {
                sb.Clear();
                sb.AppendLine("DELETE FROM A ");
                sb.AppendLine("FROM " + TbReport2 + " A ");
                sb.AppendFormat(" WHERE ISNULL(余额,0) > {0} ", upamount);
            }
            
            da.ExecuteNonQuery(sb.ToString());

            //重新更新活跃度
            sb.Clear();
            sb.AppendLine();
            // Copies activity, first and last purchase dates and last store back from TbReport by
            // card; only non-empty values are copied, which come from the base row GetBaseData
            // filled.
            sb.AppendLine("UPDATE A SET A.活跃度 = B.活跃度 ");
            sb.AppendLine("FROM " + TbReport2 + " A ");
            sb.AppendLine("INNER JOIN " + TbReport + " B ON A.卡号 = B.卡号 ");
            sb.AppendLine("WHERE ISNULL(B.活跃度,'') != ''");
            da.ExecuteNonQuery(sb.ToString());

            sb.Clear();
            sb.AppendLine("UPDATE A SET A.首次消费日期 = B.首次消费日期 ");
            sb.AppendLine("FROM " + TbReport2 + " A ");
            sb.AppendLine("INNER JOIN " + TbReport + " B ON A.卡号 = B.卡号 ");
            sb.AppendLine("WHERE ISNULL(B.首次消费日期,'') != ''");
            da.ExecuteNonQuery(sb.ToString());

            sb.Clear();
            sb.AppendLine("UPDATE A SET A.最后消费日期 = B.最后消费日期 ");
            sb.AppendLine("    ,A.最后消费店铺 = B.最后消费店铺");
            sb.AppendLine("FROM " + TbReport2 + " A ");
            sb.AppendLine("INNER JOIN " + TbReport + " B ON A.卡号 = B.卡号 ");
            sb.AppendLine("WHERE ISNULL(B.最后消费日期,'') != ''");
            da.ExecuteNonQuery(sb.ToString());

            string tmpTable = Generic.GetTmpTableName();

            sb.Clear();
            // OutItem may refer to A (the grouped table), cv (CustomerVip) and cs (Customer joined
            // on 店铺编号); GroupItem follows the FROM clause as supplied.
            sb.AppendLine("SELECT " + outItemHelper.OutItem);
            sb.AppendLine("INTO " + tmpTable);
            sb.AppendLine("FROM " + TbReport2 + " A ");
            sb.AppendLine("INNER JOIN CustomerVip cv ON A.卡号 = cv.VIP ");
            sb.AppendLine("LEFT JOIN Customer cs ON cs.Customer_ID=a.店铺编号");
                sb.AppendLine(outItemHelper.GroupItem);
            da.ExecuteNonQuery(sb.ToString());

            // The final table's name is passed to Generic.BuildPageDataTable, which produces the
            // returned DataSet.
            System.Data.DataSet ds = Generic.BuildPageDataTable(da,tmpTable);

            return ds;
        }
        #endregion

        /// <summary>
        /// 查找第二视窗显示数据
        /// </summary>
        /// <param name="vip"></param>
        /// <param name="dateBegin"></param>
        /// <param name="dateEnd"></param>
        /// <returns></returns>
        public DataTable GetSecondDetail(string vip, DateTime dateBegin, DateTime dateEnd)
        {
            // Overwrites this instance's date fields, so a later Calculate on the same instance
            // keeps these dates unless OtherFilter sets them again.
            this._DateBegin = dateBegin;
            this._DateEnd = dateEnd;
            // Escaped once here; every query below places vip inside quotes.
            vip = EscapeSql(vip);
           
            // Opens a fresh connection the same way InitData does; it is closed after getResult2
            // has read the rows.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // Rows carry a Flag of 0 for the opening row, 1 for each transaction and 2 for the
            // closing row, so getResult2's ORDER BY on date and then Flag puts same-day rows in
            // that order.
            string tbReport = Generic.GetTmpTableName();

            createTmpTable2(tbReport);
            createQiChu2(tbReport, vip);
            createZhenTi2(tbReport, vip);
            createTihou2(tbReport, vip);
            createZhuanChu2(tbReport, vip);
            createZhuanRu2(tbReport, vip);
            createQiMo2(tbReport, vip);

            DataTable dt= getResult2(tbReport);

            da.Close();
            da.ManualConnection = false;

            // Running balance in C#: each middle row adds its amount to the previous row's 余额,
            // using 充值面额 for '增提' rows and 本次金额 for the rest, and the last row copies the one
            // before it. E.g. opening 100, then 增提 with face 50 gives 150, then 提货 −30 gives 120,
            // and the closing row shows 120.
            if (dt != null && dt.Rows.Count > 0)
            { 
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // This check looks only at row 0: when the first row is not an opening
                    // balance, its 余额 is set to its own amount, so the chain starts from there.
                    if (dt.Rows[0]["业务类型"].ToString() != "期初余额")
                    {
                        if (dt.Rows[0]["业务类型"].ToString() == "增提")
                        {
                            dt.Rows[0]["余额"] = dt.Rows[0]["充值面额"];
                        }
                        else
                            dt.Rows[0]["余额"] = dt.Rows[0]["本次金额"];
                    }

                    if (i > 0 && i < dt.Rows.Count - 1)
                    {
                        double xj=0;
                        double sj1=0;
                        double sj2=0;
                        if (dt.Rows[i]["业务类型"].ToString()=="增提")
                        {
                            // TryParse leaves 0 on a null or non-numeric cell, so such a row adds
                            // nothing to the running balance.
                            double.TryParse(dt.Rows[i]["充值面额"].ToString(),out xj);
                        }
                        else
                            double.TryParse(dt.Rows[i]["本次金额"].ToString(),out xj);

                        double.TryParse(dt.Rows[i-1]["余额"].ToString(),out sj1);

                        sj2 = xj + sj1;

                        dt.Rows[i]["余额"] = sj2;

                    }
                    else if (i > 0 && i == dt.Rows.Count - 1)
                    {
                        // Only the last row gets this copy; with a single row, the loop changes
                        // nothing beyond the row-0 check.
                        dt.Rows[dt.Rows.Count - 1]["余额"] = dt.Rows[dt.Rows.Count - 2]["余额"];
                    }
                }
            }
            return dt;
        }

        /// <summary>
        ///  第二视窗创建统计表
        /// </summary>
        /// <param name="TbReport"></param>
        private void createTmpTable2(string TbReport)
        {
            // Every row type uses this one layout; 充值面额 is filled only by top-up rows.
            sb.Length = 0;
            sb.AppendLine("CREATE TABLE " + TbReport);
            sb.AppendLine("([VIP卡号] VARCHAR(50) NULL");
            sb.AppendLine(",[单据编号] VARCHAR(50) NULL");
            sb.AppendLine(",[Flag] INT NULL");
            sb.AppendLine(",[日期] DATETIME NULL");
            sb.AppendLine(",[业务类型] VARCHAR(50) NULL");
            sb.AppendLine(",[本次金额] DECIMAL(30,2) NULL");
            sb.AppendLine(",[充值面额] DECIMAL(30,2) NULL");
            sb.AppendLine(",[余额] DECIMAL(30,2) NULL)");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获取期初
        /// </summary>
        /// <param name="TbReport"></param>
        /// <param name="vip"></param>
        private void createQiChu2(string TbReport, string vip)
        {
            string tmpVipAmt = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.Length = 0;
            sb.AppendLine("EXEC p_VipGetAmount ");
            // Passes the single card through @Vip instead of a card table; the result rows are
            // summed into one opening row dated _DateBegin, with 本次金额 and 余额 both equal to that
            // sum. If the procedure returns no rows for the card, no opening row is inserted.
            sb.AppendLine(string.Format("@Vip = '{0}',", vip));
            sb.AppendLine(string.Format("@EndDate = '{0}', ", _DateBegin.ToShortDateString()));
            sb.AppendLine(string.Format("@DataTable = '{0}' ", tmpVipAmt));
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次金额],[余额])");
            sb.AppendLine(string.Format("SELECT A.VIP,NULL,0,'{0}','期初余额',SUM(ISNULL(A.Amount,0)),SUM(ISNULL(A.Amount,0))", _DateBegin.ToShortDateString()));
            sb.AppendLine(string.Format("FROM {0} A", tmpVipAmt));
            sb.AppendLine(string.Format("WHERE A.VIP = '{0}'", vip));
            sb.AppendLine("GROUP BY A.VIP");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获取增提
        /// </summary>
        /// <param name="TbReport"></param>
        /// <param name="vip"></param>
        private void createZhenTi2(string TbReport, string vip)
        {
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次金额],[充值面额],[余额])");
            sb.AppendLine("SELECT A.VIP,a.VipAddValueID,1,a.VipAddValue_Date");
            // One row per top-up document: 本次金额 is the paid amount and 充值面额 the face amount, and
            // HAVING leaves out documents whose face amount sums to zero. Dates run from strictly
            // after midnight of _DateBegin through 23:59:59 of _DateEnd.
            sb.AppendLine(", '增提' ,SUM(ISNULL(PayAmount,0)) 增提,SUM(ISNULL(Amount,0))");
            sb.AppendLine(",0");
            sb.AppendLine("FROM VIPAddValue A");
            sb.AppendLine("WHERE A.POSTED=1  ");
            sb.AppendLine(string.Format("AND A.VIP = '{0}'", vip));
            sb.AppendLine(string.Format("AND A.VipAddValue_Date > '{0}' AND A.VipAddValue_Date<='{1}' ", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59"));
            sb.AppendLine("GROUP BY A.VIP ,VipAddValueID,VipAddValue_Date");
            sb.AppendLine("HAVING SUM(ISNULL(Amount,0))<>0");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 提货，扣减
        /// </summary>
        /// <param name="TbReport"></param>
        /// <param name="vip"></param>
        private void createTihou2(string TbReport, string vip)
        {
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次金额],[余额])");
            sb.AppendLine("SELECT a.VIP,b.CheckID,1,b.CheckDate");
            // Pickups are stored negative so the running balance can simply add 本次金额; rows come
            // from both [Check] and [CheckL], and the date bound starts strictly after midnight of
            // the day after _DateBegin.
            sb.AppendLine(",'提货',-SUM(ISNULL(a.Amount,0)) 提货,0");
            sb.AppendLine("FROM CheckVipAmount a");
            sb.AppendLine("INNER JOIN [Check] b ON a.CheckID = b.CheckID");
            sb.AppendLine("WHERE b.Posted = 1");
            sb.AppendLine(string.Format("AND a.VIP = '{0}'", vip));
            sb.AppendLine("AND  b.CheckDate>'" + _DateBegin.AddDays(1).ToShortDateString() + "' AND b.CheckDate<='" + _DateEnd.ToShortDateString() + " 23:59:59'");
            sb.AppendLine("GROUP BY a.VIP,b.CheckID,b.CheckDate");
            sb.AppendLine("HAVING SUM(ISNULL(a.Amount,0))<>0");

            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT a.VIP,b.CheckID,1,b.CheckDate");
            sb.AppendLine(",'提货',-SUM(ISNULL(a.Amount,0)) 提货,0");
            sb.AppendLine("FROM CheckVipAmount a");
            sb.AppendLine("INNER JOIN [CheckL] b ON a.CheckID = b.CheckID");
            sb.AppendLine("WHERE b.Posted = 1");
            sb.AppendLine(string.Format("AND a.VIP = '{0}'", vip));
            sb.AppendLine("AND  b.CheckDate>'" + _DateBegin.AddDays(1).ToShortDateString() + "' AND b.CheckDate<='" + _DateEnd.ToShortDateString() + " 23:59:59'");
            sb.AppendLine("GROUP BY a.VIP,b.CheckID,b.CheckDate");
            sb.AppendLine("HAVING SUM(ISNULL(a.Amount,0))<>0");
            da.ExecuteNonQuery(sb.ToString());

        }

        /// <summary>
        /// 卡转出，扣减
        /// </summary>
        /// <param name="TbReport"></param>
        /// <param name="vip"></param>
        private void createZhuanChu2(string TbReport, string vip)
        {
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次金额],[余额])");
            sb.AppendLine("SELECT a.TurnOutCard,a.RechargeTurnCardID,1,a.RechargeTurnCard_Date");
            // Transfers out are negated here, while transfers in (createZhuanRu2) stay positive;
            // both are labelled '转卡' and dated by RechargeTurnCard_Date.
            sb.AppendLine(",'转卡',-SUM(TurnInAmount) 转卡,0");
            sb.AppendLine("FROM RechargeTurnCard a");
            sb.AppendLine("WHERE POSTED=1 ");
            sb.AppendLine(string.Format("AND A.TurnOutCard = '{0}'", vip));
            sb.AppendLine(string.Format("AND A.RechargeTurnCard_Date > '{0}' AND A.RechargeTurnCard_Date<='{1}' ", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59"));
            sb.AppendLine("GROUP BY TurnOutCard,RechargeTurnCardID ,RechargeTurnCard_Date");
            sb.AppendLine("HAVING SUM(ISNULL(TurnInAmount,0))<>0");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 卡转入,加
        /// </summary>
        /// <param name="TbReport"></param>
        /// <param name="vip"></param>
        private void createZhuanRu2(string TbReport, string vip)
        {
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次金额],[余额])");
            sb.AppendLine("SELECT a.TurnInCard,a.RechargeTurnCardID,1,a.RechargeTurnCard_Date");
            sb.AppendLine(",'转卡',SUM(TurnInAmount) 转卡,0");
            sb.AppendLine("FROM RechargeTurnCard a");
            sb.AppendLine("WHERE POSTED=1 ");
            sb.AppendLine(string.Format("AND A.TurnInCard = '{0}'", vip));
            sb.AppendLine(string.Format("AND A.RechargeTurnCard_Date > '{0}' AND A.RechargeTurnCard_Date<='{1}' ", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59"));
            sb.AppendLine("GROUP BY TurnInCard,RechargeTurnCardID ,RechargeTurnCard_Date");
            sb.AppendLine("HAVING SUM(ISNULL(TurnInAmount,0))<>0");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获取期末
        /// </summary>
        /// <param name="TbReport"></param>
        /// <param name="vip"></param>
        private void createQiMo2(string TbReport, string vip)
        {
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次金额],[余额])");
            // The closing row holds zeros and is dated _DateEnd at midnight; GetSecondDetail fills
            // its 余额 from the row before it.
            sb.AppendLine(string.Format("VALUES('{0}',NULL,2,'{1}','期末余额',0,0)", vip, _DateEnd.ToShortDateString()));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 根据条件，选择返回给页面需要的数据
        /// </summary>
        private DataTable getResult2(string TbReport)
        {
            sb.Length = 0;
            // Joins CustomerVIP for the card holder's name; grouping also on Flag keeps the
            // opening, transaction and closing rows apart even when the other columns match, and
            // SUM merges rows that share every grouped value.
            sb.AppendLine("SELECT RTRIM(a.[VIP卡号]) [VIP卡号],b.[Name] VIP姓名,a.[单据编号],a.[日期],a.[业务类型]");
            sb.AppendLine(",SUM(a.[本次金额]) [本次金额],SUM(a.[充值面额]) [充值面额],SUM(a.[余额]) [余额]");
            sb.AppendLine(string.Format("FROM {0} a", TbReport));
            sb.AppendLine("INNER JOIN CustomerVIP b ON a.[VIP卡号]=b.VIP");
            sb.AppendLine("GROUP BY a.[VIP卡号],b.[Name],a.[单据编号],a.[日期],a.[业务类型],a.[Flag]");
            sb.AppendLine("ORDER BY a.[日期],a.[Flag]");
            return da.ExecuteQueryDataTable(sb.ToString());
        }
    }
}
