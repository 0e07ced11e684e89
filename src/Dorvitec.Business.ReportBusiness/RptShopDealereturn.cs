/*
 * Builds a dealer-return report as a DataSet from a condition DataSet and a user number, both of
 * which must be set before Calculate is called. Calculate first runs InitData, which opens a
 * connection held across all later queries and resolves the customer, goods and warehouse filter
 * tables, the IsVertical flag and the output-column settings. pssOpenData then fills one table
 * with grouped return lines (GetBillData), projects it through the configured columns into a
 * second table (GetResult) and adds a size table. The shared StringBuilder sb is cleared before
 * each SQL text is built. GetOtherFilterString turns OtherFilter rows into parameterized WHERE
 * clauses.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using Dorvitec.DB;
namespace Dorvitec.Business.ReportBusiness
{
    public class RptShopDealereturn
    {
        /// <summary>
        /// Reused for every SQL text this class builds; each builder resets Length to 0 first, so
        /// texts never run into one another.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        DataSet _DsCondition;
        string _UserNo;
        /// <summary>
        /// Stays false unless OtherFilter holds an IsVertical row; it switches both the bill query
        /// and the result projection between one row per size and one column per size.
        /// </summary>
        bool _IsVertical = false;
        string tbCustomerFilter;
        string tbGoodsFilter;
        string tbWarehouseFilter;
        /// <summary>
        /// Created in InitData with ManualConnection set, so every query in one Calculate call runs
        /// on the same open connection until pssOpenData closes it.
        /// </summary>
        DataAccess da;
        OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Read once when the object is built; it sets how many size columns S1..Sn are summed or
        /// unpivoted.
        /// </summary>
        int intSizeCount = Generic.GetMaxSizeCount();

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Every filter table name comes from Generic with the data access object, so the
        /// connection must be open before these calls.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // When a filter table is absent, null is passed instead, and Generic builds the filter
            // from the user's rights alone.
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

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, string.Empty);
            }

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // Only the first matching row is read; its Data value becomes the vertical flag.
                var vertical = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
                if (vertical.Length != 0)
                {
                    _IsVertical = DataConvert.ToBool(vertical[0]["Data"]);
                }
            }

            // Unlike the filter tables, OutItem is read without a Contains check.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// InitData must run first, because pssOpenData depends on the connection and filter names
        /// it sets.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }


        private DataSet pssOpenData()
        {
            string tbDealerReturn = Generic.GetTmpTableName();
            string tbDealerReturnShow = Generic.GetTmpTableName();
            string tbDealerReturnResult = Generic.GetTmpTableName();

            // GetResult reads the table GetBillData filled, so the two must run in this order.
            GetBillData(tbDealerReturn);
            DataSet dsResult = GetResult(tbDealerReturn);
            DataTable tbSizeRange = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, and Tables.Add throws if it already has
            // one, so it is detached first.
            if (tbSizeRange.DataSet != null)
                tbSizeRange.DataSet.Tables.Remove(tbSizeRange);
            tbSizeRange.TableName = "SizeClass";
            dsResult.Tables.Add(tbSizeRange);
            // The report is complete, so the held connection is closed and the access object goes
            // back to opening connections per call.
            da.Close();
            da.ManualConnection = false;
            // Marks every row as unchanged, so callers see no pending edits.
            dsResult.AcceptChanges();
            return dsResult;
        }

        /// <summary>
        /// 取得基础数据
        /// </summary>
        /// <param name="tbBillData">数据表</param>
        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Built before sb is reset; it uses its own builder and fills lstPs with the
            // parameters its clauses name.
            string otherFilter = GetOtherFilterString(ref lstPs);

            // Vertical mode unpivots sizes: each size column becomes its own row, with a Size
            // label and that column's quantity.
            if (_IsVertical)//纵向
            {
                sb.Length = 0;
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // The whole loop makes one batch. With intSizeCount = 3, pass 1 is SELECT …
                    // INTO the table, and passes 2 and 3 are INSERT INTO it followed by SELECT,
                    // each labelled 'S2' or 'S3' with that size's sum.
                    if (i > 1)
                    {
                        sb.AppendLine("insert into " + tbBillData);
                    }
                    sb.AppendLine("select a.DealereturnID,a.Manual_ID,a.[Return_Date],a.Customer_ID,a.Warehouse_No");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                    sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                    sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");
                    // The first SELECT INTO fixes the column type, so VARCHAR(5) leaves room for
                    // later labels such as 'S12'.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());
                    if (i == 1)
                    {
                        sb.AppendLine("into " + tbBillData);
                    }
                    sb.AppendLine("FROM Dealereturn a ");
                    sb.AppendLine("INNER JOIN DealereturnGoods b ON a.DealereturnID=b.DealereturnID");
                    sb.AppendLine("INNER JOIN DealereturnDetail c on b.DealereturnGoodsID=c.DealereturnGoodsID");
                    sb.AppendLine("where Type=1");
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    if (!string.IsNullOrEmpty(tbWarehouseFilter))
                    {
                        sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
                    }
                    // The same filter text, and so the same parameter names, repeat in every pass;
                    // one parameter list serves the whole batch.
                    sb.AppendLine(otherFilter);
                    sb.AppendLine("group by a.DealereturnID,a.Manual_ID,a.[Return_Date],a.Customer_ID,a.Warehouse_No");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)),JiZhang,JiZhangOperator,JiZhangDate ");
                    sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                    sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");
                    // Drops rows whose sum for this size is zero, so a line gets rows only for the
                    // sizes it actually has.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());
                }
            }
            else
            {
                // Horizontal mode keeps one row per group with every size column, plus a Quantity
                // equal to their total.
                sb.Length = 0;
                sb.AppendLine("select a.DealereturnID,a.Manual_ID,a.[Return_Date],a.Customer_ID,a.Warehouse_No");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "")); // 行转列时多行相加
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM Dealereturn a ");
                sb.AppendLine("INNER JOIN DealereturnGoods b ON a.DealereturnID=b.DealereturnID");
                sb.AppendLine("INNER JOIN DealereturnDetail c on b.DealereturnGoodsID=c.DealereturnGoodsID");
                sb.AppendLine("where Type=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                if (!string.IsNullOrEmpty(tbWarehouseFilter))
                {
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
                }
                sb.AppendLine(otherFilter);
                sb.AppendLine("group by a.DealereturnID,a.Manual_ID,a.[Return_Date],a.Customer_ID,a.Warehouse_No");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)),JiZhang,JiZhangOperator,JiZhangDate ");
                sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");
            }
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            // Runs the single batch that creates and fills tbBillData for either mode.
            da.ExecuteNonQuery(cs);
        }

        // 生成展示数据
        private DataSet GetResult(string tbBillData)
        {
            // 处理自定义列
            string outItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;

            // #尺码# marks where size output goes in the configured column list.
            if (outItem.Contains("#尺码#"))
            {
                if (_IsVertical)
                {
                    outItem = outItem.Replace("#尺码#", "vgz.Size AS 尺码");
                    // A non-empty groupItem already begins with GROUP BY, so only the size fields
                    // are appended. Otherwise the clause is created here, and ORDER BY is handled
                    // the same way.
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
                        // Ordering by DisplayIndex puts size rows in the sequence the size view
                        // defines, not in the text order of the labels.
                        orderItem += ", vgz.DisplayIndex";
                    }
                    else
                    {
                        orderItem = "ORDER BY vgz.DisplayIndex";
                    }
                }
                else
                {
                    // Horizontal output sums each size column from the bill table (alias a), one
                    // result column per size.
                    outItem = outItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                }
            }

            // 涉及到金额的要考虑计算方式
            string tbPrice = string.Empty;
            // Retail price or amount columns need each customer's retail price, so UnitPrice in
            // the bill table is overwritten before the projection.
            if (outItem.Contains("零售价") || outItem.Contains("零售额"))
            {
                PriceHelper ph = new PriceHelper(da);
                ph.GetCustomerGoodsRetailPrice(tbCustomerFilter, "ID", tbGoodsFilter, "ID", ref tbPrice);
                sb.Length = 0;
                sb.AppendLine("UPDATE A SET UnitPrice=B.Price FROM ");
                // The LEFT JOIN sets UnitPrice to NULL for any line whose customer and goods pair
                // has no row in the price table.
                sb.AppendFormat("{0} A LEFT JOIN {1} B ON A.Customer_ID=B.Customer_ID AND A.Goods_No=B.Goods_No",
                    tbBillData, tbPrice);

                da.ExecuteNonQuery(sb.ToString());
            }
            string tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(";WITH cteCost ");
            sb.AppendLine("AS (");
            // ISNULL makes CostPrice count whichever parts exist. Rows (10, NULL) and (5, 3) give
            // CostPrice 15 + 3 = 18, while the separate sums stay NULL only when every value is
            // NULL.
            sb.AppendLine("  SELECT M.Goods_No, SUM(ISNULL(M.MachiningPrice,0)) + SUM(ISNULL(M.MaterialPrice,0)) AS CostPrice,SUM(M.MachiningPrice) AS MachiningPrice,SUM(M.MaterialPrice) AS MaterialPrice ");
            sb.AppendLine("  FROM [Plan] M ");
            // Limits the cost sums to goods that appear in the bill data.
            sb.AppendLine("  WHERE EXISTS(SELECT 1 FROM " + tbBillData + " N WHERE M.Goods_No = N.Goods_No )");
            sb.AppendLine("  GROUP BY M.Goods_No");
            sb.AppendLine(")");
            sb.AppendLine(" select " + outItem);
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" from {0} a \n", tbBillData);
            // These inner joins drop bill rows that have no matching goods, colour, warehouse,
            // customer or vGoodsDpPrice row.
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine(" inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine(" inner join vGoodsDpPrice vdp on vdp.Customer_ID=a.Customer_ID and vdp.Goods_No=a.Goods_No");
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            sb.AppendLine(" LEFT JOIN [right] ou ON a.operator=ou.userNo");
            sb.AppendLine(" LEFT JOIN [right] pu ON a.postuser=pu.userNo");
            sb.AppendLine(" LEFT JOIN cteCost co ON a.Goods_No = co.Goods_No ");
            sb.AppendLine(" LEFT JOIN DealereturnGoods b ON a.DealereturnID=b.DealereturnID and  a.Goods_No = b.Goods_No");
            if (_IsVertical)
            {
                // Maps the stored label such as 'S2' to the goods' real size through FieldName.
                // The bc join below uses vgz.Size, so this join must come first.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
                string tbTemp = Generic.GetTmpTableName();
                // Builds a goods, colour, length and size list from the bill data so Generic can
                // produce a barcode table for exactly these combinations.
                da.ExecuteNonQuery(string.Format("SELECT  A.Goods_No,A.ColorID,A.Long,vgz.Size INTO [{0}]  FROM [{1}] A " +
                    "LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size", tbTemp, tbBillData));
                string tbBarcodeTemp = Generic.GetBarcodeTable(da, tbTemp);
                sb.AppendLine("      LEFT  JOIN [" + tbBarcodeTemp + "] bc ON A.Goods_No = bc.Goods_No AND A.ColorID = bc.ColorID ");
                sb.AppendLine("             AND A.Long = bc.Long AND vgz.Size = bc.Size");
            }
            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);
            // Creates tbResult from the projection, and its rows are then read back through
            // Generic.BuildPageDataTable.
            da.ExecuteNonQuery(sb.ToString());
            DataSet ds = Generic.BuildPageDataTable(da, tbResult);
            return ds;
        }

        /// <summary>
        /// 取得其他的过滤条件
        /// </summary>
        /// <returns>其他的过滤条件字符串</returns>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // With no OtherFilter table, no clauses are added and lstPs stays empty.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }

            StringBuilder strRet = new StringBuilder();
            IDataParameter parm;
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                string sData = dr["Data"].ToString();
                // IDs are compared in lower case. Rows with other IDs, such as IsVertical, add
                // nothing.
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        strRet.AppendLine("     AND a.Return_Date >= @DateBegin");
                        parm = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws on text it cannot read as a date, which stops the
                        // whole report before any query runs.
                        parm.Value = DateTime.Parse(sData);
                        lstPs.Add(parm);
                        break;
                    case "dateend":
                        strRet.AppendLine("     AND a.Return_Date <= @DateEnd");
                        parm = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        parm.Value = DateTime.Parse(sData);
                        lstPs.Add(parm);
                        break;
                    case "posteddatebegin":
                        strRet.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        parm = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        parm.Value = DateTime.Parse(sData);
                        lstPs.Add(parm);
                        break;
                    case "posteddateend":
                        strRet.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        parm = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        parm.Value = DateTime.Parse(sData);
                        lstPs.Add(parm);
                        break;
                    case "inputdatebegin":
                        strRet.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        parm = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        parm.Value = DateTime.Parse(sData);
                        lstPs.Add(parm);
                        break;
                    case "inputdateend":
                        strRet.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        parm = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        parm.Value = DateTime.Parse(sData);
                        lstPs.Add(parm);
                        break;
                    case "billid":
                        strRet.AppendLine("     AND a.DealereturnID LIKE @BillID");
                        parm = da.AddParameter("@BillID", DataAccess.DataType.String);
                        // Wrapping in % gives a contains match: "12" becomes "%12%", which matches
                        // any bill ID holding 12.
                        parm.Value = "%" + sData + "%";
                        lstPs.Add(parm);
                        break;
                    case "posted":
                        // ISNULL makes a NULL Posted equal 0, so a filter value of 0 also returns
                        // bills that were never marked.
                        strRet.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        parm = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        // int.Parse throws on non-numeric Data.
                        parm.Value = int.Parse(sData);
                        lstPs.Add(parm);
                        break;
                    case "postuser":
                        // ISNULL turns a NULL PostUser into an empty string, so the pattern "%%"
                        // from empty input still matches those rows.
                        strRet.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        parm = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        parm.Value = "%" + sData + "%";
                        lstPs.Add(parm);
                        break;
                    case "operator":
                        strRet.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        parm = da.AddParameter("@Operator", DataAccess.DataType.String);
                        parm.Value = "%" + sData + "%";
                        lstPs.Add(parm);
                        break;
                    case "flag":
                        strRet.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        parm = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        parm.Value = int.Parse(sData);
                        lstPs.Add(parm);
                        break;
                }
            }
            // Each clause starts with AND on its own line, so the text can follow the fixed WHERE
            // conditions directly.
            return strRet.ToString();
        }
    }
}
