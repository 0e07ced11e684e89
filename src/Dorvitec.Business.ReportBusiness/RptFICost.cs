/*
 * Builds a cost report from CostIO movement rows for one kind of bill, doing all the work in SQL
 * temporary tables through a single DataAccess instance. Calculate first runs InitData, which
 * opens the connection and reads settings from DsCondition: the bill type, cost account and date
 * range from its OtherFilter table, and the output-column settings from its OutItem table.
 * GetResult then creates an empty, fixed-shape table with CreateEmpty. It runs the one Get...Table
 * method whose bill type name matches and copies that method's rows in with InsertDataTable.
 * Finally it selects the caller's chosen columns, with grouping and ordering, into another table,
 * which Generic.BuildPageDataTable turns into the returned DataSet.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 实际进销存报表
    /// </summary>
    public class RptFICost
    {

        /// <summary>
        /// 传入参数
        /// </summary>
        public DataSet DsCondition 
        {
            // Write-only, because there is no getter. The value is read only when Calculate runs,
            // so it must be assigned before that call, and InitData uses it without a null check.
            set 
            {
                _DsCondition = value;
            }
        }

        /// <summary>
        /// 传入登录用户
        /// </summary>
        public string UserNo
        {
            // Write-only like DsCondition; the value is kept in _UserNo.
            set
            {
                _UserNo = value;
            }
        }

        /// <summary>
        /// 初始化访问数据库
        /// </summary>
        private void InitAccess()
        {
            // Creates the shared DataAccess only on the first call. Later calls find da already
            // set and keep the same instance, so every statement this class issues goes through
            // one DataAccess object.
            if (da == null)
            {
                da = new DB.DataAccess();
                // ManualConnection is switched on and a connection is created here and stored in
                // da.Connection. Each later ExecuteNonQuery call goes through this same da.
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                // The state check means Open is called only when the new connection is closed,
                // never on one that is already open.
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
        }

        /// <summary>
        /// 初始化条件数据
        /// </summary>
        private void InitData()
        {
            // The connection must be ready before any SQL runs. InitData is the first step of
            // Calculate, so the connection exists before CreateEmpty issues its statement.
            InitAccess();

            // Without an OtherFilter table none of the four settings is read: billTypeName and
            // costAccount stay null, and both dates keep their default of DateTime.MinValue.
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable filter = _DsCondition.Tables["OtherFilter"];

                // Each setting is a row whose ID column names it and whose Data column holds the
                // value. Only the first matching row is used, so any later row with the same ID is
                // ignored.
                DataRow[] rows = filter.Select("ID = 'BillType'");
                if (rows.Length > 0)
                {
                    // Trimmed so the exact string comparisons in GetResult are not spoiled by
                    // surrounding spaces; for example " 仓库调入 " still selects GetWareLoadInTable.
                    billTypeName = rows[0]["Data"].ToString().Trim();
                }

                rows = filter.Select("ID = 'CostAccount'");
                if (rows.Length > 0)
                {
                    // Bound later as @CostAccountNo in whichever branch query runs. It is not
                    // checked here for being empty.
                    this.costAccount = rows[0]["Data"].ToString().Trim();
                }

                rows = filter.Select("ID = 'BeginDate'");
                if (rows.Length > 0)
                {

                    // When no BeginDate row exists, beginDate stays DateTime.MinValue, which every
                    // branch reads as having no lower bound.
                    this.beginDate = DataConvert.ToDateTime(rows[0]["Data"]);
                }

                rows = filter.Select("ID = 'EndDate'");
                if (rows.Length > 0)
                {
                    // The time part of the end date has no effect, because each branch turns it
                    // into midnight at the start of the following day and uses that as an
                    // exclusive upper bound.
                    this.endDate = DataConvert.ToDateTime(rows[0]["Data"]);
                }

            }



            // Read outside the OtherFilter check. If DsCondition has no OutItem table, the
            // DataTableCollection indexer returns null and that null is what GetOutItem receives.
            // The helper's OutItem, GroupItem and OrderItem strings are later spliced into the
            // final query in GetResult.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }

        /// <summary>
        /// 计算函数
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // Entry point for the report. InitData must run before GetResult, because GetResult
            // depends on the fields InitData fills and on the connection it opens.
            DataSet dsResult = null;
            InitData();

            dsResult = GetResult();
            return dsResult;
        }


        #region 取数据过程

        /// <summary>
        /// 取结果
        /// </summary>
        /// <returns></returns>
        private DataSet GetResult()
        {
            DataSet ds = null;
            StringBuilder SB = new StringBuilder();

            // The empty table is created before any branch runs, so every branch inserts into one
            // fixed set of columns. Its name is passed to InsertDataTable and used in the final
            // FROM clause.
            string dataTable = this.CreateEmpty();

            // This branch matches any name that contains the text, while every other branch needs
            // an exact match. No other literal contains this text, and the literals differ from
            // each other, so at most one branch runs for a given name. A name that matches none
            // leaves the data table empty, and the final query then runs over zero rows.
            if (billTypeName.Contains("厂家来货"))
            {
                // Each branch first builds its own filtered temp table, then copies its rows into
                // dataTable. The branch table is not used again after the copy.
                string tmpTable = GetWareReceiveTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "仓库调入")
            {
                string tmpTable = GetWareLoadInTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "店铺采购收货")
            {
                string tmpTable = GetShopReceiveBySupplyTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "店铺调入")
            {
                string tmpTable = GetShopLoadInTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "店铺收货")
            {
                string tmpTable = GetShopReceiveTable();
                InsertDataTable(dataTable, tmpTable);
            }

            // From this branch on, the methods read outgoing and adjusting bills. Their out and
            // receive columns are filled in the opposite sense to the receiving branches above.
            if (billTypeName == "采购退货")
            {
                string tmpTable = GetWareReturnTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "店铺采购退货")
            {
                string tmpTable = GetShopReturnBySupplyTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "仓库出货")
            {
                string tmpTable = GetWareOutTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "仓库调出")
            {
                string tmpTable = GetWareLoadOutTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "店铺调出")
            {
                string tmpTable = GetShopLoadOutTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "店铺退货")
            {
                string tmpTable = GetShopReturnTable();
                InsertDataTable(dataTable, tmpTable);
            }

            // The check, customer-return and balance branches that follow produce rows with only
            // one party or with substituted amounts; see the comments on each method.
            if (billTypeName == "店铺核销")
            {
                string tmpTable = GetShopCheckTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "仓库收退货")
            {
                string tmpTable = GetWareShouReturnTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "仓库损益")
            {
                string tmpTable = GetWareBalanceTable();
                InsertDataTable(dataTable, tmpTable);
            }

            if (billTypeName == "店铺损益")
            {
                string tmpTable = GetShopBalanceTable();
                InsertDataTable(dataTable, tmpTable);
            }


            // OutItem is the caller's select list, and one leading comma is removed after
            // trimming. For example ",Goods_No,SUM(Quantity)" becomes "Goods_No,SUM(Quantity)",
            // while ",,X" would keep its second comma.
            string OutItem = outItemHelper.OutItem.Trim();
            if (OutItem.StartsWith(",")) OutItem = OutItem.Substring(1);


            string OrderItem = outItemHelper.OrderItem.Trim();

            // A second temp table holds the shaped output, so it can be handed to
            // BuildPageDataTable by name.
            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // Column expressions in OutItem may refer to the alias A, because the collected data
            // table is aliased A in the FROM line.
            SB.AppendLine(" SELECT " + OutItem);
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM " + dataTable + " A");
            // GroupItem and OrderItem are appended as raw SQL. Each must be either empty or a
            // complete clause with its own GROUP BY or ORDER BY keyword. When GroupItem is
            // present, every non-aggregated column in OutItem has to appear in it.
            SB.AppendLine(outItemHelper.GroupItem);
            SB.AppendLine(outItemHelper.OrderItem);

            // Runs as plain text with no bound parameters, because everything in this statement
            // comes from the helper strings and the generated table names.
            da.ExecuteNonQuery(SB.ToString());

            // The final table is read back through the same da that created it, and the resulting
            // DataSet is what Calculate returns.
            ds = Generic.BuildPageDataTable(da, tmpTableName);
            return ds;
        }

        /// <summary>
        /// 创建空数据表
        /// </summary>
        /// <returns></returns>
        private string CreateEmpty()
        {
            // The table built here gives the shape into which every branch's rows are copied.
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // TOP 0 with SELECT INTO creates the table with no rows, so only the column names and
            // types matter. CAST('' AS VARCHAR(50)) fixes the four party columns at 50 characters.
            // CAST(0 AS Numeric(18,4)) fixes the amount and price columns at 18 digits with 4
            // decimals, whatever types the branch queries produce.
            SB.AppendLine(" SELECT TOP 0 BillID, CAST('' AS VARCHAR(50)) As OutItemID, CAST('' AS VARCHAR(50)) As OutItemName, ");
            SB.AppendLine("        CAST('' AS VARCHAR(50)) As ReceiveItemID, CAST('' AS VARCHAR(50)) As ReceiveItemName, ");
            // BillID, CostIODate, Goods_No and Quantity take their types from CostIO, and
            // Goods_Name and DpPrice take theirs from Goods, so these columns follow the source
            // tables' definitions.
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, Quantity, G.UnitPrice As DpPrice, ");
            SB.AppendLine("        CAST(0 AS Numeric(18,4)) As BalanceAmount, CAST(0 AS Numeric(18,4)) As NotTaxAmount,");
            SB.AppendLine("        CAST(0 AS Numeric(18,4)) As PlanPrice,CAST(0 AS Numeric(18,4)) As MaterialPrice,CAST(0 AS Numeric(18,4)) As MachiningPrice, CAST(0 AS Numeric(18,4)) As CostPrice, CAST(0 AS Numeric(18,4)) As CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            // The FROM CostIO clause and the Goods join are there only to supply those source
            // column types. No data is copied.
            SB.AppendLine(" FROM CostIO A ");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");

            // Executed without parameters because the statement contains no placeholders.
            da.ExecuteNonQuery(SB.ToString());
            return tmpTableName;
        }

        /// <summary>
        /// 插入数据到数据表
        /// </summary>
        /// <param name="dataTable"></param>
        /// <param name="tempTable"></param>
        private void InsertDataTable(string dataTable, string tempTable)
        {
            // Copies every row of a branch table into the shared data table and returns nothing.
            // The caller keeps both names.
            StringBuilder SB = new StringBuilder();

            SB.Length = 0;
            // Both table names are wrapped in square brackets, so a generated name is read as a
            // single identifier.
            SB.AppendLine(" INSERT INTO [" + dataTable + "]( BillID, OutItemID, OutItemName, ReceiveItemID, ");
            SB.AppendLine("      ReceiveItemName, CostIODate, Goods_No, Goods_Name, Quantity, DpPrice, ");
            // INSERT pairs this column list with the SELECT list below by position, not by name,
            // so the two must stay in the same order. Both put MachiningPrice before
            // MaterialPrice, unlike CreateEmpty and the branch queries. That is harmless only
            // because both lists name their columns explicitly.
            SB.AppendLine("      BalanceAmount, NotTaxAmount, PlanPrice,MachiningPrice,MaterialPrice, CostPrice, CostAmount )");
            SB.AppendLine(" SELECT BillID, OutItemID, OutItemName, ReceiveItemID, ");
            SB.AppendLine("        ReceiveItemName, CostIODate, Goods_No, Goods_Name, Quantity, DpPrice, ");
            SB.AppendLine("        BalanceAmount, NotTaxAmount, PlanPrice,MachiningPrice,MaterialPrice, CostPrice, CostAmount");
            // The source table must contain every listed column. Each of the fifteen branch
            // methods produces exactly these seventeen column names.
            SB.AppendLine(" FROM [" + tempTable + "]");

            // Inserted values are converted to the data table's column types, so party IDs and
            // names must fit the VARCHAR(50) columns and amounts must fit Numeric(18,4).
            da.ExecuteNonQuery(SB.ToString());
        }


        /// <summary>
        /// 取厂家来货数据
        /// </summary>
        /// <returns></returns>
        private string GetWareReceiveTable()
        {
            // Like every branch below, this builds a fresh temp table with SELECT INTO, filters it
            // by cost account and optional dates through bound parameters, and returns the table
            // name for InsertDataTable.
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // Every branch gives its rows the same two-party shape. Here the supplier number and
            // abbreviation fill the out side, and the warehouse number and name fill the receive
            // side.
            SB.AppendLine(" SELECT A.BillID, B.Supply_No As OutItemID, S.Supply_Abv As OutItemName, B.Warehouse_No As ReceiveItemID, W.Warehouse_Na As ReceiveItemName,");
            // ISNULL turns a missing quantity or unit price into 0, so these two columns are never
            // NULL. All other columns pass NULL through, for example when a LEFT JOIN finds no
            // bill or goods row.
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            // PurchaseAmount and PurchaseNotTaxAmount are unqualified, so exactly one joined table
            // may have columns with those names, or SQL Server rejects the query as ambiguous. The
            // planned prices come from vPlan, and the actual cost figures come from CostIO itself.
            SB.AppendLine("        PurchaseAmount As BalanceAmount, PurchaseNotTaxAmount As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            // LEFT JOINs keep every CostIO row that passes the WHERE clause even when the bill,
            // supplier, warehouse or goods row is missing. If vPlan held several rows for one
            // Goods_No, each CostIO row would appear once per match.
            SB.AppendLine("      LEFT JOIN Pureceipt B ON A.BillID = B.PureceiptID");
            SB.AppendLine("      LEFT JOIN Supply S ON B.Supply_No = S.Supply_No");
            SB.AppendLine("      LEFT JOIN Warehouse W ON B.Warehouse_No = W.Warehouse_No");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            // The Type/BillType pair selects this bill kind's rows. Each of the fifteen branch
            // methods uses a different pair, so their row sets never overlap.
            SB.AppendLine(" WHERE A.Type = 1 AND A.BillType = 1");
            // Only rows booked to the cost account from the CostAccount filter row are taken.
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            // A date equal to DateTime.MinValue or DateTime.MaxValue means no bound, and the
            // clause is left out. The same test decides below whether the parameter is added. The
            // two tests must stay identical, or the SQL would name a parameter that was never
            // supplied, or the command would carry one the SQL does not use.
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            // The upper bound is strict because @EndDate has already been moved to the start of
            // the day after endDate.
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            // The cost account is bound as a Char parameter rather than being concatenated into
            // the SQL text.
            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            // The parameter object is always created, but it goes into paramList only when the
            // matching clause was appended above.
            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            // .Date drops the time part, so a begin value at 09:15 still takes rows from 00:00 of
            // that day.
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            // Worked case: an end value of day D at 14:30 becomes 00:00 on day D+1, and CostIODate
            // < @EndDate then keeps every row dated on day D, whatever its time.
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            // Only the parameters in paramList travel with the command. There are 1, 2 or 3 of
            // them, depending on which date bounds apply.
            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            // The SELECT INTO writes the rows straight into tmpTableName on the server, and no
            // rows come back to .NET.
            da.ExecuteNonQuery(cmdDataStruct);

            // GetResult passes this name to InsertDataTable as the source table.
            return tmpTableName;
        }


        /// <summary>
        /// 取仓库调入数据
        /// </summary>
        /// <returns></returns>
        private string GetWareLoadInTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // Warehouse is joined twice, as W1 for the sending FmWarehouse_No and W2 for the
            // receiving Warehouse_No, so both sides get a name.
            SB.AppendLine(" SELECT A.BillID, B.FmWarehouse_No As OutItemID, W1.Warehouse_Na As OutItemName, B.Warehouse_No As ReceiveItemID, W2.Warehouse_Na As ReceiveItemName,");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            SB.AppendLine("        PurchaseAmount As BalanceAmount, PurchaseNotTaxAmount As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            // Reads the same Pureceipt header as GetWareReceiveTable. Only BillType 2 in the WHERE
            // clause separates these rows from that method's.
            SB.AppendLine("      LEFT JOIN Pureceipt B ON A.BillID = B.PureceiptID");
            SB.AppendLine("      LEFT JOIN Warehouse W1 ON B.FmWarehouse_No = W1.Warehouse_No");
            SB.AppendLine("      LEFT JOIN Warehouse W2 ON B.Warehouse_No = W2.Warehouse_No");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 1 AND A.BillType = 2");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            // Same date rule as GetWareReceiveTable: a bound applies only for a real date, and the
            // parameter list below follows the same test.
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }


        /// <summary>
        /// 取店铺收货按供应商数据
        /// </summary>
        /// <returns></returns>
        private string GetShopReceiveBySupplyTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // The supplier fills the out side and the receiving shop fills the receive side. The
            // shop's name is Customer.Abbrev, matched by joining B.TinShop to Customer_ID.
            SB.AppendLine(" SELECT A.BillID, B.Supply_No As OutItemID, S.Supply_Abv As OutItemName, B.TinShop As ReceiveItemID, CT.Abbrev As ReceiveItemName,");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            SB.AppendLine("        PurchaseAmount As BalanceAmount, PurchaseNotTaxAmount As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            // Header columns come from ShopTin, keyed by ShopTinID. GetShopLoadInTable and
            // GetShopReceiveTable read the same table and are told apart by BillType 3, 4 and 5.
            SB.AppendLine("      LEFT JOIN ShopTin B ON A.BillID = B.ShopTinID");
            SB.AppendLine("      LEFT JOIN Customer CT ON B.TinShop = CT.Customer_ID");
            SB.AppendLine("      LEFT JOIN Supply S ON B.Supply_No = S.Supply_No");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 1 AND A.BillType = 3 ");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            // As in every branch, @EndDate is one day past endDate with the time cleared, and it
            // is supplied only when the end clause was appended.
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }

        /// <summary>
        /// 取店铺调入数据
        /// </summary>
        /// <returns></returns>
        private string GetShopLoadInTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // Both sides are shops: TOutShop and TInShop are each resolved to a name through their
            // own Customer join, CT1 and CT2.
            SB.AppendLine(" SELECT A.BillID, B.TOutShop As OutItemID, CT1.Abbrev As OutItemName, B.TInShop As ReceiveItemID, CT2.Abbrev As ReceiveItemName,");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            SB.AppendLine("        PurchaseAmount As BalanceAmount, PurchaseNotTaxAmount As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            SB.AppendLine("      LEFT JOIN ShopTin B ON A.BillID = B.ShopTinID");
            SB.AppendLine("      LEFT JOIN Customer CT1 ON B.TOutShop = CT1.Customer_ID");
            SB.AppendLine("      LEFT JOIN Customer CT2 ON B.TInShop = CT2.Customer_ID");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 1 AND A.BillType = 4 ");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }


        /// <summary>
        /// 取店铺收货数据
        /// </summary>
        /// <returns></returns>
        private string GetShopReceiveTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // Mixed sides: the sending warehouse comes from FmWarehouse_No and the receiving shop
            // from TInShop, so Warehouse and Customer are each joined once.
            SB.AppendLine(" SELECT A.BillID, B.FmWarehouse_No As OutItemID, W.Warehouse_Na As OutItemName, B.TInShop As ReceiveItemID, CT.Abbrev As ReceiveItemName,");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            SB.AppendLine("        PurchaseAmount As BalanceAmount, PurchaseNotTaxAmount As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            SB.AppendLine("      LEFT JOIN ShopTin B ON A.BillID = B.ShopTinID");
            SB.AppendLine("      LEFT JOIN Warehouse W ON B.FmWarehouse_No = W.Warehouse_No");
            SB.AppendLine("      LEFT JOIN Customer CT ON B.TInShop = CT.Customer_ID");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 1 AND A.BillType = 5 ");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }



        /// <summary>
        /// 取采购退货数据
        /// </summary>
        /// <returns></returns>
        private string GetWareReturnTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // The direction is the reverse of GetWareReceiveTable: the warehouse fills the out
            // side and the supplier the receive side.
            SB.AppendLine(" SELECT A.BillID, B.Warehouse_No As OutItemID, W.Warehouse_Na As OutItemName, B.Supply_No As ReceiveItemID, S.Supply_Abv As ReceiveItemName, ");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            SB.AppendLine("        PurchaseAmount As BalanceAmount, PurchaseNotTaxAmount As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            // The header comes from PuReturn, keyed by PuReturnID. This is one of two Type 2
            // branches; the other is GetShopReturnBySupplyTable.
            SB.AppendLine("      LEFT JOIN PuReturn B ON A.BillID = B.PuReturnID");
            SB.AppendLine("      LEFT JOIN Supply S ON B.Supply_No = S.Supply_No");
            SB.AppendLine("      LEFT JOIN Warehouse W ON B.Warehouse_No = W.Warehouse_No");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 2 AND A.BillType = 1");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }


        /// <summary>
        /// 取店铺采购退货数据按供应商取
        /// </summary>
        /// <returns></returns>
        private string GetShopReturnBySupplyTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // The shop, given as Customer_ID with its Abbrev, fills the out side and the supplier
            // the receive side.
            SB.AppendLine(" SELECT A.BillID, B.Customer_ID As OutItemID, CT.Abbrev As OutItemName, B.Supply_No As ReceiveItemID, S.Supply_Abv As ReceiveItemName, ");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            SB.AppendLine("        PurchaseAmount As BalanceAmount, PurchaseNotTaxAmount As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            // DealeReturn is shared with GetShopReturnTable. Type 2 here and Type 3 there keep
            // their rows apart, and here the receive side is Supply_No rather than Warehouse_No.
            SB.AppendLine("      LEFT JOIN DealeReturn B ON A.BillID = B.DealeReturnID");
            SB.AppendLine("      LEFT JOIN Customer CT ON B.Customer_ID = CT.Customer_ID");
            SB.AppendLine("      LEFT JOIN Supply S ON B.Supply_No = S.Supply_No");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 2 AND A.BillType = 2 ");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }


        /// <summary>
        /// 取仓库出货数据
        /// </summary>
        /// <returns></returns>
        private string GetWareOutTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // The warehouse fills the out side and the customer, resolved through Customer.Abbrev,
            // the receive side.
            SB.AppendLine(" SELECT A.BillID, B.Warehouse_No As OutItemID, W.Warehouse_Na As OutItemName, B.Customer_ID As ReceiveItemID, CT.Abbrev As ReceiveItemName,");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            SB.AppendLine("        PurchaseAmount As BalanceAmount, PurchaseNotTaxAmount As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            // Delivery, keyed by DeliveryID, is also read by GetWareLoadOutTable. That method
            // differs by BillType 2 and takes ToWarehouse_No as the receiver instead of
            // Customer_ID.
            SB.AppendLine("      LEFT JOIN Delivery B ON A.BillID = B.DeliveryID");
            SB.AppendLine("      LEFT JOIN Warehouse W ON B.Warehouse_No = W.Warehouse_No");
            SB.AppendLine("      LEFT JOIN Customer CT ON B.Customer_ID = CT.Customer_ID");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 3 AND A.BillType = 1");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }


        /// <summary>
        /// 取仓库调出数据
        /// </summary>
        /// <returns></returns>
        private string GetWareLoadOutTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // Both sides are warehouses: Warehouse_No sends and ToWarehouse_No receives, each
            // resolved through its own join, W1 and W2.
            SB.AppendLine(" SELECT A.BillID, B.Warehouse_No As OutItemID, W1.Warehouse_Na As OutItemName, B.ToWarehouse_No As ReceiveItemID, W2.Warehouse_Na As ReceiveItemName,");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            SB.AppendLine("        PurchaseAmount As BalanceAmount, PurchaseNotTaxAmount As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            SB.AppendLine("      LEFT JOIN Delivery B ON A.BillID = B.DeliveryID");
            SB.AppendLine("      LEFT JOIN Warehouse W1 ON B.Warehouse_No = W1.Warehouse_No");
            SB.AppendLine("      LEFT JOIN Warehouse W2 ON B.ToWarehouse_No = W2.Warehouse_No");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 3 AND A.BillType = 2");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }


        /// <summary>
        /// 取店铺调出数据
        /// </summary>
        /// <returns></returns>
        private string GetShopLoadOutTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // Same column mapping as GetShopLoadInTable, but the header is ShopTout instead of
            // ShopTin, and the rows are Type 3, BillType 3.
            SB.AppendLine(" SELECT A.BillID, B.TOutShop As OutItemID, CT1.Abbrev As OutItemName, B.TInShop As ReceiveItemID, CT2.Abbrev As ReceiveItemName,");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            SB.AppendLine("        PurchaseAmount As BalanceAmount, PurchaseNotTaxAmount As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            SB.AppendLine("      LEFT JOIN ShopTout B ON A.BillID = B.ShopToutID");
            SB.AppendLine("      LEFT JOIN Customer CT1 ON B.TOutShop = CT1.Customer_ID");
            SB.AppendLine("      LEFT JOIN Customer CT2 ON B.TInShop = CT2.Customer_ID");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 3 AND A.BillType = 3 ");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }


        /// <summary>
        /// 取店铺退货数据
        /// </summary>
        /// <returns></returns>
        private string GetShopReturnTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // The customer fills the out side and the warehouse the receive side, the reverse of
            // the warehouse-to-customer direction in GetWareOutTable.
            SB.AppendLine(" SELECT A.BillID, B.Customer_ID As OutItemID, CT.Abbrev As OutItemName, B.Warehouse_No As ReceiveItemID, W.Warehouse_Na As ReceiveItemName, ");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            SB.AppendLine("        PurchaseAmount As BalanceAmount, PurchaseNotTaxAmount As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            SB.AppendLine("      LEFT JOIN DealeReturn B ON A.BillID = B.DealeReturnID");
            SB.AppendLine("      LEFT JOIN Customer CT ON B.Customer_ID = CT.Customer_ID");
            SB.AppendLine("      LEFT JOIN Warehouse W ON B.Warehouse_No = W.Warehouse_No");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 3 AND A.BillType = 4 ");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }


        /// <summary>
        /// 取店铺核销数据
        /// </summary>
        /// <returns></returns>
        private string GetShopCheckTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // Only one party exists: the shop fills the out side, and both receive columns are the
            // empty string rather than NULL.
            SB.AppendLine(" SELECT A.BillID, B.Customer_ID As OutItemID, CT.Abbrev As OutItemName, '' As ReceiveItemID, '' As ReceiveItemName, ");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            // BalanceAmount is taken from SaleAmount instead of a purchase amount. NotTaxAmount is
            // a fixed 0, cast to Numeric(18,4) to match the data table's type.
            SB.AppendLine("        SaleAmount As BalanceAmount, CAST(0 AS Numeric(18,4)) As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            // vn_Check is joined on CheckID to find the shop. When no match is found, OutItemID
            // and OutItemName come out NULL.
            SB.AppendLine("      LEFT JOIN vn_Check B ON A.BillID = B.CheckID");
            SB.AppendLine("      LEFT JOIN Customer CT ON B.Customer_ID = CT.Customer_ID");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 3 AND A.BillType = 5 ");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }


        /// <summary>
        /// 取仓库收退货数据
        /// </summary>
        /// <returns></returns>
        private string GetWareShouReturnTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // The customer fills the out side and the warehouse the receive side.
            SB.AppendLine(" SELECT A.BillID, B.Customer_ID As OutItemID, CT.Abbrev As OutItemName, B.Warehouse_No As ReceiveItemID, W.Warehouse_Na As ReceiveItemName, ");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            // Like GetShopCheckTable, this reports SaleAmount as BalanceAmount with a zero
            // NotTaxAmount.
            SB.AppendLine("        SaleAmount As BalanceAmount, CAST(0 AS Numeric(18,4)) As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            // Reads Customer_ID from Pureceipt, the header also used by the two Type 1 warehouse
            // branches. Type 3 with BillType 6 keeps these rows separate.
            SB.AppendLine("      LEFT JOIN Pureceipt B ON A.BillID = B.PureceiptID");
            SB.AppendLine("      LEFT JOIN Customer CT ON B.Customer_ID = CT.Customer_ID");
            SB.AppendLine("      LEFT JOIN Warehouse W ON B.Warehouse_No = W.Warehouse_No");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 3 AND A.BillType = 6 ");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);



            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }


        /// <summary>
        /// 取仓库损益
        /// </summary>
        /// <returns></returns>
        private string GetWareBalanceTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // Single-party rows: the warehouse fills the out side, and the receive columns are
            // empty strings.
            SB.AppendLine(" SELECT A.BillID, B.Warehouse_No As OutItemID, W.Warehouse_Na As OutItemName, '' As ReceiveItemID, '' As ReceiveItemName, ");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            // BalanceAmount and NotTaxAmount are both fixed at 0, so on these rows only the
            // quantity, the prices and the CostIO cost figures carry values.
            SB.AppendLine("        CAST(0 AS Numeric(18,4)) As BalanceAmount, CAST(0 AS Numeric(18,4)) As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            // Balance is keyed by BalanceID and shared with GetShopBalanceTable, which reads
            // Customer_ID instead of Warehouse_No. BillType 1 and 2 separate the two.
            SB.AppendLine("      LEFT JOIN Balance B ON A.BillID = B.BalanceID");
            SB.AppendLine("      LEFT JOIN Warehouse W ON B.Warehouse_No = W.Warehouse_No");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 4 AND A.BillType = 1 ");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            return tmpTableName;
        }

        /// <summary>
        /// 取店铺损益
        /// </summary>
        /// <returns></returns>
        private string GetShopBalanceTable()
        {
            StringBuilder SB = new StringBuilder();

            string tmpTableName = Generic.GetTmpTableName();

            SB.Length = 0;
            // The shop is the single party, resolved through Customer. The receive columns are
            // empty and the amounts are zero, as in GetWareBalanceTable.
            SB.AppendLine(" SELECT A.BillID, B.Customer_ID As OutItemID, CT.Abbrev As OutItemName, '' As ReceiveItemID, '' As ReceiveItemName, ");
            SB.AppendLine("        A.CostIODate, A.Goods_No, G.Goods_Name, ISNULL(A.Quantity,0) As Quantity, ISNULL(G.UnitPrice,0) As DpPrice, ");
            SB.AppendLine("        CAST(0 AS Numeric(18,4)) As BalanceAmount, CAST(0 AS Numeric(18,4)) As NotTaxAmount, P.CostPrice As PlanPrice,P.MaterialPrice,P.MachiningPrice, A.CostPrice, A.CostAmount");
            SB.AppendLine(" INTO " + tmpTableName);
            SB.AppendLine(" FROM CostIO A");
            SB.AppendLine("      LEFT JOIN Balance B ON A.BillID = B.BalanceID");
            SB.AppendLine("      LEFT JOIN Customer CT ON B.Customer_ID = CT.Customer_ID");
            SB.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
            SB.AppendLine("      LEFT JOIN vPlan P ON A.Goods_No = P.Goods_No");
            SB.AppendLine(" WHERE A.Type = 4 AND A.BillType = 2 ");
            SB.AppendLine("   AND A.CostAccountNo = @CostAccountNo");

            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate >= @BeginDate");
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) SB.AppendLine("   AND A.CostIODate < @EndDate");

            IDataParameter parameter = null;
            List<IDataParameter> paramList = new List<IDataParameter>();


            parameter = da.AddParameter("@CostAccountNo", DataAccess.DataType.Char);
            parameter.Value = this.costAccount;
            paramList.Add(parameter);

            parameter = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
            parameter.Value = this.beginDate.Date;
            if (this.beginDate != DateTime.MinValue && this.beginDate != DateTime.MaxValue) paramList.Add(parameter);

            parameter = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameter.Value = this.endDate.AddDays(1).Date;
            if (this.endDate != DateTime.MinValue && this.endDate != DateTime.MaxValue) paramList.Add(parameter);


            DataAccess.CommandStruct cmdDataStruct = new DataAccess.CommandStruct();
            cmdDataStruct.CommandText = SB.ToString();
            cmdDataStruct.CommandType = CommandType.Text;
            cmdDataStruct.Parameters = paramList.ToArray();
            da.ExecuteNonQuery(cmdDataStruct);

            // The returned table still exists after this call, and GetResult copies from it
            // straight away.
            return tmpTableName;
        }

        #endregion

        private string costAccount = null;            // 会计帐期
        /// <summary>
        /// Compared against fixed bill type names in GetResult. It stays null when OtherFilter has
        /// no BillType row, and the Contains call there then throws a NullReferenceException.
        /// </summary>
        private string billTypeName = null;            // 单据类型
        /// <summary>
        /// Holds default(DateTime), which equals DateTime.MinValue, when no value is supplied;
        /// MinValue is read as no lower bound.
        /// </summary>
        private DateTime beginDate;  // 开始日期
        /// <summary>
        /// Follows the same default rule as beginDate. When set, the branch queries keep rows dated
        /// before midnight at the end of this day.
        /// </summary>
        private DateTime endDate;    // 结束日期

        /// <summary>
        /// Set only through DsCondition. InitData reads its OtherFilter and OutItem tables.
        /// </summary>
        private DataSet _DsCondition = null;
        string _UserNo = null;

        string tbCustomerFilter = null;

        /// <summary>
        /// Built in InitData from the OutItem table. It supplies the select list, grouping and
        /// ordering for the final query in GetResult.
        /// </summary>
        private OutItemHelper outItemHelper = null;
        /// <summary>
        /// Created on first use by InitAccess. Every SQL statement in this class runs through it.
        /// </summary>
        private DataAccess da = null;

        private StringBuilder SB = new StringBuilder();
    }



}
