/*
 * Runs the group 5 reports the way the host does, building each ReportRun with chained OutItem,
 * Placeholders, Filter, Other and Table calls. Each test then checks the comma-joined captions of
 * the first returned table and the SQL fragments that ReportRun.Has finds in ReportRun.Received.
 * Filter rows appear as "@P0 = value" entries, so the second value of each filter is checked.
 * Several tests reuse one run: Set changes a single option, and the test calculates again to cover
 * the other size layout. A few tests read StandInServer.Snapshot to check a command's name,
 * parameters or parameter types directly.
 */
using System;
using System.Data;
using Dorvitec.DB;
using SqlServer.StandIn;
using Torvoza.Common.Dal;
using Xunit;

namespace ReportBusiness.Tests
{
    /// <summary>
    /// 第 5 组报表:如 ReportHost 一样运行,核对返回的列与条件值到达替代品收到的 T-SQL
    /// (RptBarcode 由 HostPathTests 覆盖)
    /// </summary>
    public class Group5Tests
    {
        #region 辅助

        /// <summary>
        /// 改 OtherFilter 的一项
        /// </summary>
        private static ReportRun Set(ReportRun run, string id, string data)
        {
            // The option must already exist: an absent ID gives an empty Select result, and
            // indexing it throws. Only the first matching row is changed. The ID is pasted into
            // the filter expression, so it must not contain a quote. The run is returned so
            // Calculate can be chained on.
            run.Conditions.Tables["OtherFilter"].Select("ID = '" + id + "'")[0]["Data"] = data;
            return run;
        }

        private static string Columns(DataSet ds)
        {
            // Only the first table is read, and joining keeps caption order, so one string
            // comparison checks both count and order.
            return string.Join(",", ReportRun.Columns(ds.Tables[0]));
        }

        private static string Sizes(string prefix)
        {
            string[] names = new string[10];
            // The names run from S1 to S10 with the prefix in front. Sizes("库存$") gives
            // "库存$S1,…,库存$S10", and Sizes("") gives "S1,…,S10".
            for (int i = 0; i < names.Length; i++) names[i] = prefix + "S" + (i + 1);
            return string.Join(",", names);
        }

        #endregion

        [Fact]
        public void RptVipGradeChangeList_ListsTheCardsDowngradesInTheDates()
        {
            // The report adds VIP卡号 and 降级日期 ahead of the asked item. The begin date is expected
            // in full DateTime text, while the end date is the short date followed by 23:59:59, so
            // the whole last day is included.
            ReportRun run = new ReportRun().OutItem("V.VIPName", "会员姓名", true).Filter("CustomerVIPFilter", "V001", "V002")
                .Other("dateBegin", "2024-01-01").Other("dateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptVipGradeChangeList");

            Assert.Equal("VIP卡号,降级日期,会员姓名", Columns(ds));
            ReportRun.Has(ReportRun.Received(), "@P0 = V002", "Where a.Remark='降级'", "GROUP BY  V.VIPName ,A.VIP ,A.ChangeDate",
                string.Format("AND A.ChangeDate >= '{0}'", new DateTime(2024, 1, 1)),
                string.Format("AND A.ChangeDate <= '{0} 23:59:59'", new DateTime(2024, 1, 31).ToShortDateString()));
        }

        [Fact]
        public void RptSpromoCheck_FiltersTheChecks_AndJoinsThePromotionForItsDates()
        {
            // The #尺码# placeholder between two items expands in place to S1 to S10, and
            // __SizeClass__ is appended last. The CheckTime options are compared as time of day
            // through CONVERT style 108.
            ReportRun run = new ReportRun().OutItem("a.Goods_No", "货号", true).Placeholders("#尺码#").OutItem("SPX.SPROMO_Date", "生效日期", true)
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2")
                .Other("CheckDateBegin", "2024-02-01").Other("CheckDateEnd", "2024-02-29").Other("PostedDateBegin", "2024-02-02")
                .Other("PostedDateEnd", "2024-03-01").Other("CheckTimeBegin", "2024-02-01 09:30:00").Other("CheckTimeEnd", "2024-02-01 21:00:00")
                .Other("Posted", "1").Other("CheckID", "CK88").Other("PostUser", "Ann");

            DataSet ds = run.Calculate("RptSpromoCheck");

            Assert.Equal("货号," + Sizes("") + ",生效日期,__SizeClass__", Columns(ds));
            Assert.True(ds.Tables.Contains("SizeClass"));
            ReportRun.Has(ReportRun.Received(), "@P0 = C02", "@P0 = G2", "AND A.CheckDate >= '2024-02-01'", "AND A.CheckDate <= '2024-02-29'",
                "AND A.PostedDate >= '2024-02-02'", "AND A.PostedDate <= '2024-03-01'", "CONVERT(varchar(8),a.CheckTime,108)>='09:30:00'",
                "CONVERT(varchar(8),a.CheckTime,108)<='21:00:00'", "AND ISNULL(A.Posted,0) = 1", "A.CheckID LIKE '%CK88%'",
                "A.PostUser LIKE '%Ann%'", "LEFT JOIN dbo.SPromoEx SPX on SPX.SPromoID = (SELECT MIN(cs.SPromoID) FROM ");
        }

        [Fact]
        public void RptSorting_FiltersTheBills_InBothSizeLayouts()
        {
            ReportRun run = new ReportRun().OutItem("a.SortingID", "配货单号", true).Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false)
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2").Filter("WarehouseFilter", "W01", "W02")
                .Other("IsVerticalSize", "0").Other("Posted", "1").Other("Flag", "0").Other("BillDateBegin", "2024-03-01")
                .Other("BillDateEnd", "2024-03-31").Other("PostedDateBegin", "2024-03-02").Other("PostedDateEnd", "2024-04-01")
                .Other("BillNo", "SO12").Other("PostUser", "Bob");
            // Eight tick options, chk1 to chk8, are set in this order. The clauses they produce
            // are checked together below, so changing any tick changes the expected text.
            string[] ticks = { "true", "true", "false", "false", "true", "true", "false", "true" };
            for (int i = 0; i < ticks.Length; i++) run.Other("chk" + (i + 1), ticks[i]);

