/*
 * Computes usable shelf stock per warehouse, storage area, shelf, goods, color, length and size by
 * building a chain of SQL temp tables over one manually opened connection. Calculate runs InitData
 * first. InitData opens the connection, loads the size count, and turns the condition DataSet into
 * filter table names and a warehouse number held in fields. CalculateShelfStockDetail and
 * CalculateDownAdviceDetail read those fields to produce on-hand and reserved rows, which
 * Calculate sums and joins to names. DsCondition and UserNo must be set before Calculate;
 * GetSecondDetail only opens the connection and lists the open shelf-down advices behind one
 * report cell.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 报表业务，报表业务计算明细数据问题
    /// </summary>
    public class RptWMS_ShelfUsableStock
    {
        #region 变量

        /// <summary>
        /// 尺码数
        /// </summary>
        private int intSizeCount;

        /// <summary>
        /// 输出字段信息
        /// </summary>
        private OutItemHelper outItemHelper;

        /// <summary>
        /// 数据库操作
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// 查询条件，仓库编号
        /// </summary>
        private string warehouse_no;

        /// <summary>
        /// 查询条件，货架表名
        /// </summary>
        private string shelfTable;

        /// <summary>
        /// 查询条件，商品表名
        /// </summary>
        private string goodsTable;

        /// <summary>
        /// 查询条件，库位表名
        /// </summary>
        private string goodsStorageAreasTable;

        #endregion

        #region 私有函数

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlEscape(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal; for
            // example O'Neil becomes O''Neil, and null stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 初始化对象信息
        /// </summary>
        private void InitAccess()
        {
            // Creates a fresh DataAccess and keeps one manually opened connection on da, so every
            // later statement of this object, including the temp table steps, runs over that same
            // connection.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // Caches the number of size columns S1..Sn that CalculateShelfStockDetail reads from
            // WMS_ShelfStockDetail.
            intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        }

        /// <summary>
        /// 初始化条件下的数据
        /// </summary>
        private void InitData()
        {
            //初始化数据库访问
            InitAccess();

            //获取货架条件，表名
            warehouse_no = string.Empty;
            // The filter fields are reset to empty here because the later queries add each
            // condition only when its field is not empty; an absent filter therefore means no
            // restriction.
            shelfTable = string.Empty;
            goodsTable = string.Empty;
            goodsStorageAreasTable = string.Empty;
            if (_DsCondition.Tables.Contains("ShelfFilter"))
            {
                // A ShelfFilter table is copied into a SQL temp table only when it has rows; with
                // zero rows shelfTable stays empty and shelves are not restricted.
                if (_DsCondition.Tables["ShelfFilter"].Rows.Count != 0)
                    shelfTable = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["ShelfFilter"]);
            }

            //获取库位范围，表名
            if (_DsCondition.Tables.Contains("GoodsStorageAreasFilter"))
            {
                // Same rule for storage areas; the copied rows are later matched on
                // StorageAreasNo.
                if (_DsCondition.Tables["GoodsStorageAreasFilter"].Rows.Count != 0)
                    goodsStorageAreasTable = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["GoodsStorageAreasFilter"]);
            }

            //处理商品范围
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                // The goods filter helper is called in both branches, with null when no
                // GoodsFilter table was sent, and always receives the user number; the returned
                // table is matched on its ID column.
                goodsTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                goodsTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column of the goods filter table, which each goods EXISTS check in
            // the detail queries looks up.
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsTable));

            //找取仓库编号
            object obj = null;
            // The warehouse number is read from OtherFilter; when no value or a null value comes
            // back, warehouse_no stays empty and no warehouse condition is added.
            DataTable dtFilter = _DsCondition.Tables["OtherFilter"];
            if (Generic.GetDataTableValue(dtFilter, "Warehouse_No", out obj))
            {
                if (obj != null)
                    warehouse_no = obj.ToString().Trim();
            }

            //获取输出字段
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算出货架实际库存
        /// </summary>
        /// <returns>返回实际库存存放的临时表名</returns>
        private string CalculateShelfStockDetail()
        {
            StringBuilder sb = new StringBuilder();
            string tableName = Generic.GetTmpTableName();
            string tempTable = Generic.GetTmpTableName();

            //货架明细表数据
            sb.Length = 0;
            string sizeCols;
            // Builds one zero-defaulted column per size. With intSizeCount = 3, sizeCols is ',
            // ISNULL(S1,0) AS S1, ISNULL(S2,0) AS S2, ISNULL(S3,0) AS S3'; with 0 it is empty.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(", ISNULL(S{0},0) AS S{0}", i.ToString());
            }
            sizeCols = sb.ToString();
            sb.Length = 0;
            // Each stock detail row is tied to its warehouse and storage area number through its
            // shelf and the shelf's GoodsStorageAreas row, which is what lets the warehouse and
            // storage area filters apply.
            sb.AppendLine(" SELECT C.Warehouse_No, C.StorageAreasNo, B.ShelfID, A.Goods_No, A.ColorID, A.Long" + sizeCols);
            sb.AppendLine(" INTO " + tableName);
            sb.AppendLine(" FROM WMS_ShelfStockDetail A");
            sb.AppendLine("     INNER JOIN WMS_Shelf B ON A.ShelfID = B.ShelfID");
            sb.AppendLine("     INNER JOIN WMS_GoodsStorageAreas C ON B.GoodsStorageAreasID = C.GoodsStorageAreasID");
            // WHERE 1 = 1 lets every optional condition below start with AND, whether or not a
            // warehouse was given.
            sb.AppendLine(String.IsNullOrEmpty(warehouse_no) ? " WHERE 1 = 1" : " WHERE C.Warehouse_No = '" + SqlEscape(warehouse_no) + "'");
            if (!String.IsNullOrEmpty(goodsTable))
                sb.AppendLine(" AND Exists( SELECT 1 FROM [" + goodsTable + "] WHERE A.Goods_No = ID )");
            if (!String.IsNullOrEmpty(shelfTable))
                sb.AppendLine(" AND Exists( SELECT 1 FROM [" + shelfTable + "] WHERE A.ShelfID = ShelfID )");
            if (!String.IsNullOrEmpty(goodsStorageAreasTable))
                sb.AppendLine(" AND Exists( SELECT 1 FROM [" + goodsStorageAreasTable + "] WHERE C.StorageAreasNo = StorageAreasNo )");
            da.ExecuteNonQuery(sb.ToString());

            //进行一次数据转置
            AlterRowToCol(tableName,tempTable);
            // tableName holds one row per shelf and goods with S1..Sn columns. Calculate reads the
            // table filled by AlterRowToCol through Size and Quantity columns, so the returned
            // table has one row per size.
            return tempTable;
        }

        /// <summary>
        /// 通过下架建议明细计算数据
        /// </summary>
        /// <returns>返回计算的目标临时表，目标临时表中字段：Warehouse_No，StorageAreasNo，
        ///         ShelfID，Goods_No，ColorID，Long，Size，Quantity</returns>
        private string CalculateDownAdviceDetail()
        {
            StringBuilder sb = new StringBuilder();
            string tableName = Generic.GetTmpTableName();
            string tableFlag = Generic.GetTmpTableName();

            //是否已经生成过标志
            sb.Length = 0;
            // tableFlag lists each advice, shelf and goods combination that already has a posted
            // shelf-down record carrying that advice number; null or empty advice numbers are left
            // out.
            sb.AppendLine(" SELECT DISTINCT A.ShelfDownAdviceID, A.ShelfID, B.Goods_No ");
            sb.AppendLine(" INTO " + tableFlag);
            sb.AppendLine(" FROM WMS_ShelfDown A");
            sb.AppendLine("      INNER JOIN  WMS_ShelfDownGoods B ON A.ShelfDownID = B.ShelfDownID");
            sb.AppendLine(" WHERE A.Posted = 1 AND ISNULL(A.ShelfDownAdviceID,'') <> ''");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // An advice line becomes a reserved quantity only when its advice is unflagged (Flag
            // null or 0) and no posted shelf-down covers the same advice, shelf and goods in
            // tableFlag.
            sb.AppendLine(" SELECT A.Warehouse_No, D.StorageAreasNo, B.ShelfID, B.Goods_No, B.ColorID, B.Long, B.Size, B.Quantity");
            sb.AppendLine(" INTO " + tableName);
            sb.AppendLine(" FROM WMS_ShelfDownAdvice A ");
            sb.AppendLine("      INNER JOIN WMS_ShelfDownAdviceList B ON A.ShelfDownAdviceID = B.ShelfDownAdviceID");
            sb.AppendLine("      INNER JOIN WMS_Shelf C ON B.ShelfID = C.ShelfID");
            sb.AppendLine("      INNER JOIN WMS_GoodsStorageAreas D ON C.GoodsStorageAreasID = D.GoodsStorageAreasID");
            sb.AppendLine(" WHERE 1 = 1  AND ISNULL(A.Flag,0) = 0 ");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM " + tableFlag);
            sb.AppendLine("                   WHERE ShelfDownAdviceID = A.ShelfDownAdviceID AND ShelfID = B.ShelfID AND Goods_No = B.Goods_No )");
            // A line also counts only if any of these holds: it has an empty BillID; its BillType
            // is outside 1, 3 and 4; or its bill of type 1, 3 or 4 has no posted row in Delivery
            // (Type 1 or 2), ApplyOut or Renotice respectively.
            sb.AppendLine("   AND ( B.BillID = ''  OR B.BillType NOT IN (1,3,4)");
            sb.AppendLine("          OR ( B.BillType = 1 AND NOT EXISTS( SELECT 1 FROM Delivery WHERE Type IN (1,2) AND Posted = 1 AND B.BillID = SortingID) )");
            sb.AppendLine("          OR ( B.BillType = 3 AND NOT EXISTS( SELECT 1 FROM ApplyOut WHERE Posted = 1 AND B.BillID = ApplyOutID) )");
            sb.AppendLine("          OR ( B.BillType = 4 AND NOT EXISTS( SELECT 1 FROM Renotice WHERE Posted = 1 AND B.BillID = RenoticeID) )");
            sb.AppendLine("        ) ");
            // These filters use the same fields as CalculateShelfStockDetail, with the warehouse
            // taken from the advice header, so reservations are limited to the same warehouse,
            // goods, shelf and storage area scope as the stock rows.
            if (!String.IsNullOrEmpty(warehouse_no))
                sb.AppendLine("   AND A.Warehouse_No = '" + SqlEscape(warehouse_no) + "'");
            if (!String.IsNullOrEmpty(goodsTable))
                sb.AppendLine(" AND Exists( SELECT 1 FROM [" + goodsTable + "] WHERE B.Goods_No = ID )");
            if (!String.IsNullOrEmpty(shelfTable))
                sb.AppendLine(" AND Exists( SELECT 1 FROM [" + shelfTable + "] WHERE B.ShelfID = ShelfID )");
            if (!String.IsNullOrEmpty(goodsStorageAreasTable))
                sb.AppendLine(" AND Exists( SELECT 1 FROM [" + goodsStorageAreasTable + "] WHERE D.StorageAreasNo = StorageAreasNo )");

            da.ExecuteNonQuery(sb.ToString());

            // Rows already carry one Size and Quantity per advice line, the layout Calculate reads
            // from the shelf detail table, so no transposition step is applied here.
            return tableName;
        }

        #endregion

        //在外部设定条件时，调用
        #region 公有函数

        /// <summary>
        /// 计算，返回计算结果
        /// </summary>
        /// <returns>返回计算结果</returns>
        public DataSet Calculate()
        {
            DataSet ds = null;
            // InitData must run first, because both Calculate helpers read da, the size count and
            // the filter fields it sets.
            InitData();//初始化数据

            //处理货架出货信息,返回临时表
            StringBuilder sb = new StringBuilder();
            string shelfDetailTable = CalculateShelfStockDetail();

            //处理下架占用信息，返回临时表
            string downAdviceTable = CalculateDownAdviceDetail();

            //汇总货架出货信息中相关信息，存放在临时表中
            string tempTable1 = Generic.GetTmpTableName();
            string tempTable2 = Generic.GetTmpTableName();

            //将出货表和下架子表写入临时表2
            sb.Length = 0;
            // Stacks both sources into one table. Shelf stock goes to AQuantity and reserved
            // advice quantity to BQuantity, each with 0 in the other column.
            sb.AppendLine(" SELECT Warehouse_No, StorageAreasNo, ShelfID, Goods_No, ColorID, Long, Size, ");
            // The CAST gives BQuantity an INT column in this SELECT INTO, so the INSERT below has
            // a column to store advice quantities in.
            sb.AppendLine("        Quantity As AQuantity, CAST(0 AS INT) AS BQuantity");
            sb.AppendLine(" INTO " + tempTable2);
            sb.AppendLine(" FROM " + shelfDetailTable);
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO " + tempTable2 + "(Warehouse_No, StorageAreasNo, ShelfID, Goods_No, ColorID, Long, Size, AQuantity, BQuantity)");
            sb.AppendLine(" SELECT Warehouse_No, StorageAreasNo, ShelfID, Goods_No, ColorID, Long, Size, ");
            sb.AppendLine("        0 As AQuantity, Quantity AS BQuantity");
            sb.AppendLine(" FROM " + downAdviceTable);
            da.ExecuteNonQuery(sb.ToString());

            //汇总这两项数据，计算出可用库存
            sb.Length = 0;
            // Grouping merges stock and reservations for the same key. For example, stock 10 and
            // two advice lines of 3 and 2 give AQuantity 10, BQuantity 5 and CQuantity 5. A key
            // with advice rows but no stock row gives AQuantity 0 and a negative CQuantity.
            sb.AppendLine(" SELECT Warehouse_No, StorageAreasNo, ShelfID, Goods_No, ColorID, Long, Size, ");
            sb.AppendLine("        SUM(AQuantity) As AQuantity, SUM(BQuantity) As BQuantity, SUM(AQuantity) - SUM(BQuantity) As CQuantity");
            sb.AppendLine(" INTO " + tempTable1);
            sb.AppendLine(" FROM " + tempTable2);
            sb.AppendLine(" GROUP BY Warehouse_No, StorageAreasNo, ShelfID, Goods_No, ColorID, Long, Size");
            da.ExecuteNonQuery(sb.ToString());

            string strOutItem = outItemHelper.OutItem.Trim();
            string groupBy = outItemHelper.GroupItem.Trim();

            // Extra output columns are spliced in right after the 品名 column, so a leading comma is
            // added when missing; 'G1' becomes ',G1', and an empty value adds nothing.
            if (!string.IsNullOrEmpty(strOutItem))
            {
                if (!strOutItem.StartsWith(","))
                {
                    strOutItem = "," + strOutItem;
                }
            }

            string tempTable3 = Generic.GetTmpTableName();
            //将临时表汇总数据，转置为与库存格式相同的数据
            sb.Length = 0;
            // Renames the result columns to the report headers and looks up the warehouse, shelf
            // number, goods and color names.
            sb.AppendLine(" SELECT A.Warehouse_No AS 仓库编号, Warehouse.Warehouse_Na AS 仓库名称, A.StorageAreasNo As 库位, ");
            sb.AppendLine("        A.ShelfID As 货架号, WMS_Shelf.ShelfNo As 内部编号, A.Goods_No AS 货号, Goods.Goods_Name As 品名" + strOutItem);
            sb.AppendLine("        ,A.ColorID As 颜色, vGoodsColor.Color As 颜色说明, A.Long AS 内长, A.Size As 尺码, AQuantity AS 货架库存数,");
            sb.AppendLine("        A.BQuantity As 占用数, A.CQuantity As 可用库存");
            sb.AppendLine(" INTO " + tempTable3);
            sb.AppendLine(" FROM " + tempTable1 + " A");
            // LEFT JOINs keep every summed row even when a lookup row is missing; in that case the
            // name columns are null.
            sb.AppendLine("     LEFT JOIN Warehouse ON A.Warehouse_No = Warehouse.Warehouse_No");
            sb.AppendLine("     LEFT JOIN WMS_Shelf ON A.ShelfID = WMS_Shelf.ShelfID");
            sb.AppendLine("     LEFT JOIN Goods ON A.Goods_No = Goods.Goods_No");
            // DictSize is joined to supply DisplayIndex, which orders sizes within the goods' size
            // class.
            sb.AppendLine("     LEFT JOIN DictSize ON Goods.Size_Class = DictSize.Size_Class AND A.Size = DictSize.Size");
            sb.AppendLine("     LEFT JOIN vGoodsColor ON A.Goods_No = vGoodsColor.Goods_No AND A.ColorID = vGoodsColor.ColorID");
            sb.AppendLine(" ORDER BY A.Warehouse_No, Warehouse.Warehouse_Na, A.StorageAreasNo,A.ShelfID, WMS_Shelf.ShelfNo, ");
            sb.AppendLine("          A.Goods_No, Goods.Goods_Name, A.ColorID, vGoodsColor.Color, A.Long, DictSize.DisplayIndex");
            da.ExecuteNonQuery(sb.ToString());

            // The returned DataSet comes from Generic.BuildPageDataTable over tempTable3.
            ds = Generic.BuildPageDataTable(da, tempTable3);
            return ds;
        }

        /// <summary>
        /// Lists the open shelf-down advices behind one report cell, one row per advice with its
        /// date and summed quantity. It calls only InitAccess, so DsCondition filters and the
        /// warehouse_no field are not read; the warehouse_no parameter hides that field, and each
        /// non-empty argument adds an exact-match condition.
        /// </summary>
        public DataTable GetSecondDetail(string warehouse_no, string goods_no, string colorId,
           string slong, string size, string shelfId)
        {
            InitAccess();

            DataTable dt = null;
            StringBuilder sb = new StringBuilder();

            string downAdviceFlagTable = Generic.GetTmpTableName();
            sb.Length = 0;
            // Rebuilds the posted shelf-down flag table used in CalculateDownAdviceDetail, because
            // this path does not run through Calculate.
            sb.AppendLine(" SELECT DISTINCT A.ShelfDownAdviceID, A.ShelfID, B.Goods_No ");
            sb.AppendLine(" INTO " + downAdviceFlagTable);
            sb.AppendLine(" FROM WMS_ShelfDown A");
            sb.AppendLine("      INNER JOIN  WMS_ShelfDownGoods B ON A.ShelfDownID = B.ShelfDownID");
            sb.AppendLine(" WHERE A.Posted = 1 AND ISNULL(A.ShelfDownAdviceID,'') <> ''");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Uses the same open-advice and bill conditions as CalculateDownAdviceDetail, so
            // advices are chosen by the same rules as the reserved quantity.
            sb.AppendLine(" SELECT A.ShelfDownAdviceID As 下架建议单号, A.ShelfDownAdviceDate As 下架建议日期, SUM(B.Quantity) As 数量");
            sb.AppendLine(" FROM WMS_ShelfDownAdvice A ");
            sb.AppendLine("      INNER JOIN WMS_ShelfDownAdviceList B ON A.ShelfDownAdviceID = B.ShelfDownAdviceID");
            sb.AppendLine(" WHERE 1 = 1  AND ISNULL(A.Flag,0) = 0 ");
            sb.AppendLine("   AND NOT EXISTS( SELECT 1 FROM " + downAdviceFlagTable);
            sb.AppendLine("                   WHERE ShelfDownAdviceID = A.ShelfDownAdviceID AND ShelfID = B.ShelfID AND Goods_No = B.Goods_No )");
            sb.AppendLine("   AND ( B.BillID = ''  OR B.BillType NOT IN (1,3,4)");
            sb.AppendLine("          OR ( B.BillType = 1 AND NOT EXISTS( SELECT 1 FROM Delivery WHERE Type IN (1,2) AND Posted = 1 AND B.BillID = SortingID) )");
            sb.AppendLine("          OR ( B.BillType = 3 AND NOT EXISTS( SELECT 1 FROM ApplyOut WHERE Posted = 1 AND B.BillID = ApplyOutID) )");
            sb.AppendLine("          OR ( B.BillType = 4 AND NOT EXISTS( SELECT 1 FROM Renotice WHERE Posted = 1 AND B.BillID = RenoticeID) )");
            sb.AppendLine("        ) ");
            if (!String.IsNullOrEmpty(warehouse_no))
                sb.AppendLine("   AND A.Warehouse_No = '" + SqlEscape(warehouse_no) + "'");
            if (!string.IsNullOrEmpty(goods_no))
                sb.AppendLine(" AND B.Goods_No = '" + SqlEscape(goods_no) + "'");
            if (!string.IsNullOrEmpty(colorId))
                sb.AppendLine(" AND B.ColorID = '" + SqlEscape(colorId) + "'");
            if (!string.IsNullOrEmpty(slong))
                sb.AppendLine(" AND B.Long = '" + SqlEscape(slong) + "'");
            if (!string.IsNullOrEmpty(size))
                sb.AppendLine(" AND B.Size = '" + SqlEscape(size) + "'");
            if (!string.IsNullOrEmpty(shelfId))
                sb.AppendLine(" AND B.ShelfID = '" + SqlEscape(shelfId) + "'");

            // Grouping by advice number and date sums each advice's lines into one row; an advice
            // with lines of 4 and 6 for the cell shows 10.
            sb.AppendLine("GROUP BY A.ShelfDownAdviceID, A.ShelfDownAdviceDate");

            dt = da.ExecuteQueryDataTable(sb.ToString());
            dt.TableName = "DataDetail";
            return dt;
        }

        #endregion


        #region 数据格式转换

        private void AlterRowToCol(string rowTable, string colTable)
        {
            // Passes both temp table names to the stored procedure p_GetColDataFromSize as quoted
            // string arguments. rowTable must already exist, and colTable is the name
            // CalculateShelfStockDetail hands back to Calculate.
            da.ExecuteNonQuery(String.Format("EXEC p_GetColDataFromSize '{0}','{1}'", rowTable, colTable));
        }
        #endregion

        //通过控件绑定将值传到报表中，调用
        #region 属性
        private System.Data.DataSet _DsCondition;//查询的数据集
        private string _UserNo;//用户账号
        /// <summary>
        /// DsCondition and UserNo are write-only inputs and must be set before Calculate, since
        /// InitData reads both.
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
    }
}
