/*
 * Builds a report that follows Arrival lines through their NotifyBillDetail, Pureceipt, Sorting
 * and Delivery rows, with all the work done in SQL over a single DataAccess connection. Calculate
 * first turns DsCondition into filter tables and settings. Each Calculate* stage method then
 * writes a temporary table limited to the arrival IDs that CalculateArrival selected. The stage
 * tables are merged by CalculateResult or, after a row-to-column pass, by
 * CalculateResultSizeVertical, and GetResult or GetResultSizeVertical adds names, captions and a
 * SizeClass table. GetSecondDetail is a separate entry point that lists one bill type's lines for
 * one arrival ID. DsCondition and UserNo must be set before Calculate, and each public call closes
 * and drops its connection when it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dorvitec.DB;
using System.Data;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Holds the filter settings and the connection that the stage methods share. Every temporary
    /// table named by GetTmpTableName is created and read through the single da field, so the stage
    /// methods only work inside one Calculate or GetSecondDetail call.
    /// </summary>
    public class RptPreAssignGoodsTrack
    {
        /// <summary>
        /// Number of size columns, S1..Sn, that every size loop expands. It is set from
        /// Commons.GetSizeCount in InitDataAccess, so it is only valid after that call. With a
        /// value of 3, each loop emits terms for S1, S2 and S3.
        /// </summary>
        private int intSizeCount;
        /// <summary>
        /// Read from the OtherFilter row whose ID is 'Status'. CalculateArrival adds a condition
        /// for 1, 2 or 3 and none for any other value.
        /// </summary>
        private int status; //0-全部 1-待预分 2-待收获 3-已收货
        /// <summary>
        /// Name of the supplier filter table, which has an ID column, built in InitData. When it is
        /// empty, CalculateArrival adds no supplier condition.
        /// </summary>
        private string supplyTable;
        /// <summary>
        /// Name of the customer filter table. Besides filtering stage queries, CalculateResult
        /// cross-joins it so that lines without a customer of their own are spread over customers.
        /// </summary>
        private string customerTable;
        /// <summary>
        /// Name of the goods filter table, matched against Goods_No in every stage query when it is
        /// not empty.
        /// </summary>
        private string goodsTable;
        /// <summary>
        /// Substring matched against ArrivalID with LIKE '%...%'. An empty value means no bill
        /// filter.
        /// </summary>
        private string billID;
        /// <summary>
        /// Lower bound on Esti_Date. DateTime.MinValue and DateTime.MaxValue both mean no bound.
        /// </summary>
        private DateTime BeginDate;
        /// <summary>
        /// Upper bound on Esti_Date that takes in the whole day, because CalculateArrival compares
        /// against midnight of the next day. The same two sentinel values mean no bound.
        /// </summary>
        private DateTime EndDate;
        /// <summary>
        /// True when OtherFilter's SizeVertical is 1. Calculate then yields one row per size
        /// instead of one S column per size.
        /// </summary>
        private bool lHaveSizeVertical = false;
        /// <summary>
        /// Supplies the extra output-column fragment (OutItem) and, for the vertical layout, the
        /// extra ORDER BY terms (ShortOrderItem).
        /// </summary>
        private OutItemHelper outItemHelper;
        /// <summary>
        /// Created by InitDataAccess, then closed and set to null at the end of each public call,
        /// so the next call opens a fresh connection.
        /// </summary>
        private DataAccess da;
        private DataSet _DsCondition;
        /// <summary>
        /// Condition set. InitData reads the optional SupplyFilter, CustomerFilter and GoodsFilter
        /// tables, plus the OtherFilter and OutItem tables, from it.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        private string _UserNo;
        /// <summary>
        /// User number passed to each filter builder, so the filter tables reflect that user's
        /// rights.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// Loads everything the stages read from fields. It opens the connection, builds the three
        /// filter tables, reads status, bill ID, dates and layout from OtherFilter, and builds the
        /// output-column helper from OutItem. Each field is reset to its default first, so a reused
        /// instance does not keep settings from the previous call.
        /// </summary>
        private void InitData()
        {
            // The filter builders and the index statements below need an open connection.
            InitDataAccess();

            supplyTable = string.Empty;
            // Without a condition set, the filter names stay empty and each Calculate* stage query
            // skips its filter after testing for an empty name.
            if (_DsCondition != null)
            {
                if (_DsCondition.Tables.Contains("SupplyFilter"))
                {
                    // Builds the supplier filter from the caller's rows and the user's rights. The
                    // returned name is a table with an ID column.
                    supplyTable = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
                }
                else
                {
                    // With no SupplyFilter table, the filter comes from the user's rights alone.
                    supplyTable = Generic.GetSupplyFilterByRight(da, null, _UserNo);
                }
                // Indexes the ID column, which the stage queries probe with EXISTS ... WHERE ID =
                // ....
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", supplyTable));
            }
            //各种过滤表
            customerTable = string.Empty;
            if (_DsCondition != null)
            {
                if (_DsCondition.Tables.Contains("CustomerFilter"))
                {
                    // Same pattern as the supplier filter, for customers. This table is also
                    // cross-joined during the result merge.
                    customerTable = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
                }
                else
                {
                    customerTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
                }
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", customerTable));
            }

            goodsTable = string.Empty;
            if (_DsCondition != null)
            {
                if (_DsCondition.Tables.Contains("GoodsFilter"))
                {
                    // Same pattern again, for goods.
                    goodsTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
                }
                else
                {
                    goodsTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
                }
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsTable));
            }

            // Defaults used when OtherFilter has no matching row: status 0 (no status condition),
            // the two date sentinels (no range), no bill filter, and the wide layout.
            status = 0;
            BeginDate = DateTime.MinValue;
            EndDate = DateTime.MaxValue;
            billID = string.Empty;
            lHaveSizeVertical = false;
            if (_DsCondition != null)
            {
                // OtherFilter holds ID/Data pairs. For each key only the first matching row is
                // used, and a missing key keeps its default. Convert.ToInt32 and
                // Convert.ToDateTime throw when Data cannot be converted.
                DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillID'");
                if (drs != null && drs.Length > 0) billID = Convert.ToString(drs[0]["Data"]);

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Status'");
                if (drs != null && drs.Length > 0) status = Convert.ToInt32(drs[0]["Data"]);

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BeginDate'");
                // The dates keep their time of day here. CalculateArrival drops it when it builds
                // the parameters.
                if (drs != null && drs.Length > 0) BeginDate = Convert.ToDateTime(drs[0]["Data"]);

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'EndDate'");
                if (drs != null && drs.Length > 0) EndDate = Convert.ToDateTime(drs[0]["Data"]);

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'SizeVertical'");
                // Only the exact value 1 selects the vertical layout. Any other number keeps the
                // wide one.
                if (drs != null && drs.Length > 0) lHaveSizeVertical = (Convert.ToInt32(drs[0]["Data"]) == 1);
            }

            // AcceptChanges commits pending edits before GetOutItem reads the table: rows marked
            // deleted are removed and the rest become Unchanged.
            _DsCondition.Tables["OutItem"].AcceptChanges();
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        /// <summary>
        /// Creates and opens a connection only when none is held, so a repeated call does not open
        /// a second one. The size count is refreshed on every call. GetSecondDetail calls this
        /// directly, which is why it runs without DsCondition.
        /// </summary>
        private void InitDataAccess()
        {
            if (da == null)
            {
                da = new DataAccess();
                // The connection stays open from here until the finally block of the public
                // method, so every statement of one call runs on this same connection.
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
            // Must run before any SQL is built, because every size loop reads intSizeCount.
            intSizeCount = Commons.GetSizeCount();
        }
        /// <summary>
        /// Runs the report. The stage tables are built in dependency order, each from the table
        /// CalculateArrival returns, then merged and formatted into a DataSet holding the paged
        /// result plus a SizeClass table. lHaveSizeVertical chooses which merge and format pair is
        /// used. The connection is closed in finally even when a statement throws.
        /// </summary>
        public DataSet Calculate()
        {
            DataSet resultSet = null;
            try
            {
            InitData();
            StringBuilder sb = new StringBuilder();
            //预分完成通知单据ID
            string PreAssignGoodsOKTable = CalculatePreAssignGoodsOK();
            //厂家通知明细
            string NotifyBillDetailTable = CalculateArrival(PreAssignGoodsOKTable);
            //预分货
            string PreAssignTable = CalculateNotifyBillDetail(NotifyBillDetailTable);
            //厂家来货明细
            string PureceiptTable = CalculatePureceipt(NotifyBillDetailTable);
            //分货
            string SortingTable = CalculateSorting(NotifyBillDetailTable);
            //配货
            string DeliveryTable = CalculateDelivery(NotifyBillDetailTable);
            // Vertical layout: each stage table is reshaped by AlterRowToCol first, so the merge
            // can read a [Size] and a Quantity on each row instead of S1..Sn.
            if (lHaveSizeVertical)//尺码竖排
            {
                // Five fresh names, one per stage, for the reshaped copies. They are passed on in
                // the same arrival, pre-assign, Pureceipt, Sorting, Delivery order.
                string table1 = Generic.GetTmpTableName();
                string table2 = Generic.GetTmpTableName();
                string table3 = Generic.GetTmpTableName();
                string table4 = Generic.GetTmpTableName();
                string table5 = Generic.GetTmpTableName();

                //转换成列
                AlterRowToCol(NotifyBillDetailTable, table1);
                AlterRowToCol(PreAssignTable, table2);
                AlterRowToCol(PureceiptTable, table3);
                AlterRowToCol(SortingTable, table4);
                AlterRowToCol(DeliveryTable, table5);

                // The argument order becomes quantity columns A to E in the merged table.
                string TmpResultTable = CalculateResultSizeVertical(table1, table2, table3, table4, table5);

                resultSet = GetResultSizeVertical(TmpResultTable);
            }
            else
            {
                //统计结果
                string TmpResultTable = CalculateResult(NotifyBillDetailTable, PreAssignTable, PureceiptTable, SortingTable, DeliveryTable);

                // GetResult turns the merged A to E size columns into captioned columns.
                resultSet = GetResult(TmpResultTable);
            }
            }
            finally
            {
                // Closing and clearing da here means each Calculate call starts with a new
                // connection from InitDataAccess.
                da.Close();
                da = null;
            }

            return resultSet;
        }
        /// <summary>
        /// Formats the wide merge table. It joins supplier, customer and goods names, renames each
        /// stage's size columns to aliases of the form caption$S1, and adds each stage's total
        /// column. It then builds the paged DataSet and appends a SizeClass table for the goods
        /// that occur.
        /// </summary>
        private DataSet GetResult(string resultTable)
        {
            DataSet resultSet = null;
            StringBuilder sb = new StringBuilder();
            string outItem = outItemHelper.OutItem.Trim();
            if (!string.IsNullOrEmpty(outItem))
            {
                // OutItem is spliced in after the 内长 column, so it must start with a comma. A
                // comma is added when missing, and nothing is added when OutItem is empty.
                if (!outItem.StartsWith(","))
                {
                    outItem = "," + outItem;
                }
            }
            sb.Length = 0;
            // With intSizeCount 2 this yields ', #1S1 As #2$S1, #1S2 As #2$S2'. #1 is later
            // replaced by the stage letter and #2 by the caption, for example 'AS1 As 厂家到货通知$S1'.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", #1S{0} As #2$S{0}", i.ToString());
            }
            string CalSize = sb.ToString();

            string resultTable1 = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.ArrivalID As 通知单号, A.Supply_No As 供应商编号, Supply.Supply_Abv As 供应商简称, ");
            sb.AppendLine("        A.Customer_ID As 店铺编号, Customer.Abbrev As 店铺简称, A.Goods_No As 货号, Goods.Goods_Name As 货品名称, ");
            sb.AppendLine("        A.ColorID As 颜色, GC.Color As 颜色说明, A.Long As 内长 " + outItem);
            // Letters follow CalculateResult's argument order: A from the arrival table, B from
            // the pre-assign table, C from the Pureceipt table, D from Sorting and E from
            // Delivery. Each letter's sizes are followed by its total.
            sb.AppendLine("        " + CalSize.Replace("#1", "A").Replace("#2", "厂家到货通知") + ", AQuantity As 厂家到货通知$合计");
            sb.AppendLine("        " + CalSize.Replace("#1", "B").Replace("#2", "预分货") + ", BQuantity As 预分货$合计");
            sb.AppendLine("        " + CalSize.Replace("#1", "C").Replace("#2", "厂家来货") + ", CQuantity As 厂家来货$合计");
            sb.AppendLine("        " + CalSize.Replace("#1", "D").Replace("#2", "配货") + ", DQuantity As 配货$合计");
            // The goods' Size_Class is carried in a column named __SizeClass__ next to the data.
            sb.AppendLine("        " + CalSize.Replace("#1", "E").Replace("#2", "出货") + ", EQuantity As 出货$合计, Goods.Size_Class As __SizeClass__");
            sb.AppendLine(" INTO " + resultTable1);
            sb.AppendLine(" FROM [" + resultTable + "] A");
            // The inner joins drop any merged row whose Supply_No, Customer_ID or Goods_No has no
            // match in its master table. The color join is outer, so a missing color only leaves
            // 颜色说明 null.
            sb.AppendLine("      INNER JOIN Supply ON A.Supply_No = Supply.Supply_No");
            sb.AppendLine("      INNER JOIN Customer ON A.Customer_ID = Customer.Customer_ID");
            sb.AppendLine("      INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
            sb.AppendLine("      LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");

            da.ExecuteNonQuery(sb.ToString());
            // The caption-named table is handed to BuildPageDataTable, and the DataSet it returns
            // becomes the result.
            resultSet = Generic.BuildPageDataTable(da, resultTable1);

            //SizeClass表
            string resultTable2 = Generic.GetTmpTableName();
            // The distinct goods numbers of the merged table, in a column named ID, are passed by
            // table name to GetSizeTable.
            string sqlSizeClass = string.Format("SELECT DISTINCT Goods_No As ID INTO [{0}] FROM [{1}]", resultTable2, resultTable);
            da.ExecuteNonQuery(sqlSizeClass);
            DataTable tmpSizeTable = Generic.GetSizeTable(da, resultTable2);
            // A DataTable can belong to only one DataSet, and adding one that is still attached
            // throws. The table is therefore detached from any DataSet it came with before it is
            // renamed and added here.
            if (tmpSizeTable.DataSet != null) tmpSizeTable.DataSet.Tables.Remove(tmpSizeTable);
            tmpSizeTable.TableName = "SizeClass";
            resultSet.Tables.Add(tmpSizeTable);

            return resultSet;
        }
        /// <summary>
        /// Formats the vertical merge table the same way as GetResult, but with one 尺码 column and
        /// one 数量 column per stage. Rows are ordered so that the sizes of each line follow
        /// DictSize.DisplayIndex, with any ShortOrderItem terms last.
        /// </summary>
        private DataSet GetResultSizeVertical(string resultTable)
        {
            DataSet resultSet = null;
            StringBuilder sb = new StringBuilder();
            string outItem = outItemHelper.OutItem.Trim();
            string shortOrderItem = outItemHelper.ShortOrderItem.Trim();
            if (!string.IsNullOrEmpty(outItem))
            {
                if (!outItem.StartsWith(","))
                {
                    outItem = "," + outItem;
                }
            }
            // ShortOrderItem is appended to the ORDER BY list, so it also needs a leading comma
            // when present.
            if (!string.IsNullOrEmpty(shortOrderItem))
            {
                if (!shortOrderItem.StartsWith(","))
                {
                    shortOrderItem = "," + shortOrderItem;
                }
            }

            string resultTable1 = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.ArrivalID As 通知单号, A.Supply_No As 供应商编号, Supply.Supply_Abv As 供应商简称, ");
            sb.AppendLine("        A.Customer_ID As 店铺编号, Customer.Abbrev As 店铺简称, A.Goods_No As 货号, Goods.Goods_Name As 货品名称, ");
            // Unlike the wide layout, a comma follows outItem here because the quantity columns
            // come after it.
            sb.AppendLine("        A.ColorID As 颜色, GC.Color As 颜色说明, A.Long As 内长, A.[Size] As 尺码 " + outItem + ", ");
            sb.AppendLine("        AQuantity As 厂家到货通知$数量,");
            sb.AppendLine("        BQuantity As 预分货$数量,");
            sb.AppendLine("        CQuantity As 厂家来货$数量,");
            sb.AppendLine("        DQuantity As 配货$数量,");
            sb.AppendLine("        EQuantity As 出货$数量");
            sb.AppendLine(" INTO " + resultTable1);
            sb.AppendLine(" FROM [" + resultTable + "] A");
            sb.AppendLine("      INNER JOIN Supply ON A.Supply_No = Supply.Supply_No");
            sb.AppendLine("      INNER JOIN Customer ON A.Customer_ID = Customer.Customer_ID");
            sb.AppendLine("      INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
            // DictSize is joined only to supply DisplayIndex for sorting. As an outer join, it
            // keeps a size that DictSize lacks, with a null index.
            sb.AppendLine("      LEFT  JOIN DictSize ON Goods.Size_Class = DictSize.Size_Class AND A.Size = DictSize.Size");
            sb.AppendLine("      LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
            // The sort keys repeat the selected columns in order, with DisplayIndex standing in
            // for the size.
            sb.AppendLine(" ORDER BY A.ArrivalID, A.Supply_No, Supply.Supply_Abv,");
            sb.AppendLine("        A.Customer_ID, Customer.Abbrev, A.Goods_No, Goods.Goods_Name, ");
            sb.AppendLine("        A.ColorID, GC.Color, A.Long, DictSize.DisplayIndex " + shortOrderItem);

            da.ExecuteNonQuery(sb.ToString());
            resultSet = Generic.BuildPageDataTable(da, resultTable1);

            //SizeClass表
            string resultTable2 = Generic.GetTmpTableName();
            string sqlSizeClass = string.Format("SELECT DISTINCT Goods_No As ID INTO [{0}] FROM [{1}]", resultTable2, resultTable);
            da.ExecuteNonQuery(sqlSizeClass);
            DataTable tmpSizeTable = Generic.GetSizeTable(da, resultTable2);
            if (tmpSizeTable.DataSet != null) tmpSizeTable.DataSet.Tables.Remove(tmpSizeTable);
            tmpSizeTable.TableName = "SizeClass";
            resultSet.Tables.Add(tmpSizeTable);

            return resultSet;
        }
        /// <summary>
        /// Passes both table names to the stored procedure p_GetColDataFromSize.
        /// CalculateResultSizeVertical later reads [Size] and Quantity columns from colTable.
        /// </summary>
        private void AlterRowToCol(string rowTable, string colTable)
        {
            da.ExecuteNonQuery(string.Format("EXEC p_GetColDataFromSize '{0}','{1}'", rowTable, colTable));
        }
        /// <summary>
        /// 统计宽表数据
        /// </summary>
        /// <returns>统计结果表</returns>
        private string CalculateResult(string ArrivalTable, string PreAssignTable, string PureceiptTable, string SortingTable, string DeliveryTable)
        {
            // Merges the five stage tables into one row per arrival, supplier, customer, goods,
            // color and length. Each statement below fills one stage's S columns and date and
            // zero-fills the other four; a final GROUP BY sums the sizes and keeps the latest date
            // of each stage. Arrival and Pureceipt rows carry no customer, so they are copied to
            // customers that have pre-assign rows, or added once with an empty customer when the
            // arrival has none.
            StringBuilder sb = new StringBuilder();

            StringBuilder sb1 = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            StringBuilder sb3 = new StringBuilder();
            StringBuilder sb4 = new StringBuilder();
            StringBuilder sb5 = new StringBuilder();
            // Builds per-size fragments in which # stands for a stage letter. For intSizeCount 2
            // and letter A: strSize1 becomes ',ISNULL(S1,0) As AS1,ISNULL(S2,0) As AS2'; strSize
            // becomes ', AS1, AS2'; strSize2 becomes ', CAST(0 AS INT) AS AS1, CAST(0 AS INT) AS
            // AS2'; strSumSize becomes ', SUM(ISNULL(AS1,0)) As AS1, ...'.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(",ISNULL(S{0},0) As #S{0}", i.ToString());
                sb1.AppendFormat(", #S{0}", i.ToString());
                sb2.AppendFormat(", CAST(0 AS INT) AS #S{0}", i.ToString());
                sb3.AppendFormat(", SUM(ISNULL(#S{0},0)) As #S{0}", i.ToString());
                sb4.AppendFormat("+ISNULL(#S{0},0)", i.ToString());
                sb5.AppendFormat(", SUM(ISNULL(CS{0},0)) - SUM(ISNULL(AS{0},0)) As DS{0}", i.ToString());
            }
            string strSize = sb1.ToString();
            string strSize1 = sb.ToString();
            string strSize2 = sb2.ToString();
            string strSumSize = sb3.ToString();
            // The leading 0 gives the first '+' term an operand and keeps the total valid when
            // intSizeCount is 0. For two sizes and letter A, it becomes
            // '0+ISNULL(AS1,0)+ISNULL(AS2,0)'.
            string strSumSizeQ = "0" + sb4.ToString();
            string strSumSizeE = sb5.ToString();
            // sb is reused for the SQL text now that its fragment has been copied out.
            sb.Length = 0;

            string resultTableAll = Generic.GetTmpTableName();
            // SELECT INTO creates the merge table, so these expressions fix its column types. The
            // CAST fillers make the other stages' sizes INT and their dates DATETIME, and the
            // INSERTs below name their columns.
            sb.AppendLine(" SELECT A.ArrivalID, A.Supply_No, B.ID As Customer_ID, A.Goods_No, A.ColorID, A.Long");
            sb.AppendLine("      , A.Esti_Date " + strSize1.Replace("#", "A"));
            // 1900-01-01 is the filler date, so MAX in the final grouping returns any later real
            // date of that stage.
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date " + strSize2.Replace("#", "B"));
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Receipt_Date " + strSize2.Replace("#", "C"));
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Sorting_Date " + strSize2.Replace("#", "D"));
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Delivery_Date " + strSize2.Replace("#", "E"));
            sb.AppendLine(" INTO [" + resultTableAll + "]");
            // Cross join with the customer filter repeats each arrival line per filtered customer,
            // then the two EXISTS tests cut it back. The customer test is not tied to the arrival,
            // so a pre-assigned arrival's line appears under every filtered customer that has a
            // pre-assign row for any arrival.
            sb.AppendLine(" FROM [" + ArrivalTable + "] A, [" + customerTable + "] B");
            sb.AppendLine(" WHERE 1 = 1 ");
            sb.AppendLine("   AND Exists( SELECT 1 FROM " + PreAssignTable + " WHERE ArrivalID = A.ArrivalID )");
            sb.AppendLine("   AND Exists( SELECT 1 FROM " + PreAssignTable + " WHERE Customer_ID = B.ID )");

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long ");
            sb.AppendLine("       , Esti_Date " + strSize.Replace("#", "A"));
            sb.AppendLine("       , PreAssignGoods_Date " + strSize.Replace("#", "B"));
            sb.AppendLine("       , Receipt_Date " + strSize.Replace("#", "C"));
            sb.AppendLine("       , Sorting_Date " + strSize.Replace("#", "D"));
            sb.AppendLine("       , Delivery_Date " + strSize.Replace("#", "E") + ")");
            // Arrivals with no pre-assign rows get one copy with an empty customer. B is pinned to
            // the smallest filtered customer ID with no pre-assign rows. If every filtered
            // customer has pre-assign rows, the subquery yields NULL and these arrivals get no
            // row.
            sb.AppendLine(" SELECT A.ArrivalID, A.Supply_No, '' As Customer_ID, A.Goods_No, A.ColorID, A.Long");
            sb.AppendLine("      , A.Esti_Date " + strSize1.Replace("#", "A"));
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date " + strSize2.Replace("#", "B"));
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Receipt_Date " + strSize2.Replace("#", "C"));
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Sorting_Date " + strSize2.Replace("#", "D"));
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Delivery_Date " + strSize2.Replace("#", "E"));
            sb.AppendLine(" FROM [" + ArrivalTable + "] A, [" + customerTable + "] B");
            sb.AppendLine(" WHERE 1 = 1 ");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM " + PreAssignTable + " WHERE ArrivalID = A.ArrivalID )");
            sb.AppendLine("   AND B.ID = ( SELECT MIN(C.ID) FROM [" + customerTable + "] C WHERE NOT EXISTS( SELECT 1 FROM " + PreAssignTable + " WHERE Customer_ID = C.ID ) )");

            da.ExecuteNonQuery(sb.ToString());


            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long ");
            sb.AppendLine("       , Esti_Date " + strSize.Replace("#", "A"));
            sb.AppendLine("       , PreAssignGoods_Date " + strSize.Replace("#", "B"));
            sb.AppendLine("       , Receipt_Date " + strSize.Replace("#", "C"));
            sb.AppendLine("       , Sorting_Date " + strSize.Replace("#", "D"));
            sb.AppendLine("       , Delivery_Date " + strSize.Replace("#", "E") + ")");
            // Pre-assign rows keep their own customer. A null customer becomes an empty string, so
            // it groups with the other customerless rows.
            sb.AppendLine(" SELECT ArrivalID, Supply_No, ISNULL(Customer_ID,''), Goods_No, ColorID, Long");
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Esti_Date " + strSize2.Replace("#", "A"));
            sb.AppendLine("       , PreAssignGoods_Date " + strSize1.Replace("#", "B"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Receipt_Date " + strSize2.Replace("#", "C"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Sorting_Date " + strSize2.Replace("#", "D"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Delivery_Date " + strSize2.Replace("#", "E"));
            sb.AppendLine(" FROM [" + PreAssignTable + "] A");

            da.ExecuteNonQuery(sb.ToString());



            //影响厂家完成数
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long ");
            sb.AppendLine("       , Esti_Date " + strSize.Replace("#", "A"));
            sb.AppendLine("       , PreAssignGoods_Date " + strSize.Replace("#", "B"));
            sb.AppendLine("       , Receipt_Date " + strSize.Replace("#", "C"));
            sb.AppendLine("       , Sorting_Date " + strSize.Replace("#", "D"));
            sb.AppendLine("       , Delivery_Date " + strSize.Replace("#", "E") + ")");
            // Pureceipt lines have no customer, so they are spread over customers by the same two
            // rules used for arrival lines.
            sb.AppendLine(" SELECT A.ArrivalID, A.Supply_No, B.ID As Customer_ID, A.Goods_No, A.ColorID, A.Long");
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Esti_Date " + strSize2.Replace("#", "A"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date " + strSize2.Replace("#", "B"));
            sb.AppendLine("       , Receipt_Date " + strSize1.Replace("#", "C"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Sorting_Date " + strSize2.Replace("#", "D"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Delivery_Date " + strSize2.Replace("#", "E"));
            sb.AppendLine(" FROM [" + PureceiptTable + "] A, [" + customerTable + "] B");
            sb.AppendLine(" WHERE 1 = 1 ");
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + PreAssignTable + " WHERE ArrivalID = A.ArrivalID )");
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM " + PreAssignTable + " WHERE Customer_ID = B.ID )");

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long ");
            sb.AppendLine("       , Esti_Date " + strSize.Replace("#", "A"));
            sb.AppendLine("       , PreAssignGoods_Date " + strSize.Replace("#", "B"));
            sb.AppendLine("       , Receipt_Date " + strSize.Replace("#", "C"));
            sb.AppendLine("       , Sorting_Date " + strSize.Replace("#", "D"));
            sb.AppendLine("       , Delivery_Date " + strSize.Replace("#", "E") + ")");
            // Pureceipt lines of arrivals that were never pre-assigned get one empty-customer
            // copy, chosen by the same MIN(C.ID) rule.
            sb.AppendLine(" SELECT A.ArrivalID, A.Supply_No, '' As Customer_ID, A.Goods_No, A.ColorID, A.Long");
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Esti_Date " + strSize2.Replace("#", "A"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date " + strSize2.Replace("#", "B"));
            sb.AppendLine("       , Receipt_Date " + strSize1.Replace("#", "C"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Sorting_Date " + strSize2.Replace("#", "D"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Delivery_Date " + strSize2.Replace("#", "E"));
            sb.AppendLine(" FROM [" + PureceiptTable + "] A, [" + customerTable + "] B");
            sb.AppendLine(" WHERE 1 = 1 ");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM " + PreAssignTable + " WHERE ArrivalID = A.ArrivalID )");
            sb.AppendLine("   AND B.ID = ( SELECT MIN(C.ID) FROM [" + customerTable + "] C WHERE NOT EXISTS( SELECT 1 FROM " + PreAssignTable + " WHERE Customer_ID = C.ID ) )");

            da.ExecuteNonQuery(sb.ToString());



            //影响完成分货数
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long ");
            sb.AppendLine("       , Esti_Date " + strSize.Replace("#", "A"));
            sb.AppendLine("       , PreAssignGoods_Date " + strSize.Replace("#", "B"));
            sb.AppendLine("       , Receipt_Date " + strSize.Replace("#", "C"));
            sb.AppendLine("       , Sorting_Date " + strSize.Replace("#", "D"));
            sb.AppendLine("       , Delivery_Date " + strSize.Replace("#", "E") + ")");
            // Sorting rows keep their own customer and fill the D columns.
            sb.AppendLine(" SELECT ArrivalID, Supply_No, ISNULL(Customer_ID,''), Goods_No, ColorID, Long");
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Esti_Date " + strSize2.Replace("#", "A"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date " + strSize2.Replace("#", "B"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Receipt_Date " + strSize2.Replace("#", "C"));
            sb.AppendLine("       , Sorting_Date " + strSize1.Replace("#", "D"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Delivery_Date " + strSize2.Replace("#", "E"));
            sb.AppendLine(" FROM [" + SortingTable + "] A");

            da.ExecuteNonQuery(sb.ToString());



            //影响配货数
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long ");
            sb.AppendLine("       , Esti_Date " + strSize.Replace("#", "A"));
            sb.AppendLine("       , PreAssignGoods_Date " + strSize.Replace("#", "B"));
            sb.AppendLine("       , Receipt_Date " + strSize.Replace("#", "C"));
            sb.AppendLine("       , Sorting_Date " + strSize.Replace("#", "D"));
            sb.AppendLine("       , Delivery_Date " + strSize.Replace("#", "E") + ")");
            // Delivery rows fill the E columns the same way.
            sb.AppendLine(" SELECT ArrivalID, Supply_No, ISNULL(Customer_ID,''), Goods_No, ColorID, Long");
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Esti_Date " + strSize2.Replace("#", "A"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date " + strSize2.Replace("#", "B"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Receipt_Date " + strSize2.Replace("#", "C"));
            sb.AppendLine("       , CAST('1900-01-01' AS DATETIME) As Sorting_Date " + strSize2.Replace("#", "D"));
            sb.AppendLine("       , Delivery_Date " + strSize1.Replace("#", "E"));
            sb.AppendLine(" FROM [" + DeliveryTable + "] A");

            da.ExecuteNonQuery(sb.ToString());


            string resultTableWide = Generic.GetTmpTableName();
            sb.Length = 0;
            // Collapses the stacked rows: for each key it sums each stage's sizes and keeps that
            // stage's latest date. For example, an arrival row with AS1 3 and a pre-assign row
            // with BS1 2 under the same key become one row with AS1 3 and BS1 2.
            sb.AppendLine(" SELECT ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long");
            sb.AppendLine("      , MAX(Esti_Date) As Esti_Date " + strSumSize.Replace("#", "A") + ", CAST(0 AS INT) AS AQuantity");
            sb.AppendLine("      , MAX(PreAssignGoods_Date) As PreAssignGoods_Date " + strSumSize.Replace("#", "B") + ", CAST(0 AS INT) AS BQuantity");
            sb.AppendLine("      , MAX(Receipt_Date) As Receipt_Date " + strSumSize.Replace("#", "C") + ", CAST(0 AS INT) AS CQuantity");
            sb.AppendLine("      , MAX(Sorting_Date) As Sorting_Date " + strSumSize.Replace("#", "D") + ", CAST(0 AS INT) AS DQuantity");
            sb.AppendLine("      , MAX(Delivery_Date) As Delivery_Date " + strSumSize.Replace("#", "E") + ", CAST(0 AS INT) AS EQuantity");
            sb.AppendLine(" INTO [" + resultTableWide + "]");
            sb.AppendLine(" FROM [" + resultTableAll + "] A");
            sb.AppendLine(" GROUP BY ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long");

            sb.AppendLine();
            // Runs in the same batch, after the SELECT INTO, and sets each stage total from its
            // size columns. With AS1 3 and AS2 2, AQuantity becomes 0+3+2 = 5.
            sb.AppendLine(" UPDATE [" + resultTableWide + "] ");
            sb.AppendLine(" SET AQuantity = " + strSumSizeQ.Replace("#", "A"));
            sb.AppendLine("   , BQuantity = " + strSumSizeQ.Replace("#", "B"));
            sb.AppendLine("   , CQuantity = " + strSumSizeQ.Replace("#", "C"));
            sb.AppendLine("   , DQuantity = " + strSumSizeQ.Replace("#", "D"));
            sb.AppendLine("   , EQuantity = " + strSumSizeQ.Replace("#", "E"));


            da.ExecuteNonQuery(sb.ToString());

            return resultTableWide;
        }        
        /// <summary>
        /// 统计竖表数据
        /// </summary>
        /// <returns>统计结果表</returns>
        private string CalculateResultSizeVertical(string ArrivalTable, string PreAssignTable, string PureceiptTable, string SortingTable, string DeliveryTable)
        {
            // Vertical counterpart of CalculateResult. Its inputs come from AlterRowToCol and
            // carry a [Size] and a Quantity on each row, so each stage fills one quantity column
            // instead of S columns, and [Size] joins the grouping key. Arrival and Pureceipt rows
            // get customers by the same cross-join and MIN(C.ID) rules as the wide merge.
            StringBuilder sb = new StringBuilder();

            StringBuilder sb1 = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            StringBuilder sb3 = new StringBuilder();
            StringBuilder sb4 = new StringBuilder();
            StringBuilder sb5 = new StringBuilder();
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(",ISNULL(S{0},0) As #S{0}", i.ToString());
                sb1.AppendFormat(", S{0}", i.ToString());
                sb2.AppendFormat(", CAST(0 AS INT) AS #S{0}", i.ToString());
                sb3.AppendFormat(", SUM(ISNULL(#S{0},0)) As #S{0}", i.ToString());
                sb4.AppendFormat("+ISNULL(#S{0},0)", i.ToString());
                sb5.AppendFormat(", SUM(ISNULL(CS{0},0)) - SUM(ISNULL(AS{0},0)) As DS{0}", i.ToString());
            }
            string strSize = sb1.ToString();
            string strSize1 = sb.ToString();
            string strSize2 = sb2.ToString();
            string strSumSize = sb3.ToString();
            string strSumSizeQ = "0" + sb4.ToString();
            string strSumSizeE = sb5.ToString();
            sb.Length = 0;

            string resultTableAll = Generic.GetTmpTableName();
            // SELECT INTO fixes the types, and the CAST fillers make the other stages' quantities
            // INT and their dates DATETIME.
            sb.AppendLine(" SELECT A.ArrivalID, A.Supply_No, B.ID As Customer_ID, A.Goods_No, A.ColorID, A.Long, [Size]");
            sb.AppendLine("      , A.Esti_Date , Quantity As AQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date , CAST(0 AS INT) As BQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Receipt_Date , CAST(0 AS INT) As CQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Sorting_Date , CAST(0 AS INT) As DQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Delivery_Date , CAST(0 AS INT) As EQuantity");
            sb.AppendLine(" INTO [" + resultTableAll + "]");
            sb.AppendLine(" FROM [" + ArrivalTable + "] A, [" + customerTable + "] B");
            sb.AppendLine(" WHERE 1 = 1 ");
            sb.AppendLine("   AND Exists( SELECT 1 FROM " + PreAssignTable + " WHERE ArrivalID = A.ArrivalID )");
            sb.AppendLine("   AND Exists( SELECT 1 FROM " + PreAssignTable + " WHERE Customer_ID = B.ID )");

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long, [Size], Esti_Date, AQuantity, ");
            sb.AppendLine("        PreAssignGoods_Date, BQuantity, Receipt_Date, CQuantity, Sorting_Date, DQuantity, Delivery_Date, EQuantity )");
            // Empty-customer copies for arrivals with no pre-assign rows, as in the wide merge.
            sb.AppendLine(" SELECT A.ArrivalID, A.Supply_No, '' As Customer_ID, A.Goods_No, A.ColorID, A.Long, A.[Size]");
            sb.AppendLine("      , A.Esti_Date , A.Quantity As AQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date , CAST(0 AS INT) As BQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Receipt_Date , CAST(0 AS INT) As CQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Sorting_Date , CAST(0 AS INT) As DQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Delivery_Date , CAST(0 AS INT) As EQuantity");
            sb.AppendLine(" FROM [" + ArrivalTable + "] A, [" + customerTable + "] B");
            sb.AppendLine(" WHERE 1 = 1 ");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM " + PreAssignTable + " WHERE ArrivalID = A.ArrivalID )");
            sb.AppendLine("   AND B.ID = ( SELECT MIN(C.ID) FROM [" + customerTable + "] C WHERE NOT EXISTS( SELECT 1 FROM " + PreAssignTable + " WHERE Customer_ID = C.ID ) )");

            da.ExecuteNonQuery(sb.ToString());


            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long, [Size], Esti_Date, AQuantity, ");
            sb.AppendLine("        PreAssignGoods_Date, BQuantity, Receipt_Date, CQuantity, Sorting_Date, DQuantity, Delivery_Date, EQuantity )");
            sb.AppendLine(" SELECT ArrivalID, Supply_No, ISNULL(Customer_ID,''), Goods_No, ColorID, Long, [Size]");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Esti_Date , CAST(0 AS INT) As AQuantity");
            // Pre-assign quantities keep their own customer, with null becoming empty.
            sb.AppendLine("      , PreAssignGoods_Date , Quantity As BQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Receipt_Date , CAST(0 AS INT) As CQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Sorting_Date , CAST(0 AS INT) As DQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Delivery_Date , CAST(0 AS INT) As EQuantity");
            sb.AppendLine(" FROM [" + PreAssignTable + "] A");

            da.ExecuteNonQuery(sb.ToString());


            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long, [Size], Esti_Date, AQuantity, ");
            sb.AppendLine("        PreAssignGoods_Date, BQuantity, Receipt_Date, CQuantity, Sorting_Date, DQuantity, Delivery_Date, EQuantity )");
            // Pureceipt quantities are spread over customers with pre-assign rows, for
            // pre-assigned arrivals only.
            sb.AppendLine(" SELECT ArrivalID, Supply_No, B.ID As Customer_ID, Goods_No, ColorID, Long, [Size]");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Esti_Date , CAST(0 AS INT) As AQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date , CAST(0 AS INT) As BQuantity");
            sb.AppendLine("      , Receipt_Date , Quantity As CQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Sorting_Date , CAST(0 AS INT) As DQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Delivery_Date , CAST(0 AS INT) As EQuantity");
            sb.AppendLine(" FROM [" + PureceiptTable + "] A, [" + customerTable + "] B");
            sb.AppendLine(" WHERE 1 = 1 ");
            sb.AppendLine("   AND Exists( SELECT 1 FROM " + PreAssignTable + " WHERE ArrivalID = A.ArrivalID )");
            sb.AppendLine("   AND Exists( SELECT 1 FROM " + PreAssignTable + " WHERE Customer_ID = B.ID )");

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long, [Size], Esti_Date, AQuantity, ");
            sb.AppendLine("        PreAssignGoods_Date, BQuantity, Receipt_Date, CQuantity, Sorting_Date, DQuantity, Delivery_Date, EQuantity )");
            // Pureceipt quantities of arrivals never pre-assigned go in once, with an empty
            // customer.
            sb.AppendLine(" SELECT ArrivalID, Supply_No, '' As Customer_ID, Goods_No, ColorID, Long, [Size]");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Esti_Date , CAST(0 AS INT) As AQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date , CAST(0 AS INT) As BQuantity");
            sb.AppendLine("      , Receipt_Date , Quantity As CQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Sorting_Date , CAST(0 AS INT) As DQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Delivery_Date , CAST(0 AS INT) As EQuantity");
            sb.AppendLine(" FROM [" + PureceiptTable + "] A, [" + customerTable + "] B");
            sb.AppendLine(" WHERE 1 = 1 ");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM " + PreAssignTable + " WHERE ArrivalID = A.ArrivalID )");
            sb.AppendLine("   AND B.ID = ( SELECT MIN(C.ID) FROM [" + customerTable + "] C WHERE NOT EXISTS( SELECT 1 FROM " + PreAssignTable + " WHERE Customer_ID = C.ID ) )");

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long, [Size], Esti_Date, AQuantity, ");
            sb.AppendLine("        PreAssignGoods_Date, BQuantity, Receipt_Date, CQuantity, Sorting_Date, DQuantity, Delivery_Date, EQuantity )");
            sb.AppendLine(" SELECT ArrivalID, Supply_No, ISNULL(Customer_ID,''), Goods_No, ColorID, Long, [Size]");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Esti_Date , CAST(0 AS INT) As AQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date , CAST(0 AS INT) As BQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Receipt_Date , CAST(0 AS INT) As CQuantity");
            // Sorting quantities keep their own customer and fill DQuantity. The next statement
            // does the same for Delivery in EQuantity.
            sb.AppendLine("      , Sorting_Date , Quantity As DQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Delivery_Date , CAST(0 AS INT) As EQuantity");
            sb.AppendLine(" FROM [" + SortingTable + "] A");

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO [" + resultTableAll + "]( ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long, [Size], Esti_Date, AQuantity, ");
            sb.AppendLine("        PreAssignGoods_Date, BQuantity, Receipt_Date, CQuantity, Sorting_Date, DQuantity, Delivery_Date, EQuantity )");
            sb.AppendLine(" SELECT ArrivalID, Supply_No, ISNULL(Customer_ID,''), Goods_No, ColorID, Long, [Size]");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Esti_Date , CAST(0 AS INT) As AQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As PreAssignGoods_Date , CAST(0 AS INT) As BQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Receipt_Date , CAST(0 AS INT) As CQuantity");
            sb.AppendLine("      , CAST('1900-01-01' AS DATETIME) As Sorting_Date , CAST(0 AS INT) As DQuantity");
            sb.AppendLine("      , Delivery_Date , Quantity As EQuantity");
            sb.AppendLine(" FROM [" + DeliveryTable + "] A");

            da.ExecuteNonQuery(sb.ToString());

            string resultTableWide = Generic.GetTmpTableName();
            sb.Length = 0;
            // Sums each stage's quantity per key, size included, and keeps the latest stage date.
            // No separate total step is needed, because each row already holds a single quantity
            // per stage.
            sb.AppendLine(" SELECT ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long, [Size]");
            sb.AppendLine("      , MAX(Esti_Date) AS Esti_Date, SUM(AQuantity) As AQuantity");
            sb.AppendLine("      , MAX(PreAssignGoods_Date) AS PreAssignGoods_Date, SUM(BQuantity) As BQuantity");
            sb.AppendLine("      , MAX(Receipt_Date) AS Receipt_Date, SUM(CQuantity) As CQuantity");
            sb.AppendLine("      , MAX(Sorting_Date) AS Sorting_Date, SUM(DQuantity) As DQuantity");
            sb.AppendLine("      , MAX(Delivery_Date) AS Delivery_Date, SUM(EQuantity) As EQuantity");
            sb.AppendLine(" INTO [" + resultTableWide + "]");
            sb.AppendLine(" FROM [" + resultTableAll + "] A");
            sb.AppendLine(" GROUP BY ArrivalID, Supply_No, Customer_ID, Goods_No, ColorID, Long, [Size]");

            da.ExecuteNonQuery(sb.ToString());

            return resultTableWide;
        }
        /// <summary>
        /// 已预分且已分货的通知单据
        /// </summary>
        /// <returns>预分完成通知单据ID表</returns>
        private string CalculatePreAssignGoodsOK()
        {
            // Collects arrival IDs that have a NotifyBillDetail row and at least one Pureceipt
            // with a Sorting row. DISTINCT removes the repeats the joins create when an arrival
            // has several of these rows. CalculateArrival uses this table for statuses 2 and 3.
            StringBuilder sb = new StringBuilder();
            string PreAssignGoodsOKTable = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT DISTINCT A.ArrivalID ");
            sb.AppendLine(" INTO " + PreAssignGoodsOKTable);
            sb.AppendLine(" FROM Arrival A ");
            sb.AppendLine("      INNER JOIN Pureceipt B ON A.ArrivalID = B.ArrivalID");
            sb.AppendLine("      INNER JOIN Sorting C ON B.PureceiptID = C.PureceiptID");
            // Keeps only arrivals whose ID appears as a BillID in NotifyBillDetail.
            sb.AppendLine(" WHERE EXISTS( SELECT 1 FROM NotifyBillDetail WHERE A.ArrivalID = BillID )");

            da.ExecuteNonQuery(sb.ToString());
            return PreAssignGoodsOKTable;
        }
        /// <summary>
        /// 厂家通知明细统计结果集
        /// </summary>
        /// <returns>厂家通知明细统计结果集</returns>
        private string CalculateArrival(string PreAssignGoodsOKTable)
        {
            // Selects Arrival lines (header, goods and detail joined) into a new table, one row
            // per detail. This table decides which arrival IDs every later stage includes, so the
            // status, bill ID, supplier, goods and date filters are applied here.
            StringBuilder sb = new StringBuilder();
            string ArrivalTable = Generic.GetTmpTableName();
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                // ISNULL turns missing size quantities into 0, so later sums and totals are never
                // null.
                sb.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
            }
            string sizeColumns = sb.ToString();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.ArrivalID, A.Supply_No, A.Esti_Date, B.Goods_No, ");
            sb.AppendLine("        C.ColorID, C.Long" + sizeColumns);
            sb.AppendLine(" INTO " + ArrivalTable);
            sb.AppendLine(" FROM Arrival A ");
            sb.AppendLine("      INNER JOIN ArrivalGoods B ON A.ArrivalID = B.ArrivalID");
            sb.AppendLine("      INNER JOIN ArrivalDetail C ON B.ArrivalGoodsID = C.ArrivalGoodsID");
            sb.AppendLine(" WHERE 1 = 1");
            // Status 1 keeps arrivals with no NotifyBillDetail rows. Status 2 keeps arrivals that
            // have such rows but are not in the table from CalculatePreAssignGoodsOK. Status 3
            // keeps arrivals that are in that table. Any other value adds no condition.
            if (status == 1)//待预分的通知单据
            {
                sb.AppendLine(" AND NOT EXISTS( SELECT 1 FROM NotifyBillDetail WHERE A.ArrivalID = BillID ) ");
            }
            else if (status == 2)//待收货通知单据
            {
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM NotifyBillDetail WHERE A.ArrivalID = BillID )");
                sb.AppendLine(" AND NOT EXISTS( SELECT 1 FROM [" + PreAssignGoodsOKTable + "] WHERE A.ArrivalID = ArrivalID ) ");
            }
            else if (status == 3)//已收货通知单据
            {
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + PreAssignGoodsOKTable + "] WHERE A.ArrivalID = ArrivalID )");
            }
            //选项
            if (!string.IsNullOrEmpty(billID)) sb.AppendLine(" AND A.ArrivalID LIKE '%" + billID.Replace("'", "''") + "%'");
            //供应商、货品过滤器
            if (!string.IsNullOrEmpty(supplyTable)) sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + supplyTable + "] WHERE ID = A.Supply_No )");
            // The goods filter matches the arrival goods line's Goods_No, while the supplier
            // filter on the previous line matches the header's Supply_No.
            if (!string.IsNullOrEmpty(goodsTable)) sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + goodsTable + "] WHERE ID = B.Goods_No )");
            //日期
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue) sb.AppendLine(" AND A.Esti_Date >= @BeginDate");
            // Each date condition is written under the same test that adds its parameter below, so
            // the SQL and the parameter list always agree.
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue) sb.AppendLine(" AND A.Esti_Date < @EndDate");
            List<IDataParameter> parameters = new List<IDataParameter>();
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue)
            {
                IDataParameter prm = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
                // The lower bound is inclusive from midnight of BeginDate.
                prm.Value = BeginDate.Date;
                parameters.Add(prm);
            }
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue)
            {
                IDataParameter prm = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
                // The upper bound is exclusive at the midnight after EndDate, so the whole last
                // day counts. An EndDate of day D at 15:30 becomes D+1 00:00, and a line due at D
                // 23:00 is kept.
                prm.Value = EndDate.AddDays(1).Date;
                parameters.Add(prm);
            }
            // The parameters travel with the command text in a CommandStruct.
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = parameters.ToArray();
            da.ExecuteNonQuery(cs);
            return ArrivalTable;
        }
        /// <summary>
        /// 厂家通知明细统计结果集
        /// </summary>
        /// <returns>厂家通知明细统计结果集</returns>
        private string CalculateNotifyBillDetail(string arrivalTable)
        {
            // Selects NotifyBillDetail lines, joined to their Arrival header for
            // PreAssignGoods_Date, for arrivals present in the table from CalculateArrival,
            // together with each line's customer. Only the customer and goods filters are added
            // here. Calculate uses the result as the pre-assign stage.
            StringBuilder sb = new StringBuilder();
            string NotifyBillDetailTable = Generic.GetTmpTableName();
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
            }
            string sizeColumns = sb.ToString();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.ArrivalID, A.Supply_No, A.PreAssignGoods_Date, B.Customer_ID, B.Goods_No, ");
            sb.AppendLine("        B.ColorID, B.Long" + sizeColumns);
            sb.AppendLine(" INTO " + NotifyBillDetailTable);
            sb.AppendLine(" FROM Arrival A ");
            // BillID in NotifyBillDetail is matched to the arrival ID, so each arrival yields all
            // its lines.
            sb.AppendLine("      INNER JOIN NotifyBillDetail B ON A.ArrivalID = B.BillID");
            sb.AppendLine(" WHERE EXISTS( SELECT 1 FROM " + arrivalTable + " WHERE A.ArrivalID = ArrivalID )");
            //货品、店铺过滤器
            if (!string.IsNullOrEmpty(customerTable)) sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + customerTable + "] WHERE ID = B.Customer_ID )");
            if (!string.IsNullOrEmpty(goodsTable)) sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + goodsTable + "] WHERE ID = B.Goods_No )"); 
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
            return NotifyBillDetailTable;
        }
        /// <summary>
        /// 厂家到货明细统计结果集
        /// </summary>
        /// <param name="arrivalTable">厂家通知明细表</param>
        private string CalculatePureceipt(string arrivalTable)
        {
            // Selects Pureceipt detail lines for arrivals in the given table, one row per detail
            // with S columns. These rows carry no customer, which is why the merge spreads them
            // over customers. Only the goods filter is added here.
            StringBuilder sb = new StringBuilder();
            string PureceiptTable = Generic.GetTmpTableName();
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
            }
            string sizeColumns = sb.ToString();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.ArrivalID, A.Supply_No, A.Receipt_Date, B.Goods_No, ");
            sb.AppendLine("        C.ColorID, C.Long" + sizeColumns);
            sb.AppendLine(" INTO " + PureceiptTable);
            sb.AppendLine(" FROM Pureceipt A ");
            // The inner join to Arrival drops Pureceipt rows whose ArrivalID has no Arrival row.
            sb.AppendLine("      INNER JOIN Arrival AL ON A.ArrivalID = AL.ArrivalID");
            sb.AppendLine("      INNER JOIN PureceiptGoods B ON A.PureceiptID = B.PureceiptID");
            sb.AppendLine("      INNER JOIN PureceiptDetail C ON B.PureceiptGoodsID = C.PureceiptGoodsID");
            sb.AppendLine(" WHERE EXISTS( SELECT 1 FROM [" + arrivalTable + "] WHERE A.ArrivalID = ArrivalID )");
            //货品过滤器
            if (!string.IsNullOrEmpty(goodsTable)) sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + goodsTable + "] WHERE ID = B.Goods_No )");
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
            return PureceiptTable;
        }
        /// <summary>
        /// 分货统计结果集
        /// </summary>
        private string CalculateSorting(string arrivalTable)
        {
            // Selects Sorting detail lines and keeps each Sorting's own customer. The goods and
            // customer filters are added when set.
            StringBuilder sb = new StringBuilder();
            string SortingTable = Generic.GetTmpTableName();
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
            }
            string sizeColumns = sb.ToString();
            sb.Length = 0;
            sb.AppendLine(" SELECT P.ArrivalID, P.Supply_No, A.Customer_ID, A.Sorting_Date, B.Goods_No, ");
            sb.AppendLine("        C.ColorID, C.Long" + sizeColumns);
            sb.AppendLine(" INTO " + SortingTable);
            sb.AppendLine(" FROM Sorting A ");
            sb.AppendLine("      INNER JOIN Pureceipt P ON A.PureceiptID = P.PureceiptID");
            sb.AppendLine("      INNER JOIN SortingGoods B ON A.SortingID = B.SortingID");
            sb.AppendLine("      INNER JOIN SortingDetail C ON B.SortingGoodsID = C.SortingGoodsID");
            // The arrival is reached through P, the Sorting's Pureceipt, because Sorting rows link
            // to arrivals only through it.
            sb.AppendLine(" WHERE EXISTS( SELECT 1 FROM [" + arrivalTable + "] WHERE P.ArrivalID = ArrivalID )");
            //货品、店铺过滤器
            if (!string.IsNullOrEmpty(goodsTable)) sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + goodsTable + "] WHERE ID = B.Goods_No )");
            if (!string.IsNullOrEmpty(customerTable)) sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + customerTable + "] WHERE ID = A.Customer_ID )"); 
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
            return SortingTable;
        }
        /// <summary>
        /// 配货统计结果集
        /// </summary>
        private string CalculateDelivery(string arrivalTable)
        {
            // Selects Delivery detail lines and keeps each Delivery's own customer. The arrival is
            // reached through Sorting and then Pureceipt, so a Delivery whose Sorting or Pureceipt
            // row is missing is dropped by the inner joins.
            StringBuilder sb = new StringBuilder();
            string DeliveryTable = Generic.GetTmpTableName();
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
            }
            string sizeColumns = sb.ToString();
            sb.Length = 0;
            sb.AppendLine(" SELECT P.ArrivalID, P.Supply_No, A.Customer_ID, A.Delivery_Date, B.Goods_No, ");
            sb.AppendLine("        C.ColorID, C.Long" + sizeColumns);
            sb.AppendLine(" INTO " + DeliveryTable);
            sb.AppendLine(" FROM Delivery A ");
            sb.AppendLine("      INNER JOIN Sorting S ON A.SortingID = S.SortingID");
            sb.AppendLine("      INNER JOIN Pureceipt P ON S.PureceiptID = P.PureceiptID");
            sb.AppendLine("      INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            sb.AppendLine("      INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID");
            sb.AppendLine(" WHERE EXISTS( SELECT 1 FROM [" + arrivalTable + "] WHERE P.ArrivalID = ArrivalID )");
            //货品、店铺过滤器
            if (!string.IsNullOrEmpty(goodsTable)) sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + goodsTable + "] WHERE ID = B.Goods_No )");
            if (!string.IsNullOrEmpty(customerTable)) sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + customerTable + "] WHERE ID = A.Customer_ID )");
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
            return DeliveryTable;
        }
        /// <summary>
        /// 取各单据中对应于某个ID的明细
        /// </summary>
        /// <param name="ArrivalID">通知单号</param>
        /// <param name="detailType">单据类型</param>
        public DataTable GetSecondDetail(string ArrivalID, string detailType)
        {
            // Drill-down for one arrival ID. It builds a grouped table for the requested bill type
            // and returns its lines with captioned columns, S1..Sn and a total. It opens its own
            // connection through InitDataAccess and never reads DsCondition, so no report filters
            // apply. A null detailType throws NullReferenceException, and the connection is still
            // closed in finally.
            DataTable resultTable = null;
            try
            {
            InitDataAccess();
            string resultTable1 = string.Empty;
            // The bill type is compared after lower-casing and trimming. A value that matches no
            // case leaves resultTable1 empty.
            string lowerString = detailType.ToLower().Trim();
            switch (lowerString) 
            { 
                // Arrival and Pureceipt share the generic query, which derives the Goods and
                // Detail table names from the bill name. The other three need their own joins.
                case "arrival":
                    resultTable1 = CalculateBillByID("Arrival", ArrivalID);
                    break;
                case "notifybilldetail":
                    resultTable1 = CalculateNotifyBillDetailByID(ArrivalID);
                    break;
                case "pureceipt":
                    resultTable1 = CalculateBillByID("Pureceipt", ArrivalID);
                    break;
                case "sorting":
                    resultTable1 = CalculateSortingByID(ArrivalID);
                    break;
                case "delivery":
                    resultTable1 = CalculateDeliveryByID(ArrivalID);
                    break;
            }

            StringBuilder sb1 = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            sb1.Length = 0;
            sb2.Length = 0;
            // s1 lists the size columns and s2 totals them. With intSizeCount 3, s1 is ',S1,S2,S3'
            // and s2 is '0+S1+S2+S3', so sizes 2, 0 and 1 give a 数量 of 3.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb1.AppendFormat(",S{0}", i.ToString());
                sb2.AppendFormat("+S{0}", i.ToString());
            }
            string s1 = sb1.ToString();
            string s2 = "0" + sb2.ToString();

            sb1.Length = 0;
            sb1.AppendLine(" SELECT A.BillID As 单号, A.Customer_ID As 店铺编号, A.Abbrev As 店铺简称, A.Goods_No As 货号, ");
            sb1.AppendLine("        A.Goods_Name As 货品名称, G.Size_Class, A.ColorID As 颜色编号, A.Color As 颜色说明, A.Long As 内长" + s1 + ", (" + s2 + ") As 数量");
            sb1.AppendLine(" FROM " + resultTable1 + " A");
            // Goods is joined only for Size_Class, and the outer join keeps lines whose goods row
            // is missing.
            sb1.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            resultTable = da.ExecuteQueryDataTable(sb1.ToString());
            }
            finally
            {
                // As in Calculate, the connection is dropped after each call.
                da.Close();
                da = null;
            }
         
            return resultTable;
        }
        /// <summary>
        /// Sums NotifyBillDetail quantities per arrival, customer, goods, color and length for one
        /// arrival ID. Customer, goods and color names come from outer joins, so a missing master
        /// row leaves nulls instead of dropping the line.
        /// </summary>
        private string CalculateNotifyBillDetailByID(string ArrivalID)
        {
            StringBuilder sb = new StringBuilder();
            string resultTable1 = Generic.GetTmpTableName();
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                // SUM collapses several detail rows of the same line into one.
                sb.AppendFormat(", SUM(ISNULL(S{0},0)) As S{0}", i.ToString());
            }
            string sizeColumns = sb.ToString();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.ArrivalID As BillID, B.Customer_ID, CT.Abbrev, B.Goods_No, G.Goods_Name,");
            sb.AppendLine("        B.ColorID, GC.Color, B.Long" + sizeColumns);
            sb.AppendLine(" INTO " + resultTable1);
            sb.AppendLine(" FROM Arrival A ");
            sb.AppendLine("      INNER JOIN NotifyBillDetail B ON A.ArrivalID = B.BillID");
            sb.AppendLine("      LEFT  JOIN Customer CT ON B.Customer_ID = CT.Customer_ID");
            sb.AppendLine("      LEFT  JOIN Goods G ON B.Goods_No = G.Goods_No");
            sb.AppendLine("      LEFT  JOIN vGoodsColor GC ON B.Goods_No = GC.Goods_No AND B.ColorID = GC.ColorID");
            // Quotes in the ID are doubled so it stays one string literal, and a null ID is
            // treated as an empty string.
            sb.AppendLine(" WHERE A.ArrivalID = '" + (ArrivalID ?? string.Empty).Replace("'", "''") + "'");
            sb.AppendLine(" GROUP BY A.ArrivalID, B.Customer_ID, CT.Abbrev, B.Goods_No, G.Goods_Name, B.ColorID, GC.Color, B.Long");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
            return resultTable1;
        }
        /// <summary>
        /// Grouped lines for a bill whose tables are named bill, billGoods and billDetail, linked
        /// by billID and billGoodsID. For 'Pureceipt' it joins Pureceipt, PureceiptGoods and
        /// PureceiptDetail. The bill's header must have an ArrivalID column, which is matched
        /// against the requested ID.
        /// </summary>
        private string CalculateBillByID(string bill, string ArrivalID)
        {
            StringBuilder sb = new StringBuilder();
            string resultTable1 = Generic.GetTmpTableName();
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", SUM(ISNULL(S{0},0)) As S{0}", i.ToString());
            }
            string sizeColumns = sb.ToString();
            sb.Length = 0;
            // Customer_ID and Abbrev are returned as empty strings, so the table has the columns
            // GetSecondDetail selects from every bill type.
            sb.AppendLine(" SELECT A." + bill + "ID As BillID, '' As Customer_ID, '' As Abbrev, B.Goods_No, G.Goods_Name,");
            sb.AppendLine("        C.ColorID, GC.Color, C.Long" + sizeColumns);
            sb.AppendLine(" INTO " + resultTable1);
            sb.AppendLine(" FROM " + bill + " A ");
            sb.AppendLine(string.Format("      INNER JOIN {0}Goods B ON A.{0}ID = B.{0}ID", bill));
            sb.AppendLine(string.Format("      INNER JOIN {0}Detail C ON B.{0}GoodsID = C.{0}GoodsID", bill));
            sb.AppendLine("      LEFT  JOIN Goods G ON B.Goods_No = G.Goods_No");
            sb.AppendLine("      LEFT  JOIN vGoodsColor GC ON B.Goods_No = GC.Goods_No AND C.ColorID = GC.ColorID");
            // For 'Arrival' this compares the header's own ID; for 'Pureceipt' it compares the
            // arrival the Pureceipt belongs to.
            sb.AppendLine(" WHERE A.ArrivalID = '" + (ArrivalID ?? string.Empty).Replace("'", "''") + "'");
            sb.AppendLine(" GROUP BY A." + bill + "ID, B.Goods_No, G.Goods_Name, C.ColorID, GC.Color, C.Long");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
            return resultTable1;
        }
        /// <summary>
        /// Groups Sorting lines per Sorting bill and customer for one arrival. The arrival is
        /// reached through each Sorting's Pureceipt.
        /// </summary>
        private string CalculateSortingByID(string ArrivalID)
        {
            StringBuilder sb = new StringBuilder();
            string resultTable1 = Generic.GetTmpTableName();
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", SUM(ISNULL(S{0},0)) As S{0}", i.ToString());
            }
            string sizeColumns = sb.ToString();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.SortingID As BillID, A.Customer_ID, CT.Abbrev, B.Goods_No, G.Goods_Name,");
            sb.AppendLine("        C.ColorID, GC.Color, C.Long" + sizeColumns);
            sb.AppendLine(" INTO " + resultTable1);
            sb.AppendLine(" FROM Sorting A ");
            sb.AppendLine("      INNER JOIN Pureceipt P ON A.PureceiptID = P.PureceiptID");
            sb.AppendLine("      INNER JOIN SortingGoods B ON A.SortingID = B.SortingID");
            sb.AppendLine("      INNER JOIN SortingDetail C ON B.SortingGoodsID = C.SortingGoodsID");
            sb.AppendLine("      LEFT  JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
            sb.AppendLine("      LEFT  JOIN Goods G ON B.Goods_No = G.Goods_No");
            sb.AppendLine("      LEFT  JOIN vGoodsColor GC ON B.Goods_No = GC.Goods_No AND C.ColorID = GC.ColorID");
            // Matches the arrival on P, since Sorting rows carry no ArrivalID of their own in this
            // query.
            sb.AppendLine(" WHERE P.ArrivalID = '" + (ArrivalID ?? string.Empty).Replace("'", "''") + "'");
            sb.AppendLine(" GROUP BY A.SortingID, A.Customer_ID, CT.Abbrev, B.Goods_No, G.Goods_Name, C.ColorID, GC.Color, C.Long");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
            return resultTable1;
        }
        /// <summary>
        /// Groups Delivery lines per Delivery bill and customer for one arrival. The arrival is
        /// reached through the Delivery's Sorting and that Sorting's Pureceipt.
        /// </summary>
        private string CalculateDeliveryByID(string ArrivalID)
        {
            StringBuilder sb = new StringBuilder();
            string resultTable1 = Generic.GetTmpTableName();
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", SUM(ISNULL(S{0},0)) As S{0}", i.ToString());
            }
            string sizeColumns = sb.ToString();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.DeliveryID As BillID, A.Customer_ID, CT.Abbrev, B.Goods_No, G.Goods_Name, ");
            sb.AppendLine("        C.ColorID, GC.Color, C.Long" + sizeColumns);
            sb.AppendLine(" INTO " + resultTable1);
            sb.AppendLine(" FROM Delivery A ");
            sb.AppendLine("      INNER JOIN Sorting S ON A.SortingID = S.SortingID");
            sb.AppendLine("      INNER JOIN Pureceipt P ON S.PureceiptID = P.PureceiptID");
            sb.AppendLine("      INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            sb.AppendLine("      INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID");
            sb.AppendLine("      LEFT  JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
            sb.AppendLine("      LEFT  JOIN Goods G ON B.Goods_No = G.Goods_No");
            sb.AppendLine("      LEFT  JOIN vGoodsColor GC ON B.Goods_No = GC.Goods_No AND C.ColorID = GC.ColorID");
            // The same quote doubling and null handling as the other by-ID queries apply to the ID
            // here.
            sb.AppendLine(" WHERE P.ArrivalID = '" + (ArrivalID ?? string.Empty).Replace("'", "''") + "'");
            sb.AppendLine(" GROUP BY A.DeliveryID, A.Customer_ID, CT.Abbrev, B.Goods_No, G.Goods_Name, C.ColorID, GC.Color, C.Long");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
            return resultTable1;
        }
    }
}
