/*
 * Lists UseCard recharge and use entries for count cards, with the VIP name and the goods name.
 * Calculate first runs InitData. InitData opens a manually managed connection, builds and indexes
 * a VIP customer filter table for _UserNo, and loads the OutItem settings. pssOpenData then calls
 * GetBillData, which selects the filtered rows into a temporary table, and GetResult, which reads
 * that table back with the OutItem column list and order. It closes the connection after both.
 * Both steps use the shared sb builder and the da connection, so they must run in that order on
 * one instance.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// RptUseCard 的摘要说明。此报表对应查询 UseCard表（充值用次卡管理中的用次状况）
    /// </summary>
    public class RptUseCard
    {
        private DataSet _DsCondition;

        private string _UserNo;

        /// <summary>
        /// Shared by GetBillData and GetResult. Each of them empties it before building its own
        /// statement.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Replaced in InitData by the instance built from the OutItem table.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();

        //Size数量
        private int intSizeCount = 0;

        //Table名称
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private string tbWarehouseFilter;

        private DataAccess da;

        public DataSet DsCondition
        {
            set { this._DsCondition = value; }
        }
        public string UserNo
        {
            set { this._UserNo = value; }
        }

        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            intSizeCount = Commons.GetSizeCount();

            //------- 权限相关的初始化  -------
            if (_DsCondition.Tables.Contains("CustomerVipFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVipFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }
            // The index on ID supports the EXISTS lookup on A.Vip in GetBillData.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 获取整体统计结果
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 获取返回结果
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            //  取明细
            string tbResultTemp = Generic.GetTmpTableName();
            // The same table name goes to both steps, so GetResult reads the table that
            // GetBillData created.
            GetBillData(tbResultTemp);                //  基本数据获取
            DataSet myDs = GetResult(tbResultTemp);   //  后期加工

            // GetResult issues one SELECT, so the first table holds the report rows; it is renamed
            // to ReportData.
            myDs.Tables[0].TableName = "ReportData";

            da.Close();                               //  关闭DataAccess连接（防止资源难以释放问题）
            da.ManualConnection = false;

            myDs.AcceptChanges();
            return myDs;
        }

        /// <summary>
        /// 明细基本数据方法
        /// </summary>
        /// <param name="tbResult"></param>
        private void GetBillData(string tbResult)
        {
            //filters           
            string strWhere = "";
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // Takes every ID starting with Date. It expects two matching rows and uses rows[0]
                // as the lower bound and rows[1] as the upper bound, in the order Select returns
                // them. BETWEEN includes both ends.
                DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID LIKE 'Date%'");
                if (rows.Length != 0)
                {
                    strWhere += string.Format("AND A.Input_Date BETWEEN '{0}' AND '{1}'",
                        rows[0]["Data"].ToString().Replace("'", "''"), rows[1]["Data"].ToString().Replace("'", "''"));
                }
                rows = null;
                rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'ModeType'");
                // ModeType is applied only when it converts to 1 or 2. Any other number adds no
                // mode condition. In the output, Mode 1 shows the recharge label and every other
                // mode shows the use label.
                if (rows.Length != 0 && ConvertService.ConvertToInt(rows[0]["Data"]) > 0 && ConvertService.ConvertToInt(rows[0]["Data"]) < 3)
                {
                    strWhere += string.Format("AND A.Mode = {0} \n", ConvertService.ConvertToInt(rows[0]["Data"]));
                }
            }
            // Keeps only rows whose Vip appears in the filter table built in InitData.
            if (!string.IsNullOrWhiteSpace(tbCustomerFilter))
                strWhere += string.Format("AND EXISTS(SELECT 1 FROM {0} WHERE ID = A.Vip)", tbCustomerFilter);

            sb.Length = 0;
            sb.AppendLine(" SELECT A.Vip,B.Name,CASE A.Mode WHEN 1 THEN '充值' ELSE '用次' END AS Mode, ");
            sb.AppendLine(" A.Goods_No,C.Goods_name,A.UseCardDate,A.CardType,A.ExpireDate, ");
            // A UseQty of exactly 9999 sets IsNotLimit to 1; every other quantity sets it to 0.
            sb.AppendLine(" CAST((CASE UseQty WHEN 9999 THEN 1 ELSE 0 END) AS BIT) AS IsNotLimit,A.UseQty ");
            // AppendFormat adds no line break; the JOIN fragment that follows starts with its own
            // space.
            sb.AppendFormat(" INTO {0} FROM UseCard A ",tbResult);
            sb.AppendLine(" LEFT JOIN CustomerVIP B ON A.Vip = B.VIP ");
            sb.AppendLine(" LEFT JOIN Goods C ON A.Goods_No = C.Goods_no ");
            sb.AppendLine(" WHERE 1 = 1 ");
            sb.AppendLine(strWhere);
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 最后结果处理方法
        /// </summary>
        /// <param name="tbResult"></param>
        /// <returns></returns>
        private DataSet GetResult(string tbResult)
        {
            // The OutItem text is used untrimmed as the select list. OrderItem is appended after
            // the FROM clause.
            string strOutItem = outItemHelper.OutItem;
            string strSource = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" select " + strOutItem);
            sb.AppendFormat(" from {0} ",tbResult);
            sb.AppendLine(outItemHelper.OrderItem);

            DataSet myDs = da.ExecuteQueryDataSet(sb.ToString());
            //  ds.tables[0] 总是存在的
            return myDs;
        }
    }
}
