/*
 * Builds a cost-tracking ledger for one cost account and one goods item, up to a chosen cost date.
 * Calculate first copies three filter values from the condition DataSet into fields. pssOpenData
 * then uses one open connection to find the latest cost snapshot dated before the chosen date and
 * to create a result table. It fills that table with an opening-balance row, one block of rows for
 * each CostIO movement kind inside the window after that snapshot, and a closing row from the
 * chosen date's snapshot. Generic.BuildPageDataTable reads the filled table back, and its DataSet
 * is returned.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using Dorvitec.DB;
using Torvoza.Common.Dal;
using Torvoza.Core;
using System;
using System.Data;
using System.Linq;
using System.Data.Common;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 成本查询
    /// </summary>
    public class RptCostTrack
    {
        /// <summary>
        /// Holds the condition DataSet supplied by the caller. InitData reads its OtherFilter
        /// table, so this must be set before Calculate runs.
        /// </summary>
        private DataSet _DsCondition;
        private String _UserNo;

        /// <summary>
        /// This property is write-only: the caller assigns the conditions here and then calls
        /// Calculate.
        /// </summary>
        public DataSet DsCondition
        {
            set
            {
                this._DsCondition = value;
            }
        }
        public String UserNo
        {
            set
            {
                this._UserNo = value;
            }
        }
        OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// The account, goods and date filters keep String.Empty when InitData finds no matching
        /// OtherFilter row, and are passed on to the queries unchanged.
        /// </summary>
        String costAccountNo = String.Empty;
        String goods_No = String.Empty;
        String hCostDate = String.Empty;

        /// <summary>
        /// Looks up rows by ID in the OtherFilter table and copies the Data column of the first
        /// match into the matching field. One DataView is reused by swapping its RowFilter. A
        /// missing ID leaves that field as it was, and if several rows share an ID only the first
        /// in view order is used.
        /// </summary>
        private void InitData()
        {
            DataView dvFilter = new DataView(this._DsCondition.Tables["OtherFilter"]);
            dvFilter.RowFilter = @"ID = 'CostAccountNo'";
            if (!(dvFilter.Count < 1))
                costAccountNo = DataConvert.ToString(dvFilter[0]["Data"]);

            dvFilter.RowFilter = @"ID = 'HCostDate'";
            if (!(dvFilter.Count < 1))
                hCostDate = DataConvert.ToString(dvFilter[0]["Data"]);

            dvFilter.RowFilter = @"ID = 'Goods_No'";
            if (!(dvFilter.Count < 1))
                goods_No = DataConvert.ToString(dvFilter[0]["Data"]);
        }
        /// <summary>
        /// This is the entry point. The filter fields live on the instance, so each call re-reads
        /// the conditions before building the report.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Builds the whole result on one open connection, and the order of steps matters. The
        /// previous snapshot date must be known before the window is fixed. The result table must
        /// exist before any INSERT, and every insert must finish before the table is read back for
        /// paging.
        /// </summary>
        private DataSet pssOpenData()
        {
            // This is the floor for the window start. It also serves as the "no earlier snapshot"
            // marker in the test before the opening-balance insert.
            DateTime beginDate = new DateTime(1900, 1, 1);
            // The window end is one day after the converted chosen date, and the movement queries
            // use a strict less-than. Movements stamped on the chosen day itself therefore fall
            // inside the window.
            DateTime endDate = ConvertService.ConvertToDateTime(hCostDate).AddDays(1);
            Database db = DatabaseService.NewDatabase();
            using (DbConnection dbConn = db.CreateConnection())
            {
                dbConn.Open();
                //上一次成本日期
                string tbResult;
                // Finds the most recent snapshot strictly before the chosen date for this account.
                // TOP 1 with ORDER BY DESC picks the latest one, and the goods filter is not
                // applied at this step.
                string pssCommand = 
                    @"SELECT TOP 1 HCostDate FROM HCost 
                            WHERE CostAccountNo = @CostAccountNo
                                AND HCostDate<@HCostDate
                            ORDER BY HCostDate DESC
                    ";
                DbCommand dbCommand = db.GetSqlStringCommand(pssCommand);
                dbCommand.Connection = dbConn;
                db.AddInParameter(dbCommand, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand, "HCostDate", DbType.String, hCostDate);
                // The scalar is the previous snapshot date, if one exists. It goes through
                // ConvertService before being compared with the floor.
                DateTime lastCostDate = ConvertService.ConvertToDateTime(dbCommand.ExecuteScalar());

                // An earlier snapshot date later than the floor becomes the window start.
                // Otherwise the floor stays, which also suppresses the opening-balance insert
                // below.
                beginDate = lastCostDate > beginDate ? lastCostDate : beginDate;

                //声明临时表
                tbResult = DatabaseService.NewTempTableName();
                // The result table holds every row kind. Columns that don't apply to a kind stay
                // NULL: purchase rows leave the sale and cost columns empty, and sale rows leave
                // the purchase columns empty. The table name is formatted into the SQL in brackets
                // because a table name cannot be a parameter.
                string command = string.Format(
                            @"CREATE TABLE [{0}](
                                类型 VARCHAR(50),单据类型 VARCHAR(50),单号 VARCHAR(50),日期 DATETIME,手工单号 VARCHAR(50),
                                数量 INT,采购价 DECIMAL(18,8),不含税采购价 DECIMAL(18,8),采购金额 DECIMAL(18,8),不含税采购金额 DECIMAL(18,8),
                                销售额 DECIMAL(18,8),成本价 DECIMAL(18,8),成本额 DECIMAL(18,8)
                            )
                    ", tbResult);
                DbCommand cmdCreate = db.GetSqlStringCommand(command);
                cmdCreate.Connection = dbConn;
                // This must run before any of the INSERTs below, which all target this table.
                cmdCreate.ExecuteNonQuery();

                string comm;
                //上一次查询成本
                if (beginDate > new DateTime(1900, 1, 1))
                {
                    comm = string.Format(
                            @"INSERT INTO [{0}](类型,日期,数量,成本价,成本额)
                            SELECT '期初',@HCostDate,b.Quantity,b.CostPrice,b.CostAmount
                                FROM HCost a
                                    INNER JOIN HCostAdd b ON a.ID=b.ID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.HCostDate=@HCostDate
                                    AND b.Goods_No=@Goods_No
                                
                        ", tbResult);
                    DbCommand dbComm1 = db.GetSqlStringCommand(comm);
                    db.AddInParameter(dbComm1, "CostAccountNo", DbType.String, costAccountNo);
                    // Here @HCostDate is bound to the earlier snapshot date, not the chosen date.
                    // Both the filter and the row's date therefore refer to the opening snapshot.
                    db.AddInParameter(dbComm1, "HCostDate", DbType.DateTime, beginDate);
                    db.AddInParameter(dbComm1, "Goods_No", DbType.String, goods_No);

                    dbComm1.Connection = dbConn;
                    dbComm1.ExecuteNonQuery();
                }

                // Movement rows come from CostIO, selected by Type and BillType pairs. Each block
                // below repeats the same account, goods and window filter, and differs only in the
                // labels written, the document table joined for the manual number, and the signs.
                // For Type 1 purchase receipts the purchase amount is recomputed as
                // Quantity*PurchasePrice, so 10 units at 2.5 give 25. The untaxed amount is copied
                // as stored.
                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,采购价,不含税采购价,采购金额,不含税采购金额)
                                SELECT '采购入库','厂家来货',a.BillID,a.CostIODate,b.Manual_ID,
                                    a.Quantity,a.PurchasePrice,a.PurchaseNotTaxPrice,(a.Quantity*a.PurchasePrice),a.PurchaseNotTaxAmount
                                FROM CostIO a
                                    LEFT JOIN Pureceipt b ON a.BillID=b.PureceiptID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=1 AND a.BillType=1
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                // Each block builds its own command with a fresh parameter set. It is attached to
                // dbConn so every statement shares the one connection opened above.
                DbCommand dbComm = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbComm, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbComm, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbComm, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbComm, "EndDate", DbType.DateTime, endDate);

                dbComm.Connection = dbConn;
                dbComm.ExecuteNonQuery();

                // Type 1 BillType 2 uses the same receipt document table as BillType 1 for the
                // manual number. The LEFT JOIN keeps the movement even when no document row
                // matches, leaving the manual number NULL.
                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,采购价,不含税采购价,采购金额,不含税采购金额)
                                SELECT '采购入库','仓库调入',a.BillID,a.CostIODate,b.Manual_ID,
                                    a.Quantity,a.PurchasePrice,a.PurchaseNotTaxPrice,(a.Quantity*a.PurchasePrice),a.PurchaseNotTaxAmount
                                FROM CostIO a
                                    LEFT JOIN Pureceipt b ON a.BillID=b.PureceiptID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=1 AND a.BillType=2
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand2 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand2, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand2, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand2, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand2, "EndDate", DbType.DateTime, endDate);

                dbCommand2.Connection = dbConn;
                dbCommand2.ExecuteNonQuery();

                // BillTypes 3 to 5 of Type 1 take the manual number from ShopTin instead, and
                // differ from each other only in the document-type label.
                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,采购价,不含税采购价,采购金额,不含税采购金额)
                                SELECT '采购入库','店铺采购收货',a.BillID,a.CostIODate,b.Manual_ID,
                                    a.Quantity,a.PurchasePrice,a.PurchaseNotTaxPrice,(a.Quantity*a.PurchasePrice),a.PurchaseNotTaxAmount
                                FROM CostIO a
                                    LEFT JOIN ShopTin b ON a.BillID=b.ShopTinID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=1 AND a.BillType=3
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand3 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand3, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand3, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand3, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand3, "EndDate", DbType.DateTime, endDate);

                dbCommand3.Connection = dbConn;
                dbCommand3.ExecuteNonQuery();

                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,采购价,不含税采购价,采购金额,不含税采购金额)
                                SELECT '采购入库','店铺调入',a.BillID,a.CostIODate,b.Manual_ID,
                                    a.Quantity,a.PurchasePrice,a.PurchaseNotTaxPrice,(a.Quantity*a.PurchasePrice),a.PurchaseNotTaxAmount
                                FROM CostIO a
                                    LEFT JOIN ShopTin b ON a.BillID=b.ShopTinID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=1 AND a.BillType=4
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand4 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand4, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand4, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand4, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand4, "EndDate", DbType.DateTime, endDate);

                dbCommand4.Connection = dbConn;
                dbCommand4.ExecuteNonQuery();

                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,采购价,不含税采购价,采购金额,不含税采购金额)
                                SELECT '采购入库','店铺收货',a.BillID,a.CostIODate,b.Manual_ID,
                                    a.Quantity,a.PurchasePrice,a.PurchaseNotTaxPrice,(a.Quantity*a.PurchasePrice),a.PurchaseNotTaxAmount
                                FROM CostIO a
                                    LEFT JOIN ShopTin b ON a.BillID=b.ShopTinID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=1 AND a.BillType=5
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand5 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand5, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand5, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand5, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand5, "EndDate", DbType.DateTime, endDate);

                dbCommand5.Connection = dbConn;
                dbCommand5.ExecuteNonQuery();

                // Type 2 rows are purchase returns. Quantity and both amounts are negated while
                // the unit prices keep their sign: 4 returned at 3 give quantity -4 and amount
                // -12. Sums over the table therefore net returns against receipts.
                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,采购价,不含税采购价,采购金额,不含税采购金额)
                                SELECT '采购退货','采购退货',a.BillID,a.CostIODate,b.Manual_ID,
                                    -a.Quantity,a.PurchasePrice,a.PurchaseNotTaxPrice,-(a.Quantity*a.PurchasePrice),-a.PurchaseNotTaxAmount
                                FROM CostIO a
                                    LEFT JOIN PuReturn b ON a.BillID=b.PuReturnID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=2 AND a.BillType=1
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand6 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand6, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand6, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand6, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand6, "EndDate", DbType.DateTime, endDate);

                dbCommand6.Connection = dbConn;
                dbCommand6.ExecuteNonQuery();

                // Store-side purchase returns take their manual number from DealeReturn rather
                // than PuReturn.
                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,采购价,不含税采购价,采购金额,不含税采购金额)
                                SELECT '采购退货','店铺采购退货',a.BillID,a.CostIODate,b.Manual_ID,
                                    -a.Quantity,a.PurchasePrice,a.PurchaseNotTaxPrice,-(a.Quantity*a.PurchasePrice),-a.PurchaseNotTaxAmount
                                FROM CostIO a
                                    LEFT JOIN DealeReturn b ON a.BillID=b.DealeReturnID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=2 AND a.BillType=2
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand7 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand7, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand7, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand7, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand7, "EndDate", DbType.DateTime, endDate);

                dbCommand7.Connection = dbConn;
                dbCommand7.ExecuteNonQuery();

                // Type 3 rows are outflows written to the sale and cost columns. For BillTypes 1
                // to 5 they use CostIO's sale amount, cost price and cost amount with their stored
                // signs.
                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,销售额,成本价,成本额)
                                SELECT '销售','仓库出货',a.BillID,a.CostIODate,b.Manual_ID,
                                    a.Quantity,a.SaleAmount,a.CostPrice,a.CostAmount
                                FROM CostIO a
                                    LEFT JOIN Delivery b ON a.BillID=b.DeliveryID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=3 AND a.BillType=1
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand8 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand8, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand8, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand8, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand8, "EndDate", DbType.DateTime, endDate);

                dbCommand8.Connection = dbConn;
                dbCommand8.ExecuteNonQuery();

                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,销售额,成本价,成本额)
                                SELECT '销售','仓库调出',a.BillID,a.CostIODate,b.Manual_ID,
                                    a.Quantity,a.SaleAmount,a.CostPrice,a.CostAmount
                                FROM CostIO a
                                    LEFT JOIN Delivery b ON a.BillID=b.DeliveryID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=3 AND a.BillType=2
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand9 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand9, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand9, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand9, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand9, "EndDate", DbType.DateTime, endDate);

                dbCommand9.Connection = dbConn;
                dbCommand9.ExecuteNonQuery();

                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,销售额,成本价,成本额)
                                SELECT '销售','店铺调出',a.BillID,a.CostIODate,b.Manual_ID,
                                    a.Quantity,a.SaleAmount,a.CostPrice,a.CostAmount
                                FROM CostIO a
                                    LEFT JOIN ShopTout b ON a.BillID=b.ShopToutID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=3 AND a.BillType=3
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand10 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand10, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand10, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand10, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand10, "EndDate", DbType.DateTime, endDate);

                dbCommand10.Connection = dbConn;
                dbCommand10.ExecuteNonQuery();

                // BillType 4 joins DealeReturn, the same table BillType 6 uses below, but it keeps
                // the stored signs.
                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,销售额,成本价,成本额)
                                SELECT '销售','店铺退货',a.BillID,a.CostIODate,b.Manual_ID,
                                    a.Quantity,a.SaleAmount,a.CostPrice,a.CostAmount
                                FROM CostIO a
                                    LEFT JOIN DealeReturn b ON a.BillID=b.DealeReturnID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=3 AND a.BillType=4
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand11 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand11, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand11, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand11, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand11, "EndDate", DbType.DateTime, endDate);

                dbCommand11.Connection = dbConn;
                dbCommand11.ExecuteNonQuery();

                // Write-off rows take their manual number from vn_Check.
                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,销售额,成本价,成本额)
                                SELECT '销售','店铺核销',a.BillID,a.CostIODate,b.Manual_ID,
                                    a.Quantity,a.SaleAmount,a.CostPrice,a.CostAmount
                                FROM CostIO a
                                    LEFT JOIN vn_Check b ON a.BillID=b.CheckID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=3 AND a.BillType=5
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand12 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand12, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand12, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand12, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand12, "EndDate", DbType.DateTime, endDate);

                dbCommand12.Connection = dbConn;
                dbCommand12.ExecuteNonQuery();

                // BillType 6 is the only Type 3 block that negates quantity, sale amount and cost
                // amount. A quantity of 2 with cost 8 becomes -2 and -8, while the cost price
                // stays as stored.
                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,销售额,成本价,成本额)
                                SELECT '销售','仓库收退货',a.BillID,a.CostIODate,b.Manual_ID,
                                    -a.Quantity,-a.SaleAmount,a.CostPrice,-a.CostAmount
                                FROM CostIO a
                                    LEFT JOIN DealeReturn b ON a.BillID=b.DealeReturnID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=3 AND a.BillType=6
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand13 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand13, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand13, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand13, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand13, "EndDate", DbType.DateTime, endDate);

                dbCommand13.Connection = dbConn;
                dbCommand13.ExecuteNonQuery();

                // Type 4 gain/loss rows flip quantity and cost amount, so a stored quantity of 3
                // is shown as -3. BillTypes 1 and 2 differ only in their label, and both join
                // Balance.
                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,成本价,成本额)
                                SELECT '损益','仓库损益',a.BillID,a.CostIODate,b.Manual_ID,
                                    -a.Quantity,a.CostPrice,-a.CostAmount
                                FROM CostIO a
                                    LEFT JOIN Balance b ON a.BillID=b.BalanceID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=4 AND a.BillType=1
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand14 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand14, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand14, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand14, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand14, "EndDate", DbType.DateTime, endDate);

                dbCommand14.Connection = dbConn;
                dbCommand14.ExecuteNonQuery();

                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,数量,成本价,成本额)
                                SELECT '损益','店铺损益',a.BillID,a.CostIODate,b.Manual_ID,
                                    -a.Quantity,a.CostPrice,-a.CostAmount
                                FROM CostIO a
                                    LEFT JOIN Balance b ON a.BillID=b.BalanceID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=4 AND a.BillType=2
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand15 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand15, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand15, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand15, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand15, "EndDate", DbType.DateTime, endDate);

                dbCommand15.Connection = dbConn;
                dbCommand15.ExecuteNonQuery();

                // Type 5 cost adjustments fill only the sale-amount column, from
                // CostIO.SaleAmount. Quantity, price and cost columns stay NULL.
                comm = string.Format(
                                @"INSERT INTO [{0}](类型,单据类型,单号,日期,手工单号,销售额)
                                SELECT '调整','成本调整',a.BillID,a.CostIODate,b.Manual_ID,a.SaleAmount
                                FROM CostIO a
                                    LEFT JOIN CostAdjust b ON a.BillID=b.CostAdjustID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.Type=5 AND a.BillType=1
                                    AND a.Goods_No=@Goods_No
                                    AND a.CostIODate>@BeginDate AND a.CostIODate<@EndDate
                                ORDER BY a.BillID
                    ", tbResult);
                DbCommand dbCommand16 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbCommand16, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbCommand16, "Goods_No", DbType.String, goods_No);
                db.AddInParameter(dbCommand16, "BeginDate", DbType.DateTime, beginDate);
                db.AddInParameter(dbCommand16, "EndDate", DbType.DateTime, endDate);

                dbCommand16.Connection = dbConn;
                dbCommand16.ExecuteNonQuery();

                //本期查询成本
                comm = string.Format(
                            @"INSERT INTO [{0}](类型,日期,数量,成本价,成本额)
                            SELECT '本期',@HCostDate,b.Quantity,b.CostPrice,b.CostAmount
                                FROM HCost a
                                    INNER JOIN HCostAdd b ON a.ID=b.ID
                                WHERE a.CostAccountNo=@CostAccountNo AND a.HCostDate=@HCostDate   
                                    AND b.Goods_No=@Goods_No                             
                                
                        ", tbResult);
                // The closing row repeats the snapshot query against the chosen date itself. It is
                // attempted whether or not an earlier snapshot exists, and adds nothing when that
                // date has no snapshot line for the goods.
                DbCommand dbComm2 = db.GetSqlStringCommand(comm);
                db.AddInParameter(dbComm2, "CostAccountNo", DbType.String, costAccountNo);
                db.AddInParameter(dbComm2, "HCostDate", DbType.DateTime, hCostDate);
                db.AddInParameter(dbComm2, "Goods_No", DbType.String, goods_No);

                dbComm2.Connection = dbConn;
                dbComm2.ExecuteNonQuery();

                // Reads the filled table back on the same still-open connection. The using block
                // closes the connection afterwards.
                DataSet dsResult = Generic.BuildPageDataTable(db, dbConn, tbResult);
                return dsResult;
            }
        }
    }
}
