/*
 * Builds an attendance report from the CheckWork records. Calculate opens one connection and keeps
 * it for the whole run. InitData then reads the filter tables in DsCondition. These give the
 * rights-limited customer table, an optional employee and the date bounds, plus the output-column
 * helper. GetResult copies the matching rows, with formatted date and time fields, into a
 * temporary table. A second query over that table applies the helper's select, group and order
 * clauses. DsCondition must be set before Calculate, since InitData reads its tables with no null
 * check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 出勤统计
    /// </summary>
    public class RptAttendance
    {
        /// <summary>
        /// One builder is shared by the queries; each query clears it with Length = 0 before
        /// appending.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// MinValue and MaxValue mean "no bound"; GetResult adds a date condition only when a bound
        /// differs from its sentinel.
        /// </summary>
        private DateTime dateBegin = DateTime.MinValue;
        private DateTime dateEnd = DateTime.MaxValue;
        /// <summary>
        /// An empty string means no employee filter is added.
        /// </summary>
        private string buisnessManID = string.Empty;
        private OutItemHelper outItemHelper = new OutItemHelper();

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

        private string tbTempResult;
        private string tbCustomerFilter;
        private DataAccess da;

        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            // This generated name is replaced by the name returned from GetCustomerFilterByRight
            // in either branch below.
            tbCustomerFilter = Generic.GetTmpTableName();
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column of the customer filter table, which the EXISTS subquery in
            // GetResult matches against a.Customer_ID.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // Only the first row with a matching ID is used; if no row matches, the field
                // keeps its default.
                DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID ='BuisnessManID'");
                if (rows.Length > 0)
                {
                    buisnessManID = Convert.ToString(rows[0]["Data"]);
                }
                rows = _DsCondition.Tables["OtherFilter"].Select("ID ='DateBegin'");
                if (rows.Length > 0)
                {
                    dateBegin = Convert.ToDateTime(rows[0]["Data"]);
                }
                rows = _DsCondition.Tables["OtherFilter"].Select("ID ='DateEnd'");
                if (rows.Length > 0)
                {
                    dateEnd = Convert.ToDateTime(rows[0]["Data"]);
                }
            }

            // The helper supplies the select list and the GROUP and ORDER clauses for the final
            // query in GetResult.
            this.outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            try
            {
                InitData();

                return pssOpenData();
            }
            finally
            {
                // Runs whether or not the report succeeds, so the connection opened in InitData is
                // released on failure too.
                if (da != null && da.Connection != null) da.Connection.Dispose();
            }
        }

        private DataSet pssOpenData()
        {

            tbTempResult = Generic.GetTmpTableName();

            string tbMinTinDate = Generic.GetTmpTableName();

            
            try
            {
                string strOut = this.outItemHelper.OutItem;
                //生成查询
                return GetResult(tbMinTinDate);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        private DataSet GetResult(string tbMinTinDate)
        {
            string tbResult = Generic.GetTmpTableName();
            List<IDataParameter> lstPs = new List<IDataParameter>();

            sb.Length = 0;
            // Style 120 renders a datetime as yyyy-mm-dd hh:mi:ss; characters 1 to 10 keep the
            // date part here, and characters 12 to 19 keep the time part for the duty columns.
            sb.AppendLine(" SELECT b.Abbrev ,substring(convert(varchar,convert(datetime,a.CheckWorkDate,120),120),1,10) as CheckWorkDate ,c.Name, cus.Customer_id as Customer_id2 ,cus.Abbrev as Abbrev2  ");
            sb.AppendLine(" ,a.Customer_id ,a.Class ,a.Employee ,substring(convert(varchar,convert(datetime,a.OnDuty,120),120),12,8) as WorkTime ");
            sb.AppendLine(" ,substring(convert(varchar,convert(datetime,a.OffDuty,120),120),12,8) AS GoOffWorkTime ");
            sb.AppendLine(" INTO " + tbResult);
            sb.AppendLine(" FROM CheckWork a ");
            sb.AppendLine(" INNER JOIN Customer b ON a.Customer_ID=b.Customer_id ");
            sb.AppendLine(" INNER JOIN BuisnessMan c ON a.Employee=c.BuisnessManID ");
            // LEFT JOIN to the employee's own customer, so Customer_id2 and Abbrev2 are NULL when
            // the employee has no matching customer.
            sb.AppendLine(" LEFT JOIN Customer cus ON cus.Customer_ID=c.CustomerID ");
            // Keeps only check-work rows whose customer appears in the rights-limited filter table
            // built in InitData.
            sb.AppendFormat(" WHERE Exists(select 1 from  {0} where ID=a.Customer_ID)\n  ", tbCustomerFilter);

            if (buisnessManID != "")
            {
                // The employee ID is passed as the @Employee parameter collected in lstPs.
                sb.Append(" AND a.Employee = @Employee");
                IDataParameter prmEmployee = da.AddParameter("@Employee", DataAccess.DataType.String);
                prmEmployee.Value = buisnessManID;
                lstPs.Add(prmEmployee);
            }
            if (dateBegin != DateTime.MinValue)
            {
                // The bound is written into the SQL text as the DateTime's default string form
                // inside quotes.
                sb.AppendFormat(" AND a.CheckWorkDate >='{0}'", dateBegin);
            }
            if (dateEnd != DateTime.MaxValue)
            {
                sb.AppendFormat(" AND a.CheckWorkDate <='{0}'", dateEnd);
            }

            DataAccess.CommandStruct cst = new DataAccess.CommandStruct();
            cst.CommandText = sb.ToString();
            cst.Parameters = lstPs.ToArray();
            cst.CommandType = CommandType.Text;

            // The SELECT INTO creates tbResult on the same open connection that the follow-up
            // query reads from.
            da.ExecuteNonQuery(cst);

            sb.Length = 0;
            // The final query returns only the columns, grouping and ordering described by the
            // OutItem table.
            sb.AppendLine(" Select " + this.outItemHelper.OutItem);
            sb.AppendLine(" FROM " + tbResult + " a ");
            sb.AppendLine(this.outItemHelper.GroupItem);
            sb.AppendLine(this.outItemHelper.OrderItem);
            return da.ExecuteQueryDataSet(sb.ToString());
        }

    }
}
