/*
 * Runs each report of group one through a ReportRun built from out items (field, caption and a
 * flag), filter tables and plain condition values, then calls Calculate for the report or Run for
 * a named drill-down method with positional string arguments. Each test checks the captions of the
 * returned columns and looks for expected substrings in the T-SQL text that Received returns.
 * Items passed with the flag true show up in the expected GROUP BY or ORDER BY text. Many tests
 * run twice: once with sizes as rows (vertical) and once with sizes spread over columns S1, S2 and
 * so on (horizontal). The helpers share one set of bill conditions and the parameter text those
 * conditions should produce.
 */
using System;
using System.Data;
using Xunit;

namespace ReportBusiness.Tests
{
    /// <summary>
    /// 第 1 组报表:每个报表与下钻经 ReportHost 的路径运行,
    /// 检查返回的列(输出项标题)与条件值到达替代品收到的 T-SQL
    /// </summary>
    public class Group1Tests
    {
        #region 辅助

        /// <summary>
        /// 单据类报表的通用条件:单据、审核、录入日期,单号,审核,审核人
        /// </summary>
        private static ReportRun Bill(ReportRun run, string billId)
        {
            // Each Other call returns the same run, so the chain adds bill, posted and input date
            // ranges plus bill number, posted flag and poster to the caller's run and hands it
            // back for more chaining.
            return run.Other("DateBegin", "2024-03-01").Other("DateEnd", "2024-03-31")
                .Other("PostedDateBegin", "2024-03-02").Other("PostedDateEnd", "2024-04-02")
                .Other("InputDateBegin", "2024-02-01").Other("InputDateEnd", "2024-02-28")
                .Other("BillID", billId).Other("Posted", "1").Other("PostUser", "Ann");
        }

        /// <summary>
        /// Bill() 的条件值都到达了 T-SQL 的参数
        /// </summary>
        private static void HasBill(string sql, string billId)
        {
            // The expected literals only match if dates print as month/day/year with a time and if
            // text conditions are wrapped in % for LIKE. For example, BillID "AR12" must reach the
            // SQL as "= %AR12%". The Posted value is not checked here.
            ReportRun.Has(sql, "= 03/01/2024 00:00:00", "= 03/31/2024 00:00:00", "= 03/02/2024 00:00:00", "= 04/02/2024 00:00:00",
                "= 02/01/2024 00:00:00", "= 02/28/2024 00:00:00", "= %" + billId + "%", "= %Ann%");
        }

        /// <summary>
        /// 结果表前几列
        /// </summary>
        private static string[] Head(DataTable dt, int count)
        {
            // Fails the test if fewer than count columns came back, so a report that drops a
            // leading column fails here rather than with an index error.
            string[] columns = ReportRun.Columns(dt);
            Assert.True(columns.Length >= count);
            string[] head = new string[count];
            Array.Copy(columns, head, count);
            return head;
        }

        private static string ShortDate(int month, int day)
        {
            // Formats with the current culture's short date pattern, so expectations built from it
            // follow the machine's culture, unlike the fixed literals elsewhere.
            return new DateTime(2024, month, day).ToShortDateString();
        }

        #endregion

        #region RptCJCC12_EX 店铺进销存

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptCJCC12_EX_ReturnsEachColumnHeadPerShopAndGoods(bool isVertical)
        {
            ReportRun run = new ReportRun()
                .OutItem("t1.Customer_ID", "店铺编号", true).OutItem("t1.Goods_No", "货号", true)
                .Filter("CustomerFilter", "C001", "C002").Filter("GoodsFilter", "G1001", "G1002")
                .Other("DateBegin", "2024-03-01").Other("DateEnd", "2024-03-31").Other("Beginning", "1")
                .Other("AmountNotTax", "true").Other("ChkQua0", "true").Other("IsVertical", isVertical ? "true" : "false");
            // These placeholder out items stand for the size block and the measure groups; in the
            // assertions below they expand into captions such as "店铺期末库存$实际成本金额", where $ joins a
            // column group to its measure.
            run.Placeholders("#尺码#", "#数量#", "#实际成本金额#", "#在途数量#");

            DataSet ds = run.Calculate("RptCJCC12_EX");

            string[] columns = ReportRun.Columns(ds.Tables["ReportData"]);
            Assert.Equal(new[] { "店铺编号", "货号" }, Head(ds.Tables["ReportData"], 2));
            // In vertical mode the third column is the single 尺码 column. In horizontal mode the
            // sizes spread out, so the first measure group starts with its S1 column.
            Assert.Equal(isVertical ? "尺码" : "店铺期初库存$S1", columns[2]);
            Assert.Contains("线上订单退货$数量", columns);
            Assert.Contains("店铺期末库存$实际成本金额", columns);
            Assert.Contains("店铺在途$数量", columns);
            Assert.NotNull(ds.Tables["SizeClass"]);
            string sql = ReportRun.Received();
            // Beginning "1" with a begin date of 2024-03-01 leads to an opening stock snapshot at
            // SaveDate 2024-02-29, the day before the range in a leap year. The closing snapshot
            // is taken at the end date, 3/31.
            ReportRun.Has(sql, "= C001", "= G1002", isVertical ? "sum(Quantity*NotTaxPrice)" : "*b.NotTaxPrice)", "DELETE FROM ",
                "a.Tin_Date between '" + ShortDate(3, 1) + "' and '" + ShortDate(3, 31) + "'",
                "SaveDate='" + ShortDate(2, 29) + "'", "SaveDate='" + ShortDate(3, 31) + "'");
        }

