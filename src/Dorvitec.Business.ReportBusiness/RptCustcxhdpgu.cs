/*
 * Lists posted price adjustments per customer and goods, limited to the customers and goods that
 * pass the user's filters. Calculate runs InitData first, which opens a manually held DataAccess
 * connection, builds customer and goods filter tables through Generic, indexes them on ID and
 * loads the output-column spec. pssOpenData then copies the matching adjustment lines into one
 * temp table and selects the requested columns from it into a second table. It pages that table
 * into the returned DataSet and closes the connection.
 */
using System;
using System.Data;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using Dorvitec.DB;
using Torvoza.Core;
namespace Dorvitec.Business.ReportBusiness
{
    public class RptCustcxhdpgu
    {
        private DataSet _DsCondition;
        private String _UserNo;

        public DataSet DsCondition
        {
            set
            {
                this._DsCondition = value;
            }
        }
        public String UserNo
        {
            set
            {
                this._UserNo = value;
            }
        }

        /// <summary>
        /// This SQL buffer is shared, so each builder resets Length to 0 before appending to drop
        /// earlier text.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();

        private String tbGoodsFilter;
        private String tbCustomerFilter;
        private DataAccess da;

        private void InitData()
        {
            da = new DataAccess();
            // Manual mode makes InitData, GetBillData and GetResult run on one connection.
            // pssOpenData closes it and switches manual mode off at the end.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // When there is no CustomerFilter table, the helper is given null instead of a
            // condition table, along with the user number.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // The index on ID serves the EXISTS lookups in GetBillData. The goods filter table
            // gets the same index further down.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            { tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo); }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }
        public DataSet Calculate()
        {
            InitData();

            return pssOpenData();
        }

        private DataSet pssOpenData()
        {

            String tbBillData = Generic.GetTmpTableName();
            GetBillData(tbBillData);

            DataSet ds = GetResult(tbBillData);

            da.Close();
            da.ManualConnection = false;
            return ds;
        }
        private void GetBillData(string tbBillData)
        {
            // Keeps only posted adjustments whose customer and goods both appear in the filter
            // tables. Each row holds one adjusted goods line with its unit price.
            sb.Length = 0;
            sb.AppendLine(@"select a.AdjustNo,b.Customer_id,c.Goods_No,c.UnitPrice");
            sb.AppendLine("into " + tbBillData);
            sb.AppendLine(@"from PriceAdjust a ");
            sb.AppendLine(@"inner JOIN PriceAdjustCust b ON A.AdjustNO = b.AdjustNO ");
            sb.AppendLine(@"inner JOIN PriceAdjustDetail c ON B.AdjustCustID = c.AdjustCustID");
            sb.AppendLine(@"where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where ID=c.Goods_No) \n", tbGoodsFilter);

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// The column list, GROUP BY and ORDER BY text all come from the OutItem helper, so the
        /// output shape follows the caller's OutItem table. The INNER JOINs drop lines with no
        /// matching goods, customer or vGoodsDpPrice row, while the vPlan join is optional.
        /// </summary>
        private DataSet GetResult(string tbTempResult)
        {
            string strOutItem = outItemHelper.OutItem;

            string tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" select " + strOutItem);

            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" from {0} a \n", tbTempResult);
            sb.AppendLine(" inner join Goods g on g.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine(" inner join vGoodsDpPrice vdp ON vdp.Customer_ID=a.Customer_ID and vdp.Goods_No=a.Goods_No");
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);

            da.ExecuteNonQuery(sb.ToString());
            DataSet dsResult = Generic.BuildPageDataTable(da, tbResult);
            return dsResult;
        }
    }
}
