/*
 * Builds an "order owed" report that compares, per allotment (AssignScalar), customer, mode,
 * goods, color, long and size, the quantity ordered, the quantity sorted but not yet shipped, and
 * the quantity delivered. Calculate opens one connection and runs InitData to build filter tables.
 * It then fills temporary tables in sequence: the allotment scope, then orders, sortings and
 * deliveries limited to that scope, then a merged and summed result, and finally a grouped output
 * that it returns as a paged DataSet. The methods share state through fields: the connection, the
 * filter table names, the warehouse number and the scope table name. Each step reads names written
 * by earlier steps, so the call order matters. GetSecondDetail is a separate entry point that
 * lists the sorting or delivery documents behind one report cell. Each public entry point closes
 * its connection in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Holds per-run state in fields, so one instance should not run two reports at once; set
    /// DsCondition and UserNo before calling Calculate, because InitData reads both.
    /// </summary>
    public class RptScalarOrderOwe
    {
        #region 字段定义
        /// <summary>
        /// Number of size columns S1..Sn, read in InitAccess; the loops in the Calc*Table methods
        /// build one column per size from 1 to this value, so zero builds no size columns.
        /// </summary>
        private int intSizeCount;
        /// <summary>
        /// 输出项
        /// </summary>
        private OutItemHelper outItemHelper;
        #endregion

        /// <summary>
        /// Write-only; InitData reads the OutItem and OtherFilter tables from it and checks for
        /// AssignScalarFilter, GoodsFilter and CustomerFilter before using them.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// Passed to the goods and customer rights helpers in InitData so the filter tables reflect
        /// this user's rights.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        #region 方法定义
        /// <summary>
        /// Opens a manually managed connection so every statement of one run goes through the same
        /// connection until CloseAccess; it opens only if the connection is closed, and it also
        /// refreshes the size count.
        /// </summary>
        private void InitAccess()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            intSizeCount = Commons.GetSizeCount();
        }
        /// <summary>
        /// Resets the filter names to empty first, so a reused instance does not keep the previous
        /// run's tables; CalcCustomerAssignScalar treats an empty name as "no filter".
        /// </summary>
        private void InitData()
        {
            InitAccess();

            warehouse_no = string.Empty;
            goodsTable = string.Empty;
            customerTable = string.Empty;
            assignScalarTable = string.Empty;

            if (_DsCondition.Tables.Contains("AssignScalarFilter"))
            {
                // The filter rows become a SQL table whose AssignScalarID column
                // CalcCustomerAssignScalar probes with an Exists subquery.
                assignScalarTable = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["AssignScalarFilter"]);
            }

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                // The rights helper is called even without a GoodsFilter table, passing null, so
                // the user-rights step runs in both branches.
                goodsTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                goodsTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexed on ID because CalcCustomerAssignScalar looks this table up by ID (C.Goods_No
            // = ID) once per candidate row.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]",goodsTable));

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                customerTable = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                customerTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Same reason as the goods index: the scope query matches B.Customer_ID = ID against
            // this table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", customerTable));

            object value;
            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
            // warehouse_no stays empty unless OtherFilter yields a non-null Warehouse_No; the
            // trimmed value becomes the @Warehouse_No parameter that the scope query compares with
            // equality.
            if (Generic.GetDataTableValue(dtOtherFilter, "Warehouse_No", out value))
            {
                if (value != null) warehouse_no = value.ToString().Trim();
            }

            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        /// <summary>
        /// 开始统计
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // result is returned only when every step succeeds; an exception propagates to the
            // caller after the finally block has closed the connection.
            DataSet result = null;

            try
            {
            InitData();

            StringBuilder sb = new StringBuilder();
            // The field must be set here, before CalcResultTable, because that method reads
            // customerScalarTable rather than taking it as a parameter.
            string tableCustomerAssignScalar = CalcCustomerAssignScalar();
            customerScalarTable = tableCustomerAssignScalar;
            // Orders are built first because the sorting and delivery queries keep only rows whose
            // OrderID exists in this order table.
            string tableOrder = CalcOrderTable(tableCustomerAssignScalar);
            string tableSorting = CalcSortingTable(tableCustomerAssignScalar, tableOrder);
            string tableDelivery = CalcDeliveryTable(tableCustomerAssignScalar, tableOrder);

            string tableResult = CalcResultTable(tableOrder, tableSorting, tableDelivery);

            //组合Group和Order的时候,类型转换一致.
            string outItem, groupItem, orderItem;
            // Each fragment is trimmed and given a leading comma so it can follow the fixed lists
            // directly; an empty fragment stays empty and adds nothing. For example, "A.Goods_No"
            // becomes ",A.Goods_No".
            outItem = outItemHelper.OutItem.Trim();
            groupItem = outItemHelper.ShortGroupItem.Trim();
            orderItem = outItemHelper.ShortOrderItem.Trim();

            if (!string.IsNullOrEmpty(outItem))
            {
                if (!outItem.StartsWith(",")) { outItem = "," + outItem; }
            }

            if (!string.IsNullOrEmpty(groupItem))
            {
                if (!groupItem.StartsWith(",")) { groupItem = "," + groupItem; }
            }
            if (!string.IsNullOrEmpty(orderItem))
            {
                if (!orderItem.StartsWith(",")) { orderItem = ", " + orderItem; }
            }

            //按明细统计时
            if (outItem.Contains("尺码"))
            {
                groupItem += ", DictSize.DisplayIndex";
                orderItem = orderItem.Replace("A.Size", "DictSize.DisplayIndex");
            }

            //输出表管理
            string tableOutPut = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT A.Warehouse_No As 仓库编号, Warehouse.Warehouse_Na As 仓库名称, ");
            sb.AppendLine("        A.AssignScalarID As 额度编号, A.AssignScalarRemark As 额度说明, A.Customer_ID As 店铺编号,");
            sb.AppendLine("        Customer.Abbrev As 店铺简称, A.Mode As 出货方式" + outItem);
            sb.AppendLine("      , SUM(OrderQt) As 订货数, SUM(SortingQt) As 配货未发数, SUM(DeliveryQt) As 出货数");
            sb.AppendLine("      , SUM(OrderQt) - SUM(DeliveryQt) As 出货欠数, SUM(OrderQt) - SUM(SortingQt) - SUM(DeliveryQt) As 配货欠数");
            sb.AppendLine(" INTO " + tableOutPut);
            sb.AppendLine(" FROM " + tableResult + " A");
            sb.AppendLine("     LEFT JOIN Warehouse ON A.Warehouse_No = Warehouse.Warehouse_No");
            sb.AppendLine("     LEFT JOIN Customer ON A.Customer_ID = Customer.Customer_ID");
            sb.AppendLine("     LEFT JOIN Goods ON A.Goods_No = Goods.Goods_No");
            //尺码名称转换尺码序号,便于排序
            sb.AppendLine("     LEFT JOIN DictSize ON Goods.Size_Class = DictSize.Size_Class AND A.Size = DictSize.Size");
            //取颜色名称用于排序
            sb.AppendLine("     LEFT JOIN vGoodsColor ON A.Goods_No = vGoodsColor.Goods_No AND A.ColorID = vGoodsColor.ColorID");
            // Every non-aggregated select column must be grouped, so any column that outItem adds
            // has to be present in groupItem, which comes from the same helper.
            sb.AppendLine(" GROUP BY A.Warehouse_No, Warehouse.Warehouse_Na, A.AssignScalarID, A.AssignScalarRemark, A.Customer_ID,");
            sb.AppendLine("          Customer.Abbrev, A.Mode" + groupItem);
            sb.AppendLine(" ORDER BY A.Warehouse_No, Warehouse.Warehouse_Na, A.AssignScalarID, A.AssignScalarRemark, A.Customer_ID,");
            sb.AppendLine("          Customer.Abbrev, A.Mode" + orderItem);

            da.ExecuteNonQuery(sb.ToString());

            // The finished output table is handed to the paging helper, which produces the DataSet
            // returned to the caller.
            result = Generic.BuildPageDataTable(da, tableOutPut);
            }
            finally
            {
                CloseAccess();
            }

            return result;
        }
        /// <summary>
        /// 生成结果临时表
        /// </summary>
        /// <param name="orderTable">订单临时表(行转列)</param>
        /// <param name="sortingTable">配发单临时表(行转列)</param>
        /// <param name="deliveryTable">出货单临时表(行转列)</param>
        /// <returns></returns>
        private string CalcResultTable(string orderTable, string sortingTable, string deliveryTable)
        {
            // Merges the three sources by stacking them into one union table, where each source
            // fills only its own quantity column and zeros the other two. The union is then
            // grouped so each key ends up with one row. For example, order 10, sorting 3 and
            // delivery 5 for the same key become a single row 10/3/5.
            StringBuilder sb = new StringBuilder();
            string tableResult = Generic.GetTmpTableName();
            string tableUnion = Generic.GetTmpTableName();

            //3.生成结果临时表
            sb.Length = 0;
            sb.AppendLine(" SELECT C.AssignScalarID, C.Remark As AssignScalarRemark, A.Customer_ID, A.Mode, A.OrderID, A.Manual_ID, ");
            sb.AppendLine("        A.Goods_No, A.ColorID, A.Long, A.Size, A.Quantity As OrderQt,");
            // The casts fix the SortingQt and DeliveryQt column types when SELECT INTO creates the
            // table, so the later INSERTs that put quantities there fit that type.
            sb.AppendLine("        CAST(0 AS INT) As SortingQt, CAST(0 AS INT) AS DeliveryQt");
            sb.AppendLine(" INTO " + tableUnion);
            sb.AppendLine(" FROM " + orderTable + " A");
            // A customer and mode linked to several allotments produces one row per allotment
            // here; the Exists below then keeps only allotments whose goods list contains this
            // goods, color and long.
            sb.AppendLine("     INNER JOIN CustomerAssignScalar B ON A.Customer_ID = B.Customer_ID AND A.Mode = B.Mode");
            sb.AppendLine("     INNER JOIN AssignScalar C ON B.AssignScalarID = C.AssignScalarID");
            sb.AppendLine(" WHERE Exists( SELECT 1 FROM [" + customerScalarTable + "] WHERE C.AssignScalarID = AssignScalarID AND A.Customer_ID = Customer_ID AND A.Mode = Mode ");
            sb.AppendLine("                 AND A.Goods_No = Goods_No AND A.ColorID = ColorID AND A.Long = Long )");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO " + tableUnion + "( AssignScalarID, AssignScalarRemark, Customer_ID, Mode, OrderID, Manual_ID,");
            sb.AppendLine("        Goods_No, ColorID, Long, Size, OrderQt, SortingQt, DeliveryQt )");
            // Manual_ID is taken from Orders rather than from the sorting, so these rows carry the
            // same key as the order rows and merge with them in the final GROUP BY.
            sb.AppendLine(" SELECT C.AssignScalarID, C.Remark As AssignScalarRemark, A.Customer_ID, A.Mode, A.OrderID, O.Manual_ID, ");
            sb.AppendLine("        A.Goods_No, A.ColorID, A.Long, A.Size, 0 As OrderQt,");
            sb.AppendLine("        A.Quantity As SortingQt, 0 AS DeliveryQt");
            sb.AppendLine(" FROM " + sortingTable + " A");
            sb.AppendLine("     INNER JOIN CustomerAssignScalar B ON A.Customer_ID = B.Customer_ID AND A.Mode = B.Mode");
            sb.AppendLine("     INNER JOIN AssignScalar C ON B.AssignScalarID = C.AssignScalarID");
            sb.AppendLine("     INNER JOIN Orders O ON A.OrderID = O.OrderID");
            sb.AppendLine(" WHERE Exists( SELECT 1 FROM [" + customerScalarTable + "] WHERE C.AssignScalarID = AssignScalarID AND A.Customer_ID = Customer_ID AND A.Mode = Mode ");
            sb.AppendLine("                 AND A.Goods_No = Goods_No AND A.ColorID = ColorID AND A.Long = Long )");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO " + tableUnion + "( AssignScalarID, AssignScalarRemark, Customer_ID, Mode, OrderID, Manual_ID,");
            sb.AppendLine("        Goods_No, ColorID, Long, Size, OrderQt, SortingQt, DeliveryQt )");
            // As with the sorting rows, Manual_ID comes from the order so the delivery quantities
            // group onto the order's row.
            sb.AppendLine(" SELECT C.AssignScalarID, C.Remark As AssignScalarRemark, A.Customer_ID, A.Mode, A.OrderID, O.Manual_ID, ");
            sb.AppendLine("        A.Goods_No, A.ColorID, A.Long, A.Size, 0 As OrderQt,");
            sb.AppendLine("        0 As SortingQt, A.Quantity AS DeliveryQt");
            sb.AppendLine(" FROM " + deliveryTable + " A");
            sb.AppendLine("     INNER JOIN CustomerAssignScalar B ON A.Customer_ID = B.Customer_ID AND A.Mode = B.Mode");
            sb.AppendLine("     INNER JOIN AssignScalar C ON B.AssignScalarID = C.AssignScalarID");
            sb.AppendLine("     INNER JOIN Orders O ON A.OrderID = O.OrderID");
            sb.AppendLine(" WHERE Exists( SELECT 1 FROM [" + customerScalarTable + "] WHERE C.AssignScalarID = AssignScalarID AND A.Customer_ID = Customer_ID AND A.Mode = Mode ");
            sb.AppendLine("                 AND A.Goods_No = Goods_No AND A.ColorID = ColorID AND A.Long = Long )");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Every result row is stamped with the same warehouse number from the parameter, which
            // Calculate later joins to Warehouse for the name.
            sb.AppendLine(" SELECT CAST(@Warehosue_No As VARCHAR(50)) As Warehouse_No, AssignScalarID, AssignScalarRemark, ");
            sb.AppendLine("        Customer_ID, Mode, OrderID, Manual_ID, Goods_No, ColorID, Long, Size, SUM(OrderQt) As OrderQt, ");
            sb.AppendLine("        SUM(SortingQt) As SortingQt, SUM(DeliveryQt) As DeliveryQt");
            sb.AppendLine(" INTO " + tableResult);
            sb.AppendLine(" FROM " + tableUnion);
            sb.AppendLine(" GROUP BY AssignScalarID, AssignScalarRemark, Customer_ID, Mode, OrderID, Manual_ID, Goods_No, ColorID, Long, Size");

            IDataParameter[] parameters = new IDataParameter[1];
            // The parameter name matches the placeholder written in the SQL text above exactly,
            // and the value is the warehouse read in InitData.
            parameters[0] = da.AddParameter("@Warehosue_No", DataAccess.DataType.VarChar);
            parameters[0].Direction = ParameterDirection.Input;
            parameters[0].Value = warehouse_no;

            DataAccess.CommandStruct command; 
            command =new DataAccess.CommandStruct();
            command.CommandType = CommandType.Text;
            command.CommandText = sb.ToString();
            command.Parameters = parameters;

            da.ExecuteNonQuery(command);

            return tableResult;
        }
        /// <summary>
        /// 统计客户额度
        /// </summary>
        /// <returns></returns>
        private string CalcCustomerAssignScalar()
        {
            // Builds the report scope: each allotment of the warehouse, crossed with the customers
            // and modes linked to it and the goods lines it lists. DISTINCT removes repeats, and
            // every later query is limited by Exists lookups against this table.
            StringBuilder sb = new StringBuilder();
            string tableName = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" SELECT DISTINCT A.AssignScalarID, B.Customer_ID, B.Mode, C.Goods_No, C.ColorID, C.Long, C.Size");
            sb.AppendLine(" INTO " + tableName);
            sb.AppendLine(" FROM AssignScalar A");
            sb.AppendLine("      INNER JOIN CustomerAssignScalar B ON A.AssignScalarID = B.AssignScalarID");
            sb.AppendLine("      INNER JOIN AssignScalarList C ON A.AssignScalarID = C.AssignScalarID");
            sb.AppendLine(" WHERE A.Warehouse_No = @Warehouse_No ");

            // Each optional filter is added only when InitData produced a table name; an empty
            // name leaves that dimension unrestricted.
            if (!string.IsNullOrEmpty(assignScalarTable))
                sb.AppendLine(" AND Exists( SELECT 1 FROM " + assignScalarTable + " WHERE A.AssignScalarID = AssignScalarID ) ");

            if (!string.IsNullOrEmpty(customerTable))
                sb.AppendLine(" AND Exists( SELECT 1 FROM " + customerTable + " WHERE B.Customer_ID = ID )  " );

            if (!string.IsNullOrEmpty(goodsTable))
                sb.AppendLine(" AND Exists( SELECT 1 FROM " + goodsTable + " WHERE C.Goods_No = ID )  ");

            // The index statements are appended to the same batch, so they run right after SELECT
            // INTO creates the table; they cover the Customer_ID/Mode lookups the later Exists
            // subqueries make.
            sb.AppendLine(" CREATE CLUSTERED INDEX [IX_CustomerMode] ON [dbo].[" + tableName + "] (Customer_ID, Mode) ON [PRIMARY]");
            sb.AppendLine(" CREATE NONCLUSTERED INDEX [IX_MultipleField] ON [dbo].[" + tableName + "] (Customer_ID, Mode, Goods_No, ColorID, Long, Size) ON [PRIMARY]");

            // The warehouse is bound as a parameter, not concatenated; with no warehouse filter
            // its value is the empty string set in InitData.
            List<IDataParameter> paramLs = new List<IDataParameter>();
            IDataParameter param = da.AddParameter("@Warehouse_No", DataAccess.DataType.VarChar);
            param.Direction = ParameterDirection.Input;
            param.Value = warehouse_no;
            paramLs.Add(param);

            DataAccess.CommandStruct command = new DataAccess.CommandStruct();
            command.CommandText = sb.ToString();
            command.CommandType = CommandType.Text;
            command.Parameters = paramLs.ToArray();
            da.ExecuteNonQuery(command);

            return tableName;
        }
        /// <summary>
        /// 生成订单表(行转列)
        /// </summary>
        /// <param name="customerAssignScalarTable">客户额度临时表</param>
        /// <returns></returns>
        private string CalcOrderTable(string customerAssignScalarTable)
        {
            StringBuilder sb = new StringBuilder();
            string temp_Name = Generic.GetTmpTableName();
            string tableOrder = Generic.GetTmpTableName();        

            sb.Length = 0;
            // With intSizeCount = 2 this builds ", ISNULL(S1,0) As S1, ISNULL(S2,0) As S2", so
            // empty size cells count as 0.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
            }
            string colSizeQt = sb.ToString();

            sb.Length = 0;
            sb.AppendLine(" SELECT A.OrderID, A.Manual_ID, A.Customer_ID, A.[Type] As Mode, B.Goods_No, C.ColorID, C.Long" + colSizeQt);
            sb.AppendLine(" INTO " + temp_Name);
            sb.AppendLine(" FROM Orders A ");
            sb.AppendLine("      INNER JOIN OrderGoods B ON A.OrderID = B.OrderID");
            sb.AppendLine("      INNER JOIN OrderDetail C ON B.OrderGoodsID = C.OrderGoodsID ");
            // Only posted orders are counted; [Type] is aliased as Mode so it matches the Mode
            // column of the scope table.
            sb.AppendLine(" WHERE A.Posted = 1 ");
            sb.AppendLine("   AND Exists( SELECT 1 FROM [" + customerAssignScalarTable + "] ");
            sb.AppendLine("               WHERE A.Customer_ID = Customer_ID AND A.[Type] = Mode ");
            sb.AppendLine("                 AND B.Goods_No = Goods_No AND C.ColorID = ColorID AND C.Long = Long )");

            da.ExecuteNonQuery(sb.ToString());

            // The staged table with S1..Sn columns is converted into tableOrder, which
            // CalcResultTable then reads through Size and Quantity columns.
            Generic.AlterRowToCol(da, temp_Name, tableOrder);

            return tableOrder;
        }
        /// <summary>
        /// 生产配发单临时表(行转列)
        /// </summary>
        /// <param name="customerAssignScalarTable">客户额度临时表</param>
        /// <param name="orderTable">订单临时表</param>
        /// <returns></returns>
        private string CalcSortingTable(string customerAssignScalarTable, string orderTable)
        {
            StringBuilder sb = new StringBuilder();
            string temp_Name = Generic.GetTmpTableName();
            string tableSorting = Generic.GetTmpTableName();

            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
            }
            string colSizeQt = sb.ToString();

            sb.Length = 0;
            sb.AppendLine(" SELECT A.OrderID, A.Customer_ID, A.[Type] As Mode, B.Goods_No, C.ColorID, C.Long" + colSizeQt);
            sb.AppendLine(" INTO " + temp_Name);
            sb.AppendLine(" FROM Sorting A ");
            sb.AppendLine("      INNER JOIN SortingGoods B ON A.SortingID = B.SortingID ");
            sb.AppendLine("      INNER JOIN SortingDetail C ON B.SortingGoodsID = C.SortingGoodsID ");
            // A sorting counts as sorted but not shipped when its Flag is null or 0 and no posted
            // delivery references its SortingID.
            sb.AppendLine(" WHERE ISNULL(A.Flag,0) = 0 ");
            sb.AppendLine("   AND NOT Exists( SELECT 1 FROM Delivery WHERE Posted = 1 AND A.SortingID = SortingID )");
            sb.AppendLine("   AND Exists( SELECT 1 FROM [" + customerAssignScalarTable + "] ");
            sb.AppendLine("               WHERE A.Customer_ID = Customer_ID AND A.[Type] = Mode ");
            sb.AppendLine("                 AND B.Goods_No = Goods_No AND C.ColorID = ColorID AND C.Long = Long )");
            // Restricts sortings to orders already in the report, so quantities never attach to
            // orders the order step excluded.
            sb.AppendLine("   AND Exists( SELECT 1 FROM [" + orderTable + "] WHERE A.OrderID = OrderID )");

            da.ExecuteNonQuery(sb.ToString());

            Generic.AlterRowToCol(da, temp_Name, tableSorting);

            return tableSorting;
        }
        /// <summary>
        /// 生成出库单临时表(行转列)
        /// </summary>
        /// <param name="customerAssignScalarTable">客户额度临时表</param>
        /// <param name="orderTable">订单临时表</param>
        /// <returns></returns>
        private string CalcDeliveryTable(string customerAssignScalarTable, string orderTable)
        {
            StringBuilder sb = new StringBuilder();
            string temp_Name = Generic.GetTmpTableName();
            string tableDelivery = Generic.GetTmpTableName();       

            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
            }
            string colSizeQt = sb.ToString();

            sb.Length = 0;
            sb.AppendLine(" SELECT A.OrderID, A.Customer_ID, A.Mode, B.Goods_No, C.ColorID, C.Long" + colSizeQt);
            sb.AppendLine(" INTO " + temp_Name);
            sb.AppendLine(" FROM Delivery A ");
            sb.AppendLine("      INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID ");
            sb.AppendLine("      INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID ");
            // Only posted deliveries count, and like sortings they must belong to an order present
            // in the order table.
            sb.AppendLine(" WHERE A.Posted = 1 ");
            sb.AppendLine("   AND Exists( SELECT 1 FROM [" + customerAssignScalarTable + "] ");
            sb.AppendLine("               WHERE A.Customer_ID = Customer_ID AND A.[Mode] = Mode ");
            sb.AppendLine("                 AND B.Goods_No = Goods_No AND C.ColorID = ColorID AND C.Long = Long )");
            sb.AppendLine("   AND Exists( SELECT 1 FROM [" + orderTable + "] WHERE A.OrderID = OrderID )");

            da.ExecuteNonQuery(sb.ToString());

            Generic.AlterRowToCol(da, temp_Name, tableDelivery);

            return tableDelivery;
        }

        /// <summary>
        /// 取物流详情
        /// </summary>
        /// <param name="type"></param>
        /// <param name="warehouse_no"></param>
        /// <param name="assignScalarID"></param>
        /// <param name="customer_id"></param>
        /// <param name="mode"></param>
        /// <param name="goods_no"></param>
        /// <param name="colorId"></param>
        /// <param name="slong"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public DataTable GetSecondDetail(int type, string warehouse_no, string assignScalarID, string customer_id, string mode,string orderID ,
            string goods_no, string colorId, string slong, string size)
        {
            // type 1 lists sorting documents and type 2 lists delivery documents; any other value
            // leaves cmTable null. It opens its own connection, so it does not depend on Calculate
            // having run.
            DataTable cmTable = null;
            try
            {
                InitAccess();

                switch (type)
                {
                    case 1:
                        cmTable = GetSortingDataSet(warehouse_no, assignScalarID, customer_id, mode, orderID , goods_no, colorId, slong, size);
                        break;
                    case 2:
                        cmTable = GetDeliveryDataSet(warehouse_no, assignScalarID, customer_id, mode,orderID , goods_no, colorId, slong, size);
                        break;
                }
            }
            finally
            {
                CloseAccess();
            }

            return cmTable;
        }
        /// <summary>
        /// 取配货单详细
        /// </summary>
        /// <returns></returns>
        private DataTable GetSortingDataSet(string warehouse_no, string assignScalarID, string customer_id, string mode,string orderID , string goods_no, string colorId, 
            string slong, string size)
        {
            // Uses the same sorting criteria as the report (Flag 0 and no posted delivery), and
            // also requires a non-empty OrderID. Each non-empty argument adds an equality filter,
            // while an empty one skips it. DISTINCT collapses the goods and detail joins into one
            // row per sorting document.
            DataTable dt = null;
            string strSizeName = string.Empty;
            StringBuilder sb = new StringBuilder();
            // Resolves the chosen size to a detail column name; when one is found, only lines with
            // a nonzero quantity in that column are kept.
            strSizeName = Generic.GetSizeFieldName(da, goods_no, size);

            sb.Length = 0;
            sb.AppendLine(" SELECT DISTINCT A.SortingID AS 配货单号, A.Warehouse_No As 仓库编号, W.Warehouse_Na AS 仓库名称, ");
            sb.AppendLine("        A.Manual_ID As 手工单号, A.Sorting_Date As 配货日期");
            sb.AppendLine(" FROM Sorting A ");
            sb.AppendLine("      INNER JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No ");
            sb.AppendLine("      INNER JOIN SortingGoods B ON A.SortingID = B.SortingID ");
            sb.AppendLine("      INNER JOIN SortingDetail C ON B.SortingGoodsID = C.SortingGoodsID ");
            sb.AppendLine(" WHERE ISNULL(A.Flag,0) = 0 ");
            sb.AppendLine("   AND ISNULL(A.OrderID,'') <> '' ");
            sb.AppendLine("   AND NOT Exists( SELECT 1 FROM Delivery WHERE Posted = 1 AND A.SortingID = SortingID )");

            //warehouse_No 可以用空来判断
            if (!string.IsNullOrEmpty(warehouse_no))
                sb.AppendLine("   AND A.Warehouse_No = '" + SqlText(warehouse_no) + "'");

            if (!string.IsNullOrEmpty(customer_id))
                sb.AppendLine("   AND A.Customer_ID = '" + SqlText(customer_id) + "'");

            if (!string.IsNullOrEmpty(mode))
                sb.AppendLine("   AND A.[Type] = '" + SqlText(mode) + "'");

            if (!string.IsNullOrEmpty(orderID))
                sb.AppendLine("   AND A.OrderID = '" + SqlText(orderID) + "'");

            if (!string.IsNullOrEmpty(goods_no))
                sb.AppendLine(" AND B.Goods_No = '" + SqlText(goods_no) + "'");

            if (!string.IsNullOrEmpty(colorId))
                sb.AppendLine(" AND C.ColorID = '" + SqlText(colorId) + "'");

            if (!string.IsNullOrEmpty(slong))
                sb.AppendLine(" AND C.Long = '" + SqlText(slong) + "'");

            if (!string.IsNullOrEmpty(strSizeName))
                sb.AppendLine(" AND ISNULL(C." + strSizeName + ",0) <> 0");

            dt = da.ExecuteQueryDataTable(sb.ToString());
            // Callers get the table under the fixed name DataDetail.
            dt.TableName = "DataDetail";

            return dt;
        }
        /// <summary>
        /// 取出货单详细
        /// </summary>
        /// <param name="warehouse_no"></param>
        /// <param name="assignScalarID"></param>
        /// <param name="customer_id"></param>
        /// <param name="mode"></param>
        /// <param name="goods_no"></param>
        /// <param name="colorId"></param>
        /// <param name="slong"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        private DataTable GetDeliveryDataSet(string warehouse_no, string assignScalarID, string customer_id, string mode,string orderID , string goods_no, string colorId, 
            string slong, string size)
        {
            // Mirrors the sorting lookup for posted deliveries that carry an OrderID, filtering on
            // Mode rather than Type as CalcDeliveryTable does.
            DataTable dt = null;
            string strSizeName = string.Empty;
            StringBuilder sb = new StringBuilder();
            strSizeName = Generic.GetSizeFieldName(da, goods_no, size);

            sb.Length = 0;
            sb.AppendLine(" SELECT DISTINCT A.DeliveryID As 出货单号, A.Warehouse_No AS 仓库编号, W.Warehouse_Na AS 仓库名称, ");
            sb.AppendLine("        A.Manual_ID As 手工单号, A.Delivery_Date As 出货日期");
            sb.AppendLine(" FROM Delivery A ");
            sb.AppendLine("      INNER JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No ");
            sb.AppendLine("      INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID ");
            sb.AppendLine("      INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID ");
            sb.AppendLine(" WHERE A.Posted = 1 ");
            sb.AppendLine("   AND ISNULL(A.OrderID,'') <> ''");

            if (!string.IsNullOrEmpty(warehouse_no))
                sb.AppendLine("   AND A.Warehouse_No = '" + SqlText(warehouse_no) + "'");

            if (!string.IsNullOrEmpty(customer_id))
                sb.AppendLine("   AND A.Customer_ID = '" + SqlText(customer_id) + "'");

            if (!string.IsNullOrEmpty(mode))
                sb.AppendLine("   AND A.[Mode] = '" + SqlText(mode) + "'");

            if (!string.IsNullOrEmpty(orderID))
                sb.AppendLine("   AND A.OrderID = '" + SqlText(orderID) + "'");

            if (!string.IsNullOrEmpty(goods_no))
                sb.AppendLine(" AND B.Goods_No = '" + SqlText(goods_no) + "'");

            if (!string.IsNullOrEmpty(colorId))
                sb.AppendLine(" AND C.ColorID = '" + SqlText(colorId) + "'");

            if (!string.IsNullOrEmpty(slong))
                sb.AppendLine(" AND C.Long = '" + SqlText(slong) + "'");

            if (!string.IsNullOrEmpty(strSizeName))
                sb.AppendLine(" AND ISNULL(C." + strSizeName + ",0) <> 0");

            dt = da.ExecuteQueryDataTable(sb.ToString());
            dt.TableName = "DataDetail";

            return dt;
        }
        /// <summary>
        /// 转义SQL字符串常量中的单引号
        /// </summary>
        private static string SqlText(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal, for
            // example A'B becomes A''B; null is returned unchanged.
            return value == null ? value : value.Replace("'", "''");
        }
        private void CloseAccess()
        {
            // The null check lets this run from a finally block even when no connection was ever
            // created on this instance.
            if (da != null) da.Close();
        }
        #endregion

        #region 变量定义
        /// <summary>
        /// The one connection shared by every method of a run; InitAccess replaces it at the start
        /// of each public entry point.
        /// </summary>
        private DataAccess da;
        private string warehouse_no;
        private string goodsTable;
        private string customerTable;
        private string assignScalarTable;
        /// <summary>
        /// Name of the scope table from CalcCustomerAssignScalar; CalcResultTable reads it, so it
        /// is valid only after Calculate has set it.
        /// </summary>
        private string customerScalarTable;
        private DataSet _DsCondition;
        private string _UserNo;
        #endregion
    }
}