            Assert.Equal("配货单号," + Sizes("") + ",数量,__SizeClass__", Columns(run.Calculate("RptSorting")));
            ReportRun.Has(ReportRun.Received(), "@P0 = C02", "@P0 = G2", "@P0 = W02", "and a.Posted='1'", "and a.Flag='0'",
                "and a.Sorting_Date >='2024-03-01'", "and a.Sorting_Date<='2024-03-31'", "and a.PostedDate>='2024-03-02'",
                "and a.PostedDate<='2024-04-01'", "and a.SortingID like '%SO12%'", "and a.PostUser like '%Bob%'",
                "and ( a.DP_Flag=1 ) and ( a.Exchange=1 or a.Exchange=0 )", "and a.[Type] in ('期货','补货')");

            // Only IsVerticalSize changes on the same run. The vertical layout puts 尺码 in place of
            // the size columns and drops __SizeClass__.
            Assert.Equal("配货单号,尺码,数量", Columns(Set(run, "IsVerticalSize", "1").Calculate("RptSorting")));
            ReportRun.Has(ReportRun.Received(), "INNER JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No", "A.Size As 尺码");
        }

        [Fact]
        public void RptLogData_JoinsTheFilterTables_AndFiltersByTheOptions()
        {
            // There are no output items, and the report returns its own fixed columns. Each text
            // option is expected as a LIKE with % on both sides. The User option matches either
            // the user number or the user name.
            ReportRun run = new ReportRun().Other("dateBegin", "2024-04-01").Other("dateEnd", "2024-04-30 23:59:59").Other("PCID", "PC7")
                .Other("PCName", "FRONT").Other("IP", "10.0.0.").Other("LogTypeID", "2").Other("User", "9001").Other("BillNo", "CK01").Other("Message", "失败");
            run.Table("ModuleFilter", "Module").Rows.Add("零售");
            run.Table("ActionFilter", "Action").Rows.Add("登账");
            run.Table("SourceFilter", "Source").Rows.Add("POS");
            run.Table("LocationFilter", "Location").Rows.Add("上海");

            DataSet ds = run.Calculate("RptLogData");

            Assert.Equal("日志时间,计算机编号,计算机名称,IP,区域,日志类型,日志来源,用户编号,用户名称,模块名称,操作,单号,消息", Columns(ds));
            ReportRun.Has(ReportRun.Received(), "@P0 = 零售", "@P0 = 登账", "@P0 = POS", "@P0 = 上海", "m on m.Module=L.Module", "b on b.[Action]=L.[Action]",
                "c on c.Location=L.Location", "d on d.Source=L.Source", "AND L.LogTime >= '" + new DateTime(2024, 4, 1) + "'",
                "AND L.LogTime <= '" + new DateTime(2024, 4, 30, 23, 59, 59) + "'", "L.PcID like '%PC7%'", "L.PcName like '%FRONT%'",
                "L.IP like '%10.0.0.%'", "L.LogTypeID like '%2%'", "(L.UserNo = '9001' or r.UserName = '9001')", "L.BillNo like '%CK01%'", "L.Message like '%失败%'");

            // Once ModuleFilter has no rows, its join is left out, so an empty filter table
            // filters nothing.
            run.Conditions.Tables["ModuleFilter"].Rows.Clear();
            run.Calculate("RptLogData");
            Assert.DoesNotContain("m on m.Module=L.Module", ReportRun.Received());
        }

