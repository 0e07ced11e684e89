/*
 * Builds a customer retail price report. Calculate runs InitData, which sets up the connection,
 * the rights-based customer and goods filter tables indexed on ID, the output item settings and
 * the optional InStock flag. CalData then picks the customer and goods lists, either from the
 * filters or from current stock, and runs p_GetCustomerGoodsRetailPrice into tbGoodsPrice. It
 * works out each pair's tag prices and joins both into tmpTable. pssOpenData selects from
 * tmpTable, with columns, grouping and order supplied by OutItemHelper. GetSecondDetail is
 * separate: it lists the lines of one price adjustment, opening its own connection when da is
 * null.
 */
using System;
using System.Text;
using System.Data;

using Torvoza.Common.Dal;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptCustRPrice
    {
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Replaced in InitData by the helper that Generic.GetOutItem builds from the OutItem
        /// table.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();//数码栏数

        #region 内部变量

        private DataSet _DsCondition;                         // 输入的所有条件的数据集
        private string _UserNo;                              // 当前用户
        private string tbCustomerFilter;                     //客户表
        private string tbGoodsFilter;                        //商品表
        /// <summary>
        /// Receives the final customer, goods and price rows from CalData; pssOpenData reads it as
        /// alias a.
        /// </summary>
        private string tmpTable = Generic.GetTmpTableName(); // 临时表
        private string tbGoodsPrice = Generic.GetTmpTableName(); // 商品吊牌价的临时表
        /// <summary>
        /// Set to true only by an OtherFilter row with ID 'InStock' whose Data converts to true.
        /// </summary>
        private bool inStock = false; // 是否排除无库存的商品
        /// <summary>
        /// Filled by GetStockByCust, which runs only when inStock is true; until then it is empty.
        /// </summary>
        private string _stockTable = string.Empty; // 库存临时表

        private DataAccess da;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { this._UserNo = value; }
        }
        #endregion
        #region GetData
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);

            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // The index on ID serves the EXISTS lookups by ID that CalData runs against this
            // table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);

            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
           
            // Unlike the other condition tables, OutItem is read without a Contains check, so the
            // condition set is expected to carry it.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

            // 读取其他设置，主要是是否排除无库存，逐个店铺排除无库存的商品
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'InStock'");
                // Only the first matching row counts. A Data value that Convert.ToBoolean cannot
                // read, such as "yes" or DBNull, throws.
                if (rows != null && rows.Length > 0 && Convert.ToBoolean(rows[0]["Data"]))
                {
                    this.inStock = true;
                }
            }
        }
        #endregion
        /// <summary>
        /// 客户零售价格表
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            InitData();
            try
            {
                // The finally block runs whether pssOpenData returns or throws. Setting da to null
                // makes a later GetSecondDetail call open a fresh connection.
                return pssOpenData();
            }
            finally
            {
                da.Close();
                da.ManualConnection = false;
                da = null;
            }

        }

        #region 客户零售价格的方法

        /// <summary>
        /// 客户零售价格的方法
        /// </summary>
        /// <returns>客户零售价格表</returns>
        private DataSet pssOpenData()
        {
            sb = new StringBuilder();

            // 计算最后的数据保存到tmpTable中
            this.CalData();

            // 取得输出字段组合字符串
            string strOutItem = this.outItemHelper.OutItem;
            string outTable = this.outItemHelper.GroupItem;
            string IDTable = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("select " + strOutItem);
            sb.AppendLine(" from  " + this.tmpTable);
            sb.AppendLine("  as a ");
            sb.AppendLine(" left join goods as g on a.goods_no=g.goods_no");
            // GroupItem and OrderItem are appended as raw clause text after the goods join, so the
            // helper must supply complete SQL fragments.
            sb.AppendLine(outTable);
            sb.AppendLine(this.outItemHelper.OrderItem);
            return da.ExecuteQueryDataSet(sb.ToString());

        }

        /// <summary>
        /// 计算数据
        /// </summary>
        private void CalData()
        {
            string tmpCustomerTable = Generic.GetTmpTableName();
            string tmpGoodsTable = Generic.GetTmpTableName();
            string strCustSql = string.Empty;
            string strGoodsSql = string.Empty;
            
            // With inStock, the distinct customers and goods in the stock table become the lists,
            // so only pairs with positive stock are priced. Otherwise the filter IDs are copied
            // under the names Customer_ID and Goods_No.
            if (this.inStock)
            {
                this.GetStockByCust();

                strCustSql = string.Format(" Select DISTINCT Customer_ID into {0} From {1}", tmpCustomerTable, _stockTable);
                strGoodsSql = string.Format(" Select DISTINCT Goods_No into {0} From {1}", tmpGoodsTable, _stockTable);
            }
            else
            {
                strCustSql = string.Format(" Select ID AS Customer_ID into {0} From {1}", tmpCustomerTable, tbCustomerFilter);
                strGoodsSql = string.Format(" Select ID AS Goods_No into {0} From {1}",tmpGoodsTable,tbGoodsFilter);
            }

            da.ExecuteNonQuery(strCustSql);
            da.ExecuteNonQuery(strGoodsSql);

            

            // 计算价格
            sb.Length = 0;
            sb.AppendLine("EXEC p_GetCustomerGoodsRetailPrice ");
            // @Customer_ID and @Date are passed as empty strings; the customer and goods lists
            // reach the procedure through the two table names.
            sb.AppendLine(string.Format("@Customer_ID = '{0}',", string.Empty));
            sb.AppendLine(string.Format("@CustomerTable = '{0}', ",tmpCustomerTable));
            sb.AppendLine(string.Format("@GoodsTable = '{0}', ",tmpGoodsTable));
            sb.AppendLine(string.Format("@Date = '{0}', ",string.Empty));
            sb.AppendLine(string.Format("@DataTable = '{0}' ",this.tbGoodsPrice));
            da.ExecuteNonQuery(sb.ToString());
            
            // 取出计算价格和吊牌价
            string tmpTablePrice = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" Select a.Customer_ID,a.Abbrev,g.Goods_No ");
            // Chooses the tag price column named by the customer's DpPriceType. Any value outside
            // 吊牌价2 to 吊牌价12 falls back to UnitPrice, and a null result becomes 0; for example,
            // '吊牌价5' takes g.DpPrice5.
            sb.AppendLine("  , ISNULL(CASE WHEN a.DpPriceType = '吊牌价2' THEN DpPrice2");
            sb.AppendLine("    WHEN a.DpPriceType = '吊牌价3' THEN g.DpPrice3");
            sb.AppendLine("    WHEN a.DpPriceType = '吊牌价4' THEN g.DpPrice4");
            sb.AppendLine("    WHEN a.DpPriceType = '吊牌价5' THEN g.DpPrice5");
            sb.AppendLine("    WHEN a.DpPriceType = '吊牌价6' THEN g.DpPrice6");
            sb.AppendLine("    WHEN a.DpPriceType = '吊牌价7' THEN g.DpPrice7");
            sb.AppendLine("    WHEN a.DpPriceType = '吊牌价8' THEN g.DpPrice8");
            sb.AppendLine("    WHEN a.DpPriceType = '吊牌价9' THEN g.DpPrice9");
            sb.AppendLine("    WHEN a.DpPriceType = '吊牌价10' THEN g.DpPrice10");
            sb.AppendLine("    WHEN a.DpPriceType = '吊牌价11' THEN g.DpPrice11");
            sb.AppendLine("    WHEN a.DpPriceType = '吊牌价12' THEN g.DpPrice12");
            sb.AppendLine("    ELSE g.UnitPrice END, 0) AS DpPriceByRetail");
            // The same choice driven by BalancePriceType gives DpPriceByBatch.
            sb.AppendLine("  , ISNULL(CASE WHEN a.BalancePriceType = '吊牌价2' THEN g.DpPrice2");
            sb.AppendLine("  WHEN a.BalancePriceType = '吊牌价3' THEN g.DpPrice3");
            sb.AppendLine("  WHEN a.BalancePriceType = '吊牌价4' THEN g.DpPrice4");
            sb.AppendLine("  WHEN a.BalancePriceType = '吊牌价5' THEN g.DpPrice5");
            sb.AppendLine("  WHEN a.BalancePriceType = '吊牌价6' THEN g.DpPrice6");
            sb.AppendLine("  WHEN a.BalancePriceType = '吊牌价7' THEN g.DpPrice7");
            sb.AppendLine("  WHEN a.BalancePriceType = '吊牌价8' THEN g.DpPrice8");
            sb.AppendLine("  WHEN a.BalancePriceType = '吊牌价9' THEN g.DpPrice9");
            sb.AppendLine("  WHEN a.BalancePriceType = '吊牌价10' THEN g.DpPrice10");
            sb.AppendLine("  WHEN a.BalancePriceType = '吊牌价11' THEN g.DpPrice11");
            sb.AppendLine("  WHEN a.BalancePriceType = '吊牌价12' THEN g.DpPrice12");
            sb.AppendLine("  ELSE g.UnitPrice END, 0) AS DpPriceByBatch");
            sb.AppendLine(" INTO " + tmpTablePrice);
            // The cross join pairs every customer with every goods before the WHERE narrows it; 3
            // customers and 4 goods give 12 candidate rows.
            sb.AppendLine(" FROM Customer a CROSS JOIN Goods g ");

            // Without inStock, the two filters limit customers and goods independently. With it,
            // only the exact pairs found in the stock table remain.
            if (!this.inStock)
            {
                sb.AppendFormat(" where Exists(select 1 from {0} where ID=a.Customer_ID) \n",tbCustomerFilter);
                sb.AppendFormat(" and Exists(select 1 from {0} where ID=g.Goods_No) \n",tbGoodsFilter);
            }
            else
                sb.AppendFormat(" where Exists(select 1 from {0} where Customer_Id=a.Customer_ID AND Goods_No = g.Goods_No) \n", _stockTable);

            da.ExecuteNonQuery(sb.ToString());
            
            // 计算价格
            sb.Length = 0;
            sb.AppendLine(" Select a.Customer_ID,a.Abbrev, a.Goods_No,a.DpPriceByRetail, a.DpPriceByBatch, p.Price  ");
            sb.AppendLine(" INTO " + tmpTable);
            sb.AppendLine(" FROM " + tmpTablePrice + " a ");
            // The left join keeps pairs for which the procedure produced no price, leaving Price
            // null.
            sb.AppendLine(" LEFT JOIN " + tbGoodsPrice + " p on a.Customer_ID=p.Customer_ID and a.Goods_No=p.Goods_No ");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 统计出有库存的商品
        /// </summary>
        private void GetStockByCust()
        {
            _stockTable = Generic.GetTmpTableName();
            StockHelper stock = new StockHelper(this.da);
            // This local tmpTable hides the field of the same name, so the report's tmpTable field
            // is not touched here.
            string tmpTable = Generic.GetTmpTableName();

            // Recalculates stock per customer and goods as of today; the result table name may be
            // replaced through ref.
            stock.ReCalcStockByCustomer(this.tbGoodsFilter, "ID", this.tbCustomerFilter, "ID", DateTime.Today, ref tmpTable);

            // Total is the sum of the size columns for the maximum size count. HAVING Total > 0
            // keeps only pairs with positive stock.
            da.ExecuteNonQuery(string.Format("SELECT A.Goods_No ,A.Customer_Id, {2} AS Total INTO [{0}] \r\n" +
                                                "FROM {1} A \r\n" +
                                                "GROUP BY Customer_Id,Goods_No HAVING {2} > 0", 
                                                _stockTable, 
                                                tmpTable, 
                                                SizeField.GetSizeSumField(Generic.GetMaxSizeCount(), "")));
        }

        #endregion
        /// <summary>
        /// Opens a connection only when da is null, and always closes it and clears da afterwards.
        /// Type1 and Type2 switch the retail and settlement price columns on when they equal "1".
        /// </summary>
        public DataTable GetSecondDetail(string szID, string Type1, string Type2)
        {
            if (this.da == null)
            {
                this.da = new DataAccess();
                this.da.ManualConnection = true;
                this.da.Connection = this.da.NewConnection();
                if (this.da.Connection.State == ConnectionState.Closed)
                {
                    this.da.Open();
                }
            }

            DataSet ds = null;

            try
            {
                ds = GetDetail(szID, Type1, Type2);
            }
            finally
            {
                this.da.Close();
                this.da.ManualConnection = false;
                this.da = null;
            }
            
            // If GetDetail throws, the finally block still closes the connection and the exception
            // propagates before this line.
            return ds.Tables[0];
        }
        private DataSet GetDetail(string szID, string type1, string type2)
        {
            // This local builder hides the field, so the detail query does not disturb the shared
            // sb.
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            sb.AppendLine("SELECT  g.size_Class AS Size_Class,b.adjustno N'调价单',b.customer_id N'店铺编号',ct.customer_na N'店铺名称'");
            sb.AppendLine(",b.takeeffectdt N'生效日期',b.lapsedate N'失效日期',c.goods_no N'货号',g.goods_name N'品名'");
            // Any value other than "1" leaves the column out; the GROUP BY still lists both price
            // columns either way.
            if (type1=="1")
            {
                sb.AppendLine(",c.unitprice N'零售价'" );
            }
            if (type2=="1")
            {
                sb.AppendLine(",c.balanceprice N'结算价'");            
            }
            sb.AppendLine(" from priceadjustcust b");
            sb.AppendLine(" LEFT JOIN priceadjustdetail c on b.adjustcustid=c.adjustcustid");
            sb.AppendLine(" LEFT JOIN goods g on c.goods_no=g.goods_no");
            sb.AppendLine(" LEFT JOIN Customer ct on b.Customer_ID=ct.Customer_ID");
            // A null szID becomes an empty string, and single quotes are doubled to keep it a
            // literal.
            sb.AppendLine(string.Format(" where adjustno='{0}'", (szID ?? string.Empty).Replace("'", "''")));
            sb.AppendLine(" group by g.size_Class,b.adjustno,b.customer_id,ct.customer_na,b.takeeffectdt");
            sb.AppendLine(",b.lapsedate,c.goods_no,g.goods_name,c.unitprice,c.balanceprice");
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            return ds;
        }
    }
}
