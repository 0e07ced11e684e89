/*
 * Builds a per-store, per-goods inventory movement report in SQL. Calculate reads filter and
 * option rows from DsCondition. pssOpenData then creates one empty result temp table, and each
 * Get* step inserts rows into it for one kind of document: opening stock, receipts, transfers out,
 * check-outs, returns, adjustments and in-transit stock. Most steps write each quantity twice:
 * into their own column group and, with the movement's sign, into 店铺期末库存$, so that summing a key's
 * rows gives closing stock. GetResult fills the #…# placeholders of the OutItem template with sums
 * over those columns, groups and filters the rows, and copies them into the DataSet from
 * Generic.BuildPageDataTable. All steps share the connection opened in InitData and the
 * StringBuilder sb, so they must run in the order pssOpenData calls them; GetSecondDetail
 * separately lists the documents behind one report cell.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Report state lives in instance fields. InitData sets them at the start of each Calculate,
    /// and pssOpenData clears fieldHead before refilling it. Layout depends on IsVertical: either
    /// one column per size (S1..Sn), or one row per size with Size and Quantity columns after
    /// Generic.AlterRowToColEx pivots the per-size columns into rows.
    /// </summary>
    public class RptCJCC12_EX
    {
        /// <summary>
        /// Shared query buffer. Each step sets Length to 0 before building and executes before the
        /// next step resets it. A helper called between building and executing would therefore wipe
        /// the pending text. CreateTempTable and GetOtherFilterString declare a local StringBuilder
        /// with the same name, so their text stays separate from this field.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// InitData replaces this with the helper built from the OutItem table. GetResult uses its
        /// OutItem template, its GroupItem clause and its OrderItem clause to build the final
        /// SELECT.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
           /// <summary>
           /// Read once when the object is constructed. Every size loop in this class runs from S1
           /// to S{intSizeCount}, and every per-size column name is built from it; with 3 sizes,
           /// the prefix 店铺调入$ yields 店铺调入$S1, 店铺调入$S2 and 店铺调入$S3.
           /// </summary>
           int intSizeCount = Commons.GetSizeCount();
        /// <summary>
        /// Column-group prefixes, each ending in '$'. Result column names are a prefix plus a
        /// suffix such as 数量, S1 or 实际成本金额, so both CreateTempTable and GetResult depend on this
        /// list being filled first.
        /// </summary>
        private List<string> fieldHead = new List<string>();
        /// <summary>
        /// When true, purchase amounts (采购额) multiply quantities by NotTaxPrice instead of
        /// UnitPrice, in both GetShopTin and GetDealereturn.
        /// </summary>
        private bool AmountNotTax = false;
        /// <summary>
        /// Chooses between per-size columns (false) and one row per size with a Size column (true).
        /// Nearly every step branches on it.
        /// </summary>
        private bool IsVertical = false;       
        /// <summary>
        /// 0 makes the period start the day after DateBegin. Any other value starts it on DateBegin
        /// itself; see the BDate calculation in InitData.
        /// </summary>
        private int Beginning=0;             
        /// <summary>
        /// When true, GetResult deletes result rows whose movement quantities are all zero before
        /// it aggregates.
        /// </summary>
        private bool ChkQua0=false;
        
        //单身内容尺码和数量
        private string sizeSumSql = string.Empty;
        /// <summary>
        /// Sale types that get their own 店铺核销(…)$ column groups. pssOpenData loads it and trims it
        /// to 预售直发 and 预售自提. GetCheck and GetResult iterate it, so it must be loaded before either
        /// runs.
        /// </summary>
        private DataTable dtSaleType = null;

        /// <summary>
        /// Condition set supplied by the caller. InitData reads the CustomerFilter, GoodsFilter,
        /// OtherFilter and OutItem tables from it. OtherFilter is queried without an existence
        /// check, so it must be present when Calculate runs.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        /// <summary>
        /// Passed to the customer and goods filter builders so that each filter is limited by this
        /// user's rights.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Name of the temp table that holds permitted customers. pssOpenData renames its ID column
        /// to Customer_ID, and every later EXISTS test relies on that name.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        /// <summary>
        /// Names of the temp tables holding cost prices at the opening day (BDate - 1) and at
        /// EDate. They are kept as fields because GetResult joins them as co and cost.
        /// </summary>
        private string CostPriceBDate;
        private string CostPriceEDate;
        /// <summary>
        /// Data access object shared by all steps. Its connection is opened manually and left open
        /// so the temp tables created along the way stay usable until pssOpenData or
        /// GetSecondDetail closes it.
        /// </summary>
        Dorvitec.DB.DataAccess da;

        /// <summary>
        /// DateBegin and DateEnd are the raw bounds from OtherFilter. BDate and EDate are the
        /// effective period: BDate depends on Beginning, and EDate always equals DateEnd.
        /// </summary>
        DateTime DateBegin;
        DateTime DateEnd;
        DateTime BDate;
        DateTime EDate;
        /// <summary>
        /// Set from the OutItem template in InitData. These flags decide which cost tables are
        /// built and joined and which column expressions GetResult emits.
        /// </summary>
        bool bHasCostAmount = false;
        bool bHasCompanyCostAmount = false;
        bool bHasSize = false;
        bool bHasCostPrice = false;
        bool bHasBarCode = false;

        /// <summary>
        /// Opens the shared connection and builds the customer and goods filter tables. It then
        /// reads the report options from OtherFilter and derives the period bounds and output
        /// flags. Calculate calls it before pssOpenData, and every later step assumes its fields
        /// are set.
        /// </summary>
        private void InitData()
        {
            da = new Dorvitec.DB.DataAccess();
            // Manual mode keeps one connection open across the many statements below. The temp
            // tables are created and read on that connection, and pssOpenData restores automatic
            // mode at the end.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            
            // If the caller sent no CustomerFilter table, null is passed and the filter is built
            // from the user's rights alone. GoodsFilter below follows the same pattern.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }


            // Each option is looked up by ID in OtherFilter. A missing row leaves the field at its
            // default (false, 0, or DateTime.MinValue for the dates), and only the first matching
            // row is used.
            DataRow[] Rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'AmountNotTax'");
            if (Rows.Length != 0)
                this.AmountNotTax = DataConvert.ToBool(Rows[0]["Data"].ToString());
            Rows = null;

            Rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (Rows.Length != 0)
                this.IsVertical = DataConvert.ToBool(Rows[0]["Data"].ToString());
            Rows = null;
            
            
            Rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'ChkQua0'");
            if (Rows.Length != 0)
                ChkQua0 = DataConvert.ToBool(Rows[0]["Data"].ToString());
            Rows = null;

            Rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'Beginning'");
            // Convert.ToInt32 throws if the Data text is not an integer, which stops the report
            // before any SQL runs.
            if (Rows.Length != 0)
                Beginning = Convert.ToInt32(Rows[0]["Data"].ToString());
            Rows = null;

            Rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (Rows.Length != 0)
                DateBegin = Convert.ToDateTime(Rows[0]["Data"].ToString());
            Rows = null;

            Rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (Rows.Length != 0)
                DateEnd = Convert.ToDateTime(Rows[0]["Data"].ToString());

            // Worked example: if DateBegin is day D and Beginning is 0, BDate becomes D+1.
            // GetStockBDate then takes opening stock as of BDate - 1 = D, and the movement queries
            // cover D+1 through EDate. With Beginning set to 1, movements start on D and opening
            // stock is taken as of D-1.
            if (Beginning == 0)
            {
                BDate = DateBegin.AddDays(1);
            }
            else
            {
                BDate = DateBegin;
            }
            EDate = DateEnd;

            // The OutItem template is the SELECT list for the final query, with #…# placeholders.
            // The flags below only check which placeholders or aliases it contains.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            string outItem = outItemHelper.OutItem;
            bHasSize = outItem.Contains("#尺码#") ? true : false;
            bHasBarCode = outItem.Contains("#条形码#") ? true : false;
            // Also true when the template already references co.CostPrice or cost.CostPrice. Those
            // aliases exist only when GetResult joins the cost tables, and it does so only when
            // this flag is set.
            bHasCostAmount = outItem.Contains("#实际成本金额#") || outItem.Contains("co.CostPrice") || outItem.Contains("cost.CostPrice") ? true : false;
            bHasCompanyCostAmount = outItem.Contains("#公司成本金额#") ? true : false;
            // Matched without # markers. When true and the template groups results, GetResult adds
            // co.CostPrice and cost.CostPrice to the grouping so they can appear ungrouped in the
            // output.
            bHasCostPrice = outItem.Contains("实际成本单价") ? true : false;

            // Per-size sum list with no prefix or alias. It is used in the pre-pivot SELECTs of
            // the vertical branches.
            sizeSumSql = SizeField.GetSizeSinglSumField(intSizeCount, "", "");
        }

        /// <summary>
        /// Public entry point. DsCondition and UserNo must be set before calling. It returns the
        /// report DataSet with an extra SizeClass table, and the shared connection is closed by the
        /// time it returns normally.
        /// </summary>
        public DataSet Calculate()
        {            
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Fills TmpTable with Goods_No, CostPrice, Quantity and CostAmount for the filtered goods
        /// on Date. Prices come from the dated snapshot table when the cost register lists that
        /// date. Otherwise it creates an empty table of the same shape, so later LEFT JOINs still
        /// compile and simply yield NULL prices.
        /// </summary>
        private void GetCostPrice(string TmpTable, DateTime Date, string GoodsTable, string GoodsIdField)
        {
            sb.Length = 0;
            // The cost register has a row per saved date. A count of 0 means no snapshot exists
            // for Date. The date is written with ToShortDateString, so it follows the current
            // culture's short date format.
            sb.AppendLine("select Count(1) from cost where SaveDate='"+Date.ToShortDateString()+"'");
            int count = Convert.ToInt32(da.ExecuteScalar(sb.ToString()));
            if (count > 0)
            {
                sb.Length = 0;
                sb.AppendLine("select t1.Goods_No,t1.CostPrice,t1.Quantity,t1.CostAmount ");
                sb.AppendLine("into " + TmpTable);
                // Snapshot tables are named Cost# plus the date in yyyyMMdd form. The inner join
                // keeps only goods present in the goods filter table.
                sb.AppendLine("from [Cost#" + Date.ToString("yyyyMMdd") + "] t1");
                sb.AppendLine("inner join " + GoodsTable + " t2 on t1.Goods_No=t2." + GoodsIdField);
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                // TOP 0 ... INTO copies column names and types without any rows. CostAmount takes
                // the type of CostPrice.
                sb.AppendLine("select Top 0 Goods_No,CostPrice,Quantity,CostPrice as CostAmount");
                sb.AppendLine("into " + TmpTable);
                sb.AppendLine("from DeliveryGoods");
                da.ExecuteNonQuery(sb.ToString());
            }
            sb.Length = 0;
            // Both branches end with an index on Goods_No because callers join this table by goods
            // number.
            sb.AppendFormat("CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)", TmpTable);
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Appends one company's cost prices for Date into a TmpTable that must already exist
        /// (GetCostData creates it). The rows are limited to goods in GoodsTable and tagged with
        /// Company_Id.
        /// </summary>
        private void GetCompanyCostPrice(string TmpTable, DateTime Date, string Company_Id, string GoodsTable, string GoodsNoField)
        {
            sb.Length = 0;
            sb.AppendLine("select * from CompanyCost where SaveDate='" + Date.ToShortDateString() + "'");
            // An empty or null Company_Id adds no company condition, so the lookup covers every
            // company's row for that date.
            if (Company_Id != "" && Company_Id != null)
                sb.AppendLine(" and Company_Id='"+Company_Id+"'");
            DataTable dt = da.ExecuteQueryDataTable(sb.ToString());
            // Rows are inserted only when exactly one CompanyCost entry matches. Zero or several
            // matching entries leave TmpTable unchanged, so those goods get NULL company cost
            // later.
            if (dt.Rows.Count == 1)
            {
                sb.Length = 0;
                sb.AppendFormat("insert into [{0}](Company_ID,Goods_No,CompanyCostPrice) \n", TmpTable);
                // SaveFile holds the name of the table with that company's saved prices.
                // Company_Id is written as a literal so each inserted row carries it.
                sb.AppendFormat("select '{0}'  as [Company_Id], a.Goods_No,a.CostPrice from [{1}] a \n", Company_Id, dt.Rows[0]["SaveFile"].ToString());
                sb.AppendFormat("inner join [{0}] b on a.Goods_No=b.[{1}] \n", GoodsTable, GoodsNoField);
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Creates the empty result table that every Get* step inserts into and returns its name.
        /// The columns come from fieldHead and IsVertical, so fieldHead must be filled first. Per
        /// head it adds optional S1..Sn int columns, a 数量 int column, and (except for 店铺在途) 实际成本金额
        /// and 公司成本金额 decimals, then a fixed set of amount columns.
        /// </summary>
        private string CreateTempTable()
        {
            string result = Generic.GetTmpTableName();

            StringBuilder sb = new StringBuilder();
            // TOP 0 over the comma-joined tables returns no rows. It serves only to borrow column
            // types through the CASTs, which fixes quantities as INT and amounts as Decimal(30,2).
            sb.AppendLine("select top 0 a.TinShop as Customer_ID,b.Goods_No,c.ColorID,c.Long");
            if (IsVertical)
            {
                // The vertical layout keeps one row per size, so the result carries Size and
                // BarCode in place of per-size columns. UpdateBarCode fills BarCode later.
                sb.AppendLine(",cast('' as varchar(10)) as Size");
                sb.AppendLine(",cast('' as varchar(50)) as BarCode");
            }
            foreach (string f in fieldHead)
            {
                if (!IsVertical)
                {
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        // Example with 2 sizes and head 店铺核销$: this adds [店铺核销$S1] and [店铺核销$S2].
                        // Brackets are needed because names such as 店铺核销(预售直发)$S1 contain
                        // parentheses.
                        sb.Append(" ,CAST(S" + i + " AS INT) [" + f + "S" + i + "]");
                    }
                }
                sb.AppendFormat(",CAST(b.Quantity AS INT) as [{0}数量] \n", f);
                //店铺在途单身无金额数据
                if (f.Contains("店铺在途"))
                    continue;

                sb.AppendFormat(",CAST(p.Amount AS Decimal(30,2)) as [{0}实际成本金额] \n", f);
                sb.AppendFormat(",CAST(p.Amount AS Decimal(30,2)) as [{0}公司成本金额] \n", f);
            }
            // Amount columns for specific heads that the inserts fill directly. The 预售直发 and 预售自提
            // columns are named here by value, which matches the filter in pssOpenData that keeps
            // only those two sale types.
            sb.AppendLine(",CAST(p.Amount AS Decimal(30,2)) as 店铺采购收货$采购额,CAST(p.Amount AS Decimal(30,2)) as 店铺采购退货$采购额");
            sb.AppendLine(",CAST(p.Amount AS Decimal(30,2)) as 店铺核销$零售额,CAST(p.Amount AS Decimal(30,2)) as 店铺核销$生意额,CAST(p.Amount AS Decimal(30,2)) as 店铺核销$结算额,CAST(p.Amount AS Decimal(30,2)) as 店铺调入$结算额,CAST(p.Amount AS Decimal(30,2)) as 店铺调出$结算额");
            sb.AppendLine(",CAST(p.Amount AS Decimal(30,2)) as [店铺核销(预售直发)$零售额],CAST(p.Amount AS Decimal(30,2)) as [店铺核销(预售直发)$生意额],CAST(p.Amount AS Decimal(30,2)) as [店铺核销(预售直发)$结算额]");
            sb.AppendLine(",CAST(p.Amount AS Decimal(30,2)) as [店铺核销(预售自提)$零售额],CAST(p.Amount AS Decimal(30,2)) as [店铺核销(预售自提)$生意额],CAST(p.Amount AS Decimal(30,2)) as [店铺核销(预售自提)$结算额]");
            sb.AppendLine(",CAST(p.Amount AS Decimal(30,2)) as 线上订单发货$零售额,CAST(p.Amount AS Decimal(30,2)) as 线上订单发货$生意额,CAST(p.Amount AS Decimal(30,2)) as 线上订单发货$结算额");
            sb.AppendLine(",CAST(p.Amount AS Decimal(30,2)) as 线上订单退货$零售额,CAST(p.Amount AS Decimal(30,2)) as 线上订单退货$生意额,CAST(p.Amount AS Decimal(30,2)) as 线上订单退货$结算额");

            sb.AppendLine("into " + result);
            sb.AppendLine("from ShopTin a,ShopTinGoods b,ShopTinDetail c,Payments p");
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            // Indexes on Customer_ID and Goods_No support the joins and the UPDATE that run
            // against this table later.
            sb.AppendFormat("CREATE INDEX [IX_Customer_ID] ON [{0}]([Customer_ID] ASC)", result);
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            sb.AppendFormat("CREATE INDEX [IX_Goods_No] ON [{0}]([Goods_No] ASC)", result);
            da.ExecuteNonQuery(sb.ToString());

            return result;
        }

        /// <summary>
        /// Builds a per-customer, per-goods retail price table for the filtered customers and
        /// goods, and returns its name. GetResult joins it as p and reads UnitPrice from it.
        /// </summary>
        private string GetRetailPrice(string CustomerTable, string GoodsTable)
        {
            string tbRetailPrice = Generic.GetTmpTableName();
            PriceHelper priceHelper = new PriceHelper(da);
            priceHelper.GetCustomerGoodsRetailPrice(
                CustomerTable, "Customer_ID",
                GoodsTable, "Goods_No",
                ref tbRetailPrice);

            // PriceHelper names the column Price. The rename in tempdb gives it the UnitPrice name
            // that GetResult's p.UnitPrice expressions expect.
            da.ExecuteNonQuery(string.Format("exec tempdb.sys.sp_rename '[{0}].Price','UnitPrice'", tbRetailPrice));

            return tbRetailPrice;
        }

        /// <summary>
        /// Builds the per-customer, per-goods settlement price table through PriceHelper and
        /// returns its name. GetResult joins it as p2 and reads p2.BalancePrice from it.
        /// </summary>
        private string GetRetailBalancePrice(string CustomerTable, string GoodsTable)
        {
            string tbRetailBalancePrice = Generic.GetTmpTableName();
            PriceHelper priceHelper = new PriceHelper(da);
            priceHelper.CalCustRetailPriceByGoods(                
                GoodsTable, "Goods_No",
                CustomerTable, "Customer_ID",
                ref tbRetailBalancePrice);

            return tbRetailBalancePrice;
        }

        /// <summary>
        /// Fills the cost tables that later steps join. When bHasCostAmount is set it builds the
        /// actual cost at the opening day (BDate - 1) and at EDate. When bHasCompanyCostAmount is
        /// set it builds company cost at the same two days for every company of the filtered
        /// customers. pssOpenData calls this only when at least one flag is set.
        /// </summary>
        private void GetCostData(string CostPriceBDate, string CostPriceEDate, 
            string CompanyCostPriceBDate, string CompanyCostPriceEDate)
        {
            if (bHasCostAmount)
            {
                // Opening stock is valued at BDate - 1, the same day GetStockBDate takes stock
                // for. Closing stock is valued at EDate.
                GetCostPrice(CostPriceBDate, BDate.AddDays(-1), tbGoodsFilter, "Goods_No");
                GetCostPrice(CostPriceEDate, EDate, tbGoodsFilter, "Goods_No");
            }

            //公司成本价
            if (bHasCompanyCostAmount)
            {
                // Both company cost tables are created empty in one batch, so they exist even when
                // no company or no snapshot is found. GetCompanyCostPrice only inserts into them.
                sb.Length = 0;
                sb.AppendLine("select top 0 t1.Company_ID,t2.Goods_No,t2.CompanyCostPrice ");
                sb.AppendLine("into " + CompanyCostPriceBDate);
                sb.AppendLine("from Company t1,DeliveryGoods t2");
                sb.AppendLine("select top 0 t1.Company_ID,t2.Goods_No,t2.CompanyCostPrice ");
                sb.AppendLine("into " + CompanyCostPriceEDate);
                sb.AppendLine("from Company t1,DeliveryGoods t2");
                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                // One row per distinct non-empty Company_ID among permitted customers. Customers
                // without a company get no company cost rows and end up with NULL company cost.
                sb.AppendLine("SELECT DISTINCT ct.Company_ID FROM Customer ct");
                sb.AppendFormat("WHERE Exists(select 1 from {0} where Customer_ID=ct.Customer_ID) \n", tbCustomerFilter);
                sb.AppendLine("and ISNULL(ct.Company_ID,'')<>''");
                DataTable dtCompany = da.ExecuteQueryDataTable(sb.ToString());
                foreach (DataRow row in dtCompany.Rows)
                {
                    // Each company is looked up twice, once for the opening day and once for the
                    // end day. Each lookup inserts only if that date has exactly one snapshot for
                    // the company.
                    GetCompanyCostPrice(CompanyCostPriceBDate, BDate.AddDays(-1), row[0].ToString(), tbGoodsFilter, "Goods_No");
                    GetCompanyCostPrice(CompanyCostPriceEDate, EDate, row[0].ToString(), tbGoodsFilter, "Goods_No");
                }

                sb.Length = 0;
                sb.AppendFormat("CREATE INDEX [K_Company_ID] ON [{0}]([Company_ID] ASC)", CompanyCostPriceBDate);
                da.ExecuteNonQuery(sb.ToString());
                sb.Length = 0;
                sb.AppendFormat("CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)", CompanyCostPriceBDate);
                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                sb.AppendFormat("CREATE INDEX [K_Company_ID] ON [{0}]([Company_ID] ASC)", CompanyCostPriceEDate);
                da.ExecuteNonQuery(sb.ToString());
                sb.Length = 0;
                sb.AppendFormat("CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)", CompanyCostPriceEDate);
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Inserts the opening stock as of BDate - 1 into the result table. The same quantities go
        /// into both 店铺期初库存$ and 店铺期末库存$, which seeds closing stock; the movement steps then add to
        /// or subtract from it. Opening cost amounts are computed here from the BDate - 1 price
        /// tables when their flags are set.
        /// </summary>
        private void GetStockBDate(string tbTempResult, string CostPriceBDate,
            string CompanyCostPriceBDate)
        {
            //1.取店铺期初库存
            string tbTemp= Generic.GetTmpTableName();
            StockHelper stockHelper =new StockHelper(da);
            // StockHelper writes per-customer, per-goods, per-color and per-long stock with size
            // columns into tbTemp. tbTemp is dropped at the end of this method.
            stockHelper.ReCalcStockByCustomer(
                tbGoodsFilter, "Goods_No",
                tbCustomerFilter,"Customer_ID",
                BDate.AddDays(-1), ref tbTemp);

            if (!IsVertical)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long");
                // The INSERT column list and the SELECT list below match by position, so per-size
                // columns for 期初 and then 期末 must appear in the same order in both.
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺期初库存$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺期末库存$"));
                sb.AppendLine(",店铺期初库存$数量,店铺期末库存$数量,店铺期初库存$实际成本金额,店铺期初库存$公司成本金额)");
                sb.AppendLine("select t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.", "店铺期初库存$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.", "店铺期末库存$"));
                // The same size-sum expression fills both 数量 columns. Example: sizes 2, 3 and 0
                // give 5 in 店铺期初库存$数量 and 5 in 店铺期末库存$数量.
                sb.AppendFormat(",{0} as 店铺期初库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "t1."));
                sb.AppendFormat(",{0} as 店铺期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "t1."));

                if (bHasCostAmount)
                {                    
                    // The cost amount sums quantity times cost price per row. A goods number
                    // missing from the left-joined price table gives NULL, and SUM ignores it.
                    sb.AppendFormat(",sum({0}*t2.CostPrice) as 店铺期初库存$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "t1."));
                }
                else
                {
                    // When the flag is off, a literal 0 keeps the SELECT aligned with the fixed
                    // INSERT column list.
                    sb.Append(",0");
                }

                if (bHasCompanyCostAmount)
                {                   
                    sb.AppendFormat(",sum({0}*t3.CompanyCostPrice) as 店铺期初库存$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "t1."));
                }
                else
                {
                    sb.Append(",0");
                }
                sb.AppendLine();
                sb.AppendFormat("from {0} t1 \n", tbTemp);
                // The inner join on Customer is needed so that company cost can be matched through
                // ct.Company_ID. Stock rows whose customer has no Customer row are dropped.
                sb.AppendLine("inner join Customer ct on ct.Customer_ID=t1.Customer_ID ");
                if (bHasCostAmount)
                {
                    sb.AppendFormat("left join {0} t2 on t2.Goods_No=t1.Goods_No \n", CostPriceBDate);
                }
                if (bHasCompanyCostAmount)
                {
                    // Company cost is matched on both goods number and the customer's company,
                    // because each company has its own saved prices.
                    sb.AppendFormat("left join {0} t3 on t3.Goods_No=t1.Goods_No and t3.Company_ID=ct.Company_ID \n", CompanyCostPriceBDate);
                }
                sb.AppendLine("group by t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                #region 竖排暂用临时表 2017/08/15
                // The pivot turns the per-size stock columns into rows carrying Size and Quantity,
                // which the vertical SELECT below reads.
                string tmpColResult = Generic.GetTmpTableName();
                Generic.AlterRowToColEx(da, tbTemp, tmpColResult);

                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine(",店铺期初库存$数量,店铺期末库存$数量,店铺期初库存$实际成本金额,店铺期初库存$公司成本金额)");
                sb.AppendLine("select t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long,t1.Size");
                // Vertical opening and closing quantities are both SUM(Quantity) for each key
                // including Size, mirroring the horizontal seeding above.
                sb.AppendLine(",SUM(t1.Quantity) as 店铺期初库存$数量");
                sb.AppendLine(",SUM(t1.Quantity) as 店铺期末库存$数量");
                if (bHasCostAmount)
                {
                    sb.AppendLine(",sum(t1.Quantity*t2.CostPrice) as 店铺期初库存$实际成本金额");
                }
                else
                {
                    sb.Append(",0");
                }

                if (bHasCompanyCostAmount)
                {
                    sb.AppendLine(",sum(t1.Quantity*t3.CompanyCostPrice) as 店铺期初库存$公司成本金额");
                }
                else
                {
                    sb.Append(",0");
                }
                
                sb.AppendLine();
                sb.AppendFormat("from {0} t1 \n", tmpColResult);
                sb.AppendLine("inner join Customer ct on ct.Customer_ID=t1.Customer_ID ");
                if (bHasCostAmount)
                {
                    sb.AppendFormat("left join {0} t2 on t2.Goods_No=t1.Goods_No \n", CostPriceBDate);
                }
                if (bHasCompanyCostAmount)
                {
                    sb.AppendFormat("left join {0} t3 on t3.Goods_No=t1.Goods_No and t3.Company_ID=ct.Company_ID \n", CompanyCostPriceBDate);
                }
                sb.AppendLine("group by t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long,t1.Size");
                da.ExecuteNonQuery(sb.ToString());
                // The pivoted copy is dropped once its rows are in the result table. tbTemp is
                // dropped after the branch in both layouts.
                da.ExecuteNonQuery("DROP TABLE " + tmpColResult);
                #endregion
            }

            da.ExecuteNonQuery("DROP TABLE " + tbTemp);
        }

        /// <summary>
        /// Inserts posted incoming documents dated BDate..EDate for permitted customers and goods.
        /// Type 1, 2 and 3 go to 收仓库出货$, 店铺调入$ and 店铺采购收货$ respectively, and every quantity is
        /// added to 店铺期末库存$ as well. It also records cost amounts per type, the purchase amount for
        /// type 3 and the settlement amount for type 2.
        /// </summary>
        private void GetShopTin(string tbTempResult)
        {
            //类型: 1收仓库出货 2店铺调入 3店铺采购收货
            if (IsVertical)
            {
                #region 竖排暂用临时表 2017/08/15
                string tmpOrgResult = Generic.GetTmpTableName();
                sb.Length = 0;
                // Prices are selected and grouped before pivoting, so lines that differ in price
                // stay separate and quantity times price can still be computed after the pivot.
                sb.AppendLine("select a.TinShop Customer_ID,a.Type,b.Goods_No,b.CostPrice,b.CompanyCostPrice,b.BalancePrice,b.NotTaxPrice,b.UnitPrice,c.ColorID,c.Long," + sizeSumSql);
                sb.AppendLine("INTO " + tmpOrgResult);
                sb.AppendLine("from ShopTin  a  ");
                sb.AppendLine("inner join ShopTinGoods  b  on a.ShopTinID=b.ShopTinID ");
                sb.AppendLine("inner join ShopTinDetail  c  on b.ShopTinGoodsID=c.ShopTinGoodsID ");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists(select 1 from {0} where Customer_ID=a.TinShop) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where Goods_No=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Tin_Date between '{0}' and '{1}' \n", BDate.ToShortDateString(), EDate.ToShortDateString());
                sb.AppendLine("group by a.TinShop,a.Type,b.Goods_No,b.CostPrice,b.CompanyCostPrice,b.BalancePrice,b.NotTaxPrice,b.UnitPrice,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());

                string tmpColResult = Generic.GetTmpTableName();
                Generic.AlterRowToColEx(da, tmpOrgResult, tmpColResult);
                // Only the pre-pivot table is dropped here. The pivoted table is read by the
                // INSERT below.
                da.ExecuteNonQuery("p_DropTable " + tmpOrgResult);
                #endregion

                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine(",收仓库出货$数量,店铺调入$数量,店铺采购收货$数量,店铺期末库存$数量");
                sb.AppendLine(",店铺采购收货$采购额");
                sb.AppendLine(",收仓库出货$实际成本金额,店铺调入$实际成本金额,店铺采购收货$实际成本金额");
                sb.AppendLine(",收仓库出货$公司成本金额,店铺调入$公司成本金额,店铺采购收货$公司成本金额,店铺调入$结算额)");
                sb.AppendLine("select Customer_ID,Goods_No,ColorID,Long,Size");
                // Grouping also by Type makes each output row belong to one type. The CASE then
                // routes that row's SUM into one type's column and 0 into the others. Example: a
                // type 2 row summing 4 gives 0, 4, 0, and adds 4 to 店铺期末库存$数量.
                sb.AppendLine(",case when Type=1 then SUM(Quantity) else 0 end as 收仓库出货$数量");
                sb.AppendLine(",case when Type=2 then SUM(Quantity) else 0 end as 店铺调入$数量");
                sb.AppendLine(",case when Type=3 then SUM(Quantity) else 0 end as 店铺采购收货$数量");
                sb.AppendLine(",SUM(Quantity) as 店铺期末库存$数量");
                // The INSERT matches by position, so this value lands in 店铺采购收货$采购额, the fifth
                // extra column. The alias does not decide its target.
                sb.AppendFormat(",case when Type=3 then sum(Quantity*{0}) else 0 end as 店铺采购收货$结算额 \n", AmountNotTax ? "NotTaxPrice" : "UnitPrice");
                sb.AppendFormat(",case when Type=1 then sum(Quantity*{0}) else 0 end as 收仓库出货$实际成本金额 \n", "CostPrice");
                sb.AppendFormat(",case when Type=2 then sum(Quantity*{0}) else 0 end as 店铺调入$实际成本金额 \n", "CostPrice");
                sb.AppendFormat(",case when Type=3 then sum(Quantity*{0}) else 0 end as 店铺采购收货$实际成本金额 \n", "CostPrice");
                sb.AppendFormat(",case when Type=1 then sum(Quantity*{0}) else 0 end as 收仓库出货$公司成本金额 \n", "CompanyCostPrice");
                sb.AppendFormat(",case when Type=2 then sum(Quantity*{0}) else 0 end as 店铺调入$公司成本金额 \n", "CompanyCostPrice");
                sb.AppendFormat(",case when Type=3 then sum(Quantity*{0}) else 0 end as 店铺采购收货$公司成本金额 \n", "CompanyCostPrice");
                sb.AppendFormat(",case when Type=2 then sum(Quantity*{0}) else 0 end as 店铺调入$结算额 \n", "BalancePrice");
                sb.AppendFormat("FROM {0} ", tmpColResult);
                sb.AppendLine(" GROUP BY Customer_ID,Goods_No,ColorID,Long,Size,Type");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "收仓库出货$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺调入$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺采购收货$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺期末库存$"));
                sb.AppendLine(",收仓库出货$数量,店铺调入$数量,店铺采购收货$数量,店铺期末库存$数量");
                sb.AppendLine(",店铺采购收货$采购额");
                sb.AppendLine(",收仓库出货$实际成本金额,店铺调入$实际成本金额,店铺采购收货$实际成本金额");
                sb.AppendLine(",收仓库出货$公司成本金额,店铺调入$公司成本金额,店铺采购收货$公司成本金额,店铺调入$结算额)");
                // a.TinShop is the receiving store and becomes Customer_ID in the result.
                sb.AppendLine("select a.TinShop,b.Goods_No,c.ColorID,c.Long");
                // The helper emits one CASE per size. Sizes of other types become 0 instead of
                // NULL, so GetResult's sums and the ChkQua0 zero checks see numbers.
                sb.AppendLine("," + GetSizeSinglSumFieldWithCase("a.Type=1", "0", "c.", "收仓库出货$"));
                sb.AppendLine("," + GetSizeSinglSumFieldWithCase("a.Type=2", "0", "c.", "店铺调入$"));
                sb.AppendLine("," + GetSizeSinglSumFieldWithCase("a.Type=3", "0", "c.", "店铺采购收货$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "店铺期末库存$"));
                sb.AppendFormat(",case when a.Type=1 then {0} else 0 end as 收仓库出货$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",case when a.Type=2 then {0} else 0 end as 店铺调入$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",case when a.Type=3 then {0} else 0 end as 店铺采购收货$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} as 店铺期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                // Example: a type 3 line with sizes summing 10 at UnitPrice 20 adds 200 to
                // 店铺采购收货$采购额. With AmountNotTax on, NotTaxPrice is used instead.
                sb.AppendFormat(",case when a.Type=3 then sum({0}*{1}) else 0 end as 店铺采购收货$采购额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), AmountNotTax ? "b.NotTaxPrice" : "b.UnitPrice");

                sb.AppendFormat(",case when a.Type=1 then sum({0}*{1}) else 0 end as 收仓库出货$实际成本金额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), "b.CostPrice");
                sb.AppendFormat(",case when a.Type=2 then sum({0}*{1}) else 0 end as 店铺调入$实际成本金额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), "b.CostPrice");
                sb.AppendFormat(",case when a.Type=3 then sum({0}*{1}) else 0 end as 店铺采购收货$实际成本金额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), "b.CostPrice");

                sb.AppendFormat(",case when a.Type=1 then sum({0}*{1}) else 0 end as 收仓库出货$公司成本金额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), "b.CompanyCostPrice");
                sb.AppendFormat(",case when a.Type=2 then sum({0}*{1}) else 0 end as 店铺调入$公司成本金额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), "b.CompanyCostPrice");
                sb.AppendFormat(",case when a.Type=3 then sum({0}*{1}) else 0 end as 店铺采购收货$公司成本金额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), "b.CompanyCostPrice");

                sb.AppendFormat(",case when a.Type=2 then sum({0}*{1}) else 0 end as 店铺调入$结算额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), "b.BalancePrice");
                // NOLOCK lets the read run without waiting on locks, at the cost of possibly
                // seeing uncommitted rows.
                sb.AppendLine("from ShopTin  a with (nolock)   ");
                sb.AppendLine("inner join ShopTinGoods b on a.ShopTinID=b.ShopTinID ");
                sb.AppendLine("inner join ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID ");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists(select 1 from {0} where Customer_ID=a.TinShop) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where Goods_No=b.Goods_No) \n", tbGoodsFilter);
                // BETWEEN includes both ends, so documents dated BDate and EDate are counted. The
                // dates are written in the culture's short date format.
                sb.AppendFormat("and a.Tin_Date between '{0}' and '{1}' \n", BDate.ToShortDateString(), EDate.ToShortDateString());
                // a.Type is grouped even though it is not selected, because the CASE expressions
                // above test it outside an aggregate.
                sb.AppendLine("group by a.TinShop,a.Type,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Inserts posted transfer-out documents dated BDate..EDate into 店铺调出$. The same quantities
        /// are subtracted from 店铺期末库存$. Cost and settlement amounts come from the line prices.
        /// </summary>
        private void GetShopTout(string tbTempResult)
        {
            if (IsVertical)
            {
                #region 竖排暂用临时表 2017/08/15
                string tmpOrgResult = Generic.GetTmpTableName();
                sb.Length = 0;
                // a.ToutShop, the sending store, is the customer whose stock decreases.
                sb.AppendLine("select a.ToutShop Customer_ID,b.Goods_No,b.CostPrice,b.CompanyCostPrice,b.BalancePrice,c.ColorID,c.Long," + sizeSumSql);
                sb.AppendLine("INTO " + tmpOrgResult);
                sb.AppendLine("from ShopTout a");
                sb.AppendLine("inner join ShopToutGoods  b on a.ShopToutID=b.ShopToutID ");
                sb.AppendLine("inner join ShopToutDetail  c on b.ShopToutGoodsID=c.ShopToutGoodsID ");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists(select 1 from {0} where Customer_ID=a.ToutShop) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where Goods_No=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Tout_Date between '{0}' and '{1}' \n", BDate.ToShortDateString(), EDate.ToShortDateString());
                sb.AppendLine("group by a.ToutShop,b.Goods_No,b.CostPrice,b.CompanyCostPrice,b.BalancePrice,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());

                string tmpColResult = Generic.GetTmpTableName();
                Generic.AlterRowToColEx(da, tmpOrgResult, tmpColResult);
                da.ExecuteNonQuery("p_DropTable " + tmpOrgResult);
                #endregion

                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine(",店铺调出$数量,店铺期末库存$数量");
                sb.AppendLine(",店铺调出$实际成本金额,店铺调出$公司成本金额,店铺调出$结算额)");
                sb.AppendLine("select Customer_ID,Goods_No,ColorID,Long,Size");
                // The first value fills 店铺调出$数量 and its negation fills 店铺期末库存$数量. Example: 3 units
                // out give 3 and -3.
                sb.AppendLine("     ,SUM(Quantity),-SUM(Quantity)");
                sb.AppendLine("     ,SUM(Quantity*CostPrice) ,SUM(Quantity*CompanyCostPrice),SUM(Quantity*BalancePrice)");
                sb.AppendFormat("FROM {0} ", tmpColResult);
                sb.AppendLine(" GROUP BY Customer_ID,Goods_No,ColorID,Long,Size");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺调出$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺期末库存$"));
                sb.AppendLine(",店铺调出$数量,店铺期末库存$数量");
                sb.AppendLine(",店铺调出$实际成本金额,店铺调出$公司成本金额,店铺调出$结算额)");
                sb.AppendLine("select a.ToutShop,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "店铺调出$"));
                // The "-c." prefix negates each size inside the sums, so closing-stock sizes drop
                // by the transferred amounts.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "店铺期末库存$"));
                sb.AppendFormat(",{0} as 店铺调出$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} as 店铺期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
                sb.AppendFormat(",sum({0}*{1}) as 店铺调出$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."), "b.CostPrice");
                sb.AppendFormat(",sum({0}*{1}) as 店铺调出$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."), "b.CompanyCostPrice");
                sb.AppendFormat(",sum({0}*{1}) as 店铺调出$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."), "b.BalancePrice");
                sb.AppendLine("from ShopTout  a with (nolock)   ");
                sb.AppendLine("inner join ShopToutGoods  b on a.ShopToutID=b.ShopToutID ");
                sb.AppendLine("inner join ShopToutDetail  c on b.ShopToutGoodsID=c.ShopToutGoodsID ");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists(select 1 from {0} where Customer_ID=a.ToutShop) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where Goods_No=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Tout_Date between '{0}' and '{1}' \n", BDate.ToShortDateString(), EDate.ToShortDateString());
                sb.AppendLine("group by a.ToutShop,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Inserts posted check-out lines dated BDate..EDate, split into four groups. Store
        /// check-outs and online shipments and returns also reduce 店铺期末库存$. Lines of each kept sale
        /// type fill their own 店铺核销(…)$ group without touching 店铺期末库存$. Retail, business and
        /// settlement amounts come from UnitPrice, DiscountPrice and BalancePrice.
        /// </summary>
        private void GetCheck(string tbTempResult)
        {

            //01 通过临时表优化速度,汇总DeliveryD时速度较快,参考RptKC02	
            //02 此处临时表设置时,已按要求过滤相关条件	
            string tbTmpCheck = Generic.GetTmpTableName();
            sb.Length = 0;
            // The staging table keeps the order link, sale type, status and prices per line. Every
            // split below then reads this one filtered set.
            sb.AppendLine("select a.Customer_ID,a.RetailOrderID,b.SaleTypeID,b.Status,b.Goods_No,b.CostPrice,b.CompanyCostPrice,b.UnitPrice,b.DiscountPrice,b.BalancePrice,c.ColorID,c.Long," + sizeSumSql);
            sb.AppendLine("INTO " + tbTmpCheck);
            sb.AppendLine("from [vn_Check]  a with (nolock)   ");
            sb.AppendLine("inner join vn_CheckGoods  b on a.CheckID=b.CheckID ");
            sb.AppendLine("inner join vn_CheckDetail  c on b.CheckGoodsID=c.CheckGoodsID ");
            sb.AppendLine("where a.Posted=1 ");
            sb.AppendFormat("   and Exists(select 1 from {0} where Customer_ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("   and Exists(select 1 from {0} where Goods_No=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("   and a.CheckDate between '{0}' and '{1}' \n", BDate.ToShortDateString(), EDate.ToShortDateString());
            sb.AppendLine("group by a.Customer_ID,a.RetailOrderID,b.SaleTypeID,b.Status,b.Goods_No,b.CostPrice,b.CompanyCostPrice,b.UnitPrice,b.DiscountPrice,b.BalancePrice,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());

            // In the vertical layout the staging table is pivoted once and then dropped, and all
            // four inserts read the pivoted rows.
            if (IsVertical)
            {
                #region 竖排暂用临时表 2017/08/15
                string tmpColResult = Generic.GetTmpTableName();
                Generic.AlterRowToColEx(da, tbTmpCheck, tmpColResult);
                da.ExecuteNonQuery("p_DropTable " + tbTmpCheck);
                #endregion

                //1.店铺核销
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine(",店铺核销$数量,店铺期末库存$数量");
                sb.AppendLine(",店铺核销$零售额,店铺核销$生意额,店铺核销$结算额");
                sb.AppendLine(",店铺核销$实际成本金额,店铺核销$公司成本金额)");
                sb.AppendLine("select Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine("     ,SUM(Quantity),-SUM(Quantity)");
                sb.AppendLine("     ,SUM(Quantity*UnitPrice),SUM(Quantity*DiscountPrice),SUM(Quantity*BalancePrice)");
                sb.AppendLine("     ,SUM(Quantity*CostPrice),SUM(Quantity*CompanyCostPrice)");
                sb.AppendFormat("FROM {0} a ", tmpColResult);
                // A line counts as a store check-out if it has no retail order and its sale type
                // (NULL as 0) is not 1 or 2. It also counts if its status is 退货 and its retail
                // order has sale type 1 or 2.
                sb.AppendLine("WHERE ( ( (RetailOrderID IS NULL OR RetailOrderID = '') AND ISNULL(SaleTypeID,0) NOT IN (1,2) )");
                sb.AppendLine(@"     OR (Status = '退货'
                                    AND EXISTS(SELECT 1 FROM KS2_RetailOrder 
                                        WHERE RetailOrderID=a.RetailOrderID AND ISNULL(SaleTypeID,0) IN (1,2)
                                       ) )
                        )");
                sb.AppendLine(" GROUP BY Customer_ID,Goods_No,ColorID,Long,Size");
                da.ExecuteNonQuery(sb.ToString());


                //------------------------增加线上订单 --Begin 2016-09-06
                //2.线上订单发货
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine(",线上订单发货$数量,店铺期末库存$数量");
                sb.AppendLine(",线上订单发货$零售额,线上订单发货$生意额,线上订单发货$结算额");
                sb.AppendLine(",线上订单发货$实际成本金额,线上订单发货$公司成本金额)");
                sb.AppendLine("select Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine("     ,SUM(Quantity),-SUM(Quantity)");
                sb.AppendLine("     ,SUM(Quantity*UnitPrice),SUM(Quantity*DiscountPrice),SUM(Quantity*BalancePrice)");
                sb.AppendLine("     ,SUM(Quantity*CostPrice),SUM(Quantity*CompanyCostPrice)");
                sb.AppendFormat("FROM {0} a ", tmpColResult);
                // Online shipments: lines with a retail order, status other than 退货, whose retail
                // order's sale type (NULL as 0) is not 1 or 2. The next block takes the same lines
                // with status 退货.
                sb.AppendLine(@"WHERE ISNULL(RetailOrderID,'')<>'' AND Status<>'退货' ");
                sb.AppendLine(" AND EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE RetailOrderID=a.RetailOrderID AND ISNULL(SaleTypeID,0) NOT IN (1,2))");
                sb.AppendLine(" GROUP BY Customer_ID,Goods_No,ColorID,Long,Size");
                da.ExecuteNonQuery(sb.ToString());

                //3.线上订单退货
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine(",线上订单退货$数量,店铺期末库存$数量");
                sb.AppendLine(",线上订单退货$零售额,线上订单退货$生意额,线上订单退货$结算额");
                sb.AppendLine(",线上订单退货$实际成本金额,线上订单退货$公司成本金额)");
                sb.AppendLine("select Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine("     ,SUM(Quantity),-SUM(Quantity)");
                sb.AppendLine("     ,SUM(Quantity*UnitPrice),SUM(Quantity*DiscountPrice),SUM(Quantity*BalancePrice)");
                sb.AppendLine("     ,SUM(Quantity*CostPrice),SUM(Quantity*CompanyCostPrice)");
                sb.AppendFormat("FROM {0} a ", tmpColResult);
                sb.AppendLine(@"WHERE ISNULL(RetailOrderID,'')<>'' AND Status='退货'");
                sb.AppendLine("     AND EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE RetailOrderID=a.RetailOrderID AND ISNULL(SaleTypeID,0) NOT IN (1,2))");
                sb.AppendLine(" GROUP BY Customer_ID,Goods_No,ColorID,Long,Size");
                da.ExecuteNonQuery(sb.ToString());
                //------------------------增加线上订单 --End 2016-09-06


                //4.销售类型的核销
                foreach (DataRow row in dtSaleType.Rows)
                {

                    // SaleType names the column group, as in [店铺核销(预售直发)$数量]. ID selects the lines
                    // whose SaleTypeID matches.
                    string SaleType = Torvoza.Core.ConvertService.ConvertToString(row["SaleType"]);
                    int ID = Torvoza.Core.ConvertService.ConvertToInt(row["ID"]);

                    sb.Length = 0;
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,Size");
                    sb.AppendFormat(@",[店铺核销({0})$数量],[店铺核销({0})$零售额],[店铺核销({0})$生意额],[店铺核销({0})$结算额]
                                        ,[店铺核销({0})$实际成本金额],[店铺核销({0})$公司成本金额])"
                                        , SaleType);
                    sb.AppendLine("select Customer_ID,Goods_No,ColorID,Long,Size");
                    // Only one quantity is selected here, and the INSERT list has no 店铺期末库存$
                    // column, so these lines leave closing stock unchanged.
                    sb.AppendLine("     ,SUM(Quantity)");
                    sb.AppendLine("     ,SUM(Quantity*UnitPrice),SUM(Quantity*DiscountPrice),SUM(Quantity*BalancePrice)");
                    sb.AppendLine("     ,SUM(Quantity*CostPrice),SUM(Quantity*CompanyCostPrice)");
                    sb.AppendFormat("FROM {0} a ", tmpColResult);
                    // ISNULL maps a missing SaleTypeID to 0, so only lines whose stored ID equals
                    // this sale type's ID match.
                    sb.AppendFormat("WHERE ISNULL(SaleTypeID,0)={0} ", ID);
                    sb.AppendLine(" GROUP BY Customer_ID,Goods_No,ColorID,Long,Size");
                    da.ExecuteNonQuery(sb.ToString());

                }
            }
            else
            {
                //1.店铺核销
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long");
                // The per-size INSERT list for 店铺核销$ is followed by the 店铺期末库存$ sizes, and the
                // SELECT lists them in the same order. The "-a." prefix makes the closing-stock
                // sizes negative.
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺核销$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺期末库存$"));
                sb.AppendLine(",店铺核销$数量,店铺期末库存$数量");
                sb.AppendLine(",店铺核销$零售额,店铺核销$生意额,店铺核销$结算额");
                sb.AppendLine(",店铺核销$实际成本金额,店铺核销$公司成本金额)");
                sb.AppendLine("select a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", "店铺核销$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-a.", "店铺期末库存$"));
                sb.AppendFormat(",{0} as 店铺核销$数量 \n", SizeField.GetSizeSumField(intSizeCount, "a."));
                sb.AppendFormat(",{0} as 店铺期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "-a."));
                // ISNULL turns a missing price into 0, so a line without a price adds nothing to
                // the amount instead of nulling the sum.
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$零售额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.UnitPrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$生意额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.DiscountPrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.BalancePrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.CostPrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.CompanyCostPrice,0)");
                sb.AppendFormat("FROM {0} a ", tbTmpCheck);
                sb.AppendLine("WHERE ( ( (a.RetailOrderID IS NULL OR a.RetailOrderID = '') AND ISNULL(a.SaleTypeID,0) NOT IN (1,2) )");
                sb.AppendLine(@"     OR ( a.Status = '退货'
                                    AND EXISTS(SELECT 1 FROM KS2_RetailOrder 
                                        WHERE RetailOrderID=a.RetailOrderID AND ISNULL(SaleTypeID,0) IN (1,2)
                                       ) )
                        )");
                sb.AppendLine(" GROUP BY a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
                da.ExecuteNonQuery(sb.ToString());

                //------------------------增加线上订单 --Begin 2016-09-06
                //2.线上订单发货 
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "线上订单发货$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺期末库存$"));
                sb.AppendLine(",线上订单发货$数量,店铺期末库存$数量");
                sb.AppendLine(",线上订单发货$零售额,线上订单发货$生意额,线上订单发货$结算额");
                sb.AppendLine(",线上订单发货$实际成本金额,线上订单发货$公司成本金额)");
                sb.AppendLine("select a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
                // The INSERT matches by position, so these sums fill the 线上订单发货$ columns named in
                // the INSERT list despite carrying 店铺核销$ aliases. The same holds for the
                // online-return block below.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", "店铺核销$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-a.", "店铺期末库存$"));
                sb.AppendFormat(",{0} as 店铺核销$数量 \n", SizeField.GetSizeSumField(intSizeCount, "a."));
                sb.AppendFormat(",{0} as 店铺期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "-a."));
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$零售额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.UnitPrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$生意额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.DiscountPrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.BalancePrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.CostPrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.CompanyCostPrice,0)");
                sb.AppendFormat("FROM {0} a ", tbTmpCheck);
                sb.AppendLine(@"WHERE ISNULL(a.RetailOrderID,'')<>'' AND a.Status<>'退货'");
                sb.AppendLine("     AND EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE RetailOrderID=a.RetailOrderID AND ISNULL(SaleTypeID,0) NOT IN (1,2))");
                sb.AppendLine(" GROUP BY a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
                da.ExecuteNonQuery(sb.ToString());

                //3.线上订单退货
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "线上订单退货$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺期末库存$"));
                sb.AppendLine(",线上订单退货$数量,店铺期末库存$数量");
                sb.AppendLine(",线上订单退货$零售额,线上订单退货$生意额,线上订单退货$结算额");
                sb.AppendLine(",线上订单退货$实际成本金额,线上订单退货$公司成本金额)");
                sb.AppendLine("select a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", "店铺核销$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-a.", "店铺期末库存$"));
                sb.AppendFormat(",{0} as 店铺核销$数量 \n", SizeField.GetSizeSumField(intSizeCount, "a."));
                sb.AppendFormat(",{0} as 店铺期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "-a."));
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$零售额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.UnitPrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$生意额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.DiscountPrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.BalancePrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.CostPrice,0)");
                sb.AppendFormat(",sum({0}*{1}) as 店铺核销$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.CompanyCostPrice,0)");
                sb.AppendFormat("FROM {0} a ", tbTmpCheck);
                sb.AppendLine(@"WHERE ISNULL(a.RetailOrderID,'')<>'' AND a.Status='退货'");
                sb.AppendLine("     AND EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE RetailOrderID=a.RetailOrderID AND ISNULL(SaleTypeID,0) NOT IN (1,2))");
                sb.AppendLine(" GROUP BY a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
                da.ExecuteNonQuery(sb.ToString());
                //------------------------增加线上订单 --End 2016-09-06



                //4.销售类型的核销
                foreach (DataRow row in dtSaleType.Rows)
                {
                    string SaleType = Torvoza.Core.ConvertService.ConvertToString(row["SaleType"]);
                    int ID = Torvoza.Core.ConvertService.ConvertToInt(row["ID"]);

                    sb.Length = 0;
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long");
                    // The prefix opens a bracket and the suffix closes it, so each size column
                    // becomes [店铺核销(预售直发)$S1] and the parentheses are accepted in the name.
                    sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, string.Format("[店铺核销({0})$", SaleType), "]"));
                    sb.AppendFormat(@",[店铺核销({0})$数量],[店铺核销({0})$零售额],[店铺核销({0})$生意额],[店铺核销({0})$结算额]
                                        ,[店铺核销({0})$实际成本金额],[店铺核销({0})$公司成本金额])"
                                        , SaleType);
                    sb.AppendLine("select a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
                    sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", "店铺核销$"));
                    sb.AppendFormat(",{0} as 店铺核销$数量 \n", SizeField.GetSizeSumField(intSizeCount, "a."));
                    sb.AppendFormat(",sum({0}*{1}) as 店铺核销$零售额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.UnitPrice,0)");
                    sb.AppendFormat(",sum({0}*{1}) as 店铺核销$生意额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.DiscountPrice,0)");
                    sb.AppendFormat(",sum({0}*{1}) as 店铺核销$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.BalancePrice,0)");
                    sb.AppendFormat(",sum({0}*{1}) as 店铺核销$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.CostPrice,0)");
                    sb.AppendFormat(",sum({0}*{1}) as 店铺核销$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "a."), "ISNULL(a.CompanyCostPrice,0)");
                    sb.AppendFormat("FROM {0} a ", tbTmpCheck);
                    // The filter is placed after FROM and before GROUP BY, so each pass inserts
                    // only the lines of one sale type.
                    sb.AppendFormat(" WHERE ISNULL(a.SaleTypeID,0)={0} ", ID);
                    sb.AppendLine(" GROUP BY a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
                    da.ExecuteNonQuery(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Inserts posted return documents dated BDate..EDate. Type 1 goes to 店铺退货$ and type 2 to
        /// 店铺采购退货$, and both are subtracted from 店铺期末库存$. Cost amounts are computed per type, plus
        /// a purchase amount for type 2 that follows AmountNotTax.
        /// </summary>
        private void GetDealereturn(string tbTempResult)
        {
            //类型: 1店铺退货2店铺采购退货
            if (IsVertical)
            {
                #region 竖排暂用临时表 2017/08/15
                string tmpOrgResult = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine("select a.Customer_ID,a.Type,b.Goods_No,b.NotTaxPrice,b.CostPrice,b.CompanyCostPrice,b.UnitPrice,c.ColorID,c.Long," + sizeSumSql);
                sb.AppendLine("INTO " + tmpOrgResult);
                sb.AppendLine("from Dealereturn a  ");
                sb.AppendLine("inner join DealereturnGoods  b  on a.DealereturnID=b.DealereturnID ");
                sb.AppendLine("inner join DealereturnDetail  c  on b.DealereturnGoodsID=c.DealereturnGoodsID ");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists(select 1 from {0} where Customer_ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where Goods_No=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Return_Date between '{0}' and '{1}' \n", BDate.ToShortDateString(), EDate.ToShortDateString());
                sb.AppendLine("group by a.Customer_ID,a.Type,b.Goods_No,b.NotTaxPrice,b.CostPrice,b.CompanyCostPrice,b.UnitPrice,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());

                string tmpColResult = Generic.GetTmpTableName();
                Generic.AlterRowToColEx(da, tmpOrgResult, tmpColResult);
                da.ExecuteNonQuery("p_DropTable " + tmpOrgResult);
                #endregion

                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine(",店铺退货$数量,店铺采购退货$数量,店铺期末库存$数量");
                sb.AppendLine(",店铺采购退货$采购额");
                sb.AppendLine(",店铺退货$实际成本金额,店铺采购退货$实际成本金额");
                sb.AppendLine(",店铺退货$公司成本金额,店铺采购退货$公司成本金额)");
                sb.AppendLine("select Customer_ID,Goods_No,ColorID,Long,Size");
                // As in GetShopTin, grouping by Type lets each row's SUM go to exactly one type
                // column. The next line subtracts the full sum from closing stock.
                sb.AppendLine("     ,case when Type=1 then SUM(Quantity) else 0 end");
                sb.AppendLine("     ,case when Type=2 then SUM(Quantity) else 0 end");
                sb.AppendLine("     ,-SUM(Quantity)");

                // This value fills 店铺采购退货$采购额 by position. With AmountNotTax it uses NotTaxPrice,
                // otherwise UnitPrice.
                sb.AppendFormat(",case when Type=2 then sum(Quantity*{0}) else 0 end", AmountNotTax ? "NotTaxPrice" : "UnitPrice");

                sb.AppendFormat(",case when Type=1 then sum(Quantity*{0}) else 0 end", "CostPrice");
                sb.AppendFormat(",case when Type=2 then sum(Quantity*{0}) else 0 end", "CostPrice");

                sb.AppendFormat(",case when Type=1 then sum(Quantity*{0}) else 0 end ", "CompanyCostPrice");
                sb.AppendFormat(",case when Type=2 then sum(Quantity*{0}) else 0 end ", "CompanyCostPrice");

                sb.AppendFormat("FROM {0} ", tmpColResult);
                sb.AppendLine(" GROUP BY Customer_ID,Goods_No,ColorID,Long,Size,Type");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺退货$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺采购退货$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺期末库存$"));
                sb.AppendLine(",店铺退货$数量,店铺采购退货$数量,店铺期末库存$数量");
                sb.AppendLine(",店铺采购退货$采购额");
                sb.AppendLine(",店铺退货$实际成本金额,店铺采购退货$实际成本金额");
                sb.AppendLine(",店铺退货$公司成本金额,店铺采购退货$公司成本金额)");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                // The helper builds CASE-per-size columns for each type. Other types get 0,
                // matching the 数量 CASE columns below.
                sb.AppendLine("," + GetSizeSinglSumFieldWithCase(
                    "a.Type=1", "0", "c.", "店铺退货$"));
                sb.AppendLine("," + GetSizeSinglSumFieldWithCase(
                    "a.Type=2", "0", "c.", "店铺采购退货$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "店铺期末库存$"));
                sb.AppendFormat(",case when a.Type=1 then {0} else 0 end as 店铺退货$数量 \n"
                    , SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",case when a.Type=2 then {0} else 0 end as 店铺采购退货$数量 \n"
                    , SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} as 店铺期末库存$数量 \n"
                    , SizeField.GetSizeSumField(intSizeCount, "-c."));
                // Positionally this lands in 店铺采购退货$采购额, the column listed after the quantities in
                // the INSERT.
                sb.AppendFormat(",case when a.Type=2 then sum({0}*{1}) else 0 end as 店铺采购退货$结算额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), AmountNotTax ? "b.NotTaxPrice" : "b.UnitPrice");

                sb.AppendFormat(",case when a.Type=1 then sum({0}*{1}) else 0 end as 店铺退货$实际成本金额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), "b.CostPrice");
                sb.AppendFormat(",case when a.Type=2 then sum({0}*{1}) else 0 end as 店铺采购退货$实际成本金额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), "b.CostPrice");
                sb.AppendFormat(",case when a.Type=1 then sum({0}*{1}) else 0 end as 店铺退货$公司成本金额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), "b.CompanyCostPrice");
                sb.AppendFormat(",case when a.Type=2 then sum({0}*{1}) else 0 end as 店铺采购退货$公司成本金额 \n"
                    , SizeField.GetSizeAddField(intSizeCount, "c."), "b.CompanyCostPrice");
                sb.AppendLine("from Dealereturn  a with (nolock)   ");
                sb.AppendLine("inner join DealereturnGoods  b  on a.DealereturnID=b.DealereturnID ");
                sb.AppendLine("inner join DealereturnDetail  c  on b.DealereturnGoodsID=c.DealereturnGoodsID ");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists(select 1 from {0} where Customer_ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where Goods_No=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Return_Date between '{0}' and '{1}' \n", BDate.ToShortDateString(), EDate.ToShortDateString());
                sb.AppendLine("group by a.Customer_ID,a.Type,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Inserts posted adjustment documents of Type 2 dated BDate..EDate into 店铺损益$. The same
        /// quantities are subtracted from 店铺期末库存$, with cost and company cost amounts from the line
        /// prices.
        /// </summary>
        private void GetBalanceBy2(string tbTempResult)
        {
            if (IsVertical)
            {
                #region 竖排暂用临时表 2017/08/15
                string tmpOrgResult = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine("select a.Customer_ID,b.Goods_No,b.CostPrice,b.CompanyCostPrice,c.ColorID,c.Long," + sizeSumSql);
                sb.AppendLine("INTO " + tmpOrgResult);
                sb.AppendLine("from [Balance] a");
                sb.AppendLine("inner join BalanceGoods  b on a.BalanceID=b.BalanceID ");
                sb.AppendLine("inner join BalanceDetail  c on b.BalanceGoodsID=c.BalanceGoodsID ");
                // Only Type 2 adjustments count, which matches the Balance2 detail query in
                // GetSecondDetail.
                sb.AppendLine("where a.Posted=1 and a.Type=2");
                sb.AppendFormat("and Exists(select 1 from {0} where Customer_ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where Goods_No=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Balance_Date between '{0}' and '{1}' \n", BDate.ToShortDateString(), EDate.ToShortDateString());
                sb.AppendLine("group by a.Customer_ID,b.Goods_No,b.CostPrice,b.CompanyCostPrice,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());

                string tmpColResult = Generic.GetTmpTableName();
                Generic.AlterRowToColEx(da, tmpOrgResult, tmpColResult);
                da.ExecuteNonQuery("p_DropTable " + tmpOrgResult);
                #endregion

                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine(",店铺损益$数量,店铺期末库存$数量");
                sb.AppendLine(",店铺损益$实际成本金额,店铺损益$公司成本金额)");
                sb.AppendLine("select Customer_ID,Goods_No,ColorID,Long,Size");
                // Closing stock takes -SUM(Quantity). Example: an adjustment line stored as 2
                // lowers 店铺期末库存$数量 by 2, and one stored as -2 raises it by 2.
                sb.AppendLine("     ,SUM(Quantity),-SUM(Quantity)");
                sb.AppendLine("     ,SUM(Quantity*CostPrice) ,SUM(Quantity*CompanyCostPrice)");
                sb.AppendFormat("FROM {0} ", tmpColResult);
                sb.AppendLine(" GROUP BY Customer_ID,Goods_No,ColorID,Long,Size");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺损益$"));
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺期末库存$"));
                sb.AppendLine(",店铺损益$数量,店铺期末库存$数量");
                sb.AppendLine(",店铺损益$实际成本金额,店铺损益$公司成本金额)");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "店铺损益$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "店铺期末库存$"));
                sb.AppendFormat(",{0} as 店铺损益$数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendFormat(",{0} as 店铺期末库存$数量 \n", SizeField.GetSizeSumField(intSizeCount, "-c."));

                sb.AppendFormat(",sum({0}*{1}) as 店铺损益$实际成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."), "b.CostPrice");
                sb.AppendFormat(",sum({0}*{1}) as 店铺损益$公司成本金额 \n", SizeField.GetSizeAddField(intSizeCount, "c."), "b.CompanyCostPrice");
                sb.AppendLine("from [Balance]  a with (nolock)   ");
                sb.AppendLine("inner join BalanceGoods  b on a.BalanceID=b.BalanceID ");
                sb.AppendLine("inner join BalanceDetail  c on b.BalanceGoodsID=c.BalanceGoodsID ");
                sb.AppendLine("where a.Posted=1 and a.Type=2");
                sb.AppendFormat("and Exists(select 1 from {0} where Customer_ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where Goods_No=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Balance_Date between '{0}' and '{1}' \n", BDate.ToShortDateString(), EDate.ToShortDateString());
                sb.AppendLine("group by a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Values closing stock at the EDate prices. Each result row gets 店铺期末库存$实际成本金额 and/or
        /// 店铺期末库存$公司成本金额 set to its own closing quantity times the EDate price. It must run after
        /// every insert, or rows added later stay unvalued.
        /// </summary>
        private void UpdateEDateCostAmount(string tbTempResult,
            string CostPriceEDate, string CompanyCostPriceEDate)
        {
            StringBuilder sbSet = new StringBuilder();

            sbSet.Length = 0;
            if (bHasCostAmount)
            {
                // Row-level products add up correctly in GetResult. Example: rows with closing
                // quantities 5 and -2 at price 12 give 60 and -24, which sum to 36, the same as 3
                // × 12.
                sbSet.Append("店铺期末库存$实际成本金额=店铺期末库存$数量*cost.CostPrice,");
            }
            if (bHasCompanyCostAmount)
            {
                sbSet.Append("店铺期末库存$公司成本金额=店铺期末库存$数量*ccost.CompanyCostPrice,");
            }

            

            if (sbSet.Length > 0)
            {
                // Each SET item ends with a comma, so the last one is trimmed before the list is
                // used in the UPDATE.
                if (sbSet[sbSet.Length - 1] == ',')
                {
                    sbSet.Length = sbSet.Length - 1;
                }
                sb.Length = 0;
                sb.AppendFormat("update {0} set ", tbTempResult);
                sb.AppendLine(sbSet.ToString());
                sb.AppendFormat("from {0} a \n", tbTempResult);
                // Rows whose customer has no Customer row are not updated. Rows whose goods are
                // missing from a left-joined price table get NULL amounts.
                sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
                if(bHasCostAmount)
                    sb.AppendFormat("left join {0} cost on cost.Goods_No=a.Goods_No \n", CostPriceEDate);

                if(bHasCompanyCostAmount)
                    sb.AppendFormat("left join {0} ccost on ccost.Goods_No=a.Goods_No and ccost.Company_ID=ct.Company_ID \n", CompanyCostPriceEDate);
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Builds and runs the final SELECT INTO and returns the DataSet built from the new table.
        /// It first applies the ChkQua0 delete, then expands each #…# placeholder of the OutItem
        /// template into per-head sums, adds the joins the template needs, groups by GroupItem, and
        /// keeps only groups with at least one non-zero quantity.
        /// </summary>
        private DataSet GetResult(string tbTempResult, string tbRetailPrice, string tbRetailBalancePrice)
        {
            string outItem = outItemHelper.OutItem;
            string tmpSize = "";
            string tmpPieces = "";
            string tmpTagAmount = "";
            string tmpDiscount = "";
            string tmpBalance = "";
            string tmpPlanCost = "";
            string tmpVaryCost = "";
            string tmpBaseCost = "";
            string tmpCompanyCost = "";
            string tmpCostAmount = "";
            string tmpCompanyCostAmount = "";

            // The delete works on the individual inserted rows before any grouping. A row is
            // removed only if every listed quantity (or, horizontally, every size) is zero or
            // NULL.
            if(ChkQua0)
            {
                // Matched without # markers. A template mentioning 尺码 anywhere selects the
                // size-aware checks.
                if(outItemHelper.OutItem.Contains("尺码"))
                {
                    if (IsVertical)
                    {
                        // In the vertical layout the delete runs only when the template also
                        // mentions 数量. Without 数量, no rows are deleted.
                        if (outItemHelper.OutItem.Contains("数量"))
                        {
                            sb.Length = 0;
                            sb.AppendLine("DELETE FROM " + tbTempResult);
                            sb.AppendLine(string.Format("WHERE ISNULL(店铺期初库存$数量,0)=0 AND ISNULL(店铺采购收货$数量,0)=0"));
                            sb.AppendLine(String.Format("AND ISNULL(收仓库出货$数量,0)=0 AND ISNULL(店铺调入$数量,0)=0"));
                            sb.AppendLine(String.Format("AND ISNULL(店铺调出$数量,0)=0 AND ISNULL(店铺核销$数量,0)=0"));
                            sb.AppendLine(String.Format("AND ISNULL(线上订单发货$数量,0)=0 AND ISNULL(线上订单退货$数量,0)=0"));
                            // One condition is added per kept sale type, so their quantity columns
                            // must be zero as well before a row is deleted.
                            foreach (DataRow row in dtSaleType.Rows)
                            {
                                sb.AppendLine(string.Format(" AND ISNULL([店铺核销({0})$数量],0)=0 ", row["SaleType"]));
                            }
                            sb.AppendLine(String.Format("AND ISNULL(店铺采购退货$数量,0)=0 AND ISNULL(店铺退货$数量,0)=0"));
                            sb.AppendLine(String.Format("AND ISNULL(店铺损益$数量,0)=0 AND ISNULL(店铺期末库存$数量,0)=0"));
                            sb.AppendLine(String.Format("AND ISNULL(店铺在途$数量,0)=0"));
                            da.ExecuteNonQuery(sb.ToString());
                        }
                    }
                    else
                    {
                        // WHERE 1=1 lets every size's group of conditions start with AND. Example
                        // with 2 sizes: the S1 checks and then the S2 checks for every head are
                        // all ANDed together.
                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM " + tbTempResult);
                        sb.AppendLine("WHERE 1=1");
                        for (int i = 1; i <= intSizeCount; i++)
                        {
                            sb.AppendLine(string.Format("AND ISNULL(店铺期初库存$S{0},0)=0 AND ISNULL(店铺采购收货$S{0},0)=0", i));
                            sb.AppendLine(String.Format("AND ISNULL(收仓库出货$S{0},0)=0 AND ISNULL(店铺调入$S{0},0)=0", i));
                            sb.AppendLine(String.Format("AND ISNULL(店铺调出$S{0},0)=0 AND ISNULL(店铺核销$S{0},0)=0", i));
                            sb.AppendLine(String.Format("AND ISNULL(线上订单发货$S{0},0)=0 AND ISNULL(线上订单退货$S{0},0)=0 ", i));
                            foreach (DataRow row in dtSaleType.Rows)
                            {
                                sb.AppendLine(string.Format(" AND ISNULL([店铺核销({0})$S{1}],0)=0 ", row["SaleType"], i));
                            }
                            sb.AppendLine(String.Format("AND ISNULL(店铺采购退货$S{0},0)=0 AND ISNULL(店铺退货$S{0},0)=0", i));
                            sb.AppendLine(String.Format("AND ISNULL(店铺损益$S{0},0)=0 AND ISNULL(店铺期末库存$S{0},0)=0", i));
                            sb.AppendLine(string.Format("AND ISNULL(店铺在途$数量,0)=0"));
                        }
                        da.ExecuteNonQuery(sb.ToString());
                    }
                }
                else
                {
                    // Without 尺码 in the template, the check uses the 数量 columns and runs only when
                    // the template mentions 数量.
                    if(outItemHelper.OutItem.Contains("数量"))
                    {
                        sb.Length = 0;
                        sb.AppendLine("DELETE FROM " + tbTempResult);
                        sb.AppendLine(string.Format("WHERE ISNULL(店铺期初库存$数量,0)=0 AND ISNULL(店铺采购收货$数量,0)=0"));
                        sb.AppendLine(String.Format("AND ISNULL(收仓库出货$数量,0)=0 AND ISNULL(店铺调入$数量,0)=0"));
                        sb.AppendLine(String.Format("AND ISNULL(店铺调出$数量,0)=0 AND ISNULL(店铺核销$数量,0)=0"));
                        sb.AppendLine(String.Format("AND ISNULL(线上订单发货$数量,0)=0 AND ISNULL(线上订单退货$数量,0)=0"));
                        foreach (DataRow row in dtSaleType.Rows)
                        {
                            sb.AppendLine(string.Format(" AND ISNULL([店铺核销({0})$数量],0)=0 ", row["SaleType"]));
                        }
                        sb.AppendLine(String.Format("AND ISNULL(店铺采购退货$数量,0)=0 AND ISNULL(店铺退货$数量,0)=0"));
                        sb.AppendLine(String.Format("AND ISNULL(店铺损益$数量,0)=0 AND ISNULL(店铺期末库存$数量,0)=0"));
                        sb.AppendLine(String.Format("AND ISNULL(店铺在途$数量,0)=0"));
                        da.ExecuteNonQuery(sb.ToString());
                    }
                }
            }
            // Each head contributes one expression per placeholder the template uses. The strings
            // start with a comma that is stripped when substituted, so the heads' order in
            // fieldHead becomes the output column order.
            foreach (string name in fieldHead)
            {
                //尺码
                if (bHasSize && !IsVertical)
                {
                    // 店铺在途$ is skipped for sizes, 数量, 实际成本金额 and 公司成本金额, because the #在途数量#
                    // placeholder handles in-transit stock separately.
                    if (name != "店铺在途$")
                    {
                        tmpSize += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.["+ name , name  ,"]");
                    }
                }

                //数量
                if (outItem.Contains("#数量#"))
                {
                    if (name != "店铺在途$")
                    {
                        tmpPieces += string.Format(",sum(t1.[{0}数量]) as [{0}数量] \n", name);
                    }
                }

                //吊牌额
                if (outItem.Contains("#吊牌额#"))
                {
                    // Tag amounts price every head's quantity at g.UnitPrice from Goods, which is
                    // joined in every case.
                    tmpTagAmount += string.Format(",sum(t1.[{0}数量]*g.UnitPrice) as [{0}吊牌额] \n", name);
                }

                //零售额
                if (outItem.Contains("#零售额#"))
                {
                    //使用临时表中的零售额
                    if (name == "店铺核销$")
                    {
                        // These heads already carry retail amounts computed from each line's own
                        // price, so the stored sums are used instead of re-pricing by p.UnitPrice.
                        tmpDiscount += ",sum(t1.店铺核销$零售额) as 店铺核销$零售额 ";
                    }
                    else if (name == "线上订单发货$")
                    {
                        //线上订单发货
                        tmpDiscount += ",sum(t1.线上订单发货$零售额) as 线上订单发货$零售额 ";
                    }
                    else if (name == "线上订单退货$")
                    {
                        //线上订单退货
                        tmpDiscount += ",sum(t1.线上订单退货$零售额) as 线上订单退货$零售额 ";
                    }
                    else
                    {
                        // Other heads are priced at the customer's retail price from the p table.
                        // This requires the p join, which is added when the template contains 零售额.
                        tmpDiscount += string.Format(",sum(t1.[{0}数量]*p.UnitPrice) as [{0}零售额] \n", name);
                    }
                }

                //结算额
                if (outItem.Contains("#结算额#"))
                {   
                    // Heads whose inserts stored settlement amounts reuse those sums. Every other
                    // head is priced at p2.BalancePrice.
                    if (name == "店铺核销$")
                    {
                        //使用临时表中的结算额
                        tmpBalance += ",sum(t1.店铺核销$结算额) as 店铺核销$结算额 ";
                    }
                    else if (name == "线上订单发货$")
                    {
                        //线上订单发货
                        tmpBalance += ",sum(t1.线上订单发货$结算额) as 线上订单发货$结算额 ";
                    }
                    else if (name == "线上订单退货$")
                    {
                        //线上订单退货
                        tmpBalance += ",sum(t1.线上订单退货$结算额) as 线上订单退货$结算额 ";
                    }
                    else if (name == "店铺调入$")
                    {
                        tmpBalance += ",sum(t1.店铺调入$结算额) as 店铺调入$结算额 ";
                    }
                    else if (name == "店铺调出$")
                    {  
                        tmpBalance += ",sum(t1.店铺调出$结算额) as 店铺调出$结算额 ";
                    }
                    else
                        tmpBalance += string.Format(",sum(t1.[{0}数量]*p2.BalancePrice) as [{0}结算额] \n", name);

                    //采购额
                    if (name == "店铺采购收货$" || name == "店铺采购退货$")
                    {
                        tmpBalance += string.Format(",sum(t1.[{0}采购额]) as [{0}采购额] \n", name);
                    }
                }

                //计划成本金额
                if (outItem.Contains("#计划成本金额#"))
                {
                    // Planned, material and machining cost amounts price quantities from vPlan,
                    // which is left-joined as vp. Company planned cost uses CompanyCostPlan,
                    // matched on the customer's company.
                    tmpPlanCost += string.Format(",sum(t1.[{0}数量]*vp.CostPrice) as [{0}计划成本金额] \n", name);
                }

                //物料成本金额
                if (outItem.Contains("#物料成本金额#"))
                {
                    tmpVaryCost += string.Format(",sum(t1.[{0}数量]*vp.MaterialPrice) as [{0}物料成本金额] \n", name);
                }

                //加工成本金额
                if (outItem.Contains("#加工成本金额#"))
                {
                    tmpBaseCost += string.Format(",sum(t1.[{0}数量]*vp.MachiningPrice) as [{0}加工成本金额] \n", name);
                }

                //公司计划成本金额
                if (outItem.Contains("#公司计划成本金额#"))
                {
                    tmpCompanyCost += string.Format(",sum(t1.[{0}数量] * cpyp.CostPrice) as [{0}公司计划成本金额] \n", name);
                }

                //实际成本金额
                if (bHasCostAmount)
                {
                    if (name != "店铺在途$")
                    {
                        tmpCostAmount += string.Format(",sum(t1.[{0}实际成本金额]) as [{0}实际成本金额] \n", name);
                    }
                }

                //公司成本金额
                if (bHasCompanyCostAmount)
                {
                    if (name != "店铺在途$")
                    {
                        tmpCompanyCostAmount += string.Format(",sum(t1.[{0}公司成本金额]) as [{0}公司成本金额] \n", name);
                    }
                }
            }
            // Vertical output shows the single Size from vGoodsSize. Horizontal output replaces
            // #尺码# with the per-size sums built above.
            if (bHasSize)
            {
                if (IsVertical)
                {
                    outItem = outItem.Replace("#尺码#", "vgz.Size as 尺码");
                }
                else
                {
                    // Substring(1) removes the leading comma of the first expression, because the
                    // template supplies its own separators around the placeholder.
                    outItem = outItem.Replace("#尺码#", tmpSize.Substring(1));
                }
            }
            // Placeholders whose expression list is empty stay in the template as written.
            if (tmpPieces.Length > 0) outItem = outItem.Replace("#数量#", tmpPieces.Substring(1));
            if (tmpTagAmount.Length > 0) outItem = outItem.Replace("#吊牌额#", tmpTagAmount.Substring(1));
            if (tmpDiscount.Length > 0) outItem = outItem.Replace("#零售额#", tmpDiscount.Substring(1));
            if (tmpBalance.Length > 0) outItem = outItem.Replace("#结算额#", tmpBalance.Substring(1));
            if (tmpPlanCost.Length > 0) outItem = outItem.Replace("#计划成本金额#", tmpPlanCost.Substring(1));
            if (tmpVaryCost.Length > 0) outItem = outItem.Replace("#物料成本金额#", tmpVaryCost.Substring(1));
            if (tmpBaseCost.Length > 0) outItem = outItem.Replace("#加工成本金额#", tmpBaseCost.Substring(1));
            if (tmpCompanyCost.Length > 0) outItem = outItem.Replace("#公司计划成本金额#", tmpCompanyCost.Substring(1));
            if (tmpCostAmount.Length > 0) outItem = outItem.Replace("#实际成本金额#", tmpCostAmount.Substring(1));
            if (tmpCompanyCostAmount.Length > 0) outItem = outItem.Replace("#公司成本金额#", tmpCompanyCostAmount.Substring(1));

            StringBuilder sbWay = new StringBuilder();
            sbWay.Clear();
            // In-transit output sums 店铺在途$S1..Sn when horizontal with sizes requested, followed by
            // the 店铺在途$数量 total.
            if (outItem.Contains("#在途数量#"))
            {
                if (!IsVertical && bHasSize)
                {
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        // Example with 2 sizes: "SUM(店铺在途$S1) AS 店铺在途$S1, SUM(店铺在途$S2) AS
                        // 店铺在途$S2", then a comma and the quantity sum.
                        sbWay.AppendFormat("{0} SUM(店铺在途$S{1}) AS 店铺在途$S{1}", i == 1 ? "" : ",", i.ToString());
                    }
                    sbWay.Append(",");
                }
                sbWay.Append("SUM(店铺在途$数量) AS 店铺在途$数量");
                outItem = outItem.Replace("#在途数量#", sbWay.ToString());
            }


            string newTable = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select " + outItem);
            // Every output group carries the smallest Size_Class of its goods under a fixed name,
            // next to the SizeClass table that pssOpenData attaches.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__"); 
            sb.AppendLine(" into " + newTable);
            sb.AppendFormat(" from {0} t1 \n", tbTempResult);
            // Inner joins to Goods, Customer and vGoodsColor drop result rows whose goods,
            // customer or goods-color pair is missing from those tables.
            sb.AppendLine(" inner join Goods g on g.Goods_No=t1.Goods_No");
            sb.AppendLine(" inner join Customer ct on ct.Customer_ID=t1.Customer_ID");
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=t1.Goods_No");
            sb.AppendLine(" left join CompanyCostPlan cpyp on cpyp.Goods_No=t1.Goods_No AND cpyp.Company_ID = ct.Company_ID");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            // co and cost expose opening-day and end-day cost prices. Template items naming
            // co.CostPrice or cost.CostPrice depend on this join.
            if (bHasCostAmount)
            {
                sb.AppendLine(string.Format(" left join {0} co on g.Goods_No=co.Goods_No", CostPriceBDate));
                sb.AppendLine(string.Format(" left join {0} cost on g.Goods_No=cost.Goods_No", CostPriceEDate));
            }
            // The price tables are joined only when the template mentions a retail or settlement
            // price or amount. pssOpenData builds them under the same condition, so their names
            // are empty otherwise.
            if (outItem.Contains("零售价") || outItem.Contains("零售额") || outItem.Contains("结算价") || outItem.Contains("结算额"))
            {
                sb.AppendFormat(" left join {0} p on p.Customer_ID=t1.Customer_ID and p.Goods_No=t1.Goods_No \n", tbRetailPrice);
                sb.AppendFormat(" left join {0} p2 on p2.Customer_ID=t1.Customer_ID and p2.Goods_No=t1.Goods_No \n", tbRetailBalancePrice);
            }
            if (IsVertical)
            {
                sb.AppendLine(" inner join vGoodsSize vgz on vgz.Goods_No=t1.Goods_No and vgz.Size=t1.Size");
                // GroupItem is appended as written, so it is expected to start with its own GROUP
                // BY. Size and DisplayIndex are added so each size stays a separate row.
                if (outItemHelper.GroupItem.Length > 0)
                {
                    sb.AppendLine(outItemHelper.GroupItem + ",vgz.Size, vgz.DisplayIndex");
                    if (bHasCostPrice)
                    {
                        sb.AppendLine(",co.CostPrice,cost.CostPrice");
                    }
                }
                else
                {
                    sb.AppendLine(" group by vgz.Size, vgz.DisplayIndex");
                }
                // The HAVING keeps groups with at least one non-zero head quantity. The first term
                // gets no " or " because 店铺期初库存$ is the first entry of fieldHead, so that list
                // must keep it first.
                string whereItem = "(";
                foreach (string field in fieldHead)
                {
                    if(field != "店铺期初库存$")
                        whereItem += " or ";
                    whereItem = whereItem + " isnull(sum(t1.[" + field + "数量]),0)<>0 ";
                }
                whereItem += " )";
                sb.AppendLine("having  " + whereItem);
            }
            else
            {
                sb.AppendLine(outItemHelper.GroupItem);
                if (bHasCostPrice)
                    sb.AppendLine(",co.CostPrice,cost.CostPrice");
                string whereItem = "(";
                foreach (string field in fieldHead)
                {
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        // Horizontal example with heads [店铺期初库存$, 店铺采购收货$] and 2 sizes: "(
                        // isnull(sum(t1.[店铺期初库存$S1]),0)<>0  or  isnull(sum(t1.[店铺期初库存$S2]),0)<>0
                        // or ...". Only the very first term has no " or ".
                        if(i != 1 || field != "店铺期初库存$")
                            whereItem += " or ";
                        whereItem = whereItem + " isnull(sum(t1.["+field+"S" + i+ "]),0)<>0 ";
                    }
                }
                whereItem += " )";
                sb.AppendLine("having  " + whereItem);
            }

            // A group with zero quantities but a non-zero 店铺核销$生意额 is kept when the template names
            // that column.
            bool bHasShopCheckDiscountAmount = outItemHelper.OutItem.Contains("店铺核销$生意额");
            if (bHasShopCheckDiscountAmount) sb.AppendLine(" OR ISNULL(sum(t1.店铺核销$生意额), 0) <> 0 ");

            // OrderItem is appended as written. When it is empty, the vertical branch starts an
            // ORDER BY itself; otherwise DisplayIndex is appended after OrderItem's existing keys.
            string orderByItem = outItemHelper.OrderItem;
            if (IsVertical)
            {
                if (orderByItem.Length > 0)
                {
                    orderByItem += ", vgz.DisplayIndex";
                }
                else
                {
                    orderByItem += " ORDER BY  vgz.DisplayIndex";
                }
            }
            sb.AppendLine(orderByItem);
            da.ExecuteNonQuery(sb.ToString());
            // The final rows sit in newTable, and Generic.BuildPageDataTable builds the returned
            // DataSet from it.
            DataSet ds = Generic.BuildPageDataTable(da, newTable);
            return ds;
        }

        /// <summary>
        /// Runs the whole report in a fixed order. It loads sale types, renames the filter ID
        /// columns, lays out fieldHead and creates the result table, then builds the price and cost
        /// tables it needs. It then inserts opening stock and every movement, values closing stock,
        /// fills barcodes, and runs GetResult. Finally it attaches the size-class table and closes
        /// the connection.
        /// </summary>
        private DataSet pssOpenData()
        {
            dtSaleType = da.ExecuteQueryDataTable("SELECT ID,SaleType,IsAdjustStock FROM DictSaleType WHERE IsAdjustStock=0");
            // Rows are removed from the end so the indices still to be visited do not shift. Only
            // 预售直发 and 预售自提 survive, matching the fixed columns in CreateTempTable.
            for (int i = dtSaleType.Rows.Count - 1; i >= 0; i--)
            {
                if (!dtSaleType.Rows[i]["SaleType"].ToString().Equals("预售直发")
                    && !dtSaleType.Rows[i]["SaleType"].ToString().Equals("预售自提"))
                {
                    dtSaleType.Rows.RemoveAt(i);
                }
            }

            //1.准备
            string outItem = outItemHelper.OutItem;

            //避免与本身的表字段冲突
            da.ExecuteNonQuery(String.Format("exec tempdb..sp_rename '{0}.ID','Customer_ID','COLUMN'", tbCustomerFilter));
            // Both filter tables arrive with an ID column. Every later query refers to Customer_ID
            // and Goods_No, so these renames must run before any step that uses the filters.
            da.ExecuteNonQuery(String.Format("exec tempdb..sp_rename '{0}.ID','Goods_No','COLUMN'", tbGoodsFilter));

            //2.取得实际成本价和公司成本价
            CostPriceBDate = Generic.GetTmpTableName();
            // The four table names are reserved even when cost is not requested. GetStockBDate and
            // GetResult reference the cost tables only when their flags are set.
            CostPriceEDate = Generic.GetTmpTableName();
            string CompanyCostPriceBDate = Generic.GetTmpTableName();
            string CompanyCostPriceEDate = Generic.GetTmpTableName();

            #region "列头顺序很重要，不可随意修改"
            fieldHead.Clear();
            fieldHead.Add("店铺期初库存$");
            fieldHead.Add("店铺采购收货$");
            fieldHead.Add("收仓库出货$");
            fieldHead.Add("店铺调入$");
            fieldHead.Add("店铺调出$");
            fieldHead.Add("店铺核销$");
            //------增加线上订单 --Begin 2016-09-06
            fieldHead.Add("线上订单发货$");
            fieldHead.Add("线上订单退货$");
            //------增加线上订单 --End 2016-09-06
            fieldHead.Add("店铺采购退货$");
            fieldHead.Add("店铺退货$");
            fieldHead.Add("店铺损益$");
            fieldHead.Add("店铺期末库存$");

            // Sale-type heads follow 店铺期末库存$, and 店铺在途$ is always last. The output column order
            // follows this list.
            foreach (DataRow row in dtSaleType.Rows)
            {
                fieldHead.Add(string.Format("店铺核销({0})$", row["SaleType"]));
            }
            fieldHead.Add("店铺在途$");
            #endregion

            // The result table is created after fieldHead is complete, because its columns come
            // from the list.
            string tbTempResult = CreateTempTable();

            string tbRetailPrice = string.Empty;
            string tbRetailBalancePrice = string.Empty;
            // The retail and settlement price tables are built under the same text test that
            // GetResult uses to decide whether to join them.
            if (outItemHelper.OutItem.Contains("零售价") || outItemHelper.OutItem.Contains("零售额")
                || outItemHelper.OutItem.Contains("结算价") || outItemHelper.OutItem.Contains("结算额"))
            {
                tbRetailPrice = GetRetailPrice(tbCustomerFilter, tbGoodsFilter);
                tbRetailBalancePrice = GetRetailBalancePrice(tbCustomerFilter, tbGoodsFilter);
            }            
            
            if (bHasCostAmount || bHasCompanyCostAmount)
            { 
                GetCostData(CostPriceBDate, CostPriceEDate, CompanyCostPriceBDate, CompanyCostPriceEDate);
            }
          
            //期初库存
            GetStockBDate(tbTempResult, CostPriceBDate, CompanyCostPriceBDate);

            //收入
            GetShopTin(tbTempResult);

            //支出    
            GetShopTout(tbTempResult);

            //退货
            GetDealereturn(tbTempResult);

            //核销出库单            
            GetCheck(tbTempResult);         
      
            //损益
            GetBalanceBy2(tbTempResult);

            //在途
            GetStockByWay(tbTempResult);

            // Valuing closing stock must follow all inserts so every row that carries a closing
            // quantity receives an amount.
            if (bHasCostAmount || bHasCompanyCostAmount)
            {
                UpdateEDateCostAmount(tbTempResult, CostPriceEDate, CompanyCostPriceEDate);
            }            
            //更新条形码
            UpdateBarCode(tbTempResult);

            DataSet ds = GetResult(tbTempResult, tbRetailPrice, tbRetailBalancePrice);

            // The size-class table for the filtered goods is read before the connection is closed.
            // Generic.GetSizeTable also runs on this connection.
            DataTable dtSizeClass= Generic.GetSizeTable(da, tbGoodsFilter, "Goods_No");
            da.Close();
            da.ManualConnection = false;
            // An ADO.NET DataTable can belong to only one DataSet, so it is detached from any
            // current one before being added to the result.
            if (dtSizeClass.DataSet != null)
                dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            ds.Tables.Add(dtSizeClass);
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// Inserts in-transit stock as of DateEnd into 店铺在途$. This is the one movement step that
        /// does not touch 店铺期末库存$.
        /// </summary>
        private void GetStockByWay(string tbTempResult)
        {
            StringBuilder sb1 = new StringBuilder();

            //在途库存
            string tbWaytemp = Generic.GetTmpTableName();
            StockHelper stockHelper = new StockHelper(da);
            // StockHelper writes per-customer, per-goods, per-color and per-long in-transit
            // quantities with size columns into tbWaytemp.
            stockHelper.ReCalcStockByCustomerForWay(
                tbGoodsFilter, "Goods_No",
                tbCustomerFilter, "Customer_ID",
                DateEnd, 
                ref tbWaytemp);
            if (IsVertical)
            {
                #region 竖排暂用临时表 2017/08/15
                string tmpColResult = Generic.GetTmpTableName();
                Generic.AlterRowToColEx(da, tbWaytemp, tmpColResult);
                da.ExecuteNonQuery("p_DropTable " + tbWaytemp);
                #endregion

                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine(",店铺在途$数量)");
                sb.AppendLine("SELECT Customer_ID,Goods_No,ColorID,Long,Size");
                sb.AppendLine("     ,SUM(Quantity) ");
                sb.AppendFormat("FROM {0} ", tmpColResult);
                sb.AppendLine(" GROUP BY Customer_ID,Goods_No,ColorID,Long,Size");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb1.Clear();
                // The helper's table has no total column, so Quantity is added and filled from the
                // sizes before the insert reads it.
                sb1.AppendLine("ALTER TABLE " + tbWaytemp + " ADD Quantity INT ");
                da.ExecuteNonQuery(sb1.ToString());
                // Example with 3 sizes: the expression is
                // "0+ISNULL(S1,0)+ISNULL(S2,0)+ISNULL(S3,0)", so NULL sizes count as 0.
                string strColSum = "0";
                for (int i = 1; i <= intSizeCount; i++)
                {
                    strColSum += string.Format("+ISNULL(S{0},0)", i.ToString());
                }

                sb1.Clear();
                sb1.AppendFormat("UPDATE A SET A.Quantity = ({0})",strColSum);
                sb1.AppendFormat("FROM {0} A ",tbWaytemp);
                da.ExecuteNonQuery(sb1.ToString());
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺在途$"));
                sb.AppendLine(",店铺在途$数量)");
                sb.AppendLine("SELECT a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
                // Raw size columns are copied in order into the 店铺在途$ size columns, with no
                // grouping at this point.
                sb.AppendLine("      ," + SizeField.GetSizeField(intSizeCount, "", ""));
                sb.AppendLine("      ,Quantity");
                sb.AppendLine("FROM " + tbWaytemp + " a ");
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Fills BarCode for vertical rows by matching goods, color, long and size in the BarCode
        /// table. Rows with no match keep their existing value, and horizontal results have no
        /// BarCode column.
        /// </summary>
        private void UpdateBarCode(string tbTempResult)
        {
            if(IsVertical)
            {
                sb.Clear();
                sb.AppendLine("UPDATE A SET A.BarCode = B.BarCode ");
                sb.AppendLine("FROM " + tbTempResult + " A ");
                sb.AppendLine("INNER JOIN BarCode B ON A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long AND A.Size = B.Size ");
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        #region "库存预计算"

        /// <summary>
        /// Builds tbBillData from stock-take documents of Type 2 for permitted customers and goods.
        /// It adds the customer's company and per-size sums, and narrows the rows by the
        /// parameterized OtherFilter conditions.
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // The filter text refers to @-parameters, and lstPs collects them. Both are sent
            // together through the CommandStruct below.
            string filterSql = GetOtherFilterString(ref lstPs);
            sb.Length = 0;
            sb.AppendLine("select a.PdStockID,a.Manual_ID,a.[PdStock_Date],a.Customer_ID,ct.Company_ID,a.PdTimes ");
            sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator ,a.Postuser ,CAST(a.Remark AS VarChar(200)) AS Remark");
            sb.AppendLine(",b.Location,b.Grade,b.Goods_no,c.[ColorID],c.[Long]");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("into " + tbBillData);
            sb.AppendLine("FROM Pdstock a ");
            sb.AppendLine("INNER JOIN PdstockGoods b ON a.PdstockID=b.PdstockID");
            sb.AppendLine("INNER JOIN PdstockDetail c on b.PdstockGoodsID=c.PdstockGoodsID");
            sb.AppendLine("INNER JOIN Customer ct ON ct.Customer_ID = a.Customer_ID");
            sb.AppendLine("where a.Type=2");
            sb.AppendFormat("and Exists (select 1 from {0} where Customer_ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where Goods_No=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine(filterSql);
            sb.AppendLine("group by a.PdStockID,a.Manual_ID,a.[PdStock_Date],a.Customer_ID,ct.Company_ID,a.PdTimes ");
            sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator ,a.Postuser ,CAST(a.Remark AS VarChar(200))");
            sb.AppendLine(",b.Location,b.Grade,b.Goods_no,C.[ColorID],C.[Long]");
            Dorvitec.DB.DataAccess.CommandStruct cst = new Dorvitec.DB.DataAccess.CommandStruct();
            cst.CommandText = sb.ToString();
            cst.Parameters = lstPs.ToArray();
            cst.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cst);
        }

        /// <summary>
        /// Creates tbRealCost empty with SaveDate, Goods_No and CostPrice, then appends the saved
        /// cost prices for each cost-register date that matches a stock-take date. Only goods in
        /// the goods filter are copied.
        /// </summary>
        private void GetRealCostPrcie(string tbRealCost, string tbBillData)
        {
            sb.Length = 0;
            sb.AppendLine("select top 0 a.SaveDate,b.Goods_No,b.CostPrice");
            sb.AppendLine("into " + tbRealCost);
            sb.AppendLine("from cost a,vPlan b "); //改用视图速度更快
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("select SaveDate,SaveFile from cost ");
            sb.AppendLine("where exists(select 1 from PdStock where PdStock_Date=Cost.SaveDate)");
            DataTable dt = da.ExecuteQueryDataTable(sb.ToString());

            foreach (DataRow row in dt.Rows)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbRealCost);
                sb.AppendLine("(SaveDate,Goods_No,CostPrice)");
                // SaveDate is written as a literal on each copied row, so rows from different
                // snapshots stay distinct.
                sb.AppendFormat("select '{0}' as SaveDate,Goods_No,CostPrice \n", row["SaveDate"].ToString());
                sb.AppendFormat("from {0} a \n", row["SaveFile"].ToString());
                sb.AppendFormat("where Exists(select 1 from {0} where Goods_No=a.Goods_No) \n", tbGoodsFilter);
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Creates tbCompanyCost empty, then appends each company's saved prices for the dates on
        /// which that company has rows in tbBillData. tbBillData must already exist.
        /// </summary>
        private void GetCompanyCost(string tbCompanyCost, string tbBillData)
        {
            sb.Length = 0;
            sb.AppendLine("select top 0 a.Company_ID,a.SaveDate,b.Goods_No,b.CostPrice");
            sb.AppendLine("into " + tbCompanyCost);
            sb.AppendLine("from CompanyCost a,vPlan b");  //改用视图速度更快
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("select distinct a.Company_ID,a.SaveDate,a.SaveFile ");
            sb.AppendLine("from CompanyCost a");
            // DISTINCT collapses the bill rows to one per company, date and file, so each snapshot
            // is copied once.
            sb.AppendFormat("inner join {0} b on b.Company_ID=a.Company_ID and b.PdStock_Date=a.SaveDate \n", tbBillData);
            DataTable dt = da.ExecuteQueryDataTable(sb.ToString());

            foreach (DataRow row in dt.Rows)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbCompanyCost);
                sb.AppendLine("(Company_ID,SaveDate,Goods_No,CostPrice)");
                sb.AppendFormat("select '{0}' as Company_ID,'{1}' as SaveDate,a.Goods_No,a.CostPrice \n", row["Company_ID"].ToString(), row["SaveDate"].ToString());
                sb.AppendFormat("from {0} a \n", row["SaveFile"].ToString());
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Turns OtherFilter rows into "AND ..." lines against alias a, each with a parameter
        /// created on da. IDs are matched case-insensitively, and unknown IDs add nothing. Returns
        /// an empty string when OtherFilter is missing.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow row in dt.Rows)
            {
                string Data = row["Data"].ToString();
                switch (row["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.PdStock_Date >= @DateBegin");
                        // DateTime.Parse and int.Parse throw on malformed Data, which stops the
                        // query before it runs.
                        IDataParameter p = da.AddParameter("@DateBegin", Dorvitec.DB.DataAccess.DataType.DateTime);
                        p.Value = DateTime.Parse(Data);
                        lstPs.Add(p);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.PdStock_Date <= @DateEnd");
                        IDataParameter p2 = da.AddParameter("@DateEnd", Dorvitec.DB.DataAccess.DataType.DateTime);
                        p2.Value = DateTime.Parse(Data);
                        lstPs.Add(p2);
                        break;                  
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter p3 = da.AddParameter("@PostedDateBegin", Dorvitec.DB.DataAccess.DataType.DateTime);
                        p3.Value = DateTime.Parse(Data);
                        lstPs.Add(p3);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter p4 = da.AddParameter("@PostedDateEnd", Dorvitec.DB.DataAccess.DataType.DateTime);
                        p4.Value = DateTime.Parse(Data);
                        lstPs.Add(p4);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter p5= da.AddParameter("@InputDateBegin", Dorvitec.DB.DataAccess.DataType.DateTime);
                        p5.Value = DateTime.Parse(Data);
                        lstPs.Add(p5);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter p6 = da.AddParameter("@InputDateEnd", Dorvitec.DB.DataAccess.DataType.DateTime);
                        p6.Value = DateTime.Parse(Data);
                        lstPs.Add(p6);
                        break;
                    case "billid":
                        // Text filters match anywhere. Example: billid "A12" becomes PdstockID
                        // LIKE '%A12%'.
                        sb.AppendLine("     AND a.PdstockID LIKE @PdstockID");
                        IDataParameter p7 = da.AddParameter("@PdstockID", Dorvitec.DB.DataAccess.DataType.String);
                        p7.Value = "%" + Data + "%";
                        lstPs.Add(p7);
                        break;
                    case "posted":
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter p8 = da.AddParameter("@Posted", Dorvitec.DB.DataAccess.DataType.Int);
                        p8.Value = int.Parse(Data);
                        lstPs.Add(p8);
                        break;
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter p9 = da.AddParameter("@PostUser", Dorvitec.DB.DataAccess.DataType.String);
                        p9.Value = "%" + Data + "%";
                        lstPs.Add(p9);
                        break;
                    case "operator":
                        sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter p10 = da.AddParameter("@Operator", Dorvitec.DB.DataAccess.DataType.String);
                        p10.Value = "%" + Data + "%";
                        lstPs.Add(p10);
                        break;
                    case "flag":
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter p12 = da.AddParameter("@Flag", Dorvitec.DB.DataAccess.DataType.Int);
                        p12.Value = int.Parse(Data);
                        lstPs.Add(p12);
                        break;

                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns one CASE column per size, comma-separated, for use in a grouped SELECT. Example
        /// with 2 sizes, case "a.Type=1", else "0", prefix "c.", alias "收仓库出货$": "case when
        /// a.Type=1 then sum(isnull(c.S1,0)) else 0 end as '收仓库出货$S1'" and the same for S2.
        /// </summary>
        private string GetSizeSinglSumFieldWithCase(string StrCase, string StrElse, string Prev, string AsName)
        {
            string str = "";
            for (int i = 1; i <= intSizeCount; i++)
            {
                str += String.Format(",case when {0} then sum(isnull({1}S{2},0)) else {3} end as '{4}S{2}' \n", StrCase, Prev, i.ToString(), StrElse, AsName);
            }
            // The leading comma is removed. With intSizeCount 0 the string is empty, and Remove(0,
            // 1) throws.
            return str.Remove(0, 1);
        }

        #endregion       

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal. null is returned
        /// unchanged.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        
        /// <summary>
        /// 提供二次查询明细功能
        /// </summary>
        /// <param name="CustomerID">店铺编号标志</param>
        /// <param name="goodsNo">商品编号标志</param>
        /// <param name="colorID">商品颜色编号标志</param>
        /// <param name="Long">内长名称标志</param>
        /// <param name="detailType">操作类型标志(订单明细标志)</param>
        /// <param name="dateBegin">查询开始日期标志</param>
        /// <param name="dateEnd">查询结束日期标志</param>
        public DataTable GetSecondDetail(string CustomerID, string goodsNo, string colorID,
            string Long, string detailType, DateTime dateBegin, DateTime dateEnd,int SelectedIndex)
        {
             // Sets the detail period the same way InitData sets BDate: index 0 moves the start
             // one day later, and index 1 keeps it. Any other index leaves DateBegin at its
             // previous value.
             if (SelectedIndex == 0)
            {
                DateBegin = dateBegin.AddDays(1);
            }
            else if (SelectedIndex == 1)
            {
                DateBegin = dateBegin;
            }
            DateEnd = dateEnd;

            // A new connection is created and opened only when none exists yet. The finally block
            // closes it after the query.
            if (da == null)
            {
                da = new Dorvitec.DB.DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }

            // Filter values are quoted before being placed in literals. They must be non-null,
            // since each detail method calls Trim on them, and a blank value adds no condition.
            CustomerID = EscapeSqlValue(CustomerID);
            goodsNo = EscapeSqlValue(goodsNo);
            colorID = EscapeSqlValue(colorID);
            Long = EscapeSqlValue(Long);

            DataSet DetailSet = null;
            try
            {
                // detailType picks the document kind behind the chosen report column. An
                // unrecognized value leaves DetailSet null, so reading Tables below throws.
                if (detailType == "ShopTin3")
                {
                    DetailSet = GetShopTin3Detail(CustomerID, goodsNo, colorID, Long);
                }
                else if (detailType == "ShopTin1")
                {
                    DetailSet = GetShopTin1Detail(CustomerID, goodsNo, colorID, Long);
                }
                else if (detailType == "ShopTin2")
                {
                    DetailSet = GetShopTin2Detail(CustomerID, goodsNo, colorID, Long);
                }
               
                else if (detailType == "ShopTout")
                {
                    DetailSet = GetShopToutDetail(CustomerID, goodsNo, colorID, Long);
                }
                else if (detailType == "vn_Check")
                {
                    DetailSet = GetCheckDetail(CustomerID, goodsNo, colorID, Long);
                }
                else if (detailType == "vn_Check1")
                {
                    DetailSet = GetCheck1Detail(CustomerID, goodsNo, colorID, Long);
                }
                else if (detailType == "vn_Check2")
                {
                    DetailSet = GetCheck2Detail(CustomerID, goodsNo, colorID, Long);
                }
                else if (detailType == "vn_Check3")
                {
                    DetailSet = GetCheck3Detail(CustomerID, goodsNo, colorID, Long);
                }
                else if (detailType == "vn_Check4")
                {
                    DetailSet = GetCheck4Detail(CustomerID, goodsNo, colorID, Long);
                }
                else if (detailType == "Dealereturn2")
                {
                    DetailSet = GetDealereturn2Detail(CustomerID, goodsNo, colorID, Long);
                }
                else if (detailType == "Dealereturn1")
                {
                    DetailSet = GetDealereturn1Detail(CustomerID, goodsNo, colorID, Long);
                }
                else if (detailType == "Balance2")
                {
                    DetailSet = GetBalance2Detail(CustomerID, goodsNo, colorID, Long);
                }
                
                return DetailSet.Tables[0];
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
            }

            }
        /// <summary>
        /// 店铺采购收货明细
        /// </summary>        
        private DataSet GetShopTin3Detail(string CustomerID, string goodsNo, string colorID,
            string Long)
        {
            //明细数据            
            sb.Length = 0;
            // Lists posted Type 3 receipts (店铺采购收货) per document, goods, color and long. Each row
            // has per-size sums and a 合计 total, with store and supplier short names from left
            // joins.
            sb.AppendLine("select g.size_Class AS Size_Class,a.ShopTinID 店铺采购收货单号,a.Tin_Date 收货日期,a.TinShop 收货店铺编号,cus.Abbrev 收货店铺简称,a.Supply_No 供应商编号,su.Supply_Abv 供应商简称");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" from ShopTin  a with (nolock)   ");
            sb.AppendLine(" inner join ShopTinGoods b on a.ShopTinID=b.ShopTinID ");
            sb.AppendLine(" inner join ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cus on a.TinShop=cus.Customer_ID");
            sb.AppendLine(" LEFT JOIN Supply su on a.Supply_No=su.Supply_No");
            sb.AppendFormat(" WHERE a.Type=3 and a.Posted=1 ");
            // Both ends are inclusive, and the dates use the current culture's short date format
            // like the summary queries.
            sb.AppendLine("  AND  a.Tin_Date>='" + DateBegin.ToShortDateString() + "' AND a.Tin_Date<='" + DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(CustomerID.Trim()))
            {
                sb.AppendFormat(" AND a.TinShop = '{0}'", CustomerID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            // Every selected non-aggregate column is grouped, so each document's lines for the
            // same goods, color and long merge into one row.
            sb.AppendLine(" GROUP BY g.size_Class,a.ShopTinID,a.Tin_Date,a.TinShop,a.Supply_No,cus.Abbrev,su.Supply_Abv");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }

        /// <summary>
        /// 店铺收货明细
        /// </summary>        
        private DataSet GetShopTin1Detail(string CustomerID,
            string goodsNo, string colorID, string Long)
        {
            //明细数据
            sb.Length = 0;
            // Lists posted Type 1 receipts (收仓库出货) with the sending warehouse. The filters and
            // grouping mirror GetShopTin3Detail.
            sb.AppendLine("select g.size_Class AS Size_Class,a.ShopTinID 店铺收货单号,a.Tin_Date 收货日期,a.TinShop 收货店铺编号,cus.Abbrev 收货店铺简称,a.FmWarehouse_No 仓库编号,su.Warehouse_Na 仓库名称");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" from ShopTin  a with (nolock)   ");
            sb.AppendLine(" inner join ShopTinGoods b on a.ShopTinID=b.ShopTinID ");
            sb.AppendLine(" inner join ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cus on a.TinShop=cus.Customer_ID");
            sb.AppendLine(" LEFT JOIN Warehouse su on a.FmWarehouse_No=su.Warehouse_No");
            sb.AppendFormat(" WHERE a.Type=1 and a.Posted=1 ");
            sb.AppendLine("  AND  a.Tin_Date>='" + DateBegin.ToShortDateString() + "' AND a.Tin_Date<='" + DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(CustomerID.Trim()))
            {
                sb.AppendFormat(" AND a.TinShop = '{0}'", CustomerID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.ShopTinID,a.Tin_Date,a.TinShop,a.FmWarehouse_No,cus.Abbrev,su.Warehouse_Na");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }

        /// <summary>
        /// 店铺调入数据明细
        /// </summary>        
        private DataSet GetShopTin2Detail(string CustomerID,
            string goodsNo, string colorID, string Long)
        {
            //明细数据
            sb.Length = 0;
            // Lists posted Type 2 receipts (店铺调入) with both the receiving and the sending store.
            // The Customer filter applies to the receiving store, TinShop.
            sb.AppendLine("select g.size_Class AS Size_Class,a.ShopTinID 店铺调入单号,a.Tin_Date 调入日期,a.TinShop 调入店铺编号,cusin.Abbrev 调入店铺简称,a.ToutShop 调出店铺编号,cusout.Abbrev 调出店铺简称");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" from ShopTin  a with (nolock)   ");
            sb.AppendLine(" inner join ShopTinGoods b on a.ShopTinID=b.ShopTinID ");
            sb.AppendLine(" inner join ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cusin on a.TinShop=cusin.Customer_ID");
            sb.AppendLine(" LEFT JOIN Customer cusout on a.ToutShop=cusout.Customer_ID");
            sb.AppendFormat(" WHERE a.Type=2 and a.Posted=1 ");
            sb.AppendLine("  AND  a.Tin_Date>='" + DateBegin.ToShortDateString() + "' AND a.Tin_Date<='" + DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(CustomerID.Trim()))
            {
                sb.AppendFormat(" AND a.TinShop = '{0}'", CustomerID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.ShopTinID,a.Tin_Date,a.TinShop,a.ToutShop,cusin.Abbrev,cusout.Abbrev");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }

        /// <summary>
        /// 店铺调出数据明细
        /// </summary>       
        private DataSet GetShopToutDetail(string CustomerID,
            string goodsNo, string colorID, string Long)
        {
            //明细数据
            sb.Length = 0;
            // Lists posted transfers out. The Customer filter applies to ToutShop, the store whose
            // stock decreased in GetShopTout.
            sb.AppendLine("select g.size_Class AS Size_Class,a.ShopToutID 店铺调出单号,a.Tout_Date 调出日期,a.TinShop 调入店铺编号,cusin.Abbrev 调入店铺简称,a.ToutShop 调出店铺编号,cusout.Abbrev 调出店铺简称");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" from ShopTout  a with (nolock)   ");
            sb.AppendLine(" inner join ShopToutGoods  b on a.ShopToutID=b.ShopToutID ");
            sb.AppendLine(" inner join ShopToutDetail  c on b.ShopToutGoodsID=c.ShopToutGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cusin on a.TinShop=cusin.Customer_ID");
            sb.AppendLine(" LEFT JOIN Customer cusout on a.ToutShop=cusout.Customer_ID");
            sb.AppendFormat(" WHERE a.Posted=1 ");
            sb.AppendLine("  AND  a.Tout_Date>='" + DateBegin.ToShortDateString() + "' AND a.Tout_Date<='" + DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(CustomerID.Trim()))
            {
                sb.AppendFormat(" AND a.ToutShop = '{0}'", CustomerID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.ShopToutID,a.Tout_Date,a.TinShop,a.ToutShop,cusin.Abbrev,cusout.Abbrev");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }

        /// <summary>
        /// 店铺核销明细
        /// </summary>  
        private DataSet GetCheckDetail(string CustomerID,
            string goodsNo, string colorID, string Long)
        {
            //明细数据
            sb.Length = 0;
            // Lists posted check-out lines whose sale type is 0 or NULL and whose document has no
            // retail order.
            sb.AppendLine("select g.size_Class AS Size_Class,a.CheckID 核销单号,a.CheckDate 核销日期,a.Customer_ID 店铺编号,cus.Abbrev 店铺简称");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" from vn_Check  a with (nolock)   ");
            sb.AppendLine(" inner join vn_CheckGoods b on a.CheckID=b.CheckID ");
            sb.AppendLine(" inner join vn_CheckDetail c on b.CheckGoodsID=c.CheckGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cus on a.Customer_ID=cus.Customer_ID");
            sb.AppendFormat(" WHERE a.Posted=1 AND ISNULL(b.SaleTypeID,0)=0 AND ISNULL(a.RetailOrderID,'')=''");
            sb.AppendLine("  AND  a.CheckDate>='" + DateBegin.ToShortDateString() + "' AND a.CheckDate<='" + DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(CustomerID.Trim()))
            {
                sb.AppendFormat(" AND a.Customer_ID = '{0}'", CustomerID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.CheckID,a.CheckDate,a.Customer_ID,cus.Abbrev");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }

        /// <summary>
        /// 线上订单发货明细
        /// </summary>  
        private DataSet GetCheck3Detail(string CustomerID,
            string goodsNo, string colorID, string Long)
        {
            //明细数据
            sb.Length = 0;
            // Lists posted check-out lines with a retail order, status other than 退货, whose
            // order's sale type is not 1 or 2. These are the same conditions GetCheck uses for
            // 线上订单发货$.
            sb.AppendLine("select g.size_Class AS Size_Class,a.CheckID 核销单号,a.CheckDate 核销日期,a.Customer_ID 店铺编号,cus.Abbrev 店铺简称");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" from vn_Check  a with (nolock)   ");
            sb.AppendLine(" inner join vn_CheckGoods b on a.CheckID=b.CheckID ");
            sb.AppendLine(" inner join vn_CheckDetail c on b.CheckGoodsID=c.CheckGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cus on a.Customer_ID=cus.Customer_ID");
            sb.AppendFormat(" WHERE a.Posted=1 AND ISNULL(a.RetailOrderID,'')<>'' AND b.Status<>'退货' ");
            sb.AppendLine("  AND EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE RetailOrderID=A.RetailOrderID AND ISNULL(SaleTypeID,0) NOT IN (1,2))");
            sb.AppendLine("  AND  a.CheckDate>='" + DateBegin.ToShortDateString() + "' AND a.CheckDate<='" + DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(CustomerID.Trim()))
            {
                sb.AppendFormat(" AND a.Customer_ID = '{0}'", CustomerID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.CheckID,a.CheckDate,a.Customer_ID,cus.Abbrev");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }

        /// <summary>
        /// 线上订单退货明细
        /// </summary>  
        private DataSet GetCheck4Detail(string CustomerID,
            string goodsNo, string colorID, string Long)
        {
            //明细数据
            sb.Length = 0;
            // Lists the online-return counterpart, with status 退货. This query does not join
            // Customer, so no store short name is returned.
            sb.AppendLine("select g.size_Class AS Size_Class,a.CheckID 核销单号,a.CheckDate 核销日期,a.Customer_ID 店铺编号");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" from vn_Check  a with (nolock)   ");
            sb.AppendLine(" inner join vn_CheckGoods b on a.CheckID=b.CheckID ");
            sb.AppendLine(" inner join vn_CheckDetail c on b.CheckGoodsID=c.CheckGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendFormat(" WHERE a.Posted=1 AND ISNULL(a.RetailOrderID,'')<>'' AND b.Status='退货'");
            sb.AppendLine("     AND EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE RetailOrderID=a.RetailOrderID AND ISNULL(SaleTypeID,0) NOT IN (1,2))");
            sb.AppendLine("  AND  a.CheckDate>='" + DateBegin.ToShortDateString() + "' AND a.CheckDate<='" + DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(CustomerID.Trim()))
            {
                sb.AppendFormat(" AND a.Customer_ID = '{0}'", CustomerID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.CheckID,a.CheckDate,a.Customer_ID");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }

        /// <summary>
        /// 店铺核销(预售直发)明细
        /// </summary>  
        private DataSet GetCheck1Detail(string CustomerID,
            string goodsNo, string colorID, string Long)
        {
            //明细数据
            sb.Length = 0;
            // Lists posted check-out lines with SaleTypeID 1, whatever their retail order. The
            // check-number column is labelled 核销单号(预售直发).
            sb.AppendLine("select g.size_Class AS Size_Class,a.CheckID [核销单号(预售直发)],a.CheckDate 核销日期,a.Customer_ID 店铺编号,cus.Abbrev 店铺简称");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" from vn_Check  a with (nolock)   ");
            sb.AppendLine(" inner join vn_CheckGoods b on a.CheckID=b.CheckID ");
            sb.AppendLine(" inner join vn_CheckDetail c on b.CheckGoodsID=c.CheckGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cus on a.Customer_ID=cus.Customer_ID");
            sb.AppendFormat(" WHERE a.Posted=1 AND ISNULL(b.SaleTypeID,0)=1");
            sb.AppendLine("  AND  a.CheckDate>='" + DateBegin.ToShortDateString() + "' AND a.CheckDate<='" + DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(CustomerID.Trim()))
            {
                sb.AppendFormat(" AND a.Customer_ID = '{0}'", CustomerID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.CheckID,a.CheckDate,a.Customer_ID,cus.Abbrev");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }

        /// <summary>
        /// 店铺核销(预售自提)明细
        /// </summary> 
        private DataSet GetCheck2Detail(string CustomerID,
            string goodsNo, string colorID, string Long)
        {
            //明细数据
            sb.Length = 0;
            // Lists posted check-out lines with SaleTypeID 2. The check-number column is labelled
            // 核销单号(预售自提).
            sb.AppendLine("select g.size_Class AS Size_Class,a.CheckID [核销单号(预售自提)],a.CheckDate 核销日期,a.Customer_ID 店铺编号,cus.Abbrev 店铺简称");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" from vn_Check  a with (nolock)   ");
            sb.AppendLine(" inner join vn_CheckGoods b on a.CheckID=b.CheckID ");
            sb.AppendLine(" inner join vn_CheckDetail c on b.CheckGoodsID=c.CheckGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cus on a.Customer_ID=cus.Customer_ID");
            sb.AppendFormat(" WHERE a.Posted=1  AND ISNULL(b.SaleTypeID,0)=2");
            sb.AppendLine("  AND  a.CheckDate>='" + DateBegin.ToShortDateString() + "' AND a.CheckDate<='" + DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(CustomerID.Trim()))
            {
                sb.AppendFormat(" AND a.Customer_ID = '{0}'", CustomerID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.CheckID,a.CheckDate,a.Customer_ID,cus.Abbrev");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");

            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }
        /// <summary>
        /// 采购退货明细
        /// </summary> 
        private DataSet GetDealereturn2Detail(string CustomerID,
            string goodsNo, string colorID, string Long)
        {
            //明细数据
            sb.Length = 0;
            // Lists posted Type 2 returns (店铺采购退货) with supplier names. Type 2 here matches
            // GetDealereturn.
            sb.AppendLine("select g.size_Class AS Size_Class,a.DealereturnID 采购退货单号,a.Return_Date 采购退货日期,a.Customer_ID 店铺编号,cus.Abbrev 店铺简称,a.Supply_No 供应商编号,su.Supply_Abv 供应商简称");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from Dealereturn  a with (nolock)   ");
            sb.AppendLine("inner join DealereturnGoods  b  on a.DealereturnID=b.DealereturnID ");
            sb.AppendLine("inner join DealereturnDetail  c  on b.DealereturnGoodsID=c.DealereturnGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cus on a.Customer_ID=cus.Customer_ID");
            sb.AppendLine(" LEFT JOIN Supply su on a.Supply_No=su.Supply_No");
            sb.AppendFormat(" WHERE a.Posted=1 and a.Type=2 ");
            sb.AppendLine("  AND  a.Return_Date>='" + DateBegin.ToShortDateString() + "' AND a.Return_Date<='" + DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(CustomerID.Trim()))
            {
                sb.AppendFormat(" AND a.Customer_ID = '{0}'", CustomerID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.DealereturnID,a.Return_Date,a.Customer_ID,a.Supply_No,cus.Abbrev,su.Supply_Abv");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");

            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }

        /// <summary>
        /// 店铺退货明细
        /// </summary> 
        private DataSet GetDealereturn1Detail(string CustomerID, 
            string goodsNo, string colorID, string Long)
        {
            //明细数据
            sb.Length = 0;
            // Lists posted Type 1 returns (店铺退货) with the receiving warehouse name.
            sb.AppendLine("select g.size_Class AS Size_Class,a.DealereturnID 退货单号,a.Return_Date 退货日期,a.Customer_ID 店铺编号,cus.Abbrev 店铺简称,a.Warehouse_No 仓库编号,su.Warehouse_Na 仓库名称");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from Dealereturn  a with (nolock)   ");
            sb.AppendLine("inner join DealereturnGoods  b  on a.DealereturnID=b.DealereturnID ");
            sb.AppendLine("inner join DealereturnDetail  c  on b.DealereturnGoodsID=c.DealereturnGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cus on a.Customer_ID=cus.Customer_ID");
            sb.AppendLine(" LEFT JOIN Warehouse su on a.Warehouse_No=su.Warehouse_No");
            sb.AppendFormat(" WHERE a.Posted=1 and a.Type=1 ");
            sb.AppendLine("  AND  a.Return_Date>='" + DateBegin.ToShortDateString() + "' AND a.Return_Date<='" + DateEnd.ToShortDateString() + "'");
            if (!string.IsNullOrEmpty(CustomerID.Trim()))
            {
                sb.AppendFormat(" AND a.Customer_ID = '{0}'", CustomerID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.DealereturnID,a.Return_Date,a.Customer_ID,a.Warehouse_No,cus.Abbrev,su.Warehouse_Na");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }

        /// <summary>
        /// 店铺损益明细
        /// </summary>         
        private DataSet GetBalance2Detail(string Customer_ID, 
            string goodsNo, string colorID, string Long)
        {
            //明细数据
            sb.Length = 0;           
            // Lists posted Type 2 adjustments. Details are left-joined, so a goods line without
            // detail rows still appears, with NULL color and sizes.
            sb.AppendLine("select g.size_Class AS Size_Class,a.BalanceID 店铺损益单号,a.Balance_Date 损益日期,a.Customer_ID 店铺编号,cus.Abbrev 店铺简称");
            sb.AppendLine(",b.Goods_No 货号,g.Goods_Name 货品名称,c.ColorID 颜色编号,e.Color 颜色说明,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from Balance AS a with (nolock)   ");
            sb.AppendLine("inner join BalanceGoods AS b with (nolock) on a.BalanceID=b.BalanceID ");
            sb.AppendLine("left join BalanceDetail AS c with (nolock) on b.BalanceGoodsID=c.BalanceGoodsID ");
            sb.AppendLine(" LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine(" LEFT JOIN DictColor e On c.ColorID = e.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cus on a.Customer_ID=cus.Customer_ID");
            sb.AppendLine("where a.Type=2 and a.Posted=1");
            sb.AppendLine("  AND  a.Balance_Date>='" + DateBegin.ToShortDateString() + "' AND a.Balance_Date<='" + DateEnd.ToShortDateString() + "'");
            // The parameter is named Customer_ID here but is used like CustomerID in the other
            // detail methods: it must be non-null, and blank adds no condition.
            if (!string.IsNullOrEmpty(Customer_ID.Trim()))
            {
                sb.AppendFormat(" AND a.Customer_ID = '{0}'", Customer_ID);
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo);
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", colorID);
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", Long);
            }
            sb.AppendLine(" GROUP BY g.size_Class,a.BalanceID,a.Balance_Date,a.Customer_ID,cus.Abbrev");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,e.Color,c.Long");
            DataSet dsDetail = da.ExecuteQueryDataSet(sb.ToString());
            return dsDetail;
        }
    }
}
