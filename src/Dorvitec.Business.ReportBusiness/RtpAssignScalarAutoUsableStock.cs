/*
 * Builds a per-warehouse report of free and usable stock through a chain of SQL statements. Each
 * statement fills a new work table named by Generic.GetTmpTableName and passes that name on to the
 * next step. Calculate reads the conditions set through DsCondition and UserNo, works out stock
 * per goods, color, length and size, and subtracts each quota's remaining amount (list total minus
 * posted deliveries) to get free stock. It then subtracts open sorting orders outside any quota to
 * get usable free stock, and GetResult merges these figures side by side and groups them for
 * display. GetSecondDetail serves drill-down lists for a single item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Torvoza.Common.Dal;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 可调拨库存报表
    /// </summary>
    public class RptAssignScalarAutoUsableStock
    {
        /// <summary>
        /// Shared data access object, created once by InitDataAccess with its own connection; every
        /// SQL step, including the helpers handed da, runs through it, so all work tables are made
        /// and read on that one connection.
        /// </summary>
        private Dorvitec.DB.DataAccess da;
        /// <summary>
        /// Number of size columns S1..Sn, read from Commons.GetSizeCount; every loop that builds
        /// per-size SQL runs from 1 to this value, e.g. 3 gives S1, S2 and S3.
        /// </summary>
        private int intSizeCount;
        private string warehouse_no;
        /// <summary>
        /// Name of the table of goods numbers (column ID) the operator may see, from
        /// Generic.GetGoodsFilterByRight; queries add an EXISTS on it only when the name is
        /// non-empty.
        /// </summary>
        private string goodsFilterTable;
        /// <summary>
        /// Holds the extra output columns (OutItem) and the grouping columns (ShortGroupItem) that
        /// GetResult appends to its final SELECT and GROUP BY.
        /// </summary>
        private OutItemHelper outItemHelper;
        /// <summary>
        /// Report conditions; InitData reads its GoodsFilter, OtherFilter and OutItem tables, so it
        /// must be set before Calculate or any public Calc method that has to initialise.
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// Operator number handed to Generic.GetGoodsFilterByRight so the goods filter reflects
        /// that operator's rights.
        /// </summary>
        private string _UserNo;

        /// <summary>
        /// 查询条件
        /// </summary>
        public DataSet DsCondition
        {
            // Write-only property; the conditions are read only inside the class, by InitData.
            set { _DsCondition = value; }
        }

        /// <summary>
        /// 操作员
        /// </summary>
        public string UserNo
        {
            // Write-only; the value is read only in InitData when the goods filter table is built.
            set { _UserNo = value; }
        }

        #region 初始化

        /// <summary>
        /// Creates the connection lazily: the first call builds DataAccess, sets ManualConnection,
        /// assigns a new connection and opens it if it is closed; later calls do nothing because da
        /// is no longer null.
        /// </summary>
        private void InitDataAccess()
        {
            if (da == null)
            {
                da = new Dorvitec.DB.DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
        }

        /// <summary>
        /// Prepares the state that Calculate and the public Calc methods read: connection, size
        /// count, goods filter table, warehouse number and output settings. GoodsFilter is
        /// optional, and without it the rights filter is built from null. OtherFilter must exist,
        /// because a missing table makes the indexer return null and the Select call throw.
        /// </summary>
        private void InitData()
        {
            InitDataAccess();
            goodsFilterTable = string.Empty;

            intSizeCount = Commons.GetSizeCount();
            if (_DsCondition.Tables.Contains("GoodsFilter"))//品牌过滤    
            { goodsFilterTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], this._UserNo); }
            else
            { goodsFilterTable = Generic.GetGoodsFilterByRight(da, null, this._UserNo); }

            // Indexes the ID column of the goods filter table, which the many EXISTS lookups below
            // probe; the statement assumes that table has an ID column.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsFilterTable));


            warehouse_no = string.Empty;

            // Select returns the rows whose ID is Warehouse_No; the first row's Data, trimmed,
            // becomes the warehouse, and with no match warehouse_no stays empty.
            DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'Warehouse_No'");
            if (rows != null)
            {
                if (rows.Length > 0)
                { warehouse_no = rows[0]["Data"].ToString().Trim(); }
            }

            // Parses the OutItem table into the helper whose OutItem and ShortGroupItem strings
            // GetResult later appends to its SQL.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }
        #endregion

        /// <summary>
        /// 转义SQL字符串常量中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSql(string value)
        {
            // Doubles every single quote so the value can sit inside a quoted SQL literal, e.g.
            // A'B becomes A''B and the literal reads 'A''B'; null gives an empty string.
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        /// <summary>
        /// 计算
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // Runs the whole report. Each step returns the name of a new table that later steps
            // read, so the order is fixed: InitData, stock, goods keys, the warehouse's quotas,
            // quota deliveries, quota balance, free stock, free occupancy, usable free stock, and
            // finally the merge in GetResult.
            DataSet resultTable = null;

            StringBuilder sqlText = new StringBuilder();

            // Must come before every table step, since it opens da and sets warehouse_no,
            // intSizeCount and goodsFilterTable, which those steps read.
            InitData();

            //计算字段显示项
            string otherField = outItemHelper.OutItem.Trim();
            // A non-empty column list gets a leading comma so it can follow a fixed column list;
            // GetResult applies the same normalisation for its own SELECT.
            if (!string.IsNullOrEmpty(otherField))
            {
                if (!otherField.StartsWith(","))
                { otherField = ", " + otherField; }
            }

            string tmpTable = Generic.GetTmpTableName();    //临时表
            // Stock of the chosen warehouse per goods, color, length and size, in a Quantity
            // column.
            string stockTable = CalcStock();                //库存

            
            // Every goods/color/length/size key allowed by the goods filter; the quota steps use
            // it to keep only goods in scope.
            string dataTable = GetDataTable();              //初始数据
            //额度库存            
            string scalarTable = GetWarehouseAssignScalar();//仓库额度
            // Posted delivery quantities per quota and size key, which the balance step subtracts
            // from the quota totals.
            string deliveryScalarTable = CalcAssignScalarDelivery(scalarTable, dataTable);//额度出货数量
            // Quota balance per AssignScalarID and key, e.g. a quota line of 20 with 8 delivered
            // leaves 12.
            string balanceScalarTable = CalcAssignScalarBalanceData(scalarTable, dataTable, deliveryScalarTable); //额度剩余额度(= 额度总额度 - 已发货的数量)


            // Free stock is stock minus the balances of all quotas for a key, e.g. stock 10 with a
            // balance of 3 gives 7.
            string autoStubleStockTable = CalcAutoStock(stockTable, balanceScalarTable);//自由库存(=库存 - 所有已发货的额度数量)

            // Quantities on open sorting orders that fall outside every quota of this warehouse.
            string autoSortingTable = CalcAutoSorting(scalarTable, dataTable);          //自由占用(未发货的配货单)
            // Usable free stock is free stock minus that occupancy, e.g. free stock 7 and
            // occupancy 2 give 5.
            string autoUsableStockTable = CalcAutoUsableStock(autoStubleStockTable, autoSortingTable);  //可用自由库存(=自由库存量 - 自由占用量)

            // Receives all five tables so the report shows stock, balance and occupancy next to
            // the derived figures.
            resultTable = GetResult(autoStubleStockTable, autoUsableStockTable, stockTable, autoSortingTable,balanceScalarTable);



            return resultTable;
        }

        /// <summary>
        /// 获取最终的结果数据 - 将小额度的数据也算进去
        /// </summary>
        /// <param name="autoStockTable"></param>
        /// <param name="autoUsableStockTable"></param>
        /// <param name="stockTable"></param>
        /// <param name="autoSortingTable"></param>
        /// <param name="balanceScalarTable"></param>
        /// <returns></returns>
        private DataSet GetResult(string autoStockTable, string autoUsableStockTable, string stockTable,
            string autoSortingTable,string balanceScalarTable)
        {
            // Stacks five sources into one table where each row carries its quantity in one column
            // and zeros in the others, then sums per key, so a key present in only some sources
            // still appears with zeros for the rest. For a key with stock 10, balance 3, free 7,
            // occupancy 2 and usable 5, the summed row reads StockQt 10, BalanceScalarQt 3,
            // AutoStockQt 7, AutoSortingQt 2 and AutoUsableStockQt 5.
            DataSet resultDataSet = null;

            StringBuilder sqlText = new StringBuilder();
            string tmpTable = Generic.GetTmpTableName();

            //合并表
            sqlText.Length = 0;
            // The SELECT INTO from the free-stock table creates the stacking table; the CAST(0 AS
            // INT) columns give the other four columns an integer type so the later inserts fit.
            sqlText.AppendLine(" SELECT Goods_No, ColorID, Long, Size, Quantity As AutoStockQt, CAST(0 AS INT) AS AutoUsableStockQt,");
            sqlText.AppendLine("        CAST(0 AS INT) As StockQt, CAST(0 AS INT) AS AutoSortingQt, CAST(0 AS INT) AS BalanceScalarQt");
            sqlText.AppendLine(" INTO " + tmpTable);
            sqlText.AppendLine(" FROM " + autoStockTable);
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + tmpTable + "] ( Goods_No, ColorID, Long, Size) ON [PRIMARY]");
            sqlText.AppendLine(" CREATE NONCLUSTERED INDEX [IX_Goods] ON [dbo].[" + tmpTable + "] ( Goods_No) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());


            sqlText.Length = 0;
            // Each INSERT below puts its source's Quantity into its own column and 0 into the
            // rest; the SELECT column order must match the insert column list.
            sqlText.AppendLine(" INSERT INTO " + tmpTable + "(Goods_No, ColorID, Long, Size, ");
            sqlText.AppendLine("   AutoStockQt, AutoUsableStockQt, StockQt, AutoSortingQt, BalanceScalarQt)");
            sqlText.AppendLine(" SELECT Goods_No, ColorID, Long, Size, 0, Quantity, 0, 0, 0");
            sqlText.AppendLine(" FROM " + autoUsableStockTable);
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" INSERT INTO " + tmpTable + "(Goods_No, ColorID, Long, Size, ");
            sqlText.AppendLine("   AutoStockQt, AutoUsableStockQt, StockQt, AutoSortingQt, BalanceScalarQt)");
            sqlText.AppendLine(" SELECT Goods_No, ColorID, Long, Size, 0, 0, Quantity, 0, 0");
            sqlText.AppendLine(" FROM " + stockTable);
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" INSERT INTO " + tmpTable + "(Goods_No, ColorID, Long, Size, ");
            sqlText.AppendLine("   AutoStockQt, AutoUsableStockQt, StockQt, AutoSortingQt, BalanceScalarQt)");
            sqlText.AppendLine(" SELECT Goods_No, ColorID, Long, Size, 0, 0, 0, Quantity, 0");
            sqlText.AppendLine(" FROM " + autoSortingTable);
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" INSERT INTO " + tmpTable + "(Goods_No, ColorID, Long, Size, ");
            sqlText.AppendLine("   AutoStockQt, AutoUsableStockQt, StockQt, AutoSortingQt, BalanceScalarQt)");
            sqlText.AppendLine(" SELECT Goods_No, ColorID, Long, Size, 0, 0, 0, 0, Quantity");
            sqlText.AppendLine(" FROM " + balanceScalarTable);
            da.ExecuteNonQuery(sqlText.ToString());

            //---提取分汇总尺寸组的数据
            string otherField = outItemHelper.OutItem.Trim();
            // Reads the grouping columns as well; both strings get a leading comma when needed so
            // they can be appended straight after fixed column lists.
            string shortGroupItem = outItemHelper.ShortGroupItem.Trim();

            if (!string.IsNullOrEmpty(otherField))
            {
                if (!otherField.StartsWith(","))
                { otherField = ", " + otherField; }
            }
            if (!string.IsNullOrEmpty(shortGroupItem))
            {
                if (!shortGroupItem.StartsWith(","))
                { shortGroupItem = ", " + shortGroupItem; }
            }

            string resultDataTable = Generic.GetTmpTableName();
            sqlText.Length = 0;
            // First grouping, per full key. The LEFT JOIN to vGoodsSize adds DisplayIndex, the
            // size's position used for ordering, and keeps rows whose size is absent from the
            // view, with DisplayIndex null.
            sqlText.AppendLine(" SELECT A.Goods_No, A.ColorID, A.Long, A.Size, GS.DisplayIndex, SUM(AutoStockQt) As AutoStockQt");
            sqlText.AppendLine("     , SUM(AutoUsableStockQt) As AutoUsableStockQt, SUM(StockQt) As StockQt ");
            sqlText.AppendLine("     , SUM(AutoSortingQt) As AutoSortingQt, SUM(BalanceScalarQt) As BalanceScalarQt");
            sqlText.AppendLine(" INTO " + resultDataTable);
            sqlText.AppendLine(" FROM [" + tmpTable + "] A");
            //-显示货号名称
            sqlText.AppendLine("      LEFT  JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No AND A.Size = GS.Size");
            sqlText.AppendLine(" GROUP BY A.Goods_No, A.ColorID, A.Long, A.Size, GS.DisplayIndex");
            sqlText.AppendLine(" ORDER BY A.Goods_No, A.ColorID, A.Long, GS.DisplayIndex");
            da.ExecuteNonQuery(sqlText.ToString());

            string shortGroupTable = Generic.GetTmpTableName();
            sqlText.Length = 0;
            // Second grouping for display, with the report column headers as aliases. The
            // otherField columns are not aggregated, so SQL Server accepts them only when the
            // GROUP BY built from shortGroupItem covers them. The INNER JOINs drop keys whose
            // goods are missing from Goods or whose color is missing from vGoodsColor.
            sqlText.AppendLine(" SELECT A.Goods_No As 货号, G.Goods_Name As 品名" + otherField);
            sqlText.AppendLine("      , SUM(AutoStockQt) As 自由库存, SUM(AutoUsableStockQt) As 自由可用库存, SUM(StockQt) As 库存");
            sqlText.AppendLine("      , SUM(AutoSortingQt) As 自由占用, SUM(BalanceScalarQt) As 额度库存");
            sqlText.AppendLine(" INTO " + shortGroupTable);
            sqlText.AppendLine(" FROM " + resultDataTable + " A ");
            //显示货号名称
            sqlText.AppendLine("      INNER JOIN Goods G ON A.Goods_No = G.Goods_No");
            sqlText.AppendLine("      INNER JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");

            // When the grouping includes size, DisplayIndex is grouped too and replaces A.Size in
            // the ORDER BY, so sizes come out in display order, e.g. a group list ', A.ColorID,
            // A.Size' is ordered by ', A.ColorID, A.DisplayIndex'.
            if (shortGroupItem.Contains("A.Size"))
            {
                sqlText.AppendLine(" GROUP BY A.Goods_No, G.Goods_Name" + shortGroupItem + ", A.DisplayIndex");
                sqlText.AppendLine(" ORDER BY A.Goods_No, G.Goods_Name" + shortGroupItem.Replace("A.Size", "A.DisplayIndex"));
            }
            else
            {
                sqlText.AppendLine(" GROUP BY A.Goods_No, G.Goods_Name" + shortGroupItem);
            }
            da.ExecuteNonQuery(sqlText.ToString());

            //分页
            resultDataSet = Generic.BuildPageDataTable(da, shortGroupTable);

            return resultDataSet;
        }

        /// <summary>
        /// 计算自由可用量
        /// </summary>
        /// <param name="autoStockTable"></param>
        /// <param name="autoSortingTable"></param>
        /// <returns></returns>
        private string CalcAutoUsableStock(string autoStockTable,string autoSortingTable)
        {
            // Subtracts occupancy from free stock by stacking free-stock rows with negated
            // occupancy rows and summing per key. Unlike CalcAutoStock there is no HAVING clause,
            // so keys that net to zero stay, and a key present only in occupancy turns negative,
            // e.g. occupancy 4 with no free stock gives -4.
            StringBuilder sqlText = new StringBuilder();

            string unionAutoTable = Generic.GetTmpTableName();
            string autoTable = Generic.GetTmpTableName();

            //自由库存(自由库存-自由满足量)
            sqlText.Length = 0;
            // ISNULL turns a null quantity into 0, so such a row adds nothing to the sum.
            sqlText.AppendLine(" SELECT Goods_No, ColorID, Long, Size, ISNULL(Quantity,0) As Quantity");
            sqlText.AppendLine(" INTO " + autoTable);
            sqlText.AppendLine(" FROM " + autoStockTable);
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + autoTable + "] ( Goods_No, ColorID, Long, Size) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" INSERT INTO " + autoTable +"( Goods_No, ColorID, Long, Size, Quantity )");
            sqlText.AppendLine(" SELECT Goods_No, ColorID, Long, Size, -1 * ISNULL(Quantity,0) As Quantity");
            sqlText.AppendLine(" FROM " + autoSortingTable);
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" SELECT Goods_No, ColorID, Long, Size, SUM(Quantity) As Quantity");
            sqlText.AppendLine(" INTO " + unionAutoTable);
            sqlText.AppendLine(" FROM " + autoTable);
            sqlText.AppendLine(" GROUP BY Goods_No, ColorID, Long, Size");
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + unionAutoTable + "] ( Goods_No, ColorID, Long, Size) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());

            return unionAutoTable;
        }

        /// <summary>
        /// 获取初始数据
        /// </summary>
        /// <returns></returns>
        private string GetDataTable()
        {
            // Builds the goods keys in scope: every color/length of a goods from vGoodsColorLong
            // crossed with every size of that goods from vGoodsSize, limited to goods in the
            // rights filter. DISTINCT removes duplicate combinations, e.g. a goods with 2
            // color/lengths and 3 sizes gives 6 rows.
            StringBuilder sqlText = new StringBuilder();
            string dataTable = Generic.GetTmpTableName();

            sqlText.Length = 0;
            sqlText.AppendLine(" SELECT DISTINCT A.*, B.Size ");
            sqlText.AppendLine(" INTO " + dataTable);
            sqlText.AppendLine(" FROM vGoodsColorLong A");
            sqlText.AppendLine("      INNER JOIN vGoodsSize B ON A.Goods_No = B.Goods_No");
            // WHERE 1 = 1 lets the optional filter be appended as a clause that starts with AND.
            sqlText.AppendLine(" WHERE 1 = 1");
            if (!string.IsNullOrEmpty(goodsFilterTable))
                sqlText.AppendLine("   AND Exists( SELECT 1 FROM " + goodsFilterTable + " WHERE A.Goods_No = ID )");//品牌过滤
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            // These indexes serve the later lookups by full key, by goods/color/length and by
            // goods alone.
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + dataTable + "] ( Goods_No, ColorID, Long, Size) ON [PRIMARY]");
            sqlText.AppendLine(" CREATE NONCLUSTERED INDEX [IX_GoodsColorLong] ON [dbo].[" + dataTable + "] ( Goods_No, ColorID, Long) ON [PRIMARY]");
            sqlText.AppendLine(" CREATE NONCLUSTERED INDEX [IX_Goods_No] ON [dbo].[" + dataTable + "] ( Goods_No ) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());

            return dataTable;
        }

        /// <summary>
        /// 计算库存
        /// </summary>
        /// <returns></returns>
        private string CalcStock()
        {
            // Gets the warehouse's stock per size key. StockHelper recomputes stock into a
            // color-level table with one column per size, the query sums S1..Sn per goods, color
            // and length, and the result is converted into one row per size.
            StringBuilder sqlText = new StringBuilder();

            sqlText.Length = 0;
            // With intSizeCount 3 the loop yields ', SUM(ISNULL(S1,0)) AS S1, SUM(ISNULL(S2,0)) AS
            // S2, SUM(ISNULL(S3,0)) AS S3'; with 0 the list is empty.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sqlText.AppendFormat(", SUM(ISNULL(S{0},0)) AS S{0}", i.ToString());
            }
            string tmpSizeField = sqlText.ToString();

            //仓库尺码库存
            string rowToColStockTable = Generic.GetTmpTableName();//行转列
            string sizeSCStock = Generic.GetTmpTableName();
            string colorSCState = Generic.GetTmpTableName();

            StockHelper stockHelper = new StockHelper(da);
            string warehouseFilter = Generic.GetTmpTableName();
            // Creates a one-row table whose ID column holds the escaped warehouse number, giving
            // StockHelper a warehouse filter in the same table-and-column form as the goods
            // filter.
            da.ExecuteNonQuery(string.Format("SELECT '{0}' ID INTO {1}", EscapeSql(this.warehouse_no), warehouseFilter));
            // Recalculates stock for the filtered goods and this warehouse as of today;
            // colorSCState is passed by ref, and the query below reads whatever table name the
            // helper leaves in it.
            stockHelper.ReCalcStockByWarehouse(goodsFilterTable, "ID", warehouseFilter, "ID",
                DateTime.Today, ref colorSCState);

            sqlText.Length = 0;
            sqlText.AppendLine(" SELECT A.Goods_No, A.ColorID, A.Long" + tmpSizeField);
            sqlText.AppendLine(" INTO " + sizeSCStock);
            sqlText.AppendLine(" FROM " + colorSCState + " A");
            // Here the warehouse is bound through the @Warehouse_No parameter rather than written
            // into the SQL text.
            sqlText.AppendLine(" WHERE A.Warehouse_No = @Warehouse_No");
            if (!string.IsNullOrEmpty(goodsFilterTable))
                sqlText.AppendLine("   AND Exists( SELECT 1 FROM " + goodsFilterTable + " WHERE A.Goods_No = ID )");//品牌过滤
            sqlText.AppendLine(" GROUP BY A.Goods_No, A.ColorID, A.Long");
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLong] ON [dbo].[" + sizeSCStock + "] ( Goods_No, ColorID, Long) ON [PRIMARY]");
            List<IDataParameter> paramList = new List<IDataParameter>();
            IDataParameter param = da.AddParameter("@Warehouse_No", DataAccess.DataType.String);
            param.Value = warehouse_no;
            paramList.Add(param);
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlText.ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmd);

            //将行转列的数据整理成 
            Generic.AlterRowToCol(da, sizeSCStock, rowToColStockTable);

            // The index on Goods_No, ColorID, Long and Size expects the converted table to hold
            // one row per size with a Size column; CalcAutoStock and GetResult read its Quantity
            // column.
            sqlText.Length = 0;
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLong] ON [dbo].[" + rowToColStockTable + "] ( Goods_No, ColorID, Long, Size) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());
            return rowToColStockTable;
        }

        /// <summary>
        /// 获取使用的仓库额度
        /// </summary>
        /// <returns></returns>
        private string GetWarehouseAssignScalar()
        {
            // Collects the IDs of all quotas defined for warehouse_no into a new table that the
            // quota steps use to limit their data; the warehouse goes in as an escaped literal.
            string scalarTable = Generic.GetTmpTableName();
            StringBuilder sqlText = new StringBuilder();

            sqlText.Length = 0;
            sqlText.AppendLine(" SELECT AssignScalarID ");
            sqlText.AppendLine(" INTO " + scalarTable);
            sqlText.AppendLine(" FROM AssignScalar");
            sqlText.AppendLine(" WHERE Warehouse_No = '" + EscapeSql(warehouse_no) + "'");
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignScalarID] ON [dbo].[" + scalarTable + "] ( AssignScalarID ) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());
            return scalarTable;
        }

        /// <summary>
        /// 计算自由占用量（尺寸组）
        /// </summary>
        /// <param name="scalarTable"></param>
        /// <param name="dataTable"></param>
        /// <returns></returns>
        public string CalcAutoSorting(string scalarTable,string dataTable)
        {
            // Computes free occupancy: quantities on open sorting orders of the warehouse whose
            // customer, order type and goods key belong to no quota in scalarTable. Quota
            // membership is matched on warehouse, customer, mode, goods, color and length before
            // the size conversion, and again including size after it. The method can run alone:
            // when da is null it calls InitData, which needs DsCondition to be set.
            if (da == null) InitData();
            StringBuilder sqlTextA = new StringBuilder();
            StringBuilder sqlTextB = new StringBuilder();
            StringBuilder sqlTextC = new StringBuilder();

            string AssingTable = Generic.GetTmpTableName();
            string tmpFinalTable = Generic.GetTmpTableName();
            string tmpResultTableA = Generic.GetTmpTableName();

            sqlTextA.Length = 0;
            sqlTextA.Append(" CASE ");
            // tmpFieldCList ends up as ', SUM(ISNULL(S1,0)) As S1, …' up to intSizeCount and is
            // appended to the sorting query below.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sqlTextA.AppendFormat(string.Format(" WHEN GS.FieldName = 'S{0}' THEN ISNULL(C.S{0},0)", i.ToString()));
                sqlTextB.AppendFormat(string.Format(", SUM(CASE WHEN GS.FieldName = 'S{0}' THEN ISNULL(C.S{0},0) ELSE 0 END) S{0}", i.ToString()));
                sqlTextC.AppendFormat(string.Format(", SUM(ISNULL(S{0},0)) As S{0}", i.ToString()));
            }
            sqlTextA.Append(" END ");
            string tmpSizeQtField = sqlTextA.ToString();
            string tmpSizeSortingField = sqlTextB.ToString();
            string tmpFieldCList = sqlTextC.ToString();

            //仓库额度
            string scalarWarehouse = Generic.GetTmpTableName();
            string goodsScalar = Generic.GetTmpTableName();
            sqlTextA.Length = 0;
            // One row per quota, customer, mode and warehouse for the quotas in scalarTable; the
            // GROUP BY removes repeats, and an empty scalarTable name skips the quota limit.
            sqlTextA.AppendLine(" SELECT A.AssignScalarID, A.Customer_ID, A.Mode, B.Warehouse_No");
            sqlTextA.AppendLine(" INTO [" + scalarWarehouse + "]");
            sqlTextA.AppendLine(" FROM CustomerAssignScalar A");
            sqlTextA.AppendLine("      INNER JOIN AssignScalar B ON A.AssignScalarID = B.AssignScalarID");
            sqlTextA.AppendLine(" WHERE 1 = 1");
            if (!string.IsNullOrEmpty(scalarTable))
                sqlTextA.AppendLine(" AND Exists( SELECT 1 FROM " + scalarTable + " WHERE A.AssignScalarID = AssignScalarID )");
            sqlTextA.AppendLine(" GROUP BY A.AssignScalarID, A.Customer_ID, A.Mode, B.Warehouse_No");
            IDbCommand commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            // Each statement runs through its own command with CommandTimeout set to 3000 seconds,
            // which allows long-running statements.
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();

            sqlTextA.Length = 0;
            sqlTextA.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignScalarID] ON [dbo].[" + scalarWarehouse + "] ( AssignScalarID ) ON [PRIMARY]");
            commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();

            // 额度数据
            sqlTextA.Length = 0;
            // Goods keys per quota, limited to goods the operator may see; HAVING drops keys whose
            // list quantities sum to 0, so a key with entries of +5 and -5 does not count as part
            // of the quota.
            sqlTextA.AppendLine(" SELECT AssignScalarID, Goods_No, ColorID, [Long], [Size]");
            sqlTextA.AppendLine(" INTO [" + goodsScalar + "]");
            sqlTextA.AppendLine(" FROM AssignScalarList A");
            sqlTextA.AppendLine(" WHERE 1 = 1");
            if (!string.IsNullOrEmpty(scalarTable))
                sqlTextA.AppendLine(" AND Exists( SELECT 1 FROM [" + scalarTable + "] WHERE A.AssignScalarID = AssignScalarID )");
            if (!string.IsNullOrEmpty(goodsFilterTable))
                sqlTextA.AppendLine("   AND Exists( SELECT 1 FROM [" + goodsFilterTable + "] WHERE A.Goods_No = ID )");//品牌过滤
            sqlTextA.AppendLine(" GROUP BY AssignScalarID, Goods_No, ColorID, [Long], [Size]");
            sqlTextA.AppendLine(" HAVING SUM(A.Quantity) <> 0");
            commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();

            //索引
            sqlTextA.Length = 0;
            sqlTextA.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignScalarID] ON [dbo].[" + goodsScalar + "] ( AssignScalarID ) ON [PRIMARY]");
            commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();

            //添加额度仓库
            sqlTextA.Length = 0;
            // Pairs each quota's customer, mode and warehouse with each of its goods keys, giving
            // the full match set used to exclude quota business.
            sqlTextA.AppendLine(" SELECT A.AssignScalarID, A.Customer_ID, A.Mode, A.Warehouse_No, B.Goods_No, B.ColorID, B.[Long], B.[Size]");
            sqlTextA.AppendLine(" INTO " + AssingTable);
            sqlTextA.AppendLine(" FROM [" + scalarWarehouse + "] A");
            sqlTextA.AppendLine("      INNER JOIN [" + goodsScalar + "] B ON A.AssignScalarID = B.AssignScalarID");
            commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();

            //按仓库、客户统计配货数量
            sqlTextA.Length = 0;
            // Sums the size quantities of open sorting orders for the warehouse per customer,
            // type, goods, color and length. An order is open when its Flag is 0 or null and no
            // posted delivery refers to it. Rows whose customer, type and goods/color/length match
            // a quota are left out, and so are rows whose goods key is not in dataTable.
            sqlTextA.AppendLine(" SELECT A.Warehouse_No, A.Customer_ID, A.[Type] As Mode, B.Goods_No, C.ColorID, C.Long" + tmpFieldCList);
            sqlTextA.AppendLine(" INTO " + tmpResultTableA);
            sqlTextA.AppendLine(" FROM Sorting A ");
            sqlTextA.AppendLine("      INNER JOIN SortingGoods B ON A.SortingID = B.SortingID");
            sqlTextA.AppendLine("      INNER JOIN SortingDetail C ON B.SortingGoodsID = C.SortingGoodsID");
            sqlTextA.AppendLine(" WHERE ISNULL(A.Flag,0) = 0 AND A.Warehouse_No = @Warehouse_No");
            sqlTextA.AppendLine("   AND NOT Exists( SELECT 1 FROM Delivery WHERE Posted = 1 AND A.SortingID = SortingID )");
            sqlTextA.AppendLine("   AND NOT Exists( SELECT 1 FROM " + AssingTable);
            sqlTextA.AppendLine("                   WHERE A.Warehouse_No = Warehouse_No AND A.Customer_ID = Customer_ID");
            sqlTextA.AppendLine("                     AND A.[Type] = Mode AND B.Goods_No = Goods_No AND C.ColorID = ColorID AND C.Long = Long )");
            sqlTextA.AppendLine("   AND Exists( SELECT 1 FROM [" + dataTable + "] ");
            sqlTextA.AppendLine("               WHERE B.Goods_No = Goods_No AND C.ColorID = ColorID AND C.Long = Long )");
            sqlTextA.AppendLine(" GROUP BY A.Warehouse_No, A.Customer_ID, A.[Type], B.Goods_No, C.ColorID, C.Long");


            // The warehouse is bound as a parameter, and the command is then built from the
            // CommandStruct so the long timeout can be set on it.
            List<IDataParameter> paramList = new List<IDataParameter>();
            IDataParameter param = da.AddParameter("@Warehouse_No", DataAccess.DataType.String);
            param.Value = warehouse_no;
            paramList.Add(param);
            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sqlTextA.ToString();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters = paramList.ToArray();

            IDbCommand commandC = da.NewCommand(cmd, da.Connection);
            commandC.CommandTimeout = 3000;
            commandC.ExecuteNonQuery();


            //额度货号的配货数量
            string sortingTable = Generic.GetTmpTableName();
            // Converts the S1..Sn columns into Size/Quantity rows in tmpFinalTable; the warehouse,
            // customer and mode columns are kept, because the next query matches on them.
            Generic.AlterRowToCol(da, tmpResultTableA, tmpFinalTable);

            sqlTextA.Length = 0;
            // Drops rows that match a quota on the full key including size, then sums across
            // customers and modes into one quantity per goods, color, length and size, e.g. two
            // customers sorting 2 and 3 of one key give 5.
            sqlTextA.AppendLine(" SELECT Goods_No, ColorID, Long, Size, SUM(Quantity) As Quantity");
            sqlTextA.AppendLine(" INTO " + sortingTable);
            sqlTextA.AppendLine(" FROM " + tmpFinalTable + " A");
            sqlTextA.AppendLine(" WHERE NOT Exists( SELECT 1 FROM " + AssingTable);
            sqlTextA.AppendLine("                   WHERE A.Warehouse_No = Warehouse_No AND A.Customer_ID = Customer_ID");
            sqlTextA.AppendLine("                     AND A.Mode = Mode AND A.Goods_No = Goods_No AND A.ColorID = ColorID ");
            sqlTextA.AppendLine("                     AND A.Long = Long AND A.[Size] = [Size] )");
            sqlTextA.AppendLine(" GROUP BY Goods_No, ColorID, Long, Size");
            sqlTextA.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + sortingTable + "] ( Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            commandC = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandC.CommandTimeout = 3000;
            commandC.ExecuteNonQuery();

            return sortingTable;
        }

        /// <summary>
        /// 计算自由发货量（尺寸）
        /// </summary>
        /// <param name="scalarTable"></param>
        /// <param name="dataTable"></param>
        /// <returns></returns>
        public string CalcAssignScalarDelivery(string scalarTable,string dataTable)
        {
            // Computes posted delivery quantities charged against each quota. Deliveries count
            // only from warehouses whose ChannelOptions row Ware_AssignScalar has Data '1'. They
            // must also match a quota in scalarTable on warehouse, customer and mode, and have a
            // goods/color/length found in a quota list. With da null the method first calls
            // InitData.
            if (da == null) InitData();
            StringBuilder sqlTextA = new StringBuilder();
            StringBuilder sqlTextB = new StringBuilder();
            StringBuilder sqlTextC = new StringBuilder();

            string resultTableA = Generic.GetTmpTableName();
            string tmpFinalTable = Generic.GetTmpTableName();
            string tmpAssignScalar = Generic.GetTmpTableName();
            string tmpNoWarehouseList = Generic.GetTmpTableName();

            sqlTextA.Length = 0;
            sqlTextA.Append(" CASE ");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sqlTextA.AppendFormat(string.Format(" WHEN GS.FieldName = 'S{0}' THEN ISNULL(C.S{0},0)", i.ToString()));
                sqlTextB.AppendFormat(string.Format(", SUM(CASE WHEN GS.FieldName = 'S{0}' THEN ISNULL(C.S{0},0) ELSE 0 END) S{0}", i.ToString()));
                sqlTextC.AppendFormat(string.Format(", SUM(ISNULL(S{0},0)) As S{0}", i.ToString()));
            }
            sqlTextA.Append(" END ");

            string tmpSizeQtField = sqlTextA.ToString();
            string tmpSizeDeliveryField = sqlTextB.ToString();
            string tmpFieldCList = sqlTextC.ToString();

            //计算哪些仓库是不需要计算额度的，即不使用额度
            sqlTextA.Length = 0;
            // Warehouses whose channel option Ware_AssignScalar is '1'; the delivery query below
            // keeps only deliveries from these warehouses.
            sqlTextA.AppendLine(" SELECT ChannelID As Warehouse_No ");
            sqlTextA.AppendLine(" INTO " + tmpNoWarehouseList);
            sqlTextA.AppendLine(" FROM ChannelOptions ");
            sqlTextA.AppendLine(" WHERE OptionType = 'Warehouse' AND Name = 'Ware_AssignScalar' AND Data = '1'");
            sqlTextA.AppendLine(" CREATE CLUSTERED INDEX [IX_Warehouse_No] ON [dbo].[" + tmpNoWarehouseList + "] ( Warehouse_No ) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlTextA.ToString());


            //仓库额度
            string scalarWarehouse = Generic.GetTmpTableName();
            string goodsScalar = Generic.GetTmpTableName();
            sqlTextA.Length = 0;
            // Same quota, customer, mode and warehouse set as in CalcAutoSorting; the second index
            // covers the customer, mode and warehouse columns that the delivery filter and join
            // use.
            sqlTextA.AppendLine(" SELECT A.AssignScalarID, A.Customer_ID, A.Mode, B.Warehouse_No");
            sqlTextA.AppendLine(" INTO [" + scalarWarehouse + "]");
            sqlTextA.AppendLine(" FROM CustomerAssignScalar A");
            sqlTextA.AppendLine("      INNER JOIN AssignScalar B ON A.AssignScalarID = B.AssignScalarID");
            sqlTextA.AppendLine(" WHERE 1 = 1");
            if (!string.IsNullOrEmpty(scalarTable))
                sqlTextA.AppendLine(" AND Exists( SELECT 1 FROM " + scalarTable + " WHERE A.AssignScalarID = AssignScalarID )");
            sqlTextA.AppendLine(" GROUP BY A.AssignScalarID, A.Customer_ID, A.Mode, B.Warehouse_No");
            IDbCommand commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();

            sqlTextA.Length = 0;
            sqlTextA.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignScalarID] ON [dbo].[" + scalarWarehouse + "] ( AssignScalarID ) ON [PRIMARY]");
            sqlTextA.AppendLine(" CREATE NONCLUSTERED INDEX [IX_CustomerModeWarehouse] ON [dbo].[" + scalarWarehouse + "] ( Customer_ID, Mode, Warehouse_No ) ON [PRIMARY]");
            commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();

            // 额度数据
            sqlTextA.Length = 0;
            // Goods keys per quota with a non-zero list total, limited by the goods filter; the
            // extra indexes serve the color/length EXISTS and the join on the full key.
            sqlTextA.AppendLine(" SELECT AssignScalarID, Goods_No, ColorID, [Long], [Size]");
            sqlTextA.AppendLine(" INTO [" + goodsScalar + "]");
            sqlTextA.AppendLine(" FROM AssignScalarList A");
            sqlTextA.AppendLine(" WHERE 1 = 1");
            if (!string.IsNullOrEmpty(scalarTable))
                sqlTextA.AppendLine(" AND Exists( SELECT 1 FROM [" + scalarTable + "] WHERE A.AssignScalarID = AssignScalarID )");
            if (!string.IsNullOrEmpty(goodsFilterTable))
                sqlTextA.AppendLine("   AND Exists( SELECT 1 FROM [" + goodsFilterTable + "] WHERE A.Goods_No = ID )");//品牌过滤
            sqlTextA.AppendLine(" GROUP BY AssignScalarID, Goods_No, ColorID, [Long], [Size]");
            sqlTextA.AppendLine(" HAVING SUM(A.Quantity) <> 0");
            commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();

            //索引
            sqlTextA.Length = 0;
            sqlTextA.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignScalarID] ON [dbo].[" + goodsScalar + "] ( AssignScalarID ) ON [PRIMARY]");
            sqlTextA.AppendLine(" CREATE NONCLUSTERED INDEX [IX_GoodsColorLong] ON [dbo].[" + goodsScalar + "] ( Goods_No, ColorID, [Long] ) ON [PRIMARY]");
            sqlTextA.AppendLine(" CREATE NONCLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + goodsScalar + "] ( Goods_No, ColorID, [Long], Size ) ON [PRIMARY]");
            commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();

            //记录行数据
            sqlTextA.Length = 0;
            // Sums the size columns of posted deliveries per warehouse, customer, mode, goods,
            // color and length. A row is kept only when its customer/mode/warehouse and its
            // goods/color/length each occur in some quota; size is matched only after the
            // conversion.
            sqlTextA.AppendLine(" SELECT A.Warehouse_No, A.Customer_ID, A.[Mode], B.Goods_No, C.ColorID, C.Long" + tmpFieldCList);
            sqlTextA.AppendLine(" INTO " + resultTableA);
            sqlTextA.AppendLine(" FROM Delivery A ");
            sqlTextA.AppendLine("      INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            sqlTextA.AppendLine("      INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID");
            sqlTextA.AppendLine(" WHERE Posted = 1 ");
            sqlTextA.AppendLine("   AND Exists( SELECT 1 FROM [" + tmpNoWarehouseList + "] WHERE A.Warehouse_No = Warehouse_No )");
            sqlTextA.AppendLine("   AND Exists( SELECT 1 FROM [" + scalarWarehouse + "] ");
            sqlTextA.AppendLine("               WHERE A.Warehouse_No = Warehouse_No AND A.Customer_ID = Customer_ID AND A.[Mode] = Mode  )");
            sqlTextA.AppendLine("   AND Exists( SELECT 1 FROM [" + goodsScalar + "] ");
            sqlTextA.AppendLine("               WHERE B.Goods_No = Goods_No AND C.ColorID = ColorID AND C.Long = Long )");
            sqlTextA.AppendLine(" GROUP BY A.Warehouse_No, A.Customer_ID, A.[Mode], B.Goods_No, C.ColorID, C.Long");
            commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();
            
            //列转行
            Generic.AlterRowToCol(da, resultTableA, tmpFinalTable);

            //按额度统计的发货数据
            string tmpDeliveryA = Generic.GetTmpTableName();
            sqlTextA.Length = 0;
            // Joins the converted rows to quotas on warehouse, customer and mode, and to each
            // quota's list on the full key including size, so quantities are booked per
            // AssignScalarID. A delivered key that matches several quotas is counted under each of
            // them. Keys outside dataTable are dropped, e.g. 8 delivered of one size under quota Q
            // give one row: Q, key, 8.
            sqlTextA.AppendLine(" SELECT PE.AssignScalarID, A.Goods_No, A.ColorID, A.Long, A.Size, SUM(Quantity) AS Quantity");
            sqlTextA.AppendLine(" INTO " + tmpDeliveryA);
            sqlTextA.AppendLine(" FROM [" + tmpFinalTable + "] A");
            sqlTextA.AppendLine("      INNER JOIN [" + scalarWarehouse + "] PE ON A.Warehouse_No = PE.Warehouse_No AND A.Customer_ID = PE.Customer_ID AND A.[Mode] = PE.Mode");
            sqlTextA.AppendLine("      INNER JOIN [" + goodsScalar + "] PE1 ON PE.AssignScalarID = PE1.AssignScalarID AND A.Goods_No = PE1.Goods_No AND A.ColorID = PE1.ColorID");
            sqlTextA.AppendLine("             AND A.Long = PE1.Long AND A.[Size] = PE1.[Size] ");
            sqlTextA.AppendLine(" WHERE Exists( SELECT 1 FROM [" + dataTable + "] WHERE A.Goods_No = Goods_No AND A.ColorID = ColorID AND A.Long = Long AND A.Size = Size )");
            sqlTextA.AppendLine(" GROUP BY PE.AssignScalarID, A.Goods_No, A.ColorID, A.Long, A.Size");
            commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();

            sqlTextA.Length = 0;
            sqlTextA.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + tmpDeliveryA + "] ( Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            sqlTextA.AppendLine(" CREATE NONCLUSTERED INDEX [IX_AssignGoodsColorLongSize] ON [dbo].[" + tmpDeliveryA + "] ( AssignScalarID, Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            commandA = da.NewCommand(sqlTextA.ToString(), da.Connection);
            commandA.CommandTimeout = 3000;
            commandA.ExecuteNonQuery();


            return tmpDeliveryA;
        }

        /// <summary>
        /// 计算额度剩余额度数据
        /// </summary>
        /// <returns></returns>
        public string CalcAssignScalarBalanceData(string scalarTable,string dataTable,string deliveryScalarTable)
        {
            // Remaining quota per quota and key: list quantities from AssignScalarList for the
            // quotas in scalarTable and the keys in dataTable, minus the delivered quantities
            // added as negated rows and summed. A key with list 20 and deliveries 8 nets 12.
            // Nothing filters the sums, so zero and negative balances stay. Here scalarTable must
            // name a table, since it is used without an emptiness check.
            if (da == null) InitData();
            StringBuilder sqlText = new StringBuilder();
            string scalarTableA = Generic.GetTmpTableName();
            string scalarTableB = Generic.GetTmpTableName();

            //额度原始数据
            sqlText.Length = 0;
            // Rows are not grouped here, so several list lines for one key are added together by
            // the SUM below.
            sqlText.AppendLine(" SELECT A.AssignScalarID, A.Goods_No, A.ColorID, A.Long, A.Size, ISNULL(A.Quantity,0) As Quantity");
            sqlText.AppendLine(" INTO " + scalarTableA);
            sqlText.AppendLine(" FROM AssignScalarList A  ");
            sqlText.AppendLine(" WHERE 1 = 1");
            sqlText.AppendLine("   AND Exists( SELECT 1 FROM " + scalarTable + " WHERE A.AssignScalarID = AssignScalarID )");
            sqlText.AppendLine("   AND Exists( SELECT 1 FROM [" + dataTable + "] ");
            sqlText.AppendLine("               WHERE A.Goods_No = Goods_No AND A.ColorID = ColorID AND A.Long = Long AND A.Size = Size )");
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + scalarTableA + "] ( AssignScalarID, Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());

            //将发货数量写入
            sqlText.Length = 0;
            // Negated delivery rows make the SUM below yield the list total minus the delivered
            // amount.
            sqlText.AppendLine(" INSERT INTO " + scalarTableA + "( AssignScalarID, Goods_No, ColorID, Long, Size, Quantity )");
            sqlText.AppendLine(" SELECT AssignScalarID, Goods_No, ColorID, Long, Size, -1 * ISNULL(Quantity,0)");
            sqlText.AppendLine(" FROM " + deliveryScalarTable);
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" SELECT AssignScalarID, Goods_No, ColorID, Long, Size, SUM(Quantity) As Quantity");
            sqlText.AppendLine(" INTO " + scalarTableB);
            sqlText.AppendLine(" FROM " + scalarTableA);
            sqlText.AppendLine(" GROUP BY AssignScalarID, Goods_No, ColorID, Long, Size");
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + scalarTableB + "] ( Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            sqlText.AppendLine(" CREATE NONCLUSTERED INDEX [IX_AssignGoodsColorLongSize] ON [dbo].[" + scalarTableB + "] ( AssignScalarID, Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());

            return scalarTableB;
        }

        /// <summary>
        /// 额度余量
        /// </summary>
        /// <returns></returns>
        public string CalcAssignScalarRemainData(string scalarTable, string dataTable,string sortingScalarTable,string deliveryScalarTable)
        {
            // Works like CalcAssignScalarBalanceData but also subtracts the quantities in
            // sortingScalarTable, which must carry AssignScalarID, the full key and Quantity. With
            // list 20, sorted 5 and delivered 8 the remainder is 7.
            if (da == null) InitData();
            StringBuilder sqlText = new StringBuilder();
            string scalarTableA = Generic.GetTmpTableName();
            string scalarTableB = Generic.GetTmpTableName();

            //额度原始数据
            sqlText.Length = 0;
            sqlText.AppendLine(" SELECT A.AssignScalarID, A.Goods_No, A.ColorID, A.Long, A.Size, ISNULL(A.Quantity,0) As Quantity");
            sqlText.AppendLine(" INTO " + scalarTableA);
            sqlText.AppendLine(" FROM AssignScalarList A  ");
            sqlText.AppendLine(" WHERE 1 = 1");
            sqlText.AppendLine("   AND Exists( SELECT 1 FROM " + scalarTable + " WHERE A.AssignScalarID = AssignScalarID )");
            sqlText.AppendLine("   AND Exists( SELECT 1 FROM [" + dataTable + "] ");
            sqlText.AppendLine("               WHERE A.Goods_No = Goods_No AND A.ColorID = ColorID AND A.Long = Long AND A.Size = Size )");
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + scalarTableA + "] ( AssignScalarID, Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());

            //将配货数量与发货数量写入
            sqlText.Length = 0;
            // Both inserts negate their quantities, so sorted and delivered amounts both lower the
            // remainder.
            sqlText.AppendLine(" INSERT INTO " + scalarTableA + "( AssignScalarID, Goods_No, ColorID, Long, Size, Quantity )");
            sqlText.AppendLine(" SELECT AssignScalarID, Goods_No, ColorID, Long, Size, -1 * ISNULL(Quantity,0)");
            sqlText.AppendLine(" FROM " + sortingScalarTable);
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" INSERT INTO " + scalarTableA + "( AssignScalarID, Goods_No, ColorID, Long, Size, Quantity )");
            sqlText.AppendLine(" SELECT AssignScalarID, Goods_No, ColorID, Long, Size, -1 * ISNULL(Quantity,0)");
            sqlText.AppendLine(" FROM " + deliveryScalarTable);
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" SELECT AssignScalarID, Goods_No, ColorID, Long, Size, SUM(Quantity) As Quantity");
            sqlText.AppendLine(" INTO " + scalarTableB);
            sqlText.AppendLine(" FROM " + scalarTableA);
            sqlText.AppendLine(" GROUP BY AssignScalarID, Goods_No, ColorID, Long, Size");
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + scalarTableB + "] ( Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            sqlText.AppendLine(" CREATE NONCLUSTERED INDEX [IX_AssignGoodsColorLongSize] ON [dbo].[" + scalarTableB + "] ( AssignScalarID, Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            sqlText.AppendLine(" CREATE NONCLUSTERED INDEX [IX_AssignScalarID] ON [dbo].[" + scalarTableB + "] ( AssignScalarID ) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());

            return scalarTableB;
        }

        /// <summary>
        /// 自由库存
        /// </summary>
        /// <param name="stockTable"></param>
        /// <param name="balanceScalarTable"></param>
        /// <returns></returns>
        private string CalcAutoStock(string stockTable, string balanceScalarTable)
        {
            // Free stock per key: stock rows stacked with negated balance rows from all quotas and
            // summed, e.g. stock 10 with balances 2 and 1 from two quotas gives 7. HAVING drops
            // keys that net to 0, and a key with a balance but no stock turns negative, e.g. -3.
            StringBuilder sqlText = new StringBuilder();

            string unionAutoTable = Generic.GetTmpTableName();
            string autoTable = Generic.GetTmpTableName();

            //自由库存(库存-额度剩余量)
            sqlText.Length = 0;
            sqlText.AppendLine(" SELECT Goods_No, ColorID, Long, Size, Quantity");
            sqlText.AppendLine(" INTO " + autoTable);
            sqlText.AppendLine(" FROM " + stockTable);
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + autoTable + "] ( Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" INSERT INTO " + autoTable + "( Goods_No, ColorID, Long, Size, Quantity )");
            // With no ISNULL here, a null balance makes the product null, and SUM skips it, so it
            // lowers nothing.
            sqlText.AppendLine(" SELECT Goods_No, ColorID, Long, Size, -1 * Quantity");
            sqlText.AppendLine(" FROM " + balanceScalarTable);
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" SELECT Goods_No, ColorID, Long, Size, SUM( Quantity ) As Quantity");
            sqlText.AppendLine(" INTO " + unionAutoTable);
            sqlText.AppendLine(" FROM " + autoTable);
            sqlText.AppendLine(" GROUP BY Goods_No, ColorID, Long, Size");
            sqlText.AppendLine(" HAVING SUM( Quantity ) <> 0 ");
            da.ExecuteNonQuery(sqlText.ToString());

            sqlText.Length = 0;
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + unionAutoTable + "] ( Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());

            return unionAutoTable;
        }

        /// <summary>
        /// 获取二级详细数据
        /// </summary>
        /// <param name="type"></param>
        /// <param name="warehouse_no"></param>
        /// <param name="goods_no"></param>
        /// <param name="colorId"></param>
        /// <param name="slong"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public DataTable GetSecondDetail(string type, string warehouse_no, string goods_no, string colorId, string slong, string size)
        {
            // Drill-down for one report cell: type '1' lists open sorting orders outside the
            // quotas, '2' lists the remaining amount per quota, and anything else returns null. It
            // opens da and sets intSizeCount but skips InitData, so DsCondition is not needed.
            // goodsFilterTable keeps whatever an earlier Calculate left, and when it is empty the
            // called steps skip their goods filter.
            StringBuilder sqlText = new StringBuilder();
            InitDataAccess();

            intSizeCount = Commons.GetSizeCount();
            // Copies the argument into the field because GetWarehouseAssignScalar reads the field,
            // not a parameter.
            this.warehouse_no = warehouse_no;
            switch (type)
            {
                case "1":
                    return GetSortingDetail(warehouse_no, goods_no, colorId, slong, size);
                case "2":
                    return GetAssignScalarStock(warehouse_no, goods_no, colorId, slong, size);
                default:
                    return null;
            }
        }

        /// <summary>
        /// 获取额度库存
        /// </summary>
        /// <param name="warehouse_no"></param>
        /// <param name="goods_no"></param>
        /// <param name="colorId"></param>
        /// <param name="slong"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        private DataTable GetAssignScalarStock(string warehouse_no, string goods_no, string colorId, string slong, string size)
        {
            // Shows, for each quota of the warehouse, the remaining quantity for the chosen goods
            // key. Empty goods, color, length or size arguments add no condition, so giving only
            // goods_no sums over all of that goods' colors, lengths and sizes.
            DataTable resultTable = null;

            StringBuilder sqlText = new StringBuilder();
            string dataTable = Generic.GetTmpTableName();
            string scalarTable = GetWarehouseAssignScalar();

            #region 比较数据
            sqlText.Length = 0;
            // Each given value is escaped and compared as a quoted literal, e.g. a goods number
            // G'1 yields AND A.Goods_No = 'G''1'.
            if (!string.IsNullOrEmpty(goods_no))
                sqlText.AppendFormat(" AND A.Goods_No = '{0}'", EscapeSql(goods_no));
            if (!string.IsNullOrEmpty(colorId))
                sqlText.AppendFormat(" AND A.ColorID = '{0}'", EscapeSql(colorId));
            if (!string.IsNullOrEmpty(slong))
                sqlText.AppendFormat(" AND A.Long = '{0}'", EscapeSql(slong));
            if (!string.IsNullOrEmpty(size))
                sqlText.AppendFormat(" AND B.Size = '{0}'", EscapeSql(size));
            string tmpGoodsCondition = sqlText.ToString();
            #endregion

            //基础数据
            sqlText.Length = 0;
            // Key table for the filtered goods; unlike GetDataTable it has no DISTINCT, rights
            // filter or indexes.
            sqlText.AppendLine(" SELECT A.Goods_No, A.ColorID, A.Long, B.Size");
            sqlText.AppendLine(" INTO " + dataTable);
            sqlText.AppendLine(" FROM vGoodsColorLong A ");
            sqlText.AppendLine("      INNER JOIN vGoodsSize B ON A.Goods_No = B.Goods_No");
            sqlText.AppendLine(" WHERE 1 = 1 " + tmpGoodsCondition);
            da.ExecuteNonQuery(sqlText.ToString());

            //额度表
            string deliveryScalarTable = CalcAssignScalarDelivery(scalarTable, dataTable);

            //额度剩余数量
            string resultScalarTable = CalcAssignScalarBalanceData(scalarTable, dataTable, deliveryScalarTable);

            sqlText.Length = 0;
            // Sums the balance per quota across the selected keys and adds the quota's remark; the
            // LEFT JOIN keeps quotas that have no AssignScalar row, with a null remark.
            sqlText.AppendLine(" SELECT A.AssignScalarID As 额度编号, B.Remark As 额度说明, SUM(A.Quantity) As 数量");
            sqlText.AppendLine(" FROM " + resultScalarTable + " A");
            sqlText.AppendLine("     LEFT JOIN AssignScalar B ON A.AssignScalarID = B.AssignScalarID");
            sqlText.AppendLine(" GROUP BY A.AssignScalarID, B.Remark");

            resultTable = da.ExecuteQueryDataTable(sqlText.ToString());

            return resultTable;
        }

        /// <summary>
        /// 自由占用
        /// </summary>
        /// <param name="warehouse_no"></param>
        /// <param name="goods_no"></param>
        /// <param name="colorId"></param>
        /// <param name="slong"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        private DataTable GetSortingDetail(string warehouse_no, string goods_no, string colorId, string slong, string size)
        {
            // Lists the open sorting orders behind a free-occupancy figure. These are orders with
            // Flag 0 or null and no posted delivery, that match no quota of the warehouse on
            // customer, type, goods, color and length, and that pass the optional filters.
            // DISTINCT shows each order once, however many of its detail lines match.
            DataTable resultTable = null;

            StringBuilder sqlText = new StringBuilder();
            string selectScalarTable = Generic.GetTmpTableName();
            string resultTableA = Generic.GetTmpTableName();
            string tmpSizeFieldName = string.Empty;

            string scalarTable = GetWarehouseAssignScalar();
        

            sqlText.Length = 0;
            if (!string.IsNullOrEmpty(warehouse_no))
                sqlText.AppendFormat(" AND A.Warehouse_No = '{0}'", EscapeSql(warehouse_no));
            if (!string.IsNullOrEmpty(goods_no))
                sqlText.AppendFormat(" AND B.Goods_No = '{0}'", EscapeSql(goods_no));
            if (!string.IsNullOrEmpty(colorId))
                sqlText.AppendFormat(" AND C.ColorID = '{0}'", EscapeSql(colorId));
            if (!string.IsNullOrEmpty(slong))
                sqlText.AppendFormat(" AND C.Long = '{0}'", EscapeSql(slong));
            // A size is matched by mapping it through Generic.GetSizeFieldName to its S column for
            // the goods and requiring that column to be non-zero; e.g. a size that maps to S2
            // gives ISNULL(C.S2,0) <> 0.
            if (!string.IsNullOrEmpty(size))
            {
                tmpSizeFieldName = Generic.GetSizeFieldName(da, goods_no, size);
                sqlText.AppendFormat(" AND ISNULL(C.{0},0) <> 0 ", tmpSizeFieldName);
            }
            string tmpGoodsCondition = sqlText.ToString();

            //额度
            sqlText.Length = 0;
            // Quota keys at size level for the warehouse's quotas with non-zero list totals; the
            // exclusion below compares only the columns up to Long, so any quota line for a
            // goods/color/length excludes the order.
            sqlText.AppendLine(" SELECT A.AssignScalarID, A.Customer_ID, A.Mode, B.Warehouse_No, C.Goods_No, C.ColorID, C.[Long], C.[Size]");
            sqlText.AppendLine(" INTO [" + selectScalarTable + "]");
            sqlText.AppendLine(" FROM CustomerAssignScalar A");
            sqlText.AppendLine("      INNER JOIN AssignScalar B ON A.AssignScalarID = B.AssignScalarID");
            sqlText.AppendLine(" \t INNER JOIN AssignScalarList C ON A.AssignScalarID = C.AssignScalarID");
            sqlText.AppendLine(" WHERE 1 = 1");
            sqlText.AppendLine(" AND Exists( SELECT 1 FROM " + scalarTable + " WHERE A.AssignScalarID = AssignScalarID )");
            sqlText.AppendLine(" GROUP BY A.AssignScalarID, A.Customer_ID, A.Mode, B.Warehouse_No, C.Goods_No, C.ColorID, C.[Long], C.[Size]");
            sqlText.AppendLine(" HAVING SUM(C.Quantity) <> 0");
            sqlText.AppendLine(" CREATE CLUSTERED INDEX [IX_PrimaryFields] ON [dbo].[" + selectScalarTable + "] ( Warehouse_No, Customer_ID, Mode, Goods_No, ColorID, Long ) ON [PRIMARY]");
            sqlText.AppendLine(" CREATE NONCLUSTERED INDEX [IX_WarehouseCustomer] ON [dbo].[" + selectScalarTable + "] ( Warehouse_No, Customer_ID ) ON [PRIMARY]");
            da.ExecuteNonQuery(sqlText.ToString());


            //比较数据
            sqlText.Length = 0;
            // The aliases are the report headers; Remark is cast to VARCHAR(100), so longer
            // remarks are cut to 100 characters.
            sqlText.AppendLine(" SELECT DISTINCT A.SortingID As 配货单, A.Manual_ID As 手工单号, A.Sorting_Date As 配货日期, ");
            sqlText.AppendLine("        A.Customer_ID As 店铺编号, CT.Abbrev As 店铺简称, A.[Type] As 出货方式, CAST(A.Remark AS VARCHAR(100)) AS 备注");
            sqlText.AppendLine(" FROM Sorting A ");
            sqlText.AppendLine("      INNER JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
            sqlText.AppendLine("      INNER JOIN SortingGoods B ON A.SortingID = B.SortingID");
            sqlText.AppendLine("      INNER JOIN SortingDetail C ON B.SortingGoodsID = C.SortingGoodsID");
            sqlText.AppendLine(" WHERE ISNULL(A.Flag,0) = 0 ");
            sqlText.AppendLine("   AND NOT Exists( SELECT 1 FROM Delivery WHERE Posted = 1 AND A.SortingID = SortingID )");
            sqlText.AppendLine("   AND NOT Exists( SELECT 1 FROM " + selectScalarTable + " WHERE A.Warehouse_No = Warehouse_No AND A.Customer_ID = Customer_ID");
            sqlText.AppendLine("             AND A.[Type] = Mode AND B.Goods_No = Goods_No AND C.ColorID = ColorID ");
            sqlText.AppendLine("             AND C.Long = Long )");
            // The optional filters follow the fixed WHERE clause, and each one begins with AND.
            sqlText.AppendLine(tmpGoodsCondition);

            resultTable = da.ExecuteQueryDataTable(sqlText.ToString());

            return resultTable;
        }
    }
}
