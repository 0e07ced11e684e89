/*
 * Builds a credit summary for each customer allowed by the customer filter. Each step inserts rows
 * into one shared temp table and fills a single amount column per row, leaving the others NULL.
 * The steps cover short-term credit, the receivable balance from p_GetCustomerAccount, unshipped
 * sorting and delivery amounts, and deliveries dated after the customer's HReceivable SaveDate.
 * BuildResult sums these per customer against Customer.Credit to derive the available amounts.
 * CreateTempTable must run before the insert steps, because it creates the table and sets
 * insertTemplate.
 */
using System;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Torvoza.Common.Dal;


namespace Dorvitec.Business.ReportBusiness
{
    public class RptXQ_1589
    {
        private StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();
        private int intSizeCount = Commons.GetSizeCount();

        private DataSet _DsCondition;
        private string _UserNo;
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private DataAccess da;
        /// <summary>
        /// Name of the shared work table and the INSERT prefix, with a {0} slot for the one amount
        /// column each step fills; both are set in CreateTempTable.
        /// </summary>
        private string tmpTable = "";
        private string insertTemplate;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }

        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery((string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter)));

            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }


        public DataSet Calculate()
        {
            // The finally closes the connection even when a query throws. The null check covers a
            // failure before InitData created the connection.
            try
            {
                this.InitData();
                return pssOpenData();
            }
            finally
            {
                if (da != null) da.Close();
            }
        }

        private DataSet pssOpenData()
        {

            tmpTable = Generic.GetTmpTableName();
            sb = new StringBuilder();

            CreateTempTable();
            InsertShortTermCredit();
            InsertReceivableBalance();
            InsertUnshippedAmount();
            InsertYesterdayAmount();
            DataSet ds = BuildResult();

            return ds;
        }

        /* 建立临时表 */
        private void CreateTempTable()
        {
            // WHERE 1 <> 1 copies no rows, so SELECT INTO only creates an empty table with
            // Customer_ID and four NUMERIC(24,4) amount columns typed by the casts.
            sb.Length = 0;
            sb.AppendLine("SELECT Customer_ID,CAST(0.0000 AS NUMERIC(24,4)) Amount,CAST(0.0000 AS NUMERIC(24,4)) CurrentAmount");
            sb.AppendLine("    ,CAST(0.0000 AS NUMERIC(24,4)) Amount1,CAST(0.0000 AS NUMERIC(24,4)) Amount2");
            sb.AppendLine("INTO [" + tmpTable + "]");
            sb.AppendLine("FROM [Customer] WHERE 1 <> 1");
            da.ExecuteNonQuery(sb.ToString());

    
            insertTemplate = "INSERT INTO [" + tmpTable + "] (Customer_ID,{0})";
        }

        /* 计算借方信用余额 */
        private void InsertShortTermCredit()
        {
            // Gives every filtered customer at least one row: the LEFT JOIN keeps customers with
            // no CreditShortExec rows, with a NULL Amount. DISTINCT collapses repeated identical
            // amounts for one customer.
            sb.Length = 0;
            sb.AppendLine(string.Format(insertTemplate, "Amount"));
            sb.AppendLine("Select DISTINCT A.[ID],Amount");
            sb.AppendLine("FROM [" + tbCustomerFilter + "] A LEFT JOIN [CreditShortExec] B ON A.[ID] = B.Customer_ID");
            da.ExecuteNonQuery(sb.ToString());
        }

        /* 取应收余额 */
        private void InsertReceivableBalance()
        {
            // The stored procedure takes table names. So the filter IDs are copied into a table
            // with a Customer_id column and today's date is passed as the end date. The rows read
            // back from tbData are then summed by customer into CurrentAmount, and both helper
            // tables are dropped.
            string tbData = Generic.GetTmpTableName();
            string tbCustomerTable = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT [ID] Customer_id INTO [" + tbCustomerTable + "] FROM [" + tbCustomerFilter + "]");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("EXECUTE p_GetCustomerAccount ");
            sb.AppendLine("     @CustomerTable = '" + tbCustomerTable + "'");
            sb.AppendLine("    ,@EndDate = '" + System.DateTime.Now.ToShortDateString() + "'");
            sb.AppendLine("    ,@DataTable = '" + tbData + "'");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(string.Format(insertTemplate, "CurrentAmount"));
            sb.AppendLine("SELECT Customer_ID,SUM(YsAmount)");
            sb.AppendLine("FROM [" + tbData + "]");
            sb.AppendLine("GROUP BY Customer_ID");
            da.ExecuteNonQuery(sb.ToString());

            da.ExecuteNonQuery("DROP TABLE [" + tbData + "]");
            da.ExecuteNonQuery("DROP TABLE [" + tbCustomerTable + "]");
        }

        /* 销售单未出库金额 */
        private void InsertUnshippedAmount()
        {
            // Each line's UnitPrice * Quantity becomes its own Amount1 row, and BuildResult does
            // the summing later. The first query takes sortings with Flag 0 that no type 1 or 2
            // delivery references; the second takes unposted deliveries.
            sb.Length = 0;
            sb.AppendLine(string.Format(insertTemplate, "Amount1"));
            sb.AppendLine("SELECT Customer_ID,B.UnitPrice * B.Quantity AS Amount");
            sb.AppendLine("FROM Sorting A INNER JOIN SortingGoods B ON A.SortingID = B.SortingID");
            sb.AppendLine("               INNER JOIN [" + tbCustomerFilter + "] TMP ON A.Customer_ID = TMP.[ID]");
            sb.AppendLine("WHERE ISNULL(A.Flag,0) = 0");
            // ISNULL keeps NULL SortingIDs out of the NOT IN list, since a single NULL there would
            // make NOT IN match no rows.
            sb.AppendLine("AND A.SortingID NOT IN (SELECT ISNULL(SortingID, '') ");
            sb.AppendLine("    FROM [Delivery] A INNER JOIN [" + tbCustomerFilter + "] TMP ON A.Customer_ID = TMP.[ID]");
            sb.AppendLine("    WHERE Type IN (1,2) )");
            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT Customer_ID,B.UnitPrice * B.Quantity AS Amount");
            sb.AppendLine("FROM Delivery A INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            sb.AppendLine("                INNER JOIN [" + tbCustomerFilter + "] TMP1 ON A.Customer_ID = TMP1.[ID]");
            sb.AppendLine("WHERE ISNULL(A.Posted,0) = 0");
            da.ExecuteNonQuery(sb.ToString());
        }

        /* 昨日金额 */
        private void InsertYesterdayAmount()
        {
            sb.Length = 0;
            // Sums unposted type 1 and 2 deliveries dated after the customer's HReceivable
            // SaveDate into Amount2.
            sb.AppendLine(string.Format(insertTemplate, "Amount2"));
            sb.AppendLine("SELECT A.Customer_ID,SUM(B.UnitPrice * B.Quantity) AS Amount");
            sb.AppendLine("FROM [Delivery] A INNER JOIN [DeliveryGoods] B ON A.DeliveryID = B.DeliveryID");
            sb.AppendLine("                  INNER JOIN [" + tbCustomerFilter + "] TMP1 ON A.Customer_ID = TMP1.[ID]");
            sb.AppendLine("                  LEFT JOIN [HReceivable] C ON A.Customer_ID = C.Customer_ID");
            sb.AppendLine("WHERE A.Type IN (1, 2) AND A.Posted = 0 AND A.Delivery_Date > ISNULL(C.SaveDate,'')");
            sb.AppendLine("GROUP BY A.Customer_ID");
            da.ExecuteNonQuery(sb.ToString());
        }


        private DataSet BuildResult()
        {
            string outItem = outItemHelper.OutItem == "" ? "" : outItemHelper.OutItem + ",";
            string groupItem = outItemHelper.GroupItem == "" ? "" : outItemHelper.GroupItem + ",";

            string tmpTableName = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItem + "A.Customer_ID 客户编号,CT.Abbrev 客户简称,CT.Credit 固定信用额");
            sb.AppendLine("    ,CAST(SUM(ISNULL(A.Amount,0)) AS NUMERIC(24,2)) 短期信用额,CAST(SUM(ISNULL(CurrentAmount,0)) AS NUMERIC(24,2)) 应追合计");
            // Each amount goes through ISNULL, so rows that left a column NULL count as 0. The
            // derived columns are Credit plus the summed Amount minus CurrentAmount, then also
            // minus Amount1 or minus Amount2. Example: Credit 1000, Amount 200, CurrentAmount 500,
            // Amount1 100 and Amount2 50 give 700, 600 and 650.
            sb.AppendLine("    ,CAST(CT.Credit + SUM(ISNULL(A.Amount,0) - ISNULL(CurrentAmount,0)) AS NUMERIC(24,2)) 可发金额");
            sb.AppendLine("    ,CAST(CT.Credit + SUM(ISNULL(A.Amount,0) - ISNULL(CurrentAmount,0) - ISNULL(Amount1,0)) AS NUMERIC(24,2))  可用余额");
            sb.AppendLine("    ,CAST(CT.Credit + SUM(ISNULL(A.Amount,0) - ISNULL(CurrentAmount,0) - ISNULL(Amount2,0)) AS NUMERIC(24,2))  箱可用余额");
            sb.AppendLine(" INTO " + tmpTableName );
            sb.AppendLine(" FROM [" + tmpTable + "] A LEFT JOIN [Customer] CT ON A.Customer_ID = CT.Customer_ID");
            // Keeps only customers whose shutout value is 0.
            sb.AppendLine(" WHERE A.Customer_ID IN (SELECT Customer_ID FROM [Customer] WHERE shutout = 0)");
            sb.AppendLine((groupItem != "" ? groupItem : "GROUP BY ") + "A.Customer_ID,CT.Abbrev,CT.Credit");
            sb.AppendLine(" ORDER BY A.Customer_ID,CT.Abbrev");

            da.ExecuteNonQuery(sb.ToString());

            DataSet ds = Generic.BuildPageDataTable(da, tmpTableName);
            return ds;
        }

    }




}
