/*
 * Runs one report per test through ReportRun and checks what it produces. Each test sets output
 * items, placeholder items, filter values and other parameters on a fresh ReportRun. It then calls
 * Calculate, or Run with a detail method name, and checks the captions of the resulting table. It
 * also checks the fragments expected in the T-SQL text returned by ReportRun.Received. Private
 * builders such as PreAssign, Vips, Shelves, Analysis, Balance and Usable give one report's
 * Calculate and GetSecondDetail tests the same starting inputs. Every Filter call here passes two
 * values, and the Calculate tests mostly look only for the second, such as "= C02".
 */
using System;
using System.Data;
using System.IO;
using Xunit;

namespace ReportBusiness.Tests
{
    /// <summary>
    /// 第 8 组报表:经 ReportHost 运行,所问输出项的列与条件值到达替代品收到的 T-SQL
    /// </summary>
    public class Group8Tests
    {
        #region 帮助方法

        /// <summary>
        /// Takes the captions of the table named ReportData in the DataSet from Calculate.
        /// DataTableCollection's name indexer gives null when no table has that name. Tests of
        /// other outputs, such as GetSecondDetail tables or Rpt_BalanceTotal's Tables[0], call
        /// ReportRun.Columns directly.
        /// </summary>
        private static string[] Data(DataSet ds)
        {
            return ReportRun.Columns(ds.Tables["ReportData"]);
        }

        /// <summary>
        /// 前 n 列
        /// </summary>
        private static string[] Head(string[] columns, int n)
        {
            // The array is sized exactly n. Array.Copy then takes columns[0..n-1], so
            // Head(columns, 3) on a 20-caption array keeps the first 3. If n exceeds
            // columns.Length, Array.Copy throws ArgumentException. A negative n fails earlier,
            // when the array is created.
            string[] head = new string[n];
            Array.Copy(columns, head, n);
            return head;
        }

        #endregion

        [Fact]
        public void Rpt_ShopReceiveBySupply_Vertical_SplitsSizesIntoRows_AndFiltersShopsGoodsSuppliesDates()
        {
            // Both items are passed true and come first. The caption assertion below expects
            // captions in the same order the OutItem calls are made.
            ReportRun run = new ReportRun().OutItem("a.ShopTinID", "单号", true).OutItem("ct.Customer_Na", "店铺", true);
            // The size placeholder sits between the group items and the summed quantity. In the
            // vertical layout its caption "尺码" is expected at exactly that position, third of
            // four.
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false)
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G01", "G02").Filter("SupplyFilter", "S01", "S02");
            // Others takes alternating name and value arguments. Each date is distinct, so the SQL
            // fragments below can tell which parameter went where.
            run.Others("IsVertical", "1", "DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "PostDateBegin", "2024-02-01",
                "InputDateEnd", "2024-03-31", "BillID", "ST9", "Posted", "1", "Operator", "9002");

            DataSet ds = run.Calculate("Rpt_ShopReceiveBySupply");

            Assert.Equal(new[] { "单号", "店铺", "尺码", "数量" }, Data(ds));
            Assert.NotNull(ds.Tables["SizeClass"]);
            // Here the end date reaches the SQL unchanged, as 01/31/2024 00:00:00. Text filters
            // such as BillID and Operator are expected wrapped in % for a LIKE match. The
            // PostDateBegin key is expected as the @PostedDateBegin parameter.
            ReportRun.Has(ReportRun.Received(), "= C02", "= G02", "= S02", "CAST('S10' AS VARCHAR(5)) as Size",
                "AND a.Tin_Date >= @DateBegin", "@DateEnd = 01/31/2024 00:00:00", "AND a.postedDate >= @PostedDateBegin",
                "AND a.Input_Date <= @InputDateEnd", "@BillID = %ST9%", "@Posted = 1", "@Operator = %9002%",
                "vgz.Size AS 尺码", "GROUP BY  a.ShopTinID, ct.Customer_Na, vgz.Size, vgz.DisplayIndex");
        }

        [Fact]
        public void RptPreReceiptTrack_ShowSize_ComparesPreReceiptWithVerifiedBySize()
        {
            ReportRun run = new ReportRun().OutItem("A.BillName", "单据名称", true).OutItem("A.Goods_No", "货号", true)
                .Filter("CustomerFilter", "C01", "C02").Filter("WarehouseFilter", "W01", "W02").Filter("SupplyFilter", "S01", "S02").Filter("GoodsFilter", "G01", "G02");
            // ShowSize "1" is expected to spread quantities into one column per size, captioned
            // group$size.
            run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "ShowSize", "1");

            DataSet ds = run.Calculate("RptPreReceiptTrack");

