/*
 * Builds an on-hand plus in-transit stock report grouped by company, warehouse, goods, color and
 * Long, and a list of bills behind one goods number's in-transit stock. Calculate opens the shared
 * connection, InitData reads filters and options from DsCondition, and pssOpenData creates an
 * empty work table that GetStock and GetStockForWay fill with on-hand and in-transit rows. Cost
 * and location tables are added when the OutItem template asks for them, and GetResult then
 * rewrites that template into one grouped SELECT whose paged result is returned with a SizeClass
 * table. The shared sb builder and da connection are used by every step in turn, so one instance
 * should run only one report at a time. GetSecondDetail runs on its own and opens a connection
 * when none is open.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;

using Dorvitec.DB;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptZTKCWare
    {
        /// <summary>
        /// Shared by every query-building method, and each one resets Length to 0 first, so a query
        /// must be executed before the next builder method runs.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// When true, each size becomes its own row with a Size column holding 'S1'..'Sn'. When
        /// false, sizes are spread over columns S1..Sn.
        /// </summary>
        private bool IsVertical = false;
        private List<string> fieldHead = new List<string>();
        /// <summary>
        /// Read once at construction. It sets how many S columns are created, inserted and
        /// filtered; for example, 3 gives 仓库库存$S1..S3 and the same for the other two groups.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// False by default, which makes GetResult drop rows whose stock quantities are all zero.
        /// </summary>
        private bool _IsShowNoQtyRecord = false;

        /// <summary>
        /// InitData indexes the OtherFilter and OutItem tables directly, so they must be present.
        /// WarehouseFilter and GoodsFilter are optional and fall back to a null condition table.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        #region Data member
        /// <summary>
        /// Names of database tables listing permitted goods and warehouses, keyed by column ID. The
        /// stock helpers and EXISTS checks join on that column.
        /// </summary>
        private string tbGoodsFilter;
        private string tbWarehouseFilter;

        /// <summary>
        /// Stays at default(DateTime), i.e. DateTime.MinValue, when OtherFilter has no DateEnd row.
        /// </summary>
        private DateTime _DateEnd;
        /// <summary>
        /// Opened in InitData, used by every step and closed in the finally of Calculate or
        /// GetSecondDetail.
        /// </summary>
        private DataAccess da;
        #endregion

        #region InitData
        private void InitData()
        {
            // The connection is created and opened here before any filter table is built, because
            // the Generic filter helpers receive da and run against it.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == System.Data.ConnectionState.Closed)
            {
                da.Open();
            }

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column that later joins and EXISTS checks use against this filter
            // table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            DataRow[] drs = null;
            // OtherFilter holds key/value rows: ID names the option and Data holds its text. A
            // missing row leaves the field at its default.
            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (drs.Length > 0)
            {
                // Unparseable text throws FormatException, which ends Calculate; its finally still
                // closes the connection.
                _DateEnd = System.Convert.ToDateTime(drs[0]["Data"].ToString());
            }

            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (drs.Length > 0)
            {
                // Convert.ToBoolean on a string accepts only "True" or "False" in any case, so
                // text such as "1" throws FormatException.
                IsVertical = Convert.ToBoolean(drs[0]["Data"].ToString());
            }

            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsShowNoQtyRecord'");
            if (drs.Length > 0)
            {
                // The text must be an integer. "1" turns the option on, while "0" or a negative
                // value leaves it off.
                _IsShowNoQtyRecord = Convert.ToInt32(drs[0]["Data"].ToString()) > 0;
            }

            // Supplies the select-list template, GroupItem and OrderItem that GetResult assembles
            // into the final query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        #endregion


        /// <summary>
        /// Calculate Report
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // The finally closes and clears da even when a step throws, so a later GetSecondDetail
            // call opens a fresh connection.
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                if (da != null) da.Close();
                da = null;
            }
        }

        private DataSet pssOpenData()
        {
            string tbResult = Generic.GetTmpTableName();
            string tbTempResult = Generic.GetTmpTableName();
            string tbCompanyCost = Generic.GetTmpTableName();
            string tbLocation = Generic.GetTmpTableName();
            string tbCost = Generic.GetTmpTableName();
            string outItem = outItemHelper.OutItem;

            // The work table must exist before GetStock and GetStockForWay insert into it. Each
            // inserts its own rows per key, and GetResult later sums them together.
            CreateTempTable(tbTempResult);
            GetStock(tbTempResult);
            GetStockForWay(tbTempResult);
            // Cost and location tables are only built when the template names those columns.
            // GetResult adds the matching joins under similar text checks.
            if (outItem.Contains("实际成本价") || outItem.Contains("实际成本金额"))
                Generic.GetCostPriceNew(da, tbCost, _DateEnd, tbGoodsFilter, "ID");
            if (outItem.Contains("公司成本价") || outItem.Contains("公司成本金额"))
            {
                GetCompanyCostPrice(tbCompanyCost);
            }

            if (outItem.Contains("仓位")) GetLocation(tbLocation);

            DataSet dsCompute = GetResult(tbTempResult, tbCost, tbCompanyCost, tbLocation);

            //获取颜色尺码表
            DataTable tb = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached first; otherwise
            // Tables.Add would throw ArgumentException.
            if (tb.DataSet != null) tb.DataSet.Tables.Remove(tb);
            tb.TableName = "SizeClass";
            dsCompute.Tables.Add(tb);
            // Marks every row in the returned set as unchanged.
            dsCompute.AcceptChanges();

            return dsCompute;
        }

        /// <summary>
        /// Collapses all Location values for each warehouse, goods and color into one comma list
        /// via FOR XML PATH. STUFF removes the leading comma, so A1 and B2 become ",A1,B2" and then
        /// "A1,B2".
        /// </summary>
        private void GetLocation(string cteLocation)
        {
            sb.Length = 0;
            sb.AppendLine("    SELECT Warehouse_No,Goods_No,ColorID,STUFF((SELECT ',' + Location FROM [Location] subTitle ");
            sb.AppendLine("    WHERE Warehouse_No=A.Warehouse_No AND Goods_No = A.Goods_No AND ColorID = A.ColorID FOR XML PATH('')),1, 1, '') AS Location");
            sb.AppendLine("    INTO " + cteLocation);
            sb.AppendLine("    FROM Location A");
            sb.AppendLine("    GROUP BY Warehouse_No,Goods_No,ColorID");

            da.ExecuteNonQuery(sb.ToString());
        }


        /// <summary>
        /// SELECT TOP 0 ... INTO creates an empty table whose stock columns all copy the type of
        /// DeliveryGoods.Quantity, so no rows are read from the four joined tables. Columns follow
        /// the pattern group$S1..Sn then group$数量 for 仓库库存, 在途库存 and 合计库存, plus a varchar(10) Size
        /// column in vertical mode.
        /// </summary>
        private void CreateTempTable(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("select top 0 CAST(w.Company_ID AS VARCHAR(50)) AS Company_ID,a.Warehouse_No,b.Goods_No,c.ColorID,c.Long");

            if (IsVertical)
            {
                sb.AppendLine(",cast('' as varchar(10)) as Size");
            }

            for (int sizeIndex = 1; sizeIndex <= intSizeCount; sizeIndex++)
            {
                sb.AppendLine(",b.Quantity AS 仓库库存$S" + sizeIndex.ToString());
            }
            sb.AppendLine(",b.Quantity as 仓库库存$数量");

            for (int sizeIndex = 1; sizeIndex <= intSizeCount; sizeIndex++)
            {
                sb.AppendLine(",b.Quantity AS 在途库存$S" + sizeIndex.ToString());
            }
            sb.AppendLine(",b.Quantity as 在途库存$数量");

            for (int sizeIndex = 1; sizeIndex <= intSizeCount; sizeIndex++)
            {
                sb.AppendLine(",b.Quantity AS 合计库存$S" + sizeIndex.ToString());
            }
            sb.AppendLine(",b.Quantity as 合计库存$数量");

            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from Delivery a,DeliveryGoods b,DeliveryDetail c,Warehouse w");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// StockHelper writes per-warehouse on-hand stock as of _DateEnd into a new table whose
        /// name comes back through tbStock. The same sums go into both the 仓库库存 and 合计库存 columns,
        /// so that adding the in-transit rows later yields the total.
        /// </summary>
        private void GetStock(string tbTempResult)
        {
            string tbStock = Generic.GetTmpTableName();
            StockHelper stockHelper = new StockHelper(da);
            stockHelper.ReCalcStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", _DateEnd, ref tbStock);

            sb.Length = 0;
            if (IsVertical)
            {
                // One INSERT per size is appended, and all of them run as a single batch. With
                // intSizeCount 2 there are two inserts: one with Size 'S1' summing a.S1, and one
                // with Size 'S2' summing a.S2.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Company_ID,Warehouse_No,Goods_No,ColorID,Long,Size");
                    sb.AppendLine(" ,仓库库存$数量, 合计库存$数量) ");
                    sb.AppendLine("select w.Company_ID,a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
                    sb.AppendFormat(",'S{0}' as Size \n", i.ToString());
                    sb.AppendFormat(",SUM(a.S{0}) as  仓库库存$数量 \n", i.ToString());
                    sb.AppendFormat(",SUM(a.S{0}) as  合计库存$数量 \n", i.ToString());
                    sb.AppendFormat("from {0} a \n", tbStock);
                    sb.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
                    sb.AppendLine("group by w.Company_ID,a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
                }
            }
            else
            {
                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Company_ID,Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "仓库库存$"));
                sb.AppendLine(",仓库库存$数量");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计库存$"));
                sb.AppendLine(",合计库存$数量)");

                // The select list repeats the same two helper expressions for each column group,
                // so its count and order must match the insert column list above.
                sb.AppendLine("select w.Company_ID,a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));

                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));

                sb.AppendFormat("from {0} a \n", tbStock);
                sb.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
                sb.AppendLine("group by w.Company_ID,a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
            }

            da.ExecuteNonQuery(sb.ToString());
            // Removes the intermediate stock table once its rows are copied into the work table.
            da.ExecuteNonQuery("EXEC P_DropTable " + tbStock);
        }

        /// <summary>
        /// Mirrors GetStock, but takes in-transit stock from ReCalcStockByWarehouseForWay and fills
        /// 在途库存 plus 合计库存. This adds separate rows rather than updating the on-hand rows.
        /// </summary>
        private void GetStockForWay(string tbTempResult)
        {
            string tbStock = Generic.GetTmpTableName();
            StockHelper stockHelper = new StockHelper(da);
            stockHelper.ReCalcStockByWarehouseForWay(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", _DateEnd, ref tbStock);

            sb.Length = 0;
            if (IsVertical)
            {
                for (int i = 1; i <= intSizeCount; i++)
                {
                    sb.AppendLine("insert into " + tbTempResult);
                    sb.AppendLine("(Company_ID,Warehouse_No,Goods_No,ColorID,Long,Size");
                    
                    sb.AppendFormat(",在途库存$数量,合计库存$数量) ");
                    sb.AppendLine("select w.Company_ID,a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
                    sb.AppendFormat(",'S{0}' as Size \n", i.ToString());
                    sb.AppendFormat(",SUM(a.S{0}) as 在途库存$数量 \n", i.ToString());
                    sb.AppendFormat(",SUM(a.S{0}) as 合计库存$数量 \n", i.ToString());
                    sb.AppendFormat("from {0} a \n", tbStock);
                    sb.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
                    sb.AppendLine("group by w.Company_ID,a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
                }
            }
            else
            {

                sb.AppendLine("insert into " + tbTempResult);
                sb.AppendLine("(Company_ID,Warehouse_No,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "在途库存$"));
                sb.AppendLine(",在途库存$数量");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计库存$"));
                sb.AppendLine(",合计库存$数量)");

                sb.AppendLine("select w.Company_ID,a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));

                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));

                sb.AppendFormat("from {0} a \n", tbStock);
                sb.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
                sb.AppendLine("group by w.Company_ID,a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
            }

            da.ExecuteNonQuery(sb.ToString());
            da.ExecuteNonQuery("EXEC P_DropTable " + tbStock);
        }


        /// <summary>
        /// Collects the distinct non-empty Company_ID values of the permitted warehouses and
        /// creates an empty Company_ID, Goods_No, CostPrice table. It then fills that table once
        /// per company; with no companies the table stays empty, and the later left join yields
        /// NULL costs.
        /// </summary>
        private void GetCompanyCostPrice(string tbCompanyCost)
        {
            sb.Length = 0;
            sb.AppendLine("select distinct a.Company_ID ");
            sb.AppendLine("from Warehouse a");
            sb.AppendFormat("where Exists(select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendLine("and isnull(Company_ID,'')<>''");
            DataTable dtCompany = da.ExecuteQueryDataTable(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("select top 0 c.Company_ID,vp.Goods_No,vp.CostPrice");
            sb.AppendLine("into " + tbCompanyCost);
            sb.AppendLine("from Company c,vPlan vp");
            da.ExecuteNonQuery(sb.ToString());

            CostHelper costHelper = new CostHelper(da);
            foreach (DataRow drCompany in dtCompany.Rows)
            {
                Generic.GetCompanyCostPrice(da, tbCompanyCost, _DateEnd, drCompany["Company_ID"].ToString(), tbGoodsFilter, "ID");
            }
        }

        /// <summary>
        /// Replaces #...# placeholders in the OutItem template with aggregate expressions, then
        /// adds joins, filter, grouping and ordering, and stores the result in a new table read
        /// back as a paged DataSet.
        /// </summary>
        private DataSet GetResult(string tbTempResult, string tbCost, string tbCompanyCost, string tbLocation)
        {
            string outItem = outItemHelper.OutItem;
            bool isPlanCost = outItem.Contains("计划成本金额");
            bool isCostPrice = outItem.Contains("实际成本金额");
            bool isCompanyCostPrice = outItem.Contains("公司成本金额");

            string tmp = "";
            // Vertical mode shows one size column from vgz. Horizontal mode expands into per-size
            // sums for all three stock groups.
            if (outItem.Contains("#尺码#"))
            {
                if (IsVertical)
                {
                    outItem = outItem.Replace("#尺码#", "vgz.Size as 尺码");
                }
                else
                {
                    tmp = SizeField.GetSizeSinglSumField(intSizeCount, "t1.仓库库存$", "仓库库存$");
                    tmp = tmp + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.在途库存$", "在途库存$");
                    tmp = tmp + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.合计库存$", "合计库存$");

                    outItem = outItem.Replace("#尺码#", tmp);
                }
            }

            if (outItem.Contains("#数量#"))
            {
                tmp = "sum(t1.仓库库存$数量) as 仓库库存$数量";
                tmp += ",sum(t1.在途库存$数量) as 在途库存$数量";
                tmp += ",sum(t1.合计库存$数量) as 合计库存$数量";
                outItem = outItem.Replace("#数量#", tmp);
            }

            // Money columns are quantity times a price per stock group: g.UnitPrice here, and t3,
            // t4, vp and cpyp for the cost columns. Each alias has a conditional join added below.
            if (outItem.Contains("#吊牌额#"))
            {
                tmp = "sum(t1.仓库库存$数量*g.UnitPrice) as 仓库库存$吊牌额";
                tmp += ",sum(t1.在途库存$数量*g.UnitPrice) as 在途库存$吊牌额";
                tmp += ",sum(t1.合计库存$数量*g.UnitPrice) as 合计库存$吊牌额";
                outItem = outItem.Replace("#吊牌额#", tmp);
            }

            if (isCostPrice)
            {
                tmp = "sum(t1.仓库库存$数量*t3.CostPrice) as 仓库库存$实际成本金额";
                tmp += ",sum(t1.在途库存$数量*t3.CostPrice) as 在途库存$实际成本金额";
                tmp += ",sum(t1.合计库存$数量*t3.CostPrice) as 合计库存$实际成本金额";
                outItem = outItem.Replace("#实际成本金额#", tmp);
            }
            if (isCompanyCostPrice)
            {
                tmp = "sum(t1.仓库库存$数量*t4.CostPrice) as 仓库库存$公司成本金额";
                tmp += ",sum(t1.在途库存$数量*t4.CostPrice) as 在途库存$公司成本金额";
                tmp += ",sum(t1.合计库存$数量*t4.CostPrice) as 合计库存$公司成本金额";
                outItem = outItem.Replace("#公司成本金额#", tmp);
            }
            if (isPlanCost)
            {
                tmp = "sum(t1.仓库库存$数量*vp.CostPrice) as 仓库库存$计划成本金额";
                tmp += ",sum(t1.在途库存$数量*vp.CostPrice) as 在途库存$计划成本金额";
                tmp += ",sum(t1.合计库存$数量*vp.CostPrice) as 合计库存$计划成本金额";
                outItem = outItem.Replace("#计划成本金额#", tmp);
            }
            if (outItem.Contains("#公司计划成本金额#"))
            {
                tmp = "sum(t1.仓库库存$数量 * cpyp.CostPrice) as 仓库库存$公司计划成本金额";
                tmp += ",sum(t1.在途库存$数量 * cpyp.CostPrice) as 在途库存$公司计划成本金额";
                tmp += ",sum(t1.合计库存$数量 * cpyp.CostPrice) as 合计库存$公司计划成本金额";
                outItem = outItem.Replace("#公司计划成本金额#", tmp);
            }
            string tbResult = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" select " + outItem);
            // Adds the goods size class as an aggregate so it survives grouping. The column name
            // __SizeClass__ is fixed and sits after the template columns.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" from {0} t1 \n", tbTempResult);
            sb.AppendLine("inner join Warehouse w on w.Warehouse_No=t1.Warehouse_No");
            sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            if (isCostPrice || outItem.Contains("实际成本价"))
            {
                sb.AppendFormat("left join {0} t3 on t3.Goods_No=t1.Goods_No \n", tbCost);
            }
            if (isCompanyCostPrice || outItem.Contains("公司成本价"))
            {
                // Company cost matches on t1.Company_ID from the work table, while the company
                // plan cost join below uses w.Company_ID from Warehouse.
                sb.AppendFormat("left join {0} t4 on t4.Goods_No=t1.Goods_No and t4.Company_ID=t1.Company_ID \n", tbCompanyCost);
            }
            if (outItem.Contains("计划成本") ||
                outItem.Contains("物料成本") ||
                outItem.Contains("加工成本") ||
                isPlanCost)
            {
                sb.AppendLine("left join vPlan vp on vp.Goods_No=t1.Goods_No");
            }
            if (outItem.Contains("公司计划成本"))
            {
                sb.AppendLine("left join CompanyCostPlan cpyp on cpyp.Goods_No = t1.Goods_No and cpyp.Company_ID = w.Company_ID");
            }
            if (outItem.Contains("仓位"))
            {
                sb.AppendFormat(" LEFT JOIN {0} l ON t1.Warehouse_No = l.Warehouse_No AND t1.Goods_No = l.Goods_No AND t1.ColorID = l.ColorID ", tbLocation);
            }

            if (IsVertical)
            {
                // Maps the work row's Size text such as 'S1' to vGoodsSize.FieldName to get the
                // display size and DisplayIndex. Because it is an inner join, rows without a
                // matching size are dropped.
                sb.AppendLine(" inner join vGoodsSize vgz on vgz.Goods_No=t1.Goods_No and vgz.FieldName=t1.Size");
                if (!_IsShowNoQtyRecord)
                {
                    // Filters individual rows before grouping, keeping a row if any of its three
                    // quantities is non-zero.
                    sb.AppendLine(" WHERE ISNULL(合计库存$数量,0)<>0 OR ISNULL(在途库存$数量,0)<>0 OR ISNULL(仓库库存$数量,0)<>0");
                }
                // When GroupItem is non-empty, the size columns are appended after a comma, so
                // GroupItem is expected to hold a GROUP BY clause.
                if (outItemHelper.GroupItem.Length > 0)
                {
                    sb.AppendLine(outItemHelper.GroupItem + ",vgz.Size, vgz.DisplayIndex");
                }
                else
                {
                    sb.AppendLine(" group by vgz.Size, vgz.DisplayIndex");
                }
            }
            else
            {
                if (!_IsShowNoQtyRecord)
                {
                    // Builds one OR chain over every size and group. With intSizeCount 2 it tests
                    // 在途库存$S1, 仓库库存$S1, 合计库存$S1, then the same three for S2, inside one pair of
                    // parentheses.
                    string strWhere = "(";
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        if (i > 1) strWhere += " OR ";
                        strWhere += "  isnull((在途库存$S" + i.ToString() + "),0)<>0 ";
                        strWhere += " OR ";
                        strWhere += "  isnull((仓库库存$S" + i.ToString() + "),0)<>0 ";
                        strWhere += " OR ";
                        strWhere += "  isnull((合计库存$S" + i.ToString() + "),0)<>0 ";
                    }
                    strWhere += " )";
                    sb.AppendLine(" WHERE " + strWhere);
                }

                // Horizontal mode groups only by GroupItem, which may be empty.
                sb.AppendLine(outItemHelper.GroupItem);
            }

            string tmpOrderItem = outItemHelper.OrderItem;
            // In vertical mode, sizes are ordered by DisplayIndex, either after the configured
            // order or as the only ORDER BY.
            if (IsVertical)
            {
                if (tmpOrderItem.Length > 0)
                {
                    tmpOrderItem += ", vgz.DisplayIndex";
                }
                else
                {
                    tmpOrderItem += " ORDER BY  vgz.DisplayIndex";
                }
            }
            sb.AppendLine(tmpOrderItem);

            da.ExecuteNonQuery(sb.ToString());

            // Reads the finished result table back through the paging helper.
            DataSet dsCompute = Generic.BuildPageDataTable(da, tbResult);
            return dsCompute;
        }

        #region 获取明细
        /// <summary>
        /// Reuses an existing connection or opens a new one, and always closes it afterwards.
        /// btWarehouse is a compressed DataSet. When warehouse_no is empty, GetDetail reads its
        /// first table, so btWarehouse must then be supplied.
        /// </summary>
        public DataTable GetSecondDetail(string goods_no, string warehouse_no, byte[] btWarehouse)
        {
            if (da == null)
            {
                da = new DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == System.Data.ConnectionState.Closed)
                {
                    da.Open();
                }
            }

            DataSet dsWarehouse = null;
            if (btWarehouse != null)
            {
                dsWarehouse = ZipService.Decompress2DataSet(btWarehouse);
            }

            try
            {
                return GetDetail(goods_no, warehouse_no, dsWarehouse);
            }
            finally
            {
                da.Close();
                da = null;
            }
        }

        /// <summary>
        /// Doubles single quotes so the value fits inside a T-SQL string literal, and turns null
        /// into an empty string; for example O'Brien becomes O''Brien.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// The local filter-table names hide the fields of the same name, so this path does not
        /// depend on InitData. Single-row goods and warehouse tables feed the stored procedure,
        /// which writes the bill list into tbBillData.
        /// </summary>
        private DataTable GetDetail(string goods_no, string warehouse_no, DataSet dsWarehouse)
        {
            string tbGoodsFilter = Generic.GetTmpTableName();
            string tbBillReslut = Generic.GetTmpTableName();
            string tbWarehouseFilter = Generic.GetTmpTableName();

            string tbBillData = Generic.GetTmpTableName();

            if (string.IsNullOrEmpty(warehouse_no))
            {
                // Without a warehouse number, the decompressed warehouse list becomes the filter
                // table in place of a single value.
                da.DataTableToSqlTmpTable(tbWarehouseFilter, dsWarehouse.Tables[0]);
            }
            else
            {
                da.ExecuteNonQuery(" SELECT '" + SqlQuote(warehouse_no) + "' AS Warehouse_No INTO " + tbWarehouseFilter);
            }

            da.ExecuteNonQuery(" SELECT '" + SqlQuote(goods_no) + "' AS Goods_No INTO " + tbGoodsFilter);

            // The procedure takes table names as text parameters; tbBillReslut receives its stock
            // output, while only tbBillData is read afterwards.
            da.ExecuteNonQuery(string.Format("exec p_ReCalcCurrentStockByWarehouseForWay @DataTable='{0}',@WarehouseTable='{1}',@GoodsTable='{2}',@IsTotal=0,@BillDataTable='{3}'",
                new object[] { tbBillReslut, tbWarehouseFilter, tbGoodsFilter, tbBillData }));

            string goodsNo = SqlQuote(goods_no);

            sb.Length = 0;
            // Three branches, each keyed by its BillName row in tbBillData, return the same seven
            // columns: type label, bill number, manual number, receiver, sender, bill date and the
            // summed goods quantity. UNION ALL keeps every bill row, and the goods filter is
            // applied per branch.
            sb.AppendLine(" select '仓库调出' 单据类型,a.Deliveryid 单据编号,a.manual_id 手工单号,a.towarehouse_no 收货方,a.warehouse_no 出货方,a.delivery_date 单据日期,sum(b.quantity) 数量 ");
            sb.AppendLine(" from delivery a ");
            sb.AppendLine(" inner join deliverygoods as b on a.deliveryid=b.deliveryid ");
            sb.AppendLine(" inner join (select * from " + tbBillData + "  where BillName='仓库调出单') c on a.Deliveryid=c.BillId  WHERE b.goods_no='" + goodsNo + "'");
            sb.AppendLine(" group by a.Deliveryid,a.manual_id,a.towarehouse_no,a.warehouse_no,a.delivery_date ");
            sb.AppendLine(" union all ");
            sb.AppendLine(" select '店铺退货' 单据类型,a.Dealereturnid 单据编号,a.manual_id 手工单号,a.Warehouse_no 收货方,a.customer_id 出货方,a.return_date 单据日期,sum(b.quantity) 数量 ");
            sb.AppendLine(" from Dealereturn a ");
            sb.AppendLine(" inner join Dealereturngoods as b on a.Dealereturnid=b.Dealereturnid ");
            sb.AppendLine(" inner join (select * from " + tbBillData + " where BillName='店铺退货单') c on a.Dealereturnid=c.BillId  WHERE b.goods_no='" + goodsNo + "'");
            sb.AppendLine(" group by a.Dealereturnid,a.manual_id,a.warehouse_no,a.customer_id,a.return_date ");
            sb.AppendLine(" union all ");
            sb.AppendLine(" select '店铺退货通知单' 单据类型,a.RenoticeId 单据编号,a.manual_id 手工单号,a.Warehouse_no 收货方,a.customer_id 出货方,a.Esti_Date 单据日期,sum(b.quantity) 数量 ");
            sb.AppendLine(" from Renotice a ");
            sb.AppendLine(" inner join RenoticeGoods as b on a.RenoticeID=b.RenoticeID ");
            sb.AppendLine(" inner join (select * from " + tbBillData + "  where BillName='店铺退货通知单') c on a.RenoticeId=c.BillId  WHERE b.goods_no='" + goodsNo + "'");
            sb.AppendLine(" group by a.RenoticeId,a.manual_id,a.customer_id,a.warehouse_no,a.Esti_Date ");

            return da.ExecuteQueryDataTable(sb.ToString());
        }
        #endregion
    }
}
