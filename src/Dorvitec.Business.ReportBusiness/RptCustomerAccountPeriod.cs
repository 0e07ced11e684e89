/*
 * Builds a per-customer aging report of the outstanding balance as of an end date, working
 * entirely in SQL temp tables. Calculate first runs InitData, which opens one connection, builds
 * and indexes the rights-based customer filter table and reads the end date and output columns.
 * Calculate then opens a second connection and seeds one zeroed row per filtered customer. It
 * fills the running balance from receivable, charge and payment sums and splits that balance into
 * 30/60/90/120-day buckets, each capped by what is left, with the remainder kept as older.
 * DsCondition and UserNo must be set before Calculate, and both connections are closed in its
 * finally block.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 店铺账龄一览表
    /// </summary>
    public class RptCustomerAccountPeriod
    {
        /// <summary>
        /// 初始化需要使用的参数
        /// </summary>
        private int intSizeCount;
        /// <summary>
        /// Defaults to today's date at midnight and is replaced by the Data value of the
        /// OtherFilter row whose ID is 'EndDate', if there is one.
        /// </summary>
        private DateTime EndDate;
        /// <summary>
        /// Name of the temp table of allowed customer IDs in column ID; every query adds an EXISTS
        /// clause on it unless it is empty.
        /// </summary>
        private string customerFilterTable;
        /// <summary>
        /// Connection opened by InitData to build the filter table, kept so Calculate's finally
        /// block can close it.
        /// </summary>
        private DataAccess daFilter;
        private OutItemHelper outItemHelper;
        /// <summary>
        /// Condition tables read here: OtherFilter and OutItem are looked up directly,
        /// CustomerFilter only if present.
        /// </summary>
        private System.Data.DataSet _DsCondition;
        /// <summary>
        /// Write-only; must be set before Calculate, since InitData reads its tables.
        /// </summary>
        public System.Data.DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        private string _UserNo;
        /// <summary>
        /// User number handed to the rights-based customer filter.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// Opens its own connection, builds the filter table and reads EndDate and the
        /// output-column helper; all later queries depend on these fields.
        /// </summary>
        private void InitData()
        {
            this.customerFilterTable = string.Empty;
            DataAccess da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            this.intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
            // Without a CustomerFilter table, null is passed so the user's rights alone decide
            // which customers are allowed.
            if (this._DsCondition.Tables.Contains("CustomerFilter"))
            {
                this.customerFilterTable = Generic.GetCustomerFilterByRight(da, this._DsCondition.Tables["CustomerFilter"], this._UserNo);
            }
            else
            {
                this.customerFilterTable = Generic.GetCustomerFilterByRight(da, null, this._UserNo);
            }
            // Indexes the filter table on ID so the many EXISTS lookups against it can seek
            // instead of scanning.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", this.customerFilterTable));

            this.EndDate = System.DateTime.Now.Date;
            // If no 'EndDate' row exists, the empty result leaves the default of today.
            DataRow[] drA = this._DsCondition.Tables["OtherFilter"].Select("ID = 'EndDate'");
            if (drA != null)
                if (drA.Length > 0)
                    this.EndDate = Convert.ToDateTime(drA[0]["Data"]);

            this.outItemHelper = Generic.GetOutItem(this._DsCondition.Tables["OutItem"]);
            // Stored so the finally block in Calculate can close it.
            this.daFilter = da;
        }

        /// <summary>
        /// 根据条件统计资料
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            DataSet result = null;
            StringBuilder sbA = new StringBuilder();

            // Must run first: EndDate, customerFilterTable and outItemHelper are all set here.
            this.InitData();
            DataAccess da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            try
            {

            // Inclusive windows counted back from EndDate D: 30 days is D-30..D, 60 is D-60..D-31,
            // 90 is D-90..D-61, 120 is D-120..D-91, so they never overlap.
            DateTime BeginDate30 = this.EndDate.AddDays(-30);
            DateTime EndDate30 = this.EndDate;
            DateTime BeginDate60 = this.EndDate.AddDays(-60);
            DateTime EndDate60 = this.EndDate.AddDays(-31);
            DateTime BeginDate90 = this.EndDate.AddDays(-90);
            DateTime EndDate90 = this.EndDate.AddDays(-61);
            DateTime BeginDate120 = this.EndDate.AddDays(-120);
            DateTime EndDate120 = this.EndDate.AddDays(-91);
            //----------------------------- 主表 -------------------------------------
            string MTmpTable = Generic.GetTmpTableName();
            sbA.Length = 0;
            sbA.AppendLine(" SELECT A.Customer_ID,");
            sbA.AppendLine("        CAST(0 AS NUMERIC(18,2)) AS Amount30Days, CAST(0 AS NUMERIC(18,2)) AS Amount60Days,");
            sbA.AppendLine("        CAST(0 AS NUMERIC(18,2)) AS Amount90Days, CAST(0 AS NUMERIC(18,2)) AS Amount120Days,");
            sbA.AppendLine("        CAST(0 AS NUMERIC(18,2)) AS OtherAmount, CAST(0 AS NUMERIC(18,2)) AS AllAmount,");
            sbA.AppendLine("        CAST(0 AS NUMERIC(18,2)) AS PaymentAmount");
            // SELECT INTO creates the main table with one row per allowed customer and every
            // amount at zero, so the later LEFT JOIN updates cover customers with no activity.
            sbA.AppendLine(" INTO " + MTmpTable);
            sbA.AppendLine(" FROM Customer A ");
            sbA.AppendLine(" WHERE 1 = 1 ");
            if (!string.IsNullOrEmpty(this.customerFilterTable))
                sbA.AppendLine("   AND EXISTS( SELECT 1 FROM " + this.customerFilterTable + " WHERE ID = A.Customer_ID )");
            da.ExecuteNonQuery(sbA.ToString());

            // The 1900 to 2900 range takes all posted payments regardless of EndDate; this feeds
            // the cumulative payment column only.
            string PaymentAmountTable = this.GetPaymentAmountTable(da
                , new DateTime(1900, 1, 1), new DateTime(2900, 1, 1));

            // Receivables, payments and charges up to EndDate make up the balance that the buckets
            // split.
            string ReceiveAmountTable = this.GetReceiveAmountTable(da
                , new DateTime(1900, 1, 1), this.EndDate);
            string PayAmountTable = this.GetPaymentAmountTable(da
                , new DateTime(1900, 1, 1), this.EndDate);
            string ChargesAmountTable = this.GetChargesAmountTable(da
                , new DateTime(1900, 1, 1), this.EndDate);

            sbA.Length = 0;
            // ISNULL turns customers missing from the sum table into zero.
            sbA.AppendLine(" UPDATE " + MTmpTable + " SET PaymentAmount = ISNULL(B.Amount,0)");
            sbA.AppendLine(" FROM " + MTmpTable + " A ");
            sbA.AppendLine("     LEFT JOIN " + PaymentAmountTable + " B ON A.Customer_ID = B.Customer_ID");
            sbA.AppendLine();
            // Balance = receivables + charges - payments up to EndDate; for example 1000 + 50 -
            // 300 gives 750.
            sbA.AppendLine(" UPDATE " + MTmpTable + " SET AllAmount = ISNULL(B.Amount,0) + ISNULL(C.Amount,0) - ISNULL(D.Amount,0)");
            sbA.AppendLine(" FROM " + MTmpTable + " A ");
            sbA.AppendLine("     LEFT JOIN " + ReceiveAmountTable + " B ON A.Customer_ID = B.Customer_ID");
            sbA.AppendLine("     LEFT JOIN " + ChargesAmountTable + " C ON A.Customer_ID = C.Customer_ID");
            sbA.AppendLine("     LEFT JOIN " + PayAmountTable + " D ON A.Customer_ID = D.Customer_ID");
            da.ExecuteNonQuery(sbA.ToString());

            // Sums of receivables and charges dated within the last 30 days.
            string ReceiveAmount30Days = this.GetReceiveAmountTable(da
                , BeginDate30, EndDate30);
            string ChargesAmount30Days = this.GetChargesAmountTable(da
                , BeginDate30, EndDate30);

            sbA.Length = 0;
            sbA.AppendLine(" UPDATE " + MTmpTable + " SET Amount30Days = ISNULL(B.Amount,0) + ISNULL(C.Amount,0)");
            sbA.AppendLine(" FROM " + MTmpTable + " A ");
            sbA.AppendLine("     LEFT JOIN " + ReceiveAmount30Days + " B ON A.Customer_ID = B.Customer_ID");
            sbA.AppendLine("     LEFT JOIN " + ChargesAmount30Days + " C ON A.Customer_ID = C.Customer_ID");
            sbA.AppendLine();
            // The recent sum cannot exceed the balance: with a balance of 750 and a 30-day sum of
            // 900, Amount30Days becomes 750. With non-negative sums, a negative balance lands
            // wholly here and the later buckets become zero.
            sbA.AppendLine(" UPDATE " + MTmpTable + " SET Amount30Days = CASE WHEN Amount30Days > AllAmount THEN AllAmount ELSE Amount30Days END");
            da.ExecuteNonQuery(sbA.ToString());

            string ReceiveAmount60Days = this.GetReceiveAmountTable(da
                , BeginDate60, EndDate60);
            string ChargesAmount60Days = this.GetChargesAmountTable(da
                , BeginDate60, EndDate60);

            sbA.Length = 0;
            sbA.AppendLine(" UPDATE " + MTmpTable + " SET Amount60Days = ISNULL(B.Amount,0) + ISNULL(C.Amount,0)");
            sbA.AppendLine(" FROM " + MTmpTable + " A ");
            sbA.AppendLine("     LEFT JOIN " + ReceiveAmount60Days + " B ON A.Customer_ID = B.Customer_ID");
            sbA.AppendLine("     LEFT JOIN " + ChargesAmount60Days + " C ON A.Customer_ID = C.Customer_ID");
            sbA.AppendLine();
            // Capped by the balance left after the 30-day bucket: with balance 750, Amount30Days
            // 500 and a 60-day sum of 400, Amount60Days becomes 250.
            sbA.AppendLine(" UPDATE " + MTmpTable + " SET Amount60Days = CASE WHEN Amount60Days > AllAmount - Amount30Days ");
            sbA.AppendLine("                  THEN AllAmount - Amount30Days ELSE Amount60Days END");
            da.ExecuteNonQuery(sbA.ToString());

            string ReceiveAmount90Days = this.GetReceiveAmountTable(da
                , BeginDate90, EndDate90);
            string ChargesAmount90Days = this.GetChargesAmountTable(da
                , BeginDate90, EndDate90);

            sbA.Length = 0;
            sbA.AppendLine(" UPDATE " + MTmpTable + " SET Amount90Days = ISNULL(B.Amount,0) + ISNULL(C.Amount,0)");
            sbA.AppendLine(" FROM " + MTmpTable + " A ");
            sbA.AppendLine("     LEFT JOIN " + ReceiveAmount90Days + " B ON A.Customer_ID = B.Customer_ID");
            sbA.AppendLine("     LEFT JOIN " + ChargesAmount90Days + " C ON A.Customer_ID = C.Customer_ID");
            sbA.AppendLine();
            // Each bucket is capped by what the newer buckets have not already taken, so buckets
            // must be filled in this order.
            sbA.AppendLine(" UPDATE " + MTmpTable + " SET Amount90Days = CASE WHEN Amount90Days > AllAmount - Amount30Days - Amount60Days ");
            sbA.AppendLine("                  THEN AllAmount - Amount30Days - Amount60Days ELSE Amount90Days END");
            da.ExecuteNonQuery(sbA.ToString());

            string ReceiveAmount120Days = this.GetReceiveAmountTable(da
                , BeginDate120, EndDate120);
            string ChargesAmount120Days = this.GetChargesAmountTable(da
                , BeginDate120, EndDate120);

            sbA.Length = 0;
            sbA.AppendLine(" UPDATE " + MTmpTable + " SET Amount120Days = ISNULL(B.Amount,0) + ISNULL(C.Amount,0)");
            sbA.AppendLine(" FROM " + MTmpTable + " A ");
            sbA.AppendLine("     LEFT JOIN " + ReceiveAmount120Days + " B ON A.Customer_ID = B.Customer_ID");
            sbA.AppendLine("     LEFT JOIN " + ChargesAmount120Days + " C ON A.Customer_ID = C.Customer_ID");
            sbA.AppendLine();
            // The last dated bucket follows the same rule; continuing the example, 750 - 500 - 250
            // leaves 0 for both 90 and 120 days.
            sbA.AppendLine(" UPDATE " + MTmpTable + " SET Amount120Days = CASE WHEN Amount120Days > AllAmount - Amount30Days - Amount60Days - Amount90Days");
            sbA.AppendLine("                  THEN AllAmount - Amount30Days - Amount60Days - Amount90Days ELSE Amount120Days END");
            da.ExecuteNonQuery(sbA.ToString());

            // Whatever remains of the balance is older than 120 days; in the example 750 - 500 -
            // 250 - 0 - 0 = 0.
            string sqlA = "UPDATE " + MTmpTable + " SET OtherAmount = AllAmount - Amount30Days - Amount60Days - Amount90Days - Amount120Days";
            da.ExecuteNonQuery(sqlA);

            //----------------------------- 输出字段
            string outItem = this.outItemHelper.OutItem.Trim();
            // Extra output columns are spliced after the fixed ones, so a leading comma is added
            // when missing.
            if (!string.IsNullOrEmpty(outItem))
            {
                if (!outItem.StartsWith(","))
                {
                    outItem = ", " + outItem;
                }
            }

            string outTmpTable = Generic.GetTmpTableName();
            sbA.Length = 0;
            // The Chinese aliases become the report's column headers.
            sbA.AppendLine(" SELECT A.Customer_ID As 店铺编号, Customer.Abbrev As 店铺简称" + outItem + ", Amount30Days As [30天内], Amount60Days As [60天内], Amount90Days As [90天内], Amount120Days As [120天内],");
            sbA.AppendLine("       OtherAmount AS 其他, AllAmount AS 合计, PaymentAmount As 累计回款 ");
            sbA.AppendLine(" INTO " + outTmpTable);
            sbA.AppendLine(" FROM " + MTmpTable + " A ");
            sbA.AppendLine("     INNER JOIN Customer ON A.Customer_ID = Customer.Customer_ID");
            // The helper's OrderItem text is appended verbatim after the join.
            sbA.AppendLine(this.outItemHelper.OrderItem);
            da.ExecuteNonQuery(sbA.ToString());

            // 最后的查询
            result = Generic.BuildPageDataTable(da, outTmpTable);
            }
            finally
            {
                // Both connections are closed even on failure; daFilter was opened in InitData.
                da.Close();
                this.daFilter.Close();
            }

            return result;
        }
        #region "private method"
        /// <summary>
        /// 返回多少时间范围内的应收金额临时表名
        /// </summary>
        /// <param name="da"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <returns></returns>
        private string GetChargesAmountTable(DataAccess da, DateTime BeginDate, DateTime EndDate)
        {
            // Writes posted Charges per customer with Charge_Date in the inclusive range into a
            // new temp table and returns its name. Customers with no charges get no row, which is
            // why callers wrap Amount in ISNULL.
            StringBuilder sbA = new StringBuilder();
            string ResultTableName = Generic.GetTmpTableName();
            //------------------------------ 计算 --------------------------------
            sbA.Length = 0;
            sbA.AppendLine(" SELECT A.Customer_ID , SUM(A.Amount) AS Amount");
            sbA.AppendLine(" INTO " + ResultTableName);
            sbA.AppendLine(" FROM Charges A ");
            sbA.AppendLine(" WHERE A.Posted = 1 AND A.Charge_Date >= @BeginDate AND A.Charge_Date <= @EndDate");
            if (!string.IsNullOrEmpty(this.customerFilterTable))
                sbA.AppendLine("   AND EXISTS( SELECT 1 FROM " + this.customerFilterTable + " WHERE A.Customer_ID = ID )");
            sbA.AppendLine(" GROUP BY A.Customer_ID");
            // Dates go in as parameters, while the table names are concatenated into the text.
            IDataParameter[] parA = new IDataParameter[2];
            parA[0] = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parA[0].Value = BeginDate;
            parA[1] = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parA[1].Value = EndDate;
            DataAccess.CommandStruct csA = new DataAccess.CommandStruct();
            csA.CommandText = sbA.ToString();
            csA.CommandType = CommandType.Text;
            csA.Parameters = parA;
            da.ExecuteNonQuery(csA);
            //--------------------------------------------------------------------

            return ResultTableName;
        }
        //返回多少时间内的收款临时表名
        private string GetPaymentAmountTable(DataAccess da, DateTime BeginDate, DateTime EndDate)
        {
            // Same pattern as the charges query, over posted Payment rows by Received_Date.
            StringBuilder sbA = new StringBuilder();
            string ResultTableName = Generic.GetTmpTableName();
            //------------------------------ 计算 --------------------------------
            sbA.Length = 0;
            sbA.AppendLine(" SELECT A.Customer_ID , SUM(A.Amount) AS Amount");
            sbA.AppendLine(" INTO " + ResultTableName);
            sbA.AppendLine(" FROM Payment A ");
            sbA.AppendLine(" WHERE A.Posted = 1 AND A.Received_Date >= @BeginDate AND A.Received_Date <= @EndDate");
            if (!string.IsNullOrEmpty(this.customerFilterTable))
                sbA.AppendLine("   AND EXISTS( SELECT 1 FROM " + this.customerFilterTable + " WHERE A.Customer_ID = ID )");
            sbA.AppendLine(" GROUP BY A.Customer_ID");
            IDataParameter[] parA = new IDataParameter[2];
            parA[0] = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parA[0].Value = BeginDate;
            parA[1] = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parA[1].Value = EndDate;
            DataAccess.CommandStruct csA = new DataAccess.CommandStruct();
            csA.CommandText = sbA.ToString();
            csA.CommandType = CommandType.Text;
            csA.Parameters = parA;
            da.ExecuteNonQuery(csA);
            //--------------------------------------------------------------------
            return ResultTableName;
        }
        /// <summary>
        /// 返回多少时间范围内的回款临时表名
        /// </summary>
        /// <param name="da"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <returns></returns>
        private string GetReceiveAmountTable(DataAccess da, DateTime BeginDate, DateTime EndDate)
        {
            // Nets posted accounting entries from deliveries, shop transfers and return receipts
            // per customer within the date range, and returns a temp table of one summed row per
            // customer.
            StringBuilder sbA = new StringBuilder();
            string ResultTableName = Generic.GetTmpTableName();
            // Second table for the regrouped result; ResultTableName only holds intermediate rows.
            string ATmpTable = Generic.GetTmpTableName();
            //------------------------------ 计算 --------------------------------
            sbA.Length = 0;

            //出库单
            sbA.AppendLine(" SELECT AL.RegistrationID AS Customer_ID, SUM((CASE WHEN AL.AccountingType = 1 THEN 1 ELSE -1 END) * A.Amount) AS Amount");
            // Entries with AccountingType 1 add their amount and all others subtract it; this
            // first statement creates the table from delivery bills.
            sbA.AppendLine(" INTO " + ResultTableName);
            sbA.AppendLine(" FROM AccountingList A ");
            sbA.AppendLine("    INNER JOIN Accounting AL ON A.AccountingID = AL.AccountingID");
            // BillID is matched to the delivery, and ModuleID limits entries to that bill type.
            sbA.AppendLine("    INNER JOIN Delivery B ON AL.BillID = B.DeliveryID ");
            sbA.AppendLine(" WHERE B.Posted = 1 AND B.Delivery_Date >= @BeginDate AND B.Delivery_Date <= @EndDate");
            sbA.AppendLine("   AND AL.ModuleID = 'Delivery'");
            if (!string.IsNullOrEmpty(this.customerFilterTable))
                sbA.AppendLine("   AND EXISTS( SELECT 1 FROM " + this.customerFilterTable + " WHERE AL.RegistrationID = ID )");
            sbA.AppendLine(" GROUP BY AL.RegistrationID");
            sbA.AppendLine();

            //配货单
            sbA.AppendLine(" INSERT INTO " + ResultTableName + "(Customer_ID, Amount)");
            // Shop-transfer entries are appended with the same sign rule, filtered on TOut_Date.
            sbA.AppendLine(" SELECT AL.RegistrationID, SUM((CASE WHEN AL.AccountingType = 1 THEN 1 ELSE -1 END) * A.Amount) AS Amount");
            sbA.AppendLine(" FROM AccountingList A ");
            sbA.AppendLine("    INNER JOIN Accounting AL ON A.AccountingID = AL.AccountingID");
            sbA.AppendLine("    INNER JOIN ShopTout B ON AL.BillID = B.ShopToutID ");
            sbA.AppendLine(" WHERE B.Posted = 1 AND B.TOut_Date >= @BeginDate AND B.TOut_Date <= @EndDate");
            sbA.AppendLine("   AND AL.ModuleID = 'ShopTout'");
            if (!string.IsNullOrEmpty(this.customerFilterTable))
                sbA.AppendLine("   AND EXISTS( SELECT 1 FROM " + this.customerFilterTable + " WHERE AL.RegistrationID = ID )");
            sbA.AppendLine(" GROUP BY AL.RegistrationID");
            sbA.AppendLine();

            //退货单
            sbA.AppendLine(" INSERT INTO " + ResultTableName + "(Customer_ID, Amount)");
            // Return-receipt entries are appended, filtered on Receipt_Date.
            sbA.AppendLine(" SELECT AL.RegistrationID, SUM((CASE WHEN AL.AccountingType = 1 THEN 1 ELSE -1 END) * A.Amount) AS Amount");
            sbA.AppendLine(" FROM AccountingList A ");
            sbA.AppendLine("    INNER JOIN Accounting AL ON A.AccountingID = AL.AccountingID");
            sbA.AppendLine("    INNER JOIN Pureceipt B ON AL.BillID = B.PureceiptID ");
            sbA.AppendLine(" WHERE B.Posted = 1 AND B.Receipt_Date >= @BeginDate AND B.Receipt_Date <= @EndDate");
            sbA.AppendLine("   AND AL.ModuleID = 'Pureceipt'");
            if (!string.IsNullOrEmpty(this.customerFilterTable))
                sbA.AppendLine("   AND EXISTS( SELECT 1 FROM " + this.customerFilterTable + " WHERE AL.RegistrationID = ID )");
            sbA.AppendLine(" GROUP BY AL.RegistrationID");
            sbA.AppendLine();

            // A customer can hold up to three rows, one per bill type, so they are summed again
            // into one row each.
            sbA.AppendLine(" SELECT Customer_ID, SUM(Amount) AS Amount");
            sbA.AppendLine(" INTO " + ATmpTable);
            sbA.AppendLine(" FROM " + ResultTableName);
            sbA.AppendLine(" GROUP BY Customer_ID");
            // The single pair of date parameters serves all four statements in the batch.
            IDataParameter[] parA = new IDataParameter[2];
            parA[0] = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parA[0].Value = BeginDate;
            parA[1] = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parA[1].Value = EndDate;
            DataAccess.CommandStruct csA = new DataAccess.CommandStruct();
            csA.CommandText = sbA.ToString();
            csA.CommandType = CommandType.Text;
            csA.Parameters = parA;
            da.ExecuteNonQuery(csA);
            //--------------------------------------------------------------------

            return ATmpTable;
        }

        #endregion
    }
}
