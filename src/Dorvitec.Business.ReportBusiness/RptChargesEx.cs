/*
 * Produces a charges report from ChargesEx, limited to customers the operator may see. Calculate
 * runs InitData first, which opens one manually managed connection, builds and indexes the
 * customer filter table and reads the output column settings. GetBillData then copies the filtered
 * charge rows, grouped and summed, into tbBillTable, adding extra WHERE terms and parameters from
 * GetOtherFilterString. GetResult reads that table back with the configured columns, joined to
 * customer and user tables. DsCondition and UserNo must be set before Calculate, and every step
 * uses the same open connection until pssOpenData closes it.
 */
using System;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 商城赠送点数表
    /// </summary>
    public class RptChargesEx
    {
        /// <summary>
        /// GetBillData and GetResult share this builder, and each sets Length to 0 first so a query
        /// never carries text from the previous one.
        /// </summary>
        private System.Text.StringBuilder sb = new System.Text.StringBuilder();

        #region _DsCondition 和 _UserNo
        /// <summary>
        /// 客户资料过滤、展示条件
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// This is write-only. Calculate reads the optional "CustomerFilter" and "OtherFilter"
        /// tables and the "OutItem" table from it, so it must be set before Calculate.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// This is passed with the customer filter to Generic.GetCustomerFilterByRight to limit the
        /// customers by operator.
        /// </summary>
        private string _UserNo;

        /// <summary>
        /// 操作员编号
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion

        /// <summary>
        /// It is built from the OutItem table and supplies the select list, grouping and ordering
        /// text that GetResult appends as-is.
        /// </summary>
        private OutItemHelper outItemHelper;

        /// <summary>
        /// Because ManualConnection is true, one connection stays open across InitData, GetBillData
        /// and GetResult, and pssOpenData closes it.
        /// </summary>
        private Dorvitec.DB.DataAccess da;

        /// <summary>
        /// The name is fixed when the object is created. GetBillData creates the table with SELECT
        /// INTO and GetResult reads it.
        /// </summary>
        private string tbBillTable = Generic.GetTmpTableName(); //中间表
        
        /// <summary>
        /// This names the table returned by GetCustomerFilterByRight. Its ID column is matched
        /// against Customer_ID.
        /// </summary>
        private string tbCustomerFilter ; 

        #region 数据計算


        /// <summary>
        /// 初始化数据。
        /// </summary>
        private void InitData()
        {
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // Open is called only when the new connection is still closed.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            //根据阀值设置生成 tbCustomerFilter
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                // With no CustomerFilter table, null is passed, so the filter rests only on the
                // operator number.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // The index on ID serves the EXISTS lookup that GetBillData runs for every charge row.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));
            //前台窗口的设置 行列转换
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }

        /// <summary>
        /// 获取报表应有的结果数据。本方法意在完成主控。
        /// </summary>
        /// <returns>符合报表最终需求的结果集</returns>
        public DataSet Calculate()
        {
            // InitData must run first, because it sets da, tbCustomerFilter and outItemHelper,
            // which the later steps use.
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 初始化报表的数据
        /// </summary>
        private DataSet pssOpenData()
        {
            // This must come before GetResult, because it creates tbBillTable.
            GetBillData();

            DataSet dsReturn = GetResult();
            da.Close();
            da.ManualConnection = false;

            // AcceptChanges marks every row unchanged, so the caller receives no pending edits.
            dsReturn.AcceptChanges();
            return dsReturn;
        }

        /// <summary>
        /// 获取单据资料。
        /// </summary>
        private void GetBillData()
        {
            System.Collections.Generic.List<IDataParameter> lstPs = new System.Collections.Generic.List<IDataParameter>();
            // The returned text holds only AND terms, and lstPs receives a matching parameter for
            // each term.
            string otherWhereStr = GetOtherFilterString(ref lstPs);
            #region -> 合并单据资料

            sb.Length = 0;
            // Convert style 120 cut to Char(10) keeps only the date part, so the time is dropped
            // from charge_Date and PostedDate in the output.
            sb.AppendLine(" SELECT A.charge_no,A.Manual_ID ,Convert(Char(10),A.[charge_Date],120) AS charge_Date,A.Customer_ID");
            sb.AppendLine(" ,A.Item,SUM(A.Amount) AS Amount,Convert(Char(10),A.[PostedDate],120) PostedDate,A.Operator,A.Postuser");
            // Remarks is cast to VarChar(200), so longer remarks are cut to 200 characters.
            sb.AppendLine(" ,A.Input_Date,ISNULL(A.AddInAccount,0) AddInAccount,CAST(A.Remarks AS VarChar(200)) AS Remarks");
            sb.AppendLine(" INTO " + tbBillTable);
            sb.AppendLine(" FROM ChargesEx A ");
            sb.AppendLine(" WHERE (1 = 1) ");
            // This keeps only charges whose Customer_ID appears in the filter table.
            sb.AppendFormat(" and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            // Each term starts with AND, so it chains onto WHERE (1 = 1). The string is empty when
            // there is no OtherFilter.
            sb.AppendLine(otherWhereStr);
            // All columns that are not summed are grouped, so lines with identical values merge.
            // For example, two lines of the same charge_no and Item with amounts 10 and 5 give one
            // row of 15. Grouping uses the raw dates, not the converted text.
            sb.AppendLine(" Group BY A.charge_no,A.Manual_ID ,A.[charge_Date],A.Customer_ID,A.Input_Date ");
            sb.AppendLine(" ,A.Item,A.[PostedDate],A.Operator,A.Postuser,A.AddInAccount ,A.Remarks ");

            DataAccess.CommandStruct cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sb.ToString();
            // These parameters were created by da.AddParameter in GetOtherFilterString and match
            // the @ names in otherWhereStr.
            cmd.Parameters = lstPs.ToArray();
            cmd.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cmd);
            #endregion
        }

        /// <summary>
        /// 获取报表应有的结果数据。
        /// </summary>
        /// <returns>符合报表最终需求的结果集</returns>
        private DataSet GetResult()
        {
            sb.Length = 0;
            // OutItem is the configured select list. It can use the aliases a, Ct, ro and rp
            // joined below.
            sb.AppendLine(" select " + outItemHelper.OutItem + " From " + tbBillTable + " a ");
            sb.AppendLine(" LEFT OUTER JOIN Customer Ct ON A.Customer_ID = Ct.Customer_ID ");
            // [Right] is joined twice: ro resolves the operator and rp resolves the posting user.
            sb.AppendLine(" LEFT OUTER JOIN [Right] ro ON A.Operator = ro.UserNo ");
            sb.AppendLine(" LEFT OUTER JOIN [Right] rp ON A.Postuser = rp.UserNo ");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            return da.ExecuteQueryDataSet(sb.ToString());
        }

        /// <summary>
        /// 获取设置其他查询条件的Where子句。
        /// </summary>
        /// <param name="lstPs">参数清单</param>
        /// <returns>查询所需的Where子句</returns>
        private string GetOtherFilterString(ref System.Collections.Generic.List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                // Without an OtherFilter table no terms are added, and lstPs stays empty.
                return "";
            }
            // This local builder hides the field, so building the WHERE text leaves the shared
            // builder alone.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dtOtherFilter.Rows)
            {
                string data = dr["Data"].ToString();
                // The ID is lowered before matching, so "DateBegin" and "datebegin" both hit. IDs
                // that match no case are ignored.
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        // DateTime.Parse throws a FormatException on empty or badly formed Data,
                        // and the report then fails.
                        sb.AppendLine("     AND a.Charge_Date >= @DateBegin");
                        IDataParameter p = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        p.Value = DateTime.Parse(data);
                        lstPs.Add(p);
                        break;
                    case "dateend":
                        // A DateEnd given without a time parses to midnight, so only Charge_Date
                        // values at or before midnight of that day pass.
                        sb.AppendLine("     AND a.Charge_Date <= @DateEnd");
                        IDataParameter p2 = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        p2.Value = DateTime.Parse(data);
                        lstPs.Add(p2);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter p3 = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        p3.Value = DateTime.Parse(data);
                        lstPs.Add(p3);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter p4 = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        p4.Value = DateTime.Parse(data);
                        lstPs.Add(p4);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter p5 = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        p5.Value = DateTime.Parse(data);
                        lstPs.Add(p5);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter p6 = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        p6.Value = DateTime.Parse(data);
                        lstPs.Add(p6);
                        break;
                    case "billid":
                        // The Data is wrapped in % on both sides, which makes this a contains
                        // match: "12" matches "A120".
                        sb.AppendLine("     AND a.Charge_no LIKE @BillID");
                        IDataParameter p7 = da.AddParameter("@BillID", DataAccess.DataType.VarChar);
                        p7.Value = "%" + data + "%";
                        lstPs.Add(p7);
                        break;
                    case "posted":
                        // A null Posted counts as 0, and int.Parse throws when Data is not a whole
                        // number.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter p8 = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        p8.Value = int.Parse(data);
                        lstPs.Add(p8);
                        break;
                    case "postuser":
                        // A null PostUser becomes '', so empty Data gives the pattern "%%", which
                        // matches every row, nulls included.
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter p9 = da.AddParameter("@PostUser", DataAccess.DataType.VarChar);
                        p9.Value = "%" + data + "%";
                        lstPs.Add(p9);
                        break;
                    case "operator":
                        sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter p10 = da.AddParameter("@Operator", DataAccess.DataType.VarChar);
                        p10.Value = "%" + data + "%";
                        lstPs.Add(p10);
                        break;
                    case "flag":
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter p11 = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        p11.Value = int.Parse(data);
                        lstPs.Add(p11);
                        break;
                }
            }
            // Each term sits on its own line, ready to be appended after the customer EXISTS
            // condition.
            return sb.ToString();
        }
        #endregion
    }
}
