/*
 * Runs the group-2 reports through ReportRun and checks two things for each: the column names of
 * the returned table and the T-SQL text that StandInServer recorded. Each test builds a ReportRun
 * fluently from output items, filter tables and Other key/value options. It then calls Calculate
 * for the main report, or Run for a named secondary method with positional arguments. Assertions
 * read the recorded SQL either all at once through ReportRun.Received and ReportRun.Has, or one
 * batch at a time through Batch, which scans StandInServer.Snapshot in order. Expected date text
 * is built with the current culture (D, or DateTime string concatenation), while parameter lines
 * go through P with the invariant culture.
 */
using System;
using System.Data;
using System.Globalization;
using Dorvitec.Business.ReportBusiness;
using Dorvitec.DB;
using SqlServer.StandIn;
using Xunit;

namespace ReportBusiness.Tests
{
    /// <summary>
    /// 第 2 组报表:经 ReportHost 的路径运行,检查输出列与送到替代品的 T-SQL
    /// </summary>
    public class Group2Tests
    {
        #region 辅助

        /// <summary>
        /// Sets the begin and end keys to the first and last day of January 2024, the period most
        /// date assertions below expect. The key names differ per report (DateBegin, dateBegin,
        /// BeginDate, BillDateBegin, PreReceiptDateBegin), so the caller passes them. Some callers
        /// discard the returned value and keep using run.
        /// </summary>
        private static ReportRun Period(ReportRun run, string beginKey, string endKey)
        {
            return run.Other(beginKey, "2024-01-01").Other(endKey, "2024-01-31");
        }

        /// <summary>
        /// 报表按当前区域写日期(ToShortDateString)
        /// </summary>
        private static string D(int day)
        {
            // Gives the short date in the current culture, for example 1/31/2024 for D(31) under
            // en-US. The expectation therefore matches SQL text built in the same culture on any
            // machine.
            return new DateTime(2024, 1, day).ToShortDateString();
        }

