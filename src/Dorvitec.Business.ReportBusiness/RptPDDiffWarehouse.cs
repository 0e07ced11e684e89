/*
 * Builds an inventory count difference report per warehouse, goods, colour and length, comparing
 * counted quantities with book stock on one date. Calculate runs InitData first. InitData opens
 * one manually held connection, builds the warehouse and goods filter temp tables and reads the
 * option flags. Calculate then runs pssOpenData, which creates the result temp table, fills the
 * company or actual cost tables when the output asks for them, and calls CalData to insert count
 * rows, book-stock rows, differences and amounts. GetResult aggregates that table through the
 * output, group and order clauses from OutItemHelper and reads it back, pivoted by size if asked.
 * Every temp table lives on the one connection, so these steps must run in this order before it is
 * closed.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;

using Dorvitec.DB;
using Dorvitec.Business;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    #region 盘点差异统计表
    /// <summary>
    /// 盘点差异统计表
    /// </summary>
    public class RptPDDiffWarehouse
    {
        /// <summary>
        /// Shared SQL buffer for most methods; each resets it with Length = 0 before building a
        /// statement, so a statement must be executed before the next step starts writing into it.
        /// </summary>
        private System.Text.StringBuilder sb = new System.Text.StringBuilder();
        /// <summary>
        /// Number of size columns S1..Sn; every size loop below runs from 1 to this count, and with
        /// a count of 0 the size columns and the per-size HAVING terms are left out.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();
        private DataSet _DsCondition;
        /// <summary>
        /// Condition tables read in InitData. WarehouseFilter and GoodsFilter are optional, but
        /// OtherFilter is read by name without a check, so it must be present. Set this before
        /// Calculate.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        private string _UserNo;
        /// <summary>
        /// Used only in InitData, as the user passed to both right-based filter builders.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Names of temp tables created on the held connection: the two filter tables from InitData
        /// (probed by their ID column), the result table from CreateTempTable, and the two cost
        /// tables that are filled only when the output asks for company or actual cost.
        /// </summary>
        private string tbGoodsFilter;
        private string tbWarehouseFilter;
        private string tbTempResult;
        private string tbCompanyCost; //公司成本表
        private string tbCost; //实际成本表

        /// <summary>
        /// Flags read from OtherFilter; a flag becomes true when its Data value parses to an
        /// integer greater than 0, and stays false when its row is missing.
        /// </summary>
        private bool _IsContainsUnPostedBill = false;
        private bool _IsSizeVertical = false;
        /// <summary>
        /// When true, differences are reported as count minus book instead of book minus count,
        /// both in the quantity total and in the size sums GetOutItem builds.
        /// </summary>
        private bool _IsDiffAsPdSubStock = false;
        /// <summary>
        /// When true, GetResult keeps only groups where at least one size column has a non-zero
        /// summed difference.
        /// </summary>
        private bool _IsOnlyShowHasDiff = false;

        /// <summary>
        /// Kept in manual mode from InitData until pssOpenData closes it, so every temp table
        /// created here stays reachable on the same connection.
        /// </summary>
        private Dorvitec.DB.DataAccess da;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Used both as the count date and as the date for book stock and costs; it stays
        /// DateTime.MinValue when OtherFilter has no DateEnd row.
        /// </summary>
        private DateTime _DateEnd;

        /// <summary>
        /// Must run before any other step, because every later query uses the connection, filter
        /// tables and flags it sets.
        /// </summary>
        private void InitData()
        {
            //初始化链接,避免把临时表连到model里去
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();

            //仓库过滤
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            // The ID column is indexed because later queries probe this table with IN and EXISTS
            // for each warehouse row; the goods filter below gets the same index.
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            //商品过滤
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            // Each option is looked up by its ID in OtherFilter. Only the first matching row
            // counts, and a non-numeric Data value makes Convert.ToInt32 throw.
            DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsContainsUnPostedBill'");
            if (rows.Length > 0)
            {
                _IsContainsUnPostedBill = Convert.ToInt32(rows[0]["Data"].ToString()) > 0;
            }

            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsSizeVertical'");
            if (rows.Length > 0)
            {
                _IsSizeVertical = Convert.ToInt32(rows[0]["Data"].ToString()) > 0;
            }

            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsDiffAsPdSubStock'");
            if (rows.Length > 0)
            {
                _IsDiffAsPdSubStock = Convert.ToInt32(rows[0]["Data"].ToString()) > 0;
            }

            // The date is parsed from text by Convert.ToDateTime, so its format must match the
            // current culture.
            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (rows.Length > 0)
            {
                _DateEnd = Convert.ToDateTime(rows[0]["Data"].ToString());
            }

            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsOnlyShowHasDiff'");
            if (rows.Length > 0)
            {
                _IsOnlyShowHasDiff = Convert.ToInt32(rows[0]["Data"].ToString()) > 0;
            }

            // Replaces the default helper; its OutItem, GroupItem and OrderItem decide which
            // columns, costs, groups and ordering are produced later.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Each call opens a new connection and new temp tables, and returns a DataSet holding
        /// ReportData and SizeClass.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            // All three names are reserved up front so CalData and GetResult can refer to them.
            // The two cost tables are created only when the output item text asks for them, and
            // are joined only under the same conditions.
            tbTempResult = Generic.GetTmpTableName();
            tbCompanyCost = Generic.GetTmpTableName();
            tbCost = Generic.GetTmpTableName();

            string outItem = outItemHelper.OutItem;

            {//  数据处理
                CreateTempTable();

                // Since 公司成本金额 contains 公司成本, the company cost update in CalData only runs when
                // this table has been built.
                if (outItem.Contains("公司成本"))
                {
                    CalCompanyCost();
                }

                // Since 实际成本金额 contains 实际成本, the actual cost update in CalData only runs after
                // this table exists. CalCost prices the filtered goods as of _DateEnd and may
                // replace tbCost through ref.
                if (outItem.Contains("实际成本"))
                {
                    CostHelper cost = new CostHelper(da);
                    cost.CalCost(tbGoodsFilter, "ID", _DateEnd, ref tbCost);
                }

                // Must run after the cost tables are built, since its cost updates join them.
                CalData();
            }

            DataTable result = GetResult();
            // Read while the connection is still open, just before it is closed and taken out of
            // manual mode.
            DataTable sizeTable = Generic.GetSizeTable(da, tbGoodsFilter);
            da.Close();
            da.ManualConnection = false;
            DataSet ds = null;
            // A DataTable can belong to only one DataSet, so the result is wrapped in a new set
            // only when it has none. The size table is copied for the same reason.
            if (result.DataSet == null)
            {
                ds = new DataSet();
                ds.Tables.Add(result);
            }
            else
                ds = result.DataSet;
            // Callers find the tables by these names: ReportData at index 0 and SizeClass at index
            // 1.
            ds.Tables[0].TableName = "ReportData";
            ds.Tables.Add(sizeTable.Copy());
            ds.Tables[1].TableName = "SizeClass";
            ds.AcceptChanges();

            return ds;
        }

        /// <summary>
        /// 创建临时表
        /// </summary>
        private void CreateTempTable()
        {
            // One row per warehouse, goods, colour and length, with three column families: 盘点数
            // (counted), 账面数 (book) and 差异数 (difference). For intSizeCount = 3 the loop adds
            // 盘点数S1, 账面数S1 and 差异数S1 through S3, nine int columns. Quantity totals follow, then
            // six decimal(30,2) amount columns per family.
            sb.Length = 0;
            sb.AppendLine("create table " + tbTempResult + "(warehouse_no varchar(200) null");
            sb.AppendLine(",goods_no varchar(200) null");
            sb.AppendLine(",colorid varchar(200) null");
            sb.AppendLine(",long varchar(200)   null");
            for (int s = 1; s <= intSizeCount; s++)
            {
                sb.AppendLine(",盘点数S" + s.ToString() + " int null");
                sb.AppendLine(",账面数S" + s.ToString() + " int null");
                sb.AppendLine(",差异数S" + s.ToString() + " int null");
            }
            // The '$' names such as 盘点数$数量 are the same names GetOutItem later sums and aliases in
            // the output.
            sb.AppendLine(",盘点数$数量 int null");
            sb.AppendLine(",账面数$数量 int null");
            sb.AppendLine(",差异数$数量 int null");
            sb.AppendLine(",盘点数$零售额 decimal(30,2) null");
            sb.AppendLine(",盘点数$计划成本金额 decimal(30,2) null");
            sb.AppendLine(",盘点数$公司计划成本金额 decimal(30,2) null");
            sb.AppendLine(",盘点数$公司成本金额 decimal(30,2) null");
            sb.AppendLine(",盘点数$实际成本金额 decimal(30,2) null");
            sb.AppendLine(",盘点数$吊牌金额 decimal(30,2) null");
            sb.AppendLine(",账面数$零售额 decimal(30,2) null");
            sb.AppendLine(",账面数$计划成本金额 decimal(30,2) null");
            sb.AppendLine(",账面数$公司计划成本金额 decimal(30,2) null");
            sb.AppendLine(",账面数$公司成本金额 decimal(30,2) null");
            sb.AppendLine(",账面数$实际成本金额 decimal(30,2) null");
            sb.AppendLine(",账面数$吊牌金额 decimal(30,2) null");
            sb.AppendLine(",差异数$零售额 decimal(30,2) null");
            sb.AppendLine(",差异数$计划成本金额 decimal(30,2) null");
            sb.AppendLine(",差异数$公司计划成本金额 decimal(30,2) null");
            sb.AppendLine(",差异数$公司成本金额 decimal(30,2) null");
            sb.AppendLine(",差异数$实际成本金额 decimal(30,2) null");
            sb.AppendLine(",差异数$吊牌金额 decimal(30,2) null)");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 计算各个仓库的公司计算成本价，并插入到临时表tbCompanyCost
        /// </summary>
        private void CalCompanyCost()
        {
            // One temp name is reused for every company: each loop pass lets CostHelper fill it,
            // copies its rows, then drops it so the name is free for the next company.
            string tbTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" CREATE TABLE " + tbCompanyCost);
            sb.AppendLine(" (Company_ID varchar(50) NULL ");
            sb.AppendLine(",Goods_No varchar(50) NULL ");
            sb.AppendLine(",CostPrice numeric(20,2) NULL ");
            sb.AppendLine(",Quantity int NULL ");
            sb.AppendLine(",Amount numeric(30,2)) ");
            da.ExecuteNonQuery(sb.ToString());

            //取出公司的Company_ID
            sb.Length = 0;
            // Only companies that own at least one filtered warehouse and have a non-empty
            // Company_ID get costs computed; with none, tbCompanyCost stays empty.
            sb.AppendLine("SELECT DISTINCT Company_ID ");
            sb.AppendLine("FROM WareHouse a ");
            sb.AppendFormat("WHERE EXISTS (SELECT 1 FROM [{0}] WHERE ID = a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat("   AND ISNULL(Company_ID, '') <> ''", new object[0]);
            DataTable companyTable = da.ExecuteQueryDataTable(sb.ToString());

            CostHelper cost = new CostHelper(da);

            foreach (DataRow row in companyTable.Rows)
            {
                // Computes this company's costs for the filtered goods at _DateEnd; the ref lets
                // the helper set the table name it actually used.
                cost.CalCompanyCost(tbGoodsFilter, "ID", row["Company_ID"].ToString(), _DateEnd, ref tbTemp);

                sb.Length = 0;
                sb.AppendLine("INSERT INTO " + tbCompanyCost + "(Company_ID,Goods_No, CostPrice, Quantity, Amount) ");
                // The company ID is written as a literal with single quotes doubled, so it stays
                // inside the string.
                sb.AppendLine("SELECT '" + row["Company_ID"].ToString().Replace("'", "''") + "',Goods_No, CostPrice, Quantity, Amount ");
                sb.AppendLine("FROM " + tbTemp);
                da.ExecuteNonQuery(sb.ToString());
                da.ExecuteNonQuery("P_DropTable " + tbTemp);
            }
        }

        /// <summary>
        /// 计算数据到临时表
        /// </summary>
        private void CalData()
        {
            sb.Length = 0;
            // First pass takes every detail line of a third-round count (pdtimes 三盘) of type 1 on
            // _DateEnd in a filtered warehouse. Each size column is copied, and the total is 0
            // plus each size with NULL as 0; for example S1 = 2 and S2 = NULL gives 2.
            sb.AppendLine("insert " + tbTempResult + " (warehouse_no,goods_no,colorid,long");
            for (int s = 1; s <= intSizeCount; s++)
            {
                sb.AppendLine(",盘点数S" + s.ToString());
            }
            sb.AppendLine(",盘点数$数量)");
            sb.AppendLine("select a.warehouse_no,b.goods_no,c.colorid,c.long");
            for (int s = 1; s <= intSizeCount; s++)
            {
                sb.AppendLine(",c.s" + s.ToString());
            }
            sb.AppendLine(",(0");
            for (int s = 1; s <= intSizeCount; s++)
            {
                sb.AppendLine("+isnull(c.s" + s.ToString() + ",0)");
            }
            // Left joins keep a count header with no goods or details, which gives a row with NULL
            // goods. GetResult's goods filter then leaves that row out.
            sb.AppendLine(") from pdstock AS a");
            sb.AppendLine(" left join pdstockgoods AS b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail AS c on b.pdstockgoodsid=c.pdstockgoodsid");
            sb.AppendLine(" where a.type=1 and pdtimes='三盘'");
            // _DateEnd is rendered with ToShortDateString in the current culture and compared as
            // text against pdstock_date.
            sb.AppendLine(" and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            // Unposted count bills are included only when IsContainsUnPostedBill is set; otherwise
            // only posted = 1 bills count.
            if (!_IsContainsUnPostedBill)
            {
                sb.AppendLine(" and a.posted=1");
            }
            sb.AppendLine(" and a.warehouse_no in (select [id] from " + tbWarehouseFilter + ")");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Second pass takes second-round counts only for goods and warehouse pairs that have
            // no third-round count, so the later round wins for each pair.
            sb.AppendLine("insert " + tbTempResult + " (warehouse_no,goods_no,colorid,long");
            for (int s = 1; s <= intSizeCount; s++)
            {
                sb.Append(",盘点数S" + s.ToString());
            }
            sb.AppendLine(",盘点数$数量)");
            sb.AppendLine(" select a.warehouse_no,b.goods_no,c.colorid,c.long");
            for (int s = 1; s <= intSizeCount; s++)
            {
                sb.Append(",c.s" + s.ToString());
            }
            sb.AppendLine(",(0");
            for (int s = 1; s <= intSizeCount; s++)
            {
                sb.Append("+isnull(c.s" + s.ToString() + ",0)");
            }
            sb.AppendLine(" )from pdstock AS a");
            sb.AppendLine(" left join pdstockgoods AS b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail AS c on b.pdstockgoodsid=c.pdstockgoodsid");
            sb.AppendLine(" where a.type=1 and pdtimes='二盘'");
            sb.AppendLine(" and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            if (!_IsContainsUnPostedBill)
            {
                sb.AppendLine(" and a.posted=1");
            }
            sb.AppendLine(" and a.warehouse_no in (select [id] from " + tbWarehouseFilter + ")");
            // A pair is matched as the trimmed goods number joined to the trimmed warehouse
            // number, with NULL as empty; for example goods 'A01 ' in warehouse 'W1' gives
            // 'A01W1'.
            sb.AppendLine(" and rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.warehouse_no,''))");
            sb.AppendLine(" not in (select rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.warehouse_no,'')) from pdstock AS a");
            sb.AppendLine(" left join pdstockgoods AS b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail AS c on b.pdstockgoodsid=c.pdstockgoodsid");
            sb.AppendLine(" where a.type=1 and pdtimes='三盘'");
            sb.AppendLine(" and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            if (!_IsContainsUnPostedBill)
            {
                sb.AppendLine(" and a.posted=1");
            }
            sb.AppendLine(" and a.warehouse_no in (select [id] from " + tbWarehouseFilter + "))");
            da.ExecuteNonQuery(sb.ToString());
            
            
            sb.Length = 0;
            // Third pass takes first-round counts only for pairs found in neither the second nor
            // the third round; for example a pair counted in rounds one and two is taken from
            // round two alone.
            sb.AppendLine("insert " + tbTempResult + " (warehouse_no,goods_no,colorid,long");
            for (int s = 1; s <= intSizeCount; s++)
            {
                sb.Append(",盘点数S" + s.ToString());
            }
            sb.AppendLine(",盘点数$数量)");
            sb.AppendLine(" select a.warehouse_no,b.goods_no,c.colorid,c.long");
            for (int s = 1; s <= intSizeCount; s++)
            {
                sb.Append(",c.s" + s.ToString());
            }
            sb.AppendLine(",(0");
            for (int s = 1; s <= intSizeCount; s++)
            {
                sb.Append("+isnull(c.s" + s.ToString() + ",0)");
            }
            sb.AppendLine(" )from pdstock AS a");
            sb.AppendLine(" left join pdstockgoods AS b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail AS c on b.pdstockgoodsid=c.pdstockgoodsid");
            sb.AppendLine(" where a.type=1 and pdtimes='一盘'");
            sb.AppendLine(" and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            if (!_IsContainsUnPostedBill)
            {
                sb.AppendLine(" and a.posted=1");
            }
            sb.AppendLine(" and a.warehouse_no in (select [id] from " + tbWarehouseFilter + ")");
            sb.AppendLine(" and rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.warehouse_no,''))");
            sb.AppendLine(" not in (select rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.warehouse_no,'')) from pdstock AS a");
            sb.AppendLine(" left join pdstockgoods AS b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail AS c on b.pdstockgoodsid=c.pdstockgoodsid");
            sb.AppendLine(" where a.type=1 and pdtimes='二盘'");
            sb.AppendLine(" and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            if (!_IsContainsUnPostedBill)
            {
                sb.AppendLine(" and a.posted=1");
            }
            sb.AppendLine(" and a.warehouse_no in (select [id] from " + tbWarehouseFilter + "))");
            sb.AppendLine(" and rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.warehouse_no,'')) ");
            sb.AppendLine(" not in (select rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.warehouse_no,'')) from pdstock AS a");
            sb.AppendLine(" left join pdstockgoods AS b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail AS c on b.pdstockgoodsid=c.pdstockgoodsid");
            sb.AppendLine(" where a.type=1 and pdtimes='三盘'");
            sb.AppendLine(" and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            if (!_IsContainsUnPostedBill)
            {
                sb.AppendLine(" and a.posted=1");
            }
            sb.AppendLine(" and a.warehouse_no in (select [id] from " + tbWarehouseFilter + "))");
            da.ExecuteNonQuery(sb.ToString());

            // StockHelper writes book stock at _DateEnd for the filtered goods and warehouses into
            // a temp table whose name may change through ref.
            string tbTemp = Generic.GetTmpTableName();
            StockHelper stock = new StockHelper(da);
            stock.ReCalcStockByWarehouse(tbGoodsFilter, "ID",
                tbWarehouseFilter, "ID", _DateEnd,
                ref tbTemp);

            sb.Length = 0;
            // Book rows are added beside the count rows, not merged into them. SizeField supplies
            // the 账面数 size column list and the matching sums, grouped to one row per warehouse,
            // goods, colour and length.
            sb.AppendLine("INSERT INTO " + tbTempResult + " (warehouse_no, goods_no, colorid, long");
            sb.AppendLine("     , " + SizeField.GetSizeFieldForInsert(intSizeCount, "账面数"));
            sb.AppendLine("     , 账面数$数量)");
            sb.AppendLine("SELECT Warehouse_No, Goods_No, ColorID, Long");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "","账面数"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, ""));
            sb.AppendLine("FROM " + tbTemp);
            sb.AppendLine("GROUP BY Warehouse_No, Goods_No, ColorID, Long");
            da.ExecuteNonQuery(sb.ToString());
            da.ExecuteNonQuery("P_DropTable " + tbTemp);

            sb.Length = 0;
            // Size differences are always book minus count, with NULL as 0. Worked example for S1:
            // a count row with 盘点数S1 = 5 gets 0 - 5 = -5, and a book row with 账面数S1 = 3 gets 3 - 0
            // = 3. GetResult's SUM then gives -2, which is book minus count. The comma after each
            // size term is needed because the total assignment follows.
            sb.AppendLine("update " + tbTempResult + " set ");
            for (int s = 1; s <= intSizeCount; s++)
            {
                sb.AppendLine("差异数S" + s.ToString());
                sb.Append("=isnull(账面数S" + s.ToString());
                sb.Append(",0)-isnull(盘点数S" + s.ToString());
                sb.Append(",0),");
            }
            // With IsDiffAsPdSubStock the total becomes count minus book; GetOutItem negates the
            // size sums so they match it.
            if(_IsDiffAsPdSubStock)
                sb.AppendLine("差异数$数量=isnull(盘点数$数量,0)-isnull(账面数$数量,0)");
            else
                sb.AppendLine("差异数$数量=isnull(账面数$数量,0)-isnull(盘点数$数量,0)");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Tag amounts are quantity times goods.unitprice; rows whose goods are missing from
            // goods keep NULL.
            sb.AppendLine("update " + tbTempResult + " set 盘点数$吊牌金额=盘点数$数量*g.unitprice");
            sb.AppendLine(",账面数$吊牌金额=账面数$数量*g.unitprice");
            sb.AppendLine(",差异数$吊牌金额=差异数$数量*g.unitprice");
            sb.AppendLine(" from goods AS g where " + tbTempResult + ".goods_no=g.goods_no");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Plan cost is quantity times machining price plus material price, each NULL counted
            // as 0; for example 4 units at 10 + 15 give 100.
            sb.AppendLine("update " + tbTempResult + " set 盘点数$计划成本金额=盘点数$数量*(isnull(p.machiningprice,0)+isnull(p.materialprice,0))");
            sb.AppendLine(",账面数$计划成本金额=账面数$数量*(isnull(p.machiningprice,0)+isnull(p.materialprice,0))");
            sb.AppendLine(",差异数$计划成本金额=差异数$数量*(isnull(p.machiningprice,0)+isnull(p.materialprice,0))");
            sb.AppendLine(" from [plan] AS p where " + tbTempResult + ".goods_no=p.goods_no");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Company plan cost uses the company of the row's warehouse. The left join makes a
            // missing CompanyCostPlan row give 0, while the inner join on warehouse leaves rows of
            // unknown warehouses NULL.
            sb.AppendLine("update " + tbTempResult + " set 盘点数$公司计划成本金额=盘点数$数量 * isnull(cpyp.CostPrice, 0)");
            sb.AppendLine(",账面数$公司计划成本金额 = 账面数$数量 * isnull(cpyp.CostPrice, 0)");
            sb.AppendLine(",差异数$公司计划成本金额 = 差异数$数量 * isnull(cpyp.CostPrice, 0)");
            sb.AppendLine("from " + tbTempResult + " a");
            sb.AppendLine("inner join warehouse w on w.Warehouse_No = a.Warehouse_No");
            sb.AppendLine("left join CompanyCostPlan cpyp on cpyp.Company_ID = w.Company_ID and cpyp.Goods_No = a.Goods_No");
            da.ExecuteNonQuery(sb.ToString());

            string OutItem = outItemHelper.OutItem;

            // Filled only when requested. The inner join leaves goods missing from the actual-cost
            // table NULL, and a group with only NULLs reports 0 through the isnull(SUM()) in
            // GetOutItem.
            if (OutItem.Contains("实际成本金额"))
            {
                sb.Length = 0;
                sb.AppendLine("update " + tbTempResult + " set 盘点数$实际成本金额=盘点数$数量*isnull(sjcb.costprice,0)");
                sb.AppendLine(",账面数$实际成本金额=账面数$数量*isnull(sjcb.costprice,0)");
                sb.AppendLine(",差异数$实际成本金额=差异数$数量*isnull(sjcb.costprice,0)");
                sb.AppendLine(" from " + tbTempResult + " a  ");
                sb.AppendLine(" INNER JOIN " + tbCost + " sjcb ON a.goods_no=sjcb.goods_no  ");
                da.ExecuteNonQuery(sb.ToString());
            }

            // Matches each row's warehouse to its company, then takes that company's cost for the
            // goods from tbCompanyCost.
            if (OutItem.Contains("公司成本金额"))
            {
                sb.Length = 0;
                sb.AppendLine("update " + tbTempResult + " set 盘点数$公司成本金额=盘点数$数量*isnull(gcp.costprice,0)");
                sb.AppendLine(",账面数$公司成本金额=账面数$数量*isnull(gcp.costprice,0)");
                sb.AppendLine(",差异数$公司成本金额=差异数$数量*isnull(gcp.costprice,0)");
                sb.AppendLine(" from " + tbTempResult + " a INNER JOIN Warehouse Ware on a.Warehouse_No=Ware.Warehouse_No ");
                sb.AppendLine("INNER JOIN " + tbCompanyCost + " gcp ON a.goods_no=gcp.goods_no and gcp.company_id=Ware.company_id ");
                da.ExecuteNonQuery(sb.ToString());
            }

        }

        /// <summary>
        /// Expands the placeholders in OutItem into SQL select fragments. Each block builds lines
        /// that start with a comma, then removes the first character, so the list fits where the
        /// placeholder stood; for example '#数量#' becomes three isnull(SUM(...)) columns. It uses a
        /// local StringBuilder, so the shared sb is left untouched.
        /// </summary>
        private string GetOutItem()
        {
            string outItem = outItemHelper.OutItem;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Size columns are summed per size under the '盘点数$', '账面数$' and '差异数$' prefixes. With
            // IsDiffAsPdSubStock the difference sizes are multiplied by -1 so they agree with the
            // count-minus-book total.
            if (outItem.Contains("#尺码#"))
            {
                sb.Length = 0;
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "z.盘点数", "盘点数$"));
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "z.账面数", "账面数$"));
                if (_IsDiffAsPdSubStock)
                {
                    sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "(-1)*z.差异数", "差异数$"));
                }
                else
                    sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "z.差异数", "差异数$"));

                if (sb.Length > 0)
                {
                    sb = sb.Remove(0, 1);
                    outItem = outItem.Replace("#尺码#", sb.ToString());
                }
            }

            if (outItem.Contains("#数量#"))
            {
                sb.Length = 0;
                // isnull around SUM turns a group whose values are all NULL into 0.
                sb.AppendLine(", isnull(SUM(盘点数$数量),0) AS 盘点数$数量");
                sb.AppendLine(", isnull(SUM(账面数$数量),0) AS 账面数$数量");
                sb.AppendLine(", isnull(SUM(差异数$数量),0) AS 差异数$数量");
                if (sb.Length > 0)
                {
                    sb = sb.Remove(0, 1);
                    outItem = outItem.Replace("#数量#", sb.ToString());
                }
            }

            if (outItem.Contains("#吊牌金额#"))
            {
                sb.Length = 0;
                sb.AppendLine(",isnull(SUM(盘点数$吊牌金额),0) AS 盘点数$吊牌金额");
                sb.AppendLine(",isnull(SUM(账面数$吊牌金额),0) AS 账面数$吊牌金额");
                sb.AppendLine(",isnull(SUM(差异数$吊牌金额),0) AS 差异数$吊牌金额");
                if (sb.Length > 0)
                {
                    sb = sb.Remove(0, 1);
                    outItem = outItem.Replace("#吊牌金额#", sb.ToString());
                }
            }

            if (outItem.Contains("#零售额#"))
            {
                sb.Length = 0;
                sb.AppendLine(", isnull(SUM(盘点数$零售额),0) AS 盘点数$零售额");
                sb.AppendLine(", isnull(SUM(账面数$零售额),0) AS 账面数$零售额");
                sb.AppendLine(", isnull(SUM(差异数$零售额),0) AS 差异数$零售额");
                if (sb.Length > 0)
                {
                    sb = sb.Remove(0, 1);
                    outItem = outItem.Replace("#零售额#", sb.ToString());
                }
            }

            if (outItem.Contains("#计划成本金额#"))
            {
                sb.Length = 0;
                sb.AppendLine(",isnull(SUM(盘点数$计划成本金额),0) AS 盘点数$计划成本金额");
                sb.AppendLine(",isnull(SUM(账面数$计划成本金额),0) AS 账面数$计划成本金额");
                sb.AppendLine(",isnull(SUM(差异数$计划成本金额),0) AS 差异数$计划成本金额");
                if (sb.Length > 0)
                {
                    sb = sb.Remove(0, 1);
                    outItem = outItem.Replace("#计划成本金额#", sb.ToString());
                }
            }

            if (outItem.Contains("#公司计划成本金额#"))
            {
                sb.Length = 0;
                sb.AppendLine(",isnull(SUM(盘点数$公司计划成本金额),0) AS 盘点数$公司计划成本金额");
                sb.AppendLine(",isnull(SUM(账面数$公司计划成本金额),0) AS 账面数$公司计划成本金额");
                sb.AppendLine(",isnull(SUM(差异数$公司计划成本金额),0) AS 差异数$公司计划成本金额");
                if (sb.Length > 0)
                {
                    sb = sb.Remove(0, 1);
                    outItem = outItem.Replace("#公司计划成本金额#", sb.ToString());
                }
            }

            if (outItem.Contains("#公司成本金额#"))
            {
                sb.Length = 0;
                sb.AppendLine(",isnull(SUM(盘点数$公司成本金额),0) AS 盘点数$公司成本金额");
                sb.AppendLine(",isnull(SUM(账面数$公司成本金额),0) AS 账面数$公司成本金额");
                sb.AppendLine(",isnull(SUM(差异数$公司成本金额),0) AS 差异数$公司成本金额");
                if (sb.Length > 0)
                {
                    sb = sb.Remove(0, 1);
                    outItem = outItem.Replace("#公司成本金额#", sb.ToString());
                }
            }

            if (outItem.Contains("#实际成本金额#"))
            {
                sb.Length = 0;
                sb.AppendLine(",isnull(SUM(盘点数$实际成本金额),0) AS 盘点数$实际成本金额");
                sb.AppendLine(",isnull(SUM(账面数$实际成本金额),0) AS 账面数$实际成本金额");
                sb.AppendLine(",isnull(SUM(差异数$实际成本金额),0) AS 差异数$实际成本金额");
                if (sb.Length > 0)
                {
                    sb = sb.Remove(0, 1);
                    outItem = outItem.Replace("#实际成本金额#", sb.ToString());
                }
            }

            return outItem;
        }

        /// <summary>
        /// Aggregates the result table into a new temp table using the expanded output, GroupItem,
        /// the HAVING clause and OrderItem. It then reads that table directly, or pivoted when
        /// sizes are to be shown vertically.
        /// </summary>
        private DataTable GetResult()
        {
            string outItem = outItemHelper.OutItem;
            string having = string.Empty;
            // The HAVING clause keeps a group if any size's summed difference is non-zero. For
            // intSizeCount = 2 the loop builds 'OR SUM(...S1...)<>0 OR SUM(...S2...)<>0 ', and
            // Remove(0, 2) strips the leading 'OR'. The total difference alone is not checked.
            if(_IsOnlyShowHasDiff)
            {
                System.Text.StringBuilder sbTmp = new System.Text.StringBuilder();
                for (int s = 1; s <= intSizeCount; s++)
                {
                    sbTmp.AppendFormat("OR SUM(ISNULL((-1)*z.差异数S{0}, 0))<>0 ", s);
                }
                if (sbTmp.Length > 0)
                {
                    having = " HAVING " + sbTmp.Remove(0, 2)?.ToString();
                }
            }

            string OutItem = GetOutItem();
            string TempTable = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" SELECT " + OutItem);
            // MIN(g.Size_Class) gives each group one size class under the name __SizeClass__.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + TempTable);
            // These joins give the output, group and order expressions the aliases vp, w, g, cpyp,
            // gs and vgc, plus gcp and sjcb when cost output is asked for.
            sb.AppendLine(" from " + tbTempResult + " AS z left join [vplan] AS vp on z.goods_no=vp.goods_no");
            sb.AppendLine(" left join warehouse AS w on z.warehouse_no=w.warehouse_no");
            sb.AppendLine(" left join goods AS g on z.goods_no=g.goods_no");
            sb.AppendLine(" left join CompanyCostPlan cpyp on cpyp.Company_ID = w.Company_ID AND cpyp.Goods_No = z.Goods_No");
            sb.AppendLine(" LEFT JOIN Supply gs ON g.supply_no=gs.supply_no");
            sb.AppendLine(" left join vGoodsColor vgc ON z.Goods_no = vgc.Goods_No AND z.ColorID = vgc.ColorID");
            sb.AppendLine((outItem.Contains("公司成本") ? " left join [" + tbCompanyCost + "] gcp  on w.Company_ID=gcp.Company_ID and z.Goods_no = gcp.Goods_no" : ""));
            sb.AppendLine((outItem.Contains("实际成本") ? " left join [" + tbCost + "] sjcb on  z.Goods_no = sjcb.Goods_no " : " "));
            // Goods are filtered here, while count rows were already limited to filtered
            // warehouses when they were inserted.
            sb.AppendLine(" where z.goods_no in (select [id] from " + tbGoodsFilter + ")");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(having);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());

            DataTable reportData = new DataTable();
            // Pivots only when vertical sizes are asked for and the output has a size item. Each
            // AmountColumn names a family prefix, its amount column and its quantity column; the
            // list is passed to ChangedRowToColumn with the temp table name and the open
            // connection.
            if (_IsSizeVertical && outItem.Contains("尺码"))
            {
                List<AmountColumn> exAmountCols = new List<AmountColumn>();
                if (outItem.Contains("#计划成本金额#"))
                {
                    AmountColumn col = new AmountColumn();
                    col.SizeColPrev = "盘点数$";
                    col.AmountCol = "盘点数$计划成本金额";
                    col.QuantityCol = "盘点数$数量";
                    exAmountCols.Add(col);
                    col = new AmountColumn();
                    col.SizeColPrev = "账面数$";
                    col.AmountCol = "账面数$计划成本金额";
                    col.QuantityCol = "账面数$数量";
                    exAmountCols.Add(col);
                    col = new AmountColumn();
                    col.SizeColPrev = "差异数$";
                    col.AmountCol = "差异数$计划成本金额";
                    col.QuantityCol = "差异数$数量";
                    exAmountCols.Add(col);
                }

                if (outItem.Contains("实际成本金额"))
                {
                    AmountColumn col = new AmountColumn();
                    col.SizeColPrev = "盘点数$";
                    col.AmountCol = "盘点数$实际成本金额";
                    col.QuantityCol = "盘点数$数量";
                    exAmountCols.Add(col);
                    col = new AmountColumn();
                    col.SizeColPrev = "账面数$";
                    col.AmountCol = "账面数$实际成本金额";
                    col.QuantityCol = "账面数$数量";
                    exAmountCols.Add(col);
                    col = new AmountColumn();
                    col.SizeColPrev = "差异数$";
                    col.AmountCol = "差异数$实际成本金额";
                    col.QuantityCol = "差异数$数量";
                    exAmountCols.Add(col);
                }

                if (outItem.Contains("公司成本金额"))
                {
                    AmountColumn col = new AmountColumn();
                    col.SizeColPrev = "盘点数$";
                    col.AmountCol = "盘点数$公司成本金额";
                    col.QuantityCol = "盘点数$数量";
                    exAmountCols.Add(col);
                    col = new AmountColumn();
                    col.SizeColPrev = "账面数$";
                    col.AmountCol = "账面数$公司成本金额";
                    col.QuantityCol = "账面数$数量";
                    exAmountCols.Add(col);
                    col = new AmountColumn();
                    col.SizeColPrev = "差异数$";
                    col.AmountCol = "差异数$公司成本金额";
                    col.QuantityCol = "差异数$数量";
                    exAmountCols.Add(col);
                }

                if (outItem.Contains("吊牌金额"))
                {
                    AmountColumn col = new AmountColumn();
                    col.SizeColPrev = "盘点数$";
                    col.AmountCol = "盘点数$吊牌金额";
                    col.QuantityCol = "盘点数$数量";
                    exAmountCols.Add(col);
                    col = new AmountColumn();
                    col.SizeColPrev = "账面数$";
                    col.AmountCol = "账面数$吊牌金额";
                    col.QuantityCol = "账面数$数量";
                    exAmountCols.Add(col);
                    col = new AmountColumn();
                    col.SizeColPrev = "差异数$";
                    col.AmountCol = "差异数$吊牌金额";
                    col.QuantityCol = "差异数$数量";
                    exAmountCols.Add(col);
                }

                if (outItem.Contains("#公司计划成本金额#"))
                {
                    AmountColumn col = new AmountColumn();
                    col.SizeColPrev = "盘点数$";
                    col.AmountCol = "盘点数$公司计划成本金额";
                    col.QuantityCol = "盘点数$数量";
                    exAmountCols.Add(col);
                    col = new AmountColumn();
                    col.SizeColPrev = "账面数$";
                    col.AmountCol = "账面数$公司计划成本金额";
                    col.QuantityCol = "账面数$数量";
                    exAmountCols.Add(col);
                    col = new AmountColumn();
                    col.SizeColPrev = "差异数$";
                    col.AmountCol = "差异数$公司计划成本金额";
                    col.QuantityCol = "差异数$数量";
                    exAmountCols.Add(col);
                }

                reportData = Generic.ChangedRowToColumn(TempTable, exAmountCols, da);

            }
            else
            {
                // Otherwise the aggregated temp table is returned as it is.
                reportData = da.ExecuteQueryDataTable("select * from " + TempTable);
            }

            return reportData;
        }

        /// <summary>
        /// 尺码从列转至行
        /// </summary>
        /// <param name="TempTable"></param>
        /// <returns></returns>
        private DataTable GetSizeVerticalResult(string TempTable, Dorvitec.DB.DataAccess da)
        {
            string OutItem = outItemHelper.OutItem;
            StringBuilder orderSB = new StringBuilder();
            sb.Length = 0;
            // OutItem is split on commas. Placeholder items become per-size sums over S{1}, and
            // any other item is copied as is, with the text after its first 'AS' used as an order
            // key; for example 'g.Name AS 品名' orders by ' 品名'.
            foreach (string outItem in OutItem.Split(','))
            {
                string tempitem = outItem.Trim();
                switch (tempitem)
                {
                    case "#尺码#":
                        sb.Append(",s.Size 尺码");
                        orderSB.Append(",__SizeClass__,DisplayIndex");
                        break;
                    case "#数量#":
                        // {1} is left for the later string.Format, so each pass sums that pass's
                        // size column; the difference is negated under IsDiffAsPdSubStock.
                        sb.Append(",SUM(盘点数S{1}) 盘点数$数量,SUM(账面数S{1}) 账面数$数量,"
                            + (_IsDiffAsPdSubStock ? "(-1)*" : "") + "SUM(差异数S{1}) 差异数$数量");
                        break;
                    case "#公司成本金额#":
                        sb.Append(",SUM(盘点数S{1}*gcp.CostPrice) 盘点数$公司成本金额" +
                            ",SUM(账面数S{1}*gcp.CostPrice) 账面数$公司成本金额" +
                            ",SUM(差异数S{1}*gcp.CostPrice) 差异数$公司成本金额");
                        break;
                    case "#公司计划成本金额#":
                        sb.Append(",SUM(盘点数S{1}*cpyp.CostPrice) 盘点数$公司计划成本金额" +
                            ",SUM(账面数S{1}*cpyp.CostPrice) 账面数$公司计划成本金额" +
                            ",SUM(差异数S{1}*cpyp.CostPrice) 差异数$公司计划成本金额"
                            );
                        break;
                    case "#吊牌金额#":
                        sb.Append(",SUM(盘点数S{1}*g.UnitPrice) 盘点数$吊牌金额" +
                            ",SUM(账面数S{1}*g.UnitPrice) 账面数$吊牌金额" +
                            ",SUM(差异数S{1}*g.UnitPrice) 差异数$吊牌金额"
                            );
                        break;
                    default:
                        sb.Append("," + tempitem);
                        orderSB.Append("," + tempitem.Substring(tempitem.IndexOf("AS") + 2));
                        break;
                }
            }

            // Size output orders by __SizeClass__ then DisplayIndex, and other items by their
            // collected aliases; with no keys at all there is no ORDER BY.
            string orderItem = string.Empty;
            if (orderSB.Length >= 1)
            {
                orderItem = "ORDER BY " + orderSB.Remove(0, 1);
            }


            StringBuilder tempsb = new StringBuilder();
            tempsb.AppendLine("{0}");
            tempsb.Append("SELECT ");
            if (sb.Length >= 1)
            {
                tempsb.Append(sb.Remove(0, 1));
            }
            tempsb.AppendLine(",s.Size_Class __SizeClass__,s.DisplayIndex");
            tempsb.AppendLine("{2}");
            tempsb.AppendFormat("FROM [{0}] z \n", tbTempResult);
            tempsb.AppendLine("LEFT JOIN [VPlan] vp ON z.Goods_No=vp.Goods_No");
            tempsb.AppendLine(" LEFT JOIN Warehouse w on z.Warehouse_No=w.Warehouse_No");
            tempsb.AppendLine(" LEFT JOIN Goods g on z.Goods_No=g.Goods_No");
            tempsb.AppendLine(" LEFT JOIN CompanyCostPlan cpyp ON cpyp.Company_ID = w.Company_ID AND cpyp.Goods_No = z.Goods_No");
            tempsb.AppendLine(" LEFT JOIN Supply gs ON g.supply_no=gs.supply_no");
            tempsb.AppendLine(" LEFT JOIN vGoodsColor vgc ON z.Goods_no = vgc.Goods_No AND z.ColorID = vgc.ColorID");
            // DictSize is matched on FieldName 'S{1}', so each pass labels its rows with the size
            // name of that column for the goods' size class.
            tempsb.AppendLine(" LEFT JOIN DictSize s ON g.Size_Class=s.Size_Class AND s.FieldName='S{1}'");
            tempsb.AppendLine((OutItem.Contains("公司成本") ? " LEFT JOIN [" + tbCompanyCost + "] gcp ON w.Company_ID=gcp.Company_ID and z.Goods_no = gcp.Goods_no" : ""));
            tempsb.AppendLine((OutItem.Contains("实际成本") ? " LEFT JOIN [" + tbCost + "] sjcb ON z.Goods_no = sjcb.Goods_no " : " "));
            tempsb.AppendLine(" WHERE z.Goods_No IN (SELECT [id] FROM " + tbGoodsFilter + ")");

            string GroupItem = outItemHelper.GroupItem;
            // Size class, display index and size are added to the grouping so that each size stays
            // its own row; without a GroupItem, a GROUP BY is built from these three alone.
            if (string.IsNullOrEmpty(GroupItem))
            {
                GroupItem = "GROUP BY s.Size_Class,s.DisplayIndex,s.Size";
            }
            else
            {
                GroupItem += ",s.Size_Class,s.DisplayIndex,s.Size";
            }
            tempsb.AppendLine(GroupItem);
            // Drops sizes whose summed difference in this pass is zero.
            if (_IsOnlyShowHasDiff)
            {
                tempsb.AppendLine(" HAVING SUM(差异数S{1})<>0 ");
            }

            string tempTable = Generic.GetTmpTableName();
            for (int s = 1; s <= intSizeCount; s++)
            {
                string sqlTmp = string.Empty;
                if (s == 1)
                    sqlTmp = string.Format(tempsb.ToString(), "", s, string.Format("INTO [{0}]", tempTable));
                else
                    sqlTmp = string.Format(tempsb.ToString(), string.Format("INSERT INTO [{0}]", tempTable), s, "");
                da.ExecuteNonQuery(sqlTmp);
            }

            DataTable result = da.ExecuteQueryDataTable(string.Format("SELECT * FROM [{0}] {1}", tempTable, orderItem));
            // DisplayIndex was needed only for ordering, so it is removed from the returned table.
            result.Columns.Remove("DisplayIndex");
            return result;
        }

    }
    #endregion
}
