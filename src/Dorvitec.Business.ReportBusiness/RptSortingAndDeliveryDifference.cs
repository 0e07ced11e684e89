/*
 * Builds a report comparing quantities on Sorting bills with quantities on the Delivery bills that
 * carry their SortingID, per sorting bill, goods, color and Long, with differences in 配出差 columns.
 * Calculate first runs InitData, which opens one shared connection, resolves and indexes the
 * customer and warehouse filter tables, and reads three OtherFilter flags. GetSortingData and
 * GetDeliveryData then fill two temporary tables. Either GetResultData (size columns side by side)
 * or GetVerticalResultData (one row per size) joins them into the final table, and a SizeClass
 * table is appended. One shared StringBuilder is reset before each statement.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;

using Dorvitec;
using Dorvitec.DB;
using Torvoza.Common.Dal;


namespace Dorvitec.Business.ReportBusiness
{
    public class RptSortingAndDeliveryDifference
    {
        private StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();
        Dorvitec.DB.DataAccess da;
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Set in InitData from Commons.GetSizeCount, so size-dependent SQL is valid only after
        /// InitData has run.
        /// </summary>
        private int intSizeCount = 0;

        private string tbCustomerFilter;
        private string tbWarehouseFilter;

        /// <summary>
        /// Only the exact Data string "1" sets a flag. IsVerticalSize chooses the one-row-per-size
        /// layout. IsComplete limits deliveries to posted ones with a SortingID and makes the join
        /// an inner join. IsShowDiff keeps only rows with a nonzero difference.
        /// </summary>
        private bool IsVerticalSize = false;
        private bool IsComplete = false;
        private bool IsShowDiff = false;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        private void InitData()
        {
            // The same connection, held open by ManualConnection, serves every later command until
            // pssOpenData closes it.
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

            #region 过滤
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else { tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo); }
            // Adds an index named ID on the filter table's ID column, which every query tests with
            // Exists. The statement fails if that table already has an index with this name.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else { tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo); }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));
            #endregion

            // The flags are reset so that a second Calculate on the same instance keeps nothing
            // from earlier conditions.
            IsVerticalSize = false;
            IsComplete = false;
            IsShowDiff = false;
            // OtherFilter is required here: it is indexed directly, and a missing table makes
            // Select throw NullReferenceException.
            DataRow[] drs0 = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVerticalSize'");
            DataRow[] drs1 = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsComplete'");
            DataRow[] drs2 = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsShowDiff'");
            if (drs0.Length != 0)
            {
                if (drs0[0]["Data"].ToString() == "1") IsVerticalSize = true;
            }

            if (drs1.Length != 0)
            {
                if (drs1[0]["Data"].ToString() == "1") IsComplete = true;
            }

            if (drs2.Length != 0)
            {
                if (drs2[0]["Data"].ToString() == "1") IsShowDiff = true;
            }
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Both source tables are filled before either result method runs, because each result
        /// method reads both tables.
        /// </summary>
        private DataSet pssOpenData()
        {
            string tbSorting = Generic.GetTmpTableName();
            string tbDelivery = Generic.GetTmpTableName();

            GetSortingData(tbSorting);
            GetDeliveryData(tbDelivery);

            DataSet ds = null;
            DataTable table = null;
            if(IsVerticalSize)
                ds = GetVerticalResultData(tbSorting, tbDelivery);
            else 
                ds = GetResultData(tbSorting, tbDelivery);

            // A DataTable can belong to only one DataSet, so the size table is detached from any
            // owner before it is renamed and added.
            table = Generic.GetSizeTable(da,"");
            if (table.DataSet != null) table.DataSet.Tables.Remove(table);
            table.TableName = "SizeClass";
            ds.Tables.Add(table);
            

            da.Close();
            
            da.ManualConnection = false;
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// Writes sorting bill lines into tbSorting. The column names, such as 配货数$S1 and 配货数$合计,
        /// are the names the two result methods refer to later.
        /// </summary>
        private void GetSortingData(string tbSorting)
        {
            string strWhere = "";
            List<IDataParameter> lstPs = new List<IDataParameter>();
            DataRow[] drs;
            // Each optional OtherFilter row adds one AND clause and one parameter. All values pass
            // as NVarChar strings, so SQL Server converts them when comparing with Posted and the
            // date columns.
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Posted'");
            if (drs.Length != 0)
            {
                strWhere = strWhere + "and a.Posted=@Posted \n";
                IDataParameter _Posted = da.AddParameter("@Posted", DataAccess.DataType.NVarChar);
                _Posted.Value = drs[0]["Data"].ToString();
                lstPs.Add(_Posted);
            }
            drs = null;
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateBegin'");
            if (drs.Length != 0)
            {
                strWhere += "and a.Sorting_Date >=@BillDateBegin \n";
                IDataParameter _BillDateBegin = da.AddParameter("@BillDateBegin", DataAccess.DataType.NVarChar);
                _BillDateBegin.Value = drs[0]["Data"].ToString();
                lstPs.Add(_BillDateBegin);
            }
            drs = null;
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateEnd'");
            if (drs.Length != 0)
            {
                strWhere += "and a.Sorting_Date<=@BillDateEnd \n";
                IDataParameter _BillDateEnd = da.AddParameter("@BillDateEnd", DataAccess.DataType.NVarChar);
                _BillDateEnd.Value = drs[0]["Data"].ToString();
                lstPs.Add(_BillDateEnd);
            }
            drs = null;
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedDateBegin'");
            if (drs.Length != 0)
            {
                strWhere += "and a.PostedTime>=@PostedDateBegin \n";
                IDataParameter _PostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.NVarChar);
                _PostedDateBegin.Value = drs[0]["Data"].ToString();
                lstPs.Add(_PostedDateBegin);
            }
            drs = null;
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedDateEnd'");
            if (drs.Length != 0)
            {
                strWhere += "and a.PostedTime<=@PostedDateEnd \n";
                IDataParameter _PostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.NVarChar);
                _PostedDateEnd.Value = drs[0]["Data"].ToString();
                lstPs.Add(_PostedDateEnd);
            }

            sb.Length = 0;
            sb.AppendLine("select a.SortingID as 配货单号,a.Warehouse_No as 仓库编号,a.Customer_id as 店铺编号");
            sb.AppendLine(",a.Sorting_Date as 配货日期,a.PostedTime as 配货审核日期,a.Operator as 配货人,a.PostUser as 配货审核人");
            // Flag 0 shows as 未完成; any other value, NULL included, falls to ELSE and shows as 完成.
            sb.AppendLine(",case a.Flag when 0 then '未完成' else '完成' end as 状态");
            sb.AppendLine(",b.Goods_No as 货号,c.ColorID as 颜色编号, C.[Long] as 内长" );

            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "配货数$"));
            sb.AppendFormat(",{0} as 配货数$合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("into " + tbSorting);
            sb.AppendLine("from Sorting a");
            sb.AppendLine("inner join SortingGoods b on a.SortingID=b.SortingID");
            sb.AppendLine("inner join SortingDetail c on b.SortingGoodsID=c.SortingGoodsID");
            // The condition 1=1 lets every following condition begin with and, including the
            // optional strWhere lines.
            sb.AppendLine("where 1=1");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendLine(strWhere);
            sb.AppendLine("group by  a.SortingID ,a.Warehouse_No ,a.Customer_id,a.Sorting_Date,a.PostedTime ,a.Operator ,a.PostUser,a.Flag ,b.Goods_No,c.ColorID, C.[Long] ");

            DataAccess.CommandStruct commandStruct = new DataAccess.CommandStruct();
            commandStruct.CommandText = sb.ToString();
            commandStruct.Parameters = lstPs.ToArray();
            commandStruct.CommandType = CommandType.Text;
            da.ExecuteNonQuery(commandStruct);
            
        }

        /// <summary>
        /// Writes delivery lines into tbDelivery, keeping SortingID so they can be matched to
        /// sorting bills. Only the rights filters and IsComplete apply here; the date and Posted
        /// conditions used for sorting data do not.
        /// </summary>
        private void GetDeliveryData(string tbDelivery)
        {
            sb.Length = 0;
            sb.AppendLine("select a.SortingID as 配货单号,a.DeliveryID as 出货单");
            sb.AppendLine(",a.Delivery_Date as 出货日期,a.PostedTime as 出货审核日期");
            sb.AppendLine(",a.Operator as 出货人,a.PostUser as 出货审核人");
            sb.AppendLine(",b.Goods_No as 货号,c.ColorID as 颜色编号,C.[Long] as 内长" );

            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", "出货数$"));
            sb.AppendFormat(",{0} as 出货数$合计 \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("into " + tbDelivery);
            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            sb.AppendFormat("where Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            if (IsComplete)
            {
                // The isnull(...,'') <> '' test excludes deliveries whose SortingID is NULL as
                // well as those where it is empty.
                sb.AppendLine("and a.Posted=1 and isnull(a.SortingID,'') <>''");
            }
            sb.AppendLine("group by a.SortingID ,a.DeliveryID,a.Delivery_Date ,a.PostedTime,a.Operator,a.PostUser,b.Goods_No,c.ColorID,C.[Long]");

            da.ExecuteNonQuery(sb.ToString());

        }

        private DataSet GetResultData(string tbSorting, string tbDelivery)
        {
            string outs = outItemHelper.OutItem;
            string groups = outItemHelper.GroupItem;
            string orders = outItemHelper.OrderItem;
            string tableOneName = Generic.GetTmpTableName();
            string strSum = "";
            // Builds one difference column per size. For intSizeCount = 2 it yields
            // ",isnull(sum(a.配货数$S1),0)-isnull(sum(b.出货数$S1),0) as 配出差$S1" and the same for S2.
            // ISNULL makes an undelivered size count as 0 instead of turning the difference NULL.
            for (int i = 1; i <= intSizeCount; i++)
            {
                strSum += string.Format(",isnull(sum(a.配货数$S{0}),0)-isnull(sum(b.出货数$S{0}),0) as 配出差$S{0}",i.ToString());
            }

            if (outs.Contains("#尺码#"))
            {
                // The placeholder expands to the sorting sizes, then the delivery sizes, then
                // their differences, in that order.
                outs = outs.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.配货数$", "配货数$") + ", " + SizeField.GetSizeSinglSumField(intSizeCount, "b.出货数$", "出货数$") + strSum);
            }

            sb.Length = 0;
            sb.AppendLine("select " + outs);
            // MIN gives each output group a single size class, returned in the __SizeClass__
            // column.
            sb.AppendLine("  , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(", sum(a.配货数$合计) as 配货数$合计");
            sb.AppendLine(", sum(b.出货数$合计) as 出货数$合计");
            sb.AppendLine(", isnull(sum(a.配货数$合计),0)-isnull(sum(b.出货数$合计),0) as  配出差$合计");
            sb.AppendLine(" Into " + tableOneName);
            sb.AppendFormat("from {0} a \n", tbSorting);
            // Delivery rows are first collapsed to one row per sorting bill, goods, color and
            // Long, summing quantities and taking MAX of the text fields. Without this step,
            // several deliveries for one sorting line would repeat its sorting quantities in the
            // join and inflate the sorting sums.
            string deliverySrc = string.Format("(select 配货单号,max(出货单) as 出货单,max(出货日期) as 出货日期,max(出货审核日期) as 出货审核日期,max(出货人) as 出货人,max(出货审核人) as 出货审核人,货号,颜色编号,内长,{0},sum(出货数$合计) as 出货数$合计 from {1} group by 配货单号,货号,颜色编号,内长)", SizeField.GetSizeSinglSumField(intSizeCount, "出货数$", "出货数$"), tbDelivery);
            // With IsComplete, only sorting lines that have a matching delivery remain. Otherwise
            // the LEFT JOIN keeps undelivered lines with NULL delivery sums, which ISNULL turns
            // into 0 in the differences.
            if(IsComplete){
                sb.AppendFormat("inner join {0} b on a.配货单号=b.配货单号 and a.货号=b.货号 and a.颜色编号=b.颜色编号 and a.内长=b.内长  \n", deliverySrc);
            }
            else
            {
                sb.AppendFormat("left join {0} b on a.配货单号=b.配货单号 and a.货号=b.货号 and a.颜色编号=b.颜色编号 and a.内长=b.内长  \n", deliverySrc);
            }
            sb.AppendLine("inner join Goods g on g.Goods_No=a.货号");
            sb.AppendLine("inner join vGoodsColor vg on vg.Goods_No=a.货号 and vg.ColorID=a.颜色编号");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.店铺编号");
            sb.AppendLine("inner join Warehouse w on w.Warehouse_No=a.仓库编号");
            sb.AppendLine(groups);
            if (IsShowDiff)
            {
                // HAVING follows the configured grouping and removes groups whose total sorting
                // and delivery quantities are equal.
                sb.AppendLine("HAVING isnull(sum(a.配货数$合计),0)-isnull(sum(b.出货数$合计),0)<>0");
            }
            sb.AppendLine(orders); 
            
            da.ExecuteNonQuery(sb.ToString());
            return Generic.BuildPageDataTable(da, tableOneName);
        }

        /// <summary>
        /// Unpivots both source tables into one row per size, labelled with the goods' Size and
        /// DisplayIndex from vGoodsSize. It then joins them on those columns and sums the sorting
        /// quantity, the delivery quantity and their difference per output group.
        /// </summary>
        private DataSet GetVerticalResultData(string tbSorting, string tbDelivery)
        {
            string tbSotingSorted = Generic.GetTmpTableName();
            string tbDeliverySorted = Generic.GetTmpTableName();
            string tableSumName = Generic.GetTmpTableName();
            string outs = outItemHelper.OutItem;
            string groups = outItemHelper.GroupItem;
            string orders = outItemHelper.OrderItem;
            string tableOneName = Generic.GetTmpTableName();

            #region 生成横排的配货数
            sb.Length = 0;
            // One statement runs per size. When i == 1 the statement creates tbSotingSorted with
            // SELECT ... INTO, and each later statement inserts into it. The WHERE on GS.FieldName
            // makes the LEFT JOIN act as an inner join, so goods with no size mapped to column Sn
            // give no row for that size.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.Length = 0;
                if (i > 1) sb.AppendLine("INSERT INTO " + tbSotingSorted);
                sb.AppendLine(" SELECT A.配货单号, A.仓库编号, A.店铺编号, A.配货日期, A.配货审核日期, ");
                sb.AppendLine("        A.配货人,A.配货审核人, A.状态, A.货号, A.颜色编号, A.内长,GS.Size,GS.DisplayIndex,");
                sb.AppendFormat("SUM(ISNULL(配货数$S{0},0)) AS 配货数", i);
                if(i==1)  sb.AppendLine(" INTO " + tbSotingSorted);
                sb.AppendLine(" FROM " + tbSorting + " A");
                sb.AppendLine(" LEFT JOIN vGoodsSize GS ON A.货号 = GS.Goods_No");
                sb.AppendFormat(" WHERE GS.FieldName = 'S{0}' \n", i);
                sb.AppendLine(" GROUP BY A.配货单号, A.仓库编号, A.店铺编号, A.配货日期, A.配货审核日期, ");
                sb.AppendLine("          A.配货人,A.配货审核人, A.状态, A.货号, A.颜色编号, A.内长,GS.Size,GS.DisplayIndex");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion

            #region 生成横排的出货数
            sb.Length = 0;
            // Delivery rows are unpivoted in the same way, one statement per size, into
            // tbDeliverySorted.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.Length = 0;
                if (i > 1) sb.AppendLine("INSERT INTO " + tbDeliverySorted);
                sb.AppendLine("select A.配货单号,A.出货单,A.出货日期,A.出货审核日期,A.出货人,A.出货审核人,A.货号,A.颜色编号,A.内长,GS.Size AS Size,GS.DisplayIndex,");
                sb.AppendFormat("SUM(ISNULL(出货数$S{0},0)) AS 出货数",i);
                if (i == 1) sb.AppendLine(" INTO " + tbDeliverySorted);
                sb.AppendLine(" FROM " + tbDelivery + " A");
                sb.AppendLine("      LEFT JOIN vGoodsSize GS ON A.货号 = GS.Goods_No");
                sb.AppendFormat(" WHERE GS.FieldName = 'S{0}' \n",i);
                sb.AppendLine(" GROUP BY A.配货单号,A.出货单,A.出货日期,A.出货审核日期,A.出货人,A.出货审核人,A.货号,A.颜色编号,A.内长,GS.Size,GS.DisplayIndex");
                da.ExecuteNonQuery(sb.ToString());
            }
            #endregion

            if (outs.Contains("#尺码#"))
            {
                // The placeholder becomes one size label per row, and ",A.Size" is appended to the
                // grouping. Because only a comma-led item is added, groups must already hold a
                // GROUP BY clause.
                outs = outs.Replace("#尺码#", "A.Size As 尺码");
                groups += ",A.Size";
            }

            sb.Length = 0;
            sb.AppendLine("SELECT " + outs);
            sb.AppendLine(",SUM(ISNULL(A.配货数,0)) 配货数,SUM(ISNULL(B.出货数,0)) 出货数,SUM(ISNULL(A.配货数,0))-SUM(ISNULL(B.出货数,0)) 配出差");
            sb.AppendLine("INTO " + tableSumName);
            sb.AppendFormat("FROM {0} A \n", tbSotingSorted);
            // As in GetResultData, deliveries are collapsed per sorting bill, goods, color, Long
            // and size before the join, so each sorting row meets at most one delivery row.
            string deliverySortedSrc = string.Format("(SELECT 配货单号,MAX(出货单) AS 出货单,MAX(出货日期) AS 出货日期,MAX(出货审核日期) AS 出货审核日期,MAX(出货人) AS 出货人,MAX(出货审核人) AS 出货审核人,货号,颜色编号,内长,Size,DisplayIndex,SUM(ISNULL(出货数,0)) AS 出货数 FROM {0} GROUP BY 配货单号,货号,颜色编号,内长,Size,DisplayIndex)", tbDeliverySorted);
            if (IsComplete)
            {
                sb.AppendFormat("INNER JOIN {0} B ON A.配货单号=B.配货单号 AND A.货号=B.货号 AND A.颜色编号=B.颜色编号 AND A.内长=B.内长 AND A.Size=B.Size AND A.DisplayIndex=B.DisplayIndex \n", deliverySortedSrc);
            }
            else
            {
                sb.AppendFormat("LEFT JOIN {0} B ON A.配货单号=B.配货单号 AND A.货号=B.货号 AND A.颜色编号=B.颜色编号 AND A.内长=B.内长 AND A.Size=B.Size AND A.DisplayIndex=B.DisplayIndex \n", deliverySortedSrc);
            }
            sb.AppendLine("INNER JOIN Goods G ON G.GOODS_NO=A.货号");
            sb.AppendLine("INNER JOIN vGoodsColor VG ON VG.Goods_No=A.货号 and VG.ColorID=A.颜色编号");
            sb.AppendLine("INNER JOIN Customer CT ON CT.Customer_ID=A.店铺编号");
            sb.AppendLine("INNER JOIN Warehouse W ON W.Warehouse_No=A.仓库编号");
            sb.AppendLine(groups);
            if (IsShowDiff)
            {
                sb.AppendLine("HAVING ISNULL(SUM(A.配货数),0) - ISNULL(SUM(B.出货数),0)<>0");
            }
            sb.AppendLine(orders);

            da.ExecuteNonQuery(sb.ToString());
            // The page table is built from tableSumName, the table that the SELECT ... INTO above
            // just created.
            return Generic.BuildPageDataTable(da, tableSumName);
        }
    }
}