        /// <summary>
        /// ReportRun.Received() 中参数值的写法
        /// </summary>
        private static string P(string name, object value)
        {
            // Invariant culture keeps the expected text machine-independent. P("@Posted", 1) gives
            // "@Posted = 1", and a DateTime gives the invariant form such as "01/01/2024
            // 00:00:00".
            return name + " = " + Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Main report results are read from the table named ReportData; tests that need
        /// GoodsLabel, GoodsLabelBill or SizeClass read those tables by name instead.
        /// </summary>
        private static string[] Cols(DataSet ds)
        {
            return ReportRun.Columns(ds.Tables["ReportData"]);
        }

        /// <summary>
        /// 替代品收到的第一个含指定文字的批
        /// </summary>
        private static string Batch(string text)
        {
            // The first matching batch in snapshot order is returned, so a text found in several
            // batches picks the earliest. Searching one batch lets a test prove that several
            // fragments occur in the same statement, which Received over all batches cannot show.
            foreach (ReceivedCommand command in StandInServer.Snapshot())
            {
                if (command.CommandText.Contains(text)) return command.CommandText;
            }
            // Failing here, rather than returning null, lets callers pass the result straight to
            // Has.
            throw new Xunit.Sdk.XunitException("no batch contains " + text);
        }

        #endregion

        #region RptWJCC_EX 仓库进出存

        /// <summary>
        /// Shared setup for RptWJCC_EX: two grouping items, two warehouses, two goods, and
        /// IsUseNotTaxPrice and IsBeginDateASPreBalanceDate both set to 1. Only IsSizeVertical
        /// varies between callers.
        /// </summary>
        private static ReportRun Wjcc(string vertical)
        {
            ReportRun run = new ReportRun().OutItem("w.Warehouse_No", "仓库", true).OutItem("t1.Goods_No", "货号", true)
                .Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1001", "G1002")
                .Other("IsSizeVertical", vertical).Other("IsUseNotTaxPrice", "1").Other("IsBeginDateASPreBalanceDate", "1");
            return Period(run, "DateBegin", "DateEnd");
        }

        [Fact]
        public void RptWJCC_EX_Horizontal_SizesAndAmountsPerHead_LastDatesTakeMax()
        {
            // Horizontal layout: the size marker is expanded into per-size columns joined to each
            // head with $, so no single 尺码 column is left.
            ReportRun run = Wjcc("0").Placeholders("#尺码#", "#数量#", "#结算额#", "#入库时间段#", "#发货时间段#");

            DataSet ds = run.Calculate("RptWJCC_EX");

            string[] cols = Cols(ds);
            // The first six columns are the two output items, the two time-span columns, the size
            // class key, and then the first size column of the first head.
            Assert.Equal(new[] { "仓库", "货号", "入库时间段", "发货时间段", "__SizeClass__", "仓库期初库存$S1" }, cols[0..6]);
            Assert.Contains("厂家来货$结算额", cols);
            Assert.Contains("仓库期末库存$数量", cols);
            Assert.DoesNotContain("尺码", cols);
            Assert.NotNull(ds.Tables["SizeClass"]);
            // The period opens on day 1, but the expected receipt range starts on day 2. Each
            // time-span column joins the min first date and the max last date with '--', using
            // style 23 conversions.
            ReportRun.Has(ReportRun.Received(), "= W01", "= W02", "= G1001", "= G1002", "b.NotTaxPrice",
                "a.Receipt_Date between '" + D(2) + "' and '" + D(31) + "'",
                "min(首次入库日期),23) + '--' + convert(varchar,max(末次入库日期),23)",
                "min(首次出货日期),23) + '--' + convert(varchar,max(末次出货日期),23)");
        }

        [Fact]
        public void RptWJCC_EX_Vertical_JoinsSizeFieldName_PackSplitSignsAsHorizontal()
        {
            // With IsSizeVertical set to 1, sizes become rows under 尺码. Each head then keeps only
            // its quantity column, and per-size columns such as 包装拆分$S1 must not appear.
            ReportRun run = Wjcc("1").Placeholders("#尺码#", "#数量#");

            DataSet ds = run.Calculate("RptWJCC_EX");

            string[] cols = Cols(ds);
            Assert.Contains("尺码", cols);
            Assert.Contains("包装拆分$数量", cols);
            Assert.DoesNotContain("包装拆分$S1", cols);
            // In vertical mode, rows are matched to size definitions by field name, A.Size =
            // GZ.FieldName.
            Assert.Contains("INNER JOIN vGoodsSize GZ ON A.Goods_No = GZ.Goods_No AND A.Size = GZ.FieldName", ReportRun.Received());
            // In the destination-goods batch, a size quantity adds to 包装拆分 and is subtracted from
            // closing stock. The source-goods batch adds it to both 包装组成 and closing stock. These
            // fragments use bare \n line feeds, so they only match batch text built with \n.
            ReportRun.Has(Batch("PackDSTGoods"), ",'S1' AS Size \n,SUM(c.S1) AS 包装拆分$数量 \n,-SUM(c.S1) AS 仓库期末库存$数量");
            ReportRun.Has(Batch("PackSRCGoods"), ",SUM(c.S1) AS 包装组成$数量 \n,SUM(c.S1) AS 仓库期末库存$数量");
        }

        /// <summary>
        /// Each detail type maps to the bill-number column shown and to one fragment that selects
        /// its source rows. Receipt and delivery types differ only by their Type value or
        /// ReturnType text; PuReturn and Balance are recognised by their FROM clause.
        /// </summary>
        [Theory]
        [InlineData("PuReceipt", "厂家来货单号", "WHERE a.Type=1 and a.Posted=1")]
        [InlineData("PuReceipt2", "仓库调入单号", "WHERE a.Type=2 and a.Posted=1")]
        [InlineData("PuReceipt31", "收退货单号", "a.ReturnType='批发'")]
        [InlineData("PuReceipt32", "收退货单号", "a.ReturnType='零售'")]
        [InlineData("Delivery", "仓库出货单号", "where a.Type=1 and a.Posted=1")]
        [InlineData("Delivery2", "仓库出货单号", "where a.Type=2 and a.Posted=1")]
        [InlineData("Delivery3", "仓库调出单号", "where a.Type=3 and a.Posted=1")]
        [InlineData("PuReturn", "采购退货单号", "from PuReturn AS a")]
        [InlineData("Balance", "仓库损益单号", "from Balance AS a")]
        public void RptWJCC_EX_GetSecondDetail_ListsTheBillsOfTheRow(string detailType, string billColumn, string where)
        {
            ReportRun run = Wjcc("0");

            // Positional arguments: warehouse, goods, color, long, detail type, begin and end
            // date, and a final "0". Their order has to match the method's parameters, since Run
            // passes them through unnamed.
            DataTable dt = (DataTable)run.Run("RptWJCC_EX", "GetSecondDetail", "W01", "G1001", "C01", "L1", detailType, "2024-01-01", "2024-01-31", "0");

            // The bill column is expected at index 1 in all nine cases.
            Assert.Equal(billColumn, ReportRun.Columns(dt)[1]);
            Assert.Contains("合计", ReportRun.Columns(dt));
            // Here too the range runs from day 2 to day 31. Each key passed in is expected as a
            // quoted AND equality on its own table alias.
            ReportRun.Has(ReportRun.Received(), where, ">='" + D(2) + "'", "<='" + D(31) + "'",
                "AND a.Warehouse_No = 'W01'", "AND b.Goods_No = 'G1001'", "AND c.ColorID = 'C01'", "AND c.Long = 'L1'");
        }

        #endregion

        #region RptGSCheck 核销

        /// <summary>
        /// Shared setup for RptGSCheck: bill and goods as grouping items, two customers, two goods
        /// and January 2024. The caller picks IsVertical.
        /// </summary>
        private static ReportRun GsCheck(string vertical)
        {
            ReportRun run = new ReportRun().OutItem("a.CheckID", "单号", true).OutItem("a.Goods_No", "货号", true)
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1001", "G1002").Other("IsVertical", vertical);
            return Period(run, "DateBegin", "DateEnd");
        }

        [Fact]
        public void RptGSCheck_Horizontal_SizeColumns_CheckTypeAndDates()
        {
            // Adding 销售类型 as an output item brings an UPDATE that fills it from b.SaleType.
            // CheckTypeFilter values turn into a quoted IN list on that column.
            ReportRun run = GsCheck("0").OutItem("a.销售类型", "销售类型", true).Filter("CheckTypeFilter", "T1", "T2").Placeholders("#尺码#");

            DataSet ds = run.Calculate("RptGSCheck");

            Assert.Equal(new[] { "单号", "货号", "销售类型", "S1" }, Cols(ds)[0..4]);
            // Unlike RptWJCC_EX, this report sends its dates as parameters, so their expected form
            // comes from P rather than D.
            ReportRun.Has(ReportRun.Received(), "= C01", "= C02", "= G1001", "= G1002", "AND a.CheckDate >= @DateBegin",
                P("@DateBegin", new DateTime(2024, 1, 1)), P("@DateEnd", new DateTime(2024, 1, 31)),
                "UPDATE a SET a.销售类型=b.SaleType", "AND a.销售类型 IN ('T1','T2')");
        }

        [Fact]
        public void RptGSCheck_Vertical_SizeRowsFromTheProcedure()
        {
            ReportRun run = GsCheck("1").Placeholders("#尺码#");

            DataSet ds = run.Calculate("RptGSCheck");

            // Vertical mode has no per-size column. p_GetColDataFromSize and vgz.Size supply the
            // size rows, and the size and its DisplayIndex join the GROUP BY after the output
            // items.
            Assert.Equal(new[] { "单号", "货号", "尺码" }, Cols(ds));
            ReportRun.Has(ReportRun.Received(), "p_GetColDataFromSize", "vgz.Size AS 尺码", "GROUP BY  a.CheckID, a.Goods_No, vgz.Size, vgz.DisplayIndex");
        }

        [Fact]
        public void RptGSCheck_EmptyDate_IsIgnored()
        {
            // An empty DateEnd is skipped rather than parsed. Only the begin condition reaches the
            // SQL, and no @DateEnd parameter is sent at all.
            new ReportRun().OutItem("a.CheckID", "单号", true).Other("IsVertical", "0").Other("DateBegin", "2024-01-01").Other("DateEnd", "")
                .Calculate("RptGSCheck");

            ReportRun.Has(ReportRun.Received(), "AND a.CheckDate >= @DateBegin");
            Assert.DoesNotContain("@DateEnd", ReportRun.Received());
        }

        #endregion

        #region RptVIPFX 会员回头率

        [Fact]
        public void RptVIPFX_FiltersVipsByInputDateAndBirthday_SalesByDate()
        {
            // Four separate VIP conditions are set: input-date range, birth-year range,
            // birth-month range and the VIP filter table. The sale period uses lower-case keys.
            ReportRun run = new ReportRun().OutItem("a.Vip_Card", "会员卡", true).OutItem("SUM(a.Quantity)", "数量", false)
                .Filter("CustomerVipFilter", "V01", "V02").Filter("GoodsFilter", "G1001", "G1002")
                .Other("dateInputBegin", "2023-01-01").Other("dateInputEnd", "2023-12-31")
                .Other("YearBegin", "1980").Other("YearEnd", "1990").Other("MonthBegin", "3").Other("MonthEnd", "5");
            // The returned run is discarded; the test continues with run itself.
            Period(run, "dateBegin", "dateEnd");

            DataSet ds = run.Calculate("RptVIPFX");

            Assert.Equal(new[] { "会员卡", "数量" }, Cols(ds));
            // These dates are concatenated with DateTime's default ToString, which gives date and
            // time in the current culture, unlike D, which gives the short date only. A null
            // Input_Date falls back to 1911-01-01 in the comparison.
            ReportRun.Has(ReportRun.Received(), "= V01", "= V02", "= G1001",
                "isnull(a.Input_Date,'1911-01-01')>='" + new DateTime(2023, 1, 1) + "'",
                "DatePart(year,BirthDate) >= 1980", "DatePart(year,BirthDate) <= 1990",
                "DatePart(month,BirthDate) >= 3", "DatePart(month,BirthDate) <= 5",
                "a.CheckDate between '" + new DateTime(2024, 1, 1) + "' and '" + new DateTime(2024, 1, 31) + "'", "from [CheckL] a");
        }

        #endregion

        #region RptPuReceiptBy1 厂家来货

        [Fact]
        public void RptPuReceiptBy1_Horizontal_AppliesEachOption()
        {
            // Each Other option maps to one parameter. BillID and PostUser are wrapped in %, flags
            // become integers, and date strings become DateTime values.
            ReportRun run = new ReportRun().OutItem("a.PuReceiptID", "单号", true).OutItem("s.Supply_Name", "厂商", true).Placeholders("#尺码#")
                .Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G1001", "G1002").Filter("SupplyFilter", "S01", "S02")
                .Other("BillID", "PR01").Other("Posted", "1").Other("PostUser", "U1").Other("JiZhang", "1").Other("IsAgent", "0")
                .Other("PostedDateBegin", "2024-01-02").Other("InputDateEnd", "2024-01-29");
            Period(run, "DateBegin", "DateEnd");

            DataSet ds = run.Calculate("RptPuReceiptBy1");

            Assert.Equal(new[] { "单号", "厂商", "S1" }, Cols(ds)[0..3]);
            // In horizontal mode the size class key is the last column, after all size columns.
            Assert.Equal("__SizeClass__", Cols(ds)[^1]);
            // The supply filter brings in both the Supply join and the ID = a.Supply_No condition.
            ReportRun.Has(ReportRun.Received(), "= W01", "= G1002", "= S02", "ID = a.Supply_No", "left join Supply s",
                P("@PuReceiptID", "%PR01%"), P("@Posted", 1), P("@PostUser", "%U1%"), P("@JiZhang", 1), P("@IsAgent", 0),
                P("@DateBegin", new DateTime(2024, 1, 1)), P("@PostedDateBegin", new DateTime(2024, 1, 2)), P("@InputDateEnd", new DateTime(2024, 1, 29)));
        }

        [Fact]
        public void RptPuReceiptBy1_AgentVertical_NoSupplyFilter_SizeRows()
        {
            // Column order follows the call order: OutItem 单号, then the size marker, then OutItem
            // 条码. That is why 尺码 ends up between the two output items.
            ReportRun run = new ReportRun().OutItem("a.PuReceiptID", "单号", true).Placeholders("#尺码#").OutItem("bc.BarCode", "条码", true)
                .Filter("WarehouseFilter", "W01", "W02").Other("BillType", "AgentPuReceiptBy1").Other("IsVerticalSize", "1");

            DataSet ds = run.Calculate("RptPuReceiptBy1");

            Assert.Equal(new[] { "单号", "尺码", "条码" }, Cols(ds));
            // Vertical mode produces no SizeClass table, unlike the horizontal runs.
            Assert.Null(ds.Tables["SizeClass"]);
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "= W02", "DROP COLUMN Quantity", "LEFT JOIN Warehouse wd", "GROUP BY  a.PuReceiptID, bc.BarCode, a.Size, DS.DisplayIndex");
            // Without a SupplyFilter, the supplier ID condition must be absent.
            Assert.DoesNotContain("ID = a.Supply_No", sql);
        }

