/*
 * Builds a per-goods analysis report from SQL Server data, plus drill-down detail for one goods
 * number. Calculate opens a connection and resolves goods, warehouse, customer and supplier filter
 * tables from DsCondition and UserNo. It then runs a fixed series of aggregate queries, each
 * writing one temp table keyed by Goods_No. Those tables are unioned into a goods list,
 * left-joined into one wide result that is paged back with a SizeClass table appended, and then
 * dropped. GetSecondDetail reuses the connection and filter tables, building them itself if
 * Calculate has not run. Both setters must be assigned first, because InitData reads them.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Holds state across calls. The connection, filter table names and temp table names set by one
    /// step are read by later steps and by GetSecondDetail.
    /// </summary>
    public class RptGoodsIntegrateAnalysis
    {
        /// <summary>
        /// Write-only condition set. InitData checks for optional GoodsFilter, WarehouseFilter,
        /// CustomerFilter and SupplyFilter tables, and it reads the OutItem table by name without
        /// checking for it.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// Write-only user number, passed to each of the four filter lookups in InitData together
        /// with its condition table or null.
        /// </summary>
        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Shared SQL buffer for every statement this class builds. Each builder either replaces it
        /// or sets Length to 0 before appending, so text from the previous statement never runs
        /// into the next one.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Replaced in InitData from the OutItem table. Its OutItem text is added as extra select
        /// columns in GetResultData.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Size column count, read once when the instance is created. It is passed to every
        /// SizeField call, so detail and summary queries expand to the same number of size columns.
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        /// <summary>
        /// Filter table names returned by Generic in InitData. Queries match their ID column
        /// against Goods_No, Warehouse_No, Customer_ID or Supply_No, through an INNER JOIN for
        /// goods and an EXISTS test for the other three.
        /// </summary>
        private string tbWarehouseFilter;
        private string tbGoodsFilter;
        private string tbCustomerFilter;
        private string tbSupplyFilter;
        /// <summary>
        /// Temp table names for the two stock summaries, assigned by GetWarehouseStock and
        /// GetCustomerStock.
        /// </summary>
        private string _TmpCustomerStock = "", _TmpWarehouseStock = "";
        /// <summary>
        /// Temp table names for the other aggregates and the goods list. Each is assigned in its
        /// own Get method and read later by GetGoodsNoColorList, GetResultData and DropTempTable,
        /// so those three must run after the builders of a run.
        /// </summary>
        private string _TmpInStockDate = "", _TmpOrder = "", _TmpPurchase = "", _TmpFirstPurchase = "", _TmpWareReceipt = "", _TmpDelivery = "",
            _TmpCheck = "", _TmpGoodsList = "", _TmpWareReturn = "", _TmpPuReturn = "";

        /// <summary>
        /// Stays null until InitData runs. GetSecondDetail tests it to decide whether the filter
        /// tables still need to be built.
        /// </summary>
        private DataAccess da;
        /// <summary>
        /// 初始化数据库连接、查询条件、出项字段
        /// </summary>
        private void InitData()
        {
            //连接数据库
            da = new DataAccess();
            // With ManualConnection set, the class creates and opens its own connection here.
            // Every later statement of the instance, temp table creation and drop included, goes
            // through this one DataAccess object.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // The connection is opened only when it is still closed, so a connection that
            // NewConnection already opened is not opened a second time.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            #region 设置查询条件
            // When GoodsFilter is absent, the lookup gets null instead of a table and Generic
            // decides the default. The same pattern repeats for warehouses, customers and
            // suppliers below.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table's ID column, which every aggregate query joins or
            // EXISTS-tests against. Index names are scoped per table, so the same name [ID] can be
            // reused on all four filter tables.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // The warehouse filter limits stock, first receipt date, purchase return, receipt,
            // delivery and wholesale return totals, plus the warehouse stock detail.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // The customer filter limits customer stock, order, delivery, retail and wholesale
            // return totals, plus the customer stock detail.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            // The supplier filter is used only by the purchase, purchase return, first purchase
            // and receipt totals. The drill-down queries other than the two stock details filter
            // by goods number alone.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbSupplyFilter));
            #endregion

            #region 设置出项字段
            //获取出项字段
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            #endregion
        }

        /// <summary>
        /// 计算数据，返回计算结果
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // InitData must come first, because every aggregate query needs the open connection
            // and the four filter table names it sets.
            InitData();

            return pssOpenData();
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            // Starts a fresh buffer. The aggregate builders below then reuse it by resetting
            // Length.
            sb = new StringBuilder();

            // The eleven aggregate steps depend only on the filter tables, so their order among
            // themselves does not matter. All of them must finish before GetGoodsNoColorList,
            // which reads every temp table name they set.
            GetWarehouseStock();
            GetCustomerStock();
            GetInStockDate();
            GetOrder();
            GetPurchase();
            GetPuReturn();
            GetFirstPurchase();
            GetWareReceipt();
            GetDelivery();
            GetCheck();
            GetWareReturn();
            GetGoodsNoColorList();

            // The result is read into a DataSet before DropTempTable runs, because it joins the
            // aggregate temp tables.
            DataSet dataReturn = GetResultData();
            DropTempTable();

            // The size classes for the filtered goods are returned so the caller can label the
            // size columns of the drill-down tables.
            DataTable tmpSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, and Tables.Add throws if it is still
            // attached elsewhere. It is therefore detached from any set Generic put it in before
            // being renamed and added.
            if (tmpSizeClass.DataSet != null) tmpSizeClass.DataSet.Tables.Remove(tmpSizeClass);
            tmpSizeClass.TableName = "SizeClass";
            dataReturn.Tables.Add(tmpSizeClass);

            return dataReturn;
        }

        /// <summary>
        /// 获取联查明细
        /// </summary>
        /// <param name="goodsNo"></param>
        /// <param name="detailType"></param>
        /// <returns></returns>
        public DataTable GetSecondDetail(string goodsNo, string detailType)
        {
            // When this is called without a prior Calculate, the connection and filter tables are
            // built here. The stock details depend on those filters, and the other detail queries
            // need the connection.
            if (da == null)
            {
                InitData();
            }

            DataSet ds = null;
            // Doubles single quotes so the value stays inside the quoted SQL literal the detail
            // methods build. For example, AB'12 becomes AB''12.
            goodsNo = EscapeSqlValue(goodsNo);

            // Each detailType key picks one query, and QiOrder and BuOrder share GetOrderDetail
            // with the literal type '期货' or '补货'. Every branch returns a DataSet whose first table
            // is handed back.
            if (detailType == "QiOrder") ds = GetOrderDetail("期货", goodsNo);
            else if (detailType == "BuOrder") ds = GetOrderDetail("补货", goodsNo);
            else if (detailType == "Purchase") ds = GetPurchaseDetail(goodsNo);
            else if (detailType == "WareReceipt") ds = GetWareReceiptDetail(goodsNo);
            else if (detailType == "WareReceiptRate") ds = GetWareReceiptRateDetail(goodsNo);
            else if (detailType == "Delivery") ds = GetDeliveryDetail(goodsNo);
            else if (detailType == "Check") ds = GetCheckDetail(goodsNo);
            else if (detailType == "WarehouseStock") ds = GetWareStockDetail(goodsNo);
            else if (detailType == "CustomerStock") ds = GetCustomerStockDetail(goodsNo);
            else if (detailType == "DeliveryWareReturn") ds = GetDeliveryWareReturnDetail(goodsNo);

            return ds.Tables[0];
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlValue(string value)
        {
            // Null passes through unchanged, and every single quote becomes two.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 获取期货或补货明细
        /// </summary>
        /// <param name="type"></param>
        /// <param name="goods_No"></param>
        /// <returns></returns>
        private DataSet GetOrderDetail(string type, string goods_No)
        {
            // The type argument only ever comes from the two literals in GetSecondDetail, so only
            // goods_No is caller-supplied text.
            sb = new StringBuilder();
            sb.AppendLine("SELECT  g.size_Class AS Size_Class, a.OrderID AS N'订单号', a.Order_Date AS N'单据日期', a.Customer_ID AS N'店铺编号', ct.Abbrev AS N'店铺简称',b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            // The size columns and their row total come from SizeField with an empty prefix, so
            // SQL Server resolves the column names against the joined tables.
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "") + " AS N'合计'");
            sb.AppendLine("FROM Orders a");
            sb.AppendLine("INNER JOIN OrderGoods b ON a.OrderID = b.OrderID");
            sb.AppendLine("INNER JOIN OrderDetail c ON b.OrderGoodsID = c.OrderGoodsID");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Customer ct ON a.Customer_ID = ct.Customer_ID");
            sb.AppendLine("LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            // Posted = 1 limits rows to posted bills. The unqualified Posted and Type columns are
            // resolved by SQL Server from whichever joined table has them.
            sb.AppendLine(string.Format("WHERE Posted = 1 AND Type = '{0}' AND b.Goods_No = '{1}'", type, goods_No));

            DataSet dataRead = da.ExecuteQueryDataSet(sb.ToString());

            return dataRead;
        }

        /// <summary>
        /// 获取采购明细
        /// </summary>
        /// <param name="goods_No"></param>
        /// <returns></returns>
        private DataSet GetPurchaseDetail(string goods_No)
        {
            sb = new StringBuilder();
            sb.AppendLine("SELECT  g.size_Class AS Size_Class, a.Purchase_ID AS N'采购单号', a.Purch_Date AS N'单据日期', a.Supply_No AS N'店铺编号', s.Supply_Abv AS N'店铺简称',b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "") + " AS N'合计'");
            sb.AppendLine("FROM Purchase a");
            sb.AppendLine("INNER JOIN PurchaseGoods b ON a.Purchase_ID = b.Purchase_ID");
            sb.AppendLine("INNER JOIN PurchaseDetail c ON b.PurchaseGoodsID = c.PurchaseGoodsID");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Supply s ON a.Supply_No = s.Supply_No");
            sb.AppendLine("LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            // Like the order detail, this lists purchase lines one per order, goods and color row,
            // with no supplier or warehouse filter.
            sb.AppendLine(string.Format("WHERE Posted = 1 AND b.Goods_No = '{0}'", goods_No));

            DataSet dataRead = da.ExecuteQueryDataSet(sb.ToString());

            return dataRead;
        }

        /// <summary>
        /// 获取厂家来货/采购退货明细
        /// </summary>
        /// <param name="goods_No"></param>
        /// <returns></returns>
        private DataSet GetWareReceiptDetail(string goods_No)
        {
            sb = new StringBuilder();
            // The detail is built in a temp table in three statements: receipt lines go in with
            // SELECT INTO, purchase return lines are appended, and then the names are joined on.
            string tmp = Generic.GetTmpTableName();

            sb.Length = 0;
            // SELECT INTO fixes the temp table's columns from this list, in the order BillType,
            // Bill_No, Receipt_Date, Supply_No, Warehouse_No, Goods_No, ColorID, Long, then the
            // sizes. The INSERT below must produce the same columns in the same order.
            sb.AppendLine("SELECT  '厂家来货' AS N'BillType', a.PureceiptID AS N'Bill_No', a.Receipt_Date, a.Supply_No, a.Warehouse_No,b.Goods_No, c.ColorID,c.Long");
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "c.", ""));
            sb.AppendLine(" INTO " + tmp);
            sb.AppendLine("FROM Pureceipt a");
            sb.AppendLine("INNER JOIN PureceiptGoods b ON a.PureceiptID = b.PureceiptID");
            sb.AppendLine("INNER JOIN PureceiptDetail c ON b.PureceiptGoodsID = c.PureceiptGoodsID");
            // Type = 1 selects the receipt bills from Pureceipt. The same table holds Type = 3
            // rows, which GetDeliveryWareReturnDetail and GetWareReturn read.
            sb.AppendLine(string.Format("WHERE Posted = 1 AND Type = 1 AND b.Goods_No = '{0}'", goods_No));

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // The INSERT has no column list, so its select is matched to the temp table purely by
            // position.
            sb.AppendLine("INSERT INTO " + tmp);
            sb.AppendLine(" SELECT  '采购退货' AS N'BillType', a.PuReturnID AS N'Bill_No', a.Receipt_Date, a.Supply_No, a.Warehouse_No,b.Goods_No, c.ColorID,c.Long");
            // Return lines use the "-c." prefix where receipt lines use "c.", so the two bill
            // kinds feed the same size columns from different expressions.
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "-c.", ""));
            sb.AppendLine("FROM PuReturn a");
            sb.AppendLine("INNER JOIN PuReturnGoods b ON a.PuReturnID = b.PuReturnID");
            sb.AppendLine("INNER JOIN PuReturnDetail c ON b.PuReturnGoodsID = c.PuReturnGoodsID");
            sb.AppendLine(string.Format("WHERE Posted = 1 AND b.Goods_No = '{0}'", goods_No));

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // The final select works only on the temp table's columns, so the size fields use the
            // "a." prefix. Names come from left joins, so a code with no match keeps its row with
            // a null name.
            sb.AppendLine("SELECT  g.size_Class AS Size_Class,a.BillType  AS N'单据类型', a.Bill_No AS N'单号', a.Receipt_Date AS N'单据日期', a.Supply_No AS N'供应商编号', s.Supply_Abv AS N'供应商简称', a.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库名称',a.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', a.ColorID AS N'颜色编号', e.Color AS N'颜色说明',a.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "a.", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "a.") + " AS N'合计'");
            sb.AppendFormat("FROM {0} a \n", tmp);
            sb.AppendLine("LEFT JOIN Goods g ON a.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Supply s ON a.Supply_No = s.Supply_No");
            sb.AppendLine("LEFT JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN DictColor e On a.ColorID = e.ColorID");

            DataSet dataRead = da.ExecuteQueryDataSet(sb.ToString());
            // The temp table is dropped only after its rows are read into the DataSet.
            da.ExecuteNonQuery(string.Format(" EXEC p_DropTable {0} ", tmp));

            return dataRead;
        }

        /// <summary>
        /// 获取回货延期明细
        /// </summary>
        /// <param name="goods_No"></param>
        /// <returns></returns>
        private DataSet GetWareReceiptRateDetail(string goods_No)
        {
            sb = new StringBuilder();
            // Three UNION ALL branches (purchase plans, receipts, purchase returns) must list
            // matching columns in the same order. Result column names come from the first branch
            // only, so the planned-date label also heads the receipt and return dates.
            sb.AppendLine("SELECT  g.size_Class AS Size_Class, N'采购单' AS '性质',a.Supply_No AS N'发生方编号', s.Supply_Abv AS N'发生方名称',b.Deliver_Date As N'计划回货日期',b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "") + " AS N'合计'");
            // Amount is the row's size total times the price. For example, a total of 5 at price
            // 80 gives 400.
            sb.AppendLine(string.Format(", Price AS N'采购价', {0} * Price AS N'采购金额'", SizeField.GetSizeAddField(intSizeCount, "")));
            sb.AppendLine("FROM Purchase a");
            sb.AppendLine("INNER JOIN PurchaseGoods b ON a.Purchase_ID = b.Purchase_ID");
            sb.AppendLine("INNER JOIN PurchaseDetail c ON b.PurchaseGoodsID = c.PurchaseGoodsID");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Supply s ON a.Supply_No = s.Supply_No");
            sb.AppendLine("LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(string.Format("WHERE Posted = 1 AND b.Goods_No = '{0}'", goods_No));
            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT  g.size_Class AS Size_Class, N'厂家来货' AS '性质',a.Warehouse_No AS N'发生方编号', w.Warehouse_Na AS N'发生方名称', Receipt_Date AS N'回货日期',b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "") + " AS N'合计'");
            // Receipt and return branches price lines with b.UnitPrice, where the purchase branch
            // uses Price.
            sb.AppendLine(string.Format(", b.UnitPrice AS N'采购价', {0} * b.UnitPrice AS N'采购金额'", SizeField.GetSizeAddField(intSizeCount, "")));
            sb.AppendLine("FROM Pureceipt a");
            sb.AppendLine("INNER JOIN PureceiptGoods b ON a.PureceiptID = b.PureceiptID");
            sb.AppendLine("INNER JOIN PureceiptDetail c ON b.PureceiptGoodsID = c.PureceiptGoodsID");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(string.Format("WHERE Posted = 1 AND Type = 1  AND b.Goods_No = '{0}'", goods_No));
            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT  g.size_Class AS Size_Class, N'采购退货' AS '性质',a.Warehouse_No AS N'发生方编号', w.Warehouse_Na AS N'发生方名称', Receipt_Date AS N'回货日期',b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            // The return branch passes "-c." both to the size list and to the total used in the
            // amount, so its quantity and amount columns come from the same expression.
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "-c.", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "-c.") + " AS N'合计'");
            sb.AppendLine(string.Format(", b.UnitPrice AS N'采购价', {0} * b.UnitPrice AS N'采购金额'", SizeField.GetSizeAddField(intSizeCount, "-c.")));
            sb.AppendLine("FROM PuReturn a");
            sb.AppendLine("INNER JOIN PuReturnGoods b ON a.PuReturnID = b.PuReturnID");
            sb.AppendLine("INNER JOIN PuReturnDetail c ON b.PuReturnGoodsID = c.PuReturnGoodsID");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(string.Format("WHERE Posted = 1  AND b.Goods_No = '{0}'", goods_No));

            DataSet dataRead = da.ExecuteQueryDataSet(sb.ToString());

            return dataRead;
        }

        /// <summary>
        /// 获取出货明细
        /// </summary>
        /// <param name="goods_No"></param>
        /// <returns></returns>
        private DataSet GetDeliveryDetail(string goods_No)
        {
            sb = new StringBuilder();
            // Type 1 and Type 2 delivery bills are both listed, which matches the bills
            // GetDelivery totals.
            sb.AppendLine("SELECT  g.size_Class AS Size_Class, a.DeliveryID AS N'出货单号', a.Delivery_Date AS N'单据日期', a.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库名称', a.Customer_ID AS N'店铺编号', ct.Abbrev AS N'店铺简称',b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "") + " AS N'合计'");
            sb.AppendLine("FROM Delivery a");
            sb.AppendLine("INNER JOIN DeliveryGoods b ON a.DeliveryID = b.DeliveryID");
            sb.AppendLine("INNER JOIN DeliveryDetail c ON b.DeliveryGoodsID = c.DeliveryGoodsID");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Customer ct ON a.Customer_ID = ct.Customer_ID");
            sb.AppendLine("LEFT JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(string.Format("WHERE Posted = 1 AND (Type = 1 OR Type = 2) AND b.Goods_No = '{0}'", goods_No));

            DataSet dataRead = da.ExecuteQueryDataSet(sb.ToString());

            return dataRead;
        }

        /// <summary>
        /// 获取零售明细
        /// </summary>
        /// <param name="goods_No"></param>
        /// <returns></returns>
        private DataSet GetCheckDetail(string goods_No)
        {
            sb = new StringBuilder();
            sb.AppendLine("SELECT  g.size_Class AS Size_Class, a.CheckID AS N'核销单号', a.CheckDate AS N'单据日期', a.Customer_ID AS N'店铺编号', ct.Abbrev AS N'店铺简称',b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "") + " AS N'合计'");
            // Lines from [Check] and [Checkl] are stacked with UNION ALL. Both branches share one
            // column list, so a maintainer changing one must change the other.
            sb.AppendLine("FROM [Check] a");
            sb.AppendLine("INNER JOIN CheckGoods b ON a.CheckID = b.CheckID");
            sb.AppendLine("INNER JOIN CheckDetail c ON b.CheckGoodsID = c.CheckGoodsID");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Customer ct ON a.Customer_ID = ct.Customer_ID");
            sb.AppendLine("LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(string.Format("WHERE Posted = 1 AND b.Goods_No = '{0}'", goods_No));
            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT  g.size_Class AS Size_Class, a.CheckID AS N'核销单号', a.CheckDate AS N'单据日期', a.Customer_ID AS N'店铺编号', ct.Abbrev AS N'店铺简称',b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "") + " AS N'合计'");
            sb.AppendLine("FROM [Checkl] a");
            sb.AppendLine("INNER JOIN ChecklGoods b ON a.CheckID = b.CheckID");
            sb.AppendLine("INNER JOIN ChecklDetail c ON b.CheckGoodsID = c.CheckGoodsID");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Customer ct ON a.Customer_ID = ct.Customer_ID");
            sb.AppendLine("LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(string.Format("WHERE Posted = 1 AND b.Goods_No = '{0}'", goods_No));

            DataSet dataRead = da.ExecuteQueryDataSet(sb.ToString());

            return dataRead;
        }

        /// <summary>
        /// 获取仓库库存明细
        /// </summary>
        /// <param name="goods_No"></param>
        /// <returns></returns>
        private DataSet GetWareStockDetail(string goods_No)
        {
            // Stock is recalculated as of today for all filtered goods and warehouses, and only
            // afterwards narrowed to the one goods number by the WHERE clause below.
            StockHelper sc = new StockHelper(da);
            string stockTmpTable = Generic.GetTmpTableName();
            // stockTmpTable is passed by ref, so the select reads whatever name the helper leaves
            // in the variable.
            sc.ReCalcStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", DateTime.Today, ref stockTmpTable);

            sb = new StringBuilder();
            sb.AppendLine("SELECT  g.size_Class AS Size_Class,a.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库名称',a.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', A.ColorID AS N'颜色编号', e.Color AS N'颜色说明',A.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "") + " AS N'合计'");
            sb.AppendLine("FROM " + stockTmpTable + " a");
            sb.AppendLine("LEFT JOIN Goods g ON a.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN DictColor e On A.ColorID = e.ColorID");
            sb.AppendLine(string.Format("WHERE a.Goods_No = '{0}'", goods_No));
            DataSet dataReturn = da.ExecuteQueryDataSet(sb.ToString());
            // The recalculated stock table is dropped once the detail rows are read.
            da.ExecuteNonQuery(string.Format(" EXEC p_DropTable {0} ", stockTmpTable));

            return dataReturn;
        }

        /// <summary>
        /// 获取店铺库存明细
        /// </summary>
        /// <param name="goods_No"></param>
        /// <returns></returns>
        private DataSet GetCustomerStockDetail(string goods_No)
        {
            StockHelper sc = new StockHelper(da);
            string stockTmpTable = Generic.GetTmpTableName();
            // The same recalculation is done per customer, limited by the customer filter, and
            // then narrowed to one goods number below.
            sc.ReCalcStockByCustomer(tbGoodsFilter, "ID", tbCustomerFilter, "ID", DateTime.Today, ref stockTmpTable);

            sb = new StringBuilder();
            sb.AppendLine("SELECT  g.size_Class AS Size_Class,a.Customer_ID AS N'店铺编号', ct.Abbrev AS N'店铺简称',a.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', A.ColorID AS N'颜色编号', e.Color AS N'颜色说明',A.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "") + " AS N'合计'");
            sb.AppendLine("FROM " + stockTmpTable + " a");
            sb.AppendLine("LEFT JOIN Goods g ON a.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Customer ct ON a.Customer_ID = ct.Customer_ID");
            sb.AppendLine("LEFT JOIN DictColor e On A.ColorID = e.ColorID");
            sb.AppendLine(string.Format("WHERE a.Goods_No = '{0}'", goods_No));
            DataSet dataReturn = da.ExecuteQueryDataSet(sb.ToString());
            da.ExecuteNonQuery(string.Format(" EXEC p_DropTable {0} ", stockTmpTable));

            return dataReturn;
        }

        /// <summary>
        /// 获取出货/退货明细
        /// </summary>
        /// <param name="goods_No"></param>
        /// <returns></returns>
        private DataSet GetDeliveryWareReturnDetail(string goods_No)
        {
            sb = new StringBuilder();
            // The first branch lists Type 1 deliveries, and the second lists Type 3 Pureceipt
            // bills with ReturnType '批发'. Column names come from the first branch.
            sb.AppendLine("SELECT  g.size_Class AS Size_Class, N'出货' AS N'性质', a.DeliveryID AS N'批发单号', a.Delivery_Date AS N'单据日期', a.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库名称', a.Customer_ID AS N'店铺编号', ct.Abbrev AS N'店铺简称',b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "") + " AS N'合计'");
            sb.AppendLine("FROM Delivery a");
            sb.AppendLine("INNER JOIN DeliveryGoods b ON a.DeliveryID = b.DeliveryID");
            sb.AppendLine("INNER JOIN DeliveryDetail c ON b.DeliveryGoodsID = c.DeliveryGoodsID");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Customer ct ON a.Customer_ID = ct.Customer_ID");
            sb.AppendLine("LEFT JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(string.Format("WHERE Posted = 1 AND Type = 1 AND b.Goods_No = '{0}'", goods_No));
            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT  g.size_Class AS Size_Class, N'收店铺退货' AS N'性质', a.PureceiptID AS N'批发单号', a.Receipt_Date AS N'单据日期', a.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库名称', a.Customer_ID AS N'店铺编号', ct.Abbrev AS N'店铺简称',b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            // The return branch uses the bare "-" prefix for sizes and total, where the delivery
            // branch uses an empty prefix.
            sb.AppendLine(", " + SizeField.GetSizeField(intSizeCount, "-", ""));
            sb.AppendLine(", " + SizeField.GetSizeAddField(intSizeCount, "-") + " AS N'合计'");
            sb.AppendLine("FROM Pureceipt a");
            sb.AppendLine("INNER JOIN PureceiptGoods b ON a.PureceiptID = b.PureceiptID");
            sb.AppendLine("INNER JOIN PureceiptDetail c ON b.PureceiptGoodsID = c.PureceiptGoodsID");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Customer ct ON a.Customer_ID = ct.Customer_ID");
            sb.AppendLine("LEFT JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(string.Format("WHERE Posted = 1 AND Type = 3   AND ReturnType = '批发' AND b.Goods_No = '{0}'", goods_No));

            DataSet dataRead = da.ExecuteQueryDataSet(sb.ToString());

            return dataRead;
        }

        /// <summary>
        /// 仓库库存统计
        /// </summary>
        private void GetWarehouseStock()
        {
            // Two names are used here: one for the per-goods summary this method writes, and one
            // for the recalculated stock table the helper fills.
            _TmpWarehouseStock = Generic.GetTmpTableName();

            StockHelper sc = new StockHelper(da);
            string stockTmpTable = Generic.GetTmpTableName();
            // The recalculation is limited by the goods and warehouse filters and dated today, so
            // the summary reflects current stock only.
            sc.ReCalcStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", DateTime.Today, ref stockTmpTable);

            sb.Length = 0;
            sb.AppendLine("SELECT  a.Goods_No");
            // Qty is the SizeField sum over all size columns. Amount adds the row size total times
            // UnitPrice, so a row totalling 5 at 100 adds 500.
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "") + " AS Qty");
            sb.AppendLine(string.Format(", SUM({0} * UnitPrice) AS Amount", SizeField.GetSizeAddField(intSizeCount, "")));
            sb.AppendLine(string.Format("INTO {0}", _TmpWarehouseStock));
            sb.AppendLine("FROM " + stockTmpTable + " a");
            // The goods filter join and the warehouse EXISTS test narrow the helper's output again
            // before grouping to one row per Goods_No.
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Goods_NO = c.ID", tbGoodsFilter));
            sb.AppendLine("LEFT JOIN Goods g ON a.Goods_No = g.Goods_No");
            sb.AppendFormat(" WHERE Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendLine("GROUP BY a.Goods_No");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 店铺库存统计
        /// </summary>
        private void GetCustomerStock()
        {
            // Same as the warehouse summary but by customer. Its rows feed the store stock column,
            // and the two are added into the stock total.
            _TmpCustomerStock = Generic.GetTmpTableName();

            StockHelper sc = new StockHelper(da);
            string stockTmpTable = Generic.GetTmpTableName();
            sc.ReCalcStockByCustomer(tbGoodsFilter, "ID", tbCustomerFilter, "ID", DateTime.Today, ref stockTmpTable);

            sb.Length = 0;
            sb.AppendLine("SELECT  a.Goods_No");
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "") + " AS Qty");
            sb.AppendLine(string.Format(", SUM({0} * UnitPrice) AS Amount", SizeField.GetSizeAddField(intSizeCount, "")));
            sb.AppendLine(string.Format("INTO {0}", _TmpCustomerStock));
            sb.AppendLine("FROM " + stockTmpTable + " a");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Goods_NO = c.ID", tbGoodsFilter));
            sb.AppendLine("LEFT JOIN Goods g ON a.Goods_No = g.Goods_No");
            sb.AppendFormat(" WHERE Exists (select 1 from {0} where ID=a.Customer_Id) \n", tbCustomerFilter);
            sb.AppendLine("GROUP BY a.Goods_No");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 首次入库日期
        /// </summary>
        private void GetInStockDate()
        {
            // The earliest Receipt_Date over posted Type 1 receipts in filtered warehouses becomes
            // InStockDate. GetResultData derives the days-in-stock column from it with DateDiff
            // against GetDate.
            _TmpInStockDate = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  b.Goods_No, Min(Receipt_Date) AS InStockDate");
            sb.AppendLine(string.Format("INTO {0}", _TmpInStockDate));
            sb.AppendLine("FROM Pureceipt a");
            sb.AppendLine("INNER JOIN PureceiptGoods b ON a.PureceiptID = b.PureceiptID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_NO = c.ID", tbGoodsFilter));
            sb.AppendLine("WHERE Posted = 1 AND Type = 1");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendLine("GROUP BY Goods_No");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 期货、补货订单统计
        /// </summary>
        private void GetOrder()
        {
            // Grouped by Goods_No and Type, so each goods has at most two rows, one per order
            // type. GetResultData joins this table twice with the Type test in the ON clause.
            _TmpOrder = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  b.Goods_No, SUM(Quantity) AS Qty, SUM(Quantity * UnitPrice) AS Amount, Type");
            sb.AppendLine(string.Format("INTO {0}", _TmpOrder));
            sb.AppendLine("FROM Orders a");
            sb.AppendLine("INNER JOIN OrderGoods b ON a.OrderID = b.OrderID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_No = c.ID", tbGoodsFilter));
            sb.AppendLine("WHERE Posted = 1 AND (Type = '期货' OR Type = '补货')");
            // Orders are limited by customer only, with no warehouse or supplier test.
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Customer_Id) \n", tbCustomerFilter);
            sb.AppendLine("GROUP BY Goods_No, Type");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 采购统计
        /// </summary>
        private void GetPurchase()
        {
            // Purchase amounts use the Price column, and only posted purchases from filtered
            // suppliers count.
            _TmpPurchase = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  b.Goods_No, SUM(Quantity) AS Qty, SUM(Quantity * Price) AS Amount");
            sb.AppendLine(string.Format("INTO {0}", _TmpPurchase));
            sb.AppendLine("FROM Purchase a");
            sb.AppendLine("INNER JOIN PurchaseGoods b ON a.Purchase_ID = b.Purchase_ID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_No = c.ID", tbGoodsFilter));
            sb.AppendLine("WHERE Posted = 1");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Supply_no) \n", tbSupplyFilter);
            sb.AppendLine("GROUP BY Goods_No");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 采购退货统计
        /// </summary>
        private void GetPuReturn()
        {
            // Purchase returns must pass both the supplier and the warehouse filter. GetResultData
            // subtracts these totals from receipts to get net returned goods.
            _TmpPuReturn = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  b.Goods_No, SUM(Quantity) AS Qty, SUM(Quantity * UnitPrice) AS Amount");
            sb.AppendLine(string.Format("INTO {0}", _TmpPuReturn));
            sb.AppendLine("FROM PuReturn a");
            sb.AppendLine("INNER JOIN PuReturnGoods b ON a.PuReturnID = b.PuReturnID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_No = c.ID", tbGoodsFilter));
            sb.AppendLine("WHERE Posted = 1");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Supply_no) \n", tbSupplyFilter);
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendLine("GROUP BY Goods_No");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 首单采购统计
        /// </summary>
        private void GetFirstPurchase()
        {
            // Counts only the lines of each goods' first purchase, taken as the smallest
            // Purchase_ID among its posted purchases from filtered suppliers.
            _TmpFirstPurchase = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  b.Goods_No, SUM(Quantity) AS Qty, SUM(Quantity * Price) AS Amount");
            sb.AppendLine(string.Format("INTO {0}", _TmpFirstPurchase));
            sb.AppendLine("FROM Purchase a");
            sb.AppendLine("INNER JOIN PurchaseGoods b ON a.Purchase_ID = b.Purchase_ID");
            // The derived table keeps one Purchase_ID per goods. For example, if goods X is on
            // purchases P002 and P005, MIN picks P002 and only P002's X lines are summed.
            sb.AppendLine("INNER JOIN (");
            sb.AppendLine("     Select Goods_No, MIN(c.Purchase_ID) as Purchase_ID ");
            sb.AppendLine("     From Purchase c INNER Join PurchaseGoods d on c.Purchase_ID = d.Purchase_ID ");
            sb.AppendLine("     Where Posted = 1");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=c.Supply_no) \n", tbSupplyFilter);
            sb.AppendLine("     Group By d.Goods_No");
            // The join needs both Purchase_ID and Goods_No. Other goods on that same first
            // purchase whose own first purchase is a different ID are therefore not counted.
            sb.AppendLine("    ) d ON a.Purchase_ID = d.Purchase_ID AND b.Goods_No = d.Goods_No");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_No = c.ID", tbGoodsFilter));
            sb.AppendLine("WHERE Posted = 1");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Supply_no) \n", tbSupplyFilter);
            sb.AppendLine("GROUP BY b.Goods_No");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 厂家来货统计
        /// </summary>
        private void GetWareReceipt()
        {
            // Supplier receipts are posted Pureceipt bills of Type 1, limited by supplier and
            // warehouse. These totals are the base for the net return rate and the ship and
            // sell-through rates.
            _TmpWareReceipt = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  b.Goods_No, SUM(Quantity) AS Qty, SUM(Quantity * UnitPrice) AS Amount");
            sb.AppendLine(string.Format("INTO {0}", _TmpWareReceipt));
            sb.AppendLine("FROM Pureceipt a");
            sb.AppendLine("INNER JOIN PureceiptGoods b ON a.PureceiptID = b.PureceiptID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_No = c.ID", tbGoodsFilter));
            sb.AppendLine("WHERE Posted = 1 AND Type = 1");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Supply_no) \n", tbSupplyFilter);
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendLine("GROUP BY Goods_No");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 出货统计
        /// </summary>
        private void GetDelivery()
        {
            // Grouped by Goods_No, mode and Type, so a goods can have several rows here.
            // GetResultData re-aggregates it in subqueries before joining.
            _TmpDelivery = Generic.GetTmpTableName();

            sb.Length = 0;
            // Type 1 and Type 2 bills are both kept. The sales columns later take only Type 1,
            // while the shipped totals and order-mode totals take both.
            sb.AppendLine("SELECT  b.Goods_No, SUM(Quantity) AS Qty, SUM(Quantity * UnitPrice) AS Amount, mode,Type");
            sb.AppendLine(string.Format("INTO {0}", _TmpDelivery));
            sb.AppendLine("FROM Delivery a");
            sb.AppendLine("INNER JOIN DeliveryGoods b ON a.DeliveryID = b.DeliveryID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_No = c.ID", tbGoodsFilter));
            sb.AppendLine("WHERE Posted = 1 AND (Type = 1 OR Type = 2)");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendLine("GROUP BY Goods_No,mode,Type");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 零售统计
        /// </summary>
        private void GetCheck()
        {
            _TmpCheck = Generic.GetTmpTableName();

            sb.Length = 0;
            // Amount prices lines at DiscountPrice and RetailAmount at UnitPrice, so their ratio
            // gives the average discount. IsCheck marks which source table each row came from.
            sb.AppendLine("SELECT  b.Goods_No, SUM(Quantity) AS Qty, SUM(Quantity * DiscountPrice) AS Amount, SUM(Quantity * UnitPrice) AS RetailAmount, CAST(1 AS BIT) AS IsCheck");
            sb.AppendLine(string.Format("INTO {0}", _TmpCheck));
            sb.AppendLine("FROM [Check] a");
            sb.AppendLine("INNER JOIN CheckGoods b ON a.CheckID = b.CheckID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_No = c.ID", tbGoodsFilter));
            sb.AppendLine("WHERE Posted = 1");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendLine("GROUP BY Goods_No");
            // Each branch yields one row per Goods_No and the IsCheck values differ, so UNION
            // removes no rows. Goods sold in both tables get two rows, one per flag.
            sb.AppendLine("UNION");
            sb.AppendLine("SELECT  b.Goods_No, SUM(Quantity) AS Qty, SUM(Quantity * DiscountPrice) AS Amount, SUM(Quantity * UnitPrice) AS RetailAmount, CAST(0 AS BIT) AS IsCheck");
            sb.AppendLine("FROM [Checkl] a");
            sb.AppendLine("INNER JOIN ChecklGoods b ON a.CheckID = b.CheckID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_No = c.ID", tbGoodsFilter));
            sb.AppendLine("WHERE Posted = 1");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendLine("GROUP BY Goods_No");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 收店铺批发退货统计
        /// </summary>
        private void GetWareReturn()
        {
            // Counts posted Type 3 Pureceipt bills with ReturnType '批发', limited by warehouse and
            // customer. GetResultData subtracts them from Type 1 deliveries.
            _TmpWareReturn = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  b.Goods_No, SUM(Quantity) AS Qty, SUM(Quantity * UnitPrice) AS Amount");
            sb.AppendLine(string.Format("INTO {0}", _TmpWareReturn));
            sb.AppendLine("FROM Pureceipt a");
            sb.AppendLine("INNER JOIN PureceiptGoods b ON a.PureceiptID = b.PureceiptID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_No = c.ID", tbGoodsFilter));
            // Type = 3 with ReturnType '批发' selects the bills that GetDeliveryWareReturnDetail
            // lists with negative sizes.
            sb.AppendLine("WHERE Posted = 1 AND Type = 3 AND ReturnType = '批发'");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendLine("GROUP BY Goods_No");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 汇总货号列表
        /// </summary>
        private void GetGoodsNoColorList()
        {
            // Builds the row base of the report as the distinct Goods_No values from ten aggregate
            // tables, with UNION removing duplicates. The wholesale return totals are not among
            // them, so they only show for goods found in another table.
            _TmpGoodsList = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(string.Format("SELECT Goods_No INTO {1} FROM {0}", _TmpWarehouseStock, _TmpGoodsList));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Goods_No FROM {0}", _TmpCheck));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Goods_No FROM {0}", _TmpCustomerStock));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Goods_No FROM {0}", _TmpDelivery));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Goods_No FROM {0}", _TmpFirstPurchase));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Goods_No FROM {0}", _TmpWareReceipt));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Goods_No FROM {0}", _TmpInStockDate));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Goods_No FROM {0}", _TmpOrder));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Goods_No FROM {0}", _TmpPurchase));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Goods_No FROM {0}", _TmpPuReturn));

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Joins every aggregate onto the goods list into one temp table, then pages it back. Each
        /// joined table or subquery is grouped to at most one row per Goods_No, so each goods keeps
        /// a single row.
        /// </summary>
        private DataSet GetResultData()
        {
            string tmp = Generic.GetTmpTableName();

            // Extra output columns from the OutItem condition go right after the fixed goods
            // columns, with a leading comma added only when there is text.
            string outItemSql = string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : ", " + outItemHelper.OutItem;
            string outItemGroup = string.IsNullOrEmpty(outItemHelper.GroupItem) ? "" : ", " + outItemHelper.GroupItem.Replace("GROUP BY", "");

            sb.Length = 0;
            // Aliases use a group$column pattern, with the text before $ repeated across related
            // columns. A maintainer adding columns should keep that pattern.
            sb.AppendLine("Select a.Goods_No AS 货号, g.Goods_Name AS 货品名称, g.UnitPrice AS 吊牌价" + outItemSql);
            sb.AppendLine(", b.InStockDate AS 入库日期, DateDiff(d, b.InStockDate, GetDate()) AS 入库天数");
            sb.AppendLine(",c.Qty AS 期货$数量, c.Amount AS 期货$金额, d.Qty AS 补货$数量, d.Amount AS 补货$金额");
            sb.AppendLine(",e.Qty AS 采购$数量, e.Amount AS 采购$金额, f.Qty AS 首单采购$数量, f.Amount AS 首单采购$金额");
            // Net returned goods are receipts minus purchase returns, with null treated as 0. The
            // rate divides by purchased quantity: receipts 120, returns 20 and purchases 200 give
            // 1.0*100/200 = 0.50.
            sb.AppendLine(",ISNULL(h.Qty,0)-ISNULL(r.Qty,0) AS 净回货$数量, ISNULL(h.Amount,0)-ISNULL(r.Amount,0) AS 净回货$金额, "
                + "(CASE WHEN e.Qty = 0 THEN 0 ELSE CAST((1.0 * (ISNULL(h.Qty,0)-ISNULL(r.Qty,0)))/e.Qty AS decimal(9,2)) END) AS 净回货$净回货率");
            // Multiplying by 1.0 forces decimal rather than integer division, and the CASE test
            // avoids division by zero. When h.Qty is null the ELSE branch divides by null and the
            // rate is null rather than 0.
            sb.AppendLine(",i.Qty AS 发货$数量, i.Amount AS 发货$金额, "
                + "(CASE WHEN h.Qty = 0 THEN 0 ELSE CAST((1.0 * i.Qty)/h.Qty AS decimal(9,2)) END) AS 发货$发货率");
            // The execution rate divides deliveries with mode '期货' by '期货' order quantity, and the
            // fill rate divides '补货' deliveries by '补货' orders. For example, 30 shipped against 40
            // ordered gives 0.75.
            sb.AppendLine(",(CASE WHEN c.Qty = 0 THEN 0 ELSE CAST((1.0 * k.Qty)/c.Qty AS decimal(9,2)) END) AS 发货$期货执行率,"
                + "(CASE WHEN d.Qty = 0 THEN 0 ELSE CAST((1.0 * l.Qty)/d.Qty AS decimal(9,2)) END) AS 发货$补货满足率");
            // j combines both retail sources. The average discount is the discount-price amount
            // over the UnitPrice amount, so 600 over 800 gives 0.75.
            sb.AppendLine(",j.Qty AS 零售$数量, j.Amount AS 零售$金额, "
                + "(CASE WHEN j.RetailAmount = 0 THEN 0 ELSE CAST((1.0 * j.Amount)/j.RetailAmount AS decimal(9,2)) END) AS 零售$平均折扣");
            // Warehouse and store stock are added with null treated as 0, so a goods with stock in
            // only one place still gets a total.
            sb.AppendLine(",m.Qty AS 库存$仓库, n.Qty AS 库存$店铺, ISNULL(m.Qty,0) + ISNULL(n.Qty,0) AS 库存$合计, ISNULL(m.Amount,0) + ISNULL(n.Amount,0) AS 库存$金额");
            // Wholesale sales are Type 1 deliveries minus wholesale returns, both with null
            // treated as 0.
            sb.AppendLine(",ISNULL(o.Qty,0) - ISNULL(p.Qty,0) AS 销售$批发数, ISNULL(o.Amount,0) - ISNULL(p.Amount,0) AS 销售$批发额 ");
            // The wholesale discount divides net wholesale amount by net quantity times the goods
            // list price. Net 10 units for 700 at list price 100 gives 700/1000 = 0.70, and a zero
            // denominator gives 0.
            sb.AppendLine(",(CASE WHEN (ISNULL(o.Qty,0) - ISNULL(p.Qty,0)) * g.UnitPrice = 0 THEN 0"
                + " ELSE CAST((1.0 * (ISNULL(o.Amount,0) - ISNULL(p.Amount,0)))/((ISNULL(o.Qty,0) - ISNULL(p.Qty,0)) * g.UnitPrice) AS decimal(9,2)) END) AS 销售$批发折扣");
            // q keeps only IsCheck = 1 rows, from [Check]. The retail count and amount here can
            // therefore be lower than the retail group's j figures.
            sb.AppendLine(",q.Qty AS 销售$零售数, q.Amount AS 销售$零售额");
            // The sales total adds net wholesale to j's retail figures from both sources.
            sb.AppendLine(",ISNULL(o.Qty,0) - ISNULL(p.Qty,0) + ISNULL(j.Qty,0) AS 销售$合计数, ISNULL(o.Amount,0) - ISNULL(p.Amount,0) + ISNULL(j.Amount,0) AS 销售$销售额");
            // This discount uses q only, from [Check] rows, unlike the retail average discount,
            // which uses j.
            sb.AppendLine(",(CASE WHEN ISNULL(q.RetailAmount,0) = 0 THEN 0 ELSE CAST((1.0 * q.Amount)/q.RetailAmount AS decimal(9,2)) END) AS 销售$平均折扣");
            // The combined discount divides total sales amount by total sales quantity times list
            // price, and yields 0 when that product is 0.
            sb.AppendLine(",(CASE WHEN (ISNULL(o.Qty,0) - ISNULL(p.Qty,0) + ISNULL(j.Qty,0)) * g.UnitPrice = 0 THEN 0 ELSE "
                + "CAST((1.0 * (ISNULL(o.Amount,0) - ISNULL(p.Amount,0) + ISNULL(j.Amount,0)))/((ISNULL(o.Qty,0) - ISNULL(p.Qty,0) + ISNULL(j.Qty,0)) * g.UnitPrice) AS decimal(9,2)) END) AS 销售$综合折扣");
            // Sell-through divides total sales quantity by received quantity. For example, 90 sold
            // of 120 received gives 0.75, and no receipts give 0.
            sb.AppendLine(",(CASE WHEN ISNULL(h.Qty,0) = 0 THEN 0 "
                + "ELSE CAST((1.0 * (ISNULL(o.Qty,0) - ISNULL(p.Qty,0) + ISNULL(j.Qty,0))) /h.Qty AS decimal(9,2)) END) AS 销售$售馨率");
            sb.AppendLine(" INTO " + tmp);
            // The goods list is the row base, and every other source is left-joined, so goods
            // missing from a source show nulls in its columns.
            sb.AppendLine(" FROM " + _TmpGoodsList + " a");
            sb.AppendLine(string.Format("LEFT JOIN {0} b ON a.Goods_No = b.Goods_No", _TmpInStockDate));
            // Filtering Type in the ON clause rather than in WHERE keeps goods that have no order
            // of that type, with c or d columns null.
            sb.AppendLine(string.Format("LEFT JOIN {0} c ON c.Type = '期货' AND a.Goods_No = c.Goods_No", _TmpOrder));
            sb.AppendLine(string.Format("LEFT JOIN {0} d ON d.Type = '补货' AND a.Goods_No = d.Goods_No", _TmpOrder));
            sb.AppendLine(string.Format("LEFT JOIN {0} e ON a.Goods_No = e.Goods_No", _TmpPurchase));
            sb.AppendLine(string.Format("LEFT JOIN {0} f ON a.Goods_No = f.Goods_No", _TmpFirstPurchase));
            sb.AppendLine(string.Format("LEFT JOIN {0} h ON a.Goods_No = h.Goods_No", _TmpWareReceipt));
            sb.AppendLine(string.Format("LEFT JOIN {0} r ON a.Goods_No = r.Goods_No", _TmpPuReturn));
            // The delivery, retail and order-mode sources are re-grouped in subqueries because
            // their temp tables hold several rows per goods. Joining them directly would repeat
            // each goods row.
            sb.AppendLine(string.Format("LEFT JOIN (SELECT Goods_No, SUM(Qty) AS Qty, SUM(Amount) AS Amount FROM {0} GROUP BY Goods_No) i ON a.Goods_No = i.Goods_No", _TmpDelivery));
            sb.AppendLine(string.Format("LEFT JOIN (SELECT Goods_No, SUM(Qty) AS Qty, SUM(Amount) AS Amount, SUM(RetailAmount) AS RetailAmount FROM {0} GROUP BY Goods_No) j ON  a.Goods_No = j.Goods_No", _TmpCheck));
            sb.AppendLine(string.Format("LEFT JOIN (SELECT Goods_No, SUM(Qty) AS Qty, SUM(Amount) AS Amount FROM {0} WHERE mode = '期货' GROUP BY Goods_No) k ON  a.Goods_No = k.Goods_No", _TmpDelivery));
            sb.AppendLine(string.Format("LEFT JOIN (SELECT Goods_No, SUM(Qty) AS Qty, SUM(Amount) AS Amount FROM {0} WHERE mode = '补货' GROUP BY Goods_No) l ON  a.Goods_No = l.Goods_No", _TmpDelivery));
            sb.AppendLine(string.Format("LEFT JOIN {0} m ON a.Goods_No = m.Goods_No", _TmpWarehouseStock));
            sb.AppendLine(string.Format("LEFT JOIN {0} n ON a.Goods_No = n.Goods_No", _TmpCustomerStock));
            // The delivery table's lowercase type column is used here, and only Type 1 bills count
            // as wholesale sales.
            sb.AppendLine(string.Format("LEFT JOIN (SELECT Goods_No, SUM(Qty) AS Qty, SUM(Amount) AS Amount FROM {0} WHERE type = 1 GROUP BY Goods_No) o ON  a.Goods_No = o.Goods_No", _TmpDelivery));
            sb.AppendLine(string.Format("LEFT JOIN {0} p ON a.Goods_No = p.Goods_No", _TmpWareReturn));
            sb.AppendLine(string.Format("LEFT JOIN (SELECT Goods_No, SUM(Qty) AS Qty, SUM(Amount) AS Amount, SUM(RetailAmount) AS RetailAmount FROM {0} WHERE IsCheck = 1 GROUP BY Goods_No) q ON  a.Goods_No = q.Goods_No", _TmpCheck));
            sb.AppendLine("LEFT JOIN Goods g ON a.Goods_No = g.Goods_No");
            sb.AppendLine("ORDER BY a.Goods_No");

            da.ExecuteNonQuery(sb.ToString());

            // The wide result is read back through Generic's paging helper from the temp table
            // just filled.
            DataSet dataReturn = Generic.BuildPageDataTable(da, tmp);

            return dataReturn;
        }

        /// <summary>
        /// Drops the eleven aggregate temp tables in one batch sent as a single statement string.
        /// It must run after GetResultData has read from them.
        /// </summary>
        private void DropTempTable()
        {
            sb.Length = 0;
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpCheck));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpCustomerStock));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpDelivery));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpFirstPurchase));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpWareReceipt));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpInStockDate));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpOrder));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpPurchase));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpWarehouseStock));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpWareReturn));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpPuReturn));
            // The whole batch goes to the server in one ExecuteNonQuery call, after GetResultData
            // has already copied the joined result into its own temp table.
            da.ExecuteNonQuery(sb.ToString());
        }
    }
}