        [Theory]
        [InlineData("ShopTin1", "店铺收货单号", "a.Type=1")]
        [InlineData("ShopTin2", "店铺调入单号", "a.Type=2")]
        [InlineData("ShopTin3", "店铺采购收货单号", "a.Type=3")]
        [InlineData("ShopTout", "店铺调出单号", "from ShopTout")]
        [InlineData("vn_Check", "核销单号", "ISNULL(b.SaleTypeID,0)=0")]
        [InlineData("vn_Check1", "核销单号(预售直发)", "ISNULL(b.SaleTypeID,0)=1")]
        [InlineData("vn_Check2", "核销单号(预售自提)", "ISNULL(b.SaleTypeID,0)=2")]
        [InlineData("vn_Check3", "核销单号", "b.Status<>'退货'")]
        [InlineData("vn_Check4", "核销单号", "b.Status='退货'")]
        [InlineData("Dealereturn1", "退货单号", "a.Type=1")]
        [InlineData("Dealereturn2", "采购退货单号", "a.Type=2")]
        [InlineData("Balance2", "店铺损益单号", "a.Type=2")]
        public void RptCJCC12_EX_GetSecondDetail_ListsTheBillsOfTheClickedColumn(string detailType, string billCaption, string where)
        {
            // The positional arguments are shop, goods, color "01", long "30", the clicked
            // column's detail type, the date range and a trailing "0". Each detail type selects
            // the bill source that the where case below expects.
            DataTable dt = (DataTable)new ReportRun().Run("RptCJCC12_EX", "GetSecondDetail",
                "C001", "G1001", "01", "30", detailType, "2024-03-01", "2024-03-31", "0");

            Assert.Equal(new[] { "Size_Class", billCaption }, Head(dt, 2));
            Assert.Equal("合计", ReportRun.Columns(dt)[dt.Columns.Count - 1]);
            // The expected lower bound is March 2, one day after the begin date passed in, while
            // the upper bound stays at March 31.
            ReportRun.Has(ReportRun.Received(), where, ">='" + ShortDate(3, 2) + "'", "<='" + ShortDate(3, 31) + "'",
                "= 'C001'", "b.Goods_No = 'G1001'", "c.ColorID = '01'", "c.Long = '30'");
        }

        #endregion

        [Fact]
        public void RptCustomerAccountPeriod_AgesTheReceivablesBackFromTheEndDate()
        {
            ReportRun run = new ReportRun().OutItem("Customer.Customer_Name", "店铺名称", true)
                .Filter("CustomerFilter", "C001", "C002").Other("EndDate", "2024-06-30");

            DataSet ds = run.Calculate("RptCustomerAccountPeriod");

            // The column list is fixed: shop number and short name come back even though only the
            // name was asked for, followed by the 30/60/90/120-day buckets, the rest, the total
            // and the cumulative receipts.
            Assert.Equal(new[] { "店铺编号", "店铺简称", "店铺名称", "30天内", "60天内", "90天内", "120天内", "其他", "合计", "累计回款" },
                ReportRun.Columns(ds.Tables["ReportData"]));
            // Buckets are counted back from EndDate 2024-06-30: 30 days back gives @BeginDate
            // 05/31, the next bucket ends the day before at 05/30, and 120 days back gives 03/02
            // (05/31, 05/01, 04/01, 03/02).
            ReportRun.Has(ReportRun.Received(), "= C002", "@EndDate = 06/30/2024 00:00:00", "@BeginDate = 05/31/2024 00:00:00",
                "@EndDate = 05/30/2024 00:00:00", "@BeginDate = 03/02/2024 00:00:00", "ORDER BY  Customer.Customer_Name");
        }

