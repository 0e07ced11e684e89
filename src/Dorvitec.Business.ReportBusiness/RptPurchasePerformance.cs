/*
 * Builds a purchase tracking report that follows each purchase order line (order, goods, color,
 * length) through arrival notices, receipts and returns. Calculate opens one connection. InitData
 * builds the permission-filtered goods and supplier tables and reads the output-column spec.
 * pssOpenData then runs a fixed chain of SELECT INTO statements. GetPurchaseData must run first,
 * because the return, receipt and arrival steps all inner-join the purchase table it creates, and
 * GetGoodsList must follow all four, since it unions their keys. GetResultData left-joins every
 * stage table onto that key list, adds size, subtotal and completion-rate columns, and a
 * size-class table is appended to the returned DataSet.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 采购明细跟踪表
    /// </summary>
    public class RptPurchasePerformance
    {
        /// <summary>
        /// Condition tables from the caller. GoodsFilter, SupplyFilter and OtherFilter are checked
        /// with Contains, while OutItem is read in InitData without a check.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Names of the filter tables returned by Generic for this user. Every stage query
        /// inner-joins both on ID, so goods or suppliers outside these tables never enter the
        /// report.
        /// </summary>
        private string tbSupplyFilter;
        private string tbGoodsFilter;
        /// <summary>
        /// Connection created and opened in InitData and disposed by Calculate; every statement in
        /// this class runs through it.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Shared query buffer. Each builder clears it with Length = 0 before appending, so
        /// builders must run one after another, never interleaved.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns; passed to every SizeField call and used as the bound of the
        /// per-size loop in GetResultData, which reads columns S1 to Sn from the stage tables.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();

        /// <summary>
        /// Extra purchase conditions collected from OtherFilter in GetPurchaseData. Each piece
        /// starts with "and" so it can follow the WHERE r.Posted=1 line directly.
        /// </summary>
        string strWhere = "";

        /// <summary>
        /// Temp table names for each stage, empty until the matching builder runs. Note that
        /// _PuReceipt is filled by GetArrivalData from the PuReceipt tables, and _Arrival by
        /// GetPuPuReceiptData from the Arrival tables.
        /// </summary>
        private string _PuReturn = "";
        private string _PuReceipt = "";
        private string _Arrival = "";
        private string _Purchase = "";
        private string _TmpGoodsList = "";

        /// <summary>
        /// Write-only inputs. Both DsCondition and UserNo must be set before Calculate, since
        /// InitData reads them directly.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        private void InitData()
        {
            da = new DataAccess();
            // A fresh connection is attached with ManualConnection set, so the statements below
            // all go through this one connection; it is opened only if it arrives closed.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //商品档案
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                // A supplied GoodsFilter table is passed on together with the user number;
                // otherwise null is passed in its place.
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table on ID, the column every stage query joins on. SQL Server
            // index names only need to be unique per table, so reusing [ID] for the supplier table
            // below does not clash.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbSupplyFilter));

            //行输出项目
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }

        /// <summary>
        /// Runs InitData and then the report chain. The finally block disposes the connection
        /// whether the chain returns or throws, so the returned DataSet must already hold all its
        /// data.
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
                if (da != null && da.Connection != null)
                {
                    da.Connection.Dispose();
                }
            }
        }

        private DataSet pssOpenData()
        {
            // Replaces the shared buffer at the start of each run.
            sb = new StringBuilder();

            // Order matters here. Purchases come first because the next three join _Purchase, the
            // goods list comes after all four stages, and the result comes last.
            GetPurchaseData();
            GetPuReturnData();
            GetPuPuReceiptData();
            GetArrivalData();
            GetGoodsList();
            DataSet dsInfo = GetResultData();
            // A DataTable can belong to only one DataSet, and Tables.Add throws if it already has
            // an owner. So the size table is detached first, then renamed SizeClass and added.
            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);
            if (dtSize.DataSet != null) dtSize.DataSet.Tables.Remove(dtSize);
            dtSize.TableName = "SizeClass";
            dsInfo.Tables.Add(dtSize);
            return dsInfo;
        }

        /// <summary>
        /// 退货数
        /// </summary>
        public void GetPuReturnData()
        {
            _PuReturn = Generic.GetTmpTableName();
            sb.Length = 0;
            // Key columns are taken from ph, so each return is counted only against order lines
            // already present in _Purchase, including its date and order-number filters.
            sb.AppendLine("SELECT r.Purchase_ID,ph.Goods_No,ph.ColorID,ph.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "de.", ""));
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "de.") + " AS Quantity");
            sb.AppendLine(string.Format("INTO {0}", _PuReturn));
            sb.AppendLine("FROM PuReturn r");
            sb.AppendLine(string.Format("INNER JOIN {0} ph ON r.Purchase_ID=ph.Purchase_ID", _Purchase));
            sb.AppendLine("INNER JOIN PuReturnGoods d ON r.PuReturnID= d.PuReturnID AND ph.Goods_No=d.Goods_No");
            sb.AppendLine("INNER JOIN PuReturnDetail de ON d.PuReturnGoodsID= de.PuReturnGoodsID AND ph.ColorID=de.ColorID And ph.Long=de.Long");
            //商品过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} g ON d.Goods_NO = g.ID", tbGoodsFilter));
            //供应商过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} s ON r.Supply_No = s.ID", tbSupplyFilter));

            // Returns need only Posted=1; unlike receipts and arrivals there is no Type condition.
            sb.AppendLine("WHERE r.Posted=1");
            // Yields one row per order, goods, color and length, with summed size columns and a
            // summed Quantity.
            sb.AppendLine("GROUP BY r.Purchase_ID,ph.Goods_No,ph.ColorID,ph.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 回货数
        /// </summary>
        public void GetArrivalData()
        {
            // MAX(Receipt_Date) keeps the latest receipt date when one order line has several
            // receipts.
            _PuReceipt = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT  r.Purchase_ID,MAX(r.Receipt_Date) Receipt_Date,ph.Goods_No,ph.ColorID,ph.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "de.", ""));
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "de.") + " AS Quantity");
            sb.AppendLine(string.Format("INTO {0}", _PuReceipt));
            sb.AppendLine("FROM PuReceipt r");
            sb.AppendLine(string.Format("INNER JOIN {0} ph ON r.Purchase_ID=ph.Purchase_ID", _Purchase));
            sb.AppendLine("INNER JOIN PuReceiptGoods d ON r.PuReceiptID= d.PuReceiptID AND ph.Goods_No=d.Goods_No");
            sb.AppendLine("INNER JOIN PuReceiptDetail de ON d.PuReceiptGoodsID= de.PuReceiptGoodsID AND ph.ColorID=de.ColorID And ph.Long=de.Long");
            //商品过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} g ON d.Goods_NO = g.ID", tbGoodsFilter));
            //供应商过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} s ON r.Supply_No = s.ID", tbSupplyFilter));
            sb.AppendLine("WHERE r.Posted=1");
            // Only posted receipts of Type 1 are counted.
            sb.AppendLine("AND r.Type=1");
            sb.AppendLine("GROUP BY r.Purchase_ID,ph.Goods_No,ph.ColorID,ph.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 回货通知数
        /// </summary>
        public void GetPuPuReceiptData()
        {
            // Same join pattern and Type 1 filter as receipts, applied to the Arrival tables, with
            // no date column kept.
            _Arrival = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT r.Purchase_ID,ph.Goods_No,ph.ColorID,ph.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "de.", ""));
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "de.") + " AS Quantity");
            sb.AppendLine(string.Format("INTO {0}", _Arrival));
            sb.AppendLine("FROM Arrival r");
            sb.AppendLine(string.Format("INNER JOIN {0} ph ON r.Purchase_ID=ph.Purchase_ID", _Purchase));
            sb.AppendLine("INNER JOIN ArrivalGoods d ON r.ArrivalID= d.ArrivalID AND ph.Goods_No=d.Goods_No");
            sb.AppendLine("INNER JOIN ArrivalDetail de ON d.ArrivalGoodsID= de.ArrivalGoodsID AND ph.ColorID=de.ColorID And ph.Long=de.Long");
            //商品过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} g ON d.Goods_No = g.ID", tbGoodsFilter));
            //供应商过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} s ON r.Supply_No = s.ID", tbSupplyFilter));
            sb.AppendLine("WHERE r.Posted=1");
            sb.AppendLine("AND r.Type=1");
            sb.AppendLine("GROUP BY r.Purchase_ID,ph.Goods_No,ph.ColorID,ph.Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 采购数
        /// </summary>
        public void GetPurchaseData()
        {
            // Base stage. Its table decides which order lines the other stages can match, so the
            // OtherFilter conditions applied here also limit the return, receipt and arrival
            // columns.
            _Purchase = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT  r.Purchase_ID,r.Purch_Date,d.Deliver_Date,d.Goods_No,pd.ColorID,pd.Long");
            sb.AppendLine(", " + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
            sb.AppendLine(", " + SizeField.GetSizeSumField(intSizeCount, "") + " AS Quantity");
            sb.AppendLine(string.Format("INTO {0}", _Purchase));
            sb.AppendLine("FROM Purchase r");
            sb.AppendLine("INNER JOIN PurchaseGoods d ON r.Purchase_ID= d.Purchase_ID");
            sb.AppendLine("INNER JOIN PurchaseDetail pd ON d.PurchaseGoodsID= pd.PurchaseGoodsID");
            //商品过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} g ON d.Goods_No = g.ID", tbGoodsFilter));
            //供应商过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} s ON r.Supply_No = s.ID", tbSupplyFilter));
            sb.AppendLine("WHERE r.Posted=1");
            // OtherFilter rows are looked up by ID and only the first match's Data is used. An ID
            // that is absent adds no condition.
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] dr = null;
                //起始日期
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
                if (dr.Length != 0)
                {
                    // Single quotes in the value are doubled to keep it inside the SQL literal;
                    // for example O'Brien is written as 'O''Brien'.
                    strWhere += "and r.Purch_Date>='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
                }
                //截至日期
                dr = null;
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
                if (dr.Length != 0)
                {
                    strWhere += "and r.Purch_Date<='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
                }
                //交期起始日期
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'Deliver_DateBegin'");
                if (dr.Length != 0)
                {
                    strWhere += "and d.Deliver_Date>='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
                }
                //交期截至日期
                dr = null;
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'Deliver_DateEnd'");
                if (dr.Length != 0)
                {
                    strWhere += "and d.Deliver_Date<='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
                }
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillID'");
                if (dr.Length != 0)
                {
                    // Substring match on the order number: a value of 123 matches ABC1234.
                    strWhere += string.Format("and r.Purchase_ID like '%{0}%'  \n", dr[0]["Data"].ToString().Replace("'", "''"));
                }
                //对方单号
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'Manual_ID'");
                if (dr.Length != 0)
                {
                    strWhere += string.Format("and r.Manual_ID like '%{0}%'   \n", dr[0]["Data"].ToString().Replace("'", "''"));
                }
            }
            sb.AppendLine(strWhere);
            sb.AppendLine("GROUP BY r.Purchase_ID,r.Purch_Date,d.Deliver_Date,Goods_No,ColorID,Long");
            da.ExecuteNonQuery(sb.ToString());
        }

        public void GetGoodsList()
        {
            _TmpGoodsList = Generic.GetTmpTableName();
            sb.Length = 0;
            // The INTO in the first SELECT creates the table from the whole UNION. UNION removes
            // duplicates, so each order, goods, color and length key appears once even when
            // several stages contain it.
            sb.AppendLine(string.Format("SELECT Purchase_ID,Goods_No,ColorID,Long INTO {1} FROM {0}", _Purchase, _TmpGoodsList));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Purchase_ID,Goods_No,ColorID,Long FROM {0}", _PuReceipt));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Purchase_ID,Goods_No,ColorID,Long FROM {0}", _PuReturn));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Purchase_ID,Goods_No,ColorID,Long FROM {0}", _Arrival));

            da.ExecuteNonQuery(sb.ToString());
        }

        private DataSet GetResultData()
        {
            string tmpTableName = Generic.GetTmpTableName();
            string OutItem = outItemHelper.OutItem;
            string GroupItem = outItemHelper.GroupItem;
            string OrderItem = outItemHelper.OrderItem;

            // The #完成率# marker becomes (receipts − returns) / purchases × 100, rounded to 2
            // decimals with a % suffix. For example, purchase 200, receipt 150 and return 10 give
            // 70.00%. If either sum is zero the CASE has no ELSE branch, so the value is NULL.
            OutItem = OutItem.Replace("#完成率#", "CASE WHEN SUM(ISNULL(pg.Quantity, 0))<>0 AND SUM(ISNULL(pug.Quantity, 0) - ISNULL(rg.Quantity, 0))<>0 THEN CONVERT(VARCHAR(30),CONVERT(DECIMAL(20,2),100.00*SUM(ISNULL(pug.Quantity, 0) - ISNULL(rg.Quantity, 0))/SUM(ISNULL(pg.Quantity, 0))))+'%' END As [完成率]");
            // #尺码# requests per-size columns and #小计# requests subtotals. Both markers are
            // stripped from OutItem below, and the generated columns are appended in their place.
            bool IsSize = OutItem.Contains("#尺码#");
            bool IsSum = OutItem.Contains("#小计#");

            sb.Length = 0;
            if (IsSize)
            {
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "pg.", "采购数$"));
                if (IsSum) sb.AppendLine(",SUM(ISNULL(pg.Quantity, 0)) AS 采购数$小计");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "rg.", "退货数$"));
                if (IsSum) sb.AppendLine(",SUM(ISNULL(rg.Quantity, 0)) AS 退货数$小计");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "ag.", "通知数$"));
                if (IsSum) sb.AppendLine(",SUM(ISNULL(ag.Quantity, 0)) AS 通知数$小计");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "pug.", "回货数$"));
                if (IsSum) sb.AppendLine(",SUM(ISNULL(pug.Quantity, 0)) AS 回货数$小计");
                // For each size i: net = receipts − returns, and owed = purchases − receipts +
                // returns. With S2 bought 50, received 40 and returned 5, net is 35 and owed is
                // 15.
                for (int i = 1; i <= intSizeCount; i++ )
                {
                    sb.AppendLine(string.Format(",SUM(ISNULL(pug.S{0}, 0)) - SUM(ISNULL(rg.S{0}, 0)) as '净货数$S{0}'", i));
                    sb.AppendLine(string.Format(",SUM(ISNULL(pg.S{0}, 0)-ISNULL(pug.S{0}, 0)) + SUM(ISNULL(rg.S{0}, 0)) as '欠数$S{0}'", i));
                }
                if (IsSum) sb.AppendLine(",SUM(ISNULL(pug.Quantity, 0)) - SUM(ISNULL(rg.Quantity, 0)) as '净货数$小计'");
                if (IsSum) sb.AppendLine(",SUM(ISNULL(pg.Quantity, 0)-ISNULL(pug.Quantity, 0)) + SUM(ISNULL(rg.Quantity, 0)) as '欠数$小计'");
            }
            else
            {
                // Without per-size columns, the subtotal variants of the same six figures are
                // built from Quantity only.
                if (IsSum)
                {
                    sb.AppendLine(",SUM(ISNULL(pg.Quantity, 0)) AS 采购数$小计");
                    sb.AppendLine(",SUM(ISNULL(rg.Quantity, 0)) AS 退货数$小计");
                    sb.AppendLine(",SUM(ISNULL(ag.Quantity, 0)) AS 通知数$小计");
                    sb.AppendLine(",SUM(ISNULL(pug.Quantity, 0)) AS 回货数$小计");
                    sb.AppendLine(",SUM(ISNULL(pug.Quantity, 0)) - SUM(ISNULL(rg.Quantity, 0)) as '净货数$小计'");
                    sb.AppendLine(",SUM(ISNULL(pg.Quantity, 0)-ISNULL(pug.Quantity, 0)) + SUM(ISNULL(rg.Quantity, 0)) as '欠数$小计'");
                }
            }
            string sql = sb.ToString();
            // Both ",#x#" and ", #x#" spellings are removed. Every generated column begins with a
            // comma, so it appends straight after the remaining items.
            OutItem = OutItem.Replace(",#尺码#", "").Replace(", #尺码#", "");
            OutItem = OutItem.Replace(",#小计#", "").Replace(", #小计#", "");
            OutItem += sql;

            sb.Length = 0;
            sb.AppendLine(" SELECT " + OutItem);
            sb.AppendLine(" INTO " + tmpTableName);
            sb.AppendLine(" FROM " + _TmpGoodsList + " r");
            // Purchase pur supplies Supply_No for the supplier join. Each stage is left-joined on
            // the full four-part key, so a missing stage row yields NULLs that ISNULL turns into
            // 0.
            sb.AppendLine(" LEFT JOIN Purchase pur ON r.Purchase_ID= pur.Purchase_ID");
            sb.AppendLine(string.Format("LEFT JOIN {0} pg ON r.Purchase_ID= pg.Purchase_ID AND r.Goods_No = pg.Goods_No AND r.ColorID=pg.ColorID AND r.Long=pg.Long", _Purchase));
            sb.AppendLine(string.Format("LEFT JOIN {0} rg ON r.Purchase_ID= rg.Purchase_ID AND r.Goods_No = rg.Goods_No AND r.ColorID=rg.ColorID AND r.Long=rg.Long", _PuReturn));
            sb.AppendLine(string.Format("LEFT JOIN {0} pug ON r.Purchase_ID= pug.Purchase_ID AND r.Goods_No = pug.Goods_No AND r.ColorID=pug.ColorID AND r.Long=pug.Long", _PuReceipt));
            sb.AppendLine(string.Format("LEFT JOIN {0} ag ON r.Purchase_ID= ag.Purchase_ID AND r.Goods_No = ag.Goods_No AND r.ColorID=ag.ColorID AND r.Long=ag.Long", _Arrival));
            sb.AppendLine("INNER JOIN Supply s ON pur.Supply_No = s.Supply_No");
            sb.AppendLine("INNER JOIN Goods g ON r.Goods_No = g.Goods_No");
            // Color and length are joined through pg. Every key in the list was copied from
            // _Purchase, so a pg row with that key exists.
            sb.AppendLine("INNER JOIN DictColor c ON pg.ColorID = c.ColorID");
            sb.AppendLine("INNER JOIN Dictlong l ON pg.Long =l.long");
            // Group and order clauses from the output spec are appended as they are.
            sb.AppendLine(GroupItem);
            sb.AppendLine(OrderItem);

            da.ExecuteNonQuery(sb.ToString());
            // The finished temp table is read back into a DataSet through Generic on the same
            // connection.
            DataSet ds = Generic.BuildPageDataTable(da, tmpTableName);
            return ds;
        }
    }
}
