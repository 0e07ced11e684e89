/*
 * Builds a per-customer receivables report over a date range on SQL Server. Calculate runs
 * InitData, which opens one connection, turns the permitted customers into a filter table and
 * reads the date range and output layout from DsCondition. pssOpenData then creates a result temp
 * table, and each Cal method appends rows that fill only its own amount columns. GetResult selects
 * from that table joined to Customer, using the column list, grouping and ordering from
 * OutItemHelper, and returns the rows paged. All steps share the connection, the StringBuilder and
 * the table-name fields, so DsCondition and UserNo must be set first and the steps must run in the
 * order shown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Torvoza.Common.Dal;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptYSZB
    {
        /// <summary>
        /// Request parameters. InitData reads the CustomerFilter, OtherFilter and OutItem tables
        /// from this DataSet, so it must be set before Calculate.
        /// </summary>
        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// Passed to Generic.GetCustomerFilterByRight, which limits the report to customers this
        /// user may see.
        /// </summary>
        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        #region 变量初始化
        /// <summary>
        /// Name of the SQL table of permitted customer IDs (column ID). Every Cal query restricts
        /// its rows through this table.
        /// </summary>
        string tbCustomerFilter;
        DataAccess da;
        /// <summary>
        /// One builder shared by every query method. Each method clears it before it builds its own
        /// statement.
        /// </summary>
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        /// <summary>
        /// Name of the result temp table. pssOpenData sets it before CreateTempTable, and every
        /// later step writes to it or reads from it.
        /// </summary>
        string tbTempResult;
        /// <summary>
        /// Default start of the period, used when OtherFilter has no DateBegin row. The opening
        /// balance is taken at this date.
        /// </summary>
        DateTime dateBegin = System.Convert.ToDateTime("1900-1-1");
        /// <summary>
        /// Default end of the period, used when OtherFilter has no DateEnd row. The closing balance
        /// is taken at this date.
        /// </summary>
        DateTime dateEnd = DateTime.Now;

        int intSizeCount = Commons.GetSizeCount();

        /// <summary>
        /// Replaced in InitData by the helper built from the OutItem table, so this initial
        /// instance is not used by GetResult.
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();

        /// <summary>
        /// Must run before any query. It creates the connection, the customer filter table, the
        /// period dates and the output layout that the other methods use.
        /// </summary>
        void InitData()
        {
            da = new DataAccess();
            // The connection is opened here and stays open through every Cal step. pssOpenData
            // closes it only after GetResult.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // A null filter table is passed when the request has no CustomerFilter, so only the
            // user's rights decide which customers are included.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Every Cal query joins or filters on the ID column of this table, so it is indexed
            // once here.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            // OtherFilter
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            // If a row for DateBegin or DateEnd is missing, the default date is kept.
            // Convert.ToDateTime throws if the Data value cannot be parsed.
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] rows = dt.Select("ID = 'DateBegin'");
                if (rows.Length > 0) dateBegin = Convert.ToDateTime(rows[0]["Data"]);

                rows = dt.Select("ID = 'DateEnd'");
                if (rows.Length > 0) dateEnd = Convert.ToDateTime(rows[0]["Data"]);

            }
            // OutItem
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }
        #endregion

        /// <summary>
        /// Entry point. It prepares state and then runs the whole calculation on one connection.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Builds the report in fixed stages: create the result table, write opening and closing
        /// balances, write one row set per document type, then select the final result.
        /// </summary>
        private DataSet pssOpenData()
        {
            tbTempResult = Generic.GetTmpTableName();

            CreateTempTable();
            // 期结
            CalBReceivable();
            // 应收
            CalEReceivable();

            CalDelivery();      // 销货(加)
            CalPureceipt3();    // 销退(减)(协议退货)
            CalCheck();         // 收货(减)
            CalCharges();       // 应收核销(减)
            CalPayment();       // 销款(减)
            CalChargesEx();     // 其他收款(减)
            CalSubscription();  // 收定金(减)
            CalSubscriptionCF();  // 退定金(加)
            CalShopMoveOut();   // 专柜转专柜(减)
            CalShopMoveIn();   // 批发转专柜(加)
            CalScRushAcctCust();// 物业扣款(加)
            CalMdelivery();    // 形象布置安装合同(加)
            CalMDBack();        // 形象物料供应商返利(减)

            // The connection must stay open until GetResult has read the temp tables, which is why
            // Close comes after this call.
            DataSet ds = GetResult();
            da.Close();
            da.ManualConnection = false;
            // Marks every returned row as unchanged, so callers see no pending changes in the
            // DataSet.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// Every amount column is nullable. Each Cal insert sets customer_id and only its own
        /// columns, so a customer ends up with several partly filled rows. Combining those rows is
        /// left to the OutItem select list and grouping in GetResult.
        /// </summary>
        private void CreateTempTable()
        {
            sb.Length = 0;
            sb.AppendLine("create table " + tbTempResult + "(customer_id varchar(200) null");
            sb.AppendLine(",fsqjc   decimal(30,4) null");
            sb.AppendLine(",fch     decimal(30,4) null");
            sb.AppendLine(",fth     decimal(30,4) null");
            sb.AppendLine(",fls     decimal(30,4) null");
            sb.AppendLine(",ffee    decimal(30,4) null");
            sb.AppendLine(",fhk     decimal(30,4) null");
            sb.AppendLine(",flsfee  decimal(30,4) null");
            sb.AppendLine(",fbqjc   decimal(30,4) null");
            sb.AppendLine(",fdj     decimal(30,4) null");
            sb.AppendLine(",fdbc    decimal(30,4) null");
            sb.AppendLine(",fdbr    decimal(30,4) null");
            sb.AppendLine(",fwxxz   decimal(30,4) null");
            sb.AppendLine(",fcld    decimal(30,4) null");
            sb.AppendLine(",fsgystl decimal(30,4) null");
            sb.AppendLine(",fchdp   decimal(30,4) null");
            sb.AppendLine(",fthdp   decimal(30,4) null");
            sb.AppendLine(",flsdp   decimal(30,4) null");
            sb.AppendLine(",fdbcdp  decimal(30,4) null");
            sb.AppendLine(",fdbrdp  decimal(30,4) null");
            sb.AppendLine(")");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 期结
        private void CalBReceivable()
        {
            string tbRecTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT A.Customer_ID, A.Amount");
            sb.AppendLine("INTO " + tbRecTemp);
            sb.AppendLine("FROM HReceivable A");
            sb.AppendLine("   INNER JOIN " + tbCustomerFilter + " B ON A.Customer_ID = B.ID");
            // The date is written as ToShortDateString, so the literal follows the current thread
            // culture and SQL Server must be able to parse it.
            sb.AppendLine("WHERE SaveDate = '" + dateBegin.ToShortDateString() + "'");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tbTempResult + " (Customer_id, fsqjc)");
            sb.AppendLine("SELECT Customer_ID, Amount");
            sb.AppendLine("FROM " + tbRecTemp);
            da.ExecuteNonQuery(sb.ToString());

            // Collects only the customers with no snapshot row, so no customer receives an opening
            // balance from both sources.
            string tbCustomerTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT ID AS Customer_ID INTO " + tbCustomerTemp );
            sb.AppendLine("FROM " + tbCustomerFilter);
            sb.AppendLine("WHERE NOT EXISTS( SELECT 1 FROM " + tbRecTemp + " WHERE ID = Customer_ID )");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine("exec pn_GetCustomerAccount @CustomerTable = '" + tbCustomerTemp + "'");
            sb.AppendLine(", @EndDate = '" + dateBegin.ToShortDateString() + "'");
            DataTable dataTable = da.ExecuteQueryDataTable(sb.ToString());
            // The procedure result comes back to the client as a DataTable. It is written into a
            // new SQL table here so it can be inserted with INSERT ... SELECT.
            string tbTable1 = da.DataTableToSqlTmpTable(string.Empty, dataTable);

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tbTempResult + " (Customer_id, fsqjc)");
            sb.AppendLine("SELECT Customer_ID, YsAmount");
            sb.AppendLine("FROM " + tbTable1);
            da.ExecuteNonQuery(sb.ToString());

            da.ExecuteNonQuery("drop table [" + tbTable1 + "]");

        }
        // 应收
        private void CalEReceivable()
        {
            string tbTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("SELECT ID AS Customer_ID INTO " + tbTemp );
            sb.AppendLine("FROM " + tbCustomerFilter);
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendFormat("exec pn_GetCustomerAccount @CustomerTable='{0}'", tbTemp);
            // AppendFormat adds no line break, so this parameter continues on the same line as the
            // exec call.
            sb.AppendLine(",@EndDate='" + dateEnd.ToShortDateString() + "'");
            DataTable dataTable = da.ExecuteQueryDataTable(sb.ToString());
            string tbTable1 = da.DataTableToSqlTmpTable(string.Empty, dataTable);

            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tbTempResult + " (Customer_id, fbqjc)");
            sb.AppendLine("SELECT Customer_ID, YsAmount");
            sb.AppendLine("FROM " + tbTable1);
            da.ExecuteNonQuery(sb.ToString());

            da.ExecuteNonQuery("drop table [" + tbTable1 + "]");

        }
        // 销货(加)
        private void CalDelivery()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,fch,fchdp)");
            sb.AppendLine(" select a.customer_id,sum(b.quantity*b.UnitPrice)");
            sb.AppendLine("       ,sum(b.quantity*c.OriginalDpPrice)");
            sb.AppendLine(" from delivery a left join deliverygoods b on a.deliveryid=b.deliveryid");
            sb.AppendLine(" inner join vGoodsDpPrice c on a.customer_id = c.customer_id and b.goods_no = c.goods_no");
            sb.AppendLine(" where a.customer_id in (select [id] from " + tbCustomerFilter);
            // The period starts strictly after dateBegin and ends on dateEnd inclusive. The same
            // bounds are used by every dated Cal query below except the deposit queries.
            sb.AppendLine(") and a.posted=1 and a.type=1 and a.delivery_date>'" + dateBegin.ToShortDateString() + "'");
            sb.AppendLine("and delivery_date<='" + dateEnd.ToShortDateString() + "'");
            sb.AppendLine("group by a.customer_id");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 销退(减)
        private void CalPureceipt3()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,fth,fthdp)");
            sb.AppendLine(" select a.customer_id,sum(b.quantity*b.BalancePrice)");            
            sb.AppendLine("       ,sum(b.quantity*c.OriginalDpPrice)");
            sb.AppendLine(" from pureceipt a left join pureceiptssgoods b on a.pureceiptid=b.pureceiptid");
            sb.AppendLine(" inner join vGoodsDpPrice c on a.customer_id = c.customer_id and b.goods_no = c.goods_no");
            sb.AppendLine(" where a.customer_id in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.posted=1 and a.type=3 and rtrim(a.returntype)='批发'");
            sb.AppendLine(" and a.receipt_date>'" + dateBegin.ToShortDateString() + "'");
            sb.AppendLine("and receipt_date<='" + dateEnd.ToShortDateString() + "'");
            sb.AppendLine("group by a.customer_id");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 收货(加)
        private void CalCheck()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,fls,flsdp)");
            sb.AppendLine(" select a.customer_id,sum(b.quantity*b.BalancePrice)");
            sb.AppendLine("       ,sum(b.quantity*c.OriginalDpPrice)");
            // CHECK is a reserved word in T-SQL, so the table name must be bracketed.
            sb.AppendLine(" from [check] a left join checkgoods b on a.checkid=b.checkid");
            sb.AppendLine(" inner join vGoodsDpPrice c on a.customer_id = c.customer_id and b.goods_no = c.goods_no");
            sb.AppendLine(" where a.customer_id in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.posted=1 and a.checkdate>'" + dateBegin.ToShortDateString() + "'");
            sb.AppendLine("and a.checkdate<='" + dateEnd.ToShortDateString() + "'");
            sb.AppendLine("group by a.customer_id");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 应收核销(减)
        private void CalCharges()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,ffee)");
            sb.AppendLine(" select a.customer_id,cast(a.amount as decimal(30,2))");
            sb.AppendLine(" from Charges a ");
            sb.AppendLine(" where a.customer_id in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.posted=1 and a.charge_date>'" + dateBegin.ToShortDateString() + "'");
            sb.AppendLine("and charge_date<='" + dateEnd.ToShortDateString() + "'");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 销款（减）
        private void CalPayment()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,fhk)");
            sb.AppendLine(" select a.customer_id,cast(a.amount as decimal(30,2))");
            sb.AppendLine(" from payment a ");
            sb.AppendLine(" where a.customer_id in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.posted=1 and a.received_date>'" + dateBegin.ToShortDateString() + "'");
            sb.AppendLine("and received_date<='" + dateEnd.ToShortDateString() + "'");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 其他收款(减)
        private void CalChargesEx()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,flsfee)");
            sb.AppendLine(" select a.customer_id,cast(a.amount as decimal(30,2))");
            sb.AppendLine(" from ChargesEx a ");
            sb.AppendLine(" where a.customer_id in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.AddInAccount=1");
            sb.AppendLine(" and a.posted=1  and a.charge_date>'" + dateBegin.ToShortDateString() + "'");
            sb.AppendLine("and charge_date<='" + dateEnd.ToShortDateString() + "'");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 收定金(减)
        private void CalSubscription()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,fdj)");
            sb.AppendLine(" select a.customer_id,cast(a.amount as decimal(30,2))");
            sb.AppendLine(" from Subscription a ");
            sb.AppendLine(" where a.customer_id in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.posted=1 and a.subscription_date<='" + dateEnd.ToShortDateString() + "'");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 退定金(加)
        private void CalSubscriptionCF()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,fdj)");
            // Refunds are negated into the same fdj column as deposits, so summing fdj gives the
            // net. For example, a deposit of 500 and a refund of 200 give rows of 500 and -200,
            // which net to 300.
            sb.AppendLine(" select a.customer_id,cast((-1)*a.amount as decimal(30,2))");
            sb.AppendLine(" from SubscriptionCF a ");
            sb.AppendLine(" where a.customer_id in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.posted=1 and a.subscriptioncf_date<='" + dateEnd.ToShortDateString() + "'");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 专柜转专柜(减)
        private void CalShopMoveOut()
        {
            // Clear has the same effect as setting Length to 0 in the other methods.
            sb.Clear();
            sb.AppendLine("INSERT INTO " + tbTempResult + " (customer_id,fdbc,fdbcdp)");
            sb.AppendLine("SELECT a.TOutShop,sum(b.quantity*b.BalancePrice),sum(b.quantity*c.OriginalDpPrice)");
            sb.AppendLine("FROM AccountingList AL ");
            sb.AppendLine("INNER JOIN ShopTout A ON al.BillID=a.ShopToutID");
            sb.AppendLine(" left join shoptoutgoods b on a.shoptoutid = b.shoptoutid");
            sb.AppendLine(" inner join vGoodsDpPrice c on a.TOutShop = c.customer_id and b.goods_no = c.goods_no");
            sb.AppendLine(" left join customer ct on a.TOutShop=ct.customer_id");
            sb.AppendLine(" where AL.RegistrationID in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.posted=1 and ISNULL(A.ShopTOutID, '') <> ''");
            sb.AppendLine(" and a.Tout_Date>'" + dateBegin.ToShortDateString() + "'");
            sb.AppendLine("and a.Tout_Date<='" + dateEnd.ToShortDateString() + "'");
            sb.AppendLine("group by a.TOutShop");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 批发转专柜(加)
        private void CalShopMoveIn()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,fdbr,fdbrdp)");
            sb.AppendLine(" select a.TInShop,sum(b.quantity*b.InPrice)");
            sb.AppendLine("       ,sum(b.quantity*c.OriginalDpPrice)");
            sb.AppendLine(" from [shopmove] a left join shopmovegoods b on a.shopmoveid=b.shopmoveid");
            sb.AppendLine(" inner join vGoodsDpPrice c on a.TInShop = c.customer_id and b.goods_no = c.goods_no");
            sb.AppendLine(" left join customer ct on a.TInShop=ct.customer_id");
            sb.AppendLine(" where a.tinshop in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.posted=1 and ISNULL(A.ShopTInID, '') <> ''");
            // NOT IN on a NULL mathod is never true, so moves whose target has no Customer row, or
            // a NULL mathod, are excluded despite the left join.
            sb.AppendLine(" and ct.mathod not in('自营', '专柜')");
            sb.AppendLine(" and a.move_date>'" + dateBegin.ToShortDateString() + "'");
            sb.AppendLine("and a.move_date<='" + dateEnd.ToShortDateString() + "'");
            sb.AppendLine("group by a.TInShop");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 物业扣款(加) 
        private void CalScRushAcctCust()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,fwxxz)");
            sb.AppendLine(" select a.customer_id,sum(b.quantity*b.BalancePrice)");
            sb.AppendLine(" from ScRushAcctCust a left join ScRushAcctCustgoods b on a.RushID=b.RushID");
            sb.AppendLine(" where a.customer_id in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.posted=1 and a.rush_date>'" + dateBegin.ToShortDateString() + "'");
            sb.AppendLine("and a.rush_date<='" + dateEnd.ToShortDateString() + "'");
            sb.AppendLine("group by a.customer_id");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 形象布置安装合同(加)
        private void CalMdelivery()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,fcld)");
            sb.AppendLine(" select a.customer_id,sum(b.quantity*b.Price)");
            sb.AppendLine(" from Mdelivery a left join Mdeliveryadd b on a.Mdelivery_id=b.Mdelivery_id");
            sb.AppendLine(" where a.customer_id in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.posted=1 and a.Mdelivery_date>'" + dateBegin.ToShortDateString() + "'");
            sb.AppendLine("and a.Mdelivery_date<='" + dateEnd.ToShortDateString() + "'");
            sb.AppendLine("group by a.customer_id");
            da.ExecuteNonQuery(sb.ToString());
        }
        // 形象物料供应商返利(减)
        private void CalMDBack()
        {
            sb.Length = 0;
            sb.AppendLine("insert " + tbTempResult + " (customer_id,fsgystl)");
            sb.AppendLine(" select a.customer_id,sum(b.quantity*b.Price)");
            sb.AppendLine(" from MDBack a left join MDBackadd b on a.MDBack_ID=b.MDBack_ID");
            sb.AppendLine(" where a.customer_id in (select [id] from " + tbCustomerFilter);
            sb.AppendLine(") and a.posted=1 and a.MDBack_date>'" + dateBegin.ToShortDateString() + "'");
            sb.AppendLine("and a.MDBack_date<='" + dateEnd.ToShortDateString() + "'");
            sb.AppendLine("Group by a.customer_id");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Produces the final report from the result table. The select list, grouping and ordering
        /// are SQL fragments taken from outItemHelper, so their column names must match the result
        /// table and the Customer alias ct.
        /// </summary>
        private DataSet GetResult()
        {
            // 处理OutItem中参加数计算的列
            string strOutItem = outItemHelper.OutItem.Replace("#上期结存日期#", string.Format("'{0}'", dateBegin.ToShortDateString()));

            // The selected rows are copied into a new temp table, which Generic.BuildPageDataTable
            // reads to build the returned DataSet.
            string tbRsTemp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT " + strOutItem);
            sb.AppendLine(" INTO " + tbRsTemp);
            sb.AppendLine(" FROM " + tbTempResult + " a");
            // Inner join, so result rows whose customer_id has no Customer row are dropped. This
            // includes shop IDs written by the shop-move queries.
            sb.AppendLine("     INNER JOIN Customer ct on a.Customer_id = ct.Customer_id");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());
            DataSet dataSet = Generic.BuildPageDataTable(da, tbRsTemp);
            return dataSet;
        }



    }
}