        #endregion

        #region RptCIOS 入库/出库/销售/库存

        [Fact]
        public void RptCIOS_Horizontal_StockPerDayOfThePeriod()
        {
            // A three-day period keeps the per-day statements countable: one select per day from
            // day 1 to day 3.
            ReportRun run = new ReportRun().OutItem("BillDate", "日期", true).OutItem("t1.Goods_No", "货号", true).Placeholders("#尺码#", "#数量#", "#吊牌额#")
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1001", "G1002")
                .Other("DateBegin", "2024-01-01").Other("DateEnd", "2024-01-03").Other("IsSizeVertical", "0");

            DataSet ds = run.Calculate("RptCIOS");

            // 每店的列随客户行而来;替代品没有客户行,故只有分组列
            Assert.Equal(new[] { "日期", "货号", "__SizeClass__" }, Cols(ds));
            string sql = ReportRun.Received();
            // Daily stock amount is computed as quantity times g.UnitPrice.
            ReportRun.Has(sql, "= C01", "= C02", "= G1001", "a.Tin_Date between '" + D(1) + "' and '" + D(3) + "'",
                "select '" + D(1) + "',t1.Customer_ID", "select '" + D(3) + "',t1.Customer_ID", "库存吊牌额=库存数量*g.UnitPrice");
            // A select for day 4 would mean the days ran past DateEnd.
            Assert.DoesNotContain("select '" + new DateTime(2024, 1, 4).ToShortDateString() + "'", sql);
        }

