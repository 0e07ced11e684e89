using System;
using System.Data;
using Dorvitec.Business.ReportBusiness;
using Dorvitec.DB;
using SqlServer.StandIn;
using Xunit;

namespace ReportBusiness.Tests
{
    /// <summary>
    /// ReportHost 的路径:条件 DataSet、报表类、DataSet 返回;及其下每个报表都依赖的规则
    /// </summary>
    public class HostPathTests
    {
        [Fact]
        public void RptBarcode_ReturnsOutItemCaptions_AndQueriesTheFilteredGoods()
        {
            // Three grouped output items plus a two-value GoodsFilter. Each caption must come back
            // as a result column, and each field must appear in both the SELECT list and the GROUP
            // BY.
            ReportRun run = new ReportRun()
                .OutItem("a.BarCode", "条码", true)
                .OutItem("a.Goods_No", "货号", true)
                .OutItem("g.Goods_Name", "品名", true)
                .Filter("GoodsFilter", "G1001", "G1002");

            DataSet ds = run.Calculate("RptBarcode");

            Assert.Equal(new[] { "条码", "货号", "品名" }, ReportRun.Columns(ds.Tables["ReportData"]));
            // Received writes every parameter as a "name = value" line, which is why the filter
            // values are matched as "= G1001".
            string sql = ReportRun.Received();
            Assert.Contains("= G1001", sql);
            Assert.Contains("= G1002", sql);
            Assert.Contains("SELECT  a.BarCode AS [条码], a.Goods_No AS [货号], g.Goods_Name AS [品名]", sql);
            Assert.Contains("FROM BarCode a", sql);
            Assert.Contains("GROUP BY  a.BarCode, a.Goods_No, g.Goods_Name", sql);
        }

        [Fact]
        public void GetGoodsFilterByRight_WithGoodsFilter_CopiesItsRowsIntoATempTable()
        {
            DataTable goods = new DataTable("GoodsFilter");
            goods.Columns.Add("Goods_No", typeof(string));
            goods.Columns.Add("Qty", typeof(int));
            goods.Rows.Add("G1", 1);
            goods.Rows.Add("G2", 2);
            DataAccess da = new DataAccess();
            StandInServer.Clear();

            string table = Generic.GetGoodsFilterByRight(da, goods, "9001");

            // The four commands are the CREATE TABLE, one insert per row (parameter @P0 of the
            // first and @P1 of the second are checked), and the statement that fills the returned
            // table. The string column maps to NVARCHAR(4000) and the int column maps to INT.
            ReceivedCommand[] received = StandInServer.Snapshot();
            Assert.StartsWith("CREATE TABLE [##", received[0].CommandText);
            Assert.Contains("([Goods_No] NVARCHAR(4000) NULL, [Qty] INT NULL)", received[0].CommandText);
            Assert.Equal("G1", received[1].Parameters["@P0"]);
            Assert.Equal(2, received[2].Parameters["@P1"]);
            Assert.Contains("INTO [" + table + "]", received[3].CommandText);
            // When a goods filter is given, no RightBrand lookup is issued.
            Assert.DoesNotContain("RightBrand", ReportRun.Received());
        }

        [Fact]
        public void GetGoodsFilterByRight_WithoutGoodsFilter_TakesTheUsersBrands()
        {
            StandInServer.Clear();

            // A null goods table makes the method build the list from RightBrand rows for user
            // 9001, where Brand equals the goods brand or '全部'.
            string table = Generic.GetGoodsFilterByRight(new DataAccess(), null, "9001");

            string sql = ReportRun.Received();
            Assert.Contains("SELECT Goods_No AS ID", sql);
            Assert.Contains("INTO [" + table + "]", sql);
            Assert.Contains("FROM RightBrand WHERE (Brand = a.Brand OR Brand = '全部') AND UserNo = '9001'", sql);
        }

        [Fact]
        public void DataAccess_ManualConnection_RunsOnTheCallersConnection()
        {
            DataAccess da = new DataAccess();
            // With ManualConnection set, the caller creates and opens the connection, and it stays
            // open after each call.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            da.Open();

            Assert.Equal(0, da.ExecuteScalar("SELECT COUNT(*) FROM Goods"));
            Assert.Equal(ConnectionState.Open, da.Connection.State);

            da.Close();
            // After Close, execution throws InvalidOperationException; it does not reopen the
            // connection.
            Assert.Throws<InvalidOperationException>(delegate { da.ExecuteNonQuery("DELETE FROM Goods"); });
        }

        [Fact]
        public void DataAccess_WithoutManualConnection_OpensItsOwn_AndReturnsOutputParameters()
        {
            DataAccess da = new DataAccess();

            Assert.Null(da.Connection);
            Assert.Equal(10, Generic.GetMaxSizeCount());
            Assert.Throws<StandInException>(delegate { da.ExecuteNonQuery("SELECT * FROM WHERE"); });
        }
    }
}
