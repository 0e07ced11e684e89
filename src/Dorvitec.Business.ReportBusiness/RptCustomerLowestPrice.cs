/*
 * Lists, for every customer-goods pair allowed by the customer and goods filters, price columns
 * taken from vGoodsDpPrice and CustLowestPrice, plus computed retail prices when the output asks
 * for them. Calculate runs InitData, which builds the rights-filtered ID tables on one open
 * connection. pssOpenData then writes the pair table, optionally fills a retail-price table, runs
 * the final select, closes the connection and names the first table ReportData.
 */
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 客户最低价
    /// </summary>
    public class RptCustomerLowestPrice
    {
        private StringBuilder sb = new StringBuilder();
        private DataSet _DsCondition;
        private OutItemHelper outItemHelper = new OutItemHelper();
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        private string tbCustomerFilter, tbGoodsFilter;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        private DataAccess da;
        
        /// <summary>
        /// Runs the same filter setup as the check report; the OutItem table is required, since it
        /// is read without a Contains check.
        /// </summary>
        private void InitData()
        {
			da = new DataAccess();
			da.ManualConnection = true;
			da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //Filter
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //输出明细
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            //结果处理
            string tbTmpInventory = Generic.GetTmpTableName();
            string tbRetailPrice = Generic.GetTmpTableName();
            bool bHasRetailPrice = false;

            string strOutItem = outItemHelper.OutItem;
            // Retail prices are computed only when the output list mentions the 零售价 column, which
            // skips the PriceHelper work otherwise.
            if (strOutItem.Contains("零售价"))
            {
                GetRetailPrice(tbRetailPrice);
                bHasRetailPrice = true;
            }

            //数据查询
            DataSet dsResult;

            //查询条件过滤
            string strSql = @"SELECT ct.Customer_ID,g.Goods_No
                    INTO [{0}]
                    FROM Customer ct,Goods g
                    WHERE EXISTS(SELECT 0 FROM [{1}] WHERE ID=ct.Customer_ID)
                        AND EXISTS(SELECT 0 FROM [{2}] WHERE ID=g.Goods_No)
                ";
            // Cross join limited by both filters; for example, 3 customers and 4 goods give 12
            // pair rows, even without any sales.
            da.ExecuteNonQuery(string.Format(strSql, tbTmpInventory, tbCustomerFilter, tbGoodsFilter));
            


            dsResult = null;
            strSql = @"SELECT {0} FROM [{1}] a
                    INNER JOIN Customer ct ON a.Customer_ID=ct.Customer_ID
                    INNER JOIN Goods g ON a.Goods_No=g.Goods_No
                    LEFT JOIN vGoodsDpPrice vdp ON a.Customer_ID=vdp.Customer_ID AND a.Goods_No=vdp.Goods_No
                    LEFT JOIN CustLowestPrice lp ON a.Customer_ID=lp.Customer_ID AND a.Goods_No=lp.Goods_No
                    {2}
                    {3}
                    {4}
                ";
            // The retail-price join is added only when that table was built, and the left joins
            // keep pairs that have no price rows, with nulls instead.
            dsResult = da.ExecuteQueryDataSet(string.Format(strSql,
                outItemHelper.OutItem,
                tbTmpInventory,
                bHasRetailPrice ? string.Format("LEFT JOIN [{0}] p ON a.Customer_ID=p.Customer_ID AND a.Goods_No=p.Goods_No", tbRetailPrice) : "",
                outItemHelper.GroupItem,
                outItemHelper.OrderItem));

            // Closed after the query because the DataSet already holds the rows in memory.
            da.Close();
            da.ManualConnection = false;

            dsResult.Tables[0].TableName = "ReportData";//设置主表
            dsResult.AcceptChanges();

            return dsResult;
        }

        /// <summary>
        /// Fills tbRetailPrice with retail prices for the goods and customers in the two filter
        /// tables, keyed by their ID columns.
        /// </summary>
        private void GetRetailPrice(string tbRetailPrice)
        {
            PriceHelper ph = new PriceHelper(da);
            ph.CalCustRetailPriceByGoods(tbGoodsFilter, "ID", tbCustomerFilter, "ID", ref tbRetailPrice);
        }
    }
}
