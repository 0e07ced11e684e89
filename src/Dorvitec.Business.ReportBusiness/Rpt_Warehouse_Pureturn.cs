/*
 * Builds a purchase-return report from the PuReturn, PureturnGoods and PureturnDetail tables. It
 * limits the rows by warehouse, goods and supply filter tables built for the user's rights, and by
 * optional date, bill, operator and status conditions. Callers set DsCondition and UserNo, then
 * call Calculate. Calculate runs InitData, GetBillData and pssOpenData in that order on one open
 * connection, sharing the filter table names, the _otherFilter text, the StringBuilder and the
 * tbBillData name. Detail rows first go into tbBillData and are then aggregated into a second
 * table using the caller's output and grouping text, and the result comes back with a size-class
 * table.
 */
using System;
using System.Data;
using Dorvitec.DB;
using System.Text;
using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    public class Rpt_Warehouse_Pureturn
    {
        /// <summary>
        /// Must be set before Calculate, since InitData dereferences it; it reads the optional
        /// Warehouse, Goods, Supply and OtherFilter tables and the OutItem table.
        /// </summary>
        public DataSet DsCondition
        {
            set
            {
                _DsCondition = value;
            }
        }
        /// <summary>
        /// Passed to each GetXxxFilterByRight call so the filter tables reflect this user's rights.
        /// </summary>
        public string UserNo
        {
            set
            {
                _UserNo = value;
            }
        }
        /// <summary>
        /// The steps depend on each other: the filter tables and _otherFilter must exist before the
        /// bill query, and tbBillData must be filled before the aggregation reads it. The finally
        /// block closes the connection even when a step throws, and da is null only if InitData
        /// failed before assigning it.
        /// </summary>
        public DataSet Calculate()
        {
            try
            {
                InitData();
                GetBillData();
                return pssOpenData();
            }
            finally
            {
                if (da != null) da.Close();
            }
        }
        /// <summary>
        /// Doubles single quotes so text stays inside its SQL literal, e.g. O'Neil becomes O''Neil;
        /// null passes through, and string.Format renders it as empty.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        private void InitData()
        {
            // ManualConnection plus one explicit open keeps a single connection for every
            // statement until Calculate's finally closes it.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // When a condition table is absent the helper gets null instead of a table, and a
            // filter table name is still produced.
            if (_DsCondition.Tables.Contains("Warehouse"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["Warehouse"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column that the "in (select ID from ...)" subqueries in GetBillData
            // read; the table name is placed inside brackets.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));
            if (_DsCondition.Tables.Contains("Goods"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["Goods"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            if (_DsCondition.Tables.Contains("Supply"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["Supply"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbSupplyFilter));
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable tbOtherFilter = _DsCondition.Tables["OtherFilter"];
                // The 1=1 term is a no-op start. If OtherFilter is absent, _otherFilter stays null
                // and AppendLine(null) adds only a newline, so the query has no extra conditions.
                _otherFilter = " and 1=1 ";
                // Only the first row matching each ID is used; any duplicates are ignored.
                DataRow[] rows = tbOtherFilter.Select("ID = 'dateBegin'");
                if (rows.Length > 0)
                {
                    // Dates are written with ToShortDateString, so the literal follows the current
                    // culture's short date format.
                    _otherFilter += string.Format(" and a.receipt_date>='{0}'", ConvertService.ConvertToDateTime(rows[0]["Data"]).ToShortDateString());
                }
                rows = tbOtherFilter.Select("ID = 'dateEnd'");
                if (rows.Length > 0)
                {
                    // The receipt end bound is <= that day's date value, while the posted and
                    // input end bounds below use < the next day.
                    _otherFilter += string.Format(" and a.receipt_date <='{0}'", ConvertService.ConvertToDateTime(rows[0]["Data"]).ToShortDateString());
                }
                rows = tbOtherFilter.Select("ID = 'postDateBegin'");
                if (rows.Length > 0)
                {
                    _otherFilter += string.Format(" and a.postedDate>='{0}'", ConvertService.ConvertToDateTime(rows[0]["Data"]).ToShortDateString());
                }
                rows = tbOtherFilter.Select("ID = 'postDateEnd'");
                if (rows.Length > 0)
                {
                    // Adding a day and using < keeps all times on the end day, e.g. end day D
                    // gives postedDate < D+1.
                    _otherFilter += string.Format(" and a.postedDate<'{0}'", ConvertService.ConvertToDateTime(rows[0]["Data"]).AddDays(1).ToShortDateString());
                }
                rows = tbOtherFilter.Select("ID = 'inputDateBegin'");
                if (rows.Length > 0)
                {
                    _otherFilter += string.Format(" and a.Input_Date>='{0}'", ConvertService.ConvertToDateTime(rows[0]["Data"]).ToShortDateString());
                }
                rows = tbOtherFilter.Select("ID = 'inputDateEnd'");
                if (rows.Length > 0)
                {
                    _otherFilter += string.Format(" and a.Input_Date<'{0}'", ConvertService.ConvertToDateTime(rows[0]["Data"]).AddDays(1).ToShortDateString());
                }
                rows = tbOtherFilter.Select("ID = 'billID'");
                if (rows.Length > 0)
                {
                    // Text values go through SqlEscape and are quoted, while posted and JiZhang
                    // below pass through ConvertToInt and are emitted as bare numbers.
                    _otherFilter += string.Format(" and a.Pureturnid ='{0}'", SqlEscape(ConvertService.ConvertToString(rows[0]["Data"])));
                }
                rows = tbOtherFilter.Select("ID = 'maker'");
                if (rows.Length > 0)
                {
                    _otherFilter += string.Format(" and a.operator ='{0}'", SqlEscape(ConvertService.ConvertToString(rows[0]["Data"])));
                }
                rows = tbOtherFilter.Select("ID = 'posted'");
                if (rows.Length > 0)
                {
                    _otherFilter += string.Format(" and a.posted ={0}", ConvertService.ConvertToInt(rows[0]["Data"]));
                }
                rows = tbOtherFilter.Select("ID = 'JiZhang'");
                if (rows.Length > 0)
                {
                    _otherFilter += string.Format(" and a.JiZhang = {0}", ConvertService.ConvertToInt(rows[0]["Data"]));
                }
                //是否显示纵向尺码
                rows = tbOtherFilter.Select("ID = 'IsVerticalSize'");
                if (rows.Length > 0)
                {
                    // The flag is set only when Data is exactly "1"; any other value leaves the
                    // default false.
                    if (rows[0]["Data"].ToString() == "1")
                        IsVerticalSize = true;

                }
            }

            // Replaces the default helper; its OutItem and GroupItem texts drive the select list
            // and grouping in pssOpenData.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        private void GetBillData()
        {
            // Vertical mode produces one row per size column that has a nonzero total, instead of
            // one row with all size columns.
            if (IsVerticalSize)//横纵向
            {
                sb.Length = 0;
                // Builds one batch. The first pass creates tbBillData with SELECT INTO and later
                // passes INSERT INTO it, e.g. intSizeCount 3 yields S1 via INTO, then S2 and S3
                // via INSERT.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (i > 1)
                    {
                        sb.AppendLine("insert into " + tbBillData);
                    }

                    sb.AppendLine("select a.PuReturnID ,a.Manual_ID,a.[Receipt_Date],a.ReceiptMode,a.Supply_No,a.Warehouse_No");
                    sb.AppendLine(",a.Purchase_ID ,a.PuRenoticeID,a.AddressID");
                    sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(2000)) AS Remark,a.DeliveryUserNo,a.ScanUserNo");
                    sb.AppendLine(",b.Goods_no ,b.[Explain],c.[ColorID] ,c.[Long] ,b.balancePrice");
                    sb.AppendLine(",b.[UnitPrice],b.[NotTaxPrice],b.TaxRate,b.[MaterialPrice],b.[CurrencyPrice]");
                    // Size holds the column name text, such as 'S2', which pssOpenData later
                    // matches against vgz.FieldName.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    // Quantity here is the sum of that one size column only.
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());
                    if (i == 1)
                    {
                        sb.AppendLine(" into " + tbBillData);
                    }
                    sb.AppendLine(" FROM PuReturn a ");
                    sb.AppendLine(" INNER JOIN PureturnGoods b ON a.Pureturnid=b.Pureturnid");
                    sb.AppendLine(" INNER JOIN PureturnDetail c ON b.PureturnGoodsID=c.PureturnGoodsID");
                    sb.AppendFormat(" where b.goods_no in (select ID from {0})", tbGoodsFilter);
                    sb.AppendFormat(" and a.Supply_No in (select ID from {0})", tbSupplyFilter);
                    sb.AppendFormat(" and a.Warehouse_No in (select ID from {0})", tbWarehouseFilter);
                    sb.AppendLine(_otherFilter);
                    sb.AppendLine(" group by a.PuReturnID ,a.Manual_ID,a.[Receipt_Date],a.ReceiptMode,a.Supply_No,a.Warehouse_No");
                    sb.AppendLine(",a.Purchase_ID ,a.PuRenoticeID,a.AddressID,b.[CurrencyPrice]");
                    sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(2000)),a.DeliveryUserNo,a.ScanUserNo");
                    sb.AppendLine(",b.Goods_no ,b.[Explain],c.[ColorID] ,c.[Long],b.balancePrice ");
                    sb.AppendLine(",b.[UnitPrice],b.[NotTaxPrice],b.TaxRate,b.[MaterialPrice]");
                    // Drops groups whose total for this size is zero, so empty sizes add no rows.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());
                }
            }
            else
            {
                // Horizontal mode keeps every size column on one row per goods, color and Long,
                // plus the total Quantity.
                sb.Length = 0;
                sb.AppendLine("select a.PuReturnID ,a.Manual_ID,a.[Receipt_Date],a.ReceiptMode,a.Supply_No,a.Warehouse_No");
                sb.AppendLine(",a.Purchase_ID ,a.PuRenoticeID,a.AddressID");
                sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser");
                sb.AppendLine(",CAST(a.Remark AS VarChar(2000)) AS Remark,a.DeliveryUserNo,a.ScanUserNo");
                sb.AppendLine(",b.Goods_no ,b.[Explain],c.[ColorID] ,c.[Long],b.balancePrice ");
                sb.AppendLine(",b.[UnitPrice],b.[NotTaxPrice],b.TaxRate,b.[MaterialPrice],b.[CurrencyPrice]");
                // Both size expressions come from SizeField for intSizeCount sizes with the detail
                // alias "c.".
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.",""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine(" into " + tbBillData);
                sb.AppendLine(" FROM PuReturn a ");
                sb.AppendLine(" INNER JOIN PureturnGoods b ON a.Pureturnid=b.Pureturnid");
                sb.AppendLine(" INNER JOIN PureturnDetail c ON b.PureturnGoodsID=c.PureturnGoodsID");
                sb.AppendFormat(" where b.goods_no in (select ID from {0})", tbGoodsFilter);
                sb.AppendFormat(" and a.Supply_No in (select ID from {0})", tbSupplyFilter);
                sb.AppendFormat(" and a.Warehouse_No in (select ID from {0})", tbWarehouseFilter);
                sb.AppendLine(_otherFilter);
                sb.AppendLine(" group by a.PuReturnID ,a.Manual_ID,a.[Receipt_Date],a.ReceiptMode,a.Supply_No,a.Warehouse_No");
                sb.AppendLine(",a.Purchase_ID ,a.PuRenoticeID,a.AddressID");
                sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser");
                sb.AppendLine(",CAST(a.Remark AS VarChar(2000)),a.DeliveryUserNo,a.ScanUserNo");
                sb.AppendLine(",b.Goods_no ,b.[Explain],c.[ColorID] ,c.[Long],b.balancePrice ");
                sb.AppendLine(",b.[UnitPrice],b.[NotTaxPrice],b.TaxRate,b.[MaterialPrice],b.[CurrencyPrice]");
            }
            // Runs the whole batch once; afterwards tbBillData exists and holds the detail rows.
            da.ExecuteNonQuery(sb.ToString());
        }
        private DataSet pssOpenData()
        {
            string outItemStr = outItemHelper.OutItem;
            string groupItemStr = outItemHelper.GroupItem;
            // Horizontal mode expands the placeholder into per-size columns on alias "a."
            // (tbBillData). Vertical mode uses vgz.Size and adds Size and DisplayIndex to the
            // grouping only when grouping text already exists.
            if (outItemStr.Contains("#尺码#"))
            {
                if (!IsVerticalSize)
                {
                    outItemStr = outItemStr.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                }
                else
                {
                    outItemStr = outItemStr.Replace("#尺码#", "vgz.Size As 尺码");
                    if (!string.IsNullOrEmpty(groupItemStr))
                        groupItemStr += ", vgz.Size, vgz.DisplayIndex";
                }
            }
            if (outItemStr.Contains("#结算额#"))
            {
                // Each row adds Quantity times balancePrice, e.g. 4 × 12.5 contributes 50.
                outItemStr = outItemStr.Replace("#结算额#", "sum(a.Quantity * a.balancePrice) as 结算额");
            }
            string tbWarehouseData = Generic.GetTmpTableName();
            sb.Length = 0;
            // MIN(g.Size_Class) gives every output row one size class under __SizeClass__; SELECT
            // INTO creates the new table tbWarehouseData.
            sb.AppendFormat(" SELECT {0},MIN(g.Size_Class) AS __SizeClass__ into {1} ", outItemStr, tbWarehouseData);
            sb.AppendFormat(" from {0} a", tbBillData);
            sb.AppendLine(" INNER JOIN goods g ON a.goods_no=g.goods_no");
            sb.AppendLine(" INNER JOIN vGoodsColor clr ON a.goods_no=clr.goods_no AND a.colorId=clr.colorId");
            sb.AppendLine(" LEFT JOIN Supply st ON a.Supply_No=st.Supply_No");
            sb.AppendLine(" LEFT JOIN Warehouse wt ON a.Warehouse_No=wt.Warehouse_No");
            sb.AppendLine(" LEFT JOIN [right] ou ON a.operator=ou.userNo");
            sb.AppendLine(" LEFT JOIN [right] pu ON a.postuser=pu.userNo");
            sb.AppendLine(" LEFT JOIN vPlan vp on vp.Goods_No=a.Goods_No");

            if (IsVerticalSize)
            {
                // Joined only in vertical mode, because only then does a.Size hold a size column
                // name.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
            }

            sb.AppendLine("left join Pureturn pt on pt.PureturnId = a.PureturnId ");
            // The grouping text is appended as is after the joins.
            sb.AppendLine(groupItemStr);
            da.ExecuteNonQuery(sb.ToString());
            // The final table is handed to BuildPageDataTable, which returns the DataSet that
            // callers receive.
            DataSet outDs = Generic.BuildPageDataTable(da, tbWarehouseData);
            DataTable outSizeTable = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached first; otherwise
            // Tables.Add would throw.
            if (outSizeTable.DataSet != null)
                outSizeTable.DataSet.Tables.Remove(outSizeTable);
            outSizeTable.TableName = "SizeClass";
            outDs.Tables.Add(outSizeTable);
            return outDs;
        }
        /// <summary>
        /// Shared by GetBillData and pssOpenData, and each resets Length to 0 before building its
        /// statement.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        DataSet _DsCondition;
        string _UserNo;
        bool IsVerticalSize = false;
        /// <summary>
        /// Read once when the object is created and used for every size loop and size field list.
        /// </summary>
        int intSizeCount = Commons.GetSizeCount();
        private string tbWarehouseFilter;
        private string tbGoodsFilter;
        private string tbSupplyFilter;
        string _otherFilter;
        OutItemHelper outItemHelper = new OutItemHelper();
        DataAccess da;
        /// <summary>
        /// Named when the object is created; GetBillData creates and fills it, and pssOpenData
        /// reads it as alias a.
        /// </summary>
        string tbBillData = Generic.GetTmpTableName();
    }
}
