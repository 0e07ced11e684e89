/*
 * Builds a report of ShopTin bill lines joined to supplier, shop, goods and colour data. Calculate
 * first runs InitData, which opens one connection, resolves the customer, goods and supply filter
 * tables for the current user, and reads the IsVertical flag and the output-column definition from
 * the condition DataSet. GetBillData then fills a work table from ShopTin, ShopTinGoods and
 * ShopTinDetail, with either one row per size (vertical) or one row per detail line carrying size
 * columns (horizontal). GetResult projects the caller's output columns from that table into a
 * second work table and passes it to Generic.BuildPageDataTable. pssOpenData adds a size table
 * named SizeClass and closes the connection; the StringBuilder and DataAccess fields are shared by
 * every step.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Data;

using Dorvitec;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// All run state lives in fields, so DsCondition and UserNo must be set before Calculate; with
    /// DsCondition left null, InitData throws NullReferenceException at its first Tables access.
    /// </summary>
    public class Rpt_ShopReceiveBySupply
    {
        /// <summary>
        /// Tables read from it are CustomerFilter, GoodsFilter, SupplyFilter, OtherFilter and
        /// OutItem; InitData calls Select on OtherFilter directly, so that table must be present.
        /// </summary>
        private DataSet _DsCondition = null;

        private string _UserNo;

        /// <summary>
        /// Shared by GetBillData and GetResult, which each reset it with Length = 0 so one
        /// statement's text never carries into the next.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Names of filter tables returned by Generic; the bill query keeps a row only when an
        /// EXISTS lookup finds its key in the ID column of these tables.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private string tbSupplyFilter;

        /// <summary>
        /// Created in InitData with ManualConnection on, so GetBillData, GetResult and the
        /// size-table lookup all run on the one connection opened there until pssOpenData closes
        /// it.
        /// </summary>
        private Dorvitec.DB.DataAccess da = null;

        private bool _IsVertical = false;//横纵结构选择

        private Dorvitec.Business.ReportBusiness.OutItemHelper outItemHelper =
            new Dorvitec.Business.ReportBusiness.OutItemHelper();
        /// <summary>
        /// Number of size columns S1..Sn, read once when the object is constructed; it sets the
        /// vertical loop count and the width of the horizontal size-column lists.
        /// </summary>
        private int intSizeCount = Generic.GetMaxSizeCount();

        #region "属性和方法"

        #region "属性赋值"
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public String UserNo
        {
            set { _UserNo = value; }
        }

        #endregion

        /// <summary>
        /// Must run before any query step, because it opens the connection and fills every field
        /// the SQL builders read.
        /// </summary>
        private void InitData()
        {
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // Open is called only when the new connection is still closed.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // When the caller supplies no filter table, null is passed in its place; either way
            // the returned name is always written into the bill query.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }

            // This name is the only one the bill query checks for null or empty; in that case no
            // supplier restriction is added.
            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }            

            #region "Other Param思路"
            
            // Only the first IsVertical row counts; without one, _IsVertical stays false and the
            // report is horizontal.
            DataRow[] drHorizon = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (drHorizon.Length > 0)
            {
                _IsVertical = DataConvert.ToBool(drHorizon[0]["Data"]);
            }


            
            #endregion
            // Replaces the default helper; its OutItem, GroupItem and OrderItem strings are
            // spliced verbatim into the final SELECT in GetResult.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Each call builds a new DataAccess in InitData, and pssOpenData closes its connection at
        /// the end.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            // The name is handed to both steps so GetResult reads exactly the table GetBillData
            // created.
            string tbBillData = Generic.GetTmpTableName();
            GetBillData(tbBillData);
            DataSet dsResult = GetResult(tbBillData);

            // Runs before da.Close because it needs the open connection and the goods filter
            // table.
            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached first; Tables.Add
            // would otherwise throw ArgumentException.
            if (dtSize.DataSet != null)
            {
                dtSize.DataSet.Tables.Remove(dtSize);
            }
            dtSize.TableName = "SizeClass";
            dsResult.Tables.Add(dtSize);

            da.Close();
            da.ManualConnection = false;
            // Marks every row unchanged so the caller receives no pending edits.
            dsResult.AcceptChanges();
            return dsResult;
        }

        #endregion

        #region "私有方法"
        /// <summary>
        /// Creates tbBillData with SELECT ... INTO, so no table of that name may exist yet; the
        /// OtherFilter conditions and the parameters they name are built together in lstPs.
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();

            string filter = GetOtherFilterString(ref lstPs);

            DataAccess.CommandStruct cst;

            // Vertical mode builds one batch with one statement per size column: with 3 sizes, the
            // S1 pass creates the table and the S2 and S3 passes append to it, each row tagged
            // 'S1', 'S2' or 'S3' with that column's sum as Quantity.
            if (_IsVertical)
            {
                sb.Length = 0;
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // The loop index decides the statement form, so only the first pass creates
                    // the table and every later pass inserts into it with the same column list.
                    if (i > 1)
                    {
                        sb.AppendLine("insert into " + tbBillData);
                    }

                    sb.AppendLine("select a.ShopTinID,a.Manual_ID,a.[Tin_Date],a.Input_Date,a.TInShop,a.Supply_No,a.ArrivalID,a.Purchase_ID");
                    sb.AppendLine(",a.Posted,a.[postedDate],a.Operator ,a.Postuser");
                    sb.AppendLine(",CAST(rig.UserName AS VarChar(200)) AS OperatorUserName");
                    sb.AppendLine(",CAST(r.UserName AS VarChar(200)) AS PostUserName");
                    sb.AppendLine(",b.Goods_no,b.UnitPrice AS Price,C.[ColorID],C.[Long],CONVERT(VarChar(2000),a.remark) remark , isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");

                    // The cast fixes the column width when the first pass creates the table, so
                    // later tags such as 'S10' still fit.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());

                    // INTO has to sit between the select list and FROM, which is why it is emitted
                    // here and only on the first pass.
                    if (i == 1)
                    {
                        sb.AppendLine("into " + tbBillData);
                    }

                    sb.AppendLine("FROM ShopTin a ");
                    sb.AppendLine("INNER JOIN ShopTinGoods b ON a.ShopTinID=b.ShopTinID");
                    sb.AppendLine("INNER JOIN ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID");
                    sb.AppendLine("LEFT JOIN [Right] rig on rig.UserNo=a.Operator");
                    sb.AppendLine("LEFT JOIN [Right] r on r.UserNo=a.Postuser");
                    // Only ShopTin rows with Type 3 are read.
                    sb.AppendLine("where a.Type=3");
                    // Customer and goods restrictions are always applied; the customer key matched
                    // is the receiving shop column.
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    if (!string.IsNullOrEmpty(tbSupplyFilter))
                    {
                        sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Supply_No) \n", tbSupplyFilter);
                    }
                    // Extra AND conditions from OtherFilter; an empty string when there are none.
                    sb.AppendLine(filter);
                    // Every non-aggregated select expression, including the CONVERT of remark and
                    // both user names, must appear here in the same form or the statement fails.
                    sb.AppendLine("group by a.ShopTinID,a.Manual_ID,a.[Tin_Date],a.Input_Date,a.TInShop,a.Supply_No,a.ArrivalID,a.Purchase_ID");
                    sb.AppendLine(",a.Posted,a.[postedDate],a.Operator ,a.Postuser,rig.UserName,r.UserName");
                    sb.AppendLine(",b.Goods_no,b.UnitPrice,C.[ColorID],C.[Long],CONVERT(VarChar(2000),a.remark) ,JiZhang,JiZhangOperator,JiZhangDate");
                    // Drops sizes whose sum is zero, so a line received only in S2 yields a single
                    // vertical row.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());
                }
            }
            else
            {
                sb.Length = 0;

                sb.AppendLine("select a.ShopTinID,a.Manual_ID,a.[Tin_Date],a.Input_Date,a.TInShop,a.Supply_No,a.ArrivalID,a.Purchase_ID");
                sb.AppendLine(",a.Posted,a.[postedDate],a.Operator ,a.Postuser");
                sb.AppendLine(",CAST(rig.UserName AS VarChar(200)) AS OperatorUserName");
                sb.AppendLine(",CAST(r.UserName AS VarChar(200)) AS PostUserName");
                sb.AppendLine(",b.Goods_no,b.UnitPrice AS Price,C.[ColorID],C.[Long],CONVERT(VarChar(2000),a.remark) remark, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                // Horizontal mode uses one statement that keeps each size as its own column
                // prefixed from ShopTinDetail, plus a total Quantity; with no HAVING, lines that
                // sum to zero stay in the table.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);

                sb.AppendLine("FROM ShopTin a ");
                sb.AppendLine("INNER JOIN ShopTinGoods b ON a.ShopTinID=b.ShopTinID");
                sb.AppendLine("INNER JOIN ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID");
                sb.AppendLine("LEFT JOIN [Right] rig on rig.UserNo=a.Operator");
                sb.AppendLine("LEFT JOIN [Right] r on r.UserNo=a.Postuser");
                sb.AppendLine("where a.Type=3");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                if (!string.IsNullOrEmpty(tbSupplyFilter))
                {
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Supply_No) \n", tbSupplyFilter);
                }
                sb.AppendLine(filter);
                sb.AppendLine("group by a.ShopTinID,a.Manual_ID,a.[Tin_Date],a.Input_Date,a.TInShop,a.Supply_No,a.ArrivalID,a.Purchase_ID");
                sb.AppendLine(",a.Posted,a.[postedDate],a.Operator ,a.Postuser,rig.UserName,r.UserName");
                sb.AppendLine(",b.Goods_no,b.UnitPrice,C.[ColorID],C.[Long],CONVERT(VarChar(2000),a.remark),JiZhang,JiZhangOperator,JiZhangDate");
            }

            cst = new DataAccess.CommandStruct();
            cst.CommandText = sb.ToString();
            // The parameters must go with this text because the filter lines refer to @DateBegin
            // and the others by name.
            cst.Parameters = lstPs.ToArray();
            cst.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cst);
        }

        /// <summary>
        /// Output list, grouping and ordering come from outItemHelper; the result is written to a
        /// second work table that Generic.BuildPageDataTable turns into the returned DataSet.
        /// </summary>
        private DataSet GetResult(string tbBillData)
        {
            string OutItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;

            // The size placeholder is expanded only when the caller's output list contains it;
            // otherwise group and order clauses are left as given.
            if (OutItem.Contains("#尺码#"))
            {
                if (_IsVertical)
                {
                    // In vertical mode size is a row value from vGoodsSize, so it joins the
                    // grouping and sorts by DisplayIndex; appending with a leading comma relies on
                    // a non-empty GroupItem or OrderItem already holding its GROUP BY or ORDER BY
                    // keyword.
                    OutItem = OutItem.Replace("#尺码#", "vgz.Size AS 尺码");
                    if (groupItem.Length > 0)
                    {
                        groupItem += ", vgz.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        groupItem = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    }

                    if (orderItem.Length > 0)
                    {
                        orderItem += ", vgz.DisplayIndex";
                    }
                    else
                    {
                        orderItem = "ORDER BY vgz.DisplayIndex";
                    }
                }
                else
                {
                    // In horizontal mode the placeholder becomes the per-size columns read from
                    // the bill table, alias a.
                    OutItem = OutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                }
            }

            string tbWork = Generic.GetTmpTableName();

            sb.Length = 0;

            sb.AppendLine(" select " + OutItem);
            sb.AppendLine(" into " + tbWork);
            sb.AppendFormat(" from {0} a \n", tbBillData);
            // These inner joins drop bill rows whose goods, colour, supplier or shop has no master
            // row; G, vgc, s and ct are the aliases OutItem expressions may use.
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join Supply s on s.Supply_No=a.Supply_No");
            sb.AppendLine(" inner join Customer ct on ct.Customer_ID=a.TinShop");

            // vgz and bc exist only in this branch, which is why the size grouping above is added
            // only in vertical mode; vgz.FieldName is matched against the 'S1'..'Sn' tag written
            // by GetBillData.
            if (_IsVertical)
            {
                string tbBarcode = Generic.GetBarcodeTable2(da, tbBillData);
                sb.AppendLine("LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
                sb.AppendFormat("LEFT JOIN {0} bc ON a.Goods_No = bc.Goods_No AND a.ColorID = bc.ColorID AND a.[Long] = bc.[Long] AND vgz.Size = bc.Size ", tbBarcode);
            }

            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);

            da.ExecuteNonQuery(sb.ToString());

            DataSet dataSet = Generic.BuildPageDataTable(da, tbWork);
            return dataSet;
        }

        /// <summary>
        /// Each recognised ID adds one AND line and one parameter; IDs are lower-cased before
        /// matching, and unknown IDs such as IsVertical add nothing.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }

            StringBuilder sbFilter = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                string strData = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        // Date bounds are inclusive, and DateTime.Parse throws FormatException on
                        // unreadable text, which aborts the report.
                        sbFilter.AppendLine("     AND a.Tin_Date >= @DateBegin");
                        IDataParameter pDriBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        pDriBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(pDriBegin);
                        break;
                    case "dateend":
                        sbFilter.AppendLine("     AND a.Tin_Date <= @DateEnd");
                        IDataParameter pDriEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        pDriEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(pDriEnd);
                        break;
                    case "postdatebegin":
                        sbFilter.AppendLine("     AND a.postedDate >= @PostedDateBegin");
                        IDataParameter pPostedDriBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        pPostedDriBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(pPostedDriBegin);
                        break;
                    case "postdateend":
                        sbFilter.AppendLine("     AND a.postedDate <= @PostedDateEnd");
                        IDataParameter pPostedDriEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        pPostedDriEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(pPostedDriEnd);
                        break;
                    case "inputdatebegin":
                        sbFilter.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter pInputDriBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        pInputDriBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(pInputDriBegin);
                        break;
                    case "inputdateend":
                        sbFilter.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter pInputDriEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        pInputDriEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(pInputDriEnd);
                        break;
                    case "billid":
                        // Wrapped in % for a contains match: Data '123' becomes '%123%' and
                        // matches any ShopTinID containing 123.
                        sbFilter.AppendLine("     AND a.ShopTinID LIKE @BillID");
                        IDataParameter pBillID = da.AddParameter("@BillID", DataAccess.DataType.String);
                        pBillID.Value = "%" + strData + "%";
                        lstPs.Add(pBillID);
                        break;
                    case "posted":
                        // ISNULL counts a null Posted as 0, so Data '0' also returns those rows;
                        // int.Parse throws on non-numeric text.
                        sbFilter.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter pPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        pPosted.Value = int.Parse(strData);
                        lstPs.Add(pPosted);
                        break;
                    case "operator":
                        // Empty Data yields '%%', which after ISNULL matches every row, including
                        // those with no operator.
                        sbFilter.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter pOperator = da.AddParameter("@Operator", DataAccess.DataType.String);
                        pOperator.Value = "%" + strData + "%";
                        lstPs.Add(pOperator);
                        break;
                    default:
                        break;
                }
            }

            // Each clause starts with AND and ends in a newline, so the string can follow the
            // where line directly in GetBillData.
            return sbFilter.ToString();
        }

        #endregion
    }
}
