/*
 * Builds a report of ShopTin bills with Type=1. Bills are limited by the user's customer, goods
 * and warehouse rights and by optional date, bill, poster, operator and flag conditions. A caller
 * sets DsCondition and UserNo, then calls Calculate: InitData opens one connection and resolves
 * the filter tables, GetBillData writes bill detail rows into a temporary table, GetResult shapes
 * them with the configured output, group and order clauses, and a SizeClass table is appended
 * before the connection closes. All SQL passes through one shared StringBuilder. In vertical mode
 * each size column becomes its own row with a Size label; otherwise the size columns stay side by
 * side.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorvitec;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// The builder, the connection and the filter table names are instance fields shared by every
    /// step of one Calculate call, so an instance runs one Calculate at a time.
    /// </summary>
    public class RptShopTinBy1
    {
        /// <summary>
        /// Reused SQL buffer. Each step sets Length to 0 before writing, so text from an earlier
        /// command never leaks into the next one.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private DataSet _DsCondition;
        private bool _IsVertical = false;
        private string _UserNo;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns (S1..Sn), read once when the object is created. It fixes how many
        /// per-size statements vertical mode writes and how many size fields horizontal mode sums.
        /// </summary>
        private int intSizeCount = Generic.GetMaxSizeCount();

        /// <summary>
        /// These hold names of temporary ID tables; queries test membership with Exists on their ID
        /// column, and the warehouse test is skipped when its name is null or empty.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private string tbWarehouseFilter;
        private DataAccess da;

        /// <summary>
        /// The OutItem table is read directly. CustomerFilter, GoodsFilter, WarehouseFilter and
        /// OtherFilter are optional; for a missing filter table, null is passed to the matching
        /// right-based builder.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Must run before any query. It creates the one connection that every later command uses
        /// and fixes the filter table names. ManualConnection keeps the connection open until
        /// pssOpenData closes it.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // The connection is opened only if NewConnection returned it closed.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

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
                // Without a WarehouseFilter table, an empty string is passed in place of _UserNo,
                // unlike the customer and goods cases.
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, string.Empty);
            }

            DataRow[] drs;
            // A missing OtherFilter table gives an empty array, which leaves _IsVertical false.
            // When the table has several IsVertical rows, only the first is read.
            drs = _DsCondition.Tables.Contains("OtherFilter") ? _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'") : new DataRow[0];
            if (drs.Length != 0)
            {
                _IsVertical = DataConvert.ToBool(drs[0]["Data"]);
            }

            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// DsCondition and UserNo must be set first, because InitData dereferences _DsCondition
        /// straight away.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// The order matters. Bill details must exist in tbBillData before GetResult reads them,
        /// and the connection closes only after the size table query.
        /// </summary>
        private DataSet pssOpenData()
        {
            string tbBillData = Generic.GetTmpTableName();       //单据明细
            string tbGoodsQuantity = Generic.GetTmpTableName();
            string tbResult = Generic.GetTmpTableName();

            GetBillData(tbBillData);
            DataSet dsRe = GetResult(tbBillData);
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached from any current owner
            // before it is renamed and added to the result.
            if (dtSizeClass.DataSet != null) dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            dsRe.Tables.Add(dtSizeClass);
            da.Close();
            da.ManualConnection = false;
            // AcceptChanges marks every row unchanged, so the caller receives the tables with no
            // pending edits.
            dsRe.AcceptChanges();
            return dsRe;
        }

        /// <summary>
        /// Writes one row per bill, goods, color and Long combination into tbBillData, carrying
        /// bill header fields, posting fields and the four price columns.
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // The filter text is built first so that lstPs holds every parameter its @-names refer
            // to.
            string sqlOtherFilter = GetOtherFilterString(ref lstPs);

            // Vertical mode writes one SELECT per size column into a single batch. The first
            // statement creates tbBillData with SELECT ... INTO, and each later one is led by
            // INSERT INTO. For intSizeCount = 3 the batch holds three statements labelled 'S1',
            // 'S2' and 'S3', each keeping only groups whose sum for that column is not zero.
            if (_IsVertical)
            {
                sb.Length = 0;
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (i > 1)
                    {
                        // An INTO clause is valid only on the statement that creates the table, so
                        // later statements insert into it instead.
                        sb.AppendLine("insert into " + tbBillData);
                    }
                    sb.AppendLine("select a.ShopTinID,a.Manual_ID,a.[Tin_Date],a.DeliveryID,a.TInShop,a.FmWarehouse_No");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark,isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                    sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                    sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");
                    // The first statement fixes the Size column type, and the cast gives every
                    // label that same VARCHAR(5) type.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());
                    if (i == 1)
                    {
                        sb.AppendLine("into " + tbBillData);
                    }
                    sb.AppendLine("FROM ShopTin a ");
                    sb.AppendLine("INNER JOIN ShopTinGoods b ON a.ShopTinID=b.ShopTinID");
                    sb.AppendLine("INNER JOIN ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID");
                    sb.AppendLine("where Type=1");
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    if (!string.IsNullOrEmpty(tbWarehouseFilter))
                    {
                        sb.AppendFormat("and Exists (select 1 from {0} where ID=a.FmWarehouse_No) \n", tbWarehouseFilter);
                    }
                    // Each filter line starts with AND, so it extends the WHERE clause; an empty
                    // string adds nothing.
                    sb.AppendLine(sqlOtherFilter);
                    sb.AppendLine("group by a.ShopTinID,a.Manual_ID,a.[Tin_Date],a.DeliveryID,a.TInShop,a.FmWarehouse_No");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)), JiZhang,JiZhangOperator,JiZhangDate ");
                    sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                    sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");
                    // Rows whose quantity for this size sums to zero are dropped, so a size no
                    // line uses gives no rows.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());
                }
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("select a.ShopTinID,a.Manual_ID,a.[Tin_Date],a.DeliveryID,a.TInShop,a.FmWarehouse_No");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark,isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");
                // Horizontal mode keeps the size fields built by SizeField from the c. columns,
                // plus a Quantity total built by GetSizeSumField.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM ShopTin a ");
                sb.AppendLine("INNER JOIN ShopTinGoods b ON a.ShopTinID=b.ShopTinID");
                sb.AppendLine("INNER JOIN ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID");
                sb.AppendLine("where Type=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                if (!string.IsNullOrEmpty(tbWarehouseFilter))
                {
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.FmWarehouse_No) \n", tbWarehouseFilter);
                }
                sb.AppendLine(sqlOtherFilter);

                sb.AppendLine("group by a.ShopTinID,a.Manual_ID,a.[Tin_Date],a.DeliveryID,a.TInShop,a.FmWarehouse_No");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)), JiZhang,JiZhangOperator,JiZhangDate ");
                sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");

            }
            // The parameters travel with the command, so the @-names in sqlOtherFilter resolve. In
            // vertical mode the same list serves every statement in the batch.
            DataAccess.CommandStruct commandStruct = new DataAccess.CommandStruct();
            commandStruct.CommandText = sb.ToString();
            commandStruct.Parameters = lstPs.ToArray();
            commandStruct.CommandType = CommandType.Text;
            da.ExecuteNonQuery(commandStruct);
        }

        /// <summary>
        /// Turns tbBillData into the final page table. It expands the size placeholder, may
        /// overwrite prices with retail prices, then runs the configured SELECT ... INTO joined to
        /// goods, color, warehouse, customer, price and user tables.
        /// </summary>
        private DataSet GetResult(string tbBillData)
        {
            string outs = outItemHelper.OutItem;
            string groups = outItemHelper.GroupItem;
            string orders = outItemHelper.OrderItem;

            string tableOneName = Generic.GetTmpTableName();

            #region 替换尺码批量输出字符串
            // #尺码# in the output list stands for the size columns. In vertical mode it becomes one
            // size label per row, vgz.Size and vgz.DisplayIndex join the grouping (a new GROUP BY
            // is started when none was configured), and DisplayIndex drives the ordering so sizes
            // come out in their defined sequence.
            if (outs.Contains("#尺码#"))
            {
                if (_IsVertical)
                {
                    outs = outs.Replace("#尺码#", "vgz.Size AS 尺码");
                    if (groups.Length > 0)
                    {
                        groups += ", vgz.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        groups = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    }

                    if (orders.Length > 0)
                    {
                        orders += ", vgz.DisplayIndex";
                    }
                    else
                    {
                        orders = "ORDER BY vgz.DisplayIndex";
                    }
                }
                else
                {
                    // Horizontal mode swaps the placeholder for the per-size fields read through
                    // the a. alias.
                    outs = outs.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                }
            }
            #endregion

            #region 零售价
            string tbPrice = string.Empty;
            // An output containing 零售价 or 零售额 triggers the price swap. PriceHelper fills tbPrice
            // with prices per customer and goods, then UnitPrice in tbBillData is overwritten
            // before the final select reads it. Because of the LEFT JOIN, rows without a matching
            // price get UnitPrice set to NULL.
            if (outs.Contains("零售价") || outs.Contains("零售额"))
            {
                PriceHelper ph = new PriceHelper(da);
                ph.GetCustomerGoodsRetailPrice(tbCustomerFilter, "ID", tbGoodsFilter, "ID", ref tbPrice);

                sb.Length = 0;
                sb.AppendLine("UPDATE A SET UnitPrice=B.Price FROM ");
                sb.AppendFormat("{0} A LEFT JOIN {1} B ON A.TInShop=B.Customer_ID AND A.Goods_No=B.Goods_No",
                    tbBillData, tbPrice);
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion

            sb.Length = 0;
            sb.AppendLine(" select " + outs);
            sb.AppendLine(" into " + tableOneName);
            sb.AppendFormat(" from {0} a \n", tbBillData);
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join Warehouse w on w.Warehouse_No=a.fmWarehouse_No");
            sb.AppendLine(" inner join Customer ct on ct.Customer_ID=a.TinShop");
            // This inner join drops bill rows that have no vGoodsDpPrice row for the same shop and
            // goods.
            sb.AppendLine(" inner join vGoodsDpPrice vdp on vdp.Customer_ID=a.TinShop and vdp.Goods_No=a.Goods_No");
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            sb.AppendLine(" LEFT JOIN [right] ou ON a.operator=ou.userNo");
            sb.AppendLine(" LEFT JOIN [right] pu ON a.postuser=pu.userNo");
            // ShopTinGoods is joined again by bill and goods, so output items can refer to b.
            // columns.
            sb.AppendLine(" LEFT JOIN ShopTinGoods b ON a.ShopTinID=b.ShopTinID and b.Goods_No=a.Goods_No");
            if (_IsVertical)
            {
                // In vertical mode a.Size holds labels like 'S1'. Matching them to
                // vGoodsSize.FieldName supplies vgz.Size and vgz.DisplayIndex for the placeholder,
                // grouping and ordering set above.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
            }
            sb.AppendLine(groups);
            sb.AppendLine(orders);

            da.ExecuteNonQuery(sb.ToString());
            // The result is handed to Generic.BuildPageDataTable, which reads tableOneName on the
            // same open connection.
            DataSet dsTableOne = Generic.BuildPageDataTable(da, tableOneName);
            return dsTableOne;
        }

        /// <summary>
        /// Turns OtherFilter rows into AND clauses with matching parameters. IDs are matched
        /// case-insensitively, and unknown IDs such as IsVertical are ignored. Dates go through
        /// DateTime.Parse and Posted and Flag through int.Parse, so Data those methods cannot parse
        /// throws FormatException.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }

            StringBuilder strResult = new StringBuilder();

            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                string _Data = dr["Data"].ToString();

                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        strResult.AppendLine("     AND a.Tin_Date >= @DateBegin");

                        IDataParameter __DateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        __DateBegin.Value = DateTime.Parse(_Data);
                        lstPs.Add(__DateBegin);
                        break;
                    case "dateend":
                        strResult.AppendLine("     AND a.Tin_Date <= @DateEnd");
                        
                        IDataParameter __DateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        __DateEnd.Value = DateTime.Parse(_Data);
                        lstPs.Add(__DateEnd);
                        break;
                    case "posteddatebegin":
                        strResult.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        
                        IDataParameter _PostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        _PostedDateBegin.Value = DateTime.Parse(_Data);
                        lstPs.Add(_PostedDateBegin);
                        break;
                    case "posteddateend":
                        strResult.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        
                        IDataParameter _PostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        _PostedDateEnd.Value = DateTime.Parse(_Data);
                        lstPs.Add(_PostedDateEnd);
                        break;
                    case "inputdatebegin":
                        strResult.AppendLine("     AND a.Input_Date >= @InputDateBegin");

                        IDataParameter __InputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        __InputDateBegin.Value = DateTime.Parse(_Data);
                        lstPs.Add(__InputDateBegin);
                        break;
                    case "inputdateend":

                        strResult.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter __InputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        __InputDateEnd.Value = DateTime.Parse(_Data);
                        lstPs.Add(__InputDateEnd);
                        break;
                    case "billid":
                        // Bill ID, poster and operator match as substrings. The value is wrapped
                        // in % for LIKE, so 'A12' matches any value containing A12.
                        strResult.AppendLine("     AND a.ShopTinID LIKE @BillID");
                        
                        IDataParameter _BillID = da.AddParameter("@BillID", DataAccess.DataType.NVarChar);
                        _BillID.Value = "%" + _Data + "%";
                        lstPs.Add(_BillID);
                        break;
                    case "posted":
                        // ISNULL counts bills with no Posted value as 0, so filtering on 0
                        // includes them.
                        strResult.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");

                        IDataParameter _Posted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        _Posted.Value = int.Parse(_Data);
                        lstPs.Add(_Posted);
                        break;
                    case "postuser":
                        strResult.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");

                        IDataParameter _PostUSer = da.AddParameter("@PostUser", DataAccess.DataType.NVarChar);
                        _PostUSer.Value = "%" + _Data + "%";
                        lstPs.Add(_PostUSer);
                        break;
                    case "operator":
                        strResult.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        
                        IDataParameter _Operator = da.AddParameter("@Operator", DataAccess.DataType.NVarChar);
                        _Operator.Value = "%" + _Data + "%";
                        lstPs.Add(_Operator);
                        break;
                    case "flag":
                        strResult.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");

                        IDataParameter _Flat = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        _Flat.Value = int.Parse(_Data);
                        lstPs.Add(_Flat);
                        break;
                }
            }
            return strResult.ToString();
        }
    }
}
