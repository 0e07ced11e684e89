/*
 * Builds an inventory movement report per goods number for one company over a date range, using
 * temporary SQL tables on a single manually held connection. Calculate runs InitData first, which
 * opens the connection and reads the company, dates, goods filter and output columns from
 * DsCondition. It then runs pssOpenData, which creates a scratch table and has each Cal/Get method
 * insert partial rows into it. Each insert fills only its own measure columns for a goods/color
 * pair and leaves the rest null, so the final query groups and sums them. Price columns appear
 * only when the user holds the matching right, and the connection is closed in Calculate's finally
 * block.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using System.Data.SqlClient;
using System.Collections;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 进仓存报表
    /// </summary>
    public class RptGSHPJCC
    {
        /// <summary>
        /// Condition set read by InitData; it must hold an OtherFilter table with a CompanyID row
        /// and an OutItem table, and may hold a GoodsFilter table plus DateBegin/DateEnd rows. Set
        /// it before calling Calculate.
        /// </summary>
        public DataSet DsCondition
        {
            set
            {
                _DsCondition = value;
            }
        }
        /// <summary>
        /// User code passed to the goods-filter builder and to every Generic.IsHasRight check that
        /// decides which price columns appear in the result.
        /// </summary>
        public string UserNo
        {
            set
            {
                _UserNo = value;
            }
        }
        /// <summary>
        /// Runs InitData then pssOpenData on the same DataAccess; the order matters because
        /// pssOpenData relies on the connection, filter table, company and dates that InitData
        /// sets. The finally block closes the connection even when a statement throws, and the null
        /// check covers a failure before da is assigned.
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
                if (da != null) da.Close();
            }
        }
        #region ********<<Common Logic>>****************
        #region ***<< Private Declaration>>*****
        /// <summary>
        /// Shared buffer for GetStockForWay and GetCStockForWay; each statement resets it with
        /// Length = 0 before appending, so text from a previous statement never leaks into the
        /// next.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Condition DataSet kept for InitData; the shown code only reads from it.
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// Replaced in InitData by the helper built from the OutItem table; its OutItem text is
        /// spliced into the final select list and its GroupItem text into the group by clause.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns S1..Sn; every per-size sum below expands over exactly this many
        /// columns.
        /// </summary>
        private int intSizeCount = 0;
        /// <summary>
        /// 用户代号
        /// </summary>
        private string _UserNo;
        /// <summary>
        /// Name of the database table holding permitted goods numbers in its ID column, created by
        /// Generic.GetGoodsFilterByRight; every query restricts goods_no to it.
        /// </summary>
        private string tbGoodsFilter;
        /// <summary>
        /// 数据库链接器
        /// </summary>
        private DataAccess da;
        /// <summary>
        /// 销售单日期范围
        /// </summary>
        private DateTime DateBegin;
        /// <summary>
        /// Both dates stay at DateTime.MinValue when OtherFilter has no matching row, because
        /// InitData assigns them only when a row exists.
        /// </summary>
        private DateTime DateEnd;
        /// <summary>
        /// 公司ID
        /// </summary>
        private string companyID;
        /// <summary>
        /// 用于库存计算器
        /// </summary>
        private StockHelper stockHelper;
        /// <summary>
        /// 商品表名
        /// </summary>
        private string cGoodsTable;
        /// <summary>
        /// 在途库存表名
        /// </summary>
        private string cOweTable;
        /// <summary>
        /// 在途订单表名
        /// </summary>
        private string cPurchaseTable;
        /// <summary>
        /// 临时表名
        /// </summary>
        private string tmpTable;
        /// <summary>
        /// All SQL 
        /// </summary>
        private string strSQL;
        #endregion
        #region ***<< Private Method>>*******
        #region *****<<OpenData Logic>>   ************
        #region ******<< 初始化表格及相关数据>>  *****
        /// <summary>
        /// 初始化表格及查询的数据
        /// </summary>
        private void InitData()
        {
            //使用手工连接，创建临时表和索引
            da = new Dorvitec.DB.DataAccess();
            // Manual connection mode keeps every statement of this report on the same open
            // connection, which Calculate closes at the end.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // Opens only when NewConnection handed back a closed connection.
            if (da.Connection.State == ConnectionState.Closed) { da.Open(); }
            //实例化库存计算器
            stockHelper = new StockHelper(da);
            // Read once so every size expression in the report uses the same column count.
            intSizeCount = Commons.GetSizeCount();

            // Both branches yield a filter table name; with no GoodsFilter table, null is passed
            // together with the user code.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], this._UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, this._UserNo);
            }
            // The ID index serves the many goods_no in (select [id] from filter) subqueries below.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //公司
            DataRow[] drsFilter = _DsCondition.Tables["OtherFilter"].Select("ID = 'CompanyID'");
            // A CompanyID row is required; with none, drsFilter[0] throws
            // IndexOutOfRangeException. Quotes are doubled next because the value is pasted inside
            // quoted SQL literals, so a'b becomes a''b.
            companyID = drsFilter[0]["Data"].ToString();
            companyID = companyID.Replace("'", "''");

            //销售单日期范围
            drsFilter = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            // Dates are optional; Convert.ToDateTime throws on text it cannot parse.
            if (drsFilter.Length != 0)
            {
                DateBegin = Convert.ToDateTime(drsFilter[0]["Data"].ToString());
            }
            drsFilter = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (drsFilter.Length != 0)
            {
                DateEnd = Convert.ToDateTime(drsFilter[0]["Data"].ToString());
            }

            // Supplies the output and grouping expressions that pssOpenData splices into the final
            // query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        #endregion

        /// <summary>
        /// 读取相关的数据表
        /// </summary>
        /// <returns>相关的数据表</returns>
        private DataSet pssOpenData()
        {
            //分组字段
            string cOutItem = outItemHelper.OutItem;
            // Both strings go in as raw SQL: a non-empty OutItem gets a trailing comma to precede
            // the fixed columns. A non-empty GroupItem must already carry the group by keyword,
            // since " group by " is supplied only in the empty case.
            string cGroupItem = outItemHelper.GroupItem;
            //记录表名
            cGoodsTable = Generic.GetTmpTableName();
            cOweTable = Generic.GetTmpTableName();
            cPurchaseTable = Generic.GetTmpTableName();
            //接收计算的中间数据表
            tmpTable = Generic.GetTmpTableName();
            //创建临时表
            string tmpSql = "create table " + tmpTable + " ("
                   + @"goods_no             varchar(50)     null,款数 int             null,款数占比 decimal(30,2)  null,"
                   + @"colorid             varchar(50)     null,"
                   + @"上期结存            int             null,上期在途            int             null,"
                   + @"上期在途吊牌额      decimal(30,2)   null,上期在途计划成本额    decimal(30,2)   null,"
                   + @"采购入库             int             null,入库结算额          decimal(30,2)   null,"
                   + @"采购退货            int             null,采购退货结算额      decimal(30,2)   null,"
                   + @"批发出货            int             null,批发出货结算额      decimal(30,2)   null,"
                   + @"批发退货            int             null,批发退货结算额      decimal(30,2)   null,"
                   + @"自营零售            int             null,生意额              decimal(30,2)   null,"
                   + @"仓库损益            int             null,"
                   + @"店铺采购收货        int             null,店铺采购收货结算额  decimal(30,2)   null,"
                   + @"店铺采购退货        int             null,店铺采购退货结算额  decimal(30,2)   null,"
                   + @"店铺损益            int             null,"
                   + @"包装拆分            int             null,"
                   + @"包装组成            int             null,"
                   + @"结存                int             null,"
                   + @"在途库存            int             null";
            tmpSql = tmpSql + ")";
            // Every measure column is nullable, so each Cal method can insert rows that fill only
            // its own columns; a goods/color pair can appear in many rows, merged later by the
            // sums in the final query. 款数 and 款数占比 are never filled here, because the final select
            // emits them as constants.
            da.ExecuteNonQuery(tmpSql);

            //计算数据
            CalJC();
            CalCGRK();
            CalCGTH();
            CalPFCH();
            CalPFTH();
            CalZYLS();
            CalCKSY();
            CalDPSY();
            CalDPCGSH();
            CalDPCGTH();
            CalPackByDST();
            CalPackByCRC();
            GetStockForWay();
            GetCStockForWay();
            // The aggregate is written into a further named table, so Generic.BuildPageDataTable
            // can read it back as the result DataSet.
            string cDataTmpTable = Generic.GetTmpTableName();
            // 款数 is a constant 1 per output row and 款数占比 a constant 0.00; the fixed columns follow
            // any OutItem columns.
            strSQL = @"select " + (cOutItem.Length >= 1 ? (cOutItem + ",") : "") + @" 1 款数,0.00 款数占比,a.goods_no 货号,g.goods_name 品名,g.unitprice 吊牌价";
            // Plan cost is machining plus material price, with nulls counted as 0. For example, 30
            // and 20 with an opening balance of 4 give 计划成本 50 and 计划成本额 200. The cost is not
            // aggregated, so the same expression appears in the group by.
            if (Generic.IsHasRight(_UserNo, "BrowseCostPrice"))
            {
                strSQL += @",(isnull(p.machiningprice,0)+isnull(p.materialprice,0)) 计划成本";
                strSQL += @",sum((isnull(p.machiningprice,0)+isnull(p.materialprice,0)) * isnull([上期结存],0)) 计划成本额";
            }
            // These quantity columns and the opening tag amount are emitted for every user, unlike
            // the right-gated price columns.
            strSQL += @",sum(上期结存) 上期结存,sum(上期结存*g.unitprice) 上期结存吊牌额 "
                   + @",sum(上期在途) 上期在途,sum(上期在途吊牌额) 上期在途吊牌额,sum(上期在途计划成本额) 上期在途计划成本额 "
                   + @",sum(采购入库) 采购入库";
            // Tag-price columns multiply the summed quantity by g.unitprice, which is allowed
            // outside an aggregate because g.unitprice is in the group by; for example, 10
            // received at 99 gives 990.
            if (Generic.IsHasRight(_UserNo, "BrowseDpPrice"))
            {
                strSQL += @",sum(采购入库)*g.unitprice 入库吊牌额";
            }
            // Settlement amounts were already computed per document line by the Cal methods and
            // are only summed here.
            if (Generic.IsHasRight(_UserNo, "BrowseBalancePrice"))
            {
                strSQL += @",sum(入库结算额) 入库结算额";
            }
            strSQL += @",sum(采购退货) 采购退货 ";
            if (Generic.IsHasRight(_UserNo, "BrowseDpPrice"))
            {
                strSQL += @",sum(采购退货)*g.unitprice 采购退货吊牌额";
            }
            if (Generic.IsHasRight(_UserNo, "BrowseBalancePrice"))
            {
                strSQL += @",sum(采购退货结算额) 采购退货结算额";
            }
            strSQL += @",sum(批发出货) 批发出货";
            if (Generic.IsHasRight(_UserNo, "BrowseDpPrice"))
            {
                strSQL += @",sum(批发出货)*g.unitprice 批发出货吊牌额";
            }
            if (Generic.IsHasRight(_UserNo, "BrowseBalancePrice"))
            {
                strSQL += @",sum(批发出货结算额) 批发出货结算额";
            }
            strSQL += @",sum(批发退货) 批发退货 ";
            if (Generic.IsHasRight(_UserNo, "BrowseDpPrice"))
            {
                strSQL += @",sum(批发退货)*g.unitprice 批发退货吊牌额";
            }
            if (Generic.IsHasRight(_UserNo, "BrowseBalancePrice"))
            {
                strSQL += @",sum(批发退货结算额) 批发退货结算额";
            }
            strSQL += @",sum(自营零售) 自营零售 ";
            if (Generic.IsHasRight(_UserNo, "BrowseDpPrice"))
            {
                strSQL += @",sum(自营零售)*g.unitprice 自营零售吊牌额";
            }
            // 生意额 comes from discounted prices in CalZYLS and is gated by the balance-price right,
            // not the tag-price one.
            if (Generic.IsHasRight(_UserNo, "BrowseBalancePrice"))
            {
                strSQL += @",sum(生意额) 生意额 ";
            }
            strSQL += @",sum(仓库损益) 仓库损益,sum(仓库损益*g.unitprice) 仓库损益吊牌额 "
                   + @",sum(店铺采购收货) 店铺采购收货";
            if (Generic.IsHasRight(_UserNo, "BrowseDpPrice"))
            {
                strSQL += @",sum(店铺采购收货)*g.unitprice 店铺采购收货吊牌额";
            }
            if (Generic.IsHasRight(_UserNo, "BrowseBalancePrice"))
            {
                strSQL += @",sum(店铺采购收货结算额) 店铺采购收货结算额";
            }
            strSQL += @",sum(店铺采购退货) 店铺采购退货 ";
            if (Generic.IsHasRight(_UserNo, "BrowseDpPrice"))
            {
                strSQL += @",sum(店铺采购退货)*g.unitprice 店铺采购退货吊牌额";
            }
            if (Generic.IsHasRight(_UserNo, "BrowseBalancePrice"))
            {
                strSQL += @",sum(店铺采购退货结算额) 店铺采购退货结算额";
            }
            // Loss quantities and their tag amounts are not gated. In-transit stock is wrapped in
            // ISNULL inside the sum, so a group whose rows all lack in-transit data shows 0, while
            // the other sums return null in that case.
            strSQL += @",sum(店铺损益) 店铺损益,sum(店铺损益*g.unitprice) 店铺损益吊牌额 "
                   + @",sum(包装拆分) 包装拆分,sum(包装组成) 包装组成 ,SUM(结存) 结存,sum(ISNULL([在途库存],0)) 在途库存 ";
            strSQL += " into " + cDataTmpTable;
            // Left joins keep tmpTable rows whose goods number has no Goods match; for those, name
            // and tag price are null, and so are their tag amounts. The gs and gc aliases put
            // supplier and goods-color fields in reach of the spliced OutItem and GroupItem text.
            // Each distinct combination of group items, goods number, name, tag price and plan
            // cost becomes one output row.
            strSQL = strSQL + " from " + tmpTable + " a left join goods g on a.goods_no=g.goods_no LEFT JOIN Supply gs ON g.supply_no=gs.supply_no left join vgoodscolor gc on a.goods_no=gc.goods_no and a.colorid=gc.colorid left join [plan] p on a.goods_no=p.goods_no " + (cGroupItem.Length >= 1 ? (cGroupItem + ",") : " group by ") + " a.goods_no,g.goods_name,g.unitprice,(isnull(p.machiningprice,0)+isnull(p.materialprice,0))";

            //运行查询
            da.ExecuteNonQuery(strSQL);

            //临时表面数据表最后读取
            DataSet ds = Generic.BuildPageDataTable(da, cDataTmpTable);

            return ds;
        }

        #region *****<<各项数据计算>>*****
        /// <summary>
        /// 计算期初库存
        /// </summary>
        private void CalJC()
        {
            // Computes the opening (上期结存) and closing (结存) balances, first for the company's
            // warehouses and then for company customers whose mathod is 自营 or 专柜. For each side it
            // builds an ID table and asks StockHelper for a size-level snapshot at DateBegin and
            // again at DateEnd. It then collapses the size columns into one quantity per
            // goods/color.
            string strSql = string.Empty;
            // The names use the ## prefix and a dashless Guid, so each call gets distinct snapshot
            // table names. They are passed by ref, so the helper can hand back the name it used.
            string tmp = "##K_" + Guid.NewGuid().ToString().Replace("-", "");
            string tmp1 = "##K_" + Guid.NewGuid().ToString().Replace("-", "");
            string DelShopTmp = Generic.GetTmpTableName();
            Hashtable ht = new Hashtable(53);
            strSql = "select [warehouse_no] as [id] into " + DelShopTmp
                   + " from warehouse where company_id ='" + this.companyID.Trim() + "'";
            da.ExecuteNonQuery(strSql);
            //计算库存

            //统计期初
            stockHelper.ReCalcStockByWarehouse(tbGoodsFilter, "ID", DelShopTmp, "ID", this.DateBegin, ref tmp);
            //所有数量

            StockHelper s = new StockHelper(da);
            // With intSizeCount 3, the expression becomes
            // sum(0+isnull(S1,0)+isnull(S2,0)+isnull(S3,0)). The leading 0 keeps the text valid
            // when intSizeCount is 0, which gives sum(0).
            strSql = "insert " + tmpTable + " (goods_no,colorid,上期结存) select goods_no,colorid,sum(0";
            for (int i = 1; i <= intSizeCount; i++)
                strSql = strSql + "+isnull(S" + i.ToString() + ",0)";
            // Snapshot rows are restricted to the goods filter again before being summed per
            // goods/color.
            strSql = strSql + ") from " + tmp + " a where a.goods_no in (select [id] from " + tbGoodsFilter + ") group by a.goods_no,a.colorid ";
            da.ExecuteNonQuery(strSql);
            //统计本期
            stockHelper.ReCalcStockByWarehouse(tbGoodsFilter, "ID", DelShopTmp, "ID", this.DateEnd, ref tmp1);     //所有数量
            // The same size summing, applied to the DateEnd snapshot and written to 结存.
            strSql = "insert " + tmpTable + " (goods_no,colorid,结存) select goods_no,colorid,sum(0";
            for (int i = 1; i <= intSizeCount; i++)
                strSql = strSql + "+isnull(S" + i.ToString() + ",0)";
            strSql = strSql + ") from " + tmp1 + " a where a.goods_no in (select [id] from " + tbGoodsFilter + ") group by a.goods_no,a.colorid ";
            da.ExecuteNonQuery(strSql);

            #region //计算客户仓
            string tmp2 = "##K_" + Guid.NewGuid().ToString().Replace("-", "");
            string tmp3 = "##K_" + Guid.NewGuid().ToString().Replace("-", "");

            string DelCustomerTmp = Generic.GetTmpTableName();
            Hashtable htc = new Hashtable(53);
            strSql = "select [customer_id] as [id] into " + DelCustomerTmp
                   + " from customer where mathod in ( '自营','专柜') and company_id='" + companyID +"' ";
            da.ExecuteNonQuery(strSql);
            //计算库存

            //统计期初
            stockHelper.ReCalcStockByCustomer(tbGoodsFilter, "ID", DelCustomerTmp, "ID", this.DateBegin, ref tmp2);
            //所有数量
            strSql = "insert " + tmpTable + " (goods_no,colorid,上期结存) select goods_no,colorid,sum(0";
            for (int i = 1; i <= intSizeCount; i++)
                strSql = strSql + "+isnull(S" + i.ToString() + ",0)";
            strSql = strSql + ") from " + tmp2 + " a where a.goods_no in (select [id] from " + tbGoodsFilter
                    + ") group by a.goods_no,a.colorid ";
            // Customer balances go into the same columns as the warehouse ones, so the final sums
            // add both.
            da.ExecuteNonQuery(strSql);
            //统计本期
            stockHelper.ReCalcStockByCustomer(tbGoodsFilter, "ID", DelCustomerTmp, "ID", this.DateEnd, ref tmp3);     //所有数量
            strSql = "insert " + tmpTable + " (goods_no,colorid,结存) select goods_no,colorid,sum(0";
            for (int i = 1; i <= intSizeCount; i++)
                strSql = strSql + "+isnull(S" + i.ToString() + ",0)";
            strSql = strSql + ") from " + tmp3 + " a where a.goods_no in (select [id] from " + tbGoodsFilter
                    + ") group by a.goods_no,a.colorid ";
            da.ExecuteNonQuery(strSql);
            #endregion 
        }

        /// <summary>
        /// 计算期初库存(仓库)
        /// </summary>
        private void CalByWare()
        {
            // Computes warehouse balances the same way as the first half of CalJC. It puts company
            // warehouses into an ID table, takes StockHelper snapshots at DateBegin and DateEnd,
            // and sums the size columns into 上期结存 and 结存.
            string strSql = string.Empty;
            string tmp = "##K_" + Guid.NewGuid().ToString().Replace("-", "");
            string tmp1 = "##K_" + Guid.NewGuid().ToString().Replace("-", "");
            string DelShopTmp = Generic.GetTmpTableName();
            Hashtable ht = new Hashtable(53);
            strSql = "select [warehouse_no] as [id] into " + DelShopTmp
                   + " from warehouse where company_id ='" + companyID + "'";
            da.ExecuteNonQuery(strSql);
            //计算库存

            //统计期初
            stockHelper.ReCalcStockByWarehouse(tbGoodsFilter, "ID", DelShopTmp, "ID", this.DateBegin, ref tmp);
            //所有数量
            strSql = "insert " + tmpTable + " (goods_no,colorid,上期结存) select goods_no,colorid,sum(0";
            for (int i = 1; i <= intSizeCount; i++)
                strSql = strSql + "+isnull(S" + i.ToString() + ",0)";
            strSql = strSql + ") from " + tmp + " a where a.goods_no in (select [id] from " + tbGoodsFilter
                    + ") group by a.goods_no,a.colorid ";
            da.ExecuteNonQuery(strSql);
            //统计本期
            stockHelper.ReCalcStockByWarehouse(tbGoodsFilter, "ID", DelShopTmp, "ID", this.DateEnd, ref tmp1);     //所有数量
            strSql = "insert " + tmpTable + " (goods_no,colorid,结存) select goods_no,colorid,sum(0";
            for (int i = 1; i <= intSizeCount; i++)
                strSql = strSql + "+isnull(S" + i.ToString() + ",0)";
            strSql = strSql + ") from " + tmp1 + " a where a.goods_no in (select [id] from " + tbGoodsFilter
                    + ") group by a.goods_no,a.colorid ";
            da.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// 计算采购入库
        /// </summary>
        private void CalCGRK()
        {
            // Posted purchase receipts (pureceipt type 1) for the company's warehouses, summed per
            // goods/color. The amount multiplies each line's size total by the goods line's
            // unitprice, so 5 pieces at 40 add 200 to 入库结算额. A document dated DateBegin is
            // excluded and one dated DateEnd is included. The filter on ware.Company_Id also drops
            // receipts with no matching Warehouse row, despite the left join.
            string strSql = "insert " + tmpTable + " (goods_no,colorid,采购入库,入库结算额) select b.goods_no,c.colorid,"
                           + SizeField.GetSizeSumField(intSizeCount, "c.")
                           + ",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + "*b.unitprice)"
                           + " from [pureceipt] a left join pureceiptgoods b on a.pureceiptid=b.pureceiptid "
                           + " left join pureceiptdetail c on b.pureceiptgoodsid=c.pureceiptgoodsid " +
                           " left join Warehouse Ware on a.Warehouse_No=Ware.Warehouse_No " +
                            " where a.type=1 and a.posted=1 "
                           + " and a.receipt_date>'" + this.DateBegin.ToShortDateString() + "'"
                           + " and a.receipt_date<='" + this.DateEnd.ToShortDateString() + "'"
                           + " and b.goods_no in (select [id] from " + tbGoodsFilter + ") " +
                           "  and ware.Company_Id='" + this.companyID + "' " +
                           " group by b.goods_no,c.colorid";
            da.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// 计算采购退货
        /// </summary>
        private void CalCGTH()
        {
            // Purchase returns from pureturn; unlike receipts there is no type filter, so every
            // posted return of the company's warehouses counts.
            string strSql = "insert " + tmpTable + " (goods_no,colorid,采购退货,采购退货结算额) select b.goods_no,c.colorid,"
                           + SizeField.GetSizeSumField(intSizeCount, "c.")
                           + ",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + "*b.unitprice)"
                           + " from [pureturn] a left join pureturngoods b on a.pureturnid=b.pureturnid"
                           + " left join pureturndetail c on b.pureturngoodsid=c.pureturngoodsid " +
                           " left join Warehouse Ware on a.Warehouse_No=Ware.Warehouse_No " +
                            " where a.posted=1"
                           + " and a.receipt_date>'" + this.DateBegin.ToShortDateString() + "'"
                           + " and a.receipt_date<='" + this.DateEnd.ToShortDateString() + "'"
                           + " and b.goods_no in (select [id] from " + tbGoodsFilter + ") " +
                           "  and ware.Company_Id='" + this.companyID + "' " +
                           " group by b.goods_no,c.colorid";
            da.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// 计算批发出货
        /// </summary>
        private void CalPFCH()
        {
            // Wholesale deliveries (delivery type 1), valued at the goods line UnitPrice and
            // matched to the company through the delivering warehouse.
            string strSql = "insert " + tmpTable + " (goods_no,colorid,批发出货,批发出货结算额) select b.goods_no,c.colorid,"
                           + SizeField.GetSizeSumField(intSizeCount, "c.")
                           + ",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + "*b.UnitPrice)"
                           + " from delivery as a left join deliverygoods as b on a.deliveryid=b.deliveryid"
                           + " left join deliverydetail c on b.deliverygoodsid=c.deliverygoodsid "
                    + " left join Warehouse Ware on a.Warehouse_No=Ware.Warehouse_No " +
                            " where a.posted=1 and a.type=1 "
                           + " and a.delivery_date>'" + this.DateBegin.ToShortDateString() + "'"
                           + " and a.delivery_date<='" + this.DateEnd.ToShortDateString() + "'"
                           + " and b.goods_no in (select [id] from " + tbGoodsFilter + ") " +
                           "  and ware.Company_Id='" + this.companyID + "' " +
                           " group by b.goods_no,c.colorid";
            da.ExecuteNonQuery(strSql);

        }

        /// <summary>
        /// 计算批发退货
        /// </summary>
        private void CalPFTH()
        {
            // Wholesale returns come from pureceipt rows with type 3 and returntype 批发. Unlike the
            // other amounts, they are valued at b.balanceprice.
            string strSql = "insert " + tmpTable + " (goods_no,colorid,批发退货,批发退货结算额) select b.goods_no,c.colorid,"
                           + SizeField.GetSizeSumField(intSizeCount, "c.")
                           + ",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + "*b.balanceprice)"
                           + " from pureceipt as a left join pureceiptgoods as b on a.pureceiptid=b.pureceiptid"
                           + " left join pureceiptdetail c on b.pureceiptgoodsid=c.pureceiptgoodsid " +
                           " left join Warehouse Ware on a.Warehouse_No=Ware.Warehouse_No " +
                            " where a.posted=1 and a.type=3 and a.returntype='批发'"
                           + " and a.receipt_date>'" + this.DateBegin.ToShortDateString() + "'"
                           + " and a.receipt_date<='" + this.DateEnd.ToShortDateString() + "'"
                           + " and b.goods_no in (select [id] from " + tbGoodsFilter + ") " +
                           "  and ware.Company_Id='" + this.companyID + "' " +
                           " group by b.goods_no,c.colorid";
            da.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// 计算零售出货
        /// </summary>
        private void CalZYLS()
        {
            // Retail checkout documents in [check] are matched to the company through the customer
            // rather than a warehouse. 生意额 uses the line's discountPrice, so 2 pieces at 80 add
            // 160.
            string strSql = "insert " + tmpTable + " (goods_no,colorid,自营零售,生意额) select b.goods_no,c.colorid,"
                           + SizeField.GetSizeSumField(intSizeCount, "c.")
                           + ",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + "*b.discountPrice)"
                           + " from [check] a left join checkgoods b on a.checkid=b.checkid"
                           + " left join checkdetail c on b.checkgoodsid=c.checkgoodsid " +
                           " left join Customer Ct on a.Customer_ID=Ct.Customer_ID " +
                            " where a.posted=1 "
                           + " and a.checkdate>'" + this.DateBegin.ToShortDateString() + "'"
                           + " and a.checkdate<='" + this.DateEnd.ToShortDateString() + "'"
                           + " and b.goods_no in (select [id] from " + tbGoodsFilter + ") " +
                           "  and Ct.Company_Id='" + this.companyID + "' " +
                           " group by b.goods_no,c.colorid";
            da.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// 计算仓库损益
        /// </summary>
        private void CalCKSY()
        {
            // Warehouse adjustments are balance documents with type 1, matched through the
            // warehouse. Only the quantity is stored; the final query values it at the tag price.
            string strSql = "insert " + tmpTable + " (goods_no,colorid,仓库损益) select b.goods_no,c.colorid,"
                           + SizeField.GetSizeSumField(intSizeCount, "c.")
                           + " from [balance] a left join balancegoods b on a.balanceid=b.balanceid"
                           + " left join balancedetail c on b.balancegoodsid=c.balancegoodsid " +
                            " left join Warehouse Ware on a.Warehouse_No=Ware.Warehouse_No " +
                            " where a.posted=1 and a.type=1 "
                           + " and a.balance_date>'" + this.DateBegin.ToShortDateString() + "'"
                           + " and a.balance_date<='" + this.DateEnd.ToShortDateString() + "'"
                           + " and b.goods_no in (select [id] from " + tbGoodsFilter + ") " +
                           " and ware.Company_Id='" + this.companyID + "' " +
                           " group by b.goods_no,c.colorid";
            da.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// 计算店铺采购收货
        /// </summary>
        private void CalDPCGSH()
        {
            // Shop receipts come from ShopTin type 3, matched to the company through the receiving
            // shop in TinShop.
            string strSql = "insert " + tmpTable + " (goods_no,colorid,店铺采购收货,店铺采购收货结算额) select b.goods_no,c.colorid,"
                           + SizeField.GetSizeSumField(intSizeCount, "c.")
                           + ",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + "*b.unitprice)"
                           + " from [ShopTin] a left join ShopTingoods b on a.ShopTinid=b.ShopTinid"
                           + " left join ShopTindetail c on b.ShopTingoodsid=c.ShopTingoodsid " +
                           " left join Customer Ct on a.TinShop=Ct.Customer_ID" +
                            " where a.posted=1 and a.type=3 "
                           + " and a.Tin_date>'" + this.DateBegin.ToShortDateString() + "'"
                           + " and a.Tin_date<='" + this.DateEnd.ToShortDateString() + "'"
                           + " and b.goods_no in (select [id] from " + tbGoodsFilter + ") " +
                           "  and Ct.Company_Id='" + this.companyID + "' " +
                           " group by b.goods_no,c.colorid";
            da.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// 计算店铺采购退货
        /// </summary>
        private void CalDPCGTH()
        {
            // Shop returns come from Dealereturn type 2 for company customers, valued at the goods
            // line unitprice.
            string strSql = "insert " + tmpTable + " (goods_no,colorid,店铺采购退货,店铺采购退货结算额) select b.goods_no,c.colorid,"
                           + SizeField.GetSizeSumField(intSizeCount, "c.")
                           + ",sum(" + SizeField.GetSizeAddField(intSizeCount, "c.") + "*b.unitprice)"
                           + " from [Dealereturn] a left join Dealereturngoods b on a.Dealereturnid=b.Dealereturnid"
                           + " left join Dealereturndetail c on b.Dealereturngoodsid=c.Dealereturngoodsid " +
                           " left join Customer Ct on a.Customer_ID=Ct.Customer_ID" +
                            " where a.posted=1 and a.type=2 "
                           + " and a.Return_date>'" + this.DateBegin.ToShortDateString() + "'"
                           + " and a.Return_date<='" + this.DateEnd.ToShortDateString() + "'"
                           + " and b.goods_no in (select [id] from " + tbGoodsFilter + ") " +
                           "  and Ct.Company_Id='" + this.companyID + "' " +
                           " group by b.goods_no,c.colorid";
            da.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// 计算店铺损益
        /// </summary>
        private void CalDPSY()
        {
            // Shop adjustments share the balance tables with CalCKSY but use type 2 and match the
            // company through the customer instead of the warehouse.
            string strSql = "insert " + tmpTable + " (goods_no,colorid,店铺损益) select b.goods_no,c.colorid,"
                           + SizeField.GetSizeSumField(intSizeCount, "c.")
                           + " from [balance] a left join balancegoods b on a.balanceid=b.balanceid"
                           + " left join balancedetail c on b.balancegoodsid=c.balancegoodsid " +
                           " left join Customer Ct on a.Customer_ID=Ct.Customer_ID" +
                            " where a.posted=1 and a.type=2 "
                           + " and a.balance_date>'" + this.DateBegin.ToShortDateString() + "'"
                           + " and a.balance_date<='" + this.DateEnd.ToShortDateString() + "'"
                           + " and b.goods_no in (select [id] from " + tbGoodsFilter + ") " +
                           "  and Ct.Company_Id='" + this.companyID + "' " +
                           " group by b.goods_no,c.colorid";
            da.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// 计算包装拆分
        /// </summary>
        private void CalPackByDST()
        {
            // Quantities from the Packdst lines of posted Pack documents in the date window go
            // into 包装拆分; CalPackByCRC reads the Packsrc lines of the same documents.
            string strSql = " insert " + tmpTable + " (goods_no,colorid,包装拆分) " +
                    " select b.goods_no,c.colorid," + SizeField.GetSizeSumField(intSizeCount, "c.") +
                    " from Pack as a left join Packdstgoods as b on a.Packid=b.Packid " +
                    " left join Packdstdetail c on b.Packgoodsid=c.Packgoodsid " +
                    " left join Warehouse Ware on a.Warehouse_No=Ware.Warehouse_No " +
                    " where posted=1 and pack_date<='" + this.DateEnd.ToShortDateString() + "'" +
                    " and pack_date> '" + DateBegin.ToShortDateString() + "' " +
                    " and b.goods_no in (select [id] from " + tbGoodsFilter + ") " +
                    " and ware.Company_Id='" + this.companyID + "' " +
                    " group by b.goods_no,c.colorid";
            da.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// 计算包装组成
        /// </summary>
        private void CalPackByCRC()
        {
            // Mirrors CalPackByDST but reads the Packsrc lines into 包装组成.
            string strSql = " insert " + tmpTable + " (goods_no,colorid,包装组成) " +
                    " select b.goods_no,c.colorid," + SizeField.GetSizeSumField(intSizeCount, "c.") +
                    " from Pack as a left join Packsrcgoods as b on a.Packid=b.Packid " +
                    " left join Packsrcdetail c on b.Packgoodsid=c.Packgoodsid " +
                    " left join Warehouse Ware on a.Warehouse_No=Ware.Warehouse_No " +
                    " where posted=1 and pack_date<='" + this.DateEnd.ToShortDateString() + "'" +
                    " and pack_date> '" + DateBegin.ToShortDateString() + "' " +
                    " and b.goods_no in (select [id] from " + tbGoodsFilter + ") " +
                    " and ware.Company_Id='" + this.companyID + "' " +
                    " group by b.goods_no,c.colorid";
            da.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// 取在途库存
        /// </summary>
        private void GetStockForWay()
        {
            // In-transit stock for company warehouses: the DateEnd snapshot fills 在途库存, and the
            // DateBegin snapshot fills 上期在途 with its tag and plan-cost amounts. Unlike in CalJC,
            // the ID table keeps the Warehouse_No column name, which is passed to the helper as
            // the key column.
            string tmp = Generic.GetTmpTableName();
            string tmp1 = Generic.GetTmpTableName();
            string strWareTable = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT Warehouse_No INTO " + strWareTable + " FROM Warehouse WHERE Company_Id='" + companyID + "'");
            da.ExecuteNonQuery(sb.ToString());

            stockHelper.ReCalcStockByWarehouseForWay(tbGoodsFilter, "ID", strWareTable, "Warehouse_No", this.DateEnd, ref tmp);
            sb.Length = 0;
            sb.AppendLine("insert into " + tmpTable);
            sb.AppendLine("(goods_no,colorid,在途库存)");
            sb.AppendLine("select a.Goods_No,a.ColorID");
            // The prefix is placed before each size column, so this sums the sizes of each
            // snapshot row.
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));
            
            // AppendFormat adds no line break, so the explicit \n keeps the from clause apart from
            // the group by line.
            sb.AppendFormat("from {0} a \n", tmp);
            sb.AppendLine("group by a.Goods_No,a.ColorID");
            da.ExecuteNonQuery(sb.ToString());

            stockHelper.ReCalcStockByWarehouseForWay(tbGoodsFilter, "ID", strWareTable, "Warehouse_No", this.DateBegin, ref tmp1);
            sb.Length = 0;
            sb.AppendLine("insert into " + tmpTable);
            sb.AppendLine("(goods_no,colorid,上期在途,上期在途吊牌额,上期在途计划成本额)");
            sb.AppendLine("select a.Goods_No,a.ColorID");
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));
            // The prefix g.UnitPrice*a. weights each size quantity by the tag price. The next line
            // weights it by plan cost, machining plus material with nulls as 0. For example, 3
            // pieces at tag 100 and cost 45 add 300 and 135.
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "g.UnitPrice*a."));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "(ISNULL(p.MachiningPrice,0)+ISNULL(p.MaterialPrice,0))*a."));
            sb.AppendFormat("from {0} a \n", tmp1);
            // The inner join drops snapshot rows whose goods number is not in Goods. The left join
            // to Plan keeps goods without a plan row, at a cost of 0.
            sb.AppendLine("  inner join Goods g on a.Goods_No=g.Goods_No");
            sb.AppendLine("  left join [Plan] p ON a.Goods_No=p.Goods_No");
            sb.AppendLine("group by a.Goods_No,a.ColorID");
            da.ExecuteNonQuery(sb.ToString());
        }

        private void GetCStockForWay()
        {
            // Runs the same in-transit calculation for customers. It covers every customer of the
            // company, without the mathod filter that CalJC applies.
            string tmp = Generic.GetTmpTableName();
            string strCustTable = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT Customer_Id INTO " + strCustTable + " FROM Customer Where Company_Id = '" + companyID + "'");
            da.ExecuteNonQuery(sb.ToString());

            // This DateEnd snapshot also feeds 在途库存, so the final sum adds warehouse and customer
            // in-transit quantities.
            stockHelper.ReCalcStockByCustomerForWay(tbGoodsFilter, "ID", strCustTable, "Customer_Id", DateEnd, ref tmp);
            sb.Length = 0;
            sb.AppendLine("insert into " + tmpTable);
            sb.AppendLine("(goods_no,colorid,在途库存)");
            sb.AppendLine("select a.Goods_No,a.ColorID");
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));
            
            sb.AppendFormat("from {0} a \n", tmp);
            sb.AppendLine("group by a.Goods_No,a.ColorID");
            da.ExecuteNonQuery(sb.ToString());


            string tmp1 = Generic.GetTmpTableName();
            // The DateBegin customer snapshot is priced at tag and plan cost exactly as in
            // GetStockForWay, adding to the same 上期在途 columns.
            stockHelper.ReCalcStockByCustomerForWay(tbGoodsFilter, "ID", strCustTable, "Customer_Id", DateBegin, ref tmp1);
            sb.Length = 0;
            sb.AppendLine("insert into " + tmpTable);
            sb.AppendLine("(goods_no,colorid,上期在途,上期在途吊牌额,上期在途计划成本额)");
            sb.AppendLine("select a.Goods_No,a.ColorID");
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "g.UnitPrice*a."));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "(ISNULL(p.MachiningPrice,0)+ISNULL(p.MaterialPrice,0))*a."));
            sb.AppendFormat("from {0} a \n", tmp1);
            sb.AppendLine("  inner join Goods g on a.Goods_No=g.Goods_No");
            sb.AppendLine("  left join [Plan] p ON a.Goods_No=p.Goods_No");
            sb.AppendLine("group by a.Goods_No,a.ColorID");
            da.ExecuteNonQuery(sb.ToString());
        }

        #endregion
        #endregion
        #endregion
        #endregion
    }
}
