/*
 * Builds a transfer summary report from Delivery rows of Type 3. Calculate opens one held database
 * connection and turns the condition DataSet into warehouse and goods filter tables. GetBillData
 * then fills a temp table with quantities grouped per bill, goods, colour and length. GetResult
 * selects the caller's OutItem columns, grouping and order from that table, joined to goods,
 * warehouse, cost and, in vertical mode, barcode data. Sizes come out either as one column per
 * size or, when the OtherFilter IsVertical row is "1", as one row per size; UserNo and DsCondition
 * must be set before Calculate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dorvitec.DB;
using System.Data;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 调拨汇总表
    /// </summary>
    public class Rpt_Warehouse_Delivery3
    {
        
        /// <summary>
        /// When true, each size column S1..Sn becomes its own row with a Size label and a Quantity;
        /// otherwise one row carries every size column plus a total.
        /// </summary>
        bool IsVerticalSize = false;

        /// <summary>
        /// Shared by GetBillData and GetResult, each of which clears it with Length = 0 before
        /// building its own SQL text.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Read for the tables InWarehouseFilter, OutWarehouseFilter, GoodsFilter, OtherFilter and
        /// OutItem; only OutItem is read without a Contains check.
        /// </summary>
        private DataSet _DsCondition;

        /// <summary>
        /// Passed to the out-warehouse and goods filter builders so they are limited by this user's
        /// rights; the in-warehouse filter is built with an empty user.
        /// </summary>
        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// Names of temp filter tables, each holding the allowed keys in an ID column that the
        /// Exists clauses in GetBillData test against.
        /// </summary>
        string tbInWarehouseFilter;

        string tbOutWarehouseFilter;
        //货号过滤临时表.
        string tbGoodsFilter;

        /// <summary>
        /// Read here at construction and read again in InitData, so a change in the maximum between
        /// the two is picked up.
        /// </summary>
        int intSizeCount = Generic.GetMaxSizeCount();

        /// <summary>
        /// Supplies the select list, GROUP BY and ORDER BY text that GetResult uses.
        /// </summary>
        OutItemHelper outItemHelper;

        DataAccess da;

        /// <summary>
        /// 初始化DataAccess.
        /// </summary>
        void InitAccess()
        {
            // Runs once per instance; with ManualConnection set, every statement in this report
            // runs on the same open connection until pssOpenData closes it.
            if (da == null)
            {
                da = new DataAccess();

                da.ManualConnection = true;

                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
        }

        void InitData()
        {
            InitAccess();

            intSizeCount = Generic.GetMaxSizeCount();
            // When no filter table is supplied, null is passed and the filter builder decides the
            // allowed set from rights alone.
            if (_DsCondition.Tables.Contains("InWarehouseFilter"))
            {
                tbInWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["InWarehouseFilter"], "");
            }
            else
            {
                tbInWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null,"");
            }
            // Indexes the ID column so the Exists lookups per Delivery row in GetBillData can seek
            // instead of scanning the filter table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbInWarehouseFilter));
            
            if (_DsCondition.Tables.Contains("OutWarehouseFilter"))
            {
                tbOutWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["OutWarehouseFilter"], _UserNo);
            }
            else
            {
                tbOutWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbOutWarehouseFilter));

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
                DataTable dataTable = _DsCondition.Tables["OtherFilter"];

                // Only a row whose Data is exactly "1" switches to vertical mode; a missing row or
                // any other value leaves the current setting.
                DataRow[] drs = dataTable.Select("ID = 'IsVertical'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString() == "1")
                        IsVerticalSize = true;
                }
            }
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Public entry point: filters and the connection are prepared first, then the report is
        /// built and returned.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        DataSet pssOpenData()
        {
            // GetBillData creates this table with SELECT INTO, so the name must not exist yet.
            string tbBillData = Generic.GetTmpTableName();

            GetBillData(tbBillData);

            DataSet ds = GetResult(tbBillData);
            // A size table for the filtered goods is sent back beside the report under the name
            // SizeClass.
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);

            // A DataTable can belong to only one DataSet, so it is detached from any set it came
            // in before Tables.Add, which would otherwise throw.
            if (dtSizeClass.DataSet != null)
                dtSizeClass.DataSet.Tables.Remove(dtSizeClass);

            dtSizeClass.TableName = "SizeClass";

            ds.Tables.Add(dtSizeClass);

            // Ends the connection held since InitAccess; no temp table is read after this point.
            da.Close();
            da.ManualConnection = false;
            // Marks every row unchanged so the caller sees no pending changes in the returned set.
            ds.AcceptChanges();
            return ds;
        }

        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();

            // Built before sb is cleared below; GetOtherFilterString uses its own local builder,
            // so it does not touch the shared one.
            string strFilter = GetOtherFilterString(ref lstPs);

            sb.Length = 0;
            DataAccess.CommandStruct cmd;

            if (IsVerticalSize)
            {
                // Builds one statement per size column. For example, with intSizeCount = 3, S1
                // creates the table with SELECT INTO and S2 and S3 append with INSERT, labelled
                // 'S2' and 'S3'.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (i > 1)
                    {
                        // The INSERT has no column list, so every pass must keep the same select
                        // list and column order as the first pass.
                        sb.AppendLine("insert into " + tbBillData);
                    }

                    sb.AppendLine(@"select A.DeliveryID, A.Manual_ID, A.Delivery_Date,A.Warehouse_No,A.ToWarehouse_No");
                    sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long],b.Discount");
                    sb.AppendLine(",g.UnitPrice AS DpPrice,b.[UnitPrice] ,b.[BalancePrice],P.CostPrice ,b.CompanyCostPrice,b.[NotTaxPrice],b.TaxRate ");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,u.UserName AS OperatorName ,a.DeliveryUserNo,a.ScanUserNo");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark, u2.UserName AS PostUserName, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                    // The label is the size column's name, which GetResult later matches against
                    // vGoodsSize.FieldName to get the real size and its display order.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());
                    if (i == 1)
                    {
                        sb.AppendLine("into " + tbBillData);
                    }

                    sb.AppendLine("FROM Delivery a ");
                    sb.AppendLine("INNER JOIN DeliveryGoods b ON a.DeliveryID=b.DeliveryID");
                    sb.AppendLine("INNER JOIN DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
                    sb.AppendLine("Left JOIN [Right] u on a.Operator=u.UserNo");
                    sb.AppendLine("Left JOIN [Right] u2 on a.Postuser=u2.UserNo");
                    sb.AppendLine("Left JOIN Goods g on b.Goods_no=g.Goods_no");
                    sb.AppendLine("Left JOIN vPlan P on P.Goods_no=b.Goods_no");
                    sb.AppendLine("where Type=3");
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.ToWarehouse_No) \n", tbInWarehouseFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbOutWarehouseFilter);
                    sb.AppendLine(strFilter);
                    sb.AppendLine("group by A.DeliveryID, A.Manual_ID, A.Delivery_Date,A.Warehouse_No,A.ToWarehouse_No");
                    sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long],b.Discount");
                    sb.AppendLine(",g.UnitPrice,b.[UnitPrice] ,b.[BalancePrice],P.CostPrice ,b.CompanyCostPrice,b.[NotTaxPrice],b.TaxRate");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,u.UserName,a.DeliveryUserNo,a.ScanUserNo,CAST(a.Remark AS varChar(200)),u2.UserName");
                    sb.AppendLine(" ,JiZhang,JiZhangOperator,JiZhangDate");
                    // Drops sizes with no net quantity for a group, so a goods item with only S1
                    // and S2 filled yields no S3 row.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());
                }
            }
            else
            {
                sb.AppendLine(@"select A.DeliveryID, A.Manual_ID, A.Delivery_Date,A.Warehouse_No,A.ToWarehouse_No");
                sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long],b.Discount");
                sb.AppendLine(",g.UnitPrice AS DpPrice,b.[UnitPrice] ,b.[BalancePrice],P.CostPrice ,b.CompanyCostPrice,b.[NotTaxPrice],b.TaxRate ");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,u.UserName AS OperatorName ,a.DeliveryUserNo,a.ScanUserNo");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark,u2.UserName AS PostUserName, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                // Keeps one summed column per size, with Quantity as the total over all size
                // columns, all written in a single SELECT INTO.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);

                sb.AppendLine("FROM Delivery a ");
                sb.AppendLine("INNER JOIN DeliveryGoods b ON a.DeliveryID=b.DeliveryID");
                sb.AppendLine("INNER JOIN DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
                sb.AppendLine("Left JOIN [Right] u on a.Operator=u.UserNo");
                sb.AppendLine("Left JOIN [Right] u2 on a.Postuser=u2.UserNo");
                sb.AppendLine("Left JOIN Goods g on b.Goods_no=g.Goods_no");
                sb.AppendLine("Left JOIN vPlan P on P.Goods_no=b.Goods_no");
                sb.AppendLine("where Type=3");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.ToWarehouse_No) \n", tbInWarehouseFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbOutWarehouseFilter);
                sb.AppendLine(strFilter);
                sb.AppendLine("group by A.DeliveryID, A.Manual_ID, A.Delivery_Date,A.Warehouse_No,A.ToWarehouse_No");
                sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long],b.Discount");
                sb.AppendLine(",g.UnitPrice,b.[UnitPrice] ,b.[BalancePrice],P.CostPrice ,b.CompanyCostPrice,b.[NotTaxPrice],b.TaxRate");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,u.UserName,u2.UserName,a.DeliveryUserNo,a.ScanUserNo,CAST(a.Remark AS varChar(200))");
                sb.AppendLine(" ,JiZhang,JiZhangOperator,JiZhangDate");
            }

            cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sb.ToString();
            // The parameters come only from the OtherFilter rows; both branches put strFilter into
            // the SQL, so the vertical branch repeats the same parameter names in each of its
            // statements.
            cmd.Parameters = lstPs.ToArray();
            cmd.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cmd);
        }

        DataSet GetResult(string tbBillData)
        {
            string fields = outItemHelper.OutItem;
            string group = outItemHelper.GroupItem;
            string order = outItemHelper.OrderItem;

            // The size placeholder is only expanded when the caller asked for sizes in the output
            // items.
            if (fields.Contains("#尺码#"))
            {
                if (IsVerticalSize)
                {
                    fields = fields.Replace("#尺码#", "vgz.Size AS 尺码");
                    // The group and order texts are taken to already start with their GROUP BY or
                    // ORDER BY keyword; for example, "GROUP BY G.Goods_No" becomes "GROUP BY
                    // G.Goods_No, vgz.Size, vgz.DisplayIndex".
                    if (group.Length > 0)
                    {
                        // DisplayIndex is grouped as well because the ORDER BY below sorts on it.
                        group += ", vgz.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        group = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    }

                    if (order.Length > 0)
                    {
                        order += ", vgz.DisplayIndex";
                    }
                    else
                    {
                        order = "ORDER BY vgz.DisplayIndex";
                    }
                    
                }
                else
                {
                    // Each size column is summed across the rows of the bill table, and the goods'
                    // size class rides along as an extra column.
                    fields = fields.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                    fields += " ,MIN(g.Size_Class) AS [__SizeClass__]";
                }
            }

            sb.Length = 0;
            sb.AppendLine(" select " + fields);
            sb.AppendFormat(" From {0} a \n", tbBillData);
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            // W is the warehouse in Warehouse_No, which GetBillData checked against the
            // out-warehouse filter; its Company_ID chooses the company cost plan row.
            sb.AppendLine(" inner join Warehouse W on W.Warehouse_No=a.Warehouse_No");
            // wOut is the warehouse in ToWarehouse_No, which GetBillData checked against the
            // in-warehouse filter.
            sb.AppendLine(" inner join Warehouse wOut on wOut.Warehouse_No=a.ToWarehouse_No");
            sb.AppendLine(" left join CompanyCostPlan cpyp ON cpyp.Company_ID = W.Company_ID AND cpyp.Goods_No = a.Goods_No");
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            // This join can match more than one DeliveryGoods row when a bill lists the same goods
            // more than once.
            sb.AppendLine(" left join DeliveryGoods b  on b.DeliveryID=a.DeliveryID and b.Goods_No=a.Goods_No");
            if (IsVerticalSize)
            {
                // Must come before the barcode join, which compares against vgz.Size.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
                //条码表补全.
                string tbBillWithSize = Generic.GetTmpTableName();
                // Collects goods, colour, length and real size for each bill row so the barcode
                // lookup can work from them.
                da.ExecuteNonQuery(string.Format("SELECT  A.Goods_No,A.ColorID,A.Long,vgz.Size INTO [{0}]  FROM [{1}] A LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size", tbBillWithSize, tbBillData));
                string tbBarcode = Generic.GetBarcodeTable(da, tbBillWithSize);
                // Matches a barcode on all four keys; rows with no barcode keep null barcode
                // columns because the join is LEFT.
                sb.AppendLine("LEFT  JOIN [" + tbBarcode + "] bc ON A.Goods_No = bc.Goods_No AND A.ColorID = bc.ColorID ");
                sb.AppendLine("           AND A.Long = bc.Long AND vgz.Size = bc.Size");
            }
            sb.AppendLine(" left join Delivery de on de.DeliveryID=a.DeliveryID ");
            // Group and order are appended after every join so they may refer to any joined alias.
            sb.AppendLine(group);

            sb.AppendLine(order);
            return da.ExecuteQueryDataSet(sb.ToString());
        }

        string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // Returns an empty string, which adds nothing to the WHERE clause, when no OtherFilter
            // table was sent.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
                return "";
            StringBuilder sb = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];

            foreach (DataRow dr in dt.Rows)
            {
                string strData = dr["Data"].ToString();
                // IDs are matched in lower case, so "DateBegin" and "datebegin" both work; rows
                // with any other ID, such as IsVertical, add nothing.
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":

                        sb.AppendLine("     AND a.Delivery_Date >= @DateBegin");

                        IDataParameter sqlPs101 = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws FormatException on text that is not a date, which
                        // stops the whole report.
                        sqlPs101.Value = DateTime.Parse(strData);
                        lstPs.Add(sqlPs101);

                        break;

                    case "dateend":
                        sb.AppendLine("     AND a.Delivery_Date <= @DateEnd");

                        IDataParameter sqlPs102 = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        sqlPs102.Value = DateTime.Parse(strData);
                        lstPs.Add(sqlPs102);

                        break;

                    case "postdatebegin":

                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");

                        IDataParameter sqlPs103 = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        sqlPs103.Value = DateTime.Parse(strData);
                        lstPs.Add(sqlPs103);

                        break;

                    case "postdateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");

                        IDataParameter sqlPs104 = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        sqlPs104.Value = DateTime.Parse(strData);
                        lstPs.Add(sqlPs104);

                        break;

                    case "inputdatebegin":

                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");

                        IDataParameter sqlPs105 = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        sqlPs105.Value = DateTime.Parse(strData);
                        lstPs.Add(sqlPs105);

                        break;

                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");

                        IDataParameter sqlPs106 = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        sqlPs106.Value = DateTime.Parse(strData);
                        lstPs.Add(sqlPs106);

                        break;

                    case "billid":

                        sb.AppendLine("     AND a.DeliveryID LIKE @BillID");

                        IDataParameter sqlPs7 = da.AddParameter("@BillID", DataAccess.DataType.String);
                        // Wraps the text for a contains match: "D01" becomes "%D01%".
                        sqlPs7.Value = '%' + strData + '%';
                        lstPs.Add(sqlPs7);

                        break;
                    case "posted":
                        // ISNULL makes a null Posted count as 0, so filtering on 0 also returns
                        // bills whose Posted is not set.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");

                        IDataParameter sqlPs8 = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        // int.Parse throws on text that is not a whole number.
                        sqlPs8.Value = int.Parse(strData);
                        lstPs.Add(sqlPs8);

                        break;

                    case "postuser":
                        // ISNULL turns a null PostUser into an empty string, so a filter of ""
                        // still matches bills that have no post user.
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");

                        IDataParameter sqlPs9 = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        sqlPs9.Value = '%' + strData + '%';
                        lstPs.Add(sqlPs9);

                        break;

                    case "operator":
                        sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");

                        IDataParameter sqlPs10 = da.AddParameter("@Operator", DataAccess.DataType.String);
                        sqlPs10.Value = '%' + strData + '%';
                        lstPs.Add(sqlPs10);

                        break;
                }
            }

            return sb.ToString();
        }
    }
}
