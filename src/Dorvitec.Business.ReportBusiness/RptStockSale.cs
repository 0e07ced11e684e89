/*
 * Builds a combined report of sales, shop stock, stock in transit and warehouse stock in the
 * database, and returns it as a paged DataSet. Calculate runs InitData first. InitData opens one
 * DataAccess connection, builds permission-filtered ID tables, and reads the options and the
 * output-item spec. pssOpenData then fills one staging table (dataTable) and several helper
 * tables, and GetResult turns the output-item tokens into a single grouped SELECT INTO. Rows are
 * laid out either one per size (vertical) or with one column per size slot. All SQL text passes
 * through the shared StringBuilder sb, so the steps must run one after another.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;

using Dorvitec.DB;
using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Holds the inputs, the open connection, the option flags and the temp table names for one
    /// report run. DsCondition and UserNo must be set before Calculate, because InitData reads both
    /// and dereferences DsCondition without a null check.
    /// </summary>
    public class RptStockSale
    {
        #region 保存出库条件的成员变量
        /// <summary>
        /// Report conditions. InitData treats CustomerFilter, WarehouseFilter and GoodsFilter as
        /// optional. It reads OtherFilter and OutItem without checking, so both tables must be
        /// present. ProcessStockField reads OutItem again later for its IsGroup, FieldName,
        /// FieldCaption and ParentID columns.
        /// </summary>
        private System.Data.DataSet _DsCondition;
        /// <summary>
        /// Write-only property. The conditions are only read internally, by InitData and
        /// ProcessStockField.
        /// </summary>
        public System.Data.DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// User number passed to every Generic.Get*FilterByRight call, together with the caller's
        /// filter table or null.
        /// </summary>
        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Names of the filter tables returned by Generic. InitData indexes the ID column of each
        /// one, and later queries use EXISTS tests or INNER JOINs on ID to limit customers,
        /// warehouses and goods.
        /// </summary>
        private string tbCustomerFilter;
        private string tbWarehouseFilter;
        private string tbGoodsFilter;
        /// <summary>
        /// Date range taken from OtherFilter. Each date stays at DateTime.MinValue when its row is
        /// missing. Only GetSales uses _DateBegin, while _DateEnd is also the cut-off passed to
        /// every StockHelper stock calculation.
        /// </summary>
        private DateTime _DateBegin;
        private DateTime _DateEnd;
        #endregion

        #region 流程控制变量
        /// <summary>
        /// A single builder reused by every SQL-building method. Each method sets Length to 0
        /// before appending, so one statement must be executed before the next method starts
        /// building.
        /// </summary>
        private System.Text.StringBuilder sb = new System.Text.StringBuilder();
        /// <summary>
        /// When false, size quantities are spread over the columns S1..Sn. When true, each size is
        /// its own row with a 尺码 column, and helper results pass through Generic.AlterRowToCol
        /// before use.
        /// </summary>
        private bool _IsVertical = false;
        /// <summary>
        /// Replaced in InitData by the parsed OutItem table. Its OutItem, GroupItem and OrderItem
        /// strings drive CheckData, GetResult, ProcessStockField and GetResultByGoods.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// Number of size slots. It is read once when the object is built and used for every S1..Sn
        /// column list and loop. CreateEmptyTable needs it to be at least 1.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();
        /// <summary>
        /// Flags filled by CheckData from substrings of the output item string. GetResult,
        /// ProcessStockField and GetResultByGoods branch on them.
        /// </summary>
        private bool bHasSize;
        private bool bHasDpAmount;
        private bool bHasCStock;
        private bool bHasStock;
        private bool bHasRate;
        private bool bHasSales;
        private bool bHasCompanyCostPlanAmount;
        private bool bHasCostPlanAmount;
        private bool bHasWStockForWay;
        private bool bHasCStockForWay;
        private bool bHasMaterialAmount;
        private bool bHasMachiningAmount;
        private bool bHasGoods;
        private bool bHasColor;
        private bool bHasLong;

        /// <summary>
        /// Connection wrapper shared by every query here and handed to StockHelper and Generic, so
        /// all temp tables are created and read through the same connection.
        /// </summary>
        private DataAccess da;
        #endregion

        /// <summary>
        /// Both flags are set in InitData from the OutItem table and the parsed output string.
        /// </summary>
        private bool IsOutGoods = false;//结果是否导出了商品资料
        private bool IsOutCustomer = false;//结果是否导出了店铺资料

        #region 用于统计计算要使用的临时表名
        /// <summary>
        /// Staging table name, assigned in CreateEmptyTable. GetSales, GetCStock and
        /// GetCStockForWay insert into it, and GetResult and GetResultByGoods read from it.
        /// </summary>
        private string dataTable = string.Empty;
        /// <summary>
        /// These names are allocated when the object is constructed. In vertical mode,
        /// FillUsableStock, GetShoptout and GetShoptin overwrite the fields with the names of their
        /// pivoted tables, so GetResult joins whatever each field holds by then.
        /// </summary>
        private string tbUsableStock = Generic.GetTmpTableName(); //临时可用库存表名
        private string tbShoptout = Generic.GetTmpTableName(); //临时调拨在途表名
        private string tbShoptin = Generic.GetTmpTableName(); //临时配发在途表名
        private string tbvn_Check = Generic.GetTmpTableName(); //零售单
        #endregion

        #region 数据操作
        //商品进销存报表
        private void InitData()
        {
            // A fresh connection is attached and opened before any filter is built, because the
            // Generic filter helpers receive this same da and run their SQL through it.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // When the caller supplied no CustomerFilter table, null is passed and only the user
            // number goes with it. The same pattern repeats for warehouses and goods below.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column used by every later EXISTS test and join. The index name [ID]
            // can repeat across the three filter tables because SQL Server scopes index names to
            // their table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            // OtherFilter is a key/value table: the ID column holds the option name and Data holds
            // its value. A missing key leaves the field untouched, so _IsVertical stays false and
            // the dates keep their defaults.
            DataRow[] foundRows = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (foundRows.Length != 0)
            {
                _IsVertical = DataConvert.ToBool(foundRows[0]["Data"]);
            }
            foundRows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (foundRows.Length != 0)
            {
                // Data is converted through its string form, so it must parse as a date under the
                // current culture, or Convert.ToDateTime throws a FormatException.
                _DateBegin = Convert.ToDateTime(foundRows[0]["Data"].ToString());
            }
            foundRows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (foundRows.Length != 0)
            {
                _DateEnd = Convert.ToDateTime(foundRows[0]["Data"].ToString());
            }
            // 2009-8-2 解析输出项目
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

            // Both flags are reset, then set when any OutItem row sits under 店铺资料 (or 货品资料), or
            // when the parsed output string names 店铺编号 or 店铺简称 (or 货号 or 货品名称).
            IsOutCustomer = false;
            IsOutGoods = false;
            string outItems = outItemHelper.OutItem;
            DataTable dtOutItem = _DsCondition.Tables["OutItem"];
            DataRow[] rows = null;
            rows = dtOutItem.Select("ParentID = '店铺资料'");
            if (rows.Length != 0)
            {
                IsOutCustomer = true;
            }
            else
            {
                if (outItems.Contains("店铺编号") || outItems.Contains("店铺简称"))
                {
                    IsOutCustomer = true;
                }
            }
            rows = dtOutItem.Select("ParentID = '货品资料'");
            if (rows.Length != 0)
            {
                IsOutGoods = true;
            }
            else
            {
                if (outItems.Contains("货号") || outItems.Contains("货品名称"))
                {
                    IsOutGoods = true;
                }
            }
        }

        #region 计算主体过程
        /// <summary>
        /// Public entry point. InitData must run first, because pssOpenData uses the connection it
        /// opens and reads the filter table names, the dates, _IsVertical and the outItemHelper it
        /// sets.
        /// </summary>
        public DataSet Calculate()    
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Creates the staging table. With intSizeCount = 3, the loop builds ', #S1 INT NULL, #S2
        /// INT NULL, #S3 INT NULL'. Substring(1) drops the leading comma, and Replace('#', '销售$')
        /// later turns this into 销售$S1 INT NULL, 销售$S2 INT NULL, 销售$S3 INT NULL. With intSizeCount
        /// = 0 the string is empty and Substring(1) throws.
        /// </summary>
        private void CreateEmptyTable()
        {
            dataTable = Generic.GetTmpTableName();

            string sField = string.Empty;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sField += string.Format(", #S{0} INT NULL", i.ToString());
            }
            sField = sField.Substring(1);

            // Clears the shared builder, since it may still hold text from a previous statement.
            sb.Length = 0;
            sb.AppendLine("CREATE TABLE [" + dataTable + "](");
            sb.AppendLine("  店铺编号 VARCHAR(50) NULL, 货号 VARCHAR(50) NULL,");
            sb.AppendLine("  颜色编号 VARCHAR(50) NULL, 内长 VARCHAR(50) NULL,");
            sb.AppendLine("  吊牌价 NUMERIC(18,4) NULL, 公司计划成本价 NUMERIC(18,4) NULL, ");
            sb.AppendLine("  计划成本价 NUMERIC(18,4) NULL, 物料成本价 NUMERIC(18,4) NULL, 加工成本价 NUMERIC(18,4) NULL");
            // The vertical layout has one 尺码 column plus, for each category, a quantity column and
            // amount columns; only the 销售$ group has 生意额. The horizontal branch adds the same
            // totals after five blocks of size columns, one block per category prefix.
            if (_IsVertical)
            {
                sb.AppendLine(", 尺码 VARCHAR(50) NULL ");
                sb.AppendLine(", 销售$数量 INT NULL, 销售$吊牌额 NUMERIC(18,4) NULL, 销售$生意额 NUMERIC(18,4) NULL, 销售$公司计划成本金额 NUMERIC(18,4) NULL, 销售$计划成本金额 NUMERIC(18,4) NULL, 销售$物料成本金额 NUMERIC(18,4) NULL, 销售$加工成本金额 NUMERIC(18,4) NULL");
                sb.AppendLine(", 店铺库存$数量 INT NULL, 店铺库存$吊牌额 NUMERIC(18,4) NULL, 店铺库存$公司计划成本金额 NUMERIC(18,4) NULL, 店铺库存$计划成本金额 NUMERIC(18,4) NULL, 店铺库存$物料成本金额 NUMERIC(18,4) NULL, 店铺库存$加工成本金额 NUMERIC(18,4) NULL");
                sb.AppendLine(", 店铺在途$数量 INT NULL, 店铺在途$吊牌额 NUMERIC(18,4) NULL, 店铺在途$公司计划成本金额 NUMERIC(18,4) NULL, 店铺在途$计划成本金额 NUMERIC(18,4) NULL, 店铺在途$物料成本金额 NUMERIC(18,4) NULL, 店铺在途$加工成本金额 NUMERIC(18,4) NULL");
                sb.AppendLine(", 仓库库存$数量 INT NULL, 仓库库存$吊牌额 NUMERIC(18,4) NULL, 仓库库存$公司计划成本金额 NUMERIC(18,4) NULL, 仓库库存$计划成本金额 NUMERIC(18,4) NULL, 仓库库存$物料成本金额 NUMERIC(18,4) NULL, 仓库库存$加工成本金额 NUMERIC(18,4) NULL");
                sb.AppendLine(", 仓库在途$数量 INT NULL, 仓库在途$吊牌额 NUMERIC(18,4) NULL, 仓库在途$公司计划成本金额 NUMERIC(18,4) NULL, 仓库在途$计划成本金额 NUMERIC(18,4) NULL, 仓库在途$物料成本金额 NUMERIC(18,4) NULL, 仓库在途$加工成本金额 NUMERIC(18,4) NULL");
            }
            else
            {
                sb.AppendLine("," + sField.Replace("#", "销售$"));
                sb.AppendLine("," + sField.Replace("#", "店铺库存$"));
                sb.AppendLine("," + sField.Replace("#", "店铺在途$"));
                sb.AppendLine("," + sField.Replace("#", "仓库库存$"));
                sb.AppendLine("," + sField.Replace("#", "仓库在途$"));
                sb.AppendLine(", 销售$数量 INT NULL, 销售$吊牌额 NUMERIC(18,4) NULL, 销售$生意额 NUMERIC(18,4) NULL, 销售$公司计划成本金额 NUMERIC(18,4) NULL, 销售$计划成本金额 NUMERIC(18,4) NULL, 销售$物料成本金额 NUMERIC(18,4) NULL, 销售$加工成本金额 NUMERIC(18,4) NULL");
                sb.AppendLine(", 店铺库存$数量 INT NULL, 店铺库存$吊牌额 NUMERIC(18,4) NULL, 店铺库存$公司计划成本金额 NUMERIC(18,4) NULL, 店铺库存$计划成本金额 NUMERIC(18,4) NULL, 店铺库存$物料成本金额 NUMERIC(18,4) NULL, 店铺库存$加工成本金额 NUMERIC(18,4) NULL");
                sb.AppendLine(", 店铺在途$数量 INT NULL, 店铺在途$吊牌额 NUMERIC(18,4) NULL, 店铺在途$公司计划成本金额 NUMERIC(18,4) NULL, 店铺在途$计划成本金额 NUMERIC(18,4) NULL, 店铺在途$物料成本金额 NUMERIC(18,4) NULL, 店铺在途$加工成本金额 NUMERIC(18,4) NULL");
                sb.AppendLine(", 仓库库存$数量 INT NULL, 仓库库存$吊牌额 NUMERIC(18,4) NULL, 仓库库存$公司计划成本金额 NUMERIC(18,4) NULL, 仓库库存$计划成本金额 NUMERIC(18,4) NULL, 仓库库存$物料成本金额 NUMERIC(18,4) NULL, 仓库库存$加工成本金额 NUMERIC(18,4) NULL");
                sb.AppendLine(", 仓库在途$数量 INT NULL, 仓库在途$吊牌额 NUMERIC(18,4) NULL, 仓库在途$公司计划成本金额 NUMERIC(18,4) NULL, 仓库在途$计划成本金额 NUMERIC(18,4) NULL, 仓库在途$物料成本金额 NUMERIC(18,4) NULL, 仓库在途$加工成本金额 NUMERIC(18,4) NULL");
            }
            // The closing parenthesis ends the column list, and the table is placed on the PRIMARY
            // filegroup.
            sb.AppendLine(") ON [PRIMARY]");
            da.ExecuteNonQuery(sb.ToString());
        }
        
        /// <summary>
        /// Runs the report steps in a fixed order and returns the result DataSet with an extra
        /// SizeClass table. The helper table names are generated here and passed down by name.
        /// GetCStock and GetCStockForWay write into dataTable, not into the table their argument
        /// names.
        /// </summary>
        private DataSet pssOpenData()
        {
            Guid guidTmp = Guid.NewGuid();
            string tbSales = Generic.GetTmpTableName();
            string tbCStock = Generic.GetTmpTableName();
            string tbStock = Generic.GetTmpTableName();
            string tbMinAndMxDeliveryDate = Generic.GetTmpTableName();
            string tempGoods = Generic.GetTmpTableName();
            string tbWStockForWay = Generic.GetTmpTableName();
            string tbMinShopTinDate = Generic.GetTmpTableName();
            string tbMaxDelivery = Generic.GetTmpTableName();
            string tbCStockForWay = Generic.GetTmpTableName();

            // CheckData must run before GetResult, which reads the bHas* flags it sets.
            CheckData();

            // The staging table must exist before the three Get* calls below, which INSERT into
            // it.
            CreateEmptyTable();

            // Sales, shop stock and shop transit rows go into dataTable. Warehouse stock and
            // warehouse transit go to their own tables (tbStock and tbWStockForWay), and GetResult
            // and ProcessStockField merge them later.
            GetSales(tbSales);
            GetCStock(tbCStock);
            GetStock(tbStock);

            GetWStockForWay(tbWStockForWay);
            GetCStockForWay(tbCStockForWay);

            // GetMaxDelivery reads the latest delivery dates, so GetMinAndMaxDeliveryDate must run
            // before it.
            GetMinAndMaxDeliveryDate(tbMinAndMxDeliveryDate);
            GetMinShopTinDate(tbMinShopTinDate);

            GetMaxDelivery(tbMaxDelivery, tbMinAndMxDeliveryDate);
            // These three keep their table names in fields, because vertical mode swaps in pivoted
            // tables that GetResult then joins as tbs, tbt and tbp.
            FillUsableStock(tbUsableStock);
            GetShoptout(tbShoptout);    //临时调拨在途表名
            GetShoptin(tbShoptin);      //临时配发在途表名
            DataSet result = GetResult(tbStock, tbMinAndMxDeliveryDate, tbMaxDelivery, tempGoods, tbWStockForWay, tbMinShopTinDate);

            // A DataTable can belong to only one DataSet, so it is detached from any owner before
            // being renamed and added; otherwise Tables.Add would throw an ArgumentException.
            DataTable dt = Generic.GetSizeTable(da, tbGoodsFilter);
            if (dt.DataSet != null) dt.DataSet.Tables.Remove(dt);
            dt.TableName = "SizeClass";
            result.Tables.Add(dt);

            // Marks every row unchanged, so the returned DataSet carries no pending edits.
            result.AcceptChanges();
            return result;

        }

        /// <summary>
        /// Totals the quantities of shop-to-shop transfers that have no type 2 ShopTin row with the
        /// same sending shop, receiving shop and ShopToutID. Totals are per goods, colour and long.
        /// Only receiving shops (TinShop) that pass the customer filter and the Sqlwhere shop-type
        /// test count. The output columns are the summed size slots plus the total 调拨在途$数量.
        /// </summary>
        private void GetShoptout(string tbTempResult)
        {
            string sSizeField = SizeField.GetSizeSinglSumField(intSizeCount, "sod.", "");

            sb.Length = 0;
            sb.AppendLine(" select sog.Goods_No  ,sod.colorid ,sod.long ," + sSizeField);
            sb.AppendFormat(" ,  {0} as 调拨在途$数量 \n", SizeField.GetSizeSumField(intSizeCount, "sod."));
            sb.Append(" into " + tbTempResult);
            sb.AppendLine(" from shoptout  so  ");
            sb.Append(" inner join ShopToutGoods sog on (so.ShopToutID=sog.ShopToutID) \n");
            sb.Append(" inner join ShopToutDetail sod on (sog.ShopToutGoodsID=sod.ShopToutGoodsID) \n");
            // cr is the receiving shop. Sqlwhere filters on cr.Mathod, so this alias must stay as
            // it is.
            sb.Append(" inner join customer cr on(cr.Customer_ID=TinShop) \n");

            sb.Append(" where not EXISTS ( select ToutShop,TinShop from ShopTin  \n");
            sb.Append(" where so.ToutShop=ShopTin.ToutShop and so.TinShop=ShopTin.TinShop \n");
            sb.Append(" and so.ShopToutID=ShopTin.ShopToutID  and type=2 ) ");


            sb.AppendLine(" and  EXISTS( SELECT 1 FROM [" + tbCustomerFilter + "] WHERE cr.Customer_ID = ID ) \n");
            sb.AppendLine(" and  EXISTS( SELECT 1 FROM [" + tbGoodsFilter + "] WHERE Goods_No = ID ) \n");
            sb.Append(Sqlwhere() );
            sb.AppendLine(" GROUP BY sog.Goods_No,sod.colorid,sod.long ");
            da.ExecuteNonQuery(sb.ToString());
            // Vertical mode pivots the size columns into rows and points tbShoptout at the new
            // table, so GetResult joins the pivoted form.
            if (_IsVertical)
            {
                string tb2 = Generic.GetTmpTableName();
                Generic.AlterRowToCol(da, tbTempResult, tb2);
                tbShoptout = tb2;
            }
        }

        /// <summary>
        /// Applies the same idea to deliveries. Type 1 or 2 Delivery documents with no type 2
        /// ShopTin row for the same DeliveryID are summed per goods, colour and long. They are
        /// limited by the warehouse, customer and goods filters and by the shop-type test, with no
        /// posted check. The total is 配发在途$数量.
        /// </summary>
        private void GetShoptin(string tbTempResult)
        {
            string sSizeField = SizeField.GetSizeSinglSumField(intSizeCount, "dyd.", "");

            sb.Length = 0;
            sb.AppendLine(" select dyg.goods_no ,dyd.colorid , dyd.long  , ");
            sb.AppendFormat("  {0} as 配发在途$数量 \n", SizeField.GetSizeSumField(intSizeCount, "dyd."));
            sb.Append(", " + sSizeField);
            sb.Append(" into " + tbTempResult);
            sb.AppendLine(" from   Delivery   dy   ");
            sb.Append(" inner join DeliveryGoods  dyg on dy.DeliveryID=dyg.DeliveryID \n");
            sb.Append(" inner join DeliveryDetail dyd on dyd.DeliveryGoodsID=dyg.DeliveryGoodsID \n");
            sb.Append(" inner join customer cr on cr.customer_id=dy.customer_id \n");

            sb.Append(" where  not EXISTS ( \n");
            sb.Append(" select Deliveryid from shoptin where type=2   \n");
            sb.Append(" and shoptin.Deliveryid=dy.Deliveryid )  \n");
            sb.Append(" and (type=1 or type=2)  ");

            sb.AppendLine(" and  EXISTS( SELECT 1 FROM [" + tbWarehouseFilter + "] WHERE  dy.Warehouse_No = ID ) \n");
            sb.AppendLine(" and  EXISTS( SELECT 1 FROM [" + tbCustomerFilter + "] WHERE cr.Customer_ID = ID ) \n");
            sb.AppendLine(" and  EXISTS( SELECT 1 FROM [" + tbGoodsFilter + "] WHERE Goods_No = ID ) \n");
            sb.Append(Sqlwhere() );
            sb.AppendLine(" GROUP BY dyg.goods_no ,dyd.colorid , dyd.long  ");
            da.ExecuteNonQuery(sb.ToString());
            // Vertical mode again replaces the stored table name with the pivoted copy.
            if (_IsVertical)
            {
                string tb3 = Generic.GetTmpTableName();
                Generic.AlterRowToCol(da, tbTempResult, tb3);
                tbShoptin = tb3;
            }
        }

        #region 根据参数决定联执店是否算联营
        /// <summary>
        /// 根据参数决定联执店是否算联营
        /// 如果为真，联营的定义则包括了联执店
        /// </summary>
        private string Sqlwhere()
        {
            // Reads the CalcLeagueShopStockForWay option. If an options row has that name with
            // data = 1, shops of Mathod 加盟 count along with 自营 and 专柜; otherwise only the latter
            // two count. The returned text starts with ' and ' and uses the alias cr. Callers must
            // therefore append it after a WHERE that already has a condition, with Customer joined
            // as cr. The option is queried again on every call.
            string strSql = "SELECT data AS NUM FROM options WHERE Name = 'CalcLeagueShopStockForWay' and data=1";
             string wherestr=" and cr.Mathod in ('自营','专柜') ";
             if (da.ExecuteQueryDataTable(strSql).Rows.Count > 0)
             {
                 wherestr = " and cr.Mathod in ('自营','专柜','加盟') ";
             }
             return wherestr;
        }
        #endregion 

        /// <summary>
        /// Usable warehouse stock. StockHelper recalculates it for the filtered goods and
        /// warehouses into tbTemp. The name is passed by ref, so the helper may replace it. The
        /// query then groups only by goods, long and colour, giving one row per key with summed
        /// size slots and the total 仓库可用$数量.
        /// </summary>
        private void FillUsableStock(string tbTempResult)
        {
            string sSizeField = SizeField.GetSizeSinglSumField(intSizeCount, "a.", "");
            StockHelper stockhelper = new StockHelper(da);
            string tbTemp = Generic.GetTmpTableName();
            stockhelper.ReCalcUsableStockByWarehouse(tbGoodsFilter, "id", tbWarehouseFilter, "id", ref tbTemp);

            sb.Length = 0;

            sb.AppendLine(" SELECT a.Goods_No  , a.long , a.colorid  ," + sSizeField);
            sb.AppendFormat(" , {0} as 仓库可用$数量 \n", SizeField.GetSizeSumField(intSizeCount, "a."));
            sb.Append(" into " + tbTempResult);
            sb.AppendLine(" FROM [" + tbTemp + "] a ");
            sb.AppendLine(" where  EXISTS( SELECT 1 FROM [" + tbGoodsFilter + "] WHERE Goods_No = ID ) \n");
            sb.AppendLine(" GROUP BY a.Goods_No,a.long,a.colorid ");
            da.ExecuteNonQuery(sb.ToString());
            if (_IsVertical)
            {
                string tb4 = Generic.GetTmpTableName();
                Generic.AlterRowToCol(da, tbTempResult, tb4);
                tbUsableStock = tb4;
            }
        }

        /// <summary>
        /// Sales come from posted vn_Check documents whose CheckDate lies between the two dates.
        /// BETWEEN includes both ends, and the dates are written as yyyy-MM-dd literals. The first
        /// query sums size slots per shop, goods, DiscountPrice, colour and long into tbCheckGoods.
        /// The second query prices those rows and inserts them into dataTable.
        /// </summary>
        private void GetSales(string tbSales)
        {
            string tbCheckGoods = Generic.GetTmpTableName();
            string sSizeField = SizeField.GetSizeSinglSumField(intSizeCount, "", "");
            string strSizeField = SizeField.GetSizeSumField(intSizeCount, "");
            string strSizeAddField = SizeField.GetSizeAddField(intSizeCount, "");

            sb.Length = 0;
            sb.AppendLine("SELECT A.Customer_ID, B.Goods_No, B.DiscountPrice, C.ColorID, C.Long, " + sSizeField);
            sb.AppendLine("INTO " + tbCheckGoods);
            sb.AppendLine("FROM [vn_Check] A");
            sb.AppendLine("     INNER JOIN vn_CheckGoods B ON A.CheckID = B.CheckID");
            sb.AppendLine("     INNER JOIN vn_CheckDetail C ON B.CheckGoodsID = C.CheckGoodsID");
            sb.AppendLine("     INNER JOIN " + tbCustomerFilter + " fc on fc.ID = A.Customer_ID ");
            sb.AppendLine("     INNER JOIN " + tbGoodsFilter + " fg on fg.ID = B.Goods_No ");
            sb.AppendLine("WHERE A.Posted = 1");
             sb.AppendLine("  AND A.CheckDate between '" + _DateBegin.ToString("yyyy-MM-dd") + "' and '" + _DateEnd.ToString("yyyy-MM-dd") +"' ");
            // DiscountPrice stays in the grouping so each price keeps its own quantity. Selling 2
            // at 80 and 1 at 100 gives two rows, and 销售$生意额 later becomes 2×80 + 1×100 = 260.
            sb.AppendLine("GROUP BY A.Customer_ID, B.Goods_No, B.DiscountPrice, C.ColorID, C.Long");
            da.ExecuteNonQuery(sb.ToString());
            // In vertical mode, AlterRowToCol turns the size columns into rows carrying Size and
            // Quantity, which the insert below reads as A.Size and A.Quantity.
            if (_IsVertical)
            {
                string sSalesTransVer = Generic.GetTmpTableName();

                Generic.AlterRowToCol(da, tbCheckGoods, sSalesTransVer);

                sb.Length = 0;
                sb.AppendLine("INSERT INTO " + dataTable + "(店铺编号, 货号, 颜色编号, 内长, 尺码, 吊牌价, 公司计划成本价, 计划成本价, 物料成本价, 加工成本价, ");
                sb.AppendLine("   销售$数量, 销售$吊牌额, 销售$生意额, ");
                sb.AppendLine("   销售$公司计划成本金额, 销售$计划成本金额, 销售$物料成本金额, 销售$加工成本金额)");
                // Prices come from Goods.UnitPrice (吊牌价), CompanyCostPlan for the shop's
                // Company_ID, and vPlan. These are LEFT JOINs, so a missing price leaves its price
                // column and products NULL; SUM skips NULLs, and the quantity is still kept.
                sb.AppendLine("SELECT A.Customer_ID, A.Goods_No, A.ColorID, A.Long, A.Size, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice, ");
                sb.AppendLine("       SUM(A.Quantity) AS Quantity, SUM(G.UnitPrice*A.Quantity), SUM(DiscountPrice*A.Quantity), ");
                sb.AppendLine("       SUM(cpyp.CostPrice*A.Quantity), SUM(VP.CostPrice*A.Quantity),");
                sb.AppendLine("       SUM(VP.MaterialPrice*A.Quantity), SUM(VP.MachiningPrice*A.Quantity)");
                sb.AppendLine("FROM " + sSalesTransVer + " A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                sb.AppendLine("      LEFT JOIN vPlan VP ON A.Goods_No = VP.Goods_No");
                sb.AppendLine("      LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = CT.Company_ID AND cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("GROUP BY A.Customer_ID, A.Goods_No, A.ColorID, A.Long, A.Size, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // Horizontal mode: in the insert column list from GetSizeFieldForInsert, every
                // capital S is replaced by 销售$S, so the size names must be the only capital S in
                // that string.
                string SalesField = SizeField.GetSizeFieldForInsert(intSizeCount, string.Empty);

                sb.Length = 0;
                sb.AppendLine("INSERT INTO " + dataTable + "(店铺编号, 货号, 颜色编号, 内长, 吊牌价, 公司计划成本价, 计划成本价, 物料成本价, 加工成本价,");
                sb.AppendLine(SalesField.Replace("S", "销售$S"));
                sb.AppendLine("   , 销售$数量, 销售$吊牌额, 销售$生意额 ");
                sb.AppendLine("   , 销售$公司计划成本金额, 销售$计划成本金额, 销售$物料成本金额, 销售$加工成本金额)");
                sb.AppendLine("SELECT A.Customer_ID, A.Goods_No, A.ColorID, A.Long, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice, " + sSizeField);
                // The expression from SizeField.GetSizeAddField is summed as the quantity and
                // multiplied by each price for the amounts. If it evaluates to 3 for a row with
                // UnitPrice 50, that row adds 3 to 销售$数量 and 150 to 销售$吊牌额.
                sb.AppendLine("     , SUM(" + strSizeAddField + "), SUM(G.UnitPrice*" + strSizeAddField + "), SUM(DiscountPrice*" + strSizeAddField + ")");
                sb.AppendLine("     , SUM(cpyp.CostPrice*" + strSizeAddField + "), SUM(VP.CostPrice*" + strSizeAddField + ")");
                sb.AppendLine("     , SUM(VP.MaterialPrice*" + strSizeAddField + "), SUM(VP.MachiningPrice*" + strSizeAddField + ")");
                sb.AppendLine("FROM " + tbCheckGoods + " A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                sb.AppendLine("      LEFT JOIN vPlan VP ON A.Goods_No = VP.Goods_No");
                sb.AppendLine("      LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = CT.Company_ID AND cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("GROUP BY A.Customer_ID, A.Goods_No, A.ColorID, A.Long, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice");
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Computes shop stock as of _DateEnd. StockHelper.ReCalcStockByCustomer fills
        /// tempResultTable for the filtered goods and shops. The rows are priced like sales,
        /// without 生意额, and inserted into dataTable under the 店铺库存$ columns. The helper tables are
        /// then dropped with p_DropTable.
        /// </summary>
        private void GetCStock(string tbCStock)
        {
            string tempResultTable = Generic.GetTmpTableName();
            StockHelper sh = new StockHelper(da);
            sh.ReCalcStockByCustomer(tbGoodsFilter, "ID", tbCustomerFilter, "ID", _DateEnd, ref tempResultTable);
            if (_IsVertical)
            {
                string sCStockVer = Generic.GetTmpTableName();
                Generic.AlterRowToCol(da, tempResultTable, sCStockVer);

                sb.Length = 0;
                sb.AppendLine("INSERT INTO " + dataTable + "(店铺编号, 货号, 颜色编号, 内长, 尺码, 吊牌价, 公司计划成本价, 计划成本价, 物料成本价, 加工成本价, ");
                sb.AppendLine("   店铺库存$数量, 店铺库存$吊牌额, 店铺库存$公司计划成本金额, 店铺库存$计划成本金额, 店铺库存$物料成本金额, 店铺库存$加工成本金额)");
                sb.AppendLine("SELECT A.Customer_ID, A.Goods_No, A.ColorID, A.Long, A.Size, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice, ");
                sb.AppendLine("       SUM(A.Quantity) AS Quantity, SUM(G.UnitPrice*A.Quantity), ");
                sb.AppendLine("       SUM(cpyp.CostPrice*A.Quantity), SUM(VP.CostPrice*A.Quantity),");
                sb.AppendLine("       SUM(VP.MaterialPrice*A.Quantity), SUM(VP.MachiningPrice*A.Quantity)");
                sb.AppendLine("FROM " + sCStockVer + " A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                sb.AppendLine("      LEFT JOIN vPlan VP ON A.Goods_No = VP.Goods_No");
                sb.AppendLine("      LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = CT.Company_ID AND cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("GROUP BY A.Customer_ID, A.Goods_No, A.ColorID, A.Long, A.Size, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice");
                da.ExecuteNonQuery(sb.ToString());

                da.ExecuteNonQuery("p_DropTable " + tempResultTable);
                da.ExecuteNonQuery("p_DropTable " + sCStockVer);
            }
            else
            {
                // The size field lists follow the same pattern as GetSales, with 店铺库存$S replacing
                // each capital S in the insert list.
                string sSizeField = SizeField.GetSizeSinglSumField(intSizeCount, "", "");
                string strSizeField = SizeField.GetSizeSumField(intSizeCount, "");
                string strSizeAddField = SizeField.GetSizeAddField(intSizeCount, "");
                string CStockField = SizeField.GetSizeFieldForInsert(intSizeCount, string.Empty);

                sb.Length = 0;
                sb.AppendLine("INSERT INTO " + dataTable + "(店铺编号, 货号, 颜色编号, 内长, 吊牌价, 公司计划成本价, 计划成本价, 物料成本价, 加工成本价,");
                sb.AppendLine(CStockField.Replace("S", "店铺库存$S"));
                sb.AppendLine("   , 店铺库存$数量, 店铺库存$吊牌额");
                sb.AppendLine("   , 店铺库存$公司计划成本金额, 店铺库存$计划成本金额, 店铺库存$物料成本金额, 店铺库存$加工成本金额)");
                sb.AppendLine("SELECT A.Customer_ID, A.Goods_No, A.ColorID, A.Long, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice, " + sSizeField);
                sb.AppendLine("     , SUM(" + strSizeAddField + "), SUM(G.UnitPrice*" + strSizeAddField + ")");
                sb.AppendLine("     , SUM(cpyp.CostPrice*" + strSizeAddField + "), SUM(VP.CostPrice*" + strSizeAddField + ")");
                sb.AppendLine("     , SUM(VP.MaterialPrice*" + strSizeAddField + "), SUM(VP.MachiningPrice*" + strSizeAddField + ")");
                sb.AppendLine("FROM " + tempResultTable + " A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                sb.AppendLine("      LEFT JOIN vPlan VP ON A.Goods_No = VP.Goods_No");
                sb.AppendLine("      LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = CT.Company_ID AND cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("GROUP BY A.Customer_ID, A.Goods_No, A.ColorID, A.Long, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice");
                da.ExecuteNonQuery(sb.ToString());

                da.ExecuteNonQuery("p_DropTable " + tempResultTable);
            }
        }

        /// <summary>
        /// Warehouse stock as of _DateEnd. Unlike shop stock, it does not go into dataTable. It is
        /// summed per goods, colour and long (and size when vertical) into tbStock, with the
        /// English column names Quantity, DpAmount and the cost amounts that GetResult,
        /// ProcessStockField and GetResultByGoods read. Warehouse is not grouped, so all filtered
        /// warehouses are added together.
        /// </summary>
        private void GetStock(string tbStock)
        {
            string tempResultTable = Generic.GetTmpTableName();
            StockHelper sh = new StockHelper(da);
            sh.ReCalcStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", _DateEnd, ref tempResultTable);
            if (_IsVertical)
            {
                string StockVer = Generic.GetTmpTableName();
                Generic.AlterRowToCol(da, tempResultTable, StockVer);
                sb.Length = 0;
                // 吊牌价 is wrapped in ISNULL(…, 0), so the placeholder rows that GetResult copies
                // from this table get a number, while GROUP BY still uses the raw UnitPrice.
                sb.AppendLine("SELECT A.Goods_No As 货号, A.ColorID As 颜色编号, A.Long As 内长, A.Size As 尺码,ISNULL(G.UnitPrice,0) AS 吊牌价, ");
                sb.AppendLine("       SUM(A.Quantity) AS Quantity, SUM(G.UnitPrice*A.Quantity) As DpAmount, ");
                sb.AppendLine("       SUM(cpyp.CostPrice*A.Quantity) As CompanyCostAmount, SUM(VP.CostPrice*A.Quantity) As PlanCostAmount,");
                sb.AppendLine("       SUM(VP.MaterialPrice*A.Quantity) As MaterialAmount, SUM(VP.MachiningPrice*A.Quantity) As MachiningAmount");
                sb.AppendLine("INTO " + tbStock);
                sb.AppendLine("FROM " + StockVer + " A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
                sb.AppendLine("      LEFT JOIN vPlan VP ON A.Goods_No = VP.Goods_No");
                // The company cost price is looked up by the warehouse's Company_ID, whereas the
                // shop-side methods use the shop's Company_ID.
                sb.AppendLine("      LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = W.Company_ID AND cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("GROUP BY A.Goods_No, A.ColorID, A.Long, A.Size,G.UnitPrice");
                da.ExecuteNonQuery(sb.ToString());

                da.ExecuteNonQuery("p_DropTable " + tempResultTable);
                da.ExecuteNonQuery("p_DropTable " + StockVer);
            }
            else
            {
                string sSizeField = SizeField.GetSizeSinglSumField(intSizeCount, "", "");
                string strSizeField = SizeField.GetSizeSumField(intSizeCount, "");
                string strSizeAddField = SizeField.GetSizeAddField(intSizeCount, "");
                string StockField = SizeField.GetSizeFieldForInsert(intSizeCount, string.Empty);

                sb.Length = 0;
                sb.AppendLine("SELECT A.Goods_No As 货号, A.ColorID As 颜色编号, A.Long As 内长,ISNULL(G.UnitPrice,0) AS 吊牌价," + sSizeField);
                sb.AppendLine("    , SUM(" + strSizeAddField + ") AS Quantity, SUM(G.UnitPrice*" + strSizeAddField + ") As DpAmount");
                sb.AppendLine("    , SUM(cpyp.CostPrice*" + strSizeAddField + ") As CompanyCostAmount, SUM(VP.CostPrice*" + strSizeAddField + ") As PlanCostAmount");
                sb.AppendLine("    , SUM(VP.MaterialPrice*" + strSizeAddField + ") As MaterialAmount, SUM(VP.MachiningPrice*" + strSizeAddField + ") As MachiningAmount");
                sb.AppendLine("INTO " + tbStock);
                sb.AppendLine("FROM " + tempResultTable + " A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
                sb.AppendLine("      LEFT JOIN vPlan VP ON A.Goods_No = VP.Goods_No");
                sb.AppendLine("      LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = W.Company_ID AND cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("GROUP BY A.Goods_No, A.ColorID, A.Long,G.UnitPrice");
                da.ExecuteNonQuery(sb.ToString());

                da.ExecuteNonQuery("p_DropTable " + tempResultTable);
            }
        }

        /// <summary>
        /// Shop stock in transit as of _DateEnd, taken from
        /// StockHelper.ReCalcStockByCustomerForWay. It is priced and inserted into dataTable under
        /// the 店铺在途$ columns in the same way as GetCStock, and the helper tables are dropped
        /// afterwards.
        /// </summary>
        private void GetCStockForWay(string tbCStockForWay)
        {
            string tbTempStockForWay = Generic.GetTmpTableName();
            StockHelper sh = new StockHelper(da);
            sh.ReCalcStockByCustomerForWay(tbGoodsFilter, "ID", tbCustomerFilter, "ID", _DateEnd, ref tbTempStockForWay);
            if (_IsVertical)
            {
                string sCStockForVer = Generic.GetTmpTableName();
                Generic.AlterRowToCol(da, tbTempStockForWay, sCStockForVer);

                sb.Length = 0;
                sb.AppendLine("INSERT INTO " + dataTable + "(店铺编号, 货号, 颜色编号, 内长, 尺码, 吊牌价, 公司计划成本价, 计划成本价, 物料成本价, 加工成本价, ");
                sb.AppendLine("   店铺在途$数量, 店铺在途$吊牌额, ");
                sb.AppendLine("   店铺在途$公司计划成本金额, 店铺在途$计划成本金额, 店铺在途$物料成本金额, 店铺在途$加工成本金额)");
                sb.AppendLine("SELECT A.Customer_ID, A.Goods_No, A.ColorID, A.Long, A.Size, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice, ");
                sb.AppendLine("       SUM(A.Quantity) AS Quantity, SUM(G.UnitPrice*A.Quantity), ");
                sb.AppendLine("       SUM(cpyp.CostPrice*A.Quantity), SUM(VP.CostPrice*A.Quantity),");
                sb.AppendLine("       SUM(VP.MaterialPrice*A.Quantity), SUM(VP.MachiningPrice*A.Quantity)");
                sb.AppendLine("FROM " + sCStockForVer + " A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                sb.AppendLine("      LEFT JOIN vPlan VP ON A.Goods_No = VP.Goods_No");
                sb.AppendLine("      LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = CT.Company_ID AND cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("GROUP BY A.Customer_ID, A.Goods_No, A.ColorID, A.Long, A.Size, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice");
                da.ExecuteNonQuery(sb.ToString());

                da.ExecuteNonQuery("p_DropTable " + tbTempStockForWay);
                da.ExecuteNonQuery("p_DropTable " + sCStockForVer);
            }
            else
            {
                string sSizeField = SizeField.GetSizeSinglSumField(intSizeCount, "", "");
                string strSizeField = SizeField.GetSizeSumField(intSizeCount, "");
                string strSizeAddField = SizeField.GetSizeAddField(intSizeCount, "");
                string CStockForField = SizeField.GetSizeFieldForInsert(intSizeCount, string.Empty);

                sb.Length = 0;
                sb.AppendLine("INSERT INTO " + dataTable + "(店铺编号, 货号, 颜色编号, 内长, 吊牌价, 公司计划成本价, 计划成本价, 物料成本价, 加工成本价,");
                sb.AppendLine(CStockForField.Replace("S", "店铺在途$S"));
                sb.AppendLine("   , 店铺在途$数量, 店铺在途$吊牌额");
                sb.AppendLine("   , 店铺在途$公司计划成本金额, 店铺在途$计划成本金额, 店铺在途$物料成本金额, 店铺在途$加工成本金额)");
                sb.AppendLine("SELECT A.Customer_ID, A.Goods_No, A.ColorID, A.Long, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice, " + sSizeField);
                sb.AppendLine("     , SUM(" + strSizeAddField + "), SUM(G.UnitPrice*" + strSizeAddField + ")");
                sb.AppendLine("     , SUM(cpyp.CostPrice*" + strSizeAddField + "), SUM(VP.CostPrice*" + strSizeAddField + ")");
                sb.AppendLine("     , SUM(VP.MaterialPrice*" + strSizeAddField + "), SUM(VP.MachiningPrice*" + strSizeAddField + ")");
                sb.AppendLine("FROM " + tbTempStockForWay + " A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                sb.AppendLine("      LEFT JOIN vPlan VP ON A.Goods_No = VP.Goods_No");
                sb.AppendLine("      LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = CT.Company_ID AND cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("GROUP BY A.Customer_ID, A.Goods_No, A.ColorID, A.Long, G.UnitPrice, cpyp.CostPrice, VP.CostPrice, VP.MaterialPrice, VP.MachiningPrice");
                da.ExecuteNonQuery(sb.ToString());
                da.ExecuteNonQuery("p_DropTable " + tbTempStockForWay);
            }
        }

        /// <summary>
        /// Warehouse stock in transit, built like GetStock but from ReCalcStockByWarehouseForWay.
        /// It is written to tbWStockForWay with the same English column names, so ProcessStockField
        /// can read both tables the same way.
        /// </summary>
        private void GetWStockForWay(string tbWStockForWay)
        {
            string tempResultTable = Generic.GetTmpTableName();
            StockHelper sh = new StockHelper(da);
            sh.ReCalcStockByWarehouseForWay(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", _DateEnd, ref tempResultTable);
            if (_IsVertical)
            {
                string WStockForVer = Generic.GetTmpTableName();
                Generic.AlterRowToCol(da, tempResultTable, WStockForVer);
                sb.Length = 0;
                sb.AppendLine("SELECT A.Goods_No As 货号, A.ColorID As 颜色编号, A.Long As 内长, A.Size As 尺码,ISNULL(G.UnitPrice,0) AS 吊牌价, ");
                sb.AppendLine("       SUM(A.Quantity) AS Quantity, SUM(G.UnitPrice*A.Quantity) As DpAmount, ");
                sb.AppendLine("       SUM(cpyp.CostPrice*A.Quantity) As CompanyCostAmount, SUM(VP.CostPrice*A.Quantity) As PlanCostAmount,");
                sb.AppendLine("       SUM(VP.MaterialPrice*A.Quantity) As MaterialAmount, SUM(VP.MachiningPrice*A.Quantity) As MachiningAmount");
                sb.AppendLine("INTO " + tbWStockForWay);
                sb.AppendLine("FROM " + WStockForVer + " A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
                sb.AppendLine("      LEFT JOIN vPlan VP ON A.Goods_No = VP.Goods_No");
                sb.AppendLine("      LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = W.Company_ID AND cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("GROUP BY A.Goods_No, A.ColorID, A.Long, A.Size,G.UnitPrice");
                da.ExecuteNonQuery(sb.ToString());

                da.ExecuteNonQuery("p_DropTable " + tempResultTable);
                da.ExecuteNonQuery("p_DropTable " + WStockForVer);
            }
            else
            {
                string sSizeField = SizeField.GetSizeSinglSumField(intSizeCount, "", "");
                string strSizeField = SizeField.GetSizeSumField(intSizeCount, "");
                string strSizeAddField = SizeField.GetSizeAddField(intSizeCount, "");
                string WStockForField = SizeField.GetSizeFieldForInsert(intSizeCount, string.Empty);

                sb.Length = 0;
                sb.AppendLine("SELECT A.Goods_No As 货号, A.ColorID As 颜色编号, A.Long As 内长,ISNULL(G.UnitPrice,0) AS 吊牌价," + sSizeField);
                sb.AppendLine("     , SUM(" + strSizeAddField + ") AS Quantity, SUM(G.UnitPrice*" + strSizeAddField + ") As DpAmount");
                sb.AppendLine("     , SUM(cpyp.CostPrice*" + strSizeAddField + ") As CompanyCostAmount, SUM(VP.CostPrice*" + strSizeAddField + ") As PlanCostAmount");
                sb.AppendLine("     , SUM(VP.MaterialPrice*" + strSizeAddField + ") As MaterialAmount, SUM(VP.MachiningPrice*" + strSizeAddField + ") As MachiningAmount");
                sb.AppendLine("INTO " + tbWStockForWay);
                sb.AppendLine("FROM " + tempResultTable + " A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
                sb.AppendLine("      LEFT JOIN vPlan VP ON A.Goods_No = VP.Goods_No");
                sb.AppendLine("      LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = W.Company_ID AND cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("GROUP BY A.Goods_No, A.ColorID, A.Long,G.UnitPrice");
                da.ExecuteNonQuery(sb.ToString());

                da.ExecuteNonQuery("p_DropTable " + tempResultTable);
            }
        }

        /// <summary>
        /// For each filtered shop and goods, finds the first and last Delivery_Date of posted type
        /// 1 or 2 deliveries. GetResult joins the table as T5, and GetMaxDelivery uses the latest
        /// date.
        /// </summary>
        private void GetMinAndMaxDeliveryDate(string tbMinAndMaxDeliveryDate)
        {
            sb.Length = 0;
            sb.AppendLine("SELECT a.Customer_id,b.Goods_No");
            sb.AppendLine("     , MIN(a.Delivery_Date) as MinDeliveryDate");
            sb.AppendLine("     , MAX(a.Delivery_Date) as MaxDeliveryDate");
            sb.AppendLine("INTO " + tbMinAndMaxDeliveryDate);
            sb.AppendLine("FROM Delivery a");
            sb.AppendLine("    INNER JOIN DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("    INNER JOIN " + tbCustomerFilter + " fc ON fc.ID = a.Customer_ID");
            sb.AppendLine("    INNER JOIN " + tbGoodsFilter + " fg ON fg.ID = b.Goods_No");
            sb.AppendLine("WHERE a.Type in (1,2) and a.Posted=1");
            sb.AppendLine("GROUP BY a.Customer_id,b.Goods_No");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 查询首次收货日期
        /// </summary>
        /// <param name="tbMinShopTinDate"></param>
        private void GetMinShopTinDate(string tbMinShopTinDate)
        {
            // Finds the earliest posted receipt per receiving shop and goods. TinShop is renamed
            // Customer_ID so the table joins on the same keys as the delivery tables (T9 in
            // GetResult).
            sb.Length = 0;
            sb.AppendLine("SELECT a.TinShop as Customer_ID, b.Goods_No ");
            sb.AppendLine("     , MIN(a.Tin_Date) as MinShopTinDate ");
            sb.AppendLine("INTO " + tbMinShopTinDate);
            sb.AppendLine("FROM ShopTin a ");
            sb.AppendLine("     INNER JOIN ShopTinGoods b on a.ShopTinID = b.ShopTinID ");
            sb.AppendLine("     INNER JOIN " + tbCustomerFilter + " fc ON fc.ID = a.TinShop");
            sb.AppendLine("     INNER JOIN " + tbGoodsFilter + " fg ON fg.ID = b.Goods_No");
            sb.AppendLine("WHERE a.Posted=1 ");
            sb.AppendLine("GROUP BY  a.TinShop, b.Goods_No");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Finds the last delivery per shop and goods in two steps. First, among posted type 1 or 2
        /// deliveries on that shop's latest delivery date, the highest DeliveryID wins, so
        /// deliveries 101 and 105 on that date resolve to 105. Second, that delivery's
        /// DeliveryGoods quantities are summed per Mode into tbMaxDelivery, which is read as T6 for
        /// 最后发货方式 and 最后发货数量.
        /// </summary>
        private void GetMaxDelivery(string tbMaxDelivery, string tbMinAndMaxDeliveryDate)
        {
            string tempDelivery = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT a.Customer_ID,b.Goods_No,max(a.DeliveryID) as DeliveryID");
            sb.AppendLine("INTO " + tempDelivery);
            sb.AppendLine("FROM Delivery a");
            sb.AppendLine("     INNER JOIN DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("     INNER JOIN " + tbMinAndMaxDeliveryDate + " t ");
            sb.AppendLine("               ON t.Customer_id=a.Customer_id and t.Goods_No=b.Goods_No and t.MaxDeliveryDate=a.Delivery_Date");
            sb.AppendLine("WHERE a.Type in (1,2) and a.Posted=1");
            sb.AppendLine("GROUP BY a.Customer_ID,b.Goods_No");
            da.ExecuteNonQuery(sb.ToString());

            // This step repeats no Type or Posted test, because the join on tempDelivery already
            // limits rows to the chosen DeliveryID per shop and goods.
            sb.Length = 0;
            sb.AppendLine("SELECT a.Customer_ID,b.Goods_No,a.Mode,sum(b.Quantity) as Quantity");
            sb.AppendLine("INTO " + tbMaxDelivery);
            sb.AppendLine("FROM Delivery a");
            sb.AppendLine("     INNER JOIN DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("     INNER JOIN " + tempDelivery + " T");
            sb.AppendLine("              ON T.Customer_ID=a.Customer_ID and T.Goods_No=b.Goods_No and T.DeliveryID=a.DeliveryID");
            sb.AppendLine("     INNER JOIN " + tbCustomerFilter + " fc on fc.ID=a.Customer_ID");
            sb.AppendLine("     INNER JOIN " + tbGoodsFilter + " fg on fg.ID=b.Goods_No");
            sb.AppendLine("GROUP BY a.Customer_ID,b.Goods_No,a.Mode");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Turns the output-item string into SQL and builds the final result table. Each #…# token
        /// is replaced by its SQL expression, and one SELECT INTO then reads dataTable with
        /// optional joins. Warehouse figures are patched in, rows whose chosen quantities are all
        /// zero are removed, and Generic.BuildPageDataTable reads the table out.
        /// </summary>
        private DataSet GetResult(string tbStock, string tbMinAndMaxDeliveryDate, string tbMaxDelivery, string tempGoods, string tbWStockForWay,string tbMinShopTinDate)
        {
            string result = Generic.GetTmpTableName();

            string outItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;

            // These presence tests include the # delimiters, so they match whole tokens only,
            // unlike the plain substring tests in CheckData.
            bool bContainWStockQt = outItem.Contains("#仓库库存$数量#");
            bool bContainWStockForWayQt = outItem.Contains("#仓库在途$数量#");
            bool bContainDpAmount = outItem.Contains("#吊牌额#");
            bool bContainCompanyCostAmount = outItem.Contains("#公司计划成本金额#");
            bool bContainCostPlanAmount = outItem.Contains("#计划成本金额#");
            bool bContainMaterialAmount = outItem.Contains("#物料成本金额#");
            bool bContainMachiningAmount = outItem.Contains("#加工成本金额#");
            bool bContainSaleQt = outItem.Contains("#销售$数量#");
            bool bContainCStockQt = outItem.Contains("#店铺库存$数量#");
            bool bContainCStockForWayQt = outItem.Contains("#店铺在途$数量#");
            bool bOutWStockQt = outItem.Contains("#仓库库存$数量#");
            bool bOutWStockForWayQt = outItem.Contains("#仓库在途$数量#");
            bool bContainMinDeliveryDate = outItem.Contains("#最早发货日期#");
            // Either delivery-date token needs the T5 join, so either one sets this flag.
            if (outItem.Contains("#最早发货日期#") || outItem.Contains("#最后发货日期#"))
            {
                bContainMinDeliveryDate = true;
            }
            bool bContainAtShopDate = outItem.Contains("#在店天数#");
            bool bContainMinShopTinDate = outItem.Contains("#最早收货日期#");
            bool bContainMode = outItem.Contains("#最后发货方式#");
            bool bContainQuantity = outItem.Contains("#最后发货数量#");

            // Goods that have only warehouse stock or warehouse transit would have no staging row.
            // These inserts add a row with an empty 店铺编号 for each goods, colour and long (and
            // size, vertically) not yet present, carrying only the tag price. ProcessStockField
            // writes the warehouse figures into the result afterwards.
            if (_IsVertical)
            {
                if (bContainWStockQt)
                {
                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO " + dataTable + "(店铺编号, 货号, 颜色编号, 内长, 尺码,吊牌价)");
                    sb.AppendLine("SELECT '', 货号, 颜色编号, 内长, 尺码,吊牌价");
                    sb.AppendLine("FROM " + tbStock + " A");
                    sb.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM " + dataTable + " B");
                    sb.AppendLine("                 WHERE A.货号 = B.货号 AND A.颜色编号 = B.颜色编号 AND A.内长 = B.内长  AND A.尺码 = B.尺码)");
                    da.ExecuteNonQuery(sb.ToString());
                }
                if (bContainWStockForWayQt)
                {
                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO " + dataTable + "(店铺编号, 货号, 颜色编号, 内长, 尺码,吊牌价)");
                    sb.AppendLine("SELECT '', 货号, 颜色编号, 内长, 尺码,吊牌价");
                    sb.AppendLine("FROM " + tbWStockForWay + " A");
                    sb.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM " + dataTable + " B");
                    sb.AppendLine("                 WHERE A.货号 = B.货号 AND A.颜色编号 = B.颜色编号 AND A.内长 = B.内长 AND A.尺码 = B.尺码)");
                    da.ExecuteNonQuery(sb.ToString());
                }
            }
            else
            {
                if (bContainWStockQt)
                {
                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO " + dataTable + "(店铺编号, 货号, 颜色编号, 内长,吊牌价)");
                    sb.AppendLine("SELECT '', 货号, 颜色编号, 内长,吊牌价");
                    sb.AppendLine("FROM " + tbStock + " A");
                    sb.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM " + dataTable + " B");
                    sb.AppendLine("                 WHERE A.货号 = B.货号 AND A.颜色编号 = B.颜色编号 AND A.内长 = B.内长 )");
                    da.ExecuteNonQuery(sb.ToString());
                }
                if (bContainWStockForWayQt)
                {
                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO " + dataTable + "(店铺编号, 货号, 颜色编号, 内长,吊牌价)");
                    sb.AppendLine("SELECT '', 货号, 颜色编号, 内长,吊牌价");
                    sb.AppendLine("FROM " + tbWStockForWay + " A");
                    sb.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM " + dataTable + " B");
                    sb.AppendLine("                 WHERE A.货号 = B.货号 AND A.颜色编号 = B.颜色编号 AND A.内长 = B.内长)");
                    da.ExecuteNonQuery(sb.ToString());
                }
            }

            // An empty GroupItem or OrderItem is replaced by the bare keyword before the extra
            // columns below are appended.
            if (groupItem.Trim() == "")
            {
                groupItem = "group by ";
            }
            if (orderItem.Trim() == "")
            {
                orderItem = "order by ";
            }
            // After replacement, the price columns and T6.Mode appear in the SELECT as plain,
            // non-aggregated columns, so SQL Server requires them in GROUP BY. They are appended
            // to ORDER BY as well.
            if (_IsVertical)
                if (bHasSize)
                    groupItem += ", A.尺码";
            if (outItem.Contains("#吊牌价#"))
                groupItem += ", A.吊牌价";
            if (outItem.Contains("#公司计划成本价#"))
                groupItem += ", A.公司计划成本价";
            if (outItem.Contains("#计划成本价#"))
                groupItem += ", A.计划成本价";
            if (outItem.Contains("#物料成本价#"))
                groupItem += ", A.物料成本价";
            if (outItem.Contains("#加工成本价#"))
                groupItem += ", A.加工成本价";
            if (outItem.Contains("#最后发货方式#"))
                groupItem += ", T6.Mode";
            if (_IsVertical)
                if (bHasSize)
                    orderItem += ", A.尺码";
            if (outItem.Contains("#吊牌价#"))
                orderItem += ", A.吊牌价";
            if (outItem.Contains("#公司计划成本价#"))
                orderItem += ", A.公司计划成本价";
            if (outItem.Contains("#计划成本价#"))
                orderItem += ", A.计划成本价";
            if (outItem.Contains("#物料成本价#"))
                orderItem += ", A.物料成本价";
            if (outItem.Contains("#加工成本价#"))
                orderItem += ", A.加工成本价";
            if (outItem.Contains("#最后发货方式#"))
                orderItem += ", T6.Mode";

            if (orderItem.Trim() == "")
            {
                orderItem.Remove(0, 1);
            }
            if (groupItem.Trim() == "")
            {
                groupItem.Remove(0, 1);
            }
            // Each measure token is replaced in two passes: first the ', #x#' form, then any bare
            // '#x#'. For example, 'A.货号, #销售$数量#' becomes 'A.货号,SUM(A.销售$数量) As 销售$数量'. A bare
            // token at the very start becomes ',SUM(...)', and that leading comma is trimmed
            // further down.
            outItem = outItem.Replace("#吊牌价#", "A.吊牌价");
            outItem = outItem.Replace("#公司计划成本价#", "A.公司计划成本价");
            outItem = outItem.Replace("#计划成本价#", "A.计划成本价");
            outItem = outItem.Replace("#物料成本价#", "A.物料成本价");
            outItem = outItem.Replace("#加工成本价#", "A.加工成本价");
            outItem = outItem.Replace(", #仓库库存$数量#", ", SUM(A.仓库库存$数量) As 仓库库存$数量").Replace("#仓库库存$数量#", ", SUM(A.仓库库存$数量) As 仓库库存$数量");
            outItem = outItem.Replace(", #仓库在途$数量#", ", SUM(A.仓库在途$数量) As 仓库在途$数量").Replace("#仓库在途$数量#", ", SUM(A.仓库在途$数量) As 仓库在途$数量");
            outItem = outItem.Replace(", #销售$数量#", ",SUM(A.销售$数量) As 销售$数量").Replace("#销售$数量#", ",SUM(A.销售$数量) As 销售$数量");
            outItem = outItem.Replace(", #店铺库存$数量#", " , SUM(A.店铺库存$数量) As 店铺库存$数量").Replace("#店铺库存$数量#", " , SUM(A.店铺库存$数量) As 店铺库存$数量");
            outItem = outItem.Replace(", #店铺在途$数量#", ", SUM(A.店铺在途$数量) As 店铺在途$数量").Replace("#店铺在途$数量#", ", SUM(A.店铺在途$数量) As 店铺在途$数量");

            // A single amount token expands into one SUM per category that has that amount, each
            // aliased with its category prefix, so one output item yields several result columns.
            outItem = outItem.Replace(", #吊牌额#", " ,SUM(A.销售$吊牌额) As 销售$吊牌额, SUM(A.店铺库存$吊牌额) As 店铺库存$吊牌额, SUM(A.店铺在途$吊牌额) As 店铺在途$吊牌额, SUM(A.仓库库存$吊牌额) As 仓库库存$吊牌额, SUM(A.仓库在途$吊牌额) As 仓库在途$吊牌额").Replace("#吊牌额#", " ,SUM(A.销售$吊牌额) As 销售$吊牌额, SUM(A.店铺库存$吊牌额) As 店铺库存$吊牌额, SUM(A.店铺在途$吊牌额) As 店铺在途$吊牌额, SUM(A.仓库库存$吊牌额) As 仓库库存$吊牌额, SUM(A.仓库在途$吊牌额) As 仓库在途$吊牌额");
            outItem = outItem.Replace(", #公司计划成本金额#", ", SUM(A.销售$公司计划成本金额) As 销售$公司计划成本金额,SUM(A.店铺库存$公司计划成本金额) As 店铺库存$公司计划成本金额, SUM(A.店铺在途$公司计划成本金额) As 店铺在途$公司计划成本金额, SUM(A.仓库库存$公司计划成本金额) As 仓库库存$公司计划成本金额, SUM(A.仓库在途$公司计划成本金额) As 仓库在途$公司计划成本金额").Replace("#公司计划成本金额#", " , SUM(A.销售$公司计划成本金额) As 销售$公司计划成本金额,SUM(A.店铺库存$公司计划成本金额) As 店铺库存$公司计划成本金额, SUM(A.店铺在途$公司计划成本金额) As 店铺在途$公司计划成本金额, SUM(A.仓库库存$公司计划成本金额) As 仓库库存$公司计划成本金额, SUM(A.仓库在途$公司计划成本金额) As 仓库在途$公司计划成本金额");
            outItem = outItem.Replace(", #计划成本金额#", " ,SUM(A.店铺库存$计划成本金额) As 店铺库存$计划成本金额 , SUM(A.销售$计划成本金额) As 销售$计划成本金额, SUM(A.店铺在途$计划成本金额) As 店铺在途$计划成本金额, SUM(A.仓库在途$计划成本金额) As 仓库在途$计划成本金额, SUM(A.仓库库存$计划成本金额) As 仓库库存$计划成本金额").Replace("#计划成本金额#", " ,SUM(A.店铺库存$计划成本金额) As 店铺库存$计划成本金额 , SUM(A.销售$计划成本金额) As 销售$计划成本金额, SUM(A.店铺在途$计划成本金额) As 店铺在途$计划成本金额, SUM(A.仓库在途$计划成本金额) As 仓库在途$计划成本金额, SUM(A.仓库库存$计划成本金额) As 仓库库存$计划成本金额");
            outItem = outItem.Replace(", #物料成本金额#", " , SUM(A.销售$物料成本金额) As 销售$物料成本金额, SUM(A.店铺库存$物料成本金额) As 店铺库存$物料成本金额, SUM(A.店铺在途$物料成本金额) As 店铺在途$物料成本金额, SUM(A.仓库库存$物料成本金额) As 仓库库存$物料成本金额, SUM(A.仓库在途$物料成本金额) As 仓库在途$物料成本金额").Replace("#物料成本金额#", " , SUM(A.销售$物料成本金额) As 销售$物料成本金额, SUM(A.店铺库存$物料成本金额) As 店铺库存$物料成本金额, SUM(A.店铺在途$物料成本金额) As 店铺在途$物料成本金额, SUM(A.仓库库存$物料成本金额) As 仓库库存$物料成本金额, SUM(A.仓库在途$物料成本金额) As 仓库在途$物料成本金额");
            outItem = outItem.Replace(", #加工成本金额#", ", SUM(A.店铺库存$加工成本金额) As 店铺库存$加工成本金额, SUM(A.仓库在途$加工成本金额) As 仓库在途$加工成本金额, SUM(A.店铺在途$加工成本金额) As 店铺在途$加工成本金额, SUM(A.仓库库存$加工成本金额) As 仓库库存$加工成本金额").Replace("#加工成本金额#", ", SUM(A.店铺库存$加工成本金额) As 店铺库存$加工成本金额, SUM(A.仓库在途$加工成本金额) As 仓库在途$加工成本金额, SUM(A.店铺在途$加工成本金额) As 店铺在途$加工成本金额, SUM(A.仓库库存$加工成本金额) As 仓库库存$加工成本金额");

            // The delivery tokens read the T5, T6 and T9 joins added below. MIN or MAX wraps them
            // because the final query groups rows and these columns are not in GROUP BY.
            outItem = outItem.Replace(", #最早发货日期#", ", MIN(T5.MinDeliveryDate) As 最早发货日期").Replace("#最早发货日期#", "MIN(T5.MinDeliveryDate) As 最早发货日期");
            outItem = outItem.Replace(", #最后发货日期#", ", Max(T5.MaxDeliveryDate) As 最后发货日期").Replace("#最后发货日期#", "MAX(T5.MaxDeliveryDate) As 最后发货日期");
            outItem = outItem.Replace(", #最早收货日期#", ", MIN(T9.MinShopTinDate) As 最早收货日期").Replace("#最早收货日期#", "MIN(T9.MinShopTinDate) As 最早收货日期");
            outItem = outItem.Replace(", #最后发货方式#", ", T6.Mode As 最后发货方式").Replace("#最后发货方式#", "T6.Mode As 最后发货方式");
            outItem = outItem.Replace(", #最后发货数量#", ", MAX(T6.Quantity) As 最后发货数量").Replace("#最后发货数量#", "MAX(T6.Quantity) As 最后发货数量");

            // 在店天数 is the number of days from the earliest receipt to the current server date, so
            // a first receipt 30 days ago gives 30. This token and 仓库占用数 are replaced only in
            // their ', #x#' form.
            outItem = outItem.Replace(", #在店天数#", " ,DATEDIFF ( day,  MIN(T9.MinShopTinDate),getdate()) as 在店天数");
            // 仓库占用数 is warehouse stock minus usable stock, with a missing usable row counted as 0:
            // stock 50 and usable 35 give 15.
            outItem = outItem.Replace(", #仓库占用数#", ",SUM(A.仓库库存$数量)- isnull(tbs.[仓库可用$数量],0) as 仓库占用数");
            // In vertical mode the size token becomes the plain A.尺码 column. In horizontal mode,
            // ', #尺码#' is replaced by size-slot sums for each requested quantity category, plus
            // the usable-stock slots read from tbs.
            if (_IsVertical)
            {
                sb.Length = 0;
                if (bHasSize)
                {
                    outItem = outItem.Replace("#尺码#", "A.尺码");
                }
                outItem += sb.ToString(); // 最后再追加新增加的条件
            }
            else
            {
                sb.Length = 0;

                if (bContainSaleQt)
                {
                    if (bHasSize)
                        sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "A.销售$", "销售$"));
                }
                if (bContainCStockQt)
                {
                    if (bHasSize)
                        sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "A.店铺库存$", "店铺库存$"));
                }
                if (bContainCStockForWayQt)
                {
                    if (bHasSize)
                        sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "A.店铺在途$", "店铺在途$"));
                }
                if (bOutWStockQt)
                {
                    if (bHasSize)
                        sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "A.仓库库存$", "仓库库存$"));
                }
                if (bOutWStockForWayQt)
                {
                    if (bHasSize)
                        sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "A.仓库在途$", "仓库在途$"));
                }
                if (bHasSize)
                    sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "tbs.", "仓库可用$"));

                // When 总库存 is requested, its size slots start as the shop stock slots.
                // ProcessStockField later adds warehouse stock to them.
                if (outItemHelper.OutItem.Contains("总库存"))
                {
                    if (bHasSize && !_IsVertical)
                        sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "A.店铺库存$", "总库存$"));
                }
                outItem = outItem.Replace(", #尺码#", sb.ToString());
            }
            // Expanded tokens that start with a comma can leave doubled or spaced commas. These
            // are collapsed and a leading comma is removed, so the text forms a valid SELECT list.
            outItem = outItem.Replace(",,", ",").Replace(", ,", ",").Trim();
            if (outItem.StartsWith(","))
                outItem = outItem.Substring(1);

            // 3.3.0.7第一次 客户端及服务端的修改,服务端提供了计划价的指定方法
            sb.Length = 0;
            // Before the final select, each staging row's 计划成本价 is set from vPlan.CostPrice for
            // its goods, replacing the value the Get* methods stored.
            sb.AppendLine("UPDATE " + dataTable + " set 计划成本价=t.cPrice from (SELECT  b.Goods_No,b.CostPrice as cPrice  from " + dataTable + " a ");
            sb.AppendLine("INNER JOIN vPlan  b  on a.货号=b.Goods_No) t where ");
            sb.AppendLine(dataTable + ".货号=t.Goods_No");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // MIN(g.Size_Class) adds a __SizeClass__ column to the result. Customer, Goods and
            // vGoodsColor are joined as CT, G and GC, so output items may refer to their columns.
            sb.AppendLine("SELECT " + outItem);
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine("INTO " + result);
            sb.AppendLine("FROM " + dataTable + " A");
            sb.AppendLine("    LEFT JOIN Customer CT ON A.店铺编号 = CT.Customer_ID");
            sb.AppendLine("    LEFT JOIN Goods G ON A.货号 = G.Goods_No");
            sb.AppendLine("    LEFT JOIN vGoodsColor GC ON A.货号 = GC.Goods_No AND A.颜色编号 = GC.ColorID");
            // tbs, tbt and tbp are joined on goods, colour and long (plus size in vertical mode)
            // but not on shop, so each shop row for the same goods sees the same usable and
            // in-transit values.
            if (_IsVertical)
            {
                sb.AppendFormat("  LEFT JOIN [{0}] tbs on tbs.goods_no = A.货号  AND A.颜色编号 = tbs.colorid  and A.内长= tbs.long and a.尺码=tbs.size   \n", tbUsableStock);
                sb.AppendFormat("  LEFT JOIN [{0}] tbt on ( tbt.goods_no = A.货号  AND A.颜色编号 = tbt.colorid and A.内长= tbt.long and a.尺码=tbt.size ) \n", tbShoptout);
                sb.AppendFormat("  LEFT JOIN [{0}] tbp on (tbp.goods_no = A.货号  AND A.颜色编号 = tbp.colorid and A.内长= tbp.long  and a.尺码=tbp.size ) \n", tbShoptin);
            }
            else
            {
                sb.AppendFormat("  LEFT JOIN [{0}] tbs on tbs.goods_no = A.货号  AND A.颜色编号 = tbs.colorid and A.内长= tbs.long   \n", tbUsableStock);
                sb.AppendFormat("  LEFT JOIN [{0}] tbt on ( tbt.goods_no = A.货号  AND A.颜色编号 = tbt.colorid and A.内长= tbt.long) \n", tbShoptout);
                sb.AppendFormat("  LEFT JOIN [{0}] tbp on (tbp.goods_no = A.货号  AND A.颜色编号 = tbp.colorid and A.内长= tbp.long ) \n", tbShoptin);
            }
            // Each optional join is added only when a token that reads it was requested, so the
            // aliases T5, T6 and T9 line up with the replacements above.
            if (bContainMinDeliveryDate)
            {
                sb.AppendLine("    LEFT JOIN " + tbMinAndMaxDeliveryDate + " T5 ON T5.Customer_ID = A.店铺编号 AND T5.Goods_No=A.货号");
            }
            if (bContainMode | bContainQuantity)
            {
                sb.AppendLine("    LEFT JOIN " + tbMaxDelivery + " T6 ON T6.Customer_ID = A.店铺编号 AND T6.Goods_No = A.货号");
            }
            if (bContainAtShopDate | bContainMinShopTinDate)
            {
                sb.AppendLine("    LEFT JOIN " + tbMinShopTinDate + " T9 ON T9.Customer_ID=A.店铺编号 AND T9.Goods_No=A.货号");
            }
            // Because this is an INNER JOIN, a staging row whose size has no vGoodsSize entry for
            // its goods is left out of the result. The join also supplies DisplayIndex for
            // sorting.
            if (_IsVertical && outItemHelper.OutItem.Contains("#尺码#"))
            {
                sb.AppendLine("  INNER JOIN vGoodsSize VGS ON A.货号 = VGS.Goods_No AND A.尺码 = VGS.Size");
            }
            // The barcode table is built from the distinct goods, colour, long and size of the
            // staging table and joined as bar, so output items can reference its columns.
            if (_IsVertical)
            {
                string tbGoodsSize = Generic.GetTmpTableName();
                da.ExecuteNonQuery(string.Format("select a.[货号] Goods_No,a.[颜色编号] ColorId,a.[内长] Long,a.[尺码] Size into [{0}] from [{1}] a Group by a.[货号],a.[颜色编号],a.[内长],a.[尺码]"
                                                     , tbGoodsSize, dataTable));
                string tbBarcode = Generic.GetBarcodeTable(da, tbGoodsSize);
                sb.AppendLine(" LEFT JOIN [" + tbBarcode + "] bar on bar.Goods_No=a.[货号] and a.[颜色编号]=bar.ColorId and a.[内长]=bar.Long and a.[尺码] =bar.Size");
            }
            // DisplayIndex is appended to GROUP BY. In ORDER BY, the text 'ORDER BY' is replaced
            // so DisplayIndex becomes the first key: 'ORDER BY A.货号' turns into 'ORDER BY
            // VGS.DisplayIndex, A.货号'.
            if (_IsVertical && outItemHelper.OutItem.Contains("#尺码#"))
            {
                // 按显示顺序排序
                if (groupItem.Length > 0) groupItem += ",VGS.DisplayIndex";
                if (orderItem.Length > 0)
                {
                    orderItem = orderItem.Replace("ORDER BY", "VGS.DisplayIndex,");
                    orderItem = "ORDER BY  " + orderItem;
                }
            }
            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);
            da.ExecuteNonQuery(sb.ToString());

            // Staging rows carry no warehouse figures, so when warehouse stock or warehouse
            // transit quantity is requested, ProcessStockField writes them into the result table.
            if (bContainWStockQt | bContainWStockForWayQt)
            {
                ProcessStockField(result, tbStock, tbWStockForWay, bContainWStockQt, bContainWStockForWayQt, bContainDpAmount, bContainCompanyCostAmount, bContainCostPlanAmount, bContainMaterialAmount, bContainMachiningAmount);
            }
            // The conditions are chained with AND, so a row is deleted only when every requested
            // quantity column is exactly 0. A single non-zero quantity keeps the row, and so does
            // a NULL quantity, because NULL = 0 is not true. The WHERE 1 = 1 start lets each test
            // begin with AND.
            if (bContainSaleQt | bContainCStockQt | bContainCStockForWayQt | bOutWStockQt | bOutWStockForWayQt)
            {
                string strDelete = "DELETE FROM [" + result + "] WHERE 1 = 1 ";
                if (bContainSaleQt)
                    strDelete += " AND 销售$数量 = 0 ";
                if (bContainCStockQt)
                    strDelete += " AND 店铺库存$数量 = 0 ";
                if (bContainCStockForWayQt)
                    strDelete += " AND 店铺在途$数量 = 0 ";
                if (bOutWStockQt)
                    strDelete += " AND 仓库库存$数量 = 0 ";
                if (bOutWStockForWayQt)
                    strDelete += " AND 仓库在途$数量 = 0 ";
                da.ExecuteNonQuery(strDelete);
            }
            // Generic.BuildPageDataTable reads the finished result table into the returned
            // DataSet.
            DataSet newOut = Generic.BuildPageDataTable(da, result);
            return newOut;
        }

        /// <summary>
        /// Aggregates warehouse stock (tbStock) and warehouse transit (tbStockForWay) at the
        /// report's own grouping level and writes the totals into the result table with UPDATE …
        /// FROM. The grouping comes from OutItem rows marked IsGroup, so the temporary totals (B)
        /// match result rows (A) through the shared captions.
        /// </summary>
        private void ProcessStockField(string resultTable, string tbStock, string tbStockForWay, bool IsContainStockQt, bool IsContainStockForWayQt, bool IsContainDpAmount, bool IsContainCompanyCostAmount, bool IsContainPlanCostAmount, bool IsContainMaterialAmount, bool IsContainMachiningAmount)
        {
            string groupField = string.Empty;
            string groupSQL = string.Empty;
            string joinField = string.Empty;

            DataTable dtOutItem = _DsCondition.Tables["OutItem"];
            // Only grouped items outside 店铺资料 and 货品资料 are used, and shop-based or computed
            // captions are skipped. An item with FieldName F and FieldCaption C adds ', F AS C' to
            // the select list, ', F' to the grouping and ' AND A.C = B.C' to the join.
            foreach (DataRow thisRow in dtOutItem.Rows)
            {
                if (Convert.ToBoolean(thisRow["IsGroup"]))
                {
                    string fieldName = ConvertService.ConvertToString(thisRow["FieldName"]).Trim();
                    string fieldCaption = ConvertService.ConvertToString(thisRow["FieldCaption"]).Trim();
                    string fieldParent = ConvertService.ConvertToString(thisRow["ParentID"]).Trim();
                    if (fieldParent != "店铺资料")
                    {
                        if (fieldParent != "货品资料")
                        {
                            if (fieldCaption != "店铺编号" && fieldCaption != "店铺简称" && fieldCaption != "调拨在途$数量" && fieldCaption != "配发在途$数量" && fieldCaption != "仓库可用$数量" && fieldCaption != "在店天数" && fieldCaption != "仓库占用数")
                            {
                                groupField += string.Format(", {0} AS {1}", fieldName, fieldCaption);
                                groupSQL += string.Format(", {0}",fieldName);

                                joinField += string.Format(" AND A.{0} = B.{0}", fieldCaption);
                            }
                        }
                    }
                }
            }

            // In vertical mode, size is a grouping and join column. In horizontal mode, the size
            // slots are summed under a '$' placeholder prefix, which later Replace calls turn into
            // 仓库库存$ or 仓库在途$; size slots are then not part of the join.
            if (bHasSize)
            {
                if (_IsVertical)
                {
                    groupField += ", A.尺码";
                    joinField += " AND A.尺码 = B.尺码";
                    groupSQL += ", A.尺码";
                }
                else
                    groupField += "," + SizeField.GetSizeSinglSumField(intSizeCount, "", "$");
            }
            // Both strings start with a separator. Substring(1) drops the leading comma, and
            // Substring(4) drops the leading ' AND', leaving ' A.C = B.C …'.
            if (string.IsNullOrEmpty(groupSQL) == false)
            {
                groupSQL = "GROUP BY " + groupSQL.Substring(1);
            }
            if (string.IsNullOrEmpty(joinField) == false)
                joinField = joinField.Substring(4);
            // Warehouse stock totals go into tmpStock. Goods and vGoodsColor are joined so group
            // fields that refer to G or GC resolve. Substring(1) removes the first comma of the
            // field list whether or not any group field was added.
            if (IsContainStockQt)
            {
                StringBuilder sbStock = new StringBuilder();
                sbStock.Append(groupField.Replace("$", "仓库库存$"));
                sbStock.Append(", SUM(Quantity) AS 仓库库存$数量");
                sbStock.Append(", SUM(DpAmount) AS 仓库库存$吊牌额");
                sbStock.Append(", SUM(CompanyCostAmount) AS 仓库库存$公司计划成本金额");
                sbStock.Append(", SUM(PlanCostAmount) AS 仓库库存$计划成本金额");
                sbStock.Append(", SUM(MaterialAmount) AS 仓库库存$物料成本金额");
                sbStock.Append(", SUM(MachiningAmount) AS 仓库库存$加工成本金额");
                string sbField = sbStock.ToString().Substring(1);
                string tmpStock = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine("SELECT " + sbField);
                sb.AppendLine("INTO " + tmpStock);
                sb.AppendLine("FROM " + tbStock + " A");
                sb.AppendLine("     LEFT JOIN Goods G ON A.货号 = G.Goods_No");
                sb.AppendLine("     LEFT JOIN vGoodsColor GC ON A.货号 = GC.Goods_No and A.颜色编号 = GC.ColorID");
                if (_IsVertical)
                {
                    string tbGoodsSize = Generic.GetTmpTableName();
                    da.ExecuteNonQuery(string.Format("select a.[货号] Goods_No,a.[颜色编号] ColorId,a.[内长] Long,a.[尺码] Size into [{0}] from [{1}] a Group by a.[货号],a.[颜色编号],a.[内长],a.[尺码]"
                                                         , tbGoodsSize, dataTable));
                    string tbgoodscolorsize = Generic.GetBarcodeTable(da, tbGoodsSize);
                    sb.AppendLine(" LEFT JOIN [" + tbgoodscolorsize + "] bar on bar.Goods_No=a.[货号] and a.[颜色编号]=bar.ColorId and a.[内长]=bar.Long and a.[尺码] =bar.Size");
                }
                sb.AppendLine(groupSQL);
                da.ExecuteNonQuery(sb.ToString());
                // 因为根据销售统计表来生成统计结果表的，如果一开始没有出库销售出库商品资料是金额相关的前提下，先统计出库库存表
                if (string.IsNullOrEmpty(groupSQL))
                {
                    // With no grouping, tmpStock holds one grand-total row. The OutItem rows are
                    // scanned again for the grouped goods attributes 类别, 性别, 货品性质 and 二级类别,
                    // whatever their parent, so the totals can be split by those attributes.
                    string includeGoods = string.Empty;
                    string groupSQL1 = string.Empty;
                    string joinField1 = string.Empty;
                    DataTable dtOutItem1 = _DsCondition.Tables["OutItem"];
                    foreach (DataRow thisRow in dtOutItem.Rows)
                    {
                        if (Convert.ToBoolean(thisRow["IsGroup"]))
                        {
                            string fieldName = ConvertService.ConvertToString(thisRow["FieldName"]).Trim();
                            string fieldCaption = ConvertService.ConvertToString(thisRow["FieldCaption"]).Trim();
                            if (fieldCaption == "类别" || fieldCaption == "性别" || fieldCaption == "货品性质" || fieldCaption == "二级类别")
                            {
                                includeGoods += string.Format(", {0} AS {1}", fieldName, fieldCaption);
                                groupSQL1 += string.Format(", {0}", fieldName);
                                joinField1 += string.Format(" AND A.{0} = B.{0}", fieldCaption);
                            }
                        }
                    }
                    // When such attributes are grouped on, the totals are regrouped by them into
                    // tmpresult and joined to the result on those captions.
                    if (!string.IsNullOrEmpty(includeGoods))
                    {
                        if (bHasSize)
                        {
                            if (_IsVertical)
                            {
                                includeGoods += ", A.尺码";
                                joinField1 += " AND A.尺码 = B.尺码";
                                groupSQL1 += ", A.尺码";
                            }
                            else
                                includeGoods += "," + SizeField.GetSizeSinglSumField(intSizeCount, "", "$");
                        }
                        if (string.IsNullOrEmpty(groupSQL1) == false)
                        {
                            groupSQL1 = "GROUP BY " + groupSQL1.Substring(1);
                        }
                        StringBuilder sbWarehouse = new StringBuilder();
                        sbWarehouse.Append(includeGoods.Replace("$", "仓库库存$"));
                        sbWarehouse.Append(", SUM(Quantity) AS 仓库库存$数量");
                        sbWarehouse.Append(", SUM(DpAmount) AS 仓库库存$吊牌额");
                        sbWarehouse.Append(", SUM(CompanyCostAmount) AS 仓库库存$公司计划成本金额");
                        sbWarehouse.Append(", SUM(PlanCostAmount) AS 仓库库存$计划成本金额");
                        sbWarehouse.Append(", SUM(MaterialAmount) AS 仓库库存$物料成本金额");
                        sbWarehouse.Append(", SUM(MachiningAmount) AS 仓库库存$加工成本金额");
                        string sbField1 = sbWarehouse.ToString().Substring(1);
                        if (string.IsNullOrEmpty(joinField1) == false)
                            joinField1 = joinField1.Substring(4);
                        string tmpresult = Generic.GetTmpTableName();
                        sb.Length = 0;
                        sb.AppendLine("SELECT " + sbField1);
                        sb.AppendLine("INTO " + tmpresult);
                        sb.AppendLine("FROM " + tbStock + " A");
                        sb.AppendLine("     LEFT JOIN Goods G ON A.货号 = G.Goods_No");
                        sb.AppendLine("     LEFT JOIN vGoodsColor GC ON A.货号 = GC.Goods_No and A.颜色编号 = GC.ColorID");
                        if (_IsVertical)
                        {
                            string tbGoodsSize = Generic.GetTmpTableName();
                            da.ExecuteNonQuery(string.Format("select a.[货号] Goods_No,a.[颜色编号] ColorId,a.[内长] Long,a.[尺码] Size into [{0}] from [{1}] a Group by a.[货号],a.[颜色编号],a.[内长],a.[尺码]"
                                                                 , tbGoodsSize, tbStock));
                            string tbgoodscolorsize1 = Generic.GetBarcodeTable(da, tbGoodsSize);
                            sb.AppendLine(" LEFT JOIN [" + tbgoodscolorsize1 + "] bar on bar.Goods_No=a.[货号] and a.[颜色编号]=bar.ColorId and a.[内长]=bar.Long and a.[尺码] =bar.Size");
                        }
                        sb.AppendLine(groupSQL1);
                        da.ExecuteNonQuery(sb.ToString());
                        // 关联更新 result
                        sb.Length = 0;
                        // Result rows with no matching total get a NULL quantity and NULL amounts
                        // from the LEFT JOIN, while each size slot falls back to 0 through ISNULL.
                        // Amount columns are set only when their output item was requested, since
                        // the result has those columns only then.
                        sb.AppendLine("UPDATE A SET A.仓库库存$数量 = B.仓库库存$数量");
                        if (!_IsVertical)
                        {
                            if (bHasSize)
                            {
                                for (int i = 1; i <= intSizeCount; i++) sb.AppendFormat(", A.仓库库存$S{0} = ISNULL(B.仓库库存$S{0},0)", i.ToString());
                                sb.AppendLine();
                            }
                        }
                        if (IsContainDpAmount)
                            sb.AppendLine(", A.仓库库存$吊牌额 = B.仓库库存$吊牌额");
                        if (IsContainCompanyCostAmount)
                            sb.AppendLine(", A.仓库库存$公司计划成本金额 = B.仓库库存$公司计划成本金额");
                        if (IsContainPlanCostAmount)
                            sb.AppendLine(", A.仓库库存$计划成本金额 = B.仓库库存$计划成本金额");
                        if (IsContainMaterialAmount)
                            sb.AppendLine(", A.仓库库存$物料成本金额 = B.仓库库存$物料成本金额");
                        if (IsContainMachiningAmount)
                            sb.AppendLine(", A.仓库库存$加工成本金额 = B.仓库库存$加工成本金额");
                        sb.AppendLine("FROM " + resultTable + " A");
                        sb.AppendLine("     LEFT JOIN " + tmpresult + " B ON " + joinField1);
                        da.ExecuteNonQuery(sb.ToString());
                    }
                    else
                    {
                        // With no attribute to split by, the FROM lists the result and tmpStock
                        // with no condition. Because tmpStock holds the single grand-total row,
                        // every result row receives the same total: a total of 120 shows 120 on
                        // each row.
                        sb.Length = 0;
                        sb.AppendLine("UPDATE A SET A.仓库库存$数量 = B.仓库库存$数量");
                        if (!_IsVertical)
                        {
                            if (bHasSize)
                            {
                                for (int i = 1; i <= intSizeCount; i++) sb.AppendFormat(", A.仓库库存$S{0} = ISNULL(B.仓库库存$S{0},0)", i.ToString());
                                sb.AppendLine();
                            }
                        }
                        if (IsContainDpAmount)
                            sb.AppendLine(", A.仓库库存$吊牌额 = B.仓库库存$吊牌额");
                        if (IsContainCompanyCostAmount)
                            sb.AppendLine(", A.仓库库存$公司计划成本金额 = B.仓库库存$公司计划成本金额");
                        if (IsContainPlanCostAmount)
                            sb.AppendLine(", A.仓库库存$计划成本金额 = B.仓库库存$计划成本金额");
                        if (IsContainMaterialAmount)
                            sb.AppendLine(", A.仓库库存$物料成本金额 = B.仓库库存$物料成本金额");
                        if (IsContainMachiningAmount)
                            sb.AppendLine(", A.仓库库存$加工成本金额 = B.仓库库存$加工成本金额");
                        sb.AppendLine("FROM " + resultTable + " A, " + tmpStock + " B");
                        da.ExecuteNonQuery(sb.ToString());
                    }
                }
                else
                {
                        // In the grouped case, each result row takes the totals whose group
                        // captions (and size, in vertical mode) match its own.
                        sb.Length = 0;
                        sb.AppendLine("UPDATE A SET A.仓库库存$数量 = B.仓库库存$数量");
                        if (!_IsVertical)
                        {
                            if (bHasSize)
                            {
                                for (int i = 1; i <= intSizeCount; i++) sb.AppendFormat(", A.仓库库存$S{0} = ISNULL(B.仓库库存$S{0},0)", i.ToString());
                                sb.AppendLine();
                            }
                        }
                        if (IsContainDpAmount)
                            sb.AppendLine(", A.仓库库存$吊牌额 = B.仓库库存$吊牌额");
                        if (IsContainCompanyCostAmount)
                            sb.AppendLine(", A.仓库库存$公司计划成本金额 = B.仓库库存$公司计划成本金额");
                        if (IsContainPlanCostAmount)
                            sb.AppendLine(", A.仓库库存$计划成本金额 = B.仓库库存$计划成本金额");
                        if (IsContainMaterialAmount)
                            sb.AppendLine(", A.仓库库存$物料成本金额 = B.仓库库存$物料成本金额");
                        if (IsContainMachiningAmount)
                            sb.AppendLine(", A.仓库库存$加工成本金额 = B.仓库库存$加工成本金额");
                        sb.AppendLine("FROM " + resultTable + " A");
                        sb.AppendLine("     LEFT JOIN " + tmpStock + " B ON " + joinField);
                        da.ExecuteNonQuery(sb.ToString());
                }
                // When 总库存 is requested, the warehouse stock just written is added to it. In
                // horizontal mode, each 总库存$Sn slot also gets the matching warehouse slot added,
                // with both sides guarded by ISNULL.
                if (outItemHelper.OutItem.Contains("总库存"))
                {
                    string str2 = "";
                    if (bHasSize && !_IsVertical)
                    {
                        sb.Length = 0;
                        for (int i = 1; i <= intSizeCount; i++)
                        {
                            sb.AppendFormat(", A.总库存$S{0} = ISNULL(A.总库存$S{0},0) + ISNULL(A.仓库库存$S{0},0)", i.ToString());
                        }
                        str2 = sb.ToString();
                    }
                    sb.Length = 0;
                    sb.AppendLine("UPDATE A SET A.总库存 = A.总库存 + A.仓库库存$数量");
                    if (bHasSize && !_IsVertical) sb.AppendLine(str2);
                    sb.AppendLine("FROM " + resultTable + " A");
                    da.ExecuteNonQuery(sb.ToString());
                }
            }
            // Warehouse transit groups by the main group fields plus any of the four goods
            // attributes. The attribute join parts go in front of joinField, and their GROUP BY
            // columns are appended after groupSQL or form the clause alone. For example, 'GROUP BY
            // A.尺码' and ', F' give 'GROUP BY A.尺码, F'.
            if (IsContainStockForWayQt)
            {
                string includeGoods1 = string.Empty;
                string groupSQL1 = string.Empty;
                StringBuilder sbWarehouse;
                string sbField1;
                string tmpStock;
                string joinField1 = string.Empty;
                foreach (DataRow thisRow in dtOutItem.Rows)
                {
                    if (Convert.ToBoolean(thisRow["IsGroup"]))
                    {
                        string fieldName = ConvertService.ConvertToString(thisRow["FieldName"]).Trim();
                        string fieldCaption = ConvertService.ConvertToString(thisRow["FieldCaption"]).Trim();
                        if (fieldCaption == "类别" || fieldCaption == "性别" || fieldCaption == "货品性质" || fieldCaption == "二级类别")
                        {
                            includeGoods1 += string.Format(", {0} AS {1}", fieldName, fieldCaption);
                            groupSQL1 += string.Format(", {0}", fieldName);
                            joinField1 += string.Format(" AND A.{0} = B.{0}", fieldCaption);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(joinField1))
                {
                    joinField1 = joinField1.Substring(4) + (string.IsNullOrEmpty(joinField) ? "" : " AND " + joinField);
                }
                else
                {
                    joinField1 = joinField;
                }
                if (!string.IsNullOrEmpty(groupSQL))
                {
                    groupSQL1 = groupSQL + groupSQL1;
                }
                else if (!string.IsNullOrEmpty(groupSQL1))
                {
                    groupSQL1 = "GROUP BY " + groupSQL1.Substring(1);
                }
                sbWarehouse = new StringBuilder();
                sbWarehouse.Append(groupField.Replace("$", "仓库在途$"));
                sbWarehouse.Append(", SUM(Quantity) AS 仓库在途$数量");
                sbWarehouse.Append(", SUM(DpAmount) AS 仓库在途$吊牌额");
                sbWarehouse.Append(", SUM(CompanyCostAmount) AS 仓库在途$公司计划成本金额");
                sbWarehouse.Append(", SUM(PlanCostAmount) AS 仓库在途$计划成本金额");
                sbWarehouse.Append(", SUM(MaterialAmount) AS 仓库在途$物料成本金额");
                sbWarehouse.Append(", SUM(MachiningAmount) AS 仓库在途$加工成本金额");
                // includeGoods1 is appended after the SUM list, so the attribute columns come last
                // in tmpStock.
                sbField1 = sbWarehouse.ToString().Substring(1) + includeGoods1;
                tmpStock = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine("SELECT " + sbField1);
                sb.AppendLine("INTO " + tmpStock);
                sb.AppendLine("FROM " + tbStockForWay + " A");
                sb.AppendLine("     LEFT JOIN Goods G ON A.货号 = G.Goods_No");
                sb.AppendLine("     LEFT JOIN vGoodsColor GC ON A.货号 = GC.Goods_No and A.颜色编号 = GC.ColorID");

                if (_IsVertical)
                {
                    string tbGoodsSize = Generic.GetTmpTableName();
                    da.ExecuteNonQuery(string.Format("select a.[货号] Goods_No,a.[颜色编号] ColorId,a.[内长] Long,a.[尺码] Size into [{0}] from [{1}] a Group by a.[货号],a.[颜色编号],a.[内长],a.[尺码]"
                                                         , tbGoodsSize, dataTable));
                    string tbBarcode = Generic.GetBarcodeTable(da, tbGoodsSize);
                    sb.AppendLine(" LEFT JOIN [" + tbBarcode + "] bar on bar.Goods_No=a.[货号] and a.[颜色编号]=bar.ColorId and a.[内长]=bar.Long and a.[尺码] =bar.Size");
                }
                sb.AppendLine(groupSQL1);
                da.ExecuteNonQuery(sb.ToString());
                // With no grouping at all, tmpStock is a single total row applied to every result
                // row; otherwise rows are matched through joinField1.
                if (string.IsNullOrEmpty(groupSQL1))
                {
                    sb.Length = 0;
                    sb.AppendLine("UPDATE A SET A.仓库在途$数量 = B.仓库在途$数量");
                    if (!_IsVertical)
                    {
                        if (bHasSize)
                        {
                            for (int i = 1; i <= intSizeCount; i++) sb.AppendFormat(", A.仓库在途$S{0} = ISNULL(B.仓库在途$S{0},0)", i.ToString());
                            sb.AppendLine();
                        }
                    }
                    if (IsContainDpAmount)
                        sb.AppendLine(", A.仓库在途$吊牌额 = B.仓库在途$吊牌额");
                    if (IsContainCompanyCostAmount)
                        sb.AppendLine(", A.仓库在途$公司计划成本金额 = B.仓库在途$公司计划成本金额");
                    if (IsContainPlanCostAmount)
                        sb.AppendLine(", A.仓库在途$计划成本金额 = B.仓库在途$计划成本金额");
                    if (IsContainMaterialAmount)
                        sb.AppendLine(", A.仓库在途$物料成本金额 = B.仓库在途$物料成本金额");
                    if (IsContainMachiningAmount)
                        sb.AppendLine(", A.仓库在途$加工成本金额 = B.仓库在途$加工成本金额");
                    sb.AppendLine("FROM " + resultTable + " A, " + tmpStock + " B");
                    da.ExecuteNonQuery(sb.ToString());
                }
                else
                {
                    sb.Length = 0;
                    sb.AppendLine("UPDATE A SET A.仓库在途$数量 = B.仓库在途$数量");
                    if (!_IsVertical)
                    {
                        if (bHasSize)
                        {
                            for (int i = 1; i <= intSizeCount; i++) sb.AppendFormat(", A.仓库在途$S{0} = ISNULL(B.仓库在途$S{0},0)", i.ToString());
                            sb.AppendLine();
                        }
                    }
                    if (IsContainDpAmount)
                        sb.AppendLine(", A.仓库在途$吊牌额 = B.仓库在途$吊牌额");
                    if (IsContainCompanyCostAmount)
                        sb.AppendLine(", A.仓库在途$公司计划成本金额 = B.仓库在途$公司计划成本金额");
                    if (IsContainPlanCostAmount)
                        sb.AppendLine(", A.仓库在途$计划成本金额 = B.仓库在途$计划成本金额");
                    if (IsContainMaterialAmount)
                        sb.AppendLine(", A.仓库在途$物料成本金额 = B.仓库在途$物料成本金额");
                    if (IsContainMachiningAmount)
                        sb.AppendLine(", A.仓库在途$加工成本金额 = B.仓库在途$加工成本金额");
                    sb.AppendLine("FROM " + resultTable + " A");
                    sb.AppendLine("     LEFT JOIN " + tmpStock + " B ON " + joinField1);
                    da.ExecuteNonQuery(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Builds a result grouped by goods, and by colour, long and size when those flags are set,
        /// from dataTable in two stages. First, a tmpTable gets Sale$, CStock$ and CStockForWay$
        /// quantities, priced amounts, and delivery and receipt dates. Then a SELECT INTO result
        /// replaces the output tokens with reads of those columns and of the warehouse tables t4
        /// and t8.
        /// </summary>
        private DataSet GetResultByGoods(string tbStock, string tbMinAndMaxDeliveryDate, string tbMaxDelivery, string tempGoods, string tbWStockForWay, string tbMinShopTinDate)
        {
            string result = Generic.GetTmpTableName();
            string outItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;

            string i_sDpAmount = string.Empty;
            string i_sCompanyCostPlanAmount = string.Empty;
            string i_sCostPlanAmount = string.Empty;
            string i_sMaterialAmount = string.Empty;
            string i_sMachiningAmount = string.Empty;
            // Each amount token becomes the list of per-category sums enabled by bHasSales,
            // bHasCStock and bHasCStockForWay. Substring(1) then drops the leading comma, which
            // needs the list to be non-empty.
            if (bHasDpAmount)
            {
                if (bHasSales)
                    i_sDpAmount += ", sum(A.Sale$DpAmount) AS 销售$吊牌额";
                if (bHasCStock)
                    i_sDpAmount += ", sum(A.CStock$DpAmount) AS 店铺库存$吊牌额";
                if (bHasCStockForWay)
                    i_sDpAmount += ", sum(A.CStockForWay$DpAmount) AS 店铺在途$吊牌额";
            }
            if (bHasCompanyCostPlanAmount)
            {
                if (bHasSales)
                    i_sCompanyCostPlanAmount += ", sum(A.Sale$CompanyCostAmount) AS 销售$公司计划成本金额";
                if (bHasCStock)
                    i_sCompanyCostPlanAmount += ", sum(A.CStock$CompanyCostAmount) AS 店铺库存$公司计划成本金额";
                if (bHasCStockForWay)
                    i_sCompanyCostPlanAmount += ", sum(A.CStockForWay$CompanyCostAmount) AS 店铺在途$公司计划成本金额";
            }
            if (bHasCostPlanAmount)
            {
                if (bHasSales)
                    i_sCostPlanAmount += ", sum(A.Sale$PlanCostAmount) AS 销售$计划成本金额";
                if (bHasCStock)
                    i_sCostPlanAmount += ", sum(A.CStock$PlanCostAmount) AS 店铺库存$计划成本金额";
                if (bHasCStockForWay)
                    i_sCostPlanAmount += ", sum(A.CStockForWay$PlanCostAmount) AS 店铺在途$计划成本金额";
            }
            if (bHasMaterialAmount)
            {
                if (bHasSales)
                    i_sMaterialAmount += ", sum(A.Sale$MaterialAmount) AS 销售$物料成本金额";
                if (bHasCStock)
                    i_sMaterialAmount += ", sum(A.CStock$MaterialAmount) AS 店铺库存$物料成本金额";
                if (bHasCStockForWay)
                    i_sMaterialAmount += ", sum(A.CStockForWay$MaterialAmount) AS 店铺在途$物料成本金额";
            }
            if (bHasMachiningAmount)
            {
                if (bHasSales)
                    i_sMachiningAmount += ", sum(A.Sale$MachiningAmount) AS 销售$加工成本金额";
                if (bHasCStock)
                    i_sMachiningAmount += ", sum(A.CStock$MachiningAmount) AS 店铺库存$加工成本金额";
                if (bHasCStockForWay)
                    i_sMachiningAmount += ", sum(A.CStockForWay$MachiningAmount) AS 店铺在途$加工成本金额";
            }
            if (_IsVertical)
            {
                outItem = outItem.Replace("#尺码#", "A.Size As 尺码");
                outItem = outItem.Replace("#吊牌额#", i_sDpAmount.Substring(1));
                outItem = outItem.Replace("#公司计划成本金额#", i_sCompanyCostPlanAmount.Substring(1));
                outItem = outItem.Replace("#计划成本金额#", i_sCostPlanAmount.Substring(1));
                outItem = outItem.Replace("#物料成本金额#", i_sMaterialAmount.Substring(1));
                outItem = outItem.Replace("#加工成本金额#", i_sMachiningAmount.Substring(1));
                outItem = outItem.Replace("#仓库库存$数量#", "Max(t4.Quantity) AS 仓库库存$数量");
                outItem = outItem.Replace("#仓库在途$数量#", "Max(t8.Quantity) AS 仓库在途$数量");
                outItem = outItem.Replace("#最早发货日期#", "MIN(MinDeliveryDate) As 最早发货日期");
                outItem = outItem.Replace("#最早收货日期#", "MIN(MinShopTinDate) AS 最早收货日期");
                outItem = outItem.Replace("#最后发货方式#", "MIN(Mode) As 最后发货方式");
                outItem = outItem.Replace("#最后发货数量#", "MAX(DeliveryQuantity) AS 最后发货数量");
                string tmpTable = Generic.GetTmpTableName();
                // sDataField is the grouping key: goods always, then colour, long and (in vertical
                // mode) size as flagged. The same list, with the A. prefix removed, names the
                // insert columns further down.
                string sDataField = "A.Goods_No";
                if (bHasColor)
                    sDataField += ", A.ColorID";
                if (bHasLong)
                    sDataField += ", A.Long";
                if (bHasSize)
                    sDataField += ", A.Size";
                sb.Length = 0;
                sb.AppendLine("SELECT " + sDataField);
                sb.AppendLine("       , SUM(A.Sale$Quantity) As Sale$Quantity,SUM(A.Sale$Amount) AS Sale$Amount, SUM(A.CStock$Quantity) As CStock$Quantity, ");
                sb.AppendLine("       SUM(A.CStockForway$Quantity) As CStockForway$Quantity, ");
                sb.AppendLine("       SUM(A.Sale$Quantity*G.UnitPrice) As Sale$DpAmount, sum(A.CStock$Quantity*G.UnitPrice) As CStock$DpAmount,");
                sb.AppendLine("       SUM(A.CStockForWay$Quantity*G.UnitPrice) As CStockForWay$DpAmount, ");
                sb.AppendLine("       SUM(A.Sale$Quantity*cpyp.CostPrice) As Sale$CompanyCostAmount, sum(A.CStock$Quantity*cpyp.CostPrice) As CStock$CompanyCostAmount,");
                sb.AppendLine("       SUM(A.CStockForWay$Quantity*cpyp.CostPrice) As CStockForWay$CompanyCostAmount, ");
                sb.AppendLine("       SUM(A.Sale$Quantity*vp.CostPrice) As Sale$PlanCostAmount, sum(A.CStock$Quantity*vp.CostPrice) As CStock$PlanCostAmount,");
                sb.AppendLine("       SUM(A.CStockForWay$Quantity*vp.CostPrice) As CStockForWay$PlanCostAmount, ");
                sb.AppendLine("       SUM(A.Sale$Quantity*vp.MaterialPrice) As Sale$MaterialAmount, sum(A.CStock$Quantity*vp.MaterialPrice) As CStock$MaterialAmount,");
                sb.AppendLine("       SUM(A.CStockForWay$Quantity*vp.MaterialPrice) As CStockForWay$MaterialAmount, ");
                sb.AppendLine("       SUM(A.Sale$Quantity*vp.MachiningPrice) As Sale$MachiningAmount, sum(A.CStock$Quantity*vp.MachiningPrice) As CStock$MachiningAmount,");
                sb.AppendLine("       SUM(A.CStockForWay$Quantity*vp.MachiningPrice) As CStockForWay$MachiningAmount,");
                sb.AppendLine("       MIN(t5.MinDeliveryDate) As MinDeliveryDate");
                if (outItemHelper.OutItem.Contains("最早收货日期"))
                    sb.AppendLine("      , MIN(t9.MinShopTinDate) As MinShopTinDate");
                if (outItemHelper.OutItem.Contains("最后发货"))
                {
                    sb.AppendLine("      , MIN(t6.Mode) As Mode");
                    sb.AppendLine("     ,  MAX(t6.Quantity) As DeliveryQuantity");
                }
                sb.AppendLine("INTO " + tmpTable);
                sb.AppendLine("FROM " + dataTable + " A");
                sb.AppendLine("    LEFT JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                sb.AppendLine("    LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("    LEFT JOIN vPlan vp on vp.Goods_No = A.Goods_No");
                sb.AppendLine("    LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = ct.Company_ID and cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("    LEFT JOIN " + tbMinAndMaxDeliveryDate + " t5 on t5.Customer_ID=A.Customer_ID and t5.Goods_No=A.Goods_No ");
                if (outItemHelper.OutItem.Contains("最后发货"))
                    sb.AppendLine("    LEFT JOIN " + tbMaxDelivery + " t6 on t6.Customer_ID=A.Customer_ID and t6.Goods_No=A.Goods_No");
                if (outItemHelper.OutItem.Contains("最早收货日期"))
                    sb.AppendLine("    LEFT JOIN " + tbMinShopTinDate + " t9 on t9.Customer_ID=A.Customer_ID and t9.Goods_No=A.Goods_No");
                sb.AppendLine("GROUP BY " + sDataField);
                da.ExecuteNonQuery(sb.ToString());
                //前面生成临时销售统计表，这个表的数据是基础，没有销售没有输出分组信息就会出现
                //出库后库商品库存无显示问题，这里将出库中的库存表“货号”字段记录在临时销售统计表中用于补全没有显示出来的数据
                sb.Length = 0;
                // Goods found in tbStock but absent from tmpTable are added with only their key
                // columns. The test compares goods number alone, so a goods already present under
                // another colour is not added again.
                sb.AppendLine("INSERT INTO " + tmpTable + "(" + sDataField.Replace("A.", "") + ")");
                sb.AppendLine("SELECT " + sDataField);
                sb.AppendLine("FROM " + tbStock + " A");
                sb.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM " + tmpTable + " B WHERE A.Goods_NO = B.GOODS_NO) ");
                da.ExecuteNonQuery(sb.ToString());
                sb.Length = 0;
                sb.AppendLine("SELECT " + outItem);
                sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
                sb.AppendLine("INTO " + result);
                sb.AppendLine("FROM " + tmpTable + " A");
                sb.AppendLine("    LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                if (bHasColor)
                    sb.AppendLine("    LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                // The join starts with 'on 1=1' so each condition can be appended as 'and …'. When
                // none of bHasGoods, bHasColor or bHasLong is set, every tbStock row joins every
                // row, and MAX(t4.Quantity) takes the largest quantity overall.
                if (bHasStock)
                {
                    string strLink = "";
                    if (bHasGoods)
                        strLink += " and A.Goods_No=t4.Goods_No";
                    if (bHasColor)
                        strLink += " and A.ColorID=t4.ColorID";
                    if (bHasLong)
                        strLink += " and A.Long=t4.Long";
                    sb.AppendFormat("left join {0} t4 \n", tbStock);
                    sb.AppendLine("on 1=1");
                    sb.AppendLine(strLink);
                }
                if (bHasWStockForWay)
                {
                    string strLink = "";
                    if (bHasGoods)
                        strLink += " and A.Goods_No=t8.Goods_No";
                    if (bHasColor)
                        strLink += " and A.ColorID=t8.ColorID";
                    if (bHasLong)
                        strLink += " and A.Long=t8.Long";
                    sb.AppendFormat("left join {0} t8 \n", tbWStockForWay);
                    sb.AppendLine("on 1=1");
                    sb.AppendLine(strLink);
                }
                sb.AppendFormat("left join {0} t5 on t5.Customer_ID=A.Customer_ID and t5.Goods_No=A.Goods_No \n", tbMinAndMaxDeliveryDate);
                if (outItemHelper.OutItem.Contains("最后发货"))
                    sb.AppendFormat("left join {0} t6 on t6.Customer_ID=A.Customer_ID and t6.Goods_No=A.Goods_No \n", tbMaxDelivery);
                if (outItemHelper.OutItem.Contains("最早收货日期"))
                    sb.AppendFormat("left join {0} t9 on t9.Customer_ID=A.Customer_ID and t9.Goods_No=A.Goods_No \n", tbMinShopTinDate);
                sb.AppendLine(groupItem);
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // In horizontal mode, the size token becomes size-slot sums for each enabled
                // category, relabelled from the Sale$, CStock$ and CStockForWay$ prefixes to 销售$,
                // 店铺库存$ and 店铺在途$. The other tokens are replaced only when present.
                string strSizeField = string.Empty;
                if (bHasSales)
                    strSizeField = strSizeField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "A.Sale$", "销售$");
                if (bHasCStock)
                    strSizeField = strSizeField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "A.CStock$", "店铺库存$");
                if (bHasCStockForWay)
                    strSizeField = strSizeField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "A.CStockForWay$", "店铺在途$");

                if (outItem.Contains("#尺码#"))
                    outItem = outItem.Replace("#尺码#", strSizeField.Substring(1));
                if (outItem.Contains("#吊牌额#"))
                    outItem = outItem.Replace("#吊牌额#", i_sDpAmount.Substring(1));
                if (outItem.Contains("#公司计划成本金额#"))
                    outItem = outItem.Replace("#公司计划成本金额#", i_sCompanyCostPlanAmount.Substring(1));
                if (outItem.Contains("#计划成本金额#"))
                    outItem = outItem.Replace("#计划成本金额#", i_sCostPlanAmount.Substring(1));
                if (outItem.Contains("#物料成本金额#"))
                    outItem = outItem.Replace("#物料成本金额#", i_sMaterialAmount.Substring(1));
                if (outItem.Contains("#加工成本金额#"))
                    outItem = outItem.Replace("#加工成本金额#", i_sMachiningAmount.Substring(1));
                // 仓库统计
                if (outItem.Contains("#仓库库存$数量#"))
                    outItem = outItem.Replace("#仓库库存$数量#", "Max(t4.Quantity) AS 仓库库存$数量");
                if (outItem.Contains("#仓库在途$数量#"))
                    outItem = outItem.Replace("#仓库在途$数量#", "Max(t8.Quantity) AS 仓库在途$数量");

                if (outItem.Contains("#最早发货日期#"))
                    outItem = outItem.Replace("#最早发货日期#", "MIN(MinDeliveryDate) As 最早发货日期");
                if (outItem.Contains("#最早收货日期#"))
                    outItem = outItem.Replace("#最早收货日期#", "MIN(MinShopTinDate) AS 最早收货日期");
                if (outItem.Contains("#最后发货方式#"))
                    outItem = outItem.Replace("#最后发货方式#", "MIN(Mode) As 最后发货方式");
                if (outItem.Contains("#最后发货数量#"))
                    outItem = outItem.Replace("#最后发货数量#", "MAX(DeliveryQuantity) AS 最后发货数量");

                string tmpTable = Generic.GetTmpTableName();
                string sDataField = "A.Goods_No";
                if (bHasColor)
                    sDataField += ", A.ColorID";
                if (bHasLong)
                    sDataField += ", A.Long";
                sb.Length = 0;
                sb.AppendLine("SELECT " + sDataField);
                // tmpTable keeps the size slots of all three categories whichever are shown, so
                // the size token can read any of them afterwards.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "A.Sale$", "Sale$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "A.CStock$", "CStock$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "A.CStockForWay$", "CStockForWay$"));
                sb.AppendLine("     , SUM(A.Sale$Quantity) As Sale$Quantity, SUM(A.Sale$Amount) AS Sale$Amount, SUM(A.CStock$Quantity) As CStock$Quantity, ");
                sb.AppendLine("       SUM(A.CStockForway$Quantity) As CStockForway$Quantity, ");
                sb.AppendLine("       SUM(A.Sale$Quantity*G.UnitPrice) As Sale$DpAmount, sum(A.CStock$Quantity*G.UnitPrice) As CStock$DpAmount,");
                sb.AppendLine("       SUM(A.CStockForWay$Quantity*G.UnitPrice) As CStockForWay$DpAmount, ");
                sb.AppendLine("       SUM(A.Sale$Quantity*cpyp.CostPrice) As Sale$CompanyCostAmount, sum(A.CStock$Quantity*cpyp.CostPrice) As CStock$CompanyCostAmount,");
                sb.AppendLine("       SUM(A.CStockForWay$Quantity*cpyp.CostPrice) As CStockForWay$CompanyCostAmount, ");
                sb.AppendLine("       SUM(A.Sale$Quantity*vp.CostPrice) As Sale$PlanCostAmount, sum(A.CStock$Quantity*vp.CostPrice) As CStock$PlanCostAmount,");
                sb.AppendLine("       SUM(A.CStockForWay$Quantity*vp.CostPrice) As CStockForWay$PlanCostAmount, ");
                sb.AppendLine("       SUM(A.Sale$Quantity*vp.MaterialPrice) As Sale$MaterialAmount, sum(A.CStock$Quantity*vp.MaterialPrice) As CStock$MaterialAmount,");
                sb.AppendLine("       SUM(A.CStockForWay$Quantity*vp.MaterialPrice) As CStockForWay$MaterialAmount, ");
                sb.AppendLine("       SUM(A.Sale$Quantity*vp.MachiningPrice) As Sale$MachiningAmount, sum(A.CStock$Quantity*vp.MachiningPrice) As CStock$MachiningAmount,");
                sb.AppendLine("       SUM(A.CStockForWay$Quantity*vp.MachiningPrice) As CStockForWay$MachiningAmount,");
                sb.AppendLine("       MIN(t5.MinDeliveryDate) As MinDeliveryDate");
                if (outItemHelper.OutItem.Contains("最早收货日期"))
                    sb.AppendLine("      , MIN(t9.MinShopTinDate) As MinShopTinDate");
                if (outItemHelper.OutItem.Contains("最后发货"))
                {
                    sb.AppendLine("     ,  MIN(t6.Mode) As Mode,");
                    sb.AppendLine("     ,  MAX(t6.Quantity) As DeliveryQuantity");
                }
                sb.AppendLine("INTO " + tmpTable);
                sb.AppendLine("FROM " + dataTable + " A");
                sb.AppendLine("    LEFT JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
                sb.AppendLine("    LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("    LEFT JOIN vPlan vp on vp.Goods_No = A.Goods_No");
                sb.AppendLine("    LEFT JOIN CompanyCostPlan cpyp on cpyp.Company_ID = ct.Company_ID and cpyp.Goods_No = A.Goods_No");
                sb.AppendLine("    LEFT JOIN " + tbMinAndMaxDeliveryDate + " t5 on t5.Customer_ID=A.Customer_ID and t5.Goods_No=A.Goods_No ");
                if (outItemHelper.OutItem.Contains("最后发货"))
                    sb.AppendLine("    LEFT JOIN " + tbMaxDelivery + " t6 on t6.Customer_ID=A.Customer_ID and t6.Goods_No=A.Goods_No");
                if (outItemHelper.OutItem.Contains("最早收货日期"))
                    sb.AppendLine("    LEFT JOIN " + tbMinShopTinDate + " t9 on t9.Customer_ID=A.Customer_ID and t9.Goods_No=A.Goods_No");
                sb.AppendLine("GROUP BY " + sDataField);
                da.ExecuteNonQuery(sb.ToString());
                //前面生成临时销售统计表，这个表的数据是基础，没有销售没有输出分组信息就会出现
                //出库后库商品库存无显示问题，这里将出库中的库存表“货号”字段记录在临时销售统计表中用于补全没有显示出来的数据
                sb.Length = 0;
                sb.AppendLine("INSERT INTO " + tmpTable + "(" + sDataField.Replace("A.", "") + ")");
                sb.AppendLine("SELECT " + sDataField);
                sb.AppendLine("FROM " + tbStock + " A");
                sb.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM " + tmpTable + " B WHERE A.Goods_NO = B.GOODS_NO) ");
                da.ExecuteNonQuery(sb.ToString());
                sb.Length = 0;
                sb.AppendLine("SELECT " + outItem);
                sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
                sb.AppendLine("INTO " + result);
                sb.AppendLine("FROM " + tmpTable + " A");
                sb.AppendLine("    LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                if (bHasColor)
                    sb.AppendLine("    LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                if (bHasStock)
                {
                    string strLink = "";
                    if (bHasGoods)
                        strLink += " and A.Goods_No=t4.Goods_No";
                    if (bHasColor)
                        strLink += " and A.ColorID=t4.ColorID";
                    if (bHasLong)
                        strLink += " and A.Long=t4.Long";
                    sb.AppendFormat("left join {0} t4 \n", tbStock);
                    sb.AppendLine("on 1=1");
                    sb.AppendLine(strLink);
                }
                if (bHasWStockForWay)
                {
                    string strLink = "";
                    if (bHasGoods)
                        strLink += " and A.Goods_No=t8.Goods_No";
                    if (bHasColor)
                        strLink += " and A.ColorID=t8.ColorID";
                    if (bHasLong)
                        strLink += " and A.Long=t8.Long";
                    sb.AppendFormat("left join {0} t8 \n", tbWStockForWay);
                    sb.AppendLine("on 1=1");
                    sb.AppendLine(strLink);
                }
                sb.AppendLine(groupItem);
                da.ExecuteNonQuery(sb.ToString());
            }
            DataSet newOut = Generic.BuildPageDataTable(da, result);
            return newOut;
        }
        #endregion

        #region 检查数据的限制
        /// <summary>
        /// Sets the bHas* flags from plain substring tests on the output string and returns true in
        /// every case. Because these are substring tests, 计划成本金额 also matches inside 公司计划成本金额, so
        /// bHasCostPlanAmount is true when only the company cost amount is requested.
        /// </summary>
        private bool CheckData()
        {
            string outItem = outItemHelper.OutItem;

            bHasSize = outItem.Contains("尺码");
            bHasDpAmount = outItem.Contains("吊牌额");
            bHasCStock = outItem.Contains("店铺库存");
            bHasStock = outItem.Contains("仓库库存");
            bHasSales = outItem.Contains("销售");
            bHasRate = outItem.Contains("存销比");
            // && binds tighter than ||, so goods count as shown when the string contains 'g.' but
            // not 'g.UnitPrice', or whenever it contains 货号.
            bHasGoods = outItem.Contains("g.") && (outItem.Contains("g.UnitPrice") == false) || outItem.Contains("货号");
            bHasColor = outItem.Contains("颜色");
            bHasLong = outItem.Contains("内长");
            bHasCompanyCostPlanAmount = outItem.Contains("公司计划成本金额");
            bHasCostPlanAmount = outItem.Contains("计划成本金额");
            bHasMaterialAmount = outItem.Contains("物料成本金额");
            bHasMachiningAmount = outItem.Contains("加工成本金额");
            bHasWStockForWay = outItem.Contains("仓库在途");
            bHasCStockForWay = outItem.Contains("店铺在途");

            return true;
        }

        #endregion
        #endregion
    }
}
