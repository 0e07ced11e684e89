/*
 * Builds a stock report per customer that sets shop stock beside in-transit stock. The caller sets
 * DsCondition and UserNo, then calls Calculate. InitData opens one connection that stays open for
 * the run and reads filters and options into fields. The steps then fill a temp result table with
 * shop stock rows and in-transit rows per company, customer, goods, color and length. GetResult
 * expands the placeholder tokens in the output item list into SQL sums and joins, writes the rows
 * to another temp table and pages them. GetSecondDetail separately lists the bills behind one
 * goods and customer and closes the connection itself.
 */
using System;
using System.Data;
using Dorvitec.DB;
using System.Text;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
	/// <summary>
	/// 在途库存分客户统计表
	/// </summary>
	public class RptZTKCCust
	{
		/// <summary>
		/// Shared SQL builder. Each method sets Length to 0 before it builds its own statement, so
		/// text from an earlier query never leaks into the next one.
		/// </summary>
		private StringBuilder sb = new StringBuilder();

		private DataSet _DsCondition;
		/// <summary>
		/// Write-only input. InitData reads the OtherFilter and OutItem tables without checking
		/// that they exist. CustomerFilter and GoodsFilter are optional.
		/// </summary>
		public DataSet DsCondition
		{
			set
			{
				_DsCondition = value;
			}
		}

		/// <summary>
		/// Passed to the customer and goods filter builders, which apply this user's rights.
		/// </summary>
		private string _UserNo;
		public string UserNo
		{
			set
			{
				_UserNo = value;
			}
		}

		/// <summary>
		/// Names of the filter tables returned by Generic. Later queries match these tables on
		/// their ID column.
		/// </summary>
		private string tbGoodsFilter;
		private string tbCustomerFilter;
		/// <summary>
		/// Stays at DateTime.MinValue when OtherFilter has no DateEnd row.
		/// </summary>
		private DateTime _DateEnd;
		
		/// <summary>
		/// When true, the report has one row per size, with the size code ('S1', 'S2'…) in a Size
		/// column. When false, each size is its own S1..Sn column.
		/// </summary>
		private bool IsVertical = false;
		private DataAccess da;
		/// <summary>
		/// Read once when the object is created. It sets how many S columns every generated
		/// statement has.
		/// </summary>
		private int intSizeCount = Commons.GetSizeCount();
		private OutItemHelper outItemHelper = new OutItemHelper();
		/// <summary>
		/// When false, rows whose quantities are all zero or null are filtered out of the result.
		/// </summary>
		private bool _IsShowNoQtyRecord = false;

		private void InitData()
		{
			// ManualConnection keeps this one connection open, so every statement in Calculate
			// runs on it. pssOpenData closes it at the end.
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
            // Indexes ID in the filter table, because the stock helpers and GetCompanyCostPrice
            // look up customers and goods by that column.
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

			// OtherFilter rows are keyed by ID, with the value in Data. A date string that cannot
			// be parsed makes Convert.ToDateTime throw.
			DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
			if (rows.Length > 0)
			{
				_DateEnd = Convert.ToDateTime(rows[0]["Data"].ToString());
			}

			rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
			if (rows.Length > 0)
			{
				IsVertical = Convert.ToBoolean(rows[0]["Data"].ToString());
			}
			rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsShowNoQtyRecord'");
			if (rows.Length > 0)
			{
				// The flag is stored as an integer. For example, "1" gives true and "0" gives
				// false. Non-numeric text throws.
				_IsShowNoQtyRecord = Convert.ToInt32(rows[0]["Data"].ToString()) > 0;
			}

			// Replaces the default helper. OutItem is the select list with #…# tokens, GroupItem
			// the whole group by clause and OrderItem the whole order by clause.
			outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
		}

		/// <summary>
		/// DsCondition and UserNo must be set first. InitData fills the fields that every later
		/// step reads.
		/// </summary>
		public DataSet Calculate()
		{
			InitData();
			return pssOpenData();
		}

		/// <summary>
		/// The order matters: the empty result table must exist before both inserts, and the cost
		/// tables must be filled before GetResult joins them. The cost tables are built only when
		/// the output names a matching price or amount. GetResult tests the same words before it
		/// joins them.
		/// </summary>
		private DataSet pssOpenData()
		{
			string tbTempResult = Generic.GetTmpTableName();
            //公司成本表名
            string tbCost = Generic.GetTmpTableName();
            string tbCompanyCost = Generic.GetTmpTableName();

			string strSelectField = outItemHelper.OutItem;

			//创建结果表
			CreateTempTable(tbTempResult);
			//信息当前库存
			GetCStock(tbTempResult);
			//信息當前在途
			GetCStockForWay(tbTempResult);

			//计算成本价
			if (strSelectField.Contains("实际成本价")
                || strSelectField.Contains("实际成本金额"))
            {
                Generic.GetCostPriceNew(da, tbCost, _DateEnd, tbGoodsFilter, "ID");
			}

            if (strSelectField.Contains("公司成本价")
                || strSelectField.Contains("公司成本金额"))
            {
                GetCompanyCostPrice(tbCompanyCost);
            }
			//返回结果
            DataSet dsResult = GetResult(tbTempResult, tbCost, tbCompanyCost);
			
			// A DataTable can belong to only one DataSet, so it is detached before it is added to
			// the result under the name SizeClass.
			DataTable tbSize = Generic.GetSizeTable(da, tbGoodsFilter);
			if (tbSize.DataSet != null)
				tbSize.DataSet.Tables.Remove(tbSize);
			tbSize.TableName = "SizeClass";
			dsResult.Tables.Add(tbSize);
			da.Close();
			da.ManualConnection = false;
			// Marks every row unchanged, so callers see no pending edits.
			dsResult.AcceptChanges();
			return dsResult;
		}

		private void CreateTempTable(string tbTempResult)
		{
			sb.Length = 0;
			// "select top 0 … into" copies only the column types and returns no rows, so the
			// four-table cross join never produces data. With intSizeCount = 3, each of the three
			// groups gets S1, S2, S3 plus a 数量 column, all typed like DeliveryGoods.Quantity.
			sb.AppendLine("select top 0 CAST(ct.Company_ID AS VARCHAR(50)) AS Company_ID,a.Customer_ID,b.Goods_No,c.ColorID,c.Long");

			if (IsVertical)
			{
				// Holds the size code 'S1'..'Sn' that vertical inserts write.
				sb.AppendLine(",cast('' as varchar(10)) as Size");
			}

			for (int i = 1; i <= intSizeCount; i++)
			{
				sb.AppendLine(",b.Quantity AS 店铺库存$S" + i.ToString());
			}
			sb.AppendLine(",b.Quantity as 店铺库存$数量");

			for (int i = 1; i <= intSizeCount; i++)
			{
				sb.AppendLine(",b.Quantity AS 在途库存$S" + i.ToString());
			}
			sb.AppendLine(",b.Quantity as 在途库存$数量");

			for (int i = 1; i <= intSizeCount; i++)
			{
				sb.AppendLine(",b.Quantity AS 合计库存$S" + i.ToString());
			}
			sb.AppendLine(",b.Quantity as 合计库存$数量");

			sb.AppendLine("into " + tbTempResult);
			sb.AppendLine("from Delivery a,DeliveryGoods b,DeliveryDetail c,Customer ct");
			
			da.ExecuteNonQuery(sb.ToString());
		}

		/// <summary>
		/// ReCalcStockByCustomer writes stock per customer for the filtered goods and customers as
		/// of _DateEnd into a table whose name comes back by ref. That stock is then grouped into
		/// the result table.
		/// </summary>
		private void GetCStock(string tbTempResult)
		{
            //初始化table
            string tbCStock = Generic.GetTmpTableName();
            StockHelper StockHelper = new StockHelper(da);
			StockHelper.ReCalcStockByCustomer(tbGoodsFilter, "ID", tbCustomerFilter, "ID", _DateEnd, ref tbCStock);
			
			sb.Length = 0;
			if (IsVertical)
			{
				// Vertical mode builds one INSERT per size into a single batch. With intSizeCount
				// = 2, the first statement writes Size 'S1' with SUM(a.S1) into both 店铺库存$数量 and
				// 合计库存$数量, and the second does the same for S2. The S columns stay null.
				for (int i = 1; i <= intSizeCount; i++)
				{
					sb.AppendLine("insert into " + tbTempResult);
					sb.AppendLine("(Company_ID,Customer_ID,Goods_No,ColorID,Long,Size");
					sb.AppendLine(" ,店铺库存$数量, 合计库存$数量) ");
					sb.AppendLine("select ct.Company_ID,a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
					sb.AppendFormat(",'S{0}' as Size \n", i.ToString());
					sb.AppendFormat(",SUM(a.S{0}) as  店铺库存$数量 \n", i.ToString());
					sb.AppendFormat(",SUM(a.S{0}) as  合计库存$数量 \n", i.ToString());
					sb.AppendFormat("from {0} a \n", tbCStock);
					// The inner join drops stock rows whose customer is not in Customer, and it
					// supplies the Company_ID used in grouping.
					sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
					sb.AppendLine("group by ct.Company_ID,a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
				}
			}
			else
			{
				sb.AppendLine("insert into " + tbTempResult);
				sb.AppendLine("(Company_ID,Customer_ID,Goods_No,ColorID,Long");
				// The same select expressions are written to both the 店铺库存 and 合计库存 columns, so
				// the total starts equal to the shop stock. The in-transit rows add to it later,
				// as separate rows that are combined only by GetResult's sums.
				sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "店铺库存$"));
				sb.AppendLine(",店铺库存$数量");
				sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计库存$"));
				sb.AppendLine(",合计库存$数量)");
				sb.AppendLine("select ct.Company_ID,a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
				sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
				sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));
				sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
				sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));
				sb.AppendFormat("from {0} a \n", tbCStock);
				sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
				sb.AppendLine("group by ct.Company_ID,a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
			}
			
			da.ExecuteNonQuery(sb.ToString());

			// The intermediate stock table is no longer needed once its rows are copied.
			da.ExecuteNonQuery("EXEC P_DropTable " + tbCStock);
		}

		/// <summary>
		/// Mirrors GetCStock for in-transit stock. It fills the 在途库存 columns and again copies the
		/// same values into 合计库存 on its own new rows.
		/// </summary>
		private void GetCStockForWay(string tbTempResult)
		{
            //初始化table
            string tbCStock = Generic.GetTmpTableName();
            StockHelper StockHelper = new StockHelper(da);
			StockHelper.ReCalcStockByCustomerForWay(tbGoodsFilter, "ID", tbCustomerFilter, "ID", _DateEnd, ref tbCStock);
			
			sb.Length = 0;
			if (IsVertical)
			{
				for (int i = 1; i <= intSizeCount; i++)
				{
					sb.AppendLine("insert into " + tbTempResult);
					sb.AppendLine("(Company_ID,Customer_ID,Goods_No,ColorID,Long,Size");
					sb.AppendLine(" ,在途库存$数量, 合计库存$数量) ");
					sb.AppendLine("select ct.Company_ID,a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
					sb.AppendFormat(",'S{0}' as Size \n", i.ToString());
					sb.AppendFormat(",SUM(a.S{0}) as  在途库存$数量 \n", i.ToString());
					sb.AppendFormat(",SUM(a.S{0}) as  合计库存$数量 \n", i.ToString());
					sb.AppendFormat("from {0} a \n", tbCStock);
					sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
					sb.AppendLine("group by ct.Company_ID,a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
				}
			}
			else
			{
				sb.AppendLine("insert into " + tbTempResult);
				sb.AppendLine("(Company_ID,Customer_ID,Goods_No,ColorID,Long");
				sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "在途库存$"));
				sb.AppendLine(",在途库存$数量");
				sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "合计库存$"));
				sb.AppendLine(",合计库存$数量)");
				sb.AppendLine("select ct.Company_ID,a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
				sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
				sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));
				sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
				sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "a."));
				sb.AppendFormat("from {0} a \n", tbCStock);
				sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
				sb.AppendLine("group by ct.Company_ID,a.Customer_ID,a.Goods_No,a.ColorID,a.Long");
			}

			da.ExecuteNonQuery(sb.ToString());

			da.ExecuteNonQuery("EXEC P_DropTable " + tbCStock);
		}

        /// <summary>
        /// Builds the company cost table. It lists each distinct, non-empty Company_ID among the
        /// filtered customers, creates an empty table shaped like Company_ID, Goods_No, CostPrice,
        /// and lets Generic fill it once per company as of _DateEnd.
        /// </summary>
        private void GetCompanyCostPrice(string tbCompanyCost)
        {
            //获取所有公司
            sb.Length = 0;
            sb.AppendLine("select distinct a.Company_ID ");
            sb.AppendLine("from Customer a");
            sb.AppendFormat("where Exists(select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendLine("and isnull(Company_ID,'') <> ''");
            DataTable tbCompany = da.ExecuteQueryDataTable(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("select top 0 c.Company_ID,vp.Goods_No,vp.CostPrice");
            sb.AppendLine("into " + tbCompanyCost);
            sb.AppendLine("from Company c,vPlan vp");
            da.ExecuteNonQuery(sb.ToString());

            CostHelper CostHelper = new CostHelper(da);

            foreach (DataRow row in tbCompany.Rows)
            {
                Generic.GetCompanyCostPrice(da,tbCompanyCost, _DateEnd,
                    row["Company_ID"].ToString(), tbGoodsFilter, "ID");
            }
        }

        private DataSet GetResult(string tbTempResult,string tbCost,string tbCompanyCost)
		{
			string strSelectField = outItemHelper.OutItem;
            // These flags are read from the unexpanded output list and reused below, both for the
            // token expansion and for the matching joins.
            bool blPlanMoney = strSelectField.Contains("计划成本金额");
            bool blCostMoney = strSelectField.Contains("实际成本金额");
            bool blCompanyCostMoney = strSelectField.Contains("公司成本金额");

			//处理尺码和数量项
			string strOut = "";
			// #尺码# becomes the readable size name in vertical mode. In horizontal mode it becomes
			// the per-size columns for the shop, in-transit and total groups, in that order.
			if (strSelectField.Contains("#尺码#"))
			{
				if (IsVertical)
				{
					strSelectField = strSelectField.Replace("#尺码#", "vgz.Size as 尺码");
				}
				else
				{
					strOut = SizeField.GetSizeSinglSumField(intSizeCount, "t1.店铺库存$", "店铺库存$");
					strOut += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.在途库存$", "在途库存$");
					strOut += "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.合计库存$", "合计库存$");
					strSelectField = strSelectField.Replace("#尺码#", strOut);
				}
			}

			//如果有数量项
			if (strSelectField.Contains("#数量#"))
			{
				// Sums each group's total quantity across all t1 rows that fall in one output
				// group.
				strOut = "sum(t1.店铺库存$数量) as 店铺库存$数量";
				strOut += ",sum(t1.在途库存$数量) as 在途库存$数量";
				strOut += ",sum(t1.合计库存$数量) as 合计库存$数量";
				strSelectField = strSelectField.Replace("#数量#", strOut);
			}
			
			//如果有吊牌額項
			if (strSelectField.Contains("#吊牌额#"))
			{
				// Tag amount is quantity times the goods unit price. For example, 3 units at 100
				// give 300 in each group where they fall.
				strOut = "sum(t1.店铺库存$数量*g.UnitPrice) as 店铺库存$吊牌额";
				strOut += ",sum(t1.在途库存$数量*g.UnitPrice) as 在途库存$吊牌额";
				strOut += ",sum(t1.合计库存$数量*g.UnitPrice) as 合计库存$吊牌额";
				strSelectField = strSelectField.Replace("#吊牌额#", strOut);
			}
            
            //如果有渠道吊牌额项
            if (strSelectField.Contains("#渠道吊牌额#"))
            {
                // This amount needs vGoodsDpPrice, which is joined below by inner join. So when
                // any 渠道吊牌 item is selected, rows with no channel price for that goods and
                // customer drop out of the whole report.
                strOut = "sum(t1.店铺库存$数量*vdp.DpPriceByRetail) as 店铺库存$渠道吊牌额";
                strOut += ",sum(t1.在途库存$数量*vdp.DpPriceByRetail) as 在途库存$渠道吊牌额";
                strOut += ",sum(t1.合计库存$数量*vdp.DpPriceByRetail) as 合计库存$渠道吊牌额";
                strSelectField = strSelectField.Replace("#渠道吊牌额#", strOut);
            }

			//如果有实际成本金额项
			if (blCostMoney)
			{
				// t3 is a left join. Goods without an actual cost give a null product, which SUM
				// skips.
				strOut = "sum(t1.店铺库存$数量*t3.CostPrice) as 店铺库存$实际成本金额";
                strOut += ",sum(t1.在途库存$数量*t3.CostPrice) as 在途库存$实际成本金额";
                strOut += ",sum(t1.合计库存$数量*t3.CostPrice) as 合计库存$实际成本金额";
				strSelectField = strSelectField.Replace("#实际成本金额#", strOut);
			}
            
            //如果有公司成本金额项
            if (blCompanyCostMoney)
            {
                // t4 is matched on both goods and the row's company, so each company's own cost
                // applies.
                strOut = "sum(t1.店铺库存$数量*t4.CostPrice) as 店铺库存$公司成本金额";
                strOut += ",sum(t1.在途库存$数量*t4.CostPrice) as 在途库存$公司成本金额";
                strOut += ",sum(t1.合计库存$数量*t4.CostPrice) as 合计库存$公司成本金额";
                strSelectField = strSelectField.Replace("#公司成本金额#", strOut);
            }

			//如果有计划成本金额项
			if (blPlanMoney)
			{
				strOut = "sum(t1.店铺库存$数量*vp.CostPrice) as 店铺库存$计划成本金额";
				strOut += ",sum(t1.在途库存$数量*vp.CostPrice) as 在途库存$计划成本金额";
				strOut += ",sum(t1.合计库存$数量*vp.CostPrice) as 合计库存$计划成本金额";
				strSelectField = strSelectField.Replace("#计划成本金额#", strOut);
			}

            //如果有公司计划成本金额项
            if (strSelectField.Contains("#公司计划成本金额#"))
            {
                // cpyp is matched on the company from Customer (ct), not the Company_ID stored in
                // t1.
                strOut = "sum(t1.店铺库存$数量 * cpyp.CostPrice) as 店铺库存$公司计划成本金额";
                strOut += ",sum(t1.在途库存$数量 * cpyp.CostPrice) as 在途库存$公司计划成本金额";
                strOut += ",sum(t1.合计库存$数量 * cpyp.CostPrice) as 合计库存$公司计划成本金额";
                strSelectField = strSelectField.Replace("#公司计划成本金额#", strOut);
            }

            string tbResult = Generic.GetTmpTableName();

			sb.Length = 0;
            sb.AppendLine(" select " + strSelectField);

            // Adds one size class per grouped row. MIN picks one when a group spans goods with
            // different classes.
            sb.AppendLine(@"  , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" from {0} t1 \n", tbTempResult);
			sb.AppendLine(" inner join Customer ct on ct.Customer_ID=t1.Customer_ID");
			// The inner joins to Goods and vGoodsColor drop stock rows whose goods or color has no
			// match.
			sb.AppendLine(" inner join Goods G on G.Goods_No=t1.Goods_No");
			sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
			
            if (blCostMoney||strSelectField.Contains("实际成本价"))
			{
				sb.AppendFormat("left join {0} t3 on t3.Goods_No=t1.Goods_No \n", tbCost);
			}

            if (blCompanyCostMoney || strSelectField.Contains("公司成本价"))
            {
                sb.AppendFormat("left join {0} t4 on t4.Goods_No=t1.Goods_No and t4.Company_ID=t1.Company_ID \n", tbCompanyCost);
            }

            // "计划成本" also matches "公司计划成本", so selecting the company plan cost also joins vPlan.
            if (strSelectField.Contains("计划成本")
				||strSelectField.Contains("物料成本")
				||strSelectField.Contains("加工成本")
				||blPlanMoney)
			{
				sb.AppendLine("left join vPlan vp on vp.Goods_No=t1.Goods_No");
			}
            
            if (strSelectField.Contains("渠道吊牌"))
			{
                sb.AppendLine("inner join vGoodsDpPrice vdp on vdp.Goods_No=t1.Goods_No and vdp.Customer_ID=t1.Customer_ID");
			}
            
            if (strSelectField.Contains("公司计划成本"))
            {
                sb.AppendLine("left join CompanyCostPlan cpyp on cpyp.Goods_No = t1.Goods_No and cpyp.Company_ID = ct.Company_ID");
            }

            string strOrderby;

			if (IsVertical)
			{
				// Maps the stored size code (t1.Size = FieldName) to the size shown for that goods
				// and its DisplayIndex. Sizes with no mapping drop out.
				sb.AppendLine(" inner join vGoodsSize vgz on vgz.Goods_No=t1.Goods_No and vgz.FieldName=t1.Size");
				if (!this._IsShowNoQtyRecord)
				{
					// The filter runs on the t1 rows before grouping. A row is kept if any of its
					// three totals is non-zero.
					sb.AppendLine(" WHERE ISNULL(合计库存$数量,0)<>0 OR ISNULL(在途库存$数量,0)<>0 OR ISNULL(店铺库存$数量,0)<>0");
				}
				if (outItemHelper.GroupItem.Length > 0)
				{
					// GroupItem already holds the group by keyword. The size columns are added so
					// each size stays its own row and DisplayIndex can be used in ORDER BY.
					sb.AppendLine(outItemHelper.GroupItem + ",vgz.Size, vgz.DisplayIndex");
				}
				else
				{
					sb.AppendLine(" group by vgz.Size, vgz.DisplayIndex");
				}
			}
			else
			{
				if (this._IsShowNoQtyRecord == false)
				{
					// Horizontal mode keeps a row if any size in any group is non-zero. With
					// intSizeCount = 2 the filter is ( isnull((在途库存$S1),0)<>0 OR
					// isnull((店铺库存$S1),0)<>0 OR isnull((合计库存$S1),0)<>0 OR the same three tests for
					// S2 ).
					string strWhere = "(";
					for (int i = 1; i <= this.intSizeCount; i++)
					{
						if (i != 1) strWhere += " OR ";
						strWhere += "  isnull((在途库存$S" + i.ToString() + "),0)<>0 ";
						strWhere += " OR ";
						strWhere += "  isnull((店铺库存$S" + i.ToString() + "),0)<>0 ";
						strWhere += " OR ";
						strWhere += "  isnull((合计库存$S" + i.ToString() + "),0)<>0 ";
					}
					strWhere += " )";
					sb.AppendLine(" WHERE " + strWhere);
				}
				// Appended as is, so an empty GroupItem leaves the query without grouping.
				sb.AppendLine(outItemHelper.GroupItem);
			}
			
			strOrderby = outItemHelper.OrderItem;
			
			// Vertical mode appends DisplayIndex after the report's own order, so sizes within a
			// group appear in display order. It opens an ORDER BY clause when OrderItem is empty.
			if (IsVertical)
			{
				if (strOrderby.Length > 0)
				{
					strOrderby += ", vgz.DisplayIndex";
				}
				else
				{
					strOrderby += " ORDER BY  vgz.DisplayIndex";
				}
			}
			sb.AppendLine(strOrderby);

            da.ExecuteNonQuery(sb.ToString());
			
			// Reads the finished temp table back as the paged result DataSet.
			DataSet _ds = Generic.BuildPageDataTable(da, tbResult);
			return _ds;
		}

        /// <summary>
        /// Lists the in-transit bills for one goods and one customer. It can run without Calculate,
        /// and it creates and opens a connection only when no DataAccess object exists yet.
        /// </summary>
        public DataTable GetSecondDetail(string goods_no, string customer_id)
        {
            if (da == null)
            {
                da = new DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
            string tbCStock = Generic.GetTmpTableName();
            string tbGoods = Generic.GetTmpTableName();
            string tbCustomer = Generic.GetTmpTableName();
            string tbBillInfo = Generic.GetTmpTableName();
            //库存
            da.ExecuteNonQuery(" SELECT '" + SqlText(customer_id) + "' AS Customer_Id INTO " + tbCustomer);
            da.ExecuteNonQuery(" SELECT '" + SqlText(goods_no) + "' AS Goods_No INTO " + tbGoods);
            da.ExecuteNonQuery(string.Format(@"exec p_ReCalcCurrentStockByCustomerForWay @DataTable='{0}',@CustomerTable='{1}',@GoodsTable='{2}',@IsTotal=0,@BillDataTable='{3}'",
                                            tbCStock, tbCustomer, tbGoods, tbBillInfo));

            sb.Length = 0;
            // Joins shop transfer bills and warehouse delivery bills found in tbBillInfo, with
            // quantity summed per bill. Because the WHERE tests b.goods_no, bills with no line for
            // this goods are left out even though the join is a left join.
            sb.AppendLine(" select '店铺调出' 单据类型,a.ShopToutid 单据编号,a.manual_id 手工单号,a.tinshop 收货方,a.toutshop 出货方,a.tout_date 单据日期,sum(b.quantity) 数量 ");
            sb.AppendLine(" from shoptout a ");
            sb.AppendLine(" left join ShopToutgoods as b on a.ShopToutid=b.ShopToutid ");
            sb.AppendLine(" inner join (select * from " + tbBillInfo + " where BillName='店铺调出单') c on a.ShopToutid=c.BillId WHERE b.goods_no= '" + SqlText(goods_no) + "'");
            sb.AppendLine(" group by a.ShopToutid,a.manual_id,a.tinshop,a.toutshop,a.tout_date ");

            sb.AppendLine(" union all ");
            sb.AppendLine(" select '仓库出货' 单据类型,a.deliveryid 单据编号,a.manual_id 手工单号,a.customer_id 收货方,a.warehouse_no 出货方,a.delivery_date 单据日期,sum(b.quantity) 数量 ");
            sb.AppendLine(" from delivery a ");
            sb.AppendLine(" left join deliverygoods as b on a.deliveryid=b.deliveryid ");
            sb.AppendLine(" inner join (select * from " + tbBillInfo + "  where BillName='仓库出货单') c on a.deliveryid=c.BillId  WHERE b.goods_no='" + SqlText(goods_no) + "'");
            sb.AppendLine(" group by a.deliveryid,a.manual_id,a.customer_id,a.warehouse_no,a.delivery_date ");

            DataTable tbDetail = da.ExecuteQueryDataTable(sb.ToString());
            // Drops the four temp tables, then closes the connection and releases manual control.
            da.ExecuteNonQuery("EXEC P_DropTable " + tbCStock);
            da.ExecuteNonQuery("EXEC P_DropTable " + tbGoods);
            da.ExecuteNonQuery("EXEC P_DropTable " + tbCustomer);
            da.ExecuteNonQuery("EXEC P_DropTable " + tbBillInfo);
            da.Close();
            da.ManualConnection = false;
            return tbDetail;

        }

        /// <summary>
        /// Turns null into an empty string and doubles each single quote so the value fits inside a
        /// SQL string literal. For example, A'B becomes A''B.
        /// </summary>
        private static string SqlText(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

	}
}
