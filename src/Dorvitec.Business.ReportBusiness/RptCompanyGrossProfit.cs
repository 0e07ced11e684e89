/*
 * Builds a company gross-profit report per customer and goods. InitData opens one connection,
 * builds the operator's customer and goods filter tables, reads the optional DateBegin and DateEnd
 * bounds and loads the output column spec. pssOpenData creates an empty work table and fills it
 * from three posted sources: deliveries of type 1, wholesale returns of type 3 with negated
 * figures, and checks. Each source is grouped by customer and goods. GetResult totals those rows
 * against planned cost, fills each row's share of total profit as a percentage string and returns
 * a paged DataSet. All steps share the StringBuilder and the work table name, so they must run in
 * this order.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;

using Dorvitec.DB;

using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
	public class RptCompanyGrossProfit
	{
		/// <summary>
		/// Shared by every query step; each step clears it with Length = 0 before building its SQL.
		/// </summary>
		private StringBuilder sb = new StringBuilder();

		private DataSet _DsCondition;//条件数据源

		public DataSet DsCondition
		{
			set { _DsCondition = value; }
		}

		private string _UserNo;//操作员no

		public string UserNo
		{
			set { _UserNo = value; }
		}

		/// <summary>
		/// 条件下多个客户
		/// </summary>
		private string tbCustomerFilter;
		/// <summary>
		/// 条件下多个商品
		/// </summary>
		private string tbGoodsFilter;

		/// <summary>
		/// The DateTime values only matter when the matching flag below is true; the flags decide
		/// whether each source query gets a date bound.
		/// </summary>
		private DateTime _DateBegin;
		private DateTime _DateEnd;

		private bool _IsHasBeginDate = false;
		private bool _IsHasDateEnd = false;
		/// <summary>
		/// ado.net操作类
		/// </summary>
		DataAccess da;
		/// <summary>
		/// 查询出来的项目
		/// </summary>
		private OutItemHelper outItemHelper = new OutItemHelper();

		//尺码个数
		private int intSizeCount = 0;

		/// <summary>
		/// 初始化数据
		/// </summary>
		private void InitData()
		{
			//加载条件数据
			da = new DataAccess();
			da.ManualConnection = true;
			da.Connection = da.NewConnection();
			if (da.Connection.State == ConnectionState.Closed)
				da.Open();

			intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

			if (_DsCondition.Tables.Contains("CustomerFilter"))
			{
				tbCustomerFilter = Generic.GetCustomerFilterByRight(da
					, _DsCondition.Tables["CustomerFilter"], _UserNo);
			}
			else
			{
				tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
			}
			// Indexes ID because all three source queries test the customer and goods IDs with
			// EXISTS against these tables.
			da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

			if (_DsCondition.Tables.Contains("GoodsFilter"))
			{
				tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"]
					, _UserNo);
			}
			else
			{
				tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
			}
			da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

			//查询条件filter表
			if (_DsCondition.Tables.Contains("OtherFilter"))
			{
				DataRow[] drs = null;
				//开始日期
				_DateBegin = DateTime.MinValue;
				drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
				if (drs.Length > 0)
				{
					// Convert.ToDateTime parses the text with the current culture and throws
					// FormatException if the text cannot be parsed.
					_DateBegin = Convert.ToDateTime(drs[0]["Data"].ToString());
					_IsHasBeginDate = true;
				}

				drs = null;
				//结束日期
				_DateEnd = DateTime.MaxValue;
				drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
				if (drs.Length > 0)
				{
					_DateEnd = Convert.ToDateTime(drs[0]["Data"].ToString());
					_IsHasDateEnd = true;
				}

			}

			// Replaces the empty helper created by the field initializer with one built from the
			// OutItem table.
			outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
		}

		/// <summary>
		/// 计算报表
		/// </summary>
		/// <returns></returns>
		public DataSet Calculate()
		{
			InitData();
			return pssOpenData();
		}

		private DataSet pssOpenData()
		{
			//建立基础的临时表
			string tbTempResult = Generic.GetTmpTableName();
			CreateTempTable(tbTempResult);
			GetDelivery(tbTempResult);
			GetPureceipt(tbTempResult);
			GetCheck(tbTempResult);

			DataSet ds = GetResult(tbTempResult);

			// Closed only after GetResult has read the result into ds, since every step before it
			// needs the same open connection.
			da.Close();
			da.ManualConnection = false;

			ds.AcceptChanges();

			return ds;
		}

		private void CreateTempTable(string tbTempResult)
		{
			sb.Length = 0;
			// SELECT TOP 0 INTO copies the column types of Customer_ID, Goods_No and Quantity with
			// no rows. The two amounts are cast to DECIMAL(30,2), so inserted sums are stored at
			// two decimal places.
			sb.AppendLine("SELECT TOP 0 a.Customer_ID, b.Goods_No, b.Quantity");
			sb.AppendLine("     , CAST(0 AS DECIMAL(30, 2)) AS Amount");
			sb.AppendLine("     , CAST(0 AS DECIMAL(30, 2)) AS CompanyCostAmount");
			sb.AppendLine("INTO " + tbTempResult);
			sb.AppendLine("FROM    Delivery a");
			sb.AppendLine("        INNER JOIN DeliveryGoods b ON a.DeliveryID = b.DeliveryID");
			da.ExecuteNonQuery(sb.ToString());
		}

		private void GetDelivery(string tbTempResult)
		{
			sb.Length = 0;
			// The INSERT has no column list, so the SELECT order must match the work table:
			// Customer_ID, Goods_No, Quantity, Amount, CompanyCostAmount.
			sb.AppendLine("INSERT INTO " + tbTempResult);
			sb.AppendLine("SELECT  a.Customer_id, Goods_No, SUM(b.Quantity) AS Quantity,");
			// Revenue is valued at UnitPrice. For example, 3 units at 10.50 give an Amount of
			// 31.50.
			sb.AppendLine("        SUM(b.Quantity * b.UnitPrice) AS Amount,");
			sb.AppendLine("        SUM(b.Quantity * b.CompanyCostPrice) AS CompanyCostAmount");
			sb.AppendLine("FROM    Delivery a");
			sb.AppendLine("        INNER JOIN DeliveryGoods b ON a.DeliveryID = b.DeliveryID");
			sb.AppendLine("WHERE   a.Type = 1");
			sb.AppendLine("        AND a.Posted = 1");
			sb.AppendFormat("       AND EXISTS (SELECT 1 FROM [{0}] WHERE ID = a.Customer_ID) \n", tbCustomerFilter);
			sb.AppendFormat("       AND EXISTS (SELECT 1 FROM [{0}] WHERE ID = b.Goods_No) \n", tbGoodsFilter);
			if (_IsHasBeginDate)
			{
				// ToShortDateString drops the time of day and formats with the current culture;
				// the server then converts that text to a date. Both bounds are inclusive.
				sb.AppendFormat("     AND a.Delivery_Date >= '{0}' \n", _DateBegin.ToShortDateString());
			}
			if (_IsHasDateEnd)
			{
				sb.AppendFormat("     AND a.Delivery_Date <= '{0}' \n", _DateEnd.ToShortDateString());
			}
			sb.AppendLine("GROUP BY a.Customer_id, b.Goods_No");
			da.ExecuteNonQuery(sb.ToString());
		}

		private void GetPureceipt(string tbTempResult)
		{
			sb.Length = 0;
			sb.AppendLine("INSERT INTO " + tbTempResult);
			// Return figures are negated so GetResult's sums net them against deliveries. For
			// example, 2 returned at BalancePrice 8 give Quantity -2 and Amount -16.
			sb.AppendLine("SELECT  a.Customer_id, Goods_No, (-1)*SUM(b.Quantity) AS Quantity,");
			sb.AppendLine("         (-1)*SUM(b.Quantity * b.BalancePrice) AS Amount,");
			sb.AppendLine("         (-1)*SUM(b.Quantity * b.CompanyCostPrice) AS CompanyCostAmount");
			sb.AppendLine("FROM    Pureceipt a");
			sb.AppendLine("        INNER JOIN PureceiptGoods b ON a.PureceiptID = b.PureceiptID");
			// Only type-3 receipts whose ReturnType equals this literal are counted as returns.
			sb.AppendLine("WHERE   a.Type = 3 AND a.ReturnType = '批发'");
			sb.AppendLine("        AND a.Posted = 1");
			sb.AppendFormat("       AND EXISTS (SELECT 1 FROM [{0}] WHERE ID = a.Customer_ID) \n", tbCustomerFilter);
			sb.AppendFormat("       AND EXISTS (SELECT 1 FROM [{0}] WHERE ID = b.Goods_No) \n", tbGoodsFilter);
			if (_IsHasBeginDate)
			{
				sb.AppendFormat("     AND a.Receipt_Date >= '{0}' \n", _DateBegin.ToShortDateString());
			}
			if (_IsHasDateEnd)
			{
				sb.AppendFormat("     AND a.Receipt_Date <= '{0}' \n", _DateEnd.ToShortDateString());
			}
			sb.AppendLine("GROUP BY a.Customer_id, b.Goods_No");
			da.ExecuteNonQuery(sb.ToString());
		}

		private void GetCheck(string tbTempResult)
		{
			sb.Length = 0;
			sb.AppendLine("INSERT INTO " + tbTempResult);
			sb.AppendLine("SELECT  a.Customer_id, Goods_No, SUM(b.Quantity) AS Quantity,");
			sb.AppendLine("        SUM(b.Quantity * b.DiscountPrice) AS Amount,");
			sb.AppendLine("        SUM(b.Quantity * b.CompanyCostPrice) AS CompanyCostAmount");
			// Check is bracketed because CHECK is a reserved word in T-SQL.
			sb.AppendLine("FROM    [Check] a");
			sb.AppendLine("        INNER JOIN CheckGoods b ON a.CheckID = b.CheckID");
			// Unlike the other two sources, this one filters on Posted only, with no type
			// condition.
			sb.AppendLine("WHERE a.Posted = 1");
			sb.AppendFormat("       AND EXISTS (SELECT 1 FROM [{0}] WHERE ID = a.Customer_ID) \n", tbCustomerFilter);
			sb.AppendFormat("       AND EXISTS (SELECT 1 FROM [{0}] WHERE ID = b.Goods_No) \n", tbGoodsFilter);
			if (_IsHasBeginDate)
			{
				sb.AppendFormat("     AND a.CheckDate >= '{0}' \n", _DateBegin.ToShortDateString());
			}
			if (_IsHasDateEnd)
			{
				sb.AppendFormat("     AND a.CheckDate <= '{0}' \n", _DateEnd.ToShortDateString());
			}
			sb.AppendLine("GROUP BY a.Customer_id, b.Goods_No");
			da.ExecuteNonQuery(sb.ToString());
		}

		private DataSet GetResult(string tbTempResult)
		{
			string select = outItemHelper.OutItem;
			string result = Generic.GetTmpTableName();

			sb.Length = 0;
			sb.AppendLine(" SELECT " + select);
			sb.AppendLine("     , SUM(a.Quantity) AS 销售数");
			sb.AppendLine("     , SUM(a.Amount) AS 销售额");
			// vPlan is left-joined, so goods with no plan row give a NULL planned cost here. The
			// profit columns below use ISNULL and treat that cost as 0. For example, 5 units with
			// Amount 100 and no plan row give a planned profit of 100.
			sb.AppendLine("     , CAST(SUM(a.Quantity * VP.CostPrice) AS DECIMAL(30, 2)) AS 计划成本额");
			sb.AppendLine("     , SUM(a.CompanyCostAmount) AS 公司实际成本额");
			sb.AppendLine("     , SUM(ISNULL(a.Amount, 0)) - SUM(ISNULL(a.Quantity, 0) * ISNULL(VP.CostPrice, 0)) AS 公司计划毛利");
			sb.AppendLine("     , SUM(ISNULL(a.Amount, 0)) - SUM(ISNULL(a.CompanyCostAmount, 0)) AS 公司实际毛利");
			// The two share columns start as empty strings and are filled by the UPDATE below once
			// the totals are known.
			sb.AppendLine("     , CAST('' AS VARCHAR(20)) AS 计划毛利占比, CAST('' AS VARCHAR(20)) AS 实际毛利占比");
			sb.AppendLine(" INTO " + result);
			// The output spec and grouping text refer to the aliases a, ct, g and VP, so those
			// names must stay in step with it.
			sb.AppendFormat(" FROM {0} a \n", tbTempResult);
			sb.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.Customer_ID");
			sb.AppendLine("     INNER JOIN Goods g ON g.Goods_No = a.Goods_No");
			sb.AppendLine("     LEFT JOIN vPlan VP ON  VP.Goods_No = a.Goods_No");
			sb.AppendLine(outItemHelper.GroupItem);
			sb.AppendLine(outItemHelper.OrderItem);
			da.ExecuteNonQuery(sb.ToString());

			//利润占比
			sb.Length = 0;
			sb.AppendLine(" DECLARE @SumAmount1 Numeric(18,4),@SumAmount2 Numeric(18,4)");
			sb.AppendLine(" SET  @SumAmount1 = 0");
			sb.AppendLine(" SET  @SumAmount2 = 0");
			sb.AppendLine();
			// Totals taken over every row of the result table; they are the denominators for each
			// row's share.
			sb.AppendLine(" SELECT @SumAmount1 = SUM(公司计划毛利), @SumAmount2 = SUM(公司实际毛利)");
			sb.AppendLine(" FROM [" + result + "]");
			sb.AppendLine();
			sb.AppendLine(" UPDATE [" + result + "] SET ");
			// The CASE gives 0 when the total is zero instead of dividing by it. For example, a
			// row profit of 25 against a total of 200 gives 0.125 × 100 = 12.5, stored as
			// '12.50%'.
			sb.AppendLine("        计划毛利占比 = CAST(CAST(ROUND((CASE WHEN @SumAmount1 = 0 THEN 0 ELSE 公司计划毛利 / @SumAmount1 END) * 100,2) AS Numeric(18,2)) AS VARCHAR(18)) + '%',");
			sb.AppendLine("        实际毛利占比 = CAST(CAST(ROUND((CASE WHEN @SumAmount2 = 0 THEN 0 ELSE 公司实际毛利 / @SumAmount2 END) * 100,2) AS Numeric(18,2)) AS VARCHAR(18)) + '%'");
			da.ExecuteNonQuery(sb.ToString());

			// The paging helper reads the finished result table back into the DataSet returned to
			// Calculate.
			DataSet ds = Generic.BuildPageDataTable(da, result);
			return ds;
		}
	}
}
