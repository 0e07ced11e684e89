/*
 * Builds a per-receipt, per-item and per-card detail report by filling a temporary SQL table in
 * several passes, then grouping it into a result table. Calculate first runs InitData, which opens
 * one connection and reads the condition dataset into fields: the customer filter table, payment
 * list, date range and extra output columns. pssOpenData then creates the work table and a table
 * of qualifying receipt IDs. It inserts sales, gift-voucher, point-deduction, card-redemption and
 * card top-up rows, each tagged with its own Num. GetResult computes net sales, groups the rows
 * and returns the result. DsCondition and UserNo must be set before Calculate.
 */
using System;
using System.Data;
using Dorvitec.DB;
using Torvoza.Common.Dal;
using System.Text;
namespace Dorvitec.Business.ReportBusiness
{
  /// <summary>
  /// 卡单品明细表类
  /// </summary>
  public class RptCardDetailGoods
  {
    /// <summary>
    /// InitData reads the "OtherFilter" table without checking that it exists and passes the
    /// "OutItem" table to GetOutItem; "CustomerFilter" is optional.
    /// </summary>
    private DataSet _DsCondition;//查询条件数据集
    private string _UserNo;//当前操作用户的用户号

    /// <summary>
    /// Every insert keeps only rows whose customer ID appears in this table's ID column.
    /// </summary>
    private string tbCustomerFilter;//客户查询表名
    /// <summary>
    /// Stays null when the filter has no "Payment" row, and GetCheckIDTable then adds no payment
    /// condition.
    /// </summary>
    private string strPaymentFilter;//结算方式查询字符串
    /// <summary>
    /// If no DateBegin or DateEnd row exists, the value stays default(DateTime). _DateEnd also sets
    /// the cost calculation date.
    /// </summary>
    private DateTime _DateBegin,_DateEnd;//日期
    /// <summary>
    /// Created per Calculate call with ManualConnection set to true; pssOpenData closes it and
    /// clears the flag at the end.
    /// </summary>
    private DataAccess da;
    #region 构造函数
    public RptCardDetailGoods()
    {
    }
    #endregion
    #region 查询条件DataSet
    /// <summary>
    /// 查询条件DataSet
    /// </summary>
    public DataSet DsCondition
    {
      set { _DsCondition = value; }
    }
    #endregion

