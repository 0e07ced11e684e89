/*
 * Builds an inventory-count difference report per customer. It reads filter and option rows from
 * the condition DataSet, then stages two kinds of rows in one temporary SQL table: counted
 * quantities taken from count documents, and book stock recalculated per customer. From those rows
 * it derives per-size and total differences and several valued amounts, then aggregates the table
 * into a result shaped by the caller's output-item template. Calculate is the only public step; it
 * runs InitData, then pssOpenData, which calls CreateTempTable, the optional cost and retail-price
 * builders, CalData and GetResult in that order, because each step reads temp tables whose names
 * earlier steps stored in fields. All SQL runs on the one DataAccess connection opened in InitData
 * and closed near the end of pssOpenData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 盘点差异表（按客户）
    /// </summary>
    public class RptPDDiffCustomer
    {
        /// <summary>
        /// Shared buffer for most generated SQL; each user resets Length to 0 before appending, so
        /// only one statement can be built in it at a time.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Number of size slots; it decides how many S1..Sn columns are created, filled,
        /// differenced and summed. With 3, the staging table gets 盘点数S1..S3, 账面数S1..S3 and
        /// 差异数S1..S3.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();

        /// <summary>
        /// Report conditions. InitData reads the tables OtherFilter and OutItem without checking
        /// that they exist, so both must be present; CustomerFilter and GoodsFilter are optional.
        /// </summary>
        private System.Data.DataSet _DsCondition;
        public System.Data.DataSet DsCondition { set { _DsCondition = value; } }
        /// <summary>
        /// Passed to both filter builders in InitData together with the optional filter tables.
        /// </summary>
        private string _UserNo;
        public string UserNo { set { _UserNo = value; } }
        /// <summary>
        /// Holds the output-item template plus the grouping and ordering clauses; InitData replaces
        /// this instance with the one built by Generic.GetOutItem.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// Options read from OtherFilter rows; each stays false unless its row holds an integer
        /// above zero.
        /// </summary>
        private bool _IsContainsUnPostedBill = false;
        private bool _IsSizeVertical = false;
        private bool _IsDiffAsPdSubStock = false;
        private bool _IsOnlyShowHasDiff = false;

        /// <summary>
        /// Names of temporary tables shared between methods: the two filter tables come from
        /// InitData, and the staging table comes from pssOpenData.
        /// </summary>
        private string tbGoodsFilter, tbCustomerFilter, tbTempResult;
        /// <summary>
        /// Filled only when the output template contains 公司成本 or 实际成本 respectively; GetResult joins
        /// them only under the same substring tests, so the tests must stay in step.
        /// </summary>
        private string tbCompanyCost, tbCost;
        /// <summary>
        /// Set in pssOpenData when the template contains 零售.
        /// </summary>
        private bool hasRetailPrice = false;
        /// <summary>
        /// Name of the customer-by-goods retail price table returned by GetRetailPriceTable; it is
        /// only assigned when the template contains 零售.
        /// </summary>
        private string tbRetailPrice;
        /// <summary>
        /// Single connection for the whole run; the temporary tables created on it are read by
        /// later statements, so it stays open from InitData until pssOpenData closes it.
        /// </summary>
        private DataAccess da;
        /// <summary>
        /// Count date; it filters the count documents and is also passed to the stock and cost
        /// calculations. It keeps the DateTime default value if OtherFilter has no DateEnd row.
        /// </summary>
        private DateTime _DateEnd;

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            // Manual mode with a fresh connection keeps every statement below on the same open
            // connection.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();

            // A new connection may already be open; Open is only called when it is closed.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // Without a CustomerFilter table, null is passed and the user number alone decides the
            // customers; the returned name is a table with an ID column, which later queries read.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }

            // An index on ID supports the many IN and EXISTS lookups against this table in the
            // later queries.
            da.ExecuteNonQuery(string.Format(@"CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            // Same pattern as the customer filter; later queries read the goods table's ID column
            // as the goods number.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }

            da.ExecuteNonQuery(string.Format(@"CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            // Only the first matching row is read. Data must parse as an integer, so "1" gives
            // true, "0" gives false, and non-numeric text makes Convert.ToInt32 throw.
            DataRow[] drsIsContainsUnPostedBill = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsContainsUnPostedBill'");
            if (drsIsContainsUnPostedBill.Length > 0)
            {
                _IsContainsUnPostedBill = Convert.ToInt32(drsIsContainsUnPostedBill[0]["Data"].ToString()) > 0 ? true : false;
            }

            DataRow[] drsIsSizeVertical = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsSizeVertical'");
            if (drsIsSizeVertical.Length > 0)
            {
                _IsSizeVertical = Convert.ToInt32(drsIsSizeVertical[0]["Data"].ToString()) > 0 ? true : false;
            }

            DataRow[] drsIsDiffAsPdSubStock = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsDiffAsPdSubStock'");
            if (drsIsDiffAsPdSubStock.Length > 0)
            {
                _IsDiffAsPdSubStock = Convert.ToInt32(drsIsDiffAsPdSubStock[0]["Data"].ToString()) > 0 ? true : false;
            }

            // DateEnd is the one option parsed as a date rather than a flag; text that cannot be
            // parsed makes Convert.ToDateTime throw.
            DataRow[] drsDateEnd = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (drsDateEnd.Length > 0)
            {
                _DateEnd = Convert.ToDateTime(drsDateEnd[0]["Data"].ToString());
            }

            DataRow[] drsIsOnlyShowHasDiff = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsOnlyShowHasDiff'");
            if (drsIsOnlyShowHasDiff.Length > 0)
            {
                _IsOnlyShowHasDiff = Convert.ToInt32(drsIsOnlyShowHasDiff[0]["Data"].ToString()) > 0 ? true : false;
            }

            // The OutItem table is required; the helper built from it supplies the select template
            // and the GROUP BY and ORDER BY text used in GetResult.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Public entry point; DsCondition and UserNo must be set first. Each call opens a new
        /// connection and builds a new set of temporary tables before returning the report.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Returns the name of a global temp table holding the retail price of every filtered goods
        /// number for every filtered customer, gathered by one stored-procedure call per customer.
        /// </summary>
        private string GetRetailPriceTable()
        {
            // The "##" prefix makes a global temporary table; a GUID in "N" format (32 hex digits,
            // no hyphens) keeps the name unique.
            string tbGoodsPrice = "##" + Guid.NewGuid().ToString("N");
            sb.Length = 0;
            // TOP 0 with INTO copies the column types of Customer_ID, Goods_No and UnitPrice
            // without copying any rows, so the inserts below land in matching types.
            sb.AppendLine("SELECT TOP 0 ct.Customer_ID,g.Goods_No,g.UnitPrice");
            sb.AppendFormat("   INTO [{0}]\n", tbGoodsPrice);
            sb.AppendLine("     FROM Customer ct,Goods g");
            da.ExecuteNonQuery(sb.ToString());

            // The procedure receives a goods table by name; this copy exposes the filter's ID
            // column under the name Goods_No.
            string tbGoodsFilterTemp = "##" + Guid.NewGuid().ToString("N");
            sb.Length = 0;
            sb.AppendLine("SELECT ID Goods_No");
            sb.AppendFormat("   INTO [{0}] FROM [{1}]\n", tbGoodsFilterTemp, tbGoodsFilter);
            da.ExecuteNonQuery(sb.ToString());

            DataTable dtCustomers = da.ExecuteQueryDataTable(string.Format("SELECT * FROM [{0}]", tbCustomerFilter));
            // One call per filtered customer; with three customers, three procedure results are
            // appended to tbGoodsPrice, each tagged with its customer.
            foreach (DataRow drCustomers in dtCustomers.Rows)
            {
                string Customer_ID = drCustomers["ID"].ToString();
                // This local name hides the tbRetailPrice field; the field is only set from this
                // method's return value in pssOpenData.
                string tbRetailPrice = Generic.GetTmpTableName();

                Dorvitec.DB.DataAccess.CommandStruct cs;
                cs = new Dorvitec.DB.DataAccess.CommandStruct();
                cs.CommandText = "p_GetPriceByRetail";
                cs.Parameters = new IDataParameter[3];
                cs.Parameters[0] = da.AddParameter("@customer_id", Dorvitec.DB.DataAccess.DataType.VarChar);
                cs.Parameters[0].Value = Customer_ID;
                cs.Parameters[1] = da.AddParameter("@goodstable", Dorvitec.DB.DataAccess.DataType.VarChar);
                cs.Parameters[1].Value = tbGoodsFilterTemp;
                cs.Parameters[2] = da.AddParameter("@datatable", Dorvitec.DB.DataAccess.DataType.VarChar);
                cs.Parameters[2].Value = tbRetailPrice;
                cs.CommandType = CommandType.StoredProcedure;
                da.ExecuteNonQuery(cs);

                sb.Length = 0;
                sb.AppendFormat("INSERT INTO [{0}](Customer_ID,Goods_No,UnitPrice)", tbGoodsPrice);
                // Single quotes in the customer ID are doubled so the literal stays valid SQL, for
                // example O'K becomes 'O''K'.
                sb.AppendFormat("SELECT '{0}',Goods_No,UnitPrice FROM [{1}]", Customer_ID.Replace("'", "''"), tbRetailPrice);
                da.ExecuteNonQuery(sb.ToString());
            }
            return tbGoodsPrice;
        }

        /// <summary>
        /// Runs the report in a fixed order: name the temp tables, create the staging table, build
        /// any cost or price tables the template asks for, stage and value the rows, aggregate
        /// them, then package the result with the size classes.
        /// </summary>
        private DataSet pssOpenData()
        {
            tbTempResult = Generic.GetTmpTableName();
            tbCompanyCost = Generic.GetTmpTableName();
            tbCost = Generic.GetTmpTableName();

            // The template is tested by substring, so "公司成本金额" satisfies the 公司成本 test and "零售金额"
            // satisfies the 零售 test.
            string OutItem = outItemHelper.OutItem;
            CreateTempTable();

            if (OutItem.Contains("公司成本"))
            {
                CalCompanyCost();
            }

            if (OutItem.Contains("实际成本"))
            {
                CostHelper c = new CostHelper(da);
                c.CalCost(tbGoodsFilter, "ID", _DateEnd, ref tbCost);
            }

            if (OutItem.Contains("零售"))
            {
                hasRetailPrice = true;

                // CalData and GetResult use tbRetailPrice only when the template contains 零售金额 or
                // 零售, and both of those contain 零售, so the table always exists when they use it.
                tbRetailPrice = GetRetailPriceTable();
            }

            CalData();                      // 按客户统计盘点和账面数量

            // GetResult reads the staging table, so it must run after CalData has finished every
            // insert and update.
            DataTable dt = GetResult();

            // Read while the connection is still open, because the close below ends all database
            // work for this run.
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);

            da.Close();
            da.ManualConnection = false;

            DataSet ds = null;

            // A DataTable can belong to only one DataSet; if the result already has one, that set
            // is reused instead of adding the table to a new set, which would throw.
            if (dt.DataSet == null)
            {
                ds = new DataSet();
                ds.Tables.Add(dt);
            }
            else
            {
                ds = dt.DataSet;
            }
            // The report table is expected at index 0 and becomes ReportData; the size classes
            // then go in at index 1.
            ds.Tables[0].TableName = "ReportData";
            // Copy gives a table that belongs to no DataSet, so it can be added here.
            ds.Tables.Add(dtSizeClass.Copy());
            ds.Tables[1].TableName = "SizeClass";
            // Marks every row unchanged, so callers see no pending edits.
            ds.AcceptChanges();

            return ds;
        }

        /// <summary>
        /// 创建临时表
        /// </summary>
        private void CreateTempTable()
        {
            // Creates the staging table. Every column is nullable because each inserted row fills
            // only the counted side or only the book side. For intSizeCount 2 the table has 4 key
            // columns, 6 size columns, 3 totals and 21 amount columns (7 kinds for each of the
            // three prefixes), 34 in all.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(@"create table " + tbTempResult + "(Customer_ID varchar(200) null");
            strSql.AppendLine(@",goods_no varchar(200) null");
            strSql.AppendLine(@",colorid varchar(200) null");
            strSql.AppendLine(@",long varchar(200)   null");
            // Per size i, one counted, one book and one difference column; the size loops in
            // CalData, GetOutItem and GetResult must use the same count.
            for (int i = 1; i <= intSizeCount; i++)
            {
                strSql.AppendLine(@",盘点数S" + i.ToString() + " int null");
                strSql.AppendLine(@",账面数S" + i.ToString() + " int null");
                strSql.AppendLine(@",差异数S" + i.ToString() + " int null");
            }
            // Quantity totals per prefix, followed by the amount columns that CalData fills by
            // multiplying each total by a unit price.
            strSql.AppendLine(@",盘点数$数量 int null");
            strSql.AppendLine(@",账面数$数量 int null");
            strSql.AppendLine(@",差异数$数量 int null");
            strSql.AppendLine(@",盘点数$零售金额 decimal(30,2) null");
            strSql.AppendLine(@",盘点数$计划成本金额 decimal(30,2) null");
            strSql.AppendLine(@",盘点数$公司计划成本金额 decimal(30,2) null");
            strSql.AppendLine(@",盘点数$公司成本金额 decimal(30,2) null");
            strSql.AppendLine(@",盘点数$实际成本金额 decimal(30,2) null");
            strSql.AppendLine(@",盘点数$吊牌金额 decimal(30,2) null");
            strSql.AppendLine(@",盘点数$渠道吊牌金额 decimal(30,2) null");
            strSql.AppendLine(@",账面数$零售金额 decimal(30,2) null");
            strSql.AppendLine(@",账面数$计划成本金额 decimal(30,2) null");
            strSql.AppendLine(@",账面数$公司计划成本金额 decimal(30,2) null");
            strSql.AppendLine(@",账面数$公司成本金额 decimal(30,2) null");
            strSql.AppendLine(@",账面数$实际成本金额 decimal(30,2) null");
            strSql.AppendLine(@",账面数$吊牌金额 decimal(30,2) null");
            strSql.AppendLine(@",账面数$渠道吊牌金额 decimal(30,2) null");
            strSql.AppendLine(@",差异数$零售金额 decimal(30,2) null");
            strSql.AppendLine(@",差异数$计划成本金额 decimal(30,2) null");
            strSql.AppendLine(@",差异数$公司计划成本金额 decimal(30,2) null");
            strSql.AppendLine(@",差异数$公司成本金额 decimal(30,2) null");
            strSql.AppendLine(@",差异数$实际成本金额 decimal(30,2) null");
            strSql.AppendLine(@",差异数$吊牌金额 decimal(30,2) null");
            strSql.AppendLine(@",差异数$渠道吊牌金额 decimal(30,2) null)");
            da.ExecuteNonQuery(strSql.ToString());
        }

        /// <summary>
        /// 计算公司成本
        /// </summary>
        private void CalCompanyCost()
        {
            // Builds tbCompanyCost, one row per company and goods, by running the company cost
            // calculation once for each company that owns a filtered customer.
            string tmpCostTableName = Generic.GetTmpTableName();
            sb.Length = 0;
            // The table is created before any company is processed, so it exists even when no
            // company matches and the later join finds no rows.
            sb.AppendLine(" CREATE TABLE " + tbCompanyCost);
            sb.AppendLine(" (Company_ID varchar(50) NULL ");
            sb.AppendLine(",Goods_No varchar(50) NULL ");
            sb.AppendLine(",CostPrice numeric(20,2) NULL ");
            sb.AppendLine(",Quantity int NULL ");
            sb.AppendLine(",Amount numeric(30,2)) ");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("SELECT DISTINCT Company_ID ");
            sb.AppendLine("FROM Customer a ");
            sb.AppendFormat("WHERE EXISTS (SELECT 1 FROM [{0}] WHERE ID = a.Customer_ID) \n", tbCustomerFilter);    // 写在左边是为利用索引
            // Customers with a null or empty Company_ID are skipped; ISNULL maps null to empty
            // text so a single comparison covers both.
            sb.AppendFormat("   AND ISNULL(Company_ID, '') <> ''");
            DataTable dtCompany = da.ExecuteQueryDataTable(sb.ToString());

            CostHelper c = new CostHelper(da);

            foreach (DataRow r in dtCompany.Rows)
            {
                // The helper receives the temp table name by ref and fills that table with the
                // goods, cost price, quantity and amount for one company as of the count date.
                c.CalCompanyCost(tbGoodsFilter, "ID", r["Company_ID"].ToString(), _DateEnd, ref tmpCostTableName);
                sb.Length = 0;
                sb.AppendLine("INSERT INTO " + tbCompanyCost + "(Company_ID,Goods_No, CostPrice, Quantity, Amount) ");
                // The company is written as a quoted literal with single quotes doubled, so each
                // copied row carries its company for the join in CalData.
                sb.AppendLine("SELECT '" + r["Company_ID"].ToString().Replace("'", "''") + "',Goods_No, CostPrice, Quantity, Amount ");
                sb.AppendLine("FROM " + tmpCostTableName);
                da.ExecuteNonQuery(sb.ToString());

                // The per-company table is dropped after its rows are copied, so the next
                // company's calculation starts without it.
                da.ExecuteNonQuery("P_DropTable " + tmpCostTableName);
            }
        }

        /// <summary>
        /// 按客户统计盘点和账面数量
        /// </summary>
        private void CalData()
        {
            // First pass copies counted quantities from third-count (三盘) documents. Each inserted
            // row fills only the 盘点数 columns, keyed by customer, goods, color and long.
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (Customer_ID,goods_no,colorid,long");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine(",盘点数S" + i.ToString());
            }
            sb.AppendLine(",盘点数$数量)");
            sb.AppendLine("select a.Customer_ID,b.goods_no,c.colorid,c.long");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine(",c.s" + i.ToString());
            }
            // The total is 0 plus each size with null read as 0, so sizes 2, null, 3 give 5.
            sb.AppendLine(",(0");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine("+isnull(c.s" + i.ToString() + ",0)");
            }
            sb.AppendLine(") from pdstock as a");
            sb.AppendLine(" left join pdstockgoods as b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail as c on b.pdstockgoodsid=c.pdstockgoodsid");
            // Only type 2 documents dated on the count date are read. The date is written as a
            // string in the current culture's short format and compared with pdstock_date by SQL
            // Server.
            sb.AppendLine(" where a.type=2 and pdtimes='三盘' and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            // Unless unposted bills are wanted, only posted documents (posted=1) count.
            if (!_IsContainsUnPostedBill)
                sb.AppendLine(" and a.posted=1");
            // Only customers are filtered here; the goods filter is applied later in GetResult's
            // WHERE clause.
            sb.AppendLine(" and a.Customer_ID in (select [id] from " + tbCustomerFilter + ")");
            da.ExecuteNonQuery(sb.ToString());

            //盘点次数二盘:关联到三盘没有出现的款
            sb.Length = 0;
            // Second pass repeats the insert for second-count (二盘) documents, but skips any goods
            // and customer pair that a third-count document on the same date already covered.
            sb.AppendLine("insert " + tbTempResult + " (Customer_ID,goods_no,colorid,long");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.Append(",盘点数S" + i.ToString());
            }
            sb.AppendLine(",盘点数$数量)");
            sb.AppendLine(" select a.Customer_ID,b.goods_no,c.colorid,c.long");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.Append(",c.s" + i.ToString());
            }
            sb.AppendLine(",(0");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.Append("+isnull(c.s" + i.ToString() + ",0)");
            }
            sb.AppendLine(" )from pdstock as a");
            sb.AppendLine(" left join pdstockgoods as b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail as c on b.pdstockgoodsid=c.pdstockgoodsid");
            sb.AppendLine(" where a.type=2 and pdtimes='二盘' and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            if (!_IsContainsUnPostedBill)
                sb.AppendLine(" and a.posted=1");
            sb.AppendLine(" and a.Customer_ID in (select [id] from " + tbCustomerFilter + ")");
            // The pair is compared as one string of trimmed goods number plus trimmed customer ID,
            // so goods A1 at customer C1 becomes the key "A1C1" on both sides of NOT IN.
            sb.AppendLine(" and rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.Customer_ID,''))");
            sb.AppendLine(" not in (select rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.Customer_ID,'')) from pdstock as a");
            sb.AppendLine(" left join pdstockgoods as b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail as c on b.pdstockgoodsid=c.pdstockgoodsid");
            sb.AppendLine(" where a.type=2 and pdtimes='三盘' and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            if (!_IsContainsUnPostedBill)
                sb.AppendLine(" and a.posted=1");
            sb.AppendLine(" and a.Customer_ID in (select [id] from " + tbCustomerFilter + "))");
            da.ExecuteNonQuery(sb.ToString());

            //盘点次数一盘:关联到三盘和二盘没有出现的款
            sb.Length = 0;
            // Third pass takes first-count (一盘) documents and skips pairs found in either the
            // second or the third count, so each pair is counted from the latest round present on
            // that date.
            sb.AppendLine("insert " + tbTempResult + " (Customer_ID,goods_no,colorid,long");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.Append(",盘点数S" + i.ToString());
            }
            sb.AppendLine(",盘点数$数量)");
            sb.AppendLine(" select a.Customer_ID,b.goods_no,c.colorid,c.long");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.Append(",c.s" + i.ToString());
            }
            sb.AppendLine(",(0");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.Append("+isnull(c.s" + i.ToString() + ",0)");
            }
            sb.AppendLine(" )from pdstock as a");
            sb.AppendLine(" left join pdstockgoods as b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail as c on b.pdstockgoodsid=c.pdstockgoodsid");
            sb.AppendLine(" where a.type=2 and pdtimes='一盘' and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            if (!_IsContainsUnPostedBill)
                sb.AppendLine(" and a.posted=1");
            sb.AppendLine(" and a.Customer_ID in (select [id] from " + tbCustomerFilter + ")");
            sb.AppendLine(" and rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.Customer_ID,''))");
            sb.AppendLine(" not in (select rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.Customer_ID,'')) from pdstock as a");
            sb.AppendLine(" left join pdstockgoods as b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail as c on b.pdstockgoodsid=c.pdstockgoodsid");
            sb.AppendLine(" where a.type=2 and pdtimes='二盘' and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            if (!_IsContainsUnPostedBill)
                sb.AppendLine(" and a.posted=1");
            sb.AppendLine(" and a.Customer_ID in (select [id] from " + tbCustomerFilter + "))");
            sb.AppendLine(" and rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.Customer_ID,'')) ");
            sb.AppendLine(" not in (select rtrim(isnull(b.goods_no,'')) + rtrim(isnull(a.Customer_ID,'')) from pdstock as a");
            sb.AppendLine(" left join pdstockgoods as b on a.pdstockid=b.pdstockid");
            sb.AppendLine(" left join pdstockdetail as c on b.pdstockgoodsid=c.pdstockgoodsid");
            sb.AppendLine(" where a.type=2 and pdtimes='三盘' and a.pdstock_date='" + _DateEnd.ToShortDateString() + "'");
            if (!_IsContainsUnPostedBill)
                sb.AppendLine(" and a.posted=1");
            sb.AppendLine(" and a.Customer_ID in (select [id] from " + tbCustomerFilter + "))");
            da.ExecuteNonQuery(sb.ToString());

            // StockHelper recalculates book stock per customer for the filtered goods and
            // customers as of the count date, writing it to the table named by tbTemp through ref.
            string tbTemp = Generic.GetTmpTableName();
            StockHelper s = new StockHelper(da);
            s.ReCalcStockByCustomer(tbGoodsFilter, "ID", tbCustomerFilter, "ID", _DateEnd, ref tbTemp);

            sb.Length = 0;

            // Book rows go into the staging table as separate rows that fill only the 账面数 columns;
            // the size column lists come from SizeField.
            sb.AppendLine("INSERT INTO " + tbTempResult + " (Customer_ID, goods_no, colorid, long");
            sb.AppendLine("     , " + SizeField.GetSizeFieldForInsert(intSizeCount, "账面数"));
            sb.AppendLine("     , 账面数$数量)");
            sb.AppendLine("SELECT Customer_ID, Goods_No, ColorID, Long");
            sb.AppendLine("     , " + SizeField.GetSizeSinglSumField(intSizeCount, "", "账面数"));
            sb.AppendLine("     , " + SizeField.GetSizeSumField(intSizeCount, ""));
            sb.AppendLine("FROM " + tbTemp);
            // Grouping gives one book row per customer, goods, color and long.
            sb.AppendLine("GROUP BY Customer_ID, Goods_No, ColorID, Long");
            da.ExecuteNonQuery(sb.ToString());

            // The stock table is dropped once its rows are copied.
            da.ExecuteNonQuery("P_DropTable " + tbTemp);

            //------------------------------------差异数
            sb.Length = 0;
            // Per-size difference is always book minus counted, with null read as 0. A counted row
            // with 盘点数S1 = 5 gets 差异数S1 = -5, a book row with 账面数S1 = 8 gets 8, and GetResult's
            // SUM then gives 3.
            sb.AppendLine("update " + tbTempResult + " set ");

            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine("差异数S" + i.ToString());
                sb.Append("=isnull(账面数S" + i.ToString());
                sb.Append(",0)-isnull(盘点数S" + i.ToString());
                sb.Append(",0),");
            }

            // The total difference uses counted minus book when IsDiffAsPdSubStock is set, and
            // book minus counted otherwise; GetOutItem flips the per-size sign to match.
            if (_IsDiffAsPdSubStock)
                sb.AppendLine("差异数$数量=isnull(盘点数$数量,0)-isnull(账面数$数量,0)");
            else
                sb.AppendLine("差异数$数量=isnull(账面数$数量,0)-isnull(盘点数$数量,0)");

            da.ExecuteNonQuery(sb.ToString());

            //------------------------------------计算金额
            //吊牌金额
            sb.Length = 0;
            // UPDATE...FROM matches each staging row to its goods; the three tag-price amounts are
            // the quantity totals times goods.unitprice. Rows with no matching goods keep null
            // amounts, which the SUMs in GetResult turn into 0.
            sb.AppendLine("update " + tbTempResult + " set 盘点数$吊牌金额=盘点数$数量*g.unitprice");
            sb.AppendLine(",账面数$吊牌金额=账面数$数量*g.unitprice");
            sb.AppendLine(",差异数$吊牌金额=差异数$数量*g.unitprice");
            sb.AppendLine(" from goods as g where " + tbTempResult + ".goods_no=g.goods_no");
            da.ExecuteNonQuery(sb.ToString());

            //渠道吊牌金额
            sb.Length = 0;
            // The channel tag price depends on both goods and customer, so the view is matched on
            // both.
            sb.AppendLine("update " + tbTempResult + " set 盘点数$渠道吊牌金额=盘点数$数量*vdp.DpPriceByRetail");
            sb.AppendLine(",账面数$渠道吊牌金额=账面数$数量*vdp.DpPriceByRetail");
            sb.AppendLine(",差异数$渠道吊牌金额=差异数$数量*vdp.DpPriceByRetail");
            sb.AppendLine(" from vGoodsDpPrice vdp where " + tbTempResult + ".goods_no=vdp.goods_no and " + tbTempResult + ".Customer_ID = vdp.Customer_ID");
            da.ExecuteNonQuery(sb.ToString());

            //计划成本金额
            sb.Length = 0;
            // Plan cost per unit is machining price plus material price, each null read as 0; for
            // example 12 + 30 gives 42, times a quantity of 5 gives 210.
            sb.AppendLine("update " + tbTempResult + " set 盘点数$计划成本金额=盘点数$数量*(isnull(p.machiningprice,0)+isnull(p.materialprice,0))");
            sb.AppendLine(",账面数$计划成本金额=账面数$数量*(isnull(p.machiningprice,0)+isnull(p.materialprice,0))");
            sb.AppendLine(",差异数$计划成本金额=差异数$数量*(isnull(p.machiningprice,0)+isnull(p.materialprice,0))");
            sb.AppendLine(" from [plan] as p where " + tbTempResult + ".goods_no=p.goods_no");
            da.ExecuteNonQuery(sb.ToString());

            //公司计划成本金额
            sb.Length = 0;
            // The inner join to Customer finds each row's company. The left join to
            // CompanyCostPlan means a missing plan gives a cost of 0 rather than leaving the row
            // untouched.
            sb.AppendLine("update " + tbTempResult + " set 盘点数$公司计划成本金额=盘点数$数量 * isnull(cpyp.CostPrice, 0)");
            sb.AppendLine(",账面数$公司计划成本金额 = 账面数$数量 * isnull(cpyp.CostPrice, 0)");
            sb.AppendLine(",差异数$公司计划成本金额 = 差异数$数量 * isnull(cpyp.CostPrice, 0)");
            sb.AppendLine("from " + tbTempResult + " a");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID = a.Customer_ID");
            sb.AppendLine("left join CompanyCostPlan cpyp on cpyp.Company_ID = ct.Company_ID and cpyp.Goods_No = a.Goods_No");
            da.ExecuteNonQuery(sb.ToString());

            string OutItem = outItemHelper.OutItem;

            // tbCost was built in pssOpenData when the template contained 实际成本, which this longer
            // text implies. The inner join leaves rows without a cost price at null.
            if (OutItem.Contains("实际成本金额"))
            {
                //实际成本金额
                sb.Length = 0;
                sb.AppendLine("update " + tbTempResult + " set 盘点数$实际成本金额=盘点数$数量*isnull(sjcb.costprice,0)");
                sb.AppendLine(",账面数$实际成本金额=账面数$数量*isnull(sjcb.costprice,0)");
                sb.AppendLine(",差异数$实际成本金额=差异数$数量*isnull(sjcb.costprice,0)");
                sb.AppendLine(" from " + tbTempResult + " a  ");
                sb.AppendLine(" INNER JOIN " + tbCost + " sjcb ON a.goods_no=sjcb.goods_no  ");
                da.ExecuteNonQuery(sb.ToString());
            }

            // The customer's company links each row to the per-company cost built in
            // CalCompanyCost.
            if (OutItem.Contains("公司成本金额"))
            {
                //公司成本金额
                sb.Length = 0;
                sb.AppendLine("update " + tbTempResult + " set 盘点数$公司成本金额=盘点数$数量*isnull(gcp.costprice,0)");
                sb.AppendLine(",账面数$公司成本金额=账面数$数量*isnull(gcp.costprice,0)");
                sb.AppendLine(",差异数$公司成本金额=差异数$数量*isnull(gcp.costprice,0)");
                sb.AppendLine(" from " + tbTempResult + " a INNER JOIN Customer ct on a.Customer_ID=ct.Customer_ID ");
                sb.AppendLine("INNER JOIN " + tbCompanyCost + " gcp ON a.goods_no=gcp.goods_no and gcp.company_id=ct.company_id ");
                da.ExecuteNonQuery(sb.ToString());
            }

            // Retail prices are per customer and goods, so the join uses both keys.
            if (OutItem.Contains("零售金额"))
            {
                sb.Length = 0;
                sb.AppendLine("UPDATE " + tbTempResult + " SET 盘点数$零售金额=盘点数$数量*ISNULL(rp.UnitPrice,0)");
                sb.AppendLine(",账面数$零售金额=账面数$数量*ISNULL(rp.UnitPrice,0)");
                sb.AppendLine(",差异数$零售金额=差异数$数量*ISNULL(rp.UnitPrice,0)");
                sb.AppendLine(" FROM " + tbTempResult + " a INNER JOIN Customer ct ON a.Customer_ID=ct.Customer_ID ");
                sb.AppendLine("INNER JOIN " + tbRetailPrice + " rp ON a.goods_no=rp.goods_no and a.Customer_ID=rp.Customer_ID ");
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Expands the placeholders in the output template (#尺码#, #数量# and the amount names) into
        /// column lists that SUM the staging columns, with null sums read as 0, and returns the
        /// expanded select list.
        /// </summary>
        private string GetOutItem()
        {
            string OutItem = outItemHelper.OutItem;

            StringBuilder sbOutItem = new StringBuilder();
            // Each block builds text that starts with a comma, strips that first comma, and puts
            // the text in place of every copy of its placeholder; the template supplies the
            // separators around it.
            if (OutItem.Contains("#尺码#"))
            {
                sbOutItem.Length = 0;
                sbOutItem.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "z.盘点数", "盘点数$"));
                sbOutItem.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "z.账面数", "账面数$"));
                // When the total difference is counted minus book, the per-size differences, which
                // are stored as book minus counted, are multiplied by -1 so that sizes and totals
                // share one sign.
                if (_IsDiffAsPdSubStock)
                {
                    sbOutItem.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "(-1)*z.差异数", "差异数$"));
                }
                else
                {
                    sbOutItem.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "z.差异数", "差异数$"));
                }
                if (sbOutItem.Length > 0)
                {
                    // Remove(0, 1) drops only the leading comma of the first line; the commas
                    // between the later items stay.
                    sbOutItem = sbOutItem.Remove(0, 1);
                    OutItem = OutItem.Replace("#尺码#", sbOutItem.ToString());
                }
            }
            if (OutItem.Contains("#数量#"))
            {
                sbOutItem.Length = 0;
                sbOutItem.AppendLine(", isnull(SUM(盘点数$数量),0) AS 盘点数$数量");
                sbOutItem.AppendLine(", isnull(SUM(账面数$数量),0) AS 账面数$数量");
                sbOutItem.AppendLine(", isnull(SUM(差异数$数量),0) AS 差异数$数量");
                if (sbOutItem.Length > 0)
                {
                    // Here the text starts with ", ", so after the comma is removed a leading
                    // space stays, which SQL ignores.
                    sbOutItem = sbOutItem.Remove(0, 1);
                    OutItem = OutItem.Replace("#数量#", sbOutItem.ToString());
                }
            }
            if (OutItem.Contains("#吊牌金额#"))
            {
                sbOutItem.Length = 0;
                sbOutItem.AppendLine(",isnull(SUM(盘点数$吊牌金额),0) AS 盘点数$吊牌金额");
                sbOutItem.AppendLine(",isnull(SUM(账面数$吊牌金额),0) AS 账面数$吊牌金额");
                sbOutItem.AppendLine(",isnull(SUM(差异数$吊牌金额),0) AS 差异数$吊牌金额");
                if (sbOutItem.Length > 0)
                {
                    sbOutItem = sbOutItem.Remove(0, 1);
                    OutItem = OutItem.Replace("#吊牌金额#", sbOutItem.ToString());
                }
            }
            if (OutItem.Contains("#渠道吊牌金额#"))
            {
                sbOutItem.Length = 0;
                sbOutItem.AppendLine(",isnull(SUM(盘点数$渠道吊牌金额),0) AS 盘点数$渠道吊牌金额");
                sbOutItem.AppendLine(",isnull(SUM(账面数$渠道吊牌金额),0) AS 账面数$渠道吊牌金额");
                sbOutItem.AppendLine(",isnull(SUM(差异数$渠道吊牌金额),0) AS 差异数$渠道吊牌金额");
                if (sbOutItem.Length > 0)
                {
                    sbOutItem = sbOutItem.Remove(0, 1);
                    OutItem = OutItem.Replace("#渠道吊牌金额#", sbOutItem.ToString());
                }
            }
            if (OutItem.Contains("#零售金额#"))
            {
                sbOutItem.Length = 0;
                sbOutItem.AppendLine(", isnull(SUM(盘点数$零售金额),0) AS 盘点数$零售金额");
                sbOutItem.AppendLine(", isnull(SUM(账面数$零售金额),0) AS 账面数$零售金额");
                sbOutItem.AppendLine(", isnull(SUM(差异数$零售金额),0) AS 差异数$零售金额");
                if (sbOutItem.Length > 0)
                {
                    sbOutItem = sbOutItem.Remove(0, 1);
                    OutItem = OutItem.Replace("#零售金额#", sbOutItem.ToString());
                }
            }
            if (OutItem.Contains("#计划成本金额#"))
            {
                sbOutItem.Length = 0;
                sbOutItem.AppendLine(",isnull(SUM(盘点数$计划成本金额),0) AS 盘点数$计划成本金额");
                sbOutItem.AppendLine(",isnull(SUM(账面数$计划成本金额),0) AS 账面数$计划成本金额");
                sbOutItem.AppendLine(",isnull(SUM(差异数$计划成本金额),0) AS 差异数$计划成本金额");
                if (sbOutItem.Length > 0)
                {
                    sbOutItem = sbOutItem.Remove(0, 1);
                    OutItem = OutItem.Replace("#计划成本金额#", sbOutItem.ToString());
                }
            }
            if (OutItem.Contains("#公司计划成本金额#"))
            {
                sbOutItem.Length = 0;
                sbOutItem.AppendLine(",isnull(SUM(盘点数$公司计划成本金额),0) AS 盘点数$公司计划成本金额");
                sbOutItem.AppendLine(",isnull(SUM(账面数$公司计划成本金额),0) AS 账面数$公司计划成本金额");
                sbOutItem.AppendLine(",isnull(SUM(差异数$公司计划成本金额),0) AS 差异数$公司计划成本金额");
                if (sbOutItem.Length > 0)
                {
                    sbOutItem = sbOutItem.Remove(0, 1);
                    OutItem = OutItem.Replace("#公司计划成本金额#", sbOutItem.ToString());
                }
            }
            if (OutItem.Contains("#公司成本金额#"))
            {
                sbOutItem.Length = 0;
                sbOutItem.AppendLine(",isnull(SUM(盘点数$公司成本金额),0) AS 盘点数$公司成本金额");
                sbOutItem.AppendLine(",isnull(SUM(账面数$公司成本金额),0) AS 账面数$公司成本金额");
                sbOutItem.AppendLine(",isnull(SUM(差异数$公司成本金额),0) AS 差异数$公司成本金额");
                if (sbOutItem.Length > 0)
                {
                    sbOutItem = sbOutItem.Remove(0, 1);
                    OutItem = OutItem.Replace("#公司成本金额#", sbOutItem.ToString());
                }
            }
            if (OutItem.Contains("#实际成本金额#"))
            {
                sbOutItem.Length = 0;
                sbOutItem.AppendLine(",isnull(SUM(盘点数$实际成本金额),0) AS 盘点数$实际成本金额");
                sbOutItem.AppendLine(",isnull(SUM(账面数$实际成本金额),0) AS 账面数$实际成本金额");
                sbOutItem.AppendLine(",isnull(SUM(差异数$实际成本金额),0) AS 差异数$实际成本金额");
                if (sbOutItem.Length > 0)
                {
                    sbOutItem = sbOutItem.Remove(0, 1);
                    OutItem = OutItem.Replace("#实际成本金额#", sbOutItem.ToString());
                }
            }
            // Placeholders the template does not contain are left untouched, and any text outside
            // them is returned as it was.
            return OutItem;
        }

        /// <summary>
        /// Aggregates the staging table with the expanded template into another temp table, then
        /// returns that table either as it is or reshaped with the sizes in rows when
        /// IsSizeVertical is set.
        /// </summary>
        private DataTable GetResult()
        {
            // The raw template decides which joins and amount columns apply, and the expanded one
            // becomes the select list.
            string OutItem = outItemHelper.OutItem;
            string OutItemResult = GetOutItem();
            string tbResult = Generic.GetTmpTableName();

            string strHaving = string.Empty;
            // When only differing rows are wanted, the groups are filtered on per-size
            // differences; the total-difference filter for the vertical layout is applied further
            // down.
            if (_IsOnlyShowHasDiff)
            {
                StringBuilder sbSizeTmp = new StringBuilder();
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // Example with two sizes: the text becomes "OR SUM(...S1...)<>0 OR
                    // SUM(...S2...)<>0 ".
                    sbSizeTmp.AppendFormat("OR SUM(ISNULL((-1)*z.差异数S{0}, 0))<>0 ", i);
                }
                if (sbSizeTmp.Length >= 1)
                {
                    // Remove(0, 2) strips the first "OR"; with intSizeCount 0 nothing is appended
                    // and no HAVING is added.
                    strHaving = " HAVING " + sbSizeTmp.Remove(0, 2).ToString();
                }
            }

            sb.Length = 0;
            sb.AppendLine(" SELECT " + OutItemResult);
            // Each group keeps the smallest size class of its goods in __SizeClass__.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbResult);
            // The template, grouping and ordering text can refer to the aliases z, vp, ct, g, gs,
            // cpyp, vgc and vdp, which are always joined, and to gcp, sjcb and rp, which are
            // joined only when their tables were built.
            sb.AppendLine(" from " + tbTempResult + " as z left join [vplan] as vp on z.goods_no=vp.goods_no");
            sb.AppendLine(" left join Customer as ct on z.Customer_ID=ct.Customer_ID");
            sb.AppendLine(" left join goods as g on z.goods_no=g.goods_no");
            sb.AppendLine(" left join Supply gs ON g.supply_no=gs.supply_no");
            sb.AppendLine(" left join CompanyCostPlan cpyp on cpyp.Company_ID = ct.Company_ID AND cpyp.Goods_No = z.Goods_No");
            sb.AppendLine(" left join vGoodsColor vgc ON z.Goods_no = vgc.Goods_No AND z.ColorID = vgc.ColorID");
            sb.AppendLine(" left join vGoodsDpPrice vdp ON z.Goods_no = vdp.Goods_No AND z.Customer_ID = vdp.Customer_ID");
            sb.AppendLine(OutItem.Contains("公司成本") ? " left join [" + tbCompanyCost + "] gcp  on ct.Company_ID=gcp.Company_ID and z.Goods_no = gcp.Goods_no" : "");
            sb.AppendLine(OutItem.Contains("实际成本") ? " left join [" + tbCost + "] sjcb on  z.Goods_no = sjcb.Goods_no " : " ");
            sb.AppendLine(OutItem.Contains("零售") ? " left join [" + tbRetailPrice + "] rp on  z.Customer_ID = rp.Customer_ID AND z.Goods_no = rp.Goods_no " : " ");
            // Book rows come from the stock recalculation and counted rows only from the
            // customer-filtered documents, so the goods filter is applied to both kinds of row
            // here.
            sb.AppendLine(" where z.goods_no in (select [id] from " + tbGoodsFilter + ")");
            // GROUP BY text from the helper, then HAVING, then ORDER BY; SQL requires this order.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(strHaving);
            sb.AppendLine(outItemHelper.OrderItem);

            da.ExecuteNonQuery(sb.ToString());

            DataTable dt = new DataTable();

            // The vertical layout needs size columns in the template. Each selected amount kind
            // adds three descriptions, one each for the counted, book and difference prefixes,
            // naming the size prefix, the amount column and the quantity column.
            if (_IsSizeVertical && OutItem.Contains("尺码"))
            {
                List<AmountColumn> lstAmountColumn = new List<AmountColumn>();
                if (OutItem.Contains("#计划成本金额#"))
                {
                    AmountColumn a = new AmountColumn();
                    a.SizeColPrev = "盘点数$";
                    a.AmountCol = "盘点数$计划成本金额";
                    a.QuantityCol = "盘点数$数量";
                    lstAmountColumn.Add(a);

                    AmountColumn b = new AmountColumn();
                    b.SizeColPrev = "账面数$";
                    b.AmountCol = "账面数$计划成本金额";
                    b.QuantityCol = "账面数$数量";
                    lstAmountColumn.Add(b);

                    AmountColumn c = new AmountColumn();
                    c.SizeColPrev = "差异数$";
                    c.AmountCol = "差异数$计划成本金额";
                    c.QuantityCol = "差异数$数量";
                    lstAmountColumn.Add(c);
                }

                if (OutItem.Contains("实际成本金额"))
                {
                    AmountColumn a = new AmountColumn();
                    a.SizeColPrev = "盘点数$";
                    a.AmountCol = "盘点数$实际成本金额";
                    a.QuantityCol = "盘点数$数量";
                    lstAmountColumn.Add(a);

                    AmountColumn b = new AmountColumn();
                    b.SizeColPrev = "账面数$";
                    b.AmountCol = "账面数$实际成本金额";
                    b.QuantityCol = "账面数$数量";
                    lstAmountColumn.Add(b);

                    AmountColumn c = new AmountColumn();
                    c.SizeColPrev = "差异数$";
                    c.AmountCol = "差异数$实际成本金额";
                    c.QuantityCol = "差异数$数量";
                    lstAmountColumn.Add(c);
                }

                if (OutItem.Contains("公司成本金额"))
                {
                    AmountColumn a = new AmountColumn();
                    a.SizeColPrev = "盘点数$";
                    a.AmountCol = "盘点数$公司成本金额";
                    a.QuantityCol = "盘点数$数量";
                    lstAmountColumn.Add(a);

                    AmountColumn b = new AmountColumn();
                    b.SizeColPrev = "账面数$";
                    b.AmountCol = "账面数$公司成本金额";
                    b.QuantityCol = "账面数$数量";
                    lstAmountColumn.Add(b);

                    AmountColumn c = new AmountColumn();
                    c.SizeColPrev = "差异数$";
                    c.AmountCol = "差异数$公司成本金额";
                    c.QuantityCol = "差异数$数量";
                    lstAmountColumn.Add(c);
                }

                // The test "吊牌金额" is also met by a template that contains only 渠道吊牌金额.
                if (OutItem.Contains("吊牌金额"))
                {
                    AmountColumn a = new AmountColumn();
                    a.SizeColPrev = "盘点数$";
                    a.AmountCol = "盘点数$吊牌金额";
                    a.QuantityCol = "盘点数$数量";
                    lstAmountColumn.Add(a);

                    AmountColumn b = new AmountColumn();
                    b.SizeColPrev = "账面数$";
                    b.AmountCol = "账面数$吊牌金额";
                    b.QuantityCol = "账面数$数量";
                    lstAmountColumn.Add(b);

                    AmountColumn c = new AmountColumn();
                    c.SizeColPrev = "差异数$";
                    c.AmountCol = "差异数$吊牌金额";
                    c.QuantityCol = "差异数$数量";
                    lstAmountColumn.Add(c);
                }

                if (OutItem.Contains("零售金额"))
                {
                    AmountColumn a = new AmountColumn();
                    a.SizeColPrev = "盘点数$";
                    a.AmountCol = "盘点数$零售金额";
                    a.QuantityCol = "盘点数$数量";
                    lstAmountColumn.Add(a);

                    AmountColumn b = new AmountColumn();
                    b.SizeColPrev = "账面数$";
                    b.AmountCol = "账面数$零售金额";
                    b.QuantityCol = "账面数$数量";
                    lstAmountColumn.Add(b);

                    AmountColumn c = new AmountColumn();
                    c.SizeColPrev = "差异数$";
                    c.AmountCol = "差异数$零售金额";
                    c.QuantityCol = "差异数$数量";
                    lstAmountColumn.Add(c);
                }

                if (OutItem.Contains("#公司计划成本金额#"))
                {
                    AmountColumn a = new AmountColumn();
                    a.SizeColPrev = "盘点数$";
                    a.AmountCol = "盘点数$公司计划成本金额";
                    a.QuantityCol = "盘点数$数量";
                    lstAmountColumn.Add(a);

                    AmountColumn b = new AmountColumn();
                    b.SizeColPrev = "账面数$";
                    b.AmountCol = "账面数$公司计划成本金额";
                    b.QuantityCol = "账面数$数量";
                    lstAmountColumn.Add(b);

                    AmountColumn c = new AmountColumn();
                    c.SizeColPrev = "差异数$";
                    c.AmountCol = "差异数$公司计划成本金额";
                    c.QuantityCol = "差异数$数量";
                    lstAmountColumn.Add(c);
                }

                // Generic.ChangedRowToColumn receives the result table name and the amount
                // descriptions and produces the vertical table.
                dt = Generic.ChangedRowToColumn(tbResult, lstAmountColumn, da);

                // In the vertical layout, rows whose total difference is exactly 0 are removed.
                // AcceptChanges then drops the deleted rows from the table.
                if (_IsOnlyShowHasDiff)
                {
                    DataRow[] drsEmptyRow = dt.Select("差异数$数量 = 0");
                    foreach (DataRow dr in drsEmptyRow)
                    {
                        dr.Delete();
                    }
                    dt.AcceptChanges();
                }
            }
            else
            {
                // In the horizontal layout the aggregated table is read back unchanged.
                dt = da.ExecuteQueryDataTable("select * from " + tbResult);
            }

            return dt;
        }
    }
}