        [Fact]
        public void RptCIOS_Vertical_SizeRowsAtTheEndDate()
        {
            ReportRun run = new ReportRun().OutItem("t1.Goods_No", "货号", true).Placeholders("#尺码#", "#数量#")
                .Filter("CustomerFilter", "C01", "C02").Other("DateBegin", "2024-01-01").Other("DateEnd", "2024-01-03").Other("IsSizeVertical", "1");

            DataSet ds = run.Calculate("RptCIOS");

            Assert.Equal(new[] { "货号", "尺码", "__SizeClass__" }, Cols(ds));
            // Vertical mode writes only the end date, and as ISO text rather than a culture short
            // date. The GROUP BY fragment is written with \r\n and converted to
            // Environment.NewLine, so it matches on any platform.
            ReportRun.Has(ReportRun.Received(), "select '2024-01-03',t1.Customer_ID", "gm.FieldName = 'S10'", "group by BillDate,Customer_ID,Goods_No,ColorID,Long\r\n,Size".Replace("\r\n", Environment.NewLine));
        }

        #endregion

        #region RptScalarApply 额度分配

        private static ReportRun Scalar(string vertical)
        {
            ReportRun run = new ReportRun().OutItem("GC.Color", "颜色", true).Filter("GoodsFilter", "G1001", "G1002")
                .Other("Warehouse_No", "W01").Other("IsSizeVertical", vertical);
            DataTable dt = run.Table("AssignScalarFilter", "AssignScalarID");
            dt.Rows.Add("AS01");
            dt.Rows.Add("AS02");
            return run;
        }

        [Fact]
        public void RptScalarApply_Horizontal_SizeColumnsPerQuantity()
        {
            DataSet ds = Scalar("0").Calculate("RptScalarApply");

            string[] cols = Cols(ds);
            // The fixed descriptive columns come first, then the size class key, the 颜色 grouping
            // item, and then the per-size 订数 columns.
            Assert.Equal(new[] { "仓库编号", "仓库名称", "额度编号", "额度说明", "货号", "品名", "__SizeClass__", "颜色", "订数$S1" }, cols[0..9]);
            Assert.Contains("建议数$合计", cols);
            // Filter values are each sent under the name @P0, so finding AS02 shows that the
            // second row was sent as well.
            ReportRun.Has(ReportRun.Received(), P("@Warehouse_No", "W01"), P("@P0", "AS02"), "= G1002", "E.AssignScalarID = AssignScalarID");
        }

        [Fact]
        public void RptScalarApply_Vertical_SizeRows()
        {
            DataSet ds = Scalar("1").Calculate("RptScalarApply");

            // Vertical layout has no size class column and one plain column per measure.
            Assert.Equal(new[] { "仓库编号", "仓库名称", "额度编号", "额度说明", "货号", "品名", "颜色", "尺码", "订数", "累计分配数", "自由库存数", "分配欠数", "建议数" }, Cols(ds));
        }

        [Fact]
        public void RptScalarApply_CalcAssignScalarDelivery_OnTheConditionsWarehouse()
        {
            // Run returns the name of the table it created. The test checks only the ## prefix,
            // then locates the batch whose INTO names that table.
            string table = (string)Scalar("0").Run("RptScalarApply", "CalcAssignScalarDelivery", "##Scalar", "##Order");

            Assert.StartsWith("##", table);
            string sql = Batch("INTO " + table);
            // Delivered quantities come from Delivery, limited by the @Warehouse_No parameter.
            // Each size is read through a CASE on GS.FieldName, with S10 among the branches.
            ReportRun.Has(sql, "FROM Delivery A", "A.Warehouse_No = @Warehouse_No", "FROM [##Order]", "WHEN GS.FieldName = 'S10' THEN ISNULL(C.S10,0)");
            ReportRun.Has(ReportRun.Received(), P("@Warehouse_No", "W01"), "SELECT 1 FROM ##Scalar");
        }

        [Fact]
        public void RptScalarApply_CalcAssignScalarBalanceData_LessTheDeliveredQuantities()
        {
            // Takes the scalar, order and delivered table names, and returns the balance table
            // name.
            string table = (string)Scalar("0").Run("RptScalarApply", "CalcAssignScalarBalanceData", "##Scalar", "##Order", "##Delivered");

            ReportRun.Has(Batch("INTO " + table), "SUM(Quantity) As Quantity", "GROUP BY AssignScalarID, Goods_No, ColorID, Long, Size");
            // Quantities are summed per scalar, goods, color, long and size, with the delivered
            // quantities entering negated. The \r\n in the fragment is converted to the platform
            // newline.
            ReportRun.Has(ReportRun.Received(), "SELECT 1 FROM ##Scalar", "FROM [##Order]", "-1 * ISNULL(Quantity,0)\r\n FROM ##Delivered".Replace("\r\n", Environment.NewLine));
        }

        #endregion

        #region RptAgentHPYZ 批发进销存

        [Fact]
        public void RptAgentHPYZ_OrdersByChannel_TerminalArrivalDateWhenAsked()
        {
            // With no Other options, the order batch filters on an empty ChannelID, and the
            // terminal arrival date comes from the ShopTin batch.
            ReportRun run = new ReportRun().OutItem("a.Goods_No", "货号", true).OutItem("SUM(a.采购数)", "采购数", false)
                .OutItem("MIN(a.终端到货日期)", "终端到货日期", false).OutItem("SUM(a.总库存)", "总库存", false)
                .Filter("GoodsFilter", "G1001", "G1002");

            DataSet ds = run.Calculate("RptAgentHPYZ");

            Assert.Equal(new[] { "货号", "采购数", "终端到货日期", "总库存" }, Cols(ds));
            ReportRun.Has(ReportRun.Received(), "= G1001", "= G1002", "WHERE UserNo = '9001'", "from CStock a");
            ReportRun.Has(Batch("(Goods_No,ColorID,Long,采购数,未达数)"), "from Orders a", "and a.ChannelID = ''");
            ReportRun.Has(Batch("from [ShopTin] a"), "Min(a.Tin_Date) as 终端到货日期");
        }