            string[] columns = Data(ds);
            // With two group items, the first size column is the third caption, "预收数$S1". The last
            // caption is the difference total.
            Assert.Equal(new[] { "单据名称", "货号", "预收数$S1" }, Head(columns, 3));
            Assert.Contains("验收数$S10", columns);
            Assert.Equal("差异数$合计", columns[columns.Length - 1]);
            // Dates are built with ToShortDateString, so the expected text follows the short date
            // format of the culture the test runs under.
            ReportRun.Has(ReportRun.Received(), "= C02", "= W02", "= S02", "= G02", "FROM PreReceipt A",
                "A.PreReceipt_Date >= '" + new DateTime(2024, 1, 1).ToShortDateString() + "'",
                "A.PreReceipt_Date <= '" + new DateTime(2024, 1, 31).ToShortDateString() + "'", "FROM VerifyStorage A", "GROUP BY  A.BillName, A.Goods_No");
        }

        [Fact]
        public void RptNoConsumption_ListsMembersWithoutPurchasesInThePeriod_OfTheShopsVipGroup()
        {
            // The only output item is not grouped and is expected after the thirteen fixed member
            // columns. That makes it the fourteenth and last caption.
            ReportRun run = new ReportRun().OutItem("MAX(C.Customer_Na)", "店铺名称", false).Filter("CustomerVipFilter", "V01", "V02");
            run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "Customer_ID", "C01");

            DataSet ds = run.Calculate("RptNoConsumption");

            Assert.Equal(new[] { "会员号", "姓名", "年龄", "等级", "发卡店铺", "最后消费日期", "天数", "累计积分", "升级日期", "生日日期", "地址", "邮箱", "手机", "店铺名称" }, Data(ds));
            ReportRun.Has(ReportRun.Received(), "= V02", "WHERE Customer_ID = 'C01'", "(c.customer_na) as [店铺名称]",
                "CONVERT(VARCHAR(23),CheckDate,23)>='2024-01-01' AND CONVERT(VARCHAR(23),CheckDate,23)<='2024-01-31'");
            // Asserts that no empty VipUseGroup comparison is emitted.
            Assert.DoesNotContain("VipUseGroup = ''", ReportRun.Received());
        }

        [Fact]
        public void RptDetailedTrackingOfDeposit_JoinsDepositOrdersWithTheirChecks_ForTheShopsAndDates()
        {
            ReportRun run = new ReportRun().OutItem("tbCheckOrder.CheckOrderID", "订金单号", true).OutItem("Customer.Customer_Na", "店铺", true)
                .OutItem("SUM(tbCheck.CheckPrice)", "核销金额", false).Filter("CustomerFilter", "C01", "C02");
            // This report is given lower-case dateBegin and dateEnd keys. Other reports in this
            // file use DateBegin and DateEnd.
            run.Others("dateBegin", "2024-01-01", "dateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptDetailedTrackingOfDeposit");

            Assert.Equal(new[] { "订金单号", "店铺", "核销金额" }, Data(ds));
            // Concatenating a DateTime uses its default ToString for the current culture, time
            // part included. The expected date text therefore matches whatever that culture
            // produces.
            ReportRun.Has(ReportRun.Received(), "= C02", "From CheckOrderGoods as a", "inner join vn_Check as v on c.CheckOrderID  = v.CheckOrderID",
                "b.CheckOrderDate >='" + new DateTime(2024, 1, 1) + "'", "GROUP BY  tbCheckOrder.CheckOrderID, Customer.Customer_Na");
        }

        [Fact]
        public void RptCommissionIO_ListsCommissionBills_ForTheGoodsShopsAndDates()
        {
            ReportRun run = new ReportRun().OutItem("a.BillID", "单号", true).OutItem("ct.Customer_Na", "店铺", true).OutItem("SUM(a.SaleAmount)", "销售额", false)
                .Filter("GoodsFilter", "G01", "G02").Filter("CustomerFilter", "C01", "C02");
            run.Others("dateBegin", "2024-01-01", "dateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptCommissionIO");

            Assert.Equal(new[] { "单号", "店铺", "销售额" }, Data(ds));
            // The date range is expected inline as literal 'yyyy-MM-dd' strings. Both the grouping
            // and the ordering are expected to follow the two group items, in call order.
            ReportRun.Has(ReportRun.Received(), "= G02", "= C02", "FROM CommissionIO a", "WHERE a.BillDate>='2024-01-01' and a.BillDate<='2024-01-31'",
                "GROUP BY  a.BillID, ct.Customer_Na", "ORDER BY  a.BillID, ct.Customer_Na");
        }

        [Fact]
        public void RptStockStruct_SumsShopAndWarehouseStockPerGoods()
        {
            // Only the brand is caller-chosen. The other fourteen captions come from the report,
            // and the brand is expected third, after the two goods columns.
            ReportRun run = new ReportRun().OutItem("Goods.Brand", "品牌", true)
                .Filter("CustomerFilter", "C01", "C02").Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G01", "G02");

            DataSet ds = run.Calculate("RptStockStruct");

            Assert.Equal(new[] { "货品编号", "货品名称", "品牌", "店存$SKU", "店存$数量", "店存$吊牌额", "店存$占比", "仓存$SKU", "仓存$数量",
                "仓存$吊牌额", "仓存$占比", "合计$SKU", "合计$数量", "合计$吊牌额", "合计$占比" }, Data(ds));
            // "SUM(0+S1+S2" matches only the start of a size-sum expression, so any number of
            // further size columns still fits.
            ReportRun.Has(ReportRun.Received(), "= C02", "= W02", "= G02", "FROM Stock A", "FROM CStock A", "SUM(0+S1+S2", "ORDER BY  Goods.Brand");
        }

        [Fact]
        public void RptCustomerLowestPrice_WithRetailPrice_JoinsTheShopsRetailPrices()
        {
            ReportRun run = new ReportRun().OutItem("ct.Customer_ID", "店铺编号", true).OutItem("g.Goods_No", "货号", true)
                .OutItem("MAX(lp.LowestPrice)", "最低价", false).OutItem("MAX(p.UnitPrice)", "零售价", false)
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G01", "G02");

            DataSet ds = run.Calculate("RptCustomerLowestPrice");

            Assert.Equal(new[] { "店铺编号", "货号", "最低价", "零售价" }, Data(ds));
            // The retail price is expected to come from a derived table joined on both Customer_ID
            // and Goods_No. The fragment starts at "] p" because the table name before it is not
            // fixed.
            ReportRun.Has(ReportRun.Received(), "= C02", "= G02", "FROM Customer ct,Goods g", "LEFT JOIN CustLowestPrice lp",
                "SELECT DISTINCT ID AS [ID] FROM", "] p ON a.Customer_ID=p.Customer_ID AND a.Goods_No=p.Goods_No", "GROUP BY  ct.Customer_ID, g.Goods_No");
        }

        [Fact]
        public void RptWMS_ShelfUpAdviceTrack_SizeVertical_TracksAdviceAssignAndShelfUp()
        {
            // The brand output item is not grouped. Together with SizeVertical "1" below, it fixes
            // the column positions checked afterwards.
            ReportRun run = new ReportRun().OutItem("Goods.Brand", "品牌", false).Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G01", "G02");
            run.Others("Manual_ID", "M7", "BillID", "SU8", "Status", "2", "BeginDate", "2024-01-01", "EndDate", "2024-01-31", "SizeVertical", "1");

            DataSet ds = run.Calculate("RptWMS_ShelfUpAdviceTrack");

            string[] columns = Data(ds);
            // In this layout the brand is the fifteenth caption, index 14. It is followed directly
            // by the four quantity columns at indexes 15 to 18.
            Assert.Equal("品牌", columns[14]);
            Assert.Equal(new[] { "上架建议数$数量", "PDA分配数$数量", "上架数$数量", "上架差异数$数量" }, new[] { columns[15], columns[16], columns[17], columns[18] });
            // EndDate 2024-01-31 is expected to reach the SQL as the next day's midnight,
            // 02/01/2024 00:00:00. Manual_ID and BillID are expected as LIKE '%…%' matches.
            ReportRun.Has(ReportRun.Received(), "= W02", "= G02", "FROM WMS_ShelfUpAdvice A", "INNER JOIN WMS_ShelfUpAssign A", "INNER JOIN WMS_ShelfUp A",
                "AND ISNULL(T.Flag,0) = 0", "LIKE '%SU8%'", "AND T.Manual_ID LIKE '%M7%'", "@EndDate = 02/01/2024 00:00:00", "SUM(CQuantity) As CQuantity");
        }

        [Fact]
        public void RptPayments_ListsPaymentsOfTheSuppliers_WithDatesAndSwitches()
        {
            ReportRun run = new ReportRun().OutItem("a.Payment_No", "单号", true).OutItem("s.Supply_Abv", "供应商", true).OutItem("SUM(a.Amount)", "金额", false)
                .Filter("SupplyFilter", "S01", "S02");
            // Unlike Rpt_ShopReceiveBySupply, this report is given PostedDateBegin and PostUser.
            // The expected @Payment_No parameter takes the BillID value.
            run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "PostedDateBegin", "2024-02-01", "InputDateEnd", "2024-03-31",
                "BillID", "PA5", "Posted", "1", "PostUser", "9003");

            DataSet ds = run.Calculate("RptPayments");

            Assert.Equal(new[] { "单号", "供应商", "金额" }, Data(ds));
            // As in the shop receive report, the end date stays 01/31/2024 here, not the next day.
            ReportRun.Has(ReportRun.Received(), "= S02", "FROM Payments a", "AND a.Pay_Date >= @DateBegin", "@DateEnd = 01/31/2024 00:00:00",
                "AND a.PostedDate >= @PostedDateBegin", "AND a.Input_Date <= @InputDateEnd", "@Payment_No = %PA5%", "@Posted = 1",
                "@PostUser = %9003%", "GROUP BY  a.Payment_No, s.Supply_Abv");
        }

        /// <summary>
        /// Shared inputs for the pre-assign tracking report. Callers add SizeVertical through
        /// Others, which returns the ReportRun, so Calculate or Run can be chained straight on.
        /// </summary>
        private static ReportRun PreAssign()
        {
            ReportRun run = new ReportRun().OutItem("A.Esti_Date", "预计到货", false)
                .Filter("SupplyFilter", "S01", "S02").Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G01", "G02");
            return run.Others("BillID", "AR3", "Status", "2", "BeginDate", "2024-01-01", "EndDate", "2024-01-31");
        }

        [Fact]
        public void RptPreAssignGoodsTrack_TracksArrivalPreAssignReceiptSortingDelivery()
        {
            // SizeVertical "0" gives the horizontal layout: one column per size for each stage.
            ReportRun run = PreAssign().Others("SizeVertical", "0");

            DataSet ds = run.Calculate("RptPreAssignGoodsTrack");

            string[] columns = Data(ds);
            // In the horizontal layout, index 10 is the caller's "预计到货" item. The first stage's
            // size columns start at index 11.
            Assert.Equal(new[] { "通知单号", "供应商编号", "供应商简称", "店铺编号", "店铺简称", "货号", "货品名称", "颜色", "颜色说明", "内长", "预计到货", "厂家到货通知$S1" },
                Head(columns, 12));
            // The shipment total is expected second to last, so exactly one caption follows it.
            Assert.Equal("出货$合计", columns[columns.Length - 2]);
            // The NOT EXISTS fragment ends at "[" because the table it reads has a name that is
            // not fixed. The end date is again expected as the following midnight.
            ReportRun.Has(ReportRun.Received(), "= S02", "= C02", "= G02", "AND A.ArrivalID LIKE '%AR3%'", "AND NOT EXISTS( SELECT 1 FROM [", "@EndDate = 02/01/2024 00:00:00",
                "FROM Pureceipt A", "FROM Sorting A", "FROM Delivery A", "INNER JOIN NotifyBillDetail B ON A.ArrivalID = B.BillID");
        }

        [Fact]
        public void RptPreAssignGoodsTrack_Vertical_KeepsTheArrivalsWithoutPreAssignment()
        {
            // With SizeVertical "1", the size column "尺码" is expected at index 10. The horizontal
            // layout puts the caller's item there instead.
            DataSet ds = PreAssign().Others("SizeVertical", "1").Calculate("RptPreAssignGoodsTrack");

            Assert.Equal("尺码", Data(ds)[10]);
            // Both fragments carry an empty Customer_ID. This is how arrivals with no
            // pre-assignment are expected to be kept in the result.
            ReportRun.Has(ReportRun.Received(), "SELECT A.ArrivalID, A.Supply_No, '' As Customer_ID, A.Goods_No, A.ColorID, A.Long, A.[Size]",
                "SELECT ArrivalID, Supply_No, '' As Customer_ID, Goods_No, ColorID, Long, [Size]");
        }

        // 已修:arrival、pureceipt 原来不取表(FROM  A);notifybilldetail 的店铺编号取 NotifyBillDetail 的 B.Customer_ID
        [Theory]
        [InlineData("arrival", "FROM Arrival A", "INNER JOIN ArrivalDetail C")]
        [InlineData("notifybilldetail", "SELECT A.ArrivalID As BillID, B.Customer_ID, CT.Abbrev", "GROUP BY A.ArrivalID, B.Customer_ID, CT.Abbrev")]
        [InlineData("pureceipt", "FROM Pureceipt A", "INNER JOIN PureceiptDetail C")]
        [InlineData("sorting", "FROM Sorting A", "WHERE P.ArrivalID = 'AR3'")]
        [InlineData("delivery", "FROM Delivery A", "WHERE P.ArrivalID = 'AR3'")]
        public void RptPreAssignGoodsTrack_GetSecondDetail_ListsTheBillsOfTheArrival(string detailType, string from, string part)
        {
            // Run is given the report name, the method name GetSecondDetail, the arrival AR3 and
            // the detail type. Its object result is cast to DataTable. AR3 matches the BillID from
            // PreAssign.
            DataTable dt = (DataTable)PreAssign().Run("RptPreAssignGoodsTrack", "GetSecondDetail", "AR3", detailType);

            // Every detail type is expected to give the same first ten captions, ending with the
            // first size column S1.
            Assert.Equal(new[] { "单号", "店铺编号", "店铺简称", "货号", "货品名称", "Size_Class", "颜色编号", "颜色说明", "内长", "S1" }, Head(ReportRun.Columns(dt), 10));
            ReportRun.Has(ReportRun.Received(), from, part, "'AR3'");
        }

        [Fact]
        public void RptShopDealereturn_Vertical_ListsShopReturnsBySize()
        {
            ReportRun run = new ReportRun().OutItem("a.DealereturnID", "单号", true).OutItem("ct.Customer_Na", "店铺", true);
            // Same layout as the shop receive test: two group items, the size placeholder, then
            // the summed quantity.
            run.Placeholders("#尺码#").OutItem("SUM(a.Quantity)", "数量", false)
                .Filter("CustomerFilter", "C01", "C02").Filter("GoodsFilter", "G01", "G02").Filter("WarehouseFilter", "W01", "W02");
            // Flag "0" is expected as "@Flag = 0". The other switches and text filters follow the
            // same pattern as the shop receive report.
            run.Others("IsVertical", "1", "DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "PostedDateBegin", "2024-02-01", "InputDateEnd", "2024-03-31",
                "BillID", "DR4", "Posted", "1", "PostUser", "9003", "Operator", "9002", "Flag", "0");

            DataSet ds = run.Calculate("RptShopDealereturn");

            Assert.Equal(new[] { "单号", "店铺", "尺码", "数量" }, Data(ds));
            Assert.NotNull(ds.Tables["SizeClass"]);
            // The final fragment includes two leading spaces and a newline before the closing
            // parenthesis, so it only matches that exact layout.
            ReportRun.Has(ReportRun.Received(), "= C02", "= G02", "= W02", "CAST('S10' AS VARCHAR(5)) as Size", "AND a.Return_Date >= @DateBegin",
                "@DateEnd = 01/31/2024 00:00:00", "AND a.PostedDate >= @PostedDateBegin", "AND a.Input_Date <= @InputDateEnd", "@BillID = %DR4%",
                "@Posted = 1", "@PostUser = %9003%", "@Operator = %9002%", "@Flag = 0", "GROUP BY  a.DealereturnID, ct.Customer_Na, vgz.Size, vgz.DisplayIndex",
                "  GROUP BY M.Goods_No\n)");
        }

        /// <summary>
        /// Shared member inputs for the points detail tests. Customer_ID "C01" is expected as the
        /// OriginalCustomer condition.
        /// </summary>
        private static ReportRun Vips()
        {
            ReportRun run = new ReportRun().OutItem("C.Mobiletel", "手机", true).Filter("CustomerVipFilter", "V01", "V02");
            return run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "Customer_ID", "C01", "PosReportVipFilterRule", "2");
        }

        [Fact]
        public void RptVipInteralDetail_SumsPointsPerCardOverThePeriod()
        {
            DataSet ds = Vips().Calculate("RptVipInteralDetail");

            Assert.Equal(new[] { "卡号", "旧卡号", "姓名", "店铺编号", "店铺简称", "期初积分", "增提积分", "消费积分", "抵减积分", "调整积分", "可用积分",
                "积分转入", "积分转出", "零售订单积分", "积分余额", "手机" }, Data(ds));
            // The caller's mobile item is grouped and is expected after the fixed group list,
            // following a newline. The period start reaches each points source through the short
            // date format.
            ReportRun.Has(ReportRun.Received(), "= V02", "And OriginalCustomer = 'C01'", "EXEC p_VipGetIntegral", "@IsUsabeIntegral = 1",
                "A.VipAddValue_Date >= '" + new DateTime(2024, 1, 1).ToShortDateString() + "'", "FROM IntegralTurnCard a",
                "VipAddIntegral_Date >= '" + new DateTime(2024, 1, 1).ToShortDateString() + "'", "IntegralTurnCard_Date >= '" + new DateTime(2024, 1, 1).ToShortDateString() + "'", "GROUP BY 卡号,C.Name,CV.CUSTOMER_ID,CV.ABBREV,C.OldVip\n,  C.Mobiletel");
        }

        [Fact]
        public void RptVipInteralDetail_GetSecondDetail_ListsThePointLedgerOfOneCard()
        {
            // Passes the card number, then begin and end dates as strings, to GetSecondDetail.
            DataTable dt = (DataTable)Vips().Run("RptVipInteralDetail", "GetSecondDetail", "V01", "2024-01-01", "2024-01-31");

            Assert.Equal(new[] { "VIP卡号", "VIP姓名", "单据编号", "日期", "业务类型", "本次积分", "积分余额" }, ReportRun.Columns(dt));
            // The closing-balance row is expected to be inserted with the end date, 2024-01-31, in
            // short date format. Transfers out are expected as a negated sum.
            ReportRun.Has(ReportRun.Received(), "@Vip = 'V01'", "AND A.VIP_CARD = 'V01'", "AND A.TurnOutCard = 'V01'", ",'积分转出',-SUM(TurnInIntegral) 积分转出,0", "FROM KS2_RetailOrderIntegral a",
                "VALUES('V01',NULL,2,'" + new DateTime(2024, 1, 31).ToShortDateString() + "','期末余额',0,0)");
        }

        /// <summary>
        /// Shared inputs for the shelf stock tests: two shelves, one storage area and warehouse
        /// W01.
        /// </summary>
        private static ReportRun Shelves()
        {
            ReportRun run = new ReportRun().OutItem("Goods.Brand", "品牌", false).Filter("GoodsFilter", "G01", "G02");
            // Table is called with a column name the first time and without one the second time.
            // The "= SH2" expectation relies on both rows reaching the shelf filter.
            run.Table("ShelfFilter", "ShelfID").Rows.Add("SH1");
            run.Table("ShelfFilter").Rows.Add("SH2");
            run.Table("GoodsStorageAreasFilter", "StorageAreasNo").Rows.Add("K1");
            // Other sets a single name and value, and its result is returned for chaining.
            return run.Other("Warehouse_No", "W01");
        }

        [Fact]
        public void RptWMS_ShelfUsableStock_SubtractsDownAdvicesFromShelfStock()
        {
            DataSet ds = Shelves().Calculate("RptWMS_ShelfUsableStock");

            Assert.Equal(new[] { "仓库编号", "仓库名称", "库位", "货架号", "内部编号", "货号", "品名", "品牌", "颜色", "颜色说明", "内长", "尺码", "货架库存数", "占用数", "可用库存" }, Data(ds));
            // The filter tables are expected to be matched by their own column names: ShelfID and
            // StorageAreasNo.
            ReportRun.Has(ReportRun.Received(), "= G02", "= SH2", "= K1", "WHERE C.Warehouse_No = 'W01'", "AND A.Warehouse_No = 'W01'", "EXEC p_GetColDataFromSize",
                "WHERE A.ShelfID = ShelfID", "WHERE D.StorageAreasNo = StorageAreasNo");
        }

        [Fact]
        public void RptWMS_ShelfUsableStock_WithoutWarehouse_TakesTheShelfStockOfAllWarehouses()
        {
            // An empty Warehouse_No is expected to drop the warehouse condition entirely, not
            // compare to an empty string.
            ReportRun run = new ReportRun().OutItem("Goods.Brand", "品牌", false).Filter("GoodsFilter", "G01", "G02").Other("Warehouse_No", "");

            // Index 14 is the last of the fifteen captions listed in the test above.
            Assert.Equal("可用库存", Data(run.Calculate("RptWMS_ShelfUsableStock"))[14]);
            Assert.DoesNotContain("C.Warehouse_No = ''", ReportRun.Received());
        }

        [Fact]
        public void RptWMS_ShelfUsableStock_GetSecondDetail_ListsTheOccupyingDownAdvices()
        {
            // The detail arguments are, in order: warehouse, goods, color, long, size and shelf.
            // Each one is expected as its own AND condition below.
            DataTable dt = (DataTable)Shelves().Run("RptWMS_ShelfUsableStock", "GetSecondDetail", "W01", "G01", "BK", "70", "M", "SH1");

            Assert.Equal(new[] { "下架建议单号", "下架建议日期", "数量" }, ReportRun.Columns(dt));
            ReportRun.Has(ReportRun.Received(), "AND A.Warehouse_No = 'W01'", "AND B.Goods_No = 'G01'", "AND B.ColorID = 'BK'", "AND B.Long = '70'", "AND B.Size = 'M'", "AND B.ShelfID = 'SH1'");
        }

        [Fact]
        public void RptPDDiffWarehouse_SizeVertical_ComparesStockTakeWithBookStock()
        {
            ReportRun run = new ReportRun().OutItem("z.warehouse_no", "仓库", true).OutItem("z.goods_no", "货号", true);
            // Four placeholders with IsSizeVertical "1" are expected to give one size column plus
            // 3 measures × 3 stages. That is 1 + 9 captions, plus the 2 group items, for 12 in
            // all.
            run.Placeholders("#尺码#", "#数量#", "#实际成本金额#", "#公司成本金额#")
                .Filter("WarehouseFilter", "W01", "W02").Filter("GoodsFilter", "G01", "G02");
            // IsContainsUnPostedBill "1" is expected to remove the posted-only condition, as
            // checked at the end of this test. IsOnlyShowHasDiff "1" is expected to add a HAVING
            // clause on nonzero differences.
            run.Others("IsContainsUnPostedBill", "1", "IsSizeVertical", "1", "IsDiffAsPdSubStock", "1", "DateEnd", "2024-01-31", "IsOnlyShowHasDiff", "1");

            DataSet ds = run.Calculate("RptPDDiffWarehouse");

            Assert.Equal(new[] { "仓库", "货号", "尺码", "盘点数$数量", "账面数$数量", "差异数$数量", "盘点数$实际成本金额", "账面数$实际成本金额", "差异数$实际成本金额",
                "盘点数$公司成本金额", "账面数$公司成本金额", "差异数$公司成本金额" }, Data(ds));
            Assert.NotNull(ds.Tables["SizeClass"]);
            string sql = ReportRun.Received();
            // The difference is expected as stock-take minus book quantity, with per-size
            // difference sums negated by (-1).
            ReportRun.Has(sql, "= W02", "= G02", "pdtimes='一盘'", "a.pdstock_date='" + new DateTime(2024, 1, 31).ToShortDateString() + "'", "EXEC p_GetCostPrice",
                "差异数$数量=isnull(盘点数$数量,0)-isnull(账面数$数量,0)", "ISNULL(SUM((-1)*z.差异数S1),0) AS '差异数$S1'", "HAVING  SUM(ISNULL((-1)*z.差异数S1, 0))<>0 OR");
            Assert.DoesNotContain("and a.posted=1", sql);
        }

        [Fact]
        public void RptPointsSearch_TakesTheMembersPointsUpToTheEndDate()
        {
            ReportRun run = new ReportRun().OutItem("C.Customer_Na", "店铺名称", false).Filter("CustomerVipFilter", "V01", "V02");
            run.Others("dateEnd", "2024-01-31", "Customer_ID", "C01");

            DataSet ds = run.Calculate("RptPointsSearch");

            Assert.Equal(new[] { "会员号", "姓名", "年龄", "等级", "发卡店铺", "店铺名称", "上期结存日期", "消费积分", "积分调整", "累计积分" }, Data(ds));
            // The end date is expected twice: as the stored procedure's @EndDate, and as a strict
            // "<" bound on the saved date.
            ReportRun.Has(ReportRun.Received(), "= V02", "WHERE Customer_ID = 'C01'", "EXEC   [p_VipGetIntegral] @VipTable = N'", "@EndDate = N'2024-01-31'",
                "CONVERT(VARCHAR(20),A.SaveDate,23)<'2024-01-31'");
        }

        [Fact]
        public void RptPointsSearch_WithAnEmptyEndDate_TakesThePointsUpToToday()
        {
            // An empty dateEnd is expected to fall back to the current date, formatted yyyy-MM-dd.
            ReportRun run = new ReportRun().OutItem("C.Customer_Na", "店铺名称", false).Other("dateEnd", "");

            run.Calculate("RptPointsSearch");

            ReportRun.Has(ReportRun.Received(), "@EndDate = N'" + DateTime.Today.ToString("yyyy-MM-dd") + "'");
        }

        /// <summary>
        /// Shared inputs for the goods analysis tests: a grouped brand item and four two-value
        /// filters.
        /// </summary>
        private static ReportRun Analysis()
        {
            return new ReportRun().OutItem("g.Brand", "品牌", true).Filter("GoodsFilter", "G01", "G02").Filter("WarehouseFilter", "W01", "W02")
                .Filter("CustomerFilter", "C01", "C02").Filter("SupplyFilter", "S01", "S02");
        }

        [Fact]
        public void RptGoodsIntegrateAnalysis_SumsOrdersPurchasesReceiptsSalesAndStockPerGoods()
        {
            DataSet ds = Analysis().Calculate("RptGoodsIntegrateAnalysis");

            string[] columns = Data(ds);
            // The grouped brand is expected fourth, after three fixed goods captions and before
            // the receipt date.
            Assert.Equal(new[] { "货号", "货品名称", "吊牌价", "品牌", "入库日期" }, Head(columns, 5));
            // Indexes 22 to 24 are the three retail columns. The average discount is expected as
            // Amount over RetailAmount, cast to decimal(9,2).
            Assert.Equal(new[] { "零售$数量", "零售$金额", "零售$平均折扣" }, new[] { columns[22], columns[23], columns[24] });
            // The two amount fragments differ only in CAST(1 AS BIT) versus CAST(0 AS BIT). This
            // is how the two retail sources are expected to be kept apart.
            ReportRun.Has(ReportRun.Received(), "= G02", "= W02", "= C02", "= S02", "Group By d.Goods_No\n    ) d ON a.Purchase_ID = d.Purchase_ID AND b.Goods_No = d.Goods_No",
                "SUM(Quantity * DiscountPrice) AS Amount, SUM(Quantity * UnitPrice) AS RetailAmount, CAST(1 AS BIT)",
                "SUM(Quantity * DiscountPrice) AS Amount, SUM(Quantity * UnitPrice) AS RetailAmount, CAST(0 AS BIT)",
                "CAST((1.0 * j.Amount)/j.RetailAmount AS decimal(9,2)) END) AS 零售$平均折扣");
        }

        // 已修:库存明细原来用只有 Calculate 才建的过滤表
        [Theory]
        [InlineData("QiOrder", "WHERE Posted = 1 AND Type = '期货' AND b.Goods_No = 'G01'")]
        [InlineData("BuOrder", "WHERE Posted = 1 AND Type = '补货' AND b.Goods_No = 'G01'")]
        [InlineData("Purchase", "FROM Purchase a")]
        [InlineData("WareReceipt", "FROM PuReturn a")]
        [InlineData("WareReceiptRate", "N'计划回货日期'")]
        [InlineData("Delivery", "(Type = 1 OR Type = 2) AND b.Goods_No = 'G01'")]
        [InlineData("Check", "FROM [Checkl] a")]
        [InlineData("WarehouseStock", "WareHouse_No varchar(50) NULL")]
        [InlineData("CustomerStock", "Customer_ID varchar(50) NULL")]
        [InlineData("DeliveryWareReturn", "ReturnType = '批发' AND b.Goods_No = 'G01'")]
        public void RptGoodsIntegrateAnalysis_GetSecondDetail_ListsTheBillsOfTheGoods(string detailType, string part)
        {
            // GetSecondDetail takes the goods number and the detail type. Each type's fragment
            // from the InlineData must appear along with 'G01'.
            DataTable dt = (DataTable)Analysis().Run("RptGoodsIntegrateAnalysis", "GetSecondDetail", "G01", detailType);

            // Every detail table is expected to start with Size_Class and to include a total
            // caption.
            Assert.Equal("Size_Class", ReportRun.Columns(dt)[0]);
            Assert.Contains("合计", ReportRun.Columns(dt));
            ReportRun.Has(ReportRun.Received(), part, "'G01'");
        }

        /// <summary>
        /// Shared member balance inputs. The filter name here is VIPFilter, not CustomerVipFilter.
        /// </summary>
        private static ReportRun Balance()
        {
            ReportRun run = new ReportRun().OutItem("ctv.VIP", "卡号", true).OutItem("SUM(cf.Amount)", "消费额", false).Filter("VIPFilter", "V01", "V02");
            return run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31");
        }

        [Fact]
        public void Rpt_BalanceTotal_TakesOpeningBalanceSpendingAndTopUpsPerCard()
        {
            DataSet ds = Balance().Calculate("Rpt_BalanceTotal");

            // Captions are read from the first table, not from ReportData.
            Assert.Equal(new[] { "卡号", "消费额" }, ReportRun.Columns(ds.Tables[0]));
            // The opening balance is expected to be taken with @EndDate set to the period start,
            // 2024-01-01. The check dates are expected to stop at 2024-01-31.
            ReportRun.Has(ReportRun.Received(), "= V02", "EXEC p_VipGetAmount", "@EndDate = '" + new DateTime(2024, 1, 1).ToShortDateString() + "'",
                "AND B.CheckDate <= '2024-01-31'", "FROM VIPAddValue A LEFT JOIN", "GROUP BY  ctv.VIP");
        }

        [Theory]
        [InlineData("Add", "0", "充值单", "A.VipAddValue_Date >= '{0}'")]
        [InlineData("Check", "1", "核销单", "AND B.CheckDate >= '{0}'")]
        public void Rpt_BalanceTotal_GetSecondDetail_ListsTheCardsBills(string detailType, string selectedIndex, string billType, string part)
        {
            // The arguments are: card, detail type, begin date, end date, and the selected index
            // from the InlineData.
            DataTable dt = (DataTable)Balance().Run("Rpt_BalanceTotal", "GetSecondDetail", "V01", detailType, "2024-01-01", "2024-01-31", selectedIndex);

            Assert.Equal(new[] { "单据类型", "日期", "单号", "金额" }, ReportRun.Columns(dt));
            // For index "0" (top-ups), the expected begin is 2024-01-02, one day after DateBegin.
            // For index "1" (checks), it stays 2024-01-01.
            DateTime begin = new DateTime(2024, 1, selectedIndex == "0" ? 2 : 1);
            // string.Format puts the begin date into the InlineData fragment's {0}. The end bound
            // is always 2024-01-31.
            ReportRun.Has(ReportRun.Received(), "'" + billType + "'", "VIP='V01'", string.Format(part, begin.ToShortDateString()), "<= '" + new DateTime(2024, 1, 31).ToShortDateString() + "'");
        }

        [Fact]
        public void RptSubScriptionCf_ListsDepositCarryOversOfTheShops()
        {
            ReportRun run = new ReportRun().OutItem("A.SubScriptionCfID", "单号", false).OutItem("Cust.Customer_Na", "店铺", false).Filter("CustomerFilter", "C01", "C02");
            // Posted "1" is expected as a plain equality, and the bill date range as literal
            // 'yyyy-MM-dd' strings.
            run.Others("Posted", "1", "BillDateBegin", "2024-01-01", "BillDateEnd", "2024-01-31");

            DataSet ds = run.Calculate("RptSubScriptionCf");

            Assert.Equal(new[] { "单号", "店铺" }, Data(ds));
            ReportRun.Has(ReportRun.Received(), "= C02", "FROM SubScriptionCf A", "AND A.Posted = 1", "a.SubScriptionCf_Date >='2024-01-01'", "a.SubScriptionCf_Date <='2024-01-31'");
        }

        [Fact]
        public void RptPurchase_VerticalSize_WithoutGroupedItems_GroupsBySizeAndBarcode()
        {
            // There are no grouped items; only the size and barcode placeholders and a sum. The
            // expected grouping is therefore by size display order and barcode alone.
            ReportRun run = new ReportRun().Placeholders("#尺码#", "#条形码#").OutItem("SUM(A.Total)", "数量", false)
                .Filter("SupplyFilter", "S01", "S02").Filter("GoodsFilter", "G01", "G02");
            // billID, maker and postuserno are expected as @PurchaseID, @Operator and @PostUserNo,
            // each wrapped in %. The end date is again expected as the following midnight.
            run.Others("dateBegin", "2024-01-01", "dateEnd", "2024-01-31", "postDateBegin", "2024-02-01", "inputDateEnd", "2024-03-31",
                "billID", "PO1", "maker", "9002", "postuserno", "9003", "posted", "1", "flag", "0", "IsVerticalSize", "1");

            DataSet ds = run.Calculate("RptPurchase");

            Assert.Equal(new[] { "尺码", "条形码", "数量" }, Data(ds));
            ReportRun.Has(ReportRun.Received(), "= S02", "= G02", "@PurchaseID = %PO1%", "@Operator = %9002%", "@PostUserNo = %9003%", "@EndDate = 02/01/2024 00:00:00",
                "AND ISNULL(A.Posted,0) = 1", "AND ISNULL(A.Flag,0) = 0", "p_GetColDataFromSize", "GROUP BY A.Size, DictSize.DisplayIndex , A.BarCode", "ORDER BY DictSize.DisplayIndex , A.BarCode");
        }

        [Fact]
        public void RptTokenCoilTrack_TracksTokensAndDiscountTickets_OfTheShopsCardsAndDates()
        {
            ReportRun run = new ReportRun().OutItem("a.TokenCoilID", "券号", true).OutItem("a.状态", "状态", true).OutItem("SUM(b.生意额)", "生意额", false)
                .Filter("CustomerFilter", "C01", "C02").Filter("SendCustomerFilter", "C03", "C04").Filter("VipFilter", "V01", "V02");
            // Both TokenCoil and DiscountTicket are "1", so the SQL is expected to read both
            // tables.
            run.Others("TakeEffectDtBegin", "2024-01-01", "TakeEffectDtEnd", "2024-01-31", "CheckDateBegin", "2024-02-01", "CheckDateEnd", "2024-02-29",
                "TokenCoilID", "T1", "TokenCoilIDEnd", "T9", "State", "审核", "TokenCoil", "1", "DiscountTicket", "1");

            DataSet ds = run.Calculate("RptTokenCoilTrack");

            Assert.Equal(new[] { "券号", "状态", "生意额" }, Data(ds));
            // TokenCoilID and TokenCoilIDEnd are expected unwrapped, as range bounds, not LIKE
            // patterns. The dates use DateTime's default ToString.
            ReportRun.Has(ReportRun.Received(), "= C02", "= C04", "= V02", "FROM TokenCoil a", "FROM DiscountTicket a", "INNER JOIN ", "vip on a.VIP =vip.ID",
                "@TokenCoilID = T1", "@TokenCoilIDEnd = T9", "AND a.Posted = 1 AND a.Depose = 0", "a.TakeEffectDt >= '" + new DateTime(2024, 1, 1) + "'",
                "b.CheckDate <= '" + new DateTime(2024, 2, 29) + "'", "GROUP BY  a.TokenCoilID, a.状态",
                "max(b.DiscountPrice) as DiscountPrice");
        }

        [Fact]
        public void RptPurchasePerformance_TracksPurchaseReturnNoticeAndReceiptBySize()
        {
            ReportRun run = new ReportRun().OutItem("r.Purchase_ID", "采购单号", true).OutItem("g.Goods_Name", "品名", true);
            // Three placeholders: completion rate, size and subtotal. Only the first is a single
            // column ("完成率"); size and subtotal are expected to spread per stage.
            run.Placeholders("#完成率#", "#尺码#", "#小计#").Filter("GoodsFilter", "G01", "G02").Filter("SupplyFilter", "S01", "S02");
            run.Others("DateBegin", "2024-01-01", "DateEnd", "2024-01-31", "Deliver_DateBegin", "2024-02-01", "Deliver_DateEnd", "2024-02-29", "BillID", "PO1", "Manual_ID", "M2");

            DataSet ds = run.Calculate("RptPurchasePerformance");

            string[] columns = Data(ds);
            Assert.Equal(new[] { "采购单号", "品名", "完成率", "采购数$S1" }, Head(columns, 4));
            // The last two captions are expected to be the net and owed subtotals.
            Assert.Equal(new[] { "净货数$小计", "欠数$小计" }, new[] { columns[columns.Length - 2], columns[columns.Length - 1] });
            // BillID and Manual_ID are expected as LIKE '%…%' on the purchase number and the
            // manual number.
            ReportRun.Has(ReportRun.Received(), "= G02", "= S02", "FROM PuReturn r", "FROM PuReceipt r", "FROM Arrival r", "and r.Purch_Date>='2024-01-01'",
                "and d.Deliver_Date<='2024-02-29'", "r.Purchase_ID like '%PO1%'", "r.Manual_ID like '%M2%'", "GROUP BY  r.Purchase_ID, g.Goods_Name");
        }

        /// <summary>
        /// Shared inputs for the usable stock tests. The caller chooses the size layout ("0" or
        /// "1") and adds any output item or placeholder itself. Sizes are never shown here.
        /// </summary>
        private static ReportRun Usable(string vertical)
        {
            ReportRun run = new ReportRun().Filter("GoodsFilter", "G01", "G02").Filter("WarehouseFilter", "W01", "W02");
            return run.Others("IsSizeOfVertical", vertical, "IsShowSize", "0");
        }

        [Fact]
        public void Rpt_Warehouse_UseableStock_WithoutGroupedItems_SumsStockUsableAndOccupied()
        {
            // The tag-amount placeholder is expected to give three amount columns, followed by the
            // three fixed quantity columns.
            DataSet ds = Usable("0").Placeholders("#吊牌额#").Calculate("Rpt_Warehouse_UseableStock");

            Assert.Equal(new[] { "库存$吊牌额", "可用库存$吊牌额", "占用$吊牌额", "库存$数量", "可用库存$数量", "占用$数量" }, Data(ds));
            string sql = ReportRun.Received();
            ReportRun.Has(sql, "= G02", "= W02", "FROM Stock A", "SUM(ISNULL(BS10,0)) As BS10");
            // With no grouped items, the SQL is expected to contain no empty GROUP BY.
            Assert.DoesNotContain("GROUP BY \n", sql);
        }

        [Fact]
        public void Rpt_Warehouse_UseableStock_SizeOfVertical_WithoutGroupedItems_OrdersBySize()
        {
            // With the vertical size layout and only an ungrouped count item, grouping and
            // ordering are expected by size display order alone.
            DataSet ds = Usable("1").OutItem("COUNT(DISTINCT A.Size)", "尺码数", false).Calculate("Rpt_Warehouse_UseableStock");

            Assert.Equal(new[] { "尺码数", "库存$数量", "可用库存$数量", "占用$数量" }, Data(ds));
            ReportRun.Has(ReportRun.Received(), "p_GetColDataFromSize", "GROUP BY  s.DisplayIndex", "ORDER BY  s.DisplayIndex");
        }

        [Fact]
        public void Rpt_Warehouse_UseableStock_GetSecondDetail_ListsOccupyingBillsOfTheWarehouses()
        {
            // The warehouse list goes to the report through a file. WriteSchema writes the schema
            // inline so the column and its type can be read back.
            DataSet warehouses = new DataSet("Warehouses");
            warehouses.Tables.Add("Warehouse").Columns.Add("Warehouse_No", typeof(string));
            warehouses.Tables[0].Rows.Add("W01");
            warehouses.Tables[0].Rows.Add("W02");
            // GetTempFileName creates an empty file, which WriteXml then overwrites.
            string file = Path.GetTempFileName();
            warehouses.WriteXml(file, XmlWriteMode.WriteSchema);

            // The first detail argument is an empty string, and the file path comes last.
            DataTable dt = (DataTable)Usable("0").Run("Rpt_Warehouse_UseableStock", "GetSecondDetail", "", "G01", "BK", "70", file);
            // The file is removed only after Run returns, because Run is given the path, not the
            // data.
            File.Delete(file);

            Assert.Equal(new[] { "Size_Class", "单据类型", "单号", "制单日期" }, Head(ReportRun.Columns(dt), 4));
            // The warehouses are expected to be matched through the Warehouse_No column of the
            // list from the file. Goods, color and long appear as literal conditions.
            ReportRun.Has(ReportRun.Received(), "= W02", "WHERE sd.StockItemNo = Warehouse_No", " sd.goods_no='G01'", " AND sd.ColorID = 'BK' AND sd.Long = '70'",
                "FROM PuReNotice as a", "INNER JOIN [KS2_RetailOrder] VK");
        }

        [Fact]
        public void RptDepositBalance_SetsDepositsAgainstCarryOvers_ForTheShopsAndDates()
        {
            // The output items refer to intermediate columns whose names contain "$". The grouped
            // shop number is expected ahead of the fixed bill-number columns in the select.
            ReportRun run = new ReportRun().OutItem("订金收入$店铺编号", "店铺编号", true).OutItem("SUM(订金收入$金额)", "收入金额", false).Filter("CustomerFilter", "C01", "C02");
            run.Others("dateBegin", "2024-01-01", "dateEnd", "2024-01-31");

            run.Calculate("RptDepositBalance");

            // The grouping is expected over the fixed bill and shop columns, with income and
            // carry-over joined by FULL JOIN.
            ReportRun.Has(ReportRun.Received(), "= C02", "select  订金收入$店铺编号 AS [店铺编号], SUM(订金收入$金额) AS [收入金额],订金收入$单号 as 订金收入$单号,订金结转$单号 as 订金结转$单号",
                "SELECT isnull(sum(订金收入$金额),0) 订金收入", "FULL JOIN", "A.SubScription_Date>='" + new DateTime(2024, 1, 1) + "'", "GROUP BY 订金收入$单号,订金结转$单号,订金收入$手工单号,订金结转$手工单号,订金收入$店铺编号,订金结转$店铺编号");
        }

        [Fact]
        public void RptDepositBalance_WithNoOutItems_ListsTheBillNumbers()
        {
            // No OutItem calls are made. Instead, the OutItem table is created with its five
            // columns and no rows.
            ReportRun run = new ReportRun().Others("dateBegin", "2024-01-01", "dateEnd", "2024-01-31");
            run.Table("OutItem", "ParentID", "FieldName", "FieldCaption", "IsAllowAs", "IsGroup");

            run.Calculate("RptDepositBalance");

            // With no output items, the select is expected to start straight with the bill-number
            // columns.
            ReportRun.Has(ReportRun.Received(), "select 订金收入$单号 as 订金收入$单号,订金结转$单号 as 订金结转$单号,订金收入$手工单号 as 订金收入$手工单号");
        }
    }
}