        [Fact]
        public void RptSPromoType_FiltersChecksByBillAndPostedDates()
        {
            ReportRun run = new ReportRun().OutItem("CS.Customer_ID", "店铺编号", true).OutItem("G.Goods_No", "货号", true)
                .Filter("CustomerFilter", "C001", "C002").Filter("GoodsFilter", "G1001", "G1002")
                .Other("BillBeginDate", "2024-03-01").Other("BillEndDate", "2024-03-31")
                .Other("PostedBeginDate", "2024-03-02").Other("PostedEndDate", "2024-04-05").Other("Posted", "1");

            DataSet ds = run.Calculate("RptSPromoType");

            Assert.Equal(new[] { "店铺编号", "货号", "其他$数量", "其他$数量占比", "其他$生意额", "其他$生意额占比", "其他$平均折扣", "合计$数量", "合计$生意额", "合计$平均折扣" },
                ReportRun.Columns(ds.Tables["ReportData"]));
            // Both date ranges go into the SQL as the literal yyyy-MM-dd strings given. Posted "1"
            // is appended as an AND clause, and the next line checks that it never opens its own
            // WHERE.
            ReportRun.Has(ReportRun.Received(), "= C001", "= G1002", "A.CHECKDATE BETWEEN '2024-03-01' AND '2024-03-31'",
                "A.POSTEDDATE BETWEEN '2024-03-02' AND '2024-04-05'", " AND A.POSTED=1 ", "FROM dbo.[Checkl] A");
            Assert.DoesNotContain("WHERE A.POSTED=1", ReportRun.Received());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptBoxes_ListsBoxContentsWithEveryFilter(bool isVertical)
        {
            ReportRun run = new ReportRun().OutItem("a.BoxNo", "箱号", true).OutItem("b.Goods_No", "货号", true)
                .Filter("GoodsFilter", "G1001", "G1002").Filter("CustomerFilter", "C001", "C002").Filter("SupplyFilter", "S01", "S02")
                .Filter("WarehouseFilter", "W01", "W02").Filter("BoxStatus", "1", "2")
                .Other("BoxNo", "BX").Other("BoxStatus", "1").Other("Manual_ID", "M9").Other("ShelfID", "SH1")
                .Other("ShelfManual_ID", "SM2").Other("ShelfNo", "SN3").Other("InputDateBegin", "2024-03-01")
                .Other("InputDateEnd", "2024-03-31").Other("Operator", "Tom").Other("IsVertical", isVertical ? "true" : "false");
            // The extra out item "#尺码合计#" gets the caption 合计, which shows up right after 尺码 only
            // in the vertical layout.
            run.Placeholders("#尺码#").OutItem("#尺码合计#", "合计", false);

            DataSet ds = run.Calculate("RptBoxes");

            Assert.Equal(isVertical ? new[] { "箱号", "货号", "尺码", "合计" } : new[] { "箱号", "货号", "S1" }, Head(ds.Tables["ReportData"], isVertical ? 4 : 3));
            // InputDateEnd 2024-03-31 is expected as 04/01, one day past the date given, while the
            // begin date stays as given. Vertical mode goes through a size-to-rows procedure, and
            // horizontal mode joins the box detail rows directly.
            ReportRun.Has(ReportRun.Received(), "= S02", "= W01", "= %BX%", "@BoxStatus = 1", "= %M9%", "= %SH1%", "= %SM2%", "= %SN3%",
                "@InputDateBegin = 03/01/2024 00:00:00", "@InputDateEnd = 04/01/2024 00:00:00", "= %Tom%", "WHERE ID=a.BoxStatus",
                isVertical ? "EXEC [p_GetColDataFromSize]" : "INNER JOIN BoxDetail b");
        }

        [Fact]
        public void RptUseCard_FiltersTheCardsByTheVipFilter()
        {
            ReportRun run = new ReportRun().OutItem("Vip", "会员卡号", true).OutItem("UseQty", "次数", false)
                .Filter("CustomerVipFilter", "V001", "V002")
                .Other("DateBegin", "2024-03-01").Other("DateEnd", "2024-03-31").Other("ModeType", "2");

            DataSet ds = run.Calculate("RptUseCard");

            Assert.Equal(new[] { "会员卡号", "次数" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // The VIP filter rows are expected to be selected into a temporary set aliased Vip and
            // matched with WHERE ID = A.Vip, and ModeType "2" becomes a plain Mode comparison.
            ReportRun.Has(ReportRun.Received(), "= V002", "AS Vip INTO", "WHERE ID = A.Vip",
                "A.Input_Date BETWEEN '2024-03-01' AND '2024-03-31'", "AND A.Mode = 2");
        }

        [Fact]
        public void RptConsumptionPre_SplitsVipSalesFromAllSalesOfTheShops()
        {
            ReportRun run = new ReportRun().OutItem("t1.Customer_ID", "店铺编号", true)
                .OutItem("SUM(t1.Amount)", "总销售额", false).OutItem("SUM(t1.VIPAmount)", "会员销售额", false)
                .Filter("CustomerFilter", "C001", "C002").Filter("CustomerVipFilter", "V001", "V002")
                .Other("DateBegin", "2024-03-01").Other("DateEnd", "2024-03-31").Other("Customer_ID", "C001");

            DataSet ds = run.Calculate("RptConsumptionPre");

            Assert.Equal(new[] { "店铺编号", "总销售额", "会员销售额" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // The single Customer_ID condition is quoted into its own WHERE, separate from the
            // shop filter, and VIP sales are matched on the card number.
            ReportRun.Has(ReportRun.Received(), "= C002", "= V001", "WHERE Customer_ID = 'C001'", "vip1.[ID] = a.VIP_Card",
                "a.checkdate >= '2024-03-01'  and a.checkdate <= '2024-03-31'", "from [CheckL] a");
        }

        #region RptXsphbbb 商品核销表

        [Fact]
        public void RptXsphbbb_SumsOwnAndFranchiseChecks()
        {
            ReportRun run = new ReportRun().OutItem("a.Goods_No", "货号", true).OutItem("vgc.Color", "颜色", true)
                .Filter("CustomerFilter", "C001", "C002").Filter("GoodsFilter", "G1001", "G1002")
                .Other("DateBegin", "2024-03-01").Other("DateEnd", "2024-03-31");

            DataSet ds = run.Calculate("RptXsphbbb");

            Assert.Equal(new[] { "货号", "颜色", "自营$数量", "自营$生意额", "加盟$数量", "加盟$生意额", "合计$数量", "合计$生意额" },
                ReportRun.Columns(ds.Tables["ReportData"]));
            // The own-shop (自营) and franchise (加盟) measure groups are expected to come from two
            // different check tables, and the totals group follows both.
            ReportRun.Has(ReportRun.Received(), "= C002", "= G1001", "from [check] a", "from [checkL] a",
                "a.CheckDate >= '" + ShortDate(3, 1) + "'", "a.CheckDate <= '" + ShortDate(3, 31) + "'");
        }

        [Theory]
        [InlineData("Check")]
        [InlineData("CheckL")]
        public void RptXsphbbb_GetSecondDetail_ListsTheChecksOfTheShops(string checkType)
        {
            // The shop argument is a comma-separated list, and each shop is expected as its own
            // VALUES row. The check type names both the header table and its Detail table.
            DataTable dt = (DataTable)new ReportRun().Run("RptXsphbbb", "GetSecondDetail",
                "C001,C002", "G1001", "01", "30", checkType, "2024-03-01", "2024-03-31");

            Assert.Equal(new[] { "核销单号", "店铺编号", "店铺简称", "核销日期", "操作员编号", "操作员姓名", "数量", "生意额" }, ReportRun.Columns(dt));
            ReportRun.Has(ReportRun.Received(), "VALUES( 'C001' )", "VALUES( 'C002' )", "from [" + checkType + "] a", checkType + "Detail C",
                "a.CheckDate >= '2024-03-01' AND a.CheckDate <= '2024-03-31'", "b.Goods_No = 'G1001'", "c.ColorID = '01'", "c.Long = '30'");
        }

        #endregion

        [Fact]
        public void RptStockLabelByWarehouse_ListsTodaysStockPerSize()
        {
            ReportRun run = new ReportRun().OutItem("t1.Warehouse_No", "仓库编号", true)
                .Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1001", "G1002").Other("IsShowNoQtyRecord", "0");

            DataSet ds = run.Calculate("RptStockLabelByWarehouse");

            // The shape is fixed whatever the out items: one row per size with quantity, tag price
            // and amount, plus a trailing __SizeClass__ column.
            Assert.Equal(new[] { "仓库编号", "仓库名称", "货号", "货品名称", "颜色编号", "颜色说明", "内长", "尺码", "数量", "吊牌价", "吊牌额", "图片", "__SizeClass__" },
                ReportRun.Columns(ds.Tables["ReportData"]));
            // Stock is recalculated through the named procedure first. Size columns are turned
            // into rows, as CAST('S10' ...) shows, and IsShowNoQtyRecord "0" keeps only rows whose
            // total is not zero.
            ReportRun.Has(ReportRun.Received(), "= W02", "= G1001", "@ProcedureName = p_ReCalcStockByWareHouse", "CAST('S10' AS VARCHAR(5)) as Size",
                "having  isnull(sum(t1.Total),0)<>0");
        }

        [Fact]
        public void RptGoodsLabelStatus_FiltersLabelsByDatesAndAccountingBill()
        {
            ReportRun run = new ReportRun().Filter("GoodsFilter", "G1001", "G1002")
                .Other("InputDateBegin", "2024-03-01").Other("InputDateEnd", "2024-03-31")
                .Other("AccBillNo", "AB12").Other("AccBillType", "Delivery");

            DataSet ds = run.Calculate("RptGoodsLabelStatus");

            // This report's first table is read by index rather than by the ReportData name.
            Assert.Equal(new[] { "标签", "状态", "生成日期", "货号" }, Head(ds.Tables[0], 4));
            // Unlike RptBoxes, the end date here keeps its own day (03/31). Bill number and type
            // become % patterns compared with LIKE.
            ReportRun.Has(ReportRun.Received(), "= G1002", "@InputDateBegin = 03/01/2024 00:00:00", "@InputDateEnd = 03/31/2024 00:00:00",
                "@AccBillNo = %AB12%", "@AccBillType = %Delivery%", "AND GB.AccBillType LIKE @AccBillType");
        }

        [Fact]
        public void RptZYZDRJ_TakesTheShopsFromTheCustomerFilter()
        {
            ReportRun run = new ReportRun().OutItem("z.ddate", "日期", true).Filter("CustomerFilter", "C001", "C002")
                .Other("DateBegin", "2024-03-01").Other("DateEnd", "2024-03-31");

            DataSet ds = run.Calculate("RptZYZDRJ");

            Assert.Equal(new[] { "日期", "店铺编号", "店铺简称", "销售数", "零售额", "生意额" }, Head(ds.Tables[0], 6));
            ReportRun.Has(ReportRun.Received(), "= C002", "BalanceDate>='2024-03-01' and BalanceDate<='2024-03-31 '", "a.tinshop in (select [id] from ",
                "r.ddate=convert(char(10),a.tin_date,120) and r.customer_id=a.tinshop", "r.ddate=convert(char(10),a.pdstock_date,120) and r.customer_id=a.customer_id");

            // Conditions is a DataSet of filter tables. Removing CustomerFilter makes the same
            // report fall back to the shops listed in RightCust, which the second check expects.
            run.Conditions.Tables.Remove("CustomerFilter");
            run.Calculate("RptZYZDRJ");
            ReportRun.Has(ReportRun.Received(), "SELECT Customer_ID AS ID", "FROM RightCust");
        }

        [Fact]
        public void Rpt_AgentReceiptFollowByBill_ComparesOrdersWithDeliveriesAndReceipts()
        {
            ReportRun run = Bill(new ReportRun(), "OR12").OutItem("a.OrderID", "订单号", true).OutItem("a.Goods_No", "货号", true)
                .Filter("GoodsFilter", "G1001", "G1002").Other("IsAgent", "1").Other("Customer_ID", "C001")
                .Other("Flag", "1").Other("Mode", "A").Other("PriceType", "1,'2'");
            run.Placeholders("#数量#", "#结算额#");

            DataSet ds = run.Calculate("Rpt_AgentReceiptFollowByBill");

            Assert.Equal(new[] { "订单号", "货号", "订货$数量", "出货$数量", "收货$数量", "订收差异$数量", "出收差异$数量", "订货$结算额" },
                Head(ds.Tables["ReportData"], 8));
            Assert.NotNull(ds.Tables["SizeClass"]);
            string sql = ReportRun.Received();
            HasBill(sql, "OR12");
            // PriceType "1,'2'" is split at the comma into one parameter per value with the quotes
            // stripped (@PriceType0 = 1, @PriceType1 = 2), and those parameters fill the IN list.
            ReportRun.Has(sql, "= G1002", "@IsAgent = 1", "@Customer_ID = C001", "@Flag = 1", "@Mode = A", "@PriceType0 = 1", "@PriceType1 = 2",
                "ISNULL(a.Type, '') IN (@PriceType0, @PriceType1)", "FROM ShopTin a", "WHERE OrderID = a.OrderID) \n     AND EXISTS (SELECT 1 FROM [");
        }

        #region RptOrdersTrack 订单跟踪

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptOrdersTrack_FiltersOrdersByOrderAndDeliveryDates(bool isVertical)
        {
            ReportRun run = new ReportRun().OutItem("t1.OrderID", "订货单", true).OutItem("t1.Goods_No", "货号", true)
                .Filter("GoodsFilter", "G1001", "G1002").Filter("CustomerFilter", "C001", "C002")
                .Other("DateBegin", "2024-03-01").Other("DateEnd", "2024-03-31")
                .Other("OrderDateBegin", "2024-01-05").Other("OrderDateEnd", "2024-01-25")
                .Other("DeliveryDateBegin", "2024-02-10").Other("DeliveryDateEnd", "2024-02-20")
                .Other("SortingType", "'期货','补货'").Other("IsVerticalSize", isVertical ? "true" : "false");
            run.Placeholders("#尺码#").OutItem("SUM(t2.Quantity)", "配货$数量", false).OutItem("SUM(t3.Quantity)", "出货$数量", false);

            DataSet ds = run.Calculate("RptOrdersTrack");

            Assert.Equal(isVertical ? new[] { "订货单", "货号", "尺码", "配货$数量", "出货$数量" } : new[] { "订货单", "货号", "订货$S1" },
                Head(ds.Tables["ReportData"], isVertical ? 5 : 3));
            // Order and delivery dates are expected as compact yyyyMMdd strings. SortingType is
            // placed into the IN list as given. Vertical mode joins the steps size by size, while
            // horizontal mode builds per-size difference columns such as [订/出差$S10].
            ReportRun.Has(ReportRun.Received(), "= C002", "= G1001", "and a.Order_date >='20240105'", "and a.Order_date<='20240125'",
                "and b.deliver_date>='20240210'", "and b.deliver_date<='20240220'", "and a.[Type] in ('期货','补货')",
                "left join ShopApplyOutdetail c", isVertical ? "and t1.[Size]=t3.[Size]" : "as [订/出差$S10]");
        }

        [Theory]
        [InlineData("订货", "订货单", "FROM Orders A")]
        [InlineData("配货", "配货单", "FROM Sorting A")]
        [InlineData("装箱", "装箱单", "WHERE OrderID = 'OR001'")]
        [InlineData("出货", "出货单", "FROM Delivery A")]
        public void RptOrdersTrack_GetSecondDetail_ListsTheBillsOfTheStep(string type, string billCaption, string from)
        {
            // The step name in the first argument picks the bill table, and the other arguments
            // are a date, order, shop, goods and color. For the packing step (装箱) only the WHERE
            // on the order number is checked.
            DataTable dt = (DataTable)new ReportRun().Run("RptOrdersTrack", "GetSecondDetail", type, "2024-01-10", "OR001", "C001", "G1001", "01");

            Assert.Equal(billCaption, dt.Columns[0].ColumnName);
            Assert.Equal("数量", dt.Columns[dt.Columns.Count - 1].ColumnName);
            ReportRun.Has(ReportRun.Received(), from, "'OR001'", "A.Customer_id = 'C001'", "B.Goods_No = 'G1001'");
        }

        #endregion

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptArrival_ListsArrivalsWithEveryBillFilter(bool isVertical)
        {
            ReportRun run = Bill(new ReportRun(), "AR12").OutItem("a.ArrivalID", "到货单号", true).OutItem("a.Goods_No", "货号", true)
                .Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1001", "G1002").Filter("SupplyFilter", "S01", "S02")
                .Other("Flag", "0");
            // IsVertical is added only for the vertical case, so the horizontal case relies on the
            // key being absent rather than on "false".
            if (isVertical) run.Other("IsVertical", "true");
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false);

            DataSet ds = run.Calculate("RptArrival");

            Assert.Equal(isVertical ? new[] { "到货单号", "货号", "尺码", "数量" } : new[] { "到货单号", "货号", "S1" }, Head(ds.Tables[0], isVertical ? 4 : 3));
            Assert.Equal("SizeClass", ds.Tables[1].TableName);
            string sql = ReportRun.Received();
            HasBill(sql, "AR12");
            // Vertical mode is expected to drop sizes whose sum is zero, and horizontal mode reads
            // each size column with ISNULL.
            ReportRun.Has(sql, "= W02", "= S01", "AND a.Esti_Date >= @DateBegin", "@Flag = 0", isVertical ? "HAVING SUM(S10) <> 0" : "ISNULL(c.S10, 0)");
        }

        [Fact]
        public void RptCostAdjust_FiltersAdjustmentsByCostAccountDatesAndPosted()
        {
            ReportRun run = new ReportRun().OutItem("a.CostAdjustID", "调整单号", true).OutItem("SUM(b.Amount)", "调整金额", false)
                .Filter("CostAccountFilter", "CA1", "CA2").Other("DateBegin", "2024-03-01").Other("DateEnd", "2024-03-31").Other("Posted", "1");

            DataSet ds = run.Calculate("RptCostAdjust");

            Assert.Equal(new[] { "调整单号", "调整金额" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // Posted goes into a lower-case @posted parameter. The one grouped out item becomes
            // the whole GROUP BY.
            ReportRun.Has(ReportRun.Received(), "= CA2", "@DateBegin = 03/01/2024 00:00:00", "@DateEnd = 03/31/2024 00:00:00", "@posted = 1",
                "where ID=a.CostAccountNo", "GROUP BY  a.CostAdjustID");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Rpt_Warehouse_Delivery1_JoinsTheActualCostForItsCostItems(bool isVertical)
        {
            ReportRun run = new ReportRun().OutItem("A.DeliveryID", "出货单号", true).OutItem("A.Goods_No", "货号", true)
                .Filter("WarehouseFilter", "W01", "W02").Filter("CustomerFilter", "C001", "C002").Filter("GoodsFilter", "G1001", "G1002")
                .Other("dateBegin", "2024-03-01").Other("dateEnd", "2024-03-31").Other("postDateBegin", "2024-03-02")
                .Other("postDateEnd", "2024-04-02").Other("inputDateBegin", "2024-02-01").Other("inputDateEnd", "2024-02-28")
                .Other("billID", "DL12").Other("maker", "Tom").Other("posted", "1").Other("JiZhang", "0")
                .Other("IsVerticalSize", isVertical ? "1" : "0").Other("chk1", "true").Other("chk3", "true");
            // The cost price is a non-aggregated out item, so it has to join the grouping
            // alongside the grouped items, as the final expectation shows.
            run.Placeholders("#尺码#").OutItem("co.CostPrice", "实际成本价", false).OutItem("SUM(A.Total*co.CostPrice)", "实际成本金额", false);

            DataSet ds = run.Calculate("Rpt_Warehouse_Delivery1");

            string[] columns = ReportRun.Columns(ds.Tables["ReportData"]);
            Assert.Equal(isVertical ? "尺码" : "S1", columns[2]);
            Assert.Contains("实际成本金额", columns);
            // The SizeClass table comes back only in the horizontal layout.
            Assert.Equal(!isVertical, ds.Tables.Contains("SizeClass"));
            // This report takes lower-case condition keys. Both end dates are expected one day
            // past the dates given (03/31 to 04/01 and 04/02 to 04/03), while begin dates stay as
            // given. In vertical mode the size and its display order join the cost price in the
            // grouping.
            ReportRun.Has(ReportRun.Received(), "= W02", "= C001", "= G1002", "@DeliveryID = %DL12%", "@Operator = %Tom%",
                "@BeginDate = 03/01/2024 00:00:00", "@EndDate = 04/01/2024 00:00:00", "@EndPostedDate = 04/03/2024 00:00:00",
                "@BeginInputDate = 02/01/2024 00:00:00", "AND ISNULL(A.Posted,0) = 1", "AND ISNULL(A.JiZhang,0)= 0",
                "and A.[mode] in ('期货','铺货')", "SaveDate='" + ShortDate(2, 28) + "'", "] co ON co.Goods_No = A.Goods_No",
                isVertical ? "A.Size, vGoodsSize.DisplayIndex, co.CostPrice" : "GROUP BY  A.DeliveryID, A.Goods_No, co.CostPrice");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Rpt_Warehouse_Pureceipt2_ComparesOriginalWithReceivedQuantities(bool isVertical)
        {
            ReportRun run = Bill(new ReportRun(), "PR12").OutItem("a.PuReceiptID", "单号", true).OutItem("a.Goods_No", "货号", true)
                .Filter("OutWarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1001", "G1002").Filter("InWarehouseFilter", "W03", "W04")
                .Other("IsVerticalSize", isVertical ? "1" : "0");
            run.Placeholders("#尺码#", "#数量#", "#实际成本金额#");

            DataSet ds = run.Calculate("Rpt_Warehouse_Pureceipt2");

            string[] columns = ReportRun.Columns(ds.Tables["ReportData"]);
            Assert.Equal(isVertical ? "尺码" : "原单数$S1", columns[2]);
            Assert.Contains("差异数数量", columns);
            Assert.Contains("差异数$实际成本金额", columns);
            string sql = ReportRun.Received();
            HasBill(sql, "PR12");
            ReportRun.Has(sql, "= W01", "= W04", "= G1002", "WHERE ID = a.FmWarehouse_No", "INNER JOIN PuReceiptSSGoods B", "SaveDate='" + ShortDate(2, 28) + "'", "co ON co.Goods_No = g.Goods_No");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Rpt_Warehouse_Pureceipt2_WithoutGroupItems_AddsTheCostToAGroupByOnly(bool isVertical)
        {
            ReportRun run = new ReportRun().Other("IsVerticalSize", isVertical ? "1" : "0").Placeholders("#尺码#", "#实际成本金额#");

            DataSet ds = run.Calculate("Rpt_Warehouse_Pureceipt2");

            Assert.Contains("差异数$实际成本金额", ReportRun.Columns(ds.Tables["ReportData"]));
            string sql = ReportRun.Received();
            // With no grouped out items, vertical mode still groups by size and adds the cost
            // price after it, while horizontal mode adds no cost grouping at all.
            if (isVertical) ReportRun.Has(sql, "GROUP BY a.Size\n,co.CostPrice");
            else Assert.DoesNotContain(",co.CostPrice", sql);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptPuReceiptBy3_JoinsTheActualCostLikeItsSibling(bool isVertical)
        {
            ReportRun run = Bill(new ReportRun(), "PR12").OutItem("a.PuReceiptID", "单号", true).OutItem("a.Goods_No", "货号", true)
                .Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1001", "G1002").Filter("CustomerFilter", "C001", "C002")
                .Other("IsSizeVertical", isVertical ? "1" : "0").Other("JiZhang", "1");
            run.Placeholders("#尺码#", "#数量#").OutItem("co.CostPrice", "实际成本价", false);

            DataSet ds = run.Calculate("RptPuReceiptBy3");

            string[] columns = ReportRun.Columns(ds.Tables["ReportData"]);
            Assert.Equal(isVertical ? "尺码" : "原单数$S1", columns[2]);
            Assert.Contains("实际成本价", columns);
            string sql = ReportRun.Received();
            HasBill(sql, "PR12");
            // The cost price is appended after the grouped items, and after a.Size in vertical
            // mode, with no space before the comma.
            ReportRun.Has(sql, "= W02", "= C001", "= G1001", "@JiZhang = 1", "SaveDate='" + ShortDate(2, 28) + "'", "co ON co.Goods_No = g.Goods_No",
                isVertical ? "GROUP BY  a.PuReceiptID, a.Goods_No, a.Size,co.CostPrice" : "GROUP BY  a.PuReceiptID, a.Goods_No,co.CostPrice");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptWarehouseBalance_ListsStockTakeGainsAndLosses(bool isVertical)
        {
            ReportRun run = Bill(new ReportRun(), "BL12").OutItem("a.BalanceID", "损益单号", true).OutItem("a.Goods_No", "货号", true)
                .Filter("GoodsFilter", "G1001", "G1002").Filter("WarehouseFilter", "W01", "W02")
                .Other("Operator", "Tom").Other("IsVertical", isVertical ? "true" : "false");
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false);

            DataSet ds = run.Calculate("RptWarehouseBalance");

            Assert.Equal(isVertical ? new[] { "损益单号", "货号", "尺码", "数量" } : new[] { "损益单号", "货号", "S1" }, Head(ds.Tables["ReportData"], isVertical ? 4 : 3));
            string sql = ReportRun.Received();
            HasBill(sql, "BL12");
            // Vertical mode is expected to match size rows by name against a.Size, and horizontal
            // mode sums each size column with ISNULL.
            ReportRun.Has(sql, "= G1002", "= W01", "= %Tom%", "AND a.Balance_Date >= @DateBegin", isVertical ? "vgz.FieldName = a.Size" : "ISNULL(SUM(a.S10),0)");
        }

        [Fact]
        public void RptWarehouseBalance_RunsWithoutOtherFilters()
        {
            ReportRun run = new ReportRun().OutItem("a.BalanceID", "损益单号", true).Filter("WarehouseFilter", "W01", "W02");

            // Only a warehouse filter and one out item are given, with no placeholders, so the
            // report has to run with every other condition missing.
            Assert.Equal(new[] { "损益单号" }, Head(run.Calculate("RptWarehouseBalance").Tables["ReportData"], 1));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptShopTinBy1_ListsShopReceiptsFromTheWarehouses(bool isVertical)
        {
            ReportRun run = Bill(new ReportRun(), "ST12").OutItem("a.ShopTinID", "收货单号", true).OutItem("ct.Abbrev", "店铺", true)
                .Filter("CustomerFilter", "C001", "C002").Filter("GoodsFilter", "G1001", "G1002").Filter("WarehouseFilter", "W01", "W02")
                .Other("Operator", "Tom").Other("Flag", "0").Other("IsVertical", isVertical ? "true" : "false");
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity*a.BalancePrice)", "结算额", false);

            DataSet ds = run.Calculate("RptShopTinBy1");

            Assert.Equal(isVertical ? new[] { "收货单号", "店铺", "尺码", "结算额" } : new[] { "收货单号", "店铺", "S1" }, Head(ds.Tables["ReportData"], isVertical ? 4 : 3));
            string sql = ReportRun.Received();
            HasBill(sql, "ST12");
            ReportRun.Has(sql, "= C002", "= G1001", "= W02", "= %Tom%", "@Flag = 0", "where ID=a.FmWarehouse_No", "AND a.Tin_Date >= @DateBegin");
        }

        [Fact]
        public void RptShopTinBy1_RunsWithoutOtherFilters()
        {
            ReportRun run = new ReportRun().OutItem("a.ShopTinID", "收货单号", true).Filter("CustomerFilter", "C001", "C002");

            // As with the warehouse balance report, only a shop filter and one out item are given,
            // and only the first column is checked.
            Assert.Equal(new[] { "收货单号" }, Head(run.Calculate("RptShopTinBy1").Tables["ReportData"], 1));
        }

        [Fact]
        public void Rpt_WarehouseInfo_ListsTheFilteredWarehouses()
        {
            ReportRun run = new ReportRun().OutItem("w.Warehouse_No", "仓库编号", true).OutItem("e.Company_Name", "公司", true)
                .Filter("WarehouseFilter", "W01", "W02");

            DataSet ds = run.Calculate("Rpt_WarehouseInfo");

            Assert.Equal(new[] { "仓库编号", "公司" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // Both grouped out items go into ORDER BY in the order they were added.
            ReportRun.Has(ReportRun.Received(), "= W01", "= W02", "WHERE EXISTS (select 1 from ", "ORDER BY  w.Warehouse_No, e.Company_Name");
        }

        [Fact]
        public void RptVipIntegralSaleDetail_CollectsThePointsOfEachBillKind()
        {
            ReportRun run = new ReportRun().OutItem("A.Vip", "会员卡号", false).OutItem("A.BillType", "单据类型", false).OutItem("A.Integral", "积分", false)
                .Filter("CustomerVip", "V001", "V002").Other("BillDateBegin", "2024-03-01").Other("BillDateEnd", "2024-03-31");

            DataSet ds = run.Calculate("RptVipIntegralSaleDetail");

            Assert.Equal(new[] { "会员卡号", "单据类型", "积分" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // This filter table is named CustomerVip, not CustomerVipFilter. The dates are
            // expected in the SQL as DateTime values printed in the current culture, not as the
            // strings passed in.
            ReportRun.Has(ReportRun.Received(), "= V002", "AS Vip INTO", "A.CheckDate >= '" + new DateTime(2024, 3, 1) + "'",
                "A.RetailOrderDate <= '" + new DateTime(2024, 3, 31) + "'", "FROM [VipIntegralExchange] A");
        }

        #region RptCustRPrice 客户零售价格表

        [Fact]
        public void RptCustRPrice_PricesOnlyTheGoodsInStockWhenAsked()
        {
            ReportRun run = new ReportRun().OutItem("a.Customer_ID", "店铺编号", true).OutItem("a.Goods_No", "货号", true)
                .OutItem("a.Price", "零售价", false).Filter("CustomerFilter", "C001", "C002").Filter("GoodsFilter", "G1001", "G1002")
                .Other("InStock", "true");

            DataSet ds = run.Calculate("RptCustRPrice");

            Assert.Equal(new[] { "店铺编号", "货号", "零售价" }, ReportRun.Columns(ds.Tables[0]));
            // InStock "true" is expected to recalculate shop stock first and then keep only goods
            // with a stock row for the same shop and goods, through an EXISTS check.
            ReportRun.Has(ReportRun.Received(), "= C002", "= G1001", "p_ReCalcStockByCustomer", "EXEC p_GetCustomerGoodsRetailPrice",
                "where Exists(select 1 from ", "Customer_Id=a.Customer_ID AND Goods_No = g.Goods_No");
        }

        [Theory]
        [InlineData("1", "0", "零售价")]
        [InlineData("0", "1", "结算价")]
        public void RptCustRPrice_GetSecondDetail_ShowsThePricesAsked(string type1, string type2, string priceCaption)
        {
            DataTable dt = (DataTable)new ReportRun().Run("RptCustRPrice", "GetSecondDetail", "TJ'01", type1, type2);

            Assert.Equal(new[] { "Size_Class", "调价单", "店铺编号", "店铺名称", "生效日期", "失效日期", "货号", "品名", priceCaption }, ReportRun.Columns(dt));
            // The quote in the adjustment number is doubled inside the SQL literal, so "TJ'01"
            // becomes 'TJ''01'. The two type flags choose whether the retail or the settlement
            // price is the last column.
            Assert.Contains("where adjustno='TJ''01'", ReportRun.Received());
        }

        #endregion
    }
}
