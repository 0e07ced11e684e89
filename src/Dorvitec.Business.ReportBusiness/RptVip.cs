/*
 * Produces a VIP member report as a DataSet from the caller's condition tables and user number.
 * Calculate opens one connection held by hand, builds a temporary table of permitted customers and
 * indexes it on ID, then takes the output, grouping and ordering clauses from the OutItem table.
 * GetResult selects those columns from CustomerVIP joined to that customer table into another
 * temporary table, narrowed by the optional BillDateBegin and BillDateEnd rows of OtherFilter, and
 * passes it to Generic.BuildPageDataTable. DsCondition and UserNo must be set before Calculate,
 * and the queries share one StringBuilder that each query builder clears first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptVip
    {
        /// <summary>
        /// Shared query buffer; each method that builds SQL here sets Length to 0 first, so text
        /// from an earlier query never leaks into the next.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Condition tables are read by name: CustomerFilter, OtherFilter (rows with ID and Data
        /// columns) and OutItem. If this is not set before Calculate, InitData fails on a null
        /// reference.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;

        #region 创建表名称
        /// <summary>
        /// Name of the temporary table of permitted customers, filled in InitData and joined on its
        /// ID column by the report queries.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private string tbWarehouseFilter;
        #endregion

        private OutItemHelper outItemHelper = new OutItemHelper();
        private int intSizeCount = 0;
        /// <summary>
        /// Opened in InitData with ManualConnection set, so every query runs on one connection
        /// until pssOpenData closes it.
        /// </summary>
        private DataAccess da;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }


        #region 数据准备

        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //尺码数
            intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

            #region 客户权限过滤
            // When no CustomerFilter table is supplied, null is passed in its place; the user
            // number goes along in both cases.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            else
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            
            // The index on ID serves the joins on b.ID = a.Customer_ID that follow.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));
            #endregion

            #region 列筛选
            // Supplies the select list, GROUP BY and ORDER BY text used by GetResult, so OutItem
            // must be present in the condition set.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            #endregion
        }

        #endregion

        public DataSet Calculate()
        {
            InitData();

            return pssOpenData();
        }

        #region 批发数量统计

        private DataSet pssOpenData()
        {
            string tableNamePssData = Generic.GetTmpTableName();
            string tbBillData = Generic.GetTmpTableName();
            DataSet dsResult = GetResult();
            // Closing and clearing ManualConnection after GetResult has built the DataSet hands
            // connection handling back to DataAccess.
            da.Close();
            da.ManualConnection = false;
            // Marks all rows unchanged, so the caller sees no pending edits.
            dsResult.AcceptChanges();
            return dsResult;
        }

        //取得零售基础数据
        private void GetBillData(string tbBillData)
        {
            // Each condition starts with "and" so it extends the preceding clause; doubling single
            // quotes keeps a quote in the data, such as O'x becoming O''x, from closing the SQL
            // literal.
            string strWhere = "";
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateBegin'");
                if (drs.Length != 0)
                    strWhere += string.Format("and a.Input_Date >='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));

                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateEnd'");
                if (drs.Length != 0)
                    strWhere += string.Format("and a.Input_Date <='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));
            }

            sb.Length = 0;
            sb.AppendLine("select b.ID, a.VIP,a.[ExpireDate],a.BegainDate,a.Name,a.Sex,a.BirthDate,a.Height,a.[Weight],a.Tel");
            sb.AppendLine(",a.Email,a.Address,a.Discount,a.VipGrade,a.Remark,a.EngName,a.IDCard,a.Work,a.Earning,a.EncryptVIP");
            sb.AppendLine(",a.FrockSize,a.DownSize,a.LeiBie,a.WaistLine,a.[Group],a.HisIntegral,a.JBUser,a.RGUser,a.PayCardUser");
            sb.AppendLine(",a.UseStatus,a.Status,a.Information,a.Imprest,a.NativePlace,a.City,a.InCity,a.PostCode");
            sb.AppendLine("v.Discount");
            // Creates the named table from the select's columns.
            sb.AppendLine("into " + tbBillData);
            sb.AppendLine("FROM [CustomerVIP] as a ");
            sb.AppendFormat("CROSS  join {0} as b where b.ID=a.Customer_ID \n", tbCustomerFilter);
            sb.Append("CROSS  join VIPGradeIntegralBase as v where v.Vipgrade=a.Vipgrade ");
            sb.AppendLine(strWhere);
            da.ExecuteNonQuery(sb.ToString());
        }

        #region 统计结果
        private DataSet GetResult()
        {
          string strOutItem=outItemHelper.OutItem;
          string tbRstOld = Generic.GetTmpTableName();

          #region 业务数量统计结果
          sb.Length = 0;
          sb.AppendLine(" select " + strOutItem);
          sb.AppendLine(" into " + tbRstOld);
          sb.AppendFormat(" from CustomerVIP as a inner  join {0} as b On b.ID=a.Customer_ID \n", tbCustomerFilter);
          // Appended right after the ON clause and before the Customer join, these "and" terms
          // narrow the inner join on BegainDate. For example, a lone BillDateBegin row adds only a
          // lower bound, with no upper limit.
          string strWhere = "";
          if (_DsCondition.Tables.Contains("OtherFilter"))
          {
              DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateBegin'");
              if (drs.Length != 0)
                  strWhere += string.Format("and a.BegainDate >='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));

              drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateEnd'");
              if (drs.Length != 0)
                  strWhere += string.Format("and a.BegainDate <='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));
          }
          sb.Append(strWhere);
          sb.Append("LEFT  join Customer as ct ON ct.Customer_ID=a.Customer_ID ");
          sb.AppendLine(outItemHelper.GroupItem);
          sb.AppendLine(outItemHelper.OrderItem);
          da.ExecuteNonQuery(sb.ToString());
         
          //创建分页结果对象
          DataSet dsResult = Generic.BuildPageDataTable(da,tbRstOld);
          #endregion

          return dsResult;
        }
       
        #endregion

        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            #region 返回其它筛选条件
            if (!_DsCondition.Tables.Contains("OtherFilter"))
                return "";

            // A local builder shadows the shared field, so calling this does not clear a query
            // being built in sb.
            StringBuilder sb = new StringBuilder();
            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dtOtherFilter.Rows)
            {
                string strValue = dr["Data"].ToString();
                // IDs are matched case-insensitively; rows with any other ID add nothing.
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.BegainDate >= @DateBegin");
                        IDataParameter workDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws FormatException on text it cannot read, so one bad
                        // date stops the whole filter.
                        workDateBegin.Value = DateTime.Parse(strValue);
                        lstPs.Add(workDateBegin);
                        break;
                   
                    case "dateend":
                        sb.AppendLine("     AND a.ExpireDate <= @DateEnd");
                        IDataParameter workEndDate = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        workEndDate.Value = DateTime.Parse(strValue);
                        lstPs.Add(workEndDate);
                        break;
                }
            }
            // Returns an empty string when no row matches; the @DateBegin and @DateEnd
            // placeholders need the parameters gathered in lstPs to run.
            return sb.ToString();
            #endregion
        }
        #endregion
    }
}
