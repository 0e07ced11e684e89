/*
 * Builds a promotion report that splits each promotion's sales per customer into three periods
 * counted from the start of the bill date range: days 0 to 4, days 5 to 9 and day 10 onward, plus
 * a whole-period total. DsCondition and UserNo must be set before Calculate is called. Calculate
 * opens one connection and turns the customer, goods, promotion-type and other filters into
 * temporary tables and fields. It then runs each period query into its own temporary table. A
 * final query joins the period tables to the total table, adds percentage shares and the caller's
 * output columns, and returns the result as a DataSet.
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
    /// 华中促销活动退货统计表
    /// </summary>
    public class RptSPromoRet
    {
        #region 定义
        /// <summary>
        /// Shared buffer for every SQL statement in this class; each user clears it by setting
        /// Length to 0 before appending.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Name of the final report table; GetTempTableName sets it, GetDataEx fills it and
        /// pssOpenData reads it.
        /// </summary>
        private string strTbResult = string.Empty;
        private string strTbCheckAndCheckL = string.Empty;
        private string strTbStock = string.Empty;
        private string strTbMS = string.Empty;

        private DataSet _DsCondition; //从前台传过来的数据集
        private string _UserNo;  //从前台传过来的当前操作员

        private string tbSPromoExTypeFilter = string.Empty;
        /// <summary>
        /// Table that GetData reads for promotion type IDs: either an uploaded copy of the
        /// SPromoExTypeFilter rows or the full SPromoExType table.
        /// </summary>
        private string SPromoExTypeTable = string.Empty;
        private string tbCustomerFilter = string.Empty;
        private string customerTable = string.Empty;
        private string tbGoodsFilter = string.Empty;
        private string goodsTable = string.Empty;
        /// <summary>
        /// postUser and billID stay empty unless OtherFilter supplies them, and when empty GetData
        /// adds no condition for them.
        /// </summary>
        private string postUser = string.Empty;
        private string billID=string.Empty;

        /// <summary>
        /// Wide default bounds used when OtherFilter gives no BillBeginDate or BillEndDate. They
        /// limit the promotion date in GetData, and dtBillBegin also anchors the three periods.
        /// </summary>
        private DateTime dtBillBegin = System.Convert.ToDateTime("1900-01-01");
        private DateTime dtBillEnd = System.Convert.ToDateTime("2999-12-31");

        private int intSizeCount = Commons.GetSizeCount();
        #endregion //End 定义

        /// <summary>
        /// Set in InitData and shared by every query, so all temporary tables are created and read
        /// through this one connection.
        /// </summary>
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
        /// Opens the connection and turns the condition data set into the filter tables and fields
        /// that GetData and GetDataEx use. It dereferences _DsCondition, so DsCondition must be set
        /// first.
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
                // The returned name is read below as a table with an ID column.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }

            customerTable = Generic.GetTmpTableName();

            // Copies the IDs into a one-column Customer_ID table and indexes it, because GetData
            // probes it with EXISTS for each row.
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
            
            // Same copy-and-index step for goods, giving a Goods_No column that GetData matches
            // against line goods numbers.
            da.ExecuteNonQuery(string.Format("SELECT ID AS Goods_No INTO [{0}] FROM [{1}]", goodsTable, tbGoodsFilter));
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [Goods_No] ON [{0}](Goods_No ASC) ON [PRIMARY]", goodsTable));
            #endregion

            #region 根据从前台传过来的条件构建SPromoExType临时表
            if (_DsCondition.Tables.Contains("SPromoExTypeFilter"))
            {
                tbSPromoExTypeFilter = Generic.GetTmpTableName();
                // Uploads the filter rows and keeps the returned table name; GetData reads only
                // the first column of each row as the type ID.
                SPromoExTypeTable = da.DataTableToSqlTmpTable(Generic.GetTmpTableName(), _DsCondition.Tables["SPromoExTypeFilter"]);
            }
            else
            {
                // With no filter, every promotion type row is used.
                SPromoExTypeTable = "SPromoExType";
            }
            #endregion

                        #region 根据从前台传过来的条件构建Other过滤条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // Each setting is a row whose ID names it and whose Data holds the text. Only the
                // first match counts, and Convert.ToDateTime throws on text it can't parse.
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

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillID'");
                if (rows.Length>0)
                {
                    billID = rows[0]["Data"].ToString();
                }

                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostUser'");
                if (rows.Length > 0)
                {
                    postUser = rows[0]["Data"].ToString();
                }

            }
            #endregion
            // Output columns plus grouping and ordering text, used by GetDataEx.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        #endregion

        /// <summary>
        /// Runs the whole report; the finally block closes the connection whether InitData or a
        /// query throws.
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
                if (da != null) da.Close();
            }
        }

        #region 主程序
        /// <summary>
        /// Period bounds use the date part of dtBillBegin, called D here. The first table covers D
        /// to D+4, the second D+5 to D+9, the third D+10 onward and the fourth D onward, all as
        /// inclusive check-date ranges. With D as the 1st of a month, the periods are the 1st to
        /// 5th, the 6th to 10th, and the 11th on.
        /// </summary>
        private DataSet pssOpenData()
        {
            GetTempTableName();
            string strTmp1 = Generic.GetTmpTableName();
            string strTmp2 = Generic.GetTmpTableName();
            string strTmp3 = Generic.GetTmpTableName();
            string strTmp4 = Generic.GetTmpTableName();
            DateTime date = dtBillBegin.Date;
            // All four tables must exist before GetDataEx joins them, so this order is required.
            GetData(strTmp1, date, date.AddDays(4));
            GetData(strTmp2, date.AddDays(5), date.AddDays(9));
            GetData(strTmp3, date.AddDays(10), DateTime.Parse("3000-12-12"));
            GetData(strTmp4, date, DateTime.Parse("3000-12-12"));
            GetDataEx(strTmp1, strTmp2, strTmp3,strTmp4);

            // Returns every column of the finished result table.
            sb.Length = 0;
            sb.AppendLine("SELECT * ");
            sb.AppendLine("FROM " + strTbResult);

            return da.ExecuteQueryDataSet(sb.ToString());
        }
        /// <summary>
        /// Must run before GetDataEx, which writes into strTbResult.
        /// </summary>
        private void GetTempTableName()
        {
            strTbResult = Generic.GetTmpTableName();
            strTbCheckAndCheckL = Generic.GetTmpTableName();
            strTbStock = Generic.GetTmpTableName();
            strTbMS = Generic.GetTmpTableName();

        }
        #endregion //End 主程序
        /// <summary>
        /// Writes per-promotion, per-customer sales quantity and revenue (quantity times discount
        /// price) into tmpTB. It keeps promotions dated within the bill range and checks dated from
        /// st to end. SELECT INTO creates tmpTB, so that name must not exist yet.
        /// </summary>
        private void GetData(string tmpTB,DateTime st,DateTime end)
        {
            sb.Length = 0;
            sb.AppendLine("SELECT * FROM " + SPromoExTypeTable);
            DataTable dt = da.ExecuteQueryDataTable(sb.ToString());
            // IN list of allowed type IDs, seeded with -1 so it stays valid SQL when the type
            // table is empty. With rows 1 and 2 it becomes -1,'1','2', and quotes inside values
            // are doubled.
            string strSPromoType = "-1";
            foreach (DataRow r in dt.Rows)
            {
                strSPromoType = strSPromoType + ",'" + r[0].ToString().Replace("'", "''") + "'";
            }
            string sqlTemp = "";
            // Optional exact-match filters on promotion ID and posting user, with quotes doubled;
            // blank values add nothing.
            if (billID.Trim().Length> 0) sqlTemp += " AND A.SPROMOID='" + billID.Trim().Replace("'", "''") + "'";
            if (postUser.Trim().Length > 0) sqlTemp += " AND A.postUser='" + postUser.Trim().Replace("'", "''") + "'";

            sb.Length = 0;
            // Two halves read the Check and CheckL bill sets the same way, and the outer query
            // sums them again by customer and promotion. Although C and D are left joins, the
            // EXISTS tests on their customer and goods columns drop rows where no match was found.
            sb.AppendFormat(@"
                    SELECT CUSTOMER_ID,SPROMOID
                         ,SUM(ISNULL(销售数量,0)) 销售数量
                         ,SUM(ISNULL(生意额,0)) 生意额
                           INTO {6}
                            from
                           (
                            SELECT A.SPROMOID,c.CUSTOMER_ID
                           ,SUM(ISNULL(D.Quantity,0)) 销售数量
                           ,SUM(ISNULL(D.Quantity,0)*ISNULL(D.DiscountPrice,0)) 生意额
                            FROM dbo.SPromoEx A
                    INNER JOIN dbo.CheckSPromoEx B ON A.SPromoID=B.SPromoID
                    LEFT JOIN dbo.[Check] C ON B.CheckID=C.CheckID
                    LEFT JOIN dbo.CheckGoods D ON C.CheckID=D.CheckID
                    WHERE a.SPromoTypeID IN ({0})
                          AND EXISTS(SELECT 1 FROM {1} WHERE Customer_ID=C.CUSTOMER_ID)
                          AND EXISTS(SELECT 1 FROM {2} WHERE Goods_No=D.GOODS_NO)
                          AND A.SPROMO_Date BETWEEN '{3}' AND '{4}'
                          AND (C.CHECKDATE BETWEEN '{7}' AND '{8}')
                          {5} 
                     GROUP BY A.SPROMOID,c.CUSTOMER_ID
                    UNION ALL
                     SELECT A.SPROMOID,c.CUSTOMER_ID
                           ,SUM(ISNULL(D.Quantity,0)) 销售数量
                           ,SUM(ISNULL(D.Quantity,0)*ISNULL(D.DiscountPrice,0)) 生意额
                            FROM dbo.SPromoEx A
                    INNER JOIN dbo.CheckSPromoEx B ON A.SPromoID=B.SPromoID
                    LEFT JOIN dbo.[CheckL] C ON B.CheckID=C.CheckID
                    LEFT JOIN dbo.CheckLGoods D ON C.CheckID=D.CheckID
                    WHERE a.SPromoTypeID IN ({0})
                          AND EXISTS(SELECT 1 FROM {1} WHERE Customer_ID=C.CUSTOMER_ID)
                          AND EXISTS(SELECT 1 FROM {2} WHERE Goods_No=D.GOODS_NO)
                          AND A.SPROMO_Date BETWEEN '{3}' AND '{4}'
                          AND (C.CHECKDATE BETWEEN '{7}' AND '{8}')
                          {5} 
                     GROUP BY A.SPROMOID,c.CUSTOMER_ID)t
                      GROUP BY  CUSTOMER_ID,SPROMOID
"
                , strSPromoType
                , customerTable
                , goodsTable
                , dtBillBegin.ToString("yyyy-MM-dd")
                , dtBillEnd.ToString("yyyy-MM-dd")
                , sqlTemp
                , tmpTB
                , st.ToString("yyyy-MM-dd")
                , end.ToString("yyyy-MM-dd"));
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Builds the result from the whole-period table A (tmp4) and the period tables B, C and D,
        /// each left joined on promotion and customer, so a pair with no sales in a period shows 0
        /// there. Each share is the period sum over the total, rounded to two places and multiplied
        /// by 100, then written as text with a percent sign. When the total is 0 the share is empty
        /// text; 10 of 40 units gives '25.00%'.
        /// </summary>
        private void GetDataEx(string tmp1,string tmp2,string tmp3,string tmp4)
        {
            sb.Length = 0;
            // SPROMOEX, SPROMOEXTYPE and CUSTOMER are joined as SP, ST and CT so the caller's
            // items can name their columns. The select list begins with OutItem, and the grouping
            // and ordering text is inserted as-is after the joins.
            sb.AppendFormat(@"
            SELECT {5}
                ,SUM(ISNULL(B.销售数量,0)) '1-5天$销售数量'
                ,CASE WHEN SUM(ISNULL(A.销售数量,0))=0 THEN '' ELSE  CONVERT(VARCHAR(50),CONVERT(NUMERIC(18,2),CONVERT(NUMERIC(18,2),SUM(ISNULL(B.销售数量,0)))/SUM(ISNULL(A.销售数量,0)))*100)+'%' END '1-5天$销售占比'
                ,SUM(ISNULL(B.生意额,0)) '1-5天$生意额' 
                ,CASE WHEN SUM(ISNULL(A.生意额,0))=0 THEN '' ELSE  CONVERT(VARCHAR(50),CONVERT(NUMERIC(18,2),CONVERT(NUMERIC(18,2),SUM(ISNULL(B.生意额,0)))/SUM(ISNULL(A.生意额,0)))*100)+'%' END '1-5天$生意额占比'
                ,SUM(ISNULL(C.销售数量,0)) '6-10天$销售数量'
                ,CASE WHEN SUM(ISNULL(A.销售数量,0))=0 THEN '' ELSE  CONVERT(VARCHAR(50),CONVERT(NUMERIC(18,2),CONVERT(NUMERIC(18,2),SUM(ISNULL(C.销售数量,0)))/SUM(ISNULL(A.销售数量,0)))*100)+'%' END '6-10天$销售占比'
                ,SUM(ISNULL(C.生意额,0)) '6-10天$生意额' 
                ,CASE WHEN SUM(ISNULL(A.生意额,0))=0 THEN '' ELSE  CONVERT(VARCHAR(50),CONVERT(NUMERIC(18,2),CONVERT(NUMERIC(18,2),SUM(ISNULL(C.生意额,0)))/SUM(ISNULL(A.生意额,0)))*100)+'%' END '6-10天$生意额占比'
                ,SUM(ISNULL(D.销售数量,0)) 尾期$销售数量
                ,CASE WHEN SUM(ISNULL(A.销售数量,0))=0 THEN '' ELSE  CONVERT(VARCHAR(50),CONVERT(NUMERIC(18,2),CONVERT(NUMERIC(18,2),SUM(ISNULL(D.销售数量,0)))/SUM(ISNULL(A.销售数量,0)))*100)+'%' END 尾期$销售占比
                ,SUM(ISNULL(D.生意额,0)) 尾期$生意额 
                ,CASE WHEN SUM(ISNULL(A.生意额,0))=0 THEN '' ELSE  CONVERT(VARCHAR(50),CONVERT(NUMERIC(18,2),CONVERT(NUMERIC(18,2),SUM(ISNULL(D.生意额,0)))/SUM(ISNULL(A.生意额,0)))*100)+'%' END 尾期$生意额占比
                ,SUM(ISNULL(A.销售数量,0)) 合计$销售数量
                ,SUM(ISNULL(A.生意额,0)) 合计$生意额
                INTO {0}
                FROM {1} A
                LEFT JOIN {2} B ON A.SPROMOID=B.SPROMOID AND A.CUSTOMER_ID=B.CUSTOMER_ID
                LEFT JOIN {3} C ON A.SPROMOID=C.SPROMOID AND A.CUSTOMER_ID=C.CUSTOMER_ID
                LEFT JOIN {4} D ON A.SPROMOID=D.SPROMOID AND A.CUSTOMER_ID=D.CUSTOMER_ID
                INNER JOIN SPROMOEX SP ON SP.SPROMOID=A.SPROMOID
                LEFT JOIN SPROMOEXTYPE ST ON ST.SPROMOTYPEID=SP.SPROMOTYPEID
               INNER JOIN CUSTOMER CT ON CT.CUSTOMER_ID=A.CUSTOMER_ID
                {6}
                {7}
",strTbResult,tmp4, tmp1,tmp2,tmp3,outItemHelper.OutItem,outItemHelper.GroupItem,outItemHelper.OrderItem
);
            // SELECT INTO creates strTbResult, so this runs once per reserved name.
            da.ExecuteNonQuery(sb.ToString());
        }
        
    }
}
