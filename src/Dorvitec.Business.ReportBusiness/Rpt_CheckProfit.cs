/*
 * Builds a per-customer report of check sales amounts, cost and posted expense items, with one
 * generated column per expense item. Callers set DsCondition and UserNo and call Calculate.
 * InitData opens one manual connection, materialises customer and goods ID filter tables, reads
 * the date range and an optional Locale, and turns OutItem rows into SELECT, GROUP BY and ORDER BY
 * fragments. pssOpenData fills a check-cost temp table per customer and company and a pivoted
 * expense table. GetResult joins these, replacing the #经营费用# placeholder in the select list with
 * the generated expense columns. All steps share the sb builder, the filter table names and da.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 核销利润表
    /// </summary>
    public class Rpt_CheckProfit
    {

        /// <summary>
        /// Shared SQL builder, emptied at the start of each step before a new statement is
        /// appended.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        //内存传入参数FilterData
        private DataSet _DsCondition;

        /// <summary>
        /// 当前用户
        /// </summary>
        private string _UserNo;

        /// <summary>
        /// Names of one-column (ID) temp tables holding the permitted customer IDs and goods
        /// numbers; every data query filters through them with EXISTS.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;

        //输出项类型变量
        private OutItemHelper outItemHelper = new OutItemHelper();

        private DateTime dateBegin;
        private DateTime dateEnd;

        /// <summary>
        /// Opened in InitData and used by every later step; Calculate must therefore run InitData
        /// first.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Set only when OtherFilter contains a Locale row; otherwise it stays null.
        /// </summary>
        private string locale;

        /// <summary>
        /// 得到查询条件集合
        /// </summary>
        public DataSet DsCondition
        {
            set
            {
                _DsCondition = value;
            }
        }

        /// <summary>
        /// 当前用户
        /// </summary>
        public string UserNo
        {
            set
            {
                _UserNo = value;
            }

        }

        ///<summary>
        ///初始化数据
        ///</summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //计算结果过滤条件按权限设置要求得出
            string sTableName = "";
            // Doubles single quotes because the user number is pasted into SQL literals; a null
            // user becomes an empty string.
            string userNoSql = (_UserNo ?? string.Empty).Replace("'", "''");
            tbCustomerFilter = Generic.GetTmpTableName();
            tbGoodsFilter = Generic.GetTmpTableName();
            // A supplied CustomerFilter table is first copied to a SQL temp table.
            // pn_GetFirstFiledWithTempTable then returns its first column name, and dynamic SQL
            // copies that column as ID. The supplied table's first column must therefore hold
            // customer IDs, whatever it is called.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                sTableName = da.DataTableToSqlTmpTable(string.Empty
                    , _DsCondition.Tables["CustomerFilter"]);
                sb.Length = 0;
                sb.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                sb.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", sTableName);
                sb.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                sb.AppendFormat("EXEC ('SELECT [' + @FirstColumnName + '] AS ID INTO [{0}] FROM [{1}]') \n", tbCustomerFilter, sTableName);
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("SELECT Customer_ID AS ID INTO " + tbCustomerFilter);
                sb.AppendLine("FROM Customer a");
                // Without a supplied filter, a customer is permitted when RightCust has a row for
                // this user naming that customer, or a row with '全部', which matches every
                // customer.
                sb.AppendFormat("WHERE EXISTS (SELECT 1 FROM RightCust WHERE (Customer_ID = a.Customer_ID OR Customer_ID = '全部') AND UserNo = '{0}') \n", userNoSql);
            }
            // Runs whichever of the two statements was built above to create tbCustomerFilter.
            da.ExecuteNonQuery(sb.ToString());

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                sTableName = da.DataTableToSqlTmpTable(string.Empty
                    , _DsCondition.Tables["GoodsFilter"]);
                sb.Length = 0;
                sb.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                sb.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", sTableName);
                sb.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                sb.AppendFormat("EXEC ('SELECT ['+ @FirstColumnName + '] AS ID INTO [{0}] FROM [{1}]') \n", tbGoodsFilter, sTableName);
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("SELECT Goods_No AS ID INTO " + tbGoodsFilter);
                sb.AppendLine("FROM Goods a");
                // Same rule as for customers, but keyed on the goods' Brand through RightBrand.
                sb.AppendFormat("WHERE EXISTS (SELECT 1 FROM RightBrand WHERE (Brand = a.Brand OR Brand = '全部') AND UserNo = '{0}') \n", userNoSql);
            }
            da.ExecuteNonQuery(sb.ToString());

            // DateBegin and DateEnd rows are required: a missing row makes [0] throw, and a value
            // Convert cannot read as a date throws too.
            dateBegin = Convert.ToDateTime(_DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'")[0]["Data"]);
            dateEnd = Convert.ToDateTime(_DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'")[0]["Data"]);

            DataTable dtOtheritem;
            DataView dvtemp = new DataView(_DsCondition.Tables["OtherFilter"]);
            dvtemp.RowFilter = "ID='Locale'";
            if (dvtemp.Count>=1)
            {
                // The cast requires the Data cell to hold a string; a DBNull value would throw.
                locale = (string)dvtemp[0]["Data"]; 
            }

            //获取输出列信息表
            dtOtheritem = _DsCondition.Tables["OutItem"];

            //组装输出列
            outItemHelper.OutItem = "";
            outItemHelper.GroupItem = "";
            outItemHelper.OrderItem = "";
            // Rows with an empty ParentID are skipped; each other row adds its FieldName, with an
            // AS alias when IsAllowAs is set. IsGroup rows also go into both GROUP BY and ORDER
            // BY.
            foreach (DataRow dr in dtOtheritem.Rows)
            {
                if (dr["ParentID"].ToString() == "")
                {
                    continue;
                }
                outItemHelper.OutItem += ", " + dr["FieldName"].ToString();
                if (Convert.ToBoolean(dr["IsAllowAs"]))
                {
                    outItemHelper.OutItem += " AS [" + dr["FieldCaption"].ToString().Trim() + "]";
                }
                if (Convert.ToBoolean(dr["IsGroup"]))
                {
                    outItemHelper.GroupItem += ", " + dr["FieldName"].ToString();
                    outItemHelper.OrderItem += ", " + dr["FieldName"].ToString();
                }
            }
            // Remove(0, 1) strips only the leading comma. For example, fields A (alias X) and B
            // (grouped) yield OutItem " A AS [X], B" and GroupItem "GROUP BY  B". With no grouped
            // fields, both clauses stay empty strings and add blank lines to the final SQL.
            if (outItemHelper.OutItem.Length > 0) outItemHelper.OutItem = outItemHelper.OutItem.Remove(0, 1);
            if (outItemHelper.GroupItem.Length > 0) outItemHelper.GroupItem = "GROUP BY " + outItemHelper.GroupItem.Remove(0, 1);
            if (outItemHelper.OrderItem.Length > 0) outItemHelper.OrderItem = "ORDER BY " + outItemHelper.OrderItem.Remove(0, 1);
        }

        /// <summary>
        /// 主过程
        /// </summary>
        /// <returns>返回计算后结果</returns>
        public DataSet Calculate()
        {
            InitData();
            // Needs InitData to have run, because the steps below use da, the filter tables and
            // the dates it sets.
            return pssOpenData();
        }

        /// <summary>
        /// 处理生成数据集
        /// </summary>
        /// <returns>返回数据集</returns>
        private System.Data.DataSet pssOpenData()
        {
            //临时按门店品牌表名
            string tbCheck = Generic.GetTmpTableName();

            // 分公司成本
            string tbCompanyCost = Generic.GetTmpTableName();

            // 核销成本
            string tbCheckCost = Generic.GetTmpTableName();

            // 费用明细
            string tbChargesEx = Generic.GetTmpTableName();

            // 输出 经营费用
            string strChargesExOut = "";

            // 计算核销
            GetCheckCost(tbCompanyCost, tbCheckCost);
            
            // Must run before GetResult, which needs the generated expense column list returned
            // through strChargesExOut.
            GetChargesEx(tbChargesEx, out strChargesExOut);

            return GetResult(tbCheckCost, tbChargesEx, strChargesExOut);
        }

        /// <summary>
        /// Totals posted check lines per customer and goods from Check/CheckGoods, then from
        /// CheckL/CheckLGoods. The second statement inserts into the table the first created with
        /// SELECT INTO, so both select lists must keep the same column order. The inner join to
        /// vGoodsDpPrice drops lines that have no price row for that customer and goods.
        /// </summary>
        private void GetCheck(string tbCheck)
        {
            // 按照指定的客户、商品代码过滤，已过账的核销单按品牌、门店、客户进行毛利统计
            sb.Length = 0;
            sb.AppendLine("SELECT a.Customer_ID,b.Goods_No, SUM(b.Quantity * vdp.DpPriceByRetail) AS DpAmount, SUM(b.Quantity * b.DiscountPrice) AS DiscountAmount, SUM(b.Quantity) AS Quantity ");
            sb.AppendLine("INTO " + tbCheck);
            sb.AppendLine("FROM [Check] a");
            sb.AppendLine("     INNER JOIN CheckGoods b ON a.CheckID = b.CheckID");
            sb.AppendLine("     INNER JOIN vGoodsDpPrice vdp ON vdp.Customer_ID = a.Customer_ID AND vdp.Goods_No = b.Goods_No");
            sb.AppendLine("WHERE a.Posted = 1");
            sb.AppendFormat("      AND EXISTS (SELECT 1 FROM {0} WHERE ID = a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("      AND EXISTS (SELECT 1 FROM {0} WHERE ID = b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("      AND a.CheckDate  BETWEEN @DateBegin AND @DateEnd");
            sb.AppendLine("GROUP BY a.Customer_ID,b.Goods_No");
            sb.AppendLine();
            sb.AppendLine("INSERT INTO " + tbCheck);
            sb.AppendLine("SELECT a.Customer_ID,b.Goods_No, SUM(b.Quantity * vdp.DpPriceByRetail) AS DpAmount, SUM(b.Quantity * b.DiscountPrice) AS DiscountAmount, SUM(b.Quantity) AS Quantity");
            sb.AppendLine("FROM [CheckL] a");
            sb.AppendLine("     INNER JOIN CheckLGoods b ON a.CheckID = b.CheckID");
            sb.AppendLine("     INNER JOIN vGoodsDpPrice vdp ON vdp.Customer_ID = a.Customer_ID AND vdp.Goods_No = b.Goods_No");
            sb.AppendLine("WHERE a.Posted = 1");
            sb.AppendFormat("      AND EXISTS (SELECT 1 FROM {0} WHERE ID = a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("      AND EXISTS (SELECT 1 FROM {0} WHERE ID = b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("      AND a.CheckDate  BETWEEN @DateBegin AND @DateEnd");
            sb.AppendLine("GROUP BY a.Customer_ID,b.Goods_No");

            // Creates the two date parameters that both BETWEEN conditions share; BETWEEN includes
            // both the begin and the end value.
            IDataParameter[] idp = new IDataParameter[2] {
				                                             da.AddParameter("@DateBegin", DataAccess.DataType.DateTime),
				                                             da.AddParameter("@DateEnd", DataAccess.DataType.DateTime)};

            idp[0].Value = dateBegin;
            idp[1].Value = dateEnd;

            DataAccess.CommandStruct cs;
            cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = idp;
            da.ExecuteNonQuery(cs);
        }

        /// <summary>
        /// Totals posted check lines per customer and company from both header tables into
        /// tbCheckCost. CostAmount multiplies quantity by vPlan.CostPrice through a LEFT JOIN, so
        /// goods without a vPlan row contribute NULL, which SUM ignores. The inner join to Customer
        /// drops checks whose customer is not found.
        /// </summary>
        private void GetCheckCost(string tbCompanyCost, string tbCheckCost)
        {
            // 按照指定的客户、商品代码过滤，已过账的核销单按品牌、门店、客户进行毛利统计
            sb.Length = 0;
            sb.AppendLine("SELECT a.Customer_ID,ct.Company_ID,SUM(b.Quantity * vdp.DpPriceByRetail) AS DpAmount, SUM(b.Quantity * b.DiscountPrice) AS DiscountAmount, SUM(b.Quantity*c.CostPrice) AS CostAmount ");
            sb.AppendLine("INTO " + tbCheckCost);
            sb.AppendLine("FROM [Check] a");
            sb.AppendLine("     INNER JOIN Customer ct ON a.Customer_ID=ct.Customer_ID");
            sb.AppendLine("     INNER JOIN CheckGoods b ON a.CheckID = b.CheckID");
            sb.AppendLine("     INNER JOIN vGoodsDpPrice vdp ON vdp.Customer_ID = a.Customer_ID AND vdp.Goods_No = b.Goods_No");
            sb.AppendFormat("     LEFT JOIN [vPlan] c ON  b.Goods_No=c.Goods_No \n");
            sb.AppendLine("WHERE a.Posted = 1");
            sb.AppendFormat("      AND EXISTS (SELECT 1 FROM {0} WHERE ID = a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("      AND EXISTS (SELECT 1 FROM {0} WHERE ID = b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("      AND a.CheckDate  BETWEEN @DateBegin AND @DateEnd");
            sb.AppendLine("GROUP BY a.Customer_ID,ct.Company_ID");
            sb.AppendLine();
            sb.AppendLine("INSERT INTO " + tbCheckCost);
            sb.AppendLine("SELECT a.Customer_ID,ct.Company_ID, SUM(b.Quantity * vdp.DpPriceByRetail) AS DpAmount, SUM(b.Quantity * b.DiscountPrice) AS DiscountAmount, SUM(b.Quantity*c.CostPrice) AS CostAmount");
            sb.AppendLine("FROM [CheckL] a");
            sb.AppendLine("     INNER JOIN Customer ct ON a.Customer_ID=ct.Customer_ID");
            sb.AppendLine("     INNER JOIN CheckLGoods b ON a.CheckID = b.CheckID");
            sb.AppendLine("     INNER JOIN vGoodsDpPrice vdp ON vdp.Customer_ID = a.Customer_ID AND vdp.Goods_No = b.Goods_No");
            sb.AppendFormat("     LEFT JOIN [vPlan] c ON  b.Goods_No=c.Goods_No \n");
            sb.AppendLine("WHERE a.Posted = 1");
            sb.AppendFormat("      AND EXISTS (SELECT 1 FROM {0} WHERE ID = a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("      AND EXISTS (SELECT 1 FROM {0} WHERE ID = b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine("      AND a.CheckDate  BETWEEN @DateBegin AND @DateEnd");
            sb.AppendLine("GROUP BY a.Customer_ID,ct.Company_ID");

            IDataParameter[] idp = new IDataParameter[2] {
				                                             da.AddParameter("@DateBegin", DataAccess.DataType.DateTime),
				                                             da.AddParameter("@DateEnd", DataAccess.DataType.DateTime)};

            idp[0].Value = dateBegin;
            idp[1].Value = dateEnd;

            DataAccess.CommandStruct cs;
            cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = idp;
            da.ExecuteNonQuery(cs);
        }

        /// <summary>
        /// Creates tbCompanyCost and then handles each distinct non-empty Company_ID among the
        /// permitted customers. CostHelper.CalCompanyCost is called with the goods filter, its ID
        /// column, the company and dateEnd, and returns through ref the table name whose rows are
        /// copied in tagged with that company.
        /// </summary>
        private void GetCompanyCost(string tbCompanyCost)
        {
            string cost = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("CREATE TABLE " + tbCompanyCost);
            sb.AppendLine("(Company_ID VARCHAR(50) NOT NULL ,");
            sb.AppendLine("Goods_No VARCHAR(50) NOT NULL , ");
            sb.AppendLine("CostPrice NUMERIC(30, 4)  NULL) ");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("SELECT DISTINCT Company_ID ");
            sb.AppendLine("FROM Customer ct ");
            sb.AppendFormat("WHERE EXISTS (SELECT 1 FROM {0} WHERE ID = ct.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("      AND ISNULL(ct.Company_ID, '') <> ''");

            DataTable dt = da.ExecuteQueryDataTable(sb.ToString());
            CostHelper ch = new CostHelper(da);
            foreach (DataRow dr in dt.Rows)
            {
                ch.CalCompanyCost(tbGoodsFilter, "ID", dr[0].ToString(), dateEnd, ref cost);
                sb.Length = 0;
                sb.AppendLine("INSERT INTO " + tbCompanyCost);
                sb.AppendFormat("SELECT '{0}' AS Company_ID \n", dr[0].ToString());
                sb.AppendLine("     , Goods_No, CostPrice ");
                sb.AppendLine("FROM " + cost);
                da.ExecuteNonQuery(sb.ToString());
                // Drops the per-company table after copying, before the next company's call reuses
                // the cost variable.
                da.ExecuteNonQuery("EXEC pn_DropTable " + cost);
            }

        }

        /// <summary>
        /// First totals posted ChargesEx amounts per customer and item within the inclusive date
        /// range into an intermediate table.
        /// </summary>
        private void GetChargesEx(string tbChargesEx, out string strChargesExOut)
        {
            strChargesExOut = "";

            string tbtmpChargesEx = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine("SELECT  a.Customer_ID, a.Item, SUM(a.Amount) AS Amount");
            sb.AppendLine("INTO " + tbtmpChargesEx);
            sb.AppendLine("FROM    ChargesEx a");
            sb.AppendLine("WHERE   a.Posted = 1");
            sb.AppendLine("      AND a.Charge_Date  BETWEEN @DateBegin AND @DateEnd");
            sb.AppendFormat("      AND EXISTS (SELECT 1 FROM {0} WHERE ID = a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendLine("GROUP BY a.Customer_ID, a.Item");

            IDataParameter[] idp = new IDataParameter[2] {
				                                             da.AddParameter("@DateBegin", DataAccess.DataType.DateTime),
				                                             da.AddParameter("@DateEnd", DataAccess.DataType.DateTime)};

            idp[0].Value = dateBegin;
            idp[1].Value = dateEnd;

            DataAccess.CommandStruct cs;
            cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = idp;
            da.ExecuteNonQuery(cs);

            // 计算出当前查询条件中存在的费用项目，作为动态列
            DataTable dtItem = da.ExecuteQueryDataTable("SELECT DISTINCT CASE WHEN ISNULL(Item, '') = '' THEN '_' ELSE Item END AS Item FROM " + tbtmpChargesEx);

            sb.Length = 0;
            sb.AppendLine("SELECT Customer_ID");
            string OutCapital = "经营费用";
            string OutSum = "合计";
            foreach (DataRow dr in dtItem.Rows)
            {
                // Pivots items into columns. For example, items A and B give [经营费用$A], [经营费用$B]
                // and the total [经营费用$合计] per customer, and strChargesExOut gets a matching
                // SUM(...) AS ... entry for each.
                sb.AppendFormat("        ,[经营费用${0}] = SUM(CASE WHEN Item = '{0}' THEN Amount ELSE 0 END ) \n", dr[0].ToString());
                strChargesExOut += string.Format(", SUM([经营费用${0}]) AS [{1}${0}]  ", dr[0].ToString(),OutCapital);
            }

            strChargesExOut += string.Format(", SUM([经营费用$合计]) AS [{0}${1}]", OutCapital, OutSum);
            // The total column is always appended, so the string is never empty here; Remove(0, 1)
            // drops the leading comma. With no items at all, only the total column is produced.
            strChargesExOut = strChargesExOut.Remove(0, 1);

            sb.AppendFormat("     ,SUM(Amount) AS [{0}${1}] \n", OutCapital, OutSum);
            sb.AppendLine("INTo " + tbChargesEx);
            sb.AppendLine("FROM    " + tbtmpChargesEx);
            sb.AppendLine("GROUP BY Customer_ID");
            da.ExecuteNonQuery(sb.ToString());
        }

        private DataSet GetResult(string tbCheckCost, string tbChargesEx, string strChargesExOut)
        {

            string sOutItem = outItemHelper.OutItem;
            // The output column list from OutItem is expected to contain the #经营费用# placeholder
            // where the generated expense columns belong; without it, no expense columns appear.
            sOutItem = sOutItem.Replace("#经营费用#", strChargesExOut);

            sb.Length = 0;
            sb.AppendLine("SELECT " + sOutItem);
            sb.AppendFormat("FROM {0} a \n", tbCheckCost);
            sb.AppendLine("       INNER JOIN Customer ct ON ct.Customer_ID = a.Customer_ID");
            // LEFT JOIN keeps customers that have check rows but no expenses; their expense
            // columns come out NULL.
            sb.AppendFormat("       LEFT JOIN {0} c ON c.Customer_ID = a.Customer_ID \n", tbChargesEx);
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            DataSet dsResult = da.ExecuteQueryDataSet(sb.ToString());
            // Names the first result table ReportData.
            dsResult.Tables[0].TableName = "ReportData";
            return dsResult;
        }


    }
}
