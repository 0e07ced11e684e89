/*
 * Builds a sales summary per goods, color and Long value from posted check documents. The Check
 * tables fill the 自营 columns, the CheckL tables fill the 加盟 columns, and both fill the 合计 columns.
 * Calculate runs InitData, which opens the manually held connection in da and builds indexed
 * customer and goods filter tables from the caller's conditions and UserNo. pssOpenData then
 * creates an empty staging table, fills it with two grouped inserts, aggregates it by the output
 * helper's items and closes the connection, so DsCondition and UserNo must be set first.
 * GetSecondDetail lists the individual checks behind one summary row and opens its own connection
 * only when da is null.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 商品核销表
    /// </summary>
    public class RptXsphbbb
    {
        #region 成员变量

        /// <summary>
        /// Set up with ManualConnection in InitData and closed by pssOpenData, so all statements of
        /// one Calculate run go through the one connection opened there.
        /// </summary>
        DataAccess da;
        /// <summary>
        /// Shared SQL buffer; each method resets it with Length = 0 before building its statement,
        /// so the methods that use it must not run interleaved.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Number of size columns, passed to SizeField to build the per-size quantity expressions.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();

        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Names of the filter tables returned by Generic; the queries match their ID column
        /// against Goods_No and Customer_ID.
        /// </summary>
        private string tbGoodsFilter;
        private string tbCustomerFilter;
        /// <summary>
        /// Replaced in InitData by the helper built from the OutItem condition table; it supplies
        /// the select, grouping and ordering text for GetResult.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();

        #endregion 成员变量

        #region 属性

        /// <summary>
        /// Write-only. It must be set before Calculate, because InitData reads its CustomerFilter,
        /// GoodsFilter and OutItem tables and GetCheckData reads its OtherFilter table.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        #endregion 属性

        #region 计算

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            // ManualConnection is set before the connection is assigned and opened here, and
            // pssOpenData clears it again after closing. Open is skipped when NewConnection
            // already returned an open connection.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // Without a CustomerFilter table, null is passed in place of the caller's table;
            // UserNo is passed in both cases.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column that the EXISTS subqueries in GetCheckData probe for each
            // check row.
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

            // Indexed directly, so the condition set must contain an OutItem table.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算
        /// </summary>
        /// <returns>数据集合</returns>
        public DataSet Calculate()
        {
            // InitData must run first, since pssOpenData uses da, the filter table names and the
            // output helper that it sets.
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            // The staging table is created empty, filled, and then read by GetResult; all three
            // steps use this one name.
            String tbTempResult = Generic.GetTmpTableName();
            CreateTempTable(tbTempResult);

            GetCheckData(tbTempResult);

            DataSet oDataSet = GetResult(tbTempResult);

            // Closed only after GetResult has read everything it needs; ManualConnection is then
            // cleared.
            da.Close();
            da.ManualConnection = false;

            // Marks the loaded rows as unchanged before the DataSet is returned.
            oDataSet.AcceptChanges();
            return oDataSet;
        }

        /// <summary>
        /// 创建临时表
        /// </summary>
        /// <param name="tbTempResult">临时表名</param>
        private void CreateTempTable(string tbTempResult)
        {
            sb.Length = 0;
            // SELECT TOP 0 ... INTO copies the column types of these expressions without copying
            // any rows, so the comma-listed tables need no join conditions. The six measure
            // columns take the types of Quantity and DiscountPrice*Quantity.
            sb.AppendLine("select top 0 b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine(",b.Quantity as 自营$数量,b.DiscountPrice*b.Quantity as 自营$生意额");
            sb.AppendLine(",b.Quantity as 加盟$数量,b.DiscountPrice*b.Quantity as 加盟$生意额");
            sb.AppendLine(",b.Quantity as 合计$数量,b.DiscountPrice*b.Quantity as 合计$生意额");
            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from [Check] a,CheckGoods b,CheckDetail c");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获取所有根据日期查询核销单数据
        /// </summary>
        /// <param name="tbTempResult">临时表名</param>
        private void GetCheckData(string tbTempResult)
        {
            // DateTime.MaxValue marks a missing bound. A bound is added to the query only when
            // OtherFilter has a row with that ID, so with no OtherFilter table every date is
            // included.
            DateTime dateBegin = DateTime.MaxValue;
            DateTime dateEnd = DateTime.MaxValue;
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtFilter = _DsCondition.Tables["OtherFilter"];

                DataRow[] arrDataRow = dtFilter.Select("ID = 'DateBegin'");
                if (arrDataRow.Length > 0)
                {
                    // Only the first matching row is used when several rows share the ID.
                    dateBegin = Convert.ToDateTime(arrDataRow[0]["Data"]);
                }

                arrDataRow = dtFilter.Select("ID = 'DateEnd'");
                if (arrDataRow.Length > 0)
                {
                    dateEnd = Convert.ToDateTime(arrDataRow[0]["Data"]);
                }
            }
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            // The select list fills these columns by position, and its aliases play no part.
            // Quantity and Amount go to the 自营 columns and the same two expressions go again to
            // the 合计 columns, while the 加盟 columns stay NULL.
            sb.AppendLine("(Goods_No,ColorID,Long,自营$数量,自营$生意额,合计$数量,合计$生意额)");
            sb.AppendLine("select b.Goods_No,c.ColorID,c.Long");
            sb.AppendFormat(",{0} as Quantity", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as TotalQty", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as TotalAmt \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from [check] a");
            sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
            // Only posted checks whose RetailOrderID is NULL or empty are counted.
            sb.AppendLine("where a.Posted=1 AND ISNULL(A.RetailOrderID,'') = ''");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            if (dateBegin != DateTime.MaxValue)
            {
                // Only the date part of each bound is written into the SQL.
                sb.AppendFormat("and a.CheckDate >= '{0}' \n", dateBegin.ToShortDateString());
            }
            if (dateEnd != DateTime.MaxValue)
            {
                sb.AppendFormat("and a.CheckDate <= '{0}' \n", dateEnd.ToShortDateString());
            }
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            // Mirrors the Check query but fills the 加盟 and 合计 columns. Example: a goods, color and
            // Long with 3 units in Check and 2 in CheckL leaves the rows (3, NULL, 3) and (NULL,
            // 2, 2). SUM in GetResult skips NULLs, giving 3, 2 and 5.
            sb.AppendLine("(Goods_No,ColorID,Long,加盟$数量,加盟$生意额,合计$数量,合计$生意额)");
            sb.AppendLine("select b.Goods_No,c.ColorID,c.Long");
            sb.AppendFormat(",{0} as Quantity", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendFormat(",{0} as TotalQty", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.DiscountPrice) as TotalAmt \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from [checkL] a");
            sb.AppendLine("inner join CheckLGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckLDetail c on b.CheckGoodsID=c.CheckGoodsID");
            sb.AppendLine("where a.Posted=1 AND ISNULL(A.RetailOrderID,'') = ''");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            if (dateBegin != DateTime.MaxValue)
            {
                sb.AppendFormat("and a.CheckDate >= '{0}' \n", dateBegin.ToShortDateString());
            }
            if (dateEnd != DateTime.MaxValue)
            {
                sb.AppendFormat("and a.CheckDate <= '{0}' \n", dateEnd.ToShortDateString());
            }
            sb.AppendLine("group by b.Goods_No,c.ColorID,c.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获得最终查询结果
        /// </summary>
        /// <param name="tbTempResult">临时表名</param>
        /// <returns></returns>
        private DataSet GetResult(string tbTempResult)
        {
            // The three helper strings are inserted verbatim, and no GROUP BY or ORDER BY keyword
            // is added here. GroupItem and OrderItem must therefore carry their own keywords, and
            // all three may refer to the aliases a, g and vgc.
            string OutItem = outItemHelper.OutItem;

            string tbOutResult = Generic.GetTmpTableName();
            string GroupItem = outItemHelper.GroupItem;
            string OrderBy = outItemHelper.OrderItem;
            sb.Length = 0;
            sb.AppendLine(" select " + OutItem);

            sb.AppendLine(" ,sum(自营$数量) as 自营$数量,sum(自营$生意额) as 自营$生意额");
            sb.AppendLine(" ,sum(加盟$数量) as 加盟$数量,sum(加盟$生意额) as 加盟$生意额");
            sb.AppendLine(" ,sum(合计$数量) as 合计$数量,sum(合计$生意额) as 合计$生意额");
            sb.AppendLine(" into " + tbOutResult);
            sb.AppendFormat(" from {0} a \n", tbTempResult);
            // The inner joins drop staging rows whose goods, or goods and color pair, has no row
            // in Goods or vGoodsColor.
            sb.AppendLine(" inner join Goods g on g.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(GroupItem);
            sb.AppendLine(OrderBy);
            da.ExecuteNonQuery(sb.ToString());
            // BuildPageDataTable turns the aggregated table into the returned DataSet, and a size
            // table built from the goods filter is added to it.
            DataSet oDataSet = Generic.BuildPageDataTable(da, tbOutResult);
            DataTable dt1 = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached from any set
            // GetSizeTable left it in before being added under the name SizeClass.
            if (dt1.DataSet != null) dt1.DataSet.Tables.Remove(dt1);
            dt1.TableName = "SizeClass";
            oDataSet.Tables.Add(dt1);
            return oDataSet;
        }

        #endregion 计算

        #region 查询核销单明细

        /// <summary>
        /// 查询核销单明细
        /// </summary>
        /// <param name="customerFilterString">客户编号</param>
        /// <param name="goodsNo">商品编号</param>
        /// <param name="colorID">颜色编码</param>
        /// <param name="Long">长短尺码编号</param>
        /// <param name="CheckType">表名[Check] or [CheckL]</param>
        /// <param name="dateBegin">开始时间</param>
        /// <param name="dateEnd">结束时间</param>
        /// <returns>数据集合</returns>
        public DataTable GetSecondDetail(string customerFilterString, string goodsNo, string colorID, string Long, string CheckType, string dateBegin, string dateEnd)
        {
            // When da is null, a connection is opened here and ownConnection records that it must
            // be closed and da reset afterwards. An existing da is used as it is and left
            // untouched.
            bool ownConnection = false;
            if (da == null)
            {
                da = new DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
                ownConnection = true;
            }

            DataSet oDataSet = null;
            try
            {
                oDataSet = GetCheckDetail(customerFilterString, goodsNo, colorID, Long, CheckType, dateBegin, dateEnd);
            }
            finally
            {
                // Runs even when the query throws, so an owned connection is closed either way;
                // resetting da makes the next call open a fresh connection.
                if (ownConnection)
                {
                    da.Close();
                    da.ManualConnection = false;
                    da = null;
                }
            }

            // The detail query yields a single table, which is returned on its own.
            return oDataSet.Tables[0];
        }

        /// <summary>
        /// 获取核销单明细
        /// </summary>
        /// <param name="customerFilterString">客户编号</param>
        /// <param name="goodsNo">商品编号</param>
        /// <param name="colorID">颜色编码</param>
        /// <param name="Long">长短尺码编号</param>
        /// <param name="strCheckTableName">表名[Check] or [CheckL]</param>
        /// <param name="dateBegin">开始日期</param>
        /// <param name="dateEnd">结束日期</param>
        /// <returns>包含核销单详情的数据集合</returns>
        private DataSet GetCheckDetail(string customerFilterString, string goodsNo, string colorID, string Long, string strCheckTableName, string dateBegin, string dateEnd)
        {
            // A local variable, separate from the field of the same name; an empty value means no
            // customer restriction.
            string tbCustomerFilter = string.Empty;
            if (!string.IsNullOrEmpty(customerFilterString))
            {
                tbCustomerFilter = Generic.GetTmpTableName();
                // TOP 0 INTO creates a one-column table with Customer_ID's type and no rows, which
                // the loop then fills.
                da.ExecuteNonQuery("SELECT TOP 0 Customer_ID INTO [" + tbCustomerFilter + "] FROM Customer");
                // The list is split on commas without trimming, so ' C02' is stored with its
                // leading space and 'C01,,C02' inserts an empty ID. Each item costs one INSERT.
                string[] cids = customerFilterString.Split(',');
                foreach (var item in cids)
                {
                    string s = string.Format(@"INSERT INTO [{0}]( Customer_ID ) VALUES( '{1}' )", tbCustomerFilter, EscapeSql(item));
                    da.ExecuteNonQuery(s);
                }
            }

            // The name is concatenated into three table names, so only Check or CheckL pass; for
            // example, 'checkl' becomes CheckL and selects CheckL, CheckLGoods and CheckLDetail.
            strCheckTableName = GetCheckTableName(strCheckTableName);

            // A fresh builder replaces the shared one instead of just clearing it.
            sb = new StringBuilder();
            sb.Length = 0;
            sb.AppendLine("select a.CheckID as 核销单号,a.Customer_ID as 店铺编号,ct.Abbrev as 店铺简称");
            sb.AppendLine(",a.CheckDate as 核销日期,a.Operator as 操作员编号,r.UserName as 操作员姓名");
            // Size fields get an empty prefix, so the size columns are resolved without a table
            // alias across the joined tables.
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "") + " as 数量,sum(" + SizeField.GetSizeAddField(intSizeCount, "") + "*b.DiscountPrice) as 生意额");
            sb.AppendFormat("from [{0}] a \n", strCheckTableName);
            sb.AppendFormat("inner join {0}Goods b on a.CheckID=b.CheckID \n", strCheckTableName);
            sb.AppendLine("INNER JOIN " + strCheckTableName + "Detail C ON B.CheckGoodsId=C.CheckGoodsId");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            // The LEFT join keeps checks whose Operator has no user row; their operator name is
            // then NULL.
            sb.AppendLine("LEFT join [Right] r on r.UserNo=a.Operator");
            sb.AppendLine("where a.Posted=1");
            // The date strings are embedded as given after quote escaping, and both bounds are
            // always applied. These clauses begin with a space because AppendFormat adds no line
            // break.
            sb.AppendFormat(" AND a.CheckDate >= '{0}'", EscapeSql(dateBegin));
            sb.AppendFormat(" AND a.CheckDate <= '{0}'", EscapeSql(dateEnd));
            if (!string.IsNullOrEmpty(tbCustomerFilter))
            {
                sb.AppendLine(" AND EXISTS( SELECT 1 FROM " + tbCustomerFilter + " WHERE a.Customer_ID = Customer_ID )");
            }
            // goodsNo, colorID and Long must not be null, since Trim is called on them. An empty
            // or blank value drops that condition, while a non-blank value is compared untrimmed.
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                sb.AppendFormat(" AND b.Goods_No = '{0}'", EscapeSql(goodsNo));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                sb.AppendFormat(" AND c.ColorID = '{0}'", EscapeSql(colorID));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                sb.AppendFormat(" AND c.Long = '{0}'", EscapeSql(Long));
            }
            // Gives one row per check header, with quantity and amount summed over its matching
            // detail lines.
            sb.AppendLine("group by a.CheckID,a.Customer_ID,ct.Abbrev,a.CheckDate,a.Operator,r.UserName");
            DataSet oDataSet = da.ExecuteQueryDataSet(sb.ToString());
            return oDataSet;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubles each single quote so the value stays inside its SQL literal; for example,
            // O'Neil becomes O''Neil. Null is returned as null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 取核销单表名,只接受Check或CheckL
        /// </summary>
        private static string GetCheckTableName(string value)
        {
            // Matching ignores case and returns the canonical spelling. Any other value, null
            // included, throws ArgumentException naming strCheckTableName.
            if (string.Equals(value, "Check", StringComparison.OrdinalIgnoreCase))
            {
                return "Check";
            }
            if (string.Equals(value, "CheckL", StringComparison.OrdinalIgnoreCase))
            {
                return "CheckL";
            }
            throw new ArgumentException("Invalid check table name.", "strCheckTableName");
        }
        #endregion 查询核销单明细
    }
}
