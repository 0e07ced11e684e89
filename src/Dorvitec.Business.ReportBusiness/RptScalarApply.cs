/*
 * Builds a per-quota report that compares posted order quantities with quota allocations and free
 * warehouse stock for one warehouse, and works out how much is still unallocated and a suggested
 * quantity. Calculate reads the filter DataSet, then runs a fixed chain of SQL batches that each
 * write a new temporary table whose name is handed to the next step: orders, quota allocations,
 * the warehouse's quota IDs, delivered quantities, remaining quota balances and free stock.
 * GetResult merges these into one long table and pivots it into either one row per size or one
 * column per size. All steps share the single DataAccess connection and the warehouse number,
 * goods filter table and size count set during initialisation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using Dorvitec;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Set DsCondition and UserNo before calling Calculate, because InitData reads both. Each
    /// Calculate call rebuilds every working table under new temporary names.
    /// </summary>
    public class RptScalarApply
    {
        /// <summary>
        /// Number of size columns S1..Sn. Every size loop in this class uses it, except the
        /// delivery step, which uses the largest size count of any goods.
        /// </summary>
        private int intSizeCount = 0;
        /// <summary>
        /// Holds the extra output, group-by and order-by column lists that GetResult splices into
        /// its final SELECT.
        /// </summary>
        private OutItemHelper outItemHelper;
        /// <summary>
        /// Shared data access object. Every SQL step goes through it, and later steps read the
        /// tables that earlier steps created.
        /// </summary>
        private DataAccess da;
        /// <summary>
        /// Name of the table of permitted goods (column ID). The order and quota queries use it to
        /// filter by goods number.
        /// </summary>
        private String goodsTable;
        private String warehouse_no;
        private String orderModeTable;
        private String orderTypeTable;
        /// <summary>
        /// Stays empty when the conditions have no AssignScalarFilter table, so CalcOrderTable then
        /// skips the quota-ID restriction.
        /// </summary>
        private String assignScalarTable = String.Empty;

        private Boolean IsSizeVertical = false; //尺码纵排标志

        /// <summary>
        /// Expected tables are AssignScalarFilter and GoodsFilter (both optional), OtherFilter
        /// (Warehouse_No, IsSizeVertical) and OutItem.
        /// </summary>
        DataSet _DsCondition;
        //条件变量
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        private String _UserNo;
        /// <summary>
        /// User number passed to the goods filter so the goods list is limited by that user's
        /// rights.
        /// </summary>
        public String UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Opens one connection and keeps it under manual control, so all the batches that follow
        /// run on it and can see each other's tables.
        /// </summary>
        private void InitAccess()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // The connection is opened only if it is still closed, so an already-open connection
            // is not opened twice.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // The size count must be loaded here, because CalcOrderTable, CalcAutoStock and
            // GetResult generate one column per size from it.
            intSizeCount = Commons.GetSizeCount(); //获取服装尺码数量
        }
        /// <summary>
        /// Prepares the connection and turns the condition tables into SQL tables and settings. It
        /// must run before any Calc step, because those steps read the fields it sets.
        /// </summary>
        private void InitData()
        {
            InitAccess();

            // The fields are cleared first so that values from an earlier Calculate call on the
            // same object do not carry over.
            warehouse_no = String.Empty;
            orderModeTable = String.Empty;
            goodsTable = String.Empty;
            orderTypeTable = String.Empty;
            assignScalarTable = String.Empty;

            //额度编号限定额度范围
            if (_DsCondition.Tables.Contains("AssignScalarFilter"))
            {
                // Copies the client-side quota ID list into a database table, so the order query
                // can join on it with EXISTS.
                assignScalarTable = da.DataTableToSqlTmpTable( String.Empty , _DsCondition.Tables["AssignScalarFilter"] );
            }

            //货品过滤条件，通过 DataSet 返回。
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                goodsTable = Generic.GetGoodsFilterByRight( da , _DsCondition.Tables["GoodsFilter"],_UserNo);
            }
            else
            {
                goodsTable = Generic.GetGoodsFilterByRight( da , null , _UserNo);
            }
            // Indexes ID because every EXISTS lookup against the goods table matches Goods_No to
            // ID.
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsTable));


            Object objValue = null;
            // OtherFilter holds scalar settings, which are read by name through GetDataTableValue.
            DataTable dT = _DsCondition.Tables["OtherFilter"];

            if (Generic.GetDataTableValue(dT, "Warehouse_No", out objValue))
            {
                if (objValue != null) warehouse_no = objValue.ToString().Trim();
            }

            IsSizeVertical = false;
            if (Generic.GetDataTableValue(dT, "IsSizeVertical", out objValue))
            {
                // Only the exact trimmed value "1" turns on vertical size layout. Any other value,
                // for example "true", leaves the horizontal layout.
                if (objValue.ToString().Trim()=="1") IsSizeVertical = true;
            }

            // Parses the OutItem table into the column fragments used when the final report is
            // built.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Runs the steps in a fixed order, because each one consumes tables produced earlier.
        /// Orders come first, since the allocation, delivery, balance and stock queries are all
        /// limited to the goods, colour, length and size keys that appear in the order table.
        /// </summary>
        public DataSet Calculate()
        {
            DataSet dsResult = null;//最终返回的数据集
            InitData();//过滤条件初始化
            String orderTable = CalcOrderTable();//取得并计算订单数量
            String assignScalarDataTable = CalcAssignScalarData(orderTable);
            // Every quota ID in the warehouse. Deliveries, balances and free stock are computed
            // over all of them, not only the filtered ones.
            String scalarTable = CalcAllAssignScalarByWarehouse(warehouse_no);
            String deliveryScalarTable = CalcAssignScalarDelivery( scalarTable , orderTable );
            String balanceScalarTable = CalcAssignScalarBalanceData(scalarTable, orderTable, deliveryScalarTable);
            // Free stock is stock minus the remaining balance of every quota, repeated for each
            // quota ID.
            String autoStockTable = CalcAutoStock(warehouse_no, scalarTable, orderTable, balanceScalarTable);
            dsResult = GetResult( orderTable , assignScalarDataTable , autoStockTable );
            return dsResult;
        }

        /// <summary>
        /// Cuts the allocation and free-stock tables down to keys that were ordered under the same
        /// quota. It then stacks orders, allocations and free stock into one table with three
        /// measure columns and pivots that table into the report layout.
        /// </summary>
        private DataSet GetResult(String orderTable, String assignScalarDataTable, String autoStockTable)
        {
            DataSet dsResult = null;//最终返回的数据集
            
            StringBuilder strSql = new StringBuilder();
            // oldSizeTable is only filled in horizontal mode, where it holds the per-colour,
            // per-length pivot before the final grouping.
            String oldSizeTable = Generic.GetTmpTableName();
            String saTempTable = Generic.GetTmpTableName();

            strSql.Length = 0;
            // Removes allocation rows whose quota, goods, colour, length and size have no order
            // row, so the report shows only ordered items.
            strSql.AppendLine(" DELETE FROM [" + assignScalarDataTable + "]");
            strSql.AppendLine(" WHERE NOT EXISTS( SELECT 1 FROM [" + orderTable + "]");
            strSql.AppendLine("                   WHERE [" + assignScalarDataTable + "].AssignScalarID = AssignScalarID ");
            strSql.AppendLine("                     AND [" + assignScalarDataTable + "].Goods_No = Goods_No ");
            strSql.AppendLine("                     AND [" + assignScalarDataTable + "].ColorID = ColorID ");
            strSql.AppendLine("                     AND [" + assignScalarDataTable + "].Long = Long ");
            strSql.AppendLine("                     AND [" + assignScalarDataTable + "].Size = Size ) ");
            da.ExecuteNonQuery(strSql.ToString());

            strSql.Length = 0;
            // Applies the same match to free stock. Because free stock was copied to every quota,
            // this leaves it only under quotas that actually ordered the item.
            strSql.AppendLine(" DELETE FROM [" + autoStockTable + "]");
            strSql.AppendLine(" WHERE NOT EXISTS( SELECT 1 FROM [" + orderTable + "]");
            strSql.AppendLine("                   WHERE [" + autoStockTable + "].AssignScalarID = AssignScalarID ");
            strSql.AppendLine("                     AND [" + autoStockTable + "].Goods_No = Goods_No ");
            strSql.AppendLine("                     AND [" + autoStockTable + "].ColorID = ColorID ");
            strSql.AppendLine("                     AND [" + autoStockTable + "].Long = Long ");
            strSql.AppendLine("                     AND [" + autoStockTable + "].Size = Size ) ");
            da.ExecuteNonQuery(strSql.ToString());

            strSql.Length = 0;
            // Creates the combined table from orders, with AssignScalarQt and AutoStockQt set to
            // 0. The two inserts that follow add allocation rows and free-stock rows with only
            // their own measure non-zero, so a later SUM per key gives all three figures side by
            // side.
            strSql.AppendLine(" SELECT AssignScalarID, ");
            strSql.AppendLine("        Goods_No, ColorID, Long, Size, Quantity As OrderQt,");
            strSql.AppendLine("        CAST(0 AS INT) AS AssignScalarQt, ");
            strSql.AppendLine("        CAST(0 AS INT) AS AutoStockQt ");
            strSql.AppendLine(" INTO " + saTempTable);
            strSql.AppendLine(" FROM " + orderTable);
            da.ExecuteNonQuery(strSql.ToString());

            strSql.Length = 0;
            strSql.AppendLine(" INSERT INTO " + saTempTable + "( AssignScalarID, Goods_No, ColorID, Long, ");
            strSql.AppendLine("        Size, OrderQt, AssignScalarQt, AutoStockQt )");
            strSql.AppendLine(" SELECT AssignScalarID, ");
            strSql.AppendLine("        Goods_No, ColorID, Long, Size, 0 As OrderQt,");
            strSql.AppendLine("        Quantity AS AssignScalarQt, ");
            strSql.AppendLine("        0 AS AutoStockQt");
            strSql.AppendLine(" FROM " + assignScalarDataTable + " A");
            // Allocation rows are kept only for quotas that have at least one order row.
            strSql.AppendLine(" WHERE Exists( SELECT 1 FROM " + orderTable + " WHERE A.AssignScalarID = AssignScalarID) ");
            da.ExecuteNonQuery(strSql.ToString());

            strSql.Length = 0;
            strSql.AppendLine(" INSERT INTO " + saTempTable + "( AssignScalarID, Goods_No, ColorID, Long, ");
            strSql.AppendLine("        Size, OrderQt, AssignScalarQt, AutoStockQt )");
            strSql.AppendLine(" SELECT AssignScalarID, ");
            strSql.AppendLine("        Goods_No, ColorID, Long, Size, 0 As OrderQt,");
            strSql.AppendLine("        0 AS AssignScalarQt, ");
            strSql.AppendLine("        Quantity AS AutoStockQt");
            strSql.AppendLine(" FROM " + autoStockTable + " A");
            strSql.AppendLine(" WHERE Exists( SELECT 1 FROM " + orderTable + " WHERE A.AssignScalarID = AssignScalarID) ");

            // These index statements are appended to the free-stock insert and run in the same
            // batch, after that insert.
            strSql.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignGoodsColorLong] ON [dbo].[" + saTempTable + "] ( AssignScalarID, Goods_No, ColorID, Long, Size) ON [PRIMARY]");
            strSql.AppendLine(" CREATE NONCLUSTERED INDEX [IX_AssignScalarID] ON [dbo].[" + saTempTable + "] ( AssignScalarID) ON [PRIMARY]");
            strSql.AppendLine(" CREATE NONCLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + saTempTable + "] ( Goods_No, ColorID, Long, Size) ON [PRIMARY]");
            strSql.AppendLine(" CREATE NONCLUSTERED INDEX [IX_Goods_No] ON [dbo].[" + saTempTable + "] ( Goods_No ) ON [PRIMARY]");
            strSql.AppendLine(" CREATE NONCLUSTERED INDEX [IX_GoodsColor] ON [dbo].[" + saTempTable + "] ( Goods_No, ColorID ) ON [PRIMARY]");
            strSql.AppendLine(" CREATE NONCLUSTERED INDEX [IX_GoodsSize] ON [dbo].[" + saTempTable + "] ( Goods_No, Size ) ON [PRIMARY]");

            da.ExecuteNonQuery(strSql.ToString());

            String outItem = this.outItemHelper.OutItem.Trim();
            String shortGroupItem = this.outItemHelper.ShortGroupItem.Trim();
            String shortOrderItem = this.outItemHelper.ShortOrderItem.Trim();
            // Each fragment gets a leading ", " if it lacks one, so it can be appended directly
            // after a fixed column. For example, "X" becomes ", X". Empty fragments stay empty and
            // add nothing.
            if (!String.IsNullOrEmpty(outItem))
            {
                if (!outItem.StartsWith(","))
                {
                    outItem = ", " + outItem;
                }
            }
            if (!String.IsNullOrEmpty(shortGroupItem))
            {
                if (!shortGroupItem.StartsWith(","))
                {
                    shortGroupItem = ", " + shortGroupItem;
                }
            }
            if (!String.IsNullOrEmpty(shortOrderItem))
            {
                if (!shortOrderItem.StartsWith(","))
                {
                    shortOrderItem = ", " + shortOrderItem;
                }
            }
            // Table that holds the finished report. It is paged into the returned DataSet at the
            // end.
            String mainTempTable = Generic.GetTmpTableName();

            #region 标准模式
            // Vertical layout gives one row per warehouse, quota, goods, output items and size.
            // Colour and length are summed together unless the group items include them.
            if (IsSizeVertical)
            {
                strSql.Length = 0;
                strSql.AppendLine(" SELECT AssignScalar.Warehouse_No As 仓库编号, Warehouse.Warehouse_Na As 仓库名称, ");
                strSql.AppendLine("        A.AssignScalarID AS 额度编号, AssignScalar.Remark As 额度说明, A.Goods_No As 货号, ");
                strSql.AppendLine("        Goods.Goods_Name As 品名" + outItem + ", A.[Size] As 尺码");
                strSql.AppendLine("      , SUM(OrderQt) As 订数");
                strSql.AppendLine("      , SUM(AssignScalarQt) As 累计分配数, SUM(AutoStockQt) AS 自由库存数");
                // Unallocated quantity is ordered minus allocated, and the suggestion also
                // subtracts free stock. For example, 30 ordered, 10 allocated and 9 free gives 20
                // unallocated and 11 suggested.
                strSql.AppendLine("      , SUM(OrderQt) - SUM(AssignScalarQt) As 分配欠数 ");
                strSql.AppendLine("      ,  SUM(OrderQt) - SUM(AssignScalarQt) - SUM(AutoStockQt) As 建议数 ");
                strSql.AppendLine(" INTO " + mainTempTable);
                strSql.AppendLine(" FROM " + saTempTable + " A");
                strSql.AppendLine("      INNER JOIN AssignScalar ON A.AssignScalarID = AssignScalar.AssignScalarID");
                strSql.AppendLine("      LEFT  JOIN Warehouse ON AssignScalar.Warehouse_No = Warehouse.Warehouse_No");
                strSql.AppendLine("      INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
                // DictSize is joined only to sort sizes by DisplayIndex. DisplayIndex therefore
                // also appears in GROUP BY, because ORDER BY uses it.
                strSql.AppendLine("      LEFT  JOIN DictSize ON Goods.Size_Class = DictSize.Size_Class AND A.Size = DictSize.Size");
                strSql.AppendLine("      LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                strSql.AppendLine(" GROUP BY AssignScalar.Warehouse_No, Warehouse.Warehouse_Na, A.AssignScalarID, ");
                strSql.AppendLine("          AssignScalar.Remark, A.Goods_No, Goods.Goods_Name" + shortGroupItem + ", A.[Size], DictSize.DisplayIndex");
                strSql.AppendLine(" ORDER BY AssignScalar.Warehouse_No, Warehouse.Warehouse_Na, A.AssignScalarID, ");
                strSql.AppendLine("          AssignScalar.Remark, A.Goods_No, Goods.Goods_Name" + shortOrderItem + ", DictSize.DisplayIndex");
            }
            else
            {
                #region 横排显示

                // Horizontal layout first pivots each size into its own column per quota, goods,
                // colour and length, then sums those columns per goods in a second query.
                StringBuilder sbOrderQty = new StringBuilder();
                StringBuilder sbAssignQty = new StringBuilder();
                StringBuilder sbSuggestedQty = new StringBuilder();

                sbOrderQty.Length = 0;
                sbAssignQty.Length = 0;
                sbSuggestedQty.Length = 0;

                // Each size index i gives one column that keeps only rows whose vGoodsSize
                // FieldName is 'Si'. For example, i = 2 sums the quantity of the size mapped to
                // 'S2' into a column named #S2.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sbOrderQty.AppendLine(String.Format(", SUM(CASE WHEN GS.FieldName = 'S{0}' THEN Quantity ELSE 0 END) As #S{0}", i.ToString()));
                    sbAssignQty.AppendLine(String.Format(", SUM(CASE WHEN GS.FieldName = 'S{0}' THEN OrderQt ELSE 0 END)-SUM(CASE WHEN GS.FieldName = 'S{0}' THEN AssignScalarQt ELSE 0 END) As 分配欠数$S{0}", i.ToString()));
                    sbSuggestedQty.AppendLine(String.Format(", SUM(CASE WHEN GS.FieldName = 'S{0}' THEN OrderQt ELSE 0 END)-SUM(CASE WHEN GS.FieldName = 'S{0}' THEN AssignScalarQt ELSE 0 END)-SUM(CASE WHEN GS.FieldName = 'S{0}' THEN AutoStockQt ELSE 0 END) As 建议数$S{0}", i.ToString()));
                }

                String orderQty = sbOrderQty.ToString();
                String assignQty = sbAssignQty.ToString();
                String suggestedQty = sbSuggestedQty.ToString();

                strSql.Length = 0;
                strSql.AppendLine(" SELECT A.AssignScalarID, A.Goods_No, A.ColorID, A.Long");
                // One template is reused for three measures by swapping the source column and the
                // name prefix. For example, #S2 on OrderQt becomes 订数$S2.
                strSql.AppendLine("        " + orderQty.Replace("Quantity", "OrderQt").Replace("#S", "订数$S"));
                strSql.AppendLine("        " + orderQty.Replace("Quantity", "AssignScalarQt").Replace("#S", "累计分配数$S"));
                strSql.AppendLine("        " + orderQty.Replace("Quantity", "AutoStockQt").Replace("#S", "自由库存数$S"));
                strSql.AppendLine("        " + assignQty);
                strSql.AppendLine("        " + suggestedQty);
                strSql.AppendLine(" INTO " + oldSizeTable);
                strSql.AppendLine(" FROM " + saTempTable + " A");
                // The join is a LEFT JOIN, so rows whose size has no vGoodsSize entry match no
                // FieldName and add 0 to every size column.
                strSql.AppendLine("      LEFT  JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No AND A.Size = GS.Size");
                strSql.AppendLine(" GROUP BY A.AssignScalarID, A.Goods_No, A.ColorID, A.Long");
                da.ExecuteNonQuery(strSql.ToString());

                // strSql is reused here to build ", SUM(#S1) As #S1, ..." for the second-stage
                // grouping.
                strSql.Length = 0;
                StringBuilder sbOrderQtColQty = new StringBuilder();
                for (int i = 1; i <= intSizeCount; i++)
                {
                    strSql.AppendFormat(", SUM(#S{0}) As #S{0}", i.ToString());
                    sbOrderQtColQty.AppendFormat("+ SUM(#S{0})", i.ToString());
                }

                // The fragment is captured before strSql is cleared on the next line. Clearing
                // first would lose it.
                orderQty = strSql.ToString();
                strSql.Length = 0;
                // The leading "0" makes the "+ SUM(#S1)+ SUM(#S2)..." chain a valid total
                // expression. It stays valid even when the size count is 0, in which case the
                // total is just 0.
                String orderQty2 = "0" + sbOrderQtColQty.ToString();

                strSql.AppendLine(" SELECT AssignScalar.Warehouse_No As 仓库编号, Warehouse.Warehouse_Na AS 仓库名称, ");
                strSql.AppendLine("        A.AssignScalarID As 额度编号, AssignScalar.Remark As 额度说明, A.Goods_No As 货号,");
                strSql.AppendLine("        Goods.Goods_Name As 品名, Goods.Size_Class AS __SizeClass__" + outItem);
                // Replacing "#" with a measure prefix turns one template into that measure's size
                // columns. For example, SUM(#S1) As #S1 becomes SUM(订数$S1) As 订数$S1.
                strSql.AppendLine("        " + orderQty.Replace("#", "订数$"));
                strSql.AppendLine("      , " + orderQty2.Replace("#", "订数$") + " As 订数$合计");
                strSql.AppendLine("        " + orderQty.Replace("#", "累计分配数$"));
                strSql.AppendLine("      , " + orderQty2.Replace("#", "累计分配数$") + " As 累计分配数$合计");
                strSql.AppendLine("        " + orderQty.Replace("#", "自由库存数$"));
                strSql.AppendLine("      , " + orderQty2.Replace("#", "自由库存数$") + " As 自由库存数$合计");
                strSql.AppendLine("        " + orderQty.Replace("#", "分配欠数$"));
                strSql.AppendLine("      , " + orderQty2.Replace("#", "分配欠数$") + " As 分配欠数$合计");
                strSql.AppendLine("        " + orderQty.Replace("#", "建议数$"));
                strSql.AppendLine("      , " + orderQty2.Replace("#", "建议数$") + " As 建议数$合计");
                strSql.AppendLine(" INTO " + mainTempTable);
                strSql.AppendLine(" FROM " + oldSizeTable + " A");
                strSql.AppendLine("      INNER JOIN AssignScalar ON A.AssignScalarID = AssignScalar.AssignScalarID");
                strSql.AppendLine("      LEFT  JOIN Warehouse ON AssignScalar.Warehouse_No = Warehouse.Warehouse_No");
                strSql.AppendLine("      INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
                strSql.AppendLine("      LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                // Colour and length are not grouped here, so per-colour rows from oldSizeTable are
                // summed per goods unless shortGroupItem adds colour fields.
                strSql.AppendLine(" GROUP BY AssignScalar.Warehouse_No, Warehouse.Warehouse_Na, A.AssignScalarID, AssignScalar.Remark, A.Goods_No, Goods.Goods_Name, Goods.Size_Class" + shortGroupItem);

                #endregion
            }
            #endregion

            // Runs whichever layout query was built into mainTempTable.
            da.ExecuteNonQuery(strSql.ToString());
            dsResult = Generic.BuildPageDataTable(da, mainTempTable);
            return dsResult;
        }

        //参数 orderTable 为 计算后的数据表，如果此数据表被传入，则在计算时把未出现的订单货品排除在外
        private String CalcAssignScalarData(String orderTable)
        {
            // Selects each warehouse quota's allocated quantity per goods, colour, length and size
            // from the quota lines.
            StringBuilder strSql = new StringBuilder();
            String table = Generic.GetTmpTableName();

            strSql.Length = 0;
            strSql.AppendLine(" SELECT A.AssignScalarID, C.Goods_No, C.ColorID, C.Long, C.Size, C.Quantity");
            strSql.AppendLine(" INTO " + table);
            strSql.AppendLine(" FROM AssignScalar A");
            strSql.AppendLine("      INNER JOIN AssignScalarList C ON A.AssignScalarID = C.AssignScalarID");
            strSql.AppendLine(" WHERE A.Warehouse_No = @Warehouse_No ");
            // The order-table restriction is added only when a table name is given. An empty name
            // keeps every quota line for the warehouse.
            if (!String.IsNullOrEmpty(orderTable))
            {
                strSql.AppendLine(" AND Exists( SELECT 1 FROM " + orderTable + " WHERE A.AssignScalarID = AssignScalarID ");
                strSql.AppendLine("             AND C.Goods_No = Goods_No AND C.ColorID = ColorID AND C.Long = Long AND C.Size = Size) ");
            }
            // An empty goodsTable means no goods restriction is applied.
            if (!String.IsNullOrEmpty(goodsTable)) strSql.AppendLine(" AND Exists( SELECT 1 FROM " + goodsTable + " WHERE C.Goods_No = ID )  ");
            strSql.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignGoodsColorLong] ON [dbo].[" + table + "] ( AssignScalarID, Goods_No, ColorID, Long, Size) ON [PRIMARY]");
            strSql.AppendLine(" CREATE NONCLUSTERED INDEX [IX_GoodsColorLong] ON [dbo].[" + table + "] ( Goods_No, ColorID, Long, Size) ON [PRIMARY]");
            List<IDataParameter> lstIDataParameter = new List<IDataParameter>();
            IDataParameter idataparameter = null;
            // The warehouse number is bound as a parameter rather than pasted into the SQL text
            // like the table names.
            idataparameter = da.AddParameter("@Warehouse_No", DataAccess.DataType.VarChar);
            idataparameter.Direction = ParameterDirection.Input;
            idataparameter.Value = warehouse_no;
            lstIDataParameter.Add(idataparameter);
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = strSql.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = lstIDataParameter.ToArray();
            da.ExecuteNonQuery(cs);

            return table;
        }

        /// <summary>
        /// Gathers posted order quantities for the warehouse's quotas, first one row per order
        /// detail with one column per size, then reshaped into one row per size.
        /// </summary>
        private String CalcOrderTable()
        {
            StringBuilder sbSQL = new StringBuilder();
            String orderTable = Generic.GetTmpTableName();
            String pOrderTable = Generic.GetTmpTableName();

            sbSQL.Length = 0;
            // Missing size values become 0. For example, with a size count of 3 this builds ",
            // ISNULL(S1,0) As S1, ISNULL(S2,0) As S2, ISNULL(S3,0) As S3".
            for (Int32 i = 1; i <= intSizeCount; i++)
            {
                sbSQL.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
            }
            String strS = sbSQL.ToString();

            sbSQL.Length = 0;
            // Rows are not grouped, so the same quota and goods key can appear once per order
            // detail. Later SUMs add them up.
            sbSQL.AppendLine(" SELECT D.AssignScalarID, B.Goods_No, C.ColorID, C.Long" + strS);
            sbSQL.AppendLine(" INTO " + pOrderTable );
            sbSQL.AppendLine(" FROM Orders A ");
            sbSQL.AppendLine("      INNER JOIN OrderGoods B ON A.OrderID = B.OrderID");
            sbSQL.AppendLine("      INNER JOIN OrderDetail C ON B.OrderGoodsID = C.OrderGoodsID ");
            // An order is tied to a quota through its customer, with the order Type matched
            // against the quota's Mode.
            sbSQL.AppendLine("      INNER JOIN CustomerAssignScalar D ON A.Customer_ID = D.Customer_ID AND A.[Type] = D.[Mode]");
            sbSQL.AppendLine("      INNER JOIN AssignScalar E ON D.AssignScalarID = E.AssignScalarID");
            // Only posted orders count, and only quotas belonging to the selected warehouse.
            sbSQL.AppendLine(" WHERE A.Posted = 1 AND E.Warehouse_No = @Warehouse_No");
            if (!String.IsNullOrEmpty(goodsTable)) sbSQL.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsTable + " WHERE B.Goods_No = ID )");
            // The quota ID filter applies only when AssignScalarFilter was supplied.
            if (!String.IsNullOrEmpty(assignScalarTable)) sbSQL.AppendLine(" AND Exists( SELECT 1 FROM " + assignScalarTable + " WHERE E.AssignScalarID = AssignScalarID ) ");
            sbSQL.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignGoodsColorLong] ON [dbo].[" + pOrderTable + "] ( AssignScalarID, Goods_No, ColorID, Long) ON [PRIMARY]");

            List<IDataParameter> lstIDataParameter = new List<IDataParameter>();
            IDataParameter idataparameter = null;
            idataparameter = da.AddParameter("@Warehouse_No", DataAccess.DataType.VarChar);
            idataparameter.Direction = ParameterDirection.Input;
            idataparameter.Value = warehouse_no;
            lstIDataParameter.Add(idataparameter);
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sbSQL.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = lstIDataParameter.ToArray();

            da.ExecuteNonQuery(cs);

            // The resulting orderTable is read everywhere else by Size and Quantity columns, so
            // this call yields one row per key and size.
            Generic.AlterRowToCol(da, pOrderTable, orderTable);

            sbSQL.Length = 0;
            // Both index orders are used: the first by quota-keyed lookups, the second by
            // goods-keyed EXISTS checks in the delivery, balance and stock steps.
            sbSQL.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignGoodsColorLong] ON [dbo].[" + orderTable + "] ( AssignScalarID, Goods_No, ColorID, Long, Size) ON [PRIMARY]");
            sbSQL.AppendLine(" CREATE NONCLUSTERED INDEX [IX_GoodsColorLong] ON [dbo].[" + orderTable + "] ( Goods_No, ColorID, Long, Size) ON [PRIMARY]");
            da.ExecuteNonQuery(sbSQL.ToString());

            return orderTable;
        }
        /// <summary>
        /// 获取货品已分配额度的配置数据（按单品、颜色数码）
        /// </summary>
        private String CalcAssignScalarTable()
        {
            StringBuilder strSql = new StringBuilder();
            String objTable = Generic.GetTmpTableName();

            strSql.Length = 0;
            strSql.AppendLine(" SELECT A.AssignScalarID, B.Customer_ID, B.Mode, C.Goods_No, C.ColorID, C.Long, C.Size");
            strSql.AppendLine(" INTO " + objTable);
            strSql.AppendLine(" FROM AssignScalar A");
            strSql.AppendLine("      INNER JOIN CustomerAssignScalar B ON A.AssignScalarID = B.AssignScalarID");
            strSql.AppendLine("      INNER JOIN AssignScalarList C ON A.AssignScalarID = C.AssignScalarID");
            strSql.AppendLine(" WHERE A.Warehouse_No = @Warehouse_No ");
            if (!String.IsNullOrEmpty(objTable)) strSql.AppendLine(" AND Exists( SELECT 1 FROM " + objTable + " WHERE A.AssignScalarID = AssignScalarID ) ");
            if (!String.IsNullOrEmpty(goodsTable)) strSql.AppendLine(" AND Exists( SELECT 1 FROM " + goodsTable + " WHERE C.Goods_No = ID )  ");
            List<IDataParameter> lstIDataParameter = new List<IDataParameter>();
            IDataParameter idataparameter = null;
            idataparameter = da.AddParameter("@Warehouse_No", DataAccess.DataType.VarChar );
            idataparameter.Direction = ParameterDirection.Input;
            idataparameter.Value = warehouse_no;
            lstIDataParameter.Add(idataparameter);
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = strSql.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = lstIDataParameter.ToArray();
            da.ExecuteNonQuery(cs);

            return objTable;
        }
        /// <summary>
        /// 根据仓库取得此仓库可用的所有额度
        /// </summary>
        /// <param name="warehouse_no"></param>
        /// <returns></returns>
        private String CalcAllAssignScalarByWarehouse(String warehouse_no)
        {
            // Collects the distinct quota IDs of the warehouse given as the argument.
            String objTable = Generic.GetTmpTableName();
            StringBuilder strSql = new StringBuilder();
            strSql.Length = 0;
            strSql.AppendLine(" SELECT DISTINCT AssignScalarID ");
            strSql.AppendLine(" INTO " + objTable);
            strSql.AppendLine(" FROM AssignScalar WHERE Warehouse_No = @Warehouse_No");
            strSql.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignScalarID] ON [dbo].[" + objTable + "] ( AssignScalarID ) ON [PRIMARY]");

            List<IDataParameter> lstIDataParameter = new List<IDataParameter>();
            IDataParameter idataparameter = null;
            idataparameter = da.AddParameter("@Warehouse_No", DataAccess.DataType.VarChar);
            idataparameter.Direction = ParameterDirection.Input;
            idataparameter.Value = warehouse_no;
            lstIDataParameter.Add(idataparameter);
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = strSql.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = lstIDataParameter.ToArray();
            da.ExecuteNonQuery( cs );

            return objTable;
        }
        /// <summary>
        /// 根据出货单博计算此仓库已经出货的额度扣除数量
        /// </summary>
        /// <param name="scalarTable">所有用到的存储额度</param>
        /// <param name="dataTable">订单的相关数据</param>
        /// <returns></returns>
        public String CalcAssignScalarDelivery(String scalarTable, String dataTable)
        {
            // This method can be called without Calculate, so it initialises the connection and
            // filters itself when needed.
            if (da == null) InitData();
            StringBuilder strSql = new StringBuilder();
            StringBuilder strSizeSql = new StringBuilder();

            // Uses the largest size count of any goods rather than intSizeCount, so the CASE
            // covers every size column a goods may use.
            Int32 intMaxSizeNum = Generic.GetMaxSizeCount(); //取得各种商品中最大的尺码数量

            String assignScalarTmpTable = Generic.GetTmpTableName();
            String deliveryTmpTable = Generic.GetTmpTableName();
            String finialAssignScalarTable = Generic.GetTmpTableName();
            String finialDeliveryScalarTable = Generic.GetTmpTableName();

            strSql.Length = 0;
            strSql.Append(" CASE ");
            for (Int32 i = 1; i <= intMaxSizeNum; i++)
            {
                // This builds one CASE that picks the size column named by the row's FieldName.
                // For example, a size mapped to 'S3' takes C.S3. Sizes beyond the generated
                // branches give NULL, and SUM skips NULLs.
                strSql.AppendFormat(String.Format(" WHEN GS.FieldName = 'S{0}' THEN ISNULL(C.S{0},0)", i.ToString()));
                strSizeSql.AppendFormat(String.Format(", SUM(CASE WHEN GS.FieldName = 'S{0}' THEN ISNULL(C.S{0},0) ELSE 0 END) S{0}", i.ToString()));
            }

            strSql.Append(" END ");
            String strSql2 = strSql.ToString();
            String strSizeSql2 = strSizeSql.ToString();
            strSql.Length = 0;

            // Lists every customer, mode and item that a warehouse quota covers. Items whose quota
            // line quantities sum to 0 are dropped by HAVING.
            strSql.AppendLine(" SELECT A.AssignScalarID, A.Customer_ID, A.Mode, B.Warehouse_No, C.Goods_No, C.ColorID, C.[Long], C.[Size]");
            strSql.AppendLine(" INTO [" + assignScalarTmpTable + "]");
            strSql.AppendLine(" FROM CustomerAssignScalar A");
            strSql.AppendLine("      INNER JOIN AssignScalar B ON A.AssignScalarID = B.AssignScalarID");
            strSql.AppendLine(" \t INNER JOIN AssignScalarList C ON A.AssignScalarID = C.AssignScalarID");
            strSql.AppendLine(" WHERE B.Warehouse_No = @Warehouse_No");

            if (!String.IsNullOrEmpty(scalarTable)) strSql.AppendLine(" AND Exists( SELECT 1 FROM " + scalarTable + " WHERE A.AssignScalarID = AssignScalarID )");

            strSql.AppendLine(" GROUP BY A.AssignScalarID, A.Customer_ID, A.Mode, B.Warehouse_No, C.Goods_No, C.ColorID, C.[Long], C.[Size]");
            strSql.AppendLine(" HAVING SUM(C.Quantity) <> 0");
            strSql.AppendLine(" CREATE CLUSTERED INDEX [IX_MultipleField] ON [dbo].[" + assignScalarTmpTable + "] ( Customer_ID, Mode, Warehouse_No, Goods_No, ColorID, [Long], [Size] ) ON [PRIMARY]");           
            ExecuteWithWarehouseNo(strSql.ToString());

            strSql.Length = 0;
            // Sums posted delivery quantities per quota and item, with each size read from its own
            // column through the CASE.
            strSql.AppendLine(" SELECT PE.AssignScalarID, B.Goods_No, C.ColorID, C.Long, GS.Size, SUM(" + strSql2 + ") AS Quantity");
            strSql.AppendLine(" INTO " + deliveryTmpTable);
            strSql.AppendLine(" FROM Delivery A ");
            strSql.AppendLine("      INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            strSql.AppendLine("      INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID");
            // The inner join to vGoodsSize expands each delivery detail into one row per size of
            // the goods, and the CASE then keeps the matching column value.
            strSql.AppendLine("      INNER JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_No");
            // A delivery is charged to a quota when warehouse, customer, mode, goods, colour,
            // length and size all match. If several quotas match, each of them receives the full
            // quantity.
            strSql.AppendLine("      INNER JOIN [" + assignScalarTmpTable + "] PE ON A.Warehouse_No = PE.Warehouse_No AND A.Customer_ID = PE.Customer_ID");
            strSql.AppendLine("             AND A.[Mode] = PE.Mode AND B.Goods_No = PE.Goods_No AND C.ColorID = PE.ColorID");
            strSql.AppendLine("             AND C.Long = PE.Long AND GS.[Size] = PE.[Size] ");
            strSql.AppendLine(" WHERE A.Posted = 1 AND A.Warehouse_No = @Warehouse_No");
            // Only items that appear in the order data are counted.
            strSql.AppendLine("   AND Exists( SELECT 1 FROM [" + dataTable + "] ");
            strSql.AppendLine("               WHERE B.Goods_No = Goods_No AND C.ColorID = ColorID AND C.Long = Long AND GS.Size = Size )");
            strSql.AppendLine(" GROUP BY PE.AssignScalarID, B.Goods_No, C.ColorID, C.Long, GS.Size");
            strSql.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignGoodsColorLong] ON [dbo].[" + deliveryTmpTable + "] ( AssignScalarID, Goods_No, ColorID, [Long], [Size] ) ON [PRIMARY]");
            strSql.AppendLine(" CREATE NONCLUSTERED INDEX [IX_GoodsColorLong] ON [dbo].[" + deliveryTmpTable + "] ( Goods_No, ColorID, [Long], [Size] ) ON [PRIMARY]");
            ExecuteWithWarehouseNo(strSql.ToString());
            return deliveryTmpTable;
        }

        
        /// <summary>
        /// 把表转换成当前所分配的数据,并将分配的数据减掉出货单的分配数据
        /// </summary>
        /// <param name="scalarTable">额度表</param>
        /// <param name="dataTable">订单数据表</param>
        /// <param name="deliveryScalarTable">出货单的额度扣除数据表</param>
        /// <returns>返回临时空间表,存放各个额度所分配的数据</returns>
        public String CalcAssignScalarBalanceData(String scalarTable, String dataTable, String deliveryScalarTable)
        {
            // Only the connection is initialised here. The caller supplies the table names, and
            // the scalar table name is concatenated into the SQL, so it must not be empty.
            if (da == null) InitAccess();
            StringBuilder strSql = new StringBuilder();
            String finialScalarTable = Generic.GetTmpTableName();
            String finialDeliveryScalarTable = Generic.GetTmpTableName();

            strSql.Length = 0;
            // Starts from allocated quantities of the given quotas, limited to ordered items, with
            // NULL treated as 0.
            strSql.AppendLine(" SELECT A.AssignScalarID, A.Goods_No, A.ColorID, A.Long, A.Size, ISNULL(A.Quantity,0) As Quantity");
            strSql.AppendLine(" INTO " + finialScalarTable);
            strSql.AppendLine(" FROM AssignScalarList A  ");
            strSql.AppendLine(" WHERE 1 = 1");
            strSql.AppendLine("   AND Exists( SELECT 1 FROM " + scalarTable + " WHERE A.AssignScalarID = AssignScalarID )");
            strSql.AppendLine("   AND Exists( SELECT 1 FROM [" + dataTable + "] ");
            strSql.AppendLine("               WHERE A.Goods_No = Goods_No AND A.ColorID = ColorID AND A.Long = Long AND A.Size = Size )");
            strSql.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLong] ON [dbo].[" + finialScalarTable + "] ( AssignScalarID, Goods_No, ColorID, [Long], [Size] ) ON [PRIMARY]");
            strSql.AppendLine(" CREATE NONCLUSTERED INDEX [IX_AssignGoodsColorLong] ON [dbo].[" + finialScalarTable + "] ( Goods_No, ColorID, [Long], [Size] ) ON [PRIMARY]");
            da.ExecuteNonQuery(strSql.ToString());

            strSql.Length = 0;
            // Delivered quantities are added as negative rows, so the grouped sum below gives
            // allocated minus delivered. For example, 10 allocated and 4 delivered gives 6.
            strSql.AppendLine( " INSERT INTO "+finialScalarTable+"( AssignScalarID, Goods_No, ColorID, Long, Size, Quantity )");
            strSql.AppendLine( " SELECT AssignScalarID, Goods_No, ColorID, Long, Size, -1 * ISNULL(Quantity,0)");
            strSql.AppendLine( " FROM "+deliveryScalarTable);
            da.ExecuteNonQuery(strSql.ToString());

            strSql.Length = 0;
            // A delivery row with no matching quota line survives the grouping alone and yields a
            // negative balance.
            strSql.AppendLine(" SELECT AssignScalarID, Goods_No, ColorID, Long, Size, SUM(Quantity) As Quantity");
            strSql.AppendLine(" INTO "+finialDeliveryScalarTable);
            strSql.AppendLine(" FROM " + finialScalarTable);
            strSql.AppendLine(" GROUP BY AssignScalarID, Goods_No, ColorID, Long, Size");
            strSql.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignGoodsColorLongSize] ON [dbo].[" + finialDeliveryScalarTable + "] ( AssignScalarID, Goods_No, ColorID, [Long], [Size] ) ON [PRIMARY]");
            strSql.AppendLine(" CREATE NONCLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + finialDeliveryScalarTable + "] ( Goods_No, ColorID, [Long], [Size] ) ON [PRIMARY]");
            da.ExecuteNonQuery(strSql.ToString());

            return finialDeliveryScalarTable;
        }

        /// <summary>
        /// 根据库存减去额度的所有自由库存,并减掉大于订单的额度为自由库存
        /// </summary>
        /// <param name="warehouse_no"></param>
        /// <param name="scalarTable"></param>
        /// <param name="dataTable"></param>
        /// <param name="balanceScalarTable"></param>
        /// <returns></returns>
        private String CalcAutoStock(String warehouse_no, String scalarTable, String dataTable, String balanceScalarTable)
        {
            StringBuilder strSql = new StringBuilder();

            strSql.Length = 0;
            String s1 = "";
            // Builds ", SUM(ISNULL(S1,0)) As S1, ..." to total stock per size column.
            for (Int32 i = 1; i <= intSizeCount; i++)
            {
                strSql.AppendFormat( ", SUM(ISNULL(S{0},0)) As S{0}" , i.ToString() );
            }
            s1 = strSql.ToString();
            String s2 = strSql.ToString();
            String colorLongValueTable = Generic.GetTmpTableName();
            String stockValueTable = Generic.GetTmpTableName();

            strSql.Length = 0;
            // Sums warehouse stock per goods, colour and length. The stock is limited to
            // combinations that appear in the order data.
            strSql.AppendLine(" SELECT A.Goods_No, B.ColorID, B.Long" + s1);
            strSql.AppendLine(" INTO " + stockValueTable);
            strSql.AppendLine(" FROM Stock A");
            strSql.AppendLine("      INNER JOIN StockDetail B ON A.StockCode = B.StockCode ");
            strSql.AppendLine(" WHERE A.Warehouse_No = @Warehouse_No");
            strSql.AppendLine("   AND Exists( SELECT 1 FROM " + dataTable + " WHERE A.Goods_No = Goods_No ");
            strSql.AppendLine("               AND B.ColorID = ColorID AND B.Long = Long )");
            strSql.AppendLine(" GROUP BY A.Goods_No, B.ColorID, B.Long");
            strSql.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLong] ON [dbo].[" + stockValueTable + "] ( Goods_No, ColorID, [Long] ) ON [PRIMARY]");

            List<IDataParameter> lstIDataParameter = new List<IDataParameter>();
            IDataParameter idataparameter = null;
            idataparameter = da.AddParameter("@Warehouse_No", DataAccess.DataType.VarChar);
            idataparameter.Direction = ParameterDirection.Input;
            idataparameter.Value = warehouse_no;
            lstIDataParameter.Add(idataparameter);
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = strSql.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = lstIDataParameter.ToArray();
            da.ExecuteNonQuery(cs);

            // Reshapes the per-size stock columns into one row per size, so the stock can be
            // combined with the size-based balance rows.
            Generic.AlterRowToCol(da, stockValueTable, colorLongValueTable);

            strSql.Length = 0;
            // Remaining quota balances from every quota are added as negative rows, so summing per
            // item gives stock not reserved by any quota. For example, stock of 20 with balances
            // of 6 and 5 gives 9.
            strSql.AppendLine(" INSERT INTO " + colorLongValueTable + "( Goods_No, ColorID, Long, Size, Quantity )");
            strSql.AppendLine(" SELECT Goods_No, ColorID, Long, Size, -1 * Quantity");
            strSql.AppendLine(" FROM " + balanceScalarTable);
            strSql.AppendLine(" CREATE CLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + colorLongValueTable + "] ( Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            da.ExecuteNonQuery(strSql.ToString());

            String autoStockTmpTable = Generic.GetTmpTableName();
            String finialTable = Generic.GetTmpTableName();

            strSql.Length = 0;
            // Collapses stock and negative balance rows into one net free-stock figure per goods,
            // colour, length and size. This figure can be negative.
            strSql.AppendLine(" SELECT Goods_No, ColorID, Long, Size, SUM( Quantity ) As Quantity");
            strSql.AppendLine(" INTO " + finialTable);
            strSql.AppendLine(" FROM " + colorLongValueTable );
            strSql.AppendLine(" GROUP BY Goods_No, ColorID, Long, Size");
            da.ExecuteNonQuery(strSql.ToString());

            strSql.Length = 0;
            // This comma join has no condition, so it is a cross join that copies every free-stock
            // row to every quota in scalarTable. For example, 3 quotas and 50 item rows give 150
            // rows, which GetResult then trims to ordered keys.
            strSql.AppendLine(" SELECT B.AssignScalarID, A.Goods_No, A.ColorID, A.Long, A.Size, A.Quantity");
            strSql.AppendLine(" INTO " + autoStockTmpTable);
            strSql.AppendLine(" FROM [" + finialTable + "] A, [" + scalarTable + "] B");
            strSql.AppendLine(" CREATE CLUSTERED INDEX [IX_AssignGoodsColorLongSize] ON [dbo].[" + autoStockTmpTable + "] ( AssignScalarID, Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            strSql.AppendLine(" CREATE NONCLUSTERED INDEX [IX_GoodsColorLongSize] ON [dbo].[" + autoStockTmpTable + "] ( Goods_No, ColorID, Long, Size ) ON [PRIMARY]");
            da.ExecuteNonQuery(strSql.ToString());
            return autoStockTmpTable;
        }

        private void ExecuteWithWarehouseNo(String commandText)
        {
            List<IDataParameter> lstIDataParameter = new List<IDataParameter>();
            IDataParameter idataparameter = da.AddParameter("@Warehouse_No", DataAccess.DataType.VarChar);
            idataparameter.Direction = ParameterDirection.Input;
            idataparameter.Value = warehouse_no;
            lstIDataParameter.Add(idataparameter);
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = commandText;
            cs.CommandType = CommandType.Text;
            cs.Parameters = lstIDataParameter.ToArray();
            da.ExecuteNonQuery(cs);
        }
    }
}
