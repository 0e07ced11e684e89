/*
 * Builds a monthly purchase table for permitted members, with quantity, amount and points for each
 * calendar month and in total, from posted checks, plus the current points balance. Calculate runs
 * InitData, which opens a connection that stays open, resolves the permitted-member table and
 * reads the group-customer options. It then calls pssOpenData, which calls GetResult and
 * afterwards closes the connection. GetResult creates a wide work table and inserts one row per
 * member for each month that has sales. It then sums those rows into a result table that shows
 * only months with data, applies the group-customer filter, and fills in current points through
 * p_VipGetIntegral. The shared StringBuilder field sb is cleared and reused for each statement in
 * turn.
 */
using System;
using Dorvitec.DB;
using System.Data;

using System.Collections.Generic;
using Torvoza.Core;
using System.Text;


namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 会员月消费统计
    /// </summary>
    public class RptVipMonthConsume
    {
        /// <summary>
        /// Read for its CustomerVipFilter, OtherFilter and OutItem tables; OtherFilter rows are
        /// matched by their ID column and carry their value in Data.
        /// </summary>
        System.Data.DataSet _DsCondition;
        string _UserNo;
        /// <summary>
        /// 输出项
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// 会员权限过滤临时表
        /// </summary>
        string tbCustomerVipFilter;

        public System.Data.DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }


        /// <summary>
        /// Opened in InitData and kept open with ManualConnection until pssOpenData closes it, so
        /// the tables built by each step can be read by the next.
        /// </summary>
        DataAccess da;

        /// <summary>
        /// Shared by InitData's callers in GetResult, and each statement resets its Length to 0
        /// before appending; GetOtherFilterString uses its own local builder instead.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        /// <summary>
        /// 会员组
        /// </summary>
        string strGroupCustomer_ID;


        /// <summary>
        /// Chooses how the group-customer filter matches members in GetResult: "0", "2" or anything
        /// else.
        /// </summary>
        string PosReportVipFilterRule = string.Empty;

        #region 初始化数据
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            //初始化访问数据库
            da = new DataAccess();
            //初始化手动连接数据库
            da.ManualConnection = true;
            // ManualConnection is set first so that the connection assigned and opened here is
            // held for every later statement.
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();

            //会员权限
            if (_DsCondition.Tables.Contains("CustomerVipFilter"))
            {
                // The returned table is joined later by its ID column against a.Vip_Card.
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVipFilter"],_UserNo);
            }
            else
            {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, null,_UserNo);
            }


            //其他过滤条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
                // Only the first row with a matching ID is used.
                DataRow[] drs = dtOtherFilter.Select("ID = 'GroupCustomer_ID'");
                if (drs.Length != 0)
                    strGroupCustomer_ID = Torvoza.Core.ConvertService.ConvertToString(drs[0]["Data"]);

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PosReportVipFilterRule'");
                if (drs.Length != 0)
                    this.PosReportVipFilterRule = drs[0]["Data"].ToString();
            }

            // Read without checking that an OutItem table exists.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        #endregion

        /// <summary>
        /// 计算
        /// </summary>
        /// <returns>统计结果集</returns>
        public DataSet Calculate()
        {
            InitData();
            // InitData must run first, since GetResult uses the connection, the filter table and
            // the options that it sets.
            return pssOpenData();
        }

        /// <summary>
        /// 解决分页问题，转换为简单的数据表供报表使用
        /// </summary>
        /// <returns>结果集</returns>
        private DataSet pssOpenData()
        {
            DataSet ds = GetResult();
            // Runs after GetResult has finished its last query, and clears ManualConnection so
            // that da no longer holds the connection open.
            da.Close();
            da.ManualConnection = false;
            // Marks every row of the returned tables as unchanged.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 返回结果集表
        /// </summary>
        /// <returns></returns>
        private DataSet GetResult()
        {
            string strData = Generic.GetTmpTableName();
            string strResultData = Generic.GetTmpTableName();

            #region 初始化临时表插入会员

            sb.Length = 0;
            // TOP 0 with INTO creates an empty table that has Vip's type plus a total triple
            // (合计$消费数, 合计$消费额, 合计$积分) and 当前积分.
            sb.AppendLine("SELECT TOP 0 Vip,CAST(0 AS INT) [合计$消费数],CAST(0 AS DECIMAL(18,2)) [合计$消费额],CAST(0 AS DECIMAL(18,2)) [合计$积分],CAST(0 AS DECIMAL(18,2)) 当前积分");
            for (int i = 1; i <= 12; i++)
            {
                // The loop adds one triple per month, named like [3月$消费数], giving 36 month
                // columns.
                sb.AppendFormat(",CAST(0 AS INT) [{0}月$消费数],CAST(0 AS DECIMAL(18,2)) [{0}月$消费额],CAST(0 AS DECIMAL(18,2)) [{0}月$积分] \n", i);
            }
            sb.AppendFormat("INTO [{0}] FROM CustomerVip", strData);
            da.ExecuteNonQuery(sb.ToString());
            // Records which months had at least one inserted row, so that the final query can
            // leave out empty months.
            Dictionary<int, bool> dicMonth = new Dictionary<int, bool>();
            for (int i = 1; i <= 12; i++)
            {
                dicMonth[i] = false;
            }
            #endregion

            #region 查询某月的数据，分月插入
            for (int i = 1; i <= 12; i++)
            {
                List<System.Data.IDataParameter> lstPs = new List<IDataParameter>();
                // Rebuilt for each month with a fresh list, so each command carries its own
                // parameter objects.
                string strOtherFilter = GetOtherFilterString(ref lstPs);

                sb.Length = 0;
                // Each insert writes the month's figures into both that month's columns and the
                // total columns. For example, a member with 2 items in month 1 and 3 in month 3
                // gets two rows, and the final SUM gives 合计$消费数 = 5.
                sb.AppendFormat("INSERT INTO [{0}] (Vip,[{1}月$消费数],[{1}月$消费额],[{1}月$积分],[合计$消费数],[合计$消费额],[合计$积分]) \n", strData,i);
                sb.AppendLine("SELECT a.Vip_Card,SUM(b.Quantity),SUM(b.Quantity*b.DiscountPrice),SUM(b.Integral),SUM(b.Quantity),SUM(b.Quantity*b.DiscountPrice),SUM(b.Integral)");
                sb.AppendLine("     FROM vn_check a INNER JOIN vn_checkgoods b ON a.CheckID=b.CheckID");
                sb.AppendFormat("   INNER JOIN [{0}] vvv ON a.Vip_Card=vvv.id \n", tbCustomerVipFilter);
                // Only posted checks count, and DATEPART(MONTH) alone matches that month in every
                // year unless a year filter is added.
                sb.AppendFormat("     WHERE a.Posted=1 AND DATEPART(MONTH,a.CheckDate)={0} \n", i);
                sb.AppendLine(strOtherFilter);   //其他过滤条件
                sb.AppendLine("GROUP BY a.Vip_Card");

                Dorvitec.DB.DataAccess.CommandStruct cs = new Dorvitec.DB.DataAccess.CommandStruct();
                cs.CommandText = sb.ToString();
                cs.Parameters = lstPs.ToArray();
                cs.CommandType = CommandType.Text;
                // A month is marked as having data when the insert reports one or more affected
                // rows.
                int iRows = da.ExecuteNonQuery(cs);
                if (iRows >= 1)
                    dicMonth[i] = true;
            }
            #endregion


            //输出项
            string strOutItem = this.outItemHelper.OutItem;
            // A leading comma is added only when there are output items, so that the list can
            // follow a.Vip directly.
            strOutItem = string.IsNullOrEmpty(strOutItem) ? "" : "," + strOutItem;

            sb.Length = 0;
            sb.AppendLine("SELECT a.Vip" + strOutItem);
            for (int i = 1; i <= 12; i++)
            {
                if (dicMonth[i])
                {
                    // Only months marked in dicMonth get output columns, so the result's column
                    // set depends on the data.
                    sb.AppendFormat(",SUM([{0}月$消费数]) [{0}月$消费数],SUM([{0}月$消费额]) [{0}月$消费额],SUM([{0}月$积分]) [{0}月$积分]", i);
                }
            }
            sb.AppendLine(",SUM([合计$消费数]) [合计$消费数],SUM([合计$消费额]) [合计$消费额],SUM([合计$积分]) [合计$积分]");
            // 当前积分 is 0 in every work row at this point and is filled by the UPDATE after the
            // stored procedure runs.
            sb.AppendLine(",MIN(当前积分) 当前积分");
            sb.AppendFormat("   INTO [{0}] FROM [{1}] a \n", strResultData, strData);
            sb.AppendLine("     INNER JOIN CustomerVip VIP ON a.Vip=VIP.Vip");
            //因为有可能某月没有任何数据，所以临时表里面没有对应的列
            sb.AppendLine(" LEFT JOIN Customer C1 on C1.Customer_ID=VIP.Customer_ID");
            sb.AppendLine(" LEFT JOIN Customer C2 on C2.Customer_ID=VIP.OriginalCustomer");
            sb.AppendLine(" WHERE 1 = 1");

            if (!string.IsNullOrEmpty(strGroupCustomer_ID))
            {
                // Looks up the group customer's VipUseGroup, which is used only by rule "0"; both
                // values have single quotes doubled before being embedded.
                string strVipUseGroup = ConvertService.ConvertToString(Generic.GetScaleData(da, "Customer", "Customer_ID", strGroupCustomer_ID, "VipUseGroup"));
                string strGroupCustomerSql = strGroupCustomer_ID.Replace("'", "''");
                string strVipUseGroupSql = (strVipUseGroup ?? string.Empty).Replace("'", "''");
                
                // Rule "0" keeps members whose Customer_ID is the group customer or any customer
                // with the same VipUseGroup, rule "2" matches on OriginalCustomer, and every other
                // value matches Customer_ID alone.
                if (PosReportVipFilterRule == "0")
                {
                    sb.AppendLine(" AND ( VIP.Customer_ID = '" + strGroupCustomerSql + "' ");
                    sb.AppendLine("    OR EXISTS( SELECT 1 FROM Customer ");
                    sb.AppendLine("               WHERE VIP.Customer_ID = Customer_ID AND VipUseGroup = '" + strVipUseGroupSql + "'))");
                }
                else if (PosReportVipFilterRule == "2")
                {
                    sb.AppendLine(" AND ( VIP.OriginalCustomer = '" + strGroupCustomerSql + "' )");
                }
                else
                {
                    sb.AppendLine(" AND ( VIP.Customer_ID = '" + strGroupCustomerSql + "' )");
                }
            }


            if (string.IsNullOrEmpty(outItemHelper.GroupItem))
            {
                sb.AppendLine("GROUP BY a.Vip ");
            }
            else
            {
                // No GROUP BY keyword is added here, so GroupItem must carry it itself, with a.Vip
                // appended after it.
                sb.AppendFormat("{0},a.Vip ", outItemHelper.GroupItem);
            }

            if (string.IsNullOrEmpty(outItemHelper.OrderItem))
            {
                sb.AppendLine(" ORDER BY a.Vip");
            }
            else
            {
                // Substring(9) drops the first nine characters, which is the length of "ORDER BY
                // ", so that a.Vip can be placed first; an OrderItem shorter than nine characters
                // throws.
                sb.AppendFormat(" ORDER BY a.Vip,{0}", outItemHelper.OrderItem.Substring(9));
            }

            da.ExecuteNonQuery(sb.ToString());

            //获取积分
            string tbData = Generic.GetTmpTableName();
            Dorvitec.DB.DataAccess.CommandStruct cs2 = new Dorvitec.DB.DataAccess.CommandStruct();
            // The stored procedure receives the result table as @VipTable and the name of a new
            // table as @DataTable, into which it writes Vip and IntegralAmount.
            cs2.CommandText = "p_VipGetIntegral";
            cs2.Parameters = new IDataParameter[2];
            cs2.Parameters[0] = da.AddParameter("@VipTable", Dorvitec.DB.DataAccess.DataType.VarChar);
            cs2.Parameters[0].Value = strResultData;
            cs2.Parameters[1] = da.AddParameter("@DataTable", Dorvitec.DB.DataAccess.DataType.VarChar);
            cs2.Parameters[1].Value = tbData;
            cs2.CommandType = CommandType.StoredProcedure;
            da.ExecuteNonQuery(cs2);

            sb.Length = 0;
            // Members missing from the procedure's output keep 当前积分 = 0.
            sb.AppendLine("UPDATE A SET A.当前积分=B.IntegralAmount");
            sb.AppendFormat("   FROM [{0}] A INNER JOIN [{1}] B ON A.Vip=B.Vip",strResultData,tbData);
            da.ExecuteNonQuery(sb.ToString());


            // The result table's name is passed to Generic.BuildPageDataTable, and its DataSet is
            // returned to pssOpenData.
            DataSet ds = Generic.BuildPageDataTable(da, strResultData);
            return ds;          
        }

        /// <summary>
        /// 拼接其他过滤条件
        /// </summary>
        /// <param name="lstPs"></param>
        /// <returns></returns>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // With no OtherFilter table, no condition or parameter is added.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
                return "";
            
            StringBuilder sb = new StringBuilder();
            DataTable dtFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dtFilter.Rows)
            {
                string str = dr["Data"].ToString();
                // IDs are compared case-insensitively, and only "year" adds a condition; other IDs
                // such as GroupCustomer_ID are handled in InitData instead.
                switch (dr["ID"].ToString().ToLower())
                {
                    case "year":
                        sb.AppendLine("     AND DATEPART(YEAR,a.CheckDate)=@Year");
                        IDataParameter p = da.AddParameter("@Year", Dorvitec.DB.DataAccess.DataType.Int);
                        // int.Parse throws if the year's Data is not an integer.
                        p.Value = int.Parse(str);
                        lstPs.Add(p);
                        break;
                }
            }

            return sb.ToString();
        }

        
    }
}
