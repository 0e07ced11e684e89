/*
 * Builds a report over VIPAddValue rows in SQL Server. Calculate first runs InitData, which opens
 * the connection, turns the customer, customer VIP and business man filters into tables and reads
 * text, date and posted values from OtherFilter. When the output list holds the payment
 * placeholder, CreateTemPayMent pivots payment amounts into a work table and returns the column
 * list that replaces it. The main query joins the lookup tables, appends GetWhereString and the
 * group clause, selects into a result table and returns it as a paged DataSet. GetWhereString
 * reads fields set in InitData, so it must run after InitData.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Dorvitec.DB;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness {
    /// <summary>
    /// 会员充值
    /// </summary>
    public class RptVipAddValue {
        #region Field
        private OutItemHelper outItemHelper; 
        private DataAccess da;
        private int intSizeCount;
        private string customerTable;
        private string businessManTable;
        private string customerVipTable;
        /// <summary>
        /// Text filters. An empty string means GetWhereString adds no condition.
        /// </summary>
        private string vipAddValueID;
        private string manual_id;
        private string addValuePolicyID;
        private string remark;
        private string payment;
        /// <summary>
        /// Date bounds. DateTime.MinValue and DateTime.MaxValue both mean the bound is not set.
        /// </summary>
        private DateTime beginBillDate;
        private DateTime endBillDate;
        private DateTime beginPostedDate;
        private DateTime endPostedDate;
        /// <summary>
        /// -1 means any posted state; 0 selects unposted rows and 1 selects posted rows.
        /// </summary>
        private int posted;
        private DataSet _DsCondition;
        private string _UserNo;
        #endregion
        #region 过滤条件
        /// <summary>
        /// 获取前台传递过来的过滤条件
        /// </summary>
        public DataSet DsCondition {            
            set { _DsCondition = value; }
        }
        public string UserNo {
            set { _UserNo = value; }
        }
        #endregion

        #region 定义根据各个过滤条件生成的临时表
        /// <summary>
        /// 初始化DataAccess实例
        /// </summary>
        private void InitAccess() {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) {
                da.Open();
            }
            intSizeCount = Commons.GetSizeCount();
        }
        /// <summary>
        /// 初始化取得的数据，包括生成相应的临时表
        /// </summary>
        private void InitData() {
            // Every filter field is reset to its no-filter value before OtherFilter is read, so a
            // second call keeps nothing from the first.
            InitAccess();
            customerTable = string.Empty;
            businessManTable = string.Empty;
            customerVipTable = string.Empty;

            // The customer filter is always built, passing null when the caller sent no table.
            if (_DsCondition.Tables.Contains("CustomerFilter")) {
                customerTable = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else {
                customerTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }

            // An absent or empty CustomerVipFilter or BusinessManFilter leaves its name empty, and
            // then no condition is added for it.
            if (_DsCondition.Tables.Contains("CustomerVipFilter")) {
                if (_DsCondition.Tables["CustomerVipFilter"].Rows.Count != 0)
                    customerVipTable = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["CustomerVipFilter"]);
            }
            if (_DsCondition.Tables.Contains("BusinessManFilter")) {
                if (_DsCondition.Tables["BusinessManFilter"].Rows.Count != 0)
                    businessManTable = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["BusinessManFilter"]);
            }

            vipAddValueID = string.Empty;
            manual_id = string.Empty;
            addValuePolicyID = string.Empty;
            remark = string.Empty;
            payment = string.Empty;
            beginBillDate = DateTime.MinValue;
            endBillDate = DateTime.MaxValue;
            beginPostedDate = DateTime.MinValue;
            endPostedDate = DateTime.MaxValue;
            posted = -1;
            object obj = null;
            if (_DsCondition.Tables.Contains("OtherFilter")) {
                DataTable dtOther = _DsCondition.Tables["OtherFilter"];
                // A found, non-null value is trimmed as text or converted to DateTime or int. Text
                // that is not a date makes Convert.ToDateTime throw.
                if (Generic.GetDataTableValue(dtOther, "VipAddValueID", out obj)) {
                    if (obj != null) vipAddValueID = obj.ToString().Trim();
                }
                if (Generic.GetDataTableValue(dtOther, "Manual_ID", out obj)) {
                    if (obj != null) manual_id = obj.ToString().Trim();
                }
                if (Generic.GetDataTableValue(dtOther, "AddValuePolicyID", out obj)) {
                    if (obj != null) addValuePolicyID = obj.ToString().Trim();
                }
                if (Generic.GetDataTableValue(dtOther, "Remark", out obj)) {
                    if (obj != null) remark = obj.ToString().Trim();
                }
                if (Generic.GetDataTableValue(dtOther, "Payment", out obj)) {
                    if (obj != null) payment = obj.ToString().Trim();
                }
                if (Generic.GetDataTableValue(dtOther, "BillDateBegin", out obj)) {
                    if (obj != null) beginBillDate = Convert.ToDateTime(obj);
                }
                if (Generic.GetDataTableValue(dtOther, "BillDateEnd", out obj)) {
                    if (obj != null) endBillDate = Convert.ToDateTime(obj);
                }
                if (Generic.GetDataTableValue(dtOther, "PostedDateBegin", out obj)) {
                    if (obj != null) beginPostedDate = Convert.ToDateTime(obj);
                }
                if (Generic.GetDataTableValue(dtOther, "PostedDateEnd", out obj)) {
                    if (obj != null) endPostedDate = Convert.ToDateTime(obj);
                }
                if (Generic.GetDataTableValue(dtOther, "Posted", out obj)) {
                    if (obj != null) posted = Convert.ToInt32(obj);
                }
            }
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }        
        #endregion

        #region 实现报表需要返回的数据
        /// <summary>
        /// 计算生成要返回的数据集
        /// </summary>
        /// <returns>返回的数据集</returns>
        public DataSet Calculate() {
            try {
            InitData();
            DataSet returnDs = null;
            StringBuilder sb = new StringBuilder();
            
            string outItem = outItemHelper.OutItem.Trim();
            string groupItem = outItemHelper.GroupItem.Trim();
  
            string tbPayment = Generic.GetTmpTableName();
            string argPayMentFields = "";
            bool isHavePayMentFields = false;
            // The '#付款方式#' placeholder is replaced with one sum column per payment name. The join
            // to the payment table is added only in that case.
            if (outItem.Contains("#付款方式#")) {
                isHavePayMentFields = true;
                argPayMentFields = CreateTemPayMent(tbPayment);
                outItem = outItem.Replace("#付款方式#", argPayMentFields);
            }             
            string resultTable = Generic.GetTmpTableName();
            //组织查询语句
            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItem);
            sb.AppendLine(" INTO " + resultTable);
            sb.AppendLine(" FROM VIPAddValue A");
            sb.AppendLine("      LEFT JOIN Customer ON A.Customer_ID = Customer.Customer_ID");
            sb.AppendLine("      LEFT JOIN CustomerVip ON A.Vip = CustomerVip.Vip");
            //原始客户中文代码
            sb.AppendLine(" LEFT JOIN CUSTOMER CV ON CustomerVip.OriginalCustomer=CV.CUSTOMER_ID");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV2 ON CustomerVip.OriginalCustomer=CV2.CUSTOMER_ID");
            sb.AppendLine("      LEFT JOIN BuisnessMan ON A.BuisnessManID = BuisnessMan.BuisnessManID");
            sb.AppendLine("      LEFT JOIN RetailPayment ON A.Payment = RetailPayment.PaymentID");
            sb.AppendLine("      LEFT JOIN AddValuePolicy ON A.AddValuePolicyID = AddValuePolicy.AddValuePolicyID");
            sb.AppendLine("      LEFT JOIN [Right] RO ON A.Operator = RO.UserNo");
            sb.AppendLine("      LEFT JOIN [Right] RP ON A.PostUser = RP.UserNo");
            
            if (isHavePayMentFields) {
                // AppendFormat adds no line break, so the leading space on the next line keeps
                // WHERE apart from the join.
                sb.AppendFormat("    LEFT JOIN {0} P ON P.VipAddValueID = A.VipAddValueID",tbPayment);
            }
            // WHERE 1 = 1 lets each condition from GetWhereString begin with AND.
            sb.AppendLine(" WHERE 1 = 1");
            sb.AppendLine(GetWhereString());
            sb.AppendLine(groupItem);

            da.ExecuteNonQuery(sb.ToString());
            returnDs = Generic.BuildPageDataTable(da, resultTable);
            // NoField is the placeholder column that CreateTemPayMent returns when there are no
            // payment names. It is removed here so the caller sees no extra column.
            if (returnDs != null) {
                if (returnDs.Tables[0].Columns.Contains("NoField")) {
                    returnDs.Tables[0].Columns.Remove("NoField");
                }
            }
            return returnDs;
            }
            finally {
                if (da != null) da.Close();
            }
        }

        /// <summary>
        /// Runs one SQL batch on its own connection from DatabaseService, not on da. The batch
        /// collects the distinct payment names used by the filtered VIPAddValue rows. With names,
        /// it pivots VipAddValuePayment amounts into one column per name in tbPayment; without
        /// names, it stores only VipAddValueID. Example: names Cash and Card give '[Cash],[Card]'
        /// for the PIVOT and 'sum(P.[Cash]) as [Cash] ,sum(P.[Card]) as [Card] ,' as output.
        /// </summary>
        private string CreateTemPayMent(string tbPayment) {
            // The filter is passed twice. As {0} it runs directly in the batch; as {1} it sits
            // inside the quoted @Sql text, so its single quotes are doubled again.
            string comStr = string.Format(" declare @Name varchar(8000)  SET @Name=''  SET @PayMentFields = '' select @Name = @Name + '[' + PaymentName + '],',@PayMentFields = @PayMentFields +  'sum(P.[' + PaymentName + ']) as [' + PaymentName + '] ,' from (select distinct PaymentName from RetailPayment where PaymentID in (select PaymentID from VipAddValuePayment where VipAddValueID in (select VipAddValueID from {0}) ) ) t   if len(@Name) > 0 begin  set @Name = substring(@Name,1,len(@Name) -1) declare @Sql varchar(8000)  set @Sql = ' select * into {2} from (  select vp.VipAddValueID,rp.PaymentName,vp.Amount from  VipAddValuePayment as vp  left join  RetailPayment as rp on rp.PaymentID = vp.PayMentID  where vp.VipAddValueID in (select VipAddValueID from {1} ) ) as pm PIVOT (  sum(pm.Amount) for pm.PaymentName in ( ' + @Name + ' )    ) as b '  end   else begin   set @Sql = ' select * into {2} from (  select vp.VipAddValueID from  VipAddValuePayment as vp  left join  RetailPayment as rp on rp.PaymentID = vp.PayMentID  where vp.VipAddValueID in (select VipAddValueID from {1} ) ) as pm '  end exec (@sql)",
                                          "VIPAddValue as A where 1=1 " + GetWhereString(),
                                          "VIPAddValue as A where 1=1 " + GetWhereString().Replace("'", "''"),
                                          tbPayment);

            Database db = DatabaseService.NewDatabase();
            DbConnection conn = db.CreateConnection();
            conn.Open();
            DbCommand cmd = db.GetSqlStringCommand(comStr);
            // Receives the column list that the batch builds in @PayMentFields.
            db.AddOutParameter(cmd, "PayMentFields", DbType.AnsiString, 6000);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
            string argvalue = db.GetParameterValue(cmd, "PayMentFields").ToString();
            conn.Close();

            // Removes the trailing comma left by the concatenation. An empty list becomes 'max(0)
            // as NoField', which keeps the SELECT valid; Calculate drops the column afterwards.
            if (argvalue.EndsWith(",")) {
                argvalue = argvalue.Substring(0, argvalue.Length - 1);
            }
            if (argvalue.Trim() == "") {
                argvalue = "max(0) as NoField";
            }
            return argvalue;
        }

        /// <summary>
        /// Returns AND conditions on alias A of VIPAddValue, one per line, built from the fields
        /// InitData sets; an empty result means no filter. Filter tables are matched with EXISTS,
        /// and the business man table is matched on its [营业员编号] column.
        /// </summary>
        public string GetWhereString() {
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            if (!string.IsNullOrEmpty(customerTable))
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + customerTable + "] WHERE A.Customer_ID = ID )");
            if (!string.IsNullOrEmpty(businessManTable))
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + businessManTable + "] WHERE A.BuisnessManID = [营业员编号] )");
            if (!string.IsNullOrEmpty(customerVipTable))
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + customerVipTable + "] WHERE A.Vip = VIP )");
            // Text filters are substring matches with single quotes doubled. A manual_id of AB
            // gives A.Manual_ID LIKE '%AB%'. A % or _ in the input still acts as a wildcard.
            if (!string.IsNullOrEmpty(vipAddValueID))
                sb.AppendLine(" AND A.VipAddValueID LIKE '%" + vipAddValueID.Replace("'", "''") + "%'");
            if (!string.IsNullOrEmpty(manual_id))
                sb.AppendLine(" AND A.Manual_ID LIKE '%" + manual_id.Replace("'", "''") + "%'");
            if (!string.IsNullOrEmpty(addValuePolicyID))
                sb.AppendLine(" AND A.AddValuePolicyID LIKE '%" + addValuePolicyID.Replace("'", "''") + "%'");
            if (!string.IsNullOrEmpty(remark))
                sb.AppendLine(" AND A.Remark LIKE '%" + remark.Replace("'", "''") + "%'");
            if (!string.IsNullOrEmpty(payment))
                sb.AppendLine(" AND A.Payment LIKE '%" + payment.Replace("'", "''") + "%'");
            // Any posted value other than 0 or 1 adds nothing. A null Posted counts as 0.
            if (posted == 0)
                sb.AppendLine(" AND ISNULL(A.Posted,0) = 0");
            if (posted == 1)
                sb.AppendLine(" AND ISNULL(A.Posted,0) = 1");
            // Dates keep only the day, in yyyy-MM-dd form, so both bounds compare against midnight
            // of that day.
            if (beginBillDate != DateTime.MinValue && beginBillDate != DateTime.MaxValue)
                sb.AppendLine(" AND A.VipAddValue_Date >= '" + beginBillDate.ToString("yyyy-MM-dd") + "'");
            if (endBillDate != DateTime.MinValue && endBillDate != DateTime.MaxValue)
                sb.AppendLine(" AND A.VipAddValue_Date <= '" + endBillDate.ToString("yyyy-MM-dd") + "'");
            if (beginPostedDate != DateTime.MinValue && beginPostedDate != DateTime.MaxValue)
                sb.AppendLine(" AND A.PostedDate >= '" + beginPostedDate.ToString("yyyy-MM-dd") + "'");
            if (endPostedDate != DateTime.MinValue && endPostedDate != DateTime.MaxValue)
                sb.AppendLine(" AND A.PostedDate <= '" + endPostedDate.ToString("yyyy-MM-dd") + "'");
            return sb.ToString();
        }
        #endregion
    }
}
