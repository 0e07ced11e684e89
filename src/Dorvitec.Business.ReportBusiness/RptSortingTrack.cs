/*
 * Builds a sorting-order tracking report by chaining SQL statements over one database connection,
 * with each step's result stored in a generated table. `Calculate` first runs `InitData`, which
 * opens the connection, creates indexed customer and warehouse permission tables, and reads filter
 * values from the condition `DataSet`. Then `pssOpenData` runs the steps in order. The sorting
 * table comes first because every later step joins to it. The delivery-advice, packing-plan,
 * shelf-down, box, box-count and delivery tables follow, then `GetResultData` left-joins them all
 * into one report table and `DropTempTable` removes the seven intermediate tables. All steps share
 * the `da` connection, the `sb` builder and the generated table-name fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Callers must set `DsCondition` and `UserNo` before calling `Calculate`, since `InitData`
    /// reads both and fails on a null condition set.
    /// </summary>
    public class RptSortingTrack
    {
        /// <summary>
        /// Reused by every query step; each step clears it with `Length = 0` instead of allocating,
        /// so only one SQL text is being built at a time.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        #region 查询过滤条件
        /// <summary>
        /// Filter values read from the "OtherFilter" table; each keeps its initial value when no
        /// matching row exists, and an empty or blank `_SortingID` disables the ID filter.
        /// </summary>
        private string _SortingID = "";
        private string _Mode = "";

        /// <summary>
        /// Order-type flags; when none or all of them are set, `GetSorting` applies no type filter
        /// at all.
        /// </summary>
        private bool _QH = false;
        private bool _BH = false;
        private bool _PH = false;
        private bool _MD = false;

        /// <summary>
        /// Describes the caller-chosen extra output columns that `GetResultData` appends after the
        /// fixed customer and warehouse columns.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        #endregion

        #region 控制流程
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            // ManualConnection plus an explicitly opened connection keeps every later statement on
            // the same open connection until `Calculate` closes it in its finally block.
            da = new DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // The "CustomerFilter" table is optional; without it `GetCustomerFilterByRight` still
            // receives the user number and builds the table from the user's rights alone.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // The returned value is used as a table name, and an index on `ID` is created because
            // `GetSorting` joins this table on `c.ID`; the warehouse table gets the same treatment
            // for its `d.ID` join.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            // Unlike the customer and warehouse filters, "OtherFilter" is required: the `Tables`
            // indexer returns null for a missing table, so `Select` would throw here. Only the
            // first row for each ID is used.
            DataRow[] dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'SortingID'");
            if (dr != null && dr.Length > 0)
            {
                _SortingID = Convert.ToString(dr[0]["Data"]);
            }

            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'Mode'");
            if (dr != null && dr.Length > 0)
            {
                _Mode = Convert.ToString(dr[0]["Data"]);
            }

            // Date filters left unset stay at `DateTime.MinValue`, which the query builders treat
            // as "no limit".
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'BeginDate'");
            if (dr != null && dr.Length > 0)
            {
                _BeginDate = Convert.ToDateTime(dr[0]["Data"]);
            }

            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'EndDate'");
            if (dr != null && dr.Length > 0)
            {
                _EndDate = Convert.ToDateTime(dr[0]["Data"]);
            }

            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostBeginDate'");
            if (dr != null && dr.Length > 0)
            {
                _PostBeginDate = Convert.ToDateTime(dr[0]["Data"]);
            }

            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostEndDate'");
            if (dr != null && dr.Length > 0)
            {
                _PostEndDate = Convert.ToDateTime(dr[0]["Data"]);
            }

            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'QH'");
            if (dr != null && dr.Length > 0)
            {
                _QH = Convert.ToBoolean(dr[0]["Data"]);
            }

            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'BH'");
            if (dr != null && dr.Length > 0)
            {
                _BH = Convert.ToBoolean(dr[0]["Data"]);
            }

            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'PH'");
            if (dr != null && dr.Length > 0)
            {
                _PH = Convert.ToBoolean(dr[0]["Data"]);
            }

            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'MD'");
            if (dr != null && dr.Length > 0)
            {
                _MD = Convert.ToBoolean(dr[0]["Data"]);
            }

            // Read last, so a missing "OutItem" table fails only after the connection and filter
            // tables already exist.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算
        /// </summary>
        public DataSet Calculate()
        {
            try
            {
                // `InitData` must run before `pssOpenData` because it assigns `da` and the
                // filter-table names that every query step uses; the finally block closes the
                // connection even when a step throws.
                InitData();
                return pssOpenData();
            }
            finally
            {
                if (da != null) da.Close();
            }
        }

        /// <summary>
        /// 统计生成要显示的数据
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            // A new builder per run, so nothing carries over from a previous `Calculate` call on
            // the same instance.
            sb = new StringBuilder();

            //配货
            GetSorting();

            //临时发货通知单
            GetDeliveryAdvice();

            //临时拣货计划
            GetPackingPlan();

            //临时下架建议
            GetShelfDownAdvice();

            //临时箱子数量表
            GetBox();

            //临时箱子数量表
            GetBoxCount();

            //临时出货单数量
            GetDelivery();

            // Built only after all seven intermediate tables exist, since the final query joins
            // every one of them.
            DataSet ds = GetResultData();

            // The intermediate tables are dropped after the result is built; the report table made
            // in `GetResultData` is not part of this list.
            DropTempTable();

            return ds;
        }
        #endregion

        #region 配货
        /// <summary>
        /// Produces one row per sorting order, customer, warehouse, manual ID and date, with the
        /// goods quantities summed. Rows are limited by the customer and warehouse permission
        /// tables, the posted flag and the optional ID, date and type filters.
        /// </summary>
        private void GetSorting()
        {
            _TmpSorting = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  a.Customer_ID, a.Warehouse_NO, a.SortingID, a.Manual_ID, SUM(Quantity) AS Qty, Sorting_Date");
            sb.AppendLine(string.Format("INTO {0}", _TmpSorting));
            sb.AppendLine("FROM Sorting a");
            sb.AppendLine("INNER JOIN SortingGoods b ON a.SortingID = b.SortingID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.Customer_ID = c.ID", tbCustomerFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} d ON a.Warehouse_No = d.ID", tbWarehouseFilter));
            sb.AppendLine("WHERE Posted = 1");

            // The SQL text and the parameter list below are built under the same conditions, so
            // every placeholder added here gets a matching parameter and no unused parameter is
            // sent.
            if (!string.IsNullOrEmpty(_SortingID.Trim()))
            {
                sb.AppendLine("AND a.SortingID LIKE @SortingID");
            }

            // A date counts as set only if it is neither `MinValue` nor `MaxValue`. Begin bounds
            // use `>=` and end bounds use `<`, which pairs with the next-day end values set below.
            if (_BeginDate != DateTime.MaxValue && _BeginDate != DateTime.MinValue)
            {
                sb.AppendLine("AND a.Sorting_Date >= @BeginDate");
            }

            if (_EndDate != DateTime.MaxValue && _EndDate != DateTime.MinValue)
            {
                sb.AppendLine("AND Sorting_Date < @EndDate");
            }

            if (_PostBeginDate != DateTime.MaxValue && _PostBeginDate != DateTime.MinValue)
            {
                sb.AppendLine("AND a.PostedDate >= @PostBeginDate");
            }

            if (_PostEndDate != DateTime.MaxValue && _PostEndDate != DateTime.MinValue)
            {
                sb.AppendLine("AND PostedDate < @PostEndDate");
            }

            // Example: with QH and PH set and BH and MD clear, `strType` becomes a comma-led list
            // of two literals. `Substring(1)` drops the leading comma, giving `IN (x, y)`. With no
            // flag set, `strType` stays empty and no type condition is added.
            if (!(_QH && _BH && _PH && _MD))
            {
                string strType = "";
                if (_QH)
                {

                    strType += ",N'期货'";
                }

                if (_BH)
                {
                    strType += ",N'补货'";
                }

                if (_PH)
                {
                    strType += ",N'铺货'";
                }

                if (_MD)
                {
                    strType += ",N'买断'";
                }
                if (strType.Length > 0) sb.AppendLine("AND a.Type IN (" + strType.Substring(1) + ")");
            }

            sb.AppendLine("GROUP BY a.Customer_ID, a.Warehouse_NO, a.SortingID, a.Manual_ID, Sorting_Date");

            //查询条件
            List<System.Data.IDataParameter> parameter = new List<System.Data.IDataParameter>();

            if (_BeginDate != DateTime.MaxValue && _BeginDate != DateTime.MinValue)
            {
                IDataParameter para = da.AddParameter("@BeginDate", DB.DataAccess.DataType.DateTime);
                // Only the date part is kept, so a begin bound with a time of day still includes
                // that whole day.
                para.Value = _BeginDate.Date;
                parameter.Add(para);
            }

            if (_EndDate != DateTime.MaxValue && _EndDate != DateTime.MinValue)
            {
                IDataParameter para = da.AddParameter("@EndDate", DB.DataAccess.DataType.DateTime);
                // Moved to midnight of the following day, so with the `<` comparison the whole end
                // day is included. An end of 15:30 on some day becomes 00:00 of the next day.
                para.Value = _EndDate.AddDays(1).Date;
                parameter.Add(para);
            }

            if (_PostBeginDate != DateTime.MaxValue && _PostBeginDate != DateTime.MinValue)
            {
                IDataParameter para = da.AddParameter("@PostBeginDate", DB.DataAccess.DataType.DateTime);
                para.Value = _PostBeginDate.Date;
                parameter.Add(para);
            }

            if (_PostEndDate != DateTime.MaxValue && _PostEndDate != DateTime.MinValue)
            {
                IDataParameter para = da.AddParameter("@PostEndDate", DB.DataAccess.DataType.DateTime);
                para.Value = _PostEndDate.AddDays(1).Date;
                parameter.Add(para);
            }

            if (!string.IsNullOrEmpty(_SortingID.Trim()))
            {
                IDataParameter para = da.AddParameter("@SortingID", DB.DataAccess.DataType.VarChar);
                // The value is wrapped in `%` on both sides, so the ID filter matches any sorting
                // ID that contains the typed text, not just exact IDs.
                para.Value = "%" + _SortingID + "%";
                parameter.Add(para);
            }

            //执行统计操作
            DB.DataAccess.CommandStruct cs = new DB.DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = parameter.ToArray();
            da.ExecuteNonQuery(cs);
        }
        #endregion

        #region 临时发货通知单
        /// <summary>
        /// Collects posted delivery advices linked to the selected sorting orders through the
        /// advice-sorting link table. DISTINCT keeps one row per advice and sorting pair even when
        /// the link table repeats it.
        /// </summary>
        private void GetDeliveryAdvice()
        {
            _TmpDeliveryAdvice = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT Distinct a.DeliveryAdviceID, a.Manual_ID, DeliveryAdviceDate, a0.SortingID");
            sb.AppendLine(string.Format("INTO {0}", _TmpDeliveryAdvice));
            sb.AppendLine("FROM WMS_DeliveryAdviceSorting a0");
            sb.AppendLine("INNER JOIN WMS_DeliveryAdvice a ON a0.DeliveryAdviceID = a.DeliveryAdviceID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a0.SortingID = c.SortingID", _TmpSorting));
            sb.AppendLine("WHERE Posted = 1");

            //执行统计操作
            da.ExecuteNonQuery(sb.ToString());
        }
        #endregion

        #region 临时拣货计划
        /// <summary>
        /// One row per posted packing plan and sorting order, summing the quantities of the plan's
        /// goods lines whose `BillID` is that sorting order.
        /// </summary>
        private void GetPackingPlan()
        {
            _TmpPackingPlan = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT a.PackingPlanID, a.Manual_ID, plan_date AS PackingPlanDate, c.SortingID, SUM(b.Quantity) AS Qty");
            sb.AppendLine(string.Format("INTO {0}", _TmpPackingPlan));
            sb.AppendLine("FROM WMS_PackingPlan a");
            sb.AppendLine("INNER JOIN WMS_PackingPlanGoods b ON b.PackingPlanID = a.PackingPlanID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.BillID = c.SortingID", _TmpSorting));
            sb.AppendLine("WHERE Posted = 1");
            sb.AppendLine("GROUP BY a.PackingPlanID, c.SortingID, a.Manual_ID, plan_date");

            //执行统计操作
            da.ExecuteNonQuery(sb.ToString());
        }
        #endregion

        #region 临时下架建议
        /// <summary>
        /// One row per posted shelf-down advice and sorting order. MAX over the left-joined
        /// assignment and shelf-down IDs collapses their multiple rows into one. The result is NULL
        /// when neither kind of record exists, and `GetResultData` then shows blank markers.
        /// </summary>
        private void GetShelfDownAdvice()
        {
            _TmpShelfDownAdvice = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT a.ShelfDownAdviceID, a.Manual_ID, ShelfDownAdviceDate, c.SortingID, MAX(ShelfDownAssignID) AS ShelfDownAssignID, MAX(ShelfDownID) AS ShelfDownID");
            sb.AppendLine(string.Format("INTO {0}", _TmpShelfDownAdvice));
            sb.AppendLine("FROM WMS_ShelfDownAdvice a");
            sb.AppendLine("INNER JOIN WMS_ShelfDownAdviceList b ON b.ShelfDownAdviceID = a.ShelfDownAdviceID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b.BillID = c.SortingID", _TmpSorting));
            sb.AppendLine("LEFT JOIN WMS_ShelfDownAssign d ON d.ShelfDownAdviceID = a.ShelfDownAdviceID");
            sb.AppendLine("LEFT JOIN WMS_ShelfDown e ON e.ShelfDownAdviceID = a.ShelfDownAdviceID");
            sb.AppendLine("WHERE a.Posted = 1");
            sb.AppendLine("GROUP BY a.ShelfDownAdviceID, c.SortingID, a.Manual_ID, ShelfDownAdviceDate");

            //执行统计操作
            da.ExecuteNonQuery(sb.ToString());
        }
        #endregion

        #region 临时获取装箱数量
        /// <summary>
        /// Sums box quantities per sorting order from two sources combined with UNION ALL. The
        /// first is boxes billed directly against the sorting order. The second is boxes billed
        /// against a delivery advice, traced back to the sorting order through the advice-sorting
        /// link; the final inner join drops boxes with no such link.
        /// </summary>
        private void GetBox()
        {
            _TmpBox = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT c.SortingID, Count(a.BoxNo) AS BoxCount");
            // The quantity expression comes from `SizeField.GetSizeSumField` using the size count
            // read when the object was created. Because `BoxDetail` is joined here, `BoxCount` in
            // this table counts detail rows, not boxes.
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "") + " AS BoxQuantity");
            sb.AppendLine(string.Format("INTO {0}", _TmpBox));
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxDetail b ON b.BoxNo = a.BoxNo");
            sb.AppendLine("INNER JOIN BoxBill b2 ON b2.BoxNo = a.BoxNo");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b2.AccBillNo = c.SortingID", _TmpSorting));
            sb.AppendLine("WHERE b2.AccBillType = 'WareSorting'");
            sb.AppendLine("GROUP BY c.SortingID");
            sb.AppendLine("Union ALL");
            sb.AppendLine("SELECT c.SortingID, Count(a.BoxNo) AS BoxCount");
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "") + " AS BoxQuantity");
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxDetail b ON b.BoxNo = a.BoxNo");
            sb.AppendLine("INNER JOIN BoxBill b2 ON b2.BoxNo = a.BoxNo");
            sb.AppendLine("LEFT JOIN WMS_DeliveryAdvice d ON b2.AccBillNo = d.DeliveryAdviceID");
            sb.AppendLine("LEFT JOIN WMS_DeliveryAdviceSorting e ON d.DeliveryAdviceID = e.DeliveryAdviceID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON e.SortingID = c.SortingID", _TmpSorting));
            sb.AppendLine("WHERE b2.AccBillType = 'DeliveryAdvice'");
            sb.AppendLine("GROUP BY c.SortingID");

            //执行统计操作
            da.ExecuteNonQuery(sb.ToString());
        }
        #endregion

        #region 临时获取箱子数量
        /// <summary>
        /// Repeats the two-source shape of `GetBox` but without joining `BoxDetail`, so
        /// `Count(a.BoxNo)` counts boxes. This is why `GetResultData` takes the box count from this
        /// table and the box quantity from `GetBox`'s.
        /// </summary>
        private void GetBoxCount()
        {
            _TmpBoxCount = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT c.SortingID, Count(a.BoxNo) AS BoxCount");
            sb.AppendLine(string.Format("INTO {0}", _TmpBoxCount));
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxBill b2 ON b2.BoxNo = a.BoxNo");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON b2.AccBillNo = c.SortingID", _TmpSorting));
            sb.AppendLine("WHERE b2.AccBillType = 'WareSorting'");
            sb.AppendLine("GROUP BY c.SortingID");
            sb.AppendLine("Union ALL");
            sb.AppendLine("SELECT c.SortingID, Count(a.BoxNo) AS BoxCount");
            sb.AppendLine("FROM Boxes a");
            sb.AppendLine("INNER JOIN BoxBill b2 ON b2.BoxNo = a.BoxNo");
            sb.AppendLine("LEFT JOIN WMS_DeliveryAdvice d ON b2.AccBillNo = d.DeliveryAdviceID");
            sb.AppendLine("LEFT JOIN WMS_DeliveryAdviceSorting e ON d.DeliveryAdviceID = e.DeliveryAdviceID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON e.SortingID = c.SortingID", _TmpSorting));
            sb.AppendLine("WHERE b2.AccBillType = 'DeliveryAdvice'");
            sb.AppendLine("GROUP BY c.SortingID");

            //执行统计操作
            da.ExecuteNonQuery(sb.ToString());
        }
        #endregion

        #region 临时出货单数量
        /// <summary>
        /// One row per posted delivery of type 1 or 2 tied directly to a selected sorting order,
        /// with the goods quantities summed.
        /// </summary>
        private void GetDelivery()
        {
            _TmpDelivery = Generic.GetTmpTableName();
            
            sb.Length = 0;
            sb.AppendLine("SELECT a.DeliveryID, a.Manual_ID, Delivery_Date, a.SortingID, SUM(b.Quantity) AS Qty");
            sb.AppendLine(string.Format("INTO {0}", _TmpDelivery));
            sb.AppendLine("FROM Delivery a");
            sb.AppendLine("INNER JOIN DeliveryGoods b ON a.DeliveryID = b.DeliveryID");
            sb.AppendLine(string.Format("INNER JOIN {0} c ON a.SortingID = c.SortingID", _TmpSorting));
            sb.AppendLine("WHERE Posted = 1 AND (Type = 1 OR Type = 2)");
            sb.AppendLine("GROUP BY a.DeliveryID, a.Manual_ID, Delivery_Date, a.SortingID");

            //执行统计操作
            da.ExecuteNonQuery(sb.ToString());
        }
        #endregion

        /// <summary>
        /// Left-joins every intermediate table to the sorting table, so a sorting order with no
        /// downstream documents still appears with empty columns. A sorting order with several
        /// documents of one kind yields one report row per combination.
        /// </summary>
        private DataSet GetResultData()
        {
            // Caller-chosen extra columns are inserted right after the warehouse name; when none
            // are configured, an empty string keeps the column list valid.
            string strOutItem = string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : ", " + outItemHelper.OutItem;

            string tbReportData = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("Select a.Customer_ID AS 店铺编号, ct.Abbrev AS 店铺简称, a.Warehouse_No AS 仓库编号, w.Warehouse_Na AS 仓库名称 " + strOutItem);
            // Each alias joins a document caption and a field caption with `$`; the single
            // shelf-down column has no `$`.
            sb.AppendLine(", a.SortingID AS 配货单$单号, a.Manual_ID AS 配货单$手工单号, a.Qty AS 配货单$数量, a.Sorting_Date AS 配货单$日期");
            sb.AppendLine(", b.DeliveryAdviceID AS 发货计划$单号, b.Manual_ID AS 发货计划$手工单号, b.DeliveryAdviceDate AS 发货计划$日期");
            sb.AppendLine(", c.PackingPlanID AS 拣货计划$单号, c.Manual_ID AS 拣货计划$手工单号, c.Qty AS 拣货计划$数量, c.PackingPlanDate AS 拣货计划$日期");
            sb.AppendLine(", d.ShelfDownAdviceID AS 下架建议$单号, d.Manual_ID AS 下架建议$手工单号, d.ShelfDownAdviceDate AS 下架建议$日期");
            // An empty string and NULL are both treated as "no assignment", so only an existing ID
            // produces the marker text.
            sb.AppendLine(", CASE WHEN d.ShelfDownAssignID = '' OR d.ShelfDownAssignID IS NULL THEN '' ELSE N'是' END AS 下架建议$分配PDA");
            sb.AppendLine(", CASE WHEN d.ShelfDownID = '' OR d.ShelfDownID IS NULL THEN '' ELSE N'有' END AS 下架单");
            sb.AppendLine(", g.BoxCount AS 装箱$箱数, e.BoxQuantity AS 装箱$数量");
            sb.AppendLine(", f.DeliveryID AS 出货$单号, f.Manual_ID AS 出货$手工单号, f.Qty AS 出货$数量, f.Delivery_Date AS 出货$日期");
            sb.AppendLine(" INTO " + tbReportData);
            sb.AppendLine("FROM " + _TmpSorting + " a");
            sb.AppendLine(string.Format("LEFT JOIN {0} b ON a.SortingID = b.SortingID", _TmpDeliveryAdvice));
            sb.AppendLine(string.Format("LEFT JOIN {0} c ON a.SortingID = c.SortingID", _TmpPackingPlan));
            sb.AppendLine(string.Format("LEFT JOIN {0} d ON a.SortingID = d.SortingID", _TmpShelfDownAdvice));
            sb.AppendLine(string.Format("LEFT JOIN {0} e ON a.SortingID = e.SortingID", _TmpBox));
            sb.AppendLine(string.Format("LEFT JOIN {0} f ON a.SortingID = f.SortingID", _TmpDelivery));
            sb.AppendLine(string.Format("LEFT JOIN {0} g ON a.SortingID = g.SortingID", _TmpBoxCount));
            sb.AppendLine("LEFT JOIN Customer ct ON a.Customer_ID = ct.Customer_ID");
            sb.AppendLine("LEFT JOIN Warehouse w ON a.Warehouse_No = w.Warehouse_No");

            //执行统计操作
            da.ExecuteNonQuery(sb.ToString());

            // The built report table is handed to `BuildPageDataTable` together with the open
            // connection to produce the returned `DataSet`.
            return Generic.BuildPageDataTable(da, tbReportData);
        }

        /// <summary>
        /// Sends all seven drop calls in one batch. It runs only after `GetResultData` has read
        /// from every table.
        /// </summary>
        private void DropTempTable()
        {
            sb.Length = 0;
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpBox));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpDelivery));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpDeliveryAdvice));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpPackingPlan));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpBoxCount));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpShelfDownAdvice));
            sb.Append(string.Format(" EXEC p_DropTable {0} ", _TmpSorting));
            da.ExecuteNonQuery(sb.ToString());
        }

        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Evaluated once per instance, when the object is created; `GetBox` uses it to build its
        /// size quantity expression.
        /// </summary>
        int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

        /// <summary>
        /// Names of the permission tables created in `InitData`; they are joined in `GetSorting`
        /// but are not among the tables `DropTempTable` removes.
        /// </summary>
        private string tbWarehouseFilter;
        private string tbCustomerFilter;

        //临时配货数量统计
        private string _TmpSorting = "";
        //临时发货通知单
        private string _TmpDeliveryAdvice = "";
        //临时拣货计划
        private string _TmpPackingPlan = "";
        //临时下架建议
        private string _TmpShelfDownAdvice = "";
        //临时箱子数量表
        private string _TmpBox = "";
        //临时箱子数量表
        private string _TmpBoxCount = "";
        //临时出货单数量
        private string _TmpDelivery = "";

        /// <summary>
        /// Default to `DateTime.MinValue` when "OtherFilter" has no row for them, which every date
        /// check treats as no filter.
        /// </summary>
        private DateTime _BeginDate;
        private DateTime _EndDate;
        private DateTime _PostBeginDate;
        private DateTime _PostEndDate;
        /// <summary>
        /// Assigned in `InitData` and shared by every step. `Calculate` checks it for null before
        /// closing because `InitData` may fail before assigning it.
        /// </summary>
        DB.DataAccess da;
    }
}
