/*
 * Builds customer-by-goods price tables in SQL Server by running the stored procedures
 * p_GetPriceByRetail, p_GetPriceByBatch and p_GetCustomerGoodsRetailPrice through one DataAccess
 * object. Each method takes the names of a goods table and a customer table plus the ID column of
 * each. It copies an input table into a new table when the procedure needs a fixed column name,
 * fills resultTable, and then indexes it on Customer_ID and Goods_No. resultTable is passed by
 * ref: when it is null or empty a generated name is written back, so the caller learns from it
 * where the prices are. All SQL is composed as strings with the table and column names spliced in.
 */
using System;
using System.Text;
using Dorvitec.DB;
using System.Data;
using System.Data.SqlClient;

namespace Dorvitec.Business.ReportBusiness
{
    public class PriceHelper
    {
        /// <summary>
        /// Runs every statement of this class. With the second constructor the caller's DataAccess
        /// object itself is reused rather than a new one being made.
        /// </summary>
        private DataAccess _sqlHelper;

        #region 初始化
        /// <summary>
        /// Creates a DataAccess of its own bound to connectionString.
        /// </summary>
        public PriceHelper(string connectionString)
        {
            
            _sqlHelper = new DataAccess();
            _sqlHelper.ConnectionString = connectionString;
            
        }


        /// <summary>
        /// Shares the given DataAccess; statements go through whatever connection settings it
        /// carries.
        /// </summary>
        public PriceHelper(DataAccess sqlHelper)
        {
      
            _sqlHelper = sqlHelper;
            
        }
        #endregion

        #region 计算零售价
        /// <summary>
        /// 计算消费价
        /// </summary>
        /// <param name="goodsTable"></param>
        /// <param name="goodsIDFieldName"></param>
        /// <param name="customerTable"></param>
        /// <param name="custIDFieldName"></param>
        /// <param name="resultTable"></param>
        /// <returns></returns>
        public bool CalCustRetailPriceByGoods(string goodsTable, string goodsIDFieldName, string customerTable, string custIDFieldName, ref string resultTable)
        {
            StringBuilder sb = new StringBuilder();
            
            // Only the two table names are checked before anything runs. A null goodsIDFieldName
            // still throws NullReferenceException at ToLower below, after the result table has
            // been created.
            if (string.IsNullOrEmpty(goodsTable) || string.IsNullOrEmpty(goodsTable) || string.IsNullOrEmpty(customerTable))
            {
                return false;
            }

            // A null or empty name gets one from Generic.GetTmpTableName, which the ref parameter
            // hands back to the caller.
            if (resultTable == null || resultTable == "")
            {
                resultTable = Generic.GetTmpTableName();
            }
            //建立零售价结果表
            sb.Length = 0;
            // The result table is created with eight columns in a fixed order. The per-customer
            // INSERT below names no columns and fills them by position, so any change in this
            // order must be mirrored in its SELECT list.
            sb.AppendLine(string.Format("CREATE TABLE {0} (",resultTable));
            sb.AppendLine(string.Format("       Customer_ID varchar(50) NULL, "));
            sb.AppendLine(string.Format("       Goods_No varchar(50) NULL, "));
            sb.AppendLine(string.Format("       UnitPrice Numeric(11,4) NULL, "));
            sb.AppendLine(string.Format("       BalancePrice Numeric(11,4) NULL, "));
            sb.AppendLine(string.Format("       OriginalDpPrice Numeric(11,4) NULL, "));
            sb.AppendLine(string.Format("       DpPrice Numeric(11,4) NULL, "));
            sb.AppendLine(string.Format("       AdjustNo varchar(10) NULL, "));
            sb.AppendLine(string.Format("       SpecPrice Numeric(11,4) NULL "));
            sb.AppendLine(string.Format("               )"));
            _sqlHelper.ExecuteNonQuery(sb.ToString());

            //因：p_GetPriceByRetail中商品表只能是goods_no
            //所以必须处理商品表传来的商品项不是goods_no
            if (goodsIDFieldName.ToLower() != "goods_no")
            {
                // When goods are keyed by another column, its distinct values are copied into a
                // new table under the name Goods_No, and goodsTable is redirected to that copy.
                // ToLower lets "Goods_No" or "GOODS_NO" skip the copy.
                string newgoodsTable = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine(string.Format(@"SELECT DISTINCT {0} AS [Goods_No] INTO {1} FROM {2} "
                              , goodsIDFieldName, newgoodsTable, goodsTable));
                _sqlHelper.ExecuteNonQuery(sb.ToString());
                goodsTable = newgoodsTable;
            }

            sb.Length = 0;
            // Each distinct customer ID read here drives one run of the batch built below.
            sb.AppendLine(string.Format("SELECT DISTINCT {0} AS [ID] FROM {1}", custIDFieldName, customerTable));
            DataTable tbCustID = _sqlHelper.ExecuteQueryDataTable(sb.ToString());
            // tbCat_Retail is a single scratch name reused for every customer. The batch drops it
            // after copying its rows, so each iteration starts without it.
            string tbCat_Retail = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(string.Format("EXECUTE p_GetPriceByRetail "));
            sb.AppendLine(string.Format("   @DataTable ='{0}'", tbCat_Retail));
            // Formatting the literal "{0}" leaves a {0} placeholder in the finished text, both
            // here in @Customer_ID and in the first SELECT column. The loop fills these per
            // customer. Because the whole batch goes through string.Format again, none of the
            // spliced table names may contain { or }.
            sb.AppendLine(string.Format("   ,@Customer_ID = '{0}'", @"{0}"));
            sb.AppendLine(string.Format("   ,@GoodsTable = '{0}'", goodsTable));
            sb.AppendLine(string.Format("INSERT INTO [{0}] ", resultTable));
            sb.AppendLine(string.Format("SELECT '{0}',Goods_No,UnitPrice,BalancePrice,OriginalDpPrice,DpPrice,AdjustNo,SpecPrice ", @"{0}"));
            sb.AppendLine(string.Format("FROM [{0}] ", tbCat_Retail));
            sb.AppendLine(string.Format("DROP TABLE [{0}] ", tbCat_Retail));

            foreach (DataRow dr in tbCustID.Rows)
            {
                // Single quotes in each ID are doubled before it replaces {0}, so an ID A'1
                // becomes 'A''1' inside the string literals. Each run calls the procedure into
                // tbCat_Retail, copies its rows into resultTable tagged with that ID, and drops
                // the scratch table.
                _sqlHelper.ExecuteNonQuery(string.Format(sb.ToString(), dr["ID"].ToString().Replace("'", "''")));
            }
            tbCustID.Dispose();

            sb.Length = 0;
            // Both indexes are created only once all customers' rows are in. CREATE TABLE above
            // already requires that resultTable did not exist, so these index names are new on it.
            sb.AppendFormat(@"CREATE INDEX [K_Customer_ID] ON [{0}]([Customer_ID] ASC)", resultTable);
            _sqlHelper.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            sb.AppendFormat(@"CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)", resultTable);
            _sqlHelper.ExecuteNonQuery(sb.ToString());

            // Returns true once every step has been issued. Nothing in this method catches
            // exceptions from the statements.
            return true;
        }
        #endregion

