/*
 * Produces a stock report that puts store (customer) and warehouse inventory in one table, valued
 * at company cost plan prices. Calculate runs InitData, which opens one connection, builds
 * warehouse, customer and goods filter tables limited by the user's rights, and reads the required
 * DateEnd. pssOpenData then creates an empty result table and appends the store rows and then the
 * warehouse rows that StockHelper computes with that date. Finally it selects the configured
 * output items over the filled table. The field buffer sb and the connection da are shared by all
 * these steps, so CreateTempTable must come before the two inserts and GetResult must come after
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    public class Rptkjc
    {
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// 尺码数量
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();
        /// <summary>
        /// Named in pssOpenData, created empty by CreateTempTable, filled by GetCStock and
        /// GetStock, and read by GetResult.
        /// </summary>
        private string tbTempResult;
        private DataAccess da;
        private DataSet _DsCondition;
        private string _UserNo;
        private string tbGoodsFilter;
        private string tbCustomerFilter;
        private string tbWarehouseFilter;
        /// <summary>
        /// Passed to both StockHelper calls as their date.
        /// </summary>
        private DateTime dateEnd;
        private OutItemHelper outItemHelper = new OutItemHelper();

        public DataSet DsCondition
        {
            set => _DsCondition = value;
        }

        public string UserNo
        {
            set => _UserNo = value;
        }

        /// <summary>
        /// Requires an OtherFilter table with a DateEnd row: a missing table leaves the indexer
        /// returning null and throws NullReferenceException, and a missing row makes [0] throw
        /// IndexOutOfRangeException.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            //根据权限取得可看仓库集合
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            else
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            // Indexes the ID column of each filter table, the column named to StockHelper as the
            // key.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            //根据权限取得可看客户集合
            if (_DsCondition.Tables.Contains("CustomerFilter"))
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            else
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            //根据权限取得可看商品集合
            if (_DsCondition.Tables.Contains("GoodsFilter"))
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            else
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //其他条件
            dateEnd = Convert.ToDateTime(_DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'")[0]["Data"]);

            //输出格式
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            tbTempResult = Generic.GetTmpTableName();
            CreateTempTable();
            GetCStock();
            GetStock();
            DataSet result = GetResult();

            //取得尺码
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            // Detaches the table from its current DataSet, since one DataTable cannot be added to
            // two; the connection is closed only after this fetch.
            if (dtSizeClass.DataSet != null) dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            result.Tables.Add(dtSizeClass);
            da.Close();
            da.ManualConnection = false;
            result.AcceptChanges();
            return result;
        }

        private void CreateTempTable()
        {
            sb.Length = 0;
            sb.Length = 0;

            // SELECT TOP 0 ... INTO creates tbTempResult with these column types and no rows.
            // S1..Sn and Total take the type of CheckGoods.Quantity, 存货单位类型 holds the '店铺' or '仓库'
            // label and 存货单位 holds a name followed by a code in parentheses.
            sb.AppendLine("select top 0 CAST('' as varchar(10)) as 存货单位类型, cast('' as varchar(50)) as 存货单位,Goods_No,ColorID,Long");
            sb.AppendLine(",cast(0 as decimal(30,2)) as CompanyCostPlanPrice");
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.AppendLine(",b.Quantity AS S" + i.ToString());
            }
            sb.AppendLine(",b.Quantity as Total");
            sb.AppendLine(",cast(0 as decimal(30,2)) as CompanyCostPlanAmount");
            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from [Check] a,CheckGoods b,CheckDetail c");
            da.ExecuteNonQuery(sb.ToString());
        }

        private void GetCStock()
        {
            String tbTmpStockCheckCheckData = Generic.GetTmpTableName();
            StockHelper _SH = new StockHelper(da);

            // The name of the stock table is passed by ref so StockHelper can fill in or change
            // it; the insert below reads whatever name it holds afterwards.
            _SH.ReCalcStockByCustomer(tbGoodsFilter, "ID", tbCustomerFilter, "ID", dateEnd, ref tbTmpStockCheckCheckData);
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(存货单位类型,存货单位,Goods_No,ColorID,Long, CompanyCostPlanPrice");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, ""));
            sb.AppendLine(",Total, CompanyCostPlanAmount)");
            // Store rows show, for example, Abbrev "East" and Customer_ID "C01  " as "East(C01)"
            // after Rtrim.
            sb.AppendLine("select '店铺', ct.Abbrev+'('+Rtrim(a.Customer_ID)+')',a.Goods_No,a.ColorID,a.Long, cpyp.CostPrice");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));
            // The amount is the summed per-row size total times the cost price; with no
            // CompanyCostPlan row, the left join leaves the price and the amount null.
            sb.AppendFormat(",SUM({0} * cpyp.CostPrice) \n", SizeField.GetSizeAddField(intSizeCount, "a."));
            sb.AppendFormat("from {0} a \n", tbTmpStockCheckCheckData);
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine("left join CompanyCostPlan cpyp on cpyp.Company_ID = ct.Company_ID and cpyp.Goods_No = a.Goods_No");
            // CostPrice is grouped so it can be selected without aggregation beside the sums.
            sb.AppendLine("group by ct.Abbrev,a.Customer_ID,a.Goods_No,a.ColorID,a.Long, cpyp.CostPrice");
            da.ExecuteNonQuery(sb.ToString());
            // The intermediate stock table is dropped once its rows are copied.
            da.ExecuteNonQuery("DROP TABLE " + tbTmpStockCheckCheckData);
        }

        private void GetStock()
        {
            string tbTmpStockCheckCheckData = Generic.GetTmpTableName();
            StockHelper _SH = new StockHelper(da);

            // Same steps as GetCStock, but the stock is kept per warehouse and labelled '仓库' with
            // the warehouse name and number.
            _SH.ReCalcStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", dateEnd, ref tbTmpStockCheckCheckData);
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(存货单位类型,存货单位,Goods_No,ColorID,Long, CompanyCostPlanPrice");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, ""));
            sb.AppendLine(",Total, CompanyCostPlanAmount)");
            sb.AppendLine("select '仓库', w.Warehouse_Na+'('+Rtrim(a.Warehouse_No)+')',a.Goods_No,a.ColorID,a.Long, cpyp.CostPrice");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));
            sb.AppendFormat(",SUM({0} * cpyp.CostPrice) \n", SizeField.GetSizeAddField(intSizeCount, "a."));
            sb.AppendFormat("from {0} a \n", tbTmpStockCheckCheckData);
            sb.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine("left join CompanyCostPlan cpyp on cpyp.Company_ID = w.Company_ID and cpyp.Goods_No = a.Goods_No");
            sb.AppendLine("group by w.Warehouse_Na,a.Warehouse_No,a.Goods_No,a.ColorID,a.Long, cpyp.CostPrice");
            da.ExecuteNonQuery(sb.ToString());
            da.ExecuteNonQuery("DROP TABLE " + tbTmpStockCheckCheckData);
        }

        /// <summary>
        /// Unlike RptOrder, the output, group and order text is used verbatim with no size
        /// placeholder; vPlan is joined only when the output mentions 计划成本, 物料成本 or 加工成本.
        /// </summary>
        private DataSet GetResult()
        {
            string outItem = outItemHelper.OutItem;

            string tbTmpResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select " + outItem);
            sb.AppendLine(" into " + tbTmpResult);
            sb.AppendFormat(" from {0} t1 \n", tbTempResult);
            sb.AppendLine(" inner join Goods G on G.Goods_No=t1.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            if (outItem.Contains("计划成本") || outItem.Contains("物料成本") || outItem.Contains("加工成本"))
            {
                sb.AppendLine(" left join vPlan vp on vp.Goods_No=t1.Goods_No");
            }
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());

            DataSet ds = Generic.BuildPageDataTable(da, tbTmpResult);
            return ds;
        }
    }
}
