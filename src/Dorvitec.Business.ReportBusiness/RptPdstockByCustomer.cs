/*
 * Builds a store stocktake report on SQL Server. The caller sets DsCondition and UserNo, then
 * calls Calculate. Calculate holds one connection open and turns the customer and goods filters
 * into indexed temp tables. It reads the stocktake bills into a temp table and, depending on the
 * requested output columns, loads real cost, company cost and retail prices into further temp
 * tables. It then selects the chosen columns into a paged result and adds a SizeClass table. Every
 * step shares the builder sb and the DataAccess da, so the steps must run in this order.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Each instance keeps one run's state: connection, temp table names and the SQL builder. Run
    /// one Calculate call at a time per instance.
    /// </summary>
    public class RptPdStockByCustomer
    {
        #region 私有变量
        /// <summary>
        /// InitData reads the OtherFilter and OutItem tables without checking for them, so both
        /// must be present. CustomerFilter and GoodsFilter are optional.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Every SQL-building method reuses this builder and clears it with Length = 0 before
        /// writing. GetOtherFilterString declares its own local builder instead.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// When true, each size becomes its own row with Size and Quantity columns. When false,
        /// each item is one row with one column per size.
        /// </summary>
        private bool _IsVertical = false; //是否纵排

        /// <summary>
        /// Names of temp tables with an ID column of allowed customer and goods keys. The bill,
        /// cost and price queries filter on them through EXISTS.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns S1..Sn, read once when the instance is built. It drives both the
        /// vertical loop and the per-size column lists.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();
        /// <summary>
        /// Created in InitData. ManualConnection keeps a single connection for every statement in
        /// the run until pssOpenData closes it.
        /// </summary>
        private DataAccess da;
        #endregion

        #region 属性
        /// <summary>
        /// Both properties are write-only and must be set before Calculate.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion

        /// <summary>
        /// 初始化通用参数
        /// </summary>
        private void InitData()
        {
            // A new DataAccess is created on each call, so every run starts with its own
            // connection.
            da = new DataAccess();
            //打开连接
            da.ManualConnection = true;
			da.Connection = da.NewConnection();
            // Open only when the new connection is closed, to avoid opening it twice.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //客户筛选条件
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // The user number goes in with the filter table. When no filter table exists, the
                // else branch passes null instead.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            //为临时表添加ID索引
            da.ExecuteNonQuery(string.Format(@"CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            //商品筛选条件
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            //为临时表添加ID索引
            da.ExecuteNonQuery(string.Format(@"CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //获取其它查询条件
            DataRow[] rs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            // With no IsVertical row, the report keeps the horizontal layout.
            if (rs.Length > 0)
            {
                this._IsVertical = DataConvert.ToBool(rs[0]["Data"]);
            }

            // The helper provides OutItem, a select list with Chinese column captions, plus the
            // GroupItem and OrderItem clauses. Both pssOpenData and GetResult test OutItem with
            // Contains to decide which prices to load and join.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        /// <summary>
        /// 统计明细开单资料
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // InitData must run first, because pssOpenData needs the open connection, the filter
            // tables and the layout flag.
            this.InitData();

            return pssOpenData();

            
        }

        #region 明细开单资料
        private DataSet pssOpenData()
        {

            // All four names are allocated on every run. A price table is filled only when its
            // column is requested, and GetResult joins it only under the same Contains test.
            string tbBillData = Generic.GetTmpTableName();
            string tbRealCostPrice = Generic.GetTmpTableName();
            string tbCompanyCostPrice = Generic.GetTmpTableName();
            string tbPriceTable = Generic.GetTmpTableName();
            string outItem = this.outItemHelper.OutItem;

            //读取开票数据
            GetBillData(tbBillData);

            // These are substring tests on the whole select list, so a caption that merely
            // contains the text still triggers loading.
            if (outItem.Contains("实际成本"))
            {
                //取实际成本价
                GetRealCostPrcie(tbRealCostPrice, tbBillData);
            }
            if (outItem.Contains("公司成本"))
            {
                //取公司成本价
                GetCompanyCost(tbCompanyCostPrice, tbBillData);
            }
            // A retail price or a retail amount column both need the price table.
            if (outItem.Contains("零售价") || outItem.Contains("零售额"))
            {
                //取零售价
                GetRetailPrice(tbPriceTable);
            }
            //统计读取结果
            DataSet ds = GetResult(tbBillData, tbRealCostPrice, tbCompanyCostPrice, tbPriceTable);

            //读取智能尺码(打印右上角的尺码)
            DataTable table = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached from its own first;
            // adding it otherwise would throw.
            if(table.DataSet != null) table.DataSet.Tables.Remove(table);
            table.TableName = "SizeClass";
            ds.Tables.Add(table);

            // The run is finished, so the connection is closed and ManualConnection is restored
            // for later use of da.
            da.Close();
            da.ManualConnection = false;
            // Marks every row as unchanged so callers see no pending edits.
            ds.AcceptChanges();

            return ds;
        }

        /// <summary>
        /// 读取开票原始数据
        /// </summary>
        /// <param name="tbBillData"></param>
        private void GetBillData(string tbBillData)
        {
            //获取其它过滤条件
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Fills lstPs with the parameters named in the returned conditions. Both layouts
            // append the same text and pass the same parameters.
            string otherFilter = GetOtherFilterString(ref  lstPs);
            if (this._IsVertical)
            {
                sb.Length = 0;
                // Builds one batch. The first pass is a SELECT INTO that creates tbBillData for
                // S1, and later passes INSERT into it. Example: with intSizeCount 3, this gives
                // one SELECT INTO for S1, then INSERTs for S2 and S3.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (i > 1)
                    {
                        sb.AppendLine("insert into " + tbBillData);
                    }
                    sb.AppendLine("select a.PdStockID,a.Manual_ID,a.[PdStock_Date],a.Customer_ID,ct.Company_ID,a.PdTimes ");
                    sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator ,a.Postuser ,CAST(a.Remark AS VarChar(200)) AS Remark");
                    sb.AppendLine(", (CASE WHEN a.IsPdStockAnalyse = 1 THEN N'是' Else '否' END) AS IsPdStockAnalyse");
                    sb.AppendLine(",b.Location,b.Grade,b.Goods_no,c.[ColorID],c.[Long], isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                    // Size stores the column name, e.g. 'S3'. GetResult matches it to
                    // vGoodsSize.FieldName.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());
                    if (i == 1)
                    {
                        sb.AppendLine("into " + tbBillData);
                    }
                    sb.AppendLine("FROM Pdstock a ");
                    sb.AppendLine("INNER JOIN PdstockGoods b ON a.PdstockID=b.PdstockID ");
                    sb.AppendLine("INNER JOIN PdstockDetail c on b.PdstockGoodsID=c.PdstockGoodsID ");
                    //关联客户得到公司
					sb.AppendLine("INNER JOIN Customer ct ON ct.Customer_ID = a.Customer_ID ");
                    sb.AppendLine("where a.Type=2");   //盘点类型2 门店
                    //客户过滤
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                    //商品过滤
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    //其它条件
                    sb.AppendLine(otherFilter);

                    // GROUP BY must repeat every non-aggregated expression in the select. That
                    // includes the Remark CAST and the raw IsPdStockAnalyse column behind the
                    // CASE.
                    sb.AppendLine("group by a.PdStockID,a.Manual_ID,a.[PdStock_Date],a.Customer_ID,ct.Company_ID,a.PdTimes ");
                    sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator ,a.Postuser ,CAST(a.Remark AS VarChar(200)), a.IsPdStockAnalyse");
                    sb.AppendLine(",b.Location,b.Grade,b.Goods_no,C.[ColorID],C.[Long],JiZhang,JiZhangOperator,JiZhangDate");
                    // Drops groups whose quantity for this size is zero. SELECT INTO still creates
                    // the table even when the S1 pass returns no rows.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());
                }
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("select a.PdStockID,a.Manual_ID,a.[PdStock_Date],a.Customer_ID,ct.Company_ID,a.PdTimes ");
                sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator ,a.Postuser ,CAST(a.Remark AS VarChar(200)) AS Remark ");
                sb.AppendLine(", (CASE WHEN a.IsPdStockAnalyse = 1 THEN N'是' Else '否' END) AS IsPdStockAnalyse");
                sb.AppendLine(",b.Location,b.Grade,b.Goods_no,c.[ColorID],c.[Long], isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                // Horizontal layout: SizeField builds one summed column per size from alias c,
                // plus their total as Quantity.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(this.intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM Pdstock a ");
                sb.AppendLine("INNER JOIN PdstockGoods b ON a.PdstockID=b.PdstockID");
                sb.AppendLine("INNER JOIN PdstockDetail c on b.PdstockGoodsID=c.PdstockGoodsID");
				//关联客户得到公司
                sb.AppendLine("INNER JOIN Customer ct ON ct.Customer_ID = a.Customer_ID");
                sb.AppendLine("where a.Type=2");  //盘点类型2 门店
                //客户过滤
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                //商品过滤
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                //其它条件
                sb.AppendLine(otherFilter);

                // Same grouping keys as the vertical branch, without a HAVING. Rows whose sizes
                // all sum to zero are kept.
                sb.AppendLine("group by a.PdStockID,a.Manual_ID,a.[PdStock_Date],a.Customer_ID,ct.Company_ID,a.PdTimes ");
                sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator ,a.Postuser ,CAST(a.Remark AS VarChar(200)), a.IsPdStockAnalyse");
                sb.AppendLine(",b.Location,b.Grade,b.Goods_no,C.[ColorID],C.[Long],JiZhang,JiZhangOperator,JiZhangDate");
            }
            
           

            // Runs the whole batch in one call with the filter parameters, so @DateBegin and the
            // others bind in every statement of the batch.
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
        }
        /// <summary>
        /// 取实际成本价
        /// </summary>
        /// <param name="tbRealCost"></param>
        /// <param name="tbBillData"></param>
        /// <returns></returns>
        private void GetRealCostPrcie(string tbRealCost, string tbBillData)
        {
            // SELECT TOP 0 INTO creates an empty table with the same column types as the cost and
            // vPlan columns, ready for the inserts below.
            sb.Length = 0;
            //创建存储实际成本表的临时表
            sb.AppendLine("select top 0 a.SaveDate,b.Goods_No,b.CostPrice");
            sb.AppendLine("into " + tbRealCost);
            sb.AppendLine("from cost a,vPlan b ");
            da.ExecuteNonQuery(sb.ToString());

            //利用Cost表，开单日期来寻找，cost的存储表（每一次存储成本前，就把数据保存到这张表，会默认一张表名。每次默认的表名也会记录在cost表的savedate这个字段）
            sb.Length = 0;
            // Each cost row names, in SaveFile, the table holding the cost snapshot for SaveDate.
            // Only snapshots whose date matches some PdStock_Date are read, checked against every
            // PdStock row, not just the filtered ones.
            sb.AppendLine("select SaveDate,SaveFile from cost ");
            sb.AppendLine("where exists(select 1 from PdStock where PdStock_Date=Cost.SaveDate)");
            DataTable costTable = da.ExecuteQueryDataTable(sb.ToString());
            foreach (DataRow dr in costTable.Rows)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbRealCost);
                sb.AppendLine("(SaveDate,Goods_No,CostPrice)");
                //对应成本数据
                sb.AppendFormat("select '{0}' as SaveDate,Goods_No,CostPrice \n", dr["SaveDate"].ToString());
                sb.AppendFormat("from {0} a \n", dr["SaveFile"].ToString());
                //商品过滤
                sb.AppendFormat("where Exists(select 1 from {0} where ID=a.Goods_No) \n", tbGoodsFilter);
                da.ExecuteNonQuery(sb.ToString());
            }
        }
        /// <summary>
        /// 取公司成本价
        /// </summary>
        /// <param name="tbCompanyCost"></param>
        /// <param name="tbBillData"></param>
        private void GetCompanyCost(string tbCompanyCost, string tbBillData)
        {
            // Same pattern as the real cost, but per company. The snapshots come from joining
            // CompanyCost to the bill data on company and stocktake date.
            sb.Length = 0;
            //创建结果临时表
            sb.AppendLine("select top 0 a.Company_ID,a.SaveDate,b.Goods_No,b.CostPrice");
            sb.AppendLine("into " + tbCompanyCost);
            sb.AppendLine("from CompanyCost a,vPlan b");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // DISTINCT loads each snapshot once, since the bill data repeats the company and date
            // for every item.
            sb.AppendLine("select distinct a.Company_ID,a.SaveDate,a.SaveFile ");
            sb.AppendLine("from CompanyCost a");
            sb.AppendFormat("inner join {0} b on b.Company_ID=a.Company_ID and b.PdStock_Date=a.SaveDate \n", tbBillData);
            DataTable companyCostTb = da.ExecuteQueryDataTable(sb.ToString());
            foreach (DataRow dr in companyCostTb.Rows)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbCompanyCost);
                sb.AppendLine("(Company_ID,SaveDate,Goods_No,CostPrice)");
                //对应成本数据
                sb.AppendFormat("select '{0}' as Company_ID,'{1}' as SaveDate,a.Goods_No,a.CostPrice \n", dr["Company_ID"].ToString(), dr["SaveDate"].ToString());
                sb.AppendFormat("from {0} a \n", dr["SaveFile"].ToString());
                da.ExecuteNonQuery(sb.ToString());
            }
        }
        /// <summary>
        /// 获取零售价
        /// </summary>
        /// <param name="priceTable"></param>
        private void GetRetailPrice(string priceTable)
        {
            //取商品款号对应的价格
            PriceHelper ph = new PriceHelper(da);
            // Fills a price table keyed by customer and goods from both filter tables. GetResult
            // joins it on Customer_ID and Goods_No.
            ph.GetCustomerGoodsRetailPrice(tbCustomerFilter, "ID", tbGoodsFilter, "ID", ref priceTable);
        }
        /// <summary>
        /// 统计打印结果
        /// </summary>
        /// <param name="tbBillData"></param>
        /// <returns></returns>
        private DataSet GetResult(string tbBillData, string tbRealCostPrice, string tbCompanyCostPrice, string tbPriceTable)
        {
            string outItem = this.outItemHelper.OutItem;
            string groupItem = this.outItemHelper.GroupItem;
            string orderItem = this.outItemHelper.OrderItem;

            // #尺码# marks where size columns go in the select list.
            if (outItem.Contains("#尺码#"))
            {
                if (this._IsVertical)
                {
                    outItem = outItem.Replace("#尺码#", "vgz.Size AS 尺码");
                    if (groupItem.Length > 0)
                    {
                        // The grouping must include the size and its display order. Example:
                        // "GROUP BY a.Goods_No" becomes "GROUP BY a.Goods_No, vgz.Size,
                        // vgz.DisplayIndex".
                        groupItem +=  ", vgz.Size, vgz.DisplayIndex";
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
                    // Horizontal layout: the placeholder becomes the summed per-size columns of
                    // the bill table.
                    outItem = outItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                }
            }
            string tmpTableName = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" select " + outItem);
            sb.AppendLine(" into " + tmpTableName);
            sb.AppendFormat(" from {0} a \n", tbBillData);
            // These are inner joins, so bill rows without a matching goods, goods-color or
            // customer record are left out.
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
			sb.AppendLine(" INNER JOIN Customer ct ON ct.Customer_ID = a.Customer_ID");
            // The Right table is joined twice: u for the posting user and ou for the operator.
            sb.AppendLine(" left join [Right] u on a.PostUser=u.UserNo");
            sb.AppendLine(" LEFT JOIN [right] ou ON a.operator=ou.userNo");
            //关联计划成本
            if (outItem.Contains("计划成本"))
            {
                // "计划成本" is a substring of "公司计划成本", so asking for the company plan cost also adds
                // this vPlan join.
                sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            }
            //关联公司计划成本
            if (outItem.Contains("公司计划成本"))
            {
                sb.AppendLine(" left join CompanyCostPlan cpyp on cpyp.Goods_No = a.Goods_No AND cpyp.Company_ID = ct.Company_ID");
            }
            //关联实际成本
            if (outItem.Contains("实际成本"))
            {
                sb.AppendFormat(" left join {0} cost on cost.SaveDate=a.PdStock_Date and cost.Goods_No=a.Goods_No \n", tbRealCostPrice);
            }
            //关联公司成本
            if (outItem.Contains("公司成本"))
            {
                // Company cost matches on company, date and goods, mirroring how GetCompanyCost
                // tagged the rows. The trailing space keeps the next appended text apart.
                sb.AppendFormat(" left join {0} ccost on ccost.Company_ID=a.Company_ID and ccost.SaveDate=a.PdStock_Date and ccost.Goods_No=a.Goods_No ", tbCompanyCostPrice);
            }
            //关联零售价
            if (outItem.Contains("零售价") || outItem.Contains("零售额"))
            {
                sb.AppendFormat(" left join {0} p on p.Customer_ID=a.Customer_ID and P.Goods_No=a.Goods_No \n", tbPriceTable);
            }
			
            if (this._IsVertical)
            {
                // Vertical rows are per size, so a barcode can be matched on goods, color, length
                // and size through the vGoodsSize row joined below.
                string tbBarcode = Generic.GetBarcodeTable2(da, tbBillData);
                // FieldName is matched to the 'S1'..'Sn' strings written into Size by GetBillData.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
                sb.AppendLine(string.Format("LEFT JOIN {0} bc ON a.Goods_No = bc.Goods_No AND a.ColorID = bc.ColorID AND a.[Long] = bc.[Long] AND vgz.Size = bc.Size "
                    , tbBarcode));
            }
            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);
            da.ExecuteNonQuery(sb.ToString());
            // The result is selected into tmpTableName, and the DataSet is built from that table.
            DataSet ds = Generic.BuildPageDataTable(da, tmpTableName);

            return ds;
        }
        /// <summary>
        /// 组合过滤条件
        /// </summary>
        /// <param name="lstPs"></param>
        /// <returns></returns>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // Without this table, no extra conditions or parameters are added.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            DataTable tbOtherFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in tbOtherFilter.Rows)
            {
                // The date parsers and int.Parse throw on text that does not parse, which ends the
                // run.
                string strVal = dr["Data"].ToString();
                // Keys are compared in lower case, so "DateBegin" and "datebegin" match. Unknown
                // keys such as IsVertical fall to default and are ignored.
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":   //单据日期
                        sb.AppendLine("     AND a.PdStock_Date >= @DateBegin");
                        // The parameter is created through da and added to lstPs, because
                        // GetBillData passes the parameters on the command it builds.
                        IDataParameter ipDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        ipDateBegin.Value = DateTime.Parse(strVal);
                        lstPs.Add(ipDateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.PdStock_Date <= @DateEnd");
                        IDataParameter ipDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        ipDateEnd.Value = DateTime.Parse(strVal);
                        lstPs.Add(ipDateEnd);
                        break;
                    case "posteddatebegin":   //过账日期
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter ipPostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        ipPostedDateBegin.Value = DateTime.Parse(strVal);
                        lstPs.Add(ipPostedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter ipPostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        ipPostedDateEnd.Value = DateTime.Parse(strVal);
                        lstPs.Add(ipPostedDateEnd);
                        break;
                    case "inputdatebegin":    //录单日期
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter ipInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        ipInputDateBegin.Value = DateTime.Parse(strVal);
                        lstPs.Add(ipInputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter ipInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        ipInputDateEnd.Value = DateTime.Parse(strVal);
                        lstPs.Add(ipInputDateEnd);
                        break;
                    case "billid":
                        sb.AppendLine("     AND a.PdstockID LIKE @PdstockID");
                        IDataParameter ipBillId = da.AddParameter("@PdstockID", DataAccess.DataType.String);
                        // Wrapped for a contains-match: "123" becomes "%123%".
                        ipBillId.Value = string.Format("%{0}%", strVal);
                        lstPs.Add(ipBillId);
                        break;
                    case "posted":   
                        // ISNULL makes a null Posted count as 0, so filtering on 0 also returns
                        // rows that were never set.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter ipPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        ipPosted.Value = int.Parse(strVal);
                        lstPs.Add(ipPosted);
                        break;
                    case "postuser":   
                        // A null PostUser counts as an empty string, so an empty filter value
                        // ("%%") still matches those rows.
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter ipPostUser = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        ipPostUser.Value = string.Format(@"%{0}%", strVal);
                        lstPs.Add(ipPostUser);
                        break;
                    case "operator":  
                        sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter ipOperator = da.AddParameter("@Operator", DataAccess.DataType.String);
                        ipOperator.Value = string.Format(@"%{0}%", strVal);
                        lstPs.Add(ipOperator);
                        break;
                    case "flag":  
                        // As with Posted, a null Flag counts as 0.
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter ipFlag = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        ipFlag.Value = int.Parse(strVal);
                        lstPs.Add(ipFlag);
                        break;
                    default:
                        break;
                }
            }
            // Each condition begins with AND, so the text can follow the fixed WHERE clause
            // directly.
            return sb.ToString();
        }
        #endregion


    }
}
