/*
 * Produces a deposit balance report that lists posted deposit receipts and deposit carry-overs
 * side by side, within a date range and the rights-based customer filter. InitData sets up the
 * connection, the filter, the output items and the dates. pssOpenData numbers each kind of
 * document with an identity column and full-joins the two on that number, so receipt n sits beside
 * carry-over n. It then selects the chosen columns, appends a balance row through AddTotalCol and
 * copies the table into a temp table returned by Generic.BuildPageDataTable. Calculate closes the
 * connection in finally.
 */
using System;
using System.Text;
using System.Data;

using Torvoza.Common.Dal;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    class RptDepositBalance
    {
        private StringBuilder sb = new StringBuilder();
        private string locale;

        #region 内部变量

        /// <summary>
        /// These defaults apply when OtherFilter has no dateBegin or dateEnd row, so the range is
        /// effectively unbounded.
        /// </summary>
        private DateTime beginDate = new DateTime(1900, 1, 1);  // 开始日期
        private DateTime endDate = DateTime.MaxValue;           // 结束日期

        private DataSet _DsCondition;                         // 输入的所有条件的数据集
        private string _UserNo;                               // 当前用户
        private string tbCustomerFilter;                      //客户表
        private OutItemHelper outItemHelper = new OutItemHelper();
        #region 临时表
        private string tbResult="";
        private string strTbResult = "";
        private string strTbSubScription = "";
        private string strTbSubScriptionCF = "";
        #endregion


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
            if (da.Connection.State == System.Data.ConnectionState.Closed)
            {
                da.Open();
            }
            

            // 读取客户过滤表
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);

            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));
         
            //读取输出项目
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

            // 读取日期范围
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable table = _DsCondition.Tables["OtherFilter"];
                DataRow[] rows = table.Select("ID = 'dateBegin'");
                // Only the first matching row is used; Data must be convertible by
                // Convert.ToDateTime, or the call throws.
                if (rows.Length != 0)
                    beginDate = Convert.ToDateTime(rows[0]["Data"]);

                rows = table.Select("ID = 'dateEnd'");
                if (rows.Length != 0)
                    endDate = Convert.ToDateTime(rows[0]["Data"]);
            }
            
        }
        #endregion
        /// <summary>
        /// 实现订金余额统计
        /// </summary>
        /// <returns>订金余额表</returns>
        public DataSet Calculate()
        {
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                // The null check covers InitData failing before da is assigned.
                if (da != null) da.Close();
            }

        }

        #region 订金余额统计

        /// <summary>
        /// 实现订金余额统计
        /// </summary>
        /// <returns>订金余额表</returns>
        private DataSet pssOpenData()
        {
            GetTempTableName();
            string outItem = outItemHelper.OutItem;
            string strOutItemCol = "";
            string strOrder = "";
            // Contains is a substring test on the whole output item text, so any item whose text
            // includes the word switches that column on.
            if (outItem.Contains("订金结转ID"))
            {
                strOutItemCol += ",订金结转ID";
                strOrder += ",订金结转ID";
            }
            if (outItem.Contains("订金收入ID"))
            {
                strOutItemCol += ",订金收入ID";
                strOrder += ",订金收入ID";
            }
            if (outItem.Contains("日期"))
            {
                strOutItemCol += ",订金收入$日期,订金结转$日期";
            }
            // Order numbers and manual numbers are always grouped, because the final select always
            // adds them.
            strOutItemCol += ",订金收入$单号,订金结转$单号";
            strOutItemCol += ",订金收入$手工单号,订金结转$手工单号";
            if (outItem.Contains("店铺编号"))
            {
                strOutItemCol += ",订金收入$店铺编号,订金结转$店铺编号";
            }
            if (outItem.Contains("店铺简称"))
            {
                strOutItemCol += ",订金收入$店铺简称,订金结转$店铺简称";
            }
            if (outItem.Contains("说明"))
                strOutItemCol += ",订金收入$说明,订金结转$说明";

            //订金收入
            sb.Length = 0;
            // identity(int,1,1) numbers the receipts 1, 2, 3 and so on in SubScriptionID order,
            // and that number is the join key with the carry-overs.
            sb.AppendLine("  SELECT identity(int,1,1) [订金收入ID],A.SubScription_Date AS 订金收入$日期, ISNULL(A.SubScriptionID,'') AS 订金收入$单号, A.Manual_ID AS 订金收入$手工单号, ");
            sb.AppendLine(" \t    A.Customer_ID AS 订金收入$店铺编号, Cust.Customer_Na AS 订金收入$店铺简称 , A.Amount AS 订金收入$金额 , ");
            sb.AppendLine(" \t    A.Remark AS 订金收入$说明 ");
            sb.AppendLine("  INTO " + strTbSubScription);
            sb.AppendLine("  FROM SubScription A LEFT JOIN Customer Cust ON A.Customer_ID = Cust.Customer_ID  ");
            sb.AppendLine("  WHERE A.Posted = 1 ");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=A.Customer_ID) \n",tbCustomerFilter);
            sb.AppendFormat(" and A.SubScription_Date>='{0}' and A.SubScription_Date<='{1}' \n",beginDate,endDate);
            sb.AppendLine("ORDER BY SubScriptionID");
            da.ExecuteNonQuery(sb.ToString());

            //订金结转
            sb.Length = 0;
            sb.AppendLine("  SELECT identity(int,1,1) [订金结转ID],A.SubScriptionCF_Date AS 订金结转$日期, ISNULL(A.SubScriptionCFID,'') AS 订金结转$单号, A.Manual_ID AS 订金结转$手工单号, ");
            sb.AppendLine(" \t    A.Customer_ID AS 订金结转$店铺编号, Cust.Customer_Na AS 订金结转$店铺简称 , A.Amount AS 订金结转$金额, ");
            sb.AppendLine(" \t    A.Remark AS 订金结转$说明 ");
            sb.AppendLine("  INTO " + strTbSubScriptionCF);
            sb.AppendLine("  FROM SubScriptionCF A \tLEFT JOIN Customer Cust ON A.Customer_ID = Cust.Customer_ID  ");
            sb.AppendLine("  WHERE A.Posted = 1 ");
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=A.Customer_ID) \n",tbCustomerFilter);
            sb.AppendFormat(" and A.SubScriptionCf_Date>='{0}' and A.SubScriptionCf_Date<='{1}' \n",beginDate,endDate);
            sb.AppendLine("ORDER BY SubScriptionCFID");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("SELECT T1.*,T2.* ");
            sb.AppendLine("INTO "+strTbResult);
            sb.AppendLine("FROM "+strTbSubScription+" T1");
            // The full join pairs by sequence number only; 3 receipts and 2 carry-overs give 3
            // rows, the third with null carry-over columns.
            sb.AppendLine("FULL JOIN "+strTbSubScriptionCF+" T2 ON T1.订金收入ID = T2.订金结转ID");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("SELECT *   into "+tbResult);
            sb.AppendLine(" FROM "+strTbResult);
            da.ExecuteNonQuery(sb.ToString());

            string tempResultTable = Generic.GetTmpTableName();

            sb.Length = 0;
            string strOutItem = outItemHelper.OutItem;
            // OutItem may be empty, so the order and manual number columns are appended either
            // way.
            if (strOutItem.Length>0)
            {
                strOutItem += ",订金收入$单号 as 订金收入$单号,订金结转$单号 as 订金结转$单号,订金收入$手工单号 as 订金收入$手工单号,订金结转$手工单号 as 订金结转$手工单号";
            }
            else
            {
                strOutItem = "订金收入$单号 as 订金收入$单号,订金结转$单号 as 订金结转$单号,订金收入$手工单号 as 订金收入$手工单号,订金结转$手工单号 as 订金结转$手工单号";
            }
            sb.AppendLine("select " + strOutItem + " ");
            sb.AppendLine("from " + tbResult);
            if (strOutItemCol!="")
            {
                // Substring(1) drops the leading comma that every appended fragment starts with.
                strOutItemCol = strOutItemCol.Substring(1);
                sb.AppendLine("GROUP BY " + strOutItemCol );
            }
            if (strOrder!="")
            {
                strOrder= strOrder.Substring(1);
                sb.AppendLine("ORDER BY " + strOutItemCol);
            }
            DataTable dt = da.ExecuteQueryDataTable(sb.ToString());
            // The balance row is added to the in-memory table before it is copied to the temp
            // table, so it appears in the returned pages.
            AddTotalCol(ref dt);
            da.DataTableToSqlTmpTable(tempResultTable, dt);

            DataSet ds = Generic.BuildPageDataTable(da, tempResultTable);
            return ds;
        }
        private void GetTempTableName()
        {
            tbResult = Generic.GetTmpTableName();
            strTbResult = Generic.GetTmpTableName();
            strTbSubScription = Generic.GetTmpTableName();//订金收入处理后的临时表
            strTbSubScriptionCF = Generic.GetTmpTableName();//订金结转处理后的临时表
        }

        private void AddTotalCol(ref DataTable dt)
        {
            sb.Length = 0;
            // The sums run over every joined row, and isnull turns an empty result into 0.
            sb.AppendLine(" SELECT isnull(sum(订金收入$金额),0) 订金收入 ,isnull(sum(订金结转$金额),0) 订金结转 FROM "+strTbResult);
            DataTable dtSum = new DataTable();
            dtSum = da.ExecuteQueryDataTable(sb.ToString());
            // The balance row is added only when the receipt sum's text is not "0.00". For
            // example, receipts 500.00 and carry-overs 120.00 give a row whose manual number
            // column reads 380.00.
            if (dtSum.Rows[0]["订金收入"].ToString() != "0.00")
            {
                DataRow dr;
                dr = dt.NewRow();
                dr["订金收入$单号"] = "订金余额:";
                dr["订金收入$手工单号"] =Convert.ToString(Convert.ToDecimal( dtSum.Rows[0]["订金收入"].ToString()) -Convert.ToDecimal( dtSum.Rows[0]["订金结转"].ToString()));
                dt.Rows.Add(dr);
            }
           
        }

        #endregion


    }
}
