/*
 * Builds a sales-and-stock analysis table per customer, goods, color, long and size for a date
 * range, shaped by caller-chosen output columns. Calculate opens one DataAccess connection and
 * runs InitData, which turns the condition DataSet into customer and goods ID filter tables, the
 * two dates and the SELECT, GROUP BY and ORDER BY fragments. pssOpenData then creates an empty
 * staging table and calls a fixed series of methods. Each one inserts rows that fill only its own
 * measure columns, one insert per size slot S1..Sn. GetResult sums these rows into the chosen
 * columns. Every step shares the StringBuilder, the connection and the temp table names held in
 * fields, so InitData must finish before any other step, and the steps run in the order
 * pssOpenData gives.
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
    /// One instance performs a calculation: set DsCondition and UserNo, then call Calculate, which
    /// creates and disposes the connection on every call.
    /// </summary>
    public class RptZYZDLSFX
    {
        #region Field
        /// <summary>
        /// Expected to hold an OtherFilter table with rows whose ID is DateBegin and DateEnd and
        /// whose Data column holds the dates, plus an OutItem table with ParentID, FieldName,
        /// IsAllowAs, FieldCaption and IsGroup columns. CustomerFilter and GoodsFilter tables are
        /// optional.
        /// </summary>
        private DataSet _DsCondition;

        /// <summary>
        /// Read only when CustomerFilter or GoodsFilter is absent, to pick the customers and goods
        /// this user may see through RightCust and RightBrand.
        /// </summary>
        private string _UserNo;
        #endregion

        #region Public Property
        /// <summary>
        /// Write-only; Calculate reads the tables, so this must be set before that call.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion

        #region private Field
        /// <summary>
        /// Shared scratch buffer for every SQL batch; each method empties it with Length = 0 before
        /// building, so no method depends on text left by another.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// 吊牌大小个数
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();
        /// <summary>
        /// Name of the wide staging table; pssOpenData assigns it and CreateTempTable creates it.
        /// Each loader inserts separate rows with only its own measure columns set and the others
        /// null, so one key can appear on many rows until GetResult aggregates them.
        /// </summary>
        private string tbTempResult;
        /// <summary>
        /// Table with a single indexed ID column of allowed customers; every loader limits its rows
        /// with an EXISTS test against it.
        /// </summary>
        private string tbCustomerFilter;
        /// <summary>
        /// Table with a single indexed ID column of allowed Goods_No values, used the same way as
        /// the customer filter.
        /// </summary>
        private string tbGoodsFilter;
        /// <summary>
        /// Inclusive bounds for the period queries; they reach SQL as ToShortDateString literals,
        /// so only the date part counts.
        /// </summary>
        private DateTime dateBegin;
        private DateTime dateEnd;

        /// <summary>
        /// Carries three SQL fragments built in InitData: the select list, the GROUP BY clause and
        /// the ORDER BY clause.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// Every statement of one calculation runs on this single connection, which InitData
        /// creates and Calculate's finally block disposes.
        /// </summary>
        private DataAccess da;
        #endregion

        /// <summary>
        /// Opens the connection, builds both filter tables, reads the date range and turns the
        /// OutItem rows into SQL fragments; every later step relies on the fields set here.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // The connection is created and owned here rather than per call, so the temp tables
            // created by one batch can be reached by later batches on the same connection.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // Opens only if the new connection is still closed, so an already open one is not
            // opened twice.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            string tbTempFilter = String.Empty;
            // A null user number becomes empty, and single quotes are doubled so the value can sit
            // inside the SQL string literals below.
            string userNo = (_UserNo ?? string.Empty).Replace("'", "''");

            //<strreplace name="客户过滤临时表">
            tbCustomerFilter = Generic.GetTmpTableName();
            tbGoodsFilter = Generic.GetTmpTableName();
            // A supplied CustomerFilter table is uploaded first. Its first column, whatever its
            // name, is then copied into tbCustomerFilter as ID.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbTempFilter = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["CustomerFilter"]);
                sb.Length = 0;
                sb.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                sb.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", tbTempFilter);
                sb.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                // The column name is known only at run time from the procedure's output parameter,
                // so the SELECT INTO must run as dynamic SQL through EXEC.
                sb.AppendFormat("EXEC ('SELECT [' + @FirstColumnName + '] AS ID INTO [{0}] FROM [{1}]') \n", tbCustomerFilter, tbTempFilter);
            }
            else
            {
                sb.Length = 0;
                // Without a supplied filter, a customer is kept when RightCust has a row for this
                // user with its ID or with '全部', which admits every customer.
                sb.AppendLine("SELECT Customer_ID AS ID INTO " + tbCustomerFilter);
                sb.AppendLine("FROM Customer a");
                sb.AppendFormat("WHERE EXISTS (SELECT 1 FROM RightCust WHERE (Customer_ID = a.Customer_ID OR Customer_ID = '全部') AND UserNo = '{0}') \n", userNo);
            }
            // Runs whichever of the two batches was built, creating tbCustomerFilter before the
            // index statement below refers to it.
            da.ExecuteNonQuery(sb.ToString());
            //add 临时表做索引
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));
            //</strreplace>

            //<strreplace name="品牌过滤临时表">
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                // Same upload-and-copy route as the customer filter, using the GoodsFilter table
                // and writing into tbGoodsFilter.
                tbTempFilter = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["GoodsFilter"]);
                sb.Length = 0;
                sb.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                sb.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", tbTempFilter);
                sb.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                sb.AppendFormat("EXEC ('SELECT ['+ @FirstColumnName + '] AS ID INTO [{0}] FROM [{1}]') \n", tbGoodsFilter, tbTempFilter);
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("SELECT Goods_No AS ID INTO " + tbGoodsFilter);
                sb.AppendLine("FROM Goods a");
                // Without a supplied filter, a goods row is kept when RightBrand grants this user
                // its Brand or '全部'.
                sb.AppendFormat("WHERE EXISTS (SELECT 1 FROM RightBrand WHERE (Brand = a.Brand OR Brand = '全部') AND UserNo = '{0}') \n", userNo);
            }
            da.ExecuteNonQuery(sb.ToString());
            //add 临时表做索引
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            //</strreplace>

            dateBegin = Convert.ToDateTime(_DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'")[0]["Data"]);
            // Both dates come from OtherFilter rows; a missing DateBegin or DateEnd row makes the
            // [0] index throw, so the caller must supply both.
            dateEnd = Convert.ToDateTime(_DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'")[0]["Data"]);

            //<strreplace name="输出项">
            DataTable dtOutItem = _DsCondition.Tables["OutItem"];
            // Cleared first because the loop below only appends to these strings.
            outItemHelper.OutItem = "";
            outItemHelper.GroupItem = "";
            outItemHelper.OrderItem = "";

            // Each non-top row appends ", FieldName" to the select list, with an alias when
            // IsAllowAs is set. Grouped rows are also appended to the group and order lists. For
            // example, a grouped row g.Goods_No and an aliased row with caption 数量 give "
            // g.Goods_No, <field> AS [数量]" and ", g.Goods_No" for grouping.
            foreach (DataRow dr in dtOutItem.Rows)
            {
                if (dr["ParentID"].ToString() == "")
                {
                    continue;   // 顶级节点不需要处理
                }

                outItemHelper.OutItem += ", " + dr["FieldName"].ToString();
                // The caption is trimmed and bracketed, so captions with spaces or Chinese text
                // are valid column aliases.
                if (Convert.ToBoolean(dr["IsAllowAs"]))
                {
                    outItemHelper.OutItem += " AS [" + dr["FieldCaption"].ToString().Trim() + "]";
                }
                if (Convert.ToBoolean(dr["IsGroup"]))
                {
                    outItemHelper.GroupItem += ", " + dr["FieldName"].ToString();
                    outItemHelper.OrderItem += ", " + dr["FieldName"].ToString();
                }
            }

            // Remove(0, 1) strips only the leading comma, leaving a harmless leading space; an
            // empty string stays empty.
            if (outItemHelper.OutItem.Length > 0)
            {
                outItemHelper.OutItem = outItemHelper.OutItem.Remove(0, 1);
            }
            if (outItemHelper.GroupItem.Length > 0)
            {
                // When no row is grouped, GroupItem stays empty and GetResult appends a blank
                // line, so the final query has no grouping.
                outItemHelper.GroupItem = "GROUP BY " + outItemHelper.GroupItem.Remove(0, 1);
            }
            if (outItemHelper.OrderItem.Length > 0)
            {
                outItemHelper.OrderItem = "ORDER BY " + outItemHelper.OrderItem.Remove(0, 1);
            }
            //</strreplace>
        }

        /// <summary>
        /// Runs the loaders in a fixed order. The optional ones are chosen by plain substring tests
        /// on the select list: '库' adds shop stock, '零售' adds retail prices, and '上柜日期' or '销售天数'
        /// adds the first shelf date.
        /// </summary>
        private DataTable pssOpenData()
        {
            // Assigned here because every loader below inserts into this name. tbMinTinDate gets a
            // name even when GetMinTinDate does not run, and GetResult joins it only under the
            // same test.
            tbTempResult = Generic.GetTmpTableName();
            string tbMinTinDate = Generic.GetTmpTableName();

            try
            {
                string outItem = outItemHelper.OutItem;  // 复制输出项

                // Must run before any loader, since every loader inserts into this table.
                CreateTempTable();

                GetShopIN();

                GetAllCheck();

                GetCheck();

                GetCheckTwoWeeks();

                GetOrders();

                GetDelivery();


                // Stock is loaded before UpdateSize so its 'S1'..'Sn' size codes are converted
                // along with the others.
                if (outItem.Contains("库"))
                {
                    GetCStock();
                }

                // Runs after every quantity insert, so every row gets its real size label, and
                // before GetRetailPrice, whose size-level price match compares real sizes.
                UpdateSize();
                if (outItem.Contains("零售"))
                {
                    GetRetailPrice();
                }

                if (outItem.Contains("上柜日期") || outItem.Contains("销售天数"))
                {
                    GetMinTinDate(tbMinTinDate);
                }

                return GetResult(tbMinTinDate);

            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

        /// <summary>
        /// Public entry point. The finally block disposes the connection whether the calculation
        /// succeeds or throws, and the null checks cover a failure before the connection exists.
        /// </summary>
        public DataTable Calculate()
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
                    da.Connection.Dispose();
                }
            }
        }

        /// <summary>
        /// SELECT TOP 0 ... INTO creates an empty table whose column types are copied from the
        /// Check tables, with no rows. Size is varchar(10), the quantity columns take
        /// CheckGoods.Quantity's type, and the four amount columns are decimal(10,3).
        /// </summary>
        private void CreateTempTable()
        {
            sb.Length = 0;
            sb.AppendLine("select top 0 a.Customer_ID,b.Goods_No,c.ColorID,c.Long,cast('' as varchar(10)) as [Size]");
            sb.AppendLine(",b.UnitPrice as 现零售价,b.Quantity as 累计进货,b.Quantity as 累计销售数,b.Quantity as 销售数,b.DiscountPrice as 生意额,b.Quantity*b.DiscountPrice as 吊牌额");
            sb.AppendLine(",b.Quantity as 库存数,b.Quantity as 倒数第二周销售,b.Quantity as 最后一周销售");
            sb.AppendLine(",b.Quantity as 期货订货,b.Quantity as 期货出货,b.Quantity as 补货订货,b.Quantity as 补货出货,b.Quantity as 店铺库存, b.Quantity as 店铺在途库存");
            sb.AppendLine(",cast(0 as decimal(10,3)) as 期货订货额 ");
            sb.AppendLine(",cast(0 as decimal(10,3)) as 补货订货额 ");
            sb.AppendLine(",cast(0 as decimal(10,3)) as 期货出货结算额 ");
            sb.AppendLine(",cast(0 as decimal(10,3)) as 补货出货结算额 ");
            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from [Check] a ,CheckGoods b,CheckDetail c");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Fills 累计进货 with the net inflow per size slot: posted ShopTin lines count positive, and
        /// ShopTout and Dealereturn lines count negative. All three inserts for every slot go into
        /// one batch sent once, so intSizeCount = 3 gives nine INSERTs.
        /// </summary>
        private void GetShopIN()
        {
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                //ShopTin
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,[Size],累计进货)");
                sb.AppendLine("select a.TinShop,b.Goods_No,c.ColorID,c.Long");
                // The Size column temporarily holds the slot code, such as 'S2', taken from the
                // same loop index as the quantity column; UpdateSize later maps it to a real size.
                sb.AppendFormat(",'S{0}' as [Size],c.[S{0}] \n", i.ToString());
                sb.AppendLine("from ShopTin a");
                sb.AppendLine("inner join ShopTinGoods b on a.ShopTinID=b.ShopTinID");
                sb.AppendLine("inner join ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                // BETWEEN includes both ends, so documents dated on dateBegin or dateEnd are
                // counted.
                sb.AppendFormat("and a.Tin_Date between '{0}' and '{1}' \n", dateBegin.ToShortDateString(), dateEnd.ToShortDateString());
                // Null or zero slots are skipped, so each inserted row carries a real quantity.
                sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", i.ToString());


                //ShopTout
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,[Size],累计进货)");
                sb.AppendLine("select a.ToutShop,b.Goods_No,c.ColorID,c.Long");
                // Outgoing transfers are negated, so summing 累计进货 yields the net amount received.
                sb.AppendFormat(",'S{0}' as [Size],-c.[S{0}] \n", i.ToString());
                sb.AppendLine("from ShopTout a");
                sb.AppendLine("inner join ShopToutGoods b on a.ShopToutID=b.ShopToutID");
                sb.AppendLine("inner join ShopToutDetail c on b.ShopToutGoodsID=c.ShopToutGoodsID");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.ToutShop) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Tout_Date between '{0}' and '{1}' \n", dateBegin.ToShortDateString(), dateEnd.ToShortDateString());
                sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", i.ToString());


                //Dealereturn
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,[Size],累计进货)");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",'S{0}' as [Size],-c.[S{0}] \n", i.ToString());
                sb.AppendLine("from Dealereturn a");
                sb.AppendLine("inner join DealereturnGoods b on a.DealereturnID=b.DealereturnID");
                sb.AppendLine("inner join DealereturnDetail c on b.DealereturnGoodsID=c.DealereturnGoodsID");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Return_Date between '{0}' and '{1}' \n", dateBegin.ToShortDateString(), dateEnd.ToShortDateString());
                sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", i.ToString());
            }

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Loads period sales from both posted Check and CheckL documents. 销售数 is the slot
        /// quantity, 生意额 is the quantity times DiscountPrice, and 吊牌额 is the quantity times
        /// DpPriceByRetail. For example, S2 = 3, DiscountPrice 80 and DpPriceByRetail 120 give 3,
        /// 240 and 360.
        /// </summary>
        private void GetCheck()
        {
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                //调用规格范围快照表中找最近的吊牌折
                //原因是添加销售明细表可以修改吊牌价，修改后本表取的价格不变，查看吊牌销售价格是变化的，导致二者取的价格不一致，所以要通过此种方式解决
                //Check(正单)
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,[Size],销售数,生意额,吊牌额)");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",'S{0}' as [Size],c.S{0},c.S{0}*b.DiscountPrice as Amount \n", i.ToString());
                // Both price expressions share the alias Amount, which is harmless because INSERT
                // ... SELECT maps columns by position.
                sb.AppendFormat(",c.S{0}*d.DpPriceByRetail as Amount \n", i.ToString());
                sb.AppendLine("from [Check] a");
                sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
                sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
                // This inner join drops any sale line whose customer and goods have no
                // vGoodsDpPrice row.
                sb.AppendLine("INNER JOIN vGoodsDpPrice d on a.Customer_ID=d.Customer_id and b.Goods_No=d.Goods_No");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID = a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", dateBegin.ToShortDateString(), dateEnd.ToShortDateString());
                sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", i.ToString());


                //CheckL(零头)
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,[Size],销售数,生意额,吊牌额)");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",'S{0}' as [Size],c.S{0},c.S{0}*b.DiscountPrice as Amount \n", i.ToString());
                sb.AppendFormat(",c.S{0}*d.DpPriceByRetail as Amount \n", i.ToString());
                sb.AppendLine("from [CheckL] a");
                sb.AppendLine("inner join CheckLGoods b on a.CheckID=b.CheckID");
                sb.AppendLine("inner join CheckLDetail c on b.CheckGoodsID=c.CheckGoodsID");
                sb.AppendLine("INNER JOIN vGoodsDpPrice d on  a.Customer_ID=d.Customer_id and b.Goods_No=d.Goods_No");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", dateBegin.ToShortDateString(), dateEnd.ToShortDateString());
                sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", i.ToString());
            }

            da.ExecuteNonQuery(sb.ToString());
        }



        /// <summary>
        /// Fills 累计销售数 from Check and CheckL with no date condition, so it counts every posted sale
        /// up to now. The vGoodsDpPrice join only limits rows, in the same way as GetCheck.
        /// </summary>
        private void GetAllCheck()
        {
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,[Size],累计销售数 )");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",'S{0}' as [Size],c.S{0} \n", i.ToString());
                sb.AppendLine("from [Check] a");
                sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
                sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
                sb.AppendLine("INNER JOIN vGoodsDpPrice d on a.Customer_ID=d.Customer_id and b.Goods_No=d.Goods_No");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID = a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", i.ToString());


                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,[Size],累计销售数 )");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",'S{0}' as [Size],c.S{0}  \n", i.ToString());
                sb.AppendLine("from [CheckL] a");
                sb.AppendLine("inner join CheckLGoods b on a.CheckID=b.CheckID");
                sb.AppendLine("inner join CheckLDetail c on b.CheckGoodsID=c.CheckGoodsID");
                sb.AppendLine("INNER JOIN vGoodsDpPrice d on  a.Customer_ID=d.Customer_id and b.Goods_No=d.Goods_No");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", i.ToString());
            }

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Covers the 14 days from dateEnd − 13 to dateEnd and splits them at dateEnd − 7. A
        /// CheckDate on or before the split point goes to 倒数第二周销售, and a later one goes to 最后一周销售.
        /// With dateEnd as day 14, days 1–7 and days 8–14 form the two weeks. Only Check is read
        /// here, not CheckL.
        /// </summary>
        private void GetCheckTwoWeeks()
        {
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,[Size],倒数第二周销售,最后一周销售)");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",'S{0}' as [Size]", i.ToString());
                sb.AppendFormat(",case when DATEDIFF(day,a.CheckDate,'{0}')>=0 then c.S{1} else 0 end as 倒数第二周销售 \n", dateEnd.AddDays(-7).ToShortDateString(), i.ToString());
                sb.AppendFormat(",case when DATEDIFF(day,a.CheckDate,'{0}')<0 then c.S{1} else 0 end as 最后一周销售 \n", dateEnd.AddDays(-7).ToShortDateString(), i.ToString());
                sb.AppendLine("from [Check] a");
                sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
                sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", dateEnd.AddDays(-13).ToShortDateString(), dateEnd.ToShortDateString());
                sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", i.ToString());
            }

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Loads posted orders of type '期货' or '补货' in the period. The CASE expressions route each
        /// quantity and its quantity × Unitprice amount into the matching pair of columns and leave
        /// the other pair 0. For example, a 期货 line with S1 = 5 and Unitprice 100 gives 期货订货 5 and
        /// 期货订货额 500.
        /// </summary>
        private void GetOrders()
        {
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,[Size],期货订货,补货订货,期货订货额,补货订货额)");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",'S{0}' as [Size] \n", i.ToString());
                sb.AppendFormat(",case when a.[Type]='期货' then c.S{0} else 0 end as 期货订货 \n", i.ToString());
                sb.AppendFormat(",case when a.[Type]='补货' then c.S{0} else 0 end as 补货订货 \n", i.ToString());
                sb.AppendFormat(",case when a.[Type]='期货' then c.S{0} * Unitprice else 0 end as 期货订货额 \n", i.ToString());
                sb.AppendFormat(",case when a.[Type]='补货' then c.S{0} * Unitprice else 0 end as 补货订货额 \n", i.ToString());
                sb.AppendLine("from [Orders] a");
                sb.AppendLine("inner join OrderGoods b on a.OrderID=b.OrderID");
                sb.AppendLine("inner join OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
                sb.AppendLine("where a.Posted=1 and (a.[Type] ='期货' or a.[Type]='补货') ");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Order_Date between '{0}' and '{1}' \n", dateBegin.ToShortDateString(), dateEnd.ToShortDateString());
                sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", i.ToString());
            }

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Same split as GetOrders, keyed on Mode instead of Type. It covers posted deliveries
        /// whose Type is 1 or 2 in the period and fills the 出货 quantities and quantity × UnitPrice
        /// 结算额 amounts.
        /// </summary>
        private void GetDelivery()
        {
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,[Size],期货出货,补货出货,期货出货结算额,补货出货结算额)");
                sb.AppendLine("select a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",'S{0}' as [Size] \n", i.ToString());
                sb.AppendFormat(",case when a.[Mode]='期货' then c.S{0} else 0 end as 期货出货 \n", i.ToString());
                sb.AppendFormat(",case when a.[Mode]='补货' then c.S{0} else 0 end as 补货出货 \n", i.ToString());
                sb.AppendFormat(",case when a.[Mode]='期货' then c.S{0} * UnitPrice else 0 end as 期货出货结算额 \n", i.ToString());
                sb.AppendFormat(",case when a.[Mode]='补货' then c.S{0} * UnitPrice else 0 end as 补货出货结算额 \n", i.ToString());
                sb.AppendLine("from [Delivery] a");
                sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
                sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
                sb.AppendLine("where a.Posted=1 and (a.[Type] =1 or a.[Type]=2) and (a.[Mode] ='期货' or a.[Mode]='补货') ");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Delivery_Date between '{0}' and '{1}' \n", dateBegin.ToShortDateString(), dateEnd.ToShortDateString());
                sb.AppendFormat("and isnull(c.S{0},0)<>0 \n", i.ToString());
            }

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// ReCalcStockByCustomer computes stock for the filtered goods and customers as of
        /// dateEnd's date and passes the result table name back through ref. Its S1..Sn columns are
        /// then unpivoted into 店铺库存 rows, one per nonzero slot.
        /// </summary>
        private void GetCStock()
        {
            string tbStock = Generic.GetTmpTableName();
            StockHelper stockHelper = new StockHelper(da);
            stockHelper.ReCalcStockByCustomer(tbGoodsFilter, "ID", tbCustomerFilter, "ID", dateEnd.Date, ref tbStock);

            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Customer_ID,Goods_No,ColorID,Long,[Size],店铺库存)");
                sb.AppendLine("select Customer_ID,Goods_No,ColorID,Long");
                sb.AppendFormat(",'S{0}' as [Size],[S{0}] \n", i.ToString());
                sb.AppendLine("from " + tbStock);
                sb.AppendFormat("where isnull(S{0},0)<>0 \n", i.ToString());
            }

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Replaces each slot code with the goods' real size label from vGoodsSize, matching the
        /// code against FieldName per Goods_No. Rows with no matching entry keep the slot code.
        /// </summary>
        private void UpdateSize()
        {
            sb.Length = 0;
            sb.AppendLine("Update " + tbTempResult);
            sb.AppendLine("set Size=b.Size");
            sb.AppendFormat("from {0} a \n", tbTempResult);
            sb.AppendLine("inner join vGoodsSize b on a.Goods_No=b.Goods_No and a.Size=b.FieldName");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Sets 现零售价 in three passes, where a later pass overwrites an earlier one. The first pass
        /// uses the per-goods price from PriceHelper, the second uses color-level rows from the
        /// per-customer P# tables with an empty Size, and the third uses size-level rows matched on
        /// color, size and long. The most specific price found therefore wins.
        /// </summary>
        private void GetRetailPrice()
        {
            string tbGoodsCRetailPrice = Generic.GetTmpTableName();
            string tbPCustRetailPrice = Generic.GetTmpTableName();

            PriceHelper priceHelper = new PriceHelper(da);
            priceHelper.CalCustRetailPriceByGoods(tbGoodsFilter, "ID", tbCustomerFilter, "ID", ref tbGoodsCRetailPrice);

            sb.Length = 0;
            //创建零售价格临时表
            sb.AppendLine("select top 0 a.Customer_ID,b.Goods_No,c.ColorID,c.Long,cast('' as varchar(10)) as Size,b.UnitPrice");
            sb.AppendLine("into " + tbPCustRetailPrice);
            sb.AppendLine("from [Check] a,CheckGoods b,CheckDetail c");

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("select ID as Customer_ID ");
            sb.AppendLine("from " + tbCustomerFilter);

            DataTable dtCust = da.ExecuteQueryDataTable(sb.ToString());

            sb.Length = 0;
            // For each filtered customer, appends a guarded block that copies rows with a nonempty
            // ColorID from table P#<customer> only if that table exists. The ID is escaped twice:
            // quotes doubled for the string literals and ']' doubled for the bracketed table name.
            foreach (DataRow dr in dtCust.Rows)
            {
                string custId = dr[0].ToString().Trim();
                string custIdText = custId.Replace("'", "''");
                string custIdName = custId.Replace("]", "]]");
                // 暂时性物理表，供程序调用生成
                sb.AppendFormat("if Exists(select 1 from sysobjects where id=OBJECT_ID('P#{0}') and type='U') \n",
                    custIdText);
                sb.AppendLine("Begin");
                sb.AppendLine(" insert into " + tbPCustRetailPrice);
                sb.AppendFormat(" select '{0}' as Customer_ID,Goods_No,ColorID,Long,Size,UnitPrice \n", custIdText);
                sb.AppendFormat(" from [P#{0}] \n", custIdName);
                sb.AppendLine(" where ISNULL(ColorID,'')<>''");
                sb.AppendLine("end");
            }
            // With no customers the buffer is empty, and execution is skipped rather than sending
            // an empty batch.
            if (sb.Length > 0)
            {
                da.ExecuteNonQuery(sb.ToString());
            }

            sb.Length = 0;
            #region 按款零售价 中间表回冲
            // The first pass matches on Goods_No alone, so every color and size of a goods item
            // gets that price before the narrower passes run.
            sb.AppendLine("update " + tbTempResult);
            sb.AppendLine("set 现零售价=b.UnitPrice");
            sb.AppendFormat("from {0} a \n", tbTempResult);
            sb.AppendFormat("inner join {0} b on a.Goods_No=b.Goods_No \n", tbGoodsCRetailPrice);
            #endregion


            #region 季节零售价表 较按款零售价表理论上优先度更高
            sb.AppendLine("update " + tbTempResult);
            sb.AppendLine("set 现零售价=b.UnitPrice");
            sb.AppendFormat("from {0} a \n", tbTempResult);
            sb.AppendFormat("inner join {0} b on a.Goods_No=b.Goods_No and a.ColorID=b.ColorID and isnull(b.Size,'')='' \n", tbPCustRetailPrice);
            sb.AppendLine("update " + tbTempResult);
            sb.AppendLine("set 现零售价=b.UnitPrice");
            sb.AppendFormat("from {0} a \n", tbTempResult);
            sb.AppendFormat("inner join {0} b on a.Goods_No=b.Goods_No and a.ColorID=b.ColorID and a.Size=b.Size and a.Long=b.Long and isnull(b.Size,'')<>'' \n", tbPCustRetailPrice);
            #endregion

            da.ExecuteNonQuery(sb.ToString());

            // Both price helper tables are dropped through p_DropTable once the staging table has
            // its prices.
            da.ExecuteNonQuery("EXEC p_DropTable " + tbGoodsCRetailPrice);
            da.ExecuteNonQuery("EXEC p_DropTable " + tbPCustRetailPrice);
        }

        /// <summary>
        /// Stores the earliest Tin_Date per customer, goods, color and long from posted ShopTin
        /// documents with Type 1. No date range or filter table applies here, and the result is not
        /// split by size.
        /// </summary>
        private void GetMinTinDate(string tbMinTinDate)
        {
            sb.Length = 0;
            sb.AppendLine("select a.TinShop as Customer_ID,b.Goods_No,c.ColorID,c.Long,min(a.Tin_Date) as Tin_Date");
            sb.AppendLine("into " + tbMinTinDate);
            sb.AppendLine("from ShopTin a ");
            sb.AppendLine("inner join ShopTinGoods b on a.ShopTinID=b.ShopTinID");
            sb.AppendLine("inner join ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID");
            sb.AppendLine("where a.Type=1 and a.Posted=1");
            sb.AppendLine("group by a.TinShop,b.Goods_No,c.ColorID,c.Long");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Works in three steps. A totals query computes grand totals, and those totals replace
        /// #...# placeholders in the select list. The final grouped query is then written into
        /// tbResult, and tbResult is read back as the returned table.
        /// </summary>
        private DataTable GetResult(string tbMinTinDate)
        {
            string tbResult = Generic.GetTmpTableName();
            string outItem = outItemHelper.OutItem;

            sb.Length = 0;
            // 毛利汇总 is the sum of 生意额 − 销售数 × CostPrice. Because of the left join and isnull, goods
            // without a vPlan cost subtract 0. For example, 生意额 240, 销售数 3 and CostPrice 50 add
            // 90, and the outer isnull turns an empty result into 0.
            sb.AppendLine("select isnull(sum(isnull(a.生意额,0)-isnull(a.销售数*vp.CostPrice,0)),0) as 毛利汇总");
            sb.AppendLine(",isnull(sum(a.生意额),0) as 生意额汇总");
            // Adds the stock value total only when stock was loaded, matching the '库' test in
            // pssOpenData.
            if (outItem.Contains("库")) sb.AppendLine(", isnull(sum(a.店铺库存*g.UnitPrice),0) as 库存吊牌额汇总");
            sb.AppendFormat("from {0} a \n", tbTempResult);
            sb.AppendLine("inner join Goods g on g.Goods_No=a.Goods_No");
            sb.AppendLine("left join vPlan vp on vp.Goods_No=a.Goods_No");

            DataTable dtSum = da.ExecuteQueryDataTable(sb.ToString());

            // The totals are pasted into the select list as literal text, so output expressions
            // can use the grand totals as constants.
            outItem = outItem.Replace("#毛利汇总#", dtSum.Rows[0]["毛利汇总"].ToString());
            outItem = outItem.Replace("#生意额汇总#", dtSum.Rows[0]["生意额汇总"].ToString());
            // Replaced only under the same '库' test, because the totals query has that column only
            // then.
            if (outItem.Contains("库")) outItem = outItem.Replace("#库存吊牌额汇总#", dtSum.Rows[0]["库存吊牌额汇总"].ToString());

            sb.Length = 0;
            sb.AppendLine("select " + outItem);
            sb.AppendLine(" INTO " + tbResult);
            sb.AppendFormat("from {0} a \n", tbTempResult);
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine("inner join Goods g on g.Goods_No=a.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            // The first shelf date table is joined under the same substring test that decided
            // whether GetMinTinDate created it. The match uses customer, goods, color and long,
            // with no size.
            if (outItem.Contains("上柜日期") || outItem.Contains("销售天数"))
                sb.AppendFormat("left join {0} b on b.Customer_ID=a.Customer_ID and b.Goods_No=a.Goods_No and b.ColorID=a.ColorID and b.Long=a.Long \n", tbMinTinDate);
            sb.AppendLine("left join vPlan vp on vp.Goods_No=a.Goods_No");
            // Either fragment may be empty, which leaves an ungrouped or unordered query.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);

            // SELECT INTO writes the grouped rows to tbResult, and the SELECT * below returns them
            // to the caller.
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("SELECT * ");
            sb.AppendLine("FROM " + tbResult);

            return da.ExecuteQueryDataTable(sb.ToString());
        }
    }
}
