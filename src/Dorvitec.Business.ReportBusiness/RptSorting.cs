/*
 * Builds a sorting-bill report as a DataSet from one open database connection. Calculate first
 * runs InitData, which opens the connection, builds permission-scoped customer, goods and
 * warehouse filter tables and reads the report options. GetBillData then copies the matching
 * Sorting, SortingGoods and SortingDetail rows into a temp table. Either GetResult (one row per
 * group, with size columns) or GetVerticalResult (one row per size, with barcodes) turns that
 * table into the output. DsCondition and UserNo must be set before Calculate, and the shared
 * StringBuilder is cleared before each statement it builds.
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
 public   class RptSorting
    {
        /// <summary>
        /// Shared by GetBillData and GetResult, each of which resets Length to 0 first;
        /// GetVerticalResult declares its own local builder instead.
        /// </summary>
        private System.Text.StringBuilder sb = new System.Text.StringBuilder();
        /// <summary>
        /// Must hold the tables OtherFilter and OutItem; CustomerFilter, GoodsFilter and
        /// WarehouseFilter are optional. OtherFilter rows are looked up by their ID column and read
        /// through their Data column.
        /// </summary>
        private DataSet _DsCondition;

        /// <summary>
        /// Write-only. If it is not set before Calculate, InitData throws a NullReferenceException
        /// on _DsCondition.Tables.
        /// </summary>
        public DataSet DsCondition
        {
            set { this._DsCondition = value; }
        }
        private string _UserNo;

        /// <summary>
        /// Passed to each of the three GetXFilterByRight calls, so the filter tables reflect this
        /// user's rights.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Names of filter tables returned by Generic. Each gets an index on ID and is probed with
        /// Exists in GetBillData.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private string tbWarehouseFilter;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns S1..Sn, read from Commons.GetSizeCount; it drives every
        /// size-field expression built below.
        /// </summary>
        private int intSizeCount = 0;
        private bool IsVerticalSize = false;

        /// <summary>
        /// One connection held across every statement from InitData until pssOpenData closes it.
        /// </summary>
        DataAccess da;

        private void InitData()
        {
            da = new DataAccess();
            // ManualConnection is set together with an explicit connection, so later
            // ExecuteNonQuery calls reuse this connection; pssOpenData sets it back to false after
            // closing.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            intSizeCount = Commons.GetSizeCount();

            //Create Filter
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // The user's chosen customer list is combined with UserNo rights; when no
                // CustomerFilter table is supplied, null is passed instead.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column that the Exists subqueries in GetBillData match against.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            //Other Filter
            IsVerticalSize = false;
            // OtherFilter is required here; the vertical layout is chosen only when the
            // IsVerticalSize row's Data is exactly "1".
            DataRow[] dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVerticalSize'");
            if (dr.Length > 0)
            {
                if (dr[0]["Data"].ToString() == "1") IsVerticalSize = true;
            }

            //Parse out field
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Each call re-runs InitData, which opens a new connection and creates new filter tables.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }
        private DataSet pssOpenData()
        {
            string tbResult = Generic.GetTmpTableName();                //最终结果
            string tbBillData = Generic.GetTmpTableName();              //通过验收条件过滤后的数据
            // Must run before either builder, because both read from tbBillData.
            GetBillData(tbBillData);                                    //Get Target Bill Data

            DataSet dsResult = null;
            DataTable dtSizeClass = null;
            if (IsVerticalSize)
            {
                dsResult = GetVerticalResult(tbResult, tbBillData);     //Build Vertical Result
            }
            else
            {
                dsResult = GetResult(tbResult, tbBillData);             //Build Result

                //Get Size Class Table
                dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
                // A DataTable can belong to only one DataSet, so it is detached first; otherwise
                // Tables.Add throws an ArgumentException.
                if (dtSizeClass.DataSet != null) dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
                dtSizeClass.TableName = "SizeClass";
                dsResult.Tables.Add(dtSizeClass);
            }

            //Close Connection
            da.Close();
            da.ManualConnection = false;

            // Marks every row Unchanged, so the caller receives no pending row states.
            dsResult.AcceptChanges();
            return dsResult;
        }

        /// <summary>
        /// Creates tbBillData with SELECT INTO. The WHERE clause is assembled from OtherFilter
        /// rows, each condition beginning with "and" so it can follow "where 1=1".
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            string filter = "";
            DataRow[] dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'Posted'");
            if (dr.Length > 0)
            {
                // Single quotes are doubled so the value stays inside its SQL string literal.
                filter += "and a.Posted='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
            }

            dr = null;
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'Flag'");
            if (dr.Length > 0)
            {
                filter += "and a.Flag='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
            }

            dr = null;
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateBegin'");
            if (dr.Length > 0)
            {
                filter += string.Format("and a.Sorting_Date >='{0}' \n", dr[0]["Data"].ToString().Replace("'", "''"));
            }

            dr = null;
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateEnd'");
            if (dr.Length > 0)
            {
                filter += string.Format("and a.Sorting_Date<='{0}' \n", dr[0]["Data"].ToString().Replace("'", "''"));
            }

            dr = null;
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedDateBegin'");
            if (dr.Length > 0)
            {
                filter += string.Format("and a.PostedDate>='{0}' \n", dr[0]["Data"].ToString().Replace("'", "''"));
            }

            dr = null;
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedDateEnd'");
            if (dr.Length > 0)
            {
                filter += string.Format("and a.PostedDate<='{0}' \n", dr[0]["Data"].ToString().Replace("'", "''"));
            }

            dr = null;
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillNo'");
            if (dr.Length > 0)
            {
                // BillNo and PostUser are substring matches, so "12" matches any SortingID
                // containing 12.
                filter += string.Format("and a.SortingID like '%{0}%' \n", dr[0]["Data"].ToString().Replace("'", "''"));
            }

            dr = null;
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostUser'");
            if (dr.Length > 0)
            {
                filter += string.Format("and a.PostUser like '%{0}%' \n", dr[0]["Data"].ToString().Replace("'", "''"));
            }


            #region Get  Filter Condition

            // Index 0 stays false; the loop reads chk1 to chk8. Each of those rows must exist in
            // OtherFilter, or dr[0] throws an IndexOutOfRangeException.
            bool[] chk = new bool[9] { false, false, false, false, false, false, false, false, false };
            for (int i = 1; i < chk.Length; i++)
            {
                dr = null;
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'chk" + i.ToString() + "'");
                chk[i] = Convert.ToBoolean(dr[0]["Data"]);
            }

            // chk5 and chk7 select DP_Flag 1 and 0, and Substring(2) drops the leading "or". With
            // both checked this gives " and (a.DP_Flag=1 or a.DP_Flag=0 )".
            string flag = (chk[5] ? "or a.DP_Flag=1 " : "") + (chk[7] ? "or a.DP_Flag=0 " : "");
            if (!flag.Equals("")) flag = " and (" + flag.Substring(2) + ")";

            string exchange = (chk[6] ? "or a.Exchange=1 " : "") + (chk[8] ? "or a.Exchange=0 " : "");
            if (!exchange.Equals("")) exchange = " and (" + exchange.Substring(2) + ")";

            // When no DP_Flag box or no Exchange box is checked, filter is replaced rather than
            // appended. This discards the date and text conditions above and makes the query
            // return no rows.
            if (flag == "" || exchange == "")
            {
                filter = "and 1=2 \n";
            }
            else
            {
                filter += flag + exchange + " \n";
            }
            // chk1 to chk4 add the bill types to an IN list, and Remove(0, 1) strips the first
            // comma. When none are checked, filter again becomes a condition that matches nothing.
            string strType = "";
            if (chk[1]) strType += ",'期货'";
            if (chk[2]) strType += ",'补货'";
            if (chk[3]) strType += ",'铺货'";
            if (chk[4]) strType += ",'买断'";
            if (strType.Length > 0)
            {
                strType = "and a.[Type] in (" + strType.Remove(0, 1) + ") \n";
                filter += strType;
            }
            else
            {
                filter = "and 1=2 ";
            }
            #endregion

            sb.Length = 0;
            // One row per bill, goods, color and length. The per-size sums come from SizeField,
            // and Quantity holds their total.
            sb.AppendLine("select a.SortingID,a.Manual_ID,a.Sorting_Date,a.Warehouse_No,a.Customer_ID");
            sb.AppendLine(",a.OrderID,a.[TYPE],a.FreightMode,a.AddressID,CAST(a.Remark AS VarChar(200)) as Remark");
            sb.AppendLine(",a.Input_Date,a.PostedDate,convert(char(10),A.PostedTime,108) AS PostedTime, a.Operator,a.Postuser");
            sb.AppendLine(",b.Goods_no ,b.[UnitPrice],b.[NotTaxPrice],b.[TaxRate],b.[Explain],C.[ColorID],C.[Long]");
            // Labels the four combinations of dp_flag and exchange. This is why both columns
            // appear in the GROUP BY below.
            sb.AppendLine(",case when a.dp_flag=1 then (case when a.exchange=1 then '可备,换货' ");
            sb.AppendLine("else '可备,非换货' end) else (case when a.exchange=1 then '非可备,换货' ");
            sb.AppendLine("else '非可备,非换货' end) end AS SortingStatus");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("into " + tbBillData);
            sb.AppendLine("FROM Sorting a ");
            sb.AppendLine("INNER JOIN SortingGoods b ON a.SortingID=b.SortingID");
            sb.AppendLine("INNER JOIN SortingDetail c on b.SortingGoodsID=c.SortingGoodsID");
            sb.AppendLine("where 1=1");
            // Each Exists keeps only rows whose warehouse, customer or goods appears in the
            // matching filter table.
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine(filter);
            sb.AppendLine("group by a.SortingID,a.Manual_ID,a.Sorting_Date,a.Warehouse_No,a.Customer_ID");
            sb.AppendLine(",a.OrderID,a.[TYPE],a.FreightMode,a.AddressID,CAST(a.Remark AS VarChar(200))");
            sb.AppendLine(",a.Input_Date,A.PostedTime,a.PostedDate,a.Operator,a.Postuser");
            sb.AppendLine(",b.Goods_no ,b.[UnitPrice],b.[NotTaxPrice],b.[TaxRate],b.[Explain],c.[ColorID],c.[Long],a.dp_flag,a.exchange");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Produces the horizontal layout, with one column per size, from tbBillData joined to the
        /// goods, customer and warehouse tables.
        /// </summary>
        private DataSet GetResult(string tbResult, string tbBillData)
        {
            // The #尺码# placeholder expands to the per-size columns with prefix "a.". One leading
            // and one trailing comma are then trimmed. An empty OutItem makes Substring throw an
            // ArgumentOutOfRangeException.
            string strOutItem = outItemHelper.OutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            if (strOutItem.Substring(0, 1).Equals(","))
            {
                strOutItem = strOutItem.Substring(1);
            }
            if (strOutItem.Substring(strOutItem.Length - 1).Equals(","))
            {
                strOutItem = strOutItem.Substring(0, strOutItem.Length - 1);
            }
            string tbSizeClass = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" select " + strOutItem);          //结果集
            // Each result group carries one size class, the smallest Size_Class among its goods.
            sb.AppendLine("  , MIN(g.Size_Class) AS __SizeClass__");        //增加SizeClass字段
            sb.AppendLine(" into " + tbSizeClass);
            sb.AppendFormat(" from {0} A \n", tbBillData);
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine(" inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine(" inner join vGoodsDpPrice vdp on vdp.Goods_No=a.Goods_No and vdp.Customer_ID=a.Customer_ID");
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            sb.AppendLine(" left join CustomerAddress ca on ca.Customer_ID=a.Customer_ID and ca.AddressID=a.AddressID");
            sb.AppendLine(" LEFT JOIN [right] ou ON a.operator=ou.userNo");
            sb.AppendLine(" LEFT JOIN [right] pu ON a.postuser=pu.userNo");
            // GroupItem and OrderItem are appended directly after the joins, so each must contain
            // its whole clause or be empty.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());

            // Reads the finished temp table into the returned DataSet; pssOpenData then adds the
            // SizeClass table.
            DataSet ds = Generic.BuildPageDataTable(da, tbSizeClass);

            return ds;
        }
        /// <summary>
        /// Produces the vertical layout, turning size columns into rows before the output select,
        /// and adds a barcode join.
        /// </summary>
        private DataSet GetVerticalResult(string tbResult, string tbBillData)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string tbTemp = Generic.GetTmpTableName(); //将尺码栏位拉成行栏位

            sb.Length = 0;
            // Builds a CASE that picks the size column named by GS.FieldName. With intSizeCount =
            // 2 it reads ", CASE  WHEN GS.FieldName = 'S1' THEN S1 WHEN GS.FieldName = 'S2' THEN
            // S2 END As Quantity". A FieldName outside S1..Sn yields NULL.
            sb.Append(", CASE ");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN S{0}", (i).ToString());
            }
            sb.Append(" END As Quantity");
            string strSizeField = sb.ToString();

            sb.Length = 0;
            sb.AppendLine(" SELECT A.SortingID, A.Manual_ID, A.Sorting_Date, A.Warehouse_No, A.Customer_ID,");
            sb.AppendLine("        A.OrderID, A.[Type], A.FreightMode, A.AddressID, A.Remark, A.Input_Date, A.PostedDate, A.PostedTime, A.Operator, A.Postuser,");
            sb.AppendLine("        A.Goods_no, A.UnitPrice, A.NotTaxPrice, A.TaxRate, A.Explain, A.ColorID, A.Long, GS.Size, A.SortingStatus" + strSizeField);
            sb.AppendLine(" INTO [" + tbTemp + "]");
            // Joining vGoodsSize repeats each bill row once per size defined for its goods.
            sb.AppendLine(" FROM [" + tbBillData + "] A INNER JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No");
            da.ExecuteNonQuery(sb.ToString());

            // Drops sizes with a NULL or zero quantity, so only sizes actually sorted remain.
            da.ExecuteNonQuery(string.Format("DELETE FROM [{0}] WHERE ISNULL(Quantity,0) = 0", tbTemp));

            // The barcode table is built from the unpivoted rows and joined on goods, color,
            // length and size.
            string tbBarcode = Generic.GetBarcodeTable(da, tbTemp);      

            string strOutItem = outItemHelper.OutItem;
            string strGroupItem = outItemHelper.GroupItem;
            // In this layout the placeholder becomes one Size column, and A.Size is added to the
            // group clause so the select stays valid when grouping.
            if (strOutItem.Contains("#尺码#"))
            {
                strOutItem = strOutItem.Replace("#尺码#", "A.Size As 尺码");
                strGroupItem += ", A.Size";
            }

            if (strOutItem.Substring(0, 1).Equals(","))
            {
                strOutItem = strOutItem.Substring(1);
            }
            if (strOutItem.Substring(strOutItem.Length - 1).Equals(","))
            {
                strOutItem = strOutItem.Substring(0, strOutItem.Length - 1);
            }

            string tbResultTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT " + strOutItem);
            sb.AppendLine(" INTO " + tbResultTemp);
            sb.AppendLine(" FROM [" + tbTemp + "] A");
            sb.AppendLine("      INNER JOIN Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine("      INNER JOIN vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine("      INNER JOIN Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine("      INNER JOIN Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine("      INNER JOIN vGoodsDpPrice vdp on vdp.Goods_No=a.Goods_No and vdp.Customer_ID=a.Customer_ID");
            sb.AppendLine("      LEFT  JOIN vPlan vp on vp.Goods_No=a.Goods_No");
            sb.AppendLine("      LEFT  JOIN CustomerAddress ca on ca.Customer_ID=a.Customer_ID and ca.AddressID=a.AddressID");
            sb.AppendLine("      LEFT  JOIN [" + tbBarcode + "] bc ON A.Goods_No = bc.Goods_No AND A.ColorID = bc.ColorID "); //Add BarCode Table Here.
            sb.AppendLine("             AND A.Long = bc.Long AND A.Size = bc.Size");
            sb.AppendLine(" LEFT JOIN [right] ou ON a.operator=ou.userNo");
            sb.AppendLine(" LEFT JOIN [right] pu ON a.postuser=pu.userNo");
            sb.AppendLine(strGroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());

            // Unlike the horizontal path, no SizeClass table is added to this DataSet.
            DataSet ds = Generic.BuildPageDataTable(da, tbResultTemp);

            return ds;
        }
    }
}
