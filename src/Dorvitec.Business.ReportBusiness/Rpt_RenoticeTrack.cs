/*
 * Builds a report that follows return notices (Renotice) through the dealer returns (Dealereturn)
 * and return receipts (PuReceipt with Type 3) recorded against them, with quantities and amounts
 * per size. The caller sets DsCondition and UserNo, then calls Calculate. Calculate runs InitData,
 * which opens a connection and resolves the permission filters, the size layout flag and the
 * output items, and then runs pssOpenData. pssOpenData stages each bill kind into its own ##
 * temporary table and left-joins them on notice, goods, colour and Long. It then fills the
 * caller's output template and selects the result into a result table, returning that data
 * followed by a size table named SizeClass.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;

using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
	/// <summary>
	/// Per-run state lives in fields. InitData reassigns da, the filter table names, IsSizeVertical
	/// and outItemHelper on every Calculate call, so pssOpenData's in-place edits to
	/// outItemHelper.GroupItem are rebuilt from the condition before the next run.
	/// </summary>
	public class Rpt_RenoticeTrack
	{
        /// <summary>
        /// Shared scratch builder for SQL text; each stage resets it with Length = 0 before
        /// building its own batch, otherwise text from the previous stage would be sent again.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

		/// <summary>
        /// 开始日期
		/// </summary>
		DateTime dateBegin = DateTime.MinValue;
		/// <summary>
        /// 结束日期
		/// </summary>
		DateTime dateEnd = DateTime.MinValue;
		/// <summary>
        /// 单据类型
		/// </summary>
        string orderType = string.Empty;
        /// <summary>
        /// 条件中设定的条件导出项目
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// 输入查询条件
        /// </summary>
        DataSet _DsCondition;
        /// <summary>
        /// Must be set before Calculate and must contain an OtherFilter table: InitData calls
        /// Select on Tables["OtherFilter"] without checking, so a missing table throws
        /// NullReferenceException. CustomerFilter, WarehouseFilter and GoodsFilter tables are
        /// optional.
        /// </summary>
        public DataSet DsCondition { set { this._DsCondition = value; } }

        /// <summary>
        /// 当前操作者
        /// </summary>
        string _UserNo;
        /// <summary>
        /// Operator number passed to every Generic.Get...FilterByRight call, so the customers,
        /// warehouses and goods in the report are limited to what this user may see.
        /// </summary>
        public string UserNo { set { this._UserNo = value; } }

        /// <summary>
        /// 当前操作者有权查看的客户
        /// </summary>
        string tbCustomerFilter;

        /// <summary>
        /// 当前操作者有权查看的仓库
        /// </summary>
        string tbWarehouseFilter;

        /// <summary>
        /// 当前操作者有权查看的商品
        /// </summary>
        string tbGoodsFilter;

        /// <summary>
        /// 尺码数
        /// </summary>
        int intSizeCount = Commons.GetSizeCount();

        /// <summary>
        /// 尺码竖排
        /// </summary>
        bool IsSizeVertical = false;

        /// <summary>
        /// Created by InitData and closed by Calculate; every statement of a run goes through this
        /// one connection, so the ## tables created early in pssOpenData are still reachable by the
        /// later statements.
        /// </summary>
        DataAccess da;

        /// <summary>
        /// 初始化处理数据
        /// </summary>
        private void InitData()
        {
            //实例化基础数据访问类，用于数据计算
            da = new DataAccess();
            //设置使用独立连接
            da.ManualConnection = true;
            // A new connection for this run, opened just below if it is closed.
            da.Connection = da.NewConnection();
            //如果连接是关闭的，打开连接
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //根据当前操作者权限和查询条件，取得可以查询的客户
            if (this._DsCondition.Tables.Contains("CustomerFilter"))
            {
                // Each filter call returns a table name; the SQL in pssOpenData tests it with
                // EXISTS (... WHERE ID = ...), so that table must have an ID column. The
                // condition's own list is passed when present, to be narrowed by the user's
                // rights.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                // With no customer condition, null is passed and the filter rests on the user's
                // rights alone; warehouses and goods below follow the same pattern.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            //根据当前操作者权限和查询条件，取得可以查询的仓库
            if (this._DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            //根据当前操作者权限和查询条件，取得可以查询的商品
            if (this._DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }

            //尺码竖排
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsSizeVertical'");
            // Only the first IsSizeVertical row counts; with no such row the flag stays false, the
            // horizontal layout with one column per size.
            if (drs.Length != 0)
            {
                // Data must parse as an integer: "1" turns vertical mode on, "0" leaves it off,
                // and text such as "true" throws FormatException.
                IsSizeVertical = Convert.ToInt32(drs[0]["Data"].ToString()) == 1;
            }

            //输出项目
            this.outItemHelper = Generic.GetOutItem(this._DsCondition.Tables["OutItem"]);
        }

        #region Calculate
        /// <summary>
        /// 统计计算
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            try
            {
                // InitData must run first, because it creates da and sets the filter names and
                // flags that pssOpenData reads.
                InitData();
                return this.pssOpenData();
            }
            finally
            {
                // Runs even when a query throws, so the connection is closed on failure too.
                da.Close();
            }
        }
        #endregion

        /// <summary>
        /// 进行统计
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            // Each expression starts at "0" so every size can append "+ISNULL(...)" and still form
            // a valid total. With three sizes, sSql1 becomes
            // 0+ISNULL(Renotice$S1,0)+ISNULL(Renotice$S2,0)+ISNULL(Renotice$S3,0); with no sizes
            // it stays 0.
            StringBuilder sSql1 = new StringBuilder("0");
            StringBuilder sSql2 = new StringBuilder("0");
            StringBuilder sSql3 = new StringBuilder("0");
            // Every entry in these lists starts with a comma so it can be glued after fixed
            // columns; colsName1 opens the size output, which is why its leading comma is removed
            // later.
            StringBuilder colsName1 = new StringBuilder();
            StringBuilder colsName2 = new StringBuilder();
            StringBuilder colsName3 = new StringBuilder();
            StringBuilder colsRenotice = new StringBuilder();
            StringBuilder colsSize = new StringBuilder();
            StringBuilder colsSizeSum = new StringBuilder();
            StringBuilder colsName4 = new StringBuilder();
            StringBuilder colsName5 = new StringBuilder();
            StringBuilder colsName6 = new StringBuilder();

            // One pass per size column S1..S{intSizeCount}; every builder gets its entries in the
            // same order, which keeps the size columns of the three bill kinds aligned in the
            // output.
            for (int i = 1; i <= intSizeCount; i++)  //按尺码生成各列
            {
                colsRenotice.AppendFormat(",Renotice$S{0}", i);     //各单据的尺码列以前缀区分，如 Renotice$S1、Dealereturn$S1、Pureceipt$S1

                sSql1.AppendFormat("+ISNULL(Renotice$S{0},0)", i);
                sSql2.AppendFormat("+ISNULL(Dealereturn$S{0},0)", i);
                sSql3.AppendFormat("+ISNULL(Pureceipt$S{0},0)", i);

                colsSize.AppendFormat(",S{0}", i);

                // Used in each staging query to total every size column per group while keeping
                // the plain S1..Sn names.
                colsSizeSum.AppendFormat(",SUM(S{0}) S{0}", i);  //源表按尺码汇总
                // The joined size columns are renamed with a bill prefix (Renotice$, Dealereturn$,
                // Pureceipt$), the names that sSql1..3 and colsName1..3 refer to.
                colsName4.AppendFormat(",SUM(a.S{0}) Renotice$S{0}", i);
                // In vertical mode each notice row carries one size, so a return quantity is taken
                // only for the size matching a.Size. For a row with Size 'S2', b.S2 fills
                // Dealereturn$S2, while every other Dealereturn$ column for that row sums to NULL.
                colsName5.AppendFormat(IsSizeVertical ? ",SUM(CASE WHEN a.Size='S{0}' THEN b.S{0} END) Dealereturn$S{0}" : ",SUM(b.S{0}) Dealereturn$S{0}", i);
                colsName6.AppendFormat(IsSizeVertical ? ",SUM(CASE WHEN a.Size='S{0}' THEN c.S{0} END) Pureceipt$S{0}" : ",SUM(c.S{0}) Pureceipt$S{0}", i);
                // Final size columns with display headers; the part before $ names the bill kind.
                colsName1.AppendFormat(",SUM(Renotice$S{0}) [退货通知$S{0}]", i);
                colsName2.AppendFormat(",SUM(Dealereturn$S{0}) [退货$S{0}]", i);
                colsName3.AppendFormat(",SUM(Pureceipt$S{0}) [收退货$S{0}]", i);

            }

            // The name combines the ## global temporary prefix with a new GUID, so concurrent runs
            // do not collide on table names.
            string tbRenotice = "##" + Guid.NewGuid().ToString("N");    //存放退货通知单数据的表

            //从退货通知单取数据存入临时表
            if (IsSizeVertical) //尺码竖排时每个尺码一行
            {
                // Vertical mode builds one batch: a SELECT INTO for size 1 creates the table, then
                // an INSERT INTO ... SELECT for each later size appends to it.
                sb.Length = 0;
                List<IDataParameter> lstPs = new List<IDataParameter>();
                string strFilter = GetOtherFilterString(ref lstPs);   //其他条件
                DataAccess.CommandStruct csPub = new DataAccess.CommandStruct();

                // With two sizes, the batch is SELECT ... 'S1', SUM(S1) INTO table ... HAVING
                // isnull(Sum(S1),0)<>0, followed by INSERT INTO table SELECT ... 'S2', SUM(S2) ...
                // HAVING isnull(Sum(S2),0)<>0.
                for (int intSize = 1; intSize <= intSizeCount; intSize++)
                {
                    if (intSize > 1)
                    {
                        sb.AppendLine("insert into " + tbRenotice);     //从第二个尺码起插入临时表
                    }
                    sb.AppendLine("SELECT a.RenoticeID,a.Customer_ID,a.Warehouse_No,b.Goods_No,b.UnitPrice,b.BalancePrice,c.ColorID,c.Long");
                    // The cast fixes the Size column type created by the first SELECT INTO, so
                    // later inserts such as 'S10' fit a column that would otherwise take the width
                    // of 'S1'.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", intSize.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", intSize.ToString());
                    if (intSize == 1)
                    {
                        sb.AppendLine("into " + tbRenotice);        //第一个尺码时建立临时表
                    }
                    sb.AppendLine("FROM Renotice a ");
                    sb.AppendLine("INNER JOIN RenoticeGoods b ON a.RenoticeID=b.RenoticeID");
                    sb.AppendLine("INNER JOIN RenoticeDetail c ON b.RenoticeGoodsID=c.RenoticeGoodsID");
                    sb.AppendLine("where 1=1 ");
                    sb.AppendLine(" and a.Posted=1 ");
                    sb.AppendFormat("and Exists (select 0 from [{0}] where ID=a.Customer_ID) \n", this.tbCustomerFilter);
                    sb.AppendFormat("and EXISTS(SELECT 0 FROM [{0}] WHERE ID=a.Warehouse_No) \n", this.tbWarehouseFilter);
                    sb.AppendFormat("and Exists (select 0 from [{0}] where ID=B.Goods_No) \n", this.tbGoodsFilter);
                    // The same filter text and parameter names repeat in every size block; the
                    // single lstPs list, built once above, supplies them all.
                    sb.Append(strFilter);
                    sb.AppendLine(" group by a.RenoticeID,a.Customer_ID,a.Warehouse_No,b.Goods_No,b.UnitPrice,b.BalancePrice,c.ColorID,c.Long ");
                    sb.AppendLine(string.Format(" having isnull(Sum(S{0}),0)<>0", intSize.ToString()));      //数量为零的尺码不取
                }

                csPub.CommandText = sb.ToString();
                csPub.Parameters = lstPs.ToArray();
                csPub.CommandType = CommandType.Text;
                da.ExecuteNonQuery(csPub);
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("--得到店铺退货通知单数据");
                // Sends a batch that is only an SQL comment; it changes no data.
                da.ExecuteNonQuery(sb.ToString());
                List<IDataParameter> lstPs = new List<IDataParameter>();
                string strFilter = GetOtherFilterString(ref lstPs);    //其他条件
                string renoticeTxt;
                // Horizontal mode gives one row per notice, customer, warehouse, goods, prices,
                // colour and Long, with S1..Sn summed. In the format call, {0} is the table, {2}
                // is the size sums, {3} to {5} are the permission EXISTS tests and {6} is the
                // other-filter text.
                renoticeTxt = @"SELECT a.RenoticeID,a.Customer_ID,a.Warehouse_No,b.Goods_No,b.UnitPrice,b.BalancePrice,c.ColorID,c.Long{2}
                    INTO [{0}]
                    FROM Renotice a
                        INNER JOIN RenoticeGoods b ON a.RenoticeID=b.RenoticeID
                        INNER JOIN RenoticeDetail c ON b.RenoticeGoodsID=c.RenoticeGoodsID
                    WHERE a.Posted=1 {3} {4} {5} {6}
                    GROUP BY a.RenoticeID,a.Customer_ID,a.Warehouse_No,b.Goods_No,b.UnitPrice,b.BalancePrice,c.ColorID,c.Long
                ";
                renoticeTxt = string.Format(renoticeTxt, tbRenotice, colsRenotice, colsSizeSum, string.Format(" AND EXISTS(SELECT 0 FROM [{0}] WHERE ID=a.Customer_ID) ", tbCustomerFilter), string.Format(" AND EXISTS(SELECT 0 FROM [{0}] WHERE ID=a.Warehouse_No) ", tbWarehouseFilter), string.Format(" AND EXISTS(SELECT 0 FROM [{0}] WHERE ID=b.Goods_No) ", tbGoodsFilter), strFilter);

                DataAccess.CommandStruct csPub;
                csPub = new DataAccess.CommandStruct();
                csPub.CommandText = renoticeTxt;
                csPub.CommandType = CommandType.Text;
                csPub.Parameters = lstPs.ToArray();
                da.ExecuteNonQuery(csPub);
            }

            sb.Length = 0;
            sb.AppendLine("--获取收退货单数据");
            da.ExecuteNonQuery(sb.ToString());

            string tbReturn = "##" + Guid.NewGuid().ToString("N");   //存放退货单数据的表
            // Returns are staged only for notices already in the notice table and for permitted
            // goods. Customer, warehouse and date conditions therefore reach them only through
            // that notice link, and no parameters are attached.
            string returnTxt = @" 
                    SELECT a.DealereturnID,a.Customer_ID,a.Warehouse_No,a.RenoticeID,b.Goods_No,b.UnitPrice,b.BalancePrice,c.ColorID,c.Long{0}
                    INTO [{1}] {2}
                    FROM Dealereturn a
                        INNER JOIN DealereturnGoods b ON a.DealereturnID=b.DealereturnID
                        INNER JOIN DealereturnDetail c ON b.DealereturnGoodsID=c.DealereturnGoodsID
                    WHERE a.Posted=1 
                        {3} {4}
                    GROUP BY a.DealereturnID,a.Customer_ID,a.Warehouse_No,a.RenoticeID,b.Goods_No,b.UnitPrice,b.BalancePrice,c.ColorID,c.Long
                ";
            returnTxt = string.Format(returnTxt, colsSizeSum, tbReturn, string.Empty, string.Format(" AND EXISTS(SELECT * FROM [{0}] z WHERE a.RenoticeID = z.RenoticeID)", tbRenotice), string.Format(" AND EXISTS(SELECT * FROM [{0}] g WHERE b.Goods_No = g.ID)", tbGoodsFilter));

            DataAccess.CommandStruct csReturn;
            csReturn = new DataAccess.CommandStruct();
            csReturn.CommandText = returnTxt;
            csReturn.CommandType = CommandType.Text;
            da.ExecuteNonQuery(csReturn);

            sb.Length = 0;
            sb.AppendLine("--获取收退货数");
            da.ExecuteNonQuery(sb.ToString());

            string tbReceipt = "##" + Guid.NewGuid().ToString("N");   //存放收退货单数据的表
            // Receipts of Type 3 for permitted goods are staged without a notice filter; they are
            // tied to notices only by the RenoticeID match in the join that follows.
            string receiptTxt = @" 
                        SELECT a.PureceiptID, a.Customer_ID, a.Warehouse_No, a.DealereturnID,a.RenoticeID, b.Goods_No, b.UnitPrice, b.BalancePrice, c.ColorID, c.Long{0}
                        INTO [{1}] {2}
                        FROM PuReceipt a 
                        INNER JOIN PuReceiptGoods b on a.PureceiptID = b.PureceiptID 
                        INNER JOIN PuReceiptDetail c on b.PureceiptGoodsID = c.PureceiptGoodsID 
                        WHERE a.Type = 3
                        {3} 
                        GROUP BY a.PureceiptID,a.Customer_ID,a.Warehouse_No,a.DealereturnID,a.RenoticeID, b.Goods_No,b.UnitPrice,b.BalancePrice,c.ColorID,c.Long
                ";
            receiptTxt = string.Format(receiptTxt, colsSizeSum, tbReceipt, string.Empty, string.Format(" AND EXISTS(SELECT * FROM [{0}] g WHERE b.Goods_No = g.ID)", tbGoodsFilter));

            DataAccess.CommandStruct csReceipt;
            csReceipt = new DataAccess.CommandStruct();
            csReceipt.CommandText = receiptTxt;
            csReceipt.CommandType = CommandType.Text;
            da.ExecuteNonQuery(csReceipt);


            sb.AppendLine("--返回最终结果");
            da.ExecuteNonQuery(sb.ToString());
            string joinTxt = "";
            string tbJoined = "##" + Guid.NewGuid().ToString("N"); //存放三种单据关联后数据的表

            // The LEFT JOINs keep every staged notice row even when no return or receipt matches;
            // the missing sizes come out NULL and count as 0 through the ISNULL terms in sSql2 and
            // sSql3. Each distinct pair of matched return and receipt bills stays its own row,
            // because both IDs are in GROUP BY.
            if (IsSizeVertical)
            {

                sb.Length = 0;
                // In the vertical join, the notice quantity comes from the single Size and
                // Quantity columns, which stay in GROUP BY so each size row is kept separate.
                joinTxt = @"SELECT a.RenoticeID,a.Customer_ID,a.Warehouse_No,a.Goods_No,a.UnitPrice,a.BalancePrice,a.ColorID,a.Long,a.Size,a.Quantity
                    ,b.DealereturnID,b.UnitPrice In2UnitPrice,b.BalancePrice In2BalancePrice{1}
                    ,c.PureceiptID, c.UnitPrice In3UnitPrice, c.BalancePrice In3BalancePrice{2}
                    INTO [{3}]
                    FROM [{4}] a
                        LEFT JOIN [{5}] b ON a.RenoticeID=b.RenoticeID AND a.Goods_No=b.Goods_No AND a.ColorID=b.ColorID AND a.Long=b.Long
                        LEFT JOIN [{6}] c ON a.RenoticeID = c.RenoticeID AND a.Goods_No = c.Goods_No AND a.ColorID = c.ColorID AND a.Long = c.Long 
                    GROUP BY a.RenoticeID,a.Customer_ID,a.Warehouse_No,a.Goods_No,a.UnitPrice,a.BalancePrice,a.ColorID,a.Long
                             ,b.DealereturnID,b.UnitPrice,b.BalancePrice
                             ,c.PureceiptID,c.UnitPrice,c.BalancePrice,a.Size,a.Quantity

                ";
            }
            else
            {
                sb.Length = 0;
                joinTxt = @"SELECT a.RenoticeID,a.Customer_ID,a.Warehouse_No,a.Goods_No,a.UnitPrice,a.BalancePrice,a.ColorID,a.Long{0}
                    ,b.DealereturnID,b.UnitPrice In2UnitPrice,b.BalancePrice In2BalancePrice{1}
                    ,c.PureceiptID, c.UnitPrice In3UnitPrice, c.BalancePrice In3BalancePrice{2}
                    INTO [{3}]
                    FROM [{4}] a
                        LEFT JOIN [{5}] b ON a.RenoticeID=b.RenoticeID AND a.Goods_No=b.Goods_No AND a.ColorID=b.ColorID AND a.Long=b.Long
                        LEFT JOIN [{6}] c ON a.RenoticeID = c.RenoticeID AND a.Goods_No = c.Goods_No AND a.ColorID = c.ColorID AND a.Long = c.Long 
                    GROUP BY a.RenoticeID,a.Customer_ID,a.Warehouse_No,a.Goods_No,a.UnitPrice,a.BalancePrice,a.ColorID,a.Long
                             ,b.DealereturnID,b.UnitPrice,b.BalancePrice
                             ,c.PureceiptID,c.UnitPrice,c.BalancePrice

                ";
            }
            // The same arguments fill either template; colsName4 ({0}) is referenced only by the
            // horizontal one.
            joinTxt = string.Format(joinTxt, colsName4, colsName5, colsName6, tbJoined, tbRenotice, tbReturn, tbReceipt);
            da.ExecuteNonQuery(joinTxt);

            //判断是否导出备注
            if (outItemHelper.OutItem.Contains("#备注#"))
            {
                // Remark is selected outside any aggregate, so it must join GROUP BY. A non-empty
                // GroupItem is expected to start with GROUP BY already; otherwise the clause is
                // started here.
                if (outItemHelper.GroupItem.Length > 0)
                {
                    outItemHelper.GroupItem = outItemHelper.GroupItem + ", cast(os.Remark as varchar(4000))";
                }
                else
                {
                    outItemHelper.GroupItem = "GROUP BY cast(os.Remark as varchar(4000))";
                }
            }

            //取最终查询
            string selectList = string.Empty;
            if (IsSizeVertical)
            {

                // Vertical rows are also grouped by the size label from vGoodsSize, which is
                // joined only in this mode.
                if (outItemHelper.GroupItem.Length > 0)
                {
                    outItemHelper.GroupItem = outItemHelper.GroupItem + ", vgz.Size";
                }
                else
                {
                    outItemHelper.GroupItem = "GROUP BY vgz.Size";
                }

                // Here the notice quantity is the single Quantity column, while returns and
                // receipts still add up their size columns through sSql2 and sSql3.
                string quantityColumn = "Quantity";
                string sizeColumn = "vgz.Size AS [退货通知$尺码]";
                // Each #...# token in the caller's template is replaced by SQL, and a token absent
                // from the template produces no column. #吊牌额# prices with g.UnitPrice from Goods;
                // the other amounts use the price stored on the bill row.
                selectList = outItemHelper.OutItem.Replace("#尺码#", sizeColumn + colsName2 + colsName3).Replace("#数量#", string.Format("SUM({0}) [退货通知$数量],SUM({1}) [退货$数量],SUM({2}) [收退货$数量]", quantityColumn, sSql2, sSql3))
                    .Replace("#吊牌额#", string.Format("SUM(g.UnitPrice*({0})) [退货通知$吊牌额],SUM(g.UnitPrice*({1})) [退货$吊牌额],SUM(g.UnitPrice*({2})) [收退货$吊牌额] ", quantityColumn, sSql2, sSql3))
                    .Replace("#零售额#", string.Format("SUM(a.UnitPrice*({0})) [退货通知$零售额]", quantityColumn))
                    .Replace("#退货单零售额#", string.Format("SUM(a.In2UnitPrice*({0})) [退货$零售额]", sSql2))
                    .Replace("#收退货零售额#", string.Format("SUM(a.In3UnitPrice*({0})) [收退货$零售额]", sSql3))
                    .Replace("#结算额#", string.Format("SUM(a.BalancePrice*({0})) [退货通知$结算额]", quantityColumn))
                    .Replace("#退货单结算额#", string.Format("SUM(a.In2BalancePrice*({0})) [退货$结算额]", sSql2))
                    .Replace("#收退货结算额#", string.Format("SUM(a.In3BalancePrice*({0})) [收退货$结算额]", sSql3))
                    .Replace("#备注#", "cast(os.Remark as varchar(4000)) as [备注]") ;
            }
            else
            {
                // Remove(0, 1) strips colsName1's leading comma because it opens the size list,
                // and it changes colsName1 itself. colsName2 and colsName3 keep their commas to
                // join on.
                selectList = outItemHelper.OutItem.Replace("#尺码#", colsName1.Remove(0, 1).ToString() + colsName2.ToString() + colsName3.ToString())
                    .Replace("#数量#", string.Format("SUM({0}) [退货通知$数量],SUM({1}) [退货$数量],SUM({2}) [收退货$数量]", sSql1, sSql2, sSql3))
                    .Replace("#吊牌额#", string.Format("SUM(g.UnitPrice*({0})) [退货通知$吊牌额],SUM(g.UnitPrice*({1})) [退货$吊牌额],SUM(g.UnitPrice*({2})) [收退货$吊牌额] ", sSql1, sSql2, sSql3))
                    .Replace("#零售额#", string.Format("SUM(a.UnitPrice*({0})) [退货通知$零售额]", sSql1))
                    .Replace("#退货单零售额#", string.Format("SUM(a.In2UnitPrice*({0})) [退货$零售额]", sSql2))
                    .Replace("#收退货零售额#", string.Format("SUM(a.In3UnitPrice*({0})) [收退货$零售额]", sSql3))
                    .Replace("#结算额#", string.Format("SUM(a.BalancePrice*({0})) [退货通知$结算额]", sSql1))
                    .Replace("#退货单结算额#", string.Format("SUM(a.In2BalancePrice*({0})) [退货$结算额]", sSql2))
                    .Replace("#收退货结算额#", string.Format("SUM(a.In3BalancePrice*({0})) [收退货$结算额]", sSql3))
                    .Replace("#备注#", "cast(os.Remark as varchar(4000)) as [备注]");
            }

            StringBuilder sbResult = new StringBuilder();
            string tableName = Generic.GetTmpTableName();   //结果临时表名
            // Another batch that is only an SQL comment.
            da.ExecuteNonQuery("-- 重新查询结果表");
            sbResult.Length = 0;
            // The result is selected into its own table. Aliases os (notice header), g, vgc, ct,
            // w, ro and rp are joined so the template's tokens can refer to them.
            sbResult.AppendLine(" SELECT " + selectList);
            sbResult.AppendLine(" INTO " + tableName);
            sbResult.AppendLine(" FROM [" + tbJoined + "] a");
            sbResult.AppendLine("     LEFT JOIN Renotice os ON a.RenoticeID = os.RenoticeID");
            sbResult.AppendLine("     LEFT JOIN Dealereturn iis ON a.DealereturnID = iis.DealereturnID");
            sbResult.AppendLine("     LEFT JOIN Pureceipt pt ON a.PureceiptID = pt.PureceiptID");
            sbResult.AppendLine("     LEFT JOIN Goods g ON a.Goods_No=g.Goods_No");
            sbResult.AppendLine("     LEFT JOIN vGoodsColor vgc ON a.Goods_No=vgc.Goods_No AND a.ColorID=vgc.ColorID");
            sbResult.AppendLine("     LEFT JOIN Customer ct ON a.Customer_ID=ct.Customer_ID");
            sbResult.AppendLine("     LEFT JOIN Warehouse w ON a.Warehouse_No=w.Warehouse_No");
            sbResult.AppendLine("     LEFT JOIN [Right] ro ON os.Operator=ro.UserNo");
            sbResult.AppendLine("     LEFT JOIN [Right] rp ON os.Postuser=rp.UserNo");
            if (IsSizeVertical)
            {
                // Maps the stored size code, such as 'S2', to the goods' size row by matching
                // vGoodsSize.FieldName.
                sbResult.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
            }
            // GroupItem and OrderItem come from the template, plus the remark and size additions
            // made above.
            sbResult.AppendLine(outItemHelper.GroupItem);
            sbResult.AppendLine(outItemHelper.OrderItem);

            da.ExecuteNonQuery(sbResult.ToString());

            DataSet ds = Generic.BuildPageDataTable(da, tableName);
            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);   //取尺码资料
            // A DataTable can belong to only one DataSet, so it is detached from any set it came
            // in before being added as SizeClass.
            if (dtSize.DataSet != null) dtSize.DataSet.Tables.Remove(dtSize);
            dtSize.TableName = "SizeClass";
            ds.Tables.Add(dtSize);

            return ds;    //第一个表为结果，其后为尺码资料
        }

        /// <summary>
        /// 根据其他条件列表处理其他的Filter，主要包括单据的主表属性
        /// </summary>
        /// <param name="lstPs">用于sql拼接的参数</param>
        /// <returns>拼接的带参数的sql语句</returns>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // With no OtherFilter table, no extra conditions are added. Otherwise each recognised
            // row adds one AND clause on alias a, which is Renotice in both notice staging
            // queries.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
                return string.Empty;

            StringBuilder sqlPub = new StringBuilder();

            DataTable tbFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in tbFilter.Rows)
            {
                string fValue = dr["Data"].ToString();
                // IDs are compared in lower case, so matching ignores case; unknown IDs,
                // IsSizeVertical among them, add nothing.
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        // Each case creates a named parameter through da and adds it to lstPs for
                        // the caller's command. Values are parsed here, so a bad date or number
                        // throws before the notice staging query runs.
                        sqlPub.AppendLine("     AND a.Esti_Date >= @DateBegin");

                        IDataParameter paraDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.Date);
                        paraDateBegin.Value = DateTime.Parse(fValue);
                        lstPs.Add(paraDateBegin);
                        break;
                    case "dateend":
                        sqlPub.AppendLine("     AND a.Esti_Date <= @DateEnd");

                        IDataParameter paraDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.Date);
                        paraDateEnd.Value = DateTime.Parse(fValue);
                        lstPs.Add(paraDateEnd);
                        break;
                    case "posteddatebegin":
                        sqlPub.AppendLine("     AND a.PostedDate >= @PostedDateBegin");

                        IDataParameter paraPostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.Date);
                        paraPostedDateBegin.Value = DateTime.Parse(fValue);
                        lstPs.Add(paraPostedDateBegin);
                        break;
                    case "posteddateend":
                        sqlPub.AppendLine("     AND a.PostedDate <= @PostedDateEnd");

                        IDataParameter paraPostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.Date);
                        paraPostedDateEnd.Value = DateTime.Parse(fValue);
                        lstPs.Add(paraPostedDateEnd);
                        break;
                    case "inputdatebegin":
                        sqlPub.AppendLine("     AND a.Input_Date >= @InputDateBegin");

                        IDataParameter paraInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.Date);
                        paraInputDateBegin.Value = DateTime.Parse(fValue);
                        lstPs.Add(paraInputDateBegin);
                        break;
                    case "inputdateend":
                        sqlPub.AppendLine("     AND a.Input_Date <= @InputDateEnd");

                        IDataParameter paraInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.Date);
                        paraInputDateEnd.Value = DateTime.Parse(fValue);
                        lstPs.Add(paraInputDateEnd);
                        break;
                    case "billid":
                        // The value is wrapped in %, so 'RN01' matches any notice ID containing
                        // RN01.
                        sqlPub.AppendLine("     AND a.RenoticeID LIKE @BillID");

                        IDataParameter paraBillID = da.AddParameter("@BillID", DataAccess.DataType.VarChar);
                        paraBillID.Value = "%" + fValue + "%";
                        lstPs.Add(paraBillID);
                        break;
                    case "posted":
                        // ISNULL maps a NULL flag to 0, so a filter value of 0 also matches rows
                        // with no value.
                        sqlPub.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");

                        IDataParameter paraPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        paraPosted.Value = int.Parse(fValue);
                        lstPs.Add(paraPosted);
                        break;
                    case "postuser":
                        // ISNULL turns NULL into an empty string, so a blank filter value (LIKE
                        // '%%') still keeps rows with no poster.
                        sqlPub.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");

                        IDataParameter paraPostUser = da.AddParameter("@PostUser", DataAccess.DataType.VarChar);
                        paraPostUser.Value = "%" + fValue + "%";
                        lstPs.Add(paraPostUser);
                        break;
                    case "operator":
                        sqlPub.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");

                        IDataParameter paraOperator = da.AddParameter("@Operator", DataAccess.DataType.VarChar);
                        paraOperator.Value = "%" + fValue + "%";
                        lstPs.Add(paraOperator);
                        break;
                    case "flag":
                        sqlPub.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");

                        IDataParameter paraFlag = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        paraFlag.Value = int.Parse(fValue);
                        lstPs.Add(paraFlag);
                        break;
                    default:
                        break;
                }
            }
            return sqlPub.ToString();
        }

	}
}
