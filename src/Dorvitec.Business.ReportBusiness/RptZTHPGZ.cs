/*
 * Builds a report that sets outgoing stock documents beside the receipts that answer them, per
 * goods, color, long and size, and returns the result as a DataSet. A caller sets DsCondition and
 * UserNo and then calls Calculate. Calculate opens one connection that every later step shares,
 * turns the permission filters into indexed ID tables, and reads dates and switches from the
 * OtherFilter table. pssOpenData then creates a wide work table and fills it with outgoing rows
 * and matching receipt rows. It selects from that table either with one column set per size or, in
 * vertical mode, with one row per size. Difference columns hold the sent quantity as positive and
 * the received quantity as negative, so grouped sums give sent minus received; FilterStatus then
 * drops rows by receipt and difference status.
 */
using System;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// All intermediate state lives in instance fields that each run overwrites: the shared SQL
    /// buffer, the filter table names, the switches and the work table name. Calls on one instance
    /// must therefore not overlap.
    /// </summary>
    public class RptZTHPGZ
    {
        /// <summary>
        /// Shared SQL buffer. Every method that builds a statement first clears it with Length = 0.
        /// GetOutItem also builds its text here, which is why GetResult takes GetOutItem's string
        /// before clearing the buffer for its own query.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Replaced in InitData by the helper that Generic.GetOutItem builds from the OutItem
        /// table. Its OutItem, GroupItem and OrderItem strings are pasted into the final SELECT as
        /// they stand.
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size slots N, read once when the instance is constructed. It generates the
        /// size columns everywhere: with N = 3 the work table gets out_s1..out_s3, in_s1..in_s3 and
        /// dif_s1..dif_s3.
        /// </summary>
        int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        #region 报表条件
        /// <summary>
        /// Must hold an OtherFilter table with ID and Data columns and an OutItem table. The
        /// WarehouseFilter, CustomerFilter and GoodsFilter tables are optional.
        /// </summary>
        DataSet _DsCondition;
        /// <summary>
        /// 报表条件
        /// </summary>
        public DataSet DsCondition
        {
            // Write-only. Only InitData reads the value, so it must be set before Calculate.
            set { _DsCondition = value; }
        }
        string _UserNo;
        /// <summary>
        /// 当前用户
        /// </summary>
        public string UserNo
        {
            // Passed to each of Generic's permission functions when InitData builds the three ID
            // tables.
            set { _UserNo = value; }
        }
        /// <summary>
        /// 仓库权限条件过滤
        /// </summary>
        string tbWarehouseFilter;
        /// <summary>
        /// 客户权限条件过滤
        /// </summary>
        string tbCustomerFilter;
        /// <summary>
        /// 货号权限条件过滤
        /// </summary>
        string tbGoodsFilter;
        /// <summary>
        /// 日期起始
        /// </summary>
        DateTime _DateBegin;
        /// <summary>
        /// 日期截止
        /// </summary>
        DateTime _DateEnd;
        /// <summary>
        /// 是否包含仓库出货
        /// </summary>
        bool _IsContainsDeliveryToCustomer;
        /// <summary>
        /// 是否包含仓库调出
        /// </summary>
        bool _IsContainsDeliveryToWarehouse;
        /// <summary>
        /// 是否包含店铺退货
        /// </summary>
        bool _IsContainsShopReturn;
        /// <summary>
        /// 是否包含店铺调出
        /// </summary>
        bool _IsContainsShopTOut;
        /// <summary>
        /// 是否仅仅显示有差异
        /// </summary>
        bool _IsHasDiff;
        /// <summary>
        /// 是否显示未收货的单据
        /// </summary>
        bool _IsUnReceipt;
        /// <summary>
        /// 是否只显示收发完整的单据
        /// </summary>
        bool _IsComplete;
        
        #endregion

        #region 外部调用

        /// <summary>
        /// Prepares one run. It opens the single connection, resolves the three permission filters
        /// into table names, indexes their ID columns, and copies the OtherFilter switches into
        /// fields. A switch whose row is missing keeps its current value (false on a new instance),
        /// and a missing date stays DateTime.MinValue.
        /// </summary>
        void InitData()
        {
            // With ManualConnection set and a connection opened here, the statements of CalData
            // and GetResult run one after another on this same connection until pssOpenData closes
            // it.
            da = new DataAccess();
            //初始化带事务连接
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // Opens only when NewConnection hands back a closed connection.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // Each filter table is optional. When it is absent, null goes to Generic in place of
            // the user's selection, and the returned table name is used the same way in both
            // cases.
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Creates an index named [ID] on the returned table's ID column. The IN (select [id]
            // ...) tests in CalData and the join in GetResult look up that column. Index names
            // only have to be unique per table, so the same name on all three tables does not
            // clash.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            // OtherFilter must exist, because Select on a missing table throws a
            // NullReferenceException. Each setting is looked up by its ID key, and only the first
            // matching row is read.
            DataRow[] dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (dr.Length != 0)
            {
                // Data is parsed by Convert.ToDateTime under the current culture. CalData later
                // writes the date back into SQL as a short date string.
                _DateBegin = Convert.ToDateTime(dr[0]["Data"].ToString());
            }
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (dr.Length != 0)
            {
                _DateEnd = Convert.ToDateTime(dr[0]["Data"].ToString());
            }
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsContainsDeliveryToCustomer'");
            if (dr.Length != 0)
            {
                // Switches are stored as numbers: a value above zero, such as 1, turns a switch
                // on, while 0 or a negative value turns it off. Text that is not an integer makes
                // Convert.ToInt32 throw.
                _IsContainsDeliveryToCustomer = Convert.ToInt32(dr[0]["Data"]) > 0;
            }
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsContainsDeliveryToWarehouse'");
            if (dr.Length != 0)
            {
                _IsContainsDeliveryToWarehouse = Convert.ToInt32(dr[0]["Data"]) > 0;
            }
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsContainsShopReturn'");
            if (dr.Length != 0)
            {
                _IsContainsShopReturn = Convert.ToInt32(dr[0]["Data"]) > 0;
            }
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsContainsShopTOut'");
            if (dr.Length != 0)
            {
                _IsContainsShopTOut = Convert.ToInt32(dr[0]["Data"]) > 0;
            }
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsHasDiff'");
            if (dr.Length != 0)
            {
                // IsHasDiff makes FilterStatus keep receipted rows that show a nonzero difference.
                _IsHasDiff = Convert.ToInt32(dr[0]["Data"]) > 0;
            }
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsUnReceipt'");
            if (dr.Length != 0)
            {
                // IsUnReceipt makes FilterStatus keep rows that have no receipt document instead
                // of dropping them.
                _IsUnReceipt = Convert.ToInt32(dr[0]["Data"]) > 0;
            }
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsComplete'");
            if (dr.Length != 0)
            {
                // IsComplete makes FilterStatus keep receipted rows whose differences are all
                // zero.
                _IsComplete = Convert.ToInt32(dr[0]["Data"]) > 0;
            }
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (dr.Length != 0)
            {
                // Chooses how GetOutItem and GetResult lay out the data: sizes as columns, or
                // vertically with one row per size.
                IsVertical = DataConvert.ToBool(dr[0]["Data"].ToString());
            }
            
            // The OutItem table is required. The helper built from it supplies the select list,
            // grouping and ordering, and its markers drive CheckData.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        /// <summary>
        /// 计算
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // InitData must come first, because pssOpenData needs the open connection, the filter
            // table names and the switches it sets.
            InitData();
            return pssOpenData();
        }
        #endregion
        #region 主处理
        DataAccess da;
        /// <summary>
        /// 处理
        /// </summary>
        /// <returns></returns>
        DataSet pssOpenData()
        {
            // Fresh name for the work table; every later statement of this run reads or writes it.
            strTbResult = Generic.GetTmpTableName();
            CreateTempTable();
            // CheckData must run before GetResult, because GetOutItem reads the flags it sets. It
            // does not depend on CalData.
            CheckData();
            // Fills the work table that GetResult reads.
            CalData();
            DataTable dtResult = GetResult();
            // Read before Close, while the shared connection is still open, for the goods that
            // pass the goods filter.
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            // Ends the run's connection and resets the flag that InitData set.
            da.Close();
            da.ManualConnection = false;
            DataSet ds = null;
            // A DataTable can belong to only one DataSet. When the query result already has one,
            // that set is reused, because adding the table to a new set would throw.
            if (dtResult.DataSet == null)
            {
                ds = new DataSet();
                ds.Tables.Add(dtResult);
            }
            else 
            {
                ds = dtResult.DataSet;
            }
            // The tables are named for the caller: ReportData first, SizeClass second.
            ds.Tables[0].TableName = "ReportData";
            // Copy makes a table that belongs to no DataSet, so Add succeeds whatever set the
            // source belongs to.
            ds.Tables.Add(dtSizeClass.Copy());
            ds.Tables[1].TableName = "SizeClass";
            // Marks every row unchanged, so the set reaches the caller with no pending row states.
            ds.AcceptChanges();
            return ds;
        }
        /// <summary>
        /// 建临时表
        /// </summary>
        void CreateTempTable()
        {
            // Every column allows null, because outgoing rows fill only the out_ and dif_ columns
            // and receipt rows fill only the in_ and dif_ columns. Dates are kept as 10-character
            // text produced by convert style 120, which keeps the yyyy-mm-dd part.
            sb.Length = 0;
            sb.AppendLine("create table " + strTbResult);
            sb.AppendLine(" (ctype  varchar(200) null");
            sb.AppendLine(",cbillout varchar(200) null");
            sb.AppendLine(",ddateout varchar(200) null");
            sb.AppendLine(",cunitout varchar(200) null");
            sb.AppendLine(",cmanualidout varchar(200) null");
            sb.AppendLine(",cbillin varchar(200) null");
            sb.AppendLine(",ddatein varchar(200) null");
            sb.AppendLine(",cunitin varchar(200) null");
            sb.AppendLine(",cmanualidin varchar(200) null");
            sb.AppendLine(",cgoods varchar(200) null");
            sb.AppendLine(",ccolor varchar(200) null");
            sb.AppendLine(",clong varchar(200) null");
            sb.AppendLine(",costprice decimal(30,2) null");//成本价
            sb.AppendLine(",posteddate varchar(200) null");
            sb.AppendLine(",inposteddate varchar(200) null");
            // Adds three columns per size slot. With N = 2 this gives out_s1, in_s1, dif_s1,
            // out_s2, in_s2, dif_s2.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine(",out_s" + i.ToString() +" int null");
                sb.AppendLine(",in_s" + i.ToString() + " int null");
                sb.AppendLine(",dif_s" + i.ToString() + " int null");
            }
            // Totals come in four measures (quantity, money at unit or balance price, cost, and
            // company cost), each stored as out, in and difference.
            sb.AppendLine(",out_tnum int null");
            sb.AppendLine(",in_tnum int null");
            sb.AppendLine(",dif_tnum int null");
            sb.AppendLine(",out_tmoney decimal(30,2) null");
            sb.AppendLine(",in_tmoney decimal(30,2) null");
            sb.AppendLine(",dif_tmoney decimal(30,2) null");
            sb.AppendLine(",out_CostAmount decimal(30,2) null");
            sb.AppendLine(",in_CostAmount decimal(30,2) null");
            sb.AppendLine(",dif_CostAmount decimal(30,2) null");
            sb.AppendLine(",out_CompanyCostAmount decimal(30,2) null");
            sb.AppendLine(",in_CompanyCostAmount decimal(30,2) null");
            sb.AppendLine(",dif_CompanyCostAmount decimal(30,2) null");
            sb.AppendLine(")");//创建临时表
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 计算报表
        /// </summary>
        void CalData()
        {
            // Fills the work table in two phases. First, each enabled outgoing type inserts its
            // lines grouped by document, goods, color and long, writing the quantity into both the
            // out_ and the dif_ columns. Then, type by type again, receipts are linked to those
            // documents and inserted as separate rows with positive in_ columns and negative dif_
            // columns. For a line sent 10 and received 8, the two rows carry dif 10 and -8, which
            // sum to 2 when grouped.
            if (_IsContainsDeliveryToCustomer)
            {
                #region 加入仓库出货单数据：
                sb.Length = 0;
                // The column list and the select list are generated in the same loop order
                // (out_si, then dif_si), so the pair of sum(c.si) lands on both columns for size
                // i.
                sb.AppendLine("insert " + strTbResult + " (ctype,cbillout,ddateout,posteddate,cunitout,cunitin,cmanualidout,cgoods,ccolor,clong");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",out_s" + i.ToString());
                    sb.Append(",dif_s" + i.ToString());
                }
                sb.AppendLine(",out_tnum,dif_tnum,out_tmoney,dif_tmoney,out_CostAmount,dif_CostAmount,out_CompanyCostAmount,dif_CompanyCostAmount)");
                // ctype is the type label that the final query can group by. The dates are cut to
                // yyyy-mm-dd text.
                sb.AppendLine(" select '仓库出货',a.deliveryid,convert(char(10),a.delivery_date,120),convert(char(10),a.posteddate,120)");
                // The receiving unit starts as the customer here. The update in the second phase
                // overwrites it with the shop receipt's unit when it finds a receipt.
                sb.AppendLine(" ,a.warehouse_no+'  '+isnull(wt.warehouse_na,''),a.customer_id+' '+isnull(ct.abbrev,''),a.manual_id,b.goods_no,c.colorid,c.long");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",sum(c.s" + i.ToString() + ")");
                    sb.Append(",sum(c.s" + i.ToString() + ")");
                }
                // The totals use the expression SizeField.GetSizeAddField builds over the c. size
                // columns: first alone, then times unit price, cost price and company cost price.
                // Each appears twice, once for the out_ column and once for the dif_ column.
                sb.AppendLine(",SUM(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.unitprice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.unitprice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice)  ");//合计
                sb.AppendLine(" from delivery a");
                sb.AppendLine(" inner join deliverygoods b on a.deliveryid=b.deliveryid");
                sb.AppendLine(" inner join deliverydetail c on b.deliverygoodsid=c.deliverygoodsid");
                // These inner joins keep only lines whose warehouse and customer exist in their
                // master tables.
                sb.AppendLine(" inner join warehouse wt on a.warehouse_no=wt.warehouse_no");
                sb.AppendLine(" inner join customer ct on a.customer_id=ct.customer_id");
                // RetailOrderID must be null or empty, so deliveries tied to a retail order are
                // left out.
                sb.AppendLine(" where a.type=2 and a.posted=1 AND ISNULL(A.RetailOrderID,'') = ''");//仓库出货单
                // Customer deliveries pass all three permission filters; the transfer, return and
                // shop transfer blocks below each use only some of them.
                sb.AppendLine(" and a.warehouse_no in (select [id] from " + tbWarehouseFilter + ")");
                sb.AppendLine(" and a.customer_id in (select [id] from " + tbCustomerFilter + ")");
                sb.AppendLine(" and b.goods_no in (select [id] from " + tbGoodsFilter + ")");
                // The date range is inclusive at both ends. It is sent as the culture's short date
                // text inside quotes, which the server has to be able to read.
                sb.AppendLine(" and a.delivery_date>='" + _DateBegin.ToShortDateString() + "'");
                sb.AppendLine(" and a.delivery_date<='" + _DateEnd.ToShortDateString() + "'");//按日期过滤数据源
                // Merges the detail lines of one document that share goods, color and long into
                // one row.
                sb.AppendLine(" group by a.deliveryid,a.delivery_date,a.posteddate");
                sb.AppendLine(" ,a.warehouse_no,wt.warehouse_na,a.customer_id,ct.abbrev,a.manual_id,b.goods_no,c.colorid,c.long");
                //分组
                da.ExecuteNonQuery(sb.ToString());//执行SQL脚本
                #endregion
            }

            if (_IsContainsDeliveryToWarehouse)
            {
                #region 加入仓库调出单数据：
                sb.Length = 0;
                // Warehouse transfers are delivery documents of type 3. The receiving unit is the
                // target warehouse, and only the warehouse and goods filters apply.
                sb.AppendLine("insert " + strTbResult);
                sb.AppendLine(" (ctype,cbillout,ddateout,posteddate,cunitout,cunitin,cmanualidout,cgoods,ccolor,clong");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // AppendLine puts each column on its own line here; SQL ignores the breaks, so
                    // the result is the same as the Append form in the other blocks.
                    sb.AppendLine(",out_s" + i.ToString());
                    sb.AppendLine(",dif_s" + i.ToString());
                }
                sb.AppendLine(",out_tnum,dif_tnum,out_tmoney,dif_tmoney,out_CostAmount,dif_CostAmount,out_CompanyCostAmount,dif_CompanyCostAmount)");
                sb.AppendLine(" select '仓库调出',a.deliveryid,convert(char(10),a.delivery_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.warehouse_no+'  '+isnull(wt.warehouse_na,''),a.towarehouse_no+'  '+isnull(twt.warehouse_na,''),a.manual_id,b.goods_no,c.colorid,c.long");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.AppendLine(",sum(c.s" + i.ToString() + ")");
                    sb.AppendLine(",sum(c.s" + i.ToString() + ")");
                }
                sb.AppendLine(",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.unitprice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.unitprice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice)  ");
                sb.AppendLine(" from delivery a");
                // With left joins, a document without goods lines yields a null goods_no. The IN
                // test on the goods filter rejects null, so such documents still add no rows.
                sb.AppendLine(" left join deliverygoods b on a.deliveryid=b.deliveryid");
                sb.AppendLine(" left join deliverydetail c on b.deliverygoodsid=c.deliverygoodsid");
                sb.AppendLine(" left join warehouse wt on a.warehouse_no=wt.warehouse_no");
                sb.AppendLine(" left join warehouse twt on a.towarehouse_no=twt.warehouse_no");
                sb.AppendLine(" where a.type=3 and a.posted=1");//仓库调出单
                sb.AppendLine(" and a.warehouse_no in (select [id] from " + tbWarehouseFilter + ")");
                sb.AppendLine(" and b.goods_no in (select [id] from " + tbGoodsFilter + ")");
                sb.AppendLine(" and a.delivery_date>='" + _DateBegin.ToShortDateString() + "'");
                sb.AppendLine("and a.delivery_date<='" + _DateEnd.ToShortDateString() + "'");//按日期过滤数据源
                // The grouping repeats the select expressions, as SQL Server requires for columns
                // that are not aggregated.
                sb.AppendLine(" group by a.deliveryid,convert(char(10),a.delivery_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.warehouse_no+'  '+isnull(wt.warehouse_na,'')");
                sb.AppendLine(",a.towarehouse_no+'  '+isnull(twt.warehouse_na,''),a.manual_id,b.goods_no,c.colorid,c.long");
                //分组
                da.ExecuteNonQuery(sb.ToString());//执行SQL脚本
                #endregion
            }

            if (_IsContainsShopReturn)
            {
                #region 加入店铺退货单数据：
                sb.Length = 0;
                // Shop returns: the shop (customer) is the sending unit and the warehouse the
                // receiving unit. Money uses BalancePrice, and only the customer and goods filters
                // apply.
                sb.AppendLine("insert " + strTbResult);
                sb.AppendLine(" (ctype,cbillout,ddateout,posteddate,cunitout,cunitin,cmanualidout,cgoods,ccolor,clong");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",out_s" + i.ToString());
                    sb.Append(",dif_s" + i.ToString());
                }
                sb.AppendLine(",out_tnum,dif_tnum,out_tmoney,dif_tmoney,out_CostAmount,dif_CostAmount,out_CompanyCostAmount,dif_CompanyCostAmount)");
                sb.AppendLine(" select '店铺退货',a.dealereturnid,convert(char(10),a.return_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.customer_id+'  '+isnull(ct.abbrev,''),a.warehouse_no+'  '+isnull(wt.warehouse_na,''),a.manual_id,b.goods_no,c.colorid,c.long");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",sum(c.s" + i.ToString() + ")");
                    sb.Append(",sum(c.s" + i.ToString() + ")");
                }
                sb.AppendLine(",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice) ");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice) ");
                sb.AppendLine(" from dealereturn a");
                sb.AppendLine(" left join dealereturngoods b on a.dealereturnid=b.dealereturnid");
                sb.AppendLine(" left join dealereturndetail c on b.dealereturngoodsid=c.dealereturngoodsid");
                sb.AppendLine(" left join customer ct on a.customer_id=ct.customer_id");
                sb.AppendLine(" left join warehouse wt on a.warehouse_no=wt.warehouse_no");
                sb.AppendLine(" where a.posted=1 AND Type=1 ");//店铺退货单
                sb.AppendLine(" and a.customer_id in (select [id] from " + tbCustomerFilter + ")");
                sb.AppendLine(" and b.goods_no in (select [id] from " + tbGoodsFilter + ")");
                sb.AppendLine(" and a.return_date>='" + _DateBegin.ToShortDateString() + "'");
                sb.AppendLine("and a.return_date<='" + _DateEnd.ToShortDateString() + "'");//按日期过滤数据源
                sb.AppendLine(" group by a.dealereturnid,convert(char(10),a.return_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.customer_id+'  '+isnull(ct.abbrev,''),a.warehouse_no+'  '+isnull(wt.warehouse_na,'')");
                sb.AppendLine(",a.manual_id,b.goods_no,c.colorid,c.long");
                //分组
                da.ExecuteNonQuery(sb.ToString());//执行SQL脚本
                #endregion
            }

            if (_IsContainsShopTOut)
            {
                #region 加入店铺调出单数据：
                sb.Length = 0;
                // Shop-to-shop transfers: both units are customers, joined twice as ct and tct.
                // The sending shop must pass the customer filter; the receiving shop is not
                // filtered.
                sb.AppendLine("insert " + strTbResult);
                sb.AppendLine(" (ctype,cbillout,ddateout,posteddate,cunitout,cunitin,cmanualidout,cgoods,ccolor,clong");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",out_s" + i.ToString());
                    sb.Append(",dif_s" + i.ToString());
                }
                sb.AppendLine(",out_tnum,dif_tnum,out_tmoney,dif_tmoney,out_CostAmount,dif_CostAmount,out_CompanyCostAmount,dif_CompanyCostAmount)");
                sb.AppendLine(" select '店铺调出',a.shoptoutid,convert(char(10),a.tout_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.toutshop+'  '+isnull(ct.abbrev,''),a.tinshop+'  '+isnull(tct.abbrev,''),a.manual_id,b.goods_no,c.colorid,c.long");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",sum(c.s" + i.ToString() + ")");
                    sb.Append(",sum(c.s" + i.ToString() + ")");
                }
                sb.AppendLine(",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice) ");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice) ");
                sb.AppendLine(" from shoptout a");
                sb.AppendLine(" left join shoptoutgoods b on a.shoptoutid=b.shoptoutid");
                sb.AppendLine(" left join shoptoutdetail c on b.shoptoutgoodsid=c.shoptoutgoodsid");
                sb.AppendLine(" left join customer ct on a.toutshop=ct.customer_id");
                sb.AppendLine(" left join customer tct on a.tinshop=tct.customer_id");
                sb.AppendLine(" where a.posted=1");//调出单
                sb.AppendLine(" and a.toutshop in (select [id] from " + tbCustomerFilter + ")");
                sb.AppendLine(" and b.goods_no in (select [id] from " + tbGoodsFilter + ")");
                sb.AppendLine(" and a.tout_date>='" + _DateBegin.ToShortDateString() + "'");
                sb.AppendLine(" and a.tout_date<='" + _DateEnd.ToShortDateString() + "'");//按日期过滤数据源
                sb.AppendLine(" group by a.shoptoutid,convert(char(10),a.tout_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.toutshop+'  '+isnull(ct.abbrev,''),a.tinshop+'  '+isnull(tct.abbrev,'')");
                sb.AppendLine(",a.manual_id,b.goods_no,c.colorid,c.long");
                //分组
                da.ExecuteNonQuery(sb.ToString());//执行SQL脚本
                #endregion
            }

            // Second phase for customer deliveries. This update copies the id, dates, unit and
            // manual id of the posted type 1 shop receipt onto every outgoing row of the same
            // delivery. When several posted receipts point to one delivery, UPDATE ... FROM takes
            // one of them, and which one is not defined.
            if (_IsContainsDeliveryToCustomer)
            {
                #region 关联仓库出货收货单数据：
                sb.Length = 0;
                sb.AppendLine("update " + strTbResult);
                sb.AppendLine(" set cbillin=z.shoptinid");
                sb.AppendLine(",ddatein=convert(char(10),z.tin_date,120)");
                sb.AppendLine(",inposteddate=convert(char(10),z.posteddate,120)");
                sb.AppendLine(",cunitin=z.tinshop+'  '+isnull(ct.abbrev,'')");
                sb.AppendLine(",cmanualidin=z.manual_id");
                sb.AppendLine(" from shoptin z");//仓库出货店铺收货单
                sb.AppendLine(" left join customer ct on z.tinshop=ct.customer_id");
                // The trailing "and " joins onto the next line's test against the work table,
                // which limits the update to rows whose cbillout equals the receipt's deliveryid.
                sb.AppendLine(" where z.type=1 and z.posted=1 and ");//仓库出货店铺收货单
                sb.AppendLine(strTbResult + ".cbillout=z.deliveryid");//关联数据
                da.ExecuteNonQuery(sb.ToString());
                #endregion
                #region 加入仓库出货店铺收货单数据：
                sb.Length = 0;
                // Receipt rows: the in_ columns get the received quantity and the dif_ columns its
                // negation. The dif sums over one delivery, goods, color and long therefore come
                // out as sent minus received.
                sb.AppendLine("insert " + strTbResult);
                sb.AppendLine("(ctype,cbillin,ddatein,inposteddate,cunitin,cmanualidin,cgoods,ccolor,clong");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",in_s" + i.ToString());
                    sb.Append(",dif_s" + i.ToString());
                }
                sb.AppendLine(",in_tnum,dif_tnum,in_tmoney,dif_tmoney,cbillout,ddateout,cunitout,cmanualidout,in_CostAmount,dif_CostAmount,in_CompanyCostAmount,dif_CompanyCostAmount)");
                // Receipt rows carry the same ctype label as their outgoing rows, so grouping on
                // ctype keeps both sides together.
                sb.AppendLine(" select '仓库出货',a.shoptinid,convert(char(10),a.tin_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.tinshop+'  '+isnull(ct.abbrev,''),a.manual_id,b.goods_no,c.colorid,c.long");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",sum(c.s" + i.ToString() + ")");
                    sb.Append(",(-1)*sum(c.s" + i.ToString() + ")");
                }
                sb.AppendLine(",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",(-1)*sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");
                sb.AppendLine(",(-1)*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");
                // cbillout comes from the receipt itself, while the outgoing date, unit and manual
                // id come from the matching outgoing row z. A receipt line whose goods, color or
                // long is absent from the delivery gets nulls there but keeps the delivery id.
                sb.AppendLine(",a.deliveryid,z.ddateout,z.cunitout,z.cmanualidout");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",-1*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice)");
                sb.AppendLine(",-1*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice) ");
                sb.AppendLine(" from shoptin a");
                sb.AppendLine(" left join shoptinssgoods b on a.shoptinid=b.shoptinid");
                sb.AppendLine(" left join shoptinssdetail c on b.shoptinssgoodsid=c.shoptinssgoodsid");
                sb.AppendLine(" left join customer ct on a.tinshop=ct.customer_id");
                // Self-join to the work table, read within the insert into it. z only supplies the
                // outgoing row's header fields, and a null long never matches because = is not
                // true on null.
                sb.AppendLine(" left join " + strTbResult + " z");
                sb.AppendLine("  on a.deliveryid=z.cbillout and b.goods_no=z.cgoods and c.colorid=z.ccolor and c.long=z.clong");
                sb.AppendLine(" where a.type=1 and a.posted=1");//仓库出货店铺收货单
                // Only receipts of deliveries already in the work table are taken. This is how the
                // date range and the permission filters reach the receipts; the receipt dates
                // themselves are not filtered.
                sb.AppendLine(" and a.deliveryid in (select [cbillout] from " + strTbResult + ")");//检查计算临时表
                sb.AppendLine(" and b.goods_no in (select [id] from " + tbGoodsFilter + ")");//仓库出货店铺收货单不需要过滤仓库
                sb.AppendLine(" group by a.shoptinid,convert(char(10),a.tin_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.tinshop+'  '+isnull(ct.abbrev,''),a.manual_id,b.goods_no,c.colorid,c.long");
                sb.AppendLine(",a.deliveryid,z.ddateout,z.cunitout,z.cmanualidout");
                //分组
                da.ExecuteNonQuery(sb.ToString());//执行SQL脚本
                #endregion
            }
            if (_IsContainsDeliveryToWarehouse)
            {
                #region 关联仓库调出入收货数据：
                sb.Length = 0;
                // Receipts of warehouse transfers are posted pureceipt documents of type 2, linked
                // through their deliveryid.
                sb.AppendLine("update " + strTbResult);
                sb.AppendLine(" set cbillin=z.pureceiptid");
                sb.AppendLine(",ddatein=convert(char(10),z.receipt_date,120)");
                sb.AppendLine(",inposteddate=convert(char(10),z.posteddate,120)");
                sb.AppendLine(",cunitin=z.warehouse_no+'  '+isnull(wt.warehouse_na,'')");
                sb.AppendLine(",cmanualidin=z.manual_id");
                sb.AppendLine(" from pureceipt z");//仓库调出仓库收货单
                sb.AppendLine(" left join warehouse wt on z.warehouse_no=wt.warehouse_no");
                sb.AppendLine(" where z.type=2 and z.posted=1 and ");//仓库调出仓库收货单
                sb.AppendLine(strTbResult + ".cbillout=z.deliveryid");//关联数据
                da.ExecuteNonQuery(sb.ToString());
                #endregion
                #region 加入仓库调出仓库收货单数据：
                sb.Length = 0;
                sb.AppendLine("insert " + strTbResult);
                sb.AppendLine(" (ctype,cbillin,ddatein,inposteddate,cunitin,cmanualidin,cgoods,ccolor,clong");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",in_s" + i.ToString());
                    sb.Append(",dif_s" + i.ToString());
                }
                sb.AppendLine(",in_tnum,dif_tnum,in_tmoney,dif_tmoney,cbillout,ddateout,cunitout,cmanualidout,in_CostAmount,dif_CostAmount,in_CompanyCostAmount,dif_CompanyCostAmount)");
                // Same pattern as the delivery receipts: positive in_ columns, negated dif_
                // columns, and the type label of the outgoing rows.
                sb.AppendLine(" select '仓库调出',a.pureceiptid,convert(char(10),a.receipt_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.warehouse_no+'  '+isnull(wt.warehouse_na,''),a.manual_id,b.goods_no,c.colorid,c.long");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",sum(c.s" + i.ToString() + ")");
                    sb.Append(",(-1)*sum(c.s" + i.ToString() + ")");
                }
                sb.AppendLine(",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",(-1)*sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");
                sb.AppendLine(",(-1)*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");
                sb.AppendLine(",a.deliveryid,z.ddateout,z.cunitout,z.cmanualidout");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",-1*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice)");
                sb.AppendLine(",-1*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice) ");
                sb.AppendLine(" from pureceipt a");
                sb.AppendLine(" left join pureceiptgoods b on a.pureceiptid=b.pureceiptid");
                sb.AppendLine(" left join pureceiptdetail c on b.pureceiptgoodsid=c.pureceiptgoodsid");
                sb.AppendLine(" left join warehouse wt on a.warehouse_no=wt.warehouse_no");
                sb.AppendLine(" left join " + strTbResult + " z");
                sb.AppendLine("  on a.deliveryid=z.cbillout and b.goods_no=z.cgoods and c.colorid=z.ccolor and c.long=z.clong");
                sb.AppendLine(" where a.type=2 and a.posted=1");//仓库调出仓库收货单
                sb.AppendLine(" and a.deliveryid in (select [cbillout] from " + strTbResult + ")");//检查计算临时表
                sb.AppendLine(" and b.goods_no in (select [id] from " + tbGoodsFilter + ")");//仓库调出仓库收货单不需要过滤仓库
                sb.AppendLine(" group by a.pureceiptid,convert(char(10),a.receipt_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.warehouse_no+'  '+isnull(wt.warehouse_na,''),a.manual_id,b.goods_no,c.colorid,c.long");
                sb.AppendLine(",a.deliveryid,z.ddateout,z.cunitout,z.cmanualidout");
                //分组
                da.ExecuteNonQuery(sb.ToString());//执行SQL脚本
                #endregion
            }

            if (_IsContainsShopReturn)
            {
                #region 关联店铺退货仓库收货数据：
                sb.Length = 0;
                // Receipts of shop returns are pureceipt documents of type 3. The derived table z
                // unions two ways a receipt can point to a return. In the first, its dealereturnid
                // is read as a return notice id and followed to the return that carries that
                // renoticeid. In the second, it is read directly as a return id.
                sb.AppendLine("update " + strTbResult);
                sb.AppendLine(" set cbillin=z.pureceiptid");
                sb.AppendLine(",ddatein=convert(char(10),z.receipt_date,120)");
                sb.AppendLine(",inposteddate=convert(char(10),z.posteddate,120)");
                sb.AppendLine(",cunitin=z.warehouse_no+'  '+isnull(wt.warehouse_na,'')");
                sb.AppendLine(",cmanualidin=z.manual_id");
                sb.AppendLine(" from (");//仓库收货单
                sb.AppendLine(" select a.pureceiptid,a.receipt_date,a.posteddate,a.warehouse_no,a.manual_id,a.type,a.posted,c.dealereturnid from pureceipt a");
                sb.AppendLine(" left join renotice b on a.dealereturnid=b.renoticeid");
                sb.AppendLine(" left join dealereturn c on b.renoticeid=c.renoticeid");
                sb.AppendLine(" union all");
                sb.AppendLine(" select a.pureceiptid,a.receipt_date,a.posteddate,a.warehouse_no,a.manual_id,a.type,a.posted,b.dealereturnid from pureceipt a");
                sb.AppendLine(" left join dealereturn b on a.dealereturnid=b.dealereturnid");
                sb.AppendLine(" )z");
                sb.AppendLine(" left join warehouse wt on z.warehouse_no=wt.warehouse_no");
                sb.AppendLine(" where z.type=3 and z.posted=1 and ");//换出仓库收货单
                sb.AppendLine(strTbResult + ".cbillout=z.dealereturnid");//关联数据
                da.ExecuteNonQuery(sb.ToString());
                #endregion
                #region 加入换出仓库收货单数据：
                sb.Length = 0;
                // These receipt rows are found through cbillin rather than cbillout, so the update
                // above must run first. The return id comes from the matched outgoing row z, and
                // it stays null for a receipt line with no matching goods, color and long.
                sb.AppendLine("insert " + strTbResult);
                sb.AppendLine("(ctype,cbillin,ddatein,inposteddate,cunitin,cmanualidin,cgoods,ccolor,clong");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",in_s" + i.ToString());
                    sb.Append(",dif_s" + i.ToString());
                }
                sb.AppendLine(",in_tnum,dif_tnum,in_tmoney,dif_tmoney,cbillout,ddateout,cunitout,cmanualidout,in_CostAmount,dif_CostAmount,in_CompanyCostAmount,dif_CompanyCostAmount)");
                sb.AppendLine(" select '店铺退货',a.pureceiptid,convert(char(10),a.receipt_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.warehouse_no+'  '+isnull(wt.warehouse_na,''),a.manual_id,b.goods_no,c.colorid,c.long");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",sum(c.s" + i.ToString() + ")");
                    sb.Append(",(-1)*sum(c.s" + i.ToString() + ")");
                }
                sb.AppendLine(",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",(-1)*sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");
                sb.AppendLine(",(-1)*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");

                sb.AppendLine(",z.cbillout,z.ddateout,z.cunitout,z.cmanualidout");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",-1*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice) ");
                sb.AppendLine(",-1*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice) ");
                sb.AppendLine(" from pureceipt a");  //左外连接保证计算出临时表所有记录
                sb.AppendLine(" left join pureceiptgoods b on a.pureceiptid=b.pureceiptid");
                sb.AppendLine(" left join pureceiptdetail c on b.pureceiptgoodsid=c.pureceiptgoodsid");
                sb.AppendLine(" left join warehouse wt on a.warehouse_no=wt.warehouse_no");
                sb.AppendLine(" left join " + strTbResult + " z");
                // Matches on the receipt id written by the update, plus goods, color and long.
                sb.AppendLine(" on a.pureceiptid=z.cbillin and b.goods_no=z.cgoods and c.colorid=z.ccolor and c.long=z.clong");
                sb.AppendLine(" where a.type=3 and a.posted=1");//换出仓库收货单
                sb.AppendLine(" and a.pureceiptid in (select cbillin from " + strTbResult + ")");//检查计算临时表
                sb.AppendLine(" and b.goods_no in (select [id] from " + tbGoodsFilter + ")");//换出仓库收货单不需要过滤仓库
                sb.AppendLine(" group by a.pureceiptid,convert(char(10),a.receipt_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.warehouse_no+'  '+isnull(wt.warehouse_na,''),a.manual_id,b.goods_no,c.colorid,c.long");
                sb.AppendLine(",z.cbillout,z.ddateout,z.cunitout,z.cmanualidout");
                //分组
                da.ExecuteNonQuery(sb.ToString());//执行SQL脚本
                #endregion

            }

            if (_IsContainsShopTOut)
            {
                #region 关联店铺调出店铺收货数据：
                sb.Length = 0;
                // Receipts of shop-to-shop transfers are shoptin documents of type 2, linked
                // through shoptoutid.
                sb.AppendLine("update " + strTbResult);
                sb.AppendLine(" set cbillin=z.shoptinid");
                sb.AppendLine(",ddatein=convert(char(10),z.tin_date,120)");
                sb.AppendLine(",inposteddate=convert(char(10),z.posteddate,120)");
                sb.AppendLine(",cunitin=z.tinshop+'  '+isnull(ct.abbrev,'')");
                sb.AppendLine(",cmanualidin=z.manual_id");
                sb.AppendLine(" from shoptin z");//店铺调出店铺收货单
                sb.AppendLine(" left join customer ct on z.tinshop=ct.customer_id");
                sb.AppendLine(" where z.type=2 and z.posted=1 and ");//店铺调出店铺收货单
                sb.AppendLine(strTbResult + ".cbillout=z.shoptoutid");//关联数据
                da.ExecuteNonQuery(sb.ToString());
                #endregion
                #region 加入店铺调出店铺收货单数据：
                sb.Length = 0;
                sb.AppendLine("insert " + strTbResult);
                sb.AppendLine(" (ctype,cbillin,ddatein,inposteddate,cunitin,cmanualidin,cgoods,ccolor,clong");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",in_s" + i.ToString());
                    sb.Append(",dif_s" + i.ToString());
                }
                sb.AppendLine(",in_tnum,dif_tnum,in_tmoney,dif_tmoney,cbillout,ddateout,cunitout,cmanualidout,in_CostAmount,dif_CostAmount,in_CompanyCostAmount,dif_CompanyCostAmount)");
                sb.AppendLine(" select '店铺调出',a.shoptinid,convert(char(10),a.tin_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.tinshop+'  '+isnull(ct.abbrev,''),a.manual_id,b.goods_no,c.colorid,c.long");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Append(",sum(c.s" + i.ToString() + ")");
                    sb.Append(",(-1)*sum(c.s" + i.ToString() + ")");
                }
                sb.AppendLine(",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",(-1)*sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");
                sb.AppendLine(",(-1)*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.BalancePrice)");

                // The transfer id comes from the receipt itself, so it is set even when z finds no
                // matching outgoing line.
                sb.AppendLine(",a.shoptoutid,z.ddateout,z.cunitout,z.cmanualidout");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",-1*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CostPrice)");
                sb.AppendLine(",sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice)");
                sb.AppendLine(",-1*sum((" + SizeField.GetSizeAddField(intSizeCount, "c.") + ")*b.CompanyCostPrice) ");
                sb.AppendLine(" from shoptin a");
                sb.AppendLine(" left join shoptinssgoods b on a.shoptinid=b.shoptinid");
                sb.AppendLine(" left join shoptinssdetail c on b.shoptinssgoodsid=c.shoptinssgoodsid");
                sb.AppendLine(" left join customer ct on a.tinshop=ct.customer_id");
                sb.AppendLine(" left join " + strTbResult + " z");
                sb.AppendLine("   on a.shoptoutid=z.cbillout and b.goods_no=z.cgoods and c.colorid=z.ccolor and c.long=z.clong");
                sb.AppendLine(" where a.type=2 and a.posted=1");//店铺调出店铺收货单
                // As with deliveries, only receipts of transfers already in the work table are
                // taken.
                sb.AppendLine(" and a.shoptoutid in (select [cbillout] from " + strTbResult + ")");//检查计算临时表
                sb.AppendLine(" and b.goods_no in (select [id] from " + tbGoodsFilter + ")");//店铺调出店铺收货单不需要过滤仓库
                sb.AppendLine(" group by a.shoptinid,convert(char(10),a.tin_date,120),convert(char(10),a.posteddate,120)");
                sb.AppendLine(",a.tinshop+'  '+isnull(ct.abbrev,''),a.manual_id,b.goods_no,c.colorid,c.long");
                sb.AppendLine(",a.shoptoutid,z.ddateout,z.cunitout,z.cmanualidout");
                //分组
                da.ExecuteNonQuery(sb.ToString());//执行SQL脚本
                #endregion
            }
        }

        /// <summary>
        /// Builds the select list for GetResult. It first strips the six markers from the helper's
        /// OutItem, leaving the plain columns, and then appends the aggregate columns that the
        /// markers asked for. For example, 'X, #尺码#, Y' becomes 'X, , Y', the ', ,' collapse then
        /// gives 'X, Y', and a marker at either end leaves a comma that the trims below cut.
        /// </summary>
        string GetOutItem()
        {
            string strOutItem = "";
            string tmp = outItemHelper.OutItem;
            tmp = tmp.Replace("#尺码#", "");
            tmp = tmp.Replace(", ,", ",");
            tmp = tmp.Replace("#吊牌额#", "");
            tmp = tmp.Replace(", ,", ",");
            tmp = tmp.Replace("#计划成本金额#", "");
            tmp = tmp.Replace(", ,", ",");
            tmp = tmp.Replace("#实际成本金额#", "");
            tmp = tmp.Replace(", ,", ",");
            tmp = tmp.Replace("#公司成本金额#", "");
            tmp = tmp.Replace(", ,", ",");
            tmp = tmp.Replace("#结算额#", "");
            tmp = tmp.Replace(", ,", ",");
            tmp = tmp.Trim();
            // A list that held only markers ends as a lone comma or as nothing; both become empty.
            if (tmp == "," || tmp == "")
                tmp = "";
            else
                if (tmp[tmp.Length - 1] == ',')
                    tmp = tmp.Substring(0, tmp.Length - 1);
            // Drops a comma left at the front by a marker that stood first.
            if (tmp.Length >= 1)
            {
                if (tmp[0] == ',')
                    tmp = tmp.Substring(1);
            }
            // Horizontal layout in three blocks, sent (发出), received (收货) and difference (差额).
            // Each block has optional per-size sums, the quantity total and the optional money
            // columns, and every alias carries its block name before the $.
            if (!IsVertical)
            {
                sb.Length = 0;
                // AppendLine of an empty string still writes a newline, so an empty plain list
                // leaves the buffer starting with a newline.
                sb.AppendLine(tmp.Length >= 1 ? tmp : "");
                if (hasSize)
                {
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        sb.Append(",sum(out_s" + i.ToString() + ")");
                        sb.Append(" 发出$S" + i.ToString());
                    }
                }

                sb.AppendLine(",sum(out_tnum) 发出$合计");
                // Plan cost is derived here rather than stored: quantity times machining plus
                // material price from the plan table pp, with a missing price counted as 0. The
                // tag amount likewise uses g.unitprice from the goods table; both aliases come
                // from GetResult's joins.
                sb.AppendLine(!hasPlanMoney ? "" : ",sum(out_tnum*(isnull(pp.machiningprice,0)+isnull(pp.materialprice,0))) 发出$计划成本");
                sb.AppendLine(!hasDpMoney ? "" : ",sum(out_tnum*g.unitprice) 发出$吊牌额");
                sb.AppendLine(!hasBalanceMoney ? "" : ",sum(out_tmoney) 发出$结算额");
                sb.AppendLine(!hasCostAmount ? "" : ",sum(out_CostAmount) 发出$实际成本金额");
                sb.AppendLine(!hasCompanyCostAmount ? "" : ",sum(out_CompanyCostAmount) 发出$公司成本金额");

                if (hasSize)
                {
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        sb.Append(",sum(in_s" + i.ToString() + ")");
                        sb.Append(" 收货$S" + i.ToString());
                    }
                }

                // The received block has no plan cost column.
                sb.AppendLine(",sum(in_tnum) 收货$合计");
                sb.AppendLine(!hasDpMoney ? "" : ",sum(in_tnum*g.unitprice) 收货$吊牌额");
                sb.AppendLine(!hasBalanceMoney ? "" : ",sum(in_tmoney) 收货$结算额");
                sb.AppendLine(!hasCostAmount ? "" : ",sum(in_CostAmount) 收货$实际成本金额");
                sb.AppendLine(!hasCompanyCostAmount ? "" : ",sum(in_CompanyCostAmount) 收货$公司成本金额");

                if (hasSize)
                {
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        sb.Append(",sum(dif_s" + i.ToString() + ")");
                        sb.Append(" 差额$S" + i.ToString());
                    }
                }

                // The difference amounts sum the dif columns, so receipt rows subtract from
                // outgoing rows within each group.
                sb.AppendLine(",sum(dif_tnum) 差额$合计");
                sb.AppendLine(!hasPlanMoney ? "" : ",sum(dif_tnum*(isnull(pp.machiningprice,0)+isnull(pp.materialprice,0))) 差额$计划成本金额");
                sb.AppendLine(!hasCostAmount ? "" : ",sum(dif_CostAmount) 差额$实际成本金额");
                sb.AppendLine(!hasCompanyCostAmount ? "" : ",sum(dif_CompanyCostAmount) 差额$公司成本金额");
                sb.AppendLine(!hasDpMoney ? "" : ",sum(dif_tnum*g.unitprice) 差额$吊牌额");

                sb.AppendLine(!hasBalanceMoney ? "" : ",sum(dif_tmoney) 差额$结算额");
                strOutItem = sb.ToString();
                // With no plain columns, the first aggregate's comma follows that newline. Both
                // are cut so the SELECT does not start with a comma.
                if (strOutItem.StartsWith(Environment.NewLine + ","))
                {
                    strOutItem = strOutItem.Substring(Environment.NewLine.Length + 1);
                }
            }
            else
            {
                #region 竖版
                // The vertical layout reads the per-size table that GetResult builds: the size
                // label a.Size, quantity totals, balance amounts and tag amounts. Cost and plan
                // amounts are not offered in this layout.
                strOutItem = tmp;
                if (hasSize)
                {
                    if (IsVertical)
                    {
                        // Nulls in the quantity totals are summed as 0.
                        strOutItem += " ,a.Size 尺码,sum(isnull(差额$合计,0)) as 差额$合计, sum(isnull(收货$合计,0)) as 收货$合计, sum(isnull(发出$合计,0)) as [发出$合计] ";
                    }



                }
                if (hasBalanceMoney)
                {
                    strOutItem += " ,sum(isnull(差额$结算额,0)) as 差额$结算额,sum(isnull(收货$结算额,0)) as 收货$结算额,sum(isnull(发出$结算额,0)) as 发出$结算额 ";

                }

                if (hasDpMoney)
                {

                    // Tag amounts multiply each size row's quantity by the goods' unitprice.
                    strOutItem += " ,sum(差额$合计*g.unitprice) as 差额$吊牌额  ,sum(收货$合计*g.unitprice) as 收货$吊牌额,sum(发出$合计*g.unitprice) as 发出$吊牌额 ";
                }
                #endregion
            }
            return strOutItem;
        }

        /// <summary>
        /// Set by CheckData from the markers in OutItem; each one switches on a group of columns in
        /// GetOutItem.
        /// </summary>
        private bool hasSize;
        private bool hasDpMoney;
        private bool hasPlanMoney;
        private bool hasCostAmount;
        private bool hasCompanyCostAmount;
        private bool hasBalanceMoney;
        /// <summary>
        /// Stays false unless OtherFilter has an IsVertical row, which InitData reads.
        /// </summary>
        bool IsVertical = false;
        /// <summary>
        /// 检查报表数据格式
        /// </summary>
        void CheckData()
        {
            // A marker found anywhere in the OutItem text turns its flag on. Matching is by exact
            // substring, and the same six markers are the ones GetOutItem removes.
            string tmp = outItemHelper.OutItem;
              hasSize= (tmp.IndexOf("#尺码#") != (-1));//是否有尺码
              hasDpMoney=tmp.IndexOf("#吊牌额#")!=(-1);
              hasPlanMoney= tmp.IndexOf("#计划成本金额#") != (-1);
              hasCostAmount = tmp.IndexOf("#实际成本金额#") != (-1);
              hasCompanyCostAmount = tmp.IndexOf("#公司成本金额#") != (-1);
              hasBalanceMoney =tmp.IndexOf("#结算额#") != (-1);
        }
        /// <summary>
        /// 获取最后结果数据表
        /// </summary>
        /// <returns></returns>
        DataTable GetResult()
        {
            // Runs the final query over the work table and applies FilterStatus. In horizontal
            // mode it selects straight from the work table. In vertical mode it first turns every
            // size slot into its own row in a second work table, then selects from that table and
            // adds a.Size to the grouping.
            DataTable dataTable = null;
            // Called before sb is cleared below, because GetOutItem builds its text in the same
            // buffer.
            string outItem = GetOutItem();
            if (!IsVertical)
            {
                sb.Length = 0;
                sb.AppendLine(" SELECT " + outItem);
                // Each output row also gets the smallest Size_Class among its goods.
                sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
                sb.AppendLine(" from " + strTbResult);
                // with (nolock) reads without shared locks, so rows that other sessions are
                // changing can be read.
                sb.AppendLine(" a with (nolock) ");
                sb.AppendLine(" left join [plan] pp with (nolock) on a.cgoods=pp.goods_no");
                sb.AppendLine(" left join [vplan] vp with (nolock) on a.cgoods=vp.goods_no");
                sb.AppendLine(" left join shoptin de with (nolock) on de.shoptinid = a.cbillin ");
                // The inner joins to goods and to the goods filter drop work rows whose goods are
                // missing from either table.
                sb.AppendLine(" inner join [goods] g with (nolock) on a.cgoods=g.goods_no");
                sb.AppendLine(" LEFT JOIN Supply gs with (nolock) ON g.supply_no=gs.supply_no");
                sb.AppendLine(" left join vgoodscolor gc with (nolock) on a.cgoods=gc.goods_no and a.ccolor=gc.colorid");
                // This join matches cunitin only when it has the id, two spaces and abbreviation
                // form that CalData writes for shop units.
                sb.AppendLine(" left outer join customer ct with (nolock) on ct.customer_id+'  '+isnull(ct.abbrev,'') = a.cunitin ");
                sb.AppendLine("  inner join " + tbGoodsFilter + " as go on go.ID=a.cgoods");
                // GroupItem and OrderItem are appended verbatim and must bring their own GROUP BY
                // and ORDER BY keywords, as the vertical branch's handling of GroupItem shows.
                sb.AppendLine(outItemHelper.GroupItem);
                sb.AppendLine(outItemHelper.OrderItem);
                dataTable = da.ExecuteQueryDataTable(sb.ToString());

                FilterStatus(dataTable);
            }
            else
            {    //竖版
                #region 设置尺码列
                sb.Length = 0;
                // Second work table for the vertical layout.
                string tmpTbResult = Generic.GetTmpTableName();
                // SELECT ... INTO with WHERE 1=0 copies the column types without any rows. 'cgoods
                // Size' gives Size the type of cgoods, and the CASTs make the totals int and the
                // amounts decimal(10,2).
                sb.AppendLine("SELECT ctype,cbillout,ddateout,posteddate,cunitout,cmanualidout,cbillin");
                sb.AppendLine(",ddatein, cunitin,inposteddate,cmanualidin,cgoods Size,ccolor,clong,cgoods");
                sb.AppendLine(",CAST(0 as int) as [发出$合计] ");
                sb.AppendLine(",CAST(0 as decimal(10,2)) as  [发出$结算额] ");
                sb.AppendLine(",CAST(0 as int) as  收货$合计");
                sb.AppendLine(",CAST(0 as decimal(10,2)) as 收货$结算额");
                sb.AppendLine(",CAST(0 as int) as 差额$合计");
                sb.AppendLine(",CAST(0 as decimal(10,2)) as 差额$结算额");
                sb.AppendFormat("into {0} \n",tmpTbResult);
                sb.AppendLine("from " + strTbResult);
                sb.AppendLine(" WHERE 1=0");
                da.ExecuteNonQuery(sb.ToString());

                // One INSERT per size slot: for slot i, each group of the work table yields a row
                // labeled with the size name DictSize gives field Si for the goods' size class. N
                // slots thus give up to N rows per group, and goods whose size class has no entry
                // for Si add nothing for that slot.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Length = 0;
                    sb.AppendFormat("INSERT INTO {0}  \n", tmpTbResult);
                    sb.AppendLine("( ctype,cbillout,ddateout,posteddate,cunitout,cmanualidout,cbillin");
                    sb.AppendLine(",ddatein, cunitin,inposteddate,cmanualidin, Size,ccolor,clong,cgoods");
                    sb.AppendLine(",发出$合计");
                    sb.AppendLine(",发出$结算额");
                    sb.AppendLine(",收货$合计");
                    sb.AppendLine(",收货$结算额");
                    sb.AppendLine(",差额$合计");
                    sb.AppendLine(",差额$结算额");
                    sb.AppendLine(")");
                    sb.AppendLine("SELECT ");
                    sb.AppendLine("ctype,cbillout,ddateout,posteddate,cunitout,cmanualidout,cbillin ");
                    sb.AppendLine(",ddatein, cunitin,inposteddate,cmanualidin, DS.Size,ccolor,clong ,cgoods");
                    //发出数量、收货数量、差异数量
                    sb.AppendFormat(",sum(out_s" + i.ToString() + ")");
                    //发出金额、收货金额和差异金额
                    sb.AppendFormat(",sum(CASE WHEN ISNULL(a.out_tnum,0)=0 THEN 0 ELSE ISNULL(a.out_tmoney,0)/ISNULL(a.out_tnum,0) END * isnull(a.out_s{0},0)) \n", i);
                    sb.AppendFormat(",sum(in_s" + i.ToString() + ")");
                    sb.AppendFormat(",sum(CASE WHEN ISNULL(a.in_tnum,0)=0 THEN 0 ELSE ISNULL(a.in_tmoney,0)/ISNULL(a.in_tnum,0) END * isnull(a.in_s{0},0)) \n", i);
                    sb.AppendFormat(",sum(dif_s" + i.ToString() + ")");
                    // On receipt rows dif_tmoney and dif_tnum are both negative, so the price
                    // stays positive and the negative quantity makes the amount negative.
                    sb.AppendFormat(",sum(CASE WHEN ISNULL(a.dif_tnum,0)=0 THEN 0 ELSE ISNULL(a.dif_tmoney,0)/ISNULL(a.dif_tnum,0) END * isnull(a.dif_s{0},0)) \n", i);

                    sb.AppendFormat("FROM {0} a \n", strTbResult);
                    sb.AppendLine("INNER JOIN Goods G ON G.Goods_No=a.cgoods");
                    sb.AppendFormat("INNER JOIN DictSize DS ON G.Size_Class=DS.Size_Class AND DS.FieldName='S{0}' \n", i);
                    // Grouping by every descriptive column plus DS.Size keeps one row per document
                    // line and size label.
                    sb.AppendLine(" group by ctype,cbillout,ddateout,posteddate,cunitout,cmanualidout,cbillin,ddatein,cunitin,inposteddate,cmanualidin,DS.Size,ccolor,clong,cgoods ");
                    da.ExecuteNonQuery(sb.ToString());
                }              
                #endregion
                // Uses the same joins as the horizontal query, but reads the per-size table and
                // does not add nolock.
                sb.Length = 0;
                sb.AppendLine(" SELECT " + outItem);
                sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
                sb.AppendLine(" from " + tmpTbResult);
                sb.AppendLine(" a   ");
                sb.AppendLine(" left join [plan] pp   on a.cgoods=pp.goods_no");
                sb.AppendLine(" left join [vplan] vp   on a.cgoods=vp.goods_no");
                sb.AppendLine(" left join shoptin de   on de.shoptinid = a.cbillin ");
                sb.AppendLine(" inner join [goods] g   on a.cgoods=g.goods_no");
                sb.AppendLine(" LEFT JOIN Supply gs   ON g.supply_no=gs.supply_no");
                sb.AppendLine(" left join vgoodscolor gc   on a.cgoods=gc.goods_no and a.ccolor=gc.colorid");
                sb.AppendLine(" left outer join customer ct   on ct.customer_id+'  '+isnull(ct.abbrev,'') = a.cunitin ");
                sb.AppendLine(" inner join " + tbGoodsFilter + " as e on e.ID=a.cgoods");
                //竖版报表
                if (IsVertical && string.IsNullOrEmpty(outItemHelper.GroupItem))
                {
                    // In this branch a.Size is added to the grouping in both cases, on its own
                    // when GroupItem is empty, so each size label gets its own result row. No
                    // ORDER BY is added in this layout.
                    sb.AppendLine("GROUP BY a.Size");
                }
                else if (IsVertical && !string.IsNullOrEmpty(outItemHelper.GroupItem)) 
                {
                    sb.AppendLine(outItemHelper.GroupItem + ",a.Size");
                }
                else
                {
                    sb.AppendLine(outItemHelper.GroupItem);
                }//竖版报表
               
                dataTable = da.ExecuteQueryDataTable(sb.ToString());

                FilterStatus(dataTable);
            }//竖版              
            return dataTable;
        }

        /// <summary>
        /// Removes rows in place according to the receipt and difference switches. It walks from
        /// the last row to the first, so RemoveAt never shifts a row still to be visited. Nothing
        /// is removed when the result has no 收货单据 column.
        /// </summary>
        void FilterStatus(DataTable dt)
        {
            int rowCount = dt.Rows.Count;
            for (int i = rowCount - 1; i >= 0; --i)
            {
                if (!dt.Columns.Contains("收货单据"))
                {
                    continue;
                }
                // With IsUnReceipt off, rows whose receipt document is null or blank are removed.
                // With it on, such rows are kept and skip the difference test below.
                if (!_IsUnReceipt)
                {
                    //去掉未收货的单据
                    if (dt.Rows[i]["收货单据"] == DBNull.Value)
                    {
                        dt.Rows.RemoveAt(i);
                        continue;
                    }
                    if (dt.Rows[i]["收货单据"].ToString().Trim() == "")
                    {
                        dt.Rows.RemoveAt(i);
                        continue;
                    }
                }
                else
                {
                    //显示未收货的单据
                    if (dt.Rows[i]["收货单据"] == DBNull.Value)
                    {                        
                        continue;
                    }
                    if (dt.Rows[i]["收货单据"].ToString().Trim() == "")
                    {
                        continue;
                    }
                }
                #region 计算是否有尺码差异
                // A row has a difference when any column whose name contains 差额$ parses as a
                // nonzero integer. Values with a decimal point, such as 12.50 from an amount
                // column, fail int.TryParse and count as 0, so only whole-number text decides.
                bool hasSizeDiff = false;
                foreach (DataColumn dc in dt.Columns)
                {
                    if (dc.ColumnName.Contains("差额$"))
                    {
                        if (dt.Rows[i][dc] != DBNull.Value)
                        {
                            string strTmp = dt.Rows[i][dc].ToString().Trim();
                            int outTmp = 0;
                            int.TryParse(strTmp, out outTmp);                          
                            if (outTmp != 0)
                            {
                                hasSizeDiff = true;
                                break;
                            }
                        }
                    }
                }
                #endregion
                // Receipted rows survive only through these two switches: IsHasDiff keeps those
                // with a difference, and IsComplete keeps those without. With both off every
                // receipted row is removed; with both on all of them are kept.
                if ((_IsHasDiff) && (hasSizeDiff))
                {
                    continue;
                }
                if ((_IsComplete)&&(!hasSizeDiff))
                {
                    continue;
                }

                dt.Rows.RemoveAt(i);
            }
        }
        #endregion

        
        /// <summary>
        /// 临时结果表名
        /// </summary>
        string strTbResult;
    }
}
