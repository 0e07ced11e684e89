/*
 * Builds a per-check sales detail report from posted Check and CheckL documents, where each goods
 * and color line carries several amount totals and the customer's stock for that goods and color.
 * Calculate runs InitData, which opens the manually held connection, builds indexed customer and
 * goods filter tables, and reads the required date range and output items. pssOpenData then stages
 * the matching lines, builds a per-customer stock table through StockHelper as of dateEnd, joins
 * both in GetResult and closes the connection. The shared builder sb and connection da are used by
 * every step in turn.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 零售小票报表对象
    /// </summary>
    public class Rptlsxc
    {
        #region 成员变量
        DataAccess da;
        StringBuilder sb = new StringBuilder();
        private int intSizeCount = Commons.GetSizeCount();

        private DataSet _DsCondition;
        private string _UserNo;
        string tbGoodsFilter;
        string tbCustomerFilter;
        /// <summary>
        /// Both bounds are read from OtherFilter in InitData; dateEnd also serves as the date for
        /// the stock calculation.
        /// </summary>
        DateTime dateBegin;
        DateTime dateEnd;
        OutItemHelper outItemHelper = new OutItemHelper();
        #endregion

        #region 属性
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion

        #region 计算

        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            // An OtherFilter table with DateBegin and DateEnd rows is required here. A missing row
            // makes the [0] index throw rather than leaving the range open.
            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
            dateBegin = Convert.ToDateTime(dtOtherFilter.Select("ID = 'DateBegin'")[0]["Data"]);
            dateEnd = Convert.ToDateTime(dtOtherFilter.Select("ID = 'DateEnd'")[0]["Data"]);
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算
        /// </summary>
        /// <returns>数据集合</returns>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            // This one temporary table name is passed from the staging step to the stock step and
            // to the result query.
            String tbCheck = Generic.GetTmpTableName();
            GetCheckData(tbCheck);

            string CustomerStock = GetCustomerStockTable(tbCheck);

            DataSet oDataSet = GetResult(tbCheck, CustomerStock);

            da.Close();
            da.ManualConnection = false;

            oDataSet.AcceptChanges();
            return oDataSet;
        }

        /// <summary>
        /// 获得符合条件的数据
        /// </summary>
        /// <param name="tbCheck">临时表名</param>
        private void GetCheckData(string tbCheck)
        {
            sb.Length = 0;
            // Rows are grouped per check, customer, goods, color, check date and the two line
            // prices. One goods and color in a check can therefore yield several rows when its
            // lines carry different prices.
            sb.AppendLine("select A.CheckID,A.Customer_ID,ct.Abbrev,g.goods_no,g.goods_name,cl.colorid,cast(A.checkDate as datetime) checkDate,D.[DiscountPrice],D.[Pre_DiscountPrice]");
            sb.AppendFormat(", {0} AS Quantity \n", SizeField.GetSizeSumField(intSizeCount, "cl."));
            // NULL prices count as 0. LAmount uses the line UnitPrice, DAmount the UnitPrice from
            // Goods, SAmount the DiscountPrice and JAmount the BalancePrice.
            sb.AppendFormat(", SUM({0} * IsNull(D.[UnitPrice], 0)) AS LAmount \n", SizeField.GetSizeAddField(intSizeCount, "cl."));
            sb.AppendFormat(", SUM({0} * IsNull(G.[UnitPrice], 0)) AS DAmount \n", SizeField.GetSizeAddField(intSizeCount, "cl."));
            sb.AppendFormat(", SUM({0} * IsNull(D.[DiscountPrice], 0)) AS SAmount \n", SizeField.GetSizeAddField(intSizeCount, "cl."));
            sb.AppendFormat(", SUM({0} * IsNull(D.[BalancePrice], 0)) AS JAmount \n", SizeField.GetSizeAddField(intSizeCount, "cl."));
            sb.AppendFormat(", SUM({0} * IsNull(D.[Pre_DiscountPrice], 0)) AS Pre_DiscountPriceAmount \n", SizeField.GetSizeAddField(intSizeCount, "cl."));
            sb.AppendLine("INTO " + tbCheck);
            sb.AppendLine("from  [Check] A WITH (NOLOCK)");
            sb.AppendLine("inner join [Customer] as Ct on Ct.Customer_ID=A.Customer_ID ");
            sb.AppendLine("inner join [CheckGoods] as D WITH (NOLOCK) on D.CheckID=A.CheckID ");
            sb.AppendLine("inner join [CheckDetail] as cl  WITH (NOLOCK) on d.CheckGoodsID =cl.CheckGoodsID");
            sb.AppendLine("inner join [Goods] as   g on  g.Goods_no =D.Goods_no");
            // Only posted checks with a NULL or empty RetailOrderID count, and only the date part
            // of each bound is written.
            sb.AppendLine("where A.Posted=1 AND ISNULL(A.RetailOrderID,'') = '' and  A.CheckDate>='" + dateBegin.ToShortDateString() + "' and  A.CheckDate<='" + dateEnd.ToShortDateString() + "'");
            sb.AppendFormat("  AND EXISTS (SELECT 1 FROM {0} WHERE ID = A.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("  AND EXISTS (SELECT 1 FROM {0} WHERE ID = D.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("group by A.CheckID,A.Customer_ID,ct.Abbrev,g.goods_no,g.goods_name,cl.colorid,cast(A.checkDate as datetime),D.[DiscountPrice],D.[Pre_DiscountPrice] ");

            sb.AppendLine("");
            // Appends the CheckL rows in the same batch. The INSERT names no columns, so this
            // select list must keep the same order and count as the SELECT INTO above.
            sb.AppendLine(" INSERT INTO " + tbCheck);
            sb.AppendLine("select A.CheckID,A.Customer_ID,ct.Abbrev,g.goods_no,g.goods_name,cl.colorid,cast(A.checkDate as datetime) checkDate,D.[DiscountPrice],D.[Pre_DiscountPrice]");
            sb.AppendFormat(", {0} AS Quantity \n", SizeField.GetSizeSumField(intSizeCount, "cl."));
            sb.AppendFormat(", SUM({0} * IsNull(D.[UnitPrice], 0)) AS LAmount \n", SizeField.GetSizeAddField(intSizeCount, "cl."));
            sb.AppendFormat(", SUM({0} * IsNull(G.[UnitPrice], 0)) AS DAmount \n", SizeField.GetSizeAddField(intSizeCount, "cl."));
            sb.AppendFormat(", SUM({0} * IsNull(D.[DiscountPrice], 0)) AS SAmount \n", SizeField.GetSizeAddField(intSizeCount, "cl."));
            sb.AppendFormat(", SUM({0} * IsNull(D.[BalancePrice], 0)) AS JAmount \n", SizeField.GetSizeAddField(intSizeCount, "cl."));
            sb.AppendFormat(", SUM({0} * IsNull(D.[Pre_DiscountPrice], 0)) AS Pre_DiscountPriceAmount \n", SizeField.GetSizeAddField(intSizeCount, "cl."));
            sb.AppendLine("from  [CheckL] A WITH (NOLOCK)");
            sb.AppendLine("inner join [Customer] as Ct on Ct.Customer_ID=A.Customer_ID ");
            sb.AppendLine("inner join [CheckLGoods] as D WITH (NOLOCK) on D.CheckID=A.CheckID ");
            sb.AppendLine("inner join [CheckLDetail] as cl  WITH (NOLOCK) on d.CheckGoodsID =cl.CheckGoodsID");
            sb.AppendLine("inner join [Goods] as   g on  g.Goods_no =D.Goods_no");
            sb.AppendLine("where A.Posted=1 AND ISNULL(A.RetailOrderID,'') = '' and  A.CheckDate>='" + dateBegin.ToShortDateString() + "' and  A.CheckDate<='" + dateEnd.ToShortDateString() + "'");
            sb.AppendFormat("  AND EXISTS (SELECT 1 FROM {0} WHERE ID = A.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("  AND EXISTS (SELECT 1 FROM {0} WHERE ID = D.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("group by A.CheckID,A.Customer_ID,ct.Abbrev,g.goods_no,g.goods_name,cl.colorid,cast(A.checkDate as datetime),D.[DiscountPrice],D.[Pre_DiscountPrice] ");
            // Both statements go to the server in one call: the INTO creates the table before the
            // INSERT fills it.
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获得最终查询结果
        /// </summary>
        /// <param name="tbCheck">临时表名</param>
        /// <param name="CustomerStock">客户商品结存数量,Customer_ID,Goods_No,ColorID,CustomerStock</param>
        /// <returns></returns>
        private DataSet GetResult(string tbCheck, string CustomerStock)
        {
            String tbOutResult = Generic.GetTmpTableName();
            sb.Length = 0;
            // OutItem, GroupItem and OrderItem are inserted verbatim and may use the aliases a, g,
            // ct, vgc, CS and dc.
            sb.AppendLine("SELECT " + outItemHelper.OutItem);
            sb.AppendLine(" INTO " + tbOutResult);
            sb.AppendFormat(" FROM {0} a \n", tbCheck);
            sb.AppendLine("INNER JOIN [Goods] g ON  g.Goods_no =a.Goods_no");
            sb.AppendLine("INNER JOIN [Customer] ct ON ct.Customer_ID = a.Customer_ID ");
            sb.AppendLine("INNER JOIN [vGoodsColor] vgc ON vgc.Goods_No = a.Goods_No AND vgc.ColorID = a.ColorID");
            // The LEFT JOIN keeps lines that have no stock row, whose stock values then come out
            // NULL. This format string ends without a line break, so the next line starts with a
            // space to keep the SQL tokens apart.
            sb.AppendFormat("LEFT JOIN {0} CS ON CS.Customer_ID = a.Customer_ID AND CS.Goods_No = a.Goods_No AND CS.ColorID = a.ColorID",CustomerStock);
            sb.AppendLine(" LEFT JOIN DictColor dc ON vgc.ColorID = dc.ColorID");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());
            DataSet oDataSet = Generic.BuildPageDataTable(da, tbOutResult);
            return oDataSet;
        }

        /// <summary>
        /// 获取客户商品的结存数量
        /// </summary>
        /// <param name="tbCheck">临时表名</param>
        /// <returns>客户商品结存数量,Customer_ID,Goods_No,ColorID,CustomerStock</returns>
        public string GetCustomerStockTable(string tbCheck)
        {
            // Can be called on its own: when da is null, InitData runs first, which needs
            // DsCondition and UserNo to be set.
            if (da == null) InitData();
            string CustomerStock = DatabaseService.NewTempTableName();

            StockHelper da1 = new StockHelper(da);
            // The name is passed by ref, so the helper may hand back a different table name, and
            // the queries below use whichever name it returns. Stock is computed for the filtered
            // goods and customers as of dateEnd.
            da1.ReCalcStockByCustomer(tbGoodsFilter, "ID", tbCustomerFilter, "ID", dateEnd, ref CustomerStock);

            string tbCustomerStock = DatabaseService.NewTempTableName();
            sb.Length = 0;
            // Collapses the helper's rows to one per customer, goods and color, summing the size
            // quantities into CustomerStock to match the three keys that GetResult joins on.
            sb.AppendLine(" SELECT a.Customer_ID,a.Goods_No,a.ColorID");
            sb.AppendLine("       ," + SizeField.GetSizeSumField(intSizeCount, "a.") + " as CustomerStock ");
            sb.AppendLine(" INTO " + tbCustomerStock);
            sb.AppendLine(" FROM [" + CustomerStock + "] a");
            sb.AppendLine(" GROUP BY a.Customer_ID,a.Goods_No,a.ColorID");
            da.ExecuteNonQuery(sb.ToString());

            return tbCustomerStock;
        }

        #endregion
    }
}
