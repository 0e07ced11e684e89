/*
 * Builds a report of boxed goods across six bill kinds and returns it as a DataSet. A caller sets
 * DsCondition and UserNo, then calls Calculate. InitData opens one manually held connection in da,
 * turns the caller's filter tables into indexed temp tables, and reads the options from
 * OtherFilter. Calculate then creates an empty staging temp table whose columns match every
 * Insert*Data method, and runs the inserts chosen by the out-mode filter. Each insert maps its own
 * sender and receiver into the shared DeliveryItem and ReceiveItem columns. GetResult sums the
 * size columns per box line, reshapes the rows with sizes laid out either as columns or as rows,
 * and passes the final temp table to Generic.BuildPageDataTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Keeps all of its working state in instance fields that InitData fills. The two setters must
    /// therefore be called before Calculate, and every SQL statement runs on the single connection
    /// held in da.
    /// </summary>
    public class RptCarton
    {
        /// <summary>
        /// Holds the caller's conditions. Tables are found by name: the various *Filter tables,
        /// OutModeFilter, OtherFilter and OutItem. A missing filter table is not an error; InitData
        /// then passes null and asks only for the user's rights-based filter.
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// Passed to every Generic.Get*FilterByRight call, so the filter tables reflect what this
        /// user is allowed to see as well as what was picked.
        /// </summary>
        private string _UserNo;

        /// <summary>
        /// Each filter field holds a temp table name returned by Generic and holding an ID column.
        /// The insert methods add an EXISTS clause against that table only when the name is
        /// non-empty, so an empty name means no restriction on that column.
        /// </summary>
        private string tbWarehouseFilter;
        private string tbCustomerFilter;
        private string tbSupplyFilter;
        private string tbGoodsFilter;

        /// <summary>
        /// These filter the sending side of a bill. Which one applies depends on the bill kind: the
        /// warehouse filter for sorting, apply-out, pu-renotice and load-in bills, the supply
        /// filter for pu-receipt bills, and the customer filter for shou-return bills.
        /// </summary>
        private string tbDeliveryWarehouseFilter;
        private string tbDeliverySupplyFilter;
        private string tbDeliveryCustomerFilter;

        /// <summary>
        /// When false, GetResult appends "AND boxes.BoxStatus &lt;&gt; 5" to the inner join on
        /// Boxes, which drops boxes with that status from the result. It becomes true only when
        /// OtherFilter's IsDisplayUnbox value is "1".
        /// </summary>
        private bool IsDisplayUnbox = false;

        /// <summary>
        /// Matched as a substring. Each insert wraps it in % signs and compares it with LIKE
        /// against that bill kind's own ID column.
        /// </summary>
        private string billID;
        /// <summary>
        /// All four date bounds start at DateTime.MaxValue, meaning "not set". The inserts also
        /// treat DateTime.MinValue as unset, so either extreme adds no date clause.
        /// </summary>
        private DateTime beginBillDate;
        private DateTime endBillDate;
        private DateTime beginPostedDate;
        private DateTime endPostedDate;


        /// <summary>
        /// Chooses the GetResult branch: true lays sizes out as rows through Generic.AlterRowToCol,
        /// false keeps the S1..Sn columns side by side.
        /// </summary>
        private bool IsSizeVertical;

        /// <summary>
        /// Only matters in the sizes-as-columns branch. When false, the per-size sum columns are
        /// dropped from the select and the SizeClass table is not added.
        /// </summary>
        private bool IsShowSize;

        //出库模式
        private List<int> outMode;

        /// <summary>
        /// The one DataAccess used by every method. Temp tables made by one step are read by later
        /// steps, so they must all share this connection; that is why InitData holds the connection
        /// open manually.
        /// </summary>
        private DataAccess da;
        private StringBuilder SB = null;
        /// <summary>
        /// Replaced in InitData by the helper built from the OutItem table. GetResult reads its
        /// OutItem, ShortGroupItem and ShortOrderItem strings to add optional columns.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns S1..Sn, read once from Commons.GetSizeCount. Every loop that
        /// builds column lists uses it, so the staging table, the inserts and the sums always agree
        /// on n.
        /// </summary>
        private int intSizeCount = 0;

        /// <summary>
        /// Write-only input, read by InitData when Calculate runs. It must be set before Calculate,
        /// or InitData fails on its first table lookup.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// Write-only; the user number that decides which rows the rights-based filters let
        /// through.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Prepares all shared state for one Calculate run. It opens the connection, builds and
        /// indexes the six filter temp tables, collects the out-mode list, and parses the
        /// OtherFilter options and the OutItem helper. It must run before any other private method,
        /// because each of them reads these fields and uses da.
        /// </summary>
        private void InitData()
        {
            // ManualConnection with an explicitly created connection keeps one session across all
            // the ExecuteNonQuery calls, so the temp tables created here stay visible to the later
            // statements.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();

            //打开分析器用到的连接
            if (da.Connection.State == ConnectionState.Closed)
            {
                // Opened only when closed, so a connection that NewConnection hands back already
                // open is reused as is.
                da.Open();
            }


            SB = new StringBuilder();
            //尺码
            intSizeCount = Commons.GetSizeCount();


            //过滤发货方
            tbDeliveryCustomerFilter = string.Empty;
            // The same pattern repeats for every filter. If the caller sent a table by that name,
            // it is narrowed by the user's rights. Otherwise null is passed and only the
            // rights-based filter is produced. The returned temp table name goes into the field.
            if (_DsCondition.Tables.Contains("DeliveryCustomerFilter"))
            {
                tbDeliveryCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["DeliveryCustomerFilter"], _UserNo);
            }
            else
            {
                tbDeliveryCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Adds an index on ID to the filter table just made, because every insert probes these
            // tables with EXISTS ... WHERE x = ID. The same index name is reused on each filter
            // table.
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbDeliveryCustomerFilter));

            //过滤方
            tbCustomerFilter = string.Empty;
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            tbGoodsFilter = string.Empty;
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //过滤发货仓
            tbDeliveryWarehouseFilter = string.Empty;
            if (_DsCondition.Tables.Contains("DeliveryWarehouseFilter"))
            {
                tbDeliveryWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["DeliveryWarehouseFilter"], _UserNo);
            }
            else
            {
                tbDeliveryWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbDeliveryWarehouseFilter));

            //过滤仓库
            tbWarehouseFilter = string.Empty;
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            //过滤发货供应商
            tbDeliverySupplyFilter = string.Empty;
            if (_DsCondition.Tables.Contains("DeliverySupplyFilter"))
            {
                tbDeliverySupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["DeliverySupplyFilter"], _UserNo);
            }
            else
            {
                tbDeliverySupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbDeliverySupplyFilter));

            //过滤供应商
            tbSupplyFilter = string.Empty;
            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbSupplyFilter));

            // Rebuilt on every call. An empty list, whether no OutModeFilter table was sent or it
            // had no rows, makes Calculate run all six inserts.
            outMode = new List<int>();
            if (_DsCondition.Tables.Contains("OutModeFilter"))
            {
                foreach (DataRow dr in _DsCondition.Tables["OutModeFilter"].Rows)
                {
                    // Each row's ID is one mode number, 1 to 6, tested by Calculate with Contains.
                    outMode.Add(DataConvert.ToInt(dr["ID"]));
                }
            }

            object objValue;
            // The date bounds, bill ID and display flags all come from this single table, by value
            // name, through Generic.GetDataTableValue.
            DataTable tbOther = _DsCondition.Tables["OtherFilter"];
            if (Generic.GetDataTableValue(tbOther, "BillID", out objValue))
            {
                // Trimmed so stray spaces in the search box do not become part of the LIKE
                // pattern.
                if (objValue != null) billID = objValue.ToString().Trim();
            }

            if (Generic.GetDataTableValue(tbOther, "SizeVertical", out objValue))
            {
                // Only the exact string "1" switches sizes to rows; any other value leaves
                // IsSizeVertical false.
                if (objValue.ToString().Trim() == "1") IsSizeVertical = true;
            }


            //单据日期
            beginBillDate = DateTime.MaxValue;
            if (Generic.GetDataTableValue(tbOther, "BillDateBegin", out objValue))
            {
                // DateTime.Parse uses the current culture; the inserts later drop the time part
                // through .Date.
                if (objValue != null) beginBillDate = DateTime.Parse(objValue.ToString());
            }
            endBillDate = DateTime.MaxValue;
            if (Generic.GetDataTableValue(tbOther, "BillDateEnd", out objValue))
            {
                if (objValue != null) endBillDate = DateTime.Parse(objValue.ToString());
            }
            //过账日期
            beginPostedDate = DateTime.MaxValue;
            if (Generic.GetDataTableValue(tbOther, "PostedDateBegin", out objValue))
            {
                if (objValue != null) beginPostedDate = DateTime.Parse(objValue.ToString());
            }
            endPostedDate = DateTime.MaxValue;
            if (Generic.GetDataTableValue(tbOther, "PostedDateEnd", out objValue))
            {
                if (objValue != null) endPostedDate = DateTime.Parse(objValue.ToString());
            }

            //显示数量个数
            IsShowSize = true;
            if (Generic.GetDataTableValue(tbOther, "IsShowSize", out objValue))
            {
                if (objValue.ToString().Trim() != "1") IsShowSize = false;
            }

            if (Generic.GetDataTableValue(tbOther, "IsDisplayUnbox", out objValue))
            {
                if (objValue.ToString().Trim() == "1") IsDisplayUnbox = true;
            }


            // The helper now holds the optional output, group and order column lists that
            // GetResult adds to its final select.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Entry point. It fills the fields, creates a staging table, appends rows for each
        /// selected bill kind and returns the reshaped result, which is also stored in dsResult.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();

            // A new temp name per run. Every Insert*Data call writes into this same table, so the
            // bill kinds all end up in one row set.
            string strTmpTable = Generic.GetTmpTableName();
            //构建空表
            BuildEmptyData(strTmpTable);
            //配货单
            if (outMode.Contains(1) || outMode.Count == 0) InsertSortingData(strTmpTable);
            //仓库调出通知单
            if (outMode.Contains(2) || outMode.Count == 0) InsertApplyOutData(strTmpTable);
            //采购退货通知单
            if (outMode.Contains(3) || outMode.Count == 0) InsertPuRenoticeData(strTmpTable);
            //厂家来货单
            if (outMode.Contains(4) || outMode.Count == 0) InsertWarePuReceiptData(strTmpTable);
            //仓库调入单
            if (outMode.Contains(5) || outMode.Count == 0) InsertWareLoadInData(strTmpTable);
            //仓库收退货单
            if (outMode.Contains(6) || outMode.Count == 0) InsertWareShouReturnData(strTmpTable);
            // Builds the final DataSet from the staging table, which by now holds the rows of
            // every selected bill kind.
            dsResult = GetResult(strTmpTable);

            return dsResult;
        }

        /// <summary>
        /// Keeps the last Calculate result. Calculate both stores and returns it.
        /// </summary>
        private DataSet dsResult;

        /// <summary>
        /// 获得最终查询结果
        /// </summary>
        private DataSet GetResult(string dataTable)
        {
            // Reshapes the staging table into the final report. First it collapses rows to one per
            // bill, box, goods, colour and Long, summing each size. Then it builds tmpTable2 in
            // one of two layouts, and finally it may attach a SizeClass table. isCurve records
            // whether that table is needed.
            DataSet result = null;
            bool isCurve = false;

            // 构建合计列的相关数据
            StringBuilder tmpSB = new StringBuilder();
            StringBuilder sumQuantity = new StringBuilder();

            // tmpTable1 holds the summed rows. The vertical branch and the SizeClass step both
            // read from it rather than from the raw staging table.
            string tmpTable1 = Generic.GetTmpTableName();
            tmpSB.Length = 0;
            // With intSizeCount 3, sumS becomes ", SUM(S1) As S1, SUM(S2) As S2, SUM(S3) As S3"
            // and sumQuantity becomes "+ SUM(S1)+ SUM(S2)+ SUM(S3)".
            for (int i = 1; i <= intSizeCount; i++)
            {
                tmpSB.AppendFormat(", SUM(S{0}) As S{0}", i.ToString());
                sumQuantity.AppendFormat("+ SUM(S{0})", i.ToString());
            }
            string sumS = tmpSB.ToString();
            // The leading 0 makes the expression valid even when there are no size columns, and
            // the joined sum gives each row's total quantity. With 3 sizes the text is ", 0+
            // SUM(S1)+ SUM(S2)+ SUM(S3) AS 数量".
            string sumQty = ", 0" + sumQuantity.ToString() + " AS 数量";

            tmpSB.Length = 0;
            // Groups on every descriptive column except the sizes, so several BoxDetail rows for
            // the same box, goods, colour and Long merge into one row with summed S columns.
            tmpSB.AppendLine(" SELECT BillID, BillTypeName, BillDate, DeliveryItemID, DeliveryItemName, ");
            tmpSB.AppendLine("        ReceiveItemID, ReceiveItemName, Remark, BoxNo,Manual_ID, Goods_No, ColorID, Long" + sumS);
            tmpSB.AppendLine(" INTO " + tmpTable1);
            tmpSB.AppendLine(" FROM " + dataTable);
            tmpSB.AppendLine(" GROUP BY BillID, BillTypeName, BillDate, DeliveryItemID, DeliveryItemName, ");
            tmpSB.AppendLine("          ReceiveItemID, ReceiveItemName, Remark, BoxNo,Manual_ID, Goods_No, ColorID, Long");

            da.ExecuteNonQuery(tmpSB.ToString());

            //必须出库内容	
            string outItem = outItemHelper.OutItem.Trim();
            string groupItem = outItemHelper.ShortGroupItem.Trim();
            string orderItem = outItemHelper.ShortOrderItem.Trim();

            // The three helper strings are spliced straight after a column list. A leading comma
            // is added when one is missing, so "A.Size" becomes ", A.Size" and an empty string
            // adds nothing.
            if (!string.IsNullOrEmpty(outItem))
            {
                if (!outItem.StartsWith(","))
                {
                    outItem = ", " + outItem;
                }
            }
            if (!string.IsNullOrEmpty(groupItem))
            {
                if (!groupItem.StartsWith(","))
                {
                    groupItem = ", " + groupItem;
                }
            }
            if (!string.IsNullOrEmpty(orderItem))
            {
                if (!orderItem.StartsWith(","))
                {
                    orderItem = ", " + orderItem;
                }
            }


            string tmpTable2 = Generic.GetTmpTableName();
            // Sizes as rows: one row per size with a single quantity. Otherwise sizes stay as
            // columns in one row per box line.
            if (IsSizeVertical)
            {
                #region 尺码竖着

                // When the size column is requested, it is also grouped by DictSize.DisplayIndex,
                // and ordering uses DisplayIndex in place of A.Size. Sizes then sort in dictionary
                // order rather than by their text.
                if (outItem.Contains("尺码"))
                {
                    groupItem += ", S.DisplayIndex";
                    orderItem = orderItem.Replace("A.Size", "S.DisplayIndex");
                }

                string barTable = Generic.GetTmpTableName();
                // Turns the S1..Sn columns of tmpTable1 into rows in barTable. The select below
                // reads A.Size and A.Quantity from those rows.
                Generic.AlterRowToCol(da, tmpTable1, barTable);

                // Builds a barcode lookup from barTable, joined as bc on goods, colour, Long and
                // size, so outItem columns can refer to bc.
                string tmpBarTable = Generic.GetBarcodeTable(da, barTable);

                tmpSB.Length = 0;
                tmpSB.AppendLine(" SELECT A.BillID As 指令单号, A.BillTypeName As 单据类型, A.BillDate As 单据日期,  ");
                tmpSB.AppendLine("        A.DeliveryItemID As 发货方编号, A.DeliveryItemName As 发货方简称, ");
                tmpSB.AppendLine("        A.ReceiveItemID As 收货方编号, A.ReceiveItemName As 收货方简称, A.Remark As 备注,");
                tmpSB.AppendLine("        A.BoxNo As 箱号, A.Manual_ID As 手工单号, A.Goods_No As 货号, G.Goods_Name As 品名 " + outItem);
                // Quantity is summed again here because the grouping below is coarser than
                // barTable's rows whenever outItem leaves out some per-size column.
                tmpSB.AppendLine("      , SUM(A.Quantity) As 数量");
                tmpSB.AppendLine(" INTO " + tmpTable2);
                tmpSB.AppendLine(" FROM " + barTable + " A");
                tmpSB.AppendLine("      Inner JOIN Boxes boxes ON A.BoxNo = boxes.BoxNo");
                // Inner join on Boxes: lines whose box has no Boxes row never reach the report,
                // and with IsDisplayUnbox false the BoxStatus 5 boxes are also dropped.
                if (IsDisplayUnbox == false)
                {
                    tmpSB.AppendLine("AND boxes.BoxStatus <> 5");
                }
                // RO, bs and GC are not used by the fixed columns; they are there for the column
                // expressions outItem may add.
                tmpSB.AppendLine("      LEFT  JOIN [Right] RO ON boxes.Operator = RO.UserNo");
                tmpSB.AppendLine("      Left JOIN DictBoxStatus bs ON boxes.BoxStatus = bs.ID");
                tmpSB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                // Matches the size through the goods' size class, so the same size text under
                // different classes picks the right DisplayIndex.
                tmpSB.AppendLine("      LEFT JOIN DictSize S ON G.Size_Class = S.Size_Class AND A.Size = S.Size");
                tmpSB.AppendLine("      LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                tmpSB.AppendLine("      LEFT JOIN [" + tmpBarTable + "] bc ON A.Goods_No = bc.Goods_No AND A.ColorID = bc.ColorID ");
                tmpSB.AppendLine("            AND A.Long = bc.Long AND A.Size = bc.Size");
                tmpSB.AppendLine(" GROUP BY A.BillID, A.BillTypeName, A.BillDate, A.DeliveryItemID, A.DeliveryItemName, ");
                tmpSB.AppendLine("          A.ReceiveItemID, A.ReceiveItemName, A.Remark, A.BoxNo,A.Manual_ID, A.Goods_No, G.Goods_Name" + groupItem);
                tmpSB.AppendLine(" ORDER BY A.BillID, A.BillTypeName, A.BillDate, A.DeliveryItemID, A.DeliveryItemName, ");
                tmpSB.AppendLine("          A.ReceiveItemID, A.ReceiveItemName, A.Remark, A.BoxNo,A.Manual_ID, A.Goods_No, G.Goods_Name" + orderItem);
                #endregion
            }
            else
            {
                #region 尺码横着
                // Without sizes, sumS is blanked so only the total quantity column remains.
                // isCurve follows the same flag, so the SizeClass table ships only when size
                // columns do.
                if (!IsShowSize)
                {
                    isCurve = false;
                    sumS = string.Empty;
                }
                else
                {
                    isCurve = true;
                }
                tmpSB.Length = 0;
                tmpSB.AppendLine(" SELECT A.BillID As 指令单号, A.BillTypeName As 单据类型, A.BillDate As 单据日期,  ");
                tmpSB.AppendLine("        A.DeliveryItemID As 发货方编号, A.DeliveryItemName As 发货方简称, ");
                tmpSB.AppendLine("        A.ReceiveItemID As 收货方编号, A.ReceiveItemName As 收货方简称, A.Remark As 备注,");
                tmpSB.AppendLine("        A.BoxNo As 箱号, A.Manual_ID As 手工单号,A.Goods_No As 货号, G.Goods_Name As 品名,  ");
                // __SizeClass__ carries each row's size class into the result, so the S1..Sn
                // columns can be paired with the SizeClass table to get size labels. sumS re-sums
                // the already summed columns over this branch's grouping.
                tmpSB.AppendLine("        G.Size_Class As __SizeClass__ " + outItem + sumS + sumQty);
                tmpSB.AppendLine(" INTO " + tmpTable2);
                // Reads tmpTable1 directly, so each row still has the S columns and no size rows
                // are produced.
                tmpSB.AppendLine(" FROM " + tmpTable1 + " A");
                tmpSB.AppendLine("      Inner JOIN Boxes boxes ON A.BoxNo = boxes.BoxNo");
                if (IsDisplayUnbox == false)
                {
                    tmpSB.AppendLine("AND boxes.BoxStatus <> 5");
                }
                tmpSB.AppendLine("      LEFT  JOIN [Right] RO ON boxes.Operator = RO.UserNo");
                tmpSB.AppendLine("      Left JOIN DictBoxStatus bs ON boxes.BoxStatus = bs.ID");
                tmpSB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                tmpSB.AppendLine("      LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                tmpSB.AppendLine(" GROUP BY A.BillID, A.BillTypeName, A.BillDate, A.DeliveryItemID, A.DeliveryItemName, ");
                // G.Size_Class must be grouped because it is selected. ORDER BY leaves it out,
                // which is allowed since Goods_No already fixes it.
                tmpSB.AppendLine("          A.ReceiveItemID, A.ReceiveItemName, A.Remark, A.BoxNo,A.Manual_ID, A.Goods_No, G.Goods_Name, G.Size_Class" + groupItem);
                tmpSB.AppendLine(" ORDER BY A.BillID, A.BillTypeName, A.BillDate, A.DeliveryItemID, A.DeliveryItemName, ");
                tmpSB.AppendLine("          A.ReceiveItemID, A.ReceiveItemName, A.Remark, A.BoxNo,A.Manual_ID, A.Goods_No, G.Goods_Name" + orderItem);
                #endregion
            }

            // Creates tmpTable2 from whichever branch was built. Both branches use SELECT ...
            // INTO, so tmpTable2 must not exist yet.
            da.ExecuteNonQuery(tmpSB.ToString());

            //最终结果
            result = Generic.BuildPageDataTable(da, tmpTable2);

            // Set only in the sizes-as-columns branch with IsShowSize true.
            if (isCurve)
            {
                //构建曲线图数据
                string sortTable = Generic.GetTmpTableName();
                // Collects the distinct goods numbers from the summed rows into an ID table.
                // GetSizeTable then returns size classes only for goods that appear in the report.
                string strSQL = string.Format("SELECT DISTINCT Goods_No As ID INTO [{0}] FROM [{1}]", sortTable, tmpTable1);
                da.ExecuteNonQuery(strSQL);
                DataTable tbSizeClass = Generic.GetSizeTable(da, sortTable);
                //统一以表名辨认, 因此可以删掉
                if (tbSizeClass.DataSet != null) tbSizeClass.DataSet.Tables.Remove(tbSizeClass);
                // Callers find this table by the name "SizeClass", not by its position.
                tbSizeClass.TableName = "SizeClass";
                result.Tables.Add(tbSizeClass);
            }

            return result;
        }

        /// <summary>
        /// 构建空数据表
        /// </summary>
        private void BuildEmptyData(string dataTable)
        {
            // Creates the staging table with the exact column types every insert expects, using
            // SELECT ... INTO against real tables so BillID, BillDate, Goods_No, ColorID, Long and
            // S1..Sn inherit their source types.
            StringBuilder tmpSB = new StringBuilder();

            tmpSB.Length = 0;
            string tmpString;
            for (int i = 1; i <= intSizeCount; i++)
            {
                tmpSB.AppendFormat(", S{0}", i.ToString());
            }

            tmpString = tmpSB.ToString();

            tmpSB.Length = 0;
            // TOP 0 copies only the shape. The CAST('' AS VARCHAR(n)) columns fix the text widths,
            // so values longer than those widths do not fit these columns, such as a remark past
            // 200 characters.
            tmpSB.AppendLine(" SELECT TOP 0 A.SortingID As BillID");
            tmpSB.AppendLine("      , CAST('' AS VARCHAR(20)) As BillTypeName");
            tmpSB.AppendLine("      , Sorting_Date As BillDate, CAST('' AS VARCHAR(50)) As DeliveryItemID");
            tmpSB.AppendLine("      , CAST('' As VARCHAR(50)) As DeliveryItemName");
            tmpSB.AppendLine("      , CAST('' AS VARCHAR(50)) As ReceiveItemID");
            tmpSB.AppendLine("      , CAST('' As VARCHAR(50)) As ReceiveItemName");
            tmpSB.AppendLine("      , CAST('' As VARCHAR(200)) As Remark ");
            // With intSizeCount 2, tmpString is ", S1, S2"; those bare columns resolve to the
            // Sorting tables in the FROM list, which supply the size column types.
            tmpSB.AppendLine("      , CAST('' As VARCHAR(50)) As BoxNo, CAST('' As VARCHAR(20)) As Manual_ID , B.Goods_No, C.ColorID, C.Long" + tmpString);
            tmpSB.AppendLine(" INTO [" + dataTable + "]");
            // The comma join is never evaluated for rows because of TOP 0; it exists only so every
            // selected column has a source.
            tmpSB.AppendLine(" FROM Sorting A, SortingGoods B, SortingDetail C");

            tmpSB.AppendLine();
            // The index covers the columns GetResult groups on. It is sent in the same batch,
            // after the SELECT ... INTO that creates the table.
            tmpSB.AppendLine(" CREATE NONCLUSTERED INDEX [IX_MultipleFields] ON [dbo].[" + dataTable + "] ( BillID, BillTypeName, BillDate, DeliveryItemID, DeliveryItemName, ReceiveItemID, ReceiveItemName, Remark, BoxNo, Goods_No, ColorID, Long ) ON [PRIMARY]");

            da.ExecuteNonQuery(tmpSB.ToString());
        }

        /// <summary>
        /// 将数据写入表
        /// </summary>
        private void InsertSortingData(string dataTable)
        {
            // Appends sorting-bill box lines. The sender is the sorting warehouse and the receiver
            // is the customer. The bill ID, date, posted-date, goods, customer and
            // delivery-warehouse filters narrow the rows.
            StringBuilder tmpSB = new StringBuilder();
            StringBuilder tmpISNULLSB = new StringBuilder();

            tmpSB.Length = 0;
            tmpISNULLSB.Length = 0;

            //拼成列名
            for (int i = 1; i <= intSizeCount; i++)
            {
                // With intSizeCount 2, tmpString is ", S1, S2" and tmpISNULLString is ",
                // ISNULL(S1,0) AS S1, ISNULL(S2,0) AS S2". Nulls become 0 so the later SUMs and
                // the quantity total stay numeric.
                tmpSB.AppendFormat(", S{0}", i.ToString());
                tmpISNULLSB.AppendFormat(", ISNULL(S{0},0) AS S{0}", i.ToString());
            }
            string tmpString = tmpSB.ToString();
            string tmpISNULLString = tmpISNULLSB.ToString();


            tmpSB.Length = 0;

            //配货单
            tmpSB.AppendLine(" INSERT INTO " + dataTable + "( BillID, BillTypeName, BillDate, DeliveryItemID, DeliveryItemName, ");
            // The column list is given explicitly, so the order of the select below must match it
            // one for one, ending with the S columns.
            tmpSB.AppendLine("      ReceiveItemID, ReceiveItemName, Remark, BoxNo,Manual_ID,Goods_No, ColorID, Long " + tmpString + " )");
            // The bill type name is stored as a literal, so each bill kind in the staging table
            // can be told apart by BillTypeName.
            tmpSB.AppendLine(" SELECT A.AccBillNo, '配货单', D.Sorting_Date, D.Warehouse_No, W.Warehouse_Na, ");
            // Remark is cast to VARCHAR(200) to match the staging column.
            tmpSB.AppendLine("        D.Customer_ID, CT.Abbrev, CAST(D.Remark As VARCHAR(200)), ");
            // The unqualified S columns come from BoxDetail C, the only size source in this join.
            tmpSB.AppendLine("        A.BoxNo, Boxes.Manual_ID,C.Goods_No, C.ColorID, C.Long" + tmpISNULLString);
            tmpSB.AppendLine(" FROM BoxBill A ");
            tmpSB.AppendLine("      INNER JOIN Sorting D ON A.AccBillNo = D.SortingID");
            tmpSB.AppendLine("      INNER JOIN BoxDetail C ON A.BoxNo = C.BoxNo");
            // Boxes is left joined here, so a missing Boxes row leaves Manual_ID null instead of
            // dropping the line; GetResult's inner join on Boxes is where such lines disappear.
            tmpSB.AppendLine("      LEFT  JOIN Boxes boxes ON A.BoxNo = boxes.BoxNo");

            tmpSB.AppendLine("      LEFT  JOIN Warehouse W ON D.Warehouse_No = W.Warehouse_No");
            tmpSB.AppendLine("      LEFT  JOIN Customer CT ON D.Customer_ID = CT.Customer_ID");
            // BoxBill links a box to the bill it was packed for; AccBillType picks the links that
            // belong to sorting bills.
            tmpSB.AppendLine(" WHERE A.AccBillType = 'WareSorting' ");

            // Holds only the parameters whose clauses are appended, so the command text and the
            // parameter list stay in step.
            List<IDataParameter> dbParameter = new List<IDataParameter>();

            // Filter table names are spliced into the text, while the user's values below go in as
            // parameters.
            if (!String.IsNullOrEmpty(tbDeliveryWarehouseFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbDeliveryWarehouseFilter + " WHERE D.Warehouse_No = ID )");
            if (!string.IsNullOrEmpty(billID))
            {
                tmpSB.AppendLine(" AND D.SortingID LIKE @BillID");
                dbParameter.Add(new SqlParameter("@BillID", "%" + billID + "%"));
            }

            // The start bound is compared with >= at midnight, so the whole start day is included.
            if (beginBillDate != DateTime.MaxValue && beginBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Sorting_Date >= @BeginBillDate");
                IDataParameter parameter = da.AddParameter("@BeginBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginBillDate.Date;
                dbParameter.Add(parameter);
            }
            // The end bound becomes "< next midnight": an end of day D turns into D+1 at 00:00, so
            // rows at any time on D are kept. AddDays(1) on a date one day below MaxValue would
            // overflow; the MaxValue check itself only skips the unset case.
            if (endBillDate != DateTime.MaxValue && endBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Sorting_Date < @EndBillDate");
                IDataParameter parameter = da.AddParameter("@EndBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endBillDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }

            // Posted dates use the same day-inclusive rule on D.PostedDate.
            if (beginPostedDate != DateTime.MaxValue && beginPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate >= @BeginPostedDate");
                IDataParameter parameter = da.AddParameter("@BeginPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginPostedDate.Date;
                dbParameter.Add(parameter);
            }
            if (endPostedDate != DateTime.MaxValue && endPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate < @EndPostedDate");
                IDataParameter parameter = da.AddParameter("@EndPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endPostedDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }

            // The goods filter tests the box line's goods, not the bill header.
            if (!string.IsNullOrEmpty(tbGoodsFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbGoodsFilter + " WHERE C.Goods_No = ID )");
            // For this bill kind the receiver is a customer, so the customer filter applies to
            // D.Customer_ID.
            if (!string.IsNullOrEmpty(tbCustomerFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbCustomerFilter + " WHERE D.Customer_ID = ID )");

            // Text plus the collected parameters run through DataAccess.CommandStruct, so bill ID
            // and dates are bound rather than pasted in.
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandType = CommandType.Text;
            cs.CommandText = tmpSB.ToString();
            cs.Parameters = dbParameter.ToArray();
            da.ExecuteNonQuery(cs);
        }

        /// <summary>
        /// Appends box lines from warehouse apply-out bills. The sender is the out warehouse and
        /// the receiver is the in warehouse, and the estimated date stands in as BillDate.
        /// </summary>
        private void InsertApplyOutData(string dataTable)
        {
            StringBuilder tmpSB = new StringBuilder();
            StringBuilder tmpISNULLSB = new StringBuilder();

            tmpSB.Length = 0;
            tmpISNULLSB.Length = 0;

            //拼成列名
            for (int i = 1; i <= intSizeCount; i++)
            {
                tmpSB.AppendFormat(", S{0}", i.ToString());
                tmpISNULLSB.AppendFormat(", ISNULL(S{0},0) AS S{0}", i.ToString());
            }
            string tmpString = tmpSB.ToString();
            string tmpISNULLString = tmpISNULLSB.ToString();


            tmpSB.Length = 0;

            //仓库调出通知单
            tmpSB.AppendLine(" INSERT INTO " + dataTable + "( BillID, BillTypeName, BillDate, DeliveryItemID, DeliveryItemName, ");
            tmpSB.AppendLine("      ReceiveItemID, ReceiveItemName, Remark, BoxNo,Manual_ID, Goods_No, ColorID, Long " + tmpString + " )");
            // Both sides are warehouses, so the Warehouse table is joined twice, as W1 and W2.
            tmpSB.AppendLine(" SELECT A.AccBillNo, '仓库调出通知单', D.Esti_Date, D.TOutWarehouse_No, W1.Warehouse_Na, ");
            tmpSB.AppendLine("        D.TinWarehouse_No, W2.Warehouse_Na, CAST(D.Remark As VARCHAR(200)), ");
            tmpSB.AppendLine("        A.BoxNo,Boxes.Manual_ID, C.Goods_No, C.ColorID, C.Long" + tmpISNULLString);
            tmpSB.AppendLine(" FROM BoxBill A ");
            tmpSB.AppendLine("      INNER JOIN ApplyOut D ON A.AccBillNo = D.ApplyOutID");
            tmpSB.AppendLine("      INNER JOIN BoxDetail C ON A.BoxNo = C.BoxNo");
            tmpSB.AppendLine("      LEFT  JOIN Boxes boxes ON A.BoxNo = boxes.BoxNo");

            tmpSB.AppendLine("      LEFT  JOIN Warehouse W1 ON D.TOutWarehouse_No = W1.Warehouse_No");
            tmpSB.AppendLine("      LEFT  JOIN Warehouse W2 ON D.TinWarehouse_No = W2.Warehouse_No");
            tmpSB.AppendLine(" WHERE A.AccBillType = 'WareApplyOut' ");

            List<IDataParameter> dbParameter = new List<IDataParameter>();

            // The delivery-warehouse filter tests the out warehouse, and the plain warehouse
            // filter below tests the in warehouse.
            if (!String.IsNullOrEmpty(tbDeliveryWarehouseFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbDeliveryWarehouseFilter + " WHERE D.TOutWarehouse_No = ID )");
            if (!string.IsNullOrEmpty(billID))
            {
                tmpSB.AppendLine(" AND D.ApplyOutID LIKE @BillID");
                dbParameter.Add(new SqlParameter("@BillID", "%" + billID + "%"));
            }

            if (beginBillDate != DateTime.MaxValue && beginBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Esti_Date >= @BeginBillDate");
                IDataParameter parameter = da.AddParameter("@BeginBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginBillDate.Date;
                dbParameter.Add(parameter);
            }
            if (endBillDate != DateTime.MaxValue && endBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Esti_Date < @EndBillDate");
                IDataParameter parameter = da.AddParameter("@EndBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endBillDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }

            if (beginPostedDate != DateTime.MaxValue && beginPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate >= @BeginPostedDate");
                IDataParameter parameter = da.AddParameter("@BeginPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginPostedDate.Date;
                dbParameter.Add(parameter);
            }
            if (endPostedDate != DateTime.MaxValue && endPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate < @EndPostedDate");
                IDataParameter parameter = da.AddParameter("@EndPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endPostedDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }

            if (!string.IsNullOrEmpty(tbGoodsFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbGoodsFilter + " WHERE C.Goods_No = ID )");
            // Here tbWarehouseFilter acts as the receiver filter. No customer or supply filter
            // applies to this bill kind.
            if (!string.IsNullOrEmpty(tbWarehouseFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbWarehouseFilter + " WHERE D.TinWarehouse_No = ID )");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandType = CommandType.Text;
            cs.CommandText = tmpSB.ToString();
            cs.Parameters = dbParameter.ToArray();
            da.ExecuteNonQuery(cs);

        }

        /// <summary>
        /// Appends box lines from purchase-return notices. The sender is the warehouse and the
        /// receiver is the supplier, using Esti_Date as BillDate.
        /// </summary>
        private void InsertPuRenoticeData(string dataTable)
        {
            StringBuilder tmpSB = new StringBuilder();
            StringBuilder tmpISNULLSB = new StringBuilder();

            tmpSB.Length = 0;
            tmpISNULLSB.Length = 0;

            //拼成列名
            for (int i = 1; i <= intSizeCount; i++)
            {
                tmpSB.AppendFormat(", S{0}", i.ToString());
                tmpISNULLSB.AppendFormat(", ISNULL(S{0},0) AS S{0}", i.ToString());
            }
            string tmpString = tmpSB.ToString();
            string tmpISNULLString = tmpISNULLSB.ToString();


            tmpSB.Length = 0;

            //采购退货通知单
            tmpSB.AppendLine(" INSERT INTO " + dataTable + "( BillID, BillTypeName, BillDate, DeliveryItemID, DeliveryItemName, ");
            tmpSB.AppendLine("      ReceiveItemID, ReceiveItemName, Remark, BoxNo,Manual_ID, Goods_No, ColorID, Long " + tmpString + " )");
            // The supplier's short name fills ReceiveItemName, so the Supply table is joined as S.
            tmpSB.AppendLine(" SELECT A.AccBillNo, '采购退货通知单', D.Esti_Date, D.Warehouse_No, W.Warehouse_Na, ");
            tmpSB.AppendLine("        D.Supply_No, S.Supply_Abv, CAST(D.Remark As VARCHAR(200)), ");
            tmpSB.AppendLine("        A.BoxNo,Boxes.Manual_ID, C.Goods_No, C.ColorID, C.Long" + tmpISNULLString);
            tmpSB.AppendLine(" FROM BoxBill A ");
            tmpSB.AppendLine("      INNER JOIN PuRenotice D ON A.AccBillNo = D.PuRenoticeID");
            tmpSB.AppendLine("      INNER JOIN BoxDetail C ON A.BoxNo = C.BoxNo");
            tmpSB.AppendLine("      LEFT  JOIN Boxes boxes ON A.BoxNo = boxes.BoxNo");

            tmpSB.AppendLine("      LEFT  JOIN Warehouse W ON D.Warehouse_No = W.Warehouse_No");
            tmpSB.AppendLine("      LEFT  JOIN Supply S ON D.Supply_No = S.Supply_No");
            tmpSB.AppendLine(" WHERE A.AccBillType = 'WarePuRenotice' ");

            List<IDataParameter> dbParameter = new List<IDataParameter>();

            // The delivery-warehouse filter again tests the sending warehouse, as in the sorting
            // insert.
            if (!String.IsNullOrEmpty(tbDeliveryWarehouseFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbDeliveryWarehouseFilter + " WHERE D.Warehouse_No = ID )");
            if (!string.IsNullOrEmpty(billID))
            {
                tmpSB.AppendLine(" AND D.PuRenoticeID LIKE @BillID");
                dbParameter.Add(new SqlParameter("@BillID", "%" + billID + "%"));
            }

            if (beginBillDate != DateTime.MaxValue && beginBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Esti_Date >= @BeginBillDate");
                IDataParameter parameter = da.AddParameter("@BeginBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginBillDate.Date;
                dbParameter.Add(parameter);
            }
            if (endBillDate != DateTime.MaxValue && endBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Esti_Date < @EndBillDate");
                IDataParameter parameter = da.AddParameter("@EndBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endBillDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }

            if (beginPostedDate != DateTime.MaxValue && beginPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate >= @BeginPostedDate");
                IDataParameter parameter = da.AddParameter("@BeginPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginPostedDate.Date;
                dbParameter.Add(parameter);
            }
            if (endPostedDate != DateTime.MaxValue && endPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate < @EndPostedDate");
                IDataParameter parameter = da.AddParameter("@EndPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endPostedDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }

            if (!string.IsNullOrEmpty(tbGoodsFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbGoodsFilter + " WHERE C.Goods_No = ID )");
            // The receiver here is a supplier, so tbSupplyFilter narrows on D.Supply_No.
            if (!string.IsNullOrEmpty(tbSupplyFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbSupplyFilter + " WHERE D.Supply_No = ID )");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandType = CommandType.Text;
            cs.CommandText = tmpSB.ToString();
            cs.Parameters = dbParameter.ToArray();
            da.ExecuteNonQuery(cs);

        }

        /// <summary>
        /// Appends box lines from PuReceipt rows with Type 1. The supplier is the sender and the
        /// warehouse is the receiver, the reverse of the purchase-return insert.
        /// </summary>
        private void InsertWarePuReceiptData(string dataTable)
        {
            StringBuilder tmpSB = new StringBuilder();
            StringBuilder tmpISNULLSB = new StringBuilder();

            tmpSB.Length = 0;
            tmpISNULLSB.Length = 0;

            //拼成列名
            for (int i = 1; i <= intSizeCount; i++)
            {
                tmpSB.AppendFormat(", S{0}", i.ToString());
                tmpISNULLSB.AppendFormat(", ISNULL(S{0},0) AS S{0}", i.ToString());
            }
            string tmpString = tmpSB.ToString();
            string tmpISNULLString = tmpISNULLSB.ToString();


            tmpSB.Length = 0;

            //厂家来货单
            tmpSB.AppendLine(" INSERT INTO " + dataTable + "( BillID, BillTypeName, BillDate, DeliveryItemID, DeliveryItemName, ");
            tmpSB.AppendLine("      ReceiveItemID, ReceiveItemName, Remark, BoxNo,Manual_ID, Goods_No, ColorID, Long " + tmpString + " )");
            // Sender and receiver are swapped relative to the return notice: Supply_No fills the
            // Delivery columns and Warehouse_No fills the Receive columns.
            tmpSB.AppendLine(" SELECT A.AccBillNo, '厂家来货单', D.Receipt_Date, D.Supply_No, S.Supply_Abv,");
            tmpSB.AppendLine("        D.Warehouse_No, W.Warehouse_Na, CAST(D.Remark As VARCHAR(200)), ");
            tmpSB.AppendLine("        A.BoxNo,Boxes.Manual_ID, C.Goods_No, C.ColorID, C.Long" + tmpISNULLString);
            tmpSB.AppendLine(" FROM BoxBill A ");
            tmpSB.AppendLine("      INNER JOIN PuReceipt D ON A.AccBillNo = D.PuReceiptID");
            tmpSB.AppendLine("      INNER JOIN BoxDetail C ON A.BoxNo = C.BoxNo");
            tmpSB.AppendLine("      LEFT  JOIN Boxes boxes ON A.BoxNo = boxes.BoxNo");

            tmpSB.AppendLine("      LEFT  JOIN Warehouse W ON D.Warehouse_No = W.Warehouse_No");
            tmpSB.AppendLine("      LEFT  JOIN Supply S ON D.Supply_No = S.Supply_No");
            // PuReceipt holds several bill kinds. The pair of AccBillType and D.Type keeps this
            // insert from overlapping the load-in and shou-return inserts, which read the same
            // table.
            tmpSB.AppendLine(" WHERE A.AccBillType = 'WarePureceipt' AND D.Type = 1 ");

            List<IDataParameter> dbParameter = new List<IDataParameter>();

            // The sender is a supplier, so the delivery-supply filter is the one used.
            if (!String.IsNullOrEmpty(tbDeliverySupplyFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbDeliverySupplyFilter + " WHERE D.Supply_No = ID )");
            if (!string.IsNullOrEmpty(billID))
            {
                tmpSB.AppendLine(" AND D.PuReceiptID LIKE @BillID");
                dbParameter.Add(new SqlParameter("@BillID", "%" + billID + "%"));
            }

            if (beginBillDate != DateTime.MaxValue && beginBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Receipt_Date >= @BeginBillDate");
                IDataParameter parameter = da.AddParameter("@BeginBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginBillDate.Date;
                dbParameter.Add(parameter);
            }
            if (endBillDate != DateTime.MaxValue && endBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Receipt_Date < @EndBillDate");
                IDataParameter parameter = da.AddParameter("@EndBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endBillDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }

            if (beginPostedDate != DateTime.MaxValue && beginPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate >= @BeginPostedDate");
                IDataParameter parameter = da.AddParameter("@BeginPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginPostedDate.Date;
                dbParameter.Add(parameter);
            }
            if (endPostedDate != DateTime.MaxValue && endPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate < @EndPostedDate");
                IDataParameter parameter = da.AddParameter("@EndPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endPostedDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }


            if (!string.IsNullOrEmpty(tbGoodsFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbGoodsFilter + " WHERE C.Goods_No = ID )");
            // The warehouse filter tests the receiving warehouse.
            if (!string.IsNullOrEmpty(tbWarehouseFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbWarehouseFilter + " WHERE D.Warehouse_No = ID )");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandType = CommandType.Text;
            cs.CommandText = tmpSB.ToString();
            cs.Parameters = dbParameter.ToArray();
            da.ExecuteNonQuery(cs);

        }

        /// <summary>
        /// Appends box lines from PuReceipt rows with Type 2 and AccBillType WareLoadIn. The
        /// from-warehouse is the sender and the receiving warehouse is the receiver.
        /// </summary>
        private void InsertWareLoadInData(string dataTable)
        {
            StringBuilder tmpSB = new StringBuilder();
            StringBuilder tmpISNULLSB = new StringBuilder();

            tmpSB.Length = 0;
            tmpISNULLSB.Length = 0;

            //拼成列名
            for (int i = 1; i <= intSizeCount; i++)
            {
                tmpSB.AppendFormat(", S{0}", i.ToString());
                tmpISNULLSB.AppendFormat(", ISNULL(S{0},0) AS S{0}", i.ToString());
            }
            string tmpString = tmpSB.ToString();
            string tmpISNULLString = tmpISNULLSB.ToString();


            tmpSB.Length = 0;

            //仓库调入单
            tmpSB.AppendLine(" INSERT INTO " + dataTable + "( BillID, BillTypeName, BillDate, DeliveryItemID, DeliveryItemName, ");
            tmpSB.AppendLine("      ReceiveItemID, ReceiveItemName, Remark, BoxNo,Manual_ID, Goods_No, ColorID, Long " + tmpString + " )");
            // W names the source warehouse and W2 the receiving one; both come from the same
            // Warehouse table.
            tmpSB.AppendLine(" SELECT A.AccBillNo, '仓库调入单', D.Receipt_Date, D.FmWarehouse_No, W.Warehouse_Na,");
            tmpSB.AppendLine("        D.Warehouse_No, W2.Warehouse_Na, CAST(D.Remark As VARCHAR(200)), ");
            tmpSB.AppendLine("        A.BoxNo,Boxes.Manual_ID, C.Goods_No, C.ColorID, C.Long" + tmpISNULLString);
            tmpSB.AppendLine(" FROM BoxBill A ");
            // Same PuReceipt table as the purchase-receipt insert; only the WHERE clause below
            // separates the two.
            tmpSB.AppendLine("      INNER JOIN PuReceipt D ON A.AccBillNo = D.PuReceiptID");
            tmpSB.AppendLine("      INNER JOIN BoxDetail C ON A.BoxNo = C.BoxNo");
            tmpSB.AppendLine("      LEFT  JOIN Boxes boxes ON A.BoxNo = boxes.BoxNo");

            tmpSB.AppendLine("      LEFT  JOIN Warehouse W ON D.FmWarehouse_No = W.Warehouse_No");
            tmpSB.AppendLine("      LEFT  JOIN Warehouse W2 ON D.Warehouse_No = W2.Warehouse_No");
            tmpSB.AppendLine(" WHERE A.AccBillType = 'WareLoadIn' AND D.Type = 2");

            List<IDataParameter> dbParameter = new List<IDataParameter>();

            // The delivery-warehouse filter applies to FmWarehouse_No, the sending side of this
            // bill kind.
            if (!String.IsNullOrEmpty(tbDeliveryWarehouseFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbDeliveryWarehouseFilter + " WHERE D.FmWarehouse_No = ID )");
            if (!string.IsNullOrEmpty(billID))
            {
                // BillID is matched against PuReceiptID, the key shared by all three
                // PuReceipt-based inserts.
                tmpSB.AppendLine(" AND D.PuReceiptID LIKE @BillID");
                dbParameter.Add(new SqlParameter("@BillID", "%" + billID + "%"));
            }

            if (beginBillDate != DateTime.MaxValue && beginBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Receipt_Date >= @BeginBillDate");
                IDataParameter parameter = da.AddParameter("@BeginBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginBillDate.Date;
                dbParameter.Add(parameter);
            }
            if (endBillDate != DateTime.MaxValue && endBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Receipt_Date < @EndBillDate");
                IDataParameter parameter = da.AddParameter("@EndBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endBillDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }

            if (beginPostedDate != DateTime.MaxValue && beginPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate >= @BeginPostedDate");
                IDataParameter parameter = da.AddParameter("@BeginPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginPostedDate.Date;
                dbParameter.Add(parameter);
            }
            if (endPostedDate != DateTime.MaxValue && endPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate < @EndPostedDate");
                IDataParameter parameter = da.AddParameter("@EndPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endPostedDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }


            if (!string.IsNullOrEmpty(tbGoodsFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbGoodsFilter + " WHERE C.Goods_No = ID )");
            if (!string.IsNullOrEmpty(tbWarehouseFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbWarehouseFilter + " WHERE D.Warehouse_No = ID )");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandType = CommandType.Text;
            cs.CommandText = tmpSB.ToString();
            cs.Parameters = dbParameter.ToArray();
            da.ExecuteNonQuery(cs);

        }


        /// <summary>
        /// Appends box lines from PuReceipt rows with Type 3 and AccBillType WareShouReceive. The
        /// customer is the sender and the warehouse is the receiver.
        /// </summary>
        private void InsertWareShouReturnData(string dataTable)
        {
            StringBuilder tmpSB = new StringBuilder();
            StringBuilder tmpISNULLSB = new StringBuilder();

            tmpSB.Length = 0;
            tmpISNULLSB.Length = 0;

            //拼成列名
            for (int i = 1; i <= intSizeCount; i++)
            {
                tmpSB.AppendFormat(", S{0}", i.ToString());
                tmpISNULLSB.AppendFormat(", ISNULL(S{0},0) AS S{0}", i.ToString());
            }
            string tmpString = tmpSB.ToString();
            string tmpISNULLString = tmpISNULLSB.ToString();

            tmpSB.Length = 0;

            //仓库收退货单
            tmpSB.AppendLine(" INSERT INTO " + dataTable + "( BillID, BillTypeName, BillDate, DeliveryItemID, DeliveryItemName, ");
            tmpSB.AppendLine("      ReceiveItemID, ReceiveItemName, Remark, BoxNo,Manual_ID, Goods_No, ColorID, Long " + tmpString + " )");
            // The customer's short name, CT.Abbrev, fills DeliveryItemName, unlike the sorting
            // insert, where the customer is the receiver.
            tmpSB.AppendLine(" SELECT A.AccBillNo, '仓库收退货单', D.Receipt_Date, D.Customer_ID, CT.Abbrev,");
            tmpSB.AppendLine("        D.Warehouse_No, W.Warehouse_Na, CAST(D.Remark As VARCHAR(200)), ");
            tmpSB.AppendLine("        A.BoxNo,Boxes.Manual_ID, C.Goods_No, C.ColorID, C.Long" + tmpISNULLString);
            tmpSB.AppendLine(" FROM BoxBill A ");
            tmpSB.AppendLine("      INNER JOIN PuReceipt D ON A.AccBillNo = D.PuReceiptID");
            tmpSB.AppendLine("      INNER JOIN BoxDetail C ON A.BoxNo = C.BoxNo");
            tmpSB.AppendLine("      LEFT  JOIN Boxes boxes ON A.BoxNo = boxes.BoxNo");

            tmpSB.AppendLine("      LEFT  JOIN Warehouse W ON D.Warehouse_No = W.Warehouse_No");
            tmpSB.AppendLine("      LEFT  JOIN Customer CT ON D.Customer_ID = CT.Customer_ID");
            // D.Type 3 keeps these rows apart from the Type 1 and Type 2 PuReceipt rows taken by
            // the other two inserts.
            tmpSB.AppendLine(" WHERE A.AccBillType = 'WareShouReceive' AND D.Type = 3");

            List<IDataParameter> dbParameter = new List<IDataParameter>();

            // The sending side is a customer, so tbDeliveryCustomerFilter is used here rather than
            // tbCustomerFilter, which only the sorting insert reads.
            if (!String.IsNullOrEmpty(tbDeliveryCustomerFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbDeliveryCustomerFilter + " WHERE D.Customer_ID = ID )");
            if (!string.IsNullOrEmpty(billID))
            {
                tmpSB.AppendLine(" AND D.PuReceiptID LIKE @BillID");
                dbParameter.Add(new SqlParameter("@BillID", "%" + billID + "%"));
            }

            if (beginBillDate != DateTime.MaxValue && beginBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Receipt_Date >= @BeginBillDate");
                IDataParameter parameter = da.AddParameter("@BeginBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginBillDate.Date;
                dbParameter.Add(parameter);
            }
            if (endBillDate != DateTime.MaxValue && endBillDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.Receipt_Date < @EndBillDate");
                IDataParameter parameter = da.AddParameter("@EndBillDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endBillDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }

            if (beginPostedDate != DateTime.MaxValue && beginPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate >= @BeginPostedDate");
                IDataParameter parameter = da.AddParameter("@BeginPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = beginPostedDate.Date;
                dbParameter.Add(parameter);
            }
            if (endPostedDate != DateTime.MaxValue && endPostedDate != DateTime.MinValue)
            {
                tmpSB.AppendLine(" AND D.PostedDate < @EndPostedDate");
                IDataParameter parameter = da.AddParameter("@EndPostedDate", DataAccess.DataType.Date);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = endPostedDate.AddDays(1).Date;
                dbParameter.Add(parameter);
            }


            if (!string.IsNullOrEmpty(tbGoodsFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbGoodsFilter + " WHERE C.Goods_No = ID )");
            // The receiving warehouse is checked against the warehouse filter, as in the other
            // PuReceipt-based inserts.
            if (!string.IsNullOrEmpty(tbWarehouseFilter)) tmpSB.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbWarehouseFilter + " WHERE D.Warehouse_No = ID )");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandType = CommandType.Text;
            cs.CommandText = tmpSB.ToString();
            cs.Parameters = dbParameter.ToArray();
            // Runs against the staging table created by BuildEmptyData. Rows from the earlier
            // inserts stay in place, so the six bill kinds add up in one table before GetResult
            // reads it.
            da.ExecuteNonQuery(cs);
        }
    }
}
