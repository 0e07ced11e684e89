/*
 * Builds the order-owed analysis report in SQL tables. Calculate first opens one manually held
 * connection. It then turns the condition DataSet into indexed customer, goods and warehouse
 * filter tables, an order-type SQL list, a vertical-size flag and an output-item helper, after
 * which pssOpenData runs the steps. Posted orders, sorted-but-unsent goods and posted deliveries
 * are each inserted as separate rows into one result table, the last two with negated owed
 * columns, so summing the owed columns gives ordered minus sorted-unsent minus delivered. Optional
 * current and usable stock are summed per goods, color and length. The rows are then pivoted to
 * one row per size or kept with per-size columns, grouped by the configured output items and
 * returned as a paged DataSet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torvoza.Common.Dal;
using Dorvitec.DB;
using System.Data;
namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    ///  订单欠数分析表
    /// </summary>
    public class RptOrderLogOwe
    {
        #region 属性
        /// <summary>
        /// Condition tables read by InitData: WarehouseFilter, CustomerFilter and GoodsFilter are
        /// optional, OtherFilter must hold an OrderType row, and OutItem feeds the output helper.
        /// Must be set before Calculate, since InitData dereferences it right away.
        /// </summary>
        private DataSet _DsCondition = null;
        /// <summary>
        /// 查询条件
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// Passed to every filter builder together with the chosen filter rows; set it before
        /// Calculate.
        /// </summary>
        private string _UserNo = null;
        /// <summary>
        /// 用户编号
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion
        #region 变量
        /// <summary>
        /// Replaced in InitData by the helper built from the OutItem table; its OutItem, GroupItem
        /// and OrderItem strings shape the final select of both result methods.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// Shared buffer for most SQL statements; each method resets Length to 0 before building,
        /// so no statement carries text left from an earlier one.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Number of size slots S1..Sn, read once when the object is created; it sets how many
        /// per-size columns are generated and how many pivot passes AlterVerticalTable runs.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();
        /// <summary>
        /// Names of the filter tables made in InitData; every source query tests membership against
        /// their ID column.
        /// </summary>
        private string tbGoodsFilter = null;
        private string tbCustomerFilter = null;
        private string tbWarehouseFilter = null;

        /// <summary>
        /// Comma-separated SQL literal list from BuildOrderTypeList; an empty string makes every
        /// source query add 1=2 and so insert no rows.
        /// </summary>
        private string _OrderType = null;
        private bool IsVerticalSize = false;
        /// <summary>
        /// Opened in InitData with ManualConnection set, so all statements of one Calculate call
        /// run on this one connection; pssOpenData closes it at the end.
        /// </summary>
        private DataAccess da;
        #endregion
        #region 方法
        /// <summary>
        /// 初始化
        /// </summary>
        private void InitData()
        {
            // A new connection is made and held manually so the steps below and all of pssOpenData
            // share it until it is closed.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();

            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            #region 生成查询条件
            //生成仓库选择过滤的临时表
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                // When the condition has no WarehouseFilter table, null is passed in its place;
                // either way the returned table name is kept for the stock queries.
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // The ID column is indexed because the EXISTS lookups and the stock helper match on
            // it; reusing the index name [ID] works because SQL Server index names only need to be
            // unique within one table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            //生成客户选择过滤的临时表
            
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
               tbCustomerFilter= Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }

            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            //生成商品选择过滤的临时表
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            //订单类型处理
            _OrderType = BuildOrderTypeList(Convert.ToString(_DsCondition.Tables["OtherFilter"].Select("ID = 'OrderType'")[0]["Data"]).Trim());
            //是否纵向显示
            IsVerticalSize = false;
            // The OrderType row read just above is required: Select returns an empty array without
            // it and [0] throws. The IsVerticalSize row is optional, and only the exact text "1"
            // turns vertical output on; any other value or a missing row keeps the per-size column
            // layout.
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVerticalSize'");
            if (drs.Length > 0)
            {
                if (drs[0]["Data"].ToString() == "1")
                    IsVerticalSize = true;
            }
            #endregion

            // The OutItem table becomes the helper whose strings decide stock loading in
            // pssOpenData and the select, group and order clauses in the result methods.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 将订单类型列表整理为SQL字符串常量列表
        /// </summary>
        private static string BuildOrderTypeList(string value)
        {
            // Tokenizes left to right: commas and whitespace between items are skipped, a quoted
            // item may have an N prefix and doubled quotes, and an unquoted item runs to the next
            // comma and is trimmed. Each item is re-emitted as a quoted literal. Example: a,
            // N'b''c' gives 'a',N'b''c'.
            List<string> items = new List<string>();
            int i = 0;
            while (i < value.Length)
            {
                char ch = value[i];
                if (ch == ',' || char.IsWhiteSpace(ch)) { i++; continue; }
                string prefix = "";
                // N or n counts as a prefix only when a quote follows at once; otherwise it starts
                // an unquoted item, so Nike stays 'Nike'.
                if ((ch == 'N' || ch == 'n') && i + 1 < value.Length && value[i + 1] == '\'')
                {
                    prefix = "N";
                    i++;
                    ch = value[i];
                }
                StringBuilder item = new StringBuilder();
                if (ch == '\'')
                {
                    i++;
                    while (i < value.Length)
                    {
                        if (value[i] == '\'')
                        {
                            // A doubled quote inside the literal stands for one quote character,
                            // while a single quote ends the item; a literal with no closing quote
                            // runs to the end of the input.
                            if (i + 1 < value.Length && value[i + 1] == '\'') { item.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        item.Append(value[i]);
                        i++;
                    }
                    // Quotes collected from '' pairs are doubled again here, so the output literal
                    // has the same text as the input one, with any prefix written as upper-case N.
                    items.Add(prefix + "'" + item.ToString().Replace("'", "''") + "'");
                }
                else
                {
                    while (i < value.Length && value[i] != ',') { item.Append(value[i]); i++; }
                    // Quotes inside an unquoted item are doubled too, so ab'c gives 'ab''c'.
                    items.Add("'" + item.ToString().Trim().Replace("'", "''") + "'");
                }
            }
            // Empty or comma-only input yields an empty string, which the source queries turn into
            // 1=2.
            return string.Join(",", items.ToArray());
        }

        /// <summary>
        /// 计算
        /// </summary>
        public DataSet Calculate()
        {
            // InitData must run first: it opens the connection and builds the filter tables and
            // settings that every step of pssOpenData reads.
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 计算方法
        /// </summary>
        private DataSet pssOpenData()
        {
            DataTable dtPage = null;

            // Result and stock table names are reserved up front; the stock tables are only
            // created when an output item mentions stock.
            string tbTempResult = Generic.GetTmpTableName();

            string tbStock = Generic.GetTmpTableName();
            string tbUseableStock = Generic.GetTmpTableName();

            string strOutItem = outItemHelper.OutItem;

            #region Create Temp table
            // The result table is created empty first so the three source steps can each insert
            // into the same column layout.
            CreateTempTable(tbTempResult);
            #endregion
            #region Get Order
            // Each source inserts its own rows with no merging: orders add positive owed values,
            // sorting and deliveries add negative ones, and only the sums in the final select
            // combine them.
            GetOrderData(tbTempResult);
            #endregion
            #region Get Sorting Not Delivered
            GetSortingNoDeliveryData(tbTempResult);
            #endregion
            #region Get Delivery
            GetDeliveryData(tbTempResult);
            #endregion
            #region Get Stock
            // Contains("库存") matches both stock items, so GetStock runs when either is requested
            // and then checks each one itself.
            if (strOutItem.Contains("库存"))
            {
                GetStock(tbStock, tbUseableStock);
            }
            #endregion
            DataSet ds = null;
            if (IsVerticalSize)
            {
                string temp = Generic.GetTmpTableName();
                // Vertical mode pivots the per-size columns into one row per size before grouping.
                AlterVerticalTable(tbTempResult, temp);
                string tbStockCol = Generic.GetTmpTableName();
                // Quantity is dropped before AlterRowToCol, leaving only the per-size stock
                // columns to convert. The target names are passed on even when no stock item was
                // chosen, and GetVerticalResult reads them only when its own flags ask for stock.
                if (strOutItem.Contains("仓库库存"))
                {
                    Generic.DropColumnOfTable(da, tbStock, "Quantity");
                    Generic.AlterRowToCol(da, tbStock, tbStockCol);
                }
                string tbUseableStockCol = Generic.GetTmpTableName();
                if (strOutItem.Contains("仓库可用库存"))
                {
                    Generic.DropColumnOfTable(da, tbUseableStock, "Quantity");
                    Generic.AlterRowToCol(da, tbUseableStock, tbUseableStockCol);
                }
                ds = GetVerticalResult(temp, tbStockCol, tbUseableStockCol);
            }
            else
            {
                ds = GetResult(tbTempResult, tbStock, tbUseableStock);

                dtPage = Generic.GetSizeTable(da, tbGoodsFilter);
                // A DataTable can belong to only one DataSet, so it is detached from any set it
                // came with before being added as SizeClass.
                if (dtPage.DataSet != null)
                    dtPage.DataSet.Tables.Remove(dtPage);
                dtPage.TableName = "SizeClass";
                ds.Tables.Add(dtPage);
            }

            // Closes the connection opened in InitData and turns manual mode off again.
            da.Close();
            da.ManualConnection = false;
            // AcceptChanges marks all returned rows Unchanged, so callers see no pending
            // additions.
            ds.AcceptChanges();

            return ds;
        }

        private void CreateTempTable(string tbTempResult)
        {
            // select top 0 ... into copies column types from the order tables without copying
            // rows, giving per-size columns for each of the four measures plus a quantity and a
            // DECIMAL(18,2) amount column each; the FROM list needs no join conditions since no
            // row is returned.
            sb.Length = 0;
            sb.AppendLine("select top 0 a.Customer_ID,a.[Type],b.Goods_No,c.ColorID,c.Long,b.Unitprice");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "订货$"));
            sb.AppendLine(",b.Quantity as 订货$数量,CONVERT(DECIMAL(18,2),0) as 订货$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "配货未出$"));
            sb.AppendLine(",b.Quantity as 配货未出$数量,CONVERT(DECIMAL(18,2),0) as 配货未出$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "出货$"));
            sb.AppendLine(",b.Quantity as 出货$数量,CONVERT(DECIMAL(18,2),0) as 出货$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "逻辑欠数$"));
            sb.AppendLine(",b.Quantity as 逻辑欠数$数量,CONVERT(DECIMAL(18,2),0) as 逻辑欠数$金额");
            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from Orders a,OrderGoods b,OrderDetail c ");
            da.ExecuteNonQuery(sb.ToString());
        }

        private void AlterVerticalTable(string rowTable, string colTable)
        {
            StringBuilder sb = new StringBuilder();
            // Staging table with one Size column in place of the per-size columns; top 0 again
            // copies only the column types.
            string tempT1 = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" SELECT TOP 0 Customer_ID, [Type], Goods_No, ColorID, Long, CAST('' AS VARCHAR(50)) AS Size, ");
            sb.AppendLine("        订货$数量,订货$金额, 配货未出$数量,配货未出$金额, 出货$数量,出货$金额, 逻辑欠数$数量,逻辑欠数$金额");
            sb.AppendLine(" INTO " + tempT1);
            sb.AppendLine(" FROM [" + rowTable + "]");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + tempT1 + "]( Customer_ID, [Type], Goods_No, ColorID, Long,  ");
            sb.AppendLine("        Size, 订货$数量,订货$金额, 配货未出$数量,配货未出$金额, 出货$数量,出货$金额, 逻辑欠数$数量,逻辑欠数$金额 )");
            sb.AppendLine(" SELECT A.Customer_ID, A.[Type], A.Goods_No, A.ColorID, A.Long, B.Size,");
            // A template in which {0} is the size slot number, run once per slot. It joins
            // vGoodsSize on FieldName S{0} to get that slot's size name for the goods, and amounts
            // are recomputed as unit price times slot quantity. Example: 订货$S2 = 4 at Unitprice 50
            // gives a row with that size, 订货$数量 4 and 订货$金额 200.
            sb.AppendLine("        ISNULL(订货$S{0},0),ISNULL(A.Unitprice,0)*ISNULL(订货$S{0},0), ISNULL(配货未出$S{0},0), ISNULL(A.Unitprice,0)*ISNULL(配货未出$S{0},0)");
            sb.AppendLine(", ISNULL(出货$S{0},0), ISNULL(A.Unitprice,0)*ISNULL(出货$S{0},0), ISNULL(逻辑欠数$S{0},0), ISNULL(A.Unitprice,0)*ISNULL(逻辑欠数$S{0},0)");
            sb.AppendLine(" FROM [" + rowTable + "] A");
            sb.AppendLine("      INNER JOIN vGoodsSize B ON A.Goods_No = B.Goods_No");
            sb.AppendLine(" WHERE B.FieldName = 'S{0}'");
            // Rows where all four measures of this slot are zero or null are skipped, so empty
            // sizes produce no vertical rows.
            sb.AppendLine(" AND (ISNULL(订货$S{0},0)<>0 OR ISNULL(配货未出$S{0},0)<>0 OR ISNULL(出货$S{0},0)<>0 OR ISNULL(逻辑欠数$S{0},0)<>0)");
            string strInsert = sb.ToString();

            // Runs intSizeCount inserts; with a count of 0 the staging table stays empty.
            for (int i = 1; i <= intSizeCount; i++)
            {
                da.ExecuteNonQuery(string.Format(strInsert, i.ToString()));
            }
            sb.Length = 0;
            // Rows from different sources with the same customer, type, goods, color, length and
            // size are summed into one row of the output table.
            sb.AppendLine(" SELECT Customer_ID, [Type], Goods_No, ColorID, Long, Size, ");
            sb.AppendLine(" SUM(订货$数量) As 订货$数量,SUM(订货$金额) As 订货$金额, SUM(配货未出$数量) As 配货未出$数量, SUM(配货未出$金额) As 配货未出$金额");
            sb.AppendLine(", SUM(出货$数量) As 出货$数量, SUM(出货$金额) As 出货$金额, SUM(逻辑欠数$数量) As 逻辑欠数$数量, SUM(逻辑欠数$金额) As 逻辑欠数$金额");
            sb.AppendLine(" INTO " + colTable);
            sb.AppendLine(" FROM " + tempT1);
            sb.AppendLine(" GROUP BY Customer_ID, [Type], Goods_No, ColorID, Long, Size");
            da.ExecuteNonQuery(sb.ToString());
        }

        private void GetOrderData(string tbTempResult)
        {
            string strWhere = "";

            // Customer and goods must appear in the filter tables; because of ISNULL, a null type
            // matches only an empty literal in the list.
            strWhere += string.Format("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            strWhere += string.Format("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            if (_OrderType == "")
            {
                strWhere += "    and 1=2 ";
            }
            else
            {
                strWhere += "    and ISNULL(a.Type, '') in (" + _OrderType + ") \n";
            }

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Customer_ID,[Type],Goods_No,ColorID,Long,Unitprice");
            // Order quantities fill both the ordered columns and the owed columns with the same
            // positive values; the sorting and delivery steps later add negatives to the owed
            // columns.
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "订货$"));
            sb.AppendLine(",订货$数量,订货$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "逻辑欠数$"));
            sb.AppendLine(",逻辑欠数$数量,逻辑欠数$金额)");
            sb.AppendLine("select a.Customer_ID,a.[Type],b.Goods_No,c.ColorID,c.Long,b.Unitprice");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "b.Unitprice*c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "b.Unitprice*c."));
            sb.AppendLine("from Orders a");
            sb.AppendLine("inner join OrderGoods b on a.OrderID=b.OrderID");
            sb.AppendLine("inner join OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
            // Only posted orders count. Rows are grouped per customer, type, goods, color, length
            // and unit price, so lines of one goods at different prices stay separate rows.
            sb.AppendLine("where a.Posted=1");
            sb.AppendLine(strWhere);
            sb.AppendLine("group by a.Customer_ID,a.[Type],b.Goods_No,c.ColorID,c.Long,b.Unitprice");
            da.ExecuteNonQuery(sb.ToString());
        }

        private void GetSortingNoDeliveryData(string tbTempResult)
        {
            string strWhere = "";

            strWhere += string.Format("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            strWhere += string.Format("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            if (_OrderType == "")
            {
                strWhere += "    and 1=2 ";
            }
            else
            {
                strWhere += "    and ISNULL(a.Type, '') in (" + _OrderType + ") \n";
            }

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Customer_ID,[Type],Goods_No,ColorID,Long,Unitprice");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "配货未出$"));
            sb.AppendLine(",配货未出$数量,配货未出$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "逻辑欠数$"));
            sb.AppendLine(",逻辑欠数$数量,逻辑欠数$金额)");
            sb.AppendLine("select a.Customer_ID,a.[Type],b.Goods_No,c.ColorID,c.Long,b.Unitprice");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "b.Unitprice*c."));
            // The -c. prefix negates the quantities and amounts put in the owed columns, so unsent
            // sorted goods reduce what is still owed. Example: ordered 10, sorted-unsent 3,
            // delivered 5 leaves an owed sum of 2.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
            sb.AppendFormat(",{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "-b.Unitprice*c."));
            sb.AppendLine("from Sorting a");
            sb.AppendLine("inner join SortingGoods b on a.SortingID=b.SortingID");
            sb.AppendLine("inner join SortingDetail c on b.SortingGoodsID=c.SortingGoodsID");
            // Counts only sorting documents with flag 0 and no posted delivery of type 1 or 2
            // pointing at them. Once such a delivery exists, GetDeliveryData subtracts those goods
            // instead.
            sb.AppendLine("where a.flag=0 ");
            sb.AppendLine("and Not Exists(select 1 from Delivery where ([Type]=1 or [Type]=2) and Posted=1 and SortingID=a.SortingID )");
            sb.AppendLine(strWhere);
            sb.AppendLine("group by a.Customer_ID,a.[Type],b.Goods_No,c.ColorID,c.Long,b.Unitprice");
            da.ExecuteNonQuery(sb.ToString());
        }

        private void GetDeliveryData(string tbTempResult)
        {
            string strWhere = "";

            strWhere += string.Format("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            strWhere += string.Format("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            if (_OrderType == "")
            {
                strWhere += "    and 1=2 ";
            }
            else
            {
                // Deliveries filter on their Mode column where the other sources use Type, and
                // Mode is also what goes into the [Type] column below.
                strWhere += "    and ISNULL(a.Mode, '') in (" + _OrderType + ") \n";
            }

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Customer_ID,[Type],Goods_No,ColorID,Long,Unitprice");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "出货$"));
            sb.AppendLine(",出货$数量,出货$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "逻辑欠数$"));
            sb.AppendLine(",逻辑欠数$数量,逻辑欠数$金额)");
            // BalancePrice is stored as Unitprice, so delivered amounts here and in the vertical
            // pivot use that price.
            sb.AppendLine("select a.Customer_ID,a.[Mode],b.Goods_No,c.ColorID,c.Long,b.BalancePrice");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "b.BalancePrice*c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
            sb.AppendFormat(",{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "-b.BalancePrice*c."));
            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            // Only posted deliveries of type 1 or 2 count, the same conditions that decide which
            // sorting documents GetSortingNoDeliveryData leaves out.
            sb.AppendLine("where a.Posted=1 and a.Type in (1,2)");
            sb.AppendLine(strWhere);
            sb.AppendLine("group by a.Customer_ID,a.[Mode],b.Goods_No,c.ColorID,c.Long,b.BalancePrice");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 获取库存
        /// </summary>
        private void GetStock(string tbStock, string tbUseableStock)
        {
            // One table name is shared by both branches. Each helper call fills it through ref,
            // and the table is dropped with p_DropTable once its rows are summed into the target.
            string tempStock = Generic.GetTmpTableName();
            string strOutItem = outItemHelper.OutItem;
            StockHelper stockHelper = new StockHelper(da);
            if (strOutItem.Contains("仓库库存"))
            {
                // Current stock is computed as of today for the goods and warehouses in the filter
                // tables, matched on their ID columns.
                stockHelper.ReCalcStockByWarehouse(tbGoodsFilter,
                    "ID", tbWarehouseFilter, "ID", System.DateTime.Today, ref tempStock);
                sb.Length = 0;
                // Rows are summed per goods, color and length into per-size columns plus a total
                // Quantity, so warehouses are no longer told apart.
                sb.AppendLine("select Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, ""));
                sb.AppendLine("into " + tbStock);
                sb.AppendLine("from " + tempStock);
                sb.AppendLine("group by Goods_No,ColorID,Long");
                da.ExecuteNonQuery(sb.ToString());
                da.ExecuteNonQuery("p_DropTable " + tempStock);
            }

            if (strOutItem.Contains("仓库可用库存"))
            {
                // Usable stock takes no date, unlike the current-stock call above.
                stockHelper.ReCalcUsableStockByWarehouse(tbGoodsFilter, "ID",
                        tbWarehouseFilter, "ID", ref tempStock);
                sb.Length = 0;
                sb.AppendLine("select Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, ""));
                sb.AppendLine("into " + tbUseableStock);
                sb.AppendLine("from " + tempStock);
                sb.AppendLine("group by Goods_No,ColorID,Long");
                da.ExecuteNonQuery(sb.ToString());
                da.ExecuteNonQuery("p_DropTable " + tempStock);
            }
        }

        private DataSet GetVerticalResult(string tbTempResult, string tbStock, string tbUsableStock)
        {
            string strOutItem = outItemHelper.OutItem;
            string tbStockCol = Generic.GetTmpTableName();
            string tbUseableCol = Generic.GetTmpTableName();
            string strGroupFilter1 = "";
            string strGroupFilter2 = "";
            string strGroupItem = outItemHelper.GroupItem;
            string strOrderByField = outItemHelper.OrderItem;

            #region Deal With Out Item
            // Output items are select fragments with #...# markers. Each marker found sets a flag
            // and is removed, and the ', ,' it leaves is collapsed to one comma.
            bool blnShowSize = false, blnShowQuantity = false, blnShowStockQuantity = false, blnShowUseableQuantity = false;
            if (strOutItem.Contains("#尺码#"))
            {
                blnShowSize = true;
                strOutItem = strOutItem.Replace("#尺码#", "");
                strOutItem = strOutItem.Replace(", ,", ",");
            }
            if (strOutItem.Contains("#数量#"))
            {
                blnShowQuantity = true;
                strOutItem = strOutItem.Replace("#数量#", "");
                strOutItem = strOutItem.Replace(", ,", ",");
            }
            if (strOutItem.Contains("#仓库库存#"))
            {
                blnShowStockQuantity = true;
                strOutItem = strOutItem.Replace("#仓库库存#", "");
                strOutItem = strOutItem.Replace(", ,", ",");
            }
            if (strOutItem.Contains("#仓库可用库存#"))
            {
                blnShowUseableQuantity = true;
                strOutItem = strOutItem.Replace("#仓库可用库存#", "");
                strOutItem = strOutItem.Replace(", ,", ",");
            }

            if (strOutItem.Contains("#结算额#"))
            {
                // The settlement-amount marker is expanded in place into sums of the four amount
                // columns.
                strOutItem = strOutItem.Replace("#结算额#",
                    "sum(t1.订货$金额) as 订货$金额,sum(t1.配货未出$金额) as 配货未出$金额,sum(t1.出货$金额) as 出货$金额,sum(t1.逻辑欠数$金额) as 逻辑欠数$金额 \n ");
            }

            strOutItem = strOutItem.Trim();
            // Leading and trailing commas are stripped so fragments can be appended with a leading
            // comma; if nothing is left, the StartsWith check before the final select drops that
            // comma.
            if (strOutItem == ",")
            {
                strOutItem = "";
            }
            if (strOutItem.Length > 0)
            {
                if (strOutItem[0] == ',')
                {
                    strOutItem = strOutItem.Substring(1);
                }
                if (strOutItem[strOutItem.Length - 1] == ',')
                {
                    strOutItem = strOutItem.Remove(strOutItem.Length - 1);
                }
            }
            if (blnShowSize)
            {
                strOutItem += ", t1.Size AS 尺码";
                // Size is grouped together with DisplayIndex from the DictSize join, so the
                // appended order key can sort sizes in their dictionary order.
                strGroupItem += ", t1.Size, S.DisplayIndex";
            }
            if (blnShowQuantity)
            {
                strOutItem += ",sum(t1.订货$数量) as 订货$数量,sum(t1.配货未出$数量) as 配货未出$数量,sum(t1.出货$数量) as 出货$数量,sum(t1.逻辑欠数$数量) as 逻辑欠数$数量 \n ";
                // Stock is taken with max because each stock row repeats across every result row
                // joined to it, and summing would multiply it.
                if (blnShowStockQuantity) strOutItem += ",max(t2.Quantity) as 仓库库存$数量";
                if (blnShowUseableQuantity) strOutItem += ",max(t3.Quantity) as 仓库可用库存$数量";
            }
            #endregion
            #region Calc Group Filter
            string strGoodsNoGroup = "", strColorIDGroup = "", strLongGroup = "", strSizeGroup = "";
            // Stock is joined only on keys whose names appear in the output text. strGroupFilter1
            // keeps a {1} placeholder that the join format fills with 2 or 3, giving e.g.
            // t2.Goods_No=t1.Goods_No.
            if (strOutItem.Contains("货号"))
            {
                strGoodsNoGroup = "Goods_No,";
                strGroupFilter1 += " and t{1}.Goods_No=t1.Goods_No";
            }
            if (strOutItem.Contains("颜色"))
            {
                strColorIDGroup = "ColorID,";
                strGroupFilter1 += " and t{1}.ColorID=t1.ColorID";
            }

            if (strOutItem.Contains("内长"))
            {
                strLongGroup = "Long,";
                strGroupFilter1 += " and t{1}.Long=t1.Long";
            }
            if (blnShowSize)
            {
                strSizeGroup = "Size,";
                strGroupFilter1 += " and t{1}.Size=t1.Size";

                strOrderByField += ", S.DisplayIndex";
            }
            #endregion
            #region Calc Stock
            // Stock is summed again to the chosen keys, with Remove dropping the last comma of the
            // key list. With no keys a single total row is made, and the 1=1 join attaches it to
            // every result row.
            sb.Length = 0;
            if (blnShowStockQuantity)
            {
                sb.AppendLine("select " + strGoodsNoGroup + strColorIDGroup + strLongGroup + strSizeGroup);
                sb.AppendLine("sum(Quantity) as Quantity");
                sb.AppendLine("into " + tbStockCol);
                sb.AppendLine("from " + tbStock);
                if (strGoodsNoGroup.Length + strColorIDGroup.Length + strLongGroup.Length + strSizeGroup.Length > 0)
                    sb.AppendLine("group by " + (strGoodsNoGroup + strColorIDGroup + strLongGroup + strSizeGroup).Remove(strGoodsNoGroup.Length + strColorIDGroup.Length + strLongGroup.Length + strSizeGroup.Length - 1));
            }
            if (blnShowUseableQuantity)
            {
                sb.AppendLine("select " + strGoodsNoGroup + strColorIDGroup + strLongGroup + strSizeGroup);
                sb.AppendLine("sum(Quantity) as Quantity");
                sb.AppendLine("into " + tbUseableCol);
                sb.AppendLine("from " + tbUsableStock);
                if (strGoodsNoGroup.Length + strColorIDGroup.Length + strLongGroup.Length + strSizeGroup.Length > 0)
                    sb.AppendLine("group by " + (strGoodsNoGroup + strColorIDGroup + strLongGroup + strSizeGroup).Remove(strGoodsNoGroup.Length + strColorIDGroup.Length + strLongGroup.Length + strSizeGroup.Length - 1));
            }
            // When both stock items are chosen, both select-into statements run as one batch.
            if (sb.Length > 0)
                da.ExecuteNonQuery(sb.ToString());
            #endregion

            string tbResult = Generic.GetTmpTableName();
            strOutItem = strOutItem.Trim();
            if (strOutItem.StartsWith(",")) strOutItem = strOutItem.Substring(1);
            sb.Length = 0;
            sb.AppendLine(" select " + strOutItem);
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" from {0} t1 \n", tbTempResult);
            // The group filter is joined into the format string itself, so {0} becomes the stock
            // table and {1} the alias number.
            if (blnShowStockQuantity) sb.AppendFormat("left join {0} t2 on 1=1 " + strGroupFilter1 + " \n ", tbStockCol, "2");
            if (blnShowUseableQuantity) sb.AppendFormat("left join {0} t3 on 1=1 " + strGroupFilter1 + " \n ", tbUseableCol, "3");

            sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
            // DictSize is a left join so rows whose size is missing from the dictionary are kept;
            // the other joins are inner and drop rows lacking goods, color, customer or price-view
            // data.
            sb.AppendLine("left join DictSize S ON G.Size_Class = S.Size_Class AND t1.Size = S.Size");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=t1.Customer_ID");
            sb.AppendLine("inner join vGoodsDpPrice vdp on vdp.Goods_No=t1.Goods_No and vdp.Customer_ID=t1.Customer_ID");
            sb.AppendLine(strGroupItem);
            sb.AppendLine(strOrderByField);

            da.ExecuteNonQuery(sb.ToString());

            // The grouped result is written to a table first and then read back by
            // BuildPageDataTable.
            DataSet ds = Generic.BuildPageDataTable(da, tbResult);
            return ds;
        }
        /// <summary>
        /// 组织导出的数据集
        /// </summary>
        private DataSet GetResult(string tbTempResult, string tbStock, string tbUsableStock)
        {
            string strOutItem = outItemHelper.OutItem;

            string tbStockCol = Generic.GetTmpTableName();
            string tbUseableCol = Generic.GetTmpTableName();

            string strGoodsNoGroup = "", strColorIDGroup = "", strLongGroup = "";
            string strGroupFilter1 = "";

            #region Deal With Out Item
            bool blnShowSize = false, blnShowQuantity = false, blnShowStockQuantity = false, blnShowUseableQuantity = false;
            if (strOutItem.Contains("#尺码#"))
            {
                blnShowSize = true;
                strOutItem = strOutItem.Replace("#尺码#", "");
                strOutItem = strOutItem.Replace(", ,", ",");
            }
            if (strOutItem.Contains("#数量#"))
            {
                blnShowQuantity = true;
                strOutItem = strOutItem.Replace("#数量#", "");
                strOutItem = strOutItem.Replace(", ,", ",");
            }
            if (strOutItem.Contains("#仓库库存#"))
            {
                blnShowStockQuantity = true;
                strOutItem = strOutItem.Replace("#仓库库存#", "");
                strOutItem = strOutItem.Replace(", ,", ",");
            }
            if (strOutItem.Contains("#仓库可用库存#"))
            {
                blnShowUseableQuantity = true;
                strOutItem = strOutItem.Replace("#仓库可用库存#", "");
                strOutItem = strOutItem.Replace(", ,", ",");
            }

            if (strOutItem.Contains("#结算额#"))
            {
                strOutItem = strOutItem.Replace("#结算额#",
                    "sum(t1.订货$金额) as 订货$金额,sum(t1.配货未出$金额) as 配货未出$金额,sum(t1.出货$金额) as 出货$金额,sum(t1.逻辑欠数$金额) as 逻辑欠数$金额 \n ");
            }

            strOutItem = strOutItem.Trim();
            if (strOutItem == ",")
            {
                strOutItem = "";
            }
            if (strOutItem.Length > 0)
            {
                if (strOutItem[0] == ',')
                {
                    strOutItem = strOutItem.Substring(1);
                }
                if (strOutItem[strOutItem.Length - 1] == ',')
                {
                    strOutItem = strOutItem.Remove(strOutItem.Length - 1);
                }
            }
            if (blnShowSize)
            {
                // Per-size sums of the four measures are added. Per-size stock columns appear only
                // when sizes are shown, and are taken with max for the same reason as the totals.
                strOutItem += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.订货$", "订货$");
                strOutItem += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.配货未出$", "配货未出$");
                strOutItem += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.出货$", "出货$");
                strOutItem += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.逻辑欠数$", "逻辑欠数$");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if(blnShowStockQuantity)
                    {
                        strOutItem += string.Format(",max(t2.S{0}) as 仓库库存$S{0} ", i.ToString());
                    }
                    if (blnShowUseableQuantity)
                    {
                        strOutItem += string.Format(",max(t3.S{0}) as 仓库可用库存$S{0} ", i.ToString());
                    }
                      
                }
            }
            if (blnShowQuantity)
            {
                
                strOutItem += ",sum(t1.订货$数量) as 订货$数量,sum(t1.配货未出$数量) as 配货未出$数量,sum(t1.出货$数量) as 出货$数量,sum(t1.逻辑欠数$数量) as 逻辑欠数$数量 \n ";
                if (blnShowStockQuantity) strOutItem += ",max(t2.Quantity) as 仓库库存$数量";
                if (blnShowUseableQuantity) strOutItem += ",max(t3.Quantity) as 仓库可用库存$数量";
            }
            #endregion
            #region Calc Group Filter
            // Unlike the vertical case there is no size key here, since stock keeps its per-size
            // columns.
            if (strOutItem.Contains("货号"))
            {
                strGoodsNoGroup = "Goods_No,";
                strGroupFilter1 += " and t{1}.Goods_No=t1.Goods_No";
            }
            if (strOutItem.Contains("颜色"))
            {
                strColorIDGroup = "ColorID,";
                strGroupFilter1 += " and t{1}.ColorID=t1.ColorID";
            }

            if (strOutItem.Contains("内长"))
            {
                strLongGroup = "Long,";
                strGroupFilter1 += " and t{1}.Long=t1.Long";
            }
            #endregion
            #region Calc Stock
            sb.Length = 0;
            if (blnShowStockQuantity)
            {
                sb.AppendLine("select " + strGoodsNoGroup + strColorIDGroup + strLongGroup);
                sb.AppendLine(SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine(",sum(Quantity) as Quantity");
                sb.AppendLine("into " + tbStockCol);
                sb.AppendLine("from " + tbStock);
                if (strGoodsNoGroup.Length + strColorIDGroup.Length + strLongGroup.Length > 0)
                    sb.AppendLine("group by " + (strGoodsNoGroup + strColorIDGroup + strLongGroup).Remove(strGoodsNoGroup.Length + strColorIDGroup.Length + strLongGroup.Length - 1));
            }
            if (blnShowUseableQuantity)
            {
                sb.AppendLine("select " + strGoodsNoGroup + strColorIDGroup + strLongGroup);
                sb.AppendLine(SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine(",sum(Quantity) as Quantity");
                sb.AppendLine("into " + tbUseableCol);
                sb.AppendLine("from " + tbUsableStock);
                if (strGoodsNoGroup.Length + strColorIDGroup.Length + strLongGroup.Length > 0)
                    sb.AppendLine("group by " + (strGoodsNoGroup + strColorIDGroup + strLongGroup).Remove(strGoodsNoGroup.Length + strColorIDGroup.Length + strLongGroup.Length - 1));
            }
            if (sb.Length > 0)
                da.ExecuteNonQuery(sb.ToString());
            #endregion

            string tbResult = Generic.GetTmpTableName();
            strOutItem = strOutItem.Trim();
            if (strOutItem.StartsWith(",")) strOutItem = strOutItem.Substring(1);
            sb.Length = 0;
            sb.AppendLine("select " + strOutItem);
            // Adds a __SizeClass__ column naming the smallest size class among the goods in each
            // grouped row.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" from {0} t1 \n", tbTempResult);
            if (blnShowStockQuantity) sb.AppendFormat("left join {0} t2 on 1=1 " + strGroupFilter1 + " \n ", tbStockCol, "2");
            if (blnShowUseableQuantity) sb.AppendFormat("left join {0} t3 on 1=1 " + strGroupFilter1 + " \n ", tbUseableCol, "3");

            sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=t1.Customer_ID");
            sb.AppendLine("inner join vGoodsDpPrice vdp on vdp.Goods_No=t1.Goods_No and vdp.Customer_ID=t1.Customer_ID");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            
            da.ExecuteNonQuery(sb.ToString());

            DataSet ds = Generic.BuildPageDataTable(da, tbResult);

            return ds;
        }
        #endregion
    }
}
