/*
 * Builds a quality-check summary report that sets pre-receipt quantities against inspected and
 * rejected quantities, all through SQL run on one open connection. Calculate calls InitData first,
 * which opens the connection, builds the filter tables and reads the options.
 * GetPreReceiptDataTable then gathers pre-receipt lines from three kinds of source bill.
 * GetQCDataTable gathers checked and bad quantities for those pre-receipts, and CalculateResult
 * merges the three into one table with A (pre-receipt), B (checked) and C (bad) column groups.
 * Calculate then groups that table by the chosen output items, adds optional rate and size
 * columns, and returns a paged DataSet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Set DsCondition and UserNo before calling Calculate, because InitData reads both. The fields
    /// below are state that InitData fills and the later steps read, so each call of Calculate
    /// rebuilds them.
    /// </summary>
    public class RptQcCollectData
    {
        #region 创建表名

        /// <summary>
        /// Number of size columns (S1..Sn) used when building every size field list; it comes from
        /// Commons.GetSizeCount in InitData.
        /// </summary>
        private int intSizeCount;

        /// <summary>
        /// Names of database tables holding the allowed IDs for each filter. An empty name means
        /// that filter is not applied.
        /// </summary>
        private string goodsFilterTable;

        private string supplyFilterTable;

        private string customerFilterTable;

        private string warehouseFilterTable;

        private string qcCodeFilterTable;

        /// <summary>
        /// DateTime.MinValue means "no bound". The query builders add a date condition only when
        /// the value differs from it.
        /// </summary>
        private DateTime PreReceiptDateBegin;

        private DateTime PreReceiptDateEnd;

        private DateTime QcDateBegin;

        private DateTime QcDateEnd;

        /// <summary>
        /// Set from the OutItem condition table. They decide whether Calculate adds the ratio
        /// columns.
        /// </summary>
        private bool IsShowCheckRate;

        private bool IsShowBadRate;

        private bool IsShowSize;

        /// <summary>
        /// Supplies the output column list and the grouping text that Calculate splices into the
        /// final SELECT.
        /// </summary>
        private OutItemHelper outItemHelper;

        #endregion

        #region 变量

        /// <summary>
        /// Shared by all steps so every statement runs on the one connection opened in InitData.
        /// Calculate disposes it in its finally block.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Must hold an "OtherFilter" table and an "OutItem" table. The other filter tables are
        /// optional and are detected by name.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value ; }
        }

        public string UserNo
        {
            set { _UserNo = value ; }
        }

        

        #endregion

        private DataSet _DsCondition;

        private string _UserNo;

        /// <summary>
        /// Prepares everything the SQL builders need: opens the connection, turns the filter tables
        /// into database tables, and reads the date bounds and display flags from the "OtherFilter"
        /// table.
        /// </summary>
        private void InitData()
        {

            object obj = null;
            // Indexing this table assumes "OtherFilter" exists; a missing table gives null here,
            // and GetDataTableValue then receives null.
            DataTable dtSource = _DsCondition.Tables["OtherFilter"];

            customerFilterTable = string.Empty;
            supplyFilterTable = string.Empty;
            goodsFilterTable = string.Empty;
            warehouseFilterTable = string.Empty;
            qcCodeFilterTable = string.Empty;

            // ManualConnection keeps the connection open across the many ExecuteNonQuery calls
            // that follow, so the tables built by one statement are still reachable by the next.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();

            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            intSizeCount = Commons.GetSizeCount();

            #region SqlTable

            // With no filter table supplied, null is passed and the helper builds the table from
            // the user's rights alone. The result is always assigned and used.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                customerFilterTable = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                customerFilterTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // The returned name goes straight into CREATE INDEX, so the helper must return an
            // existing table with an ID column, or this statement fails. The same holds for the
            // three indexes below.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", customerFilterTable));

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                warehouseFilterTable = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                warehouseFilterTable = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", warehouseFilterTable));

            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                supplyFilterTable = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                supplyFilterTable = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", supplyFilterTable));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsFilterTable));


            // The QC code filter is built only when its table is supplied. Otherwise the name
            // stays empty and GetQCDataTable skips the QCID condition.
            if (_DsCondition.Tables.Contains("QcCodeFilter"))
            {
                qcCodeFilterTable = da.DataTableToSqlTmpTable(qcCodeFilterTable,_DsCondition.Tables["QcCodeFilter"]);
            }
            #endregion


            #region 过滤条件，已被表过滤的不用再处理

            // Each bound is reset to MinValue before reading, so a bound left out of this call
            // does not carry over from an earlier one.
            PreReceiptDateBegin = DateTime.MinValue;
            if (Generic.GetDataTableValue(dtSource, "PreReceiptDateBegin", out obj))
            {
                PreReceiptDateBegin = Convert.ToDateTime(obj.ToString());
            }

            PreReceiptDateEnd = DateTime.MinValue;
            if (Generic.GetDataTableValue(dtSource, "PreReceiptDateEnd", out obj))
            {
                PreReceiptDateEnd = Convert.ToDateTime(obj.ToString());
            }

            QcDateBegin = DateTime.MinValue;
            if (Generic.GetDataTableValue(dtSource, "QcDateBegin", out obj))
            {
                QcDateBegin = Convert.ToDateTime(obj.ToString());
            }

            QcDateEnd = DateTime.MinValue;
            if (Generic.GetDataTableValue(dtSource, "QcDateEnd", out obj))
            {
                QcDateEnd = Convert.ToDateTime(obj.ToString());
            }

            #endregion


            #region 外加项

            
            //是否显示尺码
            if (Generic.GetDataTableValue(dtSource, "ShowSize", out obj))
            {
                // Only "1" turns sizes on. If "ShowSize" is absent, the field keeps its current
                // value.
                IsShowSize = obj.ToString() == "1" ? true : false;
            }
            
            // Both calls read the same "OutItem" table before GetOutItem does, and their results
            // set the two rate flags.
            IsShowBadRate = Generic.DeleteOutItem(_DsCondition.Tables["OutItem"], "不合格率");
            IsShowCheckRate = Generic.DeleteOutItem(_DsCondition.Tables["OutItem"], "送检比例");

            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            #endregion


        }

        /// <summary>
        /// Merges pre-receipt, checked and bad rows into one table keyed by pre-receipt, goods,
        /// color, Long, QC record and QC code. Pre-receipt quantities land in the A columns,
        /// checked in B and bad in C. It returns the new table's name.
        /// </summary>
        private string CalculateResult(string tempPreReceiptTable, string tempQcCheckTable, string tempQcBadTable)
        {

            StringBuilder sbSql = new StringBuilder();
            

            #region 初始化变量
            string sizeFieldFull = string.Empty; //带前后缀的S1AS1,S2AS2,S3,S4,S5,S6,S7,S8,S9,S10
            // "#P" is the source-table prefix and "#N" is the letter of the target column name.
            // For example, replacing them with "B." and "C" puts the bad table's sizes under
            // C-named columns.
            sizeFieldFull = "," + SizeField.GetSizeField(intSizeCount,"#P","#N");

            string sizeFieldFullForIsNull = string.Empty;
            sizeFieldFullForIsNull = "," + SizeField.GetSizeFieldWithZero(intSizeCount,"#");

            string sizeFieldFullBrace = string.Empty;
            sizeFieldFullBrace = "," + SizeField.GetSizeFieldForInsert(intSizeCount,"#");

            string sizeFieldFullUnion = string.Empty;
            // A summing field list, used in the GROUP BY step to add up each size column of a
            // group.
            sizeFieldFullUnion = "," + SizeField.GetSizeSinglSumField(intSizeCount,"#","#");
            
            string tempResultTable,tempAllTable;
            tempResultTable = Generic.GetTmpTableName();
            tempAllTable = Generic.GetTmpTableName();

            #endregion

            #region OutStore
            //只有预收
            sbSql.Length = 0;
            // This first statement creates tempAllTable from pre-receipt lines that have no row in
            // the checked table, so those lines still appear with empty QC IDs and zero
            // quantities.
            sbSql.AppendLine(" SELECT BillName,OutItem,OutItemName,PreReceiptID,OriginalID,Purchase_ID,PreReceipt_Date,");
            sbSql.AppendLine("        CAST('' AS VARCHAR(10)) As QualityCheckID, CAST('' AS VARChar(20)) As QCID, Goods_No,ColorID,Long");
            sbSql.AppendLine("        " + sizeFieldFullForIsNull.Replace("#", "A") + ", CAST(0 AS INT) As AQuantity");
            sbSql.AppendLine("        " + sizeFieldFullForIsNull.Replace("#", "B") + ", CAST(0 AS INT) As BQuantity");
            sbSql.AppendLine("        " + sizeFieldFullForIsNull.Replace("#", "C") + ", CAST(0 AS INT) As CQuantity");
            sbSql.AppendLine(" INTO " + tempAllTable);
            sbSql.AppendLine(" FROM [" + tempPreReceiptTable + "] A ");
            sbSql.AppendLine(" WHERE NOT EXISTS( SELECT 1 FROM [" + tempQcCheckTable + "]  ");
            sbSql.AppendLine("                   WHERE A.PreReceiptID  = PreReceiptID AND A.Goods_No = Goods_No ");
            sbSql.AppendLine("                     AND A.ColorID = ColorID AND A.Long = Long  )");

            da.ExecuteNonQuery(sbSql.ToString());

            //插入预收
            sbSql.Length = 0;
            sbSql.AppendLine(" INSERT INTO [" + tempAllTable + "] ( BillName,OutItem,OutItemName,PreReceiptID,OriginalID,Purchase_ID,PreReceipt_Date, ");
            sbSql.AppendLine("        QualityCheckID, QCID, Goods_No, ColorID, Long");
            sbSql.AppendLine("        " + sizeFieldFullBrace.Replace("#","A") + ", AQuantity");
            sbSql.AppendLine("        " + sizeFieldFullBrace.Replace("#","B") + ", BQuantity");
            sbSql.AppendLine("        " + sizeFieldFullBrace.Replace("#","C") + ", CQuantity )");
            sbSql.AppendLine(" SELECT A.BillName, A.OutItem, A.OutItemName, A.PreReceiptID, A.OriginalID, A.Purchase_ID, A.PreReceipt_Date, B.QualityCheckID, B.QCID, B.Goods_No, B.ColorID, B.Long");
            sbSql.AppendLine("        " + sizeFieldFullForIsNull.Replace("#","A") + ", CAST(0 AS INT) As AQuantity");
            // Each pre-receipt line joined to its checked rows adds one row per QC record and QC
            // code, with the checked sizes in B and zeros in A and C.
            sbSql.AppendLine("        " + sizeFieldFull.Replace("#P", "B.").Replace("#N", "B") + ", B.Quantity As BQuantity");
            sbSql.AppendLine("        " + sizeFieldFullForIsNull.Replace("#", "C") + ", CAST(0 AS INT) As CQuantity");
            sbSql.AppendLine(" FROM [" + tempPreReceiptTable + "] A ");
            sbSql.AppendLine("        INNER JOIN [" + tempQcCheckTable + "] B ");
            sbSql.AppendLine("           ON A.PreReceiptID  = B.PreReceiptID AND A.Goods_No = B.Goods_No ");
            sbSql.AppendLine("          AND A.ColorID = B.ColorID AND A.Long = B.Long ");

            da.ExecuteNonQuery(sbSql.ToString());

            //插入不合格
            sbSql.Length = 0;
            sbSql.AppendLine(" INSERT INTO [" + tempAllTable + "] ( BillName,OutItem,OutItemName,PreReceiptID,OriginalID,Purchase_ID,PreReceipt_Date, ");
            sbSql.AppendLine("        QualityCheckID, QCID, Goods_No, ColorID, Long ");
            sbSql.AppendLine("        " + sizeFieldFullBrace.Replace("#", "A") + ", AQuantity");
            sbSql.AppendLine("        " + sizeFieldFullBrace.Replace("#", "B") + ", BQuantity");
            sbSql.AppendLine("        " + sizeFieldFullBrace.Replace("#", "C") + ", CQuantity )");
            sbSql.AppendLine(" SELECT A.BillName, A.OutItem, A.OutItemName, A.PreReceiptID, A.OriginalID, A.Purchase_ID, A.PreReceipt_Date, B.QualityCheckID, B.QCID, B.Goods_No, B.ColorID, B.Long");
            sbSql.AppendLine("        " + sizeFieldFullForIsNull.Replace("#", "A") + ", CAST(0 AS INT) As AQuantity");
            sbSql.AppendLine("        " + sizeFieldFullForIsNull.Replace("#", "B") + ", CAST(0 AS INT) As BQuantity");
            // Bad rows use the same join but put the bad sizes and total into C, leaving A and B
            // zero.
            sbSql.AppendLine("        " + sizeFieldFull.Replace("#P", "B.").Replace("#N", "C") + ", B.Quantity As CQuantity");
            sbSql.AppendLine(" FROM [" + tempPreReceiptTable + "] A ");
            sbSql.AppendLine("        INNER JOIN [" + tempQcBadTable + "] B ");
            sbSql.AppendLine("           ON A.PreReceiptID  = B.PreReceiptID AND A.Goods_No = B.Goods_No ");
            sbSql.AppendLine("          AND A.ColorID = B.ColorID AND A.Long = B.Long ");

            da.ExecuteNonQuery(sbSql.ToString());


            sbSql.Length = 0;
            // Grouping on QualityCheckID and QCID merges the checked row and the bad row of the
            // same QC record into one line. For example, B=50 and C=5 become one row with
            // BQuantity 50 and CQuantity 5.
            sbSql.AppendLine(" SELECT BillName,OutItem,OutItemName,PreReceiptID,OriginalID,Purchase_ID,PreReceipt_Date, QualityCheckID, QCID, Goods_No, ColorID, Long");
            sbSql.AppendLine("        " + sizeFieldFullUnion.Replace("#", "A") + ", SUM(AQuantity) AS AQuantity");
            sbSql.AppendLine("        " + sizeFieldFullUnion.Replace("#", "B") + ", SUM(BQuantity) AS BQuantity");
            sbSql.AppendLine("        " + sizeFieldFullUnion.Replace("#", "C") + ", SUM(CQuantity) AS CQuantity");
            sbSql.AppendLine(" INTO " + tempResultTable);
            sbSql.AppendLine(" FROM [" + tempAllTable + "] A ");
            sbSql.AppendLine(" GROUP BY BillName,OutItem,OutItemName,PreReceiptID,OriginalID,Purchase_ID,PreReceipt_Date, QualityCheckID, QCID, Goods_No, ColorID, Long");


            da.ExecuteNonQuery(sbSql.ToString());


            sbSql.Length = 0;
            // AQuantity was zero in every inserted row. Here the pre-receipt quantity and sizes
            // are written back from the pre-receipt table.
            sbSql.AppendLine(" UPDATE [" + tempResultTable + "] SET AQuantity = B.Quantity");

            // Builds one assignment per size. With 3 sizes it appends ", AS1 = ISNULL(B.S1,0)"
            // through ", AS3 = ISNULL(B.S3,0)".
            for (int i = 1; i <= intSizeCount; i++)
            {
                sbSql.AppendFormat(", AS{0} = ISNULL(B.S{0},0)",i.ToString());
            }
            sbSql.AppendLine(" FROM [" + tempResultTable + "] A ");
            sbSql.AppendLine("      INNER JOIN [" + tempPreReceiptTable + "] B ON A.PreReceiptID  = B.PreReceiptID AND A.Goods_No = B.Goods_No");
            sbSql.AppendLine("          AND A.ColorID = B.ColorID AND A.Long = B.Long ");
            // Only the row with the smallest (QualityCheckID, QCID) for each pre-receipt line is
            // updated. A line with two QC records therefore gets its pre-receipt quantity once,
            // not twice.
            sbSql.AppendLine(" WHERE NOT EXISTS( SELECT 1 FROM [" + tempResultTable + "] X WHERE X.PreReceiptID = A.PreReceiptID AND X.Goods_No = A.Goods_No AND X.ColorID = A.ColorID AND X.Long = A.Long");
            sbSql.AppendLine("          AND ( X.QualityCheckID < A.QualityCheckID OR ( X.QualityCheckID = A.QualityCheckID AND X.QCID < A.QCID ) ) )");

            da.ExecuteNonQuery(sbSql.ToString());


            #endregion

            // The caller reads this table with the final grouping query.
            return tempResultTable;

        }

        
        /// <summary>
        /// Runs the whole report and returns the paged result, plus a "SizeClass" table when sizes
        /// are shown. The connection is disposed even when a step throws.
        /// </summary>
        public DataSet Calculate()
        {
            DataSet ds = null;

            try
            {
            // Must run first: every later step uses the connection, filters, dates and flags it
            // sets.
            InitData();

            StringBuilder sbSql = new StringBuilder();

            #region 取得数据并保存到表中
 
            string tempAllTable = Generic.GetTmpTableName();

            string tempPreReceiptTable = GetPreReceiptDataTable(da);

            string tempQcCheckTable = string.Empty;
            string tempQcBadTable = string.Empty;
            // GetQCDataTable needs the pre-receipt table name, because it keeps only QC records
            // whose PreReceiptID appears there.
            GetQCDataTable(da, tempPreReceiptTable, out tempQcCheckTable, out tempQcBadTable);

            string lastTmpTable = CalculateResult(tempPreReceiptTable, tempQcCheckTable, tempQcBadTable);


             #endregion 


            #region 处理最终结果


            string tempLast = Generic.GetTmpTableName();

            #region 添加设置项
            string outItem = outItemHelper.OutItem.Trim();
            string groupItem = outItemHelper.GroupItem.Trim();
            if (!string.IsNullOrEmpty(outItem))
            {
                // The output list is spliced directly after SELECT, so a leading comma is removed.
                // The list must also be non-empty, since the next column text begins with a comma.
                if (outItem.StartsWith(","))
                {
                    outItem = outItem.Substring(1);
                }
            }
            #region 添加设置项
            string checkRateColumn = string.Empty;
            string badRateColumn = string.Empty;
            if (IsShowCheckRate)
            {
                // The inspection ratio is checked over pre-receipt. For example, SUM(BQuantity)=50
                // and SUM(AQuantity)=200 give 0.25, and a zero pre-receipt total gives 0 instead
                // of dividing by zero.
                checkRateColumn = " , CAST( CASE WHEN SUM(AQuantity) = 0 THEN 0 ELSE CAST(SUM(BQuantity) AS NUMERIC(15,2)) / CAST(SUM(AQuantity) AS NUMERIC(15,2)) END As Numeric(15,2)) AS 送检比例";
            }

            if (IsShowBadRate)
            {
                // The bad ratio is bad over checked. For example, 5 bad out of 50 checked gives
                // 0.10, and zero checked gives 0.
                badRateColumn = ", CAST( CASE WHEN SUM(BQuantity) = 0 THEN 0 ELSE CAST(SUM(CQuantity) AS NUMERIC(15,2)) / CAST(SUM(BQuantity) AS NUMERIC(15,2)) END As Numeric(15,2)) AS 不合格率";
            }
            #endregion

            #endregion 添加设置项
            string showSize1 = string.Empty;
            // Per-size sums for the A, B and C groups, named with the "预收数$", "送检数$" and "不合格数$"
            // prefixes. They are added only when sizes are shown.
            if (IsShowSize) showSize1 = "," + SizeField.GetSizeSinglSumField(intSizeCount, "A", "预收数$");

            string showSize2 = string.Empty;
            if (IsShowSize) showSize2 = "," + SizeField.GetSizeSinglSumField(intSizeCount, "B", "送检数$");

            string showSize3 = string.Empty;
            if (IsShowSize) showSize3 = "," + SizeField.GetSizeSinglSumField(intSizeCount, "C", "不合格数$");

            string tempDataTable = Generic.GetTmpTableName();
            string resultDataTable = Generic.GetTmpTableName();
            sbSql.Length = 0;
            sbSql.AppendLine(" SELECT " + outItem);
            sbSql.AppendLine("        " + showSize1 + ", SUM(AQuantity) AS 预收数$合计");
            sbSql.AppendLine("        " + showSize2 + ", SUM(BQuantity) AS 送检数$合计");
            sbSql.AppendLine("        " + showSize3 + ", SUM(CQuantity) AS 不合格数$合计" + checkRateColumn + badRateColumn);
            sbSql.AppendLine(" INTO " + resultDataTable);
            sbSql.AppendLine(" FROM " + lastTmpTable + " A ");
            sbSql.AppendLine("       LEFT  JOIN QcSetting D ON A.QCID = D.QCID");
            sbSql.AppendLine("       LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No And A.ColorID = GC.ColorID");
            sbSql.AppendLine("       LEFT  JOIN Goods ON A.Goods_No= Goods.Goods_No");
            // groupItem is appended as-is after the joins, so it must supply whatever GROUP BY
            // clause the selected output columns need.
            sbSql.AppendLine(groupItem);

            #endregion
            da.ExecuteNonQuery(sbSql.ToString());
            
            // The joins to QcSetting, vGoodsColor and Goods are LEFT joins, so rows without a
            // match there are still counted.
            ds = Generic.BuildPageDataTable(da, resultDataTable);
            

            #region 处理Size

            //尺码
            if (IsShowSize)
            {
                DataTable dt;        

                #region 处理过滤条件

                // A size table needs a goods list. When no goods filter exists, the distinct goods
                // of the pre-receipt rows are used instead.
                if (string.IsNullOrEmpty(goodsFilterTable))
                {
                    goodsFilterTable = Generic.GetTmpTableName();
                    string strSql = string.Format("SELECT DISTINCT Goods_No As ID INTO [{0}] FROM [{1}]", goodsFilterTable, tempPreReceiptTable);
                    da.ExecuteNonQuery(strSql);

                }

                #endregion

                dt = Generic.GetSizeTable(da, goodsFilterTable);
                // A DataTable can belong to only one DataSet, and Add throws if it is still
                // attached elsewhere, so it is detached first.
                if (dt.DataSet != null) dt.DataSet.Tables.Remove(dt);
                dt.TableName = "SizeClass";
                ds.Tables.Add(dt);

            }

            #endregion

            return ds;
            }
            finally
            {
                // This disposes the connection opened in InitData whether Calculate returns or
                // throws.
                if (da != null && da.Connection != null) da.Connection.Dispose();
            }
        }

        /// <summary>
        /// 保存预收数据
        /// </summary>
        /// <param name="da"></param>
        /// <returns></returns>
        private string GetPreReceiptDataTable(DataAccess da)
        {
            // Collects pre-receipt lines from purchase, transfer and return bills into one table.
            // Each row carries a literal BillName, the counterpart code and name as OutItem and
            // OutItemName, and the source document ID as OriginalID. Sizes and a Quantity total
            // are included, and the table's name is returned.
            StringBuilder sbSql = new StringBuilder();

            StringBuilder sbField = new StringBuilder();
            StringBuilder sbFieldAdd = new StringBuilder();
            StringBuilder sbFieldSelect = new StringBuilder();
            StringBuilder sbFieldSelect2 = new StringBuilder();

            string tempOutStockTable = Generic.GetTmpTableName();

            sbField.Length = 0;
            // With 3 sizes this yields ",S1,S2,S3", "+S1+S2+S3", ",ISNULL(S1,0) As S1,..." and
            // ",SUM(S1) AS S1,...".
            for (int i = 1; i <= intSizeCount; i++)
            {
                string field = i.ToString();
                sbField.AppendFormat(",S{0}", field);
                sbFieldAdd.AppendFormat("+S{0}", field);
                sbFieldSelect.AppendFormat(",ISNULL(S{0},0) As S{0}", field);
                sbFieldSelect2.AppendFormat(",SUM(S{0}) AS S{0}", field);
            }
            string sField = sbField.ToString();
            string sFieldAdd = sbFieldAdd.ToString();
            string sFieldSelect = sbFieldSelect.ToString();
            string sFieldSelect2 = sbFieldSelect2.ToString();

            // The leading 0 keeps the sum valid when the size count is zero. With 3 sizes it
            // becomes ", (0+S1+S2+S3) As Quantity".
            string sFieldSum = string.Format(", (0{0}) As Quantity", sbFieldAdd.ToString());

            string strWhere = string.Empty;
            // The date bounds apply to all three source bills alike, because strWhere is reused in
            // each WHERE clause.
            if (PreReceiptDateBegin != DateTime.MinValue) strWhere += string.Format(" AND A.PreReceipt_Date >= '{0}'", PreReceiptDateBegin.ToShortDateString());
            if (PreReceiptDateEnd != DateTime.MinValue) strWhere += string.Format(" AND A.PreReceipt_Date <= '{0}'", PreReceiptDateEnd.ToShortDateString());


            sbSql.Length = 0;
            // Purchase source: OutItem is the supplier, and the purchase ID is found through the
            // pre-receipt notify. "WHERE 1 = 1" lets every condition below start with AND.
            sbSql.AppendLine(" SELECT CAST('采购单' AS VARCHAR(40)) As BillName, CAST(A.Supply_No AS VARCHAR(50)) As OutItem, ");
            sbSql.AppendLine("        CAST(S.Supply_Abv AS VARCHAR(50)) As OutItemName, A.PreReceiptID, A.PreReceiptNotifyID As OriginalID,");
            sbSql.AppendLine("        P.Purchase_ID, A.PreReceipt_Date, B.Goods_No, C.ColorID, C.Long " + sFieldSelect + sFieldSum);
            sbSql.AppendLine(" INTO " + tempOutStockTable);
            sbSql.AppendLine(" FROM PreReceipt A");
            sbSql.AppendLine("      INNER JOIN PreReceiptGoods B ON A.PreReceiptID = B.PreReceiptID");
            sbSql.AppendLine("      INNER JOIN PreReceiptDetail C ON B.PreReceiptGoodsID = C.PreReceiptGoodsID");
            sbSql.AppendLine("      INNER JOIN PreReceiptNotify D ON A.PreReceiptNotifyID = D.PreReceiptNotifyID");
            sbSql.AppendLine("      INNER JOIN Purchase P ON P.Purchase_ID = D.Purchase_ID");
            sbSql.AppendLine("      INNER JOIN Supply S ON A.Supply_No = S.Supply_No");
            // The goods filter applies to every source, but the supplier filter applies to this
            // purchase branch only.
            sbSql.AppendLine(" WHERE 1 = 1 " + strWhere);
            if (!string.IsNullOrEmpty(goodsFilterTable)) sbSql.AppendLine("   AND Exists( SELECT 1 FROM " + goodsFilterTable + " WHERE B.Goods_No = ID )");
            if (!string.IsNullOrEmpty(supplyFilterTable)) sbSql.AppendLine("   AND Exists( SELECT 1 FROM " + supplyFilterTable + " WHERE A.Supply_No = ID )");


            sbSql.AppendLine();
            sbSql.AppendLine(" INSERT INTO " + tempOutStockTable + "( BillName, OutItem, OutItemName, PreReceiptID, OriginalID, Purchase_ID, PreReceipt_Date, ");
            sbSql.AppendLine("             Goods_No, ColorID, Long" + sField + " , Quantity)");
            // Transfer source: OutItem is the sending warehouse, and Purchase_ID is blank. It is
            // limited to delivery rows of Type 3 and to the warehouse filter.
            sbSql.AppendLine(" SELECT CAST('调出单' AS VARCHAR(40)) As BillName, CAST(A.FmWarehouse_No AS VARCHAR(50)) As OutItem,");
            sbSql.AppendLine("        CAST(W.Warehouse_Na AS VARCHAR(50)) As OutItemName, A.PreReceiptID, A.DeliveryID As OriginalID,");
            sbSql.AppendLine("        CAST('' AS VARCHAR(10)) AS Purchase_ID, A.PreReceipt_Date, B.Goods_No, C.ColorID, C.Long " + sFieldSelect + sFieldSum);
            sbSql.AppendLine(" FROM PreReceipt A");
            sbSql.AppendLine("      INNER JOIN PreReceiptGoods B ON A.PreReceiptID = B.PreReceiptID");
            sbSql.AppendLine("      INNER JOIN PreReceiptDetail C ON B.PreReceiptGoodsID = C.PreReceiptGoodsID");
            sbSql.AppendLine("      INNER JOIN Delivery D ON A.DeliveryID = D.DeliveryID");
            sbSql.AppendLine("      INNER JOIN Warehouse W ON A.FmWarehouse_No = W.Warehouse_No");
            sbSql.AppendLine(" WHERE D.[Type] = 3 " + strWhere);
            if (!string.IsNullOrEmpty(goodsFilterTable)) sbSql.AppendLine("   AND Exists( SELECT 1 FROM " + goodsFilterTable + " WHERE B.Goods_No = ID )");
            if (!string.IsNullOrEmpty(warehouseFilterTable)) sbSql.AppendLine("   AND Exists( SELECT 1 FROM " + warehouseFilterTable + " WHERE A.FmWarehouse_No = ID )");


            sbSql.AppendLine();
            sbSql.AppendLine(" INSERT INTO " + tempOutStockTable + "( BillName, OutItem, OutItemName, PreReceiptID, OriginalID, Purchase_ID, PreReceipt_Date, ");
            sbSql.AppendLine("             Goods_No, ColorID, Long" + sField + ", Quantity )");
            // Return source: OutItem is the customer. It is limited to return rows of Type 1 and
            // to the customer filter.
            sbSql.AppendLine(" SELECT CAST('退货单' AS VARCHAR(40)) As BillName, CAST(A.Customer_ID AS VARCHAR(50)) As OutItem,");
            sbSql.AppendLine("        CAST(Cust.Abbrev AS VARCHAR(50)) As OutItemName, A.PreReceiptID, A.DealereturnID As OriginalID, ");
            sbSql.AppendLine("        CAST('' AS VARCHAR(10)) AS Purchase_ID, A.PreReceipt_Date, B.Goods_No, C.ColorID, C.Long " + sFieldSelect + sFieldSum);
            sbSql.AppendLine(" FROM PreReceipt A");
            sbSql.AppendLine("      INNER JOIN PreReceiptGoods B ON A.PreReceiptID = B.PreReceiptID");
            sbSql.AppendLine("      INNER JOIN PreReceiptDetail C ON B.PreReceiptGoodsID = C.PreReceiptGoodsID");
            sbSql.AppendLine("      INNER JOIN Dealereturn D ON A.DealereturnID = D.DealereturnID");
            sbSql.AppendLine("      INNER JOIN Customer Cust ON A.Customer_ID = Cust.Customer_ID");
            sbSql.AppendLine(" WHERE D.[Type] = 1 " + strWhere);
            if (!string.IsNullOrEmpty(goodsFilterTable)) sbSql.AppendLine("   AND Exists( SELECT 1 FROM " + goodsFilterTable + " WHERE B.Goods_No = ID )");
            if (!string.IsNullOrEmpty(customerFilterTable)) sbSql.AppendLine("   AND Exists( SELECT 1 FROM " + customerFilterTable + " WHERE A.Customer_ID = ID )");


            // All three statements run as one batch. The SELECT INTO must come first, because it
            // creates the table the two INSERTs append to.
            da.ExecuteNonQuery(sbSql.ToString());

            //创建结果表
            string resultDataTable = Generic.GetTmpTableName();
            sbSql.Length = 0;
            // Detail lines that share the same bill, goods, color and Long are summed into one
            // row. This gives CalculateResult one pre-receipt row per key to join on.
            sbSql.AppendLine(" SELECT BillName, OutItem, OutItemName, PreReceiptID, OriginalID, Purchase_ID, PreReceipt_Date, Goods_No, ColorID, Long ");
            sbSql.AppendLine("        " + sFieldSelect2 + ", SUM(Quantity) As Quantity");
            sbSql.AppendLine(" INTO " + resultDataTable);
            sbSql.AppendLine(" FROM " + tempOutStockTable);
            sbSql.AppendLine(" GROUP BY BillName, OutItem, OutItemName, PreReceiptID, OriginalID, Purchase_ID, PreReceipt_Date, Goods_No, ColorID, Long");

            da.ExecuteNonQuery(sbSql.ToString());

            return resultDataTable;

        }

        /// <summary>
        /// Builds two tables of QC lines per QC record, pre-receipt, goods, color, Long and QC
        /// code: one holds checked quantities and the other bad quantities, pivoted into S1..Sn.
        /// Each table's name is returned through an out parameter.
        /// </summary>
        private void GetQCDataTable(DataAccess da, string tempPreReceiptDataTable, out string tempCheckTable, out string tempBadTable)
        {

            StringBuilder sbSql = new StringBuilder();

            string checkSumField = string.Empty;
            StringBuilder sbSumField = new StringBuilder();
            StringBuilder sbAddField = new StringBuilder();


            // Both names are assigned before any SQL runs, so the out parameters are set even if a
            // statement later fails.
            tempCheckTable = Generic.GetTmpTableName();
            tempBadTable = Generic.GetTmpTableName();

        
            sbSumField.Length = 0;
            // Each size column sums the lines whose vGoodsSize FieldName matches it. A size mapped
            // to a column beyond intSizeCount adds to no column.
            for (int i = 1; i <= intSizeCount; i++)
            {
                string field = i.ToString();
                sbSumField.AppendFormat(" , SUM(CASE WHEN GS.FieldName = 'S{0}' THEN ISNULL(B.CheckQuantity,0) ELSE 0 END) As S{0}", field);
                sbAddField.AppendFormat("+S{0}", field);
            }
            checkSumField = sbSumField.ToString();
            // With 3 sizes this is "0+S1+S2+S3", which the UPDATEs below store as Quantity.
            string sumField = string.Format("0{0}", sbAddField.ToString());

            string strWhere = string.Empty;
            if (QcDateBegin != DateTime.MinValue) strWhere += string.Format(" AND A.QualityCheck_Date >= '{0}'", QcDateBegin.ToShortDateString());
            if (QcDateEnd != DateTime.MinValue) strWhere += string.Format(" AND A.QualityCheck_Date <= '{0}'", QcDateEnd.ToShortDateString());


            sbSql.Length = 0;
            // Quantity starts at zero and is filled by the UPDATE further down, after the pivoted
            // size columns exist.
            sbSql.AppendLine(" SELECT A.QualityCheckID, A.PreReceiptID, B.Goods_No, B.ColorID, B.Long, B.QCID " + checkSumField + ",CAST( 0 AS INT ) AS Quantity");
            sbSql.AppendLine(" INTO " + tempCheckTable);
            sbSql.AppendLine(" FROM QualityCheck A");
            sbSql.AppendLine("      INNER JOIN QualityCheckList B ON A.QualityCheckID = B.QualityCheckID");
            sbSql.AppendLine("      INNER JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_No AND B.Size = GS.Size");
            // Only QC records whose pre-receipt survived the pre-receipt filters are kept, so
            // those filters carry over to QC data.
            sbSql.AppendLine(" WHERE Exists( SELECT 1 FROM " + tempPreReceiptDataTable + " WHERE A.PreReceiptID = PreReceiptID ) " + strWhere);
            if (!string.IsNullOrEmpty(qcCodeFilterTable)) sbSql.AppendLine("   AND Exists( SELECT 1 FROM " + qcCodeFilterTable + " WHERE B.QCID = QCID)");

            sbSql.AppendLine(" GROUP BY A.QualityCheckID, A.PreReceiptID, B.Goods_No, B.ColorID, B.Long, B.QCID");

            sbSql.AppendLine();
            // The bad table reuses the pivot text with CheckQuantity swapped for BadQuantity.
            sbSql.AppendLine(" SELECT A.QualityCheckID, A.PreReceiptID, B.Goods_No, B.ColorID, B.Long, B.QCID " + checkSumField.Replace("CheckQuantity", "BadQuantity") + ",CAST( 0 AS INT ) AS Quantity");
            sbSql.AppendLine(" INTO " + tempBadTable);
            sbSql.AppendLine(" FROM QualityCheck A");
            sbSql.AppendLine("      INNER JOIN QualityCheckList B ON A.QualityCheckID = B.QualityCheckID");
            sbSql.AppendLine("      INNER JOIN vGoodsSize GS ON B.Goods_No = GS.Goods_No AND B.Size = GS.Size");
            sbSql.AppendLine(" WHERE Exists( SELECT 1 FROM " + tempPreReceiptDataTable + " WHERE A.PreReceiptID = PreReceiptID ) " + strWhere);
            if (!string.IsNullOrEmpty(qcCodeFilterTable)) sbSql.AppendLine("   AND Exists( SELECT 1 FROM " + qcCodeFilterTable + " WHERE B.QCID = QCID)");
            sbSql.AppendLine(" GROUP BY A.QualityCheckID, A.PreReceiptID, B.Goods_No, B.ColorID, B.Long, B.QCID");

            sbSql.AppendLine();
            // Example: S1=4, S2=0, S3=1 gives Quantity 5.
            sbSql.AppendLine(" UPDATE " + tempCheckTable + " SET Quantity = " + sumField);
            sbSql.AppendLine();
            sbSql.AppendLine(" UPDATE " + tempBadTable + " SET Quantity = " + sumField);
            sbSql.AppendLine();
            // Rows with a zero total are removed, so a QC line with no bad quantity leaves no row
            // in the bad table.
            sbSql.AppendLine(" DELETE FROM " + tempCheckTable + " WHERE ISNULL(Quantity,0) = 0");
            sbSql.AppendLine();
            sbSql.AppendLine(" DELETE FROM " + tempBadTable + " WHERE ISNULL(Quantity,0) = 0");

            // All statements go as one batch in the order written: both tables are created, their
            // totals are set, and then the zero rows are deleted.
            da.ExecuteNonQuery(sbSql.ToString());

           
        }

    }
}
