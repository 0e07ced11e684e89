/*
 * Reports on PayCharge rows joined to Supply and to the Right table for the post and operator
 * users. Calculate runs InitData, which opens one DataAccess connection, builds a
 * permission-limited supplier filter table and reads the OutItem settings. GetResult then selects
 * the OutItem columns into a new table with optional parameterised filters and returns the DataSet
 * that Generic.BuildPageDataTable builds from it. pssOpenData closes the connection afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Text;

using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Set DsCondition and UserNo, then call Calculate.
    /// </summary>
    public class RptPaycharge
    {
        private DataSet _DsCondition;
        private string _UserNo;
        private StringBuilder sb = new StringBuilder();
        private string tbSupplyFilter;
        private Dorvitec.DB.DataAccess da;
        private OutItemHelper outItemHelper = new OutItemHelper();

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
            da = new Dorvitec.DB.DataAccess();
            // ManualConnection keeps the connection opened here for the filter-table build and the
            // report query, until pssOpenData closes it.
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

            // OutItem is read without a Contains check, so DsCondition must carry that table.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        private DataSet pssOpenData()
        {
            DataSet dsResult = GetResult();

            da.Close();
            da.ManualConnection = false;

            return dsResult;
        }

        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Turns OtherFilter rows into AND clauses with named parameters added to lstPs, so their
        /// values never enter the SQL text; unknown IDs are skipped, and a malformed date or posted
        /// value makes DateTime.Parse or int.Parse throw.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();

            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow drOtherFilter in dtOtherFilter.Rows)
            {
                string szData = drOtherFilter["Data"].ToString();

                switch (drOtherFilter["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.PayCharge_date >= @DateBegin");
                        IDataParameter ps = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        ps.Value = DateTime.Parse(szData);
                        lstPs.Add(ps);
                        continue;
                    case "dateend":
                        sb.AppendLine("     AND a.PayCharge_date <= @DateEnd");
                        IDataParameter ps2 = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        ps2.Value = DateTime.Parse(szData);
                        lstPs.Add(ps2);
                        continue;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter ps3 = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        ps3.Value = DateTime.Parse(szData);
                        lstPs.Add(ps3);
                        continue;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter ps4 = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        ps4.Value = DateTime.Parse(szData);
                        lstPs.Add(ps4);
                        continue;
                    case "billid":
                        sb.AppendLine("     AND a.PayCharge_No LIKE @Payment_No");
                        IDataParameter ps6 = da.AddParameter("@Payment_No", DataAccess.DataType.String);
                        // Wraps the text for a contains match: "123" becomes "%123%".
                        ps6.Value = "%" + szData + "%";
                        lstPs.Add(ps6);
                        continue;
                    case "posted":
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter ps7 = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        ps7.Value = int.Parse(szData);
                        lstPs.Add(ps7);
                        continue;
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter ps8 = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        ps8.Value = "%" + szData + "%";
                        lstPs.Add(ps8);
                        continue;
                }
            }
            return sb.ToString();
        }

        private DataSet GetResult()
        {
            string strOutItem = outItemHelper.OutItem;

            List<IDataParameter> lstPs = new List<IDataParameter>();
            // The filter is built first so its parameters are ready when the command is assembled.
            string szWhereString = GetOtherFilterString(ref lstPs);

            string tbResult = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" SELECT " + strOutItem);
            sb.AppendLine(" INTO " + tbResult);
            sb.AppendLine(" FROM PayCharge a");
            sb.AppendLine("    INNER JOIN Supply s ON a.Supply_No = s.Supply_No ");
            // Left joins keep charges whose post user or operator has no Right row.
            sb.AppendLine("    LEFT JOIN [Right] u on a.PostUser=u.UserNo");
            sb.AppendLine("    LEFT JOIN [right] ou ON a.operator=ou.userNo");
            // The supplier EXISTS test comes first, so every filter line can begin with AND.
            sb.AppendFormat(" WHERE EXISTS (SELECT 1 FROM {0} WHERE ID = s.Supply_No) \n", tbSupplyFilter);
            sb.AppendLine(szWhereString);
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            // CommandStruct carries the SQL together with the collected parameters so they run as
            // one command.
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);

            DataSet dsResult = Generic.BuildPageDataTable(da, tbResult);

            return dsResult;

        }
    }
}
