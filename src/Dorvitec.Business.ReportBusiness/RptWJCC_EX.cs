/*
 * Builds a warehouse stock-flow report: for each warehouse, goods, color and Long key it collects
 * opening stock, every posted inbound and outbound document in the date range, and a closing
 * quantity built up from them, then sums everything into a result DataSet. Callers set DsCondition
 * and UserNo, then call Calculate, which runs InitData and then pssOpenData. pssOpenData fills one
 * database work table through a shared StringBuilder and one shared connection, and its steps must
 * run in the order shown. Flags read from the OutItem text decide which amount columns exist, so
 * CreateTempTable, the inserts, UpdateAmount and GetResult must all see the same flags and
 * fieldHead prefixes. GetSecondDetail is a separate entry point that lists the single documents
 * behind one report cell.
 */
namespace Dorvitec.Business.ReportBusiness
{
    using Dorvitec.DB;
    using Torvoza.Common.Dal;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;

    /// <summary>
    /// Holds per-calculation state in fields (connection, work table names, dates, flags, builder),
    /// so one instance runs one calculation at a time. The methods read these fields rather than
    /// taking them as parameters. Calculate fills them through InitData before any query is built.
    /// GetSecondDetail can also run on its own instance and sets only the dates and, when needed,
    /// the connection.
    /// </summary>
    public class RptWJCC_EX
    {
        /// <summary>
        /// Condition set supplied by the caller. InitData reads the OtherFilter and OutItem tables
        /// from it without checking that they exist. The WarehouseFilter and GoodsFilter tables are
        /// optional; when one is missing, the matching rights filter is built with null input.
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// User number passed to both rights-filter builders, so the warehouse and goods lists are
        /// limited to what this user may see.
        /// </summary>
        private string _UserNo;
        /// <summary>
        /// Name of the database table with an ID column listing the allowed goods. Every movement
        /// query inner-joins on it, so goods not listed never reach the report.
        /// </summary>
        private string tbGoodsFilter;
        /// <summary>
        /// Name of the database table with an ID column listing the allowed warehouses. The
        /// movement queries inner-join on it, and GetCostData uses it to find which companies need
        /// cost prices.
        /// </summary>
        private string tbWarehouseFilter;
        /// <summary>
        /// Name of the work table that every movement step inserts into. It gets several rows per
        /// key, one or more per movement type, and GetResult sums them into the final rows.
        /// </summary>
        private string tbTempResult;
        /// <summary>
        /// Data access object opened by InitData with ManualConnection on. Every statement of one
        /// calculation runs through this one connection, and pssOpenData closes it at the end.
        /// </summary>
        private Dorvitec.DB.DataAccess da;
        /// <summary>
        /// Start of the report period. Movement queries filter on it inclusively. Opening stock and
        /// opening cost prices are taken as of the day before it.
        /// </summary>
        private DateTime _DateBegin;
        /// <summary>
        /// End of the report period, inclusive in the movement filters. Closing cost prices are
        /// looked up as of this day.
        /// </summary>
        private DateTime _DateEnd;

        /// <summary>
        /// Output flags. CheckData sets them all from placeholders in the OutItem text. Each flag
        /// decides whether a family of amount columns is created, filled and selected, so the three
        /// stages stay in step only if CheckData runs before CreateTempTable.
        /// </summary>
        private bool bHasDpAmount;
        private bool bHasJsAmount;
        private bool bHasPlanAmount;
        private bool bHasCostAmount;
        private bool bHasCompanyCostAmount;
        private bool bHasSize;
        private bool bHasQuantity;
        private bool bHasCompanyCostPlanAmount;
        private bool bHasMaterialAmount;
        private bool bHasMachiningAmount;
        private bool bHasBarCode;
        /// <summary>
        /// One builder shared by almost every method. Each method resets it (Length = 0, Clear, or
        /// a new instance) before building its statement, so two statement builders must never
        /// interleave.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Number of size columns S1..Sn, read once when the object is built. It bounds every
        /// per-size loop and each SizeField helper call. With a count of 3, a vertical run builds
        /// three inserts per movement type, tagged S1, S2 and S3.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();
        /// <summary>
        /// Output layout helper. Its OutItem, GroupItem and OrderItem texts are spliced directly
        /// into SQL in GetResult. InitData replaces this default instance with one built from the
        /// OutItem condition table.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// When true, sizes become rows, with a Size column holding 'S1'..'Sn', instead of one
        /// column per size per head. Every insert method and GetResult branch on this flag.
        /// </summary>
        private bool _IsSizeVertical = false;
        /// <summary>
        /// When true, settlement amounts use each document line's NotTaxPrice instead of UnitPrice
        /// or BalancePrice.
        /// </summary>
        private bool _IsUseNotTaxPrice = false;
        /// <summary>
        /// Column-name prefixes, one per movement type, each ending in '$'. Suffixes such as 数量,
        /// 结算额 or S1 are appended to form the work table's column names. The list order fixes the
        /// column order in the work table and in the result.
        /// </summary>
        private List<string> fieldHead = new List<string>();

        /// <summary>
        /// Write-only input; must be set before Calculate, because InitData reads it right away.
        /// </summary>
        public DataSet DsCondition
        {
            set { this._DsCondition = value; }
        }

        public string UserNo
        {
            set { this._UserNo = value; }
        }

        /// <summary>
        /// Prepares everything pssOpenData needs: an open connection, the two rights-filter tables
        /// with an index on ID, the price mode, the size layout, the date range and the output
        /// layout. It throws if OtherFilter or OutItem is missing, or if a flag's Data value is not
        /// an integer.
        /// </summary>
        private void InitData()
        {
            // ManualConnection with a connection made here keeps every later statement on this
            // connection until pssOpenData closes it.
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            #region 抽取条件 仓库，货品
            // Either the caller's filter rows or null go to the rights builder, which returns the
            // name of a table it filled. The same user number restricts the result in both cases.
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column because each movement query joins fw.ID to a warehouse number.
            // Index names only need to be unique per table, so the same [ID] name serves for both
            // filter tables.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Same indexing for the goods filter, which each movement query joins as fg.ID on a
            // goods number.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            #endregion

            #region 其他条件

            // DataTable.Select with a filter expression returns the matching rows, and only the
            // first match is used. The rows' Data text must convert to an integer; any value above
            // zero turns the option on, and zero or less leaves it off.
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsUseNotTaxPrice'");
            if (drs.Length != 0)
            {
                _IsUseNotTaxPrice = Convert.ToInt32(drs[0]["Data"].ToString()) > 0;
            }

            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsSizeVertical'");
            if (drs.Length != 0)
            {
                _IsSizeVertical = Convert.ToInt32(drs[0]["Data"].ToString()) > 0;
            }

            // Wide default range, so a missing DateBegin or DateEnd row does not cut off any
            // documents.
            _DateBegin = new DateTime(1900, 1, 1);
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (drs.Length != 0)
            {
                DateTime parsedBegin;
                // TryParse keeps the default when the text does not parse, so a bad date widens
                // the range instead of throwing.
                if (DateTime.TryParse(drs[0]["Data"].ToString(), out parsedBegin)) this._DateBegin = parsedBegin;
            }

            _DateEnd = new DateTime(2900, 1, 1);
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (drs.Length != 0)
            {
                DateTime parsedEnd;
                if (DateTime.TryParse(drs[0]["Data"].ToString(), out parsedEnd)) this._DateEnd = parsedEnd;
            }
            // When this option is above zero, the begin date moves forward one day. For a chosen
            // begin day D, opening stock is then taken as of D (the code uses begin minus one) and
            // movements start from D+1. This treats the chosen day as the last closed balance day.
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsBeginDateASPreBalanceDate'");
            if (drs.Length != 0)
            {
                if (Convert.ToInt32(drs[0]["Data"].ToString()) > 0)
                {
                    _DateBegin = _DateBegin.AddDays(1); ;
                }
            }
            #endregion

            #region 尺码
            // Replaces the default helper. CheckData and GetResult both read OutItem from this
            // instance, so this must run before either.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            #endregion
        }
        /// <summary>
        /// Public entry point: prepares the state, then builds and returns the report. DsCondition
        /// and UserNo must already be set.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 过程展开数据
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            // Fresh name per run, so repeated calls on one instance do not write into an earlier
            // run's work table.
            tbTempResult = Generic.GetTmpTableName();

            // Names for the begin- and end-date cost tables, both for goods cost and for company
            // cost. They are only created when the matching flag is on; otherwise the later steps
            // never join them.
            string CostPriceBDate = Generic.GetTmpTableName();
            string CostPriceEDate = Generic.GetTmpTableName();
            string CompanyCostPriceBDate = Generic.GetTmpTableName();
            string CompanyCostPriceEDate = Generic.GetTmpTableName();

            #region GetTableHeader()

            // Cleared first because the list is a field, and a second Calculate call would
            // otherwise double every column.
            fieldHead.Clear();
            fieldHead.Add("仓库期初库存$");
            fieldHead.Add("厂家来货$");
            fieldHead.Add("仓库调入$");
            fieldHead.Add("收批发店铺退货$");
            fieldHead.Add("收零售店铺退货$");
            fieldHead.Add("仓库出货批发店铺$");
            fieldHead.Add("仓库出货零售店铺$");
            fieldHead.Add("仓库调出$");
            fieldHead.Add("采购退货$");
            fieldHead.Add("仓库损益$");
            fieldHead.Add("包装拆分$");
            fieldHead.Add("包装组成$");
            fieldHead.Add("仓库期末库存$");
            #endregion

            #region 新增部分

            // Must run before CreateTempTable, since the flags it sets decide which amount columns
            // the work table gets. Inserts that name a missing column would fail.
            CheckData();
            #endregion

            CreateTempTable();
            #region --GetCostData();--

            // Cost tables must exist before GetStockBDate joins the begin-date ones and
            // UpdateAmount joins the end-date ones.
            GetCostData(CostPriceBDate, CostPriceEDate, CompanyCostPriceBDate, CompanyCostPriceEDate);
            #endregion

            // Opening stock goes in first; each later step adds rows for one movement type. The
            // inserts only add rows, so their relative order does not change the sums, but all of
            // them must finish before UpdateAmount.
            GetStockBDate(CostPriceBDate, CompanyCostPriceBDate);
            GetPuReceiptBy1();

            GetPuReceiptBy2();
            GetPuReceiptBy31();
            GetPuReceiptBy32();
            GetDeliveryBy1();
            GetDeliveryBy2();
            GetDeliveryBy3();
            GetPuReturn();
            GetBalanceBy1();
            GetPackDST();
            GetPackSRC();
            // Runs after every insert because it prices each row from that row's quantity columns.
            // Rows inserted later would keep NULL amounts.
            UpdateAmount(CostPriceEDate, CompanyCostPriceEDate);
            // Needs the Size values written by the vertical inserts, so it comes after them. It
            // does nothing in horizontal mode.
            UpdateBarCode();

