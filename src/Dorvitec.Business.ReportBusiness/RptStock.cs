/*
 * Builds a stock report for stores and warehouses on one manually held connection. The caller sets
 * DsCondition and UserNo, then calls Calculate. InitData turns the conditions into rights-filtered
 * temp tables and flags. pssOpenData renames the filter key columns, then fills a single temp
 * result table. Each stock source adds its own rows tagged '店铺' or '仓库': on-hand, in-transit and
 * usable stock. Totals, names, costs and first-arrival dates are then worked out in SQL, and
 * GetResult groups the rows into the paged DataSet. The shared StringBuilder sb and the DataAccess
 * da are reused by nearly every step, so the steps must run one after another on one instance.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;
using System.Data.Odbc;
using Torvoza.Core;
using System.Data.SqlClient;
using Dorvitec.Business;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptStock 
    {
        /// <summary>
        /// Shared SQL buffer. Each method that uses it starts by setting Length to 0; UpdateOther,
        /// CreateTempTable and GetCompanyCostPrice use a local builder of the same name instead.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Read once when the instance is constructed. It sets how many per-size columns S1…Sn
        /// every generated statement names, so all SQL in one run agrees on the column count.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount(); //尺码组尺码数

        /// <summary>
        /// Must be set before Calculate. InitData reads the OtherFilter and OutItem tables from it
        /// unconditionally, so both must be present; the three filter tables are optional.
        /// </summary>
        private DataSet _DsCondition = null;

        /// <summary>
        /// Write-only; the value is only read inside InitData.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        private string _UserNo;
        /// <summary>
        /// Passed to every Generic.Get*FilterByRight call, so the filters are narrowed to what this
        /// user may see.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }


        //本次查询使用的过滤条件
        private string tbGoodsFilter;
        /// <summary>
        /// These three fields hold names of temp tables built in InitData, not filter expressions.
        /// After pssOpenData renames their ID column, they are joined on Goods_No, Customer_ID and
        /// Warehouse_No.
        /// </summary>
        private string tbCustomerFilter;
        private string tbWarehouseFilter;
        /// <summary>
        /// Upper date bound for on-hand and in-transit stock; usable stock and cost calculations do
        /// not use it.
        /// </summary>
        private DateTime endDate;
        //数据访问
        private DB.DataAccess da = null;

        /// <summary>
        /// Replaced in InitData from the OutItem table. Its OutItem text is the select list, and
        /// GroupItem and OrderItem are appended to the final query.
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// False unless OtherFilter has an IsShowZeroStock row whose Data is greater than 0.
        /// </summary>
        bool isShowZeroStock = false;//是否显示零库存
        bool IsSizeVertical = false;//尺码是否竖排显示

        #region 初始化数据

        /// <summary>
        /// Opens the connection and keeps it open for every later step, because the temp tables it
        /// creates are used by all of them. It then resolves filters and flags from _DsCondition.
        /// </summary>
        private void InitData()
        {
            da = new DB.DataAccess();
            // With ManualConnection set, the connection stays open across the many ExecuteNonQuery
            // calls; pssOpenData closes it and resets this flag at the end.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // Only a closed connection is opened.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // 仓库过滤条件
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                // Without a WarehouseFilter table, null is passed, so the filter rests only on the
                // user's rights.
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }

            //店铺过滤条件
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }

            //商品过滤条件
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }

            //其他过滤条件
            #region 是否显示零库存

            DataRow[] drsIsShowZeroStock = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsShowZeroStock'");
            // A missing row leaves the flag at false.
            if (drsIsShowZeroStock.Length != 0)
            {
                // Data must parse as an integer, or Convert.ToInt32 throws. For example, "2" turns
                // zero-stock display on, while the same "2" for IsSizeVertical would leave
                // vertical sizes off, because that check is == 1.
                isShowZeroStock = Convert.ToInt32(drsIsShowZeroStock[0]["Data"].ToString()) > 0;
            }

            #endregion

            #region 尺码是否竖排显示

            DataRow[] drsIsSizeVertical = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsSizeVertical'");
            if (drsIsSizeVertical.Length != 0)
            {
                IsSizeVertical = Convert.ToInt32(drsIsSizeVertical[0]["Data"].ToString()) == 1;
            }

            #endregion

            // Without an EndDate row, stock is taken up to 2900-01-01.
            endDate = new DateTime(2900, 1, 1);
            DataRow[] drsEndDate = _DsCondition.Tables["OtherFilter"].Select("ID = 'EndDate'");
            if (drsEndDate.Length != 0)
            {
                endDate = Convert.ToDateTime(drsEndDate[0]["Data"].ToString());
            }

            // OutItem is read without a Contains check, so a condition set without it fails here.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        #endregion

        #region 计算过程 - 主流程

        /// <summary>
        /// 计算过程
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Runs the whole pipeline after InitData. The order matters: on-hand, in-transit and
        /// usable rows must all exist before CalcStockTotal and CalcEffectiveStockTotal, and
        /// UpdateOther must fill Company_ID before GetCompanyCostPrice reads it.
        /// </summary>
        DataSet pssOpenData()
        {
            string outFields = outItemHelper.OutItem;//查询
            //为方便sql书写, 重命名
            da.ExecuteNonQuery(string.Format("exec tempdb..sp_rename '{0}.ID','Warehouse_No','COLUMN'", tbWarehouseFilter));
            da.ExecuteNonQuery(string.Format("exec tempdb..sp_rename '{0}.ID','Customer_ID','COLUMN'", tbCustomerFilter));
            da.ExecuteNonQuery(string.Format("exec tempdb..sp_rename '{0}.ID','Goods_No','COLUMN'", tbGoodsFilter));

            //创建临时表
            string tbTempResult = CreateTempTable();
            
            //店铺库存
            FillCStock(tbTempResult);
            
            //仓库库存
            FillStock(tbTempResult);

            //店铺在途库存
            FillCStockForWay(tbTempResult);

            //仓库在途库存
            FillStockForWay(tbTempResult);

            //店铺可用库存
            FillUsableCStock(tbTempResult);

            //仓库可用库存
            FillUsableStock(tbTempResult);

            //统计库存合计
            CalcStockTotal(tbTempResult);

            //统计有效库存合计
            CalcEffectiveStockTotal(tbTempResult);

            //补充其它字段
            UpdateOther(tbTempResult);

            //成本价
            string tbCost = String.Empty;
            //公司成本价
            string tbCompanyCost = String.Empty;

            // The same item names are tested again in GetResult before the cost tables are joined.
            // The joins are added only when these tables were built; otherwise tbCost and
            // tbCompanyCost stay empty.
            if (outFields.Contains("实际成本价") || outFields.Contains("实际成本金额"))
            {
                tbCost = GetCostPrice();
            }

            if (outFields.Contains("公司成本价") || outFields.Contains("公司成本金额"))
            {
                tbCompanyCost = GetCompanyCostPrice(tbTempResult);
            }

            // Left unset, the first-arrival column stays NULL in every row.
            if (outFields.Contains("第一次到货日期"))
            {
                GetFirstTinDate(tbTempResult);
            }

            //汇总查询
            DataSet ds = GetResult(tbTempResult, tbCost, tbCompanyCost);

            //sizeClass
            DataTable tbSizeClass = Generic.GetSizeTable(da, tbGoodsFilter, "Goods_No");
            // A DataTable can belong to only one DataSet, so it is detached from its current one
            // before being added to ds.
            if (tbSizeClass.DataSet != null) tbSizeClass.DataSet.Tables.Remove(tbSizeClass);
            tbSizeClass.TableName = "SizeClass";
            ds.Tables.Add(tbSizeClass);

            // The result is already in ds, so the connection can close; the temp tables are no
            // longer needed.
            da.Close();
            da.ManualConnection = false;
            ds.AcceptChanges();

            return ds;
        }
        #endregion

        /// <summary>
        /// 创建临时表
        /// </summary>
        private string CreateTempTable()
        {
            // Defines the result table's shape without copying data. SELECT TOP 0 … INTO creates
            // an empty table whose Goods_No, ColorID and Long columns take their types from the
            // Check tables.
            string tbTempResult = Generic.GetTmpTableName();
            StringBuilder sb = new StringBuilder();
            // 项目类型 holds '店铺' or '仓库', 项目编号 the store or warehouse code, and 项目简称 its name, filled
            // later by UpdateOther.
            sb.AppendLine("select top 0 cast('' as varchar(20)) as 项目类型,cast('' as varchar(50)) as 项目编号,cast('' as varchar(50)) as 项目简称");
            sb.AppendLine(",CAST(cpy.Company_ID AS VARCHAR(50)) AS Company_ID,CAST('' AS VARCHAR(50)) AS Company_Abv ,Goods_No,ColorID,Long,a.CheckDate as 第一次到货日期");
            sb.AppendLine(",CAST(0 AS DECIMAL(30, 2)) AS CompanyCostPlanPrice");

            // Five measures, each with per-size columns prefix$S1…Sn and a prefix$Total column
            // typed NUMERIC(30,2). Later statements address them by these exact names.
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "库存$") + ",CAST( c.S1 as NUMERIC(30,2))  as 库存$Total");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "在途库存$") + ",CAST( c.S1 as NUMERIC(30,2))  as 在途库存$Total");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "库存合计$") + ",CAST( c.S1 as NUMERIC(30,2))  as 库存合计$Total");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "可用库存$") + ",CAST( c.S1 as NUMERIC(30,2))  as 可用库存$Total");
            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "占用数$") + ",CAST( c.S1 as NUMERIC(30,2))  as 占用数$Total");

            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from [Check] a,CheckGoods b,CheckDetail c,Company cpy");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Speeds up the joins in UpdateOther and GetFirstTinDate, which filter by 项目类型 and
            // match on 项目编号.
            sb.AppendFormat("CREATE INDEX [IX_项目类型] ON [{0}]([项目类型] ASC,[项目编号] ASC)", tbTempResult);
            da.ExecuteNonQuery(sb.ToString());

            return tbTempResult;
        }

        /// <summary>
        /// 店铺库存
        /// </summary>
        private void FillCStock(string tbTempResult)
        {
            // Adds one row per store, goods, color and Long with on-hand quantities. Only the 库存$
            // columns are filled; the other measures stay NULL in these rows.
            StockHelper stockHelper = new StockHelper(da);
            string tbResult = Generic.GetTmpTableName();
            // StockHelper writes into the temp table named by tbResult and may change the name
            // through ref, so the name is read only after the call.
            stockHelper.ReCalcStockByCustomer(tbGoodsFilter, "Goods_No", tbCustomerFilter, "Customer_ID", endDate, ref tbResult);

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(项目类型,项目编号, Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "库存$"));
            sb.AppendLine(", 库存$Total)");
            // The literal '店铺' marks store rows; UpdateOther and GetFirstTinDate select rows by
            // this tag.
            sb.AppendLine("select '店铺',a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            sb.AppendFormat(",{0} as Total \n", SizeField.GetSizeSumField(intSizeCount, "a."));
            sb.AppendLine("from [" + tbResult + "] a");
            // Groups the helper's rows so each store, goods, color and Long gets one summed row
            // here.
            sb.AppendLine("group by a.Customer_ID,a.Goods_No,a.ColorID,a.Long");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 仓库库存
        /// </summary>
        private void FillStock(string tbTempResult)
        {
            StockHelper stockHelper = new StockHelper(da);
            string tbResult = Generic.GetTmpTableName();
            // Same as FillCStock, but for warehouses tagged '仓库', keyed by Warehouse_No.
            stockHelper.ReCalcStockByWarehouse(tbGoodsFilter, "Goods_No", tbWarehouseFilter, "Warehouse_No", endDate, ref tbResult);

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(项目类型,项目编号, Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "库存$"));
            sb.AppendLine(", 库存$Total)");
            sb.AppendLine("select '仓库',a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            sb.AppendFormat(",{0} as Total \n", SizeField.GetSizeSumField(intSizeCount, "a."));
            sb.AppendLine("from [" + tbResult + "] a");
            sb.AppendLine("group by a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 店铺在途库存
        /// </summary>
        private void FillCStockForWay(string tbTempResult)
        {
            StockHelper stockHelper = new StockHelper(da);
            string tbResult = Generic.GetTmpTableName();
            // In-transit rows are separate rows; they only fill the 在途库存$ columns, so a store can
            // have both an on-hand row and an in-transit row for the same goods.
            stockHelper.ReCalcStockByCustomerForWay(tbGoodsFilter, "Goods_No", tbCustomerFilter, "Customer_ID", endDate, ref tbResult);

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO " + tbTempResult);
            sb.AppendLine("        ( 项目类型,项目编号, Goods_No,ColorID,Long");
            sb.AppendLine("          ," + SizeField.GetSizeFieldForInsert(intSizeCount, "在途库存$") + ", 在途库存$Total)");
            sb.AppendLine(" SELECT '店铺',a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
            sb.AppendLine("       ," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            sb.AppendLine("       ," + SizeField.GetSizeSumField(intSizeCount, "a.") + " as Total ");
            sb.AppendLine(" FROM [" + tbResult + "] a");
            sb.AppendLine(" GROUP BY a.Customer_ID,a.Goods_No,a.ColorID,a.Long");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 仓库在途库存
        /// </summary>
        private void FillStockForWay(string tbTempResult)
        {
            StockHelper stockHelper = new StockHelper(da);
            string tbResult = Generic.GetTmpTableName();
            // Warehouse counterpart of FillCStockForWay, tagged '仓库'.
            stockHelper.ReCalcStockByWarehouseForWay(tbGoodsFilter, "Goods_No", tbWarehouseFilter, "Warehouse_No", endDate, ref tbResult);

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO " + tbTempResult);
            sb.AppendLine("        ( 项目类型,项目编号, Goods_No,ColorID,Long");
            sb.AppendLine("          ," + SizeField.GetSizeFieldForInsert(intSizeCount, "在途库存$") + ", 在途库存$Total)");
            sb.AppendLine(" SELECT '仓库',a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
            sb.AppendLine("       ," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            sb.AppendLine("       ," + SizeField.GetSizeSumField(intSizeCount, "a.") + " as Total ");
            sb.AppendLine(" FROM [" + tbResult + "] a");
            sb.AppendLine(" GROUP BY a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 统计库存合计
        /// </summary>
        private void CalcStockTotal(string tbTempResult)
        {
            // Works row by row, and the ISNULL calls cover the measure a row lacks. For example,
            // an on-hand row with 库存$Total 10 gets 10, and an in-transit row with 在途库存$Total 4
            // gets 4. When GetResult sums them, 14 is the grand total.
            sb.Length = 0;
            sb.AppendLine(" UPDATE [" + tbTempResult + "] SET 库存合计$Total = ISNULL(在途库存$Total,0) + ISNULL(库存$Total,0)");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine(string.Format("    , 库存合计$S{0} = ISNULL(在途库存$S{0},0) + ISNULL(库存$S{0},0)", i.ToString()));
            }

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 有效库存合计
        /// </summary>
        /// <param name="tbTempResult"></param>
        private void CalcEffectiveStockTotal(string tbTempResult)
        {
            sb.Length = 0;
            // Also per row. An on-hand row with 10 gets 占用数 10, and a usable row with 7 gets 0 − 7
            // = −7. GetResult sums them to 3, which is stock minus usable stock.
            sb.AppendLine(" UPDATE [" + tbTempResult + "] SET 占用数$Total = ISNULL(库存$Total,0) - ISNULL(可用库存$Total,0)");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine(string.Format("    , 占用数$S{0} = ISNULL(库存$S{0},0) - ISNULL(可用库存$S{0},0)", i.ToString()));
            }

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 补充其它字段
        /// </summary>
        private void UpdateOther(string tbTempResult)
        {
            // Store rows take their name from Customer and warehouse rows from Warehouse. Both
            // take the owner's Company_ID, the company abbreviation and the planned company cost
            // for that goods.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("UPDATE a SET a.项目简称=b.Abbrev");
            sb.AppendLine("     ,a.Company_ID=b.Company_ID");
            sb.AppendLine("     ,a.Company_Abv=c.Company_Abv");
            sb.AppendLine("     ,a.CompanyCostPlanPrice=d.CostPrice");
            sb.AppendFormat("FROM {0} a ", tbTempResult);
            // INNER JOIN: a row whose 项目编号 has no Customer match is left with the empty 项目简称 and
            // NULL Company_ID. The LEFT JOINs leave Company_Abv or CompanyCostPlanPrice NULL when
            // no match exists.
            sb.AppendLine("     INNER JOIN Customer b ON a.项目编号=b.Customer_ID");
            sb.AppendLine("     LEFT JOIN Company c ON b.Company_ID=c.Company_ID");
            sb.AppendLine("     LEFT JOIN CompanyCostPlan d ON b.Company_ID = d.Company_ID and a.Goods_No = d.Goods_No");
            sb.AppendLine("WHERE a.项目类型='店铺'");

            da.ExecuteNonQuery(sb.ToString());

            // The builder is not cleared, so this execution runs the store UPDATE a second time
            // along with the warehouse one.
            sb.AppendLine("UPDATE a SET a.项目简称=b.Warehouse_Na");
            sb.AppendLine("     ,a.Company_ID=b.Company_ID");
            sb.AppendLine("     ,a.Company_Abv=c.Company_Abv");
            sb.AppendLine("     ,a.CompanyCostPlanPrice=d.CostPrice");
            sb.AppendFormat("FROM {0} a ", tbTempResult);
            sb.AppendLine("     INNER JOIN Warehouse b ON a.项目编号=b.Warehouse_No");
            sb.AppendLine("     LEFT JOIN Company c ON b.Company_ID=c.Company_ID");
            sb.AppendLine("     LEFT JOIN CompanyCostPlan d ON b.Company_ID = d.Company_ID and a.Goods_No = d.Goods_No");
            sb.AppendLine("WHERE a.项目类型='仓库'");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 店铺可用库存
        /// </summary>
        private void FillUsableCStock(string tbTempResult)
        {
            StockHelper stockHelper = new StockHelper(da);
            string tbResult = Generic.GetTmpTableName();
            // Usable stock takes no endDate, so it is the current figure even when the report has
            // an EndDate.
            stockHelper.ReCalcUsableStockByCustomer(tbGoodsFilter, "Goods_No", tbCustomerFilter, "Customer_ID", ref tbResult);

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO " + tbTempResult);
            sb.AppendLine("        ( 项目类型, 项目编号, Goods_No, ColorID, Long");
            sb.AppendLine("          ," + SizeField.GetSizeFieldForInsert(intSizeCount, "可用库存$") + ", 可用库存$Total)");
            sb.AppendLine(" SELECT '店铺',a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
            sb.AppendLine("       ," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            sb.AppendLine("       ," + SizeField.GetSizeSumField(intSizeCount, "a.") + " as Total");
            sb.AppendLine(" FROM [" + tbResult + "] a");
            sb.AppendLine(" GROUP BY a.Customer_ID,a.Goods_No,a.ColorID,a.Long");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 仓库可用库存
        /// </summary>
        private void FillUsableStock(string tbTempResult)
        {
            StockHelper stockHelper = new StockHelper(da);
            string tbResult = Generic.GetTmpTableName();
            stockHelper.ReCalcUsableStockByWarehouse(tbGoodsFilter, "Goods_No", tbWarehouseFilter, "Warehouse_No", ref tbResult);

            sb.Length = 0;
            sb.AppendLine(" INSERT INTO " + tbTempResult);
            sb.AppendLine("        ( 项目类型, 项目编号,  Goods_No, ColorID, Long ");
            sb.AppendLine("          ," + SizeField.GetSizeFieldForInsert(intSizeCount, "可用库存$") + ", 可用库存$Total)");
            sb.AppendLine(" SELECT '仓库',a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");
            sb.AppendLine("       ," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            sb.AppendLine("       ," + SizeField.GetSizeSumField(intSizeCount, "a.") + " as Total ");
            sb.AppendLine(" FROM [" + tbResult + "] a");
            sb.AppendLine(" GROUP BY a.Warehouse_No,a.Goods_No,a.ColorID,a.Long");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 取这个商品目前的实际成本价
        /// </summary>
        private string GetCostPrice()
        {
            //取这个商品目前的实际成本价
            string tbCost = Generic.GetTmpTableName();
            CostHelper ch = new CostHelper(da);
            // The actual cost table is computed as of today, whatever EndDate was chosen.
            ch.CalCost(tbGoodsFilter, "Goods_No", DateTime.Today, ref tbCost);
            return tbCost;
        }

        /// <summary>
        /// 公司成本价
        /// </summary>
        private string GetCompanyCostPrice(string tbTempResult)
        {
            // Reads the companies that UpdateOther put on result rows, so company cost is only
            // computed for companies that appear in the report.
            System.Data.DataTable tbCompany = da.ExecuteQueryDataTable("SELECT DISTINCT Company_ID FROM " + tbTempResult);  //取存在业务发生的店铺策划方
            string tbCostTotal = Generic.GetTmpTableName();
            string tbCost = Generic.GetTmpTableName();
            StringBuilder sb = new StringBuilder();
            // Creates an empty collector table typed like Company_ID, Goods_No and CostPrice.
            sb.AppendLine("select top 0 c.Company_ID,vp.Goods_No,vp.CostPrice");
            sb.AppendLine("into " + tbCostTotal);
            sb.AppendLine("from Company c,vPlan vp");
            da.ExecuteNonQuery(sb.ToString());

            CostHelper ch = new CostHelper(da);
            foreach (DataRow row in tbCompany.Rows)
            {
                // Blank or whitespace company IDs are skipped, so rows without a company get no
                // company cost.
                string companyId = ConvertService.ConvertToString(row[0]);
                if (string.IsNullOrWhiteSpace(companyId))
                {
                    continue;
                }

                sb.Length = 0;
                //取公司成本价
                ch.CalCompanyCost(tbGoodsFilter, "Goods_No", companyId, DateTime.Today, ref tbCost);
                // The company ID is written as a quoted literal with single quotes doubled, so an
                // ID containing a quote still forms valid SQL.
                sb.AppendLine("insert into " + tbCostTotal);
                sb.AppendFormat("select '{0}',Goods_No,CostPrice \n", companyId.Replace("'", "''"));
                sb.AppendLine("from " + tbCost);
                da.ExecuteNonQuery(sb.ToString());
                // The per-company table is dropped after each copy, so the next company's call
                // does not find it left over.
                da.ExecuteNonQuery("Drop Table " + tbCost);
            }

            sb.Length = 0;
            // GetResult joins this table on Goods_No and Company_ID.
            sb.AppendFormat("CREATE INDEX [K_Company_ID] ON [{0}]([Company_ID] ASC)", tbCostTotal);//指定排序的索引，加快后续的关联查询
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendFormat("CREATE INDEX [K_Goods_No] ON [{0}]([Goods_No] ASC)", tbCostTotal);//指定排序的索引，加快后续的关联查询
            da.ExecuteNonQuery(sb.ToString());

            return tbCostTotal;
        }

        /// <summary>
        /// Fills 第一次到货日期 with the earliest posted Type=1 receipt date. For warehouses this comes
        /// from PuReceipt, and for stores from ShopTin matched on TinShop. Only codes and goods in
        /// the current filters are included.
        /// </summary>
        private void GetFirstTinDate(string tbTempResult)
        {
            string tbWarehouseMinTime = Generic.GetTmpTableName();
            string tbCustomerMinTime = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select t1.WareHouse_No,t2.Goods_No,t3.ColorId,t3.Long,min(Receipt_Date) as FirstTime");
            sb.AppendLine("into " + tbWarehouseMinTime);
            sb.AppendLine("from PuReceipt t1");
            sb.AppendLine("inner join PuReceiptGoods t2 on t1.PuReceiptId=t2.PuReceiptId ");
            sb.AppendLine("inner join PuReceiptDetail t3 on t2.PuReceiptGoodsId=t3.PuReceiptGoodsId");
            // Only posted documents of Type 1 count; others never set the first-arrival date.
            sb.AppendLine("where t1.Posted=1 and t1.Type=1 ");
            sb.AppendFormat("and Exists(select 1 from {0} where Warehouse_No=t1.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where Goods_No=t2.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("group by t1.WareHouse_No,t2.Goods_No,t3.ColorId,t3.Long");
            sb.AppendLine("select t1.TinShop as Customer_ID,t2.Goods_No,t3.ColorId,t3.Long,min(Tin_Date) as FirstTime");
            sb.AppendLine("into " + tbCustomerMinTime);
            sb.AppendLine("from ShopTin t1 ");
            sb.AppendLine("inner join ShopTinGoods t2 on t1.ShopTinId=t2.ShopTinId ");
            sb.AppendLine("inner join ShopTinDetail t3 on t2.ShopTinGoodsId=t3.ShopTinGoodsId ");
            sb.AppendLine("where t1.Posted=1 and t1.Type=1 ");
            sb.AppendFormat("and Exists(select 1 from {0} where Customer_ID=t1.TinShop) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where Goods_No=t2.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("group by t1.TinShop,t2.Goods_No,t3.ColorId,t3.Long");

            // Both temp tables and both UPDATEs are built into one batch. It runs as a single
            // ExecuteNonQuery after the SELECT INTOs have created the tables it joins.
            sb.AppendLine("update " + tbTempResult);
            sb.AppendLine("set 第一次到货日期=b.FirstTime");
            sb.AppendFormat("from {0} a \n", tbTempResult);
            // Warehouse dates only go to '仓库' rows. The match is on goods, color and Long, so each
            // row gets its own variant's date.
            sb.AppendFormat("inner join {0} b on a.项目类型='仓库' and a.项目编号=b.Warehouse_No \n", tbWarehouseMinTime);
            sb.AppendLine("and a.Goods_No=b.Goods_No and a.ColorID=b.ColorID and a.Long=b.Long");

            sb.AppendLine("update " + tbTempResult);
            sb.AppendLine("set 第一次到货日期=b.FirstTime");
            sb.AppendFormat("from {0} a \n", tbTempResult);
            sb.AppendFormat("inner join {0} b on a.项目类型='店铺' and a.项目编号=b.Customer_ID \n", tbCustomerMinTime);
            sb.AppendLine("and a.Goods_No=b.Goods_No and a.ColorID=b.ColorID and a.Long=b.Long");

            da.ExecuteNonQuery(sb.ToString());

            // Dropped here because nothing after this method reads them.
            da.ExecuteNonQuery("Drop Table " + tbWarehouseMinTime);
            da.ExecuteNonQuery("Drop Table " + tbCustomerMinTime);
        }

        #region 行转列

        /// <summary>
        /// Turns the per-size columns into one row per size. Each result row is joined to every
        /// vGoodsSize row for its goods, and the CASE picks the S{i} column whose FieldName
        /// matches. For example, sizes S1='S' and S2='M' with 库存$S1=3 and 库存$S2=4 give a row for S
        /// with 库存$Total 3 and a row for M with 4.
        /// </summary>
        private void AlterRowToCol(string rowTable, string colTable)
        {
            sb.Length = 0;
            sb.Append(" SUM(CASE ");
            for (int i = 1; i <= intSizeCount; i++)
            {
                // # is a placeholder replaced below by each measure prefix, so one template serves
                // all five measures. The output column is prefix$Total.
                sb.AppendFormat(" WHEN GS.FieldName = 'S{0}' THEN ISNULL(A.#S{0},0) ", i.ToString());
            }
            sb.Append(" END) As #Total");
            string strSum = sb.ToString();

            sb.Length = 0;
            sb.AppendLine(" SELECT A.项目类型, A.项目编号, A.项目简称, A.Company_ID, A.Company_Abv, ");
            sb.AppendLine("        A.Goods_No, A.ColorID, A.Long, GS.Size, A.第一次到货日期, A.CompanyCostPlanPrice");
            sb.AppendLine("      , " + strSum.Replace("#", "库存$"));
            sb.AppendLine("      , " + strSum.Replace("#", "在途库存$"));
            sb.AppendLine("      , " + strSum.Replace("#", "库存合计$"));
            sb.AppendLine("      , " + strSum.Replace("#", "可用库存$"));
            sb.AppendLine("      , " + strSum.Replace("#", "占用数$"));
            sb.AppendLine(" INTO [" + colTable + "]");
            sb.AppendLine(" FROM [" + rowTable + "] A");
            // LEFT JOIN: goods with no vGoodsSize rows still appear, with Size NULL and NULL
            // totals, because the CASE has no ELSE.
            sb.AppendLine("      LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No");
            sb.AppendLine(" GROUP BY A.项目类型, A.项目编号, A.项目简称, A.Company_ID, A.Company_Abv,");
            sb.AppendLine("          A.Goods_No, A.ColorID, A.Long, GS.Size, A.第一次到货日期, A.CompanyCostPlanPrice");

            da.ExecuteNonQuery(sb.ToString());
        }

        #endregion

        /// <summary>
        /// 取得最终结果
        /// </summary>
        private DataSet GetResult(string tbTempResult, string tbCost, string tbCompanyCost)
        {
            // The markers #尺码# (show sizes) and #数量# (show totals) are flags in the item text, not
            // columns. They are read here and then removed.
            string outItem = outItemHelper.OutItem.Trim();//查询
            bool isShowSize = outItem.Contains("#尺码#");
            bool isShowAmount = outItem.Contains("#数量#");

            // For example, "ID, #尺码#, #数量#" becomes "ID". A marker at the start leaves a leading
            // comma, which is stripped later.
            outItem = outItem.Replace(", #尺码#", string.Empty).Replace(",#尺码#", string.Empty).Replace("#尺码#", string.Empty);
            outItem = outItem.Replace(", #数量#", string.Empty).Replace(",#数量#", string.Empty).Replace("#数量#", string.Empty);

            string tbResult = Generic.GetTmpTableName();

            DataSet ds;
            // Vertical mode pivots sizes into rows with AlterRowToCol and filters the pivoted
            // table. Horizontal mode keeps the size columns and filters tbTempResult directly.
            if (IsSizeVertical)
            {
                sb.Length = 0;
                if (isShowSize) sb.AppendLine(", t1.Size As 尺码");
                // After the pivot, prefix$Total holds one size's quantity, so this sum is the
                // per-size amount.
                if (isShowAmount) sb.AppendLine(", SUM(库存$Total) AS 库存$数量");
                if (isShowAmount) sb.AppendLine(", SUM(在途库存$Total) AS 在途库存$数量");
                if (isShowAmount) sb.AppendLine(", SUM(库存合计$Total) AS 库存合计$数量");
                if (isShowAmount) sb.AppendLine(", SUM(可用库存$Total) AS 可用库存$数量");
                if (isShowAmount) sb.AppendLine(", SUM(占用数$Total) AS 占用数$数量");
                outItem += sb.ToString();

                string tbColData = Generic.GetTmpTableName();
                AlterRowToCol(tbTempResult, tbColData);
                // Deletes pivoted rows where all five measures are zero or NULL. A NULL-size row
                // from goods without size data counts as zero and is removed too.
                if (!isShowZeroStock)
                {
                    sb.Length = 0;
                    sb.AppendLine(" DELETE FROM [" + tbColData + "]");
                    sb.AppendLine(" WHERE ISNULL(库存$Total,0) = 0 AND ISNULL(在途库存$Total,0) = 0");
                    sb.AppendLine("   AND ISNULL(库存合计$Total,0) = 0 AND ISNULL(可用库存$Total,0) = 0 AND ISNULL(占用数$Total,0) = 0");
                    da.ExecuteNonQuery(sb.ToString());
                }

                // The appended text starts with a comma, so an item list left empty would
                // otherwise begin with one.
                outItem = outItem.Trim();
                if (outItem.StartsWith(","))
                {
                    outItem = outItem.Substring(1);//去掉开头的逗号
                }

                sb.Length = 0;
                sb.AppendLine(" select " + outItem);
                sb.AppendLine(" into " + tbResult);
                sb.AppendFormat(" from {0} t1 \n", tbColData);
                sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
                sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
                // The barcode table is built from the pivoted data and joined per size, so each
                // size row can carry its own barcode.
                string tbBarcode = Generic.GetBarcodeTable(da, tbColData);
                sb.AppendFormat(" left join {0} bar on t1.Goods_No=bar.Goods_No and t1.[ColorID]=bar.[ColorID] and t1.[Long]=bar.[Long] and t1.Size=bar.Size \n", tbBarcode);
                // Checked against the same names as in pssOpenData, so the join is added only when
                // tbCost was created.
                if (outItem.Contains("实际成本价") || outItem.Contains("实际成本金额"))
                {
                    sb.AppendFormat("LEFT join {0} t3 on t3.Goods_No=t1.Goods_No \n", tbCost);
                }
                if (outItem.Contains("公司成本价") || outItem.Contains("公司成本金额"))
                {
                    sb.AppendFormat("LEFT join {0} t4 on t4.Goods_No=t1.Goods_No and t4.Company_ID=t1.Company_ID \n", tbCompanyCost);
                }
                if (outItem.Contains("计划成本") || outItem.Contains("物料成本") || outItem.Contains("加工成本"))
                {
                    sb.AppendLine("left join vPlan vp on vp.Goods_No=t1.Goods_No");
                }
                // DictSize supplies DisplayIndex, which is added to the grouping and ordering text
                // so sizes sort in their configured order rather than alphabetically.
                if (isShowSize) sb.AppendLine("       left join DictSize ds ON g.Size_Class = ds.Size_Class AND t1.Size = ds.Size");
                if (isShowSize) sb.AppendLine(outItemHelper.GroupItem + ", t1.Size, ds.DisplayIndex");
                else sb.AppendLine(outItemHelper.GroupItem);
                if (isShowSize) sb.AppendLine(outItemHelper.OrderItem + ", ds.DisplayIndex");
                else sb.AppendLine(outItemHelper.OrderItem);
            }
            else
            {
                // Horizontal mode keeps one column per size, and each S{i} is summed across all
                // rows that fall into one output group.
                sb.Length = 0;
                string strSum = string.Empty;
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // ISNULL is needed because each source row fills only one measure. Without it,
                    // an in-transit row's NULL 库存$S1 would not count as zero.
                    sb.AppendFormat(", SUM(ISNULL(t1.#S{0},0)) As #S{0}", i.ToString());
                }
                strSum = sb.ToString();

                sb.Length = 0;
                if (isShowSize) sb.AppendLine(strSum.Replace("#", "库存$"));
                if (isShowAmount) sb.AppendLine(", SUM(库存$Total) AS 库存$数量");
                if (isShowSize) sb.AppendLine(strSum.Replace("#", "在途库存$"));
                if (isShowAmount) sb.AppendLine(", SUM(在途库存$Total) AS 在途库存$数量");
                if (isShowSize) sb.AppendLine(strSum.Replace("#", "库存合计$"));
                if (isShowAmount) sb.AppendLine(", SUM(库存合计$Total) AS 库存合计$数量");
                if (isShowSize) sb.AppendLine(strSum.Replace("#", "可用库存$"));
                if (isShowAmount) sb.AppendLine(", SUM(可用库存$Total) AS 可用库存$数量");
                if (isShowSize) sb.AppendLine(strSum.Replace("#", "占用数$"));
                if (isShowAmount) sb.AppendLine(", SUM(占用数$Total) AS 占用数$数量");
                outItem += sb.ToString();

                // The deletion works on source rows before grouping. A row is removed only if all
                // five totals are zero or NULL; an on-hand row of 0 beside a usable row of 5
                // leaves the usable row.
                if (!isShowZeroStock)
                {//不显示零库存
                    sb.Length = 0;
                    sb.AppendLine(" DELETE FROM [" + tbTempResult + "]");
                    sb.AppendLine(" WHERE ISNULL(库存$Total,0) = 0 AND ISNULL(在途库存$Total,0) = 0");
                    sb.AppendLine("   AND ISNULL(库存合计$Total,0) = 0 AND ISNULL(可用库存$Total,0) = 0 AND ISNULL(占用数$Total,0) = 0");
                    da.ExecuteNonQuery(sb.ToString());
                }

                outItem = outItem.Trim();
                if (outItem.StartsWith(","))
                {
                    outItem = outItem.Substring(1);//去掉开头的逗号
                }

                sb.Length = 0;
                sb.AppendLine(" select " + outItem);
                // Adds the goods' size class to each output row as __SizeClass__, alongside the
                // selected items.
                sb.AppendLine("  , MIN(g.Size_Class) AS __SizeClass__");
                sb.AppendLine(" into " + tbResult);
                sb.AppendFormat(" from {0} t1 \n", tbTempResult);
                sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
                sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");

                if (outItem.Contains("实际成本价") || outItem.Contains("实际成本金额"))
                {
                    sb.AppendFormat("LEFT join {0} t3 on t3.Goods_No=t1.Goods_No \n", tbCost);
                }
                if (outItem.Contains("公司成本价") || outItem.Contains("公司成本金额"))
                {
                    sb.AppendFormat("LEFT join {0} t4 on t4.Goods_No=t1.Goods_No and t4.Company_ID=t1.Company_ID \n", tbCompanyCost);
                }
                if (outItem.Contains("计划成本") || outItem.Contains("物料成本") || outItem.Contains("加工成本"))
                {
                    sb.AppendLine("left join vPlan vp on vp.Goods_No=t1.Goods_No");
                }
                sb.AppendLine(outItemHelper.GroupItem);
                sb.AppendLine(outItemHelper.OrderItem);
            }
            // Runs whichever query the branch built; in both branches sb holds the final SELECT …
            // INTO tbResult.
            da.ExecuteNonQuery(sb.ToString());

            //返回到客户端
            ds = Generic.BuildPageDataTable(da, tbResult);
            // The rows come from BuildPageDataTable over tbResult, not from the DataSet built in
            // this method's branches.
            return ds;
        }


    }
}
