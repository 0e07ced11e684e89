/*
 * Builds the discount-ticket tracking report in two SQL passes over one connection whose opening
 * and closing the code handles itself. Calculate must run InitData first. InitData opens the
 * connection, turns the customer and sending-unit conditions into filter tables, and reads the
 * date bounds and output items. GetBillData then copies matching DiscountTicket rows, joined to
 * their customer, add-on, goods and check records, into the temp table named by tbTmpBillData.
 * GetResult groups that table by the output items into a second temp table, which is loaded into
 * the returned DataSet.
 */
using Dorvitec.DB;
using System;
using System.Data;
using System.Data.OleDb;
using System.Text;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 专柜买券跟踪
    /// </summary>
    internal class RptDiscountTicketTrack
    {
        private DataSet _DsCondition;
        /// <summary>
        /// 条件
        /// </summary>
        public DataSet DsCondition { set { _DsCondition = value; } }

        private string _UserNo;
        /// <summary>
        /// 操作人
        /// </summary>
        public string UserNo { set { _UserNo = value; } }

        /// <summary>
        /// Shared by GetBillData and GetResult. Each sets Length to 0 before building its own
        /// statement, so the text of one never carries into the other.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        // 出品项目信息
        private OutItemHelper outItemHelper = new OutItemHelper();

        // 当前查询所用的临时表名称
        private string tbTmpBillData = Generic.GetTmpTableName();

        //vip表过滤
        private string tbCustomerFilter;
        //发放单位过滤
        private string tbSendCustomerFilter;
        //客户表是否为空
        private bool ExistCustomerTable = false;

        /// <summary>
        /// Created in InitData with ManualConnection set, so one open connection serves every
        /// statement of a run.
        /// </summary>
        private DataAccess da;

        //开始日期
        private DateTime startDate;

        //结束日期
        private DateTime endDate;

        /// <summary>
        /// 初始化基础数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();

            // Opened only when NewConnection hands back a connection that is still closed.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // 客户查询条件
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // ExistCustomerTable becomes true only when the caller sent at least one customer
                // row. With an empty table the filter table is still built, but GetBillData then
                // adds no customer condition.
                if (_DsCondition.Tables["CustomerFilter"].Rows.Count >= 1)
                {
                    ExistCustomerTable = true;
                }
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                // With no CustomerFilter table, null is passed in place of the condition table.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }

            // 发放单位查询条件
            if (_DsCondition.Tables.Contains("SendCustomerFilter"))
            {
                tbSendCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["SendCustomerFilter"], _UserNo);
            }
            else
            {
                tbSendCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }

            // 日期查询条件
            if (_DsCondition.Tables["OtherFilter"] != null)
            {
                // Only the first row with each ID is read. A missing row leaves the date at
                // DateTime.MinValue, which GetBillData treats as no bound.
                DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'start_date'");
                if (rows.Length != 0)
                {
                    startDate = Convert.ToDateTime(rows[0]["Data"]);
                }

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'end_date'");
                if (rows.Length != 0)
                {
                    endDate = Convert.ToDateTime(rows[0]["Data"]);
                } 

            }
            // 出品项目
            outItemHelper  = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 查询报表的数据
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // InitData must run before the query, because it opens the connection and fills the
            // filter and date fields that GetBillData reads.
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 查询报表的数据
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {

            DataSet ds = GetResult();
            // Marks every loaded row as unchanged, so the caller receives the data with no pending
            // edits.
            ds.AcceptChanges();

            return ds;
        }

        /// <summary>
        /// 获取报表的主体数据
        /// </summary>
        /// <returns></returns>
        private DataSet GetResult()
        {
            // 将报表的基础数据建立临时表
            GetBillData();

            string tmpSellBill = Generic.GetTmpTableName();

            // 按照项目生成报表数据
            sb.Length = 0;
            // The select list, GROUP BY and ORDER BY text come from outItemHelper. That text may
            // refer to the aliases a, v, g, ro and rp set up by the joins below.
            sb.AppendLine(" SELECT " + outItemHelper.OutItem + " ");
            sb.AppendLine(" INTO " + tmpSellBill);
            sb.AppendLine(" FROM " + tbTmpBillData + " a");
            sb.AppendLine(" LEFT JOIN CustomerVIP v");
            sb.AppendLine(" ON a.VIP_Card=v.VIP");
            sb.AppendLine(" LEFT JOIN Goods g");
            sb.AppendLine(" ON a.Goods_No=g.Goods_No");
            sb.AppendLine(" LEFT JOIN [Right] ro ON ro.UserNo = a.Operator");
            sb.AppendLine(" LEFT JOIN [Right] rp ON rp.UserNo = a.PostUser");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);

            da.ExecuteNonQuery(sb.ToString());

            return Generic.BuildPageDataTable(da, tmpSellBill);

        }

        /// <summary>
        /// 取得专柜买券跟踪的基础数据
        /// </summary>
        /// <returns>无</returns>
        private void GetBillData()
        {
            sb.Length = 0;
            // Consumed is 1 when the ticket has a non-empty CheckID and 0 when CheckID is NULL or
            // empty. For example, CheckID 'C01' gives LEN 3 and so 1, while '' gives LEN 0 and so
            // 0.
            sb.AppendLine("SELECT CAST(case when LEN(ISNULL(dt.CheckID,''))<=0 then 0 ELSE 1 end AS BIT) AS Consumed,");
            sb.AppendLine("      dt.DiscountTicketID,dt.Manual_ID,dt.TakeEffectDt,dt.LapseDate,dt.SendCustomer_ID, dtc.Customer_ID, ");
            // PriceType 0 and 1 are turned into labelled text, and any other value becomes an
            // empty string.
            sb.AppendLine("      CASE WHEN dt.PriceType = 0 THEN '0-折让价' WHEN dt.PriceType = 1 THEN '1-吊牌价' ELSE '' END AS PriceType,");
            sb.AppendLine("      dt.Discount As BillDiscount,dta.DiscountUpLimit,dta.DiscountDownLimit,dta.Discount,");
            sb.AppendLine("      dt.CheckID,dt.Remarks,dt.Posted,dt.Depose,dtg.Goods_No,vnc.VIP_Card ,");
            sb.AppendLine("dt.Operator,dt.PostUser,dt.UpperLimit,dt.Lowerlimit,dt.Input_Date,dt.PostedDate");
            sb.AppendLine("INTO " + tbTmpBillData + " ");
            sb.AppendLine("FROM DiscountTicket dt");
            sb.AppendLine(" LEFT JOIN DiscountTicketCust dtc ON dt.DiscountTicketID=dtc.DiscountTicketID");
            sb.AppendLine(" LEFT JOIN DiscountTicketAdd dta ON dt.DiscountTicketID=dta.DiscountTicketID");
            sb.AppendLine(" LEFT JOIN DiscountTicketGoods dtg On dt.DiscountTicketID=dtg.DiscountTicketID");
            sb.AppendLine(" LEFT JOIN vn_Check vnc");
            sb.AppendLine(" ON dt.CheckID=vnc.CheckID");
            // The sending-unit filter is always applied, unlike the customer filter below, which
            // depends on ExistCustomerTable.
            sb.AppendLine(" WHERE Exists(select 1 from " + tbSendCustomerFilter + " where ID=dt.SendCustomer_ID or isnull(SendCustomer_ID,'') = '' ) ");
            if (ExistCustomerTable)//查询会员是否为null
            {
                sb.AppendLine(" AND Exists(select 1 from " + tbCustomerFilter + " where ID=dtc.Customer_ID) ");
            }
            //开始日期
            if (startDate != DateTime.MinValue)
            {
                // Both bounds are inlined as text from DateTime.ToString(), so the literal follows
                // the current culture's format. The start bound tests TakeEffectDt, while the end
                // bound tests LapseDate.
                sb.AppendLine(" AND dt.TakeEffectDt >= '" + startDate.ToString() + "' ");
            }
           //结束日期
            if (endDate != DateTime.MinValue)
            {
                sb.AppendLine(" AND dt.LapseDate <= '" + endDate.ToString() + "' ");
            }

            da.ExecuteNonQuery(sb.ToString());
        }
    }
}
