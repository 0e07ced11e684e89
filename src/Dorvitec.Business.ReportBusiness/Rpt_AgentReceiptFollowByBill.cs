/*
 * Builds a tracking report, per order, goods number, color and length, that compares ordered,
 * shipped and received quantities and amounts size by size. Calculate first runs InitData, which
 * opens one manually held connection and resolves the user's goods-permission table and the output
 * layout. pssOpenData then creates an empty temp table and fills it in a fixed order: orders,
 * deliveries, purchase receipts, then ShopTin records. The later inserts only take orders already
 * written by GetOrders, so that step must come first. GetResult sums the rows into the report,
 * which is returned together with a size-class table; the connection, the shared StringBuilder and
 * both table names are instance state reused by every step.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Collections.Generic;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 直营渠道送货单跟踪表按单分(货号)
    /// </summary>
    public class Rpt_AgentReceiptFollowByBill
    {
        #region *
        /// <summary>
        /// 查询得条件集合
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// 输出内容帮助类
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// 单据
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private string _UserNo;
        /// <summary>
        /// 当前用户得款号权限表
        /// </summary>
        private string tbGoodsFilter;
        /// <summary>
        /// 临时结果集表名称
        /// </summary>
        private string tbTempResult;
        /// <summary>
        /// 尺码数量
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        /// <summary>
        /// 数据库操作类
        /// </summary>
        DataAccess da = null;
        #endregion

        #region *
        /// <summary>
        /// 查询得条件集合
        /// </summary>
        public DataSet DsCondition
        {
            // Must be set before Calculate, because InitData dereferences it at once.
            set { _DsCondition = value; }
        }
        /// <summary>
        /// 当前用户Id
        /// </summary>
        public string UserNo
        {
            // Passed to the goods-permission lookup in InitData, so it must be set before
            // Calculate.
            set { _UserNo = value; }
        }
        /// <summary>
        /// 数据初始化
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // With ManualConnection on, the same open connection serves every statement until
            // pssOpenData closes it, so the temp table created in one step stays usable in the
            // next.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // With no GoodsFilter table in the conditions, null is passed and the lookup works
            // from the user number alone.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column of the permission table because each insert tests goods
            // numbers against it with an EXISTS subquery.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        /// <summary>
        /// 函数
        /// </summary>
        public DataSet Calculate()
        {
            //初始化变量
            InitData();
            //读数据
            return pssOpenData();
        }
        /// <summary>
        /// 数据获取
        /// </summary>
        private DataSet pssOpenData()
        {
            // A new temp-table name is drawn on each run, so every later step in this run must use
            // tbTempResult and not build its own name.
            tbTempResult = Generic.GetTmpTableName();
           
            // Steps 105 to 108 each append rows and never merge them, so one
            // order/goods/color/length key can occur several times; GetResult folds them together
            // with SUM.
            CreateTempTable();                               
            GetOrders();                                     
            GetDelivery();                                   
            GetPuReceipt();                                   
            GetShopTin();
            DataTable dt = GetResult();
            //获取尺吗组
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);

            // Closing here and clearing ManualConnection hands control of the connection back to
            // DataAccess once the last query has run.
            da.Close();
            da.ManualConnection = false;

            DataSet _ds = null;
            // A DataTable can belong to only one DataSet, so when the result already has one it is
            // reused; otherwise a new one wraps it.
            if (dt.DataSet == null)
            {
                _ds = new DataSet();
                _ds.Tables.Add(dt);
            }
            else
            {
                _ds = dt.DataSet;
            }

            _ds.Tables[0].TableName = "ReportData";
            // Copied for the same reason, so the size table can be added even if it already
            // belongs to another DataSet.
            _ds.Tables.Add(dtSizeClass.Copy());
            _ds.Tables[1].TableName = "SizeClass";

            _ds.AcceptChanges();
            return _ds;
        }
        private void CreateTempTable()
        {
            sb.Length = 0;
            // SELECT TOP 0 ... INTO creates the temp table with no rows, taking its column types
            // from the size columns of OrderDetail and from the CAST expressions; the unjoined
            // FROM list therefore copies only structure.
            sb.AppendLine("SELECT TOP 0 a.OrderID " +
                                                         ", b.Goods_No , c.ColorID , c.Long ");
            // Five column groups are created (ordered, shipped, received, ordered-minus-received,
            // shipped-minus-received); the prefix passed here must match the one
            // GetSizeFieldForInsert gets in the inserts, or the column names will not line up.
            sb.AppendLine("     , " + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "订货$"));
            sb.AppendLine("     , CAST(0 AS INT) AS 订货$数量");
            sb.AppendLine("     , CAST(0 AS NUMERIC(30,2)) AS 订货$结算额");
            sb.AppendLine("     , " + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "出货$"));
            sb.AppendLine("     , CAST(0 AS INT) AS 出货$数量");
            sb.AppendLine("     , CAST(0 AS NUMERIC(30,2)) AS 出货$结算额");
            sb.AppendLine("     , " + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "收货$"));
            sb.AppendLine("     , CAST(0 AS INT) AS 收货$数量");
            sb.AppendLine("     , CAST(0 AS NUMERIC(30,2)) AS 收货$结算额");
            sb.AppendLine("     , " + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "订收差异$"));
            sb.AppendLine("     , CAST(0 AS INT) AS 订收差异$数量");
            sb.AppendLine("     , CAST(0 AS NUMERIC(30,2)) AS 订收差异$结算额");
            sb.AppendLine("     , " + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "出收差异$"));
            sb.AppendLine("     , CAST(0 AS INT) AS 出收差异$数量");
            sb.AppendLine("     , CAST(0 AS NUMERIC(30,2)) AS 出收差异$结算额");

            sb.AppendLine("INTO " + tbTempResult);
            sb.AppendLine("FROM Orders a" +
                                            ", OrderGoods b" +
                                            ", OrderDetail c");

            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 生成当前数据结果集
        /// </summary>
        private void GetOrders()
        {
            // Collects the parameters that GetOrdersFilterString creates, so they can be sent with
            // this statement.
            List<IDataParameter> lstPs = new List<IDataParameter>();

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tbTempResult);
            // Only the ordered group and the ordered-minus-received group are filled here; the
            // other groups are written by the later steps.
            sb.AppendLine(" (OrderID, Goods_No" +
                                      ", ColorID, Long");
            sb.AppendLine("  , " + SizeField.GetSizeFieldForInsert(intSizeCount, "订货$"));
            sb.AppendLine("  , 订货$数量, 订货$结算额");
            sb.AppendLine("  , " + SizeField.GetSizeFieldForInsert(intSizeCount, "订收差异$"));
            sb.AppendLine("  , 订收差异$数量, 订收差异$结算额)");
            sb.AppendLine("SELECT a.OrderID, b.Goods_No, c.ColorID, c.Long");
            // The same sums go into both groups, so the difference group starts at the ordered
            // quantity and receipts later subtract from it.
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "订货$"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "c."));
            // The amount is the size expression from GetSizeAddField times the order line's
            // UnitPrice; a detail row holding 5 pieces at a UnitPrice of 20 adds 100.
            sb.AppendFormat("     , SUM({0} * b.UnitPrice) AS 订货$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "订收差异$"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat("     , SUM({0} * b.UnitPrice) AS 订收差异$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("FROM Orders a");
            sb.AppendLine("     INNER JOIN OrderGoods b ON a.OrderID = b.OrderID");
            sb.AppendLine("     INNER JOIN OrderDetail c ON b.OrderGoodsID = c.OrderGoodsID");
            // Only posted orders are read, and only goods found in the permission table.
            sb.AppendLine("WHERE a.Posted = 1");
            sb.AppendFormat("     AND EXISTS (SELECT 1 FROM [{0}] WHERE ID = b.Goods_No) \n", tbGoodsFilter);
            // The optional conditions from OtherFilter are added here, so they narrow the orders
            // and, through the EXISTS tests in the later steps, every other source too.
            sb.AppendLine(GetOrdersFilterString(ref lstPs));
            // One row is written per order, goods number, color and length.
            sb.AppendLine("GROUP BY a.OrderID, b.Goods_No, c.ColorID, c.Long");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;

            da.ExecuteNonQuery(cs);
        }
        /// <summary>
        /// 生成当前数据结果集
        /// </summary>
        private void GetDelivery()
        {
            sb.Length = 0;
            // Shipped quantities fill the shipped group and also start the shipped-minus-received
            // group.
            sb.AppendLine("INSERT INTO " + tbTempResult);
            sb.AppendLine(" (OrderID,  Goods_No" +
                                      ", ColorID, Long");
            sb.AppendLine("  , " + SizeField.GetSizeFieldForInsert(intSizeCount, "出货$"));
            sb.AppendLine("  , 出货$数量, 出货$结算额");
            sb.AppendLine("  , " + SizeField.GetSizeFieldForInsert(intSizeCount, "出收差异$"));
            sb.AppendLine("  , 出收差异$数量, 出收差异$结算额)");
            sb.AppendLine("SELECT a.OrderID,  b.Goods_No, c.ColorID, c.Long");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "出货$"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat("     , SUM({0} * b.UnitPrice) AS 出货$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "出收差异$"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat("     , SUM({0} * b.UnitPrice) AS 出收差异$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("FROM Delivery a");
            sb.AppendLine("     INNER JOIN DeliveryGoods b ON a.DeliveryID = b.DeliveryID");
            sb.AppendLine("     INNER JOIN DeliveryDetail c ON b.DeliveryGoodsID = c.DeliveryGoodsID");
            // Only posted deliveries of type 1 or 2 count.
            sb.AppendLine("WHERE a.Posted = 1 AND a.Type IN (1, 2)");
            // Keeps only deliveries whose order was written by GetOrders, which is why this step
            // must follow it.
            sb.AppendFormat("     AND EXISTS (SELECT 1 FROM {0} WHERE OrderID = a.OrderID) \n", tbTempResult);
            sb.AppendFormat("     AND EXISTS (SELECT 1 FROM [{0}] WHERE ID = b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("GROUP BY a.OrderID,  b.Goods_No, c.ColorID, c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }
        private void GetPuReceipt()
        {
            sb.Length = 0;
            // Receipts fill the received group and subtract from both difference groups in the
            // same insert.
            sb.AppendLine("INSERT INTO " + tbTempResult);
            sb.AppendLine(" (OrderID,  Goods_No" +
                                      ", ColorID, Long");
            sb.AppendLine("  , " + SizeField.GetSizeFieldForInsert(intSizeCount, "收货$"));
            sb.AppendLine("  , 收货$数量, 收货$结算额");
            sb.AppendLine("  , " + SizeField.GetSizeFieldForInsert(intSizeCount, "订收差异$"));
            sb.AppendLine("  , 订收差异$数量, 订收差异$结算额");
            sb.AppendLine("  , " + SizeField.GetSizeFieldForInsert(intSizeCount, "出收差异$"));
            sb.AppendLine("  , 出收差异$数量, 出收差异$结算额)");
            sb.AppendLine("SELECT a.OrderID,  b.Goods_No, c.ColorID, c.Long");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "收货$"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "c."));
            // Received amounts use the receipt line's BalancePrice rather than a unit price.
            sb.AppendFormat("     , SUM({0} * b.BalancePrice) AS 收货$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // The '-c.' prefix negates each size term, so receipt rows enter the difference groups
            // as negative values; with 10 ordered and 7 received, the order row gives +10 and this
            // row -7, which sums to 3.
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "订收差异$"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "-c."));
            // Difference amounts therefore mix the order or delivery UnitPrice on the positive
            // side with the receipt BalancePrice on the negative side.
            sb.AppendFormat("     , SUM({0} * b.BalancePrice) AS 订收差异$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "-c."));
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "出收差异$"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "-c."));
            sb.AppendFormat("     , SUM({0} * b.BalancePrice) AS 出收差异$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "-c."));
            sb.AppendLine("FROM PuReceipt a");
            sb.AppendLine("     INNER JOIN PuReceiptGoods b ON a.PuReceiptID = b.PuReceiptID");
            sb.AppendLine("     INNER JOIN PuReceiptDetail c ON b.PuReceiptGoodsID = c.PuReceiptGoodsID");
            // Only posted receipts of type 1 count, and only for orders already in the temp table.
            sb.AppendLine("WHERE a.Posted = 1 AND a.Type = 1");
            sb.AppendFormat("     AND EXISTS (SELECT 1 FROM {0} WHERE OrderID = a.OrderID) \n", tbTempResult);
            sb.AppendFormat("     AND EXISTS (SELECT 1 FROM [{0}] WHERE ID = b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("GROUP BY a.OrderID, b.Goods_No, c.ColorID, c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        private void GetShopTin()
        {
            sb.Length = 0;
            // Mirrors GetPuReceipt for ShopTin records, so the received group and both differences
            // combine both sources.
            sb.AppendLine("INSERT INTO " + tbTempResult);
            sb.AppendLine(" (OrderID,  Goods_No" +
                                      ", ColorID, Long");
            sb.AppendLine("  , " + SizeField.GetSizeFieldForInsert(intSizeCount, "收货$"));
            sb.AppendLine("  , 收货$数量, 收货$结算额");
            sb.AppendLine("  , " + SizeField.GetSizeFieldForInsert(intSizeCount, "订收差异$"));
            sb.AppendLine("  , 订收差异$数量, 订收差异$结算额");
            sb.AppendLine("  , " + SizeField.GetSizeFieldForInsert(intSizeCount, "出收差异$"));
            sb.AppendLine("  , 出收差异$数量, 出收差异$结算额)");
            sb.AppendLine("SELECT a.OrderID,  b.Goods_No, c.ColorID, c.Long");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "收货$"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat("     , SUM({0} * b.BalancePrice) AS 收货$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "c."));

            // Negated as in GetPuReceipt, so ShopTin quantities also reduce the two difference
            // groups.
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "订收差异$"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "-c."));
            sb.AppendFormat("     , SUM({0} * b.BalancePrice) AS 订收差异$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "-c."));
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", "出收差异$"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, "-c."));
            sb.AppendFormat("     , SUM({0} * b.BalancePrice) AS 出收差异$结算额 \n", SizeField.GetSizeAddField(intSizeCount, "-c."));
            sb.AppendLine("FROM ShopTin a");
            sb.AppendLine("     INNER JOIN ShopTinGoods b ON a.ShopTinID = b.ShopTinID");
            sb.AppendLine("     INNER JOIN ShopTinDetail c ON b.ShopTinGoodsID = c.ShopTinGoodsID");
            // Only posted ShopTin records of type 3 count.
            sb.AppendLine("WHERE a.Posted = 1 AND a.Type = 3");
            sb.AppendFormat("     AND EXISTS (SELECT 1 FROM {0} WHERE OrderID = a.OrderID) \n", tbTempResult);
            sb.AppendFormat("     AND EXISTS (SELECT 1 FROM [{0}] WHERE ID = b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("GROUP BY a.OrderID,  b.Goods_No, c.ColorID, c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 处理结果集
        /// </summary>
        private DataTable GetResult()
        {
            // The OutItem text is a select list that may hold placeholders; each one found is
            // replaced with matching columns for all five groups, and any that are absent are left
            // out of the query.
            string strOutItem = outItemHelper.OutItem;
            string str;

            #region *
            // Sums each size column of every group, keeping the group prefix in the output name.
            if (strOutItem.Contains("#尺码#"))
            {
                str = "";
                str += SizeField.GetSizeSinglSumField(intSizeCount, "a.订货$", "订货$");
                str += ", " + SizeField.GetSizeSinglSumField(intSizeCount, "a.出货$", "出货$");
                str += ", " + SizeField.GetSizeSinglSumField(intSizeCount, "a.收货$", "收货$");
                str += ", " + SizeField.GetSizeSinglSumField(intSizeCount, "a.订收差异$", "订收差异$");
                str += ", " + SizeField.GetSizeSinglSumField(intSizeCount, "a.出收差异$", "出收差异$");
                strOutItem = strOutItem.Replace("#尺码#", str);
            }
            if (strOutItem.Contains("#数量#"))
            {
                str = "";
                str += "SUM(a.订货$数量) AS 订货$数量";
                str += ", SUM(a.出货$数量) AS 出货$数量";
                str += ", SUM(a.收货$数量) AS 收货$数量";
                str += ", SUM(a.订收差异$数量) AS 订收差异$数量";
                str += ", SUM(a.出收差异$数量) AS 出收差异$数量";
                strOutItem = strOutItem.Replace("#数量#", str);
            }
            // List-price amounts take the size expression of each group from the temp table times
            // Goods.UnitPrice.
            if (strOutItem.Contains("#吊牌金额#"))
            {
                str = "";
                str += string.Format("SUM({0} * g.UnitPrice) AS 订货$吊牌金额 \n", SizeField.GetSizeAddField(intSizeCount, "a.订货$"));
                str += ", " + string.Format("SUM({0} * g.UnitPrice) AS 出货$吊牌金额 \n", SizeField.GetSizeAddField(intSizeCount, "a.出货$"));
                str += ", " + string.Format("SUM({0} * g.UnitPrice) AS 收货$吊牌金额 \n", SizeField.GetSizeAddField(intSizeCount, "a.收货$"));
                str += ", " + string.Format("SUM({0} * g.UnitPrice) AS 订收差异$吊牌金额 \n", SizeField.GetSizeAddField(intSizeCount, "a.订收差异$"));
                str += ", " + string.Format("SUM({0} * g.UnitPrice) AS 出收差异$吊牌金额 \n", SizeField.GetSizeAddField(intSizeCount, "a.出收差异$"));
                strOutItem = strOutItem.Replace("#吊牌金额#", str);
            }
            // Channel list-price amounts use DpPriceByBatch from vGoodsDpPrice, matched to the
            // customer of the order.
            if (strOutItem.Contains("#渠道吊牌金额#"))
            {
                str = "";
                str += string.Format("SUM({0} * vdp.DpPriceByBatch) AS 订货$渠道吊牌金额 \n", SizeField.GetSizeAddField(intSizeCount, "a.订货$"));
                str += ", " + string.Format("SUM({0} * vdp.DpPriceByBatch) AS 出货$渠道吊牌金额 \n", SizeField.GetSizeAddField(intSizeCount, "a.出货$"));
                str += ", " + string.Format("SUM({0} * vdp.DpPriceByBatch) AS 收货$渠道吊牌金额 \n", SizeField.GetSizeAddField(intSizeCount, "a.收货$"));
                str += ", " + string.Format("SUM({0} * vdp.DpPriceByBatch) AS 订收差异$渠道吊牌金额 \n", SizeField.GetSizeAddField(intSizeCount, "a.订收差异$"));
                str += ", " + string.Format("SUM({0} * vdp.DpPriceByBatch) AS 出收差异$渠道吊牌金额 \n", SizeField.GetSizeAddField(intSizeCount, "a.出收差异$"));
                strOutItem = strOutItem.Replace("#渠道吊牌金额#", str);
            }
            // These sum the amounts stored by the fill steps, so they carry the UnitPrice and
            // BalancePrice used there.
            if (strOutItem.Contains("#结算额#"))
            {
                str = "";
                str += "SUM(a.订货$结算额) AS 订货$结算额";
                str += ", SUM(a.出货$结算额) AS 出货$结算额";
                str += ", SUM(a.收货$结算额) AS 收货$结算额";
                str += ", SUM(a.订收差异$结算额) AS 订收差异$结算额";
                str += ", SUM(a.出收差异$结算额) AS 出收差异$结算额";
                strOutItem = strOutItem.Replace("#结算额#", str);
            }
            #endregion

            sb.Length = 0;
            sb.AppendLine("SELECT " + strOutItem);
            // Added after the configured items so each output row also gets a size class to match
            // against the SizeClass table.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendFormat("FROM {0} a \n", tbTempResult);
            // Inner joins drop any temp row whose goods has no vGoodsColor row for its color or no
            // vGoodsDpPrice row for the order's customer.
            sb.AppendLine("     INNER JOIN Orders o ON o.OrderID = a.OrderID");
            sb.AppendLine("     INNER JOIN Goods g on g.Goods_No = a.Goods_No");
            sb.AppendLine("     INNER JOIN vGoodsColor vgc on vgc.Goods_No = a.Goods_No and vgc.ColorID = a.ColorID");
            sb.AppendLine("     INNER JOIN vGoodsDpPrice vdp on vdp.Goods_No = a.Goods_No and vdp.Customer_ID = o.Customer_ID");
            // GroupItem and OrderItem are appended as written; they must group by the
            // non-aggregated columns of OutItem for the aggregate query to run.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            return da.ExecuteQueryDataTable(sb.ToString());
        }
        /// <summary>
        /// 添加查询条件 
        /// </summary>
        private string GetOrdersFilterString(ref List<IDataParameter> lstPs)
        {
            // With no OtherFilter table, no extra conditions are added and the parameter list is
            // left empty.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            // Each row pairs a filter ID with its Data text; the ID is compared in lower case and
            // rows with any other ID are ignored.
            foreach (DataRow dr in dt.Rows)
            {
                string strData = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "isagent":
                        // An empty value skips this filter; any other value must parse as an
                        // integer or int.Parse throws.
                        if (strData != "")
                        {
                            sb.AppendLine("     AND ISNULL(a.IsAgent, 0) = @IsAgent");
                            IDataParameter parIsAgent = da.AddParameter("@IsAgent", DataAccess.DataType.Int);
                            parIsAgent.Value = int.Parse(strData);
                            lstPs.Add(parIsAgent);
                        }
                        break;
                    case "customer_id":
                        if (strData != "")
                        {
                            sb.AppendLine("     AND a.Customer_ID = @Customer_ID");
                        }
                        IDataParameter parCustomer_ID = da.AddParameter("@Customer_ID", DataAccess.DataType.String);
                        parCustomer_ID.Value = strData ;
                        lstPs.Add(parCustomer_ID);
                        break;
                    // The date cases do not test for empty Data, so DateTime.Parse throws if a
                    // date row is blank or unreadable.
                    case "datebegin":
                        // The begin and end bounds both include the boundary value.
                        sb.AppendLine("     AND a.Order_date >= @DateBegin");
                        IDataParameter parDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        parDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(parDateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Order_date <= @DateEnd");
                        IDataParameter parDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        parDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(parDateEnd);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter parPostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        parPostedDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(parPostedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter parPostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        parPostedDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(parPostedDateEnd);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter parInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        parInputDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(parInputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter parInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        parInputDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(parInputDateEnd);
                        break;
                    case "billid":
                        // Wrapping the value in % turns this into a substring match on the order
                        // number.
                        sb.AppendLine("     AND a.OrderID LIKE @OrderID");
                        IDataParameter parOrderID = da.AddParameter("@OrderID", DataAccess.DataType.String);
                        parOrderID.Value = "%" + strData + "%";
                        lstPs.Add(parOrderID);
                        break;                    
                    case "posted":
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter parPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        parPosted.Value = int.Parse(strData);
                        lstPs.Add(parPosted);
                        break;                    
                    case "postuser":
                        // Also a substring match; ISNULL lets orders with no post user match only
                        // an empty search.
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter parPostUser = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        parPostUser.Value = "%" + strData + "%";
                        lstPs.Add(parPostUser);
                        break;                 
                    case "flag":
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter parFlag = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        parFlag.Value = int.Parse(strData);
                        lstPs.Add(parFlag);
                        break;
                    case "mode":
                        sb.AppendLine("     AND ISNULL(a.Mode, '') =  @Mode");
                        IDataParameter parMode = da.AddParameter("@Mode", DataAccess.DataType.String);
                        parMode.Value = strData;
                        lstPs.Add(parMode);
                        break;
                    case "pricetype":
                        // An empty price-type list adds a condition that is always false, so no
                        // orders are read.
                        if (strData == "")
                        {
                            sb.AppendLine("     AND 1 = 2");
                        }
                        else
                        {
                            // A value such as "'A', 'B'" is split on commas, each part trimmed of
                            // spaces and single quotes, and bound as @PriceType0 = A and
                            // @PriceType1 = B.
                            string[] arrTypes = strData.Split(',');
                            List<string> lstNames = new List<string>();
                            for (int i = 0; i < arrTypes.Length; i++)
                            {
                                string strName = "@PriceType" + i;
                                IDataParameter parPriceType = da.AddParameter(strName, DataAccess.DataType.String);
                                parPriceType.Value = arrTypes[i].Trim().Trim('\'');
                                lstPs.Add(parPriceType);
                                lstNames.Add(strName);
                            }
                            // The numbered parameter names form the IN list, so any number of
                            // types is passed without building values into the SQL text.
                            sb.AppendLine("     AND ISNULL(a.Type, '') IN (" + string.Join(", ", lstNames.ToArray()) + ")");
                        }
                        break;
                }
            }
            return sb.ToString();
        }
        #endregion
    }
}
