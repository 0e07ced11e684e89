/*
 * Builds a stock and cost-price report for one goods number and company up to an end date.
 * Calculate reads the filters from the condition DataSet and opens one manually held connection.
 * SetValueStr finds the latest CompanyCost snapshot on or before the end date, and CalData fills a
 * temp result table with posted receipts, returns and cost adjustments dated after that snapshot.
 * GetStartCost and GetCostPrice then add the opening and closing price rows, and
 * UpdateQuantityAndAmount fills in their stock quantities and amounts. The shared StringBuilder,
 * the connection and the temp table names are instance state, so these steps must run in the order
 * pssOpenData gives.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
	/// <summary>
	/// Holds per-run state in fields, so each run relies on InitData and pssOpenData to reset what
	/// it uses before reading it.
	/// </summary>
	public class RptProcCostPriceCom
	{
		/// <summary>
		/// Must contain an "OtherFilter" table with ID/Data rows for Company_ID, Goods_No and
		/// DateEnd; InitData reads all three.
		/// </summary>
		private DataSet _DsCondition;
		private string _UserNo;
		private string _CompanyFilter;
		private string _GoodsNoFilter;
		private DateTime _DateEnd;
		/// <summary>
		/// Shared by every query builder; each one clears it with Length = 0 before appending, so
		/// two builders must never interleave.
		/// </summary>
		private StringBuilder sb = new StringBuilder();
		/// <summary>
		/// Number of size columns s1..sN that UpdateQuantityAndAmount adds together in the stock
		/// tables.
		/// </summary>
		int intSizeCount = Commons.GetSizeCount();
		/// <summary>
		/// Created by CalData through SELECT INTO; every later step inserts into it or updates it.
		/// </summary>
		string strTbResult;

		DataAccess da;
        //预设盘点日期
        string strPreJcDate;
        /// <summary>
        /// Name of the table that holds the snapshot's CostPrice per goods; it stays empty when no
        /// snapshot is found.
        /// </summary>
        string strPreJcFile;
        /// <summary>
        /// Temp table that p_GetCompanyCostPrice is asked to fill; GetCostPrice reads it back.
        /// </summary>
        string strTbCostPrice;

		public DataSet DsCondition
		{
			set
			{
				_DsCondition = value;
			}
		}

		public string UserNo
		{
			set
			{
				_UserNo = value;
			}
		}

		public RptProcCostPriceCom()
		{
		}

		/// <summary>
		/// Doubles single quotes so the value can sit inside a quoted SQL literal, for example
		/// O'Neil becomes O''Neil; null is returned unchanged.
		/// </summary>
		private static string SqlText(string value)
		{
			return value == null ? value : value.Replace("'", "''");
		}

		/// <summary>
		/// Opens one connection with ManualConnection set, so every statement up to GetResult runs
		/// on it. Select(...)[0] throws if a filter row is missing, and Convert.ToDateTime throws
		/// if the DateEnd data cannot be parsed.
		/// </summary>
		private void InitData()
		{
			da = new DataAccess();
			da.ManualConnection = true;
			da.Connection = da.NewConnection();
			if (da.Connection.State == ConnectionState.Closed)
			{
				da.Open();
			}

			// An empty company filter drops the Company_id clauses in SetValueStr and CalData.
			// Other queries still compare against the empty string.
			_CompanyFilter = SqlText(_DsCondition.Tables["OtherFilter"].Select(@"ID = 'Company_ID'")[0]["Data"].ToString());
			_GoodsNoFilter = SqlText(_DsCondition.Tables["OtherFilter"].Select(@"ID = 'Goods_No'")[0]["Data"].ToString());
			_DateEnd = Convert.ToDateTime(_DsCondition.Tables["OtherFilter"].Select(@"ID = 'DateEnd'")[0]["Data"]);
		}

		/// <summary>
		/// DsCondition must be set first, otherwise InitData dereferences a null DataSet.
		/// </summary>
		public DataSet Calculate()
		{
			InitData();
			return pssOpenData();
		}

		/// <summary>
		/// SetValueStr must run before CalData because it sets the lower date bound. CalData must
		/// run before GetStartCost and GetCostPrice because it creates the result table that they
		/// insert into.
		/// </summary>
		private DataSet pssOpenData()
		{
            GetTempTableName();
            // Reset here so SetValueStr starts from defaults: no snapshot date and no snapshot
            // file.
            strPreJcDate = "";
            strPreJcFile = "";

            SetValueStr();

            CalData();

            GetStartCost();
            GetCostPrice();

            //写入表
            UpdateQuantityAndAmount();

            DataSet dsRet = GetResult();

			da.Close();
			da.ManualConnection = false;

			return dsRet;
		}

        private void GetTempTableName()
        {
            strTbResult = Generic.GetTmpTableName();
            strTbCostPrice = Generic.GetTmpTableName();
        }

        /// <summary>
        /// The inner query picks the latest SaveDate not after the end date. The outer query
        /// selects that date's rows again with the company filter, because another company's
        /// snapshot can share the same date. If several rows match, the first is used. With no
        /// match, the date becomes 1900-01-01, so CalData covers all history since then.
        /// </summary>
        private void SetValueStr()
        {
            sb.Length = 0;
            sb.AppendLine(@" SELECT Convert(varchar(10),SaveDate,120) AS SaveDate , SaveFile  ");
            sb.AppendLine(@" FROM CompanyCost ");
            sb.AppendLine(@" WHERE SaveDate IN ");
            sb.AppendLine(@"     (   ");
            sb.AppendLine(@"         SELECT MAX(SaveDate) ");
            sb.AppendLine(@"         FROM CompanyCost ");
            sb.AppendLine(@"         WHERE SaveDate <='" + _DateEnd.ToString() + "'");
            if (_CompanyFilter != "")
            {
                sb.AppendLine(@" AND  Company_ID ='" + _CompanyFilter + "'");
            }
            sb.AppendLine(@"     ) ");
            if (_CompanyFilter != "") sb.AppendLine(@" AND  Company_ID ='" + _CompanyFilter + "'");

            DataTable pdata = da.ExecuteQueryDataTable(sb.ToString());
            if (pdata.Rows.Count == 0)
            {
                strPreJcDate = "1900-01-01";
            }
            else
            {
                // Style 120 in the query makes this a yyyy-MM-dd string, which later queries
                // compare directly with datetime columns.
                strPreJcDate = pdata.Rows[0]["SaveDate"].ToString();
                strPreJcFile = pdata.Rows[0]["SaveFile"].ToString();
            }
        }

        /// <summary>
        /// Adds the OrderID '0' opening row. With no snapshot, one row with price 0 and no date is
        /// inserted. Otherwise the snapshot table's CostPrice for the goods is copied; if that
        /// goods is absent, no opening row exists and the opening update in UpdateQuantityAndAmount
        /// changes nothing.
        /// </summary>
        private void GetStartCost()
        {
            if ("1900-01-01" == strPreJcDate || strPreJcFile.Trim() == "")
            {
                sb.Length = 0;
                sb.AppendLine(@" INSERT INTO " + strTbResult);
                // 数量, 金额 and 手工单号 are left null here; UpdateQuantityAndAmount fills the first two.
                sb.AppendLine(@" ( OrderID,公司,项目,单号,单价) VALUES ( '0','" + _CompanyFilter + "','期初','',0 )");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine(@" INSERT INTO " + strTbResult);
                sb.AppendLine(@" ( OrderID,公司,项目,日期,单号,单价)");
                sb.AppendLine(@" SELECT '0' AS OrderID,'" + _CompanyFilter + "' AS 公司,'期初' AS 项目,'" + strPreJcDate.Trim() + "' AS 日期 ,'' AS 单号,CostPrice AS  单价");
                sb.AppendLine(@" FROM " + strPreJcFile);
                sb.AppendLine(@" WHERE Goods_No = '" + _GoodsNoFilter + "'");
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// The stored procedure receives the temp table name, an empty second argument, the goods,
        /// the company and the end date. Every row it leaves in that table becomes an OrderID '9'
        /// closing row dated on the end date.
        /// </summary>
        private void GetCostPrice()
        {
            da.ExecuteNonQuery(" EXEC p_GetCompanyCostPrice '" + strTbCostPrice + "','','" + _GoodsNoFilter + "','" + _CompanyFilter + "','" + _DateEnd.ToString("yyyy-MM-dd") + "'");
            sb.Length = 0;
            sb.AppendLine(@" INSERT INTO " + strTbResult);
            sb.AppendLine(@" ( OrderID,公司,项目,日期,单号,单价)");
            // The char '9' concatenates as "9", so these rows sort after OrderIDs 0 to 5 in
            // GetResult.
            sb.AppendLine(@" SELECT '" + '9' + "' AS OrderID,'" + _CompanyFilter + "' AS 公司,'成本' AS 项目, '" + _DateEnd.ToString("yyyy-MM-dd") + "' AS 日期 ,'' AS 单号, CostPrice AS  单价");
            sb.AppendLine(" FROM " + strTbCostPrice);
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Sums the goods' quantity at the snapshot date and at the end date over per-customer
        /// (hcstock) and per-warehouse (hstock) day tables named like hstock#yyyyMMdd#id. The ids
        /// come from the hcstock/hstock rows for that date and company.
        /// </summary>
        private void UpdateQuantityAndAmount()
        {
            int QuantityPreJc = 0;
            int QuantityThisJc = 0;
            // With intSizeCount = 3 this becomes "0+isnull(s1,0)+isnull(s2,0)+isnull(s3,0)", a
            // per-row total over all sizes.
            string SQLSum = "0";
            for (int i = 1; i <= intSizeCount; i++)
                SQLSum += "+isnull(s" + i.ToString() + ",0)";
            // For the 1900-01-01 default this gives "19000101"; the id lists for that date are
            // expected to be empty, which leaves the opening quantity at 0.
            string PreJcDate = Convert.ToDateTime(strPreJcDate.Trim()).ToString("yyyyMMdd");
            string SQL = "select A.customer_id from hcstock A INNER JOIN Customer ct ON A.Customer_id = ct.Customer_id where stockdate='" + strPreJcDate + "' AND ct.Company_id = '" + _CompanyFilter + "' group by A.customer_id";
            DataTable dtCustomer = da.ExecuteQueryDataTable(SQL);
            foreach (DataRow row1 in dtCustomer.Rows)
            {
                // The HAVING clause makes the query return no row when the goods is absent, so
                // ExecuteScalar yields null or DBNull and the check below skips it.
                SQL = "select sum(" + SQLSum + ") from [hcstock#" + PreJcDate + "#" + row1[0].ToString().Trim() + "] where goods_no='" + _GoodsNoFilter + "' having sum(" + SQLSum + ") is not null";
                object obj1 = da.ExecuteScalar(SQL);
                if (obj1 != null && obj1 != DBNull.Value)
                {
                    QuantityPreJc += Convert.ToInt32(obj1);
                }
            }


            SQL = "select A.warehouse_no from hstock A INNER JOIN warehouse wt ON A.warehouse_no = wt.warehouse_no where stockdate='" + strPreJcDate + "' AND wt.Company_id = '" + _CompanyFilter + "' group by A.warehouse_no";
            DataTable dtWarehous = da.ExecuteQueryDataTable(SQL);
            foreach (DataRow row1 in dtWarehous.Rows)
            {
                SQL = "select sum(" + SQLSum + ") from [hstock#" + PreJcDate + "#" + row1[0].ToString().Trim() + "] where goods_no='" + _GoodsNoFilter + "' having sum(" + SQLSum + ") is not null";
                object obj1 = da.ExecuteScalar(SQL);
                if (obj1 != null && obj1 != DBNull.Value)
                {
                    QuantityPreJc += Convert.ToInt32(obj1);
                }
            }


            // If no stock tables are listed for the end date, the closing quantity stays 0.
            string ThisJcDate = _DateEnd.ToString("yyyyMMdd");
            // Unlike the snapshot-date query, stockdate is compared by its yyyy-MM-dd text here,
            // so any time part on that date still matches.
            SQL = "select A.customer_id from hcstock  A INNER JOIN Customer ct ON A.Customer_id = ct.Customer_id  where convert(char(10),stockdate,120)='" + _DateEnd.ToString("yyyy-MM-dd") + "'  AND ct.Company_id = '" + _CompanyFilter + "' group by A.customer_id";
            DataTable dtCustomerThisJc = da.ExecuteQueryDataTable(SQL);

            foreach (DataRow row1 in dtCustomerThisJc.Rows)
            {
                SQL = "select sum(" + SQLSum + ") from [hcstock#" + ThisJcDate + "#" + row1[0].ToString().Trim() + "] where goods_no='" + _GoodsNoFilter + "' having sum(" + SQLSum + ") is not null";
                object obj1 = da.ExecuteScalar(SQL);
                if (obj1 != null && obj1 != DBNull.Value)
                {
                    QuantityThisJc += Convert.ToInt32(obj1);
                }
            }


            SQL = "select A.warehouse_no from hstock  A INNER JOIN warehouse wt ON A.warehouse_no = wt.warehouse_no  where convert(char(10),stockdate,120)='" + _DateEnd.ToString("yyyy-MM-dd") + "'  AND wt.Company_id = '" + _CompanyFilter + "' group by A.warehouse_no";
            DataTable dtWarehousThisJc = da.ExecuteQueryDataTable(SQL);

            foreach (DataRow row1 in dtWarehousThisJc.Rows)
            {
                SQL = "select sum(" + SQLSum + ") from [hstock#" + ThisJcDate + "#" + row1[0].ToString().Trim() + "] where goods_no='" + _GoodsNoFilter + "' having sum(" + SQLSum + ") is not null";
                object obj1 = da.ExecuteScalar(SQL);
                if (obj1 != null && obj1 != DBNull.Value)
                {
                    QuantityThisJc += Convert.ToInt32(obj1);
                }
            }

            // Amount is price times quantity; for example 单价 12.5 and a quantity of 40 give 金额
            // 500.
            da.ExecuteNonQuery("update " + strTbResult + " set 数量=" + QuantityPreJc.ToString() + ",金额=单价*" + QuantityPreJc.ToString() + " where 项目='期初'");
            // Updates every 成本 row, so each row the procedure produced receives the same closing
            // quantity.
            da.ExecuteNonQuery("update " + strTbResult + " set 数量=" + QuantityThisJc.ToString() + ",金额=单价*" + QuantityThisJc.ToString() + " where 项目='成本'");
        }

        // 按成本算法计算
        private void CalData()
        {
            #region 进出明细

            // Creates the result table from posted shop receipts of type 3 (OrderID 1) and posted
            // dealer returns of type 2 (OrderID 2). The column order defined here (OrderID, 公司,
            // 项目, 日期, 单号, 手工单号, 数量, 单价, 金额) is what the later column-less INSERTs rely on.
            sb.Length = 0;
            sb.AppendLine(@" SELECT * ");
            sb.AppendLine(@" INTO  " + strTbResult);
            sb.AppendLine(@" FROM ");
            sb.AppendLine(@" ( ");
            sb.AppendLine(@"     SELECT  '1' AS OrderID, C.Company_id AS 公司, '店铺厂家来货' AS 项目, Convert(varchar(10),A.Tin_Date,120) AS 日期 , A.ShopTinID AS 单号 , A.Manual_ID AS 手工单号,  ");
            sb.AppendLine(@"	            SUM(B.Quantity) AS 数量, B.UnitPrice AS 单价, SUM(B.Quantity) * B.UnitPrice  AS 金额  ");
            sb.AppendLine(@"     FROM ShopTin A INNER JOIN ShopTinGoods B ON A.ShopTinID = B.ShopTinID  ");
            sb.AppendLine(@"                    INNER JOIN Customer C ON C.Customer_ID = A.TinShop  ");
            sb.AppendLine(@"     WHERE A.Type = 3 AND A.Posted = 1  ");
            sb.AppendLine(@"           AND B.Goods_No = '" + _GoodsNoFilter + "'");
            // The window excludes the snapshot date and includes the end date, so movements
            // already counted in the snapshot are not added twice.
            sb.AppendLine(@"           AND A.Tin_Date > '" + strPreJcDate.Trim() + "'");
            sb.AppendLine(@"           AND A.Tin_Date <= '" + _DateEnd.ToString() + "'");
            if (_CompanyFilter != "")
            {
                sb.AppendLine(@"       AND C.Company_id= '" + _CompanyFilter + "'");
            }
            // Grouping by UnitPrice splits a document that has two prices for the goods into two
            // rows.
            sb.AppendLine(@"     GROUP BY C.Company_id,A.Tin_Date  , A.ShopTinID  , A.Manual_ID ,B.UnitPrice  ");
            sb.AppendLine(@"     UNION ALL ");
            sb.AppendLine(@"     SELECT  '2' AS OrderID, C.Company_id AS 公司,'店铺采购退货' AS 项目, Convert(varchar(10),A.Return_Date,120) AS 日期 , A.DealeReturnID AS 单号 , A.Manual_ID AS 手工单号,  ");
            sb.AppendLine(@"	            SUM(B.Quantity) AS 数量, B.UnitPrice AS 单价, SUM(B.Quantity) * B.UnitPrice  AS 金额  ");
            sb.AppendLine(@"     FROM DealeReturn A INNER JOIN DealeReturnGoods B ON A.DealeReturnID = B.DealeReturnID  ");
            sb.AppendLine(@"                        INNER JOIN Customer C ON C.Customer_ID = A.Customer_ID  ");
            sb.AppendLine(@"     WHERE  A.Posted = 1 AND A.Type = 2 ");
            sb.AppendLine(@"           AND B.Goods_No = '" + _GoodsNoFilter + "'");
            sb.AppendLine(@"           AND A.Return_Date > '" + strPreJcDate.Trim() + "'");
            sb.AppendLine(@"           AND A.Return_Date <= '" + _DateEnd.ToString() + "'");
            if (_CompanyFilter != "")
            {
                sb.AppendLine(@"       AND C.Company_id= '" + _CompanyFilter + "'");
            }
            sb.AppendLine(@"     GROUP BY C.Company_id,A.Return_Date  , A.DealeReturnID  , A.Manual_ID ,B.UnitPrice  ");
            sb.AppendLine(@" ) A ");
            da.ExecuteNonQuery(sb.ToString());

            // Appends posted purchase receipts of type 1 (OrderID 3) and purchase returns (OrderID
            // 4), with each row's company taken from its warehouse.
            sb.Length = 0;
            sb.AppendLine(@"INSERT  INTO  " + strTbResult);
            sb.AppendLine(@"SELECT * FROM ");
            sb.AppendLine(@" ( ");
            sb.AppendLine(@"     SELECT  '3' AS OrderID, w.Company_id AS 公司, '厂家来货' AS 项目, Convert(varchar(10),A.Receipt_Date,120) AS 日期 , A.PuReceiptID AS 单号 , A.Manual_ID AS 手工单号,  ");
            sb.AppendLine(@"	            SUM(B.Quantity) AS 数量, B.UnitPrice AS 单价, SUM(B.Quantity) * B.UnitPrice  AS 金额  ");
            sb.AppendLine(@"     FROM PuReceipt A INNER JOIN PuReceiptGoods B ON A.PuReceiptID = B.PuReceiptID  ");
            sb.AppendLine(@"                    INNER JOIN Warehouse w ON w.Warehouse_No = A.Warehouse_No  ");
            sb.AppendLine(@"     WHERE A.Type = 1 AND A.Posted = 1  ");
            sb.AppendLine(@"           AND B.Goods_No = '" + _GoodsNoFilter + "'");
            sb.AppendLine(@"           AND A.Receipt_Date > '" + strPreJcDate.Trim() + "'");
            sb.AppendLine(@"           AND A.Receipt_Date <= '" + _DateEnd.ToString() + "'");
            if (_CompanyFilter != "")
            {
                sb.AppendLine(@"       AND w.Company_id= '" + _CompanyFilter + "'");
            }
            sb.AppendLine(@"     GROUP BY w.Company_id,A.Receipt_Date  , A.PuReceiptID  , A.Manual_ID ,B.UnitPrice  ");
            sb.AppendLine(@"     UNION ALL ");
            sb.AppendLine(@"     SELECT  '4' AS OrderID, w.Company_id AS 公司,'采购退货' AS 项目, Convert(varchar(10),A.Receipt_Date,120) AS 日期 , A.PuReturnID AS 单号 , A.Manual_ID AS 手工单号,  ");
            sb.AppendLine(@"	            SUM(B.Quantity) AS 数量, B.UnitPrice AS 单价, SUM(B.Quantity) * B.UnitPrice  AS 金额  ");
            sb.AppendLine(@"     FROM PuReturn A INNER JOIN PuReturnGoods B ON A.PuReturnID = B.PuReturnID  ");
            sb.AppendLine(@"                    INNER JOIN Warehouse w ON w.Warehouse_No = A.Warehouse_No  ");
            sb.AppendLine(@"     WHERE  A.Posted = 1  ");
            sb.AppendLine(@"           AND B.Goods_No = '" + _GoodsNoFilter + "'");
            sb.AppendLine(@"           AND A.Receipt_Date > '" + strPreJcDate.Trim() + "'");
            sb.AppendLine(@"           AND A.Receipt_Date <= '" + _DateEnd.ToString() + "'");
            if (_CompanyFilter != "")
            {
                sb.AppendLine(@"       AND w.Company_id= '" + _CompanyFilter + "'");
            }
            sb.AppendLine(@"     GROUP BY w.Company_id, A.Receipt_Date, A.PuReturnID, A.Manual_ID ,B.UnitPrice  ");
            sb.AppendLine(@" ) A ");
            da.ExecuteNonQuery(sb.ToString());

            #endregion

            #region 公司成本区调整

            // Adds cost adjustments as OrderID 5 rows with zero quantity and price, carrying only
            // the adjusted amount. The filters sit in the inner join's ON clause, which for an
            // inner join filters the same way a WHERE clause would.
            sb.Length = 0;
            sb.AppendLine("INSERT  INTO  " + strTbResult);
            sb.AppendLine("SELECT  '5' AS OrderID, a.Company_ID AS 公司, '公司成本调整' AS 项目,");
            sb.AppendLine("        CONVERT(VARCHAR(10), a.ChangeDate, 120) AS 日期,");
            sb.AppendLine("        a.CostCheckChangeID AS 单号, a.Manual_ID AS 手工单号, 0 AS 数量, 0 AS 单价,");
            sb.AppendLine("        b.Amount AS 金额");
            sb.AppendLine("FROM    CompanyCostCheckChange a");
            sb.AppendLine("        INNER JOIN CompanyCostCheckChangeDetail b ON a.CostCheckChangeID = b.CostCheckChangeID");
            sb.AppendLine(@"           AND b.Goods_No = '" + _GoodsNoFilter + "'");
            sb.AppendLine(@"           AND a.ChangeDate > '" + strPreJcDate.Trim() + "'");
            sb.AppendLine(@"           AND a.ChangeDate <= '" + _DateEnd.ToString() + "'");
            if (_CompanyFilter != "")
            {
                sb.AppendLine(@"       AND a.Company_id= '" + _CompanyFilter + "'");
            }

            da.ExecuteNonQuery(sb.ToString());

            #endregion
        }

		/// <summary>
		/// Copies only the displayed columns, ordered by OrderID, into a fresh temp table and
		/// passes it to Generic.BuildPageDataTable on the still-open connection, which is why
		/// pssOpenData closes the connection afterwards. Rows that share an OrderID have no defined
		/// order among themselves.
		/// </summary>
		private DataSet GetResult()
		{
			string strResultTable = Generic.GetTmpTableName();

			sb.Length = 0;
			sb.AppendLine(@" SELECT 项目, 公司, 日期, 单号, 手工单号, 数量, 单价, 金额 ");
			sb.AppendLine(@" INTO " + strResultTable);
			sb.AppendLine(@" FROM " + strTbResult);
			sb.AppendLine(" ORDER BY OrderID ");
			da.ExecuteNonQuery(sb.ToString());

			DataSet ds = Generic.BuildPageDataTable(da, strResultTable);
			return ds;
		}
	}
}
