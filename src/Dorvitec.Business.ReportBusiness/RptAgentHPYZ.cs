/*
 * Builds a per-goods, colour and length stock report (purchases, receipts, returns, deliveries,
 * retail sales, orders, stock and first dates) for the channel tied to one user. Calculate first
 * opens one manually managed connection and builds a goods filter table, then pssOpenData looks up
 * the user's channel and builds customer and warehouse filter tables. It then creates an empty
 * result table and runs only the insert steps whose columns appear in the requested output list.
 * GetResult projects, groups and pages those rows, and a size table is attached before returning.
 * DsCondition and UserNo must be set before Calculate, and the shared StringBuilder and connection
 * make each instance single-threaded.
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
    public class RptAgentHPYZ
    {
        /// <summary>
        /// Write-only condition set; InitData reads its "OutItem" table unconditionally and its
        /// "GoodsFilter" table only if present.
        /// </summary>
        private System.Data.DataSet _DsCondition;
        public System.Data.DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// Used both for the rights-based goods filter and to look up the channel in the Right
        /// table.
        /// </summary>
        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        //步骤1：查询货品过滤条件的SQL
        private string tbGoodsFilter;

        //步骤1.1:查询经销商对应所有的客户
        private string tbCustomerFilterSelf;      
        //批发的客户  
        private string tbCustCustomerFilterAgent;

        /// <summary>
        /// Filter table over the union of the self-run and agent customer groups, used where both
        /// kinds of customer count.
        /// </summary>
        private string tbCustomerFilter;

        //步骤1.2:获取经销商下所有的仓库
        private string tbWarehouseFilter;

        //渠道ID
        private string _ChannelID;

        /// <summary>
        /// Shared by every SQL builder below; each one resets Length to 0 before appending, so
        /// builders must not interleave.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns, passed to the SizeField helpers to build expressions over every
        /// size column of a detail row.
        /// </summary>
        int intSizeCount = Commons.GetSizeCount();

        Dorvitec.DB.DataAccess da;

        private void InitData()
        {
            // ManualConnection keeps all later statements on this single connection, which the
            // steps rely on because they read tables that earlier statements created.
            da = new DataAccess();
            // 手工管理事务对象（提升SQLSERVER服务器速度）
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }            

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Every insert step probes this table with Exists(... ID = Goods_No), so the index on
            // ID serves all of them.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            // Unlike GoodsFilter, the OutItem table is read without a Contains check, so the
            // condition set has to carry it.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        //数据计算    
        public System.Data.DataSet Calculate()
        {
            // InitData must run first: it opens the connection and sets tbGoodsFilter and
            // outItemHelper that pssOpenData uses.
            InitData();
            return pssOpenData();
        }

        /// <returns>批发进销存表</returns>
        private DataSet pssOpenData()
        {
            string tbTempResult = Generic.GetTmpTableName();
            string tbOutItem = outItemHelper.OutItem;
            // ISNULL turns a null ChannelID into an empty string, and SqlText below renders null
            // as empty, so the filters then match rows whose channel is ''.
            _ChannelID = GetChannelID();
            tbCustomerFilterSelf = GetAgentCust(_ChannelID, "'自营','专柜'");
            tbCustCustomerFilterAgent = GetAgentCust(_ChannelID, "'加盟','代理','批发'");
            // The third filter's list is the union of the first two, so a customer in either group
            // is also in tbCustomerFilter.
            tbCustomerFilter = GetAgentCust(_ChannelID, "'自营','专柜','加盟','代理','批发'");
            tbWarehouseFilter = GetAgentWarehouse(_ChannelID);

            // Must precede every insert step, since they all insert into this table by column
            // name.
            CreateTempTable(tbTempResult);

            //采购数，未达数
            if (tbOutItem.Contains("采购数") || tbOutItem.Contains("未达数"))
            {
                // Step selection is a substring test on the output SQL text, so one column can
                // trigger several steps: requesting only 首次销售日期 also matches "销售", which runs
                // GetDelivery as well as GetCheck and GetCheckL.
                GetPurchase(tbTempResult);
            }

            //净回货 未达数 代理厂家来货 收批发退货 实际到货日期
            if (tbOutItem.Contains("净回货") || tbOutItem.Contains("未达数") || tbOutItem.Contains("代理厂家来货") || tbOutItem.Contains("收批发退货") ||
                tbOutItem.Contains("实际到货日期"))
            {
                // Steps only append rows; one goods/colour/length key may get a row from each
                // step, and combining them is left to the grouping in GetResult.
                GetPuReceipt(tbTempResult);
            }

            //净回货 未达数 代理采购退货
            if (tbOutItem.Contains("净回货") || tbOutItem.Contains("未达数") || tbOutItem.Contains("采购退货"))
            {
                // The test here is on "采购退货", which is a substring of the 代理采购退货 column that
                // PuReturn fills.
                PuReturn(tbTempResult);
            }


            //出货 销售 期货出货 现货出货 批发出货 零售出货 配货出货
            if (tbOutItem.Contains("出货") || tbOutItem.Contains("销售") || tbOutItem.Contains("期货出货") || tbOutItem.Contains("现货出货") ||
                tbOutItem.Contains("批发出货") || tbOutItem.Contains("配货出货"))
            {
                GetDelivery(tbTempResult);
            }

            //销售 零售 自营零售 首次销售日期
            if (tbOutItem.Contains("销售") || tbOutItem.Contains("零售") || tbOutItem.Contains("自营零售") ||
                tbOutItem.Contains("首次销售日期"))
            {
                GetCheck(tbTempResult);
            }

            //加盟零售 零售 首次销售日期
            if (tbOutItem.Contains("加盟零售") || tbOutItem.Contains("零售") ||
                tbOutItem.Contains("首次销售日期"))
            {
                GetCheckL(tbTempResult);
            }
            //订货 期货订货 现货订货
            if (tbOutItem.Contains("期货订货") || tbOutItem.Contains("现货订货"))
            {
                GetOrders(tbTempResult);
            }

            //总库存 仓库库存 自营库存 加盟库存
            if (tbOutItem.Contains("库存"))
            {
                // Any output column containing "库存" runs all three stock inserts.
                GetStock(tbTempResult);
            }

            //终端到货日期
            if (tbOutItem.Contains("终端到货日期"))
            {
                GetMinTinDate(tbTempResult);
            }

            DataSet ds = GetResult(tbTempResult);

            //取得#SizeClass
            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);

            
            //清除临时表
            da.Close();
            da.ManualConnection = false;

            // A DataTable can belong to only one DataSet, and adding it to ds while still owned
            // elsewhere would throw, so it is detached first.
            if (dtSize.DataSet != null) dtSize.DataSet.Tables.Remove(dtSize);
            dtSize.TableName = "SizeClass";
            ds.Tables.Add(dtSize);
            // Marks all rows of both tables as unchanged, so callers see no pending row states.
            ds.AcceptChanges();

            return ds;
        }
        //创建临时表tbTempResult
        private void CreateTempTable(string tbTempResult)
        {
            sb.Length = 0;

            // TOP 0 with SELECT INTO creates an empty table whose columns copy the source types:
            // dates from Order_Date, quantities from Quantity. Columns a step does not insert stay
            // NULL in that step's rows.
            sb.AppendLine("select top 0 b.Goods_No,c.ColorID,c.Long");
            //域段名属性必须取Order_Date
            sb.AppendLine(",a.Order_Date as 首次销售日期,a.Order_Date as 实际到货日期,a.Order_Date as 终端到货日期");
            sb.AppendLine(",b.Quantity as 采购数,b.Quantity as 净回货,b.Quantity as 未达数");
            sb.AppendLine(",b.Quantity as 销售,b.Quantity as 代理厂家来货,b.Quantity as 收批发退货");
            sb.AppendLine(",b.Quantity as 代理采购退货,b.Quantity as 出货,b.Quantity as 期货出货");
            sb.AppendLine(",b.Quantity as 现货出货,b.Quantity as 批发出货,b.Quantity as 零售出货");
            sb.AppendLine(",b.Quantity as 零售,b.Quantity as 自营零售,b.Quantity as 加盟零售");
            sb.AppendLine(",b.Quantity as 期货订货,b.Quantity as 现货订货,b.Quantity as 总库存");
            sb.AppendLine(",b.Quantity as 仓库库存,b.Quantity as 自营库存,b.Quantity as 加盟库存");
            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from Orders a, OrderGoods b,OrderDetail c ");
             da.ExecuteNonQuery(sb.ToString());
        }
        //采购数(订货)，未达数(订货)
        private void GetPurchase(string tbTempResult)
        {
            sb.Length = 0;

            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Goods_No,ColorID,Long,采购数,未达数)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // The same size-sum expression over the c. detail columns fills both 采购数 and 未达数.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));  //采购数
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));  //未达数
            sb.AppendLine("from Orders a");
            sb.AppendLine("inner join OrderGoods b on a.OrderID=b.OrderID");
            sb.AppendLine("inner join OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
            sb.AppendLine("where a.Posted=1 ");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            // Channel is matched on the order itself here, whereas GetOrders scopes orders by
            // customer instead.
            sb.AppendFormat("and a.ChannelID = '{0}' \n", SqlText(_ChannelID));
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }
        //净回货(生成PuReceipt), 未达数(生成PuReceipt), 代理厂家来货(生成PuReceipt) 收批发退货(生成PuReceipt)
        private void GetPuReceipt(string tbTempResult)
        {
            sb.Length = 0;

            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Goods_No,ColorID,Long,净回货,未达数,代理厂家来货,收批发退货,实际到货日期)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // Type 1 receipt rows add to 净回货 and 代理厂家来货 and subtract from 未达数; Type 3 rows count
            // only into 收批发退货 and only when ReturnType is '批发', otherwise they add 0. A posted
            // Type 1 receipt of 10 pieces gives 10, -10, 10, 0.
            sb.AppendFormat(",sum(case when a.[Type]=1 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));  //净回货
            sb.AppendFormat(",-sum(case when a.[Type]=1 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));  //未达数
            sb.AppendFormat(",sum(case when a.[Type]=1 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));  //代理厂家来货
            sb.AppendFormat(",sum(case when a.[Type]=3 and a.ReturnType='批发' then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));  //收批发退货
            // MIN ignores the NULLs from non-Type-1 rows, so the date is the earliest Type 1
            // receipt date, or NULL if there is none.
            sb.AppendLine(",min(case when a.[Type]=1 then Receipt_Date else null end ) as 实际到货日期 ");    //实际到货日期
            // WITH (NOLOCK) reads without shared locks, so rows of transactions that have not
            // committed can be included.
            sb.AppendLine("from PuReceipt as a with (nolock)   ");
            sb.AppendLine("inner join PuReceiptgoods as b with (nolock) on a.PuReceiptid=b.PuReceiptid "); 
            sb.AppendLine("inner join PuReceiptdetail as c with (nolock) on b.PuReceiptgoodsid=c.PuReceiptgoodsid ");
            sb.AppendLine("where (a.[Type]=1 or a.[Type]=3) and a.Posted=1 ");
            sb.AppendFormat("and a.ChannelID = '{0}' \n", SqlText(_ChannelID));
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        //代理采购退货(生成PuReturn)
        private void PuReturn(string tbTempResult)
        {
            sb.Length = 0;

            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Goods_No,ColorID,Long,净回货,未达数,代理采购退货)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // Returns reduce 净回货 and raise 未达数 again. After grouping, order 100, receipt 60 and
            // return 5 give 未达数 = 100 - 60 + 5 = 45 and 净回货 = 60 - 5 = 55.
            sb.AppendFormat(",-{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));  //净回货
            sb.AppendFormat(", {0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));  //未达数
            sb.AppendFormat(", {0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));  //采购退货
            sb.AppendLine("from PuReturn as a with (nolock)   ");               
            sb.AppendLine("inner join PuReturnGoods as b with (nolock) on a.PuReturnID=b.PuReturnID "); 
            // With a LEFT JOIN, a return goods line that has no detail rows still yields a group,
            // keyed by null colour and length.
            sb.AppendLine("left join PuReturnDetail as c with (nolock) on b.PuReturnGoodsID=c.PuReturnGoodsID ");   
            sb.AppendLine("where  a.Posted=1");
            sb.AppendFormat("and a.ChannelID = '{0}' \n", SqlText(_ChannelID));            
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString()); 
        }
        //出货(配货出货-Type=1 期货出货是否是期货) 销售(配货出货-Type=1)  现货出货 批发出货 零售出货 配货出货(发货)
        // 出货(返厂)
        private void GetDelivery(string tbTempResult)
        {
            sb.Length = 0;

            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Goods_No,ColorID,Long,出货,销售,期货出货,现货出货,批发出货,零售出货)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // 出货 takes every posted Type 1 or Type 2 row; 销售 and 批发出货 both take Type 1 rows, and
            // 零售出货 takes Type 2.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));  
            sb.AppendFormat(",sum(case when a.[Type]=1 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));  
            sb.AppendFormat(",sum(case when a.[Mode]='期货' then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));  
            // A row whose Mode is NULL fails both the '期货' and the <> '期货' test, so it is counted
            // in neither 期货出货 nor 现货出货.
            sb.AppendFormat(",sum(case when a.[Mode]<> '期货' then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",sum(case when a.[Type]=1 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));  
            sb.AppendFormat(",sum(case when a.[Type]=2 then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));  
            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            sb.AppendLine("where a.Posted=1 and (a.[Type]=1 or a.[Type]=2)");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            // Deliveries are scoped to the channel only through the customer filter, not through a
            // channel column.
            sb.AppendFormat("and Exists(select 1 from {0} where ID = a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }
        //销售(消费) 零售 自营零售 首次销售日期(消费)
        private void GetCheck(string tbTempResult)
        {
            sb.Length = 0;

            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Goods_No,ColorID,Long,销售,零售,自营零售,首次销售日期)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // The same expression fills 销售, 零售 and 自营零售, and only self-run customers are counted.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));  //销售
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));  //零售
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));  //自营零售                  
            // Earliest posted check date per key; rows from GetCheckL also carry this column.
            sb.AppendLine(",Min(a.CheckDate) as 首次销售日期");

            sb.AppendLine("from [Check] a");
            sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilterSelf);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }
        //加盟零售 零售 首次销售日期(消费)
        private void GetCheckL(string tbTempResult)
        {
            sb.Length = 0;

            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Goods_No,ColorID,Long,零售,加盟零售,首次销售日期)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // Also writes 零售, so after grouping 零售 totals the self-run retail from GetCheck and
            // the agent retail from here.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));  //零售
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));  //加盟零售
            sb.AppendLine(",Min(a.CheckDate) as 首次销售日期");
            sb.AppendLine("from [CheckL] a");
            sb.AppendLine("inner join CheckLGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckLDetail c on b.CheckGoodsID=c.CheckGoodsID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            // Limited to the agent customer group, unlike GetCheck.
            sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustCustomerFilterAgent);
             sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }
        //期货订货(考虑下架的) 现货订货(考虑下架的)
        private void GetOrders(string tbTempResult)
        {
            sb.Length = 0;

            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Goods_No,ColorID,Long,期货订货,现货订货)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            // Orders split by their text Type; as in GetDelivery, a NULL Type is counted in
            // neither column.
            sb.AppendFormat(",sum(case when a.[Type]='期货' then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));  //期货订货
            sb.AppendFormat(",sum(case when a.[Type]<>'期货' then {0} else 0 end) \n", SizeField.GetSizeAddField(intSizeCount, "c."));  //现货订货
            sb.AppendLine("from Orders a");
            sb.AppendLine("inner join OrderGoods b on a.OrderID=b.OrderID");
            sb.AppendLine("inner join OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");

            da.ExecuteNonQuery(sb.ToString());
        }
        //总库存(仓库+门店) 仓库库存(仓库) 自营库存(门店) 加盟库存(门店)
        private void GetStock(string tbTempResult)
        {
            sb.Length = 0;

            // 仓库货品库时的针对经销商
            sb.AppendLine("insert into " + tbTempResult);
            // Three INSERT statements are batched into one ExecuteNonQuery; 总库存 is written by all
            // three, so after grouping it totals warehouse, self-run and agent stock.
            sb.AppendLine("(Goods_No,ColorID,Long,总库存,仓库库存)");
            sb.AppendLine("select a.Goods_No,b.ColorId,b.Long");
            // The detail alias is b in these queries, hence the "b." prefix for the size columns.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));  //总库存
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));  //仓库库存
            sb.AppendLine("from Stock a");
            sb.AppendLine("inner join StockDetail b on a.StockCode=b.StockCode");
            // Stock rows carry no Posted filter; warehouse stock is scoped to the channel's
            // warehouses.
            sb.AppendFormat("where Exists (select 1 from {0} where ID=a.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and exists (select 1 from {0} where id = a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendLine("group by a.Goods_No,b.ColorId,b.Long");

            // 自营库存
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Goods_No,ColorID,Long,总库存,自营库存)");
            sb.AppendLine("select a.Goods_No,b.ColorId,b.Long");
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));  //总库存
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));  //自营库存
            // Store stock comes from CStock per customer, split by which customer group owns the
            // store.
            sb.AppendLine("from CStock a");
            sb.AppendLine("inner join CStockDetail b on a.StockCode=b.StockCode");
            sb.AppendFormat("where Exists (select 1 from {0} where ID=a.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilterSelf);
            sb.AppendLine("group by a.Goods_No,b.ColorId,b.Long");

            // 加盟库存
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Goods_No,ColorID,Long,总库存,加盟库存)");
            sb.AppendLine("select a.Goods_No,b.ColorId,b.Long");
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));  //总库存
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "b."));  //加盟库存
            sb.AppendLine("from CStock a");
            sb.AppendLine("inner join CStockDetail b on a.StockCode=b.StockCode");
            sb.AppendFormat("where Exists (select 1 from {0} where ID=a.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustCustomerFilterAgent);
            sb.AppendLine("group by a.Goods_No,b.ColorId,b.Long");

            da.ExecuteNonQuery(sb.ToString());
        }
        //终端到货日期
        private void GetMinTinDate(string tbTempResult)
        {
            sb.Length = 0;

            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Goods_No,ColorID,Long,终端到货日期)");
            sb.AppendLine("select Goods_No,ColorID,Long");
            sb.AppendLine(",Min(a.Tin_Date) as 终端到货日期");
            sb.AppendLine("from [ShopTin] a");
            sb.AppendLine("inner join ShopTinGoods b on a.ShopTinID=b.ShopTinID");
            sb.AppendLine("inner join ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            // The receiving shop (TinShop) is matched against the combined customer filter.
            sb.AppendFormat("and Exists(select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilter);
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");

            da.ExecuteNonQuery(sb.ToString());
        }      
        /// <summary>
        /// Places the OutItem select list verbatim, then the GroupItem and OrderItem fragments, so
        /// their aliases must match the a, G and vgc used here.
        /// </summary>
        private DataSet GetResult(string tbTempResult)
        {
            string tbOutItem = outItemHelper.OutItem;
            string tbTempPageResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select " + tbOutItem);
            sb.AppendLine(" INTO " + tbTempPageResult); 
            sb.AppendFormat("from {0} a \n", tbTempResult);
            sb.AppendLine("inner join Goods G on G.Goods_No=a.Goods_No");
            // Inner joins drop any result row whose goods number is missing from Goods or whose
            // goods/colour pair is missing from vGoodsColor.
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());

            // The grouped rows are written to a second table, and BuildPageDataTable reads the
            // DataSet back from it.
            DataSet ds = Generic.BuildPageDataTable(da, tbTempPageResult);
            return ds;
        }

        private string GetChannelID()
        {
            sb.Length = 0;
            // The user number is quoted through SqlText before being placed in the literal.
            sb.AppendFormat("SELECT ISNULL(ChannelID, '') FROM [Right] WHERE UserNo = '{0}' \n", SqlText(_UserNo));
            return DataConvert.ToString(da.ExecuteScalar(sb.ToString()));
        }

        /// <summary>
        /// mathod is placed inside IN (...) unchanged, so callers pass already quoted,
        /// comma-separated literals as pssOpenData does; channelID is quoted through SqlText.
        /// </summary>
        private string GetAgentCust(string channelID, string mathod)
        {
            // Each call creates a new table, and Customer_ID is aliased to ID to match the Exists
            // probes.
            string tbTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT Customer_ID AS ID");
            sb.AppendLine("INTO " + tbTemp);
            sb.AppendLine("FROM Customer ");
            sb.AppendFormat("WHERE ParentChannelID = '{0}' \n", SqlText(channelID));
            sb.AppendLine("     AND Mathod IN (" + mathod + ")");
            da.ExecuteNonQuery(sb.ToString());
            return tbTemp;
        }

        /// <summary>
        /// Same pattern as GetAgentCust: the channel's warehouse numbers are aliased to ID for the
        /// Exists probe in GetStock.
        /// </summary>
        private string GetAgentWarehouse(string channelID)
        {
            string tbTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT Warehouse_No  AS ID");
            sb.AppendLine("INTO " + tbTemp);
            sb.AppendLine("FROM Warehouse w");
            sb.AppendFormat("WHERE ChannelID = '{0}' \n", SqlText(channelID));
            da.ExecuteNonQuery(sb.ToString());
            return tbTemp;
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside a T-SQL string literal: a'b becomes
        /// a''b. Null stays null, which AppendFormat renders as an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