        #region 计算批发价
        /// <summary>
        /// 计算批发价
        /// </summary>
        /// <param name="goodsTable"></param>
        /// <param name="goodsIDFieldName"></param>
        /// <param name="customerTable"></param>
        /// <param name="custIDFieldName"></param>
        /// <param name="resultTable"></param>
        /// <returns></returns>
        public bool CalCustBatchPriceByGoods(string goodsTable, string goodsIDFieldName, string customerTable, string custIDFieldName, ref string resultTable)
        {
            StringBuilder sb = new StringBuilder();

            if (string.IsNullOrEmpty(goodsTable) ||string.IsNullOrEmpty(goodsTable) || string.IsNullOrEmpty(customerTable))
            {
                return false;
            }

            if (resultTable == null || resultTable == "")
            {
                resultTable = Generic.GetTmpTableName();
            }
           
            //建立批发价结果表
            sb.Length = 0;
            // Same flow as CalCustRetailPriceByGoods but through p_GetPriceByBatch. The column
            // order here differs from the retail table (OriginalDpPrice, DpPrice, UnitPrice,
            // BuPrice, QiPrice, PuPrice, MaiPrice) and must match the positional SELECT below.
            sb.AppendLine(string.Format("CREATE TABLE {0} (",resultTable));
            sb.AppendLine(string.Format("       Customer_ID varchar(50) NULL, "));
            sb.AppendLine(string.Format("       Goods_No varchar(50) NULL, "));
            sb.AppendLine(string.Format("       OriginalDpPrice Numeric(11,4) NULL, "));
            sb.AppendLine(string.Format("       DpPrice Numeric(11,4) NULL, "));
            sb.AppendLine(string.Format("       UnitPrice Numeric(11,4) NULL, "));
            sb.AppendLine(string.Format("       BuPrice Numeric(11,4) NULL, "));
            sb.AppendLine(string.Format("       QiPrice Numeric(11,4) NULL, "));
            sb.AppendLine(string.Format("       PuPrice Numeric(11,4) NULL, "));
            sb.AppendLine(string.Format("       MaiPrice Numeric(11,4) NULL "));
            sb.AppendLine(string.Format("               )"));
            _sqlHelper.ExecuteNonQuery(sb.ToString());

            //因：p_GetPriceByBatch中商品表只能是goods_no
            //所以必须处理商品表传来的商品项不是goods_no
            if (goodsIDFieldName.ToLower() != "goods_no")
            {
                string newgoodsTable = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine(string.Format(@"SELECT DISTINCT {0} AS [Goods_No] INTO {1} FROM {2} "
                              , goodsIDFieldName, newgoodsTable, goodsTable));
                _sqlHelper.ExecuteNonQuery(sb.ToString());
                goodsTable = newgoodsTable;
            }

            sb.Length = 0;
            sb.AppendLine(string.Format("SELECT DISTINCT {0} AS [ID] FROM {1}", custIDFieldName, customerTable));
            DataTable tbCustID = _sqlHelper.ExecuteQueryDataTable(sb.ToString());
            string tbCat_Batch = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(string.Format("EXECUTE p_GetPriceByBatch "));
            sb.AppendLine(string.Format("   @DataTable ='{0}'", tbCat_Batch));
            sb.AppendLine(string.Format("   ,@Customer_ID = '{0}'", @"{0}"));
            sb.AppendLine(string.Format("   ,@GoodsTable = '{0}'", goodsTable));
            sb.AppendLine(string.Format("INSERT INTO [{0}] ", resultTable));
            // Positional list matching the CREATE TABLE above; the first value is the {0} customer
            // ID placeholder.
            sb.AppendLine(string.Format("SELECT '{0}',Goods_No,OriginalDpPrice,DpPrice,UnitPrice,BuPrice,QiPrice,PuPrice,MaiPrice ", @"{0}"));
            sb.AppendLine(string.Format("FROM [{0}] ", tbCat_Batch));
            sb.AppendLine(string.Format("DROP TABLE [{0}] ", tbCat_Batch));

            foreach (DataRow dr in tbCustID.Rows)
            {
                _sqlHelper.ExecuteNonQuery(string.Format(sb.ToString(), dr["ID"].ToString().Replace("'", "''")));
            }
            tbCustID.Dispose();

            sb.Length = 0;
            sb.AppendFormat(@"CREATE INDEX [K_Customer_ID] ON [{0}]([Customer_ID] ASC)", resultTable);
            _sqlHelper.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            sb.AppendFormat(@"CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)", resultTable);
            _sqlHelper.ExecuteNonQuery(sb.ToString());

            return true;
        }
        #endregion

