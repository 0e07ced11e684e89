/*
 * Builds the transfer-out tracking report, which sets each posted shop transfer-out line beside
 * its matching transfer-in quantities, per size. Calculate runs InitData to open one connection
 * and build the sending-shop, receiving-shop and goods filter tables and the output items.
 * pssOpenData then chains statements through global temp tables. These hold the posted
 * transfer-out lines, the type 2 transfer-in lines tied to those bills, and a merge of the two
 * keyed on bill, goods, colour and length. A final grouped report table is shaped by the output
 * items, and a size-group table is added to the result. The connection is disposed in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;


namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 调拨出品跟踪表
    /// </summary>
    public class Rpt_MoveOutTrack
    {
        private DataSet _DsCondition;
        /// <summary>
        /// 条件
        /// </summary>
        public DataSet DsCondition { set { _DsCondition = value; } }

        private string _UserNo;
        /// <summary>
        /// 操作人
        /// </summary>
        public string UserNo { set { _UserNo = value; } }

        private StringBuilder sb = new StringBuilder();
        //查询开始日期
        private DateTime dateBegin = DateTime.MinValue;
        //查询结束日期
        private DateTime dateEnd = DateTime.MinValue;

        private string orderType = string.Empty;

        //客户1(发货方)
        private string tbCustomer1Filter;
        //客户2(收货方)
        private string tbCustomer2Filter;
        //商品
        private string tbGoodsFilter;
        // 出品项目信息
        private OutItemHelper outItemHelper = new OutItemHelper();
        //尺码个数
        private int intSizeCount = Commons.GetSizeCount();

        /// <summary>
        /// Created in InitData with ManualConnection set, so every filter table and temp-table
        /// statement of a run goes through one open connection.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// 初始化基础数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();

            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // 客户1查询条件
            if (_DsCondition.Tables.Contains("Customer1Filter"))
            {
                // Each filter table is built from the caller's condition table if one is present,
                // otherwise with null in its place. Customer1 is later matched to the sending shop
                // and Customer2 to the receiving shop.
                tbCustomer1Filter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["Customer1Filter"], _UserNo);
            }
            else
            {
                tbCustomer1Filter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // 客户2查询条件
            if (_DsCondition.Tables.Contains("Customer2Filter"))
            {
                tbCustomer2Filter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["Customer2Filter"], _UserNo);
            }
            else
            {
                tbCustomer2Filter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // 商品查询条件
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }

            // 出品项目
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }
        /// <summary>
        /// 查询报表的数据
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                // Disposes the connection rather than calling Close. da is null only when InitData
                // failed before creating it.
                if (da != null && da.Connection != null)
                {
                    da.Connection.Dispose();
                }
            }
        }

        /// <summary>
        /// 查询报表的数据
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            // strSum and strSum2 start with 0, so every size term can be appended as +ISNULL(...).
            // With no sizes, each total is just 0.
            StringBuilder strSum = new StringBuilder();
            strSum.Append("0");
            StringBuilder strSum2 = new StringBuilder();
            strSum2.Append("0");
            //尺码(调出/调入)
            StringBuilder strSize = new StringBuilder();
            StringBuilder strSize2 = new StringBuilder();
            //尺码ISNULL
            StringBuilder strShopToutSize = new StringBuilder();
            StringBuilder strShopTinSize = new StringBuilder();
            //调拨SUM用
            StringBuilder strShopTinSize2 = new StringBuilder();
            StringBuilder strShopToutSize2 = new StringBuilder();
            //调拨SUM用
            StringBuilder strSItemout = new StringBuilder();
            StringBuilder strSItemin = new StringBuilder();

            string tmpSellItemOut;
            string tmpSellItemIn;
            string tmpItemSell;
            // Builds one fragment per size column S1..Sn. For intSizeCount = 2, strSum becomes
            // 0+ISNULL(ShopTout$S1,0)+ISNULL(ShopTout$S2,0), and strSItemin becomes ,SUM(S1)
            // S1,SUM(S2) S2.
            for (int i = 1; i <= intSizeCount; i++)
            {
                strShopToutSize.AppendFormat(",ShopTout$S{0}", i);
                strShopTinSize.AppendFormat(",ShopTin2$S{0}", i);
                strSum.AppendFormat("+ISNULL(ShopTout$S{0},0)", i);
                strSum2.AppendFormat("+ISNULL(ShopTin2$S{0},0)", i);

                strSItemout.AppendFormat(",S{0}", i);
                strSItemin.AppendFormat(",SUM(S{0}) S{0}", i);
                strShopToutSize2.AppendFormat(",SUM(a.S{0}) ShopTout$S{0}", i);
                strShopTinSize2.AppendFormat(",SUM(b.S{0}) ShopTin2$S{0}", i);
                // strSize and strSize2 become the report's per-size columns, labelled 店铺调出 and
                // 店铺调入 before the $ separator.
                strSize.AppendFormat(",SUM(ShopTout$S{0}) [店铺调出$S{0}]", i);
                strSize2.AppendFormat(",SUM(ShopTin2$S{0}) [店铺调入$S{0}]", i);
            }

            // 商品店铺调拨数据临时表
            tmpSellItemOut = "##" + Guid.NewGuid().ToString("N");
            //条件设置参数项
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Returns AND clauses on alias a, the ShopTout bill, and puts their parameters into
            // lstPs. Only the first statement below receives those parameters.
            string strOtherFilter = GetOtherFilterString(ref lstPs);
            // Reads posted transfer-out bills only. Lines are grouped down to bill, shops, goods,
            // prices, colour and length, with each size summed into S1..Sn.
            string sqlText = @"SELECT a.ShopToutID,a.ToutShop,a.TinShop,b.Goods_No,b.UnitPrice,b.BalancePrice,c.ColorID,c.Long{2}
                    INTO [{0}]
                    FROM ShopTout a
                        INNER JOIN ShopToutGoods b ON a.ShopToutID=b.ShopToutID
                        INNER JOIN ShopToutDetail c ON b.ShopToutGoodsID=c.ShopToutGoodsID
                    WHERE a.Posted=1 {3} {4} {5} {6}
                    GROUP BY a.ShopToutID,a.ToutShop,a.TinShop,b.Goods_No,b.UnitPrice,b.BalancePrice,c.ColorID,c.Long
                ";

            DataAccess.CommandStruct cs;
            cs = new DataAccess.CommandStruct();
            // {2} takes the summed size columns. {3} to {5} limit the sending shop, receiving shop
            // and goods to the filter tables, and {6} appends the optional conditions.
            cs.CommandText = string.Format(sqlText, tmpSellItemOut, strShopToutSize, strSItemin,
                string.Format(" AND EXISTS(SELECT 0 FROM [{0}] WHERE ID=a.ToutShop) ", tbCustomer1Filter),
                string.Format(" AND EXISTS(SELECT 0 FROM [{0}] WHERE ID=a.TinShop) ", tbCustomer2Filter),
                string.Format(" AND EXISTS(SELECT 0 FROM [{0}] WHERE ID=b.Goods_No) ", tbGoodsFilter),
                strOtherFilter);
            cs.CommandType = CommandType.Text;
            cs.Parameters = lstPs.ToArray();
            da.ExecuteNonQuery(cs);

            // 商品店铺调入数据临时表(来自于配货)
            tmpSellItemIn = "##" + Guid.NewGuid().ToString("N");
            // 查询比对表是否存在
            string chkTable = @"SELECT COUNT(*) FROM sysobjects WHERE id = OBJECT_ID(N'[ShopTinCompare]') AND OBJECTPROPERTY(id,N'IsUserTable') = 1";
            string ss = "";
            // When a user table named ShopTinCompare exists, the transfer-in lines are read from
            // ShopTinSSGoods and ShopTinSSDetail. Otherwise they come from ShopTinGoods and
            // ShopTinDetail.
            if ((int)(da.ExecuteScalar(chkTable)) > 0) ss = "SS";

            // Keeps posted transfer-in bills of Type 2 whose ShopToutID appears in the
            // transfer-out table just built, so the in side is limited to those same bills. The
            // goods filter is applied again here, but the date and shop conditions are not.
            sqlText = @"
                    SELECT a.ShopToutID,a.ToutShop,a.TinShop,a.ShopTinID,b.Goods_No,b.UnitPrice,b.BalancePrice,c.ColorID,c.Long{0}
                    INTO [{1}] {2}
                    FROM ShopTin a
                        INNER JOIN ShopTin{3}Goods b ON a.ShopTinID=b.ShopTinID
                        INNER JOIN ShopTin{3}Detail c ON b.ShopTin{3}GoodsID=c.ShopTin{3}GoodsID
                    WHERE a.Posted=1 AND a.Type=2 AND EXISTS(SELECT 0 FROM [{4}] WHERE ShopToutID=a.ShopToutID)
                        {5}
                    GROUP BY a.ShopToutID,a.ToutShop,a.TinShop,a.ShopTinID,b.Goods_No,b.UnitPrice,b.BalancePrice,c.ColorID,c.Long
                ";
            cs = new DataAccess.CommandStruct();
            // {2} is passed empty, so nothing sits between the INTO target and FROM. No parameters
            // are attached to this statement.
            cs.CommandText = string.Format(sqlText,
                strSItemin, tmpSellItemIn, "", ss, tmpSellItemOut,
                string.Format(" AND EXISTS(SELECT 0 FROM [{0}] WHERE ID=b.Goods_No) ", tbGoodsFilter));
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);

            // 调入店铺商品汇总临时表
            tmpItemSell = "##" + Guid.NewGuid().ToString("N");
            // The left join keeps every transfer-out line and looks for a transfer-in line with
            // the same bill, goods, colour and length. A match supplies In2UnitPrice and
            // In2BalancePrice, and sizes are summed into ShopTout$Sn and ShopTin2$Sn. Out lines
            // with no match get NULL in the transfer-in columns.
            sqlText = @"SELECT a.ShopToutID,a.ToutShop,a.TinShop,a.Goods_No,a.UnitPrice,a.BalancePrice,a.ColorID,a.Long{0},
                    b.ShopTinID,b.UnitPrice In2UnitPrice,b.BalancePrice In2BalancePrice{1}
                    INTO [{2}]
                    FROM [{3}] a
                        LEFT JOIN [{4}] b ON a.ShopToutID=b.ShopToutID AND a.Goods_No=b.Goods_No AND a.ColorID=b.ColorID AND a.Long=b.Long
                    GROUP BY a.ShopToutID,a.ToutShop,a.TinShop,a.Goods_No,a.UnitPrice,a.BalancePrice,a.ColorID,a.Long,
                        b.ShopTinID,b.UnitPrice,b.BalancePrice
                ";
            da.ExecuteNonQuery(string.Format(sqlText, strShopToutSize2, strShopTinSize2, tmpItemSell, tmpSellItemOut, tmpSellItemIn));

            // Adds each transfer-in line that has no row in the merged table with the same out
            // bill, in bill, goods, colour and length. Its summed quantities go into the
            // ShopTin2$Sn columns by position and its prices into the In2 price columns. The
            // out-side price and size columns of these rows stay NULL.
            sqlText = @"INSERT INTO [{0}] (ShopToutID,a.ToutShop,a.TinShop,Goods_No,ColorID,Long,ShopTinID,In2UnitPrice,In2BalancePrice{1})
                    SELECT a.ShopToutID,a.ToutShop,a.TinShop,a.Goods_No,a.ColorID,a.Long,
                        a.ShopTinID,a.UnitPrice In2UnitPrice,a.BalancePrice In2BalancePrice{2}
                    FROM [{3}] a
                        WHERE NOT EXISTS(SELECT 0 FROM [{0}] WHERE ShopToutID=a.ShopToutID AND ShopTinID=a.ShopTinID AND Goods_No=a.Goods_No AND ColorID=a.ColorID AND Long=a.Long)
                    GROUP BY a.ShopToutID,a.ToutShop,a.TinShop,a.Goods_No,a.ColorID,a.Long,a.ShopTinID,a.UnitPrice,a.BalancePrice
                ";
            da.ExecuteNonQuery(string.Format(sqlText, tmpItemSell, strShopTinSize, strShopToutSize2, tmpSellItemIn));

            // Fills the output-item placeholders. #尺码# becomes every out-size column followed by
            // every in-size column: Remove drops only strSize's leading comma, while strSize2
            // keeps its comma as the separator, so at least one size is expected. #数量# becomes the
            // two quantity totals, and the amount placeholders multiply g.UnitPrice or the stored
            // line prices by those totals. #调入零售额# does not contain #零售额#, so the replacement
            // order does not clash.
            string strSLItemin = outItemHelper.OutItem.Replace("#尺码#", strSize.Remove(0,1).ToString()+strSize2.ToString())
                .Replace("#数量#", "SUM(" + strSum + ") [店铺调出$数量],SUM(" + strSum2 + ") [店铺调入$数量]")
                .Replace("#吊牌额#", "SUM(g.UnitPrice*(" + strSum + ")) [店铺调出$吊牌额],SUM(g.UnitPrice*(" + strSum2 + ")) [店铺调入$吊牌额]")
                .Replace("#零售额#", "SUM(a.UnitPrice*(" + strSum + ")) [店铺调出$零售额]")
                .Replace("#调入零售额#", "SUM(a.In2UnitPrice*(" + strSum2 + ")) [店铺调入$零售额]")
                .Replace("#结算额#", "SUM(a.BalancePrice*(" + strSum + ")) [店铺调出$结算额]")
                .Replace("#调入结算额#", "SUM(a.In2BalancePrice*(" + strSum2 + ")) [店铺调入$结算额]");
            
            // A local builder that hides the sb field for the rest of this method.
            StringBuilder sb = new StringBuilder();

            string tmpTable = Generic.GetTmpTableName();

            // 按照项目生成报表数据
            sb.Length = 0;
            // The joins supply the aliases the output items may use. These are os and iis for the
            // transfer bills, g for goods, vgc for goods colour, ct1 and ct2 for the sending and
            // receiving shops, and ro and rp for operator and poster.
            sb.AppendLine(" SELECT " + strSLItemin);
            sb.AppendLine(" INTO " + tmpTable);
            sb.AppendLine(" FROM [" + tmpItemSell + "] a");
            sb.AppendLine("     LEFT JOIN ShopTout os ON a.ShopToutID=os.ShopToutID");
            sb.AppendLine("     LEFT JOIN ShopTin iis ON a.ShopTinID=iis.ShopTinID");
            sb.AppendLine("     LEFT JOIN Goods g ON a.Goods_No=g.Goods_No");
            sb.AppendLine("     LEFT JOIN vGoodsColor vgc ON a.Goods_No=vgc.Goods_No AND a.ColorID=vgc.ColorID");
            sb.AppendLine("     LEFT JOIN Customer ct1 ON a.ToutShop=ct1.Customer_ID");
            sb.AppendLine("     LEFT JOIN Customer ct2 ON a.TinShop=ct2.Customer_ID");
            sb.AppendLine("     LEFT JOIN [Right] ro ON os.Operator=ro.UserNo");
            sb.AppendLine("     LEFT JOIN [Right] rp ON os.Postuser=rp.UserNo");
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);

            da.ExecuteNonQuery(sb.ToString());
            #region 返回报表数据
            // Copies the grouped temp table into the DataSet that is returned.
            DataSet dsReturn = Generic.BuildPageDataTable(da, tmpTable);

            //加入尺码组
            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so the size table is detached from any
            // owner before being added under the name SizeClass.
            if (dtSize.DataSet != null) dtSize.DataSet.Tables.Remove(dtSize);
            dtSize.TableName = "SizeClass";
            dsReturn.Tables.Add(dtSize);

            #endregion
            return dsReturn;
        }
        /// <summary>
        /// 获取其他过滤条件
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // With no OtherFilter table there are no extra conditions and no parameters.
            if (!_DsCondition.Tables.Contains("OtherFilter")) return "";
            StringBuilder sb = new StringBuilder();
            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];

            foreach (DataRow row in dtOtherFilter.Rows)
            {
                string strValue = row["Data"].ToString();
                // IDs are compared in lower case, and unknown IDs are skipped. Each known ID adds
                // one AND clause on alias a and one parameter to lstPs.
                switch (row["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.Tout_Date >= @DateBegin");
                        IDataParameter pDateBegin;
                        pDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws FormatException on text it cannot read, which ends
                        // the whole report run.
                        pDateBegin.Value = DateTime.Parse(strValue);
                        lstPs.Add(pDateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Tout_Date <= @DateEnd");
                        IDataParameter pDateEnd;
                        pDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        pDateEnd.Value = DateTime.Parse(strValue);
                        lstPs.Add(pDateEnd);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter pPostedDateBegin;
                        pPostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        pPostedDateBegin.Value = DateTime.Parse(strValue);
                        lstPs.Add(pPostedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter pPostedDateEnd;
                        pPostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        pPostedDateEnd.Value = DateTime.Parse(strValue);
                        lstPs.Add(pPostedDateEnd);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter pInputDateBegin;
                        pInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        pInputDateBegin.Value = DateTime.Parse(strValue);
                        lstPs.Add(pInputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter pInputDateEnd;
                        pInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        pInputDateEnd.Value = Convert.ToDateTime(strValue);
                        lstPs.Add(pInputDateEnd);
                        break;
                    case "billid":
                        sb.AppendLine("     AND a.ShopToutID LIKE @BillID");
                        IDataParameter pBillID;
                        pBillID = da.AddParameter("@BillID", DataAccess.DataType.String);
                        // Wrapped in % for a contains match. For example, 123 becomes %123% and
                        // matches any bill ID holding 123.
                        pBillID.Value = "%" + strValue + "%";
                        lstPs.Add(pBillID);
                        break;
                    case "posted":
                        // ISNULL treats a NULL value as 0, so a filter value of 0 also matches
                        // rows where the column is unset. int.Parse throws on non-numeric text.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter pPosted;
                        pPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        pPosted.Value = int.Parse(strValue);
                        lstPs.Add(pPosted);
                        break;
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter pPostUser;
                        pPostUser = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        pPostUser.Value = "%" + strValue + "%";
                        lstPs.Add(pPostUser);
                        break;
                    case "operator":
                        sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter pOperator;
                        pOperator = da.AddParameter("@Operator", DataAccess.DataType.String);
                        pOperator.Value = "%" + strValue + "%";
                        lstPs.Add(pOperator);
                        break;
                    case "flag":
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter pFlag;
                        pFlag = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        pFlag.Value = (int.Parse(strValue));
                        lstPs.Add(pFlag);
                        break;
                }
            }
            // Returns the clauses joined as one block of text, ready to drop into slot {6} of the
            // first statement.
            return sb.ToString();
        }
    }
}
