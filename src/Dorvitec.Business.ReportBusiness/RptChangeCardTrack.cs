/*
 * Lists membership card replacements, pairing each new card with its old card and the old card's
 * amount and points. Calculate opens one connection and keeps it open. InitData works out which
 * card numbers the user may see and reads the optional date bounds. GetResult first calls
 * GetBillData, which runs two stored procedures into temporary tables. GetBillData then joins
 * their output with CustomerVIP into tbTmpBillData. GetResult keeps only rows that have an old
 * card and hands a final temporary table to Generic.BuildPageDataTable.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 会员卡更换追溯
    /// </summary>
    internal class RptChangeCardTrack
    {
        StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// The name is fixed when the object is built; GetBillData creates this table and GetResult
        /// reads it, so GetBillData must run first.
        /// </summary>
        private string tbTmpBillData = Generic.GetTmpTableName();
        /// <summary>
        /// Set only when a CustomerVIPFilter table with at least one row is supplied; it decides
        /// whether GetBillData restricts v.VIP to the filter table.
        /// </summary>
        private bool  ExistCustomerVIPTable=false;

        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        private string tbCustomerVIPFilter;
        private DataAccess da;

        /// <summary>
        /// Both dates stay at DateTime.MinValue when not supplied, and GetBillData skips the
        /// condition for that value.
        /// </summary>
        private System.DateTime dateBegin;
        private System.DateTime dateEnd;

        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();

            if (da.Connection.State == ConnectionState.Closed) da.Open();
            if (_DsCondition.Tables.Contains("CustomerVIPFilter"))
            {
                if (_DsCondition.Tables["CustomerVIPFilter"].Rows.Count >= 1)
                {
                    ExistCustomerVIPTable = true;
                }
                // Renames the first column of the supplied filter table to VIP before it is passed
                // to GetCustomerVipFilterByRight.
                _DsCondition.Tables["CustomerVIPFilter"].Columns[0].ColumnName = "VIP";
                tbCustomerVIPFilter = Generic.GetCustomerVipFilterByRight(da,_DsCondition.Tables["CustomerVIPFilter"], _UserNo);
            }
            else
            {
                string temp = Generic.GetTmpTableName();
                tbCustomerVIPFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);

                sb.Length = 0;
                // Without a supplied filter, the rights-based table's ID column is copied as VIP
                // into a new temporary table, which then replaces tbCustomerVIPFilter.
                sb.AppendLine("select ID AS VIP into " + temp + " ");
                sb.AppendLine("from " + tbCustomerVIPFilter + " ");
                da.ExecuteNonQuery(sb.ToString());
                tbCustomerVIPFilter = temp;
            }

           
            // The table indexer returns null for a missing table, so date bounds are read only
            // when OtherFilter is present.
            if (_DsCondition.Tables["OtherFilter"] != null)
            {
                DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'dateBegin'");
                if (rows.Length > 0)
                {
                    this.dateBegin = Convert.ToDateTime(rows[0]["Data"]);
                }
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'dateEnd'");
                if (rows.Length > 0)
                {
                    this.dateEnd = Convert.ToDateTime(rows[0]["Data"]);
                }
            }


            this.outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {

            try
            {
                InitData();

                return pssOpenData();
            }
            finally
            {
                // Closes the connection whether or not the report succeeds.
                if (da != null) da.Close();
            }

        }

        private DataSet pssOpenData()
        {
            DataSet dsResult = GetResult();
            // Marks all rows as unchanged before the DataSet is returned.
            dsResult.AcceptChanges();
            return dsResult;
        }

        private DataSet GetResult()
        {
            GetBillData();

            string tbResult = Generic.GetTmpTableName();


            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItemHelper.OutItem +" ");
            sb.AppendLine(" INTO " + tbResult);
            sb.AppendLine(" FROM " + tbTmpBillData + " a");
            sb.AppendLine(" LEFT JOIN CustomerVIP v");
            sb.AppendLine(" ON a.VIP=v.VIP");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV ON v.OriginalCustomer=CV.CUSTOMER_ID");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV2 ON v.OriginalCustomer=CV2.CUSTOMER_ID");
            // Only rows whose card has a non-empty OldVIP remain, meaning rows where a card was
            // replaced.
            sb.AppendLine(" WHERE v.OldVIP IS NOT NULL AND v.OldVIP <> '' ");

            da.ExecuteNonQuery(sb.ToString());

            // The final temporary table is turned into the returned DataSet by
            // Generic.BuildPageDataTable.
            DataSet dsResult = Generic.BuildPageDataTable(da, tbResult);
            return dsResult;
        }


        private void GetBillData()
        {
            sb.Length = 0;
            string tbAmount = Generic.GetTmpTableName();
            string tbIntegral = Generic.GetTmpTableName();

            // Each procedure reads the card numbers in tbCustomerVIPFilter and writes its results
            // into the temporary table named by @DataTable.
            sb.AppendLine("EXEC p_VipGetAmount ");
            sb.AppendLine(string.Format("@VipTable = '{0}',", tbCustomerVIPFilter));
            sb.AppendLine(string.Format("@DataTable = '{0}' ", tbAmount));

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("EXEC p_VipGetIntegral ");
            sb.AppendLine(string.Format("@VipTable = '{0}',", tbCustomerVIPFilter));
            sb.AppendLine(string.Format("@DataTable = '{0}' ", tbIntegral));

            da.ExecuteNonQuery(sb.ToString());
            
            

            sb.Length = 0;

            sb.AppendLine(" SELECT v.Input_Date , v.VIP ,v.OldVIP , ti.IntegralAmount AS Integral, ta.Amount,");
            sb.AppendLine(" v.PostUser,rt.UserName  ");
            sb.AppendLine(" ,ov.LossReportTime");
            sb.AppendLine(" INTO " + tbTmpBillData + " ");

            sb.AppendLine(" FROM CustomerVIP v");

            // Joins the old card's own record to obtain its LossReportTime.
            sb.AppendLine(" LEFT JOIN CustomerVIP ov ON v.OldVip = ov.Vip ");
            sb.AppendLine(" LEFT JOIN [Right] rt ON v.PostUser=rt.UserNo");
            // Amount and points are matched on OldVIP, so the figures shown belong to the replaced
            // card, not the new one.
            sb.AppendLine(string.Format(" LEFT JOIN {0}", tbAmount + " ta"));
            sb.AppendLine(" ON v.OldVIP=ta.VIP");
            sb.AppendLine(string.Format(" LEFT JOIN {0}", tbIntegral + " ti"));
            sb.AppendLine(" ON v.OldVIP=ti.VIP");
            if (ExistCustomerVIPTable)
            {
                sb.AppendLine(" WHERE Exists(select 1 from " + tbCustomerVIPFilter + " where ID=v.VIP) ");
            }
            else
            {
                // When no filter rows were supplied, 1=1 is written so the date conditions below
                // can still begin with AND.
                sb.AppendLine(" WHERE 1=1 ");
            }
            if (dateBegin != System.DateTime.MinValue)
            {
                // The bound is inserted as the DateTime's default string form inside quotes.
                sb.AppendLine(" AND v.Input_Date >= '" + dateBegin.ToString() + "' ");
            }
            if (dateEnd != System.DateTime.MinValue)
            {
                sb.AppendLine(" AND v.Input_Date <= '" + dateEnd.ToString() + "' ");
            }

            da.ExecuteNonQuery(sb.ToString());
        }


    }
}
