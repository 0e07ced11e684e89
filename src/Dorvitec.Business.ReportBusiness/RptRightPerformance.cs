/*
 * Builds a workload report that counts posted stock documents for each operator and warehouse
 * pair, using SQL on one connection opened by hand. Calculate has InitData open that connection
 * and build two filter tables, one of allowed operator IDs and one of allowed warehouse IDs, from
 * the condition DataSet. pssOpenData then runs nine aggregation queries, and each one writes the
 * summed quantities of one document kind, grouped by Warehouse_No and Operator, into its own new
 * table. GetDataList unions the key pairs from those tables, and GetResultData left-joins every
 * aggregate onto those pairs with names and a total, then hands the result table to
 * Generic.BuildPageDataTable. Every query shares the sb builder and the filter-table names set in
 * InitData, so InitData must run first and all nine builders must finish before the last two
 * steps.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptRightPerformance
    {
        /// <summary>
        /// Shared by every query builder, and each one clears it with Length = 0 before appending,
        /// so the builders must run one after another and never at the same time.
        /// </summary>
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Passed to SizeField.GetSizeSumField in GetBoxes to build the summed quantity expression
        /// for box details.
        /// </summary>
        int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        /// <summary>
        /// Names of the intermediate tables, one per document kind. The Get* builders fill them and
        /// GetDataList and GetResultData read them, so they are empty strings until pssOpenData has
        /// run the builders.
        /// </summary>
        private string _TmpPureceipt = "";
        private string _TmpPuReturn = "";
        private string _TmpWareLoadOut = "";
        private string _TmpWareLoadIn = "";
        private string _TmpShelfUp = "";
        private string _TmpShelfDown = "";
        private string _TmpBoxes = "";
        private string _TmpWarehousePdStock = "";
        private string _TmpWMSPdStock = "";
        private string _TmpDataList = "";

        #region 普通属性

        /// <summary>
        /// Tables are read from it by name: RightFilter, WarehouseFilter, OutItem and OtherFilter.
        /// It must be set before Calculate, because InitData and GetWhereString read its Tables
        /// without a null check.
        /// </summary>
        private DataSet _DsCondition = null;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo = "";

        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Each of these names a table whose ID column holds allowed values. Every aggregation
        /// inner-joins on both, so a document counts only if its operator and its warehouse are
        /// both listed.
        /// </summary>
        private string tbWarehouseFilter; //仓库权限

        private string tbRightFilter; //销售员权限

        private Dorvitec.DB.DataAccess da;

        private DateTime BeginDate;

        private DateTime EndDate;

        #endregion

        #region 计算过程
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            // ManualConnection with one explicitly created connection makes every ExecuteNonQuery
            // below run on the same open connection. Calculate disposes that connection when it
            // finishes.
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            BeginDate = DateTime.MinValue;
            EndDate = DateTime.MaxValue;

            // Without a RightFilter table, every UserNo from [Right] is copied into a new table as
            // ID, so the operator join keeps only operators listed in [Right].
            if (_DsCondition.Tables.Contains("RightFilter"))
            {
                tbRightFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["RightFilter"], _UserNo);
            }
            else
            {
                tbRightFilter = Generic.GetTmpTableName();
                da.ExecuteNonQuery(string.Format("SELECT UserNo AS ID INTO [{0}] FROM [Right]", tbRightFilter));
            }

            // The index on ID serves the a.Operator = c.ID joins in every builder. Creating it
            // assumes the table just built has an ID column.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]",tbRightFilter));

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                // A warehouse filter table is built in both branches. When there is no
                // WarehouseFilter table, null is passed in place of the condition table, together
                // with _UserNo.
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));
            // Supplies the extra output-column text that GetResultData appends to the report's
            // select list.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }



        /// <summary>
        /// 开始计算
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {

            // InitData runs inside the try, so a failure while the filter tables are being built
            // still reaches the finally block and releases the connection.
            try
            {
                InitData();

                //生成结果
                return pssOpenData();
            }
            finally
            {
                // da stays null only if InitData failed before it created the DataAccess object.
                // Otherwise the connection is disposed whether the queries succeeded or threw.
                if (da != null && da.Connection != null)
                {
                    da.Connection.Dispose();
                }
            }

        }



        private DataSet pssOpenData()
        {
            // A fresh builder for each run, so text from an earlier Calculate cannot leak into the
            // first query.
            sb = new System.Text.StringBuilder();


            // The nine builders do not read each other's tables and may run in any order, but all
            // of them must finish before GetDataList, which reads every table name they set.
            GetBoxes();


            GetPureceipt();

            GetPuReturn();

            GetShelfDown();

            GetShelfUp();

            GetWareLoadIn();

            GetWareLoadOut();

            GetWarehousePdStock();

            GetWMSPdStock();


            // Must come before GetResultData, which uses _TmpDataList as the table that drives its
            // joins.
            GetDataList();
            DataSet ds = GetResultData();


            return ds;

        }
        /// <summary>
        /// 厂家来货
        /// </summary>
        private void GetPureceipt()
        {
            // Sums posted receipt quantities per warehouse and operator. Type '1' separates these
            // from the Type '2' receipts that GetWareLoadIn counts as warehouse transfers in.
            _TmpPureceipt = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,a.Operator,SUM(b.Quantity) AS CJLHQty");
            sb.AppendLine(string.Format("INTO {0}", _TmpPureceipt));
            sb.AppendLine("FROM Pureceipt a");
            sb.AppendLine("INNER JOIN PureceiptGoods b ON a.PureceiptID = b.PureceiptID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Operator = c.ID", tbRightFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE Posted = '1' AND Type='1' ");
            // GetWhereString returns lines that begin with "and a.", so they must follow an
            // existing WHERE condition on the header alias a. If no dates are given, it adds
            // nothing.
            sb.AppendLine(GetWhereString("[Receipt_Date ]"));
            sb.AppendLine("GROUP BY a.Warehouse_No,a.Operator");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 采购退货
        /// </summary>
        private void GetPuReturn()
        {

            _TmpPuReturn = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,a.Operator,SUM(b.Quantity) AS CGTHQty");
            sb.AppendLine(string.Format("INTO {0}", _TmpPuReturn));
            sb.AppendLine("FROM PuReturn a");
            sb.AppendLine("INNER JOIN PuReturnGoods b ON a.PuReturnID = b.PuReturnID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Operator = c.ID", tbRightFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            // No Type condition here, so every posted purchase return in range is counted.
            sb.AppendLine("WHERE Posted = '1'");
            sb.AppendLine(GetWhereString("[Receipt_Date ]"));
            sb.AppendLine("GROUP BY a.Warehouse_No,a.Operator");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 仓库调出
        /// </summary>
        private void GetWareLoadOut()
        {
            _TmpWareLoadOut = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,a.Operator,SUM(b.Quantity) AS CKDCQty");
            sb.AppendLine(string.Format("INTO {0}", _TmpWareLoadOut));
            sb.AppendLine("FROM Delivery a");
            sb.AppendLine("INNER JOIN DeliveryGoods b ON a.DeliveryID = b.DeliveryID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Operator = c.ID", tbRightFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            // Type '3' limits the delivery documents to those counted as warehouse transfers out.
            sb.AppendLine("WHERE Posted = '1' AND Type='3'");
            sb.AppendLine(GetWhereString("[Delivery_Date ]"));
            sb.AppendLine("GROUP BY a.Warehouse_No,a.Operator");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 仓库调入
        /// </summary>
        private void GetWareLoadIn()
        {
            _TmpWareLoadIn = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,a.Operator,SUM(d.Quantity) AS CKDRQty");
            sb.AppendLine(string.Format("INTO {0}", _TmpWareLoadIn));
            sb.AppendLine("FROM PuReceipt a");
            // With a LEFT JOIN to the goods lines, a posted receipt that passes both filters still
            // yields its pair even if it has no goods lines. In that case its sum is NULL.
            sb.AppendLine("LEFT JOIN PuReceiptGoods d On a.PuReceiptID = d.PuReceiptID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Operator= c.ID", tbRightFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} f ON a.Warehouse_No = f.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE Posted = '1' AND Type='2'");
            sb.AppendLine(GetWhereString("[Receipt_Date ]"));
            sb.AppendLine("GROUP BY a.Warehouse_No,a.Operator");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 装箱
        /// </summary>
        private void GetBoxes()
        {
            _TmpBoxes = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,a.Operator");
            // The quantity expression comes from SizeField.GetSizeSumField for intSizeCount sizes
            // with an empty second argument, instead of a single Quantity column.
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "") + " AS ZXQty");
            sb.AppendLine(string.Format("INTO {0}", _TmpBoxes));
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxDetail b ON a.BoxNo = b.BoxNo");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Operator = c.ID", tbRightFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            // Boxes count only when Flag is 0 or NULL, and no Posted condition applies here.
            sb.AppendLine("WHERE (Flag = 0 OR Flag is NUll)");
            sb.AppendLine(GetWhereString("[Input_Date]"));
            sb.AppendLine("GROUP BY a.Warehouse_No,a.Operator");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 货架上架
        /// </summary>
        private void GetShelfUp()
        {
            _TmpShelfUp = Generic.GetTmpTableName();
            sb.Length = 0;
            // Shelf documents are joined to a warehouse through shelf and storage area, so the
            // warehouse filter and the grouping use e2.Warehouse_No rather than a column of a.
            sb.AppendLine("SELECT  e2.Warehouse_No,a.Operator,SUM(b.Quantity) AS SJDQty");
            sb.AppendLine(string.Format("INTO {0}", _TmpShelfUp));
            sb.AppendLine("FROM WMS_ShelfUp a");
            sb.AppendLine("INNER JOIN WMS_ShelfUpGoods b ON a.ShelfUpID = b.ShelfUpID");
            sb.AppendLine("INNER JOIN WMS_Shelf se On a.ShelfID =se.ShelfID");
            sb.AppendLine("INNER JOIN WMS_GoodsStorageAreas e2 On se.GoodsStorageAreasID = e2.GoodsStorageAreasID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Operator = c.ID", tbRightFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON e2.Warehouse_No = d.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE Posted = '1'");
            // The date column passed here must belong to the header alias a, because
            // GetWhereString prefixes it with "a.".
            sb.AppendLine(GetWhereString("[UpDate]"));
            sb.AppendLine("GROUP BY e2.Warehouse_No,a.Operator");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 货架下架
        /// </summary>
        private void GetShelfDown()
        {
            _TmpShelfDown = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT  e2.Warehouse_No,a.Operator,SUM(b.Quantity) AS XJDQty");
            sb.AppendLine(string.Format("INTO {0}", _TmpShelfDown));
            sb.AppendLine("FROM WMS_ShelfDown a");
            sb.AppendLine("INNER JOIN WMS_ShelfDownGoods b On a.ShelfDownID =b.ShelfDownID");
            sb.AppendLine("INNER JOIN WMS_Shelf se On a.ShelfID =se.ShelfID");
            sb.AppendLine("INNER JOIN WMS_GoodsStorageAreas e2 On se.GoodsStorageAreasID = e2.GoodsStorageAreasID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Operator = c.ID", tbRightFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON e2.Warehouse_No = d.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE Posted = '1'");
            sb.AppendLine(GetWhereString("[DownDate]"));
            sb.AppendLine("GROUP BY e2.Warehouse_No,a.Operator");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 仓库盘点
        /// </summary>
        private void GetWarehousePdStock()
        {
            _TmpWarehousePdStock = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT  a.Warehouse_No,a.Operator,SUM(b.Quantity) AS CKPDQty");
            sb.AppendLine(string.Format("INTO {0}", _TmpWarehousePdStock));
            sb.AppendLine("FROM PdStock a");
            sb.AppendLine("INNER JOIN PdStockGoods b ON a.PdStockID = b.PdStockID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Operator = c.ID", tbRightFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            // type '1' limits stock counts to warehouse counts; shelf counts come from WMS_PdStock
            // in GetWMSPdStock.
            sb.AppendLine("WHERE Posted = '1' AND type='1'");
            sb.AppendLine(GetWhereString("[PdStock_Date]"));
            sb.AppendLine("GROUP BY a.Warehouse_No,a.Operator");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 货架盘点
        /// </summary>
        private void GetWMSPdStock()
        {
            // Reaches the warehouse through shelf and storage area, just as the shelf-up and
            // shelf-down queries do.
            _TmpWMSPdStock = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT  e2.Warehouse_No,a.Operator,SUM(b.Quantity) AS HJPDQty");
            sb.AppendLine(string.Format("INTO {0}", _TmpWMSPdStock));
            sb.AppendLine("FROM WMS_PdStock a");
            sb.AppendLine("INNER JOIN WMS_PdStockGoods b ON a.PdStockID = b.PdStockID");
            sb.AppendLine("INNER JOIN WMS_Shelf se On a.ShelfID =se.ShelfID");
            sb.AppendLine("INNER JOIN WMS_GoodsStorageAreas e2 On se.GoodsStorageAreasID = e2.GoodsStorageAreasID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Operator = c.ID", tbRightFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON e2.Warehouse_No = d.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE Posted = '1'");
            sb.AppendLine(GetWhereString("[PdStock_Date]"));
            sb.AppendLine("GROUP BY e2.Warehouse_No,a.Operator");
            da.ExecuteNonQuery(sb.ToString());
        }

        private DataSet GetResultData()
        {
            // A leading comma is added only when there is output-item text, so an empty OutItem
            // leaves the select list unchanged.
            string outItem = string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : ", " + outItemHelper.OutItem;
            string groupItem = string.IsNullOrEmpty(outItemHelper.GroupItem) ? "" : ", " + outItemHelper.GroupItem.Replace("GROUP BY", "");
          
            string tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            // The column aliases are the report headers, and any extra output items follow the
            // warehouse name.
            sb.AppendLine(" Select a.Operator AS 员工编号,g.UserName AS 姓名, a.Warehouse_No AS 仓库编号, w.Warehouse_Na AS 仓库名称" + outItem );
            // A document-kind column stays NULL when the pair had no such documents, while the
            // total treats each missing value as 0 and adds every kind. For example, 10 factory
            // receipts and 3 purchase returns with nothing else give 厂家来货 10, 采购退货 3, other
            // columns NULL and 合计 13.
            sb.AppendLine(", cj.CJLHQty AS 厂家来货,cg.CGTHQty AS 采购退货,ck.CKDRQty AS 仓库调入, c.CKDCQty AS 仓库调出,b.ZXQty AS 装箱,p.CKPDQty AS 仓库盘点,wp.HJPDQty AS 货架盘点, su.SJDQty AS 上架单, sd.XJDQty AS 下架单,ISNull(cj.CJLHQty,0)+ISNull(cg.CGTHQty,0) +ISNull(ck.CKDRQty,0)+ISNull(c.CKDCQty,0)+ISNull(b.ZXQty,0)+ISNull(p.CKPDQty,0)+ISNull(wp.HJPDQty,0)+ISNull(su.SJDQty,0)+ISNull(sd.XJDQty,0) AS 合计");
            sb.AppendLine(" INTO " + tbResult);
            // Each aggregate holds one row per pair because of its GROUP BY, so these left joins
            // keep exactly one result row per pair in _TmpDataList.
            sb.AppendLine(" FROM " + _TmpDataList + " a");
            sb.AppendLine(string.Format(" LEFT JOIN {0} cj ON cj.Operator =a.Operator AND cj.Warehouse_No=a.Warehouse_No", _TmpPureceipt));
            sb.AppendLine(string.Format(" LEFT JOIN {0} cg ON cg.Operator =a.Operator AND cg.Warehouse_No=a.Warehouse_No", _TmpPuReturn));
            sb.AppendLine(string.Format(" LEFT JOIN {0} c ON c.Operator =a.Operator AND c.Warehouse_No=a.Warehouse_No", _TmpWareLoadOut));
            sb.AppendLine(string.Format(" LEFT JOIN {0} ck ON ck.Operator =a.Operator AND ck.Warehouse_No=a.Warehouse_No", _TmpWareLoadIn));
            sb.AppendLine(string.Format(" LEFT JOIN {0} su ON su.Operator =a.Operator AND su.Warehouse_No=a.Warehouse_No", _TmpShelfUp));
            sb.AppendLine(string.Format(" LEFT JOIN {0} sd ON sd.Operator =a.Operator AND sd.Warehouse_No=a.Warehouse_No", _TmpShelfDown));
            sb.AppendLine(string.Format(" LEFT JOIN {0} b ON b.Operator =a.Operator AND b.Warehouse_No=a.Warehouse_No", _TmpBoxes));
            sb.AppendLine(string.Format(" LEFT JOIN {0} p ON p.Operator =a.Operator AND p.Warehouse_No=a.Warehouse_No", _TmpWarehousePdStock));
            sb.AppendLine(string.Format(" LEFT JOIN {0} wp ON wp.Operator =a.Operator AND wp.Warehouse_No=a.Warehouse_No", _TmpWMSPdStock));
            // Left joins for the employee and warehouse names keep the row with a NULL name when
            // no matching record exists.
            sb.AppendLine(" LEFT JOIN [Right] g ON a.Operator = g.UserNo");
            sb.AppendLine(" LEFT JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");

            sb.AppendLine(" ORDER BY a.Warehouse_No,a.Operator");
            da.ExecuteNonQuery(sb.ToString());
           
            // The finished table is found only by its name, which is passed on to build the
            // returned DataSet.
            DataSet ds = Generic.BuildPageDataTable(da, tbResult);
            return ds;

        }

        //生成取数条件数据
        private void GetDataList() 
        {
            // The INTO on the first SELECT stores the whole union in one new table. UNION removes
            // duplicates, so a pair such as warehouse W01 with operator U5 that shows up in both
            // receipts and shelf-up is listed once.
            _TmpDataList = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(string.Format("SELECT Operator,Warehouse_No INTO {0} FROM {1}", _TmpDataList, _TmpPureceipt));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Operator,Warehouse_No FROM {0}", _TmpPuReturn));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Operator,Warehouse_No FROM {0}", _TmpWareLoadOut));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Operator,Warehouse_No FROM {0}", _TmpWareLoadIn));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Operator,Warehouse_No FROM {0}", _TmpShelfUp));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Operator,Warehouse_No FROM {0}",_TmpShelfDown));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Operator,Warehouse_No FROM {0}", _TmpBoxes));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Operator,Warehouse_No FROM {0}", _TmpWarehousePdStock));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Operator,Warehouse_No FROM {0}", _TmpWMSPdStock));
            da.ExecuteNonQuery(sb.ToString());
        }

        #endregion

        /// <summary>
        /// Reads the Data value from OtherFilter rows whose ID is BeginDate or EndDate and doubles
        /// any single quotes so the value stays inside the SQL string literal. EndDate gets "
        /// 23:59:59" appended, so a plain date covers its whole final day. A missing table or
        /// missing rows yield an empty string, which means no date limit on that side.
        /// </summary>
        private string GetWhereString(string columndata)
        {
            string wherestr = "";
            DataRow[] rs = null;

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                rs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BeginDate'");
                if (rs.Length > 0)
                {
                    wherestr += string.Format("and a.{0}>= '{1}'   \n", columndata, rs[0]["Data"].ToString().Replace("'", "''"));
                }

                rs = _DsCondition.Tables["OtherFilter"].Select("ID = 'EndDate'");
                if (rs.Length > 0)
                {
                    wherestr += string.Format("and a.{0} <= '{1} 23:59:59'   \n", columndata, rs[0]["Data"].ToString().Replace("'", "''"));
                }
            }

            return wherestr;
        }

    }
}