        #endregion

        #region Rptlsxc 零售小票

        private static ReportRun Lsxc()
        {
            // Shared setup for Rptlsxc; 店铺库存 is an aggregated output item over the CustomerStock
            // column.
            ReportRun run = new ReportRun().OutItem("a.CheckID", "小票号", true).OutItem("MAX(CS.CustomerStock)", "店铺库存", false)
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1001", "G1002");
            return Period(run, "DateBegin", "DateEnd");
        }

        [Fact]
        public void Rptlsxc_ReceiptsOfThePeriod_WithShopStock()
        {
            DataSet ds = Lsxc().Calculate("Rptlsxc");

            Assert.Equal(new[] { "小票号", "店铺库存" }, Cols(ds));
            // The fragments keep the double spaces of the generated SQL ("and  A.CheckDate", "from
            // [CheckL]"), since the expected text must match character for character.
            ReportRun.Has(ReportRun.Received(), "= C02", "= G1002", "A.CheckDate>='" + D(1) + "' and  A.CheckDate<='" + D(31) + "'", "from  [CheckL] A", "as CustomerStock");
        }

        [Fact]
        public void Rptlsxc_GetCustomerStockTable_StockOfTheConditionsAtTheEndDate()
        {
            // Takes the name of the receipts table and returns a new table grouped per customer,
            // goods and color. The customer and goods filters of the run still reach the SQL.
            string table = (string)Lsxc().Run("Rptlsxc", "GetCustomerStockTable", "##Check");

            ReportRun.Has(Batch("INTO " + table), "as CustomerStock", "GROUP BY a.Customer_ID,a.Goods_No,a.ColorID");
            ReportRun.Has(ReportRun.Received(), "= C01", "= G1001");
        }

        #endregion

        #region Rptshikebiao 时刻表

        [Fact]
        public void Rptshikebiao_HourlySalesPerShop()
        {
            ReportRun run = Period(new ReportRun().Filter("CustomerFilter", "C01", "C02"), "DateBegin", "DateEnd");

            DataSet ds = run.Calculate("Rptshikebiao");

            // 结果表由 EXEC (@sql) 建成,替代品不知其列
            Assert.Empty(Cols(ds));
            // Sales are bucketed per hour with DATEPART(HOUR, a.CheckTime) and per customer; the
            // total column is 合计$数量.
            ReportRun.Has(ReportRun.Received(), "= C01", "= C02", "a.CheckDate between '" + D(1) + "' and '" + D(31) + "'",
                "group by DATEPART(HOUR,a.CheckTime),a.Customer_ID", "B.Quantity As 合计$数量", "EXEC (@sql)");
        }

        #endregion

        #region RptStockLabelByCustomer

        [Fact]
        public void RptStockLabelByCustomer_SizeRowsOfTodaysStock()
        {
            // IsShowNoQtyRecord is set to 1, so the test expects the HAVING that keeps only
            // non-zero totals to be absent.
            ReportRun run = new ReportRun().OutItem("t1.Goods_No", "货号", true).Filter("CustomerFilter", "C01", "C02")
                .Filter("GoodsFilter", "G1001", "G1002").Other("IsShowNoQtyRecord", "1");

            DataSet ds = run.Calculate("RptStockLabelByCustomer");

            // The column list is fixed except for 货号, which comes from the output item.
            Assert.Equal(new[] { "店铺编号", "店铺简称", "货号", "货品名称", "颜色编号", "颜色说明", "内长", "尺码", "数量", "吊牌价", "吊牌额", "图片", "__SizeClass__" }, Cols(ds));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "= C02", "= G1002", "p_GetColDataFromSizeNotDelete");
            Assert.DoesNotContain("having  isnull(sum(t1.Total),0)<>0", sql);
        }

        #endregion

        #region CostHelper(第 2 组报表无一走到)

        [Fact]
        public void CostHelper_CalCost_WithoutSavedCost_RunsTheProcedureOnDistinctGoods()
        {
            // CalCost fills result with the name of the table it created; the assertions below
            // embed that name, so they depend on the call having run.
            string result = null;
            // Clears previously recorded commands, so Received holds only the SQL from this test.
            StandInServer.Clear();

            Assert.True(new CostHelper(new DataAccess()).CalCost("##Goods", "ID", new DateTime(2024, 1, 31), ref result));

            string sql = ReportRun.Received();
            // The distinct goods IDs are copied under the Goods_No name, the saved cost for the
            // date is looked up, and p_GetCostPrice fills the result table. An index on Goods_No
            // is then created on it.
            ReportRun.Has(sql, "SELECT DISTINCT ID AS [Goods_No] INTO ", "WHERE SaveDate='" + D(31) + "'",
                "EXEC p_GetCostPrice  '" + result + "','##", "','','" + D(31) + "'", "ON [dbo].[" + result + "](Goods_No ASC)");
            // An empty goods table name makes CalCost return false.
            Assert.False(new CostHelper(new DataAccess()).CalCost("", "ID", DateTime.Today, ref result));
        }

        [Fact]
        public void CostHelper_CalCompanyCost_PerCompany()
        {
            string result = "##CompanyCost";
            StandInServer.Clear();

            // The company ID C'1 contains a quote, which is doubled in both the WHERE and the
            // EXEC. The caller's result name ##CompanyCost is used as given.
            Assert.True(new CostHelper(new DataAccess()).CalCompanyCost("##Goods", "Goods_No", "C'1", new DateTime(2024, 1, 31), ref result));

            ReportRun.Has(ReportRun.Received(), "AND Company_ID='C''1'", "EXEC p_GetCompanyCostPrice  '##CompanyCost','##Goods','','C''1','" + D(31) + "'");
            // An empty company ID makes CalCompanyCost return false.
            Assert.False(new CostHelper(new DataAccess()).CalCompanyCost("##Goods", "Goods_No", "", DateTime.Today, ref result));
        }

