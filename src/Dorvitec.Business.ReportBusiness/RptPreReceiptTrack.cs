/*
 * Builds a pre-receipt tracking report in SQL Server. It compares the quantities on pre-receipt
 * bills (purchase, transfer-out and return sources) with the quantities later verified into
 * storage against the same PreReceiptID, goods, colour and length, and reports the difference.
 * Calculate is the public entry point. It first calls InitData, which opens one connection,
 * resolves the permission-filtered goods, supply, customer and warehouse filter tables, and reads
 * dates, the size flag and output columns from DsCondition. Calculate then opens a second
 * connection and chains temp tables: pre-receipt lines, verified lines, a merged main table, and a
 * grouped result that is paged into a DataSet. DsCondition and UserNo must be set before
 * Calculate, and both connections are closed in Calculate's finally block.
 */
using System;
using System.Text;
using System.Data;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 预收跟踪表
    /// </summary>
    public class RptPreReceiptTrack
    {
        #region - Field -

        /// <summary>
        /// Number of size columns S1..Sn. InitData sets it, and every generated query loops from 1
        /// to this value to list per-size columns.
        /// </summary>
        private int intSizeCount;

        /// <summary>
        /// Name of the goods filter table produced by Generic.GetGoodsFilterByRight. An EXISTS on
        /// ID is added to the pre-receipt queries only when the name is non-empty.
        /// </summary>
        private String goodsFilterTable;

        private String supplyFilterTable;

        private String customerFilterTable;

        private String warehouseFilterTable;

        /// <summary>
        /// DateTime.MinValue means no lower bound. Otherwise it adds an inclusive "&gt;=" condition
        /// on PreReceipt_Date.
        /// </summary>
        private DateTime DateBegin;

        /// <summary>
        /// DateTime.MinValue means no upper bound. Otherwise it adds an inclusive "&lt;=" condition
        /// on PreReceipt_Date.
        /// </summary>
        private DateTime DateEnd;

        /// <summary>
        /// True only when the OtherFilter row ShowSize has Data "1". It switches on per-size
        /// columns, per-size differences and the extra SizeClass table.
        /// </summary>
        private bool IsShowSize;

        /// <summary>
        /// Supplies the output column list (OutItem) that leads the final SELECT and the clause
        /// text (GroupItem) appended after its joins.
        /// </summary>
        private OutItemHelper outItemHelper;

        /// <summary>
        /// Connection opened in InitData for building the filter tables. It stays open after
        /// InitData succeeds and is closed only in Calculate's finally.
        /// </summary>
        private Dorvitec.DB.DataAccess daFilter;

        private DataSet _DsCondition;
        /// <summary>
        /// Must contain the tables OtherFilter and OutItem, because InitData indexes them without a
        /// Contains check. CustomerFilter, WarehouseFilter, SupplyFilter and GoodsFilter are
        /// optional; when one is missing, null is passed to its filter builder.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        private string _UserNo;
        /// <summary>
        /// Passed to each Generic.Get...FilterByRight call together with the matching condition
        /// table, or with null when that table is absent.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        #endregion

        #region - Method -

        /// <summary>
        /// Fills every field that Calculate and the query builders read, so it must run before any
        /// SQL is generated.
        /// </summary>
        private void InitData()
        {
            customerFilterTable = String.Empty;
            Dorvitec.DB.DataAccess da = new Dorvitec.DB.DataAccess();
            // The reference is kept so that Calculate can close this connection after the report
            // queries have finished.
            daFilter = da;
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            try
            {
            // Read here, before any loop over sizes runs.
            intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
            //创建表格
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // The returned name is stored as a table name and later indexed and queried by ID.
                customerFilterTable = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                customerFilterTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // The index on ID serves the later "EXISTS (SELECT 1 FROM filter WHERE ... = ID)"
            // subqueries. The same index statement is repeated for each of the four filter tables.
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", customerFilterTable));

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                warehouseFilterTable = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                warehouseFilterTable = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", warehouseFilterTable));

            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                supplyFilterTable = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                supplyFilterTable = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", supplyFilterTable));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", goodsFilterTable));

            // Resets to the "no bound" sentinel first, so a missing DateBegin row leaves the date
            // range open.
            DateBegin = DateTime.MinValue;
            DataRow[] drs;
            // OtherFilter rows are key/value pairs: the ID column names the option and the Data
            // column holds its value as text.
            drs = _DsCondition.Tables["OtherFilter"].Select(String.Format("ID = 'DateBegin'"));
            if (drs != null && drs.Length > 0)
                DateBegin = Convert.ToDateTime(drs[0]["Data"].ToString());
            DateEnd = DateTime.MinValue;
            drs = _DsCondition.Tables["OtherFilter"].Select(String.Format("ID = 'DateEnd'"));
            if (drs != null && drs.Length > 0)
                DateEnd = Convert.ToDateTime(drs[0]["Data"].ToString());
            // IsShowSize is not reset before this lookup, so without a ShowSize row it keeps its
            // current value, which is false on a fresh instance.
            drs = _DsCondition.Tables["OtherFilter"].Select(String.Format("ID = 'ShowSize'"));
            if (drs != null && drs.Length > 0)
                IsShowSize = (drs[0]["Data"].ToString() == "1" ? true : false);

            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            }
            catch
            {
                // InitData runs before Calculate's try block, so this connection must be closed
                // here if initialisation fails. The original exception is then rethrown unchanged.
                da.Close();
                throw;
            }
        }

        /// <summary>
        /// 计算
        /// </summary>
        public DataSet Calculate()
        {
            DataSet dsRet = null;

            // Must come first: intSizeCount, the filter tables, the dates and IsShowSize are all
            // set inside InitData.
            InitData();

            // A second connection, separate from daFilter, runs every report query below.
            Dorvitec.DB.DataAccess da = new Dorvitec.DB.DataAccess();

            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            try
            {
            StringBuilder sb = new StringBuilder();

            String goodsWarehouse = Generic.GetTmpTableName();

            sb.Length = 0;
            //尺码差异字段
            //	,SUM(ISNULL([预收数$S1],0)) - SUM(ISNULL([验收数$S1],0)) As [差异数$S1] ......
            String strSunSizeField;
            String strSizeField;
            String strPSizeField;
            String strPSizeCount;
            {
                sb.Length = 0;
                // Example with intSizeCount = 2: ",SUM(ISNULL([预收数$S1],0)) -
                // SUM(ISNULL([验收数$S1],0)) As [差异数$S1]" followed by the same expression for S2.
                // This text is used only when IsShowSize is true.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    String strI = i.ToString();
                    sb.AppendFormat(",SUM(ISNULL([预收数$S{0}],0)) - SUM(ISNULL([验收数$S{0}],0)) As [差异数$S{0}]", strI);
                }
                strSunSizeField = sb.ToString();
            }


            // Order matters here. The verification table keeps only PreReceiptIDs that already
            // appear in the grouped pre-receipt table, so the pre-receipt table must be built
            // first.
            String tmpPreReceipt = GetPreReceiptDataTable(da);
            String tmpVerifyStorage = GetVerifyStorageDataTable(da, tmpPreReceipt);
            //=========================================================================================
            //	虚表
            //=========================================================================================
            //单据名称		VARCHAR(50)
            //单位方			VARCHAR(50)
            //PreReceiptID	VARCHAR(50)
            //OriginalID	VARCHAR(50)	--原始单据ID,如果是调拨单(此处设计有点败笔)
            //Purchase_ID	VARCHAR(50)	--采购单号
            //预收日期		DateTime
            //Goods_No		VARCHAR(50)
            //ColorID		VARCHAR(50)
            //Long			VARCHAR(50)
            //预收数$合计	INT
            //预收数$S1		INT
            //预收数$S2		INT
            //预收数$S3		INT
            //...			INT
            //验收数$合计	INT
            //验收数$S1		INT
            //验收数$S2		INT
            //验收数$S3		INT
            //...			INT
            String tmpMain = Generic.GetTmpTableName();
            String strSizeField2;
            if (IsShowSize)
                strSizeField2 = "," + SizeField.GetSizeField(intSizeCount, String.Empty, "预收数$");
            else
                strSizeField2 = String.Empty;
            String strSizeFieldZero;
            // The verified-quantity size columns are seeded as zeros, so that pre-receipt rows add
            // nothing to the verified sums.
            if (IsShowSize)
                strSizeFieldZero = "," + SizeField.GetSizeFieldWithZero(intSizeCount, "验收数$");
            else
                strSizeFieldZero = String.Empty;
            sb.Length = 0;
            sb.AppendLine(" SELECT BillName, OutItem, OutItemName, PreReceiptID, OriginalID, ");
            sb.AppendLine("        Purchase_ID, PreReceipt_Date, Goods_No, ColorID, Long ");
            sb.AppendLine("        " + strSizeField2 + ", Quantity As 预收数$合计");
            // 验收数$合计 is created as an INT zero, so that the SELECT INTO gives it a type that the
            // verification INSERT below can fill.
            sb.AppendLine("        " + strSizeFieldZero + ", CAST(0 AS INT) AS 验收数$合计");
            sb.AppendLine(" INTO " + tmpMain);
            sb.AppendLine(" FROM " + tmpPreReceipt);

            // This SELECT INTO creates tmpMain with its column types, so it must run before the
            // INSERT that appends the verification rows.
            da.ExecuteNonQuery(sb.ToString());
            String strSizeField2S;
            strSizeField2S = String.Empty;
            if (IsShowSize)
                strSizeField2S = "," + SizeField.GetSizeFieldForInsert(intSizeCount, "验收数$");
            String strField2S;
            strField2S = String.Empty;
            if (IsShowSize)
                strField2S = "," + SizeField.GetSizeFieldForInsert(intSizeCount, "预收数$");
            String strMainField;
            strMainField = String.Empty;
            if (IsShowSize)
                strMainField = "," + SizeField.GetSizeFieldForInsert(intSizeCount, "A.");
            String strSizeFieldB;
            strSizeFieldB = String.Empty;
            if (IsShowSize)
                strSizeFieldB = "," + SizeField.GetSizeFieldWithZero(intSizeCount, "预收数$");

            // Appends the verification rows with their quantities in the 验收数$ columns and zeros in
            // the 预收数$ columns. Grouping can then add both kinds of row into the same output line.
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO " + tmpMain + "( BillName, OutItem, OutItemName, PreReceiptID, OriginalID, Purchase_ID, PreReceipt_Date, Goods_No, ColorID, Long");
            sb.AppendLine("             " + strSizeField2S + ", 验收数$合计");
            sb.AppendLine("             " + strField2S + ", 预收数$合计)");
            sb.AppendLine(" SELECT ISNULL(B.BillName,''), ISNULL(B.OutItem,''), ISNULL(B.OutItemName,''), ISNULL(A.PreReceiptID,''), ");
            sb.AppendLine("        ISNULL(B.OriginalID,''), ISNULL(B.Purchase_ID,''), B.PreReceipt_Date,");
            sb.AppendLine("        A.Goods_No, A.ColorID, A.Long" + strMainField + ", A.Quantity");
            sb.AppendLine("        " + strSizeFieldB + ", CAST(0 AS INT) AS 预收数$合计");
            sb.AppendLine(" FROM " + tmpVerifyStorage + " A ");
            // With a LEFT JOIN, a verified line that has no pre-receipt line with the same ID,
            // goods, colour and length is still kept. Its bill columns become '' and its
            // PreReceipt_Date is NULL.
            sb.AppendLine("      LEFT JOIN " + tmpPreReceipt + " B ON A.PreReceiptID = B.PreReceiptID AND A.Goods_No = B.Goods_No");
            sb.AppendLine("       AND A.ColorID = B.ColorID AND A.Long = B.Long");

            da.ExecuteNonQuery(sb.ToString());
            //===============================================================================
            //生成显示表
            //===============================================================================
            String strOutItem = outItemHelper.OutItem.Trim();
            // OutItem starts the SELECT list, so a leading comma is stripped. For example,
            // ",OutItem,Goods_No" becomes "OutItem,Goods_No".
            if (!String.IsNullOrEmpty(strOutItem))
            {
                if (strOutItem.StartsWith(","))
                {
                    strOutItem = strOutItem.Substring(1);
                }
            }
            strSizeField = String.Empty;
            strPSizeField = String.Empty;
            strPSizeCount = String.Empty;
            if (IsShowSize)
            {
                strSizeField = ", " + SizeField.GetSizeSinglSumField(intSizeCount, "预收数$", "预收数$");
                strPSizeField = ", " + SizeField.GetSizeSinglSumField(intSizeCount, "验收数$", "验收数$");
                // The per-size difference columns built at the top are added only in size mode.
                // Without size mode, only the total columns are emitted.
                strPSizeCount = strSunSizeField;
            }

            String tmpGoods = Generic.GetTmpTableName();
            // The distinct goods list is needed only to fetch the size headings for the SizeClass
            // table.
            if (IsShowSize)
            {
                sb.Length = 0;
                sb.AppendLine(" SELECT DISTINCT Goods_No AS ID");
                sb.AppendLine(" INTO " + tmpGoods);
                sb.AppendLine(" FROM " + tmpMain);
                da.ExecuteNonQuery(sb.ToString());
            }
            String tmpRet = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" SELECT " + strOutItem);
            sb.AppendLine("        " + strSizeField + ", SUM(ISNULL(预收数$合计,0)) As 预收数$合计");
            sb.AppendLine("        " + strPSizeField + ", SUM(ISNULL(验收数$合计,0)) As 验收数$合计");
            // Worked example: pre-receipt total 10 and verified total 7 for one group give 差异数$合计
            // = 10 - 7 = 3. A negative value means more was verified than pre-received.
            sb.AppendLine("        " + strPSizeCount + ", SUM(ISNULL(预收数$合计,0)) - SUM(ISNULL(验收数$合计,0)) As 差异数$合计");
            sb.AppendLine(" INTO " + tmpRet);
            sb.AppendLine(" FROM " + tmpMain + " A ");
            // The INNER JOIN to Goods drops any merged row whose Goods_No has no Goods record. The
            // LEFT JOIN to vGoodsColor keeps rows with no colour match.
            sb.AppendLine("       INNER JOIN Goods ON A.Goods_No = Goods.Goods_No");
            sb.AppendLine("       LEFT  JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
            // GroupItem is appended verbatim after the joins. The SUM columns above need a GROUP
            // BY over the non-aggregated OutItem columns for the statement to be valid.
            sb.AppendLine(outItemHelper.GroupItem);

            da.ExecuteNonQuery(sb.ToString());

            dsRet = Generic.BuildPageDataTable(da, tmpRet);

            if (IsShowSize)
            {
                // Size headings for the goods in the result. They are copied into dsRet under the
                // name SizeClass.
                DataTable dtt = Generic.GetSizeTable(da, tmpGoods);
                dtt.TableName = "SizeClass";
                dsRet.Tables.Add(dtt.Copy());
            }
            return dsRet;
            }
            finally
            {
                // Both connections are closed whether the queries succeed or throw, including
                // daFilter, which InitData left open.
                da.Close();
                daFilter.Close();
            }
        }

        /// <summary>
        /// Collects the pre-receipt lines from three bill sources into one temp table, then groups
        /// identical lines and returns the grouped table's name. The caller passes this name to
        /// GetVerifyStorageDataTable.
        /// </summary>
        private String GetPreReceiptDataTable(Dorvitec.DB.DataAccess da)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbSizeField = new StringBuilder();
            StringBuilder sbQuantity = new StringBuilder();
            StringBuilder sbSizeSel = new StringBuilder();

            String tmpPreReceipt = Generic.GetTmpTableName();
            //本地变量
            //=========================================================================================
            //S1	INT		Not Null
            //S2	INT		Not Null
            //S3	INT		Not Null
            //...	INT		Not Null
            //数量$S1,数量$S2,数量$S3,...
            //尺码字段
            //	ISNULL(A.S1,0) As 数量$S1, Sum(ISNULL(A.S1,0)) As 数量$S1, ISNULL(A.S2,0) As 数量$S2,...
            //尺码字段和
            //	0 + ISNULL(A.S1,0) + ISNULL(A.S2,0) + ISNULL(A.S3,0)......
            //=========================================================================================
            sb.Length = 0;
            // Each pass builds four fragments for size i: the bare column list ",S1,..." for the
            // INSERTs, the "+ISNULL(Si,0)" terms for the line total, the NULL-to-zero select
            // columns, and the SUM columns for grouping.
            for (int i = 1; i <= intSizeCount; i++)
            {
                String strI = i.ToString();
                //S1,S2,S3...
                sb.AppendFormat(",S{0}", strI);
                //0 + ISNULL(A.S1,0) + ISNULL(A.S2,0) + ISNULL(A.S3,0)
                sbQuantity.AppendFormat("+ISNULL(S{0},0)", strI);
                //ISNULL(S1,0) As S1, ISNULL(S2,0) As S2
                sbSizeField.AppendFormat(",ISNULL(S{0},0) As S{0}", strI);
                //SUM(ISNULL(S1,0)) AS S1
                sbSizeSel.AppendFormat(",SUM(ISNULL(S{0},0)) AS S{0}", strI);
            }
            String strSunSizeField = sbSizeField.ToString();
            String strSizeField = sb.ToString();
            String strSizeSel = sbSizeSel.ToString();

            // The leading 0 keeps the expression valid when intSizeCount is 0. Example with three
            // sizes where S1=2, S2=NULL and S3=5: (0+2+0+5) gives Quantity 7.
            String strQuantity = String.Format(", (0{0}) As Quantity", sbQuantity.ToString());
            String strDateCondition = String.Empty;
            // Date strings come from ToShortDateString, so their format follows the current
            // culture's short date pattern.
            if (DateBegin != DateTime.MinValue)
                strDateCondition += String.Format(" AND A.PreReceipt_Date >= '{0}'", DateBegin.ToShortDateString());
            if (DateEnd != DateTime.MinValue)
                strDateCondition += String.Format(" AND A.PreReceipt_Date <= '{0}'", DateEnd.ToShortDateString());
            //=========================================================================================
            //	虚表(采购入库-预收入库)
            //=========================================================================================
            //单据名称		VARCHAR(20)
            //OutItem		VARCHAR(50)
            //OutItemName	VARCHAR(50)
            //PreReceiptID	VARCHAR(50)
            //OriginalID	VARCHAR(50)	--原始预收入库通知ID
            //PurchaseID	VARCHAR(50)
            //预收日期		DateTime
            //Goods_No		VARCHAR(50)
            //ColorID		VARCHAR(50)
            //Long			VARCHAR(50)
            //S1			INT
            //S2			INT
            //S3			INT
            //~~~
            //Quantity		INT
            //=========================================================================================
            //生成采购表
            //=========================================================================================
            sb.Length = 0;
            // This first statement is a SELECT INTO, so it fixes the column types of
            // tmpPreReceipt. The CASTs size BillName, OutItem and OutItemName for the later
            // INSERTs. It covers purchase-sourced lines, reached through PreReceiptNotify and
            // Purchase, and uses the supplier as OutItem.
            sb.AppendLine(" SELECT CAST('采购单' AS VARCHAR(40)) As BillName, CAST(A.Supply_No AS VARCHAR(50)) As OutItem, ");
            sb.AppendLine("        CAST(S.Supply_Abv AS VARCHAR(50)) As OutItemName, A.PreReceiptID, A.PreReceiptNotifyID As OriginalID,");
            sb.AppendLine("        P.Purchase_ID, A.PreReceipt_Date, B.Goods_No, C.ColorID, C.Long " + strSunSizeField + strQuantity);
            sb.AppendLine(" INTO " + tmpPreReceipt);
            sb.AppendLine(" FROM PreReceipt A");
            sb.AppendLine("      INNER JOIN PreReceiptGoods B ON A.PreReceiptID = B.PreReceiptID");
            sb.AppendLine("      INNER JOIN PreReceiptDetail C ON B.PreReceiptGoodsID = C.PreReceiptGoodsID");
            sb.AppendLine("      INNER JOIN PreReceiptNotify D ON A.PreReceiptNotifyID = D.PreReceiptNotifyID");
            sb.AppendLine("      INNER JOIN Purchase P ON P.Purchase_ID = D.Purchase_ID");
            sb.AppendLine("      INNER JOIN Supply S ON A.Supply_No = S.Supply_No");
            // "WHERE 1 = 1" lets strDateCondition and the optional filters all start with AND.
            sb.AppendLine(" WHERE 1 = 1 " + strDateCondition);
            if (!String.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine("   AND Exists( SELECT 1 FROM " + goodsFilterTable + " WHERE B.Goods_No = ID )");
            if (!String.IsNullOrEmpty(supplyFilterTable))
                sb.AppendLine("   AND Exists( SELECT 1 FROM " + supplyFilterTable + " WHERE A.Supply_No = ID )");
            sb.AppendLine();
            //=========================================================================================
            //生成调拨表
            //=========================================================================================
            sb.AppendLine(" INSERT INTO " + tmpPreReceipt + "( BillName, OutItem, OutItemName, PreReceiptID, OriginalID, Purchase_ID, PreReceipt_Date, ");
            // The later INSERTs list their columns explicitly, using the bare ",S1,S2..." list, in
            // the same order as the first SELECT.
            sb.AppendLine("             Goods_No, ColorID, Long" + strSizeField + " , Quantity)");
            // Transfer-out lines use the source warehouse as OutItem and DealereturnID as
            // OriginalID. Purchase_ID is ''.
            sb.AppendLine(" SELECT CAST('调出单' AS VARCHAR(40)) As BillName, CAST(A.FmWarehouse_No AS VARCHAR(50)) As OutItem,");
            sb.AppendLine("        CAST(W.Warehouse_Na AS VARCHAR(50)) As OutItemName, A.PreReceiptID, A.DealereturnID As OriginalID,");
            sb.AppendLine("        CAST('' AS VARCHAR(10)) AS Purchase_ID, A.PreReceipt_Date, B.Goods_No, C.ColorID, C.Long " + strSunSizeField + strQuantity);
            sb.AppendLine(" FROM PreReceipt A");
            sb.AppendLine("      INNER JOIN PreReceiptGoods B ON A.PreReceiptID = B.PreReceiptID");
            sb.AppendLine("      INNER JOIN PreReceiptDetail C ON B.PreReceiptGoodsID = C.PreReceiptGoodsID");
            sb.AppendLine("      INNER JOIN Delivery D ON A.DeliveryID = D.DeliveryID");
            sb.AppendLine("      INNER JOIN Warehouse W ON A.FmWarehouse_No = W.Warehouse_No");
            // Only Delivery rows whose Type is 3 are included. The warehouse filter, not the
            // supply filter, applies to this source.
            sb.AppendLine(" WHERE D.[Type] = 3 " + strDateCondition);
            if (!String.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine("   AND Exists( SELECT 1 FROM " + goodsFilterTable + " WHERE B.Goods_No = ID )");
            if (!String.IsNullOrEmpty(warehouseFilterTable))
                sb.AppendLine("   AND Exists( SELECT 1 FROM " + warehouseFilterTable + " WHERE A.FmWarehouse_No = ID )");
            sb.AppendLine();
            //=========================================================================================
            //生成退货表
            //=========================================================================================
            sb.AppendLine(" INSERT INTO " + tmpPreReceipt + "( BillName, OutItem, OutItemName, PreReceiptID, OriginalID, Purchase_ID, PreReceipt_Date, ");
            sb.AppendLine("             Goods_No, ColorID, Long" + strSizeField + ", Quantity )");
            // Return lines use the customer as OutItem, with the customer filter applied.
            sb.AppendLine(" SELECT CAST('退货单' AS VARCHAR(40)) As BillName, CAST(A.Customer_ID AS VARCHAR(50)) As OutItem,");
            sb.AppendLine("        CAST(Cust.Abbrev AS VARCHAR(50)) As OutItemName, A.PreReceiptID, A.PreReceiptNotifyID As OriginalID, ");
            sb.AppendLine("        CAST('' AS VARCHAR(10)) AS Purchase_ID, A.PreReceipt_Date, B.Goods_No, C.ColorID, C.Long " + strSunSizeField + strQuantity);
            sb.AppendLine(" FROM PreReceipt A");
            sb.AppendLine("      INNER JOIN PreReceiptGoods B ON A.PreReceiptID = B.PreReceiptID");
            sb.AppendLine("      INNER JOIN PreReceiptDetail C ON B.PreReceiptGoodsID = C.PreReceiptGoodsID");
            sb.AppendLine("      INNER JOIN Dealereturn D ON A.DealereturnID = D.DealereturnID");
            sb.AppendLine("      INNER JOIN Customer Cust ON A.Customer_ID = Cust.Customer_ID");
            // Only Dealereturn rows whose Type is 1 are included.
            sb.AppendLine(" WHERE D.[Type] = 1 " + strDateCondition);
            if (!String.IsNullOrEmpty(goodsFilterTable))
                sb.AppendLine("   AND Exists( SELECT 1 FROM " + goodsFilterTable + " WHERE B.Goods_No = ID )");
            if (!String.IsNullOrEmpty(customerFilterTable))
                sb.AppendLine("   AND Exists( SELECT 1 FROM " + customerFilterTable + " WHERE A.Customer_ID = ID )");
            
            // All three statements run in one batch, so the SELECT INTO precedes both INSERTs.
            da.ExecuteNonQuery(sb.ToString());
            //===============================================================================
            //按单号分组汇总
            //===============================================================================
            String tmpRet = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT BillName, OutItem, OutItemName, PreReceiptID, OriginalID, Purchase_ID, PreReceipt_Date, Goods_No, ColorID, Long ");
            sb.AppendLine("        " + strSizeSel + ", SUM(Quantity) As Quantity");
            sb.AppendLine(" INTO " + tmpRet);
            sb.AppendLine(" FROM " + tmpPreReceipt);
            // Rows with identical descriptive columns are merged by summing sizes and Quantity.
            // This gives one line per bill, goods, colour and length.
            sb.AppendLine(" GROUP BY BillName, OutItem, OutItemName, PreReceiptID, OriginalID, Purchase_ID, PreReceipt_Date, Goods_No, ColorID, Long");

            da.ExecuteNonQuery(sb.ToString());
            return tmpRet;
        }

        /// <summary>
        /// Sums verified quantities per PreReceiptID, goods, colour and length, restricted to
        /// PreReceiptIDs present in tempPreReceiptDataTable. Returns the new temp table's name.
        /// </summary>
        private String GetVerifyStorageDataTable(Dorvitec.DB.DataAccess da, String tempPreReceiptDataTable)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbQuantity = new StringBuilder();
            String tmpVerifyStorage = Generic.GetTmpTableName();
            //本地变量
            //=========================================================================================
            //S1	INT		Not Null
            //S2	INT		Not Null
            //S3	INT		Not Null
            //...	INT		Not Null
            //尺码字段
            //	SUM(ISNULL(S1,0)) AS S1, SUM(ISNULL(S2,0)) AS S2,...
            //尺码字段和
            //	0 + ISNULL(S1,0) + ISNULL(S2,0) + ISNULL(S3,0)......
            //=========================================================================================
            String strSizeField;
            String strQuantity;
            sb.Length = 0;
            for (int i = 1; i <= intSizeCount; i++)
            {
                String strI = i.ToString();
                //SUM(ISNULL(S1,0)) AS S1, SUM(ISNULL(S2,0)) AS S2
                sb.AppendFormat(",SUM(ISNULL(S{0},0)) AS S{0}", strI);

                //0 + ISNULL(S1,0) + ISNULL(S2,0) + ISNULL(S3,0)
                sbQuantity.AppendFormat("+ISNULL(S{0},0)", strI);
            }
            strSizeField = sb.ToString();
            // The line total is summed across grouped detail rows. With a leading 0, it is 0 when
            // there are no size columns.
            strQuantity = String.Format(", SUM(0{0}) As Quantity", sbQuantity.ToString());
            //=========================================================================================
            //虚表(验收入库)
            //=========================================================================================
            //PreReceiptID	VARCHAR(50)
            //Goods_No		VARCHAR(50)
            //ColorID		VARCHAR(50)
            //Long			VARCHAR(50)
            //S1			INT
            //S2			INT
            //S3			INT
            //...			INT
            //Quantity		INT
            //=========================================================================================
            //生成验收表
            //=========================================================================================
            sb.Length = 0;
            sb.AppendLine(" SELECT A.PreReceiptID, B.Goods_No, C.ColorID, C.Long " + strSizeField + strQuantity);
            sb.AppendLine(" INTO " + tmpVerifyStorage);
            sb.AppendLine(" FROM VerifyStorage A");
            sb.AppendLine("      INNER JOIN VerifyStorageGoods B ON A.VerifyStorageID = B.VerifyStorageID");
            sb.AppendLine("      INNER JOIN VerifyStorageDetail C ON B.VerifyStorageGoodsID = C.VerifyStorageGoodsID");
            // Only verifications whose PreReceiptID occurs in the pre-receipt table are kept.
            // Goods, colour and length are not checked here, so unmatched lines later surface
            // through the LEFT JOIN in Calculate.
            sb.AppendLine(" WHERE Exists( SELECT 1 FROM " + tempPreReceiptDataTable + " WHERE A.PreReceiptID = PreReceiptID )");
            sb.AppendLine(" GROUP BY A.PreReceiptID, B.Goods_No, C.ColorID, C.Long");

            da.ExecuteNonQuery(sb.ToString());
            return tmpVerifyStorage;
        }

        #endregion

    }
}
