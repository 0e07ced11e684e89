/*
 * Builds an order-tracking report that sets posted order lines against the matching sorting (配货)
 * and delivery (出货) quantities per order, goods, ColorID and Long, optionally broken out by size.
 * Calculate reads its filters in InitData, then pssOpenData fills order, sorting and delivery temp
 * tables and GetResult joins them into one result table, returned as a DataSet. The order step
 * must run first, because it also writes the order-ID table that the other two steps filter on.
 * All steps share one DataAccess connection and one StringBuilder, which each statement clears
 * before use. GetSecondDetail is a separate drill-down listing posted order, sorting, carton or
 * delivery documents for given keys.
 */
using System;
using System.Data;
using Dorvitec.DB;
using System.Text;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Callers set DsCondition and UserNo before Calculate; both are write-only, and InitData reads
    /// the DataSet without null checks, so it must hold the OtherFilter and OutItem tables.
    /// </summary>
    public class RptOrdersTrack
    {
        #region 变量

        //查询条件
        private DataSet _DsCondition;

        //用户
        private string _UserNo;

        //SQL数据库链接
        Dorvitec.DB.DataAccess da;

        //sql代码脚本
        StringBuilder sb = new StringBuilder();

        //商品表名
        private string dtGoodsTable = "";

        //门店表名
        private string dtCustomerTable = string.Empty;

        //开始日期
        private DateTime _DateBegin = DateTime.MinValue;

        //结束日期
        private DateTime _DateEnd = DateTime.MinValue;

        //订货开始日期
        private DateTime _OrderDateBegin = DateTime.MinValue;

        //订货结束日期
        private DateTime _OrderDateEnd = DateTime.MinValue;

        //订货交货开始日期
        private DateTime _DeliveryDateBegin = DateTime.MinValue;

        //订货交货结束日期
        private DateTime _DeliveryDateEnd = DateTime.MinValue;
        //类型
        private string _SortingType = string.Empty;

        /// <summary>
        /// Set only when the OtherFilter row IsVerticalSize holds exactly the lowercase text true;
        /// together with a #尺码# output item it turns the size columns into one row per size.
        /// </summary>
        bool isVerticalSize = false;

        private string tbTempResult = "";
        /// <summary>
        /// Number of size columns S1..Sn used by every size loop and SizeField call; read once when
        /// the object is created.
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

        /// <summary>
        /// Supplies the select list (OutItem), the grouping text (GroupItem) and the ordering text
        /// (OrderItem) that GetResult stitches into the final query.
        /// </summary>
        OutItemHelper outItemHelper;

        #endregion 变量

        #region  对象属性
        /// <summary>
        /// OtherFilter holds ID/Data rows and OutItem feeds the output helper; GoodsFilter and
        /// CustomerFilter are optional, and when absent a null filter is passed on.
        /// </summary>
        public DataSet DsCondition
        {

            set
            {
                _DsCondition = value;
            }
        }

        /// <summary>
        /// Passed to both filter-table builders in InitData.
        /// </summary>
        public string UserNo
        {

            set
            {
                _UserNo = value;
            }
        }

        #endregion  对象属性

        #region 自定义方法
        /// <summary>
        /// Opens the connection used for the whole Calculate run, builds the goods and customer
        /// filter tables and copies the OtherFilter rows into fields; an absent key leaves its
        /// field at DateTime.MinValue or empty, which later code reads as no filter.
        /// </summary>
        private void InitData()
        {
            //链接数据库
            da = new Dorvitec.DB.DataAccess();
            // Manual mode keeps the same connection open for every later statement until Calculate
            // closes it.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            //临时商品表
            if (_DsCondition.Tables.Contains("GoodsFilter"))
                dtGoodsTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            else
                dtGoodsTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            // Indexes ID because every goods filter below is an Exists lookup on that column.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtGoodsTable));

            //临时门店表
            if (_DsCondition.Tables.Contains("CustomerFilter"))
                dtCustomerTable = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            else
                dtCustomerTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            // Same index for the customer filter, used by the Exists test in GetOrderData.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtCustomerTable));

            //查询条件
            DataRow[] rows1 = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            // Only the first matching row is read; Convert.ToDateTime throws if Data is not a
            // parsable date.
            if (rows1.Length != 0)
                _DateBegin = Convert.ToDateTime(rows1[0]["Data"].ToString());

            DataRow[] rows2 = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (rows2.Length != 0)
                _DateEnd = Convert.ToDateTime(rows2[0]["Data"].ToString());

            DataRow[] rows5 = _DsCondition.Tables["OtherFilter"].Select("ID = 'OrderDateBegin'");
            if (rows5.Length != 0)
                _OrderDateBegin = Convert.ToDateTime(rows5[0]["Data"].ToString());

            DataRow[] rows6 = _DsCondition.Tables["OtherFilter"].Select("ID = 'OrderDateEnd'");
            if (rows6.Length != 0)
                _OrderDateEnd = Convert.ToDateTime(rows6[0]["Data"].ToString());

            DataRow[] rows7 = _DsCondition.Tables["OtherFilter"].Select("ID = 'DeliveryDateBegin'");
            if (rows7.Length != 0)
                _DeliveryDateBegin = Convert.ToDateTime(rows7[0]["Data"].ToString());

            DataRow[] rows8 = _DsCondition.Tables["OtherFilter"].Select("ID = 'DeliveryDateEnd'");
            if (rows8.Length != 0)
                _DeliveryDateEnd = Convert.ToDateTime(rows8[0]["Data"].ToString());

            // Kept as raw text; GetOrderData checks it with IsValueList before it reaches SQL.
            DataRow[] rows9 = _DsCondition.Tables["OtherFilter"].Select("ID = 'SortingType'");
            if (rows9.Length != 0)
                _SortingType = rows9[0]["Data"].ToString();
            DataRow[] vs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVerticalSize'");
            // The comparison is case-sensitive, so True or 1 leave vertical mode off.
            if (vs.Length != 0 && vs[0]["Data"].ToString() == "true")
                isVerticalSize = true;

            //输出项目
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }
        #endregion
        #region 计算过程

        //计算
        public DataSet Calculate()
        {
            // Runs InitData then pssOpenData; the finally closes the shared connection even when a
            // statement throws, and the null check covers a failure before da is created.
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                if (da != null) da.Close();
            }
        }
        #endregion

        /// <summary>
        /// Names five temp tables and fills them in a fixed order: orders first, because that step
        /// also writes the distinct order IDs the sorting and delivery steps are limited to, then
        /// the result join reads all three.
        /// </summary>
        private DataSet pssOpenData()
        {
            //计算结果临时表
            string tbResult=Generic.GetTmpTableName();

            //订货统计临时表
            string tbOrders = Generic.GetTmpTableName();
            //配货统计临时表
            string tbSorting = Generic.GetTmpTableName();
            //出货统计临时表
            string tbDelivery = Generic.GetTmpTableName();
            //订货单号临时表
            string Temporders = Generic.GetTmpTableName();

            GetOrderData(tbOrders, Temporders);
            GetSortingData(tbSorting, Temporders);
            GetDeliveryData(tbDelivery, Temporders);
            GetResult(tbResult, tbOrders, tbSorting, tbDelivery);
       

            // BuildPageDataTable reads the finished result table; its first table is renamed
            // ReportData for the caller.
            DataSet ds = Generic.BuildPageDataTable(tbResult);
            if (ds != null && ds.Tables[0] != null) ds.Tables[0].TableName = "ReportData";
            // AcceptChanges marks the loaded rows unchanged so the returned DataSet carries no
            // pending edits.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// Joins the order, sorting and delivery tables on OrderID, Goods_No, ColorID and Long into
        /// tbResult using the OutItem select list; the #尺码# placeholder decides whether size
        /// columns appear and in which layout.
        /// </summary>
        private void GetResult(string tbResult, string tbOrders, string tbSorting, string tbDelivery)
        {
            string outItem= outItemHelper.OutItem;
            bool isOpenSize = false;
            // Without #尺码# no size columns are added and only the joins and output items apply.
            if (outItem.Contains("#尺码#"))
            {
                isOpenSize = true;
            }

            //竖排尺码 临时表数据
            if (isOpenSize && isVerticalSize)
            {
                // Vertical mode unpivots S1..Sn of each source into rows carrying one Size value,
                // building three new temp tables that replace the originals for the final join.
                string TmporderRes = Generic.GetTmpTableName();//行转列
                string TmporderGoodsRes = Generic.GetTmpTableName();//行转列
                string TmpdeliveryGoodsRes = Generic.GetTmpTableName();//行转列
                // The first pass creates each table with SELECT INTO and later passes append with
                // INSERT INTO, so the reassignments below rely on intSizeCount being at least 1.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // sb is shared by every statement, so each one starts by clearing it.
                    sb.Length = 0;
                    if (i == 1)
                    {//订货 明细
                        // For size i, DictSize supplies the label and DisplayIndex through the row
                        // whose FieldName is S{i} for the goods' Size_Class, and zero quantities
                        // are dropped. Example: i=2 with S2=5 and UnitPrice 30 gives Quantity 5
                        // and Amount 150.
                        sb.AppendLine("SELECT A.OrderID,A.Manual_Id,A.Customer_Id,A.Remark,A.Order_date,A.Deliver_date,A.OrderType,A.Mode,A.Goods_No,A.UnitPrice,A.ColorID,A.Long,C.[Size],SUM(ISNULL(A.S" + i + ",0)) AS Quantity,SUM(ISNULL(A.S" + i + ",0)*A.UnitPrice) AS Amount,C.DisplayIndex");
                        sb.AppendLine("INTO " + TmporderRes );
                    }
                    else {
                        sb.AppendLine("INSERT INTO " + TmporderRes);
                        sb.AppendLine("SELECT A.OrderID,A.Manual_Id,A.Customer_Id,A.Remark,A.Order_date,A.Deliver_date,A.OrderType,A.Mode,A.Goods_No,A.UnitPrice,A.ColorID,A.Long,C.[Size],SUM(ISNULL(A.S" + i + ",0)) AS Quantity,SUM(ISNULL(A.S" + i + ",0)*A.UnitPrice) AS Amount,C.DisplayIndex");
                    }
                    sb.AppendLine("FROM " + tbOrders + " A");
                    sb.AppendLine("LEFT JOIN Goods B ON A.Goods_No=B.Goods_No");
                    sb.AppendLine("LEFT JOIN DictSize C ON B.Size_Class = C.Size_Class");
                    sb.AppendLine("WHERE S"+i+"<>0 AND C.FieldName='S"+i+"'");
                    sb.AppendLine("GROUP BY A.OrderID,A.Manual_Id,A.Customer_Id,A.Remark,A.Order_date,A.Deliver_date,A.OrderType,A.Mode,A.Goods_No,A.UnitPrice,A.ColorID,A.Long,C.[Size],C.DisplayIndex");
                    da.ExecuteNonQuery(sb.ToString());

                    //配货明细 
                    sb.Length = 0;
                    if (i == 1)
                    {
                        // Sorting rows have no price, so only the per-size quantity is unpivoted.
                        sb.AppendLine("SELECT A.OrderID,A.Goods_No,A.ColorID,A.Long,C.[Size],SUM(ISNULL(A.S" + i + ",0)) AS Quantity,C.DisplayIndex");
                        sb.AppendLine("INTO " + TmporderGoodsRes);
                    }else
                    {
                        sb.AppendLine("INSERT INTO " + TmporderGoodsRes);
                        sb.AppendLine("SELECT A.OrderID,A.Goods_No,A.ColorID,A.Long,C.[Size],SUM(ISNULL(A.S" + i + ",0)) AS Quantity,C.DisplayIndex");
                    }
                    sb.AppendLine("FROM " + tbSorting + " A");
                    sb.AppendLine("INNER JOIN Goods B ON A.Goods_No=B.Goods_No");
                    sb.AppendLine("INNER JOIN DictSize C ON B.Size_Class = C.Size_Class");
                    sb.AppendLine("WHERE A.S"+i+" <>0 AND C.FieldName='S"+i+"'");
                    sb.AppendLine("GROUP BY A.OrderID,A.Goods_No,A.ColorID,A.Long,C.[Size],C.DisplayIndex");
                    da.ExecuteNonQuery(sb.ToString());

                    //出货明细 
                    sb.Length = 0;
                    if (i == 1)
                    {
                    // Delivery amount is spread over sizes by average price: Amount 300 over
                    // Quantity 10 with S3=4 gives 300/10*4=120; a zero total quantity yields 0
                    // instead of a division by zero.
                    sb.AppendLine("SELECT A.OrderID,A.Goods_No,A.ColorID,A.Long,C.[Size],SUM(ISNULL(A.S" + i + ",0)) AS Quantity,CASE WHEN SUM(ISNULL(A.Quantity,0))=0 THEN 0.0000 ELSE SUM(ISNULL(A.Amount,0))/SUM(ISNULL(A.Quantity,0))*SUM(ISNULL(A.S" + i + ",0)) END AS [Amount],C.DisplayIndex");
                     sb.AppendLine("INTO "+TmpdeliveryGoodsRes);
                    }else
                    {
                    sb.AppendLine("INSERT INTO "+TmpdeliveryGoodsRes);
                    sb.AppendLine("SELECT A.OrderID,A.Goods_No,A.ColorID,A.Long,C.[Size],SUM(ISNULL(A.S" + i + ",0)) AS Quantity,CASE WHEN SUM(ISNULL(A.Quantity,0))=0 THEN 0.0000 ELSE SUM(ISNULL(A.Amount,0))/SUM(ISNULL(A.Quantity,0))*SUM(ISNULL(A.S" + i + ",0)) END AS [Amount],C.DisplayIndex");
                    }
                    sb.AppendLine("FROM " + tbDelivery + " A");
                    sb.AppendLine("INNER JOIN Goods B ON A.Goods_No=B.Goods_No");
                    sb.AppendLine("INNER JOIN DictSize C ON B.Size_Class = C.Size_Class");
                    sb.AppendLine("WHERE S" + i + "<>0 AND C.FieldName='S" + i + "'");
                    sb.AppendLine("GROUP BY A.OrderID,A.Goods_No,A.ColorID,A.Long,C.[Size],C.DisplayIndex");
                    da.ExecuteNonQuery(sb.ToString());
                }
                // From here the final query reads the per-size tables, whose rows also carry Size
                // and DisplayIndex.
                tbOrders = TmporderRes;
                    tbSorting = TmporderGoodsRes;
                    tbDelivery = TmpdeliveryGoodsRes;
            }
            if (isOpenSize)//尺码汇总
            {
                if (isVerticalSize)
                {
                    // Vertical mode needs only the Size column, since quantities are already one
                    // row per size.
                    outItem = outItem.Replace("#尺码#", "t1.[Size] AS [尺码]");//竖排
                }else
                {

                // Horizontal mode swaps #尺码# for per-size sums from orders (t1), sorting (t2) and
                // delivery (t3), followed by the per-size differences order minus sorting and
                // order minus delivery.
                string sizeSinglSumField = "";
                sizeSinglSumField += SizeField.GetSizeSinglSumField(intSizeCount, "t1.", "订货$");
                sizeSinglSumField += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t2.", "配货$");
                sizeSinglSumField += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t3.", "出货$");

                string orderSortingDiffSum = "";//订/配 差
                string orderDeliverySortingDiffSum = "";
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // Example with intSizeCount 2: ,sum(isnull(t1.S1,0)-isnull(t2.S1,0)) as
                    // [订/配差$S1] and the same for S2; ISNULL makes a missing sorting row count as
                    // 0.
                    orderSortingDiffSum += string.Format(",sum(isnull(t1.S{0},0)-isnull(t2.S{0},0)) as [订/配差$S{0}]", i.ToString());
                }
                for (int i = 1; i <= intSizeCount; i++)
                {
                    orderDeliverySortingDiffSum += string.Format(",sum(isnull(t1.S{0},0)-isnull(t3.S{0},0)) as [订/出差$S{0}]", i.ToString());
                }
                sizeSinglSumField += orderSortingDiffSum;
                sizeSinglSumField += orderDeliverySortingDiffSum;
                    outItem = outItem.Replace("#尺码#", sizeSinglSumField);
                }
            }


            sb.Length = 0;
            sb.AppendLine("select "+outItem);
            sb.AppendLine("into "+tbResult);
            sb.AppendFormat("from {0} t1 \n", tbOrders);
            // The sorting join is added only when the select text contains 配; the horizontal
            // difference columns always contain 订/配差 and 订/出差, so in that layout both joins are
            // present.
            if (outItem.Contains("配"))
            {
                sb.AppendFormat("left join {0} t2 on t2.OrderID=t1.OrderID and t2.Goods_No=t1.Goods_No and t2.ColorID=t1.ColorID and t2.Long=t1.Long \n", tbSorting);
                // Sizes must match too, or every size row of one side would pair with every size
                // row of the other.
                if (isVerticalSize && isOpenSize)
                    sb.AppendLine(" and t1.[Size]=t2.[Size]");
            }
            if (outItem.Contains("出货") || outItem.Contains("订/出差"))
            {
                // Delivery is joined on the same keys as sorting, so a line with no shipment keeps
                // its order row with null t3 values.
                sb.AppendFormat("left join {0} t3 on t3.OrderID=t1.OrderID and t3.Goods_No=t1.Goods_No and t3.ColorID=t1.ColorID and t3.Long=t1.Long \n", tbDelivery);
                if (isVerticalSize && isOpenSize)
                    sb.AppendLine(" and t1.[Size]=t3.[Size]");
            }
            // Goods, the vGoodsColor view and Customer are joined for descriptive columns the
            // output items may use.
            sb.AppendLine(" LEFT join Goods G on G.Goods_No=t1.Goods_No ");
            sb.AppendLine(" LEFT join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID ");
            sb.AppendLine(" LEFT join Customer ct on ct.Customer_ID=t1.Customer_ID ");
         

            // In vertical mode DisplayIndex and, below, Size follow the grouping text so each size
            // stays its own row; they must come before the ordering text to extend the grouping
            // list.
            if (isVerticalSize && isOpenSize)
                sb.AppendLine(outItemHelper.GroupItem + ",t1.DisplayIndex");
            else
                sb.AppendLine(outItemHelper.GroupItem);



            if (isVerticalSize && isOpenSize)
                sb.AppendLine(",t1.[Size]");

            // DisplayIndex at the end of the ordering puts sizes in dictionary order within each
            // group.
            if (isVerticalSize && isOpenSize)
                sb.AppendLine(outItemHelper.OrderItem + ",t1.DisplayIndex");
            else
                sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Builds tbDelivery from two posted sources with one column layout: Delivery records of
        /// Type 1 or 2, and ShopTout records whose OrderID comes through the linked ShopApplyOut;
        /// both are limited to order IDs in tbOrderID and to the goods filter when one exists.
        /// </summary>
        private void GetDeliveryData(string tbDelivery,string tbOrderID)
        {
            sb.Length = 0;
            //出货临时表
            sb.AppendLine("select a.OrderID,b.Goods_No,c.ColorID,c.Long");
            // Per-size columns and their total come from SizeField on the c. detail columns;
            // Amount multiplies the GetSizeAddField expression by the goods line's UnitPrice.
            sb.AppendLine(","+SizeField.GetSizeSinglSumField(intSizeCount,"c.",""));//尺码
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount,"c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount,"c."));
            sb.AppendLine("into " + tbDelivery);
            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            sb.AppendLine("where a.Posted=1 and a.Type in (1,2)");
            sb.AppendFormat("and Exists(select 1 from {0} where OrderID=a.OrderID) \n", tbOrderID);
            // The goods filter is added only when InitData got a table name back.
            if (!string.IsNullOrWhiteSpace(dtGoodsTable)) sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by a.OrderID,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            // INSERT INTO without a column list relies on this select matching the first
            // statement's columns one for one.
            sb.AppendLine("INSERT INTO "+tbDelivery);
            sb.AppendLine("select d.OrderID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));//尺码
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from ShopTout a");
            sb.AppendLine("left join ShopToutgoods b on a.ShopToutid=b.ShopToutid");
            sb.AppendLine("left join ShopToutdetail c on b.ShopToutgoodsid=c.ShopToutgoodsid");
            sb.AppendLine("left join ShopApplyOut d on a.ShopApplyOutId=d.ShopApplyOutId");
            sb.AppendLine("where a.Posted=1 ");
            sb.AppendFormat("and Exists(select 1 from {0} where OrderID=d.OrderID) \n", tbOrderID);
            if (!string.IsNullOrWhiteSpace(dtGoodsTable)) sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by d.OrderID,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Same two-step shape as GetDeliveryData but without Amount: posted Sorting rows create
        /// tbSorting and posted ShopApplyOut rows are appended, both limited to order IDs in
        /// tbOrderID.
        /// </summary>
        private void GetSortingData(string tbSorting, string tbOrderID)
        {
            sb.Length = 0;
            //配货临时表
            sb.AppendLine("select a.OrderID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));//尺码
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("into "+tbSorting);
            sb.AppendLine("from Sorting a");
            sb.AppendLine("inner join SortingGoods b on a.SortingID=b.SortingID");
            sb.AppendLine("inner join SortingDetail c on b.SortingGoodsID=c.SortingGoodsID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where OrderID=a.OrderID) \n", tbOrderID);
            if (!string.IsNullOrWhiteSpace(dtGoodsTable)) sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by a.OrderID,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            // Column order must match the SELECT INTO above, since no column list is given.
            sb.AppendLine("INSERT INTO " + tbSorting);
            sb.AppendLine("select a.OrderID,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));//尺码
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("from ShopApplyOut a");
            sb.AppendLine("left join ShopApplyOutgoods b on a.ShopApplyOutid=b.ShopApplyOutid");
            sb.AppendLine("left join ShopApplyOutdetail c on b.ShopApplyOutgoodsid=c.ShopApplyOutgoodsid");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where OrderID=a.OrderID) \n", tbOrderID);
            if (!string.IsNullOrWhiteSpace(dtGoodsTable)) sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);
            sb.AppendLine("group by a.OrderID,b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
           
        }

        /// <summary>
        /// Writes posted order lines grouped by order, goods, ColorID and Long into tbOrders, then
        /// the distinct OrderIDs into tbOrderID for the sorting and delivery steps.
        /// </summary>
        private void GetOrderData(string tbOrders, string tbOrderID)
        {
            string condition = "";
            if (!string.IsNullOrWhiteSpace(dtCustomerTable)) condition += string.Format("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", dtCustomerTable);
            if (!string.IsNullOrWhiteSpace(dtGoodsTable)) condition += string.Format("and Exists (select 1 from {0} where ID=b.Goods_No) \n", dtGoodsTable);


            // MinValue means the bound was not supplied; dates are written as 8-digit yyyyMMdd
            // literals, a form SQL Server reads regardless of language settings.
            if (_OrderDateBegin != DateTime.MinValue)
            {
                condition += string.Format("and a.Order_date >='{0}' \n", _OrderDateBegin.ToString("yyyyMMdd"));
            }
            if (_OrderDateEnd != DateTime.MinValue)
            {
                condition += string.Format("and a.Order_date<='{0}' \n", _OrderDateEnd.ToString("yyyyMMdd"));
            }
            // Delivery-date bounds filter on the order line's deliver_date, not on the order
            // header.
            if (_DeliveryDateBegin != DateTime.MinValue)
            {
                condition += string.Format("and b.deliver_date>='{0}' \n", _DeliveryDateBegin.ToString("yyyyMMdd"));
            }
            if (_DeliveryDateEnd != DateTime.MinValue)
            {
                condition += string.Format("and b.deliver_date<='{0}' \n", _DeliveryDateEnd.ToString("yyyyMMdd"));
            }

            string conditionSortingType = "";
            // The type list is pasted into an IN clause, so it is used only when IsValueList
            // accepts it; for example 1,2 gives and a.[Type] in (1,2).
            if (_SortingType.Length > 0 && IsValueList(_SortingType))
            {
                conditionSortingType = "and a.[Type] in (" + _SortingType + ") \n";
                condition += conditionSortingType;
            }else
            {
                // Without a usable type list the whole condition, including the customer, goods
                // and date filters, becomes a false predicate, so tbOrders is created with its
                // columns but no rows and the later steps find no order IDs.
                condition = "and 1=2 ";
            }
            sb.Length = 0;
            //订货临时表
            sb.AppendLine("select a.OrderID,a.Manual_Id,a.Customer_Id,cast(a.Remark as varchar(1000)) as Remark");
            sb.AppendLine(",a.Order_date,b.deliver_date,a.[TYPE] as OrderType,a.Mode");
            sb.AppendLine(",b.Goods_No,b.UnitPrice,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));//尺码
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));

            sb.AppendLine("into " + tbOrders);
            sb.AppendLine("from Orders a");
            sb.AppendLine("inner join OrderGoods b on a.OrderID=b.OrderID");
            sb.AppendLine("inner join OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendLine(condition);

            sb.AppendLine("group by a.OrderID,a.Manual_Id,a.Customer_Id,cast(a.Remark as varchar(1000)),a.Order_date,b.deliver_date,a.[TYPE],a.Mode,b.Goods_No,b.UnitPrice,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;

            //订货单号
            sb.AppendLine("select distinct OrderID");
            // This ID list is what GetSortingData and GetDeliveryData test with Exists.
            sb.AppendLine("into " + tbOrderID);
            sb.AppendLine("from " + tbOrders);
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Accepts a comma list in which each trimmed item is an int or a single-quoted token whose
        /// only other quote is its last character: 1, 2 and 'A','B' pass, while an empty item, 1;2
        /// or 'A'B fail.
        /// </summary>
        private static bool IsValueList(string value)
        {
            foreach (string part in value.Split(','))
            {
                string item = part.Trim();
                int n;
                if (!int.TryParse(item, out n) && !(item.Length > 1 && item[0] == '\'' && item.IndexOf('\'', 1) == item.Length - 1)) return false;
            }
            return true;
        }

        private static string SqlEscape(string value)
        {
            // Doubles each single quote so the value stays inside its quoted literal, for example
            // a'b becomes a''b; null is returned as null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 订货、配货、装箱、出货明细合计
        /// </summary>
        public DataTable GetSecondDetail(string type,string strDate, string strOrderID, string strCust, string strGoods,string strColorID)
        {
            // Drill-down returning posted document lines summed per document and goods for type
            // 订货, 配货, 装箱 or 出货. It opens its own connection into the shared da field and uses the
            // shared sb; each non-empty key string adds an equality filter.
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            int intSizecount = Torvoza.Common.Dal.Commons.GetSizeCount();
            string tempSizeTable = Generic.GetTmpTableName();

            sb.Length = 0;
            #region 订货明细

            switch (type)
            {

                case "订货":

                    sb.AppendLine(" SELECT  A.OrderID AS 订货单,A.Customer_id AS 店铺编号, Ct.Abbrev AS 店铺简称,B.Goods_No AS 货号,G.Goods_Name AS 货品名称, ");
                    sb.AppendLine("         Convert(Varchar(10),A.Order_date,120) AS 订货日期,A.Type AS 订货类型,A.Operator AS 操作员,A.PostUser AS 审核人,Convert(varchar(10),A.PostedDate,120) AS 审核日期 ");
                    sb.AppendLine("         ,SUM(B.Quantity) AS 数量");
                    sb.AppendLine(" FROM Orders A  INNER JOIN OrderGoods B ON A.OrderID = B.OrderID ");
                    sb.AppendLine("                INNER JOIN Customer Ct ON A.Customer_ID = Ct.Customer_ID");
                    sb.AppendLine("                INNER JOIN Goods G ON B.Goods_No = G.Goods_No");
                    sb.AppendLine("  WHERE Posted = 1 ");
                    // The date filter exists only in the 订货 branch; the other branches ignore
                    // strDate.
                    if (strDate != "")
                    {
                        sb.AppendLine(" AND  A.Order_Date = '" + SqlEscape(strDate) + "' ");
                    }
                    if (strOrderID != "")
                    {
                        sb.AppendLine(" AND  A.OrderID = '" + SqlEscape(strOrderID) + "' ");
                    }
                    if (strCust != "")
                    {
                        sb.AppendLine(" AND  A.Customer_id = '" + SqlEscape(strCust) + "' ");
                    }
                    if (strGoods != "")
                    {
                        sb.AppendLine(" AND  B.Goods_No = '" + SqlEscape(strGoods) + "' ");
                    }
                    sb.AppendLine(" GROUP BY A.OrderID ,A.Customer_id , Ct.Abbrev,B.Goods_No ,G.Goods_Name,A.Order_date,A.Type,A.Operator,A.PostUser,A.PostedDate ");

                    break;
                #endregion 订货明细
                #region 配货明细
                case "配货":
                    sb.AppendLine(" SELECT A.SortingID AS 配货单,A.Manual_ID AS 手工单号,A.OrderID AS 订货单,A.Customer_id AS 店铺编号,Ct.Abbrev AS 店铺简称,Convert(varchar(10),A.Sorting_Date,120) AS 配货日期,");
                    sb.AppendLine("        A.Operator AS 制单人,A.PostUser AS 审核人,Convert(varchar(10),A.PostedDate,120) AS 审核日期,B.Goods_No AS 货号,G.Goods_Name AS 货品名称 ");
                    sb.AppendLine("         ,SUM(B.Quantity) AS 数量");
                    sb.AppendLine("  FROM Sorting A  INNER JOIN SortingGoods B ON A.SortingID = B.SortingID ");
                    sb.AppendLine("                  INNER JOIN Customer Ct ON A.Customer_ID = Ct.Customer_ID");
                    sb.AppendLine("                  INNER JOIN Goods G ON B.Goods_No = G.Goods_No");
                    sb.AppendLine("  WHERE A.Posted = 1 ");
                    if (strOrderID != "")
                    {
                        sb.AppendLine(" AND  A.OrderID = '" + SqlEscape(strOrderID) + "' ");
                    }
                    if (strCust != "")
                    {
                        sb.AppendLine(" AND  A.Customer_id = '" + SqlEscape(strCust) + "' ");
                    }
                    if (strGoods != "")
                    {
                        sb.AppendLine(" AND  B.Goods_No = '" + SqlEscape(strGoods) + "' ");
                    }
                    sb.AppendLine(" GROUP BY A.SortingID ,A.Manual_ID,A.OrderID ,A.Customer_id ,Ct.Abbrev ,A.Sorting_Date ,");
                    sb.AppendLine("          A.Operator ,A.PostUser,A.PostedDate,B.Goods_No ,G.Goods_Name");
                    break;
                #endregion 配货明细           
                #region 装箱明细
                case "装箱":
                    sb.AppendLine(" SELECT  A.CartonID AS 装箱单,A.Manual_ID AS 手工单号,A.SortingID AS 配货单,A.CartonQt AS 装箱数,Convert(varchar(10),A.CartonDate,120) AS 装箱日期,");
                    sb.AppendLine("         A.Operator AS 制单,A.PostUser AS 审核人,Convert(varchar(10),A.PostedDate,120) AS 审核日期,A.Customer_Id AS 店铺编号,ct.Abbrev AS 店铺简称, ");
                    sb.AppendLine("         B.Goods_No AS 货号,G.Goods_Name AS 货品名称");
                    sb.AppendLine("         ,SUM(B.Quantity) AS 数量");
                    sb.AppendLine("  FROM Carton A   INNER JOIN CartonGoods B ON A.CartonID = B.CartonID ");
                    sb.AppendLine("                  INNER JOIN Goods G ON B.Goods_No = G.Goods_No ");
                    sb.AppendLine("                  INNER JOIN Customer Ct ON A.Customer_ID = Ct.Customer_ID");
                    sb.AppendLine("  WHERE Posted = 1 ");
                    if (strOrderID != "")
                    {
                        // Cartons are filtered by order through the SortingIDs of sorting records
                        // for that order, since this query reads no OrderID from Carton.
                        sb.AppendLine(" AND A.SortingID IN ( SELECT DISTINCT SortingID FROM Sorting WHERE OrderID = '" + SqlEscape(strOrderID) + "') ");
                    }
                    if (strCust != "")
                    {
                        sb.AppendLine(" AND  A.Customer_id = '" + SqlEscape(strCust) + "' ");
                    }
                    if (strGoods != "")
                    {
                        sb.AppendLine(" AND  B.Goods_No = '" + SqlEscape(strGoods) + "' ");
                    }
                    sb.AppendLine(" GROUP BY  A.CartonID ,A.Manual_ID ,A.SortingID ,A.CartonQt ,A.CartonDate, A.Operator ,A.PostUser ,A.PostedDate,A.Customer_Id ,ct.Abbrev ,B.Goods_No ,G.Goods_Name ");
                    break;
                #endregion 装箱明细
                #region 出货明细
                case "出货":
                    sb.AppendLine(" SELECT  A.DeliveryID AS 出货单,A.Manual_ID AS 手工号,A.Customer_id AS 店铺编号,ct.Abbrev AS 店铺简称,A.CartonID AS 装箱单,Convert(varchar(10),A.Delivery_Date,120) AS 出货日期,");
                    // Here the review date is returned as stored, while the delivery date is
                    // trimmed to its yyyy-mm-dd text by style 120.
                    sb.AppendLine("         A.Operator AS 制单人,A.PostedDate AS 审核日期,A.PostUser AS 审核人,A.OrderID AS 订货单,A.SortingID AS 配货单 ");
                    sb.AppendLine("         ,SUM(B.Quantity) AS 数量");
                    sb.AppendLine("  FROM Delivery A   INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID ");
                    sb.AppendLine("                    INNER JOIN Goods G ON B.Goods_No = G.Goods_No ");
                    sb.AppendLine("                    INNER JOIN Customer Ct ON A.Customer_ID = Ct.Customer_ID");
                    sb.AppendLine("  WHERE Posted = 1 ");
                    if (strOrderID != "")
                    {
                        sb.AppendLine(" AND A.OrderID = '" + SqlEscape(strOrderID) + "' ");
                    }
                    if (strCust != "")
                    {
                        sb.AppendLine(" AND  A.Customer_id = '" + SqlEscape(strCust) + "' ");
                    }
                    if (strGoods != "")
                    {
                        sb.AppendLine(" AND  B.Goods_No = '" + SqlEscape(strGoods) + "' ");
                    }
                    sb.AppendLine(" GROUP BY A.DeliveryID ,A.Manual_ID ,A.Customer_id ,ct.Abbrev ,A.CartonID ,A.Delivery_Date,A.Operator ,A.PostedDate ,A.PostUser ,A.OrderID ,A.SortingID  ");
                    break;
                    #endregion
            }


            try
            {
                return da.ExecuteQueryDataTable(sb.ToString());
            }
            finally
            {
                // Closes the connection whether or not the query throws.
                da.Close();
            }

        }
    }
}