        #endregion

        #region RptLabelBusinessFollow 标签业务跟踪

        [Fact]
        public void RptLabelBusinessFollow_BillsAndLabelOfTheLabelNo()
        {
            // The label number has surrounding spaces and a quote. The expected SQL has it trimmed
            // and the quote doubled ('LB''01').
            ReportRun run = new ReportRun().Other("LabelNo", " LB'01 ");

            DataSet ds = run.Calculate("RptLabelBusinessFollow");

            // This report returns two named tables, GoodsLabel and GoodsLabelBill, instead of
            // ReportData.
            Assert.Equal(new[] { "标签", "状态", "生成日期", "供应商编号", "供应商简称", "仓库编号", "仓库简称", "店铺编号", "店铺简称" }, ReportRun.Columns(ds.Tables["GoodsLabel"]));
            Assert.Equal(new[] { "单据类型", "单号", "单据日期", "手工单号", "出货单位", "收货单位", "价格类型", "更新时间" }, ReportRun.Columns(ds.Tables["GoodsLabelBill"]));
            ReportRun.Has(ReportRun.Received(), "from GoodsLabelBill where LabelNo = 'LB''01'", "where g.LabelNo = 'LB''01'");
        }

        #endregion

        #region RptChangeCardTrack 会员卡更换追溯

        [Fact]
        public void RptChangeCardTrack_ReadsTheIntegralAmountOfTheOldCard()
        {
            ReportRun run = new ReportRun().OutItem("a.VIP", "新卡号", true).OutItem("a.OldVIP", "旧卡号", true)
                .OutItem("a.Integral", "积分", true).Filter("CustomerVIPFilter", "V01", "V02");
            Period(run, "dateBegin", "dateEnd");

            DataSet ds = run.Calculate("RptChangeCardTrack");

            Assert.Equal(new[] { "新卡号", "旧卡号", "积分" }, Cols(ds));
            // The old card's integral comes from p_VipGetIntegral, joined on OldVIP and exposed as
            // Integral. The period bound uses Input_Date with DateTime's default string.
            ReportRun.Has(ReportRun.Received(), "= V01", "= V02", "EXEC p_VipGetIntegral", "ti.IntegralAmount AS Integral",
                "ON v.OldVIP=ti.VIP", "WHERE Exists(select 1 from", "v.Input_Date >= '" + new DateTime(2024, 1, 1) + "'");
        }

        #endregion

        #region RptYSZB 应收总表

        [Fact]
        public void RptYSZB_StopsWhereTheStandInGivesTheAccountProcedureNoColumns()
        {
            ReportRun run = Period(new ReportRun().OutItem("a.customer_id", "客户", true).Filter("CustomerFilter", "C01", "C02"), "DateBegin", "DateEnd");

            // pn_GetCustomerAccount 在 SQL Server 上返回其列;替代品不返回结果,空表建不成临时表
            Assert.Throws<StandInException>(delegate { run.Calculate("RptYSZB"); });

            // The SQL sent before the exception is still recorded. The begin date, day 1, is
            // expected both as SaveDate and as @EndDate for pn_GetCustomerAccount.
            ReportRun.Has(ReportRun.Received(), "= C01", "= C02", "WHERE SaveDate = '" + D(1) + "'",
                "exec pn_GetCustomerAccount @CustomerTable = '##", ", @EndDate = '" + D(1) + "'");
        }

        #endregion

        #region RptZPrice 调价单

        private static ReportRun ZPrice()
        {
            ReportRun run = new ReportRun().OutItem("a.adjustno", "调价单", false).OutItem("c.goods_no", "货号", false)
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1001", "G1002");
            return Period(run, "dateBegin", "dateEnd");
        }

        [Fact]
        public void RptZPrice_PostedAdjustmentsOfThePeriod()
        {
            DataSet ds = ZPrice().Calculate("RptZPrice");

            Assert.Equal(new[] { "调价单", "货号" }, Cols(ds));
            // Adjustment dates go in as the raw input text 2024-01-01, not as a culture short
            // date.
            ReportRun.Has(ReportRun.Received(), "= C02", "= G1002", "and a.Adjust_Date>='2024-01-01'", "and a.Adjust_Date<='2024-01-31'");
        }

        [Theory]
        [InlineData("1", "1", "零售价,结算价")]
        [InlineData("1", "0", "零售价")]
        [InlineData("0", "1", "结算价")]
        public void RptZPrice_GetSecondDetail_AddsThePricesAsked(string type1, string type2, string prices)
        {
            // Takes an adjustment number and two 0/1 flags. Each flag set to 1 appends one price
            // column, retail before settlement.
            DataTable dt = (DataTable)ZPrice().Run("RptZPrice", "GetSecondDetail", "TJ'01", type1, type2);

            // For example, flags "1","0" give the eight fixed columns followed by 零售价 only.
            string[] expected = ("Size_Class,调价单,店铺编号,店铺名称,生效日期,失效日期,货号,品名," + prices).Split(',');
            Assert.Equal(expected, ReportRun.Columns(dt));
            // The quote in TJ'01 is expected doubled.
            Assert.Contains("where adjustno='TJ''01'", ReportRun.Received());
        }

        #endregion

        #region RptCustomerCategoryPerformanceGuide

        [Fact]
        public void RptCustomerCategoryPerformanceGuide_TargetsAndSalesPerShopDay()
        {
            ReportRun run = Period(new ReportRun().OutItem("CT.Customer_Na", "店铺名称", true).Filter("CustomerFilter", "C01", "C02"), "dateBegin", "dateEnd");

            DataSet ds = run.Calculate("RptCustomerCategoryPerformanceGuide");

            // Target, actual and rate columns for the sales amount come first. The output item
            // 店铺名称 is last in the columns but first in the GROUP BY, before A.Region.
            Assert.Equal(new[] { "区域", "店铺编号", "店铺简称", "日期", "月份", "销售金额$目标", "销售金额$实际", "销售金额$达成率", "店铺名称" }, Cols(ds));
            ReportRun.Has(ReportRun.Received(), "= C01", "= C02", "AND A.CheckDate >= '" + new DateTime(2024, 1, 1) + "'",
                "AND A.CheckDate <= '" + new DateTime(2024, 1, 31) + "'", "FROM CustomerCategoryPerformanceGuide A", "GROUP BY  CT.Customer_Na,A.Region");
        }

