/*
 * Builds a stock-count report from WMS_PdStock bills using temp tables staged over one manually
 * opened connection. Calculate first runs InitData. InitData opens the connection, turns the
 * condition DataSet into goods, warehouse and optional shelf filter tables plus scalar filters,
 * and reads the output-column spec. pssOpenData then stages the filtered bill lines into
 * tbBillData, and GetResultData shapes them into the report. The StringBuilder and temp table
 * names are shared fields, so these steps must run in this order on one instance. The result holds
 * a ReportData table and a SizeClass table.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;


namespace Dorvitec.Business.ReportBusiness
{
    public class RptWMS_PdStock
    {
        /// <summary>
        /// Number of size columns (S1 to Sn) per detail row, read when the connection opens; it
        /// sets the generated size-field lists and the bound of the vertical-size loop.
        /// </summary>
        private int intSizeCount;
        private OutItemHelper outItemHelper;
        private Dorvitec.DB.DataAccess da;
        /// <summary>
        /// Names of temp tables holding filter IDs; ShelfTable stays empty when no shelf filter
        /// rows were given, and then no shelf condition is added to the query.
        /// </summary>
        private string WarehouseTable;
        private string ShelfTable;
        private string GoodsTable;
        /// <summary>
        /// DateTime.MinValue and DateTime.MaxValue both mean "no bound" to GetBillData.
        /// </summary>
        private DateTime BeginDate;
        private DateTime EndDate;
        private bool lHaveSizeVertical;
        /// <summary>
        /// 1 keeps posted bills only, 2 keeps unposted bills only, and any other value keeps both.
        /// </summary>
        private int Status;
        private string PdStockID;
        private string BillID;

        /// <summary>
        /// InitData reads the ShelfFilter, GoodsFilter and WarehouseFilter tables from here when
        /// present, and it also indexes the OtherFilter and OutItem tables.
        /// </summary>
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

        /// <summary>
        /// Opens the one connection that every later statement uses; pssOpenData closes it.
        /// </summary>
        private void InitAccess()
        {
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        }

        private void InitData()
        {
            InitAccess();
            WarehouseTable = string.Empty;
            ShelfTable = string.Empty;
            GoodsTable = string.Empty;

            // The shelf filter is copied into a SQL temp table only when it has rows, so an absent
            // or empty ShelfFilter means every shelf is allowed.
            if (_DsCondition.Tables.Contains("ShelfFilter"))
            {
                if (_DsCondition.Tables["ShelfFilter"].Rows.Count != 0)
                    ShelfTable = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["ShelfFilter"]);
            }

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                // A goods filter table is always produced; when no GoodsFilter table was supplied,
                // null is passed instead.
                GoodsTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                GoodsTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // The index on ID supports the per-row EXISTS lookups that GetBillData runs against
            // this table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", GoodsTable));

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                WarehouseTable = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                WarehouseTable = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", WarehouseTable));

            // Defaults are set before OtherFilter is read, so a missing key keeps its no-filter
            // value.
            Status = 0;
            BeginDate = DateTime.MinValue;
            EndDate = DateTime.MaxValue;
            PdStockID = string.Empty;
            BillID = string.Empty;
            lHaveSizeVertical = false;
            if (_DsCondition != null)
            {
                // Each setting is looked up by its ID, and only the first matching row's Data is
                // used; a value that Convert cannot turn into the target type throws.
                DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PdStockID'");
                if (drs != null)
                {
                    if (drs.Length != 0)
                        PdStockID = Convert.ToString(drs[0]["Data"]);
                }

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Status'");
                if (drs != null)
                {
                    if (drs.Length != 0)
                        Status = Convert.ToInt32(drs[0]["Data"]);
                }

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BeginDate'");
                if (drs != null)
                {
                    if (drs.Length != 0)
                        BeginDate = Convert.ToDateTime(drs[0]["Data"]);
                }

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'EndDate'");
                if (drs != null)
                {
                    if (drs.Length != 0)
                        EndDate = Convert.ToDateTime(drs[0]["Data"]);
                }

                // A value of 1 switches GetResultData to one row per size; any other number keeps
                // the sizes as columns.
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'SizeVertical'");
                if (drs != null)
                {
                    if (drs.Length != 0)
                        lHaveSizeVertical = Convert.ToInt32(drs[0]["Data"]) == 1;
                }
            }

            // Supplies the SELECT list, the grouping text and the ordering text that GetResultData
            // splices into its final query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            // A new builder and a fresh temp table name are set up before GetBillData fills that
            // table.
            sb = new StringBuilder();
            tbBillData = Generic.GetTmpTableName();
            GetBillData();

            DataSet dsResult = GetResultData();
            DataTable sizeClass = Generic.GetSizeTable(da, GoodsTable);
            // A DataTable can belong to only one DataSet, so it is detached from its current one
            // before it is added to the result.
            if (sizeClass.DataSet != null)
                sizeClass.DataSet.Tables.Remove(sizeClass);
            sizeClass.TableName = "SizeClass";
            dsResult.Tables.Add(sizeClass);

            // The connection is closed only after the staged queries and the size lookup have run,
            // because every one of them reads temp tables on it.
            da.Close();
            da.ManualConnection = false;
            dsResult.AcceptChanges();
            return dsResult;
        }

        StringBuilder sb = new StringBuilder();
        string tbBillData = "";

        /// <summary>
        /// 取得盘点单据的数据临时表
        /// </summary>
        private string GetBillData()
        {
            // Stages matching bill detail lines into tbBillData; GROUP BY merges lines with the
            // same bill, shelf, goods, color and Long into one row, summing each size column and
            // the total Quantity.
            sb.Length = 0;
            sb.AppendLine("SELECT a.PdStockID,a.PdStock_Date,a.ShelfID,a.PdTimes,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine(",d.Manual_ID,d.ShelfName,e.Warehouse_No,e.StorageAreasNo,e.StorageAreasName,d.ShelfNo");
            sb.AppendFormat(",a.Operator,a.PostUser,{0}", SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} AS Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" INTO " + tbBillData);
            sb.AppendLine(" FROM WMS_PdStock a");
            sb.AppendLine(" INNER JOIN WMS_PdStockGoods b ON a.PdStockID=b.PdStockID");
            sb.AppendLine(" INNER JOIN WMS_PdStockDetail c ON c.PdStockGoodsID=b.PdStockGoodsID");
            sb.AppendLine(" LEFT JOIN WMS_Shelf d ON A.ShelfID = d.ShelfID");
            sb.AppendLine(" LEFT JOIN WMS_GoodsStorageAreas e ON d.GoodsStorageAreasID = e.GoodsStorageAreasID");

            // Goods and warehouse are always filtered; a shelf with no storage area leaves
            // e.Warehouse_No null, so that row fails the warehouse EXISTS and is dropped.
            sb.AppendLine(" WHERE EXISTS( SELECT 1 FROM " + GoodsTable + " WHERE ID = b.Goods_No )");
            sb.AppendLine(" AND EXISTS( SELECT 1 FROM " + WarehouseTable + " WHERE ID = e.Warehouse_No )");
            if (!string.IsNullOrEmpty(ShelfTable))
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM " + ShelfTable + " WHERE ShelfID = a.ShelfID )");
            if (Status == 1)
                sb.AppendLine(" AND ISNULL(A.Posted,0) = 1");
            if (Status == 2)
                sb.AppendLine(" AND ISNULL(A.Posted,0) = 0");
            if (!string.IsNullOrEmpty(PdStockID))
                sb.AppendLine(" AND A.PdStockID LIKE '%" + PdStockID.Replace("'", "''") + "%'");
            // Each bound is added only when it was set; if only BeginDate was given, only the >=
            // condition appears. The date goes into the SQL as text through DateTime's default
            // formatting.
            if (BeginDate != DateTime.MaxValue && BeginDate != DateTime.MinValue)
                sb.AppendFormat(" AND A.PdStock_Date >= '{0}'", BeginDate);
            if (EndDate != DateTime.MaxValue && EndDate != DateTime.MinValue)
                sb.AppendFormat(" AND A.PdStock_Date <= '{0}'", EndDate);

            sb.AppendLine(" GROUP BY a.PdStockID,a.PdStock_Date,a.ShelfID,a.PdTimes,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine(",d.Manual_ID,d.ShelfName,e.Warehouse_No,e.StorageAreasNo,e.StorageAreasName,d.ShelfNo,a.Operator,a.PostUser");

            da.ExecuteNonQuery(sb.ToString());
            return tbBillData;
        }

        /// <summary>
        /// 取得结果数据
        /// </summary>
        private DataSet GetResultData()
        {
            // Builds the final report rows from tbBillData, either with sizes as columns or, when
            // lHaveSizeVertical is set, with one row per nonzero size.
            string sqlItem = outItemHelper.OutItem;
            string sqlGroup = outItemHelper.GroupItem;

            string tmpName = Generic.GetTmpTableName();
            string tmpName2 = Generic.GetTmpTableName();
            if (lHaveSizeVertical)
            {
                // The size placeholder in the output list becomes the size label, and that label
                // is added to the grouping so each size keeps its own row.
                if (sqlItem.Contains("#尺码#")) { sqlItem = sqlItem.Replace("#尺码#", "a.Size AS 尺码"); sqlGroup += ",a.Size"; }

                // Unpivots sizes into tmpName2: with intSizeCount = 3, pass 1 creates the table by
                // SELECT INTO from S1, and passes 2 and 3 append the S2 and S3 rows by INSERT
                // INTO.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.Length = 0;
                    //将结果暂存成表	
                    if (i != 1) { sb.AppendLine(" INSERT INTO " + tmpName2); }
                    sb.AppendLine(" SELECT a.PdStockID,a.PdStock_Date,a.ShelfID,a.PdTimes,a.Goods_No,a.ColorID,a.Long");
                    sb.AppendLine(",a.Manual_ID,a.ShelfName,a.Warehouse_No,a.StorageAreasNo,a.StorageAreasName,a.ShelfNo,vgz.Size");
                    sb.AppendLine(",a.Operator,a.PostUser");
                    sb.AppendFormat(",SUM(S{0}) Quantity \n", i);
                    if (i == 1) { sb.AppendLine("INTO " + tmpName2); }
                    sb.AppendLine("from " + tbBillData + " a ");
                    // The size label comes from vgoodssize, matched on the goods and on the field
                    // name of the current size column.
                    sb.AppendFormat("inner join vgoodssize vgz on vgz.goods_no=a.goods_no and vgz.fieldname='S{0}' \n", i);
                    // Zero quantities for a size produce no row.
                    sb.AppendLine(" WHERE S" + i.ToString() + "<>0");
                    sb.AppendLine(" GROUP BY a.PdStockID,a.PdStock_Date,a.ShelfID,a.PdTimes,a.Goods_No,a.ColorID,a.Long,a.Operator,a.PostUser");
                    sb.AppendLine(",a.Manual_ID,a.ShelfName,a.Warehouse_No,a.StorageAreasNo,a.StorageAreasName,a.ShelfNo,vgz.Size");
                    da.ExecuteNonQuery(sb.ToString());

                    // Each pass rebuilds the summary query over tmpName2; only the one left from
                    // the final pass runs, after the loop, when tmpName2 holds every size.
                    sb.Length = 0;
                    sb.AppendLine(" SELECT " + sqlItem);
                    sb.AppendLine(" INTO " + tmpName);
                    sb.AppendLine(" FROM " + tmpName2 + " a ");
                    sb.AppendLine(" INNER join goods g on a.goods_no=g.goods_no");
                    sb.AppendLine(" LEFT JOIN Warehouse w on a.Warehouse_No=w.Warehouse_No");
                    sb.AppendLine("INNER join vgoodscolor vgc on a.colorid=vgc.colorid and a.Goods_No=vgc.Goods_No");
                    sb.AppendLine(sqlGroup);
                    sb.AppendLine(this.outItemHelper.OrderItem);
                }
            }
            else
            {
                // In column layout, the size placeholder expands to one summed column per size.
                sqlItem = sqlItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));

                sb.Length = 0;
                sb.AppendLine(" SELECT " + sqlItem);
                // The lowest size class in each group goes into a reserved column alongside the
                // chosen output items.
                sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
                sb.AppendLine(" INTO " + tmpName);
                sb.AppendLine(" FROM " + tbBillData + " a ");
                sb.AppendLine(" INNER join goods g on a.goods_no=g.goods_no");
                sb.AppendLine(" LEFT JOIN Warehouse w on a.Warehouse_No=w.Warehouse_No");
                sb.AppendLine("INNER join vgoodscolor vgc on a.colorid=vgc.colorid and a.Goods_No=vgc.Goods_No");
                sb.AppendLine(sqlGroup);
                sb.AppendLine(this.outItemHelper.OrderItem);
            }
            // Runs the summary query into tmpName; BuildPageDataTable then reads that table back
            // as the DataSet.
            da.ExecuteNonQuery(sb.ToString());

            //将查询结果整理成输出格式
            DataSet resultDataAll = Generic.BuildPageDataTable(da, tmpName);

            //输出处理后的结果集
            resultDataAll.Tables[0].TableName = "ReportData";
            return resultDataAll;
        }
    }
}
