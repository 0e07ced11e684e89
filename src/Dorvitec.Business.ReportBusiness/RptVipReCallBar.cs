/*
 * Produces the member call-back report: for each card allowed to the user, it gathers the opening
 * points and the point movements within a date range, then attaches the card's latest call-back
 * record. Calculate runs InitData first, then pssOpenData. InitData opens one connection that
 * stays open for every later command, builds the permission-filtered card table, and reads the
 * date, customer, birthday and points bounds from the OtherFilter table. pssOpenData creates the
 * report work table and has GetData fill it and select from it. The shared StringBuilder sb is
 * cleared with Length = 0 before each new statement is built in it.
 */
#region 命名空间引用
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
#endregion

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 维护拜访查询
    /// </summary>

    public class RptVipReCallBar
    {
        #region 外部传入变量

        /// <summary>
        /// 查询参数 
        /// </summary>
        private DataSet _DsCondition;

        /// <summary>
        /// 条件过滤
        /// </summary>
        public DataSet DsCondition { set { _DsCondition = value; } }

        /// <summary>
        /// 用户名
        /// </summary>
        private string _UserNo;

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserNo { set { _UserNo = value; } }

        #endregion

        #region 内部变量定义
        /// <summary>
        /// 会员表根据权限做出的条件过滤
        /// </summary>
        private string tbCustomerVipFilter;

        /// <summary>
        /// 开始时间
        /// </summary>
        private DateTime _DateBegin;

        /// <summary>
        /// 结束时间
        /// </summary>
        private DateTime _DateEnd;

        /// <summary>
        /// 生日
        /// </summary>
        private string strBrithDateFilter;

        /// <summary>
        /// 积分
        /// </summary>
        private string strIntegralFilter;

        /// <summary>
        /// 数据访问
        /// </summary>
        private DataAccess da;

        #endregion

        #region 初始化



        /// <summary>
        /// 初始化信息
        /// </summary>
        private void InitData()
        {
            // ManualConnection keeps this one connection open, so the work tables made here and in
            // GetData are all created and read on the same connection; pssOpenData closes it at
            // the end.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // When the condition set has no CustomerVipFilter table, null is passed instead. In
            // both cases the result is the name of a table of card IDs, which every later query
            // checks with EXISTS ... WHERE ID = ....
            if (_DsCondition.Tables.Contains("CustomerVipFilter"))
            {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVipFilter"], _UserNo);
            }
            else
            {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }

            //判断开始时间
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (drs.Length > 0)
            {
                _DateBegin = Convert.ToDateTime(drs[0]["Data"].ToString());
            }
            //判断结束时间
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (drs.Length > 0)
            {
                _DateEnd = Convert.ToDateTime(drs[0]["Data"].ToString());
            }
            //判断会员类型 
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Customer_ID'");
            if (drs.Length > 0)
            {
                customer_ID =  drs[0]["Data"].ToString();
            }
           
            //判断生日查询
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BirthDateBegin'");
            // The birthday and points clauses are appended with +=, not assigned. Calling
            // Calculate twice on the same instance therefore repeats them.
            if (drs.Length > 0)
            {
                strBrithDateFilter += " and C.BirthDate >= '" + Convert.ToDateTime(drs[0]["Data"]).ToShortDateString() + "' ";

            }
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BirthDateEnd'");
            if (drs.Length > 0)
            {
                strBrithDateFilter += " and C.BirthDate <= '" + Convert.ToDateTime(drs[0]["Data"]).ToShortDateString() + "' ";
            }

            //判断积分范围 
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IntegralBegin'");
            // The {0} in these clauses is left open on purpose. GetData fills it with the report
            // table's name through string.Format, and alias A there is that report table. The
            // bound applies to a card's summed 积分余额 over all of its report rows, for example rows
            // of 100 and 30 compare as 130.
            if (drs.Length > 0)
            {
                strIntegralFilter += " and (SELECT SUM(B.积分余额) FROM {0} B WHERE B.卡号 = A.卡号) >= " + Convert.ToDecimal(drs[0]["Data"]).ToString();
            }
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IntegralEnd'");
            if (drs.Length > 0)
            {
                strIntegralFilter += " and (SELECT SUM(B.积分余额) FROM {0} B WHERE B.卡号 = A.卡号) <= " + Convert.ToDecimal(drs[0]["Data"]).ToString();
            }

            // When a customer is chosen, the card filter is narrowed to cards of that customer,
            // plus cards of any customer that shares its VipUseGroup. This must happen before
            // GetData, because every later query reads the filter table.
            if (!string.IsNullOrEmpty(customer_ID))
            {
                string tbCustomerVip_ID = Generic.GetTmpTableName();
                // 获取 CustomerVipFilter中要收集的数据
                string VipUseGroup = Torvoza.Core.ConvertService.ConvertToString(Generic.GetScaleData(da, "Customer", "Customer_ID", customer_ID, "VipUseGroup"));
                sb.Length = 0;
                sb.AppendLine(" SELECT Vip ");
                sb.AppendLine(" INTO [" + tbCustomerVip_ID + "]");
                sb.AppendLine(" FROM CustomerVip A");
                sb.AppendLine(" WHERE Customer_ID = @Customer_ID");
                sb.AppendLine("    OR EXISTS( SELECT 1 FROM Customer WHERE Customer_ID = A.Customer_ID AND VipUseGroup = @VipUseGroup)");
                IDataParameter pCustomerID = da.AddParameter("@Customer_ID", DataAccess.DataType.VarChar);
                pCustomerID.Value = customer_ID;
                IDataParameter pVipUseGroup = da.AddParameter("@VipUseGroup", DataAccess.DataType.VarChar);
                // A null VipUseGroup is sent as an empty string. The OR branch then matches
                // customers whose VipUseGroup is empty.
                pVipUseGroup.Value = VipUseGroup ?? "";
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sb.ToString();
                cs.Parameters = new IDataParameter[] { pCustomerID, pVipUseGroup };
                cs.CommandType = CommandType.Text;
                da.ExecuteNonQuery(cs);
                // 删除不要查询的数据
                sb.Length = 0;
                // Removes every filter row whose ID is not among the collected cards. Unqualified
                // ID here is the filter table's own column.
                sb.AppendLine("DELETE FROM  [" + tbCustomerVipFilter + "]");
                sb.AppendLine("WHERE NOT EXISTS( SELECT 1 FROM [" + tbCustomerVip_ID + "] A WHERE A.VIP = ID)");
                da.ExecuteNonQuery(sb.ToString());
            }
 
            // OutItem and GroupItem are used only in the final select. GroupItem, when not blank,
            // is appended as the grouping clause.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }

        #endregion

        /// <summary>
        /// Entry point. DsCondition and UserNo must be set before this is called, because InitData
        /// reads both.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        #region 报表主逻辑
        /// <summary>
        /// Builds the report in a fresh work table. It then closes the connection that InitData
        /// opened and gives ManualConnection back to automatic handling. AcceptChanges leaves every
        /// returned row marked unchanged.
        /// </summary>
        private DataSet pssOpenData()
        {
            string TbReport = Generic.GetTmpTableName();
            CreateTable(TbReport);
            DataSet ds = GetData(TbReport);
            da.Close();
            da.ManualConnection = false;
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 创建中间表
        /// </summary>
        /// <param name="TbReport">存放要求数据的中间表 </param>
        private void CreateTable(string TbReport)
        {
            //创建中间表 
            sb.Length = 0;
            // Every movement kind gets its own column. Each inserted row fills only one of them,
            // together with 卡号, 项目 and, for document rows, 单号 and 日期.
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
            sb.AppendLine(",[积分余额] DECIMAL(30,2) NULL)");
            da.ExecuteNonQuery(sb.ToString()); 
        }
        #endregion
        #region 核心部分语句

        private DataSet GetData(string TbReport)
        {

            #region 获取期初积分
            // p_VipGetIntegral receives table names, not rows. tbVip gives it the card list, with
            // the filter's ID column renamed Vip. tbVipAmount is the table it is asked to write.
            string tbVip = Generic.GetTmpTableName();
            //设置查询时间为期初
            string tbVipAmount = Generic.GetTmpTableName();

            da.ExecuteNonQuery(string.Format("SELECT ID Vip INTO {0} FROM {1}", tbVip, tbCustomerVipFilter));
            #region
            sb.Length = 0;
            sb.AppendLine("EXEC p_VipGetIntegral ");
            sb.AppendLine(string.Format("    @VipTable = '{0}', -- varchar(50)", tbVip));
            // The opening balance is asked for up to the day before _DateBegin, so it covers
            // everything earlier than the report range.
            sb.AppendLine(string.Format("    @EndDate = '{0}', -- varchar(10)", _DateBegin.AddDays(-1).ToShortDateString()));
            sb.AppendLine(string.Format("    @DataTable = '{0}' -- varchar(50)", tbVipAmount));
            da.ExecuteNonQuery(sb.ToString());

            #endregion

            #region 插入期初积分
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + TbReport + " (项目,[卡号],[期初积分])");
            // One 期初积分 row per card, adding up its IntegralAmount values with NULLs counted as 0.
            sb.AppendLine("SELECT '期初积分',A.VIP,SUM(ISNULL(A.IntegralAmount,0))");
            sb.AppendLine(string.Format("FROM {0} A", tbVipAmount));
            sb.AppendLine("GROUP BY A.VIP");
            da.ExecuteNonQuery(sb.ToString());

            #endregion

            #endregion

            #region  更新

            #region 获取增提积分
            string strMessage = "";
            // Only posted top-ups are counted, summed per card, document and date. The end bound
            // gets 23:59:59 appended so records made later on the end day still fall inside the
            // range.
            strMessage = string.Format(@"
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
"
                                     , TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");
            da.ExecuteNonQuery(strMessage);

            #endregion

            #region 获取消费积分
            // Points earned by a sale are summed from its CheckGoods lines. The rows are keyed by
            // the sale's VIP_CARD and also keep CUSTOMER_ID.
            strMessage = string.Format(@"
INSERT INTO {0}(卡号,消费积分,单号,日期,CUSTOMER_ID,项目)
SELECT  VIP_CARD
       ,SUM(b.Integral) 消费积分
       ,a.CHECKID
       ,a.CheckDate
       ,CUSTOMER_ID
       ,'消费积分'
       FROM [CHECK] a
       INNER JOIN CheckGoods b ON a.CheckID = b.CheckID
WHERE POSTED=1 
      AND EXISTS(SELECT ID FROM {1} WHERE ID=VIP_CARD)
      AND CheckDate >= '{2}' AND CheckDate<='{3}' 
 GROUP BY VIP_CARD,a.CHECKID ,CheckDate,CUSTOMER_ID
"
                                     , TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");

            da.ExecuteNonQuery(strMessage);

            #endregion

            #region 获取调整积分
            strMessage = string.Format(@"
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
"
                                     , TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");

            da.ExecuteNonQuery(strMessage);

            #endregion

            #region 获取抵减积分
            // Points used to offset a sale come from CheckCounteractIntegral. They are the only
            // movement that is subtracted in the balance.
            strMessage = string.Format(@"
INSERT INTO {0}(卡号,抵减积分,单号,日期,CUSTOMER_ID,项目)
SELECT  A.VIP_CARD
       ,SUM(b.Integral) 抵减积分
       ,A.CHECKID
       ,CheckDate
       ,CUSTOMER_ID
       ,'抵减积分'
       FROM [CHECK] A
       INNER JOIN CheckCounteractIntegral B ON A.CHECKID=B.CHECKID
WHERE A.POSTED=1 
      AND EXISTS(SELECT ID FROM {1} WHERE ID=A.VIP_CARD)
      AND A.CheckDate >= '{2}' AND A.CheckDate<='{3}' 
 GROUP BY A.VIP_CARD,A.CHECKID,CheckDate,CUSTOMER_ID
"
                                     , TbReport, tbCustomerVipFilter, _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString() + " 23:59:59");
            da.ExecuteNonQuery(strMessage);

            #endregion

            #region 更新积分余额
            // The balance is worked out row by row, not as a running total. Because each row holds
            // a single movement, ISNULL turns the empty columns into 0. For example, a 抵减积分 row of
            // 20 gets 积分余额 -20, and an opening row of 100 gets 100.
            strMessage = string.Format(@" UPDATE {0} SET 积分余额=ISNULL((期初积分),0)+ISNULL((增提积分),0) 
         +ISNULL((消费积分),0)-ISNULL((抵减积分),0)+ISNULL((调整积分),0)",
                                       TbReport);


            da.ExecuteNonQuery(strMessage);

            #endregion

            #endregion

            string tbResult = Generic.GetTmpTableName();
            StringBuilder sbResult = new StringBuilder();

            sbResult.Length = 0;
            sbResult.AppendLine(" SELECT RTRIM(卡号) as VIP," + outItemHelper.OutItem + ",马上操作 = '马上操作'");
            sbResult.AppendLine(" INTO " + tbResult);
            sbResult.AppendLine(" FROM " + TbReport + " A");
            // Joins each card to its most recent ReCallBar row, using the highest Call_Date per
            // VIP. If several rows share that latest date, all of them match.
            sbResult.AppendLine(" LEFT JOIN CUSTOMERVIP C ON A.卡号=C.VIP");
            sbResult.AppendLine(" LEFT JOIN ( select R1.VIP,R1.CallID,R2.MaxDate,R1.ReCallUserName,R1.ReMark from  ReCallBar as R1 ");
            sbResult.AppendLine(" inner join (select c.VIP,MAX(c.Call_Date) as MaxDate from ReCallBar as c group by c.VIP");
            sbResult.AppendLine(" ) as R2 on R1.VIP = R2.VIP and R1.Call_Date = R2.MaxDate) as R on R.VIP = A.卡号");
            // The 1=1 lets the birthday and points clauses, each starting with and, be appended
            // without checking whether they are empty.
            sbResult.AppendLine(" where 1=1 ");
            sbResult.AppendLine(strBrithDateFilter);
            sbResult.AppendLine(string.Format(strIntegralFilter ?? "", TbReport));
            // RTRIM(卡号) appears in the select list, so it is always part of the grouping. With no
            // GroupItem, the grouping falls back to the card and the latest call ID.
            if (outItemHelper.GroupItem.Trim() == "")
            {
                 sbResult.AppendLine("group by RTRIM(卡号),R.CallID");
            }
            else
            { 
                sbResult.AppendLine(outItemHelper.GroupItem + ",RTRIM(卡号)");
            }
              

            da.ExecuteNonQuery(sbResult.ToString());

            DataSet ds = Generic.BuildPageDataTable(da, tbResult);

            return ds;
        }
        #endregion

        #region 变量定义

        private StringBuilder sb = new StringBuilder();


        /// <summary>
        /// 客户ID 
        /// </summary>
        private string customer_ID;

        /// <summary>
        /// 子函数
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();



        #endregion

    }
}
