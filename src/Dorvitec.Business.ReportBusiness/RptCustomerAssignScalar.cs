/*
 * Lists credit-quota assignments: each quota with its warehouse, every customer assigned to it and
 * that customer's shipping mode. The rows are narrowed by rights-based warehouse and customer
 * filters and by optional quota and mode filter tables. InitData builds all filter temp tables on
 * one connection held in da. Calculate reuses that connection to write the result into a temp
 * table, which BuildPageDataTable then pages.
 */
using System;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 额度表
    /// </summary>
    public class RptCustomerAssignScalar
    {
        /// <summary>
        /// Created on first use by InitDataAccess; every filter temp table and the final query run
        /// on it.
        /// </summary>
        private DataAccess da = null;

        /// <summary>
        /// 初始化需要使用的参数
        /// </summary>
        private int intSizeCount;
        private string warehouseTable;
        private string customerTable;
        private string outModeTable;
        private string assignScalarTable;
        private OutItemHelper outItemHelper;

        private System.Data.DataSet _DsCondition;
        public System.Data.DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        #region "init param"
        /// <summary>
        /// Creates and opens the connection only when none exists, so repeated calls reuse it.
        /// </summary>
        private void InitDataAccess()
        {
            if (this.da == null)
            {
                this.da = new DataAccess();
                this.da.ManualConnection = true;
                this.da.Connection = this.da.NewConnection();
                if (this.da.Connection.State == ConnectionState.Closed)
                {
                    this.da.Open();
                }
            }
        }
        /// <summary>
        /// Each filter field is reset to empty first; an empty name means its EXISTS clause is left
        /// out of the query.
        /// </summary>
        private void InitData()
        {
            this.InitDataAccess();

            this.intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

            this.warehouseTable = string.Empty;
            if (this._DsCondition.Tables.Contains("WarehouseFilter"))
            {
                this.warehouseTable = Generic.GetWarehouseFilterByRight(this.da, this._DsCondition.Tables["WarehouseFilter"], this._UserNo);
            }
            else
            {
                this.warehouseTable = Generic.GetWarehouseFilterByRight(this.da, null, this._UserNo);
            }
            //WarehouseFilter的临时表加索引
            this.da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", this.warehouseTable));

            this.customerTable = string.Empty;
            if (this._DsCondition.Tables.Contains("CustomerFilter"))
            {
                this.customerTable = Generic.GetCustomerFilterByRight(this.da, this._DsCondition.Tables["CustomerFilter"], this._UserNo);
            }
            else
            {
                this.customerTable = Generic.GetCustomerFilterByRight(this.da, null, this._UserNo);
            }
            //CustomerFilter的临时表加索引
            this.da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", this.customerTable));

            this.assignScalarTable = string.Empty;
            // An AssignScalarFilter table with no rows is treated as no filter, not as one that
            // matches nothing.
            if (_DsCondition.Tables.Contains("AssignScalarFilter"))
            {
                if (_DsCondition.Tables["AssignScalarFilter"].Rows.Count > 0)
                    assignScalarTable = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["AssignScalarFilter"]);
            }
            this.outModeTable = string.Empty;
            // The same rule applies to OutModeFilter: only a non-empty table becomes a temp table.
            if (_DsCondition.Tables.Contains("OutModeFilter"))
            {
                if (_DsCondition.Tables["OutModeFilter"].Rows.Count > 0)
                    outModeTable = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["OutModeFilter"]);
            }
            this.outItemHelper = Generic.GetOutItem(this._DsCondition.Tables["OutItem"]);
        }
        #endregion

        /// <summary>
        /// 根据条件统计资料
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            DataSet result = null;

            StringBuilder sbA = new StringBuilder();

            // 初始化各参数
            this.InitData();

            //--------------- 输出字段
            string outItem = this.outItemHelper.OutItem.Trim();
            // A leading comma is added so the extra columns follow the fixed column list.
            if (!string.IsNullOrEmpty(outItem))
            {
                if (!outItem.StartsWith(","))
                {
                    outItem = ", " + outItem;
                }
            }

            string outTmpTable = Generic.GetTmpTableName();
            sbA.Length = 0;
            // DISTINCT collapses any duplicate rows produced by the joins.
            sbA.AppendLine(" SELECT DISTINCT A.Warehouse_No As 仓库编号, W.Warehouse_Na As 仓库名称, A.AssignScalarID As 额度编号, ");
            sbA.AppendLine("        A.Remark As 额度说明, B.Customer_ID As 店铺编号, C.Abbrev As 店铺简称, B.Mode As 出货方式" + outItem);
            sbA.AppendLine(" INTO " + outTmpTable);
            sbA.AppendLine(" FROM AssignScalar A ");
            sbA.AppendLine("      INNER JOIN CustomerAssignScalar B ON A.AssignScalarID = B.AssignScalarID");
            sbA.AppendLine("      INNER JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No");
            sbA.AppendLine("      INNER JOIN Customer C ON B.Customer_ID = C.Customer_ID");
            sbA.AppendLine(" WHERE 1 = 1");
            if (!string.IsNullOrEmpty(this.warehouseTable))
                sbA.AppendLine(" AND EXISTS( SELECT 1 FROM " + this.warehouseTable + " WHERE A.Warehouse_No = ID )");
            if (!string.IsNullOrEmpty(this.customerTable))
                sbA.AppendLine(" AND EXISTS( SELECT 1 FROM " + this.customerTable + " WHERE B.Customer_ID = ID )");
            // Matches the customer's shipping mode against the Mode column of the mode filter
            // table.
            if (!string.IsNullOrEmpty(this.outModeTable))
                sbA.AppendLine(" AND EXISTS( SELECT 1 FROM " + this.outModeTable + " WHERE B.[Mode] = [Mode] )");
            if (!string.IsNullOrEmpty(this.assignScalarTable))
                sbA.AppendLine(" AND EXISTS( SELECT 1 FROM " + this.assignScalarTable + " WHERE A.AssignScalarID = AssignScalarID )");

            // Creates the output temp table that BuildPageDataTable reads next.
            this.da.ExecuteNonQuery(sbA.ToString());

            // 最后的查询
            result = Generic.BuildPageDataTable(this.da, outTmpTable);

            return result;
        }
    }
}
