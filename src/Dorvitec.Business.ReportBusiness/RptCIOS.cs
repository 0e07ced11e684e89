/*
 * Builds a per-customer stock-movement report. It collects posted receipts, shipments, returns,
 * checks and type-2 balance documents, plus stock snapshots, for the filtered customers and goods
 * into one SQL work table, then pivots the totals so each customer gets its own set of columns.
 * Calculate is the public entry: InitData opens one manually managed connection and reads the
 * condition DataSet, then pssOpenData creates the work table, runs each collector in a fixed
 * order, reprices amounts, pivots and pages the result. All steps share the connection, the
 * StringBuilder sb, the work-table name, the five prefixes in fieldHead and the size count. A flag
 * read from the conditions chooses between one column per size index and one row per size label.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Every step reads and writes instance fields: the connection, table names, sb and fieldHead.
    /// DsCondition and UserNo must therefore be set before Calculate is called.
    /// </summary>
    public class RptCIOS
    {
        /// <summary>
        /// InitData reads the "OtherFilter" and "OutItem" tables without checking that they exist.
        /// "CustomerFilter" and "GoodsFilter" are optional, and null is passed in their place when
        /// they are absent.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// Passed with each filter table to Generic's filter builders in InitData; it is not used
        /// anywhere else here.
        /// </summary>
        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Table names returned by the filter builders. Every collector keeps only rows whose shop
        /// or goods key appears in the ID column of these tables, checked with EXISTS.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        /// <summary>
        /// Opened in InitData with ManualConnection set, used by every later statement, and closed
        /// only at the end of pssOpenData.
        /// </summary>
        DataAccess da;

        /// <summary>
        /// Name of the work table that CreateTempTable creates, that the collectors fill and
        /// UpdateDpAmount reprices, and that GetResult aggregates.
        /// </summary>
        private string tbTempResult;
        /// <summary>
        /// When true, each non-zero size cell becomes its own row carrying a Size label. When
        /// false, sizes stay as prefix S1..Sn columns on one row.
        /// </summary>
        private bool _IsSizeVertical = false;
        /// <summary>
        /// One builder reused by most steps; each step clears it with Length = 0 before appending
        /// its SQL.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns S1..Sn in the source detail tables; every size loop runs from 1
        /// to this value inclusive.
        /// </summary>
        private int intSizeCount = 0;
        /// <summary>
        /// Filled in pssOpenData with the five measure prefixes. Work-table columns are named
        /// prefix+S{i}, prefix+数量 and prefix+吊牌额.
        /// </summary>
        private List<string> fieldHead = new List<string>();

        /// <summary>
        /// Inclusive report range. Either value stays at DateTime's default when OtherFilter has no
        /// matching row.
        /// </summary>
        private DateTime _DateBegin;
        private DateTime _DateEnd;
        /// <summary>
        /// Set when an OutItem row has the caption 日期. GetStock then writes one snapshot per day of
        /// the range instead of a single snapshot at _DateEnd.
        /// </summary>
        private bool exportDate = false;

        /// <summary>
        /// Prepares all shared state before any SQL is run. It opens the connection, builds the two
        /// filter tables, reads the dates and the size-layout flag, and loads the output-item
        /// helper.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // ManualConnection keeps one connection open across all the statements, so tables
            // created by one step can be read by later steps on that same connection.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // Size count comes from Commons and sets how many S columns every generated statement
            // names.
            intSizeCount = Commons.GetSizeCount();
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // The builder returns a table name, which is used directly in the index statement
                // below and in every collector's EXISTS clause.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column that the collectors' EXISTS subqueries probe for each document
            // row.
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

            // The first row whose ID is 'DateBegin' supplies the start date. Its Data text must
            // convert with Convert.ToDateTime, or an exception stops the report.
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (drs.Length > 0)
            {
                _DateBegin = Convert.ToDateTime(drs[0]["Data"].ToString());
            }
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (drs.Length > 0)
            {
                _DateEnd = Convert.ToDateTime(drs[0]["Data"].ToString());
            }

            // Reset before reading, so a condition set without an IsSizeVertical row falls back to
            // the horizontal layout.
            _IsSizeVertical = false;
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsSizeVertical'");
            if (drs.Length > 0)
            {
                // Data "1" gives true and "0" gives false; any non-integer text throws
                // FormatException.
                _IsSizeVertical = Convert.ToInt32(drs[0]["Data"].ToString()) > 0;
            }

            // 输出项目
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            // Counts OutItem rows captioned 日期; one or more switches GetStock to daily snapshots.
            exportDate = _DsCondition.Tables["OutItem"].Select("FieldCaption='日期'").Length >= 1;
        }

        /// <summary>
        /// Public entry: InitData must run first because pssOpenData depends on the open
        /// connection, filters, dates and flags it sets.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();

        }

        /// <summary>
        /// Runs the report pipeline in order and returns the paged report with the size table
        /// attached as "SizeClass".
        /// </summary>
        private DataSet pssOpenData()
        {
            tbTempResult = Generic.GetTmpTableName();
            string tbStock = Generic.GetTmpTableName();
            // Cleared so that a second Calculate on the same instance does not add the five
            // prefixes again and double every column.
            fieldHead.Clear();
            fieldHead.Add("入库");
            fieldHead.Add("出库");
            fieldHead.Add("销售");
            fieldHead.Add("损益");
            fieldHead.Add("库存");
            string strOutItem = outItemHelper.OutItem;

            // The work table must exist before the collectors insert into it.
            CreateTempTable();

            GetStock();
            GetShopTin();
            GetShopTout();
            GetDealereturn();
            GetCheck();
            GetBalanceBy2();

            // Runs after every collector, because it reprices all rows they inserted.
            UpdateDpAmount();

            // 获取结果并按照用户数进行列转换
            DataSet dsReport = GetResult();
            // Read while the connection is still open, because da.Close follows.
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            da.Close();
            da.ManualConnection = false;
            // A DataTable can belong to only one DataSet, so it is detached from any DataSet that
            // already holds it before being added here; otherwise Tables.Add throws
            // ArgumentException.
            if (dtSizeClass.DataSet != null) dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            dsReport.Tables.Add(dtSizeClass);
            dsReport.AcceptChanges();
            return dsReport;
        }

        /// <summary>
        /// Builds a select-list fragment with one CASE per size index. With intSizeCount 2, Prev
        /// "c." and AsName "X", it yields "case when {StrCase} then sum(isnull(c.S1,0)) else
        /// {StrElse} end as 'XS1'" and the same for S2.
        /// </summary>
        private string GetSizeSinglSumFieldWithCase(string StrCase, string StrElse, string Prev, string AsName)
        {
            string tempStr = "";
            for (int i = 1; i <= intSizeCount; i++)
            {
                tempStr += string.Format(",case when {0} then sum(isnull({1}S{2},0)) else {3} end as '{4}S{2}' \n", StrCase, Prev, i.ToString(), StrElse, AsName);
            }
            // Strips the leading comma of the first fragment. With intSizeCount 0 the string is
            // empty and Remove(0,1) throws ArgumentOutOfRangeException.
            return tempStr.Remove(0, 1);
        }

        /// <summary>
        /// Creates the empty work table. SELECT TOP 0 ... INTO copies column types and no rows, so
        /// the unjoined FROM list only supplies the schema.
        /// </summary>
        private void CreateTempTable()
        {
            sb.Length = 0;
            // Key columns shared by every collector: BillDate, Customer_ID, Goods_No, ColorID and
            // Long.
            sb.AppendLine("select top 0 a.Tin_Date as BillDate,a.TinShop as Customer_ID,b.Goods_No,c.ColorID,c.Long");
            if (_IsSizeVertical)
            {
                // A varchar(10) column for the size label, present only in the vertical layout.
                sb.AppendLine(",cast('' as varchar(10)) as size ");
            }
            foreach (string prex in fieldHead)
            {
                if (!_IsSizeVertical)
                {
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        // With intSizeCount 3 and prefix 入库, this adds 入库S1, 入库S2 and 入库S3 as INT
                        // columns. The five prefixes then give 25 measure columns in total,
                        // counting 数量 and 吊牌额.
                        sb.Append(" ," + "CAST(S" + i.ToString() + " AS INT) " + prex + "S" + i.ToString());
                    }
                }
                sb.AppendFormat(",b.quantity as {0}数量 \n", prex);
                // This expression fixes only the column type; UpdateDpAmount later overwrites the
                // value from Goods.UnitPrice.
                sb.AppendFormat(",b.UnitPrice*b.quantity as {0}吊牌额 \n", prex);
            }
            // The SELECT INTO creates the table named in tbTempResult, so that name must not
            // already exist.
            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from ShopTin a,ShopTinGoods b,ShopTinDetail c");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Writes stock quantities into the 库存 columns. StockHelper computes a stock table per
        /// customer for a given date, and its rows are copied into the work table.
        /// </summary>
        private void GetStock()
        {
            // Starting name for the snapshot table. It is passed by ref, so the helper can set the
            // name that the insert and the drop below use.
            string tablename = Generic.GetTmpTableName();
            StockHelper stockHelper = new StockHelper(da);
            if (exportDate)
            {
                // Inclusive day loop. A range from the 1st to the 3rd gives three snapshots, each
                // labelled with its own BillDate. A begin date after the end date gives no stock
                // rows at all.
                for (DateTime dt = _DateBegin.Date; dt <= _DateEnd.Date; dt = dt.AddDays(1))
                {
                    stockHelper.ReCalcStockByCustomer(tbGoodsFilter, "ID", tbCustomerFilter, "ID", dt, ref tablename);
                    if (!_IsSizeVertical)
                    {
                        StringBuilder insert = new StringBuilder();
                        insert.AppendLine("insert into " + tbTempResult);
                        // The column list and the select list must have the same count. Both are
                        // built from intSizeCount and end with the 库存数量 total.
                        insert.AppendFormat("(BillDate,Customer_ID,Goods_No,ColorID,Long,{0},库存数量)", SizeField.GetSizeFieldForInsert(intSizeCount, "库存"));
                        insert.AppendFormat("select '{0}',t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long \n", dt.ToShortDateString()); 
                        insert.AppendFormat(",{0}", SizeField.GetSizeSinglSumField(intSizeCount,"",""));
                        insert.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "t1."));
                        insert.AppendFormat("from {0} t1 \n", tablename);
                        insert.AppendLine("group by t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long");
                        da.ExecuteNonQuery(insert.ToString());
                    }
                    else
                    {
                        // Vertical layout: one INSERT per size index, each taking only that
                        // index's column from the snapshot.
                        for (int i = 1; i <= intSizeCount; i++)
                        {
                            StringBuilder insert = new StringBuilder();
                            insert.AppendLine("insert into " + tbTempResult);
                            insert.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long,Size,库存数量)");
                            insert.AppendFormat("select '{0}',t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long,gz.Size \n", dt.ToString("yyyy-MM-dd")); 
                            insert.AppendFormat("       ,SUM(t1.S{0})", i.ToString());
                            insert.AppendFormat("from {0} t1 \n", tablename);
                            // Maps the column name S{i} to the goods' own size label. Goods
                            // without a vGoodsSize row for that index yield no row.
                            insert.AppendLine("inner join vGoodsSize gz on t1.Goods_No = gz.Goods_No AND gz.FieldName = 'S" + i.ToString() + "'");
                            // Skips zero and null cells, so each inserted row stands for a size
                            // that actually has stock.
                            insert.AppendFormat("WHERE ISNULL(S{0},0) <> 0 ", i.ToString());
                            insert.AppendLine("group by t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long,gz.Size");
                            insert.AppendLine("");
                            da.ExecuteNonQuery(insert.ToString());
                        }
                    }
                    // Each day's snapshot table is dropped once its rows are copied, before the
                    // next day's call.
                    da.ExecuteNonQuery("exec p_DropTable " + tablename);
                }
            }
            else
            {
                // Without a date column only the closing stock is needed, so a single snapshot at
                // _DateEnd is taken and labelled with that date.
                DateTime dt = _DateEnd.Date;
                stockHelper.ReCalcStockByCustomer(tbGoodsFilter, "ID", tbCustomerFilter, "ID", dt, ref tablename);
                if (!_IsSizeVertical)
                {
                    StringBuilder insert = new StringBuilder();
                    insert.AppendLine("insert into " + tbTempResult);
                    insert.AppendFormat("(BillDate,Customer_ID,Goods_No,ColorID,Long,{0},库存数量)", SizeField.GetSizeFieldForInsert(intSizeCount, "库存"));
                    insert.AppendFormat("select '{0}',t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long \n", dt.ToShortDateString()); 
                    insert.AppendFormat(",{0}", SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                    insert.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "t1."));
                    insert.AppendFormat("from {0} t1 \n", tablename);
                    insert.AppendLine("group by t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long");
                    da.ExecuteNonQuery(insert.ToString());
                }
                else
                {
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        StringBuilder insert = new StringBuilder();
                        insert.AppendLine("insert into " + tbTempResult);
                        insert.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long,Size,库存数量)");
                        insert.AppendFormat("select '{0}',t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long,gz.Size \n", dt.ToString("yyyy-MM-dd")); 
                        insert.AppendFormat("       ,SUM(t1.S{0})", i.ToString());
                        insert.AppendFormat("from {0} t1 \n", tablename);
                        insert.AppendLine("inner join vGoodsSize gz on t1.Goods_No = gz.Goods_No AND gz.FieldName = 'S" + i.ToString() + "'");
                        insert.AppendFormat("WHERE ISNULL(S{0},0) <> 0 ", i.ToString());
                        insert.AppendLine("group by t1.Customer_ID,t1.Goods_No,t1.ColorID,t1.Long,gz.Size");
                        insert.AppendLine("");
                        da.ExecuteNonQuery(insert.ToString());
                    }
                }
                da.ExecuteNonQuery("exec p_DropTable " + tablename);
            }
        }

        /// <summary>
        /// Adds posted ShopTin receipts to the 入库 columns, dated by Tin_Date and keyed by TinShop
        /// as the customer.
        /// </summary>
        void GetShopTin()
        {
            if (!_IsSizeVertical)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendFormat("(BillDate,Customer_ID,Goods_No,ColorID,Long,{0},入库数量)", SizeField.GetSizeFieldForInsert(intSizeCount, "入库"));
                sb.AppendLine("select a.Tin_Date,a.TinShop,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",{0}", SizeField.GetSizeSinglSumField(intSizeCount,"",""));
                sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("from ShopTin  a with (nolock)   ");
                sb.AppendLine("inner join ShopTinGoods b on a.ShopTinID=b.ShopTinID ");
                sb.AppendLine("inner join ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID ");
                // Only posted documents count; the same rule holds in every collector.
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists(select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                // BETWEEN includes both the first and the last day of the range.
                sb.AppendFormat("and a.Tin_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Tin_Date,a.TinShop,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());

            }
            else
            {
                sb.Length = 0;
                // Vertical layout: the inserts for all size indexes are appended to sb and sent as
                // a single batch by the one ExecuteNonQuery below.
                for (int i = 1; i <= intSizeCount;i++ )
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long,Size,入库数量)");
                    sb.AppendLine("select a.Tin_Date,a.TinShop,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendLine("      ,gm.[Size]");
                    sb.AppendFormat("    ,SUM(c.S{0})", i.ToString().Trim());
                    sb.AppendLine("from ShopTin  a with (nolock)   ");
                    sb.AppendLine("inner join ShopTinGoods b on a.ShopTinID=b.ShopTinID ");
                    sb.AppendLine("inner join ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID ");
                    // Size label lookup is the same as in GetStock; each inserted row holds one
                    // size of one goods, colour and Long.
                    sb.AppendLine("inner join vGoodsSize gm ON b.Goods_No = gm.Goods_No AND gm.FieldName = 'S" + i.ToString() + "'");
                    sb.AppendLine("where a.Posted=1");
                    sb.AppendFormat("and ISNULL(c.S{0},0) <> 0 ", i.ToString());
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and a.Tin_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                    sb.AppendLine("group by a.Tin_Date,a.TinShop,b.Goods_No,c.ColorID,c.Long,gm.Size");
                }
                da.ExecuteNonQuery(sb.ToString());

            }
        }
        /// <summary>
        /// Adds posted ShopTout shipments to the 出库 columns, dated by Tout_Date and keyed by
        /// ToutShop.
        /// </summary>
        void GetShopTout()
        {
            if (!_IsSizeVertical)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendFormat("(BillDate,Customer_ID,Goods_No,ColorID,Long,{0},出库数量)", SizeField.GetSizeFieldForInsert(intSizeCount, "出库"));
                sb.AppendLine("select a.Tout_Date,a.ToutShop,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",{0}", SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("from ShopTout  a with (nolock)   ");
                sb.AppendLine("inner join ShopToutGoods  b on a.ShopToutID=b.ShopToutID ");
                sb.AppendLine("inner join ShopToutDetail  c on b.ShopToutGoodsID=c.ShopToutGoodsID ");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists(select 1 from {0} where ID=a.ToutShop) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Tout_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                sb.AppendLine("group by a.Tout_Date,a.ToutShop,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long,Size,出库数量)");
                    sb.AppendLine("select a.Tout_Date,a.ToutShop,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendLine("      ,gm.[Size]");
                    sb.AppendFormat("    ,SUM(c.S{0})", i.ToString().Trim());
                    sb.AppendLine("from ShopTout  a with (nolock)   ");
                    sb.AppendLine("inner join ShopToutGoods  b on a.ShopToutID=b.ShopToutID ");
                    sb.AppendLine("inner join ShopToutDetail  c on b.ShopToutGoodsID=c.ShopToutGoodsID ");
                    sb.AppendLine("inner join vGoodsSize gm ON b.Goods_No = gm.Goods_No AND gm.FieldName = 'S" + i.ToString() + "'");
                    sb.AppendLine("where a.Posted=1");
                    sb.AppendFormat("and ISNULL(C.S{0},0) <> 0 ", i.ToString());
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=a.ToutShop) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and a.Tout_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                    sb.AppendLine("group by a.Tout_Date,a.ToutShop,b.Goods_No,c.ColorID,c.Long,gm.Size");
                    sb.AppendLine("");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Adds sales to the 销售 columns from two sources, [Check] and [CheckL], which have the same
        /// shape. Their rows are summed together later in GetResult.
        /// </summary>
        void GetCheck()
        {
            if (!_IsSizeVertical)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendFormat("(BillDate,Customer_ID,Goods_No,ColorID,Long,{0},销售数量)", SizeField.GetSizeFieldForInsert(intSizeCount, "销售"));
                sb.AppendLine("select a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",{0}", SizeField.GetSizeSinglSumField(intSizeCount,"",""));
                sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("from [Check]  a with (nolock)   ");
                sb.AppendLine("inner join CheckGoods  b on a.CheckID=b.CheckID ");
                sb.AppendLine("inner join CheckDetail  c on b.CheckGoodsID=c.CheckGoodsID ");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                sb.AppendLine("group by a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
                // Second statement for CheckL. The horizontal branch runs the two sources as
                // separate commands.
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendFormat("(BillDate,Customer_ID,Goods_No,ColorID,Long,{0},销售数量)", SizeField.GetSizeFieldForInsert(intSizeCount, "销售"));
                sb.AppendLine("select a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",{0}", SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("from [CheckL]  a with (nolock)   ");
                sb.AppendLine("inner join CheckLGoods  b on a.CheckID=b.CheckID ");
                sb.AppendLine("inner join CheckLDetail  c on b.CheckGoodsID=c.CheckGoodsID ");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                sb.AppendLine("group by a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                // Vertical layout: each size index appends two inserts, one per source, so the
                // batch holds 2 × intSizeCount statements.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long,Size,销售数量)");
                    sb.AppendLine("select a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendLine("      ,gm.Size ");
                    sb.AppendFormat("    ,SUM(ISNULL(c.S{0},0))", i.ToString());
                    sb.AppendLine("from [Check]  a with (nolock)   ");
                    sb.AppendLine("inner join CheckGoods  b on a.CheckID=b.CheckID ");
                    sb.AppendLine("inner join CheckDetail  c on b.CheckGoodsID=c.CheckGoodsID ");
                    sb.AppendLine("inner join vGoodsSize gm ON b.Goods_No = gm.Goods_No AND gm.FieldName = 'S" + i.ToString() + "'");
                    sb.AppendLine("where a.Posted=1");
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                    sb.AppendFormat("and ISNULL(c.S{0},0) <> 0 ", i.ToString());
                    sb.AppendLine("group by a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,gm.Size");
                    sb.AppendLine("");
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long,Size,销售数量)");
                    sb.AppendLine("select a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendLine("       ,gm.Size");
                    sb.AppendFormat("    ,SUM(ISNULL(c.S{0},0))", i.ToString());
                    sb.AppendLine("from [CheckL]  a with (nolock)   ");
                    sb.AppendLine("inner join CheckLGoods  b on a.CheckID=b.CheckID ");
                    sb.AppendLine("inner join CheckLDetail  c on b.CheckGoodsID=c.CheckGoodsID ");
                    sb.AppendLine("inner join vGoodsSize gm ON b.Goods_No = gm.Goods_No AND gm.FieldName = 'S" + i.ToString() + "'");
                    sb.AppendLine("where a.Posted=1");
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                    sb.AppendFormat("and ISNULL(c.S{0},0) <> 0 ", i.ToString());
                    sb.AppendLine("group by a.CheckDate,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,gm.Size ");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Dealer returns are written into the 出库 columns. After GetResult sums by key, returns and
        /// ShopTout shipments therefore appear as one 出库 figure.
        /// </summary>
        void GetDealereturn()
        {
            if (!_IsSizeVertical)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendFormat("(BillDate,Customer_ID,Goods_No,ColorID,Long,{0},出库数量)", SizeField.GetSizeFieldForInsert(intSizeCount, "出库"));
                sb.AppendLine("select a.Return_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",{0}", SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("from Dealereturn  a with (nolock)   ");
                sb.AppendLine("inner join DealereturnGoods  b  on a.DealereturnID=b.DealereturnID ");
                sb.AppendLine("inner join DealereturnDetail  c  on b.DealereturnGoodsID=c.DealereturnGoodsID ");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Return_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                sb.AppendLine("group by  a.Return_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(BillDate,Customer_ID,Goods_No,ColorID,Long,Size,出库数量)");
                    sb.AppendLine("select a.Return_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendLine("       ,gm.Size ");
                    sb.AppendFormat("     ,SUM(c.S{0})", i.ToString());
                    sb.AppendLine("from Dealereturn  a with (nolock)   ");
                    sb.AppendLine("inner join DealereturnGoods  b  on a.DealereturnID=b.DealereturnID ");
                    sb.AppendLine("inner join DealereturnDetail  c  on b.DealereturnGoodsID=c.DealereturnGoodsID ");
                    sb.AppendLine("inner join vGoodsSize gm ON b.Goods_No = gm.Goods_No AND gm.FieldName = 'S" + i.ToString() + "'");
                    sb.AppendLine("where a.Posted=1");
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and a.Return_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                    sb.AppendFormat("and ISNULL(c.S{0},0) <> 0 ", i.ToString());
                    sb.AppendLine("group by  a.Return_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long,gm.Size");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Adds Balance documents of Type 2 to the 损益 columns; Balance documents of other types are
        /// not read here.
        /// </summary>
        void GetBalanceBy2()
        {
            if (!_IsSizeVertical)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendFormat("(BillDate,Customer_ID,Goods_No,ColorID,Long,{0},损益数量)", SizeField.GetSizeFieldForInsert(intSizeCount, "损益"));
                sb.AppendLine("select a.Balance_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat("     ,{0}", SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendFormat("     ," + SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("from [Balance]  a with (nolock)   ");
                sb.AppendLine("inner join BalanceGoods  b on a.BalanceID=b.BalanceID ");
                sb.AppendLine("inner join BalanceDetail  c on b.BalanceGoodsID=c.BalanceGoodsID ");
                sb.AppendLine("where a.Posted=1 and a.Type=2");
                sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.Balance_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                sb.AppendLine("group by  a.Balance_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendFormat("(BillDate,Customer_ID,Goods_No,ColorID,Long,Size,损益数量)");
                    sb.AppendLine("select a.Balance_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendLine("       ,gm.Size ");
                    sb.AppendFormat("     ,SUM(c.S{0})", i.ToString());
                    sb.AppendLine("from [Balance]  a with (nolock)   ");
                    sb.AppendLine("inner join BalanceGoods  b on a.BalanceID=b.BalanceID ");
                    sb.AppendLine("inner join BalanceDetail  c on b.BalanceGoodsID=c.BalanceGoodsID ");
                    sb.AppendLine("inner join vGoodsSize gm ON b.Goods_No = gm.Goods_No AND gm.FieldName = 'S" + i.ToString() + "'");
                    sb.AppendLine("where a.Posted=1 and a.Type=2");
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and a.Balance_Date between '{0}' and '{1}' \n", _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
                    sb.AppendFormat("and ISNULL(c.S{0},0) <> 0 ", i.ToString());
                    sb.AppendLine("group by  a.Balance_Date,a.Customer_ID,b.Goods_No,c.ColorID,c.Long, gm.Size ");
                }
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Reprices every work-table row by setting each prefix+吊牌额 to prefix+数量 times
        /// Goods.UnitPrice. For example, 入库数量 4 at UnitPrice 50 gives 入库吊牌额 200.
        /// </summary>
        private void UpdateDpAmount()
        {
            string strUpdateSet = "";
            foreach (string prex in fieldHead)
            {
                // Each collector fills only its own prefix, so on most rows the other prefixes' 数量
                // is NULL and their 吊牌额 becomes NULL too.
                strUpdateSet += string.Format(",{0}吊牌额={0}数量*g.UnitPrice", prex);
            }

            sb.Length = 0;
            sb.AppendFormat("update {0} set ", tbTempResult);
            // Substring(1) drops the comma that starts the first assignment.
            sb.AppendLine(strUpdateSet.Substring(1));
            sb.AppendFormat("from {0} a \n", tbTempResult);
            // Rows whose Goods_No has no Goods record are not matched, so the update leaves their
            // amounts unchanged.
            sb.AppendLine("inner join Goods g on g.Goods_No=a.Goods_No");
            da.ExecuteNonQuery(sb.ToString());

        }

        /// <summary>
        /// Turns the work table into the report in two stages. First it sums the requested measures
        /// per key; then it pivots those sums into per-customer columns grouped by the output
        /// items, and finally hands the result to the pager.
        /// </summary>
        private DataSet GetResult()
        {
            string SqlOutItem = outItemHelper.OutItem;
            string tempResultTb = Generic.GetTmpTableName();
            string sqlfld = "";
            // OutItem marks the three measure groups with the placeholders #数量#, #吊牌额# and #尺码#.
            // Each flag controls whether that group is summed and pivoted.
            bool isExistsQuantity = SqlOutItem.Contains("#数量#");
            bool isExistsAmount = SqlOutItem.Contains("#吊牌额#");
            bool isExistsSize = SqlOutItem.Contains("#尺码#");
            // Placeholders are removed along with a neighbouring comma. "Goods_No, #数量#, #尺码#"
            // becomes "Goods_No, #尺码#" and then "Goods_No", which leaves a valid select list.
            SqlOutItem = SqlOutItem.Replace(", #数量#", "");
            SqlOutItem = SqlOutItem.Replace("#数量#,", "");
            SqlOutItem = SqlOutItem.Replace("#数量#", "");
            SqlOutItem = SqlOutItem.Replace(", #尺码#", "");
            SqlOutItem = SqlOutItem.Replace("#尺码#,", "");
            SqlOutItem = SqlOutItem.Replace("#尺码#", "");
            SqlOutItem = SqlOutItem.Replace(", #吊牌额#", "");
            SqlOutItem = SqlOutItem.Replace("#吊牌额#,", "");
            SqlOutItem = SqlOutItem.Replace("#吊牌额#", "");
            // Builds the first-stage sums, for only the requested measures, across all five
            // prefixes.
            foreach (string prex in fieldHead)
            {
                if (isExistsSize && !_IsSizeVertical)
                {
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        sqlfld += string.Format(",sum({0}S{1}) as {0}S{1} ", prex, i.ToString());
                    }
                }
                if (isExistsQuantity) sqlfld += string.Format(",sum({0}数量) as {0}数量 ", prex);
                if (isExistsAmount) sqlfld += string.Format(",sum({0}吊牌额) as {0}吊牌额 ", prex);
            }
            sb.Length = 0;
            sb.AppendLine("select BillDate,Customer_ID,Goods_No,ColorID,Long");
            // Size is selected and grouped only when the layout is vertical and sizes were
            // requested. A vertical run without #尺码# merges all sizes of a key into one row.
            if (isExistsSize && _IsSizeVertical)
            {
                sb.AppendLine(",Size");
            }
            sb.AppendLine(sqlfld);
            sb.AppendLine("into " + tempResultTb);
            sb.AppendLine("from " + this.tbTempResult);
            // Grouping merges the separate rows each collector inserted for the same date,
            // customer, goods, colour and Long. SUM ignores the NULLs in the prefixes a row did
            // not fill.
            sb.AppendLine("group by BillDate,Customer_ID,Goods_No,ColorID,Long");
            if (isExistsSize && _IsSizeVertical)
            {
                sb.AppendLine(",Size");
            }
            da.ExecuteNonQuery(sb.ToString());


            sb.Length = 0;
            // One row per customer in the data, ordered by ID, with a display name of the form
            // "ID(Abbrev)". Customers missing from the Customer table drop out here, and so do
            // their pivot columns.
            sb.AppendLine("select distinct a.Customer_ID,rtrim(a.Customer_ID)+'('+rtrim(b.Abbrev)+')' as CustomerName");
            sb.AppendFormat("from {0} a \n", tempResultTb);
            sb.AppendLine("inner join Customer b on a.Customer_ID=b.Customer_ID");
            sb.AppendLine("order by a.Customer_ID");
            DataTable tbDistinctCusId = da.ExecuteQueryDataTable(sb.ToString());
            string tempResultTbSec = Generic.GetTmpTableName();
            sb.Length = 0;
            // The pivot query starts with the output items left after the placeholders were
            // removed. It may be empty if only placeholders were chosen.
            sb.AppendLine("select " + SqlOutItem);
            if (isExistsSize && _IsSizeVertical)
            {
                sb.AppendLine(",Size AS 尺码");
            }
            foreach (DataRow Rows in tbDistinctCusId.Rows)
            {
                // Quotes are doubled so the customer ID can sit inside a SQL string literal. The
                // ']' doubling below does the same job for bracketed column names.
                string customerIdLiteral = Rows["Customer_ID"].ToString().Replace("'", "''");
                foreach (string prex in fieldHead)
                {
                    if (!_IsSizeVertical & isExistsSize)
                    {
                        for (int i = 1; i <= intSizeCount; i++)
                        {
                            // Size columns are named by Customer_ID, not by display name. For
                            // customer C01, prefix 入库 and size 2 the column is [C01$入库$S2],
                            // holding C01's sum and 0 for every other customer's rows.
                            sb.AppendFormat((SqlOutItem.Trim().Length > 0 ? "," : " ") + "SUM(case when t1.Customer_ID='{3}' then isnull({1}S{2},0) else 0 end) as [{0}${1}$S{2}] ", Rows["Customer_ID"].ToString().Trim().Replace("]", "]]"), prex, i.ToString(), customerIdLiteral.Trim()); 
                            // After the first pivot column is written, SqlOutItem is set to a
                            // non-empty value, so every later column gets a leading comma.
                            SqlOutItem = "XX";
                        }
                    }
                    if (isExistsQuantity)
                    {
                        // Quantity columns use the display name. For C01 with Abbrev "Shop",
                        // prefix 入库 gives [C01(Shop)$入库$数量].
                        if (SqlOutItem.Trim().Length > 0) sb.AppendFormat(",[{0}${1}$数量]=sum(case when t1.Customer_ID='{2}' then isnull([{1}数量],0) else 0 end) \n", Rows["CustomerName"].ToString().Trim().Replace("]", "]]"), prex, customerIdLiteral.Trim()); 
                        else
                        {
                            sb.AppendFormat(" [{0}${1}$数量]=sum(case when t1.Customer_ID='{2}' then isnull([{1}数量],0) else 0 end) \n", Rows["CustomerName"].ToString().Trim().Replace("]", "]]"), prex, customerIdLiteral.Trim());
                            // Same switch as above. It matters when the output-item list was empty
                            // and this is the first column in the list.
                            SqlOutItem = "XX";
                        }

                    }
                    if (isExistsAmount)
                    {
                        if (SqlOutItem.Trim().Length > 0) sb.AppendFormat(",[{0}${1}$吊牌额]=sum(case when t1.Customer_ID='{2}' then isnull([{1}吊牌额],0) else 0 end) \n", Rows["CustomerName"].ToString().Replace("]", "]]"), prex, customerIdLiteral);
                        else
                        {
                            sb.AppendFormat(" [{0}${1}$吊牌额]=sum(case when t1.Customer_ID='{2}' then isnull([{1}吊牌额],0) else 0 end) \n", Rows["CustomerName"].ToString().Replace("]", "]]"), prex, customerIdLiteral);
                            SqlOutItem = "XX";
                        }
                    }
                }
            }
            // The smallest size_class among the grouped goods is added as __SizeClass__.
            sb.AppendLine(" ,min(g.size_class) AS __SizeClass__ ");
            sb.AppendLine(" into " + tempResultTbSec);
            sb.AppendFormat(" from {0} t1 \n", tempResultTb);
            sb.AppendLine("  inner join Goods g on g.Goods_No=t1.Goods_No");
            // This inner join keeps only rows whose goods and colour pair appears in vGoodsColor.
            sb.AppendLine("  inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            // GroupItem and OrderItem are appended exactly as given. The vertical size key is
            // appended straight after GroupItem, so GroupItem must end in its list of grouping
            // columns.
            sb.AppendLine(outItemHelper.GroupItem);
            if (isExistsSize && _IsSizeVertical) sb.AppendLine(", t1.size ");
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());

            // 分页
            DataSet dsReport = Generic.BuildPageDataTable(da, tempResultTbSec);
            return dsReport;

        }

    }
}
