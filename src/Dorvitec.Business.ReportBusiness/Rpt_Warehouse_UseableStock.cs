/*
 * Builds a usable-stock report on SQL Server through chains of temp tables. For each warehouse,
 * goods, color and length it puts side by side the stocked quantity, the usable quantity and their
 * difference, with per-size columns S1..Sn. Callers set DsCondition and UserNo, then call
 * Calculate. Calculate runs InitData to open the shared connection, build the permission-filtered
 * goods and warehouse tables and read the layout flags. It then fills a stock table and a
 * per-warehouse usable table and merges them, either one row per size (vertical) or with size
 * columns (horizontal). GetSecondDetail is a drill-down for one goods that gathers the documents
 * holding stock into one table; it shares only the da connection.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;

using Torvoza.Common.Dal;

using Dorvitec.DB;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    public class Rpt_Warehouse_UseableStock
    {
        /// <summary>
        /// Created on first use by InitDataAccess or GetSecondDetail and reused afterwards, so
        /// every statement in this class goes through one connection. The temp tables made by one
        /// statement are read by later ones through it.
        /// </summary>
        private Dorvitec.DB.DataAccess da;

        /// <summary>
        /// Number of size columns, read once when the object is constructed. Every generated column
        /// list loops from 1 to this value, so with 3 the columns are S1, S2, S3.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();

        /// <summary>
        /// Set only in InitData. In the horizontal layout it adds per-size columns and a
        /// __SizeClass__ column to the output.
        /// </summary>
        private bool IsShowSize;    //是否显示尺码
        /// <summary>
        /// Set only in InitData. When true, Calculate unpivots sizes into rows instead of keeping
        /// S1..Sn columns.
        /// </summary>
        private bool IsSizeOfVertical;  //尺码纵向

        /// <summary>
        /// Name of the permission-filtered goods table built in InitData. Its ID column is indexed
        /// and matched against Goods_No in EXISTS clauses.
        /// </summary>
        private string goodsFilterTable;
        /// <summary>
        /// Name of the permission-filtered warehouse table built in InitData. Its distinct IDs
        /// drive the per-warehouse loop in Calculate.
        /// </summary>
        private string warehouseFilterTable;
        /// <summary>
        /// Supplies the report's SELECT list (OutItem) and GROUP BY list (ShortGroupItem).
        /// Calculate rewrites placeholders in copies of these strings, not in the helper itself.
        /// </summary>
        private OutItemHelper outItemHelper;

        /// <summary>
        /// Must be set before Calculate, because InitData dereferences it without a null check. It
        /// must contain the OtherFilter and OutItem tables; GoodsFilter and WarehouseFilter are
        /// optional.
        /// </summary>
        private DataSet _DsCondition = null;
        private string _UserNo = null;
        /// <summary>
        /// Write-only setters; the values are read only in InitData.
        /// </summary>
        public DataSet DsCondition { set { _DsCondition = value; } }
        public string UserNo { set { _UserNo = value; } }

        /// <summary>
        /// Creates the data access object only when none exists yet, so repeated Calculate calls
        /// reuse the same connection.
        /// </summary>
        private void InitDataAccess()
        {
            if (this.da == null)
            {
                da = new Dorvitec.DB.DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();

                // Opens only a closed connection, so a connection that is already open is left as
                // it is.
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
        }

        /// <summary>
        /// Prepares everything Calculate reads: the connection, both filter tables with their
        /// indexes, the two layout flags and outItemHelper. The connection comes first because
        /// every filter builder takes da.
        /// </summary>
        private void InitData()
        {
            InitDataAccess();

            // When the GoodsFilter table is absent, null is passed together with the user number,
            // so the goods table is still built, restricted only by that user's rights.
            goodsFilterTable = string.Empty;
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the new filter table on ID for the EXISTS lookups in Calculate. The
            // statement runs on every InitData call against the table just named.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsFilterTable));

            // Same pattern as the goods filter: the WarehouseFilter table when present, otherwise
            // null plus the user number.
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                warehouseFilterTable = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                warehouseFilterTable = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", warehouseFilterTable));

            // Each flag defaults to false and becomes true only when the OtherFilter row with the
            // matching ID has Data equal to "1" after trimming. "1 " counts as true, while "true"
            // or "Y" do not.
            IsSizeOfVertical = false;
            // Tables["OtherFilter"] returns null when that table is missing, so the Select call
            // would throw. The condition set must therefore always carry OtherFilter.
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsSizeOfVertical'");
            if (drs != null)
            {
                if (drs.Length > 0) IsSizeOfVertical = drs[0]["Data"].ToString().Trim() == "1";
            }

            IsShowSize = false;
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsShowSize'");
            if (drs != null)
            {
                if (drs.Length > 0) IsShowSize = drs[0]["Data"].ToString().Trim() == "1";
            }

            // Built from the OutItem table of the condition set. Its strings are spliced straight
            // into the final SELECT and GROUP BY.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Runs the whole report and returns the paged result DataSet with an extra SizeClass
        /// table. Step order matters: stock totals go into tblTmp, usable quantities per warehouse
        /// go into bestTable, and the two are merged into TblTmpResult. The merge is then grouped
        /// into tbl1 (vertical) or tbl2 (horizontal) and finally projected into TblTmpTransLong
        /// with the caller's columns.
        /// </summary>
        public DataSet Calculate()
        {
            DataSet ds = null;

            InitData();

            StringBuilder sb = new StringBuilder();
            StringBuilder sbArySize = new StringBuilder();
            StringBuilder sbSingleSize = new StringBuilder();
            StringBuilder sbRowToColField = new StringBuilder();
            StringBuilder sbJoinFString = new StringBuilder();
            StringBuilder VarArySize = new StringBuilder();

            string tblTmp = Generic.GetTmpTableName();
            sb.Length = 0;
            sbArySize.Length = 0;
            sbSingleSize.Length = 0;
            sbRowToColField.Length = 0;
            sbJoinFString.Length = 0;

            // Seeds the size-sum expression with "0", so it stays valid SQL even when intSizeCount
            // is 0 and produces "0".
            sbSingleSize.Append("0");

            // Builds six fragments in one pass. With 2 sizes, sbRowToColField gets ", ISNULL(S1,0)
            // As #S1, ISNULL(S2,0) As #S2". The '#' and '#1'/'#2' markers are replaced later with
            // A, B or C prefixes, or with display prefixes.
            for (int size = 1; size <= this.intSizeCount; ++size)
            {
                sb.AppendFormat(", SUM(ISNULL(S{0},0)) As S{0}", size.ToString());
                sbArySize.AppendFormat(", S{0}", size.ToString());
                sbSingleSize.AppendFormat("+ ISNULL(S{0},0)", size.ToString());
                sbRowToColField.AppendFormat(", ISNULL(S{0},0) As #S{0}", size.ToString());
                sbJoinFString.AppendFormat(", CAST(0 AS INT) As #S{0}", size.ToString());
                VarArySize.AppendFormat(", SUM(ISNULL(#1S{0},0)) As #2S{0}", size.ToString());
            }
            // The local names don't follow the builder names, so go by content. JoinFString holds
            // the ISNULL-to-#Sx list and VarArySize_2 holds the CAST(0)-to-#Sx list. RowToColField
            // is the plain ", S1, S2" list, and JoinFString_2 is ", SUM(ISNULL(#1S1,0)) As #2S1,
            // ...".
            string _ArySize = sb.ToString();
            string RowToColField = sbArySize.ToString();
            string _SingleSize = sbSingleSize.ToString();
            string JoinFString = sbRowToColField.ToString();
            string VarArySize_2 = sbJoinFString.ToString();
            string JoinFString_2 = VarArySize.ToString();

            //Warehouse_No, Goods_No, ColorID, Long, S1～Sn
            sb.Length = 0;

            //统计基础数据
            sb.AppendLine(" SELECT A.Warehouse_No, A.Goods_No, B.ColorID, B.Long" + _ArySize);
            // Creates tblTmp with one row per warehouse, goods, color and length, holding the size
            // quantities summed from Stock joined to StockDetail.
            sb.AppendLine(" INTO " + tblTmp);
            sb.AppendLine(" FROM Stock A");
            sb.AppendLine("      INNER JOIN StockDetail B ON A.StockCode = B.StockCode");
            // "1 = 1" lets each optional filter below start with AND whether or not an earlier one
            // was added.
            sb.AppendLine(" WHERE 1 = 1");

            // A filter is applied only when its table name is non-empty. With both names empty,
            // every Stock row is summed.
            if (!string.IsNullOrEmpty(warehouseFilterTable))
                sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + warehouseFilterTable
                    + " WHERE A.Warehouse_No = ID )");
            if (!string.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + goodsFilterTable
                    + " WHERE A.Goods_No = ID )");

            // Grouping keys match the SELECT list exactly, so tblTmp has at most one row per key
            // combination.
            sb.AppendLine(" GROUP BY A.Warehouse_No, A.Goods_No, B.ColorID, B.Long");

            da.ExecuteNonQuery(sb.ToString());

            //==============================================================================================
            DataTable dtFilterWarehouse = this.da.ExecuteQueryDataTable("SELECT DISTINCT ID FROM " + warehouseFilterTable);

            //临时表 #DistinctGoods 包含货品
            string tblTmpDistinctGoods = Generic.GetTmpTableName();
            // Copies the distinct goods IDs as Goods_No into their own table, which StockHelper
            // receives for every warehouse in the loop below.
            this.da.ExecuteNonQuery(string.Format("SELECT DISTINCT ID AS Goods_No INTO [{0}] FROM [{1}]",
                tblTmpDistinctGoods, goodsFilterTable));

            //==============================================================================================
            //生成最优结合表
            string bestTable = String.Empty;
            // The helper shares da, so the tables it returns are reachable on the same connection.
            StockHelper sh = new StockHelper(this.da);
            // Iterates the distinct warehouse IDs read from warehouseFilterTable. Each pass
            // appends that warehouse's usable stock to bestTable.
            foreach (DataRow dr in dtFilterWarehouse.Rows)
            {
                string tblWarehouseNo = dr[0].ToString().Trim();

                #region  计算单个仓库库
                // Returns the name of a table with Goods_No, ColorID, Long and S1..Sn for one
                // warehouse, which the statements below read.
                string tbl0 = sh.GetUsableStockTable(tblWarehouseNo, tblTmpDistinctGoods);
                //'Ary', 分单个仓库库存 I
                //查看确认的订单占用和锁定但还未确认的
                //-------------------------------------------------------
                if (string.IsNullOrEmpty(bestTable))
                {
                    bestTable = Generic.GetTmpTableName();
                    sb.Length = 0;
                    // The warehouse number arrives as a parameter and is cast to VARCHAR(50).
                    // Because the first SELECT INTO fixes the column type, later INSERTs must fit
                    // it.
                    sb.AppendLine(" SELECT CAST(@Warehouse_No As Varchar(50)) As Warehouse_No, ");
                    sb.AppendLine("        Goods_No, ColorID, Long " + RowToColField);
                    sb.AppendLine(" INTO " + bestTable);
                    sb.AppendLine(" FROM " + tbl0);
                }
                else
                {
                    sb.Length = 0;
                    // The explicit column list lines up the appended S1..Sn with the columns
                    // created on the first pass.
                    sb.AppendLine(" INSERT INTO " + bestTable + "(Warehouse_No, Goods_No, ColorID, Long" + RowToColField + ")");
                    sb.AppendLine(" SELECT CAST(@Warehouse_No As Varchar(50)) As Warehouse_No, ");
                    sb.AppendLine("        Goods_No, ColorID, Long " + RowToColField);
                    sb.AppendLine(" FROM " + tbl0);
                }

                // A new parameter array is built for each pass, because each command carries its
                // own warehouse value.
                IDataParameter[] pmsTmpWare = new IDataParameter[1];
                pmsTmpWare[0] = da.AddParameter("@Warehouse_No", DataAccess.DataType.VarChar);
                pmsTmpWare[0].Value = tblWarehouseNo;

                DataAccess.CommandStruct cs;
                cs = new DataAccess.CommandStruct();
                cs.CommandType = CommandType.Text;
                cs.CommandText = sb.ToString();
                cs.Parameters = pmsTmpWare;

                da.ExecuteNonQuery(cs);

                #endregion
            }

            // Works on a trimmed copy of OutItem. Later placeholder replacements change only this
            // copy, while some checks below still read outItemHelper.OutItem directly.
            string outItem = outItemHelper.OutItem.Trim();
            // Expands the tag-amount placeholder into three sums. They read AQuantity, BQuantity
            // and CQuantity with the Goods alias G, all of which exist in the final SELECT of both
            // layouts. For example, 10 units at a unit price of 25 give 250.
            if (outItem.Contains("#吊牌额#"))
            {
                //吊牌额=库存数量乘以吊牌价
                string TagAmount = "";
                TagAmount = "  SUM(AQuantity*G.UnitPrice) As 库存$吊牌额 ";
                TagAmount += " , SUM(BQuantity*G.UnitPrice) As 可用库存$吊牌额";
                TagAmount += " , SUM(CQuantity *G.UnitPrice) As 占用$吊牌额";
                outItem = outItem.Replace("#吊牌额#", TagAmount);
            }
            // The GROUP BY list for the final projection. The vertical layout extends it with size
            // and barcode terms.
            string groupItem = outItemHelper.ShortGroupItem.Trim();

            // Receives the merged stock and usable rows before they are grouped.
            string TblTmpResult = Generic.GetTmpTableName();

            // 行转列表
            string TblTmpTransLong = Generic.GetTmpTableName();

            //仓位分组临时表
            string TblTmpLocation = Generic.GetTmpTableName();

            // The location table is built only when the output mentions the location column, and
            // only then is it joined later. STUFF with FOR XML PATH('') joins all Location values
            // of a warehouse, goods and color into one string and drops the leading comma, so A1
            // and B2 become "A1,B2".
            if (outItem.Contains("仓位"))
            {
                sb.Length = 0;
                sb.AppendLine("    SELECT Warehouse_No,Goods_No,ColorID,STUFF((SELECT ',' + Location FROM [Location] subTitle ");
                sb.AppendLine("    WHERE Warehouse_No=A.Warehouse_No AND Goods_No = A.Goods_No AND ColorID = A.ColorID FOR XML PATH('')),1, 1, '') AS Location");
                sb.AppendLine("    INTO " + TblTmpLocation);
                sb.AppendLine("    FROM Location A");
                sb.AppendLine("    GROUP BY Warehouse_No,Goods_No,ColorID");
                da.ExecuteNonQuery(sb.ToString());
            }

            //------------------------------------------------------------------
            if (this.IsSizeOfVertical)
            {
                //尺码纵向

                string tblUnpivotStock = Generic.GetTmpTableName();
                // Both tables are turned into rows per size with Size and Quantity columns, which
                // the statements below read. The usable table is converted only when bestTable
                // exists.
                string tblUnpivotBest = Generic.GetTmpTableName();
                Generic.AlterRowToCol(da, tblTmp, tblUnpivotStock);
                if (!string.IsNullOrEmpty(bestTable)) Generic.AlterRowToCol(da, bestTable, tblUnpivotBest);

                sb.Length = 0;

                // Creates TblTmpResult from the stock rows, with stock in AQuantity and BQuantity
                // zero. The CAST fixes BQuantity as INT for the usable rows inserted next.
                sb.AppendLine(" SELECT Warehouse_No, Goods_No, ColorID, Long, Size, Quantity AS AQuantity, ");
                sb.AppendLine("        CAST(0 AS INT) AS BQuantity");
                sb.AppendLine(" INTO " + TblTmpResult);
                sb.AppendLine(" FROM " + tblUnpivotStock);
                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                // Usable rows go in with AQuantity 0. The statement is built either way but runs
                // only when bestTable exists.
                sb.AppendLine(" INSERT INTO " + TblTmpResult + "( Warehouse_No, Goods_No, ColorID, Long,"
                    + " Size, AQuantity, BQuantity )");
                sb.AppendLine(" SELECT Warehouse_No, Goods_No, ColorID, Long, Size, 0 As AQuantity,"
                    + " Quantity AS BQuantity");
                sb.AppendLine(" FROM " + tblUnpivotBest);
                if (!string.IsNullOrEmpty(bestTable)) da.ExecuteNonQuery(sb.ToString());

                string tbl1 = Generic.GetTmpTableName();

                sb.Length = 0;

                // Groups per size so stock and usable rows meet on one row, with CQuantity as
                // their difference. For example, AQuantity 10 and BQuantity 7 give CQuantity 3.
                // BarCode starts as an empty VARCHAR(50) so the update below has a column to fill.
                sb.AppendLine(" SELECT  Warehouse_No, Goods_No, ColorID, Long, Size, CAST('' AS VARCHAR(50)) AS BarCode, SUM(AQuantity) As AQuantity ");
                sb.AppendLine("       , SUM(BQuantity) As BQuantity, SUM(AQuantity) - SUM(BQuantity) As CQuantity");
                sb.AppendLine(" INTO " + tbl1);
                sb.AppendLine(" FROM " + TblTmpResult);
                sb.AppendLine(" GROUP BY Warehouse_No, Goods_No, ColorID, Long, Size");

                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                // Fills BarCode from the BarCode table on goods, color, length and size. Rows with
                // no matching barcode keep the empty string.
                sb.AppendLine(" UPDATE A SET A.BarCode = B.BarCode ");
                sb.AppendLine(" FROM " + tbl1 + " A ");
                sb.AppendLine(" INNER JOIN BarCode B ON A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long AND A.Size = B.Size ");

                da.ExecuteNonQuery(sb.ToString());

                // Builds the ORDER BY from the columns the output contains. Color sorts by
                // A.ColorID when ColorID is selected and otherwise by GC.Color when the color
                // description is selected. Length and size are added after color.
                string groupOrder = "";

                if (outItemHelper.OutItem.Contains("ColorID"))
                {
                    groupOrder += string.Format("{0} A.ColorID ", string.IsNullOrEmpty(groupOrder) ? "" : ",");
                }
                else if (outItemHelper.OutItem.Contains("颜色说明"))
                {
                    groupOrder += string.Format("{0} GC.Color", string.IsNullOrEmpty(groupOrder) ? "" : ",");
                }

                if (outItemHelper.OutItem.Contains("内长"))
                {
                    groupOrder += string.Format("{0} A.Long", string.IsNullOrEmpty(groupOrder) ? "" : ",");
                }

                // Size sorts by the DictSize display index rather than the size text. The index
                // must also be grouped, so it is added to groupItem as well.
                if (outItem.Contains("尺码"))
                {
                    groupItem += string.Format("{0} s.DisplayIndex", string.IsNullOrEmpty(groupItem) ? "" : ",");
                    groupOrder += string.Format("{0} s.DisplayIndex", string.IsNullOrEmpty(groupOrder) ? "" : ",");
                }

                // The barcode placeholder is replaced in both the SELECT and the GROUP BY, so the
                // selected column is also a grouping term.
                if (outItem.Contains("#条形码#"))
                {
                    outItem = outItem.Replace("#条形码#", "A.BarCode");
                    groupItem = groupItem.Replace("#条形码#", "A.BarCode");
                }

                sb.Length = 0;
                sb.AppendLine(" SELECT " + outItem);
                sb.AppendLine("      , SUM(AQuantity) As 库存$数量, SUM(BQuantity) As 可用库存$数量, SUM(CQuantity) As 占用$数量");
                sb.AppendLine(" INTO " + TblTmpTransLong);
                sb.AppendLine(" FROM " + tbl1 + " A");
                // Inner joins to Warehouse, Goods and vGoodsColor drop rows whose keys have no
                // master record. DictSize is a left join, so sizes missing from it still appear.
                sb.AppendLine("    INNER JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
                sb.AppendLine("    INNER JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("    INNER JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                sb.AppendLine("    LEFT JOIN DictSize s ON G.Size_Class = s.Size_Class AND A.Size = s.Size");

                if (outItem.Contains("仓位"))
                    sb.AppendLine(" LEFT JOIN " + TblTmpLocation + " l ON A.Warehouse_No = l.Warehouse_No AND A.Goods_No = l.Goods_No AND A.ColorID = l.ColorID");

                // Without a GROUP BY the whole result is one group, and the HAVING below then
                // keeps or drops that single row.
                if (!string.IsNullOrEmpty(groupItem))
                    sb.AppendLine(" GROUP BY " + groupItem + " \n ");

                // Drops groups whose stock, usable and difference totals are all zero.
                sb.AppendLine("  HAVING ISNULL(SUM(AQuantity),0)<>0 OR ISNULL(SUM(BQuantity),0)<>0 OR ISNULL(SUM(CQuantity),0)<>0");

                if (!string.IsNullOrEmpty(groupOrder))
                {
                    // Removes a leading comma if one is present, so the ORDER BY list starts with
                    // a column.
                    if (groupOrder.StartsWith(","))
                        groupOrder = groupOrder.Substring(1);

                    // When the goods number is in the output, rows sort by A.Goods_No before the
                    // other sort terms.
                    if (outItem.Contains("货号"))
                        sb.AppendLine(" ORDER BY A.Goods_No," + groupOrder);
                    else
                        sb.AppendLine(" ORDER BY " + groupOrder);
                }

                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                //正常显示情况(横向)
                sb.Length = 0;
                // Stock rows fill the A-prefixed size columns and AQuantity, the sum of all sizes,
                // while the B and C columns are zero. For example, S1=3 and S2=4 give AS1=3, AS2=4
                // and AQuantity=0+3+4=7.
                sb.AppendLine(" SELECT Warehouse_No, Goods_No, ColorID, Long");
                sb.AppendLine(JoinFString.Replace("#", "A") + ", " + _SingleSize + " As AQuantity");
                sb.AppendLine(VarArySize_2.Replace("#", "B") + ", CAST(0 AS INT) AS BQuantity");
                sb.AppendLine(VarArySize_2.Replace("#", "C") + ", CAST(0 AS INT) AS CQuantity");
                sb.AppendLine(" INTO " + TblTmpResult);
                sb.AppendLine(" FROM " + tblTmp);
                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                // Replace("S", "AS") on ", S1, S2" gives ", AS1, AS2". The column list names every
                // A, B and C size column so the usable rows below land in the B columns.
                sb.AppendLine(" INSERT INTO " + TblTmpResult + "( Warehouse_No, Goods_No, ColorID, Long");
                sb.AppendLine(RowToColField.Replace("S", "AS") + ", AQuantity");
                sb.AppendLine(RowToColField.Replace("S", "BS") + ", BQuantity");
                sb.AppendLine(RowToColField.Replace("S", "CS") + ", CQuantity)");
                sb.AppendLine(" SELECT Warehouse_No, Goods_No, ColorID, Long");
                sb.AppendLine(VarArySize_2.Replace("#", "A") + ", CAST(0 AS INT) AS AQuantity");
                sb.AppendLine(JoinFString.Replace("#", "B") + ", " + _SingleSize + " As BQuantity");
                sb.AppendLine(VarArySize_2.Replace("#", "C") + ", CAST(0 AS INT) AS CQuantity");
                sb.AppendLine(" FROM " + bestTable);
                // Built either way but executed only when bestTable exists. Without it
                // TblTmpResult holds stock rows only, and every B value stays 0.
                if (!string.IsNullOrEmpty(bestTable)) da.ExecuteNonQuery(sb.ToString());

                string tbl2 = Generic.GetTmpTableName();

                sb.Length = 0;
                // Collapses stock and usable rows per key into tbl2. For example, the A
                // replacement turns "#1S1"/"#2S1" into SUM(ISNULL(AS1,0)) As AS1. The C sums are
                // all zero at this point.
                sb.AppendLine(" SELECT Warehouse_No, Goods_No, ColorID, Long");
                sb.AppendLine(JoinFString_2.Replace("#1", "A").Replace("#2", "A"));
                sb.AppendLine(", SUM(AQuantity) AS AQuantity");
                sb.AppendLine(JoinFString_2.Replace("#1", "B").Replace("#2", "B"));
                sb.AppendLine(", SUM(BQuantity) AS BQuantity");
                sb.AppendLine(JoinFString_2.Replace("#1", "C").Replace("#2", "C"));
                sb.AppendLine(", SUM(CQuantity) AS CQuantity");
                sb.AppendLine(" INTO " + tbl2);
                sb.AppendLine(" FROM " + TblTmpResult + " A");
                sb.AppendLine(" GROUP BY Warehouse_No, Goods_No, ColorID, Long");
                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                // Computes the difference after grouping, as stock minus usable, for the total and
                // for each size. For example, AS1=5 and BS1=2 give CS1=3. Each size term is
                // appended without a line break, so the FROM keyword keeps its leading space.
                sb.AppendLine(" UPDATE A SET ");
                sb.AppendLine(" CQuantity = AQuantity - BQuantity");
                for (int size = 1; size <= this.intSizeCount; ++size)
                {
                    sb.AppendFormat(" , CS{0} = AS{0} - BS{0}", size.ToString());
                }
                sb.AppendLine(" FROM " + tbl2 + " A");
                da.ExecuteNonQuery(sb.ToString());

                string rptArySize = String.Empty;
                string rptArySizeAQuantity = String.Empty;
                string rptArySizeBQuantity = String.Empty;
                // Only when sizes are shown do the per-size sums appear, under display prefixes,
                // for example SUM(ISNULL(AS1,0)) As 库存$S1. Otherwise these strings stay empty and
                // only the totals are selected.
                if (this.IsShowSize)
                {
                    rptArySize = JoinFString_2.Replace("#1", "A").Replace("#2", "库存$");
                    rptArySizeAQuantity = JoinFString_2.Replace("#1", "B").Replace("#2", "可用库存$");
                    rptArySizeBQuantity = JoinFString_2.Replace("#1", "C").Replace("#2", "占用$");
                }

                sb.Length = 0;
                sb.AppendLine(" SELECT " + outItem);
                if (this.IsShowSize)
                {
                    // A comma is written only when outItem is non-empty, so __SizeClass__ can be
                    // the first column when no other columns are selected.
                    sb.AppendFormat("{0}", (string.IsNullOrEmpty(outItem.Trim()) ? "" : ","));
                    sb.AppendLine("G.Size_Class As __SizeClass__");
                }
                sb.AppendLine(rptArySize);
                sb.AppendLine("        , SUM(AQuantity) As 库存$数量");
                sb.AppendLine(rptArySizeAQuantity);
                sb.AppendLine("        , SUM(BQuantity) As 可用库存$数量");
                sb.AppendLine(rptArySizeBQuantity);
                sb.AppendLine("        , SUM(CQuantity) As 占用$数量");
                sb.AppendLine(" INTO " + TblTmpTransLong);
                sb.AppendLine(" FROM " + tbl2 + " A");
                sb.AppendLine("    INNER JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
                sb.AppendLine("    INNER JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("    INNER JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                if (outItem.Contains("仓位"))
                    sb.AppendLine(" LEFT JOIN " + TblTmpLocation + " l ON A.Warehouse_No = l.Warehouse_No AND A.Goods_No = l.Goods_No AND A.ColorID = l.ColorID");

                // GROUP BY is emitted when either grouping terms exist or sizes are shown. With
                // groupItem empty and sizes shown, the clause becomes "GROUP BY" followed by
                // G.Size_Class without a comma.
                if (!string.IsNullOrEmpty(groupItem) || this.IsShowSize) sb.AppendLine(" GROUP BY " + groupItem);
                if (this.IsShowSize) sb.AppendFormat("{0} G.Size_Class \n", (string.IsNullOrEmpty(groupItem) ? "" : ","));

                sb.AppendLine("  HAVING ISNULL(SUM(AQuantity),0)<>0 OR ISNULL(SUM(BQuantity),0)<>0 OR ISNULL(SUM(CQuantity),0)<>0");

                da.ExecuteNonQuery(sb.ToString());
            }

            // The paged result is built from TblTmpTransLong, which both layouts fill.
            ds = Generic.BuildPageDataTable(da, TblTmpTransLong);
            //==============================================================================================
            //增加额外表
            DataTable dt0 = Generic.GetSizeTable(da, goodsFilterTable);
            // A DataTable that already belongs to another DataSet cannot be added to a second one,
            // so it is removed from its owner first.
            if (dt0.DataSet != null)
                dt0.DataSet.Tables.Remove(dt0);
            // Added under a fixed name, SizeClass, next to the report data in the returned
            // DataSet.
            dt0.TableName = "SizeClass";
            ds.Tables.Add(dt0);

            return ds;
        }

        /// <summary>
        /// Drill-down entry point that needs neither DsCondition nor InitData. It opens the
        /// connection the same way InitDataAccess does and returns the first table of GetDetail's
        /// result. All string arguments must be non-null, because GetDetail calls Trim on them.
        /// </summary>
        public DataTable GetSecondDetail(string warehouseNo, string goodsNo, string colorID, string goodsLong, byte[] btWarehouse)
        {
            if (this.da == null)
            {
                da = new Dorvitec.DB.DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();

                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }

            DataSet ds = null;

            DataSet dsWarehouses = null;

            // The warehouse list arrives compressed and is expanded only when present. When
            // warehouseNo is blank, the queries read a warehouse table filled only from this list,
            // so callers must then pass it.
            if (btWarehouse != null)
            {
                dsWarehouses = ZipService.Decompress2DataSet(btWarehouse);
            }

            ds = GetDetail( warehouseNo,  goodsNo,  colorID,  goodsLong, dsWarehouses);

            return ds.Tables[0];
        }

        /// <summary>
        /// 第二层明细表
        /// </summary>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="goodsLong"></param>
        /// <returns></returns>
        private DataSet GetDetail(string warehouseNo, string goodsNo, string colorID, string goodsLong, DataSet dsWarehouse)
        {
            // Collects every kind of document holding this goods into one temp table: temporary
            // orders, sortings, order lines, transfer notices, transfers, deliveries,
            // purchase-return notices, purchase returns and retail orders. It returns the distinct
            // rows.
            StringBuilder sb = new StringBuilder();
            string tableName = Generic.GetTmpTableName();
            string warehouseTemp = Generic.GetTmpTableName();

            // Doubles single quotes so the values can be placed inside '...' literals; for example
            // O'B becomes O''B. Color and length go through the same step inside
            // GetColorLongFilter.
            goodsNo = EscapeSqlLiteral(goodsNo);
            warehouseNo = EscapeSqlLiteral(warehouseNo);

            if (dsWarehouse != null)
            {
                // The first table of the data set is copied into warehouseTemp, and its
                // Warehouse_No column is matched in every EXISTS filter below.
                da.DataTableToSqlTmpTable(warehouseTemp, dsWarehouse.Tables[0]);
            }

            // Reads the time window for temporary occupancy from Options. A null Data value
            // becomes 0.
            string sqlOccupyStockCheckTime = @"SELECT CAST(ISNULL(Data,'0') AS INT) FROM Options WHERE Name = 'OccupyStockCheckTime'";
            int hours = ConvertService.ConvertToInt(da.ExecuteScalar(sqlOccupyStockCheckTime));

            #region 有效临时订单占用
            //临时订单占用
            sb.Clear();
            // This SELECT INTO creates the shared result table, and its CASTs fix the text columns
            // at VARCHAR(50). Every later INSERT has no column list, so it must supply the same
            // columns in the same order: Size_Class, type, number, date, operator, status,
            // warehouse, transfer-in warehouse, customer, goods, color, length, total and S1..Sn.
            sb.AppendLine("SELECT g.Size_Class, CAST('临时订单占用' AS VARCHAR(50)) 单据类型,sd.BillID 单号,a.Sorting_Date as 制单日期");
            sb.AppendLine("     ,a.Operator 制单人,CAST(CASE a.Posted WHEN 1 THEN '已审核' ELSE '未审核' END AS VARCHAR(50)) 审核状态");
            sb.AppendLine("     ,CAST(sd.StockItemNo AS VARCHAR(50)) 仓库编号,CAST(wt.warehouse_na AS VARCHAR(50)) 仓库名称");
            sb.AppendLine("     ,CAST('' AS VARCHAR(50)) 调入仓库编号,CAST('' AS VARCHAR(50)) 调入仓库名称,a.customer_id 客户编号,ct.abbrev 客户简称");
            sb.AppendLine("     ,sd.goods_no 货号,g.goods_name 品名,sd.colorid 颜色编号,clr.color 颜色说明,sd.long 内长");
            // The total and the per-size columns come from SizeField. The retail-order inserts
            // build S1..Sn by hand, so both must yield intSizeCount columns for the positional
            // inserts to line up.
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "") + " AS 数量");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("INTO " + tableName);
            sb.AppendLine("FROM OccupyStockDetail sd");
            // The sorting header is joined only for rows whose BillType is 'Sorting'. Other bill
            // types keep null operator, date and customer.
            sb.AppendLine("     LEFT JOIN Sorting a ON sd.BillType = 'Sorting' AND a.SortingID = sd.BillID");
            sb.AppendLine("     LEFT JOIN customer ct ON a.customer_id = ct.customer_id ");
            sb.AppendLine("     LEFT JOIN goods g ON sd.goods_no=g.goods_no");
            sb.AppendLine("     LEFT JOIN vGoodsColor clr ON sd.goods_no=clr.goods_no AND sd.colorid=clr.colorid");
            sb.AppendLine("     LEFT JOIN warehouse wt ON sd.StockItemNo=wt.warehouse_no");
            sb.AppendLine("WHERE ");
            sb.AppendLine(string.Format(" sd.goods_no='{0}'", goodsNo));
            // A non-blank warehouse number limits rows to that warehouse. Otherwise the warehouse
            // list table limits them. The same choice recurs in each block below.
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND sd.StockItemNo='{0}' ", warehouseNo);
            }
            else
            {
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTemp + "] WHERE sd.StockItemNo = Warehouse_No )");
            }
            sb.AppendLine(this.GetColorLongFilter("sd", colorID, goodsLong));
            // Only temporary occupancy updated within the configured hours counts. DATEDIFF counts
            // hour boundaries crossed, so with 24 a row updated 30 hours earlier gives 30 and is
            // excluded. With 0, past rows always drop out.
            sb.AppendLine("AND DATEDIFF(hour, UpdateDateTime,GetDate()) < " + hours.ToString());
            sb.AppendLine("GROUP BY sd.BillID,sd.StockItemNo,a.Operator,a.Posted");
            sb.AppendLine("     ,wt.warehouse_na,a.customer_id,ct.abbrev");
            sb.AppendLine("     ,sd.goods_no,g.goods_name,sd.colorid,clr.color,sd.long,a.Sorting_Date,g.Size_Class");
            da.ExecuteNonQuery(sb.ToString());
            #endregion
            #region 配货占用
            sb.Length = 0;

            // Adds goods already allocated in sorting details, one row per sorting, warehouse and
            // key columns.
            sb.AppendLine("INSERT INTO " + tableName);
            sb.AppendLine("SELECT g.Size_Class, '配货占用' 单据类型,sd.sortingid 单号,a.Sorting_Date as 制单日期,a.Operator 制单人,CASE a.Posted WHEN 1 THEN '已审核' ELSE '未审核' END  审核状态,sd.warehouse_no 仓库编号");
            sb.AppendLine("     ,wt.warehouse_na 仓库名称,'' 调入仓库编号,'' 调入仓库名称,a.customer_id 客户编号,ct.abbrev 客户简称");
            sb.AppendLine("     ,sd.goods_no 货号,g.goods_name 品名,sd.colorid 颜色编号,clr.color 颜色说明,sd.long 内长");
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "") + " AS 数量");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("FROM SortDetail sd");
            sb.AppendLine("     LEFT JOIN Sorting a ON sd.SortingID = a.SortingID");
            sb.AppendLine("     LEFT JOIN customer ct ON a.customer_id = ct.customer_id ");
            sb.AppendLine("     LEFT JOIN goods g ON sd.goods_no=g.goods_no");
            sb.AppendLine("     LEFT JOIN vGoodsColor clr ON sd.goods_no=clr.goods_no AND sd.colorid=clr.colorid");
            sb.AppendLine("     LEFT JOIN warehouse wt ON sd.warehouse_no=wt.warehouse_no");
            sb.AppendLine("WHERE ");
            sb.AppendLine(string.Format(" sd.goods_no='{0}'", goodsNo));
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND sd.Warehouse_No='{0}' ", warehouseNo);
            }
            else
            {
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTemp + "] WHERE sd.Warehouse_No = Warehouse_No )");
            }
            sb.AppendLine(this.GetColorLongFilter("sd", colorID, goodsLong));
            sb.AppendLine("GROUP BY sd.sortingid,sd.warehouse_no,a.Operator,a.Posted");
            sb.AppendLine("     ,wt.warehouse_na,a.customer_id,ct.abbrev");
            sb.AppendLine("     ,sd.goods_no,g.goods_name,sd.colorid,clr.color,sd.long,a.Sorting_Date,g.Size_Class");
            da.ExecuteNonQuery(sb.ToString());
            #endregion
            #region 订货占用
            //订货占用
            sb.Length = 0;

            sb.AppendLine("INSERT INTO " + tableName);
            // Adds order lines of active sortings, meaning those with flag 0. A line counts when
            // the sorting is unposted, or has no posted delivery of type 1 or 2, or has an
            // unposted one.
            sb.AppendLine("SELECT g.Size_Class, '配货占用' 单据类型,a.sortingid 单号,a.Sorting_Date as 制单日期,a.Operator 制单人,CASE a.Posted WHEN 1 THEN '已审核' ELSE '未审核' END  审核状态,a.warehouse_no 仓库编号");
            sb.AppendLine("     ,wt.warehouse_na 仓库名称,'' 调入仓库编号,'' 调入仓库名称,a.customer_id 客户编号,ct.abbrev 客户简称");
            sb.AppendLine("     ,b.goods_no 货号,g.goods_name 品名,c.colorid 颜色编号,clr.color 颜色说明,c.long 内长");
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "") + " AS 数量");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("FROM sorting as a ");
            sb.AppendLine("     LEFT JOIN sortinggoods as b ON a.sortingid=b.sortingid");
            sb.AppendLine("     LEFT JOIN sortingdetail as c ON b.sortinggoodsid=c.sortinggoodsid");
            sb.AppendLine("     LEFT JOIN customer ct ON a.customer_id = ct.customer_id ");
            sb.AppendLine("     LEFT JOIN goods g ON b.goods_no=g.goods_no");
            sb.AppendLine("     LEFT JOIN vGoodsColor clr ON b.goods_no=clr.goods_no AND c.colorid=clr.colorid");
            sb.AppendLine("     LEFT JOIN warehouse wt ON a.warehouse_no=wt.warehouse_no");
            sb.AppendLine("WHERE (a.flag=0 ");
            sb.AppendLine("\t\tAND (A.Posted = 0  ");//(未审核单据)
            sb.AppendLine("\t\t\t OR NOT EXISTS (SELECT SortingID FROM Delivery WITH (NOLOCK) WHERE Type IN (1, 2) AND NOT SortingID IS NULL AND SortingID = A.SortingID AND Posted = 1)");
            sb.AppendLine("\t\t\t OR EXISTS (SELECT SortingID FROM Delivery WITH (NOLOCK) WHERE Type IN (1, 2) AND NOT SortingID IS NULL AND SortingID = A.SortingID AND Posted = 0)");//(或该单据有未审核出货单)
            sb.AppendLine("\t\t\t )");
            sb.AppendLine("\t\t) ");
            sb.AppendLine(string.Format(" AND b.goods_no='{0}'", goodsNo));
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.warehouse_no='{0}' ", warehouseNo);
            }
            else
            {
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTemp + "] WHERE a.Warehouse_No = Warehouse_No )");
            }
            sb.AppendLine(this.GetColorLongFilter("c", colorID, goodsLong));
            //订货占用需排除配货占用
            sb.AppendLine("AND not exists(SELECT 1 FROM SortDetail sortdetail WHERE a.sortingid=sortdetail.sortingid)");
            sb.AppendLine("GROUP BY a.sortingid,a.warehouse_no,a.Operator,a.Posted");
            sb.AppendLine("     ,wt.warehouse_na,a.customer_id,ct.abbrev");
            sb.AppendLine("     ,b.goods_no,g.goods_name,c.colorid,clr.color,c.long,a.Sorting_Date,g.Size_Class");
            da.ExecuteNonQuery(sb.ToString());
            #endregion
            #region 调出通知占用
            //调出通知占用
            sb.Length = 0;

            sb.AppendLine("INSERT INTO " + tableName);
            // Adds transfer-out notice lines. The out warehouse fills the warehouse columns and
            // the destination fills the transfer-in columns, while the customer columns stay
            // empty.
            sb.AppendLine("SELECT g.Size_Class, '调出通知占用' 单据类型,a.ApplyOutid 单号,a.Esti_Date as 制单日期,a.Operator 制单人,CASE a.Posted WHEN 1 THEN '已审核' ELSE '未审核' END  审核状态,ad.toutwarehouse_no 仓库编号");
            sb.AppendLine("     ,wt.warehouse_na 仓库名称,a.TinWarehouse_no 调入仓库编号,wi.Warehouse_Na 调入仓库名称,'' 客户编号,'' 客户简称");
            sb.AppendLine("     ,ad.goods_no 货号,g.goods_name 品名,ad.colorid 颜色编号,clr.color 颜色说明,ad.long 内长");
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "") + " AS 数量");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("FROM AppOutDetail ad");
            sb.AppendLine("     LEFT JOIN ApplyOut a ON ad.ApplyOutID = a.ApplyoutID");
            sb.AppendLine("     LEFT JOIN goods g ON ad.goods_no=g.goods_no");
            sb.AppendLine("     LEFT JOIN vGoodsColor clr ON ad.goods_no=clr.goods_no AND ad.colorid=clr.colorid");
            sb.AppendLine("     LEFT JOIN warehouse wt ON ad.toutwarehouse_no=wt.warehouse_no");
            sb.AppendLine("     LEFT JOIN warehouse wi ON a.TinWarehouse_no=wi.warehouse_no");
            sb.AppendLine("WHERE ");
            sb.AppendLine(string.Format(" ad.goods_no='{0}'", goodsNo));
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND ad.toutwarehouse_no='{0}' ", warehouseNo);
            }
            else
            {
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTemp + "] WHERE ad.toutwarehouse_no = Warehouse_No )");
            }
            sb.AppendLine(this.GetColorLongFilter("ad", colorID, goodsLong));
            sb.AppendLine("GROUP BY a.ApplyOutid,ad.toutwarehouse_no,a.Operator,a.Posted,a.TinWarehouse_no,wi.Warehouse_Na,wt.warehouse_na");
            sb.AppendLine("     ,ad.goods_no,g.goods_name,ad.colorid,clr.color,ad.long,a.Esti_Date,g.Size_Class");
            da.ExecuteNonQuery(sb.ToString());
            #endregion
            #region 调出确认占用
            //调出确认占用
            sb.Length = 0;

            sb.AppendLine("INSERT INTO " + tableName);
            // Adds lines of active transfer applications that are unposted, or lack a posted
            // type-3 delivery, or have an unposted one. Applications with AppOutDetail rows are
            // skipped, because the previous block already counted them.
            sb.AppendLine("SELECT g.Size_Class, '调出通知占用' 单据类型,a.ApplyOutid 单号,a.Esti_Date as 制单日期,a.Operator 制单人,CASE a.Posted WHEN 1 THEN '已审核' ELSE '未审核' END  审核状态,a.toutwarehouse_no 仓库编号");
            sb.AppendLine("     ,wt.warehouse_na 仓库名称,a.TinWarehouse_no 调入仓库编号,wi.Warehouse_Na 调入仓库名称,'' 客户编号,'' 客户简称");
            sb.AppendLine("     ,b.goods_no 货号,g.goods_name 品名,c.colorid 颜色编号,clr.color 颜色说明,c.long 内长");
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "") + " AS 数量");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("FROM ApplyOut as a LEFT JOIN ApplyOutgoods as b ON a.ApplyOutid=b.ApplyOutid");
            sb.AppendLine("     LEFT JOIN ApplyOutdetail as c ON b.ApplyOutgoodsid=c.ApplyOutgoodsid");
            sb.AppendLine("     LEFT JOIN goods g ON b.goods_no=g.goods_no");
            sb.AppendLine("     LEFT JOIN vGoodsColor clr ON b.goods_no=clr.goods_no AND c.colorid=clr.colorid");
            sb.AppendLine("     LEFT JOIN warehouse wt ON a.toutwarehouse_no=wt.warehouse_no");
            sb.AppendLine("     LEFT JOIN warehouse wi ON a.TinWarehouse_no=wi.warehouse_no");
            sb.AppendLine("WHERE (a.flag=0 ");
            sb.AppendLine("\t\tAND (A.Posted = 0 ");//(未审核单据)
            sb.AppendLine("          OR NOT EXISTS ( SELECT ApplyOutID FROM Delivery WITH (NOLOCK) WHERE Type = 3 AND Posted = 1 AND NOT ApplyOutID IS NULL AND ApplyOutID = A.ApplyOutID)");
            sb.AppendLine("          OR EXISTS ( SELECT ApplyOutID FROM Delivery WITH (NOLOCK) WHERE Type = 3 AND Posted = 0 AND NOT ApplyOutID IS NULL AND ApplyOutID = A.ApplyOutID)");//(或该单据有未审核出货单)
            sb.AppendLine("\t\t\t )");
            sb.AppendLine("\t\t) ");
            sb.AppendLine(string.Format(" AND b.goods_no='{0}'", goodsNo));
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.toutwarehouse_no='{0}' ", warehouseNo);
            }
            else
            {
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTemp + "] WHERE a.toutwarehouse_no = Warehouse_No )");
            }
            sb.AppendLine(this.GetColorLongFilter("c", colorID, goodsLong));
            //调出确认占用需排除调出通知占用
            sb.AppendLine("AND not exists(SELECT 1 FROM AppOutDetail appOutDetail WHERE a.ApplyOutid=appOutDetail.ApplyOutid)");
            sb.AppendLine("GROUP BY a.ApplyOutid,a.toutwarehouse_no,a.Operator,a.Posted,a.TinWarehouse_no,wi.Warehouse_Na,wt.warehouse_na");
            sb.AppendLine("     ,b.goods_no,g.goods_name,c.colorid,clr.color,c.long,a.Esti_Date,g.Size_Class");
            da.ExecuteNonQuery(sb.ToString());

            //未出货占用
            sb.Length = 0;

            // Adds lines of unposted deliveries. Deliveries that carry a sorting ID or ApplyOut ID
            // are left out; rows for those documents come from the sorting and transfer blocks.
            sb.AppendLine("INSERT INTO " + tableName);
            sb.AppendLine("SELECT g.Size_Class, '未出货占用' 单据类型,a.deliveryid 单号,a.Delivery_Date as 制单日期,a.Operator 制单人,CASE a.Posted WHEN 1 THEN '已审核' ELSE '未审核' END  审核状态,a.warehouse_no 仓库编号");
            sb.AppendLine("     ,wt.warehouse_na 仓库名称,'' 调入仓库编号,'' 调入仓库名称,a.customer_id 客户编号,ct.abbrev 客户简称");
            sb.AppendLine("     ,b.goods_no 货号,g.goods_name 品名,c.colorid 颜色编号,clr.color 颜色说明,c.long 内长");
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "") + " AS 数量");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("FROM delivery as a LEFT JOIN deliverygoods as b ON a.deliveryid=b.deliveryid");
            sb.AppendLine("     LEFT JOIN deliverydetail as c ON b.deliverygoodsid=c.deliverygoodsid");
            sb.AppendLine("     LEFT JOIN customer ct ON a.customer_id = ct.customer_id");
            sb.AppendLine("     LEFT JOIN goods g ON b.goods_no=g.goods_no");
            sb.AppendLine("     LEFT JOIN vGoodsColor clr ON b.goods_no=clr.goods_no AND c.colorid=clr.colorid");
            sb.AppendLine("     LEFT JOIN warehouse wt ON a.warehouse_no=wt.warehouse_no");
            sb.AppendLine("WHERE a.posted<>1");
            sb.AppendLine("AND ISNULL(a.sortingid,'')=''");
            sb.AppendLine(string.Format(" AND b.goods_no='{0}'", goodsNo));
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.warehouse_no='{0}' ", warehouseNo);
            }
            else
            {
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTemp + "] WHERE a.warehouse_no = Warehouse_No )");
            }
            sb.AppendLine(this.GetColorLongFilter("c", colorID, goodsLong));
            sb.AppendLine("AND ISNULL(ApplyOutId, '') = ''");
            sb.AppendLine("GROUP BY a.deliveryid,a.warehouse_no,a.Operator,a.Posted");
            sb.AppendLine("     ,wt.warehouse_na,a.customer_id,ct.abbrev");
            sb.AppendLine("     ,b.goods_no,g.goods_name,c.colorid,clr.color,c.long,a.Delivery_Date,g.Size_Class");
            da.ExecuteNonQuery(sb.ToString());
            #endregion
            #region 采购退货通知占用

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tableName);
            // Adds purchase-return notice lines that are not flagged 1. They must be unposted, or
            // have no posted purchase return, or have an unposted one.
            sb.AppendLine("SELECT g.Size_Class, '采购退货通知占用' 单据类型,a.PuReNoticeid 单号,a.Esti_Date as 制单日期,a.Operator 制单人,CASE a.Posted WHEN 1 THEN '已审核' ELSE '未审核' END  审核状态,a.warehouse_no 仓库编号");
            sb.AppendLine("     ,wt.warehouse_na 仓库名称,'' 调入仓库编号,'' 调入仓库名称,a.customer_id 客户编号,ct.abbrev 客户简称");
            sb.AppendLine("     ,b.goods_no 货号,g.goods_name 品名,c.colorid 颜色编号,clr.color 颜色说明,c.long 内长");
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "") + " AS 数量");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("FROM PuReNotice as a LEFT JOIN PuReNoticegoods as b ON a.PuReNoticeid=b.PuReNoticeid");
            sb.AppendLine("     LEFT JOIN PuReNoticedetail as c ON b.PuReNoticegoodsid=c.PuReNoticegoodsid");
            sb.AppendLine("     LEFT JOIN customer ct ON a.customer_id = ct.customer_id");
            sb.AppendLine("     LEFT JOIN goods g ON b.goods_no=g.goods_no");
            sb.AppendLine("     LEFT JOIN vGoodsColor clr ON b.goods_no=clr.goods_no AND c.colorid=clr.colorid");
            sb.AppendLine("     LEFT JOIN warehouse wt ON a.warehouse_no=wt.warehouse_no");
            sb.AppendLine("WHERE ISNULL(a.Flag,0) <>1 ");
            sb.AppendLine("AND (a.posted=0 ");// (未审核单据)
            sb.AppendLine("     OR NOT EXISTS ( SELECT PuRenoticeID FROM PuReturn WITH (NOLOCK) WHERE Posted = 1 AND NOT PuRenoticeID IS NULL AND PuRenoticeID = A.PuRenoticeID)");
            sb.AppendLine("     OR EXISTS ( SELECT PuRenoticeID FROM PuReturn WITH (NOLOCK) WHERE Posted = 0 AND NOT PuRenoticeID IS NULL AND PuRenoticeID = A.PuRenoticeID)");//(或该单据有未审核采购退货单)
            sb.AppendLine("    )");
            sb.AppendLine(string.Format(" AND b.goods_no='{0}'", goodsNo));
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.warehouse_no='{0}' ", warehouseNo);
            }
            else
            {
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTemp + "] WHERE a.warehouse_no = Warehouse_No )");
            }
            sb.AppendLine(this.GetColorLongFilter("c", colorID, goodsLong));
            sb.AppendLine("GROUP BY a.PuReNoticeid,a.warehouse_no,a.Operator,a.Posted");
            sb.AppendLine("     ,wt.warehouse_na,a.customer_id,ct.abbrev");
            sb.AppendLine("     ,b.goods_no,g.goods_name,c.colorid,clr.color,c.long,a.Esti_Date,g.Size_Class");
            da.ExecuteNonQuery(sb.ToString());
            #endregion

            #region 采购退货确认占用
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tableName);
            // Adds lines of unposted purchase returns. The customer columns are null here.
            sb.AppendLine("SELECT g.Size_Class, '未审核采购退货占用' 单据类型,a.PuReturnid 单号,a.Receipt_Date as 制单日期,a.Operator 制单人,CASE a.Posted WHEN 1 THEN '已审核' ELSE '未审核' END  审核状态,a.warehouse_no 仓库编号");
            sb.AppendLine("     ,wt.warehouse_na 仓库名称,'' 调入仓库编号,'' 调入仓库名称,Null AS 客户编号,Null AS 客户简称");
            sb.AppendLine("     ,b.goods_no 货号,g.goods_name 品名,c.colorid 颜色编号,clr.color 颜色说明,c.long 内长");
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "") + " AS 数量");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("FROM PuReturn as a LEFT JOIN PuReturngoods as b ON a.PuReturnid=b.PuReturnid");
            sb.AppendLine("     LEFT JOIN PuReturndetail as c ON b.PuReturngoodsid=c.PuReturngoodsid");
            sb.AppendLine("     LEFT JOIN goods g ON b.goods_no=g.goods_no");
            sb.AppendLine("     LEFT JOIN vGoodsColor clr ON b.goods_no=clr.goods_no AND c.colorid=clr.colorid");
            sb.AppendLine("     LEFT JOIN warehouse wt ON a.warehouse_no=wt.warehouse_no");
            sb.AppendLine("WHERE a.posted<>1");
            sb.AppendLine(string.Format(" AND b.goods_no='{0}'", goodsNo));
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.warehouse_no='{0}' ", warehouseNo);
            }
            else
            {
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTemp + "] WHERE a.warehouse_no = Warehouse_No )");
            }
            sb.AppendLine(this.GetColorLongFilter("c", colorID, goodsLong));
            sb.AppendLine("GROUP BY a.PuReturnid,a.warehouse_no,a.Operator,a.Posted,wt.warehouse_na");
            sb.AppendLine("     ,b.goods_no,g.goods_name,c.colorid,clr.color,c.long,a.Receipt_Date,g.Size_Class");
            da.ExecuteNonQuery(sb.ToString());
            #endregion

            #region 零售订单占用
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tableName);
            // Adds retail orders whose check is posted and whose operator status is 0 or 1. The
            // sale type must not adjust stock, the order must be neither merged nor split, and no
            // sorting or delivery may exist for it.
            sb.AppendLine("SELECT g.Size_Class, '零售订单占用' 单据类型,VK.RetailOrderID 单号,VK.RetailOrderDate as 制单日期,a.Operator 制单人,CASE a.Posted WHEN 1 THEN '已审核' ELSE '未审核' END  审核状态,VK.Warehouse_No 仓库编号");
            sb.AppendLine("     ,W.warehouse_na 仓库名称,'' 调入仓库编号,'' 调入仓库名称,Null 客户编号,Null 客户简称");
            sb.AppendLine("     ,b.goods_no 货号,g.goods_name 品名,c.colorid 颜色编号,clr.color 颜色说明,c.long 内长");
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "") + " AS 数量");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));            
            sb.AppendLine(" FROM [vn_Check] A");
            sb.AppendLine("     INNER JOIN vn_CheckGoods B ON A.CheckID = B.CheckID");
            sb.AppendLine("     INNER JOIN [KS2_RetailOrder] VK ON B.RetailOrderID = VK.RetailOrderID");
            sb.AppendLine("     INNER JOIN Warehouse W ON VK.Warehouse_No = W.Warehouse_No");
            sb.AppendLine("     INNER JOIN DictSaleType DS ON B.SaleTypeID = DS.ID");
            sb.AppendLine("     INNER JOIN vn_CheckDetail C ON B.CheckGoodsID = C.CheckGoodsID");
            sb.AppendLine("     LEFT JOIN vGoodsColor clr ON b.goods_no=clr.goods_no AND c.colorid=clr.colorid");
            sb.AppendLine("     LEFT JOIN goods g ON b.goods_no=g.goods_no");
            sb.AppendLine(" WHERE A.Posted = 1 AND VK.OperatorStatusID IN (0,1) AND ISNULL(DS.IsAdjustStock,0) = 0 ");
            sb.AppendLine("   AND ISNULL(VK.IsMerge,0) = 0 AND ISNULL(VK.IsSplit,0) = 0");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM Sorting WHERE B.RetailOrderID = Sorting.RetailOrderID)");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM Delivery WHERE B.RetailOrderID = Delivery.RetailOrderID)");
            sb.AppendLine(string.Format(" AND b.goods_no='{0}'", goodsNo));
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND VK.Warehouse_No='{0}' ", warehouseNo);
            }
            else
            {
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTemp + "] WHERE VK.warehouse_no = Warehouse_No )");
            }
            sb.AppendLine(this.GetColorLongFilter("c", colorID, goodsLong));
            sb.AppendLine("GROUP BY VK.RetailOrderID,VK.Warehouse_No,a.Operator,a.Posted,VK.RetailOrderDate,w.warehouse_na");
            sb.AppendLine("     ,b.goods_no,g.goods_name,c.colorid,clr.color,c.long,g.Size_Class");
            da.ExecuteNonQuery(sb.ToString());
            
            // Collects split retail orders that meet the same conditions, without any warehouse
            // filter. The warehouse filter is applied later to the orders they were split into.
            string tblRetailOrder = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT DISTINCT VK.RetailOrderID ");
            sb.AppendLine("INTO " + tblRetailOrder);
            sb.AppendLine("FROM [vn_Check] A");
            sb.AppendLine("     INNER JOIN vn_CheckGoods B ON A.CheckID = B.CheckID");
            sb.AppendLine("     INNER JOIN [KS2_RetailOrder] VK ON B.RetailOrderID = VK.RetailOrderID");
            sb.AppendLine("     INNER JOIN Warehouse W ON VK.Warehouse_No = W.Warehouse_No");
            sb.AppendLine("     INNER JOIN DictSaleType DS ON B.SaleTypeID = DS.ID");
            sb.AppendLine("     INNER JOIN vn_CheckDetail C ON B.CheckGoodsID = C.CheckGoodsID");
            sb.AppendLine("WHERE A.Posted = 1 AND VK.OperatorStatusID IN (0,1) AND ISNULL(DS.IsAdjustStock,0) = 0 AND ISNULL(VK.IsSplit,0) = 1");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM Sorting WHERE B.RetailOrderID = Sorting.RetailOrderID)");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM Delivery WHERE B.RetailOrderID = Delivery.RetailOrderID)");
            sb.AppendLine(string.Format(" AND b.goods_no='{0}'", goodsNo));
            sb.AppendLine(this.GetColorLongFilter("c", colorID, goodsLong));
            da.ExecuteNonQuery(sb.ToString());                        
            // Clustered index on the order ID for the recursive lookup and the join below.
            da.ExecuteNonQuery("CREATE CLUSTERED INDEX [IX_RetailOrderID] ON [dbo].[" + tblRetailOrder + "]([RetailOrderID] ASC)");
            string tblSplitRelation = Generic.GetTmpTableName();
            sb.Length = 0;
            // The recursive CTE walks from each split order to every order whose
            // SplitRetailOrderID points at it, carrying the original ID along. Only rows that are
            // not themselves split are kept. For example, R1 split into R2 and R3, with R3 split
            // into R4, keeps (R1,R2) and (R1,R4). SQL Server stops with an error beyond its
            // default of 100 recursion levels.
            sb.AppendLine("WITH SplitRetailOrder AS(");
            sb.AppendLine(" SELECT A.RetailOrderID As OriginalRetailOrderID");
            sb.AppendLine(" \t , A.RetailOrderID, A.SplitRetailOrderID, A.IsSplit");
            sb.AppendLine("   FROM KS2_RetailOrder A");
            sb.AppendLine("  WHERE EXISTS(SELECT 1 FROM [" + tblRetailOrder + "] D WHERE A.RetailOrderID = D.RetailOrderID )");
            sb.AppendLine("  UNION ALL");
            sb.AppendLine(" SELECT A.OriginalRetailOrderID");
            sb.AppendLine(" \t , B.RetailOrderID, B.SplitRetailOrderID, B.IsSplit");
            sb.AppendLine("   FROM SplitRetailOrder A");
            sb.AppendLine("  INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.SplitRetailOrderID ");
            sb.AppendLine(" )");
            sb.AppendLine(" SELECT OriginalRetailOrderID, RetailOrderID  ");
            sb.AppendLine(" INTO [" + tblSplitRelation + "]");
            sb.AppendLine(" FROM SplitRetailOrder A");
            sb.AppendLine(" WHERE ISNULL(A.IsSplit,0) = 0");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Adds the goods lines of those leaf orders. Each quantity is placed in the size
            // column named by vGoodsSize.FieldName; for example, 3 units with FieldName 'S2' give
            // S2=3, other sizes 0 and 数量=3. Grouping by FieldName yields one row per size used.
            sb.AppendLine("INSERT INTO " + tableName);
            sb.AppendLine("SELECT g.Size_Class, '零售订单占用' 单据类型,VK.RetailOrderID 单号,VK.RetailOrderDate as 制单日期,VK.Operator 制单人,'已审核'  审核状态,VK.Warehouse_No 仓库编号");
            sb.AppendLine("     ,W.warehouse_na 仓库名称,'' 调入仓库编号,'' 调入仓库名称,Null 客户编号,Null 客户简称");
            sb.AppendLine("     ,b.goods_no 货号,g.goods_name 品名,B.colorid 颜色编号,clr.color 颜色说明,B.long 内长");
            sb.AppendLine("     ,SUM(ISNULL(B.Quantity,0)) AS 数量 ");
            for (int size = 1; size <= this.intSizeCount; ++size)
            {
                sb.AppendLine("     , SUM(CASE WHEN GS.FieldName = 'S" + size.ToString() + "' THEN ISNULL(B.Quantity,0) ELSE 0 END) As S" + size.ToString());
            }
            sb.AppendLine("FROM [" + tblRetailOrder + "] A");
            sb.AppendLine("     INNER JOIN [" + tblSplitRelation + "] CB ON A.RetailOrderID = CB.OriginalRetailOrderID");
            sb.AppendLine("     INNER JOIN KS2_RetailOrder VK ON CB.RetailOrderID = VK.RetailOrderID");
            sb.AppendLine("     INNER JOIN Warehouse W ON VK.Warehouse_No = W.Warehouse_No");
            sb.AppendLine("     INNER JOIN KS2_RetailOrderGoods B ON VK.RetailOrderID = B.RetailOrderID");
            sb.AppendLine("     LEFT JOIN goods g ON b.goods_no=g.goods_no");
            sb.AppendLine("     LEFT JOIN vGoodsColor clr ON b.goods_no=clr.goods_no AND b.colorid=clr.colorid");
            sb.AppendLine("     LEFT  JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_No AND B.Size = GS.Size");
            sb.AppendLine("WHERE VK.OperatorStatusID IN (0,1) AND ISNULL(VK.IsSplit,0) = 0");
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND VK.Warehouse_No='{0}' ", warehouseNo);
            }
            else
            {
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTemp + "] WHERE VK.Warehouse_No = Warehouse_No )");
            }
            sb.AppendLine(string.Format(" AND b.goods_no='{0}'", goodsNo));
            sb.AppendLine(this.GetColorLongFilter("b", colorID, goodsLong));
            sb.AppendLine("GROUP BY VK.RetailOrderID,VK.Warehouse_No,VK.Operator,VK.RetailOrderDate,w.warehouse_na");
            sb.AppendLine("     ,b.goods_no,g.goods_name,b.colorid,clr.color,b.long,g.Size_Class,GS.FieldName");
            da.ExecuteNonQuery(sb.ToString());
            #endregion


            #region 预约调价

            // Adds retail orders whose sale type adjusts stock and whose order status is 2 or 3.
            // They must be neither merged nor split and have no sorting or delivery yet. Size
            // columns are built the same way as in the block above.
            sb.Length = 0;
            sb.AppendLine("INSERT INTO "+tableName);
            sb.AppendLine("SELECT g.Size_Class, '零售订单占用' 单据类型,a.RetailOrderID 单号,a.RetailOrderDate as 制单日期,a.Operator 制单人,'已审核'  审核状态,a.Warehouse_No 仓库编号");
            sb.AppendLine("     ,w.warehouse_na 仓库名称,'' 调入仓库编号,'' 调入仓库名称,Null 客户编号,Null 客户简称");
            sb.AppendLine("     ,b.goods_no 货号,g.goods_name 品名,b.colorid 颜色编号,clr.color 颜色说明,b.long 内长");
            sb.AppendLine("     ,SUM(ISNULL(B.Quantity,0)) AS 数量 ");
            for (int size = 1; size <= this.intSizeCount; ++size)
            {
                sb.AppendLine("     , SUM(CASE WHEN GS.FieldName = 'S" + size.ToString()+ "' THEN ISNULL(B.Quantity,0) ELSE 0 END) As S" + size.ToString());
            }
            sb.AppendLine(" FROM KS2_RetailOrder A");
            sb.AppendLine("     INNER JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
            sb.AppendLine("     LEFT  JOIN DictSaleType DS ON ISNULL(A.SaleTypeID,0) = DS.ID");
            sb.AppendLine("     INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
            sb.AppendLine("     LEFT  JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_no AND B.Size = GS.Size");
            sb.AppendLine("     LEFT JOIN vGoodsColor clr ON b.goods_no=clr.goods_no AND b.colorid=clr.colorid");
            sb.AppendLine("     LEFT JOIN goods g ON b.goods_no=g.goods_no");
            sb.AppendLine(" WHERE ISNULL(DS.IsAdjustStock,0) = 1 AND A.OrderStatusID IN (2,3) AND A.OperatorStatusID IN (0,1)");
            sb.AppendLine("  AND ISNULL(A.IsMerge,0) = 0 AND ISNULL(A.IsSplit,0) = 0");
            sb.AppendLine("  AND NOT EXISTS( SELECT 1 FROM Sorting WHERE B.RetailOrderID = Sorting.RetailOrderID)");
            sb.AppendLine("  AND NOT EXISTS( SELECT 1 FROM Delivery WHERE B.RetailOrderID = Delivery.RetailOrderID)");
            sb.AppendLine(string.Format(" AND b.goods_no='{0}'", goodsNo));
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.Warehouse_No='{0}' ", warehouseNo);
            }
            else
            {
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + warehouseTemp + "] WHERE a.Warehouse_No = Warehouse_No )");
            }
            sb.AppendLine(this.GetColorLongFilter("b", colorID, goodsLong));
            sb.AppendLine("GROUP BY a.RetailOrderID,a.Warehouse_No,a.Operator,a.RetailOrderDate,w.warehouse_na");
            sb.AppendLine("     ,b.goods_no,g.goods_name,b.colorid,clr.color,b.long,g.Size_Class,GS.FieldName");
            da.ExecuteNonQuery(sb.ToString());
            #endregion

            // DISTINCT collapses rows that are identical in every column, so a document inserted
            // twice with the same values appears once.
            DataSet ds = da.ExecuteQueryDataSet(string.Format("SELECT DISTINCT * FROM [{0}]", tableName));
            return ds;
        }

        /// <summary>
        ///带条件的颜色和内长条件字符串。
        /// </summary>
        /// <param name="pre"></param>
        /// <param name="colorID"></param>
        /// <param name="goodsLong"></param>
        /// <returns></returns>
        private string GetColorLongFilter(string pre, string colorID, string goodsLong)
        {
            string s = "";
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                s = string.Format(" AND {0}.ColorID = '{1}'", pre, EscapeSqlLiteral(colorID));
            }

            if (!string.IsNullOrEmpty(goodsLong.Trim()))
            {
                s += string.Format(" AND {0}.Long = '{1}'", pre, EscapeSqlLiteral(goodsLong));
            }

            return s;
        }

        /// <summary>
        /// Doubles each single quote and passes null through unchanged.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
