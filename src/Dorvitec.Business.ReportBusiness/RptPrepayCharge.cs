/*
 * Lists posted prepayment charges within a date range. InitData opens a manually managed
 * connection, turns the supplier filter, narrowed by the user's rights, into an indexed table, and
 * reads optional Begin and End times. pssOpenData then runs one query over PrepayCharge with
 * lookups for operator, poster, supplier and bank account. Calculate closes the connection in a
 * finally block. When DsCondition is null, InitData skips the filter, the date range and the
 * output columns entirely.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;

using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptPrepayCharge
    {
        #region property of system
        DateTime begenTime;

        DateTime endTime;

        private string tbSupplyFilter = string.Empty;

        private DataSet _DsCondition;

        private string _UserNo;
        #endregion
        #region property of others (used by method)
        private OutItemHelper outItemHelper = new OutItemHelper();
        #endregion
        #region DataBase definition
        /// <summary>
        /// Replaced by a new instance in InitData; the finally block in Calculate closes whichever
        /// instance InitData left in place.
        /// </summary>
        DataAccess da = new DataAccess();
        #endregion

        StringBuilder sb = new StringBuilder();

        #region 属性
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion
        #region 私有方法
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == System.Data.ConnectionState.Closed)
            {
                da.Open();
            }
            if (_DsCondition != null)
            {
                #region Get select condition
                if (_DsCondition.Tables.Contains("SupplyFilter"))
                {
                    tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
                }
                else
                {
                    tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
                }
                // Indexes the filter table's ID column, which the EXISTS clause in pssOpenData
                // probes once for each charge row.
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID]  ON [{0}](ID ASC) ON [PRIMARY]", tbSupplyFilter));
                // Defaults cover January 1 a hundred years back through January 1 of next year;
                // for example, a run in year N covers N-100 through N+1.
                begenTime = new DateTime(DateTime.Now.AddYears(-100).Year, 1, 1);
                endTime = new DateTime(DateTime.Now.AddYears(1).Year, 1, 1);

                if (_DsCondition.Tables.Contains("TimeFilter"))
                {
                    // TimeFilter rows are keyed by ID 'Begin' or 'End' with the value in the Timer
                    // column. Convert.ToDateTime parses it under the current culture and throws on
                    // text it cannot read.
                    System.Data.DataRow[] row = _DsCondition.Tables["TimeFilter"].Select("ID = 'Begin'");
                    if (row.Length > 0)
                    {
                        begenTime = Convert.ToDateTime(row[0]["Timer"].ToString());
                    }

                    System.Data.DataRow[] row2 = _DsCondition.Tables["TimeFilter"].Select("ID = 'End'");
                    if (row2.Length > 0)
                    {
                        endTime = Convert.ToDateTime(row2[0]["Timer"].ToString());
                    }
                }
                #endregion
                outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            }
        }
        #endregion
        #region Public Method
        public DataSet Calculate()
        {
            try
            {
                this.InitData();
                return pssOpenData();
            }
            finally
            {
                da.Close();
            }
        }
        #endregion
        #region 方法
        /// <summary>
        /// 打开
        /// </summary>
        private DataSet pssOpenData()
        {
            sb.Clear();
            // The OutItem text becomes the whole SELECT list, so its column references must use
            // the aliases A, B, C, sup and DA defined below.
            sb.AppendLine(" SELECT " + outItemHelper.OutItem);
            #region from
            sb.AppendLine(" FROM PrepayCharge A LEFT JOIN [Right] B On A.Operator=B.UserNo  ");
            sb.AppendLine(" \t\t            LEFT JOIN [Right] C On A.PostUser=C.UserNo  ");
            sb.AppendLine(" \t\t            LEFT JOIN Supply sup ON A.Supply_No = sup.Supply_No ");
            sb.AppendLine(" \t\t            Left JOIN DictAccounts DA ON A.BankID = DA.ID ");
            #endregion
            // Only charges whose Posted flag is 1 are listed.
            sb.AppendLine(" WHERE A.Posted = 1  ");
            //2008-09-19:数据权限过滤
            sb.AppendFormat(" and exists (select 1 from {0} sup where sup.id=a.Supply_no) \n", tbSupplyFilter);
            // BETWEEN includes both ends. The dates are written in the current culture's short
            // format and spliced in as quoted strings.
            sb.AppendFormat(" and a.PrepayCharge_Date between '{0}' and '{1}'", begenTime.ToShortDateString(), endTime.ToShortDateString());


            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            // The result table is named ReportData.
            ds.Tables[0].TableName = "ReportData";
            return ds;

        }
        #endregion
    }
}
