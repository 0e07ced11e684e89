/*
 * Builds a stock-by-warehouse report on SQL Server. A caller sets DsCondition and UserNo, then
 * calls Calculate, which opens one connection and keeps it open. Calculate then builds warehouse
 * and goods filter temp tables from the user's rights and reads the zero-quantity and vertical
 * flags. Current stock is grouped into a temp table, optionally turned into one row per size, and
 * cost temp tables are computed only when the output item list names them. Everything is joined
 * into a result temp table, which is paged into a DataSet with a SizeClass table added. Every SQL
 * statement is built in the shared StringBuilder, and temp table names pass between the steps as
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptStockByWarehouse
    {
        /// <summary>
        /// Must hold OtherFilter and OutItem tables, because InitData reads them by indexer with no
        /// Contains check; WarehouseFilter and GoodsFilter are optional.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Shared by every query-building method; each one sets Length to 0 before appending, so
        /// statements never carry text left over from the previous step.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        OutItemHelper outItemHelper = new OutItemHelper();
        string tbWarehouseFilter;
        string tbGoodsFilter;
        DataAccess da;
        /// <summary>
        /// Number of size columns S1..Sn; it drives the per-size sum fields and the HAVING clause
        /// built in GetResult.
        /// </summary>
        int intSizeCount = 0;
        string tbCost;
        bool _IsVertical = false;
        bool _IsShowNoQtyRecord = false;

        DateTime EndDate = System.DateTime.Today;

        /// <summary>
        /// 取得查询条件句柄
        /// </summary>
        public System.Data.DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// 操作员
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// 初始化查询条件
        /// </summary>
        private void InitData()
        {
            // The connection is held open manually, so the temp tables created in tempdb stay
            // visible to every later statement until pssOpenData closes it.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            intSizeCount = Commons.GetSizeCount();
            
            //仓库用户权限
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                // The user's rights are applied to the requested warehouse list; the null overload
                // below is used when no WarehouseFilter table was supplied.
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // The filter table's key column is still named ID here; pssOpenData renames it to
            // Warehouse_No later, so this index must be created before that rename.
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));
            //商品用户权限
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            DataRow[] drs;

            //是否显示零记录
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsShowNoQtyRecord'");
            if (drs.Length != 0)
            {
                // Data is parsed as an integer, so any positive value turns the flag on: "1" gives
                // true, "0" gives false, and non-numeric text throws FormatException.
                _IsShowNoQtyRecord = Convert.ToInt32(drs[0]["Data"].ToString()) > 0;
            }
            drs = null;
            //是否按行显示
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (drs.Length != 0)
            {
                // Unlike the flag above, Convert.ToBoolean(string) only accepts "True" or "False"
                // in any letter case; a value of "1" throws FormatException.
                _IsVertical = Convert.ToBoolean(drs[0]["Data"].ToString());
            }
            // Replaces the field's initial instance; OutItem, GroupItem and OrderItem from this
            // helper are the SQL fragments spliced into the result query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            
        }

        /// <summary>
        /// 计算
        /// </summary>
        public DataSet Calculate()
        {
            // InitData must run first: it opens the connection and creates the filter tables that
            // every later query uses.
            this.InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 取得统计数组
        /// </summary>
        private DataSet pssOpenData()
        {
            string tbCost = string.Empty;
            string tbCompanyCost = string.Empty;
            string strOutItem = outItemHelper.OutItem;

            // After these renames the filter tables expose Warehouse_No and Goods_No, which are
            // the column names GetStock, GetCompanyCostPrice and GetSizeTable query.
            da.ExecuteNonQuery(String.Format("exec tempdb..sp_rename '{0}.ID','Warehouse_No','COLUMN'", tbWarehouseFilter));
            da.ExecuteNonQuery(String.Format("exec tempdb..sp_rename '{0}.ID','Goods_No','COLUMN'", tbGoodsFilter));

            //核心算法
            string tbCStock = GetStock();
            //成本价
            if (strOutItem.Contains("实际成本价") || strOutItem.Contains("实际成本金额"))
            {
                tbCost = GetCostPrice();
            }
            if (strOutItem.Contains("公司成本价") || strOutItem.Contains("公司成本金额"))
            {
                tbCompanyCost = GetCompanyCostPrice();
            }

            DataSet ds = GetResult(tbCStock, tbCost, tbCompanyCost);

            //原始的进销存里的sizeclass数据记录，需要加这个用来为报表客户端做初始化数据库中尺码匹配关系。
            DataTable sizeClassTable = Generic.GetSizeTable(da, tbGoodsFilter, "Goods_No");
            // A DataTable can belong to only one DataSet, and ds.Tables.Add throws if it still has
            // an owner, so it is detached first.
            if (sizeClassTable.DataSet != null) sizeClassTable.DataSet.Tables.Remove(sizeClassTable);
            sizeClassTable.TableName = "SizeClass";
            ds.Tables.Add(sizeClassTable);

            //释放内存
            da.Close();
            da.ManualConnection = false;
            // Marks every row as unchanged, so the returned DataSet carries no pending row states.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 当前库存
        /// </summary>
        private string GetStock()
        {
            string tbStock = Generic.GetTmpTableName();  
            string sizeSingleSumField = SizeField.GetSizeSinglSumField(intSizeCount, "", "");//固定尺码字段
            sb.Length = 0;
            // Stock joined to StockDetail is grouped per company, warehouse, goods, color and
            // length; a null warehouse number becomes an empty string.
            sb.AppendLine("SELECT w.Company_ID,ISNULL(a.Warehouse_No,'') Warehouse_No,a.Goods_No,b.ColorID,b.Long,");
            sb.AppendLine(sizeSingleSumField);
            // Total is the sum of all size columns in the row, used as the overall quantity.
            sb.AppendFormat(",{0} AS Total \n", SizeField.GetSizeSumField(intSizeCount, "b."));
            sb.AppendLine(" INTO " + tbStock);
            sb.AppendLine(" FROM Stock a");
            sb.AppendLine("     INNER JOIN StockDetail b ON a.StockCode=b.StockCode");
            sb.AppendLine("     LEFT JOIN Warehouse w ON w.Warehouse_No=ISNULL(a.Warehouse_No,'')");
            sb.AppendLine("WHERE EXISTS (SELECT 1 FROM " + tbWarehouseFilter + " WHERE Warehouse_No = a.Warehouse_No)");
            sb.AppendLine("  AND EXISTS (SELECT 1 FROM " + tbGoodsFilter + " WHERE Goods_No = a.Goods_No)");
            sb.AppendLine("GROUP BY w.Company_ID,ISNULL(a.Warehouse_No,''), a.Goods_No, b.ColorID, b.Long");
            da.ExecuteNonQuery(sb.ToString());

            //选择纵向显示时，改变表结构
            if (_IsVertical)
            {
                string ls_TableName = Generic.GetTmpTableName();
                // The horizontal table becomes one row per size with a Quantity column; it is
                // regrouped below into the original table name, so callers see the same name.
                Generic.AlterRowToColEx(da, tbStock, ls_TableName);
                //删除横向表
                da.ExecuteNonQuery("p_DropTable " + tbStock);
                //重建表
                sb.Length = 0;
                sb.AppendLine("SELECT Company_ID, Warehouse_No, Goods_No, ColorID, Long, Size, SUM(Quantity) AS Total");
                sb.AppendLine("INTO " + tbStock);
                sb.AppendLine("FROM " + ls_TableName);
                sb.AppendLine("GROUP BY Company_ID, Warehouse_No, Goods_No, ColorID, Long, Size");
                da.ExecuteNonQuery(sb.ToString());
                //删除临时表
                da.ExecuteNonQuery("p_DropTable " + ls_TableName);
            }
            sb.Length = 0;
            // Indexes on the columns GetResult joins on.
            sb.AppendFormat("CREATE INDEX [K_Warehouse_No] ON [{0}]([Warehouse_No] ASC)", tbStock);
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            sb.AppendFormat("CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)", tbStock);
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            sb.AppendFormat("CREATE INDEX [K_Company_ID] ON [{0}]([Company_ID] ASC)", tbStock);
            da.ExecuteNonQuery(sb.ToString());

            return tbStock;
        }

        /// <summary>
        /// 取得实际成本价
        /// </summary>
        private string GetCostPrice()
        {
            string tbCost = Generic.GetTmpTableName();
            CostHelper costHelper = new CostHelper(da);
            // The table name is passed by reference, so CostHelper may assign the name it actually
            // filled with per-goods cost as of today.
            costHelper.CalCost(tbGoodsFilter, "Goods_No", System.DateTime.Today, ref tbCost);
            return tbCost;
        }

        /// <summary>
        /// 取得公司成本价
        /// </summary>
        private string GetCompanyCostPrice()
        {
            string tbCompanyCost = Generic.GetTmpTableName();
            string tbComCost = Generic.GetTmpTableName();
            sb.Length = 0;
            // Lists the distinct non-empty company IDs that own at least one permitted warehouse;
            // one company cost pass runs for each.
            sb.AppendLine("select distinct a.Company_ID ");
            sb.AppendLine("from Warehouse a");
            sb.AppendFormat("where Exists(select 1 from {0} where Warehouse_No=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendLine("and isnull(Company_ID,'')<>''");
            DataTable dt = da.ExecuteQueryDataTable(sb.ToString());
            sb.Length = 0;
            // TOP 0 creates an empty table whose column types match Company_ID, Goods_No and
            // CostPrice, ready for the inserts below.
            sb.AppendLine("select top 0 c.Company_ID,vp.Goods_No,vp.CostPrice");
            sb.AppendLine("into " + tbCompanyCost);
            sb.AppendLine("from Company c,vPlan vp");
            da.ExecuteNonQuery(sb.ToString());
            CostHelper costHelper = new CostHelper(da);
            foreach (DataRow dr in dt.Rows)
            {
                sb.Length = 0;
                costHelper.CalCompanyCost(tbGoodsFilter, "Goods_No", dr[0].ToString(), System.DateTime.Today, ref tbComCost);
                sb.AppendLine("insert into " + tbCompanyCost);
                // The company ID is written as a literal with quotes doubled, e.g. A'B becomes
                // 'A''B'. If no company is found, the empty table is returned.
                sb.AppendFormat("select '{0}',Goods_No,CostPrice \n", dr[0].ToString().Replace("'", "''"));
                sb.AppendLine("from "+ tbComCost );
                da.ExecuteNonQuery(sb.ToString());
                // The per-company table is dropped after copying, so the next iteration can fill
                // the same name again.
                da.ExecuteNonQuery("p_DropTable " + tbComCost);
            }
            return tbCompanyCost;
        }

        /// <summary>
        /// 合并所有统计表，并分页
        /// </summary>
        private DataSet GetResult(string tbCStock, string tbCost, string tbCompanyCost)
        {
            string strOutItem = outItemHelper.OutItem;
            string strGroupItem = outItemHelper.GroupItem;
            string strOrderItem = outItemHelper.OrderItem;

            // The size placeholder is replaced by one Size column when vertical, or by one summed
            // column per size when horizontal.
            if (strOutItem.Contains("#尺码#"))
            {
                if (_IsVertical)
                {
                    strOutItem = strOutItem.Replace("#尺码#", "vgz.Size AS 尺码");
                    if (strGroupItem.Length > 0)
                    {
                        // Appends to an existing GROUP BY clause, or starts a new one, so sizes
                        // are grouped and sorted by their display order.
                        strGroupItem += ", vgz.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        strGroupItem = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    }
                    if (strOrderItem.Length > 0)
                    {
                        strOrderItem += ", vgz.DisplayIndex";
                    }
                    else
                    {
                        strOrderItem = "ORDER BY vgz.DisplayIndex";
                    }
                }
                else
                {
                    strOutItem = strOutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "t1.", ""));
                }
            }

            string tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(";WITH cteLocation");
            sb.AppendLine("AS (");
            // FOR XML PATH joins all locations of a warehouse, goods and color into ",A1,B2", and
            // STUFF removes the first character to give "A1,B2".
            sb.AppendLine("    SELECT Warehouse_No,Goods_No,ColorID,STUFF((SELECT ',' + Location FROM [Location] subTitle ");
            sb.AppendLine("    WHERE Warehouse_No=A.Warehouse_No AND Goods_No = A.Goods_No AND ColorID = A.ColorID FOR XML PATH('')),1, 1, '') AS Location");
            sb.AppendLine("    FROM Location A");
            sb.AppendLine("    GROUP BY Warehouse_No,Goods_No,ColorID");
            sb.AppendLine(")");
            sb.AppendLine(" select " + strOutItem);
            // The smallest size class of the grouped goods is carried as a hidden column alongside
            // the requested output items.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" from {0} t1 \n", tbCStock);
            // An inner join, so stock rows whose warehouse number is not found in Warehouse are
            // left out of the result.
            sb.AppendLine("INNER join Warehouse w on w.Warehouse_No=t1.Warehouse_No");
            sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
            sb.AppendLine("left join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            sb.AppendLine("LEFT JOIN [cteLocation] l ON t1.Warehouse_No = l.Warehouse_No AND t1.Goods_No = l.Goods_No AND t1.ColorID = l.ColorID");
            if (!string.IsNullOrWhiteSpace(tbCost))
            {
                sb.AppendFormat(" left join {0} co on co.Goods_No=t1.Goods_No \n", tbCost);
            }
            if (!string.IsNullOrWhiteSpace(tbCompanyCost))
            {
                sb.AppendFormat("LEFT join {0} t4 on t4.Goods_No=t1.Goods_No and t4.Company_ID=t1.Company_ID \n", tbCompanyCost);
            }
            //左链接计划成本表
            if (strOutItem.Contains("计划成本")||strOutItem.Contains("物料成本") || strOutItem.Contains("加工成本"))
            {
                sb.AppendLine("left join vPlan vp on vp.Goods_No=t1.Goods_No");
            }
            //公司计划成本
            if (strOutItem.Contains("公司计划成本价")||strOutItem.Contains("公司计划成本金额"))
            {
                sb.AppendLine("left join CompanyCostPlan cpyp on cpyp.Goods_No = t1.Goods_No and cpyp.Company_ID = w.Company_ID");
            }

            if (_IsVertical)
            {
                // In vertical mode each stock row has a Size, which is matched to the goods' size
                // list to get its display order.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = t1.Goods_No AND vgz.Size = t1.Size");
                if (strOutItem.Contains("条形码"))
                {
                    string tbBarcode = Generic.GetBarcodeTable(da, tbCStock);
                    sb.AppendLine(string.Format(@"LEFT JOIN {0} bc ON t1.Goods_No = bc.Goods_No 
                                AND t1.ColorID = bc.ColorID AND t1.[Long] = bc.[Long] AND vgz.Size = bc.Size ", tbBarcode));
                }
            }
            sb.AppendLine(strGroupItem);

            if (!_IsVertical)
            {
                if (!_IsShowNoQtyRecord)
                {
                    // Keeps groups where any size is non-zero. With intSizeCount 3 it builds "(
                    // isnull(sum(t1.S1),0)<>0  or  isnull(sum(t1.S2),0)<>0  or
                    // isnull(sum(t1.S3),0)<>0  )".
                    string sqlHaving = "(";
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        if (i != 1) sqlHaving += " or ";
                        sqlHaving = sqlHaving + " isnull(sum(t1.S" + i.ToString() + "),0)<>0 ";
                    }
                    sqlHaving += " )";

                    sb.AppendLine("having  " + sqlHaving);
                }
            }
            else if (_IsVertical)
            {
                if (!_IsShowNoQtyRecord)
                {
                    // Vertical rows have only a Total, so the zero-quantity filter checks only
                    // that sum.
                    sb.AppendLine("having  isnull(sum(t1.Total),0)<>0");
                }
            }
            sb.AppendLine(strOrderItem);
            da.ExecuteNonQuery(sb.ToString());

            // The finished result table is paged into the DataSet that is returned.
            DataSet ds = Generic.BuildPageDataTable(da, tbResult);
            return ds;
        }
    }
}
