/*
 * Builds a sales summary report on SQL Server by merging wholesale shipments, wholesale returns,
 * store retail, two presale modes, online orders and online returns, and optionally inter-shop
 * transfers into one work table, then aggregating it by the caller's chosen columns. Calculate
 * runs InitData, which opens one held connection, resolves the permitted warehouse, customer and
 * goods filter tables, reads dates and options from DsCondition, and may build a cost table.
 * pssOpenData then creates the empty work table and runs each loader in turn. Each loader inserts
 * grouped rows that fill its own category columns plus the running 合计 columns. The finished table
 * goes either to GetResult for size columns or to GetVerticalResult for one row per size. The
 * connection, filter table names, date range, cost table and the shared StringBuilder are instance
 * state, so DsCondition and UserNo must be set before Calculate and the steps must run in the
 * order pssOpenData calls them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Dorvitec.DB;
using System.Data.SqlClient;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptGSSALE
    {
        /// <summary>
        /// Condition tables the report reads. InitData reads the "OutItem" and "OtherFilter" tables
        /// without a Contains check, and a DataTableCollection lookup by a missing name returns
        /// null, so both tables must be present before Calculate or the run fails. The filter
        /// tables are optional.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// User number passed to every Generic.Get*FilterByRight call, so it decides which
        /// warehouses, customers and goods the filter tables admit.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Replaced in InitData by the helper built from the "OutItem" table. Its OutItem text is
        /// the caller's select list and may carry the markers #尺码#, #吊牌额#, #调入# and #调出#. GroupItem
        /// and OrderItem are appended as they stand to the final query.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        private DataSet _DsCondition;
        private string _UserNo;

        /// <summary>
        /// Set from the OtherFilter row IsVerticalSize. When true, pssOpenData produces one row per
        /// size through GetVerticalResult instead of per-size columns through GetResult.
        /// </summary>
        private bool IsVerticalSize;
        /// <summary>
        /// Names of server-side tables of permitted IDs. Every loader tests membership with
        /// Exists(select 1 from table where ID=...), and InitData indexes their Id column for these
        /// probes.
        /// </summary>
        private string tbGoodsFilter;
        private string tbCustomerFilter;
        private string tbWarehouseFilter;
        /// <summary>
        /// Name of the cost table that every loader LEFT JOINs on Goods_No to read CostPrice. It
        /// stays null until InitData or pssOpenData builds it, and CreateTempTable names it in its
        /// FROM, so it must exist before the work table is created.
        /// </summary>
        private string tbCost;
        /// <summary>
        /// Inclusive report range. InitData defaults it to 1900-01-01 through 2900-01-01, so a
        /// blank date leaves that end effectively open.
        /// </summary>
        private DateTime _DateBegin;
        private DateTime _DateEnd;
        /// <summary>
        /// Created fresh in each InitData with ManualConnection set, so every statement of the run
        /// shares one open connection until pssOpenData closes it.
        /// </summary>
        private Dorvitec.DB.DataAccess da;
        /// <summary>
        /// Shared SQL builder used by most methods. Each one resets Length or calls Clear before
        /// building; a method that skipped this would send its SQL glued to the previous statement.
        /// </summary>
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        /// <summary>
        /// Number of size slots per category, read once when the object is constructed. Every
        /// SizeField call and the S1..Sn loop in GetVerticalResult use it, so per-size columns run
        /// from S1 to this count.
        /// </summary>
        int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

        /// <summary>
        /// Prepares all state the loaders read: the connection, indexed filter tables, the output
        /// helper, the date range, an optional cost table and the vertical flag. It must run before
        /// pssOpenData.
        /// </summary>
        void InitData()
        {
            da = new Dorvitec.DB.DataAccess();
            // With ManualConnection and an explicitly created connection, later ExecuteNonQuery
            // calls stay on this one connection, so tables made by one statement are there for the
            // next. pssOpenData is where it is closed.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // Open is called only when the new connection reports Closed, so an already-open
            // connection is not opened a second time.
            if (da.Connection.State == System.Data.ConnectionState.Closed)
            {
                da.Open();
            }
            // A caller-supplied "WarehouseFilter" table is passed on with the user number. Without
            // one, null is passed instead, and the helper still returns a table name used by the
            // loaders.
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Indexes the Id column of the returned filter table so the Exists probes in the
            // loaders can seek. The same index name [Id] is reused for each filter table, which
            // SQL Server accepts because index names are scoped per table.
            sb.Length = 0;
            sb.AppendFormat("CREATE NONCLUSTERED INDEX [Id] ON [{0}]([Id] ASC) ON [PRIMARY]", tbWarehouseFilter);
            da.ExecuteNonQuery(sb.ToString());

            // Customer filter follows the same pattern. Loaders test it against Customer_ID, and
            // against TinShop or ToutShop for transfers.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            sb.Length = 0;
            sb.AppendFormat("CREATE NONCLUSTERED INDEX [Id] ON [{0}]([Id] ASC) ON [PRIMARY]", tbCustomerFilter);
            da.ExecuteNonQuery(sb.ToString());

            // The goods filter is also passed to GetCostPriceNew and GetSizeTable, so the cost
            // table and the SizeClass table are built over the same goods as the loaders.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            sb.Length = 0;
            sb.AppendFormat("CREATE NONCLUSTERED INDEX [Id] ON [{0}]([Id] ASC) ON [PRIMARY]", tbGoodsFilter);
            da.ExecuteNonQuery(sb.ToString());

            // The helper built here drives three things: whether the transfer loaders run, the
            // select list, and the grouping and ordering of the final query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);


            // The lower bound stays 1900-01-01 when there is no DateBegin row or its Data is
            // empty. Otherwise Data is parsed by Convert.ToDateTime under the current culture, and
            // text that is not a date throws FormatException.
            _DateBegin = new DateTime(1900, 1, 1);
            // Select with a filter expression returns matching rows from the condition table; only
            // the first match is used.
            DataRow[] drDateBegin = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (drDateBegin.Length > 0)
            {
                if (drDateBegin[0]["Data"].ToString() != string.Empty)
                    _DateBegin = Convert.ToDateTime(drDateBegin[0]["Data"].ToString());
            }
            // The upper bound defaults to 2900-01-01 and is parsed the same way as the begin date
            // when given.
            _DateEnd = new DateTime(2900, 1, 1);
            DataRow[] drDateEnd = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (drDateEnd.Length > 0)
            {
                if (drDateEnd[0]["Data"].ToString() != string.Empty)
                {
                    _DateEnd = Convert.ToDateTime(drDateEnd[0]["Data"].ToString());
                    // The cost table is built here, as of the end date, only when an end date is
                    // given and the output list mentions 实际成本. In every other case pssOpenData
                    // builds it as of today.
                    if (outItemHelper.OutItem.Contains("实际成本"))
                    {
                        tbCost = Generic.GetTmpTableName();
                        Generic.GetCostPriceNew(da, tbCost, _DateEnd, tbGoodsFilter, "ID");
                    }
                }
            }
            // Only the exact text "1" switches to vertical size output. Any other value, or a
            // missing row, keeps horizontal size columns.
            IsVerticalSize = false; //是否纵向尺码
            DataRow[] drShowProperty = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVerticalSize'");
            if (drShowProperty.Length > 0)
            {
                if (drShowProperty[0]["Data"].ToString() == "1")
                    IsVerticalSize = true;
            }


        }

        /// <summary>
        /// Public entry point. InitData must run first because pssOpenData reads the connection,
        /// filters, dates, flags and output helper it sets.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Fills one work table from every source and turns the aggregated result into the returned
        /// DataSet. The horizontal result also gets a SizeClass table.
        /// </summary>
        private DataSet pssOpenData()
        {
            DataSet dsResult = null;
            // Ensures tbCost exists before CreateTempTable, which names it, and before the loaders
            // join it. When InitData did not build it, costs are taken as of DateTime.Today.
            if (string.IsNullOrWhiteSpace(tbCost))
            {
                tbCost = Generic.GetTmpTableName();
                Generic.GetCostPriceNew(da, tbCost, DateTime.Today, tbGoodsFilter, "ID");
            }
            string tbTempResult = Generic.GetTmpTableName();
            // Must run before any loader, because each loader inserts into columns this table
            // defines.
            CreateTempTable(tbTempResult);
            // Each loader adds rows for one business category. Every row fills its own category
            // columns and the 合计 columns and leaves the others null, so the later SUMs place each
            // category in its own columns.
            GetDelivery(tbTempResult);
            GetPuReceipt3(tbTempResult);
            GetCheckData(tbTempResult); //零售
            GetYSZFCheckData(tbTempResult); //预售直发
            GetYSZTCheckData(tbTempResult); //预售自提
            GetRetailOrderData(tbTempResult);
            GetRetailReturnData(tbTempResult);
            // Transfer rows are loaded only when the caller's output list carries the #调入# or #调出#
            // marker. Otherwise those columns stay null, and the ISNULL(...,0) in the shop-nature
            // totals treats them as zero.
            if (outItemHelper.OutItem.Contains("#调入#"))
            {
                GetCallIn(tbTempResult);
            }
            if (outItemHelper.OutItem.Contains("#调出#"))
            {
                GetCallOut(tbTempResult);
            }
            DataTable dtSizeResult;
            string strSql = string.Empty;
            // Vertical mode returns one row per size and attaches no size table. Horizontal mode
            // also adds the size classes of the filtered goods as "SizeClass".
            if (IsVerticalSize)
            {
                strSql = GetVerticalResult(tbTempResult);
                // strSql holds the name of the result table returned by GetVerticalResult or
                // GetResult, not query text.
                dsResult = Generic.BuildPageDataTable(da, strSql);
            }
            else
            {
                strSql = GetResult(tbTempResult);
                dsResult = Generic.BuildPageDataTable(da, strSql);
                dtSizeResult = Generic.GetSizeTable(da, tbGoodsFilter);
                // A DataTable can belong to only one DataSet, and adding one that still belongs to
                // another throws. It is therefore detached from whatever DataSet GetSizeTable left
                // it in before it is renamed and added.
                if (dtSizeResult.DataSet != null) dtSizeResult.DataSet.Tables.Remove(dtSizeResult);
                dtSizeResult.TableName = "SizeClass";
                dsResult.Tables.Add(dtSizeResult);
            }
            // Closes the connection held since InitData and clears ManualConnection. An exception
            // in any earlier step leaves this line unreached.
            da.Close();
            da.ManualConnection = false;
            // Marks every row unchanged, so the returned DataSet shows no pending edits.
            dsResult.AcceptChanges();
            return dsResult;
        }

        /// <summary>
        /// SELECT TOP 0 ... INTO copies no rows, but SQL Server takes each new column's name and
        /// type from its expression. The CONVERT and CAST calls therefore fix the column precision,
        /// for example NUMERIC(18,2) for 批发出货$结算额 and NUMERIC(18,4) for the actual-cost unit and
        /// total columns.
        /// </summary>
        void CreateTempTable(string tbTempResult)
        {
            sb.Length = 0;
            // BillDate, Customer_ID, Goods_No, ColorID and Long are the key columns every loader
            // fills and groups by; here only their types are taken from Delivery and
            // DeliveryDetail.
            sb.AppendLine("select top 0 a.Delivery_Date as BillDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            // Each category gets a block of per-size columns from SizeField under its prefix, then
            // its quantity and money columns. GetVerticalResult later reads these as prefix plus
            // S1..Sn, for example 零售$S1.
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "批发出货$"));
            sb.AppendLine(",b.Quantity as 批发出货$数量,CONVERT(NUMERIC(18, 2),b.UnitPrice*b.Quantity) as 批发出货$结算额,CONVERT(NUMERIC(18, 4),b.CostPrice*b.Quantity) as 批发出货$实际成本额,CONVERT(NUMERIC(18, 4),b.CompanyCostPrice*b.Quantity) as 批发出货$公司成本额");
            // The typed nulls create 实际成本单价 and 实际成本金额. Loaders fill them from tbCost's CostPrice
            // and from quantity times that price.
            sb.AppendLine(",cast(null as numeric(18,4)) as 批发出货$实际成本单价,cast(null as numeric(18,4)) as 批发出货$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "收批发退货$"));
            sb.AppendLine(",b.Quantity as 收批发退货$数量,CONVERT(NUMERIC(18, 2),b.UnitPrice*b.Quantity) as 收批发退货$结算额,CONVERT(NUMERIC(18, 2),b.CostPrice*b.Quantity) as 收批发退货$实际成本额,CONVERT(NUMERIC(18, 2),b.CompanyCostPrice*b.Quantity) as 收批发退货$公司成本额");
            sb.AppendLine(",cast(null as numeric(18,4)) as 收批发退货$实际成本单价,cast(null as numeric(18,4)) as 收批发退货$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "零售$"));
            sb.AppendLine(",b.Quantity as 调入$数量,CONVERT(NUMERIC(18, 2),b.UnitPrice*b.Quantity) as 调入$结算额,CONVERT(NUMERIC(18, 2),b.CostPrice*b.Quantity) as 调入$实际成本额,CONVERT(NUMERIC(18, 2),b.CompanyCostPrice*b.Quantity) as 调入$公司成本额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "调入$"));
            sb.AppendLine(",b.Quantity as 调出$数量,CONVERT(NUMERIC(18, 2),b.UnitPrice*b.Quantity) as 调出$结算额,CONVERT(NUMERIC(18, 2),b.CostPrice*b.Quantity) as 调出$实际成本额,CONVERT(NUMERIC(18, 2),b.CompanyCostPrice*b.Quantity) as 调出$公司成本额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "调出$"));
            sb.AppendLine(",b.Quantity as 零售$数量,CONVERT(NUMERIC(18, 2),b.unitprice*b.Quantity) as 零售$生意额,CONVERT(NUMERIC(18, 2),b.CostPrice*b.Quantity) as 零售$实际成本额,CONVERT(NUMERIC(18, 2),b.CompanyCostPrice*b.Quantity) as 零售$公司成本额");
            sb.AppendLine(",cast(null as numeric(18,4)) as 零售$实际成本单价,cast(null as numeric(18,4)) as 零售$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "预售直发$"));
            sb.AppendLine(",b.Quantity as 预售直发$数量,CONVERT(NUMERIC(18, 2),b.unitprice*b.Quantity) as 预售直发$生意额,CONVERT(NUMERIC(18, 2),b.CostPrice*b.Quantity) as 预售直发$实际成本额,CONVERT(NUMERIC(18, 2),b.CompanyCostPrice*b.Quantity) as 预售直发$公司成本额");
            sb.AppendLine(",cast(null as numeric(18,4)) as 预售直发$实际成本单价,cast(null as numeric(18,4)) as 预售直发$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "预售自提$"));
            sb.AppendLine(",b.Quantity as 预售自提$数量,CONVERT(NUMERIC(18, 2),b.unitprice*b.Quantity) as 预售自提$生意额,CONVERT(NUMERIC(18, 2),b.CostPrice*b.Quantity) as 预售自提$实际成本额,CONVERT(NUMERIC(18, 2),b.CompanyCostPrice*b.Quantity) as 预售自提$公司成本额");
            sb.AppendLine(",cast(null as numeric(18,4)) as 预售自提$实际成本单价,cast(null as numeric(18,4)) as 预售自提$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "线上销售$"));
            // Online sales and online returns have no 实际成本额 or 公司成本额 columns, so their loaders
            // insert only quantity, 生意额 and the two tbCost-based columns.
            sb.AppendLine(",b.Quantity as 线上销售$数量,CONVERT(NUMERIC(18, 2),b.unitprice*b.Quantity) as 线上销售$生意额");
            sb.AppendLine(",cast(null as numeric(18,4)) as 线上销售$实际成本单价,cast(null as numeric(18,4)) as 线上销售$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "线上退货$"));
            sb.AppendLine(",b.Quantity as 线上退货$数量,CONVERT(NUMERIC(18, 2),b.unitprice*b.Quantity) as 线上退货$生意额");
            sb.AppendLine(",cast(null as numeric(18,4)) as 线上退货$实际成本单价,cast(null as numeric(18,4)) as 线上退货$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "合计$"));
            // 合计 is the running total across categories. It has both 金额 and 生意额: check-based
            // loaders put the same discounted amount into both, while the wholesale and transfer
            // loaders fill only 金额.
            sb.AppendLine(",b.Quantity as 合计$数量,CONVERT(NUMERIC(18, 2),b.UnitPrice*b.Quantity) as 合计$金额,CONVERT(NUMERIC(18, 2),b.CostPrice*b.Quantity) as 合计$实际成本额,CONVERT(NUMERIC(18, 2),b.CompanyCostPrice*b.Quantity) as 合计$公司成本额");
            sb.AppendLine(",CONVERT(NUMERIC(18, 2),b.UnitPrice*b.Quantity) as 合计$生意额");
            sb.AppendLine("into " + tbTempResult);
            // The listed tables are cross joined, but TOP 0 returns nothing. Because tbCost is
            // named here, it must already exist when this statement runs.
            sb.AppendLine(string.Format("from Delivery a,DeliveryGoods b,DeliveryDetail c, {0} co", tbCost));
            sb.AppendLine(" ,ShopTout d,Customer e");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Loads posted shipments with Type 1 that are not linked to a retail order, within the
        /// three filters and the date range. It groups them per date, customer, goods, color and
        /// Long, and fills both the 批发出货 block and the 合计 block with positive values.
        /// </summary>
        void GetDelivery(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "批发出货$"));
            sb.AppendLine(",批发出货$数量,批发出货$结算额,批发出货$实际成本额,批发出货$公司成本额");
            sb.AppendLine(",批发出货$实际成本单价,批发出货$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额,合计$实际成本额,合计$公司成本额)");
            // Select columns match the insert list by position. The sizes, Quantity, Amount,
            // CostAmount, CompanyCostAmount, CostPrice and FactCostAmount go to the 批发出货 block,
            // then sizes and four sums go to 合计. Example: 5 pieces at UnitPrice 100 with a tbCost
            // price of 40 give 数量 5, 结算额 500, 实际成本单价 40 and 实际成本金额 200, while 合计 gets 5 and 500.
            sb.AppendLine("select a.Delivery_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // Goods missing from tbCost get 0 for both unit and total actual cost through ISNULL.
            // co.CostPrice is selected without aggregation, so it also appears in the GROUP BY.
            sb.AppendLine(",isnull(co.CostPrice,0) as CostPrice");
            sb.AppendFormat(",sum({0}*IsNull(co.CostPrice,0)) as FactCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            sb.AppendLine("where a.Posted=1 and a.Type=1");
            // Deliveries linked to a retail order are left out here. GetRetailOrderData picks them
            // up with the opposite test, ISNULL(RetailOrderID,'')<>''.
            sb.AppendLine(" and (a.RetailOrderID IS NULL OR a.RetailOrderID='')");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            // BETWEEN includes both ends. The dates are rendered with ToShortDateString, so the
            // literal follows the current culture's short date format and SQL Server must be able
            // to parse it.
            sb.AppendFormat("and a.Delivery_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine("group by a.Delivery_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,co.CostPrice");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Loads posted transfer-in bills (ShopTin Type 2) under the receiving shop TinShop as
        /// Customer_ID. The customer filter and the later Customer join therefore apply to the
        /// shop. Amounts use BalancePrice, and both the 调入 and 合计 blocks get positive values.
        /// </summary>
        void GetCallIn(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "调入$"));
            sb.AppendLine(",调入$数量,调入$结算额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额)");
            sb.AppendLine("select a.Tin_Date,a.TinShop,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            // isnull(sum(...),0) turns a group whose price products are all null into 0 rather
            // than null.
            sb.AppendFormat(",isnull(sum({0}*b.BalancePrice),0) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",isnull(sum({0}*b.BalancePrice),0) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(" from ShopTin a");
            sb.AppendLine(" inner join ShopTinGoods b on b.ShopTinID=a.ShopTinID");
            sb.AppendLine(" inner join ShopTinDetail c on c.ShopTinGoodsID=b.ShopTinGoodsID");
            sb.AppendLine(" where a.Posted=1 and a.Type=2");
            // Counts only bills that have an Accounting row with module 'ShopTout', this bill's
            // ShopToutID and the receiving shop as RegistrationID. No warehouse filter is applied
            // to transfers.
            sb.AppendLine(" and exists (select 1 from Accounting where BillID=a.ShopToutID and ModuleID= 'ShopTout' and a.TinShop=RegistrationID)");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and a.Tin_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine("group by a.Tin_Date,a.TinShop,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Loads posted transfer-out bills under the sending shop ToutShop. The 调出 block is
        /// positive and the 合计 block is negated, so the total drops by what was shipped out.
        /// Example: 4 pieces at BalancePrice 50 give 调出$数量 4 and 调出$结算额 200, but 合计$数量 −4 and 合计$金额
        /// −200.
        /// </summary>
        void GetCallOut(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine(" insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "调出$"));
            sb.AppendLine(",调出$数量,调出$结算额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额)");
            sb.AppendLine("select a.Tout_Date,a.ToutShop,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",({0}) as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",isnull(sum({0}*b.BalancePrice),0) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // The "-c." prefix makes SizeField emit negated per-size terms, and the leading minus
            // signs on the next lines negate quantity and amount, all for the 合计 block.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            sb.AppendFormat(",-{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",-isnull(sum({0}*b.BalancePrice),0) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(" from ShopTout a");
            sb.AppendLine(" inner join ShopToutGoods b on a.ShopToutID=b.ShopToutID");
            sb.AppendLine(" inner join ShopToutDetail c on c.ShopToutGoodsID=b.ShopToutGoodsID ");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            sb.AppendLine("where a.Posted=1 ");
            // Same Accounting check as GetCallIn, keyed on the sending shop instead of the
            // receiving one.
            sb.AppendLine(" and exists (select 1 from Accounting where BillID=a.ShopToutID and ModuleID= 'ShopTout' and a.ToutShop=RegistrationID)");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.ToutShop) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and a.Tout_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine("group by a.Tout_Date,a.ToutShop,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Loads posted wholesale returns (PuReceipt Type 3 with ReturnType '批发') at BalancePrice.
        /// The 收批发退货 block takes positive values and the 合计 block is negated. Example: 2 pieces at
        /// 80 give 收批发退货$结算额 160 and 合计$金额 −160.
        /// </summary>
        void GetPuReceipt3(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "收批发退货$"));
            sb.AppendLine(",收批发退货$数量,收批发退货$结算额,收批发退货$实际成本额,收批发退货$公司成本额");
            sb.AppendLine(",收批发退货$实际成本单价,收批发退货$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额,合计$实际成本额,合计$公司成本额)");
            sb.AppendLine("select a.Receipt_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.BalancePrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(",isnull(co.CostPrice,0) as CostPrice");
            sb.AppendFormat(",sum({0}*IsNull(co.CostPrice,0)) as FactCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // From here the 合计 values are negated, both through the "-c." size prefix and the
            // leading minus signs.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            sb.AppendFormat(",-{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",-sum({0}*b.BalancePrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",-sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",-sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from PuReceipt a");
            sb.AppendLine("inner join PuReceiptGoods b on a.PuReceiptID=b.PuReceiptID");
            sb.AppendLine("inner join PuReceiptDetail c on b.PuReceiptGoodsID=c.PuReceiptGoodsID");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            sb.AppendLine("where a.Posted=1 and a.Type=3 and a.ReturnType='批发'");
            // Returns whose Renotice carries a retail order ID are left out here. The first pass
            // of GetRetailReturnData takes exactly those through an inner join on Renotice.
            sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM Renotice WHERE RenoticeID=a.RenoticeID AND ISNULL(RetailOrderID,'')<>'')");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine("group by a.Receipt_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,co.CostPrice");
            da.ExecuteNonQuery(sb.ToString());
        }


        /// <summary>
        /// Loads posted store sales from [Check] at DiscountPrice into the 零售 block and the 合计
        /// block, all positive. It also fills 零售's cost columns from the line prices and from
        /// tbCost.
        /// </summary>
        void GetCheckData(string tbTempResult)  		// 零售	数据
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "零售$"));
            sb.AppendLine(",零售$数量,零售$生意额,零售$实际成本额,零售$公司成本额");
            sb.AppendLine(",零售$实际成本单价,零售$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额,合计$生意额,合计$实际成本额,合计$公司成本额)");
            sb.AppendLine("select a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(",isnull(co.CostPrice,0) as CostPrice");
            sb.AppendFormat(",sum({0}*IsNull(co.CostPrice,0)) as FactCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // The discounted amount is selected twice so that it fills both 合计$金额 and 合计$生意额,
            // matching the two columns in the insert list.
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from [Check] a");
            sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            // Leaves out checks tied to a retail order and lines with SaleTypeID 1 or 2. A null
            // SaleTypeID counts as 0 and stays in. Presale lines go to GetYSZFCheckData and
            // GetYSZTCheckData; retail-order checks go to the online loaders.
            sb.AppendLine("where a.Posted=1 AND (ISNULL(a.RetailOrderID,'')='' AND ISNULL(B.SaleTypeID,0) NOT IN (1,2)) ");
            // Also leaves out a check whose PaymentWay1 equals the CheckID of a vn_CheckGoods row
            // with a non-empty RetailOrderID.
            sb.AppendLine("and NOT EXISTS(SELECT 1 FROM vn_CheckGoods VCG WHERE A.PaymentWay1 = VCG.CheckID AND ISNULL(VCG.RetailOrderID,'') != '' )");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine("group by a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,co.CostPrice");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Fills the 预售直发 block and 合计 in two passes with the same column layout as GetCheckData.
        /// The Exists tests of the two passes are opposite, so a line with SaleTypeID 1 that passes
        /// the other filters is counted in exactly one of them.
        /// </summary>
        void GetYSZFCheckData(string tbTempResult)  		// 预售直发 数据
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "预售直发$"));
            sb.AppendLine(",预售直发$数量,预售直发$生意额,预售直发$实际成本额,预售直发$公司成本额");
            sb.AppendLine(",预售直发$实际成本单价,预售直发$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额,合计$生意额,合计$实际成本额,合计$公司成本额)");
            sb.AppendLine("select a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(",isnull(co.CostPrice,0) as CostPrice");
            sb.AppendFormat(",sum({0}*IsNull(co.CostPrice,0)) as FactCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from [Check] a");
            sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            sb.AppendLine("where a.Posted=1 AND B.SaleTypeID=1 ");
            // First pass: lines with SaleTypeID 1 that have no vn_CheckGoods row with this check's
            // PaymentWay1 as CheckID, the same RetailOrderID and SaleTypeID 1.
            sb.AppendLine("and not Exists (select 1 from vn_CheckGoods VCG WHERE a.PaymentWay1 = VCG.CheckID AND b.RetailOrderID = VCG.RetailOrderID AND VCG.SaleTypeID=1) ");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine("group by a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,co.CostPrice");
            da.ExecuteNonQuery(sb.ToString());

            // Second pass: any posted line that does have such a vn_CheckGoods match, whatever its
            // own SaleTypeID.
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "预售直发$"));
            sb.AppendLine(",预售直发$数量,预售直发$生意额,预售直发$实际成本额,预售直发$公司成本额");
            sb.AppendLine(",预售直发$实际成本单价,预售直发$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额,合计$生意额,合计$实际成本额,合计$公司成本额)");
            sb.AppendLine("select a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(",isnull(co.CostPrice,0) as CostPrice");
            sb.AppendFormat(",sum({0}*IsNull(co.CostPrice,0)) as FactCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from [Check] a");
            sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            sb.AppendLine("where a.Posted=1 ");
            sb.AppendLine("  and Exists (select 1 from vn_CheckGoods VCG WHERE a.PaymentWay1 = VCG.CheckID AND b.RetailOrderID = VCG.RetailOrderID AND VCG.SaleTypeID=1)");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine("group by a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,co.CostPrice");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Same two-pass scheme as GetYSZFCheckData, but for SaleTypeID 2, writing the 预售自提 block
        /// and 合计.
        /// </summary>
        void GetYSZTCheckData(string tbTempResult)  		// 预售自提 数据
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "预售自提$"));
            sb.AppendLine(",预售自提$数量,预售自提$生意额,预售自提$实际成本额,预售自提$公司成本额");
            sb.AppendLine(",预售自提$实际成本单价,预售自提$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额,合计$生意额,合计$实际成本额,合计$公司成本额)");
            sb.AppendLine("select a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(",isnull(co.CostPrice,0) as CostPrice");
            sb.AppendFormat(",sum({0}*IsNull(co.CostPrice,0)) as FactCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from [Check] a");
            sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            sb.AppendLine("where a.Posted=1 AND B.SaleTypeID=2 ");
            // First pass: SaleTypeID 2 lines without a matching vn_CheckGoods row for SaleTypeID
            // 2.
            sb.AppendLine("and not Exists (select 1 from vn_CheckGoods VCG WHERE a.PaymentWay1 = VCG.CheckID AND b.RetailOrderID = VCG.RetailOrderID AND VCG.SaleTypeID=2) ");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine("group by a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,co.CostPrice");
            da.ExecuteNonQuery(sb.ToString());

            // Second pass: posted lines that do have that vn_CheckGoods match.
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "预售自提$"));
            sb.AppendLine(",预售自提$数量,预售自提$生意额,预售自提$实际成本额,预售自提$公司成本额");
            sb.AppendLine(",预售自提$实际成本单价,预售自提$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额,合计$生意额,合计$实际成本额,合计$公司成本额)");
            sb.AppendLine("select a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(",isnull(co.CostPrice,0) as CostPrice");
            sb.AppendFormat(",sum({0}*IsNull(co.CostPrice,0)) as FactCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CostPrice) as CostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.CompanyCostPrice) as CompanyCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from [Check] a");
            sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            sb.AppendLine("where a.Posted=1 ");
            sb.AppendLine("  and Exists (select 1 from vn_CheckGoods VCG WHERE a.PaymentWay1 = VCG.CheckID AND b.RetailOrderID = VCG.RetailOrderID AND VCG.SaleTypeID=2)");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine("group by a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,co.CostPrice");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// Fills the 线上销售 block and 合计 from two sources. The first is shipments of Type 1 or 2
        /// linked to a retail order, at UnitPrice and under the warehouse filter. The second is
        /// check lines linked to a retail order, at DiscountPrice and without a warehouse filter.
        /// 合计 gets the amount in both 金额 and 生意额.
        /// </summary>
        void GetRetailOrderData(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "线上销售$"));
            sb.AppendLine(",线上销售$数量,线上销售$生意额");
            sb.AppendLine(",线上销售$实际成本单价,线上销售$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额,合计$生意额)");
            sb.AppendLine("SELECT a.Delivery_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            // The quantity expression has no alias. INSERT ... SELECT matches columns by position,
            // so it still lands in 线上销售$数量.
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(",isnull(co.CostPrice,0) as CostPrice");
            sb.AppendFormat(",sum({0}*IsNull(co.CostPrice,0)) as FactCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(" FROM Delivery a ");
            sb.AppendLine(" INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            sb.AppendLine(" INNER JOIN DeliveryDetail C ON C.DeliveryGoodsID = B.DeliveryGoodsID");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            // Takes Type 1 or 2 with a retail order, while GetDelivery takes only Type 1 without
            // one, so Type 1 shipments split cleanly between the two loaders.
            sb.AppendLine(" WHERE a.Posted=1  AND a.Type IN (1,2) AND ISNULL(A.RetailOrderID,'')<>'' ");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat("and a.Delivery_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine(" GROUP BY a.Delivery_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,co.CostPrice");
            da.ExecuteNonQuery(sb.ToString());

            // Second source: checks linked to a retail order, at DiscountPrice.
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "线上销售$"));
            sb.AppendLine(",线上销售$数量,线上销售$生意额");
            sb.AppendLine(",线上销售$实际成本单价,线上销售$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额,合计$生意额)");
            sb.AppendLine("SELECT a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(",isnull(co.CostPrice,0) as CostPrice");
            sb.AppendFormat(",sum({0}*IsNull(co.CostPrice,0)) as FactCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(" FROM [Check] a ");
            sb.AppendLine(" INNER JOIN CheckGoods B ON A.CheckID = B.CheckID");
            sb.AppendLine(" INNER JOIN CheckDetail C ON C.CheckGoodsID = B.CheckGoodsID");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            // Lines with Status '退货' are left for GetRetailReturnData. A line whose Status is NULL
            // fails both this <> test and the = test there.
            sb.AppendLine(" WHERE a.Posted=1 AND ISNULL(A.RetailOrderID,'')<>'' AND b.Status<>'退货' ");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine(" GROUP BY a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,co.CostPrice");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Fills the 线上退货 block and 合计 from two sources. The first is posted PuReceipt Type 3 whose
        /// Renotice carries a retail order, at BalancePrice. The second is check lines with Status
        /// '退货' on retail-order checks, at DiscountPrice. Both passes also fill 线上退货's unit and
        /// total actual cost from tbCost.
        /// </summary>
        void GetRetailReturnData(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "线上退货$"));
            sb.AppendLine(",线上退货$数量,线上退货$生意额");
            sb.AppendLine(",线上退货$实际成本单价,线上退货$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额,合计$生意额)");
            sb.AppendLine("select a.Receipt_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.BalancePrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(",isnull(co.CostPrice,0) as CostPrice");
            sb.AppendFormat(",sum({0}*IsNull(co.CostPrice,0)) as FactCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // First pass: the 线上退货 block keeps quantities as stored (prefix "c.") and 合计 is
            // negated (prefix "-c."). Example: 3 returned pieces at 60 give 线上退货$生意额 180 and 合计$金额
            // −180.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "-c."));
            sb.AppendFormat(",sum({0}*b.BalancePrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "-c."));
            sb.AppendFormat(",sum({0}*b.BalancePrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "-c."));
            sb.AppendLine(" FROM PuReceipt a ");
            sb.AppendLine(" INNER JOIN PuReceiptGoods B ON A.PuReceiptID = B.PuReceiptID");
            sb.AppendLine(" INNER JOIN PuReceiptDetail C ON C.PuReceiptGoodsID = B.PuReceiptGoodsID");
            // The inner join on Renotice keeps only receipts that have a return notice, and the
            // WHERE clause then requires its RetailOrderID to be non-empty.
            sb.AppendLine(" INNER JOIN Renotice D on a.RenoticeID=D.RenoticeID");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            sb.AppendLine(" WHERE a.Posted=1 AND a.TYPE=3 AND ISNULL(D.RetailOrderID,'')<>''");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat("and a.Receipt_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine(" GROUP BY a.Receipt_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,co.CostPrice");
            da.ExecuteNonQuery(sb.ToString());

            // Second source: check lines marked as returns on retail-order checks.
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "线上退货$"));
            sb.AppendLine(",线上退货$数量,线上退货$生意额");
            sb.AppendLine(",线上退货$实际成本单价,线上退货$实际成本金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计$"));
            sb.AppendLine(",合计$数量,合计$金额,合计$生意额)");
            sb.AppendLine("SELECT a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
            // Signs are swapped relative to the first pass: the 线上退货 block is negated here,
            // including the actual-cost total, and the 合计 block keeps the values as stored.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "-c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "-c."));
            sb.AppendLine(",isnull(co.CostPrice,0) as CostPrice");
            sb.AppendFormat(",sum({0}*IsNull(co.CostPrice,0)) as FactCostAmount \n", SizeField.GetSizeAddField(intSizeCount, "-c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(" FROM [Check] a ");
            sb.AppendLine(" INNER JOIN CheckGoods B ON A.CheckID = B.CheckID");
            sb.AppendLine(" INNER JOIN CheckDetail C ON C.CheckGoodsID = B.CheckGoodsID");
            sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = b.Goods_No \n", tbCost);
            sb.AppendLine(" WHERE a.Posted=1 AND ISNULL(A.RetailOrderID,'')<>'' AND b.Status='退货' ");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            // Leaves out returns of orders whose KS2_RetailOrder row has SaleTypeID 1 or 2.
            sb.AppendLine(" AND NOT EXISTS (SELECT 1 FROM KS2_RetailOrder kro WHERE kro.RetailOrderID=a.RetailOrderID AND kro.SaleTypeID IN(1,2))");
            sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine(" GROUP BY a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,co.CostPrice");
            da.ExecuteNonQuery(sb.ToString());
        }

        string GetDefaultFiled()
        {
            string strDefaultFiled = ",sum(a.批发出货$数量) as 批发出货$数量,sum(a.收批发退货$数量) as 收批发退货$数量,sum(a.零售$数量) as 零售$数量,sum(a.预售直发$数量) as 预售直发$数量,sum(a.预售自提$数量) as 预售自提$数量,sum(a.线上销售$数量) as 线上销售$数量,sum(a.线上退货$数量) as 线上退货$数量,sum(a.合计$数量) as 合计$数量,sum(a.批发出货$结算额) as 批发出货$结算额, sum(a.收批发退货$结算额) as 收批发退货$结算额,sum(a.零售$生意额) as 零售$生意额,sum(a.预售直发$生意额) as 预售直发$生意额,sum(a.预售自提$生意额) as 预售自提$生意额, sum(a.线上销售$生意额) as 线上销售$生意额, sum(a.线上退货$生意额) as 线上退货$生意额,, sum(a.合计$金额) as 合计$金额";
            return strDefaultFiled;
        }

        /// <summary>
        /// Builds the fixed aggregate list appended after the caller's OutItem. It holds sums of
        /// each category's quantity and money column and of 合计 quantity and amount. Transfer sums
        /// are added only when the matching marker is present. Both branches produce identical
        /// text, so IsVerticalSize does not change the result.
        /// </summary>
        string GetDefaultFiledEx()
        {
            string strDefaultFiled = "";
            if (IsVerticalSize)
            {
                strDefaultFiled = "sum(a.批发出货$数量) as 批发出货$数量,sum(a.收批发退货$数量) as 收批发退货$数量,sum(a.零售$数量) as 零售$数量,sum(a.预售直发$数量) as 预售直发$数量,sum(a.预售自提$数量) as 预售自提$数量,sum(a.线上销售$数量) as 线上销售$数量,sum(a.线上退货$数量) as 线上退货$数量,sum(a.批发出货$结算额) as 批发出货$结算额, sum(a.收批发退货$结算额) as 收批发退货$结算额,sum(a.零售$生意额) as 零售$生意额,sum(a.预售直发$生意额) as 预售直发$生意额,sum(a.预售自提$生意额) as 预售自提$生意额, sum(a.线上销售$生意额) as 线上销售$生意额, sum(a.线上退货$生意额) as 线上退货$生意额,sum(a.合计$数量) as 合计$数量, sum(a.合计$金额) as 合计$金额";
                if (outItemHelper.OutItem.Contains("#调入#"))
                {
                    strDefaultFiled += ",sum(a.调入$数量) as 调入$数量,sum(a.调入$结算额) as 调入$结算额";
                }
                if (outItemHelper.OutItem.Contains("#调出#"))
                {
                    strDefaultFiled += ",sum(a.调出$数量) as 调出$数量,sum(a.调出$结算额) as 调出$结算额";
                }
            }
            else
            {
                strDefaultFiled = "sum(a.批发出货$数量) as 批发出货$数量,sum(a.收批发退货$数量) as 收批发退货$数量,sum(a.零售$数量) as 零售$数量,sum(a.预售直发$数量) as 预售直发$数量,sum(a.预售自提$数量) as 预售自提$数量,sum(a.线上销售$数量) as 线上销售$数量,sum(a.线上退货$数量) as 线上退货$数量,sum(a.批发出货$结算额) as 批发出货$结算额, sum(a.收批发退货$结算额) as 收批发退货$结算额,sum(a.零售$生意额) as 零售$生意额,sum(a.预售直发$生意额) as 预售直发$生意额,sum(a.预售自提$生意额) as 预售自提$生意额, sum(a.线上销售$生意额) as 线上销售$生意额, sum(a.线上退货$生意额) as 线上退货$生意额,sum(a.合计$数量) as 合计$数量, sum(a.合计$金额) as 合计$金额";
                if (outItemHelper.OutItem.Contains("#调入#"))
                {
                    strDefaultFiled += ",sum(a.调入$数量) as 调入$数量,sum(a.调入$结算额) as 调入$结算额";
                }
                if (outItemHelper.OutItem.Contains("#调出#"))
                {
                    strDefaultFiled += ",sum(a.调出$数量) as 调出$数量,sum(a.调出$结算额) as 调出$结算额";
                }
            }
            return strDefaultFiled;
        }

        /// <summary>
        /// Horizontal output. It adds and fills the shop-nature columns on the work table,
        /// assembles the select list from OutItem and the fixed sums, and runs SELECT INTO a new
        /// table with the caller's grouping and ordering. It returns that table's name.
        /// </summary>
        string GetResult(string tbTempResult)
        {
            sb.Clear();
            // These NUMERIC(16,2) columns are added after loading because CreateTempTable does not
            // define them.
            sb.AppendFormat("ALTER TABLE {0} ADD 按店铺性质合计$自营专柜 NUMERIC(16,2)", tbTempResult);
            da.ExecuteNonQuery(sb.ToString());
            sb.Clear();
            sb.AppendFormat("ALTER TABLE {0} ADD 按店铺性质合计$加盟代理 NUMERIC(16,2)", tbTempResult);
            da.ExecuteNonQuery(sb.ToString());

            sb.Clear();
            // Per row, the franchise total is wholesale shipped, minus wholesale returned, plus
            // transfer in, minus transfer out, with nulls counted as 0. Example: across rows 1000,
            // 200, 300 and 100 sum to 1000 − 200 + 300 − 100 = 1000. Wholesale returns and
            // transfers out are stored positive in their own blocks, so they are subtracted here.
            sb.AppendLine("UPDATE A SET A.按店铺性质合计$加盟代理 = ISNULL(批发出货$结算额,0) - ISNULL(收批发退货$结算额,0)+ISNULL(调入$结算额,0) - ISNULL(调出$结算额,0)");
            sb.AppendFormat(" FROM {0} A ", tbTempResult);
            da.ExecuteNonQuery(sb.ToString());

            sb.Clear();
            // The own-store total adds retail, presale pickup, presale direct and online sales,
            // then subtracts online returns. Example: 300 + 100 + 50 + 200 − 80 = 570.
            sb.AppendLine("UPDATE A SET A.按店铺性质合计$自营专柜 = ISNULL(零售$生意额,0) + ISNULL(预售自提$生意额,0) +  ISNULL(预售直发$生意额,0) + ISNULL(线上销售$生意额,0)- ISNULL(线上退货$生意额,0)");
            sb.AppendFormat(" FROM {0} A ", tbTempResult);
            da.ExecuteNonQuery(sb.ToString());

            string strGroupItem = outItemHelper.OutItem;

            string strDefaultFiled = GetDefaultFiledEx();
            strDefaultFiled += ",SUM(按店铺性质合计$自营专柜) AS 按店铺性质合计$自营专柜";
            strDefaultFiled += ",SUM(按店铺性质合计$加盟代理) AS 按店铺性质合计$加盟代理";
            // The comma joins the caller's items to the fixed sums. With an empty OutItem the
            // select starts directly with the sums. Example: "g.Goods_No,#尺码#" becomes
            // "g.Goods_No,#尺码#,sum(a.批发出货$数量) as ...".
            if (!string.IsNullOrWhiteSpace(strGroupItem))
            {
                strGroupItem = strGroupItem + ",";
            }
            strGroupItem = strGroupItem + strDefaultFiled;
            string strSizeField = "";

            // #尺码# expands in place to per-size sums for the eight categories from 批发出货 through
            // 合计; transfers get no size columns here.
            if (strGroupItem.Contains("#尺码#"))
            {
                strSizeField = "";
                strSizeField += SizeField.GetSizeSinglSumField(intSizeCount, "a.批发出货$", "批发出货$");
                strSizeField = strSizeField + ", " + SizeField.GetSizeSinglSumField(intSizeCount, "a.收批发退货$", "收批发退货$");
                strSizeField = strSizeField + ", " + SizeField.GetSizeSinglSumField(intSizeCount, "a.零售$", "零售$");
                strSizeField = strSizeField + ", " + SizeField.GetSizeSinglSumField(intSizeCount, "a.预售直发$", "预售直发$");
                strSizeField = strSizeField + ", " + SizeField.GetSizeSinglSumField(intSizeCount, "a.预售自提$", "预售自提$");
                strSizeField = strSizeField + ", " + SizeField.GetSizeSinglSumField(intSizeCount, "a.线上销售$", "线上销售$");
                strSizeField = strSizeField + ", " + SizeField.GetSizeSinglSumField(intSizeCount, "a.线上退货$", "线上退货$");
                strSizeField = strSizeField + ", " + SizeField.GetSizeSinglSumField(intSizeCount, "a.合计$", "合计$");
                strGroupItem = strGroupItem.Replace("#尺码#", strSizeField);
            }
            strSizeField = "";
            // Tag-price sums are each category's quantity times Goods.unitprice. The marker is
            // removed together with its trailing comma, which always exists because the fixed sums
            // follow it, and the sums are appended at the end of the select list.
            if (strGroupItem.Contains("#吊牌额#"))
            {
                strSizeField = ",sum(a.批发出货$数量*g.[unitprice]) as 批发出货$吊牌额,sum(a.收批发退货$数量*g.[unitprice]) as 收批发退货$吊牌额,sum(a.零售$数量*g.[unitprice]) as 零售$吊牌额,sum(a.预售直发$数量*g.[unitprice]) as 预售直发$吊牌额,sum(a.预售自提$数量*g.[unitprice]) as 预售自提$吊牌额,sum(a.线上销售$数量*g.[unitprice]) as 线上销售$吊牌额,sum(a.线上退货$数量*g.[unitprice]) as 线上退货$吊牌额,sum(a.合计$数量*g.[unitprice]) as 合计$吊牌额";
                strGroupItem = strGroupItem.Replace("#吊牌额#,", "");
            }
            // Transfer markers only decide whether the transfer loaders run. They are stripped
            // from the select list along with their commas.
            strGroupItem = strGroupItem.Replace("#调入#,", "").Replace("#调出#,", "");
            string tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT " + strGroupItem + strSizeField);
            // MIN(g.Size_Class) gives each grouped row a single size class value, even when the
            // group spans several goods.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" INTO " + tbResult);
            sb.AppendFormat(" from {0} a \n", tbTempResult);
            sb.AppendLine("inner join customer as ct on a.customer_id=ct.customer_id");
            sb.AppendLine("inner join goods as g on a.goods_no=g.goods_no");
            sb.AppendLine("inner join vgoodscolor vgc on a.goods_no=vgc.goods_no and a.colorid=vgc.colorid");
            sb.AppendLine("left join vPlan vp on vp.goods_no=a.goods_no ");
            // Repeats the date range with yyyy-MM-dd literals, inclusive at both ends. The loaders
            // have already limited rows to this range.
            sb.AppendLine(string.Format("where a.BillDate>='{0}' and a.BillDate<='{1}'", _DateBegin.ToString("yyyy-MM-dd"), _DateEnd.ToString("yyyy-MM-dd")));
            sb.AppendLine(outItemHelper.GroupItem);
            // The text ", g.UnitPrice" is removed from OrderItem before the ordering clause is
            // appended.
            sb.AppendLine(outItemHelper.OrderItem.Replace(", g.UnitPrice", ""));
            da.ExecuteNonQuery(sb.ToString());
            return tbResult;
        }

        /// <summary>
        /// Vertical output. It spreads each work row into one row per size of its goods, prorates
        /// every money column by that size's share of the quantity, and drops empty sizes. It then
        /// adds the shop-nature totals and aggregates into a second table, whose name it returns.
        /// </summary>
        string GetVerticalResult(string tbTempResult)
        {
            string strSizeField = "";
            string strGroupItem = outItemHelper.OutItem;
            string strDefaultFiled = GetDefaultFiledEx();
            if (!string.IsNullOrWhiteSpace(strGroupItem))
            {
                strGroupItem = strGroupItem + ",";
            }
            strGroupItem = strGroupItem + strDefaultFiled;
            // The caller's grouping clause is kept apart so that A.Size can be appended when sizes
            // are shown.
            string strGroup = outItemHelper.GroupItem;
            System.Text.StringBuilder sb_Step1 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb_Step11 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb_Step12 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb_Step2 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb_Step21 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb_Step22 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb_Step3 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb_Step31 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb_Step4 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb_Step41 = new System.Text.StringBuilder();
            System.Text.StringBuilder sb_Step5 = new System.Text.StringBuilder();
            string tbVeticalResult = Generic.GetTmpTableName();

            sb_Step1.Length = 0;
            // Joining vGoodsSize on Goods_No repeats each work row once per size of its goods.
            // GS.FieldName names the S column that holds that size, and GS.Size is the label.
            // Goods with no vGoodsSize rows are dropped by the inner join.
            sb_Step1.AppendLine(" SELECT A.BillDate, A.Customer_ID, A.Goods_No, A.ColorID, A.Long, GS.Size ");
            sb_Step11.Append(" , CASE ");
            sb_Step12.Append(" , CASE ");
            sb_Step2.Append(" , CASE ");
            sb_Step21.Append(" , CASE ");
            sb_Step22.Append(" , CASE ");

            sb_Step3.Append(" , CASE ");
            sb_Step31.Append(" , CASE ");

            sb_Step4.Append(" , CASE ");
            sb_Step41.Append(" , CASE ");
            sb_Step5.Append(" , CASE ");

            // Adds one WHEN branch per slot 1..intSizeCount to each category's CASE. Example: with
            // 3 slots and FieldName 'S2', 零售$Quantity takes 零售$S2. A FieldName outside S1..Sn has
            // no matching branch, and with no ELSE the CASE yields null.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb_Step3.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 零售$S{0} ", i.ToString());
                sb_Step4.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 批发出货$S{0} ", i.ToString());
                sb_Step41.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 收批发退货$S{0} ", i);
                sb_Step11.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 预售直发$S{0} ", i.ToString());
                sb_Step12.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 预售自提$S{0} ", i.ToString());
                sb_Step2.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 线上销售$S{0} ", i);
                sb_Step21.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 线上退货$S{0} ", i);
                sb_Step31.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 调入$S{0} ", i.ToString());
                sb_Step5.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 调出$S{0} ", i.ToString());

                sb_Step22.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 合计$S{0} ", i);
            }

            sb_Step3.Append(" END As 零售$Quantity");
            sb_Step4.Append(" END As 批发出货$Quantity");
            sb_Step41.Append(" END As 收批发退货$Quantity");
            sb_Step11.Append(" END As 预售直发$Quantity");
            sb_Step12.Append(" END As 预售自提$Quantity");
            sb_Step2.Append(" END As 线上销售$Quantity");
            sb_Step21.Append(" END As 线上退货$Quantity");
            sb_Step31.Append(" END As 调入$Quantity");
            sb_Step5.Append(" END As 调出$Quantity");
            sb_Step22.Append(" END As 合计$Quantity");
            // Each category's original totals are carried next to its per-size quantity so that
            // the next UPDATE can prorate them.
            sb_Step3.AppendLine("    , 零售$数量, 零售$生意额, 零售$实际成本额, 零售$公司成本额, 零售$实际成本单价, 零售$实际成本金额");
            sb_Step4.AppendLine("    , 批发出货$数量, 批发出货$结算额, 批发出货$实际成本额, 批发出货$公司成本额,批发出货$实际成本单价, 批发出货$实际成本金额");
            sb_Step41.AppendLine("    , 收批发退货$数量, 收批发退货$结算额, 收批发退货$实际成本额, 收批发退货$公司成本额, 收批发退货$实际成本单价, 收批发退货$实际成本金额");
            sb_Step11.AppendLine("    , 预售直发$数量, 预售直发$生意额, 预售直发$实际成本额, 预售直发$公司成本额, 预售直发$实际成本单价, 预售直发$实际成本金额");
            sb_Step12.AppendLine("    , 预售自提$数量, 预售自提$生意额, 预售自提$实际成本额, 预售自提$公司成本额, 预售自提$实际成本单价, 预售自提$实际成本金额");
            sb_Step2.AppendLine("    , 线上销售$数量, 线上销售$生意额 , 线上销售$实际成本单价, 线上销售$实际成本金额");
            sb_Step21.AppendLine("    , 线上退货$数量, 线上退货$生意额, 线上退货$实际成本单价, 线上退货$实际成本金额");
            sb_Step22.AppendLine("    , 合计$数量, 合计$金额, 合计$生意额, 合计$实际成本额, 合计$公司成本额");
            sb_Step31.AppendLine("    , 调入$数量, 调入$结算额");
            sb_Step5.AppendLine("    , 调出$数量, 调出$结算额");



            // The order of these blocks only sets the column order of the new table.
            sb_Step1.AppendLine(sb_Step4.ToString());
            sb_Step1.AppendLine(sb_Step41.ToString());
            sb_Step1.AppendLine(sb_Step3.ToString());
            sb_Step1.AppendLine(sb_Step11.ToString());
            sb_Step1.AppendLine(sb_Step12.ToString());
            sb_Step1.AppendLine(sb_Step2.ToString());
            sb_Step1.AppendLine(sb_Step21.ToString());
            sb_Step1.AppendLine(sb_Step31.ToString());
            sb_Step1.AppendLine(sb_Step5.ToString());
            sb_Step1.AppendLine(sb_Step22.ToString());
            sb_Step1.AppendLine(" INTO [" + tbVeticalResult + "]");
            sb_Step1.AppendLine(" FROM [" + tbTempResult + "] A");
            sb_Step1.AppendLine("      INNER JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No");
            da.ExecuteNonQuery(sb_Step1.ToString());


            // Must run before the UPDATE that overwrites 数量, because each money column is divided
            // by the original total quantity. Example: 批发出货$数量 10, 结算额 500 and a size quantity of
            // 3 give 500 / 10 × 3 = 150. A zero or null total yields 0 instead of a division
            // error.
            sb_Step2.Length = 0;
            sb_Step2.AppendLine(" UPDATE [" + tbVeticalResult + "] SET ");
            sb_Step2.AppendLine("        批发出货$结算额 = ( CASE WHEN ISNULL(批发出货$数量,0) = 0 THEN 0 ELSE ISNULL(批发出货$结算额,0) / ISNULL(批发出货$数量,0) END ) * ISNULL(批发出货$Quantity,0) , ");
            sb_Step2.AppendLine("        批发出货$实际成本额 = ( CASE WHEN ISNULL(批发出货$数量,0) = 0 THEN 0 ELSE ISNULL(批发出货$实际成本额,0) / ISNULL(批发出货$数量,0) END ) * ISNULL(批发出货$Quantity,0) , ");
            sb_Step2.AppendLine("        批发出货$公司成本额 = ( CASE WHEN ISNULL(批发出货$数量,0) = 0 THEN 0 ELSE ISNULL(批发出货$公司成本额,0) / ISNULL(批发出货$数量,0) END ) * ISNULL(批发出货$Quantity,0) , ");
            sb_Step2.AppendLine("        批发出货$实际成本金额 = ( CASE WHEN ISNULL(批发出货$数量,0) = 0 THEN 0 ELSE ISNULL(批发出货$实际成本金额,0) / ISNULL(批发出货$数量,0) END ) * ISNULL(批发出货$Quantity,0) , ");
            sb_Step2.AppendLine("        收批发退货$结算额 = ( CASE WHEN ISNULL(收批发退货$数量,0) = 0 THEN 0 ELSE ISNULL(收批发退货$结算额,0) / ISNULL(收批发退货$数量,0) END ) * ISNULL(收批发退货$Quantity,0) , ");
            sb_Step2.AppendLine("        收批发退货$实际成本额 = ( CASE WHEN ISNULL(收批发退货$数量,0) = 0 THEN 0 ELSE ISNULL(收批发退货$实际成本额,0) / ISNULL(收批发退货$数量,0) END ) * ISNULL(收批发退货$Quantity,0) , ");
            sb_Step2.AppendLine("        收批发退货$公司成本额 = ( CASE WHEN ISNULL(收批发退货$数量,0) = 0 THEN 0 ELSE ISNULL(收批发退货$公司成本额,0) / ISNULL(收批发退货$数量,0) END ) * ISNULL(收批发退货$Quantity,0) , ");
            sb_Step2.AppendLine("        收批发退货$实际成本金额 = ( CASE WHEN ISNULL(收批发退货$数量,0) = 0 THEN 0 ELSE ISNULL(收批发退货$实际成本金额,0) / ISNULL(收批发退货$数量,0) END ) * ISNULL(收批发退货$Quantity,0) , ");
            sb_Step2.AppendLine("        零售$生意额 = ( CASE WHEN ISNULL(零售$数量,0) = 0 THEN 0 ELSE ISNULL(零售$生意额,0) / ISNULL(零售$数量,0) END ) * ISNULL(零售$Quantity,0) , ");
            sb_Step2.AppendLine("        零售$实际成本额 = ( CASE WHEN ISNULL(零售$数量,0) = 0 THEN 0 ELSE ISNULL(零售$实际成本额,0) / ISNULL(零售$数量,0) END ) * ISNULL(零售$Quantity,0) , ");
            sb_Step2.AppendLine("        零售$公司成本额 = ( CASE WHEN ISNULL(零售$数量,0) = 0 THEN 0 ELSE ISNULL(零售$公司成本额,0) / ISNULL(零售$数量,0) END ) * ISNULL(零售$Quantity,0) , ");
            sb_Step2.AppendLine("        零售$实际成本金额 = ( CASE WHEN ISNULL(零售$数量,0) = 0 THEN 0 ELSE ISNULL(零售$实际成本金额,0) / ISNULL(零售$数量,0) END ) * ISNULL(零售$Quantity,0) , ");
            sb_Step2.AppendLine("        预售直发$生意额 = ( CASE WHEN ISNULL(预售直发$数量,0) = 0 THEN 0 ELSE ISNULL(预售直发$生意额,0) / ISNULL(预售直发$数量,0) END ) * ISNULL(预售直发$Quantity,0) , ");
            sb_Step2.AppendLine("        预售直发$实际成本额 = ( CASE WHEN ISNULL(预售直发$数量,0) = 0 THEN 0 ELSE ISNULL(预售直发$实际成本额,0) / ISNULL(预售直发$数量,0) END ) * ISNULL(预售直发$Quantity,0) , ");
            sb_Step2.AppendLine("        预售直发$公司成本额 = ( CASE WHEN ISNULL(预售直发$数量,0) = 0 THEN 0 ELSE ISNULL(预售直发$公司成本额,0) / ISNULL(预售直发$数量,0) END ) * ISNULL(预售直发$Quantity,0) , ");
            sb_Step2.AppendLine("        预售直发$实际成本金额 = ( CASE WHEN ISNULL(预售直发$数量,0) = 0 THEN 0 ELSE ISNULL(预售直发$实际成本金额,0) / ISNULL(预售直发$数量,0) END ) * ISNULL(预售直发$Quantity,0) , ");
            sb_Step2.AppendLine("        预售自提$生意额 = ( CASE WHEN ISNULL(预售自提$数量,0) = 0 THEN 0 ELSE ISNULL(预售自提$生意额,0) / ISNULL(预售自提$数量,0) END ) * ISNULL(预售自提$Quantity,0) , ");
            sb_Step2.AppendLine("        预售自提$实际成本额 = ( CASE WHEN ISNULL(预售自提$数量,0) = 0 THEN 0 ELSE ISNULL(预售自提$实际成本额,0) / ISNULL(预售自提$数量,0) END ) * ISNULL(预售自提$Quantity,0) , ");
            sb_Step2.AppendLine("        预售自提$公司成本额 = ( CASE WHEN ISNULL(预售自提$数量,0) = 0 THEN 0 ELSE ISNULL(预售自提$公司成本额,0) / ISNULL(预售自提$数量,0) END ) * ISNULL(预售自提$Quantity,0) , ");
            sb_Step2.AppendLine("        预售自提$实际成本金额 = ( CASE WHEN ISNULL(预售自提$数量,0) = 0 THEN 0 ELSE ISNULL(预售自提$实际成本金额,0) / ISNULL(预售自提$数量,0) END ) * ISNULL(预售自提$Quantity,0) , ");
            sb_Step2.AppendLine("        线上销售$生意额 = ( CASE WHEN ISNULL(线上销售$数量,0) = 0 THEN 0 ELSE ISNULL(线上销售$生意额,0) / ISNULL(线上销售$数量,0) END ) * ISNULL(线上销售$Quantity,0) , ");
            sb_Step2.AppendLine("        线上销售$实际成本金额 = ( CASE WHEN ISNULL(线上销售$数量,0) = 0 THEN 0 ELSE ISNULL(线上销售$实际成本金额,0) / ISNULL(线上销售$数量,0) END ) * ISNULL(线上销售$Quantity,0) , ");
            sb_Step2.AppendLine("        线上退货$生意额 = ( CASE WHEN ISNULL(线上退货$数量,0) = 0 THEN 0 ELSE ISNULL(线上退货$生意额,0) / ISNULL(线上退货$数量,0) END ) * ISNULL(线上退货$Quantity,0) , ");
            sb_Step2.AppendLine("        线上退货$实际成本金额 = ( CASE WHEN ISNULL(线上退货$数量,0) = 0 THEN 0 ELSE ISNULL(线上退货$实际成本金额,0) / ISNULL(线上退货$数量,0) END ) * ISNULL(线上退货$Quantity,0) , ");
            sb_Step2.AppendLine("        合计$金额 = ( CASE WHEN ISNULL(合计$数量,0) = 0 THEN 0 ELSE ISNULL(合计$金额,0) / ISNULL(合计$数量,0) END ) * ISNULL(合计$Quantity,0) , ");
            sb_Step2.AppendLine("        合计$生意额 = ( CASE WHEN ISNULL(合计$数量,0) = 0 THEN 0 ELSE ISNULL(合计$生意额,0) / ISNULL(合计$数量,0) END ) * ISNULL(合计$Quantity,0) , ");
            sb_Step2.AppendLine("        合计$实际成本额 = ( CASE WHEN ISNULL(合计$数量,0) = 0 THEN 0 ELSE ISNULL(合计$实际成本额,0) / ISNULL(合计$数量,0) END ) * ISNULL(合计$Quantity,0) , ");
            sb_Step2.AppendLine("        合计$公司成本额 = ( CASE WHEN ISNULL(合计$数量,0) = 0 THEN 0 ELSE ISNULL(合计$公司成本额,0) / ISNULL(合计$数量,0) END ) * ISNULL(合计$Quantity,0),  ");
            sb_Step2.AppendLine("        调入$结算额 = ( CASE WHEN ISNULL(调入$数量,0) = 0 THEN 0 ELSE ISNULL(调入$结算额,0) / ISNULL(调入$数量,0) END ) * ISNULL(调入$Quantity,0) , ");
            sb_Step2.AppendLine("        调出$结算额 = ( CASE WHEN ISNULL(调出$数量,0) = 0 THEN 0 ELSE ISNULL(调出$结算额,0) / ISNULL(调出$数量,0) END ) * ISNULL(调出$Quantity,0)  ");
            da.ExecuteNonQuery(sb_Step2.ToString());

            // Deletes exploded rows whose per-size quantity is zero or null in every listed
            // category, such as sizes of a goods that recorded no movement.
            sb_Step3.Length = 0;
            sb_Step3.AppendLine(" DELETE FROM [" + tbVeticalResult + "]");
            sb_Step3.AppendLine(" WHERE ISNULL(批发出货$Quantity,0) = 0 AND ISNULL(收批发退货$Quantity,0) = 0");
            sb_Step3.AppendLine("     AND ISNULL(零售$Quantity,0) = 0 AND ISNULL(预售直发$Quantity,0) = 0 AND ISNULL(预售自提$Quantity,0) = 0");
            sb_Step3.AppendLine("     AND ISNULL(线上销售$Quantity,0) = 0 AND ISNULL(线上退货$Quantity,0) = 0 AND ISNULL(合计$Quantity,0) = 0 ");
            sb.AppendLine("     AND ISNULL(调入$Quantity,0) = 0  AND ISNULL(调出$Quantity,0) = 0");
            da.ExecuteNonQuery(sb_Step3.ToString());

            // Replaces each total quantity with its per-size quantity, so later sums and the
            // tag-price products 数量 × unitprice count per size.
            sb_Step4.Length = 0;
            sb_Step4.AppendLine(" UPDATE [" + tbVeticalResult + "] SET ");
            sb_Step4.AppendLine("        批发出货$数量 = 批发出货$Quantity,");
            sb_Step4.AppendLine("        收批发退货$数量 = 收批发退货$Quantity,");
            sb_Step4.AppendLine("        零售$数量 = 零售$Quantity,");
            sb_Step4.AppendLine("        预售直发$数量 = 预售直发$Quantity,");
            sb_Step4.AppendLine("        预售自提$数量 = 预售自提$Quantity,");
            sb_Step4.AppendLine("        线上销售$数量 = 线上销售$Quantity,");
            sb_Step4.AppendLine("        线上退货$数量 = 线上退货$Quantity,");
            sb_Step4.AppendLine("        合计$数量 = 合计$Quantity,");
            sb_Step4.AppendLine("        调入$数量 = 调入$Quantity,");
            sb_Step4.AppendLine("        调出$数量 = 调出$Quantity");
            da.ExecuteNonQuery(sb_Step4.ToString());


            // When sizes are requested, #尺码# becomes A.Size labelled 尺码, and A.Size is appended to
            // the grouping so that each size stays a separate output row.
            string strGroupItem2 = strGroup;
            if (strGroupItem.Contains("#尺码#"))
            {
                strGroupItem = strGroupItem.Replace("#尺码#", "A.Size As 尺码");
                strGroupItem2 = strGroup + ",A.Size";
            }
            string tbVeticalResult2 = Generic.GetTmpTableName();
            strSizeField = "";
            if (strGroupItem.Contains("#吊牌额#"))
            {
                strSizeField = ",sum(a.批发出货$数量*g.[unitprice]) as 批发出货$吊牌额,sum(a.收批发退货$数量*g.[unitprice]) as 收批发退货$吊牌额,sum(a.零售$数量*g.[unitprice]) as 零售$吊牌额,sum(a.预售直发$数量*g.[unitprice]) as 预售直发$吊牌额,sum(a.预售自提$数量*g.[unitprice]) as 预售自提$吊牌额,sum(a.线上销售$数量*g.[unitprice]) as 线上销售$吊牌额,sum(a.线上退货$数量*g.[unitprice]) as 线上退货$吊牌额,sum(a.合计$数量*g.[unitprice]) as 合计$吊牌额";
                strGroupItem = strGroupItem.Replace("#吊牌额#,", "");
            }
            strGroupItem = strGroupItem.Replace("#调入#,", "").Replace("#调出#,", "");

            // The shop-nature totals are computed after proration, so each row carries its own
            // size's share.
            sb.Clear();
            sb.AppendFormat("ALTER TABLE {0} ADD 按店铺性质合计$自营专柜 NUMERIC(16,2)", tbVeticalResult);
            da.ExecuteNonQuery(sb.ToString());
            sb.Clear();
            sb.AppendFormat("ALTER TABLE {0} ADD 按店铺性质合计$加盟代理 NUMERIC(16,2)", tbVeticalResult);
            da.ExecuteNonQuery(sb.ToString());

            sb.Clear();
            sb.AppendLine("UPDATE A SET A.按店铺性质合计$加盟代理 = ISNULL(批发出货$结算额,0) - ISNULL(收批发退货$结算额,0)+ISNULL(调入$结算额,0) - ISNULL(调出$结算额,0)");
            sb.AppendFormat(" FROM {0} A ", tbVeticalResult);
            da.ExecuteNonQuery(sb.ToString());

            sb.Clear();
            sb.AppendLine("UPDATE A SET A.按店铺性质合计$自营专柜 = ISNULL(零售$生意额,0) + ISNULL(预售自提$生意额,0) +  ISNULL(预售直发$生意额,0) + ISNULL(线上销售$生意额,0)- ISNULL(线上退货$生意额,0)");
            sb.AppendFormat(" FROM {0} A ", tbVeticalResult);
            da.ExecuteNonQuery(sb.ToString());
            // Here the shop-nature sums follow the tag-price sums at the end of the select list,
            // whereas GetResult puts them before.
            strSizeField += ",SUM(按店铺性质合计$自营专柜) AS 按店铺性质合计$自营专柜";
            strSizeField += ",SUM(按店铺性质合计$加盟代理) AS 按店铺性质合计$加盟代理";

            sb_Step5.Length = 0;
            sb_Step5.AppendLine(" SELECT " + strGroupItem + strSizeField);
            sb_Step5.AppendLine(" INTO " + tbVeticalResult2);
            sb_Step5.AppendLine(" FROM [" + tbVeticalResult + "] A");
            sb_Step5.AppendLine("      INNER JOIN Customer ct on a.customer_id=ct.customer_id");
            sb_Step5.AppendLine("      INNER JOIN Goods g on a.goods_no=g.goods_no");
            sb_Step5.AppendLine("      INNER JOIN vGoodsColor vgc on a.goods_no=vgc.goods_no and a.colorid=vgc.colorid");
            sb_Step5.AppendLine("      LEFT  JOIN vPlan vp on vp.goods_no=a.goods_no ");
            sb_Step5.AppendLine(string.Format("where a.BillDate>='{0}' and a.BillDate<='{1}'", _DateBegin.ToString("yyyy-MM-dd"), _DateEnd.ToString("yyyy-MM-dd")));
            sb_Step5.AppendLine(strGroupItem2);
            // OrderItem is appended as it stands; GetResult, by contrast, strips ", g.UnitPrice"
            // first.
            sb_Step5.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb_Step5.ToString());

            return tbVeticalResult2;
        }
    }
}
