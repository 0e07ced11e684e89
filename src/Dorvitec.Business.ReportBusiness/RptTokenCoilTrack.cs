/*
 * Builds the token and electronic discount-ticket tracking report. Calculate first runs InitData,
 * which opens a connection, turns the condition DataSet into filter temp tables and filter fields,
 * and prepares the status condition. GetResult then runs three steps in order. GetBillData fills a
 * bill temp table with token rows, discount-ticket rows, or both. GetPriceAmount totals each
 * posted check that those rows reference. A final query joins both tables with lookup tables into
 * the output temp table that becomes the returned DataSet. One StringBuilder and one DataAccess
 * are shared by every step, so each statement is built and run before the next one is started.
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
    /// 代用券/折扣券追踪表
    /// </summary>
    public class RptTokenCoilTrack
    {
        /// <summary>
        /// Shared buffer for every SQL statement. Each builder resets Length to 0 first, and
        /// AppendTokenCoilIDFilter and ExecuteWithParameters act on whatever statement it currently
        /// holds.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        //横向数据源
        private DataSet _DsCondition;
        //用户编号
        private string _UserNo;

        /// <summary>
        /// Replaced in InitData by the helper built from the OutItem table. Its OutItem text is the
        /// select list of the final query, and its GroupItem text ends that query.
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// 临时表-客户过滤器
        /// </summary>
        string tbCustomerFilter;
        string tbSendCustomerFilter;
        string tbVipFilter;
        /// <summary>
        /// 临时表-单据数据
        /// </summary>
        string tbTmpBillData = Generic.GetTmpTableName();
        /// <summary>
        /// 临时表-单据金额
        /// </summary>
        string tbTmpTable = Generic.GetTmpTableName();
        /// <summary>
        /// Created and opened in InitData; every statement and parameter of the report goes through
        /// this one instance.
        /// </summary>
        DataAccess da;
        /// <summary>
        /// 开始日期
        /// </summary>
        private DateTime deTakeEffectDtBegin;
        /// <summary>
        /// 截止日期
        /// </summary>
        private DateTime deTakeEffectDtEnd;
        /// <summary>
        /// 开始日期
        /// </summary>
        private DateTime deCheckDateBegin;
        /// <summary>
        /// 截止日期
        /// </summary>
        private DateTime deCheckDateEnd;
        /// <summary>
        ///开始
        /// </summary>
        private String TokenCoilID;
        /// <summary>
        /// 截止
        /// </summary>
        private String TokenCoilIDEnd;
        /// <summary>
        /// 状态
        /// </summary>
        private String state;
        /// <summary>
        /// JOIN条件
        /// </summary>
        private String SQL;
        /// <summary>
        /// 是否存在会员类别过滤器
        /// </summary>
        private bool ExistVipTable = false;
        /// <summary>
        /// 是否存在客户过滤器
        /// </summary>
        private bool ExistCustomerTable = false;
        /// <summary>
        /// 代用券
        /// </summary>
        private String TokenCoil;

        /// <summary>
        /// TokenCoil and DiscountTicket only matter as empty or not. A non-empty value enables the
        /// token branch or the discount-ticket branch of GetBillData. With both empty, the bill
        /// table stays empty.
        /// </summary>
        private String DiscountTicket;


        /// <summary>
        /// Write-only inputs that must be set before Calculate, since InitData reads the condition
        /// tables and passes _UserNo to every filter builder.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// A filter table is always built, with null passed when the condition table is missing.
        /// The ExistCustomerTable and ExistVipTable flags are set only when the condition table
        /// exists and has rows, so an empty condition table does not switch the bill queries to
        /// their stricter joins.
        /// </summary>
        void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                if (_DsCondition.Tables["CustomerFilter"].Rows.Count > 0)
                {
                    //如果存在客户过滤器并且数据条数不为0则为true
                    ExistCustomerTable = true;
                }
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);

            //发卡客户过滤器
            if (_DsCondition.Tables.Contains("SendCustomerFilter"))
                tbSendCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["SendCustomerFilter"], _UserNo);
            else
                tbSendCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);


            if (_DsCondition.Tables.Contains("VipFilter"))
            {
                if (_DsCondition.Tables["VipFilter"].Rows.Count > 0)
                {
                    ExistVipTable = true;
                }
                //会员类别过滤器
                tbVipFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["VipFilter"], _UserNo);
            }
            else
                tbVipFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            // For each known ID only the first matching OtherFilter row counts, and an ID with no
            // row leaves its field at the default.
            if (_DsCondition.Tables["OtherFilter"] != null)
            {

                DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'TakeEffectDtBegin'");
                if (rows.Length > 0)
                    deTakeEffectDtBegin = Convert.ToDateTime(rows[0]["Data"]);//开始生效日期
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'TakeEffectDtEnd'");
                if (rows.Length > 0)
                    deTakeEffectDtEnd = Convert.ToDateTime(rows[0]["Data"]);//结束生效日期
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckDateBegin'");
                if (rows.Length > 0)
                    deCheckDateBegin = Convert.ToDateTime(rows[0]["Data"]);//开始使用日期
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckDateEnd'");
                if (rows.Length > 0)
                    deCheckDateEnd = Convert.ToDateTime(rows[0]["Data"]);//结束使用日期
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'TokenCoilID'");
                if (rows.Length > 0)
                    TokenCoilID = Convert.ToString(rows[0]["Data"]);//开始代用券ID
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'TokenCoilIDEnd'");
                if (rows.Length > 0)
                    TokenCoilIDEnd = Convert.ToString(rows[0]["Data"]);//结束代用券ID
                // Only the four exact status words add a condition to SQL. '作废' selects Depose = 1
                // regardless of Posted or CheckID, while the other three require Depose = 0. Any
                // other value leaves SQL null, so the builders append just a blank line.
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'State'");
                if (rows.Length > 0)
                {
                    state = Convert.ToString(rows[0]["Data"]).Trim();//状态过滤器
                    if (state.Equals("开单"))
                    {
                        SQL += " AND a.Posted = 0 AND a.Depose = 0 ";
                    }
                    else if (state.Equals("使用"))
                    {
                        SQL += " AND a.Depose = 0 AND ISNULL(a.CheckID,'') <> '' ";
                    }
                    else if (state.Equals("审核"))
                    {
                        SQL += " AND a.Posted = 1 AND a.Depose = 0  ";
                    }
                    else if (state.Equals("作废"))
                    {
                        SQL += " AND a.Depose = 1 ";
                    }
                }
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'TokenCoil'");
                if (rows.Length > 0)
                    TokenCoil = Convert.ToString(rows[0]["Data"]);//代用券
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DiscountTicket'");
                if (rows.Length > 0)
                    DiscountTicket = Convert.ToString(rows[0]["Data"]);//电子折扣券
            }
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Entry point. InitData must run first because every query relies on the connection,
        /// filter tables and fields it sets.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        DataSet pssOpenData()
        {

            DataSet ds = GetResult();

            // Marks every row unchanged, so the caller gets a DataSet with no pending changes.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 取所有结果数据
        /// </summary>
        /// <returns></returns>
        DataSet GetResult()
        {
            // Order matters here. GetPriceAmount keeps only checks whose CheckID already appears
            // in the bill table, so GetBillData must fill that table first.
            GetBillData();
            //单据金额
            GetPriceAmount();
            string tmpTableName = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItemHelper.OutItem + " ");
            sb.AppendLine(" INTO " + tmpTableName);
            sb.AppendLine(" FROM " + tbTmpBillData + " a ");
            // Left joins keep every bill row, including unused ones with no check. b supplies the
            // check totals, cts and ctd the sending and holding customers, o the operator and pay
            // the payment.
            sb.AppendLine(" left join " + tbTmpTable + " b on a.CheckID=b.CheckID ");
            sb.AppendLine(" left join [vn_Check] ck on ck.CheckID=a.CheckID");//结算指标
            sb.AppendLine(" LEFT join Customer cts on cts.Customer_ID=a.SendCardCust "); //发卡客户
            sb.AppendLine(" LEFT join Customer ctd on ctd.Customer_ID=a.CustomerDefault "); //持卡客户
            sb.AppendLine(" left join [Right] o on o.UserNo=a.Operator ");
            sb.AppendLine(" LEFT join RetailPayment pay on pay.PaymentID=a.PaymentID ");
            sb.AppendLine(" WHERE 1=1 ");
            
            // The usage-date bounds test b.CheckDate in WHERE. Once either bound is set, bill rows
            // with no entry in the amount table have NULL there and drop out; with neither bound
            // set they stay.
            if (deCheckDateBegin != DateTime.MinValue)
            {
                sb.AppendLine(" AND b.CheckDate >= '" + deCheckDateBegin.ToString()  + " '");
            }
            if (deCheckDateEnd != DateTime.MinValue)
            {
                sb.AppendLine(" AND b.CheckDate <= '" + deCheckDateEnd.ToString() + "' ");
            }
            // Appended directly after the WHERE conditions, so it closes the statement.
            sb.AppendLine(outItemHelper.GroupItem);
            

            da.ExecuteNonQuery(sb.ToString());

            // The output temp table is passed to Generic.BuildPageDataTable, whose DataSet is
            // returned to the caller.
            DataSet ds = Generic.BuildPageDataTable(da, tmpTableName);
            return ds;
        }
        /// <summary>
        /// 取结算虚单单据数据
        /// </summary>
        void GetBillData()
        {
            sb.Length = 0;
            // TOP 0 over TokenCoil and vn_Check copies only the column layout, creating an empty
            // bill table. CONVERT(..., NULL) fixes varchar types for TokenType and vip. The later
            // INSERTs name no target columns, so each must supply these 18 columns in this order.
            sb.AppendLine(" SELECT TOP 0 CONVERT(VARCHAR(15),NULL) TokenType,a.TokenCoilID,a.Manual_ID,a.CheckID,a.Discount,a.PaymentID,a.Amount");
            sb.AppendLine(" ,A.Input_Date,A.PostedDate,b.checkdate DeposeDate ,TakeEffectDt,LapseDate");
            sb.AppendLine(" ,SendCardCust,b.customer_id CustomerDefault,A.Operator,A.Remarks");
            sb.AppendLine(" ,CASE WHEN a.Depose = 1 THEN '作废' ELSE CASE WHEN ISNULL(a.CheckID,'') <> '' THEN '使用'");
            sb.AppendLine(" ELSE CASE WHEN a.Posted = 1 THEN '审核'  WHEN a.Posted = 0 THEN '开单'  END  END END AS 状态,CONVERT(VARCHAR(20),NULL) vip ");
            sb.AppendLine(" INTO " + tbTmpBillData + " FROM TokenCoil a,[vn_Check] b ");
            da.ExecuteNonQuery(sb.ToString());
            if (!string.IsNullOrEmpty(TokenCoil))
            {
                // Tokens allowed by the sending customer: those with no SendCardCust, plus those
                // whose SendCardCust is in the send-customer filter table. The index serves the
                // EXISTS test in the main insert.
                string tmpSendCustomerVIP = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine("SELECT TokenCoilID");
                sb.AppendLine("INTO " + tmpSendCustomerVIP);
                sb.AppendLine("FROM TokenCoil A");
                sb.AppendLine("WHERE ISNULL(SendCardCust,'') = ''");
                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                sb.AppendLine("INSERT INTO " + tmpSendCustomerVIP + "( TokenCoilID )");
                sb.AppendLine("SELECT TokenCoilID");
                sb.AppendLine("FROM TokenCoil A");
                sb.AppendLine("WHERE ISNULL(A.SendCardCust,'') <> '' ");
                sb.AppendLine("  AND EXISTS(SELECT 1 FROM " + tbSendCustomerFilter + " WHERE A.SendCardCust = ID )");

                da.ExecuteNonQuery(sb.ToString());
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [IX_TokenCoilID] ON [{0}]([TokenCoilID] ASC) ON [PRIMARY]", tmpSendCustomerVIP));

                // This table is created only when the customer filter has no rows, because
                // otherwise the main insert tests the check's customer instead. It holds tokens
                // with no TokenCoilCust rows, plus tokens with at least one TokenCoilCust customer
                // in the customer filter table. DISTINCT keeps a token with several such customers
                // from being listed twice.
                string tmpCustomerVIP = Generic.GetTmpTableName();
                if (!ExistCustomerTable)
                {
                    sb.Length = 0;
                    sb.AppendLine("SELECT TokenCoilID");
                    sb.AppendLine("INTO " + tmpCustomerVIP);
                    sb.AppendLine("FROM TokenCoil A");
                    sb.AppendLine("WHERE NOT EXISTS (SELECT 1 FROM TokenCoilCust WHERE TokenCoilID = A.TokenCoilID)");
                    da.ExecuteNonQuery(sb.ToString());

                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO " + tmpCustomerVIP + "( TokenCoilID )");
                    sb.AppendLine("SELECT DISTINCT A.TokenCoilID");
                    sb.AppendLine("FROM TokenCoil A INNER JOIN TokenCoilCust B ON A.TokenCoilID = B.TokenCoilID");
                    sb.AppendLine("WHERE EXISTS(SELECT 1 FROM " + tbCustomerFilter + " WHERE B.Customer_ID = ID )");
                    da.ExecuteNonQuery(sb.ToString());
                    da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [IX_TokenCoilID] ON [{0}]([TokenCoilID] ASC) ON [PRIMARY]", tmpCustomerVIP));
                }


                List<IDataParameter> lstTokenPs = new List<IDataParameter>();
                sb.Length = 0;
                sb.AppendLine(" INSERT INTO " + tbTmpBillData);
                sb.AppendLine(" SELECT '代用券',a.TokenCoilID,a.Manual_ID,a.CheckID,a.Discount,PaymentID,a.Amount");
                sb.AppendLine(" ,A.Input_Date,A.PostedDate,b.checkdate DeposeDate ,TakeEffectDt,LapseDate");
                sb.AppendLine(" ,SendCardCust,b.customer_id CustomerDefault,A.Operator,A.Remarks");
                // Status priority: Depose = 1 gives '作废'. Otherwise a non-empty CheckID gives
                // '使用'. Otherwise Posted gives '审核' or '开单'. For example, a posted, non-voided
                // token with a CheckID is '使用', not '审核'.
                sb.AppendLine(" ,CASE WHEN a.Depose = 1 THEN '作废' ELSE CASE WHEN ISNULL(a.CheckID,'') <> '' THEN '使用'");
                sb.AppendLine(" ELSE CASE WHEN a.Posted = 1 THEN '审核'  WHEN a.Posted = 0 THEN '开单'  END  END END AS 状态,ve.vip ");
                sb.AppendLine(" FROM TokenCoil a ");
                sb.AppendLine(" left join [vn_Check] b on a.checkid=b.checkid ");
                sb.AppendLine(" LEFT JOIN VipIntegralExchange ve on a.TokenCoilID=ve.TokenCoilID ");

                //需要判断是否存在会员类别过滤器
                if (ExistVipTable)
                {
                    sb.AppendLine(" INNER JOIN " + tbVipFilter + "  vip on ve.VIP =vip.ID ");
                }
                else
                {
                    sb.AppendLine(" LEFT JOIN " + tbVipFilter + "  vip on ve.VIP =vip.ID ");
                }

                sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM ["+ tmpSendCustomerVIP +"] WHERE A.TokenCoilID = TokenCoilID )");

                //需要判断是否存在客户过滤器
                if (ExistCustomerTable)
                {
                    sb.AppendLine(" AND Exists(select 1 from " + tbCustomerFilter + " where ID=b.customer_id) ");
                }
                else
                {
                    sb.AppendLine("   AND EXISTS(SELECT 1 FROM [" + tmpCustomerVIP + "] WHERE A.TokenCoilID = TokenCoilID )");
                }

                // The effective-date bounds are tested on the token's own TakeEffectDt and apply
                // even to tokens never used on a check.
                if (deTakeEffectDtBegin != DateTime.MinValue)
                {
                    sb.AppendLine(" AND a.TakeEffectDt >= '" + deTakeEffectDtBegin.ToString() + "' ");
                }
                if (deTakeEffectDtEnd != DateTime.MinValue)
                {
                    sb.AppendLine(" AND a.TakeEffectDt <= '" + deTakeEffectDtEnd.ToString() + "' ");
                }
                // Must be appended while sb holds this insert and before ExecuteWithParameters,
                // which sends sb's current text with the collected parameters.
                AppendTokenCoilIDFilter("TokenCoilID", lstTokenPs);
                if (!string.IsNullOrEmpty(state))
                {
                    sb.AppendLine(SQL);
                }
                ExecuteWithParameters(lstTokenPs);
            }
            
            // Discount tickets have no payment or amount columns, so NULL and 0 fill those
            // positions. Their vip comes from the ticket itself rather than from
            // VipIntegralExchange.
            if (!string.IsNullOrEmpty(DiscountTicket))
            {
                List<IDataParameter> lstTicketPs = new List<IDataParameter>();
                sb.Length = 0;
                sb.AppendLine(" INSERT INTO " + tbTmpBillData);
                sb.AppendLine(" SELECT '电子折扣券',a.DiscountTicketID,a.Manual_ID,a.CheckID,a.Discount,CONVERT(VARCHAR(15),NULL),0");
                sb.AppendLine(" ,A.Input_Date,A.PostedDate,b.checkdate DeposeDate ,TakeEffectDt,LapseDate");
                sb.AppendLine(" ,SendCustomer_ID,b.customer_id CustomerDefault,A.Operator,A.Remarks");
                sb.AppendLine(" ,CASE WHEN a.Depose = 1 THEN '作废' ELSE CASE WHEN ISNULL(a.CheckID,'') <> '' THEN '使用'");
                sb.AppendLine(" ELSE CASE WHEN a.Posted = 1 THEN '审核'  WHEN a.Posted = 0 THEN '开单'  END  END END AS 状态,a.vip ");
                sb.AppendLine(" FROM DiscountTicket a ");
                sb.AppendLine(" left join [vn_Check] b on a.checkid=b.checkid ");

                //需要判断是否存在会员类别过滤器
                if (ExistVipTable)
                {
                    sb.AppendLine(" INNER JOIN " + tbVipFilter + "  vip on a.VIP =vip.ID ");
                }
                else
                {
                    sb.AppendLine(" LEFT JOIN " + tbVipFilter + "  vip on a.VIP =vip.ID ");
                }

                // A ticket passes when its SendCustomer_ID is in the send-customer filter table or
                // when it has none. In the second case the filter table still needs at least one
                // row for EXISTS to succeed.
                sb.AppendLine(" WHERE Exists(select 1 from " + tbSendCustomerFilter + " where ID=a.SendCustomer_ID or isnull(SendCustomer_ID,'') = '' ) ");

                //需要判断是否存在客户过滤器
                if (ExistCustomerTable)
                {
                    sb.AppendLine(" AND Exists(select 1 from " + tbCustomerFilter + " where ID=b.customer_id) ");
                }

                if (deTakeEffectDtBegin != DateTime.MinValue)
                {
                    sb.AppendLine(" AND a.TakeEffectDt >= '" + deTakeEffectDtBegin.ToString() + "' ");
                }
                if (deTakeEffectDtEnd != DateTime.MinValue)
                {
                    sb.AppendLine(" AND a.TakeEffectDt <= '" + deTakeEffectDtEnd.ToString() + "' ");
                }
                AppendTokenCoilIDFilter("DiscountTicketID", lstTicketPs);
                if (!string.IsNullOrEmpty(state))
                {
                    sb.AppendLine(SQL);
                }
                ExecuteWithParameters(lstTicketPs);
            }
        }

        /// <summary>
        /// 券号范围条件
        /// </summary>
        void AppendTokenCoilIDFilter(string strField, List<IDataParameter> lstPs)
        {
            // Either bound is optional, and the same code serves TokenCoilID and DiscountTicketID.
            // Values are NVarChar, so the order is by string: with range 'A1'..'A2', 'A100' falls
            // inside while 'A3' does not. Each call creates fresh parameters, so each insert
            // carries its own copies.
            if (!string.IsNullOrEmpty(TokenCoilID))
            {
                sb.AppendLine(" AND a." + strField + " >= @TokenCoilID ");
                var idpTokenCoilID = da.AddParameter("@TokenCoilID", DataAccess.DataType.NVarChar);
                idpTokenCoilID.Value = TokenCoilID;
                lstPs.Add(idpTokenCoilID);
            }
            if (!string.IsNullOrEmpty(TokenCoilIDEnd))
            {
                sb.AppendLine(" AND a." + strField + " <= @TokenCoilIDEnd ");
                var idpTokenCoilIDEnd = da.AddParameter("@TokenCoilIDEnd", DataAccess.DataType.NVarChar);
                idpTokenCoilIDEnd.Value = TokenCoilIDEnd;
                lstPs.Add(idpTokenCoilIDEnd);
            }
        }

        void ExecuteWithParameters(List<IDataParameter> lstPs)
        {
            // Runs the statement currently in sb as a text command, together with the parameters
            // collected for it.
            DataAccess.CommandStruct insertCommand = new DataAccess.CommandStruct();
            insertCommand.CommandText = sb.ToString();
            insertCommand.Parameters = lstPs.ToArray();
            insertCommand.CommandType = CommandType.Text;
            da.ExecuteNonQuery(insertCommand);
        }

        /// <summary>
        /// 单据金额
        /// </summary>
        void GetPriceAmount()
        {
            sb.Length = 0;
            sb.AppendLine(" SELECT sum(isnull(b.Pre_DiscountPrice,0) * b.Quantity) as Pre_DiscountPriceAmout,max(b.DiscountPrice) as DiscountPrice,a.CheckID,a.CheckDate,a.VIP_Card ,sum(b.DiscountPrice*b.Quantity) as 生意额 ");
            sb.AppendLine(" INTO " + tbTmpTable + " from vn_Check a ");
            sb.AppendLine(" inner join vn_CheckGoods b on a.CheckID=b.CheckID ");
            sb.AppendLine(" where a.Posted=1 ");
            sb.AppendLine(" and Exists(select 1 from " + tbTmpBillData + " where CheckID=a.CheckID )  ");
            sb.AppendLine(" group by a.CheckID,a.CheckDate,a.VIP_Card");

            da.ExecuteNonQuery(sb.ToString());
        }
    }
}
