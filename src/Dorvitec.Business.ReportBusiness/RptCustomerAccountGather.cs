/*
 * Builds a per-customer account summary report in SQL Server and returns the bill-level rows
 * behind its amount columns. Calculate first runs InitData, which reads the date range, the detail
 * switch and the extra output columns from DsCondition and builds a rights-filtered customer table
 * on its own connection. It then creates a working table with one zeroed row per customer and
 * fills it through a fixed sequence of UPDATE helpers. Most of those helpers read a
 * period-movement table produced by the stored procedures pn_GetCustomerAccount and
 * pn_GetCustomerHappenAmount. A final SELECT INTO renames the columns to Chinese report headers
 * and hands that table to Generic.BuildPageDataTable. GetSecondDetail opens a separate connection
 * and returns one customer's bills for one column label.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;

using Dorvitec.DB;
using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// InitData and UpdatePaymentAndCharges write per-run state into fields, and the output SELECT
    /// in Calculate reads it. Two Calculate calls running at once on the same instance would
    /// therefore share those values.
    /// </summary>
    public class RptCustomerAccountGather
    {
        /// <summary>
        /// Filled from Commons.GetSizeCount during InitData.
        /// </summary>
        int intSizeCount;           //尺码个数
        /// <summary>
        /// Both dates default to today in InitData and are replaced only when OtherFilter has a
        /// matching row. BeginDate serves as the balance date, and movements are taken after it up
        /// to EndDate.
        /// </summary>
        DateTime BeginDate;         //开始日期
        DateTime EndDate;           //结束日期
        /// <summary>
        /// This is a field, not a local, and InitData sets it only when a ShowPaymentAndCharges row
        /// exists. A second Calculate on the same instance keeps the earlier value if that row is
        /// gone.
        /// </summary>
        bool isShowPayAndCha = false;//是否显示出来费用回款明细

        /// <summary>
        /// Name of the table whose ID column lists the customers this user may see. Calculate and
        /// UpdateMdeliveryAmount filter with EXISTS on it.
        /// </summary>
        string customerFilterTable; //客户条件
        /// <summary>
        /// Connection opened in InitData, on which the filter table was built. On success it stays
        /// open after InitData returns, and Calculate's finally block closes it.
        /// </summary>
        DataAccess daFilter;        //客户条件所在的连接
        OutItemHelper outItemHelper;
        /// <summary>
        /// The three item lists are set only by UpdatePaymentAndCharges and read only by
        /// Calculate's output SELECT. The columns added to the working table and the columns
        /// selected therefore come from the same rows. The lists stay null when detail mode is off.
        /// </summary>
        DataTable dtPayMent = null;//回款类别
        DataTable dtCharge = null;//费用类别
        DataTable dtChargeex = null;//零售费用明细

        /// <summary>
        /// Conditions supplied by the caller: OtherFilter and OutItem tables are required and
        /// CustomerFilter is optional. The property is write-only, so it must be set before
        /// Calculate runs.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// User number passed to Generic.GetCustomerFilterByRight to limit the customers by rights;
        /// it must be set before Calculate.
        /// </summary>
        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

       //初始化条件值
        private void InitData()
        {
            // Reset first, so a failure before the filter is built leaves no table name from an
            // earlier run.
            customerFilterTable = string.Empty;
            DataAccess da = new DataAccess();
            daFilter = da;
            // The connection is opened here and, on success, left open. daFilter keeps the
            // reference so that Calculate can close it later.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();
            try
            {

            intSizeCount = Commons.GetSizeCount();
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // A caller-supplied CustomerFilter table is passed together with the user number;
                // otherwise null takes its place. The resulting table then gets a nonclustered
                // index on ID to serve the EXISTS lookups made by the later queries.
                customerFilterTable = Generic.GetCustomerFilterByRight(da,
                    _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                customerFilterTable = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            //在ID列上加非聚集索引
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]",
                customerFilterTable));

            //起始日期
            BeginDate = DateTime.Now.Date;
            // DataTable.Select returns an empty array when no row matches, so today's date stays.
            // If OtherFilter is missing, the indexer returns null and this line throws, which
            // sends control to the catch block.
            DataRow[] drsDefine = _DsCondition.Tables["OtherFilter"].Select("ID = 'BeginDate'");
            if (drsDefine != null && drsDefine.Length > 0)
                BeginDate = Convert.ToDateTime(drsDefine[0]["Data"]);

            //截止日
            EndDate = DateTime.Now.Date;
            // Convert.ToDateTime needs a date or a string the current culture can parse; anything
            // else also goes to the catch path. An EndDate earlier than BeginDate is not checked
            // here.
            drsDefine = _DsCondition.Tables["OtherFilter"].Select("ID = 'EndDate'");
            if (drsDefine != null && drsDefine.Length > 0)
                EndDate = Convert.ToDateTime(drsDefine[0]["Data"]);
            //是否显示明细
            drsDefine = _DsCondition.Tables["OtherFilter"].Select("ID = 'ShowPaymentAndCharges'");
            if (drsDefine != null && drsDefine.Length > 0)
            {
                // Only a true value from ConvertService.ConvertToBool makes Calculate add the
                // per-item charge and payment columns.
                isShowPayAndCha = ConvertService.ConvertToBool(drsDefine[0]["Data"]);
            }
            //自由选择项
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            }
            catch
            {
                // Only the failure path closes the connection here, and the bare throw rethrows
                // the original exception unchanged.
                da.Close();
                throw;
            }
        }

        //计算报表输出数据集
        public DataSet Calculate()
        {
            // Call this after DsCondition and UserNo are set. InitData runs first because every
            // later step reads the fields it fills. If InitData throws, its own catch has already
            // closed daFilter, and this method's connection has not been opened yet.
            DataSet dsReport = null; //返回报表
            StringBuilder strSql = new StringBuilder();

            //初始化条件参数
            InitData();
            // A second connection carries all report statements. It and daFilter are both closed
            // in finally once the try block is entered, whether or not an exception occurs.
            DataAccess da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();
            try
            {
            //生成过渡表(供透过程序生成表头时使用)
            string strTableName = Generic.GetTmpTableName();
            // SELECT INTO creates the working table with one row per customer in the filter. The
            // CASTs fix each column's type, NUMERIC(18,4) for amounts and DATETIME for the date,
            // and start every amount at 0, so a helper that skips a customer leaves a zero.
            strSql.Length = 0;
            strSql.AppendLine(" SELECT A.Customer_ID, A.Credit, A.Deposit, CAST('1900-01-01' AS DATETIME) AS HReceivableMaxDate, ");
            strSql.AppendLine("        CAST(0 AS NUMERIC(18,4)) AS PreviousHReceivableAmount, CAST(0 AS NUMERIC(18,4)) AS DeliveryAmount, ");
            strSql.AppendLine("        CAST(0 AS NUMERIC(18,4)) AS ShopReturnAmount, CAST(0 AS NUMERIC(18,4)) AS ShopSaleAmount, ");
            strSql.AppendLine("        CAST(0 AS NUMERIC(18,4)) AS ChargesAmount, CAST(0 AS NUMERIC(18,4)) AS PaymentAmount, ");
            strSql.AppendLine("        CAST(0 AS NUMERIC(18,4)) AS LoadOutAmount, CAST(0 AS NUMERIC(18,4)) AS LoadInAmount, ");
            strSql.AppendLine("        CAST(0 AS NUMERIC(18,4)) AS ScRushAcctCustAmount, CAST(0 AS NUMERIC(18,4)) AS MDeliveryAmount, ");
            strSql.AppendLine("        CAST(0 AS NUMERIC(18,4)) AS MDBackAmount,");
            strSql.AppendLine("        CAST(0 AS NUMERIC(18,4)) AS CurrentHReceivableAmount, CAST(0 AS NUMERIC(18,4)) AS DepositBalanceAmount");
            strSql.AppendLine(" INTO " + strTableName);
            strSql.AppendLine(" FROM Customer A ");
            strSql.AppendLine(" WHERE Exists( SELECT 1 FROM " + customerFilterTable + " WHERE ID = A.Customer_ID ) ");
            // The helpers that follow all UPDATE this table by Customer_ID, so their order matters
            // where they share columns. CalcHappenAmountTable overwrites the previous balance and
            // date that UpdateHReceivableMaxDate writes first. UpdateCurrentHappenAmount, run
            // after them, reads that previous balance.
            da.ExecuteNonQuery(strSql.ToString());
            //更新上期结存日期
            UpdateHReceivableMaxDate(da, strTableName, EndDate);

            //计算出周期额外发生额表
            string happenAmountTable = CalcHappenAmountTable(da, strTableName, EndDate);

            //更新出货
            UpdateDeliveryAmount(da, strTableName, happenAmountTable);
            //更新退货
            UpdateShopReturnAmount(da, strTableName, happenAmountTable);
            //更新零售
            UpdateShopSaleAmount(da, strTableName, happenAmountTable);
            //更新费用
            UpdateChargesAmount(da, strTableName, happenAmountTable);
            //更新回款
            UpdatePaymentAmount(da, strTableName, happenAmountTable);
            //是否显示明细
            if (isShowPayAndCha)//是将需要显示在费用字段上的列显示行列
            {
                // This must run before the output SELECT below. It adds the per-item columns to
                // the working table and fills dtCharge, dtChargeex and dtPayMent, which that
                // SELECT loops over.
                UpdatePaymentAndCharges(da, strTableName, happenAmountTable);
            }
            //更新调出
            UpdateLoadOutAmount(da, strTableName, happenAmountTable);
            //更新调入
            UpdateLoadInAmount(da, strTableName, happenAmountTable);
            //更新订金余额
            UpdateDepositBalanceAmount(da, strTableName, EndDate);
            //更新出料
            UpdateMdeliveryAmount(da, strTableName);
            //更新信用额
            UpdateCustomerCredit(da, strTableName);
            //更新本期结存金额
            UpdateCurrentHappenAmount(da, strTableName, happenAmountTable);

            // OutItem holds extra select columns chosen by the user. A comma is added in front
            // unless one is already there, so that, for example, A.Col becomes ,A.Col and can
            // follow the 店铺简称 alias. An empty value adds nothing.
            string outItemSql = outItemHelper.OutItem.Trim();
            //如果自由选择项存在，则上头加入逗号
            if (!string.IsNullOrEmpty(outItemSql))
            {
                if (!outItemSql.StartsWith(","))
                {
                    outItemSql = "," + outItemSql;
                }
            }

            //输出过渡表
            string strTableName1 = Generic.GetTmpTableName();
            // The output table renames each column to its Chinese report header. The second
            // Customer join supplies Abbrev and is also in scope for any OutItem columns.
            strSql.Length = 0;
            strSql.AppendLine(" SELECT A.Customer_ID As 店铺编号, Customer.Abbrev As 店铺简称" + outItemSql);
            strSql.AppendLine("      , A.Credit As 信用额, A.Deposit As 保证金, A.HReceivableMaxDate As 上期结存日期");
            strSql.AppendLine("      , A.PreviousHReceivableAmount AS 上期结存, A.DeliveryAmount As 出货");
            strSql.AppendLine("      , A.ShopReturnAmount AS 退货, A.ShopSaleAmount As 零售 ");
            //是否显示明细
            if (isShowPayAndCha)
            {
                #region 费用

                //是将需要显示在费用字段上的列显示行列
                foreach (DataRow dr in dtCharge.Rows)
                {
                    // In detail mode the output columns run in this order: charge items,
                    // retail-charge items, retail-charge total, charge total, payment items,
                    // payment total. Each item column is named with the item text after the $
                    // sign.
                    strSql.AppendLine(" ,a.[费用$" + dr["item"] + "] as [费用$" + dr["item"] + "]");
                }
                //零售费用
                foreach (DataRow dr in dtChargeex.Rows)
                {
                    strSql.AppendLine(" ,a.[零售费用$" + dr["item"] + "] as [零售费用$" + dr["item"] + "]");
                }
                strSql.AppendLine(" ,a.[零售费用$合计] as [零售费用$合计]");
                #endregion
            }
            else
            {
                // Without detail mode the single summed columns 费用 and 回款 are selected instead.
                // The per-item columns do not exist then, because UpdatePaymentAndCharges was not
                // called.
                strSql.AppendLine("      , A.ChargesAmount As 费用");
            }
            if (isShowPayAndCha)
            {
                #region 费用
                //合计费用
                strSql.AppendLine(" ,a.[费用$合计] as [费用$合计]");
                //是将需要显示在费用上的列显示行列
                foreach (DataRow dr in dtPayMent.Rows)
                {
                    strSql.AppendLine(" ,a.[回款$" + dr["item"] + "] as [回款$" + dr["item"] + "]");
                }
                strSql.AppendLine(" ,a.[回款$合计] as [回款$合计]");
                #endregion
            }
            else
            {
                strSql.AppendLine(", A.PaymentAmount AS 回款 ");
            }
            strSql.AppendLine("      , A.LoadOutAmount As 调出, A.LoadInAmount As 调入 ");
            strSql.AppendLine("      , A.ScRushAcctCustAmount AS 维修销账, A.MDeliveryAmount AS 出料");
            strSql.AppendLine("      , A.MDBackAmount AS 收退料");
            strSql.AppendLine("      , A.CurrentHReceivableAmount AS 本期结存, A.DepositBalanceAmount AS 订金余额");
            strSql.AppendLine(" INTO " + strTableName1);
            strSql.AppendLine(" FROM " + strTableName + " A ");
            strSql.AppendLine("     INNER JOIN Customer ON A.Customer_ID = Customer.Customer_ID");
            da.ExecuteNonQuery(strSql.ToString());

            //生成报表
            dsReport = Generic.BuildPageDataTable(da, strTableName1);
            // Generic.BuildPageDataTable reads the output table on this connection, so it must run
            // before finally closes it.
            return dsReport;
            }
            finally
            {
                // Closing daFilter here ends the connection that InitData left open on success.
                da.Close();
                daFilter.Close();
            }
        }
        /// <summary>
        /// 查询具体出货,退货,零售,调出,调入信息
        /// </summary>
        /// <param name="type"></param>
        /// <param name="Customer_ID"></param>
        /// <param name="deBegin"></param>
        /// <param name="deEnd"></param>
        /// <returns></returns>
        public DataTable GetSecondDetail(string type, string Customer_ID, string deBegin, string deEnd)
        {
            // type must equal one of the five labels 出货, 退货, 零售, 调出 or 调入, the same words the
            // report uses as column headers. Any other value returns the new empty DataTable,
            // which has no columns.
            DataAccess da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            DataTable dtView = new DataTable();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();
            try
            {

            //转义SQL字符串中的单引号
            Customer_ID = EscapeSqlText(Customer_ID);
            deBegin = EscapeSqlText(deBegin);
            deEnd = EscapeSqlText(deEnd);

            // The checks are separate ifs, but the labels all differ, so at most one query runs.
            if (type == "出货")
            {
                dtView = GetDeliveryDetail(da, Customer_ID, deBegin, deEnd);
            }
            if (type == "退货")
            {

                dtView = GetPureceiptDetail(da, Customer_ID, deBegin, deEnd);
            }
            if (type == "零售")
            {

                dtView = GetCheckDetail(da, Customer_ID, deBegin, deEnd);
            }
            if (type == "调出")
            {
                dtView = GetShopToutDetail(da, Customer_ID, deBegin, deEnd);
            }
            if (type == "调入")
            {

                dtView = GetShopTinDetail(da, Customer_ID, deBegin, deEnd);
            }
            return dtView;
            }
            finally
            {
                da.Close();
            }
        }

        /// <summary>
        /// 转义SQL字符串常量中的单引号
        /// </summary>
        /// <param name="value">原始值</param>
        /// <returns>转义后的值</returns>
        private static string EscapeSqlText(string value)
        {
            // Each single quote is doubled, so a'b becomes a''b, which T-SQL reads back as a'b
            // inside quotes. null is returned as null, and concatenating it into the query gives
            // an empty literal ''.
            if (value == null)
                return null;
            return value.Replace("'", "''");
        }

        /// <summary>
        /// 出货Grideview查询
        /// </summary>
        /// <param name="Customer_ID"></param>
        /// <returns></returns>
        private DataTable GetDeliveryDetail(DataAccess da, string Customer_ID, string deBegin, string deEnd)
        {
            // Returns one row per delivery bill for the customer. Bills are linked to the customer
            // through Accounting.RegistrationID with ModuleID 'Delivery', and only Delivery Type 1
            // or 2 is counted. Both date bounds are inclusive.
            StringBuilder strSql = new StringBuilder();
            strSql.Length = 0;
            strSql.AppendLine(" Select b.DeliveryID as [出货单号],wn.Warehouse_No [仓库编号],wn.Warehouse_Na [仓库名称],cc.Customer_ID [店铺编号],cc.Customer_Na [店铺名称]");
            // The quantity sums AccountingList lines, while the amount sums Deliverygoods
            // Quantity*UnitPrice. The two tables are paired on Goods_No within the same bill.
            strSql.AppendLine(" ,b.Delivery_Date [出货日期],b.Operator [操作员编号],rt.UserName [操作员姓名],SUM(al.Quantity) [数量],sum(dg.Quantity*dg.UnitPrice) as [结算额]");

            strSql.AppendLine("FROM Accounting a ");
            strSql.AppendLine(" inner join AccountingList al on a.AccountingID=al.AccountingID ");
            strSql.AppendLine(" INNER JOIN Delivery b ON a.BillID=b.DeliveryID");
            strSql.AppendLine(" INNER JOIN Deliverygoods dg on b.DeliveryID=dg.DeliveryID and al.Goods_No=dg.Goods_No");
            strSql.AppendLine(" INNER JOIN Customer cc ON b.Customer_ID = cc.Customer_ID  ");
            // Warehouse is an inner join here, so a bill whose warehouse has no row is dropped.
            // [Right] is a left join, so a missing operator only leaves 操作员姓名 null.
            strSql.AppendLine(" INNER JOIN Warehouse wn on b.Warehouse_No=wn.Warehouse_No");
            strSql.AppendLine(" LEFT JOIN [Right] rt on rt.UserNo=b.Operator");
            strSql.AppendLine(" WHERE a.ModuleID='Delivery' AND B.[Type] IN (1,2) AND b.Delivery_Date>='" + deBegin + "' AND b.Delivery_Date<='" + deEnd + "'");
            strSql.AppendLine("   and a.RegistrationID='" + Customer_ID + "'");
            // Grouping by every column that is not summed gives one row per bill.
            strSql.AppendLine(" Group by b.DeliveryID,wn.Warehouse_No,wn.Warehouse_Na,cc.Customer_ID,cc.Customer_Na,b.Delivery_Date,b.Operator,rt.UserName");
            DataTable dtCustomer = da.ExecuteQueryDataTable(strSql.ToString());
            return dtCustomer;
        }

        /// <summary>
        /// 退货Grideview查询
        /// </summary>
        /// <param name="Customer_ID"></param>
        /// <returns></returns>
        private DataTable GetPureceiptDetail(DataAccess da, string Customer_ID, string deBegin, string deEnd)
        {
            // Same shape as the delivery list, but for return bills (Pureceipt). Only posted bills
            // count, and customers whose Mathod is 自营 or 专柜 are left out. Warehouse is a left join
            // here, so a bill without a warehouse row still appears with null warehouse columns.
            StringBuilder strSql = new StringBuilder();
            strSql.Length = 0;
            strSql.AppendLine(" Select b.PureceiptID as [退货单号],wn.Warehouse_No [仓库编号],wn.Warehouse_Na [仓库名称],cc.Customer_ID [店铺编号],cc.Customer_Na [店铺名称]");
            strSql.AppendLine(" ,b.Receipt_Date [退货日期],b.Operator [操作员编号],rt.UserName [操作员姓名],SUM(al.Quantity) [数量],sum(dg.Quantity*dg.UnitPrice) as [结算额]");

            strSql.AppendLine("FROM Accounting a ");
            strSql.AppendLine(" inner join AccountingList al on a.AccountingID=al.AccountingID ");
            strSql.AppendLine(" INNER JOIN Pureceipt b ON a.BillID=b.PureceiptID");
            strSql.AppendLine(" INNER JOIN PuReceiptGoods dg on b.PureceiptID=dg.PureceiptID and al.Goods_No=dg.Goods_No");
            strSql.AppendLine(" INNER JOIN Customer cc ON b.Customer_ID = cc.Customer_ID  ");
            strSql.AppendLine(" left JOIN Warehouse wn on b.Warehouse_No=wn.Warehouse_No");
            strSql.AppendLine(" LEFT JOIN [Right] rt on rt.UserNo=b.Operator");
            strSql.AppendLine(" WHERE a.ModuleID='Pureceipt' and b.Posted=1 AND cc.Mathod NOT IN ('自营','专柜')  AND b.Receipt_Date>='" + deBegin + "' AND b.Receipt_Date<='" + deEnd + "'");
            strSql.AppendLine("   and a.RegistrationID='" + Customer_ID + "'");
            strSql.AppendLine(" Group by b.PureceiptID,wn.Warehouse_No,wn.Warehouse_Na,cc.Customer_ID,cc.Customer_Na,b.Receipt_Date,b.Operator,rt.UserName");
            DataTable dtCustomer = da.ExecuteQueryDataTable(strSql.ToString());
            return dtCustomer;
        }
        /// <summary>
        /// 零售Grideview查询
        /// </summary>
        /// <param name="Customer_ID"></param>
        /// <returns></returns>
        private DataTable GetCheckDetail(DataAccess da, string Customer_ID, string deBegin, string deEnd)
        {
            // Retail check bills are read directly from [Check] and CheckGoods rather than through
            // Accounting, and filtered on the bill's own Customer_ID. Both quantity and amount
            // come from CheckGoods, using UnitPrice.
            StringBuilder strSql = new StringBuilder();
            strSql.Length = 0;
            strSql.AppendLine(" Select a.CheckID as [核销单号],cc.Customer_ID [店铺编号],cc.Customer_Na [店铺名称]");
            strSql.AppendLine(" ,a.CheckDate [核销日期],a.Operator [操作员编号],rt.UserName [操作员姓名],SUM(b.Quantity) [数量],sum(b.Quantity*b.UnitPrice) as [结算额]");

            strSql.AppendLine(" FROM [Check] a ");
            strSql.AppendLine(" INNER JOIN CheckGoods b ON a.CheckID=b.CheckID");
            strSql.AppendLine(" INNER JOIN Customer cc ON a.Customer_ID = cc.Customer_ID  ");
            strSql.AppendLine(" LEFT JOIN [Right] rt on rt.UserNo=a.Operator");
            strSql.AppendLine(" WHERE a.CheckDate>='" + deBegin + "' AND a.CheckDate<='" + deEnd + "'");
            strSql.AppendLine("   and a.Customer_ID='" + Customer_ID + "'");
            strSql.AppendLine(" Group by a.CheckID,cc.Customer_ID,cc.Customer_Na,a.CheckDate,a.Operator,rt.UserName");
            DataTable dtCustomer = da.ExecuteQueryDataTable(strSql.ToString());
            return dtCustomer;
        }


        /// <summary>
        /// 调出Grideview查询
        /// </summary>
        /// <param name="Customer_ID"></param>
        /// <returns></returns>
        private DataTable GetShopToutDetail(DataAccess da, string Customer_ID, string deBegin, string deEnd)
        {
            // Transfer bills are matched through Accounting with AccountingType 2, the value
            // UpdateLoadOutAmount uses for 调出, and the customer is the Accounting RegistrationID.
            // Customer is joined twice: once for the sending shop ToutShop and once for the
            // receiving shop TinShop. The amount uses BalancePrice.
            StringBuilder strSql = new StringBuilder();
            strSql.Length = 0;
            strSql.AppendLine(" Select b.ShopToutID as [调出单号],cc.Customer_ID [调出店铺编号],cc.Customer_Na [调出店铺名称],ccIn.Customer_ID [调入店铺编号],ccIn.Customer_Na [调入店铺名称]");
            strSql.AppendLine(" ,b.Tout_Date [调出日期],b.Operator [操作员编号],rt.UserName [操作员姓名],SUM(al.Quantity) [数量],sum(dg.Quantity*dg.BalancePrice) as [结算额]");

            strSql.AppendLine("FROM Accounting a ");
            strSql.AppendLine(" inner join AccountingList al on a.AccountingID=al.AccountingID ");
            strSql.AppendLine("  INNER JOIN ShopTout b ON a.BillID=b.ShopToutID  AND A.AccountingType=2");
            strSql.AppendLine(" INNER JOIN ShopToutgoods dg on b.ShopToutID=dg.ShopToutID and al.Goods_No=dg.Goods_No");
            strSql.AppendLine(" INNER JOIN Customer cc ON b.ToutShop = cc.Customer_ID  ");
            strSql.AppendLine(" INNER JOIN Customer ccIn ON b.TinShop = ccIn.Customer_ID  ");
            strSql.AppendLine(" LEFT JOIN [Right] rt on rt.UserNo=b.Operator");
            strSql.AppendLine(" WHERE a.ModuleID='ShopTout'  AND b.Tout_Date>='" + deBegin + "' AND b.Tout_Date<='" + deEnd + "'");
            strSql.AppendLine("   and a.RegistrationID='" + Customer_ID + "'");
            strSql.AppendLine(" Group by b.ShopToutID,ccIn.Customer_ID,ccIn.Customer_Na,cc.Customer_ID,cc.Customer_Na,b.Tout_Date,b.Operator,rt.UserName");
            DataTable dtCustomer = da.ExecuteQueryDataTable(strSql.ToString());
            return dtCustomer;
        }
        /// <summary>
        /// //调入Grideview查询
        /// </summary>
        /// <param name="Customer_ID"></param>
        /// <returns></returns>
        private DataTable GetShopTinDetail(DataAccess da, string Customer_ID, string deBegin, string deEnd)
        {
            // Identical to the transfer-out list except for AccountingType 1, the value
            // UpdateLoadInAmount uses for 调入. The headers still read 调出单号 and 调出日期 because both
            // lists read the same ShopTout bill.
            StringBuilder strSql = new StringBuilder();
            strSql.Length = 0;
            strSql.AppendLine(" Select b.ShopToutID as [调出单号],cc.Customer_ID [调出店铺编号],cc.Customer_Na [调出店铺名称],ccIn.Customer_ID [调入店铺编号],ccIn.Customer_Na [调入店铺名称]");
            strSql.AppendLine(" ,b.Tout_Date [调出日期],b.Operator [操作员编号],rt.UserName [操作员姓名],SUM(al.Quantity) [数量],sum(dg.Quantity*dg.BalancePrice) as [结算额]");

            strSql.AppendLine("FROM Accounting a ");
            strSql.AppendLine(" inner join AccountingList al on a.AccountingID=al.AccountingID ");
            strSql.AppendLine("  INNER JOIN ShopTout b ON a.BillID=b.ShopToutID  AND A.AccountingType=1");
            strSql.AppendLine(" INNER JOIN ShopToutgoods dg on b.ShopToutID=dg.ShopToutID and al.Goods_No=dg.Goods_No");
            strSql.AppendLine(" INNER JOIN Customer cc ON b.ToutShop = cc.Customer_ID  ");
            strSql.AppendLine(" INNER JOIN Customer ccIn ON b.TinShop = ccIn.Customer_ID  ");
            strSql.AppendLine(" LEFT JOIN [Right] rt on rt.UserNo=b.Operator");
            strSql.AppendLine(" WHERE a.ModuleID='ShopTout'  AND b.Tout_Date>='" + deBegin + "' AND b.Tout_Date<='" + deEnd + "'");
            strSql.AppendLine("   and a.RegistrationID='" + Customer_ID + "'");
            strSql.AppendLine(" Group by b.ShopToutID,ccIn.Customer_ID,ccIn.Customer_Na,cc.Customer_ID,cc.Customer_Na,b.Tout_Date,b.Operator,rt.UserName");
            DataTable dtCustomer = da.ExecuteQueryDataTable(strSql.ToString());
            return dtCustomer;
        }


        /// <summary>
        /// 更新费用本期发生
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempDataTable">输出过渡表</param>
        /// <param name="hanppenAmountTable">本期发生临时表</param>
        private void UpdatePaymentAndCharges(DataAccess da, string tempDataTable, string hanppenAmountTable)
        {
            // Runs the same pattern three times, for ModuleID 'ChargesEx', 'Charges' and 'Payment'
            // in the happen table. Each round lists the distinct items, adds one numeric(18,2)
            // column per item plus a 合计 total column, and sums Amount per customer and item into a
            // new temp table. It then copies each sum into its column and adds the columns up.
            StringBuilder strSql = new StringBuilder();
            strSql.Length = 0;
            strSql.AppendLine(" select Item from " + hanppenAmountTable);
            strSql.AppendLine(" where ModuleID in ('ChargesEx')");
            strSql.AppendLine(" group by Item");
            // Stored in the field so that Calculate's output SELECT later lists exactly these item
            // columns.
            dtChargeex = da.ExecuteQueryDataTable(strSql.ToString());
            strSql.Length = 0;
            foreach (DataRow dr in dtChargeex.Rows)
            {
                // All the ALTER statements go in one batch. The total column is added even when
                // there are no items, because the output SELECT always names it.
                strSql.AppendLine(" alter table " + tempDataTable + " Add [零售费用$" + dr["Item"] + "] numeric(18,2)");
            }
            strSql.AppendLine("alter table " + tempDataTable + " Add [零售费用$合计] numeric(18,2)");
            da.ExecuteNonQuery(strSql.ToString());


            string strTableName = Generic.GetTmpTableName();
            strSql.Length = 0;
            strSql.AppendLine(" select Customer_ID,Item, sum(Amount) Amount");
            strSql.AppendLine(" into " + strTableName);
            strSql.AppendLine(" from " + hanppenAmountTable);
            strSql.AppendLine(" where ModuleID in ('ChargesEx')");
            strSql.AppendLine(" group by Customer_ID,Item");
            // Grouping by Customer_ID and Item leaves at most one row per pair, so each UPDATE
            // below joins at most one row per customer.
            da.ExecuteNonQuery(strSql.ToString());


            // One UPDATE runs per item. The inner join leaves the item column NULL for customers
            // with no amount for that item.
            foreach (DataRow dr in dtChargeex.Rows)
            {
                strSql.Length = 0;
                strSql.AppendLine("update a");
                strSql.AppendLine(" Set a.[零售费用$" + dr["item"] + "] =b.Amount");
                strSql.AppendLine(" from " + tempDataTable + " a");
                strSql.AppendLine(" inner join " + strTableName + " b on a.Customer_ID=b.Customer_ID and b.item='" + EscapeSqlText(dr["item"].ToString()) + "'");
                da.ExecuteNonQuery(strSql.ToString());
            }

            // For items X and Y this builds isnull(a.[零售费用$X],0) +isnull(a.[零售费用$Y],0) +, and
            // Remove then drops the last character, the trailing plus. NULL item columns therefore
            // count as 0 in the total. With no items the step is skipped and the total stays NULL.
            if (dtChargeex.Rows.Count > 0)
            {
                strSql.Length = 0;
                strSql.AppendLine(" update a");
                strSql.Append(" set a.[零售费用$合计]=");
                foreach (DataRow row in dtChargeex.Rows)
                {
                    strSql.Append("isnull(a.[零售费用$" + row["item"] + "],0) +");
                }
                strSql.Remove(strSql.Length - 1, 1);
                strSql.AppendLine(" ");
                strSql.AppendLine(" From " + tempDataTable + " a");
                da.ExecuteNonQuery(strSql.ToString());

            }

            // The same steps for ordinary charges feed dtCharge and the [费用$...] columns. Their
            // sums go into their own temp table, strChargeGroup.
            strSql.Length = 0;
            strSql.AppendLine(" select Item from " + hanppenAmountTable);
            strSql.AppendLine(" where ModuleID in ('Charges')");
            strSql.AppendLine(" group by Item");
            dtCharge = da.ExecuteQueryDataTable(strSql.ToString());
            strSql.Length = 0;
            foreach (DataRow dr in dtCharge.Rows)
            {
                strSql.AppendLine(" alter table " + tempDataTable + " Add [费用$" + dr["Item"] + "] numeric(18,2)");
            }
            strSql.AppendLine("alter table " + tempDataTable + " Add [费用$合计] numeric(18,2)");
            da.ExecuteNonQuery(strSql.ToString());


            string strChargeGroup = Generic.GetTmpTableName();
            strSql.Length = 0;
            strSql.AppendLine(" select Customer_ID,Item, sum(Amount) Amount");
            strSql.AppendLine(" into " + strChargeGroup);
            strSql.AppendLine(" from " + hanppenAmountTable);
            strSql.AppendLine(" where ModuleID in ('Charges')");
            strSql.AppendLine(" group by Customer_ID,Item");
            da.ExecuteNonQuery(strSql.ToString());


            foreach (DataRow dr in dtCharge.Rows)
            {
                strSql.Length = 0;
                strSql.AppendLine("update a");
                strSql.AppendLine(" Set a.[费用$" + dr["item"] + "] =b.Amount");
                strSql.AppendLine(" from " + tempDataTable + " a");
                strSql.AppendLine(" inner join " + strChargeGroup + " b on a.Customer_ID=b.Customer_ID and b.item='" + EscapeSqlText(dr["item"].ToString()) + "'");
                da.ExecuteNonQuery(strSql.ToString());
            }

            // With no charge items [费用$合计] stays NULL, just as the retail total does above.
            if (dtCharge.Rows.Count > 0)
            {
                strSql.Length = 0;
                strSql.AppendLine(" update a");
                strSql.Append(" set a.[费用$合计]=");
                foreach (DataRow row in dtCharge.Rows)
                {
                    strSql.Append("isnull(a.[费用$" + row["item"] + "],0) +");
                }
                strSql.Remove(strSql.Length - 1, 1);
                strSql.AppendLine(" ");
                strSql.AppendLine(" From " + tempDataTable + " a");
                da.ExecuteNonQuery(strSql.ToString());

            }

            // Payments feed dtPayMent and the [回款$...] columns. An equality test on ModuleID does
            // the same job as the single-value IN used in the two charge rounds.
            strSql.Length = 0;
            strSql.AppendLine(" select Item from " + hanppenAmountTable);
            strSql.AppendLine(" where ModuleID ='Payment'");
            strSql.AppendLine(" group by Item");
            dtPayMent = da.ExecuteQueryDataTable(strSql.ToString());
            strSql.Length = 0;
            foreach (DataRow dr in dtPayMent.Rows)
            {
                strSql.AppendLine(" alter table " + tempDataTable + " Add [回款$" + dr["Item"] + "] numeric(18,2)");
            }
            strSql.AppendLine(" alter table " + tempDataTable + " Add [回款$合计] numeric(18,2)");
            da.ExecuteNonQuery(strSql.ToString());
            string strTableName2 = Generic.GetTmpTableName();
            strSql.Length = 0;
            strSql.AppendLine(" select Customer_ID,Item, sum(Amount) Amount");
            strSql.AppendLine(" into " + strTableName2);
            strSql.AppendLine(" from " + hanppenAmountTable);
            strSql.AppendLine(" where ModuleID ='Payment'");
            strSql.AppendLine(" group by Customer_ID,Item");
            da.ExecuteNonQuery(strSql.ToString());
            foreach (DataRow dr in dtPayMent.Rows)
            {
                strSql.Length = 0;
                strSql.AppendLine("update a");
                strSql.AppendLine(" Set a.[回款$" + dr["item"] + "] =b.Amount");
                strSql.AppendLine(" from " + tempDataTable + " a");
                strSql.AppendLine(" inner join " + strTableName2 + " b on a.Customer_ID=b.Customer_ID and b.item='" + EscapeSqlText(dr["item"].ToString()) + "'");
                da.ExecuteNonQuery(strSql.ToString());
            }

            if (dtPayMent.Rows.Count > 0)
            {
                strSql.Length = 0;
                strSql.AppendLine(" update a");
                strSql.Append(" set a.[回款$合计]=");
                foreach (DataRow row in dtPayMent.Rows)
                {
                    strSql.Append("isnull(a.[回款$" + row["item"] + "],0) +");
                }
                strSql.Remove(strSql.Length - 1, 1);
                strSql.AppendLine(" ");
                strSql.AppendLine(" From " + tempDataTable + " a");
                da.ExecuteNonQuery(strSql.ToString());

            }

        }
        /// <summary>
        /// 生成本期发生表
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="dataTable">输出过渡表</param>
        /// <param name="date">截止日期</param>
        /// <returns>本期发生临时表名</returns>
        private string CalcHappenAmountTable(DataAccess da, string dataTable, DateTime date)
        {
            // Works out the opening balance as of BeginDate and the table of movements after it.
            // pn_GetCustomerAccount receives BeginDate as its @EndDate and the name pvTable as its
            // @DataTable, and the YsAmount sums read back from pvTable become
            // PreviousHReceivableAmount.
            bool haveInit = false;
            string resultTable = string.Empty;
            StringBuilder strSql = new StringBuilder();

            string pvTable = Generic.GetTmpTableName();
            string customerTable = Generic.GetTmpTableName();

            // DISTINCT keeps one row per customer. The procedures receive this table's name, not
            // its rows.
            da.ExecuteNonQuery(string.Format("SELECT DISTINCT Customer_ID INTO [{0}] FROM [{1}] ",
                customerTable, dataTable));

            //计算应收款综合
            da.ExecuteNonQuery(string.Format("exec pn_GetCustomerAccount @CustomerTable='{0}',@EndDate='{1}',@DataTable='{2}'",
                customerTable,
                BeginDate.ToString("yyyy-MM-dd"),
                pvTable));
            //更新上期结存
            strSql.Length = 0;
            // Every row of the working table is updated: customers with no rows in pvTable get 0,
            // and HReceivableMaxDate becomes BeginDate for all of them. The date is written as a
            // yyyy-MM-dd literal.
            strSql.AppendFormat(" UPDATE " + dataTable +
                " SET PreviousHReceivableAmount = ISNULL(B.YsAmount ,0),HReceivableMaxDate = ISNULL('{0}','1900-01-01')",
                BeginDate.ToString("yyyy-MM-dd"));
            strSql.AppendLine(" FROM " + dataTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID,SUM(YsAmount) YsAmount ");
            strSql.AppendLine("      FROM " + pvTable);
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            // The movement window passed next starts one day after BeginDate and ends at date. A
            // begin of day 10 and an end of day 20 gives days 11 to 20, while day 10 itself goes
            // only to the balance call above.
            da.ExecuteNonQuery(strSql.ToString());

            //计算并得出生成表名
            string happenAmountTable = GetHappenAmountTable(da, customerTable,
                BeginDate.AddDays(1),
                date);

            //如果没有初始化表
            if (!haveInit)
            {
                // haveInit starts false in this call, so the table just produced becomes the
                // result, and its name is returned.
                resultTable = happenAmountTable;
                haveInit = true;
            }
            else //否则将调整的发生表放入已有发生表中
            {
                strSql.Length = 0;
                strSql.AppendLine(" INSERT INTO " + resultTable);
                strSql.AppendLine(" SELECT * FROM " + happenAmountTable);
                da.ExecuteNonQuery(strSql.ToString());
            }
            return resultTable; //返回发生表名称
        }

        /// <summary>
        /// 更新本期结存
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempTable">输出过渡表</param>
        /// <param name="happenAmountTable">本期发生临时表</param>
        private void UpdateCurrentHappenAmount(DataAccess da, string tempTable, string happenAmountTable)
        {
            // Closing balance is the opening balance plus the ReceiveType-weighted sum of every
            // movement, whatever its ModuleID. For example, 100 with movements (ReceiveType 1,
            // Amount 50) and (ReceiveType -1, Amount 30) gives 100 + 50 - 30 = 120. A customer
            // with no movements keeps the opening balance, and a NULL opening balance counts as 0.
            StringBuilder strSql = new StringBuilder();

            strSql.Length = 0;
            strSql.AppendLine(" UPDATE " + tempTable + " SET CurrentHReceivableAmount = ISNULL(PreviousHReceivableAmount,0) + ISNULL(B.Amount,0)");
            strSql.AppendLine(" FROM " + tempTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID, SUM(ReceiveType * Amount) As Amount");
            strSql.AppendLine("      FROM " + happenAmountTable);
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            da.ExecuteNonQuery(strSql.ToString());
        }
        /// <summary>
        /// 更新订金余额
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempTable">输出过渡表</param>
        /// <param name="endDate">截至日期</param>
        private void UpdateDepositBalanceAmount(DataAccess da, string tempTable, DateTime endDate)
        {
            // Computes the deposit balance up to and including endDate, with no start date. Posted
            // SubScription amounts are summed per customer into a temp table, posted
            // SubScriptionCF amounts are inserted negated, and the net per customer is written
            // back. Example: 500 in SubScription and 200 in SubScriptionCF give 300. Customers
            // with neither get 0.
            StringBuilder strSql = new StringBuilder();
            string subscriptionTable = Generic.GetTmpTableName();

            strSql.Length = 0;
            strSql.AppendLine(" SELECT A.Customer_ID, Sum(Amount) AS Amount");
            strSql.AppendLine(" INTO " + subscriptionTable);
            strSql.AppendLine(" FROM SubScription A ");
            // Both queries take only customers already in the working table.
            strSql.AppendLine(" WHERE A.Posted = 1 AND A.SubScription_Date <= '" +
                endDate.ToString("yyyy-MM-dd") + "' ");
            strSql.AppendLine("   AND Exists( SELECT 1 FROM " + tempTable + " WHERE Customer_ID = A.Customer_ID ) ");
            strSql.AppendLine(" GROUP BY A.Customer_ID");
            strSql.AppendLine();
            // The INSERT relies on the SELECT INTO above, which creates the temp table with
            // exactly Customer_ID and Amount even when it finds no rows. All three statements run
            // as one batch.
            strSql.AppendLine(" INSERT INTO " + subscriptionTable + "(Customer_ID, Amount)");
            strSql.AppendLine(" SELECT A.Customer_ID, Sum(-1 * Amount) AS Amount");
            strSql.AppendLine(" FROM SubScriptionCF A ");
            strSql.AppendLine(" WHERE A.Posted = 1 AND A.SubScriptionCF_Date <= '" +
                endDate.ToString("yyyy-MM-dd") + "' ");
            strSql.AppendLine("   AND Exists( SELECT 1 FROM " + tempTable + " WHERE Customer_ID = A.Customer_ID ) ");
            strSql.AppendLine(" GROUP BY A.Customer_ID");
            strSql.AppendLine();
            strSql.AppendLine(" UPDATE " + tempTable + " SET DepositBalanceAmount = ISNULL(B.Amount,0)");
            strSql.AppendLine(" FROM " + tempTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID, SUM(Amount) As Amount");
            strSql.AppendLine("      FROM " + subscriptionTable);
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            da.ExecuteNonQuery(strSql.ToString());
        }

        /// <summary>
        /// 得到上期结存最近日期
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempTable">输出过渡表</param>
        /// <param name="endDate">截至日期</param>
        private void UpdateHReceivableMaxDate(DataAccess da, string tempTable, DateTime endDate)
        {
            // Finds each customer's latest HReceivable SaveDate strictly before endDate and takes
            // that row's Amount as the previous balance. Customers without such a row get
            // 1900-01-01 and 0.
            StringBuilder strSql = new StringBuilder();

            strSql.Length = 0;
            strSql.AppendLine(" UPDATE " + tempTable + " SET HReceivableMaxDate = ISNULL(B.SaveDate,'1900-01-01'), PreviousHReceivableAmount = ISNULL(C.Amount,0) ");
            strSql.AppendLine(" FROM " + tempTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID, ISNULL(Max(SaveDate),'1900-01-01') As SaveDate");
            strSql.AppendLine("      FROM HReceivable ");
            strSql.AppendLine("      WHERE SaveDate < '" + endDate.ToString("yyyy-MM-dd") + "'");
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            // This second join, on both Customer_ID and SaveDate, fetches the Amount of the saved
            // row that MAX picked.
            strSql.AppendLine("    LEFT JOIN HReceivable C ON A.Customer_ID = C.Customer_ID AND B.SaveDate = C.SaveDate");
            da.ExecuteNonQuery(strSql.ToString());
        }

        /// <summary>
        /// 更新出货金额
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempTable">输出过渡表</param>
        /// <param name="happenAmountTable">本期发生临时表</param>
        private void UpdateDeliveryAmount(DataAccess da, string tempTable, string happenAmountTable)
        {
            // Delivery, return and retail amounts are weighted by ReceiveType before summing, the
            // same weighting UpdateCurrentHappenAmount applies. Each of these columns therefore
            // equals that module's term in the closing-balance sum. Customers with no 'Delivery'
            // rows get 0 through the left join and ISNULL.
            StringBuilder strSql = new StringBuilder();

            strSql.Length = 0;
            strSql.AppendLine(" UPDATE " + tempTable + " SET DeliveryAmount = ISNULL(B.Amount,0) ");
            strSql.AppendLine(" FROM " + tempTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID, SUM(ReceiveType * Amount) AS Amount");
            strSql.AppendLine("      FROM " + happenAmountTable);
            strSql.AppendLine("      WHERE ModuleID = 'Delivery'");
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            da.ExecuteNonQuery(strSql.ToString());
        }

        /// <summary>
        /// 更新退货金额
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempTable">输出过渡表</param>
        /// <param name="happenAmountTable">本期发生临时表</param>
        private void UpdateShopReturnAmount(DataAccess da, string tempTable, string happenAmountTable)
        {
            // Return bills are stored under ModuleID 'Pureceipt', the same module the 退货
            // drill-down uses.
            StringBuilder strSql = new StringBuilder();

            strSql.Length = 0;
            strSql.AppendLine(" UPDATE " + tempTable + " SET ShopReturnAmount = ISNULL(B.Amount,0) ");
            strSql.AppendLine(" FROM " + tempTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID, SUM(ReceiveType * Amount) AS Amount");
            strSql.AppendLine("      FROM " + happenAmountTable);
            strSql.AppendLine("      WHERE ModuleID = 'Pureceipt'");
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            da.ExecuteNonQuery(strSql.ToString());
        }

        /// <summary>
        /// 更新零售金额
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempTable">输出过渡表</param>
        /// <param name="happenAmountTable">本期发生临时表</param>
        private void UpdateShopSaleAmount(DataAccess da, string tempTable, string happenAmountTable)
        {
            // Retail sales come from ModuleID 'Check', while the 零售 drill-down reads the bills
            // directly from [Check].
            StringBuilder strSql = new StringBuilder();

            strSql.Length = 0;
            strSql.AppendLine(" UPDATE " + tempTable + " SET ShopSaleAmount = ISNULL(B.Amount,0) ");
            strSql.AppendLine(" FROM " + tempTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID, SUM(ReceiveType * Amount) AS Amount");
            strSql.AppendLine("      FROM " + happenAmountTable);
            strSql.AppendLine("      WHERE ModuleID = 'Check'");
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            da.ExecuteNonQuery(strSql.ToString());
        }

        /// <summary>
        /// 更新费用金额
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempTable">输出过渡表</param>
        /// <param name="happenAmountTable">本期发生临时表</param>
        private void UpdateChargesAmount(DataAccess da, string tempTable, string happenAmountTable)
        {
            // Charges and payments are summed without ReceiveType. The 费用 and 回款 columns therefore
            // show raw Amount sums, while the closing balance weights the same rows by
            // ReceiveType.
            StringBuilder strSql = new StringBuilder();

            strSql.Length = 0;
            strSql.AppendLine(" UPDATE " + tempTable + " SET ChargesAmount = ISNULL(B.Amount,0) ");
            strSql.AppendLine(" FROM " + tempTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID, SUM(Amount) AS Amount");
            strSql.AppendLine("      FROM " + happenAmountTable);
            strSql.AppendLine("      WHERE ModuleID = 'Charges'");
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            da.ExecuteNonQuery(strSql.ToString());
        }

        /// <summary>
        /// 更新回款金额
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempTable">输出过渡表</param>
        /// <param name="happenAmountTable">本期发生临时表</param>
        private void UpdatePaymentAmount(DataAccess da, string tempTable, string happenAmountTable)
        {
            // Fills only the single payment total. The per-item payment columns come from
            // UpdatePaymentAndCharges.
            StringBuilder strSql = new StringBuilder();

            strSql.Length = 0;
            strSql.AppendLine(" UPDATE " + tempTable + " SET PaymentAmount = ISNULL(B.Amount,0) ");
            strSql.AppendLine(" FROM " + tempTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID, SUM(Amount) AS Amount");
            strSql.AppendLine("      FROM " + happenAmountTable);
            strSql.AppendLine("      WHERE ModuleID = 'Payment'");
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            da.ExecuteNonQuery(strSql.ToString());
        }

        /// <summary>
        /// 更新调出金额
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempTable">输出过渡表</param>
        /// <param name="happenAmountTable">本期发生临时表</param>
        private void UpdateLoadOutAmount(DataAccess da, string tempTable, string happenAmountTable)
        {
            // Transfers out are the 'ShopTout' rows with AccountingType 2, and transfers in,
            // below, are AccountingType 1. Both sum plain Amount.
            StringBuilder strSql = new StringBuilder();

            strSql.Length = 0;
            strSql.AppendLine(" UPDATE " + tempTable + " SET LoadOutAmount = ISNULL(B.Amount,0) ");
            strSql.AppendLine(" FROM " + tempTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID, SUM(Amount) AS Amount");
            strSql.AppendLine("      FROM " + happenAmountTable);
            strSql.AppendLine("      WHERE ModuleID = 'ShopTout' AND AccountingType=2 ");
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            da.ExecuteNonQuery(strSql.ToString());
        }

        /// <summary>
        /// 更新调入金额
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempTable">输出过渡表</param>
        /// <param name="happenAmountTable">本期发生临时表</param>
        private void UpdateLoadInAmount(DataAccess da, string tempTable, string happenAmountTable)
        {
            // Uses the AccountingType 1 rows, the same value the 调入 drill-down filters on.
            StringBuilder strSql = new StringBuilder();

            strSql.Length = 0;
            strSql.AppendLine(" UPDATE " + tempTable + " SET LoadInAmount = ISNULL(B.Amount,0) ");
            strSql.AppendLine(" FROM " + tempTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID, SUM(Amount) AS Amount");
            strSql.AppendLine("      FROM " + happenAmountTable);
            strSql.AppendLine("      WHERE ModuleID = 'ShopTout' AND AccountingType=1");
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            da.ExecuteNonQuery(strSql.ToString());
        }

        /// <summary>
        /// 更新信用金额
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempTable">输出过渡表</param>
        private void UpdateCustomerCredit(DataAccess da, string tempTable)
        {
            // Adds the sum of every CreditShortExec row for the customer to Credit, with no date
            // limit. A base credit of 1000 with rows of 150 and 50 gives 1200, and a NULL base
            // credit counts as 0. Calculate calls this once; a second call on the same table would
            // add the amounts again.
            StringBuilder strSql = new StringBuilder();

            strSql.Length = 0;
            strSql.AppendLine(" UPDATE " + tempTable + " SET Credit = ISNULL(Credit,0) + ISNULL(Amount,0) ");
            strSql.AppendLine(" FROM " + tempTable + " A ");
            strSql.AppendLine("     LEFT JOIN ");
            strSql.AppendLine("    ( SELECT Customer_ID, SUM(Amount) As Amount");
            strSql.AppendLine("      FROM CreditShortExec ");
            strSql.AppendLine("      GROUP BY Customer_ID");
            strSql.AppendLine("    ) B ON A.Customer_ID = B.Customer_ID ");
            da.ExecuteNonQuery(strSql.ToString());
        }

        /// <summary>
        /// Sums Quantity*Price per customer over posted Mdelivery bills dated after BeginDate and
        /// up to EndDate, the same day window as the movement table, and writes the sum to
        /// MdeliveryAmount. Customers are filtered through the customer filter table rather than
        /// the working table.
        /// </summary>
        private void UpdateMdeliveryAmount(DataAccess da, string tempTable)
        {
            StringBuilder strSql = new StringBuilder();

            strSql.Clear();

            // The leading semicolon ends any preceding statement, which T-SQL requires before WITH
            // can start a CTE.
            strSql.AppendLine(";WITH cteData ");
            strSql.AppendLine("AS (");
            strSql.AppendLine("     SELECT A.Customer_ID,SUM(B.Quantity*b.Price) AS Amount");
            strSql.AppendLine("     FROM Mdelivery A ");
            strSql.AppendLine("     LEFT JOIN Mdeliveryadd B ON A.Mdelivery_id = B.Mdelivery_id");
            strSql.AppendLine("     WHERE EXISTS(SELECT 1 FROM " + customerFilterTable + " C WHERE A.Customer_ID = C.ID)");
            // These dates use ToShortDateString, whose format follows the current culture, while
            // other helpers here write yyyy-MM-dd.
            strSql.AppendLine("     AND A.Posted=1 AND A.Mdelivery_date >'" + BeginDate.ToShortDateString() + "'");
            strSql.AppendLine("     AND A.Mdelivery_date<='" + EndDate.ToShortDateString() + "'");
            strSql.AppendLine("     GROUP BY A.Customer_ID");
            strSql.AppendLine(")");
            // The inner join updates only customers with material deliveries, and the others keep
            // the 0 set when the table was created. The left join to Mdeliveryadd keeps a bill
            // without lines in its group with a NULL product, which SUM skips.
            strSql.AppendLine("UPDATE A SET A.MdeliveryAmount = B.Amount ");
            strSql.AppendLine("FROM " + tempTable + " A ");
            strSql.AppendLine("INNER JOIN cteData B ON A.Customer_ID = B.Customer_ID ");
            da.ExecuteNonQuery(strSql.ToString());

        }

        /// <summary>
        /// 取得发生表名
        /// </summary>
        /// <param name="da">数据库连接</param>
        /// <param name="tempCustomerTable"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <returns></returns>
        private string GetHappenAmountTable(DataAccess da, string tempCustomerTable, DateTime BeginDate, DateTime EndDate)
        {
            // The result table name is generated first, passed as @DataTable, and that same name
            // is returned. The helpers above read Customer_ID, ModuleID, Item, Amount, ReceiveType
            // and AccountingType from the table under this name.
            string happenAmountTable = Generic.GetTmpTableName();
            IDataParameter[] parameters = new IDataParameter[5];
            // The parameters are typed, so both dates reach the procedure as DateTime values,
            // while pn_GetCustomerAccount gets its date as a formatted string. @HavePayment is
            // fixed at 1.
            parameters[0] = da.AddParameter("@CustomerTable", DataAccess.DataType.VarChar);
            parameters[0].Value = tempCustomerTable;
            parameters[1] = da.AddParameter("@StartDate", DataAccess.DataType.DateTime);
            parameters[1].Value = BeginDate;
            parameters[2] = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
            parameters[2].Value = EndDate;
            parameters[3] = da.AddParameter("@HavePayment", DataAccess.DataType.Int);
            parameters[3].Value = 1;
            parameters[4] = da.AddParameter("@DataTable", DataAccess.DataType.VarChar);
            parameters[4].Value = happenAmountTable;

            DataAccess.CommandStruct cmd;
            cmd = new DataAccess.CommandStruct();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "pn_GetCustomerHappenAmount";
            cmd.Parameters = parameters;

            da.ExecuteNonQuery(cmd);
            return happenAmountTable;
        }
    }
}
