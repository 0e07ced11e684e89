/*
 * Builds a report of goods receipts: it reads receipt header, goods and per-size detail rows of
 * Type 1, narrows them by warehouse, goods and (except for the agent bill type) supplier filter
 * tables, and returns a paged DataSet. Calculate runs InitData, which opens one connection and
 * builds the indexed filter tables, and then pssOpenData. That method runs GetBillData to fill a
 * temp table, GetResult to project it through the configured output clauses, and in horizontal
 * size layout adds a size class table. The query builder, connection, filter table names, bill
 * type and layout flag are fields shared across these steps. DsCondition and UserNo must be set
 * before Calculate.
 */
using Dorvitec.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptPuReceiptBy1
    {
        /// <summary>
        /// Shared by GetBillData and GetResult, each of which clears it with Length = 0 before
        /// building its statement.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Number of size columns handed to the SizeField helpers when they build per-size column
        /// lists; read once, when the instance is created.
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        /// <summary>
        /// 是否竖排显示尺码
        /// </summary>
        private bool IsVerticalSize = false;
        /// <summary>
        /// Replaced in InitData from the OutItem table; GetResult splices its output, group and
        /// order text directly into the result query.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Condition tables read by name: OtherFilter (ID/Data rows), WarehouseFilter, GoodsFilter,
        /// SupplyFilter and OutItem. If this is never set, InitData throws NullReferenceException
        /// on its first Tables access.
        /// </summary>
        DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// Passed to every Generic filter builder together with its condition table.
        /// </summary>
        string _UserNo;
        public string UserNo
        {
            set
            {
                _UserNo = value;
            }
        }
        /// <summary>
        /// Overridden by an OtherFilter row with ID 'BillType'; compared in lower case with
        /// "agentpureceiptby1" to switch between supplier-based and delivery-based joins.
        /// </summary>
        private string _BillType = "PuReceiptBy1";
        /// <summary>
        /// Names of the tables returned by the Generic filter builders; InitData gives each one an
        /// index on ID for the EXISTS lookups in GetBillData.
        /// </summary>
        string tbWarehouseFilter;           //仓库过滤表
        string tbGoodsFilter;               //货品过滤表名
        /// <summary>
        /// Stays null for the agent bill type, and in that case no statement refers to it.
        /// </summary>
        string tbSupplyFilter;              //往来单位过滤表名

        /// <summary>
        /// One connection carries every statement of a run, opened in InitData and closed at the
        /// end of pssOpenData.
        /// </summary>
        DataAccess da;
        /// <summary>
        /// 初始化
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // Manual mode with an explicitly created connection keeps the same connection across
            // the many ExecuteNonQuery calls below.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // If several BillType rows exist, only the first match is used.
                DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillType'");
                if (drs.Length > 0) _BillType = drs[0]["Data"].ToString();
            }

            #region 生成所需的临时表

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                // When no condition table is given, null is passed in its place together with the
                // user number.
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            // For the agent bill type, no supplier filter table is built, and GetBillData leaves
            // out the supplier EXISTS clause.
            if (_BillType.ToLower() != "agentpureceiptby1")
            {
                if (_DsCondition.Tables.Contains("SupplyFilter"))
                {
                    tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
                }
                else
                {
                    tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
                }
                da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbSupplyFilter));
            }
            #endregion

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dt = _DsCondition.Tables["OtherFilter"];
                // Reset first, so only a Data value of exactly "1" selects vertical layout; a
                // missing row or any other value keeps the horizontal size columns.
                IsVerticalSize = false;
                DataRow[] drs = dt.Select("ID = 'IsVerticalSize'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString() == "1")
                        IsVerticalSize = true;
                }
            }

            // Tables["OutItem"] yields null when the table is absent, and that null goes straight
            // to GetOutItem.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Public entry point; it needs DsCondition and UserNo to be set first.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();

            return pssOpenData();
        }

        /// <summary>
        /// 返回结果集整体
        /// </summary>
        private DataSet pssOpenData()
        {
            // The temp table is named here and then created by the SELECT INTO in GetBillData.
            string tbBillData = Generic.GetTmpTableName();

            GetBillData(tbBillData);

            DataTable dtSizeTable = null;

            DataSet ds = GetResult(tbBillData);

            // The size class table is only needed when sizes are columns; in vertical layout each
            // size is a row value.
            if (!IsVerticalSize)
            {
                dtSizeTable = Generic.GetSizeTable(da, tbGoodsFilter);
                // A DataTable can belong to only one DataSet, so it is detached first; without
                // this, Tables.Add would throw ArgumentException.
                if (dtSizeTable.DataSet != null)
                    dtSizeTable.DataSet.Tables.Remove(dtSizeTable);
                dtSizeTable.TableName = "SizeClass";
                ds.Tables.Add(dtSizeTable);
            }

            da.Close();
            da.ManualConnection = false;
            // Marks every row unchanged, so callers see no pending edits.
            ds.AcceptChanges();
            return ds;
        }

        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Builds the extra AND conditions before sb is cleared; the method uses its own
            // builder, so the shared one is not touched.
            string and = GetOtherFilterString(ref lstPs);

            sb.Length = 0;
            sb.AppendLine("select a.PuReceiptID,a.Manual_ID,a.[Receipt_Date],a.Warehouse_No,a.Supply_No");
            sb.AppendLine(",a.ArrivalID,a.Purchase_ID,a.DeliveryID,a.ReceiptMode,a.PriceType");
            sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser,a.ReceiptUserNo,de.Delivery_Date,de.DeliveryID as WareDeliveryID ");
            sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark");
            sb.AppendLine(", a.IsAgent, a.ChannelID, a.OrderID");
            sb.AppendLine(",b.Goods_no,b.[Explain],C.[ColorID],C.[Long],b.[UnitPrice]");
            sb.AppendLine(",b.[NotTaxPrice],b.TaxRate,b.[MaterialPrice] ");
            // Per-size column list from SizeField for intSizeCount sizes, prefixed with c.; the
            // next line adds an expression over the same columns aliased Quantity.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.Append(string.Format(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c.")));
            sb.AppendLine("into " + tbBillData);
            sb.AppendLine("FROM PuReceipt a ");
            sb.AppendLine("INNER JOIN PuReceiptGoods b ON a.PuReceiptID=b.PuReceiptID");
            sb.AppendLine("INNER JOIN PuReceiptDetail c on b.PuReceiptGoodsID=c.PuReceiptGoodsID");
            sb.AppendLine("LEFT  JOIN Delivery de ON de.DeliveryID=a.DeliveryID");
            sb.AppendLine("where a.Type=1");
            if (_BillType.ToLower() != "agentpureceiptby1")
            {
                // A receipt with a null or empty Supply_No passes this test whenever the supplier
                // filter table holds at least one row, because the OR makes the match independent
                // of ID.
                sb.Append(string.Format("and Exists (select 1 from {0} where (ID = a.Supply_No OR ISNULL(a.Supply_No, '') = '')) \n", tbSupplyFilter));
            }
            sb.Append(string.Format("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter));
            sb.Append(string.Format("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter));
            // Each line in this text starts with AND, so it can follow the EXISTS conditions
            // directly.
            sb.AppendLine(and);
            // Every non-aggregated column in the select list must appear here; the Remark cast has
            // to match the select expression exactly.
            sb.AppendLine("group by a.PuReceiptID,a.Manual_ID,a.[Receipt_Date],a.Warehouse_No,a.Supply_No");
            sb.AppendLine(",a.ArrivalID,a.Purchase_ID,a.DeliveryID,a.ReceiptMode,a.PriceType");
            sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser,a.ReceiptUserNo");
            sb.AppendLine(",CAST(a.Remark AS VarChar(200)) ");
            sb.AppendLine(", a.IsAgent, a.ChannelID, a.OrderID");
            sb.AppendLine(",b.Goods_no,b.[Explain],C.[ColorID],C.[Long],b.[UnitPrice]");
            sb.AppendLine(",b.[NotTaxPrice],b.TaxRate,b.[MaterialPrice],de.Delivery_Date,de.DeliveryID ");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            // Filter values go in as parameters rather than as text inside the statement.
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
        }

        private DataSet GetResult(string tbBillData)
        {
            // outItem holds the placeholder #尺码#, which is replaced below according to the layout.
            // groupItem and orderItem are appended as they are, so they must carry their own GROUP
            // BY and ORDER BY keywords.
            string outItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;
            string tbBarcodeTable = "";

            if (IsVerticalSize)
            {
                string tbTemp = Generic.GetTmpTableName();
                // Quantity is dropped before the table goes to AlterRowToCol; the joins and
                // grouping below expect the table it writes to have a Size column.
                da.ExecuteNonQuery(string.Format("ALTER TABLE [{0}] DROP COLUMN Quantity", tbBillData));
                Generic.AlterRowToCol(da, tbBillData, tbTemp);
                tbBarcodeTable = Generic.GetBarcodeTable(da, tbTemp);
                // From here on, the query reads the reshaped table instead of the original bill
                // data.
                tbBillData = tbTemp;

                outItem = outItem.Replace("#尺码#", "a.Size as 尺码");
                // Size and its DictSize display index join the grouping, so the rows are ordered
                // by that index rather than by size text.
                groupItem += ", a.Size, DS.DisplayIndex";
                orderItem += ", DS.DisplayIndex";
            }
            else
            {
                outItem = outItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            }

            string tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItem);
            // In horizontal layout each output row also carries the smallest Size_Class of its
            // group.
            if (!IsVerticalSize) sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" INTO " + tbResult);
            sb.Append(string.Format(" FROM {0} a \n", tbBillData));
            // Rows are dropped here if they have no match in Goods, vGoodsColor or, below,
            // Warehouse; the LEFT JOINs keep rows that have no match.
            sb.AppendLine(" inner join Goods g on g.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");

            sb.AppendLine("LEFT JOIN [Right] ro ON a.Operator=ro.UserNo");
            sb.AppendLine("LEFT JOIN [Right] rp ON a.Postuser=rp.UserNo");

            if (_BillType.ToLower() != "agentpureceiptby1")
            {
                sb.AppendLine("left join Supply s on s.Supply_No=a.Supply_No");
                sb.AppendLine("left join Purchase on Purchase.Purchase_ID=a.Purchase_ID");
            }
            else
            {
                // The agent bill type resolves the delivering warehouse through the Delivery
                // record instead of joining Supply and Purchase.
                sb.AppendLine("     LEFT JOIN Delivery d ON d.DeliveryID = a.DeliveryID");
                sb.AppendLine("     LEFT JOIN Warehouse wd ON wd.Warehouse_No = d.Warehouse_No");
            }
            sb.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine("left join vPlan vp on vp.Goods_No=a.Goods_No");
            sb.AppendLine("left join Arrival on Arrival.ArrivalID=a.ArrivalID");
            if (IsVerticalSize)
            {
                // The barcode table matches on goods, color, length and size, so each size row can
                // get its barcode.
                sb.AppendLine("      LEFT JOIN [" + tbBarcodeTable + "] bc ON A.Goods_No = bc.Goods_No AND A.ColorID = bc.ColorID ");
                sb.AppendLine("            AND A.Long = bc.Long AND A.Size = bc.Size");
                sb.AppendLine("       left join DictSize DS ON g.Size_Class = DS.Size_Class AND A.Size = DS.Size");
            }
            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);

            da.ExecuteNonQuery(sb.ToString());
            // Reads the result temp table into the DataSet that pssOpenData returns.
            DataSet ds = Generic.BuildPageDataTable(da, tbResult);
            return ds;
        }

        /// <summary>
        /// 生成其它状态的过滤语句
        /// </summary>
        /// <param name="lstPs"></param>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // Without an OtherFilter table, no conditions or parameters are added.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            DataTable dtSummaryFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dtSummaryFilter.Rows)
            {
                string strValue = dr["Data"].ToString();
                // IDs are matched case-insensitively; unknown IDs, including BillType and
                // IsVerticalSize, which InitData handles, are ignored.
                switch (dr["ID"].ToString().ToLower())
                {
                    case "isagent":
                        // Only IsAgent skips empty values; the other cases parse unconditionally,
                        // and DateTime.Parse or Int32.Parse throws FormatException on an empty or
                        // malformed value.
                        if (strValue != "")
                        {
                            sb.AppendLine("     AND ISNULL(a.IsAgent, 0) = @IsAgent");
                            IDataParameter pIsAgent = da.AddParameter("@IsAgent", DataAccess.DataType.Int);
                            pIsAgent.Value = Int32.Parse(strValue);
                            lstPs.Add(pIsAgent);
                        }
                        break;
                    case "datebegin":
                        // Both date bounds are inclusive; an end value given as a bare day parses
                        // to midnight, so rows later that day with a time part fall outside the
                        // range.
                        sb.AppendLine("     AND a.Receipt_Date >= @DateBegin");
                        IDataParameter pDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        pDateBegin.Value = DateTime.Parse(strValue);
                        lstPs.Add(pDateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Receipt_Date <= @DateEnd");
                        IDataParameter pDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        pDateEnd.Value = DateTime.Parse(strValue);
                        lstPs.Add(pDateEnd);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter pPostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        pPostedDateBegin.Value = DateTime.Parse(strValue);
                        lstPs.Add(pPostedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter pPostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        pPostedDateEnd.Value = DateTime.Parse(strValue);
                        lstPs.Add(pPostedDateEnd);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter pInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        pInputDateBegin.Value = DateTime.Parse(strValue);
                        lstPs.Add(pInputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter pInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        pInputDateEnd.Value = DateTime.Parse(strValue);
                        lstPs.Add(pInputDateEnd);
                        break;
                    case "billid":
                        // Contains match: the value 123 becomes %123% and matches any receipt ID
                        // that includes 123; % or _ in the input act as wildcards.
                        sb.AppendLine("     AND a.PuReceiptID LIKE @PuReceiptID");
                        IDataParameter pBillID = da.AddParameter("@PuReceiptID", DataAccess.DataType.VarChar);
                        pBillID.Value = "%" + strValue + "%";
                        lstPs.Add(pBillID);
                        break;
                    case "posted":
                        // A null Posted counts as 0, so a filter value of 0 also matches rows
                        // where Posted was never set.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter pPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        pPosted.Value = Int32.Parse(strValue);
                        lstPs.Add(pPosted);
                        break;
                    case "postuser":
                        // Null PostUser is compared as an empty string, so an empty filter value
                        // becomes %% and matches every row.
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter pPostuser = da.AddParameter("@PostUser", DataAccess.DataType.VarChar);
                        pPostuser.Value = "%" + strValue + "%";
                        lstPs.Add(pPostuser);
                        break;
                    case "jizhang":
                        // Same pattern as Posted: a null JiZhang counts as 0.
                        sb.AppendLine("     AND ISNULL(a.JiZhang, 0) =  @JiZhang");
                        IDataParameter p1 = da.AddParameter("@JiZhang", DataAccess.DataType.Int);
                        p1.Value = Int32.Parse(strValue);
                        lstPs.Add(p1);
                        break;
                    default:
                        break;
                }
            }
            // The conditions are returned as text, while the parameters go back through lstPs for
            // GetBillData to attach to its command.
            return sb.ToString();
        }
    }
}
