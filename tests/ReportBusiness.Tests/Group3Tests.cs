/*
 * Each test builds a ReportRun from output items, placeholders, filter lists and other parameters,
 * then calls Calculate or Run for one named report. It then checks two things: the output column
 * captions, and the T-SQL text that ReportRun.Received returns. Captions are read from the
 * ReportData table through Cols, except where a test names another table or gets a DataTable
 * straight from Run. SQL fragments go to ReportRun.Has, and IndexOf or the local Count helper are
 * used where the order or number of matches matters. Names builds the expected size columns and
 * relies on exactly ten sizes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace ReportBusiness.Tests
{
    /// <summary>
    /// 第 3 组报表:经 ReportHost 运行,核对输出列与条件值到达替代品收到的 T-SQL
    /// </summary>
    public class Group3Tests
    {
        #region 辅助

        /// <summary>
        /// 输出项的一行(ParentID、是否 AS 由调用者给出),如 #尺码#、#数量# 这类由报表替换的项
        /// </summary>
        private static ReportRun Item(ReportRun run, string parentID, string fieldName, string fieldCaption, bool isAllowAs, bool isGroup)
        {
            // Both flags are stored as the strings "true" and "false", not as booleans. The run is
            // returned so calls can be chained, though the one caller here ignores it.
            run.Table("OutItem", "ParentID", "FieldName", "FieldCaption", "IsAllowAs", "IsGroup")
                .Rows.Add(parentID, fieldName, fieldCaption, isAllowAs ? "true" : "false", isGroup ? "true" : "false");
            return run;
        }

        private static string[] Cols(DataSet ds)
        {
            // Most reports put their result in the table named ReportData. Tests whose report uses
            // another table name or index call ReportRun.Columns directly.
            return ReportRun.Columns(ds.Tables["ReportData"]);
        }

        /// <summary>
        /// 列名表:字符串原样,以 * 结尾的为前缀,展开为 前缀S1..前缀S10(替代品的尺码数为 10)
        /// </summary>
        private static string[] Names(params string[] items)
        {
            // The result keeps the item order, and each prefix expands in place, so Names("a",
            // "b$*") gives a, b$S1 … b$S10, eleven names in all.
            List<string> names = new List<string>();
            foreach (string item in items)
            {
                if (!item.EndsWith("*"))
                {
                    names.Add(item);
                    continue;
                }
                // A lone "*" trims to an empty prefix and yields the bare names S1 through S10.
                // The receivable and purchase-notice headers use this form.
                for (int i = 1; i <= 10; i++) names.Add(item.TrimEnd('*') + "S" + i.ToString());
            }
            return names.ToArray();
        }

        private static int Count(string text, string part)
        {
            int count = 0;
            // Counts non-overlapping matches, because each search restarts after the end of the
            // previous match: Count("aaaa", "aa") is 2 and Count("aaa", "aa") is 1. part must be
            // non-empty, since an empty part is found again at the same index on every pass.
            for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + part.Length)) count++;
            return count;
        }

        #endregion

        /// <summary>
        /// Three output items with IsAllowAs true give three caption columns in call order. Both
        /// codes of CustomerFilter are expected in the received text.
        /// </summary>
        [Fact]
        public void Rpt_CustomerInfo_ListsTheFilteredShops()
        {
            ReportRun run = new ReportRun()
                .OutItem("a.Customer_ID", "客户编号", true).OutItem("a.Abbrev", "客户简称", true).OutItem("CP.Company_abv", "公司", true)
                .Filter("CustomerFilter", "C001", "C002");

            DataSet ds = run.Calculate("Rpt_CustomerInfo");

            Assert.Equal(new[] { "客户编号", "客户简称", "公司" }, Cols(ds));
            ReportRun.Has(ReportRun.Received(), "= C001", "= C002", "FROM Customer a", "LEFT JOIN Company CP on CP.Company_ID=a.Company_ID",
                "GROUP BY  a.Customer_ID, a.Abbrev, CP.Company_abv");
        }

        [Fact]
        public void RptStockSale_Horizontal_LastDeliveryDateFirst_TakesTheMaximum()
        {
            ReportRun run = new ReportRun();
            // The 最后发货日期 placeholder is registered before the 货号 item, and the expected header
            // puts it first. The SQL must take MAX of T5.MaxDeliveryDate and never MIN.
            run.Placeholders("#最后发货日期#").OutItem("A.货号", "货号", true);
            run.Placeholders("#销售$数量#", "#尺码#");
            run.Filter("CustomerFilter", "C001", "C002").Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1001", "G1002")
                .Other("IsVertical", "false").Other("DateBegin", "2024-01-01").Other("DateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptStockSale");

            // Names expands 销售$* and 仓库可用$* to ten size columns each, so the header has 3 + 10 +
            // 10 + 1 = 24 names ending with __SizeClass__.
            Assert.Equal(Names("最后发货日期", "货号", "销售$数量", "销售$*", "仓库可用$*", "__SizeClass__"), Cols(ds));
            string sql = ReportRun.Received();
            // DateBegin and DateEnd become a between range on CheckDate, while stock is read at
            // the single StockDate equal to DateEnd.
            ReportRun.Has(sql, "= C001", "= W02", "= G1002", "A.CheckDate between '2024-01-01' and '2024-01-31'", "WHERE StockDate = '2024-01-31'",
                "SELECT MAX(T5.MaxDeliveryDate) As 最后发货日期, A.货号 AS [货号]", "DELETE FROM [");
            Assert.DoesNotContain("MIN(T5.MaxDeliveryDate)", sql);
        }

        [Fact]
        public void RptStockSale_Vertical_GroupedOnlyByAGoodsAttribute_JoinsTheWarehouseForWayOnIt()
        {
            ReportRun run = new ReportRun();
            // The only item is a grouped goods attribute under 货品资料, with no shop or warehouse
            // item. The in-transit join is expected to match on 类别 alone, and the DoesNotContain
            // check rejects any further AND condition after it.
            Item(run, "货品资料", "G.Kind", "类别", true, true);
            run.Placeholders("#仓库在途$数量#");
            run.Filter("GoodsFilter", "G1001", "G1002").Other("IsVertical", "true").Other("DateBegin", "2024-01-01").Other("DateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptStockSale");

            Assert.Equal(new[] { "类别", "仓库在途$数量", "__SizeClass__" }, Cols(ds));
            string sql = ReportRun.Received();
            // Vertical mode without a #尺码# placeholder gives no size columns in the header, yet
            // the SQL still defines 尺码 VARCHAR(50) NULL.
            ReportRun.Has(sql, "= G1001", "尺码 VARCHAR(50) NULL", "GROUP BY  G.Kind", "B ON  A.类别 = B.类别");
            Assert.DoesNotContain("B.类别 AND", sql);
        }

        [Fact]
        public void RptWMS_ShelfStock_FiltersShelvesGoodsAndWarehouses()
        {
            ReportRun run = new ReportRun()
                .OutItem("wt.Warehouse_Name", "仓库", true).OutItem("s.ShelfNo", "货架", true).OutItem("a.Goods_No", "货号", true)
                .OutItem("SUM(a.Quantity)", "数量", false)
                .Filter("GoodsFilter", "G1001", "G1002").Filter("WarehouseFilter", "W01", "W02").Other("ShelfID", "SH1").Other("ShelfNo", "A-01");

            DataSet ds = run.Calculate("RptWMS_ShelfStock");

            Assert.Equal(new[] { "仓库", "货架", "货号", "数量" }, Cols(ds));
            // ShelfID and ShelfNo from Other are expected wrapped in % and compared with LIKE, so
            // a value matches anywhere in the field. The quantity item with IsAllowAs false still
            // shows its caption 数量.
            ReportRun.Has(ReportRun.Received(), "= G1002", "= W02", "@ShelfID = %SH1%", "@ShelfNo = %A-01%", "AND a.ShelfID LIKE @ShelfID",
                "AND ws.ShelfNo LIKE @ShelfNo", "HAVING SUM(a.S10)<>0", "GROUP BY  wt.Warehouse_Name, s.ShelfNo, a.Goods_No");
        }

        [Fact]
        public void Rpt_GoodsInfo_WithBarcode_ListsSizesAndBarcodesOfGoodsInputInTheDates()
        {
            ReportRun run = new ReportRun().OutItem("g.Goods_No", "货号", true).OutItem("g.Goods_Name", "品名", true);
            // The #条形码# placeholder adds two columns, 尺码 and 条形码, after the two output items,
            // giving four columns.
            run.Placeholders("#条形码#").Filter("GoodsFilter", "G1001", "G1002").Other("DateBegin", "2024-01-01").Other("DateEnd", "2024-01-31");

            DataSet ds = run.Calculate("Rpt_GoodsInfo");

            Assert.Equal(new[] { "货号", "品名", "尺码", "条形码" }, Cols(ds));
            // The GROUP BY fragment spans two lines joined with Environment.NewLine, so it matches
            // the line ending of the platform running the test.
            ReportRun.Has(ReportRun.Received(), "= G1002", "@DateBegin = 2024-01-01", "@DateEnd = 2024-01-31", "and g.Input_Date >=@DateBegin",
                "bc.Size 尺码,bc.BarCode 条形码", "GROUP BY  g.Goods_No, g.Goods_Name" + Environment.NewLine + ",bc.Size,bc.BarCode");
        }

        [Fact]
        public void RptCheckOrder_AppliesGoodsNoVipFilterVipCardAndDates()
        {
            // Goods_No and Vip_Card from Other are expected inlined as quoted literals. The VIP
            // list goes into a temp table whose first column, named through @FirstColumnName, is
            // selected as Vip beside ID.
            ReportRun run = new ReportRun()
                .OutItem("a.CheckOrderID", "订单号", true).OutItem("a.stats", "状态", true).OutItem("SUM(a.Quantity)", "数量", false)
                .Filter("GoodsFilter", "G1001", "G1002").Filter("VipFilter", "V001", "V002").Filter("CustomerFilter", "C001", "C002")
                .Other("Goods_No", "G1001").Other("Vip_Card", "V001").Other("DateBegin", "2024-01-01").Other("DateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptCheckOrder");

            // This report's columns are read from a table named RptCheckOrder rather than
            // ReportData.
            Assert.Equal(new[] { "订单号", "状态", "数量" }, ReportRun.Columns(ds.Tables["RptCheckOrder"]));
            ReportRun.Has(ReportRun.Received(), "= V002", "= C002", "AS ID,[' + @FirstColumnName + '] AS Vip INTO", "where a.Vip_Card=v1.ID)",
                "and b.Goods_No='G1001'", "and a.Vip_Card='V001'", "and a.CheckOrderDate>='2024-01-01'", "and a.CheckOrderDate<='2024-01-31'");
        }

        [Fact]
        public void RptCheckOrder_WithoutVipFilter_TakesTheVipsOfTheUsersShops()
        {
            // With no VipFilter, the VIPs are expected to come from CustomerVip, and RightBrand
            // must not appear at all.
            ReportRun run = new ReportRun().OutItem("a.CheckOrderID", "订单号", true).Filter("GoodsFilter", "G1001");

            run.Calculate("RptCheckOrder");

            string sql = ReportRun.Received();
            ReportRun.Has(sql, "SELECT Vip AS ID", "FROM CustomerVip a", "where a.Vip_Card=v1.ID)");
            Assert.DoesNotContain("RightBrand", sql);
        }

        [Fact]
        public void RptSubScription_ListsPostedDepositBillsOfTheShopsInTheDates()
        {
            // Only posted deposit bills (A.Posted = 1) are expected, with BillDateBegin and
            // BillDateEnd bounding Subscription_Date inclusively.
            ReportRun run = new ReportRun()
                .OutItem("A.SubScriptionID", "单号", true).OutItem("Cust.Abbrev", "店铺", true)
                .Filter("CustomerFilter", "C001", "C002").Other("BillDateBegin", "2024-01-01").Other("BillDateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptSubScription");

            Assert.Equal(new[] { "单号", "店铺" }, Cols(ds));
            ReportRun.Has(ReportRun.Received(), "= C002", "FROM SubScription A", "WHERE A.Posted = 1",
                "and a.Subscription_Date >='2024-01-01'", "and a.Subscription_Date <='2024-01-31'");
        }

        [Fact]
        public void RptRightPerformance_OutputsTheOutItemForTheChosenStaffAndWarehouses()
        {
            // The header has fixed staff and warehouse columns, then the one output item 渠道 after
            // 仓库名称, then the bill-kind counts and 合计: 15 columns in all.
            ReportRun run = new ReportRun().OutItem("g.ChannelID", "渠道", false)
                .Filter("RightFilter", "U01", "U02").Filter("WarehouseFilter", "W01", "W02").Other("BeginDate", "2024-01-01").Other("EndDate", "2024-01-31");

            DataSet ds = run.Calculate("RptRightPerformance");

            Assert.Equal(new[] { "员工编号", "姓名", "仓库编号", "仓库名称", "渠道", "厂家来货", "采购退货", "仓库调入", "仓库调出", "装箱",
                "仓库盘点", "货架盘点", "上架单", "下架单", "合计" }, Cols(ds));
            // BeginDate is used as given, while EndDate gets 23:59:59 appended so that bills from
            // the whole last day count.
            ReportRun.Has(ReportRun.Received(), "= U01", "= U02", "= W02", "ON a.Operator = c.ID", "and a.[Receipt_Date ]>= '2024-01-01'",
                "and a.[UpDate] <= '2024-01-31 23:59:59'", "w.Warehouse_Na AS 仓库名称,  g.ChannelID AS [渠道]");
        }

        [Fact]
        public void RptRightPerformance_WithoutRightFilter_TakesAllUsers()
        {
            // With no RightFilter, the user list is expected to be filled from UserNo in [Right]
            // into a ## temp table, and no goods table is read.
            ReportRun run = new ReportRun().OutItem("g.ChannelID", "渠道", false).Filter("WarehouseFilter", "W01");

            run.Calculate("RptRightPerformance");

            string sql = ReportRun.Received();
            ReportRun.Has(sql, "SELECT UserNo AS ID INTO [##", "] FROM [Right]");
            Assert.DoesNotContain("FROM Goods a", sql);
        }

        [Fact]
        public void Rptkjc_ListsShopAndWarehouseStockAtTheEndDate()
        {
            ReportRun run = new ReportRun()
                .OutItem("t1.存货单位类型", "类型", true).OutItem("t1.Goods_No", "货号", true).OutItem("SUM(t1.Total)", "数量", false)
                .Filter("CustomerFilter", "C001", "C002").Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1001", "G1002")
                .Other("DateEnd", "2024-01-31");

            DataSet ds = run.Calculate("Rptkjc");

            Assert.Equal(new[] { "类型", "货号", "数量" }, Cols(ds));
            // Rptkjc also returns a second table, SizeClass, with the columns SizeClass, FieldName
            // and Size.
            Assert.Equal(new[] { "SizeClass", "FieldName", "Size" }, ReportRun.Columns(ds.Tables["SizeClass"]));
            string sql = ReportRun.Received();
            // Shop rows and warehouse rows are built as separate selects labelled 店铺 and 仓库. Each
            // reads stock at DateEnd, hence exactly two StockDate matches.
            ReportRun.Has(sql, "= C002", "= W02", "= G1002", "select '店铺', ct.Abbrev+'('", "select '仓库', w.Warehouse_Na+'('", "GROUP BY  t1.存货单位类型, t1.Goods_No");
            Assert.Equal(2, Count(sql, "WHERE StockDate = '2024-01-31'"));
        }

        [Fact]
        public void RptZTKCWare_Horizontal_AddsStockInTransitAndCostsBySize()
        {
            ReportRun run = new ReportRun().OutItem("t1.Warehouse_No", "仓库", true);
            // Column order follows call order: 仓库 comes first, the placeholder columns next, and
            // 仓位 (added after the placeholders) last before __SizeClass__.
            run.Placeholders("#尺码#", "#数量#", "#实际成本金额#", "#公司成本金额#").OutItem("l.Location", "仓位", true)
                .Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1001", "G1002")
                .Other("DateEnd", "2024-01-31").Other("IsVertical", "false").Other("IsShowNoQtyRecord", "0");

            DataSet ds = run.Calculate("RptZTKCWare");

            // The expected header has 1 + 3×10 size columns + 9 totals + 仓位 + __SizeClass__, which
            // is 42 names.
            Assert.Equal(Names("仓库", "仓库库存$*", "在途库存$*", "合计库存$*", "仓库库存$数量", "在途库存$数量", "合计库存$数量",
                "仓库库存$实际成本金额", "在途库存$实际成本金额", "合计库存$实际成本金额", "仓库库存$公司成本金额", "在途库存$公司成本金额",
                "合计库存$公司成本金额", "仓位", "__SizeClass__"), Cols(ds));
            // IsShowNoQtyRecord "0" is expected to add the isnull test on 合计库存$S10. In-transit
            // data joins by goods for t3, and by goods and company for t4.
            ReportRun.Has(ReportRun.Received(), "= W02", "= G1002", "WHERE StockDate = '2024-01-31'", "left join ##", " t3 on t3.Goods_No=t1.Goods_No",
                " t4 on t4.Goods_No=t1.Goods_No and t4.Company_ID=t1.Company_ID", "FOR XML PATH('')", "isnull((合计库存$S10),0)<>0",
                "GROUP BY  t1.Warehouse_No, l.Location");
        }

        [Fact]
        public void RptZTKCWare_GetSecondDetail_ListsInTransitBillsOfTheGoodsAndWarehouse()
        {
            // Run takes the report name, the method name and its arguments. Here the arguments are
            // goods G1001, warehouse W01 and an empty third argument. Run returns an object that
            // the test casts to DataTable.
            DataTable dt = (DataTable)new ReportRun().Run("RptZTKCWare", "GetSecondDetail", "G1001", "W01", "");

            Assert.Equal(new[] { "单据类型", "单据编号", "手工单号", "收货方", "出货方", "单据日期", "数量" }, ReportRun.Columns(dt));
            // The warehouse and goods are first put into temp tables and in-transit stock is
            // recalculated for them. Warehouse-out and shop-return bills are then expected among
            // the sources.
            ReportRun.Has(ReportRun.Received(), "SELECT 'W01' AS Warehouse_No INTO", "SELECT 'G1001' AS Goods_No INTO", "exec p_ReCalcCurrentStockByWarehouseForWay",
                "where BillName='仓库调出单') c on a.Deliveryid=c.BillId  WHERE b.goods_no='G1001'", "where BillName='店铺退货通知单')");
        }

        [Fact]
        public void RptAbnormalConsumption_ScreensVipsByTheThresholds()
        {
            ReportRun run = new ReportRun().OutItem("a.VIP_Card", "卡号", true).OutItem("ct.Abbrev", "店铺", true).OutItem("SUM(a.amountOfAll)", "消费金额", false)
                .Filter("CustomerVipFilter", "V001", "V002").Other("dateBegin", "2024-01-01").Other("dateEnd", "2024-03-31")
                .Other("DayCount", "2").Other("DayAmount", "500").Other("MonthCount", "10").Other("TokenAmount", "100");

            DataSet ds = run.Calculate("RptAbnormalConsumption");

            Assert.Equal(new[] { "卡号", "店铺", "消费金额" }, Cols(ds));
            // The range 2024-01-01 to 2024-03-31 gives divisors of 90 days (31 + 29 + 30 from
            // start to end, 2024 being a leap year) and 3 months. The four thresholds DayCount,
            // DayAmount, MonthCount and TokenAmount each become a >= test.
            ReportRun.Has(ReportRun.Received(), "= V002", "on a.VIP_Card = b.ID", "cast(a.amountOfAll/90 as decimal(18,2)) as amountOfDay",
                "cast(a.amountOfAll/3 as decimal(18,2)) as amountOfMonth", "and a.countOfDay >= 2", "and a.amountOfDay >= 500",
                "and a.countOfMonth >= 10", "and a.tokenAmountOfAll >= 100", "GROUP BY  a.VIP_Card, ct.Abbrev");
        }

        [Fact]
        public void RptAbnormalConsumption_OneDay_DividesByOneDayAndOneMonth()
        {
            // When begin and end fall on the same day, both divisors are expected to be 1, so
            // neither average divides by zero.
            ReportRun run = new ReportRun().OutItem("a.VIP_Card", "卡号", true).Filter("CustomerVipFilter", "V001", "V002")
                .Other("dateBegin", "2024-01-15").Other("dateEnd", "2024-01-15");

            Assert.Equal(new[] { "卡号" }, Cols(run.Calculate("RptAbnormalConsumption")));
            ReportRun.Has(ReportRun.Received(), "cast(a.amountOfAll/1 as decimal(18,2)) as amountOfDay", "cast(a.amountOfAll/1 as decimal(18,2)) as amountOfMonth");
        }

        [Fact]
        public void RptCostTrack_TracesTheGoodsCostInTheAccountUpToTheCostDate()
        {
            // There are no output items or filters here. The report has fixed columns and is
            // driven only by CostAccountNo, HCostDate and Goods_No.
            ReportRun run = new ReportRun().Other("CostAccountNo", "CA01").Other("HCostDate", "2024-01-31").Other("Goods_No", "G1001");

            DataSet ds = run.Calculate("RptCostTrack");

            Assert.Equal(new[] { "类型", "单据类型", "单号", "日期", "手工单号", "数量", "采购价", "不含税采购价", "采购金额", "不含税采购金额",
                "销售额", "成本价", "成本额" }, Cols(ds));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "@HCostDate = 2024-01-31", "SELECT '采购入库','厂家来货'", "SELECT '调整','成本调整'", "SELECT '本期',@HCostDate");
            // Goods_No is bound 17 times and EndDate 16 times. The expected EndDate is 2024-02-01,
            // the day after HCostDate, written month first with a time, so the literal depends on
            // the test culture's date format.
            Assert.Equal(17, Count(sql, "@Goods_No = G1001"));
            Assert.Equal(16, Count(sql, "@EndDate = 02/01/2024 00:00:00"));
        }

        [Fact]
        public void RptPdStockByCustomer_Vertical_ListsShopStockTakesBySizeWithEveryOption()
        {
            ReportRun run = new ReportRun().OutItem("a.PdStockID", "单号", true).OutItem("ct.Abbrev", "店铺", true);
            // In vertical mode, #尺码# becomes one 尺码 column placed after the two items. Sizes are
            // listed as rows cast from the names 'S1' to 'S10'.
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false)
                .Filter("CustomerFilter", "C001", "C002").Filter("GoodsFilter", "G1001", "G1002").Other("IsVertical", "true")
                .Other("DateBegin", "2024-01-01").Other("PostedDateEnd", "2024-01-30").Other("InputDateBegin", "2024-01-03")
                .Other("BillID", "PD01").Other("Posted", "1").Other("PostUser", "U01").Other("Operator", "U02").Other("Flag", "0");

            DataSet ds = run.Calculate("RptPdStockByCustomer");

            Assert.Equal(new[] { "单号", "店铺", "尺码", "数量" }, Cols(ds));
            // BillID is expected under the name @PdstockID. BillID, PostUser and Operator are
            // wrapped in %, while Posted and Flag are bound exactly. The group by takes vgz.Size
            // and vgz.DisplayIndex as well.
            ReportRun.Has(ReportRun.Received(), "= C002", "= G1002", "CAST('S10' AS VARCHAR(5)) as Size", "AND a.PdStock_Date >= @DateBegin",
                "AND a.PostedDate <= @PostedDateEnd", "AND a.Input_Date >= @InputDateBegin", "@PdstockID = %PD01%", "@Posted = 1",
                "@PostUser = %U01%", "@Operator = %U02%", "@Flag = 0", "vgz.Size AS 尺码", "GROUP BY  a.PdStockID, ct.Abbrev, vgz.Size, vgz.DisplayIndex");
        }

        [Fact]
        public void RptPdStockByCustomer_RetailAmountAlone_FetchesTheShopsRetailPrices()
        {
            // With a retail-amount item alone, both filters are expected to be copied into
            // DISTINCT temp tables keyed Goods_No and Customer_ID.
            ReportRun run = new ReportRun().OutItem("a.PdStockID", "单号", true).OutItem("SUM(a.Quantity*p.RetailPrice)", "零售额", false)
                .Filter("CustomerFilter", "C001").Filter("GoodsFilter", "G1001").Other("IsVertical", "false");

            run.Calculate("RptPdStockByCustomer");

            ReportRun.Has(ReportRun.Received(), "SELECT DISTINCT ID AS [Goods_No] INTO", "SELECT DISTINCT ID AS [Customer_ID] INTO");
        }

        [Fact]
        public void RptGoodsLabelTrack_ChosenBillKinds_TrackOnlyThoseWithTheirBillTypes()
        {
            // Only Delivery3 and Pureceipt2 are set. Each is expected to add its own AccBillType
            // test and a LIKE on the bill ID, besides the fixed 厂家收货单 lookup.
            ReportRun run = new ReportRun().OutItem("g.Goods_Name", "品名", false).Filter("GoodsFilter", "G1001", "G1002")
                .Other("dateBegin", "2024-01-01").Other("dateEnd", "2024-01-31").Other("Delivery3", "DL3").Other("Pureceipt2", "PR2");

            DataSet ds = run.Calculate("RptGoodsLabelTrack");

            Assert.Equal(new[] { "单据类型", "单号", "日期", "出货方编号", "出货方名称", "收货方编号", "收货方名称", "标签", "货号", "颜色",
                "颜色说明", "尺码", "数量", "销售价格", "采购价", "品名" }, Cols(ds));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "= G1002", "and b.AccBillType='仓库调出单'", "and a.DeliveryID like '%DL3%'", "and b.AccBillType='仓库调入单'",
                "and a.PureceiptID like '%PR2%'", "where b.LabelNo=a.LabelNo and b.AccBillType='厂家收货单'");
            // Two inserts into ## temp tables are expected, one for each chosen bill kind.
            Assert.Equal(2, Count(sql, "insert into ##"));
        }

        [Fact]
        public void Rpt_ReceivableDetail_ListsTheShopsLedgerBetweenTheDates()
        {
            ReportRun run = new ReportRun().Other("customerId", "C001").Other("dateBegin", "2024-01-01").Other("dateEnd", "2024-01-31");

            // Only customerId, dateBegin and dateEnd are given, and the result is read from the
            // first table by index.
            DataSet ds = run.Calculate("Rpt_ReceivableDetail");

            Assert.Equal(new[] { "类型", "核算类型", "日期", "单号", "科目", "数量", "金额", "吊牌金额", "备注", "记账" }, ReportRun.Columns(ds.Tables[0]));
            // The opening balance uses dateBegin, both as SaveDate and as the account end date.
            // Happen amounts run to dateEnd, and the closing 结存 row is dated dateEnd.
            ReportRun.Has(ReportRun.Received(), "exec pn_GetCustomerHappenAmount @Customer_ID='C001'", "@EndDate='2024-01-31'",
                "WHERE Customer_ID='C001' AND SaveDate='2024-01-01'", "exec pn_GetCustomerAccount @Customer_ID='C001',@EndDate='2024-01-01'",
                "SELECT 3,'结存','2024-01-31'");
        }

        /// <summary>
        /// Each type maps to a source table and key column. 出货 and 仓库调出 both read Delivery by
        /// DeliveryID.
        /// </summary>
        [Theory]
        [InlineData("出货", "FROM Delivery a", "a.DeliveryID='B001'")]
        [InlineData("调出", "FROM ShopTout a", "a.ShopToutID='B001'")]
        [InlineData("退货", "FROM Pureceipt a", "a.PureceiptID='B001'")]
        [InlineData("核销", "FROM vn_Check a", "a.CheckID='B001'")]
        [InlineData("仓库调出", "FROM Delivery a", "a.DeliveryID='B001'")]
        public void Rpt_ReceivableDetail_GetSecondDetail_ListsTheBillOfTheType(string type, string from, string where)
        {
            DataTable dt = (DataTable)new ReportRun().Run("Rpt_ReceivableDetail", "GetSecondDetail", "B001", type, "C001");

            // The lone "*" expands to S1 to S10 between 内长 and 数量, so the header has 23 named
            // columns plus ten sizes, 33 in all.
            Assert.Equal(Names("Size_Class", "单号", "手工单号", "仓库编号", "仓库名称", "店铺编号", "店铺简称", "操作员", "审核人", "录入日期",
                "单据日期", "审核日期", "货号", "货品名称", "结算价", "结算额", "吊牌价", "吊牌额", "折扣", "颜色编号", "颜色说明", "内长", "*", "数量"),
                ReportRun.Columns(dt));
            ReportRun.Has(ReportRun.Received(), from, "Where " + where);
        }

        [Fact]
        public void RptVipReCallBar_ListsTheShopsVipsWithinBirthdayAndIntegralRanges()
        {
            ReportRun run = new ReportRun().OutItem("C.VipName", "姓名", true).OutItem("SUM(A.积分余额)", "积分余额", false)
                .Filter("CustomerVipFilter", "V001", "V002").Other("DateBegin", "2024-01-01").Other("DateEnd", "2024-01-31")
                .Other("Customer_ID", "C001").Other("BirthDateBegin", "1980-01-01").Other("IntegralBegin", "100").Other("IntegralEnd", "500");

            DataSet ds = run.Calculate("RptVipReCallBar");

            // VIP and 马上操作 are fixed columns around the two output items.
            Assert.Equal(new[] { "VIP", "姓名", "积分余额", "马上操作" }, Cols(ds));
            // The expected @EndDate is the day before DateBegin, and the integral date bound is
            // DateBegin itself. Both are built with ToShortDateString, so they follow the current
            // culture's short date format. IntegralBegin and IntegralEnd are compared with a
            // subquery on 卡号.
            ReportRun.Has(ReportRun.Received(), "= V002", "@Customer_ID = C001", "WHERE Customer_ID = @Customer_ID", "EXEC p_VipGetIntegral",
                " and C.BirthDate >= '", "WHERE B.卡号 = A.卡号) >= 100", "WHERE B.卡号 = A.卡号) <= 500", "GROUP BY  C.VipName,RTRIM(卡号)",
                "@EndDate = '" + new DateTime(2023, 12, 31).ToShortDateString() + "'", "VipAddIntegral_Date >= '" + new DateTime(2024, 1, 1).ToShortDateString() + "'");
        }

        [Fact]
        public void RptShopPuRenotice_Horizontal_ListsPurchaseNoticesBySizeWithEveryOption()
        {
            ReportRun run = new ReportRun().OutItem("a.PurenoticeID", "单号", true).OutItem("st.Supply_Na", "供应商", true);
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false)
                .Filter("CustomerFilter", "C001", "C002").Filter("GoodsFilter", "G1001", "G1002").Filter("SupplyFilter", "S01", "S02")
                .Other("DateEnd", "2024-01-31").Other("PostedDateBegin", "2024-01-02").Other("InputDateEnd", "2024-01-29")
                .Other("BillID", "PN01").Other("Posted", "1").Other("PostUser", "U01").Other("Flag", "0");

            DataSet ds = run.Calculate("RptShopPuRenotice");

            // Names gives 单号, 供应商, S1 to S10, 数量 and __SizeClass__, 14 columns; here the sizes
            // stand without a prefix.
            Assert.Equal(Names("单号", "供应商", "*", "数量", "__SizeClass__"), Cols(ds));
            // DateEnd, PostedDateBegin and InputDateEnd bound Esti_Date, PostedDate and
            // Input_Date. BillID and PostUser are expected wrapped in %.
            ReportRun.Has(ReportRun.Received(), "= C002", "= G1002", "= S02", "AND a.Esti_Date <= @DateEnd", "AND a.PostedDate >= @PostedDateBegin",
                "AND a.Input_Date <= @InputDateEnd", "@BillID = %PN01%", "@Posted = 1", "@PostUser = %U01%", "@Flag = 0",
                "GROUP BY  a.PurenoticeID, st.Supply_Na");
        }

        [Fact]
        public void RptWMS_ShelfIntegrateStock_SumsEachStockKindBySize()
        {
            ReportRun run = new ReportRun().OutItem("g.Brand", "品牌", true).Filter("GoodsFilter", "G1001", "G1002").Filter("WarehouseFilter", "W01", "W02");

            DataSet ds = run.Calculate("RptWMS_ShelfIntegrateStock");

            // The report has 24 fixed columns and inserts the one output item 品牌 after 尺码, 25 in
            // all.
            Assert.Equal(new[] { "仓库编号", "仓库名称", "货号", "货品名称", "颜色编号", "颜色说明", "内长", "尺码", "品牌", "总库存$箱", "总库存$散",
                "总库存$合", "货架库存$箱", "货架库存$散", "货架库存$合", "自由库存$箱", "自由库存$散", "自由库存$合", "建议未下", "货架可用",
                "待发$箱", "待发$散", "待发$合", "可用库存$货架", "可用库存$总可用" }, Cols(ds));
            // The OR chains over the size columns are expected to reach S10 for both d and m, and
            // the usable stock is read per size down to m.S10.
            ReportRun.Has(ReportRun.Received(), "= G1002", "= W02", "FieldName = 'S10'", "ISNULL(m.S10,0) AS UsableStock", "a.Size AS 尺码,  g.Brand AS [品牌]",
                "OR (d.S10 <> 0 AND d.S10 IS NOT NULL)", "OR (m.S10 <> 0 AND m.S10 IS NOT NULL)");
        }

        [Theory]
        [InlineData("GetBoxStockDetail", "WHERE (BoxStatus = '2' OR BoxStatus = '3')")]
        [InlineData("GetShelfStockBoxDetail", "WHERE BoxStatus = '2' AND ShelfID <> ''")]
        [InlineData("GetFreeBoxStockDetail", "WHERE BoxStatus = '2' AND (ShelfID = '' OR ShelfID IS NULL)")]
        [InlineData("GetShelfDownCommittedBoxDetail", "WHERE BoxStatus = '3' AND")]
        public void RptWMS_ShelfIntegrateStock_GetSecondDetail_ListsTheBoxesOfTheSize(string detailType, string where)
        {
            // The arguments after the method name are the detail kind, warehouse, goods, ColorID,
            // Long value and size column. S3 names the summed field and must be greater than 0.
            DataTable dt = (DataTable)new ReportRun().Run("RptWMS_ShelfIntegrateStock", "GetSecondDetail", detailType, "W01", "G1001", "BK", "0", "S3");

            Assert.Equal(new[] { "箱号", "手工单号", "数量" }, ReportRun.Columns(dt));
            // Across the four kinds only the BoxStatus clause changes. The warehouse, goods,
            // ColorID, Long and S3 conditions stay the same.
            ReportRun.Has(ReportRun.Received(), where, ", SUM(ISNULL(S3, 0)) AS 数量",
                "AND S3 > 0 AND a.Warehouse_No = 'W01' AND b.Goods_No = 'G1001' AND b.ColorID = 'BK' AND b.Long = '0'");
        }

        [Fact]
        public void RptPurchaseDiffProduceByBill_Horizontal_CountsUnpostedReceiptsAsInWarehouse()
        {
            ReportRun run = new ReportRun().OutItem("t1.Purchase_ID", "采购单", true);
            // Flag "1" becomes a.Flag=1. BeginDate bounds Purch_Date from below and EndDeliverDate
            // bounds Deliver_Date from above.
            run.Placeholders("#数量#")
                .Filter("GoodsFilter", "G1001", "G1002").Filter("PurchaseFilter", "P01", "P02").Filter("SupplyFilter", "S01", "S02")
                .Other("IsVertical", "false").Other("Flag", "1").Other("BeginDate", "2024-01-01").Other("EndDeliverDate", "2024-02-29");

            DataSet ds = run.Calculate("RptPurchaseDiffProduceByBill");

            Assert.Equal(new[] { "采购单", "采购$数量", "到货通知$数量", "通知单欠数$数量", "厂家来货$数量", "渠道采购收货$数量", "采购退货$数量",
                "渠道采购退货$数量", "净收货$数量", "欠数$数量", "在仓库数$数量", "实际欠数$数量", "__SizeClass__" }, Cols(ds));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "= G1002", "= P02", "= S02", "and a.Flag=1", "and a.Purch_Date >= '", "and b.Deliver_Date <= '", ",在仓库数$S10",
                "where Type=1 and a.Posted=0", "GROUP BY  t1.Purchase_ID");
            // IndexOf gives -1 for missing text. Has has already required the Posted=0 fragment,
            // so a missing PuReturn query would make the right side -1 and fail the check.
            // Unposted receipts must come before the purchase returns.
            Assert.True(sql.IndexOf("a.Posted=0") < sql.IndexOf("from PuReturn a"));
        }

        [Theory]
        [InlineData("Purchase", "FROM Purchase a", "采购单")]
        [InlineData("Arrival", "FROM Arrival a", "到货通知单号")]
        [InlineData("PuReceipt", "FROM PuReceipt a", "厂家来货单号")]
        [InlineData("PuReturn", "FROM PuReturn a", "采购退货单号")]
        public void RptPurchaseDiffProduceByBill_GetSecondDetail_ListsTheBillsOfTheKind(string detailType, string from, string billCaption)
        {
            // Only the bill caption in the second column and the trailing 合计 column are checked.
            // The supplier, goods, ColorID and Long conditions are shared by all kinds.
            DataTable dt = (DataTable)new ReportRun().Run("RptPurchaseDiffProduceByBill", "GetSecondDetail", "S01", "G1001", "BK", "0", detailType);

            Assert.Equal(billCaption, dt.Columns[1].ColumnName);
            Assert.Equal("合计", dt.Columns[dt.Columns.Count - 1].ColumnName);
            ReportRun.Has(ReportRun.Received(), from, " AND a.Supply_No = 'S01' AND b.Goods_No = 'G1001' AND c.ColorID = 'BK' AND c.Long = '0'");
        }

        [Fact]
        public void RptSortingAndDeliveryDifference_Vertical_MatchesDeliveryByInnerLength()
        {
            ReportRun run = new ReportRun().OutItem("A.配货单号", "配货单号", true).OutItem("A.内长", "内长", true);
            // IsVerticalSize "1" gives one row per size, with 尺码 and the fixed 配货数, 出货数 and 配出差
            // columns. IsShowDiff "1" is expected to add the HAVING that keeps only rows where the
            // two quantities differ.
            run.Placeholders("#尺码#").Filter("CustomerFilter", "C001", "C002").Filter("WarehouseFilter", "W01", "W02")
                .Other("IsVerticalSize", "1").Other("IsComplete", "0").Other("IsShowDiff", "1").Other("Posted", "1")
                .Other("BillDateBegin", "2024-01-01").Other("PostedDateEnd", "2024-01-30");

            DataSet ds = run.Calculate("RptSortingAndDeliveryDifference");

            Assert.Equal(new[] { "配货单号", "内长", "尺码", "配货数", "出货数", "配出差" }, Cols(ds));
            // Deliveries are grouped per sorting, goods, color, 内长 and size before the join. The
            // join matches on all five, so rows of different 内长 with the same size stay apart.
            ReportRun.Has(ReportRun.Received(), "= C002", "= W02", "@Posted = 1", "@BillDateBegin = 2024-01-01", "@PostedDateEnd = 2024-01-30",
                "A.出货审核人,A.货号,A.颜色编号,A.内长,GS.Size AS Size", "A.货号,A.颜色编号,A.内长,GS.Size,GS.DisplayIndex",
                "LEFT JOIN (SELECT 配货单号,MAX(出货单) AS 出货单", "GROUP BY 配货单号,货号,颜色编号,内长,Size,DisplayIndex) B ON A.配货单号=B.配货单号 AND A.货号=B.货号 AND A.颜色编号=B.颜色编号 AND A.内长=B.内长 AND A.Size=B.Size",
                "GROUP BY  A.配货单号, A.内长,A.Size", "HAVING ISNULL(SUM(A.配货数),0) - ISNULL(SUM(B.出货数),0)<>0");
        }

        [Fact]
        public void RptSortingAndDeliveryDifference_SumsTheDeliveriesOfEachSorting_BeforeTheJoin()
        {
            // With horizontal sizes, delivery totals are expected to be summed per sorting, goods,
            // color and 内长 in a subquery, and only then joined to the sorting rows.
            ReportRun run = new ReportRun().OutItem("a.配货单号", "配货单号", true).OutItem("b.出货单", "出货单", true);
            run.Placeholders("#尺码#").Other("IsVerticalSize", "0");

            run.Calculate("RptSortingAndDeliveryDifference");

            ReportRun.Has(ReportRun.Received(), "left join (select 配货单号,max(出货单) as 出货单",
                "sum(出货数$合计) as 出货数$合计 from ##", "group by 配货单号,货号,颜色编号,内长) b on a.配货单号=b.配货单号");
        }

        [Fact]
        public void RptSupplyPerformance_CountsReceiptsFromDateBegin_AndOnTimeNotLater()
        {
            ReportRun run = new ReportRun().OutItem("r.Goods_No", "货号", true).OutItem("g.Goods_Name", "品名", true)
                .Filter("GoodsFilter", "G1001", "G1002").Filter("SupplyFilter", "S01", "S02").Other("DateBegin", "2024-01-01").Other("DateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptSupplyPerformance");

            Assert.Equal(new[] { "供应商编号", "供应商名称", "货号", "品名", "采购数", "回货数", "回货比", "退货数", "退货率", "正常回货", "误期回货",
                "误期占比" }, Cols(ds));
            string sql = ReportRun.Received();
            // Purchases are bounded by Purch_Date on both sides. The GROUP BY repeats the goods
            // columns exactly as the report writes it.
            ReportRun.Has(sql, "= G1002", "= S02", "and r.Purch_Date>='2024-01-01'", "and r.Purch_Date<='2024-01-31'",
                "GROUP BY r.Supply_No, s.Supply_Abv, r.Goods_No,g.Goods_Name,   r.Goods_No, g.Goods_Name");
            Assert.Equal(2, Count(sql, "and r.Receipt_Date>='2024-01-01'"));
            // The >= 0 check is needed because a missing on-time clause would give -1, which is
            // below any found index. The on-time query (Receipt_Date <= Deliver_Date) must come
            // before the late one (>).
            Assert.True(sql.IndexOf("WHERE r.Receipt_Date<=d.Deliver_Date") >= 0 && sql.IndexOf("WHERE r.Receipt_Date<=d.Deliver_Date") < sql.IndexOf("WHERE r.Receipt_Date>d.Deliver_Date"));
        }

        [Fact]
        public void RptZTKCCust_Vertical_OrdersBySizeDisplayIndex()
        {
            ReportRun run = new ReportRun().OutItem("t1.Customer_ID", "店铺", true);
            // In vertical mode with #尺码#, one 尺码 column follows 店铺, while the quantity placeholder
            // still yields the three 数量 totals.
            run.Placeholders("#尺码#", "#数量#")
                .Filter("CustomerFilter", "C001", "C002").Filter("GoodsFilter", "G1001", "G1002")
                .Other("DateEnd", "2024-01-31").Other("IsVertical", "true").Other("IsShowNoQtyRecord", "0");

            DataSet ds = run.Calculate("RptZTKCCust");

            Assert.Equal(new[] { "店铺", "尺码", "店铺库存$数量", "在途库存$数量", "合计库存$数量", "__SizeClass__" }, Cols(ds));
            // Sizes are listed as rows ending with 'S10'. Zero-total rows are dropped, and results
            // are ordered by shop and then by the size DisplayIndex.
            ReportRun.Has(ReportRun.Received(), "= C002", "= G1002", "WHERE StockDate = '2024-01-31'", ",'S10' as Size",
                "WHERE ISNULL(合计库存$数量,0)<>0", "GROUP BY  t1.Customer_ID,vgz.Size, vgz.DisplayIndex",
                "ORDER BY  t1.Customer_ID, vgz.DisplayIndex");
        }

        [Fact]
        public void RptZTKCCust_GetSecondDetail_ListsInTransitBillsOfTheGoodsAndShop()
        {
            // The arguments are goods then shop. Both go into temp tables, and shop in-transit
            // stock is recalculated before shop-transfer and warehouse-out bills are read.
            DataTable dt = (DataTable)new ReportRun().Run("RptZTKCCust", "GetSecondDetail", "G1001", "C001");

            Assert.Equal(new[] { "单据类型", "单据编号", "手工单号", "收货方", "出货方", "单据日期", "数量" }, ReportRun.Columns(dt));
            ReportRun.Has(ReportRun.Received(), "SELECT 'C001' AS Customer_Id INTO", "SELECT 'G1001' AS Goods_No INTO", "exec p_ReCalcCurrentStockByCustomerForWay",
                "where BillName='店铺调出单') c on a.ShopToutid=c.BillId WHERE b.goods_no= 'G1001'", "where BillName='仓库出货单')");
        }
    }
}
