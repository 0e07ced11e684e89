/*
 * Builds a tag-price stock report by customer for the current day. Calculate first runs InitData,
 * which opens one manually held connection and turns the condition DataSet and user number into
 * customer and goods filter temp tables plus a zero-quantity option. pssOpenData then has
 * GetCStock fill a per-size stock temp table, and GetResult joins that table to customer, goods,
 * colour and size data. A size table named SizeClass is added to the result. DsCondition and
 * UserNo must be set before Calculate, because InitData reads both. Every step shares the fields
 * da and sb, so the steps must run in this order on the same connection.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptStockLabelByCustomer
    {
        /// <summary>
        /// Condition set from the caller: CustomerFilter and GoodsFilter tables are optional, while
        /// OtherFilter and OutItem are read by name without a check.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Name of the temp table of customer IDs built by GetCustomerFilterByRight, used in EXISTS
        /// filters on its ID column.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private DataAccess da;

        /// <summary>
        /// 当前时段，输入类型:DataSet，描述:查询条件
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// 当前使用者的工号，输入类型:string，描述:调用此报表的使用者工号.如不提供相关字段导致无法取得报表值
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Shared SQL builder; each step clears it with Length = 0 before composing a statement.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns, which sets how many per-size fields the SizeField helpers
        /// generate.
        /// </summary>
        private int intSizeCount = 0;          // 尺码数
        /// <summary>
        /// When false, GetResult adds a HAVING clause that drops rows whose total quantity is zero.
        /// </summary>
        private bool isShowNoQtyRecord = false;
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();

            //载入条件
            da.ManualConnection = true;
            // With ManualConnection set, later statements reuse this one connection, so temp
            // tables built by one step can still be read by the next.
            da.Connection = da.NewConnection();
            if (da.Connection.State == System.Data.ConnectionState.Closed)
            {
                da.Open();
            }
            intSizeCount = Commons.GetSizeCount();

            // Without a CustomerFilter table, null is passed and the filter is left to the helper
            // and the user number.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], this._UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, this._UserNo);
            }

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], this._UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, this._UserNo);
            }
            // The option is on when its Data parses to an integer above 0, so "1" gives true and
            // "0" gives false; a missing row leaves it false, and non-numeric text makes
            // Convert.ToInt32 throw.
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsShowNoQtyRecord'");
            if (drs.Length != 0)
            {
                isShowNoQtyRecord = Convert.ToInt32(drs[0]["Data"].ToString()) > 0;
            }
            drs = null;

            //初始化其他自定义项
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }

        /// <summary>
        /// 计算
        /// </summary>
        public DataSet Calculate()
        {
            // 初始化数据(输出设定、查询条件、单据明细临时表等)
            InitData();

            return pssOpenData();

        }

        private DataSet pssOpenData()
        {
            #region "取得进出存结果"
            ///*-------------------临时表-------------------*/
            string tbResult;
            string tbCStock;
            // tbResult receives the final rows from GetResult; tbCStock holds the per-size stock
            // built by GetCStock.
            tbResult = Generic.GetTmpTableName();
            tbCStock = Generic.GetTmpTableName();
            ///*--------------------------------------------*/
            //测试时可关闭与开启
            string strWheDate = outItemHelper.OutItem;

            //统计明细结果
            GetCStock(tbCStock);
         
            #endregion

            DataSet dsResult = GetResult(tbResult, tbCStock);
            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached first; otherwise
            // Tables.Add would throw.
            if (dtSize.DataSet != null)
                dtSize.DataSet.Tables.Remove(dtSize);
            dtSize.TableName = "SizeClass";
            dsResult.Tables.Add(dtSize);

            // Closes the shared connection and restores automatic handling; AcceptChanges then
            // marks every row in the returned set as unchanged.
            da.Close();
            da.ManualConnection = false;
            dsResult.AcceptChanges();
            return dsResult;
        }
        /// <summary>
        /// 库存明细
        /// </summary>
        /// <param name="tbCStock">库存明细临时表</param> 
        private void GetCStock(string tbCStock)
        { 
   

           string tbResult = Generic.GetTmpTableName();
           string strSizeField = SizeField.GetSizeFieldForInsert(intSizeCount, "");
           string strStockField = SizeField.GetSizeSinglSumField(intSizeCount,"", "");
           StockHelper stockHelper = new StockHelper(da);
           string tbStockResult = Generic.GetTmpTableName();
           // Recalculates stock as of today for the filtered goods and customers; the ref
           // parameter lets the helper hand back the name of the table it filled.
           stockHelper.ReCalcStockByCustomer(tbGoodsFilter, "ID", tbCustomerFilter, "ID", System.DateTime.Today, ref tbStockResult);
           sb.Length = 0;
           // First pass: one row per company, customer, goods, colour and length, with per-size
           // sums plus a Total over all sizes. The LEFT JOIN leaves Company_ID null when no
           // Customer row matches.
           sb.AppendLine("SELECT C.Company_ID, B.Customer_ID, B.Goods_No, B.ColorID, B.Long," + strStockField);
           sb.AppendFormat("   ,{0} as Total \n", SizeField.GetSizeSumField(intSizeCount, "B."));
           sb.AppendLine("INTO " + tbCStock);
           sb.AppendLine("FROM " + tbStockResult + " B ");
           sb.AppendLine("             LEFT JOIN Customer C ON B.Customer_ID = C.Customer_ID");
           sb.AppendLine("WHERE EXISTS (SELECT 1 FROM " + tbCustomerFilter + " WHERE ID = B.Customer_ID)");
           sb.AppendLine("  AND EXISTS (SELECT 1 FROM " + tbGoodsFilter + " WHERE ID = B.Goods_No)");
           sb.AppendLine("GROUP BY C.Company_ID, B.Customer_ID, B.Goods_No, B.ColorID, B.Long");
           sb.AppendLine("ORDER BY C.Company_ID, B.Customer_ID, B.Goods_No, B.ColorID, B.Long");
           da.ExecuteNonQuery(sb.ToString());

            string tbTransform = Generic.GetTmpTableName();
            // Turns the size columns into rows; the next query reads the Size and Quantity columns
            // from tbTransform. tbCStock is then dropped so the same name can be recreated.
            Generic.AlterRowToColEx(da, tbCStock, tbTransform);
            da.ExecuteNonQuery("p_DropTable " + tbCStock);
            sb.Length = 0;
            // Rebuilds tbCStock with one row per key and size, summing Quantity into Total.
            sb.AppendLine("SELECT Company_ID, Customer_ID, Goods_No, ColorID, Long, Size, SUM(Quantity) AS Total");
            sb.AppendLine("INTO " + tbCStock);
            sb.AppendLine("FROM " + tbTransform);
            sb.AppendLine("GROUP BY Company_ID, Customer_ID, Goods_No, ColorID, Long, Size");
            sb.AppendLine("ORDER BY Company_ID, Customer_ID, Goods_No, ColorID, Long, Size");
            da.ExecuteNonQuery(sb.ToString());
            da.ExecuteNonQuery("p_DropTable " + tbTransform);

        
        }
        /// <summary>
        /// 取得结果
        /// </summary>
        /// <param name="tbResult">返回临时表</param>
        /// <param name="tbCStock">库存明细临时表</param> 
        private DataSet GetResult(string tbResult, string tbCStock)
        {

            // The size column comes straight from t1.Size, and the picture column is a NULL IMAGE
            // placeholder for the caller to fill.
            string strField = "t1.Customer_ID AS [店铺编号], ct.Abbrev AS [店铺简称], t1.Goods_no AS [货号], g.Goods_Name AS [货品名称], t1.ColorID AS [颜色编号], vgc.Color AS [颜色说明], t1.Long AS [内长], t1.Size AS 尺码, sum(t1.Total) AS [数量], g.UnitPrice AS [吊牌价], sum(t1.Total*g.UnitPrice) AS [吊牌额], CAST(NULL AS IMAGE) AS [图片]";
            string strGroupBy = "GROUP BY t1.Customer_ID, ct.Abbrev, t1.Goods_no, g.Goods_Name, t1.ColorID, vgc.Color, t1.Long, g.UnitPrice, t1.Size, vgz.DisplayIndex";
            string strOrderBy = "ORDER BY  t1.Customer_ID, ct.Abbrev, t1.Goods_no, g.Goods_Name, t1.ColorID, vgc.Color, t1.Long, g.UnitPrice, vgz.DisplayIndex";
            strField = strField.Replace("#尺码#", "t1.Size AS 尺码");
            string tbTransform = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select " + strField);
            // Takes the smallest goods size class in each group as a hidden column.
            sb.AppendLine(", MIN(G.Size_Class) AS __SizeClass__ into " + tbResult);
            sb.AppendFormat("from {0} t1 \n", tbCStock);
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=t1.Customer_ID");
            sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            // LEFT JOIN, so a size with no vGoodsSize match stays in the result, with a null
            // DisplayIndex that sorts it first.
            sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = t1.Goods_No AND vgz.Size = t1.Size");
            sb.AppendLine(strGroupBy);
            // For example, a group whose quantities add up to 0, or whose sum is NULL, is removed.
            if (!isShowNoQtyRecord)
            {
                sb.AppendLine("having  isnull(sum(t1.Total),0)<>0");
            }
            sb.AppendLine(strOrderBy);
            da.ExecuteNonQuery(sb.ToString());

            // Turns the filled tbResult temp table into the returned DataSet.
            return Generic.BuildPageDataTable(da, tbResult);
        }

    }
}
