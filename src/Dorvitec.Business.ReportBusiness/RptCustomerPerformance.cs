/*
 * Builds a customer-by-goods performance report (orders, deliveries, terminal sales and derived
 * rates) in SQL temp tables. Calculate opens one connection and passes it to every step. InitData
 * first resolves rights-filtered customer and goods ID tables and the output-column helper.
 * Calculate then creates a zeroed row for each allowed customer/goods pair and runs the Update
 * methods to fill it. UpdateAllDeliveryData must run after the four delivery updates, because it
 * sums their columns. Last, the rows are grouped by the chosen output columns into a result table
 * and returned as a paged DataSet.
 */
#region using
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Dorvitec.DB;
using Torvoza.Common.Dal;
#endregion

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Callers must set DsCondition, which needs an OutItem table, and UserNo before calling
    /// Calculate; each Calculate call re-runs InitData, so one instance can be reused.
    /// </summary>
    public class RptCustomerPerformance
    {
        private int intSizeCount = 0;
        /// <summary>
        /// Names of the permission-filtered ID tables that Generic returns; both are reset at the
        /// start of each InitData.
        /// </summary>
        private string goodsFilterTable = string.Empty;
        private string customerFilterTable = string.Empty;
        /// <summary>
        /// Supplies the SELECT column list (OutItem) and the GROUP BY and ORDER BY clauses
        /// (GroupItem, OrderItem) that Calculate pastes verbatim into the result query.
        /// </summary>
        private OutItemHelper outItemHelper;

        /// <summary>
        /// Each value picks one pair of target columns and the literal that UpdateOrderData matches
        /// against Orders.[Type] and UpdateDeliveryData matches against Delivery.[Mode].
        /// </summary>
        private enum OrderType
        {
            QiGoods = 10,
            BuGoods = 20,
            PuGoods = 30,
            MaiGoods = 40
        }

        /// <summary>
        /// Write-only input. InitData reads the optional CustomerFilter and GoodsFilter tables and
        /// the OutItem table.
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// 传入查询条件
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// Passed to both filter builders so the ID tables reflect this user's rights.
        /// </summary>
        private string _UserNo = null;
        /// <summary>
        /// 工号
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData(DataAccess da)
        {
            // Cleared first so a failing filter call cannot leave the previous run's table names
            // in place.
            goodsFilterTable = string.Empty;
            customerFilterTable = string.Empty;

            intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

            // When the condition set has no CustomerFilter table, null is passed instead. Either
            // way the returned table is indexed on ID, which the EXISTS lookups in Calculate probe
            // once per row.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                customerFilterTable = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                customerFilterTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            //创建索引
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", customerFilterTable));

            // Same pattern as the customer filter: optional GoodsFilter table, null otherwise,
            // then an ID index on the result.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            //创建索引
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsFilterTable));

            //获取出货项
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算客户业绩表
        /// </summary>
        public DataSet Calculate()
        {
            DataSet ds = null;
            StringBuilder sbSql = new StringBuilder();
          
            // A single connection is opened here and reused by every statement below, including
            // InitData and all Update calls, until the finally block closes it.
            DataAccess da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // The try/finally closes the connection even when any SQL step throws.
            try
            {
            // 初始化数据
            InitData(da);

            //创建临时表
            string tempTable = Generic.GetTmpTableName();
            sbSql.Length = 0;
            // CROSS JOIN gives one row for every allowed customer × allowed goods; 3 customers and
            // 4 goods give 12 rows. The CASTs fix the column types that SELECT INTO creates: INT
            // quantities and NUMERIC(18,2) amounts.
            sbSql.AppendLine(" SELECT A.Customer_ID, B.Goods_No, ");
            sbSql.AppendLine("        CAST(0 AS INT) AS QiGoodsQuantity, CAST(0 AS NUMERIC(18,2)) AS QiGoodsAmount, ");
            sbSql.AppendLine("        CAST(0 AS INT) AS QiDeliveryGoodsQuantity, CAST(0 AS NUMERIC(18,2)) AS QiDeliveryGoodsAmount, ");
            sbSql.AppendLine("        CAST(0 AS INT) AS PuGoodsQuantity, CAST(0 AS NUMERIC(18,2)) AS PuGoodsAmount, ");
            sbSql.AppendLine("        CAST(0 AS INT) AS PuDeliveryGoodsQuantity, CAST(0 AS NUMERIC(18,2)) AS PuDeliveryGoodsAmount, ");
            sbSql.AppendLine("        CAST(0 AS INT) AS MaiGoodsQuantity, CAST(0 AS NUMERIC(18,2)) AS MaiGoodsAmount, ");
            sbSql.AppendLine("        CAST(0 AS INT) AS MaiDeliveryGoodsQuantity, CAST(0 AS NUMERIC(18,2)) AS MaiDeliveryGoodsAmount, ");
            sbSql.AppendLine("        CAST(0 AS INT) AS BuGoodsQuantity, CAST(0 AS NUMERIC(18,2)) AS BuGoodsAmount, ");
            sbSql.AppendLine("        CAST(0 AS INT) AS BuDeliveryGoodsQuantity, CAST(0 AS NUMERIC(18,2)) AS BuDeliveryGoodsAmount, ");
            sbSql.AppendLine("        CAST(0 AS INT) AS AllDeliveryGoodsQuantity, CAST(0 AS NUMERIC(18,2)) AS AllDeliveryGoodsAmount, ");
            sbSql.AppendLine("        CAST(0 AS INT) AS SaleGoodsQuantity, CAST(0 AS NUMERIC(18,2)) AS SaleGoodsAmount, ");
            sbSql.AppendLine("        CAST(0 AS INT) AS StockForecastQuantity, CAST(0 AS NUMERIC(18,2)) AS StockForecastAmount");
            sbSql.AppendLine(" INTO " + tempTable);
            sbSql.AppendLine(" FROM Customer A CROSS JOIN Goods B ");
            // WHERE 1 = 1 lets each optional filter below begin with AND, whether or not the other
            // is present.
            sbSql.AppendLine(" WHERE 1 = 1");
            // Each filter is added only when its table name is non-empty.
            if (!string.IsNullOrEmpty(goodsFilterTable))
                sbSql.AppendLine(" AND Exists( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = B.Goods_No ) ");
            if (!string.IsNullOrEmpty(customerFilterTable))
                sbSql.AppendLine(" AND Exists( SELECT 1 FROM " + customerFilterTable + " WHERE ID = A.Customer_ID ) ");
            da.ExecuteNonQuery(sbSql.ToString());

            // 更新期货订单表
            UpdateOrderData(da, tempTable, OrderType.QiGoods);
            // 更新期货发货单表
            UpdateDeliveryData(da, tempTable, OrderType.QiGoods);
            // 更新补货订单表
            UpdateOrderData(da, tempTable, OrderType.BuGoods);
            // 更新补货发货单表
            UpdateDeliveryData(da, tempTable, OrderType.BuGoods);
            // 更新铺货订单表
            UpdateOrderData(da, tempTable, OrderType.PuGoods);
            // 更新铺货发货单表
            UpdateDeliveryData(da, tempTable, OrderType.PuGoods);
            // 更新买断订单表
            UpdateOrderData(da, tempTable, OrderType.MaiGoods);
            // 更新买断发货单表
            UpdateDeliveryData(da, tempTable, OrderType.MaiGoods);
            // 更新累计发货单表
            UpdateAllDeliveryData(da, tempTable);
            // 更新终端销售表
            UpdateSaleData(da, tempTable);

            //处理出货项
            string strOutItem = outItemHelper.OutItem.Trim();
            // OutItem may start with a comma. Removing it lets the list follow SELECT directly, so
            // ",X,Y" becomes "X,Y"; the trim above also removes surrounding spaces.
            if (!string.IsNullOrEmpty(strOutItem))
            {
                if (strOutItem.StartsWith(",")) { strOutItem = strOutItem.Substring(1); }
            }

            //创建临时结果表
            string tempResultTable = Generic.GetTmpTableName();
            // Groups the per-pair rows by the output columns. Each 执行率 is delivered ÷ ordered
            // quantity, forced to 0 when ordered is 0 to avoid division by zero, then cast to
            // NUMERIC(12,2); 30 delivered of 40 ordered gives 0.75.
            sbSql.Length = 0;
            sbSql.AppendLine(" SELECT " + strOutItem);
            sbSql.AppendLine("      , SUM(A.QiGoodsQuantity) As 期货$数量, SUM(A.QiGoodsAmount) As 期货$金额");
            sbSql.AppendLine("      , SUM(A.QiDeliveryGoodsQuantity) As 期货发货$数量, SUM(A.QiDeliveryGoodsAmount) As 期货发货$金额");
            sbSql.AppendLine("      , CAST( CASE WHEN SUM(A.QiGoodsQuantity) = 0 THEN 0 ");
            sbSql.AppendLine("              ELSE CAST(SUM(A.QiDeliveryGoodsQuantity) AS NUMERIC(18,2)) / CAST(SUM(A.QiGoodsQuantity) AS NUMERIC(18,2)) ");
            sbSql.AppendLine("              END AS Numeric(12,2)) AS 期货执行率");
            sbSql.AppendLine("      , SUM(A.PuGoodsQuantity) As 铺货$数量, SUM(A.PuGoodsAmount) As 铺货$金额");
            sbSql.AppendLine("      , SUM(A.PuDeliveryGoodsQuantity) As 铺货发货$数量, SUM(A.PuDeliveryGoodsAmount) As 铺货发货$金额");
            sbSql.AppendLine("      , CAST( CASE WHEN SUM(A.PuGoodsQuantity) = 0 THEN 0 ");
            sbSql.AppendLine("              ELSE CAST(SUM(A.PuDeliveryGoodsQuantity) AS NUMERIC(18,2)) / CAST(SUM(A.PuGoodsQuantity) AS NUMERIC(18,2)) ");
            sbSql.AppendLine("              END AS Numeric(12,2)) AS 铺货执行率");
            sbSql.AppendLine("      , SUM(A.MaiGoodsQuantity) As 买断$数量, SUM(A.MaiGoodsAmount) As 买断$金额");
            sbSql.AppendLine("      , SUM(A.MaiDeliveryGoodsQuantity) As 买断发货$数量, SUM(A.MaiDeliveryGoodsAmount) As 买断发货$金额");
            sbSql.AppendLine("      , CAST( CASE WHEN SUM(A.MaiGoodsQuantity) = 0 THEN 0 ");
            sbSql.AppendLine("              ELSE CAST(SUM(A.MaiDeliveryGoodsQuantity) AS NUMERIC(18,2)) / CAST(SUM(A.MaiGoodsQuantity) AS NUMERIC(18,2)) ");
            sbSql.AppendLine("              END AS Numeric(12,2)) AS 买断执行率");
            sbSql.AppendLine("      , SUM(A.BuGoodsQuantity) As 补货$数量, SUM(A.BuGoodsAmount) As 补货$金额");
            sbSql.AppendLine("      , SUM(A.BuDeliveryGoodsQuantity) As 补货发货$数量, SUM(A.BuDeliveryGoodsAmount) As 补货发货$金额");
            sbSql.AppendLine("      , CAST( CASE WHEN SUM(A.BuGoodsQuantity) = 0 THEN 0 ");
            sbSql.AppendLine("              ELSE CAST(SUM(A.BuDeliveryGoodsQuantity) AS NUMERIC(18,2)) / CAST(SUM(A.BuGoodsQuantity) AS NUMERIC(18,2)) ");
            sbSql.AppendLine("              END AS Numeric(12,2)) AS 补货执行率");
            sbSql.AppendLine("      , SUM(A.AllDeliveryGoodsQuantity) As 累计发货$数量, SUM(A.AllDeliveryGoodsAmount) As 累计发货$金额");
            sbSql.AppendLine("      , SUM(A.SaleGoodsQuantity) As 终端销售$数量, SUM(A.SaleGoodsAmount) As 终端销售$金额");
            // Average discount is sales amount ÷ (sales quantity × DpPriceByRetail). Selling 10
            // units for 800 at a price of 100 gives 0.80. Pairs with no vGoodsDpPrice row have a
            // null price, so their products drop out of the SUM.
            sbSql.AppendLine("      , CAST( CASE WHEN SUM(A.SaleGoodsQuantity * V.DpPriceByRetail) = 0 THEN 0 ");
            sbSql.AppendLine("              ELSE CAST(SUM(A.SaleGoodsAmount) AS NUMERIC(18,2)) / CAST(SUM(A.SaleGoodsQuantity * V.DpPriceByRetail) AS NUMERIC(18,2)) ");
            sbSql.AppendLine("              END AS Numeric(12,2)) AS 终端销售$平均折扣");
            // 售罄率 is sold ÷ cumulative delivered, and 预计库存 is delivered minus sold. For example,
            // 50 delivered and 20 sold give a rate of 0.40 and stock of 30. The stock amount is
            // valued at DpPriceByRetail.
            sbSql.AppendLine("      , CAST( CASE WHEN SUM(A.AllDeliveryGoodsQuantity) = 0 THEN 0 ");
            sbSql.AppendLine("              ELSE CAST(SUM(A.SaleGoodsQuantity) AS NUMERIC(18,2)) / CAST(SUM(A.AllDeliveryGoodsQuantity) AS NUMERIC(18,2)) ");
            sbSql.AppendLine("              END AS Numeric(12,2)) AS 售罄率");
            sbSql.AppendLine("      , SUM(A.AllDeliveryGoodsQuantity) - SUM(A.SaleGoodsQuantity) As 预计库存数量");
            sbSql.AppendLine("      , SUM(A.AllDeliveryGoodsQuantity * V.DpPriceByRetail) - SUM(A.SaleGoodsQuantity * V.DpPriceByRetail) As 预计库存金额");
            sbSql.AppendLine(" INTO " + tempResultTable);
            sbSql.AppendLine(" FROM " + tempTable + " A ");
            // Customer and Goods are joined so the OutItem, GroupItem and OrderItem clauses can
            // reference their columns. The LEFT JOIN keeps pairs that have no price row.
            sbSql.AppendLine("     INNER JOIN Customer ON A.Customer_ID = Customer.Customer_ID");
            sbSql.AppendLine("     INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
            sbSql.AppendLine("     LEFT  JOIN vGoodsDpPrice V ON A.Customer_ID = V.Customer_ID AND A.Goods_No = V.Goods_No");
            sbSql.AppendLine(outItemHelper.GroupItem);
            sbSql.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sbSql.ToString());

            //生成报表
            ds = Generic.BuildPageDataTable(da, tempResultTable);
            return ds;
            }
            finally
            {
                da.Close();
            }
        }

        private void UpdateOrderData(DataAccess da, string tempTable, OrderType orderType)
        {
            StringBuilder sbSql = new StringBuilder();
            string strSql1 = string.Empty;
            string amountField = string.Empty;
            string quantityField = string.Empty;
            switch (orderType)
            {
                case OrderType.QiGoods:
                    strSql1 = " AND A.[Type] = '期货'";
                    amountField = "QiGoodsAmount";
                    quantityField = "QiGoodsQuantity";
                    break;
                case OrderType.BuGoods:
                    strSql1 = " AND A.[Type] = '补货'";
                    amountField = "BuGoodsAmount";
                    quantityField = "BuGoodsQuantity";
                    break;
                case OrderType.PuGoods:
                    strSql1 = " AND A.[Type] = '铺货'";
                    amountField = "PuGoodsAmount";
                    quantityField = "PuGoodsQuantity";
                    break;
                case OrderType.MaiGoods:
                    strSql1 = " AND A.[Type] = '买断'";
                    amountField = "MaiGoodsAmount";
                    quantityField = "MaiGoodsQuantity";
                    break;
            }

            // The target column names come from the switch above and are bracketed into the SET
            // list.
            string fieldsToUpdate = string.Format("[{0}] = ISNULL(B.Quantity,0), [{1}] = ISNULL(B.Amount,0)", quantityField, amountField);
            sbSql.Length = 0;
            sbSql.AppendLine(" UPDATE " + tempTable + " SET " + fieldsToUpdate);
            sbSql.AppendLine(" FROM " + tempTable + " A ");
            sbSql.AppendLine("    LEFT JOIN ");
            sbSql.AppendLine("    ( SELECT A.Customer_ID, B.Goods_No, SUM(ISNULL(B.Quantity,0)) As Quantity, SUM(ISNULL(B.Quantity,0) * ISNULL(B.UnitPrice,0)) As Amount");
            sbSql.AppendLine("      FROM Orders A ");
            sbSql.AppendLine("           INNER JOIN OrderGoods B ON A.OrderID = B.OrderID");
            sbSql.AppendLine("           INNER JOIN " + tempTable + " C ON A.Customer_ID = C.Customer_ID AND B.Goods_No = C.Goods_No ");
            sbSql.AppendLine("      WHERE A.Posted = 1 " + strSql1);
            sbSql.AppendLine("      GROUP BY A.Customer_ID, B.Goods_No");
            sbSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            da.ExecuteNonQuery(sbSql.ToString());
        }

        /// <summary>
        /// Mirrors UpdateOrderData over Delivery/DeliveryGoods, matching the type literal against
        /// [Mode]. It also keeps only posted deliveries whose [Type] is 1 or 2. Pairs with no
        /// matching deliveries get 0.
        /// </summary>
        private void UpdateDeliveryData(DataAccess da, string tempTable, OrderType orderType)
        {
            StringBuilder sbSql = new StringBuilder();
            string strSql1 = string.Empty;
            string amountField = string.Empty;
            string quantityField = string.Empty;
            switch (orderType)
            {
                case OrderType.QiGoods:
                    strSql1 = " AND A.[Mode] = '期货'";
                    amountField = "QiDeliveryGoodsAmount";
                    quantityField = "QiDeliveryGoodsQuantity";
                    break;
                case OrderType.BuGoods:
                    strSql1 = " AND A.[Mode] = '补货'";
                    amountField = "BuDeliveryGoodsAmount";
                    quantityField = "BuDeliveryGoodsQuantity";
                    break;
                case OrderType.PuGoods:
                    strSql1 = " AND A.[Mode] = '铺货'";
                    amountField = "PuDeliveryGoodsAmount";
                    quantityField = "PuDeliveryGoodsQuantity";
                    break;
                case OrderType.MaiGoods:
                    strSql1 = " AND A.[Mode] = '买断'";
                    amountField = "MaiDeliveryGoodsAmount";
                    quantityField = "MaiDeliveryGoodsQuantity";
                    break;
            }

            string fieldsToUpdate = string.Format("[{0}] = ISNULL(B.Quantity,0), [{1}] = ISNULL(B.Amount,0)", quantityField, amountField);
            sbSql.Length = 0;
            sbSql.AppendLine(" UPDATE " + tempTable + " SET " + fieldsToUpdate);
            sbSql.AppendLine(" FROM " + tempTable + " A ");
            sbSql.AppendLine("    LEFT JOIN ");
            sbSql.AppendLine("    ( SELECT A.Customer_ID, B.Goods_No, SUM(ISNULL(B.Quantity,0)) As Quantity, SUM(ISNULL(B.Quantity,0) * ISNULL(B.UnitPrice,0)) As Amount");
            sbSql.AppendLine("      FROM Delivery A ");
            sbSql.AppendLine("           INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            sbSql.AppendLine("           INNER JOIN " + tempTable + " C ON A.Customer_ID = C.Customer_ID AND B.Goods_No = C.Goods_No ");
            sbSql.AppendLine("      WHERE A.Posted = 1 AND A.[Type] IN (1,2) " + strSql1);
            sbSql.AppendLine("      GROUP BY A.Customer_ID, B.Goods_No");
            sbSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            da.ExecuteNonQuery(sbSql.ToString());
        }

        private void UpdateExecuteRate(DataAccess da, string tempTable)
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.Length = 0;
            sbSql.AppendLine(" UPDATE " + tempTable + " SET ");
            sbSql.AppendLine("          QiExecuteRate = CASE WHEN QiGoodsQuantity = 0 THEN 0 ELSE CAST(QiDeliveryGoodsQuantity AS Numeric(18,4)) / CAST(QiGoodsQuantity AS Numeric(18,4)) END , ");
            sbSql.AppendLine("          BuExecuteRate = CASE WHEN BuGoodsQuantity = 0 THEN 0 ELSE CAST(BuDeliveryGoodsQuantity AS Numeric(18,4)) / CAST(BuGoodsQuantity AS Numeric(18,4)) END, ");
            sbSql.AppendLine("          PuExecuteRate = CASE WHEN PuGoodsQuantity = 0 THEN 0 ELSE CAST(PuDeliveryGoodsQuantity AS Numeric(18,4)) / CAST(PuGoodsQuantity AS Numeric(18,4)) END, ");
            sbSql.AppendLine("          MaiExecuteRate = CASE WHEN MaiGoodsQuantity = 0 THEN 0 ELSE CAST(MaiDeliveryGoodsQuantity AS Numeric(18,4)) / CAST(MaiGoodsQuantity AS Numeric(18,4)) END");
            da.ExecuteNonQuery(sbSql.ToString());
        }

        private void UpdateSaleRate(DataAccess da, string tempTable)
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.Length = 0;
            sbSql.AppendLine(" UPDATE " + tempTable + " SET ");
            sbSql.AppendLine("          SaleGoodsRate = CASE WHEN AllDeliveryGoodsQuantity = 0 THEN 0 ELSE CAST(SaleGoodsQuantity AS Numeric(18,4)) / CAST(AllDeliveryGoodsQuantity AS Numeric(18,4)) END, ");
            da.ExecuteNonQuery(sbSql.ToString());
        }

        /// <summary>
        /// Adds the four per-type delivery columns in each row, for example 10 + 5 + 0 + 2 = 17. It
        /// reads the values written by the four UpdateDeliveryData calls, so it has to run after
        /// them.
        /// </summary>
        private void UpdateAllDeliveryData(DataAccess da, string tempTable)
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.Length = 0;
            sbSql.AppendLine(" UPDATE " + tempTable + " SET ");
            sbSql.AppendLine(" AllDeliveryGoodsQuantity = QiDeliveryGoodsQuantity + BuDeliveryGoodsQuantity + PuDeliveryGoodsQuantity + MaiDeliveryGoodsQuantity , ");
            sbSql.AppendLine(" AllDeliveryGoodsAmount = QiDeliveryGoodsAmount + BuDeliveryGoodsAmount + PuDeliveryGoodsAmount + MaiDeliveryGoodsAmount ");
            da.ExecuteNonQuery(sbSql.ToString());
        }

        /// <summary>
        /// Collects posted Check lines into a new scratch table, then appends posted CheckL lines.
        /// It then writes their combined totals into the temp table, with amount = quantity ×
        /// DiscountPrice. All three statements go to the server as one batch.
        /// </summary>
        private void UpdateSaleData(DataAccess da, string tempTable)
        {
            StringBuilder sbSql = new StringBuilder();
            string saleTempTable = Generic.GetTmpTableName();
            sbSql.Length = 0;
            sbSql.AppendLine(" SELECT A.Customer_ID, B.Goods_No, SUM(ISNULL(B.Quantity,0)) As Quantity, SUM(ISNULL(B.Quantity,0) * ISNULL(B.DiscountPrice,0)) As Amount");
            sbSql.AppendLine(" INTO " + saleTempTable); 
            sbSql.AppendLine(" FROM [Check] A ");
            sbSql.AppendLine("      INNER JOIN [CheckGoods] B ON A.CheckID = B.CheckID");
            sbSql.AppendLine("      INNER JOIN " + tempTable + " C ON A.Customer_ID = C.Customer_ID AND B.Goods_No = C.Goods_No ");
            sbSql.AppendLine(" WHERE A.Posted = 1 ");
            sbSql.AppendLine(" GROUP BY A.Customer_ID, B.Goods_No");
            sbSql.AppendLine();

            // 暂借销售及领用的记录设置为终端销售
            sbSql.AppendLine(" INSERT INTO " + saleTempTable + "(Customer_ID, Goods_No, Quantity, Amount)");
            // Rows from CheckL are added as terminal sales alongside Check rows, so one pair can
            // now appear twice in the scratch table.
            sbSql.AppendLine(" SELECT A.Customer_ID, B.Goods_No, SUM(ISNULL(B.Quantity,0)) As Quantity, SUM(ISNULL(B.Quantity,0) * ISNULL(B.DiscountPrice,0)) As Amount");
            sbSql.AppendLine(" FROM [CheckL] A ");
            sbSql.AppendLine("      INNER JOIN [CheckLGoods] B ON A.CheckID = B.CheckID");
            sbSql.AppendLine("      INNER JOIN " + tempTable + " C ON A.Customer_ID = C.Customer_ID AND B.Goods_No = C.Goods_No ");
            sbSql.AppendLine(" WHERE A.Posted = 1 ");
            sbSql.AppendLine(" GROUP BY A.Customer_ID, B.Goods_No");
            sbSql.AppendLine();

            sbSql.AppendLine(" UPDATE " + tempTable + " SET SaleGoodsQuantity = ISNULL(B.Quantity,0), SaleGoodsAmount = ISNULL(B.Amount,0)");
            sbSql.AppendLine(" FROM " + tempTable + " A ");
            sbSql.AppendLine("    LEFT JOIN ");
            // Regrouping merges the two sources per pair. Check 4 @ 90 plus CheckL 1 @ 80 gives
            // quantity 5 and amount 440. Pairs without sales get 0 through ISNULL.
            sbSql.AppendLine("    ( SELECT Customer_ID, Goods_No, SUM(Quantity) As Quantity, SUM(Amount) As Amount");
            sbSql.AppendLine("      FROM  " + saleTempTable);
            sbSql.AppendLine("      GROUP BY Customer_ID, Goods_No");
            sbSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID AND A.Goods_No = B.Goods_No");
            da.ExecuteNonQuery(sbSql.ToString());
        }

        private string GetCustomerAccountAmountTable(DataAccess da, string tempCustomerTable, DateTime EndDate)
        {
            //创建临时表
            string tempTable = Generic.GetTmpTableName();

            //调用存储过程填充临时表
            IDataParameter[] prams = new IDataParameter[3];
            prams[0] = da.AddParameter("@CustomerTable", DataAccess.DataType.VarChar);
            prams[0].Value = tempCustomerTable;
            prams[1] = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            prams[1].Value = EndDate;
            prams[2] = da.AddParameter("@DataTable", DataAccess.DataType.NVarChar);
            prams[2].Value = tempTable;
            DataAccess.CommandStruct structCmd = new DataAccess.CommandStruct();
            structCmd.CommandType = CommandType.StoredProcedure;
            structCmd.CommandText = "pn_GetCustomerAccount";
            structCmd.Parameters = prams;
            da.ExecuteNonQuery(structCmd);

            return tempTable;
        }
    }
}
