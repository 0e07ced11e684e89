/*
 * Builds a stock distribution report that lists, for each goods item, the stock quantity and value
 * in each chosen warehouse and each chosen store (customer), with optional totals. Calculate opens
 * one connection, builds goods, customer and warehouse filter tables from the condition DataSet,
 * and reads comma-separated warehouse and customer code lists. It then creates two empty wide
 * tables whose columns are generated from those lists. It fills them with one INSERT per code from
 * stock tables computed by StockHelper. Finally it groups and joins the two into one ReportData
 * table, using a select list taken from the OutItem setting and extended by AddItem. The shared
 * StringBuilder sb and the CreateTable_* names link these steps, so they must run in the order
 * pssOpenData uses.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Each call to Calculate leaves state in these fields (connection, table names, code lists),
    /// so an instance is set up through DsCondition and UserNo and then calculated.
    /// </summary>
    public class RptStockDistribute
    {
        private DataSet _DsCondition;
        private string _UserNo;
        private DataAccess da;

        /// <summary>
        /// Write-only; InitData reads the tables OtherFilter and OutItem from it unconditionally,
        /// while the three filter tables are optional.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// 查询人工号
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// Shared by several methods; each one resets Length to 0 before building its statement, so
        /// a leftover fragment is never executed twice.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Comma-separated warehouse codes from OtherFilter; each code becomes one pair of
        /// [code仓$数量]/[code仓$金额] columns. When it is empty, Split still yields one empty element,
        /// which gives columns named [仓$数量] and [仓$金额].
        /// </summary>
        private string Warehouse_No = "" ;                           // 仓库类型
        /// <summary>
        /// Comma-separated customer (store) codes, used in the same way as Warehouse_No to produce
        /// [code店$数量]/[code店$金额] columns.
        /// </summary>
        private string Customer_id = "";

        private string[] ArrayWarehouseTable = null;
        private int intSizeCount = Commons.GetSizeCount();//尺码最大个数
        private OutItemHelper outItemHelper = new OutItemHelper();

        /*-------------------临时表-------------------*/
        private string tbGoodsFilter;                       // 货品条件
        private string tbCustomerFilter;                    // 客户条件
        private string tbWarehouseFilter;                	// 仓库条件
        /*--------------------------------------------*/

        private string CreateTable_Warehouse = "";    //根据自定义所产生的临时表
        /// <summary>
        /// The names of the two wide tables. They are set in pssOpenData before FillUsableStock and
        /// FillUsableCStock, which insert into them.
        /// </summary>
        private string CreateTable_Customer = "";    //根据自定义所产生的临时表

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();

            //载入条件
            da.ManualConnection = true;
            // Every later statement, including temp table creation and the final query, runs on
            // this one opened connection, which pssOpenData closes at the end.
            da.Connection = da.NewConnection();
            if (da.Connection.State == System.Data.ConnectionState.Closed)
            {
                da.Open();
            }


            // With no user filter table, null is passed and the helper still gets the user number,
            // so a filter table is produced in every case.
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], this._UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, this._UserNo);
            }

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], this._UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, this._UserNo);
            }

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], this._UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, this._UserNo);
            }


            // OtherFilter rows are key/value pairs; only the first row with a matching ID is read,
            // and a missing row leaves the code list as an empty string.
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Warehouse_No'");
            if (drs.Length != 0)
            {
                Warehouse_No = drs[0]["Data"].ToString();
            }
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Customer_id'");
            if (drs.Length != 0)
            {
                Customer_id = drs[0]["Data"].ToString();
            }

            //初始化其他自定义项
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }

        public DataSet Calculate()
        {
                // 初始化数据(输出设定、查询条件、单据明细临时表等)
                InitData();
                // InitData must run first: it creates da and the filter tables that pssOpenData
                // renames and queries.
                return pssOpenData();

        }

        private DataSet pssOpenData() 
        {
            //测试时可关闭与开启
            string strWheDate = outItemHelper.OutItem;

            //重命名主键为统一格式(方便对齐返回列数据)						
            da.ExecuteNonQuery(String.Format("exec tempdb..sp_rename '{0}.ID','Warehouse_No','COLUMN'", tbWarehouseFilter));
            // StockHelper is later told the key columns are named Warehouse_No, Customer_ID and
            // Goods_No, so each filter table's ID column is renamed first. The filter tables live
            // in tempdb, hence the tempdb.. prefix.
            da.ExecuteNonQuery(String.Format("exec tempdb..sp_rename '{0}.ID','Customer_ID','COLUMN'", tbCustomerFilter));
            da.ExecuteNonQuery(String.Format("exec tempdb..sp_rename '{0}.ID','Goods_No','COLUMN'", tbGoodsFilter));

            // Both wide tables must exist before the fill steps, since the pivot methods insert
            // into them by name.
            CreateTable_Warehouse = CreateTempTable_Warehouse();
            CreateTable_Customer = CreateTempTable_Customer();

            // 获取有效库存(按仓库)
            FillUsableStock();
            FillUsableCStock();


            string strOpType = string.Empty;
            string strOpType_B = string.Empty;

            DataSet ds = GetResult();
            da.Close();
            // Marks all rows as unchanged, so the caller receives the DataSet with no pending
            // changes.
            ds.AcceptChanges();
            return ds;
        }
        /// <summary>
        /// 根据客户自定义值创建临时库存表
        /// </summary>
        private string CreateTempTable_Warehouse()
        {
            ///*-------------------临时表-------------------*/
            string tbResult;
            // SELECT TOP 0 … INTO creates the table with the generated column types and no rows;
            // goods is used only to supply the type of 品名.
            tbResult = Generic.GetTmpTableName();
            ///*--------------------------------------------*/
            StringBuilder sbrSql = new StringBuilder();

            string[] ArrayWarehouseTable = Warehouse_No.Split(',');

            string strWarehouseCol = "";

            sbrSql.Length = 0;
            sbrSql.AppendLine("select top 0   cast('' as varchar(50)) as 货号,cast('' as varchar(20)) as 颜色编号,");
            for (int i = 0; i < ArrayWarehouseTable.Length; i++) 
            {
                // For Warehouse_No "W1,W2" this yields [W1仓$数量], [W1仓$金额], [W2仓$数量], [W2仓$金额];
                // doubling ']' keeps each code inside its bracketed name.
                strWarehouseCol += string.Format(" cast(0 AS INT) as [{0}仓$数量], CAST(0 AS decimal(18, 2)) as [{0}仓$金额],", ArrayWarehouseTable[i].Replace("]", "]]"));
            }    

            sbrSql.Append(strWarehouseCol);

            // The trailing comma left by the loop is consumed here, because these fixed columns
            // always follow.
            sbrSql.Append(" cast('' as varchar(10)) as 内长, cast('' as varchar(200)) as 尺码 , CAST(0 AS DECIMAL(18, 2)) AS 吊牌价 , goods.Goods_Name as 品名 ");

            sbrSql.AppendLine("into " + tbResult);
            sbrSql.AppendLine(" from goods ");
            da.ExecuteNonQuery(sbrSql.ToString());

            return tbResult;
        }
        /// <summary>
        /// 根据客户自定义值创建临时库存表
        /// </summary>
        private string CreateTempTable_Customer()
        {
            ///*-------------------临时表-------------------*/
            string tbResult;
            tbResult = Generic.GetTmpTableName();
            ///*--------------------------------------------*/
            StringBuilder sbrSql = new StringBuilder();

            // Same pattern as the warehouse table, but keyed only by goods number; 货号 takes its
            // type from goods.goods_no.
            string[] ArrayCustomerTable = Customer_id.Split(',');
        
            string strCustomerCol = "";

            sbrSql.Length = 0;
            sbrSql.AppendLine("select top 0   ");

            for (int i = 0; i < ArrayCustomerTable.Length; i++)
            {
                strCustomerCol += string.Format(" CAST(0 AS INT) as [{0}店$数量], CAST(0 AS decimal(18, 2)) as [{0}店$金额],", ArrayCustomerTable[i].Replace("]", "]]"));
            }    

            sbrSql.Append(strCustomerCol);

            sbrSql.Append(" goods.goods_no as 货号 ");

            sbrSql.AppendLine("into " + tbResult);
            sbrSql.AppendLine(" from goods ");
            da.ExecuteNonQuery(sbrSql.ToString());

            return tbResult;
        }
       
        /// <summary>
        /// 按客户  取每条记录的明细商品相关属性并插入到临时库存表Result_Stock
        /// </summary>
        private void FillUsableCStock()
        {
            ///*-------------------临时表-------------------*/
            string tbResult;
            tbResult = Generic.GetTmpTableName();
            ///*--------------------------------------------*/

      
            StockHelper stockHelper = new StockHelper(da);
            string tbUsableCStock = Generic.GetTmpTableName();
            // The helper may replace the table name through ref, so tbUsableCStock is read only
            // after this call.
            stockHelper.ReCalcUsableStockByCustomer(tbGoodsFilter, "Goods_No", tbCustomerFilter, "Customer_ID", ref tbUsableCStock);//计算客户有效库存


            sb.Length = 0;

            // 按客户统计
            sb.AppendLine(" SELECT a.Goods_No ,a.Customer_ID ");
            // The expression from GetSizeSumField over intSizeCount size columns (prefixed "a.")
            // becomes the single 数量 column for each goods/customer group.
            sb.AppendFormat(" , {0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "a."));
            sb.Append(" into " + tbResult);
            sb.AppendLine(" FROM [" + tbUsableCStock + "] a");

            sb.AppendLine(" GROUP BY a.Goods_No,a.Customer_ID");
            da.ExecuteNonQuery(sb.ToString());

            // Turns one row per goods and customer into columns of CreateTable_Customer.
            RowStrollColumn_Customer(tbResult, CreateTable_Customer);//将行转换成列
        }
        /// <summary>
        /// 按仓库  取每条记录的明细商品相关属性并插入到临时库存表Result_Stock
        /// </summary>
        private void FillUsableStock()
        {
            ///*-------------------临时表-------------------*/
            string tbResult;
            tbResult = Generic.GetTmpTableName();
            ///*--------------------------------------------*/

            StockHelper stockHelper = new StockHelper(da);

            sb.Length = 0;
            string[] ArrayWarehouseTable = Warehouse_No.Split(',');

            string tbUsableStock = Generic.GetTmpTableName();
            // Unlike the customer version, this stock is grouped by color (ColorID) and Long as
            // well as goods, which later become 颜色编号 and 内长.
            stockHelper.ReCalcUsableStockByWarehouse(tbGoodsFilter, "Goods_No", tbWarehouseFilter, "Warehouse_No", ref tbUsableStock);//计算有效库存


            sb.Length = 0;

            // 按仓库统计
            sb.AppendLine(" SELECT a.Warehouse_No ,a.Goods_No ,a.ColorID ,a.Long ");
            sb.AppendFormat(" , {0} as 数量 \n", SizeField.GetSizeSumField(intSizeCount, "a."));
            sb.Append(" into " + tbResult);
            sb.AppendLine(" FROM [" + tbUsableStock + "] a");

            sb.AppendLine(" GROUP BY a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
            da.ExecuteNonQuery(sb.ToString());
            // Turns one row per warehouse and goods/color/Long into columns of
            // CreateTable_Warehouse.
            RowStrollColumn_Warehouse(tbResult, CreateTable_Warehouse);//将行转换成列
        }

        /// <summary>
        /// 仓库行转列 客户大于26个表自定义(差额)的行列转换变现方法
        /// </summary>
        /// <param name="tbTempResult">行转列结果</param>
        private void RowStrollColumn_Warehouse(string tbTempResult, string tbTarget)
        {

            // Runs one INSERT … SELECT per warehouse code. Each one fills only that warehouse's
            // two columns, leaving the other warehouses' columns NULL. An item stocked in W1 and
            // W2 therefore gets two rows here, which GetResult merges with GROUP BY.
            sb.Length = 0;

            string[] ArrayWarehouseTable = Warehouse_No.Split(',');

            for (int i = 0; i < ArrayWarehouseTable.Length; i++)
            {
                sb.AppendLine(" INSERT INTO " + tbTarget);
                sb.AppendLine("        ( 货号,颜色编号, 内长,尺码,吊牌价,品名,\n");//客户
                sb.AppendFormat(" [{0}仓$数量] ,[{0}仓$金额] ) \n", ArrayWarehouseTable[i].Replace("]", "]]"));
                sb.AppendFormat(" SELECT a.Goods_No ,a.ColorID ,a.Long,GS.Size ,gd.UnitPrice,gd.Goods_Name, \n");
                // The amount is the quantity times the goods UnitPrice, which is also written to
                // 吊牌价.
                sb.Append(" a.数量, a.数量 * gd.UnitPrice as [金额] \n");
                sb.AppendLine(" FROM [" + tbTempResult + "] a ");
                // The inner join drops stock rows whose goods number has no goods record.
                sb.AppendFormat(" inner join goods gd on gd.Goods_no=a.Goods_No \n");
                // A LEFT JOIN keeps items with no vGoodsSize row, leaving 尺码 NULL; each matching
                // size row adds a row.
                sb.AppendLine("      LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No \n");
                // The code is placed in a string literal, so single quotes are doubled here, while
                // ']' is doubled in the bracketed column names above.
                sb.AppendFormat(" where Warehouse_No = '{0}' ", ArrayWarehouseTable[i].Replace("'", "''"));

                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
            }
        }
        /// <summary>
        /// 客户行转列 客户大于26个表自定义(差额)的行列转换变现方法
        /// </summary>
        /// <param name="tbTempResult">行转列结果</param>
        private void RowStrollColumn_Customer(string tbTempResult,string tbTarget)
        {

            // Same per-code INSERT scheme as the warehouse version, keyed only by goods number and
            // filtered on Customer_ID.
            sb.Length = 0;

            string[] ArrayCustomerTable = Customer_id.Split(',');

            for (int i = 0; i < ArrayCustomerTable.Length; i++)
            {
                sb.AppendLine(" INSERT INTO " + tbTarget);
                sb.AppendLine("        ( 货号 , \n");//客户
                sb.AppendFormat(" [{0}店$数量] ,[{0}店$金额] ) \n", ArrayCustomerTable[i].Replace("]", "]]"));
                sb.AppendFormat(" SELECT a.Goods_No , \n");
                sb.Append(" a.数量, a.数量 * gd.UnitPrice as [金额] \n");
                sb.AppendLine(" FROM [" + tbTempResult + "] a ");
                sb.AppendFormat(" inner join goods gd on gd.Goods_no=a.Goods_No \n");
                sb.AppendFormat(" where a.Customer_ID = '{0}' ", ArrayCustomerTable[i].Replace("'", "''"));

                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
            }
        }
        /// <summary>
        /// 取得结果
        /// </summary>
        private DataSet GetResult()
        {
            sb.Length = 0;
            StringBuilder sbResult = new StringBuilder();
            // OutItem is a select list that may contain placeholder tokens such as #数量#, #金额#,
            // #仓库合计#, #店铺合计# and #总计#.
            string strOutItem = outItemHelper.OutItem.Trim();//设定的自定义值
            bool bolContainInputSize = strOutItem.Contains("#尺码#");//是否包含尺码
            bool bolContainInputQty = strOutItem.Contains("#数量#");//是否包含数量


            // AddItem must see the tokens before they are removed, because it decides by the
            // presence of each token which generated columns to append. Only tokens written with a
            // leading ", " are removed.
            strOutItem = AddItem(strOutItem);
            strOutItem = strOutItem.Replace(", #金额#", string.Empty);
            strOutItem = strOutItem.Replace(", #数量#", string.Empty);//删除数量 金额，因为根据是否存在仓库 店铺来算
            strOutItem = strOutItem.Replace(", #仓库合计#", string.Empty);
            strOutItem = strOutItem.Replace(", #店铺合计#", string.Empty);//删除数量 金额店铺合计  仓库合计
            strOutItem = strOutItem.Replace(", #总计#", string.Empty);
            sb.Append(" select  " + strOutItem);

            //各仓库、各店铺的行先按货品合并为一行,再关联
            string[] ArrayWarehouseTable = Warehouse_No.Replace("]", "]]").Split(',');
            string[] ArrayCustomerTable = Customer_id.Replace("]", "]]").Split(',');
            string strWarehouseSum = "";
            string strCustomerSum = "";
            for (int i = 0; i < ArrayWarehouseTable.Length; i++)
            {
                // SUM merges the one-row-per-warehouse inserts into one row per item. A warehouse
                // with no stock for the item sums to NULL, which is why AddItem wraps each column
                // in isnull.
                strWarehouseSum += string.Format(", SUM([{0}仓$数量]) as [{0}仓$数量], SUM([{0}仓$金额]) as [{0}仓$金额]", ArrayWarehouseTable[i]);
            }
            for (int i = 0; i < ArrayCustomerTable.Length; i++)
            {
                strCustomerSum += string.Format(", SUM([{0}店$数量]) as [{0}店$数量], SUM([{0}店$金额]) as [{0}店$金额]", ArrayCustomerTable[i]);
            }
            // Alias a is the warehouse side grouped by goods, color, Long, size, price and name,
            // and it drives the query.
            sb.AppendFormat(" from  (select 货号,颜色编号,内长,尺码,吊牌价,品名{1} from {0} group by 货号,颜色编号,内长,尺码,吊牌价,品名)  a \n", CreateTable_Warehouse, strWarehouseSum);
            // Alias b is the store side grouped by goods. The LEFT JOIN keeps items with no store
            // stock, while goods found only in store stock do not appear.
            sb.AppendFormat(" left join (select 货号{1} from {0} group by 货号)  b on a.货号=b.货号 \n", CreateTable_Customer, strCustomerSum);
            sb.AppendLine(" inner join goods gd on gd.Goods_No=a.货号 ");
            // The inner join drops rows whose color has no vGoodsColor entry.
            sb.AppendLine(" inner join vGoodsColor vg on vg.Goods_No=a.货号 and vg.ColorID=a.颜色编号 ");



            DataSet dataResult = new DataSet();
            dataResult = da.ExecuteQueryDataSet(sb.ToString());
            // Callers find the report under the table name ReportData.
            dataResult.Tables[0].TableName = "ReportData";
            return dataResult;
        }

        /// <summary>
        /// 自定义里添加一些项目，方便后续的行列转换
        /// </summary>
        private string AddItem(string strOutItem)
        {
            // Each block below appends generated columns to the end of the select list. The
            // appended aliases use $ instead of # tokens, so a later Contains check is not
            // triggered by an earlier block's output.
            string[] ArrayWarehouseTable = Warehouse_No.Replace("]", "]]").Split(',');
            string[] ArrayCustomerTable= Customer_id.Replace("]", "]]").Split(',');

            if (strOutItem.Contains("#仓库合计#"))
            {
                string strWarehouseAmount = ",";
                string strWarehouseQty = "";


                for (int i = 0; i < ArrayWarehouseTable.Length; i++)
                {
                    strWarehouseAmount += string.Format(" isnull(a.[{0}仓$金额],0) ", ArrayWarehouseTable[i]);
                    if (i < ArrayWarehouseTable.Length - 1) strWarehouseAmount += " + ";
                }
                // For W1,W2: ", isnull(a.[W1仓$金额],0) + isnull(a.[W2仓$金额],0) as [仓库$合计$金额]"; the
                // quantity sum follows, after a comma.
                strWarehouseAmount += " as [仓库$合计$金额] ";

                for (int i = 0; i < ArrayWarehouseTable.Length; i++)
                {
                    strWarehouseQty += string.Format(" isnull(a.[{0}仓$数量],0)  ", ArrayWarehouseTable[i]);
                    if (i < ArrayWarehouseTable.Length - 1) strWarehouseQty += " + ";
                }
                strWarehouseQty += " as [仓库$合计$数量] ";

                strOutItem += strWarehouseAmount + "," + strWarehouseQty;
            }

            // This block is built from b (store) columns, with the quantity total before the
            // amount total, the reverse of the warehouse block.
            if (strOutItem.Contains("#店铺合计#"))
            {

                string strCustomerQty = ",";
                string strCustomerAmount = "";

                for (int i = 0; i < ArrayCustomerTable.Length; i++)
                {
                    strCustomerQty += string.Format(" isnull(b.[{0}店$数量],0)  ", ArrayCustomerTable[i]);
                    if (i < ArrayCustomerTable.Length - 1) strCustomerQty += " + ";
                }
                strCustomerQty += " as [店铺$合计$数量] ";

                for (int i = 0; i < ArrayCustomerTable.Length; i++)
                {
                    strCustomerAmount += string.Format(" isnull(b.[{0}店$金额],0)  ", ArrayCustomerTable[i]);
                    if (i < ArrayCustomerTable.Length - 1) strCustomerAmount += " + ";
                }
                strCustomerAmount += " as [店铺$合计$金额] ";

                strOutItem += strCustomerQty + "," + strCustomerAmount;
            }

            if (strOutItem.Contains("#金额#"))
            {
                string strCustomerAmounts = ",";
                string strWarehouseAmounts = "";

                // Each store term ends with ", ", which joins it to the first warehouse term.
                // Split always gives at least one warehouse element, so the list never ends with a
                // dangling comma.
                for (int i = 0; i < ArrayCustomerTable.Length; i++)
                {
                    strCustomerAmounts += string.Format(" isnull(b.[{0}店$金额],0) as  [店铺${0}店$金额]  , ", ArrayCustomerTable[i]);
                }


                for (int i = 0; i < ArrayWarehouseTable.Length; i++)
                {
                    strWarehouseAmounts += string.Format(" isnull(a.[{0}仓$金额],0)  as  [仓库${0}仓$金额] ", ArrayWarehouseTable[i]);
                    if (i < ArrayWarehouseTable.Length - 1) strWarehouseAmounts += ",";
                }

                strOutItem += strCustomerAmounts + strWarehouseAmounts;

            }
            if (strOutItem.Contains("#数量#"))
            {
                string strCustomerQtys = ",";
                string strWarehouseQtys = "";

                for (int i = 0; i < ArrayCustomerTable.Length; i++)
                {
                    strCustomerQtys += string.Format(" isnull(b.[{0}店$数量],0)  as [店铺${0}店$数量] ,", ArrayCustomerTable[i]);
                }

                for (int i = 0; i < ArrayWarehouseTable.Length; i++)
                {
                    strWarehouseQtys += string.Format(" isnull(a.[{0}仓$数量],0) as [仓库${0}仓$数量] ", ArrayWarehouseTable[i]);
                    if (i < ArrayWarehouseTable.Length - 1) strWarehouseQtys += ",";
                }
                strOutItem += strCustomerQtys + strWarehouseQtys;

            }
            if (strOutItem.Contains("#总计#"))
            {
                string strWarehouseTotalQtys = "";
                // For store C1 and warehouses W1,W2 the quantity is "isnull(b.[C1店$数量],0) +
                // isnull(a.[W1仓$数量],0) + isnull(a.[W2仓$数量],0) as 总计$数量".
                for (int i = 0; i < ArrayCustomerTable.Length; i++)
                {
                    strWarehouseTotalQtys += string.Format(" isnull(b.[{0}店$数量],0) + ", ArrayCustomerTable[i]);
                }

                for (int i = 0; i < ArrayWarehouseTable.Length; i++)
                {
                    strWarehouseTotalQtys += string.Format(" isnull(a.[{0}仓$数量],0) ",ArrayWarehouseTable[i]);
                    if (i < ArrayWarehouseTable.Length - 1) strWarehouseTotalQtys += "+";
                }
                strWarehouseTotalQtys += " as 总计$数量";

                string strTotalAmount = ",";
                for (int i = 0; i < ArrayCustomerTable.Length; i++)
                {
                    strTotalAmount += string.Format(" isnull(b.[{0}店$金额],0) + ", ArrayCustomerTable[i]);
                }


                // Here each warehouse term starts with " + ", so the SQL contains "+ +". T-SQL
                // reads the second '+' as unary plus, so the sum is unchanged.
                for (int i = 0; i < ArrayWarehouseTable.Length; i++)
                {
                    strTotalAmount += string.Format(" + isnull(a.[{0}仓$金额],0) ",  ArrayWarehouseTable[i]);
                    if (i < ArrayWarehouseTable.Length - 1) strTotalAmount += "+";
                }

                strTotalAmount += " as 总计$金额";

       

                // The amount string begins with a comma but the quantity string does not, so the
                // comma added here separates them.
                strOutItem += strTotalAmount + "," + strWarehouseTotalQtys;

            }

            return strOutItem;

        }


    }
}
