/*
 * Builds a report from SubScriptionCf rows for the customers the user may see, with an optional
 * Posted filter and date range, and returns it as a paged DataSet. The caller sets DsCondition and
 * UserNo and then calls Calculate. InitData opens a manually held connection, resolves and indexes
 * the customer filter table, reads the Posted option into ispost and postState, and loads the
 * output columns. pssOpenData then turns that state into one SELECT ... INTO, pages tbMain and
 * closes the connection.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptSubScriptionCf
    {
        private DataAccess da;
        private DataSet _DsCondition = null;
        private string _UserNo = null;
        private string tbCustomerFilter;
        /// <summary>
        /// Set only when OtherFilter has a Posted row; with no such row, rows are returned whatever
        /// their Posted value.
        /// </summary>
        private bool ispost = false;
        /// <summary>
        /// Compared with A.Posted only when ispost is true.
        /// </summary>
        private int postState = 0;
        private StringBuilder sb = new StringBuilder();

        private OutItemHelper outItemHelper = new OutItemHelper();
        private bool isVertical = false;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        private void InitData()
        {
            //实例化数据访问库
            da = new DataAccess();
            da.ManualConnection = true; //手工控制连接
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            //2.客户过虑
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table's ID column for the EXISTS test in pssOpenData.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));
            //其他过滤条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] rows = null;
                //是否审核
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'Posted'");
                if (rows.Length > 0)
                {
                    ispost = true;
                    // Convert.ToInt32 throws if Data is not numeric; a Data value of 1 ends up as
                    // the condition A.Posted = 1.
                    postState = Convert.ToInt32(rows[0]["Data"]);
                }
            }
            // Read last, after the filters, and used as the SELECT column list in pssOpenData.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            //初始化数据
            this.InitData();
            return this.pssOpenData();
        }

        private DataSet pssOpenData()
        {
            string tbMain = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItemHelper.OutItem);
            sb.AppendLine(" INTO " + tbMain);
            sb.AppendLine(" FROM SubScriptionCf A LEFT JOIN [Right] B On A.Operator=B.UserNo  ");
            sb.AppendLine(" \t\t            LEFT JOIN [Right] C On A.PostUser=C.UserNo  ");
            sb.AppendLine(" \t\t            LEFT JOIN Customer Cust ON A.Customer_ID = Cust.Customer_ID ");
            // The always-true WHERE lets every later condition begin with AND, whether or not the
            // Posted test is added.
            sb.AppendLine(" WHERE 1 = 1  ");
            if (ispost)
            {
                // AppendFormat adds no line break, but the next line begins with a space, giving
                // for example " AND A.Posted = 1   AND EXISTS(...)".
                sb.AppendFormat(" AND A.Posted = {0}  ",postState);
            }
            sb.AppendLine(" AND EXISTS(SELECT 1 FROM " + tbCustomerFilter + " WHERE ID = a.Customer_ID )");


            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] rows = null;
                //日期段
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateBegin'");
                // The date bounds are matched against SubScriptionCf_Date; each bound is added
                // only when its row exists, and quotes in the value are doubled.
                if (rows.Length > 0)
                {
                    sb.AppendLine(string.Format("and a.SubScriptionCf_Date >='{0}' \n", rows[0]["Data"].ToString().Replace("'", "''")));
                }
                rows = null;
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateEnd'");
                if (rows.Length > 0)
                {
                    sb.AppendLine(string.Format("and a.SubScriptionCf_Date <='{0}' \n", rows[0]["Data"].ToString().Replace("'", "''")));
                }
            }

            // Runs the SELECT INTO that creates tbMain, before BuildPageDataTable reads it on the
            // same connection.
            da.ExecuteNonQuery(sb.ToString());
            DataSet ds = Generic.BuildPageDataTable(da, tbMain);
            da.Close();
            da.ManualConnection = false;
            // Marks all loaded rows as unchanged before they are returned.
            ds.AcceptChanges();
            return ds;
        }
    }
}
