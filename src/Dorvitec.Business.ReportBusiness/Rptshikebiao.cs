/*
 * Builds an hourly sales report from posted checks in the vn_check views, with one row per hour
 * slot, a quantity and amount column pair for each customer, and overall totals. Calculate runs
 * InitData, which opens the manually held connection, builds the indexed customer filter table and
 * reads the required date range. pssOpenData then groups check lines by hour and customer, turns
 * them into a pivoted table in GetResult and closes the connection.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 时刻表报表对象
    /// </summary>
    public class Rptshikebiao
    {
        #region 成员变量
        DataAccess da;
        StringBuilder sb = new StringBuilder();
        private DataSet _DsCondition;
        private string _UserNo;
        string tbCustomerFilter;
        System.DateTime dateBegin;
        System.DateTime dateEnd;
        OutItemHelper outItemHelper = new OutItemHelper();
        #endregion

        #region 属性
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion

        #region 计算
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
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
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            // An OtherFilter table with DateBegin and DateEnd rows must exist; a missing row makes
            // the [0] index throw.
            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
            dateBegin = System.Convert.ToDateTime(dtOtherFilter.Select("ID = 'DateBegin'")[0]["Data"]);
            dateEnd = System.Convert.ToDateTime(dtOtherFilter.Select("ID = 'DateEnd'")[0]["Data"]);
        }

        /// <summary>
        /// 计算
        /// </summary>
        /// <returns>数据集合</returns>
        public System.Data.DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        private System.Data.DataSet pssOpenData()
        {
            String tbBillData = Generic.GetTmpTableName();
            GetBillData(tbBillData);

            DataSet oDataSet = GetResult(tbBillData);

            da.Close();
            da.ManualConnection = false;

            oDataSet.AcceptChanges();
            return oDataSet;
        }

        /// <summary>
        /// 获得在日期范围内的核销单小时段统计
        /// </summary>
        /// <param name="tbBillData"></param>
        private void GetBillData(string tbBillData)
        {
            sb.Length = 0;
            // DATEPART(HOUR) gives 0 to 23 from CheckTime, and rows are summed per hour and
            // customer across every day in the range.
            sb.AppendLine("select DATEPART(HOUR,a.CheckTime) as CheckHour,a.Customer_ID,SUM(b.Quantity) as Quantity");
            sb.AppendLine(",SUM(b.Quantity*b.DiscountPrice) as Amount  ");
            sb.AppendLine("into " + tbBillData);
            sb.AppendLine("from [vn_check] a");
            sb.AppendLine("inner join vn_CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("where a.Posted=1 AND ISNULL(A.RetailOrderID,'') = ''");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            // BETWEEN includes both bounds, and only the date part of each bound is written.
            sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", dateBegin.ToShortDateString(), dateEnd.ToShortDateString());
            sb.AppendLine("group by DATEPART(HOUR,a.CheckTime),a.Customer_ID");
            da.ExecuteNonQuery(sb.ToString()); 
        }

        /// <summary>
        /// 获得最终查询结果
        /// </summary>
        /// <param name="tbBillData"></param>
        /// <returns></returns>
        private DataSet GetResult(string tbBillData)
        {
            String tbCheckHRInfo = Generic.GetTmpTableName();

            sb.Length = 0;
            // Turns the hour into a two-digit slot label; for example, 9 gives '09-10' and 23
            // gives '23-24'.
            sb.AppendLine("select right('00'+CAST(CheckHour as varchar(2)),2)+'-'+right('00'+cast(CheckHour+1 as varchar(2)),2) as CheckHourRegion");
            // The customer label is Abbrev followed by the trimmed ID in brackets; for example,
            // 'East' and 'C01  ' give 'East(C01)'. This label later becomes part of the pivot
            // column names.
            sb.AppendLine(",ct.Abbrev+'('+Rtrim(a.Customer_ID)+')' as Cust");
            sb.AppendLine(",a.Quantity,a.Amount");
            sb.AppendLine("into " + tbCheckHRInfo);
            sb.AppendFormat("from {0} a \n", tbBillData);
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine("order by ct.Abbrev");
            da.ExecuteNonQuery(sb.ToString());

            // Per-slot totals over all customers, joined back later as the 合计 columns.
            String tbSumInfo = Generic.GetTmpTableName();//合计
            sb.Length = 0;
            sb.AppendLine(" SELECT CheckHourRegion, SUM(Quantity) As Quantity, SUM(Amount) As Amount");
            sb.AppendLine(" INTO " + tbSumInfo);
            sb.AppendLine(" FROM " + tbCheckHRInfo);
            sb.AppendLine(" GROUP BY CheckHourRegion");
            da.ExecuteNonQuery(sb.ToString());

            String tbResult = Generic.GetTmpTableName();//最终查询结果
            sb.Length = 0;
            sb.AppendLine(" DECLARE @s varchar(MAX)");
            sb.AppendLine(" SET @s = ''");
            // Builds the pivot column list. GROUP BY Cust makes each customer add two columns
            // once, Cust$数量 and Cust$生意额, each a conditional sum. quotename brackets each column
            // name and, with the quote argument, wraps the label as a literal with its inner
            // quotes doubled.
            sb.AppendLine(" SELECT  @s = @s + ',' + quotename([Cust]+'$数量') + ' = sum(case when [Cust]='+quotename([Cust],'''')+' then [Quantity] else 0 end) '+ CHAR(13)+");
            sb.AppendLine("        + ',' + quotename([Cust]+'$生意额')+'=sum(case when [Cust]='+quotename([Cust],'''')+' then [Amount] else 0 end) '+ CHAR(13)");
            sb.AppendLine(" FROM " + tbCheckHRInfo +" ");
            sb.AppendLine(" GROUP BY Cust ");
            sb.AppendLine(" DECLARE @sql VARCHAR(MAX)");
            sb.AppendLine(" SET @sql = ' SELECT A.*, B.Quantity As 合计$数量, B.Amount As 合计$生意额 ' + ");
            sb.AppendLine("            ' INTO " + tbResult + " ' + ");
            sb.AppendLine("            ' FROM (' + ");
            // ISNULL treats a NULL list as no customer columns. With no rows, @s stays empty, and
            // the result then holds only 时间段 and the totals.
            sb.AppendLine("            '    SELECT A.CheckHourRegion AS 时间段 ' + ISNULL(@s, '') + ");
            sb.AppendLine("            '    FROM [" + tbCheckHRInfo + "] A' + ");
            sb.AppendLine("            '    GROUP BY A.CheckHourRegion ' + ");
            sb.AppendLine("            '    ) A ' + ");
            sb.AppendLine("            '    LEFT JOIN [" + tbSumInfo + "] B ON A.时间段 = B.CheckHourRegion' + ");
            sb.AppendLine("            ' ORDER BY A.时间段' ");
            // Dynamic SQL is needed because the customer columns are known only from the data.
            // EXEC creates the result table that BuildPageDataTable then reads.
            sb.AppendLine(" EXEC (@sql)");
            da.ExecuteNonQuery(sb.ToString());
            DataSet oDataSet = Generic.BuildPageDataTable(da, tbResult);
            return oDataSet;
        }
        #endregion
    }
}
