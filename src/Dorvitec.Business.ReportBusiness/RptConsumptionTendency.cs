/*
 * For each member card, lists spending by the goods' Material, Pattern, Category and Range and the
 * sold Color, with each group's share of the card's total. Calculate first runs InitData, which
 * opens one connection and resolves the permitted-card table and the date, lost-card and
 * Customer_ID options. pssOpenData then copies the selected cards into tbVipFilter and sums
 * quantities and amounts per card, goods and colour from the Check and CheckL tables. It also
 * builds per-card totals and joins everything in the final query. The steps share the connection,
 * StringBuilder and option fields, so they depend on that order.
 */
using System;
using System.Data;
using System.Text;

using Dorvitec.DB;
using Torvoza.Core;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 客户消费走势
    /// </summary>
    public class RptConsumptionTendency
    {
        /// <summary>
        /// Shared SQL buffer; each statement clears it first so no earlier text is sent again.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private DataSet _DsCondition = null;
        private string _UserNo = null;

        public System.Data.DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        private DataAccess da;
        /// <summary>
        /// 中间临时表：会员过滤
        /// </summary>
        private string dtCustomerVipFilter = "";

        OutItemHelper outItemHelper;
        private string EndDate = null;
        private string BeginDate = null;
        /// <summary>
        /// Temp table with the CustomerVIP rows of the selected cards; GetVipFilter fills it,
        /// GetVIPCheck uses it to limit sales and GetResult uses it as the driving table.
        /// </summary>
        private string tbVipFilter;
        /// <summary>
        /// Set only when the OtherFilter row IncludeLoseCard has Data exactly "1"; any other value
        /// or a missing row keeps expired cards out.
        /// </summary>
        private bool IncludeLoseCard = false;

        /// <summary>
        /// Read once when the object is created, not on each Calculate; GetVIPCheck passes it to
        /// SizeField to build the quantity and amount expressions.
        /// </summary>
        private int intSizeCount = Generic.GetMaxSizeCount();
        private string Customer_ID = null;

        #region private

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            //会员过滤表
            if (_DsCondition.Tables.Contains("CustomerVipFilter"))
            {
                dtCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVipFilter"], _UserNo);
            }
            else
            {
                dtCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }

            //其他参数条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtTemp = _DsCondition.Tables["OtherFilter"];
                System.Data.DataRow[] drSearch;
                drSearch = dtTemp.Select("ID = 'DateEnd'");
                if (drSearch.Length != 0)
                {
                    EndDate = drSearch[0]["Data"].ToString().Replace("'", "''");
                }
                drSearch = dtTemp.Select("ID = 'DateBegin'");
                if (drSearch.Length != 0)
                {
                    BeginDate = drSearch[0]["Data"].ToString().Replace("'", "''");
                }
                drSearch = dtTemp.Select("ID = 'IncludeLoseCard'");
                if (drSearch.Length != 0)
                {
                    if (drSearch[0]["Data"].ToString() == "1")
                        IncludeLoseCard = true;
                }
                drSearch = dtTemp.Select("ID = 'Customer_ID'");
                if (drSearch.Length != 0)
                {
                    Customer_ID = drSearch[0]["Data"].ToString();
                }
            }
            //会员过滤处理
            if (!string.IsNullOrEmpty(Customer_ID))
            {
                string strTemp = Generic.GetTmpTableName();
                string strVipUseGroup = ConvertService.ConvertToString(Generic.GetScaleData(da, "Customer", "Customer_ID", Customer_ID, "VipUseGroup"));

                sb.Length = 0;
                sb.AppendLine(" SELECT Vip ");
                sb.AppendLine(" INTO [" + strTemp + "]");
                sb.AppendLine(" FROM CustomerVip A");
                sb.AppendLine(" WHERE Customer_ID = '" + Customer_ID.Replace("'", "''") + "'");
                // If no VipUseGroup value comes back, the ?? keeps Replace from being called on
                // null.
                sb.AppendLine("    OR EXISTS( SELECT 1 FROM Customer WHERE Customer_ID = A.Customer_ID AND VipUseGroup = '" + (strVipUseGroup ?? "").Replace("'", "''") + "')");
                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                sb.AppendLine("DELETE FROM  [" + dtCustomerVipFilter + "]");
                sb.AppendLine("WHERE NOT EXISTS( SELECT 1 FROM [" + strTemp + "] A WHERE A.VIP = ID)");
                da.ExecuteNonQuery(sb.ToString());
            }
            //输出项
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }


        /// <summary>
        /// 执行查询
        /// </summary>
        public DataSet Calculate()
        {
            // InitData sets the connection, filters and options that pssOpenData needs; the
            // finally block disposes the connection even when a step throws.
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                if (da != null && da.Connection != null) da.Connection.Dispose();
            }
        }

        /// <summary>
        /// 消费走势分析
        /// </summary>
        /// <returns></returns>

        private System.Data.DataSet pssOpenData()
        {
            sb = new StringBuilder();
            // Kept in a field because GetVIPCheck and GetResult both read this table after
            // GetVipFilter creates it.
            tbVipFilter = Generic.GetTmpTableName();

            //会员销售中间表
            string tbVipCheck = Generic.GetTmpTableName();
            string tbVipCheckTotal = Generic.GetTmpTableName();

            // GetVipFilter creates tbVipFilter, GetVIPCheck reads it and creates both sales
            // tables, and GetResult joins all three, so this order is required.
            GetVipFilter();
            GetVIPCheck(tbVipCheck, tbVipCheckTotal);
            
            System.Data.DataSet dsResult = GetResult(tbVipCheck, tbVipCheckTotal);

            dsResult.AcceptChanges();
            return dsResult;
        }
        /// <summary>
        ///  得到原始卡
        /// </summary>
        private void GetVipFilter()
        {
            
            sb.Length = 0;
            // Copies whole CustomerVIP rows so GetResult can read VIP, Name, BirthDate, VipGrade,
            // Customer_ID and OriginalCustomer from the copy.
            sb.AppendLine("select a.* ");
            sb.AppendLine("into "+tbVipFilter);
            sb.AppendLine("from CustomerVIP a");

            //条件过滤
            sb.AppendLine(" where 1=1 ");
            if (!string.IsNullOrEmpty(dtCustomerVipFilter)) sb.AppendFormat(" and Exists(select 1 from {0} where [ID]=a.VIP) \n", dtCustomerVipFilter);
            // Without IncludeLoseCard only cards whose ExpireDate is later than the server's
            // current time stay; a null ExpireDate fails the comparison and is dropped as well.
            if (!IncludeLoseCard)
            {
                //过滤不包括失效卡
                sb.AppendLine("and a.[ExpireDate]>GETDATE()");
            }

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 会员销售表
        /// </summary>
        private void GetVIPCheck(string tbVipCheck, string tbVipCheckTotal)
        {
            ///创建 会员销售临时表
            string tbTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select a.VIP_Card,b.Goods_No,dc.Color");
            // Quantity and amount come from the size-level CheckDetail rows through expressions
            // that SizeField builds from intSizeCount and the c. alias; colour comes from
            // DictColor by ColorID.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",SUM({0}*b.DiscountPrice) as DiscountAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("into "+tbTemp);
            sb.AppendLine("from [Check] a");
            sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckDetail c on c.CheckGoodsID=b.CheckGoodsID");
            sb.AppendLine("inner join DictColor dc on dc.ColorID=c.ColorID");
            sb.AppendLine("where a.Posted=1");
            // Only sales on cards copied into tbVipFilter count, so the card filter, the expiry
            // rule and any Customer_ID narrowing all carry through; no customer filter is applied
            // here.
            sb.AppendFormat("and Exists(select 1 from {0} where VIP=a.VIP_Card) \n", tbVipFilter); ;

            if (!string.IsNullOrEmpty(BeginDate))
            {
                sb.AppendFormat("and a.CheckDate>='{0}' \n", BeginDate);
            }
            if (!string.IsNullOrEmpty(EndDate))
            {
                sb.AppendFormat("and a.CheckDate<='{0}' \n", EndDate);
            }
            sb.AppendLine("group by a.VIP_Card,b.Goods_No,dc.Color");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // The CheckL rows go into the same temp table, so one card, goods and colour can now
            // have two rows.
            sb.AppendLine("insert into "+tbTemp);
            sb.AppendLine("select a.VIP_Card,b.Goods_No,dc.Color");
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",SUM({0}*b.DiscountPrice) as DiscountAmount \n", SizeField.GetSizeAddField(intSizeCount, "c."));
            sb.AppendLine("from [CheckL] a");
            sb.AppendLine("inner join CheckLGoods b on a.CheckID=b.CheckID");
            sb.AppendLine("inner join CheckLDetail c on c.CheckGoodsID=b.CheckGoodsID");
            sb.AppendLine("inner join DictColor dc on dc.ColorID=c.ColorID");
            sb.AppendLine("where a.Posted=1");
            sb.AppendFormat("and Exists(select 1 from {0} where VIP=a.VIP_Card) \n", tbVipFilter); ;
            if (!string.IsNullOrEmpty(BeginDate))
            {
                sb.AppendFormat("and a.CheckDate>='{0}' \n", BeginDate);
            }
            if (!string.IsNullOrEmpty(EndDate))
            {
                sb.AppendFormat("and a.CheckDate<='{0}' \n", EndDate);
            }
            sb.AppendLine("group by a.VIP_Card,b.Goods_No,dc.Color");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            // Merges the two halves into one row per card, goods and colour; example: 2 red pieces
            // of goods G on card V1 in Check and 1 in CheckL become a single row with Quantity 3.
            sb.AppendLine("select VIP_Card,Goods_No,Color");
            sb.AppendLine(",SUM(Quantity) as Quantity,SUM(DiscountAmount) as DiscountAmount");
            sb.AppendLine("into "+tbVipCheck);
            sb.AppendLine("from "+tbTemp);
            sb.AppendLine("group by VIP_Card,Goods_No,Color");
            da.ExecuteNonQuery(sb.ToString());
            // The scratch table is dropped once its rows are merged into tbVipCheck.
            da.ExecuteNonQuery("p_DropTable " + tbTemp);

            sb.Length = 0;
            // One row per card with its overall quantity and amount; GetResult uses the amount as
            // the denominator of 占比.
            sb.AppendLine("select VIP_Card");
            sb.AppendLine(",SUM(Quantity) as Quantity,SUM(DiscountAmount) as DiscountAmount");
            sb.AppendLine("into " + tbVipCheckTotal);
            sb.AppendLine("from " + tbVipCheck);
            sb.AppendLine("group by VIP_Card");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 结果返回
        /// </summary>
        private System.Data.DataSet GetResult(string tbVipCheck, string tbVipCheckTotal)
        {

            string OutItem = outItemHelper.OutItem;
            // The comma is added because OutItem follows the fixed columns; an empty OutItem stays
            // empty.
            if (OutItem.Length > 0)
            {
                OutItem = "," + OutItem;
            }
            
            sb.Length = 0;
            // DATEDIFF(year) counts year boundaries crossed, not whole years, and +1 adds one
            // more, so someone born in the last days of the previous year shows 2; a null
            // BirthDate gives null.
            sb.AppendLine("select v.VIP as 会员号,v.Name as 姓名, DATEDIFF(year,v.BirthDate,GETDATE())+1 as 年龄,v.VipGrade as 等级");
            sb.AppendLine(OutItem);
            sb.AppendLine(" ,G.Material 面料,G.Pattern 款型,t1.Color 色系 ");
            sb.AppendLine(" ,G.Category 类别,G.[Range] 系列 ");
            sb.AppendLine(" ,SUM(ISNULL(t1.Quantity,0)) AS 数量 ");
            sb.AppendFormat(",cast(SUM(t1.DiscountAmount) as numeric(30,2)) as 生意额 \n");
            // The average price is amount divided by quantity, returned as null when the quantity
            // sum is 0 or null so no division by zero occurs; example: 300 over 3 pieces gives
            // 100.00.
            sb.AppendLine(",case when isnull(SUM(t1.Quantity),0)=0 then null");
            sb.AppendFormat("  else cast(SUM(t1.DiscountAmount)/SUM(t1.Quantity) as numeric(30,2)) end as 平均价 \n");
            // t2 has one row per card, so MAX(t2.DiscountAmount) is just that card's total; the
            // share is the group's amount over it, e.g. 150 of 600 gives 0.25, and null when the
            // total is 0.
            sb.AppendLine(",case when isnull(MAX(t2.DiscountAmount),0)=0 then null");
            sb.AppendFormat("  else cast(SUM(t1.DiscountAmount)/MAX(t2.DiscountAmount) as numeric(30,{0})) end as 占比 \n", 2);

            sb.AppendFormat("from {0} v \n",tbVipFilter);
            // The INNER join drops cards with no sales in the range; every card that remains finds
            // its t2 row, since t2 was summed from this same table. CV and CV2 are not used by the
            // fixed columns, so only caller-supplied text can refer to them.
            sb.AppendFormat("INNER join {0} t1 on t1.VIP_Card=v.VIP \n",tbVipCheck);
            sb.AppendFormat("left join {0} t2 on t2.VIP_Card=v.VIP \n",tbVipCheckTotal);
            sb.AppendLine("left join Goods g on g.Goods_No=t1.Goods_No");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV ON v.CUSTOMER_ID=CV.CUSTOMER_ID");
            sb.AppendLine(" LEFT JOIN CUSTOMER CV2 ON v.OriginalCustomer=CV2.CUSTOMER_ID");
            // Every non-aggregated fixed column must be grouped, BirthDate included for the age
            // expression; the caller's GroupItem loses its leading GROUP BY and is appended to
            // this list.
            sb.AppendLine("group by v.VIP,v.Name ,v.BirthDate,v.VipGrade");
            sb.AppendLine(",G.Material,G.Pattern,t1.Color,G.Category,G.[Range]");
            if ( outItemHelper.GroupItem.Length>0)
            {
                sb.AppendLine("," + outItemHelper.GroupItem.Replace("GROUP BY ", "")); 
            }
            sb.AppendLine("order by v.VIP");
            System.Data.DataSet dsResult = da.ExecuteQueryDataSet(sb.ToString());
            dsResult.Tables[0].TableName = "ReportData";
            return dsResult;
        }
        #endregion
    }
}
