/*
 * Builds a per-customer wholesale price report. Calculate opens one manual connection and resolves
 * the customer and goods filter tables under the user's rights. PriceHelper then computes batch
 * prices into a temp table, and GetData copies those rows, one customer at a time, into a result
 * table along with the adjustment number from that customer's pb# table. GetResult joins customer,
 * goods and channel tag price data and derives discount ratios. DsCondition and UserNo must be set
 * before Calculate, and every step runs its SQL through the same DataAccess instance.
 */
using System;
using System.Text;
using System.Data;

using Torvoza.Common.Dal;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptCustPPrice
    {
        /// <summary>
        /// Shared SQL buffer; each method sets Length to 0 before building its own statement, so
        /// text never carries over between steps.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        #region 内部变量

        private DataSet _DsCondition;                        // 输入的所有条件的数据集
        private string _UserNo;                                 // 当前用户
        private string tbCustomerFilter;                     //客户表
        private string tbGoodsFilter;                        //商品表
        /// <summary>
        /// The name is fixed when the object is built. CreateTempTable creates this table, GetData
        /// fills it and GetResult reads it.
        /// </summary>
        private string tbTempResult = Generic.GetTmpTableName();//输出结果的临时表名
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
            // With ManualConnection on, the one connection is kept for every statement until
            // pssOpenData turns it off again.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // When the condition set has no CustomerFilter table, null is passed in its place, so
            // the filter rests on the user alone.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);

            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);

            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
        }
        #endregion
        /// <summary>
        /// 批发价格
        /// </summary>
        /// <returns>批发价格报表</returns>
        public DataSet Calculate()
        {
            // InitData must run first, because it creates da and the filter table names that every
            // later step uses.
            InitData();
            return pssOpenData();

        }
       
        private DataSet pssOpenData()
        {
            CreateTempTable();
            GetData();
            DataSet ds = GetResult();
            da.Close();
            da.ManualConnection = false;
            // AcceptChanges marks all rows as unchanged, so the caller gets the data set with no
            // pending row states.
            ds.AcceptChanges();
            return ds;
        }
        private void CreateTempTable()
        {
            sb.Length = 0;
            // Every column is varchar(200); GetResult casts the prices to decimal(20,2) when it
            // reads them back.
            sb.AppendLine("create table " + tbTempResult + "(Customer_id varchar(200) null");
            sb.AppendLine(",Goods_no varchar(200) null" );
            sb.AppendLine(",BuPrice varchar(200)   null");
            sb.AppendLine(",QiPrice varchar(200)   null");
            sb.AppendLine(",PuPrice varchar(200)   null");
            sb.AppendLine(",MaiPrice varchar(200)   null");
            sb.AppendLine(",Adjustno varchar(200)   null )");
            da.ExecuteNonQuery(sb.ToString());

        }
        private void GetData()
        {
            DataSet custfilterDs = Generic.BuildPageDataTable(tbCustomerFilter);
            string tbPriceAdjust = Generic.GetTmpTableName();

            PriceHelper priceHelper = new PriceHelper(da);
            // tbPriceAdjust is passed by ref, so the helper may replace the name; the insert below
            // reads whatever name it leaves.
            priceHelper.CalCustBatchPriceByGoods(tbGoodsFilter, "ID", tbCustomerFilter, "ID", ref tbPriceAdjust);

            // One insert per customer is needed, because the adjustment number comes from a
            // separate table named pb# plus the customer id.
            foreach (DataRow row in custfilterDs.Tables[0].Rows)
            {
                string strCustomerID = Convert.ToString(row["ID"]).Trim();            //客户编号  

                sb.Length = 0;
                sb.AppendLine(" insert into  " + tbTempResult);
                sb.AppendLine(" select a.customer_id,a.goods_no,a.buprice,a.QiPrice,a.PuPrice,a.MaiPrice ");
                sb.AppendLine(",b.adjustno ");
                sb.AppendLine(" From " + tbPriceAdjust + " a ");
                // A closing bracket is doubled so the id stays inside the bracket-quoted name; for
                // example, A]1 becomes [pb#A]]1].
                sb.AppendFormat(" left join [pb#{0}] as b on a.goods_no=b.goods_no ", strCustomerID.Replace("]", "]]"));
                // Single quotes are doubled so the id stays a string literal, e.g. O'K becomes
                // 'O''K'.
                sb.AppendLine(" Where a.Customer_ID='" + strCustomerID.Replace("'", "''") + "'");           
                da.ExecuteNonQuery(sb.ToString());
            }
        }
        private DataSet GetResult()
        {
            sb.Length = 0;
            sb.AppendLine(" select a.customer_id as 店铺编号,c.customer_na as 店铺名称,a.goods_no as 货号 ");
            sb.AppendLine(" ,g.goods_name as 品名,cast(g.unitprice as decimal(20,2)) as 吊牌价,v.DpPriceByRetail 渠道吊牌价,cast(a.qiprice as decimal(20,2)) as 期货价 ");
            sb.AppendLine(" ,cast(a.buprice as decimal(20,2)) as 补货价,cast(a.puprice as decimal(20,2)) as 铺货价,cast(a.maiprice as decimal(20,2)) as 买断价 ");
            // Discount is the price divided by the tag price, and it is 0 when the tag price is 0,
            // which avoids division by zero; for example, QiPrice 80 and unitprice 100 give 0.80.
            sb.AppendLine(" ,CAST( CASE CAST(g.unitprice AS Numeric(20,2)) WHEN 0 THEN 0 ELSE CAST(a.QiPrice AS Numeric(20,2))/CAST(g.unitprice AS Numeric(20,2)) END AS Numeric(20,2)) 期货折扣");
            sb.AppendLine(" ,CAST( CASE CAST(g.unitprice AS Numeric(20,2)) WHEN 0 THEN 0 ELSE CAST(a.BuPrice AS Numeric(20,2))/CAST(g.unitprice AS Numeric(20,2)) END AS Numeric(20,2)) 补货折扣");
            sb.AppendLine(" ,CAST( CASE CAST(g.unitprice AS Numeric(20,2)) WHEN 0 THEN 0 ELSE CAST(a.PuPrice AS Numeric(20,2))/CAST(g.unitprice AS Numeric(20,2)) END AS Numeric(20,2)) 铺货折扣");
            sb.AppendLine(" ,CAST( CASE CAST(g.unitprice AS Numeric(20,2)) WHEN 0 THEN 0 ELSE CAST(a.MaiPrice AS Numeric(20,2))/CAST(g.unitprice AS Numeric(20,2)) END AS Numeric(20,2)) 买断折扣");
            // The same four ratios, this time against the channel tag price from vgoodsdpprice,
            // matched by both customer and goods.
            sb.AppendLine(" ,CAST( CASE CAST(v.DpPriceByRetail AS Numeric(20,2)) WHEN 0 THEN 0 ELSE CAST(a.QiPrice AS Numeric(20,2))/CAST(v.DpPriceByRetail AS Numeric(20,2)) END AS Numeric(20,2)) 期货渠道折扣");
            sb.AppendLine(" ,CAST( CASE CAST(v.DpPriceByRetail AS Numeric(20,2)) WHEN 0 THEN 0 ELSE CAST(a.BuPrice AS Numeric(20,2))/CAST(v.DpPriceByRetail AS Numeric(20,2)) END AS Numeric(20,2)) 补货渠道折扣");
            sb.AppendLine(" ,CAST( CASE CAST(v.DpPriceByRetail AS Numeric(20,2)) WHEN 0 THEN 0 ELSE CAST(a.PuPrice AS Numeric(20,2))/CAST(v.DpPriceByRetail AS Numeric(20,2)) END AS Numeric(20,2)) 铺货渠道折扣");
            sb.AppendLine(" ,CAST( CASE CAST(v.DpPriceByRetail AS Numeric(20,2)) WHEN 0 THEN 0 ELSE CAST(a.MaiPrice AS Numeric(20,2))/CAST(v.DpPriceByRetail AS Numeric(20,2)) END AS Numeric(20,2)) 买断渠道折扣");
            sb.AppendLine(" ,a.adjustno as 调价单 ");
            sb.AppendLine(" from " + tbTempResult + " a ");
            sb.AppendLine(" left join customer as c on a.customer_id=c.customer_id ");
            sb.AppendLine(" left join goods as g on a.goods_no=g.goods_no ");
            sb.AppendLine(" left join vgoodsdpprice v on c.customer_id=v.customer_id and g.goods_no=v.goods_no ");
            // Grouping on every selected source column collapses identical rows; a customer and
            // goods pair inserted twice with the same values shows once.
            sb.AppendLine(" group by a.customer_id,c.customer_na,a.goods_no,g.goods_name,g.unitprice,a.qiprice,a.buprice,a.puprice,a.maiprice,a.adjustno,v.DpPriceByRetail ");
            sb.AppendLine(" order by a.customer_id,a.goods_no ");
            return da.ExecuteQueryDataSet(sb.ToString());
        }


    }
}