            #region 输出结果
            // GetResult aggregates the work table into the returned DataSet, using the end-date
            // cost table name for an optional join.
            DataSet dsResult = GetResult(CostPriceEDate);

            // 尺码组

            DataTable sizeTable = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable may belong to only one DataSet, so the size table is detached from any
            // set it came in before it is renamed and added to the result.
            if (sizeTable.DataSet != null)
                sizeTable.DataSet.Tables.Remove(sizeTable);
            sizeTable.TableName = "SizeClass";
            dsResult.Tables.Add(sizeTable);
            #endregion

            // Closes the shared connection and turns off ManualConnection. This only happens on
            // the normal path.
            da.Close();
            da.ManualConnection = false;
            // Marks all rows unchanged so the caller sees a clean DataSet with no pending edits.
            dsResult.AcceptChanges();
            return dsResult;
        }
        /// <summary>
        /// Vertical mode only: fills BarCode on each work-table row. The Size tag is mapped through
        /// vGoodsSize to the real size, then matched in BarCode on goods, color, Long and that
        /// size. Rows with no match keep an empty BarCode.
        /// </summary>
        private void UpdateBarCode()
        {
            if (_IsSizeVertical)
            {
                sb.Clear();
                sb.AppendLine("UPDATE A SET A.BarCode = B.BarCode ");
                sb.AppendLine("FROM " + tbTempResult + " A ");
                // vGoodsSize.FieldName holds the 'S1'..'Sn' tag that the vertical inserts wrote,
                // which links a tag to the goods' real size.
                sb.AppendLine("INNER JOIN vGoodsSize GZ ON A.Goods_No = GZ.Goods_No AND A.Size = GZ.FieldName ");
                sb.AppendLine("INNER JOIN BarCode B ON A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long AND GZ.Size = B.Size ");
                da.ExecuteNonQuery(sb.ToString());
            }
        }
        /// <summary>
        /// Thin wrapper: Generic.GetCostPriceNew fills TmpTable with cost prices as of Date for the
        /// goods whose numbers appear in GoodsIdField of GoodsTable. Later joins read Goods_No and
        /// CostPrice from it.
        /// </summary>
        private void GetCostPrice(string TmpTable, DateTime Date, string GoodsTable, string GoodsIdField)
        {
            Generic.GetCostPriceNew(da, TmpTable, Date, GoodsTable, GoodsIdField);
        }
        /// <summary>
        /// Adds one company's saved cost prices for one date into TmpTable. It first finds the
        /// CompanyCost record saved on that date, optionally narrowed to the company. Only when
        /// exactly one record matches are the prices copied, from the table named in its SaveFile
        /// column and limited to the filtered goods. With no match, or with several, nothing is
        /// added, and the later left joins give NULL company cost for that company.
        /// </summary>
        private void GetCompanyCostPrice(string TmpTable, DateTime Date, string Company_Id, string GoodsTable, string GoodsNoField)
        {
            StringBuilder strSql = new StringBuilder();

            #region 先把公司成本转至成本表(查询复用)
            strSql.Length = 0;
            // The date is written as short-date text of the current culture and compared with
            // SaveDate by the database.
            strSql.AppendLine("select * from CompanyCost where SaveDate='" + Date.ToShortDateString() + "'");
            // A null or empty company id adds no company condition, so any company's record saved
            // that day can match.
            if (Company_Id != "" && Company_Id != null)
                strSql.AppendLine(" and Company_Id='" + SqlText(Company_Id) + "'");
            DataTable tbSaveID = da.ExecuteQueryDataTable(strSql.ToString());
            if (tbSaveID.Rows.Count == 1)
            {
                strSql.Length = 0;
                strSql.AppendFormat("insert into [{0}](Company_ID,Goods_No,CompanyCostPrice) \n", TmpTable);
                // SaveFile names the table holding that save's prices. The company id is written
                // as a literal on each copied row, because the later joins match on both
                // Company_ID and Goods_No.
                strSql.AppendFormat("select '{0}'  AS [Company_Id], a.Goods_No,a.CostPrice from [{1}] a \n", SqlText(Company_Id), tbSaveID.Rows[0]["SaveFile"].ToString());
                strSql.AppendFormat("inner join [{0}] b on a.Goods_No=b.[{1}] \n", GoodsTable, GoodsNoField);
                da.ExecuteNonQuery(strSql.ToString());
            }
            #endregion
        }
        /// <summary>
        /// 创建临时表，只有键字段
        /// </summary>
        private void CreateTempTable()
        {
            // Creates the empty work table. SELECT TOP 0 ... INTO copies the column types of the
            // cast expressions without copying rows. This way each quantity column comes out INT
            // and each amount column Decimal(30,2), and the column set follows the flags and
            // fieldHead.
            sb.Length = 0;
            sb.AppendLine("select top 0 a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
            if (_IsSizeVertical)
            {
                // Vertical layout adds a Size tag column, wide enough for 'S1'..'Sn', and a
                // BarCode column that UpdateBarCode fills.
                sb.AppendLine(",cast('' AS varchar(10)) AS Size");
                sb.AppendLine(",cast('' AS varchar(50)) AS BarCode");
            }
            foreach (string hd in fieldHead)
            {
                if (!_IsSizeVertical)
                {
                    // Horizontal layout: one INT column per size per head. With intSizeCount 3 and
                    // head 厂家来货$, this gives 厂家来货$S1, 厂家来货$S2 and 厂家来货$S3.
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        sb.Append(" ,CAST(S" + i + " AS INT) " + hd + "S" + i + "");
                    }
                }
                #region 数量
                // Every head gets a total quantity column, whatever the flags, because inserts,
                // UpdateAmount and GetResult all rely on it.
                sb.AppendFormat(",CAST(c.S1 AS INT) AS {0}数量 \n", hd);
                #endregion

                #region 吊牌额
                // Amount columns are created only for enabled flags, so later statements must
                // check the same flag before naming one.
                if (bHasDpAmount)
                {
                    sb.AppendFormat(",CAST(g.UnitPrice*c.S1 AS Decimal(30,2)) AS {0}吊牌额 \n", hd);
                }
                #endregion

                #region 计划成本金额
                if (bHasPlanAmount)
                {
                    sb.AppendFormat(",CAST(b.CostPrice*c.S1  AS Decimal(30,2)) AS {0}计划成本金额 \n", hd);
                }
                #endregion

                #region 物料成本金额
                if (bHasMaterialAmount)
                {
                    sb.AppendFormat(",CAST(0  AS Decimal(30,2)) AS {0}物料成本金额 \n", hd);
                }
                #endregion

                #region 加工成本金额
                if (bHasMachiningAmount)
                {
                    sb.AppendFormat(",CAST(0  AS Decimal(30,2)) AS {0}加工成本金额 \n", hd);
                }
                #endregion

                #region 公司计划成本金额
                if (bHasCompanyCostPlanAmount)
                {
                    sb.AppendFormat(",CAST(b.CostPrice*c.S1  AS Decimal(30,2)) AS {0}公司计划成本金额 \n", hd);
                }
                #endregion

                #region 结算额
                // Settlement amount exists only for these six heads, which are the document types
                // whose lines carry a selling or purchase price. The insert methods and GetResult
                // list the same six names.
                if (hd == "厂家来货$" || hd == "收批发店铺退货$" || hd == "收零售店铺退货$"
                    || hd == "仓库出货批发店铺$" || hd == "仓库出货零售店铺$" || hd == "采购退货$")
                    sb.AppendFormat(",CAST(b.UnitPrice*c.S1 AS Decimal(30,2)) AS {0}结算额 \n", hd);
                #endregion

                #region 实际成本金额
                // Every head except factory receipt and purchase return gets an actual-cost
                // column. Their insert methods and GetResult skip it to match.
                if (hd != "厂家来货$" && hd != "采购退货$")
                {
                    sb.AppendFormat(",CAST(b.CostPrice*c.S1 AS Decimal(30,2)) AS {0}实际成本金额 \n", hd);
                }
                #endregion

                #region 公司成本金额
                // Company cost amount is created for every head, and each insert fills it, or
                // fills it with 0 for opening stock when the flag is off.
                sb.AppendFormat(",CAST(b.CostPrice*c.S1 AS Decimal(30,2)) AS {0}公司成本金额 \n", hd);
                #endregion
            }
            // Four date columns typed from Delivery_Date hold first and last receipt and shipment
            // dates, so GetResult can take MIN and MAX over them.
            sb.AppendLine(",a.Delivery_Date AS 首次入库日期,a.Delivery_Date AS 末次入库日期,a.Delivery_Date AS 首次出货日期,a.Delivery_Date AS 末次出货日期");
            sb.AppendLine("into " + tbTempResult);
            // The joined tables only supply column types; TOP 0 keeps them from adding rows.
            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            sb.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// Loads the cost prices that the opening and closing amounts need: goods cost and company
        /// cost, each at the day before the period and at the period end. Each part runs only when
        /// its flag is on, so the matching tables exist only then.
        /// </summary>
        private void GetCostData(string CostPriceBDate, string CostPriceEDate, string CompanyCostPriceBDate, string CompanyCostPriceEDate)
        {
            #region 取商品原价
            if (bHasCostAmount)
            {
                // Opening stock is taken as of the day before _DateBegin, so its price uses the
                // same day.
                GetCostPrice(CostPriceBDate, _DateBegin.AddDays(-1), tbGoodsFilter, "ID");
                GetCostPrice(CostPriceEDate, _DateEnd, tbGoodsFilter, "ID");
            }
            #endregion

            #region --取供应商成本--
            if (bHasCompanyCostAmount)
            {
                #region 创建临时表
                // Two SELECT TOP 0 INTO statements in one batch create empty begin and end
                // company-cost tables. They take their column types from Company and
                // DeliveryGoods, so each company's insert can append rows to them.
                sb.Length = 0;
                sb.AppendLine("select top 0 t1.Company_ID,t2.Goods_No,t2.CompanyCostPrice ");
                sb.AppendLine("into " + CompanyCostPriceBDate);
                sb.AppendLine("from Company t1,DeliveryGoods t2");
                sb.AppendLine("select top 0 t1.Company_ID,t2.Goods_No,t2.CompanyCostPrice ");
                sb.AppendLine("into " + CompanyCostPriceEDate);
                sb.AppendLine("from Company t1,DeliveryGoods t2");
                da.ExecuteNonQuery(sb.ToString());
                #endregion 

                sb.Length = 0;
                // Distinct companies of the warehouses the user may see, skipping warehouses with
                // a NULL or empty Company_ID. Those warehouses get no company cost.
                sb.AppendLine("SELECT DISTINCT wt.Company_ID FROM Warehouse wt");
                sb.AppendLine(string.Format("INNER JOIN [{0}] www ON wt.Warehouse_No=www.ID", tbWarehouseFilter));
                sb.AppendLine("WHERE ISNULL(wt.Company_ID,'')<>''");
                DataTable dtcompany = da.ExecuteQueryDataTable(sb.ToString());
                // Two lookups per company, one per date. With no companies, both tables stay empty
                // and every company cost becomes NULL in the joins.
                foreach (DataRow dr in dtcompany.Rows)
                {
                    GetCompanyCostPrice(CompanyCostPriceBDate, _DateBegin.AddDays(-1), dr[0].ToString(), tbGoodsFilter, "ID");
                    GetCompanyCostPrice(CompanyCostPriceEDate, _DateEnd, dr[0].ToString(), tbGoodsFilter, "ID");
                }
            }

            #endregion
        }
        /// <summary>
        /// Inserts opening stock. StockHelper recalculates per-warehouse stock as of the day before
        /// the period into a new table. Each row's quantities go into both the opening head and the
        /// closing head, so the closing head starts from opening stock and the movement steps then
        /// add to it or subtract from it.
        /// </summary>
        private void GetStockBDate(string CostPriceBDate, string CompanyCostPriceBDate)
        {
            string tableBDate = Generic.GetTmpTableName();
            StockHelper sh = new StockHelper(da);
            // The table name goes by ref, so the helper may replace it; the queries below use
            // whatever name comes back.
            sh.ReCalcStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", this._DateBegin.AddDays(-1), ref tableBDate);
            if (!_IsSizeVertical)
            {
                #region 仓库期初库存$
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                // The opening and closing size columns are both filled from the same stock
                // columns. Closing quantity starts equal to opening quantity.
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期初库存$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",仓库期初库存$数量,仓库期末库存$数量,仓库期初库存$实际成本金额,仓库期初库存$公司成本金额)");
                sb.AppendLine("select t1.Warehouse_No,t1.Goods_No,t1.ColorID,t1.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.", "仓库期初库存$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 仓库期初库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "t1."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "t1."));
                // When the flag is off, a literal 0 still fills the slot, because INSERT ...
                // SELECT matches columns by position and the column list names both amount
                // columns.
                if (bHasCostAmount)
                {
                    sb.AppendFormat(", SUM({0}*t2.CostPrice) AS 仓库期初库存$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "t1."));
                }
                else
                {
                    sb.Append(",0");
                }

                if (bHasCompanyCostAmount)
                {
                    sb.AppendFormat(", SUM({0}*t3.CompanyCostPrice) AS 仓库期初库存$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "t1."));
                }
                else
                {
                    sb.Append(",0");
                }

                sb.AppendLine();
                sb.AppendFormat("from {0} t1 \n", tableBDate);
                sb.AppendLine("inner join Warehouse w on w.Warehouse_No=t1.Warehouse_No ");
                // Left joins keep stock rows that have no price. Their product is NULL, and SUM
                // skips NULLs, so an unpriced goods adds nothing to the amount.
                if (bHasCostAmount)
                {
                    sb.AppendFormat("left join {0} t2 on t2.Goods_No=t1.Goods_No \n", CostPriceBDate);
                }
                if (bHasCompanyCostAmount)
                {
                    // Company cost is matched on both the goods and the warehouse's company,
                    // because the company table holds one price per company per goods.
                    sb.AppendFormat("left join {0} t3 on t3.Goods_No=t1.Goods_No and t3.Company_ID=w.Company_ID \n", CompanyCostPriceBDate);
                }
                // Groups per warehouse, goods, color and Long. Several stock rows with the same
                // key collapse into one work-table row.
                sb.AppendLine("group by t1.Warehouse_No,t1.Goods_No,t1.ColorID,t1.Long");
                da.ExecuteNonQuery(sb.ToString());
                #endregion
            }
            else
            {
                #region 仓库期初库存$
                // Vertical layout: one INSERT per size, all sent to the server in one batch. Each
                // INSERT tags its rows 'S{j}' and keeps only rows where that size is non-zero.
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",仓库期初库存$数量,仓库期末库存$数量,仓库期初库存$实际成本金额,仓库期初库存$公司成本金额)");
                    sb.AppendLine("select t1.Warehouse_No,t1.Goods_No,t1.ColorID,t1.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(t1.S{0}) AS 仓库期初库存$数量 \n", j.ToString());
                    sb.AppendFormat(",SUM(t1.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    if (bHasCostAmount)
                    {
                        sb.AppendFormat(", SUM(t1.S{0}*t2.CostPrice) AS 仓库期初库存$实际成本金额 \n", j.ToString());
                    }
                    else
                    {
                        sb.Append(",0");
                    }

                    if (bHasCompanyCostAmount)
                    {
                        sb.AppendFormat(", SUM(t1.S{0}*t3.CompanyCostPrice) AS 仓库期初库存$公司成本金额 \n", j.ToString());
                    }
                    else
                    {
                        sb.Append(",0");
                    }

                    sb.AppendLine();
                    sb.AppendFormat("from {0} t1 \n", tableBDate);
                    sb.AppendLine("inner join Warehouse w on w.Warehouse_No=t1.Warehouse_No ");
                    if (bHasCostAmount)
                    {
                        sb.AppendFormat("left join {0} t2 on t2.Goods_No=t1.Goods_No \n", CostPriceBDate);
                    }
                    if (bHasCompanyCostAmount)
                    {
                        sb.AppendFormat("left join {0} t3 on t3.Goods_No=t1.Goods_No and t3.Company_ID=w.Company_ID \n", CompanyCostPriceBDate);
                    }
                    // isnull(...,0)<>0 drops NULL and zero sizes, so each key gets a row only for
                    // the sizes it actually holds.
                    sb.AppendFormat("where isnull(t1.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by t1.Warehouse_No,t1.Goods_No,t1.ColorID,t1.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
                #endregion
            }
        }
        /// <summary>
        /// Adds posted type 1 receipts in the period. Their quantity goes to 厂家来货$ and is added to
        /// the closing head, and their settlement amount uses the line price. A second statement
        /// adds key-only rows carrying the first and last receipt dates.
        /// </summary>
        private void GetPuReceiptBy1()
        {
            #region 厂家来货$
            if (_IsSizeVertical)
            {
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    // This head has no actual-cost column, so only quantity and settlement amount
                    // are written.
                    sb.AppendLine(",厂家来货$数量,仓库期末库存$数量,厂家来货$结算额");
                    sb.AppendLine(")");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 厂家来货$数量 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    // _IsUseNotTaxPrice chooses NotTaxPrice; otherwise the receipt line's
                    // UnitPrice prices the settlement amount.
                    sb.AppendFormat(", SUM(c.S{0}*{1}) AS 厂家来货$结算额 \n", j.ToString(), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.UnitPrice");
                    sb.AppendLine("from PuReceipt AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    sb.AppendLine("inner join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
                    sb.AppendLine("where a.Type=1 and a.Posted=1");
                    // BETWEEN includes both ends, so documents on the first and last day both
                    // count.
                    sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());

                // The receipt-date rows have no date condition, so the first and last receipt
                // dates cover all posted type 1 receipts ever made, not only those in the period.
                // These rows hold keys and dates only, and they do not change any sums.
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",首次入库日期,末次入库日期)");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendLine(",Min(a.Receipt_Date) AS 首次入库日期,Max(a.Receipt_Date) AS 末次入库日期 ");
                    sb.AppendLine("from PuReceipt AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    sb.AppendLine("inner join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
                    sb.AppendLine("where a.Type=1 and a.Posted=1");
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                #region 厂家来货$

                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                // Horizontal layout: one grouped insert fills the per-size columns of both this
                // head and the closing head, plus the two total quantities and the settlement
                // amount.
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "厂家来货$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",厂家来货$数量,仓库期末库存$数量,厂家来货$结算额");
                sb.AppendLine(")");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "厂家来货$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 厂家来货$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*{1}) AS 厂家来货$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.UnitPrice");
                sb.AppendLine("from PuReceipt AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("inner join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
                sb.AppendLine("where a.Type=1 and a.Posted=1");
                sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
                #endregion

                #region 定义入库日期
                // Same receipt-date rows as the vertical branch, without a Size tag.
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine(",首次入库日期,末次入库日期)");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine(",Min(a.Receipt_Date) AS 首次入库日期,Max(a.Receipt_Date) AS 末次入库日期 ");
                sb.AppendLine("from PuReceipt AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("inner join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
                sb.AppendLine("where a.Type=1 and a.Posted=1");
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
                #endregion
            }
            #endregion
        }
        /// <summary>
        /// Adds posted type 2 receipts in the period to 仓库调入$ and adds them to the closing head.
        /// Its amounts use the actual cost and company cost stored on each receipt line rather than
        /// any looked-up price.
        /// </summary>
        private void GetPuReceiptBy2()
        {
            #region 仓库调入$
            if (_IsSizeVertical)
            {
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",仓库调入$数量,仓库期末库存$数量,仓库调入$实际成本金额,仓库调入$公司成本金额)");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 仓库调入$数量 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    sb.AppendFormat(", SUM(c.S{0}*b.CostPrice) AS 仓库调入$实际成本金额 \n", j.ToString());
                    sb.AppendFormat(", SUM(c.S{0}*b.CompanyCostPrice) AS 仓库调入$公司成本金额 \n", j.ToString());
                    sb.AppendLine("from PuReceipt AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    // Detail rows are left-joined, but the vertical branch's non-zero size filter
                    // still drops goods lines without detail.
                    sb.AppendLine("left join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
                    sb.AppendLine("where a.Type=2 and a.Posted=1");
                    sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // Horizontal version of the same insert: per-size columns for this head and for
                // the closing head, filled from the same detail columns.
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库调入$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",仓库调入$数量,仓库期末库存$数量,仓库调入$实际成本金额,仓库调入$公司成本金额)");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "仓库调入$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 仓库调入$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*b.CostPrice) AS 仓库调入$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*b.CompanyCostPrice) AS 仓库调入$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendLine("from PuReceipt AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("left join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
                sb.AppendLine("where a.Type=2 and a.Posted=1");
                sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion
        }
        /// <summary>
        /// Adds posted type 3 receipts with ReturnType '零售' to 收零售店铺退货$ and adds them to the
        /// closing head. The settlement amount uses BalancePrice, or NotTaxPrice in not-tax mode.
        /// Actual cost and company cost come from the line.
        /// </summary>
        private void GetPuReceiptBy31()
        {
            #region 收零售店铺退货$
            if (_IsSizeVertical)
            {
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",收零售店铺退货$数量,仓库期末库存$数量,收零售店铺退货$结算额,收零售店铺退货$实际成本金额,收零售店铺退货$公司成本金额)");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 收零售店铺退货$数量 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    // Returns are priced with BalancePrice, where factory receipts use UnitPrice.
                    sb.AppendFormat(",SUM(c.S{0}*{1}) AS 收零售店铺退货$结算额 \n", j.ToString(), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.BalancePrice");
                    sb.AppendFormat(",SUM(c.S{0}*b.CostPrice) AS 收零售店铺退货$实际成本金额 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*b.CompanyCostPrice) AS 收零售店铺退货$公司成本金额 \n", j.ToString());
                    sb.AppendLine("from PuReceipt AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    sb.AppendLine("left join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
                    sb.AppendLine("where a.Type=3 and a.ReturnType='零售' and a.Posted=1");
                    sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // Horizontal version; the ReturnType literal is the only thing that separates it
                // from GetPuReceiptBy32.
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "收零售店铺退货$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",收零售店铺退货$数量,仓库期末库存$数量,收零售店铺退货$结算额,收零售店铺退货$实际成本金额,收零售店铺退货$公司成本金额)");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "收零售店铺退货$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 收零售店铺退货$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*{1}) AS 收零售店铺退货$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.BalancePrice");
                sb.AppendFormat(", SUM({0}*b.CostPrice) AS 收零售店铺退货$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*b.CompanyCostPrice) AS 收零售店铺退货$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendLine("from PuReceipt AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("left join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
                sb.AppendLine("where a.Type=3 and a.ReturnType='零售' and a.Posted=1");
                sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion
        }
        /// <summary>
        /// Same as GetPuReceiptBy31 but for ReturnType '批发', writing to the 收批发店铺退货$ columns.
        /// </summary>
        private void GetPuReceiptBy32()
        {
            #region 收批发店铺退货$
            if (_IsSizeVertical)
            {
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",收批发店铺退货$数量,仓库期末库存$数量,收批发店铺退货$结算额,收批发店铺退货$实际成本金额,收批发店铺退货$公司成本金额)");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 收批发店铺退货$数量 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    // Same price choice as the retail-return path.
                    sb.AppendFormat(",SUM(c.S{0}*{1}) AS 收批发店铺退货$结算额 \n", j.ToString(), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.BalancePrice");
                    sb.AppendFormat(",SUM(c.S{0}*b.CostPrice) AS 收批发店铺退货$实际成本金额 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*b.CompanyCostPrice) AS 收批发店铺退货$公司成本金额 \n", j.ToString());
                    sb.AppendLine("from PuReceipt AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    sb.AppendLine("left join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
                    sb.AppendLine("where a.Type=3 and a.ReturnType='批发' and a.Posted=1");
                    sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // Horizontal version for the '批发' return type.
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "收批发店铺退货$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",收批发店铺退货$数量,仓库期末库存$数量,收批发店铺退货$结算额,收批发店铺退货$实际成本金额,收批发店铺退货$公司成本金额)");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "收批发店铺退货$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 收批发店铺退货$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*{1}) AS 收批发店铺退货$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.BalancePrice");
                sb.AppendFormat(", SUM({0}*b.CostPrice) AS 收批发店铺退货$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*b.CompanyCostPrice) AS 收批发店铺退货$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendLine("from PuReceipt AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("left join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
                sb.AppendLine("where a.Type=3 and a.ReturnType='批发' and a.Posted=1");
                sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion
        }
        /// <summary>
        /// Adds posted type 1 deliveries in the period to 仓库出货批发店铺$ and subtracts them from the
        /// closing head. Unlike the receipt dates, first and last shipment dates come from the same
        /// grouped rows, so they cover only in-period deliveries.
        /// </summary>
        private void GetDeliveryBy1()
        {
            #region 仓库出货批发店铺$
            if (_IsSizeVertical)
            {
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",仓库出货批发店铺$数量,仓库期末库存$数量,仓库出货批发店铺$结算额,仓库出货批发店铺$实际成本金额,仓库出货批发店铺$公司成本金额");
                    sb.AppendLine(",首次出货日期,末次出货日期)");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 仓库出货批发店铺$数量 \n", j.ToString());
                    // The minus sign turns the outbound quantity into a reduction of the closing
                    // head. Summed with opening stock and inflows in GetResult, it gives the
                    // closing balance.
                    sb.AppendFormat(",-SUM(c.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*{1}) AS 仓库出货批发店铺$结算额 \n", j.ToString(), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.UnitPrice");
                    sb.AppendFormat(",SUM(c.S{0}*b.CostPrice) AS 仓库出货批发店铺$实际成本金额 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*b.CompanyCostPrice) AS 仓库出货批发店铺$公司成本金额 \n", j.ToString());
                    sb.AppendLine(",MIN(a.Delivery_Date) AS 首次出货日期,MAX(a.Delivery_Date) AS 末次出货日期");
                    sb.AppendLine("from Delivery AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join DeliveryGoods AS b with (nolock) on a.DeliveryID=b.DeliveryID ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    sb.AppendLine("inner join DeliveryDetail AS c with (nolock) on b.DeliveryGoodsID=c.DeliveryGoodsID ");
                    sb.AppendLine("where a.Type=1 and a.Posted=1");
                    sb.AppendFormat("and a.Delivery_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库出货批发店铺$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",仓库出货批发店铺$数量,仓库期末库存$数量,仓库出货批发店铺$结算额,仓库出货批发店铺$实际成本金额,仓库出货批发店铺$公司成本金额");
                sb.AppendLine(",首次出货日期,末次出货日期)");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "仓库出货批发店铺$"));
                // In horizontal mode the '-c.' prefix puts the minus sign before each size column
                // read for the closing head, matching the -SUM of the vertical branch.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 仓库出货批发店铺$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
                sb.AppendFormat(", SUM({0}*{1}) AS 仓库出货批发店铺$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.UnitPrice");
                sb.AppendFormat(", SUM({0}*b.CostPrice) AS 仓库出货批发店铺$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*b.CompanyCostPrice) AS 仓库出货批发店铺$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendLine(",MIN(a.Delivery_Date) AS 首次出货日期,MAX(a.Delivery_Date) AS 末次出货日期");
                sb.AppendLine("from Delivery AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join DeliveryGoods AS b with (nolock) on a.DeliveryID=b.DeliveryID ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("inner join DeliveryDetail AS c with (nolock) on b.DeliveryGoodsID=c.DeliveryGoodsID ");
                sb.AppendLine("where a.Type=1 and a.Posted=1");
                sb.AppendFormat("and a.Delivery_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion
        }
        /// <summary>
        /// Posted type 2 deliveries: the same pattern as GetDeliveryBy1, written to the 仓库出货零售店铺$
        /// columns and subtracted from the closing head.
        /// </summary>
        private void GetDeliveryBy2()
        {
            #region 仓库出货零售店铺$
            if (_IsSizeVertical)
            {
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",仓库出货零售店铺$数量,仓库期末库存$数量,仓库出货零售店铺$结算额,仓库出货零售店铺$实际成本金额,仓库出货零售店铺$公司成本金额");
                    sb.AppendLine(",首次出货日期,末次出货日期)");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 仓库出货零售店铺$数量 \n", j.ToString());
                    sb.AppendFormat(",-SUM(c.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    // The settlement amount uses the delivery line's UnitPrice, or NotTaxPrice in
                    // not-tax mode.
                    sb.AppendFormat(",SUM(c.S{0}*{1}) AS 仓库出货零售店铺$结算额 \n", j.ToString(), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.UnitPrice");
                    sb.AppendFormat(",SUM(c.S{0}*b.CostPrice) AS 仓库出货零售店铺$实际成本金额 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*b.CompanyCostPrice) AS 仓库出货零售店铺$公司成本金额 \n", j.ToString());
                    sb.AppendLine(",MIN(a.Delivery_Date) AS 首次出货日期,MAX(a.Delivery_Date) AS 末次出货日期");
                    sb.AppendLine("from Delivery AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join DeliveryGoods AS b with (nolock) on a.DeliveryID=b.DeliveryID ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    sb.AppendLine("left join DeliveryDetail AS c with (nolock) on b.DeliveryGoodsID=c.DeliveryGoodsID ");
                    sb.AppendLine("where a.Type=2 and a.Posted=1");
                    sb.AppendFormat("and a.Delivery_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // Horizontal version. The columns are matched by position in the INSERT list, so
                // the alias on the company-cost expression does not decide which column it fills.
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库出货零售店铺$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",仓库出货零售店铺$数量,仓库期末库存$数量,仓库出货零售店铺$结算额,仓库出货零售店铺$实际成本金额,仓库出货零售店铺$公司成本金额");
                sb.AppendLine(",首次出货日期,末次出货日期)");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "仓库出货零售店铺$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 仓库出货零售店铺$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
                sb.AppendFormat(", SUM({0}*{1}) AS 仓库出货零售店铺$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.UnitPrice");
                sb.AppendFormat(", SUM({0}*b.CostPrice) AS 仓库出货零售店铺$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*b.CompanyCostPrice) AS 仓库出货批发店铺$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendLine(",MIN(a.Delivery_Date) AS 首次出货日期,MAX(a.Delivery_Date) AS 末次出货日期");
                sb.AppendLine("from Delivery AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join DeliveryGoods AS b with (nolock) on a.DeliveryID=b.DeliveryID ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("left join DeliveryDetail AS c with (nolock) on b.DeliveryGoodsID=c.DeliveryGoodsID ");
                sb.AppendLine("where a.Type=2 and a.Posted=1");
                sb.AppendFormat("and a.Delivery_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion
        }
        /// <summary>
        /// Posted type 3 deliveries: written to 仓库调出$ with actual and company cost from the line,
        /// and subtracted from the closing head. They carry no settlement amount and no shipment
        /// dates.
        /// </summary>
        private void GetDeliveryBy3()
        {
            #region 仓库调出$
            if (_IsSizeVertical)
            {
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",仓库调出$数量,仓库期末库存$数量,仓库调出$实际成本金额,仓库调出$公司成本金额)");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 仓库调出$数量 \n", j.ToString());
                    sb.AppendFormat(",-SUM(c.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    // The cost amounts use the cost prices stored on the delivery line.
                    sb.AppendFormat(",SUM(c.S{0}*b.CostPrice) AS 仓库调出$实际成本金额 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*b.CompanyCostPrice) AS 仓库调出$公司成本金额 \n", j.ToString());
                    sb.AppendLine("from Delivery AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join DeliveryGoods AS b with (nolock) on a.DeliveryID=b.DeliveryID ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    sb.AppendLine("left join DeliveryDetail AS c with (nolock) on b.DeliveryGoodsID=c.DeliveryGoodsID ");
                    sb.AppendLine("where a.Type=3 and a.Posted=1");
                    sb.AppendFormat("and a.Delivery_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // Horizontal version; as above, the INSERT column list decides where each value
                // lands.
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库调出$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",仓库调出$数量,仓库期末库存$数量,仓库调出$实际成本金额,仓库调出$公司成本金额)");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "仓库调出$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 仓库调出$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
                sb.AppendFormat(", SUM({0}*b.CostPrice) AS 仓库调出$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*b.CompanyCostPrice) AS 仓库出货批发店铺$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendLine("from Delivery AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join DeliveryGoods AS b with (nolock) on a.DeliveryID=b.DeliveryID ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("left join DeliveryDetail AS c with (nolock) on b.DeliveryGoodsID=c.DeliveryGoodsID ");
                sb.AppendLine("where a.Type=3 and a.Posted=1");
                sb.AppendFormat("and a.Delivery_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion
        }
        /// <summary>
        /// Adds posted purchase returns of every type whose Receipt_Date falls in the period. The
        /// quantity goes to 采购退货$ and is subtracted from the closing head, and the settlement
        /// amount uses the return line's price. This head has no actual-cost column.
        /// </summary>
        private void GetPuReturn()
        {
            #region 采购退货$
            if (_IsSizeVertical)
            {
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",采购退货$数量,仓库期末库存$数量,采购退货$结算额)");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 采购退货$数量 \n", j.ToString());
                    sb.AppendFormat(",-SUM(c.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    // UnitPrice, or NotTaxPrice in not-tax mode, prices the settlement amount.
                    sb.AppendFormat(",SUM(c.S{0}*{1}) AS 采购退货$结算额 \n", j.ToString(), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.UnitPrice");
                    sb.AppendLine("from PuReturn AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join PuReturnGoods AS b with (nolock) on a.PuReturnID=b.PuReturnID ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    sb.AppendLine("left join PuReturnDetail AS c with (nolock) on b.PuReturnGoodsID=c.PuReturnGoodsID ");
                    sb.AppendLine("where  a.Posted=1");
                    sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // Horizontal version, using the same '-c.' prefix for the closing head.
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "采购退货$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",采购退货$数量,仓库期末库存$数量,采购退货$结算额)");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "采购退货$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 采购退货$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
                sb.AppendFormat(", SUM({0}*{1}) AS 采购退货$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."), _IsUseNotTaxPrice ? "b.NotTaxPrice" : "b.UnitPrice");
                sb.AppendLine("from PuReturn AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join PuReturnGoods AS b with (nolock) on a.PuReturnID=b.PuReturnID ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("left join PuReturnDetail AS c with (nolock) on b.PuReturnGoodsID=c.PuReturnGoodsID ");
                sb.AppendLine("where  a.Posted=1");
                sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion
        }
        /// <summary>
        /// Adds posted type 1 adjustment documents in the period to 仓库损益$, with cost amounts from
        /// the lines. Their summed quantity is subtracted from the closing head.
        /// </summary>
        private void GetBalanceBy1()
        {
            #region 仓库损益$
            if (_IsSizeVertical)
            {
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",仓库损益$数量,仓库期末库存$数量,仓库损益$实际成本金额,仓库损益$公司成本金额)");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 仓库损益$数量 \n", j.ToString());
                    // Negated like the outbound types. A line quantity of 5 therefore lowers the
                    // closing quantity by 5.
                    sb.AppendFormat(",-SUM(c.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*b.CostPrice) AS 仓库损益$实际成本金额 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*b.CompanyCostPrice) AS 仓库损益$公司成本金额 \n", j.ToString());
                    sb.AppendLine("from Balance AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join BalanceGoods AS b with (nolock) on a.BalanceID=b.BalanceID ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    sb.AppendLine("left join BalanceDetail AS c with (nolock) on b.BalanceGoodsID=c.BalanceGoodsID ");
                    sb.AppendLine("where a.Type=1 and a.Posted=1");
                    sb.AppendFormat("and a.Balance_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // Horizontal version of the adjustment insert.
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库损益$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",仓库损益$数量,仓库期末库存$数量,仓库损益$实际成本金额,仓库损益$公司成本金额)");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "仓库损益$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 仓库损益$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
                sb.AppendFormat(", SUM({0}*b.CostPrice) AS 仓库损益$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*b.CompanyCostPrice) AS 仓库损益$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendLine("from Balance AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join BalanceGoods AS b with (nolock) on a.BalanceID=b.BalanceID ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("left join BalanceDetail AS c with (nolock) on b.BalanceGoodsID=c.BalanceGoodsID ");
                sb.AppendLine("where a.Type=1 and a.Posted=1");
                sb.AppendFormat("and a.Balance_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion
        }
        /// <summary>
        /// Adds posted pack documents' PackDST lines in the period to 包装拆分$ and subtracts them from
        /// the closing head. GetPackSRC handles the other side of the same documents.
        /// </summary>
        private void GetPackDST()
        {
            #region 包装拆分$
            if (_IsSizeVertical)
            {
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",包装拆分$数量,仓库期末库存$数量,包装拆分$实际成本金额,包装拆分$公司成本金额)");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 包装拆分$数量 \n", j.ToString());
                    // The PackDST side lowers the closing quantity.
                    sb.AppendFormat(",-SUM(c.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*b.CostPrice) AS 包装拆分$实际成本金额 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*b.CompanyCostPrice) AS 包装拆分$公司成本金额 \n", j.ToString());
                    sb.AppendLine("from Pack AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join PackDSTGoods AS b with (nolock) on a.PackID=b.PackID ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    sb.AppendLine("left join PackDSTDetail AS c with (nolock) on b.PackGoodsID=c.PackGoodsID ");
                    sb.AppendLine("where  a.Posted=1");
                    sb.AppendFormat("and a.Pack_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // Horizontal version, reading PackDSTGoods and PackDSTDetail.
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "包装拆分$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",包装拆分$数量,仓库期末库存$数量,包装拆分$实际成本金额,包装拆分$公司成本金额)");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "包装拆分$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 包装拆分$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
                sb.AppendFormat(", SUM({0}*b.CostPrice) AS 包装拆分$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*b.CompanyCostPrice) AS 包装拆分$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendLine("from Pack AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join PackDSTGoods AS b with (nolock) on a.PackID=b.PackID ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("left join PackDSTDetail AS c with (nolock) on b.PackGoodsID=c.PackGoodsID ");
                sb.AppendLine("where  a.Posted=1");
                sb.AppendFormat("and a.Pack_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion
        }
        /// <summary>
        /// Adds posted pack documents' PackSRC lines in the period to 包装组成$ and adds them to the
        /// closing head. Together with GetPackDST, a pack document moves stock from one side to the
        /// other.
        /// </summary>
        private void GetPackSRC()
        {
            #region 包装组成$
            if (_IsSizeVertical)
            {
                sb.Length = 0;
                for (int j = 1; j <= intSizeCount; j++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(",包装组成$数量,仓库期末库存$数量,包装组成$实际成本金额,包装组成$公司成本金额)");
                    sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' AS Size \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}) AS 包装组成$数量 \n", j.ToString());
                    // Positive here, the opposite sign to the PackDST side.
                    sb.AppendFormat(",SUM(c.S{0}) AS 仓库期末库存$数量 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*b.CostPrice) AS 包装组成$实际成本金额 \n", j.ToString());
                    sb.AppendFormat(",SUM(c.S{0}*b.CompanyCostPrice) AS 包装组成$公司成本金额 \n", j.ToString());
                    sb.AppendLine("from Pack AS a with (nolock)   ");
                    sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                    sb.AppendLine("inner join PackSRCGoods AS b with (nolock) on a.PackID=b.PackID ");
                    sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                    sb.AppendLine("left join PackSRCDetail AS c with (nolock) on b.PackGoodsID=c.PackGoodsID ");
                    sb.AppendLine("where  a.Posted=1");
                    sb.AppendFormat("and a.Pack_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                    sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", j.ToString());
                    sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // Horizontal version, reading PackSRCGoods and PackSRCDetail.
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "包装组成$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库期末库存$"));
                sb.AppendLine(",包装组成$数量,仓库期末库存$数量,包装组成$实际成本金额,包装组成$公司成本金额)");
                sb.AppendLine("select a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "包装组成$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "仓库期末库存$"));
                sb.AppendFormat(",{0} AS 包装组成$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} AS 仓库期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*b.CostPrice) AS 包装组成$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendFormat(", SUM({0}*b.CompanyCostPrice) AS 包装组成$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendLine("from Pack AS a with (nolock)   ");
                sb.AppendFormat("inner join {0} fw on fw.ID=a.Warehouse_No \n", tbWarehouseFilter);
                sb.AppendLine("inner join PackSRCGoods AS b with (nolock) on a.PackID=b.PackID ");
                sb.AppendFormat("inner join {0} fg on fg.ID=b.Goods_No \n", tbGoodsFilter);
                sb.AppendLine("left join PackSRCDetail AS c with (nolock) on b.PackGoodsID=c.PackGoodsID ");
                sb.AppendLine("where  a.Posted=1");
                sb.AppendFormat("and a.Pack_Date between '{0}' and '{1}' \n", this._DateBegin.ToShortDateString(), this._DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion
        }
        /// <summary>
        /// After all rows are in, prices every row from its own quantity columns in one UPDATE. It
        /// builds a SET list for each enabled per-head amount and for the closing actual and
        /// company cost, then joins the price sources. When no flag is on, no UPDATE runs.
        /// </summary>
        private void UpdateAmount(string CostPriceEDate, string CompanyCostPriceEDate)
        {
            #region 期末库存数量，各金额
            // A separate builder holds the SET list, because the shared sb is later used for the
            // whole statement.
            StringBuilder strUpdAmount = new StringBuilder();
            strUpdAmount.Length = 0;
            foreach (string hd in fieldHead)
            {
                #region 吊牌额
                if (bHasDpAmount)
                {
                    // The tag-price amount uses the goods' UnitPrice. For a head quantity of 4 and
                    // UnitPrice 50, the amount is 200; a NULL quantity gives NULL.
                    strUpdAmount.AppendFormat("{0}吊牌额={0}数量*g.UnitPrice,", hd);
                }
                #endregion

                #region 计划成本金额
                if (bHasPlanAmount)
                {
                    // Plan, material and machining amounts all come from the vPlan row of the
                    // goods, which is left-joined, so goods without a plan get NULL.
                    strUpdAmount.AppendFormat("{0}计划成本金额={0}数量*vp.CostPrice,", hd);
                }
                #endregion

                #region 物料成本金额
                if (bHasMaterialAmount)
                {
                    strUpdAmount.AppendFormat("{0}物料成本金额={0}数量*vp.MaterialPrice,", hd);
                }
                #endregion

                #region 加工成本金额
                if (bHasMachiningAmount)
                {
                    strUpdAmount.AppendFormat("{0}加工成本金额={0}数量*vp.MachiningPrice,", hd);
                }
                #endregion

                #region 公司计划成本金额
                if (bHasCompanyCostPlanAmount)
                {
                    // Company plan cost is matched on the goods and the warehouse's company.
                    strUpdAmount.AppendFormat("{0}公司计划成本金额={0}数量*cpyp.CostPrice,", hd);
                }
                #endregion
            }
            #region 仓库期末库存$实际成本金额
            if (bHasCostAmount)
            {
                // Closing actual cost is the row's closing quantity times the end-date cost price.
                // A row with closing quantity -3 and cost 20 contributes -60, and the summed rows
                // of a key give its closing value.
                strUpdAmount.Append("仓库期末库存$实际成本金额=仓库期末库存$数量*cost.CostPrice,");
            }
            #endregion

            #region 仓库期末库存$公司成本金额
            if (bHasCompanyCostAmount)
            {
                // Closing company cost uses the end-date company cost of the warehouse's company.
                strUpdAmount.Append("仓库期末库存$公司成本金额=仓库期末库存$数量*ccost.CompanyCostPrice,");
            }
            #endregion

            if (strUpdAmount.Length > 0)
            {
                // Each SET item ends in a comma, so the last one is cut off before the FROM
                // clause.
                if (strUpdAmount[strUpdAmount.Length - 1] == ',')
                {
                    strUpdAmount.Length = strUpdAmount.Length - 1;
                }
                sb.Length = 0;
                // UPDATE by table name with FROM and the alias a updates the work-table rows that
                // the joins select. The inner joins to Goods and Warehouse leave rows without a
                // match unpriced.
                sb.AppendFormat("update {0} set ", tbTempResult);
                sb.AppendLine(strUpdAmount.ToString());
                sb.AppendFormat("from {0} a \n", tbTempResult);
                sb.AppendLine("inner join Goods g on g.Goods_No=a.Goods_No ");
                sb.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
                sb.AppendLine("left join vPlan vp on vp.Goods_No=a.Goods_No ");
                sb.AppendLine("left join CompanyCostPlan cpyp on cpyp.Goods_No=a.Goods_No and cpyp.Company_ID = w.Company_ID");
                // The end-date cost tables are joined only when their flag is on, because only
                // then were they created.
                if (bHasCostAmount) sb.AppendFormat("left join {0} cost on cost.Goods_No=a.Goods_No \n", CostPriceEDate);
                if (bHasCompanyCostAmount) sb.AppendFormat("left join {0} ccost on ccost.Goods_No=a.Goods_No and ccost.Company_ID=w.Company_ID \n", CompanyCostPriceEDate);
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion
        }

        /// <summary>
        /// Builds the final aggregated table. The OutItem text becomes the leading select list,
        /// per-head SUMs are added for each enabled flag, and the GroupItem and OrderItem texts are
        /// appended. The whole statement runs as SELECT ... INTO a new table, which
        /// Generic.BuildPageDataTable turns into the returned DataSet.
        /// </summary>
        private DataSet GetResult(string CostPriceEDate)
        {
            #region 输出结果

            // The placeholders for amount families are removed here, because the per-head SUM
            // columns below replace them. Each removal is followed by collapsing ', ,' to ','. For
            // a text such as 货号, #尺码#, 颜色 the result is 货号, 颜色.
            string outColumn = outItemHelper.OutItem;
            outColumn = outColumn.Replace("#尺码#", "");
            outColumn = outColumn.Replace(", ,", ",");

            outColumn = outColumn.Replace("#数量#", "");
            outColumn = outColumn.Replace(", ,", ",");

            outColumn = outColumn.Replace("#吊牌额#", "");
            outColumn = outColumn.Replace(", ,", ",");

            outColumn = outColumn.Replace("#结算额#", "");
            outColumn = outColumn.Replace(", ,", ",");

            outColumn = outColumn.Replace("#计划成本金额#", "");
            outColumn = outColumn.Replace(", ,", ",");

            outColumn = outColumn.Replace("#物料成本金额#", "");
            outColumn = outColumn.Replace(", ,", ",").Trim();

            outColumn = outColumn.Replace("#加工成本金额#", "");
            outColumn = outColumn.Replace(", ,", ",").Trim();

            outColumn = outColumn.Replace("#公司计划成本金额#", "");
            outColumn = outColumn.Replace(", ,", ",");
            outColumn = outColumn.Replace("#实际成本金额#", "");
            outColumn = outColumn.Replace(", ,", ",");
            outColumn = outColumn.Replace("#公司成本金额#", "");
            outColumn = outColumn.Replace(", ,", ",");
            // The two time-range placeholders become text expressions. Style 23 formats each date
            // as yyyy-mm-dd, and the earliest and latest dates are joined with '--'.
            outColumn = outColumn.Replace("#入库时间段#", " convert(varchar,min(首次入库日期),23) + '--' + convert(varchar,max(末次入库日期),23) AS 入库时间段 ");
            outColumn = outColumn.Replace("#发货时间段#", " convert(varchar,min(首次出货日期),23) + '--' + convert(varchar,max(末次出货日期),23) AS 发货时间段 ");

            // Collapsed twice more to catch pairs left by removals that were next to each other.
            outColumn = outColumn.Replace(", ,", ",");
            outColumn = outColumn.Replace(", ,", ",");

            //去掉开头的“,”
            outColumn = outColumn.Trim();
            // If only a lone comma is left, there is nothing to select from the OutItem text.
            if (outColumn == ",") outColumn = "";

            #region 去掉无效的','

            if (outColumn.Length > 0)
            {
                // Strips one leading and one trailing comma, so the list fits between SELECT and
                // the fixed __SizeClass__ column.
                if (outColumn.IndexOf(",") == 0)
                    outColumn = outColumn.Remove(0, 1);
                if (outColumn.LastIndexOf(',') == outColumn.Length - 1)
                    outColumn = outColumn.Remove(outColumn.Length - 1);
            }

            #endregion

            string tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select " + outColumn);
            // The joining comma is only added when OutItem produced columns. The select list never
            // ends up empty, because the size-class column always follows.
            if (!string.IsNullOrEmpty(outColumn))
                sb.AppendLine(",");
            // MIN picks one size class per group. The caller can read it to lay out the size
            // columns using the SizeClass table added in pssOpenData.
            sb.AppendLine("MIN(g.Size_Class) AS __SizeClass__");
         
            if (bHasSize)
            {
                if (_IsSizeVertical)
                {
                    // Vertical layout shows the real size from vGoodsSize; both it and its
                    // DisplayIndex are added to the grouping below.
                    sb.AppendLine(", vgz.Size AS 尺码");
                }
            }

            foreach (string hd in fieldHead)
            {
                if (bHasSize)
                {
                    if (!_IsSizeVertical)
                    {
                        // Horizontal layout: when sizes are requested, each head's per-size
                        // columns are summed through the SizeField helper, using the head name as
                        // both column prefix and alias.
                        sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "t1." + hd, hd));
                    }
                }
           
                #region 数量
                if (bHasQuantity)
                {
                    sb.AppendFormat(", SUM(t1.{0}数量) AS {0}数量 \n", hd);
                }
                #endregion

                #region 吊牌额
                if (bHasDpAmount)
                {
                    sb.AppendFormat(", SUM(t1.{0}吊牌额) AS {0}吊牌额 \n", hd);
                }
                #endregion

                #region 结算额
                if (bHasJsAmount)
                {
                    // Settlement amounts are selected only for the six heads whose work-table
                    // column exists.
                    if (hd == "厂家来货$" || hd == "收批发店铺退货$" || hd == "收零售店铺退货$"
                    || hd == "仓库出货批发店铺$" || hd == "仓库出货零售店铺$" || hd == "采购退货$")
                    {
                        sb.AppendFormat(", SUM(t1.{0}结算额) AS {0}结算额 \n", hd);
                    }
                }
                #endregion

                #region 计划成本金额
                if (bHasPlanAmount)
                {
                    sb.AppendFormat(", SUM(t1.{0}计划成本金额) AS {0}计划成本金额 \n", hd);
                }
                #endregion

                #region 物料成本金额
                if (bHasMaterialAmount)
                {
                    sb.AppendFormat(", SUM(t1.{0}物料成本金额) AS {0}物料成本金额 \n", hd);
                }
                #endregion

                #region 加工成本金额
                if (bHasMachiningAmount)
                {
                    sb.AppendFormat(", SUM(t1.{0}加工成本金额) AS {0}加工成本金额 \n", hd);
                }
                #endregion

                #region 公司计划成本金额
                if (bHasCompanyCostPlanAmount)
                {
                    sb.AppendFormat(", SUM(t1.{0}公司计划成本金额) AS {0}公司计划成本金额 \n", hd);
                }
                #endregion

                #region 实际成本金额
                if (bHasCostAmount)
                {
                    // Actual cost is selected for every head except the two without that column.
                    // This includes the closing head that UpdateAmount priced.
                    if (hd != "厂家来货$" && hd != "采购退货$")
                    {
                        sb.AppendFormat(", SUM(t1.{0}实际成本金额) AS {0}实际成本金额 \n", hd);
                    }
                }
                #endregion

                #region 公司成本金额
                if (bHasCompanyCostAmount)
                {
                    sb.AppendFormat(", SUM(t1.{0}公司成本金额) AS {0}公司成本金额 \n", hd);
                }
                #endregion
            }
            // The aggregate goes into a new table, so BuildPageDataTable can read it by name.
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" from {0} t1 \n", tbTempResult);
            sb.AppendLine("inner join Goods g on g.Goods_No=t1.Goods_No");
            sb.AppendLine("inner join Warehouse w on w.Warehouse_No=t1.Warehouse_No");
            sb.AppendLine("left join vPlan vp on vp.Goods_No=t1.Goods_No");
            sb.AppendLine(" left join CompanyCostPlan cpyp on cpyp.Goods_No=t1.Goods_No AND cpyp.Company_ID = w.Company_ID");
            // The end-date cost table is joined as sjcb only when it was created. OutItem columns
            // can then refer to its price.
            if (bHasCostAmount) sb.AppendFormat(" left join {0} sjcb on sjcb.Goods_No=t1.Goods_No ", CostPriceEDate);

            // The inner join on vGoodsColor drops work-table rows whose goods and color pair has
            // no entry there. The key-only receipt-date rows need a match too.
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");

            if (_IsSizeVertical)
            {
                // Maps each 'S{j}' tag to the goods' real size. Tags with no vGoodsSize entry are
                // dropped.
                sb.AppendLine("inner join vGoodsSize vgz on vgz.Goods_No=t1.Goods_No and vgz.FieldName=t1.Size");
                if (outItemHelper.GroupItem.Length > 0)
                {
                    // GroupItem is appended as it stands, so it must already contain the GROUP BY
                    // keyword; the size columns are added to it. With an empty GroupItem, a GROUP
                    // BY on just the size columns is written.
                    sb.AppendLine(outItemHelper.GroupItem + ",vgz.Size, vgz.DisplayIndex");
                }
                else
                {
                    sb.AppendLine("group by vgz.Size, vgz.DisplayIndex");
                }
            }
            else
            {
                // Horizontal layout appends GroupItem as it stands; when it is empty, the SUMs and
                // MIN aggregate the whole work table into one row.
                sb.AppendLine(outItemHelper.GroupItem);
            }

            string orderItem = outItemHelper.OrderItem;
            if (_IsSizeVertical)
            {
                if (orderItem.Length > 0)
                {
                    orderItem += ", vgz.DisplayIndex";
                }   
                else
                {
                    // An empty OrderItem gets its own ORDER BY keyword. A non-empty one is assumed
                    // to have it already, and only the size display order is added, so sizes sort
                    // in their defined order within each group.
                    orderItem += "ORDER BY  vgz.DisplayIndex";
                }
            }

            sb.AppendLine(orderItem);
            da.ExecuteNonQuery(sb.ToString());

            // BuildPageDataTable reads the new table into the DataSet that is returned.
            DataSet dsResult = Generic.BuildPageDataTable(da, tbResult);
            return dsResult;
            #endregion
        }

        #region 计算条件 检查数据
        /// <summary>
        /// Sets the output flags by searching the OutItem text for placeholders. It must run after
        /// InitData has set outItemHelper and before CreateTempTable.
        /// </summary>
        private void CheckData()
        {

            string outColumn = outItemHelper.OutItem;

            // Each flag is on only when the exact placeholder, hashes included, appears in the
            // OutItem text.
            bHasBarCode = outColumn.Contains("#条形码#");
            bHasSize = outColumn.Contains("#尺码#");
            bHasQuantity = outColumn.Contains("#数量#");
            bHasJsAmount = outColumn.Contains("#结算额#");
            bHasDpAmount = outColumn.Contains("#吊牌额#");
            bHasPlanAmount = outColumn.Contains("#计划成本金额#");
            bHasMaterialAmount = outColumn.Contains("#物料成本金额#");
            bHasMachiningAmount = outColumn.Contains("#加工成本金额#");
            bHasCompanyCostPlanAmount = outColumn.Contains("#公司计划成本金额#");
            // Actual cost is also turned on by the bare text 实际成本价, so OutItem columns that use a
            // cost price get the end-date cost table they need.
            if (outColumn.Contains("#实际成本金额#") || outColumn.Contains("实际成本价"))
                bHasCostAmount = true;
            else
                bHasCostAmount = false;
            bHasCompanyCostAmount = outColumn.Contains("#公司成本金额#");
        }
        #endregion

        #region 第二级明细查询

        /// <summary>
        /// 抽取第二级明细帐
        /// </summary>
        /// <param name="warehouseNo"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="detailType"></param>
        /// <returns></returns>
        public DataTable GetSecondDetail(string warehouseNo, string goodsNo, string colorID, string Long, string detailType, System.DateTime dateBegin, System.DateTime dateEnd, int SelectedIndex)
        {
            // SelectedIndex 0 starts one day after dateBegin, in the same way the
            // IsBeginDateASPreBalanceDate option does; 1 uses the dates as given. Any other value
            // leaves whatever dates the instance already holds.
            if (0 == SelectedIndex)
            {
                _DateBegin = dateBegin.AddDays(1);
                _DateEnd = dateEnd;
            }
            else if (1 == SelectedIndex)
            {
                _DateBegin = dateBegin;
                _DateEnd = dateEnd;

            }
            // When called without a prior Calculate, no connection exists, so one is opened here
            // and marked as owned. The finally block then closes only a connection this call
            // opened, and never the one a running calculation still needs.
            bool ownsConnection = false;
            if (da == null)
            {
                ownsConnection = true;
                da = new Dorvitec.DB.DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }

            DataSet ds = null;
            try
            {
                // detailType picks one of the detail queries by exact, case-sensitive match. Each
                // query filters by the type codes its name suggests, and each fills the shared sb.
                if (detailType == "PuReceipt") ds = GetPuReceipt1Detail(warehouseNo, goodsNo, colorID, Long);//厂家来货
                else if (detailType == "PuReceipt2") ds = GetPuReceipt2Detail(warehouseNo, goodsNo, colorID, Long);
                else if (detailType == "PuReceipt31") ds = GetPuReceipt31Detail(warehouseNo, goodsNo, colorID, Long);
                else if (detailType == "PuReceipt32") ds = GetPuReceipt32Detail(warehouseNo, goodsNo, colorID, Long);
                else if (detailType == "Delivery") ds = GetDeliveryDetail(warehouseNo, goodsNo, colorID, Long);
                else if (detailType == "Delivery2") ds = GetDelivery2Detail(warehouseNo, goodsNo, colorID, Long);
                else if (detailType == "Delivery3") ds = GetDelivery3Detail(warehouseNo, goodsNo, colorID, Long);
                else if (detailType == "PuReturn") ds = GetPuReturnDetail(warehouseNo, goodsNo, colorID, Long);
                else if (detailType == "Balance") ds = GetBalanceDetail(warehouseNo, goodsNo, colorID, Long);
            }
            finally
            {
                // Runs even if the query throws, so an owned connection is always closed.
                if (ownsConnection)
                {
                    da.Close();
                    da.ManualConnection = false;
                }
            }
            // Each detail query returns a DataSet with the listing as its first table.
            return ds.Tables[0];
        }

        /// <summary>
        /// Doubles single quotes so a value can be placed inside a quoted SQL string literal. Null
        /// is returned as null; an input of O'Neil becomes O''Neil.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// 厂家来货
        /// </summary>
        /// <param name="warehouseNo">仓库编号</param>
        /// <param name="goodsNo">货号</param>
        /// <param name="colorID">颜色编号</param>
        /// <returns></returns>
        private DataSet GetPuReceipt1Detail(string warehouseNo, string goodsNo, string colorID, string Long)
        {
            // Lists posted type 1 receipts in the current date range, one row per document and
            // key. Each row has its per-size quantities and their total as 合计. Warehouse, goods,
            // color and Long narrow the rows only when non-blank; they are quoted through SqlText.
            sb = new StringBuilder();
            sb.Length = 0;

            sb.AppendLine("select g.size_Class AS Size_Class,a.PuReceiptid 厂家来货单号,a.Receipt_Date 单据日期,a.Warehouse_No 仓库编号");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM PuReceipt AS a with (nolock)   ");
            sb.AppendLine(" INNER JOIN PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
            sb.AppendLine(" inner join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendFormat(" WHERE a.Type=1 and a.Posted=1 ");
            // Both ends of the range are inclusive, matching the BETWEEN used by the report. The
            // dates are written as short-date text.
            sb.AppendLine("  AND  a.Receipt_Date>='" + _DateBegin.ToShortDateString() + "' AND a.Receipt_Date<='" + _DateEnd.ToShortDateString() + "'");

            // Trim makes an all-space value count as blank, so it adds no condition.
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.Warehouse_No = '{0}'", SqlText(warehouseNo));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlText(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlText(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlText(Long));
            }
            // Grouping by document and key merges several detail lines of one document into one
            // row.
            sb.AppendLine(" GROUP BY g.size_Class,a.PuReceiptid,a.Receipt_Date,a.Warehouse_No");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
        /// <summary>
        /// 仓库调入
        /// </summary>
        /// <param name="warehouseNo">仓库编号</param>
        /// <param name="goodsNo">货号</param>
        /// <param name="colorID">颜色编号</param>
        /// <returns></returns>
        private DataSet GetPuReceipt2Detail(string warehouseNo, string goodsNo, string colorID, string Long)
        {
            // Lists posted type 2 receipts, including the source warehouse FmWarehouse_No as an
            // extra column. Filtering and grouping work as in the other detail queries.
            sb = new StringBuilder();
            sb.Length = 0;
            sb.AppendLine("select g.size_Class AS Size_Class,a.PuReceiptid 仓库调入单号,a.Receipt_Date 单据日期,a.Warehouse_No 调入仓库,a.FmWarehouse_No 调出仓库");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM PuReceipt AS a with (nolock)   ");
            sb.AppendLine(" INNER JOIN PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
            sb.AppendLine(" inner join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendFormat(" WHERE a.Type=2 and a.Posted=1 ");
            sb.AppendLine("  AND  a.Receipt_Date>='" + _DateBegin.ToShortDateString() + "' AND a.Receipt_Date<='" + _DateEnd.ToShortDateString() + "'");

            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.Warehouse_No = '{0}'", SqlText(warehouseNo));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlText(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlText(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlText(Long));
            }
            // FmWarehouse_No is grouped as well, so it can appear in the select list.
            sb.AppendLine(" GROUP BY g.size_Class,a.PuReceiptid,a.Receipt_Date,a.Warehouse_No,a.FmWarehouse_No");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
        /// <summary>
        /// 收批发店铺退货
        /// </summary>
        /// <param name="warehouseNo">仓库编号</param>
        /// <param name="goodsNo">货号</param>
        /// <param name="colorID">颜色编号</param>
        /// <returns></returns>
        private DataSet GetPuReceipt31Detail(string warehouseNo, string goodsNo, string colorID, string Long)
        {
            // Lists posted type 3 receipts with ReturnType '批发', adding the returning customer's
            // id. Optional filters are applied in the same way as for the other detail lists.
            sb = new StringBuilder();
            sb.Length = 0;

            sb.AppendLine("select g.size_Class AS Size_Class,a.PuReceiptid 收退货单号,a.Receipt_Date 单据日期,a.Warehouse_No 仓库编号,a.Customer_ID 退货店铺编号");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM PuReceipt AS a with (nolock)   ");
            sb.AppendLine(" INNER JOIN PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
            sb.AppendLine(" inner join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendFormat(" WHERE a.Posted=1 and a.Type=3 and a.ReturnType='批发'");
            sb.AppendLine("  AND  a.Receipt_Date>='" + _DateBegin.ToShortDateString() + "' AND a.Receipt_Date<='" + _DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.Warehouse_No = '{0}'", SqlText(warehouseNo));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlText(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlText(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlText(Long));
            }
            // Customer_ID is grouped so it can be selected; one document gives one row per key.
            sb.AppendLine(" GROUP BY g.size_Class,a.PuReceiptid,a.Receipt_Date,a.Warehouse_No,a.Customer_ID");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
        /// <summary>
        /// 收零售店铺退货
        /// </summary>
        /// <param name="warehouseNo">仓库编号</param>
        /// <param name="goodsNo">货号</param>
        /// <param name="colorID">颜色编号</param>
        /// <returns></returns>
        private DataSet GetPuReceipt32Detail(string warehouseNo, string goodsNo, string colorID, string Long)
        {
            // Lists posted type 3 receipts with ReturnType '零售', with the same columns and
            // grouping as GetPuReceipt31Detail.
            sb = new StringBuilder();
            sb.Length = 0;

            sb.AppendLine("select g.size_Class AS Size_Class,a.PuReceiptid 收退货单号,a.Receipt_Date 单据日期,a.Warehouse_No 仓库编号,a.Customer_ID 退货店铺编号");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM PuReceipt AS a with (nolock)   ");
            sb.AppendLine(" INNER JOIN PuReceiptgoods AS b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
            sb.AppendLine(" inner join PuReceiptdetail AS c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            // The empty argument array leaves the format string unchanged, because it has no
            // placeholders.
            sb.AppendFormat(" WHERE a.Posted=1 and a.Type=3 and a.ReturnType='零售'", new object[0]);
            sb.AppendLine("  AND  a.Receipt_Date>='" + _DateBegin.ToShortDateString() + "' AND a.Receipt_Date<='" + _DateEnd.ToShortDateString() + "'");

            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.Warehouse_No = '{0}'", SqlText(warehouseNo));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlText(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlText(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlText(Long));
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.PuReceiptid,a.Receipt_Date,a.Warehouse_No,a.Customer_ID");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }

        /// <summary>
        /// 仓库出货批发店铺
        /// </summary>
        /// <param name="warehouseNo">仓库编号</param>
        /// <param name="goodsNo">货号</param>
        /// <param name="colorID">颜色编号</param>
        /// <returns></returns>
        private DataSet GetDeliveryDetail(string warehouseNo, string goodsNo, string colorID, string Long)
        {
            // Lists posted type 1 deliveries in the current range, with the receiving customer's
            // id, per-size quantities and 合计. It resets the shared sb instead of making a new
            // builder; both leave it holding only this statement.
            sb.Length = 0;
            sb.AppendLine("select g.size_Class AS Size_Class,a.DeliveryID 仓库出货单号,a.Delivery_Date 出货日期,a.Warehouse_No 仓库编号,a.Customer_id 收货店铺编号");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from Delivery AS a with (nolock)   ");
            sb.AppendLine("inner join DeliveryGoods AS b with (nolock) on a.DeliveryID=b.DeliveryID ");
            sb.AppendLine("inner join DeliveryDetail AS c with (nolock) on b.DeliveryGoodsID=c.DeliveryGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine("where a.Type=1 and a.Posted=1");
            // Inclusive on both ends, like the report's BETWEEN filter on Delivery_Date.
            sb.AppendLine("  AND  a.Delivery_Date>='" + _DateBegin.ToShortDateString() + "' AND a.Delivery_Date<='" + _DateEnd.ToShortDateString() + "'");

            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.Warehouse_No = '{0}'", SqlText(warehouseNo));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlText(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlText(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlText(Long));
            }
            // Customer_ID is grouped with the document and key so that it can appear in the select
            // list.
            sb.AppendLine(" GROUP BY g.size_Class,a.DeliveryID,a.Delivery_Date,a.Warehouse_No,a.Customer_ID");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
        /// <summary>
        /// 仓库出货零售店铺
        /// </summary>
        /// <param name="warehouseNo">仓库编号</param>
        /// <param name="goodsNo">货号</param>
        /// <param name="colorID">颜色编号</param>
        /// <returns></returns>
        private DataSet GetDelivery2Detail(string warehouseNo, string goodsNo, string colorID, string Long)
        {
            // Lists posted type 2 deliveries, with the same columns, filters and grouping as
            // GetDeliveryDetail.
            sb.Length = 0;
            sb.AppendLine("select g.size_Class AS Size_Class,a.DeliveryID 仓库出货单号,a.Delivery_Date 出货日期,a.Warehouse_No 仓库编号,a.Customer_id 收货店铺编号");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from Delivery AS a with (nolock)   ");
            sb.AppendLine("inner join DeliveryGoods AS b with (nolock) on a.DeliveryID=b.DeliveryID ");
            sb.AppendLine("inner join DeliveryDetail AS c with (nolock) on b.DeliveryGoodsID=c.DeliveryGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine("where a.Type=2 and a.Posted=1");
            sb.AppendLine("  AND  a.Delivery_Date>='" + _DateBegin.ToShortDateString() + "' AND a.Delivery_Date<='" + _DateEnd.ToShortDateString() + "'");

            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.Warehouse_No = '{0}'", SqlText(warehouseNo));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlText(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlText(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlText(Long));
            }
            // Same grouping as the type 1 listing.
            sb.AppendLine(" GROUP BY g.size_Class,a.DeliveryID,a.Delivery_Date,a.Warehouse_No,a.Customer_ID");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
        /// <summary>
        /// 仓库调出
        /// </summary>
        /// <param name="warehouseNo">仓库编号</param>
        /// <param name="goodsNo">货号</param>
        /// <param name="colorID">颜色编号</param>
        /// <returns></returns>
        private DataSet GetDelivery3Detail(string warehouseNo, string goodsNo, string colorID, string Long)
        {
            // Lists posted type 3 deliveries, showing both the source warehouse and
            // ToWarehouse_No. The optional filters work as in the other listings.
            sb.Length = 0;
            sb.AppendLine("select g.size_Class AS Size_Class,a.DeliveryID 仓库调出单号,a.Delivery_Date 出货日期,a.Warehouse_No 调出仓库编号,a.ToWarehouse_No 调入仓库编号");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from Delivery AS a with (nolock)   ");
            sb.AppendLine("inner join DeliveryGoods AS b with (nolock) on a.DeliveryID=b.DeliveryID ");
            sb.AppendLine("inner join DeliveryDetail AS c with (nolock) on b.DeliveryGoodsID=c.DeliveryGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine("where a.Type=3 and a.Posted=1");
            sb.AppendLine("  AND  a.Delivery_Date>='" + _DateBegin.ToShortDateString() + "' AND a.Delivery_Date<='" + _DateEnd.ToShortDateString() + "'");

            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.Warehouse_No = '{0}'", SqlText(warehouseNo));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlText(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlText(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlText(Long));
            }
            // ToWarehouse_No is grouped so it can be shown.
            sb.AppendLine(" GROUP BY g.size_Class,a.DeliveryID,a.Delivery_Date,a.Warehouse_No,a.ToWarehouse_No");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
        /// <summary>
        /// 采购退货
        /// </summary>
        /// <param name="warehouseNo">仓库编号</param>
        /// <param name="goodsNo">货号</param>
        /// <param name="colorID">颜色编号</param>
        /// <returns></returns>
        private DataSet GetPuReturnDetail(string warehouseNo, string goodsNo, string colorID, string Long)
        {
            // Lists posted purchase returns of any type in the current range, with the supplier
            // number. Detail rows are left-joined, so a goods line without detail still yields a
            // row with NULL color and sizes, unless a color or Long filter is given.
            sb.Length = 0;
            sb.AppendLine("select g.size_Class AS Size_Class,a.PuReturnID 采购退货单号,a.Receipt_Date 采购退货日期,a.Warehouse_No 仓库编号,a.Supply_No 供应商编号");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from PuReturn AS a with (nolock)   ");
            sb.AppendLine("inner join PuReturnGoods AS b with (nolock) on a.PuReturnID=b.PuReturnID ");
            sb.AppendLine("left join PuReturnDetail AS c with (nolock) on b.PuReturnGoodsID=c.PuReturnGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendLine("  AND  a.Receipt_Date>='" + _DateBegin.ToShortDateString() + "' AND a.Receipt_Date<='" + _DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.Warehouse_No = '{0}'", SqlText(warehouseNo));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlText(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlText(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlText(Long));
            }
            // Supply_No is grouped with the document and key.
            sb.AppendLine(" GROUP BY g.size_Class,a.PuReturnID,a.Receipt_Date,a.Warehouse_No,a.Supply_No");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
        /// <summary>
        /// 仓库损益
        /// </summary>
        /// <param name="warehouseNo">仓库编号</param>
        /// <param name="goodsNo">货号</param>
        /// <param name="colorID">颜色编号</param>
        /// <returns></returns>
        private DataSet GetBalanceDetail(string warehouseNo, string goodsNo, string colorID, string Long)
        {
            // Lists posted type 1 adjustment documents in the current range, with per-size
            // quantities and 合计. Detail rows are left-joined, in the same way as the
            // purchase-return listing.
            sb.Length = 0;
            sb.AppendLine("select g.size_Class AS Size_Class,a.BalanceID 仓库损益单号,a.Balance_Date 损益日期,a.Warehouse_No 仓库编号");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from Balance AS a with (nolock)   ");
            sb.AppendLine("inner join BalanceGoods AS b with (nolock) on a.BalanceID=b.BalanceID ");
            sb.AppendLine("left join BalanceDetail AS c with (nolock) on b.BalanceGoodsID=c.BalanceGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine("where a.Type=1 and a.Posted=1");
            sb.AppendLine("  AND  a.Balance_Date>='" + _DateBegin.ToShortDateString() + "' AND a.Balance_Date<='" + _DateEnd.ToShortDateString() + "'");

            if (!string.IsNullOrEmpty(warehouseNo.Trim()))
            {
                sb.AppendFormat(" AND a.Warehouse_No = '{0}'", SqlText(warehouseNo));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlText(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlText(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlText(Long));
            }
            // One row per adjustment document and key.
            sb.AppendLine(" GROUP BY g.size_Class,a.BalanceID,a.Balance_Date,a.Warehouse_No");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }

        #endregion 第二级明细查询
    }
}
