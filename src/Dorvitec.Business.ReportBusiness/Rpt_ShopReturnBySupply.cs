/*
 * Builds a report of Dealereturn bills with Type 2, joined to supplier, customer, goods and colour
 * data, by the same steps as the receipt report. Calculate runs InitData to open one connection,
 * resolve the customer, goods and supply filter tables for the user, read an optional IsVertical
 * flag and load the output-column definition. GetBillData writes the filtered return lines into a
 * first work table, one row per size in vertical mode or one row per detail line with size columns
 * otherwise. GetResult selects the caller's output columns from that table into a second work
 * table and builds the returned DataSet from it, after which pssOpenData appends a SizeClass table
 * and closes the connection. The StringBuilder and DataAccess fields are shared across all steps,
 * so InitData has to come first.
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
    /// Instances keep per-run state in fields; DsCondition and UserNo have to be assigned before
    /// Calculate, and a null DsCondition makes InitData throw NullReferenceException.
    /// </summary>
    public class Rpt_ShopReturnBySupply
    {
        /// <summary>
        /// Supplies CustomerFilter, GoodsFilter, SupplyFilter, OtherFilter and OutItem; of these
        /// only OutItem is read without checking that it exists.
        /// </summary>
        private DataSet _DsCondition = null;

        private string _UserNo;

        /// <summary>
        /// Reused for every SQL statement; each builder resets it with Length = 0 before writing.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Filter table names from Generic; GetBillData restricts rows through EXISTS lookups on
        /// their ID column.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private string tbSupplyFilter;

        /// <summary>
        /// Opened in InitData with ManualConnection on, so every statement and the size lookup
        /// share that connection until pssOpenData closes it.
        /// </summary>
        private Dorvitec.DB.DataAccess da = null;

        private bool _IsVertical = false;//横纵结构选择

        private Dorvitec.Business.ReportBusiness.OutItemHelper outItemHelper =
            new Dorvitec.Business.ReportBusiness.OutItemHelper();
        /// <summary>
        /// Count of size columns S1..Sn, fixed at construction; it bounds the vertical loop and
        /// sizes the horizontal column lists.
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
        /// Opens the connection and fills every field the query steps read, so it has to run before
        /// them.
        /// </summary>
        private void InitData()
        {
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // The connection is opened only if it is still closed.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // A missing caller table is passed to Generic as null; the customer and goods names
            // that come back are always used in the bill query.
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

            // Only this filter may come back null or empty, and then the bill query adds no
            // supplier condition.
            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            
            #region "Other Param思路"

            // OtherFilter is optional here: without it an empty array leaves _IsVertical false,
            // and only the first IsVertical row is read.
            DataRow[] drHorizon = _DsCondition.Tables.Contains("OtherFilter")
                ? _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'") : new DataRow[0];
            if (drHorizon.Length > 0)
            {
                _IsVertical = DataConvert.ToBool(drHorizon[0]["Data"]);
            }
            #endregion
            // The helper's OutItem, GroupItem and OrderItem strings become the select list,
            // grouping and ordering of the final query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// A new DataAccess is created on every call and its connection is closed by pssOpenData.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            // One name links the two steps, so GetResult reads the table GetBillData just created.
            string tbBillData = Generic.GetTmpTableName();
            GetBillData(tbBillData);
            DataSet dsResult = GetResult(tbBillData);

            // Called before the connection is closed because it needs both the connection and the
            // goods filter table.
            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable cannot sit in two DataSets, so it is removed from its current one before
            // Tables.Add, which would otherwise throw ArgumentException.
            if (dtSize.DataSet != null)
            {
                dtSize.DataSet.Tables.Remove(dtSize);
            }
            dtSize.TableName = "SizeClass";
            dsResult.Tables.Add(dtSize);

            da.Close();
            da.ManualConnection = false;
            // Leaves every row in the Unchanged state for the caller.
            dsResult.AcceptChanges();
            return dsResult;
        }

        #endregion

        #region "私有方法"
        //pss(商超零售系统)
        /*
        Dealereturn
        供应商退货单：
        主键：DealereturnID
        字段：
        DealereturnID	退货单号
        Manual_ID		单据号
        Return_Date	退货日期
        Input_Date	录入日期
        Supply_No	供应商
        Purchase_ID	采购单号
        Posted		审核状态
        postedDate	审核日期
        Operator	制单人
        Postuser	审核人
        RenoticeID	通知单号
        Remark		备注
        Jizhang		记账状态
        Tin_Sum		单据总额

        DealereturnGoods
        供应商退货单商品
        主键：DealereturnGoodsID
        字段：
        DealereturnGoodsID	退货单明细ID
        DealereturnID		退货单号
        Goods_no		商品编码
        UnitPrice		单价
        OPrice			原价
        Rebate			扣率
        Specialdiscount		差价
        Remark			备注

        DealereturnDetail
        供应商退货单明细
        主键：AutoID
        字段
        AutoID
        DealereturnGoodsID	退货单明细ID
        ColorID			色码
        Size			表码
        Long			长短
        Quantity		数量
        Taxrate			税率
        SNo			SNO

        Supply
        供应商资料表
        主键
        Supply_No
        字段
        Supply_No		供应商编号
        Supply_Name		供应商名称

        Customer
        客户资料表
        主键：Customer_ID
        字段：
        Customer_ID	客户编码
        Customer_Name	客户名称
         */
        private void GetBillData(string tbBillData)
        {
            // Creates tbBillData with SELECT ... INTO, so the name must not already exist; the
            // filter text and lstPs are built together because the text names the parameters.
            List<IDataParameter> lstPs = new List<IDataParameter>();

            string filter = GetOtherFilterString(ref lstPs);

            DataAccess.CommandStruct cst;

            // Vertical mode emits one statement per size column in a single batch: with 4 sizes,
            // S1 creates the table and S2, S3 and S4 are appended, each row carrying its tag and
            // that column's sum.
            if (_IsVertical)
            {
                sb.Length = 0;
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // Only the first pass creates the table; every later pass inserts rows with
                    // the same column list into it.
                    if (i > 1)
                    {
                        sb.AppendLine("insert into " + tbBillData);
                    }

                    sb.AppendLine("SELECT a.DealereturnID,a.Manual_ID,a.Return_Date,a.Input_Date,a.Customer_ID,a.Supply_No,a.Purchase_ID,a.RenoticeID");
                    sb.AppendLine(",a.Posted,a.[postedDate],a.Operator ,a.Postuser");
                    // Remark is cast to VarChar(200) here and grouped by that same cast, as SQL
                    // Server requires.
                    sb.AppendLine(",CAST(rig.UserName AS VarChar(200)) AS OperatorUserName,CAST(A.Remark AS VarChar(200)) AS Remark, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate ");
                    sb.AppendLine(",CAST(r.UserName AS VarChar(200)) AS PostUserName");
                    sb.AppendLine(",b.Goods_no,b.UnitPrice AS Price,C.[ColorID],C.[Long]");

                    // Casting the tag to VARCHAR(5) sets the column width on the first pass,
                    // leaving room for tags like 'S12' in later inserts.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());

                    // INTO must come after the select list and before FROM, so it is written here
                    // and only when i is 1.
                    if (i == 1)
                    {
                        sb.AppendLine("into " + tbBillData);
                    }

                    sb.AppendLine("FROM Dealereturn a ");
                    sb.AppendLine("INNER JOIN DealereturnGoods b ON a.DealereturnID=b.DealereturnID");
                    sb.AppendLine("INNER JOIN DealereturnDetail c on b.DealereturnGoodsID=c.DealereturnGoodsID");
                    sb.AppendLine("LEFT JOIN [Right] rig on rig.UserNo=a.Operator");
                    sb.AppendLine("LEFT JOIN [Right] r on r.UserNo=a.Postuser");
                    // Only Dealereturn rows with Type 2 are read.
                    sb.AppendLine("where a.Type=2");
                    // Customer and goods conditions are always added; the customer key here is the
                    // bill's Customer_ID.
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    if (!string.IsNullOrEmpty(tbSupplyFilter))
                    {
                        sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Supply_No) \n", tbSupplyFilter);
                    }
                    // AND clauses from OtherFilter, or an empty line when there are none.
                    sb.AppendLine(filter);
                    // Every non-aggregated select expression must appear here in the same form,
                    // including the Remark cast and both user names.
                    sb.AppendLine("group by a.DealereturnID,a.Manual_ID,a.Return_Date,a.Input_Date,a.Customer_ID,a.Supply_No,a.Purchase_ID,a.RenoticeID");
                    sb.AppendLine(",a.Posted,a.[postedDate],a.Operator ,a.Postuser,rig.UserName,r.UserName,CAST(A.Remark AS VarChar(200)), JiZhang,JiZhangOperator,JiZhangDate  ");
                    sb.AppendLine(",b.Goods_no,b.UnitPrice,C.[ColorID],C.[Long]");
                    // Skips sizes whose total is zero, so a line returned only in S3 gives one
                    // vertical row.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());
                }
            }
            else
            {
                sb.Length = 0;

                // Horizontal mode runs one statement with each size kept as its own column taken
                // from DealereturnDetail plus a total Quantity; without a HAVING clause, lines
                // totalling zero remain.
                sb.AppendLine("SELECT a.DealereturnID,a.Manual_ID,a.Return_Date,a.Input_Date,a.Customer_ID,a.Supply_No,a.Purchase_ID,a.RenoticeID");
                sb.AppendLine(",a.Posted,a.[postedDate],a.Operator ,a.Postuser");
                sb.AppendLine(",CAST(rig.UserName AS VarChar(200)) AS OperatorUserName");
                sb.AppendLine(",CAST(r.UserName AS VarChar(200)) AS PostUserName, CAST(A.Remark AS VarChar(200)) AS Remark , isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                sb.AppendLine(",b.Goods_no,b.UnitPrice AS Price,C.[ColorID],C.[Long]");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM Dealereturn a ");
                sb.AppendLine("INNER JOIN DealereturnGoods b ON a.DealereturnID=b.DealereturnID");
                sb.AppendLine("INNER JOIN DealereturnDetail c on b.DealereturnGoodsID=c.DealereturnGoodsID");
                sb.AppendLine("LEFT JOIN [Right] rig on rig.UserNo=a.Operator");
                sb.AppendLine("LEFT JOIN [Right] r on r.UserNo=a.Postuser");
                sb.AppendLine("where a.Type=2");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                if (!string.IsNullOrEmpty(tbSupplyFilter))
                {
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Supply_No) \n", tbSupplyFilter);
                }
                sb.AppendLine(filter);
                sb.AppendLine("group by a.DealereturnID,a.Manual_ID,a.Return_Date,a.Input_Date,a.Customer_ID,a.Supply_No,a.Purchase_ID,a.RenoticeID");
                sb.AppendLine(",a.Posted,a.[postedDate],a.Operator ,a.Postuser,rig.UserName,r.UserName,CAST(A.Remark AS VarChar(200)), JiZhang,JiZhangOperator,JiZhangDate ");
                sb.AppendLine(",b.Goods_no,b.UnitPrice ,C.[ColorID],C.[Long]");
            }

            // The filter text refers to @DateBegin and the other names, so the matching parameters
            // are attached here.
            cst = new DataAccess.CommandStruct();
            cst.CommandText = sb.ToString();
            cst.Parameters = lstPs.ToArray();
            cst.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cst);
        }

        /// <summary>
        /// Reads the bill table through the caller's output list, writes the result into a second
        /// work table, and returns the DataSet that Generic.BuildPageDataTable builds from it.
        /// </summary>
        private DataSet GetResult(string tbBillData)
        {
            string OutItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;

            // The size placeholder changes the query only when the output list contains it.
            if (OutItem.Contains("#尺码#"))
            {
                if (_IsVertical)
                {
                    // Vertical mode turns size into a row value from vGoodsSize, grouped by size
                    // and sorted by DisplayIndex; the comma-prefixed append relies on a non-empty
                    // GroupItem or OrderItem already starting with its keyword.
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
                    // Horizontal mode replaces the placeholder with the per-size columns of the
                    // bill table, alias a.
                    OutItem = OutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                }
            }


            string tbWork = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" select " + OutItem);
            sb.AppendLine(" into " + tbWork);
            sb.AppendFormat(" from {0} a \n", tbBillData);
            // Inner joins remove bill rows lacking a matching goods, colour, supplier or customer
            // row; G, vgc, s and ct are the aliases OutItem may use.
            sb.AppendLine("inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine("inner join Supply s on s.Supply_No=a.Supply_No");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");

            // vgz and bc are joined only in vertical mode, matching the grouping added above;
            // vgz.FieldName pairs with the 'S1'..'Sn' tag from GetBillData.
            if (_IsVertical)
            {
                string tbBarcode = Generic.GetBarcodeTable2(da, tbBillData);
                sb.AppendLine("LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
                sb.AppendFormat("LEFT JOIN {0} bc ON a.Goods_No = bc.Goods_No AND a.ColorID = bc.ColorID AND a.[Long] = bc.[Long] AND vgz.Size = bc.Size ", tbBarcode);
            }

            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);
            da.ExecuteNonQuery(sb.ToString());

            // The returned DataSet comes from the work table; pssOpenData adds the SizeClass table
            // to it afterwards.
            DataSet dataSet = Generic.BuildPageDataTable(da, tbWork);
            return dataSet;
        }

        /// <summary>
        /// Turns OtherFilter rows into AND clauses plus parameters; IDs are compared in lower case,
        /// and unknown IDs, IsVertical among them, are ignored.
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
                        // Both date bounds are inclusive; DateTime.Parse throws FormatException on
                        // text it cannot read, which ends the report.
                        sbFilter.AppendLine("     AND a.Return_Date >= @DateBegin");
                        IDataParameter pDriBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        pDriBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(pDriBegin);
                        break;
                    case "dateend":
                        sbFilter.AppendLine("     AND a.Return_Date <= @DateEnd");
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
                        // Contains match: Data 'R05' becomes '%R05%' and matches any DealereturnID
                        // containing R05.
                        sbFilter.AppendLine("     AND a.DealereturnID LIKE @BillID");
                        IDataParameter pBillID = da.AddParameter("@BillID", DataAccess.DataType.String);
                        pBillID.Value = "%" + strData + "%";
                        lstPs.Add(pBillID);
                        break;
                    case "posted":
                        // ISNULL makes a null Posted count as 0, so Data '0' includes those bills;
                        // int.Parse throws on non-numeric text.
                        sbFilter.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter pPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        pPosted.Value = int.Parse(strData);
                        lstPs.Add(pPosted);
                        break;
                    case "operator":
                        // Empty Data gives '%%', which after ISNULL matches every bill, even those
                        // without an operator.
                        sbFilter.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter pOperator = da.AddParameter("@Operator", DataAccess.DataType.String);
                        pOperator.Value = "%" + strData + "%";
                        lstPs.Add(pOperator);
                        break;
                    default:
                        break;
                }
            }

            // Each line begins with AND and ends with a newline, so the result can be appended
            // straight after the where clause.
            return sbFilter.ToString();
        }

        #endregion
    }
}
