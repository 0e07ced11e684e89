/*
 * Builds a month-by-month pivot report of posted Check and Checkl quantities and amounts per
 * customer, goods, color and Long, limited by customer filters, goods filters and a date range.
 * Calculate runs InitData, which opens a manually held connection, creates and indexes the
 * customer and goods filter tables, reads DateBegin and DateEnd, and loads the output columns.
 * pssOpenData then calls GetCheckData, which fills tbCheck with monthly totals. CheckData must run
 * next, because it sets the flags that GetResult uses to choose measures. GetResult builds and
 * executes dynamic SQL that turns each month into columns, adds total columns, writes tbMain and
 * returns it paged.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;

using Torvoza.Common.Dal;
namespace Dorvitec.Business.ReportBusiness
{
    public class Rptyxsgz
    {
        /// <summary>
        /// Opened in InitData, shared by every later step and closed only in pssOpenData.
        /// </summary>
        private DataAccess da;
        private DataSet _DsCondition = null;
        private string _UserNo = null;

        /// <summary>
        /// Name of the table of allowed Goods_No values; its ID column is indexed in InitData.
        /// </summary>
        private string tbGoodsFilter;
        private string tbCustomerFilter;
        private string tbWarehouseFilter;

        /// <summary>
        /// Filled from OtherFilter; when no matching row exists, the field keeps DateTime's default
        /// value.
        /// </summary>
        private DateTime _DateBegin;
        private DateTime _DateEnd;
        private OutItemHelper outItemHelper = new OutItemHelper();

        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Read when the object is built; passed to SizeField.GetSizeAddField with prefix "c.",
        /// whose result becomes the Quantity expression.
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        private void InitData()
        {
            //实例化数据访问库
            da = new DataAccess();
            // Manual control keeps one connection open across all the statements in InitData,
            // GetCheckData and GetResult.
            da.ManualConnection = true; //手工控制连接
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //生成此次执行用到的临时表
           

            //2.客户过虑
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            //3.商品过虑
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the goods filter's ID column for the EXISTS test on b.Goods_No.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //4.其它过虑
            DataRow[] rows;
            // OtherFilter is read here without a Contains check, so DsCondition must carry that
            // table.
            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (rows.Length > 0)
            {
                // Convert.ToDateTime parses the text with the current culture.
                _DateBegin = Convert.ToDateTime(rows[0]["Data"].ToString());
            }
            rows = null;
            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (rows.Length > 0)
            {
                _DateEnd = Convert.ToDateTime(rows[0]["Data"].ToString());
            }

            //5.需要输出字段
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            //初始化数据
            this.InitData();
            return this.pssOpenData();
        }

        private DataSet pssOpenData()
        {

            // Temporary table that GetCheckData fills with monthly totals and GetResult reads.
            string tbCheck = Generic.GetTmpTableName();
            GetCheckData(tbCheck);
            // Must come before GetResult, which branches on the isHas flags this sets.
            CheckData();
            DataSet ds = GetResult(tbCheck);
            da.Close();
            da.ManualConnection = false;
            ds.AcceptChanges();
            return ds;
        }

        private void GetCheckData(string tbCheck)
        {
            // Holds the UNION ALL of raw Check and Checkl detail rows before they are summed.
            string tbSend = Generic.GetTmpTableName();
            string tbb = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select * into " + tbSend);
            sb.AppendLine("from (");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                // Turns CheckDate into a year-month label; STR pads the month to width 2 and the
                // space becomes 0, so month 3 becomes 03.
                sb.AppendLine(",cast(DatePart(year,CheckDate) as varchar(4))+'年'+ REPLACE(STR(DATEPART(MONTH, CheckDate),2),' ','0') +'月' as CheckDate");
                // AppendFormat adds no line break, but the next line starts with a comma, so the
                // SQL stays valid.
                sb.AppendFormat(",{0} as Quantity", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendLine(",b.UnitPrice,b.DiscountPrice,b.Pre_DiscountPrice");
                sb.AppendLine("from [check] a");
                sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
                sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
                // Only posted documents with an empty or NULL RetailOrderID are taken.
                sb.AppendLine("where a.Posted=1 AND ISNULL(A.RetailOrderID,'') = ''");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                // BETWEEN includes both ends; the dates are written in the current culture's short
                // format and parsed by SQL Server.
                sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                // UNION ALL keeps duplicate rows, so identical lines from Check and Checkl are
                // both counted.
                sb.AppendLine("Union All");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine(",cast(DatePart(year,CheckDate) as varchar(4))+'年'+ REPLACE(STR(DATEPART(MONTH, CheckDate),2),' ','0') +'月' as CheckDate");
                sb.AppendFormat(",{0} as Quantity", SizeField.GetSizeAddField(intSizeCount, "c."));
                sb.AppendLine(",b.UnitPrice,b.DiscountPrice,b.Pre_DiscountPrice");
                sb.AppendLine("from [Checkl] a");
                sb.AppendLine("inner join ChecklGoods b on a.CheckID=b.CheckID");
                sb.AppendLine("inner join ChecklDetail c on b.CheckGoodsID=c.CheckGoodsID");
                sb.AppendLine("where a.Posted=1 AND ISNULL(A.RetailOrderID,'') = ''");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
            sb.AppendLine(") as a");
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            // Groups by the prices as well as the keys, so one item sold at two discount prices in
            // a month gives two rows.
            sb.AppendLine("select a.Customer_ID,a.Goods_No,a.ColorID,a.Long,a.CheckDate,a.DiscountPrice,a.Pre_DiscountPrice");
            sb.AppendLine(",sum(a.Quantity) as Quantity");
            // Each amount is quantity times price; for example, Quantity 3 and UnitPrice 100 give
            // UnitAmount 300.
            sb.AppendLine(",sum(a.Quantity*a.UnitPrice) as UnitAmount");
            sb.AppendLine(",sum(a.Quantity*a.DiscountPrice) as DiscountAmount");
            sb.AppendLine(",sum(a.Quantity*vdp.OriginalDpPrice) as DpAmount");
            sb.AppendLine(",sum(a.Quantity*vdp.DpPriceByRetail) as QdDpAmount");
            sb.AppendLine(",sum(a.Quantity * a.Pre_DiscountPrice) as Pre_DiscountPriceAmount");
            sb.AppendLine("into " + tbCheck);
            sb.AppendFormat("from {0} a \n",tbSend);
            // The inner join drops any row whose goods and customer pair has no entry in
            // vGoodsDpPrice.
            sb.AppendLine("inner join vGoodsDpPrice vdp on vdp.Goods_No=a.Goods_No and vdp.Customer_ID=a.Customer_ID");
            sb.AppendLine("group by a.Customer_ID,a.Goods_No,a.ColorID,a.Long,a.CheckDate,a.DiscountPrice,a.Pre_DiscountPrice");
            sb.AppendLine("order by CheckDate");
            da.ExecuteNonQuery(sb.ToString());
        }

        private DataSet GetResult(string tbCheck)
        {
            string tbMain = Generic.GetTmpTableName();
            string outItem = outItemHelper.OutItem;
            #region 替换字段
            // Removes the measure tokens from the column list and folds the leftover comma pairs,
            // so "a, #数量#, b" becomes "a, , b" and then "a, b".
            outItem = outItem.Replace("#渠道吊牌额#", "");
            outItem = outItem.Replace(" ,,", ",");
            outItem = outItem.Replace("#吊牌额#", "");
            outItem = outItem.Replace(", ,", ",");
            outItem = outItem.Replace("#生意额#", "");
            outItem = outItem.Replace(", ,", ",");
            outItem = outItem.Replace("#数量#", "");
            outItem = outItem.Replace(", ,", ",");
            outItem = outItem.Replace("#零售额#", "");
            outItem = outItem.Replace(", ,", ",");
            #endregion
            // After trimming, a lone comma means no real columns remain.
            outItem = outItem.Trim();
            if (outItem == ",")
            {
                outItem = "";
            }
            if (outItem.Length > 0)
            {
                // The trailing comma is dropped and a leading ", " is added, so the list can
                // follow catchCol directly.
                if (outItem[outItem.Length - 1] == ',') outItem = outItem.Remove(outItem.Length - 1);
                if (outItem[0] != ',')
                {
                    outItem = ", " + outItem;
                }
            }
            sb.Length = 0;
            // The SELECT runs once per checkdate group, appending that month's column expressions
            // to @s in checkdate order.
            sb.AppendLine("declare @s varchar(max)");
            sb.AppendLine("set @s=''");
            sb.AppendLine("Select @s=@s");
            string totalColumns = "";
            if (isHasQuantity)
            {
                // For each month this adds a column named month$数量 that sums Quantity only for
                // rows of that month; quotename with '''' writes the month as a quoted literal.
                sb.AppendLine("+','+quotename(checkdate+'$数量')+'=sum(case when [checkdate]='+quotename(checkdate,'''')+' then Quantity else 0 end) '+char(13)");
                // Each enabled measure also gets a total over all months, with NULLs treated as 0.
                totalColumns += ",sum(ISNULL(Quantity,0)) 合计$数量";
            }
            if (isHasDiscountAmount)
            {
                sb.AppendLine("+','+quotename(checkdate+'$生意额')+'=sum(case when [checkdate]='+quotename(checkdate,'''')+' then DisCountAmount else 0 end)' +char(13) ");
                totalColumns += ",sum(ISNULL(DisCountAmount,0)) 合计$生意额";
            }
            if (isHasUnitAmount)
            {
                sb.AppendLine("+','+quotename(checkdate+'$零售额')+'=sum(case when [checkdate]='+quotename(checkdate,'''')+' then UnitAmount else 0 end) '+char(13)");
                totalColumns += ",sum(ISNULL(UnitAmount,0)) 合计$零售额";
            }
            if (isHasDpAmount)
            {
            sb.AppendLine("+','+quotename(checkdate+'$吊牌额')+'=sum(case when [checkdate]='+quotename(checkdate,'''')+' then DpAmount else 0 end)' +char(13)");
                totalColumns += ",sum(ISNULL(DpAmount,0)) 合计$吊牌额";
            }
            if (isHasQdDpAmount)
            {
            sb.AppendLine("+','+quotename(checkdate+'$渠道吊牌额')+'=sum(case when [checkdate]='+quotename(checkdate,'''')+' then QdDpAmount else 0 end)' +char(13) ");
                totalColumns += ",sum(ISNULL(QdDpAmount,0)) 合计$渠道吊牌额";
            }

            // Ends the concatenated expression with an empty string.
            sb.AppendLine("+''");
            sb.AppendFormat("from {0} group by checkdate \n", tbCheck);
            sb.AppendLine(" order by checkdate");

            // The empty catchCol column gives the dynamic SELECT a first column, so outItem, @s
            // and totalColumns, which all start with a comma, can follow; quotes in
            // ISNULL(g.Category2,'') are doubled because the text sits inside the exec string
            // literal.
            sb.AppendFormat("exec('select '''' as [catchCol] {0} '+@s+' {1} ", outItem.Replace("ISNULL(g.Category2,'')", "ISNULL(g.Category2,'''')"), totalColumns);
            sb.AppendFormat("into {0} ", tbMain);
            sb.AppendFormat("from {0} a ", tbCheck);
            // Customer ct, Goods g and vGoodsColor vgc are available to the output expressions;
            // these inner joins drop rows that have no match.
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID ");
            sb.AppendLine("inner join Goods g on g.Goods_No=a.Goods_No ");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            // The grouping and ordering clauses get the same quote doubling because they also sit
            // inside the exec literal.
            sb.AppendFormat("{0} ", outItemHelper.GroupItem.Replace("ISNULL(g.Category2,'')", "ISNULL(g.Category2,'''')"));
            sb.AppendFormat("{0}')", outItemHelper.OrderItem.Replace("ISNULL(g.Category2,'')", "ISNULL(g.Category2,'''')"));

            da.ExecuteNonQuery(sb.ToString());
            // Drops the placeholder column so that only report columns reach the DataSet.
            da.ExecuteNonQuery(string.Format("alter table {0} drop column [catchCol]", tbMain));

            //构建分页用的DataSet
            DataSet ds;
            ds = Generic.BuildPageDataTable(da, tbMain);

            return ds;
        }

        /// <summary>
        /// Set by CheckData from the tokens in OutItem and read by GetResult to pick the pivot
        /// measures.
        /// </summary>
        bool isHasQdDpAmount = false;
        bool isHasDpAmount = false;
        bool isHasDiscountAmount = false;
        bool isHasQuantity = false;
        bool isHasUnitAmount = false;
        /// <summary>
        /// Always returns true; pssOpenData does not use the value.
        /// </summary>
        private bool CheckData()
        {
            string fields = outItemHelper.OutItem;
            // Each token maps to one measure: #渠道吊牌额# to QdDpAmount, #吊牌额# to DpAmount, #生意额# to
            // DisCountAmount, #数量# to Quantity and #零售额# to UnitAmount.
            isHasQdDpAmount = fields.Contains("#渠道吊牌额#");
            isHasDpAmount = fields.Contains("#吊牌额#");
            isHasDiscountAmount = fields.Contains("#生意额#");
            isHasQuantity = fields.Contains("#数量#");
            isHasUnitAmount = fields.Contains("#零售额#");
            return true;
        }
    }
}
