/*
 * Builds a return-to-factory report that puts each PuReceipt line with Type = 2 beside its
 * received counterpart: original quantities and amounts, received ones, and their difference. A
 * caller sets DsCondition and UserNo, then calls Calculate. Calculate runs InitData, GetBillData,
 * GetResult and the size-table step in that order on one manually opened connection, which
 * pssOpenData closes at the end. InitData turns the condition tables into filter table names and
 * reads the layout flag. GetBillData writes one bill-level table with sizes either as rows or as
 * S1..Sn columns, and GetResult expands the placeholders of the output list into aggregate SQL
 * over that table. The builder sb, the filter names, tbCost and the layout flag are instance state
 * shared across these steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness {
    /// <summary>
    /// 退厂报表结算三
    ///  功能:原单数与实收数,原单额与实收额
    /// </summary>
    public class Rpt_Warehouse_Pureceipt2 {
        
        #region 根据条件过滤的内容

        /// <summary>
        /// Condition tables looked up by name: OutWarehouseFilter, GoodsFilter, InWarehouseFilter,
        /// OtherFilter and OutItem. It must be set before Calculate, because InitData reads it
        /// without a null check.
        /// </summary>
        private DataSet _DsCondition;

        public DataSet DsCondition {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// User number passed to each of the three filter-building calls in InitData, so the
        /// warehouse and goods filter tables are built with it.
        /// </summary>
        private string _UserNo;
        public string UserNo {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Names of the tables built in InitData. Every bill query keeps a row only when its
        /// FmWarehouse_No, Warehouse_No and Goods_No appear in the ID column of the matching table.
        /// </summary>
        private string tbOutWarehouseFilter;
        private string tbGoodsFilter;
        private string tbInWarehouseFilter;

        #endregion

        #region 初始化

        /// <summary>
        /// The single data-access object opened in InitData and used by every query. Tables named
        /// by Generic.GetTmpTableName in one step are read by later steps through it, so it stays
        /// open until pssOpenData closes it.
        /// </summary>
        DataAccess da;
        /// <summary>
        /// Filled either in GetOtherFilterString from an end date or in GetResult from today's
        /// date. It is joined as co only when the output list mentions 实际成本.
        /// </summary>
        private string tbCost;//成本价的临时表名

        private void InitData() {
            //拼数据库访问对象
            da = new DataAccess();
            //设为手动管理数据库连接
            da.ManualConnection = true;
            //设数据库连接
            da.Connection = da.NewConnection();
            //打开数据库连接
            if (da.Connection.State == ConnectionState.Closed) {
                // Opened only when closed. With ManualConnection set, the same open connection
                // carries every statement until pssOpenData closes it.
                da.Open();
            }

            #region 取过滤数据


            //建出库仓库临时表
            if (_DsCondition.Tables.Contains("OutWarehouseFilter")) {
                // A condition table is passed on when present; otherwise null is passed with the
                // same user number. Either way the bill queries get a table name to test with
                // EXISTS.
                tbOutWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["OutWarehouseFilter"], _UserNo);
            } else {
                tbOutWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }

            //建商品临时表
            if (_DsCondition.Tables.Contains("GoodsFilter")) {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            } else {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }

            //建入库仓库临时表
            if (_DsCondition.Tables.Contains("InWarehouseFilter")) {
                tbInWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["InWarehouseFilter"], _UserNo);
            } else {
                tbInWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }

            //是否尺码竖排
            if (_DsCondition.Tables.Contains("OtherFilter")) {
                // Only the first row with ID IsVerticalSize counts. Its Data must convert to an
                // integer: any value above zero, such as 1, switches to the vertical layout, while
                // 0 or a missing row keeps the horizontal default.
                DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVerticalSize'");
                if (drs.Length > 0) {
                    _IsSizeVertical = System.Convert.ToInt32(drs[0]["Data"]) > 0;
                }
            }

            #endregion

            //取出库类型
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        #endregion

        #region Calculate

        /// <summary>
        /// Each call runs InitData again, opening a new connection and rebuilding the filter
        /// tables, and returns what pssOpenData builds.
        /// </summary>
        public DataSet Calculate() {
            InitData();

            return pssOpenData();
        }

        #endregion

        #region 功能:统计服装的批发退厂货数量
        /// <summary>
        /// Shared builder for every SQL batch. Each step clears it with Length = 0 before writing,
        /// and a second statement is appended without clearing so that both run in one command.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// 功能:统计服装的批发退厂货数量
        /// </summary>
        private DataSet pssOpenData() {
            //(1) 生成单据临时表
            string tbBillData = Generic.GetTmpTableName();
            // GetBillData must run before GetResult. It fills tbBillData and, through
            // GetOtherFilterString, may already set tbCost, which GetResult then keeps.
            GetBillData(tbBillData);

            //(2) 生成结果临时表
            DataSet ds = GetResult(tbBillData);

            //(3)建尺码
            DataTable dt = Generic.GetSizeTable(da, this.tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so the size table is detached from any
            // set it came with before it is renamed SizeClass and added to the result.
            if (dt.DataSet != null) dt.DataSet.Tables.Remove(dt);
            dt.TableName = "SizeClass";
            ds.Tables.Add(dt);

            // Closing and resetting ManualConnection hands connection handling back to DataAccess.
            // This happens only after every query above has run.
            da.Close();
            da.ManualConnection = false;

            // AcceptChanges marks every returned row as unchanged, so the result carries no
            // pending additions.
            ds.AcceptChanges();
            return ds;
        }
        #endregion

        /// <summary>
        /// Set only in InitData from OtherFilter. It selects between the two branches of
        /// GetBillData and of GetResult.
        /// </summary>
        private bool _IsSizeVertical = false;//是否尺码竖排
        /// <summary>
        /// Holds the output list, grouping text and ordering text, with placeholders such as #尺码#,
        /// #数量# and #结算金额#. InitData replaces this instance with one built from the OutItem table.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns S1..Sn, read once when the object is created. Every size loop
        /// below runs from 1 to this value.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();

        #region 生成单据临时表
        /// <summary>
        /// 生成单据临时表
        /// </summary>
        /// <param name="tbBillData">单据临时表名</param>
        private void GetBillData(string tbBillData) {
            // Collects the parameters that GetOtherFilterString creates. Both statements of a
            // batch share one command, so a parameter such as @DateBegin is declared once and used
            // by both filter copies.
            List<IDataParameter> lstPs = new List<IDataParameter>();
            string otherFilter = GetOtherFilterString(ref lstPs);
            string strOutItem = outItemHelper.OutItem;

            // Vertical layout: original and received lines go into separate tables with per-size
            // sums, each is turned into one row per size, and the two are merged. The horizontal
            // branch keeps the size columns in one table instead.
            if (_IsSizeVertical) {//竖排
                string sz_sum = string.Empty;
                string sz_sum_sum = "0";
                string sz_intsum_intsum = string.Empty;
                // For each size n this adds SUM(ISNULL(Sn,0)) As Sn. With 3 sizes the bill queries
                // end with C.Long, SUM(ISNULL(S1,0)) As S1, SUM(ISNULL(S2,0)) As S2,
                // SUM(ISNULL(S3,0)) As S3.
                for (int si = 1; si <= intSizeCount; si++) {
                    sz_sum += string.Format(", SUM(ISNULL(S{0},0)) As S{0}", si.ToString());
                    sz_sum_sum += string.Format("+ ISNULL(S{0},0)", si.ToString());
                    sz_intsum_intsum += string.Format(", CAST(0 AS INT) As 实收数$S{0}", si.ToString(), si.ToString());
                }
                string tbOrigData = Generic.GetTmpTableName();
                string tbOrigData1 = Generic.GetTmpTableName();

                string tbReceiptData = Generic.GetTmpTableName();
                string tbReceiptData1 = Generic.GetTmpTableName();



                #region 单据信息入库
                #region 退厂单
                // Original lines come from PuReceiptGoods and PuReceiptDetail. Grouping adds up
                // the details of one goods line that share color and Long, size by size.
                sb.Length = 0;
                sb.AppendLine(" SELECT A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("        B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID,");
                sb.AppendLine("        C.Long" + sz_sum);
                sb.AppendLine(" INTO " + tbOrigData);
                sb.AppendLine(" FROM PuReceipt A");
                sb.AppendLine("      INNER JOIN PuReceiptGoods B ON A.PuReceiptID = B.PuReceiptID");
                sb.AppendLine("      INNER JOIN PuReceiptDetail C ON B.PuReceiptGoodsID = C.PuReceiptGoodsID");
                sb.AppendLine(" WHERE Type = 2");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbOutWarehouseFilter + "] WHERE ID = a.FmWarehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbInWarehouseFilter + "] WHERE ID = a.Warehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbGoodsFilter + "] WHERE ID = b.Goods_No) ");
                sb.AppendLine(otherFilter);
                sb.AppendLine(" GROUP BY A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("          B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID, C.Long");
                #endregion
                #region 实收单
                // Received lines come from PuReceiptSSGoods and PuReceiptSSDetail with identical
                // filters and grouping, so both tables have the same columns for AlterRowToCol.
                sb.AppendLine();
                sb.AppendLine(" SELECT A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("        B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID, ");
                sb.AppendLine("        C.Long" + sz_sum);
                sb.AppendLine(" INTO " + tbReceiptData);
                sb.AppendLine(" FROM PuReceipt A");
                sb.AppendLine("      INNER JOIN PuReceiptSSGoods B ON A.PuReceiptID = B.PuReceiptID");
                sb.AppendLine("      INNER JOIN PuReceiptSSDetail C ON B.PuReceiptSSGoodsID = C.PuReceiptSSGoodsID");
                sb.AppendLine(" WHERE Type = 2");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbOutWarehouseFilter + "] WHERE ID = a.FmWarehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbInWarehouseFilter + "] WHERE ID = a.Warehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbGoodsFilter + "] WHERE ID = b.Goods_No) ");
                sb.AppendLine(otherFilter);
                sb.AppendLine(" GROUP BY A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("          B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID, C.Long");
                #endregion

                // Both SELECT INTO statements run as one text command that carries the filter
                // parameters.
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sb.ToString();
                cs.Parameters = lstPs.ToArray();
                cs.CommandType = CommandType.Text;
                da.ExecuteNonQuery(cs);
                #endregion

                #region 行转列数据

                // Each size-column table is rewritten into a second table. The merge below reads
                // that second table through its Size and Quantity columns, one row per size.
                Generic.AlterRowToCol(da, tbOrigData, tbOrigData1);
                Generic.AlterRowToCol(da, tbReceiptData, tbReceiptData1);
                #endregion

                #region 数据汇总（单头&明细）

                // UNION ALL gives each row its own side's Quantity and BalancePrice and zero for
                // the other side. Grouping by bill, goods, Explain, color, Long and Size then sums
                // the quantities, and MAX keeps the real price over the zero placeholder when
                // prices are not negative. Example: original 5 at 80 and received 4 at 80 become
                // one row 5, 4, 80, 80. A null Explain becomes '' so it merges with an empty one.
                string tbTmp = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine(" SELECT PuReceiptID, Goods_No, ISNULL([Explain],'') as [Explain], MAX(ISNULL(Discount,0)) AS Discount, ");
                sb.AppendLine("        MAX(ISNULL([UnitPrice],0)) AS [UnitPrice],");
                sb.AppendLine("        MAX(ISNULL([NotTaxPrice],0)) AS [NotTaxPrice], MAX(ISNULL(TaxRate,0)) AS TaxRate,");
                sb.AppendLine("        MAX(ISNULL(CostPrice,0)) AS CostPrice, MAX(ISNULL(CompanyCostPrice,0)) AS CompanyCostPrice,");
                sb.AppendLine("        ColorID, Long, Size,");
                sb.AppendLine("        SUM(原单数$Quantity) As 原单数$Quantity,SUM(实收数$Quantity) As 实收数$Quantity, MAX(ISNULL(原单数$BalancePrice,0)) AS 原单数$BalancePrice,MAX(ISNULL(实收数$BalancePrice,0)) AS 实收数$BalancePrice");
                sb.AppendLine(" INTO " + tbTmp);
                sb.AppendLine(" FROM (");
                sb.AppendLine("     SELECT PuReceiptID, Goods_No, [Explain], Discount, [UnitPrice], ");
                sb.AppendLine("            [NotTaxPrice], TaxRate, CostPrice, CompanyCostPrice, ColorID, Long, Size, ");
                sb.AppendLine("            Quantity As 原单数$Quantity, CAST(0 AS INT) As 实收数$Quantity,[BalancePrice] AS 原单数$BalancePrice, CAST(0 AS Decimal(15,4)) As 实收数$BalancePrice");
                sb.AppendLine("     FROM " + tbOrigData1);
                sb.AppendLine("     UNION ALL");
                sb.AppendLine("     SELECT PuReceiptID, Goods_No, [Explain], Discount, [UnitPrice], ");
                sb.AppendLine("            [NotTaxPrice], TaxRate, CostPrice, CompanyCostPrice, ColorID, Long, Size, ");
                sb.AppendLine("            CAST(0 AS INT) As 原单数$Quantity, Quantity As 实收数$Quantity,CAST(0 AS Decimal(15,4)) As 原单数$BalancePrice,[BalancePrice] AS 实收数$BalancePrice");
                sb.AppendLine("     FROM " + tbReceiptData1);
                sb.AppendLine("      ) A");
                sb.AppendLine(" GROUP BY PuReceiptID, Goods_No, ISNULL([Explain],''), ColorID, Long, Size");
                da.ExecuteNonQuery(sb.ToString());
                #endregion

                #region 生成最终单据临时表
                // Header fields are attached last by a LEFT JOIN on PuReceiptID, and a null
                // JiZhang becomes 0. tbBillData is the table that GetResult reads.
                sb.Length = 0;
                sb.AppendLine(" SELECT A.PuReceiptID, B.Manual_ID, B.Receipt_Date, B.DeliveryID,");
                sb.AppendLine("        B.DealeReturnID, B.Warehouse_No, B.FmWarehouse_No,");
                sb.AppendLine("        B.Input_Date, B.PostedDate, B.Operator, B.Postuser,");
                sb.AppendLine("        CAST(B.Remark AS VarChar(200)) AS Remark, A.Goods_No, A.[Explain], A.Discount, A.[UnitPrice],");
                sb.AppendLine("        A.[NotTaxPrice], A.TaxRate, A.CostPrice, A.CompanyCostPrice, A.ColorID, A.Long, A.Size,isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate,");
                sb.AppendLine("        A.原单数$Quantity, A.实收数$Quantity,A.实收数$BalancePrice,A.原单数$BalancePrice");
                sb.AppendLine(" INTO " + tbBillData);
                sb.AppendLine(" FROM " + tbTmp + " A");
                sb.AppendLine("      LEFT JOIN PuReceipt B ON A.PuReceiptID = B.PuReceiptID");
                #endregion
                da.ExecuteNonQuery(sb.ToString());
            } else {//横排

                // Here sz_sum aliases the size sums as 原单数$Sn, sz_sum_sum builds 0+ ISNULL(S1,0)+
                // ... as the line total, and sz_intsum_intsum yields zero 实收数$Sn columns. Starting
                // sz_sum_sum at "0" keeps SUM(...) valid even with no sizes.
                string sz_sum = string.Empty;
                string sz_sum_sum = "0";
                string sz_intsum_intsum = string.Empty;
                for (int si = 1; si <= intSizeCount; si++) {
                    sz_sum += string.Format(", SUM(ISNULL(S{0},0)) As 原单数$S{0}", si.ToString());
                    sz_sum_sum += string.Format("+ ISNULL(S{0},0)", si.ToString());
                    sz_intsum_intsum += string.Format(", CAST(0 AS INT) As 实收数$S{0}", si.ToString(), si.ToString());
                }
                string tbOrigData = Generic.GetTmpTableName();


                #region 单据信息入库
                #region 退厂单
                // This SELECT INTO fixes the column order of tbOrigData: prices, then Long,
                // 原单数$S1..Sn, 原单数$Quantity, 实收数$S1..Sn and 实收数$Quantity. The received side is zero
                // on these original lines.
                sb.Length = 0;
                sb.AppendLine(" SELECT A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice] AS 原单数$BalancePrice,CAST(0 AS Decimal(15,4)) As 实收数$BalancePrice,");
                sb.AppendLine("        B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID,");
                sb.AppendLine("        C.Long" + sz_sum + ", SUM(" + sz_sum_sum + ") As 原单数$Quantity");
                sb.AppendLine("        " + sz_intsum_intsum + ", CAST(0 AS INT) As 实收数$Quantity");
                sb.AppendLine(" INTO " + tbOrigData);
                sb.AppendLine(" FROM PuReceipt A");
                sb.AppendLine("      INNER JOIN PuReceiptGoods B ON A.PuReceiptID = B.PuReceiptID");
                sb.AppendLine("      INNER JOIN PuReceiptDetail C ON B.PuReceiptGoodsID = C.PuReceiptGoodsID");
                sb.AppendLine(" WHERE Type = 2");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbOutWarehouseFilter + "] WHERE ID = a.FmWarehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbInWarehouseFilter + "] WHERE ID = a.Warehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbGoodsFilter + "] WHERE ID = b.Goods_No) ");
                sb.AppendLine(otherFilter);
                sb.AppendLine(" GROUP BY A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("          B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID, C.Long");
                #endregion

                #region 实收单
                sb.AppendLine();
                // INSERT without a column list fills by position, so received lines list zeros
                // first and their real sums second. With 2 sizes the values Long, 0, 0, 0, SUM S1,
                // SUM S2, SUM(0+S1+S2) land in 原单数$S1, 原单数$S2, 原单数$Quantity, 实收数$S1, 实收数$S2,
                // 实收数$Quantity, whatever the aliases say. The balance prices are swapped the same
                // way. A change to one statement's column order must be matched in the other.
                sb.AppendLine(" INSERT INTO " + tbOrigData);
                sb.AppendLine(" SELECT A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], CAST(0 AS Decimal(15,4)) As 原单数$BalancePrice,B.[BalancePrice] AS 实收数$BalancePrice, ");
                sb.AppendLine("        B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID, ");
                sb.AppendLine("        C.Long" + sz_intsum_intsum + ", CAST(0 AS INT) As 原单数$Quantity");
                sb.AppendLine("        " + sz_sum + ", SUM(" + sz_sum_sum + ") As 实收数$Quantity");
                sb.AppendLine(" FROM PuReceipt A");
                sb.AppendLine("      INNER JOIN PuReceiptSSGoods B ON A.PuReceiptID = B.PuReceiptID");
                sb.AppendLine("      INNER JOIN PuReceiptSSDetail C ON B.PuReceiptSSGoodsID = C.PuReceiptSSGoodsID");
                sb.AppendLine(" WHERE Type = 2");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbOutWarehouseFilter + "] WHERE ID = a.FmWarehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbInWarehouseFilter + "] WHERE ID = a.Warehouse_No) ");
                sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + tbGoodsFilter + "] WHERE ID = b.Goods_No) ");
                sb.AppendLine(otherFilter);
                sb.AppendLine(" GROUP BY A.PuReceiptID, B.Goods_No, B.[Explain], B.Discount, B.[UnitPrice], B.[BalancePrice], ");
                sb.AppendLine("          B.[NotTaxPrice], B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.ColorID, C.Long");
                #endregion

                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sb.ToString();
                cs.Parameters = lstPs.ToArray();
                cs.CommandType = CommandType.Text;
                da.ExecuteNonQuery(cs);
                #endregion

                #region 数据汇总（单头&明细）
                // Sums each 原单数$Sn, and the same text with 原单数 replaced by 实收数 gives the received
                // sums. Both sides collapse per bill, goods, Explain, color and Long, with MAX
                // keeping each side's price over its zero placeholder when prices are not
                // negative.
                string sz_origsum = string.Empty;
                for (int si = 1; si <= intSizeCount; si++) {
                    sz_origsum += string.Format(", SUM(原单数$S{0}) As 原单数$S{0}", si.ToString());
                }
                string tbTmp = Generic.GetTmpTableName();
                sb.Length = 0;
                sb.AppendLine(" SELECT PuReceiptID, Goods_No,  ISNULL([Explain],'') AS [Explain], MAX(ISNULL(Discount,0)) AS Discount, ");
                sb.AppendLine("        MAX(ISNULL([UnitPrice],0)) AS [UnitPrice], MAX(ISNULL(原单数$BalancePrice,0)) AS 原单数$BalancePrice,MAX(ISNULL(实收数$BalancePrice,0)) AS 实收数$BalancePrice,");
                sb.AppendLine("        MAX(ISNULL([NotTaxPrice],0)) AS [NotTaxPrice], MAX(ISNULL(TaxRate,0)) AS TaxRate,");
                sb.AppendLine("        MAX(ISNULL(CostPrice,0)) AS CostPrice, MAX(ISNULL(CompanyCostPrice,0)) AS CompanyCostPrice, ColorID, Long");
                sb.AppendLine(sz_origsum + ", SUM(原单数$Quantity) As 原单数$Quantity");
                sb.AppendLine(sz_origsum.Replace("原单数", "实收数") + ", SUM(实收数$Quantity) As 实收数$Quantity");
                sb.AppendLine(" INTO " + tbTmp);
                sb.AppendLine(" FROM " + tbOrigData);
                sb.AppendLine(" GROUP BY PuReceiptID, Goods_No, ISNULL([Explain],''), ColorID, Long");
                da.ExecuteNonQuery(sb.ToString());
                #endregion

                #region 生成最终单据临时表
                // Size columns are copied into tbBillData only when the output list contains #尺码#,
                // the same test that makes GetResult reference them. Otherwise only the two
                // quantity totals are kept.
                sz_origsum = string.Empty;
                if (strOutItem.Contains("#尺码#")) {
                    for (int si = 1; si <= intSizeCount; si++) {
                        sz_origsum += string.Format(", 原单数$S{0}", si.ToString());
                    }
                }
                sb.Length = 0;
                sb.AppendLine(" SELECT A.PuReceiptID, B.Manual_ID, B.Receipt_Date,");
                sb.AppendLine("        B.DeliveryID, B.Warehouse_No, B.FmWarehouse_No,");
                sb.AppendLine("        B.Input_Date, B.PostedDate, B.Operator, B.Postuser,");
                sb.AppendLine("        CAST(B.Remark AS VarChar(200)) AS Remark, A.Goods_No, A.[Explain], A.Discount, A.[UnitPrice],");
                sb.AppendLine("        A.原单数$BalancePrice,A.实收数$BalancePrice, A.[NotTaxPrice], A.TaxRate, A.CostPrice, A.CompanyCostPrice, A.ColorID, A.Long,isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                sb.AppendLine("        " + sz_origsum + ", 原单数$Quantity" + sz_origsum.Replace("原单数", "实收数") + ", 实收数$Quantity");
                sb.AppendLine(" INTO " + tbBillData);
                sb.AppendLine(" FROM " + tbTmp + " A");
                sb.AppendLine("      LEFT JOIN PuReceipt B ON A.PuReceiptID = B.PuReceiptID");
                #endregion
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Turns the output list into one SELECT over tbBillData. Placeholders are replaced with
        /// aggregate expressions, the rows go into a new table with an extra __SizeClass__ column,
        /// and that table is returned through Generic.BuildPageDataTable.
        /// </summary>
        private DataSet GetResult(string tbBillData) {
            string strOutItem = outItemHelper.OutItem;
            string strGroupBy = outItemHelper.GroupItem;
            string strOrderBy = outItemHelper.OrderItem;

            // Vertical: each size is a row, so Size is added to the grouping and ordering, and a
            // GROUP BY is created when the list had none. #结算价# expands to the bare balance
            // prices, so both are added to the grouping whenever 结算金额 or 结算价 is shown.
            if (_IsSizeVertical) {//尺码竖排
                strOutItem = strOutItem.Replace("#尺码#", "a.Size AS 尺码");
                if (string.IsNullOrEmpty(strGroupBy)) {
                    strGroupBy = "GROUP BY a.Size";
                    if (strOutItem.Contains("结算金额") || strOutItem.Contains("结算价")) {
                        strGroupBy += ",a.原单数$BalancePrice,a.实收数$BalancePrice";
                    }
                    strOrderBy = "ORDER BY a.Size";
                } else {
                    strGroupBy += ", a.Size";
                    if (strOutItem.Contains("结算金额") || strOutItem.Contains("结算价")) {
                        strGroupBy += ",a.原单数$BalancePrice,a.实收数$BalancePrice";
                    }
                    strOrderBy += ", a.Size";
                }
            } else {//尺码横排
                // Horizontal: the grouping is extended, or created, only when a settlement price
                // or amount is shown. Without any GROUP BY, the aggregates cover all rows of
                // tbBillData.
                if (!(strGroupBy.Length > 0) || string.IsNullOrEmpty(strGroupBy)) {
                    if (strOutItem.Contains("结算金额") || strOutItem.Contains("结算价")) {
                        strGroupBy = "GROUP BY a.原单数$BalancePrice,a.实收数$BalancePrice";
                    }
                } else {
                    if (strOutItem.Contains("结算金额") || strOutItem.Contains("结算价")) {
                        strGroupBy += ",a.原单数$BalancePrice,a.实收数$BalancePrice";
                    }
                }


                // Replaces #尺码# with both sides' per-size sums plus 差异数$Sn, original minus
                // received. With S1 at 6 originally and 4 received, 差异数$S1 is 2. ISNULL counts a
                // size sum with no rows as 0.
                string outputField = string.Empty;

                outputField += SizeField.GetSizeSinglSumField(intSizeCount, "a.原单数$", "原单数$");//数量
                outputField = outputField + "," + SizeField.GetSizeSinglSumField(intSizeCount, "a.实收数$", "实收数$");//数量
                for (int si = 1; si <= intSizeCount; si++) {
                    outputField = outputField + ",ISNULL(SUM(a.原单数$S" + si.ToString() + "), 0) - ISNULL(SUM(a.实收数$S" + si.ToString() + "),0) AS '差异数$S" + si.ToString() + "'";
                }
                strOutItem = strOutItem.Replace("#尺码#", outputField);
            }


            // Each amount placeholder expands to three columns: original, received, and original
            // minus received. Each is a sum of quantity times a price: Goods tag UnitPrice, the
            // bill's UnitPrice, each side's own balance price, NotTaxPrice, vPlan or
            // CompanyCostPlan costs, CompanyCostPrice, or CostPrice from PuReceiptGoods. Example:
            // 10 on the bill and 8 received at 50 give 500, 400 and 100.
            strOutItem = strOutItem.Replace("#数量#", "SUM(A.原单数$Quantity) As 原单数$数量, SUM(A.实收数$Quantity) As 实收数$数量, ISNULL(SUM(A.原单数$Quantity),0) - ISNULL(SUM(A.实收数$Quantity),0) As 差异数数量");
            strOutItem = strOutItem.Replace("#吊牌金额#", "SUM(A.原单数$Quantity * ISNULL(g.[UnitPrice],0)) As 原单数$吊牌金额, SUM(A.实收数$Quantity * ISNULL(g.[UnitPrice],0)) As 实收数$吊牌金额, SUM(A.原单数$Quantity * ISNULL(g.[UnitPrice],0)) - SUM(A.实收数$Quantity * ISNULL(g.[UnitPrice],0)) As 差异数$吊牌金额");
            strOutItem = strOutItem.Replace("#零售金额#", "SUM(A.原单数$Quantity * ISNULL(a.[UnitPrice],0)) As 原单数$零售金额, SUM(A.实收数$Quantity * ISNULL(a.[UnitPrice],0)) As 实收数$零售金额, SUM(A.原单数$Quantity * ISNULL(a.[UnitPrice],0)) - SUM(A.实收数$Quantity * ISNULL(a.[UnitPrice],0)) As 差异数$零售金额");
            strOutItem = strOutItem.Replace("#结算金额#", "SUM(A.原单数$Quantity * ISNULL(a.原单数$BalancePrice,0)) As 原单数$结算金额, SUM(A.实收数$Quantity * ISNULL(a.实收数$BalancePrice,0)) As 实收数$结算金额, SUM(A.原单数$Quantity * ISNULL(a.原单数$BalancePrice,0)) - SUM(A.实收数$Quantity * ISNULL(a.实收数$BalancePrice,0)) As 差异数$结算金额");

            strOutItem = strOutItem.Replace("#不含税金额#", "SUM(A.原单数$Quantity * IsNull(a.[NotTaxPrice],0)) As 原单数$不含税金额, SUM(A.实收数$Quantity * IsNull(a.[NotTaxPrice],0)) As 实收数$不含税金额, SUM(A.原单数$Quantity * IsNull(a.[NotTaxPrice],0)) - SUM(A.实收数$Quantity * IsNull(a.[NotTaxPrice],0)) As 差异数$不含税金额");
            // #结算价# is not aggregated, which is why both balance prices are added to the grouping
            // whenever this column is requested.
            strOutItem = strOutItem.Replace("#结算价#", " A.实收数$BalancePrice As 实收数$结算价,A.原单数$BalancePrice As 原单数$结算价");

            strOutItem = strOutItem.Replace("#计划成本金额#", "SUM(A.原单数$Quantity * ISNULL(vp.CostPrice, 0)) As 原单数$计划成本金额, SUM(A.实收数$Quantity * ISNULL(vp.CostPrice, 0)) As 实收数$计划成本金额, SUM(A.原单数$Quantity * ISNULL(vp.CostPrice, 0)) - SUM(A.实收数$Quantity * ISNULL(vp.CostPrice, 0)) As 差异数$计划成本金额");
            strOutItem = strOutItem.Replace("#物料成本金额#", "SUM(A.原单数$Quantity * ISNULL(vp.MaterialPrice, 0)) As 原单数$物料成本金额, SUM(A.实收数$Quantity * ISNULL(vp.MaterialPrice, 0)) As 实收数$物料成本金额, SUM(A.原单数$Quantity * ISNULL(vp.MaterialPrice, 0)) - SUM(A.实收数$Quantity * ISNULL(vp.MaterialPrice, 0)) As 差异数$物料成本金额");
            strOutItem = strOutItem.Replace("#加工成本金额#", "SUM(A.原单数$Quantity * ISNULL(vp.MachiningPrice, 0)) As 原单数$加工成本金额, SUM(A.实收数$Quantity * ISNULL(vp.MachiningPrice, 0)) As 实收数$加工成本金额, SUM(A.原单数$Quantity * ISNULL(vp.MachiningPrice, 0)) - SUM(A.实收数$Quantity * ISNULL(vp.MachiningPrice, 0)) As 差异数$加工成本金额");
            strOutItem = strOutItem.Replace("#公司计划成本金额#", "SUM(A.原单数$Quantity * ISNULL(cpyp.CostPrice, 0)) As 原单数$公司计划成本金额, SUM(A.实收数$Quantity * ISNULL(cpyp.CostPrice, 0)) As 实收数$公司计划成本金额, SUM(A.原单数$Quantity * ISNULL(cpyp.CostPrice, 0)) - SUM(A.实收数$Quantity * ISNULL(cpyp.CostPrice, 0)) As 差异数$公司计划成本金额");
            strOutItem = strOutItem.Replace("#公司成本金额#", "SUM(A.原单数$Quantity * IsNull(a.CompanyCostPrice,0)) As 原单数$公司成本金额, SUM(A.实收数$Quantity * IsNull(a.CompanyCostPrice,0)) As 实收数$公司成本金额, SUM(A.原单数$Quantity * IsNull(a.CompanyCostPrice,0)) - SUM(A.实收数$Quantity * IsNull(a.CompanyCostPrice,0)) As 差异数$公司成本金额");
            strOutItem = strOutItem.Replace("#实际成本金额#", "SUM(A.原单数$Quantity* IsNull(b.CostPrice,0)) As 原单数$实际成本金额, SUM(A.实收数$Quantity * IsNull(b.CostPrice,0)) As 实收数$实际成本金额, SUM(A.原单数$Quantity * IsNull(b.CostPrice,0)) - SUM(A.实收数$Quantity * IsNull(b.CostPrice,0)) As 差异数$实际成本金额");

            // Average discount is settlement amount divided by tag amount on each side, and 0 when
            // the tag amount is 0 so no division by zero happens. Example: 10 pieces at balance 60
            // with tag 100 give 600/1000 = 0.6. The difference column weights the quantity gap by
            // the 原单数 balance price: with 10 and 8 it is (2*60)/(2*100) = 0.6.
            string strAvgDiscount = "CASE WHEN SUM(A.原单数$Quantity * IsNull(g.[UnitPrice],0))<>0 THEN SUM(A.原单数$Quantity * IsNull(A.原单数$BalancePrice,0))/SUM(A.原单数$Quantity * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 原单数$结算平均折扣,";
            strAvgDiscount += "CASE WHEN SUM(A.实收数$Quantity * IsNull(g.[UnitPrice],0))<>0 THEN SUM(A.实收数$Quantity * IsNull(A.实收数$BalancePrice,0))/SUM(A.实收数$Quantity * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 实收数$结算平均折扣,";
            strAvgDiscount += "CASE WHEN SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(g.[UnitPrice],0))<>0 THEN SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(A.原单数$BalancePrice,0))/SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 差异数$结算平均折扣";
            strOutItem = strOutItem.Replace("#结算平均折扣#", strAvgDiscount);
            // Retail discount divides the bill's UnitPrice amount by the Goods tag UnitPrice
            // amount. It uses the same three forms and is again 0 when the denominator is 0.
            strAvgDiscount = "CASE WHEN SUM(A.原单数$Quantity * IsNull(g.[UnitPrice],0))<>0 THEN SUM(A.原单数$Quantity * IsNull(a.[UnitPrice],0))/SUM(A.原单数$Quantity * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 原单数$零售平均折扣,";
            strAvgDiscount += "CASE WHEN SUM(A.实收数$Quantity * IsNull(g.[UnitPrice],0))<>0 THEN SUM(A.实收数$Quantity * IsNull(a.[UnitPrice],0))/SUM(A.实收数$Quantity * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 实收数$零售平均折扣,";
            strAvgDiscount += "CASE WHEN SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(g.[UnitPrice],0))<>0 THEN SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(a.[UnitPrice],0))/SUM((ISNULL(A.原单数$Quantity,0) - ISNULL(A.实收数$Quantity,0)) * IsNull(g.[UnitPrice],0)) ELSE 0 END AS 差异数$零售平均折扣";
            strOutItem = strOutItem.Replace("#零售平均折扣#", strAvgDiscount);


            string tbMain = Generic.GetTmpTableName();

            // Rebuilds the output definition from OutItem when its text is empty, before the cost
            // checks below read it.
            if (!(outItemHelper.OutItem.Length > 0)) outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            //处理成本价开始
            if (outItemHelper.OutItem.Contains("实际成本")) {
                // A cost table already built from an end date in GetOtherFilterString is kept.
                // Only when none exists is one built for today's date.
                if (string.IsNullOrEmpty(tbCost)) {
                    this.tbCost = Generic.GetTmpTableName();
                    Generic.GetCostPrice(da, this.tbCost, DateTime.Today, tbGoodsFilter, "ID");
                }
            }
            //处理成本价结束


            sb.Length = 0;
            sb.AppendLine(" select " + strOutItem);
            // One size class per result row; MIN picks one when a group covers goods of different
            // classes. pssOpenData adds a SizeClass table beside this result.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbMain);
            sb.AppendFormat(" from {0} a \n", tbBillData);
            // The inner joins drop bill rows whose goods, goods-color pair or either warehouse has
            // no match. The left joins only supply optional prices and the RO and RP user records
            // for the output list.
            sb.AppendLine(" inner join Goods g on g.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join Warehouse wOut on wOut.Warehouse_No=a.FmWarehouse_No");
            sb.AppendLine(" inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            sb.AppendLine(" left join CompanyCostPlan cpyp on cpyp.Goods_No = a.Goods_No and cpyp.Company_ID = w.Company_ID");
            sb.AppendLine(" left join  PuReceiptGoods b  on b.PuReceiptID=a.PuReceiptID and b.Goods_No=a.Goods_No");
            sb.AppendLine("      LEFT  JOIN [Right] RO ON A.Operator = RO.UserNo");
            sb.AppendLine("      LEFT  JOIN [Right] RP ON A.PostUser = RP.UserNo");
            if (outItemHelper.OutItem.Contains("实际成本")) {
                sb.AppendFormat(" LEFT JOIN {0} co ON co.Goods_No = g.Goods_No \n", tbCost);
            }

            // The grouping text follows the joins. When actual cost is shown and a grouping
            // exists, co.CostPrice is appended to it.
            sb.AppendLine(strGroupBy);
            if (outItemHelper.OutItem.Contains("实际成本") && !string.IsNullOrEmpty(strGroupBy)) {
                sb.AppendLine(",co.CostPrice");
            }
            sb.AppendLine(strOrderBy);

            da.ExecuteNonQuery(sb.ToString());
            DataSet ds = Generic.BuildPageDataTable(da, tbMain);
            return ds;
        }

        #endregion

        /// <summary>
        /// Turns OtherFilter rows (ID, Data) into AND clauses against alias a, adding one parameter
        /// per clause to lstPs. IDs match case-insensitively, and unknown IDs such as
        /// IsVerticalSize add nothing. With no OtherFilter table the result is an empty string, and
        /// the text is inserted after the fixed WHERE conditions of every bill query.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs) {
            //取出库类型
            OutItemHelper outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            if (!_DsCondition.Tables.Contains("OtherFilter")) {
                return "";
            }

            StringBuilder FilterString = new StringBuilder();
            DataTable otherFilter = _DsCondition.Tables["OtherFilter"];

            foreach (DataRow dr in otherFilter.Rows) {
                // Data is converted inside each case: dates with DateTime.Parse and Posted with
                // Int32.Parse, each of which throws on text it cannot parse.
                string val = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower()) {
                    case "datebegin":
                        FilterString.AppendLine("     AND a.Receipt_Date >= @DateBegin");
                        IDataParameter ps = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        ps.Value = System.DateTime.Parse(val);
                        lstPs.Add(ps);
                        break;
                    case "dateend":
                        FilterString.AppendLine("     AND a.Receipt_Date <= @DateEnd");
                        IDataParameter ps2 = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        ps2.Value = System.DateTime.Parse(val);
                        lstPs.Add(ps2);

                        //处理成本价开始
                        if (outItemHelper.OutItem.Contains("实际成本")) {
                            // With actual cost in the output list, an end date also builds the
                            // cost table for that day. Each later end-date row replaces tbCost, so
                            // the last row processed wins.
                            if (!string.IsNullOrEmpty(val)) {
                                tbCost = Generic.GetTmpTableName();
                                Generic.GetCostPrice(da, tbCost, DateTime.Parse(val), tbGoodsFilter, "ID");
                            }
                        }
                        //处理成本价结束
                        break;
                    case "posteddatebegin":
                        FilterString.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter ps3 = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        ps3.Value = System.DateTime.Parse(val);
                        lstPs.Add(ps3);
                        break;
                    case "posteddateend":
                        FilterString.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter ps4 = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        ps4.Value = System.DateTime.Parse(val);
                        lstPs.Add(ps4);

                        //处理成本价开始
                        if (outItemHelper.OutItem.Contains("实际成本")) {
                            if (!string.IsNullOrEmpty(val)) {
                                tbCost = Generic.GetTmpTableName();
                                Generic.GetCostPrice(da, tbCost, DateTime.Parse(val), tbGoodsFilter, "ID");
                            }
                        }
                        //处理成本价结束
                        break;
                    case "inputdatebegin":
                        FilterString.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter ps5 = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        ps5.Value = System.DateTime.Parse(val);
                        lstPs.Add(ps5);
                        break;
                    case "inputdateend":
                        FilterString.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter ps6 = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        ps6.Value = System.DateTime.Parse(val);
                        lstPs.Add(ps6);

                        //处理成本价开始
                        if (outItemHelper.OutItem.Contains("实际成本")) {
                            if (!string.IsNullOrEmpty(val)) {
                                tbCost = Generic.GetTmpTableName();
                                Generic.GetCostPrice(da, tbCost, DateTime.Parse(val), tbGoodsFilter, "ID");
                            }
                        }
                        //处理成本价结束
                        break;
                    case "billid":
                        // The value is wrapped in % for a substring match: 123 becomes %123% and
                        // matches any PuReceiptID containing 123.
                        FilterString.AppendLine("     AND a.PuReceiptID LIKE @PuReceiptID");
                        IDataParameter ps7 = da.AddParameter("@PuReceiptID", DataAccess.DataType.Char);
                        ps7.Value = "%" + val + "%";
                        lstPs.Add(ps7);
                        break;
                    case "posted":
                        // A null Posted counts as 0, so Data 0 selects both zero and null bills.
                        FilterString.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter ps8 = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        ps8.Value = Int32.Parse(val);
                        lstPs.Add(ps8);
                        break;
                    case "postuser":
                        // A null PostUser is treated as '' and then matched as a substring, the
                        // same way as the bill ID.
                        FilterString.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter ps9 = da.AddParameter("@PostUser", DataAccess.DataType.Char);
                        ps9.Value = "%" + val + "%";
                        lstPs.Add(ps9);
                        break;
                }
            }
            return FilterString.ToString();
        }
    }
}
