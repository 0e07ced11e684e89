/*
 * Builds a check-order report through a chain of temp tables, where each step stores its table
 * name in a field and the next step reads it. GetCheckOrder selects filtered order lines and
 * stamps each with a status. GetGoodsPrice and GetJoin attach the goods' list unit price,
 * GetCalculate1 derives line amounts, GetBasicData adds customer, goods, salesman and VIP names,
 * and GetResult selects the configured output columns. Calculate runs InitData and these steps in
 * that fixed order on one connection, which it closes in finally. UserNo and DsCondition must be
 * set before Calculate.
 */
using System;
using System.Data;
using System.Text;


using Dorvitec.DB;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptCheckOrder
    {
        /// <summary>
        /// Each tb field names a temp table produced by one step and read by a later one, so the
        /// steps only work in the order Calculate calls them.
        /// </summary>
        private string tbCheckOrder;
        private string tbCalculate1;
        private string tbGoods;
        private string tbJoin;
        private string tbBasicData;
        private string tbResult;
        private string tbGoodsFilter;
        private string tbVipFilter;
        private string tbCustomerFilter;
        private string outItem;
        public string UserNo { get; set; }
        public DataSet DsCondition { get; set; }
        /// <summary>
        /// Replaced by GetOutItem just before the final query is built.
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// One DataAccess per instance, shared by every step.
        /// </summary>
        private DataAccess da = new DataAccess();
        
        public RptCheckOrder()
        {
            
        }
        /// <summary>
        /// The finalizer also closes the connection; Calculate already does so in finally.
        /// </summary>
        ~RptCheckOrder()
        {
            da.Close();
        }
        /// <summary>
        /// Opens the connection and resolves the goods and VIP filter tables. The customer filter
        /// table is resolved later, in GetCustomerWhere.
        /// </summary>
        private void InitData()
        {
            da.Connection = da.NewConnection();
            da.ManualConnection = true;
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            //过滤商品
            if (DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, DsCondition.Tables["GoodsFilter"], UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, UserNo);
            }
            //过滤会员
            if (DsCondition.Tables.Contains("VipFilter"))
            {
                tbVipFilter = Generic.GetCustomerVipFilterByRight(da, DsCondition.Tables["VipFilter"], UserNo);
            }
            else
            {
                tbVipFilter = Generic.GetCustomerVipFilterByRight(da, null, UserNo);
            }
            
        }

        public DataSet Calculate()
        {
            try
            {
                InitData();
                GetCheckOrder();
                GetGoodsPrice();
                GetJoin();
                GetCalculate1();
                GetBasicData();
                return GetResult();
            }
            finally
            {
                da.Close();
            }
        }

        private void GetCheckOrder()
        {
            // GetCustomerWhere also creates and indexes the customer filter table, so it runs
            // before the SQL that references it is executed.
            string customerWhere = GetCustomerWhere();
            string goodsWhere = GetGoodsWhere();
            string vipWhere = GetVipWhere();
            string dateWhere = GetDateWhere();
            string filterWhere = customerWhere + goodsWhere + vipWhere +dateWhere;

            tbCheckOrder = Generic.GetTmpTableName();
            sb.Length = 0;
            // stats starts as an empty varchar(10) placeholder that the update below fills.
            sb.AppendLine("select a.CheckOrderID,b.Goods_No,b.BusiManID, b.UnitPrice,b.DiscountPrice,b.Quantity,a.Cancel,cast('' as varchar(10)) as stats,a.Operator");
            sb.AppendLine("into " + tbCheckOrder);
            sb.AppendLine("from CheckOrder a");
            // Order lines come from a left join, but the goods EXISTS test fails on a null
            // Goods_No, so orders without lines are dropped.
            sb.AppendLine("left join CheckOrderGoods b on a.CheckOrderID=b.CheckOrderID");
            // 1=1 lets every filter fragment begin with "and".
            sb.AppendLine("where 1=1");
            sb.AppendLine("and exists(select 1 from " + tbGoodsFilter + " a1 where b.Goods_No=a1.ID)");
            // Orders whose Vip_Card is null or absent from the VIP filter table are excluded.
            sb.AppendLine("and exists(select 1 from " + tbVipFilter + " v1 where a.Vip_Card=v1.ID)");
            sb.AppendLine(filterWhere);
            da.ExecuteNonQuery(sb.ToString());
            //退补
            sb.Clear();
            // Status rule: Cancel = 1 gives 已取消 (cancelled). Otherwise the order gets 已完成
            // (completed) when some vn_check row references it, and 未完成 (not completed) when none
            // does.
            sb.AppendLine("update a");
            sb.AppendLine(" set a.stats=case a.Cancel when 1 then '已取消' ");
            sb.AppendLine("                           else case when vc.CheckID is not null then '已完成' ");
            sb.AppendLine("                                     else '未完成'");
            sb.AppendLine("                                 end");
            sb.AppendLine("             end");
            sb.AppendLine(" from " + tbCheckOrder + " a");
            sb.AppendLine(" left join vn_check vc on a.CheckOrderid=vc.CheckOrderid");
            da.ExecuteNonQuery(sb.ToString());
            
        }

        private void GetGoodsPrice()
        {
            // One row per goods number, taken from Goods with its list UnitPrice and limited to
            // goods that occur in the filtered orders.
            tbGoods = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select a.Goods_No,a.UnitPrice");
            sb.AppendLine("into " + tbGoods);
            sb.AppendLine("from Goods a");
            sb.AppendLine("where Goods_No in (select distinct Goods_No from " + tbCheckOrder + ")");
            da.ExecuteNonQuery(sb.ToString());
        }

        private void GetJoin()
        {
            tbJoin = Generic.GetTmpTableName();
            sb.Length = 0;
            // GoodsUnitPrice is the Goods list price, distinct from the order line's UnitPrice; it
            // is null when the goods has no Goods row.
            sb.AppendLine("select a.*,b.UnitPrice GoodsUnitPrice");
            sb.AppendLine("into " + tbJoin);
            sb.AppendLine("from " + tbCheckOrder + " a");
            sb.AppendLine("left join " + tbGoods + " b");
            sb.AppendLine("on a.Goods_No=b.Goods_No");
            da.ExecuteNonQuery(sb.ToString());
        }

        private void GetCalculate1()
        {
            tbCalculate1 = Generic.GetTmpTableName();
            sb.Length = 0;
            // Example: GoodsUnitPrice 100, UnitPrice 90, DiscountPrice 80 and Quantity 3 give 300,
            // 270 and 240. Any null operand yields null.
            sb.AppendLine("select a.*,(a.GoodsUnitPrice*a.Quantity) GoodsUnitAmount,(a.UnitPrice*a.Quantity) UnitAmount,(a.DiscountPrice*a.Quantity) DiscountAmount");
            sb.AppendLine("into " + tbCalculate1);
            sb.AppendLine("from " + tbJoin + " a");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 所有单据
        /// </summary>
        private void GetBasicData()
        {
            tbBasicData = Generic.GetTmpTableName();
            sb.Length = 0;
            // BusiManID is exposed again as BuisnessManId. These column names are what the OutItem
            // settings can refer to.
            sb.AppendLine("select a.*,b.Customer_Id,cst.Abbrev,b.CheckOrderDate,gs.Goods_Name,");
            sb.AppendLine("a.BusiManID as BuisnessManId,BsMan.[name] BuisnessManName,b.Vip_Card,vip.[name] VipName,c.CheckID");
            sb.AppendLine("into " + tbBasicData);
            sb.AppendLine("from " + tbCalculate1 + " a");
            sb.AppendLine("left join CheckOrder b on a.CheckOrderID=b.CheckOrderID");
            // An order matched by more than one vn_check row yields one row per match.
            sb.AppendLine("left join vn_check c on b.CheckOrderId=c.CheckOrderId");
            sb.AppendLine("left join Customer cst on b.Customer_Id=cst.Customer_Id");
            sb.AppendLine("left join Goods gs on a.Goods_No=gs.Goods_No");
            sb.AppendLine("left join BuisnessMan BsMan on a.BusiManID=BsMan.BuisnessManID");
            sb.AppendLine("left join CustomerVip vip on b.Vip_Card=vip.Vip");

            da.ExecuteNonQuery(sb.ToString());
        }

        private DataSet GetResult()
        {
            tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            // GetOutItem must run before GroupItem and OrderItem are read below.
            GetOutItem();
            sb.AppendLine("select " + outItem);
            sb.AppendLine("from " + tbBasicData + " a");
            sb.AppendLine("left join Goods g on a.Goods_No=g.Goods_No");
            sb.AppendLine("left join CustomerVip vip on a.Vip_Card=vip.Vip");
            // pay is null for orders not yet checked out. Several payments per check repeat the
            // row unless GroupItem aggregates.
            sb.AppendLine("left join checkpay pay on pay.CheckId=a.CheckId");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            DataSet ds = da.ExecuteQueryDataSet(sb.ToString());
            // Callers look the result up by the name RptCheckOrder.
            ds.Tables[0].TableName = "RptCheckOrder";
            return ds;
        }
        
        /// <summary>
        /// Has a side effect: sets tbCustomerFilter and indexes its ID column before returning the
        /// EXISTS fragment on a.Customer_Id.
        /// </summary>
        private string GetCustomerWhere()
        {
            string where = "";
            if (DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, DsCondition.Tables["CustomerFilter"], UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, UserNo);
            }
            da.ExecuteNonQuery(string.Format(
                "CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]",
                tbCustomerFilter));
            where = "and exists(select 1 from " + tbCustomerFilter + "  where ID=a.Customer_Id)"; 
            return where;
        }
        private string GetGoodsWhere()
        {
            string where = "";
            if (DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] drs = DsCondition.Tables["OtherFilter"].Select("ID='Goods_No'");
                // Exact match on the first Goods_No row, with quotes doubled, so O'Neil becomes
                // O''Neil.
                if (drs.Length != 0)
                {
                    where =string.Format("and b.Goods_No='{0}'\n",drs[0]["Data"].ToString().Replace("'", "''"));
                }
               
            }
            return where;
        }
        private string GetVipWhere()
        {
            string where = "";
            if (DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] drs = DsCondition.Tables["OtherFilter"].Select("ID='Vip_Card'");
                // Exact match on the order's VIP card; the fragment is empty when no Vip_Card row
                // exists.
                if (drs.Length != 0)
                {
                    where = string.Format("and a.Vip_Card='{0}'\n", drs[0]["Data"].ToString().Replace("'", "''"));
                }
               
            }
            return where;
        }
        private string GetDateWhere()
        {
            string where = "";
            if (DsCondition.Tables.Contains("OtherFilter"))
            {
                // Both bounds are optional and inclusive, and they are concatenated. With only
                // DateEnd present, the fragment is just the upper bound.
                DataRow[] drs = DsCondition.Tables["OtherFilter"].Select("ID='DateBegin'");
                DataRow[] drsEnd = DsCondition.Tables["OtherFilter"].Select("ID='DateEnd'");
                if (drs.Length != 0)
                {
                    where = string.Format("and a.CheckOrderDate>='{0}'\n", drs[0]["Data"].ToString().Replace("'", "''"));
                }
                if (drsEnd.Length != 0)
                {
                    where += string.Format("and a.CheckOrderDate<='{0}'\n", drsEnd[0]["Data"].ToString().Replace("'", "''"));
                }
            }
            return where;
        }
        private void GetOutItem()
        {
            // Reads OutItem unconditionally, so DsCondition must carry that table.
            outItemHelper= Generic.GetOutItem(DsCondition.Tables["OutItem"]);
            outItem = outItemHelper.OutItem;
        }
    }
}
