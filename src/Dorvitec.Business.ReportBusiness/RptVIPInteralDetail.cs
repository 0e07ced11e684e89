/*
 * Builds member-card points reports by running SQL over one connection that the class opens and
 * closes itself. Calculate first runs InitData, which reads the condition tables, opens the
 * connection and narrows the card-ID table. It then creates a scratch table, fills it with one row
 * set per kind of points movement, computes a per-row balance, and groups the rows per card into a
 * paged result. GetSecondDetail works on a single card: it fills a second scratch table with an
 * opening row, one row per document and a closing row, reads them in order, and computes a running
 * balance in C#. Both paths share sb, da, _DateBegin and _DateEnd, so one instance should serve
 * one call at a time.
 */
using System;
using System.Data;
using System.Text;

using Dorvitec.DB;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 会员积分报表
    /// </summary>
    public class RptVipInteralDetail
    {
        /// <summary>
        /// Shared builder that every SQL-building method reuses. Each method resets Length to 0
        /// before appending, so a method that does not reset it would run its statement with the
        /// previous method's SQL still in front.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Condition set read only by InitData. It looks for the tables "CustomerVipFilter",
        /// "OtherFilter" and "OutItem", and only the first two are checked with Contains first.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Name of the table of card IDs (column ID) returned by GetCustomerVipFilterByRight. Every
        /// Calculate query restricts cards with EXISTS against it, and InitData may delete rows
        /// from it when a customer is given.
        /// </summary>
        private string tbCustomerVipFilter;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Set from the OtherFilter row with ID 'Customer_ID'. It stays null when that row is
        /// absent, and the customer narrowing in InitData is then skipped.
        /// </summary>
        private string customer_ID;
        /// <summary>
        /// Default 1900-01-01, set in InitData. The report queries compare dates against _DateBegin
        /// inclusively.
        /// </summary>
        private DateTime _DateBegin;
        /// <summary>
        /// Default 2900-01-01. Queries append " 23:59:59" to it, so the whole end day is included.
        /// </summary>
        private DateTime _DateEnd;
        /// <summary>
        /// When this is empty, as by default, it matches neither "0" nor "2", so InitData uses the
        /// plain Customer_ID rule.
        /// </summary>
        private string PosReportVipFilterRule = string.Empty;
        /// <summary>
        /// One DataAccess opened in InitData or GetSecondDetail and closed by pssOpenData or
        /// GetSecondDetail's finally block. Every scratch table created in between is created and
        /// read through this same connection.
        /// </summary>
        private DataAccess da;
        /// <summary>
        /// Write-only. It must be set before Calculate, because InitData reads its Tables
        /// collection without a null check.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// Write-only. It is passed to GetCustomerVipFilterByRight together with the
        /// CustomerVipFilter table.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// The connection is opened first because the filter lookup, the customer lookup and the
        /// narrowing statements below all run through da.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // ManualConnection is set to true and the connection is opened only if closed, so the
            // many ExecuteNonQuery calls that follow share one open connection until pssOpenData
            // resets the flag.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // Without a CustomerVipFilter table, null is passed in its place with the same user
            // number.
            if (_DsCondition.Tables.Contains("CustomerVipFilter"))
            {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVipFilter"], _UserNo);
            }
            else {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }
            _DateBegin = new DateTime(1900, 1, 1);
            _DateEnd = new DateTime(2900, 1, 1);
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // Each Select keeps only the first matching row. Data is parsed with
                // Convert.ToDateTime under the current culture, and text that does not parse
                // throws here.
                DataRow[] dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
                if (dr.Length > 0)
                {
                    _DateBegin = Convert.ToDateTime(dr[0]["Data"].ToString());
                }
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
                if (dr.Length > 0)
                {
                    _DateEnd = Convert.ToDateTime(dr[0]["Data"].ToString());
                }

                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'Customer_ID'");
                if (dr.Length > 0)
                {
                    customer_ID = dr[0]["Data"].ToString();
                }

                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'PosReportVipFilterRule'");
                if (dr.Length > 0)
                {
                    PosReportVipFilterRule = dr[0]["Data"].ToString();
                }

            }
            // Narrowing step: a temporary card list for the customer is built, then rows of
            // tbCustomerVipFilter whose ID is not in it are deleted. The remaining filter is the
            // intersection of the user's cards and the customer's cards.
            if (!string.IsNullOrEmpty(customer_ID))
            {
                string tbVipFilter = Generic.GetTmpTableName();
                // Reads the customer's VipUseGroup through GetScaleData. Only rule "0" uses it.
                string vipUseGroup = Torvoza.Core.ConvertService.ConvertToString(Generic.GetScaleData(da, "Customer", "Customer_ID", customer_ID, "VipUseGroup"));

                sb.Length = 0;
                sb.AppendLine(" SELECT Vip ");
                sb.AppendLine(" INTO [" + tbVipFilter + "]");
                sb.AppendLine(" FROM CustomerVip A");
                // The constant "1=1" lets each branch below start with "And".
                sb.AppendLine(" Where 1=1 ");

                // Rule "0" selects cards of the customer or of any customer with the same
                // VipUseGroup. Rule "2" selects cards by OriginalCustomer. Any other value selects
                // by Customer_ID. Values are quote-doubled, so a customer ID O'B is written as
                // 'O''B'.
                if (PosReportVipFilterRule == "0")
                {
                    sb.AppendLine(" And Customer_ID = '" + EscapeSqlLiteral(customer_ID) + "'");
                    sb.AppendLine("    OR EXISTS( SELECT 1 FROM Customer WHERE Customer_ID = A.Customer_ID AND VipUseGroup = '" + EscapeSqlLiteral(vipUseGroup) + "')");
                }
                else if (PosReportVipFilterRule == "2")
                {
                    sb.AppendLine(" And OriginalCustomer = '" + EscapeSqlLiteral(customer_ID) + "'");
                }
                else
                    sb.AppendLine(" And Customer_ID = '" + EscapeSqlLiteral(customer_ID) + "'");

                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                // Deletes filter IDs that have no matching Vip in the customer list. This leaves
                // the filter empty if the customer has no cards.
                sb.AppendLine("DELETE FROM  [" + tbCustomerVipFilter + "]");
                sb.AppendLine("WHERE NOT EXISTS( SELECT 1 FROM [" + tbVipFilter + "] A WHERE A.VIP = ID)");
                da.ExecuteNonQuery(sb.ToString());
                
            }

            // The OutItem table is indexed without a Contains check. The helper's OutItem,
            // GroupItem and OrderItem strings are spliced into the final query in GetData.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        /// <summary>
        /// InitData must run first, since it opens da and sets the filter table and dates that
        /// GetData uses.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }
        private DataSet pssOpenData()
        {
            // The scratch table name comes from GetTmpTableName and is used unquoted in CREATE
            // TABLE and in every INSERT.
            string tbReport = Generic.GetTmpTableName();
            CreateTable(tbReport);
            DataSet rstReport = GetData(tbReport);

            // Closes the shared connection only after GetData has read the paged result, and
            // resets ManualConnection to false.
            da.Close();
            da.ManualConnection = false;

            // AcceptChanges marks every returned row as unchanged before the set is handed back.
            rstReport.AcceptChanges();

            return rstReport;
        }

        /// <summary>
        /// One row per movement. Each INSERT in GetData fills only 项目, 卡号 and its own amount
        /// column, plus 单号 and 日期 where present, leaving the other amount columns NULL. This is why
        /// later arithmetic wraps them in ISNULL.
        /// </summary>
        private void CreateTable(string TbReport)
        {
            sb.Length = 0;
            sb.AppendLine("CREATE TABLE " + TbReport);
            sb.AppendLine("([卡号] VARCHAR(50) NULL");
            sb.AppendLine(",[项目] VARCHAR(50) NULL");
            sb.AppendLine(",[单号] VARCHAR(50) NULL");
            sb.AppendLine(",[Customer_ID] VARCHAR(50) NULL");
            sb.AppendLine(",[日期] DATETIME NULL");
            sb.AppendLine(",[期初积分] DECIMAL(30,2) NULL");
            sb.AppendLine(",[增提积分] DECIMAL(30,2) NULL");
            sb.AppendLine(",[消费积分] DECIMAL(30,2) NULL");
            sb.AppendLine(",[抵减积分] DECIMAL(30,2) NULL");
            sb.AppendLine(",[调整积分] DECIMAL(30,2) NULL");
            sb.AppendLine(",[可用积分] DECIMAL(30,2) NULL");
            sb.AppendLine(",[积分转入] DECIMAL(30,2) NULL");
            sb.AppendLine(",[积分转出] DECIMAL(30,2) NULL");
            sb.AppendLine(",[零售订单积分] DECIMAL(30,2) NULL");
            sb.AppendLine(",[积分余额] DECIMAL(30,2) NULL)");
            da.ExecuteNonQuery(sb.ToString());
        }
        private DataSet GetData(string TbReport)
        {
            #region  期初积分

            // p_VipGetIntegral is called twice with separate card tables. The first call passes an
            // @EndDate one day before the start date to get the opening points. The second call
            // passes @IsUsabeIntegral = 1 with no @EndDate.
            string tbVipFilter = Generic.GetTmpTableName();
            string tbVIPIntegral = Generic.GetTmpTableName();
            #region 机动会员
            // Copies the filter's ID column into a new table under the column name Vip, which is
            // passed to the procedure as @VipTable.
            da.ExecuteNonQuery(string.Format("SELECT ID Vip INTO {0} FROM {1}", tbVipFilter, tbCustomerVipFilter));
            sb.Length = 0;
            sb.AppendLine("EXEC p_VipGetIntegral ");
            sb.AppendLine(string.Format("    @VipTable = '{0}', -- varchar(50)", tbVipFilter));
            // AddDays(-1) makes the cut-off the day before the range. For a range starting on the
            // first of a month, EndDate is the last day of the previous month. ToShortDateString
            // follows the current culture's format.
            sb.AppendLine(string.Format("    @EndDate = '{0}', -- varchar(10)", _DateBegin.AddDays(-1).ToShortDateString()));
            sb.AppendLine(string.Format("    @DataTable = '{0}' -- varchar(50)", tbVIPIntegral));
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Adds one opening row per card, with the procedure's IntegralAmount rows summed and
            // NULLs counted as 0.
            sb.AppendLine("INSERT INTO " + TbReport + " (项目,[卡号],[期初积分])");
            sb.AppendLine("SELECT '期初积分',A.VIP,SUM(ISNULL(A.IntegralAmount,0))");
            sb.AppendLine(string.Format("FROM {0} A",tbVIPIntegral));
            sb.AppendLine("GROUP BY A.VIP");
            da.ExecuteNonQuery(sb.ToString());
            #endregion
            string sSql = "";
            #region 增提积分
            // One row per card, add-value document and date, limited to posted documents and
            // filtered cards. The date test runs from the start date through the end date plus "
            // 23:59:59".
            sSql = string.Format(@"
INSERT INTO {0}(卡号,增提积分,单号,日期,项目)
SELECT A.VIP
       ,SUM(ISNULL(integral,0)) 增提积分
       ,VipAddValueID
       ,VipAddValue_Date
       , '增提积分' 
       FROM VIPAddValue A
WHERE A.POSTED=1  
      AND EXISTS(SELECT ID FROM {1} WHERE ID=A.VIP)
      AND A.VipAddValue_Date >= '{2}' AND A.VipAddValue_Date<='{3}' 
 GROUP BY A.VIP ,VipAddValueID,VipAddValue_Date
", TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");
            da.ExecuteNonQuery(sSql);
            #endregion

            #region  可用积分

            // Fresh temp names keep the second procedure call from colliding with the tables of
            // the first call.
            tbVipFilter = Generic.GetTmpTableName();
            string tbVIPUsableIntegral = Generic.GetTmpTableName();
            #region 机动会员
            da.ExecuteNonQuery(string.Format("SELECT ID Vip INTO {0} FROM {1}", tbVipFilter, tbCustomerVipFilter));
            sb.Length = 0;
            sb.AppendLine("EXEC p_VipGetIntegral ");
            sb.AppendLine(string.Format("    @VipTable = '{0}', -- varchar(50)", tbVipFilter));
            sb.AppendLine(string.Format("    @DataTable = '{0}', -- varchar(50)", tbVIPUsableIntegral));
            sb.AppendLine(string.Format("    @IsUsabeIntegral = 1 -- BIT"));
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " (项目,[卡号],[可用积分])");
            sb.AppendLine("SELECT '可用积分',A.VIP,SUM(ISNULL(A.IntegralAmount,0))");
            sb.AppendLine(string.Format("FROM {0} A", tbVIPUsableIntegral));
            sb.AppendLine("GROUP BY A.VIP");
            da.ExecuteNonQuery(sb.ToString());

            // Adds each in-range posted add-value document again, this time into the 可用积分 column.
            // Those amounts are therefore summed together with the procedure's usable points.
            sSql = string.Format(@"
INSERT INTO {0}(卡号,可用积分,单号,日期,项目)
SELECT A.VIP
       ,SUM(ISNULL(integral,0)) 可用积分
       ,VipAddValueID
       ,VipAddValue_Date
       , '可用积分' 
       FROM VIPAddValue A
WHERE A.POSTED=1  
      AND EXISTS(SELECT ID FROM {1} WHERE ID=A.VIP)
      AND A.VipAddValue_Date >= '{2}' AND A.VipAddValue_Date<='{3}' 
 GROUP BY A.VIP ,VipAddValueID,VipAddValue_Date
", TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");
            da.ExecuteNonQuery(sSql);
            #endregion
            #endregion
            #region 消费积分
            // Consumption per check from vn_Check. SUM has no inner ISNULL, so a check whose
            // IntegralAmount values are all NULL stores NULL, and later steps read that as 0.
            sSql = string.Format(@"
INSERT INTO {0}(卡号,消费积分,单号,日期,CUSTOMER_ID,项目)
SELECT  VIP_CARD
       ,SUM(A.IntegralAmount) 消费积分
       ,a.CHECKID
       ,a.CheckDate
       ,CUSTOMER_ID
       ,'消费积分'
       FROM [vn_Check] a
WHERE POSTED=1 
      AND EXISTS(SELECT ID FROM {1} WHERE ID=VIP_CARD)
      AND CheckDate >= '{2}' AND CheckDate<='{3}' 
 GROUP BY VIP_CARD,a.CHECKID ,CheckDate,CUSTOMER_ID
", TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");
            da.ExecuteNonQuery(sSql);
            #endregion

            #region 调整积分
            sSql = string.Format(@"
INSERT INTO {0}(卡号,调整积分,单号,日期,项目)
SELECT a.VIP
       ,SUM(Integral) 调整积分
       ,a.VipAddIntegralID
       ,a.VipAddIntegral_Date
       ,'调整积分'
       FROM vipaddintegral a
WHERE POSTED=1 
      AND EXISTS(SELECT ID FROM {1} WHERE ID=a.VIP)
      AND VipAddIntegral_Date >= '{2}' AND VipAddIntegral_Date<='{3}' 
 GROUP BY VIP,VipAddIntegralID ,VipAddIntegral_Date
", TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");
            da.ExecuteNonQuery(sSql);
            #endregion
            #region 抵减积分
            // Joins checks to their offset rows. A check with several CheckCounteractIntegral rows
            // gets their Integral values summed into one 抵减积分 value.
            sSql = string.Format(@"
INSERT INTO {0}(卡号,抵减积分,单号,日期,CUSTOMER_ID,项目)
SELECT  A.VIP_CARD
       ,SUM(b.Integral) 抵减积分
       ,A.CHECKID
       ,CheckDate
       ,CUSTOMER_ID
       ,'抵减积分'
       FROM [vn_CHECK] A
       INNER JOIN CheckCounteractIntegral B ON A.CHECKID=B.CHECKID
WHERE A.POSTED=1 
      AND EXISTS(SELECT ID FROM {1} WHERE ID=A.VIP_CARD)
      AND A.CheckDate >= '{2}' AND A.CheckDate<='{3}' 
 GROUP BY A.VIP_CARD,A.CHECKID,CheckDate,CUSTOMER_ID
", TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");
            da.ExecuteNonQuery(sSql);
            #endregion

            #region  积分转入积分转出

            // The receiving card's side of each transfer, matched on TurnInCard.
            sSql = string.Format(@"
INSERT INTO {0}(卡号,积分转入,单号,日期,项目)
SELECT a.TurnInCard
       ,SUM(TurnInIntegral) 积分转入
       ,a.IntegralTurnCardID
       ,a.IntegralTurnCard_Date
       ,'积分转入'
       FROM IntegralTurnCard a
WHERE POSTED=1 
      AND EXISTS(SELECT ID FROM {1} WHERE ID=a.TurnInCard)
      AND IntegralTurnCard_Date >= '{2}' AND IntegralTurnCard_Date<='{3}' 
 GROUP BY TurnInCard,IntegralTurnCardID ,IntegralTurnCard_Date
", TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");
            da.ExecuteNonQuery(sSql);

            // The giving card's side, matched on TurnOutCard, with the amount also taken from
            // TurnInIntegral.
            sSql = string.Format(@"
INSERT INTO {0}(卡号,积分转出,单号,日期,项目)
SELECT a.TurnOutCard
       ,SUM(TurnInIntegral) 积分转出
       ,a.IntegralTurnCardID
       ,a.IntegralTurnCard_Date
       ,'积分转出'
       FROM IntegralTurnCard a
WHERE POSTED=1 
      AND EXISTS(SELECT ID FROM {1} WHERE ID=a.TurnOutCard)
      AND IntegralTurnCard_Date >= '{2}' AND IntegralTurnCard_Date<='{3}' 
 GROUP BY TurnOutCard,IntegralTurnCardID ,IntegralTurnCard_Date
", TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");
            da.ExecuteNonQuery(sSql);
            #endregion

            #region  零售订单积分

            // This source has no POSTED filter. 日期 is cut to yyyy-mm-dd by CONVERT style 120, but
            // grouping uses the full InputTime, so two times on the same day stay as separate
            // rows.
            sSql = string.Format(@"
INSERT INTO {0}(卡号,零售订单积分,单号,日期,项目)
SELECT a.VIP
       ,SUM(Integral) 零售订单积分
       ,a.BillID
       ,CONVERT(CHAR(10),a.InputTime,120)
       ,'零售订单积分'
       FROM KS2_RetailOrderIntegral a
WHERE EXISTS(SELECT ID FROM {1} WHERE ID=a.VIP)
      AND InputTime >= '{2}' AND InputTime<='{3}' 
 GROUP BY VIP,BillID ,InputTime
", TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");
            da.ExecuteNonQuery(sSql);
            #endregion
            #region 积分余额
            // Per-row balance: opening + add + consumption − offset + adjust + in − out + retail
            // order, with 可用积分 left out. For example, an opening row of 100 gives 100 and an
            // offset row of 30 gives −30, so the card's grouped balance is 70.
            sSql = string.Format(@" UPDATE {0} SET 积分余额=ISNULL((期初积分),0)+ISNULL((增提积分),0) 
         +ISNULL((消费积分),0)-ISNULL((抵减积分),0)+ISNULL((调整积分),0)
         +ISNULL((积分转入),0)-ISNULL((积分转出),0)+ISNULL((零售订单积分),0)", TbReport);
            da.ExecuteNonQuery(sSql);
            #endregion

            #endregion
            string tbResult = Generic.GetTmpTableName();
            StringBuilder sbResult = new StringBuilder();
            
            sbResult.Length = 0;
            // LEFT JOINs keep cards that have no CustomerVip or Customer row, and their name and
            // store columns come out NULL.
            sbResult.AppendLine(" SELECT RTRIM(卡号) 卡号,C.OldVip 旧卡号");
            sbResult.AppendLine(" ,C.Name 姓名");
            sbResult.AppendLine(" ,RTRIM(CV.CUSTOMER_ID) 店铺编号");
            sbResult.AppendLine(" ,CV.ABBREV 店铺简称");
            sbResult.AppendLine(" ,ISNULL(SUM(期初积分),0)期初积分");
            sbResult.AppendLine(" ,ISNULL(SUM(增提积分),0)增提积分");
            sbResult.AppendLine(" ,ISNULL(SUM(消费积分),0)消费积分");
            sbResult.AppendLine(" ,ISNULL(SUM(抵减积分),0)抵减积分");
            sbResult.AppendLine(" ,ISNULL(SUM(调整积分),0)调整积分");
            sbResult.AppendLine(" ,ISNULL(SUM(可用积分),0)可用积分");
            sbResult.AppendLine(" ,ISNULL(SUM(积分转入),0)积分转入");
            sbResult.AppendLine(" ,ISNULL(SUM(积分转出),0)积分转出");
            sbResult.AppendLine(" ,ISNULL(SUM(零售订单积分),0)零售订单积分");
            // 积分余额 has no outer ISNULL, but each row's value is already non-null after the UPDATE
            // above.
            sbResult.AppendLine(" ,SUM(积分余额)  积分余额");

            // Extra output expressions are appended after the fixed columns. They must be
            // aggregates or appear in GroupItem, or the grouped SELECT fails.
            if (!string.IsNullOrEmpty(outItemHelper.OutItem))
                sbResult.AppendLine(" ," + outItemHelper.OutItem);

            sbResult.AppendLine(" INTO " + tbResult);
            sbResult.AppendLine(" FROM " + TbReport + " A");
            sbResult.AppendLine(" LEFT JOIN CUSTOMERVIP C ON A.卡号=C.VIP");
            sbResult.AppendLine(" LEFT JOIN CUSTOMER CV ON C.Customer_id=CV.CUSTOMER_ID");
            // None of the fixed columns reference CV1 or CV2. Only the spliced output, group or
            // order texts can refer to them.
            sbResult.AppendLine(" LEFT JOIN CUSTOMER CV1 ON C.Customer_id=CV1.CUSTOMER_ID");
            sbResult.AppendLine(" LEFT JOIN CUSTOMER CV2 ON C.OriginalCustomer=CV2.CUSTOMER_ID");
            sbResult.AppendLine(" GROUP BY 卡号,C.Name,CV.CUSTOMER_ID,CV.ABBREV,C.OldVip");

            // Replacing "GROUP BY" with "," turns the helper's clause into extra keys on the fixed
            // GROUP BY. The same is done for ORDER BY below.
            if (!string.IsNullOrEmpty(outItemHelper.GroupItem))
                sbResult.AppendLine(outItemHelper.GroupItem.Replace("GROUP BY", ","));

            sbResult.AppendLine(" ORDER BY 卡号,C.Name,CV.CUSTOMER_ID,CV.ABBREV,C.OldVip");
            if (!string.IsNullOrEmpty(outItemHelper.OrderItem))
                sbResult.AppendLine(outItemHelper.OrderItem.Replace("ORDER BY", ","));

            da.ExecuteNonQuery(sbResult.ToString());
            // Reads tbResult back through the still-open connection and builds the returned
            // DataSet.
            DataSet rst2 = Generic.BuildPageDataTable(da, tbResult);
            return rst2;
        }
        #region 积分明细
        /// <summary>
        /// 获取会员二级明细报表
        /// </summary>
        /// <param name="vip"></param>
        /// <param name="dateBegin"></param>
        /// <param name="dateEnd"></param>
        /// <returns></returns>
        public DataTable GetSecondDetail(string vip,DateTime dateBegin,DateTime dateEnd)
        {
            // Overwrites the shared date fields, so this call is independent of any earlier
            // InitData.
            _DateBegin = dateBegin;
            _DateEnd = dateEnd;
            // The card number is quote-doubled once here, and every helper then embeds it inside a
            // quoted SQL literal.
            vip = EscapeSqlLiteral(vip);

            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            #region 取数
            // The insert order does not decide the output order, because getResult2 sorts by Flag
            // (0 opening, 1 documents, 2 closing) and then by date.
            string TbReport = Generic.GetTmpTableName();
            DataTable rstReport;
            try
            {
                createTmpTable2(TbReport);
                createQiChu2(TbReport, vip);
                createZhenTi2(TbReport, vip);
                createDijian2(TbReport, vip);
                createXiaoFei2(TbReport, vip);
                createTiaoZheng2(TbReport, vip);
                createQiMo2(TbReport, vip);
                createIntegralTurnCardIn(TbReport, vip);
                createIntegralTurnCardOut(TbReport, vip);
                createKS2_RetailOrderIntegral(TbReport, vip);
                rstReport = getResult2(TbReport);
            }
            finally
            {
                // The finally block closes the connection and resets ManualConnection even when an
                // insert or the read throws.
                da.Close();
                da.ManualConnection = false;
            }

            #endregion
            // Computes the running balance in C#, and only when there are at least two rows. Each
            // middle row's balance is its own 本次积分 plus the previous row's balance. The last row
            // copies the previous balance. For example, opening 100, consumption 20, offset −30
            // and closing give balances 100, 120, 90, 90.
            if (rstReport != null && rstReport.Rows.Count > 1)
            {
                for (int i = 0; i < rstReport.Rows.Count; i++)
                {
                    // If no opening row came back, the first row's balance is set to its own
                    // amount, so the running sum still starts from the first document.
                    if (rstReport.Rows[0]["业务类型"].ToString() != "期初积分")
                    {
                        rstReport.Rows[0]["积分余额"] = rstReport.Rows[0]["本次积分"];
                    }
                    if ( i > 0 && i < rstReport.Rows.Count - 1)
                    {
                        double n = 0; double m=0; double b = 0;
                        // TryParse leaves 0 when the text does not parse, so NULL cells (empty
                        // text) count as 0.
                        double.TryParse( rstReport.Rows[i]["本次积分"].ToString(),out n);

                        double.TryParse(rstReport.Rows[i-1]["积分余额"].ToString(), out m);

                        b = n + m;
                        rstReport.Rows[i]["积分余额"] = b;
                    }
                    else if (i == rstReport.Rows.Count - 1)
                    {
                        // The last row is the closing row when it survives the join, because Flag
                        // 2 sorts after every other row.
                        rstReport.Rows[rstReport.Rows.Count - 1]["积分余额"] = rstReport.Rows[rstReport.Rows.Count - 2]["积分余额"];
                    }
                }
            }
            return rstReport;
        }
        /// <summary>
        /// Flag is used only for ordering in getResult2 and is not selected in the output.
        /// </summary>
        private void createTmpTable2(string TbReport)
        {
            sb.Length = 0;
            sb.AppendLine("CREATE TABLE " + TbReport);
            sb.AppendLine("([VIP卡号] VARCHAR(50) NULL");
            sb.AppendLine(",[单据编号] VARCHAR(50) NULL");
            sb.AppendLine(",[Flag] INT NULL");
            sb.AppendLine(",[日期] DATETIME NULL");
            sb.AppendLine(",[业务类型] VARCHAR(50) NULL");
            sb.AppendLine(",[本次积分] DECIMAL(30,2) NULL");
            sb.AppendLine(",[积分余额] DECIMAL(30,2) NULL)");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// Inserts the opening row with Flag 0, dated at the start date, with both the amount and
        /// the balance set to the opening sum. No row is added when the procedure returns nothing
        /// for the card.
        /// </summary>
        private void createQiChu2(string TbReport ,string vip)
        {
            #region  期初积分

            string tbVIPIntegral = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("EXEC p_VipGetIntegral ");
            sb.AppendLine(string.Format("    @Vip = '{0}', -- varchar(50)", vip));
            sb.AppendLine(string.Format("    @EndDate = '{0}', -- varchar(10)", _DateBegin.AddDays(-1).ToShortDateString()));
            sb.AppendLine(string.Format("    @DataTable = '{0}' -- varchar(50)", tbVIPIntegral));
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次积分],[积分余额])");
            sb.AppendLine(string.Format("SELECT A.VIP,NULL,0,'{0}','期初积分',SUM(ISNULL(A.IntegralAmount,0)),SUM(ISNULL(A.IntegralAmount,0))",_DateBegin.ToShortDateString()));
            sb.AppendLine(string.Format("FROM {0} A", tbVIPIntegral));
            sb.AppendLine("GROUP BY A.VIP");
            da.ExecuteNonQuery(sb.ToString());

            #endregion
        }
        /// <summary>
        /// Document rows use Flag 1 and a placeholder balance of 0 that the C# loop overwrites.
        /// HAVING drops documents whose points sum to zero.
        /// </summary>
        private void createZhenTi2(string TbReport,string vip)
        {
            #region 增提积分
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次积分],[积分余额])");
            sb.AppendLine("SELECT A.VIP,a.VipAddValueID,1,a.VipAddValue_Date");
            sb.AppendLine(", '增提积分' ,SUM(ISNULL(integral,0)) 增提积分");
            sb.AppendLine(",0");
            sb.AppendLine("FROM VIPAddValue A");
            sb.AppendLine("WHERE A.POSTED=1  ");
            sb.AppendLine(string.Format("AND A.VIP = '{0}'",vip));
            sb.AppendLine(string.Format("AND A.VipAddValue_Date >= '{0}' AND A.VipAddValue_Date<='{1}' "
                , _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59"));
            sb.AppendLine("GROUP BY A.VIP ,VipAddValueID,VipAddValue_Date");
            sb.AppendLine("HAVING SUM(ISNULL(integral,0))<>0");
            da.ExecuteNonQuery(sb.ToString());
            #endregion
        }
        /// <summary>
        /// The offset sum is negated, so the running sum subtracts it. Its 业务类型 text is 积分抵减, which
        /// differs from the column name used in Calculate.
        /// </summary>
        private void createDijian2(string TbReport, string vip)
        {
            #region 抵减积分
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次积分],[积分余额])");
            sb.AppendLine("SELECT  A.VIP_CARD,a.CheckID,1,a.CheckDate");
            sb.AppendLine(",'积分抵减',-SUM(b.Integral) 抵减积分,0");
            sb.AppendLine("FROM [vn_CHECK] A");
            sb.AppendLine("INNER JOIN CheckCounteractIntegral B ON A.CHECKID=B.CHECKID");
            sb.AppendLine("WHERE A.POSTED=1 ");
            sb.AppendLine(string.Format("AND A.VIP_CARD = '{0}'", vip));
            sb.AppendLine(string.Format("AND A.CheckDate >= '{0}' AND A.CheckDate<='{1}' "
                , _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59"));
            sb.AppendLine(" GROUP BY A.VIP_CARD,A.CHECKID,CheckDate");
            sb.AppendLine("HAVING SUM(ISNULL(b.Integral,0))<>0");
            da.ExecuteNonQuery(sb.ToString());
            #endregion
        }
        /// <summary>
        /// Consumption points stay positive and are added to the running balance.
        /// </summary>
        private void createXiaoFei2(string TbReport, string vip)
        {
            #region 消费积分
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次积分],[积分余额])");
            sb.AppendLine("SELECT a.VIP_CARD,a.CHECKID,1,a.CheckDate");
            sb.AppendLine(",'消费积分',SUM(ISNULL(A.IntegralAmount,0)) 消费积分,0");
            sb.AppendLine("FROM [vn_CHECK] a");
            sb.AppendLine("WHERE a.POSTED=1 ");
            sb.AppendLine(string.Format("AND A.VIP_CARD = '{0}'",vip));
            sb.AppendLine(string.Format("AND A.CheckDate >= '{0}' AND A.CheckDate<='{1}' "
                , _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59"));
            sb.AppendLine("GROUP BY a.VIP_CARD,a.CHECKID ,a.CheckDate");
            sb.AppendLine("HAVING SUM(ISNULL(A.IntegralAmount,0))<>0");
            da.ExecuteNonQuery(sb.ToString());
            #endregion
        }
        private void createTiaoZheng2(string TbReport, string vip)
        {
            #region 调整积分

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次积分],[积分余额])");
            sb.AppendLine("SELECT a.VIP,a.VipAddIntegralID,1,a.VipAddIntegral_Date");
            sb.AppendLine(",'调整积分',SUM(Integral) 调整积分,0");
            sb.AppendLine("FROM vipaddintegral a");
            sb.AppendLine("WHERE POSTED=1 ");
            sb.AppendLine(string.Format("AND A.VIP = '{0}'", vip));
            sb.AppendLine(string.Format("AND A.VipAddIntegral_Date >= '{0}' AND A.VipAddIntegral_Date<='{1}' "
                , _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59"));
            sb.AppendLine("GROUP BY VIP,VipAddIntegralID ,VipAddIntegral_Date");
            sb.AppendLine("HAVING SUM(ISNULL(Integral,0))<>0");
            da.ExecuteNonQuery(sb.ToString());

            #endregion
        }
        /// <summary>
        /// Always adds a closing row with Flag 2, 0 points, dated at the end date, so a card known
        /// to CustomerVIP yields at least one row.
        /// </summary>
        private void createQiMo2(string TbReport, string vip)
        {
            #region 期末余额

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次积分],[积分余额])");
            sb.AppendLine(string.Format(@"VALUES('{0}',NULL,2,'{1}','期末余额',0,0)"
                ,vip, _DateEnd.ToShortDateString()));
            da.ExecuteNonQuery(sb.ToString());
            #endregion
        }
        private void createIntegralTurnCardIn(string TbReport, string vip)
        {
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次积分],[积分余额])");
            sb.AppendLine("SELECT a.TurnInCard,a.IntegralTurnCardID,1,a.IntegralTurnCard_Date");
            sb.AppendLine(",'积分转入',SUM(TurnInIntegral) 积分转入,0");
            sb.AppendLine("FROM IntegralTurnCard a");
            sb.AppendLine("WHERE POSTED=1 ");
            sb.AppendLine(string.Format("AND A.TurnInCard = '{0}'", vip));
            sb.AppendLine(string.Format("AND A.IntegralTurnCard_Date >= '{0}' AND A.IntegralTurnCard_Date<='{1}' "
                , _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59"));
            sb.AppendLine("GROUP BY TurnInCard,IntegralTurnCardID ,IntegralTurnCard_Date");
            sb.AppendLine("HAVING SUM(ISNULL(TurnInIntegral,0))<>0");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// The giving card's transfer amount is negated so it lowers the running balance.
        /// </summary>
        private void createIntegralTurnCardOut(string TbReport, string vip)
        {
            #region 积分转入积分转出
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次积分],[积分余额])");
            sb.AppendLine("SELECT a.TurnOutCard,a.IntegralTurnCardID,1,a.IntegralTurnCard_Date");
            sb.AppendLine(",'积分转出',-SUM(TurnInIntegral) 积分转出,0");
            sb.AppendLine("FROM IntegralTurnCard a");
            sb.AppendLine("WHERE POSTED=1 ");
            sb.AppendLine(string.Format("AND A.TurnOutCard = '{0}'", vip));
            sb.AppendLine(string.Format("AND A.IntegralTurnCard_Date >= '{0}' AND A.IntegralTurnCard_Date<='{1}' "
                , _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59"));
            sb.AppendLine("GROUP BY TurnOutCard,IntegralTurnCardID ,IntegralTurnCard_Date");
            sb.AppendLine("HAVING SUM(ISNULL(TurnInIntegral,0))<>0");
            da.ExecuteNonQuery(sb.ToString());
            #endregion
        }
        /// <summary>
        /// This source has no POSTED filter, and 日期 keeps the full InputTime.
        /// </summary>
        private void createKS2_RetailOrderIntegral(string TbReport, string vip)
        {
            #region  零售订单积分
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " ([VIP卡号],[单据编号],[Flag],[日期],[业务类型],[本次积分],[积分余额])");
            sb.AppendLine("SELECT a.vip,a.BillID,1,a.InputTime");
            sb.AppendLine(",'零售订单积分',SUM(Integral) 零售订单积分,0");
            sb.AppendLine("FROM KS2_RetailOrderIntegral a");
            sb.AppendLine(string.Format(" WHERE A.vip = '{0}'", vip));
            sb.AppendLine(string.Format("AND A.InputTime >= '{0}' AND A.InputTime<='{1}' "
                , _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59"));
            sb.AppendLine("GROUP BY vip,BillID ,InputTime");
            sb.AppendLine("HAVING SUM(ISNULL(Integral,0))<>0");
            da.ExecuteNonQuery(sb.ToString());
            #endregion
        }
        /// <summary>
        /// Grouping also includes Flag, so the opening, document and closing rows never merge. The
        /// INNER JOIN drops every row when the card is missing from CustomerVIP, which returns an
        /// empty table.
        /// </summary>
        private DataTable getResult2(string TbReport)
        {
            sb.Length = 0;
            sb.AppendLine("SELECT RTRIM(a.[VIP卡号]) [VIP卡号],b.[Name] VIP姓名,a.[单据编号],a.[日期],a.[业务类型]");
            sb.AppendLine(",SUM(a.[本次积分]) [本次积分],SUM(a.[积分余额]) [积分余额]");
            sb.AppendLine(string.Format("FROM {0} a", TbReport));
            sb.AppendLine("INNER JOIN CustomerVIP b ON a.[VIP卡号]=b.VIP");
            sb.AppendLine("GROUP BY a.[VIP卡号],b.[Name],a.[单据编号],a.[日期],a.[业务类型],a.[Flag]");
            sb.AppendLine("ORDER BY a.[Flag],a.[日期]");
            return  da.ExecuteQueryDataTable(sb.ToString());
        }
        #endregion
        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal. A null value is
        /// returned as null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
