/*
 * Builds a report that follows each sorting document through its posted delivery and shop-receipt
 * documents, working in server-side tables created by name. Calculate calls InitData, which opens
 * one manually controlled connection and turns the condition DataSet into warehouse, customer and
 * goods filter tables plus date, type and status values. pssOpenData then chains GetSortingData,
 * GetDeliveryData and GetShopTinData. Each of these selects into a new table restricted by the
 * table before it. GetResult joins the three tables, derives a status for each row, filters by the
 * requested statuses and returns a paged DataSet. The shared connection and StringBuilder mean
 * these steps must run in this order on one instance.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;

using Torvoza.Common.Dal;
namespace Dorvitec.Business.ReportBusiness
{
    public class RptPHZT
    {
        /// <summary>
        /// Connection kept open across every statement, so the tables created by earlier steps can
        /// still be reached by name in later ones.
        /// </summary>
        private DataAccess da;
        /// <summary>
        /// Must contain an OtherFilter table, which InitData reads without checking. The three
        /// filter tables are optional.
        /// </summary>
        private DataSet _DsCondition = null;
        private string _UserNo = null;

        /// <summary>
        /// Names of the tables returned by Generic; each has an ID column that the EXISTS clauses
        /// match against goods, customer and warehouse numbers.
        /// </summary>
        private string tbGoodsFilter;
        private string tbCustomerFilter;
        private string tbWarehouseFilter;


        /// <summary>
        /// DateTime.MinValue means no bound; GetSortingData adds a date clause only when
        /// OtherFilter supplied a value.
        /// </summary>
        private DateTime _DateBegin = DateTime.MinValue;
        private DateTime _DateEnd = DateTime.MinValue;
        /// <summary>
        /// Lists handed to Generic.QuoteInList to build IN clauses. When null or empty, the
        /// matching query returns no rows.
        /// </summary>
        private string _SortingType = null;
        private string _Status = null;

        /// <summary>
        /// Reused by every query builder; each one resets Length to 0 first so text from the
        /// previous statement does not leak into the next.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();

        /// <summary>
        /// Write-only inputs that must be set before Calculate, because InitData dereferences
        /// _DsCondition directly.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        private void InitData()
        {
            //实例化数据访问库
            da = new DataAccess();
            // Manual control stops the connection from closing between calls, so the tables built
            // below survive for the later statements.
            da.ManualConnection = true; //手工控制连接
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //生成此次执行用到的临时表
            //1.仓库过虑
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                //网页中返回一个表
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                //窗口中没有返回表，要求根据权限控制自行取数
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Indexing ID supports the EXISTS lookups that every later query makes against this
            // filter table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            //2.客户过虑
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            //3.商品过虑
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //4.其它过虑
            DataRow[] rows;
            // Each option is looked up by ID. A missing row leaves the default, and if an ID
            // repeats the first row wins. For example, with no SortingType row, _SortingType stays
            // null and GetSortingData selects nothing.
            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (rows.Length > 0)
            {
                // Convert.ToDateTime throws on text it cannot parse, which aborts Calculate.
                _DateBegin = Convert.ToDateTime(rows[0]["Data"].ToString());
            }
            rows = null;
            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (rows.Length > 0)
            {
                _DateEnd = Convert.ToDateTime(rows[0]["Data"].ToString());
            }
            rows = null;
            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'SortingType'");
            if (rows.Length > 0)
            {
                _SortingType = rows[0]["Data"].ToString();
            }
            rows = null;
            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'Status'");
            if (rows.Length > 0)
            {
                _Status = rows[0]["Data"].ToString();
            }
        }

        /// <summary>
        /// Runs the whole pipeline in one call, including closing the connection. DsCondition and
        /// UserNo must be assigned first.
        /// </summary>
        public DataSet Calculate()
        {
            //初始化数据
            this.InitData();
            return this.pssOpenData();
        }

        /// <summary>
        /// All names are generated up front so each step can be given the table it reads. Order
        /// matters: deliveries are limited to sortings already collected, and receipts to
        /// deliveries already collected.
        /// </summary>
        private DataSet pssOpenData()
        {

            string tbSorting = Generic.GetTmpTableName();
            string tbDelivery = Generic.GetTmpTableName();
            string tbShopTin = Generic.GetTmpTableName();
            GetSortingData(tbSorting);
            GetDeliveryData(tbDelivery,tbSorting);
            GetShopTinData(tbShopTin,tbDelivery);
            DataSet ds = GetResult(tbSorting,tbDelivery,tbShopTin);
            // Closed only after GetResult has returned the DataSet, since every step before it
            // needs the open connection.
            da.Close();
            da.ManualConnection = false;
            // Marks all rows unchanged, so callers see no pending edits.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// Collects one row per sorting header in scope. Joining SortingGoods keeps a sorting if
        /// any of its goods passes the goods filter, and the GROUP BY collapses the duplicates from
        /// multiple goods lines. Remark is cast to varchar(500) so it can be grouped.
        /// </summary>
        private void GetSortingData(string tbSorting)
        {
            sb.Length = 0;
            sb.AppendLine("select a.SortingID, a.Manual_ID,a.Warehouse_No,a.Customer_id");
            sb.AppendLine(",a.[Type],a.Sorting_Date,a.PostedDate,PostedTime, a.Operator,a.PostUser,a.OrderID,a.flag,cast(a.Remark as varchar(500)) as Remark");
            sb.AppendLine("into " + tbSorting);
            sb.AppendLine("from Sorting a");
            sb.AppendLine("inner join SortingGoods b on a.SortingID=b.SortingID");
            // 1=1 lets every following condition start with AND.
            sb.AppendLine("where 1=1");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            if (string.IsNullOrEmpty(_SortingType))
            {
                // An empty type list yields 1 = 2, so no sorting is selected rather than all of
                // them.
                sb.AppendLine("     AND 1 = 2");
            }
            else
            {
                sb.AppendFormat("   AND a.Type IN ({0}) \n", Generic.QuoteInList(_SortingType));
            }
            if (_DateBegin != DateTime.MinValue)
            {
                // Dates are compared as text produced by the current culture's short date pattern,
                // so only the date part is used.
                sb.AppendFormat("   AND a.Sorting_Date >= '{0}' \n", _DateBegin.ToShortDateString());
            }
            if (_DateEnd != DateTime.MinValue)
            {
                sb.AppendFormat("   AND a.Sorting_Date <= '{0}' \n", _DateEnd.ToShortDateString());
            }
            // The GROUP BY list must repeat every selected column, including the same varchar cast
            // of Remark.
            sb.AppendLine("group by a.SortingID, a.Manual_ID,a.Warehouse_No,a.Customer_id");
            sb.AppendLine(",a.[Type],a.Sorting_Date,a.PostedTime,a.PostedDate,a.Operator,a.PostUser,a.OrderID,a.flag,cast(a.Remark as varchar(500)) ");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Sums posted delivery quantities of filtered goods per delivery, for type 1 or 2
        /// deliveries belonging to a collected sorting. A sorting with two deliveries gives two
        /// rows here, and so two report rows.
        /// </summary>
        private void GetDeliveryData(string tbDelivery,string tbSorting)
        {
            sb.Length = 0;
            sb.AppendLine("select a.SortingID,a.DeliveryID,a.Delivery_Date,a.PostedDate, a.PostedTime");
            sb.AppendLine(",SUM(b.Quantity) as Quantity ");
            sb.AppendLine("into " + tbDelivery);
            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendFormat("where a.Posted=1 and (a.[Type]= 1 or a.[Type]=2) ");
            sb.AppendFormat("and Exists(select 1 from {0} where SortingID=a.SortingID) \n", tbSorting);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            
            sb.AppendLine("group by a.SortingID,a.DeliveryID,a.Delivery_Date,a.PostedDate, a.PostedTime");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Same pattern one step further: sums posted type 1 shop-receipt quantities per receipt,
        /// keeping only receipts whose DeliveryID is in the delivery table.
        /// </summary>
        private void GetShopTinData(string tbShopTin,string tbDelivery)
        {
            sb.Length = 0;
            sb.AppendLine("select a.ShopTinID,a.DeliveryID,a.Tin_Date,a.PostedDate, a.PostedTime");
            sb.AppendLine(",SUM(b.Quantity) as Quantity ");
            sb.AppendLine("into " + tbShopTin);
            sb.AppendLine("from ShopTin a");
            sb.AppendLine("inner join ShopTinGoods b on a.ShopTinID = b.ShopTinID");
            sb.AppendFormat("where a.Posted=1 and a.[Type]= 1");
            sb.AppendFormat("and Exists(select 1 from {0} where DeliveryID = a.DeliveryID) \n",tbDelivery);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);

            sb.AppendLine("group by a.ShopTinID,a.DeliveryID,a.Tin_Date,a.PostedDate, a.PostedTime");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Left joins keep sortings without a delivery and deliveries without a receipt, showing
        /// NULL in those columns. The inner joins to Customer and Warehouse drop rows whose
        /// customer or warehouse has no match.
        /// </summary>
        private DataSet GetResult(string tbSorting,string tbDelivery,string tbShopTin)
        {
            string tbMain = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select t1.SortingID as 配货单号,t1.Manual_ID as 配货手工单号");
            sb.AppendLine(",t1.Warehouse_No as 仓库编号,w.Warehouse_Na as 仓库名称,t1.Customer_id as 客户编号,ct.Abbrev as 客户简称");
            sb.AppendLine(",t1.[Type] as 方式,t1.Sorting_Date as 配货日期,t1.PostedDate as 审核日期,convert(varchar(20), t1.PostedTime, 120) AS 审核时间, t1.Operator as 制单人,t1.PostUser as 审核人");
            sb.AppendLine(",case when isnull(t1.flag,0)=0 then '未完成' else '完成' end as 完成");
            sb.AppendLine(",t1.Remark as 备注,t1.OrderID as 订货单号");
            // Starts as an empty varchar(10); the updates below fill it in.
            sb.AppendLine(",cast('' as varchar(10)) as 状态");
            sb.AppendLine(",t3.DeliveryID as 出货单号,t3.Delivery_Date as 出货日期,t3.PostedDate as 出货审核日期, convert(varchar(20), t3.PostedTime, 120) as 出货审核时间, t3.Quantity as 出货数量");
            sb.AppendLine(",CASE WHEN t4.ShopTinID IS NULL THEN '未收' ELSE '已收' END AS 收货状态");
            sb.AppendLine(",t4.ShopTinID as 收货单号,t4.Tin_Date as 收货日期,t4.PostedDate as 收货审核日期, convert(varchar(20), t4.PostedTime, 120) as 收货审核时间, t4.Quantity as 收货数量");
            // datediff counts boundaries crossed. A sorting posted at 23:00 and delivered at 01:00
            // the next day gives 2 hours. The result is NULL when there is no delivery.
            sb.AppendLine(",datediff(day,t1.PostedDate,t3.PostedDate) as 执行期");
            sb.AppendLine(",datediff(hour,t1.PostedTime,t3.PostedTime) as [出货执行期(时)]");
            sb.AppendLine(",datediff(day,t1.PostedDate,t4.PostedDate) as [收货执行期(天)]");
            sb.AppendLine(",datediff(hour,t1.PostedTime,t4.PostedTime) as [收货执行期(时)]");
            sb.AppendLine("into " + tbMain);
            sb.AppendFormat("from {0} t1 \n", tbSorting);
            sb.AppendFormat("left join {0} t3 on t3.SortingID=t1.SortingID \n", tbDelivery);
            sb.AppendFormat("left join {0} t4 on t3.DeliveryID = t4.DeliveryID \n",tbShopTin);
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=t1.Customer_ID");
            sb.AppendLine("inner join Warehouse w on w.Warehouse_No=t1.Warehouse_No");
            da.ExecuteNonQuery(sb.ToString());

            // Status precedence follows the order of these updates. A completed flag wins; next,
            // an existing delivery marks the row incomplete. Each later update touches only rows
            // whose status is still empty.
            da.ExecuteNonQuery("update " + tbMain + " set 状态='完成' where 完成='完成'");
            da.ExecuteNonQuery("update " + tbMain + " set 状态='未完成' where 完成='未完成' and isnull(出货单号,'')<>''");

            //将未审核未出货并且超交货期的单据状态设置成关注,并且还没有其它状态
            sb.Length = 0;
            sb.AppendLine("update " + tbMain);
            sb.AppendLine("set 状态='关注'");
            sb.AppendFormat("from {0} a \n", tbMain);
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=a.客户编号");
            sb.AppendLine("where ISNULL(a.状态,'') ='' and isnull(a.出货单号,'')=''");
            // A row counts as overdue when the days since its sorting date exceed the customer's
            // sortcycdays; for example, sorted 10 days ago with sortcycdays 7 gives 10 > 7.
            sb.AppendLine("and datediff(day,配货日期,getdate())>ct.sortcycdays");
            da.ExecuteNonQuery(sb.ToString());
            //其他状态为未审核
            da.ExecuteNonQuery("update " + tbMain + " set 状态=case when ISNULL(审核日期,'')<>'' then '审核' else '未审核' end  where ISNULL(状态,'') =''");

            // Unless the requested statuses contain '未审核' as a substring, rows whose sorting is
            // not posted are removed before filtering.
            if (string.IsNullOrEmpty(_Status) || !_Status.Contains("未审核"))
            {
                sb.Length = 0;
                sb.AppendLine(" DELETE FROM [" + tbMain + "]");
                sb.AppendLine(" WHERE NOT EXISTS( SELECT 1 FROM Sorting WHERE Posted = 1 AND SortingID = 配货单号 ) ");
                da.ExecuteNonQuery(sb.ToString());
            }

            //状态过滤
            string tbCondition = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" select * ");
            sb.AppendLine(" into " + tbCondition);
            sb.AppendLine(" from " + tbMain);
            sb.AppendLine(" where 1=1");
            if (string.IsNullOrEmpty(_Status))
            {
                // Requesting no status returns an empty result, like the type filter does.
                sb.AppendLine("     AND 1 = 2");
            }
            else
            {
                sb.AppendFormat("   AND [状态] IN ({0}) \n", Generic.QuoteInList(_Status));
            }
            da.ExecuteNonQuery(sb.ToString());
            //构建分页用的DataSet
            DataSet ds;
            // Generic builds the paged DataSet from the filtered copy, not from tbMain.
            ds = Generic.BuildPageDataTable(da, tbCondition);

            // tbMain is dropped once the DataSet has been built from tbCondition.
            da.ExecuteNonQuery("EXEC p_DropTable " + tbMain);

            return ds;
        }
    }
}
