/*
 * Builds a report of ApplyOut bills: it reads header, goods and detail rows into a temporary
 * table, then aggregates them into a result table using output, group and order clauses supplied
 * by the caller. Rows are limited to the warehouses and goods in filter tables built from the
 * caller's conditions and the user's rights, plus optional date, bill-number and status filters.
 * Calculate is the entry point, and InitData must run before any query because it opens the shared
 * connection and builds the filter tables. In the size-vertical mode, the per-size quantity
 * columns are turned into one row per size before aggregation. An optional cost table is created
 * while the filters are read and is then joined into the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 调整单
    /// </summary>
    internal class RptApplyOut
    {
        /// <summary>
        /// Shared by GetBillData and GetResult; each query clears it by setting Length to 0 before
        /// appending, so a query never carries text over from the previous one.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Chooses the GetResult mode: false gives one column per size, and true gives one row per
        /// size with a Size value.
        /// </summary>
        private bool _IsSizeVertical = false;
        private OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// Number of size quantity columns (S1..Sn), which sets the generated size field lists and
        /// the number of loop passes in vertical mode.
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

        /// <summary>
        /// Must be set before Calculate; the OutItem table is read unconditionally, while
        /// WarehouseFilter, GoodsFilter and OtherFilter are optional.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        /// <summary>
        /// Passed to the filter builders so the warehouse and goods filter tables are limited by
        /// this user's rights.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        private string tbWarehouseFilter;
        private string tbGoodsFilter;
        /// <summary>
        /// Stays null unless the output text contains "实际成本" and an end-date filter is given;
        /// GetResult joins it only when it is set.
        /// </summary>
        private string tbCost;

        /// <summary>
        /// ManualConnection is set true in InitData and reset to false after Close in pssOpenData,
        /// so every query in between runs on the same open connection.
        /// </summary>
        private DataAccess da;

        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // Opens only when closed, so a connection already open is reused rather than opened
            // twice.
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                // With no WarehouseFilter table, null is passed and the filter is built from the
                // user's rights alone.
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // The bill query checks this table with EXISTS on ID for every row, so ID is indexed.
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

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // Only the first matching row is used, and a Data value above zero turns vertical
                // mode on; for example, "1" gives true and "0" gives false, while a non-numeric
                // value makes Convert.ToInt32 throw.
                DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVerticalSize'");
                if (rows.Length > 0)
                {
                    _IsSizeVertical = Convert.ToInt32(rows[0]["Data"]) > 0;
                }
            }

            // Replaces the default helper, so GetResult uses the caller's output, group and order
            // clauses.
            this.outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            // InitData must come first, because pssOpenData needs the open connection, the filter
            // tables and the mode flag it sets.
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Runs the report in three steps: fill the bill temp table, aggregate it into the result,
        /// then attach the size classes of the filtered goods as a "SizeClass" table.
        /// </summary>
        private DataSet pssOpenData()
        {
            string tbBillData = Generic.GetTmpTableName();
            GetBillData(tbBillData);

            DataSet dsResult = GetResult(tbBillData);

            //附加新字段
            DataTable tableSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, and DataSet.Tables.Add throws if it
            // already has one, so it is detached first.
            if (tableSizeClass.DataSet != null)
                tableSizeClass.DataSet.Tables.Remove(tableSizeClass);
            tableSizeClass.TableName = "SizeClass";
            dsResult.Tables.Add(tableSizeClass);

            da.Close();
            da.ManualConnection = false;

            // Marks every row as unchanged, so the returned DataSet reports no pending edits.
            dsResult.AcceptChanges();

            return dsResult;
        }

        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();

            // Called before the SQL text is built because it fills lstPs with the parameters the
            // filter text refers to, and it may set tbCost for GetResult.
            string otherFilterString = GetOtherFilterString(ref lstPs);

            sb.Length = 0;
            sb.AppendLine("select a.ApplyOutID ,a.Manual_ID,a.Esti_Date,a.ToutWarehouse_No,a.TinWarehouse_No,a.ApplyID ");
            sb.AppendLine(",a.Input_Date,a.PostedDate,a.Operator,a.Postuser ");
            sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark");
            sb.AppendLine(",b.Goods_no ,c.[ColorID] ,c.[Long],b.[BalancePrice]");
            // Adds one summed column per size from the detail rows, followed on the next line by
            // the total over all sizes as Quantity.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n",SizeField.GetSizeSumField(intSizeCount, "c."));

            sb.AppendLine("into " + tbBillData);
            sb.AppendLine("FROM ApplyOut a ");
            sb.AppendLine("INNER JOIN ApplyOutGoods b ON a.ApplyOutID=b.ApplyOutID");
            sb.AppendLine("INNER JOIN ApplyOutDetail c on b.ApplyOutGoodsID=c.ApplyOutGoodsID");
            // A condition that is always true, so every filter that follows, including the text
            // from GetOtherFilterString, can begin with AND.
            sb.AppendLine("where 1=1");
            // Warehouse rights are checked against the out warehouse only; the in warehouse is not
            // filtered here.
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.ToutWarehouse_no) \n", tbWarehouseFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine(otherFilterString);
            // Lists every column that is selected without aggregation; Remark is grouped by the
            // same CAST expression that the select uses.
            sb.AppendLine("group by a.ApplyOutID ,a.Manual_ID,a.Esti_Date,a.ToutWarehouse_No,a.TinWarehouse_No,a.ApplyID ");
            sb.AppendLine(",a.Input_Date,a.PostedDate,a.Operator,a.Postuser ");
            sb.AppendLine(",CAST(a.Remark AS VarChar(200)) ");
            sb.AppendLine(",b.Goods_no ,c.[ColorID] ,c.[Long],b.[BalancePrice]");

            DataAccess.CommandStruct cst = new DataAccess.CommandStruct();
            cst.CommandText = sb.ToString();
            cst.Parameters = lstPs.ToArray();
            cst.CommandType = CommandType.Text;

            da.ExecuteNonQuery(cst);
        }

        /// <summary>
        /// The result is built with SELECT INTO a fresh temp table and then read back as a page
        /// DataSet.
        /// </summary>
        private DataSet GetResult(string tbBillData)
        {
            string strOut = outItemHelper.OutItem;
            string strGroup = outItemHelper.GroupItem;
            string strOrder = outItemHelper.OrderItem;
            string tbResult = Generic.GetTmpTableName();

            if (!this._IsSizeVertical)
            {
                // The "#尺码#" placeholder in the output text is expanded into the per-size sum
                // columns of the bill table.
                strOut = strOut.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                sb.Length = 0;
                sb.AppendLine("select " + strOut);
                sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");//这里使用 MIN，以让其生成聚合函数
                sb.AppendLine("into " + tbResult);
                sb.AppendFormat("from {0} a \n", tbBillData);
                sb.AppendLine("inner join Goods G on G.Goods_No=a.Goods_No");
                sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
                sb.AppendLine("inner join Warehouse wo on wo.Warehouse_No=a.ToutWarehouse_no");
                sb.AppendLine("inner join Warehouse wi on wi.Warehouse_No=a.TinWarehouse_no");
                sb.AppendLine("left join vPlan vp on vp.Goods_No=a.Goods_No");
                if (!string.IsNullOrEmpty(tbCost))
                    sb.AppendLine("left join " + tbCost + " co on co.Goods_No=a.Goods_No");
                sb.AppendLine(strGroup);
                sb.AppendLine(strOrder);

                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                // Vertical mode: the per-size columns of the bill table are first unpivoted into
                // tbSizeData, one row per size that has a nonzero quantity.
                string tbSizeData = Generic.GetTmpTableName();
                // Checked before the Replace below, because afterwards the placeholder is gone and
                // a.Size must still be added to the grouping.
                bool hasSizeField = strOut.Contains("#尺码#");

                strOut = strOut.Replace("#尺码#", "a.Size AS 尺码");

                // Pass 1 creates tbSizeData with SELECT INTO, and later passes append to it with
                // INSERT. For example, with 3 sizes and a row where S1=2, S2=0 and S3=5, the table
                // gets two rows: S1's size label with 2, and S3's with 5.
                for (int i = 1; i <= this.intSizeCount; i++)
                {
                    sb.Length = 0;
                    if (i > 1)
                    {
                        sb.AppendLine("insert into " + tbSizeData);
                    }
                    sb.AppendLine("SELECT ");
                    sb.AppendLine("a.ApplyOutID,a.Manual_ID,a.Esti_Date,a.ToutWarehouse_No,a.TinWarehouse_No,a.ApplyID,a.Input_Date ");
                    sb.AppendLine(",a.PostedDate,a.Operator,a.Postuser,a.Remark,a.Goods_no,a.ColorID,a.Long,a.BalancePrice,DS.Size");
                    sb.AppendFormat(",sum(isnull(a.S{0},0)) as Quantity \n", i);
                    if (i == 1)
                    {
                        sb.AppendLine("into " + tbSizeData);
                    }
                    sb.AppendFormat("FROM {0} a \n", tbBillData);
                    sb.AppendLine("INNER JOIN Goods G ON G.Goods_No=a.Goods_No");
                    // DictSize supplies the size label for this goods' size class and column name
                    // Si; a goods without a matching DictSize row is dropped for that size.
                    sb.AppendFormat("INNER JOIN DictSize DS ON G.Size_Class=DS.Size_Class AND DS.FieldName='S{0}' \n", i);
                    sb.AppendLine(" group by  ");
                    sb.AppendLine("a.ApplyOutID,a.Manual_ID,a.Esti_Date,a.ToutWarehouse_No,a.TinWarehouse_No,a.ApplyID,a.Input_Date ");
                    sb.AppendLine(",a.PostedDate,a.Operator,a.Postuser,a.Remark,a.Goods_no,a.ColorID,a.Long,a.BalancePrice,DS.Size");
                    // Drops sizes whose summed quantity is zero, so empty sizes produce no rows.
                    sb.AppendFormat("HAVING sum(isnull(a.S{0},0)) <> 0", i.ToString());
                    
                    da.ExecuteNonQuery(sb.ToString());
                }

                sb.Length = 0;
                sb.AppendLine("select " + strOut);
                sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");//这里使用 MIN，以让其生成聚合函数
                sb.AppendLine("INTO " + tbResult);
                sb.AppendFormat("from {0} a \n", tbSizeData);
                sb.AppendLine("inner join Goods G on G.Goods_No=a.Goods_No");
                sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
                sb.AppendLine("inner join Warehouse wo on wo.Warehouse_No=a.ToutWarehouse_no");
                sb.AppendLine("inner join Warehouse wi on wi.Warehouse_No=a.TinWarehouse_no");
                sb.AppendLine("left join vPlan vp on vp.Goods_No=a.Goods_No");
                if (!string.IsNullOrEmpty(tbCost))
                    sb.AppendLine("left join " + tbCost + " co on co.Goods_No=a.Goods_No");
                if (this._IsSizeVertical)
                {
                    //竖排尺码时关联条码表，以输出正确的条码编码
                    string tbBarcodeData = Generic.GetBarcodeTable(da, tbSizeData);
                    // Matches barcodes on goods, color, Long and size, so each size row gets its
                    // own barcode; the LEFT JOIN keeps rows that have no barcode.
                    sb.AppendLine("LEFT  JOIN [" + tbBarcodeData + "] bc ON A.Goods_No = bc.Goods_No AND A.ColorID = bc.ColorID ");
                    sb.AppendLine("           AND A.Long = bc.Long AND A.Size = bc.Size");
                }
                // When a.Size is output, it must be grouped. With no caller grouping, a GROUP BY
                // is created; otherwise strGroup must already be a full GROUP BY clause, so "group
                // by a.Goods_no" becomes "group by a.Goods_no,a.Size".
                if (hasSizeField && string.IsNullOrEmpty(strGroup))
                {
                    sb.AppendLine("GROUP BY a.Size");
                }
                else if (hasSizeField && !string.IsNullOrEmpty(strGroup))
                {
                    sb.AppendLine(strGroup + ",a.Size");
                }
                else
                {
                    sb.AppendLine(strGroup);
                }
                sb.AppendLine(strOrder);

                da.ExecuteNonQuery(sb.ToString());
            }
            DataSet dsResult = Generic.BuildPageDataTable(da, tbResult);
            return dsResult;
        }

        //私有方法：返回过滤文本
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // Read only to test whether the output includes "实际成本", which decides whether a cost
            // table is built.
            OutItemHelper helper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            DataTable tbOtherFilter = _DsCondition.Tables["OtherFilter"];

            foreach (DataRow dr in tbOtherFilter.Rows)
            {
                string strValue = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.Esti_Date >= @DateBegin");
                        IDataParameter prm0 = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws on an empty or unreadable date value.
                        prm0.Value = DateTime.Parse(strValue);
                        lstPs.Add(prm0);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Esti_Date <= @DateEnd");
                        IDataParameter prm1 = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        prm1.Value = DateTime.Parse(strValue);
                        lstPs.Add(prm1);

                        //决定是否使用实际成本
                        if (helper.OutItem.Contains("实际成本")
                            && !string.IsNullOrEmpty(strValue))
                        {
                            // A new cost table is made at this end date; if both dateend and
                            // posteddateend are present, the row read later replaces tbCost.
                            tbCost = Generic.GetTmpTableName();
                            Generic.GetCostPrice(da, tbCost, DateTime.Parse(strValue), tbGoodsFilter, "ID");
                        }
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter prm2 = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        prm2.Value = DateTime.Parse(strValue);
                        lstPs.Add(prm2);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter prm3 = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        prm3.Value = DateTime.Parse(strValue);
                        lstPs.Add(prm3);

                        //决定是否使用实际成本
                        if (helper.OutItem.Contains("实际成本")
                            && !string.IsNullOrEmpty(strValue))
                        {
                            tbCost = Generic.GetTmpTableName();
                            Generic.GetCostPrice(da, tbCost, DateTime.Parse(strValue), tbGoodsFilter, "ID");
                        }
                        break;
                    case "billid":
                        // Matches any ApplyOutID that contains the value, because the value is
                        // wrapped in % wildcards.
                        sb.AppendLine("     AND a.ApplyoutID LIKE @PuReceiptID");
                        IDataParameter prm4 = da.AddParameter("@PuReceiptID", DataAccess.DataType.VarChar);
                        prm4.Value = "%" + strValue + "%";
                        lstPs.Add(prm4);
                        break;
                    case "posted":
                        // A null Posted counts as 0, so asking for 0 also matches bills whose
                        // Posted is null.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter prm5 = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        prm5.Value = int.Parse(strValue);
                        lstPs.Add(prm5);
                        break;
                    case "flag":
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter prm6 = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        prm6.Value = int.Parse(strValue);
                        lstPs.Add(prm6);
                        break;
                    case "postuser":
                        // A null PostUser counts as an empty string, so an empty value ("%%")
                        // matches every bill, including those with no PostUser.
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter prm7 = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        prm7.Value = "%" + strValue + "%";
                        lstPs.Add(prm7);
                        break;
                }
            }
            return sb.ToString();
        }

    }
}
