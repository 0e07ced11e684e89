/*
 * Builds an order report from the order header, goods and detail tables over one shared database
 * connection. Calculate runs InitData first, which turns the condition DataSet into customer and
 * goods filter tables limited by the user's rights, reads the vertical-layout flag and loads the
 * output settings. pssOpenData then copies the matching order lines into a new table and runs a
 * second query over that table, which joins goods, customers and users and applies the configured
 * select, group and order text. The field buffer sb and the connection da are shared by these
 * steps, and da stays open until pssOpenData closes it after the size-class table is fetched.
 * GetOrderMode stands apart and opens its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptOrder
    {
        /// <summary>
        /// Shared SQL buffer: each query builder clears it with sb.Length = 0 before appending, so
        /// a builder must finish and execute before another one starts.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Replaced in InitData by the settings from the "OutItem" table; its OutItem, GroupItem
        /// and OrderItem strings are pasted into the final query in GetResult.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Must be set before Calculate, because InitData reads it by table name (CustomerFilter,
        /// GoodsFilter, OtherFilter with ID/Data columns, OutItem) with no null check.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;

        /// <summary>
        /// Number of size columns S1..Sn, read once when the object is built; it bounds the
        /// vertical loop and sizes the SizeField column lists.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();
        /// <summary>
        /// Name of the table holding the customer IDs the user may see; the bill query tests
        /// membership against its ID column.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        /// <summary>
        /// Taken from the OtherFilter row whose ID is 'IsVertical'; when true, each size column
        /// becomes its own row labelled with its size field name.
        /// </summary>
        private bool _IsVertical = false;
        /// <summary>
        /// Opened with ManualConnection true, so every statement from InitData through pssOpenData
        /// runs on the single connection opened here.
        /// </summary>
        private Dorvitec.DB.DataAccess da;

        /// <summary>
        /// Write-only property; there is no getter.
        /// </summary>
        public DataSet DsCondition
        {
            set => _DsCondition = value;
        }

        public string UserNo
        {
            set => _UserNo = value;
        }

        /// <summary>
        /// Must run before GetBillData and GetResult, because it opens da and sets the filter table
        /// names, the vertical flag and the output settings that they read.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            //根据权限取得可看客户集合
            if (_DsCondition.Tables.Contains("CustomerFilter"))
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            else
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            // Indexes the ID column that the EXISTS tests in GetBillData probe; the index name
            // [ID] can repeat on the goods table because SQL Server index names only need to be
            // unique per table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            //根据权限取得可看商品集合
            if (_DsCondition.Tables.Contains("GoodsFilter"))
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            else
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            // Without an OtherFilter table, an empty array leaves _IsVertical false; if several
            // rows match, only the first is used.
            DataRow[] rows = _DsCondition.Tables.Contains("OtherFilter") ? _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'") : new DataRow[0];
            if (rows.Length > 0)
            {
                _IsVertical = DataConvert.ToBool(rows[0]["Data"]);
            }

            //输出格式
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Opens a new connection into da and returns the DictMode values with one blank row first;
        /// for example, DictMode holding A and B gives rows '', A, B.
        /// </summary>
        public DataSet GetOrderMode()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            DataSet ds = da.ExecuteQueryDataSet("SELECT '' as Mode  UNION ALL SELECT Mode FROM DictMode");
            da.Close();
            da.ManualConnection = false;

            return ds;
        }

        /// <summary>
        /// Each call opens a new connection and creates new filter, bill and result tables;
        /// InitData must come first, since pssOpenData relies on the state it sets.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 得到原始单据数据
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // The WHERE text and the parameters it names come from this one call and are attached
            // together to the command, so they stay in step.
            string where = GetOtherFilterString(ref lstPs);

            if (_IsVertical)
            {
                sb.Length = 0;
                // Builds one batch with one statement per size. With intSizeCount 3, i=1 emits
                // SELECT ... 'S1', SUM(S1) INTO the bill table, which creates it, and i=2 and i=3
                // emit INSERT INTO with 'S2' and 'S3'. All the statements share the same
                // parameters.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (i > 1)
                    {
                        sb.AppendLine("insert into " + tbBillData);
                    }
                    sb.AppendLine("select a.OrderId,a.Manual_ID,a.[Type],a.[mode],a.[Order_Date],b.[Deliver_date]");
                    sb.AppendLine(",a.Customer_Id,a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser,CAST(a.[Remark] AS VarChar(200)) as Remark");
                    sb.AppendLine(",b.Goods_no,b.[Explain],b.[Unitprice],b.[NotTaxPrice],b.TaxRate,c.[ColorID],c.Long");
                    // The i=1 statement sets the Size column type to VARCHAR(5) when it creates
                    // the table, so every later label must fit in five characters.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());
                    if (i == 1)
                    {
                        sb.AppendLine("into " + tbBillData);
                    }
                    sb.AppendLine("FROM Orders a ");
                    sb.AppendLine("INNER JOIN OrderGoods b ON a.OrderId=b.OrderID");
                    sb.AppendLine("INNER JOIN OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
                    // "where 1=1" lets the filter text, which is made only of AND lines, be
                    // appended as is, including when it is empty.
                    sb.AppendLine("where 1=1");
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=B.Goods_No) \n", tbGoodsFilter);
                    sb.AppendLine(where);
                    sb.AppendLine("group by a.OrderId,a.Manual_ID,a.[Type],a.[mode],a.[Order_Date],b.[Deliver_date]");
                    sb.AppendLine(",a.Customer_Id,a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser,CAST(a.[Remark] AS VarChar(200))");
                    sb.AppendLine(",b.Goods_no,b.[Explain],b.[Unitprice],b.[NotTaxPrice],b.TaxRate,c.[ColorID],c.Long");
                    // Drops groups whose sum for this size is zero or null, so vertical rows only
                    // exist for sizes with a quantity.
                    sb.AppendLine(string.Format(" having isnull(Sum(S{0}),0)<>0", i.ToString()));
                }
            }
            else
            {
                // Horizontal layout: a single SELECT INTO keeps the per-size sums as separate
                // columns and adds their total as Quantity.
                sb.Length = 0;
                sb.AppendLine("select a.OrderId,a.Manual_ID,a.[Type],a.[mode],a.[Order_Date],b.[Deliver_date]");
                sb.AppendLine(",a.Customer_Id,a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser,CAST(a.[Remark] AS VarChar(200)) as Remark");
                sb.AppendLine(",b.Goods_no,b.[Explain],b.[Unitprice],b.[NotTaxPrice],b.TaxRate,c.[ColorID],c.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM Orders a ");
                sb.AppendLine("INNER JOIN OrderGoods b ON a.OrderId=b.OrderID");
                sb.AppendLine("INNER JOIN OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
                sb.AppendLine("where 1=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=B.Goods_No) \n", tbGoodsFilter);
                sb.AppendLine(where);
                sb.AppendLine("group by a.OrderId,a.Manual_ID,a.[Type],a.[mode],a.[Order_Date],b.[Deliver_date]");
                sb.AppendLine(",a.Customer_Id,a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser,CAST(a.[Remark] AS VarChar(200))");
                sb.AppendLine(",b.Goods_no,b.[Explain],b.[Unitprice],b.[NotTaxPrice],b.TaxRate,c.[ColorID],c.Long");
            }

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            // Runs the whole text with the collected parameters as one command on the open
            // connection.
            da.ExecuteNonQuery(cs);
        }

        /// <summary>
        /// 执行
        /// </summary>
        private DataSet pssOpenData()
        {
            // A fresh table name per run; GetBillData creates the table and GetResult reads it, so
            // the two calls must stay in this order.
            string tbBillData = Generic.GetTmpTableName();
            GetBillData(tbBillData);
            DataSet result = GetResult(tbBillData);
            //取得尺码
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            da.Close();
            da.ManualConnection = false;

            // A DataTable can belong to only one DataSet, so it is detached from its current owner
            // first; Tables.Add would throw ArgumentException otherwise.
            if (dtSizeClass.DataSet != null) dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            result.Tables.Add(dtSizeClass);
            result.AcceptChanges();

            return result;
        }

        /// <summary>
        /// Replaces the "#尺码#" placeholder in the output items. In vertical mode, "ct.Abbrev, #尺码#"
        /// becomes "ct.Abbrev, vgz.Size AS 尺码", and an empty GroupItem becomes "GROUP BY vgz.Size,
        /// vgz.DisplayIndex". A non-empty GroupItem or OrderItem must therefore already begin with
        /// its GROUP BY or ORDER BY keyword, because only a comma list is appended to it.
        /// </summary>
        private DataSet GetResult(string tbBillData)
        {
            string outItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;
            if (outItem.Contains("#尺码#"))
            {
                if (_IsVertical)
                {
                    outItem = outItem.Replace("#尺码#", "vgz.Size AS 尺码");
                    if (groupItem.Length > 0)
                    {
                        // DisplayIndex is grouped as well so that the ORDER BY on it stays valid
                        // under grouping.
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
                    // Horizontal mode replaces the placeholder with the per-size sum columns over
                    // the bill alias a.
                    outItem = outItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                }
            }
            string tbTmpResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItem);
            // The size class is aggregated so that it stays legal beside whatever grouping the
            // output settings use.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" INTO " + tbTmpResult);
            sb.AppendFormat(" FROM {0} a \n", tbBillData);
            // Inner joins drop bill rows that lack a matching goods, goods-colour, customer or
            // vGoodsDpPrice row.
            sb.AppendLine(" INNER JOIN Goods g on g.Goods_No = a.Goods_No");
            sb.AppendLine(" INNER JOIN vGoodsColor vgc on vgc.Goods_No = a.Goods_No and vgc.ColorID = a.ColorID");
            sb.AppendLine(" INNER JOIN Customer ct on ct.Customer_ID = a.Customer_ID");
            sb.AppendLine(" INNER JOIN vGoodsDpPrice vdp on vdp.Goods_No = a.Goods_No and vdp.Customer_ID = a.Customer_ID");
            // Left joins keep rows that have no plan or user record and give null columns for
            // them.
            sb.AppendLine(" LEFT JOIN vPlan vp on vp.Goods_No=a.Goods_No");
            sb.AppendLine(" LEFT JOIN [right] ou ON a.operator=ou.userNo");
            sb.AppendLine(" LEFT JOIN [right] pu ON a.postuser=pu.userNo");
            if (_IsVertical)
            {
                // Joins vgz only in vertical mode, matching the 'S1'..'Sn' labels to FieldName;
                // the placeholder text that names vgz is produced only in this mode too.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
            }
            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);

            da.ExecuteNonQuery(sb.ToString());
            DataSet ds = Generic.BuildPageDataTable(da, tbTmpResult);
            return ds;
        }

        /// <summary>
        /// 构造sql语句的where字句
        /// </summary>
        /// <param name="lstPs">同时构造的参数表</param>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // No OtherFilter table gives an empty filter and no parameters.
            if (!_DsCondition.Tables.Contains("OtherFilter")) return "";
            // This local buffer hides the field sb, so building the WHERE text cannot clear SQL
            // held in the field.
            StringBuilder sb = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow r in dt.Rows)
            {
                string filterData = r["Data"].ToString();
                // IDs are matched in lower case, so "DateBegin" and "datebegin" both hit the same
                // case; IDs with no case, such as IsVertical, add nothing.
                switch (r["ID"].ToString().ToLower())
                {
                    case "isagent":
                        // An empty value skips the filter; a non-numeric value makes int.Parse
                        // throw FormatException.
                        if (filterData != "")
                        {
                            sb.AppendLine("     AND ISNULL(a.IsAgent, 0) = @IsAgent");
                            IDataParameter p9 = da.AddParameter("@IsAgent", DataAccess.DataType.Int);
                            p9.Value = int.Parse(filterData);
                            lstPs.Add(p9);
                        }
                        break;
                    case "datebegin":
                        // Both date bounds are inclusive; DateTime.Parse uses the current culture
                        // and throws FormatException on empty or malformed text.
                        sb.AppendLine("     AND a.Order_date >= @DateBegin");
                        IDataParameter p1 = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        p1.Value = DateTime.Parse(filterData);
                        lstPs.Add(p1);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Order_date <= @DateEnd");
                        IDataParameter p2 = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        p2.Value = DateTime.Parse(filterData);
                        lstPs.Add(p2);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter p3 = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        p3.Value = DateTime.Parse(filterData);
                        lstPs.Add(p3);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter p4 = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        p4.Value = DateTime.Parse(filterData);
                        lstPs.Add(p4);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter p5 = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        p5.Value = DateTime.Parse(filterData);
                        lstPs.Add(p5);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter p6 = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        p6.Value = DateTime.Parse(filterData);
                        lstPs.Add(p6);
                        break;
                    case "billid":
                        // Wrapping the value in % makes this a substring match, so "123" matches
                        // "SO1230"; % or _ typed in the value also act as wildcards.
                        sb.AppendLine("     AND a.OrderID LIKE @OrderID");
                        IDataParameter p7 = da.AddParameter("@OrderID", DataAccess.DataType.String);
                        p7.Value = "%" + filterData + "%";
                        lstPs.Add(p7);
                        break;
                    case "posted":
                        // ISNULL makes a null Posted count as 0.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter p11 = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        p11.Value = int.Parse(filterData);
                        lstPs.Add(p11);
                        break;
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter p12 = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        p12.Value = "%" + filterData + "%";
                        lstPs.Add(p12);
                        break;
                    case "flag":
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter p13 = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        p13.Value = int.Parse(filterData);
                        lstPs.Add(p13);
                        break;
                    case "mode":
                        sb.AppendLine("     AND ISNULL(a.Mode, '') =  @Mode");
                        IDataParameter p14 = da.AddParameter("@Mode", DataAccess.DataType.String);
                        p14.Value = filterData;
                        lstPs.Add(p14);
                        break;
                    case "type":
                        // An empty type list adds "1 = 2", so no order matches.
                        if (filterData == "")
                        {
                            sb.AppendLine("     AND 1 = 2");
                        }
                        else
                        {
                            // For example, "'A', 'B'" splits into "'A'" and " 'B'", which trim to
                            // A and B as @Type0 and @Type1 and give IN (@Type0,@Type1).
                            string[] types = filterData.Split(',');
                            List<string> typeParams = new List<string>();
                            for (int i = 0; i < types.Length; i++)
                            {
                                string paramName = "@Type" + i.ToString();
                                IDataParameter p15 = da.AddParameter(paramName, DataAccess.DataType.String);
                                p15.Value = types[i].Trim().Trim('\'');
                                lstPs.Add(p15);
                                typeParams.Add(paramName);
                            }
                            sb.AppendLine("     AND ISNULL(a.Type, '') IN (" + string.Join(",", typeParams.ToArray()) + ")");
                        }
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
