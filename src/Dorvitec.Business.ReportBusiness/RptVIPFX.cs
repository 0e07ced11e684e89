/*
 * Builds a VIP purchase report in SQL Server through a chain of work tables on one connection.
 * Calculate reads the filters from DsCondition in InitData. pssOpenData then selects the matching
 * VIPs, collects their posted sales per size from both the Check and CheckL table sets, and finds
 * each VIP's latest check date. GetResult joins these with customer, goods, color and size tables
 * into a result table, which is returned as a paged DataSet. Each step reads tables created by an
 * earlier one, so the call order in pssOpenData is fixed.
 */
using System;
using System.Text;
using System.Data;

using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness {
    /// <summary>
    /// 会员回头率
    /// </summary>
    class RptVIPFX {
        #region 变量定义

        /// <summary>
        /// Shared SQL buffer. Each method sets Length to 0 before building a statement, so text
        /// from one statement never reaches the next.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Check date range used by GetVIPCheck. It keeps the field defaults when OtherFilter has
        /// no dateBegin or dateEnd row.
        /// </summary>
        private DateTime beginDate = new DateTime(1900, 1, 1);
        private DateTime endDate = DateTime.MaxValue;
        /// <summary>
        /// Range on CustomerVIP.Input_Date used by GetSelectedVIP. The SQL replaces a null date
        /// with a fixed early date, so under the defaults such VIPs still pass.
        /// </summary>
        private DateTime InputBeginDate = new DateTime(1900, 1, 1);
        private DateTime InputEndDate=DateTime.MaxValue;
        private DataSet _DsCondition;
        private string _UserNo;
        private string tbCustomerVipFilter;
        private string tbGoodsFilter;
        /// <summary>
        /// Birth year and month bounds are kept as text. A condition is added only when the text
        /// parses as an integer.
        /// </summary>
        private string BYear;
        private string EYear;
        private string BMonth;
        private string EMonth;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns S1..Sn in the detail tables, read once when the object is
        /// created. GetVIPCheck makes one pass per size.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();
        /// <summary>
        /// Opened in InitData and used by every statement, so later statements can read the work
        /// tables that earlier ones made. Calculate closes it.
        /// </summary>
        private DataAccess da;

        #endregion

        #region 数据
        public DataSet DsCondition {
            set { _DsCondition = value; }
        }

        public string UserNo {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Opens the connection and turns DsCondition into filter table names and range fields. The
        /// customer VIP and goods filters are always built by the Generic helpers with the user
        /// number, passing null when the caller sent no table. OutItem is read without a Contains
        /// check.
        /// </summary>
        private void InitData() {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) {
                da.Open();
            }

            if (_DsCondition.Tables.Contains("CustomerVipFilter")) {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, _DsCondition.Tables["CustomerVipFilter"], _UserNo);
            }
            else {
                tbCustomerVipFilter = Generic.GetCustomerVipFilterByRight(da, null, _UserNo);
            }

            if (_DsCondition.Tables.Contains("GoodsFilter")) {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
            // Each OtherFilter row is found by its ID column and carries its value in Data; a
            // missing row leaves the field at its default. Example: a row with ID 'MonthBegin' and
            // Data 3 sets BMonth to "3".
            if (_DsCondition.Tables.Contains("OtherFilter")) {
                DataTable dtOther = _DsCondition.Tables["OtherFilter"];
                DataRow[] rows = dtOther.Select("ID = 'dateBegin'");
                if (rows.Length != 0) {
                    beginDate = Convert.ToDateTime(rows[0]["Data"]);
                }
                rows = dtOther.Select("ID = 'dateEnd'");
                if (rows.Length != 0) {
                    endDate = Convert.ToDateTime(rows[0]["Data"]);
                }
                rows = dtOther.Select("ID = 'dateInputBegin'");
                if (rows.Length != 0) {
                    InputBeginDate = Convert.ToDateTime(rows[0]["Data"]);
                }
                rows = dtOther.Select("ID = 'dateInputEnd'");
                if (rows.Length != 0) {
                    InputEndDate = Convert.ToDateTime(rows[0]["Data"]);
                }
                rows = dtOther.Select("ID = 'YearBegin'");
                if (rows.Length != 0) {
                    BYear = Convert.ToString(rows[0]["Data"]);
                }
                rows = dtOther.Select("ID = 'YearEnd'");
                if (rows.Length != 0) {
                    EYear = Convert.ToString(rows[0]["Data"]);
                }
                rows = dtOther.Select("ID = 'MonthBegin'");
                if (rows.Length != 0) {
                    BMonth = Convert.ToString(rows[0]["Data"]);
                }
                rows = dtOther.Select("ID = 'MonthEnd'");
                if (rows.Length != 0) {
                    EMonth = Convert.ToString(rows[0]["Data"]);
                }
            }
        }
        #endregion

        /// <summary>
        /// Runs InitData and then the report chain. The finally block closes and disposes the
        /// connection even when a step throws.
        /// </summary>
        public DataSet Calculate() {
            try {
                InitData();
                return pssOpenData();
            }
            finally {
                if (da != null && da.Connection != null) {
                    da.Connection.Close();
                    da.Connection.Dispose();
                }
            }
        }

        /// <summary>
        /// 回头率表
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData() {
            string tbVIPNo = Generic.GetTmpTableName();
            string tbVIPCheck = Generic.GetTmpTableName();
            string tbVIPLastCheckDate = Generic.GetTmpTableName();
            GetSelectedVIP(tbVIPNo);
            GetVIPCheck(tbVIPCheck,tbVIPNo);
            GetVIPLastCheckDate(tbVIPLastCheckDate,tbVIPNo);
            string rtnTable = GetResult(tbVIPCheck,tbVIPLastCheckDate);
            DataSet rtnDs = Generic.BuildPageDataTable(da, rtnTable);
            return rtnDs;
        }
        /// <summary>
        /// 获取条件内的VIP
        /// </summary>
        /// <param name="tbVIPNo"></param>
        private void GetSelectedVIP(string tbVIPNo) {
            // Copies the VIP numbers that pass the customer VIP filter, the input date range and
            // the optional birth bounds into tbVIPNo. The same batch then adds a clustered primary
            // key on VIP, which the later Exists lookups on VIP can use.
            int number;
            sb.Length = 0;
            sb.AppendLine("select VIP ");
            sb.AppendLine("into " + tbVIPNo);
            sb.AppendLine("from CustomerVIP a");
            sb.AppendFormat("where Exists(select 1 from {0} where ID=a.VIP) \n", tbCustomerVipFilter);
            sb.AppendFormat("and isnull(a.Input_Date,'1911-01-01')>='{0}' \n", InputBeginDate);
            sb.AppendFormat("and isnull(a.Input_Date,'1911-01-01')<='{0}' \n", InputEndDate);
            // Year and month bounds apply independently. BMonth 3 with EMonth 5 keeps births in
            // March to May of any year that passes the year bounds. BMonth 11 with EMonth 2 keeps
            // none.
            if (!string.IsNullOrWhiteSpace(BYear) && int.TryParse(BYear, out number)) {
                sb.AppendFormat(" and DatePart(year,BirthDate) >= {0} ", number);
            }
            if (!string.IsNullOrWhiteSpace(EYear) && int.TryParse(EYear, out number)) {
                sb.AppendFormat(" and DatePart(year,BirthDate) <= {0} ", number);
            }
            if (!string.IsNullOrWhiteSpace(BMonth) && int.TryParse(BMonth, out number)) {
                sb.AppendFormat(" and DatePart(month,BirthDate) >= {0} ", number);
            }
            if (!string.IsNullOrWhiteSpace(EMonth) && int.TryParse(EMonth, out number)) {
                sb.AppendFormat(" and DatePart(month,BirthDate) <= {0} ", number);
            }
            sb.AppendLine("ALTER TABLE " + tbVIPNo + " ADD  CONSTRAINT [PK_"+tbVIPNo+"] PRIMARY KEY CLUSTERED ");
            sb.AppendLine("(VIP ASC)");
            sb.AppendLine(" WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, ONLINE = OFF, ");
            sb.AppendLine("ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON, FILLFACTOR = 90) ON [PRIMARY]");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 获取条件内VIP的销售明细
        /// </summary>
        /// <param name="tbVIPCheck"></param>
        private void GetVIPCheck(string tbVIPCheck,string tbVIPNo) {
            // Gathers the posted sales lines of the selected VIPs for filtered goods within the
            // check date range. Sizes are stored as columns S1..Sn, so each pass turns one column
            // into a SIZE value 'Si' with its quantity and its DiscountPrice amount, first from
            // [Check] and then from [CheckL].
            string tbVIPCheckTmp = Generic.GetTmpTableName();
            // Needs intSizeCount of at least 1, because only the first pass creates the work table
            // with SELECT INTO. With 3 sizes, pass 1 creates the table from Check and then adds
            // CheckL; passes 2 and 3 insert from both.
            for (int i = 1; i <= intSizeCount; i++) {
                if (i == 1) {
                    sb.Length = 0;
                    sb.AppendLine("select a.CheckID,a.VIP_Card,b.Goods_No,c.ColorID,c.Long");
                    // SIZE is converted to Varchar(10) when the table is created, so the column
                    // can also hold longer later labels such as 'S12'.
                    sb.AppendFormat(",Convert(Varchar(10),'S{0}') SIZE,SUM(ISNULL(S{0},0)) as Quantity \n", i);
                    sb.AppendFormat(",sum(ISNULL(S{0},0)*ISNULL(b.DiscountPrice,0)) as Amount \n",i);
                    sb.AppendLine("into " + tbVIPCheckTmp);
                    sb.AppendLine("from [Check] a");
                    sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
                    sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
                    sb.AppendLine("where a.Posted=1");
                    sb.AppendFormat("and Exists (select 1 from {0} where VIP=a.VIP_Card) \n", tbVIPNo);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", beginDate, endDate);
                    sb.AppendLine("group by a.CheckID,a.VIP_Card,b.Goods_No,c.ColorID,c.Long");
                    // HAVING drops groups whose size total is zero, so a size that no line sold
                    // adds no rows.
                    sb.AppendFormat(" having SUM(ISNULL(S{0},0))<>0", i.ToString());
                    da.ExecuteNonQuery(sb.ToString());
                }
                else {
                    sb.Length = 0;
                    sb.AppendLine("insert into " + tbVIPCheckTmp);
                    sb.AppendLine("select a.CheckID,a.VIP_Card,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(",'S{0}' SIZE,SUM(ISNULL(S{0},0)) as Quantity \n", i);
                    sb.AppendFormat(",sum(ISNULL(S{0},0)*ISNULL(b.DiscountPrice,0)) as Amount \n",i);
                    sb.AppendLine("from [Check] a");
                    sb.AppendLine("inner join CheckGoods b on a.CheckID=b.CheckID");
                    sb.AppendLine("inner join CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
                    sb.AppendLine("where a.Posted=1");
                    sb.AppendFormat("and Exists (select 1 from {0} where VIP=a.VIP_Card) \n", tbVIPNo);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", beginDate, endDate);
                    sb.AppendLine(" group by a.CheckID,a.VIP_Card,b.Goods_No,c.ColorID,c.Long");
                    sb.AppendFormat(" having SUM(ISNULL(S{0},0))<>0", i.ToString());
                    da.ExecuteNonQuery(sb.ToString());
                }
                sb.Length = 0;
                sb.AppendLine("insert into " + tbVIPCheckTmp);
                sb.AppendLine("select a.CheckID,a.VIP_Card,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(",'S{0}' SIZE,SUM(ISNULL(S{0},0)) as Quantity \n", i);
                sb.AppendFormat(",sum(ISNULL(S{0},0)*ISNULL(b.DiscountPrice,0)) as Amount \n",i);
                sb.AppendLine("from [CheckL] a");
                sb.AppendLine("inner join CheckLGoods b on a.CheckID=b.CheckID");
                sb.AppendLine("inner join CheckLDetail c on b.CheckGoodsID=c.CheckGoodsID");
                sb.AppendLine("where a.Posted=1");
                sb.AppendFormat("and Exists (select 1 from {0} where VIP=a.VIP_Card) \n", tbVIPNo);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and a.CheckDate between '{0}' and '{1}' \n", beginDate, endDate);
                sb.AppendLine("group by a.CheckID,a.VIP_Card,b.Goods_No,c.ColorID,c.Long");
                sb.AppendFormat(" having SUM(ISNULL(S{0},0))<>0", i.ToString());
                da.ExecuteNonQuery(sb.ToString());
            }
            // Collapses rows that share all six keys and sums their quantity and amount. This
            // happens, for example, when the same key set comes from both Check and CheckL.
            sb.Length = 0;
            sb.AppendLine(" SELECT CheckID,VIP_Card,Goods_No,ColorID,Long, SIZE, SUM(Quantity) as Quantity, SUM(Amount) As Amount");
            sb.AppendLine(" INTO " + tbVIPCheck); 
            sb.AppendLine(" FROM " + tbVIPCheckTmp);
            sb.AppendLine(" GROUP BY CheckID,VIP_Card,Goods_No,ColorID,Long, SIZE");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 获取条件内VIP最后购买日期
        /// </summary>
        private void GetVIPLastCheckDate(string tbVIPLastCheckDate,string tbVIPNo) {
            // Finds each selected VIP's latest CheckDate across Check and CheckL. The max per
            // table goes into a work table, and a second max per card keeps one row per VIP. These
            // queries use neither the date range nor Posted, so the date can fall outside the
            // report period.
            string tbVIPLastCheckDateTmp = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select Vip_Card,max(CheckDate) as CheckDate ");
            sb.AppendLine("into " + tbVIPLastCheckDateTmp);
            sb.AppendLine("from [Check] a ");
            sb.AppendFormat("where Exists (select 1 from {0} where VIP=a.Vip_Card) \n", tbVIPNo);
            sb.AppendLine("group by Vip_Card");
            sb.AppendLine("");
            sb.AppendLine("insert into " + tbVIPLastCheckDateTmp);
            sb.AppendLine("select Vip_Card,max(CheckDate) as CheckDate ");
            sb.AppendLine("from [CheckL] a");
            sb.AppendFormat("where Exists (select 1 from {0} where VIP=a.Vip_Card) \n", tbVIPNo);
            sb.AppendLine("group by Vip_Card");
            sb.AppendLine("");
            sb.AppendLine("select Vip_Card,max(CheckDate) as CheckDate ");
            sb.AppendLine("into " + tbVIPLastCheckDate);
            sb.AppendLine("from " + tbVIPLastCheckDateTmp);
            sb.AppendLine("group by Vip_Card");
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 获取最终结果
        /// </summary>
        /// <param name="tbVIPCheck"></param>
        /// <param name="tbVIPLastCheckDate"></param>
        /// <returns></returns>
        private string GetResult(string tbVIPCheck,string tbVIPLastCheckDate) {
            // Selects the OutItem column list into a new result table and returns its name. Inner
            // joins drop lines whose goods, color or size row is missing; the customer joins are
            // left joins, so their columns can be null.
            string rtnTable = Generic.GetTmpTableName();           
            string outputItem = outItemHelper.OutItem;           
            sb.Length=0;
            sb.AppendLine("select " + outputItem);
            sb.AppendLine("into " + rtnTable);
            sb.AppendFormat("from {0} a \n", tbVIPCheck);
            sb.AppendFormat("inner join {0} b on a.Vip_Card=b.Vip_Card \n", tbVIPLastCheckDate);
            sb.AppendLine("inner join CustomerVIP v on v.VIP=a.Vip_Card");
            sb.AppendLine("inner join Goods g on g.Goods_No=a.Goods_No ");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine("left join Customer ct on ct.Customer_ID=v.Customer_ID");
            //原始客户中文代码
            sb.AppendLine(" LEFT JOIN CUSTOMER CV2 ON v.OriginalCustomer=CV2.CUSTOMER_ID");
            // SIZE labels such as 'S2' match vGoodsSize.FieldName for the same goods.
            sb.AppendLine("inner join vGoodsSize GS ON GS.GOODS_NO=A.GOODS_NO and a.size=gs.FieldName");
            
            sb.AppendLine(outItemHelper.GroupItem);
            // When a size column is output under grouping, DisplayIndex is added to the GROUP BY
            // so the ORDER BY below can use it.
            if(outputItem.Contains("尺码")&&outItemHelper.GroupItem.Length>0) sb.AppendLine(",gs.DisplayIndex");
            // Sorts sizes by display order: 'order by a.VIP_Card,gs.size' becomes 'order by
            // a.VIP_Card,gs.DisplayIndex'. Only the form with a leading comma is replaced.
            string orderItem = outItemHelper.OrderItem.Replace(",gs.size", ",gs.DisplayIndex");
            sb.AppendLine(orderItem);
            da.ExecuteNonQuery(sb.ToString());
            return rtnTable;
        }
    }
}
