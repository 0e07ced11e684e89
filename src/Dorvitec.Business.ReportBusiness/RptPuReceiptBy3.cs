/*
 * Builds a report that compares, for purchase receipt bills with Type = 3, the quantities and
 * amounts on the 原单数 (original) side with the 实收数 (received) side, and adds a 差异数 (difference) for
 * each. Calculate runs InitData, which opens one connection, builds permission filter tables and
 * reads the options, and then pssOpenData. pssOpenData calls GetBillData to fill a work table and
 * GetResult to turn it into the final result. The chosen output items are SQL text with #name#
 * placeholders, and the code replaces each one with real expressions. Work table names, the shared
 * StringBuilder and tbCost are fields, so the methods must run in this order. When IsSizeVertical
 * is set, sizes are output as rows; otherwise each size is its own column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dorvitec.DB;
using System.Data;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 采购退货批次对比表
    /// </summary>
    public class RptPuReceiptBy3
    {
        #region 变量

        /// <summary>
        /// One DataAccess created by InitData and used by every later statement; pssOpenData closes
        /// it.
        /// </summary>
        DataAccess da;
        /// <summary>
        /// Condition tables read by name: WarehouseFilter, GoodsFilter, CustomerFilter, OtherFilter
        /// and OutItem. InitData reads it without a null check, so it must be set before Calculate.
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// Passed to each Generic.Get*FilterByRight call so the filter tables also reflect this
        /// operator's rights.
        /// </summary>
        private string _UserNo;
        /// <summary>
        /// Names of the work tables returned by the Generic filter builders. The SQL in GetBillData
        /// reads them through EXISTS (SELECT 1 FROM [table] WHERE ID = ...).
        /// </summary>
        private string tbWarehouseFilter; 
        private string tbGoodsFilter;
        private string tbCustomerFilter;
        /// <summary>
        /// Name of a cost table from Generic.GetCostPrice. GetOtherFilterString fills it from a
        /// date-end filter, and GetResult builds it for today only while it is still empty.
        /// </summary>
        private string tbCost;//#实际成本#
        /// <summary>
        /// Shared buffer for every SQL batch in GetBillData and GetResult. Each statement first
        /// sets sb.Length = 0, except where two statements are meant to run as one batch.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Comes from the OtherFilter row with ID 'IsSizeVertical'. When true, GetBillData and
        /// GetResult take the path that outputs one row per size (a Size column). Otherwise each
        /// size is an S1..Sn column pair per side.
        /// </summary>
        private bool _IsSizeVertical = false;

        /// <summary>
        /// Holds the OutItem, GroupItem and OrderItem SQL fragments. InitData replaces this default
        /// with the one built from the OutItem table.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns S1..Sn, read once when the object is created. Every per-size SQL
        /// fragment loops from 1 to this count.
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

        #endregion

        #region 参数
        /// <summary>
        /// 设置查询条件集
        /// </summary>
        public DataSet DsCondition
        {
            // Write-only. It must be assigned before Calculate, because InitData dereferences it.
            set { _DsCondition = value; }
        }

        /// <summary>
        /// 设置操作员
        /// </summary>
        public string UserNo
        {
            // Write-only operator number, forwarded to the permission filters. Set it before
            // Calculate.
            set { _UserNo = value; }
        }
        #endregion

        #region 构造函数
        public RptPuReceiptBy3()
        {

        }
        #endregion

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            // With ManualConnection set, the connection is opened once here and reused by every
            // later statement until pssOpenData closes it.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            #region 仓库条件，处理仓库权限

            // Without a WarehouseFilter table, null is passed, and the filter then comes from the
            // operator's rights alone. The goods and customer blocks below follow the same
            // pattern.
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column of the filter table, because each bill query probes it with
            // EXISTS ... WHERE ID = ....
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            #endregion

            #region 商品条件，处理商品权限

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            #endregion

            #region 客户条件，处理客户权限

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            #endregion


            #region 其它条件，横竖尺码应用：

            // Only the IsSizeVertical row is read here. Other OtherFilter rows become SQL
            // conditions in GetOtherFilterString.
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsSizeVertical'");
                if (drs.Length > 0)
                {
                    // Data is parsed as an integer, and any positive value turns the option on.
                    // For example, "1" gives true and "0" gives false. Text that is not a number
                    // makes Convert throw.
                    _IsSizeVertical = Convert.ToInt32(drs[0]["Data"]) > 0;
                }
            }
            #endregion

            // Reads the OutItem table without checking that it exists. GetResult and
            // GetOtherFilterString use the OutItem text built here.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

      

        /// <summary>
        /// 统计【采购退货】
        /// </summary>
        public DataSet Calculate()
        {
            // Public entry point. InitData must run first because pssOpenData, GetBillData and
            // GetResult all read the connection, filter tables and options it sets up.
            InitData();
            return pssOpenData();
        }



        /// <summary>
        /// 处理并返回数据
        /// </summary>
        private DataSet pssOpenData()
        {
            // The bill work table named here is created by GetBillData's SELECT INTO and then read
            // and altered by GetResult.
            string tmptable = Generic.GetTmpTableName();
            GetBillData(tmptable);
            DataSet dsResult = GetResult(tmptable);

            #region 尺码表
            // Adds the size table for the same goods filter, under the name SizeClass, next to the
            // result tables.
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            if (dtSizeClass.DataSet != null)
            {
                // A DataTable can belong to only one DataSet. The table is detached from its
                // current set before it is added to dsResult, which would otherwise throw.
                dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            }
            dtSizeClass.TableName = "SizeClass";
            dsResult.Tables.Add(dtSizeClass);
            #endregion

            // Closes the shared connection and clears ManualConnection. Any later statement on
            // this da would not reuse that connection.
            da.Close();
            da.ManualConnection = false;
            // Marks every row in the result as unchanged before it is returned.
            dsResult.AcceptChanges();
            return dsResult;
        }


        /// <summary>
        /// 生成单据数据表
        /// </summary>
        /// <param name="tbBillData"></param>
        private void GetBillData(string tbBillData)
        {
            #region 参数
            DataAccess.CommandStruct cs;
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Builds the extra AND conditions and their parameters once. Both paths append the
            // same text to each bill query, so the same @parameters are reused.
            string otherFilter = GetOtherFilterString(ref lstPs);
            string outItem = outItemHelper.OutItem;
            #endregion
            // This path outputs one row per size: per-size totals go through
            // Generic.AlterRowToCol, and the later steps read Size, Quantity and BalancePrice
            // columns from its output.
            if (_IsSizeVertical)//横排尺码
            {

                string fieldSizeSum = string.Empty;
                string fieldSizeSum2 = "0";
                string fieldSizeDefSum = string.Empty;
                // For example, with intSizeCount = 3, fieldSizeSum becomes ", SUM(ISNULL(S1,0)) As
                // S1, SUM(ISNULL(S2,0)) As S2, SUM(ISNULL(S3,0)) As S3". A null size cell counts
                // as 0.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    fieldSizeSum += string.Format(", SUM(ISNULL(S{0},0)) As S{0}", i.ToString());
                    fieldSizeSum2 += string.Format("+ ISNULL(S{0},0)", i.ToString());
                    fieldSizeDefSum += string.Format(", CAST(0 AS INT) As 实收数$S{0}", i.ToString());
                }

                //将的指定字段由列转为行

                #region 1.原单、2.实收
                string tbRowToColOriginal = Generic.GetTmpTableName();
                string tbColToRowOriginal = Generic.GetTmpTableName();
                string tbRowToColConfirm = Generic.GetTmpTableName();
                string tbColToRowConfirm = Generic.GetTmpTableName();

                // Both SELECT INTO statements below are built into one buffer and run as a single
                // batch. That lets them share lstPs.
                sb.Length = 0;
                sb.AppendLine(" SELECT A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("        B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID,");
                sb.AppendLine("        A.PuReturnID,");
                sb.AppendLine("        C.Long" + fieldSizeSum);
                sb.AppendLine(" INTO " + tbRowToColOriginal);
                sb.AppendLine(" FROM PuReceipt A");
                sb.AppendLine("      INNER JOIN PuReceiptGoods B ON A.PuReceiptID = B.PuReceiptID");
                sb.AppendLine("      INNER JOIN PuReceiptDetail C ON B.PuReceiptGoodsID = C.PuReceiptGoodsID");
                // Only bills with Type = 3 are read. The three EXISTS clauses keep only rows whose
                // warehouse, customer and goods pass the permission filters. otherFilter then adds
                // the user's conditions.
                sb.AppendLine(" WHERE Type = 3");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbWarehouseFilter + "] WHERE ID = a.Warehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbCustomerFilter + "] WHERE ID = a.Customer_ID) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbGoodsFilter + "] WHERE ID = b.Goods_No) ");
                // otherFilter is either empty or a set of lines that each start with AND, so it
                // can follow the WHERE clause directly.
                sb.AppendLine(otherFilter);
                sb.AppendLine(" GROUP BY A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("          B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID,A.PuReturnID, C.Long");
                sb.AppendLine();
                // Same shape as the first statement, but it reads the received tables
                // PuReceiptSSGoods and PuReceiptSSDetail. Both work tables therefore share one
                // column list.
                sb.AppendLine(" SELECT A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("        B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID, ");
                sb.AppendLine("        A.PuReturnID,");
                sb.AppendLine("        C.Long" + fieldSizeSum);
                sb.AppendLine(" INTO " + tbRowToColConfirm);
                sb.AppendLine(" FROM PuReceipt A");
                sb.AppendLine("      INNER JOIN PuReceiptSSGoods B ON A.PuReceiptID = B.PuReceiptID");
                sb.AppendLine("      INNER JOIN PuReceiptSSDetail C ON B.PuReceiptSSGoodsID = C.PuReceiptSSGoodsID");
                sb.AppendLine(" WHERE Type = 3");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbWarehouseFilter + "] WHERE ID = a.Warehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbCustomerFilter + "] WHERE ID = a.Customer_ID) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbGoodsFilter + "] WHERE ID = b.Goods_No) ");
                sb.AppendLine(otherFilter);
                sb.AppendLine(" GROUP BY A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("          B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID,A.PuReturnID, C.Long");


                cs = new DataAccess.CommandStruct();
                cs.CommandText = sb.ToString();
                cs.Parameters = lstPs.ToArray();
                cs.CommandType = CommandType.Text;

                // Runs both SELECT INTO statements together, with the parameters collected by
                // GetOtherFilterString.
                da.ExecuteNonQuery(cs);

                // Each per-size table goes through Generic.AlterRowToCol into a second table. Step
                // 3 reads that table as one row per Size, with Quantity and BalancePrice.
                Generic.AlterRowToCol(da, tbRowToColOriginal, tbColToRowOriginal);
                Generic.AlterRowToCol(da, tbRowToColConfirm, tbColToRowConfirm);

                #endregion

                #region 3.汇总
                string tbGuichain = Generic.GetTmpTableName();
                sb.Length = 0;
                // Explain is grouped as ISNULL(Explain,'') so null and empty text merge. Prices
                // are not grouping keys, so MAX keeps one value per group.
                sb.AppendLine(" SELECT PuReceiptID,PuReturnID, Goods_No, ISNULL([Explain],'') as [Explain], MAX(ISNULL(Discount,0)) AS Discount, ");
                sb.AppendLine("        MAX(ISNULL([UnitPrice],0)) AS [UnitPrice],");
                sb.AppendLine("        MAX(ISNULL([NotTaxPrice],0)) AS [NotTaxPrice], MAX(ISNULL(TaxRate,0)) AS TaxRate,");
                sb.AppendLine("        MAX(ISNULL(CostPrice,0)) AS CostPrice, MAX(ISNULL(CompanyCostPrice,0)) AS CompanyCostPrice,");
                sb.AppendLine("        ColorID, Long, Size,");
                // Each side's value sits in its own column, with a zero on the other side. SUM
                // therefore adds up each side on its own. For example, 10 original plus 7 received
                // gives 原单数$Quantity 10 and 实收数$Quantity 7.
                sb.AppendLine("        SUM(原单数$Quantity) As 原单数$Quantity,SUM(实收数$Quantity) As 实收数$Quantity, MAX(ISNULL(原单数$BalancePrice,0)) AS 原单数$BalancePrice,MAX(ISNULL(实收数$BalancePrice,0)) AS 实收数$BalancePrice");
                sb.AppendLine(" INTO " + tbGuichain);
                sb.AppendLine(" FROM (");
                sb.AppendLine("     SELECT PuReceiptID,PuReturnID, Goods_No, [Explain], Discount, [UnitPrice], ");
                sb.AppendLine("            [NotTaxPrice], TaxRate, CostPrice, CompanyCostPrice, ColorID, Long, Size, ");
                // Original rows carry their quantity and price in the 原单数 columns and zeros in the
                // 实收数 columns. The received rows below do the reverse.
                sb.AppendLine("            Quantity As 原单数$Quantity, CAST(0 AS INT) As 实收数$Quantity,[BalancePrice] AS 原单数$BalancePrice, CAST(0 AS Decimal(15,4)) As 实收数$BalancePrice");
                sb.AppendLine("     FROM " + tbColToRowOriginal);
                sb.AppendLine("     UNION ALL");
                sb.AppendLine("     SELECT PuReceiptID,PuReturnID, Goods_No, [Explain], Discount, [UnitPrice], ");
                sb.AppendLine("            [NotTaxPrice], TaxRate, CostPrice, CompanyCostPrice, ColorID, Long, Size, ");
                sb.AppendLine("            CAST(0 AS INT) As 原单数$Quantity, Quantity As 实收数$Quantity,CAST(0 AS Decimal(15,4)) As 原单数$BalancePrice,[BalancePrice] AS 实收数$BalancePrice");
                sb.AppendLine("     FROM " + tbColToRowConfirm);
                sb.AppendLine("      ) A");
                // The group key is bill, return bill, goods, explain, color, Long and Size.
                // Original and received rows for the same size therefore meet in one row.
                sb.AppendLine(" GROUP BY PuReceiptID,PuReturnID, Goods_No, ISNULL([Explain],''), ColorID, Long, Size");

                da.ExecuteNonQuery(sb.ToString());
                #endregion

                #region 4.表头信息|单据类型
                
                sb.Length = 0;
                // Adds the header columns from PuReceipt to each summary row. The result goes INTO
                // the bill table named by pssOpenData, and GetResult reads it.
                sb.AppendLine(" SELECT A.PuReceiptID, B.Manual_ID, B.Receipt_Date, B.ReturnType, B.PriceType, B.ReturnMode,");
                sb.AppendLine("        B.DealeReturnID, B.Warehouse_No, B.Customer_ID, B.AddressID, B.Waster,");
                sb.AppendLine("        B.PuReturnID,");
                sb.AppendLine("        B.Input_Date, B.PostedDate, B.Operator, B.Postuser,");
                // Remark is cast to VarChar(200), so longer text is cut to 200 characters in the
                // bill table.
                sb.AppendLine("        CAST(B.Remark AS VarChar(200)) AS Remark, A.Goods_No, A.[Explain], A.Discount, A.[UnitPrice],");
                sb.AppendLine("        A.[NotTaxPrice], A.TaxRate, A.CostPrice, A.CompanyCostPrice, A.ColorID, A.Long, A.Size,");
                sb.AppendLine("        A.原单数$Quantity, A.实收数$Quantity,A.实收数$BalancePrice,A.原单数$BalancePrice,isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                sb.AppendLine(" INTO " + tbBillData);
                sb.AppendLine(" FROM " + tbGuichain + " A");
                // A LEFT JOIN keeps every summary row. A receipt without a matching header row
                // would show nulls in the header columns.
                sb.AppendLine("      LEFT JOIN PuReceipt B ON A.PuReceiptID = B.PuReceiptID");
                
                da.ExecuteNonQuery(sb.ToString());


                #endregion
            }
            else//竖排
            {
               
                string fieldSizeSum = string.Empty;
                string fieldSizeSum2 = "0";
                string fieldSizeDefSum = string.Empty;
                // In this path the size sums are named 原单数$S1..Sn, and fieldSizeSum2 adds them up.
                // For example, with 2 sizes it is "0+ ISNULL(S1,0)+ ISNULL(S2,0)", used inside
                // SUM(...) as the row quantity.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    fieldSizeSum += string.Format(", SUM(ISNULL(S{0},0)) As 原单数$S{0}", i.ToString());
                    fieldSizeSum2 += string.Format("+ ISNULL(S{0},0)", i.ToString());
                    fieldSizeDefSum += string.Format(", CAST(0 AS INT) As 实收数$S{0}", i.ToString());
                }

                #region 1.原单
                // Step 1 creates the work table with SELECT INTO, laid out as original columns
                // followed by zero received columns. Step 2 then appends to it.
                string tbGuichain1 = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine(" SELECT A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice] AS 原单数$BalancePrice,CAST(0 AS Decimal(15,4)) As 实收数$BalancePrice,");
                sb.AppendLine("        B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID,");
                sb.AppendLine("        A.PuReturnID,");
                // Each group gets per-size sums plus a total quantity. The total is the sum of
                // S1..Sn across the group's detail rows.
                sb.AppendLine("        C.Long" + fieldSizeSum + ", SUM(" + fieldSizeSum2 + ") As 原单数$Quantity");
                sb.AppendLine("        " + fieldSizeDefSum + ", CAST(0 AS INT) As 实收数$Quantity");
                sb.AppendLine(" INTO " + tbGuichain1);
                sb.AppendLine(" FROM PuReceipt A");
                sb.AppendLine("      INNER JOIN PuReceiptGoods B ON A.PuReceiptID = B.PuReceiptID");
                sb.AppendLine("      INNER JOIN PuReceiptDetail C ON B.PuReceiptGoodsID = C.PuReceiptGoodsID");
                sb.AppendLine(" WHERE Type = 3");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbWarehouseFilter + "] WHERE ID = a.Warehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbCustomerFilter + "] WHERE ID = a.Customer_ID) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbGoodsFilter + "] WHERE ID = b.Goods_No) ");
                sb.AppendLine(otherFilter);
                sb.AppendLine(" GROUP BY A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("          B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice,A.PuReturnID, C.ColorID, C.Long");

                #endregion
                #region 2.实收
                // sb is not cleared here, so the INSERT is appended after the SELECT INTO. Both
                // run in that order as one batch, sharing the same parameters.
                sb.AppendLine();
                sb.AppendLine(" INSERT INTO " + tbGuichain1);
                // INSERT ... SELECT matches columns by position, not by alias. The zero
                // 原单数$BalancePrice and the real price therefore land in the original and received
                // price columns.
                sb.AppendLine(" SELECT A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], CAST(0 AS Decimal(15,4)) As 原单数$BalancePrice,B.[BalancePrice] AS 实收数$BalancePrice, ");
                sb.AppendLine("        B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID, ");
                sb.AppendLine("        A.PuReturnID,");
                // Here the zeros from fieldSizeDefSum fill the 原单数$S slots and the zero fills
                // 原单数$Quantity, even though their aliases differ. The column order is what places
                // them.
                sb.AppendLine("        C.Long" + fieldSizeDefSum + ", CAST(0 AS INT) As 原单数$Quantity");
                // The sums aliased 原单数$S land in the 实收数$S columns by position, and the total
                // lands in 实收数$Quantity.
                sb.AppendLine("        " + fieldSizeSum + ", SUM(" + fieldSizeSum2 + ") As 实收数$Quantity");
                sb.AppendLine(" FROM PuReceipt A");
                sb.AppendLine("      INNER JOIN PuReceiptSSGoods B ON A.PuReceiptID = B.PuReceiptID");
                sb.AppendLine("      INNER JOIN PuReceiptSSDetail C ON B.PuReceiptSSGoodsID = C.PuReceiptSSGoodsID");
                sb.AppendLine(" WHERE Type = 3");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbWarehouseFilter + "] WHERE ID = a.Warehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbCustomerFilter + "] WHERE ID = a.Customer_ID) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbGoodsFilter + "] WHERE ID = b.Goods_No) ");
                sb.AppendLine(otherFilter);
                sb.AppendLine(" GROUP BY A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("          B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice,A.PuReturnID, C.ColorID, C.Long");

                cs = new DataAccess.CommandStruct();
                cs.CommandText = sb.ToString();
                cs.Parameters = lstPs.ToArray();
                cs.CommandType = CommandType.Text;

                // Runs the SELECT INTO and INSERT batch with the filter parameters.
                da.ExecuteNonQuery(cs);

                string fieldSizeDefSum1 = string.Empty;
                for (int i = 1; i <= intSizeCount; i++)
                {
                    fieldSizeDefSum1 += string.Format(", SUM(原单数$S{0}) As 原单数$S{0}", i.ToString());
                }

                #endregion

                #region 3.汇总

                string tbGuichain = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine(" SELECT PuReceiptID, Goods_No,  ISNULL([Explain],'') AS [Explain], MAX(ISNULL(Discount,0)) AS Discount, ");
                sb.AppendLine("        PuReturnID,");
                // In each group, original rows carry 0 as the received price and received rows
                // carry 0 as the original price. With non-negative prices, MAX keeps each side's
                // price. For example, 80 and 0 gives 80, and 0 and 75 gives 75.
                sb.AppendLine("        MAX(ISNULL([UnitPrice],0)) AS [UnitPrice], MAX(ISNULL(原单数$BalancePrice,0)) AS 原单数$BalancePrice,MAX(ISNULL(实收数$BalancePrice,0)) AS 实收数$BalancePrice,");
                sb.AppendLine("        MAX(ISNULL([NotTaxPrice],0)) AS [NotTaxPrice], MAX(ISNULL(TaxRate,0)) AS TaxRate,");
                sb.AppendLine("        MAX(ISNULL(CostPrice,0)) AS CostPrice, MAX(ISNULL(CompanyCostPrice,0)) AS CompanyCostPrice, ColorID, Long");
                sb.AppendLine(fieldSizeDefSum1 + ", SUM(原单数$Quantity) As 原单数$Quantity");
                sb.AppendLine(fieldSizeDefSum1.Replace("原单数", "实收数") + ", SUM(实收数$Quantity) As 实收数$Quantity");
                sb.AppendLine(" INTO " + tbGuichain);
                sb.AppendLine(" FROM " + tbGuichain1);
                // Size is not part of this key, so original and received rows for the same bill,
                // goods, explain, color, return bill and Long merge into one row.
                sb.AppendLine(" GROUP BY PuReceiptID, Goods_No, ISNULL([Explain],''), ColorID,PuReturnID, Long");

                da.ExecuteNonQuery(sb.ToString());

                #endregion

                #region 4.表头信息|单据类型

                fieldSizeSum = string.Empty;
                // The per-size columns go into the bill table only when the output items ask for
                // #尺码#. GetResult replaces #尺码# with per-size sums only in that same case, so the
                // two stay in step.
                if (outItem.Contains("#尺码#"))
                {
                    for (int i = 1; i <= intSizeCount; i++)
                    {
                        fieldSizeSum += string.Format(", 原单数$S{0}", i.ToString());
                    }
                }
                sb.Length = 0;
                sb.AppendLine(" SELECT A.PuReceiptID, B.Manual_ID, B.Receipt_Date, B.ReturnType, B.PriceType, B.ReturnMode,");
                sb.AppendLine("        B.DealeReturnID, B.Warehouse_No, B.Customer_ID, B.AddressID, B.Waster,");
                sb.AppendLine("        B.PuReturnID,");
                sb.AppendLine("        B.Input_Date, B.PostedDate, B.Operator, B.Postuser,");
                sb.AppendLine("        CAST(B.Remark AS VarChar(200)) AS Remark, A.Goods_No, A.[Explain], A.Discount, A.[UnitPrice],");
                sb.AppendLine("        A.原单数$BalancePrice,A.实收数$BalancePrice, A.[NotTaxPrice], A.TaxRate, A.CostPrice, A.CompanyCostPrice, A.ColorID, A.Long");
                // The size list is first written with 原单数 and then copied with 原单数 replaced by
                // 实收数. This gives each side's size columns followed by its total quantity.
                sb.AppendLine("        " + fieldSizeSum + ", 原单数$Quantity" + fieldSizeSum.Replace("原单数", "实收数") + ", 实收数$Quantity,isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                sb.AppendLine(" INTO " + tbBillData);
                sb.AppendLine(" FROM " + tbGuichain + " A");
                // As in the other path, a LEFT JOIN adds the header columns to each row while
                // keeping every summary row.
                sb.AppendLine("      LEFT JOIN PuReceipt B ON A.PuReceiptID = B.PuReceiptID");

                da.ExecuteNonQuery(sb.ToString());
                #endregion
            }
        }

        /// <summary>
        /// Turns the bill table into the final result. Each #name# placeholder in the OutItem text
        /// is replaced by original, received and difference SQL expressions, RetailOrderID is
        /// added, and the grouped SELECT INTO runs. The table is then returned through
        /// Generic.BuildPageDataTable.
        /// </summary>
        private DataSet GetResult(string tbBillData)
        {
            string fieldItem = outItemHelper.OutItem;
            string fieldGroup = outItemHelper.GroupItem;
            string fieldOrder = outItemHelper.OrderItem;
            // True when the output asks for a settlement amount, price or discount. It decides
            // below whether the balance price columns or Size must join the GROUP BY.
            bool isCalculate = CheckOutItem(fieldItem);
            #region 结果项目

            if (_IsSizeVertical)//横排尺码
            {
                // In the size-row path, the size placeholder becomes the plain column a.Size.
                fieldItem = fieldItem.Replace("#尺码#", "a.Size AS 尺码");
                // An empty GroupItem gets a full "GROUP BY ..." clause. A non-empty one only gets
                // ", ..." appended, so it must already begin with GROUP BY, and OrderItem with
                // ORDER BY.
                if (string.IsNullOrEmpty(fieldGroup))
                {
                    if (isCalculate)
                    {
                        fieldGroup = "GROUP BY a.Size";
                        // #结算价# is still in the text at this point and is replaced later by the
                        // ungrouped balance price columns. Both price columns are therefore added
                        // to the group clause.
                        if (fieldItem.Contains("#结算价#")) fieldGroup += ",a.原单数$BalancePrice,a.实收数$BalancePrice";
                        fieldOrder = "ORDER BY a.Size";
                    }
                    else
                    {
                        if (fieldItem.Contains("尺码"))
                        {
                            fieldGroup = "GROUP BY a.Size";
                            fieldOrder = "ORDER BY a.Size";
                        }
                    }
                }
                else
                {
                    if (isCalculate)
                    {
                        fieldGroup += ", a.Size";
                        if (fieldItem.Contains("#结算价#")) fieldGroup += ",a.原单数$BalancePrice,a.实收数$BalancePrice";
                        fieldOrder += ", a.Size";
                    }
                    else
                    {
                        if (fieldItem.Contains("尺码"))
                        {
                            fieldGroup += ", a.Size";
                            fieldOrder += ", a.Size";
                        }
                    }
                }
            }
            else//竖排
            {
                // In the size-column path, only the balance prices may need grouping, and only
                // when settlement items and #结算价# are requested.
                if (fieldGroup.Length == 0 || string.IsNullOrEmpty(fieldGroup))
                {
                    if (isCalculate && fieldItem.Contains("#结算价#")) fieldGroup = "GROUP BY a.原单数$BalancePrice,a.实收数$BalancePrice";
                }
                else
                {
                    if (isCalculate && fieldItem.Contains("#结算价#")) fieldGroup += ",a.原单数$BalancePrice,a.实收数$BalancePrice";
                }

                //以下代码，修改为将横排尺码转为竖排显示
                string fieldSX = string.Empty;
                // The per-size sums for both sides come from SizeField.GetSizeSinglSumField with
                // the a.原单数$ and a.实收数$ prefixes. The loop below adds one difference column per
                // size.
                fieldSX += SizeField.GetSizeSinglSumField(intSizeCount, "a.原单数$", "原单数$");
                fieldSX = fieldSX + "," + SizeField.GetSizeSinglSumField(intSizeCount, "a.实收数$", "实收数$");
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // For example, size 1 becomes ISNULL(SUM(a.原单数$S1),0) -
                    // ISNULL(SUM(a.实收数$S1),0) AS '差异数$S1'. With 10 original and 7 received, that
                    // gives 3.
                    fieldSX = fieldSX + ",ISNULL(SUM(a.原单数$S" + i.ToString() + "), 0) - ISNULL(SUM(a.实收数$S" + i.ToString() + "),0) AS '差异数$S" + i.ToString() + "'";
                }
                // These columns exist in the bill table only when #尺码# was requested (see
                // GetBillData), and they are inserted only where #尺码# appears.
                fieldItem = fieldItem.Replace("#尺码#", fieldSX);
            }

            string origialQuantity = "SUM(A.原单数$Quantity) As 原单数$数量"; //原单数
            string confirmQuantity = "SUM(A.实收数$Quantity) As 实收数$数量"; //实收数
            string difQuantity = "ISNULL(SUM(A.原单数$Quantity),0) - ISNULL(SUM(A.实收数$Quantity),0) As 差异数数量"; //差异数
            // #数量# becomes three columns. For example, 10 original and 7 received give 10, 7 and a
            // difference of 3.
            fieldItem = fieldItem.Replace("#数量#", origialQuantity + ", " + confirmQuantity + ", " + difQuantity);

            //吊牌金额=$数量*UnitPrice 吊牌价
            string field1 = "SUM(A.原单数$Quantity * ISNULL(g.[UnitPrice],0)) As 原单数$吊牌金额";
            // The tag amount uses g.UnitPrice from Goods. Each side multiplies its own quantity,
            // and the difference is original minus received. For example, 10×100 − 7×100 = 300.
            string field2 = "SUM(A.实收数$Quantity * ISNULL(g.[UnitPrice],0)) As 实收数$吊牌金额";
            string field3 = "SUM(A.原单数$Quantity * ISNULL(g.[UnitPrice],0)) - SUM(A.实收数$Quantity * ISNULL(g.[UnitPrice],0)) As 差异数$吊牌金额";
            fieldItem = fieldItem.Replace("#吊牌金额#", field1 + ", " + field2 + ", " + field3);

            //渠道吊牌金额=$数量*DP.PriceByBatch 渠道吊牌价
            field1 = "SUM(A.原单数$Quantity * ISNULL(vdp.[DpPriceByBatch],0)) As 原单数$渠道吊牌金额";
            // The channel amount uses vdp.DpPriceByBatch from the inner-joined vGoodsDpPrice row
            // for the bill's customer and goods.
            field2 = "SUM(A.实收数$Quantity * ISNULL(vdp.[DpPriceByBatch],0)) As 实收数$渠道吊牌金额";
            field3 = "SUM(A.原单数$Quantity * ISNULL(vdp.[DpPriceByBatch],0)) - SUM(A.实收数$Quantity * ISNULL(vdp.[DpPriceByBatch],0)) As 差异数$渠道吊牌金额";
            fieldItem = fieldItem.Replace("#渠道吊牌金额#", field1 + ", " + field2 + ", " + field3);

            //零售金额=$数量*UnitPrice 吊牌价
            field1 = "SUM(A.原单数$Quantity * ISNULL(a.[UnitPrice],0)) As 原单数$零售金额";
            // The retail amount uses the bill's own a.UnitPrice rather than g.UnitPrice, so it
            // follows the price on the receipt.
            field2 = "SUM(A.实收数$Quantity * ISNULL(a.[UnitPrice],0)) As 实收数$零售金额";
            field3 = "SUM(A.原单数$Quantity * ISNULL(a.[UnitPrice],0)) - SUM(A.实收数$Quantity * ISNULL(a.[UnitPrice],0)) As 差异数$零售金额";
            fieldItem = fieldItem.Replace("#零售金额#", field1 + ", " + field2 + ", " + field3);

            //结算金额=$数量*结算价
            field1 = "SUM(A.原单数$Quantity * ISNULL(a.原单数$BalancePrice,0)) As 原单数$结算金额";
            // Each side uses its own balance price. For example, 10×80 − 7×75 = 800 − 525 = 275.
            field2 = "SUM(A.实收数$Quantity * ISNULL(a.实收数$BalancePrice,0)) As 实收数$结算金额";
            field3 = "SUM(A.原单数$Quantity * ISNULL(a.原单数$BalancePrice,0)) - SUM(A.实收数$Quantity * ISNULL(a.实收数$BalancePrice,0)) As 差异数$结算金额";
            fieldItem = fieldItem.Replace("#结算金额#", field1 + ", " + field2 + ", " + field3);
            
            //不含税金额=$数量*$不含税单价
            field1 = "SUM(A.原单数$Quantity * IsNull(a.[NotTaxPrice],0)) As 原单数$不含税金额";
            // The amount without tax uses the bill's NotTaxPrice, with null treated as 0.
            field2 = "SUM(A.实收数$Quantity * IsNull(a.[NotTaxPrice],0)) As 实收数$不含税金额";
            field3 = "SUM(A.原单数$Quantity * IsNull(a.[NotTaxPrice],0)) - SUM(A.实收数$Quantity * IsNull(a.[NotTaxPrice],0)) As 差异数$不含税金额";
            fieldItem = fieldItem.Replace("#不含税金额#", field1 + ", " + field2 + ", " + field3);

            //结算价
            fieldItem = fieldItem.Replace("#结算价#", " A.实收数$BalancePrice As 实收数$结算价,A.原单数$BalancePrice As 原单数$结算价");
            
            //计划成本金额=$数量*vGoodsPlan.CostPrice
            field1 = "SUM(A.原单数$Quantity * ISNULL(vp.CostPrice, 0)) As 原单数$计划成本金额";
            // Planned cost comes from vPlan through a LEFT JOIN. Goods with no plan row get 0, not
            // null. The material and machining items below follow the same rule.
            field2 = "SUM(A.实收数$Quantity * ISNULL(vp.CostPrice, 0)) As 实收数$计划成本金额";
            field3 = "SUM(A.原单数$Quantity * ISNULL(vp.CostPrice, 0)) - SUM(A.实收数$Quantity * ISNULL(vp.CostPrice, 0)) As 差异数$计划成本金额";
            fieldItem = fieldItem.Replace("#计划成本金额#", field1 + ", " + field2 + ", " + field3);

            //物料成本金额
            field1 = "SUM(A.原单数$Quantity * ISNULL(vp.MaterialPrice, 0)) As 原单数$物料成本金额";
            field2 = "SUM(A.实收数$Quantity * ISNULL(vp.MaterialPrice, 0)) As 实收数$物料成本金额";
            field3 = "SUM(A.原单数$Quantity * ISNULL(vp.MaterialPrice, 0)) - SUM(A.实收数$Quantity * ISNULL(vp.MaterialPrice, 0)) As 差异数$物料成本金额";
            fieldItem = fieldItem.Replace("#物料成本金额#", field1 + ", " + field2 + ", " + field3);

            //加工成本金额
            field1 = "SUM(A.原单数$Quantity * ISNULL(vp.MachiningPrice, 0)) As 原单数$加工成本金额";
            field2 = "SUM(A.实收数$Quantity * ISNULL(vp.MachiningPrice, 0)) As 实收数$加工成本金额";
            field3 = "SUM(A.原单数$Quantity * ISNULL(vp.MachiningPrice, 0)) - SUM(A.实收数$Quantity * ISNULL(vp.MachiningPrice, 0)) As 差异数$加工成本金额";
            fieldItem = fieldItem.Replace("#加工成本金额#", field1 + ", " + field2 + ", " + field3);

            //公司计划成本金额 CompanyCostPlan 公司计划价
            field1 = "SUM(A.原单数$Quantity * ISNULL(cpyp.CostPrice, 0)) As 原单数$公司计划成本金额";
            // Company planned cost matches goods and the warehouse's company through
            // CompanyCostPlan, and a missing row counts as 0.
            field2 = "SUM(A.实收数$Quantity * ISNULL(cpyp.CostPrice, 0)) As 实收数$公司计划成本金额";
            field3 = "SUM(A.原单数$Quantity * ISNULL(cpyp.CostPrice, 0)) - SUM(A.实收数$Quantity * ISNULL(cpyp.CostPrice, 0)) As 差异数$公司计划成本金额";
            fieldItem = fieldItem.Replace("#公司计划成本金额#", field1 + ", " + field2 + ", " + field3);

            //公司成本金额
            field1 = "SUM(A.原单数$Quantity * IsNull(a.CompanyCostPrice,0)) As 原单数$公司成本金额";
            // Company cost uses the CompanyCostPrice kept on the bill row.
            field2 = "SUM(A.实收数$Quantity * IsNull(a.CompanyCostPrice,0)) As 实收数$公司成本金额";
            field3 = "SUM(A.原单数$Quantity * IsNull(a.CompanyCostPrice,0)) - SUM(A.实收数$Quantity * IsNull(a.CompanyCostPrice,0)) As 差异数$公司成本金额";
            fieldItem = fieldItem.Replace("#公司成本金额#", field1 + ", " + field2 + ", " + field3);

            //结算平均折扣
            field1 = "CASE WHEN SUM(A.原单数$Quantity * IsNull(g.[UnitPrice],0))<>0 THEN SUM(A.原单数$Quantity * IsNull(A.原单数$BalancePrice,0))/SUM(A.原单数$Quantity * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 原单数$结算平均折扣,";
            // Average discount = Σ(quantity × balance price) / Σ(quantity × tag price), and 0 when
            // the denominator is 0. For example, 10×80 / (10×100) = 0.8. field1 and field2 end
            // with a comma inside the string, so the three are joined without a separator.
            field2 = "CASE WHEN SUM(A.实收数$Quantity * IsNull(g.[UnitPrice],0))<>0 THEN SUM(A.实收数$Quantity * IsNull(A.实收数$BalancePrice,0))/SUM(A.实收数$Quantity * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 实收数$结算平均折扣,";
            // The difference discount weights the original balance price by the quantity
            // difference. For example, with 3 units at 80 against a tag price of 100, 240/300 =
            // 0.8.
            field3 = "CASE WHEN SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(g.[UnitPrice],0))<>0 THEN SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(A.原单数$BalancePrice,0))/SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 差异数$结算平均折扣";
            fieldItem = fieldItem.Replace("#结算平均折扣#", field1 +field2+field3);

            //零售平均折扣
            field1 = "CASE WHEN SUM(A.原单数$Quantity * IsNull(g.[UnitPrice],0))<>0 THEN SUM(A.原单数$Quantity * IsNull(a.[UnitPrice],0))/SUM(A.原单数$Quantity * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 原单数$零售平均折扣,";
            // Retail average discount = Σ(quantity × bill price) / Σ(quantity × tag price), again
            // 0 when the tag amount sums to 0.
            field2 = "CASE WHEN SUM(A.实收数$Quantity * IsNull(g.[UnitPrice],0))<>0 THEN SUM(A.实收数$Quantity * IsNull(a.[UnitPrice],0))/SUM(A.实收数$Quantity * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 实收数$零售平均折扣,";
            field3 = "CASE WHEN SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(g.[UnitPrice],0))<>0 THEN SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(a.[UnitPrice],0))/SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 差异数$零售平均折扣";
            fieldItem = fieldItem.Replace("#零售平均折扣#", field1 +field2+field3);
            #endregion

            #region 结果处理

            string tbResultTable = Generic.GetTmpTableName();

            // If the OutItem text is empty, it is rebuilt from the OutItem table before the cost
            // test below.
            if (!(outItemHelper.OutItem.Length > 0)) outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            // Builds today's cost table only when actual cost is requested and no date-end filter
            // already built one in GetOtherFilterString.
            if (outItemHelper.OutItem.Contains("实际成本") && string.IsNullOrEmpty(tbCost))
            {
                tbCost = Generic.GetTmpTableName();
                Generic.GetCostPrice(da, tbCost, DateTime.Today, tbGoodsFilter, "ID");
            }

            //添加方案订单号字段
            sb.Length = 0;
            // Adds RetailOrderID to the bill table so the next UPDATE can fill it before the final
            // SELECT reads the table.
            sb.AppendFormat("ALTER TABLE {0} ADD  RetailOrderID VARCHAR(50) ", tbBillData);
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            // Takes the receipt's own RetailOrderID when it is neither null nor empty, and
            // otherwise the one on the linked Renotice row. For example, '' on the receipt falls
            // back to Renotice.
            sb.AppendLine("  UPDATE A SET RetailOrderID= ");
            sb.AppendLine("  CASE WHEN  P.RetailOrderID IS NOT NULL AND P.RetailOrderID<> '' THEN P.RetailOrderID ELSE R.RetailOrderID END");
            sb.AppendFormat(" FROM {0} A \n", tbBillData);
            sb.AppendLine("   LEFT JOIN PuReceipt P ON A.PuReceiptID = P.PuReceiptID");
            sb.AppendLine("   LEFT JOIN Renotice R ON P.RenoticeID = R.RenoticeID");
            sb.AppendLine();
            da.ExecuteNonQuery(sb.ToString());
            

            //方案   
            #region select
            sb.Length = 0;
            // fieldItem now contains no placeholders that were handled above. Aliases a, g, vgc,
            // vdp, ct, w, vp, cpyp, ca, b, pt and co are in scope for its expressions.
            sb.AppendLine(" select " + fieldItem);
            // Always adds the smallest Size_Class of the goods in each group as __SizeClass__. As
            // an aggregate, it fits any group clause.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbResultTable);
            sb.AppendFormat(" from {0} a \n", tbBillData);
            // Inner joins drop bill rows with no matching goods, goods color, channel price for
            // the customer, customer or warehouse.
            sb.AppendLine(" inner join Goods g on g.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join vGoodsDpPrice vdp on vdp.Customer_ID=a.Customer_ID and vdp.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine(" inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            // Left joins keep the row when plan, company plan, address, goods or header data is
            // missing, and the ISNULL wrappers above turn those gaps into 0.
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            sb.AppendLine(" left join CompanyCostPlan cpyp on cpyp.Goods_No = a.Goods_No and cpyp.Company_ID = w.Company_ID");
            sb.AppendLine(" left join CustomerAddress ca on ca.Customer_ID=a.Customer_ID and ca.AddressID=a.AddressID");
            sb.AppendLine(" left join PuReceiptGoods b on b.PuReceiptID=a.PuReceiptID and b.Goods_No=a.Goods_No");
            sb.AppendLine(" left join PuReceipt pt" + "  on pt.PureceiptID=a.PureceiptID");
            if (outItemHelper.OutItem.Contains("实际成本"))
            {
                sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = g.Goods_No \n", tbCost);
                // co.CostPrice is added to the group list only when a group clause exists. With no
                // GROUP BY, there is nothing to append to.
                if (fieldGroup.Length > 0) fieldGroup += ",co.CostPrice";
            }
            #endregion

            // The group and order clauses are appended as text. Either one may be empty.
            sb.AppendLine(fieldGroup);
            sb.AppendLine(fieldOrder);


            da.ExecuteNonQuery(sb.ToString());


            // Passes the finished result table to Generic.BuildPageDataTable, which builds the
            // returned DataSet.
            DataSet dsResult = Generic.BuildPageDataTable(da, tbResultTable);

            #endregion
            return dsResult;
        }



        /// <summary>
        /// 获取自定义过滤语句
        /// </summary>
        /// <param name="lstPs"></param>
        /// <returns></returns>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // This local helper covers the field of the same name and is used only to test whether
            // actual cost is requested.
            OutItemHelper outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            // Without an OtherFilter table, no extra conditions or parameters are added.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();

            DataTable dtCondition = _DsCondition.Tables["OtherFilter"];

            // Each row's ID picks a condition, matched case-insensitively through ToLower. IDs not
            // listed, such as IsSizeVertical, add nothing.
            foreach (DataRow dr in dtCondition.Rows)
            {
                string val = dr["Data"].ToString();

                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        // Each clause starts with AND so it can be appended straight after the
                        // WHERE conditions in GetBillData.
                        sb.AppendLine("     AND a.Receipt_Date >= @DateBegin");
                        IDataParameter dateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws on text it cannot read, so every date row must
                        // hold a valid date.
                        dateBegin.Value = DateTime.Parse(val);
                        lstPs.Add(dateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Receipt_Date <= @DateEnd");
                        IDataParameter dateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        dateEnd.Value = DateTime.Parse(val);
                        lstPs.Add(dateEnd);

                        // When actual cost is requested, an end date builds a cost table as of
                        // that date. Each such end-date row assigns a new table to tbCost, and
                        // GetResult then skips building today's.
                        if (outItemHelper.OutItem.Contains("实际成本") && !string.IsNullOrEmpty(val))
                        {
                            tbCost = Generic.GetTmpTableName();
                            Generic.GetCostPrice(da, tbCost, DateTime.Parse(val), tbGoodsFilter, "ID");
                        }
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter postedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        postedDateBegin.Value = DateTime.Parse(val);
                        lstPs.Add(postedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter postedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        postedDateEnd.Value = DateTime.Parse(val);
                        lstPs.Add(postedDateEnd);

                        if (outItemHelper.OutItem.Contains("实际成本") && !string.IsNullOrEmpty(val))
                        {
                            tbCost = Generic.GetTmpTableName();
                            Generic.GetCostPrice(da, tbCost, DateTime.Parse(val), tbGoodsFilter, "ID");
                        }
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter inputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        inputDateBegin.Value = DateTime.Parse(val);
                        lstPs.Add(inputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter inputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        inputDateEnd.Value = DateTime.Parse(val);
                        lstPs.Add(inputDateEnd);

                        if (outItemHelper.OutItem.Contains("实际成本") && !string.IsNullOrEmpty(val))
                        {
                            tbCost = Generic.GetTmpTableName();
                            Generic.GetCostPrice(da, tbCost, DateTime.Parse(val), tbGoodsFilter, "ID");
                        }
                        break;
                    case "billid":
                        sb.AppendLine("     AND a.PuReceiptID LIKE @PuReceiptID");
                        IDataParameter receiptID = da.AddParameter("@PuReceiptID", DataAccess.DataType.VarChar);
                        // Wraps the value for a substring match. For example, "123" becomes
                        // "%123%" and matches any PuReceiptID containing 123.
                        receiptID.Value = "%" + val + "%";
                        lstPs.Add(receiptID);
                        break;
                    case "posted":
                        // ISNULL(a.Posted, 0) makes an unset flag match 0. int.Parse throws on
                        // text that is not a number.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter posted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        posted.Value = int.Parse(val);
                        lstPs.Add(posted);
                        break;
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter postUser = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        postUser.Value = "%" + val + "%";
                        lstPs.Add(postUser);
                        break;
                    case "jizhang"://记账
                        sb.AppendLine("     AND ISNULL(a.JiZhang, 0) =  @JiZhang");
                        IDataParameter JiZhang = da.AddParameter("@JiZhang", DataAccess.DataType.Int);
                        JiZhang.Value = int.Parse(val);
                        lstPs.Add(JiZhang);
                        break;
                }
            }

            return sb.ToString();
        }

        private bool CheckOutItem(string outItem)
        {
            // True when the output text contains any of these markers. The second one has no
            // closing #, so any item that begins with #结算价 matches.
            string[] fld = { "#结算金额#", "#结算价", "#结算平均折扣#" };
            foreach (var f in fld)
                if (outItem.Contains(f))
                    return true;
            return false;
        }
    }
}
