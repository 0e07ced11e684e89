/*
 * Builds the transfer-out tracking report by chaining three kinds of document for the same goods
 * line: transfer-out notices (ApplyOut), warehouse deliveries (Delivery, Type 3) and warehouse
 * receipts (Pureceipt, Type 2). The caller sets DsCondition and UserNo, then calls Calculate.
 * Calculate loads the filters, builds one temp table per document kind (each step filtered by the
 * one before it) and merges them into a single row table keyed by goods, color, long and size. It
 * then groups that table into the paged result set. Every statement runs on the one DataAccess
 * connection held in da, and the temp table names pass between the steps as strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 货品调出单跟踪表(源).
    /// 出货仓库:
    /// 入库仓库:
    /// 货号
    /// 品名
    /// 调出通知单:单号. 日期. 数量. 备注. 仓库调出单:单号. 日期. 数量. 备注. 仓库调入单:单号. 日期. 数量. 备注. 收货差异数
    /// </summary>
    public class RptApplyOutTrack
    {
        /// <summary>
        /// Opened once by InitDataAccess and shared by every query in the run, so the temp tables
        /// made by one step are read by the next over the same connection.
        /// </summary>
        private DataAccess da;
        /// <summary>
        /// Number of size columns, passed to SizeField.GetSizeField when each document's detail
        /// rows are read.
        /// </summary>
        private Int32 intSizeCount;

        /// <summary>
        /// Names of the temp tables holding the permitted warehouse and goods IDs; the Calc methods
        /// add an EXISTS test against each name that is not empty.
        /// </summary>
        private String outWarehouseTable;
        private String inWarehouseTable;
        private String goodsFilterTable;

        /// <summary>
        /// DateTime.MaxValue (or MinValue) means no bound; CalcApplyOutTable only filters on a date
        /// that is neither.
        /// </summary>
        private DateTime beginDate;
        private DateTime endDate;

        /// <summary>
        /// Gives the extra output, group and order columns that GetResult splices into its final
        /// query.
        /// </summary>
        private OutItemHelper outItemHelper;

        private DataSet _DsCondition;
        /// <summary>
        /// Write-only; must be set before Calculate, because InitData reads its Tables with no null
        /// check and would throw a NullReferenceException.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private String _UserNo;
        /// <summary>
        /// Passed to the Generic filter builders so the goods and warehouse lists are limited by
        /// this user's rights.
        /// </summary>
        public String UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void InitDataAccess()
        {
            // The null check lets a second Calculate on the same instance reuse the open
            // connection instead of opening another.
            if (da == null)
            {
                da = new DataAccess();
                // Manual mode with an explicit connection keeps one session for the whole run
                // instead of one per statement.
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                    da.Open();
            }
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            // 初始化连接
            InitDataAccess();

            #region 过滤条件

            // 初始化货号
            goodsFilterTable = String.Empty;
            // Read before the filters so that all three Calc methods see the same size column
            // count.
            intSizeCount = Commons.GetSizeCount();
            // Each optional condition table is passed to the rights filter if present, or null if
            // absent, so the user's rights still apply when nothing was chosen.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column of the filter table, which every EXISTS (... WHERE ... = ID)
            // lookup in the Calc methods probes.
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsFilterTable));

            //初始化调出仓库
            outWarehouseTable = String.Empty;
            // Filters the sending warehouse; CalcApplyOutTable checks it against
            // ApplyOut.TOutWarehouse_No only.
            if (_DsCondition.Tables.Contains("OutWarehouseFilter"))
            {
                outWarehouseTable = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["OutWarehouseFilter"], _UserNo);
            }
            else
            {
                outWarehouseTable = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", outWarehouseTable));

            //初始化入库仓库
            inWarehouseTable = String.Empty;
            // Filters the receiving warehouse; CalcApplyOutTable checks it against
            // ApplyOut.TInWarehouse_No only.
            if (_DsCondition.Tables.Contains("InWarehouseFilter"))
            {
                inWarehouseTable = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["InWarehouseFilter"], _UserNo);
            }
            else
            {
                inWarehouseTable = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", inWarehouseTable));

            // 初始化其它
            beginDate = DateTime.MaxValue;
            // Both bounds start at the no-bound value, so a missing OtherFilter table or a missing
            // DateBegin or DateEnd row leaves that side open.
            endDate = DateTime.MaxValue;

            // 独立选项
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // OtherFilter is a key/value table: the row whose ID is 'DateBegin' or 'DateEnd'
                // holds the date in its Data column, and .Date drops the time.
                DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
                if (drs != null && drs.Length > 0)
                    beginDate = Convert.ToDateTime(drs[0]["Data"]).Date;

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
                if (drs != null && drs.Length > 0)
                    endDate = Convert.ToDateTime(drs[0]["Data"]).Date;
            }

            #endregion

            // 输出项
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算报表数据,输出结果集.
        /// </summary>
        public DataSet Calculate()
        {
            // The order is fixed: InitData fills the fields, deliveries are limited to the chosen
            // notices, receipts to those deliveries, and only then can the three be merged.
            DataSet ds = null;

            InitData();

            // Only notices that pass the date, warehouse and goods filters; the later steps
            // inherit these filters through the ID links.
            String applyOutTable = CalcApplyOutTable();
            // Keeps deliveries whose ApplyOutID appears in the notice table.
            String deliveryTable = CalcDeliveryTable(applyOutTable);
            // Keeps receipts whose DeliveryID appears in the delivery table.
            String pureceiptTable = CalcPureceiptTable(deliveryTable);

            // Merges the three into one row table, pairing each notice with its deliveries and
            // each delivery with its receipts, and fills in dates, remarks and the difference.
            String dataTable = CalcDataTable(applyOutTable, deliveryTable, pureceiptTable);

            ds = GetResult(dataTable);

            return ds;
        }

        /// <summary>
        /// 获取结果
        /// </summary>
        private DataSet GetResult(String dataTable)
        {
            DataSet ds = null;

            StringBuilder sb = new StringBuilder();
            // Each string is trimmed and given a leading ", " if it has none, so it can be
            // appended straight after a fixed column list; an empty string adds nothing.
            String strOutItem = outItemHelper.OutItem.Trim();
            String strGroupItem = outItemHelper.ShortGroupItem.Trim();
            String strOrderItem = outItemHelper.ShortOrderItem.Trim();
            if (!String.IsNullOrEmpty(strOutItem))
            {
                if (!strOutItem.StartsWith(","))
                {
                    strOutItem = ", " + strOutItem;
                }
            }
            if (!String.IsNullOrEmpty(strGroupItem))
            {
                if (!strGroupItem.StartsWith(","))
                {
                    strGroupItem = ", " + strGroupItem;
                }
            }
            if (!String.IsNullOrEmpty(strOrderItem))
            {
                if (!strOrderItem.StartsWith(","))
                {
                    strOrderItem = ", " + strOrderItem;
                }
            }

            // 调整尺码纵向排序
            if (strOutItem.Contains("尺码"))
            {
                // When the output includes size, grouping by S.DisplayIndex and ordering by it
                // instead of A.Size sorts sizes in their dictionary display order, not by text;
                // for example ", A.Size" in the order list becomes ", S.DisplayIndex".
                strGroupItem += ", S.DisplayIndex";
                strOrderItem = strOrderItem.Replace("A.Size", "S.DisplayIndex");
            }

            // The grouped result is written into a new temp table that BuildPageDataTable reads
            // back.
            String tmpTable = Generic.GetTmpTableName();

            sb.Length = 0;
            // The Chinese aliases are the report headers; each document's four columns share a
            // prefix before the $ and differ by the field after it.
            sb.AppendLine(" SELECT A.OutWarehouse_No As 出货仓库, A.OutWarehouse_Na As 出货仓库名称, A.InWarehouse_No As 入库仓库, A.InWarehouse_Na As 入库仓库名称, ");
            sb.AppendLine("        A.Goods_No As 货号, A.Goods_Name As 品名" + strOutItem);
            sb.AppendLine("      , A.ApplyOutID As 调出通知单$单号, A.ApplyOutDate As 调出通知单$日期, SUM(A.ApplyOutQt) As 调出通知单$数量, A.ApplyOutRemark As 调出通知单$备注");
            sb.AppendLine("      , A.DeliveryID As 仓库调出单$单号, A.DeliveryDate As 仓库调出单$日期, SUM(A.DeliveryQt) As 仓库调出单$数量, A.DeliveryRemark As 仓库调出单$备注");
            sb.AppendLine("      , A.PureceiptID As 仓库调入单$单号, A.PureceiptDate As 仓库调入单$日期, SUM(A.PureceiptQt) As 仓库调入单$数量, A.PureceiptRemark As 仓库调入单$备注");
            sb.AppendLine("      , SUM(A.CompareQt) As 收货差异数");
            sb.AppendLine(" INTO " + tmpTable);
            sb.AppendLine(" FROM " + dataTable + " A");
            // The inner join drops merged rows whose Goods_No has no Goods record; the left join
            // to DictSize keeps rows with no size entry, leaving DisplayIndex NULL.
            sb.AppendLine("      INNER JOIN Goods G ON A.Goods_No = G.Goods_No");
            sb.AppendLine("      LEFT  JOIN DictSize S ON G.Size_Class = S.Size_Class AND A.Size = S.Size");
            // Grouping by all three document IDs, dates and remarks keeps each
            // notice/delivery/receipt pairing as its own row; quantities are summed over the
            // color, long and size values not listed in the output items.
            sb.AppendLine(" GROUP BY A.OutWarehouse_No, A.OutWarehouse_Na, A.InWarehouse_No, A.InWarehouse_Na, A.Goods_No, A.Goods_Name,");
            sb.AppendLine("          A.ApplyOutID, A.ApplyOutDate, A.ApplyOutRemark, A.DeliveryID, A.DeliveryDate, A.DeliveryRemark,");
            sb.AppendLine("          A.PureceiptID, A.PureceiptDate, A.PureceiptRemark" + strGroupItem);
            sb.AppendLine(" ORDER BY A.OutWarehouse_No, A.OutWarehouse_Na, A.InWarehouse_No, A.InWarehouse_Na, A.Goods_No, A.Goods_Name" + strOrderItem);
            da.ExecuteNonQuery(sb.ToString());

            // Gets the rows from the temp table through the shared connection and returns them as
            // the DataSet Calculate hands back.
            ds = Generic.BuildPageDataTable(da, tmpTable);

            return ds;
        }

        /// <summary>
        /// 构造计算数据表.
        /// </summary>
        private String CalcDataTable(String applyOutTable, String deliveryTable, String pureceiptTable)
        {
            StringBuilder sb = new StringBuilder();

            // One temp table is created by SELECT INTO and then grown by two INSERTs and filled in
            // by five UPDATEs.
            String dataTable = Generic.GetTmpTableName();

            sb.Length = 0;
            // Starts with one row per notice detail line; the delivery and receipt columns are
            // placeholders to be filled in later.
            sb.AppendLine(" SELECT A.OutWarehouse_No, W1.Warehouse_Na As OutWarehouse_Na, A.InWarehouse_No, W2.Warehouse_Na As InWarehouse_Na, ");
            sb.AppendLine("        A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long, A.Size,");
            sb.AppendLine("        A.ApplyOutID, A.ApplyOutDate, A.Quantity As ApplyOutQt, CAST('' AS VARCHAR(200)) As ApplyOutRemark,");
            // SELECT INTO takes each column's type from its expression, so the CASTs give the
            // placeholders types wide enough for the IDs, dates and quantities written later.
            sb.AppendLine("        CAST('' AS VARCHAR(10)) As DeliveryID, CAST(NULL AS DATETIME) As DeliveryDate, CAST(0 AS INT) As DeliveryQt, CAST('' AS VARCHAR(200)) As DeliveryRemark,");
            sb.AppendLine("        CAST('' AS VARCHAR(10)) As PureceiptID, CAST(NULL AS DATETIME) As PureceiptDate, CAST(0 AS INT) As PureceiptQt, CAST('' AS VARCHAR(200)) As PureceiptRemark,");
            sb.AppendLine("        CAST(0 AS INT) As CompareQt");
            sb.AppendLine(" INTO " + dataTable);
            sb.AppendLine(" FROM " + applyOutTable + " A");
            sb.AppendLine("         LEFT JOIN Warehouse W1 ON A.OutWarehouse_No = W1.Warehouse_No");
            sb.AppendLine("         LEFT JOIN Warehouse W2 ON A.InWarehouse_No = W2.Warehouse_No");
            sb.AppendLine("         LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            sb.AppendLine("         LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Adds a row for each delivery line that cannot be merged into an existing row; its
            // notice date and quantity are NULL and 0, so a notice quantity is summed only once.
            sb.AppendLine(" INSERT INTO " + dataTable + "(OutWarehouse_No, OutWarehouse_Na, InWarehouse_No, InWarehouse_Na, Goods_No, Goods_Name, ");
            sb.AppendLine("            ColorID, Color, Long, Size, ApplyOutID, ApplyOutDate, ApplyOutQt, DeliveryID, DeliveryDate, DeliveryQt, ");
            sb.AppendLine("            PureceiptID, PureceiptDate, PureceiptQt )");
            sb.AppendLine(" SELECT A.OutWarehouse_No, W1.Warehouse_Na As OutWarehouse_Na, A.InWarehouse_No, W2.Warehouse_Na As InWarehouse_Na, ");
            sb.AppendLine("        A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long, A.Size,");
            sb.AppendLine("        A.ApplyOutID, CAST(NULL AS DATETIME) As ApplyOutDate, CAST(0 AS INT) As ApplyOutQt,");
            sb.AppendLine("        A.DeliveryID, A.DeliveryDate, A.Quantity As DeliveryQt, ");
            sb.AppendLine("        CAST('' AS VARCHAR(10)) As PureceiptID, CAST(NULL AS DATETIME) As PureceiptDate, CAST(0 AS INT) As PureceiptQt");
            sb.AppendLine(" FROM " + deliveryTable + " A");
            sb.AppendLine("         LEFT JOIN Warehouse W1 ON A.OutWarehouse_No = W1.Warehouse_No");
            sb.AppendLine("         LEFT JOIN Warehouse W2 ON A.InWarehouse_No = W2.Warehouse_No");
            sb.AppendLine("         LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            sb.AppendLine("         LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
            // A delivery line is added when no row has the same ApplyOutID and goods key, or when
            // another delivery for that key has a lower DeliveryID. So only the lowest-ID delivery
            // of a matched key is left for the UPDATE. Example: notice N with deliveries D1 and D2
            // for one item gives one N row and one extra D2 row. Keys compare with =, so a NULL
            // Long or Size never matches.
            sb.AppendLine(" WHERE NOT EXISTS( SELECT 1 ");
            sb.AppendLine("                   FROM " + dataTable);
            sb.AppendLine("                   WHERE A.ApplyOutID = ApplyOutID AND A.Goods_No = Goods_No");
            sb.AppendLine("                   AND A.ColorID = ColorID AND A.Long = Long AND A.Size = Size )");
            sb.AppendLine("    OR EXISTS( SELECT 1 FROM " + deliveryTable + " WHERE A.ApplyOutID = ApplyOutID AND A.Goods_No = Goods_No");
            sb.AppendLine("                   AND A.ColorID = ColorID AND A.Long = Long AND A.Size = Size AND DeliveryID < A.DeliveryID )");
            da.ExecuteNonQuery(sb.ToString());

            // 更新单据信息
            sb.Length = 0;
            // Writes the lowest-ID delivery of each key into the notice row for that key whose
            // DeliveryID is still empty; rows inserted above already carry a DeliveryID and are
            // left as they are.
            sb.AppendLine(" UPDATE A SET DeliveryID = B.DeliveryID, DeliveryDate = B.DeliveryDate, DeliveryQt = B.Quantity");
            sb.AppendLine(" FROM " + dataTable + " A");
            sb.AppendLine("       INNER JOIN " + deliveryTable + " B ON A.ApplyOutID = B.ApplyOutID AND A.Goods_No = B.Goods_No ");
            sb.AppendLine("          AND A.ColorID = B.ColorID AND A.Long = B.Long AND A.Size = B.Size");
            sb.AppendLine("          AND A.DeliveryID = '' AND NOT EXISTS( SELECT 1 FROM " + deliveryTable + " WHERE B.ApplyOutID = ApplyOutID AND B.Goods_No = Goods_No");
            sb.AppendLine("          AND B.ColorID = ColorID AND B.Long = Long AND B.Size = Size AND DeliveryID < B.DeliveryID )");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Same merge one level down, keyed by DeliveryID: receipt lines that cannot fill an
            // existing row are added with an empty ApplyOutID and zero notice and delivery
            // quantities.
            sb.AppendLine(" INSERT INTO " + dataTable + "(OutWarehouse_No, OutWarehouse_Na, InWarehouse_No, InWarehouse_Na, Goods_No, Goods_Name, ");
            sb.AppendLine("            ColorID, Color, Long, Size, ApplyOutID, ApplyOutDate, ApplyOutQt, DeliveryID, DeliveryDate, DeliveryQt, ");
            sb.AppendLine("            PureceiptID, PureceiptDate, PureceiptQt )");
            sb.AppendLine(" SELECT A.OutWarehouse_No, W1.Warehouse_Na As OutWarehouse_Na, A.InWarehouse_No, W2.Warehouse_Na As InWarehouse_Na, ");
            sb.AppendLine("        A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long, A.Size,");
            sb.AppendLine("        CAST('' AS VARCHAR(10)) As ApplyOutID, CAST(NULL AS DATETIME) As ApplyOutDate, CAST(0 AS INT) As ApplyOutQt, ");
            sb.AppendLine("        A.DeliveryID, CAST(NULL AS DATETIME) As DeliveryDate, CAST(0 AS INT) As DeliveryQt, ");
            sb.AppendLine("        A.PureceiptID, A.PureceiptDate, A.Quantity As PureceiptQt");
            sb.AppendLine(" FROM " + pureceiptTable + " A");
            sb.AppendLine("         LEFT JOIN Warehouse W1 ON A.OutWarehouse_No = W1.Warehouse_No");
            sb.AppendLine("         LEFT JOIN Warehouse W2 ON A.InWarehouse_No = W2.Warehouse_No");
            sb.AppendLine("         LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            sb.AppendLine("         LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
            // A receipt line is added when no row has its DeliveryID and goods key, or when a
            // lower PureceiptID exists for that key; the lowest one is left for the UPDATE below.
            sb.AppendLine(" WHERE NOT EXISTS( SELECT 1 ");
            sb.AppendLine("                   FROM " + dataTable);
            sb.AppendLine("                   WHERE A.DeliveryID = DeliveryID AND A.Goods_No = Goods_No");
            sb.AppendLine("                   AND A.ColorID = ColorID AND A.Long = Long AND A.Size = Size )");
            sb.AppendLine("    OR EXISTS( SELECT 1 FROM " + pureceiptTable + " WHERE A.DeliveryID = DeliveryID AND A.Goods_No = Goods_No");
            sb.AppendLine("                   AND A.ColorID = ColorID AND A.Long = Long AND A.Size = Size AND PureceiptID < A.PureceiptID )");
            da.ExecuteNonQuery(sb.ToString());

            // 更新单据信息
            sb.Length = 0;
            // Fills the first receipt into the row that already holds the same DeliveryID and
            // goods key and has no PureceiptID yet; that row may be a notice row that got its
            // delivery in the earlier update.
            sb.AppendLine(" UPDATE A SET PureceiptID = B.PureceiptID, PureceiptDate = B.PureceiptDate, PureceiptQt = B.Quantity");
            sb.AppendLine(" FROM " + dataTable + " A");
            sb.AppendLine("       INNER JOIN " + pureceiptTable + " B ON A.DeliveryID = B.DeliveryID AND A.Goods_No = B.Goods_No ");
            sb.AppendLine("          AND A.ColorID = B.ColorID AND A.Long = B.Long AND A.Size = B.Size");
            sb.AppendLine("          AND A.PureceiptID = '' AND NOT EXISTS( SELECT 1 FROM " + pureceiptTable + " WHERE B.DeliveryID = DeliveryID AND B.Goods_No = Goods_No");
            sb.AppendLine("          AND B.ColorID = ColorID AND B.Long = Long AND B.Size = Size AND PureceiptID < B.PureceiptID )");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Overwrites dates and remarks from the header tables for every row carrying the ID,
            // including extra delivery rows whose ApplyOutDate was inserted as NULL; a NULL remark
            // becomes an empty string.
            sb.AppendLine(" UPDATE A SET ApplyOutDate = B.Esti_Date, ApplyOutRemark = CAST(ISNULL(B.Remark,'') As VARCHAR(200))");
            sb.AppendLine(" FROM " + dataTable + " A INNER JOIN ApplyOut B ON A.ApplyOutID = B.ApplyOutID");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Receipt-only rows carry their DeliveryID, so they also get the delivery date and
            // remark here.
            sb.AppendLine(" UPDATE A SET DeliveryDate = B.Delivery_Date, DeliveryRemark = CAST(ISNULL(B.Remark,'') As VARCHAR(200))");
            sb.AppendLine(" FROM " + dataTable + " A INNER JOIN Delivery B ON A.DeliveryID = B.DeliveryID");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Rows whose PureceiptID is empty match no receipt and keep a NULL date; the remark
            // column on the inserted rows was never listed, so it stays NULL there.
            sb.AppendLine(" UPDATE A SET PureceiptDate = B.Receipt_Date, PureceiptRemark = CAST(ISNULL(B.Remark,'') As VARCHAR(200))");
            sb.AppendLine(" FROM " + dataTable + " A INNER JOIN Pureceipt B ON A.PureceiptID = B.PureceiptID");
            da.ExecuteNonQuery(sb.ToString());

            // 计算收货差异数
            String strSQL = String.Format("UPDATE [{0}] SET CompareQt = ISNULL(DeliveryQt,0) - ISNULL(PureceiptQt,0)", dataTable);
            // Runs on every row, including inserted rows whose CompareQt was NULL. Example:
            // delivered 10 and received 8 gives 2; a row holding only a later receipt of 5 gives
            // -5.
            da.ExecuteNonQuery(strSQL);
            return dataTable;
        }

        /// <summary>
        /// 计算仓库调出单汇总表
        /// </summary>
        private String CalcDeliveryTable(String applyOutTable)
        {
            // tmpTable holds the raw lines with one column per size; sumTable is the converted
            // table that is returned.
            String sumTable = Generic.GetTmpTableName();
            String tmpTable = Generic.GetTmpTableName();

            StringBuilder sb = new StringBuilder();
            // Gives the list of size columns for the detail select; its exact columns depend on
            // intSizeCount.
            String strSizeField = SizeField.GetSizeField(intSizeCount, String.Empty, String.Empty);
            sb.Length = 0;
            sb.AppendLine(" SELECT A.ApplyOutID, A.DeliveryID, A.Delivery_Date As DeliveryDate, A.Warehouse_No As OutWarehouse_No, A.ToWarehouse_No As InWarehouse_No, ");
            sb.AppendLine("        B.Goods_No, C.ColorID, C.Long, " + strSizeField);
            sb.AppendLine(" INTO " + tmpTable);
            sb.AppendLine(" FROM Delivery A");
            sb.AppendLine("      INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            sb.AppendLine("      INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID");
            // Only Type 3 deliveries are read; the warehouse and date filters are not repeated, so
            // a delivery is kept through its link to a chosen notice alone.
            sb.AppendLine(" WHERE A.Type = 3 ");
            // This is the only link to the notice step: a delivery with no ApplyOutID in that
            // table is left out.
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM [" + applyOutTable + "] WHERE A.ApplyOutID = ApplyOutID )");
            // The goods filter is applied again here, since a delivery may contain goods that were
            // not on the filtered notice lines.
            if (!String.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + goodsFilterTable + "] WHERE B.Goods_No = ID )");
            da.ExecuteNonQuery(sb.ToString());

            // 将数据行转列
            Generic.AlterRowToCol(da, tmpTable, sumTable);

            sb.Length = 0;
            // Clustered on DeliveryID, which the receipt step's EXISTS and the merge joins look
            // up.
            sb.AppendLine(" CREATE CLUSTERED INDEX [IX_DeliveryID] ON [dbo].[" + sumTable + "] ( DeliveryID ) ON [PRIMARY]");
            da.ExecuteNonQuery(sb.ToString());

            return sumTable;
        }

        /// <summary>
        /// 计算仓库调入单汇总表
        /// </summary>
        private String CalcPureceiptTable(String deliveryTable)
        {
            String sumTable = Generic.GetTmpTableName();
            String tmpTable = Generic.GetTmpTableName();

            StringBuilder sb = new StringBuilder();
            String strSizeField = SizeField.GetSizeField(intSizeCount, String.Empty, String.Empty);
            sb.Length = 0;
            // The receipt's FmWarehouse_No is its sending side and its Warehouse_No the receiving
            // side, to line up with the OutWarehouse_No and InWarehouse_No used in the other
            // steps.
            sb.AppendLine(" SELECT A.DeliveryID, A.PureceiptID, A.Receipt_Date As PureceiptDate, A.FmWarehouse_No As OutWarehouse_No, A.Warehouse_No As InWarehouse_No, ");
            sb.AppendLine("        B.Goods_No, C.ColorID, C.Long, " + strSizeField);
            sb.AppendLine(" INTO " + tmpTable);
            sb.AppendLine(" FROM Pureceipt A");
            sb.AppendLine("      INNER JOIN PureceiptSSGoods B ON A.PureceiptID = B.PureceiptID");
            sb.AppendLine("      INNER JOIN PureceiptSSDetail C ON B.PureceiptSSGoodsID = C.PureceiptSSGoodsID");
            // Only Type 2 receipts, kept through their DeliveryID link alone.
            sb.AppendLine(" WHERE A.Type = 2 ");
            sb.AppendLine("   AND EXISTS( SELECT 1 FROM [" + deliveryTable + "] WHERE A.DeliveryID = DeliveryID )");
            if (!String.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + goodsFilterTable + "] WHERE B.Goods_No = ID )");
            da.ExecuteNonQuery(sb.ToString());

            // 将数据行转列
            Generic.AlterRowToCol(da, tmpTable, sumTable);

            sb.Length = 0;
            // Clustered on PureceiptID, for the merge steps that look receipts up by ID.
            sb.AppendLine(" CREATE CLUSTERED INDEX [IX_PureceiptID] ON [dbo].[" + sumTable + "] ( PureceiptID ) ON [PRIMARY]");
            da.ExecuteNonQuery(sb.ToString());

            return sumTable;
        }

        /// <summary>
        /// 计算调出通知单表
        /// </summary>
        private String CalcApplyOutTable()
        {
            String sumTable = Generic.GetTmpTableName();
            String tmpTable = Generic.GetTmpTableName();

            StringBuilder sb = new StringBuilder();
            String strSizeField = SizeField.GetSizeField(intSizeCount, String.Empty, String.Empty);
            sb.Length = 0;
            // The size columns come from the detail lines; after the conversion the merge reads
            // Size and Quantity as one row per size.
            sb.AppendLine(" SELECT A.ApplyOutID, A.Esti_Date As ApplyOutDate, A.TOutWarehouse_No As OutWarehouse_No, A.TInWarehouse_No As InWarehouse_No, ");
            sb.AppendLine("        B.Goods_No, C.ColorID, C.Long, " + strSizeField);
            sb.AppendLine(" INTO " + tmpTable);
            sb.AppendLine(" FROM ApplyOut A");
            sb.AppendLine("      INNER JOIN ApplyOutGoods B ON A.ApplyOutID = B.ApplyOutID");
            sb.AppendLine("      INNER JOIN ApplyOutDetail C ON B.ApplyOutGoodsID = C.ApplyOutGoodsID");
            // Only posted notices are read; the rest of the WHERE clause is built from the filters
            // that are set.
            sb.AppendLine(" WHERE A.Posted = 1");
            // Both dates are sent as parameters; the half-open range keeps Esti_Date from the
            // start of beginDate up to, but not including, the day after endDate.
            if (beginDate != DateTime.MinValue && beginDate != DateTime.MaxValue)
                sb.AppendLine(" AND Esti_Date >= @BeginDate");
            if (endDate != DateTime.MinValue && endDate != DateTime.MaxValue)
                sb.AppendLine(" AND Esti_Date < @EndDate");
            // Each filter is added only when its table name is not empty.
            if (!String.IsNullOrEmpty(outWarehouseTable))
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + outWarehouseTable + "] WHERE A.TOutWarehouse_No = ID )");
            if (!String.IsNullOrEmpty(inWarehouseTable))
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + inWarehouseTable + "] WHERE A.TInWarehouse_No = ID )");
            if (!String.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + goodsFilterTable + "] WHERE B.Goods_No = ID )");
            // 参数
            IDbDataParameter param = null;
            List<IDbDataParameter> paramList = new List<IDbDataParameter>();
            // The parameters are added under the same conditions as the clauses above, so each @
            // name in the SQL has a value.
            if (beginDate != DateTime.MinValue && beginDate != DateTime.MaxValue)
            {
                param = da.AddParameter("@BeginDate", DataAccess.DataType.Date);
                param.Value = beginDate.Date;
                paramList.Add(param);
            }
            if (endDate != DateTime.MinValue && endDate != DateTime.MaxValue)
            {
                param = da.AddParameter("@EndDate", DataAccess.DataType.Date);
                // Moving the bound one day ahead with < keeps notices timed late on the end day;
                // for end day D the test is Esti_Date < D + 1 at midnight.
                param.Value = endDate.AddDays(1).Date;
                paramList.Add(param);
            }
            // Goes through CommandStruct so the date parameters travel with the text; the other
            // Calc methods run plain SQL.
            da.ExecuteNonQuery(new DataAccess.CommandStruct()
            {
                CommandText = sb.ToString(),
                CommandType = CommandType.Text,
                Parameters = paramList.ToArray()
            });

            // 将数据行转列
            Generic.AlterRowToCol(da, tmpTable, sumTable);

            sb.Length = 0;
            // Clustered on ApplyOutID, which the delivery step's EXISTS and the merge joins look
            // up.
            sb.AppendLine(" CREATE CLUSTERED INDEX [IX_ApplyOutID] ON [dbo].[" + sumTable + "] ( ApplyOutID ) ON [PRIMARY]");
            da.ExecuteNonQuery(sb.ToString());

            return sumTable;
        }
    }
}
