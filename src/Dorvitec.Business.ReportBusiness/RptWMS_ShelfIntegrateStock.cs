/*
 * Builds a warehouse stock report per warehouse, goods, color, inner length and size, splitting
 * total, shelf, free and pending-shipment stock into boxed and loose parts, plus per-box
 * drill-down lists. Calculate opens one connection, builds goods and warehouse filter tables, then
 * runs a fixed chain of SELECT INTO queries, each writing a temp table whose name is kept in a
 * field. A key list unions those tables, a vertical table turns each size column into a row, and a
 * final query derives the report columns. The shared sb builder and da connection carry state
 * between steps, so the order matters.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Torvoza.Common;
using Torvoza.Common.Dal;


namespace Dorvitec.Business.ReportBusiness
{
    public class RptWMS_ShelfIntegrateStock
    {
        /// <summary>
        /// Shared query builder; each step clears it with Length = 0 before appending, so a step
        /// that skipped the reset would run the previous step's SQL again.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns, read once at construction; GetVerticalSize emits one INSERT per
        /// size index from 1 to this value, and the source tables are expected to carry columns S1
        /// to S{this value}.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();

        /// <summary>
        /// Report conditions; it must be set before Calculate, because InitData reads its
        /// GoodsFilter, WarehouseFilter and OutItem tables.
        /// </summary>
        DataSet _DsCondition;
        string _UserNo;

        /// <summary>
        /// Name of a table with an ID column holding the warehouse numbers the user may see; every
        /// source query inner-joins it on Warehouse_No.
        /// </summary>
        string tbWarehouseFilter;   //从仓库过滤器表
        /// <summary>
        /// Name of a table with an ID column holding the allowed goods numbers; every source query
        /// inner-joins it on Goods_No.
        /// </summary>
        string tbGoodsFilter;      //从货品过滤器表

        public DataSet DsCondition { set => _DsCondition = value; }
        public string UserNo { set => _UserNo = value; }

        /// <summary>
        /// Single connection used by all steps; ManualConnection keeps it open so the temp tables
        /// created by one step are still reachable by the next.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Opens the connection and prepares the two filter tables; it runs first in Calculate
        /// because every later query joins these tables.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // When the caller sends no GoodsFilter table, null is passed so the filter is built
            // from the user's rights alone.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Index on ID speeds the many joins on c.ID and d.ID that follow; the same index name
            // is reused on the warehouse table, which is allowed because the tables differ.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));   //建立索引
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));   //建立索引

            // Replaces the field's default helper with the output columns requested in the OutItem
            // table, used later by GetResultData to add extra select items.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Entry point: InitData must run before pssOpenData, since every query reads the filter
        /// tables and the open connection it sets up.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();

            return pssOpenData();
        }

        #region
        /// <summary>
        /// Order is fixed: all ten source tables first, then GetGoodsNoColorList, which reads every
        /// one of them, then GetVerticalSize, which joins them to the key list, and last
        /// GetResultData, which reads only the vertical table.
        /// </summary>
        private DataSet pssOpenData()   //通过总量查询方法
        {
            // A fresh builder here drops whatever text an earlier call left behind.
            sb = new StringBuilder();

            //收集源数据，相互关联的数据放在各个临时表中
            //单档汇总查询统计条件的符合明细记录，粒度到：仓库+货品+颜色+内长
            GetWarehouseStock();
            // Filled from the table named by StockHelper, then regrouped to the same four-column
            // key as the other source tables.
            GetWarehouseUsableStock();
            GetBoxStock();
            GetShelfStockBox();
            GetShelfStock();
            GetFreeBoxStock();
            GetShelfDownCommittedBox();
            GetShelfDown();
            GetShelfDownAdvice();
            GetShelfDownCommittedTotal();

            //将符合出货的临时表加工，新增根据尺寸分类的尺码之外的项目进行运算，得出库存总量，此表非跨库表
            GetGoodsNoColorList();       //供临时交叉表备用

            //先将符合出货条件的临时表生成一个新加工的临时表，加工结果中包含出货分类的动态名称，因为以后要根据出货分类（出货类别）排序，因此直接存放出货类别名称，将来直接用order by
            GetVerticalSize();  //根据临时表生成新的临时表

            //返回动态结果
            DataSet ds = this.GetResultData();
            if (ds != null && ds.Tables.Count > 0) ds.Tables[0].TableName = "ReportData";
            //抛出尺码横排表
            DataTable dt = Generic.GetSizeTable(da, tbGoodsFilter);
            dt.TableName = "SizeClass";
            // Copy gives a table with no owning DataSet, which Tables.Add requires.
            ds.Tables.Add(dt.Copy());
            return ds;
        }

        //获取明细
        public DataTable GetSecondDetail(string detailType, string warehouseNo, string goodsNo, string colorID, string goodsLong, string sizeFieldName)
        {
            // Opens its own connection when Calculate has not run on this instance, so the
            // drill-down can be called on a fresh object.
            if (da == null)
            {
                da = new DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }

            DataSet ds = null;
            // The four accepted detailType values match the four boxed columns: total boxes, shelf
            // boxes, free boxes and boxes released for shipment.
            if (detailType == "GetBoxStockDetail")
            {
                ds = GetBoxStockDetail(warehouseNo, goodsNo, colorID, goodsLong, sizeFieldName);
            }
            else if (detailType == "GetShelfStockBoxDetail")
            {
                ds = GetShelfStockBoxDetail(warehouseNo, goodsNo, colorID, goodsLong, sizeFieldName);
            }
            else if (detailType == "GetFreeBoxStockDetail")
            {
                ds = GetFreeBoxStockDetail(warehouseNo, goodsNo, colorID, goodsLong, sizeFieldName);
            }
            else if (detailType == "GetShelfDownCommittedBoxDetail")
            {
                ds = GetShelfDownCommittedBoxDetail(warehouseNo, goodsNo, colorID, goodsLong, sizeFieldName);
            }

            return ds.Tables[0];
        }

        #region 获取源数据

        //获取库存数据
        private string _TmpWarehouseStock = "";
        /// <summary>
        /// Total stock from Stock and StockDetail summed per warehouse, goods, color and length;
        /// this becomes WareStockTotal in the vertical table.
        /// </summary>
        private void GetWarehouseStock()
        {
            _TmpWarehouseStock = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,a.Goods_No, b.ColorID,b.Long");
            // The summed size columns produced here are the S1..Sn columns that GetVerticalSize
            // later reads as b.S{i}.
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(string.Format("INTO {0}", _TmpWarehouseStock));
            sb.AppendLine("FROM Stock a");
            sb.AppendLine("INNER JOIN StockDetail b ON a.Stockcode = b.Stockcode");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Goods_NO = c.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            sb.AppendLine("GROUP BY a.Warehouse_No,Goods_No, ColorID, Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        //获取可用库存数据
        private string _TmpWarehouseUsableStock = "";
        /// <summary>
        /// Available stock: StockHelper writes its result to a table whose name comes back through
        /// the ref argument, limited to the same goods and warehouse filters.
        /// </summary>
        private void GetWarehouseUsableStock()
        {
            _TmpWarehouseUsableStock = Generic.GetTmpTableName();

            StockHelper sth = new StockHelper(da);
            string tab = "";
            sth.ReCalcUsableStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", ref tab);

            sb.Length = 0;
            sb.AppendLine("SELECT  Warehouse_No, Goods_No, ColorID, Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("INTO " + _TmpWarehouseUsableStock);
            sb.AppendLine("FROM " + tab);
            sb.AppendLine("GROUP BY Warehouse_No, Goods_No, ColorID, Long");
            da.ExecuteNonQuery(sb.ToString());

            // The helper's table is dropped only after the SELECT INTO above has copied its rows.
            da.ExecuteNonQuery("DROP TABLE " + tab);
        }

        //获取箱库存数据
        private string _TmpBoxStock = "";
        /// <summary>
        /// Boxes with status 2 or 3 and an unset or zero Flag; this is WareStockBox. Status 2 rows
        /// split fully into shelf boxes (non-empty ShelfID) and free boxes (empty or null ShelfID),
        /// and status 3 rows are the committed boxes, so per key this total equals shelf plus free
        /// plus committed boxes.
        /// </summary>
        private void GetBoxStock()
        {
            _TmpBoxStock = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,b.Goods_No, b.ColorID,b.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(string.Format("INTO {0}", _TmpBoxStock));
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxDetail b ON a.BoxNo = b.BoxNo");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_NO = c.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            // BoxStatus is compared as text, so the values must stay quoted.
            sb.AppendLine("WHERE (BoxStatus = '2' OR BoxStatus = '3') AND (Flag = 0 OR Flag is NUll)");
            sb.AppendLine("GROUP BY a.Warehouse_No,Goods_No, ColorID, Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        //获取货架上的箱库存数据
        private string _TmpShelfStockBox = "";
        /// <summary>
        /// Status 2 boxes with a ShelfID; a null ShelfID fails the &lt;&gt; test and therefore
        /// lands in the free-box table instead.
        /// </summary>
        private void GetShelfStockBox()
        {
            _TmpShelfStockBox = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,b.Goods_No, b.ColorID,b.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(string.Format("INTO {0}", _TmpShelfStockBox));
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxDetail b ON a.BoxNo = b.BoxNo");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_NO = c.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE BoxStatus = '2' AND ShelfID <> '' AND (Flag = 0 OR Flag is NUll)");
            sb.AppendLine("GROUP BY a.Warehouse_No,Goods_No, ColorID, Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        //获取货架上的非箱库存数据
        private string _TmpShelfStock = "";
        /// <summary>
        /// Non-box stock held on shelves; the warehouse is reached through shelf and storage area,
        /// and the inner join to the warehouse filter drops rows whose warehouse cannot be resolved
        /// along that path.
        /// </summary>
        private void GetShelfStock()
        {
            _TmpShelfStock = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  w.Warehouse_No,a.Goods_No, a.ColorID,a.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(string.Format("INTO {0}", _TmpShelfStock));
            sb.AppendLine("FROM WMS_ShelfStockDetail a");
            sb.AppendLine("LEFT JOIN WMS_Shelf d On a.ShelfID = d.ShelfID");
            sb.AppendLine("LEFT JOIN WMS_GoodsStorageAreas e2 On d.GoodsStorageAreasID = e2.GoodsStorageAreasID");
            sb.AppendLine("LEFT JOIN Warehouse w ON e2.Warehouse_No = w.Warehouse_No");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Goods_NO = c.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} f ON w.Warehouse_No = f.ID", tbWarehouseFilter));
            sb.AppendLine("GROUP BY w.Warehouse_No,Goods_No, ColorID, Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        //获取散装箱库存数据（凡是没放到货架上的箱数据，不管是放到辅助机上的，还是散落的，还是正在装箱的，都视为自由库存）
        private string _TmpFreeStockBox = "";
        /// <summary>
        /// Status 2 boxes with an empty or null ShelfID, the complement of GetShelfStockBox within
        /// status 2.
        /// </summary>
        private void GetFreeBoxStock()
        {
            _TmpFreeStockBox = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,b.Goods_No, b.ColorID,b.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(string.Format("INTO {0}", _TmpFreeStockBox));
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxDetail b ON a.BoxNo = b.BoxNo");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_NO = c.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE BoxStatus = '2' AND (ShelfID = '' OR ShelfID IS NULL) AND (Flag = 0 OR Flag is NUll)");
            sb.AppendLine("GROUP BY a.Warehouse_No,Goods_No, ColorID, Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        //获取出货已下达的箱数据(BoxStatus = '3')
        private string _TmpShelfDownCommittedBox = "";
        /// <summary>
        /// Status 3 boxes; this becomes ShelfDownCommittedBox and the boxed part of the
        /// pending-shipment columns.
        /// </summary>
        private void GetShelfDownCommittedBox()
        {
            _TmpShelfDownCommittedBox = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,b.Goods_No, b.ColorID,b.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(string.Format("INTO {0}", _TmpShelfDownCommittedBox));
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxDetail b ON a.BoxNo = b.BoxNo");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_NO = c.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE BoxStatus = '3' AND (Flag = 0 OR Flag is NUll)");
            sb.AppendLine("GROUP BY a.Warehouse_No,Goods_No, ColorID, Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        //获取已下架建议单数据
        private string _TmpShelfDownAdvice = "";
        /// <summary>
        /// Unlike the other sources this table is kept one row per size with a single Quantity
        /// column, so GetVerticalSize joins it on Size rather than on an S column.
        /// </summary>
        private void GetShelfDownAdvice()
        {
            _TmpShelfDownAdvice = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,b.Goods_No, b.ColorID, b.Long, b.Size, SUM(ISNULL(b.Quantity,0)) AS Quantity");
            sb.AppendLine(string.Format("INTO {0}", _TmpShelfDownAdvice));
            sb.AppendLine("FROM WMS_ShelfDownAdvice a");
            sb.AppendLine("INNER JOIN WMS_ShelfDownAdviceList b ON a.ShelfDownAdviceID = b.ShelfDownAdviceID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.Goods_NO = c.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            // Only posted advice rows count.
            sb.AppendLine("WHERE Posted = 1");
            sb.AppendLine("GROUP BY a.Warehouse_No,Goods_No, ColorID, Long, Size");
            da.ExecuteNonQuery(sb.ToString());
        }

        //获取已下架数据
        private string _TmpShelfDown = "";
        /// <summary>
        /// Posted shelf-down task quantities; the warehouse comes from the shelf's storage area,
        /// and rows without one are dropped by the inner join to the warehouse filter.
        /// </summary>
        private void GetShelfDown()
        {
            _TmpShelfDown = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  e2.Warehouse_No,a2.Goods_No, b.ColorID,b.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(string.Format("INTO {0}", _TmpShelfDown));
            sb.AppendLine("FROM WMS_ShelfDown a");
            sb.AppendLine("INNER JOIN WMS_ShelfDownGoods a2 ON a.ShelfDownID = a2.ShelfDownID");
            sb.AppendLine("INNER JOIN WMS_ShelfDownDetail b ON a2.ShelfDownGoodsID = b.ShelfDownGoodsID");
            sb.AppendLine("LEFT JOIN WMS_Shelf d2 On a.ShelfID = d2.ShelfID");
            sb.AppendLine("LEFT JOIN WMS_GoodsStorageAreas e2 On d2.GoodsStorageAreasID = e2.GoodsStorageAreasID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a2.Goods_NO = c.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON e2.Warehouse_No = d.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE Posted = 1");
            sb.AppendLine("GROUP BY e2.Warehouse_No,Goods_No, ColorID, Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        //获取出货已下达的总量数据(BoxStatus = '0' && '1')
        private string _TmpShelfDownCommittedTotal = "";
        /// <summary>
        /// Quantities already taken down from shelves for four kinds of outbound bill that are not
        /// yet shipped; each branch links its bill to WMS_ShelfDownAdviceList through a BillType
        /// value, then reaches the task details.
        /// </summary>
        private void GetShelfDownCommittedTotal()
        {
            _TmpShelfDownCommittedTotal = Generic.GetTmpTableName();
            sb.Length = 0;
            //发货通知出库（处于发货环节）
            sb.AppendLine("SELECT  c.Warehouse_No,d.Goods_No, e.ColorID,e.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(string.Format("INTO {0}", _TmpShelfDownCommittedTotal));
            sb.AppendLine("FROM WMS_DeliveryAdvice c");  //发货通知单
            sb.AppendLine("INNER JOIN WMS_ShelfDownAdviceList g ON g.BillType = 2 AND c.DeliveryAdviceID = g.BillID"); //发货通知单,对于出货已执行的，允许单据删除过滤不了下架未执行的缺漏
            sb.AppendLine("INNER JOIN WMS_ShelfDown h ON h.ShelfDownAdviceID = g.ShelfDownAdviceID");  //表示有已经执行下架的存进去备查
            sb.AppendLine("INNER JOIN WMS_ShelfDownGoods d ON h.ShelfDownID = d.ShelfDownID");  //下架任务
            sb.AppendLine("INNER JOIN WMS_ShelfDownDetail e ON d.ShelfDownGoodsID = e.ShelfDownGoodsID"); //下架任务明细

            sb.AppendLine(string.Format("INNER JOIN {0} c2 ON d.Goods_NO = c2.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d2 ON c.Warehouse_No = d2.ID", tbWarehouseFilter));
            // A delivery advice counts only while posted and not yet marked delivered; a null
            // IsDeliveryed is treated as not delivered.
            sb.AppendLine("WHERE c.Posted = 1 AND ISNULL(c.IsDeliveryed,0) = 0 ");
            sb.AppendLine("GROUP BY c.Warehouse_No,d.Goods_No, e.ColorID,e.Long");

            //变仓出库（未发货）
            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT  c.Warehouse_No,d.Goods_No, e.ColorID,e.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("FROM Sorting c");  //变仓出库单
            sb.AppendLine("LEFT JOIN WMS_DeliveryAdviceSorting f ON c.SortingID = f.SortingID");
            sb.AppendLine("INNER JOIN WMS_ShelfDownAdviceList g ON g.BillType = 1 AND c.SortingID = g.BillID");
            sb.AppendLine("INNER JOIN WMS_ShelfDown h ON h.ShelfDownAdviceID = g.ShelfDownAdviceID");  //表示有已经执行下架的存进去备查
            sb.AppendLine("INNER JOIN WMS_ShelfDownGoods d ON h.ShelfDownID = d.ShelfDownID");  //下架任务
            sb.AppendLine("INNER JOIN WMS_ShelfDownDetail e ON d.ShelfDownGoodsID = e.ShelfDownGoodsID"); //下架任务明细
            sb.AppendLine(string.Format("INNER JOIN {0} c2 ON d.Goods_NO = c2.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d2 ON c.Warehouse_No = d2.ID", tbWarehouseFilter));
            // Requiring f.SortingID to be null keeps only sorting bills that have no delivery
            // advice link, so stock already counted in the first branch is left out here.
            sb.AppendLine("WHERE 1 = 1 AND c.Posted = 1 AND ISNULL(flag,0) = 0 AND f.SortingID IS NULL");  //变仓出库单
            sb.AppendLine("GROUP BY c.Warehouse_No,d.Goods_No, e.ColorID,e.Long");

            //仓库出库（未发货）
            sb.AppendLine("UNION ALL");
            // For this bill type the warehouse stock leaves from ToutWarehouse_no, which is
            // renamed so the union columns line up.
            sb.AppendLine("SELECT  ToutWarehouse_no AS Warehouse_No,d.Goods_No, e.ColorID,e.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("FROM ApplyOut c");   //仓库出库单
            sb.AppendLine("LEFT JOIN WMS_DeliveryAdviceSorting f ON c.ApplyOutID = f.SortingID");
            sb.AppendLine("INNER JOIN WMS_ShelfDownAdviceList g ON g.BillType = 3 AND c.ApplyOutID = g.BillID");
            sb.AppendLine("INNER JOIN WMS_ShelfDown h ON h.ShelfDownAdviceID = g.ShelfDownAdviceID");  //表示有已经执行下架的存进去备查
            sb.AppendLine("INNER JOIN WMS_ShelfDownGoods d ON h.ShelfDownID = d.ShelfDownID");  //下架任务
            sb.AppendLine("INNER JOIN WMS_ShelfDownDetail e ON d.ShelfDownGoodsID = e.ShelfDownGoodsID"); //下架任务明细
            sb.AppendLine(string.Format("INNER JOIN {0} c2 ON d.Goods_NO = c2.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d2 ON c.ToutWarehouse_no = d2.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE 1 = 1 AND c.Posted = 1 AND ISNULL(flag,0) = 0 AND f.SortingID IS NULL");  //仓库出库单
            sb.AppendLine("GROUP BY c.ToutWarehouse_no,d.Goods_No, e.ColorID,e.Long");

            //采购退货（没有上架前属于待发货）
            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT  c.Warehouse_No,d.Goods_No, e.ColorID,e.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine("FROM Purenotice c");  //采购退货单
            sb.AppendLine("LEFT JOIN WMS_DeliveryAdviceSorting f ON c.PurenoticeID = f.SortingID");
            sb.AppendLine("INNER JOIN WMS_ShelfDownAdviceList g ON g.BillType = 4 AND c.PurenoticeID = g.BillID");
            sb.AppendLine("INNER JOIN WMS_ShelfDown h ON h.ShelfDownAdviceID = g.ShelfDownAdviceID");  //表示有已经执行下架的存进去备查
            sb.AppendLine("INNER JOIN WMS_ShelfDownGoods d ON h.ShelfDownID = d.ShelfDownID");  //下架任务
            sb.AppendLine("INNER JOIN WMS_ShelfDownDetail e ON d.ShelfDownGoodsID = e.ShelfDownGoodsID"); //下架任务明细
            sb.AppendLine(string.Format("INNER JOIN {0} c2 ON d.Goods_NO = c2.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d2 ON c.Warehouse_No = d2.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE 1 = 1 AND c.Posted = 1 AND ISNULL(flag,0) = 0 AND f.SortingID IS NULL");  //采购退货单
            sb.AppendLine("GROUP BY c.Warehouse_No,d.Goods_No, e.ColorID,e.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        //获取产品清单用于生成产品结果
        //先将库存的货品种类表，添加已下达的种类表，再添加下架建议未下达种类表和已下架种类，再添加未下架的种类，
        //再生成生成总种类表，最后用总种类表分别按仓库匹配库存和已下架建议,找到建议未下达总量
        private string _TmpGoodsList = "";
        /// <summary>
        /// Builds the distinct list of keys found in any source table; the vertical table is driven
        /// by this list, so a key missing from every source produces no report row.
        /// </summary>
        private void GetGoodsNoColorList()
        {
            _TmpGoodsList = Generic.GetTmpTableName();
            sb.Length = 0;
            // SELECT INTO in the first branch of a UNION creates the key table from the whole
            // union result.
            sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No, ColorID, Long INTO {1} FROM {0}", _TmpWarehouseStock, _TmpGoodsList));
            // Plain UNION removes duplicate keys, so each warehouse, goods, color and length
            // appears once even when it occurs in several sources or several times in one.
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No, ColorID, Long FROM {0}", _TmpBoxStock));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No, ColorID, Long FROM {0}", _TmpShelfStockBox));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No, ColorID, Long FROM {0}", _TmpShelfStock));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No, ColorID, Long FROM {0}", _TmpFreeStockBox));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No, ColorID, Long FROM {0}", _TmpShelfDownCommittedBox));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No, ColorID, Long FROM {0}", _TmpShelfDownCommittedTotal));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No, ColorID, Long FROM {0}", _TmpShelfDown));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No, ColorID, Long FROM {0}", _TmpShelfDownAdvice));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No, ColorID, Long FROM {0}", _TmpWarehouseUsableStock));
            da.ExecuteNonQuery(sb.ToString());
        }

        //尺码表纵表
        private string _tmpVerticalSize = "";
        /// <summary>
        /// Turns the S1..Sn columns of each source into one row per size: for each size index it
        /// inserts the key with that size's value from every source, the size name and its
        /// DisplayIndex.
        /// </summary>
        private void GetVerticalSize()
        {
            // This local builder hides the shared sb field, so the whole batch is built here
            // without touching the shared text.
            StringBuilder sb = new StringBuilder();
            _tmpVerticalSize = Generic.GetTmpTableName();
            // TOP 0 with SELECT INTO creates the empty table with the right column types before
            // any INSERT runs; with a size count of zero the table stays empty.
            sb.AppendLine(" SELECT top 0 Warehouse_No,Goods_No, ColorID, Long, CAST('' AS varchar(30)) AS Size, CAST(0 AS DECIMAL(9,2)) AS DisplayIndex");
            sb.AppendLine(",0 AS WareStockBox, 0 AS WareStockTotal");
            sb.AppendLine(",0 AS ShelfStockBox, 0 AS ShelfStockTotal");
            sb.AppendLine(",0 AS FreeStockBox, 0 AS FreeStockTotal");
            sb.AppendLine(",0 AS AdviceNoDown");
            sb.AppendLine(",0 AS ShelfDownCommittedBox, 0 AS ShelfDownCommittedTotal");
            sb.AppendLine(",0 AS UsableStock");
            sb.AppendLine(" INTO " + _tmpVerticalSize);
            sb.AppendLine("FROM " + _TmpGoodsList + " a \n");

            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine(" INSERT " + _tmpVerticalSize);
                sb.AppendLine(" SELECT a.Warehouse_No,a.Goods_No, a.ColorID, a.Long, i.Size, i.DisplayIndex");
                sb.AppendLine(string.Format(",ISNULL(c.S{0},0) AS WareStockBox, ISNULL(b.S{0},0) AS WareStockTotal", i));
                sb.AppendLine(string.Format(",ISNULL(d.S{0},0) AS ShelfStockBox, ISNULL(e.S{0},0) AS ShelfStockTotal", i));
                sb.AppendLine(string.Format(",ISNULL(f.S{0},0) AS FreeStockBox, 0 AS FreeStockTotal", i));
                // Advice not yet taken down is the advised quantity minus what was already shelved
                // down; for example advice 10 and shelved down 4 give 6.
                sb.AppendLine(string.Format(",ISNULL(j.Quantity,0) - ISNULL(k.S{0},0) AS AdviceNoDown", i));
                sb.AppendLine(string.Format(",ISNULL(h.S{0},0) AS ShelfDownCommittedBox, ISNULL(l.S{0},0) AS ShelfDownCommittedTotal", i));
                sb.AppendLine(string.Format(",ISNULL(m.S{0},0) AS UsableStock", i));
                sb.AppendLine("FROM " + _TmpGoodsList + " a ");
                sb.AppendLine("LEFT JOIN Goods g ON g.Goods_No = a.Goods_No");
                // Size name and display order come from DictSize for the goods' size class,
                // matched on the field name S{i}; the string includes the number so each INSERT
                // picks its own size.
                sb.AppendLine(string.Format("LEFT JOIN DictSize i ON g.Size_Class = i.Size_Class AND FieldName = 'S{0}' ", i));
                sb.AppendLine(string.Format("Left Join {0} b On b.Goods_No = a.Goods_No And b.ColorID = a.ColorID AND b.Long = a.Long AND a.Warehouse_No = b.Warehouse_No", _TmpWarehouseStock));
                sb.AppendLine(string.Format("Left Join {0} c On c.Goods_No = a.Goods_No And c.ColorID = a.ColorID AND c.Long = a.Long AND a.Warehouse_No = c.Warehouse_No ", _TmpBoxStock));
                sb.AppendLine(string.Format("Left Join {0} d On d.Goods_No = a.Goods_No And d.ColorID = a.ColorID AND d.Long = a.Long AND a.Warehouse_No = d.Warehouse_No", _TmpShelfStockBox));
                sb.AppendLine(string.Format("Left Join {0} e On e.Goods_No = a.Goods_No And e.ColorID = a.ColorID AND e.Long = a.Long AND a.Warehouse_No = e.Warehouse_No", _TmpShelfStock));
                sb.AppendLine(string.Format("Left Join {0} f On f.Goods_No = a.Goods_No And f.ColorID = a.ColorID AND f.Long = a.Long AND a.Warehouse_No = f.Warehouse_No", _TmpFreeStockBox));
                sb.AppendLine(string.Format("Left Join {0} h On h.Goods_No = a.Goods_No And h.ColorID = a.ColorID AND h.Long = a.Long AND a.Warehouse_No = h.Warehouse_No", _TmpShelfDownCommittedBox));
                // Only this join also matches on Size, because the advice table holds one row per
                // size instead of S columns.
                sb.AppendLine(string.Format("Left Join {0} j On j.Goods_No = a.Goods_No And j.ColorID = a.ColorID AND j.Long = a.Long AND i.Size = j.Size AND a.Warehouse_No = j.Warehouse_No", _TmpShelfDownAdvice));
                sb.AppendLine(string.Format("Left Join {0} k On k.Goods_No = a.Goods_No And k.ColorID = a.ColorID AND k.Long = a.Long AND a.Warehouse_No = k.Warehouse_No", _TmpShelfDown));
                sb.AppendLine(string.Format("Left Join {0} l On l.Goods_No = a.Goods_No And l.ColorID = a.ColorID AND l.Long = a.Long AND a.Warehouse_No = l.Warehouse_No", _TmpShelfDownCommittedTotal));
                sb.AppendLine(string.Format("Left Join {0} m On m.Goods_No = a.Goods_No And m.ColorID = a.ColorID AND m.Long = a.Long AND a.Warehouse_No = m.Warehouse_No", _TmpWarehouseUsableStock));
                // A size row is kept only when at least one source other than the advice and
                // shelf-down tables has a non-zero value, so sizes that are zero in every stock
                // source are left out.
                sb.AppendLine(string.Format("WHERE (b.S{0} <> 0 AND b.S{0} IS NOT NULL) OR (c.S{0} <> 0 AND c.S{0} IS NOT NULL)", i));
                sb.AppendLine(string.Format("OR (d.S{0} <> 0 AND d.S{0} IS NOT NULL) OR (e.S{0} <> 0 AND e.S{0} IS NOT NULL)", i));
                sb.AppendLine(string.Format("OR (f.S{0} <> 0 AND f.S{0} IS NOT NULL) OR (h.S{0} <> 0 AND h.S{0} IS NOT NULL)", i));
                sb.AppendLine(string.Format("OR (l.S{0} <> 0 AND l.S{0} IS NOT NULL) OR (m.S{0} <> 0 AND m.S{0} IS NOT NULL) \n", i));
            }
            da.ExecuteNonQuery(sb.ToString());
        }

        //获取测试计算结果
        //当前仓库，货品编号，颜色编号，内长，尺码，总库存$箱，总库存$散，总库存$合, 货架库存$箱, 货架库存$散, 货架库存$合, 自由库存$箱，自由库存$散， 自由库存$合
        //建议未下， 货架可用，待发$箱，待发$散，待发$合，可用库存$货架，可用库存$总可用，
        //货品名称，颜色说明
        private DataSet GetResultData()
        {
            //分页意义不大，因为源数据是跨服务器多次运算的结果，无法用一个表度知道确切的源结果集到底有多少笔数
            string tmpOutItem = string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : ", " + outItemHelper.OutItem;
            string tmpGroupItem = string.IsNullOrEmpty(outItemHelper.GroupItem) ? "" : ", " + outItemHelper.GroupItem.Replace("GROUP BY", "");

            string tmpResultTable = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("Select a.Warehouse_No AS 仓库编号, w.Warehouse_Na AS 仓库名称,a.Goods_No AS 货号, g.Goods_Name AS 货品名称, a.ColorID AS 颜色编号, e.Color AS 颜色说明, a.Long AS 内长, a.Size AS 尺码" + tmpOutItem);
            // For example total 10 with 6 in boxes gives 4 loose.
            sb.AppendLine(",(ISNULL(WareStockBox, 0)) AS 总库存$箱, (ISNULL(WareStockTotal, 0)) - (ISNULL(WareStockBox, 0)) AS 总库存$散, (ISNULL(WareStockTotal, 0)) AS 总库存$合");
            sb.AppendLine(",(ISNULL(ShelfStockBox, 0)) AS 货架库存$箱, (ISNULL(ShelfStockTotal, 0)) - (ISNULL(ShelfStockBox, 0)) AS 货架库存$散, (ISNULL(ShelfStockTotal, 0)) AS 货架库存$合");
            // Free total is WareStockTotal minus ShelfStockTotal minus ShelfDownCommittedTotal,
            // and its loose part also removes FreeStockBox; with total 10, shelf 3, pending 2 and
            // free boxes 1 this gives free 5 and loose 4.
            sb.AppendLine(",(ISNULL(FreeStockBox, 0)) AS 自由库存$箱, ((ISNULL(WareStockTotal, 0)) - (ISNULL(ShelfStockTotal, 0)) - (ISNULL(ShelfDownCommittedTotal, 0))) - (ISNULL(FreeStockBox, 0)) AS 自由库存$散,(ISNULL(WareStockTotal, 0)) - (ISNULL(ShelfStockTotal, 0)) - (ISNULL(ShelfDownCommittedTotal, 0)) AS 自由库存$合");
            // Shelf stock still usable is shelf stock minus advice not yet taken down; shelf 8
            // with 6 outstanding gives 2.
            sb.AppendLine(",(ISNULL(AdviceNoDown, 0)) AS 建议未下, (ISNULL(ShelfStockTotal, 0)) -(ISNULL(AdviceNoDown, 0)) AS 货架可用");
            sb.AppendLine(",(ISNULL(ShelfDownCommittedBox, 0)) AS 待发$箱, (ISNULL(ShelfDownCommittedTotal, 0)) - (ISNULL(ShelfDownCommittedBox, 0)) AS 待发$散, (ISNULL(ShelfDownCommittedTotal, 0)) AS 待发$合");
            sb.AppendLine(",(ISNULL(ShelfStockTotal, 0) - ISNULL(AdviceNoDown,0)) AS 可用库存$货架,(ISNULL(UsableStock, 0)) AS 可用库存$总可用");
            sb.AppendLine(" INTO " + tmpResultTable);
            sb.AppendLine("FROM " + _tmpVerticalSize + " a");
            sb.AppendLine("LEFT JOIN DictColor e ON a.ColorID = e.ColorID");
            sb.AppendLine("LEFT JOIN Goods g ON a.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");
            // DisplayIndex orders sizes within each key by the size dictionary's order rather than
            // by size name.
            sb.AppendLine("ORDER BY a.Warehouse_No,a.Goods_No,a.ColorID,a.Long,a.DisplayIndex");
            da.ExecuteNonQuery(sb.ToString());

            //动态输出数据，并带出分页属性
            DataSet ds = Generic.BuildPageDataTable(da, tmpResultTable);
            return ds;
        }

        #region 获取明细
        //文本值中的单引号转义
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        //字段名只保留字母、数字、下划线和点
        private static string SqlField(string name)
        {
            if (name == null) return null;
            StringBuilder field = new StringBuilder();
            foreach (char ch in name)
            {
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '.') field.Append(ch);
            }
            return field.ToString();
        }

        //箱库存明细
        private DataSet GetBoxStockDetail(string warehouseNo, string goodsNo, string colorID, string goodsLong, string sizeFieldName)
        {
            sb.Length = 0;
            sb.AppendLine("SELECT  a.BoxNo AS N'箱号', a.Manual_ID AS N'手工单号'");
            sb.AppendLine(string.Format(", SUM(ISNULL({0}, 0)) AS 数量", SqlField(sizeFieldName)));
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxDetail b ON a.BoxNo = b.BoxNo");
            sb.AppendLine("WHERE (BoxStatus = '2' OR BoxStatus = '3') AND (Flag = 0 OR Flag is NUll)");
            // The size column must be positive, so boxes holding none of that size are not listed.
            sb.AppendLine(string.Format("AND {4} > 0 AND a.Warehouse_No = '{0}' AND b.Goods_No = '{1}' AND b.ColorID = '{2}' AND b.Long = '{3}'", SqlText(warehouseNo), SqlText(goodsNo), SqlText(colorID), SqlText(goodsLong), SqlField(sizeFieldName)));
            sb.AppendLine("GROUP BY a.BoxNo,a.Manual_ID");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }

        //货架上箱库存明细
        private DataSet GetShelfStockBoxDetail(string warehouseNo, string goodsNo, string colorID, string goodsLong, string sizeFieldName)
        {
            sb.Length = 0;
            sb.AppendLine("SELECT  a.BoxNo AS N'箱号', a.Manual_ID AS N'手工单号'");
            sb.AppendLine(string.Format(", SUM(ISNULL({0}, 0)) AS 数量", SqlField(sizeFieldName)));
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxDetail b ON a.BoxNo = b.BoxNo");
            sb.AppendLine("WHERE BoxStatus = '2' AND ShelfID <> '' AND (Flag = 0 OR Flag is NUll)");
            sb.AppendLine(string.Format("AND {4} > 0 AND a.Warehouse_No = '{0}' AND b.Goods_No = '{1}' AND b.ColorID = '{2}' AND b.Long = '{3}'", SqlText(warehouseNo), SqlText(goodsNo), SqlText(colorID), SqlText(goodsLong), SqlField(sizeFieldName)));
            sb.AppendLine("GROUP BY a.BoxNo,a.Manual_ID");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }

        //自由箱库存明细
        private DataSet GetFreeBoxStockDetail(string warehouseNo, string goodsNo, string colorID, string goodsLong, string sizeFieldName)
        {
            sb.Length = 0;
            sb.AppendLine("SELECT  a.BoxNo AS N'箱号', a.Manual_ID AS N'手工单号'");
            sb.AppendLine(string.Format(", SUM(ISNULL({0}, 0)) AS 数量", SqlField(sizeFieldName)));
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxDetail b ON a.BoxNo = b.BoxNo");
            sb.AppendLine("WHERE BoxStatus = '2' AND (ShelfID = '' OR ShelfID IS NULL) AND (Flag = 0 OR Flag is NUll)");
            sb.AppendLine(string.Format("AND {4} > 0 AND a.Warehouse_No = '{0}' AND b.Goods_No = '{1}' AND b.ColorID = '{2}' AND b.Long = '{3}'", SqlText(warehouseNo), SqlText(goodsNo), SqlText(colorID), SqlText(goodsLong), SqlField(sizeFieldName)));
            sb.AppendLine("GROUP BY a.BoxNo,a.Manual_ID");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }

        //下架建议箱库存明细
        private DataSet GetShelfDownCommittedBoxDetail(string warehouseNo, string goodsNo, string colorID, string goodsLong, string sizeFieldName)
        {
            sb.Length = 0;
            sb.AppendLine("SELECT  a.BoxNo AS N'箱号', a.Manual_ID AS N'手工单号'");
            sb.AppendLine(string.Format(", SUM(ISNULL({0}, 0)) AS 数量", SqlField(sizeFieldName)));
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxDetail b ON a.BoxNo = b.BoxNo");
            sb.AppendLine("WHERE BoxStatus = '3' AND (Flag = 0 OR Flag is NUll)");
            sb.AppendLine(string.Format("AND {4} > 0 AND a.Warehouse_No = '{0}' AND b.Goods_No = '{1}' AND b.ColorID = '{2}' AND b.Long = '{3}'", SqlText(warehouseNo), SqlText(goodsNo), SqlText(colorID), SqlText(goodsLong), SqlField(sizeFieldName)));
            sb.AppendLine("GROUP BY a.BoxNo,a.Manual_ID");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
        #endregion

        #endregion
        #endregion
    }
}