        #endregion

        #region RptPrepayChargeCF

        [Fact]
        public void RptPrepayChargeCF_RefundsOfTheSuppliersInTheTimeRange()
        {
            ReportRun run = new ReportRun().OutItem("A.PrepayChargeCFID", "单号", false).OutItem("sup.Supply_Na", "厂商", false)
                .Filter("SupplyFilter", "S01", "S02");
            // This report reads its period from a TimeFilter table of ID/Timer rows instead of
            // Other keys; the Begin and End rows become the between range.
            DataTable time = run.Table("TimeFilter", "ID", "Timer");
            time.Rows.Add("Begin", "2024-01-01");
            time.Rows.Add("End", "2024-01-31");

            DataSet ds = run.Calculate("RptPrepayChargeCF");

            Assert.Equal(new[] { "单号", "厂商" }, Cols(ds));
            ReportRun.Has(ReportRun.Received(), "= S01", "= S02", "a.PrepayChargeCF_Date between '" + D(1) + "' and '" + D(31) + "'");
        }

        #endregion

        #region RptQcCollectData 质检汇总

        [Fact]
        public void RptQcCollectData_EachBranchTakesItsOwnBillAsOriginal()
        {
            // Each of the three bill branches selects its own ID as OriginalID
            // (PreReceiptNotifyID, DeliveryID, DealereturnID). ShowSize adds per-size heads and a
            // SizeClass table.
            ReportRun run = new ReportRun().OutItem("A.BillName", "单据类型", true).OutItem("A.OriginalID", "原单号", true)
                .OutItem("送检比例", "送检比例", false).OutItem("不合格率", "不合格率", false)
                .Filter("CustomerFilter", "C01", "C02").Filter("WarehouseFilter", "W01", "W02").Filter("SupplyFilter", "S01", "S02")
                .Filter("GoodsFilter", "G1001", "G1002").Other("ShowSize", "1");
            // The QcCodeFilter row reaches the SQL as = Q01, together with the B.QCID = QCID
            // match.
            run.Table("QcCodeFilter", "QCID").Rows.Add("Q01");
            Period(run, "PreReceiptDateBegin", "PreReceiptDateEnd");
            // Only the lower bound of the quality-check date is set, so only QualityCheck_Date >=
            // day 2 is expected.
            run.Other("QcDateBegin", "2024-01-02");

            DataSet ds = run.Calculate("RptQcCollectData");

            string[] cols = Cols(ds);
            Assert.Equal(new[] { "单据类型", "原单号", "预收数$S1" }, cols[0..3]);
            // The last three columns are the 不合格数 total, then the two rate output items in the
            // order they were added.
            Assert.Equal(new[] { "不合格数$合计", "送检比例", "不合格率" }, cols[^3..]);
            Assert.NotNull(ds.Tables["SizeClass"]);
            ReportRun.Has(ReportRun.Received(), "= C01", "= W02", "= S01", "= G1002", "= Q01", "WHERE B.QCID = QCID",
                "A.PreReceipt_Date >= '" + D(1) + "' AND A.PreReceipt_Date <= '" + D(31) + "'", "A.QualityCheck_Date >= '" + D(2) + "'",
                "As OutItemName, A.PreReceiptID, A.PreReceiptNotifyID As OriginalID,",
                "CAST(W.Warehouse_Na AS VARCHAR(50)) As OutItemName, A.PreReceiptID, A.DeliveryID As OriginalID,",
                "CAST(Cust.Abbrev AS VARCHAR(50)) As OutItemName, A.PreReceiptID, A.DealereturnID As OriginalID,",
                "INNER JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_No AND B.Size = GS.Size");
        }

        #endregion

        #region Rpt_CheckProfit 核销利润

        [Fact]
        public void Rpt_CheckProfit_ExpenseColumnsInPlaceOfTheMarker()
        {
            // The #经营费用# marker is replaced by expense columns; here the expected list holds only
            // its 合计 column.
            ReportRun run = new ReportRun().OutItem("a.Customer_ID", "店铺", true).OutItem("SUM(a.DiscountAmount)", "实收金额", false).Placeholders("#经营费用#")
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G1001", "G1002").Other("Locale", "zh-CN");
            Period(run, "DateBegin", "DateEnd");

            DataSet ds = run.Calculate("Rpt_CheckProfit");

            Assert.Equal(new[] { "店铺", "实收金额", "经营费用$合计" }, Cols(ds));
            // Filter values are sent as @P0 parameters. The same @DateBegin/@DateEnd pair bounds
            // both the sales dates and the charge dates.
            ReportRun.Has(ReportRun.Received(), P("@P0", "C02"), P("@P0", "G1002"), "a.CheckDate  BETWEEN @DateBegin AND @DateEnd",
                P("@DateBegin", new DateTime(2024, 1, 1)), P("@DateEnd", new DateTime(2024, 1, 31)), "a.Charge_Date  BETWEEN @DateBegin AND @DateEnd");
        }

        #endregion

        #region RptCustomerAccountGather 客户往来汇总

        private static ReportRun AccountGather(string details)
        {
            // ShowPaymentAndCharges chooses between detailed expense and payment heads ("1") and
            // plain sums ("0").
            ReportRun run = new ReportRun().OutItem("Customer.Customer_Na", "店铺名称", false).Filter("CustomerFilter", "C01", "C02")
                .Other("ShowPaymentAndCharges", details);
            return Period(run, "BeginDate", "EndDate");
        }

