/*
 * Builds a report that compares, per bill, goods, color, length and size, the quantities on posted
 * receiving bills with the quantities on the source bills they point to, and keeps only lines
 * where the two differ. Calculate drives the work: InitData opens one connection and reads the
 * filter values, GetBillData fills a wide scratch table with size columns and then turns it into
 * one row per size, and GetResultData sums, labels and returns the rows. Every SQL statement is
 * built in the shared StringBuilder and run through the single DataAccess instance, which
 * Calculate closes when it finishes or fails.
 */
using System;
using System.Data;
using Dorvitec;
using Dorvitec.DB;
using System.Text;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Callers set DsCondition before calling Calculate, because InitData reads the OtherFilter
    /// table from it and has no fallback when it is missing.
    /// </summary>
    public class RptAgentDiffTrack
    {
        /// <summary>
        /// One builder is reused for every statement; each method clears it with Length = 0 before
        /// building the next query.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Created in InitData and used by every query, so the helper methods only work after
        /// InitData has run.
        /// </summary>
        private Dorvitec.DB.DataAccess da;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Read once when the object is created; it sets how many size columns S1..Sn the queries
        /// use and how many times the per-size loop in GetBillData runs.
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        /// <summary>
        /// These five filters stay empty when their ID row is missing from OtherFilter; they are
        /// placed inside quoted SQL literals in every query.
        /// </summary>
        private string BillNo = "";
        private string BillDateBegin = "";
        private string BillDateEnd = "";
        private string InUser = "";
        private string OutUser = "";

        /// <summary>
        /// Write-only; the value is stored by reference and only read later by InitData.
        /// </summary>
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

        /// <summary>
        /// Opens the connection and copies each filter value from OtherFilter, where rows are
        /// matched by ID and the value is read from the Data column.
        /// </summary>
        private void InitData()
        {
            //構建數據庫聯接
            da = new DataAccess();
            // With a manual connection, the connection opened here stays open across all the
            // statements that follow until Calculate closes it.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == System.Data.ConnectionState.Closed)
                da.Open();

            // Only the first matching row is used if an ID appears more than once. Single quotes
            // are doubled so that the value still closes its quoted SQL literal correctly, so
            // O'Neil becomes O''Neil.
            DataRow[] dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillNo'");
            if (dr.Length != 0)
                BillNo = dr[0]["Data"].ToString().Replace("'", "''");

            dr = null;
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateBegin'");
            if (dr.Length != 0)
                BillDateBegin = dr[0]["Data"].ToString().Replace("'", "''");

            dr = null;
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateEnd'");
            if (dr.Length != 0)
                BillDateEnd = dr[0]["Data"].ToString().Replace("'", "''");

            dr = null;
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'InUser'");
            if (dr.Length != 0)
                InUser = dr[0]["Data"].ToString().Replace("'", "''");

            dr = null;
            dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'OutUser'");
            if (dr.Length != 0)
                OutUser = dr[0]["Data"].ToString().Replace("'", "''");
        }

        /// <summary>
        /// The only public entry point. Its try/finally closes the connection whether the queries
        /// succeed or throw, and the exception still reaches the caller.
        /// </summary>
        public DataSet Calculate()
        {
            try
            {
                InitData();

                return pssOpenData();
            }
            finally
            {
                // The null check covers the case where InitData failed before da was assigned.
                if (da != null) da.Close();
            }
        }

        /// <summary>
        /// Order matters here: GetBillData must fill the table named tbBillData before
        /// GetResultData reads from it.
        /// </summary>
        private DataSet pssOpenData()
        {
            // The table name is generated here and passed down, so that both steps refer to the
            // same scratch table.
            string tbBillData = Generic.GetTmpTableName();
            sb = new StringBuilder();

            GetBillData(tbBillData);
            DataSet ds = GetResultData(tbBillData);

            return ds;
        }

        /// <summary>
        /// Builds tbBillData in two stages. First, paired inserts fill tbDiffData with one row per
        /// bill, goods, color and length, where the receiving side fills the 实收数$ columns and the
        /// source side fills the 原单数$ columns. Then each size column is turned into its own row.
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            string tbDiffData = Generic.GetTmpTableName();

            sb.Length = 0;
            // Because the condition 1=2 never matches, this SELECT INTO creates tbDiffData with
            // the listed columns and no rows. The converted NULLs give typed, empty columns for
            // the header fields.
            sb.AppendLine("SELECT convert(varchar(30),null) BillType,convert(varchar(30),null) BillID,convert(varchar(30),null) ToBillID");
            sb.AppendLine(",convert(varchar(30),null) Manual_ID,convert(datetime,null) BillDate,convert(varchar(30),null) InUser,convert(varchar(50),null) InUserName");
            sb.AppendLine(",convert(varchar(30),null) OutUser,convert(varchar(50),null) OutUserName,g.goods_no,c.ColorID,c.long");
            sb.AppendLine("      ," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "实收数$"));
            sb.AppendLine(",convert(decimal(18,0),0) 实收数$数量");
            sb.AppendLine("      ," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "原单数$"));
            sb.AppendLine(",convert(decimal(18,0),0) 原单数$数量");
            sb.AppendFormat("into {0} \n", tbDiffData);
            sb.AppendFormat("from goods g,PuReceiptDetail c,PuReceiptGoods b,PuReceipt a \n");
            sb.AppendLine("where 1=2");
            da.ExecuteNonQuery(sb.ToString());

            //厂家来货--采购入库
            sb.Length = 0;
            // Receiving-side insert. The 原单数$ columns are left out of the column list, so they
            // stay NULL, and the later ISNULL reads them as 0.
            sb.AppendLine("INSERT INTO " + tbDiffData);
            sb.AppendLine("(BillType,BillID,ToBillID,Manual_ID,BillDate,InUser,InUserName,OutUser,OutUserName,Goods_no,ColorID,long");
            sb.AppendLine(" ," + SizeField.GetSizeFieldForInsert(intSizeCount, "实收数$"));
            sb.AppendLine(",实收数$数量)");
            // Only posted Type 1 receipts that carry a DeliveryID are included, and quantities are
            // summed per receipt, goods, color and length.
            sb.AppendLine("SELECT '厂家来货',a.PureceiptID,a.DeliveryID,a.Manual_ID,a.Receipt_Date,a.Warehouse_No");
            sb.AppendLine(",w.Warehouse_Na,a.Supply_No,su.Supply_Na,b.Goods_no,c.ColorID,c.long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM PuReceipt a");
            sb.AppendLine(" INNER JOIN PuReceiptGoods b ON a.PureceiptID=b.PureceiptID");
            sb.AppendLine(" INNER JOIN PuReceiptDetail c ON c.PureceiptGoodsID=b.PureceiptGoodsID");
            sb.AppendLine(" LEFT JOIN Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine(" LEFT JOIN Supply su on su.Supply_No=a.Supply_No");
            sb.AppendFormat(" WHERE  a.Posted=1 AND a.Type = 1  AND ISNULL(a.DeliveryID,'')<>'' AND a.PureceiptID LIKE '%{0}%'", BillNo);
            sb.AppendFormat(" AND a.Receipt_Date>='{0}' AND a.Receipt_Date<='{1}'", BillDateBegin, BillDateEnd);
            sb.AppendFormat(" AND a.Warehouse_No LIKE '%{0}%' AND a.Supply_No LIKE '%{1}%'", InUser, OutUser);
            sb.AppendLine(" GROUP BY a.PureceiptID,a.DeliveryID,a.Manual_ID,a.Receipt_Date,a.Warehouse_No");
            sb.AppendLine(",w.Warehouse_Na,a.Supply_No,su.Supply_Na,b.Goods_no,c.ColorID,c.long");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Source-side insert for the same pair. It reads the Delivery lines but takes BillID,
            // dates and parties from the linked receipt d, so both halves share the receipt's key
            // and its filters.
            sb.AppendLine("INSERT INTO " + tbDiffData);
            sb.AppendLine("(BillType,BillID,ToBillID,Manual_ID,BillDate,InUser,InUserName,OutUser,OutUserName,Goods_no,ColorID,long");
            sb.AppendLine(" ," + SizeField.GetSizeFieldForInsert(intSizeCount, "原单数$"));
            sb.AppendLine(",原单数$数量)");
            sb.AppendLine("SELECT '厂家来货',d.PureceiptID,a.DeliveryID,d.Manual_ID,d.Receipt_Date,d.Warehouse_No,w.Warehouse_Na");
            sb.AppendLine(",d.Supply_No,su.Supply_Na,b.Goods_no,c.ColorID,c.long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM Delivery a");
            sb.AppendLine(" INNER JOIN DeliveryGoods b ON a.DeliveryID=b.DeliveryID");
            sb.AppendLine(" INNER JOIN DeliveryDetail c ON c.DeliveryGoodsID=b.DeliveryGoodsID");
            // The inner join keeps only deliveries that have a receipt pointing to them. A
            // delivery shared by two receipts adds its lines under each receipt ID.
            sb.AppendLine(" INNER JOIN PuReceipt d on d.DeliveryID=a.DeliveryID");
            sb.AppendLine(" LEFT JOIN Warehouse w on w.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" LEFT JOIN Customer ct on ct.Customer_id=d.Customer_id");
            sb.AppendLine(" LEFT JOIN Supply su on su.Supply_No=d.Supply_No");
            // Filters apply to the receipt d rather than to the delivery, so a delivery is counted
            // only when its receipt passes the bill number, date and party filters.
            sb.AppendFormat(" WHERE  a.Posted=1 AND d.Posted=1 AND a.Type IN (1,2)  AND d.PureceiptID LIKE '%{0}%'", BillNo);
            sb.AppendFormat(" AND d.Receipt_Date>='{0}' AND d.Receipt_Date<='{1}'", BillDateBegin, BillDateEnd);
            sb.AppendFormat(" AND d.Warehouse_No LIKE '%{0}%' AND d.Supply_No LIKE '%{1}%'", InUser, OutUser);
            sb.AppendLine(" GROUP BY d.PureceiptID,a.DeliveryID,d.Manual_ID,d.Receipt_Date,d.Warehouse_No,w.Warehouse_Na");
            sb.AppendLine(",d.Supply_No,su.Supply_Na,b.Goods_no,c.ColorID,c.long");
            da.ExecuteNonQuery(sb.ToString());

            //仓库调入--仓库调出
            sb.Length = 0;
            // Same pattern as the pair above, with Type 2 receipts and detail read from the
            // PuReceiptSS tables.
            sb.AppendLine("INSERT INTO " + tbDiffData);
            sb.AppendLine("(BillType,BillID,ToBillID,Manual_ID,BillDate,InUser,InUserName,OutUser,OutUserName,Goods_no,ColorID,long");
            sb.AppendLine(" ," + SizeField.GetSizeFieldForInsert(intSizeCount, "实收数$"));
            sb.AppendLine(",实收数$数量)");
            sb.AppendLine("SELECT '仓库调入',a.PureceiptID,a.DeliveryID,a.Manual_ID,a.Receipt_Date,a.Warehouse_No");
            sb.AppendLine(",w.Warehouse_Na,a.Supply_No,su.Supply_Na,b.Goods_no,c.ColorID,c.long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM PuReceipt a");
            sb.AppendLine(" INNER JOIN PuReceiptSSGoods b ON a.PureceiptID=b.PureceiptID");
            sb.AppendLine(" INNER JOIN PuReceiptSSDetail c ON c.PureceiptSSGoodsID=b.PureceiptSSGoodsID");
            sb.AppendLine(" LEFT JOIN Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine(" LEFT JOIN Supply su on su.Supply_No=a.Supply_No");
            sb.AppendFormat(" WHERE  a.Posted=1 AND a.Type = 2  AND ISNULL(a.DeliveryID,'')<>'' AND a.PureceiptID LIKE '%{0}%'", BillNo);
            sb.AppendFormat(" AND a.Receipt_Date>='{0}' AND a.Receipt_Date<='{1}'", BillDateBegin, BillDateEnd);
            sb.AppendFormat(" AND a.Warehouse_No LIKE '%{0}%' AND a.Supply_No LIKE '%{1}%'", InUser, OutUser);
            sb.AppendLine(" GROUP BY a.PureceiptID,a.DeliveryID,a.Manual_ID,a.Receipt_Date,a.Warehouse_No");
            sb.AppendLine(",w.Warehouse_Na,a.Supply_No,su.Supply_Na,b.Goods_no,c.ColorID,c.long");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tbDiffData);
            sb.AppendLine("(BillType,BillID,ToBillID,Manual_ID,BillDate,InUser,InUserName,OutUser,OutUserName,Goods_no,ColorID,long");
            sb.AppendLine(" ," + SizeField.GetSizeFieldForInsert(intSizeCount, "原单数$"));
            sb.AppendLine(",原单数$数量)");
            // On this source side, deliveries must be Type 3 to match the Type 2 receipts above.
            sb.AppendLine("SELECT '仓库调入',d.PureceiptID,a.DeliveryID,d.Manual_ID,d.Receipt_Date,d.Warehouse_No,w.Warehouse_Na");
            sb.AppendLine(",d.Supply_No,su.Supply_Na,b.Goods_no,c.ColorID,c.long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM Delivery a");
            sb.AppendLine(" INNER JOIN DeliveryGoods b ON a.DeliveryID=b.DeliveryID");
            sb.AppendLine(" INNER JOIN DeliveryDetail c ON c.DeliveryGoodsID=b.DeliveryGoodsID");
            sb.AppendLine(" INNER JOIN PuReceipt d on d.DeliveryID=a.DeliveryID");
            sb.AppendLine(" LEFT JOIN Warehouse w on w.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" LEFT JOIN Customer ct on ct.Customer_id=a.Customer_id");
            sb.AppendLine(" LEFT JOIN Supply su on su.Supply_No=d.Supply_No");
            // The customer join here uses the delivery's Customer_id, but no column from ct is
            // selected, so this join does not change the output columns.
            sb.AppendFormat(" WHERE  a.Posted=1 AND d.Posted=1 AND a.Type = 3  AND d.PureceiptID LIKE '%{0}%'", BillNo);
            sb.AppendFormat(" AND d.Receipt_Date>='{0}' AND d.Receipt_Date<='{1}'", BillDateBegin, BillDateEnd);
            sb.AppendFormat(" AND d.Warehouse_No LIKE '%{0}%' AND d.Supply_No LIKE '%{1}%'", InUser, OutUser);
            sb.AppendLine(" GROUP BY d.PureceiptID,a.DeliveryID,d.Manual_ID,d.Receipt_Date,d.Warehouse_No,w.Warehouse_Na");
            sb.AppendLine(",d.Supply_No,su.Supply_Na,b.Goods_no,c.ColorID,c.long");
            da.ExecuteNonQuery(sb.ToString());

            //店铺收货--店铺发货
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tbDiffData);
            sb.AppendLine("(BillType,BillID,ToBillID,Manual_ID,BillDate,InUser,InUserName,OutUser,OutUserName,Goods_no,ColorID,long");
            sb.AppendLine(" ," + SizeField.GetSizeFieldForInsert(intSizeCount, "实收数$"));
            sb.AppendLine(",实收数$数量)");
            // For shop receipts, InUser is the receiving shop TinShop and OutUser is the sending
            // warehouse FmWarehouse_No, and the two names come from Customer and Warehouse.
            sb.AppendLine("SELECT '店铺收货',a.ShopTinID,a.DeliveryID,a.Manual_ID,a.Tin_Date,a.TinShop,ct.Customer_na");
            sb.AppendLine(",a.FmWarehouse_No,w.Warehouse_Na,b.Goods_no,c.ColorID,c.long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM ShopTin a");
            sb.AppendLine(" INNER JOIN ShopTinSSGoods b ON a.ShopTinID=b.ShopTinID");
            sb.AppendLine(" INNER JOIN ShopTinSSDetail c ON c.ShopTinSSGoodsID=b.ShopTinSSGoodsID");
            sb.AppendLine(" LEFT JOIN Warehouse w on w.Warehouse_No=a.FmWarehouse_No");
            sb.AppendLine(" LEFT JOIN Customer ct on ct.Customer_id=a.TinShop");
            sb.AppendFormat(" WHERE  a.Posted=1 AND a.Type = 1 AND ISNULL(a.DeliveryID,'')<>'' AND a.ShopTinID LIKE '%{0}%'", BillNo);
            sb.AppendFormat(" AND a.Tin_Date>='{0}' AND a.Tin_Date<='{1}'", BillDateBegin, BillDateEnd);
            sb.AppendFormat(" AND a.TinShop LIKE '%{0}%' AND a.FmWarehouse_No LIKE '%{1}%'", InUser, OutUser);
            sb.AppendLine(" GROUP BY a.ShopTinID,a.DeliveryID,a.Manual_ID,a.Tin_Date,a.TinShop,ct.Customer_na");
            sb.AppendLine(",a.FmWarehouse_No,w.Warehouse_Na,b.Goods_no,c.ColorID,c.long");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tbDiffData);
            sb.AppendLine("(BillType,BillID,ToBillID,Manual_ID,BillDate,InUser,InUserName,OutUser,OutUserName,Goods_no,ColorID,long");
            sb.AppendLine(" ," + SizeField.GetSizeFieldForInsert(intSizeCount, "原单数$"));
            sb.AppendLine(",原单数$数量)");
            // Source side for shop receipts: the Delivery lines are keyed by the linked ShopTin d,
            // so the filters and BillID follow the shop receipt.
            sb.AppendLine("SELECT '店铺收货',d.ShopTinID,a.DeliveryID,d.Manual_ID,d.Tin_Date,d.TinShop,ct.Customer_na");
            sb.AppendLine(",d.FmWarehouse_No,w.Warehouse_Na,b.Goods_no,c.ColorID,c.long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM Delivery a");
            sb.AppendLine(" INNER JOIN DeliveryGoods b ON a.DeliveryID=b.DeliveryID");
            sb.AppendLine(" INNER JOIN DeliveryDetail c ON c.DeliveryGoodsID=b.DeliveryGoodsID");
            sb.AppendLine(" INNER JOIN ShopTin d on d.DeliveryID=a.DeliveryID");
            sb.AppendLine(" LEFT JOIN Warehouse w on w.Warehouse_No=d.FmWarehouse_No");
            sb.AppendLine(" LEFT JOIN Customer ct on ct.Customer_id=d.TinShop");
            sb.AppendFormat(" WHERE  a.Posted=1 AND d.Posted=1 AND a.Type IN (1,2)  AND d.ShopTinID LIKE '%{0}%'", BillNo);
            sb.AppendFormat(" AND d.Tin_Date>='{0}' AND d.Tin_Date<='{1}'", BillDateBegin, BillDateEnd);
            sb.AppendFormat(" AND d.TinShop LIKE '%{0}%' AND d.FmWarehouse_No LIKE '%{1}%'", InUser, OutUser);
            sb.AppendLine(" GROUP BY d.ShopTinID,a.DeliveryID,d.Manual_ID,d.Tin_Date,d.TinShop,ct.Customer_na");
            sb.AppendLine(",d.FmWarehouse_No,w.Warehouse_Na,b.Goods_no,c.ColorID,c.long");
            da.ExecuteNonQuery(sb.ToString());

            //店铺调入--店铺调出
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tbDiffData);
            sb.AppendLine("(BillType,BillID,ToBillID,Manual_ID,BillDate,InUser,InUserName,OutUser,OutUserName,Goods_no,ColorID,long");
            sb.AppendLine(" ," + SizeField.GetSizeFieldForInsert(intSizeCount, "实收数$"));
            sb.AppendLine(",实收数$数量)");
            // Shop-to-shop transfers are linked through ShopToutID instead of DeliveryID. Both
            // party names come from Customer, through two separate aliases.
            sb.AppendLine("SELECT '店铺调入',a.ShopTinID,a.ShopToutID,a.Manual_ID,a.Tin_Date,a.TinShop,ct.Customer_na");
            sb.AppendLine(",a.ToutShop,cc.Customer_na,b.Goods_no,c.ColorID,c.long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM ShopTin a");
            sb.AppendLine(" INNER JOIN ShopTinSSGoods b ON a.ShopTinID=b.ShopTinID");
            sb.AppendLine(" INNER JOIN ShopTinSSDetail c ON c.ShopTinSSGoodsID=b.ShopTinSSGoodsID");
            sb.AppendLine(" LEFT JOIN Customer ct on ct.Customer_id=a.TinShop");
            sb.AppendLine(" LEFT JOIN Customer cc on cc.Customer_id=a.ToutShop");
            sb.AppendFormat(" WHERE  a.Posted=1 AND a.Type = 2  AND ISNULL(a.ShopToutID,'')<>'' AND a.ShopTinID LIKE '%{0}%'", BillNo);
            sb.AppendFormat(" AND a.Tin_Date>='{0}' AND a.Tin_Date<='{1}'", BillDateBegin, BillDateEnd);
            sb.AppendFormat(" AND a.TinShop LIKE '%{0}%' AND a.ToutShop LIKE '%{1}%'", InUser, OutUser);
            sb.AppendLine(" GROUP BY a.ShopTinID,a.ShopToutID,a.Manual_ID,a.Tin_Date,a.TinShop,ct.Customer_na");
            sb.AppendLine(",a.ToutShop,cc.Customer_na,b.Goods_no,c.ColorID,c.long");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tbDiffData);
            sb.AppendLine("(BillType,BillID,ToBillID,Manual_ID,BillDate,InUser,InUserName,OutUser,OutUserName,Goods_no,ColorID,long");
            sb.AppendLine(" ," + SizeField.GetSizeFieldForInsert(intSizeCount, "原单数$"));
            sb.AppendLine(",原单数$数量)");
            sb.AppendLine("SELECT '店铺调入',d.ShopTinID,a.ShopToutID,d.Manual_ID,d.Tin_Date,d.TinShop,ct.Customer_na");
            sb.AppendLine(",d.ToutShop,cc.Customer_na,b.Goods_no,c.ColorID,c.long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            // The outgoing ShopTout lines are matched to the receiving ShopTin through
            // d.ShopToutID. No Type condition is placed on ShopTout.
            sb.AppendLine(" FROM ShopTout a");
            sb.AppendLine(" INNER JOIN ShopToutGoods b ON a.ShopToutID=b.ShopToutID");
            sb.AppendLine(" INNER JOIN ShopToutDetail c ON c.ShopToutGoodsID=b.ShopToutGoodsID");
            sb.AppendLine(" INNER JOIN ShopTin d on d.ShopToutID=a.ShopToutID");
            sb.AppendLine(" LEFT JOIN Customer ct on ct.Customer_id=d.TinShop");
            sb.AppendLine(" LEFT JOIN Customer cc on cc.Customer_id=d.ToutShop");
            sb.AppendFormat(" WHERE  a.Posted=1 AND d.Posted=1 AND d.ShopTinID LIKE '%{0}%'", BillNo);
            sb.AppendFormat(" AND d.Tin_Date>='{0}' AND d.Tin_Date<='{1}'", BillDateBegin, BillDateEnd);
            sb.AppendFormat(" AND d.TinShop LIKE '%{0}%' AND d.ToutShop LIKE '%{1}%'", InUser, OutUser);
            sb.AppendLine(" GROUP BY d.ShopTinID,a.ShopToutID,d.Manual_ID,d.Tin_Date,d.TinShop,ct.Customer_na");
            sb.AppendLine(",d.ToutShop,cc.Customer_na,b.Goods_no,c.ColorID,c.long");
            da.ExecuteNonQuery(sb.ToString());

            //仓库收退货--店铺退货
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tbDiffData);
            sb.AppendLine("(BillType,BillID,ToBillID,Manual_ID,BillDate,InUser,InUserName,OutUser,OutUserName,Goods_no,ColorID,long");
            sb.AppendLine(" ," + SizeField.GetSizeFieldForInsert(intSizeCount, "实收数$"));
            sb.AppendLine(",实收数$数量)");
            // For returns, PuReceipt Type 3 is linked to a return through DealereturnID, and the
            // sending party is the customer.
            sb.AppendLine("SELECT '仓库收退货',a.PureceiptID,a.DealereturnID,a.Manual_ID,a.Receipt_Date,a.Warehouse_No");
            sb.AppendLine(",w.Warehouse_Na,a.Customer_ID,ct.Customer_na,b.Goods_no,c.ColorID,c.long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine(" FROM PuReceipt a");
            sb.AppendLine(" INNER JOIN PuReceiptSSGoods b ON a.PureceiptID=b.PureceiptID");
            sb.AppendLine(" INNER JOIN PuReceiptSSDetail c ON c.PureceiptSSGoodsID=b.PureceiptSSGoodsID");
            sb.AppendLine(" LEFT JOIN Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine(" LEFT JOIN Customer ct on ct.Customer_id=a.Customer_ID");
            sb.AppendFormat(" WHERE  a.Posted=1 AND a.Type = 3  AND ISNULL(a.DealereturnID,'')<>'' AND a.PureceiptID LIKE '%{0}%'", BillNo);
            sb.AppendFormat(" AND a.Receipt_Date>='{0}' AND a.Receipt_Date<='{1}'", BillDateBegin, BillDateEnd);
            sb.AppendFormat(" AND a.Warehouse_No LIKE '%{0}%' AND a.Customer_ID LIKE '%{1}%'", InUser, OutUser);
            sb.AppendLine(" GROUP BY a.PureceiptID,a.DealereturnID,a.Manual_ID,a.Receipt_Date,a.Warehouse_No");
            sb.AppendLine(",w.Warehouse_Na,a.Customer_ID,ct.Customer_na,b.Goods_no,c.ColorID,c.long");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tbDiffData);
            sb.AppendLine("(BillType,BillID,ToBillID,Manual_ID,BillDate,InUser,InUserName,OutUser,OutUserName,Goods_no,ColorID,long");
            sb.AppendLine(" ," + SizeField.GetSizeFieldForInsert(intSizeCount, "原单数$"));
            sb.AppendLine(",原单数$数量)");
            sb.AppendLine("SELECT '仓库收退货',d.PureceiptID,a.DealereturnID,d.Manual_ID,d.Receipt_Date,d.Warehouse_No");
            sb.AppendLine(",w.Warehouse_Na,d.Customer_id,ct.Customer_na,b.Goods_no,c.ColorID,c.long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendLine("," + SizeField.GetSizeSumField(intSizeCount, "c."));
            // Source side for returns: posted Type 1 returns whose lines are keyed by the linked
            // receipt d.
            sb.AppendLine(" FROM DealeReturn a");
            sb.AppendLine(" INNER JOIN DealeReturnGoods b ON a.DealeReturnID=b.DealeReturnID");
            sb.AppendLine(" INNER JOIN DealeReturnDetail c ON c.DealeReturnGoodsID=b.DealeReturnGoodsID");
            sb.AppendLine(" INNER JOIN PuReceipt d on d.DealereturnID=a.DealereturnID");
            sb.AppendLine(" LEFT JOIN Warehouse w on w.Warehouse_No=d.Warehouse_No");
            sb.AppendLine(" LEFT JOIN Customer ct on ct.Customer_id=d.Customer_ID");
            sb.AppendFormat(" WHERE  a.Posted=1 AND d.Posted=1 AND a.Type = 1  AND d.PureceiptID LIKE '%{0}%'", BillNo);
            sb.AppendFormat(" AND d.Receipt_Date>='{0}' AND d.Receipt_Date<='{1}'", BillDateBegin, BillDateEnd);
            sb.AppendFormat(" AND d.Warehouse_No LIKE '%{0}%' AND d.Customer_ID LIKE '%{1}%'", InUser, OutUser);
            sb.AppendLine(" GROUP BY d.PureceiptID,a.DealereturnID,d.Manual_ID,d.Receipt_Date,d.Warehouse_No");
            sb.AppendLine(",w.Warehouse_Na,d.Customer_id,ct.Customer_na,b.Goods_no,c.ColorID,c.long");
            da.ExecuteNonQuery(sb.ToString());

            // Turns each size column into rows. With intSizeCount = 3, pass 1 creates tbBillData
            // with SELECT INTO, and passes 2 and 3 append to it. If intSizeCount is 0 the loop
            // never runs and tbBillData is never created.
            for (int i = 1; i <= intSizeCount; i++)
            {
                sb.Length = 0;
                // The INSERT prefix is needed only after the first pass, because the table already
                // exists by then.
                if (i != 1)
                    sb.AppendLine("INSERT INTO " + tbBillData);
                sb.AppendLine("SELECT a.BillType,a.BillID,a.ToBillID,a.Manual_ID,a.BillDate,a.InUser,a.InUserName");
                sb.AppendFormat(",a.OutUser,a.OutUserName,a.goods_no,a.ColorID,a.long,vgz.Size");
                // Each pass reads the S{i} column of both groups into the same two output columns,
                // so that every row of tbBillData carries one size's quantities.
                sb.AppendFormat(",ISNULL(实收数$S{0},0) 实收数$数量 \n", i);
                sb.AppendFormat(",ISNULL(原单数$S{0},0) 原单数$数量 \n", i);
                if (i == 1)
                    sb.AppendLine("INTO " + tbBillData);
                sb.AppendLine("from " + tbDiffData + " a ");
                // The inner join takes the size label for column S{i} of that goods number. Goods
                // with no matching vgoodssize row for that column produce no row in this pass.
                sb.AppendFormat("inner join vgoodssize vgz on vgz.goods_no=a.goods_no and vgz.fieldname='S{0}' \n", i);
                // Drops sizes where both sides are zero or NULL, so empty size columns do not add
                // rows.
                sb.AppendLine(" WHERE ISNULL(原单数$S" + i.ToString() + ",0)<>0 OR ISNULL(实收数$S" + i.ToString() + ",0)<>0");
                sb.AppendLine(" GROUP BY a.BillType,a.BillID,a.ToBillID,a.Manual_ID,a.BillDate,a.InUser,a.InUserName");
                sb.AppendFormat(",a.OutUser,a.OutUserName,a.goods_no,a.ColorID,a.long,vgz.Size,ISNULL(实收数$S{0},0),ISNULL(原单数$S{0},0)", i);
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Sums tbBillData per bill, goods, color, length and size into tbRptData with report
        /// column names, then builds the returned dataset from that table.
        /// </summary>
        private DataSet GetResultData(string tbBillData)
        {
            string tbRptData = Generic.GetTmpTableName();

            //将结果数据插入结果数据表中
            sb.Length = 0;
            sb.AppendLine("SELECT a.BillType 单据名称,a.BillID 差异单号,a.Manual_ID 手工单号,a.BillDate 单据日期,a.InUser 收货方编号");
            sb.AppendLine(",a.InUserName 收货方名称,a.OutUser 发货方编号,a.OutUserName 发货方名称,a.goods_no 货号,g.goods_name 货品名称");
            sb.AppendLine(",a.ColorID 颜色,vg.Color 颜色说明,a.long 内长,a.Size 尺码");
            // The difference is the source quantity minus the received quantity, so 10 on the
            // source bill and 8 received gives 2.
            sb.AppendLine(",SUM(ISNULL(原单数$数量,0)) 原数,SUM(ISNULL(实收数$数量,0)) 实数,SUM(ISNULL(原单数$数量,0)-ISNULL(实收数$数量,0)) 差异数");
            sb.AppendLine(" INTO " + tbRptData);
            sb.AppendLine(" FROM " + tbBillData + " a");
            sb.AppendLine(" INNER JOIN Goods g on g.goods_no=a.goods_no");
            // Inner joins to Goods and vGoodsColor drop any row whose goods number or color has no
            // match in those views.
            sb.AppendLine(" INNER JOIN vGoodsColor vg on vg.goods_no=a.goods_no and vg.ColorID=a.ColorID");
            sb.AppendLine(" GROUP BY a.BillType,a.BillID,a.Manual_ID,a.BillDate,a.InUser,a.InUserName");
            sb.AppendLine(",a.OutUser,a.OutUserName,a.goods_no,g.goods_name,a.ColorID,vg.Color,a.long,a.Size");
            // Keeps only the lines where the sums differ. In the example above, 10 against 8 is
            // kept, while 10 against 10 is dropped.
            sb.AppendLine(" HAVING SUM(ISNULL(实收数$数量,0))<>SUM(ISNULL(原单数$数量,0))");
            sb.AppendLine(" ORDER BY a.BillType,a.BillID,a.Manual_ID,a.BillDate,a.InUser,a.InUserName");
            sb.AppendLine(",a.OutUser,a.OutUserName,a.goods_no,g.goods_name,a.ColorID,vg.Color,a.long,a.Size");
            da.ExecuteNonQuery(sb.ToString());

            //提取结果
            DataSet ds = Generic.BuildPageDataTable(da, tbRptData);
            // The first table is renamed, so callers find the rows in a table named ReportData.
            ds.Tables[0].TableName = "ReportData";
            return ds;
        }
    }
}
