/*
 * Builds a receivable statement for one customer over a date range and, separately, the
 * goods-level detail of a single bill. Calculate reads the filters, then fills one generated work
 * table in a fixed order: period transactions, then the opening balance, then a closing total
 * summed from both. GetResult reads that table back, ordered so the opening row comes first, the
 * transactions next and the closing row last. GetSecondDetail opens its own connection and shares
 * only the StringBuilder with the statement path.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class Rpt_ReceivableDetail
    {
        /// <summary>
        /// Shared SQL buffer; every method that builds a statement sets Length to 0 first, so no
        /// text carries over between statements.
        /// </summary>
        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        private string beginDate = "";
        private string endDate = "";
        private string CustomerID = "";
        /// <summary>
        /// Work table names are generated once per instance, so repeated Calculate calls on the
        /// same object reuse the same names.
        /// </summary>
        private string tbCustomerHappenAmount = Generic.GetTmpTableName();
        private string tbCustomerAccount = Generic.GetTmpTableName();
        private string tbCustomerAccount2 = Generic.GetTmpTableName();

        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        DataAccess da;

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; for example
        /// O'Neil becomes O''Neil. Null comes back as null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// DsCondition must be set before Calculate, since _DsCondition.Tables is read here without
        /// a null check.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // With ManualConnection set and the connection opened here, the later statements run
            // over it until pssOpenData closes it and clears the flag.
            da.ManualConnection = true;
            
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //过滤条件，根据条件过滤结果
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtEmbellishOption = _DsCondition.Tables["OtherFilter"];
                //根据ID取制定的值
                DataRow[] drs = dtEmbellishOption.Select("ID = 'customerId'");
                if (drs.Length != 0)
                {
                    CustomerID = EscapeSql(drs[0]["Data"].ToString());
                }
                drs = dtEmbellishOption.Select("ID = 'dateBegin'");
                if (drs.Length != 0)
                {
                    // beginDate must parse as a date, because GetCustomerHappenAmount passes it to
                    // Convert.ToDateTime, which throws on an empty or malformed string.
                    beginDate = EscapeSql(drs[0]["Data"].ToString());
                }
                drs = dtEmbellishOption.Select("ID = 'dateEnd'");
                if (drs.Length != 0)
                {
                    endDate = EscapeSql(drs[0]["Data"].ToString());
                }
            }
        }

        public DataSet Calculate()
        {
            // InitData must run first, because the later steps read the connection and the filter
            // fields that it sets.
            InitData();
            DataSet ds = pssOpenData();
            return ds;
        }
        private DataSet pssOpenData()
        {
            // The order matters: GetCustomerAccount2 sums every row already in the work table, so
            // the opening balance and the transactions must be inserted before it runs.
            GetCustomerHappenAmount();
            GetCustomerAccount();
            GetCustomerAccount2();
            DataSet ds = GetResult();
            da.Close();
            da.ManualConnection = false;
            // Marks all rows unchanged, so the returned DataSet reports no pending edits.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 取往来帐交易记录
        /// </summary>
        private void GetCustomerHappenAmount()
        {
            //execute 取往来帐交易记录存储过程
            da.ExecuteNonQuery(string.Format("exec pn_GetCustomerHappenAmount @Customer_ID='{0}',@StartDate='{1}',@EndDate='{2}',@DataTable={3} "
                , CustomerID, Convert.ToDateTime(beginDate).AddDays(1), endDate, tbCustomerHappenAmount));

            // Index ranks rows for the final ORDER BY: 1 is the opening balance, 2 the
            // transactions and 3 the closing total.
            da.ExecuteNonQuery(" ALTER TABLE " + tbCustomerHappenAmount + " ADD [Index] INT NULL");
            // ReceiveType carries the sign: with ReceiveType -1 and Amount 300 the stored amount
            // becomes -300, so the closing SUM subtracts it.
            da.ExecuteNonQuery(" UPDATE " + tbCustomerHappenAmount + " SET [Index] = 2, Amount = ReceiveType * Amount ");
            //店铺调入生成数据的类型就为 调出
            da.ExecuteNonQuery(" UPDATE " + tbCustomerHappenAmount + " SET [Item] = '店铺调入' WHERE  Type='调出' AND [Item] = '店铺调出' AND ReceiveType = 1 ");

            // Quantity and tag amount get the same sign flip, but only for these three type and
            // item pairs; other transaction rows keep their quantities as returned by the
            // procedure.
            da.ExecuteNonQuery(" UPDATE " + tbCustomerHappenAmount + " SET Quantity = Quantity * ReceiveType, DpAmount = DpAmount * ReceiveType WHERE Type='调出' AND [Item] = '店铺调出'  ");
            da.ExecuteNonQuery(" UPDATE " + tbCustomerHappenAmount + " SET Quantity = Quantity * ReceiveType, DpAmount = DpAmount * ReceiveType WHERE Type='仓库调出' AND [Item] = '仓库调出'  ");

            da.ExecuteNonQuery(" UPDATE " + tbCustomerHappenAmount + " SET Quantity = Quantity * ReceiveType, DpAmount = DpAmount * ReceiveType WHERE Type='退货' AND [Item] = '仓库收退货'  ");
        }
        /// <summary>
        /// 上期结存
        /// </summary>
        private void GetCustomerAccount()
        {
            //1.优先查找只有HReceivable表是否开启了月结功能，如果开启了月结功能，而且有这个日期的信息，优先使用月结数据
            //2.HReceivable没有月结，则 pn_getcustomeraccount 计算出在[X,Y] 区间内，每个店铺每天结余多少。
            string sql = string.Format(@"SELECT Amount FROM HReceivable
                                        WHERE Customer_ID='{0}' AND SaveDate='{1}'
                                       ", CustomerID, beginDate);

            // If several HReceivable rows match the customer and date, only the first one's Amount
            // is used.
            DataTable dt = da.ExecuteQueryDataTable(sql);

            if (dt.Rows.Count >= 1)
            {
                sb.Length = 0;
                sb.AppendLine(" INSERT INTO " + tbCustomerHappenAmount + " ([Index],Type,BillDate,Amount,BillId,Manual_Id) ");
                sb.AppendFormat("  SELECT 1,'上期结存','{0}',{1},'',''", beginDate, dt.Rows[0]["Amount"]);
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                da.ExecuteNonQuery(string.Format("exec pn_GetCustomerAccount @Customer_ID='{0}',@EndDate='{1}',@DataTable={2}"
                    , CustomerID, beginDate, tbCustomerAccount));

                sb.Length = 0;
                sb.AppendLine(" INSERT INTO " + tbCustomerHappenAmount + " ([Index],Type,BillDate,Amount,BillId,Manual_Id) ");
                // The whole balance table is collapsed into a single opening row. If the procedure
                // produced no rows, SUM yields NULL and the opening amount is NULL.
                sb.AppendFormat("  SELECT 1,'上期结存','{0}',SUM(YsAmount),'',''  FROM " + tbCustomerAccount + " ", beginDate);
                da.ExecuteNonQuery(sb.ToString());
            }          
        }
        /// <summary>
        /// 上期+本期发生 的总负债
        /// </summary>
        private void GetCustomerAccount2()
        {
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO " + tbCustomerHappenAmount + " ([Index],Type,BillDate,Amount,DpAmount,BillId,Manual_Id) ");
            // Sums every row, including the opening row, into the closing total. For example, an
            // opening balance of 1000 with transactions of +500 and -200 gives a closing total of
            // 1300. SQL SUM skips NULL amounts.
            sb.AppendFormat("  SELECT 3,'结存','{0}',SUM(Amount),SUM(DpAmount),'',''  FROM " + tbCustomerHappenAmount + " ", endDate);
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 输出结果集
        /// </summary>
        /// <returns></returns>
        private DataSet GetResult()
        {
            sb.Length = 0;
            sb.AppendLine(" SELECT [Type] AS 类型,");
            // ReceiveType 1 labels a row as an increase; any other value, including whatever the
            // opening and closing rows hold (their INSERTs do not set ReceiveType), falls to the
            // decrease label.
            sb.AppendLine(" case  when ReceiveType = 1 then '应收增加' when  ReceiveType = -1 then '应收减少'  else '应收减少' end  AS 核算类型 , BillDate AS 日期, BillId AS 单号");
            sb.AppendLine(" , Item AS 科目,CAST(Quantity AS INT) 数量, Amount AS 金额,DpAmount as 吊牌金额, Remark AS 备注");
            // JIZHANG '1' and '0' map to yes and no; anything else, including NULL, shows as an
            // empty string.
            sb.AppendLine(" , CASE JIZHANG WHEN '1' THEN '是' WHEN '0' THEN '否' ELSE '' END AS 记账");
            sb.AppendLine("  FROM " + tbCustomerHappenAmount + " ");
            sb.AppendLine(" ORDER BY [Index],Type,BillDate");
            return da.ExecuteQueryDataSet(sb.ToString());
        }

        #region 取二级明细的数据

        /// <summary>
        /// Opens and closes its own connection, independent of Calculate. The bill ID and customer
        /// are quote-escaped before being placed in the SQL.
        /// </summary>
        public DataTable GetSecondDetail(string billID, string type, string Customer_Id)
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            billID = EscapeSql(billID);
            Customer_Id = EscapeSql(Customer_Id);

            // The count from GetSizeCount sets how many size columns the SizeField helpers
            // generate, in both the first query and the second.
            int num = Torvoza.Common.Dal.Commons.GetSizeCount();
            string tableName = Generic.GetTmpTableName();

            string groupField = "", key = "", keyField = "", detailTable = "", detailKeyField = "", detailGoodsTable = "", billTable = "";
            string joinTableOtherfilter = "a.Customer_ID",
                   joinTableWarehouse = "a.Warehouse_No";

            sb.Length = 0;
            sb.AppendLine(" Select ");

            // type must be one of the five handled values; for any other value the bill, detail
            // and key names stay empty and the statement has no source table.
            switch (type)
            {
                case "出货":
                    sb.AppendLine(" a.DeliveryID AS BillID,a.Warehouse_No AS Warehouse_No ,a.Customer_id AS Customer_ID,a.Delivery_Date AS BillDate");
                    sb.AppendLine(" ,p.DpPricebyBatch as UnitPrice,b.UnitPrice as BalancePrice,b.Discount");
                    groupField = "a.DeliveryID,a.Warehouse_No,a.Customer_id,a.Delivery_Date,b.BalancePrice,b.UnitPrice,b.Discount,p.DpPricebyBatch";
                    key = "DeliveryID";
                    keyField = "DeliveryGoodsID";
                    billTable = "Delivery";
                    detailTable = "DeliveryGoods";
                    detailGoodsTable = "DeliveryDetail";
                    break;
                case "调出":
                    sb.AppendLine(" a.ShopToutID AS BillID,'' AS Warehouse_No ,a.ToutShop AS Customer_ID,a.Tout_Date AS BillDate");

                    // When the bill's receiving shop is the queried customer, the in-price and
                    // plain discount are shown; otherwise the balance price and LoadOutDiscount
                    // are shown. The identical CASE expressions are repeated in groupField,
                    // because GROUP BY must match the select list.
                    sb.AppendLine(string.Format(" ,(case when ltrim(rtrim(a.TinShop))='{0}' then b.InPrice else b.BalancePrice end) as BalancePrice,p.DpPricebyBatch AS UnitPrice,(case when ltrim(rtrim(a.TinShop))='{0}' then b.Discount  else b.LoadOutDiscount end) AS Discount", Customer_Id));
                    groupField = string.Format(" a.ShopToutID,a.ToutShop,a.Tout_Date,(case when ltrim(rtrim(a.TinShop))='{0}' then b.InPrice else b.BalancePrice end),p.DpPricebyBatch,(case when ltrim(rtrim(a.TinShop))='{0}' then b.Discount  else b.LoadOutDiscount end)", Customer_Id);

                    key = "ShopToutID";
                    keyField = "ShopToutGoodsID";
                    billTable = "ShopTout";
                    detailTable = "ShopToutGoods";
                    detailGoodsTable = "ShopToutDetail";

                    // Transfers have no warehouse column, so the sending shop drives the customer
                    // and price joins and the warehouse join compares against an empty string.
                    joinTableOtherfilter = "a.ToutShop";
                    joinTableWarehouse = " '' ";
                    break;
                case "退货":
                    sb.AppendLine(" a.PureceiptID AS BillID,a.Warehouse_No AS Warehouse_No ,a.Customer_ID AS Customer_ID,a.Receipt_Date AS BillDate");
                    sb.AppendLine(" ,b.BalancePrice,p.DpPricebyBatch AS UnitPrice,b.Discount");
                    groupField = " a.PureceiptID, a.Warehouse_No,a.Customer_ID,a.Receipt_Date,b.BalancePrice,p.DpPricebyBatch,b.Discount";
                    key = "PureceiptID";
                    keyField = "PuReceiptSSGoodsID";
                    billTable = "Pureceipt";
                    detailTable = "PuReceiptSSGoods";
                    detailGoodsTable = "PuReceiptSSDetail";
                    break;
                case "核销":
                    sb.AppendLine(" a.CheckID AS BillID,a.Warehouse_No AS Warehouse_No ,a.Customer_ID AS Customer_ID,a.CheckDate AS BillDate");
                    sb.AppendLine(" ,b.BalancePrice,p.DpPriceByRetail AS UnitPrice,b.Discount ");
                    groupField = "a.CheckID,a.Warehouse_No,a.Customer_ID,a.CheckDate,b.BalancePrice,p.DpPriceByRetail,b.Discount";
                    key = "CheckID";
                    keyField = "CheckGoodsID";
                    billTable = "vn_Check";
                    detailTable = "vn_CheckGoods";
                    detailGoodsTable = "vn_CheckDetail";
                    break;
                case "仓库调出":
                    sb.AppendLine(" a.DeliveryID AS BillID, '' AS Warehouse_No ,a.Customer_ID AS Customer_ID,a.Delivery_Date AS BillDate");
                    // Unlike the other cases, the tag price here comes from the goods master table
                    // rather than the price view.
                    sb.AppendLine(" ,b.BalancePrice,g.UnitPrice,b.Discount ");
                    groupField = "a.DeliveryID,a.Customer_ID,a.Delivery_Date,b.BalancePrice,g.UnitPrice,b.Discount";
                    key = "DeliveryID";
                    keyField = "DeliveryGoodsID";
                    billTable = "Delivery";
                    detailTable = "DeliveryGoods";
                    detailGoodsTable = "DeliveryDetail";
                    break;
            }
            sb.AppendLine(" ,a.Manual_ID,W.Warehouse_Na,CU.Abbrev,a.PostedDate,a.Operator,a.PostUser,a.Input_Date,R.UserName AS OperatorName");
            sb.AppendLine(" ,R2.UserName AS PostName,b.Goods_No,G.Goods_name,c.ColorID");
            sb.AppendLine(" ,vgc.Color,c.Long");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(num, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(num, "c."));
            sb.AppendLine(" ,MIN(G.Size_Class) AS Size_Class");
            // The first stage writes per-detail rows into a generated table, so the second query
            // can aggregate them again.
            sb.AppendLine("into " + tableName);

            sb.AppendFormat(" FROM {0} a ", billTable);
            sb.AppendFormat(" INNER JOIN {0} b ON a.{1}=b.{1}", detailTable, key);
            sb.AppendFormat(" INNER JOIN {0} c on b.{1}=c.{1}", detailGoodsTable, keyField);
            sb.AppendFormat(" Left join Warehouse W on W.Warehouse_No={0}", joinTableWarehouse);
            sb.AppendFormat(" Left join Customer CU on CU.Customer_ID={0}", joinTableOtherfilter);
            sb.AppendFormat(" LEFT JOIN vGoodsDpPrice p ON b.Goods_No=p.Goods_No AND {0} = p.Customer_ID ", joinTableOtherfilter);
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=b.Goods_No and vgc.ColorID=c.ColorID");
            sb.AppendLine(" INNER join Goods G on G.Goods_No=b.Goods_No");
            // These are inner joins, so a bill whose Operator or PostUser has no row in [Right]
            // yields no detail at all.
            sb.AppendLine(" INNER join [Right] R on R.UserNo=a.Operator");
            sb.AppendLine(" INNER join [Right] R2 on R2.UserNo=a.PostUser");
            sb.AppendLine(" Where a." + key + "='" + billID + "'");

            // These columns must stay in step with the select list added after the switch; any
            // non-aggregated column missing here makes the GROUP BY fail.
            groupField += ",a.Manual_ID,W.Warehouse_Na,CU.Abbrev,a.PostedDate,a.Operator,a.PostUser,a.Input_Date,R.UserName,R2.UserName,b.Goods_No,G.Goods_name,c.ColorID,vgc.Color,c.Long";

            sb.AppendLine(" GROUP BY " + groupField);
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;

            sb.AppendLine(" Select Size_Class,A.BillID 单号,A.Manual_ID AS 手工单号,A.Warehouse_No AS 仓库编号,A.Warehouse_Na AS 仓库名称,A.Customer_id AS 店铺编号,A.Abbrev AS 店铺简称");
            sb.AppendLine(" ,A.Operator AS 操作员,A.PostUser AS 审核人,A.Input_Date AS 录入日期,A.BillDate AS 单据日期");
            // Amounts are price times quantity summed per group; for example, a balance price of
            // 50 with quantities 2 and 3 gives a settlement amount of 250.
            sb.AppendLine(" ,A.PostedDate AS 审核日期,A.Goods_No AS 货号,A.Goods_name AS 货品名称,A.BalancePrice AS 结算价,SUM(A.BalancePrice*a.Quantity) AS 结算额,A.UnitPrice AS 吊牌价,SUM(A.UnitPrice*a.Quantity) AS 吊牌额,A.Discount AS 折扣");
            sb.AppendLine(" ,A.ColorID AS 颜色编号,A.Color AS 颜色说明,A.Long 内长");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(num, "a.", ""));
            sb.AppendLine(" ,SUM(A.Quantity) AS 数量");
            sb.AppendLine(" FROM " + tableName + " A ");
            sb.AppendLine(" GROUP BY a.BillID,a.Manual_ID,a.Warehouse_No,a.Customer_id,a.Warehouse_No,a.Warehouse_Na,a.Customer_id,a.Abbrev,a.Operator");
            sb.AppendLine(" ,a.PostUser,a.Input_Date,a.BillDate ,a.PostedDate,a.Goods_No,a.Goods_name,a.ColorID,a.BalancePrice,a.UnitPrice,a.Discount,a.Size_Class,A.Color,A.Long");
            DataTable dtResult = da.ExecuteQueryDataTable(sb.ToString());
            // The connection is closed only after the result table has been read.
            da.Close();
            da.ManualConnection = false;
            return dtResult;
        }
        #endregion
    }
}
