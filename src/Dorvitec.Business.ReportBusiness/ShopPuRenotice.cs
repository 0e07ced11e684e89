/*
 * Builds a purchase-notice report for one user from the conditions in DsCondition. InitData opens
 * a connection that stays open through every query, builds customer, goods and supplier filter
 * temp tables, and reads the output settings. GetBillData then groups notice lines of Type 2 into
 * a temp table, with one row per size column in vertical mode or one row per line with the size
 * columns side by side. GetResult joins that table to customer, supplier, goods and color data
 * using the caller's select, group and order items. The size table for the filtered goods is added
 * to the returned DataSet as SizeClass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dorvitec.DB;
using System.Data;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptShopPuRenotice
    {
        /// <summary>
        /// Used only by the vertical branch of GetBillData, which appends every per-size statement
        /// to it without clearing it first.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Starts false and is switched on only by an isvertical row in OtherFilter, read in
        /// GetOtherFilterString; GetBillData and GetResult both branch on it.
        /// </summary>
        bool IsVerticalSize = false;
        /// <summary>
        /// Number of size columns S1..Sn, taken from Generic.GetMaxSizeCount in InitData; it sets
        /// how many per-size statements or columns are produced.
        /// </summary>
        private int intSizeCount = 0;
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Names of filter temp tables built by Generic from the user's rights; the bill query
        /// keeps only rows whose key is found in their ID column.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private string tbSupplyFilter;
        private DataAccess da;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Must run before any query. It sets ManualConnection and opens the connection, so every
        /// later statement runs on that same connection until pssOpenData closes it. When a filter
        /// table is absent from DsCondition, null is passed in its place and the filter is built
        /// from UserNo alone.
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
            intSizeCount = Generic.GetMaxSizeCount();

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column, which the EXISTS tests in GetBillData look up once for each
            // notice row.
            da.ExecuteNonQuery((string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter)));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));


            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbSupplyFilter));

            // Unlike the three filters, OutItem has no fallback, so DsCondition needs to carry
            // that table.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }


        /// <summary>
        /// Public entry point. DsCondition and UserNo must be assigned first, because InitData
        /// reads both.
        /// </summary>
        public DataSet Calculate()
        {
            this.InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            string tbBillData = Generic.GetTmpTableName();
            string tbResult = Generic.GetTmpTableName();

            // GetBillData has to fill tbBillData before GetResult reads from it.
            GetBillData(tbBillData);
            DataSet ds = GetResult(tbResult, tbBillData);

            //显示尺码组的全部尺码
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached from the set Generic
            // returned it in before it is added to the report set.
            if (dtSizeClass.DataSet != null) dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            ds.Tables.Add(dtSizeClass);

            // Closes the connection opened in InitData once all queries have run.
            da.Close();
            da.ManualConnection = false;

            // Marks every row Unchanged, so the caller gets the report with no pending row states.
            ds.AcceptChanges();
            return ds;
        }

        /*
        /// 合同单据(采购类型) 关联 采购通知单
        /// 
        /// PurenoticeID 采购通知单号
        /// Manual_ID 订货单号
        /// Goods_no 货号
        /// ColorID 颜色
        /// Long ID尺长0
        /// S1, S2 ,S3 ,S4 ,S5 ,S6...Sn （n自动按实际最大值计算ID)
        /// Esti_date 订货日期
        /// Customer_ID 客户
        /// Supply_no 供应商
        /// Purchase_ID 采购类型
        /// ReceiptMode 收货方式
        /// GoodsType 商品性质
        /// AddressID 送货地点编号
        /// Input_Date 输入日期
        /// PostedDate 过账日期
        /// Operator 业务员
        /// Postuser 过帐人员
        /// Remark 备注
        /// Quantity 数量
        /// */
        private void GetBillData(string tbBillData)
        {
            // Must run first. Besides building the extra AND clauses and their parameters, it is
            // what sets IsVerticalSize, which is tested on the next line.
            var sps = new List<IDataParameter>();
            string SQL_Where_Other = GetOtherFilterString(ref sps);

            if (IsVerticalSize)
            {
                // Vertical mode unpivots the size columns. For each i, the query sums column S{i}
                // per grouped line and tags the rows with Size 'S{i}'. With intSizeCount 3, the
                // batch is a SELECT INTO for S1 followed by INSERT INTO statements for S2 and S3,
                // all sent as one command that shares the parameters.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (i > 1)
                    {
                        sb.AppendLine("");
                        sb.AppendLine("insert into " + tbBillData);
                    }

                        sb.AppendLine(" SELECT a.PurenoticeID ,a.Manual_ID ,a.[Esti_date],a.Customer_ID,a.Supply_no ");
                        sb.AppendLine(" ,a.[Purchase_ID],a.[ReceiptMode],a.[GoodsType],a.[AddressID],a.Input_Date,a.[PostedDate],a.Operator,a.Postuser ");
                        sb.AppendLine(" ,CAST(a.Remark AS VarChar(200)) AS Remark ,b.Goods_no,c.[ColorID],c.[Long],b.[Price],b.[NotTaxPrice],b.[TaxRate]");
                        sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size\n", i.ToString());
                        sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());
                        // Only the first statement creates the table with INTO, because SELECT
                        // INTO fails when the target table already exists.
                        if (i == 1)
                        {
                            sb.AppendLine("into " + tbBillData);
                        }
                        sb.AppendLine("FROM Purenotice a ");
                        sb.AppendLine("INNER JOIN PurenoticeGoods b ON a.PurenoticeID=b.PurenoticeID");
                        sb.AppendLine("INNER JOIN PurenoticeDetail c on b.PurenoticeGoodsID=c.PurenoticeGoodsID");
                        sb.AppendLine("where a.Type=2");
                        sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                        sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                        sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Supply_No) \n", tbSupplyFilter);
                        // Adds the optional AND clauses; an empty string leaves the WHERE as it
                        // is.
                        sb.AppendLine(SQL_Where_Other);
                        sb.AppendLine("group by a.PurenoticeID ,a.Manual_ID ,a.[Esti_date],a.Customer_ID,a.Supply_no ");
                        sb.AppendLine(" ,a.[Purchase_ID],a.[ReceiptMode],a.[GoodsType],a.[AddressID],a.Input_Date,a.[PostedDate],a.Operator,a.Postuser");
                        sb.AppendLine(" ,CAST(a.Remark AS VarChar(200)),b.Goods_no,c.[ColorID],c.[Long],b.[Price],b.[NotTaxPrice],b.[TaxRate]");
                        // Drops rows whose size total is zero, so each line gets rows only for the
                        // sizes it has quantities in.
                        sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());


                }
                Dorvitec.DB.DataAccess.CommandStruct cs1 = new DataAccess.CommandStruct();
                cs1.CommandText = sb.ToString();
                cs1.Parameters = sps.ToArray();
                cs1.CommandType = CommandType.Text;
                da.ExecuteNonQuery(cs1);

            }
            else
            {
                // Horizontal mode uses one statement. {0} and {1} are built by SizeField from
                // intSizeCount for alias c., {2} is the new bill table, {3} to {5} are the filter
                // tables, and {6} holds the AND clauses from GetOtherFilterString.
                string str = @"SELECT a.PurenoticeID ,a.Manual_ID ,a.[Esti_date],a.Customer_ID,a.Supply_no
                    ,a.[Purchase_ID],a.[ReceiptMode],a.[GoodsType],a.[AddressID]
                    ,a.Input_Date,a.[PostedDate],a.Operator,a.Postuser
                    ,CAST(a.Remark AS VarChar(200)) AS Remark
                    ,b.Goods_no,c.[ColorID],c.[Long],b.[Price],b.[NotTaxPrice],b.[TaxRate]
                    ,{0},{1} as Quantity
                INTO [{2}]
                FROM Purenotice a 
                    INNER JOIN PurenoticeGoods b ON a.PurenoticeID=b.PurenoticeID
                    INNER JOIN PurenoticeDetail c on b.PurenoticeGoodsID=c.PurenoticeGoodsID
                WHERE a.Type=2
                    AND EXISTS (SELECT 1 FROM {3} WHERE ID=a.Supply_No)
                    AND EXISTS (SELECT 1 FROM {4} WHERE ID=a.Customer_ID)
                    AND EXISTS (SELECT 1 FROM {5} WHERE ID=b.Goods_No)
                    {6}
                GROUP BY a.PurenoticeID ,a.Manual_ID ,a.[Esti_date],a.Customer_ID,a.Supply_no
                    ,a.[Purchase_ID],a.[ReceiptMode],a.[GoodsType],a.[AddressID]
                    ,a.Input_Date,a.[PostedDate],a.Operator,a.Postuser
                    ,CAST(a.Remark AS VarChar(200)) 
                    ,b.Goods_no,c.[ColorID],c.[Long],b.[Price],b.[NotTaxPrice],b.[TaxRate]
            ";

                Dorvitec.DB.DataAccess.CommandStruct cs;
                cs = new DataAccess.CommandStruct();
                cs.CommandText = string.Format(str , 
                                             SizeField.GetSizeSinglSumField(intSizeCount, "c.", "")
                                            , SizeField.GetSizeSumField(intSizeCount, "c.")
                                            , tbBillData
                                            , tbSupplyFilter
                                            , tbCustomerFilter
                                            , tbGoodsFilter
                                            , SQL_Where_Other );
                cs.Parameters = sps.ToArray();
                cs.CommandType = CommandType.Text;
                da.ExecuteNonQuery(cs);
            }


        }

        /// <summary>
        /// OutItem is the select list, while GroupItem and OrderItem are whole clauses: the code
        /// adds the GROUP BY and ORDER BY keywords only when they are empty. The #尺码# token in the
        /// select list marks where size output goes and is expanded differently in each mode.
        /// </summary>
        private DataSet GetResult(string tbResult, string tbBillData)
        {
            string outItems = outItemHelper.OutItem;
            string groupItems = outItemHelper.GroupItem;
            string OrderByItems = outItemHelper.OrderItem;

            if (outItems.Contains("#尺码#"))
            {
                if (IsVerticalSize)
                {
                    // In vertical mode each bill row already holds one size, so the token becomes
                    // the size name from vGoodsSize. DisplayIndex is added to grouping and
                    // ordering to list sizes in their defined order. For example, an empty
                    // GroupItem becomes GROUP BY vgz.Size, vgz.DisplayIndex.
                    outItems = outItems.Replace("#尺码#", "vgz.Size AS 尺码");
                    if (groupItems.Length > 0)
                    {
                        groupItems += ", vgz.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        groupItems = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    }
                    if (OrderByItems.Length > 0)
                    {
                        OrderByItems += ", vgz.DisplayIndex";
                    }
                    else
                    {
                        OrderByItems = "ORDER BY vgz.DisplayIndex";
                    }
                }
                else
                {
                    // In horizontal mode the token becomes the size columns over the bill table
                    // alias a. The goods' size class is added as __SizeClass__ and wrapped in MIN
                    // because it is not in the group list.
                    outItems = outItems.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                    outItems += " ,MIN(g.Size_Class) AS [__SizeClass__]";
                }
            }

            StringBuilder sb = new StringBuilder();
            string tmpTableName = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItems);
            sb.AppendLine(" INTO " + tmpTableName);
            sb.AppendLine(" FROM [" + tbBillData + "] a" );
            sb.AppendLine("         INNER JOIN Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine("         INNER JOIN Supply st on st.Supply_No=a.Supply_No");
            sb.AppendLine("         LEFT JOIN SupplyAddress sa ON sa.Supply_No=a.Supply_No AND sa.AddressID=a.AddressID");

            sb.AppendLine("         INNER JOIN Goods g ON g.Goods_No=a.Goods_No");
            sb.AppendLine("         INNER JOIN vGoodsColor vgc ON vgc.Goods_No=a.Goods_No AND vgc.ColorID=a.ColorID");
            if (IsVerticalSize)
            {
                // Matches each unpivoted row's stored 'S{i}' text against FieldName. The LEFT JOIN
                // keeps rows that have no matching size definition.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
            }
            sb.AppendLine(groupItems);
            sb.AppendLine(OrderByItems);
            da.ExecuteNonQuery(sb.ToString());

            DataSet ds = Generic.BuildPageDataTable(da, tmpTableName);
            return ds;
        }

        /// <summary>
        /// Turns each OtherFilter row, keyed by its ID (case-insensitive) with the value in Data,
        /// into an AND clause on the notice header plus a typed parameter added to lstPs. Rows with
        /// any other ID are skipped, and a missing table gives an empty string. Dates go through
        /// DateTime.Parse and posted/flag through int.Parse, which throw on text they cannot parse.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();

            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dtOtherFilter.Rows)
            {
                string data = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.Esti_Date >= @DateBegin");
                        var param = da.AddParameter("@DateBegin", Dorvitec.DB.DataAccess.DataType.DateTime);
                        param.Value = System.DateTime.Parse(data);
                        lstPs.Add(param);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Esti_Date <= @DateEnd");
                        var param1 = da.AddParameter("@DateEnd", Dorvitec.DB.DataAccess.DataType.DateTime);
                        param1.Value = System.DateTime.Parse(data);
                        lstPs.Add(param1);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        var param2 = da.AddParameter("@PostedDateBegin", Dorvitec.DB.DataAccess.DataType.DateTime);
                        param2.Value = System.DateTime.Parse(data);
                        lstPs.Add(param2);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        var param3 = da.AddParameter("@PostedDateEnd", Dorvitec.DB.DataAccess.DataType.DateTime);
                        param3.Value = System.DateTime.Parse(data);
                        lstPs.Add(param3);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        var param4 = da.AddParameter("@InputDateBegin", Dorvitec.DB.DataAccess.DataType.DateTime);
                        param4.Value = System.DateTime.Parse(data);
                        lstPs.Add(param4);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        var param5 = da.AddParameter("@InputDateEnd", Dorvitec.DB.DataAccess.DataType.DateTime);
                        param5.Value = System.DateTime.Parse(data);
                        lstPs.Add(param5);
                        break;
                    case "billid":
                        sb.AppendLine("     AND a.PurenoticeID LIKE @BillID");
                        var param6 = da.AddParameter("@BillID", Dorvitec.DB.DataAccess.DataType.VarChar);
                        // Wrapped in % so the text matches anywhere inside PurenoticeID; for
                        // example, 123 matches any ID that contains 123.
                        param6.Value = "%" + data + "%";
                        lstPs.Add(param6);
                        break;
                    case "posted":
                        // ISNULL makes a NULL Posted count as 0, so a filter value of 0 also
                        // returns notices whose Posted was never set.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        var param7 = da.AddParameter("@Posted", Dorvitec.DB.DataAccess.DataType.Int);
                        param7.Value = int.Parse(data);
                        lstPs.Add(param7);
                        break;
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        var param11 = da.AddParameter("@PostUser", Dorvitec.DB.DataAccess.DataType.VarChar);
                        param11.Value = "%" + data + "%";
                        lstPs.Add(param11);
                        break;
                    case "flag":
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        var param12 = da.AddParameter("@Flag", Dorvitec.DB.DataAccess.DataType.Int);
                        param12.Value = int.Parse(data);
                        lstPs.Add(param12);
                        break;
                    case "isvertical":
                        // Adds no SQL; it only switches GetBillData and GetResult to one row per
                        // size.
                        IsVerticalSize = true;
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
