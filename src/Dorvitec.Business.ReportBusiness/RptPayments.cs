/*
 * Produces the supplier payments report from the Payments table for one user. Calculate opens a
 * connection that stays open, gets a supplier filter table limited by the user's rights and the
 * output column spec from Generic, and then runs GetResult. GetResult turns optional rows in an
 * OtherFilter table into AND conditions with bound parameters. It runs a SELECT INTO a temp table
 * and returns the paged DataSet Generic builds from that table. DsCondition and UserNo must be set
 * before Calculate; the connection closes after the result is built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 付款数据层交易
    /// </summary>
    public class RptPayments
    {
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
        /// This is the name of the rights-limited supplier table. GetResult keeps only payments
        /// whose Supply_No appears in its ID column.
        /// </summary>
        private string tbSupplyFilter;
        private DataAccess da;
        private StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();

        private void InitData()
        {
            da = new DataAccess();
            // A manually held connection keeps the filter build and the report query on one
            // connection until pssOpenData closes it.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }

            // Replaces the initializer's helper with the one built from the OutItem table;
            // GetResult reads its OutItem, GroupItem and OrderItem text.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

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

            List<IDataParameter> lstIDataParameters = new List<IDataParameter>();
            string OtherFilter = GetOtherFilterString(ref lstIDataParameters);

            String tmpTableName = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItem);
            sb.AppendLine(" INTO " + tmpTableName);
            sb.AppendLine(" FROM Payments a");
            // The INNER JOIN drops payments whose Supply_No has no supplier row. The two [Right]
            // joins expose the posting user as u and the operator as ou for the output items.
            sb.AppendLine("      INNER JOIN Supply s ON a.Supply_No = s.Supply_No ");
            sb.AppendLine("    LEFT JOIN [Right] u on a.PostUser=u.UserNo");
            sb.AppendLine("    LEFT JOIN [right] ou ON a.operator=ou.userNo");
            // The EXISTS probe compares s.Supply_No with the filter table's ID column. No index is
            // created on that table in this class.
            sb.AppendFormat(" WHERE EXISTS (SELECT 1 FROM {0} WHERE ID = s.Supply_No) \n", tbSupplyFilter);
            // The OtherFilter text is a series of lines that each start with AND, so it extends
            // the WHERE clause above; it is an empty line when there are no filters.
            sb.AppendLine(OtherFilter);
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);

            // The command text and its parameter array are sent together as one CommandStruct.
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstIDataParameters.ToArray();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);

            return Generic.BuildPageDataTable(da, tmpTableName);
        }

        /// <summary>
        /// Each row whose ID matches a case, ignoring letter case, appends one AND condition and
        /// adds one parameter to lstPs; rows with other IDs are ignored. Without an OtherFilter
        /// table, the method returns an empty string and adds no parameters.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            DataTable OtherFilter = _DsCondition.Tables["OtherFilter"];

            foreach (DataRow dr in OtherFilter.Rows)
            {
                // Data stays text until a case parses it; unparseable text, such as an empty
                // string, makes DateTime.Parse or int.Parse throw.
                string Data = dr["Data"].ToString();

                switch (dr["ID"].ToString().ToLower())
                {
                    // Pay_Date bounds are inclusive. A date-only Data value parses to midnight, so
                    // the end bound stops at 00:00 of that day.
                    case "datebegin":
                        sb.AppendLine("     AND a.Pay_Date >= @DateBegin");
                        // da builds the typed parameter, and lstPs collects it for the command.
                        IDataParameter dateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        dateBegin.Value = DateTime.Parse(Data);
                        lstPs.Add(dateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Pay_Date <= @DateEnd");
                        IDataParameter dateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        dateEnd.Value = DateTime.Parse(Data);
                        lstPs.Add(dateEnd);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter postedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        postedDateBegin.Value = DateTime.Parse(Data);
                        lstPs.Add(postedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter postedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        postedDateEnd.Value = DateTime.Parse(Data);
                        lstPs.Add(postedDateEnd);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter inputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        inputDateBegin.Value = DateTime.Parse(Data);
                        lstPs.Add(inputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter inputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        inputDateEnd.Value = DateTime.Parse(Data);
                        lstPs.Add(inputDateEnd);
                        break;
                    // The % on both sides makes this a contains match. For example, Data "77"
                    // becomes "%77%".
                    case "billid":
                        sb.AppendLine("     AND a.Payment_No LIKE @Payment_No");
                        IDataParameter payment_No = da.AddParameter("@Payment_No", DataAccess.DataType.String);
                        payment_No.Value = "%" + Data + "%";
                        lstPs.Add(payment_No);
                        break;
                    // A null Posted is treated as 0, so Data "0" returns both unposted rows and
                    // rows with no Posted value.
                    case "posted":
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter posted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        posted.Value = int.Parse(Data);
                        lstPs.Add(posted);
                        break;
                    // Null PostUser values compare as an empty string, so empty Data, which gives
                    // the pattern "%%", keeps every row.
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter postUser = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        postUser.Value = "%" + Data + "%";
                        lstPs.Add(postUser);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
