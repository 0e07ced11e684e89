/*
 * Builds a stock-by-customer report as of one end date and returns it as a DataSet, doing the work
 * in SQL temp tables over one connection that is held open for the whole run. A caller sets
 * DsCondition and UserNo, then calls Calculate. Calculate runs InitData, which opens the
 * connection and reads the filters and options, and then runs pssOpenData. pssOpenData renames the
 * filter key columns, builds the stock table in GetCStock, and builds the retail, cost and
 * company-cost tables only when the requested output text names them. It hands all of them to
 * GetResult, which composes and runs one SELECT INTO whose joins are chosen from that same text.
 * The shared StringBuilder sb is cleared before each query, and the connection is closed at the
 * end of pssOpenData.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Keeps all per-run state in fields (connection, sb, filter table names, options), so an
    /// instance should serve one Calculate call at a time.
    /// </summary>
    public class RptStockByCustomer
    {
        /// <summary>
        /// Must be set before Calculate: InitData reads its "OtherFilter" and "OutItem" tables
        /// without checking that they exist, while "CustomerFilter" and "GoodsFilter" are optional.
        /// </summary>
        public DataSet DsCondition
        {
            set
            {
                _DsCondition = value;
            }
        }
        /// <summary>
        /// Passed to both filter builders in InitData together with the optional filter tables.
        /// </summary>
        public string UserNo
        {
            set
            {
                _UserNo = value;
            }
        }

        //初始化Data
        private void InitData()
        {
            // ManualConnection plus an explicitly opened connection keeps one session for the
            // whole run, so the tempdb tables created by one query stay reachable by the next;
            // pssOpenData closes it and resets the flag.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // Number of size columns (S1..Sn) that GetCStock sums and that the HAVING loop in
            // GetResult walks.
            intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

            //--Find Customer
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // Returns the name of a table, not data; pssOpenData later renames its ID column
                // to Customer_ID, which every later query joins on.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            //--Find Item
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                // Also a table name; its ID column becomes Goods_No in pssOpenData.
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // OtherFilter rows are ID/Data pairs, and a missing row leaves the field default. Here
            // Data "1" gives true and "0" gives false, while non-numeric text throws a
            // FormatException.
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsShowNoQtyRecord'");
            if (drs.Length != 0)
            {
                isShowNoQtyRecord = Convert.ToInt32(drs[0]["Data"].ToString()) > 0;
            }
            //是否横向显示
            drs = null;
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (drs.Length != 0)
            {
                // Convert.ToBoolean on a string accepts only "True" or "False" (any case); "1"
                // throws.
                IsVertical = Convert.ToBoolean(drs[0]["Data"].ToString());
            }

            //--查找截止时间
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            // A present but blank DateEnd leaves EndDate at its field default of today, so blank
            // and missing both mean today.
            if (drs.Length != 0)
            {
                if (drs[0]["Data"].ToString().Trim().Length != 0)
                    EndDate = Convert.ToDateTime(drs[0]["Data"]);
            }
            else
            {
                EndDate = DateTime.Today;
            }
            // Replaces the field's initial helper. OutItem is the select list, and GroupItem and
            // OrderItem carry their GROUP BY and ORDER BY keywords; GetResult relies on this when
            // it appends to them.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// InitData must run first, because pssOpenData uses the connection, filter tables and
        /// options that InitData sets.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 计算报表数据
        /// </summary>
        /// <returns>StockByCustomer 数据集</returns>
        private DataSet pssOpenData()
        {
            string tbRetailPrice = "";
            string tbCompanyCost = "";
            string tbCost = "";
            string m_strOutItem = outItemHelper.OutItem;

            // Must run before any other query, since GetCStock, the price helpers and GetResult
            // all refer to Customer_ID and Goods_No in these tables.
            da.ExecuteNonQuery(String.Format("exec tempdb..sp_rename '{0}.ID','Customer_ID','COLUMN'", tbCustomerFilter));
            da.ExecuteNonQuery(String.Format("exec tempdb..sp_rename '{0}.ID','Goods_No','COLUMN'", tbGoodsFilter));

            // The stock table is always built. The three price tables stay "" when not needed, and
            // GetResult reads "" as "no join".
            string tbCStock = GetCStock();

            //--是否有零售价，有则取出零售价和零售额
            if (m_strOutItem.Contains("零售价") || m_strOutItem.Contains("零售金额"))
            {
                // The test is a substring search over the whole select text, so any output
                // expression containing these words triggers the lookup.
                tbRetailPrice = GetRetailPrice(tbCustomerFilter, tbGoodsFilter);
            }
            //--是否有实际成本价，有则取出实际成本价和实际成本金额
            if (m_strOutItem.Contains("实际成本价") || m_strOutItem.Contains("实际成本金额"))
            {
                // Cost is per goods as of EndDate, not per customer.
                tbCost = GetCostPrice(tbGoodsFilter);
            }
            //--是否有公司成本价，有则取出公司成本价和公司成本金额
            if (m_strOutItem.Contains("公司成本价") || m_strOutItem.Contains("公司成本金额"))
            {
                tbCompanyCost = GetCompanyCostPrice(tbGoodsFilter);
            }
            /*--------------------------------------------------*/
            // 此时由于没有base table作为连接依据，
            // 而GetResult()方法中OutItem可能包含以下字段(没有base table连接，故导致left join底下的语句报错)：
            // 如：(t1关联vPlan会产生病表)
            // 1.零售价和零售额   t1.Goods_No,t2.UnitPrice as 零售价,t1.Quantity*isnull(t2.UnitPrice,0) as 零售额
            // 2.成本信息         left join vPlan t2 on t2.Goods_No=t1.Goods_No
            // 3.公司成本信息     left join CompanyCostPlan cpyp 
            //                              on cpyp.Company_ID = ct.Company_ID and cpyp.Goods_No = t1.Goods_No
            /*--------------------------------------------------*/
            DataSet outDs = GetResult(tbCStock, tbRetailPrice, tbCost, tbCompanyCost);

            // A DataTable can belong to only one DataSet, so it is detached from any DataSet it
            // already belongs to; otherwise Tables.Add would throw ArgumentException.
            DataTable tbSizeClass = Generic.GetSizeTable(da, tbGoodsFilter, "Goods_No");
            if (tbSizeClass.DataSet != null)
                tbSizeClass.DataSet.Tables.Remove(tbSizeClass);
            tbSizeClass.TableName = "SizeClass";
            outDs.Tables.Add(tbSizeClass);
            da.Close();
            da.ManualConnection = false;
            // Marks every row Unchanged, so the caller sees no pending edits.
            outDs.AcceptChanges();
            return outDs;
        }

        /// <summary>
        /// 取出截止时间内的总库存函数
        /// </summary>
        /// <returns></returns>
        private string GetCStock()
        {
            string tbCStock = Generic.GetTmpTableName();
            string tbCStockOfSize = Generic.GetTmpTableName();
            string SizeSumField = SizeField.GetSizeSinglSumField(intSizeCount, "", "");
            string tbStock = Generic.GetTmpTableName();
            // Fills tbStock with per-customer stock up to EndDate; the name is passed by ref, so
            // the helper may replace it.
            new StockHelper(da).ReCalcStockByCustomer(tbGoodsFilter, "Goods_No", tbCustomerFilter, "Customer_ID", EndDate, ref tbStock);

            sb.Length = 0;
            sb.AppendLine("SELECT C.Company_ID, A.Customer_ID, A.Goods_No, A.ColorID, A.Long," + SizeSumField);
            sb.AppendFormat("   ,{0} as Total \n", SizeField.GetSizeSumField(intSizeCount, "A."));
            sb.AppendLine("INTO " + tbCStock);
            sb.AppendLine("FROM " + tbStock + " A");
            sb.AppendLine("             LEFT JOIN Customer C ON A.Customer_ID = C.Customer_ID");
            // EXISTS, not a join, so duplicate keys in a filter table cannot multiply quantities.
            // The LEFT JOIN keeps stock rows whose customer has no Customer row, with Company_ID
            // null.
            sb.AppendLine("WHERE EXISTS (SELECT 1 FROM " + tbCustomerFilter + " WHERE Customer_ID = A.Customer_ID)");
            sb.AppendLine("  AND EXISTS (SELECT 1 FROM " + tbGoodsFilter + " WHERE Goods_No = A.Goods_No)");
            // One row per company, customer, goods, color and Long, with summed size columns and
            // their Total.
            sb.AppendLine("GROUP BY C.Company_ID, A.Customer_ID, A.Goods_No, A.ColorID, A.Long");
            sb.AppendLine("ORDER BY C.Company_ID, A.Customer_ID, A.Goods_No, A.ColorID, A.Long");
            da.ExecuteNonQuery(sb.ToString());

            //--是否有横向切换尺码列清单
            if (IsVertical)
            {

                string tbCStockCol = Generic.GetTmpTableName();

                // The query below reads Size and Quantity from tbCStockCol, so that table holds
                // one row per size instead of S1..Sn columns.
                Generic.AlterRowToColEx(da, tbCStock, tbCStockCol);

                // SELECT INTO fails when its target exists, and the rebuilt table reuses the name
                // tbCStock, so the old table is dropped first; callers keep one table name either
                // way.
                da.ExecuteNonQuery("p_DropTable " + tbCStock);


                sb.Length = 0;
                // In this layout Total is the quantity of one size, which the vertical HAVING in
                // GetResult tests.
                sb.AppendLine("SELECT Company_ID, Customer_ID, Goods_No, ColorID, Long, Size, SUM(Quantity) AS Total");
                sb.AppendLine("INTO " + tbCStock);
                sb.AppendLine("FROM " + tbCStockCol);
                sb.AppendLine("GROUP BY Company_ID, Customer_ID, Goods_No, ColorID, Long, Size");
                sb.AppendLine("ORDER BY Company_ID, Customer_ID, Goods_No, ColorID, Long, Size");
                da.ExecuteNonQuery(sb.ToString());

                da.ExecuteNonQuery("p_DropTable " + tbCStockCol);
            }

            sb.Length = 0;
            // Indexes the columns that GetResult joins on: Customer_ID (t2, Customer), Goods_No
            // (every join) and Company_ID (t4).
            sb.AppendFormat("CREATE INDEX [K_Customer_ID] ON [{0}]([Customer_ID] ASC)", tbCStock);
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            sb.AppendFormat("CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)", tbCStock);
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            sb.AppendFormat("CREATE INDEX [K_Company_ID] ON [{0}]([Company_ID] ASC)", tbCStock);
            da.ExecuteNonQuery(sb.ToString());
            return tbCStock;
        }

        private string GetRetailPrice(string CustomerTable, string GoodsTable)
        {
            string tbRetailPrice = Generic.GetTmpTableName();
            PriceHelper pHlp = new PriceHelper(da);
            pHlp.GetCustomerGoodsRetailPrice(CustomerTable, "Customer_ID", GoodsTable, "Goods_No", ref tbRetailPrice);

            // Renamed because output expressions refer to t2.UnitPrice; t2 is joined on both
            // Customer_ID and Goods_No.
            da.ExecuteNonQuery(string.Format("exec tempdb.sys.sp_rename '[{0}].Price','UnitPrice'", tbRetailPrice));
            return tbRetailPrice;
        }

        private string GetCostPrice(string GoodsTable)
        {
            string tbCost = Generic.GetTmpTableName();
            CostHelper costHelper = new CostHelper(da);
            // GetResult joins this as t3 on Goods_No alone, so one cost applies to every customer.
            costHelper.CalCost(GoodsTable, "Goods_No", EndDate, ref tbCost);
            return tbCost;
        }

        private string GetCompanyCostPrice(string GoodsTable)
        {
            string tbCompanyCost = Generic.GetTmpTableName();

            string tbTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select distinct a.Company_ID ");
            sb.AppendLine("from Customer a");
            // Uses the customer filter field rather than a parameter; rows with a null or blank
            // Company_ID are skipped.
            sb.AppendFormat("where Exists(select 1 from {0} where Customer_ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendLine("and isnull(Company_ID,'')<>''");

            DataTable dtbCompany = da.ExecuteQueryDataTable(sb.ToString());

            sb.Length = 0;
            // TOP 0 with SELECT INTO creates an empty table with the column types of Company_ID,
            // Goods_No and CostPrice; the cross join yields no rows.
            sb.AppendLine("select top 0 c.Company_ID,vp.Goods_No,vp.CostPrice");
            sb.AppendLine("into " + tbCompanyCost);
            sb.AppendLine("from Company c,vPlan vp");

            da.ExecuteNonQuery(sb.ToString());

            CostHelper costHelper = new CostHelper(da);

            // Example: two companies and three filtered goods give up to six rows, each tagged
            // with its company. With no companies the table stays empty and every t4 column is
            // null.
            foreach (DataRow drGoods in dtbCompany.Rows)
            {
                sb.Length = 0;
                costHelper.CalCompanyCost(GoodsTable, "Goods_No", drGoods[0].ToString(), EndDate, ref tbTemp);

                sb.AppendLine("insert into " + tbCompanyCost);
                // The company ID goes in as a literal with single quotes doubled.
                sb.AppendFormat("select '{0}',Goods_No,CostPrice \n", drGoods[0].ToString().Replace("'", "''"));
                sb.AppendLine("from " + tbTemp);

                da.ExecuteNonQuery(sb.ToString());

                // Dropped each pass so the same name can be reused by CalCompanyCost in the next
                // pass.
                da.ExecuteNonQuery("P_DropTable " + tbTemp);
            }

            sb.Length = 0;
            sb.AppendFormat("CREATE INDEX [K_Company_ID] ON [{0}]([Company_ID] ASC)", tbCompanyCost);
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            sb.AppendFormat("CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)", tbCompanyCost);
            da.ExecuteNonQuery(sb.ToString());
            return tbCompanyCost;
        }

        private DataSet GetResult(string tbCStock, string tbRetailPrice, string tbCost, string tbCompanyCost)
        {
            string outPutTable = Generic.GetTmpTableName();
            string OutItem = outItemHelper.OutItem;
            string GroupItem = outItemHelper.GroupItem;
            string OrderItem = outItemHelper.OrderItem;

            // "#尺码#" is the size placeholder inside OutItem and is replaced per layout before the
            // query is built.
            if (OutItem.Contains("#尺码#"))
            {
                if (IsVertical)//是否有横向切换尺码列清单
                {
                    OutItem = OutItem.Replace("#尺码#", "t1.Size AS 尺码");
                    //表头在报表上显示为#物料尺码#，改为#尺码#

                    if (GroupItem.Length > 0)
                    {
                        // t1.Size must be grouped to appear in the grouped select, and
                        // DisplayIndex from vGoodsSize orders sizes. Example: an empty GroupItem
                        // becomes "GROUP BY t1.Size, vgz.DisplayIndex".
                        GroupItem = GroupItem + ", t1.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        GroupItem = "GROUP BY t1.Size, vgz.DisplayIndex";
                    }

                    if (OrderItem.Length > 0)
                    {
                        OrderItem = OrderItem + ", vgz.DisplayIndex";
                    }
                    else
                    {
                        OrderItem = "ORDER BY vgz.DisplayIndex";
                    }

                }
                else
                {
                    // The horizontal layout puts the summed columns t1.S1..Sn in place of the
                    // placeholder.
                    OutItem = OutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "t1.", ""));
                }
            }
            string tbTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select " + OutItem);
            // MIN keeps this extra column valid under the GROUP BY clause.
            sb.AppendLine(", MIN(G.Size_Class) AS __SizeClass__ into " + outPutTable); //sql server 2008 不允许空表 select into
            sb.AppendFormat("from {0} t1 \n", tbCStock);
            // Inner joins drop stock rows with no matching customer, goods, or goods-color pair.
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=t1.Customer_ID");
            sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");

            // Aliases t2, t3 and t4 are fixed, because OutItem expressions refer to them by name.
            if (!string.IsNullOrWhiteSpace(tbRetailPrice))
            {
                sb.AppendFormat("left join {0} t2 on t2.Customer_ID=t1.Customer_ID and t2.Goods_No=t1.Goods_No \n", tbRetailPrice);
            }
            if (!string.IsNullOrWhiteSpace(tbCost))
            {
                sb.AppendFormat("left join {0} t3 on t3.Goods_No=t1.Goods_No \n", tbCost);
            }
            if (!string.IsNullOrWhiteSpace(tbCompanyCost))
            {
                sb.AppendFormat("left join {0} t4 on t4.Goods_No=t1.Goods_No and t4.Company_ID=t1.Company_ID \n", tbCompanyCost);
            }
            // These joins are chosen by substring search in OutItem after the size placeholder has
            // been replaced.
            if (OutItem.Contains("计划成本") || OutItem.Contains("物料成本") || OutItem.Contains("加工成本"))
            {
                sb.AppendLine("left join vPlan vp on vp.Goods_No=t1.Goods_No");
            }

            if (OutItem.Contains("渠道吊牌价") || OutItem.Contains("渠道吊牌额"))
            {
                sb.AppendLine("left join vGoodsDpPrice vdp on vdp.Goods_No=t1.Goods_No and vdp.Customer_ID=t1.Customer_ID");
            }

            if (OutItem.Contains("公司计划成本"))
            {
                sb.AppendLine("left join CompanyCostPlan cpyp on cpyp.Company_ID = ct.Company_ID and cpyp.Goods_No = t1.Goods_No");
            }
            //横向转纵向
            if (IsVertical)
            {
                // Added only in the vertical layout, since only that stock table has a Size
                // column; GroupItem and OrderItem refer to vgz.DisplayIndex.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = t1.Goods_No AND vgz.Size = t1.Size");
                if (OutItem.Contains("条形码"))
                {
                    string tb = Generic.GetBarcodeTable(da, tbCStock);
                    // Barcodes match on goods, color, Long and size, so each size row gets its own
                    // barcode.
                    sb.AppendLine(string.Format(@"LEFT JOIN {0} bc ON t1.Goods_No = bc.Goods_No 
                                AND t1.ColorID = bc.ColorID AND t1.[Long] = bc.[Long] AND vgz.Size = bc.Size ", tb));
                }
            }
            sb.AppendLine(GroupItem);
            if (!IsVertical)//横向的.
            {
                if (!isShowNoQtyRecord)//是否要显示没有库存的记录
                {
                    // Example with intSizeCount 3: "( isnull(sum(t1.S1),0)<>0 or
                    // isnull(sum(t1.S2),0)<>0 or isnull(sum(t1.S3),0)<>0 )". A group is kept when
                    // any size sum is nonzero, negative included.
                    string strHavingSQLSizeCol = "(";
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        if (i != 1)
                            strHavingSQLSizeCol = strHavingSQLSizeCol + " or ";
                        strHavingSQLSizeCol = strHavingSQLSizeCol + " isnull(sum(t1.S" + i.ToString() + "),0)<>0 ";
                    }
                    strHavingSQLSizeCol += " )";
                    sb.AppendLine("having  " + strHavingSQLSizeCol);//使用top N查询返回的结果集不符合设置show No  Qty 的值
                }
            }
            else if (IsVertical)//纵向的
            {
                if (!isShowNoQtyRecord)//是否要显示没有库存的记录
                {
                    // In the vertical layout each row is one size, so its Total alone decides.
                    sb.AppendLine("having  isnull(sum(t1.Total),0)<>0");//使用top N查询返回的结果集不符合设置show No  Qty 的值
                }
            }

            sb.AppendLine(OrderItem);
            da.ExecuteNonQuery(sb.ToString());
            /*----------------------------------------*/
            //此时由于没有base table作为连接依据，
            //而该方法中OutItem可能包含以下字段(没有base table连接，故导致left join底下的语句报错)：
            // 如：(t1关联vPlan会产生病表)
            // 1.零售价和零售额   t1.Goods_No,t2.UnitPrice as 零售价,t1.Quantity*isnull(t2.UnitPrice,0) as 零售额
            // 2.成本信息         left join vPlan t2 on t2.Goods_No=t1.Goods_No
            // 3.公司成本信息     left join CompanyCostPlan cpyp 
            //                              on cpyp.Company_ID = ct.Company_ID and cpyp.Goods_No = t1.Goods_No
            /*----------------------------------------*/


            DataSet ds = Generic.BuildPageDataTable(da, outPutTable);
            // pssOpenData adds the SizeClass table to this DataSet before returning it.
            return ds;
        }

        private DataSet _DsCondition;
        private string _UserNo;

        /// <summary>
        /// Names of tempdb tables, not data; their key columns are renamed in pssOpenData.
        /// </summary>
        private string tbCustomerFilter;    //Customer条件集
        private string tbGoodsFilter;       //Item条件集

        /// <summary>
        /// Shared by every query builder, each of which sets Length to 0 before appending.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();

        private DataAccess da;
        /// <summary>
        /// Kept when DateEnd is missing or blank.
        /// </summary>
        private DateTime EndDate = DateTime.Today;
        private int intSizeCount = 0;
        /// <summary>
        /// True gives one row per size (t1.Size, Total per size); false gives the size columns
        /// S1..Sn on one row.
        /// </summary>
        private bool IsVertical = false; //是否横向切换尺码列清单
        /// <summary>
        /// When false, GetResult adds a HAVING clause that drops groups with zero stock.
        /// </summary>
        private bool isShowNoQtyRecord = false;
    }
}
