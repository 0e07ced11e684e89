/*
 * Builds the goods plan report. Calculate opens one manually managed connection, and InitData
 * turns the caller's goods filter, narrowed by the user's rights, into an indexed table and reads
 * the output-column spec. GetResult then runs a single query that joins Goods to plan rows,
 * limited to that filter. DsCondition must be set before Calculate, because InitData reads its
 * OutItem table unconditionally.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;

using Dorvitec.DB;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptPlan
    {
        #region 属性
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion

        #region 方法
        private void InitData()
        {
            // A fresh DataAccess per run, with ManualConnection set, keeps one connection open for
            // the filter build, the index creation and the report query, until pssOpenData closes
            // it.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == System.Data.ConnectionState.Closed)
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
            // Indexes the ID column of the filter table, which the EXISTS clause in GetResult
            // probes once for each goods row.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            this.InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            DataSet ds = GetResult();

            // The DataSet is already filled at this point, so closing the connection and resetting
            // ManualConnection does not affect what the caller gets.
            da.Close();
            da.ManualConnection = false;

            return ds;
        }

        private DataSet GetResult()
        {
            string outItem = this.outItemHelper.OutItem;
            string tmpTableName = Generic.GetTmpTableName();
            this.sb.Length = 0;
            // The LEFT OUTER JOIN keeps every permitted goods row even when it has no plan row,
            // and the plan columns then come back NULL. GroupItem and OrderItem from the helper
            // supply the grouping and ordering text appended after the WHERE clause.
            this.sb.AppendLine(" SELECT " + outItem);
            this.sb.AppendLine(" FROM Goods g ");
            this.sb.AppendLine("    LEFT OUTER JOIN [plan] p ON g.Goods_no = p.Goods_No  ");
            this.sb.AppendFormat("   WHERE EXISTS (SELECT 1 FROM {0} WHERE ID = g.Goods_No) \n", tbGoodsFilter);
            this.sb.AppendLine(this.outItemHelper.GroupItem);
            this.sb.AppendLine(outItemHelper.OrderItem);
            return da.ExecuteQueryDataSet(this.sb.ToString());
        }
        #endregion

        #region 成员屬性定義
        StringBuilder sb = new StringBuilder();
        OutItemHelper outItemHelper = new OutItemHelper();
        string tbGoodsFilter;
        #region DataBase definition
        DataAccess da;
        #endregion
        #endregion
    }
}
