/*
 * Builds a shelf-down advice tracking report. For each warehouse, advice bill, goods, color, Long,
 * storage area and shelf, it sets the advised quantity beside the assigned quantity, the
 * shelved-down quantity and their difference (shelved-down minus advised). Calculate first runs
 * InitData, which opens one DataAccess connection and copies the filters from DsCondition into
 * fields. Three queries then each write one row per size into a fresh table named by
 * Generic.GetTmpTableName. Those tables are merged either per size or spread over size columns
 * S1..Sn, and a final select adds warehouse, goods, color and shelf names. DsCondition and UserNo
 * must be set before Calculate, because InitData reads both.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// An instance keeps its DataAccess across calls, but InitData rewrites every filter field on
    /// each Calculate, so values from an earlier run do not carry over.
    /// </summary>
    public class RptWMS_ShelfDownAdviceTrack
    {
        /// <summary>
        /// Number of size columns S1..Sn. Every generated column list loops from 1 to this value,
        /// so with 0 the size-column layout holds only the total columns.
        /// </summary>
        private int intSizeCount = 0;
        /// <summary>
        /// 1 keeps advice bills whose Flag is 1, 2 keeps those whose Flag is NULL or 0, and any
        /// other value adds no Flag condition.
        /// </summary>
        private int status = 0;
        private string warehouseTable = string.Empty;
        private string goodsTable = string.Empty;
        /// <summary>
        /// Substring filters, matched as LIKE '%value%' against the advice bill number and
        /// Manual_ID; an empty string adds no condition.
        /// </summary>
        private string billID, manual_ID;
        /// <summary>
        /// DateTime.MinValue and DateTime.MaxValue act as "not set"; a bound equal to either one is
        /// left out of the queries.
        /// </summary>
        private DateTime BeginDate, EndDate;
        /// <summary>
        /// True selects the layout with one row per size; false selects the layout with sizes
        /// spread into S1..Sn columns.
        /// </summary>
        private bool lHaveSizeVertical = false;
        /// <summary>
        /// Built from the OutItem table at the end of InitData; its OutItem text is appended to the
        /// final select list as extra columns.
        /// </summary>
        private OutItemHelper outItemHelper;
        /// <summary>
        /// Created on the first InitData and kept afterwards, so every statement of every Calculate
        /// on this instance runs through this one object and its connection.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Write-only input. InitData reads the OtherFilter and OutItem tables from it, and also
        /// WarehouseFilter and GoodsFilter when those tables are present.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        /// <summary>
        /// Passed to both filter helpers together with the filter tables.
        /// </summary>
        public string UserNo { set { _UserNo = value; } }

        /// <summary>
        /// Prepares the connection, the filter tables and the scalar filters that the Calculate*
        /// query builders read; it must run before them.
        /// </summary>
        private void InitData()
        {
            if (da == null)
            {
                da = new DataAccess();
                // Manual connection mode with a connection opened here keeps a single open
                // connection for all the statements this class issues.
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                // Opened only when the new connection is still closed.
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }

            //列数量
            intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

            //仓库过滤,避免仓库关联重复
            warehouseTable = string.Empty;
            // The helpers return the name of a table whose ID column lists the permitted warehouse
            // (later, goods) numbers. The nonclustered index on ID then serves the EXISTS lookups
            // that each Calculate* query runs against these tables.
            if (_DsCondition != null)
            {
                if (_DsCondition.Tables.Contains("WarehouseFilter"))
                {
                    warehouseTable = Generic.GetWarehouseFilterByRight(
                        da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
                }
                else
                {
                    // Without a WarehouseFilter table the helper gets null for the list and only
                    // the user number.
                    warehouseTable = Generic.GetWarehouseFilterByRight(
                        da, null, _UserNo);
                }

                //创建索引
                da.ExecuteNonQuery(string.Format(@"CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", warehouseTable));
            }

            //商品过滤,避免商品关联重复
            goodsTable = string.Empty;
            // The same steps as the warehouse filter, but for goods. With no DsCondition,
            // goodsTable stays empty and the queries get no goods condition.
            if (_DsCondition != null)
            {
                if (_DsCondition.Tables.Contains("GoodsFilter"))
                {
                    goodsTable = Generic.GetGoodsFilterByRight(
                        da, _DsCondition.Tables["GoodsFilter"], _UserNo);
                }
                else
                {
                    goodsTable = Generic.GetGoodsFilterByRight(
                        da, null, _UserNo);
                }

                //创建索引
                da.ExecuteNonQuery(string.Format(@"CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsTable));
            }

            // Defaults mean "no filter": status 0, open date bounds, empty bill and Manual_ID, and
            // the size-column layout.
            status = 0;
            BeginDate = DateTime.MinValue;
            EndDate = DateTime.MaxValue;
            manual_ID = string.Empty;
            billID = string.Empty;
            lHaveSizeVertical = false;
            // Each OtherFilter row carries a filter name in ID and its value in Data. When several
            // rows share an ID, only the first match is used.
            if (_DsCondition != null)
            {
                //seek manual_ID
                DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Manual_ID'");
                if (drs != null)
                {
                    // Convert.ToString returns an empty string for a DBNull Data value, which
                    // leaves this filter off.
                    if (drs.Length > 0) manual_ID = Convert.ToString(drs[0]["Data"]);
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillID'");
                if (drs != null)
                {
                    if (drs.Length > 0) billID = Convert.ToString(drs[0]["Data"]);
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Status'");
                if (drs != null)
                {
                    // Data must convert to an integer; only the values 1 and 2 change the queries.
                    if (drs.Length > 0) status = Convert.ToInt32(drs[0]["Data"]);
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BeginDate'");
                if (drs != null)
                {
                    // The time part is kept here; the queries later drop it with .Date.
                    if (drs.Length > 0) BeginDate = Convert.ToDateTime(drs[0]["Data"]);
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'EndDate'");
                if (drs != null)
                {
                    if (drs.Length > 0) EndDate = Convert.ToDateTime(drs[0]["Data"]);
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'SizeVertical'");
                if (drs != null)
                {
                    // Only the value 1 switches to the per-size layout; any other number keeps the
                    // size-column layout.
                    if (drs.Length > 0)
                        lHaveSizeVertical = Convert.ToInt32(drs[0]["Data"]) == 1 ? true : false;
                }
            }
            // AcceptChanges commits pending edits on OutItem: added and modified rows count as
            // unchanged and deleted rows are removed before GetOutItem reads the table.
            _DsCondition.Tables["OutItem"].AcceptChanges();
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Returns the report DataSet. InitData must come first, because the three source queries
        /// read the filter fields and filter tables it sets.
        /// </summary>
        public DataSet Calculate()
        {
            DataSet ds = null;
            InitData();

            //变量定义
            StringBuilder sbSql = new StringBuilder();

            //数据计算
            string tableShelfDownAdvice = CalculateShelfDownAdvice();
            // Each source table has the columns Warehouse_No, ShelfDownAdviceID,
            // ShelfDownAdviceDate, Goods_No, ColorID, Long, Size, StorageAreasNo,
            // StorageAreasName, ShelfID and Quantity, one row per size. Both layouts below rely on
            // those names.
            string tableShelfDownAssign = CalculateShelfDownAssign();
            string tableShelfDown = CalculateShelfDown();

            // The per-size path merges the three tables as they are; the other path first moves
            // each Quantity into its S column.
            if (lHaveSizeVertical)
            {
                string table = CalculateResultSizeVertical(tableShelfDownAdvice,
                    tableShelfDownAssign, tableShelfDown);
                ds = GetResultSizeVertical(table);
            }
            else
            {
                //求每条码尺码数
                string rowTableShelfDownAdvice = Generic.GetTmpTableName();
                string rowTableShelfDownAssign = Generic.GetTmpTableName();
                string rowTableShelfDown = Generic.GetTmpTableName();
                // Each call reads one source table and writes a new table with the same key
                // columns plus S1..Sn.
                AlterColToRow(tableShelfDownAdvice, rowTableShelfDownAdvice);
                AlterColToRow(tableShelfDownAssign, rowTableShelfDownAssign);
                AlterColToRow(tableShelfDown, rowTableShelfDown);

                // Adds the advised, assigned, shelved-down and difference blocks side by side,
                // then GetResult adds names and the SizeClass table.
                string table = CalculateResult(rowTableShelfDownAdvice,
                    rowTableShelfDownAssign, rowTableShelfDown);
                ds = GetResult(table);
            }
            return ds;
        }

        /// <summary>
        /// 将列结构转化为行结构，所有列均相同
        /// </summary>
        private void AlterColToRow(string colTable, string rowTable)
        {
            StringBuilder sbSize = new StringBuilder();
            string strSize;
            // Spreads each row's Quantity into the one S column that vGoodsSize maps to its goods
            // and size. For example, with intSizeCount 3 and a size mapped to FieldName 'S2', a
            // Quantity of 5 becomes S1=0, S2=5, S3=0.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sbSize.AppendFormat(
                    ", CASE WHEN GS.FieldName = 'S{0}' THEN Quantity ELSE 0 END As S{0}", i.ToString());
            }
            strSize = sbSize.ToString();

            // The builder is cleared and reused for the full statement once the CASE list has been
            // kept in strSize.
            sbSize.Length = 0;
            sbSize.AppendLine(
                @" SELECT A.Warehouse_No, A.ShelfDownAdviceID, A.ShelfDownAdviceDate, A.Goods_No, A.ColorID, A.Long, A.StorageAreasNo, A.StorageAreasName, A.ShelfID" + strSize);
            sbSize.AppendLine(
                @" INTO [" + rowTable + "]");
            sbSize.AppendLine(
                @" FROM [" + colTable + "] A");
            // The LEFT JOIN keeps rows whose size has no vGoodsSize entry; for them FieldName is
            // NULL, so every CASE yields 0 and their quantity gives zero in all S columns.
            sbSize.AppendLine(
                @"      LEFT  JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No AND A.[Size] = GS.[Size]");
            da.ExecuteNonQuery(sbSize.ToString());
        }

        /// <summary>
        /// 数据横向展开
        /// </summary>
        private string CalculateResult(string ShelfDownAdviceTable, string ShelfDownAssignTable,
            string ShelfDownTable)
        {
            // Stacks the three size-column tables into one detail table, each source in its own
            // column block, then groups to one row per key with totals. Returns the name of the
            // grouped table.
            StringBuilder sbSql = new StringBuilder();
            StringBuilder sbColSum = new StringBuilder();
            StringBuilder sbColZero = new StringBuilder();
            StringBuilder sbColCount = new StringBuilder();
            StringBuilder sbDiffer = new StringBuilder();
            StringBuilder sbSizeCount = new StringBuilder();
            string tmpDetailTable = Generic.GetTmpTableName();
            string tmpRowTable = Generic.GetTmpTableName();

            // Each fragment uses '#' for a block letter that Replace fills in later. For example,
            // ",ISNULL(S1,0) As #S1" becomes ",ISNULL(S1,0) As AS1", so blocks A, B, C and D get
            // the columns AS1.., BS1.., CS1.. and DS1...
            for (int i = 1; i <= intSizeCount; i++)
            {
                sbSql.AppendFormat(
                    @",ISNULL(S{0},0) As #S{0}",
                    i);
                sbColSum.AppendFormat(
                    @", #S{0}",
                    i);
                sbColZero.AppendFormat(
                    @", CAST(0 AS INT) AS #S{0}",
                    i);
                sbColCount.AppendFormat(
                    @", SUM(ISNULL(#S{0},0)) As #S{0}",
                    i);
                sbSizeCount.AppendFormat(
                    @"+ISNULL(#S{0},0)",
                    i);
                // No placeholder here: the difference per size is always the summed C block minus
                // the summed A block.
                sbDiffer.AppendFormat(
                   @", SUM(ISNULL(CS{0},0)) - SUM(ISNULL(AS{0},0)) As DS{0}",
                   i);
            }
            string strSumCol = sbSql.ToString();
            string strRow = sbColSum.ToString();
            string strZero = sbColZero.ToString();
            string strSum = sbColCount.ToString();
            // The leading "0" keeps the total a valid expression even when intSizeCount is 0.
            string strSizeCount = "0" + sbSizeCount.ToString();
            string strDifferSum = sbDiffer.ToString();


            //数据填充
            sbSql.Length = 0;
            // SELECT INTO creates the detail table from the advice rows, with A holding the
            // advised sizes and B, C and D filled with zeros.
            sbSql.AppendLine(@" SELECT Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            sbSql.AppendLine(@"        " + strSumCol.Replace("#", "A"));
            // The zero columns are cast to INT so the table gets typed columns into which the
            // later INSERTs can put the assigned and shelved-down quantities.
            sbSql.AppendLine(@"        " + strZero.Replace("#", "B"));
            sbSql.AppendLine(@"        " + strZero.Replace("#", "C"));
            sbSql.AppendLine(@"        " + strZero.Replace("#", "D"));
            sbSql.AppendLine(@" INTO [" + tmpDetailTable + "]");
            sbSql.AppendLine(@" FROM [" + ShelfDownAdviceTable + "] A");
            sbSql.AppendLine();
            // The column list must follow the same order as the SELECT below: keys, then the A, B,
            // C and D blocks. Assigned quantities land in B, with zeros elsewhere.
            sbSql.AppendLine(@" INSERT INTO [" + tmpDetailTable + @"]( Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, 
        ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            sbSql.AppendLine(@"        " + strRow.Replace("#", "A"));
            sbSql.AppendLine(@"        " + strRow.Replace("#", "B"));
            sbSql.AppendLine(@"        " + strRow.Replace("#", "C"));
            sbSql.AppendLine(@"        " + strRow.Replace("#", "D") + @")");
            sbSql.AppendLine(@" SELECT Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            sbSql.AppendLine(@"        " + strZero.Replace("#", "A"));
            sbSql.AppendLine(@"        " + strSumCol.Replace("#", "B"));
            sbSql.AppendLine(@"        " + strZero.Replace("#", "C"));
            sbSql.AppendLine(@"        " + strZero.Replace("#", "D"));
            sbSql.AppendLine(@" FROM [" + ShelfDownAssignTable + "] A");
            sbSql.AppendLine();
            // Shelved-down quantities land in block C. D stays zero in the detail table, because
            // the grouping step computes it.
            sbSql.AppendLine(@" INSERT INTO [" + tmpDetailTable + @"]( Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, 
        ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            sbSql.AppendLine(@"        " + strRow.Replace("#", "A"));
            sbSql.AppendLine(@"        " + strRow.Replace("#", "B"));
            sbSql.AppendLine(@"        " + strRow.Replace("#", "C"));
            sbSql.AppendLine(@"        " + strRow.Replace("#", "D") + @")");
            sbSql.AppendLine(@" SELECT Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            sbSql.AppendLine(@"        " + strZero.Replace("#", "A"));
            sbSql.AppendLine(@"        " + strZero.Replace("#", "B"));
            sbSql.AppendLine(@"        " + strSumCol.Replace("#", "C"));
            sbSql.AppendLine(@"        " + strZero.Replace("#", "D"));
            sbSql.AppendLine(@" FROM [" + ShelfDownTable + "] A");
            // The SELECT INTO and both INSERTs run as one batch, in order, so the table exists
            // before rows are inserted.
            da.ExecuteNonQuery(sbSql.ToString());

            //数据横向展平
            sbSql.Length = 0;
            sbSql.AppendLine(@" SELECT Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, ColorID, Long, StorageAreasNo, StorageAreasName, ShelfID");
            // Per-size sums for A, B and C. The Quantity totals start as typed zeros and are
            // filled by the UPDATE below.
            sbSql.AppendLine(@"        " + strSum.Replace("#", "A") + @", CAST(0 AS INT) AS AQuantity");
            sbSql.AppendLine(@"        " + strSum.Replace("#", "B") + @", CAST(0 AS INT) AS BQuantity");
            sbSql.AppendLine(@"        " + strSum.Replace("#", "C") + @", CAST(0 AS INT) AS CQuantity");
            sbSql.AppendLine(@"        " + strDifferSum + @", CAST(0 AS INT) AS DQuantity");
            sbSql.AppendLine(@" INTO [" + tmpRowTable + "]");
            sbSql.AppendLine(@" FROM [" + tmpDetailTable + @"] A");
            // Grouping on all key columns merges the advised, assigned and shelved-down rows of
            // the same shelf and goods into one row.
            sbSql.AppendLine(@" GROUP BY Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, StorageAreasNo, StorageAreasName, ShelfID, Goods_No, ColorID, Long");
            sbSql.AppendLine();
            // Each total adds that block's size columns. For example, with two sizes, advised S1=3
            // and S2=2 and shelved-down S1=3 and S2=1 give AQuantity 5, CQuantity 4, DS1 0, DS2 -1
            // and DQuantity -1.
            sbSql.AppendLine(@" UPDATE [" + tmpRowTable + @"] ");
            sbSql.AppendLine(@" SET AQuantity = " + strSizeCount.Replace("#", "A"));
            sbSql.AppendLine(@"   , BQuantity = " + strSizeCount.Replace("#", "B"));
            sbSql.AppendLine(@"   , CQuantity = " + strSizeCount.Replace("#", "C"));
            sbSql.AppendLine(@"   , DQuantity = " + strSizeCount.Replace("#", "D"));
            da.ExecuteNonQuery(sbSql.ToString());

            return tmpRowTable;
        }

        /// <summary>
        /// Per-size counterpart of CalculateResult. It keeps [Size] as a key and carries single
        /// quantity columns instead of S1..Sn, so no vGoodsSize lookup is needed. Returns the name
        /// of the grouped table.
        /// </summary>
        private string CalculateResultSizeVertical(string ShelfDownAdviceTable, string ShelfDownAssignTable,
            string ShelfDownTable)
        {
            StringBuilder sbSql = new StringBuilder();
            StringBuilder sbColSum = new StringBuilder();
            StringBuilder sbColZero = new StringBuilder();
            StringBuilder sbColCount = new StringBuilder();
            StringBuilder sbDiffer = new StringBuilder();
            StringBuilder sbSizeCount = new StringBuilder();
            string tmpDetailTable = Generic.GetTmpTableName();
            string tmpRowTable = Generic.GetTmpTableName();

            for (int i = 1; i <= intSizeCount; i++)
            {
                sbSql.AppendFormat(
                    @",ISNULL(S{0},0) As #S{0}",
                    i);
                sbColSum.AppendFormat(
                    @", S{0}",
                    i);
                sbColZero.AppendFormat(
                    @", CAST(0 AS INT) AS #S{0}",
                    i);
                sbColCount.AppendFormat(
                    @", SUM(ISNULL(#S{0},0)) As #S{0}",
                    i);
                sbSizeCount.AppendFormat(
                    @"+ISNULL(#S{0},0)",
                    i);
                sbDiffer.AppendFormat(
                   @", SUM(ISNULL(CS{0},0)) - SUM(ISNULL(AS{0},0)) As DS{0}",
                   i);
            }
            string strSumCol = sbSql.ToString();
            string strRow = sbColSum.ToString();
            string strZero = sbColZero.ToString();
            string strSum = sbColCount.ToString();
            string strSizeCount = "0" + sbSizeCount.ToString();
            string strDifferSum = sbDiffer.ToString();


            //数据填充
            sbSql.Length = 0;
            // Each source fills its own quantity column with zeros in the other three, so a plain
            // SUM per group separates them again.
            sbSql.AppendLine(@" SELECT Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID");
            sbSql.AppendLine(@"        , Quantity As AQuantity");
            sbSql.AppendLine(@"        , CAST(0 AS INT) As BQuantity");
            sbSql.AppendLine(@"        , CAST(0 AS INT) As CQuantity");
            sbSql.AppendLine(@"        , CAST(0 AS INT) As DQuantity");
            sbSql.AppendLine(@" INTO [" + tmpDetailTable + "]");
            sbSql.AppendLine(@" FROM [" + ShelfDownAdviceTable + "] A");
            sbSql.AppendLine();
            sbSql.AppendLine(@" INSERT INTO [" + tmpDetailTable + @"]( Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, 
        ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID, AQuantity, BQuantity, CQuantity, DQuantity)");
            sbSql.AppendLine(@" SELECT Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID");
            sbSql.AppendLine(@"        , CAST(0 AS INT) As AQuantity");
            sbSql.AppendLine(@"        , Quantity As BQuantity");
            sbSql.AppendLine(@"        , CAST(0 AS INT) As CQuantity");
            sbSql.AppendLine(@"        , CAST(0 AS INT) As DQuantity");
            sbSql.AppendLine(@" FROM [" + ShelfDownAssignTable + "] A");
            sbSql.AppendLine();
            sbSql.AppendLine(@" INSERT INTO [" + tmpDetailTable + @"]( Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, 
        ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID, AQuantity, BQuantity, CQuantity, DQuantity)");
            sbSql.AppendLine(@" SELECT Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID");
            sbSql.AppendLine(@"        , CAST(0 AS INT) As AQuantity");
            sbSql.AppendLine(@"        , CAST(0 AS INT) As BQuantity");
            sbSql.AppendLine(@"        , Quantity As CQuantity");
            sbSql.AppendLine(@"        , CAST(0 AS INT) As DQuantity");
            sbSql.AppendLine(@" FROM [" + ShelfDownTable + "] A");
            da.ExecuteNonQuery(sbSql.ToString());

            //数据横向展平
            sbSql.Length = 0;
            sbSql.AppendLine(@" SELECT Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, Goods_No, ColorID, Long, [Size], StorageAreasNo, StorageAreasName, ShelfID");
            sbSql.AppendLine(@"      , SUM(AQuantity) As AQuantity");
            sbSql.AppendLine(@"      , SUM(BQuantity) As BQuantity");
            sbSql.AppendLine(@"      , SUM(CQuantity) As CQuantity");
            // For example, 6 advised and 4 shelved down give a DQuantity of -2, the same sign rule
            // as the size-column layout.
            sbSql.AppendLine(@"      , SUM(CQuantity) - SUM(AQuantity) As DQuantity");
            sbSql.AppendLine(@" INTO [" + tmpRowTable + "]");
            sbSql.AppendLine(@" FROM [" + tmpDetailTable + @"] A");
            // Size is part of the grouping, so the result has one row per size rather than one per
            // color.
            sbSql.AppendLine(@" GROUP BY Warehouse_No, ShelfDownAdviceID, ShelfDownAdviceDate, StorageAreasNo, StorageAreasName, ShelfID, Goods_No, ColorID, Long, [Size]");
            da.ExecuteNonQuery(sbSql.ToString());

            return tmpRowTable;
        }

        /// <summary>
        /// Builds the final size-column report in a new table, reads it back through
        /// Generic.BuildPageDataTable, and appends a "SizeClass" table for the goods that appear.
        /// </summary>
        private DataSet GetResult(string resultTable)
        {
            DataSet ds = null;
            StringBuilder sbSql = new StringBuilder();
            string strOutItem = outItemHelper.OutItem.Trim();
            if (!string.IsNullOrEmpty(strOutItem))
            {
                // A non-empty output item list gets a leading comma, so it can follow the shelf
                // name column directly.
                if (!strOutItem.StartsWith(","))
                {
                    strOutItem = "," + strOutItem;
                }
            }

            sbSql.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                // For example, for i = 1 the template ", #1S1 As #2$S1" later becomes ", AS1 As
                // 下架建议数$S1": the block's size column renamed to the block label and size column
                // name joined by '$'.
                sbSql.AppendFormat(@", #1S{0} As #2$S{0}", i.ToString());
            }
            string strCols = sbSql.ToString();

            //数据库视图创建
            string tableName = Generic.GetTmpTableName();
            sbSql.Length = 0;
            sbSql.AppendLine(@" SELECT A.Warehouse_No As 仓库编号, Warehouse.Warehouse_Na As 仓库名称, A.ShelfDownAdviceID As 下架建议单号, ");
            // Size_Class is carried as __SizeClass__ so each row can be matched with the SizeClass
            // table added below.
            sbSql.AppendLine(@"        A.ShelfDownAdviceDate As 建议日期, A.Goods_No As 货号, Goods.Goods_Name As 品名, Goods.Size_Class As __SizeClass__ , ");
            sbSql.AppendLine(@"        A.ColorID As 颜色编号, GC.Color As 颜色说明, A.Long As 内长, A.StorageAreasNo As 库位编号, ");
            sbSql.AppendLine(@"        A.StorageAreasName As 库位说明, A.ShelfID As 货架内部编号, WSH.ShelfNo As 货架编号, WSH.ShelfName As 货架名称" + strOutItem);
            // "#1" is replaced before "#2". Neither marker contains the other, so the block letter
            // and the label never touch each other's positions.
            sbSql.AppendLine(@"        " + strCols.Replace("#1", "A").Replace("#2", "下架建议数") + ", AQuantity As 下架建议数$合计");
            sbSql.AppendLine(@"        " + strCols.Replace("#1", "B").Replace("#2", "PDA分配数") + ", BQuantity As PDA分配数$合计");
            sbSql.AppendLine(@"        " + strCols.Replace("#1", "C").Replace("#2", "下架数") + ", CQuantity As 下架数$合计");
            sbSql.AppendLine(@"        " + strCols.Replace("#1", "D").Replace("#2", "下架差异数") + ", DQuantity As 下架差异数$合计");
            sbSql.AppendLine(@" INTO " + tableName);
            sbSql.AppendLine(@" FROM [" + resultTable + "] A");
            // The INNER JOINs drop rows whose warehouse or goods number has no master record; the
            // LEFT JOINs keep rows with no color or shelf match and leave those names NULL.
            sbSql.AppendLine(@"      INNER JOIN Warehouse ON A.Warehouse_No = Warehouse.Warehouse_No");
            sbSql.AppendLine(@"      INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
            sbSql.AppendLine(@"      LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
            sbSql.AppendLine(@"      LEFT  JOIN WMS_Shelf WSH ON A.ShelfID = WSH.ShelfID");
            da.ExecuteNonQuery(sbSql.ToString());
            ds = Generic.BuildPageDataTable(da, tableName);

            //商品尺码表
            string tableGoods = Generic.GetTmpTableName();
            // Distinct goods numbers go into a table with an ID column, which is the input
            // Generic.GetSizeTable receives.
            string strSql = string.Format(@"SELECT DISTINCT Goods_No As ID INTO [{0}] FROM [{1}]",
                    tableGoods, resultTable);
            da.ExecuteNonQuery(strSql);
            DataTable sizeInfomation = Generic.GetSizeTable(da, tableGoods);
            // A DataTable can belong to only one DataSet, so it is detached from the helper's
            // DataSet before it is renamed and added to the result.
            if (sizeInfomation.DataSet != null)
                sizeInfomation.DataSet.Tables.Remove(sizeInfomation);
            sizeInfomation.TableName = "SizeClass";
            ds.Tables.Add(sizeInfomation);
            return ds;
        }

        /// <summary>
        /// Runs the per-size final select straight into a DataSet. No work table and no SizeClass
        /// table are produced, because each row already names its size.
        /// </summary>
        private DataSet GetResultSizeVertical(string resultTable)
        {
            DataSet ds = null;
            StringBuilder sbSql = new StringBuilder();
            string strOutItem = outItemHelper.OutItem.Trim();
            if (!string.IsNullOrEmpty(strOutItem))
            {
                if (!strOutItem.StartsWith(","))
                {
                    strOutItem = "," + strOutItem;
                }
            }

            //数据库视图创建
            sbSql.Length = 0;
            sbSql.AppendLine(@" SELECT A.Warehouse_No As 仓库编号, Warehouse.Warehouse_Na As 仓库名称, A.ShelfDownAdviceID As 下架建议单号, ");
            sbSql.AppendLine(@"        A.ShelfDownAdviceDate As 建议日期, A.Goods_No As 货号, Goods.Goods_Name As 品名, ");
            sbSql.AppendLine(@"        A.ColorID As 颜色编号, GC.Color As 颜色说明, A.Long As 内长, A.[Size] As 尺码, A.StorageAreasNo As 库位编号, ");
            // The trailing comma is appended after the output items, because the quantity columns
            // follow on the next lines.
            sbSql.AppendLine(@"        A.StorageAreasName As 库位说明, A.ShelfID As 货架内部编号, WSH.ShelfNo As 货架编号, WSH.ShelfName As 货架名称" + strOutItem + @",");
            sbSql.AppendLine(@"        AQuantity As 下架建议数$数量,");
            sbSql.AppendLine(@"        BQuantity As PDA分配数$数量,");
            sbSql.AppendLine(@"        CQuantity As 下架数$数量,");
            sbSql.AppendLine(@"        DQuantity As 下架差异数$数量");
            sbSql.AppendLine(@" FROM [" + resultTable + "] A");
            sbSql.AppendLine(@"      INNER JOIN Warehouse ON A.Warehouse_No = Warehouse.Warehouse_No");
            sbSql.AppendLine(@"      INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
            sbSql.AppendLine(@"      LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
            sbSql.AppendLine(@"      LEFT  JOIN WMS_Shelf WSH ON A.ShelfID = WSH.ShelfID");
            ds = da.ExecuteQueryDataSet(sbSql.ToString());
            // The first and only table of the query result is named "ReportData".
            ds.Tables[0].TableName = "ReportData";

            return ds;
        }

        /// <summary>
        /// 数据计算
        /// </summary>
        private string CalculateShelfDownAdvice()
        {
            // Reads advised quantities: advice header, its list rows, the shelf, and the storage
            // area through that shelf. Writes one row per list line into a new table and returns
            // its name.
            StringBuilder sbSql = new StringBuilder();
            string tableName = Generic.GetTmpTableName();
            sbSql.Length = 0;
            sbSql.AppendLine(@" SELECT A.Warehouse_No, A.ShelfDownAdviceID, A.ShelfDownAdviceDate, B.Goods_No, ");
            sbSql.AppendLine(@"        B.ColorID, B.Long, B.Size, WGA.StorageAreasNo, WGA.StorageAreasName,");
            sbSql.AppendLine(@"        B.ShelfID, B.Quantity");
            sbSql.AppendLine(@" INTO " + tableName);
            sbSql.AppendLine(@" FROM WMS_ShelfDownAdvice A ");
            sbSql.AppendLine(@"      INNER JOIN WMS_ShelfDownAdviceList B ON A.ShelfDownAdviceID = B.ShelfDownAdviceID");
            sbSql.AppendLine(@"      INNER JOIN WMS_Shelf WSH ON B.ShelfID = WSH.ShelfID");
            sbSql.AppendLine(@"      INNER JOIN WMS_GoodsStorageAreas WGA ON WSH.GoodsStorageAreasID = WGA.GoodsStorageAreasID");
            // "WHERE 1 = 1" lets every optional condition below begin with AND, whichever of them
            // are added.
            sbSql.AppendLine(@" WHERE 1 = 1");
            
            // The same status, bill, Manual_ID, warehouse, goods and date filters are repeated in
            // all three source queries, so the three tables cover the same set of advice bills.
            if (status == 1)
                sbSql.AppendLine(@" AND ISNULL(A.Flag,0) = 1");
            if (status == 2)
                sbSql.AppendLine(@" AND ISNULL(A.Flag,0) = 0");
            if (!string.IsNullOrEmpty(billID))
                sbSql.AppendLine(@" AND A.ShelfDownAdviceID LIKE '%" + billID.Replace("'", "''") + "%'");
            if (!string.IsNullOrEmpty(manual_ID))
                sbSql.AppendLine(@" AND A.Manual_ID LIKE '%" + manual_ID.Replace("'", "''") + "%'");

            if (!string.IsNullOrEmpty(warehouseTable))
                sbSql.AppendLine(@" AND EXISTS( SELECT 1 FROM [" + warehouseTable + "] WHERE ID = A.Warehouse_No )");
            if (!string.IsNullOrEmpty(goodsTable))
                sbSql.AppendLine(@" AND EXISTS( SELECT 1 FROM [" + goodsTable + "] WHERE ID = B.Goods_No )");

            // Each bound is used only when it is neither sentinel. The condition and its parameter
            // are added under the same test, so the SQL and the parameter list stay in step.
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue)
                sbSql.AppendLine(@" AND A.ShelfDownAdviceDate >= @BeginDate");
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue)
                sbSql.AppendLine(@" AND A.ShelfDownAdviceDate < @EndDate");
            List<IDataParameter> ParaCollection = new List<IDataParameter>();
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue)
            {
                IDataParameter Para = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
                Para.Value = BeginDate.Date;
                ParaCollection.Add(Para);
            }
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue)
            {
                IDataParameter Para = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
                // The end bound becomes midnight of the next day and is compared with "<". An
                // EndDate of any time on a day therefore keeps every record of that whole day.
                Para.Value = EndDate.AddDays(1).Date;
                ParaCollection.Add(Para);
            }
            
            DataAccess.CommandStruct Command = new DataAccess.CommandStruct();
            Command.CommandText = sbSql.ToString();
            Command.CommandType = CommandType.Text;
            Command.Parameters = ParaCollection.ToArray();
            da.ExecuteNonQuery(Command);

            return tableName;
        }
        /// <summary>
        /// Reads assigned quantities: assignments and their list rows linked to each advice header
        /// T. Warehouse, advice date and every filter come from T, so they match the advice query
        /// exactly.
        /// </summary>
        private string CalculateShelfDownAssign()
        {
            StringBuilder sbSql = new StringBuilder();
            string tableName = Generic.GetTmpTableName();
            sbSql.Length = 0;
            sbSql.AppendLine(@" SELECT T.Warehouse_No, A.ShelfDownAdviceID, T.ShelfDownAdviceDate, B.Goods_No, ");
            sbSql.AppendLine(@"        B.ColorID, B.Long, Size, WGA.StorageAreasNo, WGA.StorageAreasName, ");
            sbSql.AppendLine(@"        B.ShelfID, B.Quantity");
            sbSql.AppendLine(@" INTO " + tableName);
            sbSql.AppendLine(@" FROM WMS_ShelfDownAdvice T");
            sbSql.AppendLine(@"      INNER JOIN WMS_ShelfDownAssign A ON T.ShelfDownAdviceID = A.ShelfDownAdviceID");
            sbSql.AppendLine(@"      INNER JOIN WMS_ShelfDownAssignList B ON A.ShelfDownAssignID = B.ShelfDownAssignID");
            sbSql.AppendLine(@"      INNER JOIN WMS_Shelf WSH ON B.ShelfID = WSH.ShelfID");
            sbSql.AppendLine(@"      INNER JOIN WMS_GoodsStorageAreas WGA ON WSH.GoodsStorageAreasID = WGA.GoodsStorageAreasID");
            sbSql.AppendLine(@" WHERE 1 = 1");
            
            if (status == 1)
                sbSql.AppendLine(@" AND ISNULL(T.Flag,0) = 1");
            if (status == 2)
                sbSql.AppendLine(@" AND ISNULL(T.Flag,0) = 0");
            if (!string.IsNullOrEmpty(billID))
                sbSql.AppendLine(@" AND T.ShelfDownAdviceID LIKE '%" + billID.Replace("'", "''") + "%'");
            if (!string.IsNullOrEmpty(manual_ID))
                sbSql.AppendLine(@" AND T.Manual_ID LIKE '%" + manual_ID.Replace("'", "''") + "%'");

            if (!string.IsNullOrEmpty(warehouseTable))
                sbSql.AppendLine(@" AND EXISTS( SELECT 1 FROM [" + warehouseTable + "] WHERE ID = T.Warehouse_No )");
            if (!string.IsNullOrEmpty(goodsTable))
                sbSql.AppendLine(@" AND EXISTS( SELECT 1 FROM [" + goodsTable + "] WHERE ID = B.Goods_No )");
            
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue)
                sbSql.AppendLine(@" AND T.ShelfDownAdviceDate >= @BeginDate");
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue)
                sbSql.AppendLine(@" AND T.ShelfDownAdviceDate < @EndDate");
            List<IDataParameter> ParaCollection = new List<IDataParameter>();
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue)
            {
                IDataParameter Para = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
                Para.Value = BeginDate.Date;
                ParaCollection.Add(Para);
            }
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue)
            {
                IDataParameter Para = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
                Para.Value = EndDate.AddDays(1).Date;
                ParaCollection.Add(Para);
            }

            DataAccess.CommandStruct Command = new DataAccess.CommandStruct();
            Command.CommandText = sbSql.ToString();
            Command.CommandType = CommandType.Text;
            Command.Parameters = ParaCollection.ToArray();
            da.ExecuteNonQuery(Command);

            return tableName;
        }
        /// <summary>
        /// Reads shelved-down quantities. The detail rows keep their quantities in size columns,
        /// and this query turns them into one row per size so the output has the same shape as the
        /// other two tables.
        /// </summary>
        private string CalculateShelfDown()
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.Length = 0;
            sbSql.Append("CASE ");
            // For example, with intSizeCount 2 the CASE reads "WHEN FieldName = 'S1' THEN
            // ISNULL(S1,0) WHEN FieldName = 'S2' THEN ISNULL(S2,0) END". A FieldName beyond
            // intSizeCount falls through to NULL.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sbSql.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN ISNULL(S{0},0) ", i.ToString());
            }
            sbSql.Append("END");
            string strCaseSize = sbSql.ToString();

            string tableName = Generic.GetTmpTableName();
            sbSql.Length = 0;
            sbSql.AppendLine(@" SELECT T.Warehouse_No, A.ShelfDownAdviceID, T.ShelfDownAdviceDate, B.Goods_No, ");
            sbSql.AppendLine(@"        C.ColorID, C.Long, GS.Size, WGA.StorageAreasNo, WGA.StorageAreasName, ");
            // ShelfID comes from the shelf-down header A, which is also the row the WMS_Shelf join
            // follows.
            sbSql.AppendLine(@"        A.ShelfID, " + strCaseSize + @" AS Quantity");
            sbSql.AppendLine(@" INTO " + tableName);
            sbSql.AppendLine(@" FROM WMS_ShelfDownAdvice T");
            sbSql.AppendLine(@"      INNER JOIN WMS_ShelfDown A ON T.ShelfDownAdviceID = A.ShelfDownAdviceID");
            sbSql.AppendLine(@"      INNER JOIN WMS_ShelfDownGoods B ON A.ShelfDownID = B.ShelfDownID");
            sbSql.AppendLine(@"      INNER JOIN WMS_ShelfDownDetail C ON B.ShelfDownGoodsID = C.ShelfDownGoodsID");
            sbSql.AppendLine(@"      INNER JOIN WMS_Shelf WSH ON A.ShelfID = WSH.ShelfID");
            sbSql.AppendLine(@"      INNER JOIN WMS_GoodsStorageAreas WGA ON WSH.GoodsStorageAreasID = WGA.GoodsStorageAreasID");
            // Joined on goods only, so each detail row repeats once for each vGoodsSize entry of
            // its goods, each repetition carrying that size and its own quantity. A goods number
            // with no entry yields one row with NULL Size and NULL Quantity.
            sbSql.AppendLine(@"      LEFT  JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_No");
            sbSql.AppendLine(@" WHERE 1 = 1");
            
            if (status == 1)
                sbSql.AppendLine(@" AND ISNULL(T.Flag,0) = 1");
            if (status == 2)
                sbSql.AppendLine(@" AND ISNULL(T.Flag,0) = 0");
            if (!string.IsNullOrEmpty(billID))
                sbSql.AppendLine(@" AND T.ShelfDownAdviceID LIKE '%" + billID.Replace("'", "''") + "%'");
            if (!string.IsNullOrEmpty(manual_ID))
                sbSql.AppendLine(@" AND T.Manual_ID LIKE '%" + manual_ID.Replace("'", "''") + "%'");

            if (!string.IsNullOrEmpty(warehouseTable))
                sbSql.AppendLine(@" AND EXISTS( SELECT 1 FROM [" + warehouseTable + "] WHERE ID = T.Warehouse_No )");
            if (!string.IsNullOrEmpty(goodsTable))
                sbSql.AppendLine(@" AND EXISTS( SELECT 1 FROM [" + goodsTable + "] WHERE ID = B.Goods_No )");
            
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue)
                sbSql.AppendLine(@" AND T.ShelfDownAdviceDate >= @BeginDate");
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue)
                sbSql.AppendLine(@" AND T.ShelfDownAdviceDate < @EndDate");
            List<IDataParameter> ParaCollection = new List<IDataParameter>();
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue)
            {
                IDataParameter Para = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
                Para.Value = BeginDate.Date;
                ParaCollection.Add(Para);
            }
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue)
            {
                IDataParameter Para = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
                Para.Value = EndDate.AddDays(1).Date;
                ParaCollection.Add(Para);
            }

            DataAccess.CommandStruct Command = new DataAccess.CommandStruct();
            Command.CommandText = sbSql.ToString();
            Command.CommandType = CommandType.Text;
            Command.Parameters = ParaCollection.ToArray();
            // The returned table name is the third input that Calculate passes on to either
            // layout.
            da.ExecuteNonQuery(Command);

            return tableName;
        }
    }
}
