/*
 * Builds a delivery-advice tracking report that lines up, per advice, goods, color, length and
 * size, the planned quantity (stage A), boxed quantity (B), shipped quantity (C) and received
 * quantity (E), plus the differences D = A − C and F = C − E. Calculate first runs InitData, which
 * reads the filters in DsCondition into fields and opens one DataAccess connection. It then fills
 * a header table of matching advices and passes it to four detail builders, each writing a work
 * table with S1..Sn size columns. Those tables are merged into a summary table, and display
 * columns are finally selected from it into a paged DataSet. lSizeVertical chooses between keeping
 * sizes as columns and unpivoting them into one row per size, while GetSecondDetail reuses the
 * header and one detail builder to drill into a single source. Both public entry points dispose
 * the connection in a finally block, so each call opens a fresh one through InitData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// The DsCondition and UserNo setters must be assigned before Calculate or GetSecondDetail,
    /// because InitData reads both. The private methods then pass state through the fields below
    /// and through work tables named by Generic.GetTmpTableName, so one instance runs one report at
    /// a time.
    /// </summary>
    public class RptWMS_DeliveryAdviceTrack
    {
        //参数信息
        private int intSizeCount;
        /// <summary>
        /// Name of the work table holding the shipping warehouses the user may see, built by
        /// Generic.GetWarehouseFilterByRight. It stays empty when no condition DataSet is given,
        /// and an empty name drops the matching EXISTS clause in CalculateDeliveryAdvice.
        /// </summary>
        private string warehouseTable;
        /// <summary>
        /// Counterpart of warehouseTable for the receiving warehouse; CalculateDeliveryAdvice
        /// applies it only to 调出通知单 rows, through A.ReceiveWarehouse_No.
        /// </summary>
        private string receiveWarehouseTable;
        /// <summary>
        /// Customer rights table, applied only to 配货单 rows through A.Customer_ID; an empty name
        /// means no customer restriction.
        /// </summary>
        private string customerTable;
        /// <summary>
        /// Supplier rights table, applied only to 采购退货通知单 rows through A.Supply_No.
        /// </summary>
        private string supplyTable;

        //表头信息
        private string deliveryAdviceID;
        /// <summary>
        /// Bill type names taken from the comma list in the BillType row of OtherFilter.
        /// CalculateDeliveryAdvice emits one SELECT block per entry, so an empty list builds no
        /// statement and no header table is created.
        /// </summary>
        private List<string> billType;
        /// <summary>
        /// DateTime.MinValue and DateTime.MaxValue serve as "no bound" markers;
        /// CalculateDeliveryAdvice adds a date condition only when the value is neither of them.
        /// </summary>
        private DateTime BeginDate;
        private DateTime EndDate;

        /// <summary>
        /// Set from the SizeVertical row of OtherFilter. It picks CalculateALLSizeVertical and
        /// CalculateResultSizeVertical over the horizontal pair.
        /// </summary>
        private bool lSizeVertical;  //尺码是否竖排
        /// <summary>
        /// Set by InitData when the OutItem list asks for 吊牌金额. The result builders then emit a
        /// DpAmount column for each stage that carries amounts, instead of a single plain output
        /// column.
        /// </summary>
        private bool lHaveDpAmount = false;
        /// <summary>
        /// Same role as lHaveDpAmount, for 零售金额 and the UnitAmount columns.
        /// </summary>
        private bool lHaveUnitAmount = false;
        /// <summary>
        /// Same role as lHaveDpAmount, for 结算金额 and the BalanceAmount columns.
        /// </summary>
        private bool lHaveBalanceAmount = false;

        /// <summary>
        /// Built from the OutItem rows left after InitData removes the amount names. Its OutItem
        /// string is spliced verbatim into the final SELECT list.
        /// </summary>
        private OutItemHelper outItemHelper;

        /// <summary>
        /// The single DataAccess used by every query in this class. InitData creates it with
        /// ManualConnection and ReleaseConnection disposes it, so every statement of one call runs
        /// over the same connection.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Caller-supplied conditions. OtherFilter and OutItem are read, while WarehouseFilter,
        /// ReceiveWarehouseFilter, CustomerFilter and SupplyFilter are optional. InitData deletes
        /// rows from the OutItem table of this same DataSet object, so the caller's instance is
        /// modified.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set
            {
                _DsCondition = value;
            }
        }

        private string _UserNo;
        /// <summary>
        /// Passed to every Generic.Get*FilterByRight call, so the rights tables are built for this
        /// user number.
        /// </summary>
        public string UserNo
        {
            set
            {
                _UserNo = value;
            }
        }

        /// <summary>
        /// Prepares all per-run state: it resets the filter table names, opens the connection if
        /// needed, and builds and indexes the rights tables. It then parses OtherFilter into
        /// billType, the dates, deliveryAdviceID and lSizeVertical, and turns amount fields in
        /// OutItem into flags. It must run before any Calculate* step, because those steps read the
        /// fields and the da it sets.
        /// </summary>
        private void InitData()
        {
            // Cleared first so that, without a condition DataSet, the names stay empty and the SQL
            // builders skip every rights EXISTS clause.
            warehouseTable = string.Empty;
            receiveWarehouseTable = string.Empty;
            customerTable = string.Empty;
            supplyTable = string.Empty;

            // A connection is created only when none is held. After ReleaseConnection sets da to
            // null, the next call opens a new one.
            if (da == null)
            {
                da = new Dorvitec.DB.DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                // Opened once here and kept open for every statement of the run, until
                // ReleaseConnection disposes it.
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }

            // Number of size slots. Every size-column list in the SQL below is generated from 1 to
            // this count; for example, 3 gives S1, S2, S3.
            intSizeCount = Commons.GetSizeCount();

            //获取条件信息
            if (_DsCondition != null)
            {
                // When the caller sent a WarehouseFilter table it is passed on; otherwise null is
                // passed with the same user number.
                if (_DsCondition.Tables.Contains("WarehouseFilter"))
                {
                    warehouseTable = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
                }
                else
                {
                    warehouseTable = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
                }
                // Indexes the ID column, because CalculateDeliveryAdvice probes these tables with
                // EXISTS (SELECT 1 ... WHERE ID = ...). Each rights table gets its index right
                // after the helper returns its name.
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", warehouseTable));
            }

            if (_DsCondition != null)
            {
                // The customer rights table follows the same pattern, taking CustomerFilter when
                // present and null otherwise.
                if (_DsCondition.Tables.Contains("CustomerFilter"))
                {
                    customerTable = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
                }
                else
                {
                    customerTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
                }
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", customerTable));
            }

            if (_DsCondition != null)
            {
                // The supplier rights table is built the same way, from SupplyFilter when present.
                if (_DsCondition.Tables.Contains("SupplyFilter"))
                {
                    supplyTable = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
                }
                else
                {
                    supplyTable = Generic.GetSupplyFilterByRight(da, null, _UserNo);
                }
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", supplyTable));
            }

            if (_DsCondition != null)
            {
                // Receiving-warehouse rights use the same warehouse helper as the shipping side,
                // fed from ReceiveWarehouseFilter when present.
                if (_DsCondition.Tables.Contains("ReceiveWarehouseFilter"))
                {
                    receiveWarehouseTable = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["ReceiveWarehouseFilter"], _UserNo);
                }
                else
                {
                    receiveWarehouseTable = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
                }
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", receiveWarehouseTable));
            }

            // On a reused instance the list is cleared rather than kept, so earlier bill types do
            // not carry into this run.
            if (billType == null)
                billType = new List<string>();
            else
                billType.Clear();

            // Reset to the no-bound markers and empty defaults; each keeps this value unless
            // OtherFilter supplies a row for it.
            BeginDate = DateTime.MinValue;
            EndDate = DateTime.MaxValue;
            deliveryAdviceID = string.Empty;
            lSizeVertical = false;

            if (_DsCondition != null)
            {
                string sBillType = string.Empty;
                // Each OtherFilter lookup uses only the first row whose ID matches; a missing row
                // leaves the default set above.
                DataRow[] dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillType'");
                if (dr != null)
                {
                    if (dr.Length != 0)
                        sBillType = Convert.ToString(dr[0]["Data"]);
                }
                if (!string.IsNullOrEmpty(sBillType))
                {
                    // Example: Data "配货单, 调出通知单" splits on commas and trims to two entries. An
                    // empty or missing value leaves billType empty.
                    string[] sTemp = sBillType.Split(new char[] { ',' });
                    foreach (string tmp in sTemp)
                        billType.Add(tmp.Trim());
                }

                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'BeginDate'");
                if (dr != null)
                {
                    if (dr.Length != 0)
                        BeginDate = Convert.ToDateTime(dr[0]["Data"]);
                }

                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'EndDate'");
                if (dr != null)
                {
                    if (dr.Length != 0)
                        EndDate = Convert.ToDateTime(dr[0]["Data"]);
                }

                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DeliveryAdviceID'");
                if (dr != null)
                {
                    if (dr.Length != 0)
                        deliveryAdviceID = Convert.ToString(dr[0]["Data"]);
                }

                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'SizeVertical'");
                if (dr != null)
                {
                    if (dr.Length != 0)
                        lSizeVertical = Convert.ToInt32(dr[0]["Data"]) == 1 ? true : false;
                }
            }

            //需要判断是否添加吊牌金额，零售金额，结算金额
            if (_DsCondition != null)
            {
                // Scans the requested output fields for the three amount names. A matching row is
                // deleted so the name is not emitted as a plain column, and its flag is set so the
                // result builders emit that amount per stage. Example: rows 品名, 吊牌金额, 结算金额 leave
                // only 品名 and set lHaveDpAmount and lHaveBalanceAmount. Select() returns an array,
                // so deleting rows during the loop does not disturb it.
                foreach (DataRow rowTmp in _DsCondition.Tables["OutItem"].Select())
                {
                    bool lDel = false;
                    string sCol = rowTmp["FieldName"].ToString().Trim();

                    // Because of the flag check, only the first row with each name counts. A
                    // repeated name stays in OutItem as an ordinary field.
                    if (!lHaveDpAmount)
                    {
                        if (sCol == "吊牌金额")
                        {
                            lHaveDpAmount = true;
                            lDel = true;
                        }
                    }
                    if (!lHaveUnitAmount)
                    {
                        if (sCol == "零售金额")
                        {
                            lHaveUnitAmount = true;
                            lDel = true;
                        }
                    }
                    if (!lHaveBalanceAmount)
                    {
                        if (sCol == "结算金额")
                        {
                            lHaveBalanceAmount = true;
                            lDel = true;
                        }
                    }

                    if (lDel)
                        rowTmp.Delete();
                    // Stops scanning once all three names are found, so any rows after that point
                    // are left untouched.
                    if (lHaveDpAmount && lHaveUnitAmount && lHaveBalanceAmount)
                        break;
                }
                // AcceptChanges removes the rows marked by Delete, so GetOutItem below sees only
                // the remaining fields.
                _DsCondition.Tables["OutItem"].AcceptChanges();
            }
            
            // Built after the deletions, so the amount names reach outItemHelper.OutItem only when
            // they were repeated.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Runs the whole report in a fixed order: the header table, four detail tables (plan,
        /// boxes, delivery, receipt), the merged summary, then the result. Each detail step joins
        /// on the header table and the summary step reads all four, so the steps cannot be
        /// reordered.
        /// </summary>
        public DataSet Calculate()
        {
            DataSet retDataSet = null;
            StringBuilder strBud = new StringBuilder();

            try
            {
                //赋值各种条件
                InitData();

                //获取发货通知表数据
                string deliveryAdviceTable = Generic.GetTmpTableName();
                // Fills the header table; every later step in this method reads from it.
                CalculateDeliveryAdvice(deliveryAdviceTable);

                //获取发货通知单表明细
                string deliveryAdviceDetailTable = Generic.GetTmpTableName();
                // Stage A source: planned lines linked to each advice.
                CalculateDeliveryAdviceDetail(deliveryAdviceDetailTable, deliveryAdviceTable);

                //获取发货箱单明细
                string boxDetailTable = Generic.GetTmpTableName();
                // Stage B source: box contents for each advice.
                CalculateBoxesDetail(boxDetailTable, deliveryAdviceTable);

                //获取配货单表明细
                string deliveryDetailTable = Generic.GetTmpTableName();
                // Stage C source: delivery and purchase-return lines.
                CalculateDeliveryDetail(deliveryDetailTable, deliveryAdviceTable);

                //获取出货单表明细
                string shopTinDetailTable = Generic.GetTmpTableName();
                // Stage E source: receipt lines.
                CalculateShopTinDetail(shopTinDetailTable, deliveryAdviceTable);

                //计算数据
                string sumTable = Generic.GetTmpTableName();
                // The same flag chooses both the summary builder and the result builder. The
                // vertical summary has a [Size] column and no S1..Sn columns, and only
                // CalculateResultSizeVertical reads that shape.
                if (lSizeVertical)
                    CalculateALLSizeVertical(sumTable, deliveryAdviceDetailTable, boxDetailTable, deliveryDetailTable, shopTinDetailTable);
                else
                    CalculateALL(sumTable, deliveryAdviceDetailTable, boxDetailTable, deliveryDetailTable, shopTinDetailTable);

                //返回结果
                if (lSizeVertical)
                    retDataSet = CalculateResultSizeVertical(sumTable);
                else
                    retDataSet = CalculateResult(sumTable);
            }
            finally
            {
                // Runs even when a query throws, so the connection opened in InitData is not left
                // open.
                ReleaseConnection();
            }

            return retDataSet;
        }

        /// <summary>
        /// Disposes the connection and drops da, so that InitData creates a new one next time. It
        /// does nothing when da is already null.
        /// </summary>
        private void ReleaseConnection()
        {
            if (da != null)
            {
                if (da.Connection != null)
                    da.Connection.Dispose();
                da = null;
            }
        }

        //获取发货通知表数据
        private void CalculateDeliveryAdvice(string deliveryAdviceTable)
        {
            StringBuilder strBud = new StringBuilder();

            // These flags only gate the per-type rights clauses below; the shipping-warehouse
            // clause is checked separately through warehouseTable.
            bool exitsCustomer = !string.IsNullOrEmpty(customerTable);           //客户表
            bool exitsSupply = !string.IsNullOrEmpty(supplyTable);               //供应商表
            bool exitsReceiveWarehouse = !string.IsNullOrEmpty(receiveWarehouseTable);     //调出仓库表

            //共通SQL部分
            string sqlCommon = string.Format(@" INSERT INTO [{0}] ( 
                    Warehouse_No, Warehouse_Na, BillType, BillTypeName, 
                    DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, 
                    ReceiveItemID, ReceiveItemName ) ", deliveryAdviceTable);

            // Stays true until the first block is written, and decides between SELECT INTO and the
            // INSERT prefix.
            bool resultTableIsNotExists = true;
           
            strBud.Length = 0;
            foreach (string tmp in billType)
            {
                // A name matching none of the three leaves all three flags false. Its block then
                // carries no Type condition and no per-type rights clause, so it selects advices
                // of any type.
                bool lPeiHuoDan = tmp == "配货单";
                bool lDiaoChuTongZhiDan = tmp == "调出通知单";
                bool lRequisitionTongZhiDan = tmp == "采购退货通知单";

                // The first block skips the INSERT prefix because the table does not exist yet.
                if (!resultTableIsNotExists)
                    strBud.AppendLine(sqlCommon);
                strBud.AppendLine(@" SELECT A.Warehouse_No, W1.Warehouse_Na, A.[Type] As BillType, DL.[Description] As BillTypeName, A.DeliveryAdviceID, A.Manual_ID, A.DeliveryAdviceDate, ");
                // The receiver depends on the advice type: 1 takes the customer, 2 the receiving
                // warehouse, 3 the supplier, and any other type gets NULL from the CASE. Both
                // columns are cast to VARCHAR(50), so the header table has one column type
                // whatever the source.
                strBud.AppendLine(@"        CAST( CASE WHEN A.[Type] = 1 THEN A.Customer_ID WHEN A.[Type] = 2 THEN A.ReceiveWarehouse_No ");
                strBud.AppendLine(@"                   WHEN A.[Type] = 3 THEN A.Supply_No END As VARCHAR(50)) As ReceiveItemID,");
                strBud.AppendLine(@"        CAST( CASE WHEN A.[Type] = 1 THEN CT.Abbrev WHEN A.[Type] = 2 THEN W2.Warehouse_Na ");
                strBud.AppendLine(@"                   WHEN A.[Type] = 3 THEN S.Supply_Abv END As VARCHAR(50)) As ReceiveItemName");
                if (resultTableIsNotExists)
                    strBud.AppendLine(@" INTO " + deliveryAdviceTable);
                strBud.AppendLine(@" FROM WMS_DeliveryAdvice A ");
                // Supplies the display name of the type. The ModuleID condition sits in the ON
                // clause of a LEFT JOIN, so advices without a dictionary row are kept with a NULL
                // name.
                strBud.AppendLine(@"      LEFT JOIN DictLoadBillType DL ON A.[Type] = DL.[Type] AND ModuleID = 'WMS_DeliveryAdvice'");
                strBud.AppendLine(@"      LEFT JOIN Warehouse W1 ON A.Warehouse_No = W1.Warehouse_No");
                strBud.AppendLine(@"      LEFT JOIN Warehouse W2 ON A.ReceiveWarehouse_No = W2.Warehouse_No");
                strBud.AppendLine(@"      LEFT JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                strBud.AppendLine(@"      LEFT JOIN Supply S ON A.Supply_No = S.Supply_No");
                strBud.AppendLine(@" WHERE 1 = 1 ");
                // Contains-match: every advice whose ID includes the text is taken, so "12" also
                // picks "A120". Single quotes are doubled before the text is spliced in.
                if (!string.IsNullOrEmpty(deliveryAdviceID))
                    strBud.AppendLine(" AND A.DeliveryAdviceID LIKE '%" + deliveryAdviceID.Replace("'", "''") + "%'");

                //增加权限
                if (!string.IsNullOrEmpty(warehouseTable))
                    strBud.AppendLine("   AND EXISTS( SELECT 1 FROM " + warehouseTable + " WHERE ID = A.Warehouse_No )");
                if (lPeiHuoDan)
                    strBud.AppendLine("  AND A.[Type] = 1 ");
                if (lPeiHuoDan)
                    if (exitsCustomer)
                        strBud.AppendLine("  AND EXISTS( SELECT 1 FROM " + customerTable + " WHERE ID = A.Customer_ID )");
                if (lDiaoChuTongZhiDan)
                    strBud.AppendLine("  AND A.[Type] = 2 ");
                if (lDiaoChuTongZhiDan)
                    if (exitsReceiveWarehouse)
                        strBud.AppendLine("  AND EXISTS( SELECT 1 FROM " + receiveWarehouseTable + " WHERE ID = A.ReceiveWarehouse_No )");
                if (lRequisitionTongZhiDan)
                    strBud.AppendLine("  AND A.[Type] = 3 ");
                if (lRequisitionTongZhiDan)
                    if (exitsSupply)
                        strBud.AppendLine("  AND A.[Type] = 3 AND EXISTS( SELECT 1 FROM " + supplyTable + " WHERE ID = A.Supply_No )");

                //限定日期
                if (BeginDate != DateTime.MinValue && BeginDate != DateTime.MaxValue)
                {
                    strBud.AppendLine(" AND A.DeliveryAdviceDate >= '" + BeginDate.ToString("yyyy-MM-dd") + "'");
                }
                if (EndDate != DateTime.MinValue && EndDate != DateTime.MaxValue)
                {
                    strBud.AppendLine(" AND A.DeliveryAdviceDate <= '" + EndDate.ToString("yyyy-MM-dd") + "'");
                }
                // After the first pass, later bill types append their rows to the same table.
                resultTableIsNotExists = false;
            }
            // The whole batch runs in one call; with no bill types the batch text is empty.
            da.ExecuteNonQuery(strBud.ToString());
        }

        //获取发货通知单表明细
        private void CalculateDeliveryAdviceDetail(string deliveryAdviceDetailTable, string deliveryAdviceTable)
        {
            StringBuilder strBud = new StringBuilder();
            StringBuilder strSBP1 = new StringBuilder();
            StringBuilder strSBP3 = new StringBuilder();

            strBud.Length = 0;
            // With intSizeCount 3 the loop yields strBDetail ", ISNULL(S1,0) As S1, ISNULL(S2,0)
            // As S2, ISNULL(S3,0) As S3", strSBP1_A "+ISNULL(S1,0)+ISNULL(S2,0)+ISNULL(S3,0)" and
            // strSBP3_P ", S1, S2, S3". The leading plus in strSBP1_A acts as a unary plus after
            // the comma, so the sum forms the Quantity expression.
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
                strSBP1.AppendFormat("+ISNULL(S{0},0)", i.ToString());
                strSBP3.AppendFormat(", S{0}", i.ToString());
            }
            string strSBP3_P = strSBP3.ToString();
            string strBDetail = strBud.ToString();
            string strSBP1_A = strSBP1.ToString();
            strBud.Length = 0;

            //获取订单内容
            //如果是填空单，吊牌价，零售价，结算价有可能不匹配
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, C.SortingID As BillID, A.DeliveryAdviceID, A.Manual_ID, ");
            // Type 1 takes the tag price per receiving customer from vGoodsDpPrice, through
            // ReceiveItemID. A missing price becomes 0.
            strBud.AppendLine(@"        A.DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, C.Goods_No, G.Goods_Name, ISNULL(GD.DpPriceByBatch,0) As DpPrice, ");
            // UnitPrice and the three amounts start as zero NUMERIC(18,4) columns, so SELECT INTO
            // fixes their type for the inserts that follow. The balance price comes from
            // SortingGoods.UnitPrice.
            strBud.AppendLine(@"        CAST(0 AS NUMERIC(18,4)) As UnitPrice, ISNULL(C.UnitPrice,0) As BalancePrice, D.ColorID, GC.Color, D.Long" + strBDetail + "," + strSBP1_A + " As Quantity,");
            strBud.AppendLine(@"        CAST(0 AS NUMERIC(18,4)) As DpAmount, CAST(0 AS NUMERIC(18,4)) As UnitAmount, CAST(0 AS NUMERIC(18,4)) As BalanceAmount");
            strBud.AppendLine(@" INTO " + deliveryAdviceDetailTable);
            strBud.AppendLine(@" FROM [" + deliveryAdviceTable + "] A ");
            strBud.AppendLine(@"      INNER JOIN WMS_DeliveryAdviceSorting B ON A.DeliveryAdviceID = B.DeliveryAdviceID");
            strBud.AppendLine(@"      INNER JOIN SortingGoods C ON B.SortingID = C.SortingID");
            strBud.AppendLine(@"      INNER JOIN SortingDetail D ON C.SortingGoodsID = D.SortingGoodsID");
            strBud.AppendLine(@"      LEFT  JOIN Goods G ON C.Goods_No = G.Goods_No");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsColor GC ON C.Goods_No = GC.Goods_No AND GC.ColorID = D.ColorID");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsDpPrice GD ON A.ReceiveItemID = GD.Customer_ID AND C.Goods_No = GD.Goods_No");
            strBud.AppendLine(@" WHERE A.[BillType] = 1");
            strBud.AppendLine();

            // The column list and the SELECT list must stay in the same order. UnitPrice and
            // UnitAmount are not supplied for these rows.
            strBud.AppendLine(@" INSERT INTO [" + deliveryAdviceDetailTable + @"]( Warehouse_No, Warehouse_Na, BillType, BillTypeName, BillID, ");
            strBud.AppendLine(@"        DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name, ");
            strBud.AppendLine(@"        DpPrice, BalancePrice, ColorID, Color, Long" + strSBP3_P + @", Quantity, DpAmount, BalanceAmount)");
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, C.ApplyOutID, A.DeliveryAdviceID, A.Manual_ID, ");
            // Types 2 and 3 take the tag price from Goods.UnitPrice instead of the per-customer
            // view.
            strBud.AppendLine(@"        A.DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, C.Goods_No, G.Goods_Name, ISNULL(G.UnitPrice,0) As DpPrice,");
            strBud.AppendLine(@"        ISNULL(C.BalancePrice,0) As BalancePrice, D.ColorID, GC.Color, D.Long" + strBDetail + "," + strSBP1_A + @" As Quantity,");
            strBud.AppendLine(@"        CAST(0 AS NUMERIC(18,4)) As DpAmount, CAST(0 AS NUMERIC(18,4)) As BalanceAmount");
            strBud.AppendLine(@" FROM [" + deliveryAdviceTable + "] A ");
            strBud.AppendLine(@"      INNER JOIN WMS_DeliveryAdviceSorting B ON A.DeliveryAdviceID = B.DeliveryAdviceID");
            strBud.AppendLine(@"      INNER JOIN ApplyOutGoods C ON B.SortingID = C.ApplyOutID");
            strBud.AppendLine(@"      INNER JOIN ApplyOutDetail D ON C.ApplyOutGoodsID = D.ApplyOutGoodsID");
            strBud.AppendLine(@"      LEFT  JOIN Goods G ON C.Goods_No = G.Goods_No");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsColor GC ON C.Goods_No = GC.Goods_No AND GC.ColorID = D.ColorID");
            strBud.AppendLine(@" WHERE A.[BillType] = 2");
            strBud.AppendLine();

            strBud.AppendLine(@" INSERT INTO [" + deliveryAdviceDetailTable + @"]( Warehouse_No, Warehouse_Na, BillType, BillTypeName, BillID, ");
            strBud.AppendLine(@"        DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name, ");
            strBud.AppendLine(@"        DpPrice, BalancePrice, ColorID, Color, Long" + strSBP3_P + @", Quantity, DpAmount, BalanceAmount)");
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, C.PuRenoticeID, A.DeliveryAdviceID, A.Manual_ID, ");
            strBud.AppendLine(@"        A.DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, C.Goods_No, G.Goods_Name, ISNULL(G.UnitPrice,0) As DpPrice, ");
            strBud.AppendLine(@"        ISNULL(C.Price,0) As BalancePrice, D.ColorID, GC.Color, D.Long" + strBDetail + "," + strSBP1_A + @" As Quantity, ");
            strBud.AppendLine(@"        CAST(0 AS NUMERIC(18,4)) As DpAmount, CAST(0 AS NUMERIC(18,4)) As BalanceAmount");
            strBud.AppendLine(@" FROM [" + deliveryAdviceTable + "] A ");
            strBud.AppendLine(@"      INNER JOIN WMS_DeliveryAdviceSorting B ON A.DeliveryAdviceID = B.DeliveryAdviceID");
            strBud.AppendLine(@"      INNER JOIN PuRenoticeGoods C ON B.SortingID = C.PuRenoticeID");
            strBud.AppendLine(@"      INNER JOIN PuRenoticeDetail D ON C.PuRenoticeGoodsID = D.PuRenoticeGoodsID");
            strBud.AppendLine(@"      LEFT  JOIN Goods G ON C.Goods_No = G.Goods_No");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsColor GC ON C.Goods_No = GC.Goods_No AND GC.ColorID = D.ColorID");
            strBud.AppendLine(@" WHERE A.[BillType] = 3");
            strBud.AppendLine();

            // Both amounts are Quantity times price for every row; for example, Quantity 5 at
            // DpPrice 120 gives DpAmount 600. UnitAmount is not set here.
            strBud.AppendLine(@" UPDATE [" + deliveryAdviceDetailTable + "] ");
            strBud.AppendLine(@" SET DpAmount = ISNULL(Quantity,0) * ISNULL(DpPrice,0), ");
            strBud.AppendLine(@"     BalanceAmount = ISNULL(Quantity,0) * ISNULL(BalancePrice,0) ");
            da.ExecuteNonQuery(strBud.ToString());
        }

        //获取发货箱单明细
        private void CalculateBoxesDetail(string boxDetailTable, string deliveryAdviceTable)
        {
            StringBuilder strBud = new StringBuilder();
            StringBuilder strSBP1 = new StringBuilder();

            strBud.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
                strSBP1.AppendFormat("+ISNULL(S{0},0)", i.ToString());
            }
            string strBDetail = strBud.ToString();
            string strSBP1_A = strSBP1.ToString();
            strBud.Length = 0;

            //获取订单内容
            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, C.BoxNo As BillID, A.DeliveryAdviceID, A.DeliveryAdviceDate, ");
            // Goods come from BoxDetail (alias D) rather than from a goods-level table as in the
            // other builders.
            strBud.AppendLine(@"        A.Manual_ID, A.ReceiveItemID, A.ReceiveItemName, D.Goods_No, G.Goods_Name, CAST(0 AS NUMERIC(18,4)) As DpPrice, ");
            strBud.AppendLine(@"        CAST(0 AS NUMERIC(18,4)) As UnitPrice, CAST(0 AS NUMERIC(18,4)) As BalancePrice, D.ColorID, GC.Color, D.Long" + strBDetail + "," + strSBP1_A + @" As Quantity,");
            strBud.AppendLine(@"        CAST(0 AS NUMERIC(18,4)) As DpAmount, CAST(0 AS NUMERIC(18,4)) As UnitAmount, CAST(0 AS NUMERIC(18,4)) As BalanceAmount");
            strBud.AppendLine(@" INTO " + boxDetailTable);
            strBud.AppendLine(@" FROM [" + deliveryAdviceTable + "] A ");
            strBud.AppendLine(@"      INNER JOIN Boxes C ON A.DeliveryAdviceID = C.DeliveryAdviceID");
            strBud.AppendLine(@"      INNER JOIN BoxDetail D ON C.BoxNo = D.BoxNo");
            strBud.AppendLine(@"      LEFT  JOIN Goods G ON D.Goods_No = G.Goods_No");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsColor GC ON D.Goods_No = GC.Goods_No AND GC.ColorID = D.ColorID");
            da.ExecuteNonQuery(strBud.ToString());
        }
        
        //获取配货单表明细
        private void CalculateDeliveryDetail(string deliveryDetailTable, string deliveryAdviceTable)
        {
            StringBuilder strBud = new StringBuilder();
            StringBuilder strSBP1 = new StringBuilder();
            StringBuilder strSBP3 = new StringBuilder();

            strBud.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
                strSBP1.AppendFormat("+ISNULL(S{0},0)", i.ToString());
                strSBP3.AppendFormat(", S{0}", i.ToString());
            }
            string strSBP3_P = strSBP3.ToString();
            string strBDetail = strBud.ToString();
            string strSBP1_A = strSBP1.ToString();
            strBud.Length = 0;

            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, DY.DeliveryID AS BillID, A.DeliveryAdviceID, A.Manual_ID, ");
            strBud.AppendLine(@"        A.DeliveryAdviceDate, A.ReceiveItemID, A.ReceiveItemName, C.Goods_No, G.Goods_Name, ");
            // For type 1 the UnitPrice column is read from DeliveryGoods.BalancePrice, and
            // BalancePrice from DeliveryGoods.UnitPrice.
            strBud.AppendLine(@"        ISNULL(GD.DpPriceByBatch,0) As DpPrice, ISNULL(C.BalancePrice,0) As UnitPrice, ISNULL(C.UnitPrice,0) As BalancePrice,");
            strBud.AppendLine(@"        D.ColorID, GC.Color, D.Long" + strBDetail + "," + strSBP1_A + @" As Quantity,");
            strBud.AppendLine(@"        CAST(0 AS NUMERIC(18,4)) As DpAmount, CAST(0 AS NUMERIC(18,4)) As UnitAmount, CAST(0 AS NUMERIC(18,4)) As BalanceAmount");
            strBud.AppendLine(@" INTO " + deliveryDetailTable);
            strBud.AppendLine(@" FROM [" + deliveryAdviceTable + "] A ");
            strBud.AppendLine(@"      INNER JOIN WMS_DeliveryAdviceSorting B ON A.DeliveryAdviceID = B.DeliveryAdviceID");
            strBud.AppendLine(@"      INNER JOIN Delivery DY ON B.SortingID = DY.SortingID");
            strBud.AppendLine(@"      INNER JOIN DeliveryGoods C ON DY.DeliveryID = C.DeliveryID");
            strBud.AppendLine(@"      INNER JOIN DeliveryDetail D ON C.DeliveryGoodsID = D.DeliveryGoodsID");
            strBud.AppendLine(@"      LEFT  JOIN Goods G ON C.Goods_No = G.Goods_No");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsColor GC ON C.Goods_No = GC.Goods_No AND GC.ColorID = D.ColorID");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsDpPrice GD ON A.ReceiveItemID = GD.Customer_ID AND C.Goods_No = GD.Goods_No");
            strBud.AppendLine(@" WHERE A.[BillType] = 1");
            strBud.AppendLine();

            strBud.AppendLine(@" INSERT INTO [" + deliveryDetailTable + @"]( Warehouse_No, Warehouse_Na, BillType, BillTypeName, BillID, DeliveryAdviceID, ");
            strBud.AppendLine(@"        Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name, DpPrice, UnitPrice, BalancePrice, ");
            strBud.AppendLine(@"        ColorID, Color, Long" + strSBP3_P + @", Quantity, DpAmount, UnitAmount, BalanceAmount)");
            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, DY.DeliveryID, A.DeliveryAdviceID,");
            strBud.AppendLine(@"        A.Manual_ID, A.DeliveryAdviceDate, A.ReceiveItemID, A.ReceiveItemName, C.Goods_No, G.Goods_Name,");
            // Types 2 and 3 use 0 for UnitPrice, so their UnitAmount comes out as zero after the
            // UPDATE.
            strBud.AppendLine(@"        ISNULL(G.UnitPrice,0) As DpPrice, 0 As UnitPrice, ISNULL(C.BalancePrice,0) As BalancePrice, D.ColorID, ");
            strBud.AppendLine(@"        GC.Color, D.Long" + strBDetail + "," + strSBP1_A + @" As Quantity,");
            strBud.AppendLine(@"        CAST(0 AS NUMERIC(18,4)) As DpAmount, CAST(0 AS NUMERIC(18,4)) As UnitAmount, CAST(0 AS NUMERIC(18,4)) As BalanceAmount");
            strBud.AppendLine(@" FROM [" + deliveryAdviceTable + "] A ");
            strBud.AppendLine(@"      INNER JOIN WMS_DeliveryAdviceSorting B ON A.DeliveryAdviceID = B.DeliveryAdviceID");
            strBud.AppendLine(@"      INNER JOIN Delivery DY ON B.SortingID = DY.ApplyOutID");
            strBud.AppendLine(@"      INNER JOIN DeliveryGoods C ON DY.DeliveryID = C.DeliveryID");
            strBud.AppendLine(@"      INNER JOIN DeliveryDetail D ON C.DeliveryGoodsID = D.DeliveryGoodsID");
            strBud.AppendLine(@"      LEFT  JOIN Goods G ON C.Goods_No = G.Goods_No");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsColor GC ON C.Goods_No = GC.Goods_No AND GC.ColorID = D.ColorID");
            strBud.AppendLine(@" WHERE A.[BillType] = 2");
            strBud.AppendLine();

            strBud.AppendLine(@" INSERT INTO [" + deliveryDetailTable + @"]( Warehouse_No, Warehouse_Na, BillType, BillTypeName, BillID, ");
            strBud.AppendLine(@"        DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name, ");
            strBud.AppendLine(@"        DpPrice, UnitPrice, BalancePrice, ColorID, Color, Long" + strSBP3_P + @", Quantity, DpAmount, UnitAmount, BalanceAmount)");
            // For type 3 the BillID column holds the purchase-return notice ID taken from
            // Pureturn.
            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, DY.PuReNoticeID, A.DeliveryAdviceID, ");
            strBud.AppendLine(@"        A.Manual_ID, A.DeliveryAdviceDate, A.ReceiveItemID, A.ReceiveItemName, C.Goods_No, G.Goods_Name,");
            strBud.AppendLine(@"        ISNULL(G.UnitPrice,0) As DpPrice, 0 As UnitPrice, ISNULL(C.BalancePrice,0) As BalancePrice, D.ColorID, ");
            strBud.AppendLine(@"        GC.Color, D.Long" + strBDetail + "," + strSBP1_A + @" As Quantity,");
            strBud.AppendLine(@"        CAST(0 AS NUMERIC(18,4)) As DpAmount, CAST(0 AS NUMERIC(18,4)) As UnitAmount, CAST(0 AS NUMERIC(18,4)) As BalanceAmount");
            strBud.AppendLine(@" FROM [" + deliveryAdviceTable + "] A ");
            strBud.AppendLine(@"      INNER JOIN WMS_DeliveryAdviceSorting B ON A.DeliveryAdviceID = B.DeliveryAdviceID");
            strBud.AppendLine(@"      INNER JOIN Pureturn DY ON B.SortingID = DY.PuReNoticeID");
            strBud.AppendLine(@"      INNER JOIN PureturnGoods C ON DY.PureturnID = C.PureturnID");
            strBud.AppendLine(@"      INNER JOIN PureturnDetail D ON C.PureturnGoodsID = D.PureturnGoodsID");
            strBud.AppendLine(@"      LEFT  JOIN Goods G ON C.Goods_No = G.Goods_No");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsColor GC ON C.Goods_No = GC.Goods_No AND GC.ColorID = D.ColorID");
            strBud.AppendLine(@" WHERE A.[BillType] = 3");
            strBud.AppendLine();

            // All three amounts are quantity times the matching price, with NULL treated as 0.
            strBud.AppendLine(@" UPDATE [" + deliveryDetailTable + "] ");
            strBud.AppendLine(@" SET DpAmount = ISNULL(Quantity,0) * ISNULL(DpPrice,0), ");
            strBud.AppendLine(@"     UnitAmount = ISNULL(Quantity,0) * ISNULL(UnitPrice,0), ");
            strBud.AppendLine(@"     BalanceAmount = ISNULL(Quantity,0) * ISNULL(BalancePrice,0) ");
            da.ExecuteNonQuery(strBud.ToString());
        }

        //获取出货单表明细
        private void CalculateShopTinDetail(string shopTinDetailTable, string deliveryAdviceTable)
        {
            StringBuilder strBud = new StringBuilder();
            StringBuilder strSBP1 = new StringBuilder();
            StringBuilder strSBP3 = new StringBuilder();

            strBud.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
                strSBP1.AppendFormat("+ISNULL(S{0},0)", i.ToString());
                strSBP3.AppendFormat(", S{0}", i.ToString());
            }
            string strSBP3_P = strSBP3.ToString();
            string strBDetail = strBud.ToString();
            string strSBP1_A = strSBP1.ToString();

            strBud.Length = 0;
            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, ST.ShopTinID As BillID, A.DeliveryAdviceID, ");
            strBud.AppendLine(@"        A.Manual_ID, A.DeliveryAdviceDate, A.ReceiveItemID, A.ReceiveItemName,C.Goods_No, G.Goods_Name, ");
            strBud.AppendLine(@"        ISNULL(GD.DpPriceByBatch,0) As DpPrice, ISNULL(C.UnitPrice,0) As UnitPrice, ISNULL(C.BalancePrice,0) As BalancePrice, ");
            strBud.AppendLine(@"        D.ColorID, GC.Color, D.Long" + strBDetail + "," + strSBP1_A + @" As Quantity,");
            strBud.AppendLine(@"        CAST(0 AS NUMERIC(18,4)) As DpAmount, CAST(0 AS NUMERIC(18,4)) As UnitAmount, CAST(0 AS NUMERIC(18,4)) As BalanceAmount");
            strBud.AppendLine(@" INTO " + shopTinDetailTable);
            strBud.AppendLine(@" FROM [" + deliveryAdviceTable + "] A ");
            strBud.AppendLine(@"      INNER JOIN WMS_DeliveryAdviceSorting B ON A.DeliveryAdviceID = B.DeliveryAdviceID");
            strBud.AppendLine(@"      INNER JOIN Delivery DY ON B.SortingID = DY.SortingID");
            strBud.AppendLine(@"      INNER JOIN ShopTin ST ON DY.DeliveryID = ST.DeliveryID");
            strBud.AppendLine(@"      INNER JOIN ShopTinGoods C ON ST.ShopTinID = C.ShopTinID");
            strBud.AppendLine(@"      INNER JOIN ShopTinDetail D ON C.ShopTinGoodsID = D.ShopTinGoodsID");
            strBud.AppendLine(@"      LEFT  JOIN Goods G ON C.Goods_No = G.Goods_No");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsColor GC ON C.Goods_No = GC.Goods_No AND GC.ColorID = D.ColorID");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsDpPrice GD ON A.ReceiveItemID = GD.Customer_ID AND C.Goods_No = GD.Goods_No");
            strBud.AppendLine(@" WHERE A.[BillType] = 1");
            strBud.AppendLine();

            strBud.AppendLine(@" INSERT INTO [" + shopTinDetailTable + @"]( Warehouse_No, Warehouse_Na, BillType, BillTypeName, BillID, ");
            strBud.AppendLine(@"        DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name,");
            strBud.AppendLine(@"        DpPrice, UnitPrice, BalancePrice, ColorID, Color, Long" + strSBP3_P + @", Quantity, DpAmount, UnitAmount, BalanceAmount)");
            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, P.PureceiptID, A.DeliveryAdviceID, A.Manual_ID, ");
            strBud.AppendLine(@"        A.DeliveryAdviceDate, A.ReceiveItemID, A.ReceiveItemName, C.Goods_No, G.Goods_Name, ISNULL(G.UnitPrice,0) As DpPrice, ");
            strBud.AppendLine(@"        ISNULL(C.UnitPrice,0) As UnitPrice, ISNULL(C.BalancePrice,0) As BalancePrice,D.ColorID, GC.Color, D.Long" + strBDetail + "," + strSBP1_A + @" As Quantity,");
            strBud.AppendLine(@"        CAST(0 AS NUMERIC(18,4)) As DpAmount, CAST(0 AS NUMERIC(18,4)) As UnitAmount, CAST(0 AS NUMERIC(18,4)) As BalanceAmount");
            strBud.AppendLine(@" FROM [" + deliveryAdviceTable + "] A ");
            strBud.AppendLine(@"      INNER JOIN WMS_DeliveryAdviceSorting B ON A.DeliveryAdviceID = B.DeliveryAdviceID");
            strBud.AppendLine(@"      INNER JOIN Delivery DY ON B.SortingID = DY.ApplyOutID");
            strBud.AppendLine(@"      INNER JOIN Pureceipt P ON P.DeliveryID = DY.DeliveryID");
            strBud.AppendLine(@"      INNER JOIN PureceiptGoods C ON P.PureceiptID = C.PureceiptID");
            strBud.AppendLine(@"      INNER JOIN PureceiptDetail D ON C.PureceiptGoodsID = D.PureceiptGoodsID");
            strBud.AppendLine(@"      LEFT  JOIN Goods G ON C.Goods_No = G.Goods_No");
            strBud.AppendLine(@"      LEFT  JOIN vGoodsColor GC ON C.Goods_No = GC.Goods_No AND GC.ColorID = D.ColorID");
            // Only receipts whose Type is 3 count toward the received quantity of type 2 advices.
            strBud.AppendLine(@" WHERE A.[BillType] = 2 AND P.[Type] = 3");
            strBud.AppendLine();

            strBud.AppendLine(@" UPDATE [" + shopTinDetailTable + "] ");
            strBud.AppendLine(@" SET DpAmount = ISNULL(Quantity,0) * ISNULL(DpPrice,0), ");
            strBud.AppendLine(@"     UnitAmount = ISNULL(Quantity,0) * ISNULL(UnitPrice,0), ");
            strBud.AppendLine(@"     BalanceAmount = ISNULL(Quantity,0) * ISNULL(BalancePrice,0) ");
            da.ExecuteNonQuery(strBud.ToString());
        }

        /// <summary>
        /// Merges the four detail tables into one wide table whose rows carry size columns,
        /// quantity and amounts for six stages: A planned, B boxed, C shipped, D shipped
        /// difference, E received and F received difference. Each source fills its own stage and
        /// zeros the rest. A GROUP BY then sums per advice, goods, color and length, and an UPDATE
        /// fills D and F. BillID is not carried, so several boxes or deliveries of one advice line
        /// collapse into one row.
        /// </summary>
        private void CalculateALL(string sumTable,
                                  string deliveryAdviceDetailTable,
                                  string boxDetailTable,
                                  string deliveryDetailTable,
                                  string shopTinDetailTable)
        {
            //获取尺码个数
            StringBuilder strBud = new StringBuilder();
            StringBuilder strSBP1 = new StringBuilder();
            StringBuilder strSBP2 = new StringBuilder();
            StringBuilder strSBP3 = new StringBuilder();
            StringBuilder strSBP4 = new StringBuilder();
            strBud.Length = 0;
            // These templates use # as the stage placeholder. With intSizeCount 2 they give
            // strBDDetail ", SUM(#S1) As #S1, SUM(#S2) As #S2", strSDDetail ",CAST(0 As INT) As
            // #S1,CAST(0 As INT) As #S2", strSDDetailDelta ", S1, S2" and strSDAcount ", S1 As
            // AS1, S2 As AS2".
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(", SUM(#S{0}) As #S{0}", i.ToString());
                strSBP1.AppendFormat(",CAST(0 As INT) As #S{0}", i.ToString());
                strSBP3.AppendFormat(", S{0}", i.ToString());
                strSBP4.AppendFormat(", S{0} As AS{0}", i.ToString());
            }
            string strBDDetail = strBud.ToString();
            string strSDDetail = strSBP1.ToString();
            string strSDDetailDelta = strSBP3.ToString();
            string strSDAcount = strSBP4.ToString();
            strBud.Length = 0;

            //获取发货通知单尺码
            string colTable0 = Generic.GetTmpTableName();
            strBud.Length = 0;
            // Creates the merged table from the plan detail: its sizes, quantity and amounts land
            // in stage A, and every other stage gets zero columns. D and F get a quantity only, so
            // no amounts exist for them anywhere in the report.
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName,");
            strBud.AppendLine(@"        Goods_No, Goods_Name, ColorID, Color, Long");
            strBud.AppendLine(@"        " + strSDAcount + ", Quantity As AQuantity, DpAmount As ADpAmount, UnitAmount As AUnitAmount, BalanceAmount As ABalanceAmount");
            // Replace("#", "B") turns ",CAST(0 As INT) As #S1" into ",CAST(0 As INT) As BS1",
            // giving zeroed size columns for stage B.
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "B") + ", CAST(0 AS INT) AS BQuantity, CAST(0 AS NUMERIC(18,4)) AS BDpAmount, CAST(0 AS NUMERIC(18,4)) AS BUnitAmount, CAST(0 AS NUMERIC(18,4)) AS BBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "C") + ", CAST(0 AS INT) AS CQuantity, CAST(0 AS NUMERIC(18,4)) AS CDpAmount, CAST(0 AS NUMERIC(18,4)) AS CUnitAmount, CAST(0 AS NUMERIC(18,4)) AS CBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "D") + ", CAST(0 AS INT) AS DQuantity");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "E") + ", CAST(0 AS INT) AS EQuantity, CAST(0 AS NUMERIC(18,4)) AS EDpAmount, CAST(0 AS NUMERIC(18,4)) AS EUnitAmount, CAST(0 AS NUMERIC(18,4)) AS EBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "F") + ", CAST(0 AS INT) AS FQuantity");
            strBud.AppendLine(@" INTO [" + colTable0 + "]");
            strBud.AppendLine(@" FROM [" + deliveryAdviceDetailTable + "] A ");
            da.ExecuteNonQuery(strBud.ToString());

            //加入其他部分
            strBud.Length = 0;
            strBud.AppendLine(@" INSERT INTO [" + colTable0 + @"]( Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName,");
            strBud.AppendLine(@"        Goods_No, Goods_Name, ColorID, Color, Long");
            // Replace("S", "AS") on ", S1, S2" yields ", AS1, AS2" for the column list. The target
            // columns must stay in the same order as the SELECT below.
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "AS") + ", AQuantity, ADpAmount, AUnitAmount, ABalanceAmount");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "BS") + ", BQuantity, BDpAmount, BUnitAmount, BBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "CS") + ", CQuantity, CDpAmount, CUnitAmount, CBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "DS") + ", DQuantity");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "ES") + ", EQuantity, EDpAmount, EUnitAmount, EBalanceAmount ");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "FS") + ", FQuantity )");
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName,");
            strBud.AppendLine(@"        Goods_No, Goods_Name, ColorID, Color, Long");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "A") + ", CAST(0 AS INT) AS AQuantity, CAST(0 AS NUMERIC(18,4)) AS ADpAmount, CAST(0 AS NUMERIC(18,4)) AS AUnitAmount, CAST(0 AS NUMERIC(18,4)) AS ABalanceAmount");
            // Replace("AS", "BS") turns ", S1 As AS1" into ", S1 As BS1". The keyword is written
            // "As" and Replace is case-sensitive, so only the alias changes.
            strBud.AppendLine(@"        " + strSDAcount.Replace("AS", "BS") + ", Quantity AS BQuantity, DpAmount As BDpAmount, UnitAmount As BUnitAmount, BalanceAmount As BBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "C") + ", CAST(0 AS INT) AS CQuantity, CAST(0 AS NUMERIC(18,4)) AS CDpAmount, CAST(0 AS NUMERIC(18,4)) AS CUnitAmount, CAST(0 AS NUMERIC(18,4)) AS CBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "D") + ", CAST(0 AS INT) AS DQuantity");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "E") + ", CAST(0 AS INT) AS EQuantity, CAST(0 AS NUMERIC(18,4)) AS EDpAmount, CAST(0 AS NUMERIC(18,4)) AS EUnitAmount, CAST(0 AS NUMERIC(18,4)) AS EBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "F") + ", CAST(0 AS INT) AS FQuantity");
            // Box rows fill stage B only.
            strBud.AppendLine(@" FROM [" + boxDetailTable + "] A ");
            da.ExecuteNonQuery(strBud.ToString());

            strBud.Length = 0;
            strBud.AppendLine(@" INSERT INTO [" + colTable0 + @"]( Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName,");
            strBud.AppendLine(@"        Goods_No, Goods_Name, ColorID, Color, Long");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "AS") + ", AQuantity, ADpAmount, AUnitAmount, ABalanceAmount");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "BS") + ", BQuantity, BDpAmount, BUnitAmount, BBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "CS") + ", CQuantity, CDpAmount, CUnitAmount, CBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "DS") + ", DQuantity");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "ES") + ", EQuantity, EDpAmount, EUnitAmount, EBalanceAmount ");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "FS") + ", FQuantity)");
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName,");
            strBud.AppendLine(@"        Goods_No, Goods_Name, ColorID, Color, Long");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "A") + ", CAST(0 AS INT) AS AQuantity, CAST(0 AS NUMERIC(18,4)) AS ADpAmount, CAST(0 AS NUMERIC(18,4)) AS AUnitAmount, CAST(0 AS NUMERIC(18,4)) AS ABalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "B") + ", CAST(0 AS INT) AS BQuantity, CAST(0 AS NUMERIC(18,4)) AS BDpAmount, CAST(0 AS NUMERIC(18,4)) AS BUnitAmount, CAST(0 AS NUMERIC(18,4)) AS BBalanceAmount");
            // Delivery rows fill stage C only.
            strBud.AppendLine(@"        " + strSDAcount.Replace("AS", "CS") + ", Quantity AS CQuantity, DpAmount As CDpAmount, UnitAmount As CUnitAmount, BalanceAmount As CBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "D") + ", CAST(0 AS INT) AS DQuantity");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "E") + ", CAST(0 AS INT) AS EQuantity, CAST(0 AS NUMERIC(18,4)) AS EDpAmount, CAST(0 AS NUMERIC(18,4)) AS EUnitAmount, CAST(0 AS NUMERIC(18,4)) AS EBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "F") + ", CAST(0 AS INT) AS FQuantity");
            strBud.AppendLine(@" FROM [" + deliveryDetailTable + "] A ");
            da.ExecuteNonQuery(strBud.ToString());

            strBud.Length = 0;
            strBud.AppendLine(@" INSERT INTO [" + colTable0 + @"]( Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName,");
            strBud.AppendLine(@"        Goods_No, Goods_Name, ColorID, Color, Long");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "AS") + ", AQuantity, ADpAmount, AUnitAmount, ABalanceAmount");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "BS") + ", BQuantity, BDpAmount, BUnitAmount, BBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "CS") + ", CQuantity, CDpAmount, CUnitAmount, CBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "DS") + ", DQuantity");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "ES") + ", EQuantity, EDpAmount, EUnitAmount, EBalanceAmount ");
            strBud.AppendLine(@"        " + strSDDetailDelta.Replace("S", "FS") + ", FQuantity)");
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, ");
            strBud.AppendLine(@"        DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name, ColorID, Color, Long");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "A") + ", CAST(0 AS INT) AS AQuantity, CAST(0 AS NUMERIC(18,4)) AS ADpAmount, CAST(0 AS NUMERIC(18,4)) AS AUnitAmount, CAST(0 AS NUMERIC(18,4)) AS ABalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "B") + ", CAST(0 AS INT) AS BQuantity, CAST(0 AS NUMERIC(18,4)) AS BDpAmount, CAST(0 AS NUMERIC(18,4)) AS BUnitAmount, CAST(0 AS NUMERIC(18,4)) AS BBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "C") + ", CAST(0 AS INT)  AS CQuantity, CAST(0 AS NUMERIC(18,4)) AS CDpAmount, CAST(0 AS NUMERIC(18,4)) AS CUnitAmount, CAST(0 AS NUMERIC(18,4)) AS CBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "D") + ", CAST(0 AS INT) AS DQuantity");
            // Receipt rows fill stage E only; D and F stay zero until the UPDATE below.
            strBud.AppendLine(@"        " + strSDAcount.Replace("AS", "ES") + ", Quantity AS EQuantity, DpAmount As EDpAmount, UnitAmount As EUnitAmount, BalanceAmount As EBalanceAmount");
            strBud.AppendLine(@"        " + strSDDetail.Replace("#", "F") + ", CAST(0 AS INT) AS FQuantity");
            strBud.AppendLine(@" FROM [" + shopTinDetailTable + "] A ");
            da.ExecuteNonQuery(strBud.ToString());
            
            //汇总
            strBud.Length = 0;
            // Sums every stage per grouping key. Each source row is zero outside its stage, so a
            // plan line with no box rows keeps B at zero. Example: plan 10 with delivery rows of 4
            // and 3 gives AQuantity 10 and CQuantity 7. Goods that were boxed or shipped but not
            // planned appear with A at zero.
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, ");
            strBud.AppendLine(@"        DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name, ColorID, Color, Long");
            // strSBP2 starts empty, so this appends just the stage A size sums.
            strBud.AppendLine(@"       " + strSBP2.Append(strBDDetail.Replace("#", "A")).ToString() + ",SUM(AQuantity) As AQuantity, SUM(ADpAmount) As ADpAmount, SUM(AUnitAmount) As AUnitAmount, SUM(ABalanceAmount) As ABalanceAmount");
            strBud.AppendLine(@"       " + strBDDetail.Replace("#", "B") + ",SUM(BQuantity) As BQuantity, SUM(BDpAmount) As BDpAmount, SUM(BUnitAmount) As BUnitAmount, SUM(BBalanceAmount) As BBalanceAmount");
            strBud.AppendLine(@"       " + strBDDetail.Replace("#", "C") + ",SUM(CQuantity) As CQuantity, SUM(CDpAmount) As CDpAmount, SUM(CUnitAmount) As CUnitAmount, SUM(CBalanceAmount) As CBalanceAmount");
            strBud.AppendLine(@"       " + strBDDetail.Replace("#", "D") + ",SUM(DQuantity) As DQuantity");
            strBud.AppendLine(@"       " + strBDDetail.Replace("#", "E") + ",SUM(EQuantity) As EQuantity, SUM(EDpAmount) As EDpAmount, SUM(EUnitAmount) As EUnitAmount, SUM(EBalanceAmount) As EBalanceAmount");
            strBud.AppendLine(@"       " + strBDDetail.Replace("#", "F") + ",SUM(FQuantity) As FQuantity");
            strBud.AppendLine(@" INTO [" + sumTable + "]");
            strBud.AppendLine(@" FROM [" + colTable0 + "]");
            strBud.AppendLine(@" GROUP BY Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName,");
            strBud.AppendLine(@"          Goods_No, Goods_Name, ColorID, Color, Long");
            da.ExecuteNonQuery(strBud.ToString());

            //计算差异
            strBud.Length = 0;
            // Per size, D = A − C and F = C − E. Each size line ends with a comma, and the two
            // quantity assignments close the SET list. Example: AS1 10, CS1 7 and ES1 5 give DS1 3
            // and FS1 2.
            strBud.AppendLine(@" UPDATE [" + sumTable + "] SET ");
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendLine(string.Format(" DS{0} = AS{0} - CS{0},", i.ToString()));
                strBud.AppendLine(string.Format(" FS{0} = CS{0} - ES{0},", i.ToString()));
            }
            strBud.AppendLine(@" DQuantity = AQuantity - CQuantity, ");
            strBud.AppendLine(@" FQuantity = CQuantity - EQuantity");
            da.ExecuteNonQuery(strBud.ToString());
        }

        //尺码竖排
        private void CalculateALLSizeVertical(string sumTable,
                                              string deliveryAdviceDetailTable,
                                              string boxDetailTable,
                                              string deliveryDetailTable,
                                              string shopTinDetailTable)
        {
            //获取尺码个数
            StringBuilder strBud = new StringBuilder();
            StringBuilder strSBP1 = new StringBuilder();
            StringBuilder strSBP3 = new StringBuilder();
            StringBuilder strSBP4 = new StringBuilder();
            strBud.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(", SUM(#S{0}) As #S{0}", i.ToString());
                strSBP1.AppendFormat(",CAST(0 As INT) As #S{0}", i.ToString());
                strSBP3.AppendFormat(", S{0}", i.ToString());
                strSBP4.AppendFormat(", S{0} As AS{0}", i.ToString());
            }
            string strBDDetail = strBud.ToString();
            string strSDDetail = strSBP1.ToString();
            string strSDDetailDelta = strSBP3.ToString();
            string strSDAcount = strSBP4.ToString();
            strBud.Length = 0;

            //根据尺码展开表格
            string colTable0 = Generic.GetTmpTableName();
            string colTable1 = Generic.GetTmpTableName();
            strBud.Length = 0;
            // strCase picks the size column named by GS.FieldName: a row with FieldName 'S2'
            // yields ISNULL(S2,0). A FieldName outside S1..Sn matches no WHEN and gives NULL,
            // which SUM skips.
            strBud.Append("CASE");
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN ISNULL(S{0},0) ", i.ToString());
            }
            strBud.Append(" END");
            string strCase = strBud.ToString();
            // Amounts are price times the size quantity; for example, DpPrice 120 with S2 of 3
            // gives DpAmount 360 on the S2 row. The CASE text is repeated inside each product.
            string strAmount = string.Format("ISNULL(A.DpPrice,0) * ({0}) As DpAmount, ISNULL(A.UnitPrice,0) * ({0}) As UnitAmount, ISNULL(A.BalancePrice,0) * ({0}) As BalanceAmount", strCase);
            strBud.Length = 0;
            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, A.DeliveryAdviceID, ");
            strBud.AppendLine(@"        A.Manual_ID, A.DeliveryAdviceDate, A.ReceiveItemID, ReceiveItemName, A.Goods_No, A.Goods_Name, " + strAmount + ", ");
            strBud.AppendLine(@"        A.ColorID, A.Color, A.Long, GS.[Size], GS.FieldName, " + strCase + " As Quantity");
            strBud.AppendLine(@" INTO " + colTable0);
            strBud.AppendLine(@" FROM [" + deliveryAdviceDetailTable + "] A");
            // The LEFT JOIN keeps goods without a vGoodsSize row as a single row with NULL Size
            // and NULL quantity. Goods with several sizes produce one row per size.
            strBud.AppendLine(@"      LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No");
            da.ExecuteNonQuery(strBud.ToString());

            //获取发货通知单尺码
            strBud.Length = 0;
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName,");
            strBud.AppendLine(@"        Goods_No, Goods_Name, ColorID, Color, Long, [Size], ");
            strBud.AppendLine(@"        Quantity As AQuantity, DpAmount As ADpAmount, UnitAmount As AUnitAmount, BalanceAmount AS ABalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS BQuantity, CAST(0 AS NUMERIC(18,4)) AS BDpAmount, CAST(0 AS NUMERIC(18,4)) AS BUnitAmount, CAST(0 AS NUMERIC(18,4)) AS BBalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS CQuantity, CAST(0 AS NUMERIC(18,4)) AS CDpAmount, CAST(0 AS NUMERIC(18,4)) AS CUnitAmount, CAST(0 AS NUMERIC(18,4)) AS CBalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS DQuantity,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS EQuantity, CAST(0 AS NUMERIC(18,4)) AS EDpAmount, CAST(0 AS NUMERIC(18,4)) AS EUnitAmount, CAST(0 AS NUMERIC(18,4)) AS EBalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS FQuantity");
            // Creates the stage-wide table from the unpivoted plan rows. The other three sources
            // are unpivoted into their own tables and inserted with their values in stages B, C
            // and E.
            strBud.AppendLine(@" INTO [" + colTable1 + "]");
            strBud.AppendLine(@" FROM [" + colTable0 + "] A ");
            da.ExecuteNonQuery(strBud.ToString());

            //获取箱单尺码
            string colTable00 = Generic.GetTmpTableName();   //箱单尺码表
            strBud.Length = 0;
            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, A.DeliveryAdviceID, ");
            strBud.AppendLine(@"        A.Manual_ID, A.DeliveryAdviceDate, A.ReceiveItemID, ReceiveItemName, A.Goods_No, A.Goods_Name, " + strAmount + ", ");
            strBud.AppendLine(@"        A.ColorID, A.Color, A.Long, GS.[Size], GS.FieldName, " + strCase + " As Quantity");
            strBud.AppendLine(@" INTO " + colTable00);
            strBud.AppendLine(@" FROM [" + boxDetailTable + "] A");
            strBud.AppendLine(@"      LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No");
            da.ExecuteNonQuery(strBud.ToString());

            //加入其他部分
            strBud.Length = 0;
            strBud.AppendLine(@" INSERT INTO [" + colTable1 + @"]( Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, ");
            strBud.AppendLine(@"        DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name, ColorID, Color, Long, [Size], ");
            strBud.AppendLine(@"        AQuantity, ADpAmount, AUnitAmount, ABalanceAmount, BQuantity, BDpAmount, BUnitAmount, BBalanceAmount, CQuantity,");
            strBud.AppendLine(@"        CDpAmount, CUnitAmount, CBalanceAmount, DQuantity, EQuantity, EDpAmount, EUnitAmount, EBalanceAmount, FQuantity )");
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName,");
            strBud.AppendLine(@"        Goods_No, Goods_Name, ColorID, Color, Long, [Size], ");
            // The literal 0 for amounts is converted to the NUMERIC(18,4) column types fixed when
            // colTable1 was created.
            strBud.AppendLine(@"        CAST(0 AS INT) As AQuantity, 0 As ADpAmount, 0 As AUnitAmount, 0 AS ABalanceAmount,");
            strBud.AppendLine(@"        Quantity AS BQuantity, DpAmount As BDpAmount, UnitAmount As BUnitAmount, BalanceAmount AS BBalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS CQuantity, 0 As CDpAmount, 0 As CUnitAmount, 0 AS CBalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS DQuantity,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS EQuantity, 0 As EDpAmount, 0 As EUnitAmount, 0 AS EBalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS FQuantity");
            strBud.AppendLine(@" FROM [" + colTable00 + "] A ");
            da.ExecuteNonQuery(strBud.ToString());

            //获取配货单尺码
            string colTable11 = Generic.GetTmpTableName();
            strBud.Length = 0;
            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, A.DeliveryAdviceID, ");
            strBud.AppendLine(@"        A.Manual_ID, A.DeliveryAdviceDate, A.ReceiveItemID, ReceiveItemName, A.Goods_No, A.Goods_Name, " + strAmount + ", ");
            strBud.AppendLine(@"        A.ColorID, A.Color, A.Long, GS.[Size], GS.FieldName, " + strCase + " As Quantity");
            strBud.AppendLine(@" INTO " + colTable11);
            strBud.AppendLine(@" FROM [" + deliveryDetailTable + "] A");
            strBud.AppendLine(@"      LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No");
            da.ExecuteNonQuery(strBud.ToString());

            strBud.Length = 0;
            strBud.AppendLine(@" INSERT INTO [" + colTable1 + @"]( Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, ");
            strBud.AppendLine(@"        DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name, ColorID, Color, Long, [Size], ");
            strBud.AppendLine(@"        AQuantity, ADpAmount, AUnitAmount, ABalanceAmount, BQuantity, BDpAmount, BUnitAmount, BBalanceAmount, CQuantity,");
            strBud.AppendLine(@"        CDpAmount, CUnitAmount, CBalanceAmount, DQuantity, EQuantity, EDpAmount, EUnitAmount, EBalanceAmount, FQuantity )");
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName,");
            strBud.AppendLine(@"        Goods_No, Goods_Name, ColorID, Color, Long, [Size], ");
            strBud.AppendLine(@"        CAST(0 AS INT) AS AQuantity, 0 As ADpAmount, 0 As AUnitAmount, 0 AS ABalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS BQuantity, 0 As BDpAmount, 0 As BUnitAmount, 0 AS BBalanceAmount,");
            // Unpivoted delivery rows fill stage C only.
            strBud.AppendLine(@"        Quantity AS CQuantity, DpAmount As CDpAmount, UnitAmount As CUnitAmount, BalanceAmount AS CBalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS DQuantity,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS EQuantity, 0 As EDpAmount, 0 As EUnitAmount, 0 AS EBalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS FQuantity");
            strBud.AppendLine(@" FROM [" + colTable11 + "] A ");
            da.ExecuteNonQuery(strBud.ToString());

            //获取出货单尺码
            string colTable1111 = Generic.GetTmpTableName();
            strBud.Length = 0;
            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, A.DeliveryAdviceID, ");
            strBud.AppendLine(@"        A.Manual_ID, A.DeliveryAdviceDate, A.ReceiveItemID, ReceiveItemName, A.Goods_No, A.Goods_Name, " + strAmount + ", ");
            strBud.AppendLine(@"        A.ColorID, A.Color, A.Long, GS.[Size], GS.FieldName, " + strCase + " As Quantity");
            strBud.AppendLine(@" INTO " + colTable1111);
            strBud.AppendLine(@" FROM [" + shopTinDetailTable + "] A");
            strBud.AppendLine(@"      LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No");
            da.ExecuteNonQuery(strBud.ToString());

            strBud.Length = 0;
            strBud.AppendLine(@" INSERT INTO [" + colTable1 + @"]( Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, ");
            strBud.AppendLine(@"        DeliveryAdviceDate, ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name, ColorID, Color, Long, [Size], ");
            strBud.AppendLine(@"        AQuantity, ADpAmount, AUnitAmount, ABalanceAmount, BQuantity, BDpAmount, BUnitAmount, BBalanceAmount, CQuantity,");
            strBud.AppendLine(@"        CDpAmount, CUnitAmount, CBalanceAmount, DQuantity, EQuantity, EDpAmount, EUnitAmount, EBalanceAmount, FQuantity )");
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ReceiveItemID, ReceiveItemName,");
            strBud.AppendLine(@"        Goods_No, Goods_Name, ColorID, Color, Long, [Size], ");
            strBud.AppendLine(@"        CAST(0 AS INT) AS AQuantity, 0 As ADpAmount, 0 As AUnitAmount, 0 AS ABalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS BQuantity, 0 As BDpAmount, 0 As BUnitAmount, 0 AS BBalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS CQuantity, 0 As CDpAmount, 0 As CUnitAmount, 0 AS CBalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS DQuantity,");
            // Unpivoted receipt rows fill stage E only.
            strBud.AppendLine(@"        Quantity AS EQuantity, DpAmount As EDpAmount, UnitAmount As EUnitAmount, BalanceAmount AS EBalanceAmount,");
            strBud.AppendLine(@"        CAST(0 AS INT) AS FQuantity");
            strBud.AppendLine(@" FROM [" + colTable1111 + "] A ");
            da.ExecuteNonQuery(strBud.ToString());

            //汇总
            strBud.Length = 0;
            strBud.AppendLine(@" SELECT Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ");
            strBud.AppendLine(@"        ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name, ColorID, Color, Long, [Size], ");
            strBud.AppendLine(@"        SUM(AQuantity) As AQuantity, SUM(ADpAmount) AS ADpAmount, SUM(AUnitAmount) As AUnitAmount, SUM(ABalanceAmount) As ABalanceAmount,");
            strBud.AppendLine(@"        SUM(BQuantity) As BQuantity, SUM(BDpAmount) AS BDpAmount, SUM(BUnitAmount) As BUnitAmount, SUM(BBalanceAmount) As BBalanceAmount,");
            strBud.AppendLine(@"        SUM(CQuantity) As CQuantity, SUM(CDpAmount) AS CDpAmount, SUM(CUnitAmount) As CUnitAmount, SUM(CBalanceAmount) As CBalanceAmount,");
            // Differences come from the stage sums; for example, A 10 and C 7 give DQuantity 3.
            strBud.AppendLine(@"        SUM(AQuantity) - SUM(CQuantity) As DQuantity,");
            strBud.AppendLine(@"        SUM(EQuantity) As EQuantity, SUM(EDpAmount) AS EDpAmount, SUM(EUnitAmount) As EUnitAmount, SUM(EBalanceAmount) As EBalanceAmount,");
            strBud.AppendLine(@"        SUM(CQuantity) - SUM(EQuantity) As FQuantity");
            strBud.AppendLine(@" INTO [" + sumTable + "]");
            strBud.AppendLine(@" FROM [" + colTable1 + "]");
            strBud.AppendLine(@" GROUP BY Warehouse_No, Warehouse_Na, BillType, BillTypeName, DeliveryAdviceID, Manual_ID, DeliveryAdviceDate, ");
            strBud.AppendLine(@"          ReceiveItemID, ReceiveItemName, Goods_No, Goods_Name, ColorID, Color, Long, [Size] ");
            da.ExecuteNonQuery(strBud.ToString());
        }

        /// <summary>
        /// 返回数据结果
        /// </summary>
        /// <param name="sumTable"></param>
        /// <returns></returns>
        private DataSet CalculateResult(string sumTable)
        {
            DataSet retDataSet = null;

            StringBuilder strBud = new StringBuilder();
            // The extra fields are spliced after the 内长 column, so a leading comma is added when
            // missing; an empty string adds nothing.
            string outItem = outItemHelper.OutItem.Trim();
            if (!string.IsNullOrEmpty(outItem))
            {
                if (!outItem.StartsWith(","))
                {
                    outItem = "," + outItem;
                }
            }

            string outTmpTable = Generic.GetTmpTableName();

            //1.获取结果表
            #region 统计结果放入OutTmpTable中
            strBud.Length = 0;
            // Template ", #AS1 As #BS1"; Replace("#A","C").Replace("#B","发货数$") turns it into ",
            // CS1 As 发货数$S1".
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(", #AS{0} As #BS{0}", i.ToString());
            }
            string strSBP1 = strBud.ToString();                   //尺码部分
            //初始化结果表
            string rowTable = Generic.GetTmpTableName();
            strBud.Length = 0;
            strBud.AppendLine(@" SELECT A.DeliveryAdviceID As 发货计划, A.Manual_ID As 手工单号, A.DeliveryAdviceDate As 计划日期, A.Warehouse_No As 发货仓库编号, ");
            strBud.AppendLine(@"        Warehouse.Warehouse_Na As 发货仓库名称,A.BillTypeName As 计划类型, A.ReceiveItemID As 收货单位编号, ");
            strBud.AppendLine(@"        A.ReceiveItemName As 收货单位简称, A.Goods_No As 货号, Goods.Size_Class As __SizeClass__ ,");
            strBud.AppendLine(@"        Goods.Goods_Name As 品名, A.ColorID As 颜色编号, A.Color As 颜色说明, A.Long As 内长" + outItem);
            strBud.AppendLine(@"      " + strSBP1.Replace("#A", "A").Replace("#B", "计划数$") + ", AQuantity As 计划数$合计");
            // Amount columns appear only for amounts requested in OutItem, and only for stages A,
            // B, C and E. D and F carry quantities alone.
            if (lHaveDpAmount) strBud.Append(", ADpAmount As 计划数$吊牌金额");
            if (lHaveUnitAmount) strBud.Append(", AUnitAmount As 计划数$零售金额");
            if (lHaveBalanceAmount) strBud.Append(", ABalanceAmount As 计划数$结算金额");
            strBud.AppendLine(@"      " + strSBP1.Replace("#A", "B").Replace("#B", "装箱数$") + ", BQuantity As 装箱数$合计");
            if (lHaveDpAmount) strBud.Append(", BDpAmount As 装箱数$吊牌金额");
            if (lHaveUnitAmount) strBud.Append(", BUnitAmount As 装箱数$零售金额");
            if (lHaveBalanceAmount) strBud.Append(", BBalanceAmount As 装箱数$结算金额");
            strBud.AppendLine(@"      " + strSBP1.Replace("#A", "C").Replace("#B", "发货数$") + ", CQuantity As 发货数$合计");
            if (lHaveDpAmount) strBud.Append(", CDpAmount As 发货数$吊牌金额");
            if (lHaveUnitAmount) strBud.Append(", CUnitAmount As 发货数$零售金额");
            if (lHaveBalanceAmount) strBud.Append(", CBalanceAmount As 发货数$结算金额");
            strBud.AppendLine(@"      " + strSBP1.Replace("#A", "D").Replace("#B", "出货差异$") + ", DQuantity As 出货差异$合计");
            strBud.AppendLine(@"      " + strSBP1.Replace("#A", "E").Replace("#B", "收货数$") + ", EQuantity As 收货数$合计");
            if (lHaveDpAmount) strBud.Append(", EDpAmount As 收货数$吊牌金额");
            if (lHaveUnitAmount) strBud.Append(", EUnitAmount As 收货数$零售金额");
            if (lHaveBalanceAmount) strBud.Append(", EBalanceAmount As 收货数$结算金额");
            strBud.AppendLine(@"      " + strSBP1.Replace("#A", "F").Replace("#B", "收货差异$") + ", FQuantity As 收货差异$合计");
            strBud.AppendLine(@" INTO " + outTmpTable);
            strBud.AppendLine(@" FROM " + sumTable + " A");
            // The INNER JOINs drop summary rows whose warehouse or goods number has no master row.
            strBud.AppendLine(@"    INNER JOIN Warehouse ON A.Warehouse_No = Warehouse.Warehouse_No");
            strBud.AppendLine(@"    INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
            da.ExecuteNonQuery(strBud.ToString());
            #endregion

            //2.正式输出结果集
            #region 输出正式结果集
            retDataSet = Generic.BuildPageDataTable(da, outTmpTable);

            // Distinct goods numbers go into an ID table, which Generic.GetSizeTable reads.
            string goodsTable = Generic.GetTmpTableName();
            string sqlCMD = string.Format("SELECT DISTINCT Goods_No As ID INTO [{0}] FROM [{1}]", goodsTable, sumTable);
            da.ExecuteNonQuery(sqlCMD);

            DataTable dtSizeClass = Generic.GetSizeTable(da, goodsTable);
            // A DataTable can belong to only one DataSet, so it is detached from any DataSet it
            // came with before being added to retDataSet.
            if (dtSizeClass.DataSet != null)
                dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            retDataSet.Tables.Add(dtSizeClass);

            #endregion

            return retDataSet;
        }

        /// <summary>
        /// Vertical counterpart of CalculateResult: one output row per size, with 尺码 and per-stage
        /// 数量 columns instead of size columns. The optional amount columns follow the same flags,
        /// and no SizeClass table is added.
        /// </summary>
        private DataSet CalculateResultSizeVertical(string sumTable)
        {
            DataSet retDataSet = null;

            StringBuilder strBud = new StringBuilder();
            string outItem = outItemHelper.OutItem.Trim();
            if (!string.IsNullOrEmpty(outItem))
            {
                if (!outItem.StartsWith(","))
                {
                    outItem = "," + outItem;
                }
            }

            //1.获取结果表
            strBud.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(", #AS{0} As #BS{0}", i.ToString());
            }
            string strSBP1 = strBud.ToString();
            string outTmpTable = Generic.GetTmpTableName();
            strBud.Length = 0;
            strBud.AppendLine(@" SELECT A.DeliveryAdviceID As 发货计划, A.Manual_ID As 手工单号, A.DeliveryAdviceDate As 计划日期, A.Warehouse_No As 发货仓库编号,");
            strBud.AppendLine(@"        Warehouse.Warehouse_Na As 发货仓库名称,A.BillTypeName As 计划类型, A.ReceiveItemID As 收货单位编号,");
            strBud.AppendLine(@"        A.ReceiveItemName As 收货单位简称, A.Goods_No As 货号, Goods.Goods_Name As 品名, A.ColorID As 颜色编号,");
            strBud.AppendLine(@"        A.Color As 颜色说明, A.Long As 内长, A.[Size] As 尺码" + outItem);
            strBud.AppendLine(@"      , AQuantity As 计划数$数量");
            if (lHaveDpAmount) strBud.Append(", ADpAmount As 计划数$吊牌金额");
            if (lHaveUnitAmount) strBud.Append(", AUnitAmount As 计划数$零售金额");
            if (lHaveBalanceAmount) strBud.Append(", ABalanceAmount As 计划数$结算金额");
            strBud.AppendLine(@"      , BQuantity As 装箱数$数量");
            if (lHaveDpAmount) strBud.Append(", BDpAmount As 装箱数$吊牌金额");
            if (lHaveUnitAmount) strBud.Append(", BUnitAmount As 装箱数$零售金额");
            if (lHaveBalanceAmount) strBud.Append(", BBalanceAmount As 装箱数$结算金额");
            strBud.AppendLine(@"      , CQuantity As 发货数$数量");
            if (lHaveDpAmount) strBud.Append(", CDpAmount As 发货数$吊牌金额");
            if (lHaveUnitAmount) strBud.Append(", CUnitAmount As 发货数$零售金额");
            if (lHaveBalanceAmount) strBud.Append(", CBalanceAmount As 发货数$结算金额");
            strBud.AppendLine(@"      , DQuantity As 出货差异$数量");
            strBud.AppendLine(@"      , EQuantity As 收货数$数量");
            if (lHaveDpAmount) strBud.Append(", EDpAmount As 收货数$吊牌金额");
            if (lHaveUnitAmount) strBud.Append(", EUnitAmount As 收货数$零售金额");
            if (lHaveBalanceAmount) strBud.Append(", EBalanceAmount As 收货数$结算金额");
            strBud.AppendLine(@"      , FQuantity As 收货差异$数量");
            strBud.AppendLine(@" INTO " + outTmpTable);
            strBud.AppendLine(@" FROM " + sumTable + " A");
            strBud.AppendLine(@"    INNER JOIN Warehouse ON A.Warehouse_No = Warehouse.Warehouse_No");
            strBud.AppendLine(@"    INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
            da.ExecuteNonQuery(strBud.ToString());

            //2.正式输出结果集
            retDataSet = Generic.BuildPageDataTable(da, outTmpTable);

            return retDataSet;
        }

        /// <summary>
        /// 获取某一列的数据
        /// </summary>
        /// <param name="rowTable"></param>
        /// <param name="colTable"></param>
        private void GetColDataFromSize(string rowTable, string colTable)
        {
            StringBuilder strBud = new StringBuilder();
            strBud.Length = 0;
            strBud.Append("CASE");
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN ISNULL(S{0},0) ", i.ToString());
            }
            strBud.Append(" END");
            string strCase = strBud.ToString();

            strBud.Length = 0;
            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, A.DeliveryAdviceID, ");
            strBud.AppendLine(@"        A.Manual_ID, A.DeliveryAdviceDate, A.ReceiveItemID, ReceiveItemName, A.Goods_No, A.Goods_Name, ");
            strBud.AppendLine(@"        A.ColorID, A.Color, A.Long, GS.[Size], GS.FieldName, " + strCase + " As Quantity");
            strBud.AppendLine(@" INTO " + colTable);
            strBud.AppendLine(@" FROM [" + rowTable + "] A");
            strBud.AppendLine(@"      LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No");
            da.ExecuteNonQuery(strBud.ToString());
        }

        /// <summary>
        /// Same unpivot as GetColDataFromSize, but it keeps BillID, which the drill-down views show
        /// as the document or box number. GetDetailResult uses it when sizes are shown vertically.
        /// </summary>
        private void GetColDataFromSize2(string rowTable, string colTable)
        {
            StringBuilder strBud = new StringBuilder();
            strBud.Length = 0;
            strBud.Append("CASE");
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN ISNULL(S{0},0) ", i.ToString());
            }
            strBud.Append(" END");
            string strCase = strBud.ToString();

            strBud.Length = 0;
            strBud.AppendLine(@" SELECT A.Warehouse_No, A.Warehouse_Na, A.BillType, A.BillTypeName, A.BillID, A.DeliveryAdviceID, ");
            strBud.AppendLine(@"        A.Manual_ID, A.DeliveryAdviceDate, A.ReceiveItemID, ReceiveItemName, A.Goods_No, A.Goods_Name, ");
            strBud.AppendLine(@"        A.ColorID, A.Color, A.Long, GS.[Size], GS.FieldName, " + strCase + " As Quantity");
            strBud.AppendLine(@" INTO " + colTable);
            strBud.AppendLine(@" FROM [" + rowTable + "] A");
            strBud.AppendLine(@"      LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No");
            da.ExecuteNonQuery(strBud.ToString());
        }

        /// <summary>
        /// 获取第二级报表
        /// </summary>
        /// <param name="billId"></param>
        /// <param name="key"></param>
        /// <param name="IsHaveSize"></param>
        /// <returns></returns>
        public DataTable GetSecondDetail(string billId, string key, bool IsHaveSize)
        {
            try
            {
            //赋值各种条件
            InitData();

            DataTable retDataTable = null;

            StringBuilder strBud = new StringBuilder();

            //设置各种初始值
            deliveryAdviceID = billId;
            // All three names are set, so the header covers every type regardless of the caller's
            // BillType filter.
            billType = new List<string>();
            billType.Add("配货单");
            billType.Add("调出通知单");
            billType.Add("采购退货通知单");

            // This one name receives whichever detail table the key selects. All four builders
            // write the columns that GetSQL and GetSQLVertical read.
            string deliveryAdviceDetailTable = Generic.GetTmpTableName();   //第二级报表
            string deliveryAdviceTable = Generic.GetTmpTableName();    //计划总表

            //处理第二级报表数据
            CalculateDeliveryAdvice(deliveryAdviceTable);
            // Any key outside the four cases runs no detail builder.
            switch (key.ToLower())
            {
                case "wms_deliveryadvice":
                    //获取发货通知单表明细
                    CalculateDeliveryAdviceDetail(deliveryAdviceDetailTable, deliveryAdviceTable);
                    break;
                case "boxes":
                    //获取发货箱单明细
                     CalculateBoxesDetail(deliveryAdviceDetailTable, deliveryAdviceTable);
                    break;
                case "delivery":
                    //获取配货单表明细
                     CalculateDeliveryDetail(deliveryAdviceDetailTable, deliveryAdviceTable);
                    break;
                case "shoptin":
                    //获取出货单表明细
                     CalculateShopTinDetail(deliveryAdviceDetailTable, deliveryAdviceTable);
                    break;
            }

            //返回结果
            retDataTable = GetDetailResult(deliveryAdviceDetailTable, IsHaveSize, key);

            return retDataTable;
            }
            finally
            {
                ReleaseConnection();
            }
        }

        /// <summary>
        /// When IsHaveSize is true, it reads the detail table with its S1..Sn columns. When false,
        /// it first unpivots the table into tmpTable and reads one row per size. The query runs
        /// directly through ExecuteQueryDataTable, without the paging used by the main report, and
        /// the table is named DataDetail.
        /// </summary>
        private DataTable GetDetailResult(string resultTable, bool IsHaveSize, string type)
        {
            DataTable retDataTable = null;

            string strBud = string.Empty;

            //获取尺码个数
            StringBuilder strBud2 = new StringBuilder();
            strBud2.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud2.AppendFormat(", S{0}", i.ToString());
            }
            string strSBP1 = strBud2.ToString();

            string tmpTable = Generic.GetTmpTableName();

            if (IsHaveSize)
            {
                strBud = GetSQL(type, resultTable);
            }
            else
            {
                this.GetColDataFromSize2(resultTable, tmpTable);
                strBud = GetSQLVertical(type, tmpTable);
            }
            retDataTable = da.ExecuteQueryDataTable(strBud);
            retDataTable.TableName = "DataDetail";

            return retDataTable;
        }

        /// <summary>
        /// 获取SQL语句
        /// </summary>
        /// <param name="type"></param>
        /// <param name="resultTable"></param>
        /// <returns></returns>
        private string GetSQL(string type, string resultTable)
        {
            StringBuilder strBud = new StringBuilder();

            //获取尺码个数
            strBud.Length = 0;
            // The size list is placed after 内长 and followed by Quantity, labelled 合计.
            for (int i = 1; i <= intSizeCount; i++)
            {
                strBud.AppendFormat(", S{0}", i.ToString());
            }
            string strSBP1 = strBud.ToString();

            switch (type.ToLower())
            {
                case "wms_deliveryadvice":
                    strBud.Length = 0;
                    strBud.AppendLine(@" SELECT BillTypeName As 计划类型, BillID As 指令单号, ReceiveItemID As 收货单位, ReceiveItemName As 收货单位简称, ");
                    strBud.AppendLine(@"        Goods_No As 货号, Goods_Name As 品名, ColorID As 颜色, Color As 颜色说明, Long As 内长" + strSBP1 + ",Quantity As 合计");
                    strBud.AppendLine(@" FROM [" + resultTable + "] A ");
                    break;
                case "boxes":
                    strBud.Length = 0;
                    strBud.AppendLine(@" SELECT BillID As 箱号, ReceiveItemID As 收货单位, ReceiveItemName As 收货单位简称, ");
                    strBud.AppendLine(@"        Goods_No As 货号, Goods_Name As 品名, ColorID As 颜色, Color As 颜色说明, Long As 内长" + strSBP1 + ",Quantity As 合计");
                    strBud.AppendLine(@" FROM [" + resultTable + "] A ");
                    break;
                case "delivery":
                    strBud.Length = 0;
                    strBud.AppendLine(@" SELECT BillTypeName As 计划类型, BillID As 出货单号, ReceiveItemID As 收货单位, ReceiveItemName As 收货单位简称, ");
                    strBud.AppendLine(@"        Goods_No As 货号, Goods_Name As 品名, ColorID As 颜色, Color As 颜色说明, Long As 内长" + strSBP1 + ",Quantity As 合计");
                    strBud.AppendLine(@" FROM [" + resultTable + "] A ");
                    break;
                case "shoptin":
                    strBud.Length = 0;
                    strBud.AppendLine(@" SELECT BillTypeName As 计划类型, BillID As 指令单号, ReceiveItemID As 收货单位, ReceiveItemName As 收货单位简称, ");
                    strBud.AppendLine(@"        Goods_No As 货号, Goods_Name As 品名, ColorID As 颜色, Color As 颜色说明, Long As 内长" + strSBP1 + ",Quantity As 合计");
                    strBud.AppendLine(@" FROM [" + resultTable + "] A ");
                    break;
            }

            return strBud.ToString();
        }

        /// <summary>
        /// Uses the same labels as GetSQL, but reads the unpivoted table and shows 尺码 with the
        /// per-size quantity as 数量.
        /// </summary>
        private string GetSQLVertical(string type, string resultTable)
        {
            StringBuilder strBud = new StringBuilder();

            switch (type.ToLower())
            {
                case "wms_deliveryadvice":
                    strBud.Length = 0;
                    strBud.AppendLine(@" SELECT BillTypeName As 计划类型, BillID As 指令单号, ReceiveItemID As 收货单位, ReceiveItemName As 收货单位简称, ");
                    strBud.AppendLine(@"        Goods_No As 货号, Goods_Name As 品名, ColorID As 颜色, Color As 颜色说明, Long As 内长, [Size] As 尺码,Quantity As 数量");
                    strBud.AppendLine(@" FROM [" + resultTable + "] A ");
                    break;
                case "boxes":
                    strBud.Length = 0;
                    strBud.AppendLine(@" SELECT BillID As 箱号, ReceiveItemID As 收货单位, ReceiveItemName As 收货单位简称, ");
                    strBud.AppendLine(@"        Goods_No As 货号, Goods_Name As 品名, ColorID As 颜色, Color As 颜色说明, Long As 内长, [Size] As 尺码,Quantity As 数量");
                    strBud.AppendLine(@" FROM [" + resultTable + "] A ");
                    break;
                case "delivery":
                    strBud.Length = 0;
                    strBud.AppendLine(@" SELECT BillTypeName As 计划类型, BillID As 出货单号, ReceiveItemID As 收货单位, ReceiveItemName As 收货单位简称, ");
                    strBud.AppendLine(@"        Goods_No As 货号, Goods_Name As 品名, ColorID As 颜色, Color As 颜色说明, Long As 内长, [Size] As 尺码,Quantity As 数量");
                    strBud.AppendLine(@" FROM [" + resultTable + "] A ");
                    break;
                case "shoptin":
                    strBud.Length = 0;
                    strBud.AppendLine(@" SELECT BillTypeName As 计划类型, BillID As 指令单号, ReceiveItemID As 收货单位, ReceiveItemName As 收货单位简称, ");
                    strBud.AppendLine(@"        Goods_No As 货号, Goods_Name As 品名, ColorID As 颜色, Color As 颜色说明, Long As 内长, [Size] As 尺码, Quantity As 数量");
                    strBud.AppendLine(@" FROM [" + resultTable + "] A ");
                    break;
            }

            return strBud.ToString();
        }
    }
}
