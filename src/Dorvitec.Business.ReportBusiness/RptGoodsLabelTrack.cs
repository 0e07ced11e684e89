/*
 * Builds a report that traces goods labels through the bill types queried in pssOpenData, by
 * filling one working table with a row per label per linked bill and then reading it back.
 * Calculate drives the sequence: InitData opens a held connection, builds the user's goods filter
 * table and reads the conditions into fields. pssOpenData then creates the empty working table,
 * runs one INSERT…SELECT per selected bill type, and overwrites Price in a single update. A final
 * joined query returns the result as a DataSet. All steps share the DataAccess connection and one
 * StringBuilder, so they must run in this order, one at a time, after DsCondition and UserNo are
 * set.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Dorvitec.DB;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Report calculator driven by two write-only inputs and one public method, with fields
    /// carrying parsed conditions and table names between the steps. InitData resets only the
    /// bill-type flags. A second Calculate on the same instance therefore keeps earlier label, date
    /// and bill-number values whenever the new conditions omit them.
    /// </summary>
    public class RptGoodsLabelTrack
    {
        /// <summary>
        /// Conditions read by InitData: optional tables "GoodsFilter" and "OtherFilter", plus
        /// "OutItem" passed to Generic.GetOutItem. It must be assigned before Calculate, because
        /// InitData calls Tables.Contains on it without a null check.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// User number passed to the goods-rights filter and embedded, quote-doubled, in the
        /// RightCust checks of the shop bill queries.
        /// </summary>
        private String _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Shared query builder. Every method that builds SQL sets Length to 0 first and executes
        /// before returning, so no text from one statement carries into the next.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        //用来保存GoodsFilter的临时表
        private String tbFilterGoods = "";

        /// <summary>
        /// Filled in pssOpenData from Generic.GetTmpTableName. InitTempTable creates the table
        /// under this name, and every GetDataFor method inserts into it by position.
        /// </summary>
        private String tbTempTable = "";  //临时表

        /// <summary>
        /// Replaced in InitData by the helper built from the OutItem table. Its OutItem text is
        /// appended verbatim as extra select columns in GetResultData.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();

        //条件
        private String goodsLabel = "";
        /// <summary>
        /// Lower bound used when OtherFilter has no dateBegin row, so every bill dated from
        /// 1900-01-01 on passes it.
        /// </summary>
        private DateTime dateBegin = new DateTime(1900, 1, 1);
        /// <summary>
        /// Upper bound used when OtherFilter has no dateEnd row: midnight of the day one year after
        /// the object was constructed. It is evaluated once at construction, not when Calculate
        /// runs.
        /// </summary>
        private DateTime dateEnd = DateTime.Now.AddYears(1).Date;
        /// <summary>
        /// Stays true until InitData finds a row for any bill type. While true, pssOpenData runs
        /// every GetDataFor query regardless of the individual flags.
        /// </summary>
        private bool isselectAll = true;
        /// <summary>
        /// Each flag and ID pair below follows one rule: the flag is set when OtherFilter has the
        /// matching row, and a non-blank ID becomes a substring filter on that bill's number.
        /// </summary>
        private bool isWareArrival = false;
        private String WareArrivalID = "";

        private bool isPureceipt = false;
        private String PureceiptID = "";

        private bool isPuReturn = false;
        private string PuReturnId = "";

        private bool isDelivery1or2 = false;
        private string Delivery1or2 = "";
        private bool isDelivery3 = false;
        private string Delivery3 = "";

        private bool isPureceipt2 = false;
        private String PureceiptID2 = "";
        private bool isPureceipt3 = false;
        private String PureceiptID3 = "";

        private bool isPdStock1 = false;
        private String pdStockID1 = "";
        private bool isShopTin1 = false;
        private String ShopTinID1 = "";
        private bool isDealereturn1 = false;
        private String DealereturnID1 = "";
        private bool isShopTout = false;
        private String ShopToutID = "";
        private bool isShopTin2 = false;
        private String ShopTinID2 = "";
        private bool isPdstock2 = false;
        private string PdstockID2 = "";
        private bool isCheck = false;
        private string CheckID = "";

        //数据
        DataAccess da;

        /// <summary>
        /// Opens the connection, builds the rights-limited goods filter, and copies OtherFilter
        /// rows into fields. Each condition is a row whose ID column names it and whose Data column
        /// holds the value. Only the first row per ID is read, so duplicates are ignored. If
        /// OtherFilter is missing, the flags keep their current values, which on a fresh instance
        /// means every bill type is queried.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // The connection is created and kept here so every later query in this run goes
            // through the same one. Calculate disposes it in its finally block.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // Opens only when NewConnection handed back a closed connection, so an already open
            // one is not opened again.
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            // Without a GoodsFilter table, null is passed in place of the table; the result still
            // depends on _UserNo.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbFilterGoods = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbFilterGoods = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column of the filter table, which every Exists (… gf.Id) clause in
            // the GetDataFor queries probes for each candidate label row. The returned name is
            // placed inside brackets as is, so it has to be a plain table name.
            da.ExecuteNonQuery(String.Format("Create NonClustered Index [ID] On [{0}](ID asc) on [primary]", tbFilterGoods));

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dt = _DsCondition.Tables["OtherFilter"];
                // DataTable.Select filter expression. A result of length 0 means the condition is
                // absent and the field keeps its current value.
                DataRow[] drGoodsLabel = dt.Select("ID='GoodsLabel'");
                if (drGoodsLabel.Length != 0)
                {
                    // Trimmed, so a label made only of spaces counts as blank. A blank label
                    // switches every query from exact-label matching to the goods filter table.
                    goodsLabel = ConvertService.ConvertToString(drGoodsLabel[0]["Data"]).Trim();
                }

                DataRow[] drDate1 = dt.Select("ID='dateBegin'");
                if (drDate1.Length != 0)
                {
                    // ConvertService turns the Data value into a DateTime; each query then
                    // compares the bill date against it inclusively.
                    dateBegin = ConvertService.ConvertToDateTime(drDate1[0]["Data"]);
                }

                DataRow[] drDate2 = dt.Select("ID='dateEnd'");
                if (drDate2.Length != 0)
                {
                    dateEnd = ConvertService.ConvertToDateTime(drDate2[0]["Data"]);
                }

                // Reset before the checks below. Any one matching row turns it off, so naming even
                // one bill type limits the run to the named types. Example: rows for Pureceipt and
                // Check only leave isselectAll false, and only GetDataForPuReceipt and
                // GetDataForCheck insert rows.
                isselectAll = true;

                DataRow[] drWareArrival = dt.Select("ID='WareArrival'");
                // Cleared before each check, so a flag is true only when this run's OtherFilter
                // holds the row.
                isWareArrival = false;
                if (drWareArrival.Length != 0)
                {
                    isWareArrival = true;
                    isselectAll = false;
                    // The row's presence alone selects the type; Data only narrows it. A row with
                    // empty Data selects every Type 1 arrival bill in the date range.
                    WareArrivalID = ConvertService.ConvertToString(drWareArrival[0]["Data"]);
                }

                DataRow[] drPureceipt = dt.Select("ID='Pureceipt'");
                isPureceipt = false;
                if (drPureceipt.Length != 0)
                {
                    isPureceipt = true;
                    isselectAll = false;
                    PureceiptID = ConvertService.ConvertToString(drPureceipt[0]["Data"]);
                }

                DataRow[] drPuReturn = dt.Select("ID='PuReturn'");
                isPuReturn = false;
                if (drPuReturn.Length != 0)
                {
                    isPuReturn = true;
                    isselectAll = false;
                    PuReturnId = ConvertService.ConvertToString(drPuReturn[0]["Data"]);
                }

                DataRow[] drDelivery1or2 = dt.Select("ID='Delivery1or2'");
                isDelivery1or2 = false;
                if (drDelivery1or2.Length != 0)
                {
                    isDelivery1or2 = true;
                    isselectAll = false;
                    Delivery1or2 = ConvertService.ConvertToString(drDelivery1or2[0]["Data"]);
                }

                DataRow[] drDelivery3 = dt.Select("ID='Delivery3'");
                isDelivery3 = false;
                if (drDelivery3.Length != 0)
                {
                    isDelivery3 = true;
                    isselectAll = false;
                    Delivery3 = ConvertService.ConvertToString(drDelivery3[0]["Data"]);
                }

                DataRow[] drPureceipt2 = dt.Select("ID='Pureceipt2'");
                isPureceipt2 = false;
                if (drPureceipt2.Length != 0)
                {
                    isPureceipt2 = true;
                    isselectAll = false;
                    PureceiptID2 = ConvertService.ConvertToString(drPureceipt2[0]["Data"]);
                }

                DataRow[] drPureceipt3 = dt.Select("ID='Pureceipt3'");
                isPureceipt3 = false;
                if (drPureceipt3.Length != 0)
                {
                    isPureceipt3 = true;
                    isselectAll = false;
                    PureceiptID3 = ConvertService.ConvertToString(drPureceipt3[0]["Data"]);
                }

                DataRow[] drPdStock1 = dt.Select("ID='PdStock1'");
                isPdStock1 = false;
                if (drPdStock1.Length != 0)
                {
                    isPdStock1 = true;
                    isselectAll = false;
                    pdStockID1 = ConvertService.ConvertToString(drPdStock1[0]["Data"]);
                }

                DataRow[] drShopTin1 = dt.Select("ID='ShopTin1'");
                isShopTin1 = false;
                if (drShopTin1.Length != 0)
                {
                    isShopTin1 = true;
                    isselectAll = false;
                    ShopTinID1 = ConvertService.ConvertToString(drShopTin1[0]["Data"]);
                }

                DataRow[] drDealereturn1 = dt.Select("ID='Dealereturn1'");
                isDealereturn1 = false;
                if (drDealereturn1.Length != 0)
                {
                    isDealereturn1 = true;
                    isselectAll = false;
                    DealereturnID1 = ConvertService.ConvertToString(drDealereturn1[0]["Data"]);
                }

                DataRow[] drShopTout = dt.Select("ID='ShopTout'");
                isShopTout = false;
                if (drShopTout.Length != 0)
                {
                    isShopTout = true;
                    isselectAll = false;
                    ShopToutID = ConvertService.ConvertToString(drShopTout[0]["Data"]);
                }

                DataRow[] drShopTin2 = dt.Select("ID='ShopTin2'");
                isShopTin2 = false;
                if (drShopTin2.Length != 0)
                {
                    isShopTin2 = true;
                    isselectAll = false;
                    ShopTinID2 = ConvertService.ConvertToString(drShopTin2[0]["Data"]);
                }

                // This condition is keyed 'PdstockID2' and feeds isPdstock2 and
                // GetDataForPdStock2.
                DataRow[] drPdstockID2 = dt.Select("ID='PdstockID2'");
                isPdstock2 = false;
                if (drPdstockID2.Length != 0)
                {
                    isPdstock2 = true;
                    isselectAll = false;
                    PdstockID2 = ConvertService.ConvertToString(drPdstockID2[0]["Data"]);
                }

                DataRow[] drCheck = dt.Select("ID='Check'");
                isCheck = false;
                if (drCheck.Length != 0)
                {
                    isCheck = true;
                    isselectAll = false;
                    CheckID = ConvertService.ConvertToString(drCheck[0]["Data"]);
                }
            }

            // Builds the extra-column list that only GetResultData uses.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Public entry point: parses conditions, fills the working table and returns a DataSet
        /// whose first table is named ReportData. The finally block disposes the connection both on
        /// success and when any step throws, including InitData itself.
        /// </summary>
        public DataSet Calculate()
        {
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                // The null checks cover a failure inside new DataAccess() or NewConnection, before
                // da or its connection was assigned.
                if (da != null && da.Connection != null) da.Connection.Dispose();
            }
        }

        /// <summary>
        /// Runs the fill in a fixed order: create the empty table, add rows per selected bill type,
        /// set prices, then read the report. The inserts are independent of each other, so their
        /// order affects only insertion order. The final select has no ORDER BY.
        /// </summary>
        private DataSet pssOpenData()
        {
            // A new name is fetched on each run before InitTempTable creates a table under it.
            tbTempTable = Generic.GetTmpTableName();

            // Must come before any insert, since every GetDataFor method inserts into this table
            // without column names.
            InitTempTable();
            // Each guard runs its query when no type was named or when this type was named.
            if (isselectAll || isWareArrival)
            {
                GetDataForWareArrival();
            }
            if (isselectAll || isPureceipt)
            {
                GetDataForPuReceipt();
            }
            if (isselectAll || isPuReturn)
            {
                GetDataForPuReturn();
            }
            if (isselectAll || isDelivery1or2)
            {
                GetDataForDelivery1or2();
            }
            if (isselectAll || isDelivery3)
            {
                GetDataForDelivery3();
            }
            if (isselectAll || isPureceipt2)
            {
                GetDataForPuReceipt2();
            }
            if (isselectAll || isPureceipt3)
            {
                GetDataForPuReceipt3();
            }
            if (isselectAll || isPdStock1)
            {
                GetDataForPdStock1();
            }
            if (isselectAll || isShopTin1)
            {
                GetDataForShopTin1();
            }
            if (isselectAll || isDealereturn1)
            {
                GetDataForDealereturn1();
            }
            if (isselectAll || isShopTout)
            {
                GetDataForShopTout();
            }
            if (isselectAll || isShopTin2)
            {
                GetDataForShopTin2();
            }
            if (isselectAll || isPdstock2)
            {
                GetDataForPdStock2();
            }
            if (isselectAll || isCheck)
            {
                GetDataForCheck();
            }
            // Must follow all inserts. It overwrites Price on every matched row, including the
            // supplier prices the arrival and receipt inserts wrote.
            GetUnitPrice();
            // The joins in this final read can drop rows from the working table but never add any.
            DataSet ds = GetResultData();
            return ds;
        }

        /// <summary>
        /// Final read: selects the working table with captioned columns, appends any OutItem
        /// columns, and joins goods and color data.
        /// </summary>
        private DataSet GetResultData()
        {
            String outItem = outItemHelper.OutItem;
            //查询
            sb.Length = 0;
            sb.AppendLine(" select a.[OrderType] as [单据类型],a.OrderNo as [单号],a.OrderDate [日期],a.OutNo [出货方编号],a.OutNa [出货方名称]");
            sb.AppendLine(" ,InNo as [收货方编号],a.InNa as [收货方名称],a.LabelNo as [标签],a.Goods_No as [货号],a.ColorId as [颜色],vr.color as [颜色说明],a.Size as [尺码]");
            sb.AppendLine(" ,a.Quantity as [数量],a.BalancePrice as [销售价格],a.Price as [采购价]");
            // OutItem is spliced in as raw select text after a leading comma, so it must be a
            // valid select-list fragment in the scope of aliases a, g and vr.
            if (!String.IsNullOrWhiteSpace(outItem))
            {
                sb.AppendFormat(",{0}", outItem);
            }
            sb.AppendFormat(" from {0} a \n", tbTempTable);
            //对于已做假删除商品的处理
            sb.AppendFormat(" inner join goods g on g.goods_no=a.Goods_No ");
            // The left join keeps rows whose goods and color pair has no entry in vGoodsColor; the
            // color caption column is then NULL.
            sb.AppendLine("   left join vGoodsColor vr on (vr.goods_no=a.Goods_No and vr.ColorId=a.ColorId) ");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            // Renamed so callers can read the result by the name ReportData instead of the default
            // table name.
            ds.Tables[0].TableName = "ReportData";
            return ds;
        }

        /// <summary>
        /// Creates the working table with no rows by running SELECT TOP 0 … INTO. Column types come
        /// from the referenced source columns and the casts. Later inserts give no column names, so
        /// each must supply these 14 values in this order: OrderType, OrderNo, OrderDate, OutNo,
        /// OutNa, InNo, InNa, LabelNo, Goods_No, ColorId, Size, Quantity, Price, BalancePrice.
        /// </summary>
        private void InitTempTable()
        {
            sb.Length = 0;
            // The casts give OrderType, Price and BalancePrice explicit types, because their
            // values come from literals rather than source columns. TOP 0 means the joins only fix
            // the schema and return no data.
            sb.AppendLine(" Select Top 0 cast('' as varchar(32)) as [OrderType], a.ArrivalID as OrderNo,a.esti_Date as OrderDate");
            sb.AppendLine(" , a.Supply_No as OutNo, c.Supply_Na as OutNa,a.Warehouse_No as InNo,d.Warehouse_Na as InNa,b.LabelNo as LabelNo");
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,e.Quantity,cast(0 as numeric(18,2) ) Price,cast(0 as numeric(18,2)) as BalancePrice");
            sb.AppendLine(" into " + tbTempTable);
            sb.AppendLine(" from Arrival a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.ArrivalID=b.AccBillNo");
            sb.AppendLine(" inner join Supply c on a.Supply_No=c.Supply_No");
            sb.AppendLine(" inner join Warehouse d on a.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Adds one row per label linked to a Type 1 arrival bill through GoodsLabelBill, priced
        /// from ArrivalGoods. The ArrivalGoods join uses only the bill and goods numbers, so a
        /// goods number on several detail lines of one bill yields one row per line for each label.
        /// The filter block after the joins recurs in every GetDataFor method: goods filter or
        /// exact label, optional substring bill-number match, then an inclusive date range.
        /// </summary>
        private void GetDataForWareArrival()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '厂家到货通知单' as [OrderType], a.ArrivalID as OrderNo,a.esti_Date as OrderDate");
            sb.AppendLine(" , a.Supply_No as OutNo, c.Supply_Na as OutNa,a.Warehouse_No as InNo,d.Warehouse_Na as InNa,b.LabelNo as LabelNo");
            // Quantity is the literal 1, so each row counts one label. The f.Price written here is
            // later replaced by GetUnitPrice on rows it matches.
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,f.Price,0");
            sb.AppendLine(" from Arrival a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.ArrivalID=b.AccBillNo");
            sb.AppendLine(" inner join Supply c on a.Supply_No=c.Supply_No");
            sb.AppendLine(" inner join Warehouse d on a.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" inner join ArrivalGoods f on a.ArrivalID=f.ArrivalID and f.Goods_No=e.Goods_No");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and a.Type=1");
            sb.AppendLine(" and b.AccBillType='厂家到货通知单'");
            // A blank label restricts rows to goods in the rights filter table. A given label is
            // matched exactly, and the goods filter is skipped entirely.
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                // SqlText doubles single quotes so the value stays inside the literal; for
                // example, A'1 becomes A''1.
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(WareArrivalID))
            {
                // Substring match on the bill number: 12 matches both A12 and B1234.
                sb.AppendLine(" and a.ArrivalID like '%" + SqlText(WareArrivalID) + "%'");
            }
            // Both bounds are inclusive and are sent as the current culture's short date text, so
            // any time part of the bounds is dropped.
            sb.AppendLine(String.Format(" and a.esti_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.esti_Date <= '{0}'", dateEnd.ToShortDateString()));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Same pattern for Type 1 purchase receipts, priced from PuReceiptGoods.UnitPrice. The
        /// OrderType caption written to the row differs from the AccBillType literal the link is
        /// matched on. That AccBillType literal is the same one GetUnitPrice searches for.
        /// </summary>
        private void GetDataForPuReceipt()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '厂家来货单', a.PureceiptID ,a.Receipt_Date ");
            sb.AppendLine(" , a.Supply_No, c.Supply_Na,a.Warehouse_No,d.Warehouse_Na,b.LabelNo");
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,f.UnitPrice,0");
            sb.AppendLine(" from PuReceipt a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.PureceiptID=b.AccBillNo");
            sb.AppendLine(" inner join Supply c on a.Supply_No=c.Supply_No");
            sb.AppendLine(" inner join Warehouse d on a.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" inner join PuReceiptGoods f on a.PureceiptID=f.PureceiptID and f.Goods_No=e.Goods_No");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and  a.Type=1");
            sb.AppendLine(" and b.AccBillType='厂家收货单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(PureceiptID))
            {
                sb.AppendLine(" and a.PureceiptID like '%" + SqlText(PureceiptID) + "%'");
            }
            sb.AppendLine(String.Format(" and a.Receipt_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.Receipt_Date <= '{0}'", dateEnd.ToShortDateString()));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Purchase returns have no Type filter and write 0 for both prices at insert. A label is
        /// linked when its bill type equals either of two literals.
        /// </summary>
        private void GetDataForPuReturn()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '采购退货单', a.PuReturnID ,a.Receipt_Date ");
            // The warehouse fills the OutNo and OutNa positions and the supplier fills InNo and
            // InNa, the reverse of the arrival and receipt rows.
            sb.AppendLine(" ,a.Warehouse_No ,d.Warehouse_Na, a.Supply_No, c.Supply_Na ,b.LabelNo");
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,0,0");
            sb.AppendLine(" from PuReturn a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.PuReturnID=b.AccBillNo");
            sb.AppendLine(" inner join Supply c on a.Supply_No=c.Supply_No");
            sb.AppendLine(" inner join Warehouse d on a.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and (b.AccBillType='采购退货单' or b.AccBillType='代理采购退货单')");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(PuReturnId))
            {
                sb.AppendLine(" and a.PuReturnID like '%" + SqlText(PuReturnId) + "%'");
            }
            sb.AppendLine(String.Format(" and a.Receipt_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.Receipt_Date <= '{0}'", dateEnd.ToShortDateString()));
            da.ExecuteNonQuery(sb.ToString());
        }
         /// <summary>
         /// Deliveries of Type 1 or 2; the customer fills the receiving columns and DeliveryGoods
         /// supplies the sale price.
         /// </summary>
         private void GetDataForDelivery1or2()
        {
             sb.Length = 0;
             sb.AppendLine(" insert into " + tbTempTable);
             sb.AppendLine(" Select '仓库出货单', a.DeliveryID,a.Delivery_Date");
             sb.AppendLine(" ,a.Warehouse_No,d.Warehouse_Na, a.Customer_id, c.Customer_Na,b.LabelNo");
             // BalancePrice takes the detail line's UnitPrice only on Type 1 bills; Type 2 bills
             // get 0. Example: a line with UnitPrice 120 gives 120 on a Type 1 bill and 0 on a
             // Type 2 bill.
             sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,0,case a.Type when 1 then f.UnitPrice else 0 end");
            sb.AppendLine(" from Delivery a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.DeliveryID=b.AccBillNo");
            sb.AppendLine(" inner join Customer c on a.Customer_id=c.Customer_id");
            sb.AppendLine(" inner join Warehouse d on a.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" inner join DeliveryGoods f on a.DeliveryID=f.DeliveryID and f.Goods_No=e.Goods_No");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and a.Type in (1,2)");
            sb.AppendLine(" and b.AccBillType='出货单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(Delivery1or2))
            {
                sb.AppendLine(" and a.DeliveryID like '%" + SqlText(Delivery1or2) + "%'");
            }
            sb.AppendLine(String.Format(" and a.Delivery_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.Delivery_Date <= '{0}'", dateEnd.ToShortDateString()));
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// Type 3 deliveries join Warehouse twice: c for ToWarehouse_No on the receiving side and d
        /// for the sending warehouse. With no detail-line join, each GoodsLabelBill link yields one
        /// row.
        /// </summary>
        private void GetDataForDelivery3()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '仓库调出单', a.DeliveryID,a.Delivery_Date");
             sb.AppendLine(" ,a.Warehouse_No,d.Warehouse_Na, a.ToWarehouse_No, C.Warehouse_Na,b.LabelNo");
             sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,0,0");
             sb.AppendLine(" from Delivery a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.DeliveryID=b.AccBillNo");
            sb.AppendLine(" inner join Warehouse c on a.ToWarehouse_No=c.Warehouse_No");
            sb.AppendLine(" inner join Warehouse d on a.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and a.Type=3");
            sb.AppendLine(" and b.AccBillType='仓库调出单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(Delivery3))
            {
                sb.AppendLine(" and a.DeliveryID like '%" + SqlText(Delivery3) + "%'");
            }
            sb.AppendLine(String.Format(" and a.Delivery_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.Delivery_Date <= '{0}'", dateEnd.ToShortDateString()));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Type 2 receipts whose sending side is a customer; there is no detail join and both
        /// prices are 0 at insert.
        /// </summary>
        private void GetDataForPuReceipt2()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '仓库调入单', a.PureceiptID ,a.Receipt_Date ");
            sb.AppendLine(" , a.Customer_id, c.Customer_Na,a.Warehouse_No,d.Warehouse_Na,b.LabelNo");
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,0,0");
            sb.AppendLine(" from PuReceipt a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.PureceiptID=b.AccBillNo");
            sb.AppendLine(" inner join Customer c on a.Customer_id=c.Customer_id");
            sb.AppendLine(" inner join Warehouse d on a.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and  a.Type=2");
            sb.AppendLine(" and b.AccBillType='仓库调入单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(PureceiptID2))
            {
                sb.AppendLine(" and a.PureceiptID like '%" + SqlText(PureceiptID2) + "%'");
            }
            sb.AppendLine(String.Format(" and a.Receipt_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.Receipt_Date <= '{0}'", dateEnd.ToShortDateString()));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Type 3 receipts, again with the sending side taken from Customer. The bill link is
        /// matched on a literal that differs from the OrderType caption written to the row.
        /// </summary>
        private void GetDataForPuReceipt3()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '仓库收退货单', a.PureceiptID ,a.Receipt_Date ");
            sb.AppendLine(" , a.Customer_ID, c.Customer_Na,a.Warehouse_No,d.Warehouse_Na,b.LabelNo");
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,0,0");
            sb.AppendLine(" from PuReceipt a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.PureceiptID=b.AccBillNo");
            sb.AppendLine(" inner join Customer c on a.Customer_ID=c.Customer_ID");
            sb.AppendLine(" inner join Warehouse d on a.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and  a.Type=3");
            sb.AppendLine(" and b.AccBillType='店铺收退货单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(PureceiptID3))
            {
                sb.AppendLine(" and a.PureceiptID like '%" + SqlText(PureceiptID3) + "%'");
            }
            sb.AppendLine(String.Format(" and a.Receipt_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.Receipt_Date <= '{0}'", dateEnd.ToShortDateString()));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Type 1 stock counts have no sending side, so OutNo and OutNa are empty strings, and the
        /// counted warehouse fills the receiving columns.
        /// </summary>
        private void GetDataForPdStock1()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '仓库盘点单', a.PdstockID ,a.PdStock_Date ");
            sb.AppendLine(" , '', '',a.Warehouse_No,d.Warehouse_Na,b.LabelNo");
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,0,0");
            sb.AppendLine(" from Pdstock a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.PdstockID=b.AccBillNo");
            sb.AppendLine(" inner join Warehouse d on a.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and  a.Type=1");
            sb.AppendLine(" and b.AccBillType='盘点单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(pdStockID1))
            {
                sb.AppendLine(" and a.PdstockID like '%" + SqlText(pdStockID1) + "%'");
            }
            sb.AppendLine(String.Format(" and a.PdStock_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.PdStock_Date <= '{0}'", dateEnd.ToShortDateString()));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Type 1 shop receipts. Only the receiving shop is recorded, with its name taken from
        /// Customer. From here on, the shop queries also require a RightCust row for the user.
        /// </summary>
        private void GetDataForShopTin1()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '店铺收货单', a.ShopTinID ,a.Tin_Date ");
            sb.AppendLine(" , '', '',a.TInShop,d.Customer_Na,b.LabelNo");
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,0,0");
            sb.AppendLine(" from ShopTin a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.ShopTinID=b.AccBillNo");
            sb.AppendLine(" inner join Customer d on a.TinShop=d.Customer_Id");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and  a.Type=1");
            sb.AppendLine(" and b.AccBillType='店铺收货单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(ShopTinID1))
            {
                sb.AppendLine(" and a.ShopTinID like '%" + SqlText(ShopTinID1) + "%'");
            }
            sb.AppendLine(String.Format(" and a.Tin_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.Tin_Date <= '{0}'", dateEnd.ToShortDateString()));
            // Keeps the bill only when RightCust grants the user the receiving shop, or holds a
            // row for this user whose Customer_ID is the literal in the OR, which matches any
            // shop. The clause begins with 'and' without a leading space; the preceding AppendLine
            // ended the line, so the text still separates. A null _UserNo is formatted as an empty
            // string.
            sb.AppendFormat("and EXISTS (SELECT 1 FROM RightCust WHERE ( Customer_ID  = a.tinshop OR Customer_ID = '全部') AND UserNo = '{0}') \n", SqlText(_UserNo));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Type 1 shop returns, from a customer to a warehouse. Rights are checked against the
        /// returning customer.
        /// </summary>
        private void GetDataForDealereturn1()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '店铺退货单', a.DealereturnID ,a.Return_Date ");
            sb.AppendLine(" , a.Customer_id, c.Customer_Na,a.Warehouse_No,d.Warehouse_Na,b.LabelNo");
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,0,0");
            sb.AppendLine(" from Dealereturn a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.DealereturnID=b.AccBillNo");
            sb.AppendLine(" inner join Customer c on a.Customer_id=c.Customer_Id");
            sb.AppendLine(" inner join Warehouse d on a.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and  a.Type=1");
            sb.AppendLine(" and b.AccBillType='店铺退货单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(DealereturnID1))
            {
                sb.AppendLine(" and a.DealereturnID like '%" + SqlText(DealereturnID1) + "%'");
            }
            sb.AppendLine(String.Format(" and a.Return_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.Return_Date <= '{0}'", dateEnd.ToShortDateString()));
            sb.AppendFormat("and EXISTS (SELECT 1 FROM RightCust WHERE (Customer_ID = a.Customer_ID OR Customer_ID = '全部') AND UserNo = '{0}') \n", SqlText(_UserNo));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Shop transfers out, with no Type filter. Both shops come from Customer (c sending, d
        /// receiving), the detail join supplies the price, and rights are checked on the sending
        /// shop.
        /// </summary>
        private void GetDataForShopTout()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '店铺调出单', a.ShopToutID ,a.Tout_Date ");
            sb.AppendLine(" , a.ToutShop,c.Customer_Na,a.TinShop,d.Customer_Na,b.LabelNo");
            // BalancePrice is the detail line's BalancePrice only when the receiving customer's
            // Mathod is one of the three listed literals; otherwise it is 0.
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,0,case when d.Mathod in ('加盟','代理','批发') then f.BalancePrice else 0 end");
            sb.AppendLine(" from ShopTout a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.ShopToutID=b.AccBillNo");
            sb.AppendLine(" inner join Customer c on a.ToutShop=c.Customer_Id");
            sb.AppendLine(" inner join Customer d on a.TinShop=d.Customer_Id");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" inner join ShopToutGoods f on a.ShopToutID=F.ShopToutID and e.Goods_No=f.Goods_No");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and b.AccBillType='店铺调出单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(ShopToutID))
            {
                sb.AppendLine(" and a.ShopToutID like '%" + SqlText(ShopToutID) + "%'");
            }
            sb.AppendLine(String.Format(" and a.Tout_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.Tout_Date <= '{0}'", dateEnd.ToShortDateString()));
            sb.AppendFormat("and EXISTS (SELECT 1 FROM RightCust WHERE (Customer_ID = a.ToutShop OR Customer_ID = '全部') AND UserNo = '{0}') \n", SqlText(_UserNo));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Type 2 shop receipts from another shop, with both shops from Customer. Rights are
        /// checked on the receiving shop. The RightCust clause comes before the date bounds here,
        /// which does not change the result, since every condition is joined with AND.
        /// </summary>
        private void GetDataForShopTin2()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '店铺调入单', a.ShopTinID ,a.Tin_Date ");
            sb.AppendLine(" , a.ToutShop,c.Customer_Na,a.TinShop,d.Customer_Na,b.LabelNo");
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,0,0");
            sb.AppendLine(" from ShopTin a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.ShopTinID=b.AccBillNo");
            sb.AppendLine(" inner join Customer c on a.ToutShop=c.Customer_Id");
            sb.AppendLine(" inner join Customer d on a.TinShop=d.Customer_Id");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and  a.Type=2");
            sb.AppendLine(" and b.AccBillType='店铺调入单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(ShopTinID2))
            {
                sb.AppendLine(" and a.ShopTinID like '%" + SqlText(ShopTinID2) + "%'");
            }
            sb.AppendFormat("and EXISTS (SELECT 1 FROM RightCust WHERE (Customer_ID = a.Tinshop OR Customer_ID = '全部') AND UserNo = '{0}') \n", SqlText(_UserNo));
            sb.AppendLine(String.Format(" and a.Tin_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.Tin_Date <= '{0}'", dateEnd.ToShortDateString()));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Type 2 stock counts at a shop. The shop fills the receiving columns and is the one the
        /// rights check uses.
        /// </summary>
        private void GetDataForPdStock2()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '店铺盘点单', a.PdstockID ,a.PdStock_Date ");
            sb.AppendLine(" , '', '',a.Customer_id,d.Customer_Na,b.LabelNo");
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,1,0,0");
            sb.AppendLine(" from Pdstock a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.PdstockID=b.AccBillNo");
            sb.AppendLine(" inner join Customer d on a.Customer_id=d.Customer_id");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and  a.Type=2");
            sb.AppendLine(" and b.AccBillType='店铺盘点单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(PdstockID2))
            {
                sb.AppendLine(" and a.PdstockID like '%" + SqlText(PdstockID2) + "%'");
            }
            sb.AppendLine(String.Format(" and a.PdStock_Date >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.PdStock_Date <= '{0}'", dateEnd.ToShortDateString()));
            sb.AppendFormat("and EXISTS (SELECT 1 FROM RightCust WHERE (Customer_ID = a.Customer_ID OR Customer_ID = '全部') AND UserNo = '{0}') \n", SqlText(_UserNo));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Reads from the vn_Check view and its detail view vn_CheckGoods. The customer fills the
        /// sending columns, and the receiving columns are empty strings.
        /// </summary>
        private void GetDataForCheck()
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempTable);
            sb.AppendLine(" Select '店铺核销单', a.CheckID ,a.CheckDate ");
            sb.AppendLine(" , a.Customer_Id,c.Customer_Na,'','',b.LabelNo");
            // Quantity keeps only the sign of the detail line: -3 gives -1, while 0 or 5 give 1.
            // BalancePrice is the line's DiscountPrice.
            sb.AppendLine(" ,e.Goods_No,e.ColorId,e.Size,case when f.Quantity<0 then -1 else 1 end ,0,f.DiscountPrice");
            sb.AppendLine(" from vn_Check a");
            sb.AppendLine(" inner join GoodsLabelBill b on a.CheckID=b.AccBillNo");
            sb.AppendLine(" inner join Customer c on a.Customer_Id=c.Customer_Id");
            sb.AppendLine(" inner join GoodsLabel e on b.LabelNo=e.LabelNo");
            // One row per detail line of the same goods number, as in the arrival query.
            sb.AppendLine(" inner join vn_CheckGoods f on a.CheckID=F.CheckID and e.Goods_No=f.Goods_No");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" and b.AccBillType='核销单'");
            if (String.IsNullOrWhiteSpace(goodsLabel))
            {
                sb.AppendLine(" and Exists (Select 1 from " + tbFilterGoods + " Gf where e.goods_No=gf.Id)");
            }
            else
            {
                sb.AppendLine(" and b.LabelNo='" + SqlText(goodsLabel) + "'");
            }
            if (!String.IsNullOrWhiteSpace(CheckID))
            {
                sb.AppendLine(" and a.CheckID like '%" + SqlText(CheckID) + "%'");
            }
            sb.AppendLine(String.Format(" and a.CheckDate >= '{0}'", dateBegin.ToShortDateString()));
            sb.AppendLine(String.Format(" and a.CheckDate <= '{0}'", dateEnd.ToShortDateString()));
            // Rights are checked on the customer of the check bill.
            sb.AppendFormat("and EXISTS (SELECT 1 FROM RightCust WHERE (Customer_ID = a.Customer_ID OR Customer_ID = '全部') AND UserNo = '{0}') \n", SqlText(_UserNo));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Sets Price on the working rows in one statement. For each label, a non-zero UnitPrice
        /// from a linked PuReceipt detail line with the same goods number is used. When there is
        /// none, the goods' WholeSalePrice is used. Example: linked lines priced 0 and 35.50 give
        /// 35.50; no linked receipt and WholeSalePrice 59 give 59.
        /// </summary>
        private void GetUnitPrice()
        {
            sb.Length = 0;
            sb.AppendLine(" Update a set");
            sb.AppendLine(" a.Price=case when isnull(e.UnitPrice,0)<>0 then e.UnitPrice else f.WholeSalePrice end");
            sb.AppendLine(" from " + tbTempTable + " a");
            // Because of the inner joins to GoodsLabel and goods, rows without a match in either
            // keep the Price written at insert time.
            sb.AppendLine(" inner join GoodsLabel c on a.LabelNo=c.LabelNo");
            // OUTER APPLY keeps labels with no qualifying receipt. e.UnitPrice is then NULL,
            // isnull turns it into 0, and the wholesale branch is taken. TOP 1 has no ORDER BY, so
            // when several non-zero prices qualify, the query does not fix which one is used.
            sb.AppendLine(" outer apply (select top 1 pg.UnitPrice from GoodsLabelBill b");
            sb.AppendLine("   inner join PuReceipt d on b.AccBillNo=d.PuReceiptId");
            sb.AppendLine("   inner join PuReceiptGoods pg on d.PuReceiptId=pg.PuReceiptId and pg.Goods_No=c.Goods_No");
            sb.AppendLine("   where b.LabelNo=a.LabelNo and b.AccBillType='厂家收货单' and isnull(pg.UnitPrice,0)<>0) e");
            sb.AppendLine(" inner join goods f on c.Goods_No=f.Goods_No");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a T-SQL string literal; null is
        /// returned unchanged.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