        [Fact]
        public void RptCustomerAccountGather_WithDetails_ShowsTheRetailExpenseTotal_CreditIncludesShortExec()
        {
            DataSet ds = AccountGather("1").Calculate("RptCustomerAccountGather");

            string[] cols = Cols(ds);
            Assert.Equal(new[] { "店铺编号", "店铺简称", "店铺名称", "信用额" }, cols[0..4]);
            Assert.Equal(new[] { "零售", "零售费用$合计", "费用$合计", "回款$合计", "调出" }, cols[9..14]);
            // The begin date appears as the literal @EndDate='2024-01-01', and one day later as
            // the @StartDate parameter. @EndDate also appears as a parameter for day 31.
            ReportRun.Has(ReportRun.Received(), "= C01", "= C02", "@EndDate='2024-01-01'", P("@StartDate", new DateTime(2024, 1, 2)),
                P("@EndDate", new DateTime(2024, 1, 31)), "A.SubScription_Date <= '2024-01-31'");
            // Credit is increased by the amounts from CreditShortExec, with nulls counted as 0.
            ReportRun.Has(Batch("FROM CreditShortExec"), "SET Credit = ISNULL(Credit,0) + ISNULL(Amount,0)");
        }

        [Fact]
        public void RptCustomerAccountGather_WithoutDetails_ShowsExpenseAndPaymentSums()
        {
            DataSet ds = AccountGather("0").Calculate("RptCustomerAccountGather");

            Assert.Equal(new[] { "零售", "费用", "回款", "调出" }, Cols(ds)[9..13]);
            // This is checked against all received SQL, so the detailed head must not appear even
            // in intermediate statements.
            Assert.DoesNotContain("零售费用$合计", ReportRun.Received());
        }

        [Theory]
        [InlineData("出货", "出货单号", "a.ModuleID='Delivery'", "b.Delivery_Date>='2024-01-01'")]
        [InlineData("退货", "退货单号", "a.ModuleID='Pureceipt'", "b.Receipt_Date>='2024-01-01'")]
        [InlineData("零售", "核销单号", "FROM [Check] a", "a.Customer_ID='C''01'")]
        [InlineData("调出", "调出单号", "A.AccountingType=2", "b.Tout_Date<='2024-01-31'")]
        [InlineData("调入", "调出单号", "A.AccountingType=1", "b.Tout_Date<='2024-01-31'")]
        public void RptCustomerAccountGather_GetSecondDetail_BillsOfTheShop(string type, string billColumn, string source, string filter)
        {
            // The customer ID C'01 contains a quote and is expected doubled. 调出 and 调入 both show
            // 调出单号, so only AccountingType 2 or 1 tells them apart.
            DataTable dt = (DataTable)AccountGather("0").Run("RptCustomerAccountGather", "GetSecondDetail", type, "C'01", "2024-01-01", "2024-01-31");

            Assert.Equal(billColumn, ReportRun.Columns(dt)[0]);
            Assert.Equal("结算额", ReportRun.Columns(dt)[^1]);
            ReportRun.Has(ReportRun.Received(), source, filter, "'C''01'");
        }

        #endregion

        #region RptVipIntegralSale 会员积分汇总

        /// <summary>
        /// params lets a caller pass no VIPs at all, which leaves the CustomerVip table empty.
        /// </summary>
        private static ReportRun IntegralSale(params string[] vips)
        {
            ReportRun run = new ReportRun().OutItem("A.Vip", "会员卡号", false).OutItem("A.TotalIntegral", "期末积分", false);
            DataTable dt = run.Table("CustomerVip", "Vip");
            foreach (string vip in vips) dt.Rows.Add(vip);
            return Period(run, "BillDateBegin", "BillDateEnd");
        }

        [Fact]
        public void RptVipIntegralSale_IntegralsOfTheGivenVips()
        {
            DataSet ds = IntegralSale("V01", "V02").Calculate("RptVipIntegralSale");

            Assert.Equal(new[] { "会员卡号", "期末积分" }, Cols(ds));
            // Two @EndDate values are expected: 2023-12-31, the day before the period, and day 31.
            ReportRun.Has(ReportRun.Received(), P("@P0", "V01"), P("@P0", "V02"), "@EndDate = '" + new DateTime(2023, 12, 31).ToShortDateString() + "'",
                "@EndDate = '" + D(31) + "'", "A.CheckDate >='" + D(1) + "' AND A.CheckDate <= '" + D(31) + "'", "FROM VIPAddIntegral A");
        }

        [Fact]
        public void RptVipIntegralSale_EmptyVipTable_TakesTheUsersVips()
        {
            IntegralSale().Calculate("RptVipIntegralSale");

            string sql = ReportRun.Received();
            // With an empty VIP table the join is left out, and VIPs are taken from CustomerVIP
            // for the session user instead.
            Assert.DoesNotContain("INNER JOIN  B ON", sql);
            ReportRun.Has(sql, "FROM CustomerVIP a", "AND UserNo = '9001'");
        }

        #endregion

        #region RptVipMonthConsume 会员月消费统计

        /// <summary>
        /// Rule 0 adds an OR EXISTS over Customer, rule 2 filters on OriginalCustomer, and rule 1
        /// on Customer_ID, each against GroupCustomer_ID C01.
        /// </summary>
        [Theory]
        [InlineData("0", "OR EXISTS( SELECT 1 FROM Customer ")]
        [InlineData("2", "AND ( VIP.OriginalCustomer = 'C01' )")]
        [InlineData("1", "AND ( VIP.Customer_ID = 'C01' )")]
        public void RptVipMonthConsume_MonthsOfTheYear_VipsOfTheGroupByRule(string rule, string where)
        {
            ReportRun run = new ReportRun().OutItem("VIP.Vip_Name", "会员姓名", true).Filter("CustomerVipFilter", "V01", "V02")
                .Other("GroupCustomer_ID", "C01").Other("PosReportVipFilterRule", rule).Other("Year", "2024");

            DataSet ds = run.Calculate("RptVipMonthConsume");

            Assert.Equal(new[] { "Vip", "会员姓名", "合计$消费数", "合计$消费额", "合计$积分", "当前积分" }, Cols(ds));
            // The condition for month 12 is asserted. The year reaches the SQL as the integer
            // parameter @Year, and the group customer as @Value.
            ReportRun.Has(ReportRun.Received(), "= V01", "= V02", "DATEPART(MONTH,a.CheckDate)=12", P("@Year", 2024), P("@Value", "C01"), where,
                "GROUP BY  VIP.Vip_Name,a.Vip", "p_VipGetIntegral");
        }

        #endregion
    }
}
