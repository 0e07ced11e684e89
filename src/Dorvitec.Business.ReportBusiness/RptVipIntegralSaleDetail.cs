/*
 * Lists, bill by bill, the points movements of permitted members in a date range. Each check bill
 * (核销单) appears with its goods amount and earned points, and a separate 核销单 row holds any offset
 * points as a negative value. Points top-ups, points exchanges (shown as negative) and retail
 * orders each appear as their own rows. InitData opens a connection that stays open, gets the
 * permitted-member table from Generic.GetCustomerVipFilterByRight, and reads the date bounds and
 * output items, so DsCondition must be set before Calculate. Calculate creates an empty work
 * table, appends each source through INSERT ... SELECT, and then selects the requested columns
 * into a result table that Generic.BuildPageDataTable turns into the returned DataSet.
 */
using System;
using Dorvitec.DB;
using System.Data;
using System.Text;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 会员积分销售明细表
    /// </summary>
    public class RptVipIntegralSaleDetail
    {
        /// <summary>
        /// Every statement in Calculate goes through this one connection, which InitAccess opens
        /// and keeps open.
        /// </summary>
        private DataAccess da;
        /// <summary>
        /// 查询结果表
        /// </summary>
        private string resultTable;
        /// <summary>
        /// 会员表
        /// </summary>
        private string customerVipTable;

        /// <summary>
        /// Replaced in InitData by the helper built from the OutItem table.
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// Bounds shared by all five source queries; InitData sets them to 1900-01-01 and
        /// 2900-01-01 unless OtherFilter supplies values.
        /// </summary>
        private DateTime beginDate;
        private DateTime endDate;

        private System.Data.DataSet _DsCondition;
        private string _UserNo;

        public System.Data.DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }

        #region 初始化数据
        
        /// <summary>
        /// 是否手动连接
        /// </summary>
        private void InitAccess()
        {
            // ManualConnection is set before the connection is assigned and opened, so it stays
            // open for all later statements.
            da = new DataAccess();
            //初始化手动连接数据库
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();

        }
        /// <summary>
        /// 处理条件
        /// </summary>
        private void InitData()
        {
            InitAccess();
            StringBuilder sb = new StringBuilder();
            // 会员权限
            if (_DsCondition.Tables.Contains("CustomerVip"))
            {
                // Later queries join the returned table by its ID column against each source's
                // member card or Vip.
                customerVipTable=Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVip"],_UserNo);
            }
            else
            {
                // With no CustomerVip table in the DataSet, null is passed in its place together
                // with the user number.
                customerVipTable = Generic.GetCustomerVipFilterByRight(da, null,_UserNo);
            }

            #region 时间范围
            Object objData;

            beginDate = new DateTime(1900, 1, 1);
            endDate = new DateTime(2900, 1, 1);
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
                // A bound replaces its default only when the lookup returns true and the value is
                // not null; Convert.ToDateTime throws on a value it cannot read as a date.
                if (Generic.GetDataTableValue(dtOtherFilter, "BillDateBegin", out objData))
                {
                    if (objData != null)
                        beginDate = Convert.ToDateTime(objData);
                }
                if (Generic.GetDataTableValue(dtOtherFilter, "BillDateEnd", out objData))
                {
                    if (objData != null)
                        endDate = Convert.ToDateTime(objData);
                }
            }
            #endregion

            // Read without checking that an OutItem table exists.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        #endregion

        #region 计算

        /// <summary>
        /// 计算
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {

            InitData();

            //计算会员消费
            StringBuilder sb = new StringBuilder();

            //插入会员信息，初始会员消费
            string strOutItem = this.outItemHelper.OutItem;
            string strData = Generic.GetTmpTableName();
            sb.Length = 0;
            // SELECT TOP 0 ... INTO creates the table with Vip's column type and these cast types
            // but no rows; later inserts must fit widths such as BillID VARCHAR(20) and
            // Customer_ID CHAR(15).
            sb.AppendLine(" SELECT TOP 0 A.Vip");
            sb.AppendLine("        ,CAST('' AS VARCHAR(20)) AS BillType");
            sb.AppendLine("        ,CAST('' AS VARCHAR(20)) AS BillID");
            sb.AppendLine("        ,CAST('' AS VARCHAR(30)) AS Manual_ID");
            sb.AppendLine("        ,CAST('' AS CHAR(15)) AS Customer_ID");
            sb.AppendLine("        ,CAST(0 AS NUMERIC(16,4)) AS Amount");
            sb.AppendLine("        ,CAST(0 AS NUMERIC(16,4)) AS Integral");
            sb.AppendLine(string.Format(" INTO {0}", strData));
            sb.AppendLine(" FROM CustomerVip A ");
            da.ExecuteNonQuery(sb.ToString());

            //核销单积分
            sb.Length = 0;
            sb.AppendLine(string.Format(" INSERT INTO {0}(Vip,BillType,BillID,Manual_ID,Customer_ID,Amount,Integral)", strData));
            // One row per check bill: Amount sums Quantity times DiscountPrice over its goods
            // lines, e.g. 2 × 15.5 + 1 × 9 gives 40, while IntegralAmount is grouped on rather
            // than summed, so the bill's points are counted once.
            sb.AppendLine(" SELECT A.Vip_Card,'核销单',A.CheckID,A.Manual_ID,A.Customer_ID, SUM(B.Quantity * B.DiscountPrice),A.IntegralAmount");
            sb.AppendLine(" FROM [vn_Check] A ");
            sb.AppendLine(" INNER JOIN [vn_CheckGoods] B ON A.CheckID = B.CheckID");
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(string.Format(" AND EXISTS(SELECT * FROM [{0}] Z WHERE A.Vip_Card = Z.ID)", customerVipTable));
            // The DateTime is formatted by string.Format in the current culture and compared with
            // CheckDate as quoted text; both bounds are inclusive.
            sb.AppendLine(string.Format(" AND A.CheckDate >= '{0}'", this.beginDate));
            sb.AppendLine(string.Format(" AND A.CheckDate <= '{0}'", this.endDate));
            sb.AppendLine(" GROUP BY A.CheckID,A.Manual_ID,A.Customer_ID,A.IntegralAmount,A.[Vip_Card]");
            da.ExecuteNonQuery(sb.ToString());

            //积分增减单
            sb.Length = 0;
            sb.AppendLine(string.Format(" INSERT INTO {0}(Vip,BillType,BillID,Manual_ID,Customer_ID,Amount,Integral)", strData));
            // Top-ups carry no amount or customer. Grouping on every selected column merges rows
            // that agree on Vip, bill ID, Manual_ID and Integral.
            sb.AppendLine(" SELECT A.Vip,'积分充值单',A.VipAddIntegralID,A.Manual_ID,'', 0,A.Integral");
            sb.AppendLine(" FROM [VipAddIntegral] A ");
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(string.Format(" AND EXISTS(SELECT * FROM [{0}] Z WHERE A.Vip = Z.ID)", customerVipTable));
            sb.AppendLine(string.Format(" AND A.VipAddIntegral_Date >= '{0}'", this.beginDate));
            sb.AppendLine(string.Format(" AND A.VipAddIntegral_Date <= '{0}'", this.endDate));
            sb.AppendLine(" GROUP BY A.Vip,A.VipAddIntegralID,A.Manual_ID,A.Integral");
            da.ExecuteNonQuery(sb.ToString());

            //积分兑换
            sb.Length = 0;
            sb.AppendLine(string.Format(" INSERT INTO {0}(Vip,BillType,BillID,Manual_ID,Customer_ID,Amount,Integral)", strData));
            // Exchanged points are negated so that spending shows as a negative movement; with no
            // GROUP BY, every exchange row is kept.
            sb.AppendLine(" SELECT A.Vip,'积分换购',A.TokenCoilID,'','', 0,-A.Amount");
            sb.AppendLine(" FROM [VipIntegralExchange] A ");
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(string.Format(" AND EXISTS(SELECT * FROM [{0}] Z WHERE A.Vip = Z.ID)", customerVipTable));
            sb.AppendLine(string.Format(" AND A.ExChangeDate >= '{0}'", this.beginDate));
            sb.AppendLine(string.Format(" AND A.ExChangeDate <= '{0}'", this.endDate));
            da.ExecuteNonQuery(sb.ToString());

            //抵消积分
            sb.Length = 0;
            sb.AppendLine(string.Format(" INSERT INTO {0}(Vip,BillType,BillID,Manual_ID,Customer_ID,Amount,Integral)", strData));
            // Offsets reuse the label 核销单 and the check's IDs, so a check with an offset shows one
            // positive earned row and one negative offset row. Because B.Integral is in the GROUP
            // BY, two equal offsets on one check merge into one row.
            sb.AppendLine(" SELECT A.Vip_Card,'核销单',A.CheckID,A.Manual_ID,A.Customer_ID, 0,-B.Integral");
            sb.AppendLine(" FROM [vn_Check] A ");
            sb.AppendLine(" INNER JOIN [CheckCounteractIntegral] B ON A.CheckID = B.CheckID");
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(string.Format(" AND EXISTS(SELECT * FROM [{0}] Z WHERE A.Vip_Card = Z.ID)", customerVipTable));
            sb.AppendLine(string.Format(" AND A.CheckDate >= '{0}'", this.beginDate));
            sb.AppendLine(string.Format(" AND A.CheckDate <= '{0}'", this.endDate));
            sb.AppendLine(" GROUP BY A.CheckID,A.Manual_ID,A.Customer_ID,B.Integral,A.[Vip_Card]");
            da.ExecuteNonQuery(sb.ToString());

            //零售订单
            sb.Length = 0;
            sb.AppendLine(string.Format(" INSERT INTO {0}(Vip,BillType,BillID,Manual_ID,Customer_ID,Amount,Integral)", strData));
            // For retail orders the member comes from the order's integral rows and the customer
            // from KS2_Customer, and points are summed per member per order.
            sb.AppendLine(" SELECT b.Vip,'零售订单',A.RetailOrderID,A.Manual_ID,c.Customer_ID, 0,SUM(b.Integral) ");
            sb.AppendLine(" FROM KS2_RetailOrder A ");
            sb.AppendLine(" INNER JOIN KS2_Customer c on A.KSCustomer_ID=c.KSCustomer_ID ");
            sb.AppendLine(" INNER JOIN KS2_RetailOrderIntegral b on b.RetailOrderID=a.RetailOrderID ");
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(string.Format(" AND EXISTS(SELECT * FROM [{0}] Z WHERE b.Vip = Z.ID)", customerVipTable));
            sb.AppendLine(string.Format(" AND A.RetailOrderDate >= '{0}'", this.beginDate));
            sb.AppendLine(string.Format(" AND A.RetailOrderDate <= '{0}'", this.endDate));
            sb.AppendLine(" GROUP BY b.Vip,A.RetailOrderID,a.Manual_ID,c.Customer_ID");
            da.ExecuteNonQuery(sb.ToString());


            // The final table that is handed to BuildPageDataTable.
            resultTable = Generic.GetTmpTableName();
            //插入数据
            sb.Length = 0;
            // The OutItem list may use alias A for the work table and B for CustomerVip; the inner
            // join drops any movement whose member is not in CustomerVip.
            sb.AppendLine(string.Format(" SELECT {0}", strOutItem));
            sb.AppendLine(string.Format(" INTO {0}", resultTable));
            sb.AppendLine(string.Format(" FROM {0} A ", strData));
            sb.AppendLine(" INNER JOIN CustomerVip B ON A.Vip = B.Vip ");
            da.ExecuteNonQuery(sb.ToString());
            DataSet dsResult = Generic.BuildPageDataTable(da, resultTable);

            return dsResult;
        }
        #endregion
    }
}
