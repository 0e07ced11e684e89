/*
 * Builds a report of shop-to-shop transfer bills (ShopTout) as a DataSet. Calculate first reads
 * option flags and permission filters from the condition DataSet and opens one shared connection.
 * It then runs SQL that copies the filtered bill lines into a table named by
 * Generic.GetTmpTableName, either one row per size slot or with the slots kept as columns. A
 * second statement selects the configured output columns into another such table, which is paged
 * back with a size-class table appended. DsCondition and UserNo must be set before Calculate, and
 * the shared StringBuilder and DataAccess carry state from one step to the next.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;

using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptShopLoadOut
    {
        /// <summary>
        /// Shared SQL buffer for GetBillData and GetResult; each of them resets Length to 0 before
        /// building, so the text of one statement never leaks into the next.
        /// </summary>
        StringBuilder sb=new StringBuilder();
        /// <summary>
        /// InitData reads the OtherFilter and OutItem tables from this set without checking that
        /// they exist, so callers must supply both; GoodsFilter, CustomerFilterIn and
        /// CustomerFilterOut are optional.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { this._DsCondition = value; }
        }

        private string _UserNo;
        /// <summary>
        /// Passed as the user number to the goods filter and the out-customer filter; the
        /// in-customer filter gets an empty string instead.
        /// </summary>
        public string UserNo
        {
            set { this._UserNo = value; }
        }
        //是否以尺码转置
        private bool _IsVertical = false;
        //是否需要过滤调出客户
        private bool _FilterCustomerOut = false;
        //是否需要过滤调入客户
        private bool _FilterCustomerIn = false;
        /// <summary>
        /// Replaced in InitData by Generic.GetOutItem; its OutItem, GroupItem and OrderItem strings
        /// supply the select list, grouping and ordering used by GetResult.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        //尺码总数
        int intSizeCount = Generic.GetMaxSizeCount();
        //调入客户权限过滤表
        string tbCustomerFilterIn;
        //商品权限过滤表
        string tbGoodsFilter;
        //调出客户权限过滤表
        string tbCustomerFilterOut;
        //DataAcces
        private DataAccess da;		

        /// <summary>
        /// Opens a connection with ManualConnection set, so every later statement in this report
        /// runs on that same connection until pssOpenData closes it. It also fills the flag fields
        /// and the filter table names that the query builders interpolate, so it must run before
        /// them.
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
            
            // Only the first row with a matching ID is used, and a missing row leaves the flag at
            // its default of false.
            DataRow[] drs1 = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (drs1.Length > 0)
            {
                _IsVertical = DataConvert.ToBool(drs1[0]["Data"]);
            }
            drs1 = _DsCondition.Tables["OtherFilter"].Select("ID = 'FilterCustomerOut'");
            if (drs1.Length > 0)
            {
                _FilterCustomerOut = DataConvert.ToBool(drs1[0]["Data"]);
            }
            drs1 = _DsCondition.Tables["OtherFilter"].Select("ID = 'FilterCustomerIn'");
            if (drs1.Length > 0)
            {
                _FilterCustomerIn = DataConvert.ToBool(drs1[0]["Data"]);
            }

            // The customer filter tables are built only when their flag is on, and GetBillData
            // references them under the same flags, so an unset name never reaches the SQL.
            if (_FilterCustomerIn)
            {
                if (_DsCondition.Tables.Contains("CustomerFilterIn"))
                {
                    tbCustomerFilterIn = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilterIn"], "");
                }
                else
                {
                    tbCustomerFilterIn = Generic.GetCustomerFilterByRight(da, null, "");
                }
            }

            // The goods filter is always built, because both query variants in GetBillData require
            // it.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], this._UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, this._UserNo);
            }

            if (_FilterCustomerOut)
            {
                if (_DsCondition.Tables.Contains("CustomerFilterOut"))
                {
                    tbCustomerFilterOut = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilterOut"], this._UserNo);
                }
                else
                {
                    tbCustomerFilterOut = Generic.GetCustomerFilterByRight(da, null, this._UserNo);
                }
            }

            // outItem
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Entry point: set up the flags, filters and connection, then build and return the report.
        /// </summary>
        public DataSet Calculate()		
        {
        	InitData(); //连接数据库				
        	return pssOpenData();		
        }		
        		
        /// <summary>		
        /// 返回计算后的结果		
        /// </summary>		
        /// <returns></returns>		
        private DataSet pssOpenData()		
        {			
        	// The same bill-data table name goes to GetBillData and then to GetResult; the order
        	// matters, since GetResult reads and may update the rows that GetBillData wrote.
        	string tbBillData = Generic.GetTmpTableName();			
        	string tbTmp = Generic.GetTmpTableName();			
        	string tbResult = Generic.GetTmpTableName();
            GetBillData(tbBillData); 

            DataSet ds = GetResult(tbBillData);
            // The size table is built over the same goods filter as the bill data.
            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached from any set it came
            // with; otherwise Tables.Add would throw.
            if (dtSize.DataSet != null) dtSize.DataSet.Tables.Remove(dtSize);
            dtSize.TableName = "SizeClass";
            ds.Tables.Add(dtSize);
            // Ends the manual connection opened in InitData; da is not used after this.
            da.Close();
            da.ManualConnection = false;
            // Marks every row in the returned set as unchanged.
            ds.AcceptChanges();
            return ds;
        }		
        		
        /// <summary>		
        /// 获取计算需要的汇总数据表		
        /// </summary>		
        /// <param name="tbBillData"></param>		
        private void GetBillData(string tbBillData)		
        {
            // Parameters collected here are attached to the single command that runs the built
            // SQL.
            List<IDataParameter> lstPs = new List<IDataParameter>();
            string strFilter = GetOtherFilterString(ref lstPs);
            // Vertical mode emits intSizeCount statements in one batch. For example, with 3 slots,
            // statement 1 selects S1 INTO the table, creating it, and statements 2 and 3 insert
            // the S2 and S3 rows. Each row is labelled with its slot name as Size and carries that
            // slot's sum as Quantity.
            if (_IsVertical)
            {
                sb.Length = 0;
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // From the second slot on, the statement is prefixed with INSERT INTO, because
                    // the table already exists after the first SELECT INTO.
                    if (i > 1)
                    {
                        sb.AppendLine("insert into " + tbBillData);
                    }
                    sb.AppendLine("select a.ShopToutID,a.Manual_ID,a.[Tout_Date],a.TinShop,a.ToutShop");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName,b.InPrice,b.Discount,b.LoadOutDiscount");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                    sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                    sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");
                    // The label is cast to VARCHAR(5) because SELECT INTO fixes the column type
                    // from the first statement; a bare 'S1' literal would produce a column too
                    // narrow for later labels such as 'S10'.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());

                    if (i == 1)
                    {
                        // The INTO clause belongs only to the first statement, which creates the
                        // table.
                        sb.AppendLine("into " + tbBillData);
                    }
                    sb.AppendLine("FROM ShopTout a ");
                    sb.AppendLine("INNER JOIN ShopToutGoods b ON a.ShopToutID=b.ShopToutID");
                    sb.AppendLine("INNER JOIN ShopToutDetail c on b.ShopToutGoodsID=c.ShopToutGoodsID");
                    sb.AppendLine("Left JOIN [Right] u on a.Postuser=u.UserNo");
                    // The always-true start lets every optional filter below begin with AND.
                    sb.AppendLine("where 1=1");
                    if (_FilterCustomerIn)
                    {
                        sb.AppendFormat("and Exists (select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilterIn);
                    }
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    if (_FilterCustomerOut)
                    {
                        sb.AppendFormat("and Exists (select 1 from {0} where ID=a.ToutShop) \n", tbCustomerFilterOut);
                    }
                    // The text from GetOtherFilterString is a series of lines, each starting with
                    // AND.
                    sb.AppendLine(strFilter);
                    sb.AppendLine("group by a.ShopToutID,a.Manual_ID,a.[Tout_Date],a.TinShop,a.ToutShop");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName,b.InPrice,b.Discount,b.LoadOutDiscount");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)),JiZhang,JiZhangOperator,JiZhangDate ");
                    sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                    sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");
                    // Slot rows whose summed quantity is zero are dropped, so a goods line only
                    // yields rows for the sizes it actually moved.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());

                }
            }
            else
            {
                // Horizontal mode uses one statement: each size slot stays a column, and Quantity
                // is the total across slots.
                sb.Length = 0;
                sb.AppendLine("select a.ShopToutID,a.Manual_ID,a.[Tout_Date],a.TinShop,a.ToutShop");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName,b.InPrice,b.Discount,b.LoadOutDiscount");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");
                // Per-slot columns generated by SizeField for intSizeCount slots over the detail
                // alias c.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.","") );
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM ShopTout a ");
                sb.AppendLine("INNER JOIN ShopToutGoods b ON a.ShopToutID=b.ShopToutID");
                sb.AppendLine("INNER JOIN ShopToutDetail c on b.ShopToutGoodsID=c.ShopToutGoodsID");
                sb.AppendLine("Left JOIN [Right] u on a.Postuser=u.UserNo");
                sb.AppendLine("where 1=1");
                if (_FilterCustomerIn)
                {
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilterIn);
                }
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                if (_FilterCustomerOut)
                {
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.ToutShop) \n", tbCustomerFilterOut);
                }
                sb.AppendLine(strFilter);
                sb.AppendLine("group by a.ShopToutID,a.Manual_ID,a.[Tout_Date],a.TinShop,a.ToutShop");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName,b.InPrice,b.Discount,b.LoadOutDiscount");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)),JiZhang,JiZhangOperator,JiZhangDate ");
                sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                sb.AppendLine(",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ");
            }
            // In vertical mode every SELECT in the batch uses the same parameter names, so one
            // parameter array serves all of them.
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);	
        }
        
        /// <summary>
        /// 按返回值返回结果
        /// </summary>
        /// <param name="tbBillData"></param>
        /// <returns></returns>
        private DataSet GetResult(string tbBillData)		
        {			
        	// When GroupItem and OrderItem are not empty they already start with their GROUP BY /
        	// ORDER BY keywords; the code below only appends to them, or supplies the keyword when
        	// they are empty.
        	string outItem = outItemHelper.OutItem;			
        	string groupItem = outItemHelper.GroupItem; 			
        	string orderItem = outItemHelper.OrderItem;
            // 按尺码转置时处理输出字段尺码的输出
            if (outItem.Contains("#尺码#"))
            {
                // Each row holds a single size here, so the placeholder becomes the real size from
                // vgz. Size and its DisplayIndex join the grouping, and DisplayIndex is added to
                // the ordering so sizes sort in display order rather than alphabetically.
                if (_IsVertical)
                {
                    outItem = outItem.Replace("#尺码#", "vgz.Size AS 尺码");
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
                    // Horizontal rows keep one column per slot, so the placeholder expands to the
                    // per-slot column list over the bill-data alias a.
                    outItem = outItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                }
            }

            string tbGoodsDpPrice = string.Empty;
            // Retail price or retail amount columns trigger an overwrite of UnitPrice in the
            // bill-data table with the price for the sending shop and goods. Because of the LEFT
            // JOIN, rows with no price entry end up with a null UnitPrice.
            if (outItem.Contains("零售价") || outItem.Contains("零售额"))
            {
                PriceHelper ph = new PriceHelper(da);
                ph.GetCustomerGoodsRetailPrice(tbBillData, "ToutShop", tbGoodsFilter, "ID", ref tbGoodsDpPrice);
                sb.Length = 0;
                sb.AppendLine("UPDATE A SET UnitPrice=B.Price FROM ");
                sb.AppendFormat("{0} A LEFT JOIN {1} B ON A.ToutShop=B.Customer_ID AND A.Goods_No=B.Goods_No", tbBillData, tbGoodsDpPrice);
                da.ExecuteNonQuery(sb.ToString());
            }

            // Fresh table name for the final selected output.
            string tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" select " + outItem);
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" From {0} a \n", tbBillData);
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join Customer ou on ou.Customer_ID=a.ToutShop");
            sb.AppendLine(" inner join Customer ct on ct.Customer_ID=a.TinShop");
            sb.AppendLine(" left join [Right] u on a.PostUser=u.UserNo");
            // This is an inner join on the receiving shop, so bill rows with no vGoodsDpPrice
            // entry for that shop and goods drop out of the result.
            sb.AppendLine(" inner join vGoodsDpPrice vdp on vdp.Customer_ID=a.TinShop and vdp.Goods_No=a.Goods_No");
            sb.AppendLine(" LEFT JOIN [right] ru ON a.operator=ru.userNo");
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");

            // vGoodsSize maps the slot label stored in a.Size, such as 'S1', to the goods' real
            // size. That size then links each row to its barcode in the table from
            // GetBarcodeTable2.
            if (_IsVertical)
            {
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
                string BarcodeTable2 = Generic.GetBarcodeTable2(da, tbBillData);
                sb.AppendFormat(" left join {0} bar on a.Goods_No=bar.Goods_No and a.[ColorID]=bar.[ColorID] and a.[Long]=bar.[Long] and vgz.Size=bar.Size \n"
                    , BarcodeTable2);
            }
            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);

            da.ExecuteNonQuery(sb.ToString());
            // Reads the filled result table back as a paged DataSet.
            DataSet ds = Generic.BuildPageDataTable(da, tbResult);
            return ds;		
        }	
        		
        /// <summary>		
        /// 获取其它查询条件拼接的字符串		
        /// </summary>		
        /// <param name="lstPs"></param>		
        /// <returns></returns>		
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)		
        {			
        	// 没有其它的查询条件时返回空字符串			
        	if (!_DsCondition.Tables.Contains("OtherFilter"))			
        		return "";			
        			
        	// Uses a local builder, separate from the shared sb, so the filter text survives
        	// GetBillData resetting sb. IDs are lowercased before matching, so the case of the
        	// keys does not matter. Rows whose ID matches no case, such as the IsVertical and
        	// customer-filter flags, add nothing.
        	StringBuilder sb = new StringBuilder();			
        	DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];			
        	foreach (DataRow dr in dtOtherFilter.Rows)			
        	{				
        		// Every value is read as text and then parsed per case; a malformed date or number
        		// makes Parse throw, and the report stops there.
        		string Val = dr["Data"].ToString();				
        		switch (dr["ID"].ToString().ToLower())					
        		{						
        			case "datebegin":					
        				sb.AppendLine("     AND a.Tout_Date >= @DateBegin");						
        				IDataParameter p1 = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);						
        				// DateTime.Parse uses the current culture, so the Data text must be in a
        				// format that culture accepts.
        				p1.Value = DateTime.Parse(Val);						
        				lstPs.Add(p1);						
        				break;						
        			case "dateend":						
        				sb.AppendLine("     AND a.Tout_Date <= @DateEnd");						
        				IDataParameter p2 = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);						
        				p2.Value = DateTime.Parse(Val);						
        				lstPs.Add(p2);						
        				break;						
        			case "posteddatebegin":						
        				sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");						
        				IDataParameter p3 = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);						
        				p3.Value = DateTime.Parse(Val);						
        				lstPs.Add(p3);						
        				break;
                    case "posteddateend":						
        				sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");						
        				IDataParameter p4 = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);						
        				p4.Value = DateTime.Parse(Val);						
        				lstPs.Add(p4);						
        				break;						
        			case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");						
        				IDataParameter p5 = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);						
        				p5.Value = DateTime.Parse(Val);						
        				lstPs.Add(p5);						
        				break;						
        			case "inputdateend":						
        				sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");						
        				IDataParameter p6 = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);						
        				p6.Value = DateTime.Parse(Val);						
        				lstPs.Add(p6);						
        				break;						
        			case "billid":						
        				// The value is wrapped in wildcards for a substring match; for example,
        				// "123" becomes "%123%" and matches any bill ID containing 123.
        				sb.AppendLine("     AND a.ShopToutID LIKE @BillID");						
        				IDataParameter p7 = da.AddParameter("@BillID", DataAccess.DataType.VarChar);						
        				p7.Value = "%" + Val + "%";						
        				lstPs.Add(p7);						
        				break;						
        			case "posted":				
        				// A null Posted counts as 0, so a filter value of 0 also matches bills
        				// whose Posted was never set.
        				sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");						
        				IDataParameter p8 = da.AddParameter("@Posted", DataAccess.DataType.Int);						
        				p8.Value = Int32.Parse(Val);						
        				lstPs.Add(p8);						
        				break;						
        			case "postuser":						
        				// A null PostUser is compared as an empty string, so such rows still match
        				// when the filter text is empty.
        				sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");						
        				IDataParameter p9 = da.AddParameter("@PostUser", DataAccess.DataType.VarChar);						
        				p9.Value = "%" + Val + "%";						
        				lstPs.Add(p9);						
        				break;						
        			case "operator":						
        				sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");						
        				IDataParameter p10 = da.AddParameter("@Operator", DataAccess.DataType.VarChar);						
        				p10.Value = "%" + Val + "%";						
        				lstPs.Add(p10);						
        				break;						
        			case "flag":						
        				// As with Posted, a null Flag is compared as 0.
        				sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter p11 = da.AddParameter("@Flag", DataAccess.DataType.Int);						
        				p11.Value = Int32.Parse(Val);						
        				lstPs.Add(p11);						
        				break;					
        		}					
        	}			
        	// Returns an empty string when no row has a recognised ID, leaving the WHERE clause
        	// with only its fixed conditions.
        	return sb.ToString();		
        }		
    }

}
