/*
 * Runs each report of this group through ReportRun and checks two outcomes: the column captions of
 * the returned table, and fragments of the query text read back with the static
 * ReportRun.Received. Each test first sets up the run with chained calls. OutItem takes an
 * expression, a caption and a flag, and the flag is true for the grouping columns. Filter takes a
 * filter name and its values, Placeholders marks size or amount blocks, and Others takes
 * name/value pairs. After that setup the test calls Calculate, or Run for a named extra method,
 * and only then reads Received. The Sizes and Cols helpers build the long expected caption lists,
 * and many Theories run each report once with sizes across and once with sizes down.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace ReportBusiness.Tests
{
    /// <summary>
    /// 第 7 组报表:经 ReportHost 的路径运行,检查输出列与送到替代品的条件
    /// </summary>
    public class Group7Tests
    {
        #region 辅助

        /// <summary>
        /// 尺码列 prefixS1..prefixS10
        /// </summary>
        private static string[] Sizes(string prefix)
        {
            // Always ten slots, matching the S1..S10 size columns that the reports expand a size
            // placeholder into.
            string[] result = new string[10];
            // The slot number is one-based, so Sizes("订货$") yields 订货$S1 through 订货$S10, and
            // Sizes("") yields the bare S1..S10.
            for (int i = 0; i < 10; i++) result[i] = prefix + "S" + (i + 1).ToString();
            return result;
        }

        /// <summary>
        /// 列名清单:字符串或字符串数组依次展开
        /// </summary>
        private static string[] Cols(params object[] parts)
        {
            // Flattens the parts in order, keeping the left-to-right layout of the expected
            // caption list.
            List<string> result = new List<string>();
            foreach (object part in parts)
            {
                // Arrays are spliced in whole, so Cols("客户", Sizes("订货$"), "订货$数量") gives 12
                // names. Any other type fails the string cast with an InvalidCastException. A null
                // part is not a string[], so it is added as a null entry.
                if (part is string[]) result.AddRange((string[])part);
                else result.Add((string)part);
            }
            return result.ToArray();
        }

        #endregion

        /// <summary>
        /// Charges report with no size block: the captions come back exactly as the two OutItems
        /// give them.
        /// </summary>
        [Fact]
        public void RptChargesEx_ReturnsCaptions_AndFiltersShopsDatesAndBill()
        {
            ReportRun run = new ReportRun().OutItem("a.charge_no", "单号", true).OutItem("SUM(a.Amount)", "金额", false)
                .Filter("CustomerFilter", "S01", "S02");
            // Others takes flat name/value pairs; the expected SQL below turns DateBegin,
            // PostedDateBegin and InputDateEnd into comparisons against same-named parameters.
            run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "PostedDateBegin", "2024-01-02", "InputDateEnd", "2024-02-01",
                "BillID", "CE01", "Posted", "1", "PostUser", "U1", "Operator", "U2", "Flag", "0");

            DataSet ds = run.Calculate("RptChargesEx");

            Assert.Equal(new[] { "单号", "金额" }, ReportRun.Columns(ds.Tables[0]));
            // BillID and Operator are expected as %value% patterns, so they match partially, while
            // Flag is compared exactly through ISNULL(…, 0). Only the grouping OutItem shows up in
            // the GROUP BY.
            ReportRun.Has(ReportRun.Received(), "= S01", "= S02", "FROM ChargesEx A", "AND a.Charge_Date >= @DateBegin", "AND a.PostedDate >= @PostedDateBegin",
                "AND a.Input_Date <= @InputDateEnd", "@BillID = %CE01%", "@Operator = %U2%", "AND ISNULL(a.Flag, 0) =  @Flag", "GROUP BY  a.charge_no");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Rpt_ShopReturnBySupply_ListsSizesAcrossOrDown_ForTheFilteredShopsGoodsAndSuppliers(bool vertical)
        {
            // Three filters of two values each; the checks below look for the fragment of the
            // second value of each.
            ReportRun run = new ReportRun().OutItem("a.DealereturnID", "退货单号", true).Filter("CustomerFilter", "S01", "S02")
                .Filter("GoodsFilter", "G1", "G2").Filter("SupplyFilter", "P1", "P2");
            // The size placeholder sits between the two OutItems, so the size columns land between
            // 退货单号 and 数量 in the output.
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false);
            run.Others("IsVertical", vertical ? "1" : "0", "DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "PostDateBegin", "2024-01-05",
                "InputDateEnd", "2024-02-01", "BillID", "DR01", "Posted", "1", "Operator", "U1");

            DataSet ds = run.Calculate("Rpt_ShopReturnBySupply");

            // Horizontal gives 退货单号, S1..S10, 数量 (12 columns); vertical folds them into one 尺码
            // column. Unlike RptOrder, neither layout adds a __SizeClass__ column here.
            Assert.Equal(vertical ? new[] { "退货单号", "尺码", "数量" } : Cols("退货单号", Sizes(""), "数量"), ReportRun.Columns(ds.Tables["ReportData"]));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "= S02", "= G2", "= P2", "where a.Type=2", "AND a.Return_Date >= @DateBegin", "AND a.postedDate >= @PostedDateBegin", "@BillID = %DR01%");
            // The CAST of 'S10' into a Size column is the marker of the vertical layout, so it
            // must appear exactly when IsVertical is "1".
            Assert.Equal(vertical, sql.Contains("CAST('S10' AS VARCHAR(5)) as Size"));
        }

        [Fact]
        public void Rpt_ShopReturnBySupply_RunsWithoutOtherFilter()
        {
            // With no filters, placeholders or other parameters, the report still returns just its
            // single grouping column.
            DataSet ds = new ReportRun().OutItem("a.DealereturnID", "退货单号", true).Calculate("Rpt_ShopReturnBySupply");

            Assert.Equal(new[] { "退货单号" }, ReportRun.Columns(ds.Tables["ReportData"]));
        }

        [Fact]
        public void RptSPromoRet_SplitsPromotionSalesIntoPeriods_ForTheFilteredShopsGoodsAndTypes()
        {
            ReportRun run = new ReportRun().OutItem("A.SPROMOID", "活动编号", true).Filter("CustomerFilter", "S01", "S02")
                .Filter("GoodsFilter", "G1", "G2").Filter("SPromoExTypeFilter", "T1", "T2");
            // The bill period is March 2024, which the report splits into sub-periods for the
            // sales columns.
            run.Others("BillBeginDate", "2024-03-01", "BillEndDate", "2024-03-31", "BillID", "SP01", "PostUser", "U1");

            DataSet ds = run.Calculate("RptSPromoRet");

            string[] columns = ReportRun.Columns(ds.Tables[0]);
            // Only the first three captions and the last one are pinned, because the number of
            // period columns in between depends on the period splitting.
            Assert.Equal(new[] { "活动编号", "1-5天$销售数量", "1-5天$销售占比" }, new[] { columns[0], columns[1], columns[2] });
            Assert.Equal("合计$生意额", columns[columns.Length - 1]);
            // Trace: from BillBeginDate 2024-03-01 the ranges are 03-01..03-05 and 03-06..03-10,
            // and the last one runs from 03-11 up to '3000-12-12'. BillID and PostUser are inlined
            // as quoted literals rather than parameters.
            ReportRun.Has(ReportRun.Received(), "= S02", "= G2", "= T2", "A.SPROMO_Date BETWEEN '2024-03-01' AND '2024-03-31'",
                "C.CHECKDATE BETWEEN '2024-03-01' AND '2024-03-05'", "C.CHECKDATE BETWEEN '2024-03-06' AND '2024-03-10'",
                "C.CHECKDATE BETWEEN '2024-03-11' AND '3000-12-12'", "AND A.SPROMOID='SP01' AND A.postUser='U1'", "UNION ALL",
                "B ON A.SPROMOID=B.SPROMOID AND A.CUSTOMER_ID=B.CUSTOMER_ID");
        }

        [Fact]
        public void RptHPYZ_GathersOnlyTheFiguresAsked_ForTheFilteredGoods()
        {
            // Four output items, three of them aggregates over Chinese-named figure columns,
            // filtered by goods only.
            ReportRun run = new ReportRun().OutItem("a.Goods_No", "货号", true).OutItem("SUM(a.采购数)", "采购数", false)
                .OutItem("SUM(a.总库存)", "总库存", false).OutItem("MIN(a.首次销售日期)", "首次销售日期", false).Filter("GoodsFilter", "G1", "G2");

            DataSet ds = run.Calculate("RptHPYZ");

            Assert.Equal(new[] { "货号", "采购数", "总库存", "首次销售日期" }, ReportRun.Columns(ds.Tables["ReportData"]));
            string sql = ReportRun.Received();
            // Purchases, checks and the stock recalculation procedure are expected for the figures
            // asked for.
            ReportRun.Has(sql, "= G2", "from Purchase a", "from [Check] a", "Mathod='自营'", "p_ReCalcStockByWarehouseForWay", "GROUP BY  a.Goods_No");
            // The 期货 type condition must be absent, since no output item here asks for that
            // figure.
            Assert.DoesNotContain("a.[Type]='期货'", sql);
        }

        /// <summary>
        /// Each row pairs a clicked figure type with a caption expected in the detail table and a
        /// fragment expected in its query.
        /// </summary>
        [Theory]
        [InlineData("首次销售日期", "核销单号", "a.CheckDate='2024-05-01'")]
        [InlineData("期货出货", "出货单号", "a.Mode='期货'")]
        [InlineData("实际到货日期", "收货单号", "a.Receipt_Date='2024-05-01'")]
        [InlineData("加盟库存", "店铺编号", "Mathod='代理' or Mathod='加盟'")]
        [InlineData("仓库库存", "仓库编号", "inner join Warehouse w on w.Warehouse_No=b.Warehouse_No")]
        public void RptHPYZ_GetSecondDetail_ListsTheBillsBehindTheClickedCell(string type, string caption, string fragment)
        {
            ReportRun run = new ReportRun();

            // Run calls the named extra method of the report with positional arguments: date,
            // goods, color, length and figure type. It returns an object, which is a DataTable
            // here.
            DataTable dt = (DataTable)run.Run("RptHPYZ", "GetSecondDetail", "2024-05-01", "G1", "01", "A", type);

            // Different types give different leading columns, but in every case the last column is
            // 数量.
            Assert.Contains(caption, ReportRun.Columns(dt));
            Assert.Equal("数量", ReportRun.Columns(dt)[ReportRun.Columns(dt).Length - 1]);
            // Goods, color and length are expected inlined as quoted literals in the detail query.
            ReportRun.Has(ReportRun.Received(), fragment, "Goods_No='G1'", "ColorID='01'", "Long='A'");
        }

        [Fact]
        public void RptConsumptionTendency_SumsTheMembersSales_OfTheShopsVipGroup()
        {
            // Filtered by VIP group values rather than by shops directly.
            ReportRun run = new ReportRun().OutItem("G.Brand", "品牌", true).Filter("CustomerVipFilter", "V1", "V2");
            // IncludeLoseCard is "1", and the check below expects no ExpireDate condition in the
            // query.
            run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-06-30", "IncludeLoseCard", "1", "Customer_ID", "S01");

            DataSet ds = run.Calculate("RptConsumptionTendency");

            string[] columns = ReportRun.Columns(ds.Tables["ReportData"]);
            // The first four member columns are fixed by the report, and the grouping OutItem 品牌
            // follows at index 4, before 面料.
            Assert.Equal(new[] { "会员号", "姓名", "年龄", "等级", "品牌", "面料" }, new[] { columns[0], columns[1], columns[2], columns[3], columns[4], columns[5] });
            Assert.Equal("占比", columns[columns.Length - 1]);
            string sql = ReportRun.Received();
            // The shop S01 is expected both as a @Value parameter and as an inlined literal in a
            // WHERE clause. The dates appear inlined as quoted strings.
            ReportRun.Has(sql, "= V2", "@Value = S01", "WHERE Customer_ID = 'S01'", "a.CheckDate>='2024-01-01'", "a.CheckDate<='2024-06-30'", ", G.Brand");
            Assert.DoesNotContain("ExpireDate", sql);
        }

        [Fact]
        public void RptPayment_ReturnsCaptions_AndFiltersShopsDatesAndBill()
        {
            ReportRun run = new ReportRun().OutItem("a.Payment_No", "收款单号", true).OutItem("SUM(a.Amount)", "金额", false)
                .Filter("CustomerFilter", "S01", "S02");
            // The date keys mix Begin and End forms, and each is expected below to become a
            // comparison in the matching direction.
            run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "PostedDateEnd", "2024-02-01", "InputDateBegin", "2024-01-01",
                "BillID", "PM01", "Posted", "1", "PostUser", "U1");

            DataSet ds = run.Calculate("RptPayment");

            Assert.Equal(new[] { "收款单号", "金额" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // BillID is expected as the parameter @Payment_No, not @BillID, and PostUser as a %U1%
            // pattern.
            ReportRun.Has(ReportRun.Received(), "= S02", "FROM Payment a", "AND a.Received_Date >= @DateBegin", "AND a.PostedDate <= @PostedDateEnd",
                "@Payment_No = %PM01%", "@PostUser = %U1%", "GROUP BY  a.Payment_No");
        }

        [Fact]
        public void RptKHCH_PutsOrdersDeliveriesAndReturnsSideBySide_ForTheOrderTypes()
        {
            ReportRun run = new ReportRun().OutItem("a.Customer_ID", "客户", true).Filter("CustomerFilter", "S01", "S02").Filter("GoodsFilter", "G1", "G2");
            // Two placeholders are set: the size block and the quantity total.
            run.Placeholders("#尺码#", "#数量#");
            // OrderType is given as an already quoted, comma-joined list, and it is expected
            // verbatim inside three separate IN clauses.
            run.Others("OrderType", "'期货','现货'");

            DataSet ds = run.Calculate("RptKHCH");

            // Expected layout, traced: 客户, then 10 size columns for each of 订货, 出货, 收退货 and 净出货,
            // then their four 数量 totals and __SizeClass__, 46 columns in all.
            Assert.Equal(Cols("客户", Sizes("订货$"), Sizes("出货$"), Sizes("收退货$"), Sizes("净出货$"), "订货$数量", "出货$数量", "收退货$数量", "净出货$数量", "__SizeClass__"),
                ReportRun.Columns(ds.Tables["ReportData"]));
            ReportRun.Has(ReportRun.Received(), "= S02", "= G2", "and a.[Type] in ('期货','现货')", "and a.[mode] in ('期货','现货')", "and a.[PriceType] in ('期货','现货')");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptOrder_ListsOrderLines_WithTheirSizes_ForTheTypesAndOptions(bool vertical)
        {
            ReportRun run = new ReportRun().OutItem("a.OrderID", "订单号", true).Filter("CustomerFilter", "S01", "S02").Filter("GoodsFilter", "G1", "G2");
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false);
            // Type is again a quoted list. Unlike RptKHCH, this report is expected to split it
            // into one parameter per value.
            run.Others("IsVertical", vertical ? "1" : "0", "IsAgent", "1", "DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "BillID", "OD01",
                "Posted", "1", "PostUser", "U1", "Flag", "0", "Mode", "期货", "Type", "'订货','补货'");

            DataSet ds = run.Calculate("RptOrder");

            // The horizontal layout keeps S1..S10 and the vertical one 尺码. __SizeClass__ is
            // expected last in both.
            Assert.Equal(Cols("订单号", vertical ? new[] { "尺码" } : Sizes(""), "数量", "__SizeClass__"), ReportRun.Columns(ds.Tables["ReportData"]));
            string sql = ReportRun.Received();
            // '订货','补货' becomes the placeholders @Type0,@Type1 with the values 订货 and 补货, so the
            // quotes are stripped from each item.
            ReportRun.Has(sql, "= S02", "= G2", "AND ISNULL(a.IsAgent, 0) = @IsAgent", "AND a.Order_date >= @DateBegin", "@OrderID = %OD01%", "@Mode = 期货",
                "AND ISNULL(a.Type, '') IN (@Type0,@Type1)", "@Type0 = 订货", "@Type1 = 补货");
            // Joining vgz on FieldName = a.Size happens only in the vertical layout.
            Assert.Equal(vertical, sql.Contains("vgz.FieldName = a.Size"));
        }

        [Fact]
        public void RptOrder_WithoutOtherFilter_ListsTheOrderLines()
        {
            // With only a size placeholder and no parameters, the horizontal layout is the one
            // expected.
            ReportRun run = new ReportRun().OutItem("a.OrderID", "订单号", true).Placeholders("#尺码#");

            DataSet ds = run.Calculate("RptOrder");

            Assert.Equal(Cols("订单号", Sizes(""), "__SizeClass__"), ReportRun.Columns(ds.Tables["ReportData"]));
        }

        [Fact]
        public void RptOrder_GetOrderMode_ListsTheModesAfterABlankOne()
        {
            // GetOrderMode takes no arguments, and its result is cast to a DataSet.
            DataSet ds = (DataSet)new ReportRun().Run("RptOrder", "GetOrderMode");

            Assert.Equal(new[] { "Mode" }, ReportRun.Columns(ds.Tables[0]));
            // The union starts with an empty Mode, so the list offered for the mode choice begins
            // with a blank entry.
            Assert.Contains("SELECT '' as Mode  UNION ALL SELECT Mode FROM DictMode", ReportRun.Received());
        }

        [Fact]
        public void RptStockDistribute_PutsEachWarehouseAndShopInItsColumns_KeepingWarehouseOnlyGoods()
        {
            ReportRun run = new ReportRun().OutItem("a.货号", "货号", true).OutItem("gd.Goods_Name", "品名", true)
                .Filter("WarehouseFilter", "W01", "W02").Filter("CustomerFilter", "S01", "S02").Filter("GoodsFilter", "G1", "G2");
            run.Placeholders("#仓库合计#", "#数量#", "#总计#");
            // The comma-separated codes drive the per-location columns: each warehouse gets a 仓
            // suffix and each shop a 店 suffix.
            run.Others("Warehouse_No", "W01,W02", "Customer_id", "S01,S02");

            DataSet ds = run.Calculate("RptStockDistribute");

            // Expected order: the two grouping columns, the warehouse totals, the shop columns,
            // the warehouse columns and the grand totals. The shop columns come before the
            // warehouse columns even though the warehouse filter is set first.
            Assert.Equal(new[] { "货号", "品名", "仓库$合计$金额", "仓库$合计$数量", "店铺$S01店$数量", "店铺$S02店$数量", "仓库$W01仓$数量", "仓库$W02仓$数量",
                "总计$金额", "总计$数量" }, ReportRun.Columns(ds.Tables["ReportData"]));
            string sql = ReportRun.Received();
            // Each location is summed by its own subquery and grouped down to 货号. Goods held only
            // in warehouses are kept by joining that set to the shop set on 货号.
            ReportRun.Has(sql, "= W02", "= S02", "= G2", "as [W02仓$数量]", "as [S02店$数量]", "where Warehouse_No = 'W02'", "where a.Customer_ID = 'S02'",
                "inner join goods gd on gd.Goods_No=a.货号", "SUM([W02仓$数量]) as [W02仓$数量]", "group by 货号,颜色编号,内长,尺码,吊牌价,品名)  a",
                "SUM([S02店$金额]) as [S02店$金额] from", "group by 货号)  b on a.货号=b.货号");
        }

        [Fact]
        public void RptCustcxhdpgu_ListsThePostedPriceAdjustments_OfTheShopsAndGoods()
        {
            // Mixes two grouping columns with one aggregate, and both grouping columns are
            // expected in the GROUP BY.
            ReportRun run = new ReportRun().OutItem("a.AdjustNo", "调价单号", true).OutItem("g.Goods_Name", "品名", true)
                .OutItem("MAX(a.UnitPrice)", "调价", false).Filter("CustomerFilter", "S01", "S02").Filter("GoodsFilter", "G1", "G2");

            DataSet ds = run.Calculate("RptCustcxhdpgu");

            Assert.Equal(new[] { "调价单号", "品名", "调价" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // The shop and goods filters are expected as ID matches against b.Customer_ID and
            // c.Goods_No, and only posted adjustments count.
            ReportRun.Has(ReportRun.Received(), "= S02", "= G2", "from PriceAdjust a", "where a.Posted=1", "ID=b.Customer_ID", "ID=c.Goods_No", "GROUP BY  a.AdjustNo, g.Goods_Name");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptPDDiffCustomer_ComparesCountedWithBookStock_PerShop(bool vertical)
        {
            ReportRun run = new ReportRun().OutItem("z.Customer_ID", "店铺", true).Filter("CustomerFilter", "S01", "S02").Filter("GoodsFilter", "G1", "G2");
            // Six placeholders: the size block plus five amount kinds, each expanded for the
            // counted, book and difference figures.
            run.Placeholders("#尺码#", "#数量#", "#吊牌金额#", "#零售金额#", "#实际成本金额#", "#公司成本金额#");
            // IsContainsUnPostedBill is "1", which is why the posted=1 condition is expected to be
            // missing below.
            run.Others("IsContainsUnPostedBill", "1", "IsSizeVertical", vertical ? "1" : "0", "IsDiffAsPdSubStock", "1", "DateEnd", "2024-06-30", "IsOnlyShowHasDiff", "1");

            DataSet ds = run.Calculate("RptPDDiffCustomer");

            // Four amount kinds, each expanded for counted, book and difference, give 12 captions
            // in that order.
            string[] amounts = { "盘点数$吊牌金额", "账面数$吊牌金额", "差异数$吊牌金额", "盘点数$零售金额", "账面数$零售金额", "差异数$零售金额",
                "盘点数$实际成本金额", "账面数$实际成本金额", "差异数$实际成本金额", "盘点数$公司成本金额", "账面数$公司成本金额", "差异数$公司成本金额" };
            // Horizontal: 店铺, 30 size columns, 3 quantity totals, 12 amounts and __SizeClass__.
            // Vertical: 尺码 plus the totals and amounts, with no __SizeClass__.
            Assert.Equal(vertical ? Cols("店铺", "尺码", "盘点数$数量", "账面数$数量", "差异数$数量", amounts)
                : Cols("店铺", Sizes("盘点数$"), Sizes("账面数$"), Sizes("差异数$"), "盘点数$数量", "账面数$数量", "差异数$数量", amounts, "__SizeClass__"),
                ReportRun.Columns(ds.Tables["ReportData"]));
            string sql = ReportRun.Received();
            // The difference is counted minus book with nulls as 0. IsOnlyShowHasDiff is expected
            // to yield a HAVING that keeps rows with any nonzero size difference.
            ReportRun.Has(sql, "= S02", "= G2", "pdtimes='三盘'", "pdtimes='一盘'", "差异数$数量=isnull(盘点数$数量,0)-isnull(账面数$数量,0)",
                "(-1)*z.差异数S1", "SUM(ISNULL((-1)*z.差异数S1, 0))<>0 OR", "SELECT TOP 0 ct.Customer_ID,g.Goods_No,g.UnitPrice");
            Assert.DoesNotContain("a.posted=1", sql);
        }
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptShopApplyOutTrack_FollowsNoticesToTransfersAndReceipts_OfTheSendingShopsTheUserMaySee(bool vertical)
        {
            // ToutShopFilter is given no values, yet a condition is still expected on a.ToutShop
            // against the RightCust rights.
            ReportRun run = new ReportRun().OutItem("a.ShopApplyOutID", "调出通知单号", true).Filter("TinShopFilter", "S01", "S02")
                .Filter("ToutShopFilter").Filter("GoodsFilter", "G1", "G2");
            run.Placeholders("#尺码#").OutItem("SUM(a.ShopApplyOut$Total)", "调出通知单数", false).OutItem("SUM(a.ShopTinDiff$Total)", "实际调入差异数", false);
            // Only the two dates are given; the query is expected to carry DateEnd as a DateTime
            // parameter.
            run.Others("IsVertical", vertical ? "1" : "0", "DateBegin", "2024-01-01", "DateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptShopApplyOutTrack");

            // Horizontal: five size blocks of 10, then the totals of the first and last blocks,
            // giving 53 columns. Vertical keeps only the two aggregate OutItems after 尺码.
            Assert.Equal(vertical ? new[] { "调出通知单号", "尺码", "调出通知单数", "实际调入差异数" }
                : Cols("调出通知单号", Sizes("调出通知$"), Sizes("实际调出$"), Sizes("实际调出差异$"), Sizes("实际调入$"), Sizes("实际调入差异$"), "调出通知$合计", "实际调入差异$合计"),
                ReportRun.Columns(ds.Tables["ReportData"]));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "= S02", "= G2", "AND a.Esti_Date >= @DateBegin", "@DateEnd = 01/31/2024 00:00:00", "WHERE ID=a.ToutShop", "FROM RightCust");
            // Only shop rights are consulted, and no warehouse rights.
            Assert.DoesNotContain("RightWare", sql);
            // The per-size FieldName match for S10 appears only when the sizes run down.
            Assert.Equal(vertical, sql.Contains("s.FieldName='S10'"));
        }

        [Fact]
        public void RptSystemLog_FiltersTheLogByHostUserActionModuleAndTime()
        {
            // There are no output items or filters, and the parameter keys dateBegin and dateEnd
            // are lowercase here.
            ReportRun run = new ReportRun().Others("ClientHost", "PC01", "UserNo", "9002", "Action", "登录", "ModuleName", "RptOrder",
                "dateBegin", "2024-01-01", "dateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptSystemLog");

            // Log captions are fixed by the report, since no OutItem is given.
            Assert.Equal(new[] { "登录时间", "客户机名", "用户编号", "模块名称", "操作", "备注" }, ReportRun.Columns(ds.Tables[0]));
            // BeginDate keeps the raw string and EndDate becomes a DateTime. UserNo is matched
            // exactly, while host, action and module are matched as %patterns%.
            ReportRun.Has(ReportRun.Received(), "FROM SysLog", "AND LogTime >= @BeginDate", "@BeginDate = 2024-01-01", "@EndDate = 01/31/2024 00:00:00",
                "@ClientHost = %PC01%", "@User = 9002", "@Action = %登录%", "@ModuleName = %RptOrder%", "ORDER BY LogTime DESC");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptPdStockByWarehouse_ListsSpotChecks_WithTheirCosts(bool vertical)
        {
            ReportRun run = new ReportRun().OutItem("a.PdStockID", "盘点单号", true).Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1", "G2");
            // The two cost amounts join different cost sources, cost and CompanyCost, and each is
            // expected as its own subquery.
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity*cost.CostPrice)", "实际成本金额", false).OutItem("SUM(a.Quantity*ccost.CostPrice)", "公司成本金额", false);
            run.Others("IsVerticalSize", vertical ? "1" : "0", "DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "PostedDateBegin", "2024-01-02",
                "InputDateEnd", "2024-02-01", "BillID", "PD01", "Posted", "1", "PostUser", "U1", "Operator", "U2", "Flag", "0");

            DataSet ds = run.Calculate("RptPdStockByWarehouse");

            // The __SizeClass__ column is expected in both layouts.
            Assert.Equal(Cols("盘点单号", vertical ? new[] { "尺码" } : Sizes(""), "实际成本金额", "公司成本金额", "__SizeClass__"), ReportRun.Columns(ds.Tables["ReportData"]));
            // The separate SizeClass table is expected only for the horizontal layout.
            Assert.Equal(!vertical, ds.Tables.Contains("SizeClass"));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "= W02", "= G2", "where a.Type=1", "AND a.PdStock_Date >= @DateBegin", "@PdstockID = %PD01%", "@Operator = %U2%",
                "from cost a,vPlan b", "from CompanyCost a,vPlan b", "left join ", " cost on cost.SaveDate=a.PdStock_Date");
            // The p_GetColDataFromSize procedure is used only for the vertical layout.
            Assert.Equal(vertical, sql.Contains("p_GetColDataFromSize"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Rpt_RenoticeTrack_PutsNoticeReturnAndReceipt_SideBySide(bool vertical)
        {
            ReportRun run = new ReportRun().OutItem("a.RenoticeID", "通知单号", true).Filter("CustomerFilter", "S01", "S02")
                .Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1", "G2");
            run.Placeholders("#尺码#", "#数量#");
            run.Others("IsSizeVertical", vertical ? "1" : "0", "DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "PostedDateBegin", "2024-01-02",
                "InputDateEnd", "2024-02-01", "BillID", "RN01", "Posted", "1", "PostUser", "U1", "Operator", "U2", "Flag", "0");

            DataSet ds = run.Calculate("Rpt_RenoticeTrack");

            // Sizes go down only for the notice block (退货通知$尺码). The return and receipt blocks
            // keep S1..S10 in both layouts, so the result has 1+1+10+10+3 or 1+30+3 columns.
            Assert.Equal(Cols("通知单号", vertical ? new[] { "退货通知$尺码" } : Sizes("退货通知$"), Sizes("退货$"), Sizes("收退货$"), "退货通知$数量", "退货$数量", "收退货$数量"),
                ReportRun.Columns(ds.Tables["ReportData"]));
            string sql = ReportRun.Received();
            // In the vertical layout, each return or receipt size column sums only the rows whose
            // a.Size names that column. In the horizontal layout it sums the column directly.
            ReportRun.Has(sql, "= S02", "= W02", "= G2", "AND a.Esti_Date >= @DateBegin", "@BillID = %RN01%",
                vertical ? "SUM(CASE WHEN a.Size='S10' THEN b.S10 END) Dealereturn$S10" : "SUM(b.S10) Dealereturn$S10", vertical ? "SUM(CASE WHEN a.Size='S10' THEN c.S10 END) Pureceipt$S10" : "SUM(c.S10) Pureceipt$S10");
            // The receipt columns come from alias c, so b.S1 must never be summed into
            // Pureceipt$S1.
            Assert.DoesNotContain("SUM(b.S1) Pureceipt$S1", sql);
        }

        [Fact]
        public void RptDressing_ListsTryOns_OneRowPerSize()
        {
            ReportRun run = new ReportRun().OutItem("a.DressingID", "试衣单号", true).Filter("CustomerFilter", "S01", "S02").Filter("GoodsFilter", "G1", "G2");
            // There is no vertical flag, yet the single 尺码 column is always expected, so this
            // report always lists one row per size.
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false);
            run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "BillID", "DS01", "Posted", "1");

            DataSet ds = run.Calculate("RptDressing");

            Assert.Equal(new[] { "试衣单号", "尺码", "数量" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // BillID is expected under the parameter name @PdstockID here, and the grouping adds
            // vgz.Size and its DisplayIndex.
            ReportRun.Has(ReportRun.Received(), "= S02", "= G2", "FROM Dressing a", "AND a.Dressing_Date >= @DateBegin", "@PdstockID = %DS01%",
                "AND ISNULL(a.Posted, 0) =  @Posted", "GROUP BY  a.DressingID, vgz.Size, vgz.DisplayIndex");
        }

        [Fact]
        public void RptPrepayCharge_ListsPostedPrepayments_OfTheSuppliersInThePeriod()
        {
            ReportRun run = new ReportRun().OutItem("A.PrepayChargeID", "单号", true).OutItem("sup.Supply_Abv", "供应商", true).Filter("SupplyFilter", "P1", "P2");
            // Table creates a named input table with the ID and Timer columns; the Begin and End
            // rows carry the period.
            run.Table("TimeFilter", "ID", "Timer").Rows.Add("Begin", "2024-01-01");
            // Calling Table with only a name reaches the same table, so the End row is added next
            // to Begin.
            run.Table("TimeFilter").Rows.Add("End", "2024-12-31");

            DataSet ds = run.Calculate("RptPrepayCharge");

            Assert.Equal(new[] { "单号", "供应商" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // The expected dates use ToShortDateString under the current culture, so the check
            // holds whatever the machine's date format is.
            ReportRun.Has(ReportRun.Received(), "= P2", "FROM PrepayCharge A", "WHERE A.Posted = 1", "where sup.id=a.Supply_no",
                "between '" + new DateTime(2024, 1, 1).ToShortDateString() + "' and '" + new DateTime(2024, 12, 31).ToShortDateString() + "'");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptCarton_ListsCartonContents_OfTheChosenBillKinds(bool vertical)
        {
            ReportRun run = new ReportRun().OutItem("RO.UserName", "装箱人", true);
            // The vertical run adds A.Size as a grouping item, which becomes the 尺码 column.
            if (vertical) run.OutItem("A.Size", "尺码", true);
            // Each filter name is given values derived from itself, such as CustomerFilter2, so a
            // fragment shows which filter produced it.
            foreach (string filter in new[] { "DeliveryCustomerFilter", "CustomerFilter", "DeliveryWarehouseFilter", "WarehouseFilter", "DeliverySupplyFilter", "SupplyFilter" })
                run.Filter(filter, filter + "1", filter + "2");
            run.Filter("GoodsFilter", "G1", "G2").Filter("OutModeFilter", "1", "4");
            run.Others("BillID", "BX01", "SizeVertical", vertical ? "1" : "0", "BillDateBegin", "2024-01-01", "BillDateEnd", "2024-01-31",
                "PostedDateBegin", "2024-01-02", "PostedDateEnd", "2024-02-01", "IsShowSize", "1", "IsDisplayUnbox", "0");

            DataSet ds = run.Calculate("RptCarton");

            string[] head = { "指令单号", "单据类型", "单据日期", "发货方编号", "发货方简称", "收货方编号", "收货方简称", "备注", "箱号", "手工单号", "货号", "品名" };
            // Twelve fixed head captions come first. Vertical then adds 装箱人, 尺码 and 数量. Horizontal
            // puts __SizeClass__ before 装箱人, followed by S1..S10 and 数量.
            Assert.Equal(vertical ? Cols(head, "装箱人", "尺码", "数量") : Cols(head, "__SizeClass__", "装箱人", Sizes(""), "数量"), ReportRun.Columns(ds.Tables["ReportData"]));
            string sql = ReportRun.Received();
            // BillDateEnd 2024-01-31 is expected as @EndBillDate 2024-02-01 with a strict
            // less-than, so bills on the last day are still included.
            ReportRun.Has(sql, "= DeliveryWarehouseFilter2", "= CustomerFilter2", "= DeliverySupplyFilter2", "= G2", "'配货单'", "'厂家来货单'", "@BillID = %BX01%",
                "AND D.Sorting_Date < @EndBillDate", "@EndBillDate = 02/01/2024 00:00:00", "AND boxes.BoxStatus <> 5");
            // Only the bill kinds chosen by the filters show up; this bill kind literal must not.
            Assert.DoesNotContain("'仓库调出通知单'", sql);
            Assert.Equal(vertical, sql.Contains("p_GetColDataFromSize"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptShopArrival_ListsShopArrivals_WithTheirSizes(bool vertical)
        {
            ReportRun run = new ReportRun().OutItem("a.ArrivalID", "到货单号", true).Filter("CustomerFilter", "S01", "S02")
                .Filter("GoodsFilter", "G1", "G2").Filter("SupplyFilter", "P1", "P2");
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false);
            run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "PostedDateBegin", "2024-01-02", "InputDateEnd", "2024-02-01",
                "BillID", "AR01", "Posted", "1", "PostUser", "U1", "Flag", "0");
            // IsVertical is given only when true, so the horizontal case checks the default when
            // the flag is missing.
            if (vertical) run.Other("IsVertical", "1");

            DataSet ds = run.Calculate("RptShopArrival");

            Assert.Equal(vertical ? new[] { "到货单号", "尺码", "数量" } : Cols("到货单号", Sizes(""), "数量", "__SizeClass__"), ReportRun.Columns(ds.Tables["ReportData"]));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "= S02", "= G2", "= P2", "AND a.Esti_Date >= @DateBegin", "@BillID = %AR01%", "AND ISNULL(a.Flag, 0) =  @Flag");
            // The HAVING on S10 is expected only in the vertical layout.
            Assert.Equal(vertical, sql.Contains("HAVING SUM(S10) <> 0"));
        }

        [Fact]
        public void RptApplyOutTrack_FollowsNoticesToTransfersAndReceipts_BetweenTheWarehouses()
        {
            ReportRun run = new ReportRun().OutItem("A.Color", "颜色", true).OutItem("A.Size", "尺码", true).Filter("GoodsFilter", "G1", "G2")
                .Filter("OutWarehouseFilter", "W01", "W02").Filter("InWarehouseFilter", "W03", "W04");
            run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptApplyOutTrack");

            // The caption list is fixed, with the Color and Size OutItems placed at positions 6
            // and 7 between goods and bill columns.
            Assert.Equal(new[] { "出货仓库", "出货仓库名称", "入库仓库", "入库仓库名称", "货号", "品名", "颜色", "尺码", "调出通知单$单号", "调出通知单$日期", "调出通知单$数量",
                "调出通知单$备注", "仓库调出单$单号", "仓库调出单$日期", "仓库调出单$数量", "仓库调出单$备注", "仓库调入单$单号", "仓库调入单$日期", "仓库调入单$数量",
                "仓库调入单$备注", "收货差异数" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // DateEnd 2024-01-31 becomes @EndDate 2024-02-01. The transfer and receipt columns are
            // expected to be matched by ordering on their IDs, and rows with an empty ID are kept
            // only when NOT EXISTS holds.
            ReportRun.Has(ReportRun.Received(), "= G2", "= W02", "= W04", "AND Esti_Date >= @BeginDate", "@BeginDate = 01/01/2024 00:00:00",
                "@EndDate = 02/01/2024 00:00:00", "WHERE A.TOutWarehouse_No = ID", "WHERE A.TInWarehouse_No = ID", "A.Size, S.DisplayIndex", "A.Color, S.DisplayIndex",
                "AND DeliveryID < A.DeliveryID )", "AND A.DeliveryID = '' AND NOT EXISTS", "AND PureceiptID < A.PureceiptID )", "AND A.PureceiptID = '' AND NOT EXISTS");
        }

        [Fact]
        public void RptGSHPJCC_SumsTheCompanysMovements_OverThePeriod()
        {
            ReportRun run = new ReportRun().OutItem("g.Brand", "品牌", true).Filter("GoodsFilter", "G1", "G2");
            run.Others("CompanyID", "C01", "DateBegin", "2024-01-01", "DateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptGSHPJCC");

            string[] columns = ReportRun.Columns(ds.Tables["ReportData"]);
            // The first seven captions are fixed, led by the grouping OutItem; the middle block
            // may vary, so only the last two are pinned.
            Assert.Equal(new[] { "品牌", "款数", "款数占比", "货号", "品名", "吊牌价", "上期结存" }, new[] { columns[0], columns[1], columns[2], columns[3], columns[4], columns[5], columns[6] });
            Assert.Equal(new[] { "结存", "在途库存" }, new[] { columns[columns.Length - 2], columns[columns.Length - 1] });
            // CompanyID is inlined in two places. The BrowseCostPrice module id is passed as a
            // parameter.
            ReportRun.Has(ReportRun.Received(), "= G2", "where company_id ='C01'", "and ware.Company_Id='C01'", "@ModuleID = BrowseCostPrice",
                "GROUP BY  g.Brand, a.goods_no,g.goods_name");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RptZTHPGZ_ComparesWhatWasSentWithWhatArrived(bool vertical)
        {
            ReportRun run = new ReportRun().Filter("WarehouseFilter", "W01", "W02").Filter("CustomerFilter", "S01", "S02").Filter("GoodsFilter", "G1", "G2");
            // Only the vertical run gives OutItems; the horizontal expectation has no grouping
            // column at all.
            if (vertical) run.OutItem("a.cgoods", "货号", true).OutItem("a.cbillin", "收货单据", true);
            // The vertical layout drops the size placeholder, so only settlement amounts are
            // expanded.
            run.Placeholders(vertical ? new[] { "#结算额#" } : new[] { "#尺码#", "#结算额#" });
            run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "IsContainsDeliveryToCustomer", "1", "IsContainsDeliveryToWarehouse", "1",
                "IsContainsShopReturn", "1", "IsContainsShopTOut", "1", "IsHasDiff", "1", "IsUnReceipt", "0", "IsComplete", "0", "IsVertical", vertical ? "1" : "0");

            DataSet ds = run.Calculate("RptZTHPGZ");

            // Horizontal: three blocks of S1..S10 followed by their 合计 and 结算额, then
            // __SizeClass__. Vertical: the two items, then 差额, 收货 and 发出 amounts, in that order.
            Assert.Equal(vertical ? new[] { "货号", "收货单据", "差额$结算额", "收货$结算额", "发出$结算额", "__SizeClass__" }
                : Cols(Sizes("发出$"), "发出$合计", "发出$结算额", Sizes("收货$"), "收货$合计", "收货$结算额", Sizes("差额$"), "差额$合计", "差额$结算额", "__SizeClass__"),
                ReportRun.Columns(ds.Tables["ReportData"]));
            string sql = ReportRun.Received();
            // Four bill-kind literals are expected, one per IsContains flag set to "1". The
            // delivery date is inlined in the culture-dependent short date form.
            ReportRun.Has(sql, "= W02", "= S02", "= G2", "'仓库出货'", "'仓库调出'", "'店铺退货'", "'店铺调出'", "from shoptin z", "a.delivery_date>='" + new DateTime(2024, 1, 1).ToShortDateString() + "'");
            // The DS.FieldName match for S10 appears only in the vertical layout.
            Assert.Equal(vertical, sql.Contains("DS.FieldName='S10'"));
        }

        [Fact]
        public void RptCustPPrice_ListsTheWholesalePrices_OfTheShopsAndGoods()
        {
            ReportRun run = new ReportRun().Filter("CustomerFilter", "S01", "S02").Filter("GoodsFilter", "G1", "G2");

            DataSet ds = run.Calculate("RptCustPPrice");

            // With no OutItems, the report returns its own fixed 19 price and discount columns.
            Assert.Equal(new[] { "店铺编号", "店铺名称", "货号", "品名", "吊牌价", "渠道吊牌价", "期货价", "补货价", "铺货价", "买断价", "期货折扣", "补货折扣", "铺货折扣", "买断折扣",
                "期货渠道折扣", "补货渠道折扣", "铺货渠道折扣", "买断渠道折扣", "调价单" }, ReportRun.Columns(ds.Tables[0]));
            // The adjustment numbers are expected to be held in a varchar(200) column, and the
            // rows ordered by shop and then goods.
            ReportRun.Has(ReportRun.Received(), "= S02", "= G2", "Adjustno varchar(200)", "order by a.customer_id,a.goods_no");
        }
    }
}
