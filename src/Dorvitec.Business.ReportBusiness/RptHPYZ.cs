/*
 * Builds a per-goods stock-and-movement report by filling one staging table from many
 * posted-document sources, then shaping it with caller-chosen output expressions, and also answers
 * drill-down requests for single cells. Calculate opens one connection, builds a goods filter
 * table and reads the output-item definition. pssOpenData then creates an empty staging table
 * keyed by Goods_No, ColorID and Long, and runs only the fill steps whose column names appear in
 * the output-item text. Each fill step inserts its own rows into that table, so the same key can
 * appear many times, once per source. GetResultData then selects, groups and orders those rows
 * into the result, and a size-class table is attached to it. GetSecondDetail runs separately and
 * returns the document lines behind one report cell, chosen by the Type column name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Dorvitec.DB;
using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Holds the connection, the goods filter table name and the staging table name as instance
    /// state, so Calculate and later GetSecondDetail calls on the same object share them; the two
    /// set-only properties must be assigned before Calculate.
    /// </summary>
    public class RptHPYZ
    {
        #region Private Mebmer
        /// <summary>
        /// One shared builder for the statement being built; each fill method resets it with Length
        /// = 0 before appending, so statements never carry text over from the previous step.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Name of the goods filter table (single column ID) that every fill query checks with
        /// Exists; GetCStockDetail and GetStockDetail overwrite it with a one-row table for their
        /// single goods number.
        /// </summary>
        private string dtGoodsTable = "";
        private string tbTempResult = "";

        /// <summary>
        /// Condition set supplied by the caller; InitData reads its optional "GoodsFilter" table
        /// and its "OutItem" table.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// SIZE组数量
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();

        /// <summary>
        /// Data access object with a manually managed connection; every statement in this class,
        /// including the StockHelper calls that receive it, runs through this one instance.
        /// </summary>
        private DataAccess da;
        private OutItemHelper outItemHelper;
        #endregion

        #region Public Property
        /// <summary>
        /// Set-only; InitData dereferences it, so it must be assigned before Calculate runs.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// Set-only; passed to Generic.GetGoodsFilterByRight together with the goods filter so the
        /// filter table is built for this user.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion

        #region Interface Methods

        /// <summary>
        /// 初始化类
        /// </summary>
        private void InitData()
        {
            // A new DataAccess is created on each Calculate, replacing any previous one held in
            // the field.
            da = new DataAccess();
            // With ManualConnection on, the connection opened below is reused by all following
            // statements instead of each call opening its own, so tables created by one step stay
            // reachable from the next on the same connection.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // Only opens when the new connection is closed, so an already open connection is not
            // opened a second time.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //生成商品过滤表
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                // The caller's GoodsFilter rows narrow the goods set; the returned value is a
                // table name, later used in every Exists(select 1 ... where ID=...) clause.
                dtGoodsTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                // Without a GoodsFilter table, null is passed, and the goods set depends only on
                // what the user is allowed to see.
                dtGoodsTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table's ID column because each fill query probes it once per
            // grouped document row through Exists.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtGoodsTable));

            //创建输出项目
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算函数
        /// </summary>
        public DataSet Calculate()
        {
            // InitData must run first: pssOpenData needs the open connection, the goods filter
            // table and outItemHelper that it sets up.
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 数据处理
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            // A fresh builder is assigned here; the fill methods then reset its length before each
            // statement.
            sb = new StringBuilder();
            // The output-item text is both the select list used later by GetResultData and the
            // switch for which sources to read below; the checks are plain substring tests on it.
            string strOutItem = outItemHelper.OutItem;
            // The staging table name is kept in the field as well as passed down, so every fill
            // step writes into the same table.
            tbTempResult = Generic.GetTmpTableName();
            // The staging table must exist before any insert below, because every fill step uses
            // insert into with an explicit column list.
            CreateTempTable(tbTempResult);
            
            //取采购数据
            if (strOutItem.Contains("采购数") || strOutItem.Contains("未达数"))
            {
                // Purchases feed both 采购数 and 未达数; 未达数 is finished by the receipt and return
                // steps, which add negative and positive rows for the same key.
                GetPurchase(tbTempResult);
            }
            //取收货数据
            if (strOutItem.Contains("净回货") || strOutItem.Contains("未达数") || strOutItem.Contains("销售") ||
                strOutItem.Contains("厂家来货") || strOutItem.Contains("收批发退货") || strOutItem.Contains ("实际到货日期"))
            {
                // Receipts are read for several items, and also whenever 销售 is asked for, because
                // receipt type 3 with ReturnType 批发 adds a negative row into 销售.
                GetPuReceipt(tbTempResult);
            }
            //取退货数据
            if (strOutItem.Contains("净回货") || strOutItem.Contains("未达数") || strOutItem.Contains("采购退货"))
            {
                // Supplier returns feed 净回货 as a negative amount and 未达数 as a positive amount, so
                // both totals need this step as well as the receipt step.
                PuReturn(tbTempResult);
            }
            //取出货数据
            if (strOutItem.Contains("出货") || strOutItem.Contains("销售") || strOutItem.Contains("期货出货") 
                || strOutItem.Contains("现货出货") || strOutItem.Contains("批发出货") || strOutItem.Contains("配货出货") || strOutItem.Contains("终端到货日期"))
            {
                // Deliveries feed 出货 and its splits, 终端到货日期, and 销售 through the Type=1 amount.
                GetDelivery(tbTempResult);
            }
            //取自营零售数据
            if (strOutItem.Contains("销售") || strOutItem.Contains("零售") || strOutItem.Contains("自营零售") || strOutItem.Contains("首次销售日期"))
            {
                // Because the tests are substring matches, any item containing 零售 (including 加盟零售)
                // also runs this step; it writes 销售, 零售, 自营零售 and 首次销售日期.
                GetCheck(tbTempResult);
            }
            //取加盟零售数据
            if ( strOutItem.Contains("加盟零售") || strOutItem.Contains("零售") )
            {
                // Writes 零售 and 加盟零售 only; it never adds to 销售, so 销售 counts only the self-run
                // retail from GetCheck.
                GetCheckL(tbTempResult);
            }
            //取订货数据
            if (strOutItem.Contains("期货订货") || strOutItem.Contains("现货订货"))
            {
                // Both order columns come from one query, split by the order Type value.
                GetOrders(tbTempResult);
            }
            //取库存数据
            if (strOutItem.Contains("库存"))
            {
                // Any item containing 库存 matches, so asking for 总库存, 店铺在途库存 or 仓库在途库存 also runs
                // this three-part stock snapshot.
                GetStock(tbTempResult);
            }

            //自营店铺配货在途数据
            if (strOutItem.Contains("总库存") || strOutItem.Contains("店铺在途库存"))
            {
                // 总库存 is the sum of warehouse, self-run and franchise stock from GetStock plus
                // both in-transit amounts, so asking for it runs this step and the next one too.
                GetCustomerStockForWay(tbTempResult);
            }
            //仓库配货在途数据
            if (strOutItem.Contains("总库存") || strOutItem.Contains("仓库在途库存"))
            {
                // Example: warehouse 40, self-run 10, franchise 5, store in transit 3 and
                // warehouse in transit 2 give five staging rows for one key, and 总库存 adds up to 60
                // once the output sums them.
                GetWarehouseStockForWay(tbTempResult);
            }

            // GetResultData turns the staging rows into the returned DataSet through the output
            // expressions, grouping and ordering.
            DataSet dsResult = GetResultData(tbTempResult);
            // Size-class information for the filtered goods is fetched on the same connection and
            // goes out as an extra table beside the result.
            DataTable dt = Generic.GetSizeTable(da, dtGoodsTable);
            // A DataTable can belong to only one DataSet, so it is detached from any owner first;
            // adding it while still owned would throw.
            if (dt.DataSet != null) dt.DataSet.Tables.Remove(dt);
            dt.TableName = "SizeClass";
            // The table is renamed before the add, so callers find it under "SizeClass" whatever
            // name it came back with.
            dsResult.Tables.Add( dt );
            // Marks all rows unchanged, so callers that look at row state see the returned data as
            // loaded rather than newly added.
            dsResult.AcceptChanges();

            return dsResult;
        }

        private void CreateTempTable(string tbTempResult)
        {
            // Creates the staging table without rows: top 0 with select into copies only the
            // column types, so every date column takes Order_Date's type and every amount column
            // takes Quantity's type.
            sb.Length = 0;
            // Goods_No, ColorID and Long form the key that every fill step writes; none of the
            // fill steps merges rows, they only append.
            sb.AppendLine("select top 0 b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine(",a.Order_Date as 首次销售日期,a.Order_Date as 实际到货日期,a.Order_Date as 终端到货日期");
            sb.AppendLine(",b.Quantity as 采购数,b.Quantity as 净回货,b.Quantity as 未达数");
            sb.AppendLine(",b.Quantity as 销售,b.Quantity as 厂家来货,b.Quantity as 收批发退货");
            sb.AppendLine(",b.Quantity as 采购退货,b.Quantity as 出货,b.Quantity as 期货出货");
            sb.AppendLine(",b.Quantity as 现货出货,b.Quantity as 批发出货,b.Quantity as 配货出货");
            sb.AppendLine(",b.Quantity as 零售,b.Quantity as 自营零售,b.Quantity as 加盟零售");
            sb.AppendLine(",b.Quantity as 期货订货,b.Quantity as 现货订货,b.Quantity as 总库存");
            sb.AppendLine(",b.Quantity as 仓库库存,b.Quantity as 自营库存,b.Quantity as 加盟库存");
            sb.AppendLine(",b.Quantity as 店铺在途库存,b.Quantity as 仓库在途库存");
            // The table name is spliced straight into the statement, so it must be a name valid in
            // SQL Server as produced by Generic.GetTmpTableName.
            sb.AppendLine("into " + tbTempResult);
            // These three tables are listed only to supply column types; because of top 0, joining
            // them without a condition returns no rows.
            sb.AppendLine("from Orders a, OrderGoods b,OrderDetail c ");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 采购数
        /// </summary>
        /// <param name="tbTempResult">临时结果集</param>
        private void GetPurchase(string tbTempResult)
        {
            // Each fill method starts from an empty builder; without this reset the previous
            // statement would run again ahead of this one.
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            // Insert columns match the select list by position, so both size-sum expressions below
            // must stay in the same order as 采购数 and 未达数.
            sb.AppendLine("(Goods_No,ColorID,Long,采购数,未达数)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // The same size total is written into 采购数 and 未达数, so one purchase of 100 starts 未达数
            // at +100 for that key.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from Purchase a");
            sb.AppendLine("inner join PurchaseGoods b on a.Purchase_ID=b.Purchase_ID");
            sb.AppendLine("inner join PurchaseDetail c on b.PurchaseGoodsID=c.PurchaseGoodsID");
            // Only posted purchase documents count.
            sb.AppendLine("where a.Posted=1 ");
            // Keeps only goods present in the filter table built by InitData; the join on
            // b.Goods_No is why the ID index helps.
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            // One row per goods, color and Long per fill step; the GetSizeSumField expression is
            // used directly here, so it has to be valid under this GROUP BY.
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 收货数
        /// </summary>
        /// <param name="tbTempResult">临时结果集</param>
        private void GetPuReceipt(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            // Positional mapping for the five amount columns below: 净回货, 未达数, 销售, 厂家来货, 收批发退货,
            // followed by the date.
            sb.AppendLine("(Goods_No,ColorID,Long,净回货,未达数,销售,厂家来货,收批发退货,实际到货日期)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // 净回货 takes type 1 receipts as positive; GetSizeAddField is the per-row size
            // expression, summed here inside the case.
            sb.AppendFormat(",sum(case when a.[Type]=1 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 未达数 takes type 1 receipts as negative: purchase 100 and receipts 80 leave 未达数 at 100
            // − 80 = 20 before returns are added.
            sb.AppendFormat(",-sum(case when a.[Type]=1 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 销售 takes type 3 receipts whose ReturnType is 批发 as negative, which offsets wholesale
            // deliveries: wholesale shipped 30, returned 4 gives 销售 26 plus retail.
            sb.AppendFormat(",-sum(case when a.[Type]=3 and a.ReturnType='批发' then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 厂家来货 carries the same type 1 total as 净回货, without the later return deduction.
            sb.AppendFormat(",sum(case when a.[Type]=1 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 收批发退货 shows the same type 3 批发 total as a positive amount.
            sb.AppendFormat(",sum(case when a.[Type]=3 and a.ReturnType='批发' then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // min skips the NULLs produced by the else branch, so 实际到货日期 is the earliest type 1
            // receipt date and is NULL when the key has only type 3 rows.
            sb.AppendLine(",min(case when a.[Type]=1 then Receipt_Date else null end ) as 实际到货日期 ");
            sb.AppendLine("from PuReceipt as a with (nolock)   ");
            sb.AppendLine("inner join PuReceiptgoods as b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
            sb.AppendLine("inner join PuReceiptdetail as c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
            // Only receipt types 1 and 3 are read; other types add nothing to any column here.
            sb.AppendLine("where (a.[Type]=1 or a.[Type]=3) and a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 退货数
        /// </summary>
        private void PuReturn(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            // Positional mapping: the negated total goes to 净回货, and the two positive totals go to
            // 未达数 and 采购退货.
            sb.AppendLine("(Goods_No,ColorID,Long,净回货,未达数,采购退货)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // Returns reduce 净回货: receipts 80 and returns 5 give 80 − 5 = 75.
            sb.AppendFormat(",-{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            // Returns raise 未达数 again: purchase 100, receipts 80, returns 5 give 100 − 80 + 5 =
            // 25.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from PuReturn as a with (nolock)   ");
            sb.AppendLine("inner join PuReturnGoods as b with (nolock) on a.PuReturnID=b.PuReturnID ");
            // PuReturnDetail is left-joined, so a goods line without detail rows still forms a
            // group, with NULL ColorID and Long.
            sb.AppendLine("left join PuReturnDetail as c with (nolock) on b.PuReturnGoodsID=c.PuReturnGoodsID ");
            sb.AppendLine("where  a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 出货数
        /// </summary>
        private void GetDelivery(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            // Positional mapping of the six amounts below, followed by 终端到货日期.
            sb.AppendLine("(Goods_No,ColorID,Long,出货,销售,期货出货,现货出货,批发出货,配货出货,终端到货日期)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // 出货 is the total of every row allowed through the where clause, that is delivery
            // types 1 and 2 together.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            // Only type 1 deliveries count toward 销售; the same figure also goes to 批发出货 two lines
            // down.
            sb.AppendFormat(",sum(case when a.[Type]=1 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 期货出货 and 现货出货 split the same rows by Mode; a NULL Mode fails both the = and the <>
            // test, so such rows land in neither column.
            sb.AppendFormat(",sum(case when a.[Mode]='期货' then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum(case when a.[Mode]<> '期货' then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum(case when a.[Type]=1 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 配货出货 is the type 2 part, so 批发出货 + 配货出货 equals 出货 for each key.
            sb.AppendFormat(",sum(case when a.[Type]=2 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // 终端到货日期 is the earliest delivery date among the posted type 1 and 2 deliveries of the
            // key.
            sb.AppendLine(",min(a.Delivery_Date) as 终端到货日期");
            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            // Restricts deliveries to posted types 1 and 2; the type-based case expressions above
            // rely on this.
            sb.AppendLine("where a.Posted=1 and (a.[Type]=1 or a.[Type]=2)");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 零售数据
        /// </summary>
        private void GetCheck(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            // One retail total is written into 销售, 零售 and 自营零售 alike, and the earliest check date
            // goes to 首次销售日期.
            sb.AppendLine("(Goods_No,ColorID,Long,销售,零售,自营零售,首次销售日期)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            // Min over all posted Check rows of the key gives the first sale date; the drill-down
            // GetCheckDate matches on this same date.
            sb.AppendLine(",Min(a.CheckDate) as 首次销售日期");
            sb.AppendLine("from [Check] a");
            sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 加盟零售数据
        /// </summary>
        private void GetCheckL(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            // The franchise retail total goes into 零售 and 加盟零售, so 零售 adds up self-run and
            // franchise retail when both steps run.
            sb.AppendLine("(Goods_No,ColorID,Long,零售,加盟零售)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // Same size total twice, mapped positionally to 零售 then 加盟零售.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from [CheckL] a");
            sb.AppendLine("inner join CheckLGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckLDetail c on b.CheckGoodsID=c.CheckGoodsID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 订单数据
        /// </summary>
        private void GetOrders(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            // Both order columns are filled from one scan of posted orders.
            sb.AppendLine("(Goods_No,ColorID,Long,期货订货,现货订货)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // Orders whose Type equals 期货 go to 期货订货.
            sb.AppendFormat(",sum(case when a.[Type]='期货' then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // Any other non-NULL Type goes to 现货订货; a NULL Type matches neither case and adds 0 to
            // both.
            sb.AppendFormat(",sum(case when a.[Type]<>'期货' then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from Orders a");
            sb.AppendLine("inner join OrderGoods b on a.OrderID=b.OrderID");
            sb.AppendLine("inner join OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }


        /// <summary>
        /// 生成自营和加盟店铺列表
        /// </summary>
        /// <param name="custFilter1"></param>
        /// <param name="custFilter2"></param>
        private void GetCustFilter(string custFilter1, string custFilter2)
        {
            // Builds the customer filter tables used by the stock helper; either name may be
            // blank, and that table is then skipped.
            sb.Clear();
            // Self-run list: customers whose Mathod is 自营 or 专柜.
            if (!string.IsNullOrWhiteSpace(custFilter1))
            {
                // select into creates the table, so the name must not already exist on the
                // connection.
                sb.AppendLine("SELECT Customer_ID INTO " + custFilter1 + " FROM Customer WHERE (Mathod='自营' or Mathod='专柜')");
                // Each list gets an index on Customer_ID, created in the same batch right after
                // the select into.
                sb.AppendLine(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](Customer_ID ASC) ON [PRIMARY]", custFilter1));
            }
            // Franchise list: customers whose Mathod is 代理 or 加盟.
            if (!string.IsNullOrWhiteSpace(custFilter2))
            {
                sb.AppendLine("SELECT Customer_ID INTO " + custFilter2 + " FROM Customer WHERE (Mathod='代理' or Mathod='加盟')");
                sb.AppendLine(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](Customer_ID ASC) ON [PRIMARY]", custFilter2));
            }
            // Both optional parts run as a single batch; this must finish before
            // ReCalcStockByCustomer reads the tables.
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 仓库库存、自营库存、加盟库存
        /// </summary>
        /// <param name="tbTempResult">临时结果集</param>
        private void GetStock(string tbTempResult)
        {
            // Names for the three stock result tables and two customer lists; the helper's ref
            // parameters receive the result names back.
            string tbWarehouse = Generic.GetTmpTableName();
            string tbCustomer = Generic.GetTmpTableName();
            string tbCustomerL = Generic.GetTmpTableName();
            string custFilter1 = Generic.GetTmpTableName();
            string custFilter2 = Generic.GetTmpTableName();

            // The helper works through the same DataAccess, so its tables live on the connection
            // used by the inserts below.
            StockHelper stockHelper = new StockHelper(da);
            // Warehouse stock as of DateTime.Today for the filtered goods, with the filter table's
            // ID column and Warehouse_No given as the keys.
            stockHelper.ReCalcStockByWarehouse( dtGoodsTable, "ID", "Warehouse", "Warehouse_No", DateTime.Today, ref tbWarehouse);
            // The customer lists have to exist before the two customer recalculations that read
            // them.
            GetCustFilter(custFilter1, custFilter2);
            // Self-run and franchise stock are calculated separately with the two customer lists,
            // so each lands in its own column.
            stockHelper.ReCalcStockByCustomer( dtGoodsTable, "ID", custFilter1,"Customer_ID", DateTime.Today, ref tbCustomer);
            stockHelper.ReCalcStockByCustomer(dtGoodsTable, "ID", custFilter2,"Customer_ID", DateTime.Today, ref tbCustomerL);

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult );
            // Every stock part writes its total into 总库存 as well as into its own column; totals
            // come from adding the parts.
            sb.AppendLine("(Goods_No,ColorID,Long,总库存,仓库库存)");
            sb.AppendLine("select b.Goods_No,b.ColorId,b.Long");
            // The stock tables use alias b, so the size sum is built with the "b." prefix.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));
            // Result rows are checked against the goods filter again before they are inserted.
            sb.AppendLine("from " + tbWarehouse + " b");
            sb.AppendFormat("where Exists (select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by b.Goods_No,b.ColorId,b.Long");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            // The self-run part goes to 总库存 and 自营库存.
            sb.AppendLine("(Goods_No,ColorID,Long,总库存,自营库存)");
            sb.AppendLine("select b.Goods_No,b.ColorId,b.Long");
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));
            sb.AppendLine("from " + tbCustomer + " b");
            sb.AppendFormat("where Exists (select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by b.Goods_No,b.ColorId,b.Long");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            // The franchise part goes to 总库存 and 加盟库存.
            sb.AppendLine("(Goods_No,ColorID,Long,总库存,加盟库存)");
            sb.AppendLine("select b.Goods_No,b.ColorId,b.Long");
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));
            sb.AppendLine("from " + tbCustomerL + " b");
            sb.AppendFormat("where Exists (select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by b.Goods_No,b.ColorId,b.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 店铺配货在途库存
        /// </summary>
        /// <param name="tbTempResult"></param>
        private void GetCustomerStockForWay(string tbTempResult)
        {
            // In-transit stock for stores as of today, written by the helper into a table whose
            // name comes back through ref.
            StockHelper stockHelper = new StockHelper(da);
            string tbCusotmerForWay = Generic.GetTmpTableName();
            // Customer_ID keys the store side here; the goods restriction comes from dtGoodsTable
            // being passed to the helper, and no Exists clause is added below.
            stockHelper.ReCalcStockByCustomerForWay(dtGoodsTable, "ID", "Customer", "Customer_ID", DateTime.Today, ref tbCusotmerForWay);

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO " + tbTempResult);
            // Positional mapping: the first size sum goes to 总库存, the second to 店铺在途库存.
            sb.AppendLine("        (Goods_No,ColorID,Long,总库存,店铺在途库存)");
            sb.AppendLine(" SELECT a.Goods_No,a.ColorID,a.Long");
            // The expressions are left unaliased; insert into maps them by position, so names are
            // not needed.
            sb.AppendLine("       ," + SizeField.GetSizeSumField(intSizeCount, "a."));
            sb.AppendLine("       ," + SizeField.GetSizeSumField(intSizeCount, "a."));
            sb.AppendLine(" FROM [" + tbCusotmerForWay + "] a");
            // The bare column names resolve to the single source table, alias a.
            sb.AppendLine(" GROUP BY Goods_No,ColorID,Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 仓库配货在途库存
        /// </summary>
        /// <param name="tbTempResult"></param>
        private void GetWarehouseStockForWay(string tbTempResult)
        {
            StockHelper stockHelper = new StockHelper(da);
            string tbWarehouseForWay = Generic.GetTmpTableName();
            // In-transit stock for warehouses as of today, keyed by Warehouse_No.
            stockHelper.ReCalcStockByWarehouseForWay(dtGoodsTable, "ID", "Warehouse", "Warehouse_No", DateTime.Today, ref tbWarehouseForWay);

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO " + tbTempResult);
            // Same layout as the store step: 总库存 first, then 仓库在途库存.
            sb.AppendLine("        (Goods_No,ColorID,Long,总库存,仓库在途库存)");
            sb.AppendLine(" SELECT a.Goods_No,a.ColorID,a.Long");
            sb.AppendLine("       ," + SizeField.GetSizeSumField(intSizeCount, "a."));
            sb.AppendLine("       ," + SizeField.GetSizeSumField(intSizeCount, "a."));
            sb.AppendLine(" FROM [" + tbWarehouseForWay + "] a");
            sb.AppendLine(" GROUP BY Goods_No,ColorID,Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 生成结果集
        /// </summary>
        /// <param name="tbTempResult"></param>
        private DataSet GetResultData(string tbTempResult)
        {
            // The output-item text becomes the full select list, so it may refer to the aliases a,
            // G, vgc and DC joined below.
            string strOutItem = outItemHelper.OutItem;
            // The shaped result is materialized into a separate table before being read back.
            string tbResult = Generic.GetTmpTableName();

            sb.Length = 0;
            // strOutItem is pasted in as-is, so it must be a valid select list with aggregates for
            // the grouped columns.
            sb.AppendLine("select " + strOutItem);
            sb.AppendLine(" into " + tbResult );
            sb.AppendFormat("from {0} a \n",tbTempResult);
            // Staging rows whose goods number has no Goods row are dropped here.
            sb.AppendLine("inner join Goods G on G.Goods_No=a.Goods_No");
            // The inner join to vGoodsColor also drops rows whose goods/color pair is missing
            // there, including rows with NULL ColorID.
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine("left join DictColor DC ON a.ColorId=DC.ColorId");
            // GroupItem and OrderItem are appended as complete clauses, so they must carry their
            // own group by / order by keywords, or be empty.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());

            // The result table is read back through Generic.BuildPageDataTable, which returns the
            // DataSet passed up to Calculate.
            DataSet dsResult = Generic.BuildPageDataTable(da, tbResult);
            return dsResult;

        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Doubles each single quote so the value can sit inside a '...' literal: AB'C becomes
            // AB''C; null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 获取明细表（二级表）
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        public DataTable GetSecondDetail(string FocusedCellValue, string goodsNo, string colorID, string Long, string Type)
        {
            // Opens its own connection only when Calculate has not run on this instance; otherwise
            // it reuses the one kept from the report run.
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
            // Filter fragments use b. for the goods number and c. for color and Long, matching the
            // aliases in the document-based detail queries.
            string strWhere = "";
            // Each part is added only when its value is non-empty, so an empty key widens the
            // drill-down to all values of that part.
            if (!string.IsNullOrEmpty(goodsNo)) strWhere += string.Format(" and b.Goods_No='{0}' ", SqlText(goodsNo));
            if (!string.IsNullOrEmpty(colorID)) strWhere += string.Format(" and c.ColorID='{0}' ", SqlText(colorID));
            if (!string.IsNullOrEmpty(Long)) strWhere += string.Format(" and c.Long='{0}' ", SqlText(Long));

            DataSet dsResult = null;
            // Type is the clicked column name; each branch tests a different name, so at most one
            // builder runs.
            if (Type == "首次销售日期") dsResult = GetCheckDate(FocusedCellValue, goodsNo, colorID, Long, strWhere);
            if (Type == "采购数") dsResult = GetPurchaseDetail(FocusedCellValue, goodsNo, colorID, Long,strWhere);
            // Six delivery-based columns share one builder, which narrows the rows by Type.
            if (Type == "期货出货" || Type == "现货出货" || Type == "批发出货" || Type == "配货出货" || Type == "出货" || Type == "终端到货日期")
                dsResult = GetDeliveryDetail(FocusedCellValue, goodsNo, colorID, Long,strWhere,Type);
            if (Type == "期货订货" || Type == "现货订货") dsResult = GetOrdersDetail(FocusedCellValue, goodsNo, colorID, Long,strWhere,Type);
            if (Type == "厂家来货" || Type == "实际到货日期") dsResult = GetPuReceipt1Detail(FocusedCellValue, goodsNo, colorID, Long, strWhere,Type);
            if (Type == "采购退货") dsResult = GetPuReturnDetail(FocusedCellValue, goodsNo, colorID, Long,strWhere);
            if (Type == "收批发退货") dsResult = GetPuReceipt3Detail(FocusedCellValue, goodsNo, colorID, Long,strWhere);
            if (Type == "自营零售") dsResult = GetCheckDetail(FocusedCellValue, goodsNo, colorID, Long,strWhere);
            if (Type == "加盟零售") dsResult = GetCheckLDetail(FocusedCellValue, goodsNo, colorID, Long, strWhere);
            if (Type == "自营库存" || Type == "加盟库存") dsResult = GetCStockDetail(FocusedCellValue, goodsNo, colorID, Long,strWhere,Type);
            if (Type == "仓库库存") dsResult = GetStockDetail(FocusedCellValue, goodsNo, colorID, Long, strWhere);
            // Type must be one of the names tested above; otherwise dsResult stays null and this
            // line throws a NullReferenceException.
            return dsResult.Tables[0];
        }

        /// <summary>
        /// 首次销售日期下详细
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        private DataSet GetCheckDate(string FocusedCellValue, string goodsNo, string colorID, string Long, string strWhere)
        {
            StringBuilder strSQL = new StringBuilder();
            strSQL.Length = 0;
            strSQL.AppendLine("select g.size_Class AS Size_Class,a.CheckID as 核销单号,a.CheckDate as 核销日期,a.Customer_ID as 店铺编号,ct.Abbrev as 店铺简称");
            strSQL.AppendLine(",b.Goods_No as 货号,g.Goods_Name as 品名,c.ColorID as 颜色编号,vgc.Color as 颜色说明,c.Long as 内长");
            // Per-size columns from GetSizeSinglSumField, followed by their overall total as 数量.
            strSQL.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            // The total uses the same expression as the report's size sums, so the 数量 values of
            // the rows add up to that total.
            strSQL.AppendFormat(",{0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            strSQL.AppendLine("from [Check] a");
            strSQL.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            strSQL.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
            strSQL.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            strSQL.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            strSQL.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=c.ColorID");
            strSQL.AppendLine("where a.Posted=1");
            // Only checks on exactly the clicked date are listed; the cell text is quoted and left
            // to SQL Server to convert to a date.
            strSQL.AppendFormat ("and a.CheckDate='{0}' \n", SqlText(FocusedCellValue));
            strSQL.AppendLine(strWhere);
            // Grouping by document and key gives one row per check document per goods, color and
            // Long.
            strSQL.AppendLine("group by g.size_Class,a.CheckID ,a.CheckDate ,a.Customer_ID ,ct.Abbrev");
            strSQL.AppendLine(",b.Goods_No ,g.Goods_Name ,c.ColorID ,vgc.Color ,c.Long");            
            DataSet dsResult = da.ExecuteQueryDataSet(strSQL.ToString());
            return dsResult;
        }

        /// <summary>
        /// 采购数下详细
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        private DataSet GetPurchaseDetail(string FocusedCellValue, string goodsNo, string colorID, string Long, string strWhere)
        {
            StringBuilder strSQL = new StringBuilder();
            strSQL.Length = 0;
            // Lists every posted purchase document line for the key; FocusedCellValue is not used
            // in this query.
            strSQL.AppendLine("select g.size_Class AS Size_Class,a.Purchase_ID as 采购单号,a.Purch_Date as 采购日期,a.Supply_No as 供应商编号,s.Supply_Abv as 供应商简称");
            strSQL.AppendLine(",b.Goods_No as 货号,g.Goods_Name as 品名,c.ColorID as 颜色编号,vgc.Color as 颜色说明,c.Long as 内长");
            strSQL.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            strSQL.AppendFormat(",{0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            strSQL.AppendLine("from Purchase a");
            strSQL.AppendLine("inner join PurchaseGoods b on a.Purchase_ID=b.Purchase_ID");
            strSQL.AppendLine("inner join PurchaseDetail c on b.PurchaseGoodsID=c.PurchaseGoodsID");
            strSQL.AppendLine("inner join Supply s on s.Supply_No=a.Supply_No");
            strSQL.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            strSQL.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=c.ColorID");
            // Same posted-only rule as GetPurchase, so the listed quantities add up to the 采购数
            // total.
            strSQL.AppendLine("where a.Posted=1");
            strSQL.AppendLine(strWhere);
            strSQL.AppendLine("group by g.size_Class,a.Purchase_ID ,a.Purch_Date,a.Supply_No ,s.Supply_Abv ");
            strSQL.AppendLine(",b.Goods_No ,g.Goods_Name ,c.ColorID ,vgc.Color ,c.Long");
            DataSet dsResult = da.ExecuteQueryDataSet(strSQL.ToString());
            return dsResult;
        }

        /// <summary>
        /// 出货数下详细
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        private DataSet GetDeliveryDetail(string FocusedCellValue, string goodsNo, string colorID, string Long, string strWhere, string Type)
        {
            StringBuilder strSQL = new StringBuilder();
            strSQL.Length = 0;
            strSQL.AppendLine("select g.size_Class AS Size_Class,a.DeliveryID as 出货单号,a.Delivery_Date as 出货日期,a.Warehouse_No as 仓库编号,w.Warehouse_Na as 仓库名称,a.Customer_ID as 店铺编号,ct.Abbrev as 店铺简称");
            strSQL.AppendLine(",b.Goods_No as 货号,g.Goods_Name as 品名,c.ColorID as 颜色编号,vgc.Color as 颜色说明,c.Long as 内长");
            strSQL.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            strSQL.AppendFormat(",{0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            strSQL.AppendLine("from Delivery a");
            strSQL.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            strSQL.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            strSQL.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            strSQL.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            strSQL.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            strSQL.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=c.ColorID");
            strSQL.AppendLine("where a.Posted=1 ");
            // Both Mode branches keep the types 1/2 limit of GetDelivery; a NULL Mode again
            // matches neither.
            if (Type == "期货出货") strSQL.AppendLine(" and (a.[Type]=1 or a.[Type]=2) and a.Mode='期货'");
            // <> leaves out rows where Mode is NULL, as in the summary query.
            if (Type == "现货出货") strSQL.AppendLine(" and (a.[Type]=1 or a.[Type]=2) and a.Mode<>'期货'");
            if (Type == "批发出货") strSQL.AppendLine(" and a.[Type]=1 ");
            if (Type == "配货出货") strSQL.AppendLine(" and a.[Type]=2 ");
            if (Type == "出货") strSQL.AppendLine(" and (a.[Type]=1 or a.[Type]=2) ");
            // The date drill-down lists types 1 and 2 on the clicked delivery date only.
            if (Type == "终端到货日期")
            {
                strSQL.AppendLine(" and (a.[Type]=1 or a.[Type]=2) ");
                // Matches the exact date shown in the cell, the same minimum that GetDelivery
                // wrote to 终端到货日期.
                strSQL.AppendFormat(" and a.Delivery_Date='{0}' \n",SqlText(FocusedCellValue));
            }
            strSQL.AppendLine(strWhere);
            strSQL.AppendLine("group by g.size_Class,a.DeliveryID ,a.Delivery_Date ,a.Warehouse_No ,w.Warehouse_Na,a.Customer_ID,ct.Abbrev");
            strSQL.AppendLine(",b.Goods_No ,g.Goods_Name ,c.ColorID ,vgc.Color ,c.Long");
            DataSet dsResult = da.ExecuteQueryDataSet(strSQL.ToString());
            return dsResult;
        }

        /// <summary>
        /// 订货数下详细
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        private DataSet GetOrdersDetail(string FocusedCellValue, string goodsNo, string colorID, string Long, string strWhere,string Type)
        {
            StringBuilder strSQL = new StringBuilder();
            strSQL.Length = 0;
            strSQL.AppendLine("select g.size_Class AS Size_Class,a.OrderID as 单号,a.Order_Date as 单据日期,a.Customer_ID as 店铺编号,ct.Abbrev as 店铺简称");
            strSQL.AppendLine(",b.Goods_No as 货号,g.Goods_Name as 品名,c.ColorID as 颜色编号,vgc.Color as 颜色说明,c.Long as 内长");
            strSQL.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            strSQL.AppendFormat(",{0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            strSQL.AppendLine("from Orders a");
            strSQL.AppendLine("inner join OrderGoods b on a.OrderID=b.OrderID");
            strSQL.AppendLine("inner join OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
            strSQL.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            strSQL.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            strSQL.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=c.ColorID");
            strSQL.AppendLine("where a.Posted=1");
            // Same Type split as GetOrders, so the rows add up to the clicked order total.
            if (Type == "期货订货") strSQL.AppendLine("and a.[Type]='期货'");
            // Orders with a NULL Type do not appear under either column.
            if (Type == "现货订货") strSQL.AppendLine("and a.[Type]<>'期货'");
            strSQL.AppendLine(strWhere);
            strSQL.AppendLine("group by g.size_Class,a.OrderID ,a.Order_Date ,a.Customer_ID,ct.Abbrev");
            strSQL.AppendLine(",b.Goods_No ,g.Goods_Name ,c.ColorID ,vgc.Color ,c.Long");
            DataSet dsResult = da.ExecuteQueryDataSet(strSQL.ToString());
            return dsResult;
        }

        /// <summary>
        /// 厂家来货下详细
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="Type"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        private DataSet GetPuReceipt1Detail(string FocusedCellValue, string goodsNo, string colorID, string Long, string strWhere, string Type)
        {
            StringBuilder strSQL = new StringBuilder();
            strSQL.Length = 0;
            strSQL.AppendLine("select g.size_Class AS Size_Class,a.PuReceiptID as 收货单号,a.Receipt_Date as 收货日期,a.Warehouse_No as 仓库编号,w.Warehouse_Na as 仓库名称,a.Supply_No as 供应商编号,s.Supply_Abv as 供应商简称");
            strSQL.AppendLine(",b.Goods_No as 货号,g.Goods_Name as 品名,c.ColorID as 颜色编号,vgc.Color as 颜色说明,c.Long as 内长");
            strSQL.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            strSQL.AppendFormat(",{0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            strSQL.AppendLine("from PuReceipt as a with (nolock)   ");
            strSQL.AppendLine("inner join PuReceiptgoods as b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
            strSQL.AppendLine("inner join PuReceiptdetail as c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
            strSQL.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            strSQL.AppendLine("inner join Supply s on s.Supply_No=a.Supply_No");
            strSQL.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            strSQL.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=c.ColorID");
            // Only posted type 1 receipts, the same rows that make up 厂家来货.
            strSQL.AppendLine(" where a.[Type]=1 and a.Posted=1");
            // For 实际到货日期 the list is cut to receipts on the clicked date, the earliest type 1
            // receipt date from GetPuReceipt.
            if (Type == "实际到货日期") strSQL.AppendFormat(" and a.Receipt_Date='{0}' \n", SqlText(FocusedCellValue));
            strSQL.AppendLine(strWhere);
            strSQL.AppendLine(" group by g.size_Class,a.PuReceiptID ,a.Receipt_Date ,a.Warehouse_No ,w.Warehouse_Na,a.Supply_No,s.Supply_Abv");
            strSQL.AppendLine(",b.Goods_No ,g.Goods_Name ,c.ColorID ,vgc.Color ,c.Long");
            DataSet dsResult = da.ExecuteQueryDataSet(strSQL.ToString());
            return dsResult;
        }

        /// <summary>
        /// 采购退货下详细
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        private DataSet GetPuReturnDetail(string FocusedCellValue, string goodsNo, string colorID, string Long, string strWhere)
        {
            StringBuilder strSQL = new StringBuilder();
            strSQL.Length = 0;
            // Return documents are shown with the same column headings as receipts, and their
            // dates come from PuReturn.Receipt_Date.
            strSQL.AppendLine("select g.size_Class AS Size_Class,a.PuReturnID as 收货单号,a.Receipt_Date as 收货日期,a.Warehouse_No as 仓库编号,w.Warehouse_Na as 仓库名称,a.Supply_No as 供应商编号,s.Supply_Abv as 供应商简称");
            strSQL.AppendLine(",b.Goods_No as 货号,g.Goods_Name as 品名,c.ColorID as 颜色编号,vgc.Color as 颜色说明,c.Long as 内长");
            strSQL.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            strSQL.AppendFormat(",{0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            strSQL.AppendLine("from PuReturn as a with (nolock)   ");
            strSQL.AppendLine("inner join PuReturnGoods as b with (nolock) on a.PuReturnID=b.PuReturnID ");
            // The detail table is left-joined, but the later inner join on vgc.ColorID=c.ColorID
            // drops goods lines without detail rows.
            strSQL.AppendLine("left join PuReturnDetail as c with (nolock) on b.PuReturnGoodsID=c.PuReturnGoodsID ");
            strSQL.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            strSQL.AppendLine("inner join Supply s on s.Supply_No=a.Supply_No");
            strSQL.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            strSQL.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=c.ColorID");
            strSQL.AppendLine("where a.Posted=1");              
            strSQL.AppendLine(strWhere);
            strSQL.AppendLine("group by g.size_Class,a.PuReturnID ,a.Receipt_Date ,a.Warehouse_No ,w.Warehouse_Na,a.Supply_No,s.Supply_Abv");
            strSQL.AppendLine(",b.Goods_No ,g.Goods_Name ,c.ColorID ,vgc.Color ,c.Long");
            DataSet dsResult = da.ExecuteQueryDataSet(strSQL.ToString());
            return dsResult;
        }

        /// <summary>
        /// 收批发退货下详细
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        private DataSet GetPuReceipt3Detail(string FocusedCellValue, string goodsNo, string colorID, string Long, string strWhere)
        {
            StringBuilder strSQL = new StringBuilder();
            strSQL.Length = 0;
            strSQL.AppendLine("select g.size_Class AS Size_Class,a.PuReceiptID as 收货单号,a.Receipt_Date as 收货日期,a.Warehouse_No as 仓库编号,w.Warehouse_Na as 仓库名称,a.Customer_ID as 店铺编号,ct.Abbrev as 店铺简称");
            strSQL.AppendLine(",b.Goods_No as 货号,g.Goods_Name as 品名,c.ColorID as 颜色编号,vgc.Color as 颜色说明,c.Long as 内长");
            strSQL.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            strSQL.AppendFormat(",{0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            strSQL.AppendLine("from PuReceipt as a with (nolock)   ");
            strSQL.AppendLine("inner join PuReceiptgoods as b with (nolock) on a.PuReceiptid=b.PuReceiptid ");
            strSQL.AppendLine("inner join PuReceiptdetail as c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
            strSQL.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            // This list includes only type 3 receipts from customers whose Mathod is 加盟 or 代理; it
            // does not test ReturnType, unlike the 批发 condition in GetPuReceipt.
            strSQL.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID and ct.Mathod in ('加盟','代理')");
            strSQL.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            strSQL.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=c.ColorID");
            // Type 3 receipts only, posted.
            strSQL.AppendLine("where a.[Type]=3 and a.Posted=1");            
            strSQL.AppendLine(strWhere);
            strSQL.AppendLine("group by g.size_Class,a.PuReceiptID ,a.Receipt_Date ,a.Warehouse_No ,w.Warehouse_Na,a.Customer_ID,ct.Abbrev");
            strSQL.AppendLine(",b.Goods_No ,g.Goods_Name ,c.ColorID ,vgc.Color ,c.Long");
            DataSet dsResult = da.ExecuteQueryDataSet(strSQL.ToString());
            return dsResult;            
            
        }

        /// <summary>
        /// 自营零售下详细
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        private DataSet GetCheckDetail(string FocusedCellValue, string goodsNo, string colorID, string Long, string strWhere)
        {
            StringBuilder strSQL = new StringBuilder();
            strSQL.Length = 0;
            strSQL.AppendLine("select g.size_Class AS Size_Class,a.CheckID as 单号,a.CheckDate as 单据日期,a.Customer_ID as 店铺编号,ct.Abbrev as 店铺简称");
            strSQL.AppendLine(",b.Goods_No as 货号,g.Goods_Name as 品名,c.ColorID as 颜色编号,vgc.Color as 颜色说明,c.Long as 内长");
            strSQL.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            strSQL.AppendFormat(",{0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            strSQL.AppendLine("from [Check] a");
            strSQL.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            strSQL.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
            strSQL.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            strSQL.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            strSQL.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=c.ColorID");
            strSQL.AppendLine("where a.Posted=1");
            strSQL.AppendLine(strWhere);
            strSQL.AppendLine("group by g.size_Class,a.CheckID ,a.CheckDate ,a.Customer_ID,ct.Abbrev");
            strSQL.AppendLine(",b.Goods_No ,g.Goods_Name ,c.ColorID ,vgc.Color ,c.Long");
            DataSet dsResult = da.ExecuteQueryDataSet(strSQL.ToString());
            return dsResult;
        }


        /// <summary>
        /// 加盟零售下详细
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        private DataSet GetCheckLDetail(string FocusedCellValue, string goodsNo, string colorID, string Long, string strWhere)
        {
            StringBuilder strSQL = new StringBuilder();
            strSQL.Length = 0;
            strSQL.AppendLine("select g.size_Class AS Size_Class,a.CheckID as 单号,a.CheckDate as 单据日期,a.Customer_ID as 店铺编号,ct.Abbrev as 店铺简称");
            strSQL.AppendLine(",b.Goods_No as 货号,g.Goods_Name as 品名,c.ColorID as 颜色编号,vgc.Color as 颜色说明,c.Long as 内长");
            strSQL.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            strSQL.AppendFormat(",{0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            strSQL.AppendLine("from [CheckL] a");
            strSQL.AppendLine("inner join CheckLGoods b on a.CheckID=b.CheckID");
            strSQL.AppendLine("inner join CheckLDetail c on b.CheckGoodsID=c.CheckGoodsID");
            strSQL.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            strSQL.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            strSQL.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=c.ColorID");
            strSQL.AppendLine("where a.Posted=1");
            strSQL.AppendLine(strWhere);
            strSQL.AppendLine("group by g.size_Class,a.CheckID ,a.CheckDate ,a.Customer_ID,ct.Abbrev");
            strSQL.AppendLine(",b.Goods_No ,g.Goods_Name ,c.ColorID ,vgc.Color ,c.Long");
            DataSet dsResult = da.ExecuteQueryDataSet(strSQL.ToString());
            return dsResult;
        }

        /// <summary>
        /// 自营库存、加盟库存下详细
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        private DataSet GetCStockDetail(string FocusedCellValue, string goodsNo, string colorID, string Long, string strWhere,string Type)
        {
            string custFilter1 = Generic.GetTmpTableName();
            string custFilter2 = Generic.GetTmpTableName();
            string tbCustomer = Generic.GetTmpTableName();
            string tbCustomerL = Generic.GetTmpTableName();

            // Replaces the shared goods filter name with a new one-row table holding just the
            // clicked goods number, so later uses of dtGoodsTable on this object point at that
            // table.
            dtGoodsTable = Generic.GetTmpTableName();
            // select into creates the single-column ID table that the stock helper reads through
            // the "ID" column name.
            da.ExecuteNonQuery(string.Format("SELECT '{0}' ID INTO {1}", SqlText(goodsNo), dtGoodsTable));

            StockHelper stockHelper = new StockHelper(da);
            // Only the requested stock side is recalculated, and only its customer list is built;
            // the other name is passed blank so GetCustFilter skips it.
            if (Type == "自营库存")
            {
                GetCustFilter(custFilter1, "");
                stockHelper.ReCalcStockByCustomer( dtGoodsTable,"ID", custFilter1,"Customer_ID", DateTime.Today, ref tbCustomer);
            }
            if (Type == "加盟库存")
            {
                GetCustFilter("", custFilter2);
                stockHelper.ReCalcStockByCustomer(dtGoodsTable, "ID", custFilter2,"Customer_ID", DateTime.Today, ref tbCustomerL);
            }

            StringBuilder strSQL = new StringBuilder();
            strSQL.Length = 0;
            strSQL.AppendLine("select g.size_Class AS Size_Class,b.Customer_ID as 店铺编号,ct.Abbrev as 店铺简称");
            strSQL.AppendLine(",b.Goods_No as 货号,g.Goods_Name as 品名,b.ColorID as 颜色编号,vgc.Color as 颜色说明,b.Long as 内长");
            strSQL.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "b.", ""));
            strSQL.AppendFormat(",{0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "b."));
            // The FROM clause is chosen by Type; the two ifs match the two names that lead here
            // from GetSecondDetail.
            if (Type == "自营库存") strSQL.AppendLine(" FROM " + tbCustomer + " b");
            if (Type == "加盟库存") strSQL.AppendLine(" FROM " + tbCustomerL + " b");
            strSQL.AppendLine("inner join Customer ct on ct.Customer_ID=b.Customer_ID ");
            strSQL.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            strSQL.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=b.ColorID");
            // The filter fragments were written for aliases b and c, so they are re-pointed at the
            // single stock table alias b.
            strSQL.AppendLine(strWhere.Replace("a.", "b.").Replace("c.", "b."));
            strSQL.AppendLine("group by g.size_Class,b.Customer_ID,ct.Abbrev,b.Goods_No ,g.Goods_Name ,b.ColorID ,vgc.Color ,b.Long");
            DataSet dsResult = da.ExecuteQueryDataSet(strSQL.ToString());
            return dsResult;
        }

        /// <summary>
        /// 仓库库存下详细
        /// </summary>
        /// <param name="FocusedCellValue"></param>
        /// <param name="goodsNo"></param>
        /// <param name="colorID"></param>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        private DataSet GetStockDetail(string FocusedCellValue, string goodsNo, string colorID, string Long, string strWhere)
        {
            string tbWarehouse = Generic.GetTmpTableName();
            dtGoodsTable = Generic.GetTmpTableName();
            // Same one-row goods filter as GetCStockDetail, replacing dtGoodsTable for this
            // instance.
            da.ExecuteNonQuery(string.Format("SELECT '{0}' ID INTO {1}", SqlText(goodsNo), dtGoodsTable));

            StockHelper stockHelper = new StockHelper(da);
            // Recalculates warehouse stock as of today for that single goods number only.
            stockHelper.ReCalcStockByWarehouse(dtGoodsTable, "ID", "Warehouse", "Warehouse_No", DateTime.Today, ref tbWarehouse);

            StringBuilder strSQL = new StringBuilder();
            strSQL.Length = 0;
            strSQL.AppendLine("select g.size_Class AS Size_Class,b.Warehouse_No as 仓库编号,w.Warehouse_Na as 仓库名称");
            strSQL.AppendLine(",b.Goods_No as 货号,g.Goods_Name as 品名,b.ColorID as 颜色编号,vgc.Color as 颜色说明,b.Long as 内长");
            strSQL.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "b.", ""));
            strSQL.AppendFormat(",{0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "b."));
            strSQL.AppendLine("FROM " + tbWarehouse + " b");
            strSQL.AppendLine("inner join Warehouse w on w.Warehouse_No=b.Warehouse_No");
            strSQL.AppendLine("inner join Goods g on g.Goods_No=b.Goods_No");
            strSQL.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=b.ColorID");
            // Color and Long conditions written for alias c are moved to b, the only table that
            // carries them here.
            strSQL.AppendLine(strWhere.Replace("a.", "b.").Replace("c.", "b."));
            strSQL.AppendLine("group by g.size_Class,b.Warehouse_No,w.Warehouse_Na,b.Goods_No ,g.Goods_Name ,b.ColorID ,vgc.Color ,b.Long");
            DataSet dsResult = da.ExecuteQueryDataSet(strSQL.ToString());
            return dsResult;
        }
        #endregion

    }
}
