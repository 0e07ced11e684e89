/*
 * Reports RechargeTurnCard bills, joined to the outgoing and incoming cards' CustomerVIP rows and
 * to the operator's [Right] row. Calculate first calls InitData. InitData opens a manually managed
 * connection, gets a customer filter table for _UserNo from Generic.GetCustomerFilterByRight,
 * reads the bill number, card number, date ranges and posted status from OtherFilter, and loads
 * the column and grouping text from OutItem. Calculate then runs a SELECT INTO a temporary table,
 * using the OutItem column list, the conditions from GetWhereString and the group clause. It hands
 * that table to Generic.BuildPageDataTable and closes the connection in finally. GetWhereString
 * reads the fields that InitData sets, so it only reflects the conditions once InitData has run.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptRechargeTurnCard
    {
        private OutItemHelper outItemHelper = null;
        private DataAccess da;

        //私有值存储
        private string customerTable;                                       //  经过权限过滤后客户数据表名称
        private string rechargeTurnCardID;                                  //  单据号
        private string manual_id;                                           //  卡号
        private DateTime beginBillDate;                                     //   单据日期 开始
        private DateTime endBillDate;                                       //   单据日期 结束
        private DateTime beginPostedDate;                                   //   处理日期 开始
        private DateTime endPostedDate;                                     //   处理日期 结束
        private int posted;                                                 //   -1全部 0未处理 1已处理

        private DataSet _DsCondition;

        private string _UserNo;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// With ManualConnection set, the filter-table call, the SELECT INTO and the paging call
        /// all run on this one open connection until Calculate's finally closes it.
        /// </summary>
        private void InitAccess()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();

            if (da.Connection.State == ConnectionState.Closed) da.Open();
        }

        //解析条件包
        private void InitData()
        {
            InitAccess();

            //------- 权限相关的初始化  -------
            customerTable = string.Empty;
            // When no CustomerFilter table is sent, null is passed, but GetCustomerFilterByRight
            // is still called for _UserNo. The name it returns is what GetWhereString uses in its
            // EXISTS clause.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                customerTable = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                customerTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            //--------货品、客户相关条件处理

            //  单据
            rechargeTurnCardID = string.Empty;
            //  卡号
            manual_id = string.Empty;
            //  单据日期
            beginBillDate = new DateTime(1900, 1, 1);
            // The bill-date defaults are 1900-01-01 and 2900-01-01, not MinValue or MaxValue.
            // GetWhereString therefore always adds both bill-date conditions, even when
            // OtherFilter gives none. The posted dates default to the sentinels and are left out.
            endBillDate = new DateTime(2900, 1, 1);
            //  处理日期
            beginPostedDate = DateTime.MinValue;
            endPostedDate = DateTime.MaxValue;
            //  状态
            posted = -1;

            // o is reused for every lookup. A key that is found but holds null leaves the default
            // in place. Convert.ToDateTime and Convert.ToInt32 throw on values they cannot
            // convert.
            object o = null;
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable tbOtherFilter = _DsCondition.Tables["OtherFilter"];
                if (Generic.GetDataTableValue(tbOtherFilter, "RechargeTurnCardID", out o)) if (o != null) rechargeTurnCardID = o.ToString().Trim();
                if (Generic.GetDataTableValue(tbOtherFilter, "Manual_ID", out o)) if (o != null) manual_id = o.ToString().Trim();
                if (Generic.GetDataTableValue(tbOtherFilter, "BillDateBegin", out o)) if (o != null) beginBillDate = Convert.ToDateTime(o);
                if (Generic.GetDataTableValue(tbOtherFilter, "BillDateEnd", out o)) if (o != null) endBillDate = Convert.ToDateTime(o);
                if (Generic.GetDataTableValue(tbOtherFilter, "PostedDateBegin", out o)) if (o != null) beginPostedDate = Convert.ToDateTime(o);
                if (Generic.GetDataTableValue(tbOtherFilter, "PostedDateEnd", out o)) if (o != null) endPostedDate = Convert.ToDateTime(o);
                // Only 0 and 1 add a posted condition in GetWhereString, so -1, or any other
                // number, means all bills.
                if (Generic.GetDataTableValue(tbOtherFilter, "Posted", out o)) if (o != null) posted = Convert.ToInt32(o);
            }

            // Supplies the SELECT column list and the grouping clause, which Calculate inserts
            // as-is.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        //获得整完的统计表
        public DataSet Calculate()
        {
            // The finally block closes da even when InitData or a query throws. The null check
            // covers an exception raised before InitAccess assigns da.
            try
            {
            InitData();

            DataSet myDs = null;
            StringBuilder sb = new StringBuilder();

            //------ 用于处理查询的OutItem -------
            string strOutItem = outItemHelper.OutItem.Trim();
            string strGroupItem = outItemHelper.GroupItem.Trim();

            string tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            // strOutItem forms the whole column list of the SELECT INTO. strGroupItem is appended
            // after the conditions and may be empty.
            sb.AppendLine(" SELECT " +strOutItem);
            sb.AppendLine(" INTO " + tbResult);
            sb.AppendLine(" FROM RechargeTurnCard A                                    ");
            //--connect with vip
            sb.AppendLine(" LEFT JOIN CustomerVIP Vo ON Vo.VIP = A.TurnOutCard ");
            // Left joins keep bills whose outgoing or incoming card has no CustomerVIP row; for
            // such bills the Vo or Vi columns are null.
            sb.AppendLine(" LEFT JOIN CustomerVIP Vi ON Vi.VIP = A.TurnInCard  ");
            //--connect with Operater
            sb.AppendLine(" LEFT JOIN [Right] Ri ON Ri.UserNo = A.Operator             ");
            // WHERE 1 = 1 lets each fragment from GetWhereString start with AND.
            sb.AppendLine(" WHERE 1 = 1 ");

            //增加查询条件
            sb.AppendLine(this.GetWhereString());

            sb.AppendLine(strGroupItem);

            // The SELECT INTO creates tbResult, and BuildPageDataTable then reads it on the same
            // open connection.
            da.ExecuteNonQuery(sb.ToString());
            myDs = Generic.BuildPageDataTable(da, tbResult);            
            return myDs;
            }
            finally
            {
                if (da != null) da.Close();
            }
        }

        /// <summary>
        /// Before InitData runs, posted is 0 and the dates are DateTime.MinValue. In that state
        /// this method adds only the unposted condition, plus the customer condition if
        /// customerTable is set.
        /// </summary>
        public string GetWhereString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            // A bill is kept when either card's OriginalCustomer appears in the filter table.
            if (!string.IsNullOrEmpty(customerTable)) sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + customerTable + "] WHERE Vo.OriginalCustomer = ID OR Vi.OriginalCustomer = ID)");
            if (!string.IsNullOrEmpty(rechargeTurnCardID)) sb.AppendLine(" AND A.rechargeTurnCardID LIKE '%" + rechargeTurnCardID.Replace("'", "''") + "%'");

            if (!string.IsNullOrEmpty(manual_id)) sb.AppendLine(" AND A.Manual_ID LIKE '%" + manual_id.Replace("'", "''") + "%'");

            // ISNULL counts a null Posted as 0, which means unprocessed.
            if (posted == 0) sb.AppendLine(" AND ISNULL(A.Posted,0) = 0");
            if (posted == 1) sb.AppendLine(" AND ISNULL(A.Posted,0) = 1");

            // Dates are written as yyyy-MM-dd, which is midnight of that day. The bill-date upper
            // bound uses <= against that midnight.
            if (beginBillDate != DateTime.MinValue && beginBillDate != DateTime.MaxValue)
                sb.AppendLine(" AND A.RechargeTurnCard_Date >= '" + beginBillDate.ToString("yyyy-MM-dd") + "'");

            if (endBillDate != DateTime.MinValue && endBillDate != DateTime.MaxValue)
                sb.AppendLine(" AND A.RechargeTurnCard_Date <= '" + endBillDate.ToString("yyyy-MM-dd") + "'");

            if (beginPostedDate != DateTime.MinValue && beginPostedDate != DateTime.MaxValue)
                sb.AppendLine(" AND A.PostedDate >= '" + beginPostedDate.ToString("yyyy-MM-dd") + "'");
            
            // The posted-date upper bound adds one day and uses <, so the whole end day is
            // included. For an end day D, the condition becomes PostedDate < D+1.
            if (endPostedDate != DateTime.MinValue && endPostedDate != DateTime.MaxValue)
                sb.AppendLine(" AND A.PostedDate < '" + endPostedDate.AddDays(1).ToString("yyyy-MM-dd") + "'");
                



            return sb.ToString();
        }
    }
}
