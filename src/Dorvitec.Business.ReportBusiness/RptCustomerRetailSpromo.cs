/*
 * Lists, for one customer on one date, each allowed goods item's channel tag price, retail price,
 * discount and retail promotion document. InitData reads the customer, date and in-stock option
 * from the OtherFilter rows and builds the rights-filtered goods table. Calculate looks up a
 * promotion price for each goods item on a second connection and queues an UPDATE for each hit. It
 * then creates the base table from vGoodsDpPrice and the p_GetPriceByRetail prices, and applies
 * the queued UPDATEs afterwards, because their target table does not exist until then. The
 * Chinese-aliased result table is returned as a paged DataSet.
 */
#region using
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Dorvitec.DB;
using Torvoza.Common.Dal;
#endregion

namespace Dorvitec.Business.ReportBusiness
{
    public class RptCustomerRetailSpromo
    {
        /// <summary>
        /// Must contain an OtherFilter table with ID/Data rows; a GoodsFilter table is optional.
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// 传入查询条件
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo = null;
        /// <summary>
        /// 工号
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Keeps its previous value, or DateTime's default, when OtherFilter has no Date row.
        /// </summary>
        private DateTime date;
        private string customer_id = string.Empty;
        private string goodsFilterTable = string.Empty;
        private DataTable dtGoods;
        /// <summary>
        /// Shared by every method. It is created once, but InitDataAccess gives it a fresh
        /// connection on each call.
        /// </summary>
        private DataAccess da;
        /// <summary>
        /// True only when the InStock row is true and a customer ID was supplied.
        /// </summary>
        private bool inStock = false;
        private string _dtGoods;
        /// <summary>
        /// Name of the per-customer positive-stock goods table; set only by GetStockByCust.
        /// </summary>
        private string _stockTable;

        private void InitDataAccess()
        {
            if (da == null)
            {
                da = new DataAccess();
            }
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
        }

        private void InitData()
        {
            customer_id = string.Empty;
            InitDataAccess();

            customer_id = string.Empty;
            // Only the first matching row's Data value is used; with no match customer_id stays
            // empty.
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Customer_ID'");
            if (drs != null)
            {
                if (drs.Length > 0) customer_id = Convert.ToString(drs[0]["Data"]);
            }

            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Date'");
            if (drs != null)
            {
                // .Date drops the time part, so the price lookup uses midnight of that day.
                if (drs.Length > 0) date = Convert.ToDateTime(drs[0]["Data"]).Date;
            }

            drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'InStock'");
            if (drs != null && drs.Length > 0)
            {
                if (Convert.ToBoolean(drs[0]["Data"]) && !String.IsNullOrWhiteSpace(customer_id)) { inStock = true; }
            }

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                goodsFilterTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
        }

