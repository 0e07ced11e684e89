/*
 * Builds a purchase-versus-receipt difference report for each supplier, goods, color and Long
 * value, with quantities per size. Calculate opens one manually managed connection and resolves
 * rights-filtered goods and supplier tables and display options from the DsCondition tables. It
 * then creates a working table and fills it through six separate aggregated inserts (purchase
 * orders, arrival notices, supplier receipts, purchase returns and two channel document types);
 * each insert writes its own column group and, where it applies, signed 净收货 columns. GetResultData
 * sums those rows into a destination table, either with sizes as columns or, when IsVertical is
 * set, one row per size, and returns it with a SizeClass table. GetSecondDetail separately lists
 * the posted documents behind one report key, and every query is assembled in the shared sb
 * builder.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
 
 
namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 采购差异分析表（自产码）
    /// </summary>
    public class RptPurchaseDiffProduce
    {
        /// <summary>
        /// Shared by every query builder; each one sets Length to 0 before appending, so text from
        /// the previous statement never leaks into the next, and one instance cannot build two
        /// statements at once.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
 
        /// <summary>
        /// Write-only condition set read by InitData: GoodsFilter, SupplyFilter and OtherFilter are
        /// optional, but an OutItem table is read unconditionally, so this must be assigned before
        /// Calculate.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// Passed to every rights-filter helper; stays "" when never assigned.
        /// </summary>
        private string _UserNo = "";
        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// Hold the table names returned by the rights helpers; the queries index them and test
        /// membership with Exists(select 1 from name where ID=...).
        /// </summary>
        private string dtSupplyFilter = "";
        private string dtGoodsFilter = "";
        /// <summary>
        /// Read from the OtherFilter row whose ID is 'IsVertical'; chooses between size-as-columns
        /// output and one-row-per-size output in GetResultData.
        /// </summary>
        private bool IsVertical = false;
        /// <summary>
        /// Created in InitData, or in GetSecondDetail when that runs first; ManualConnection with
        /// one opened connection means every statement of a run goes through the same connection.
        /// </summary>
        private DataAccess da;
        /// <summary>
        /// Name fixed when the instance is created; CreateTempTable creates the working table under
        /// it and every Get step inserts into it.
        /// </summary>
        string tbTempResult = Generic.GetTmpTableName();
        OutItemHelper outItemHelper;
        /// <summary>
        /// Number of size columns; every per-size loop runs from 1 to this value and builds column
        /// names ending in S1 up to Sn.
        /// </summary>
        Int32 intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
 
        /// <summary>
        /// Must run before any report query: opens the connection, resolves the goods and supplier
        /// filter tables, indexes them on ID, reads IsVertical and builds the output-item helper
        /// from the OutItem table.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            //打开数据库连接
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // Without a GoodsFilter table the helper still runs with null, so only the user's
            // rights decide the goods list; the supplier branch below works the same way.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                dtGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                dtGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Gives the Exists lookups on ID in every insert an index; the index is named [ID] on
            // each filter table.
            this.da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtGoodsFilter));
            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                dtSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                dtSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            this.da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtSupplyFilter));
            // IsVertical stays false when there is no OtherFilter table or it has no 'IsVertical'
            // row.
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
                DataRow[] rows = dtOtherFilter.Select("ID = 'IsVertical'");
                if (rows.Length > 0)
                {
                    IsVertical = DataConvert.ToBool(rows[0]["Data"].ToString());
                }
            }
            //处理输出项目
            this.outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        /// <summary>
        /// 统计入口
        /// </summary>
        public DataSet Calculate()
        {
            //初始化数据
            this.InitData();
            return this.pssOpenData();
        }
 
        /// <summary>
        /// Runs the steps in a fixed order: the working table must exist before the six inserts,
        /// and all inserts must finish before GetResultData aggregates them. Each insert adds its
        /// own rows, so one supplier, goods, color and Long key can have up to six rows whose other
        /// column groups are NULL; the final SUM and ISNULL expressions merge them.
        /// </summary>
        private DataSet pssOpenData()
        {
            sb = new StringBuilder();
            //建立临时表
            CreateTempTable(this.tbTempResult);
            //采购
            GetPurchase(this.tbTempResult);
            //到货通知
            GetArrivalBy1(this.tbTempResult);
            //厂家来货
            GetPuReceiptBy1Posted(this.tbTempResult);
            //采购退货
            GetPuReturn(this.tbTempResult);
            //渠道采购收货
            GetCustPuReceive(this.tbTempResult);
            //渠道采购退货
            GetCustPuReturn(this.tbTempResult);
            //得到结果
            DataSet rsResult =  GetResultData(this.tbTempResult);
 
            //尺码组表
                DataTable dtSize = Generic.GetSizeTable(da, dtGoodsFilter);
 
                // A DataTable can belong to only one DataSet, so it is detached from any set the
                // helper returned before being added to the result under the name SizeClass.
                if (dtSize.DataSet != null) dtSize.DataSet.Tables.Remove(dtSize);
                dtSize.TableName = "SizeClass";
                rsResult.Tables.Add(dtSize);
            // Marks every row unchanged, so the caller receives the result without pending
            // added-row states.
            rsResult.AcceptChanges();
            return rsResult;
        }
 
        /// <summary>
        /// 创建临时表
        /// </summary>
        private void CreateTempTable(string tbTempResult)
        {
            this.sb.Length = 0;
            this.sb.AppendLine("create table " + tbTempResult);
            this.sb.AppendLine("(");
            this.sb.AppendLine("Supply_No varchar(20)");
            this.sb.AppendLine(",Goods_No varchar(20)");
            this.sb.AppendLine(",ColorID varchar(20)");
            this.sb.AppendLine(",Long varchar(20)");
            // Each group gets per-size columns named with its prefix, which later code reads as
            // 采购$S1, 采购$S2 and so on, plus a total 数量 and, except for 到货通知, a 结算额 amount.
            this.sb.AppendLine("," + SizeField.GetSizeCreateField(this.intSizeCount, "采购$"));
            this.sb.AppendLine(",采购$数量 int ,采购$结算额 numeric(18,2)  ");
            this.sb.AppendLine("," + SizeField.GetSizeCreateField(this.intSizeCount, "到货通知$"));
            this.sb.AppendLine(",到货通知$数量 int ");
            this.sb.AppendLine("," + SizeField.GetSizeCreateField(this.intSizeCount, "厂家来货$"));
            this.sb.AppendLine(",厂家来货$数量 int ,厂家来货$结算额 numeric(18,2)  ");
            this.sb.AppendLine("," + SizeField.GetSizeCreateField(this.intSizeCount, "采购退货$"));
            this.sb.AppendLine(",采购退货$数量 int ,采购退货$结算额 numeric(18,2)  ");
            // 净收货 is net receipts: the supplier-receipt and channel-receipt steps add positive
            // values into it, and both return steps add negated values.
            this.sb.AppendLine("," + SizeField.GetSizeCreateField(this.intSizeCount, "净收货$"));
            this.sb.AppendLine(",净收货$数量 int ,净收货$结算额 numeric(18,2)  ");
            this.sb.AppendLine("," + SizeField.GetSizeCreateField(this.intSizeCount, "渠道采购收货$"));
            this.sb.AppendLine(",渠道采购收货$数量 int ,渠道采购收货$结算额 numeric(18,2) ");
            this.sb.AppendLine("," + SizeField.GetSizeCreateField(this.intSizeCount, "渠道采购退货$"));
            this.sb.AppendLine(",渠道采购退货$数量 int ,渠道采购退货$结算额 numeric(18,2) ");
            this.sb.AppendLine(")");
            // The inserts all name their target columns explicitly, so the column order here does
            // not affect them.
            this.da.ExecuteNonQuery(this.sb.ToString());
        }
 
        /// <summary>
        /// Posted purchase orders whose supplier and goods appear in the filter tables; per-size
        /// sums, the total quantity and a settlement amount go into the 采购 columns.
        /// </summary>
        private void GetPurchase(string tbTempResult)
        {
            this.sb.Length = 0;
            this.sb.AppendLine("insert into " + tbTempResult);
            this.sb.AppendLine("(Supply_No,Goods_No,ColorID,Long");
            this.sb.AppendLine("," + SizeField.GetSizeFieldForInsert(this.intSizeCount, "采购$"));
            this.sb.AppendLine(",采购$数量, 采购$结算额)");
            this.sb.AppendLine("select a.Supply_No,b.Goods_No,c.ColorID,c.Long");
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            this.sb.AppendLine("," + SizeField.GetSizeSumField(this.intSizeCount, "c."));
            // The amount multiplies the size expression by PurchaseGoods.Price, where the other
            // steps use UnitPrice, and relies on the numeric(18,2) column to round on insert.
            this.sb.AppendFormat(",sum({0}*b.Price) \n", SizeField.GetSizeAddField(this.intSizeCount, "c."));
            this.sb.AppendLine("from Purchase a");
            this.sb.AppendLine("inner join PurchaseGoods b on a.Purchase_ID=b.Purchase_ID");
            this.sb.AppendLine("inner join PurchaseDetail c on b.PurchaseGoodsID=c.PurchaseGoodsID");
            this.sb.AppendLine("where a.Posted=1");
            this.sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Supply_No) \n", this.dtSupplyFilter);
            this.sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", this.dtGoodsFilter);
            this.sb.AppendLine("group by a.Supply_No,b.Goods_No,b.Deliver_Date,c.ColorID,c.Long");
            this.da.ExecuteNonQuery(sb.ToString());
        }
 
        /// <summary>
        /// Posted arrival notices of Type 1 or 2; only quantities are written, because the 到货通知
        /// group has no amount column.
        /// </summary>
        private void GetArrivalBy1(string tbTempResult)
        {
 
            this.sb.Length = 0;
            this.sb.AppendLine("insert into " + tbTempResult);
            this.sb.AppendLine("(Supply_No,Goods_No,ColorID,Long");
            this.sb.AppendLine("," + SizeField.GetSizeFieldForInsert(this.intSizeCount, "到货通知$"));
            this.sb.AppendLine(",到货通知$数量)");
            this.sb.AppendLine("select a.Supply_No,b.Goods_No,c.ColorID,c.Long");
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            this.sb.AppendLine("," + SizeField.GetSizeSumField(this.intSizeCount, "c."));
            this.sb.AppendLine("from Arrival a");
            this.sb.AppendLine("inner join ArrivalGoods b on a.ArrivalID=b.ArrivalID");
            this.sb.AppendLine("inner join ArrivalDetail c on b.ArrivalGoodsID=c.ArrivalGoodsID");
            this.sb.AppendLine("where a.Posted=1 and Type in (1,2)");
            this.sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", this.dtGoodsFilter);
            this.sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Supply_No) \n", this.dtSupplyFilter);
            this.sb.AppendLine("group by a.Supply_No,b.Goods_No,c.ColorID,c.Long");
            this.da.ExecuteNonQuery(this.sb.ToString());
        }
 
        /// <summary>
        /// Posted supplier receipts of Type 1, also limited to warehouses the user may see; the
        /// same quantities and amounts are written twice, once into 厂家来货 and once into 净收货.
        /// </summary>
        private void GetPuReceiptBy1Posted(string tbTempResult)
        {
            // The warehouse filter gets no condition table, so only the user's rights restrict it,
            // and it is indexed on ID like the other filters.
            string dtWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, this._UserNo);
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtWarehouseFilter));
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Supply_No,Goods_No,ColorID,Long");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(this.intSizeCount, "厂家来货$"));
            sb.AppendLine(",厂家来货$数量, 厂家来货$结算额");
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(this.intSizeCount, "净收货$"));
            sb.AppendLine(",净收货$数量, 净收货$结算额)");
            sb.AppendLine("select a.Supply_No,b.Goods_No,c.ColorID,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(this.intSizeCount, "c."));
            sb.AppendFormat(",Convert(numeric(18,2),sum({0}*b.UnitPrice)) \n", SizeField.GetSizeAddField(this.intSizeCount, "c."));
            // Second copy of the same aggregates, lined up with the 净收货 part of the column list.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(this.intSizeCount, "c."));
            sb.AppendFormat(",Convert(numeric(18,2),sum({0}*b.UnitPrice)) \n", SizeField.GetSizeAddField(this.intSizeCount, "c."));
            sb.AppendLine("from PuReceipt a ");
            sb.AppendLine("inner join PuReceiptGoods b ON a.PuReceiptID=b.PuReceiptID");
            sb.AppendLine("inner join PuReceiptDetail c on b.PuReceiptGoodsID=c.PuReceiptGoodsID");
            sb.AppendLine("where Type=1 and a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", this.dtGoodsFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Supply_No) \n", this.dtSupplyFilter);
            sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Warehouse_No) \n", dtWarehouseFilter);
            sb.AppendLine("group by a.Supply_No,b.Goods_No,c.ColorID,c.Long");
 
            this.da.ExecuteNonQuery(sb.ToString());
        }
 
        /// <summary>
        /// Posted purchase returns: the 采购退货 columns receive positive values while the 净收货 columns
        /// receive the same values negated, which lowers net receipts.
        /// </summary>
        private void GetPuReturn(string tbTempResult)
        {
            this.sb.Length = 0;
            this.sb.AppendLine("insert into " + tbTempResult);
            this.sb.AppendLine("(Supply_No,Goods_No,ColorID,Long");
            this.sb.AppendLine("," + SizeField.GetSizeFieldForInsert(this.intSizeCount, "采购退货$"));
            this.sb.AppendLine(",采购退货$数量, 采购退货$结算额");
            this.sb.AppendLine("," + SizeField.GetSizeFieldForInsert(this.intSizeCount, "净收货$"));
            this.sb.AppendLine(",净收货$数量, 净收货$结算额)");
            this.sb.AppendLine("select a.Supply_No,b.Goods_No,c.ColorID,c.Long");
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            this.sb.AppendLine("," + SizeField.GetSizeSumField(this.intSizeCount, "c."));
            this.sb.AppendFormat(",sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(this.intSizeCount, "c."));
            // The "-c." prefix negates each size term; for example, 3 returned in S2 writes 3 to
            // 采购退货$S2 and -3 to 净收货$S2.
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "-c.", ""));
            this.sb.AppendLine("," + SizeField.GetSizeSumField(this.intSizeCount, "-c."));
            this.sb.AppendFormat(",-sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(this.intSizeCount, "c."));
            this.sb.AppendLine("from PuReturn a ");
            this.sb.AppendLine("inner join PuReturnGoods b ON a.PuReturnID=b.PuReturnID");
            this.sb.AppendLine("inner join PuReturnDetail c on b.PuReturnGoodsID=c.PuReturnGoodsID");
            this.sb.AppendLine("where a.Posted=1");
            this.sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", this.dtGoodsFilter);
            this.sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Supply_No) \n", this.dtSupplyFilter);
            this.sb.AppendLine("group by a.Supply_No,b.Goods_No,c.ColorID,c.Long");
            this.da.ExecuteNonQuery(sb.ToString());
        }
 
        /// <summary>
        /// Posted shoptin documents of Type 3; values go positive into both 渠道采购收货 and 净收货, the
        /// same way as supplier receipts.
        /// </summary>
        private void GetCustPuReceive(string tbTempResult)
        {
            this.sb.Length = 0;
            this.sb.AppendLine("insert into " + tbTempResult);
            this.sb.AppendLine("(Supply_No,Goods_No,ColorID,Long");
            this.sb.AppendLine("," + SizeField.GetSizeFieldForInsert(this.intSizeCount, "渠道采购收货$"));
            this.sb.AppendLine(",渠道采购收货$数量,渠道采购收货$结算额");
            this.sb.AppendLine("," + SizeField.GetSizeFieldForInsert(this.intSizeCount, "净收货$"));
            this.sb.AppendLine(",净收货$数量, 净收货$结算额)");
            this.sb.AppendLine("select a.Supply_No,b.Goods_No,c.ColorID,c.Long");
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            this.sb.AppendLine("," + SizeField.GetSizeSumField(this.intSizeCount, "c."));
            this.sb.AppendFormat(",sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(this.intSizeCount, "c."));
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            this.sb.AppendLine("," + SizeField.GetSizeSumField(this.intSizeCount, "c."));
            this.sb.AppendFormat(",sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(this.intSizeCount, "c."));
            this.sb.AppendLine("from shoptin a");
            this.sb.AppendLine("inner join ShopTinGoods b on a.ShopTinID= b.ShopTinID");
            this.sb.AppendLine("inner join ShopTinDetail c on b.ShopTinGoodsID= c.ShopTinGoodsID");
            this.sb.AppendLine("where a.Posted=1 and a.Type=3");
            this.sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", this.dtGoodsFilter);
            this.sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Supply_No) \n", this.dtSupplyFilter);
            this.sb.AppendLine("group by a.Supply_No,b.Goods_No,c.ColorID,c.Long");
            this.da.ExecuteNonQuery(sb.ToString());
        }
 
        /// <summary>
        /// Posted Dealereturn documents of Type 2; values go positive into 渠道采购退货 and negated into
        /// 净收货, mirroring GetPuReturn.
        /// </summary>
        private void GetCustPuReturn(string tbTempResult)
        {
            this.sb.Length = 0;
            this.sb.AppendLine("insert into " + tbTempResult);
            this.sb.AppendLine("(Supply_No,Goods_No,ColorID,Long");
            this.sb.AppendLine("," + SizeField.GetSizeFieldForInsert(this.intSizeCount, "渠道采购退货$"));
            this.sb.AppendLine(",渠道采购退货$数量,渠道采购退货$结算额");
            this.sb.AppendLine("," + SizeField.GetSizeFieldForInsert(this.intSizeCount, "净收货$"));
            this.sb.AppendLine(",净收货$数量, 净收货$结算额)");
            this.sb.AppendLine("select a.Supply_No,b.Goods_No,c.ColorID,c.Long");
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            this.sb.AppendLine("," + SizeField.GetSizeSumField(this.intSizeCount, "c."));
            this.sb.AppendFormat(",sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(this.intSizeCount, "c."));
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "-c.", ""));
            this.sb.AppendLine("," + SizeField.GetSizeSumField(this.intSizeCount, "-c."));
            this.sb.AppendFormat(",-sum({0}*b.UnitPrice) \n", SizeField.GetSizeAddField(this.intSizeCount, "c."));
            this.sb.AppendLine("from Dealereturn a");
            this.sb.AppendLine("inner join DealereturnGoods b on a.DealereturnID= b.DealereturnID");
            this.sb.AppendLine("inner join DealereturnDetail c on b.DealereturnGoodsID= c.DealereturnGoodsID");
            this.sb.AppendLine("where a.Posted=1 and a.Type=2");
            this.sb.AppendFormat("and Exists(select 1 from {0} where ID=b.Goods_No) \n", this.dtGoodsFilter);
            this.sb.AppendFormat("and Exists(select 1 from {0} where ID=a.Supply_No) \n", this.dtSupplyFilter);
            this.sb.AppendLine("group by a.Supply_No,b.Goods_No,c.ColorID,c.Long");
            this.da.ExecuteNonQuery(sb.ToString());
        }
 
        /// <summary>
        /// Replaces the placeholders #尺码#, #数量#, #吊牌额# and #结算额# in the helper's OutItem select
        /// list with expressions over the working table (alias t1). It then runs a select into a
        /// new table and loads that table; a placeholder missing from OutItem simply produces no
        /// columns for that group.
        /// </summary>
        private DataSet GetResultData(string tbTempResult)
        {
            string outItem = outItemHelper.OutItem;
            // Target of the final select into; a new name is taken on each call.
            string strDestTable = Generic.GetTmpTableName();
            #region 转换处理标记
            //尺码
            bool IsHandleSize = false;
            // IsHandleSize records that size output was requested; only the vertical branch uses
            // it, to add t1.Size to the grouping.
            if (outItem.Contains("#尺码#"))
            {
                IsHandleSize = true;
                string sizeOut = "";
                if (IsVertical)
                {
                    // In vertical mode the data is already one row per size, so a single Size
                    // column replaces all the S columns.
                    sizeOut += "t1.Size 尺码";
                }
                else
                {
                    sizeOut += SizeField.GetSizeSinglSumField(
            this.intSizeCount, "t1.采购$", "采购$");
                    sizeOut += "," + SizeField.GetSizeSinglSumField(
            this.intSizeCount, "t1.到货通知$", "到货通知$");
                    for (int j = 1; j <= this.intSizeCount; j++)
                    {
                        // Amount still open on notices, per size, is purchased minus notified,
                        // with ISNULL so rows carrying only the other group count as 0. For
                        // example, 10 ordered and 6 notified in S1 give 通知单欠数$S1 = 4. These
                        // columns are appended to the end of outItem, not placed where #尺码# stood.
                        outItem += string.Format(",SUM(-ISNULL(t1.到货通知$S{0},0)+ISNULL(t1.采购$S{0},0)) 通知单欠数$S{0}", j);
                    }
                    sizeOut += "," + SizeField.GetSizeSinglSumField(
            this.intSizeCount, "t1.厂家来货$", "厂家来货$");
                    sizeOut += "," + SizeField.GetSizeSinglSumField(
            this.intSizeCount, "t1.渠道采购收货$", "渠道采购收货$");
                    sizeOut += "," + SizeField.GetSizeSinglSumField(
            this.intSizeCount, "t1.采购退货$", "采购退货$");
                    sizeOut += "," + SizeField.GetSizeSinglSumField(
            this.intSizeCount, "t1.渠道采购退货$", "渠道采购退货$");
                    sizeOut += "," + SizeField.GetSizeSinglSumField(
            this.intSizeCount, "t1.净收货$", "净收货$");
                    for (int j = 1; j <= this.intSizeCount; j++)
                    {
                        // Amount owed per size is purchased minus net received: 12 ordered, 10
                        // received and 3 returned give 净收货 7 and 欠数 5.
                        outItem += string.Format(",SUM(-ISNULL(t1.净收货$S{0},0)+ISNULL(t1.采购$S{0},0)) 欠数$S{0}", j);
                    }
                }
 
                outItem = outItem.Replace("#尺码#", sizeOut);
            }
 
            //数量
            if (outItem.Contains("#数量#"))
            {
                string dataOut = "";
                dataOut += "sum(t1.采购$数量) as 采购$数量,sum(t1.到货通知$数量) as 到货通知$数量 \n ";
                // The ISNULL inside each row matters: without it, a row holding only purchase
                // values would give NULL for the difference, and SUM would skip it.
                dataOut += ",SUM(-ISNULL(t1.到货通知$数量,0)+ISNULL(t1.采购$数量,0)) 通知单欠数$数量";
                dataOut += ",sum(t1.厂家来货$数量) as 厂家来货$数量";
                dataOut += ",sum(t1.渠道采购收货$数量) as 渠道采购收货$数量";
                dataOut += ",sum(t1.采购退货$数量) as 采购退货$数量 \n ";
                dataOut += ",sum(t1.渠道采购退货$数量) as 渠道采购退货$数量";
                dataOut += ",sum(t1.净收货$数量) as 净收货$数量";
                dataOut += ",SUM(-ISNULL(t1.净收货$数量,0)+ISNULL(t1.采购$数量,0)) 欠数$数量";
                outItem = outItem.Replace("#数量#", dataOut);
            }
 
            //吊牌额
            if (outItem.Contains("#吊牌额#"))
            {
                string UnitPriceOut = "";
                // 吊牌额 multiplies each quantity by Goods.UnitPrice, the goods' own price, so it can
                // differ from the settlement amounts, which come from document line prices.
                UnitPriceOut += "sum(t1.采购$数量*g.UnitPrice) as 采购$吊牌额,sum(t1.到货通知$数量*g.UnitPrice) as 到货通知$吊牌额";
                UnitPriceOut += ",sum(t1.厂家来货$数量*g.UnitPrice) as 厂家来货$吊牌额,sum(t1.采购退货$数量*g.UnitPrice) as 采购退货$吊牌额";
                UnitPriceOut += ",sum(t1.净收货$数量*g.UnitPrice) as 净收货$吊牌额, sum(t1.采购$数量*g.UnitPrice)-sum(t1.净收货$数量*g.UnitPrice) as 欠数$吊牌额";
                UnitPriceOut += ",sum(t1.渠道采购收货$数量*g.UnitPrice) as 渠道采购收货$吊牌额,sum(t1.渠道采购退货$数量*g.UnitPrice) as 渠道采购退货$吊牌额";
                outItem = outItem.Replace("#吊牌额#", UnitPriceOut);
            }
 
            //结算额
            if (outItem.Contains("#结算额#"))
            {
                string settleOut = "";
                // 欠数$结算额 is the difference of two sums that each ignore NULLs; there is no notice
                // amount, because arrival notices carry none.
                settleOut += "sum(t1.采购$结算额) as 采购$结算额";
                settleOut += ",sum(t1.厂家来货$结算额) as 厂家来货$结算额,sum(t1.采购退货$结算额) as 采购退货$结算额";
                settleOut += ",sum(t1.净收货$结算额) as 净收货$结算额,sum(t1.采购$结算额)-sum(t1.净收货$结算额) as 欠数$结算额";
                settleOut += ",sum(t1.渠道采购收货$结算额) as 渠道采购收货$结算额,sum(t1.渠道采购退货$结算额) as 渠道采购退货$结算额";
                outItem = outItem.Replace("#结算额#", settleOut);
            }
            #endregion
 
            // Horizontal mode selects directly from the working table, so every size column keeps
            // its S-suffixed name.
            if (!IsVertical)
            {
                #region 横排都是尺码
                sb.Length = 0;
                this.sb.AppendLine("select " + outItem);
                // Adds the lowest Size_Class among each output row's goods, so the caller can
                // match size columns against the SizeClass table returned beside the data.
                this.sb.AppendLine( ",MIN(g.Size_Class) AS __SizeClass__");
                this.sb.AppendLine("into " + strDestTable);
                this.sb.AppendFormat("from {0} t1 \n", tbTempResult);
                this.sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
                this.sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
 
                this.sb.AppendLine("inner join Supply s on s.Supply_No=t1.Supply_No");
                this.sb.AppendLine("left join Supply s1 on s1.Supply_No=g.Supply_No");  //厂家
                // GroupItem and OrderItem come from the helper and are appended as whole clauses;
                // GroupItem has to group every non-aggregated column that OutItem selects.
                this.sb.AppendLine(this.outItemHelper.GroupItem);
                this.sb.AppendLine(this.outItemHelper.OrderItem);
                this.da.ExecuteNonQuery(this.sb.ToString());
                #endregion
            }
            else
            {
                // Vertical mode first turns the size columns into rows in this second table.
                string strDestTable2 = Generic.GetTmpTableName();
                this.sb.Length = 0;
 
                #region 尺码
                //建立竖排临时表
                this.sb.AppendLine("SELECT Supply_No,Goods_No,ColorID,Long");
                // Reuses Goods_No's column type for a Size column; together with WHERE 1=0, the
                // select into creates only the empty table structure.
                this.sb.AppendLine(",Goods_No Size");
                this.sb.AppendLine(",采购$数量");
                this.sb.AppendLine(",采购$结算额");
                this.sb.AppendLine(",到货通知$数量");
                this.sb.AppendLine(",厂家来货$数量");
                this.sb.AppendLine(",厂家来货$结算额");
                this.sb.AppendLine(",采购退货$数量");
                this.sb.AppendLine(",采购退货$结算额");
                this.sb.AppendLine(",净收货$数量");
                this.sb.AppendLine(",净收货$结算额");
                this.sb.AppendLine(",渠道采购收货$数量");
                this.sb.AppendLine(",渠道采购收货$结算额");
                this.sb.AppendLine(",渠道采购退货$数量");
                this.sb.AppendLine(",渠道采购退货$结算额");
                this.sb.AppendFormat("into {0} \n", strDestTable2);
                this.sb.AppendLine("from " + tbTempResult);
                this.sb.AppendLine(" WHERE 1=0");
                this.da.ExecuteNonQuery(this.sb.ToString());
 
                // One insert per size column: with 3 sizes it runs three times, so each source key
                // yields up to three rows, one per size label found in DictSize.
                for (int intSize = 1; intSize <= this.intSizeCount; intSize++)
                {
                    this.sb.Length = 0;
                    this.sb.AppendFormat("INSERT INTO {0}  \n", strDestTable2);
                    this.sb.AppendLine("(Supply_No,Goods_No,ColorID,Long,Size");
                    this.sb.AppendLine(",采购$数量");
                    this.sb.AppendLine(",采购$结算额");
                    this.sb.AppendLine(",到货通知$数量");
                    this.sb.AppendLine(",厂家来货$数量");
                    this.sb.AppendLine(",厂家来货$结算额");
                    this.sb.AppendLine(",采购退货$数量");
                    this.sb.AppendLine(",采购退货$结算额");
 
                    this.sb.AppendLine(",净收货$数量");
                    this.sb.AppendLine(",净收货$结算额");
 
                    this.sb.AppendLine(",渠道采购收货$数量");
                    this.sb.AppendLine(",渠道采购收货$结算额");
 
                    this.sb.AppendLine(",渠道采购退货$数量");
                    this.sb.AppendLine(",渠道采购退货$结算额");
                    this.sb.AppendLine(")");
                    this.sb.AppendLine("SELECT a.Supply_No,a.Goods_No,a.ColorID,a.Long,DS.Size ");
 
                    this.sb.AppendFormat(",sum(isnull(a.采购$S{0},0)) \n", intSize);
                    // The per-size amount is the unit price times the size quantity: 结算额 300 over
                    // 数量 10 gives 30, so 4 pieces in S1 give 120. A zero or NULL total quantity
                    // yields 0 instead of dividing by zero.
                    this.sb.AppendFormat(",sum(CASE WHEN ISNULL(a.采购$数量,0)=0 THEN 0 ELSE ISNULL(a.采购$结算额,0)/ISNULL(a.采购$数量,0) END * isnull(a.采购$S{0},0)) \n", intSize);
                    this.sb.AppendFormat(",sum(isnull(a.到货通知$S{0},0)) \n", intSize);
                    this.sb.AppendFormat(",sum(isnull(a.厂家来货$S{0},0)) \n", intSize);
                    this.sb.AppendFormat(",sum(CASE WHEN ISNULL(a.厂家来货$数量,0)=0 THEN 0 ELSE ISNULL(a.厂家来货$结算额,0)/ISNULL(a.厂家来货$数量,0) END * isnull(a.厂家来货$S{0},0)) \n", intSize);
                    this.sb.AppendFormat(",sum(isnull(a.采购退货$S{0},0)) \n", intSize);
                    this.sb.AppendFormat(",sum(CASE WHEN ISNULL(a.采购退货$数量,0)=0 THEN 0 ELSE ISNULL(a.采购退货$结算额,0)/ISNULL(a.采购退货$数量,0) END * isnull(a.采购退货$S{0},0)) \n", intSize);
                    this.sb.AppendFormat(",sum(isnull(a.净收货$S{0},0)) \n", intSize);
                    this.sb.AppendFormat(",sum(CASE WHEN ISNULL(a.净收货$数量,0)=0 THEN 0 ELSE ISNULL(a.净收货$结算额,0)/ISNULL(a.净收货$数量,0) END * isnull(a.净收货$S{0},0)) \n", intSize);
 
                    this.sb.AppendFormat(",sum(isnull(a.渠道采购收货$S{0},0)) \n", intSize);
                    this.sb.AppendFormat(",sum(CASE WHEN ISNULL(a.渠道采购收货$数量,0)=0 THEN 0 ELSE ISNULL(a.渠道采购收货$结算额,0)/ISNULL(a.渠道采购收货$数量,0) END * isnull(a.渠道采购收货$S{0},0)) \n", intSize);
 
                    this.sb.AppendFormat(",sum(isnull(a.渠道采购退货$S{0},0)) \n", intSize);
                    this.sb.AppendFormat(",sum(CASE WHEN ISNULL(a.渠道采购退货$数量,0)=0 THEN 0 ELSE ISNULL(a.渠道采购退货$结算额,0)/ISNULL(a.渠道采购退货$数量,0) END * isnull(a.渠道采购退货$S{0},0)) \n", intSize);
 
                    this.sb.AppendFormat("FROM {0} a \n", tbTempResult);
                    this.sb.AppendLine("INNER JOIN Goods G ON G.Goods_No=a.Goods_No");
                    // Maps column S{n} to the size label of the goods' size class; goods whose
                    // class has no DictSize row for that field name get no row for that size.
                    this.sb.AppendFormat("INNER JOIN DictSize DS ON G.Size_Class=DS.Size_Class AND DS.FieldName='S{0}' \n", intSize);
                    // Grouping by key and size label merges the several source rows of one key
                    // into one row per size.
                    this.sb.AppendLine(" group by a.Supply_No,a.Goods_No,a.ColorID,a.Long,DS.Size");
                    this.da.ExecuteNonQuery(this.sb.ToString());
                }
                #endregion
 
                #region 查询
                this.sb.Length = 0;
                // Same shape as the horizontal query, but it reads the per-size table and can
                // group on Size.
                this.sb.AppendLine("select " + outItem);
                this.sb.AppendLine(",MIN(g.Size_Class) AS __SizeClass__");
                this.sb.AppendLine("into " + strDestTable);
                this.sb.AppendFormat("from {0} t1 \n", strDestTable2);
                this.sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
                this.sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
                this.sb.AppendLine("inner join Supply s on s.Supply_No=t1.Supply_No");
                this.sb.AppendLine("left join Supply s1 on s1.Supply_No=g.Supply_No");
                // When sizes are shown, Size must be grouped: with no GroupItem a GROUP BY t1.Size
                // clause is written, otherwise ",t1.Size" is appended, which relies on GroupItem
                // already beginning with GROUP BY.
                if (IsHandleSize && string.IsNullOrEmpty(this.outItemHelper.GroupItem))
                {
                    this.sb.AppendLine("GROUP BY t1.Size");
                }
                else if (IsHandleSize && !string.IsNullOrEmpty(this.outItemHelper.GroupItem))
                {
                    this.sb.AppendLine(this.outItemHelper.GroupItem + ",t1.Size");
                }
                else
                {
                    this.sb.AppendLine(this.outItemHelper.GroupItem);
                }
                this.sb.AppendLine(this.outItemHelper.OrderItem);
                this.da.ExecuteNonQuery(this.sb.ToString());
                #endregion
            }
            // Reads the finished destination table into the returned DataSet through the paging
            // helper.
            DataSet ds = Generic.BuildPageDataTable(this.da, strDestTable);
            return ds;
        }
 
        /// <summary>
        /// 明细功能,查询各种类型的明细
        /// </summary>
        /// <param name="SupplyID">供应商编号</param>
        /// <param name="goodsNo">货号</param>
        /// <param name="colorID">颜色编号</param>
        /// <param name="Long">内长</param>
        /// <param name="detailType">明细类型</param>
        /// <returns></returns>
        public DataTable GetSecondDetail(string SupplyID, string goodsNo, string colorID, string Long, string  detailType)
        {
            // Lets GetSecondDetail run on an instance where Calculate never ran, opening a
            // connection the same way InitData does.
            if (da == null) 
            {
                da = new DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                //打开数据库连接
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
            DataSet ds = null;
            // Only these four type strings are handled, and the comparison is exact and
            // case-sensitive.
            if (detailType  == "Purchase") //采购单
                ds = this.GetPurchaseDetail(SupplyID, goodsNo, colorID, Long);
            else if (detailType == "Arrival") //到货通知单
                ds = this.GetArrivalDetail(SupplyID, goodsNo, colorID, Long);
            else if (detailType == "PuReceipt") //厂家来货单
                ds = this.GetPuReceiptDetail(SupplyID, goodsNo, colorID, Long);
            else if (detailType == "PuReturn") //厂家退货单
                ds = this.GetPuReturnDetail(SupplyID, goodsNo, colorID, Long);
 
            return ds.Tables[0];
        }
        /// <summary>
        /// 获取“采购单”明细
        /// </summary>
        private DataSet GetPurchaseDetail(string SupplyID, string goodsNo, string colorID, string Long)
        {
            #region 获取“采购单”明细
            // Lists posted purchase order lines matching the given key, one row per order, goods,
            // color and Long value. Operator and approver names are looked up in [Right] with left
            // joins, so rows whose users have no entry are kept with NULL names.
            this.sb.Length = 0;
            this.sb.AppendLine("select  g.size_Class AS Size_Class,A.Purchase_ID AS 采购单,a.Supply_No 供应商编号,sp.Supply_Na AS 供应商名称,Convert(varchar(10),a.Purch_Date,120) AS 收货日期");
            this.sb.AppendLine(",a.Operator 操作员编号,r.UserName AS 操作员名称 ,a.PostUser 审核人编号,rg.UserName 审核人姓名");
            this.sb.AppendLine(",b.Goods_No AS 货号,g.Goods_Name AS 货品名称,C.ColorID AS 颜色编号,E.Color AS 颜色描述,c.Long 内长");
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            this.sb.AppendFormat(",{0} AS 合计", SizeField.GetSizeSumField(this.intSizeCount, "c."));
            this.sb.AppendLine(" FROM Purchase a");
            this.sb.AppendLine(" INNER JOIN PurchaseGoods b on a.Purchase_ID=b.Purchase_ID");
            this.sb.AppendLine(" INNER JOIN PurchaseDetail c on b.PurchaseGoodsID=c.PurchaseGoodsID");
            this.sb.AppendLine(" INNER JOIN Goods g ON b.Goods_No = g.Goods_No ");
            this.sb.AppendLine(" INNER JOIN DictColor E ON C.ColorID = E.ColorID ");
            this.sb.AppendLine(" INNER JOIN Supply sp ON A.Supply_No=sp.Supply_No  ");
            this.sb.AppendLine(" LEFT JOIN [Right] r ON A.Operator = r.UserNo  ");
            this.sb.AppendLine(" LEFT JOIN [Right] rg ON A.PostUser = rg.UserNo  ");
            this.sb.AppendLine(" where a.Posted=1");
            // A blank or whitespace-only argument adds no condition, so an empty SupplyID lists
            // every supplier; single quotes are doubled before the value goes into the literal.
            if (!string.IsNullOrEmpty(SupplyID.Trim()))
            {
                this.sb.AppendFormat(" AND a.Supply_No = '{0}'", SupplyID.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                this.sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                this.sb.AppendFormat(" AND c.ColorID = '{0}'", colorID.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                this.sb.AppendFormat(" AND c.Long = '{0}'", Long.Replace("'", "''"));
            }
            // Every non-aggregated selected column is listed here, so detail rows of one document
            // with the same goods, color and Long value are summed into one row.
            this.sb.AppendLine(" group by g.size_Class,A.Purchase_ID,Convert(varchar(10),A.Purch_Date,120),r.UserName,rg.UserName");
            this.sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,E.Color,c.Long,a.Supply_No,sp.Supply_Na,a.Operator,a.PostUser");
 
 
            DataSet ds = da.ExecuteQueryDataSet(this.sb.ToString());
            return ds;
            #endregion
        }
        /// <summary>
        /// 获取“到货通知单”明细
        /// </summary>
        private DataSet GetArrivalDetail(string SupplyID, string goodsNo, string colorID, string Long)
        {
            #region 获取“到货通知单”明细
            // Same shape for posted arrival notices of Type 1 or 2, adding warehouse number and
            // name; the inner join to Warehouse drops notices with no matching Warehouse row.
            this.sb.Length = 0;
            this.sb.AppendLine("select  g.size_Class AS Size_Class,A.ArrivalID AS 到货通知单号,a.Supply_No 供应商编号,sp.Supply_Na AS 供应商名称");
            this.sb.AppendLine(",A.Warehouse_No AS 仓库编号,w.Warehouse_Na AS 仓库名称,Convert(varchar(10),a.esti_Date,120) AS 到货通知日期");
            this.sb.AppendLine(",a.Operator 操作员编号,r.UserName AS 操作员名称 ,a.PostUser 审核人编号,rg.UserName 审核人姓名");
            this.sb.AppendLine(",b.Goods_No AS 货号,g.Goods_Name AS 货品名称,C.ColorID AS 颜色编号,E.Color AS 颜色描述,c.Long 内长");
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            this.sb.AppendFormat(",{0} AS 合计", SizeField.GetSizeSumField(this.intSizeCount, "c."));
            this.sb.AppendLine(" FROM Arrival a");
            this.sb.AppendLine(" INNER JOIN ArrivalGoods b on a.ArrivalID=b.ArrivalID");
            this.sb.AppendLine(" INNER JOIN ArrivalDetail c on b.ArrivalGoodsID=c.ArrivalGoodsID");
            this.sb.AppendLine(" INNER JOIN Goods g ON b.Goods_No = g.Goods_No ");
            this.sb.AppendLine(" INNER JOIN DictColor E ON C.ColorID = E.ColorID ");
            this.sb.AppendLine(" INNER JOIN Supply sp ON A.Supply_No=sp.Supply_No  ");
            this.sb.AppendLine(" INNER JOIN Warehouse w ON A.Warehouse_No = w.Warehouse_No ");
            this.sb.AppendLine(" LEFT JOIN [Right] r ON A.Operator = r.UserNo  ");
            this.sb.AppendLine(" LEFT JOIN [Right] rg ON A.PostUser = rg.UserNo  ");
            this.sb.AppendLine(" where a.Posted=1 AND a.Type in (1,2)");
            if (!string.IsNullOrEmpty(SupplyID.Trim()))
            {
                this.sb.AppendFormat(" AND a.Supply_No = '{0}'", SupplyID.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                this.sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                this.sb.AppendFormat(" AND c.ColorID = '{0}'", colorID.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                this.sb.AppendFormat(" AND c.Long = '{0}'", Long.Replace("'", "''"));
            }
            this.sb.AppendLine(" group by g.size_Class,A.ArrivalID,Convert(varchar(10),A.esti_Date,120),r.UserName,rg.UserName,A.Warehouse_No");
            this.sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,E.Color,c.Long,a.Supply_No,sp.Supply_Na,a.Operator,a.PostUser,w.Warehouse_Na");
 
 
            DataSet ds = da.ExecuteQueryDataSet(this.sb.ToString());
            return ds;
            #endregion
        }
        /// <summary>
        /// 获取“厂家来货单”明细
        /// </summary>
        private DataSet GetPuReceiptDetail(string SupplyID, string goodsNo, string colorID, string Long)
        {
            #region 获取“厂家来货单”明细
            // Same shape for posted supplier receipts of Type 1; unlike the report step, it
            // applies no goods, supplier or warehouse filter tables, only the arguments given.
            this.sb.Length = 0;
            this.sb.AppendLine("select  g.size_Class AS Size_Class,A.PuReceiptID AS 厂家来货单号,a.Supply_No 供应商编号,sp.Supply_Na AS 供应商名称");
            this.sb.AppendLine(",A.Warehouse_No AS 仓库编号,w.Warehouse_Na AS 仓库名称,Convert(varchar(10),a.Receipt_Date,120) AS 厂家来货日期");
            this.sb.AppendLine(",a.Operator 操作员编号,r.UserName AS 操作员名称 ,a.PostUser 审核人编号,rg.UserName 审核人姓名");
            this.sb.AppendLine(",b.Goods_No AS 货号,g.Goods_Name AS 货品名称,C.ColorID AS 颜色编号,E.Color AS 颜色描述,c.Long 内长");
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            this.sb.AppendFormat(",{0} AS 合计", SizeField.GetSizeSumField(this.intSizeCount, "c."));
            this.sb.AppendLine(" FROM PuReceipt a");
            this.sb.AppendLine(" INNER JOIN PuReceiptGoods b on a.PuReceiptID=b.PuReceiptID");
            this.sb.AppendLine(" INNER JOIN PuReceiptDetail c on b.PuReceiptGoodsID=c.PuReceiptGoodsID");
            this.sb.AppendLine(" INNER JOIN Goods g ON b.Goods_No = g.Goods_No ");
            this.sb.AppendLine(" INNER JOIN DictColor E ON C.ColorID = E.ColorID ");
            this.sb.AppendLine(" INNER JOIN Supply sp ON A.Supply_No=sp.Supply_No  ");
            this.sb.AppendLine(" INNER JOIN Warehouse w ON A.Warehouse_No = w.Warehouse_No ");
            this.sb.AppendLine(" LEFT JOIN [Right] r ON A.Operator = r.UserNo  ");
            this.sb.AppendLine(" LEFT JOIN [Right] rg ON A.PostUser = rg.UserNo  ");
            this.sb.AppendLine(" where a.Posted=1 AND a.Type=1");
            if (!string.IsNullOrEmpty(SupplyID.Trim()))
            {
                this.sb.AppendFormat(" AND a.Supply_No = '{0}'", SupplyID.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                this.sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                this.sb.AppendFormat(" AND c.ColorID = '{0}'", colorID.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                this.sb.AppendFormat(" AND c.Long = '{0}'", Long.Replace("'", "''"));
            }
            this.sb.AppendLine(" group by g.size_Class,A.PuReceiptID,Convert(varchar(10),A.Receipt_Date,120),r.UserName,rg.UserName,A.Warehouse_No");
            this.sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,E.Color,c.Long,a.Supply_No,sp.Supply_Na,a.Operator,a.PostUser,w.Warehouse_Na");
            DataSet ds = da.ExecuteQueryDataSet(this.sb.ToString());
            return ds;
            #endregion
        }
        /// <summary>
        /// 获取“厂家退货单”明细
        /// </summary>
        private DataSet GetPuReturnDetail(string SupplyID, string goodsNo, string colorID, string Long)
        {
            #region 获取“厂家退货单”明细
            // Same shape for posted purchase returns; quantities appear as stored, positive, not
            // negated as in the 净收货 columns.
            this.sb.Length = 0;
            this.sb.AppendLine("select  g.size_Class AS Size_Class,A.PuReturnID AS 采购退货单号,a.Supply_No 供应商编号,sp.Supply_Na AS 供应商名称");
            this.sb.AppendLine(",A.Warehouse_No AS 仓库编号,w.Warehouse_Na AS 仓库名称,Convert(varchar(10),a.Receipt_Date,120) AS 采购退货日期");
            this.sb.AppendLine(",a.Operator 操作员编号,r.UserName AS 操作员名称 ,a.PostUser 审核人编号,rg.UserName 审核人姓名");
            this.sb.AppendLine(",b.Goods_No AS 货号,g.Goods_Name AS 货品名称,C.ColorID AS 颜色编号,E.Color AS 颜色描述,c.Long 内长");
            this.sb.AppendLine("," + SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", ""));
            this.sb.AppendFormat(",{0} AS 合计", SizeField.GetSizeSumField(this.intSizeCount, "c."));
            this.sb.AppendLine(" FROM PuReturn a");
            this.sb.AppendLine(" INNER JOIN PuReturnGoods b on a.PuReturnID=b.PuReturnID");
            this.sb.AppendLine(" INNER JOIN PuReturnDetail c on b.PuReturnGoodsID=c.PuReturnGoodsID");
            this.sb.AppendLine(" INNER JOIN Goods g ON b.Goods_No = g.Goods_No ");
            this.sb.AppendLine(" INNER JOIN DictColor E ON C.ColorID = E.ColorID ");
            this.sb.AppendLine(" INNER JOIN Supply sp ON A.Supply_No=sp.Supply_No  ");
            this.sb.AppendLine(" INNER JOIN Warehouse w ON A.Warehouse_No = w.Warehouse_No ");
            this.sb.AppendLine(" LEFT JOIN [Right] r ON A.Operator = r.UserNo  ");
            this.sb.AppendLine(" LEFT JOIN [Right] rg ON A.PostUser = rg.UserNo  ");
            this.sb.AppendLine(" where a.Posted=1 ");
            if (!string.IsNullOrEmpty(SupplyID.Trim()))
            {
                this.sb.AppendFormat(" AND a.Supply_No = '{0}'", SupplyID.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(goodsNo.Trim()))
            {
                this.sb.AppendFormat(" AND b.Goods_No = '{0}'", goodsNo.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(colorID.Trim()))
            {
                this.sb.AppendFormat(" AND c.ColorID = '{0}'", colorID.Replace("'", "''"));
            }
            if (!string.IsNullOrEmpty(Long.Trim()))
            {
                this.sb.AppendFormat(" AND c.Long = '{0}'", Long.Replace("'", "''"));
            }
            this.sb.AppendLine(" group by g.size_Class,A.PuReturnID,Convert(varchar(10),A.Receipt_Date,120),r.UserName,rg.UserName,A.Warehouse_No");
            this.sb.AppendLine(",b.Goods_No,g.Goods_Name,c.ColorID,E.Color,c.Long,a.Supply_No,sp.Supply_Na,a.Operator,a.PostUser,w.Warehouse_Na");
            DataSet ds = da.ExecuteQueryDataSet(this.sb.ToString());
            return ds;
            #endregion
        }
    }
}
