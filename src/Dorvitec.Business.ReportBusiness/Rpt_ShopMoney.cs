/*
 * Builds a money report of posted sales checks and VIP top-up records through a chain of SQL
 * statements run on one connection. Calculate calls InitData, which opens the connection and reads
 * the customer, date, retail-order and output-item conditions. GetBillData then fills a temp table
 * with one row per check and discount price and adds one filled column per sales payment method.
 * It then appends the top-up rows with their own per-payment columns and tags rows with promotion
 * descriptions. GetResultData groups that table by the chosen output items into a second temp
 * table and pages it. The SQL fragments PaymentString, AddPaymentString and AddPaymentSum are
 * built in GetBillData and read in GetResultData, so that call order must hold.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace Dorvitec.Business.ReportBusiness
{
    public class Rpt_ShopMoney
    {
        #region 变量定义
        /// <summary>
        /// One builder shared by every query step; each step empties it with Length = 0 or Clear
        /// before building its statement.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Condition tables read by InitData: CustomerFilter (optional), OtherFilter (optional
        /// key/value rows with ID and Data columns) and OutItem. It must be set before Calculate,
        /// because InitData reads its Tables without a null check.
        /// </summary>
        private DataSet _DsCondition;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// Passed to GetCustomerFilterByRight so that the customer list is limited by this user's
        /// rights.
        /// </summary>
        private string _UserNo;

        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// Holds the name of a temp table of customer IDs, not a DataTable; every WHERE clause
        /// below tests EXISTS against its ID column.
        /// </summary>
        private string dtCustomerFilter = "";
        /// <summary>
        /// Name of the temp table that GetBillData creates with SELECT INTO and that GetResultData
        /// reads.
        /// </summary>
        private string tbBillData = "";
        /// <summary>
        /// True only when the OtherFilter row "retailorder" has Data "1"; it switches GetBillData
        /// between the two check-selection rules.
        /// </summary>
        private bool _retailOrderCheck = false;
        /// <summary>
        /// DateBegin and DateEnd stay DateTime.MinValue unless OtherFilter supplies a non-empty
        /// value; MinValue means that bound is left out of the SQL.
        /// </summary>
        private DateTime DateBegin;
        private DateTime DateEnd;
        #endregion
        #region 构造函数
        // 变量 声明为 内存中的 临时表 用以存放 需要在 下面过程中使用到的数据
        // tbBillData 单据的数据
        // dtCustomerFilter 客户资料的ID，用于筛选需要的客户资料，这个参数 需要 Generic 模块里 GetCustomerFilterByRight 方法来获得


        int intSizeCount = Generic.GetMaxSizeCount();
        /// <summary>
        /// Every statement in InitData, GetBillData and GetResultData runs through this one
        /// instance; Calculate disposes its connection at the end.
        /// </summary>
        Dorvitec.DB.DataAccess da;
        /// <summary>
        /// Supplies the OutItem, GroupItem and OrderItem SQL fragments that GetResultData splices
        /// into the final SELECT.
        /// </summary>
        OutItemHelper outItemHelper; // 输出项变量
        //初始化 数据
        private void InitData()
        {

            // 首先 生成一个 da（Dorvitec.DB.DataAccess） 数据库访问引擎的变量

            da = new Dorvitec.DB.DataAccess();

            da.ManualConnection = true; //  使用手动连接，就是说 底下的 判断是否为打开 动作要在手动执行

            // 取得 da.Connection 数据库连接
            // 然后 判断 是否为 打开，如果为否，则打开该连接

            da.Connection = da.NewConnection();
            // A new connection may come back closed, so it is opened here; nothing below reopens
            // it.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //客户按照业务员的客户权限 筛选过滤
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // Returns the name of the filter temp table; the CustomerFilter table is optional.
                dtCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                // Null is passed when no CustomerFilter table is supplied, leaving the selection
                // to GetCustomerFilterByRight and the user's rights.
                dtCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // 增加客户表 临时表的索引, 提高业务效率
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}]" +
                                             "(ID ASC) ON [PRIMARY]", dtCustomerFilter));
            //筛选项初始化 查询的初始日期 和结束日期

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                // Each OtherFilter row names an option in ID and carries its value in Data.
                DataTable dt = _DsCondition.Tables["OtherFilter"];
                // Only the first matching row is used.
                DataRow[] drs = dt.Select("ID = 'DateBegin'");

                if (drs.Length > 0)
                {
                    // An empty Data leaves DateBegin at MinValue; non-date text makes
                    // Convert.ToDateTime throw, which ends Calculate.
                    if (drs[0]["Data"].ToString() != string.Empty)
                        DateBegin = Convert.ToDateTime(drs[0]["Data"]);
                }
                // Same lookup for the end date, read into DateEnd.
                drs = dt.Select("ID = 'DateEnd'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString() != string.Empty)
                        DateEnd = Convert.ToDateTime(drs[0]["Data"]);
                }
            }

            // Separate pass for the retail-order flag; the ID match ignores case, and if several
            // rows match, the last one wins.
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                foreach (DataRow row in _DsCondition.Tables["OtherFilter"].Rows)
                {
                    if (row["ID"].ToString().ToLower() == "retailorder")
                    {
                        // Any Data other than exactly "1" gives false.
                        _retailOrderCheck = row["Data"].ToString() == "1" ? true : false;
                    }
                }
            }

            // 输出项初始化 outItemHelper 这个是什么项 可以 自己看
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        #endregion

        #region 数据计算和结果输出

        // 计算
        public DataSet Calculate()
        {
            // InitData sits inside the try so that a connection opened before a later failure is
            // still disposed.
            try
            {
                // 该 Class 需要的 变量初始化
                InitData();
                // 开始打开数据
                return pssOpenData();
            }
            finally
            {
                // The null checks cover a failure before da or its connection was assigned.
                if (da != null && da.Connection != null)
                    da.Connection.Dispose();
            }
        }

        // 打开数据
        private DataSet pssOpenData()
        {
            // A fresh builder for each run.
            sb = new StringBuilder();
            // Must run before GetResultData: it creates tbBillData and fills the payment SQL
            // fragments that the final SELECT uses.
            GetBillData();
            DataSet ds = GetResultData();
            // Marks all returned rows as unchanged.
            ds.AcceptChanges();
            return ds;
        }
        /// <summary>
        /// Comma-led SUM list over the sales payment columns plus the 合计 total. With one payment ID
        /// P1 named Card, it becomes ",SUM([销售资金$P1-Card]) [销售资金$P1-Card], SUM(TotalPayMoney) As
        /// 合计".
        /// </summary>
        string PaymentString = "";
        /// <summary>
        /// Same kind of list for the top-up payment columns, with each SUM wrapped in
        /// isnull(...,0).
        /// </summary>
        string AddPaymentString = "";
        /// <summary>
        /// A single expression that adds up every top-up column. It feeds the 增提资金$合计 and 总计
        /// columns.
        /// </summary>
        string AddPaymentSum= "";
        // 取得单据资料
        private void GetBillData()
        {
            // 生成一个 随机 的 数据表格名称
            tbBillData = Generic.GetTmpTableName();

            sb.Length = 0;
            // 生成 select 语句

            sb.AppendLine("SELECT '销售' as ordertype,  A.Manual_ID,A.CheckID,A.MachineID,A.Customer_ID,CONVERT(CHAR(10),A.CheckDate,120) CheckDate,A.Operator,A.PostUser");
            // Line amounts are price times quantity, summed per group row.
            sb.AppendLine(",SUM(B.DiscountPrice*B.Quantity) AS DiscountAmount, SUM(B.Quantity) As Quantity");
            // TotalPayMoney starts as NULL and is accumulated by the payment loop below.
            sb.AppendLine(",SUM(p.CostPrice*B.Quantity) AS CostAmount,CAST(NULL AS NUMERIC(24,2)) TotalPayMoney ");
            // Goods and vPlan are left-joined, so a goods number missing there gives NULL
            // products, which SUM skips.
            sb.AppendLine(",SUM(g.UnitPrice*B.Quantity) AS UnitAmount,a.VIP_Card");
            sb.AppendLine(",SUM(p.MaterialPrice*B.Quantity) AS MaterialAmount,SUM(p.MachiningPrice*B.Quantity) AS MachiningAmount ");
            //20171106 新增平台、类型输出
            sb.AppendLine("     ,a.RetailOrderID,kpf.PlatformName,");
            sb.AppendLine("     kro.EOrderID,kro.SaleTypeID OnlineSaleTypeID");
            // SPromoType is an empty placeholder that the cteData update at the end fills.
            // Grouping by B.DiscountPrice means one check can produce several rows.
            sb.AppendLine("  ,CAST('' AS VARCHAR(2000)) AS SPromoType,B.DiscountPrice ");
            //20200106 新增是否零售调价金额
            sb.AppendLine(",SUM(B.Pre_DiscountPrice * B.Quantity) AS Pre_DiscountPriceAmout");
            // SELECT INTO creates tbBillData with exactly these columns; later ALTERs add the ID
            // and payment columns.
            sb.AppendLine(" INTO " + tbBillData);
            sb.AppendLine(" FROM [vn_Check] A INNER JOIN vn_CheckGoods B ON A.CheckID = B.CheckID");
            sb.AppendLine("     LEFT JOIN KS2_RetailOrder kro ON a.RetailOrderID=kro.RetailOrderID");
            sb.AppendLine("     LEFT JOIN KS2_Platform kpf ON kro.PlatformID=kpf.ID");
            sb.AppendLine(" LEFT JOIN vPlan P ON B.Goods_No=P.Goods_No");
            sb.AppendLine(" LEFT JOIN Goods g ON B.Goods_No=g.Goods_No");

            // 筛选项 Where 语句 
            sb.AppendLine(" WHERE A.Posted=1  ");
            //新增客户权限
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Customer_ID) \n", dtCustomerFilter);

            // The dates are written as yyyy-MM-dd text, so only the day part of DateBegin and
            // DateEnd is used.
            if (DateBegin != DateTime.MinValue)
                sb.AppendFormat(" AND A.CheckDate >='{0}' ", DateBegin.ToString("yyyy-MM-dd"));
            if (DateEnd != DateTime.MinValue)
                sb.AppendFormat(" AND A.CheckDate <='{0}'", DateEnd.ToString("yyyy-MM-dd"));
            
            // Retail-order mode keeps only checks linked to a retail order whose sale type is not
            // 1 or 2; a NULL sale type counts as 0 and is kept.
            if (_retailOrderCheck)
            {
                sb.AppendLine(" AND (A.RetailOrderID <> '' AND A.RetailOrderID IS NOT NULL AND ISNULL(kro.SaleTypeID,0) NOT IN (1,2))");
            }
            else
            {
                //零售、线上中的 退货销售单可以计入原单的会员
                sb.AppendLine(" AND ( (A.RetailOrderID = '' OR A.RetailOrderID IS NULL)");
                // Otherwise the report keeps checks with no retail order, plus return lines
                // (Status 退货) of checks whose retail order has sale type 1 or 2.
                sb.AppendLine("     OR ( B.Status = '退货'\r\n" +
                              "                                    AND EXISTS(SELECT 1 FROM KS2_RetailOrder \r\n" +
                              "                                        WHERE RetailOrderID=A.RetailOrderID AND ISNULL(SaleTypeID,0) IN (1,2)\r\n" +
                              "                                       ) )\r\n" +
                              "                        )");
            }
            // These columns must match the non-aggregated SELECT columns, so a column added to the
            // SELECT has to be added here too.
            sb.AppendLine(" GROUP BY A.Manual_ID,A.CheckID,A.MachineID,A.Customer_ID,A.CheckDate,A.Operator,A.PostUser,a.VIP_Card  ");
            sb.AppendLine("     ,a.RetailOrderID,kpf.PlatformName,");
            sb.AppendLine("     kro.EOrderID,kro.SaleTypeID,B.DiscountPrice");

            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            //20171210 把备注名字一起描出来
            sb.AppendLine("SELECT DISTINCT RTRIM(LTRIM(ISNULL(A.PaymentID,''))) PaymentID, RTRIM(LTRIM(ISNULL(B.PaymentName,''))) PaymentName");
            // Distinct payment methods used by the selected checks; the inner join to
            // Retailpayment drops payment IDs with no matching row there.
            sb.AppendFormat(" FROM CheckPay A INNER JOIN {0} ttt ON A.CheckID=ttt.CheckID ", tbBillData);
            sb.AppendLine(" INNER JOIN Retailpayment B ON A.PaymentID = B.PaymentID");
            DataTable dtPayment = da.ExecuteQueryDataTable(sb.ToString());
            // 根据上面算出来的数据 重新计算资金
            da.ExecuteNonQuery("ALTER Table " + tbBillData + " ADD ID  INT IDENTITY (1, 1) ");
            // For each payment method, this adds a column, fills it and extends PaymentString. No
            // rows means no payment columns, and only 合计 is added.
            foreach (DataRow row in dtPayment.Rows)
            {
                // The column name is 销售资金$ plus ID and name, for example [销售资金$P1-Card].
                da.ExecuteNonQuery("ALTER TABLE " + tbBillData + " ADD [销售资金$" + row[0]?.ToString() + "-" + row[1]?.ToString() +
                                   "] NUMERIC(24,2) NULL");

                sb.Length = 0;
                // The paid amount is PayMoney minus Balance, with NULL counted as 0. For example,
                // PayMoney 100 and Balance 20 store 80 and add 80 to TotalPayMoney.
                sb.AppendLine("UPDATE A SET A.[销售资金$" + row[0]?.ToString() + "-" + row[1]?.ToString() + "] = ISNULL(B.PayMoney,0) - ISNULL(B.Balance,0)");
                sb.AppendLine(",A.TotalPayMoney = ISNULL(A.TotalPayMoney,0) + ISNULL(B.PayMoney,0) - ISNULL(B.Balance,0) ");
                sb.AppendFormat(" FROM {0} A", tbBillData);
                // Quotes in the payment ID are doubled inside the SQL literal.
                sb.AppendFormat(" INNER JOIN CheckPay B ON A.CheckID=B.CheckID AND ISNULL(B.PaymentID,'')='{0}'", row[0]?.ToString().Replace("'", "''"));
                // The payment is written only on the row with the highest ID for each check. If
                // check C1 has rows 3 and 4, only row 4 gets it, so a check split over several
                // rows is not counted twice.
                sb.AppendLine(string.Format(
     "INNER JOIN ( SELECT  MAX(ID) AS ID ,CheckID FROM {0} GROUP BY CheckID  ) C ON A.CheckID=C.CheckID AND A.ID = C.ID", tbBillData));

                da.ExecuteNonQuery(sb.ToString());
                PaymentString += ",SUM([销售资金$" + row[0]?.ToString() + "-" + row[1]?.ToString() + "]) [销售资金$" + row[0]?.ToString() + "-" + row[1]?.ToString() + "]";
            }
            // The grand total of sales payments, taken from the accumulated TotalPayMoney.
            PaymentString += ", SUM(TotalPayMoney) As 合计";
            sb.Clear();
            // Top-up records are added to the same table, each with ordertype 增提 and its
            // VipAddValueID stored in CheckID.
            sb.AppendLine("Insert into " + tbBillData);
            sb.AppendLine("(ordertype, Manual_ID,CheckID,MachineID,Customer_ID,CheckDate,Operator,PostUser");
            sb.AppendLine(",DiscountAmount, Quantity,TotalPayMoney,UnitAmount,VIP_Card,MaterialAmount, MachiningAmount)");
            //增加会员初始值

            sb.AppendLine(" select '增提',a.Manual_ID,a.VipAddValueID,'',a.Customer_ID,CONVERT(CHAR(10),a.VipAddValue_Date,120),a.Operator,a.PostUser");
            // Amount columns are zero and MachineID is empty; the VIP column goes into VIP_Card.
            sb.AppendLine(", 0,0,0,0,VIP,0,0");
            sb.AppendLine(" from VIPAddValue a");



            // 筛选项 Where 语句 
            sb.AppendLine(" WHERE A.Posted=1  ");
            //新增客户权限
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Customer_ID) \n", dtCustomerFilter);

            // Same customer and day filters as the checks, applied to VipAddValue_Date.
            if (DateBegin != DateTime.MinValue)
                sb.AppendFormat(" AND A.VipAddValue_Date >='{0}' ", DateBegin.ToString("yyyy-MM-dd"));
            if (DateEnd != DateTime.MinValue)
                sb.AppendFormat(" AND A.VipAddValue_Date <='{0}'", DateEnd.ToString("yyyy-MM-dd"));

            da.ExecuteNonQuery(sb.ToString());
            sb.Clear();
            // Payment methods used by the same set of top-ups; the filters are repeated and the
            // GROUP BY makes each one appear once.
            sb.AppendLine(" select RTRIM(LTRIM(b.paymentName)) paymentName, RTRIM(LTRIM(b.paymentID)) paymentID from VIPAddValue a ");
            sb.AppendLine("   join VipAddValuePayment vp on a.VIPAddValueID=vp.VIPAddValueID");
            sb.AppendLine("   join Retailpayment b on VP.paymentID=b.PaymentID");
            // 筛选项 Where 语句 
            sb.AppendLine(" WHERE A.Posted=1  ");
            //新增客户权限
            sb.AppendFormat(" AND Exists (select 1 from {0} where ID=a.Customer_ID) \n", dtCustomerFilter);

            if (DateBegin != DateTime.MinValue)
                sb.AppendFormat(" AND A.VipAddValue_Date >='{0}' ", DateBegin.ToString("yyyy-MM-dd"));
            if (DateEnd != DateTime.MinValue)
                sb.AppendFormat(" AND A.VipAddValue_Date <='{0}'", DateEnd.ToString("yyyy-MM-dd"));
            sb.AppendLine(" Group by b.paymentName,b.paymentID");
            DataTable dtAddPayment = da.ExecuteQueryDataTable(sb.ToString());
            // For each top-up payment method, this adds a NUMERIC(14,2) column and fills it from
            // VipAddValuePayment.AMOUNT.
            foreach (DataRow rowAddPayment in dtAddPayment.Rows)
            {
                da.ExecuteNonQuery("ALTER TABLE " + tbBillData + " ADD [增提资金$" + rowAddPayment["paymentID"]?.ToString() + "-" + rowAddPayment["paymentName"]?.ToString() +
                   "] NUMERIC(14,2) NULL");

                sb.Clear();
                sb.AppendLine(" UPDATE A SET A.[增提资金$" + rowAddPayment["paymentID"]?.ToString() + "-" + rowAddPayment["paymentName"]?.ToString() + "]=vp.AMOUNT");
                sb.AppendLine(string.Format(" from {0} a", tbBillData));
                // The match is CheckID = VipAddValueID, and only on 增提 rows, so sales rows stay
                // NULL in these columns.
                sb.AppendLine(" inner join VipAddValuePayment vp on vp.VipAddValueID=a.CheckID and vp.paymentID='" + rowAddPayment["paymentID"]?.ToString().Replace("'", "''") + "'");
                sb.AppendLine("where a.ordertype='增提'");
                AddPaymentString += ",isnull(Sum([增提资金$" + rowAddPayment["paymentID"]?.ToString() + "-" + rowAddPayment["paymentName"]?.ToString() +
                                   "]),0) [增提资金$" + rowAddPayment["paymentID"]?.ToString() + "-" + rowAddPayment["paymentName"]?.ToString() + "]";
                // Each term ends in " +"; the trailing one is removed below.
                AddPaymentSum += "isnull(Sum([增提资金$" + rowAddPayment["paymentID"]?.ToString() + "-" + rowAddPayment["paymentName"]?.ToString() + "]),0) +";
                da.ExecuteNonQuery(sb.ToString());
            }

            // For example, "isnull(Sum([A]),0) +isnull(Sum([B]),0) +" loses its last two
            // characters and becomes "(isnull(Sum([A]),0) +isnull(Sum([B]),0))". With no top-up
            // payments it stays empty.
            if (AddPaymentSum.Length > 0)
            {
                AddPaymentSum = AddPaymentSum.Substring(0, AddPaymentSum.Length - 2);
                AddPaymentSum = "(" + AddPaymentSum + ")";
            }
            
            sb.Clear();

            //20200712 取订单分类
            sb.Clear();
            // The leading semicolon ends any earlier statement, as WITH requires.
            sb.AppendLine(";WITH cteData ");
            sb.AppendLine("AS (");
            // FOR XML PATH joins each check's non-empty promotion descriptions as ",A,B", and
            // STUFF drops the first comma, giving "A,B".
            sb.AppendLine("    SELECT M.CheckID,STUFF((SELECT ',' + E.Description");
            sb.AppendLine("    FROM CheckSPromoExSource B");
            sb.AppendLine("    INNER JOIN [CheckGoods] CK ON B.CheckGoodsID = CK.CheckGoodsID  ");
            sb.AppendLine("    INNER JOIN SPromoEx E ON B.SPromoID = E.SPromoID  ");
            sb.AppendLine("    INNER JOIN SPromoExType T ON E.SPromoTypeID = T.SPromoTypeID");
            sb.AppendLine("    WHERE CK.CheckID = M.CheckID AND ISNULL(E.Description,'') != '' FOR XML PATH('')),1, 1, '') AS SPromoType ");
            // One CTE row per check that has promotion sources and appears in tbBillData.
            sb.AppendLine("    FROM CheckSPromoExSource A");
            sb.AppendLine("    INNER JOIN [CheckGoods] M ON A.CheckGoodsID = M.CheckGoodsID");
            sb.AppendLine("    WHERE EXISTS(SELECT 1 FROM " + tbBillData + " Z WHERE M.CheckID = Z.CheckID)");
            sb.AppendLine("    GROUP BY M.CheckID");
            sb.AppendLine(")");
            // Rows without promotions keep the empty placeholder.
            sb.AppendLine("UPDATE A SET A.SPromoType = B.SPromoType");
            sb.AppendLine("FROM " + tbBillData + " A ");
            sb.AppendLine("INNER JOIN cteData B ON A.CheckID = B.CheckID ");
            da.ExecuteNonQuery(sb.ToString());
        }

        // 结果资料
        private DataSet GetResultData()
        {
            string tbTemp = Generic.GetTmpTableName();

            sb.Length = 0;
            // The output-item columns come first, then the payment aggregates, which depend on
            // GroupItem grouping the rows.
            sb.AppendLine(" SELECT " + outItemHelper.OutItem);
            sb.AppendLine(PaymentString);
            sb.AppendLine(AddPaymentString);
            // Only when top-up payments exist. For example, sales payments of 500 and top-ups of
            // 200 + 100 give 增提资金$合计 300 and 总计 800.
            if (!string.IsNullOrWhiteSpace(AddPaymentSum))
            {
                sb.AppendLine("," + AddPaymentSum + " as 增提资金$合计");
                sb.AppendLine(",isnull(SUM(TotalPayMoney),0)+" + AddPaymentSum + " as 总计");
            }
            sb.AppendLine(" INTO " + tbTemp);
            sb.AppendFormat(" FROM {0} a ", tbBillData);

            // The inner join drops rows whose Customer_ID is not in Customer.
            sb.AppendLine("  INNER JOIN Customer ct ON a.Customer_Id=ct.Customer_ID");
            sb.AppendLine("  left join CustomerVip vip on a.Vip_Card=vip.vip");
            // Right is joined twice, once for the operator and once for the poster, so output
            // items can use r or pr.
            sb.AppendLine("  LEFT JOIN [Right] r ON a.Operator=r.UserNo");
            sb.AppendLine("  LEFT JOIN [Right] pr ON a.PostUser=pr.UserNo");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);

            da.ExecuteNonQuery(sb.ToString());

            // 取得最后结果 需要的表格 来自 Generic 模块中 BuildPageDataTable 方法 调用的参数： tbTemp 是 SQL 语句执行完毕后过程性的表格 
            DataSet ds = Generic.BuildPageDataTable(da, tbTemp);

            return ds;
        }
        #endregion
    }
}