        /// <summary>
        /// 计算客户零售价及促销单
        /// </summary>
        public DataSet Calculate()
        {
            DataSet ds = null;
            StringBuilder sbSql = new StringBuilder();

            //创建临时表
            string tempTable = Generic.GetTmpTableName();
            InitData();

            string tempTable1 = Generic.GetTmpTableName();

            List<DataAccess.CommandStruct> lstSql = new List<DataAccess.CommandStruct>();
            DataTable dt_Goods;

            string strSql = string.Empty;
            // With the in-stock option set, the goods list is the intersection of the rights
            // filter and the customer's positive-stock goods.
            if (inStock)
            {
                GetStockByCust();
                strSql = string.Format("SELECT A.ID FROM [{0}] A INNER JOIN [{1}] B ON A.ID = B.ID",goodsFilterTable,_stockTable);
            }
            else
            {
                strSql = string.Format("SELECT ID FROM [{0}]",goodsFilterTable);
            }
            dt_Goods = da.ExecuteQueryDataTable(strSql);

            // A separate connection serves the per-goods price lookups inside the loop; it is
            // disposed right after the loop.
            DataAccess da0 = new DataAccess();
            da0.ManualConnection = true;
            da0.Connection = da0.NewConnection();
            if (da0.Connection.State == ConnectionState.Closed)
            {
                da0.Open();
            }

            // When the lookup returns rows, the first row's SPromoID and RetailPrice drive an
            // UPDATE that is only queued. Discount becomes retail ÷ DpPrice, so 80 ÷ 100 = 0.8.
            // Goods with no row keep the p_GetPriceByRetail price and an empty SpromoID.
            foreach (DataRow dr in dt_Goods.Rows)
            {
                double retail = 0;
                string spromoid = string.Empty;
                string goods_no = DataConvert.ToString(dr["ID"]);
                DataTable dtRetail = SPromoEx7.GetGoodsRetailPrice(da0, date, customer_id, goods_no, string.Empty);
                if (dtRetail.Rows.Count > 0)
                {
                    spromoid = Convert.ToString(dtRetail.Rows[0]["SPromoID"]);
                    retail = Convert.ToDouble(dtRetail.Rows[0]["RetailPrice"]);

                    sbSql.Length = 0;
                    sbSql.AppendLine(string.Format(" UPDATE [{0}] SET ",tempTable));
                    sbSql.AppendLine(string.Format("        UnitPrice = {0}", retail.ToString()));
                    sbSql.AppendLine(string.Format("      , Discount = ( CASE WHEN DpPrice = 0 THEN 0 ELSE {0} / DpPrice END )", retail.ToString()));
                    sbSql.AppendLine("      , SpromoID = @SpromoID");
                    sbSql.AppendLine(" WHERE Customer_ID = @Customer_ID AND Goods_No = @Goods_No");
                    IDataParameter[] updatePrams = new IDataParameter[3];
                    // The parameters are created through da, the object that later executes the
                    // queued command.
                    updatePrams[0] = da.AddParameter("@SpromoID", DataAccess.DataType.VarChar);
                    updatePrams[0].Value = spromoid;
                    updatePrams[1] = da.AddParameter("@Customer_ID", DataAccess.DataType.VarChar);
                    updatePrams[1].Value = customer_id;
                    updatePrams[2] = da.AddParameter("@Goods_No", DataAccess.DataType.VarChar);
                    updatePrams[2].Value = goods_no;
                    DataAccess.CommandStruct updateCmd = new DataAccess.CommandStruct();
                    updateCmd.CommandType = CommandType.Text;
                    updateCmd.CommandText = sbSql.ToString();
                    updateCmd.Parameters = updatePrams;
                    lstSql.Add(updateCmd);
                }
            }

            da0.Connection.Dispose();

            string temp3Table = GetPriceByRetail();

            sbSql.Length = 0;
            // SELECT INTO creates tempTable here. SpromoID starts as an empty VARCHAR(20), giving
            // the queued updates a column to fill.
            sbSql.AppendLine(" SELECT A.Customer_ID, A.Abbrev, A.Goods_No, A.Goods_Name, A.DpPriceByRetail As DpPrice, ");
            sbSql.AppendLine("        CASE WHEN A.DpPriceByRetail = 0 THEN 0 ELSE C.UnitPrice / A.DpPriceByRetail END As Discount, C.UnitPrice,");
            sbSql.AppendLine("        CAST('' AS VARCHAR(20)) As SpromoID");
            sbSql.AppendLine(" INTO " + tempTable);
            sbSql.AppendLine(" FROM vGoodsDpPrice A");
            sbSql.AppendLine("      INNER JOIN [" + temp3Table + "] C ON A.Goods_No = C.Goods_No");

            if (inStock)
            {
                sbSql.AppendLine("       INNER JOIN [" + _stockTable + "] D ON  A.Goods_No = D.ID");
            }
            else
            {
                sbSql.AppendLine("      INNER JOIN [" + goodsFilterTable + "] B ON A.Goods_No = B.ID");
            }
            sbSql.AppendLine(" WHERE A.Customer_ID = @Customer_ID");
            IDataParameter[] prams = new IDataParameter[1];
            prams[0] = da.AddParameter("@Customer_ID", DataAccess.DataType.VarChar);
            prams[0].Value = customer_id;
            DataAccess.CommandStruct structCmd = new DataAccess.CommandStruct();
            structCmd.CommandType = CommandType.Text;
            structCmd.CommandText = sbSql.ToString();
            structCmd.Parameters = prams;
            da.ExecuteNonQuery(structCmd);

            // The queued per-goods updates run now that tempTable exists; each one overwrites
            // UnitPrice, Discount and SpromoID for its goods.
            foreach (DataAccess.CommandStruct s in lstSql)
            {
                da.ExecuteNonQuery(s);
            }

            //创建结果临时表
            string tempResultTable = Generic.GetTmpTableName();
            // Rounds prices to NUMERIC(18,2) and the discount to NUMERIC(10,2), and renames the
            // columns to the report headers.
            sbSql.Length = 0;
            sbSql.AppendLine(" SELECT Customer_ID As 店铺编号, Abbrev As 店铺简称, Goods_No As 货号, Goods_Name As 品名, CAST(DpPrice As Numeric(18,2)) As 渠道吊牌价,");
            sbSql.AppendLine("        CAST(Discount AS Numeric(10,2)) As 折扣, CAST(UnitPrice As Numeric(18,2)) As 零售价, SpromoID As 零售促销单");
            sbSql.AppendLine(" INTO " + tempResultTable);
            sbSql.AppendLine(" FROM " + tempTable);
            da.ExecuteNonQuery(sbSql.ToString());

            //生成报表
            ds = Generic.BuildPageDataTable(da, tempResultTable);
            da.Close();
            return ds;
        }

