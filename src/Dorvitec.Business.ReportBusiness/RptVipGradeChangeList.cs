/*
 * Lists the VIP grade downgrade log entries for cards the operator may see. Calculate calls
 * InitData, which opens a connection through InitAccess, builds and indexes the VIP filter table,
 * reads an optional date range from OtherFilter and reads the output settings. GetResult then
 * writes a grouped query into a new temp table and hands it to Generic.BuildPageDataTable for the
 * result. A finally block closes and clears the connection even when a step throws.
 */
using System;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 会员降级日志
    /// </summary>
    public class RptVipGradeChangeList
    {
        /// <summary>
        /// GetResult resets this builder to Length 0 before building its query.
        /// </summary>
        private System.Text.StringBuilder SB = new System.Text.StringBuilder();
        #region 创建本报表的“唯一”下级临时表格。（此变量将会后续传送给 Generic.BuildPageDataTable(...)调用）
        /// <summary>
        /// 一次产生的唯一下级表格。用来暂时存储所有需要显示的数据。
        /// </summary>
        string ss = Generic.GetTmpTableName();
        #endregion
        #region 其他变量


        #region _DsCondition 和 _UserNo
        private DataSet _DsCondition;
        /// <summary>
        /// This is write-only. InitData reads the optional "CustomerVIPFilter" and "OtherFilter"
        /// tables and the "OutItem" table from it.
        /// </summary>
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

        private string tbCustomerVIPFilter;//符合权限条件的会员列表。
        /// <summary>
        /// DateTime.MinValue here means there is no lower bound.
        /// </summary>
        private DateTime BeginDate;//业绩期间开始
        private DateTime EndDate;//业绩期间结束
        private OutItemHelper outItemHelper;
        #endregion

        #region 访问
        /// <summary>
        /// This stays null until InitAccess runs. Calculate sets it back to null after closing, so
        /// a second Calculate opens a fresh connection.
        /// </summary>
        Dorvitec.DB.DataAccess da;
        private void InitAccess()
        {
            if (da == null)
            {
                da = new Dorvitec.DB.DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
        }
        #endregion

        #region 数据計算
        private void InitData()
        {
            InitAccess();
    
            //根据阀值设置生成 CustomerVIPFilter
            if (_DsCondition.Tables.Contains("CustomerVIPFilter"))
            {
                tbCustomerVIPFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVIPFilter"], _UserNo);
            }
            else
            {
                tbCustomerVIPFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }
            // The index on ID serves the EXISTS lookup against each VIP in GetResult.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerVIPFilter));

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
                // These are reset to MinValue on each call, so a missing or blank row leaves that
                // bound off.
                BeginDate = DateTime.MinValue;
                // Only the first matching row is used.
                DataRow[] drs = dtOtherFilter.Select("ID = 'dateBegin'");
                if (drs.Length > 0)
                {
                    // Blank or whitespace-only Data keeps MinValue instead of failing in
                    // Convert.ToDateTime.
                    if (drs[0]["Data"].ToString().Trim().Length > 0)
                        BeginDate = Convert.ToDateTime(drs[0]["Data"]);
                }
                EndDate = DateTime.MinValue;
                drs = dtOtherFilter.Select("ID = 'dateEnd'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString().Trim().Length > 0)
                        EndDate = Convert.ToDateTime(drs[0]["Data"]);
                }
            }
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 获取报表应有的结果数据。本方法意在完成主控。
        /// </summary>
        /// <returns>符合报表最终需求的结果集</returns>
        public DataSet Calculate()
        {
            // This stays null if InitData or GetResult throws, but the exception still reaches the
            // caller after the finally block.
            DataSet dsReturn = null;
            try
            {
                InitData();
                dsReturn = GetResult();
            }
            finally
            {
                if (da != null)
                {
                    da.Close();
                    da = null;
                }
            }
            return dsReturn;
        }

        /// <summary>
        /// 获取报表应有的结果数据。
        /// </summary>
        /// <returns>符合报表最终需求的结果集</returns>
        private DataSet GetResult()
        {
            // Each call gets a new temp table name for its SELECT INTO.
            string tableName = Generic.GetTmpTableName();
            string groupStr = "";

            SB.Length = 0;
            // The VIP card and the change date are always the first two columns, whatever the
            // OutItem setting.
            SB.AppendLine(" SELECT A.VIP AS VIP卡号 ,A.ChangeDate AS 降级日期 ");
            // With an empty OutItem, only those two fixed columns are selected.
            if (outItemHelper.OutItem.Length > 0)
            {
                SB.AppendLine(" ," + outItemHelper.OutItem);
                groupStr = outItemHelper.GroupItem;
            }
            
            SB.AppendLine(" INTO " + tableName);
            SB.AppendLine(" FROM VipGradeChangeList A ");
            SB.AppendLine(" INNER JOIN CustomerVIP V ON A.VIP = V.VIP ");
            // The EXISTS in the join condition keeps only cards listed in the VIP filter table.
            SB.AppendLine("   AND EXISTS( SELECT 1 FROM [" + tbCustomerVIPFilter + "] WHERE A.VIP = ID )");
            // CT is the card's current customer and CT2 its original customer, and both are
            // available to the OutItem columns.
            SB.AppendLine("      LEFT  JOIN Customer CT ON V.Customer_ID = CT.Customer_ID");
            SB.AppendLine(" LEFT JOIN Customer CT2 ON V.OriginalCustomer=CT2.Customer_ID");
            SB.AppendLine(" Where a.Remark='降级'");

            if (BeginDate != DateTime.MinValue)
                SB.AppendFormat("  AND A.ChangeDate >= '{0}'", BeginDate);
            if (EndDate != DateTime.MinValue)
                SB.AppendFormat("  AND A.ChangeDate <= '{0} 23:59:59'", EndDate.ToShortDateString());

            if (outItemHelper.GroupItem.Length > 0)
            {
                // VIP and ChangeDate are added to the configured GROUP BY because they are
                // selected without an aggregate.
                SB.AppendLine(outItemHelper.GroupItem + " ,A.VIP ,A.ChangeDate");
            }
            else
            {
                // With no configured grouping, rows with the same card and the same change time
                // collapse into one.
                SB.AppendLine(" Group BY  A.VIP ,A.ChangeDate");
            }
            SB.AppendLine(" Order BY  A.VIP ,A.ChangeDate");
            da.ExecuteNonQuery(SB.ToString());

            // The finished temp table becomes the returned DataSet through
            // Generic.BuildPageDataTable.
            DataSet dsReturn = Generic.BuildPageDataTable(da, tableName);

            return dsReturn;
        }
        #endregion
    }
}
