/*
 * Builds an order-versus-delivery report in the database and returns it as a DataSet. For each
 * order line it records ordered, delivered and still-owed (欠数$) quantities and amounts per size,
 * optionally next to warehouse stock. Calculate first runs InitData, which opens one manually held
 * connection, builds the user's right filter tables for warehouses, customers and goods, and reads
 * the options in the condition DataSet. It then runs pssOpenData, which fills one temporary table
 * with order rows and then delivery rows, optionally computes stock, and passes control to a
 * builder that puts sizes either in columns or in rows. All SQL is assembled as text, mostly in
 * the shared StringBuilder sb, and run through the single DataAccess instance da.
 */
using System;
using System.Data;
using System.Text;

using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// RptOrders 的摘要说明。
    /// </summary>
    public class RptOrdersPro1
    {
        #region 属性

        /// <summary>
        /// 计算条件
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// Write-only input that must be set before Calculate. The code reads its tables
        /// WarehouseFilter, CustomerFilter, GoodsFilter and OtherFilter when they are present, and
        /// it always reads OutItem.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        /// <summary>
        /// Write-only input that each Generic.Get...FilterByRight call in InitData receives, to
        /// build the user's right filter tables.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// 数据库连接对象，供业务逻辑调用
        /// </summary>
        private DataAccess da;

        #endregion

        #region 内部属性

        /// <summary>
        /// Shared SQL buffer. Each method that uses it first clears it with Length = 0, so no
        /// method may build into it while another method's text is still pending. For that reason
        /// the filter-string methods, which are called in the middle of a build, use builders of
        /// their own.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// 根据右查得到的仓库表名
        /// </summary>
        private string tbWarehouseFilter;

        /// <summary>
        /// 根据右查得到的客户表名
        /// </summary>
        private string tbCustomerFilter;

        /// <summary>
        /// 根据右查得到的货号表名
        /// </summary>
        private string tbGoodsFilter;

        /// <summary>
        /// Defaults to true. When the OtherFilter row IsCalculateFinishedBill has Data of 0 or
        /// less, the result builders zero the owed columns on rows whose Flag is 1.
        /// </summary>
        private bool _IsCalculateFinishedBill = true;

        /// <summary>
        /// Set only when the OtherFilter row IsVerticalSize has Data of exactly "1". Together with
        /// #尺码# in the output items, it selects the result with one row per size.
        /// </summary>
        private bool IsVerticalSize = false;

        /// <summary>
        /// 输出项目处理辅助类
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// 尺码组计数
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

        #endregion
        

        #region 内部方法

        /// <summary>
        /// Must run before anything else. It creates da with a manually managed connection, which
        /// stays open until pssOpenData closes it. It then builds the three right-filter tables,
        /// reads the two OtherFilter options and replaces outItemHelper with one built from the
        /// OutItem table.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            
            // The connection is opened only if NewConnection returned it closed; every later
            // statement in this run goes through this one connection.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            //构建仓库的过滤表
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                // When a WarehouseFilter table is present, the user's selection is passed along
                // with the user number; otherwise null is passed. The returned name is a table
                // that later SQL probes through its ID column.
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // The index on ID serves the EXISTS lookups and joins made against the filter table
            // later. An index name only has to be unique within its table, so the same statement
            // works for all three filters.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            //构建客户的过滤表
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            //构建货号的过滤表
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            //构建其他过滤条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtCondition = _DsCondition.Tables["OtherFilter"];
                //是否算审核的出货单
                DataRow[] cDataRow = dtCondition.Select("ID = 'IsCalculateFinishedBill'");
                // Convert.ToInt32 makes this option numeric. Any Data above zero keeps finished
                // bills counted, zero or below turns them off, and non-numeric Data throws.
                if (cDataRow.Length > 0)
                {
                    _IsCalculateFinishedBill = Convert.ToInt32(cDataRow[0]["Data"]) > 0;
                }
                //是否竖排尺码
                cDataRow = dtCondition.Select("ID = 'IsVerticalSize'");
                if (cDataRow.Length > 0)
                {
                    // Only the exact string "1" turns vertical sizes on; any other value leaves
                    // the default of false.
                    if (cDataRow[0]["Data"].ToString() == "1") IsVerticalSize = true;
                }
            }

            //构建输出项目
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Public entry point; DsCondition and UserNo must be set first. Each call creates a new
        /// DataAccess in InitData, so every run uses a fresh connection, which is closed before the
        /// result is returned.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Drives one report run. Order rows must be inserted before delivery rows, because the
        /// delivery filter keeps only deliveries whose OrderID is already in the temp table.
        /// </summary>
        private DataSet pssOpenData()
        {
            // Fresh temp names for this run. GetStock creates tbStock and tbUsableStock only when
            // the output items ask for stock.
            string tbResult = Generic.GetTmpTableName();
            string tbTempResult = Generic.GetTmpTableName();
            string tbStock = Generic.GetTmpTableName();
            string tbUsableStock = Generic.GetTmpTableName();
            string tbWHStock = Generic.GetTmpTableName();
            
            //生成临时结果集
            string outItem = outItemHelper.OutItem;

            // Creates the empty, typed table that both inserts below write into.
            CreateTempTable(tbTempResult);
            GetOrderData(tbTempResult);
            GetDeliveryData(tbTempResult);           

            // Any output item containing 库存 triggers GetStock, which then decides separately for
            // each kind of stock whether to build tbStock and tbUsableStock.
            if (outItem.Contains("库存"))
            {
                GetStock(tbStock,tbUsableStock);
            }

            DataSet rsData = null;
            DataTable SizeClassTable = null;
            
            // The vertical layout needs both the option and the #尺码# marker; otherwise sizes stay
            // as per-size columns.
            if (IsVerticalSize && outItem.Contains("#尺码#"))
            {
                rsData = GetVerticalResult(tbResult, tbTempResult, tbStock, tbUsableStock);

            }
            else
            {
                rsData = GetResult(tbResult, tbTempResult, tbStock, tbUsableStock);
                // Only the horizontal result gets the size-class table for the filtered goods,
                // added under the name SizeClass.
                SizeClassTable = Generic.GetSizeTable(da, tbGoodsFilter);
             
                // A DataTable can belong to only one DataSet, so it is detached from the one
                // Generic.GetSizeTable put it in; Add would otherwise throw.
                if (SizeClassTable.DataSet != null) SizeClassTable.DataSet.Tables.Remove(SizeClassTable);
                SizeClassTable.TableName = "SizeClass";
                rsData.Tables.Add(SizeClassTable);
            }
                        
            // Closes the connection held open since InitData and hands connection control back to
            // DataAccess.
            da.Close();
            da.ManualConnection = false;
			// Marks every row as unchanged, so callers see no pending row states.
			rsData.AcceptChanges();
            return rsData;
        }

        /// <summary>
        /// 创建临时表
        /// </summary>
        private void CreateTempTable(string tbTempResult)
        {
            //先创建结果集临时表，字段事先定义好
            sb.Length = 0;
            // select top 0 ... into creates the table with the needed columns and types but no
            // rows, so the three-way cross join reads nothing. Flag is cast to INT and the zero
            // placeholders to DECIMAL(20,4) to give those columns fixed types, while the quantity
            // and price columns take their types from OrderGoods.
            sb.AppendLine("select top 0 a.OrderID, CAST(a.Flag AS INT) AS Flag, b.Goods_No,c.ColorID,c.Long,b.deliver_date");
            // Each of the three blocks adds one column per size, prefixed 订货$, 出货$ and 欠数$; the
            // result queries address them as 订货$S1 and so on.
            sb.AppendLine(","+SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "订货$"));
            sb.AppendLine(",b.Quantity as 订货$数量,CAST(0 AS DECIMAL(20,4)) as  订货$结算额");
            sb.AppendLine(",b.Unitprice as 订货$结算价, CAST(0 AS DECIMAL(20,4)) as 订货$结算折扣");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "出货$"));
            sb.AppendLine(",b.Quantity as 出货$数量,CAST(0 AS DECIMAL(20,4)) as  出货$结算额");
            sb.AppendLine(",b.Unitprice as 出货$结算价, CAST(0 AS DECIMAL(20,4)) as 出货$结算折扣");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "欠数$"));
            sb.AppendLine(",b.Quantity as 欠数$数量,CAST(0 AS DECIMAL(20,4)) as  欠数$结算额");
            sb.AppendLine("into "+ tbTempResult);
            sb.AppendLine("from Orders a,OrderGoods b,OrderDetail c ");
            da.ExecuteNonQuery(sb.ToString());
            
        }

        /// <summary>
        /// 获取订单数据
        /// </summary>
        private void GetOrderData(string tbTempResult)
        {
            sb.Length = 0;
            // Inserts one row per order, goods, color, length, price, discount and delivery date,
            // grouped from posted orders that pass the filters. Ordered figures go into both the
            // 订货$ and the 欠数$ columns, and deliveries later add negative 欠数$ rows, so summing 欠数$
            // gives the quantity still owed.
            sb.AppendLine("insert into "+tbTempResult);
            sb.AppendLine("(OrderID, Flag,Goods_No,ColorID,Long,b.deliver_date");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount,"订货$"));
            sb.AppendLine(",订货$数量,订货$结算额,订货$结算价,订货$结算折扣");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "欠数$"));
            sb.AppendLine(",欠数$数量,欠数$结算额)");
            sb.AppendLine("select a.OrderID, ISNULL(a.Flag, 0) AS Flag, b.Goods_No,c.ColorID,c.Long,b.deliver_date");
            //订单尺码数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            // Amount multiplies the size expression by the line's unit price before summing.
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(",b.UnitPrice,b.Discount");
            //出货尺码数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from Orders a");
            sb.AppendLine("inner join OrderGoods b on a.OrderID=b.OrderID");
            sb.AppendLine("inner join OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
            // WHERE 1 = 1 lets every filter clause begin with AND.
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(GetOrdersFilterString());
            // Price and discount are part of the grouping, so one order's goods at two prices
            // yield two rows.
            sb.AppendLine("group by a.OrderID, a.Flag, b.Goods_No,c.ColorID,c.Long,b.UnitPrice,b.Discount,b.deliver_date");
            da.ExecuteNonQuery(sb.ToString());

        }

        /// <summary>
        /// 获取出货数据
        /// </summary>
        private void GetDeliveryData(string tbTempResult)
        {
            // Adds delivery rows to the same table: delivered quantities go into 出货$ as positive
            // values and into 欠数$ as negative ones. Example: an order line of 10 with deliveries
            // of 4 leaves 欠数$数量 rows of 10 and -4, which the result queries sum to 6 still owed.
            sb.Length = 0;
            sb.AppendLine("insert into "+tbTempResult);
            sb.AppendLine("(OrderID,Flag, Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "出货$"));
            sb.AppendLine(",出货$数量,出货$结算额,出货$结算价,出货$结算折扣");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "欠数$"));
            sb.AppendLine(",欠数$数量,欠数$结算额)");
            // Flag comes from the linked order through the left join; a delivery with no matching
            // order gets 0.
            sb.AppendLine("select a.OrderID, ISNULL(d.Flag,0), b.Goods_No,c.ColorID,c.Long");
            //订单尺码数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine(",b.UnitPrice,b.Discount");
            //出货尺码数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "-c."));
            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            sb.AppendLine("left  join Orders d on a.OrderID=d.OrderID");
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(GetDeliveryFilterString(tbTempResult));
            // Delivery rows leave the delivery date and all 订货$ columns null, since neither is in
            // the insert list.
            sb.AppendLine("group by a.OrderID, ISNULL(d.Flag,0), b.Goods_No,c.ColorID,c.Long,b.UnitPrice,b.Discount");
            da.ExecuteNonQuery(sb.ToString());

        }

        /// <summary>
        /// 获取和订单共有的颜色码段库存
        /// </summary>
        private void GetStock(string tbStock, string tbUseableStock)
        {
            // Recomputes stock for the filtered goods and warehouses and reduces it to one row per
            // goods, color and length, with per-size figures and a total Quantity. tbTmpStock is
            // passed by ref, so the helper may replace the name, and the same variable is reused
            // for the usable-stock pass.
            string tbTmpStock = Generic.GetTmpTableName();
            string outItem = outItemHelper.OutItem;
            //根据右查仓库重算库存更快
            StockHelper stock = new StockHelper(da);

            // Plain stock, taken as of today, is built for 仓库库存 and also for 库存欠数差异, because the
            // difference is computed against it.
            if (outItem.Contains("仓库库存") || outItem.Contains("库存欠数差异"))
            {
                stock.ReCalcStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", System.DateTime.Today, ref tbTmpStock);
                sb.Length = 0;
                sb.AppendLine("select Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, ""));
                sb.AppendLine("into " + tbStock);
                sb.AppendLine("from " + tbTmpStock);
                sb.AppendLine("group by Goods_No,ColorID,Long");
                da.ExecuteNonQuery(sb.ToString());
                // The raw stock table is dropped once its rows have been summed into tbStock.
                da.ExecuteNonQuery("DROP TABLE " + tbTmpStock);
            }

            // Usable stock is recomputed without a date argument and lands in tbUseableStock.
            if (outItem.Contains("仓库可用库存"))
            {
                stock.ReCalcUsableStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", ref tbTmpStock);
                sb.Length = 0;
                sb.AppendLine("select Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, ""));
                sb.AppendLine("into " + tbUseableStock);
                sb.AppendLine("from " + tbTmpStock);
                sb.AppendLine("group by Goods_No,ColorID,Long");
                da.ExecuteNonQuery(sb.ToString());
                da.ExecuteNonQuery("DROP TABLE " + tbTmpStock);
            }
        }

        /// <summary>
        /// 获取结果集
        /// </summary>
        private DataSet GetResult(string tbResult, string tbTempResult, string tbStock, string tbUsableStock)
        {
            // Builds the horizontal result. It turns the # markers in the output-item list into
            // flags, appends SUM and MAX expressions for the selected measures and re-aggregates
            // stock to the output's grouping. It then runs one SELECT INTO over the temp rows and
            // reads the result back through Generic.BuildPageDataTable.
            string outItem = outItemHelper.OutItem;
            string tbTmpStock = Generic.GetTmpTableName();
            string tbTmpUseableStock = Generic.GetTmpTableName();
            string strFrom = "";
            string onCondition = "";

            bool IsSizeClassCase = false;
            bool IsQuantityCase = false;
            bool IsVIPAmountCase = false;
            bool IsChannelVIPAmountCase = false;
            bool IsAmountCase = false;
            bool IsWarehouseStockCase = false;
            bool IsWarehouseUsableStockCase = false;
            bool IsDifferentCountCase = false;

            // Spaces after commas are removed first, so removing a marker leaves a double comma to
            // collapse. Example: "货号, #尺码#, #数量#" becomes "货号,#尺码#,#数量#", then "货号,,#数量#", which
            // collapses to "货号,#数量#". Removing the second marker leaves "货号,", and cutting the
            // trailing comma gives "货号".
            outItem = outItem.Replace(", ", ",");
            #region 替换关键字 消除掉
            if (outItem.Contains("#尺码#"))
            {
                IsSizeClassCase = true;
                outItem = outItem.Replace("#尺码#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#数量#"))
            {
                IsQuantityCase = true;
                outItem = outItem.Replace("#数量#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#吊牌额#"))
            {
                IsVIPAmountCase = true;
                outItem = outItem.Replace("#吊牌额#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#渠道吊牌额#"))
            {
                IsChannelVIPAmountCase = true;
                outItem = outItem.Replace("#渠道吊牌额#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#结算额#"))
            {
                IsAmountCase = true;
                outItem = outItem.Replace("#结算额#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#仓库库存#"))
            {
                IsWarehouseStockCase = true;
                outItem = outItem.Replace("#仓库库存#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#仓库可用库存#"))
            {
                IsWarehouseUsableStockCase = true;
                outItem = outItem.Replace("#仓库可用库存#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#库存欠数差异#"))
            {
                IsDifferentCountCase = true;
                outItem = outItem.Replace("#库存欠数差异#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Substring(outItem.Length - 1, 1) == ",")
                outItem = outItem.Remove(outItem.Length - 1, 1);
            #endregion

            //输出项目中尺码横排的处理
            if (IsSizeClassCase)//如果有尺码类型需要横排，则需要将所有尺码横排列出来
            {
                // The per-size sums of ordered, delivered and owed quantities from t1 come first,
                // followed by the requested stock columns for each size index.
                outItem += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.订货$", "订货$");
                outItem += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.出货$", "出货$");
                outItem += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.欠数$", "欠数$");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (IsWarehouseStockCase)//是否输出仓库库存
                    {
                        // Stock uses MAX, not SUM, because each stock row is joined to every
                        // matching t1 row; summing would count it once per order row.
                        outItem += string.Format(",max(t2.S{0}) as 仓库库存$S{0} ", i.ToString());
                    }
                    if (IsWarehouseUsableStockCase)
                    {
                        outItem += string.Format(",max(t3.S{0}) as 仓库可用库存$S{0} ", i.ToString());
                    }
                    if (IsDifferentCountCase)//是否输出仓库库存和欠数的差异
                    {
                        // The difference is stock minus owed for each size, with nulls counted as
                        // 0. Example: stock 8 and owed rows of 10 and -4 give 8 - 6 = 2.
                        outItem += string.Format(",isnull(max(t2.S{0}),0)-isnull(sum(isnull(t1.欠数$S{0},0)),0) as 库存欠数差异$S{0} \n", i.ToString());
                    }
                }
            }
            if (IsQuantityCase)//如果有数量需要横排
            {
                outItem += ",sum(t1.订货$数量) as 订货$数量,sum(t1.出货$数量) as 出货$数量,sum(t1.欠数$数量) as 欠数$数量 \n ";
                if (IsWarehouseStockCase)//是否输出仓库库存
                    outItem += ",max(t2.Quantity) as 仓库库存$数量";
                if (IsWarehouseUsableStockCase)
                    outItem += ",max(t3.Quantity) as 仓库可用库存$数量";
                if (IsDifferentCountCase)//是否输出仓库库存和欠数的差异
                    outItem += ",isnull(max(t2.Quantity),0)-isnull(sum(t1.欠数$数量),0) as 库存欠数差异$数量 \n ";
            }
            if (IsVIPAmountCase)//如果有吊牌额需要横排
            {
                // Tag amount prices each quantity at the goods' own UnitPrice before summing.
                outItem += ",sum(t1.订货$数量*g.UnitPrice) as 订货$吊牌额,sum(t1.出货$数量*g.UnitPrice) as 出货$吊牌额,sum(t1.欠数$数量*g.UnitPrice) as 欠数$吊牌额 \n ";
            }
            if (IsChannelVIPAmountCase)//如果有渠道吊牌额需要横排
            {
                // Channel tag amount instead uses DpPriceByRetail from vGoodsDpPrice for the
                // order's customer.
                outItem += ",sum(t1.订货$数量*vdp.DpPriceByRetail) as 订货$渠道吊牌额,sum(t1.出货$数量*vdp.DpPriceByRetail) as 出货$渠道吊牌额,sum(t1.欠数$数量*vdp.DpPriceByRetail) as 欠数$渠道吊牌额 \n ";
            }
            if (IsAmountCase)//如果有结算额需要横排
            {
                outItem += ",sum(t1.订货$结算额) as 订货$结算额,sum(t1.出货$结算额) as 出货$结算额,sum(t1.欠数$结算额) as 欠数$结算额";
            }
            // Drops one leading and one trailing comma, which remain when the list began empty or
            // ended with a marker.
            if (outItem.Length > 0)
            {
                if (outItem[0] == ',')
                {
                    outItem = outItem.Substring(1);
                }
                if (outItem[outItem.Length - 1] == ',')
                {
                    outItem = outItem.Remove(outItem.Length - 1);
                }
            }

            //和订单货号、颜色汇总
            if (outItem.Contains("货号"))
            {
                // Stock is re-aggregated only by the dimensions the output shows: goods number,
                // color and length are added when the item list mentions them. onCondition keeps
                // {1} as the placeholder for the stock alias, which is filled when the join is
                // formatted.
                strFrom += "Goods_No,";
                onCondition += " and t{1}.Goods_No=t1.Goods_No";
            }
            if (outItem.Contains("颜色"))
            {
                strFrom += "ColorID,";
                onCondition += " and t{1}.ColorID=t1.ColorID";
            }
            if (outItem.Contains("内长"))
            {
                strFrom += "Long,";
                onCondition += " and t{1}.Long=t1.Long";
            }

            sb.Length = 0;
            if (IsWarehouseStockCase || IsDifferentCountCase)
            {
                // strFrom keeps its trailing comma, so the size list follows it directly. With no
                // dimensions, stock collapses to one total row, which the join on 1=1 attaches to
                // every result row.
                sb.AppendLine("select " + strFrom);
                sb.AppendLine(SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine(",sum(Quantity) as Quantity");
                sb.AppendLine("into " + tbTmpStock);
                sb.AppendLine("from " + tbStock);
                if (strFrom.Length > 0) sb.AppendLine("group by " + strFrom.Remove(strFrom.Length - 1));
            }
            if (IsWarehouseUsableStockCase)
            {
                sb.AppendLine("select " + strFrom);
                sb.AppendLine(SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine(",sum(Quantity) as Quantity");
                sb.AppendLine("into " + tbTmpUseableStock);
                sb.AppendLine("from " + tbUsableStock);
                if (strFrom.Length > 0) sb.AppendLine("group by " + strFrom.Remove(strFrom.Length - 1));
            }
            // Both SELECT INTO statements, when present, run together as one batch.
            if (sb.Length > 0) da.ExecuteNonQuery(sb.ToString());
            
            if (!_IsCalculateFinishedBill)
            {
                // When finished bills are excluded, the owed sizes, quantity and amount are zeroed
                // on rows whose Flag is 1, before the final aggregation reads them.
                sb.Length = 0;
                sb.AppendLine("UPDATE " + tbTempResult);
                sb.AppendLine("SET ");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.AppendFormat("欠数$S{0} = 0, ", i.ToString());
                }
                sb.AppendLine("欠数$数量 = 0");
                sb.AppendLine(",欠数$结算额 = 0");
                sb.AppendLine("WHERE Flag = 1");
                da.ExecuteNonQuery(sb.ToString());
            }

            string tbOut = Generic.GetTmpTableName();

            //最顶上的字段
            outItem = outItem.Trim();
            if (outItem.StartsWith(","))
                outItem = outItem.Substring(1);

            sb.Length = 0;
            //去掉临时表中尺码流水，加上SizeClass
            sb.AppendLine(" select " + outItem);
            // MIN(g.Size_Class) adds one size class per output group, as __SizeClass__.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into "+tbOut);
            sb.AppendFormat(" from {0} t1 \n", tbTempResult);
            // The table name fills {0} and the alias number fills the {1} left in onCondition,
            // giving for example t2.Goods_No=t1.Goods_No.
            if (IsWarehouseStockCase | IsDifferentCountCase)
                sb.AppendFormat("left join {0} t2 on 1=1 " + onCondition + " \n ", tbTmpStock, "2");
            if (IsWarehouseUsableStockCase)
                sb.AppendFormat("left join {0} t3 on 1=1 " + onCondition + " \n ", tbTmpUseableStock, "3");
            // These inner joins drop temp rows that lack a matching order, goods, goods color,
            // customer or customer price. The aliases o, G, vgc, ct and vdp are what the output
            // items may reference.
            sb.AppendLine("inner join Orders o on o.OrderID=t1.OrderID");
            sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=o.Customer_ID");
            sb.AppendLine("inner join vGoodsDpPrice vdp on vdp.Goods_No=t1.Goods_No and vdp.Customer_ID=o.Customer_ID");
            // GroupItem and OrderItem from the output-item helper are appended as they stand to
            // close the statement.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);

            da.ExecuteNonQuery(sb.ToString());
            System.Data.DataSet ResultSet = Generic.BuildPageDataTable(da, tbOut);//整理结果集
            
            
            return ResultSet;
        }

        /// <summary>
        /// 将初始结果集历成竖排结果
        /// </summary>
        /// <param name="tbTempResult"></param>
        /// <returns></returns>
        private string VerticalResult(string tbTempResult)
        {
            // Turns each temp row into one row per size of its goods. vGoodsSize supplies the
            // sizes along with the S column each one maps to, and three CASE expressions pick that
            // column's ordered, delivered and owed values. Example: for a size whose FieldName is
            // 'S2', 订货$Quantity takes 订货$S2. Returns the new table's name.
            StringBuilder sbSql = new StringBuilder();
            StringBuilder sbOrderQty = new StringBuilder();
            StringBuilder sbDelivQty = new StringBuilder();
            StringBuilder sbDeficitQty = new StringBuilder();

            string tbVerticalResult = Generic.GetTmpTableName();

            sbOrderQty.Append(" , CASE ");
            sbDelivQty.Append(" , CASE ");
            sbDeficitQty.Append(" , CASE ");

            for (int i = 1; i <= intSizeCount; i++)
            {
                sbOrderQty.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 订货$S{0} ", i.ToString());
                sbDelivQty.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 出货$S{0} ", i.ToString());
                sbDeficitQty.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN 欠数$S{0} ", i.ToString());
            }

            sbOrderQty.Append(" END As 订货$Quantity");
            sbDelivQty.Append(" END As 出货$Quantity");
            sbDeficitQty.Append(" END As 欠数$Quantity");
            sbSql.Length = 0;
            sbSql.AppendLine(" SELECT A.OrderID, A.Flag, A.Goods_No, A.ColorID, A.Long, A.Deliver_Date, GS.Size");
            sbSql.AppendLine(sbOrderQty.ToString());
            sbSql.AppendLine("      , A.订货$数量, A.订货$结算额, A.订货$结算价, A.订货$结算折扣");
            sbSql.AppendLine(sbDelivQty.ToString());
            sbSql.AppendLine("      , A.出货$数量, A.出货$结算额, A.出货$结算价, A.出货$结算折扣");
            sbSql.AppendLine(sbDeficitQty.ToString());
            sbSql.AppendLine("      , A.欠数$数量, A.欠数$结算额");
            sbSql.AppendLine(" INTO [" + tbVerticalResult + "]");
            // This is an inner join, so goods with no rows in vGoodsSize vanish from the vertical
            // result.
            sbSql.AppendLine(" FROM [" + tbTempResult + "] A INNER JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No");
            da.ExecuteNonQuery(sbSql.ToString());

            sbSql.Length = 0;
            sbSql.AppendLine(" UPDATE [" + tbVerticalResult + "] SET ");
            // Row totals are replaced by per-size values. Ordered and delivered quantities become
            // the size's quantity, and their amounts become that quantity times the stored price,
            // with null prices counted as 0.
            sbSql.AppendLine("    订货$数量 = ISNULL(订货$Quantity,0), 订货$结算额 = ISNULL(订货$Quantity,0) * ISNULL(订货$结算价,0),");
            sbSql.AppendLine("    出货$数量 = ISNULL(出货$Quantity,0), 出货$结算额 = ISNULL(出货$Quantity,0) * ISNULL(出货$结算价,0),");
            // The owed amount is prorated from the row totals. Example: an owed amount of 120 over
            // 6 pieces, with 2 in this size, gives 120 / 6 * 2 = 40. A zero total gives 0, which
            // avoids dividing by zero.
            sbSql.AppendLine("    欠数$结算额 = CASE WHEN ISNULL(欠数$数量,0) = 0 THEN 0 ELSE ISNULL(欠数$结算额,0) / ISNULL(欠数$数量,0) * ISNULL(欠数$Quantity,0) END");
            da.ExecuteNonQuery(sbSql.ToString());

            sbSql.Length = 0;
            // Owed quantity is set in a statement of its own, after the proration that reads the
            // row total.
            sbSql.AppendLine(" UPDATE [" + tbVerticalResult + "] SET ");
            sbSql.AppendLine("    欠数$数量 = ISNULL(欠数$Quantity,0)");
            da.ExecuteNonQuery(sbSql.ToString());

            return tbVerticalResult;
        }



        /// <summary>
        /// 获取结果集
        /// </summary>
        private DataSet GetVerticalResult(string tbResult, string tbTempResult, string tbStock, string tbUsableStock)
        {
            // Builds the result with one row per size. Marker parsing matches the horizontal path,
            // except that #尺码# becomes the column t1.Size As 尺码 and Size joins the grouping and
            // stock keys. No per-size column lists are appended, and stock is first reshaped so
            // that each size is a row.
            string outItem = outItemHelper.OutItem;
            string tbTmpStock = Generic.GetTmpTableName();
            string tbTmpUseableStock = Generic.GetTmpTableName();
            string strFrom = "";
            string onCondition = "";

            bool IsSizeClassCase = false;
            bool IsQuantityCase = false;
            bool IsVIPAmountCase = false;
            bool IsChannelVIPAmountCase = false;
            bool IsAmountCase = false;
            bool IsWarehouseStockCase = false;
            bool IsWarehouseUsableStockCase = false;
            bool IsDifferentCountCase = false;

            outItem = outItem.Replace(", ", ",");
            #region 替换关键字 消除掉
            if (outItem.Contains("#尺码#"))
            {
                IsSizeClassCase = true;
                // The marker is replaced rather than removed, so no comma collapse is needed.
                outItem = outItem.Replace("#尺码#", "t1.Size As 尺码");
            }
            if (outItem.Contains("#数量#"))
            {
                IsQuantityCase = true;
                outItem = outItem.Replace("#数量#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#吊牌额#"))
            {
                IsVIPAmountCase = true;
                outItem = outItem.Replace("#吊牌额#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#渠道吊牌额#"))
            {
                IsChannelVIPAmountCase = true;
                outItem = outItem.Replace("#渠道吊牌额#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#结算额#"))
            {
                IsAmountCase = true;
                outItem = outItem.Replace("#结算额#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#仓库库存#"))
            {
                IsWarehouseStockCase = true;
                outItem = outItem.Replace("#仓库库存#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#仓库可用库存#"))
            {
                IsWarehouseUsableStockCase = true;
                outItem = outItem.Replace("#仓库可用库存#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Contains("#库存欠数差异#"))
            {
                IsDifferentCountCase = true;
                outItem = outItem.Replace("#库存欠数差异#", "");
                outItem = outItem.Replace(",,", ",");
            }
            if (outItem.Substring(outItem.Length - 1, 1) == ",")
                outItem = outItem.Remove(outItem.Length - 1, 1);
            #endregion

            string tbHorizonStock = Generic.GetTmpTableName();
            string tbHorizonUsableStock = Generic.GetTmpTableName();

            // From here on, tbTempResult names the vertical table.
            tbTempResult = VerticalResult(tbTempResult);

            if (IsWarehouseStockCase || IsDifferentCountCase)
            {
                // The total Quantity column is dropped before Generic.AlterRowToCol writes the
                // converted table. Later statements read that table through its Size and Quantity
                // columns, and tbStock now points at it.
                da.ExecuteNonQuery(string.Format("ALTER TABLE [{0}] DROP COLUMN Quantity", tbStock));
                Generic.AlterRowToCol(da, tbStock, tbHorizonStock);
                tbStock = tbHorizonStock;
            }
            if (IsWarehouseUsableStockCase)
            {
                da.ExecuteNonQuery(string.Format("ALTER TABLE [{0}] DROP COLUMN Quantity", tbUsableStock));
                Generic.AlterRowToCol(da, tbUsableStock, tbHorizonUsableStock);
                tbUsableStock = tbHorizonUsableStock;
            }

            sb.Length = 0;
            // The size expansion creates rows for every size of the goods, including sizes never
            // ordered, delivered or owed, and those rows are deleted here. When a stock kind is
            // selected, a row is kept if that stock table holds its goods, color, length and size.
            sb.AppendLine(" DELETE FROM [" + tbTempResult + "] ");
            sb.AppendLine(" WHERE ISNULL(订货$数量,0) = 0 AND ISNULL(出货$数量,0) = 0 AND ISNULL(欠数$数量,0) = 0");
            if (IsWarehouseStockCase)
            {
                sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM [" + tbStock + "] ");
                sb.AppendLine("                   WHERE Goods_No = [" + tbTempResult + "].Goods_No ");
                sb.AppendLine("                     AND ColorID = [" + tbTempResult + "].ColorID ");
                sb.AppendLine("                     AND Long = [" + tbTempResult + "].Long ");
                sb.AppendLine("                     AND Size = [" + tbTempResult + "].Size )");
            }
            if (IsWarehouseUsableStockCase)
            {
                sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM [" + tbUsableStock + "] ");
                sb.AppendLine("                   WHERE Goods_No = [" + tbTempResult + "].Goods_No ");
                sb.AppendLine("                     AND ColorID = [" + tbTempResult + "].ColorID ");
                sb.AppendLine("                     AND Long = [" + tbTempResult + "].Long ");
                sb.AppendLine("                     AND Size = [" + tbTempResult + "].Size )");
            }
            da.ExecuteNonQuery(sb.ToString());

            if (IsQuantityCase)//如果有数量需要横排
            {
                outItem += ",sum(t1.订货$数量) as 订货$数量,sum(t1.出货$数量) as 出货$数量,sum(t1.欠数$数量) as 欠数$数量 \n ";
                if (IsWarehouseStockCase)//是否输出仓库库存
                    outItem += ",max(t2.Quantity) as 仓库库存$数量";
                if (IsWarehouseUsableStockCase)
                    outItem += ",max(t3.Quantity) as 仓库可用库存$数量";
                if (IsDifferentCountCase)//是否输出仓库库存和欠数的差异
                    outItem += ",isnull(max(t2.Quantity),0)-isnull(sum(t1.欠数$数量),0) as 库存欠数差异$数量 \n ";
            }
            if (IsVIPAmountCase)//如果有吊牌额需要横排
            {
                outItem += ",sum(t1.订货$数量*g.UnitPrice) as 订货$吊牌额,sum(t1.出货$数量*g.UnitPrice) as 出货$吊牌额,sum(t1.欠数$数量*g.UnitPrice) as 欠数$吊牌额 \n ";
            }
            if (IsChannelVIPAmountCase)//如果有渠道吊牌额需要横排
            {
                outItem += ",sum(t1.订货$数量*vdp.DpPriceByRetail) as 订货$渠道吊牌额,sum(t1.出货$数量*vdp.DpPriceByRetail) as 出货$渠道吊牌额,sum(t1.欠数$数量*vdp.DpPriceByRetail) as 欠数$渠道吊牌额 \n ";
            }
            if (IsAmountCase)//如果有结算额需要横排
            {
                outItem += ",sum(t1.订货$结算额) as 订货$结算额,sum(t1.出货$结算额) as 出货$结算额,sum(t1.欠数$结算额) as 欠数$结算额";
            }
            if (outItem.Length > 0)
            {
                if (outItem[0] == ',')
                {
                    outItem = outItem.Substring(1);
                }
                if (outItem[outItem.Length - 1] == ',')
                {
                    outItem = outItem.Remove(outItem.Length - 1);
                }
            }

            //和订单货号、颜色汇总
            if (outItem.Contains("货号"))
            {
                strFrom += "Goods_No,";
                // Here {0} is the placeholder, because onCondition is passed to string.Format on
                // its own below.
                onCondition += " and t{0}.Goods_No=t1.Goods_No";
            }
            if (outItem.Contains("颜色"))
            {
                strFrom += "ColorID,";
                onCondition += " and t{0}.ColorID=t1.ColorID";
            }
            if (outItem.Contains("内长"))
            {
                strFrom += "Long,";
                onCondition += " and t{0}.Long=t1.Long";
            }
            if (IsSizeClassCase)
            {
                // When sizes are shown, Size becomes a grouping and join key, so stock is matched
                // per size.
                strFrom += "Size,";
                onCondition += " and t{0}.Size=t1.Size";
            }

            sb.Length = 0;
            if (IsWarehouseStockCase || IsDifferentCountCase)
            {
                sb.AppendLine("select " + strFrom);
                // Only the total per key is summed, since each size of stock is already its own
                // row.
                sb.AppendLine("sum(Quantity) as Quantity");
                sb.AppendLine("into " + tbTmpStock);
                sb.AppendLine("from " + tbStock);
                if (strFrom.Length > 0) sb.AppendLine("group by " + strFrom.Remove(strFrom.Length - 1));
            }
            if (IsWarehouseUsableStockCase)
            {
                sb.AppendLine("select " + strFrom);
                sb.AppendLine("sum(Quantity) as Quantity");
                sb.AppendLine("into " + tbTmpUseableStock);
                sb.AppendLine("from " + tbUsableStock);
                if (strFrom.Length > 0) sb.AppendLine("group by " + strFrom.Remove(strFrom.Length - 1));
            }
            if (sb.Length > 0) da.ExecuteNonQuery(sb.ToString());

            if (!_IsCalculateFinishedBill)
            {
                // Same exclusion as the horizontal path; here only the owed quantity and amount
                // are cleared.
                sb.Length = 0;
                sb.AppendLine("UPDATE " + tbTempResult);
                sb.AppendLine("SET ");
                sb.AppendLine("欠数$数量 = 0");
                sb.AppendLine(",欠数$结算额 = 0");
                sb.AppendLine("WHERE Flag = 1");
                da.ExecuteNonQuery(sb.ToString());
            }

            string tbOut = Generic.GetTmpTableName();

            //最顶上的字段
            outItem = outItem.Trim();
            if (outItem.StartsWith(","))
                outItem = outItem.Substring(1);

            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItem);
            sb.AppendLine(" INTO " + tbOut);
            sb.AppendLine(" FROM [" + tbTempResult + "] t1");
            if (IsWarehouseStockCase | IsDifferentCountCase)
                sb.AppendLine("  LEFT JOIN [" + tbTmpStock + "] t2 ON 1 = 1 " + string.Format(onCondition, "2"));
            if (IsWarehouseUsableStockCase)
                sb.AppendLine("  LEFT JOIN [" + tbTmpUseableStock + "] t3 ON 1 = 1 " + string.Format(onCondition, "3"));
            sb.AppendLine(" INNER JOIN Orders o on o.OrderID=t1.OrderID");
            sb.AppendLine(" INNER JOIN Goods G on G.Goods_No=t1.Goods_No");
            // The left join to DictSize supplies DisplayIndex for sorting sizes. Sizes missing
            // from DictSize keep their rows, with a null index.
            sb.AppendLine(" LEFT  JOIN DictSize S ON G.Size_Class = S.Size_Class AND t1.Size = S.Size");
            sb.AppendLine(" INNER JOIN vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            sb.AppendLine(" INNER JOIN Customer ct on ct.Customer_ID=o.Customer_ID");
            sb.AppendLine(" INNER JOIN vGoodsDpPrice vdp on vdp.Goods_No=t1.Goods_No and vdp.Customer_ID=o.Customer_ID");
            // When sizes are shown, t1.Size and S.DisplayIndex are appended to the helper's
            // grouping text, and DisplayIndex is appended to its ordering text.
            sb.AppendLine(IsSizeClassCase ? outItemHelper.GroupItem + ", t1.Size, S.DisplayIndex" : outItemHelper.GroupItem);
            sb.AppendLine(IsSizeClassCase ? outItemHelper.OrderItem + ", S.DisplayIndex" : outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());
            System.Data.DataSet ResultSet = Generic.BuildPageDataTable(da, tbOut);//整理结果集

            return ResultSet;
        }

        

        /// <summary>
        /// 获取订单筛选条件
        /// </summary>
        /// <returns></returns>
        private string GetOrdersFilterString()
        {
            // Returns AND clauses that follow WHERE 1 = 1. They keep only posted orders whose
            // customer and goods appear in the right filter tables, plus optional date and type
            // filters from OtherFilter. Row IDs are matched case-insensitively, and unknown IDs
            // are ignored.
            StringBuilder sbFilter = new StringBuilder();

            sbFilter.AppendLine("   AND a.Posted = 1");
            sbFilter.AppendFormat("     AND EXISTS (SELECT 1 FROM {0} WHERE ID = a.Customer_ID) \n", tbCustomerFilter);
            sbFilter.AppendFormat("     AND EXISTS (SELECT 1 FROM {0} WHERE ID = b.Goods_No) \n", tbGoodsFilter);

            //判断是否使用输入的其它筛选条件
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return sbFilter.ToString();
            }

            //取得输入的条件
            System.Data.DataTable dtCondition = _DsCondition.Tables["OtherFilter"];
            foreach (System.Data.DataRow drCondition in dtCondition.Rows)
            {
                string data = drCondition["Data"].ToString();

                switch (drCondition["ID"].ToString().ToLower())
                {
                    case "orderdatebegin":
                        // Date bounds are inclusive and are quoted as string literals with
                        // apostrophes doubled.
                        sbFilter.AppendFormat("     AND a.Order_date >= '{0}' \n", data.Replace("'", "''"));
                        break;
                    case "orderdateend":
                        sbFilter.AppendFormat("     AND a.Order_date <= '{0}' \n", data.Replace("'", "''"));
                        break;
                    case "type":
                        // A Type row with empty Data adds AND 1 = 2, so no orders are selected,
                        // and therefore no deliveries either.
                        if (data == "")
                        {
                            sbFilter.AppendLine("     AND 1 = 2");
                            break;
                        }
                        // ISNULL maps a null Type to '', so such orders match an N'' entry in the
                        // list.
                        sbFilter.AppendLine("     AND ISNULL(a.Type, '') IN (" + QuoteInList(data) + ")");
                        break;
                }
            }

            return sbFilter.ToString();
        }

        /// <summary>
        /// 将逗号分隔的取值列表整理为 SQL 字符串常量列表
        /// </summary>
        private static string QuoteInList(string data)
        {
            // Rebuilds a comma-separated list as N'...' literals. Each trimmed item loses an
            // N'...' or '...' wrapper, with its doubled apostrophes undone, and is then re-quoted
            // with apostrophes doubled. Example: A, 'B', N'C''D' gives N'A',N'B',N'C''D'. Commas
            // always split, even inside quotes, and an empty item becomes N''.
            StringBuilder sbList = new StringBuilder();
            foreach (string raw in data.Split(','))
            {
                string item = raw.Trim();
                // The length checks guard the index reads: the N form needs at least N'' and the
                // plain form needs at least ''.
                if (item.Length >= 3 && (item[0] == 'N' || item[0] == 'n') && item[1] == '\'' && item[item.Length - 1] == '\'')
                    item = item.Substring(2, item.Length - 3).Replace("''", "'");
                else if (item.Length >= 2 && item[0] == '\'' && item[item.Length - 1] == '\'')
                    item = item.Substring(1, item.Length - 2).Replace("''", "'");
                if (sbList.Length > 0) sbList.Append(",");
                sbList.Append("N'").Append(item.Replace("'", "''")).Append("'");
            }
            return sbList.ToString();
        }

        /// <summary>
        /// 获取出货筛选条件
        /// </summary>
        /// <returns></returns>
        private string GetDeliveryFilterString(string tbTempResult)
        {
            // Returns the AND clauses for deliveries: posted, Type 1 or 2, goods in the right
            // filter, and an OrderID already in the temp table. The last check ties deliveries to
            // orders that passed the order filters, customer rights included. Delivery date bounds
            // come from OtherFilter.
            StringBuilder sbFilter = new StringBuilder();
            sbFilter.AppendLine("       AND a.Posted=1 AND a.Type in (1,2)");    //只算审核出货单 
            // At this point the temp table holds only order rows, so this EXISTS is what limits
            // deliveries to the report's orders.
            sbFilter.AppendFormat("     AND EXISTS (SELECT 1 FROM {0} WHERE OrderID = a.OrderID) \n", tbTempResult);
            sbFilter.AppendFormat("     AND EXISTS (SELECT 1 FROM {0} WHERE ID = b.Goods_No) \n", tbGoodsFilter);

            //判断是否使用输入的其它筛选条件
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return sbFilter.ToString();
            }

            //取得输入的条件
            System.Data.DataTable dtCondition = _DsCondition.Tables["OtherFilter"];
            foreach (System.Data.DataRow drCondition in dtCondition.Rows)
            {
                string data = drCondition["Data"].ToString();

                switch (drCondition["ID"].ToString().ToLower())
                {
                    case "deliverydatebegin":
                        sbFilter.AppendFormat("     AND a.Delivery_Date >= '{0}' \n", data.Replace("'", "''"));
                        break;
                    case "deliverydateend":
                        sbFilter.AppendFormat("     AND a.Delivery_Date <= '{0}' \n", data.Replace("'", "''"));
                        break;
                }
            }

            return sbFilter.ToString();
        }

        #endregion
    }
}
