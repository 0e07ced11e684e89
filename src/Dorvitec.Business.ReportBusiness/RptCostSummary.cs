/*
 * Builds a per-goods cost summary for one cost account, covering the span from the previous cost
 * closing up to a chosen closing date. Calculate first has InitData read the account number, the
 * closing date and the extra output columns from the condition DataSet. It then runs pssOpenData,
 * which issues a chain of SQL statements on one connection. Those statements stage one partial row
 * per source record for each movement category in a wide table, then sum them per goods into a
 * second table that Generic.BuildPageDataTable turns into the returned DataSet. DsCondition must
 * be assigned before Calculate runs.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;

using Microsoft.Practices.EnterpriseLibrary.Data;

using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Produces the report for a single account and closing date per Calculate call; the filter
    /// values live in instance fields, so a reused instance keeps the last values read unless the
    /// condition table supplies new ones.
    /// </summary>
    public class RptCostSummary
    {

        /// <summary>
        /// Holds the extra SELECT and GROUP BY column text for the final query; InitData replaces
        /// this initial instance with the one built from the OutItem table.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// Condition tables read by InitData: "OtherFilter" supplies ID/Data pairs and "OutItem"
        /// supplies the output-column settings; a null value makes InitData throw when it reads the
        /// tables.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;

        /// <summary>
        /// Write-only entry point for the conditions; it must be set before Calculate, because
        /// InitData reads it on its first line.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Filter values shared by every query in pssOpenData; they stay empty strings when the
        /// matching OtherFilter row is absent.
        /// </summary>
        private string costAccountNo = string.Empty;
        /// <summary>
        /// Kept as text; the queries pass it once as AnsiString and later as DbType.DateTime,
        /// leaving the provider to convert the string to a date.
        /// </summary>
        private string hCostDate = string.Empty;

        /// <summary>
        /// Copies the filter values out of the condition DataSet into fields, so pssOpenData can
        /// bind them as parameters without touching the DataSet again.
        /// </summary>
        private void InitData()
        {
            // A single DataView is reused, and its RowFilter is swapped for each ID looked up in
            // turn.
            DataView dv = new DataView(_DsCondition.Tables["OtherFilter"]);

            dv.RowFilter = "ID = 'CostAccountNo'";
            // When several rows share the ID, only the first row in view order is used; when none
            // match, the field keeps its previous value.
            if (dv.Count >= 1)
                costAccountNo = DataConvert.ToString(dv[0]["Data"]);

            dv.RowFilter = "ID = 'HCostDate'";
            if (dv.Count >= 1)
                hCostDate = DataConvert.ToString(dv[0]["Data"]);

            // Builds the helper that supplies the optional extra columns appended to the final
            // SELECT and GROUP BY clauses.
            this.outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Order matters: InitData must fill the filter fields before pssOpenData binds them into
        /// its SQL.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Runs every report step in order on one open connection and returns the finished DataSet.
        /// Each category INSERT fills only its own columns, plus the matching 合计 total columns
        /// where it adds them, and leaves the rest NULL. The final GROUP BY with SUM ignores those
        /// NULLs, so one goods number ends up as one summed row. Example: a goods with an opening
        /// row of 10 units and a receipt row of 5 units yields 期初$数量 10 and 采购入库$合计$数量 5 in the
        /// same output row.
        /// </summary>
        private DataSet pssOpenData()
        {
            //本期核算开始日期
            DateTime preHCostDate = new DateTime(1900, 1, 1);

            //临时表
            string T_RptCostSummary;
            // Names of the per-goods aggregate table, the copy of write-off rows, and the list of
            // write-off row numbers judged to be pre-sales.
            string T_RptCostSummaryDetail;
            string T_CheckLine;
            string T_Result;


            // Every command below is attached to this one connection, so all statements run in the
            // same database session and can see the work tables created earlier in it.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection connection = db.CreateConnection())
            {
                connection.Open();

                #region 核算期间

                // Finds the latest closing for the account strictly before the selected date; that
                // closing marks the exclusive lower bound of the period.
                string sql = @"SELECT TOP 1 HCostDate FROM HCost 
                            WHERE CostAccountNo = @CostAccountNo
                                AND HCostDate<@HCostDate
                            ORDER BY HCostDate DESC
                    ";
                DbCommand dbCommand = db.GetSqlStringCommand(sql);
                dbCommand.Connection = connection;
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "HCostDate", DbType.AnsiString, hCostDate);

                // ExecuteScalar returns null when no earlier closing exists; whatever the
                // conversion yields in that case, the comparison below keeps the floor at
                // 1900-01-01.
                DateTime preHCostDate1 = ConvertService.ConvertToDateTime(dbCommand.ExecuteScalar());

                // Takes the later of the found date and 1900-01-01, so the lower bound never drops
                // below that floor. Example: a found date of 2000-01-31 is kept, while a missing
                // row leaves 1900-01-01.
                preHCostDate = preHCostDate1 > preHCostDate ? preHCostDate1 : preHCostDate;

                #endregion 核算期间


                #region 创建临时表

                // The name comes from DatabaseService, while the two later work tables take their
                // names from Generic.GetTmpTableName.
                T_RptCostSummary = DatabaseService.NewTempTableName();
                // Column names use "$" to separate category, subcategory and measure. Names
                // containing parentheses must be bracketed, both here and in every statement that
                // references them.
                string createTableSql = string.Format(@"CREATE TABLE [{0}](
                                Goods_No VARCHAR(50),
                                期初$数量 INT,期初$成本额 DECIMAL(18,8),期初$成本单价 DECIMAL(18,8),

                                采购入库$厂家来货$数量 INT,采购入库$厂家来货$不含税金额 DECIMAL(18,8),
                                采购入库$仓库调入$数量 INT,采购入库$仓库调入$不含税金额 DECIMAL(18,8),
                                采购入库$店铺调入$数量 INT,采购入库$店铺调入$不含税金额 DECIMAL(18,8),
                                采购入库$店铺采购收货$数量 INT,采购入库$店铺采购收货$不含税金额 DECIMAL(18,8),
                                采购入库$店铺收货$数量 INT,采购入库$店铺收货$不含税金额 DECIMAL(18,8),
                                采购入库$合计$数量 INT,采购入库$合计$不含税金额 DECIMAL(18,8),

                                采购退货$采购退货$数量 INT,采购退货$采购退货$不含税金额 DECIMAL(18,8),
                                采购退货$店铺采购退货$数量 INT,采购退货$店铺采购退货$不含税金额 DECIMAL(18,8),
                                采购退货$合计$数量 INT,采购退货$合计$不含税金额 DECIMAL(18,8),

                                销售$批发出货$数量 INT,销售$批发出货$销售额 DECIMAL(18,8),销售$批发出货$成本额 DECIMAL(18,8),
                                销售$直营出货$数量 INT,销售$直营出货$销售额 DECIMAL(18,8),销售$直营出货$成本额 DECIMAL(18,8),

                                [销售$核销(包含预售)$数量] INT,[销售$核销(包含预售)$销售额] DECIMAL(18,8),[销售$核销(包含预售)$成本额] DECIMAL(18,8),
                                [销售$核销(不包含预售)$数量] INT,[销售$核销(不包含预售)$销售额] DECIMAL(18,8),[销售$核销(不包含预售)$成本额] DECIMAL(18,8),
                                销售$预售$数量 INT,销售$预售$销售额 DECIMAL(18,8),销售$预售$成本额 DECIMAL(18,8),
                                销售$仓库调出$数量 INT,销售$仓库调出$销售额 DECIMAL(18,8),销售$仓库调出$成本额 DECIMAL(18,8),
                                销售$店铺调出$数量 INT,销售$店铺调出$销售额 DECIMAL(18,8),销售$店铺调出$成本额 DECIMAL(18,8),
                                销售$店铺退货$数量 INT,销售$店铺退货$销售额 DECIMAL(18,8),销售$店铺退货$成本额 DECIMAL(18,8),

                                销售$仓库收退货$数量 INT,销售$仓库收退货$销售额 DECIMAL(18,8),销售$仓库收退货$成本额 DECIMAL(18,8),

                                销售$线上出货$数量 INT,销售$线上出货$销售额 DECIMAL(18,8),销售$线上出货$成本额 DECIMAL(18,8),
                                销售$线上收退货$数量 INT,销售$线上收退货$销售额 DECIMAL(18,8),销售$线上收退货$成本额 DECIMAL(18,8),

                                销售$合计$数量 INT,销售$合计$销售额 DECIMAL(18,8),销售$合计$成本额 DECIMAL(18,8),

                                损益$仓库损益$数量 INT,损益$仓库损益$成本额 DECIMAL(18,8),
                                损益$店铺损益$数量 INT,损益$店铺损益$成本额 DECIMAL(18,8),
                                损益$合计$数量 INT,损益$合计$成本额 DECIMAL(18,8),

                                成本调整$金额 DECIMAL(18,8),
                                本期结存$数量 INT,本期结存$成本额 DECIMAL(18,8),本期结存$成本单价 DECIMAL(18,8)
                            )
                    ", T_RptCostSummary);

                // Creates the staging table; it must exist before any of the INSERT steps below
                // run.
                dbCommand = db.GetSqlStringCommand(createTableSql);
                dbCommand.Connection = connection;
                // CommandTimeout is given in seconds, so each statement here may run for up to
                // 30000 seconds before the command gives up.
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();

                #endregion 创建临时表


                #region 计算1 之前库存

                // Opening stock is loaded only when an earlier closing was found. Otherwise
                // preHCostDate is still the 1900-01-01 floor, and the 期初 columns stay NULL for
                // every goods.
                if (preHCostDate > new DateTime(1900, 1, 1))
                {
                    // Opening stock is the detail snapshot (HCostAdd) attached to the previous
                    // closing row in HCost, with one row per snapshot line.
                    sql = string.Format(@"INSERT INTO [{0}](Goods_No,期初$数量,期初$成本额,期初$成本单价)
                            SELECT b.Goods_No,b.Quantity,b.CostAmount,b.CostPrice
                                FROM HCost a
                                    INNER JOIN HCostAdd b ON a.ID=b.ID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.HCostDate=@HCostDate
                                
                        ", T_RptCostSummary);

                    dbCommand = db.GetSqlStringCommand(sql);
                    db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                    db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, preHCostDate);
                    dbCommand.Connection = connection;
                    dbCommand.CommandTimeout = 30000;
                    dbCommand.ExecuteNonQuery();
                }
                #endregion 计算1 之前库存

                #region 计算2 采购入库 - 厂家来货
                // Every movement step selects CostIO rows of the account with CostIODate in the
                // half-open range (previous closing, selected closing]. Rows dated exactly on the
                // previous closing are therefore left to the earlier period. This step takes Type
                // 1 with BillType 1, and copies quantity and pre-tax amount into both its own
                // columns and the purchase-receipt totals.
                sql = string.Format(@"INSERT INTO [{0}]
                                (Goods_No,采购入库$厂家来货$数量,采购入库$厂家来货$不含税金额,采购入库$合计$数量,采购入库$合计$不含税金额)
                                SELECT a.Goods_No,a.Quantity,a.PurchaseNotTaxAmount,a.Quantity,a.PurchaseNotTaxAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=1 AND a.BillType=1
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算2 采购入库 - 厂家来货

                #region 计算3 采购入库 - 仓库调入
                // Same pattern as the step above, for Type 1 with BillType 2; the values are added
                // to the same 采购入库$合计 totals.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,采购入库$仓库调入$数量,采购入库$仓库调入$不含税金额,采购入库$合计$数量,采购入库$合计$不含税金额)
                                SELECT a.Goods_No,a.Quantity,a.PurchaseNotTaxAmount,a.Quantity,a.PurchaseNotTaxAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=1 AND a.BillType=2
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算3 采购入库 - 仓库调入

                #region 计算4 采购入库 - 店铺采购收货
                // Type 1 with BillType 3 feeds the 店铺采购收货 columns and the purchase-receipt totals.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,采购入库$店铺采购收货$数量,采购入库$店铺采购收货$不含税金额,采购入库$合计$数量,采购入库$合计$不含税金额)
                                SELECT a.Goods_No,a.Quantity,a.PurchaseNotTaxAmount,a.Quantity,a.PurchaseNotTaxAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=1 AND a.BillType=3
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算4 采购入库 - 店铺采购收货

                #region 计算5 采购入库 - 店铺调入
                // Type 1 with BillType 4 feeds the 店铺调入 columns and the purchase-receipt totals.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,采购入库$店铺调入$数量,采购入库$店铺调入$不含税金额,采购入库$合计$数量,采购入库$合计$不含税金额)
                                SELECT a.Goods_No,a.Quantity,a.PurchaseNotTaxAmount,a.Quantity,a.PurchaseNotTaxAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=1 AND a.BillType=4
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算5 采购入库 - 店铺调入

                #region 计算6 采购入库 - 店铺收货
                // Type 1 with BillType 5 feeds the 店铺收货 columns and the purchase-receipt totals.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,采购入库$店铺收货$数量,采购入库$店铺收货$不含税金额,采购入库$合计$数量,采购入库$合计$不含税金额)
                                SELECT a.Goods_No,a.Quantity,a.PurchaseNotTaxAmount,a.Quantity,a.PurchaseNotTaxAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=1 AND a.BillType=5
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算6 采购入库 - 店铺收货

                #region 计算7 采购退货 - 采购退货
                // Type 2 rows are purchase returns; BillType 1 feeds the 采购退货 columns and the
                // 采购退货$合计 totals. The values are stored as they appear in CostIO, with no sign
                // change.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,采购退货$采购退货$数量,采购退货$采购退货$不含税金额,采购退货$合计$数量,采购退货$合计$不含税金额)
                                SELECT a.Goods_No,a.Quantity,a.PurchaseNotTaxAmount,a.Quantity,a.PurchaseNotTaxAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=2 AND a.BillType=1
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算7 采购退货 - 采购退货

                #region 计算8 采购退货 - 店铺采购退货
                // Type 2 with BillType 2 feeds the 店铺采购退货 columns and the purchase-return totals.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,采购退货$店铺采购退货$数量,采购退货$店铺采购退货$不含税金额,采购退货$合计$数量,采购退货$合计$不含税金额)
                                SELECT a.Goods_No,a.Quantity,a.PurchaseNotTaxAmount,a.Quantity,a.PurchaseNotTaxAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=2 AND a.BillType=2
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算8 采购退货 - 店铺采购退货

                #region 计算9 销售 - 批发出货
                // Type 3 rows are sales. Delivery rows with BillType 1 are split by the customer's
                // Mathod value, and this step keeps the 加盟, 代理 and 批发 customers. The inner joins
                // drop any CostIO row whose bill has no Delivery or Customer match.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,销售$批发出货$数量,销售$批发出货$销售额,销售$批发出货$成本额,销售$合计$数量,销售$合计$销售额,销售$合计$成本额)
                                SELECT a.Goods_No,a.Quantity,a.SaleAmount,a.CostAmount,a.Quantity,a.SaleAmount,a.CostAmount
                                FROM CostIO a INNER JOIN Delivery b on a.BillID = b.DeliveryID
                                              INNER JOIN Customer c on b.Customer_ID = c.Customer_ID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=3 AND a.BillType=1 AND c.Mathod IN ('加盟','代理','批发')
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算9 销售 - 批发出货

                #region 计算10 销售 - 直营出货
                // The same delivery rows as the step above, restricted to customers whose Mathod
                // is 自营 or 专柜. Delivery rows with any other Mathod value fall into neither step
                // and reach no sales column.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,销售$直营出货$数量,销售$直营出货$销售额,销售$直营出货$成本额,销售$合计$数量,销售$合计$销售额,销售$合计$成本额)
                                SELECT a.Goods_No,a.Quantity,a.SaleAmount,a.CostAmount,a.Quantity,a.SaleAmount,a.CostAmount
                                FROM CostIO a INNER JOIN Delivery b on a.BillID = b.DeliveryID
                                              INNER JOIN Customer c on b.Customer_ID = c.Customer_ID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=3 AND a.BillType=1 AND c.Mathod IN ('自营','专柜')
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算10 销售 - 直营出货

                #region 计算11 销售 - 线上出货
                // Online shipments (BillType 7) fall back to a computed cost when CostIO has a
                // zero CostPrice. The fallback is the HCostAdd CostPrice of the same ID and goods,
                // multiplied by quantity; for example, price 12.5 times 4 units gives a cost of
                // 50. With no matching HCostAdd row the LEFT JOIN gives NULL, and that NULL is
                // what gets stored as the cost.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,销售$线上出货$数量,销售$线上出货$销售额,销售$线上出货$成本额,销售$合计$数量,销售$合计$销售额,销售$合计$成本额)
                                SELECT a.Goods_No,a.Quantity,a.SaleAmount,CASE WHEN a.CostPrice=0 THEN b.CostPrice*a.Quantity ELSE a.CostAmount END,a.Quantity,a.SaleAmount,CASE WHEN a.CostPrice=0 THEN b.CostPrice*a.Quantity ELSE a.CostAmount END
                                FROM CostIO a
                                    LEFT JOIN HCostAdd b ON a.ID=b.ID AND a.Goods_No=b.Goods_No
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=3 AND BillType=7
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算11 销售 - 线上出货

                #region 计算12 销售 - 仓库调出
                // Type 3 with BillType 2 feeds the 仓库调出 columns and the sales totals.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,销售$仓库调出$数量,销售$仓库调出$销售额,销售$仓库调出$成本额,销售$合计$数量,销售$合计$销售额,销售$合计$成本额)
                                SELECT a.Goods_No,a.Quantity,a.SaleAmount,a.CostAmount,a.Quantity,a.SaleAmount,a.CostAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=3 AND a.BillType=2
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算12 销售 - 仓库调出

                #region 计算13 销售 - 店铺调出
                // Type 3 with BillType 3 feeds the 店铺调出 columns and the sales totals.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,销售$店铺调出$数量,销售$店铺调出$销售额,销售$店铺调出$成本额,销售$合计$数量,销售$合计$销售额,销售$合计$成本额)
                                SELECT a.Goods_No,a.Quantity,a.SaleAmount,a.CostAmount,a.Quantity,a.SaleAmount,a.CostAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=3 AND a.BillType=3
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算13 销售 - 店铺调出

                #region 计算14 销售 - 店铺退货
                // Type 3 with BillType 4 feeds the 店铺退货 columns and the sales totals, with values
                // added as stored.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,销售$店铺退货$数量,销售$店铺退货$销售额,销售$店铺退货$成本额,销售$合计$数量,销售$合计$销售额,销售$合计$成本额)
                                SELECT a.Goods_No,a.Quantity,a.SaleAmount,a.CostAmount,a.Quantity,a.SaleAmount,a.CostAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=3 AND a.BillType=4
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算14 销售 - 店铺退货

                #region 计算15 销售 - 核销(包含预售)
                // Write-offs (BillType 5) are counted here in full, both in their own columns and
                // in the sales totals. Steps 17 and 18 below split these same rows again, without
                // touching the totals, so the totals are not counted twice.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,[销售$核销(包含预售)$数量],[销售$核销(包含预售)$销售额],[销售$核销(包含预售)$成本额],销售$合计$数量,销售$合计$销售额,销售$合计$成本额)
                                SELECT a.Goods_No,a.Quantity,a.SaleAmount,a.CostAmount,a.Quantity,a.SaleAmount,a.CostAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=3 AND a.BillType=5
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算15 销售 - 核销(包含预售)

                #region 计算16 算出预售单据中的核销单据

                // Copies the same BillType 5 rows into a work table and numbers each row with an
                // IDENTITY column. The number gives the rows a key, so steps 17 and 18 can tell
                // them apart even when bill and goods repeat.
                T_CheckLine = Generic.GetTmpTableName();
                // SELECT ... INTO creates the work table itself, so it must not exist beforehand.
                sql = string.Format(@" SELECT IDENTITY(INT,1,1) As RowNumber, * 
                                                  INTO {0}
                                                  FROM CostIO
                                                  WHERE CostAccountNo = @CostAccountNo AND Type = 3 AND BillType=5
                                                      AND CostIODate > @PreHCostDate AND CostIODate <= @HCostDate", T_CheckLine);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();

                // Records the row numbers of write-off lines matched in vn_CheckGoods on bill ID,
                // goods and price, with SaleTypeID 1 or 2. The price must equal DiscountPrice
                // exactly, so a line whose sale price differs is not counted as a match.
                T_Result = Generic.GetTmpTableName();
                // This statement takes no parameters, because its filtering was already done when
                // T_CheckLine was built.
                sql = string.Format(@"SELECT A.RowNumber
                                                 INTO {0}
                                                 FROM {1} A
                                                 WHERE EXISTS( SELECT 1 FROM vn_CheckGoods B 
                                                               WHERE B.SaleTypeID IN (1,2) AND A.BillID = B.CheckID 
                                                                 AND A.Goods_No = B.Goods_No AND A.SalePrice = B.DiscountPrice 
                                                 )", T_Result, T_CheckLine);
                dbCommand = db.GetSqlStringCommand(sql);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算16 算出预售单据中的核销单据

                #region 计算17 核销(不包含预售)

                // Write-off lines without a matching row number go into the 不包含预售 columns only.
                // The parameters added to this command are not referenced in its SQL, since the
                // rows come from the already-filtered work table.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,[销售$核销(不包含预售)$数量],[销售$核销(不包含预售)$销售额],[销售$核销(不包含预售)$成本额])
                                SELECT a.Goods_No,a.Quantity,a.SaleAmount,a.CostAmount
                                FROM {1} a 
                                WHERE NOT EXISTS( SELECT 1 FROM {2} B WHERE A.RowNumber = B.RowNumber)
                    ", T_RptCostSummary, T_CheckLine, T_Result);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算17 核销(不包含预售)

                #region 计算18 预售
                // Matched lines go into the 预售 columns only. Together with the step above, this
                // partitions the write-off rows: each numbered line lands in exactly one of the
                // two column groups.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,销售$预售$数量,销售$预售$销售额,销售$预售$成本额)
                                SELECT A.Goods_No,A.Quantity,A.SaleAmount,A.CostAmount
                                FROM {1} A
                                WHERE EXISTS( SELECT 1 FROM {2} B WHERE A.RowNumber = B.RowNumber)
                    ", T_RptCostSummary, T_CheckLine, T_Result);
                dbCommand = db.GetSqlStringCommand(sql);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算18 预售

                #region 计算19 销售 - 仓库收退货
                // Warehouse returns (BillType 6) keep positive values in their own columns but are
                // negated in the sales totals. ISNULL turns a NULL into 0 there. Example: a return
                // of 3 units adds 3 to 销售$仓库收退货$数量 and -3 to 销售$合计$数量.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,销售$仓库收退货$数量,销售$仓库收退货$销售额,销售$仓库收退货$成本额,销售$合计$数量,销售$合计$销售额,销售$合计$成本额)
                                SELECT a.Goods_No,a.Quantity,a.SaleAmount,a.CostAmount,-1 * ISNULL(a.Quantity,0),-1 * ISNULL(a.SaleAmount,0), -1 * ISNULL(a.CostAmount,0)
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=3 AND a.BillType=6
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算19 销售 - 仓库收退货

                #region 计算20 销售 - 线上收退货
                // Online returns (BillType 8) use the same zero-CostPrice fallback as online
                // shipments. Their values enter the sales totals with the same sign as their own
                // columns.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,销售$线上收退货$数量,销售$线上收退货$销售额,销售$线上收退货$成本额,销售$合计$数量,销售$合计$销售额,销售$合计$成本额)
                                SELECT a.Goods_No,a.Quantity,a.SaleAmount,CASE WHEN a.CostPrice=0 THEN b.CostPrice*a.Quantity ELSE a.CostAmount END,
                                       a.Quantity,a.SaleAmount,CASE WHEN a.CostPrice=0 THEN b.CostPrice*a.Quantity ELSE a.CostAmount END
                                FROM CostIO a
                                    LEFT JOIN HCostAdd b ON a.ID=b.ID AND a.Goods_No=b.Goods_No
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=3 AND BillType=8
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算20 销售 - 线上收退货

                #region 计算21 损益 - 仓库损益
                // Type 4 rows are gains and losses; BillType 1 feeds the 仓库损益 columns and the
                // 损益$合计 totals.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,损益$仓库损益$数量,损益$仓库损益$成本额,损益$合计$数量,损益$合计$成本额)
                                SELECT a.Goods_No,a.Quantity,a.CostAmount,a.Quantity,a.CostAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=4 AND a.BillType=1
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算21 损益 - 仓库损益

                #region 计算22 损益 - 店铺损益
                // Type 4 with BillType 2 feeds the 店铺损益 columns and the gain/loss totals.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,损益$店铺损益$数量,损益$店铺损益$成本额,损益$合计$数量,损益$合计$成本额)
                                SELECT a.Goods_No,a.Quantity,a.CostAmount,a.Quantity,a.CostAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=4 AND a.BillType=2
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算22 损益 - 店铺损益

                #region 计算24 成本调整
                // Cost adjustments (Type 5, BillType 1) store the CostIO SaleAmount column as the
                // adjustment amount; no quantity is recorded for them.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,成本调整$金额)
                                SELECT a.Goods_No,a.SaleAmount
                                FROM CostIO a
                                WHERE a.CostAccountNo=@CostAccountNo AND a.CostIODate>@PreHCostDate AND a.CostIODate<=@HCostDate
                                        AND a.Type=5 AND a.BillType=1
                    ", T_RptCostSummary);

                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "PreHCostDate", DbType.DateTime, preHCostDate);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();
                #endregion 计算24 成本调整

                #region 计算25 结存

                // Closing stock is the HCostAdd snapshot of the closing dated exactly hCostDate.
                // If no closing exists on that date, the 本期结存 columns stay NULL.
                sql = string.Format(@"INSERT INTO [{0}](Goods_No,本期结存$数量,本期结存$成本额,本期结存$成本单价)
                            SELECT b.Goods_No,b.Quantity,b.CostAmount,b.CostPrice
                                FROM HCost a
                                    INNER JOIN HCostAdd b ON a.ID=b.ID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.HCostDate=@HCostDate
                                
                        ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();

                // Stamps the previous closing's unit price onto every staged row of the goods, not
                // just the opening row. Since unit prices are part of the final GROUP BY, this
                // gives all rows of one goods the same price and lets them collapse into one
                // output row. Example: opening, receipt and closing rows of one goods would
                // otherwise split into groups with price values such as 8.0, NULL and NULL.
                sql = string.Format(@"UPDATE a SET 期初$成本单价=b.CostPrice
                        FROM [{0}] a
                            INNER JOIN HCostAdd b ON a.Goods_No=b.Goods_No
                            INNER JOIN HCost c ON b.ID=c.ID
                        WHERE c.CostAccountNo=@CostAccountNo AND c.HCostDate=@HCostDate
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                // This binds the previous closing date. When no earlier closing was found, only
                // HCost rows dated 1900-01-01 can match, so the opening price normally stays NULL.
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, preHCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();

                // Does the same for the closing unit price, taken from the selected closing's
                // snapshot. This replaces the values copied in by the closing INSERT on the
                // closing rows as well as on every other row of the goods.
                sql = string.Format(@"UPDATE a SET 本期结存$成本单价=b.CostPrice
                        FROM [{0}] a
                            INNER JOIN HCostAdd b ON a.Goods_No=b.Goods_No
                            INNER JOIN HCost c ON b.ID=c.ID
                        WHERE c.CostAccountNo=@CostAccountNo AND c.HCostDate=@HCostDate
                    ", T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.AnsiString, costAccountNo);
                db.AddInParameter(dbCommand, "HCostDate", DbType.DateTime, hCostDate);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();

                #endregion 计算25 结存



                #region 生成临时表T_RptCostSummaryDetail

                // The detail table is created by the SELECT ... INTO below, so only its name is
                // reserved here.
                T_RptCostSummaryDetail = Generic.GetTmpTableName();

                // The index on Goods_No is built after all inserts, just before the join and
                // grouping that read by goods.
                sql = string.Format(@"CREATE NONCLUSTERED INDEX [Goods_No] ON [{0}](Goods_No ASC) ON [PRIMARY]"
                    , T_RptCostSummary);
                dbCommand = db.GetSqlStringCommand(sql);
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                dbCommand.ExecuteNonQuery();

                //汇总数据到临时表T_RptCostSummaryDetail
                StringBuilder sbSql = new StringBuilder();
                // Output columns get their final headers here, such as 货号, 品名 and 吊牌价. Any extra
                // columns from outItemHelper are appended after the Goods fields, and its group
                // text must name the same columns.
                sbSql.AppendLine(@" SELECT a.Goods_No 货号,g.Goods_Name 品名,g.UnitPrice 吊牌价" + (string.IsNullOrEmpty(outItemHelper.OutItem) ? "" : "," + outItemHelper.OutItem));
                // 期初$成本单价 is not summed, because the UPDATE above made it equal on every row of a
                // goods and it is also a grouping column.
                sbSql.AppendLine(@"             ,SUM(期初$数量) 期初$数量,SUM(期初$成本额) 期初$成本额,期初$成本单价,");
                sbSql.AppendLine(@"             SUM(采购入库$厂家来货$数量) 采购入库$厂家来货$数量,SUM(采购入库$厂家来货$不含税金额) 采购入库$厂家来货$不含税金额,");
                sbSql.AppendLine(@"             SUM(采购入库$仓库调入$数量) 采购入库$仓库调入$数量,SUM(采购入库$仓库调入$不含税金额) 采购入库$仓库调入$不含税金额,");
                sbSql.AppendLine(@"             SUM(采购入库$店铺调入$数量) 采购入库$店铺调入$数量,SUM(采购入库$店铺调入$不含税金额) 采购入库$店铺调入$不含税金额,");
                sbSql.AppendLine(@"             SUM(采购入库$店铺采购收货$数量) 采购入库$店铺采购收货$数量,SUM(采购入库$店铺采购收货$不含税金额) 采购入库$店铺采购收货$不含税金额,");
                sbSql.AppendLine(@"             SUM(采购入库$店铺收货$数量) 采购入库$店铺收货$数量,SUM(采购入库$店铺收货$不含税金额) 采购入库$店铺收货$不含税金额,");
                sbSql.AppendLine(@"             SUM(采购入库$合计$数量) 采购入库$合计$数量,SUM(采购入库$合计$不含税金额) 采购入库$合计$不含税金额,");

                sbSql.AppendLine(@"             SUM(采购退货$采购退货$数量) 采购退货$采购退货$数量,SUM(采购退货$采购退货$不含税金额) 采购退货$采购退货$不含税金额,");
                sbSql.AppendLine(@"             SUM(采购退货$店铺采购退货$数量) 采购退货$店铺采购退货$数量,SUM(采购退货$店铺采购退货$不含税金额) 采购退货$店铺采购退货$不含税金额,");
                sbSql.AppendLine(@"             SUM(采购退货$合计$数量) 采购退货$合计$数量,SUM(采购退货$合计$不含税金额) 采购退货$合计$不含税金额,");

                sbSql.AppendLine(@"             SUM(销售$批发出货$数量) 销售$批发出货$数量,SUM(销售$批发出货$销售额) 销售$批发出货$销售额,SUM(销售$批发出货$成本额) 销售$批发出货$成本额,");
                sbSql.AppendLine(@"             SUM(销售$直营出货$数量) 销售$直营出货$数量,SUM(销售$直营出货$销售额) 销售$直营出货$销售额,SUM(销售$直营出货$成本额) 销售$直营出货$成本额,");
                sbSql.AppendLine(@"             SUM(销售$线上出货$数量) 销售$线上出货$数量,SUM(销售$线上出货$销售额) 销售$线上出货$销售额,SUM(销售$线上出货$成本额) 销售$线上出货$成本额,");
                sbSql.AppendLine(@"             SUM([销售$核销(包含预售)$数量]) [销售$核销(包含预售)$数量],SUM([销售$核销(包含预售)$销售额]) [销售$核销(包含预售)$销售额],SUM([销售$核销(包含预售)$成本额]) [销售$核销(包含预售)$成本额],");
                sbSql.AppendLine(@"             SUM([销售$核销(不包含预售)$数量]) [销售$核销(不包含预售)$数量],SUM([销售$核销(不包含预售)$销售额]) [销售$核销(不包含预售)$销售额],SUM([销售$核销(不包含预售)$成本额]) [销售$核销(不包含预售)$成本额],");
                sbSql.AppendLine(@"             SUM(销售$预售$数量) 销售$预售$数量,SUM(销售$预售$销售额) 销售$预售$销售额,SUM(销售$预售$成本额) 销售$预售$成本额,");
                sbSql.AppendLine(@"             SUM(销售$仓库调出$数量) 销售$仓库调出$数量,SUM(销售$仓库调出$销售额) 销售$仓库调出$销售额,SUM(销售$仓库调出$成本额) 销售$仓库调出$成本额,");
                sbSql.AppendLine(@"             SUM(销售$店铺调出$数量) 销售$店铺调出$数量,SUM(销售$店铺调出$销售额) 销售$店铺调出$销售额,SUM(销售$店铺调出$成本额) 销售$店铺调出$成本额,");
                sbSql.AppendLine(@"             SUM(销售$店铺退货$数量) 销售$店铺退货$数量,SUM(销售$店铺退货$销售额) 销售$店铺退货$销售额,SUM(销售$店铺退货$成本额) 销售$店铺退货$成本额,");
                sbSql.AppendLine(@"             SUM(销售$仓库收退货$数量) 销售$仓库收退货$数量,SUM(销售$仓库收退货$销售额) 销售$仓库收退货$销售额,SUM(销售$仓库收退货$成本额) 销售$仓库收退货$成本额,");
                sbSql.AppendLine(@"             SUM(销售$线上收退货$数量) 销售$线上收退货$数量,SUM(销售$线上收退货$销售额) 销售$线上收退货$销售额,SUM(销售$线上收退货$成本额) 销售$线上收退货$成本额,");
                sbSql.AppendLine(@"             SUM(销售$合计$数量) 销售$合计$数量,SUM(销售$合计$销售额) 销售$合计$销售额,SUM(销售$合计$成本额) 销售$合计$成本额,");

                sbSql.AppendLine(@"             SUM(损益$仓库损益$数量) 损益$仓库损益$数量,SUM(损益$仓库损益$成本额) 损益$仓库损益$成本额,");
                sbSql.AppendLine(@"             SUM(损益$店铺损益$数量) 损益$店铺损益$数量,SUM(损益$店铺损益$成本额) 损益$店铺损益$成本额,");
                sbSql.AppendLine(@"             SUM(损益$合计$数量) 损益$合计$数量,SUM(损益$合计$成本额) 损益$合计$成本额,");

                sbSql.AppendLine(@"             SUM(成本调整$金额) 成本调整$金额,");

                // 本期结存$成本单价 is likewise grouped rather than summed. The SELECT ... INTO then
                // creates the detail table from this result.
                sbSql.AppendLine(@"             SUM(本期结存$数量) 本期结存$数量,SUM(本期结存$成本额) 本期结存$成本额,本期结存$成本单价");
                sbSql.AppendLine(@" INTO " + T_RptCostSummaryDetail);
                sbSql.AppendLine(@" FROM [" + T_RptCostSummary + "] a");
                // The inner join keeps only goods numbers present in Goods, so staged rows for
                // unknown goods drop out of the report.
                sbSql.AppendLine(@"             INNER JOIN Goods g ON a.Goods_No=g.Goods_No");
                // Group columns must cover every non-aggregated column in the SELECT. The helper's
                // GroupItem text is appended with its first eight characters removed, and an empty
                // GroupItem adds nothing.
                sbSql.AppendLine(@" GROUP BY a.Goods_No,g.Goods_Name,g.UnitPrice,期初$成本单价,本期结存$成本单价"
                    + (string.IsNullOrEmpty(outItemHelper.GroupItem) ? "" : "," + outItemHelper.GroupItem.Substring(8)));
                sbSql.AppendLine(@" ORDER BY a.Goods_No");

                dbCommand = db.GetSqlStringCommand(sbSql.ToString());
                dbCommand.Connection = connection;
                dbCommand.CommandTimeout = 30000;
                // Executes the aggregation; up to this point, the report exists only in the
                // database work tables.
                dbCommand.ExecuteNonQuery();

                // The DataSet returned to the caller comes from Generic.BuildPageDataTable,
                // applied to the detail table on the same open connection.
                DataSet ds = Generic.BuildPageDataTable(db, connection, T_RptCostSummaryDetail);
                return ds;

                #endregion 生成临时表T_RptCostSummaryDetail
            }
        }
    }
}
