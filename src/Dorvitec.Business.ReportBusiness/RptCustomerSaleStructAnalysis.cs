/*
 * Builds a per-customer, per-goods analysis of posted forward-order balances, retail sales and
 * current stock, then groups and totals it by the output fields the caller chooses. InitData reads
 * the filter DataSet, turns the customer and goods filters into indexed filter tables on its own
 * open connection, and reads the grouping definition. Calculate then uses a second connection to
 * fill a zero-initialised customer×goods table, one measure group at a time, from three staging
 * tables. The result is aggregated into one more table, each group's share of the total is
 * computed, and that table is returned as a paged DataSet. Both connections are closed when
 * Calculate finishes.
 */
using System;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Torvoza.Common.Dal;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 进销存汇总表
    /// </summary>
    public class RptCustomerSaleStructAnalysis
    {
        /// <summary>
        /// Number of size columns (S1..Sn), read in InitData; it decides how many size terms each
        /// quantity expression adds up.
        /// </summary>
        private int intSizeCount = 0;

        private string goodsFilterTable = string.Empty;

        private string customerFilterTable = string.Empty;

        /// <summary>
        /// Holds the output and grouping clauses read from the OutItem table; it is set in InitData
        /// and read by Calculate.
        /// </summary>
        private OutItemHelper outItemHelper;

        /// <summary>
        /// Connection on which the filter tables were built; InitData leaves it open and
        /// Calculate's finally closes it.
        /// </summary>
        private DataAccess daFilter;

        /// <summary>
        /// 过滤条件
        /// </summary>
        public DataSet DsCondition
        {
            // Write-only; must be set before Calculate, since InitData reads its tables without a
            // null check. CustomerFilter and GoodsFilter are optional, while OutItem is read
            // either way.
            set { _DsCondition = value; }
        }
        private DataSet _DsCondition;

        /// <summary>
        /// 操作用户
        /// </summary>
        public string UserNo
        {
            // Passed to both filter builders together with the matching filter table, if any.
            set { _UserNo = value; }
        }
        private string _UserNo;

        /// <summary>
        /// Must run before the SQL in Calculate. It resets the filter table names, so a second
        /// Calculate call builds fresh tables, then fills intSizeCount, both filter table names and
        /// outItemHelper.
        /// </summary>
        private void InitData()
        {
            goodsFilterTable = string.Empty;
            customerFilterTable = string.Empty;   

            DataAccess da = new DataAccess();
            daFilter = da;
            // Manual connection mode with an explicitly opened connection keeps this connection
            // alive across these statements until daFilter.Close in Calculate.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == System.Data.ConnectionState.Closed)
            {
                da.Open();
            }
            try
            {

            intSizeCount = Commons.GetSizeCount();

            //客户过滤
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // With no CustomerFilter table, null is passed and the builder is still called, so
                // a filter table name is requested either way.
                customerFilterTable = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                customerFilterTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column of the filter table because every later query probes it with
            // EXISTS ... WHERE ID = ....
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", customerFilterTable));

            //商品过滤
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsFilterTable));

            //如何分组,统计哪些数据
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            }
            catch
            {
                // On failure the filter connection is closed here and the exception is rethrown,
                // because InitData is called before Calculate's try, so that finally is not
                // reached.
                da.Close();
                throw;
            }
        }

        /// <summary>
        /// 进销存统计
        /// </summary>
        public DataSet Calculate()
        {
            DataSet ds = null;
            InitData();
            StringBuilder sb = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            StringBuilder sb3 = new StringBuilder();
            StringBuilder sbSum = new StringBuilder();
            sb.Length = 0;
            sb2.Length = 0;
            sbSum.Length = 0;
            // sbSum starts with 0 so the expression stays valid with no sizes; with two sizes it
            // becomes 0+ ISNULL(S1,0)+ ISNULL(S2,0).
            sbSum.Append("0");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(",ISNULL(S{0},0) AS S{0}", i.ToString());
                sb2.AppendFormat(", Sum(S{0}) As S{0}", i.ToString());
                sb3.AppendFormat(", S{0}", i.ToString());
                sbSum.AppendFormat("+ ISNULL(S{0},0)", i.ToString());
            }
            string sizeFieldList = sb.ToString();
            string getumSizeList = sb2.ToString();
            string groupSizeList = sb3.ToString();
            // sumSubSizeList is one detail line's total quantity over all size columns, with
            // missing sizes counted as 0.
            string sumSubSizeList = sbSum.ToString();

            // Second connection for the report queries, separate from daFilter; both are closed in
            // the finally.
            DataAccess da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            try
            {

            //1.取出数据,应用过滤条件
            string tbCustomerGoods = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" SELECT A.Customer_ID, B.Goods_No,");
            sb.AppendLine("        CAST(0 AS NUMERIC(18,0)) AS OweSKU, CAST(0 AS NUMERIC(18,0)) AS OweQuantity, CAST(0 AS NUMERIC(18,2)) AS OweAmount, CAST(0 AS NUMERIC(18,2)) AS OwePercent,");
            sb.AppendLine("        CAST(0 AS NUMERIC(18,0)) AS SaleSKU, CAST(0 AS NUMERIC(18,0)) AS SaleQuantity, CAST(0 AS NUMERIC(18,2)) AS SaleDiscount, ");
            sb.AppendLine("        CAST(0 AS NUMERIC(18,2)) AS SaleAmount, CAST(0 AS NUMERIC(18,2)) AS SalePercent,");
            sb.AppendLine("        CAST(0 AS NUMERIC(18,0)) AS StockSKU, CAST(0 AS NUMERIC(18,0)) AS StockQuantity, CAST(0 AS NUMERIC(18,2)) AS StockAmount, ");
            sb.AppendLine("        CAST(0 AS NUMERIC(18,2)) AS StockPercent");
            sb.AppendLine(" INTO " + tbCustomerGoods);
            // The cross join gives one row per allowed customer and goods pair with every measure
            // at zero. Pairs with no activity therefore still appear, and the LEFT JOIN updates
            // below write 0 instead of dropping them.
            sb.AppendLine(" FROM Customer A CROSS JOIN Goods B ");
            sb.AppendLine(" WHERE 1 = 1 ");
            // A filter table is applied only when its name is non-empty; every staging query below
            // repeats the same pair of checks.
            if (!string.IsNullOrEmpty(customerFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + customerFilterTable + " WHERE ID = A.Customer_ID )");
            if (!string.IsNullOrEmpty(goodsFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = B.Goods_No )");
            da.ExecuteNonQuery(sb.ToString());

            //期货欠数
            string tbOweGoods = Generic.GetTmpTableName();
            sb.Length = 0;
            // Posted forward-order detail rows count positive and are priced at the order line's
            // unit price, one row per OrderDetail colour/length line.
            sb.AppendLine(" SELECT  A.Customer_ID, B.Goods_No, ISNULL(B.UnitPrice,0) As Price, C.ColorID, C.Long, (" + sumSubSizeList + ") As Quantity");
            sb.AppendLine(" INTO " + tbOweGoods);
            sb.AppendLine(" FROM  Orders A");
            sb.AppendLine("     INNER JOIN OrderGoods B ON A.OrderID = B.OrderID");
            sb.AppendLine("     INNER JOIN OrderDetail C ON B.OrderGoodsID = C.OrderGoodsID");
            sb.AppendLine(" WHERE A.Posted = 1 AND A.[Type] = '期货'");
            if (!string.IsNullOrEmpty(customerFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + customerFilterTable + " WHERE ID = A.Customer_ID )");
            if (!string.IsNullOrEmpty(goodsFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = B.Goods_No )");
            sb.AppendLine();
            sb.AppendLine(" INSERT INTO " + tbOweGoods + "(Customer_ID, Goods_No, Price, ColorID, Long, Quantity)");
            // Replacing ISNULL with -1 * ISNULL negates every size term, so deliveries subtract.
            // For example, sizes 3 and 2 ordered (5) and 4 delivered (-4) leave an OweQuantity of
            // 1 for that pair.
            sb.AppendLine(" SELECT A.Customer_ID, B.Goods_No, ISNULL(B.UnitPrice,0) As Price, C.ColorID, C.Long, (" + sumSubSizeList.Replace("ISNULL","-1 * ISNULL") + ") As Quantity ");
            sb.AppendLine(" FROM Delivery A ");
            sb.AppendLine("     INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID ");
            sb.AppendLine("     INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID ");
            sb.AppendLine(" WHERE A.Posted = 1 AND [Mode] = '期货'");
            if (!string.IsNullOrEmpty(customerFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + customerFilterTable + " WHERE ID = A.Customer_ID )");
            if (!string.IsNullOrEmpty(goodsFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = B.Goods_No )");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // OweSKU counts the detail rows with positive quantity per pair; pairs with none get 0
            // through the LEFT JOIN and ISNULL.
            sb.AppendLine(" UPDATE " + tbCustomerGoods + " SET  OweSKU = ISNULL(B.Quantity,0)");
            sb.AppendLine(" FROM " + tbCustomerGoods + " A");
            sb.AppendLine("     LEFT JOIN ");
            sb.AppendLine("   ( SELECT Customer_ID, Goods_No, COUNT(*) AS Quantity");
            sb.AppendLine("     FROM " + tbOweGoods + " A");
            sb.AppendLine("     WHERE Quantity > 0 ");
            sb.AppendLine("     GROUP BY Customer_ID, Goods_No");
            sb.AppendLine("     HAVING SUM(Quantity) <> 0");
            sb.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            sb.AppendLine();
            sb.AppendLine(" UPDATE " + tbCustomerGoods + " SET  OweQuantity = ISNULL(B.Quantity,0)");
            sb.AppendLine(" FROM " + tbCustomerGoods + " A");
            sb.AppendLine("     LEFT JOIN ");
            sb.AppendLine("   ( SELECT Customer_ID, Goods_No, SUM(Quantity) AS Quantity");
            sb.AppendLine("     FROM " + tbOweGoods + " A");
            sb.AppendLine("     WHERE 1 = 1 ");
            sb.AppendLine("     GROUP BY Customer_ID, Goods_No");
            sb.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            sb.AppendLine();
            // OweAmount nets order and delivery value at each line's own price, so it can differ
            // from OweQuantity times a single price.
            sb.AppendLine(" UPDATE " + tbCustomerGoods + " SET  OweAmount = ISNULL(B.Amount,0)");
            sb.AppendLine(" FROM " + tbCustomerGoods + " A");
            sb.AppendLine("     LEFT JOIN ");
            sb.AppendLine("   ( SELECT Customer_ID, Goods_No, SUM(Quantity * Price) AS Amount");
            sb.AppendLine("     FROM " + tbOweGoods + " A");
            sb.AppendLine("     GROUP BY Customer_ID, Goods_No");
            sb.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            da.ExecuteNonQuery(sb.ToString());


            //零售
            string tbSaleGoods = Generic.GetTmpTableName();
            sb.Length = 0;
            // Retail sales use the discount price. Check rows add quantity and CheckL rows are
            // negated the same way as deliveries, so SaleQuantity and SaleAmount are net figures.
            sb.AppendLine(" SELECT  A.Customer_ID, B.Goods_No, ISNULL(B.DiscountPrice,0) As Price, C.ColorID, C.Long, (" + sumSubSizeList + ") As Quantity");
            sb.AppendLine(" INTO " + tbSaleGoods);
            sb.AppendLine(" FROM  [Check] A");
            sb.AppendLine("     INNER JOIN CheckGoods B ON A.CheckID = B.CheckID");
            sb.AppendLine("     INNER JOIN CheckDetail C ON B.CheckGoodsID = C.CheckGoodsID");
            sb.AppendLine(" WHERE A.Posted = 1 ");
            if (!string.IsNullOrEmpty(customerFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + customerFilterTable + " WHERE ID = A.Customer_ID )");
            if (!string.IsNullOrEmpty(goodsFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = B.Goods_No )");
            sb.AppendLine();
            sb.AppendLine(" INSERT INTO " + tbSaleGoods + "(Customer_ID, Goods_No, Price, ColorID, Long, Quantity)");
            sb.AppendLine(" SELECT A.Customer_ID, B.Goods_No, ISNULL(B.DiscountPrice,0) As Price, C.ColorID, C.Long, (" + sumSubSizeList.Replace("ISNULL", "-1 * ISNULL") + ") As Quantity ");
            sb.AppendLine(" FROM [CheckL] A ");
            sb.AppendLine("     INNER JOIN CheckLGoods B ON A.CheckID = B.CheckID");
            sb.AppendLine("     INNER JOIN CheckLDetail C ON B.CheckGoodsID = C.CheckGoodsID");
            sb.AppendLine(" WHERE A.Posted = 1 ");
            if (!string.IsNullOrEmpty(customerFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + customerFilterTable + " WHERE ID = A.Customer_ID )");
            if (!string.IsNullOrEmpty(goodsFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = B.Goods_No )");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" UPDATE " + tbCustomerGoods + " SET  SaleSKU = ISNULL(B.Quantity,0)");
            sb.AppendLine(" FROM " + tbCustomerGoods + " A");
            sb.AppendLine("     LEFT JOIN ");
            sb.AppendLine("   ( SELECT Customer_ID, Goods_No, COUNT(*) AS Quantity");
            sb.AppendLine("     FROM " + tbSaleGoods + " A");
            sb.AppendLine("     WHERE Quantity > 0 ");
            sb.AppendLine("     GROUP BY Customer_ID, Goods_No");
            sb.AppendLine("     HAVING SUM(Quantity) <> 0");
            sb.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            sb.AppendLine();
            sb.AppendLine(" UPDATE " + tbCustomerGoods + " SET  SaleQuantity = ISNULL(B.Quantity,0)");
            sb.AppendLine(" FROM " + tbCustomerGoods + " A");
            sb.AppendLine("     LEFT JOIN ");
            sb.AppendLine("   ( SELECT Customer_ID, Goods_No, SUM(Quantity) AS Quantity");
            sb.AppendLine("     FROM " + tbSaleGoods + " A");
            sb.AppendLine("     WHERE 1 = 1 ");
            sb.AppendLine("     GROUP BY Customer_ID, Goods_No");
            sb.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            sb.AppendLine();
            sb.AppendLine(" UPDATE " + tbCustomerGoods + " SET  SaleAmount = ISNULL(B.Amount,0)");
            sb.AppendLine(" FROM " + tbCustomerGoods + " A");
            sb.AppendLine("     LEFT JOIN ");
            sb.AppendLine("   ( SELECT Customer_ID, Goods_No, SUM(Quantity * Price) AS Amount");
            sb.AppendLine("     FROM " + tbSaleGoods + " A");
            sb.AppendLine("     GROUP BY Customer_ID, Goods_No");
            sb.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            da.ExecuteNonQuery(sb.ToString());
            
            //库存
            string tbStockGoods = Generic.GetTmpTableName();
            // Stock is recalculated as of today for the filtered goods and customers. tbStock is
            // passed by ref, so the helper may replace the generated name, and the SELECT below
            // reads whatever name it leaves.
            StockHelper stockHelper = new StockHelper(da);

            //计算指定客户指定商品库存
            string tbStock = Generic.GetTmpTableName();
            stockHelper.ReCalcStockByCustomer(goodsFilterTable, "ID", customerFilterTable, "ID", DateTime.Today, ref tbStock);
            sb.Length = 0;
            // Stock is valued at the retail DP price; the INNER JOIN drops stock rows with no
            // matching row in vGoodsDpPrice.
            sb.AppendLine(" SELECT  A.Customer_ID, A.Goods_No, ISNULL(C.DpPriceByRetail,0) As Price, A.ColorID, A.Long, (" + sumSubSizeList + ") As Quantity");
            sb.AppendLine(" INTO " + tbStockGoods);
            sb.AppendLine(" FROM  " + tbStock + " A");
            sb.AppendLine("     INNER JOIN vGoodsDpPrice C ON A.Customer_ID=C.Customer_ID AND A.Goods_No = C.Goods_No");
            sb.AppendLine(" WHERE 1 = 1  ");
            if (!string.IsNullOrEmpty(customerFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + customerFilterTable + " WHERE ID = A.Customer_ID )");
            if (!string.IsNullOrEmpty(goodsFilterTable)) sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = A.Goods_No )");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" UPDATE " + tbCustomerGoods + " SET  StockSKU = ISNULL(B.Quantity,0)");
            sb.AppendLine(" FROM " + tbCustomerGoods + " A");
            sb.AppendLine("     LEFT JOIN ");
            sb.AppendLine("   ( SELECT Customer_ID, Goods_No, COUNT(*) AS Quantity");
            sb.AppendLine("     FROM " + tbStockGoods + " A");
            sb.AppendLine("     WHERE Quantity > 0 ");
            sb.AppendLine("     GROUP BY Customer_ID, Goods_No");
            sb.AppendLine("     HAVING SUM(Quantity) <> 0");
            sb.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            sb.AppendLine();
            sb.AppendLine(" UPDATE " + tbCustomerGoods + " SET  StockQuantity = ISNULL(B.Quantity,0)");
            sb.AppendLine(" FROM " + tbCustomerGoods + " A");
            sb.AppendLine("     LEFT JOIN ");
            sb.AppendLine("   ( SELECT Customer_ID, Goods_No, SUM(Quantity) AS Quantity");
            sb.AppendLine("     FROM " + tbStockGoods + " A");
            // Stock quantity sums only rows with positive quantity, while StockAmount below sums
            // all rows for the pair.
            sb.AppendLine("     WHERE Quantity > 0 ");
            sb.AppendLine("     GROUP BY Customer_ID, Goods_No");
            sb.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            sb.AppendLine();
            sb.AppendLine(" UPDATE " + tbCustomerGoods + " SET  StockAmount = ISNULL(B.Amount,0)");
            sb.AppendLine(" FROM " + tbCustomerGoods + " A");
            sb.AppendLine("     LEFT JOIN ");
            sb.AppendLine("   ( SELECT Customer_ID, Goods_No, SUM(Quantity * Price) AS Amount");
            sb.AppendLine("     FROM " + tbStockGoods + " A");
            sb.AppendLine("     GROUP BY Customer_ID, Goods_No");
            sb.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            da.ExecuteNonQuery(sb.ToString());

            //3.统计汇总
            string itemField = outItemHelper.OutItem.Trim();
            if (itemField.StartsWith(","))
            {
                // A leading comma is stripped because the item list now opens the SELECT list.
                itemField = itemField.Substring(1);
            }
            string tbDataSum = Generic.GetTmpTableName();

            sb.Length = 0;
            //按用户选择的字段，统计期货欠数/零售/库存的数量/金额 及 店铺数
            sb.AppendLine(" SELECT " + itemField.Replace(".Year", ".[Year]") + ", SUM(OweSKU) AS 期货欠数$SKU, SUM(OweQuantity) As 期货欠数$数量, SUM(OweAmount) AS 期货欠数$金额, MAX(OwePercent) AS 期货欠数$占比,");
            sb.AppendLine("        SUM(SaleSKU) AS 零售$SKU, SUM(SaleQuantity) AS 零售$数量,");
            // Discount is the net sale amount over the same quantity at retail DP price; for
            // example, 800 / 1000 gives 0.8. A zero denominator gives 0, and pairs without a price
            // row add only NULL to the denominator, which SUM ignores.
            sb.AppendLine("        (CASE WHEN SUM(P.DpPriceByRetail * SaleQuantity) = 0 THEN 0 ELSE SUM(SaleAmount)/SUM(P.DpPriceByRetail * SaleQuantity) END) As 零售$折扣,");
            sb.AppendLine("        SUM(SaleAmount) AS 零售$金额, MAX(SalePercent) AS 零售$占比, SUM(StockSKU) AS 库存SKU, SUM(StockQuantity) AS 库存$数量, ");
            sb.AppendLine("        SUM(StockAmount) AS 库存$金额, MAX(StockPercent) AS 库存$占比, COUNT(DISTINCT Customer.Customer_ID) As 店铺数");
            sb.AppendLine(" INTO " + tbDataSum);
            sb.AppendLine(" FROM " + tbCustomerGoods + " A");
            sb.AppendLine("    INNER JOIN Customer ON A.Customer_ID = Customer.Customer_ID");
            sb.AppendLine("    INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
            sb.AppendLine("    LEFT  JOIN vGoodsDpPrice P ON A.Customer_ID = P.Customer_ID AND A.Goods_No = P.Goods_No");
            // GroupItem is appended after the joins, so its text supplies the grouping clause of
            // the aggregate query.
            sb.AppendLine(outItemHelper.GroupItem.Replace(".Year", ".[Year]"));
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Each group's share is its quantity over the total across all groups, taken from a
            // one-row derived table. For example, 30 out of a total of 120 gives 0.25, and a zero
            // total gives 0.
            sb.AppendLine(" UPDATE " + tbDataSum + " SET 期货欠数$占比 = CASE WHEN B.OweQuantity = 0 THEN 0 ELSE 期货欠数$数量/B.OweQuantity END, ");
            sb.AppendLine("          零售$占比 = CASE WHEN B.SaleQuantity = 0 THEN 0 ELSE 零售$数量 / B.SaleQuantity END , ");
            sb.AppendLine("          库存$占比 = CASE WHEN B.StockQuantity = 0 THEN 0 ELSE 库存$数量/ B.StockQuantity END");
            sb.AppendLine(" FROM " + tbDataSum + " A ,");
            sb.AppendLine("    ( SELECT SUM(期货欠数$数量) AS OweQuantity, SUM(零售$数量) AS SaleQuantity, SUM(库存$数量) AS StockQuantity");
            sb.AppendLine("      FROM " + tbDataSum);
            sb.AppendLine("     ) B  ");
            da.ExecuteNonQuery(sb.ToString());

            // The summary table is turned into the returned DataSet while the connection is still
            // open.
            ds = Generic.BuildPageDataTable(da, tbDataSum);
            }
            finally
            {
                da.Close();
                // Also closes the filter connection that InitData left open.
                daFilter.Close();
            }

            return ds;
        }
    }
}
