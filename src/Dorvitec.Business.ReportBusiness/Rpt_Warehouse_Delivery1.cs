/*
 * Builds a delivery report from the condition tables in DsCondition. InitData turns those tables
 * into permission-filtered temp tables for warehouses, customers and goods, plus date, bill,
 * maker, posted, JiZhang and mode filters, all kept in fields. CalcDeliveryData then selects
 * matching Delivery, DeliveryGoods and DeliveryDetail rows into a temp table, optionally turns the
 * per-size columns into rows, and fills the amount columns from Total times each price. A final
 * grouped SELECT built from the OutItem definition is returned as paged data. Calculate is the
 * public entry point: it runs the two steps in that order on one shared connection, which it
 * always closes at the end.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
using System.Collections.Generic;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 销售统计
    /// </summary>
    public class Rpt_Warehouse_Delivery1
    {
        /// <summary>
        /// InitData reads the tables WarehouseFilter, CustomerFilter, GoodsFilter, OutItem and
        /// OtherFilter by name; OutItem is read without a Contains check, so it must be present.
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// Passed with each filter table to the Generic filter builders, which return a table name
        /// for this user.
        /// </summary>
        private string _UserNo;

        /// <summary>
        /// Set condition tables
        /// </summary>
        public DataSet DsCondition
        {
            // Write-only; must be set before Calculate, because InitData uses _DsCondition
            // directly.
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Names of the filter tables returned by the Generic builders; each gets an index on ID
        /// and is probed with EXISTS in the first report query.
        /// </summary>
        private string tbWarehouseFilter;
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        //临时表 成本单价
        private string tbCost;

        /// <summary>
        /// DateTime.MinValue means no bound; CalcDeliveryData adds a WHERE clause and a parameter
        /// only when a value differs from it.
        /// </summary>
        private DateTime BeginDate;
        private DateTime EndDate;
        private DateTime BeginPostedDate;
        private DateTime EndPostedDate;
        private DateTime BeginInputDate;
        private DateTime EndInputDate;
        /// <summary>
        /// When true, the S1..Sn columns are turned into rows by Generic.AlterRowToCol and the
        /// output is grouped by Size instead of summing each size column.
        /// </summary>
        private bool IsVerticalSize = false;

        private OutItemHelper outItemHelper;
        /// <summary>
        /// Number of size columns S1..Sn, from Generic.GetMaxSizeCount; it sets how many size
        /// fragments the SQL builders emit.
        /// </summary>
        private int intSizeCount;
        /// <summary>
        /// -1 means no filter; 0 or 1 adds ISNULL(A.Posted,0) equal to that value, and any other
        /// number adds nothing. IsFilterJZ works the same way on JiZhang.
        /// </summary>
        private int IsFilterPost = -1;
        private int IsFilterJZ = -1;
        /// <summary>
        /// Matched with LIKE and wrapped in % on both sides, so any substring matches; an empty
        /// value means no filter. Operator is handled the same way.
        /// </summary>
        private string deliveryID = string.Empty;
        private string Operator = string.Empty;

        /// <summary>
        /// A single DataAccess is shared by every query in one Calculate run; Calculate closes,
        /// disposes and clears it afterwards.
        /// </summary>
        DataAccess da;

        private void InitAccess()
        {
            // Creates the connection only when da is null, so calls within one run reuse it; the
            // connection is opened here if it is still closed.
            if (da == null)
            {
                //数据库访问
                da = new DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();

                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
        }

        /// <summary>
        /// Copies every condition into the fields that CalcDeliveryData reads, so it must run
        /// first; it also creates the filter tables and, if needed, the cost table.
        /// </summary>
        private void InitData()
        {
            InitAccess();

            //尺码数
            intSizeCount = Generic.GetMaxSizeCount();

            //仓库
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                // The builder receives the caller's filter table, or null when none is given,
                // together with _UserNo.
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Indexes ID because the report query checks each filter table with EXISTS on ID; the
            // same step follows the customer and goods builders.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));


            //客户
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            //货品
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));



            //统计的元素
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

            //其他过滤条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // Each option is a row whose ID names it and whose Data holds the value; only the
                // first matching row is read.
                DataTable OtherFilter = _DsCondition.Tables["OtherFilter"];

                // Reset to MinValue so that a missing or blank row leaves the bound off.
                BeginDate = DateTime.MinValue;
                DataRow[] DrAryDateBegin = OtherFilter.Select("ID = 'dateBegin'");
                if (DrAryDateBegin.Length != 0)
                {
                    // Blank or whitespace Data keeps MinValue; any other text goes through
                    // Convert.ToDateTime, which throws if it cannot be parsed.
                    if (DrAryDateBegin[0]["Data"].ToString().Trim().Length != 0) BeginDate = Convert.ToDateTime(DrAryDateBegin[0]["Data"]);
                }

                EndDate = DateTime.MinValue;

                DataRow[] DrAryDateEnd = OtherFilter.Select("ID = 'dateEnd'");
                if (DrAryDateEnd.Length != 0)
                {
                    if (DrAryDateEnd[0]["Data"].ToString().Trim().Length != 0)
                    {
                        EndDate = Convert.ToDateTime(DrAryDateEnd[0]["Data"]);

                        // When the output items include 实际成本, cost prices as of this end date are
                        // written to a new temp table. The posted and input blocks below do the
                        // same, so the last of the three end dates that is set decides tbCost; for
                        // example, setting both dateEnd and inputDateEnd leaves the table built
                        // from inputDateEnd.
                        if (outItemHelper.OutItem.Contains("实际成本") && EndDate != null)
                        {
                            tbCost = Generic.GetTmpTableName();
                            Generic.GetCostPrice(da, tbCost, EndDate, tbGoodsFilter, "ID");
                        }
                    }
                }

                BeginPostedDate = DateTime.MinValue;
                DataRow[] DrAryPostDateBegin = OtherFilter.Select("ID = 'postDateBegin'");
                if (DrAryPostDateBegin.Length != 0)
                {
                    if (DrAryPostDateBegin[0]["Data"].ToString().Trim().Length != 0) BeginPostedDate = Convert.ToDateTime(DrAryPostDateBegin[0]["Data"]);
                }

                EndPostedDate = DateTime.MinValue;
                DataRow[] DrAryPostDateEnd = OtherFilter.Select("ID = 'postDateEnd'");
                if (DrAryPostDateEnd.Length != 0)
                {
                    if (DrAryPostDateEnd[0]["Data"].ToString().Trim().Length != 0)
                    {
                        EndPostedDate = Convert.ToDateTime(DrAryPostDateEnd[0]["Data"]);

                        if (outItemHelper.OutItem.Contains("实际成本") && EndPostedDate != null)
                        {
                            tbCost = Generic.GetTmpTableName();
                            Generic.GetCostPrice(da, tbCost, EndPostedDate, tbGoodsFilter, "ID");
                        }
                    }
                }

                BeginInputDate = DateTime.MinValue;
                DataRow[] DrAryInputDateBegin = OtherFilter.Select("ID = 'inputDateBegin'");
                if (DrAryInputDateBegin.Length != 0)
                {
                    if (DrAryInputDateBegin[0]["Data"].ToString().Trim().Length != 0) BeginInputDate = Convert.ToDateTime(DrAryInputDateBegin[0]["Data"]);
                }

                EndInputDate = DateTime.MinValue;
                DataRow[] DrAryInputDateEnd = OtherFilter.Select("ID = 'inputDateEnd'");
                if (DrAryInputDateEnd.Length != 0)
                {
                    if (DrAryInputDateEnd[0]["Data"].ToString().Trim().Length != 0)
                    {
                        EndInputDate = Convert.ToDateTime(DrAryInputDateEnd[0]["Data"]);

                        if (outItemHelper.OutItem.Contains("实际成本") && EndInputDate != null)
                        {
                            tbCost = Generic.GetTmpTableName();
                            Generic.GetCostPrice(da, tbCost, EndInputDate, tbGoodsFilter, "ID");
                        }
                    }
                }

                // Reset on each run, so an absent billID row means no bill filter.
                deliveryID = string.Empty;
                DataRow[] DrAryDeliveryID = OtherFilter.Select("ID = 'billID'");
                if (DrAryDeliveryID.Length != 0)
                {
                    deliveryID = DrAryDeliveryID[0]["Data"].ToString().Trim();
                }

                Operator = string.Empty;
                DataRow[] DrAryOperator = OtherFilter.Select("ID = 'maker'");
                if (DrAryOperator.Length != 0)
                {
                    Operator = DrAryOperator[0]["Data"].ToString().Trim();
                }

                IsFilterPost = -1;
                DataRow[] DrAryIsFilterPost = OtherFilter.Select("ID = 'posted'");
                if (DrAryIsFilterPost.Length != 0)
                {
                    // Convert.ToInt32 on the Data text, which throws if the text is not numeric.
                    IsFilterPost = Convert.ToInt32(DrAryIsFilterPost[0]["Data"].ToString());
                }

                IsFilterJZ = -1;
                DataRow[] DrAryIsFilterJZ = OtherFilter.Select("ID='JiZhang'");
                if (DrAryIsFilterJZ.Length != 0)
                {
                    IsFilterJZ = Convert.ToInt32(DrAryIsFilterJZ[0]["Data"].ToString());
                }

                // Only the exact text "1" turns vertical sizes on; any other value leaves the flag
                // as it was, false by default.
                DataRow[] DrAryIsVerticalSize = OtherFilter.Select("ID = 'IsVerticalSize'");
                if (DrAryIsVerticalSize.Length != 0)
                {
                    if (DrAryIsVerticalSize[0]["Data"].ToString() == "1")
                        IsVerticalSize = true;
                }



                DataRow[] DrAryIsVerticalSize1 = OtherFilter.Select("ID = 'IsVerticalSize'");
                if (DrAryIsVerticalSize1.Length != 0)
                {
                    if (DrAryIsVerticalSize1[0]["Data"].ToString() == "1")
                        IsVerticalSize = true;
                }

                //*******************库存类型(Mode)*******************

                #region 库存类型

                bool[] rflag = new bool[5] { false, false, false, false, false };
                DataRow[] rflags;
                // Starts at 1, so rflag[0] is never set; rows chk1..chk4 map to indexes 1..4 and
                // are read with Convert.ToBoolean.
                for (int i = 1; i < rflag.Length; i++)
                {
                    rflags = _DsCondition.Tables["OtherFilter"].Select("ID = 'chk" + i.ToString() + "'");

                    if (rflags.Length != 0)
                    {
                        rflag[i] = Convert.ToBoolean(rflags[0]["Data"]);
                    }
                }

                #endregion 库存类型

                #region 拼加库存过虑条件

                // Builds a comma-prefixed list with one quoted mode literal for each checked box.
                string str = "";
                if (rflag[1]) str += ",'期货'";
                if (rflag[2]) str += ",'补货'";
                if (rflag[3]) str += ",'铺货'";
                if (rflag[4]) str += ",'买断'";

                if (str.Length > 0)
                {
                    // Remove(0, 1) drops the leading comma; with chk1 and chk3 checked,
                    // ",'期货','铺货'" becomes "and A.[mode] in ('期货','铺货')".
                    str = "and A.[mode] in (" + str.Remove(0, 1) + ") \n";

                    // strWhere is appended after all other conditions in the first report query.
                    strWhere += str;
                }
                else
                {
                    // With no mode checked, strWhere is set to just a newline, so deliveries of
                    // every mode pass.
                    strWhere = " \n";
                }

                #endregion 拼加库存过虑条件
            }
        }

        /// <summary>
        /// Provide appropriate result for calling DataAccesser.
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // Stays null only if an exception escapes; any exception still propagates after the
            // finally block runs.
            DataSet ds = null;

            try
            {
                // InitData must come first because CalcDeliveryData reads every field it sets.
                InitData();
                ds = CalcDeliveryData();
            }
            finally
            {
                // Runs whether or not either step throws; it closes and disposes the connection
                // and clears da, so the next Calculate opens a new one.
                if (da != null)
                {
                    if (da.Connection != null)
                    {
                        da.Connection.Close();
                        da.Connection.Dispose();
                    }
                    da = null;
                }
            }

            return ds;
        }
        /// <summary>
        /// Extra WHERE text built by the mode block in InitData and appended unchanged after the
        /// other conditions.
        /// </summary>
        string strWhere = ""; //寄售出货单  20120621 

        /// <summary>
        /// Works in three steps on temp tables: select the detail rows, compute the amount columns,
        /// then run the grouped output query into a result table that is returned as paged data.
        /// </summary>
        private DataSet CalcDeliveryData()
        {
            DataSet ds = null;

            StringBuilder strSql = new StringBuilder();
            StringBuilder builderSize1 = new StringBuilder();
            StringBuilder builderSize2 = new StringBuilder();

            string fromWhere = Generic.GetTmpTableName();

            builderSize1.Length = 0;
            // builderSize2 starts with ", 0" so Total is 0 plus every size. With intSizeCount 3,
            // strSize2 is ", 0+ ISNULL(S1,0)+ ISNULL(S2,0)+ ISNULL(S3,0) As Total"; with no sizes,
            // Total is 0.
            builderSize2.Append(", 0");
            for (int i = 1; i <= intSizeCount; i++)
            {
                // Adds one NULL-safe column for each size; for S1 this gives ", ISNULL(S1,0) As
                // S1".
                builderSize1.AppendFormat(", ISNULL(S{0},0) As S{0}", i.ToString());
                builderSize2.AppendFormat("+ ISNULL(S{0},0)", i.ToString());
            }
            builderSize2.Append(" As Total");
            string strSize1 = builderSize1.ToString();
            string strSize2 = builderSize2.ToString();

            //创建初步结果集
            strSql.Length = 0;
            strSql.AppendLine(" SELECT A.DeliveryID, A.Manual_ID, A.Delivery_Date, A.Customer_ID, CT.Abbrev");
            strSql.AppendLine("      , A.Warehouse_No, W.Warehouse_Na, A.Mode, B.Goods_No, B.Explain, G.Goods_Name");
            strSql.AppendLine("      , C.ColorID, GC.Color, C.Long" + strSize1 + strSize2);
            // The amount columns start as typed zeros, which fixes their Numeric type in the
            // SELECT INTO; the UPDATE below fills them.
            strSql.AppendLine("      , G.UnitPrice AS DpPrice, CAST(0 AS Numeric(18,2)) As DpAmount");
            strSql.AppendLine("      , DP.DpPriceByBatch AS CustomerDpPrice, CAST(0 AS Numeric(18,2)) As CustomerDpAmount");
            // The output UnitPrice column is read from B.BalancePrice and the output BalancePrice
            // from B.UnitPrice; the later UPDATE multiplies by these output names.
            strSql.AppendLine("      , ISNULL(B.BalancePrice,0) AS UnitPrice, CAST(0 AS Numeric(18,2)) As UnitAmount");
            strSql.AppendLine("      , ISNULL(B.UnitPrice,0) AS BalancePrice, CAST(0 AS Numeric(18,4)) As BalanceAmount");
            strSql.AppendLine("      , ISNULL(B.CompanyCostPrice,0) AS CompanyCostPrice, CAST(0 AS Numeric(18,2)) As CompanyCostAmount");
            strSql.AppendLine("      , ISNULL(CCP.CostPrice,0) AS CompanyPlanCostPrice, CAST(0 AS Numeric(18,2)) As CompanyPlanCostAmount");
            strSql.AppendLine("      , ISNULL(A.Operator,'') As Operator, ISNULL(RO.UserName,'') As OperatorName");
            strSql.AppendLine("      , ISNULL(A.PostUser,'') As PostUser, ISNULL(RP.UserName,'') As PostUserName");
            strSql.AppendLine("      , A.Input_Date, A.PostedDate, CartonID, OrderID, SortingID, A.FreightMode, A.FreightCorp");
            // ExChange becomes a bit: NULL or 0 gives 0, any other value gives 1; Remark is cast
            // to VARCHAR(200).
            strSql.AppendLine("      , A.AddressID,CONVERT(bit, CASE WHEN ISNULL(A.ExChange,0)=0 THEN 0 ELSE 1 END) AS ExChange , CAST(A.Remark AS VARCHAR(200)) AS Remark, B.Discount, A.DeliveryUserNo, A.ScanUserNo,B.[NotTaxPrice],B.TaxRate");
            strSql.AppendLine("      , AC.Customer_ID AS AccountCustomer_ID, AC.Abbrev AS AccountCustomerAbv ");
            strSql.AppendLine("      , A.RetailOrderID, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
            strSql.AppendLine("      , dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) AS EOrderID ");
            strSql.AppendLine("");
            
            // SELECT INTO creates the temp table named fromWhere.
            strSql.AppendLine(" INTO " + fromWhere);
            strSql.AppendLine(" FROM Delivery A ");
            // The two inner joins keep only delivery lines that have detail rows; the lookups
            // below are LEFT JOINs, so a missing customer, warehouse or price gives NULLs instead
            // of dropping the row.
            strSql.AppendLine("      INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID");
            strSql.AppendLine("      INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID");
            strSql.AppendLine("      LEFT  JOIN Customer CT ON A.Customer_ID = CT.Customer_ID");
            strSql.AppendLine("      LEFT  JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
            strSql.AppendLine("      LEFT  JOIN Goods G ON B.Goods_No = G.Goods_No");
            strSql.AppendLine("      LEFT  JOIN vGoodsColor GC ON B.Goods_No = GC.Goods_No AND C.ColorID = GC.ColorID");
            strSql.AppendLine("      LEFT  JOIN vGoodsDpPrice DP ON A.Customer_ID = DP.Customer_ID AND B.Goods_No = DP.Goods_No");
            strSql.AppendLine("      LEFT  JOIN [Right] RO ON A.Operator = RO.UserNo");
            strSql.AppendLine("      LEFT  JOIN [Right] RP ON A.PostUser = RP.UserNo");
            strSql.AppendLine("      LEFT  JOIN [CompanyCostPlan] CCP ON W.Company_ID = CCP.Company_ID AND B.Goods_No = CCP.Goods_No");
            strSql.AppendLine("      LEFT  JOIN Customer AC ON CT.AccountCustomer_ID = AC.Customer_ID ");
            strSql.AppendLine("      LEFT  JOIN KS2_RetailOrder KO ON A.RetailOrderID = KO.RetailOrderID ");

            //零售采出后
            //配货出库后，则不应该更改 check 取消 出库单的约定      
            //本月出货 = 收货<2> 发货<1>
            strSql.AppendLine(" WHERE A.[Type] IN (1,2) ");//新增加配货出库单
            //零售采出后

            strSql.AppendLine("   AND EXISTS( SELECT 1 FROM [" + tbWarehouseFilter + "] WHERE A.Warehouse_No = ID )");
            // A delivery line must pass all three permission filters: warehouse, customer and
            // goods.
            strSql.AppendLine("   AND EXISTS( SELECT 1 FROM [" + tbCustomerFilter + "] WHERE A.Customer_ID = ID )");
            strSql.AppendLine("   AND EXISTS( SELECT 1 FROM [" + tbGoodsFilter + "] WHERE B.Goods_No = ID )");

            // Each optional clause here gets its @ parameter below under the same condition, so
            // the SQL text and the parameter list stay in step.
            if (!string.IsNullOrEmpty(deliveryID)) strSql.AppendLine("  AND A.DeliveryID LIKE @DeliveryID");
            if (!string.IsNullOrEmpty(Operator)) strSql.AppendLine("  AND A.Operator LIKE @Operator");
            if (BeginDate != DateTime.MinValue) strSql.AppendLine("  AND A.Delivery_Date >= @BeginDate");
            // Upper bounds are exclusive, and the parameter is the day after the end date at
            // midnight, so the whole end day is included.
            if (EndDate != DateTime.MinValue) strSql.AppendLine("  AND A.Delivery_Date < @EndDate");
            if (BeginPostedDate != DateTime.MinValue) strSql.AppendLine("  AND A.PostedDate >= @BeginPostedDate");
            if (EndPostedDate != DateTime.MinValue) strSql.AppendLine("  AND A.PostedDate < @EndPostedDate");
            if (BeginInputDate != DateTime.MinValue) strSql.AppendLine("  AND A.Input_Date >= @BeginInputDate");
            if (EndInputDate != DateTime.MinValue) strSql.AppendLine("  AND A.Input_Date < @EndInputDate");
            if (IsFilterPost == 0) strSql.AppendLine("  AND ISNULL(A.Posted,0) = 0 ");
            if (IsFilterPost == 1) strSql.AppendLine("  AND ISNULL(A.Posted,0) = 1 ");

            if (IsFilterJZ == 0)
            {
                strSql.AppendLine(" AND ISNULL(A.JiZhang,0)= 0");
            }

            if (IsFilterJZ == 1)
            {
                strSql.AppendLine(" AND ISNULL(A.JiZhang,0)= 1");
            }

            // Adds the mode clause from InitData, or only a newline when no mode is checked.
            strSql.Append(strWhere);   //带单类型.统计            20120621

            IDataParameter prm = null;
            List<IDataParameter> prmList = new List<IDataParameter>();
            if (!string.IsNullOrEmpty(deliveryID))
            {
                prm = da.AddParameter("@DeliveryID", DataAccess.DataType.VarChar);
                prm.Direction = ParameterDirection.Input;
                // Wraps the text for LIKE, so "12" becomes "%12%" and matches any DeliveryID
                // containing it.
                prm.Value = "%" + deliveryID + "%";

                prmList.Add(prm);
            }

            if (!string.IsNullOrEmpty(Operator))
            {
                prm = da.AddParameter("@Operator", DataAccess.DataType.VarChar);
                prm.Direction = ParameterDirection.Input;
                prm.Value = "%" + Operator + "%";

                prmList.Add(prm);
            }

            if (BeginDate != DateTime.MinValue)
            {
                prm = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
                prm.Direction = ParameterDirection.Input;
                // .Date drops the time of day, so the lower bound starts at midnight.
                prm.Value = BeginDate.Date;

                prmList.Add(prm);
            }

            if (EndDate != DateTime.MinValue)
            {
                prm = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
                prm.Direction = ParameterDirection.Input;
                prm.Value = EndDate.AddDays(1).Date;

                prmList.Add(prm);
            }

            if (BeginPostedDate != DateTime.MinValue)
            {
                prm = da.AddParameter("@BeginPostedDate", DataAccess.DataType.DateTime);
                prm.Direction = ParameterDirection.Input;
                prm.Value = BeginPostedDate.Date;

                prmList.Add(prm);
            }
            if (EndPostedDate != DateTime.MinValue)
            {
                prm = da.AddParameter("@EndPostedDate", DataAccess.DataType.DateTime);
                prm.Direction = ParameterDirection.Input;
                prm.Value = EndPostedDate.AddDays(1).Date;

                prmList.Add(prm);
            }

            if (BeginInputDate != DateTime.MinValue)
            {
                prm = da.AddParameter("@BeginInputDate", DataAccess.DataType.DateTime);
                prm.Direction = ParameterDirection.Input;
                prm.Value = BeginInputDate.Date;

                prmList.Add(prm);
            }

            if (EndInputDate != DateTime.MinValue)
            {
                prm = da.AddParameter("@EndInputDate", DataAccess.DataType.DateTime);
                prm.Direction = ParameterDirection.Input;
                prm.Value = EndInputDate.AddDays(1).Date;

                prmList.Add(prm);
            }

            DataAccess.CommandStruct cms = new DataAccess.CommandStruct();
            cms.CommandText = strSql.ToString();
            cms.CommandType = CommandType.Text;
            cms.Parameters = prmList.ToArray();

            // Runs the SELECT INTO with the collected parameters.
            da.ExecuteNonQuery(cms);

            //横纵向尺码转换
            string fromWhere1 = string.Empty;
            // In vertical mode, AlterRowToCol writes the rows into a new table; Total is then
            // reset from its Quantity column, so the amounts below use the quantity for each size.
            if (IsVerticalSize)
            {
                fromWhere1 = Generic.GetTmpTableName();

                Generic.AlterRowToCol(da, fromWhere, fromWhere1);
                da.ExecuteNonQuery(string.Format("UPDATE [{0}] SET Total = ISNULL(Quantity,0)", fromWhere1));
            }
            else
            {
                // In horizontal mode, the amounts and the output use the first table directly.
                fromWhere1 = fromWhere;
            }

            //计算
            strSql.Length = 0;
            // Has no WHERE, so every row is updated; NULL quantities and prices count as zero.
            strSql.AppendLine(" UPDATE [" + fromWhere1 + "] SET ");
            strSql.AppendLine("      DpAmount = ISNULL(Total,0) * ISNULL(DpPrice,0) ,");
            strSql.AppendLine("      CustomerDpAmount = ISNULL(Total,0) * ISNULL(CustomerDpPrice,0) ,");
            strSql.AppendLine("      UnitAmount = ISNULL(Total,0) * ISNULL(UnitPrice,0) ,");
            strSql.AppendLine("      BalanceAmount = ISNULL(Total,0) * ISNULL(BalancePrice,0) ,");
            strSql.AppendLine("      CompanyCostAmount = ISNULL(Total,0) * ISNULL(CompanyCostPrice,0) ,");
            strSql.AppendLine("      CompanyPlanCostAmount = ISNULL(Total,0) * ISNULL(CompanyPlanCostPrice,0)");

            da.ExecuteNonQuery(strSql.ToString());

            //统计
            string strItem = outItemHelper.OutItem;
            string strGroup = outItemHelper.GroupItem;
            string strOrder = outItemHelper.OrderItem;

            // #尺码# is a placeholder in the output item list, replaced differently in each size
            // mode.
            if (strItem.Contains("#尺码#"))
            {
                if (IsVerticalSize)
                {
                    strItem = strItem.Replace("#尺码#", "A.Size As 尺码");

                    // strGroup and strOrder are appended as whole clauses after the joins, so each
                    // is extended only when it is present; ordering uses vGoodsSize.DisplayIndex.
                    if (!string.IsNullOrEmpty(strGroup))
                        strGroup += ", A.Size, vGoodsSize.DisplayIndex";

                    if (!string.IsNullOrEmpty(strOrder))
                        strOrder += ", vGoodsSize.DisplayIndex";
                }
                else
                {
                    // Reuses strSql as a buffer. With intSizeCount 2, it builds ", SUM(A.S1) As
                    // S1, SUM(A.S2) As S2", and Substring(1) drops the leading comma.
                    strSql.Length = 0;
                    for (int i = 1; i <= intSizeCount; i++)
                        strSql.AppendFormat(", SUM(A.S{0}) As S{0}", i.ToString());
                    strItem = strItem.Replace("#尺码#", strSql.ToString().Substring(1));

                    // Adds a size class column to every output row, taken as the MIN of
                    // Goods.Size_Class in each group.
                    strItem += ", MIN(Goods.Size_Class) AS __SizeClass__";
                }
            }

            string tbResult = Generic.GetTmpTableName();

            // When no end date produced a cost table, cost prices as of today are used.
            if (strItem.Contains("实际成本") && string.IsNullOrWhiteSpace(tbCost))
            {
                tbCost = Generic.GetTmpTableName();
                Generic.GetCostPrice(da, tbCost, DateTime.Today, tbGoodsFilter, "ID");
            }


            strSql.Length = 0;
            strSql.AppendLine(" SELECT " + strItem);
            strSql.AppendLine(" INTO " + tbResult);
            strSql.AppendLine(" FROM [" + fromWhere1 + "] A");

            // The aliases Warehouse, Customer, Goods, vp, b and del are the names that the OutItem
            // expressions can refer to.
            strSql.AppendLine("       LEFT JOIN Warehouse ON A.Warehouse_No = Warehouse.Warehouse_No");
            strSql.AppendLine("       LEFT JOIN Customer ON A.Customer_ID = Customer.Customer_ID");
            strSql.AppendLine("       LEFT JOIN Goods ON A.Goods_No = Goods.Goods_No");
            strSql.AppendLine("       LEFT JOIN vPlan vp on vp.Goods_No=a.Goods_No");
            strSql.AppendLine("       LEFT JOIN DeliveryGoods b  on b.DeliveryID=a.DeliveryID and b.Goods_No=a.Goods_No");
            strSql.AppendLine("       LEFT JOIN Delivery del  on del.DeliveryID=a.DeliveryID  ");
            if (strItem.Contains("实际成本"))
            {
                // Cost is joined by Goods_No, and co.CostPrice is added to the grouping only when
                // a group clause exists.
                strSql.AppendLine("       LEFT JOIN [" + tbCost + "] co ON co.Goods_No = A.Goods_No");
                if (!string.IsNullOrEmpty(strGroup)) strGroup += ", co.CostPrice";
            }

            if (IsVerticalSize)
            {
                strSql.AppendLine("       LEFT JOIN vGoodsSize ON A.Goods_No = vGoodsSize.Goods_No AND A.Size = vGoodsSize.Size");

                // Builds a barcode table from the pivoted rows, then joins it on goods, color,
                // long and size.
                string barTableName = Generic.GetBarcodeTable(da, fromWhere1);

                strSql.AppendLine("LEFT  JOIN [" + barTableName + "] bc ON A.Goods_No = bc.Goods_No AND A.ColorID = bc.ColorID ");
                strSql.AppendLine("           AND A.Long = bc.Long AND vGoodsSize.Size = bc.Size");
            }
            strSql.AppendLine(strGroup);
            strSql.AppendLine(strOrder);

            // Creates tbResult from the grouped SELECT.
            da.ExecuteNonQuery(strSql.ToString());

            //返回结果
            ds = Generic.BuildPageDataTable(da, tbResult);

            if (!IsVerticalSize)
            {
                // In horizontal mode, the size table for the goods filter is removed from any
                // DataSet it belongs to, because a DataTable can be in only one DataSet, then
                // renamed SizeClass and added to the result.
                DataTable SizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
                if (SizeClass.DataSet != null)
                    SizeClass.DataSet.Tables.Remove(SizeClass);
                SizeClass.TableName = "SizeClass";
                ds.Tables.Add(SizeClass);
            }

            return ds;
        }


    }
}
