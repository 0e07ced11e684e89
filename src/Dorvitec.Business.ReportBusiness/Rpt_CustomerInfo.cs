/*
 * Builds a customer master data report for the customers the operator may see. Calculate calls
 * InitData, which opens the connection, builds and indexes the customer filter table and reads the
 * output settings. GetResult then works in two stages. First it copies customer fields, joined
 * with address, machine, brand discount, adjustment and company data, into a temp table limited by
 * the filter. Then it selects the configured columns from that table into a second temp table and
 * passes it to Generic.BuildPageDataTable. Each left join adds rows when a customer has several
 * matches in that table.
 */
using System;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 客户基本信息表
    /// </summary>
    public class Rpt_CustomerInfo
    {
        #region 构造函数和变量

        /// <summary>
        /// Both stages of GetResult reset this builder to Length 0 before writing their query.
        /// </summary>
        private System.Text.StringBuilder SB = new System.Text.StringBuilder();
        #region 创建本报表的“唯一”下级临时表格。（此变量将会后续传送给 Generic.BuildPageDataTable(...)调用）
        /// <summary>
        /// 一次产生的唯一下级表格。用来暂时存储所有需要显示的数据。
        /// </summary>
        string ss = Generic.GetTmpTableName();
        #endregion
        #region 其他变量
        #region _DsCondition 和 _UserNo
        /// <summary>
        /// 客户资料过滤、展示条件
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// This is write-only. InitData reads the optional "CustomerFilter" table and the "OutItem"
        /// table from it.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;

        /// <summary>
        /// 操作员编号
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion

        /// <summary>
        /// This names the permitted-customer table from GetCustomerFilterByRight. Its ID is matched
        /// to Customer_ID.
        /// </summary>
        private string tbCustomerFilter;
        private OutItemHelper outItemHelper;

        #endregion

        #endregion

        #region 访问
        /// <summary>
        /// This is created by InitAccess only while null, and cleared by Calculate after closing.
        /// </summary>
        Dorvitec.DB.DataAccess da;
        private void InitAccess()
        {
            if (da == null)
            {
                da = new Dorvitec.DB.DataAccess();
                da.ManualConnection = true;
                da.Connection = da.NewConnection();
                if (da.Connection.State == ConnectionState.Closed)
                {
                    da.Open();
                }
            }
        }
        #endregion

        #region 数据計算
        /// <summary>
        /// 初始化数据。
        /// </summary>
        private void InitData()
        {
            InitAccess();
            //根据阀值设置生成 tbCustomerFilter
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // The index on ID serves the EXISTS lookup in the first stage of GetResult.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));
            //前台窗口的设置 行列转换
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 获取报表应有的结果数据。本方法意在完成主控。
        /// </summary>
        /// <returns>符合报表最终需求的结果集</returns>
        public DataSet Calculate()
        {
            DataSet dsReturn = null;

            try
            {
                InitData();
                dsReturn = GetResult();
            }
            finally
            {
                // The connection is closed even when InitData or GetResult throws.
                if (da != null)
                {
                    da.Close();
                    da = null;
                }
            }
            return dsReturn;
        }

        /// <summary>
        /// 获取报表应有的结果数据。
        /// </summary>
        /// <returns>符合报表最终需求的结果集</returns>
        private DataSet GetResult()
        {
            // This first-stage table holds the joined raw customer data that the second query
            // reads.
            string tbCustomer = Generic.GetTmpTableName();
            SB.Length = 0;
            SB.AppendLine(" SELECT a.Customer_ID ,a.Abbrev ,a.Formulaid ,a.PractiseDate ,a.ShutOutDate ,a.Deposit");
            // A null or zero Shutout shows as 否 and any other value as 是.
            SB.AppendLine(" ,case when isnull(a.Shutout,0)=0 then '否' else '是' end AS Shutout,a.ParentChannelID ");
            SB.AppendLine(" ,a.Remark,b.Addressid,b.Address,m.MachineID,c.Brand,c.Category,c.Discount,c.Fdiscount,c.Pudiscount");
            // d.Brand and d.Category are renamed because SELECT INTO cannot create two columns
            // with the same name as c.Brand and c.Category.
            SB.AppendLine(" ,c.Maidiscount,d.Brand as RBrand,d.Category as Rcategory ,a.Qiexchangerate");
            SB.AppendLine(" ,a.Buexchangerate,a.Puexchangerate,a.Qiexchangecyc,a.Buexchangecyc,a.Puexchangecyc,a.Credit,a.VipUseGroup,a.Company_ID,e.Company_abv");
            // AppendFormat adds no line break, so the FROM line that follows relies on its own
            // leading space.
            SB.AppendFormat(" INTO {0}", tbCustomer);
            SB.AppendLine(" FROM Customer a ");
            SB.AppendLine(" LEFT  JOIN CustomerAddress b on a.Customer_ID = b.Customer_ID ");
            SB.AppendLine(" LEFT JOIN Customermachine m on a.Customer_ID = m.Customer_ID ");
            SB.AppendLine(" LEFT JOIN CustomerBrandDiscount c on a.Customer_ID = c.Customer_ID");
            SB.AppendLine(" LEFT JOIN RGAdjustByBand d on a.Customer_ID = d.Customer_ID ");
            SB.AppendLine(" LEFT JOIN Company e on e.Company_ID=a.Company_ID");
            SB.AppendLine(" Where 1=1 ");
            // Only customers listed in the filter table reach the first-stage table.
            SB.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            da.ExecuteNonQuery(SB.ToString());

            string tableName = Generic.GetTmpTableName();//头数据
            SB.Length = 0;

            // In the configured select list, alias a is the first-stage table, CT is Customer and
            // CP is Company.
            SB.AppendFormat(" SELECT " + outItemHelper.OutItem);
            SB.AppendLine(" INTO " + tableName);
            SB.AppendFormat(" FROM {0} a ", tbCustomer);
            SB.AppendLine("INNER JOIN Customer CT on CT.Customer_ID=a.Customer_ID");
            SB.AppendLine(" LEFT JOIN Company CP on CP.Company_ID=a.Company_ID");

            // The configured grouping and ordering are appended as-is and may be empty.
            SB.AppendLine(outItemHelper.GroupItem);
            SB.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(SB.ToString());

            //显示内容数据
            DataSet dsReturn = Generic.BuildPageDataTable(da, tableName);

            // The DataSet comes from Generic.BuildPageDataTable over the second-stage table.
            return dsReturn;
        }
        #endregion
    }
}
