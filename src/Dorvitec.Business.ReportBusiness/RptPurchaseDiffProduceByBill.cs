/*
 * Builds a purchase-progress report per purchase order, goods, colour and Long, showing each
 * order's per-size quantities and amounts as they pass through arrival notices, supplier receipts,
 * returns and channel receipts and returns. Calculate opens one connection and reads the filters
 * and options from DsCondition. It then fills a single temp table: purchase rows go in first, and
 * each later step adds signed rows only for purchase orders already in that table. GetResultData
 * aggregates the temp table into an output table whose select, group and order clauses come from
 * the OutItem condition table, pivoted by size if requested. GetSecondDetail runs a separate
 * document-level drill-down on its own connection.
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
    /// 采购入库明细表，按采购单 业务
    /// </summary>
    public class RptPurchaseDiffProduceByBill
    {
        /// <summary>
        /// Shared SQL buffer reused by every query builder; each builder clears it with Length = 0
        /// before appending, so only one query is under construction at a time.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        //单头查询条件
        private DataSet _DsCondition;
        /// <summary>
        /// Write-only input holding the condition tables read by InitData: optional GoodsFilter,
        /// PurchaseFilter, SupplyFilter and OtherFilter, plus a required OutItem table that is
        /// indexed without a Contains check.
        /// </summary>
        public DataSet DsCondition { set { _DsCondition = value; } }
        /// <summary>
        /// Name of the supplier filter table returned by Generic, not its contents; it is used only
        /// in the final query's Exists clause against the purchase order's supplier.
        /// </summary>
        private string dtSupplyFilter = "";
        private string dtGoodsFilter = "";
        private string dtPurchase = "";
        /// <summary>
        /// Set from the OtherFilter row whose ID is IsVertical; true turns each size column into
        /// its own row with a Size value instead of one column per size.
        /// </summary>
        private bool IsVertical = false;
        /// <summary>
        /// Set from the OtherFilter row whose ID is Flag. Only "1" or "0" adds an a.Flag condition
        /// to the purchase query; the empty default or any other value leaves Flag unfiltered.
        /// </summary>
        private string Flag = "";
        /// <summary>
        /// The four date bounds stay DateTime.MinValue when OtherFilter lacks them, and GetPurchase
        /// treats MinValue as no bound on that side.
        /// </summary>
        private DateTime BeginDate;
        private DateTime EndDate;
        private DateTime BeginDeliverDate;
        private DateTime EndDeliverDate;
        /// <summary>
        /// Set in GetResultData when the output select list mentions 采购价; together with 交货日期 it
        /// decides whether PurchaseGoods is joined as pg.
        /// </summary>
        private bool IsHasPurPrice = false;
        private OutItemHelper outItemHelper;
        private string _UserNo;
        public string UserNo { set { _UserNo = value; } }
        /// <summary>
        /// Temp table name chosen once when the instance is created; CreateTempTable creates it and
        /// every insert step and the final query use the same name.
        /// </summary>
        private string tbTempResult = Generic.GetTmpTableName();
        /// <summary>
        /// Number of size slots, read once per instance; every generated size column list and the
        /// vertical per-size loop run from 1 to this count.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();

        /// <summary>
        /// Connection holder shared by all query methods; it is created in InitData or
        /// GetSecondDetail and set back to null by ReleaseConnection.
        /// </summary>
        private DataAccess da;
        #region 初始化
        /// <summary>
        /// Opens a manually managed connection, builds the goods, purchase and supplier filter
        /// tables on it, reads options from OtherFilter and parses the output layout. It must run
        /// before any query method because they all use da and the filter table names it sets.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // Manual connection mode keeps one connection open across all the statements, which
            // the temp tables created here and later need in order to stay visible to each other.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // When a filter table is absent, null is passed so Generic can build the filter from
            // the user's rights alone; in both cases a table name comes back.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                dtGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                dtGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // The goods filter table is indexed on ID because each insert step probes it with
            // Exists(select 1 ... where ID=b.Goods_No).
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtGoodsFilter));

            if (_DsCondition.Tables.Contains("PurchaseFilter"))
            {
                dtPurchase = Generic.GetPurchaseFilterByRight(da, _DsCondition.Tables["PurchaseFilter"]);
            }
            else
            {
                dtPurchase = Generic.GetPurchaseFilterByRight(da, null);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtPurchase));
            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                dtSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                dtSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtSupplyFilter));
            // OtherFilter is a key/value table: each option is a row whose ID column names it and
            // whose Data column holds its value. Only the first matching row of each key is read,
            // and a missing key keeps the field's default.
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dt = _DsCondition.Tables["OtherFilter"];
                // DataTable.Select filters with an expression, so this returns the rows whose ID
                // equals IsVertical; an empty array leaves IsVertical false.
                DataRow[] drs = dt.Select("ID = 'IsVertical'");
                if (drs.Length > 0)
                {
                    IsVertical = DataConvert.ToBool(drs[0]["Data"].ToString());
                }
                drs = dt.Select("ID = 'Flag'");
                if (drs.Length > 0)
                {
                    Flag = DataConvert.ToString(drs[0]["Data"]);
                }

                drs = dt.Select("ID = 'BeginDate'");
                if (drs.Length > 0)
                {
                    BeginDate = DataConvert.ToDateTime(drs[0]["Data"]);
                }
                drs = dt.Select("ID = 'EndDate'");
                if (drs.Length > 0)
                {
                    EndDate = DataConvert.ToDateTime(drs[0]["Data"]);
                }

                drs = dt.Select("ID = 'BeginDeliverDate'");
                if (drs.Length > 0)
                {
                    BeginDeliverDate = DataConvert.ToDateTime(drs[0]["Data"]);
                }
                drs = dt.Select("ID = 'EndDeliverDate'");
                if (drs.Length > 0)
                {
                    EndDeliverDate = DataConvert.ToDateTime(drs[0]["Data"]);
                }
            }
            // The OutItem table is required; it is parsed into the select-list template, group
            // clause and order clause that GetResultData later splices into SQL.
            DataTable dtItem = _DsCondition.Tables["OutItem"];
            outItemHelper = Generic.GetOutItem(dtItem);
        }
        #endregion
        #region 调用入口
        /// <summary>
        /// Public entry point. It builds the filters, runs the whole report and returns the result
        /// DataSet. The finally block releases the connection even when a step throws, so a failed
        /// run leaves no open connection.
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
                ReleaseConnection();
            }
        }

        /// <summary>
        /// Disposes the connection if one exists and sets da to null, which is what lets
        /// GetSecondDetail detect that it must open its own connection.
        /// </summary>
        private void ReleaseConnection()
        {
            if (da != null && da.Connection != null)
            {
                da.Connection.Dispose();
            }
            // Clearing the field also makes a second ReleaseConnection call a no-op.
            da = null;
        }
        #endregion

        /// <summary>
        /// Runs the report steps in a fixed order and adds the size class lookup table to the
        /// result.
        /// </summary>
        private DataSet pssOpenData()
        {
            // A fresh builder here discards whatever an earlier call left in the shared buffer.
            sb = new StringBuilder();

            // Must come first: every later step inserts into this table and, except GetPurchase,
            // also reads it.
            this.CreateTempTable(tbTempResult);

            // GetPurchase must precede the other inserts, because each of them keeps only
            // documents whose Purchase_ID already appears in the temp table. Run later, those
            // steps would find no purchase rows to match.
            this.GetPurchase(tbTempResult);

            // Arrival notices, posted supplier receipts and unposted supplier receipts each add
            // their own rows; nothing is merged until GetResultData sums them.
            this.GetArrivalBy1(tbTempResult);
            this.GetPuReceiptBy1Posted(tbTempResult);
            this.GetPuReceiptBy1UnPosted(tbTempResult);

            // Returns and the two channel steps follow the same pattern, adding signed quantities
            // so that sums of 净收货 and 实际欠数 come out net.
            this.GetPuReturn(tbTempResult);

            this.GetCustPuReceive(tbTempResult);
            this.GetCustPuReturn(tbTempResult);
       
            // Aggregates the temp table into the paged output DataSet.
            DataSet ds = this.GetResultData(tbTempResult);

            // The size table is built from the goods filter so the client can map size slots to
            // size names for the goods in the report.
            DataTable dtSizeClass = Generic.GetSizeTable(da, dtGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached from any DataSet it
            // came with before being added here and renamed SizeClass.
            if (dtSizeClass.DataSet != null) dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
                dtSizeClass.TableName = "SizeClass";
            ds.Tables.Add(dtSizeClass);

            // AcceptChanges marks every row unchanged, so the returned tables carry no pending
            // added-row state.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// Creates the empty temp table that holds every step's rows. SELECT TOP 0 ... INTO copies
        /// only column definitions, not data, from the three purchase tables.
        /// </summary>
        private void CreateTempTable(string tbTempResult)
        {
            sb.Length = 0;           
            // Each category's quantity columns are typed from b.Quantity and its amount columns
            // from b.Price. PuReturn_date takes its type from b.Deliver_Date and is filled only by
            // GetPuReturn.
            sb.AppendLine("select top 0 a.Purchase_ID,b.Goods_No,b.Deliver_Date as PuReturn_date,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "采购$"));            
            sb.AppendLine(",b.Quantity as 采购$数量,b.Price as  采购$结算额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "到货通知$"));
            sb.AppendLine(",b.Quantity as 到货通知$数量");  
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "厂家来货$"));
            sb.AppendLine(",b.Quantity as 厂家来货$数量,b.Price as  厂家来货$结算额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "采购退货$"));
            sb.AppendLine(",b.Quantity as 采购退货$数量,b.Price as  采购退货$结算额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "净收货$"));
            sb.AppendLine(",b.Quantity as 净收货$数量,b.Price as  净收货$结算额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "在仓库数$"));
            sb.AppendLine(",b.Quantity as 在仓库数$数量");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "实际欠数$"));
            sb.AppendLine(",b.Quantity as 实际欠数$数量");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "渠道采购收货$"));
            sb.AppendLine(",b.Quantity as 渠道采购收货$数量,b.Price as  渠道采购收货$结算额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "渠道采购退货$"));
            sb.AppendLine(",b.Quantity as 渠道采购退货$数量,b.Price as  渠道采购退货$结算额");
            // The FROM list has no join condition, which does not matter here: TOP 0 returns no
            // rows and only the column shapes are used.
            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from Purchase a,PurchaseGoods b,PurchaseDetail c ");
            da.ExecuteNonQuery(sb.ToString());

        }

        /// <summary>
        /// Inserts the posted purchase orders that pass the date, Flag, goods and purchase filters.
        /// It fills the 采购$ columns and copies the same quantities into 实际欠数$ as the starting
        /// outstanding amount.
        /// </summary>
        private void GetPurchase(string tbTempResult)
        {
            // 采购取 采购明细 
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Purchase_ID,Goods_No,ColorID,Long");

            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "采购$"));          
            sb.AppendLine(",采购$数量, 采购$结算额");           
            // 实际欠数$ starts at the purchased quantity. Later steps add negative rows for receipts
            // and positive rows for returns, so the final sum is the outstanding quantity.
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "实际欠数$"));  
            sb.AppendLine(",实际欠数$数量)");
            sb.AppendLine("select a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            // The amount is the expression from GetSizeAddField times b.Price, summed per group.
            // The line is built with AppendFormat and ends with an explicit newline, so the next
            // fragment starts on its own line.
            sb.AppendFormat(",sum({0}*b.Price) \n",SizeField.GetSizeAddField(intSizeCount,"c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));


            sb.AppendLine("from Purchase a");
            sb.AppendLine("inner join PurchaseGoods b on a.Purchase_ID=b.Purchase_ID");
            sb.AppendLine("inner join PurchaseDetail c on b.PurchaseGoodsID=c.PurchaseGoodsID");
            sb.AppendLine("where a.Posted=1");
            // Each date bound is added only when it was supplied; MinValue means the option was
            // absent from OtherFilter.
            if (BeginDate != DateTime.MinValue)
            {
                sb.AppendFormat("and a.Purch_Date >= '{0}' \n", BeginDate);
            }
            if (EndDate != DateTime.MinValue)
            {
                sb.AppendFormat("and a.Purch_Date <= '{0}' \n", EndDate);

            }
            if (BeginDeliverDate != DateTime.MinValue)
            {
                sb.AppendFormat("and b.Deliver_Date >= '{0}' \n", BeginDeliverDate);

            }
            if (EndDeliverDate != DateTime.MinValue)
            {
                sb.AppendFormat("and b.Deliver_Date <= '{0}' \n", EndDeliverDate);

            }
            // Flag restricts the purchase header's Flag column only for the values "1" and "0".
            if (Flag == "1")
            {
                sb.AppendLine("and a.Flag=1 ");
            }
            else if (Flag == "0")
            {
                sb.AppendLine("and a.Flag=0 ");
            }
            // Both Exists checks use the filter tables built in InitData; a purchase line must
            // match both the goods filter and the purchase filter.
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Purchase_ID) \n", dtPurchase);
            // Grouping also uses b.Deliver_Date, which is not selected, so one purchase, goods,
            // colour and Long can produce several rows, one per delivery date. They are summed
            // later with the rest.
            sb.AppendLine("group by a.Purchase_ID,b.Goods_No,b.Deliver_Date,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Adds posted arrival notices of Type 1 or 2 into the 到货通知$ columns only; this category
        /// has no amount column.
        /// </summary>
        private void GetArrivalBy1(string tbTempResult)
        {
            // 到货取 到货明细             
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Purchase_ID,Goods_No,ColorID,Long");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "到货通知$"));
           
            sb.AppendLine(",到货通知$数量)");
            sb.AppendLine("select a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
       
            sb.AppendLine("from Arrival a");
            sb.AppendLine("inner join ArrivalGoods b on a.ArrivalID=b.ArrivalID");
            sb.AppendLine("inner join ArrivalDetail c on b.ArrivalGoodsID=c.ArrivalGoodsID");
            // Type is unqualified here; it refers to the Arrival column.
            sb.AppendLine("where a.Posted=1 and Type in (1,2)");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsFilter);
            // Restricts arrivals to purchase orders already inserted by GetPurchase, which in turn
            // carry the date, Flag and purchase filters. Arrivals are not checked against the
            // supplier filter here.
            sb.AppendFormat("and Exists(select 1 from {0} where Purchase_ID=a.Purchase_ID) \n", tbTempResult);
            sb.AppendLine("group by a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Adds posted supplier receipts of Type 1. They count positively in 厂家来货$ and 净收货$, both
        /// with UnitPrice-based amounts, and negatively in 实际欠数$.
        /// </summary>
        private void GetPuReceiptBy1Posted(string tbTempResult)
        {
            // 厂家来货   
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Purchase_ID,Goods_No,ColorID,Long");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "厂家来货$"));
           
            sb.AppendLine(",厂家来货$数量, 厂家来货$结算额");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "净收货$"));            
            sb.AppendLine(",净收货$数量, 净收货$结算额");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "实际欠数$")); 
            sb.AppendLine(",实际欠数$数量)");
            sb.AppendLine("select a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
       
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 净收货
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
       
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 实际欠数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
       
            // The "-c." prefix negates each size value, so a receipt of 6 against a purchase of 10
            // gives 实际欠数 rows of 10 and -6, which sum to 4.
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "-c."));

            sb.AppendLine("from PuReceipt a ");
            sb.AppendLine("inner join PuReceiptGoods b ON a.PuReceiptID=b.PuReceiptID");
            sb.AppendLine("inner join PuReceiptDetail c on b.PuReceiptGoodsID=c.PuReceiptGoodsID");
            // Only receipts with Posted=1 count here; the unposted ones go through
            // GetPuReceiptBy1UnPosted instead.
            sb.AppendLine("where Type=1 and a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where Purchase_ID=a.Purchase_ID) \n", tbTempResult);
            sb.AppendLine("group by a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Adds unposted Type 1 supplier receipts into 在仓库数$ as positive quantities and into 实际欠数$
        /// as negative ones. Goods received but not yet posted therefore already reduce the
        /// outstanding count, while 净收货$ is left untouched.
        /// </summary>
        private void GetPuReceiptBy1UnPosted(string tbTempResult)
        {
            //厂家来货     
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Purchase_ID,Goods_No,ColorID,Long");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "在仓库数$"));
            sb.AppendLine(",在仓库数$数量");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "实际欠数$"));
            
            sb.AppendLine(",实际欠数$数量)");
            sb.AppendLine("select a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            // 只有欠数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            // 实际欠数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "-c."));

            sb.AppendLine("from PuReceipt a ");
            sb.AppendLine("inner join PuReceiptGoods b ON a.PuReceiptID=b.PuReceiptID");
            sb.AppendLine("inner join PuReceiptDetail c on b.PuReceiptGoodsID=c.PuReceiptGoodsID");
            // Posted=0 is the complement of the posted receipt step, so each Type 1 receipt is
            // counted by exactly one of the two steps.
            sb.AppendLine("where Type=1 and a.Posted=0");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where Purchase_ID=a.Purchase_ID) \n", tbTempResult);
            sb.AppendLine("group by a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Adds posted purchase returns. They count positively in 采购退货$, negatively in 净收货$ (amount
        /// negated with -sum) and positively in 实际欠数$, because returned goods are owed again.
        /// </summary>
        private void GetPuReturn(string tbTempResult)
        {
            //采购退货   
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Purchase_ID,Goods_No,ColorID,Long,PuReturn_Date");
            
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "采购退货$"));
            
            sb.AppendLine(",采购退货$数量, 采购退货$结算额");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "净收货$"));
            
            sb.AppendLine(",净收货$数量, 净收货$结算额");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "实际欠数$"));  
            
            sb.AppendLine(",实际欠数$数量)");
            sb.AppendLine("select a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            // PuReturn_Date is the latest Receipt_Date among the grouped return documents; it is
            // the only step that fills this column.
            sb.AppendLine(",max(Receipt_Date) as PuReturn_Date");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
       
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
       
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "-c."));
            // Amount is negated outside the sum, so a return of 2 units at 30 contributes -60 to
            // 净收货$结算额.
            sb.AppendFormat(",-sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 实际欠数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
       
            // Positive 实际欠数 quantities: with a purchase of 10, a receipt of 6 and a return of 2,
            // the sum is 10 - 6 + 2 = 6.
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));

            sb.AppendLine("from PuReturn a ");
            sb.AppendLine("inner join PuReturnGoods b ON a.PuReturnID=b.PuReturnID");
            sb.AppendLine("inner join PuReturnDetail c on b.PuReturnGoodsID=c.PuReturnGoodsID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where Purchase_ID=a.Purchase_ID) \n", tbTempResult);
            sb.AppendLine("group by a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Adds posted shoptin documents of Type 3 linked to a purchase order. Signs match a
        /// supplier receipt: positive in 渠道采购收货$ and 净收货$, negative in 实际欠数$.
        /// </summary>
        private void GetCustPuReceive(string tbTempResult)
        {
            //渠道采购收货    
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Purchase_ID,Goods_No,ColorID,Long");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "渠道采购收货$"));
            
            sb.AppendLine(",渠道采购收货$数量,渠道采购收货$结算额");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "净收货$"));
            
            sb.AppendLine(",净收货$数量, 净收货$结算额");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "实际欠数$"));         
            
            sb.AppendLine(",实际欠数$数量)");
            sb.AppendLine("select a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
       
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 净收货
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
       
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 实际欠数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
       
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "-c."));

            sb.AppendLine("from shoptin a");
            sb.AppendLine("inner join ShopTinGoods b on a.ShopTinID= b.ShopTinID");
            sb.AppendLine("inner join ShopTinDetail c on b.ShopTinGoodsID= c.ShopTinGoodsID");
            // Documents whose Purchase_ID is not in the temp table are dropped by the Exists check
            // below, so only channel receipts tied to a reported purchase count.
            sb.AppendLine("where a.Posted=1 and a.Type=3");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where Purchase_ID=a.Purchase_ID) \n", tbTempResult);
            sb.AppendLine("group by a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Adds posted Dealereturn documents of Type 2. Signs mirror a purchase return: positive in
        /// 渠道采购退货$, negative in 净收货$ and positive in 实际欠数$.
        /// </summary>
        private void GetCustPuReturn(string tbTempResult)
        {
            //渠道采购退货 
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Purchase_ID,Goods_No,ColorID,Long");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "渠道采购退货$"));
            
            sb.AppendLine(",渠道采购退货$数量,渠道采购退货$结算额");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "净收货$"));
            
            sb.AppendLine(",净收货$数量, 净收货$结算额");
            // S1-S20
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "实际欠数$"));
            
            sb.AppendLine(",实际欠数$数量)");
            sb.AppendLine("select a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
       
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 净收货
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
       
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "-c."));
            // As in GetPuReturn, the net amount is the negated sum of size total times UnitPrice.
            sb.AppendFormat(",-sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 实际欠数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
       
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));

            sb.AppendLine("from Dealereturn a");
            sb.AppendLine("inner join DealereturnGoods b on a.DealereturnID= b.DealereturnID");
            sb.AppendLine("inner join DealereturnDetail c on b.DealereturnGoodsID= c.DealereturnGoodsID");
            // The Type=2 condition and the Exists check on Purchase_ID together decide which
            // dealer returns count against a reported purchase.
            sb.AppendLine("where a.Posted=1 and a.Type=2");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where Purchase_ID=a.Purchase_ID) \n", tbTempResult);
            sb.AppendLine("group by a.Purchase_ID,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Turns the OutItem select template into SQL by replacing the placeholders #尺码#, #数量#,
        /// #吊牌额# and #结算额# with aggregate expressions over t1. It then runs either the horizontal
        /// query on the temp table or, when IsVertical, first unpivots sizes into rows, and writes
        /// the result into a new temp table.
        /// </summary>
        private DataSet GetResultData(string tbTempResult)
        {
            // The template is a select list; any placeholder missing from it is simply not
            // expanded.
            string resultSql = outItemHelper.OutItem;
            string tbResult1 = Generic.GetTmpTableName();            
            bool bHasSizeField = false;
            // bHasSizeField is used later, in vertical mode, to decide whether t1.Size must be
            // added to the grouping.
            if (resultSql.Contains("#尺码#"))
            {
                bHasSizeField = true;
                string sizeField = "";
                // In vertical mode the size placeholder becomes a single Size column named 尺码,
                // because sizes become rows in tbResult2.
                if (IsVertical)
                {
                    sizeField += "t1.Size 尺码";
                }
                else
                {                  
                    // 采购
                    sizeField += SizeField.GetSizeSinglSumField(intSizeCount, "t1.采购$", "采购$");
                    sizeField = sizeField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.到货通知$", "到货通知$");
                    // 通知单欠数
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        // Derived per-size columns are appended to the end of the select list, not
                        // at the placeholder. 通知单欠数$S{i} = 采购 - 到货通知, with ISNULL because each
                        // temp row fills only its own category. With intSizeCount = 3 this adds
                        // three columns, S1 to S3.
                        resultSql += string.Format(",SUM(-ISNULL(t1.到货通知$S{0},0)+ISNULL(t1.采购$S{0},0)) 通知单欠数$S{0}", i);
                    }
                   
                    sizeField = sizeField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.厂家来货$", "厂家来货$");
                    sizeField = sizeField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.渠道采购收货$", "渠道采购收货$");
                    sizeField = sizeField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.采购退货$", "采购退货$");
                    sizeField = sizeField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.渠道采购退货$", "渠道采购退货$");
                    sizeField = sizeField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.净收货$", "净收货$");
                    // 采购未交数
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        // 欠数$S{i} is purchased minus net received per size; for a purchase of 5
                        // and net receipts of 3 in S2 it gives 2.
                        resultSql += string.Format(",SUM(-ISNULL(t1.净收货$S{0},0)+ISNULL(t1.采购$S{0},0)) 欠数$S{0}", i);
                    }
                    
                    sizeField = sizeField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.在仓库数$", "在仓库数$");
                    sizeField = sizeField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.实际欠数$", "实际欠数$");
                }
                // The per-size columns for each category replace the placeholder in order. The two
                // derived column sets stay at the end of the select list.
                resultSql = resultSql.Replace("#尺码#", sizeField);
            }
            // 数量
            if (resultSql.Contains("#数量#"))
            {
                string numField = "";
                // Quantity totals per category. 通知单欠数$数量 is purchased minus notified and 欠数$数量 is
                // purchased minus net received: with 10 purchased, 8 notified and 6 net received
                // they are 2 and 4.
                numField += "sum(t1.采购$数量) as 采购$数量,sum(t1.到货通知$数量) as 到货通知$数量 \n ";
                // 通知单欠数
                numField += ",SUM(-ISNULL(t1.到货通知$数量,0)+ISNULL(t1.采购$数量,0)) 通知单欠数$数量";
                numField += ",sum(t1.厂家来货$数量) as 厂家来货$数量";
                numField += ",sum(ISNULL(t1.渠道采购收货$数量,0)) as 渠道采购收货$数量";
                numField += ",sum(t1.采购退货$数量) as 采购退货$数量\n ";
                numField += ",sum(ISNULL(t1.渠道采购退货$数量,0)) as 渠道采购退货$数量";
                numField += ",sum(t1.净收货$数量) as 净收货$数量 ";

                // 采购未交数
                numField += ",SUM(-ISNULL(t1.净收货$数量,0)+ISNULL(t1.采购$数量,0)) 欠数$数量";
                
                // 实际欠数$数量 comes straight from the signed rows, so unlike 欠数$数量 it also subtracts
                // unposted receipts.
                numField += ",sum(t1.在仓库数$数量) as 在仓库数$数量,sum(t1.实际欠数$数量) as 实际欠数$数量";
                resultSql = resultSql.Replace("#数量#", numField);
            }
            // 吊牌额
            if (resultSql.Contains("#吊牌额#"))
            {
                string priceField = "";
                // Tag amounts multiply each category's quantity by the goods' own UnitPrice, not
                // the document prices used for 结算额.
                priceField += "sum(t1.采购$数量*g.UnitPrice) as 采购$吊牌额,sum(t1.到货通知$数量*g.UnitPrice) as 到货通知$吊牌额";
                priceField += ",sum(t1.厂家来货$数量*g.UnitPrice) as 厂家来货$吊牌额,sum(t1.采购退货$数量*g.UnitPrice) as 采购退货$吊牌额";
                // 欠数$吊牌额 multiplies the difference of the two quantity sums by g.UnitPrice after
                // summing, not inside the aggregate.
                priceField += ",sum(t1.净收货$数量*g.UnitPrice) as 净收货$吊牌额, (sum(t1.采购$数量)-sum(t1.净收货$数量))*g.UnitPrice as 欠数$吊牌额";
                priceField += ",sum(t1.渠道采购收货$数量*g.UnitPrice) as 渠道采购收货$吊牌额,sum(t1.渠道采购退货$数量*g.UnitPrice) as 渠道采购退货$吊牌额";
                resultSql = resultSql.Replace("#吊牌额#", priceField);
            }
            // 结算额
            if (resultSql.Contains("#结算额#"))
            {
                string balanceAmountField = "";
                // Settlement amounts are summed from the document-priced columns filled by the
                // insert steps. 欠数$结算额 is purchase amount minus net received amount; arrival
                // notices and warehouse counts have no amount.
                balanceAmountField += "sum(t1.采购$结算额) as 采购$结算额";                
                balanceAmountField += ",sum(t1.厂家来货$结算额) as 厂家来货$结算额,sum(t1.采购退货$结算额) as 采购退货$结算额";
                balanceAmountField += ",sum(t1.净收货$结算额) as 净收货$结算额,sum(t1.采购$结算额)-sum(t1.净收货$结算额) as 欠数$结算额";
                balanceAmountField += ",sum(t1.渠道采购收货$结算额) as 渠道采购收货$结算额,sum(t1.渠道采购退货$结算额) as 渠道采购退货$结算额";
                resultSql = resultSql.Replace("#结算额#", balanceAmountField);
            }            

            // A purchase-price column in the output needs PurchaseGoods, so this flag triggers the
            // pg join below.
            if (resultSql.Contains("采购价"))
            {
                IsHasPurPrice = true;
            }

            // Horizontal mode aggregates the temp table directly; the vertical branch first builds
            // a per-size row table.
            if (!IsVertical)
            {
                sb.Length = 0;
                sb.AppendLine("select " + resultSql);
                // __SizeClass__ is appended to every output row; MIN is used because the column
                // must be an aggregate in a grouped select.
                sb.AppendLine(",MIN(g.Size_Class) AS __SizeClass__");
                sb.AppendLine("into " + tbResult1);
                sb.AppendFormat("from {0} t1 \n", tbTempResult);
                sb.AppendLine("inner join Purchase pur on pur.Purchase_ID=t1.Purchase_ID");
                sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
                // The inner joins drop temp rows whose goods, goods-colour pair, purchase or
                // purchase supplier cannot be found. s1 is a left join, so goods without a
                // matching supplier of their own still appear.
                sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
                sb.AppendLine("inner join Supply s on s.Supply_No=pur.Supply_No");
                sb.AppendLine("left join Supply s1 on s1.Supply_No=g.Supply_No");
                // The join matches only on Purchase_ID and Goods_No, so a purchase with several
                // PurchaseGoods lines for one goods joins to each of them.
                if (IsHasPurPrice || resultSql.Contains("交货日期"))
                {
                    sb.AppendLine("inner join PurchaseGoods pg on pg.Purchase_ID=t1.Purchase_ID and pg.Goods_No=t1.Goods_No");
                }
                // The supplier filter is applied only here, to the purchase order's supplier s,
                // after all steps have run.
                sb.AppendLine(" where exists (select 1 from " + dtSupplyFilter + " sup where sup.id=s.supply_No)");
                // GroupItem and OrderItem are inserted verbatim, so they must already contain
                // their GROUP BY and ORDER BY keywords or be empty.
                sb.AppendLine(outItemHelper.GroupItem);
                sb.AppendLine(outItemHelper.OrderItem);
                da.ExecuteNonQuery(sb.ToString());                
            }
            else
            {
                // Second temp table that holds one row per source row and size slot in vertical
                // mode.
                string tbResult2 = Generic.GetTmpTableName();

                sb.Length = 0;
                // SELECT ... INTO ... WHERE 1=0 copies only the column layout of tbTempResult,
                // with no rows.
                sb.AppendLine("SELECT Purchase_ID,Goods_No,PuReturn_date,ColorID,Long");
                // Size is created with the type of Goods_No and later receives DictSize.Size
                // values.
                sb.AppendLine(",Goods_No Size");

                sb.AppendLine(",采购$数量");
                sb.AppendLine(",采购$结算额");
               
                sb.AppendLine(",到货通知$数量");               

                sb.AppendLine(",厂家来货$数量");             
                sb.AppendLine(",厂家来货$结算额");    

                sb.AppendLine(",采购退货$数量");
                sb.AppendLine(",采购退货$结算额");

                sb.AppendLine(",净收货$数量");               
                sb.AppendLine(",净收货$结算额");

                sb.AppendLine(",在仓库数$数量");
                sb.AppendLine(",实际欠数$数量");

                sb.AppendLine(",渠道采购收货$数量");              
                sb.AppendLine(",渠道采购收货$结算额");
                
                sb.AppendLine(",渠道采购退货$数量");                
                sb.AppendLine(",渠道采购退货$结算额");
                sb.AppendFormat("into {0} \n",tbResult2);

                sb.AppendLine("from " + tbTempResult);
                // The false condition guarantees the new table starts empty.
                sb.AppendLine(" WHERE 1=0");
                da.ExecuteNonQuery(sb.ToString());

                // One insert per size slot. Each takes the slot's quantity from every category and
                // prices it at that category's average unit amount.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Length = 0;
                    sb.AppendFormat("INSERT INTO {0}  \n", tbResult2);
                    sb.AppendLine("( Purchase_ID,Goods_No,PuReturn_date,ColorID,Long,Size");
                    sb.AppendLine(",采购$数量");                   
                    sb.AppendLine(",采购$结算额");

                    sb.AppendLine(",到货通知$数量");                   

                    sb.AppendLine(",厂家来货$数量");                    
                    sb.AppendLine(",厂家来货$结算额");

                    sb.AppendLine(",采购退货$数量");
                    sb.AppendLine(",采购退货$结算额");

                    sb.AppendLine(",净收货$数量");                   
                    sb.AppendLine(",净收货$结算额");
                    
                    sb.AppendLine(",在仓库数$数量");
                    sb.AppendLine(",实际欠数$数量");
                   
                    sb.AppendLine(",渠道采购收货$数量");                   
                    sb.AppendLine(",渠道采购收货$结算额");
                    
                    sb.AppendLine(",渠道采购退货$数量");                   
                    sb.AppendLine(",渠道采购退货$结算额");
                    sb.AppendLine(")");
                    sb.AppendLine("SELECT ");
                    sb.AppendLine("a.Purchase_ID,a.Goods_No,a.PuReturn_date,a.ColorID,a.Long,DS.Size ");
                    sb.AppendFormat(",sum(isnull(a.采购$S{0},0)) \n", i);
                    
                    // The unit amount is 结算额 divided by 数量, or 0 when the quantity is zero or
                    // null, times the slot's quantity. Amount 500 over 10 units gives 50, so 4
                    // units in this slot give 200.
                    sb.AppendFormat(",sum(CASE WHEN ISNULL(a.采购$数量,0)=0 THEN 0 ELSE ISNULL(a.采购$结算额,0)/ISNULL(a.采购$数量,0) END * isnull(a.采购$S{0},0)) \n", i);
                   
                    sb.AppendFormat(",sum(isnull(a.到货通知$S{0},0)) \n", i);
                   
                    sb.AppendFormat(",sum(isnull(a.厂家来货$S{0},0)) \n", i);
                    sb.AppendFormat(",sum(CASE WHEN ISNULL(a.厂家来货$数量,0)=0 THEN 0 ELSE ISNULL(a.厂家来货$结算额,0)/ISNULL(a.厂家来货$数量,0) END * isnull(a.厂家来货$S{0},0)) \n", i);
                  
                    sb.AppendFormat(",sum(isnull(a.采购退货$S{0},0)) \n", i);
                    sb.AppendFormat(",sum(CASE WHEN ISNULL(a.采购退货$数量,0)=0 THEN 0 ELSE ISNULL(a.采购退货$结算额,0)/ISNULL(a.采购退货$数量,0) END * isnull(a.采购退货$S{0},0)) \n", i);
                  
                    sb.AppendFormat(",sum(isnull(a.净收货$S{0},0)) \n", i);
                    sb.AppendFormat(",sum(CASE WHEN ISNULL(a.净收货$数量,0)=0 THEN 0 ELSE ISNULL(a.净收货$结算额,0)/ISNULL(a.净收货$数量,0) END * isnull(a.净收货$S{0},0)) \n", i);

                    sb.AppendFormat(",sum(isnull(a.在仓库数$S{0},0)) \n", i);
                    sb.AppendFormat(",sum(isnull(a.实际欠数$S{0},0)) \n", i);

                    sb.AppendFormat(",sum(isnull(a.渠道采购收货$S{0},0)) \n", i);
                  
                    sb.AppendFormat(",sum(CASE WHEN ISNULL(a.渠道采购收货$数量,0)=0 THEN 0 ELSE ISNULL(a.渠道采购收货$结算额,0)/ISNULL(a.渠道采购收货$数量,0) END * isnull(a.渠道采购收货$S{0},0)) \n", i);
                    
                    sb.AppendFormat(",sum(isnull(a.渠道采购退货$S{0},0)) \n", i);                   
                    sb.AppendFormat(",sum(CASE WHEN ISNULL(a.渠道采购退货$数量,0)=0 THEN 0 ELSE ISNULL(a.渠道采购退货$结算额,0)/ISNULL(a.渠道采购退货$数量,0) END * isnull(a.渠道采购退货$S{0},0)) \n", i);
                    
                    sb.AppendFormat("FROM {0} a \n", tbTempResult);
                    sb.AppendLine("INNER JOIN Goods G ON G.Goods_No=a.Goods_No");
                    // DictSize maps slot S{i} of the goods' size class to a size name. Goods with
                    // no DictSize entry for this slot get no row for it, because this is an inner
                    // join.
                    sb.AppendFormat("INNER JOIN DictSize DS ON G.Size_Class=DS.Size_Class AND DS.FieldName='S{0}' \n", i);
                    // Grouping by DS.Size collapses the rows that fall in the same purchase,
                    // goods, colour, Long, return date and size.
                    sb.AppendLine(" group by a.Purchase_ID,a.Goods_No,a.PuReturn_date,a.ColorID,a.Long,DS.Size ");
                    da.ExecuteNonQuery(sb.ToString());
                }
                sb.Length = 0;
                sb.AppendLine("select " + resultSql);
                sb.AppendLine(",MIN(g.Size_Class) AS __SizeClass__");
                sb.AppendLine("into " + tbResult1);
                sb.AppendFormat("from {0} t1 \n", tbResult2);
                sb.AppendLine("inner join Purchase pur on pur.Purchase_ID=t1.Purchase_ID");
                sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
                sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
                sb.AppendLine("inner join Supply s on s.Supply_No=pur.Supply_No");
                sb.AppendLine("left join Supply s1 on s1.Supply_No=g.Supply_No");
                if (IsHasPurPrice || resultSql.Contains("交货日期"))
                {
                    sb.AppendLine("inner join PurchaseGoods pg on pg.Purchase_ID=t1.Purchase_ID and pg.Goods_No=t1.Goods_No");
                }
                sb.AppendLine(" where exists (select 1 from " + dtSupplyFilter + " sup where sup.id=s.supply_No)");
                // GroupItem carries its own GROUP BY keyword when present. If it is empty and
                // sizes are shown, a bare GROUP BY t1.Size is written; otherwise t1.Size is
                // appended to it, so each size stays a separate output row.
                if (bHasSizeField && string.IsNullOrEmpty(outItemHelper.GroupItem))
                {
                    sb.AppendLine("GROUP BY t1.Size");
                }
                else if (bHasSizeField && !string.IsNullOrEmpty(outItemHelper.GroupItem))
                {
                    sb.AppendLine(outItemHelper.GroupItem + ",t1.Size");
                }
                else
                {
                    sb.AppendLine(outItemHelper.GroupItem);
                }
                sb.AppendLine(outItemHelper.OrderItem);
                da.ExecuteNonQuery(sb.ToString());
            }

            // The final temp table is turned into the returned paged DataSet on the same
            // connection.
            DataSet ds = Generic.BuildPageDataTable(da, tbResult1);
            return ds;
        }

        #region 点击详情处理，这里每次的查询语句都是一样的，所以建一个pubic方法来共用.
        /// <summary>
        /// Drill-down for one report cell. detailType "Purchase", "Arrival", "PuReceipt" or
        /// "PuReturn" selects which document query runs, filtered by supplier, goods, colour and
        /// Long. Returns that query's first table and releases the connection in finally.
        /// </summary>
        public DataTable GetSecondDetail(string SupplyID, string goodsNo, string colorID, string Long, string detailType)
        {
            // After Calculate, da is already null, so this method normally opens its own
            // connection; the finally block closes it again.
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
            DataSet dsDate = null;
            try
            {

           
            // Only the four listed detailType strings select a query; the comparison is exact and
            // case-sensitive.
            if (detailType == "Purchase")
                dsDate = GetPurchaseDetail(SupplyID, goodsNo, colorID, Long);
            else if (detailType == "Arrival")
                dsDate = GetArrivalDetail(SupplyID, goodsNo, colorID, Long);
            else if (detailType == "PuReceipt")
                dsDate = GetPuReceiptDetail(SupplyID, goodsNo, colorID, Long);
            else if (detailType == "PuReturn")
                dsDate = GetPuReturnDetail(SupplyID, goodsNo, colorID, Long);
            // Each detail query returns a DataSet from ExecuteQueryDataSet; only its first table
            // is passed back.
            return dsDate.Tables[0];
            }
            finally
            {
                // Releasing here means each GetSecondDetail call opens and closes its own
                // connection.
                ReleaseConnection();
            }
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal: O'Brien
        /// becomes O''Brien. Null is returned unchanged.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Lists posted purchase order lines with supplier, operator and poster names and per-size
        /// quantities with a 合计 total. Unlike the main report, it applies no date, Flag or
        /// filter-table conditions, only the non-blank arguments.
        /// </summary>
        private DataSet GetPurchaseDetail(string SupplyID, string goodsNo, string colorID, string Long)
        {
            sb.Length = 0;

            // 采购
            sb.AppendLine("select  g.size_Class AS Size_Class,A.Purchase_ID AS 采购单,a.Supply_No 供应商编号,sp.Supply_Na AS 供应商名称,Convert(varchar(10),a.Purch_Date,120) AS 收货日期");
            // [Right] is joined twice, once for the operator and once for the poster; both are
            // left joins, so a document whose user is missing still appears with a null name.
            sb.AppendLine(",a.Operator 操作员编号,r.UserName AS 操作员名称 ,a.PostUser 审核人编号,rg.UserName 审核人姓名");
            sb.AppendLine(",b.Goods_No AS 货号,g.Goods_Name AS 货品名称,C.ColorID AS 颜色编号,E.Color AS 颜色描述,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            // AppendFormat adds no newline, which is why the next fragment begins with a space
            // before FROM.
            sb.AppendFormat(",{0} AS 合计", SizeField.GetSizeSumField(intSizeCount, "c."));

            // Every FROM, JOIN and filter fragment in the detail queries starts with a space for
            // the same reason: some preceding fragments end without a newline.
            sb.AppendLine(" FROM Purchase a");
            sb.AppendLine(" INNER JOIN PurchaseGoods b on a.Purchase_ID=b.Purchase_ID");
            sb.AppendLine(" INNER JOIN PurchaseDetail c on b.PurchaseGoodsID=c.PurchaseGoodsID");
            sb.AppendLine(" INNER JOIN Goods g ON b.Goods_No = g.Goods_No ");
            sb.AppendLine(" INNER JOIN DictColor E ON C.ColorID = E.ColorID ");
            sb.AppendLine(" INNER JOIN Supply sp ON A.Supply_No=sp.Supply_No  ");
            sb.AppendLine(" LEFT JOIN [Right] r ON A.Operator = r.UserNo  ");
            sb.AppendLine(" LEFT JOIN [Right] rg ON A.PostUser = rg.UserNo  ");
            sb.AppendLine(" where a.Posted=1");
            // Trim is called on each argument, so none may be null. A blank or whitespace-only
            // value skips that filter, while a non-blank value is escaped untrimmed.
            if (!string.IsNullOrEmpty(SupplyID.Trim()))
            {
                sb.AppendFormat(" AND a.Supply_No = '{0}'", SqlEscape(SupplyID));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlEscape(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlEscape(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlEscape(Long));
            }
            // Every non-aggregated select column appears in the group list. Convert with style 120
            // into varchar(10) keeps only the yyyy-mm-dd part of the date, so documents are
            // grouped by day.
            sb.AppendLine(" group by g.size_Class,A.Purchase_ID,Convert(varchar(10),A.Purch_Date,120),r.UserName,rg.UserName");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,E.Color,c.Long,a.Supply_No,sp.Supply_Na,a.Operator,a.PostUser");
            DataSet dsRet = da.ExecuteQueryDataSet(sb.ToString());            
            return dsRet;
        }

        /// <summary>
        /// Lists posted arrival notices of Type 1 or 2 with warehouse, supplier and user names and
        /// per-size quantities. Filtering uses the notice's own Supply_No, not the purchase
        /// order's.
        /// </summary>
        private DataSet GetArrivalDetail(string SupplyID, string goodsNo, string colorID, string Long)
        {
            sb.Length = 0;

            // 到货取 到货明细
            sb.AppendLine("select  g.size_Class AS Size_Class,A.ArrivalID AS 到货通知单号,a.Supply_No 供应商编号,sp.Supply_Na AS 供应商名称");
            sb.AppendLine(",A.Warehouse_No AS 仓库编号,w.Warehouse_Na AS 仓库名称,Convert(varchar(10),a.esti_Date,120) AS 到货通知日期");
            sb.AppendLine(",a.Operator 操作员编号,r.UserName AS 操作员名称 ,a.PostUser 审核人编号,rg.UserName 审核人姓名");
            sb.AppendLine(",b.Goods_No AS 货号,g.Goods_Name AS 货品名称,C.ColorID AS 颜色编号,E.Color AS 颜色描述,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计", SizeField.GetSizeSumField(intSizeCount, "c."));   

            // 采购  到货
            sb.AppendLine(" FROM Arrival a");
            sb.AppendLine(" INNER JOIN ArrivalGoods b on a.ArrivalID=b.ArrivalID");
            sb.AppendLine(" INNER JOIN ArrivalDetail c on b.ArrivalGoodsID=c.ArrivalGoodsID");
            sb.AppendLine(" INNER JOIN Goods g ON b.Goods_No = g.Goods_No ");
            sb.AppendLine(" INNER JOIN DictColor E ON C.ColorID = E.ColorID ");
            sb.AppendLine(" INNER JOIN Supply sp ON A.Supply_No=sp.Supply_No  ");
            sb.AppendLine(" INNER JOIN Warehouse w ON A.Warehouse_No = w.Warehouse_No ");
            sb.AppendLine(" LEFT JOIN [Right] r ON A.Operator = r.UserNo  ");
            sb.AppendLine(" LEFT JOIN [Right] rg ON A.PostUser = rg.UserNo  ");
            // The Type condition matches GetArrivalBy1, so the drill-down covers the same notice
            // types as the 到货通知 column.
            sb.AppendLine(" where a.Posted=1 AND a.Type in (1,2)");            
            if (!string.IsNullOrEmpty(SupplyID.Trim()))
            {
                sb.AppendFormat(" AND a.Supply_No = '{0}'", SqlEscape(SupplyID));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlEscape(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlEscape(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlEscape(Long));
            }
            sb.AppendLine(" group by g.size_Class,A.ArrivalID,Convert(varchar(10),A.esti_Date,120),r.UserName,rg.UserName,A.Warehouse_No");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,E.Color,c.Long,a.Supply_No,sp.Supply_Na,a.Operator,a.PostUser,w.Warehouse_Na");
            DataSet dsRet = da.ExecuteQueryDataSet(sb.ToString());            
            return dsRet;
        }

        /// <summary>
        /// Lists posted Type 1 supplier receipts, using the same column layout as the arrival
        /// detail. Unposted receipts, which the report counts in 在仓库数, are not included.
        /// </summary>
        private DataSet GetPuReceiptDetail(string SupplyID, string goodsNo, string colorID, string Long)
        {
            sb.Length = 0;
            // 厂家
            sb.AppendLine("select  g.size_Class AS Size_Class,A.PuReceiptID AS 厂家来货单号,a.Supply_No 供应商编号,sp.Supply_Na AS 供应商名称");
            sb.AppendLine(",A.Warehouse_No AS 仓库编号,w.Warehouse_Na AS 仓库名称,Convert(varchar(10),a.Receipt_Date,120) AS 厂家来货日期");
            sb.AppendLine(",a.Operator 操作员编号,r.UserName AS 操作员名称 ,a.PostUser 审核人编号,rg.UserName 审核人姓名");
            sb.AppendLine(",b.Goods_No AS 货号,g.Goods_Name AS 货品名称,C.ColorID AS 颜色编号,E.Color AS 颜色描述,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计", SizeField.GetSizeSumField(intSizeCount, "c."));            

            sb.AppendLine(" FROM PuReceipt a");
            sb.AppendLine(" INNER JOIN PuReceiptGoods b on a.PuReceiptID=b.PuReceiptID");
            sb.AppendLine(" INNER JOIN PuReceiptDetail c on b.PuReceiptGoodsID=c.PuReceiptGoodsID");
            sb.AppendLine(" INNER JOIN Goods g ON b.Goods_No = g.Goods_No ");
            sb.AppendLine(" INNER JOIN DictColor E ON C.ColorID = E.ColorID ");
            sb.AppendLine(" INNER JOIN Supply sp ON A.Supply_No=sp.Supply_No  ");
            sb.AppendLine(" INNER JOIN Warehouse w ON A.Warehouse_No = w.Warehouse_No ");
            sb.AppendLine(" LEFT JOIN [Right] r ON A.Operator = r.UserNo  ");
            sb.AppendLine(" LEFT JOIN [Right] rg ON A.PostUser = rg.UserNo  ");
            // Posted=1 matches GetPuReceiptBy1Posted, the step that fills 厂家来货.
            sb.AppendLine(" where a.Posted=1 AND a.Type=1");            
            if (!string.IsNullOrEmpty(SupplyID.Trim()))
            {
                sb.AppendFormat(" AND a.Supply_No = '{0}'", SqlEscape(SupplyID));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlEscape(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlEscape(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlEscape(Long));
            }
            sb.AppendLine(" group by g.size_Class,A.PuReceiptID,Convert(varchar(10),A.Receipt_Date,120),r.UserName,rg.UserName,A.Warehouse_No");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,E.Color,c.Long,a.Supply_No,sp.Supply_Na,a.Operator,a.PostUser,w.Warehouse_Na");
            DataSet dsRet = da.ExecuteQueryDataSet(sb.ToString());
            
            return dsRet;
        }

        /// <summary>
        /// Lists posted purchase returns with warehouse, supplier and user names and per-size
        /// quantities, dated by Receipt_Date, the same column GetPuReturn uses for PuReturn_Date.
        /// </summary>
        private DataSet GetPuReturnDetail(string SupplyID, string goodsNo, string colorID, string Long)
        {
            sb.Length = 0;
            //采购退货  
            sb.AppendLine("select  g.size_Class AS Size_Class,A.PuReturnID AS 采购退货单号,a.Supply_No 供应商编号,sp.Supply_Na AS 供应商名称");
            sb.AppendLine(",A.Warehouse_No AS 仓库编号,w.Warehouse_Na AS 仓库名称,Convert(varchar(10),a.Receipt_Date,120) AS 采购退货日期");
            sb.AppendLine(",a.Operator 操作员编号,r.UserName AS 操作员名称 ,a.PostUser 审核人编号,rg.UserName 审核人姓名");
            sb.AppendLine(",b.Goods_No AS 货号,g.Goods_Name AS 货品名称,C.ColorID AS 颜色编号,E.Color AS 颜色描述,c.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS 合计", SizeField.GetSizeSumField(intSizeCount, "c."));            

            sb.AppendLine(" FROM PuReturn a");
            sb.AppendLine(" INNER JOIN PuReturnGoods b on a.PuReturnID=b.PuReturnID");
            sb.AppendLine(" INNER JOIN PuReturnDetail c on b.PuReturnGoodsID=c.PuReturnGoodsID");
            sb.AppendLine(" INNER JOIN Goods g ON b.Goods_No = g.Goods_No ");
            sb.AppendLine(" INNER JOIN DictColor E ON C.ColorID = E.ColorID ");
            sb.AppendLine(" INNER JOIN Supply sp ON A.Supply_No=sp.Supply_No  ");
            sb.AppendLine(" INNER JOIN Warehouse w ON A.Warehouse_No = w.Warehouse_No ");
            sb.AppendLine(" LEFT JOIN [Right] r ON A.Operator = r.UserNo  ");
            sb.AppendLine(" LEFT JOIN [Right] rg ON A.PostUser = rg.UserNo  ");
            // No Type condition is applied, matching GetPuReturn, which counts every posted
            // return.
            sb.AppendLine(" where a.Posted=1 ");
           
            if (!string.IsNullOrEmpty(SupplyID.Trim()))
            {
                sb.AppendFormat(" AND a.Supply_No = '{0}'", SqlEscape(SupplyID));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", SqlEscape(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", SqlEscape(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", SqlEscape(Long));
            }
            sb.AppendLine(" group by g.size_Class,A.PuReturnID,Convert(varchar(10),A.Receipt_Date,120),r.UserName,rg.UserName,A.Warehouse_No");
            sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,E.Color,c.Long,a.Supply_No,sp.Supply_Na,a.Operator,a.PostUser,w.Warehouse_Na");
            DataSet dsRet = da.ExecuteQueryDataSet(sb.ToString());          
            return dsRet;
        }
        #endregion
    }
}
