/*
 * Builds the price adjustment report over posted adjustment documents. Calculate runs InitData,
 * which opens a manual connection, builds and indexes goods and customer filter tables for the
 * user, and reads the date range and output columns into fields. pssOpenData then calls
 * GetResultData to select the requested columns into a temp table, and appends a SizeClass table
 * for the goods in scope. GetSecondDetail lists the lines of one adjustment number and reuses the
 * connection from Calculate when one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 调价单报表
    /// </summary>
    public class RptZPrice
    {
        #region 变量
        /// <summary>
        /// 查询语句
        /// </summary>
        private System.Text.StringBuilder sb = new System.Text.StringBuilder();
 
        /// <summary>
        /// 销售账户筛选
        /// </summary>
        private string dtCustomerFilter = "";

        /// <summary>
        /// 商品范围
        /// </summary>
        private string dtGoodsTable = "";

        /// <summary>
        /// 单据数据库中保存表名
        /// </summary>
        private string tbBillData = "";

        #endregion

        #region 属性
        /// <summary>
        /// 条件表
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        #endregion

        #region 变量
        /// <summary>
        /// 查询的数据集
        /// </summary>
        private System.Data.DataSet _DsCondition;

        /// <summary>
        /// 用户账号
        /// </summary>
        private string _UserNo;

        /// <summary>
        /// 数据库访问对象
        /// </summary>
        private DataAccess da;
        
        /// <summary>
        /// 需要输出的字段
        /// </summary>
        private OutItemHelper outItemHelper;

        /// <summary>
        /// 开始日期
        /// </summary>
        private string BeginDate;

        /// <summary>
        /// 结束日期
        /// </summary>
        private string EndDate;

        #endregion

        #region 计算行为
        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlEscape(string value)
        {
            // Doubles single quotes so a value fits inside a quoted SQL literal; null stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 初始化查询条件
        /// </summary>
        private void InitData()
        {
            //create connection
            da = new DataAccess();
            // One manually opened connection is kept on da, so the filter and result temp tables
            // built by later statements go through it.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == System.Data.ConnectionState.Closed)
            {
                da.Open();
            }

            //处理商品范围
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                // The goods filter helper is called in both branches, with null when no
                // GoodsFilter table was sent, and always receives the user number.
                dtGoodsTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                dtGoodsTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the ID column that the goods EXISTS check in GetResultData looks up.
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtGoodsTable));

            //处理账户范围
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                dtCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                dtCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Same indexing for the customer filter table, used by the customer EXISTS check.
            da.ExecuteNonQuery(String.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", dtCustomerFilter));

            //固定信息
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable otherDataTable = _DsCondition.Tables["OtherFilter"];
                // Takes the Data value of the first OtherFilter row whose ID is dateEnd; without
                // such a row EndDate stays null and no upper date bound is applied.
                DataRow[] drs = otherDataTable.Select("ID = 'dateEnd'");
                if (drs.Length != 0)
                {
                    EndDate = drs[0]["Data"].ToString();
                }

                // Same lookup for dateBegin; without it there is no lower bound.
                drs = otherDataTable.Select("ID = 'dateBegin'");
                if (drs.Length != 0)
                {
                    BeginDate = drs[0]["Data"].ToString();
                }
            }

            // outItemHelper.OutItem later becomes the whole select list of GetResultData.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算命令
        /// </summary>
        /// <returns>返回命令执行结果集</returns>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            // Starts a fresh builder in the sb field, which GetResultData writes its query into.
            sb = new StringBuilder();
            //进行数据计算
            DataSet result = GetResultData();

            //设置SIZECLASS参数
            DataTable dt = Generic.GetSizeTable(da, dtGoodsTable);
            // A DataTable can belong to only one DataSet, so the size table is detached from any
            // owner before it is added to the result as SizeClass.
            if (dt.DataSet != null)
                dt.DataSet.Tables.Remove(dt);
            dt.TableName = "SizeClass";
            result.Tables.Add(dt);
            result.AcceptChanges();
            return result;
        }

        public System.Data.DataTable GetSecondDetail(string szID, string Type1, string Type2)
        {
            // Opens a connection only when Calculate has not already created one on this object.
            if (da == null)
            {
                da = new DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }

            System.Data.DataSet data = null;

            //调明细
            data = GetDetail(szID, Type1, Type2);

            // Only the first table of the detail query is returned.
            return data.Tables[0];
        }

        private DataSet GetDetail(string szID, string type1, string type2)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Length = 0;
            sb.AppendLine("SELECT  g.size_Class AS Size_Class,b.adjustno N'调价单',b.customer_id N'店铺编号',ct.customer_na N'店铺名称'");
            sb.AppendLine(",b.takeeffectdt N'生效日期',b.lapsedate N'失效日期',c.goods_no N'货号',g.goods_name N'品名'");
            // type1 == "1" adds the retail price column and type2 == "1" adds the settlement
            // price; with "1" and "0" only 零售价 appears.
            if (type1 == "1")
            {
                sb.AppendLine(",c.unitprice N'零售价'");
            }
            if (type2 == "1")
            {
                sb.AppendLine(",c.balanceprice N'结算价'");
            }
            sb.AppendLine(" from priceadjustcust b");
            sb.AppendLine(" LEFT JOIN priceadjustdetail c on b.adjustcustid=c.adjustcustid");
            sb.AppendLine(" LEFT JOIN goods g on c.goods_no=g.goods_no");
            sb.AppendLine(" LEFT JOIN Customer ct on b.Customer_ID=ct.Customer_ID");

            sb.AppendLine(String.Format(" where adjustno='{0}'", SqlEscape(szID)));

            // Grouping on every listed column, both prices included whether shown or not,
            // collapses duplicate detail rows.
            sb.AppendLine(" group by g.size_Class,b.adjustno,b.customer_id,ct.customer_na,b.takeeffectdt");
            sb.AppendLine(",b.lapsedate,c.goods_no,g.goods_name,c.unitprice,c.balanceprice");


            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());

            return ds;
        }

        /// <summary>
        /// 获得调价信息
        /// </summary>
        /// <returns></returns>
        private DataSet GetResultData()
        {
            string retailPriceTable = string.Empty;

            // Retail prices are computed only when the output columns mention 零售价. PriceHelper
            // receives both filter tables with their ID columns and returns the price table name
            // through the ref argument.
            if (outItemHelper.OutItem.Contains("零售价"))
            {
                PriceHelper priceHelper = new PriceHelper(da);
                priceHelper.GetCustomerGoodsRetailPrice(dtCustomerFilter, "ID", dtGoodsTable, "ID", ref retailPriceTable);

                //将字段修改为价格表字段
                da.ExecuteNonQuery(String.Format("exec tempdb.sys.sp_rename '[{0}].Price','UnitPrice'", retailPriceTable));
            }

            //创建临时表
            string tmpTable = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" select " + outItemHelper.OutItem);
            sb.AppendLine(" INTO " + tmpTable);
            sb.AppendLine(" from Priceadjust as a left join Priceadjustcust as b on a.adjustno=b.adjustno");
            sb.AppendLine(" left join Priceadjustdetail as c on b.adjustcustid=c.adjustcustid");
            // The price table is joined as P only when it was built and has a name, keyed on
            // customer and goods.
            if (outItemHelper.OutItem.Contains("零售价") && !string.IsNullOrWhiteSpace(retailPriceTable))
            {
                sb.AppendFormat("LEFT JOIN {0} P ON B.Customer_ID=P.Customer_ID AND C.Goods_No=P.Goods_No \n", retailPriceTable);
            }
            sb.AppendLine(" left join customer as ct on b.customer_id=ct.customer_id");
            sb.AppendLine(" left join goods as g on c.goods_no=g.goods_no");
            // Only posted adjustments whose customer and goods appear in the two filter tables are
            // kept.
            sb.AppendLine(" where a.posted=1  ");
            sb.AppendLine(" AND EXISTS(SELECT ID FROM " + dtCustomerFilter + " Ct WHERE b.customer_id =Ct.ID)");
            sb.AppendLine(" AND EXISTS(SELECT ID FROM " + dtGoodsTable + " Gd WHERE c.goods_no =Gd.ID)");

            // Dates are compared as string literals and both bounds are inclusive; a missing bound
            // is skipped.
            if (!string.IsNullOrEmpty(BeginDate))
                sb.AppendLine(" and a.Adjust_Date>='" + SqlEscape(BeginDate) + "'");
            if (!string.IsNullOrEmpty(EndDate))
                sb.AppendLine(" and a.Adjust_Date<='" + SqlEscape(EndDate) + "'");

            da.ExecuteNonQuery(sb.ToString());


            // The returned DataSet comes from Generic.BuildPageDataTable over tmpTable.
            DataSet ds = Generic.BuildPageDataTable(da, tmpTable);

            return ds;
        }

        #endregion
    }
}
