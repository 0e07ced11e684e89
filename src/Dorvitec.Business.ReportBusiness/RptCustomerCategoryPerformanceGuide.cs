/*
 * Builds a daily per-customer sales performance report: actual sales against target amounts and,
 * in extra columns per goods category, actual sales against target quantities. Calculate runs the
 * steps in a fixed order on one DataAccess connection. InitData reads the user's customer rights
 * and date range. GetBillData fills four temporary tables of actuals and targets, GetCategoryHorz
 * turns categories into columns, and GetResult joins everything into the paged result. The steps
 * share state only through the temp-table name fields, the SB builder and the _CategoryFields
 * string, so each step reads tables made by the one before, and the connection is closed in a
 * finally block.
 */
using System;
using System.Text;
using System.Data;

using Dorvitec.DB;
using Torvoza.Common.Dal;
using System.Text.RegularExpressions;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Callers set DsCondition and UserNo before Calculate; every temporary table name is drawn
    /// from Generic.GetTmpTableName when the instance is constructed, so one instance uses the same
    /// names in every step.
    /// </summary>
    public class RptCustomerCategoryPerformanceGuide
    {
        private DataSet _DsCondition;
        /// <summary>
        /// Name of the temporary table of customer IDs the user may see; every query below limits
        /// customers with an EXISTS check against its ID column.
        /// </summary>
        private string tbCustomerFilter;

        private string _UserNo;

        /// <summary>
        /// BeginDate and EndDate stay DateTime.MinValue when no date was given, and that value is
        /// what switches the matching date condition off in every query.
        /// </summary>
        private DateTime BeginDate;
        private DateTime EndDate;
        private OutItemHelper outItemHelper;
        /// <summary>
        /// Shared query buffer; each step clears it with SB.Length = 0 before building its SQL, so
        /// a step must not rely on text left by another.
        /// </summary>
        StringBuilder SB = new StringBuilder();

        string _CheckTable = Generic.GetTmpTableName();
        string _CheckTableCategory = Generic.GetTmpTableName();
        string _CustomerTargetTable = Generic.GetTmpTableName();
        string _CategoryTargetTable = Generic.GetTmpTableName();
        /// <summary>
        /// Starts as the per-key pivot table and is reassigned to the grouped table at the end of
        /// GetCategoryHorz; GetCustomerList and GetResult read the reassigned name.
        /// </summary>
        string _CategoryTargetHorzTableTable = Generic.GetTmpTableName();
        string _CategoryListTable = Generic.GetTmpTableName();
        string _ResultTable = Generic.GetTmpTableName();
        string _TmpCustomerList = Generic.GetTmpTableName();
        string ss = Generic.GetTmpTableName();
        /// <summary>
        /// Appended to in GetCategoryHorz with one SUM(ISNULL(...)) triple per category, and used
        /// there as the aggregate column list of the final grouping query.
        /// </summary>
        string _CategoryFields = "";  //用于做总表的动态字段
        DataAccess da;

        public DataSet DsCondition
        {
            set
            {
                _DsCondition = value;
            }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }
        
        /// <summary>
        /// Creates and opens a connection only when none is held; it is closed only in Calculate's
        /// finally block, so all the temp tables of one run are made on the same connection.
        /// </summary>
        private void InitAccess()
        {
            //-----初始化DataAccess信息-----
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
        }

        /// <summary>
        /// Must run first: it opens the connection and sets tbCustomerFilter, the dates and
        /// outItemHelper that every later query uses.
        /// </summary>
        private void InitData()
        {
            InitAccess();

            //-----取得客户对应的权限-----
            //-----在条件过滤框架上加入操作员对应的客户----
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // When the conditions carry no CustomerFilter table, null is passed in its place.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table's ID column, which every EXISTS check in GetBillData looks
            // up.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable otherFilter = _DsCondition.Tables["OtherFilter"];
                BeginDate = DateTime.MinValue;
                // Only the first matching row counts; a blank Data value leaves the date at
                // MinValue, meaning no bound, while a non-blank value that is not a date makes
                // Convert.ToDateTime throw.
                DataRow[] drDate = otherFilter.Select("ID = 'dateBegin'");
                if (drDate.Length > 0)
                    if (drDate[0]["Data"].ToString().Trim().Length > 0) BeginDate = Convert.ToDateTime(drDate[0]["Data"]);

                EndDate = DateTime.MinValue;
                drDate = otherFilter.Select("ID = 'dateEnd'");
                if (drDate.Length > 0)
                    if (drDate[0]["Data"].ToString().Trim().Length > 0) EndDate = Convert.ToDateTime(drDate[0]["Data"]);

            }

            // outItemHelper supplies the extra output columns and the start of the GROUP BY clause
            // used in GetResult's final query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Returns the DataSet from GetResult; if any step throws, the exception propagates after
        /// the finally block closes the connection and sets da to null, so a later InitAccess opens
        /// a new one.
        /// </summary>
        public DataSet Calculate()
        {
            DataSet result = null;

            try
            {
                InitData();

                GetBillData();

                GetCategoryHorz();
                result = GetResult();
            }
            finally
            {
                if (da != null)
                {
                    da.Close();
                    da = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Fills four temp tables keyed by customer and day: actuals, actuals per category, target
        /// amounts and target quantities per category.
        /// </summary>
        private void GetBillData()
        {
            SB.Length = 0;


            // Actual sales per customer per check date: quantity times discount price summed,
            // limited to posted checks that are not retail orders and whose customer is in the
            // filter; Year, Month and Day are DATENAME strings used as join keys later.
            SB.AppendLine(" SELECT A.CheckDate AS Date, A.Customer_ID, CT.Abbrev,CT.Region,SUM((B.Quantity*B.DiscountPrice)) AS 实际 ");
            SB.AppendLine(" ,DATENAME(yyyy, A.CheckDate) AS Year ,DATENAME(mm, A.CheckDate) AS Month ,DATENAME(DD, A.CheckDate) AS Day ");
            SB.AppendLine(" INTO " + _CheckTable);
            SB.AppendLine(" FROM vn_Check A ");
            SB.AppendLine("      INNER JOIN vn_CheckGoods B ON A.CheckID = B.CheckID");
            SB.AppendLine("      LEFT  JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
            SB.AppendLine(" Where A.Customer_ID!='' ");
            SB.AppendLine(" AND Posted =1 ");

            // AppendFormat adds no line break, but each following fragment begins with spaces, so
            // the SQL words stay apart; the DateTime is written into the text by its default
            // ToString under the current culture, which SQL Server must then parse.
            if (BeginDate != DateTime.MinValue)
                SB.AppendFormat(@"  AND A.CheckDate >= '{0}'", BeginDate);
            if (EndDate != DateTime.MinValue)
                SB.AppendFormat(@"  AND A.CheckDate <= '{0}'", EndDate);

            SB.AppendLine(@"   AND EXISTS( SELECT 1 FROM [" + tbCustomerFilter + @"] WHERE A.Customer_ID = ID )");
            SB.AppendLine(@"   AND (A.RetailOrderID IS NULL OR A.RetailOrderID = '')");
            SB.AppendLine(" Group by a.Customer_ID,ct.Abbrev,CT.Region,a.CheckDate");


            da.ExecuteNonQuery(SB.ToString());

            SB.Length = 0;


            // Same actuals split by goods category; here the Customer join is INNER and Goods is
            // joined too, so rows whose customer or goods has no match in those tables are left
            // out.
            SB.AppendLine(" SELECT A.CheckDate AS Date, A.Customer_ID, CT.Abbrev,CT.Region,SUM((B.Quantity*B.DiscountPrice)) AS 实际 ");
            SB.AppendLine(" ,DATENAME(yyyy, A.CheckDate) AS Year ,DATENAME(mm, A.CheckDate) AS Month ,DATENAME(DD, A.CheckDate) AS Day ,ISNULL(g.Category,'') As Category");
            SB.AppendLine(" INTO " + _CheckTableCategory);
            SB.AppendLine(" FROM vn_Check A ");
            SB.AppendLine("      INNER JOIN vn_CheckGoods B ON A.CheckID = B.CheckID");
            SB.AppendLine("      INNER  JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
            SB.AppendLine("      INNER  JOIN Goods g ON B.Goods_No = g.Goods_No");
            SB.AppendLine(" Where A.Customer_ID!='' ");
            SB.AppendLine(" AND Posted =1 ");

            if (BeginDate != DateTime.MinValue)
                SB.AppendFormat(@"  AND A.CheckDate >= '{0}'", BeginDate);
            if (EndDate != DateTime.MinValue)
                SB.AppendFormat(@"  AND A.CheckDate <= '{0}'", EndDate);

            SB.AppendLine(@"   AND EXISTS( SELECT 1 FROM [" + tbCustomerFilter + @"] WHERE A.Customer_ID = ID )");
            SB.AppendLine(@"   AND (A.RetailOrderID IS NULL OR A.RetailOrderID = '')");
            SB.AppendLine(" Group by a.Customer_ID,ct.Abbrev,CT.Region,a.CheckDate,g.Category");

            da.ExecuteNonQuery(SB.ToString());

            SB.Length = 0;

            // Daily target amounts per customer; the date is rebuilt from Year, Month and Day,
            // e.g. Month 5 and Day 7 give a string ending in '-5-7' that is cast to datetime, and
            // the same expression applies the date range.
            SB.AppendLine(" SELECT A.Customer_ID,CT.Abbrev,CT.Region, CAST(CONVERT(varchar(4),a.Year)+'-' + CONVERT(varchar(4),b.Month)+'-' + CONVERT(varchar(4),b.Day) as datetime)AS Date, A.Year ");
            SB.AppendLine(" ,B.Month,B.Day,SUM(B.Amount) AS Amount ");
            SB.AppendLine(" INTO " + _CustomerTargetTable);
            SB.AppendLine(" FROM CustomerPerformanceGuide A ");
            SB.AppendLine("      INNER JOIN CustomerPerformanceGuideDay B ON A.ID = B.ParentID");
            SB.AppendLine("      LEFT  JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
            SB.AppendLine(" Where 1=1 ");

            if (BeginDate != DateTime.MinValue)
                SB.AppendFormat(" AND CAST(CONVERT(varchar(4),a.Year)+'-' + CONVERT(varchar(4),b.Month)+'-' + CONVERT(varchar(4),b.Day) as datetime) >= '{0}' ", BeginDate);
            if (EndDate != DateTime.MinValue)
                SB.AppendFormat(" AND CAST(CONVERT(varchar(4),a.Year)+'-' + CONVERT(varchar(4),b.Month)+'-' + CONVERT(varchar(4),b.Day) as datetime) <= '{0}' ", EndDate);

            SB.AppendLine(@"   AND EXISTS( SELECT 1 FROM [" + tbCustomerFilter + @"] WHERE A.Customer_ID = ID )");
            SB.AppendLine(" GROUP BY A.Customer_ID,CT.Abbrev,CT.Region,A.Year,B.Month,B.Day");

            da.ExecuteNonQuery(SB.ToString());

            SB.Length = 0;

            // Daily target quantities per customer and category, built the same way from the
            // category guide tables; this table and _CheckTableCategory feed the category pivot.
            SB.AppendLine(" SELECT A.Customer_ID,CT.Abbrev,CT.Region,CAST(CONVERT(varchar(4),A.Year)+'-' + CONVERT(varchar(4),B.Month)+'-' + CONVERT(varchar(4),B.Day) as datetime) AS Date,A.Year");
            SB.AppendLine(" ,B.Month,B.Day,SUM(B.Quantity) AS Quantity ,a.Category");
            SB.AppendLine(" INTO " + _CategoryTargetTable);
            SB.AppendLine(" FROM CustomerCategoryPerformanceGuide A ");
            SB.AppendLine("      INNER JOIN CustomerCategoryPerformanceGuideDay B ON A.ID = B.ParentID");
            SB.AppendLine("      LEFT  JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
            SB.AppendLine(" Where 1=1 ");

            if (BeginDate != DateTime.MinValue)
                SB.AppendFormat(" AND  CAST(CONVERT(varchar(4),A.Year)+'-' + CONVERT(varchar(4),B.Month)+'-' + CONVERT(varchar(4),B.Day) as datetime) >= '{0}'", BeginDate);
            if (EndDate != DateTime.MinValue)
                SB.AppendFormat(" AND CAST(CONVERT(varchar(4),A.Year)+'-' + CONVERT(varchar(4),B.Month)+'-' + CONVERT(varchar(4),B.Day) as datetime) <= '{0}'", EndDate);

            SB.AppendLine(@"   AND EXISTS( SELECT 1 FROM [" + tbCustomerFilter + @"] WHERE A.Customer_ID = ID )");
            SB.AppendLine(" GROUP BY A.Customer_ID,CT.Abbrev,CT.Region,A.Year,A.Category,B.Month,B.Day,a.Category");

            da.ExecuteNonQuery(SB.ToString());
        }
        //取出带有横向类别数据的总表

        private void GetCategoryHorz()
        {
            // _CategoryListTable must exist before it is read below; it holds each distinct
            // customer, date and category key found in either the targets or the actuals.
            GetCategoryList();
            DataTable CategoryList = da.ExecuteQueryDataTable(String.Format("SELECT * FROM {0} ", _CategoryListTable));
            // The distinct categories decide the columns: each gets three decimal columns with the
            // category between $ signs, e.g. category X yields [类别销售$X$目标], [类别销售$X$实际] and
            // [类别销售$X$达成率].
            DataTable Categorysum = da.ExecuteQueryDataTable(String.Format("SELECT DISTINCT Category FROM {0} ", _CategoryListTable)); 
           int i = 0;
           string f="";
           foreach (DataRow row in Categorysum.Rows)
           {
               String Category = row["Category"].ToString();
               f = f + string.Format(", CAST(0 AS Decimal(18,2)) AS [类别销售${0}$目标], CAST(0 AS Decimal(18,2)) AS [类别销售${0}$实际], CAST(0 AS Decimal(18,2)) AS [类别销售${0}$达成率]", Category);
               _CategoryFields = _CategoryFields + string.Format(", SUM(ISNULL([类别销售${0}$目标], 0)) AS [类别销售${0}$目标], SUM(ISNULL([类别销售${0}$实际], 0)) AS [类别销售${0}$实际], SUM(ISNULL([类别销售${0}$达成率], 0)) AS [类别销售${0}$达成率]", Category);
               i = i + 1;
           }
           SB.Length=0;
           // SELECT TOP 0 ... INTO only creates the empty pivot table with the six key columns and
           // every category column; no rows are copied.
           SB.AppendLine(string.Format("SELECT TOP 0 A.Customer_ID,A.Date,A.Year,A.Month,A.Day,A.Category {0}", f));
           SB.AppendLine(string.Format("INTO {0}", _CategoryTargetHorzTableTable));
           SB.AppendLine(string.Format("FROM {0} A", _CategoryListTable));
            //从sb中得到一个_CategoryTargetHorzTableTable具有上面的行
           da.ExecuteNonQuery(SB.ToString());
            
            SB.Length=0;

            // One INSERT per key row, all batched into a single command; each fills only its own
            // category's three columns, so that row's other category columns are NULL, which is
            // why _CategoryFields wraps them in ISNULL.
            foreach (DataRow row in CategoryList.Rows)
            {
                String Category = row["Category"].ToString();
                SB.AppendLine(String.Format("INSERT {0} (A.Customer_ID,A.Date,A.Year,A.Month,A.Day,A.Category, [类别销售${1}$目标] , [类别销售${1}$实际] , [类别销售${1}$达成率])", _CategoryTargetHorzTableTable, Category));
                // The rate is summed actual amount over summed target quantity, rounded to two
                // places, and 0 when the target quantity is null or zero; e.g. actual 100 against
                // a target of 4 gives 25.00.
                SB.AppendLine(" SELECT A.Customer_ID,A.Date,A.Year,A.Month,A.Day ,A.Category, C.Quantity ,D.实际 ,CASE WHEN ISNULL(SUM(C.Quantity), 0) = 0 THEN 0 ELSE CAST(SUM(D.实际) * 1.0 / SUM(C.Quantity) AS NUMERIC(30, 2)) END  ");
                SB.AppendLine(String.Format("FROM {0} A", _CategoryListTable));
                SB.AppendLine(String.Format(" LEFT  JOIN {0} C ON C.Customer_ID=A.Customer_ID AND C.Year=A.Year AND C.Month=A.Month AND C.Day=A.Day AND C.Category=A.Category  ", _CategoryTargetTable));
                SB.AppendLine(String.Format(" LEFT  JOIN {0} D ON D.Customer_ID=A.Customer_ID AND D.Year=A.Year AND D.Month=A.Month AND D.Day=A.Day AND D.Category=A.Category ", _CheckTableCategory));
                // Key values are written as quoted text, with single quotes doubled in category
                // and customer IDs; placeholder {4} is the Year, {2} the Month and {3} the Day.
                SB.AppendLine(String.Format("WHERE A.Category = '{0}' AND A.Customer_ID='{1}' AND A.Year='{4}' AND A.Month='{2}'  AND A.Day='{3}' \n", Category.Replace("'", "''"), row["Customer_ID"].ToString().Replace("'", "''"), row["Month"].ToString(), row["Day"].ToString(), row["Year"].ToString()));
                SB.AppendLine(" GROUP BY A.Customer_ID,A.Date,A.Year,A.Month,A.Day ,A.Category,C.Quantity ,D.实际 "); 
            }

            // Skipped when the key list is empty, so no empty command is sent.
            if (SB.Length > 0) da.ExecuteNonQuery(SB.ToString());

            SB.Length = 0;
            // Collapses the pivot to one row per key by summing each category column; the new
            // table's first six columns are the keys, which GetResult relies on when it reads
            // columns from index 6 on.
            string tbCategoryResult = Generic.GetTmpTableName();
            SB.AppendLine(String.Format("SELECT A.Customer_ID,A.Date,A.Year,A.Category,A.Month,A.Day {0} ", _CategoryFields));
            SB.AppendLine(String.Format("INTO {0}", tbCategoryResult));
            SB.AppendLine(String.Format("FROM {0} a", _CategoryTargetHorzTableTable));
            SB.AppendLine("GROUP BY A.Customer_ID,A.Date,A.Year,A.Category,A.Month,A.Day");
            da.ExecuteNonQuery(SB.ToString());  
            // Later steps read the grouped table through this field.
            _CategoryTargetHorzTableTable = tbCategoryResult;
        }
        
        /// <summary>
        /// UNION removes duplicate keys, so a key present in both the target and the actual tables
        /// appears once; the INTO sits in the first SELECT, where SQL Server takes it for the whole
        /// union.
        /// </summary>
        private void GetCategoryList()
        {
            SB.Length = 0;
            SB.AppendLine(string.Format(" SELECT Customer_ID,Date,Year,Month,Day,Category INTO {1} FROM {0}", _CategoryTargetTable, _CategoryListTable));
            SB.AppendLine("Union");
            SB.AppendLine(string.Format("SELECT Customer_ID,Date,Year,Month,Day,Category FROM {0}", _CheckTableCategory));
            da.ExecuteNonQuery(SB.ToString());
        }


        /// <summary>
        /// Must run after GetCategoryHorz, since it reads the reassigned grouped category table;
        /// the union of customer target keys and category keys gives the rows of the report.
        /// </summary>
        private void GetCustomerList()
        {
            SB.Length = 0;    
            SB.AppendLine(string.Format("SELECT Customer_ID,Date,Month,Day INTO {1} FROM {0}", _CustomerTargetTable, _TmpCustomerList));
            SB.AppendLine("Union");
            SB.AppendLine(string.Format("SELECT Customer_ID,Date,Month,Day FROM {0}", _CategoryTargetHorzTableTable));
            da.ExecuteNonQuery(SB.ToString());
        }

        //取出结果集
        private DataSet GetResult()
        {

            // _TmpCustomerList is the driving table every LEFT JOIN below hangs from, so a day
            // with only targets or only category data still produces a row.
            GetCustomerList();
 
            SB.Length = 0;
            SB.AppendLine(" SELECT D.Customer_ID ,CT.Abbrev ,CT.Region ,D.Date");
            // MAX is taken for the target amount, while the rate divides summed actuals by summed
            // targets and gives 0 when the target sum is null or zero; e.g. actual 900 against a
            // target of 1,200 gives 0.75.
            SB.AppendLine(" ,D.Month ,CAST(MAX(B.Amount) AS Numeric(18,2)) AS  Amount,D.Day");
            SB.AppendLine(" , CASE WHEN ISNULL(SUM(B.Amount), 0) = 0 THEN 0 ELSE CAST(SUM(A.实际) * 1.0 / SUM(B.Amount) AS NUMERIC(30, 2)) END  AS AchievingRate ,A.实际");
            // The whole grouped category table is read only to learn its column names; columns
            // from index 6 on are the category columns, each summed into the result.
            DataTable HorzField = da.ExecuteQueryDataTable(String.Format("SELECT * FROM {0}", _CategoryTargetHorzTableTable));

            string str = "";
            for (int i = 6; i < HorzField.Columns.Count; i++)
            {
                str += string.Format(" ,SUM(C.[{0}]) AS [{0}] ", HorzField.Columns[i].ColumnName);
            }
            SB.AppendFormat(str);

            SB.AppendFormat(" INTO " + _ResultTable);

            SB.AppendFormat(" From {0} AS D ", _TmpCustomerList);
            // Each join matches YEAR(D.Date) against the stored Year together with Month and Day,
            // so a row is attached only where all three agree.
            SB.AppendFormat(" LEFT  JOIN {0} A ON D.Customer_ID=A.Customer_ID AND YEAR(D.Date)=A.Year AND D.Month=A.Month AND D.Day=A.Day ", _CheckTable);
            SB.AppendFormat(" LEFT  JOIN {0} B ON D.Customer_ID=B.Customer_ID AND YEAR(D.Date)=B.Year AND D.Month=B.Month AND D.Day=B.Day ", _CustomerTargetTable);
            SB.AppendFormat(" LEFT  JOIN {0} C ON D.Customer_ID=C.Customer_ID AND YEAR(D.Date)=C.Year AND D.Month=C.Month AND D.Day=C.Day ", _CategoryTargetHorzTableTable);
            SB.AppendLine("       LEFT JOIN Customer CT ON D.Customer_ID = CT.Customer_ID");
            SB.AppendLine(" Group BY CT.Region,D.Customer_ID,CT.Abbrev,D.Date,D.Month,D.Day,A.实际");
            SB.AppendLine(" Order BY CT.Region,D.Customer_ID,CT.Abbrev,D.Date,D.Month,D.Day,A.实际");

            da.ExecuteNonQuery(SB.ToString());


            // Second pass renames the columns for display, repeats the category sums and adds any
            // requested extra output items.
            string result = Generic.GetTmpTableName();
            SB.Length = 0;
            SB.AppendLine(" SELECT A.Region AS 区域,A.Customer_ID AS 店铺编号,A.Abbrev AS 店铺简称, A.Date AS 日期");
            SB.AppendLine(" ,A.Month AS 月份,A.Amount AS 销售金额$目标, A.实际 AS 销售金额$实际 ,A.AchievingRate 销售金额$达成率 ");
            string fStr = "";

            string sumStr = "";
            for (int i = 6; i < HorzField.Columns.Count; i++)
            {
                fStr += string.Format(" ,SUM(A.[{0}]) AS [{0}] ", HorzField.Columns[i].ColumnName);
                sumStr += string.Format(" ,[{0}] ", HorzField.Columns[i].ColumnName);
            }
            SB.AppendFormat(fStr);
            // Extra items are added only when some were requested; in that case
            // outItemHelper.GroupItem opens the GROUP BY and the fixed columns follow it,
            // otherwise the GROUP BY keyword is written here.
            if (outItemHelper.OutItem.Length > 0)
            {
                SB.AppendFormat("," + outItemHelper.OutItem);
            }
            SB.AppendLine(" INTO " + result);
            SB.AppendFormat(" From {0} AS A ", _ResultTable);
            SB.AppendLine("      LEFT  JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
            if (outItemHelper.OutItem.Length > 0)
            {
                SB.AppendFormat(outItemHelper.GroupItem + ",A.Region,A.Customer_ID,A.Abbrev , A.Date,A.Month,A.Amount,A.实际,A.AchievingRate  {0}", sumStr);
            }
            else
            {
                SB.AppendFormat(" GROUP BY A.Region,A.Customer_ID,A.Abbrev , A.Date,A.Month,A.Amount,A.实际,A.AchievingRate  {0}",sumStr);
            }
            SB.AppendLine(" ORDER BY A.Region,A.Customer_ID,A.Abbrev,A.Date");
       
            da.ExecuteNonQuery(SB.ToString());
            // BuildPageDataTable turns the final temp table into the returned DataSet.
            DataSet data = Generic.BuildPageDataTable(da, result);
  
            return data;
        }
    }
}
