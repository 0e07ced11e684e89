/*
 * Builds a purchase-order line report from the purchase tables. Calculate opens one connection,
 * and InitData reads the caller's filter tables into fields and registers supplier and goods
 * filter tables through Generic. CalcDeliveryData then selects the matching order lines into a
 * temp table, fills in the amount columns, and, in vertical mode, turns size columns into rows. It
 * then selects the configured output columns into a second temp table and returns it with
 * BuildPageDataTable. DsCondition and UserNo must be set before Calculate, because InitData reads
 * both, and the connection is disposed and cleared when Calculate finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 进货订单管理列表
    /// </summary>
    public class RptPurchase
    {
        /// <summary>
        /// 是否竖着显示尺寸
        /// </summary>
        private bool IsVerticalSize = false;
        /// <summary>
        /// 条件筛选，是否已经录入完毕（-1：未筛选；0：未录入完毕；1：录入完毕）
        /// </summary>
        private int IsFilterPost = -1;
        /// <summary>
        /// 条件筛选，是否下单完毕（-1：未筛选；0：未下单完毕；1：下单完毕）
        /// </summary>
        private int IsFilterFlag = -1;
        /// <summary>
        /// 订单编号
        /// </summary>
        private string purchaseID = string.Empty;
        /// <summary>
        /// 录入人的工号
        /// </summary>
        private string Operator = string.Empty;
        /// <summary>
        /// 过账人的工号
        /// </summary>
        private string PostUserNo = string.Empty;
        /// <summary>
        /// 参数数据集
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// 当前登录用户
        /// </summary>
        private string _UserNo;
        /// <summary>
        /// 供应商过滤临时表
        /// </summary>
        private string tbSupplyFilter;
        /// <summary>
        /// 商品过滤临时表
        /// </summary>
        private string tbGoodsFilter;

        /// <summary>
        /// Date bounds read from OtherFilter. DateTime.MinValue means the bound is not set, so
        /// CalcDeliveryData adds no condition for it. Each end bound is turned into an exclusive
        /// "next day" limit when the query is built.
        /// </summary>
        private DateTime BeginDate;
        private DateTime EndDate;
        private DateTime BeginPostedDate;
        private DateTime EndPostedDate;
        private DateTime BeginInputDate;
        private DateTime EndInputDate;
        /// <summary>
        /// 字段生成类
        /// </summary>
        private OutItemHelper outItemHelper;
        /// <summary>
        /// 数据集
        /// </summary>
        public DataSet DsCondition
        {
            // Write-only. The value is read only when Calculate runs InitData, so it can be set at
            // any point before that call.
            set
            {
                _DsCondition = value;
            }
        }
        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserNo
        {
            // Passed to the Generic filter builders so the supplier and goods filter tables
            // reflect this user's rights.
            set
            {
                _UserNo = value;
            }
        }
        /// <summary>
        /// 尺码组最大尺寸数
        /// </summary>
        private int intSizeCount;
        /// <summary>
        /// 数据库访问
        /// </summary>
        private Dorvitec.DB.DataAccess da;
        /// <summary>
        /// 初始化访问
        /// </summary>
        private void InitAccess()
        {
            // Creates the connection only once and keeps it open. Every later statement in
            // CalcDeliveryData, including the temp-table builds, goes through this same da until
            // Calculate disposes it in its finally block.
            if (da == null)
            {
                da = new Dorvitec.DB.DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
        }
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            // The connection must exist first, because both filter builders below take da.
            this.InitAccess();
            //读取尺码数量
            intSizeCount = Generic.GetMaxSizeCount();
            //注册临时表供应商记录的过滤
            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da,
                    _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da,
                    null, _UserNo);
            }
            // GetSupplyFilterByRight returns a table name. The index on ID supports the EXISTS
            // lookups against that table in the main query.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}]" +
                "(ID ASC) ON [PRIMARY]",
                tbSupplyFilter));
            //注册临时表商品记录的过滤
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da,
                    _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da,
                    null, _UserNo);
            }
            // Same indexing as the supplier filter table, for the goods EXISTS lookup on
            // B.Goods_No.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}]" +
                "(ID ASC) ON [PRIMARY]",
                tbGoodsFilter));
            //注册日期过滤
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // OtherFilter holds key/value rows: ID names the setting and Data holds its text.
                // Each date starts at MinValue and is replaced only when its row exists and Data
                // is not blank. Text that cannot be parsed makes Convert.ToDateTime throw.
                DataTable dt = _DsCondition.Tables["OtherFilter"];
                BeginDate = DateTime.MinValue;
                DataRow[] drs = dt.Select("ID = 'dateBegin'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString().Trim().Length > 0)
                        BeginDate = Convert.ToDateTime(drs[0]["Data"]);
                }
                EndDate = DateTime.MinValue;
                drs = dt.Select("ID = 'dateEnd'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString().Trim().Length > 0)
                        EndDate = Convert.ToDateTime(drs[0]["Data"]);
                }

                BeginPostedDate = DateTime.MinValue;
                drs = dt.Select("ID = 'postDateBegin'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString().Trim().Length > 0)
                        BeginPostedDate = Convert.ToDateTime(drs[0]["Data"]);
                }
                EndPostedDate = DateTime.MinValue;
                drs = dt.Select("ID = 'postDateEnd'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString().Trim().Length > 0)
                        EndPostedDate = Convert.ToDateTime(drs[0]["Data"]);
                }

                BeginInputDate = DateTime.MinValue;
                drs = dt.Select("ID = 'inputDateBegin'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString().Trim().Length > 0)
                        BeginInputDate = Convert.ToDateTime(drs[0]["Data"]);
                }
                EndInputDate = DateTime.MinValue;
                drs = dt.Select("ID = 'inputDateEnd'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString().Trim().Length > 0)
                        EndInputDate = Convert.ToDateTime(drs[0]["Data"]);
                }
                //查找订单编号
                purchaseID = string.Empty;
                drs = dt.Select("ID = 'billID'");
                if (drs.Length > 0)
                {
                    purchaseID = drs[0]["Data"].ToString().Trim();
                }
                //查找录入人
                Operator = string.Empty;
                drs = dt.Select("ID = 'maker'");
                if (drs.Length > 0)
                {
                    Operator = drs[0]["Data"].ToString().Trim();
                }
                //查找过账人
                PostUserNo = string.Empty;
                drs = dt.Select("ID = 'postuserno'");
                if (drs.Length > 0)
                {
                    PostUserNo = drs[0]["Data"].ToString().Trim();
                }
                //查找条件筛选（是否已经录入完毕）
                IsFilterPost = -1;
                // Convert.ToInt32 throws on non-numeric Data. Only 0 and 1 add a condition in
                // CalcDeliveryData; -1 or any other number leaves orders unfiltered on Posted.
                drs = dt.Select("ID = 'posted'");
                if (drs.Length > 0)
                {
                    IsFilterPost = Convert.ToInt32(drs[0]["Data"].ToString());
                }
                //查找条件筛选（是否已经下单完毕）
                IsFilterFlag = -1;
                drs = dt.Select("ID = 'flag'");
                if (drs.Length > 0)
                {
                    IsFilterFlag = Convert.ToInt32(drs[0]["Data"].ToString());
                }

                //是否竖着显示尺寸
                drs = dt.Select("ID = 'IsVerticalSize'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString() == "1")
                        IsVerticalSize = true;
                }
            }
            //注册定制输出字段
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算统计数据
        /// </summary>
        /// <returns>统计数据</returns>
        public DataSet Calculate()
        {
            // The finally block disposes the connection and sets da to null even when InitData or
            // the query throws. Because da is cleared, the next Calculate call gets a fresh
            // connection from InitAccess.
            DataSet dsResult = null;
            try
            {
                this.InitData();
                dsResult = CalcDeliveryData();
            }
            finally
            {
                if (da != null)
                {
                    if (da.Connection != null)
                        da.Connection.Dispose();
                    da = null;
                }
            }
            return dsResult;
        }

        /// <summary>
        /// 计算统计数据
        /// </summary>
        /// <returns>统计数据</returns>
        private DataSet CalcDeliveryData()
        {
            DataSet dsResult = null;
            StringBuilder sbSQL = new StringBuilder();

            StringBuilder sbColumns = new StringBuilder();
            StringBuilder sbTotal = new StringBuilder();

            // First temp table, holding one row per order detail (order, goods, color, length)
            // with a column per size.
            string tbTmpDeliver = Generic.GetTmpTableName();
            //拼生成S集合和Total集合
            sbColumns.Length = 0;
            // Builds matching size fragments. For intSizeCount = 3, SColumns becomes ",
            // ISNULL(S1,0) As S1, ISNULL(S2,0) As S2, ISNULL(S3,0) As S3" and Total becomes ", 0+
            // ISNULL(S1,0)+ ISNULL(S2,0)+ ISNULL(S3,0) As Total". With zero sizes, Total is just
            // 0.
            sbTotal.Append(", 0");
            for (int col = 1; col <= intSizeCount; col++)
            {
                sbColumns.AppendFormat(", ISNULL(S{0},0) As S{0}", col.ToString());
                sbTotal.AppendFormat("+ ISNULL(S{0},0)", col.ToString());
            }
            sbTotal.Append(" As Total");

            string SColumns = sbColumns.ToString();
            string Total = sbTotal.ToString();

            //生成订货单数据
            #region 生成订货单数据

            sbSQL.Length = 0;
            // The amount columns are created as CAST(0 AS Numeric(18,2)) placeholders and filled
            // by the UPDATE after any vertical reshaping. BarCode is an empty VARCHAR(50) that
            // only vertical mode fills.
            sbSQL.AppendLine(" SELECT A.Purchase_ID, A.Manual_ID, A.Purch_Date, A.Supply_No, S.Supply_Abv, A.Kind");
            sbSQL.AppendLine("      , B.Goods_No, G.Goods_Name, B.Deliver_Date, ISNULL(B.Explain, '') As Explain");
            sbSQL.AppendLine("      , C.ColorID, GC.Color, C.Long" + SColumns + Total);
            sbSQL.AppendLine("      , B.Discount, G.UnitPrice AS DpPrice, CAST(0 AS Numeric(18,2)) As DpAmount");
            sbSQL.AppendLine("      , ISNULL(B.Price,0) AS Price, CAST(0 AS Numeric(18,2)) As Amount");
            sbSQL.AppendLine("      , ISNULL(B.TaxRate,0) As TaxRate, ISNULL(B.NotTaxPrice,0) AS NotTaxPrice, CAST(0 AS Numeric(18,2)) As NotTaxAmount");
            sbSQL.AppendLine("      , ISNULL(CCP.CostPrice,0) AS PlanCostPrice, CAST(0 AS Numeric(18,2)) As PlanCostAmount");
            sbSQL.AppendLine("      , ISNULL(CCP.MaterialPrice,0) AS MaterialPrice, CAST(0 AS Numeric(18,2)) As MaterialAmount");
            sbSQL.AppendLine("      , ISNULL(CCP.MachiningPrice,0) AS MachiningPrice, CAST(0 AS Numeric(18,2)) As MachiningAmount");
            sbSQL.AppendLine("      , ISNULL(A.Operator,'') As Operator, ISNULL(RO.UserName,'') As OperatorName");
            sbSQL.AppendLine("      , ISNULL(A.PostUser,'') As PostUser, ISNULL(RP.UserName,'') As PostUserName");
            sbSQL.AppendLine("      , A.Input_Date, A.PostedDate, CAST(A.Remark AS VARCHAR(200)) AS Remark, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
            sbSQL.AppendLine("      , CAST('' AS VARCHAR(50)) AS BarCode ");
            sbSQL.AppendLine(" INTO " + tbTmpDeliver);
            sbSQL.AppendLine(" FROM Purchase A ");
            // The inner joins drop orders that have no goods or detail rows. The left joins keep a
            // line even when the supplier, goods, color, user or plan row is missing; those
            // columns become NULL or take their ISNULL defaults.
            sbSQL.AppendLine("      INNER JOIN PurchaseGoods B ON A.Purchase_ID = B.Purchase_ID");
            sbSQL.AppendLine("      INNER JOIN PurchaseDetail C ON B.PurchaseGoodsID = C.PurchaseGoodsID");
            sbSQL.AppendLine("      LEFT  JOIN Supply S ON A.Supply_No = S.Supply_No");
            sbSQL.AppendLine("      LEFT  JOIN Goods G ON B.Goods_No = G.Goods_No");
            sbSQL.AppendLine("      LEFT  JOIN vGoodsColor GC ON B.Goods_No = GC.Goods_No AND C.ColorID = GC.ColorID");
            sbSQL.AppendLine("      LEFT  JOIN [Right] RO ON A.Operator = RO.UserNo");
            sbSQL.AppendLine("      LEFT  JOIN [Right] RP ON A.PostUser = RP.UserNo");
            sbSQL.AppendLine("      LEFT  JOIN [vPlan] CCP ON B.Goods_No = CCP.Goods_No");
            sbSQL.AppendLine(" WHERE 1 = 1 ");

            // Restricts lines to suppliers and goods listed in the rights-based filter tables
            // built in InitData.
            sbSQL.AppendLine("   AND EXISTS( SELECT 1 FROM [" + tbSupplyFilter + "] WHERE A.Supply_No = ID )");
            sbSQL.AppendLine("   AND EXISTS( SELECT 1 FROM [" + tbGoodsFilter + "] WHERE B.Goods_No = ID )");
            // Each optional condition is appended under the same test used below to add its
            // parameter, so every placeholder in the text has a matching parameter.
            if (!string.IsNullOrEmpty(purchaseID)) sbSQL.AppendLine("  AND A.Purchase_ID LIKE @PurchaseID");
            if (!string.IsNullOrEmpty(Operator)) sbSQL.AppendLine("  AND A.Operator LIKE @Operator");
            if (!string.IsNullOrEmpty(PostUserNo)) sbSQL.AppendLine("  AND A.PostUser LIKE @PostUserNo");
            // Start bounds are inclusive; end bounds are exclusive against the following day. For
            // example, an EndDate on day D at any time yields @EndDate = D+1 at midnight, so every
            // row dated D is included.
            if (BeginDate != DateTime.MinValue) sbSQL.AppendLine("  AND A.Purch_Date >= @BeginDate");
            if (EndDate != DateTime.MinValue) sbSQL.AppendLine("  AND A.Purch_Date < @EndDate");
            if (BeginPostedDate != DateTime.MinValue) sbSQL.AppendLine("  AND A.PostedDate >= @BeginPostedDate");
            if (EndPostedDate != DateTime.MinValue) sbSQL.AppendLine("  AND A.PostedDate < @EndPostedDate");
            if (BeginInputDate != DateTime.MinValue) sbSQL.AppendLine("  AND A.Input_Date >= @BeginInputDate");
            if (EndInputDate != DateTime.MinValue) sbSQL.AppendLine("  AND A.Input_Date < @EndInputDate");
            // ISNULL counts a NULL Posted or Flag as 0, so such orders appear under the "not
            // finished" choices.
            if (IsFilterPost == 0) sbSQL.AppendLine("  AND ISNULL(A.Posted,0) = 0 ");
            if (IsFilterPost == 1) sbSQL.AppendLine("  AND ISNULL(A.Posted,0) = 1 ");
            if (IsFilterFlag == 0) sbSQL.AppendLine("  AND ISNULL(A.Flag,0) = 0 ");
            if (IsFilterFlag == 1) sbSQL.AppendLine("  AND ISNULL(A.Flag,0) = 1 ");


            IDataParameter daPara = null;
            List<IDataParameter> dpsSQLParamters = new List<IDataParameter>();

            if (!string.IsNullOrEmpty(purchaseID))
            {
                daPara = da.AddParameter("@PurchaseID", DataAccess.DataType.VarChar);
                daPara.Direction = ParameterDirection.Input;
                // Wrapping the value in % makes LIKE match it anywhere in the order number. Any %
                // or _ the user typed also acts as a wildcard.
                daPara.Value = "%" + purchaseID + "%";
                dpsSQLParamters.Add(daPara);
            }
            if (!string.IsNullOrEmpty(Operator))
            {
                daPara = da.AddParameter("@Operator", DataAccess.DataType.VarChar);
                daPara.Direction = ParameterDirection.Input;
                daPara.Value = "%" + Operator + "%";
                dpsSQLParamters.Add(daPara);
            }
            if (!string.IsNullOrEmpty(PostUserNo))
            {
                daPara = da.AddParameter("@PostUserNo", DataAccess.DataType.VarChar);
                daPara.Direction = ParameterDirection.Input;
                daPara.Value = "%" + PostUserNo + "%";
                dpsSQLParamters.Add(daPara);
            }
            if (BeginDate != DateTime.MinValue)
            {
                daPara = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
                daPara.Direction = ParameterDirection.Input;
                // .Date drops the time part, so the start bound begins at midnight.
                daPara.Value = BeginDate.Date;
                dpsSQLParamters.Add(daPara);
            }
            if (EndDate != DateTime.MinValue)
            {
                daPara = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
                daPara.Direction = ParameterDirection.Input;
                // Adding one day and then taking .Date gives midnight after the chosen end day.
                // Together with the < comparison, this keeps the whole end day in range.
                daPara.Value = EndDate.AddDays(1).Date;
                dpsSQLParamters.Add(daPara);
            }
            if (BeginPostedDate != DateTime.MinValue)
            {
                daPara = da.AddParameter("@BeginPostedDate", DataAccess.DataType.DateTime);
                daPara.Direction = ParameterDirection.Input;
                daPara.Value = BeginPostedDate.Date;
                dpsSQLParamters.Add(daPara);
            }
            if (EndPostedDate != DateTime.MinValue)
            {
                daPara = da.AddParameter("@EndPostedDate", DataAccess.DataType.DateTime);
                daPara.Direction = ParameterDirection.Input;
                daPara.Value = EndPostedDate.AddDays(1).Date;
                dpsSQLParamters.Add(daPara);
            }
            if (BeginInputDate != DateTime.MinValue)
            {
                daPara = da.AddParameter("@BeginInputDate", DataAccess.DataType.DateTime);
                daPara.Direction = ParameterDirection.Input;
                daPara.Value = BeginInputDate.Date;
                dpsSQLParamters.Add(daPara);
            }
            if (EndInputDate != DateTime.MinValue)
            {
                daPara = da.AddParameter("@EndInputDate", DataAccess.DataType.DateTime);
                daPara.Direction = ParameterDirection.Input;
                daPara.Value = EndInputDate.AddDays(1).Date;
                dpsSQLParamters.Add(daPara);
            }

            DataAccess.CommandStruct command = new DataAccess.CommandStruct();
            command.CommandText = sbSQL.ToString();
            command.CommandType = CommandType.Text;
            command.Parameters = dpsSQLParamters.ToArray();
            // Runs the SELECT ... INTO, so tbTmpDeliver now exists on this connection with the
            // filtered detail rows.
            da.ExecuteNonQuery(command);

            #endregion

            //处理竖着显示的尺码
            string tbData = string.Empty;
            // Vertical mode: AlterRowToCol writes a new table with one row per size, carrying Size
            // and Quantity. Total is then reset to that size's Quantity, so the amounts computed
            // below are per size.
            if (IsVerticalSize)
            {
                tbData = Generic.GetTmpTableName();
                //导出临时表
                Generic.AlterRowToCol(da, tbTmpDeliver, tbData);
                da.ExecuteNonQuery(string.Format("UPDATE [{0}] SET Total = ISNULL(Quantity,0)", tbData));

                sbSQL.Clear();
                // Fills BarCode by matching goods, color, length and size. Rows with no matching
                // BarCode entry keep the empty string.
                sbSQL.AppendLine("UPDATE A SET A.BarCode = B.BarCode ");
                sbSQL.AppendLine("FROM " + tbData + " A ");
                sbSQL.AppendLine("INNER JOIN BarCode B ON A.Goods_No = B.Goods_No AND A.ColorID = B.ColorID AND A.Long = B.Long AND A.Size = B.Size ");
                da.ExecuteNonQuery(sbSQL.ToString());
            }
            else
            {
                // Horizontal mode keeps the size columns S1..Sn and the row Total computed in the
                // first query.
                tbData = tbTmpDeliver;
            }
            #region 根据选择的字段生成需要返回的列和统计的列
            sbSQL.Length = 0;
            // Each amount is Total times its unit price, with NULL treated as 0. For example,
            // Total 5 and Price 12.5 give Amount 62.5. This runs after reshaping, so vertical rows
            // get per-size amounts.
            sbSQL.AppendLine(" UPDATE [" + tbData + "] SET ");
            sbSQL.AppendLine("      DpAmount = ISNULL(Total,0) * ISNULL(DpPrice,0) ,");
            sbSQL.AppendLine("      Amount = ISNULL(Total,0) * ISNULL(Price,0) ,");
            sbSQL.AppendLine("      PlanCostAmount = ISNULL(Total,0) * ISNULL(PlanCostPrice,0),");
            sbSQL.AppendLine("      MaterialAmount = ISNULL(Total,0) * ISNULL(MaterialPrice,0),");
            sbSQL.AppendLine("      MachiningAmount = ISNULL(Total,0) * ISNULL(MachiningPrice,0),");
            sbSQL.AppendLine("      NotTaxAmount = ISNULL(Total,0) * ISNULL(NotTaxPrice,0)");
            da.ExecuteNonQuery(sbSQL.ToString());

            // The configured select list may contain the placeholders #尺码# and #条形码#, which are
            // replaced below according to the display mode.
            string SelColumns = this.outItemHelper.OutItem;
            string GroupItem = outItemHelper.GroupItem;
            string OrderItem = outItemHelper.OrderItem;
            //处理竖着显示的尺码
            if (SelColumns.Contains("#尺码#"))
            {
                // Vertical: size becomes its own column, and grouping and ordering use
                // DictSize.DisplayIndex so sizes sort in dictionary order. This depends on the
                // DictSize join added only in vertical mode. Each clause is either extended or
                // created, depending on whether the helper already produced one.
                if (IsVerticalSize)
                {
                    SelColumns = SelColumns.Replace("#尺码#", "A.Size As 尺码");
                    if (!string.IsNullOrEmpty(GroupItem)) GroupItem += ", A.Size, DictSize.DisplayIndex"; else GroupItem = " GROUP BY A.Size, DictSize.DisplayIndex ";
                    if (!string.IsNullOrEmpty(OrderItem)) OrderItem += ", DictSize.DisplayIndex"; else OrderItem = " ORDER BY DictSize.DisplayIndex ";
                }
                else
                {
                    // Horizontal: the placeholder becomes one SUM per size column, and
                    // Substring(1) removes the leading comma. For intSizeCount = 2 this gives "
                    // SUM(A.S1) As S1, SUM(A.S2) As S2". __SizeClass__ tags each output row with
                    // its goods' size class via the Goods join, for use with the SizeClass table
                    // returned later.
                    sbSQL.Length = 0;
                    for (int col = 1; col <= intSizeCount; col++)
                        sbSQL.AppendFormat(", SUM(A.S{0}) As S{0}", col.ToString());
                    SelColumns = SelColumns.Replace("#尺码#", sbSQL.ToString().Substring(1));
                    SelColumns += ", MIN(Goods.Size_Class) AS __SizeClass__";
                }
            }
            //处理竖着显示的条形码
            if (SelColumns.Contains("#条形码#"))
            {
                // Only vertical rows carry a per-size BarCode filled above, so only that mode
                // replaces this placeholder and groups and orders by it.
                if (IsVerticalSize)
                {
                    SelColumns = SelColumns.Replace("#条形码#", "A.BarCode As 条形码 ");
                    if (!string.IsNullOrEmpty(GroupItem)) GroupItem += ", A.BarCode "; else GroupItem = " GROUP BY A.BarCode ";
                    if (!string.IsNullOrEmpty(OrderItem)) OrderItem += ", A.BarCode"; else OrderItem = " ORDER BY A.BarCode ";
                }
            }

            //生成数据表
            string tbData2 = Generic.GetTmpTableName();
            // The output expressions can refer to the aliases A, Supply and Goods, and to DictSize
            // in vertical mode, because these are the joins written here.
            sbSQL.Length = 0;
            sbSQL.AppendLine(" SELECT " + SelColumns);
            sbSQL.AppendLine(" INTO " + tbData2);
            sbSQL.AppendLine(" FROM [" + tbData + "] A");
            sbSQL.AppendLine("       LEFT JOIN Supply ON A.Supply_No = Supply.Supply_No");
            sbSQL.AppendLine("       LEFT JOIN Goods ON A.Goods_No = Goods.Goods_No");
            if (IsVerticalSize)
                sbSQL.AppendLine("       LEFT JOIN DictSize ON Goods.Size_Class = DictSize.Size_Class AND A.Size = DictSize.Size");
            // GroupItem and OrderItem may be empty, in which case the select runs without grouping
            // or ordering.
            sbSQL.AppendLine(GroupItem);
            sbSQL.AppendLine(OrderItem);
            da.ExecuteNonQuery(sbSQL.ToString());
            #endregion

            //生成返回数据集
            dsResult = Generic.BuildPageDataTable(da, tbData2);

            //横着显示，则需要返回尺码组数据
            if (!IsVerticalSize)
            {
                // Horizontal results only label sizes as S1..Sn, so the size-class table is added
                // for reading those columns against each __SizeClass__. A DataTable can belong to
                // only one DataSet, so it is detached from any DataSet that owns it before being
                // renamed and added.
                DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
                if (dtSizeClass.DataSet != null)
                    dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
                dtSizeClass.TableName = "SizeClass";
                dsResult.Tables.Add(dtSizeClass);
            }
            return dsResult;
        }
    }
}
