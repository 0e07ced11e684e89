/*
 * Produces the barcode report for one user. Calculate opens a connection that stays open, gets a
 * goods filter table limited by the user's rights and the output column spec from Generic, and
 * then runs GetResult. GetResult selects from BarCode, joined to goods, color, length and size
 * data, into a temp table and returns the paged DataSet that Generic builds from it. DsCondition
 * and UserNo must be set before Calculate, because InitData reads both. The shared StringBuilder
 * and DataAccess fields carry state between the private steps.
 */
using System;
using System.Data;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptBarcode
    {
        /// <summary>
        /// InitData reads the OutItem table from this DataSet, and the GoodsFilter table when it is
        /// present.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo 
        {
            set { _UserNo = value; }
        }
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// This is the name of the table Generic returns. GetResult keeps only barcodes whose
        /// Goods_No appears in its ID column.
        /// </summary>
        private string tbGoodsFilter;
        private DataAccess da;
        private StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();

        private void InitData()
        {
            da = new DataAccess();
            // With a manually held connection, the filter build, the index creation and the report
            // query all run on one connection until pssOpenData closes it.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // The index on the filter table's ID column serves the EXISTS lookup in GetResult,
            // which matches each barcode's Goods_No.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// After the result is built, this closes the shared connection and turns automatic
        /// connection handling back on.
        /// </summary>
        private DataSet pssOpenData()
        {
            DataSet ds = GetResult();
            da.Close();
            da.ManualConnection = false;
            return ds;
        }

        private DataSet GetResult()
        {
            string outItem = outItemHelper.OutItem;
            String tmpTableName = Generic.GetTmpTableName();
            // Clears the shared builder so that no text from an earlier call is carried into this
            // statement.
            sb.Length = 0;
            sb.AppendLine("SELECT " + outItem);
            sb.AppendLine(" INTO " + tmpTableName);
            sb.AppendLine("FROM BarCode a");
            sb.AppendLine("LEFT JOIN Goods g on g.Goods_No = a.Goods_No");
            sb.AppendLine("LEFT JOIN vGoodsColor vgc on vgc.Goods_No = g.Goods_No AND vgc.ColorID = a.ColorID ");
            sb.AppendLine("LEFT JOIN GoodsLong gl ON a.Goods_no = gl.Goods_No AND a.Long = gl.Long");
            sb.AppendLine("LEFT JOIN vGoodsSize gs ON a.Goods_no = gs.Goods_No AND a.size = gs.size");
            // Supply is joined only when the output column list contains this column label, which
            // relies on alias s.
            if (outItem.Contains("货品供应商简称"))
            {
                sb.AppendLine("LEFT JOIN Supply s on s.Supply_No = g.Supply_No");
            }
            sb.AppendFormat("WHERE EXISTS (SELECT 1 FROM {0} WHERE ID = a.Goods_No) \n", tbGoodsFilter);

            // When grouping and ordering by a.[Size], the size's DisplayIndex is added to GROUP BY
            // so it can be used in ORDER BY. For example, "ORDER BY a.[Size]" becomes "ORDER BY
            // gs.DisplayIndex", so sizes sort by display order. Item lists that don't mention
            // a.[Size] pass through unchanged.
            sb.AppendLine(outItemHelper.GroupItem.Replace("a.[Size]", "a.[Size],gs.DisplayIndex"));
            sb.AppendLine(outItemHelper.OrderItem.Replace("a.[Size]", "gs.DisplayIndex"));
            da.ExecuteNonQuery(sb.ToString());

            return Generic.BuildPageDataTable(da, tmpTableName);
        }
    }
}
