/*
 * Builds a promotion discount report that compares sales under promotion types 1, 2 and 3 with
 * sales under all other types. DsCondition and UserNo must be set before Calculate is called.
 * Calculate opens one connection and turns the customer, goods and other filters into temporary
 * tables and fields. GetData then gathers check lines into a detail table and pivots it into a
 * result table. Each type gets columns for quantity, revenue, their shares of the grand totals,
 * and an average discount of revenue over tag-price value.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 促销活动折扣清单
    /// </summary>
    public class RptSPromoType
    {
        #region 定义
        /// <summary>
        /// Final pivot table; GetData creates it and it is handed to BuildPageDataTable.
        /// </summary>
        private string strTbResult = string.Empty;
        /// <summary>
        /// Detail table with one row per check, customer, goods, promotion and type, read by the
        /// pivot query.
        /// </summary>
        private string strTbCheckAndCheckL = string.Empty;
        StringBuilder sb = new StringBuilder();

        private DataSet _DsCondition; //从前台传过来的数据集
        private string _UserNo;  //从前台传过来的当前操作员
                         
        private string tbCustomerFilter = string.Empty;
        private string customerTable = string.Empty;
        private string tbGoodsFilter = string.Empty;
        private string goodsTable = string.Empty;

        /// <summary>
        /// Posting filter: 1 keeps posted bills, 0 keeps unposted or null bills, and any other
        /// value, including the default 2, adds no condition.
        /// </summary>
        private int intPosted = 2;

        /// <summary>
        /// Wide defaults used when OtherFilter omits the matching entry. The bill dates limit
        /// CHECKDATE and the posted dates limit POSTEDDATE.
        /// </summary>
        private DateTime dtBillBegin = System.Convert.ToDateTime("1900-01-01");
        private DateTime dtBillEnd = System.Convert.ToDateTime("2999-12-31");
        private DateTime dtPostedBegin = System.Convert.ToDateTime("1900-01-01");
        private DateTime dtPostedEnd = System.Convert.ToDateTime("2999-12-31");

        private int intSizeCount = Commons.GetSizeCount();
        #endregion //End 定义

        DataAccess da;
        private OutItemHelper outItemHelper = new OutItemHelper();

        #region 属性设置段落
        /// <summary>
        /// 设置：条件数据集　
        /// </summary>
        public DataSet DsCondition { set { _DsCondition = value; } }
        /// <summary>
        /// 设置：操作员　
        /// </summary>	
        public string UserNo { set { _UserNo = value; } }
        #endregion //End 属性设置段落

        #region 数据初始段落
        /// <summary>
        /// Opens the shared connection and copies the permitted customer and goods IDs into indexed
        /// one-column tables. It also reads the optional dates and posting flag from OtherFilter.
        /// It dereferences _DsCondition, so DsCondition must be set first.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            #region 根据客户权限构建临时客户表(单字段，存储客户id)
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }

            customerTable = Generic.GetTmpTableName();

            // Copied and indexed because GetData tests it with EXISTS for every line.
            da.ExecuteNonQuery(string.Format("SELECT ID AS Customer_ID INTO [{0}] FROM [{1}]", customerTable, tbCustomerFilter));
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [Customer_ID] ON [{0}](Customer_ID ASC) ON [PRIMARY]", customerTable));
            #endregion

            #region 根据提供的商品构建临时商品表(单字段，存储商品No)
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }

            goodsTable = Generic.GetTmpTableName();
            
            da.ExecuteNonQuery(string.Format("SELECT ID AS Goods_No INTO [{0}] FROM [{1}]", goodsTable, tbGoodsFilter));
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [Goods_No] ON [{0}](Goods_No ASC) ON [PRIMARY]", goodsTable));
            #endregion

            #region 根据从前台传过来的条件构建Other过滤条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillBeginDate'");
                if (rows.Length>0)
                {
                    dtBillBegin = Convert.ToDateTime(rows[0]["Data"].ToString());
                }

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillEndDate'");
                if (rows.Length>0)
                {
                    dtBillEnd = Convert.ToDateTime(rows[0]["Data"].ToString());
                }

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedBeginDate'");
                if (rows.Length > 0)
                {
                    dtPostedBegin = Convert.ToDateTime(rows[0]["Data"].ToString());
                }

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedEndDate'");
                if (rows.Length > 0)
                {
                    dtPostedEnd = Convert.ToDateTime(rows[0]["Data"].ToString());
                }

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'Posted'");
                if (rows.Length>0)
                {
                    // Convert.ToInt16 throws on non-numeric text; values other than 0 and 1 mean
                    // no posting filter.
                    intPosted = Convert.ToInt16(rows[0]["Data"].ToString());
                }
            }
            #endregion
            // Output columns plus grouping and ordering text, used by the pivot query.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        #endregion

        /// <summary>
        /// 计算
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // The finally block closes the connection even when setup or a query fails.
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                if (da != null) da.Close();
            }
        }

        #region 主程序
        /// <summary>
        /// GetTempTableName must run first so that GetData has target names.
        /// </summary>
        private DataSet pssOpenData()
        {
            GetTempTableName();
            GetData();
            return Generic.BuildPageDataTable(da, strTbResult);
        }
        private void GetTempTableName()
        {
            strTbResult = Generic.GetTmpTableName();
            strTbCheckAndCheckL = Generic.GetTmpTableName();
        }
        #endregion //End 主程序

        /// <summary>
        /// Runs in two steps on the same connection: it first builds the detail table, then builds
        /// the pivot from the current type list.
        /// </summary>
        private void GetData()
        {
            string strPosted = "";
            // Only 1 and 0 add a condition; for 0, a null POSTED also counts as unposted.
            if (intPosted == 1) strPosted = " AND A.POSTED=1 ";
            if (intPosted == 0) strPosted = " AND ISNULL(A.POSTED,0)=0 ";

            // Tag value is quantity times Goods.UnitPrice, and revenue is quantity times
            // DiscountPrice. Check and Checkl lines are read the same way, combined with UNION ALL
            // and summed again per check, customer, goods, promotion and type. The inner joins
            // keep only lines whose check is linked to a promotion.
            string sqlTemp1 = string.Format(@"
SELECT CHECKID,CUSTOMER_ID,GOODS_NO,SPROMOID,spromotypeid
      ,SUM(ISNULL(TOTAL,0)) 数量
     ,SUM(ISNULL(吊牌额,0)) 吊牌额
     ,SUM(ISNULL(生意额,0)) 生意额
INTO {0}
FROM
(
SELECT a.CheckID,a.Customer_ID,b.Goods_No,sp.spromoid,sp.spromotypeid
     ,SUM(ISNULL(b.Quantity,0)) total 
     ,SUM(ISNULL(b.quantity,0)*g.UnitPrice) 吊牌额
     ,SUM(ISNULL(b.quantity,0)*b.DiscountPrice) 生意额
     FROM dbo.[Check] A 
     INNER JOIN dbo.CheckGoods B ON A.CHECKID=B.CheckID
     INNER JOIN dbo.Goods g ON g.Goods_no=b.Goods_No 
     INNER JOIN CheckSPromoEx C ON C.CHECKID=A.CHECKID
     INNER JOIN SPromoEx sp on sp.SPromoID=C.SPromoID
     WHERE 1=1
      AND EXISTS(SELECT 1 FROM {1} WHERE Customer_ID=A.CUSTOMER_ID)
      AND EXISTS(SELECT 1 FROM {2} WHERE Goods_No=B.GOODS_NO)
      AND A.CHECKDATE BETWEEN '{3}' AND '{4}'
      AND A.POSTEDDATE BETWEEN '{6}' AND '{7}' 
      {5}
GROUP BY A.CheckID,A.Customer_ID,B.Goods_No,sp.spromoid,sp.spromotypeid

UNION ALL
SELECT a.CheckID,a.Customer_ID,b.Goods_No,sp.spromoid,sp.spromotypeid
     ,SUM(ISNULL(b.Quantity,0)) total 
     ,SUM(ISNULL(b.quantity,0)*g.UnitPrice) 吊牌额
     ,SUM(ISNULL(b.quantity,0)*b.DiscountPrice) 生意额
      FROM dbo.[Checkl] A 
      INNER JOIN dbo.ChecklGoods B ON A.CHECKID=B.CheckID
      INNER JOIN dbo.Goods g ON g.Goods_no=b.Goods_No 
      INNER JOIN CheckSPromoEx C ON C.CHECKID=A.CHECKID
      INNER JOIN SPromoEx sp on sp.SPromoID=C.SPromoID
      WHERE 1=1
      AND EXISTS(SELECT 1 FROM {1} WHERE Customer_ID=A.CUSTOMER_ID)
      AND EXISTS(SELECT 1 FROM {2} WHERE Goods_No=B.GOODS_NO)
      AND A.CHECKDATE BETWEEN '{3}' AND '{4}'
      AND A.POSTEDDATE BETWEEN '{6}' AND '{7}' 
      {5}
GROUP BY A.CheckID,A.Customer_ID,B.Goods_No,sp.spromoid,sp.spromotypeid
)t GROUP BY  CHECKID,CUSTOMER_ID,GOODS_NO,SPROMOID,spromotypeid
"
                , strTbCheckAndCheckL
                , customerTable
                , goodsTable
                , dtBillBegin.ToString("yyyy-MM-dd")
                , dtBillEnd.ToString("yyyy-MM-dd")
                , strPosted
                , dtPostedBegin.ToString("yyyy-MM-dd"),dtPostedEnd.ToString("yyyy-MM-dd"));
            da.ExecuteNonQuery(sqlTemp1);

            // Grouping by ID and name gives one row per distinct pair.
            sqlTemp1 = "SELECT SPROMOTYPEID,SPROMOTYPE FROM SPROMOEXTYPE GROUP BY SPROMOTYPEID,SPROMOTYPE";
            DataTable dtType = da.ExecuteQueryDataTable(sqlTemp1);

            // Every appended block starts with a comma, so OutItem must supply at least one select
            // item.
            sqlTemp1 = "SELECT " + outItemHelper.OutItem;
            // Collects the IDs that get their own columns. It is seeded with -1 so the NOT IN list
            // below stays valid when no type matches.
            string strSPromoType = "-1";

            foreach (DataRow row in dtType.Rows)
            {
                // Only types 1, 2 and 3 get a labelled column group. Any other row keeps the 其他
                // label and is skipped, so its sales fall into the catch-all group.
                string strType = "其他";
                if ((int)row["SPROMOTYPEID"] == 1) strType = string.Format("促销类型一({0})", row["SPROMOTYPE"]);
                if ((int)row["SPROMOTYPEID"] == 2) strType = string.Format("促销类型二({0})", row["SPROMOTYPE"]);
                if ((int)row["SPROMOTYPEID"] == 3) strType = string.Format("促销类型三({0})", row["SPROMOTYPE"]);
                if (strType == "其他") continue;
                strSPromoType += "," + row["SPROMOTYPEID"]?.ToString();
                // For each type this adds quantity and revenue sums and their shares of the grand
                // totals as text with a percent sign, empty when the total is 0. It also adds the
                // average discount, which is revenue over tag value rounded to two places, or 0
                // when the tag value is 0. For example, 60 revenue on 100 tag value gives 0.60.
                sqlTemp1 += string.Format(@" 
,SUM(CASE WHEN SPROMOTYPEID={0} THEN ISNULL(A.数量,0) ELSE 0 END) '{1}$数量'
,CASE WHEN SUM(ISNULL(A.数量,0))=0 THEN '' 
ELSE CONVERT(VARCHAR(50),CONVERT(NUMERIC(18,2),CONVERT(NUMERIC(18,2),SUM(CASE WHEN SPROMOTYPEID={0} THEN ISNULL(A.数量,0) ELSE 0 END))/SUM(ISNULL(A.数量,0))*100))+'%' END '{1}$数量占比'
,SUM(CASE WHEN SPROMOTYPEID={0} THEN ISNULL(A.生意额,0) ELSE 0 END) '{1}$生意额'
,CASE WHEN SUM(ISNULL(A.生意额,0))=0 THEN '' 
ELSE CONVERT(VARCHAR(50),CONVERT(NUMERIC(18,2),CONVERT(NUMERIC(18,2),SUM(CASE WHEN SPROMOTYPEID={0} THEN ISNULL(A.生意额,0) ELSE 0 END))/SUM(ISNULL(A.生意额,0))*100))+'%' END '{1}$生意额占比'
,CASE WHEN SUM(CASE WHEN SPROMOTYPEID={0} THEN ISNULL(A.吊牌额,0) ELSE 0 END)=0 THEN 0 
ELSE CONVERT(NUMERIC(18,2),SUM(CASE WHEN SPROMOTYPEID={0} THEN ISNULL(A.生意额,0) ELSE 0 END)/SUM(CASE WHEN SPROMOTYPEID={0} THEN ISNULL(A.吊牌额,0) ELSE 0 END)) END '{1}$平均折扣'
",row["SPROMOTYPEID"], strType);              
            }

            // The 其他 group totals rows whose type is not in the collected list, followed by grand
            // totals and the overall average discount. The GroupItem and OrderItem text is
            // inserted as-is after the joins.
            sqlTemp1 += string.Format(@" 
,SUM(CASE WHEN SPROMOTYPEID NOT IN ({1}) THEN ISNULL(A.数量,0) ELSE 0 END) {0}$数量
,CASE WHEN SUM(ISNULL(A.数量,0))=0 THEN ''
ELSE CONVERT(VARCHAR(50),CONVERT(NUMERIC(18,2),CONVERT(NUMERIC(18,2),SUM(CASE WHEN SPROMOTYPEID NOT IN ({1}) THEN ISNULL(A.数量,0) ELSE 0 END))/SUM(ISNULL(A.数量,0))*100))+'%' END {0}$数量占比
,SUM(CASE WHEN SPROMOTYPEID NOT IN ({1}) THEN ISNULL(A.生意额,0) ELSE 0 END) {0}$生意额
,CASE WHEN SUM(ISNULL(A.生意额,0))=0 THEN '' 
ELSE CONVERT(VARCHAR(50),CONVERT(NUMERIC(18,2),CONVERT(NUMERIC(18,2),SUM(CASE WHEN SPROMOTYPEID NOT IN ({1}) THEN ISNULL(A.生意额,0) ELSE 0 END))/SUM(ISNULL(A.生意额,0))*100))+'%' END {0}$生意额占比
,CASE WHEN SUM(CASE WHEN SPROMOTYPEID NOT IN ({1}) THEN ISNULL(A.吊牌额,0) ELSE 0 END)=0 THEN 0 
ELSE CONVERT(NUMERIC(18,2),SUM(CASE WHEN SPROMOTYPEID NOT IN ({1}) THEN ISNULL(A.生意额,0) ELSE 0 END)/SUM(CASE WHEN SPROMOTYPEID NOT IN ({1}) THEN ISNULL(A.吊牌额,0) ELSE 0 END)) END {0}$平均折扣
,SUM(ISNULL(A.数量,0)) 合计$数量
,SUM(ISNULL(A.生意额,0)) 合计$生意额
,CASE WHEN SUM(ISNULL(吊牌额,0))=0 THEN 0 ELSE CONVERT(NUMERIC(18,2),SUM(ISNULL(A.生意额,0))/SUM(ISNULL(A.吊牌额,0))) END 合计$平均折扣
 INTO {2} 
 FROM {3} A
INNER JOIN GOODS G ON G.GOODS_NO=A.GOODS_NO
INNER JOIN CUSTOMER CS ON A.CUSTOMER_ID=CS.CUSTOMER_ID
{4}
{5}
            ", "其他",strSPromoType, strTbResult,strTbCheckAndCheckL,outItemHelper.GroupItem,outItemHelper.OrderItem
);
            // SELECT INTO creates strTbResult, so this runs once per reserved name.
            da.ExecuteNonQuery(sqlTemp1);
        }
    }
}
