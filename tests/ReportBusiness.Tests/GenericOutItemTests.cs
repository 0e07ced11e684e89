/*
 * Checks the shared helpers every report relies on: Generic.GetOutItem turns an out-item table
 * into select, alias, GROUP BY and ORDER BY text, and SizeField builds the size-column lists.
 * NewOutItem supplies the table shape. Each test fills rows and then compares the exact strings,
 * including leading spaces and double spaces.
 */
using System;
using System.Data;
using Dorvitec.Business.ReportBusiness;
using Xunit;

namespace ReportBusiness.Tests
{
    /// <summary>
    /// 每个报表都依赖的规则:输出项表转为查询、分组、排序列表;尺码列列表
    /// </summary>
    public class GenericOutItemTests
    {
        /// <summary>
        /// Builds an empty out-item table whose column order matters, because the tests add rows
        /// positionally as ParentID, FieldName, FieldCaption, IsAllowAs, IsGroup.
        /// </summary>
        public static DataTable NewOutItem()
        {
            DataTable dt = new DataTable("OutItem");
            dt.Columns.Add("ParentID", typeof(string));
            dt.Columns.Add("FieldName", typeof(string));
            dt.Columns.Add("FieldCaption", typeof(string));
            dt.Columns.Add("IsAllowAs", typeof(bool));
            dt.Columns.Add("IsGroup", typeof(bool));
            return dt;
        }

        [Fact]
        public void GetOutItem_BuildsSelectGroupAndOrderLists()
        {
            DataTable dt = NewOutItem();
            dt.Rows.Add("", "g.Goods_Type", "商品", false, false);          // 无 ParentID:分类行,跳过
            dt.Rows.Add("1", "a.Goods_No", "货号 ", true, true);
            dt.Rows.Add("1", "SUM(a.Quantity)", "数量", true, false);
            dt.Rows.Add("1", "g.Goods_Name", "品名", false, true);

            OutItemHelper helper = Generic.GetOutItem(dt);

            // Traced: the row with an empty ParentID does not appear anywhere, rows with IsAllowAs
            // true get AS [caption] with the caption trimmed ("货号 " becomes [货号]), Goods_Name gets
            // no alias, and the list starts with a space.
            Assert.Equal(" a.Goods_No AS [货号], SUM(a.Quantity) AS [数量], g.Goods_Name", helper.OutItem);
            Assert.Equal("货号,数量", helper.AsOutItem);
            Assert.Equal("GROUP BY  a.Goods_No, g.Goods_Name", helper.GroupItem);
            Assert.Equal("ORDER BY  a.Goods_No, g.Goods_Name", helper.OrderItem);
            Assert.Equal(" a.Goods_No, g.Goods_Name", helper.ShortGroupItem);
            // The caption-based clauses use every grouped row's caption even when it is not
            // aliased (品名) and keep the untrimmed "货号 ", which leaves a space before the comma.
            Assert.Equal("GROUP BY  货号 , 品名", helper.AsGroupItem);
            Assert.Equal("ORDER BY  货号 , 品名", helper.AsOrderItem);
        }

        [Fact]
        public void GetOutItem_WithoutGroupedItems_LeavesGroupAndOrderEmpty()
        {
            DataTable dt = NewOutItem();
            dt.Rows.Add("1", "SUM(a.Quantity)", "数量", true, false);

            OutItemHelper helper = Generic.GetOutItem(dt);

            Assert.Equal(" SUM(a.Quantity) AS [数量]", helper.OutItem);
            // With no grouped row, the clauses are empty strings rather than a bare GROUP BY or
            // ORDER BY keyword.
            Assert.Equal("", helper.GroupItem);
            Assert.Equal("", helper.OrderItem);
            Assert.Equal("", helper.ShortOrderItem);
        }

        [Fact]
        public void SizeField_ListsEachSizeColumn()
        {
            // The count gives columns S1..Sn, so 2 yields S1 and S2; the alias prefix goes before
            // each column and the third argument prefixes the quoted name, so "x" turns S1 into
            // 'xS1'; an empty prefix leaves bare names.
            Assert.Equal("ISNULL(a.S1, 0) AS 'xS1',ISNULL(a.S2, 0) AS 'xS2'", SizeField.GetSizeField(2, "a.", "x"));
            Assert.Equal("ISNULL(SUM(a.S1),0) AS 'S1',ISNULL(SUM(a.S2),0) AS 'S2'", SizeField.GetSizeSinglSumField(2, "a.", ""));
            Assert.Equal("SUM(0+ISNULL(a.S1, 0)+ISNULL(a.S2, 0)) ", SizeField.GetSizeSumField(2, "a."));
            Assert.Equal("(0+ISNULL(S1, 0)+ISNULL(S2, 0)) AS [合计]", SizeField.GetSizeAddField(2, "", "合计"));
            Assert.Equal("S1 INT NULL,S2 INT NULL", SizeField.GetSizeCreateField(2, ""));
            Assert.Equal("b.S1,b.S2", SizeField.GetSizeFieldForInsert(2, "b."));
        }
    }
}
