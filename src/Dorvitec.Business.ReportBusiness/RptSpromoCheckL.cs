/*
 * Builds a retail-sales and promotion analysis report from SQL Server data and returns it as a
 * paged DataSet. A caller sets DsCondition and UserNo, then calls Calculate. Calculate opens one
 * connection and reads the filters, then fills a chain of temporary tables: the filtered bill
 * lines, daily in-shop visitor counts, and the final grouped result built from the chosen output
 * columns. The shared StringBuilder and the filter fields carry state between these steps, so they
 * must run in the order Calculate uses. A size-class table is added beside the paged result before
 * the connection is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 零售单/促销分析报表相关业务类
    /// </summary>
    public class RptSpromoCheckL
    {
        #region 属性设置

        /// <summary>
        /// One buffer is reused by every SQL-building method. Each method resets it with Length = 0
        /// before use, so any text that must survive a reset has to be copied out first.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Calculate reads the optional tables CustomerFilter, GoodsFilter and OtherFilter from
        /// this DataSet, and also the table OutItem. It must be set before Calculate, or InitData
        /// fails with a NullReferenceException on the Tables access.
        /// </summary>
        DataSet _DsCondition;
        /// <summary>
        /// 设置统计数据的条件
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// Passed to the rights-based customer and goods filters, so the report only covers the
        /// data this operator may see.
        /// </summary>
        string _UserNo;
        /// <summary>
        /// 设置操作员id
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        //单据日期
        DateTime dtCheckDateBegin = Convert.ToDateTime("1900-01-01");
        /// <summary>
        /// These declared defaults never reach a query: InitData overwrites all six date and time
        /// fields with MinValue/MaxValue before it reads OtherFilter.
        /// </summary>
        DateTime dtCheckDateEnd = Convert.ToDateTime("2999-12-31");

        //审核日期
        DateTime dtPostedDateBegin = Convert.ToDateTime("1900-01-01");
        DateTime dtPostedDateEnd = Convert.ToDateTime("2999-12-31");

        //营业时间
        DateTime dtCheckTimeBegin = Convert.ToDateTime("1900-01-01 00:00:00");
        DateTime dtCheckTimeEnd = Convert.ToDateTime("1900-01-01 23:59:59");

        //审核
        int intPosted = 0;

        //单据号
        string checkID = string.Empty;

        //审核人
        string postUser = string.Empty;

        //尺码数量
        int intSizeCount = Commons.GetSizeCount();

        //输出项
        OutItemHelper outItemHelper = new OutItemHelper();

        #endregion

        #region 数据初始化

        /// <summary>
        /// The two filter fields hold the names of the tables returned by the rights filters.
        /// goodsTable and customerTable are indexed single-column copies of them, which GetBillData
        /// uses in its EXISTS checks.
        /// </summary>
        string tbGoodsFilter;
        string tbCustomerFilter;
        string goodsTable;
        string customerTable;

        /// <summary>
        /// Every statement in the report runs on this one manually managed connection, from
        /// InitData until the finally block in Calculate closes it.
        /// </summary>
        DataAccess da;


        /// <summary>
        /// 数据初始化
        /// </summary>
        void InitData()
        {
            // ManualConnection with an explicit connection keeps the same session open across all
            // the temp-table statements that follow, instead of opening and closing once per call.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // With no CustomerFilter table, null is passed, and the result then depends only on
            // the operator's rights.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            else
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            customerTable = Generic.GetTmpTableName();
            // The ID column is copied into a new table as Customer_ID and indexed. That lets the
            // EXISTS subquery in GetBillData match on A.Customer_ID with an index seek.
            da.ExecuteNonQuery(string.Format("SELECT ID AS Customer_ID INTO [{0}] FROM [{1}]", customerTable, tbCustomerFilter));
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [Customer_ID] ON [{0}](Customer_ID ASC) ON [PRIMARY]", customerTable));
            // The same copy-and-index step is done for goods, giving a Goods_No column that the
            // bill query's EXISTS on B.Goods_No checks against.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            else
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            goodsTable = Generic.GetTmpTableName();
            da.ExecuteNonQuery(string.Format("SELECT ID AS Goods_No INTO [{0}] FROM [{1}]", goodsTable, tbGoodsFilter));
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [Goods_No] ON [{0}](Goods_No ASC) ON [PRIMARY]", goodsTable));

            //单据日期
            dtCheckDateBegin = DateTime.MinValue;
            dtCheckDateEnd = DateTime.MaxValue;

            //审核日期
            dtPostedDateBegin = DateTime.MinValue;
            dtPostedDateEnd = DateTime.MaxValue;

            //营业时间
            dtCheckTimeBegin = DateTime.MinValue;
            dtCheckTimeEnd = DateTime.MaxValue;

            // After the reset just above, MinValue and MaxValue mean "no bound". Any key missing
            // from OtherFilter leaves its bound open, and GetBillData skips that condition.
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] drs;
                // Rows are matched by their ID key, and only the first match's Data value is used.
                // Duplicate keys are ignored.
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckDateBegin'");
                if (drs.Length > 0)
                {
                    // Convert.ToDateTime throws FormatException on an empty or unparseable Data
                    // string. InitData runs outside pssOpenData's try, so that exception reaches
                    // the caller unwrapped.
                    dtCheckDateBegin = Convert.ToDateTime(drs[0]["Data"].ToString());
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckDateEnd'");
                if (drs.Length > 0)
                {
                    dtCheckDateEnd = Convert.ToDateTime(drs[0]["Data"].ToString());
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedDateBegin'");
                if (drs.Length > 0)
                {
                    dtPostedDateBegin = Convert.ToDateTime(drs[0]["Data"].ToString());
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedDateEnd'");
                if (drs.Length > 0)
                {
                    dtPostedDateEnd = Convert.ToDateTime(drs[0]["Data"].ToString());
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckTimeBegin'");
                if (drs.Length > 0)
                {
                    dtCheckTimeBegin = Convert.ToDateTime(drs[0]["Data"].ToString());
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckTimeEnd'");
                if (drs.Length > 0)
                {
                    dtCheckTimeEnd = Convert.ToDateTime(drs[0]["Data"].ToString());
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Posted'");
                if (drs.Length > 0)
                {
                    // The Data value is parsed as a 16-bit integer. Only 0 and 1 change the query
                    // in GetBillData; when the Posted key is absent, the field keeps its default
                    // of 0.
                    intPosted = Convert.ToInt16(drs[0]["Data"].ToString());
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'CheckID'");
                if (drs.Length > 0)
                {
                    // Stored unescaped here. GetBillData doubles any single quotes when it puts
                    // the value into SQL.
                    checkID = drs[0]["Data"].ToString();
                }
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostUser'");
                if (drs.Length > 0)
                {
                    postUser = drs[0]["Data"].ToString();
                }
            }

            // Supplies the SELECT list, grouping and ordering text that GetResult pastes into the
            // final query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }



        #endregion

        /// <summary>
        /// 返回分页数据集
        /// </summary>
        public DataSet Calculate()
        {
            try
            {
                // InitData must run first, because it opens da and fills every filter field that
                // pssOpenData reads.
                InitData();

                return pssOpenData();
            }
            finally
            {
                // Runs on success and on failure alike. If InitData throws after creating da, the
                // connection opened so far is still closed here.
                if (da != null) da.Close();
            }
        }

        /// <summary>
        /// 统计和提供数据
        /// </summary>
        private DataSet pssOpenData()
        {
            // The result, bill and in-shop-count steps each get their own generated table name.
            // These names are then passed between the steps in the order below.
            string tbResult = Generic.GetTmpTableName();


            string tbBillData = Generic.GetTmpTableName();

            string tbCountInShop = Generic.GetTmpTableName();

            string Cy_ID = Generic.GetTmpTableName();

            DataSet myDataSet = null;
            try
            {
                // Order matters: GetResult reads from both tables created by the two preceding
                // calls.
                GetBillData(tbBillData);

                GetCountInShop(tbCountInShop);


                GetResult(tbResult, tbBillData, tbCountInShop);


                // The size table is built from the rights-filtered goods table name, not from the
                // result.
                DataTable dt = Generic.GetSizeTable(da, tbGoodsFilter);

                myDataSet = Generic.BuildPageDataTable(da, tbResult);
            
                // A DataTable can belong to only one DataSet, and Tables.Add throws
                // ArgumentException otherwise. So the table is detached from any owner first and
                // renamed to SizeClass.
                if (dt.DataSet != null) { dt.DataSet.Tables.Remove(dt); }
                dt.TableName = "SizeClass";
                myDataSet.Tables.Add(dt);
                // Marks every row in the returned set as unchanged, so callers see no pending row
                // states.
                myDataSet.AcceptChanges();
 
                return myDataSet;
            }
            catch (Exception ex)
            {
                // Any failure in the steps above reaches the caller wrapped with this message, and
                // the original exception is kept as InnerException.
                throw new Exception("统计数据失败!", ex);
            }
        }

        /// <summary>
        /// 获取单据数据
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            // Builds the bill WHERE fragment from the filter fields, then uses it in a SELECT
            // INTO. The fragment is made of lines that each start with AND. The aliases A and B
            // inside the fragment refer to CheckL and CheckLGoods in the main query.
            string strWhere = string.Empty;
            sb.Length = 0;
            // These two conditions are always added, so only customers and goods that passed the
            // rights filters appear.
            sb.AppendLine(string.Format(" AND EXISTS(SELECT 1 FROM {0} WHERE Customer_ID = A.Customer_ID)", customerTable));
            sb.AppendLine(string.Format(" AND EXISTS(SELECT 1 FROM {0} WHERE Goods_No = B.Goods_No)", goodsTable));

            //单据日期
            if (dtCheckDateBegin != DateTime.MinValue && dtCheckDateBegin != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND A.CheckDate >= '{0}'", dtCheckDateBegin.ToString("yyyy-MM-dd")));
            // Only the date part is sent. For example, a CheckDateEnd of 2000-03-05 14:00 becomes
            // A.CheckDate <= '2000-03-05'. Each bound is added on its own, so a begin date alone
            // gives an open-ended range.
            if (dtCheckDateEnd != DateTime.MinValue && dtCheckDateEnd != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND A.CheckDate <= '{0}'", dtCheckDateEnd.ToString("yyyy-MM-dd")));

            //审核日期
            if (dtPostedDateBegin != DateTime.MinValue && dtPostedDateBegin != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND A.PostedDate >= '{0}'", dtPostedDateBegin.ToString("yyyy-MM-dd")));
            if (dtPostedDateEnd != DateTime.MinValue && dtPostedDateEnd != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND A.PostedDate <= '{0}'", dtPostedDateEnd.ToString("yyyy-MM-dd")));

            //营业时间
            if (dtCheckTimeBegin != DateTime.MinValue && dtCheckTimeBegin != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND CONVERT(varchar(8),a.CheckTime,108)>='{0}'", dtCheckTimeBegin.ToString("HH:mm:ss")));
            // Style 108 turns CheckTime into a zero-padded hh:mi:ss string, so a plain string
            // comparison orders the times correctly. For example, '09:30:00' >= '08:00:00' holds.
            // The date part of CheckTime is ignored.
            if (dtCheckTimeEnd != DateTime.MinValue && dtCheckTimeEnd != DateTime.MaxValue)
                sb.AppendLine(string.Format(" AND CONVERT(varchar(8),a.CheckTime,108)<='{0}'", dtCheckTimeEnd.ToString("HH:mm:ss")));

            //审核情况
            switch (intPosted)
            {
                // 0 keeps only unposted bills and 1 only posted ones, with a NULL Posted counted
                // as 0. Any other value adds no condition and keeps both.
                case 0://未审核
                    sb.AppendLine(" AND ISNULL(A.Posted,0) = 0 ");
                    break;
                case 1://已审核
                    sb.AppendLine(" AND ISNULL(A.Posted,0) = 1 ");
                    break;
            }

            //单据编号
            if (!string.IsNullOrEmpty(checkID))
                sb.AppendLine(string.Format(" AND A.CheckID LIKE '%{0}%'", checkID.Replace("'", "''")));

            //审核人
            if (!string.IsNullOrEmpty(postUser))
                sb.AppendLine(string.Format(" AND A.PostUser LIKE '%{0}%'", postUser.Replace("'", "''")));

            // The fragment must be copied out here because the next step resets sb. CheckID and
            // PostUser filters are substring matches through LIKE '%…%', with single quotes
            // doubled.
            strWhere = sb.ToString();

            try
            {
                sb.Length = 0;
                // Joins the bill header, goods lines and detail rows, so each output row is one
                // header/goods/color/length combination.
                sb.AppendLine("select a.CheckID,a.Manual_ID,a.Customer_Id ,a.[CheckDate],a.CheckTime,a.MachineId");
                sb.AppendLine(",a.Weather,a.Temperature1,a.Temperature2,a.ClassName,a.Vip_Card");
                sb.AppendLine(",a.[Input_Date],a.Operator,a.[PostedDate],a.Postuser,a.JiZhang ,a.JzOperator");
                sb.AppendLine(",cast(a.Remark as varchar(200)) as Remark");
                sb.AppendLine(",b.Goods_no,c.[ColorID],c.[Long],b.[Status],b.BusiManID,b.Pre_DiscountPrice");
                sb.AppendLine(",b.[UnitPrice],b.DiscountPrice ,b.[BalancePrice]");
                sb.AppendLine(",b.[NotTaxPrice],b.TaxRate,b.CostPrice,b.CompanyCostPrice ");
                // SizeField supplies the per-size columns and a Quantity expression, both built
                // from the detail table c for the configured size count.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                // SELECT INTO creates tbBillData, so the table must not already exist.
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM [CheckL] a ");
                sb.AppendLine("INNER JOIN CheckLGoods b ON a.CheckID=b.CheckID");
                sb.AppendLine("INNER JOIN CheckLDetail c on b.CheckGoodsID=c.CheckGoodsID");
                // The 1=1 lets every line of strWhere begin with AND, even when it holds only the
                // two EXISTS checks.
                sb.AppendLine("where 1=1");
                sb.AppendLine(strWhere);
                // This list must match the non-aggregated SELECT columns above, including the
                // identical cast of Remark. A column added to one list without the other makes the
                // statement fail.
                sb.AppendLine("group by a.CheckID,a.Manual_ID,a.Customer_Id ,a.[CheckDate],a.CheckTime,a.MachineId");
                sb.AppendLine(",a.Weather,a.Temperature1,a.Temperature2,a.ClassName,a.Vip_Card");
                sb.AppendLine(",a.[Input_Date],a.Operator,a.[PostedDate],a.Postuser,a.JiZhang ,a.JzOperator");
                sb.AppendLine(",cast(a.Remark as varchar(200))");
                sb.AppendLine(",b.Goods_no,c.[ColorID],c.[Long],b.[Status],b.BusiManID");
                sb.AppendLine(",b.[UnitPrice],b.DiscountPrice ,b.[BalancePrice]");
                sb.AppendLine(",b.[NotTaxPrice],b.TaxRate,b.CostPrice,b.CompanyCostPrice,b.Pre_DiscountPrice ");
                // A failure here is wrapped with its own message and then wrapped again by
                // pssOpenData.
                da.ExecuteNonQuery(sb.ToString());
            }
            catch (Exception ex)
            {
                // Both the new message and the original exception are kept through InnerException.
                throw new Exception("获取单据数据失败!", ex);
            }
        }

        /// <summary>
        /// 获取客户当日总进店人数
        /// </summary>
        private void GetCountInShop(string tbCountInShop)
        {
            // Counts InShopCount rows per customer per calendar day across the whole table. The
            // customer and date filters are not applied here; the later left join only picks up
            // days that match bill rows.
            sb.Length = 0;
            sb.AppendLine("SELECT Customer_ID");
            // Style 23 gives yyyy-mm-dd, and the cast back to datetime sets the time to midnight.
            // For example, a count taken at 2001-07-09 15:42 falls under 2001-07-09 00:00, so
            // every visit that day is counted together.
            sb.AppendLine(",Cast(Convert(varchar,InshopCountDate,23) as datetime) AS CheckDate");
            // COUNT on the column counts only rows where InshopCountDate is not NULL.
            sb.AppendLine(",count(InshopCountDate) ISCount ");
            sb.AppendLine("into " + tbCountInShop);
            sb.AppendLine("FROM InShopCount ");
            sb.AppendLine("GROUP BY Customer_ID,Cast(Convert(varchar,InshopCountDate,23) as datetime)");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获取查询结果
        /// </summary>
        private void GetResult(string tbResult, string tbBillData, string tbCountInShop)
        {
            // The three strings come from the OutItem table. inItem becomes the SELECT list, and
            // the grouping and ordering text is appended after all the joins.
            string inItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;

            //尺码明细项
            if (inItem.Contains("#尺码#"))
            {
                // The #尺码# placeholder expands to the per-size columns, using the alias a, which
                // here is the bill temp table.
                inItem = inItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            }

            sb.Length = 0;
            sb.AppendFormat("select {0} \n", inItem);
            // MIN gives one size class per output group even when the rows come from different
            // goods. This keeps the extra column valid under whatever grouping groupItem adds.
            sb.AppendLine("  , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendFormat("into {0} \n", tbResult);
            // The inner joins below drop any bill row that has no match in Goods, vGoodsColor,
            // Customer or vGoodsDpPrice for its customer and goods.
            sb.AppendFormat("from {0} a \n", tbBillData);
            sb.AppendLine("inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine("inner join vGoodsDpPrice vdp on vdp.Customer_ID=a.Customer_ID and vdp.Goods_No=a.Goods_No");
            sb.AppendLine("left join vPlan vp on vp.Goods_No=a.Goods_No");
            // Joined on both customer and CheckDate. A bill row only gets a count when its
            // CheckDate equals that day's midnight value from GetCountInShop.
            sb.AppendFormat("left join {0} ic on ic.Customer_ID=a.Customer_ID and ic.CheckDate=a.CheckDate \n", tbCountInShop);
            sb.AppendLine("left join BuisnessMan bm on bm.BuisnessManID=a.BusiManID ");
            // The block appended after this joins each bill's promotions, their type, and a
            // derived XX.选项 string. For each promotion, the string joins labels for properties
            // stored with value '1'. For example, ONLYVIP and CantExchange set gives
            // '只能参加会员,不能积分换购,'. A label whose property is not set becomes '' through ISNULL. Each
            // inner subquery and the outer GROUP BY yield one row per promotion.
            sb.AppendLine("left join CustomerVip VIP on VIP.VIP=a.VIP_Card");
            //追加
            sb.AppendLine("LEFT JOIN dbo.CheckSPromoEx CS ON A.CheckID=CS.CheckID\r\n" +
                          "                            LEFT JOIN dbo.SPromoEx sp ON CS.SPromoID=sp.SPromoID\r\n" +
                          "                            LEFT JOIN SPromoExType ST ON SP.SPromoTypeID=ST.SPromoTypeID\r\n" +
                          "                            LEFT JOIN \r\n" +
                          "                                    (\r\n" +
                          "                                    SELECT a.SPROMOID\r\n" +
                          "                                    ,ISNULL(B.只能参加会员,'')\r\n" +
                          "                                    +ISNULL(C.会员不折扣,'')\r\n" +
                          "                                    +ISNULL(d.会员不积分,'')\r\n" +
                          "                                    +ISNULL(e.不能积分换购,'')\r\n" +
                          "                                    +ISNULL(f.不能使用储值卡,'') 选项\r\n" +
                          "                                    FroM SPromoExProp A\r\n" +
                          "                                    LEFT JOIN \r\n" +
                          "                                    (\r\n" +
                          "                                    SELECT spromoid,\r\n" +
                          "                                           '只能参加会员,' 只能参加会员 \r\n" +
                          "                                             FROM dbo.SPromoExProp\r\n" +
                          "                                           WHERE value='1' AND  NAME ='ONLYVIP'\r\n" +
                          "                                           GROUP BY SPromoID\r\n" +
                          "                                    )B ON A.SPROMOID=B.SPROMOID \r\n" +
                          "                                    LEFT JOIN \r\n" +
                          "                                    (\r\n" +
                          "                                    SELECT spromoid,\r\n" +
                          "                                           '会员不折扣,' 会员不折扣 \r\n" +
                          "                                             FROM dbo.SPromoExProp\r\n" +
                          "                                           WHERE value='1' AND  NAME ='VipNotDiscount'\r\n" +
                          "                                           GROUP BY SPromoID\r\n" +
                          "                                    )c ON A.SPROMOID=c.SPROMOID \r\n" +
                          "                                    LEFT JOIN \r\n" +
                          "                                    (\r\n" +
                          "                                    SELECT spromoid,\r\n" +
                          "                                           '会员不积分,' 会员不积分 \r\n" +
                          "                                             FROM dbo.SPromoExProp\r\n" +
                          "                                           WHERE value='1' AND  NAME ='VipNotIntegral'\r\n" +
                          "                                           GROUP BY SPromoID\r\n" +
                          "                                    )d ON A.SPROMOID=d.SPROMOID \r\n" +
                          "                                    LEFT JOIN \r\n" +
                          "                                    (\r\n" +
                          "                                    SELECT spromoid,\r\n" +
                          "                                           '不能积分换购,' 不能积分换购 \r\n" +
                          "                                             FROM dbo.SPromoExProp\r\n" +
                          "                                           WHERE value='1' AND  NAME ='CantExchange'\r\n" +
                          "                                           GROUP BY SPromoID\r\n" +
                          "                                    )e ON A.SPROMOID=e.SPROMOID \r\n" +
                          "                                    LEFT JOIN \r\n" +
                          "                                    (\r\n" +
                          "                                    SELECT spromoid,\r\n" +
                          "                                           '不能使用储值卡,' 不能使用储值卡 \r\n" +
                          "                                             FROM dbo.SPromoExProp\r\n" +
                          "                                           WHERE value='1' AND  NAME ='CantUseValueCard'\r\n" +
                          "                                           GROUP BY SPromoID\r\n" +
                          "                                    )f ON A.SPROMOID=f.SPROMOID \r\n" +
                          "                                    GROUP BY A.SPromoID\r\n" +
                          "                                    ,ISNULL(B.只能参加会员,'')\r\n" +
                          "                                    +ISNULL(C.会员不折扣,'')\r\n" +
                          "                                    +ISNULL(d.会员不积分,'')\r\n" +
                          "                                    +ISNULL(e.不能积分换购,'')\r\n" +
                          "                                    +ISNULL(f.不能使用储值卡,'')\r\n" +
                          "                                    ) XX ON XX.SPROMOID=CS.SPromoID\r\n" +
                          "                            \r\n" +
                          "                           ");
            // groupItem and orderItem are pasted in verbatim with no WHERE between them, so they
            // must be complete clauses that fit after the last join.
            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);
            // Creates tbResult through SELECT INTO. pssOpenData then reads it for paging.
            da.ExecuteNonQuery(sb.ToString());
        }
    }
}