        [Fact]
        public void RptRechargeTurnCard_WithoutPostedDates_KeepsUnpostedBills()
        {
            // Only bill dates are given, so no PostedDate clause may appear. Posted=0 keeps
            // unposted bills through ISNULL(A.Posted,0) = 0.
            ReportRun run = new ReportRun().OutItem("A.RechargeTurnCardID", "单号", true).OutItem("SUM(A.Amount)", "金额", false)
                .Filter("CustomerFilter", "C01", "C02").Other("RechargeTurnCardID", "RT9").Other("Manual_ID", "M77")
                .Other("BillDateBegin", "2024-05-01").Other("BillDateEnd", "2024-05-31").Other("Posted", "0");

            DataSet ds = run.Calculate("RptRechargeTurnCard");

            Assert.Equal("单号,金额", Columns(ds));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "@P0 = C02", "WHERE Vo.OriginalCustomer = ID OR Vi.OriginalCustomer = ID", "A.rechargeTurnCardID LIKE '%RT9%'",
                "A.Manual_ID LIKE '%M77%'", "AND ISNULL(A.Posted,0) = 0", "A.RechargeTurnCard_Date >= '2024-05-01'", "A.RechargeTurnCard_Date <= '2024-05-31'");
            Assert.DoesNotContain("A.PostedDate", sql);
        }

        [Fact]
        public void RptRechargeTurnCard_GetWhereString_OnAFreshReport_HasNoCustomerOrDateFilter()
        {
            // With no options or filters at all, the WHERE text is only the posted clause. TrimEnd
            // drops the trailing whitespace before the exact comparison.
            string where = (string)new ReportRun().Run("RptRechargeTurnCard", "GetWhereString");

            Assert.Equal(" AND ISNULL(A.Posted,0) = 0", where.TrimEnd());
        }

        [Fact]
        public void RptWMS_PdStock_FiltersTheStockTakes_InBothSizeLayouts()
        {
            // Status=1 is expected as Posted = 1. The shelf filter is a table added with Table and
            // is matched on a.ShelfID.
            ReportRun run = new ReportRun().OutItem("a.PdStockID", "盘点单号", true).Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false)
                .Filter("GoodsFilter", "G1", "G2").Filter("WarehouseFilter", "W01", "W02").Other("PdStockID", "PD5").Other("Status", "1")
                .Other("BeginDate", "2024-06-01").Other("EndDate", "2024-06-30").Other("SizeVertical", "0");
            run.Table("ShelfFilter", "ShelfID").Rows.Add("SH1");

            Assert.Equal("盘点单号," + Sizes("") + ",数量,__SizeClass__", Columns(run.Calculate("RptWMS_PdStock")));
            ReportRun.Has(ReportRun.Received(), "@P0 = G2", "@P0 = W02", "@P0 = SH1", "WHERE ShelfID = a.ShelfID", "AND ISNULL(A.Posted,0) = 1",
                "AND A.PdStockID LIKE '%PD5%'", "AND A.PdStock_Date >= '" + new DateTime(2024, 6, 1) + "'", "AND A.PdStock_Date <= '" + new DateTime(2024, 6, 30) + "'");

            // In the vertical layout each size row takes its quantity from the matching size
            // column, checked here for S10.
            Assert.Equal("盘点单号,尺码,数量", Columns(Set(run, "SizeVertical", "1").Calculate("RptWMS_PdStock")));
            ReportRun.Has(ReportRun.Received(), ",SUM(S10) Quantity", "vgz.fieldname='S10'", "a.Size AS 尺码");
        }

        [Fact]
        public void RptCheckHasLowestPrice_PassesEachOptionAsAParameter()
        {
            // Every option is expected as a parameter line. Dates appear month first, and the text
            // options are wrapped in % for LIKE. Flag 0 appears as @Flag = 0.
            ReportRun run = new ReportRun().OutItem("lp.LowestPrice", "最低价", true).Placeholders("#尺码#")
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2")
                .Other("DateBegin", "2024-07-01").Other("DateEnd", "2024-07-31").Other("PostedDateBegin", "2024-07-02").Other("PostedDateEnd", "2024-08-01")
                .Other("InputDateBegin", "2024-06-30").Other("InputDateEnd", "2024-08-02").Other("BillID", "CK3").Other("Posted", "1")
                .Other("PostUser", "Ann").Other("Operator", "Bob").Other("Flag", "0");

            DataSet ds = run.Calculate("RptCheckHasLowestPrice");

            Assert.Equal("最低价," + Sizes("") + ",__SizeClass__", Columns(ds));
            ReportRun.Has(ReportRun.Received(), "@P0 = C02", "@P0 = G2", "@DateBegin = 07/01/2024", "@DateEnd = 07/31/2024", "@PostedDateBegin = 07/02/2024",
                "@PostedDateEnd = 08/01/2024", "@InputDateBegin = 06/30/2024", "@InputDateEnd = 08/02/2024", "@BillID = %CK3%", "@Posted = 1",
                "@PostUser = %Ann%", "@Operator = %Bob%", "@Flag = 0", "AND a.CheckDate >= @DateBegin", "AND ISNULL(a.Flag, 0) =  @Flag",
                "LEFT JOIN CustLowestPrice lp ON a.Customer_ID=lp.Customer_ID AND a.Goods_No=lp.Goods_No");
        }

        [Fact]
        public void RptOrderLogOweByBill_JoinsWarehouseStock_InBothSizeLayouts()
        {
            // The four placeholders become measure columns. The order filter is a table with one
            // row, OD1.
            ReportRun run = new ReportRun().OutItem("t1.OrderID", "订单号", true).OutItem("t1.Goods_No", "货号", true).Placeholders("#尺码#", "#数量#", "#仓库库存#", "#仓库可用库存#")
                .Filter("WarehouseFilter", "W01", "W02").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2")
                .Other("OrderType", "'期货','补货'").Other("IsVerticalSize", "1").Other("DateBegin", "2024-08-01").Other("DateEnd", "2024-08-31");
            run.Table("OrderFilter", "OrderID").Rows.Add("OD1");

            Assert.Equal("订单号,货号,尺码,订货$数量,配货未出$数量,出货$数量,逻辑欠数$数量,仓库库存$数量,仓库可用库存$数量", Columns(run.Calculate("RptOrderLogOweByBill")));
            string sql = ReportRun.Received();
            // DateEnd 2024-08-31 is expected as the exclusive bound Order_Date < '2024-09-01'. The
            // stock tables t2 and t3 are joined on goods and size.
            ReportRun.Has(sql, "@P0 = W02", "@P0 = C02", "@P0 = G2", "@P0 = OD1", "and ISNULL(a.Type, '') in ('期货','补货')", "and ISNULL(a.Mode, '') in ('期货','补货')",
                "and a.Order_Date >= '2024-08-01'", "and a.Order_Date < '2024-09-01'", "t2 on 1=1  and t2.Goods_No=t1.Goods_No and t2.Size=t1.Size",
                "t3 on 1=1  and t3.Goods_No=t1.Goods_No and t3.Size=t1.Size");
            // No #仓库… placeholder may be left in the SQL.
            Assert.DoesNotContain("#仓库", sql);

            // In the horizontal layout every measure spreads over S1 to S10. Only the start of the
            // caption list is checked.
            Assert.StartsWith("订单号,货号," + Sizes("订货$") + "," + Sizes("配货未出$"), Columns(Set(run, "IsVerticalSize", "0").Calculate("RptOrderLogOweByBill")));
            ReportRun.Has(ReportRun.Received(), "max(t2.S10) as 仓库库存$S10", "max(t3.Quantity) as 仓库可用库存$数量");
        }

        [Fact]
        public void RptStockByWarehouse_ReadsTheWarehouseStock_InBothSizeLayouts()
        {
            // IsVertical takes "False" or "True" text here. Cost prices come from p_GetCostPrice
            // joined by goods, and the company cost from t4 joined by goods and company.
            ReportRun run = new ReportRun().OutItem("t1.Warehouse_No", "仓库", true).OutItem("l.Location", "货位", true).Placeholders("#尺码#")
                .OutItem("SUM(t1.Total*co.CostPrice)", "实际成本金额", false).OutItem("SUM(t1.Total*t4.CostPrice)", "公司成本金额", false)
                .Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1", "G2").Other("IsShowNoQtyRecord", "0").Other("IsVertical", "False");

            Assert.Equal("仓库,货位," + Sizes("") + ",实际成本金额,公司成本金额,__SizeClass__", Columns(run.Calculate("RptStockByWarehouse")));
            ReportRun.Has(ReportRun.Received(), "@P0 = W02", "@P0 = G2", "EXEC p_GetCostPrice", " co on co.Goods_No=t1.Goods_No",
                "t4.Goods_No=t1.Goods_No and t4.Company_ID=t1.Company_ID", "having  ( isnull(sum(t1.S1),0)<>0");

            // The barcode item is added to the same run before the vertical calculation. It is
            // expected after the sums and is joined by size, while __SizeClass__ stays last.
            run.OutItem("bc.Barcode", "条形码", true);
            Assert.Equal("仓库,货位,尺码,实际成本金额,公司成本金额,条形码,__SizeClass__", Columns(Set(run, "IsVertical", "True").Calculate("RptStockByWarehouse")));
            ReportRun.Has(ReportRun.Received(), "p_GetColDataFromSizeNotDelete", "having  isnull(sum(t1.Total),0)<>0", "AND vgz.Size = bc.Size");
        }

        [Fact]
        public void RptStock_ReadsShopAndWarehouseStockAtTheEndDate_InBothSizeLayouts()
        {
            ReportRun run = new ReportRun().OutItem("t1.项目类型", "类型", true).OutItem("t1.项目编号", "编号", true).Placeholders("#尺码#", "#数量#")
                .OutItem("SUM(t1.库存$Total*t3.CostPrice)", "实际成本金额", false).OutItem("MIN(t1.第一次到货日期)", "第一次到货日期", false)
                .Filter("WarehouseFilter", "W01", "W02").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2")
                .Other("IsShowZeroStock", "0").Other("IsSizeVertical", "0").Other("EndDate", "2024-09-30");

            // The asked output items come before the expanded placeholders, followed by separate
            // 库存 and 在途库存 size blocks. The stock is read at EndDate.
            Assert.StartsWith("类型,编号,实际成本金额,第一次到货日期," + Sizes("库存$") + ",库存$数量," + Sizes("在途库存$"), Columns(run.Calculate("RptStock")));
            string sql = ReportRun.Received();
            // IsShowZeroStock=0 yields the WHERE that picks rows where both stock totals are zero.
            ReportRun.Has(sql, "@P0 = W02", "@P0 = C02", "@P0 = G2", "WHERE StockDate = '2024-09-30'", "select '店铺',a.Customer_ID", "select '仓库',a.Warehouse_No",
                " t3 on t3.Goods_No=t1.Goods_No", "set 第一次到货日期=b.FirstTime", "WHERE ISNULL(库存$Total,0) = 0 AND ISNULL(在途库存$Total,0) = 0");

            // The vertical layout adds further per-row quantities: 库存合计, 可用库存 and 占用数.
            Assert.Equal("类型,编号,实际成本金额,第一次到货日期,尺码,库存$数量,在途库存$数量,库存合计$数量,可用库存$数量,占用数$数量", Columns(Set(run, "IsSizeVertical", "1").Calculate("RptStock")));
            ReportRun.Has(ReportRun.Received(), "LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No", "t1.Size=bar.Size", ", t1.Size, ds.DisplayIndex");
        }

        [Fact]
        public void RptPHZT_TracksTheSortingsOfTheTypes_AndKeepsTheStatusesAsked()
        {
            // The order-type and status lists are passed already quoted and are expected unchanged
            // inside IN. No output items are given, and the report returns its fixed columns.
            ReportRun run = new ReportRun().Filter("WarehouseFilter", "W01", "W02").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2")
                .Other("DateBegin", "2024-10-01").Other("DateEnd", "2024-10-31").Other("SortingType", "'期货','补货'").Other("Status", "'未审核','关注'");

            DataSet ds = run.Calculate("RptPHZT");

            Assert.StartsWith("配货单号,配货手工单号,仓库编号,仓库名称,客户编号,客户简称,方式,配货日期,审核日期,审核时间,制单人,审核人,完成,备注,订货单号,状态,出货单号", Columns(ds));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "@P0 = W02", "@P0 = C02", "@P0 = G2", "AND a.Type IN ('期货','补货')", "AND [状态] IN ('未审核','关注')",
                "set 状态='未完成' where 完成='未完成' and isnull(出货单号,'')<>''",
                "AND a.Sorting_Date >= '" + new DateTime(2024, 10, 1).ToShortDateString() + "'", "AND a.Sorting_Date <= '" + new DateTime(2024, 10, 31).ToShortDateString() + "'");
            // The run must contain no DELETE FROM.
            Assert.DoesNotContain("DELETE FROM", sql);
        }

        [Fact]
        public void RptCustomerRetailSpromo_PricesTheShopsStockedGoods()
        {
            ReportRun run = new ReportRun().Filter("GoodsFilter", "G1", "G2").Other("Customer_ID", "C01").Other("Date", "2025-07-15").Other("InStock", "true");

            DataSet ds = run.Calculate("RptCustomerRetailSpromo");

            Assert.Equal("店铺编号,店铺简称,货号,品名,渠道吊牌价,折扣,零售价,零售促销单", Columns(ds));
            // With a shop given, goods come from that shop's stock with a positive total, joined
            // to the goods filter table.
            ReportRun.Has(ReportRun.Received(), "@P0 = G2", "@Customer_ID = C01", "FROM Cstock A", "HAVING SUM(A.Quantity) > 0 AND A.Customer_Id = @Customer_ID",
                "SELECT A.ID FROM [", "INNER JOIN [", "] D ON  A.Goods_No = D.ID", "WHERE A.Customer_ID = @Customer_ID");
            // The predicate finds a received call to p_GetPriceByRetail whose @Customer_ID
            // parameter is C01.
            Assert.Contains(StandInServer.Snapshot(), delegate(ReceivedCommand c) { return c.CommandText == "p_GetPriceByRetail" && (string)c.Parameters["@Customer_ID"] == "C01"; });
        }

        [Fact]
        public void RptCustomerRetailSpromo_InStockWithoutShop_PricesTheFilteredGoods()
        {
            // Without Customer_ID the goods are taken from the filter table itself, joined as B on
            // Goods_No.
            ReportRun run = new ReportRun().Filter("GoodsFilter", "G1", "G2").Other("Date", "2025-07-15").Other("InStock", "true");

            Assert.Equal("店铺编号,店铺简称,货号,品名,渠道吊牌价,折扣,零售价,零售促销单", Columns(run.Calculate("RptCustomerRetailSpromo")));
            ReportRun.Has(ReportRun.Received(), "SELECT ID FROM [", "] B ON A.Goods_No = B.ID");
        }

        [Fact]
        public void SPromoEx7_GetGoodsRetailPrice_AnswersThePromotionAndPriceOfTheShopsGoodsThatDay()
        {
            // 替代品不存行,报表的逐货号循环走不到这里:按其调用者(RptCustomerRetailSpromo)的用法直接调用
            DataAccess da = new DataAccess();
            // Clearing first makes the call below the first entry of Snapshot.
            StandInServer.Clear();

            DataTable dt = SPromoEx7.GetGoodsRetailPrice(da, new DateTime(2025, 7, 15), "C01", "G1", string.Empty);

            Assert.Equal(new[] { "SPromoID", "RetailPrice" }, ReportRun.Columns(dt));
            ReceivedCommand received = StandInServer.Snapshot()[0];
            Assert.Equal("C01", received.Parameters["@Customer_ID"]);
            Assert.Equal("G1", received.Parameters["@Goods_No"]);
            Assert.Equal(new DateTime(2025, 7, 15), received.Parameters["@DateBegin"]);
            // The one-day window ends the next day: 2025-07-15 gives @DateEnd 2025-07-16.
            Assert.Equal(new DateTime(2025, 7, 16), received.Parameters["@DateEnd"]);
            // With an empty last argument, the command text carries no @Vip parameter.
            Assert.DoesNotContain("@Vip", received.CommandText);
        }

        [Fact]
        public void RptStockByCustomer_ReadsTheShopStock_InBothSizeLayouts()
        {
            ReportRun run = new ReportRun().OutItem("t1.Customer_ID", "店铺", true).Placeholders("#尺码#").OutItem("SUM(t1.Total*t3.CostPrice)", "实际成本金额", false)
                .OutItem("SUM(t1.Total*t4.CostPrice)", "公司成本金额", false).OutItem("MAX(vdp.DpPrice)", "渠道吊牌价", false)
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2").Other("IsShowNoQtyRecord", "0").Other("IsVertical", "False").Other("DateEnd", "2024-11-30");

            // As in the warehouse report, the horizontal layout keeps only rows with a nonzero
            // size sum. The 吊牌 price comes from vGoodsDpPrice joined by goods and shop.
            Assert.Equal("店铺," + Sizes("") + ",实际成本金额,公司成本金额,渠道吊牌价,__SizeClass__", Columns(run.Calculate("RptStockByCustomer")));
            ReportRun.Has(ReportRun.Received(), "@P0 = C02", "@P0 = G2", "WHERE StockDate = '2024-11-30'", "EXEC p_GetCostPrice", " t4 on t4.Goods_No=t1.Goods_No and t4.Company_ID=t1.Company_ID",
                "left join vGoodsDpPrice vdp on vdp.Goods_No=t1.Goods_No and vdp.Customer_ID=t1.Customer_ID", "having  ( isnull(sum(t1.S1),0)<>0");

            run.OutItem("bc.Barcode", "条形码", true);
            // Adding the barcode item and switching to vertical gives one 尺码 column, the barcode
            // joined by size, and a HAVING on the total.
            Assert.Equal("店铺,尺码,实际成本金额,公司成本金额,渠道吊牌价,条形码,__SizeClass__", Columns(Set(run, "IsVertical", "True").Calculate("RptStockByCustomer")));
            ReportRun.Has(ReportRun.Received(), "p_GetColDataFromSizeNotDelete", "having  isnull(sum(t1.Total),0)<>0", "AND vgz.Size = bc.Size");
        }

        [Fact]
        public void RptAttendance_FiltersTheEmployeesAttendanceInTheDates()
        {
            // The BuisnessManID option is expected as the @Employee parameter and is matched on
            // a.Employee.
            ReportRun run = new ReportRun().OutItem("a.Name", "姓名", true).OutItem("MIN(a.WorkTime)", "上班时间", false).Filter("CustomerFilter", "C01", "C02")
                .Other("BuisnessManID", "E007").Other("DateBegin", "2024-12-01").Other("DateEnd", "2024-12-31");

            DataSet ds = run.Calculate("RptAttendance");

            Assert.Equal("姓名,上班时间", Columns(ds));
            ReportRun.Has(ReportRun.Received(), "@P0 = C02", "@Employee = E007", "AND a.Employee = @Employee", "AND a.CheckWorkDate >='" + new DateTime(2024, 12, 1) + "'",
                "AND a.CheckWorkDate <='" + new DateTime(2024, 12, 31) + "'", "GROUP BY  a.Name");
        }

        [Fact]
        public void RptFICost_FiltersTheCostAccountsBills_ByDatesOnlyWhenGiven()
        {
            ReportRun run = new ReportRun().OutItem("A.BillID", "单号", true).OutItem("SUM(A.CostAmount)", "成本金额", false)
                .Other("BillType", "厂家来货").Other("CostAccount", "2025-01").Other("BeginDate", "2025-01-01").Other("EndDate", "2025-01-31");

            Assert.Equal("单号,成本金额", Columns(run.Calculate("RptFICost")));
            // BillType 厂家来货 is expected as Type 1 with BillType 1. EndDate 2025-01-31 becomes
            // @EndDate 02/01/2025 and is compared with <, so the last day is included.
            ReportRun.Has(ReportRun.Received(), "@CostAccountNo = 2025-01", "@BeginDate = 01/01/2025", "@EndDate = 02/01/2025", "WHERE A.Type = 1 AND A.BillType = 1",
                "AND A.CostIODate >= @BeginDate", "AND A.CostIODate < @EndDate");

            // The rows are in the order they were added: BillType, CostAccount, BeginDate,
            // EndDate. Removing index 3 before index 2 drops EndDate and then BeginDate, and
            // leaves both remaining indexes valid.
            run.Conditions.Tables["OtherFilter"].Rows.RemoveAt(3);
            run.Conditions.Tables["OtherFilter"].Rows.RemoveAt(2);
            Assert.Equal("单号,成本金额", Columns(Set(run, "BillType", "店铺损益").Calculate("RptFICost")));
            string sql = ReportRun.Received();
            // Without the date options only the cost account filters the bills, and no date
            // parameter may be sent.
            ReportRun.Has(sql, "@CostAccountNo = 2025-01", "AND A.CostAccountNo = @CostAccountNo");
            Assert.DoesNotContain("@BeginDate", sql);
            Assert.DoesNotContain("@EndDate", sql);
        }

        [Fact]
        public void RptAssignScalarBalance_BalancesTheQuotasOfTheWarehouse()
        {
            ReportRun run = new ReportRun().OutItem("Da.ColorID", "颜色", true).OutItem("a.OrderID", "订单号", true)
                .Filter("GoodsFilter", "G1", "G2").Filter("AssignScalarFilter", "AS1", "AS2").Other("Warehouse_No", "W01");

            DataSet ds = run.Calculate("RptAssignScalarBalance");

            Assert.Equal("仓库编号,仓库名称,额度编号,额度说明,货号,货品名称,颜色,订单号,分配数,配货未发货数,发货数,额度库存,额度可用库存", Columns(ds));
            // The warehouse is inline on both b1 and a. The color item adds de.ColorID and a join
            // on it, and the order item adds a.OrderID.
            ReportRun.Has(ReportRun.Received(), "@P0 = G2", "@P0 = AS2", "AND b1.Warehouse_No = 'W01'", "AND a.Warehouse_No = 'W01'", ",de.ColorID", "AND Da.ColorID = a.ColorID", ",a.OrderID");

            // 没有额度过滤表时不按额度过滤
            run.Conditions.Tables.Remove("AssignScalarFilter");
            Assert.Equal("仓库编号,仓库名称,额度编号,额度说明,货号,货品名称,颜色,订单号,分配数,配货未发货数,发货数,额度库存,额度可用库存", Columns(run.Calculate("RptAssignScalarBalance")));
            // After the table is removed, no = d.ID comparison may remain.
            Assert.DoesNotContain("= d.ID", ReportRun.Received());
        }

        [Fact]
        public void RptAssignScalarBalance_GetSecondDetail_ListsTheSortingsAndDeliveriesOfTheRow()
        {
            ReportRun run = new ReportRun().Other("Warehouse_No", "W01");

            // The arguments are the detail kind, quota, warehouse, goods, color, long and size.
            // The size names the column tested, de.[S3] > 0. Sortings that already have a delivery
            // are excluded.
            DataTable sorting = (DataTable)run.Run("RptAssignScalarBalance", "GetSecondDetail", "GetSortingDetail", "AS1", "W01", "G1", "BLK", "01", "S3");
            Assert.Equal("配货单号,仓库编号,仓库简称,手工单号,配货日期", string.Join(",", ReportRun.Columns(sorting)));
            ReportRun.Has(ReportRun.Received(), "FROM Sorting a", "AND sa.AssignScalarID='AS1' AND a.Warehouse_No = 'W01' AND b.Goods_No = 'G1'",
                "AND de.ColorID='BLK'AND de.Long='01'AND de.[S3] > 0", "AND NOT Exists( SELECT 1 FROM Delivery", "AND a.Customer_ID = ca.Customer_ID AND a.[Type] = ca.Mode");

            // Long and size are empty, and the SQL then has no de.Long clause. Deliveries of Type
            // 1 or 2 match on Mode instead of Type.
            DataTable delivery = (DataTable)run.Run("RptAssignScalarBalance", "GetSecondDetail", "GetDeliveryDetail", "AS1", "W01", "G1", "BLK", "", "");
            Assert.Equal("出货单号,仓库编号,仓库简称,手工单号,配货日期", string.Join(",", ReportRun.Columns(delivery)));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "FROM Delivery a", "(Type=1 OR Type=2)", "AND de.ColorID='BLK'", "AND a.Customer_ID = ca.Customer_ID AND a.[Mode] = ca.Mode");
            Assert.DoesNotContain("de.Long", sql);
        }

        [Fact]
        public void Rpt_BalanceDetail_ListsTheCardsBalanceAndMovementsToTheEndDate()
        {
            ReportRun run = new ReportRun().Other("DateEnd", "2025-02-28").Other("VIP", "V8801").Other("DateLast", "2025-01-31");

            DataSet ds = run.Calculate("Rpt_BalanceDetail");

            // The last caption is a single space. The first row is the opening balance, and the
            // second is the running balance dated at DateEnd.
            Assert.Equal("单据类型,日期,单号,金额, ", Columns(ds));
            Assert.Equal("上期余额", ds.Tables[0].Rows[0][0]);
            Assert.Equal("累计余额", ds.Tables[0].Rows[1][0]);
            Assert.Equal(new DateTime(2025, 2, 28), ds.Tables[0].Rows[1][1]);
            ReportRun.Has(ReportRun.Received(), "WHERE vip = 'V8801'", "AND saveDate = '2025-01-31'", "AND b.checkdate between '' and '2025-02-28'",
                "AND a.VIP   = 'V8801'", "INNER JOIN [checkl] b", "Where vav.VipAddValue_date between '' and '2025-02-28'", "and vav.VIP   = 'V8801'");
        }

        [Fact]
        public void RptPlan_ListsThePlanCostOfTheGoods()
        {
            ReportRun run = new ReportRun().OutItem("g.Goods_No", "货号", true).OutItem("MAX(p.CostPrice)", "计划成本价", false).Filter("GoodsFilter", "G1", "G2");

            DataSet ds = run.Calculate("RptPlan");

            Assert.Equal("货号,计划成本价", Columns(ds));
            // The plan is a LEFT OUTER JOIN, so every filtered goods row is listed whether or not
            // a plan row exists.
            ReportRun.Has(ReportRun.Received(), "@P0 = G2", "LEFT OUTER JOIN [plan] p ON g.Goods_no = p.Goods_No", "GROUP BY  g.Goods_No");
        }

        [Fact]
        public void RptPurchaseDiffProduce_ComparesPurchasesWithReceipts_InBothSizeLayouts()
        {
            ReportRun run = new ReportRun().OutItem("t1.Supply_No", "供应商", true).Placeholders("#尺码#", "#数量#", "#吊牌额#", "#结算额#")
                .Filter("GoodsFilter", "G1", "G2").Filter("SupplyFilter", "S01", "S02").Other("IsVertical", "0");

            Assert.StartsWith("供应商," + Sizes("采购$") + "," + Sizes("到货通知$"), Columns(run.Calculate("RptPurchaseDiffProduce")));
            string sql = ReportRun.Received();
            // Six bill sources feed the comparison. Owed 吊牌额 is the purchased amount minus the net
            // received amount, each multiplied by g.UnitPrice on its own.
            ReportRun.Has(sql, "@P0 = G2", "@P0 = S02", "from Purchase a", "from Arrival a", "from PuReceipt a", "from PuReturn a", "from shoptin a", "from Dealereturn a",
                "sum(t1.采购$数量*g.UnitPrice)-sum(t1.净收货$数量*g.UnitPrice) as 欠数$吊牌额", "SUM(-ISNULL(t1.净收货$S10,0)+ISNULL(t1.采购$S10,0)) 欠数$S10");
            // No bracketed difference may be multiplied by the price.
            Assert.DoesNotContain(")*g.UnitPrice", sql);

            Assert.StartsWith("供应商,尺码,采购$数量,到货通知$数量", Columns(Set(run, "IsVertical", "1").Calculate("RptPurchaseDiffProduce")));
            // The vertical layout joins DictSize by size class and field name, and groups by
            // supplier and size.
            ReportRun.Has(ReportRun.Received(), "INNER JOIN DictSize DS ON G.Size_Class=DS.Size_Class AND DS.FieldName='S10'", "GROUP BY  t1.Supply_No,t1.Size");
        }

        [Fact]
        public void RptPurchaseDiffProduce_GetSecondDetail_ListsTheBillsOfEachType()
        {
            string[][] types = { new[] { "Purchase", "采购单", "FROM Purchase a" }, new[] { "Arrival", "到货通知单号", "FROM Arrival a" },
                new[] { "PuReceipt", "厂家来货单号", "FROM PuReceipt a" }, new[] { "PuReturn", "采购退货单号", "FROM PuReturn a" } };
            foreach (string[] type in types)
            {
                // Each bill source is passed as the last argument after supplier, goods, color and
                // long.
                DataTable dt = (DataTable)new ReportRun().Run("RptPurchaseDiffProduce", "GetSecondDetail", "S01", "G1", "BLK", "01", type[0]);

                // This overload joins only the first two captions: Size_Class and the bill-number
                // caption of that source.
                Assert.Equal("Size_Class," + type[1], string.Join(",", ReportRun.Columns(dt), 0, 2));
                ReportRun.Has(ReportRun.Received(), type[2], "AND a.Supply_No = 'S01' AND b.Goods_No = 'G1' AND c.ColorID = 'BLK' AND c.Long = '01'");
            }
        }

        [Fact]
        public void RptWarePuRenotice_PassesEachOptionAsAParameter_InBothSizeLayouts()
        {
            ReportRun run = new ReportRun().OutItem("a.PurenoticeID", "通知单号", true).Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false)
                .Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1", "G2").Filter("SupplyFilter", "S01", "S02")
                .Other("DateBegin", "2025-03-01").Other("DateEnd", "2025-03-31").Other("PostedDateBegin", "2025-03-02").Other("PostedDateEnd", "2025-04-01")
                .Other("BillID", "PN4").Other("Posted", "1").Other("PostUser", "Ann");

            Assert.Equal("通知单号," + Sizes("") + ",数量,__SizeClass__", Columns(run.Calculate("RptWarePuRenotice")));
            // Each option is expected as a parameter line with month-first dates. BillID is
            // matched with LIKE @BillID.
            ReportRun.Has(ReportRun.Received(), "@P0 = W02", "@P0 = G2", "@P0 = S02", "@DateBegin = 03/01/2025", "@DateEnd = 03/31/2025", "@PostedDateBegin = 03/02/2025",
                "@PostedDateEnd = 04/01/2025", "@BillID = %PN4%", "@Posted = 1", "@PostUser = %Ann%", "AND a.Esti_Date >= @DateBegin", "AND a.PurenoticeID LIKE @BillID");

            // Other adds IsVertical to the existing run, which had no such option before. The
            // barcode becomes the last column and no __SizeClass__ follows.
            run.OutItem("bc.Barcode", "条形码", true).Other("IsVertical", "1");
            Assert.Equal("通知单号,尺码,数量,条形码", Columns(run.Calculate("RptWarePuRenotice")));
            ReportRun.Has(ReportRun.Received(), "CAST('S10' AS VARCHAR(5)) as Size", "HAVING SUM(S10) <> 0", "vgz.FieldName = a.Size", "AND A.Long = bc.Long AND vgz.Size = bc.Size");
        }

        [Fact]
        public void RptSortingTrack_TracksTheSortingsOfAnyTickedType()
        {
            // QH and BH are ticked, PH and MD are not, and the expected type list has only the two
            // ticked kinds. EndDate 2025-06-30 becomes @EndDate 07/01/2025, and PostEndDate moves
            // forward one day in the same way.
            ReportRun run = new ReportRun().OutItem("ct.Address", "地址", false).Filter("CustomerFilter", "C01", "C02").Filter("WarehouseFilter", "W01", "W02")
                .Other("SortingID", "SO55").Other("Mode", "1").Other("BeginDate", "2025-06-01").Other("EndDate", "2025-06-30")
                .Other("PostBeginDate", "2025-06-02").Other("PostEndDate", "2025-07-01").Other("QH", "true").Other("BH", "true").Other("PH", "false").Other("MD", "false");

            DataSet ds = run.Calculate("RptSortingTrack");

            Assert.StartsWith("店铺编号,店铺简称,仓库编号,仓库名称,地址,配货单$单号", Columns(ds));
            ReportRun.Has(ReportRun.Received(), "@P0 = C02", "@P0 = W02", "@BeginDate = 06/01/2025", "@EndDate = 07/01/2025", "@PostBeginDate = 06/02/2025",
                "@PostEndDate = 07/02/2025", "@SortingID = %SO55%", "AND a.SortingID LIKE @SortingID", "AND a.Type IN (N'期货',N'补货')");
            // Array.Find takes the first received command that has an @SortingID parameter.
            ReceivedCommand sorting = Array.Find(StandInServer.Snapshot(), delegate(ReceivedCommand c) { return c.Parameters.ContainsKey("@SortingID"); });
            // The bill-number pattern is sent as a non-Unicode string parameter.
            Assert.Equal(DbType.AnsiString, sorting.ParameterTypes["@SortingID"]);
        }

        [Fact]
        public void RptShopLoadIn_FiltersTheReceivingAndSendingShops_AndPricesWithoutThem()
        {
            // Two shop filter tables are given, one for receiving shops (matched on TinShop) and
            // one for sending shops (matched on ToutShop). Both are switched on by the
            // FilterCustomerIn and FilterCustomerOut options.
            ReportRun run = new ReportRun().OutItem("a.ShopTinID", "收货单号", true).Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false)
                .Filter("CustomerFilterIn", "C01", "C02").Filter("CustomerFilterOut", "C08", "C09").Filter("GoodsFilter", "G1", "G2")
                .Other("IsVertical", "1").Other("FilterCustomerOut", "1").Other("FilterCustomerIn", "1").Other("DateBegin", "2025-05-01").Other("DateEnd", "2025-05-31")
                .Other("PostedDateBegin", "2025-05-02").Other("PostedDateEnd", "2025-06-01").Other("InputDateBegin", "2025-04-30").Other("InputDateEnd", "2025-06-02")
                .Other("BillID", "ST7").Other("Posted", "1").Other("PostUser", "Ann").Other("Operator", "Bob").Other("Flag", "0");

            Assert.Equal("收货单号,尺码,数量", Columns(run.Calculate("RptShopLoadIn")));
            ReportRun.Has(ReportRun.Received(), "@P0 = C02", "@P0 = C09", "@P0 = G2", "where ID=a.TinShop", "where ID=a.ToutShop", "@DateBegin = 05/01/2025",
                "@DateEnd = 05/31/2025", "@PostedDateBegin = 05/02/2025", "@PostedDateEnd = 06/01/2025", "@InputDateBegin = 04/30/2025",
                "@InputDateEnd = 06/02/2025", "@BillID = %ST7%", "@Posted = 1", "@PostUser = %Ann%", "@Operator = %Bob%", "@Flag = 0", "HAVING SUM(S10) <> 0");

            // 不按收货店铺过滤时,零售价取单据中的收货店铺
            ReportRun price = new ReportRun().OutItem("a.ShopTinID", "收货单号", true).OutItem("SUM(a.Quantity*a.UnitPrice)", "零售额", false)
                .Filter("GoodsFilter", "G1", "G2").Other("IsVertical", "0").Other("FilterCustomerOut", "0").Other("FilterCustomerIn", "0");
            // A second, fresh run turns off both shop filters and asks for an amount based on the
            // retail price.
            price.Calculate("RptShopLoadIn");
            string sql = ReportRun.Received();
            Assert.Contains("SELECT DISTINCT TinShop AS [Customer_ID] INTO", sql);
            Assert.DoesNotContain("where ID=a.TinShop", sql);
        }

        [Fact]
        public void RptGSSALE_SumsTheCompanysSalesInTheDates_InBothSizeLayouts()
        {
            ReportRun run = new ReportRun().OutItem("a.Customer_ID", "店铺", true).Placeholders("#尺码#", "#吊牌额#", "#调入#", "#调出#")
                .Filter("WarehouseFilter", "W01", "W02").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2")
                .Other("DateBegin", "2025-04-01").Other("DateEnd", "2025-04-30").Other("IsVerticalSize", "0");

            // The sales and returns each spread into their own S1 to S10 block. Only the start of
            // the caption list is checked.
            Assert.StartsWith("店铺," + Sizes("批发出货$") + "," + Sizes("收批发退货$"), Columns(run.Calculate("RptGSSALE")));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "@P0 = W02", "@P0 = C02", "@P0 = G2", "and a.Delivery_Date between '" + new DateTime(2025, 4, 1).ToShortDateString() + "' and '" + new DateTime(2025, 4, 30).ToShortDateString() + "'",
                "from ShopTin a", "from ShopTout a", "where a.BillDate>='2025-04-01' and a.BillDate<='2025-04-30'", "sum(a.合计$数量*g.[unitprice]) as 合计$吊牌额");

            Assert.StartsWith("店铺,尺码,批发出货$数量", Columns(Set(run, "IsVerticalSize", "1").Calculate("RptGSSALE")));
            // In the vertical layout the cost amount for online returns is divided by its
            // quantity, and a zero quantity gives 0 instead of a division by zero.
            ReportRun.Has(ReportRun.Received(), "线上退货$实际成本金额 = ( CASE WHEN ISNULL(线上退货$数量,0) = 0 THEN 0 ELSE ISNULL(线上退货$实际成本金额,0) / ISNULL(线上退货$数量,0) END )",
                "A.Size As 尺码", "sum(a.调入$数量) as 调入$数量");
        }
    }
}