        #region 零售价计算方式二
        /// <summary>
        /// 零售价计算方式二
        /// </summary>
        /// <param name="customerTable"></param>
        /// <param name="custIDFieldName"></param>
        /// <param name="goodsTable"></param>
        /// <param name="goodsIDFieldName"></param>
        /// <param name="resultTable"></param>
        public void GetCustomerGoodsRetailPrice(string customerTable, string custIDFieldName, string goodsTable, string goodsIDFieldName, ref string resultTable) 
        {
            // Unlike the two methods above, this one checks no arguments and creates no result
            // table itself. It makes a single procedure call for all customers, passing table
            // names instead of looping over IDs. resultTable must therefore exist once the
            // procedure returns, because the indexes below are created on it.
            StringBuilder sb = new StringBuilder();
            if (resultTable == null || resultTable == "")
            {
                resultTable = Generic.GetTmpTableName();
            }

            //因：p_GetCustomerGoodsRetailPrice中商品表只能是goods_no
            //所以必须处理商品表传来的商品项不是goods_no
            if (goodsIDFieldName.ToLower() != "goods_no")
            {
                string newgoodsTable = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine(string.Format(@"SELECT DISTINCT {0} AS [Goods_No] INTO {1} FROM {2} "
                              , goodsIDFieldName, newgoodsTable, goodsTable));
                _sqlHelper.ExecuteNonQuery(sb.ToString());
                goodsTable = newgoodsTable;
            }

            //因：p_GetCustomerGoodsRetailPrice中客户表只能是customer_id
            //所以必须处理客户表传来的客户项不是customer_id
            if (custIDFieldName.ToLower() != "customer_id")
            {
                // Normalises the customer table the same way, into a distinct Customer_ID column,
                // because the procedure reads customers only by that name.
                string newcustomerTable = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine(string.Format(@"SELECT DISTINCT {0} AS [Customer_ID] INTO {1} FROM {2} "
                              , custIDFieldName, newcustomerTable, customerTable));
                _sqlHelper.ExecuteNonQuery(sb.ToString());
                customerTable = newcustomerTable;
            }


            //取得服务器当前日期
            string strDateNow;  //服务器时间
            sb.Length = 0;
            // Takes the date from the database server in style 23 (yyyy-mm-dd), so the procedure
            // prices as of the server's current day rather than the client clock. GETDATE always
            // returns one row, so Rows[0] exists.
            sb.AppendLine("SELECT CONVERT(varchar(100), GETDATE(), 23) AS DateNow");
            strDateNow = _sqlHelper.ExecuteQueryDataTable(sb.ToString()).Rows[0]["DateNow"].ToString();
            
            //执行零售价计算存储过程
            sb.Length = 0;
            sb.AppendLine("EXEC p_GetCustomerGoodsRetailPrice ");
            sb.AppendFormat("@CustomerTable='{0}' ,", customerTable);
            sb.AppendFormat("@GoodsTable='{0}' ,", goodsTable);
            sb.AppendFormat("@Date='{0}' ,", strDateNow);
            sb.AppendFormat("@DataTable='{0}'", resultTable);
            _sqlHelper.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Indexes are created on whatever table the procedure left under resultTable.
            sb.AppendFormat(@"CREATE INDEX [K_Customer_ID] ON [{0}]([Customer_ID] ASC)", resultTable);
            _sqlHelper.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            sb.AppendFormat(@"CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)", resultTable);
            _sqlHelper.ExecuteNonQuery(sb.ToString());
        }
        #endregion
    }
}
