/*
 * Compares warehouse stock with customer stock, goods item by goods item, giving quantity, price
 * amount, SKU count and share of total quantity for each side and for both together. InitData
 * builds customer, warehouse and goods filter tables for _UserNo on one connection, which it keeps
 * in daFilter, and indexes each table by ID. Calculate opens a second connection and builds a
 * quantity expression from the size columns. It then fills a result table with zeros, updates it
 * from four aggregate temporary tables and computes the shares. Finally it selects the display
 * columns into a table that Generic.BuildPageDataTable returns. Calculate's finally block closes
 * both connections.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptStockStruct
    {
        private DataSet _DsCondition;
        /// <summary>
        /// Number of size columns S1..Sn, from Commons.GetSizeCount. With 0, the quantity
        /// expression is the literal 0.
        /// </summary>
        private int intSizeCount = 0;
        private string goodsFilterTable = string.Empty; //过滤后货品数据
        private string customerFilterTable = string.Empty; //过滤后客户数据
        private string warehouseFilterTable = string.Empty; //过滤后仓库数据
        private OutItemHelper outItemHelper = null;
        /// <summary>
        /// Keeps the connection that created the filter tables open until Calculate's finally
        /// closes it. The queries on Calculate's own connection read those tables by name.
        /// </summary>
        private DataAccess daFilter;

        private string _UserNo;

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
            // Reset so that a repeat call does not reuse table names from an earlier run.
            goodsFilterTable = string.Empty;
            customerFilterTable = string.Empty;
            warehouseFilterTable = string.Empty;
            DataAccess da;

            intSizeCount = Commons.GetSizeCount();

            da = new DataAccess();
            daFilter = da;
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();
            // Calculate calls InitData before its own try block. On a failure here, the connection
            // is therefore closed in this catch and the exception rethrown.
            try
            {

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                customerFilterTable = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                customerFilterTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // The index on ID supports the EXISTS (… WHERE ID = …) lookups in Calculate. The index
            // name [ID] is scoped to each table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", customerFilterTable));

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                warehouseFilterTable = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                warehouseFilterTable = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Same index for the warehouse filter table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", warehouseFilterTable));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Same index for the goods filter table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsFilterTable));

            // OutItem supplies the extra output columns and the ORDER BY text for the final
            // select.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            }
            catch
            {
                da.Close();
                throw;
            }
        }

        //获取一个整套的查询语句
        public DataSet Calculate()
        {
            DataSet myDs = null;
            StringBuilder sb = new StringBuilder();

            InitData();

            //------------ 数量相关 --------以下各行是合计相关----------

            sb.Append("0");
            // Builds "0+S1+…+Sn"; with 3 sizes, Qty is "0+S1+S2+S3". The leading 0 keeps the
            // expression valid when there are no sizes.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat("+S{0}", i.ToString());
            }
            string Qty = sb.ToString();

            // A second connection for the report queries. daFilter stays open alongside it.
            DataAccess da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();
            try
            {


            // One row for each Goods row that passes the goods filter, so goods with no stock
            // still appear with zeros. The CASTs give the later UPDATEs typed INT and
            // NUMERIC(18,2) columns to write into.
            string tbResultA = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.Goods_No,");
            sb.AppendLine("        CAST(0 AS INT) AS CustomerSKU, CAST(0 AS INT) AS CustomerQuantity, ");
            sb.AppendLine("        CAST(0 AS NUMERIC(18,2)) AS CustomerDpAmount, CAST(0 AS NUMERIC(18,2)) AS CustomerPercent,");
            sb.AppendLine("        CAST(0 AS INT) AS WarehouseSKU, CAST(0 AS INT) AS WarehouseQuantity, ");
            sb.AppendLine("        CAST(0 AS NUMERIC(18,2)) AS WarehouseDpAmount, CAST(0 AS NUMERIC(18,2)) AS WarehousePercent,");
            sb.AppendLine("        CAST(0 AS INT) AS AllSKU, CAST(0 AS INT) AS AllQuantity, CAST(0 AS NUMERIC(18,2)) AS AllDpAmount,");
            sb.AppendLine("        CAST(0 AS NUMERIC(18,2)) AS AllPercent");
            sb.AppendLine(" INTO " + tbResultA);
            sb.AppendLine(" FROM Goods A ");
            sb.AppendLine(" WHERE 1 = 1 ");

            //五、引用需求
            //1.B表：Goods必须引用货品过滤条件

            if (!string.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = A.Goods_No )");
            da.ExecuteNonQuery(sb.ToString());

            //仓库库存
            string tbStockA = Generic.GetTmpTableName();    //仓库库存
            string tbCStockA = Generic.GetTmpTableName();   //客户库存
            // This batch holds two SELECT INTO statements and runs them in one ExecuteNonQuery.
            sb.Length = 0;
            // Warehouse amount is quantity times Goods.UnitPrice, with a null price counted as 0.
            // For example, a detail row with S1=2, S3=1 and UnitPrice 50 adds 3 to Quantity and
            // 150 to Amount.
            sb.AppendLine(" SELECT A.Goods_No, SUM(" + Qty + ") As Quantity, SUM((" + Qty + ")*ISNULL(C.UnitPrice,0)) As Amount");
            sb.AppendLine(" INTO " + tbStockA);
            sb.AppendLine(" FROM Stock A ");
            sb.AppendLine("     INNER JOIN StockDetail B ON A.StockCode = B.StockCode ");
            sb.AppendLine("     INNER JOIN Goods C ON A.Goods_No = C.Goods_No ");
            sb.AppendLine(" WHERE 1 = 1");

            //五、引用需求
            //1.B表：Goods必须引用货品过滤条件
            if (!string.IsNullOrEmpty(warehouseFilterTable))
                sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + warehouseFilterTable + " WHERE ID = A.Warehouse_No )");

            if (!string.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = A.Goods_No )");

            sb.AppendLine(" GROUP BY A.Goods_No");

            //客户库存
            sb.AppendLine();
            // Customer amounts use DpPriceByRetail from vGoodsDpPrice for each customer and goods.
            // Because of the inner join, stock rows without a matching price row are not counted.
            sb.AppendLine(" SELECT A.Goods_No, SUM(" + Qty + ") As Quantity, SUM((" + Qty + ")*ISNULL(C.DpPriceByRetail,0)) As Amount");
            sb.AppendLine(" INTO " + tbCStockA);
            sb.AppendLine(" FROM CStock A ");
            sb.AppendLine("     INNER JOIN CStockDetail B ON A.StockCode = B.StockCode ");
            sb.AppendLine("     INNER JOIN vGoodsDpPrice C ON A.Customer_ID = C.Customer_ID AND A.Goods_No = C.Goods_No");
            sb.AppendLine(" WHERE 1 = 1");

            //五、引用需求
            //1.B表：Goods必须引用货品过滤条件
            if (!string.IsNullOrEmpty(customerFilterTable))
                sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + customerFilterTable + " WHERE ID = A.Customer_ID )");

            if (!string.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = A.Goods_No )");

            sb.AppendLine(" GROUP BY A.Goods_No");

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // The left joins keep goods with no stock, and ISNULL turns missing aggregates into 0.
            // Each All column is the warehouse value plus the customer value.
            sb.AppendLine(" UPDATE " + tbResultA + " SET WarehouseQuantity = ISNULL(B.Quantity,0), CustomerQuantity = ISNULL(C.Quantity,0), ");
            sb.AppendLine("         WarehouseDpAmount = ISNULL(B.Amount,0), CustomerDpAmount = ISNULL(C.Amount,0),");
            sb.AppendLine("         AllQuantity = ISNULL(B.Quantity,0) + ISNULL(C.Quantity,0), AllDpAmount = ISNULL(B.Amount,0) + ISNULL(C.Amount,0)");
            sb.AppendLine(" FROM " + tbResultA + " A ");
            sb.AppendLine("      LEFT JOIN " + tbStockA + " B ON A.Goods_No = B.Goods_No");
            sb.AppendLine("      LEFT JOIN " + tbCStockA + " C ON A.Goods_No = C.Goods_No");
            da.ExecuteNonQuery(sb.ToString());

            //SKU
            string tbStockB = Generic.GetTmpTableName();        //SKU 仓存
            string tbCStockB = Generic.GetTmpTableName();       //SKU 客户库存
            sb.Length = 0;
            // Counts detail rows for each goods and color. HAVING drops color groups whose size
            // total nets to zero. For example, color A spread over 3 detail rows with net quantity
            // 5, plus color B netting 0, gives a count of 3 for that goods.
            sb.AppendLine(" SELECT A.Goods_No, B.ColorID, Count(*) AS Quantity ");
            sb.AppendLine(" INTO " + tbStockB);
            sb.AppendLine(" FROM Stock A ");
            sb.AppendLine("     INNER JOIN StockDetail B ON A.StockCode = B.StockCode ");
            sb.AppendLine(" WHERE 1 = 1");

            //五、引用需求
            //1.B表：Goods必须引用货品过滤条件
            if (!string.IsNullOrEmpty(warehouseFilterTable))
                sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + warehouseFilterTable + " WHERE ID = A.Warehouse_No )");

            if (!string.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = A.Goods_No )");

            sb.AppendLine(" GROUP BY A.Goods_No, B.ColorID");
            sb.AppendLine(" HAVING SUM(" + Qty + ") <> 0 ");

            //客户库存
            sb.AppendLine();
            // Same count for customer stock, limited by the customer filter instead of the
            // warehouse filter.
            sb.AppendLine(" SELECT A.Goods_No, B.ColorID, Count(*) AS Quantity");
            sb.AppendLine(" INTO " + tbCStockB);
            sb.AppendLine(" FROM CStock A ");
            sb.AppendLine("     INNER JOIN CStockDetail B ON A.StockCode = B.StockCode ");
            sb.AppendLine(" WHERE 1 = 1");

            //五、引用需求
            //1.B表：Goods必须引用货品过滤条件
            if (!string.IsNullOrEmpty(customerFilterTable))
                sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + customerFilterTable + " WHERE ID = A.Customer_ID )");

            if (!string.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable + " WHERE ID = A.Goods_No )");

            sb.AppendLine(" GROUP BY A.Goods_No, B.ColorID");
            sb.AppendLine(" HAVING SUM(" + Qty + ") <> 0 ");

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // The subqueries add up the per-color counts for each goods, and a goods item with no
            // counted rows gets 0.
            sb.AppendLine(" UPDATE " + tbResultA + " SET WarehouseSKU = ISNULL(B.Qt1,0), CustomerSKU = ISNULL(C.Qt2,0), AllSKU = ISNULL(B.Qt1,0) + ISNULL(C.Qt2,0)");
            sb.AppendLine(" FROM " + tbResultA + " A ");
            sb.AppendLine("     LEFT JOIN ");
            sb.AppendLine("     ( SELECT Goods_No, SUM(Quantity) AS Qt1 FROM " + tbStockB + " GROUP BY Goods_No ) B ON A.Goods_No = B.Goods_No");
            sb.AppendLine("     LEFT JOIN ");
            sb.AppendLine("     ( SELECT Goods_No, SUM(Quantity) AS Qt2 FROM " + tbCStockB + " GROUP BY Goods_No ) C ON A.Goods_No = C.Goods_No");
            da.ExecuteNonQuery(sb.ToString());

            //占比
            sb.Length = 0;
            // Each share divides by a column total over all rows of tbResultA, taken from a
            // one-row subquery joined to every row. A zero total gives 0 instead of a division.
            // For example, WarehouseQuantity 30 against a warehouse total of 120 gives 0.25, a
            // fraction, not a percentage.
            sb.AppendLine(" UPDATE " + tbResultA + " SET  ");
            sb.AppendLine("      WarehousePercent = CASE WHEN B.WarehouseQt1 = 0 THEN 0");
            sb.AppendLine("           ELSE CAST(WarehouseQuantity AS NUMERIC(18,2)) / CAST(B.WarehouseQt1 AS NUMERIC(18,2)) END,");
            sb.AppendLine("      CustomerPercent = CASE WHEN B.CustomerQt2 = 0 THEN 0 ");
            sb.AppendLine("           ELSE CAST(CustomerQuantity AS NUMERIC(18,2)) / CAST(B.CustomerQt2 AS NUMERIC(18,2)) END,");
            sb.AppendLine("      AllPercent = CASE WHEN (B.WarehouseQt1 + B.CustomerQt2) = 0 THEN 0 ");
            sb.AppendLine("           ELSE CAST( (A.WarehouseQuantity + A.CustomerQuantity) AS NUMERIC(18,2)) / CAST((B.WarehouseQt1 + B.CustomerQt2) AS NUMERIC(18,2)) END");
            sb.AppendLine(" FROM " + tbResultA + " A ,");
            sb.AppendLine("     ( SELECT SUM(WarehouseQuantity) AS WarehouseQt1,SUM(CustomerQuantity) AS CustomerQt2 FROM " + tbResultA + ") B ");
            da.ExecuteNonQuery(sb.ToString());

            string strOutItem = outItemHelper.OutItem.Trim();
            if (!string.IsNullOrEmpty(strOutItem))
            {
                // The comma prefix lets the extra columns follow Goods_Name; an empty OutItem adds
                // nothing.
                if (!strOutItem.StartsWith(","))
                {
                    strOutItem = ", " + strOutItem;
                }
            }

            string tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.Goods_No As 货品编号, Goods.Goods_Name As 货品名称" + strOutItem + ", CustomerSKU As 店存$SKU, CustomerQuantity As 店存$数量, ");
            sb.AppendLine("        CustomerDpAmount As 店存$吊牌额, CustomerPercent As 店存$占比,");
            sb.AppendLine("        WarehouseSKU As 仓存$SKU, WarehouseQuantity As 仓存$数量,");
            sb.AppendLine("        WarehouseDpAmount As 仓存$吊牌额, WarehousePercent As 仓存$占比,");
            sb.AppendLine("        AllSKU As 合计$SKU, AllQuantity As 合计$数量, AllDpAmount As 合计$吊牌额, AllPercent As 合计$占比");
            sb.AppendLine(" INTO " + tbResult);
            sb.AppendLine(" FROM " + tbResultA + " A ");
            sb.AppendLine("     INNER JOIN Goods ON A.Goods_No = Goods.Goods_No ");
            // OrderItem is appended as-is after the join, and it ends the SELECT INTO.
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());
            myDs = Generic.BuildPageDataTable(da, tbResult);
            return myDs;
            }
            finally
            {
                // Closes the report connection and the filter connection that InitData opened.
                da.Close();
                daFilter.Close();
            }
        }
    }
}
