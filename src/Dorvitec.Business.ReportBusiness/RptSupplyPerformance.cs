/*
 * Builds a supplier-by-goods receiving summary: purchased, received and returned quantities,
 * on-time and late receipts, and ratios between them. Calculate runs InitData, which creates
 * permission-filtered goods and supplier tables and reads the output spec. pssOpenData then fills
 * five stage tables (returns, receipts, purchases, on-time and late), each keyed by Supply_No,
 * Goods_No and Quantity. GetGoodsList must run after all five, since it unions their keys.
 * GetResultData left-joins every stage onto that list and sums the quantities per supplier and
 * goods.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 供应商商品进货统计表
    /// </summary>
    public class RptSupplyPerformance
    {
        /// <summary>
        /// Caller's condition tables. OtherFilter dates apply to returns, receipts and purchases,
        /// but not to the on-time and late stages.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;
        private string tbSupplyFilter;
        private string tbGoodsFilter;
        /// <summary>
        /// Connection opened by InitData and used by every statement in this class.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Shared query buffer, cleared at the start of each builder.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// Stage temp table names, empty until their builder runs; GetGoodsList and GetResultData
        /// need all five filled first.
        /// </summary>
        private string _PuReturn = "";
        private string _PuReceipt = "";
        private string _Purchase = "";
        private string _TmpGoodsList = "";

        //正常
        private string _NormalList = "";
        //误期
        private string _BehindList = "";

        /// <summary>
        /// Write-only inputs; both must be set before Calculate.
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
            // All later statements go through this single connection, which is opened here if it
            // is closed.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //商品档案
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table's ID column, which every stage joins on; index names are
            // per table, so reusing [ID] below is allowed.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
  
            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da,null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbSupplyFilter));
            
            //行输出项目
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate() 
        {
            // InitData must come first because every builder joins the filter tables it creates.
            InitData();
            return pssOpenData();
        }
        private DataSet pssOpenData()
        {
            sb=new StringBuilder();

            // The return, receipt and purchase stages do not depend on each other. The goods list
            // must follow all five stages.
            GetPuReturnData();
            GetPuPuReceiptData();
            GetPurchaseData();
            GetNormalData();
            GetBehindData();
            GetGoodsList();
            DataSet dsInfo = GetResultData();
            return dsInfo;
        }

        /// <summary>
        /// 退货数
        /// </summary>
        public void GetPuReturnData()
        {
            _PuReturn = Generic.GetTmpTableName();
            string strWhere="";

            sb.Length = 0;
            // Uses goods-level quantities from the Goods table, with no size breakdown.
            sb.AppendLine("SELECT r.Supply_No,d.Goods_No,d.Quantity");
            sb.AppendLine(string.Format("INTO {0}", _PuReturn));
            sb.AppendLine("FROM PuReturn r");
            sb.AppendLine("INNER JOIN PuReturnGoods d ON r.PuReturnID= d.PuReturnID");
            sb.AppendLine(string.Format("INNER JOIN {0} g ON d.Goods_NO = g.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} s ON r.Supply_No = s.ID", tbSupplyFilter));
            sb.AppendLine("WHERE r.Posted=1");
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] dr = null;
                //起始日期
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
                if (dr.Length != 0)
                {
                    // DateBegin and DateEnd filter returns on their own Receipt_Date. Quotes are
                    // doubled as in the other stages.
                    strWhere += "and r.Receipt_Date>='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
                }
                //截至日期
                dr = null;
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
                if (dr.Length != 0)
                {
                    strWhere += "and r.Receipt_Date<='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
                }
                
            }
            sb.AppendLine(strWhere);
            // A GROUP BY with no aggregate keeps one row per distinct Supply_No, Goods_No and
            // Quantity.
            sb.AppendLine("GROUP BY r.Supply_No,Goods_No,Quantity");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 回货数
        /// </summary>
        public void GetPuPuReceiptData()
        {
            _PuReceipt = Generic.GetTmpTableName();
            string strWhere = "";

            sb.Length = 0;
            sb.AppendLine("SELECT  r.Supply_No,d.Goods_No,d.Quantity");
            sb.AppendLine(string.Format("INTO {0}", _PuReceipt));
            sb.AppendLine("FROM PuReceipt r");
            sb.AppendLine("INNER JOIN PuReceiptGoods d ON r.PuReceiptID= d.PuReceiptID");
            sb.AppendLine(string.Format("INNER JOIN {0} g ON d.Goods_NO = g.ID", tbGoodsFilter));
            sb.AppendLine(string.Format("INNER JOIN {0} s ON r.Supply_No = s.ID", tbSupplyFilter));
            sb.AppendLine("WHERE r.Posted=1");
            // Only posted receipts of Type 1 are counted; the date range applies to the receipt
            // date.
            sb.AppendLine("AND r.Type=1");
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] dr = null;
                //起始日期
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
                if (dr.Length != 0)
                {
                    strWhere += "and r.Receipt_Date>='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
                }
                //截至日期
                dr = null;
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
                if (dr.Length != 0)
                {
                    strWhere += "and r.Receipt_Date<='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
                }
                
            }
            sb.AppendLine(strWhere);
            sb.AppendLine("GROUP BY r.Supply_No,Goods_No,Quantity");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 采购数
        /// </summary>
        public void GetPurchaseData()
        {
            _Purchase = Generic.GetTmpTableName();
            string strWhere = "";
      
            sb.Length = 0;
            sb.AppendLine("SELECT  r.Supply_No,d.Goods_No,d.Quantity");
            sb.AppendLine(string.Format("INTO {0}", _Purchase));
            sb.AppendLine("FROM Purchase r");
            sb.AppendLine("INNER JOIN PurchaseGoods d ON r.Purchase_ID= d.Purchase_ID");
            //商品过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} g ON d.Goods_NO = g.ID", tbGoodsFilter));
            //供应商过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} s ON r.Supply_No = s.ID", tbSupplyFilter));
            sb.AppendLine("WHERE r.Posted=1");
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] dr = null;
                 //起始日期
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
                if (dr.Length != 0)
                {
                    // Purchases are limited by Purch_Date rather than by a receipt date.
                    strWhere += "and r.Purch_Date>='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
                }
                //截至日期
                 dr = null;
                dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
                if (dr.Length != 0)
                {
                    strWhere += "and r.Purch_Date<='" + dr[0]["Data"].ToString().Replace("'", "''") + "' \n";
                }
               
            }
            sb.AppendLine(strWhere);
            sb.AppendLine("GROUP BY r.Supply_No,Goods_No,Quantity");
            da.ExecuteNonQuery(sb.ToString());
        }

        public void GetNormalData()
        {
            _NormalList = Generic.GetTmpTableName();

            sb.Length = 0;
            // Quantities come from PurchaseGoods, the ordered lines of the receipt's purchase
            // order, while Supply_No comes from the receipt.
            sb.AppendLine("SELECT r.Supply_No,d.Goods_No,d.Quantity");
            sb.AppendLine(string.Format("INTO {0}", _NormalList));
            sb.AppendLine("FROM PuReceipt r");
            sb.AppendLine("INNER JOIN Purchase pu ON r.Purchase_ID= pu.Purchase_ID");
            sb.AppendLine("INNER JOIN PurchaseGoods d ON r.Purchase_ID= d.Purchase_ID");
            //商品过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} g ON d.Goods_NO = g.ID", tbGoodsFilter));
            //供应商过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} s ON r.Supply_No = s.ID", tbSupplyFilter));
            // A receipt counts as on time when its date is on or before the line's Deliver_Date.
            // No OtherFilter date range applies here.
            sb.AppendLine("WHERE r.Receipt_Date<=d.Deliver_Date");
            sb.AppendLine("AND r.Posted=1");
            sb.AppendLine("GROUP BY r.Supply_No,Goods_No,Quantity");
            da.ExecuteNonQuery(sb.ToString());
        }

        public void GetBehindData()
        {
            _BehindList = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT r.Supply_No,d.Goods_No,d.Quantity");
            sb.AppendLine(string.Format("INTO {0}", _BehindList));
            sb.AppendLine("FROM PuReceipt r");
            sb.AppendLine("INNER JOIN Purchase pu ON r.Purchase_ID=pu.Purchase_ID");
            sb.AppendLine("INNER JOIN PurchaseGoods d ON r.Purchase_ID= d.Purchase_ID");
            //商品过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} g ON d.Goods_NO = g.ID", tbGoodsFilter));
            //供应商过滤条件--根据用户权限过滤
            sb.AppendLine(string.Format("INNER JOIN {0} s ON r.Supply_No = s.ID", tbSupplyFilter));
            // The opposite comparison to the on-time stage: due on the 10th and received on the
            // 12th counts here, while received on the 10th counts as on time.
            sb.AppendLine("WHERE r.Receipt_Date>d.Deliver_Date");
            sb.AppendLine("AND r.Posted=1");
            sb.AppendLine("GROUP BY r.Supply_No,Goods_No,Quantity");
            da.ExecuteNonQuery(sb.ToString());
        }

        public void GetGoodsList()
        {
            _TmpGoodsList = Generic.GetTmpTableName();
            sb.Length = 0;
            // UNION removes duplicates, giving one row per Supply_No and Goods_No pair found in
            // any of the five stages.
            sb.AppendLine(string.Format("SELECT Supply_No,Goods_No INTO {1} FROM {0}",_Purchase,_TmpGoodsList));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Supply_No,Goods_No FROM {0}",_PuReceipt));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Supply_No,Goods_No FROM {0}",_PuReturn));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Supply_No,Goods_No FROM {0}",_NormalList));
            sb.AppendLine("Union");
            sb.AppendLine(string.Format("SELECT Supply_No,Goods_No FROM {0}",_BehindList));

            da.ExecuteNonQuery(sb.ToString());
        }

        private DataSet GetResultData()
        {
            // A leading ", " is added only when the output spec has items, so an empty spec adds
            // nothing to the fixed select list.
            string OutItem = string.IsNullOrEmpty(outItemHelper.OutItem) == true ? "" : ", " + outItemHelper.OutItem;
            // The spec's GROUP BY keyword is stripped so its items can join the fixed GROUP BY;
            // for example "GROUP BY x" becomes ",  x".
            string GroupItem = string.IsNullOrEmpty(outItemHelper.GroupItem) == true ? "" : ", " + outItemHelper.GroupItem.Replace("GROUP BY", "");

            string tmpTableName = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("Select r.Supply_No AS 供应商编号, s.Supply_Abv AS 供应商名称"+OutItem);
            // Ratios are computed per joined row and then summed, and the 1.0 factor forces
            // decimal division. Purchased 100 over received 80 gives 1.25. Where no receipt row
            // matched, ag.Quantity is NULL, the ELSE branch yields NULL, and SUM skips it.
            sb.AppendLine(",SUM(ISNULL(pg.Quantity, 0)) AS 采购数,SUM(ISNULL(ag.Quantity, 0)) AS 回货数,SUM( CASE WHEN ag.Quantity=0 THEN 0 ELSE CAST((1.0 *pg.Quantity)/ ag.Quantity AS Decimal(9,2)) END) AS 回货比");
            sb.AppendLine(",SUM(ISNULL(rg.Quantity, 0)) AS 退货数,SUM(CASE WHEN ag.Quantity=0 THEN 0 ELSE CAST((1.0 *rg.Quantity)/ag.Quantity AS Decimal(9,2)) END) AS 退货率");
            // The late share is late quantity over receipts; for example, 20 late against 80
            // received gives 0.25.
            sb.AppendLine(",SUM(ISNULL(ng.Quantity, 0)) AS 正常回货,SUM(ISNULL(bg.Quantity, 0)) AS 误期回货,SUM(CASE WHEN ag.Quantity=0 THEN 0 ELSE CAST((1.0 *bg.Quantity)/ag.Quantity AS Decimal(9,2)) END) AS 误期占比");
            sb.AppendLine(" INTO " + tmpTableName);
            sb.AppendLine(" FROM " + _TmpGoodsList + " r");
            sb.AppendLine("LEFT JOIN Supply s ON r.Supply_No = s.Supply_No");
            sb.AppendLine("LEFT JOIN Goods g ON r.Goods_No = g.Goods_No");
            // Stage tables are joined on Goods_No only, not on Supply_No, so every stage row for
            // that goods joins each list row and is summed in.
            sb.AppendLine(string.Format("LEFT JOIN {0} pg ON r.Goods_No= pg.Goods_No",_Purchase));
            sb.AppendLine(string.Format("LEFT JOIN {0} rg ON r.Goods_No= rg.Goods_No",_PuReturn));
            sb.AppendLine(string.Format("LEFT JOIN {0} ag ON r.Goods_No= ag.Goods_No",_PuReceipt));
            sb.AppendLine(string.Format("LEFT JOIN {0} ng ON r.Goods_No= ng.Goods_No",_NormalList));
            sb.AppendLine(string.Format("LEFT JOIN {0} bg ON r.Goods_No= bg.Goods_No",_BehindList));
            // Grouping yields one row per supplier and goods, plus any group items from the spec.
            sb.AppendLine("GROUP BY r.Supply_No, s.Supply_Abv, r.Goods_No,g.Goods_Name"+ GroupItem);

            da.ExecuteNonQuery(sb.ToString());
            // The finished temp table is read back into a DataSet through Generic on the same
            // connection.
            DataSet ds = Generic.BuildPageDataTable(da, tmpTableName);
            return ds;
        }
    }
}