        /// <summary>
        /// Copies the goods filter IDs into a new table whose column is named Goods_No. It passes
        /// that table, the customer ID and a fresh result table name to p_GetPriceByRetail, and
        /// returns the result name. Calculate joins that table on Goods_No and reads UnitPrice from
        /// it.
        /// </summary>
        private string GetPriceByRetail()
        {
            string goodsTable = Generic.GetTmpTableName();
            string strSql = string.Format("SELECT ID As Goods_No INTO [{0}] FROM [{1}]",goodsTable,goodsFilterTable);
            da.ExecuteNonQuery(strSql);

            string tempTable = Generic.GetTmpTableName();

            //调用存储过程填充临时表
            IDataParameter[] prams = new IDataParameter[3];
            prams[0] = da.AddParameter("@Customer_ID", DataAccess.DataType.VarChar);
            prams[0].Value = customer_id;
            prams[1] = da.AddParameter("@GoodsTable", DataAccess.DataType.VarChar);
            prams[1].Value = goodsTable;
            prams[2] = da.AddParameter("@DataTable", DataAccess.DataType.VarChar);
            prams[2].Value = tempTable;
            DataAccess.CommandStruct structCmd = new DataAccess.CommandStruct();
            structCmd.CommandType = CommandType.StoredProcedure;
            structCmd.CommandText = "p_GetPriceByRetail";
            structCmd.Parameters = prams;
            da.ExecuteNonQuery(structCmd);

            return tempTable;
        }


        /// <summary>
        /// Totals the Cstock quantities per goods item for this customer, restricted to goods in
        /// the filter. Only items with a positive total are kept: +5 and −3 leave 2 and are kept,
        /// while +2 and −2 are dropped. It returns without creating a table when the customer ID is
        /// blank.
        /// </summary>
        private void GetStockByCust()
        {
            if (String.IsNullOrWhiteSpace(customer_id)) return;
            _stockTable = Generic.GetTmpTableName();
            IDataParameter[] prams = new IDataParameter[1];
            prams[0] = da.AddParameter("@Customer_ID", DataAccess.DataType.VarChar);
            prams[0].Value = customer_id;
            DataAccess.CommandStruct structCmd = new DataAccess.CommandStruct();
            structCmd.CommandType = CommandType.Text;
            structCmd.CommandText = String.Format("SELECT A.Goods_No AS ID INTO [{0}] FROM Cstock A WHERE EXISTS(SELECT ID FROM [{1}] B WHERE A.Goods_No = B.ID) GROUP BY A.Customer_Id,A.Goods_No HAVING SUM(A.Quantity) > 0 AND A.Customer_Id = @Customer_ID",_stockTable,goodsFilterTable);
            structCmd.Parameters = prams;
            da.ExecuteNonQuery(structCmd);
        }
    }
}
