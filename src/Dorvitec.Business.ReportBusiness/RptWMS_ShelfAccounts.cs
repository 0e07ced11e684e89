/*
 * Builds a shelf ledger of stock movements over one manually opened connection. It covers posted
 * shelf-up and shelf-down bills, each split by whether Remark holds the whole-box move marker,
 * plus posted stock-count bills. pssOpenData calls one builder per source, and each builder does a
 * SELECT INTO its own temp table with the same column list. GetResultData then unions the five
 * tables into ReportData, and a SizeClass table is added. All builders share sb and the filter
 * text from GetWhereString, GetPdTimes must run before GetPdStock, and Calculate closes the
 * connection in finally even when a query throws.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptWMS_ShelfAccounts
    {
        /// <summary>
        /// Shared by every builder; each one resets Length to 0 before writing, so the builders
        /// must run one after another.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Read when the object is constructed; it fixes how many size columns each builder emits.
        /// </summary>
        int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        private string tbWarehouseFilter;
        private string tbGoodsFilter;

        private Dorvitec.DB.DataAccess da;

        private DateTime DateBegin;
        private DateTime DateEnd;

        /// <summary>
        /// Opens the one connection that every builder uses; Calculate closes it.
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
        }

        public DataSet Calculate()
        {
            InitData();
            try
            {
                return pssOpenData();
            }
            finally
            {
                da.Close();
            }
        }

        /// <summary>
        /// The order matters only for GetPdTimes, which must come before GetPdStock because
        /// GetPdStock joins the table that GetPdTimes creates.
        /// </summary>
        private DataSet pssOpenData()
        {
            sb = new StringBuilder();

            GetShelfUp();
            GetShelfUpByMove();
            GetShelfDown();
            GetShelfDownByMove();
            GetPdTimes();
            GetPdStock();

            DataSet dsResult = GetResultData();
            if (dsResult != null && dsResult.Tables.Count > 0)
                dsResult.Tables[0].TableName = "ReportData";
            // Copy gives the result its own table, because a DataTable can belong to only one
            // DataSet.
            DataTable sizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            sizeClass.TableName = "SizeClass";
            dsResult.Tables.Add(sizeClass.Copy());

            return dsResult;
        }

        /// <summary>
        /// Builds the shared WHERE tail from OtherFilter; it returns an empty string when that
        /// table is absent. It relies on every caller using the aliases a, b, d and w, with
        /// columndata naming the bill's date column.
        /// </summary>
        private string GetWhereString(string columndata)
        {
            string where = "";

            DataRow[] rows = null;

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
                if (rows.Length != 0)
                {
                    where += string.Format("and a.{0}>= '{1}'   \n", columndata, rows[0]["Data"].ToString().Replace("'", "''"));
                }

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
                if (rows.Length != 0)
                {
                    where += string.Format("and a.{0} <= '{1} 23:59:59'   \n", columndata, rows[0]["Data"].ToString().Replace("'", "''"));
                }

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'Warehouse_No'");
                if (rows.Length != 0)
                {
                    where += string.Format("and w.Warehouse_No = '{0}'   \n", rows[0]["Data"].ToString().Replace("'", "''"));
                }

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'ShelfID'");
                if (rows.Length != 0)
                {
                    where += string.Format("and a.ShelfID= '{0}'   \n", rows[0]["Data"].ToString().Replace("'", "''"));
                }

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'ShelfNo'");
                if (rows.Length != 0)
                {
                    where += string.Format("and d.ShelfNo= '{0}'   \n", rows[0]["Data"].ToString().Replace("'", "''"));
                }

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'Goods_No'");
                if (rows.Length != 0)
                {
                    where += string.Format("and b.Goods_No = '{0}'   \n", rows[0]["Data"].ToString().Replace("'", "''"));
                }
            }
            return where;
        }

        /// <summary>
        /// Names of the temp tables built by each builder and unioned by GetResultData.
        /// </summary>
        private string _TmpShelfDown = "";
        private string _TmpShelfUp = "";
        private string _TmpShelfDownByMove = "";
        private string _TmpShelfUpByMove = "";
        private string _TmpPdStock = "";
        private string _TmpPdTimes = "";

        /// <summary>
        /// Posted shelf-up bills whose Remark is not the whole-box move marker, or is null,
        /// recorded as an increase.
        /// </summary>
        private void GetShelfUp()
        {
            _TmpShelfUp = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  g.size_Class AS __SizeClass__,a.[UpDate] AS N'发生日期', w.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库名称', N'增加' AS N'操作类型', N'上架' AS N'单据类型', a.ShelfUpID AS N'对应单号', a.Manual_ID AS N'手工单号', '' AS N'指令单号', '' AS N'指令类型',  b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "") + " AS N'数量'");
            sb.AppendLine(string.Format("INTO {0}", this._TmpShelfUp));
            sb.AppendLine("FROM WMS_ShelfUp a");
            sb.AppendLine("INNER JOIN WMS_ShelfUpGoods b ON a.ShelfUpID = b.ShelfUpID");
            sb.AppendLine("INNER JOIN WMS_ShelfUpDetail c ON c.ShelfUpGoodsID = b.ShelfUpGoodsID");
            sb.AppendLine("LEFT JOIN WMS_Shelf d On a.ShelfID = d.ShelfID ");
            sb.AppendLine("LEFT JOIN WMS_GoodsStorageAreas e2 On d.GoodsStorageAreasID = e2.GoodsStorageAreasID");
            sb.AppendLine("LEFT JOIN Warehouse w ON e2.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN DictColor e ON c.ColorID = e.ColorID");
            // Without the "is null" branch, bills with no Remark would be dropped, because a
            // comparison with NULL is never true.
            sb.AppendLine("WHERE Posted = 1 AND (a.Remark <> '整箱移库生成' or a.Remark is null)");
            sb.AppendLine(this.GetWhereString("[UpDate]"));
            // Rows are grouped per bill, goods, color and Long, so each bill contributes one
            // summed row per item.
            sb.AppendLine("GROUP BY g.size_Class, w.Warehouse_No, w.Warehouse_Na,b.Goods_No,g.Goods_Name, c.ColorID,e.Color, Long,a.ShelfUpID,a.Manual_ID,a.[UpDate]");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Posted shelf-down bills that are not whole-box moves, recorded as a decrease.
        /// </summary>
        private void GetShelfDown()
        {
            _TmpShelfDown = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT g.size_Class AS __SizeClass__,a.DownDate AS N'发生日期', w.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库名称', N'减少' AS N'操作类型', N'下架' AS N'单据类型', a.ShelfDownID AS N'对应单号', a.Manual_ID AS N'手工单号', '' AS N'指令单号', '' AS N'指令类型',  b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            // Passes "-" as the prefix for the quantity total, where the increase builders pass an
            // empty string.
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "-") + " AS N'数量'");
            sb.AppendLine(string.Format("INTO {0}", this._TmpShelfDown));
            sb.AppendLine("FROM WMS_ShelfDown a");
            sb.AppendLine("INNER JOIN WMS_ShelfDownGoods b ON a.ShelfDownID = b.ShelfDownID");
            sb.AppendLine("INNER JOIN WMS_ShelfDownDetail c ON c.ShelfDownGoodsID = b.ShelfDownGoodsID");
            sb.AppendLine("LEFT JOIN WMS_Shelf d On a.ShelfID = d.ShelfID");
            sb.AppendLine("LEFT JOIN WMS_GoodsStorageAreas e2 On d.GoodsStorageAreasID = e2.GoodsStorageAreasID");
            sb.AppendLine("LEFT JOIN Warehouse w ON e2.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN DictColor e ON c.ColorID = e.ColorID");
            sb.AppendLine("WHERE Posted = 1 AND (a.Remark <> '整箱移库生成' or a.Remark is null)");
            sb.AppendLine(this.GetWhereString("DownDate"));
            sb.AppendLine("GROUP BY g.size_Class, w.Warehouse_No, w.Warehouse_Na,b.Goods_No,g.Goods_Name, c.ColorID,e.Color, Long,a.ShelfDownID,a.Manual_ID,a.DownDate");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// Shelf-up bills carrying the whole-box move marker; together with GetShelfUp, this covers
        /// every posted shelf-up bill.
        /// </summary>
        private void GetShelfUpByMove()
        {
            _TmpShelfUpByMove = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  g.size_Class AS __SizeClass__,a.[UpDate] AS N'发生日期', w.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库名称', N'增加' AS N'操作类型', N'移库上架' AS N'单据类型', a.ShelfUpID AS N'对应单号', a.Manual_ID AS N'手工单号', '' AS N'指令单号', '' AS N'指令类型',  b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "") + " AS N'数量'");

            sb.AppendLine(string.Format("INTO {0}", this._TmpShelfUpByMove));
            sb.AppendLine("FROM WMS_ShelfUp a");
            sb.AppendLine("INNER JOIN WMS_ShelfUpGoods b ON a.ShelfUpID = b.ShelfUpID");
            sb.AppendLine("INNER JOIN WMS_ShelfUpDetail c ON c.ShelfUpGoodsID = b.ShelfUpGoodsID");
            sb.AppendLine("LEFT JOIN WMS_Shelf d On a.ShelfID = d.ShelfID");
            sb.AppendLine("LEFT JOIN WMS_GoodsStorageAreas e2 On d.GoodsStorageAreasID = e2.GoodsStorageAreasID");
            sb.AppendLine("LEFT JOIN Warehouse w ON e2.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN DictColor e ON c.ColorID = e.ColorID");
            sb.AppendLine("WHERE Posted = 1 AND (a.Remark = '整箱移库生成')");
            sb.AppendLine(this.GetWhereString("[UpDate]"));
            sb.AppendLine("GROUP BY g.size_Class, w.Warehouse_No, w.Warehouse_Na,b.Goods_No,g.Goods_Name, c.ColorID,e.Color, Long,a.ShelfUpID,a.Manual_ID,a.[UpDate]");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// Shelf-down bills carrying the whole-box move marker; together with GetShelfDown, this
        /// covers every posted shelf-down bill.
        /// </summary>
        private void GetShelfDownByMove()
        {
            _TmpShelfDownByMove = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  g.size_Class AS __SizeClass__,a.DownDate AS N'发生日期', w.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库名称', N'减少' AS N'操作类型', N'移库下架' AS N'单据类型', a.ShelfDownID AS N'对应单号', a.Manual_ID AS N'手工单号', '' AS N'指令单号', '' AS N'指令类型',  b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "-") + " AS N'数量'");
            sb.AppendLine(string.Format("INTO {0}", this._TmpShelfDownByMove));
            sb.AppendLine("FROM WMS_ShelfDown a");
            sb.AppendLine("INNER JOIN WMS_ShelfDownGoods b ON a.ShelfDownID = b.ShelfDownID");
            sb.AppendLine("INNER JOIN WMS_ShelfDownDetail c ON c.ShelfDownGoodsID = b.ShelfDownGoodsID");
            sb.AppendLine("LEFT JOIN WMS_Shelf d On a.ShelfID = d.ShelfID");
            sb.AppendLine("LEFT JOIN WMS_GoodsStorageAreas e2 On d.GoodsStorageAreasID = e2.GoodsStorageAreasID");
            sb.AppendLine("LEFT JOIN Warehouse w ON e2.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN DictColor e ON c.ColorID = e.ColorID");
            sb.AppendLine("WHERE Posted = 1 AND (a.Remark = '整箱移库生成')");
            sb.AppendLine(this.GetWhereString("DownDate"));
            sb.AppendLine("GROUP BY g.size_Class, w.Warehouse_No, w.Warehouse_Na,b.Goods_No,g.Goods_Name, c.ColorID,e.Color, Long,a.ShelfDownID,a.Manual_ID,a.DownDate");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// Posted stock-count bills, listed as an increase; the inner join keeps only bills found
        /// in the table that GetPdTimes built.
        /// </summary>
        private void GetPdStock()
        {
            _TmpPdStock = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT g.size_Class AS __SizeClass__,a.PdStock_Date AS N'发生日期', w.Warehouse_No AS N'仓库编号', w.Warehouse_Na AS N'仓库名称', N'增加' AS N'操作类型', N'期初' AS N'单据类型', a.PdStockID AS N'对应单号', a.Manual_ID AS N'手工单号', '' AS N'指令单号', '' AS N'指令类型',  b.Goods_No AS N'货号', g.Goods_Name  AS N'货品名称', c.ColorID AS N'颜色编号', e.Color AS N'颜色说明',c.Long AS N'内长'");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "") + " AS N'数量'");
            sb.AppendLine(string.Format("INTO {0}", this._TmpPdStock));
            sb.AppendLine("FROM WMS_PdStock a");
            sb.AppendLine("INNER JOIN WMS_PdStockGoods b ON a.PdStockID = b.PdStockID");
            sb.AppendLine("INNER JOIN WMS_PdStockDetail c ON c.PdStockGoodsID = b.PdStockGoodsID");
            sb.AppendLine("LEFT JOIN WMS_Shelf d On a.ShelfID = d.ShelfID");
            sb.AppendLine("LEFT JOIN WMS_GoodsStorageAreas e2 On d.GoodsStorageAreasID = e2.GoodsStorageAreasID");
            sb.AppendLine("LEFT JOIN Warehouse w ON e2.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("LEFT JOIN Goods g ON b.Goods_No = g.Goods_No");
            sb.AppendLine("LEFT JOIN DictColor e ON c.ColorID = e.ColorID");
            sb.AppendLine(string.Format("INNER JOIN {0} t ON a.PdStockID = t.PdStockID", _TmpPdTimes));
            sb.AppendLine("WHERE Posted = 1");
            sb.AppendLine(this.GetWhereString("PdStock_Date"));
            sb.AppendLine("GROUP BY g.size_Class, w.Warehouse_No, w.Warehouse_Na,b.Goods_No,g.Goods_Name, c.ColorID,e.Color, c.Long,a.PdStockID,a.Manual_ID,a.PdStock_Date order by a.PdStock_Date desc");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// Records each posted, filtered stock-count bill with its highest PdTimes into
        /// _TmpPdTimes.
        /// </summary>
        private void GetPdTimes()
        {
            _TmpPdTimes = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT a.PdStockID, MAX(PdTimes) AS PdTimes");
            sb.AppendLine(string.Format("INTO {0}", this._TmpPdTimes));
            sb.AppendLine("FROM WMS_PdStock a");
            sb.AppendLine("INNER JOIN WMS_PdStockGoods b ON a.PdStockID = b.PdStockID");
            sb.AppendLine("INNER JOIN WMS_PdStockDetail c ON c.PdStockGoodsID = b.PdStockGoodsID");
            sb.AppendLine("LEFT JOIN WMS_Shelf d On a.ShelfID = d.ShelfID");
            sb.AppendLine("LEFT JOIN WMS_GoodsStorageAreas e2 On d.GoodsStorageAreasID = e2.GoodsStorageAreasID");
            sb.AppendLine("LEFT JOIN Warehouse w ON e2.Warehouse_No = w.Warehouse_No");
            sb.AppendLine("WHERE Posted = 1");
            sb.AppendLine(this.GetWhereString("PdStock_Date"));
            sb.AppendLine("GROUP BY a.PdStockID");
            sb.AppendLine("ORDER BY a.PdStockID DESC");
            da.ExecuteNonQuery(sb.ToString());

        }
        /// <summary>
        /// UNION needs all five tables to have the same column count and order, which the shared
        /// select list gives them; it also merges identical rows across the sources.
        /// </summary>
        private DataSet GetResultData()
        {
            sb.Length = 0;
            sb.AppendLine(string.Format("SELECT * FROM {0}", this._TmpShelfUp));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT * FROM  {0}", this._TmpShelfDown));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT * FROM  {0}", this._TmpShelfUpByMove));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT * FROM  {0}", this._TmpShelfDownByMove));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT * FROM  {0}", this._TmpPdStock));

            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
    }
}
