/*
 * Builds a box-contents report. Calculate turns the condition DataSet into temporary filter tables
 * on one connection that stays open. It then runs a SELECT INTO over Boxes and BoxDetail, joined
 * to goods, colour, status, customer, warehouse, supplier, shelf and operator data, and pages the
 * result through Generic.BuildPageDataTable. The OutItem table supplies the output columns,
 * grouping and ordering, and its size placeholders are expanded to size columns. An IsVertical row
 * switches to a two-step path that unpivots sizes into rows. Steps share state through fields, and
 * the DictSize list is appended last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptBoxes
    {
        StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Each filter field holds the name of a temp table of allowed IDs; while one stays empty,
        /// the queries leave out its EXISTS clause and apply no restriction for it.
        /// </summary>
        string tbCustomerFilter = string.Empty;
        string tbSupplyFilter = string.Empty;
        string tbWarehouseFilter = string.Empty;
        string tbGoodsFilter = string.Empty;
        string tbBoxStatusTable = string.Empty;
        /// <summary>
        /// Holds the OutItem, GroupItem and OrderItem SQL fragments that InitData reads from the
        /// OutItem condition table.
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// 尺码类表数
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

        /// <summary>
        /// Set only by the "isvertical" row in GetOtherFilterString and read by GetResult right
        /// after that call; it stays false (horizontal) when no such row exists.
        /// </summary>
        bool _IsVertical = false;
        /// <summary>
        /// Name of the temp table that GetHorzData fills and GetVerticalData passes to the stored
        /// procedure, so GetHorzData must run first.
        /// </summary>
        string _temHorzData = "";

        #region Properte

        /// <summary>
        /// Write-only. It must be set before Calculate, because InitData reads its tables without a
        /// null check and always reads Tables["OutItem"].
        /// </summary>
        DataSet _DsCondition;
        /// <summary>
        /// 查询条件集
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        string _UserNo;
        /// <summary>
        /// 用户编号
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        #endregion

        DataAccess da;
        /// <summary>
        /// Leaves da open and holds the name of each filter temp table in a field. All later
        /// statements run on this connection until pssOpenData closes it.
        /// </summary>
        private void InitData()
        {
            //初始化参数。
            da = new DataAccess();
            //执行下一步前准备数据。
            da.ManualConnection = true;
            // ManualConnection is set before the connection is opened, so later calls on da reuse
            // the open connection.
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open(); // 必须立即执行。

            //1. 取得临时表数据。
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                // The goods filter is always built, with a null source table when none was sent,
                // so tbGoodsFilter is normally set. The other filters exist only when their table
                // is present.
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }

            // Adds an index on ID to every filter table because the report queries probe it
            // through EXISTS(... WHERE ID=...).
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter)); //建立索引。

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter)); //建立索引。
            }
            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbSupplyFilter)); //建立索引。
            }
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter)); //建立索引。
            }
            // An empty BoxStatus table leaves tbBoxStatusTable empty, so all statuses pass instead
            // of none.
            if (_DsCondition.Tables.Contains("BoxStatus"))
            {
                if (_DsCondition.Tables["BoxStatus"].Rows.Count != 0)
                    tbBoxStatusTable = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["BoxStatus"]);
            }
            //注意：统计项目里有状态项时交义，要重设置状态Sum计算式分母。
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 报表计算方法
        /// </summary>
        public DataSet Calculate()
        {
            // InitData must run first: it opens da and sets the filter tables and outItemHelper
            // that GetResult uses.
            InitData();

            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            // GetResult needs the connection open, so it runs before da.Close.
            DataSet ds = GetResult();
            #region 查询尺码组的尺码信息
            DataTable dt = da.ExecuteQueryDataTable(@"SELECT DISTINCT a.Size_Class as SizeClass,a.FieldName,a.Size FROM DictSize a");
            // Clearing ManualConnection returns da to managing connections per call after the
            // report is done.
            da.Close();
            da.ManualConnection = false;
            // A DataTable can belong to only one DataSet, and Tables.Add throws if dt is still
            // attached to one.
            if (dt.DataSet != null)
                dt.DataSet.Tables.Remove(dt);
            dt.TableName = "SizeClass";
            ds.Tables.Add(dt);
            #endregion
            // Marks every row unchanged, so callers see no pending changes on the result.
            ds.AcceptChanges();
            return ds;
        }

        
        private DataSet GetResult()
        {
            // In the output expression, #尺码# becomes the summed size columns of BoxDetail,
            // prefixed "b.". #尺码合计# becomes SUM of all those columns added together, giving the
            // total quantity per group.
            string outItem = outItemHelper.OutItem;
            outItem = outItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "b.", ""));
            outItem = outItem.Replace("#尺码合计#", "SUM(" + SizeField.GetSizeAddField(intSizeCount, "b.") + ")");

            // GetOtherFilterString fills this list and also sets _IsVertical. The branch below
            // therefore depends on this call coming first.
            List<IDataParameter> lstPs = new List<IDataParameter>();
            //2. 根据其它的查询条件生成查询语句。
            string otherFilterString = GetOtherFilterString(ref lstPs);

            //3. 生成临时表3。
            string tbResult = Generic.GetTmpTableName();
            #region 生成临时表3。
            //Contains而CreateTable方法按分组方式建立表存在大量数据时，执行的时间非常的
            //慢,转用临时表方法插入或修改数据。
            if (_IsVertical == false)//横式
            {
                // WHERE 1=1 lets every optional fragment start with AND. Slots {2} to {7} take the
                // OtherFilter text and the five EXISTS filters; {8} and {9} take the GROUP BY and
                // ORDER BY from OutItem. MIN(g.Size_Class) adds one size class per group, the
                // smallest when a group mixes classes.
                string syntax = string.Format(@"SELECT {0},MIN(g.Size_Class) AS __SizeClass__
                INTO [{1}]
                FROM Boxes a
                    INNER JOIN BoxDetail b ON a.BoxNo=b.BoxNo
                    INNER JOIN Goods g ON g.Goods_No=b.Goods_No
                    INNER JOIN vGoodsColor clr ON clr.Goods_No=b.Goods_No and clr.ColorID=b.ColorID
                    INNER JOIN DictBoxStatus bs ON a.BoxStatus=bs.ID
                    LEFT  JOIN Customer ct on ct.Customer_ID=a.Customer_ID
                    LEFT  JOIN Warehouse wt on wt.Warehouse_No=a.Warehouse_No
                    LEFT  JOIN Supply st on st.Supply_No=a.Supply_No
                    LEFT  JOIN WMS_Shelf ws on a.ShelfID=ws.ShelfID
                    LEFT  JOIN [Right] ro ON a.Operator=ro.UserNo
                WHERE 1=1 {2} {3} {4} {5} {6}
                {7} {8} {9}
            ", outItem, tbResult, otherFilterString,
                          string.IsNullOrEmpty(tbCustomerFilter) ? "" : string.Format("AND EXISTS(SELECT * FROM [{0}] WHERE ID=a.Customer_ID)", tbCustomerFilter),
                          string.IsNullOrEmpty(tbWarehouseFilter) ? "" : string.Format("AND EXISTS(SELECT * FROM [{0}] WHERE ID=a.Warehouse_No)", tbWarehouseFilter),
                          string.IsNullOrEmpty(tbSupplyFilter) ? "" : string.Format("AND EXISTS(SELECT * FROM [{0}] WHERE ID=a.Supply_No)", tbSupplyFilter),
                          string.IsNullOrEmpty(tbGoodsFilter) ? "" : string.Format("AND EXISTS(SELECT * FROM [{0}] WHERE ID=b.Goods_No)", tbGoodsFilter),
                          string.IsNullOrEmpty(tbBoxStatusTable) ? "" : string.Format("AND EXISTS(SELECT * FROM [{0}] WHERE ID=a.BoxStatus)", tbBoxStatusTable),
                          outItemHelper.GroupItem, outItemHelper.OrderItem);
                DataAccess.CommandStruct cmdStru = new DataAccess.CommandStruct();
                cmdStru.CommandText = syntax;
                // The @-parameters in otherFilterString are bound here. Without them, the filter
                // placeholders in the SQL would have no values.
                cmdStru.Parameters = lstPs.ToArray();
                cmdStru.CommandType = CommandType.Text;

                da.ExecuteNonQuery(cmdStru);
            }
            else  //竖式报表
            {
                // The vertical path builds its own SQL and does not use the parameters or size
                // expansion prepared above. The result table name becomes that of the table built
                // by GetVerticalData.
                GetHorzData();
                tbResult = GetVerticalData();
            }
            #endregion
            //9. 生成需要的记录结果集。
            DataSet dsOutput = Generic.BuildPageDataTable(da, tbResult);


            return dsOutput;
        }

        /// <summary>
        /// Applies the same joins and filters as the horizontal query, but with a fixed output: one
        /// row per BoxNo, Goods_No, ColorID and Long, with each size column summed. This shape is
        /// what p_GetColDataFromSize reads.
        /// </summary>
        private void GetHorzData()
        {
            //2. 根据其它的查询条件生成查询语句。
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // A second call builds a fresh parameter list for this statement. It sets _IsVertical
            // again to the same value.
            string otherFilterString = GetOtherFilterString(ref lstPs);

            //2复制数据到临时表
            _temHorzData = Generic.GetTmpTableName();
            string syntax = string.Format(@"SELECT {0}
                INTO [{1}]
                FROM Boxes a
                    INNER JOIN BoxDetail b ON a.BoxNo=b.BoxNo
                    INNER JOIN Goods g ON g.Goods_No=b.Goods_No
                    INNER JOIN vGoodsColor clr ON clr.Goods_No=b.Goods_No and clr.ColorID=b.ColorID
                    INNER JOIN DictBoxStatus bs ON a.BoxStatus=bs.ID
                    LEFT  JOIN Customer ct on ct.Customer_ID=a.Customer_ID
                    LEFT  JOIN Warehouse wt on wt.Warehouse_No=a.Warehouse_No
                    LEFT  JOIN Supply st on st.Supply_No=a.Supply_No
                    LEFT  JOIN WMS_Shelf ws on a.ShelfID=ws.ShelfID
                    LEFT  JOIN [Right] ro ON a.Operator=ro.UserNo
                WHERE 1=1 {2} {3} {4} {5} {6}
                {7} {8} {9}
            ", "a.BoxNo, b.Goods_No, b.ColorID, b.Long, " + SizeField.GetSizeSinglSumField(intSizeCount, "b.", "")
              , _temHorzData, otherFilterString,
                          string.IsNullOrEmpty(tbCustomerFilter) ? "" : string.Format("AND EXISTS(SELECT * FROM [{0}] WHERE ID=a.Customer_ID)", tbCustomerFilter),
                          string.IsNullOrEmpty(tbWarehouseFilter) ? "" : string.Format("AND EXISTS(SELECT * FROM [{0}] WHERE ID=a.Warehouse_No)", tbWarehouseFilter),
                          string.IsNullOrEmpty(tbSupplyFilter) ? "" : string.Format("AND EXISTS(SELECT * FROM [{0}] WHERE ID=a.Supply_No)", tbSupplyFilter),
                          string.IsNullOrEmpty(tbGoodsFilter) ? "" : string.Format("AND EXISTS(SELECT * FROM [{0}] WHERE ID=b.Goods_No)", tbGoodsFilter),
                          string.IsNullOrEmpty(tbBoxStatusTable) ? "" : string.Format("AND EXISTS(SELECT * FROM [{0}] WHERE ID=a.BoxStatus)", tbBoxStatusTable),
                          "GROUP BY a.BoxNo, b.Goods_No, b.ColorID, b.Long", " ORDER BY a.BoxNo, b.Goods_No, b.ColorID, b.Long");
            DataAccess.CommandStruct cmdStru = new DataAccess.CommandStruct();
            cmdStru.CommandText = syntax;
            cmdStru.Parameters = lstPs.ToArray();
            cmdStru.CommandType = CommandType.Text;

            da.ExecuteNonQuery(cmdStru);
        }

        /// <summary>
        /// 水平转换垂直显示
        /// 垂直形式：
        /// 箱号   |货号 | 颜色 | 尺码 | 组 | 数量 | 数量合计
        /// SP-1      SP3001 红色   5XS   2 1 5
        ///                         5S    1 5
        ///                         M     2 4
        ///                         L     2 8
        ///                         XL    3 12
        ///                         2XL   4 16
        ///                         3XL   5 20
        ///                         4XL   3 12
        ///                         5XL   2 8
        /// </summary>
        /// <returns></returns>
        private string GetVerticalData()
        {
            // Produces the vertical result in two statements: the stored procedure fills tableName
            // from _temHorzData, then a grouped SELECT INTO resultName joins it back to the box
            // tables.
            StringBuilder sbVertical = new StringBuilder();
            string tableName = Generic.GetTmpTableName();

            //生成垂直明细数据。
            string outItem = outItemHelper.OutItem;
            // Here the size placeholders map to the row-per-size shape: #尺码# reads the Size column
            // and #尺码合计# sums Quantity, treating NULL as 0.
            outItem = outItem.Replace("#尺码#", "b.Size AS 尺码");
            outItem = outItem.Replace("#尺码合计#", "SUM(ISNULL(b.Quantity, 0))");
            // Table names go into the EXEC as bare identifiers, so they must be valid unquoted
            // names.
            sbVertical.AppendLine(string.Format("EXEC [p_GetColDataFromSize] {0}, {1}", _temHorzData, tableName));
            
            da.ExecuteNonQuery(sbVertical.ToString());


            //groupItem和orderItem有些语句不正确，便修改后複合
            sbVertical.Length = 0;

            string resultName = Generic.GetTmpTableName();
            // No WHERE is needed, because the rows in tableName come from _temHorzData, which was
            // already filtered. Table names and clauses are spliced in with Replace because SQL
            // parameters cannot stand for identifiers.
            string cc = @"
                     SELECT @outItemX
                     INTO @resultName
                     FROM @tableName b
                          INNER JOIN Boxes a ON a.BoxNo=b.BoxNo
                          INNER JOIN Goods g ON g.Goods_No=b.Goods_No
                          INNER JOIN vGoodsColor clr ON clr.Goods_No=b.Goods_No and clr.ColorID=b.ColorID
                          INNER JOIN DictBoxStatus bs ON a.BoxStatus=bs.ID
                          LEFT  JOIN Customer ct on ct.Customer_ID=a.Customer_ID
                          LEFT  JOIN Warehouse wt on wt.Warehouse_No=a.Warehouse_No
                          LEFT  JOIN Supply st on st.Supply_No=a.Supply_No
                          LEFT  JOIN WMS_Shelf ws on a.ShelfID=ws.ShelfID
                          LEFT  JOIN [Right] ro ON a.Operator=ro.UserNo
                          @groupItem
                          @orderItem
            ".Replace("@tableName", tableName)
            .Replace("@outItemX", outItem)
            .Replace("@resultName", resultName)
            .Replace("@groupItem", outItemHelper.GroupItem + ",Size")
            .Replace("@orderItem", outItemHelper.OrderItem);

            da.ExecuteNonQuery(cc);


            // GetResult pages from this table in place of the horizontal result.
            return resultName;
        }

        #region 其它方法
        /// <summary>
        /// 获取查询条件的字符组，同时也返回了它的参数集。
        /// </summary>
        /// <param name="lstPs"></param>
        /// <returns></returns>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // Without an OtherFilter table the result is empty and _IsVertical keeps its current
            // value.
            if (_DsCondition.Tables.Contains("OtherFilter") == false)
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            DataTable OtherFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow r in OtherFilter.Rows)
            {
                //获取数据。
                string data = r["Data"].ToString();
                // IDs are matched case-insensitively, and unknown IDs are skipped without error.
                switch (r["ID"].ToString().ToLower())
                {
                    case "boxno":
                        // ISNULL turns a NULL box number into '', so such boxes match only when
                        // data is empty ('%%'). With data "A1", the pattern "%A1%" matches "XA12".
                        sb.AppendLine("     AND ISNULL(a.BoxNo,'') LIKE @BoxNo");
                        IDataParameter psBoxNo = da.AddParameter("@BoxNo", DataAccess.DataType.VarChar);
                        psBoxNo.Value = "%" + data + "%";
                        lstPs.Add(psBoxNo);
                        break;
                    case "boxstatus":
                        sb.AppendLine("     AND bs.ID = @BoxStatus");
                        IDataParameter psBoxStatus = da.AddParameter("@BoxStatus", DataAccess.DataType.Int);
                        psBoxStatus.Value = Torvoza.Core.ConvertService.ConvertToInt(data);
                        lstPs.Add(psBoxStatus);
                        break;
                    case "manual_id":
                        sb.AppendLine("     AND ISNULL(a.Manual_ID,'') LIKE @Manual_ID");
                        IDataParameter psManual_ID = da.AddParameter("@Manual_ID", DataAccess.DataType.VarChar);
                        psManual_ID.Value = "%" + data + "%";
                        lstPs.Add(psManual_ID);
                        break;
                    case "shelfid":
                        sb.AppendLine("     AND ISNULL(a.ShelfID,'') LIKE @ShelfID");
                        IDataParameter psShelfID = da.AddParameter("@ShelfID", DataAccess.DataType.VarChar);
                        psShelfID.Value = "%" + data + "%";
                        lstPs.Add(psShelfID);
                        break;
                    //默认按货位编号查询货品
                    case "shelfmanual_id":
                        sb.AppendLine("     AND ISNULL(ws.Manual_ID,'') LIKE @Shelf");
                        IDataParameter Shelf = da.AddParameter("@Shelf", DataAccess.DataType.VarChar);
                        Shelf.Value = "%" + data + "%";
                        lstPs.Add(Shelf);
                        break;
                    case "shelfno":
                        sb.AppendLine("     AND ISNULL(ws.ShelfNo,'') LIKE @ShelfNo");
                        IDataParameter psShelfNo = da.AddParameter("@ShelfNo", DataAccess.DataType.VarChar);
                        psShelfNo.Value = "%" + data + "%";
                        lstPs.Add(psShelfNo);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter psInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.Date);
                        // DateTime.Parse throws FormatException on unparseable text. The time part
                        // is dropped, so the range starts at midnight.
                        psInputDateBegin.Value = DateTime.Parse(data).Date;
                        lstPs.Add(psInputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date < @InputDateEnd");
                        IDataParameter psInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.Date);
                        // Using the next midnight with "<" includes every time on the end day. An
                        // end of day D becomes D+1 00:00, so a box entered late on D still
                        // matches.
                        psInputDateEnd.Value = DateTime.Parse(data).Date.AddDays(1);
                        lstPs.Add(psInputDateEnd);
                        break;
                    case "operator":
                        sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter psOper = da.AddParameter("@Operator", DataAccess.DataType.String);
                        psOper.Value = "%" + data + "%";
                        lstPs.Add(psOper);
                        break;
                    case "isvertical":
                        // Only sets the mode flag and adds no SQL condition.
                        _IsVertical = DataConvert.ToBool(data);
                        break;
                    default:
                        break;

                }
            }
            return sb.ToString();
        }
        #endregion
    }
}
