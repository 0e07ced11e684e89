/*
 * Builds an owed-quantity report of posted orders, set against their pending sorting and posted
 * deliveries, per order, customer, goods, ColorID and Long, with optional warehouse stock.
 * Calculate first runs InitData, which opens one connection and turns the condition DataSet into
 * filter tables and fields. pssOpenData then fills one temp table from three sources and reshapes
 * it into vertical or horizontal size layout. Order rows add to the 逻辑欠数$ columns while sorting
 * and delivery rows subtract from them, so summing that column gives the amount still owed. All
 * methods share da, sb and the filter names set by InitData, so InitData must run first.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Set DsCondition and UserNo, then call Calculate. Both properties are write-only and are read
    /// only inside InitData.
    /// </summary>
    public class RptOrderLogOweByBill
    {
        #region 属性变量
        /// <summary>
        /// Condition tables read by InitData. OtherFilter must exist and hold a row with ID
        /// 'OrderType', or the Select()[0] lookup throws. OutItem must also exist. WarehouseFilter,
        /// CustomerFilter, GoodsFilter and OrderFilter are optional.
        /// </summary>
        private DataSet _DsCondition;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// Passed to each Generic.Get*FilterByRight call when the customer, goods and warehouse
        /// filter tables are built.
        /// </summary>
        private string _UserNo;

        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // ManualConnection is set before a connection is attached. This keeps da on this one
            // connection across every statement of the report, until pssOpenData closes it and
            // clears the flag.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // Open only when the new connection comes back closed, so an already open connection
            // is not opened twice.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            
            //重组仓库条件表
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                // When the condition set has no WarehouseFilter, null is passed in place of the
                // selection. Either way the call returns the name of a table that has an ID
                // column.
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table on ID, because the data queries look rows up in it by ID.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            //重组客户条件表
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // Same pattern as the warehouse filter. The customer table is later matched
                // against Customer_ID in every data query.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            //重组商品条件表
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                // Same pattern again. The goods table is matched against Goods_No in the data
                // queries and is also passed to the stock helper.
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //重组订单条件表
            tbOrderFilter = string.Empty;
            // tbOrderFilter stays empty when no OrderFilter is given. GetOrderData,
            // GetSortingNoDeliveryData and GetDeliveryData test for that and then add no order
            // restriction.
            if (_DsCondition.Tables.Contains("OrderFilter"))
            {
                tbOrderFilter = Generic.GetTmpTableName();
                // The OrderFilter rows are copied into a new temp table. It must have an OrderID
                // column, both for the index and for the Exists tests that use it.
                da.DataTableToSqlTmpTable(tbOrderFilter, _DsCondition.Tables["OrderFilter"]);
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [IX_OrderID] ON [{0}](OrderID ASC) ON [PRIMARY]", tbOrderFilter));
            }

            //订单类型
            _OrderType = Convert.ToString(_DsCondition.Tables["OtherFilter"].Select("ID = 'OrderType'")[0]["Data"]).Trim();

            //竖格式
            IsVerticalSize = false;
            // IsVerticalSize becomes true only when the row exists and its Data is exactly "1".
            // Any other value keeps the horizontal size layout.
            DataRow[] drSize = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVerticalSize'");
            if (drSize.Length > 0)
            {
                if (drSize[0]["Data"].ToString() == "1") IsVerticalSize = true;
            }

            //开始时间
            beginDate = DateTime.MinValue;
            // A missing DateBegin leaves DateTime.MinValue, and a missing DateEnd leaves
            // DateTime.MaxValue. The query builders treat either sentinel as "no bound" and add no
            // date condition.
            drSize = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (drSize.Length > 0)
            {
                // Convert.ToDateTime throws if the Data text cannot be read as a date, which stops
                // the whole report.
                beginDate = Convert.ToDateTime(drSize[0]["Data"]);
            }
            //结束时间
            endDate = DateTime.MaxValue;
            drSize = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (drSize.Length > 0)
            {
                endDate = Convert.ToDateTime(drSize[0]["Data"]);
            }

            //统计项目
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }

        #region 私有变量
        /// <summary>
        /// Names of the filter temp tables built in InitData. The query builders put them into SQL
        /// text as table names.
        /// </summary>
        private string tbGoodsFilter;
        private string tbCustomerFilter;
        private string tbWarehouseFilter;
        private string tbOrderFilter;
        /// <summary>
        /// Date bounds, with MinValue and MaxValue as "no bound" sentinels. The end bound is
        /// applied as "before the next day", so the whole end day is included.
        /// </summary>
        private DateTime beginDate;
        private DateTime endDate;

        /// <summary>
        /// The one data access object shared by every step. Its connection stays open from InitData
        /// until the end of pssOpenData.
        /// </summary>
        private DataAccess da;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Shared SQL builder. Each method sets Length to 0 before building, so its text is only
        /// valid until the next method that uses sb.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Number of size columns S1..Sn. It is read once when the instance is created and drives
        /// every per-size loop and every SizeField call.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();
        /// <summary>
        /// Text list of order types from OtherFilter. When it is empty, each data query gets "1=2"
        /// and returns no rows.
        /// </summary>
        private string _OrderType;
        private bool IsVerticalSize;
        #endregion

        /// <summary>
        /// 计算报表，返回数据集
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // InitData sets every field pssOpenData reads, so the order of these two calls
            // matters.
            InitData();
            #region 计算数据
            return pssOpenData();
            #endregion
        }

        /// <summary>
        /// 计算主报表
        /// </summary>
        DataSet pssOpenData()
        {
            DataSet dsResult = null;
            DataTable dt = null;

            // tbStock and tbUseableStock are created only when stock is requested. tbSize is not
            // used below.
            string tbTempResult = Generic.GetTmpTableName();
            string tbStock = Generic.GetTmpTableName();
            string tbUseableStock = Generic.GetTmpTableName();
            string tbSize = Generic.GetTmpTableName();

            bool hasStock;
            string outItem = outItemHelper.OutItem;

            // CreateTempTable must come first to give the table its columns. The three sources
            // then insert rows, and UpdateOrderInfo fills header columns on all of them, so it
            // must follow the inserts.
            CreateTempTable(tbTempResult);
            GetOrderData(tbTempResult);
            GetSortingNoDeliveryData(tbTempResult);
            GetDeliveryData(tbTempResult);

            //获取库存数据
            hasStock = (outItem.Contains("库存"));
            if (hasStock)
            {
                GetStock(tbStock, tbUseableStock);
            }

            //填充信息
            UpdateOrderInfo(tbTempResult);

            if (IsVerticalSize)
            {
                // Vertical path: each size becomes its own row in tbVertical.
                string tbVertical = Generic.GetTmpTableName();

                AlterVerticalTable(tbTempResult, tbVertical);

                string tbTempStock = Generic.GetTmpTableName();
                if (outItem.Contains("仓库库存"))
                {
                    // The Quantity total is dropped before reshaping, so only the per-size columns
                    // are turned into rows. tbTempStock is created only here, and
                    // GetVerticalResult reads it only when #仓库库存# is in OutItem.
                    Generic.DropColumnOfTable(da, tbStock, "Quantity");
                    Generic.AlterRowToCol(da, tbStock, tbTempStock);
                }

                string tbTempUseableStock = Generic.GetTmpTableName();
                // Same reshaping for usable stock into tbTempUseableStock, done only when usable
                // stock is requested.
                if (outItem.Contains("仓库可用库存"))
                {
                    Generic.DropColumnOfTable(da, tbUseableStock, "Quantity");
                    Generic.AlterRowToCol(da, tbUseableStock, tbTempUseableStock);
                }

                dsResult = GetVerticalResult(tbVertical, tbTempStock, tbTempUseableStock);
            }
            else
            {
                // Horizontal path: the sizes stay as columns, and a size table is added so the
                // caller can label S1..Sn.
                dsResult = GetResult(tbTempResult, tbStock, tbUseableStock);
                dt = Generic.GetSizeTable(da, tbGoodsFilter);
                // A DataTable can belong to only one DataSet, and Add throws otherwise, so the
                // table is detached from any DataSet it already has.
                if (dt.DataSet != null)
                    dt.DataSet.Tables.Remove(dt);
                dt.TableName = "SizeClass";
                dsResult.Tables.Add(dt);
            }
            // Closes the shared connection and clears ManualConnection, ending the state InitData
            // set up.
            da.Close();
            da.ManualConnection = false;
            // Marks every row as Unchanged, so callers see the result with no pending edits.
            dsResult.AcceptChanges();
            return dsResult;

        }

        /// <summary>
        /// 更新订单信息
        /// </summary>
        private void UpdateOrderInfo(string tbTempResult)
        {
            // The inserts wrote only keys, quantities and prices; this fills the order header
            // columns. The LEFT JOIN keeps rows whose OrderID has no Orders match: their text
            // columns become '' and Order_Date becomes NULL. [Type] is overwritten from Orders for
            // every row, so delivery rows lose the Mode they stored there.
            StringBuilder sqlAppend = new StringBuilder();

            sqlAppend.Length = 0;
            sqlAppend.AppendLine(" UPDATE A SET Manual_ID = ISNULL(B.Manual_ID,''), Order_Date = B.Order_Date, [Type] = ISNULL(B.[Type],''), ");
            // Remark is cast to VARCHAR(400) to match the column width CreateTempTable gave it.
            sqlAppend.AppendLine("              Mode = ISNULL(B.[Mode],''), Remark = CAST(ISNULL(B.Remark,'') AS VARCHAR(400))");
            sqlAppend.AppendLine(" FROM [" + tbTempResult + "] A");
            sqlAppend.AppendLine("      LEFT JOIN Orders B ON A.OrderID = B.OrderID");
            da.ExecuteNonQuery(sqlAppend.ToString());

            sqlAppend.Length = 0;
            // Deliver_Date comes from the OrderGoods line with the same order and goods. Rows with
            // no such line get NULL.
            sqlAppend.AppendLine(" UPDATE A SET Deliver_Date = B.Deliver_Date");
            sqlAppend.AppendLine(" FROM [" + tbTempResult + "] A");
            sqlAppend.AppendLine("      LEFT JOIN OrderGoods B ON A.OrderID = B.OrderID AND A.Goods_No = B.Goods_No");
            da.ExecuteNonQuery(sqlAppend.ToString());
        }

        /// <summary>
        ///  创建临时表
        /// </summary>
        /// <param name="tbTempResult"></param>
        private void CreateTempTable(string tbTempResult)
        {
            // SELECT TOP 0 ... INTO creates an empty table whose column types are taken from the
            // source columns. The tables are listed without a join condition because no row is
            // read. Each of the four prefixes gets per-size columns from SizeField, which later
            // SQL reads as prefix plus S1..Sn.
            sb.Length = 0;
            sb.AppendLine("select top 0 a.OrderID, a.Manual_ID, a.Order_Date, a.Customer_ID, a.[Type], a.Mode, CAST(a.Remark AS VARCHAR(400)) As Remark, b.Goods_No, b.Deliver_Date, c.ColorID, c.Long");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "订货$"));
            // Quantity columns take the type of OrderGoods.Quantity, and amount columns are fixed
            // to DECIMAL(18,2). Unitprice is filled only by order rows. Unitprice2 is filled by
            // every source with that source's own price.
            sb.AppendLine(",b.Quantity as 订货$数量,b.Unitprice,b.Unitprice Unitprice2,CONVERT(DECIMAL(18,2),0) as 订货$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "配货未出$"));
            sb.AppendLine(",b.Quantity as 配货未出$数量,CONVERT(DECIMAL(18,2),0) as 配货未出$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "出货$"));
            sb.AppendLine(",b.Quantity as 出货$数量,CONVERT(DECIMAL(18,2),0) as 出货$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "逻辑欠数$"));
            sb.AppendLine(",b.Quantity as 逻辑欠数$数量,CONVERT(DECIMAL(18,2),0) as 逻辑欠数$金额");
            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from Orders a,OrderGoods b,OrderDetail c ");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 生成竖列数据临时表
        /// </summary>
        /// <param name="colTable"></param>
        private void AlterVerticalTable(string rowTable, string colTable)
        {
            // Writes to colTable one row per order line and size name, with quantities and amounts
            // summed across the three sources. rowTable must have the layout made by
            // CreateTempTable.
            StringBuilder sql = new StringBuilder();
            string tbVertical = Generic.GetTmpTableName();

            sql.Length = 0;
            sql.Append(" CASE ");
            for (int i = 1; i <= intSizeCount; i++)
                sql.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN ISNULL(S{0},0) ", i.ToString());
            sql.Append(" END ");
            string sqlColRel = sql.ToString();

            sql.Length = 0;
            // Empty staging table. Size holds the size name as VARCHAR(50), and Unitprice is
            // renamed to the 订货$订货价 column.
            sql.AppendLine(" SELECT TOP 0 OrderID, Manual_ID, Order_Date, Customer_ID, [Type], Mode, Remark, Goods_No, Deliver_Date, ColorID, Long, CAST('' AS VARCHAR(50)) AS Size, ");
            sql.AppendLine("        订货$数量,Unitprice 订货$订货价,订货$金额, 配货未出$数量,配货未出$金额, 出货$数量,出货$金额, 逻辑欠数$数量,逻辑欠数$金额");
            sql.AppendLine(" INTO " + tbVertical);
            sql.AppendLine(" FROM [" + rowTable + "]");
            da.ExecuteNonQuery(sql.ToString());

            sql.Length = 0;
            // This SQL is a template: every {0} is replaced with a size index, and it is run once
            // per size.
            sql.AppendLine(" INSERT INTO [" + tbVertical + "]( OrderID, Manual_ID, Order_Date, Customer_ID, [Type], Mode, Remark, Goods_No, Deliver_Date, ColorID, Long,  ");
            sql.AppendLine("        Size, 订货$数量,订货$订货价,订货$金额, 配货未出$数量,配货未出$金额, 出货$数量,出货$金额, 逻辑欠数$数量,逻辑欠数$金额  )");
            sql.AppendLine(" SELECT A.OrderID, A.Manual_ID, A.Order_Date, A.Customer_ID, A.[Type], A.Mode, A.Remark, A.Goods_No, A.Deliver_Date, A.ColorID, A.Long, B.Size,");
            sql.AppendLine("        ISNULL(订货$S{0},0),ISNULL(A.UnitPrice,0),ISNULL(A.Unitprice2,0)*ISNULL(订货$S{0},0)");
            sql.AppendLine(", ISNULL(配货未出$S{0},0), ISNULL(A.Unitprice2,0)*ISNULL(配货未出$S{0},0)");
            sql.AppendLine(", ISNULL(出货$S{0},0), ISNULL(A.Unitprice2,0)*ISNULL(出货$S{0},0), ISNULL(逻辑欠数$S{0},0), ISNULL(A.Unitprice2,0)*ISNULL(逻辑欠数$S{0},0)");
            sql.AppendLine(" FROM [" + rowTable + "] A");
            // vGoodsSize supplies the size name for this goods and field. A goods with no row for
            // S{i} gets no row for that size.
            sql.AppendLine("      INNER JOIN vGoodsSize B ON A.Goods_No = B.Goods_No");
            sql.AppendLine(" WHERE B.FieldName = 'S{0}'");
            // Skips a size when all four of its quantities are zero. For example, a row with only
            // 订货$S2 = 5 and Unitprice2 = 20 yields just one row, for S2, with quantity 5 and
            // amount 100.
            sql.AppendLine(" AND (ISNULL(订货$S{0},0)<>0 OR ISNULL(配货未出$S{0},0)<>0 OR ISNULL(出货$S{0},0)<>0 OR ISNULL(逻辑欠数$S{0},0)<>0)");
            string strColTemp = sql.ToString();
            // With intSizeCount = 3, the template runs three times, for S1, S2 and S3.
            for (int i = 1; i <= intSizeCount; i++)
            {
                da.ExecuteNonQuery(string.Format(strColTemp, i.ToString()));
            }

            sql.Length = 0;
            // Merges the order, sorting and delivery rows of one order line and size into a single
            // row. Sorting and delivery rows carry a price of 0 through ISNULL, so MAX keeps the
            // order price when it is positive.
            sql.AppendLine(" SELECT OrderID, Manual_ID, Order_Date, Customer_ID, [Type], Mode, Remark, Goods_No, Deliver_Date, ColorID, Long, Size, ");
            sql.AppendLine(" SUM(订货$数量) As 订货$数量,MAX(订货$订货价) As 订货$订货价,SUM(订货$金额) As 订货$金额, SUM(配货未出$数量) As 配货未出$数量");
            sql.AppendLine(", SUM(配货未出$金额) As 配货未出$金额, SUM(出货$数量) As 出货$数量, SUM(出货$金额) As 出货$金额, SUM(逻辑欠数$数量) As 逻辑欠数$数量");
            sql.AppendLine(", SUM(逻辑欠数$金额) As 逻辑欠数$金额");
            sql.AppendLine(" INTO " + colTable);
            sql.AppendLine(" FROM " + tbVertical);
            sql.AppendLine(" GROUP BY OrderID, Manual_ID, Order_Date, Customer_ID, [Type], Mode, Remark, Goods_No, Deliver_Date, ColorID, Long, Size");
            da.ExecuteNonQuery(sql.ToString());
        }

        /// <summary>
        /// 获取订单数据
        /// </summary>
        /// <param name="tbTempResult"></param>
        private void GetOrderData(string tbTempResult)
        {
            string condition = "";
            // Rows are limited to customers and goods present in the filter tables built by
            // InitData.
            condition += string.Format(" and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            condition += string.Format(" and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            // An empty order type list adds 1=2, so no rows are inserted. Otherwise Orders.Type
            // must be in the list built by Generic.QuoteInList.
            if (_OrderType == "")
            {
                condition += "    and 1=2 ";
            }
            else
            {
                condition += "    and ISNULL(a.Type, '') in (" + Generic.QuoteInList(_OrderType) + ") \n";
            }
            if (!string.IsNullOrEmpty(tbOrderFilter))
                condition += string.Format(" and Exists (select 1 from [{0}] where OrderID=a.OrderID) \n", tbOrderFilter);
            // The begin bound is inclusive from midnight of beginDate.
            if (beginDate != DateTime.MinValue && beginDate != DateTime.MaxValue)
                condition += " and a.Order_Date >= '" + beginDate.ToString("yyyy-MM-dd") + "'";
            // The end bound is exclusive at the day after endDate. An end date of day D gives
            // Order_Date < D+1, which keeps orders at any time on day D.
            if (endDate != DateTime.MinValue && endDate != DateTime.MaxValue)
                condition += " and a.Order_Date < '" + endDate.AddDays(1).ToString("yyyy-MM-dd") + "'";
            
            sb.Length = 0;
            // The same per-size quantities and amounts are written to both 订货$ and 逻辑欠数$. The
            // ordered amount is the starting owed amount, which the later sources reduce.
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(OrderID, Customer_ID,[Type],Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "订货$"));
            sb.AppendLine(",订货$数量,Unitprice,Unitprice2,订货$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "逻辑欠数$"));
            sb.AppendLine(",逻辑欠数$数量,逻辑欠数$金额)");
            sb.AppendLine("select a.OrderID, a.Customer_ID,a.[Type],b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            // The price goes into both Unitprice and Unitprice2. The prefix b.Unitprice*c. puts
            // the price in front of each size column in the amount expression.
            sb.AppendFormat(",b.Unitprice,b.Unitprice,{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "b.Unitprice*c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "b.Unitprice*c."));
            sb.AppendLine("from Orders a");
            sb.AppendLine("inner join OrderGoods b on a.OrderID=b.OrderID");
            sb.AppendLine("inner join OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
            // Only posted orders count.
            sb.AppendLine("where a.Posted=1");
            sb.AppendLine(condition);
            // Unitprice is in the grouping, so lines of the same goods, color and Long at
            // different prices stay as separate rows.
            sb.AppendLine("group by a.OrderID, a.Customer_ID,a.[Type],b.Goods_No,c.ColorID,c.Long,b.Unitprice");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获取配货数据
        /// </summary>
        /// <param name="tbTempResult">临时表</param>
        private void GetSortingNoDeliveryData(string tbTempResult)
        {
            string condition = "";
            // Only sortings linked to an order are counted.
            condition += " and ISNULL(a.OrderID,'') <> ''";
            condition += string.Format("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            condition += string.Format("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            if (_OrderType == "")
            {
                condition += "    and 1=2 ";
            }
            else
            {
                condition += "    and ISNULL(a.Type, '') in (" + Generic.QuoteInList(_OrderType) + ") \n";
            }
            if (!string.IsNullOrEmpty(tbOrderFilter))
                condition += string.Format(" and Exists (select 1 from [{0}] where OrderID=a.OrderID) \n", tbOrderFilter);

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(OrderID, Customer_ID,[Type],Goods_No,ColorID,Long,Unitprice2");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "配货未出$"));
            sb.AppendLine(",配货未出$数量,配货未出$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "逻辑欠数$"));
            sb.AppendLine(",逻辑欠数$数量,逻辑欠数$金额)");
            // The sorting line price goes only into Unitprice2, so Unitprice stays NULL on these
            // rows.
            sb.AppendLine("select a.OrderID, a.Customer_ID,a.[Type],b.Goods_No,c.ColorID,c.Long,b.Unitprice");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "b.Unitprice*c."));
            // The "-c." prefix negates the quantities written to 逻辑欠数$. Summed with the order rows
            // this gives, for example, 10 ordered + (-3) sorted pending + (-4) shipped = 3 owed.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
            sb.AppendFormat(",{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "-b.Unitprice*c."));
            sb.AppendLine("from Sorting a");
            sb.AppendLine("inner join SortingGoods b on a.SortingID=b.SortingID");
            sb.AppendLine("inner join SortingDetail c on b.SortingGoodsID=c.SortingGoodsID");
            // Only sortings with flag = 0 are read.
            sb.AppendLine("where a.flag=0 ");
            // Dates are checked on the linked order's Order_Date, with the same bounds as
            // GetOrderData, so the three sources cover the same orders.
            if (beginDate != DateTime.MinValue && beginDate != DateTime.MaxValue)
                sb.AppendLine(" and Exists (select 1 from Orders where OrderID=a.OrderID and Order_Date >= '" + beginDate.ToString("yyyy-MM-dd") + "')");
            if (endDate != DateTime.MinValue && endDate != DateTime.MaxValue)
                sb.AppendLine(" and Exists (select 1 from Orders where OrderID=a.OrderID and Order_Date < '" + endDate.AddDays(1).ToString("yyyy-MM-dd") + "')");
            // Skips sortings that already have a posted delivery of Type 1 or 2. That is the
            // delivery set GetDeliveryData counts, so such a quantity is not subtracted twice.
            sb.AppendLine("and Not Exists(select 1 from Delivery where ([Type]=1 or [Type]=2) and Posted=1 and SortingID=a.SortingID )");
            sb.AppendLine(condition);
            sb.AppendLine("group by a.OrderID, a.Customer_ID,a.[Type],b.Goods_No,c.ColorID,c.Long,b.Unitprice");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获取出货数据
        /// </summary>
        /// <param name="tbTempResult"></param>
        private void GetDeliveryData(string tbTempResult)
        {
            string condition = "";
            condition += " and ISNULL(a.OrderID,'') <> ''";
            condition += string.Format("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            condition += string.Format("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            if (_OrderType == "")
            {
                condition += "    and 1=2 ";
            }
            else
            {
                // Deliveries are matched on their Mode, not their Type, against the same order
                // type list.
                condition += "    and ISNULL(a.Mode, '') in (" + Generic.QuoteInList(_OrderType) + ") \n";
            }
            if (!string.IsNullOrEmpty(tbOrderFilter))
                condition += string.Format(" and Exists (select 1 from [{0}] where OrderID=a.OrderID) \n", tbOrderFilter);

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(OrderID, Customer_ID,[Type],Goods_No,ColorID,Long,Unitprice2");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "出货$"));
            sb.AppendLine(",出货$数量,出货$金额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "逻辑欠数$"));
            sb.AppendLine(",逻辑欠数$数量,逻辑欠数$金额)");
            // The delivery's Mode is stored in the [Type] column, and BalancePrice is used as the
            // price for Unitprice2 and the amounts.
            sb.AppendLine("select a.OrderID, a.Customer_ID,a.[Mode],b.Goods_No,c.ColorID,c.Long,b.BalancePrice");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "b.BalancePrice*c."));
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
            // Shipped quantities and amounts are negated into 逻辑欠数$, just as the sorting rows are.
            sb.AppendFormat(",{0} as Amount \n", SizeField.GetSizeSumField(intSizeCount, "-b.BalancePrice*c."));
            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            // Only posted deliveries of Type 1 or 2 are read.
            sb.AppendLine("where a.Posted=1 and a.Type in (1,2)");
            if (beginDate != DateTime.MinValue && beginDate != DateTime.MaxValue)
                sb.AppendLine(" and Exists (select 1 from Orders where OrderID=a.OrderID and Order_Date >= '" + beginDate.ToString("yyyy-MM-dd") + "')");
            if (endDate != DateTime.MinValue && endDate != DateTime.MaxValue)
                sb.AppendLine(" and Exists (select 1 from Orders where OrderID=a.OrderID and Order_Date < '" + endDate.AddDays(1).ToString("yyyy-MM-dd") + "')");
            sb.AppendLine(condition);
            sb.AppendLine("group by a.OrderID, a.Customer_ID,a.[Mode],b.Goods_No,c.ColorID,c.Long,b.BalancePrice");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获取库存数据
        /// </summary>
        /// <param name="tbStock">存储库存结果的临时表</param>
        /// <param name="tbUseableStock">存储可用库存的临时表</param>
        private void GetStock(string tbStock, string tbUseableStock)
        {
            string tempTable = Generic.GetTmpTableName();
            string outItem = outItemHelper.OutItem;
            // tempTable is passed by ref, so the name the helper leaves in it is the table that is
            // read and then dropped.
            StockHelper stockHelper = new StockHelper(da);

            if (outItem.Contains("仓库库存"))
            {
                // Stock is recalculated as of DateTime.Today for the goods and warehouse filter
                // tables, both keyed by their ID column.
                stockHelper.ReCalcStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", DateTime.Today, ref tempTable);
                sb.Length = 0;
                sb.AppendLine("select Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, ""));
                sb.AppendLine("into " + tbStock);
                sb.AppendLine("from " + tempTable);
                // Sums each Goods_No, ColorID and Long across all warehouses in the filter, per
                // size and in total.
                sb.AppendLine("group by Goods_No,ColorID,Long");
                da.ExecuteNonQuery(sb.ToString());
                // Drops the helper table before tempTable is reused for usable stock.
                da.ExecuteNonQuery("p_DropTable " + tempTable);
            }

            if (outItem.Contains("仓库可用库存"))
            {
                // Usable stock follows the same steps, without a date argument.
                stockHelper.ReCalcUsableStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", ref tempTable);
                sb.Length = 0;
                sb.AppendLine("select Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, ""));
                sb.AppendLine("into " + tbUseableStock);
                sb.AppendLine("from " + tempTable);
                sb.AppendLine("group by Goods_No,ColorID,Long");
                da.ExecuteNonQuery(sb.ToString());
                da.ExecuteNonQuery("p_DropTable " + tempTable);
            }
        }
        /// <summary>
        /// 计算竖尺格式的报表
        /// </summary>
        /// <param name="tbTempResult"></param>
        /// <param name="tbStock"></param>
        /// <param name="tbUsableStock"></param>
        /// <returns></returns>
        DataSet GetVerticalResult(string tbTempResult, string tbStock, string tbUsableStock)
        {
            // The group and order clauses come from the helper. Size grouping and ordering are
            // appended here when requested.
            string outItem = outItemHelper.OutItem;
            string tempTable = Generic.GetTmpTableName();
            string tempTable2 = Generic.GetTmpTableName();
            string item = "";
            string relation = "";
            string group = outItemHelper.GroupItem;
            string order = outItemHelper.OrderItem;

            #region 组成条件

            bool hasSize = false;
            bool hasQty = false;
            bool hasStock = false;
            bool hasUsableStock = false;

            // Each flag token is removed from the select list and remembered, and the token's
            // columns are added back later in a fixed place.
            if (outItem.Contains("#尺码#"))
            {
                hasSize = true;
                outItem = outItem.Replace("#尺码#", "");
                // Removing a token can leave an empty slot. For example, "a, #尺码#, b" becomes "a,
                // , b", and the Replace turns it into "a, b".
                outItem = outItem.Replace(", ,", ",");
            }
            if (outItem.Contains("#数量#"))
            {
                hasQty = true;
                outItem = outItem.Replace("#数量#", "");
                outItem = outItem.Replace(", ,", ",");
            }
            if (outItem.Contains("#仓库库存#"))
            {
                hasStock = true;
                outItem = outItem.Replace("#仓库库存#", "");
                outItem = outItem.Replace(", ,", ",");
            }
            if (outItem.Contains("#仓库可用库存#"))
            {
                hasUsableStock = true;
                outItem = outItem.Replace("#仓库可用库存#", "");
                outItem = outItem.Replace(", ,", ",");
            }

            if (outItem.Contains("#订货价#"))
            {
                // In the vertical table the price is the 订货$订货价 column made by AlterVerticalTable.
                outItem = outItem.Replace("#订货价#", "MAX(订货$订货价) AS 订货$订货价");
            }
            if (outItem.Contains("#结算额#"))
            {
                outItem = outItem.Replace("#结算额#", "sum(t1.订货$金额) as 订货$金额,sum(t1.配货未出$金额) as 配货未出$金额,sum(t1.出货$金额) as 出货$金额,sum(t1.逻辑欠数$金额) as 逻辑欠数$金额 \n ");
            }
            outItem = outItem.Trim();
            // A lone comma left after all tokens are removed means no other select items remain.
            if (outItem == ",")
            {
                outItem = "";
            }
            if (outItem.Length > 0)
            {
                // Strips a leading or trailing comma left by a removed token at either end.
                if (outItem[0] == ',')
                {
                    outItem = outItem.Substring(1);
                }
                if (outItem[outItem.Length - 1] == ',')
                {
                    outItem = outItem.Remove(outItem.Length - 1);
                }
            }

            if (hasSize)
            {
                // Size becomes both a column and a grouping key. S.DisplayIndex is grouped too, so
                // it can be used for ordering.
                outItem += ", t1.Size AS 尺码";
                group += ", t1.Size, S.DisplayIndex";
            }
            if (hasQty)
            {
                outItem += ",sum(t1.订货$数量) as 订货$数量,sum(t1.配货未出$数量) as 配货未出$数量,sum(t1.出货$数量) as 出货$数量,sum(t1.逻辑欠数$数量) as 逻辑欠数$数量 \n ";
                // Stock is joined once per matching result row, so summing it would multiply the
                // stock. MAX reports the single grouped value instead.
                if (hasStock)
                    outItem += ",max(t2.Quantity) as 仓库库存$数量";
                if (hasUsableStock)
                    outItem += ",max(t3.Quantity) as 仓库可用库存$数量";
            }

            // The join keys between the result and the stock tables are chosen from the text of
            // the select list. Each relation uses {1} as a placeholder for the stock table alias
            // number.
            if (outItem.Contains("货号"))
            {
                item += "Goods_No,";
                relation += " and t{1}.Goods_No=t1.Goods_No";
            }
            if (outItem.Contains("颜色"))
            {
                item += "ColorID,";
                relation += " and t{1}.ColorID=t1.ColorID";
            }
            if (outItem.Contains("内长"))
            {
                item += "Long,";
                relation += " and t{1}.Long=t1.Long";
            }
            if (hasSize)
            {
                item += "Size,";
                relation += " and t{1}.Size=t1.Size";
                // Orders the sizes by their dictionary DisplayIndex after the helper's ordering.
                order += ", S.DisplayIndex";
            }

            #endregion

            sb.Length = 0;
            // Stock is summed to the chosen keys. With no keys there is no GROUP BY, which gives
            // one total row that "on 1=1" joins to every result row.
            if (hasStock)
            {
                sb.AppendLine("select " + item);
                sb.AppendLine("sum(Quantity) as Quantity");
                sb.AppendLine("into " + tempTable);
                sb.AppendLine("from " + tbStock);
                if (item.Length > 0) sb.AppendLine("group by " + item.Remove(item.Length - 1));
            }
            if (hasUsableStock)
            {
                sb.AppendLine("select " + item);
                sb.AppendLine("sum(Quantity) as Quantity");
                sb.AppendLine("into " + tempTable2);
                sb.AppendLine("from " + tbUsableStock);
                if (item.Length > 0) sb.AppendLine("group by " + item.Remove(item.Length - 1));
            }
            // Both stock SELECT INTO statements run in one batch, and only if either was built.
            if (sb.Length > 0)
                da.ExecuteNonQuery(sb.ToString());

            string strResult = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" select " + outItem);
            sb.AppendLine(" into " + strResult);
            sb.AppendFormat(" from {0} t1 \n", tbTempResult);
            if (hasStock)
                sb.AppendFormat("left join {0} t2 on 1=1 " + relation + " \n ", tempTable, "2");
            if (hasUsableStock)
                sb.AppendFormat("left join {0} t3 on 1=1 " + relation + " \n ", tempTable2, "3");
            sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
            // A LEFT JOIN is used, so sizes missing from DictSize still appear, with a NULL
            // DisplayIndex.
            sb.AppendLine("left join DictSize S ON G.Size_Class = S.Size_Class AND t1.Size = S.Size");
            // These inner joins drop result rows that have no Goods, color, Customer or
            // vGoodsDpPrice match.
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=t1.Customer_ID");
            sb.AppendLine("inner join vGoodsDpPrice vdp on vdp.Goods_No=t1.Goods_No and vdp.Customer_ID=t1.Customer_ID");
            sb.AppendLine(group);
            sb.AppendLine(order);
            da.ExecuteNonQuery(sb.ToString());

            // The result is built into a temp table and then read back as a DataSet by
            // Generic.BuildPageDataTable.
            DataSet ds = Generic.BuildPageDataTable(da, strResult);
            return ds;
        }
        /// <summary>
        /// 计算横尺码形式的报表
        /// </summary>
        /// <param name="tbTempResult"></param>
        /// <param name="tbStock"></param>
        /// <param name="tbUsableStock"></param>
        /// <returns></returns>
        DataSet GetResult(string tbTempResult, string tbStock, string tbUsableStock)
        {
            // Same token handling as GetVerticalResult, but sizes stay as columns, with one set of
            // S1..Sn per prefix.
            string outItem = outItemHelper.OutItem;
            string tempTable = Generic.GetTmpTableName();
            string tempTable2 = Generic.GetTmpTableName();
            string item = "";
            string relation = "";

            #region 组成条件

            bool hasSize = false;
            bool hasQty = false;
            bool hasStock = false;
            bool hasUsableStock = false;
            if (outItem.Contains("#尺码#"))
            {
                hasSize = true;
                outItem = outItem.Replace("#尺码#", "");
                outItem = outItem.Replace(", ,", ",");
            }
            if (outItem.Contains("#数量#"))
            {
                hasQty = true;
                outItem = outItem.Replace("#数量#", "");
                outItem = outItem.Replace(", ,", ",");
            }
            if (outItem.Contains("#仓库库存#"))
            {
                hasStock = true;
                outItem = outItem.Replace("#仓库库存#", "");
                outItem = outItem.Replace(", ,", ",");
            }
            if (outItem.Contains("#仓库可用库存#"))
            {
                hasUsableStock = true;
                outItem = outItem.Replace("#仓库可用库存#", "");
                outItem = outItem.Replace(", ,", ",");
            }
            
            if (outItem.Contains("#订货价#"))
            {
                // Here the price is the Unitprice column. Only order rows fill it, and MAX ignores
                // the NULLs from the other sources.
                outItem = outItem.Replace("#订货价#", "MAX(t1.UnitPrice) AS 订货$订货价");
            }
            if (outItem.Contains("#结算额#"))
            {
                outItem = outItem.Replace("#结算额#", "sum(t1.订货$金额) as 订货$金额,sum(t1.配货未出$金额) as 配货未出$金额,sum(t1.出货$金额) as 出货$金额,sum(t1.逻辑欠数$金额) as 逻辑欠数$金额 \n ");
            }
            outItem = outItem.Trim();
            if (outItem == ",")
            {
                outItem = "";
            }
            if (outItem.Length > 0)
            {
                if (outItem[0] == ',')
                {
                    outItem = outItem.Substring(1);
                }
                if (outItem[outItem.Length - 1] == ',')
                {
                    outItem = outItem.Remove(outItem.Length - 1);
                }
            }

            if (hasSize)
            {
                // Adds the per-size sums for each prefix. The second argument is the alias prefix,
                // so the columns keep names such as 订货$S1.
                outItem = outItem + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.订货$", "订货$");
                outItem = outItem + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.配货未出$", "配货未出$");
                outItem = outItem + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.出货$", "出货$");
                outItem = outItem + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.逻辑欠数$", "逻辑欠数$");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // Per-size stock columns use MAX for the same reason as the totals: the stock
                    // value repeats on each joined result row.
                    if (hasStock)
                    {
                        outItem += string.Format(",max(t2.S{0}) as 仓库库存$S{0} ", i.ToString());
                    }
                    if (hasUsableStock)
                    {
                        outItem += string.Format(",max(t3.S{0}) as 仓库可用库存$S{0} ", i.ToString());
                    }
                }
            }
            if (hasQty)
            {
                outItem += ",sum(t1.订货$数量) as 订货$数量,sum(t1.配货未出$数量) as 配货未出$数量,sum(t1.出货$数量) as 出货$数量,sum(t1.逻辑欠数$数量) as 逻辑欠数$数量 \n ";
                if (hasStock)
                    outItem += ",max(t2.Quantity) as 仓库库存$数量";
                if (hasUsableStock)
                    outItem += ",max(t3.Quantity) as 仓库可用库存$数量";
            }

            if (outItem.Contains("货号"))
            {
                item += "Goods_No,";
                relation += " and t{1}.Goods_No=t1.Goods_No";
            }
            if (outItem.Contains("颜色"))
            {
                item += "ColorID,";
                relation += " and t{1}.ColorID=t1.ColorID";
            }
            if (outItem.Contains("内长"))
            {
                item += "Long,";
                relation += " and t{1}.Long=t1.Long";
            }
            #endregion
            sb.Length = 0;
            if (hasStock)
            {
                sb.AppendLine("select " + item);
                // Stock tables are summed per size as well as in total, so the per-size MAX
                // columns have values to read.
                sb.AppendLine(SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine(",sum(Quantity) as Quantity");
                sb.AppendLine("into " + tempTable);
                sb.AppendLine("from " + tbStock);
                if (item.Length > 0) sb.AppendLine("group by " + item.Remove(item.Length - 1));
            }
            if (hasUsableStock)
            {
                sb.AppendLine("select " + item);
                sb.AppendLine(SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine(",sum(Quantity) as Quantity");
                sb.AppendLine("into " + tempTable2);
                sb.AppendLine("from " + tbUsableStock);
                if (item.Length > 0) sb.AppendLine("group by " + item.Remove(item.Length - 1));
            }
            if (sb.Length > 0)
                da.ExecuteNonQuery(sb.ToString());

            string strResult = Generic.GetTmpTableName();

            // The select list can start with a comma when every plain item was removed. For
            // example, "" plus ",sum(...)" becomes "sum(...)" here.
            outItem = outItem.Trim();
            if (outItem.StartsWith(","))
                outItem = outItem.Substring(1);
            sb.Length = 0;
            sb.AppendLine(" select " + outItem);
            // Carries the smallest Goods.Size_Class of each group into the result as
            // __SizeClass__.
            sb.AppendLine("  , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + strResult);
            sb.AppendFormat(" from {0} t1 \n", tbTempResult);
            if (hasStock)
                sb.AppendFormat("left join {0} t2 on 1=1 " + relation + " \n ", tempTable, "2");
            if (hasUsableStock)
                sb.AppendFormat("left join {0} t3 on 1=1 " + relation + " \n ", tempTable2, "3");
            sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=t1.Customer_ID");
            sb.AppendLine("inner join vGoodsDpPrice vdp on vdp.Goods_No=t1.Goods_No and vdp.Customer_ID=t1.Customer_ID");
            // Unlike the vertical layout, the helper's group and order clauses are used unchanged,
            // since there is no Size column.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());

            DataSet ds = Generic.BuildPageDataTable(da, strResult);
            return ds;
        }
    }
}
