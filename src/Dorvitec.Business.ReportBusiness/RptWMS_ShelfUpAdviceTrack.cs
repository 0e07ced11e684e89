/*
 * Builds a shelving tracking report that puts, for each advice bill, goods, color, length, storage
 * area and shelf, the advised quantity (上架建议数), the PDA-assigned quantity, the shelved quantity
 * and the shelved-minus-advised difference side by side. Calculate first runs InitData, which
 * reads the DsCondition tables into fields, builds warehouse and goods filter tables and opens one
 * DataAccess connection. Three source queries then apply the same filters and each writes
 * size-keyed rows into its own temporary table. With the SizeVertical option these rows are merged
 * and summed per size; otherwise each table is pivoted into S1..Sn size columns before merging,
 * and a SizeClass table is added to the result. Intermediate results pass between methods only as
 * temporary table names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptWMS_ShelfUpAdviceTrack
    {
        /// <summary>
        /// Set from Commons.GetSizeCount in InitData; every size loop that generates SQL runs from
        /// 1 to this value, producing the S1..Sn column names.
        /// </summary>
        private int intSizeCount = 0;
        /// <summary>
        /// Value 1 keeps advice headers whose Flag is 1, value 2 those whose Flag is 0 or NULL; any
        /// other value adds no Flag condition.
        /// </summary>
        private int status = 0;             // 0:全部的资料,1:完成,2:未完成
        /// <summary>
        /// Names of the temporary filter tables built in InitData; an empty name leaves the
        /// matching EXISTS condition out of the three source queries.
        /// </summary>
        private string warehouseTable;
        private string goodsTable;
        /// <summary>
        /// Matched as substrings of the advice header's ShelfUpAdviceID and Manual_ID; empty means
        /// no condition.
        /// </summary>
        private string billID;
        private string manual_ID;
        /// <summary>
        /// DateTime.MinValue or MaxValue means the bound is not applied; InitData resets both to
        /// these before reading the filter rows.
        /// </summary>
        private DateTime BeginDate;
        private DateTime EndDate;

        /// <summary>
        /// True only when the SizeVertical filter row holds 1; sizes then stay as rows and each
        /// quantity group is a single column instead of S1..Sn columns.
        /// </summary>
        private bool lHaveSizeVertical = false;
        /// <summary>
        /// Supplies the extra output column list that both result builders splice in after the
        /// shelf columns.
        /// </summary>
        private OutItemHelper outItemHelper;

        /// <summary>
        /// Created on the first InitData call with a manually managed connection and reused by
        /// every query and temporary table of later runs.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Filter input read by InitData; it may hold WarehouseFilter, GoodsFilter, OtherFilter and
        /// OutItem tables.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition { set { _DsCondition = value; } }

        /// <summary>
        /// Handed to the warehouse and goods filter helpers together with the supplied filter
        /// tables.
        /// </summary>
        private string _UserNo;
        public string UserNo { set { _UserNo = value; } }

        /// <summary>
        /// 初始化变量
        /// </summary>
        private void InitData()
        {
            // Only the first call creates and opens the connection; later calls on the same
            // instance reuse it.
            if (da == null)
            {
                da = new DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();

                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }

            intSizeCount = Commons.GetSizeCount();

            warehouseTable = string.Empty;
            // Without DsCondition no filter table is built and both names stay empty, so the
            // source queries get no warehouse or goods condition.
            if (_DsCondition != null)
            {
                if (_DsCondition.Tables.Contains("WarehouseFilter"))
                {
                    // The helper is called even when no WarehouseFilter table is supplied, with
                    // null in its place, so the user number alone still reaches it.
                    warehouseTable = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
                }
                else
                {
                    warehouseTable = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
                }

                // Indexes the ID column of the filter table, which the EXISTS clauses in the three
                // source queries look up by ID against Warehouse_No.
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", warehouseTable));
            }

            goodsTable = string.Empty;
            if (_DsCondition != null)
            {
                if (_DsCondition.Tables.Contains("GoodsFilter"))
                {
                    goodsTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
                }
                else
                {
                    goodsTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
                }

                // Same ID index for the goods filter table, looked up against the line's Goods_No
                // in the source queries.
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsTable));
            }

            // Defaults are reset on every call, so a value from an earlier run on this instance
            // does not carry over when its filter row is absent.
            status = 0;
            BeginDate = DateTime.MinValue;
            EndDate = DateTime.MaxValue;
            manual_ID = string.Empty;
            billID = string.Empty;

            lHaveSizeVertical = false;

            if (_DsCondition != null)
            {
                // Once DsCondition is set, OtherFilter must exist; each setting is a row whose ID
                // names it and whose Data holds the value, and only the first matching row counts.
                DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Manual_ID'");
                if (drs != null)
                    if (drs.Length > 0)
                        manual_ID = Convert.ToString(drs[0]["Data"]);

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillID'");
                if (drs != null)
                    if (drs.Length > 0)
                        billID = Convert.ToString(drs[0]["Data"]);

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Status'");
                if (drs != null)
                    if (drs.Length > 0)
                        status = Convert.ToInt32(drs[0]["Data"]);

                // The time part is kept here; the source queries drop it with .Date when they
                // build the date parameters.
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BeginDate'");
                if (drs != null)
                    if (drs.Length > 0)
                        BeginDate = Convert.ToDateTime(drs[0]["Data"]);

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'EndDate'");
                if (drs != null)
                    if (drs.Length > 0)
                        EndDate = Convert.ToDateTime(drs[0]["Data"]);

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'SizeVertical'");
                if (drs != null)
                    if (drs.Length > 0)
                        lHaveSizeVertical = (Convert.ToInt32(drs[0]["Data"]) == 1);
            }

            // This runs outside the null checks, so DsCondition must be set and hold an OutItem
            // table before Calculate is called.
            _DsCondition.Tables["OutItem"].AcceptChanges();
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            DataSet dateSetRet = null;

            // InitData has to run first because the three source queries read the filter fields
            // and intSizeCount that it sets.
            InitData();

            StringBuilder builderSql = new StringBuilder();

            // Each call returns the name of a new temp table with Warehouse_No, ShelfUpAdviceID,
            // ShelfUpAdviceDate, Goods_No, ColorID, Long, Size, StorageAreasNo, StorageAreasName,
            // ShelfID and Quantity, keyed by size.
            string shelfUpAdviceTable = CalculateShelfUpAdvice();
            string shelfUpAssignTable = CalculateShelfUpAssign();
            string shelfUpTable = CalculateShelfUp();

            // The per-size-row layout merges the three tables as they are; the other path first
            // pivots each one into S1..Sn columns.
            if (lHaveSizeVertical)
            {
                string resultTable = CalculateResultSizeVertical(shelfUpAdviceTable, shelfUpAssignTable, shelfUpTable);
                dateSetRet = GetResultSizeVertical(resultTable);
            }
            else
            {
                string tmpShelfUpAdviceTable = Generic.GetTmpTableName();
                string tmpShelfUpAssignTable = Generic.GetTmpTableName();
                string tmpShelfUpTable = Generic.GetTmpTableName();
                // Each source is pivoted on its own so CalculateResult can put its S columns into
                // the A, B or C group.
                AlterColToRow(shelfUpAdviceTable, tmpShelfUpAdviceTable);
                AlterColToRow(shelfUpAssignTable, tmpShelfUpAssignTable);
                AlterColToRow(shelfUpTable, tmpShelfUpTable);

                string resultTable = CalculateResult(tmpShelfUpAdviceTable, tmpShelfUpAssignTable, tmpShelfUpTable);
                dateSetRet = GetResult(resultTable);
            }

            return dateSetRet;
        }

        /// <summary>
        /// 获取结果
        /// </summary>
        /// <param name="resultTable"></param>
        /// <returns></returns>
        private DataSet GetResult(string resultTable)
        {
            DataSet dateSetRet = null;

            StringBuilder builderSql = new StringBuilder();

            // Makes the extra column list start with a comma so it can follow 货架名称 directly; an
            // empty list stays empty and adds nothing.
            string outItemSql = outItemHelper.OutItem.Trim();
            if (!String.IsNullOrEmpty(outItemSql))
                if (!outItemSql.StartsWith(","))
                {
                    outItemSql = "," + outItemSql;
                }

            //构建sql字符串 - m_strColName
            builderSql.Length = 0;
            // Template per size, e.g. for size 2 it is ", #1S2 As #2$S2"; replacing #1 with A and
            // #2 with 上架建议数 gives ", AS2 As 上架建议数$S2".
            for (int i = 1; i <= intSizeCount; i++)
            {
                builderSql.AppendFormat(", #1S{0} As #2$S{0}", i.ToString());
            }
            string colName = builderSql.ToString();

            string reportTable = Generic.GetTmpTableName();
            builderSql.Length = 0;
            // Each of the four groups gets its S1..Sn columns plus a 合计 total column, all aliased
            // as caption$suffix.
            builderSql.AppendLine(" SELECT A.Warehouse_No As 仓库编号, Warehouse.Warehouse_Na As 仓库名称, A.ShelfUpAdviceID As 上架建议单号, ");
            builderSql.AppendLine("        A.ShelfUpAdviceDate As 建议日期, A.Goods_No As 货号, Goods.Goods_Name As 品名, Goods.Size_Class As __SizeClass__ ,");
            builderSql.AppendLine("        A.ColorID As 颜色编号, GC.Color As 颜色说明, A.Long As 内长, A.StorageAreasNo As 库位编号, ");
            builderSql.AppendLine("        A.StorageAreasName As 库位说明, A.ShelfID As 货架内部编号, WSH.ShelfNo As 货架编号, WSH.ShelfName As 货架名称" + outItemSql);
            builderSql.AppendLine("        " + colName.Replace("#1", "A").Replace("#2", "上架建议数") + ", AQuantity As 上架建议数$合计");
            builderSql.AppendLine("        " + colName.Replace("#1", "B").Replace("#2", "PDA分配数") + ", BQuantity As PDA分配数$合计");
            builderSql.AppendLine("        " + colName.Replace("#1", "C").Replace("#2", "上架数") + ", CQuantity As 上架数$合计");
            // The difference group comes from the D columns, which CalculateResult fills as
            // shelved minus advised per size.
            builderSql.AppendLine("        " + colName.Replace("#1", "D").Replace("#2", "上架差异数") + ", DQuantity As 上架差异数$合计");
            builderSql.AppendLine(" INTO " + reportTable);
            builderSql.AppendLine(" FROM [" + resultTable + "] A");
            // The inner joins drop result rows whose warehouse or goods code has no master row;
            // color and shelf are left joins, so a missing one gives NULL names.
            builderSql.AppendLine("      INNER JOIN Warehouse ON A.Warehouse_No = Warehouse.Warehouse_No");
            builderSql.AppendLine("      INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
            builderSql.AppendLine("      LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
            builderSql.AppendLine("      LEFT  JOIN WMS_Shelf WSH ON A.ShelfID = WSH.ShelfID");
            da.ExecuteNonQuery(builderSql.ToString());

            // Builds the returned DataSet from the report table materialized by the statement
            // above.
            dateSetRet = Generic.BuildPageDataTable(da, reportTable);

            string tmpTableName = Generic.GetTmpTableName();
            // The distinct goods codes of the result, stored in a column named ID, form the input
            // handed to GetSizeTable.
            string strSql = string.Format("SELECT DISTINCT Goods_No As ID INTO [{0}] FROM [{1}]", tmpTableName, resultTable);
            da.ExecuteNonQuery(strSql);
            DataTable dateTableSize = Generic.GetSizeTable(da, tmpTableName);
            // A DataTable can belong to only one DataSet, so it is detached from any owner before
            // being added under the name SizeClass.
            if (dateTableSize.DataSet != null) dateTableSize.DataSet.Tables.Remove(dateTableSize);

            dateTableSize.TableName = "SizeClass";
            dateSetRet.Tables.Add(dateTableSize);

            return dateSetRet;
        }

        /// <summary>
        /// 获取结果-尺码横排
        /// </summary>
        /// <param name="resultTable"></param>
        /// <returns></returns>
        private DataSet GetResultSizeVertical(string resultTable)
        {
            DataSet dateSetRet = null;

            StringBuilder builderSql = new StringBuilder();

            // Same comma handling as in GetResult; the comma appended after it below is needed in
            // every case because the quantity columns follow.
            string outItemSql = outItemHelper.OutItem.Trim();
            if (!String.IsNullOrEmpty(outItemSql))
                if (!outItemSql.StartsWith(","))
                {
                    outItemSql = "," + outItemSql;
                }

            string reportTable = Generic.GetTmpTableName();
            builderSql.Length = 0;
            builderSql.AppendLine(" SELECT A.Warehouse_No As 仓库编号, Warehouse.Warehouse_Na As 仓库名称, A.ShelfUpAdviceID As 上架建议单号, ");
            builderSql.AppendLine("        A.ShelfUpAdviceDate As 建议日期, A.Goods_No As 货号, Goods.Goods_Name As 品名, ");
            builderSql.AppendLine("        A.ColorID As 颜色编号, GC.Color As 颜色说明, A.Long As 内长, A.StorageAreasNo As 库位编号, ");
            builderSql.AppendLine("        A.StorageAreasName As 库位说明, A.ShelfID As 货架内部编号, WSH.ShelfNo As 货架编号, WSH.ShelfName As 货架名称" + outItemSql + ",");
            // Each group is one 数量 column instead of S1..Sn plus a total, since every row here
            // already stands for a single size.
            builderSql.AppendLine("        AQuantity As 上架建议数$数量,");
            builderSql.AppendLine("        BQuantity As PDA分配数$数量,");
            builderSql.AppendLine("        CQuantity As 上架数$数量,");
            builderSql.AppendLine("        DQuantity As 上架差异数$数量");
            builderSql.AppendLine(" INTO " + reportTable);
            builderSql.AppendLine(" FROM [" + resultTable + "] A");
            builderSql.AppendLine("      INNER JOIN Warehouse ON A.Warehouse_No = Warehouse.Warehouse_No");
            builderSql.AppendLine("      INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
            builderSql.AppendLine("      LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
            builderSql.AppendLine("      LEFT  JOIN WMS_Shelf WSH ON A.ShelfID = WSH.ShelfID");
            da.ExecuteNonQuery(builderSql.ToString());
            // No SizeClass table is added in this layout.
            dateSetRet = Generic.BuildPageDataTable(da, reportTable);

            return dateSetRet;
        }

        /// <summary>
        /// 将按尺码分行的数量转为尺码列
        /// </summary>
        /// <param name="colTable"></param>
        /// <param name="rowTable"></param>
        private void AlterColToRow(string colTable, string rowTable)
        {
            StringBuilder builderSql = new StringBuilder();

            //构建sql字符串
            builderSql.Length = 0;
            // One CASE per size column: the row's Quantity lands in the column whose name equals
            // the size's FieldName, 0 goes into the others. With three sizes, a row whose size
            // maps to S2 with Quantity 5 gives S1=0, S2=5, S3=0.
            for (int i = 1; i <= intSizeCount; i++)
            {
                builderSql.AppendFormat(", CASE WHEN GS.FieldName = 'S{0}' THEN Quantity ELSE 0 END As S{0}", i.ToString());
            }
            string strCol = builderSql.ToString();

            builderSql.Length = 0;
            // Output keeps one row per input row; summing down to one row per key happens later in
            // CalculateResult.
            builderSql.AppendLine(" SELECT A.Warehouse_No, A.ShelfUpAdviceID, A.ShelfUpAdviceDate, A.Goods_No, A.ColorID, A.Long, A.StorageAreasNo, A.StorageAreasName, A.ShelfID" + strCol);
            builderSql.AppendLine(" INTO [" + rowTable + "]");
            builderSql.AppendLine(" FROM [" + colTable + "] A");
            // Joined on goods and size; a size with no vGoodsSize match gets a NULL FieldName, so
            // every S column becomes 0 and its quantity drops out of the pivot.
            builderSql.AppendLine("      LEFT  JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No AND A.[Size] = GS.[Size]");
            da.ExecuteNonQuery(builderSql.ToString());
        }

        /// <summary>
        /// 计算结果
        /// </summary>
        /// <param name="ShelfUpAdviceTable"></param>
        /// <param name="ShelfUpAssignTable"></param>
        /// <param name="ShelfUpTable"></param>
        /// <returns></returns>
        private string CalculateResult(string ShelfUpAdviceTable, string ShelfUpAssignTable, string ShelfUpTable)
        {
            StringBuilder builderSql = new StringBuilder();

            //构建sql字符串
            builderSql.Length = 0;
            StringBuilder builderSqlCol1 = new StringBuilder();
            StringBuilder builderSqlCol2 = new StringBuilder();
            StringBuilder builderSqlCol3 = new StringBuilder();
            StringBuilder builderSqlCol4 = new StringBuilder();
            StringBuilder builderSqlQuantity = new StringBuilder();
            StringBuilder builderSqlDQuantity = new StringBuilder();
            // Fragments use # for the group letter, A for advised, B for assigned, C for shelved,
            // D for difference: Col1 copies S columns with NULL as 0, Col2 lists the column names,
            // Col3 gives int zeros and Col4 sums each column.
            for (int i = 1; i <= intSizeCount; i++)
            {
                builderSqlCol1.AppendFormat(",ISNULL(S{0},0) As #S{0}", i.ToString());
                builderSqlCol2.AppendFormat(", #S{0}", i.ToString());
                builderSqlCol3.AppendFormat(", CAST(0 AS INT) AS #S{0}", i.ToString());
                builderSqlCol4.AppendFormat(", SUM(ISNULL(#S{0},0)) As #S{0}", i.ToString());
                // Row total expression; the leading "0" added below keeps it valid, so three sizes
                // read 0+ISNULL(AS1,0)+ISNULL(AS2,0)+ISNULL(AS3,0).
                builderSqlQuantity.AppendFormat("+ISNULL(#S{0},0)", i.ToString());
                // Per-size difference is shelved minus advised, and assigned quantities play no
                // part; advised 10 and shelved 7 in S1 give DS1 = -3.
                builderSqlDQuantity.AppendFormat(", SUM(ISNULL(CS{0},0)) - SUM(ISNULL(AS{0},0)) As DS{0}", i.ToString());
            }
            string colNameCol2 = builderSqlCol2.ToString();
            string colNameCol1 = builderSqlCol1.ToString();
            string colNameCol3 = builderSqlCol3.ToString();
            string colNameCol4 = builderSqlCol4.ToString();
            string colQuantity = "0" + builderSqlQuantity.ToString();
            string colNameDQuantity = builderSqlDQuantity.ToString();

            // The first table stacks rows from all three sources; the second holds the grouped
            // sums returned to the caller.
            string tmpShelfUpAdvAssignTable = Generic.GetTmpTableName();
            string tmpShelfUpAdvAssignTable1 = Generic.GetTmpTableName();
            builderSql.Length = 0;
            // SELECT INTO creates the stacking table from the advice rows; the CAST(0 AS INT)
            // columns give the B, C and D groups an int type so the later inserts fit.
            builderSql.AppendLine(" SELECT Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            builderSql.AppendLine("        " + colNameCol1.Replace("#", "A"));
            builderSql.AppendLine("        " + colNameCol3.Replace("#", "B"));
            builderSql.AppendLine("        " + colNameCol3.Replace("#", "C"));
            builderSql.AppendLine("        " + colNameCol3.Replace("#", "D"));
            builderSql.AppendLine(" INTO [" + tmpShelfUpAdvAssignTable + "]");
            builderSql.AppendLine(" FROM [" + ShelfUpAdviceTable + "] A");
            builderSql.AppendLine();
            // Assigned rows fill only the B group; their A, C and D columns are zero.
            builderSql.AppendLine(" INSERT INTO [" + tmpShelfUpAdvAssignTable + "]( Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ");
            builderSql.AppendLine("        ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            builderSql.AppendLine("        " + colNameCol2.Replace("#", "A"));
            builderSql.AppendLine("        " + colNameCol2.Replace("#", "B"));
            builderSql.AppendLine("        " + colNameCol2.Replace("#", "C"));
            builderSql.AppendLine("        " + colNameCol2.Replace("#", "D") + ")");
            builderSql.AppendLine(" SELECT Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            builderSql.AppendLine("        " + colNameCol3.Replace("#", "A"));
            builderSql.AppendLine("        " + colNameCol1.Replace("#", "B"));
            builderSql.AppendLine("        " + colNameCol3.Replace("#", "C"));
            builderSql.AppendLine("        " + colNameCol3.Replace("#", "D"));
            builderSql.AppendLine(" FROM [" + ShelfUpAssignTable + "] A");
            builderSql.AppendLine();
            // Shelved rows fill only the C group; D is zero in every stacked row and is worked out
            // only after grouping.
            builderSql.AppendLine(" INSERT INTO [" + tmpShelfUpAdvAssignTable + "]( Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ");
            builderSql.AppendLine("        ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            builderSql.AppendLine("        " + colNameCol2.Replace("#", "A"));
            builderSql.AppendLine("        " + colNameCol2.Replace("#", "B"));
            builderSql.AppendLine("        " + colNameCol2.Replace("#", "C"));
            builderSql.AppendLine("        " + colNameCol2.Replace("#", "D") + ")");
            builderSql.AppendLine(" SELECT Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            builderSql.AppendLine("        " + colNameCol3.Replace("#", "A"));
            builderSql.AppendLine("        " + colNameCol3.Replace("#", "B"));
            builderSql.AppendLine("        " + colNameCol1.Replace("#", "C"));
            builderSql.AppendLine("        " + colNameCol3.Replace("#", "D"));
            builderSql.AppendLine(" FROM [" + ShelfUpTable + "] A");
            da.ExecuteNonQuery(builderSql.ToString());

            builderSql.Length = 0;
            // Groups on all nine key columns, so advised, assigned and shelved rows merge into one
            // line only when warehouse, bill, date, storage area, shelf, goods, color and length
            // all agree; otherwise they stay separate lines with zeros in the other groups.
            builderSql.AppendLine(" SELECT Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            builderSql.AppendLine("        " + colNameCol4.Replace("#", "A") + ", CAST(0 AS INT) AS AQuantity");
            builderSql.AppendLine("        " + colNameCol4.Replace("#", "B") + ", CAST(0 AS INT) AS BQuantity");
            builderSql.AppendLine("        " + colNameCol4.Replace("#", "C") + ", CAST(0 AS INT) AS CQuantity");
            // Totals start as int zeros and are set by the UPDATE below, which adds up the already
            // grouped S columns.
            builderSql.AppendLine("        " + colNameDQuantity + ", CAST(0 AS INT) AS DQuantity");
            builderSql.AppendLine(" INTO [" + tmpShelfUpAdvAssignTable1 + "]");
            builderSql.AppendLine(" FROM [" + tmpShelfUpAdvAssignTable + "] A");
            builderSql.AppendLine(" GROUP BY Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, StorageAreasNo, StorageAreasName, ShelfID, Goods_No, ColorID, Long");
            builderSql.AppendLine();
            builderSql.AppendLine(" UPDATE [" + tmpShelfUpAdvAssignTable1 + "] ");
            builderSql.AppendLine(" SET AQuantity = " + colQuantity.Replace("#", "A"));
            builderSql.AppendLine("   , BQuantity = " + colQuantity.Replace("#", "B"));
            builderSql.AppendLine("   , CQuantity = " + colQuantity.Replace("#", "C"));
            // DQuantity adds up the DS columns, so it equals CQuantity minus AQuantity for the
            // row.
            builderSql.AppendLine("   , DQuantity = " + colQuantity.Replace("#", "D"));
            da.ExecuteNonQuery(builderSql.ToString());

            return tmpShelfUpAdvAssignTable1;
        }

        /// <summary>
        /// 计算结果-尺码横排
        /// </summary>
        /// <param name="ShelfUpAdviceTable"></param>
        /// <param name="ShelfUpAssignTable"></param>
        /// <param name="ShelfUpTable"></param>
        /// <returns></returns>
        private string CalculateResultSizeVertical(string ShelfUpAdviceTable, string ShelfUpAssignTable, string ShelfUpTable)
        {
            StringBuilder builderSql = new StringBuilder();

            //构建sql字符串
            builderSql.Length = 0;
            StringBuilder builderSqlCol1 = new StringBuilder();
            StringBuilder builderSqlCol2 = new StringBuilder();
            StringBuilder builderSqlCol3 = new StringBuilder();
            StringBuilder builderSqlCol4 = new StringBuilder();
            StringBuilder builderSqlQuantity = new StringBuilder();
            StringBuilder builderSqlDQuantity = new StringBuilder();
            for (int i = 1; i <= intSizeCount; i++)
            {
                builderSqlCol1.AppendFormat(",ISNULL(S{0},0) As #S{0}", i.ToString());
                builderSqlCol2.AppendFormat(", S{0}", i.ToString());
                builderSqlCol3.AppendFormat(", CAST(0 AS INT) AS #S{0}", i.ToString());
                builderSqlCol4.AppendFormat(", SUM(ISNULL(#S{0},0)) As #S{0}", i.ToString());
                builderSqlQuantity.AppendFormat("+ISNULL(#S{0},0)", i.ToString());
                builderSqlDQuantity.AppendFormat(", SUM(ISNULL(CS{0},0)) - SUM(ISNULL(AS{0},0)) As DS{0}", i.ToString());
            }
            string colNameCol2 = builderSqlCol2.ToString();
            string colNameCol1 = builderSqlCol1.ToString();
            string colNameCol3 = builderSqlCol3.ToString();
            string colNameCol4 = builderSqlCol4.ToString();
            string colQuantity = "0" + builderSqlQuantity.ToString();
            string colNameDQuantity = builderSqlDQuantity.ToString();

            string tmpShelfUpAdvAssignTable = Generic.GetTmpTableName();
            string tmpShelfUpAdvAssignTable1 = Generic.GetTmpTableName();
            builderSql.Length = 0;
            // Stacks the same three sources as CalculateResult, but each source's Quantity goes
            // into its own single column and Size stays a row key.
            builderSql.AppendLine(" SELECT Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID");
            builderSql.AppendLine("        , Quantity As AQuantity");
            builderSql.AppendLine("        , CAST(0 AS INT) As BQuantity");
            builderSql.AppendLine("        , CAST(0 AS INT) As CQuantity");
            builderSql.AppendLine("        , CAST(0 AS INT) As DQuantity");
            builderSql.AppendLine(" INTO [" + tmpShelfUpAdvAssignTable + "]");
            builderSql.AppendLine(" FROM [" + ShelfUpAdviceTable + "] A");
            builderSql.AppendLine();
            builderSql.AppendLine(" INSERT INTO [" + tmpShelfUpAdvAssignTable + "]( Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ");
            builderSql.AppendLine("        ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID, AQuantity, BQuantity, CQuantity, DQuantity)");
            builderSql.AppendLine(" SELECT Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID");
            builderSql.AppendLine("        , CAST(0 AS INT) As AQuantity");
            builderSql.AppendLine("        , Quantity As BQuantity");
            builderSql.AppendLine("        , CAST(0 AS INT) As CQuantity");
            builderSql.AppendLine("        , CAST(0 AS INT) As DQuantity");
            builderSql.AppendLine(" FROM [" + ShelfUpAssignTable + "] A");
            builderSql.AppendLine();
            builderSql.AppendLine(" INSERT INTO [" + tmpShelfUpAdvAssignTable + "]( Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ");
            builderSql.AppendLine("        ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID, AQuantity, BQuantity, CQuantity, DQuantity)");
            builderSql.AppendLine(" SELECT Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID");
            builderSql.AppendLine("        , CAST(0 AS INT) As AQuantity");
            builderSql.AppendLine("        , CAST(0 AS INT) As BQuantity");
            builderSql.AppendLine("        , Quantity As CQuantity");
            builderSql.AppendLine("        , CAST(0 AS INT) As DQuantity");
            builderSql.AppendLine(" FROM [" + ShelfUpTable + "] A");
            da.ExecuteNonQuery(builderSql.ToString());

            builderSql.Length = 0;
            // Size is part of the grouping key, so each output row is one size of one key
            // combination; 4 advised and 6 shelved give DQuantity 2.
            builderSql.AppendLine(" SELECT Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, Goods_No, ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID");
            builderSql.AppendLine("      , SUM(AQuantity) As AQuantity");
            builderSql.AppendLine("      , SUM(BQuantity) As BQuantity");
            builderSql.AppendLine("      , SUM(CQuantity) As CQuantity");
            builderSql.AppendLine("      , SUM(CQuantity) - SUM(AQuantity) As DQuantity");
            builderSql.AppendLine(" INTO [" + tmpShelfUpAdvAssignTable1 + "]");
            builderSql.AppendLine(" FROM [" + tmpShelfUpAdvAssignTable + "] A");
            builderSql.AppendLine(" GROUP BY Warehouse_No, ShelfUpAdviceID, ShelfUpAdviceDate, StorageAreasNo, StorageAreasName, ShelfID, Goods_No, ColorID, Long, [Size]");
            da.ExecuteNonQuery(builderSql.ToString());

            return tmpShelfUpAdvAssignTable1;
        }

        /// <summary>
        /// 上架建议
        /// </summary>
        /// <returns></returns>
        private string CalculateShelfUpAdvice()
        {
            StringBuilder builderSql = new StringBuilder();
            string shelfUpAdviceTable = Generic.GetTmpTableName();

            builderSql.Length = 0;
            // Reads advice lines with their header; the inner joins to WMS_Shelf and
            // WMS_GoodsStorageAreas drop lines whose shelf or its storage area has no row.
            builderSql.AppendLine(" SELECT A.Warehouse_No, A.ShelfUpAdviceID, A.ShelfUpAdviceDate, B.Goods_No, ");
            builderSql.AppendLine("        B.ColorID, B.Long, B.Size, WGA.StorageAreasNo, WGA.StorageAreasName,");
            builderSql.AppendLine("        B.ShelfID, B.Quantity");
            builderSql.AppendLine(" INTO " + shelfUpAdviceTable);
            builderSql.AppendLine(" FROM WMS_ShelfUpAdvice A ");
            builderSql.AppendLine("      INNER JOIN WMS_ShelfUpAdviceList B ON A.ShelfUpAdviceID = B.ShelfUpAdviceID");
            builderSql.AppendLine("      INNER JOIN WMS_Shelf WSH ON B.ShelfID = WSH.ShelfID");
            builderSql.AppendLine("      INNER JOIN WMS_GoodsStorageAreas WGA ON WSH.GoodsStorageAreasID = WGA.GoodsStorageAreasID");

            // "WHERE 1 = 1" lets every optional condition below be appended the same way, starting
            // with AND.
            builderSql.AppendLine(" WHERE 1 = 1");
            // A NULL Flag counts as 0, so status 2 also keeps headers that have no flag.
            if (status == 1) builderSql.AppendLine(" AND ISNULL(A.Flag,0) = 1");
            if (status == 2) builderSql.AppendLine(" AND ISNULL(A.Flag,0) = 0");
            // Bill number and Manual_ID match as substrings; doubling single quotes keeps the
            // value inside the SQL string literal.
            if (!String.IsNullOrEmpty(billID)) builderSql.AppendLine(" AND A.ShelfUpAdviceID LIKE '%" + billID.Replace("'", "''") + "%'");
            if (!String.IsNullOrEmpty(manual_ID)) builderSql.AppendLine(" AND A.Manual_ID LIKE '%" + manual_ID.Replace("'", "''") + "%'");
            if (!String.IsNullOrEmpty(warehouseTable)) builderSql.AppendLine(" AND EXISTS( SELECT 1 FROM [" + warehouseTable + "] WHERE ID = A.Warehouse_No )");
            if (!String.IsNullOrEmpty(goodsTable)) builderSql.AppendLine(" AND EXISTS( SELECT 1 FROM [" + goodsTable + "] WHERE ID = B.Goods_No )");
            // Date bounds are added only when set, and the same check below decides whether their
            // parameters are created, so SQL and parameter list stay in step.
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue) builderSql.AppendLine(" AND A.ShelfUpAdviceDate >= @BeginDate");
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue) builderSql.AppendLine(" AND A.ShelfUpAdviceDate < @EndDate");

            List<IDataParameter> paramList = new List<IDataParameter>();
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue)
            {
                IDataParameter pm = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
                // Dropping the time makes the start bound cover the whole first day.
                pm.Value = BeginDate.Date;
                paramList.Add(pm);
            }
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue)
            {
                IDataParameter pm = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
                // Moves the end to midnight after EndDate so "< @EndDate" keeps the whole last
                // day; an EndDate at 15:30 becomes 00:00 of the next day.
                pm.Value = EndDate.AddDays(1.0).Date;
                paramList.Add(pm);
            }

            DataAccess.CommandStruct cmdStruct = new DataAccess.CommandStruct();
            cmdStruct.CommandText = builderSql.ToString();
            cmdStruct.CommandType = CommandType.Text;
            cmdStruct.Parameters = paramList.ToArray();
            // Runs as one parameterized command; the list is empty when neither date is set.
            da.ExecuteNonQuery(cmdStruct);

            return shelfUpAdviceTable;
        }

        /// <summary>
        /// 上架分配
        /// </summary>
        /// <returns></returns>
        private string CalculateShelfUpAssign()
        {
            StringBuilder builderSql = new StringBuilder();
            string shelfUpAssignTable = Generic.GetTmpTableName();

            builderSql.Length = 0;
            // Starts from the advice header T so the same Flag, bill, Manual_ID, warehouse and
            // date conditions as the advice query apply, and takes warehouse and date from T so
            // the rows line up with advice rows when grouped.
            builderSql.AppendLine(" SELECT T.Warehouse_No, A.ShelfUpAdviceID, T.ShelfUpAdviceDate, B.Goods_No, ");
            builderSql.AppendLine("        B.ColorID, B.Long, Size, WGA.StorageAreasNo, WGA.StorageAreasName, ");
            builderSql.AppendLine("        B.ShelfID, B.Quantity");
            builderSql.AppendLine(" INTO " + shelfUpAssignTable);
            builderSql.AppendLine(" FROM WMS_ShelfUpAdvice T");
            builderSql.AppendLine("      INNER JOIN WMS_ShelfUpAssign A ON T.ShelfUpAdviceID = A.ShelfUpAdviceID");
            builderSql.AppendLine("      INNER JOIN WMS_ShelfUpAssignList B ON A.ShelfUpAssignID = B.ShelfUpAssignID");
            builderSql.AppendLine("      INNER JOIN WMS_Shelf WSH ON B.ShelfID = WSH.ShelfID");
            builderSql.AppendLine("      INNER JOIN WMS_GoodsStorageAreas WGA ON WSH.GoodsStorageAreasID = WGA.GoodsStorageAreasID");

            builderSql.AppendLine(" WHERE 1 = 1");
            if (status == 1) builderSql.AppendLine(" AND ISNULL(T.Flag,0) = 1");
            if (status == 2) builderSql.AppendLine(" AND ISNULL(T.Flag,0) = 0");
            if (!String.IsNullOrEmpty(billID)) builderSql.AppendLine(" AND T.ShelfUpAdviceID LIKE '%" + billID.Replace("'", "''") + "%'");
            if (!String.IsNullOrEmpty(manual_ID)) builderSql.AppendLine(" AND T.Manual_ID LIKE '%" + manual_ID.Replace("'", "''") + "%'");
            if (!String.IsNullOrEmpty(warehouseTable)) builderSql.AppendLine(" AND EXISTS( SELECT 1 FROM [" + warehouseTable + "] WHERE ID = T.Warehouse_No )");
            // The goods condition checks the assignment line's goods code.
            if (!String.IsNullOrEmpty(goodsTable)) builderSql.AppendLine(" AND EXISTS( SELECT 1 FROM [" + goodsTable + "] WHERE ID = B.Goods_No )");
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue) builderSql.AppendLine(" AND T.ShelfUpAdviceDate >= @BeginDate");
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue) builderSql.AppendLine(" AND T.ShelfUpAdviceDate < @EndDate");

            List<IDataParameter> paramList = new List<IDataParameter>();
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue)
            {
                IDataParameter pm = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
                pm.Value = BeginDate.Date;
                paramList.Add(pm);
            }
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue)
            {
                IDataParameter pm = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
                pm.Value = EndDate.AddDays(1.0).Date;
                paramList.Add(pm);
            }

            DataAccess.CommandStruct cmdStruct = new DataAccess.CommandStruct();
            cmdStruct.CommandText = builderSql.ToString();
            cmdStruct.CommandType = CommandType.Text;
            cmdStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdStruct);

            return shelfUpAssignTable;
        }

        /// <summary>
        /// 上架 
        /// </summary>
        /// <returns></returns>
        private string CalculateShelfUp()
        {
            StringBuilder builderSql = new StringBuilder();

            builderSql.Length = 0;
            // Builds a CASE that picks the S column named by the joined size's FieldName, e.g.
            // "S2" returns ISNULL(S2,0); a FieldName outside S1..Sn matches no WHEN, and with no
            // ELSE the CASE yields NULL.
            builderSql.Append("CASE ");
            for (int i = 1; i <= intSizeCount; i++)
            {
                builderSql.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN ISNULL(S{0},0) ", i.ToString());
            }
            builderSql.Append("END");
            string strCase = builderSql.ToString();

            string shelfUpTable = Generic.GetTmpTableName();
            builderSql.Length = 0;
            // Warehouse and date come from the advice header T, as in the other two source
            // queries, so grouping can merge the rows.
            builderSql.AppendLine(" SELECT T.Warehouse_No, A.ShelfUpAdviceID, T.ShelfUpAdviceDate, B.Goods_No, ");
            builderSql.AppendLine("        C.ColorID, C.Long, GS.Size, WGA.StorageAreasNo, WGA.StorageAreasName, ");
            builderSql.AppendLine("        A.ShelfID, " + strCase + " AS Quantity");
            builderSql.AppendLine(" INTO " + shelfUpTable);
            builderSql.AppendLine(" FROM WMS_ShelfUpAdvice T");
            builderSql.AppendLine("      INNER JOIN WMS_ShelfUp A ON T.ShelfUpAdviceID = A.ShelfUpAdviceID");
            builderSql.AppendLine("      INNER JOIN WMS_ShelfUpGoods B ON A.ShelfUpID = B.ShelfUpID");
            // Color and length come from the detail row, and the shelf from the shelving header A.
            builderSql.AppendLine("      INNER JOIN WMS_ShelfUpDetail C ON B.ShelfUpGoodsID = C.ShelfUpGoodsID");
            builderSql.AppendLine("      INNER JOIN WMS_Shelf WSH ON A.ShelfID = WSH.ShelfID");
            builderSql.AppendLine("      INNER JOIN WMS_GoodsStorageAreas WGA ON WSH.GoodsStorageAreasID = WGA.GoodsStorageAreasID");
            // Joining vGoodsSize on goods alone repeats each detail row once per size of the
            // goods, and the CASE turns that copy into one size's Quantity. Sizes S1 and S2 with a
            // detail row of S1=4, S2=6 give two rows, 4 and 6; goods with no size row keep one row
            // with NULL Size and Quantity.
            builderSql.AppendLine("      LEFT  JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_No");

            // Same conditions as the other two source queries, applied to header T and the shelved
            // goods line B.
            builderSql.AppendLine(" WHERE 1 = 1");
            if (status == 1) builderSql.AppendLine(" AND ISNULL(T.Flag,0) = 1");
            if (status == 2) builderSql.AppendLine(" AND ISNULL(T.Flag,0) = 0");
            if (!String.IsNullOrEmpty(billID)) builderSql.AppendLine(" AND T.ShelfUpAdviceID LIKE '%" + billID.Replace("'", "''") + "%'");
            if (!String.IsNullOrEmpty(manual_ID)) builderSql.AppendLine(" AND T.Manual_ID LIKE '%" + manual_ID.Replace("'", "''") + "%'");
            if (!String.IsNullOrEmpty(warehouseTable)) builderSql.AppendLine(" AND EXISTS( SELECT 1 FROM [" + warehouseTable + "] WHERE ID = T.Warehouse_No )");
            if (!String.IsNullOrEmpty(goodsTable)) builderSql.AppendLine(" AND EXISTS( SELECT 1 FROM [" + goodsTable + "] WHERE ID = B.Goods_No )");
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue) builderSql.AppendLine(" AND T.ShelfUpAdviceDate >= @BeginDate");
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue) builderSql.AppendLine(" AND T.ShelfUpAdviceDate < @EndDate");

            // Date parameters follow the advice query: start at midnight of BeginDate, end just
            // before midnight after EndDate.
            List<IDataParameter> paramList = new List<IDataParameter>();
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue)
            {
                IDataParameter pm = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
                pm.Value = BeginDate.Date;
                paramList.Add(pm);
            }
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue)
            {
                IDataParameter pm = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
                pm.Value = EndDate.AddDays(1.0).Date;
                paramList.Add(pm);
            }

            DataAccess.CommandStruct cmdStruct = new DataAccess.CommandStruct();
            cmdStruct.CommandText = builderSql.ToString();
            cmdStruct.CommandType = CommandType.Text;
            cmdStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdStruct);

            return shelfUpTable;
        }
    }
}
