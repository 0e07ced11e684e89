/*
 * Builds stock tables in the database for a set of goods, broken down by customer or by warehouse,
 * with one row per key, Goods_No, ColorID and Long, plus size columns S1..Sn whose count comes
 * from Commons.GetSizeCount. Callers pass in the names of tables that hold goods IDs and customer
 * or warehouse IDs. The recalculation methods either copy rows from dated snapshot tables or call
 * stored procedures, choosing between a single set-based call and one call per ID depending on
 * which procedure parameters exist. The ForWay entry points first look for a set-based procedure
 * and otherwise fall back to the shared private worker with isOnWay set. The final table name is
 * returned through the ref resultTable argument, which the worker may replace with a new name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using Dorvitec.DB;
using Torvoza.Core;
using Torvoza.Common.Dal;
using CommandStruct = Dorvitec.DB.DataAccess.CommandStruct;
using DataType = Dorvitec.DB.DataAccess.DataType;
namespace Dorvitec.Business.ReportBusiness
{
    public class StockHelper
    {
        /// <summary>
        /// Every SQL statement this class builds runs through this object. Commands created with
        /// NewCommand are bound to its Connection, so all steps of one recalculation, including the
        /// temp tables they create and read, go through the connection that object holds.
        /// </summary>
        private DataAccess _sqlHelper;

        /// <summary>
        /// Creates a private DataAccess from a connection string. ManualConnection is set before
        /// the connection string is assigned, and both are set before any method can run SQL.
        /// </summary>
        public StockHelper(string connectionString)
        {
            _sqlHelper = new DataAccess();
            _sqlHelper.ManualConnection = true;
            _sqlHelper.ConnectionString = connectionString;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public StockHelper(DataAccess sqlHelper)
        {
            // Shares the caller's DataAccess. Every statement then runs on the connection and
            // state that object already has, and this class does not dispose it.
            _sqlHelper = sqlHelper;
        }

        /// <summary>
        /// 根据时间及往来单位ID集合重新计算品名对应的颜色及长度
        /// </summary>
        /// <param name="goodsTable">品名IDs临时表</param>
        /// <param name="goodsIDFieldName">品名ID临时表里的ID字段名 </param>
        private bool ReCalcStockByCustomer(string goodsTable, string goodsIDFieldName
            , string customerTable, string custIDFieldName, DateTime endDate, ref string resultTable,bool isOnWay)
        {
            // One StringBuilder is reused for every statement in this method. Each step resets it
            // with sb.Length = 0 before appending, so leftover text from the previous statement
            // never leaks into the next one.
            StringBuilder sb = new StringBuilder();
            // If the goods table or customer table name is null or empty, nothing is executed,
            // resultTable is left as it was, and false is returned. Any other input leads to true
            // once all steps finish.
            if (string.IsNullOrEmpty(goodsTable) == false && customerTable != null &&
                customerTable != "")
            {
                // A caller may pass the name of the table it wants filled. Only when that is null
                // or empty is a new name taken from Generic.GetTmpTableName. Either way a CREATE
                // TABLE runs next, so a name that already exists as a table would make that
                // statement fail.
                if (string.IsNullOrEmpty(resultTable) == true)
                {
                    resultTable = Generic.GetTmpTableName();
                }
 
                //先创建要返回的表
                sb.Length = 0;
                // Builds the raw result table before anything is inserted. For example, with
                // sizeCount = 3 the column list becomes Customer_ID, Goods_No, ColorID, Long, S1,
                // S2, S3, and every INSERT below must supply exactly that many columns in that
                // order.
                sb.AppendLine(string.Format("CREATE TABLE {0} (", resultTable));
                sb.AppendLine(string.Format("       Customer_ID varchar(50) NULL, "));
                sb.AppendLine(string.Format("       Goods_No varchar(50) NULL, "));
                sb.AppendLine(string.Format("       ColorID varchar(50) NULL, "));
                sb.AppendLine(string.Format("       Long varchar(50) NULL "));
                int sizeCount = Commons.GetSizeCount();
                for (int i = 1; i <= sizeCount; i++)
                {
                    sb.AppendLine(string.Format("   ,S{0} int NULL", i.ToString()));
                }
                sb.AppendLine(string.Format("               )"));
                _sqlHelper.ExecuteNonQuery(sb.ToString());


                #region 如果传入的是商品名称则取商品ID
                // The comparison ignores case, so a column named GOODS_NO or Goods_No is used in
                // place, and goodsTable is assumed to already have a Goods_No column. Any other
                // name, for example GoodsCode, is copied as DISTINCT GoodsCode AS Goods_No into a
                // new indexed table, and goodsTable then points at that copy. A null field name
                // throws here.
                if (goodsIDFieldName.ToLower() != "goods_no")
                {
                    string goodsTmpTable = Generic.GetTmpTableName();

                    sb.Length = 0;
                    sb.AppendLine(string.Format("SELECT DISTINCT {0} AS [Goods_No] INTO {1} FROM {2} "
                        , goodsIDFieldName, goodsTmpTable, goodsTable));

                    _sqlHelper.ExecuteNonQuery(sb.ToString());

                    _sqlHelper.ExecuteNonQuery(
                        string.Format("CREATE NONCLUSTERED INDEX [Goods_No] ON [{0}](Goods_No ASC) ON [PRIMARY]", goodsTmpTable));

                    goodsTable = goodsTmpTable;
                }
                #endregion

                #region 计算每种类型的库存
                // isTotal chooses how customers without a snapshot table are recalculated further
                // down. When it is true, one procedure call receives the whole remaining customer
                // table through @CustomerTable. When it is false, the procedure is called once per
                // customer with @Customer_ID. The flag is set only when
                // Generic.IsExistProcedureParameter returns true for the matching procedure name.
                bool isTotal = false;
                if (isOnWay)
                {
                    if (Generic.IsExistProcedureParameter("p_ReCalcStockByCustomerForWay", "@CustomerTable"))
                    {
                        isTotal = true;
                    }
                }
                else
                {
                    if (Generic.IsExistProcedureParameter("p_ReCalcStockByCustomer", "@CustomerTable"))
                    {
                        isTotal = true;
                    }
                }

                IDataParameter p = null;
                List<IDataParameter> listParam = new List<IDataParameter>();
                #endregion

                //临时表
                string singleResultTable = Generic.GetTmpTableName();

                //取所有往来单位 
                string customerTmpTable = Generic.GetTmpTableName();
                // The distinct customer IDs are copied into a work list named customerTmpTable.
                // Each customer served from a snapshot table is deleted from this list below, so
                // what remains afterwards is exactly the set that still needs the stored-procedure
                // path.
                sb.Length = 0;
                sb.AppendLine(string.Format("SELECT DISTINCT [{0}] AS [Customer_ID] INTO [{1}] FROM [{2}]"
                    , custIDFieldName, customerTmpTable, customerTable));
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                // Builds the size-column suffix that is appended to SELECT lists. With sizeCount =
                // 3 it is ",S1,S2,S3", which contains no braces, so passing it through
                // string.Format later leaves it unchanged.
                string fields = "";
                for (int i = 1; i <= sizeCount; i++)
                {
                    fields += ",S" + i.ToString();
                }

                #region 用循环进行增加汇总
                // 先求出品名下面的所有往来单位 
                sb.Length = 0;
                // Only customers that both have a row in the stock table (HCStock, or
                // HCStockForWay when on the way) dated exactly endDate and appear in the work list
                // are picked here. Listed customers with no row on that date are never selected,
                // so they stay in the work list for the procedure path.
                sb.AppendLine(" SELECT DISTINCT Customer_ID");
                sb.AppendLine(" FROM " + (isOnWay ? "HCStockForWay" : "HCStock") + " A");
                sb.AppendLine(" WHERE StockDate = '" + endDate.ToString("yyyy-MM-dd") + "'");
                sb.AppendLine("   AND EXISTS(SELECT 1 FROM [" + customerTmpTable + "] B WHERE A.Customer_ID = B.Customer_ID )");
                DataTable dtCustomer = _sqlHelper.ExecuteQueryDataTable(sb.ToString());

                foreach (DataRow dr in dtCustomer.Rows)
                {
                    string customerID = ConvertService.ConvertToString(dr["Customer_ID"]).Trim();

                    // Derives the per-customer snapshot table name as <stock table>#<endDate as
                    // yyyyMMdd>#<trimmed customer ID>. Because the ID is trimmed first, the name
                    // has no padding even when Customer_ID is stored with trailing spaces.
                    string tableName = string.Format("{0}#{1}#{2}"
                        , isOnWay ? "HCStockForWay" : "HCStock"
                        , endDate.ToString("yyyyMMdd"), customerID);

                    // Counts user tables in dbo with that exact name. Brackets are doubled for the
                    // bracketed identifier and quotes are doubled for the N'' literal, so an ID
                    // that contains either character still produces a valid lookup.
                    string sql = "SELECT COUNT(1) FROM dbo.sysobjects where id = object_id(N'[dbo].["
                        + tableName.Replace("]", "]]").Replace("'", "''") + "]') and OBJECTPROPERTY(id, N'IsUserTable') = 1";
                    int recordCount = ConvertService.ConvertToInt(_sqlHelper.ExecuteScalar(sql));
                    if (recordCount > 0)
                    {
                        //将往来单位库存插入返回表
                        sb.Length = 0;
                        // Copies the snapshot rows into the result table. The customer ID becomes
                        // a quoted literal in the first column, and the column order matches the
                        // CREATE TABLE above: key, Goods_No, ColorID, Long, then S1..Sn.
                        sb.AppendLine(string.Format("INSERT INTO {0} ", resultTable));
                        sb.AppendLine(string.Format("SELECT '{0}',A.Goods_No,ColorID,Long ", customerID.Replace("'", "''")));
                        sb.AppendLine(string.Format(fields, ""));
                        sb.AppendLine(string.Format("FROM [{0}] A ", tableName.Replace("]", "]]")));
                        // The inner join on the goods table restricts the copied rows to the
                        // requested goods. A snapshot row whose Goods_No is not in goodsTable is
                        // dropped, and a Goods_No listed twice in a goods table that was used
                        // as-is would copy that row twice. The grouping at the end sums such
                        // duplicates together.
                        sb.AppendLine(string.Format("INNER JOIN {0} B ON A.Goods_No=B.Goods_No  ", goodsTable));

                        string sql10 = sb.ToString();

                        // This insert goes through NewCommand instead of ExecuteNonQuery so its
                        // CommandTimeout can be raised to 3000 seconds, since the copy may be
                        // large. It runs on _sqlHelper.Connection like every other step.
                        System.Data.IDbCommand cmd = _sqlHelper.NewCommand(sql10, _sqlHelper.Connection);
                        cmd.CommandTimeout = 3000;
                        cmd.ExecuteNonQuery();

                        // Removes the customer that was just served from the work list. Without
                        // this delete, the procedure path below would recalculate the same
                        // customer again and its stock would be counted twice in the summed
                        // result.
                        _sqlHelper.ExecuteNonQuery("DELETE FROM [" + customerTmpTable + "] WHERE Customer_ID = '" + customerID.Replace("'", "''") + "'");
                    }
                }
                // The first customer list is released here, and the variable is then reused for
                // the remaining work-list rows read right after.
                dtCustomer.Clear();
                dtCustomer.Dispose();

                #endregion

                //如果还有不存在会计期间的数据则使用通用计算方式计算库存
                dtCustomer = _sqlHelper.ExecuteQueryDataTable("SELECT Customer_ID"
                   + " FROM [" + customerTmpTable + "]");

                // The customers still in the work list are those without a snapshot table on
                // endDate. Only they go to the stored procedures. When every customer was served
                // from a snapshot, no procedure is called.
                if (dtCustomer.Rows.Count > 0)
                {
                    if (isTotal)
                    {
                        //重新计算库存
                        listParam.Clear();
                        // Each parameter object is made with _sqlHelper.AddParameter and collected
                        // into listParam. The list is cleared first, so a parameter from an
                        // earlier call is never passed twice.
                        p = _sqlHelper.AddParameter("@DataTable", DataType.VarChar);
                        p.Value = singleResultTable;

                        listParam.Add(p);

                        p = _sqlHelper.AddParameter("@CustomerTable", DataType.VarChar);
                        p.Value = customerTmpTable;

                        listParam.Add(p);

                        p = _sqlHelper.AddParameter("@GoodsTable", DataType.VarChar);
                        p.Value = goodsTable;

                        listParam.Add(p);
                        p = _sqlHelper.AddParameter("@EndDate", DataType.VarChar);
                        // @EndDate is sent as a yyyy-MM-dd string of endDate.Date, so any time of
                        // day on endDate is ignored. The warehouse worker passes a Date value
                        // instead.
                        p.Value = endDate.Date.ToString("yyyy-MM-dd");

                        listParam.Add(p);

                        // @IsTotal = 0 is added only for the on-the-way procedure. The plain
                        // procedure receives four parameters.
                        if (isOnWay)
                        {
                            p = _sqlHelper.AddParameter("@IsTotal", DataType.Int);
                            p.Value = 0;

                            listParam.Add(p);
                        }


                        CommandStruct cs = new CommandStruct();
                        if (isOnWay)
                        {
                            cs.CommandText = "p_ReCalcStockByCustomerForWay";
                        }
                        else
                        {
                            cs.CommandText = "p_ReCalcStockByCustomer";
                        }
                        cs.Parameters = listParam.ToArray();
                        cs.CommandType = CommandType.StoredProcedure;
                        // The procedure is given singleResultTable as @DataTable. Its rows are
                        // read from that name immediately afterwards, so the procedure must leave
                        // a table of that name with Customer_ID, Goods_No, ColorID, Long and
                        // S1..Sn columns.
                        _sqlHelper.ExecuteNonQuery(cs);

                        //往返回集中插入数据
                        sb.Length = 0;
                        // Copies the procedure output into the result table and drops
                        // singleResultTable in the same batch. The copy keeps the procedure's own
                        // Customer_ID values instead of writing a literal.
                        sb.AppendLine(string.Format("INSERT INTO [{0}] ", resultTable));
                        sb.AppendLine(string.Format("SELECT Customer_ID,Goods_No,ColorID,Long " + fields, ""));
                        sb.AppendLine(string.Format("FROM [{0}] ", singleResultTable));
                        sb.AppendLine(string.Format("DROP TABLE [{0}] ", singleResultTable));

                        // The copy runs through NewCommand so it gets the same 3000-second timeout
                        // as the snapshot copies.
                        System.Data.IDbCommand cmd = _sqlHelper.NewCommand(sb.ToString(), _sqlHelper.Connection);
                        cmd.CommandTimeout = 3000;
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        //逐个重新计算所有往来单位
                        foreach (DataRow dr in dtCustomer.Rows)
                        {
                            // Per-customer fallback when the set-based parameter does not exist.
                            // Every iteration reuses the same singleResultTable name, so the DROP
                            // at the end of each batch is what lets the next iteration's procedure
                            // call start without that table.
                            string customerID = ConvertService.ConvertToString(dr["Customer_ID"]).Trim();
                            listParam.Clear();
                            p = _sqlHelper.AddParameter("@DataTable", DataType.VarChar);
                            p.Value = singleResultTable;

                            listParam.Add(p);
                            p = _sqlHelper.AddParameter("@Customer_ID", DataType.VarChar);
                            p.Value = customerID;

                            listParam.Add(p);

                            p = _sqlHelper.AddParameter("@GoodsTable", DataType.VarChar);
                            p.Value = goodsTable;

                            listParam.Add(p);

                            p = _sqlHelper.AddParameter("@EndDate", DataType.VarChar);
                            p.Value = endDate.Date.ToString("yyyy-MM-dd");

                            listParam.Add(p);

                            //重新计算库存

                            CommandStruct cs = new CommandStruct();
                            // Both the plain and on-the-way procedures receive the same four
                            // parameters here. Unlike the set-based call, this path never sends
                            // @IsTotal.
                            cs.CommandText = isOnWay ? "p_ReCalcStockByCustomerForWay" : "p_ReCalcStockByCustomer";
                            cs.Parameters = listParam.ToArray();
                            cs.CommandType = CommandType.StoredProcedure;
                            _sqlHelper.ExecuteNonQuery(cs);

                            //将往来单位库存插入返回表
                            sb.Length = 0;
                            // The customer ID is written as a literal with quotes doubled, because
                            // the output rows are tied to the customer that was just calculated
                            // rather than to a key column read from singleResultTable.
                            sb.AppendLine(string.Format("INSERT INTO [{0}] ", resultTable));
                            sb.AppendLine(string.Format("SELECT '{0}',Goods_No,ColorID,Long ", customerID.Replace("'", "''")));
                            sb.AppendLine(string.Format(fields, ""));
                            sb.AppendLine(string.Format("FROM [{0}] ", singleResultTable));
                            // The DROP runs after the INSERT in the same batch. If it were
                            // skipped, the next iteration's procedure would meet a table that
                            // already exists.
                            sb.AppendLine(string.Format("DROP TABLE [{0}] ", singleResultTable));

                            string sql = sb.ToString();
                            System.Data.IDbCommand cmd = _sqlHelper.NewCommand(sql, _sqlHelper.Connection);
                            cmd.CommandTimeout = 3000;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                //汇总结果
                string sumResultTable = Generic.GetTmpTableName();

                //汇总库存
                sb.Length = 0;
                // Collapses the raw rows into one row per Customer_Id, Goods_No, ColorId, Long
                // combination, storing the sums in a new table. For example, two rows for the same
                // key with S1 = 2 and S1 = NULL become a single row with S1 = 2, because isnull
                // turns NULL into 0 before summing.
                sb.AppendLine("select * into " + sumResultTable + " from (");
                sb.AppendLine("select Customer_Id,Goods_No,ColorId,Long");
                for (int i = 1; i <= sizeCount; i++)
                {
                    // Each summed size column is aliased back to its own name (S1, S2, ...). This
                    // keeps the grouped table's column names the same as the raw table's, so
                    // callers can read either one the same way.
                    sb.AppendLine(",sum(isnull(S" + (i).ToString() + ",0)) as 'S" + i.ToString() + "'");
                }
                sb.AppendLine("from " + resultTable);
                sb.AppendLine("group by Customer_Id,Goods_No,ColorId,Long");
                sb.AppendLine(") T");
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                // The caller's resultTable now holds the name of the grouped table instead of the
                // one it passed in. The raw table created at the start is not dropped in this
                // method.
                resultTable = sumResultTable;

                dtCustomer.Clear();
                dtCustomer.Dispose();

                sb.Length = 0;
                // Indexes on Customer_ID and Goods_No are built on the grouped table only after it
                // is complete, so the inserts above do not have to maintain them.
                sb.AppendFormat("CREATE INDEX [K_Customer_ID] ON [{0}]([Customer_ID] ASC)",
                    resultTable);
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                sb.AppendFormat("CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)",
                    resultTable);
                 _sqlHelper.ExecuteNonQuery(sb.ToString());

                return true;
            }
            else
            {
                // Reached only when the goods or customer table name is null or empty. No table is
                // created in that case.
                return false;
            }
            
        }

        /// <summary>
        /// 根据时间及往来单位ID集合重新计算品名对应的颜色及长度
        /// </summary>
        /// <param name="goodsTable">品名IDs临时表</param>
        /// <param name="goodsIDFieldName">品名ID临时表里的ID字段名 </param>
        public bool ReCalcStockByCustomer(string goodsTable, string goodsIDFieldName
            , string customerTable, string custIDFieldName, DateTime endDate, ref string resultTable)
        {
            // Plain, not on-the-way stock. The worker reads from HCStock, the HCStock#date#ID
            // snapshot tables and p_ReCalcStockByCustomer.
            return ReCalcStockByCustomer(goodsTable, goodsIDFieldName, customerTable, custIDFieldName, endDate, ref resultTable, false);
        }

        /// <summary>
        /// 根据时间及往来单位ID集合重新计算品名对应的颜色及长度（在途库存）
        /// </summary>
        /// <param name="goodsTable">品名IDs临时表</param>
        /// <param name="goodsIDFieldName">品名ID临时表里的ID字段名 </param>
        public bool ReCalcStockByCustomerForWay(string goodsTable, string goodsIDFieldName
            , string customerTable, string custIDFieldName, DateTime endDate, ref string resultTable)
        {
            // Tries a single set-based call to p_ReCalcStockByCustomerForWay first, and delegates
            // to the shared worker with isOnWay = true when that procedure lacks an @CustomerTable
            // parameter.
            StringBuilder sb = new StringBuilder();
            #region 如果存在单时间段统计的存储过程

            // Counts the procedure's parameters named @CustomerTable through sysobjects and
            // syscolumns. The result is 0 when the procedure or the parameter does not exist, and
            // 1 when it does.
            sb.AppendLine("SELECT Count(B.name) FROM sysobjects A");
            sb.AppendLine("INNER JOIN syscolumns B ON A.id=B.id");
            sb.AppendLine("WHERE OBJECTPROPERTY(A.id, N'IsProcedure') = 1");
            sb.AppendLine("AND A.id = object_id(N'p_ReCalcStockByCustomerForWay')");
            sb.AppendLine("AND B.name='@CustomerTable'");
            int paramCount = System.Convert.ToInt32(_sqlHelper.ExecuteScalar(sb.ToString()));
            // In this branch the method never creates resultTable itself. The name is only passed
            // to the procedure as @DataTable, so the procedure has to produce that table. No
            // grouping or indexing is done here either.
            if (paramCount == 1)
            {
                string goodsTmpTable = Generic.GetTmpTableName();
                string customerTmpTable = Generic.GetTmpTableName();
                sb.Length = 0;
                // Goods and customer IDs are copied without DISTINCT and without indexes into two
                // new tables renamed to Goods_No and Customer_ID. The copy happens even when the
                // source columns already have those names.
                sb.AppendLine(string.Format("SELECT {0} AS Goods_No INTO {1} FROM {2} "
                    , goodsIDFieldName, goodsTmpTable, goodsTable));
                sb.AppendLine(string.Format("SELECT {0} AS Customer_ID INTO {1} FROM {2} "
                        , custIDFieldName, customerTmpTable, customerTable));
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                if (string.IsNullOrEmpty(resultTable) == true)
                {
                    resultTable = Generic.GetTmpTableName();
                }
                sb.Length = 0;
                // The procedure is called as text with all values embedded as N'' literals.
                // @IsTotal is fixed at 0, the same as in the worker's on-the-way calls.
                sb.AppendLine("EXEC	[p_ReCalcStockByCustomerForWay]");
                sb.AppendLine("		@DataTable = N'" + resultTable + "',");
                sb.AppendLine("		@CustomerTable = N'" + customerTmpTable + "',");
                sb.AppendLine("		@GoodsTable = N'" + goodsTmpTable + "',");
                sb.AppendLine("     @EndDate=N'" + endDate.ToString("yyyy-MM-dd") + "',");
                sb.AppendLine("		@IsTotal=0");
                // Run through NewCommand to get the 3000-second timeout. The catalog check above
                // uses the default timeout.
                System.Data.IDbCommand cmd = _sqlHelper.NewCommand(sb.ToString(), _sqlHelper.Connection);
                cmd.CommandTimeout = 3000;
                cmd.ExecuteNonQuery();

                return true;
            }
            #endregion
            else
            {

                // This fallback still reads HCStockForWay and its snapshot tables, but it then
                // calls the procedure per customer, because the probe above found no
                // @CustomerTable parameter.
                return ReCalcStockByCustomer(goodsTable, goodsIDFieldName, customerTable, custIDFieldName, endDate, ref resultTable, true);
            }
        }


        /// <summary>
        /// 根据时间及仓库ID集合重新计算品名对应的颜色及长度
        /// </summary>
        /// <param name="goodsTable">品名IDs临时表</param>
        /// <param name="goodsIDFieldName">品名ID临时表里的ID字段名 </param>
        private bool ReCalcStockByWarehouse(string goodsTable, string goodsIDFieldName
            , string wareHouseTable, string wareHouseIDFieldName, DateTime endDate, ref string resultTable,bool isOnWay)
        {
            // Mirrors the customer worker with Warehouse_No as the key. It reads HStock or
            // HStockForWay and calls p_ReCalcStockByWareHouse or p_ReCalcStockByWareHouseForWay.
            // Unlike the customer worker, it does not index the final table.
            StringBuilder sb = new StringBuilder();
            // Returns false without running any SQL when the goods or warehouse table name is null
            // or empty.
            if (string.IsNullOrEmpty(goodsTable) == false && wareHouseTable != null &&
                wareHouseTable != "")
            {
                //按库存返回
                if (string.IsNullOrEmpty(resultTable) == true)
                {
                    resultTable = Generic.GetTmpTableName();
                }

                sb.Length = 0;
                // The first key column is spelled WareHouse_No here, while later statements use
                // Warehouse_No. The two still refer to the same column only if the database
                // compares identifiers case-insensitively.
                sb.AppendLine(string.Format("CREATE TABLE {0} (", resultTable));
                sb.AppendLine(string.Format("       WareHouse_No varchar(50) NULL, "));
                sb.AppendLine(string.Format("       Goods_No varchar(50) NULL, "));
                sb.AppendLine(string.Format("       ColorID varchar(50) NULL, "));
                sb.AppendLine(string.Format("       Long varchar(50) NULL "));

                int sizeCount = Commons.GetSizeCount();
                for (int i = 1; i <= sizeCount; i++)
                {
                    sb.AppendLine(string.Format("   ,S{0} int NULL", i.ToString()));
                }
                sb.AppendLine(string.Format("               )"));
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                #region 如果传入的是商品名称则取商品ID
                // Same goods-column normalization as in the customer worker. A field named
                // goods_no in any case uses goodsTable as-is. Any other field is copied as
                // DISTINCT into an indexed Goods_No table.
                if (goodsIDFieldName.ToLower() != "goods_no")
                {
                    string goodsTmpTable = Generic.GetTmpTableName();

                    sb.Length = 0;
                    sb.AppendLine(string.Format("SELECT DISTINCT {0} AS [Goods_No] INTO {1} FROM {2} "
                        , goodsIDFieldName, goodsTmpTable, goodsTable));

                    _sqlHelper.ExecuteNonQuery(sb.ToString());

                    _sqlHelper.ExecuteNonQuery(
                        string.Format("CREATE NONCLUSTERED INDEX [Goods_No] ON [{0}](Goods_No ASC) ON [PRIMARY]", goodsTmpTable));

                    goodsTable = goodsTmpTable;
                }
                #endregion
                //判断是否存在按仓库计算总库存的重载
                bool isTotal = false;
                // isTotal is true only when Generic.IsExistProcedureParameter returns true for
                // @WarehouseTable on the matching procedure. That flag decides between one batch
                // call and one call per warehouse below.
                if (isOnWay)
                {
                    if (Generic.IsExistProcedureParameter("p_ReCalcStockByWareHouseForWay", "@WarehouseTable"))
                    {
                        isTotal = true;
                    }
                }
                else
                {
                    if (Generic.IsExistProcedureParameter("p_ReCalcStockByWareHouse", "@WarehouseTable"))
                    {
                        isTotal = true;
                    }
                }

                //临时表
                string singleResultTable = Generic.GetTmpTableName();

                //先取得尺码数
                int sizeCount10 = Commons.GetSizeCount();

                // The distinct warehouse IDs copied into this table form the work list. Warehouses
                // served from snapshot tables are deleted from it, leaving the rest for the
                // procedures.
                string wareHouseTmpTable = Generic.GetTmpTableName();

                //取所有的仓库
                sb.Length = 0;
                sb.AppendLine(string.Format("SELECT DISTINCT [{0}] AS [Warehouse_No] INTO [{1}] FROM [{2}]"
                    , wareHouseIDFieldName, wareHouseTmpTable, wareHouseTable));

                _sqlHelper.ExecuteNonQuery(sb.ToString());

                IDataParameter p = null;
                List<IDataParameter> listParam = new List<IDataParameter>();

                string fields = "";
                // The size suffix here is built from sizeCount10 while the result table was
                // created from sizeCount. Both come from Commons.GetSizeCount, and the counts must
                // match for the INSERT column lists to line up.
                for (int i = 1; i <= sizeCount10; i++)
                {
                    fields += ",S" + i.ToString();
                }

                #region 用循环进行增加汇总

                // 先求出品名下面的所有仓库
                sb.Length = 0;
                // Only warehouses with a stock row dated exactly endDate are checked for snapshot
                // tables. All other listed warehouses stay in the work list.
                sb.AppendLine(" SELECT DISTINCT Warehouse_No");
                sb.AppendLine(" FROM " + (isOnWay ? "HStockForWay" : "HStock") + " A");
                sb.AppendLine(" WHERE StockDate = '" + endDate.ToString("yyyy-MM-dd") + "'");
                sb.AppendLine("   AND EXISTS(SELECT 1 FROM [" + wareHouseTmpTable + "] B WHERE A.Warehouse_No = B.Warehouse_No )");
                DataTable dtWarehouses = _sqlHelper.ExecuteQueryDataTable(sb.ToString());

                foreach (DataRow dr in dtWarehouses.Rows)
                {
                    string wareHouseID = ConvertService.ConvertToString(dr["Warehouse_No"]).Trim();

                    // 如果临时表存在
                    string tableName = string.Format("{0}#{1}#{2}"
                        , isOnWay ? "HStockForWay" : "HStock"
                        , endDate.ToString("yyyyMMdd"), wareHouseID);

                    // Checks for the dbo snapshot table <stock table>#<yyyyMMdd>#<trimmed
                    // warehouse ID>, escaping brackets and quotes the same way the customer worker
                    // does.
                    string sql = "SELECT COUNT(1) FROM dbo.sysobjects where id = object_id(N'[dbo].[" + tableName.Replace("]", "]]").Replace("'", "''") + "]') and OBJECTPROPERTY(id, N'IsUserTable') = 1";
                    int recordCount = ConvertService.ConvertToInt(_sqlHelper.ExecuteScalar(sql));
                    if (recordCount > 0)
                    {
                        //将仓库库存插入返回表
                        sb.Length = 0;
                        // Copies the snapshot rows for the requested goods, with the warehouse ID
                        // written as a literal in the first column.
                        sb.AppendLine(string.Format("INSERT INTO {0} ", resultTable));
                        sb.AppendLine(string.Format("SELECT '{0}',A.Goods_No,ColorID,Long ", wareHouseID.Replace("'", "''")));
                        sb.AppendLine(string.Format(fields, ""));
                        sb.AppendLine(string.Format("FROM [{0}] A ", tableName.Replace("]", "]]")));
                        sb.AppendLine(string.Format("INNER JOIN {0} B ON A.Goods_No=B.Goods_No  ", goodsTable));

                        string sql10 = sb.ToString();
                        System.Data.IDbCommand cmd = _sqlHelper.NewCommand(sql10, _sqlHelper.Connection);
                        cmd.CommandTimeout = 3000;
                        cmd.ExecuteNonQuery();

                        // Removing the served warehouse keeps it out of the procedure pass, so its
                        // stock is not added a second time.
                        _sqlHelper.ExecuteNonQuery("DELETE FROM [" + wareHouseTmpTable + "] WHERE Warehouse_No = '" + wareHouseID.Replace("'", "''") + "'");
                    }
                }
                dtWarehouses.Clear();
                dtWarehouses.Dispose();

                #endregion

                //重取仓库
                dtWarehouses = _sqlHelper.ExecuteQueryDataTable("SELECT Warehouse_No"
                    + " FROM [" + wareHouseTmpTable + "]");
                // Only warehouses without a snapshot table on endDate reach the procedure calls.
                if (dtWarehouses.Rows.Count > 0)
                {
                    if (isTotal)
                    {
                        listParam.Clear();
                        p = _sqlHelper.AddParameter("@DataTable", DataType.VarChar);
                        p.Value = singleResultTable;

                        listParam.Add(p);
                        p = _sqlHelper.AddParameter("@WareHouse_No", DataType.VarChar);
                        // In the set-based call @WareHouse_No is sent as an empty string, and the
                        // warehouses are passed through @WarehouseTable instead.
                        p.Value = string.Empty;

                        listParam.Add(p);

                        p = _sqlHelper.AddParameter("@WarehouseTable", DataType.VarChar);
                        p.Value = wareHouseTmpTable;

                        listParam.Add(p);

                        p = _sqlHelper.AddParameter("@GoodsTable", DataType.VarChar);
                        p.Value = goodsTable;

                        listParam.Add(p);
                        // Unlike the customer worker, @EndDate is sent as a Date parameter holding
                        // endDate.Date, not as a formatted string.
                        p = _sqlHelper.AddParameter("@EndDate", DataType.Date);
                        p.Value = endDate.Date;

                        listParam.Add(p);

                        if (isOnWay)
                        {
                            p = _sqlHelper.AddParameter("@IsTotal", DataType.Int);
                            p.Value = 0;

                            listParam.Add(p);
                        }

                        //重新计算库存

                        CommandStruct cs = new CommandStruct();
                        cs.CommandText = isOnWay ? "p_ReCalcStockByWareHouseForWay" : "p_ReCalcStockByWareHouse";
                        cs.Parameters = listParam.ToArray();
                        cs.CommandType = CommandType.StoredProcedure;
                        // The procedure writes into singleResultTable. That table's Warehouse_No
                        // column is copied as it stands into the result table.
                        _sqlHelper.ExecuteNonQuery(cs);

                        //往返回集中插入数据
                        sb.Length = 0;
                        sb.AppendLine(string.Format("INSERT INTO [{0}] ", resultTable));
                        sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No,ColorID,Long " + fields, ""));
                        sb.AppendLine(string.Format("FROM [{0}] ", singleResultTable));
                        sb.AppendLine(string.Format("DROP TABLE [{0}] ", singleResultTable));

                        // This copy-and-drop goes through ExecuteNonQuery, so it does not get the
                        // 3000-second timeout that the customer worker sets on the same step.
                        _sqlHelper.ExecuteNonQuery(sb.ToString());
                    }
                    else
                    {
                        //逐个重新计算所有仓库
                        foreach (DataRow dr in dtWarehouses.Rows)
                        {
                            // Per-warehouse fallback. The shared singleResultTable name is dropped
                            // at the end of each iteration, so every call starts without it.
                            string wareHouseID = ConvertService.ConvertToString(dr["Warehouse_No"]).Trim();
                            listParam.Clear();
                            p = _sqlHelper.AddParameter("@DataTable", DataType.VarChar);
                            p.Value = singleResultTable;

                            listParam.Add(p);
                            p = _sqlHelper.AddParameter("@WareHouse_No", DataType.VarChar);
                            p.Value = wareHouseID;

                            listParam.Add(p);

                            p = _sqlHelper.AddParameter("@GoodsTable", DataType.VarChar);
                            p.Value = goodsTable;

                            listParam.Add(p);

                            p = _sqlHelper.AddParameter("@EndDate", DataType.Date);
                            p.Value = endDate.Date;

                            listParam.Add(p);

                            //重新计算库存
                            CommandStruct cs = new CommandStruct();
                            cs.CommandText = isOnWay ? "p_ReCalcStockByWareHouseForWay" : "p_ReCalcStockByWareHouse";
                            cs.Parameters = listParam.ToArray();
                            cs.CommandType = CommandType.StoredProcedure;
                            _sqlHelper.ExecuteNonQuery(cs);

                            //将仓库库存插入返回表
                            sb.Length = 0;
                            sb.AppendLine(string.Format("INSERT INTO [{0}] ", resultTable));
                            sb.AppendLine(string.Format("SELECT '{0}',Goods_No,ColorID,Long ", wareHouseID.Replace("'", "''")));
                            sb.AppendLine(string.Format(fields, ""));
                            sb.AppendLine(string.Format("FROM [{0}] ", singleResultTable));
                            sb.AppendLine(string.Format("DROP TABLE [{0}] ", singleResultTable));

                            // Writes this warehouse's rows with its ID as a literal, then drops
                            // the per-call table in the same batch.
                            _sqlHelper.ExecuteNonQuery(sb.ToString());
                        }
                    }
                }

                //汇总结果
                string sumResultTable = Generic.GetTmpTableName();

                //汇总库存
                sb.Length = 0;
                // Sums S1..Sn per Warehouse_No, Goods_No, ColorId, Long with NULL counted as 0,
                // which merges rows that came from both the snapshot and the procedure paths.
                sb.AppendLine("select * into " + sumResultTable + " from (");
                sb.AppendLine("select Warehouse_No,Goods_No,ColorId,Long");
                for (int i = 1; i <= sizeCount10; i++)
                {
                    sb.AppendLine(",sum(isnull(S" + (i).ToString() + ",0)) as 'S" + i.ToString() + "'");
                }
                sb.AppendLine("from " + resultTable);
                sb.AppendLine("group by Warehouse_No,Goods_No,ColorId,Long");
                sb.AppendLine(") T");
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                // The caller receives the grouped table's name. The raw table is left in place.
                resultTable = sumResultTable;

                dtWarehouses.Clear();
                dtWarehouses.Dispose();

                // Unlike the customer worker, no indexes are created on the returned table.
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// 根据时间及仓库ID集合重新计算品名对应的颜色及长度
        /// </summary>
        /// <param name="goodsTable">品名IDs临时表</param>
        /// <param name="goodsIDFieldName">品名ID临时表里的ID字段名 </param>
        public bool ReCalcStockByWarehouse(string goodsTable, string goodsIDFieldName
            , string wareHouseTable, string wareHouseIDFieldName, DateTime endDate, ref string resultTable)
        {
            // Plain, not on-the-way stock, reading HStock, its snapshot tables and
            // p_ReCalcStockByWareHouse.
            return ReCalcStockByWarehouse(goodsTable, goodsIDFieldName, wareHouseTable, wareHouseIDFieldName, endDate, ref resultTable, false);
        }

        /// <summary>
        /// 根据时间及仓库ID集合重新计算品名对应的颜色及长度（在途库存）
        /// </summary>
        /// <param name="goodsTable">品名IDs临时表</param>
        /// <param name="goodsIDFieldName">品名ID临时表里的ID字段名 </param>
        public bool ReCalcStockByWarehouseForWay(string goodsTable, string goodsIDFieldName
            , string wareHouseTable, string wareHouseIDFieldName, DateTime endDate, ref string resultTable)
        {
            // Uses one set-based call when p_ReCalcStockByWarehouseForWay has a @WarehouseTable
            // parameter, and otherwise falls back to the worker with isOnWay = true.
            StringBuilder sb = new StringBuilder();
            #region 如果存在单时间段统计的存储过程

            // Counts the @WarehouseTable parameter on the procedure through the system catalog.
            // The result is 1 only when both the procedure and the parameter exist.
            sb.AppendLine("SELECT Count(B.name) FROM sysobjects A");
            sb.AppendLine("INNER JOIN syscolumns B ON A.id=B.id");
            sb.AppendLine("WHERE OBJECTPROPERTY(A.id, N'IsProcedure') = 1");
            sb.AppendLine("AND A.id = object_id(N'p_ReCalcStockByWarehouseForWay')");
            sb.AppendLine("AND B.name='@WarehouseTable'");
            int paramCount = System.Convert.ToInt32(_sqlHelper.ExecuteScalar(sb.ToString()));
            if (paramCount == 1)
            {
                string goodsTmpTable = Generic.GetTmpTableName();
                string wareHouseTmpTable = Generic.GetTmpTableName();
                sb.Length = 0;
                // The two copies, their clustered indexes and the EXEC are collected into one
                // batch. resultTable is chosen before the EXEC line is appended, so a generated
                // name already appears in the batch text.
                sb.AppendLine(string.Format("SELECT {0} AS Goods_No INTO {1} FROM {2} "
                    , goodsIDFieldName, goodsTmpTable, goodsTable));
                sb.AppendLine(string.Format("SELECT {0} AS Warehouse_No INTO {1} FROM {2} "
                        , wareHouseIDFieldName, wareHouseTmpTable, wareHouseTable));
                // Each index is named I_ followed by its table name, giving the goods copy and the
                // warehouse copy distinct index names.
                sb.AppendLine(string.Format("CREATE CLUSTERED INDEX [I_{0}] ON [{0}] (Goods_No ASC)"
                    , goodsTmpTable));
                sb.AppendLine(string.Format("CREATE CLUSTERED INDEX [I_{0}] ON [{0}] (Warehouse_No ASC)"
                    , wareHouseTmpTable));

                if (string.IsNullOrEmpty(resultTable) == true)
                {
                    resultTable = Generic.GetTmpTableName();
                }
                // The procedure is expected to create resultTable itself. This method neither
                // creates, groups nor indexes it.
                sb.AppendLine("EXEC	[p_ReCalcStockByWarehouseForWay]");
                sb.AppendLine("		@DataTable = N'" + resultTable + "',");
                sb.AppendLine("		@WarehouseTable = N'" + wareHouseTmpTable + "',");
                sb.AppendLine("		@GoodsTable = N'" + goodsTmpTable + "',");
                sb.AppendLine("     @EndDate=N'" + endDate.ToString("yyyy-MM-dd") + "',");
                sb.AppendLine("		@IsTotal=0");
                // The whole batch runs through ExecuteNonQuery with the default timeout, unlike
                // the customer version, which raises the timeout for its EXEC.
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                return true;
            }
            #endregion
            else
            {
                // The fallback reads HStockForWay snapshot tables and calls the on-the-way
                // procedure once per remaining warehouse.
                return ReCalcStockByWarehouse(goodsTable, goodsIDFieldName, wareHouseTable, wareHouseIDFieldName, endDate, ref resultTable, true);
            }
        }

        /// <summary>
        /// 根据仓库ID集合重新计算品名对应的颜色及长度（只计算可用库存）
        /// </summary>
        /// <param name="goodsTable">品名IDs临时表</param>
        /// <param name="goodsIDFieldName">品名ID临时表里的ID字段名 </param>
        public bool ReCalcUsableStockByWarehouse(string goodsTable, string goodsIDFieldName
            , string wareHouseTable, string wareHouseIDFieldName, ref string resultTable)
        {
            // Fills a table with usable stock per warehouse, Goods_No, ColorID and Long from
            // p_GetUsableStock, with no date involved. It returns false without running SQL when
            // the goods or warehouse table name is empty.
            StringBuilder sb = new StringBuilder();
            if (string.IsNullOrEmpty(goodsTable) == false && wareHouseTable != null &&
                wareHouseTable != "")
            {
                //按库存返回
                if (string.IsNullOrEmpty(resultTable) == true)
                {
                    resultTable = Generic.GetTmpTableName();
                }
                // The size count is read once and used both for the CREATE TABLE and for the
                // INSERT column lists, so the two always agree in this method.
                int sizeCount = Commons.GetSizeCount();

                sb.Length = 0;
                sb.AppendLine(string.Format("CREATE TABLE {0} (", resultTable));
                sb.AppendLine(string.Format("       WareHouse_No varchar(50) NULL, "));
                sb.AppendLine(string.Format("       Goods_No varchar(50) NULL, "));
                sb.AppendLine(string.Format("       ColorID varchar(50) NULL, "));
                sb.AppendLine(string.Format("       Long varchar(50) NULL "));
                for (int i = 1; i <= sizeCount; i++)
                {
                    sb.AppendLine(string.Format("   ,S{0} int NULL", i.ToString()));
                }
                sb.AppendLine(string.Format("               )"));
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                #region 如果传入的是商品名称则取商品ID
                // Same goods-field normalization as above, except that the copied goods table gets
                // no index here.
                if (goodsIDFieldName.ToLower() != "goods_no")
                {
                    string goodsTmpTable = Generic.GetTmpTableName();

                    sb.Length = 0;
                    sb.AppendLine(string.Format("SELECT DISTINCT {0} AS [Goods_No] INTO {1} FROM {2} "
                        , goodsIDFieldName, goodsTmpTable, goodsTable));

                    _sqlHelper.ExecuteNonQuery(sb.ToString());

                    goodsTable = goodsTmpTable;
                }
                #endregion

                //判断是否存在按仓库计算总库存的重载
                bool isTotal = Generic.IsExistProcedureParameter("p_GetUsableStock", "@WarehouseTable");

                //如果存在按仓库ID集合的存储过程参数，则直接将参数传进去
                if (isTotal)
                {
                    // Set-based path. The procedure writes into sumResultTable, whose rows are
                    // then copied into resultTable, and sumResultTable is dropped in the same
                    // batch.
                    string sumResultTable = Generic.GetTmpTableName();
                    // When the warehouse column is not already named warehouse_no (in any case), a
                    // DISTINCT copy renamed to Warehouse_No is made, so the procedure can read a
                    // column by that name.
                    if (wareHouseIDFieldName.ToLower() != "warehouse_no")
                    {
                        string wareHouseTmpTable = Generic.GetTmpTableName();

                        sb.Length = 0;
                        sb.AppendLine(string.Format("SELECT DISTINCT {0} AS [Warehouse_No] INTO {1} FROM {2} "
                            , wareHouseIDFieldName, wareHouseTmpTable, wareHouseTable));

                        _sqlHelper.ExecuteNonQuery(sb.ToString());

                        wareHouseTable = wareHouseTmpTable;
                    }

                    //重新计算库存
                    sb.Length = 0;
                    // The procedure call and the copy are sent as one text batch. Table names are
                    // embedded as quoted literals, and @Goods_No and @SpID are sent as empty
                    // strings.
                    sb.AppendLine(string.Format("EXECUTE p_GetUsableStock "));
                    sb.AppendLine(string.Format("   @DataTable ='{0}'", sumResultTable));
                    sb.AppendLine(string.Format("   ,@WarehouseTable= '{0}'", wareHouseTable));
                    sb.AppendLine(string.Format("   ,@GoodsTable = '{0}'", goodsTable));
                    sb.AppendLine(string.Format("   ,@Goods_No = ''", ""));
                    sb.AppendLine(string.Format("   ,@SpID = ''", ""));
                    sb.AppendLine(string.Format("   ,@IsTotal = 0", ""));
                    sb.AppendLine(string.Format("INSERT INTO [{0}] ", resultTable));
                    // This format string has no placeholder, so the "{0}" argument is ignored and
                    // the line is appended unchanged.
                    sb.AppendLine(string.Format("SELECT Warehouse_No,Goods_No,ColorID,Long ", "{0}"));
                    for (int i = 1; i <= sizeCount; i++)
                    {
                        sb.AppendLine(string.Format(",S{0}", i.ToString()));
                    }
                    //往返回集中插入数据
                    sb.AppendLine(string.Format("FROM [{0}] ", sumResultTable));
                    sb.AppendLine(string.Format("DROP TABLE [{0}] ", sumResultTable));


                    // No grouping happens on this path. resultTable keeps the name the caller
                    // passed in, or the generated one.
                    _sqlHelper.ExecuteNonQuery(sb.ToString());
                }
                //否则通过循环的方式依次汇总
                else
                {
                    //先取得所有仓库
                    sb.Length = 0;
                    // The loop path reads the distinct warehouse IDs, aliased as ID, straight from
                    // the caller's table under its original column name.
                    sb.AppendLine(string.Format("SELECT DISTINCT {0} AS [ID] FROM {1}"
                        , wareHouseIDFieldName, wareHouseTable));
                    DataTable dtWarehouses = _sqlHelper.ExecuteQueryDataTable(sb.ToString());

                    //汇总结果
                    string tmpResultTable = Generic.GetTmpTableName();

                    //重新计算库存
                    sb.Length = 0;
                    // Builds one SQL template for all warehouses. Each string.Format("...'{0}'",
                    // "{0}") writes a literal {0} into the text, so the finished template still
                    // has placeholders that are filled with the warehouse ID in the loop below.
                    sb.AppendLine(string.Format("EXECUTE p_GetUsableStock "));
                    sb.AppendLine(string.Format("   @DataTable ='{0}'", tmpResultTable));
                    // The warehouse ID is substituted here and again in the SELECT literal below.
                    // Both positions use the same {0}, so a single string.Format fills both.
                    sb.AppendLine(string.Format("   ,@WareHouse_No = '{0}'", "{0}"));
                    sb.AppendLine(string.Format("   ,@GoodsTable = '{0}'", goodsTable));
                    sb.AppendLine(string.Format("   ,@Goods_No = ''", ""));
                    sb.AppendLine(string.Format("   ,@SpID = ''", ""));
                    sb.AppendLine(string.Format("INSERT INTO [{0}] ", resultTable));
                    sb.AppendLine(string.Format("SELECT '{0}',Goods_No,ColorID,Long ", "{0}"));
                    for (int i = 1; i <= sizeCount; i++)
                    {
                        sb.AppendLine(string.Format(",S{0}", i.ToString()));
                    }
                    //往返回集中插入数据
                    sb.AppendLine(string.Format("FROM [{0}] ", tmpResultTable));
                    sb.AppendLine(string.Format("DROP TABLE [{0}] ", tmpResultTable));
                    foreach (DataRow dr in dtWarehouses.Rows)
                    {
                        // For each warehouse the template is formatted with the ID, quotes
                        // doubled, and run as one batch: the procedure call, the copy into
                        // resultTable, then the DROP of tmpResultTable. The drop clears the shared
                        // name before the next warehouse.
                        _sqlHelper.ExecuteNonQuery(string.Format(sb.ToString(), dr["ID"].ToString().Replace("'", "''")));
                    }
                    dtWarehouses.Dispose();
                }


                // Indexes are added after both paths have finished filling resultTable. Here
                // resultTable is the same table that was created at the start of this method.
                sb.Length = 0;
                sb.AppendFormat("CREATE INDEX [K_WareHouse_No] ON [{0}]([WareHouse_No] ASC)",
                    resultTable);
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                sb.AppendFormat("CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)",
                    resultTable);
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// 根据往来单位ID集合重新计算品名对应的颜色及长度
        /// </summary>
        /// <param name="goodsTable">品名IDs临时表</param>
        /// <param name="goodsIDFieldName">品名ID临时表里的ID字段名 </param>
        public bool ReCalcStockByCustomerForWay(string goodsTable, string goodsIDFieldName
            , string customerTable, string custIDFieldName, DateTime beginDate, DateTime endDate, ref string resultTable)
        {
            // Date-range variant. When p_ReCalcStockByCustomerForWay has @CustomerTable, it sends
            // both @StartDate and @EndDate; otherwise it falls back to the worker, which uses only
            // endDate.
            StringBuilder sb = new StringBuilder();
            #region 如果存在单时间段统计的存储过程

            sb.AppendLine("SELECT Count(B.name) FROM sysobjects A");
            sb.AppendLine("INNER JOIN syscolumns B ON A.id=B.id");
            sb.AppendLine("WHERE OBJECTPROPERTY(A.id, N'IsProcedure') = 1");
            sb.AppendLine("AND A.id = object_id(N'p_ReCalcStockByCustomerForWay')");
            sb.AppendLine("AND B.name='@CustomerTable'");
            // The same catalog probe as the single-date ForWay method. A count of 1 means the
            // @CustomerTable parameter exists.
            int paramCount = System.Convert.ToInt32(_sqlHelper.ExecuteScalar(sb.ToString()));
            if (paramCount == 1)
            {
                string goodsTmpTable = Generic.GetTmpTableName();
                string customerTmpTable = Generic.GetTmpTableName();
                sb.Length = 0;
                // Goods and customer IDs are copied without DISTINCT into new tables, with their
                // columns renamed to Goods_No and Customer_ID.
                sb.AppendLine(string.Format("SELECT {0} AS Goods_No INTO {1} FROM {2} "
                    , goodsIDFieldName, goodsTmpTable, goodsTable));
                sb.AppendLine(string.Format("SELECT {0} AS Customer_ID INTO {1} FROM {2} "
                        , custIDFieldName, customerTmpTable, customerTable));
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                if (string.IsNullOrEmpty(resultTable) == true)
                {
                    resultTable = Generic.GetTmpTableName();
                }
                sb.Length = 0;
                sb.AppendLine("EXEC	[p_ReCalcStockByCustomerForWay]");
                sb.AppendLine("		@DataTable = N'" + resultTable + "',");
                sb.AppendLine("		@CustomerTable = N'" + customerTmpTable + "',");
                sb.AppendLine("		@GoodsTable = N'" + goodsTmpTable + "',");
                // beginDate is used only on this path, formatted as yyyy-MM-dd for @StartDate.
                sb.AppendLine("     @StartDate=N'" + beginDate.ToString("yyyy-MM-dd") + "',");
                sb.AppendLine("     @EndDate=N'" + endDate.ToString("yyyy-MM-dd") + "',");
                sb.AppendLine("		@IsTotal=0");
                System.Data.IDbCommand cmd = _sqlHelper.NewCommand(sb.ToString(), _sqlHelper.Connection);
                cmd.CommandTimeout = 3000;
                cmd.ExecuteNonQuery();

                return true;
            }
            #endregion
            else
            {

                // The fallback passes only endDate, so beginDate has no effect on the result in
                // that case.
                return ReCalcStockByCustomer(goodsTable, goodsIDFieldName, customerTable, custIDFieldName, endDate, ref resultTable, true);
            }
        }

        /// <summary>
        /// 根据往来单位ID集合重新计算品名对应的颜色及长度（只计算可用库存）
        /// </summary>
        /// <param name="goodsTable">品名IDs临时表</param>
        /// <param name="goodsIDFieldName">品名ID临时表里的ID字段名 </param>
        public bool ReCalcUsableStockByCustomer(string goodsTable, string goodsIDFieldName
            , string customerTable, string customerIDFieldName, ref string resultTable)
        {
            // Customer counterpart of ReCalcUsableStockByWarehouse, using
            // p_GetUsableStockByCustomer. It returns false without running SQL when the goods or
            // customer table name is empty.
            StringBuilder sb = new StringBuilder();
            if (string.IsNullOrEmpty(goodsTable) == false && customerTable != null &&
                customerTable != "")
            {
                //按库存返回
                if (string.IsNullOrEmpty(resultTable) == true)
                {
                    resultTable = Generic.GetTmpTableName();
                }

                int sizeCount = Commons.GetSizeCount();

                sb.Length = 0;
                sb.AppendLine(string.Format("CREATE TABLE {0} (", resultTable));
                sb.AppendLine(string.Format("       Customer_ID varchar(50) NULL, "));
                sb.AppendLine(string.Format("       Goods_No varchar(50) NULL, "));
                sb.AppendLine(string.Format("       ColorID varchar(50) NULL, "));
                sb.AppendLine(string.Format("       Long varchar(50) NULL "));
                for (int i = 1; i <= sizeCount; i++)
                {
                    sb.AppendLine(string.Format("   ,S{0} int NULL", i.ToString()));
                }
                sb.AppendLine(string.Format("               )"));
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                #region 如果传入的是商品名称则取商品ID
                if (goodsIDFieldName.ToLower() != "goods_no")
                {
                    string goodsTmpTable = Generic.GetTmpTableName();

                    sb.Length = 0;
                    sb.AppendLine(string.Format("SELECT DISTINCT {0} AS [Goods_No] INTO {1} FROM {2} "
                        , goodsIDFieldName, goodsTmpTable, goodsTable));

                    _sqlHelper.ExecuteNonQuery(sb.ToString());

                    goodsTable = goodsTmpTable;
                }
                #endregion

                //判断是否存在按往来单位计算总库存的重载
                bool isTotal = Generic.IsExistProcedureParameter("p_GetUsableStockByCustomer", "@CustomerTable");

                //如果存在按往来单位ID集合的存储过程参数，则直接将参数传进去
                if (isTotal)
                {
                    // Set-based path. The procedure output in sumResultTable is copied into
                    // resultTable and then dropped, all in one batch.
                    string sumResultTable = Generic.GetTmpTableName();

                    // A customer column not already named customer_id (in any case) is copied as
                    // DISTINCT into a new table renamed to Customer_ID before it is passed to the
                    // procedure.
                    if (customerIDFieldName.ToLower() != "customer_id")
                    {
                        string customerTmpTable = Generic.GetTmpTableName();

                        sb.Length = 0;
                        sb.AppendLine(string.Format("SELECT DISTINCT {0} AS [Customer_ID] INTO {1} FROM {2} "
                            , customerIDFieldName, customerTmpTable, customerTable));

                        _sqlHelper.ExecuteNonQuery(sb.ToString());

                        customerTable = customerTmpTable;
                    }
                    //重新计算库存
                    sb.Length = 0;
                    // This customer procedure receives @Goods_No as an empty string and, unlike
                    // the warehouse call, no @SpID or @IsTotal.
                    sb.AppendLine(string.Format("EXECUTE p_GetUsableStockByCustomer "));
                    sb.AppendLine(string.Format("    @DataTable ='{0}'", sumResultTable));
                    sb.AppendLine(string.Format("   ,@CustomerTable = '{0}'", customerTable));
                    sb.AppendLine(string.Format("   ,@GoodsTable = '{0}'", goodsTable));
                    sb.AppendLine(string.Format("   ,@Goods_No = ''", ""));

                    sb.AppendLine(string.Format("INSERT INTO [{0}] ", resultTable));
                    sb.AppendLine(string.Format("SELECT Customer_ID,Goods_No,ColorID,Long ", "{0}"));
                    for (int i = 1; i <= sizeCount; i++)
                    {
                        sb.AppendLine(string.Format(",S{0}", i.ToString()));
                    }
                    //往返回集中插入数据
                    sb.AppendLine(string.Format("FROM [{0}] ", sumResultTable));
                    sb.AppendLine(string.Format("DROP TABLE [{0}] ", sumResultTable));


                    _sqlHelper.ExecuteNonQuery(sb.ToString());
                }
                //否则通过循环的方式依次汇总
                else
                {
                    //先取得所有往来单位　
                    sb.Length = 0;
                    // Distinct customer IDs are read from the caller's table, aliased as ID, to
                    // drive the per-customer loop.
                    sb.AppendLine(string.Format("SELECT DISTINCT {0} AS [ID] FROM {1}"
                        , customerIDFieldName, customerTable));
                    DataTable dtCustomers = _sqlHelper.ExecuteQueryDataTable(sb.ToString());

                    //汇总结果
                    string tmpResultTable = Generic.GetTmpTableName();

                    //重新计算库存
                    sb.Length = 0;
                    // Template with a literal {0} for @Customer_ID and for the first SELECT
                    // column. It is formatted once per customer in the loop below.
                    sb.AppendLine(string.Format("EXECUTE p_GetUsableStockByCustomer "));
                    sb.AppendLine(string.Format("    @DataTable ='{0}'", tmpResultTable));
                    sb.AppendLine(string.Format("   ,@Customer_ID = '{0}'", "{0}"));
                    sb.AppendLine(string.Format("   ,@GoodsTable = '{0}'", goodsTable));
                    sb.AppendLine(string.Format("   ,@Goods_No = ''", ""));
                    sb.AppendLine(string.Format("INSERT INTO [{0}] ", resultTable));
                    sb.AppendLine(string.Format("SELECT '{0}',Goods_No,ColorID,Long ", "{0}"));
                    for (int i = 1; i <= sizeCount; i++)
                    {
                        sb.AppendLine(string.Format(",S{0}", i.ToString()));
                    }
                    //往返回集中插入数据
                    sb.AppendLine(string.Format("FROM [{0}] ", tmpResultTable));
                    sb.AppendLine(string.Format("DROP TABLE [{0}] ", tmpResultTable));

                    foreach (DataRow dr in dtCustomers.Rows)
                    {
                        // Each customer's batch runs the procedure into tmpResultTable, copies the
                        // rows into resultTable tagged with that customer ID, and drops
                        // tmpResultTable so the next iteration can reuse the name.
                        _sqlHelper.ExecuteNonQuery(string.Format(sb.ToString(), dr["ID"].ToString().Replace("'", "''")));
                    }
                    dtCustomers.Dispose();
                }


                // Indexes on Customer_ID and Goods_No are built on resultTable once both paths
                // have filled it. The table is not regrouped, so it keeps whatever rows the
                // procedure returned.
                sb.Length = 0;
                sb.AppendFormat("CREATE INDEX [K_Customer_ID] ON [{0}]([Customer_ID] ASC)",
                    resultTable);
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                sb.AppendFormat("CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)",
                    resultTable);
                _sqlHelper.ExecuteNonQuery(sb.ToString());

                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// 获取可用库存临时表
        /// </summary>
        /// <param name="warehouse_No">仓库ID</param>
        /// <param name="goodsTable">品名IDs临时表</param>
        /// <returns>可用库存临时表名</returns>
        public string GetUsableStockTable(string warehouse_No, string goodsTable)
        { 
            // The table name is generated here but the table itself is not created in this method.
            // p_GetUsableStock is expected to create it from the @DataTable name.
            string resultTable = Generic.GetTmpTableName();
            
            List<IDataParameter> listParam = new List<IDataParameter>();
            IDataParameter p = _sqlHelper.AddParameter("@Warehouse_No", DataType.VarChar);
            p.Value = warehouse_No;

            listParam.Add(p);
            p = _sqlHelper.AddParameter("@Goods_No", DataType.VarChar);
            p.Value = string.Empty;

            listParam.Add(p);
            p = _sqlHelper.AddParameter("@GoodsTable", DataType.VarChar);
            p.Value = goodsTable;

            listParam.Add(p);

            // @SpID is sent as an int 0 here, while the text batches above send @SpID = ''.
            p = _sqlHelper.AddParameter("@SpID", DataType.Int);
            p.Value = 0;

            listParam.Add(p);

            p = _sqlHelper.AddParameter("@DataTable", DataType.VarChar);
            p.Value = resultTable;

            listParam.Add(p);
            //按库存返回
            CommandStruct cs = new CommandStruct();
            cs.CommandText = "p_GetUsableStock";
            cs.Parameters = listParam.ToArray();
            cs.CommandType = CommandType.StoredProcedure;
            // Runs the procedure for a single warehouse against the caller's goods table. Unlike
            // the recalculation methods, nothing here renames or copies the goods column first.
            _sqlHelper.ExecuteNonQuery(cs);

            // The caller gets back only the table name and is responsible for reading and dropping
            // that table.
            return resultTable;
        }
    }
}
