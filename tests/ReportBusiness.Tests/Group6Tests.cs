/*
 * Runs group-6 reports end to end through ReportRun and checks what they produce. Each test builds
 * a run in a fluent chain: output items with OutItem, multi-value filter tables with Filter or the
 * Column helper, scalar conditions with Other, and sometimes #…# tokens with Placeholders. It then
 * calls Calculate with the report name. Results are checked in two ways: the column names of
 * ReportData (sometimes SizeClass too), and fragments that ReportRun.Has must find in the T-SQL
 * from ReportRun.Received(). A few tests call one report method directly through Run instead of
 * Calculate.
 */
using System;
using System.Data;
using Xunit;

namespace ReportBusiness.Tests
{
    /// <summary>
    /// 第 6 组报表:经 ReportHost 的路径运行,核对输出列与替代品收到的 T-SQL
    /// </summary>
    public class Group6Tests
    {
        #region 帮助方法

        /// <summary>
        /// 一个单列过滤表,列名由报表决定
        /// </summary>
        private static ReportRun Column(ReportRun run, string tableName, string columnName, params string[] values)
        {
            // The table and column names are passed through as given, and later assertions expect
            // the column name verbatim in the SQL. For example, column Mode is expected as "WHERE
            // B.[Mode] = [Mode]".
            DataTable dt = run.Table(tableName, columnName);
            // Adds one row per value, in argument order. With no values the table is still
            // requested but gets no rows.
            foreach (string value in values) dt.Rows.Add(value);
            // Returns the run it was given so the helper matches the fluent style, although the
            // callers here ignore the result.
            return run;
        }

        /// <summary>
        /// 结果表的前几列
        /// </summary>
        private static void Starts(DataTable dt, params string[] columns)
        {
            // Only a prefix is compared, so trailing columns such as per-size S1…S10 may follow.
            string[] names = ReportRun.Columns(dt);
            // The length check comes first, so a short table fails with the actual names joined in
            // the message rather than with an index error.
            Assert.True(names.Length >= columns.Length, string.Join(",", names));
            // Position i must equal columns[i]. For example, expecting 货号,品名 passes against
            // 货号,品名,吊牌价 but fails against 品名,货号.
            for (int i = 0; i < columns.Length; i++) Assert.Equal(columns[i], names[i]);
        }

        /// <summary>
        /// 报表以 ToShortDateString() 拼进 T-SQL 的日期
        /// </summary>
        private static string Short(int year, int month, int day)
        {
            // ToShortDateString follows the current culture, so the expected text follows the
            // culture the tests run under. Under en-US, Short(2023, 3, 1) gives "3/1/2023".
            return new DateTime(year, month, day).ToShortDateString();
        }

        #endregion

