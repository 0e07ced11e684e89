/*
 * Builds a report of check (bill) lines with their sales promotions and in-shop visitor counts,
 * returned as a paged DataSet with a SizeClass table added. Calculate runs InitData first, which
 * opens one manually managed connection, copies the customer and goods rights filters into indexed
 * tables and reads the OtherFilter and OutItem settings into fields. pssOpenData then calls
 * GetBillData, GetCountInShop and GetResult in that order, and each step writes a table that the
 * later steps read. The connection da, the StringBuilder sb and the filter fields are shared by
 * every step. sb is cleared before each statement is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 销售策略验收统计
    /// </summary>
    public class RptSpromoCheck
    {
        /// <summary>
        /// 接收条件Dataset
        /// </summary>
        private DataSet _DsCondition = null;
        /// <summary>
        /// Write-only input. InitData reads its CustomerFilter, GoodsFilter, OtherFilter and
        /// OutItem tables without a null check, so it must be set before Calculate.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// 接收User编号
        /// </summary>
        private string _UserNo = null;
        /// <summary>
        /// Passed to the rights-based filter helpers, which decide which customers and goods this
        /// user may see.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// 客户临时表
        /// </summary>
        private string tbCustomerFilter;

        /// <summary>
        /// 商品临时表
        /// </summary>
        private string tbGoodsFilter;

        /// <summary>
        /// 客户表
        /// </summary>
        private string customerTable;

        /// <summary>
        /// 商品表
        /// </summary>
        private string goodsTable;

        /// <summary>
        /// Created in every InitData call with ManualConnection set, so every statement of one
        /// Calculate call runs on this one connection; Calculate closes and disposes it in its
        /// finally block.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Reused by every step, each of which sets Length = 0 before building its statement.
        /// GetBillData builds two statements with it, so it copies the filter text out before
        /// clearing.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        /// <summary>
        /// These initial values are replaced in InitData with DateTime.MinValue and
        /// DateTime.MaxValue, which GetBillData treats as "no bound".
        /// </summary>
        DateTime dtCheckDateBegin  = Convert.ToDateTime("1900-01-01");
        DateTime dtCheckDateEnd = Convert.ToDateTime("2999-12-31");
        DateTime dtPostedDateBegin  = Convert.ToDateTime("1900-01-01");
        DateTime dtPostedDateEnd  = Convert.ToDateTime("2999-12-31");
        DateTime dtCheckTimeBegin  = Convert.ToDateTime("1900-01-01 00:00:00");
        DateTime dtCheckTimeEnd  = Convert.ToDateTime("1900-01-01 23:59:59");
        /// <summary>
        /// 0 keeps only unposted checks and 1 keeps only posted ones; any other value from the
        /// 'Posted' row adds no posted condition. It stays 0 when no such row is given.
        /// </summary>
        int intPosted = 0;
        /// <summary>
        /// An empty value means no LIKE condition on CheckID; postUser works the same way for
        /// PostUser.
        /// </summary>
        string checkID = string.Empty;
        string postUser = string.Empty;

        /// <summary>
        /// 尺码个数
        /// </summary>
        int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

        /// <summary>
        /// Replaced in InitData by the helper built from the OutItem table; it supplies the select,
        /// group and order clauses used in GetResult.
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// Opens the connection and turns the condition DataSet into indexed tables and filter
        /// fields. It must run before any query method.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // The connection is opened only if it is still closed after being assigned.
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();

            //获取客户条件数据
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            { //包含Filter
                // With a CustomerFilter table the helper gets the user's chosen customers; without
                // one, null is passed and the helper works from the user number alone.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }

            //获取客户临时表名
            customerTable = Generic.GetTmpTableName();
            // The filter's ID column is copied into a table of its own as Customer_ID and then
            // indexed, because GetBillData checks every bill row against it with EXISTS.
            da.ExecuteNonQuery(string.Format("SELECT ID AS Customer_ID INTO [{0}] FROM [{1}]", customerTable, tbCustomerFilter));
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [Customer_ID] ON [{0}](Customer_ID ASC) ON [PRIMARY]", customerTable));

            //获取商品条件数据
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            { //包含Filter
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"],_UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null,_UserNo);
            }

            //获取商品临时表名
            goodsTable = Generic.GetTmpTableName();
            // Same copy-and-index step for goods. The original tbGoodsFilter is still used later
            // by GetSizeTable.
            da.ExecuteNonQuery(string.Format("SELECT ID AS Goods_No INTO [{0}] FROM [{1}]", goodsTable, tbGoodsFilter));
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [Goods_No] ON [{0}](Goods_No ASC) ON [PRIMARY]", goodsTable));

            // Every date and time bound is reset to a sentinel here. Any key missing from
            // OtherFilter therefore keeps MinValue or MaxValue, and GetBillData adds no condition
            // for it.
            dtCheckDateBegin = DateTime.MinValue;
            dtCheckDateEnd = DateTime.MaxValue;
            dtPostedDateBegin = DateTime.MinValue;
            dtPostedDateEnd = DateTime.MaxValue;
            dtCheckTimeBegin = DateTime.MinValue;
            dtCheckTimeEnd = DateTime.MaxValue;

            // 其他过滤条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // For each key only the first row with that ID is used. Convert.ToDateTime throws
                // on empty or unparsable Data, and because InitData runs outside pssOpenData's try
                // block, that error reaches the caller unwrapped.
                DataRow[] drCheckDateBegin = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckDateBegin'");
                if (drCheckDateBegin.Length != 0)
                    dtCheckDateBegin = Convert.ToDateTime(drCheckDateBegin[0]["Data"].ToString());

                DataRow[] drCheckDateEnd = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckDateEnd'");
                if (drCheckDateEnd.Length != 0)
                    dtCheckDateEnd = Convert.ToDateTime(drCheckDateEnd[0]["Data"].ToString());

                DataRow[] drPostedDateBegin = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedDateBegin'");
                if (drPostedDateBegin.Length != 0)
                    dtPostedDateBegin = Convert.ToDateTime(drPostedDateBegin[0]["Data"].ToString());

                DataRow[] drPostedDateEnd = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedDateEnd'");
                if (drPostedDateEnd.Length != 0)
                    dtPostedDateEnd = Convert.ToDateTime(drPostedDateEnd[0]["Data"].ToString());

                // Only the time of day of these two values is used later, through the "HH:mm:ss"
                // format.
                DataRow[] drCheckTimeBegin = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckTimeBegin'");
                if (drCheckTimeBegin.Length != 0)
                    dtCheckTimeBegin = Convert.ToDateTime(drCheckTimeBegin[0]["Data"].ToString());

                DataRow[] drCheckTimeEnd = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckTimeEnd'");
                if (drCheckTimeEnd.Length != 0)
                    dtCheckTimeEnd = Convert.ToDateTime(drCheckTimeEnd[0]["Data"].ToString());

                DataRow[] drPosted = _DsCondition.Tables["OtherFilter"].Select("ID = 'Posted'");
                // The 'Posted' value is parsed as a 16-bit integer; text that is not a number
                // throws here.
                if (drPosted.Length != 0)
                    intPosted = Convert.ToInt16(drPosted[0]["Data"].ToString());

                DataRow[] drCheckID = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckID'");
                if (drCheckID.Length != 0)
                    checkID = drCheckID[0]["Data"].ToString();

                DataRow[] drPostUser = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostUser'");
                if (drPostUser.Length != 0)
                    postUser = drPostUser[0]["Data"].ToString();
            }

            // The OutItem table is read without a Contains check.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Runs InitData and then pssOpenData. The finally block closes and disposes the connection
        /// whether the run succeeded or failed.
        /// </summary>
        public DataSet Calculate()
        {
            try
            {
                InitData();

                return pssOpenData();
            }
            finally
            {
                if (da != null && da.Connection != null)
                {
                    da.Connection.Close();
                    da.Connection.Dispose();
                }
            }

        }

        /// <summary>
        /// 返回报表数据集
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            // Each run gets new table names from GetTmpTableName. The names are handed to the step
            // methods so each one knows where the earlier results are.
            string tbResult = Generic.GetTmpTableName();
            string tbBillData = Generic.GetTmpTableName();//单据数据
            string taSp = Generic.GetTmpTableName();
            string tbCountInShop = Generic.GetTmpTableName();//进店人数相关数据
            DataSet ds = null;

            try
            {
                //获取单据数据
                GetBillData(tbBillData);
                //统计进店数量
                GetCountInShop(tbCountInShop);
                //计算Result数据
                GetResult(tbResult, tbBillData, tbCountInShop);
                //获取Sizeclass表
                DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
                //生成分页DataSet
                ds = Generic.BuildPageDataTable(da, tbResult);
                //返回分页DataSet
                if (dtSizeClass.DataSet != null)
                    dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
                // The table was taken out of its previous DataSet just above, because ADO.NET lets
                // a DataTable belong to only one DataSet and Tables.Add would throw otherwise. It
                // is renamed so callers can find it as SizeClass.
                dtSizeClass.TableName = "SizeClass";
                ds.Tables.Add(dtSizeClass);
                // Marks every row in the returned DataSet as unchanged.
                ds.AcceptChanges();

                return ds;
            }
            catch (Exception e)
            {
                // Any failure in the steps is rethrown with this message, and the original
                // exception is kept as InnerException.
                throw new Exception("统计数据失败!", e);
            }
        }


        /// <summary>
        /// 获取单据数据
        /// </summary>
        /// <param name="tbBillData">指定返回表名</param>
        private void GetBillData(string tbBillData)
        {
            // Builds the WHERE conditions from the filter fields, then runs a SELECT INTO that
            // creates tbBillData with one row per check, goods line, colour and length. Alias A is
            // the Check header and alias B is CheckGoods.
            string BillDataFilter = string.Empty;


            sb.Length = 0;
            sb.AppendLine(string.Format(" AND EXISTS(SELECT 1 FROM {0} WHERE Customer_ID = A.Customer_ID)", customerTable));
            sb.AppendLine(string.Format(" AND EXISTS(SELECT 1 FROM {0} WHERE Goods_No = B.Goods_No)", goodsTable));

            // A bound is added only when it is not a sentinel. Dates are written as yyyy-MM-dd, so
            // a bound compares against the start of that day.
            if (dtCheckDateBegin != DateTime.MinValue && dtCheckDateBegin != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND A.CheckDate >= '{0}'", dtCheckDateBegin.ToString("yyyy-MM-dd")));
            if (dtCheckDateEnd != DateTime.MinValue && dtCheckDateEnd != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND A.CheckDate <= '{0}'", dtCheckDateEnd.ToString("yyyy-MM-dd")));

            if (dtPostedDateBegin != DateTime.MinValue && dtPostedDateBegin != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND A.PostedDate >= '{0}'", dtPostedDateBegin.ToString("yyyy-MM-dd")));
            if (dtPostedDateEnd != DateTime.MinValue && dtPostedDateEnd != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND A.PostedDate <= '{0}'", dtPostedDateEnd.ToString("yyyy-MM-dd")));

            // Style 108 turns CheckTime into an 8-character hh:mi:ss string, and the bound is
            // formatted the same way, so the string comparison follows clock order. For example,
            // '09:05:00' >= '08:30:00' is true.
            if (dtCheckTimeBegin != DateTime.MinValue && dtCheckTimeBegin != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND CONVERT(varchar(8),a.CheckTime,108)>='{0}'", dtCheckTimeBegin.ToString("HH:mm:ss")));
            if (dtCheckTimeEnd != DateTime.MinValue && dtCheckTimeEnd != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND CONVERT(varchar(8),a.CheckTime,108)<='{0}'", dtCheckTimeEnd.ToString("HH:mm:ss")));

            // Values other than 0 and 1 match no case and leave posted status unfiltered.
            switch (intPosted)
            {
                case 0:
                    sb.AppendLine(" AND ISNULL(A.Posted,0) = 0 ");
                    break;
                case 1:
                    sb.AppendLine(" AND ISNULL(A.Posted,0) = 1 ");
                    break;
            }

            // Single quotes are doubled so the user's text stays inside the SQL string literal;
            // the % on both sides makes this a contains-match.
            if (!string.IsNullOrEmpty(checkID))
                sb.AppendLine(string.Format(" AND A.CheckID LIKE '%{0}%'",checkID.Replace("'", "''")));

            if (!string.IsNullOrEmpty(postUser))
                sb.AppendLine(string.Format(" AND A.PostUser LIKE '%{0}%'", postUser.Replace("'", "''")));


            // The conditions are saved here before sb is cleared for the main statement.
            BillDataFilter = sb.ToString();

            try
            {
                sb.Length = 0;
                // Check is joined to CheckGoods and then to CheckDetail, and the rows are grouped
                // on every column that is not a size column. Detail rows for the same line, colour
                // and length are therefore summed into one row with intSizeCount size columns and
                // a Quantity column. The GROUP BY list below must repeat this select list,
                // including the Remark cast, so any added column must go in both places.
                sb.AppendLine("select a.CheckID,b.CheckGoodsID,a.Manual_ID,a.Customer_Id ,a.[CheckDate],a.CheckTime,a.MachineId");
                sb.AppendLine(",a.Weather,a.Temperature1,a.Temperature2,a.ClassName,a.Vip_Card");
                sb.AppendLine(",a.[Input_Date],a.Operator,a.[PostedDate],a.Postuser,a.JiZhang ,a.JzOperator");
                sb.AppendLine(",cast(a.Remark as varchar(200)) as Remark");
                sb.AppendLine(",b.Goods_no,c.[ColorID],c.[Long],b.[Status],b.BusiManID");
                sb.AppendLine(",b.[UnitPrice],b.DiscountPrice ,b.[BalancePrice]");
                sb.AppendLine(",b.[NotTaxPrice],b.TaxRate,b.CostPrice,b.CompanyCostPrice,b.Pre_DiscountPrice ");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));//尺码
                sb.AppendFormat(",{0} as Quantity \n",SizeField.GetSizeSumField(intSizeCount, "c."));//数量
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM [Check] a ");
                sb.AppendLine("INNER JOIN CheckGoods b ON a.CheckID=b.CheckID");
                sb.AppendLine("INNER JOIN CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
                // "where 1=1" lets every saved condition start with " AND".
                sb.AppendLine("where 1=1");
                sb.AppendLine(BillDataFilter);//加过滤条件
                sb.AppendLine("group by a.CheckID,b.CheckGoodsID,a.Manual_ID,a.Customer_Id ,a.[CheckDate],a.CheckTime,a.MachineId");
                sb.AppendLine(",a.Weather,a.Temperature1,a.Temperature2,a.ClassName,a.Vip_Card");
                sb.AppendLine(",a.[Input_Date],a.Operator,a.[PostedDate],a.Postuser,a.JiZhang ,a.JzOperator");
                sb.AppendLine(",cast(a.Remark as varchar(200))");
                sb.AppendLine(",b.Goods_no,c.[ColorID],c.[Long],b.[Status],b.BusiManID");
                sb.AppendLine(",b.[UnitPrice],b.DiscountPrice ,b.[BalancePrice]");
                sb.AppendLine(",b.[NotTaxPrice],b.TaxRate,b.CostPrice,b.CompanyCostPrice ,b.Pre_DiscountPrice");
                da.ExecuteNonQuery(sb.ToString());
            }
            catch (Exception e)
            {
                throw new Exception("获取单据数据失败!", e);
            }

        }


        /// <summary>
        /// 统计进店数量
        /// </summary>
        /// <param name="tbCountInShop">临时表名</param>
        private void GetCountInShop(string tbCountInShop)
        {

            // Counts InShopCount rows per customer per calendar day, across all customers. Style
            // 23 gives yyyy-mm-dd, and casting that back to datetime drops the time. For example,
            // three entries for one customer on the same day at 10:00, 12:00 and 15:00 give one
            // row with ISCount 3 at midnight of that day, so the row can be joined to CheckDate in
            // GetResult.
            sb.Length = 0;
            sb.AppendLine("SELECT Customer_ID");
            sb.AppendLine(",Cast(Convert(varchar,InshopCountDate,23) as datetime) AS CheckDate");
            sb.AppendLine(",count(InshopCountDate) ISCount ");
            sb.AppendLine("into " + tbCountInShop);
            sb.AppendLine("FROM InShopCount ");
            sb.AppendLine("GROUP BY Customer_ID,Cast(Convert(varchar,InshopCountDate,23) as datetime)");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 计算Result数据
        /// </summary>
        /// <param name="tbResult">返回表名</param>
        /// <param name="tbBillData">单据数据临时表名</param>
        private void GetResult(string tbResult, string tbBillData, string tbCountInShop)
        {
            // Turns the bill data into the final result. It first builds one row per line and
            // promotion, then one row per line with each promotion attribute comma-joined, and
            // finally runs the grouped OutItem select into tbResult.
            string outItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;
            //销售策略临时表
            string tbSpStr = Generic.GetTmpTableName();
            string tbSpresult = Generic.GetTmpTableName();

            // The #尺码# placeholder in the output list is replaced with per-size columns taken from
            // the bill data alias a.
            if (outItem.Contains("#尺码#"))//尺码
            {
                outItem = outItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            }
            #region 获取销售策略

            sb.Length = 0;
            // Creates tbSpStr with one row per check, goods line and applied promotion.
            // CheckSPromoExSource ties each promotion to the goods line it came from. The EXISTS
            // condition at the end keeps only checks that are present in tbBillData.
            sb.AppendLine("SELECT cs.CheckID,CSS.CheckGoodsID,sp.SPromoID,sp.Manual_ID,st.SPromoType,st.SPromoTypeID,sp.[DESCRIPTION],sp.[Remark]");
            // XX.选项 is a chain of labels, each ending in a comma, and SUBSTRING removes the last
            // comma. For example, ONLYVIP and VipNotIntegral both set gives '只能参加会员,会员不积分,', which
            // becomes '只能参加会员,会员不积分'. When no label is set, the result is ''.
            sb.AppendLine("      ,CASE WHEN LEN(ISNULL(XX.选项,''))=0 THEN '' ELSE SUBSTRING(xx.选项,1,LEN(XX.选项)-1) END Options");
            sb.AppendLine("INTO " + tbSpStr + "\n");
            sb.AppendLine("FROM dbo.CheckSPromoEx CS ");
            sb.AppendLine("INNER JOIN vn_Check VC ON CS.CheckID = VC.CheckID ");
            sb.AppendLine("INNER JOIN vn_CheckGoods VCG ON VC.CheckID = VCG.CheckID ");
            sb.AppendLine("INNER JOIN CheckSPromoExSource CSS ON CS.SPromoID = CSS.SPromoID AND VCG.CheckGoodsID = CSS.CheckGoodsID");
            sb.AppendLine("LEFT JOIN dbo.SPromoEx sp ON CS.SPromoID=sp.SPromoID");
            sb.AppendLine("LEFT JOIN SPromoExType ST ON SP.SPromoTypeID=ST.SPromoTypeID");
            sb.AppendLine("LEFT JOIN ");
            sb.AppendLine("                                    (");
            // Subqueries B to F each give a label only for promotions whose property with that
            // NAME has value '1'. Their GROUP BY SPromoID keeps at most one row per promotion, so
            // the joins do not multiply rows. The outer GROUP BY then reduces the many property
            // rows in A to one row per promotion.
            sb.AppendLine("                                    SELECT a.SPROMOID");
            sb.AppendLine("                                    ,ISNULL(B.只能参加会员,'')");
            sb.AppendLine("                                    +ISNULL(C.会员不折扣,'')");
            sb.AppendLine("                                    +ISNULL(d.会员不积分,'')");
            sb.AppendLine("                                    +ISNULL(e.不能积分换购,'')");
            sb.AppendLine("                                    +ISNULL(f.不能使用储值卡,'') 选项");
            sb.AppendLine("                                    FroM SPromoExProp A");
            sb.AppendLine("                                    LEFT JOIN ");
            sb.AppendLine("                                    (");
            sb.AppendLine("                                    SELECT spromoid,");
            sb.AppendLine("                                           '只能参加会员,' 只能参加会员 ");
            sb.AppendLine("                                             FROM dbo.SPromoExProp");
            sb.AppendLine("                                           WHERE value='1' AND  NAME ='ONLYVIP'");
            sb.AppendLine("                                           GROUP BY SPromoID");
            sb.AppendLine("                                    )B ON A.SPROMOID=B.SPROMOID ");
            sb.AppendLine("                                    LEFT JOIN ");
            sb.AppendLine("                                    (");
            sb.AppendLine("                                    SELECT spromoid,");
            sb.AppendLine("                                           '会员不折扣,' 会员不折扣 ");
            sb.AppendLine("                                             FROM dbo.SPromoExProp");
            sb.AppendLine("                                           WHERE value='1' AND  NAME ='VipNotDiscount'");
            sb.AppendLine("                                           GROUP BY SPromoID");
            sb.AppendLine("                                    )c ON A.SPROMOID=c.SPROMOID ");
            sb.AppendLine("                                    LEFT JOIN ");
            sb.AppendLine("                                    (");
            sb.AppendLine("                                    SELECT spromoid,");
            sb.AppendLine("                                           '会员不积分,' 会员不积分 ");
            sb.AppendLine("                                             FROM dbo.SPromoExProp");
            sb.AppendLine("                                           WHERE value='1' AND  NAME ='VipNotIntegral'");
            sb.AppendLine("                                           GROUP BY SPromoID");
            sb.AppendLine("                                    )d ON A.SPROMOID=d.SPROMOID ");
            sb.AppendLine("                                    LEFT JOIN ");
            sb.AppendLine("                                    (");
            sb.AppendLine("                                    SELECT spromoid,");
            sb.AppendLine("                                           '不能积分换购,' 不能积分换购 ");
            sb.AppendLine("                                             FROM dbo.SPromoExProp");
            sb.AppendLine("                                           WHERE value='1' AND  NAME ='CantExchange'");
            sb.AppendLine("                                           GROUP BY SPromoID");
            sb.AppendLine("                                    )e ON A.SPROMOID=e.SPROMOID ");
            sb.AppendLine("                                    LEFT JOIN ");
            sb.AppendLine("                                    (");
            sb.AppendLine("                                    SELECT spromoid,");
            sb.AppendLine("                                           '不能使用储值卡,' 不能使用储值卡 ");
            sb.AppendLine("                                             FROM dbo.SPromoExProp");
            sb.AppendLine("                                           WHERE value='1' AND  NAME ='CantUseValueCard'");
            sb.AppendLine("                                           GROUP BY SPromoID");
            sb.AppendLine("                                    )f ON A.SPROMOID=f.SPROMOID ");
            sb.AppendLine("                                    GROUP BY A.SPromoID");
            sb.AppendLine("                                    ,ISNULL(B.只能参加会员,'')");
            sb.AppendLine("                                    +ISNULL(C.会员不折扣,'')");
            sb.AppendLine("                                    +ISNULL(d.会员不积分,'')");
            sb.AppendLine("                                    +ISNULL(e.不能积分换购,'')");
            sb.AppendLine("                                    +ISNULL(f.不能使用储值卡,'')");
            sb.AppendLine("                                    ) XX ON XX.SPROMOID=CS.SPromoID");
            sb.AppendLine("    WHERE EXISTS(SELECT 1 FROM "+tbBillData+" tb WHERE tb.CheckID=CS.CheckID)");
            da.ExecuteNonQuery(sb.ToString());

            // Indexed on CheckID because the next statement looks up tbSpStr by check and line
            // seven times for every row.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [CheckID] ON [{0}](CheckID ASC) ON [PRIMARY]", tbSpStr));


            sb.Length = 0;
            // tbBillData has one row per colour and length, so grouping on CheckID and
            // CheckGoodsID gives one row per goods line. Each FOR XML PATH('') subquery joins that
            // line's values with leading commas, and STUFF removes the first character. For
            // example, promotions P1 and P2 give ',P1,P2' and then 'P1,P2'. A line with no
            // promotion gets NULL.
            sb.AppendLine("SELECT a.CheckID, a.CheckGoodsID");
            sb.AppendLine(",STUFF((Select ','+ cs.SPromoID from " + tbSpStr + " cs where cs.CheckID = a.CheckID AND cs.CheckGoodsID = a.CheckGoodsID for XML path('')),1,1,'') as SPromoID ");
            sb.AppendLine(",STUFF((Select ','+ cs.Manual_ID from " + tbSpStr + " cs where cs.CheckID = a.CheckID AND cs.CheckGoodsID = a.CheckGoodsID for XML path('')),1,1,'') as Manual_ID ");
            sb.AppendLine(",STUFF((Select ','+ cs.SPromoType from " + tbSpStr + " cs where cs.CheckID = a.CheckID AND cs.CheckGoodsID = a.CheckGoodsID for XML path('')),1,1,'') as SPromoType ");
            sb.AppendLine(",STUFF((Select ','+ Convert(varchar(15),cs.SPromoTypeID) from " + tbSpStr + " cs where cs.CheckID = a.CheckID AND cs.CheckGoodsID = a.CheckGoodsID for XML path('')),1,1,'') as SPromoTypeID ");
            sb.AppendLine(",STUFF((Select ','+ cs.[DESCRIPTION] from " + tbSpStr + " cs where cs.CheckID = a.CheckID AND cs.CheckGoodsID = a.CheckGoodsID for XML path('')),1,1,'') as [DESCRIPTION] ");
            sb.AppendLine(",STUFF((Select ','+ cs.[Remark] from " + tbSpStr + " cs where cs.CheckID = a.CheckID AND cs.CheckGoodsID = a.CheckGoodsID for XML path('')),1,1,'') as [Remark] ");
            sb.AppendLine(",STUFF((Select ','+ cs.[Options] from " + tbSpStr + " cs where cs.CheckID = a.CheckID AND cs.CheckGoodsID = a.CheckGoodsID  for XML path('')),1,1,'') as [Options] ");
            sb.AppendLine("INTO " + tbSpresult + " \n");
            sb.AppendLine("FROM "+tbBillData+" a \n");
            sb.AppendLine("GROUP BY a.CheckID, a.CheckGoodsID ");
            da.ExecuteNonQuery(sb.ToString());
            // Indexed on the same pair of columns that the final LEFT JOIN uses.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [CheckID] ON [{0}](CheckID ASC, CheckGoodsID ASC ) ON [PRIMARY]", tbSpresult));
            #endregion
            sb.Length = 0;
            // outItem, groupItem and orderItem come from the OutItem helper and must fit together
            // as one grouped select. They can use the aliases a, G, vgc, ct, vdp, vp, ic, bm, VIP
            // and SP. MIN(g.Size_Class) adds one size class per result row as __SizeClass__.
            sb.AppendFormat("select {0} \n", outItem);
            sb.AppendLine("  , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendFormat("into {0} \n",tbResult);
            sb.AppendFormat("from {0} a \n",tbBillData);
            // The inner joins drop any bill row that has no matching Goods, vGoodsColor, Customer
            // or vGoodsDpPrice row. The joins marked left keep rows that have no plan, visitor
            // count, salesman, VIP or promotion.
            sb.AppendLine("inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine("inner join vGoodsDpPrice vdp on vdp.Customer_ID=a.Customer_ID and vdp.Goods_No=a.Goods_No");
            sb.AppendLine("left join vPlan vp on vp.Goods_No=a.Goods_No");
            // Adds the in-shop count for the same customer on the same CheckDate value.
            sb.AppendFormat("left join {0} ic on ic.Customer_ID=a.Customer_ID and ic.CheckDate=a.CheckDate \n", tbCountInShop);
            sb.AppendLine("left join BuisnessMan bm on bm.BuisnessManID=a.BusiManID ");
            sb.AppendLine("left join CustomerVip VIP on VIP.VIP=a.VIP_Card");
            sb.AppendLine("LEFT JOIN "+tbSpresult+" SP on SP.Checkid=a.CheckId AND SP.CheckGoodsID=a.CheckGoodsID");
            // SPX is joined only when the output list mentions these date captions. It uses the
            // smallest SPromoID on the line, so a line with several promotions shows that one
            // promotion's dates.
            if (outItem.Contains("生效日期") || outItem.Contains("失效日期"))
                sb.AppendLine("LEFT JOIN dbo.SPromoEx SPX on SPX.SPromoID = (SELECT MIN(cs.SPromoID) FROM " + tbSpStr + " cs WHERE cs.CheckID = a.CheckID AND cs.CheckGoodsID = a.CheckGoodsID)");
            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);
            da.ExecuteNonQuery( sb.ToString());

        }
    }


}
