/*
 * Builds a quota balance report: for each quota, warehouse and item it compares the allocated
 * quantity with sorted-but-unshipped and shipped quantities taken from sorting and delivery
 * documents. Calculate opens one DataAccess connection, turns the filter tables in DsCondition
 * into SQL tables, then runs a fixed chain of SELECT ... INTO steps. Each step reads the tables
 * written by the earlier ones: quota rows, sorting and delivery per-size sums, one row per size,
 * two grouped totals, and a final joined result. The table names are kept in fields between steps,
 * and the StringBuilder field is reused by several methods. GetSecondDetail lists the sorting or
 * delivery documents behind one cell of the report.
 */
using System;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data;
using System.Data.Common;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 额度余额表
    /// </summary>
    public class RptAssignScalarBalance
    {
        /// <summary>
        /// Shared SQL buffer; each method that uses it sets Length to 0 before building its
        /// statement, so only one statement is built in it at a time.
        /// </summary>
        private System.Text.StringBuilder sb = new System.Text.StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of per-size columns (S1..Sn) that the size loops and SizeField helpers expand to.
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        private string _TmpScalarData = "";                 //额度货品数据行
        private string _TmpScalarSorting = "";              //配货未发货订单转入
        private string _TmpScalarDelivery = "";             //发货订单转入
        private string _TmpScalarBalanceData = "";          //合计之前数据
        private string _TmpAssignScalarRemainData = "";     //计算出各个订单的货品尺码数量，放到交叉表生成程序之前准备好的数据

        private string _tmpVerticalSize = "";               //记录srouce的横向尺码行转为纵向
        private string _tmpVerticalSizeSum = "";            //合计横排转纵向之后的数据
        private string _tmpVerticalSizeSumNoOrder = "";     //合计横排转纵向之后的数据

        #region 数据初始化准备
        /// <summary>
        /// Supplies the input tables that are read by name: GoodsFilter, AssignScalarFilter,
        /// OtherFilter and OutItem. Only OutItem is read without a Contains check, so it must be
        /// present before Calculate runs.
        /// </summary>
        DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// Stays null when no AssignScalarFilter table is given, and each query then skips its
        /// quota-filter join.
        /// </summary>
        private string tbAssignScalarFilter;
        private string tbGoodsFilter;
        string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// One connection shared by every step of a calculation. Calculate and GetSecondDetail
        /// close it and set it back to null when they finish.
        /// </summary>
        private Dorvitec.DB.DataAccess da;

        /// <summary>
        /// Opens the shared connection, then writes the goods filter (after a rights check for
        /// _UserNo) and the optional quota filter into SQL tables that later queries join on ID.
        /// Last, it reads which optional output columns were requested.
        /// </summary>
        private void InitData()
        {
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();

            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            #region 生成临时表
            // When no GoodsFilter table is supplied, null is passed, so the goods table is still
            // built from the user's rights alone.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Dorvitec.Business.ReportBusiness.Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            { 
                tbGoodsFilter = Dorvitec.Business.ReportBusiness.Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            //为temp表添加索引
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
                        
            if (_DsCondition.Tables.Contains("AssignScalarFilter"))
            {
                // DataTableToSqlTmpTable is called with an empty name; the name it returns is what
                // the later joins use.
                tbAssignScalarFilter=da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["AssignScalarFilter"]);
                
            }
            #endregion

            // Replaces the helper created at field initialisation. Its OutItem text decides,
            // through Contains checks on words such as 颜色, 内长, 尺码 and 订单号, which extra columns and
            // join keys every later query adds.
            outItemHelper = Dorvitec.Business.ReportBusiness.Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        #endregion

        /// <summary>
        /// Runs setup and the whole report chain on one connection. The finally block closes and
        /// drops the connection even when a query throws, so a failed run leaves da null.
        /// </summary>
        public DataSet Calculate()
        {
            try
            {
                InitData();     //数据初始化准备
                return pssOpenData();
            }
            finally
            {
                da.Close();
                da = null;
            }
        }

        //SQL字符串值转义
        private static string SqlText(string value)
        {
            // Doubles single quotes so that a value can sit inside a quoted SQL literal; for
            // example O'Neil becomes O''Neil. A null value is returned unchanged.
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds the optional warehouse condition from the OtherFilter row whose ID is
        /// Warehouse_No, prefixing the column with the given table alias. It returns an empty
        /// string when the table or row is missing, and only the first matching row is used.
        /// </summary>
        private string GetWhereString(string pre)
        {
            string strWhere = "";
            DataRow[] dr = null;

            //过滤仓库编号
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // Select takes a DataTable filter expression, not SQL; only the row's Data value
                // is escaped before it goes into the query.
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'Warehouse_No'");
                if (dr.Length > 0)
                {
                    strWhere += string.Format("AND {1}.Warehouse_No = '{0}'   \n", SqlText(dr[0]["Data"].ToString()), pre);
                }
            }

            return strWhere;
        }

        /// <summary>
        /// The order matters: the vertical step reads the sorting and delivery tables, both sums
        /// read the vertical table, and the result joins the quota data with both sums. Moving a
        /// step ahead of the one it depends on would query a table that does not exist yet.
        /// </summary>
        private DataSet pssOpenData()
        {
            sb = new StringBuilder();
            GetData();                          //额度
            GetSorting();                       //配货
            GetDelivery();                      //发货
            GetVerticalSize();                  //预处理纵向尺码
            GetVerticalSizeSum();               //尺码合计
            GetVerticalSizeSumNoOrder();        //尺码合计，不要OrderID
            DataSet dsResult = GetResultData(); //合计，生成结果集
            return dsResult;
        }

        /// <summary>
        /// Opens a connection if none is held, since Calculate drops its own, then dispatches on
        /// detailType to the sorting or delivery detail query. The connection is closed in finally,
        /// and the first table of the result is returned.
        /// </summary>
        public DataTable GetSecondDetail(string detailType, string assignScalarID, string warehouseNo, string goodsNo, string colorID, string goodsLong, string sizeFieldName)
        {
            if (da == null)
            {
                da = new Dorvitec.DB.DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();

                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }

            DataSet ds = null;
            try
            {
            if (detailType == "GetSortingDetail")
            {
                ds = GetSortingDetail(assignScalarID, warehouseNo, goodsNo, colorID, goodsLong, sizeFieldName);
            }
            else if (detailType == "GetDeliveryDetail")
            {
                ds = GetDeliveryDetail(assignScalarID, warehouseNo, goodsNo, colorID, goodsLong, sizeFieldName);
            }
            }
            finally
            {
                da.Close();
                da = null;
            }

            return ds.Tables[0];
        }
        
        /// <summary>
        /// 获取额度信息
        /// </summary>
        private void GetData()
        {
            // The leading ", " is kept so that the same string can later be pasted straight into
            // the final SELECT; here it is only searched for the chosen output words.
            string selectField = string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : ", " + outItemHelper.OutItem;
            string outItemID = "";
            if (selectField.Contains("颜色"))
            {
                // Each chosen output adds the same column list to both SELECT and GROUP BY. For
                // example, choosing colour and size gives ",a.ColorID,a.Size", so quantities are
                // summed per quota, warehouse, item, colour and size.
                outItemID += ",a.ColorID";
            }
            if (selectField.Contains("内长"))
            {
                outItemID += ",a.Long";
            }
            if (selectField.Contains("尺码"))
            {
                outItemID += ",a.Size";
            }

            _TmpScalarData = Dorvitec.Business.ReportBusiness.Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT a.AssignScalarID,b1.Warehouse_No,a.Goods_No,SUM(a.Quantity)AS Quantity");
            sb.AppendLine(outItemID);
            sb.AppendLine(string.Format("INTO {0}", _TmpScalarData));
            sb.AppendLine("FROM AssignScalarList a");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Goods_No = c.ID", tbGoodsFilter));
            if (!string.IsNullOrEmpty(tbAssignScalarFilter)) sb.AppendLine(string.Format("INNER JOIN {0} d ON a.AssignScalarID = d.ID", tbAssignScalarFilter));
            sb.AppendLine("INNER JOIN AssignScalar b1 ON a.AssignScalarID = b1.AssignScalarID");
            // Placed right after the AssignScalar join, so the warehouse condition starting with
            // AND becomes part of that join's ON clause rather than a WHERE.
            sb.AppendLine(GetWhereString("b1"));
            sb.AppendLine("INNER JOIN ChannelOptions ch ON b1.Warehouse_No=ch.ChannelID");
            // Keeps only warehouses whose ChannelOptions row marks Ware_AssignScalar as enabled
            // ('1').
            sb.AppendLine("Where OptionType = 'Warehouse' AND Name = 'Ware_AssignScalar' AND Data = '1'");
            sb.AppendLine();
            sb.AppendLine("group BY a.AssignScalarID,b1.Warehouse_No,a.Goods_No");
            sb.AppendLine(outItemID);
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获取配货信息
        /// </summary>
        private void GetSorting()
        {
            string selectField = string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : ", " + outItemHelper.OutItem;
            string joinAndWhereSqlString = "";   //计算出来的join sql语句条件
            string otherItem = "";              //需要输出的其他项目

            _TmpScalarSorting = Dorvitec.Business.ReportBusiness.Generic.GetTmpTableName();
            sb.Length = 0;

            #region 生成join字符串
            //根据传入条件，动态生成join
            if (selectField.Contains("颜色"))
            {
                joinAndWhereSqlString += "AND de.ColorID =  sa.ColorID ";
                otherItem += ",de.ColorID";
            }
            if (selectField.Contains("内长"))
            {
                joinAndWhereSqlString += "AND de.Long =  sa.Long  ";
                otherItem += ",de.Long";
            }
            #endregion
            // Gathers sorting documents for customers assigned to a quota in the same warehouse,
            // matching the sorting Type to the assignment Mode. OrderID is turned to '' when null
            // so that rows without an order still group together.
            sb.AppendLine("SELECT ISNULL(a.OrderID, '') AS OrderID,sa.AssignScalarID,a.Warehouse_No,b.Goods_No");
            sb.AppendLine(otherItem);

            //计算各个尺码的和，长款与短款都计算数量并显示，不判断file_no（长段或短款标识）
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            //计算出尺码列的合计
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "") + " AS Qty");
            sb.AppendLine(string.Format("INTO {0}", _TmpScalarSorting));
            sb.AppendLine("FROM Sorting a");
            sb.AppendLine("INNER JOIN SortingGoods b ON a.SortingID = b.SortingID");
            sb.AppendLine("INNER JOIN SortingDetail de ON b.SortingGoodsID = de.SortingGoodsID");
            // Quotas are matched by warehouse only, so a sorting line joins every quota of its
            // warehouse whose CustomerAssignScalar row fits the customer and mode.
            sb.AppendLine("INNER JOIN AssignScalar sa ON a.Warehouse_No = sa.Warehouse_No");
            sb.AppendLine("INNER JOIN CustomerAssignScalar ca ON sa.AssignScalarID = ca.AssignScalarID");
            sb.AppendLine("AND a.Customer_ID = ca.Customer_ID AND a.[Type] = ca.Mode");

            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_No = c.ID", tbGoodsFilter));
            if (!string.IsNullOrEmpty(tbAssignScalarFilter)) sb.AppendLine(string.Format("INNER JOIN {0} d ON sa.AssignScalarID = d.ID", tbAssignScalarFilter));
            sb.AppendLine("WHERE 1 = 1 ");
            //查询条件，根据传入参数动态生成SQL
            sb.AppendLine(GetWhereString("a"));
            // Leaves out sortings that already have a posted delivery, so those quantities are
            // counted only once, by GetDelivery.
            sb.AppendLine("AND NOT Exists( SELECT 1 FROM Delivery WHERE Posted = 1 AND A.SortingID = SortingID )");
            sb.AppendLine("GROUP BY a.OrderID, sa.AssignScalarID,a.Warehouse_No,b.Goods_No");
            sb.AppendLine(otherItem);

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 发货订单
        /// </summary>
        private void GetDelivery()
        {
            string selectField = string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : ", " + outItemHelper.OutItem;
            string joinAndWhereSqlString = "";   //计算出来的join sql语句条件
            string otherItem = "";              //需要输出的其他项目

            _TmpScalarDelivery = Dorvitec.Business.ReportBusiness.Generic.GetTmpTableName();
            sb.Length = 0;

            #region 生成join字符串
            //根据传入条件，动态生成join
            if (selectField.Contains("颜色"))
            {
                joinAndWhereSqlString += "AND de.ColorID =  sa.ColorID ";
                otherItem += ",de.ColorID";
            }
            if (selectField.Contains("内长"))
            {
                joinAndWhereSqlString += "AND de.Long =  sa.Long  ";
                otherItem += ",de.Long";
            }
            #endregion
            // Same layout as the sorting table, so that GetVerticalSize can read both tables with
            // the same column list.
            sb.AppendLine("SELECT ISNULL(a.OrderID, '') AS OrderID,sa.AssignScalarID,a.Warehouse_No,b.Goods_No");
            sb.AppendLine(otherItem);

            //计算各个尺码的和，长款与短款都计算数量并显示，不判断file_no（长段或短款标识）
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            //计算出尺码列的合计
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "") + " AS Qty");
            sb.AppendLine(string.Format("INTO {0}", _TmpScalarDelivery));
            sb.AppendLine("FROM Delivery a");
            sb.AppendLine("INNER JOIN DeliveryGoods b ON a.DeliveryID = b.DeliveryID");
            sb.AppendLine("INNER JOIN DeliveryDetail de ON b.DeliveryGoodsID = de.DeliveryGoodsID");
            sb.AppendLine("INNER JOIN AssignScalar sa ON a.Warehouse_No = sa.Warehouse_No");
            sb.AppendLine("INNER JOIN CustomerAssignScalar ca ON sa.AssignScalarID = ca.AssignScalarID");
            // Here the document's Mode is matched to the assignment Mode, where sortings use Type.
            sb.AppendLine("AND a.Customer_ID = ca.Customer_ID AND a.[Mode] = ca.Mode");

            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_No = c.ID", tbGoodsFilter));
            if (!string.IsNullOrEmpty(tbAssignScalarFilter)) sb.AppendLine(string.Format("INNER JOIN {0} d ON sa.AssignScalarID = d.ID", tbAssignScalarFilter));
            // Only posted deliveries of Type 1 or 2 count as shipped quantity.
            sb.AppendLine("WHERE 1 = 1 AND Posted = 1 AND (Type=1 OR Type=2)");
            //查询条件，根据传入参数动态生成SQL
            sb.AppendLine(GetWhereString("a"));
            sb.AppendLine("GROUP BY a.OrderID, sa.AssignScalarID,a.Warehouse_No,b.Goods_No");
            sb.AppendLine(otherItem);

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 额度配货和额度发货横排尺码，转为纵排
        /// </summary>
        private void GetVerticalSize()
        {
            // The columns added here must line up with the empty placeholder table built below,
            // because the INSERTs fill it by position.
            string selectField = string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : ", " + outItemHelper.OutItem;
            string otherItem = "";              //需要输出的其他项目
            string joinAndWhereSqlString = "";   //计算出来的join sql语句条件

            #region 生成join字符串
            //根据传入条件，动态生成join
            if (selectField.Contains("颜色"))
            {
                otherItem += ",CAST('' AS varchar(50)) AS ColorID";
                joinAndWhereSqlString += ",a.ColorID";
            }
            if (selectField.Contains("内长"))
            {
                otherItem += ",CAST('' AS varchar(50)) AS Long";
                joinAndWhereSqlString += ",a.Long";
            }
            #endregion

            //使用StringBuilder，否则sql语句超出最大字符时会报错(老的sb仍然在用)
            StringBuilder orderSB = new StringBuilder();
            _tmpVerticalSize = Dorvitec.Business.ReportBusiness.Generic.GetTmpTableName();
            // TOP 0 with CAST expressions creates an empty table whose column types are fixed by
            // the casts, so that the INSERTs below have a target.
            orderSB.AppendLine(" SELECT top 0 CAST('' AS varchar(50)) AS AssignScalarID,CAST('' AS varchar(50)) AS Warehouse_No,CAST('' AS varchar(50)) Goods_No");
            orderSB.AppendLine(otherItem);
            orderSB.AppendLine(",CAST('' AS varchar(30)) AS Size, CAST(0 AS DECIMAL(9,2)) AS DisplayIndex,CAST('' AS varchar(30)) AS OrderID");
            orderSB.AppendLine(",0 AS ScalarSorting");

            orderSB.AppendLine(",0 AS ScalarDelivery");
            orderSB.AppendLine(" INTO " + _tmpVerticalSize);

            // Turns each size column into rows: for every size index it runs one INSERT from
            // sorting and one from delivery. For example, with 3 sizes the batch holds the create
            // statement plus 6 INSERTs, all sent in a single call.
            for (int i = 1; i <= intSizeCount; i++)
            {
                //配货数量
                orderSB.AppendLine(" INSERT " + _tmpVerticalSize);
                orderSB.AppendLine(" SELECT a.AssignScalarID,a.Warehouse_No,a.Goods_No");
                orderSB.AppendLine(joinAndWhereSqlString);
                orderSB.AppendLine(",i.Size, i.DisplayIndex, a.OrderID");
                orderSB.AppendLine(string.Format(",ISNULL(a.S{0},0) AS ScalarSorting", i));
                orderSB.AppendLine(",0 AS ScalarDelivery");
                orderSB.AppendLine("FROM " + _TmpScalarSorting + " a ");
                orderSB.AppendLine("LEFT JOIN Goods g ON g.Goods_No = a.Goods_No");
                // The size label and display order come from DictSize for the item's size class
                // and the column name S1..Sn. Because the join is a LEFT JOIN, Size stays null if
                // no entry exists.
                orderSB.AppendLine(string.Format("LEFT JOIN DictSize i ON g.Size_Class = i.Size_Class AND FieldName = 'S{0}' ",i));
                // Only nonzero quantities become rows, which keeps the vertical table small. A
                // size with nothing sorted or shipped has no row, and the final ISNULLs give 0 for
                // it.
                orderSB.AppendLine(string.Format("WHERE (a.S{0} <> 0 AND a.S{0} IS NOT NULL)", i));

                //发货数量
                orderSB.AppendLine(" INSERT " + _tmpVerticalSize);
                orderSB.AppendLine(" SELECT a.AssignScalarID,a.Warehouse_No,a.Goods_No");
                orderSB.AppendLine(joinAndWhereSqlString);
                orderSB.AppendLine(",i.Size, i.DisplayIndex, a.OrderID");
                orderSB.AppendLine(",0 AS ScalarSorting");
                orderSB.AppendLine(string.Format(",ISNULL(a.S{0},0) AS ScalarDelivery", i));
                orderSB.AppendLine("FROM " + _TmpScalarDelivery + " a ");
                orderSB.AppendLine("LEFT JOIN Goods g ON g.Goods_No = a.Goods_No");
                orderSB.AppendLine(string.Format("LEFT JOIN DictSize i ON g.Size_Class = i.Size_Class AND FieldName = 'S{0}' ", i));
                orderSB.AppendLine(string.Format("WHERE (a.S{0} <> 0 AND a.S{0} IS NOT NULL)", i));
            }
            da.ExecuteNonQuery(orderSB.ToString());
        }

        //对预处理好的尺码横排转纵向后的数据求和
        private void GetVerticalSizeSum()
        {
            // Totals sorting and delivery per quota, warehouse and item, plus any chosen colour,
            // length, size or order number. This output feeds the displayed sorted and shipped
            // columns of the result.
            string selectField = string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : ", " + outItemHelper.OutItem;
            //需要输出的其他项目
            string otherItem = "";
            if (selectField.Contains("颜色"))
            {
                otherItem += ",a.ColorID";
            }
            if (selectField.Contains("内长"))
            {
                otherItem += ",a.Long";
            }
            if (selectField.Contains("尺码"))
            {
                otherItem += ",a.Size";
            }
            if (selectField.Contains("订单号"))
            {
                otherItem += ",a.OrderID";
            }
            StringBuilder orderSB = new StringBuilder();
            _tmpVerticalSizeSum = Dorvitec.Business.ReportBusiness.Generic.GetTmpTableName();
            orderSB.AppendLine(" SELECT a.AssignScalarID,a.Warehouse_No,a.Goods_No");
            orderSB.AppendLine(otherItem);
            // Each vertical row has a value in only one of the two columns, so summing both
            // columns merges the sorting and delivery rows of the same key into one row.
            orderSB.AppendLine(",SUM(ISNULL(ScalarSorting, 0)) AS ScalarSorting, SUM(ISNULL(ScalarDelivery, 0)) AS ScalarDelivery");
            orderSB.AppendLine(" INTO " + _tmpVerticalSizeSum);

            orderSB.AppendLine("FROM " + _tmpVerticalSize + " a ");

            orderSB.AppendLine("GROUP BY a.AssignScalarID,a.Warehouse_No,a.Goods_No");
            orderSB.AppendLine(otherItem);//group by 一样
            da.ExecuteNonQuery(orderSB.ToString());
        }

        //对预处理好的尺码横排转纵向后的数据求和,不需要orderid
        private void GetVerticalSizeSumNoOrder()
        {
            // Same totals as the previous step but never split by OrderID. The result uses these
            // totals for the stock figures so that they stay per quota line even when orders are
            // listed.
            string selectField = string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : ", " + outItemHelper.OutItem;
            //需要输出的其他项目
            string otherItem = "";
            if (selectField.Contains("颜色"))
            {
                otherItem += ",a.ColorID";
            }
            if (selectField.Contains("内长"))
            {
                otherItem += ",a.Long";
            }
            if (selectField.Contains("尺码"))
            {
                otherItem += ",a.Size";
            }
            StringBuilder orderSB = new StringBuilder();
            _tmpVerticalSizeSumNoOrder = Dorvitec.Business.ReportBusiness.Generic.GetTmpTableName();
            orderSB.AppendLine(" SELECT a.AssignScalarID,a.Warehouse_No,a.Goods_No");
            orderSB.AppendLine(otherItem);
            orderSB.AppendLine(",SUM(ISNULL(ScalarSorting, 0)) AS ScalarSorting, SUM(ISNULL(ScalarDelivery, 0)) AS ScalarDelivery");
            orderSB.AppendLine(" INTO " + _tmpVerticalSizeSumNoOrder);

            orderSB.AppendLine("FROM " + _tmpVerticalSize + " a ");
            orderSB.AppendLine("GROUP BY a.AssignScalarID,a.Warehouse_No,a.Goods_No");
            orderSB.AppendLine(otherItem);//group by 一样
            da.ExecuteNonQuery(orderSB.ToString());
        }

        /// <summary>
        /// 合并数据，生成结果集合
        /// </summary>
        private DataSet GetResultData()
        {
            string selectField = string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : ", " + outItemHelper.OutItem;

            string tmpTable = Dorvitec.Business.ReportBusiness.Generic.GetTmpTableName();
            sb.Length = 0;

            //查询额度数据
            sb.AppendLine("Select Da.Warehouse_No AS 仓库编号, w1.Warehouse_Na AS 仓库名称,Da.AssignScalarID AS 额度编号,w.Remark AS 额度说明,Da.Goods_No AS 货号, g.Goods_Name AS 货品名称 " + selectField);
            // The stock columns are worked out from the order-free totals b. For example, an
            // allocation of 100 with 20 sorted-unshipped and 30 shipped gives 额度库存 100-30=70 and
            // 额度可用库存 100-20-30=50. ISNULL turns missing totals into 0.
            sb.AppendLine(",ISNull(Da.Quantity,0) AS 分配数,ISNull(a.ScalarSorting,0) AS 配货未发货数,ISNull(a.ScalarDelivery,0) AS 发货数,ISNull(Da.Quantity,0)-ISNull(b.ScalarDelivery,0) AS 额度库存,ISNull(Da.Quantity,0)-ISNull(b.ScalarSorting,0)-ISNull(b.ScalarDelivery,0) AS 额度可用库存");

            sb.AppendLine(" INTO " + tmpTable);
            sb.AppendLine("FROM " + _TmpScalarData + " Da");

            // Alias a may hold several rows per quota line when order numbers are output, so the
            // result then has one row per order. The stock columns all come from b and repeat on
            // each of those rows.
            GetJoinFieldSQL("a", selectField, _tmpVerticalSizeSum, sb);
            GetJoinFieldSQL("b", selectField, _tmpVerticalSizeSumNoOrder, sb);

            sb.AppendLine("LEFT JOIN Goods g ON Da.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN AssignScalar w ON w.AssignScalarID =Da.AssignScalarID");
            sb.AppendLine("LEFT JOIN Warehouse w1 ON w1.Warehouse_No = w.Warehouse_No");
            if (selectField.Contains("颜色"))
            {
                sb.AppendLine("LEFT JOIN DictColor e ON Da.ColorID = e.ColorID");
            }
            da.ExecuteNonQuery(sb.ToString());

            // The filled result table is handed to the shared page builder, which produces the
            // returned DataSet.
            DataSet ds = Dorvitec.Business.ReportBusiness.Generic.BuildPageDataTable(da, tmpTable);
            return ds;
        }

        /// <summary>
        /// 获取表连接字符串
        /// </summary>
        /// <param name="pre">连接表的别名</param>
        /// <param name="selectField">条件</param>
        /// <param name="joinTable">要连接的表名</param>
        /// <param name="sb">现有的sql语句</param>
        private void GetJoinFieldSQL(string pre, string selectField, string joinTable, StringBuilder sb)
        {
            // Joins a summary table to the quota rows on quota, warehouse and item, plus colour,
            // length and size when chosen. The keys must match the GROUP BY of the summary, or
            // totals would be split or miss.
            sb.AppendLine("LEFT JOIN [" + joinTable + "] " + pre + " ON Da.AssignScalarID = " + pre+".AssignScalarID");
            sb.AppendLine("AND Da.Warehouse_No= "+pre+".Warehouse_No AND Da.Goods_No = " + pre + ".Goods_No ");
            if (selectField.Contains("颜色"))
            {
                sb.AppendLine("AND Da.ColorID = " + pre + ".ColorID ");
            }
            if (selectField.Contains("内长"))
            {
                sb.AppendLine("AND Da.Long = " + pre + ".Long  ");
            }
            if (selectField.Contains("尺码"))
            {
                sb.AppendLine("AND Da.[Size] = " + pre + ".[Size] ");
            }
        }

        private DataSet GetSortingDetail(string assignScalarID, string warehouseNo,string goodsNo, string colorID, string goodsLong, string sizeFieldName)
        {
         
            string strWhere = "";

            if (!string.IsNullOrEmpty(colorID))
            {
                strWhere += "AND de.ColorID='" + SqlText(colorID) + "'";
            }
            if (!string.IsNullOrEmpty(goodsLong))
            {
                strWhere += "AND de.Long='" + SqlText(goodsLong) + "'";
            }
            if (!string.IsNullOrEmpty(sizeFieldName))
            {
                // The size column name is placed in brackets with any ] doubled, and the filter
                // keeps only detail rows that hold quantity in that size.
                strWhere += string.Format("AND de.[{0}] > 0", sizeFieldName.Replace("]", "]]"));
            }

            sb.Length = 0;
            sb.AppendLine("SELECT a.SortingID AS N'配货单号', a.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库简称',a.Manual_ID AS N'手工单号',a.Sorting_Date AS N'配货日期'");
            sb.AppendLine("FROM Sorting a");
            sb.AppendLine("INNER JOIN SortingGoods b ON a.SortingID = b.SortingID");
            sb.AppendLine("INNER JOIN SortingDetail de ON b.SortingGoodsID = de.SortingGoodsID");
            sb.AppendLine("INNER JOIN AssignScalar sa ON a.Warehouse_No = sa.Warehouse_No");
            sb.AppendLine("INNER JOIN CustomerAssignScalar ca ON sa.AssignScalarID = ca.AssignScalarID AND a.Customer_ID = ca.Customer_ID AND a.[Type] = ca.Mode");
            sb.AppendLine("INNER JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");
            // Filters on Posted = 1 and leaves out sortings that already have a posted delivery.
            // The join conditions match those in GetSorting, with the quota, warehouse and item
            // given by the caller.
            sb.AppendLine("WHERE 1 = 1 AND Posted = 1");
            sb.AppendLine(string.Format("AND sa.AssignScalarID='{0}' AND a.Warehouse_No = '{1}' AND b.Goods_No = '{2}'", SqlText(assignScalarID), SqlText(warehouseNo), SqlText(goodsNo)));
            sb.AppendLine(strWhere);
            sb.AppendLine("AND NOT Exists( SELECT 1 FROM Delivery WHERE Posted = 1 AND A.SortingID = SortingID )");

            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }

        private DataSet GetDeliveryDetail(string assignScalarID, string warehouseNo, string goodsNo, string colorID, string goodsLong, string sizeFieldName)
        {
            string strWhere = "";

            if (!string.IsNullOrEmpty(colorID))
            {
                strWhere += "AND de.ColorID='" + SqlText(colorID) + "'";
            }
            if (!string.IsNullOrEmpty(goodsLong))
            {
                strWhere += "AND de.Long='" + SqlText(goodsLong) + "'";
            }
            if (!string.IsNullOrEmpty(sizeFieldName))
            {
                strWhere += string.Format("AND de.[{0}] > 0", sizeFieldName.Replace("]", "]]"));
            }

            sb.Length = 0;
            sb.AppendLine("SELECT a.DeliveryID AS N'出货单号', a.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库简称',a.Manual_ID AS N'手工单号',a.Delivery_Date AS N'配货日期'");
            sb.AppendLine("FROM Delivery a");
            sb.AppendLine("INNER JOIN DeliveryGoods b ON a.DeliveryID = b.DeliveryID");
            sb.AppendLine("INNER JOIN DeliveryDetail de ON b.DeliveryGoodsID = de.DeliveryGoodsID");
            sb.AppendLine("INNER JOIN AssignScalar sa ON a.Warehouse_No = sa.Warehouse_No");
            sb.AppendLine("INNER JOIN CustomerAssignScalar ca ON sa.AssignScalarID = ca.AssignScalarID AND a.Customer_ID = ca.Customer_ID AND a.[Mode] = ca.Mode");
            sb.AppendLine("INNER JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("WHERE 1 = 1 AND Posted = 1 AND (Type=1 OR Type=2)");
            // Caller values are escaped with SqlText before being written into the quoted
            // literals. The filters match GetDelivery, so the listed documents are the ones behind
            // the shipped quantity.
            sb.AppendLine(string.Format("AND sa.AssignScalarID='{0}' AND a.Warehouse_No = '{1}' AND b.Goods_No = '{2}'", SqlText(assignScalarID), SqlText(warehouseNo), SqlText(goodsNo)));
            sb.AppendLine(strWhere);

            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
    }
}