        [Fact]
        public void RptVip_FiltersShopsAndCardDates()
        {
            // Both output items pass true, and both appear in the expected GROUP BY. Each alias
            // becomes the bracketed result column, as in [卡号].
            ReportRun run = new ReportRun()
                .OutItem("a.VIP", "卡号", true)
                .OutItem("ct.Abbrev", "店铺", true)
                .Filter("CustomerFilter", "C01", "C02")
                .Other("BillDateBegin", "2023-03-01")
                .Other("BillDateEnd", "2023-03-31");

            DataSet ds = run.Calculate("RptVip");

            // Assert.Equal on arrays compares element by element, so the columns must come back in
            // OutItem order.
            Assert.Equal(new[] { "卡号", "店铺" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // "= C01" and "= C02" show that both CustomerFilter values reached the SQL. The bill
            // dates are inlined as quoted literals, and both bounds on a.BegainDate are inclusive.
            ReportRun.Has(ReportRun.Received(), "= C01", "= C02",
                " select  a.VIP AS [卡号], ct.Abbrev AS [店铺]",
                "and a.BegainDate >='2023-03-01'", "and a.BegainDate <='2023-03-31'",
                "GROUP BY  a.VIP, ct.Abbrev");
        }

        [Fact]
        public void RptCustomerAssignScalar_FiltersWarehousesShopsModesAndQuotas()
        {
            ReportRun run = new ReportRun()
                .OutItem("A.CreateDate", "创建日期", false)
                .Filter("WarehouseFilter", "W01", "W02")
                .Filter("CustomerFilter", "C01", "C02");
            // Tables added through Column sit beside those from Filter. Here one table gets two
            // values and the other gets one.
            Column(run, "AssignScalarFilter", "AssignScalarID", "AS01", "AS02");
            Column(run, "OutModeFilter", "Mode", "直营");

            DataSet ds = run.Calculate("RptCustomerAssignScalar");

            // The single output item 创建日期 is expected after the report's seven fixed columns, as
            // the last column.
            Assert.Equal(new[] { "仓库编号", "仓库名称", "额度编号", "额度说明", "店铺编号", "店铺简称", "出货方式", "创建日期" },
                ReportRun.Columns(ds.Tables["ReportData"]));
            // Each WHERE fragment compares a bill column with the filter table's column. Tables
            // built by Filter use ID; tables built by Column use the column name given above.
            ReportRun.Has(ReportRun.Received(), "= W02", "= C02", "= AS02", "= 直营",
                "WHERE A.Warehouse_No = ID", "WHERE B.Customer_ID = ID", "WHERE B.[Mode] = [Mode]", "WHERE A.AssignScalarID = AssignScalarID");
        }

        /// <summary>
        /// 批量移库与批量盘点的其它条件
        /// </summary>
        private static ReportRun WmsBatchRun()
        {
            // Shared by the move and count tests, so both reports see the same conditions. Each
            // test asserts only the fragments its own report uses.
            return new ReportRun()
                .OutItem("b.Goods_No", "货号", true)
                .OutItem("SUM(b.Quantity)", "数量", false)
                .Filter("GoodsFilter", "G01", "G02")
                .Filter("WarehouseFilter", "W01", "W02")
                .Other("DateBegin", "2023-03-01")
                .Other("DateEnd", "2023-03-31")
                .Other("PostedDateEnd", "2023-04-10")
                .Other("BillID", "BM01")
                .Other("Posted", "1")
                .Other("Operator", "u1");
        }

        [Fact]
        public void RptWMS_BatchGoodsMove_SumsEverySizeOfTheFilteredMoves()
        {
            ReportRun run = WmsBatchRun();

            DataSet ds = run.Calculate("RptWMS_BatchGoodsMove");

            Assert.Equal(new[] { "货号", "数量" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // Dates become @ parameters. PostedDateEnd 2023-04-10 is expected as 04/11/2023
            // 00:00:00 under a strict "<", which still takes in all of 10 April. BillID and
            // Operator are wrapped in % for LIKE, and Posted passes as 1.
            ReportRun.Has(ReportRun.Received(), "= G02", "= W02", "SUM(c.S10) Quantity", "c.OldShelfID,c.NewShelfID",
                "AND a.BatchGoodsMoveDate >= @DateBegin", "@DateBegin = 03/01/2023 00:00:00",
                "AND a.PostedDate < @PostedDateEnd", "@PostedDateEnd = 04/11/2023 00:00:00",
                "AND a.BatchGoodsMoveID LIKE @BillID", "@BillID = %BM01%", "@Posted = 1", "@Operator = %u1%",
                "FROM [WMS_BatchGoodsMove] a", "LEFT JOIN WMS_Shelf ns ON ns.ShelfID = b.NewShelfID");
        }

        [Fact]
        public void RptWMS_BatchPdStock_SumsEverySizeOfTheFilteredCounts()
        {
            ReportRun run = WmsBatchRun();

            DataSet ds = run.Calculate("RptWMS_BatchPdStock");

            Assert.Equal(new[] { "货号", "数量" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // DateEnd 2023-03-31 stays 03/31/2023 00:00:00 and pairs with "<=", unlike the shifted
            // PostedDateEnd in the move report. Quantities are grouped by shelf and size.
            ReportRun.Has(ReportRun.Received(), "= G02", "= W02", "SUM(c.S10) Quantity", "c.ShelfID,s.Size",
                "AND a.BatchPdStockDate <= @DateEnd", "@DateEnd = 03/31/2023 00:00:00",
                "AND a.BatchPdStockID LIKE @BillID", "@BillID = %BM01%", "@Posted = 1",
                "FROM [WMS_BatchPdStock] a", "LEFT JOIN WMS_Shelf s ON s.ShelfID = b.ShelfID");
        }

        [Fact]
        public void Rpt_MoveOutTrack_ComparesTransferOutWithTransferIn()
        {
            ReportRun run = new ReportRun()
                .OutItem("a.Goods_No", "货号", true)
                .Filter("Customer1Filter", "C01", "C02")
                .Filter("Customer2Filter", "C03", "C04")
                .Filter("GoodsFilter", "G01", "G02")
                .Other("DateBegin", "2023-03-01")
                .Other("DateEnd", "2023-03-31")
                .Other("Flag", "1");
            // Both tokens the report uses are registered before Calculate.
            run.Placeholders("#数量#");
            run.Placeholders("#尺码#");

            DataSet ds = run.Calculate("Rpt_MoveOutTrack");

            // The output item comes first, then the 数量 totals for transfer-out and transfer-in,
            // then per-size columns.
            Starts(ds.Tables["ReportData"], "货号", "店铺调出$数量", "店铺调入$数量", "店铺调出$S1");
            // 店铺调入$S10 is checked with Contains because Starts fixes only the leading columns.
            Assert.Contains("店铺调入$S10", ReportRun.Columns(ds.Tables["ReportData"]));
            // A SizeClass table comes back beside ReportData.
            Assert.NotNull(ds.Tables["SizeClass"]);
            // Customer1Filter is expected on a.ToutShop and Customer2Filter on a.TinShop. Flag is
            // compared through ISNULL, so a null flag counts as 0.
            ReportRun.Has(ReportRun.Received(), "= C02", "= C04", "= G02",
                "WHERE ID=a.ToutShop", "WHERE ID=a.TinShop", "AND a.Tout_Date >= @DateBegin", "@DateEnd = 03/31/2023 00:00:00",
                "AND ISNULL(a.Flag, 0) =  @Flag", "FROM ShopTin a", "SUM(ShopTout$S10) [店铺调出$S10]");
        }

        [Fact]
        public void RptCheckAlipayDetail_JoinsTheAlipayPaymentsOfTheShopsChecks()
        {
            ReportRun run = new ReportRun()
                .OutItem("a.CheckID", "单号", true)
                .OutItem("SUM(a.SaleAmount)", "金额", false)
                .Filter("CustomerFilter", "C01", "C02")
                .Other("DateBegin", "2023-03-01")
                .Other("DateEnd", "2023-03-31");

            DataSet ds = run.Calculate("RptCheckAlipayDetail");

            Assert.Equal(new[] { "单号", "金额" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // Both check dates are inlined as quoted literals and are inclusive. Alipay rows come
            // from an inner join on CheckID.
            ReportRun.Has(ReportRun.Received(), "= C02", "and a.CheckDate>='2023-03-01'", "and a.CheckDate<='2023-03-31'",
                "INNER JOIN [CheckAlipay] b ON a.CheckID = b.CheckID", "GROUP BY  a.CheckID");
        }

        [Fact]
        public void RptVipAddValue_FiltersTopUpsAndPivotsPayments()
        {
            ReportRun run = new ReportRun()
                .OutItem("A.VipAddValueID", "单号", true)
                .Filter("CustomerFilter", "C01", "C02")
                .Other("Manual_ID", "M01")
                .Other("Payment", "P1")
                .Other("BillDateBegin", "2023-03-01")
                .Other("PostedDateEnd", "2023-03-31")
                .Other("Posted", "1");
            // The business-man filter column is named 营业员编号 and is expected in brackets in its
            // WHERE.
            Column(run, "CustomerVipFilter", "VIP", "V001", "V002");
            Column(run, "BusinessManFilter", "营业员编号", "B01");
            // The payment token is registered because the report pivots payment amounts.
            run.Placeholders("#付款方式#");

            DataSet ds = run.Calculate("RptVipAddValue");

            Assert.Equal(new[] { "单号" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // Manual_ID and Payment become inline LIKE patterns with %. Posted 1 is compared
            // through ISNULL(A.Posted,0), and the pivot sums pm.Amount.
            ReportRun.Has(ReportRun.Received(), "= C02", "= V002", "= B01",
                "WHERE A.BuisnessManID = [营业员编号]", "WHERE A.Vip = VIP", "AND A.Manual_ID LIKE '%M01%'", "AND A.Payment LIKE '%P1%'",
                "AND ISNULL(A.Posted,0) = 1", "AND A.VipAddValue_Date >= '2023-03-01'", "AND A.PostedDate <= '2023-03-31'",
                "PIVOT (  sum(pm.Amount)", "max(0) as NoField", "LEFT JOIN ##");
        }

        [Fact]
        public void RptVipAddValue_GetWhereString_OnAFreshReport_KeepsOnlyUnpostedTopUps()
        {
            // Run calls GetWhereString by name on a run with no conditions, and its result is cast
            // to string.
            string where = (string)new ReportRun().Run("RptVipAddValue", "GetWhereString");

            // Only CR and LF are trimmed, so the leading space before AND must stay in the
            // expected text. With no conditions set, the clause keeps unposted top-ups (Posted 0).
            Assert.Equal(" AND ISNULL(A.Posted,0) = 0", where.Trim('\r', '\n'));
        }

        [Fact]
        public void RptWMS_ShelfAccounts_UnionsShelfMovesOfTheWarehouseAndShelf()
        {
            // There are no output items here; the report returns fixed columns driven by scalar
            // conditions alone.
            ReportRun run = new ReportRun()
                .Other("DateBegin", "2023-03-01")
                .Other("DateEnd", "2023-03-31")
                .Other("Warehouse_No", "W01")
                .Other("ShelfNo", "SH01")
                .Other("Goods_No", "G01");

            DataSet ds = run.Calculate("RptWMS_ShelfAccounts");

            // __SizeClass__ leads the fixed columns, and the per-size columns such as S10 follow
            // later.
            Starts(ds.Tables["ReportData"], "__SizeClass__", "发生日期", "仓库编号", "仓库名称", "操作类型", "单据类型");
            Assert.Contains("S10", ReportRun.Columns(ds.Tables["ReportData"]));
            // SizeClass has exactly these three columns, in this order.
            Assert.Equal(new[] { "SizeClass", "FieldName", "Size" }, ReportRun.Columns(ds.Tables["SizeClass"]));
            // DateEnd gets " 23:59:59" appended so the whole last day counts. Warehouse, shelf and
            // goods numbers are exact quoted matches, and the sources are combined with Union.
            ReportRun.Has(ReportRun.Received(), "and a.[UpDate]>= '2023-03-01'", "and a.DownDate <= '2023-03-31 23:59:59'",
                "and a.PdStock_Date>= '2023-03-01'", "and w.Warehouse_No = 'W01'", "and d.ShelfNo= 'SH01'", "and b.Goods_No = 'G01'",
                "N'移库下架' AS N'单据类型'", "Union");
        }

        [Fact]
        public void RptCostSummary_SumsThePeriodsCostMovesPerGoods()
        {
            ReportRun run = new ReportRun()
                .OutItem("g.Brand", "品牌", true)
                .Other("CostAccountNo", "CA01")
                .Other("HCostDate", "2023-03-31");

            DataSet ds = run.Calculate("RptCostSummary");

            // The g.Brand output item is expected right after the three fixed goods columns and
            // before the period columns.
            Starts(ds.Tables["ReportData"], "货号", "品名", "吊牌价", "品牌", "期初$数量", "期初$成本额", "期初$成本单价");
            Assert.Contains("本期结存$成本单价", ReportRun.Columns(ds.Tables["ReportData"]));
            // CostAccountNo and HCostDate are expected as parameters with their text unchanged.
            // Brand is appended to the GROUP BY after the fixed columns.
            ReportRun.Has(ReportRun.Received(), "@CostAccountNo = CA01", "@HCostDate = 2023-03-31",
                "AND a.Type=3 AND a.BillType=1 AND c.Mathod IN ('自营','专柜')", "GROUP BY a.Goods_No,g.Goods_Name,g.UnitPrice,期初$成本单价,本期结存$成本单价,  g.Brand");
        }

        [Fact]
        public void RptShopLoadOut_Vertical_ListsOneRowPerSizeOfTheFilteredShops()
        {
            // IsVertical "true" asks for the vertical layout. FilterCustomerIn and
            // FilterCustomerOut enable the two customer filters.
            ReportRun run = new ReportRun()
                .OutItem("a.ShopToutID", "单号", true)
                .Filter("CustomerFilterIn", "C01", "C02")
                .Filter("CustomerFilterOut", "C03", "C04")
                .Filter("GoodsFilter", "G01", "G02")
                .Other("IsVertical", "true")
                .Other("FilterCustomerIn", "true")
                .Other("FilterCustomerOut", "true")
                .Other("DateBegin", "2023-03-01")
                .Other("Posted", "1");
            run.Placeholders("#尺码#");

            DataSet ds = run.Calculate("RptShopLoadOut");

            // In vertical form the result has a single 尺码 column instead of one column per size.
            Assert.Equal(new[] { "单号", "尺码" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // The In filter is expected on a.TinShop and the Out filter on a.ToutShop. Sizes are
            // unpivoted through CAST('S10' …) and joined to vGoodsSize, and size plus display
            // index join the GROUP BY.
            ReportRun.Has(ReportRun.Received(), "= C02", "= C04", "= G02", "where ID=a.TinShop", "where ID=a.ToutShop",
                "CAST('S10' AS VARCHAR(5)) as Size", "AND a.Tout_Date >= @DateBegin", "@Posted = 1",
                "GROUP BY  a.ShopToutID, vgz.Size, vgz.DisplayIndex", "LEFT JOIN vGoodsSize vgz");
        }

        [Fact]
        public void RptShopLoadOut_RetailPrice_TakesTheShopsFromTheBillData()
        {
            // FilterCustomerOut is "false" and no customer filter is given.
            ReportRun run = new ReportRun()
                .OutItem("a.Goods_No", "货号", true)
                .OutItem("SUM(a.UnitPrice*a.Quantity)", "零售额", false)
                .Filter("GoodsFilter", "G01", "G02")
                .Other("FilterCustomerOut", "false");

            run.Calculate("RptShopLoadOut");

            // With that setup, the expected SQL collects the shops from ToutShop of the bills into
            // a ## temp table.
            ReportRun.Has(ReportRun.Received(), "SELECT DISTINCT ToutShop AS [Customer_ID] INTO ##", "= G02");
        }

        [Fact]
        public void RptCardDetailGoods_AddsCardTopUpsAndCardUseToTheSales()
        {
            // Payment is passed as an already quoted list, not as single values.
            ReportRun run = new ReportRun()
                .OutItem("G.Goods_Name", "品名", true)
                .Filter("CustomerFilter", "C01", "C02")
                .Other("Payment", "'现金','储值卡'")
                .Other("DateBegin", "2023-03-01")
                .Other("DateEnd", "2023-03-31");

            DataSet ds = run.Calculate("RptCardDetailGoods");

            Assert.Equal(new[] { "店铺", "日期", "单号", "VIP卡号", "交易号", "货号", "品名", "数量", "生意额", "增提实收金额",
                "增提面值金额", "礼金券", "积分抵减金额", "提货金额", "销售额" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // The SQL is read once and reused for every fragment below.
            string sql = ReportRun.Received();
            // The payment list is expected with '-1' placed before the given names. Check dates
            // use Short and BETWEEN, and DepositTime gets " 0:00:00" appended. Top-ups and card
            // use are tagged 5 and 4 in their SELECTs.
            ReportRun.Has(sql, "= C02", "WHERE RP.PaymentName IN ('-1','现金','储值卡')", "[ReadRec] = 1",
                "AND A.CHECKDATE BETWEEN '" + Short(2023, 3, 1) + "' AND '" + Short(2023, 3, 31) + "'",
                "SELECT 5,CardID", "FROM DepositCard a", "AND DepositTime >= '" + Short(2023, 3, 1) + " 0:00:00'",
                "SELECT 4,CARDID", "FROM  DepositCardUse A", "-(ISNULL(提货金额,0))");
        }

        [Fact]
        public void RptVipBalance_ListsTheBalanceOfTheShopsCards()
        {
            // DateCardBegin, YearBegin and MonthEnd filter the cards by issue date and by birth
            // year and month.
            ReportRun run = new ReportRun()
                .OutItem("A.卡号", "卡号", true)
                .OutItem("SUM(A.余额)", "余额", false)
                .Filter("CustomerVipFilter", "V001", "V002")
                .Other("DateBegin", "2023-03-01")
                .Other("DateEnd", "2023-03-31")
                .Other("Customer_ID", "C01")
                .Other("DateCardBegin", "2022-01-01")
                .Other("YearBegin", "1980")
                .Other("MonthEnd", "6");

            DataSet ds = run.Calculate("RptVipBalance");

            Assert.Equal(new[] { "卡号", "余额" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // @EndDate takes DateBegin (3/1), while top-ups are counted from the next day (3/2),
            // so the opening balance and the period do not overlap. Check dates end at 23:59:59 of
            // DateEnd. Customer_ID is quoted, and the year and month are bare numbers.
            ReportRun.Has(ReportRun.Received(), "= V002", "AND (Customer_ID = 'C01'", "AND A.BegainDate >= '2022-01-01'",
                "and DatePart(year,BirthDate) >= 1980", "and DatePart(month,BirthDate) <= 6",
                "@EndDate = '" + Short(2023, 3, 1) + "'", "A.VipAddValue_Date>='" + Short(2023, 3, 2) + "'",
                "b.CheckDate<='" + Short(2023, 3, 31) + " 23:59:59'", "SET [余额]=ISNULL(期初余额,0)",
                "b.CheckDate>='" + Short(2023, 3, 1) + "' and b.CheckDate<='" + Short(2023, 3, 31) + " 23:59:59'");
        }

        [Fact]
        public void RptVipBalance_WithoutOtherFilter_ListsTheBalanceOfTheCards()
        {
            // With only the VIP filter and no other conditions, ReportData still holds just the
            // output column.
            ReportRun run = new ReportRun().OutItem("A.卡号", "卡号", true).Filter("CustomerVipFilter", "V001", "V002");

            Assert.Equal(new[] { "卡号" }, ReportRun.Columns(run.Calculate("RptVipBalance").Tables["ReportData"]));
        }

        [Fact]
        public void RptVipBalance_GetSecondDetail_ListsOneCardsMovements()
        {
            // Run passes the card and the two dates to GetSecondDetail and casts the result to
            // DataTable.
            DataTable dt = (DataTable)new ReportRun().Run("RptVipBalance", "GetSecondDetail", "V001", "2023-03-01", "2023-03-31");

            Assert.Equal(new[] { "VIP卡号", "VIP姓名", "单据编号", "日期", "业务类型", "本次金额", "充值面额", "余额" }, ReportRun.Columns(dt));
            // Each movement source is filtered on the card. The closing-balance row is inserted
            // with the end date as Short and zero amounts.
            ReportRun.Has(ReportRun.Received(), "@Vip = 'V001'", "@EndDate = '" + Short(2023, 3, 1) + "'", "AND A.VIP = 'V001'",
                "AND A.TurnOutCard = 'V001'", "AND A.TurnInCard = 'V001'", "VALUES('V001',NULL,2,'" + Short(2023, 3, 31) + "','期末余额',0,0)");
        }

        [Fact]
        public void VipIntegral_SumsThePointsOfTheFilteredCards()
        {
            // Condition keys such as dateBegin and customer_id are passed in the casing this
            // report uses.
            ReportRun run = new ReportRun()
                .OutItem("a.VIP", "卡号", true)
                .Filter("CustomerFilter", "C01", "C02")
                .Filter("CustomerFilter2", "C03", "C04")
                .Other("HasVipFilter", "1")
                .Other("dateBegin", "2023-03-01")
                .Other("dateEnd", "2023-03-31")
                .Other("Dowintegral", "100")
                .Other("customer_id", "C01")
                .Other("PosReportVipFilterRule", "2")
                .Other("dateInputBegin", "2022-01-01");
            // SingleCondition has two columns. The row ("vip", "V00") is expected as the pattern
            // LIKE '%V00%'.
            run.Table("SingleCondition", "ID", "Data").Rows.Add("vip", "V00");
            Column(run, "Sex", "Sex", "女");

            DataSet ds = run.Calculate("VipIntegral");

            // This report's data is read from the first table by index rather than from
            // ReportData.
            Starts(ds.Tables[0], "卡号", "上期积分", "本期积分", "积分换购", "积分转入", "积分转出", "零售订单积分", "累计积分", "占比");
            // Dowintegral 100 becomes ">=100". customer_id and dateInputBegin pass as parameters,
            // and points come from exec p_VipGetIntegral.
            ReportRun.Has(ReportRun.Received(), "= C02", "= C04", "= 女", "AND a.VIP LIKE '%V00%'", "WHERE Sex=a.Sex",
                "And OriginalCustomer = @Customer_ID", "@Customer_ID = C01", "@InputDateBegin = 2022-01-01",
                "exec p_VipGetIntegral", "@BeginDate = 2023-03-01", "where ID=Customer_ID", ">=100",
                "left join (select VIP, sum(IntegralAmount) as IntegralAmount from ");
        }

        [Fact]
        public void RptAgentPuReturn_Vertical_ListsOneRowPerSizeOfTheReturns()
        {
            // IsVertical is "True" with a capital T here; the vertical layout is still expected.
            ReportRun run = new ReportRun()
                .OutItem("a.PuReturnID", "单号", true)
                .Filter("GoodsFilter", "G01", "G02")
                .Filter("WarehouseFilter", "W01", "W02")
                .Other("IsVertical", "True")
                .Other("IsAgent", "1")
                .Other("JiZhang", "1")
                .Other("BillDateBegin", "2023-03-01")
                .Other("PostUser", "u1");
            run.Placeholders("#尺码#");

            DataSet ds = run.Calculate("RptAgentPuReturn");

            // In vertical form __SizeClass__ follows 尺码.
            Assert.Equal(new[] { "单号", "尺码", "__SizeClass__" }, ReportRun.Columns(ds.Tables["ReportData"]));
            Assert.NotNull(ds.Tables["SizeClass"]);
            // Flags and dates are inlined as quoted literals, and PostUser becomes a LIKE pattern.
            // HAVING drops sizes whose sum is 0.
            ReportRun.Has(ReportRun.Received(), "= G02", "= W02", "and a.IsAgent ='1'", "and a.JiZhang ='1'", "and a.Receipt_Date >='2023-03-01'",
                "and a.PostUser like '%u1%'", "CAST('S10' AS VARCHAR(5)) as Size", "HAVING SUM(S10) <> 0", "LEFT JOIN vGoodsSize vgz");
        }

        [Fact]
        public void RptAgentPurenotice1_ListsTheSizesOfTheAgentsNotices()
        {
            ReportRun run = new ReportRun()
                .OutItem("a.PurenoticeID", "单号", true)
                .Filter("GoodsFilter", "G01", "G02")
                .Filter("WarehouseFilter", "W01", "W02")
                .Other("Posted", "1")
                .Other("IsAgent", "1")
                .Other("BillDateEnd", "2023-03-31")
                .Other("BillNo", "PN01");
            run.Placeholders("#尺码#");

            DataSet ds = run.Calculate("RptAgentPurenotice1");

            // Without IsVertical, sizes spread into columns S1…S10 after the output item.
            Starts(ds.Tables["ReportData"], "单号", "S1");
            Assert.Contains("S10", ReportRun.Columns(ds.Tables["ReportData"]));
            // BillNo becomes a LIKE on PurenoticeID, and each size column is ISNULL(SUM(…),0).
            ReportRun.Has(ReportRun.Received(), "= G02", "= W02", "and a.Posted='1'", "and a.Esti_Date <='2023-03-31'", "and a.PurenoticeID like '%PN01%'",
                "FROM Purenotice a", "ISNULL(SUM(a.S10),0) AS 'S10'");
        }

        [Fact]
        public void RptXQ_1589_TotalsCreditAndReceivablesOfTheShops()
        {
            ReportRun run = new ReportRun()
                .OutItem("CT.Customer_Na", "客户名称", true)
                .Filter("CustomerFilter", "C01", "C02");

            DataSet ds = run.Calculate("RptXQ_1589");

            // The customer name output item is followed by eight fixed credit and balance columns.
            Assert.Equal(new[] { "客户名称", "客户编号", "客户简称", "固定信用额", "短期信用额", "应追合计", "可发金额", "可用余额", "箱可用余额" },
                ReportRun.Columns(ds.Tables["ReportData"]));
            // Balances come from p_GetCustomerAccount and short-term credit from a join to
            // CreditShortExec.
            ReportRun.Has(ReportRun.Received(), "= C02", "EXECUTE p_GetCustomerAccount", "LEFT JOIN [CreditShortExec] B",
                "GROUP BY  CT.Customer_Na,A.Customer_ID,CT.Abbrev,CT.Credit");
        }

        [Fact]
        public void RptSpromoCheckL_ListsTheFranchiseChecksWithTheirPromotions()
        {
            // CheckTimeBegin carries a date and a time. Only its time part is used.
            ReportRun run = new ReportRun()
                .OutItem("a.CheckID", "单号", true)
                .OutItem("sp.SPromoName", "促销", true)
                .Filter("CustomerFilter", "C01", "C02")
                .Filter("GoodsFilter", "G01", "G02")
                .Other("CheckDateBegin", "2023-03-01")
                .Other("PostedDateEnd", "2023-03-31")
                .Other("CheckTimeBegin", "2023-03-01 09:30:00")
                .Other("Posted", "1")
                .Other("CheckID", "CK01");

            DataSet ds = run.Calculate("RptSpromoCheckL");

            Assert.Equal(new[] { "单号", "促销", "__SizeClass__" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // The check time is compared as CONVERT style 108 text ('09:30:00'), so it applies on
            // every day in range. The other conditions are inlined literals.
            ReportRun.Has(ReportRun.Received(), "= C02", "= G02", "AND A.CheckDate >= '2023-03-01'", "AND A.PostedDate <= '2023-03-31'",
                "CONVERT(varchar(8),a.CheckTime,108)>='09:30:00'", "AND ISNULL(A.Posted,0) = 1", "AND A.CheckID LIKE '%CK01%'",
                "FROM [CheckL] a", "LEFT JOIN dbo.SPromoEx sp");
        }

        [Fact]
        public void RptShopBalance_Vertical_ListsOneRowPerSizeOfTheSettlements()
        {
            ReportRun run = new ReportRun()
                .OutItem("a.BalanceID", "单号", true)
                .Filter("CustomerFilter", "C01", "C02")
                .Filter("GoodsFilter", "G01", "G02")
                .Other("IsVertical", "true")
                .Other("DateEnd", "2023-03-31")
                .Other("BillID", "BL01");
            run.Placeholders("#尺码#");

            DataSet ds = run.Calculate("RptShopBalance");

            Assert.Equal(new[] { "单号", "尺码" }, ReportRun.Columns(ds.Tables["ReportData"]));
            Assert.NotNull(ds.Tables["SizeClass"]);
            // DateEnd stays a parameter with "<=". BillID is wrapped in % as in the WMS reports.
            ReportRun.Has(ReportRun.Received(), "= C02", "= G02", "where Type=2", "AND a.Balance_Date <= @DateEnd", "@BillID = %BL01%",
                "CAST('S10' AS VARCHAR(5)) as Size", "GROUP BY  a.BalanceID, vgz.Size, vgz.DisplayIndex");
        }

        [Fact]
        public void RptWMS_ShelfDownAdviceTrack_ComparesAdviceAssignAndShelfDownPerSize()
        {
            ReportRun run = new ReportRun()
                .OutItem("Goods.Brand", "品牌", false)
                .Filter("WarehouseFilter", "W01", "W02")
                .Filter("GoodsFilter", "G01", "G02")
                .Other("Manual_ID", "M01")
                .Other("BillID", "SDA01")
                .Other("Status", "1")
                .Other("BeginDate", "2023-03-01")
                .Other("EndDate", "2023-03-31");

            DataSet ds = run.Calculate("RptWMS_ShelfDownAdviceTrack");

            Starts(ds.Tables["ReportData"], "仓库编号", "仓库名称", "下架建议单号");
            Assert.Contains("品牌", ReportRun.Columns(ds.Tables["ReportData"]));
            Assert.Contains("下架差异数$S10", ReportRun.Columns(ds.Tables["ReportData"]));
            Assert.NotNull(ds.Tables["SizeClass"]);
            // BeginDate stays 03/01/2023, but EndDate 2023-03-31 is expected as 04/01/2023. Each
            // size difference is computed as the C sum minus the A sum.
            ReportRun.Has(ReportRun.Received(), "= W02", "= G02", "AND ISNULL(A.Flag,0) = 1", "AND T.ShelfDownAdviceID LIKE '%SDA01%'",
                "AND T.Manual_ID LIKE '%M01%'", "@BeginDate = 03/01/2023 00:00:00", "@EndDate = 04/01/2023 00:00:00",
                "SUM(ISNULL(CS10,0)) - SUM(ISNULL(AS10,0)) As DS10");
        }

        [Fact]
        public void Rpt_SupplyInfo_ListsTheFilteredSuppliers()
        {
            ReportRun run = new ReportRun()
                .OutItem("a.Supply_No", "供应商编号", true)
                .OutItem("e.Company_Name", "公司", true)
                .Filter("SupplyFilter", "S01", "S02");

            DataSet ds = run.Calculate("Rpt_SupplyInfo");

            Assert.Equal(new[] { "供应商编号", "公司" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // Both supplier filter values reach the SQL, and the ORDER BY follows the output items
            // in order.
            ReportRun.Has(ReportRun.Received(), "= S01", "= S02", "where ID=a.Supply_No", "LEFT JOIN Company e on e.Company_ID=a.Company_ID",
                "ORDER BY  a.Supply_No, e.Company_Name");
        }

        [Fact]
        public void RptAgentDiffTrack_ListsReceivedAgainstSourceQuantities()
        {
            // There are no output items, so the result has fixed columns only. InUser and OutUser
            // act as receiver and sender patterns.
            ReportRun run = new ReportRun()
                .Other("BillNo", "PR01")
                .Other("BillDateBegin", "2023-03-01")
                .Other("BillDateEnd", "2023-03-31")
                .Other("InUser", "W01")
                .Other("OutUser", "S01");

            DataSet ds = run.Calculate("RptAgentDiffTrack");

            Assert.Equal(new[] { "单据名称", "差异单号", "手工单号", "单据日期", "收货方编号", "收货方名称", "发货方编号", "发货方名称",
                "货号", "货品名称", "颜色", "颜色说明", "内长", "尺码", "原数", "实数", "差异数" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // Each of InUser and OutUser is expected as a LIKE on two column pairs:
            // warehouse/supplier and TinShop/ToutShop.
            ReportRun.Has(ReportRun.Received(), "a.PureceiptID LIKE '%PR01%'", "AND a.Receipt_Date>='2023-03-01' AND a.Receipt_Date<='2023-03-31'",
                "AND a.Warehouse_No LIKE '%W01%' AND a.Supply_No LIKE '%S01%'", "AND d.TinShop LIKE '%W01%' AND d.ToutShop LIKE '%S01%'",
                "vgz.fieldname='S10'");
        }
    }
}
