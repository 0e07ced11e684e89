/*
 * Builds a report that compares ordered, shipped and returned quantities and amounts per customer,
 * type, goods, color and length, per size, plus a net-shipment figure. Calculate opens one
 * connection and builds the customer and goods filter tables that depend on the user's rights, and
 * reads the type list. It then fills one temporary table from posted orders, posted deliveries of
 * type 1 or 2, and posted type-3 receipts. GetResult aggregates that table through the output
 * template into a page table. The size-class table is read on the same connection before it closes
 * and is added to the result as "SizeClass". All steps share the connection, the filter table
 * names, the type list and one StringBuilder, so they must run in the order pssOpenData calls
 * them.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptKHCH
    {
        /// <summary>
        /// Shared SQL buffer for every statement; each builder resets Length to 0 first, so only
        /// one statement is held at a time.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        DataSet _DsCondition;
        /// <summary>
        /// Must be set before Calculate. InitData uses its CustomerFilter and GoodsFilter tables
        /// when they are present, and it reads the OtherFilter and OutItem tables unconditionally.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        string _UserNo;
        /// <summary>
        /// Passed to the filter builders so that customers and goods are limited by this user's
        /// rights; set it before Calculate.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        
        /// <summary>
        /// Number of size columns in each quantity group; with 3, each of the four groups gets
        /// $S1..$S3, giving 12 size columns in the temp table.
        /// </summary>
        int intSizeCount = Commons.GetSizeCount();

        string tbGoodsFilter;
        string tbCustomerFilter;
        /// <summary>
        /// SQL-ready IN list built by ToSqlList; left empty, every data query is reduced to "1=2"
        /// and adds no rows.
        /// </summary>
        string orderType = "";
        
        OutItemHelper outItemHelper = new OutItemHelper();

        DataAccess da;
        /// <summary>
        /// ManualConnection keeps this one connection open for every later statement until
        /// pssOpenData closes it.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            //客户过滤
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes ID because each data query runs an Exists lookup on this table for every
            // source row.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));
            
            //商品过滤
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //其他过滤
            DataRow[] dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'OrderType'");
            // Only the first row with ID 'OrderType' is used. If there is no such row, orderType
            // stays "" and the report comes out empty.
            if (dr.Length != 0) orderType = ToSqlList(dr[0]["Data"].ToString());

            //输出控制，排序
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Turns a comma list into SQL literals: integers are normalized, and everything else is
        /// quoted with embedded quotes doubled. Example: "1, 'A''B', x" becomes 1, then A'B after
        /// unwrapping and becomes 'A''B' after requoting, then 'x', giving "1,'A''B','x'". Blank
        /// input returns "", and an empty item such as in "1,,2" becomes ''.
        /// </summary>
        private static string ToSqlList(string value)
        {
            if (value.Trim().Length == 0) return "";
            string[] parts = value.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                int n;
                if (int.TryParse(p, out n)) { parts[i] = n.ToString(); continue; }
                // Strips outer quotes and collapses doubled quotes first, so an already quoted
                // value is not quoted twice.
                if (p.Length >= 2 && p[0] == '\'' && p[p.Length - 1] == '\'') p = p.Substring(1, p.Length - 2).Replace("''", "'");
                parts[i] = "'" + p.Replace("'", "''") + "'";
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// Entry point. The returned DataSet holds the page data from BuildPageDataTable plus the
        /// "SizeClass" table.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }
        private DataSet pssOpenData()
        {
            string tbTempResult = Generic.GetTmpTableName();
            // The result table must exist before the three inserts, which all add rows to it.
            CreateTempTable(tbTempResult);

            //订货数据
            GetOrderData(tbTempResult);

            //出库数据
            GetDeliveryData(tbTempResult);

            //退货数据
            GetPuReceiptBy3Data(tbTempResult);

            //----------------计算结果------------------
            DataSet dsResult = GetResult(tbTempResult);

            //得到尺码数据，必须在da关闭前执行
            DataTable tbSizeClass = Generic.GetSizeTable(da,tbGoodsFilter);

            // Everything that needs the connection, including the size-table read above, must come
            // before this close.
            da.Close();
            da.ManualConnection = false;

            // A DataTable can belong to only one DataSet, and Add throws ArgumentException
            // otherwise, so it is detached from its current owner first.
            if (tbSizeClass.DataSet != null) tbSizeClass.DataSet.Tables.Remove(tbSizeClass);
            tbSizeClass.TableName = "SizeClass";
            dsResult.Tables.Add(tbSizeClass );

            // Marks all rows Unchanged, so the caller receives the set with no pending changes.
            dsResult.AcceptChanges();            

            return dsResult;
        }

        private void CreateTempTable(string tbTempResult)
        {
            sb.Length = 0;
            // "select top 0 ... into" creates an empty table whose columns copy the types of
            // OrderGoods.Quantity and payments.Amount; the four-table from list only supplies
            // those types, and no rows are copied.
            sb.AppendLine("select top 0 a.Customer_ID,a.[Type],b.Goods_No,c.ColorID,c.Long");
            for (int i = 1; i <=intSizeCount; i++)
            {
                sb.AppendLine(",b.Quantity AS 订货$S" + i.ToString());
            }
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine(",b.Quantity AS 出货$S" + i.ToString());
            }
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine(",b.Quantity AS 收退货$S" + i.ToString());
            }
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine(",b.Quantity AS 净出货$S" + i.ToString());
            }
            sb.AppendLine(",b.Quantity as 订货$数量,b.Quantity as 出货$数量,b.Quantity as 收退货$数量,b.Quantity as 净出货$数量");
            sb.AppendLine(",Pay.Amount as 订货$结算额,Pay.Amount as 出货$结算额,Pay.Amount as 收退货$结算额,Pay.Amount as 净出货$结算额");
            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from Orders a, OrderGoods b,OrderDetail c,payments Pay");
            da.ExecuteNonQuery(sb.ToString());
        }
        
        private void GetOrderData(string tbTempResult)
        {
            string filedetail="";
            filedetail += string.Format("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            filedetail += string.Format("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);

            //订货类型
            string sVar = orderType;
            if (sVar.Length > 0)
            {
                sVar = "and a.[Type] in (" + sVar + ") \n";
                filedetail += sVar;
            }
            else
            {
                // With no types, the whole filter, including the customer and goods checks, is
                // replaced by a false condition, so the insert adds nothing.
                filedetail = "and 1=2 ";
            }

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult );
            sb.AppendLine("(Customer_Id,[Type],Goods_No,ColorID,Long");
            // Order rows fill only the 订货$ columns; the other groups stay NULL, and the SUMs in
            // GetResult skip NULL values.
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "订货$"));
            sb.AppendLine(",订货$数量,订货$结算额)");
            sb.AppendLine("select a.Customer_Id,a.[TYPE] ,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.","") );
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            // The settlement amount multiplies the sizes expression by the line's UnitPrice and
            // sums it per group.
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from Orders a");
            sb.AppendLine("inner join OrderGoods b on a.OrderID=b.OrderID");
            sb.AppendLine("inner join OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendLine(filedetail);
            sb.AppendLine("group by a.Customer_Id,a.[Type] ,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }
        private void GetDeliveryData(string tbTempResult)
        {
            string filedetail = "";
            filedetail += string.Format("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            filedetail += string.Format("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);

            //出库类型
            string sVar = orderType;
            if (sVar.Length > 0)
            {

                // Deliveries match their Mode column against the same type list, and the select
                // stores Mode in the [Type] column.
                sVar = "and a.[mode] in (" + sVar + ") \n";
                filedetail += sVar;
            }
            else
            {
                filedetail = "and 1=2 ";
            }

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult );
            sb.AppendLine("(Customer_Id,[Type],Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "出货$"));
            sb.AppendLine(",出货$数量,出货$结算额");
            // The same delivery values are written twice, to 出货$ and to 净出货$, so net shipment
            // starts out equal to shipment.
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "净出货$"));
            sb.AppendLine(",净出货$数量,净出货$结算额)");
            sb.AppendLine("select a.Customer_Id,a.[Mode] ,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            // Repeats the size, quantity and amount expressions so that they feed the 净出货$ columns
            // listed above.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            // Only posted deliveries of Type 1 or 2 count as shipments.
            sb.AppendLine("where a.Posted=1 and a.Type in (1,2)");
            sb.AppendLine(filedetail);
            sb.AppendLine("group by a.Customer_Id,a.[Mode] ,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }
        private void GetPuReceiptBy3Data(string tbTempResult)
        {
            string filedetail = "";
            filedetail += string.Format("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            filedetail += string.Format("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);

            //退货类型
            string priceTypes = orderType;
            if (priceTypes.Length > 0)
            {

                // Receipts match PriceType against the type list and store it as [Type].
                priceTypes = "and a.[PriceType] in (" + priceTypes + ") \n";
                filedetail += priceTypes;
            }
            else
            {
                filedetail = "and 1=2 ";
            }

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Customer_Id,[Type],Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "收退货$"));
            sb.AppendLine(",收退货$数量,收退货$结算额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "净出货$"));
            sb.AppendLine(",净出货$数量,净出货$结算额)");
            sb.AppendLine("select a.Customer_Id,a.[PriceType] ,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            // Receipt amounts use BalancePrice, not UnitPrice.
            sb.AppendFormat(",sum({0}*b.BalancePrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));

            // The "-c." prefix puts a minus sign before the detail columns, so returns enter 净出货$
            // as negative values. After the SUMs in GetResult, 10 shipped and 3 returned in S1
            // give 10 + (−3) = 7.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
            sb.AppendFormat(",sum({0}*b.BalancePrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "-c."));

            sb.AppendLine("from PuReceipt a");
            sb.AppendLine("inner join PuReceiptGoods b on a.PuReceiptID=b.PuReceiptID");
            sb.AppendLine("inner join PuReceiptDetail c on b.PuReceiptGoodsID=c.PuReceiptGoodsID");
            sb.AppendLine("where a.Posted=1 and a.Type=3");
            sb.AppendLine(filedetail);
            sb.AppendLine("group by a.Customer_Id,a.[PriceType] ,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        private DataSet GetResult(string tbTempResult)
        {
            string selectList;
            string fielditem;
            string fieldnum;
            string fieldprice;
            string fieldamount;

            // The OutItem template may hold the placeholders #尺码#, #数量#, #吊牌额# and #结算额#, which
            // are replaced below.
            selectList = outItemHelper.OutItem;

            fielditem = "";
            // Each line sums one group's size columns again and keeps the group's name prefix.
            fielditem += string.Format("{0} \n", SizeField.GetSizeSinglSumField(intSizeCount, "a.订货$", "订货$"));
            fielditem += string.Format(",{0} \n", SizeField.GetSizeSinglSumField(intSizeCount, "a.出货$", "出货$"));
            fielditem += string.Format(",{0} \n", SizeField.GetSizeSinglSumField(intSizeCount, "a.收退货$", "收退货$"));
            fielditem += string.Format(",{0} \n", SizeField.GetSizeSinglSumField(intSizeCount, "a.净出货$", "净出货$"));

            //数量
            fieldnum = "";
            fieldnum += "Sum(a.订货$数量) as 订货$数量,Sum(a.出货$数量) as 出货$数量";
            fieldnum += ",Sum(a.收退货$数量) as 收退货$数量,Sum(a.净出货$数量) as 净出货$数量";

            fieldprice = "";
            // 吊牌额 uses Goods.UnitPrice from the goods table, while 结算额 was already summed from
            // document prices at insert time.
            fieldprice += "Sum(a.订货$数量*g.UnitPrice) as 订货$吊牌额,Sum(a.出货$数量*g.UnitPrice) as 出货$吊牌额";
            fieldprice += ",Sum(a.收退货$数量*g.UnitPrice) as 收退货$吊牌额,Sum(a.净出货$数量*g.UnitPrice) as 净出货$吊牌额";

            fieldamount = "";
            fieldamount += "Sum(a.订货$结算额) as 订货$结算额,Sum(a.出货$结算额) as 出货$结算额";
            fieldamount += ",Sum(a.收退货$结算额) as 收退货$结算额,Sum(a.净出货$结算额) as 净出货$结算额";

            // The replacement is literal, so a template without a placeholder leaves out that
            // column set.
            selectList = selectList.Replace("#尺码#", fielditem);
            selectList = selectList.Replace("#数量#", fieldnum);
            selectList = selectList.Replace("#吊牌额#", fieldprice);
            selectList = selectList.Replace("#结算额#", fieldamount);

            string tbTempPageResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select " + selectList);
            // MIN gives a single size class for each output group, so the column is valid whatever
            // grouping GroupItem applies.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbTempPageResult);
            sb.AppendFormat(" from {0} a \n", tbTempResult);
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            // The inner joins drop temp rows whose goods, goods/color pair or customer has no
            // matching row.
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            // pt and ys join Customer again on the same key and are available for template columns
            // to use.
            sb.AppendLine(" left join Customer pt on a.Customer_ID = pt.Customer_ID");
            sb.AppendLine(" left join Customer ys on a.Customer_ID = ys.Customer_ID");

            // GroupItem and OrderItem from outItemHelper are appended as they are, and the select
            // list built above must be valid against them.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());
            // Reads the page temp table into the DataSet that Calculate returns.
            DataSet dsResult = Generic.BuildPageDataTable(da, tbTempPageResult);

            return dsResult;
        }
   }
} 