    #region USER NO
    /// <summary>
    /// USER NO
    /// </summary>
    public string UserNo
    {
      set { _UserNo = value; }
    }
    #endregion
    #region 准备计算需要的各种数据
    private void InitData()
    {
      da = new DataAccess();
      da.ManualConnection = true;
      da.Connection = da.NewConnection();
      // The connection is opened only when it is still closed.
      if (da.Connection.State == ConnectionState.Closed)
      {
        da.Open();
      }
      #region 客户
      // Without a CustomerFilter table, null is passed instead; the user number is passed in both
      // branches.
      if (_DsCondition.Tables.Contains("CustomerFilter"))
        tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], this._UserNo);
      else
        tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
      #endregion
      DataRow[] rows;
      #region 结算方式过滤字符串
      // Only the first matching row is used if several share the ID.
      rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'Payment'");
      if (rows.Length > 0)
        strPaymentFilter = rows[0]["DATA"].ToString();
      #endregion
      #region 日期
      rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
      if (rows.Length > 0)
        _DateBegin = Convert.ToDateTime(rows[0]["Data"].ToString());
      rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
      if (rows.Length > 0)
        _DateEnd = Convert.ToDateTime(rows[0]["Data"].ToString());
      #endregion
      // Supplies the extra select columns and the grouping clause that GetResult splices into its
      // query.
      outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
    }
    #endregion

    #region  生成报表结果数据集
    /// <summary>
    /// Each call re-reads the conditions and builds fresh temporary tables.
    /// </summary>
    public DataSet Calculate()
    {
      this.InitData();//初始数据
      return pssOpenData();
    }

    #endregion

    #region 报表结果数据
    /// <summary>
    /// 刷新报表数据
    /// </summary>
    private DataSet pssOpenData()
    {
      // tbCheckID must exist before the three inserts that join it, and GetResult must run last
      // because it derives 销售额 from the columns the inserts fill. InsertDepositCard does not take
      // tbCheckID, so top-ups are not filtered by payment method.
      string tbReport = Generic.GetTmpTableName();//报表
      CreateTable(tbReport);//创建报表结果表
      string tbCheckID = GetCheckIDTable();//满足结算方式的单据号
      InsertCheckData(tbReport, tbCheckID);//插入销售数据
      InsertDepositCard(tbReport);//插入卡增提数据
      InsertDepositCardUse(tbReport, tbCheckID);//插入提货数据

      InsertCheckPayLJ(tbReport, tbCheckID);//插入礼金券
      InsertCheckPayDJ(tbReport, tbCheckID);//插入抵减积分

      //得到最终结果
      DataSet ds = GetResult(tbReport);
      da.Close();
      da.ManualConnection = false;
      ds.AcceptChanges();
      return ds;
    }
    /// <summary>
    /// Only CreateTable uses this shared builder, and it resets it first; the other methods build
    /// their SQL in local builders.
    /// </summary>
    private StringBuilder sb = new StringBuilder();
    private OutItemHelper outItemHelper = new OutItemHelper();

    #region CreateTable
    private void CreateTable(string tbReport)
    {
      sb.Length = 0;
      sb.AppendLine("CREATE TABLE " + tbReport);
      // Num marks the source of each row: 1 sales, 2 gift voucher, 3 point deduction, 4 card
      // redemption, 5 top-up. GetResult groups and orders by Num, so rows of different kinds stay
      // separate.
      sb.AppendLine("(Num INT NULL,");
      sb.AppendLine("店铺 VARCHAR(50) NULL,");
      sb.AppendLine("[日期] DATETIME NULL,");
      sb.AppendLine("[单号] VARCHAR(50) NULL,");
      sb.AppendLine("[VIP卡号] VARCHAR(50) NULL,");
      sb.AppendLine("[交易号] VARCHAR(50) NULL,");
      sb.AppendLine("[货号] VARCHAR(50) NULL,");
      sb.AppendLine("[数量] NUMERIC(30,0) NULL,");
      sb.AppendLine("[生意额] NUMERIC(30,2) NULL,");
      sb.AppendLine("[增提实收金额] NUMERIC(30,2) NULL,");
      sb.AppendLine("[增提面值金额] NUMERIC(30,2) NULL,");
      sb.AppendLine("[礼金券] NUMERIC(30,2) NULL,");
      sb.AppendLine("[积分抵减金额] NUMERIC(30,2) NULL,");
      sb.AppendLine("[提货金额] NUMERIC(30,2) NULL,");
      sb.AppendLine("[积分] NUMERIC(30,2) NULL,");
      sb.AppendLine("[销售额] NUMERIC(30,2) NULL,");
      sb.AppendLine("[成本单价] NUMERIC(30,2) NULL,");
      sb.AppendLine("[成本额] NUMERIC(30,2) NULL)");
      da.ExecuteNonQuery(sb.ToString());
    }
    #endregion

    #region GetCheckIDTable
    /// <summary>
    /// 按照结算方式生成满足条件的单据号数据
    /// </summary>
    private string GetCheckIDTable()
    {
      string tbResult = Generic.GetTmpTableName();
      StringBuilder sb = new StringBuilder();
      // SELECT INTO creates the table. With no payment filter, every receipt that has any CheckPay
      // row qualifies, and each CheckID appears once.
      sb.AppendFormat("SELECT DISTINCT cp.CheckID INTO [{0}] \n", tbResult);
      sb.AppendLine("     FROM CheckPay cp");
      sb.AppendLine("     INNER JOIN RetailPayment RP ON RP.PAYMENTID=CP.PAYMENTID");
      if (!string.IsNullOrEmpty(strPaymentFilter))
      {
        sb.AppendFormat("     WHERE RP.PaymentName IN ({0}) \n", QuotePaymentList(strPaymentFilter));
      }
      sb.AppendLine("GROUP BY cp.CheckID");
      da.ExecuteNonQuery(sb.ToString());
      return tbResult;
    }

    /// <summary>
    /// 将结算方式列表逐项重新生成为字符串常量
    /// </summary>
    private static string QuotePaymentList(string filter)
    {
      // Re-quotes each payment name as an SQL literal. The leading '-1' keeps the IN list valid
      // even when no items parse. Example: Cash, 'A''B',Card becomes '-1','Cash','A''B','Card'.
      StringBuilder list = new StringBuilder("'-1'");
      StringBuilder item = new StringBuilder();
      bool inQuote = false, hasItem = false;
      // The loop runs one step past the end so that the virtual comma on the next line flushes the
      // last item.
      for (int i = 0; i <= filter.Length; i++)
      {
        char c = i < filter.Length ? filter[i] : ',';
        // Inside quotes every character is literal, including commas and spaces. A doubled quote
        // yields one quote, and a single quote closes the item.
        if (inQuote && i < filter.Length)
        {
          if (c != '\'') item.Append(c);
          else if (i + 1 < filter.Length && filter[i + 1] == '\'') { item.Append(c); i++; }
          else inQuote = false;
        }
        else if (c == '\'') { inQuote = true; hasItem = true; }
        else if (c == ',')
        {
          // Empty items such as ",," are skipped because hasItem is false. Any quote inside an
          // item is doubled again for SQL.
          if (hasItem) list.Append(",'").Append(item.ToString().Replace("'", "''")).Append("'");
          item.Length = 0;
          hasItem = false;
          inQuote = false;
        }
        else if (!char.IsWhiteSpace(c)) { item.Append(c); hasItem = true; }
      }
      return list.ToString();
    }
    #endregion

    #region 基本数据
    #region 销售数据
    /// <summary>
    /// 插入销售数据
    /// </summary>
    /// <param name="tbReport"></param>
    private void InsertCheckData(string tbReport, string tbCheckID)
    {
      string tbCost = Generic.GetTmpTableName();//成本表
      // Cost prices are computed as of _DateEnd. Because of the LEFT JOIN, goods without a cost
      // get a NULL 成本单价 and a cost amount of 0 through ISNULL.
      new CostHelper(da).CalCost("Goods", "Goods_No", _DateEnd, ref tbCost);//计算货品的成本
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("INSERT INTO {0}(Num,店铺,日期,单号,货号,数量,生意额,成本单价,成本额) \n", tbReport);
      // Produces one row per receipt and item, with 生意额 equal to quantity times DISCOUNTPRICE.
      sb.AppendLine("SELECT 1,A.CUSTOMER_ID,A.CHECKDATE,A.CHECKID,B.GOODS_NO,SUM(B.QUANTITY),SUM(B.QUANTITY*DISCOUNTPRICE)");
      sb.AppendLine("         ,C.COSTPRICE,SUM(ISNULL(B.QUANTITY,0)*ISNULL(C.COSTPRICE,0))");
      sb.AppendLine("     FROM [CHECK] A INNER JOIN CHECKGOODS B ON A.CHECKID=B.CHECKID");
      sb.AppendFormat("   LEFT JOIN {0} C ON B.GOODS_NO=C.GOODS_NO \n", tbCost);
      sb.AppendFormat("   INNER JOIN {0} T on a.CHECKID=t.CHECKID \n", tbCheckID);
      sb.AppendFormat("     WHERE A.POSTED=1 AND EXISTS(SELECT ID FROM {0} WHERE ID=A.CUSTOMER_ID) \n", tbCustomerFilter);
      // Dates are written in the current culture's short date format and embedded as string
      // literals.
      sb.AppendFormat("           AND A.CHECKDATE BETWEEN '{0}' AND '{1}' \n",
        _DateBegin.ToShortDateString(), _DateEnd.ToShortDateString());
      sb.AppendLine("GROUP BY A.CUSTOMER_ID,A.CHECKDATE,A.CHECKID,B.GOODS_NO,C.COSTPRICE");
      da.ExecuteNonQuery(sb.ToString());
    }
    #endregion

    #region 增提数据
    /// <summary>
    /// 插入卡增提数据
    /// </summary>
    /// <param name="tbReport"></param>
    private void InsertDepositCard(string tbReport)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("INSERT INTO {0} (Num,[VIP卡号],店铺,日期,增提实收金额,增提面值金额,成本额,交易号)", tbReport);
      // Face value is Amount plus Bounty, and cost is Amount times Amount/(Amount+Bounty).
      // Example: Amount 100 and Bounty 25 give a face value of 125, a ratio of 0.8 and a cost of
      // 80. Only rows with an empty type are included.
      sb.AppendLine("SELECT 5,CardID,CUSTOMER_ID,DepositTime,SUM(Amount),SUM(ISNULL(AMOUNT,0)+ISNULL(Bounty,0))");
      sb.AppendLine("         ,SUM(ISNULL(AMOUNT,0)*(ISNULL(Amount,0)/(ISNULL(AMOUNT,0)+ISNULL(Bounty,0))))");
      sb.AppendLine("         ,SequenceNo");
      sb.AppendLine("     FROM DepositCard a");
      sb.AppendFormat("     WHERE  EXISTS(SELECT ID FROM {0} WHERE ID=a.CUSTOMER_ID)", tbCustomerFilter);
      // The bounds are widened to cover the whole first and last days.
      sb.AppendFormat("       AND DepositTime >= '{0}' AND DepositTime<='{1}' and isnull([type],'')=''",
        _DateBegin.ToShortDateString() + " 0:00:00", _DateEnd.ToShortDateString() + " 23:59:59");
      sb.AppendLine("   GROUP BY CUSTOMER_ID,DepositTime,ISNULL(Amount,0)/(ISNULL(AMOUNT,0)+ISNULL(Bounty,0)),CardID,SequenceNo");
      da.ExecuteNonQuery(sb.ToString());
    }
    #endregion

    #region 卡提货数据
    /// <summary>
    /// 插入提货数据
    /// </summary>
    /// <param name="tbReport"></param>
    /// <param name="tbCheckID"></param>
    private void InsertDepositCardUse(string tbReport, string tbCheckID)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("INSERT INTO {0} (Num,[VIP卡号],店铺,日期,单号,提货金额,交易号) \n", tbReport);
      // The row is filtered by Checktime but stored with CHECKDATE from the receipt.
      sb.AppendLine("     SELECT 4,CARDID,B.CUSTOMER_ID,B.CHECKDATE,B.CHECKID,SUM(Amount),SequenceNo");
      sb.AppendLine("FROM  DepositCardUse A");
      sb.AppendLine("     INNER JOIN dbo.[Check] B ON A.CheckID=B.CheckID");
      sb.AppendFormat("   INNER JOIN {0} T on a.CHECKID=t.CHECKID \n", tbCheckID);
      sb.AppendFormat("     WHERE  EXISTS(SELECT ID FROM {0} WHERE ID=B.CUSTOMER_ID) \n", tbCustomerFilter);
      sb.AppendFormat("             AND Checktime BETWEEN '{0}' AND '{1}' \n",
        _DateBegin.ToShortDateString() + " 0:00:00", _DateEnd.ToShortDateString() + " 23:59:59");
      sb.AppendLine("     GROUP BY B.CUSTOMER_ID,B.CHECKDATE,B.CHECKID,CARDID,SequenceNo ");
      da.ExecuteNonQuery(sb.ToString());
    }
    #endregion
    #endregion

    #region 结算数据
    #region 礼金券
    /// <summary>
    /// 插入礼金券
    /// </summary>
    private void InsertCheckPayLJ(string tbReport, string tbCheckID)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("INSERT INTO {0} ([Num],店铺,日期,单号,礼金券) \n", tbReport);
      // Counts the used amount: PayMoney 50 with Balance 8 adds 42. Only the payment named 礼金券 is
      // included.
      sb.AppendLine("     SELECT 2,B.CUSTOMER_ID,B.Checktime,B.CHECKID,SUM(ISNULL(PayMoney,0)-ISNULL(Balance,0)) ");
      sb.AppendLine("     FROM  CheckPay A");
      sb.AppendLine("     INNER JOIN dbo.[Check] B ON A.CheckID=B.CheckID");
      sb.AppendFormat("   INNER JOIN {0} T on a.CHECKID=t.CHECKID \n", tbCheckID);
      sb.AppendLine("     INNER JOIN RetailPayment C ON A.PAYMENTID=C.PAYMENTID");
      sb.AppendLine("     WHERE C.PaymentName='礼金券'");
      sb.AppendFormat("       AND  EXISTS(SELECT ID FROM {0} WHERE ID=B.CUSTOMER_ID) \n", tbCustomerFilter);
      sb.AppendFormat("       AND Checktime BETWEEN '{0}' AND '{1}' \n",
        _DateBegin.ToShortDateString() + " 0:00:00", _DateEnd.ToShortDateString() + " 23:59:59");
      sb.AppendLine("     GROUP BY B.CUSTOMER_ID,B.Checktime,B.CHECKID");
      da.ExecuteNonQuery(sb.ToString());
    }
    #endregion

    #region 抵减积分
    /// <summary>
    /// 插入抵减积分
    /// </summary>
    private void InsertCheckPayDJ(string tbReport, string tbCheckID)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("INSERT INTO {0} (Num,[VIP卡号],店铺,日期,单号,积分抵减金额) \n", tbReport);
      // Same as the voucher pass, for the payment named 抵减积分, but this pass also records the
      // receipt's VIP card.
      sb.AppendLine("     SELECT 3,B.VIP_CARD,B.CUSTOMER_ID,B.Checktime,B.CHECKID,SUM(ISNULL(PayMoney,0)-ISNULL(Balance,0)) ");
      sb.AppendLine("     FROM  CheckPay A");
      sb.AppendLine("     INNER JOIN dbo.[Check] B ON A.CheckID=B.CheckID");
      sb.AppendFormat("   INNER JOIN {0} T on a.CHECKID=t.CHECKID \n", tbCheckID);
      sb.AppendLine("     INNER JOIN RetailPayment C ON A.PAYMENTID=C.PAYMENTID");
      sb.AppendLine("     WHERE C.PaymentName='抵减积分'");
      sb.AppendFormat("       AND  EXISTS(SELECT ID FROM {0} WHERE ID=B.CUSTOMER_ID) \n", tbCustomerFilter);
      sb.AppendFormat("       AND Checktime BETWEEN '{0}' AND '{1}' \n",
        _DateBegin.ToShortDateString() + " 0:00:00", _DateEnd.ToShortDateString() + " 23:59:59");
      sb.AppendLine("     GROUP BY B.CUSTOMER_ID,B.Checktime,B.CHECKID,B.VIP_CARD");
      da.ExecuteNonQuery(sb.ToString());
    }
    #endregion
    #endregion

    #region 最终结果数据
    /// <summary>
    /// 计算最终结果
    /// </summary>
    /// <returns></returns>
    private DataSet GetResult(string tbReport)
    {
      StringBuilder sb = new StringBuilder();
      // Each insert fills only its own columns, so a sales row gets 销售额 = 生意额, while a voucher row
      // of 42 gets -42. Summed across kinds, this yields net sales per receipt.
      sb.AppendFormat("UPDATE {0} SET 销售额=ISNULL(生意额,0)+ISNULL(增提实收金额,0)-(ISNULL(礼金券,0))-(ISNULL(提货金额,0))-(ISNULL(积分抵减金额,0))",
        tbReport);
      da.ExecuteNonQuery(sb.ToString());
      #region 扩展列
      string outItem = outItemHelper.OutItem;
      if (!string.IsNullOrEmpty(outItem)) outItem = "," + outItem;
      #endregion

      #region 成本列
      // Cost columns are included only when the user has read rights on BrowseCostPrice; otherwise
      // they are left out entirely.
      bool isHasCost = Generic.IsHasRight(this._UserNo, "BrowseCostPrice", RightType.ReadRec);
      string strCostItem = string.Empty;
      if (isHasCost)//有浏览成本的权限
      {
        strCostItem += ",成本单价,SUM(成本额) 成本额";
      }
      #endregion

      #region 生成最终结果
      string tbResult = Generic.GetTmpTableName();
      sb.Length = 0;
      // The store is shown as "ID(abbrev)", and date style 23 gives yyyy-mm-dd.
      sb.AppendFormat("SELECT rtrim(CT.CUSTOMER_ID)+'('+rtrim(CT.ABBREV)+')' 店铺,CONVERT(VARCHAR(50),日期,23) 日期,单号,[VIP卡号],交易号,货号{0}", outItem);
      sb.AppendLine(",SUM(数量)数量,SUM(生意额) 生意额,SUM(增提实收金额)增提实收金额");
      sb.AppendLine(",SUM(增提面值金额)增提面值金额,SUM(礼金券)礼金券,SUM(积分抵减金额)积分抵减金额");
      sb.AppendLine(",SUM(提货金额)提货金额,SUM(销售额)销售额");
      sb.AppendFormat("{0} \n", strCostItem);
      sb.AppendLine(" INTO " + tbResult);
      sb.AppendFormat("   FROM {0} A\n", tbReport);
      sb.AppendLine("     INNER JOIN CUSTOMER CT ON CT.CUSTOMER_ID=A.店铺");
      // The LEFT JOIN keeps rows that have no item number, such as voucher and top-up rows.
      sb.AppendLine("     LEFT JOIN GOODS G ON G.GOODS_NO=A.货号");
      // When GroupItem is not empty, it replaces the GROUP BY keyword and is followed by a comma,
      // so it must begin with that keyword itself. Grouping includes Num and 成本单价.
      sb.AppendFormat("   {0} rtrim(CT.CUSTOMER_ID)+'('+rtrim(CT.ABBREV)+')',CONVERT(VARCHAR(50),日期,23),单号,货号,成本单价,Num,[VIP卡号],交易号 \n",
        outItemHelper.GroupItem.Length > 0 ? outItemHelper.GroupItem + "," : "GROUP BY ");
      sb.AppendLine("     ORDER BY rtrim(CT.CUSTOMER_ID)+'('+rtrim(CT.ABBREV)+')',单号,CONVERT(VARCHAR(50),日期,23),Num");
      da.ExecuteNonQuery(sb.ToString());
      #endregion

      // The grouped temporary table is turned into the returned DataSet by the paging helper.
      DataSet ds = Generic.BuildPageDataTable(da, tbResult);
      return ds;
    }
    #endregion
    #endregion
  }
}
