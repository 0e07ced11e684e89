/*
 * Runs each group 4 report through ReportRun, the same way the host does, and checks two results:
 * the captions of the table it returns, and fragments of the T-SQL that ReportRun.Received hands
 * back. A test first lists output items with Out, then chains Filter tables, adds OtherFilter
 * options with Others, and calls Calculate or Run with the report name. Detail methods are reached
 * through Run with a method name and string arguments. Sent reads the received text and checks
 * every fragment. Columns requires the exact caption order, while HasColumns checks only that the
 * named captions are present. A test that calculates twice reads Received again after the second
 * call.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Dorvitec.Business.ReportBusiness;
using Xunit;

namespace ReportBusiness.Tests
{
    /// <summary>
    /// 第 4 组报表:经 ReportHost 的路径运行,查输出列与替代品收到的 T-SQL
    /// </summary>
    public class Group4Tests
    {
        #region 辅助

        /// <summary>
        /// Concatenating these dates into expected fragments formats them with the current
        /// culture's default date-time pattern, so those expectations follow whatever culture the
        /// tests run under. Param, by contrast, formats values with the invariant culture.
        /// </summary>
        private static readonly DateTime Jan1 = new DateTime(2024, 1, 1);
        private static readonly DateTime Jan31 = new DateTime(2024, 1, 31);

        /// <summary>
        /// 输出项 "字段|标题":标题前 * 为分组项;#...# 记号不带 AS,标题取记号本身
        /// </summary>
        private static ReportRun Out(params string[] items)
        {
            // Each item becomes one OutItem call, in the order given. For "SUM(cg.Quantity)|数量"
            // the caption is 数量, it is not grouped, and the last argument is true. For
            // "bm.BuisnessManID|*营业员" the caption is 营业员 and it is grouped. For "#尺码#" the caption
            // is 尺码 and the last argument is false.
            ReportRun run = new ReportRun();
            foreach (string item in items)
            {
                // Only the first two parts are read, so anything after a second '|' is ignored.
                string[] parts = item.Split('|');
                // When an item has no caption, the trimmed field becomes the caption. A plain
                // field such as "吊牌金额" therefore keeps its own text as the caption and is passed
                // with the last argument false.
                string caption = parts.Length > 1 ? parts[1] : parts[0].Trim('#');
                run.OutItem(parts[0], caption.TrimStart('*'), caption.StartsWith("*"), parts.Length > 1);
            }
            return run;
        }

        /// <summary>
        /// OtherFilter 的多项 "ID=Data"
        /// </summary>
        private static ReportRun Others(ReportRun run, params string[] pairs)
        {
            foreach (string pair in pairs)
            {
                // The split is at the first '=', so the value keeps any later '=' signs or quotes.
                // For example, "OrderType='期货',补货" gives ID OrderType and Data '期货',补货. A pair
                // with no '=' gives -1 here, and Substring then throws.
                int i = pair.IndexOf('=');
                run.Other(pair.Substring(0, i), pair.Substring(i + 1));
            }
            return run;
        }

        /// <summary>
        /// 替代品收到的 T-SQL 含每一段
        /// </summary>
        private static string Sent(params string[] parts)
        {
            // The text is read once and returned, so callers can make further regex or
            // DoesNotContain checks on the same string that passed the fragment checks.
            string sql = ReportRun.Received();
            ReportRun.Has(sql, parts);
            return sql;
        }

        private static string Param(string name, object value)
        {
            // Convert with the invariant culture gives fixed text. Param("@Posted", 1) gives
            // "@Posted = 1". A DateTime comes out month first, so Param("@DateBegin", Jan1) gives
            // "@DateBegin = 01/01/2024 00:00:00".
            return name + " = " + Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static void Columns(DataTable dt, params string[] captions)
        {
            // Assert.Equal on the two sequences fails on any extra, missing or reordered caption.
            Assert.Equal(captions, ReportRun.Columns(dt));
        }

        private static void HasColumns(DataTable dt, params string[] captions)
        {
            // Each caption is looked up on its own, so order does not matter and further columns
            // are allowed. The dynamic size and measure reports use this form.
            foreach (string caption in captions) Assert.Contains(caption, ReportRun.Columns(dt));
        }

        #endregion

        [Fact]
        public void RptSalesmanAchievement_FiltersSalesmenCustomersGoodsAndDates()
        {
            // Every filter gets two values, and the fragments check the second one (C02, G2). This
            // shows that the rows after the first reach the SQL too. The salesman filter is
            // checked for both S01 and S02.
            ReportRun run = Others(Out("bm.BuisnessManID|*营业员", "SUM(cg.Quantity)|数量")
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2").Filter("Salesman", "S01", "S02"),
                "dateBegin=2024-01-01", "dateEnd=2024-01-31");

            DataSet ds = run.Calculate("Rpt_SalesmanAchievement");

            Columns(ds.Tables["ReportData"], "营业员", "数量");
            // The date clause is expected with the end bound before the begin bound, each
            // formatted by DateTime concatenation as in Jan1 and Jan31.
            string sql = Sent("= C02", "= G2", "= S01", "= S02", "WHERE ID=cg.BusiManid)",
                "a.Checkdate<='" + Jan31 + "' AND a.Checkdate>='" + Jan1 + "'", "GROUP BY  bm.BuisnessManID");
            Assert.DoesNotContain("RightCust where UserNo", sql);

            // Clearing the dateEnd option on the same run shows the fallback. The second Sent
            // expects Checkdate to be bounded by DateTime.Today instead of Jan31.
            run.Conditions.Tables["OtherFilter"].Select("ID = 'dateEnd'")[0]["Data"] = "";
            run.Calculate("Rpt_SalesmanAchievement");
            Sent("a.Checkdate<='" + DateTime.Today + "'");
        }

        [Fact]
        public void RptScalarOrderOwe_SumsOwedQuantitiesOfTheWarehouseQuotas_AndOrdersSizesByDisplayIndex()
        {
            // Warehouse_No is an OtherFilter option, not a filter table. Sent expects it both as
            // parameters and as an inline WHERE on A.Warehouse_No.
            ReportRun run = Out("A.Goods_No|*货号", "A.Size|*尺码").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2")
                .Other("Warehouse_No", "W01");
            // The two-argument Table call creates the quota filter table with its AssignScalarID
            // column. The one-argument call on the next line adds a second row to it. Sent later
            // looks for AS02, the second row.
            run.Table("AssignScalarFilter", "AssignScalarID").Rows.Add("AS01");
            run.Table("AssignScalarFilter").Rows.Add("AS02");

            DataSet ds = run.Calculate("RptScalarOrderOwe");

            Columns(ds.Tables["ReportData"], "仓库编号", "仓库名称", "额度编号", "额度说明", "店铺编号", "店铺简称", "出货方式", "货号", "尺码",
                "订货数", "配货未发数", "出货数", "出货欠数", "配货欠数");
            // Both spellings of the warehouse parameter name are expected with W01. The last two
            // fragments are the column lists that end in DictSize.DisplayIndex, which puts sizes
            // in display order rather than by name.
            Sent("= AS02", "= C01", "= G2", Param("@Warehouse_No", "W01"), Param("@Warehosue_No", "W01"), "WHERE A.Warehouse_No = @Warehouse_No",
                "WHERE C.AssignScalarID = AssignScalarID AND A.Customer_ID = Customer_ID AND A.Mode = Mode",
                "Customer.Abbrev, A.Mode,A.Goods_No, A.Size, DictSize.DisplayIndex", "Customer.Abbrev, A.Mode, A.Goods_No, DictSize.DisplayIndex");
        }

        [Theory]
        [InlineData(1, "配货单号", "FROM Sorting A", "A.[Type] = '期货'")]
        [InlineData(2, "出货单号", "FROM Delivery A", "A.[Mode] = '期货'")]
        public void RptScalarOrderOwe_GetSecondDetail_ListsTheBillsOfTheRow(int type, string caption, string from, string mode)
        {
            // The ten arguments are read in order as bill type, warehouse, quota, customer, mode,
            // order, goods, color, long and size. The fragments below map W01, C01, the mode, O01,
            // G1, RED, 5 and XL onto their columns, and the size goes as the @Size parameter. Type
            // 1 reads Sorting and type 2 reads Delivery.
            DataTable dt = (DataTable)new ReportRun().Run("RptScalarOrderOwe", "GetSecondDetail",
                type.ToString(), "W01", "AS01", "C01", "期货", "O01", "G1", "RED", "5", "XL");

            // The first caption names the kind of bill listed, so it differs between the sorting
            // and delivery cases.
            Assert.Equal(caption, ReportRun.Columns(dt)[0]);
            Sent(from, "A.Warehouse_No = 'W01'", "A.Customer_ID = 'C01'", mode, "A.OrderID = 'O01'", "B.Goods_No = 'G1'",
                "C.ColorID = 'RED'", "C.Long = '5'", Param("@Size", "XL"));
        }

        [Fact]
        public void RptDiscountTicketTrack_FiltersSendersVipCustomersAndDates()
        {
            // Two customer filters are used here. SendCustomerFilter is matched on
            // dt.SendCustomer_ID and CustomerFilter on dtc.Customer_ID. start_date bounds
            // TakeEffectDt from below and end_date bounds LapseDate from above.
            ReportRun run = Others(Out("a.DiscountTicketID|*券号", "v.VIPName|*会员")
                .Filter("CustomerFilter", "C01", "C02").Filter("SendCustomerFilter", "S01", "S02"),
                "start_date=2024-01-01", "end_date=2024-01-31");

            DataSet ds = run.Calculate("RptDiscountTicketTrack");

            Columns(ds.Tables["ReportData"], "券号", "会员");
            Sent("= C02", "= S02", "where ID=dt.SendCustomer_ID", "where ID=dtc.Customer_ID",
                "dt.TakeEffectDt >= '" + Jan1 + "'", "dt.LapseDate <= '" + Jan31 + "'", "LEFT JOIN CustomerVIP v");
        }

        [Fact]
        public void RptOrderLogOwe_Horizontal_ListsSizesStockAndAmounts_OfTheOrderTypes()
        {
            // OrderType mixes a quoted value with a bare one. The expected IN list quotes both
            // ('期货','补货'), and the list applies to both Type and Mode. With IsVerticalSize=0 every
            // measure spreads into one column per size, named measure$size, such as 逻辑欠数$S10.
            ReportRun run = Others(Out("t1.Goods_No|*货号", "#尺码#", "#数量#", "#仓库库存#", "#仓库可用库存#", "#结算额#")
                .Filter("WarehouseFilter", "W01", "W02").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2"),
                "OrderType='期货',补货", "IsVerticalSize=0");

            DataSet ds = run.Calculate("RptOrderLogOwe");

            HasColumns(ds.Tables["ReportData"], "货号", "订货$金额", "逻辑欠数$S10", "仓库库存$S1", "仓库可用库存$S10", "逻辑欠数$数量", "仓库可用库存$数量");
            // The horizontal layout also returns a SizeClass table next to ReportData.
            Assert.NotNull(ds.Tables["SizeClass"]);
            Sent("= W02", "= C02", "= G2", "ISNULL(a.Type, '') in ('期货','补货')", "ISNULL(a.Mode, '') in ('期货','补货')",
                "from Sorting a", "and t2.Goods_No=t1.Goods_No", "GROUP BY  t1.Goods_No", "-b.BalancePrice*c.");
        }

        [Fact]
        public void RptOrderLogOwe_Vertical_ListsOneRowPerSize()
        {
            // With IsVerticalSize=1 the sizes become rows. The caption list is fixed, and each
            // measure keeps only its $数量 column. The amount is priced per size row by multiplying
            // the unit price by that size's quantity.
            ReportRun run = Others(Out("t1.Goods_No|*货号", "#尺码#", "#数量#", "#仓库库存#").Filter("GoodsFilter", "G1", "G2"),
                "OrderType=期货", "IsVerticalSize=1");

            DataSet ds = run.Calculate("RptOrderLogOwe");

            Columns(ds.Tables["ReportData"], "货号", "尺码", "订货$数量", "配货未出$数量", "出货$数量", "逻辑欠数$数量", "仓库库存$数量");
            Sent("ISNULL(a.Type, '') in ('期货')", "WHERE B.FieldName = 'S10'", "ISNULL(A.Unitprice,0)*ISNULL(逻辑欠数$S10,0)",
                "group by Goods_No,Size", "GROUP BY  t1.Goods_No, t1.Size, S.DisplayIndex");
        }

        [Fact]
        public void RptCustomerSaleStructAnalysis_SumsOwedSalesAndStock_ByTheItemsAsked()
        {
            ReportRun run = Out("Customer.Customer_ID|*店铺编号", "Goods.Year|*年份").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2");

            DataSet ds = run.Calculate("RptCustomerSaleStructAnalysis");

            // The report adds its own fixed measure columns after the two grouped items it was
            // asked for, and Columns checks the whole list in order.
            Columns(ds.Tables["ReportData"], "店铺编号", "年份", "期货欠数$SKU", "期货欠数$数量", "期货欠数$金额", "期货欠数$占比", "零售$SKU", "零售$数量",
                "零售$折扣", "零售$金额", "零售$占比", "库存SKU", "库存$数量", "库存$金额", "库存$占比", "店铺数");
            Sent("= C02", "= G2", "A.[Type] = '期货'", "[Mode] = '期货'", "FROM [CheckL] A", "Goods.[Year] AS [年份]", "GROUP BY  Customer.Customer_ID, Goods.[Year]");
        }

        [Fact]
        public void RptPaycharge_PassesEveryOptionAsAParameter()
        {
            // Every option is expected as a named parameter. BillID arrives as @Payment_No and
            // PostUser arrives wrapped in % for a LIKE match. PostedDateBegin is not checked as a
            // value, only through its use in the WHERE text.
            ReportRun run = Others(Out("a.PayCharge_No|*单号", "SUM(a.Amount)|金额").Filter("SupplyFilter", "P01", "P02"),
                "DateBegin=2024-01-01", "DateEnd=2024-01-31", "PostedDateBegin=2024-02-01", "PostedDateEnd=2024-02-28",
                "BillID=PC1", "Posted=1", "PostUser=wang");

            DataSet ds = run.Calculate("RptPaycharge");

            Columns(ds.Tables["ReportData"], "单号", "金额");
            Sent("= P02", "WHERE ID = s.Supply_No", Param("@DateBegin", Jan1), Param("@DateEnd", Jan31), Param("@PostedDateEnd", new DateTime(2024, 2, 28)),
                Param("@Payment_No", "%PC1%"), Param("@Posted", 1), Param("@PostUser", "%wang%"), "AND a.PostedDate >= @PostedDateBegin");
        }

        [Fact]
        public void RptCompanyGrossProfit_TakesDeliveriesReturnsAndSales_InTheDates()
        {
            ReportRun run = Others(Out("ct.Customer_ID|*店铺编号", "g.Goods_No|*货号").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2"),
                "DateBegin=2024-01-01", "DateEnd=2024-01-31");

            DataSet ds = run.Calculate("RptCompanyGrossProfit");

            Columns(ds.Tables["ReportData"], "店铺编号", "货号", "销售数", "销售额", "计划成本额", "公司实际成本额", "公司计划毛利", "公司实际毛利", "计划毛利占比", "实际毛利占比");
            // This report formats its dates with ToShortDateString, so the fragments are built the
            // same way, unlike the full date-time text used in other tests.
            Sent("= C02", "= G2", "a.Delivery_Date >= '" + Jan1.ToShortDateString() + "'", "a.Receipt_Date <= '" + Jan31.ToShortDateString() + "'",
                "a.CheckDate >= '" + Jan1.ToShortDateString() + "'", "a.Type = 3 AND a.ReturnType = '批发'", "SUM(公司计划毛利)");
        }

        [Fact]
        public void RptOrdersPro2_WithoutFinishedBills_ZeroesOwedQuantityAndAmount_OfFinishedOrders()
        {
            // IsCalculateFinishedBill=0 leads to the UPDATE that sets the owed quantity and amount
            // to zero where Flag = 1. Flag is carried from the order into each grouping so that
            // the update can see it.
            ReportRun run = Others(Out("ct.Customer_ID|*店铺编号", "t1.Goods_No|*货号", "#尺码#", "#数量#", "#结算额#", "#库存欠数差异#")
                .Filter("WarehouseFilter", "W01", "W02").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2"),
                "IsCalculateFinishedBill=0", "OrderDateBegin=2024-01-01", "OrderDateEnd=2024-01-31", "Type='期货','补货'",
                "DeliveryDateBegin=2024-02-01", "DeliveryDateEnd=2024-02-28");

            DataSet ds = run.Calculate("RptOrdersPro2");

            HasColumns(ds.Tables["ReportData"], "店铺编号", "货号", "欠数$S10", "库存欠数差异$S1", "欠数$数量", "库存欠数差异$数量", "欠数$结算额");
            // The fragment joined with Environment.NewLine must match the generated line breaks
            // exactly. Dates are expected as the ISO text given in the options, not reformatted.
            Sent("= W02", "= C02", "CAST(a.Flag AS INT) AS Flag", "(Customer_ID,Type, Flag, Goods_No", "ISNULL(a.Flag, 0) AS Flag", "a.Type, a.Flag, b.Goods_No",
                "select a.Customer_ID,a.Mode,ISNULL(d.Flag,0)", "left  join Orders d on a.OrderID=d.OrderID", "group by a.Customer_ID,a.Mode,ISNULL(d.Flag,0)",
                "欠数$数量 = 0" + Environment.NewLine + ",欠数$结算额 = 0" + Environment.NewLine + "WHERE Flag = 1",
                "a.Order_date >= '2024-01-01'", "ISNULL(a.Type, '') IN ('期货','补货')", "ISNULL(a.Mode, '') IN ('期货','补货')", "a.Delivery_Date <= '2024-02-28'");
        }

        [Theory]
        [InlineData("0", "left join (##\\w+) t2")]
        [InlineData("1", "LEFT JOIN \\[(##\\w+)\\] t2")]
        public void RptOrdersPro1_StockOwedDifference_BuildsTheStockTableItJoins(string isVertical, string join)
        {
            // The Type values are bare here, and the SQL is expected to quote them as N'期货',N'补货'.
            // Only OrderDateBegin and DeliveryDateEnd are given, so only those two bounds are
            // checked.
            ReportRun run = Others(Out("o.OrderID|*订单号", "t1.Goods_No|*货号", "#尺码#", "#数量#", "#渠道吊牌额#", "#库存欠数差异#")
                .Filter("WarehouseFilter", "W01", "W02").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2"),
                "IsVerticalSize=" + isVertical, "IsCalculateFinishedBill=0", "OrderDateBegin=2024-01-01", "Type=期货,补货", "DeliveryDateEnd=2024-02-28");

            DataSet ds = run.Calculate("RptOrdersPro1");

            HasColumns(ds.Tables["ReportData"], "订单号", "货号", "欠数$数量", "库存欠数差异$数量", "欠数$渠道吊牌额");
            string sql = Sent("= W02", "= C02", "= G2", "a.Order_date >= '2024-01-01'", "ISNULL(a.Type, '') IN (N'期货',N'补货')",
                "WHERE OrderID = a.OrderID", "a.Delivery_Date <= '2024-02-28'", "WHERE Flag = 1");
            // The regex captures the ## table name joined as t2. That name must also appear after
            // "into", which shows the same SQL creates the table it joins. In the vertical case
            // the name is bracketed, so the pattern escapes the brackets.
            Assert.Contains("into " + Regex.Match(sql, join).Groups[1].Value, sql);
        }

        [Theory]
        [InlineData("1", "尺码", "vgz.Size, vgz.DisplayIndex")]
        [InlineData("0", "S10", "MIN(g.Size_Class) AS [__SizeClass__]")]
        public void RptWarehouseDelivery3_SumsTransfers_BetweenTheWarehouses(string isVertical, string sizeColumn, string sizePart)
        {
            // The output captions here come from Out, but this report returns its data in a table
            // named "Table" rather than ReportData. The sizePart fragment differs between the two
            // layouts.
            ReportRun run = Others(Out("W.Warehouse_Na|*调出仓库", "wOut.Warehouse_Na|*调入仓库", "#尺码#", "SUM(a.Quantity)|数量")
                .Filter("InWarehouseFilter", "W01", "W02").Filter("OutWarehouseFilter", "W03", "W04").Filter("GoodsFilter", "G1", "G2"),
                "IsVertical=" + isVertical, "DateBegin=2024-01-01", "DateEnd=2024-01-31", "PostDateBegin=2024-02-01", "InputDateEnd=2024-03-31",
                "BillID=DL1", "Posted=1", "PostUser=wang", "Operator=li");

            DataSet ds = run.Calculate("Rpt_Warehouse_Delivery3");

            HasColumns(ds.Tables["Table"], "调出仓库", "调入仓库", sizeColumn, "数量");
            Sent("= W02", "= W04", "where ID=a.ToWarehouse_No", "where ID=a.Warehouse_No", "where Type=3", sizePart,
                Param("@DateBegin", Jan1), Param("@InputDateEnd", new DateTime(2024, 3, 31)), Param("@BillID", "%DL1%"), Param("@Operator", "%li%"));
        }

        [Fact]
        public void RptConsumptionVenues_KeepsTheVipsOfTheShopsGroup_InTheDates()
        {
            // Customer_ID is an option, not a filter table, and is expected inline. The result has
            // a fixed caption list, with the two asked items placed between the member columns and
            // 占比.
            ReportRun run = Others(Out("ct.Customer_Na|*消费门店", "SUM(t1.Quantity)|数量").Filter("CustomerVipFilter", "V01", "V02"),
                "DateBegin=2024-01-01", "DateEnd=2024-01-31", "Customer_ID=C01");

            DataSet ds = run.Calculate("RptConsumptionVenues");

            Columns(ds.Tables["ReportData"], "会员号", "姓名", "年龄", "等级", "最近消费日期", "消费门店", "数量", "占比");
            Sent("= V02", "WHERE Customer_ID = 'C01'", "WHERE NOT EXISTS( SELECT 1 FROM", "and a.CheckDate>='2024-01-01'", "and a.CheckDate<='2024-01-31'",
                "from [CheckL] a", "group by a.VIP,a.Name ,a.BirthDate,a.VipGrade" + Environment.NewLine + ", ct.Customer_Na");
        }

        [Fact]
        public void Rptyxsgz_TurnsMonthsIntoColumns_InDynamicSql()
        {
            // 结果表由 EXEC('...') 动态建成,替代品不知其列:只查收到的 T-SQL
            ReportRun run = Others(Out("ct.Customer_Na|*店铺", "ISNULL(g.Category2,'')|*类别", "#数量#", "#生意额#", "#渠道吊牌额#")
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2"),
                "DateBegin=2024-01-01", "DateEnd=2024-03-31");

            DataSet ds = run.Calculate("Rptyxsgz");

            Assert.NotNull(ds.Tables["ReportData"]);
            // Inside the exec string every quote is doubled, so the expected fragments write ''''
            // and ''''' as they appear in the text. One quotename column is built per asked
            // measure and month.
            string sql = Sent("= C02", "= G2", "between '" + Jan1.ToShortDateString() + "' and '" + new DateTime(2024, 3, 31).ToShortDateString() + "'",
                "quotename(checkdate+'$数量')", "quotename(checkdate+'$渠道吊牌额')",
                "exec('select '''' as [catchCol] , ct.Customer_Na AS [店铺], ISNULL(g.Category2,'''') AS [类别] '+@s+' ,sum(ISNULL(Quantity,0)) 合计$数量,sum(ISNULL(DisCountAmount,0)) 合计$生意额,sum(ISNULL(QdDpAmount,0)) 合计$渠道吊牌额 into",
                "GROUP BY  ct.Customer_Na, ISNULL(g.Category2,'''')", "drop column [catchCol]");
            // Only 渠道吊牌额 was asked, so no total column for plain 吊牌额 may appear. Note that
            // "合计$渠道吊牌额" does not contain that substring.
            Assert.DoesNotContain("合计$吊牌额", sql);
        }

        [Fact]
        public void RptCustomerPerformance_SumsOrdersAndDeliveries_PerOrderType()
        {
            ReportRun run = Out("Customer.Customer_ID|*店铺编号", "Goods.Goods_No|*货号").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2");

            DataSet ds = run.Calculate("RptCustomerPerformance");

            HasColumns(ds.Tables["ReportData"], "店铺编号", "货号", "期货$数量", "买断发货$金额", "补货执行率", "终端销售$平均折扣", "售罄率", "预计库存金额");
            // The measures are computed per order type: 期货 quantities through B, 铺货 through Type,
            // 买断 through Mode. The total delivered quantity is the sum of the 期货 and 补货 parts.
            Sent("= C02", "= G2", "[QiGoodsQuantity] = ISNULL(B.Quantity,0)", "A.[Type] = '铺货'", "A.[Mode] = '买断'",
                "AllDeliveryGoodsQuantity = QiDeliveryGoodsQuantity + BuDeliveryGoodsQuantity", "FROM [CheckL] A", "GROUP BY  Customer.Customer_ID, Goods.Goods_No");
        }

        private static ReportRun DeliveryAdviceRun(string sizeVertical)
        {
            // The two bare items have no '|', so their captions equal their text and they pass
            // without AS. The size layout is the only input that differs between the callers.
            return Others(Out("Goods.Brand|品牌", "吊牌金额", "结算金额")
                .Filter("WarehouseFilter", "W01", "W02").Filter("CustomerFilter", "C01", "C02").Filter("SupplyFilter", "P01", "P02")
                .Filter("ReceiveWarehouseFilter", "W03", "W04"),
                "BillType=配货单,调出通知单,采购退货通知单", "BeginDate=2024-01-01", "EndDate=2024-01-31", "DeliveryAdviceID=DA1", "SizeVertical=" + sizeVertical);
        }

        [Fact]
        public void RptWMSDeliveryAdviceTrack_Horizontal_ComparesPlannedBoxedDeliveredAndReceived()
        {
            DataSet ds = DeliveryAdviceRun("0").Calculate("RptWMS_DeliveryAdviceTrack");

            HasColumns(ds.Tables["ReportData"], "发货计划", "品牌", "计划数$S10", "计划数$吊牌金额", "装箱数$结算金额", "出货差异$合计", "收货差异$S1");
            // Only the 吊牌 and 结算 amounts were asked, so the retail amount column must be absent.
            Assert.DoesNotContain("计划数$零售金额", ReportRun.Columns(ds.Tables["ReportData"]));
            Sent("= W02", "= C02", "= P02", "= W04", "A.DeliveryAdviceID LIKE '%DA1%'", "A.DeliveryAdviceDate >= '2024-01-01'",
                "A.DeliveryAdviceDate <= '2024-01-31'", "AND A.[Type] = 3 AND EXISTS", "C.BoxNo As BillID", " DS10 = AS10 - CS10,");
        }

        [Fact]
        public void RptWMSDeliveryAdviceTrack_Vertical_PricesEachSizeRow_ByItsOwnQuantity()
        {
            DataSet ds = DeliveryAdviceRun("1").Calculate("RptWMS_DeliveryAdviceTrack");

            HasColumns(ds.Tables["ReportData"], "尺码", "品牌", "计划数$数量", "计划数$吊牌金额", "收货数$结算金额", "收货差异$数量");
            string sql = Sent("SUM(AQuantity) - SUM(CQuantity) As DQuantity");
            // The regex must match exactly four times, each time a line pricing 吊牌, unit and
            // balance amounts by the size quantity that the CASE picks from GS.FieldName. The next
            // assertion rules out simply reusing row-level amounts.
            Assert.Equal(4, Regex.Matches(sql, "A.Goods_Name, ISNULL\\(A.DpPrice,0\\) \\* \\(CASE WHEN GS.FieldName = 'S1' THEN ISNULL\\(S1,0\\) .*? END\\) As DpAmount, " +
                "ISNULL\\(A.UnitPrice,0\\) \\* \\(CASE .*? END\\) As UnitAmount, ISNULL\\(A.BalancePrice,0\\) \\* \\(CASE .*? END\\) As BalanceAmount").Count);
            Assert.DoesNotContain("A.DpAmount, A.UnitAmount, A.BalanceAmount", sql);
        }

        [Theory]
        [InlineData("boxes", "true", "箱号", "S10")]
        [InlineData("boxes", "false", "箱号", "尺码")]
        [InlineData("wms_deliveryadvice", "true", "计划类型", "合计")]
        [InlineData("delivery", "false", "计划类型", "数量")]
        [InlineData("shoptin", "true", "计划类型", "S1")]
        public void RptWMSDeliveryAdviceTrack_GetSecondDetail_ListsTheBillsOfThePlan(string key, string isHaveSize, string first, string column)
        {
            // The arguments are the plan ID, a key naming the bill source, and whether sizes are
            // included. "true" gives size columns such as S10 or S1, and "false" gives a 尺码 or 数量
            // column. The key also decides the first caption: 箱号 for boxes, 计划类型 otherwise.
            DataTable dt = (DataTable)DeliveryAdviceRun("0").Run("RptWMS_DeliveryAdviceTrack", "GetSecondDetail", "DA2", key, isHaveSize);

            Assert.Equal(first, ReportRun.Columns(dt)[0]);
            HasColumns(dt, "货号", column);
            // Here the detail uses A.[Type] = 1, while the main report in the horizontal test uses
            // 3. The dates still come from the shared options.
            string sql = Sent("A.DeliveryAdviceID LIKE '%DA2%'", "A.DeliveryAdviceDate >= '2024-01-01'", "AND A.[Type] = 1");
            if (key == "boxes") Assert.Contains("C.BoxNo As BillID", sql);
        }

        [Fact]
        public void RptProcCostPriceCom_TakesTheLastCostFileOfTheCompany()
        {
            // There are no output items or filter tables; the report runs only on the three
            // options.
            ReportRun run = Others(new ReportRun(), "Company_ID=CO1", "Goods_No=G1", "DateEnd=2024-01-31");

            DataSet ds = run.Calculate("RptProcCostPriceCom");

            Columns(ds.Tables["ReportData"], "项目", "公司", "日期", "单号", "手工单号", "数量", "单价", "金额");
            // The first fragment reproduces the exact spacing and line breaks around the SaveDate
            // subquery, including Company_ID appearing twice. The VALUES fragment is the
            // opening-balance row.
            Sent("WHERE SaveDate <='" + Jan31 + "'" + Environment.NewLine + " AND  Company_ID ='CO1'" + Environment.NewLine + "     ) " +
                Environment.NewLine + " AND  Company_ID ='CO1'", "B.Goods_No = 'G1'", "AND w.Company_id= 'CO1'", "a.ChangeDate <= '" + Jan31 + "'", "AND b.Goods_No = 'G1'",
                "','','G1','CO1','2024-01-31'", "( OrderID,公司,项目,单号,单价) VALUES ( '0','CO1','期初','',0 )", "ORDER BY OrderID");
        }

        [Theory]
        [InlineData("1", "GROUP BY  a.ApplyOutID, a.Goods_No,a.Size")]
        [InlineData("0", "GROUP BY  a.ApplyOutID, a.Goods_No")]
        public void RptApplyOut_ListsTransferRequests_OfTheWarehouses(string isVertical, string group)
        {
            // Horizontal runs list S1 to S10 between the grouped items and the sums, and both
            // layouts end with __SizeClass__. BillID is expected as @PuReceiptID with % around it.
            // Flag=0 is expected as @Flag = 0.
            ReportRun run = Others(Out("a.ApplyOutID|*单号", "a.Goods_No|*货号", "#尺码#", "SUM(a.Quantity)|数量", "MAX(co.CostPrice)|实际成本价")
                .Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1", "G2"),
                "IsVerticalSize=" + isVertical, "DateBegin=2024-01-01", "DateEnd=2024-01-31", "PostedDateBegin=2024-02-01",
                "BillID=AO1", "Posted=1", "Flag=0", "PostUser=wang");

            DataSet ds = run.Calculate("RptApplyOut");

            Columns(ds.Tables["ReportData"], isVertical == "1" ? new[] { "单号", "货号", "尺码", "数量", "实际成本价", "__SizeClass__" }
                : new[] { "单号", "货号", "S1", "S2", "S3", "S4", "S5", "S6", "S7", "S8", "S9", "S10", "数量", "实际成本价", "__SizeClass__" });
            Assert.NotNull(ds.Tables["SizeClass"]);
            Sent("= W02", "= G2", "where ID=a.ToutWarehouse_no", Param("@DateEnd", Jan31), Param("@PuReceiptID", "%AO1%"), Param("@Flag", 0),
                Param("@PostUser", "%wang%"), group, " co on co.Goods_No=a.Goods_No");
        }

        [Fact]
        public void RptGetCheckDetail_ListsTheLinesOfTheCheck()
        {
            // The apostrophe in the check ID is doubled to CK''1 in the inline WHERE, so the value
            // stays inside the string literal.
            DataSet ds = Others(new ReportRun(), "CheckID=CK'1").Calculate("RptGetCheckDetail");

            HasColumns(ds.Tables["ReportData"], "销售状态", "货号", "颜色编号", "__SizeClass__", "S10", "数量", "吊牌价", "折扣价", "营业员");
            Assert.NotNull(ds.Tables["SizeClass"]);
            Sent("WHERE A.CheckID = 'CK''1'", "FROM vn_CheckGoods A");
        }

        private static ReportRun ScalarStockRun()
        {
            // This setup is shared by the main report and its step methods. Warehouse_No is the
            // only option, and goods is the only filter.
            return Out("A.ColorID|*颜色", "A.Size|*尺码").Filter("GoodsFilter", "G1", "G2").Other("Warehouse_No", "W01");
        }

        [Fact]
        public void RptAssignScalarAutoUsableStock_SplitsStock_IntoQuotaAndFreeStock()
        {
            DataSet ds = ScalarStockRun().Calculate("RptAssignScalarAutoUsableStock");

            Columns(ds.Tables["ReportData"], "货号", "品名", "颜色", "尺码", "自由库存", "自由可用库存", "库存", "自由占用", "额度库存");
            // The warehouse reaches the SQL three ways: as a SELECT ... INTO row, as a parameter,
            // and inline.
            Sent("= G2", "SELECT 'W01' ID INTO", Param("@Warehouse_No", "W01"), "WHERE Warehouse_No = 'W01'",
                "PE1 ON PE.AssignScalarID = PE1.AssignScalarID AND", "ORDER BY A.Goods_No, G.Goods_Name, A.ColorID, A.DisplayIndex");
        }

        [Fact]
        public void RptAssignScalarAutoUsableStock_GetSecondDetail_FreeOccupation_ListsSortingsOutsideTheQuotas()
        {
            // Detail type 1 takes an empty size, and the expected WHERE has no size clause. Type 2
            // on the next test passes XL and expects B.Size.
            DataTable dt = (DataTable)new ReportRun().Run("RptAssignScalarAutoUsableStock", "GetSecondDetail", "1", "W01", "G1", "RED", "5", "");

            Columns(dt, "配货单", "手工单号", "配货日期", "店铺编号", "店铺简称", "出货方式", "备注");
            Sent("WHERE Warehouse_No = 'W01'", "AND A.Warehouse_No = 'W01' AND B.Goods_No = 'G1' AND C.ColorID = 'RED' AND C.Long = '5'");
        }

        [Fact]
        public void RptAssignScalarAutoUsableStock_GetSecondDetail_QuotaStock_SubtractsOnlyTheDeliveriesOfTheSku()
        {
            DataTable dt = (DataTable)new ReportRun().Run("RptAssignScalarAutoUsableStock", "GetSecondDetail", "2", "W01", "G1", "RED", "5", "XL");

            Columns(dt, "额度编号", "额度说明", "数量");
            string sql = Sent("AND A.Goods_No = 'G1' AND A.ColorID = 'RED' AND A.Long = '5' AND B.Size = 'XL'", "PE1 ON PE.AssignScalarID = PE1.AssignScalarID AND");
            // The regex captures the ## table built from vGoodsColorLong. The next assertion
            // checks that the deliveries subtracted are limited to SKUs present in that table.
            string dataTable = Regex.Match(sql, "INTO (##\\w+)\\s+FROM vGoodsColorLong").Groups[1].Value;
            Assert.Contains("WHERE Exists( SELECT 1 FROM [" + dataTable + "] WHERE A.Goods_No = Goods_No AND A.ColorID = ColorID AND A.Long = Long AND A.Size = Size )", sql);
        }

        [Theory]
        [InlineData("CalcAutoSorting", "##s1,##d1", "FROM Sorting A")]
        [InlineData("CalcAssignScalarDelivery", "##s1,##d1", "FROM [##d1] WHERE A.Goods_No = Goods_No")]
        [InlineData("CalcAssignScalarBalanceData", "##s1,##d1,##e1", "FROM ##e1")]
        [InlineData("CalcAssignScalarRemainData", "##s1,##d1,##e1,##f1", "FROM ##f1")]
        public void RptAssignScalarAutoUsableStock_Steps_RunAlone_OnTheConditionsWarehouseAndGoods(string method, string args, string part)
        {
            // The comma list is split into the string arguments, so the step gets the ## names it
            // reads from. It returns the name of the table it creates, and that name must follow
            // INTO.
            string table = (string)ScalarStockRun().Run("RptAssignScalarAutoUsableStock", method, args.Split(','));

            Sent("= G2", "INTO " + table, "FROM ##s1 WHERE A.AssignScalarID = AssignScalarID", "FROM [##d1]", part);
        }

        [Fact]
        public void RptZYZDLSFX_GathersShopMovements_AndRetailPrices_OfTheDates()
        {
            ReportRun run = Others(Out("ct.Customer_Na|*店铺", "a.Goods_No|*货号", "SUM(a.店铺库存)|店铺库存", "MAX(a.现零售价)|零售价", "MIN(b.Tin_Date)|上柜日期",
                "SUM(a.生意额)/#生意额汇总#|生意额占比").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1", "G2"),
                "DateBegin=2024-01-01", "DateEnd=2024-01-31");

            // Run without a method name executes the report. Its result is not checked here; only
            // the received SQL is.
            run.Run("RptZYZDLSFX");

            string between = "between '" + Jan1.ToShortDateString() + "' and '" + Jan31.ToShortDateString() + "'";
            // The tin, out and order dates share one between range built with ToShortDateString.
            // The CheckDate range is expected to start at a separate fixed date.
            Sent("= C02", "= G2", "and a.Tin_Date " + between, "and a.Tout_Date " + between, "and a.Order_Date " + between,
                "and a.CheckDate between '" + new DateTime(2024, 1, 18).ToShortDateString() + "'", ",'S10' as [Size],c.[S10]",
                "       SpecPrice Numeric(11,4) NULL", "SELECT DISTINCT ID AS [ID] FROM ##", "set 现零售价=b.UnitPrice",
                "min(a.Tin_Date) as Tin_Date", "isnull(sum(a.店铺库存*g.UnitPrice),0) as 库存吊牌额汇总");
        }

        [Theory]
        [InlineData("1", "尺码", "vgz.Size As 尺码")]
        [InlineData("0", "S10", "a.S10")]
        public void RptWarehousePureturn_SumsSettlementAmount_FromTheBillTable(string isVertical, string sizeColumn, string sizePart)
        {
            // This report's filter tables are named Warehouse, Goods and Supply, and its option
            // IDs start in lower case. inputDateEnd 2024-03-31 becomes an exclusive bound,
            // Input_Date < 2024-04-01.
            ReportRun run = Others(Out("st.Supply_Name|*厂商", "a.Goods_No|*货号", "#尺码#", "#结算额#")
                .Filter("Warehouse", "W01", "W02").Filter("Goods", "G1", "G2").Filter("Supply", "P01", "P02"),
                "IsVerticalSize=" + isVertical, "dateBegin=2024-01-01", "dateEnd=2024-01-31", "postDateBegin=2024-02-01",
                "inputDateEnd=2024-03-31", "billID=PR1", "maker=li", "posted=1", "JiZhang=1");

            DataSet ds = run.Calculate("Rpt_Warehouse_Pureturn");

            HasColumns(ds.Tables["ReportData"], "厂商", "货号", sizeColumn, "结算额", "__SizeClass__");
            string sql = Sent("= W02", "= G2", "= P02", "sum(a.Quantity * a.balancePrice) as 结算额", sizePart,
                "a.receipt_date>='" + Jan1.ToShortDateString() + "'", "a.Input_Date<'" + new DateTime(2024, 4, 1).ToShortDateString() + "'",
                "a.Pureturnid ='PR1'", "a.operator ='li'", "a.posted =1", "a.JiZhang = 1");
            // The settlement amount must come from a.balancePrice on the bill line, never from b.
            Assert.DoesNotContain("b.balancePrice) as 结算额", sql);
        }

        [Fact]
        public void RptShopMoney_TakesRetailOrderSalesAndVipTopUps_OfTheDates()
        {
            // retailorder=1 adds the clause that keeps only checks with a RetailOrderID and
            // excludes sale types 1 and 2. The result gains a 合计 column after the asked items.
            ReportRun run = Others(Out("ct.Customer_Na|*店铺", "a.CheckDate|*日期", "SUM(a.DiscountAmount)|金额").Filter("CustomerFilter", "C01", "C02"),
                "DateBegin=2024-01-01", "DateEnd=2024-01-31", "retailorder=1");

            DataSet ds = run.Calculate("Rpt_ShopMoney");

            Columns(ds.Tables["ReportData"], "店铺", "日期", "金额", "合计");
            Sent("= C02", "AND A.CheckDate >='2024-01-01'  AND A.CheckDate <='2024-01-31'",
                "AND (A.RetailOrderID <> '' AND A.RetailOrderID IS NOT NULL AND ISNULL(kro.SaleTypeID,0) NOT IN (1,2))",
                "AND A.VipAddValue_Date <='2024-01-31'", "ADD ID  INT IDENTITY (1, 1)", "UPDATE A SET A.SPromoType = B.SPromoType");
        }

        [Fact]
        public void DataConvert_ToDoubleAndToGuid_TakeNullAndDBNullAsZeroAndEmpty()
        {
            Guid guid = Guid.NewGuid();

            // DBNull becomes 0. A boxed int converts to its double value.
            Assert.Equal(0d, DataConvert.ToDouble(DBNull.Value));
            Assert.Equal(5d, DataConvert.ToDouble(5));
            // Null and empty text both give Guid.Empty, and a Guid's own text converts back to
            // that Guid.
            Assert.Equal(Guid.Empty, DataConvert.ToGuid(null));
            Assert.Equal(Guid.Empty, DataConvert.ToGuid(""));
            Assert.Equal(guid, DataConvert.ToGuid(guid.ToString()));
        }
    }
}
