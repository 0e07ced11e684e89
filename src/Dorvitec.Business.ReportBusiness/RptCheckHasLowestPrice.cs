/*
 * Builds a report that pairs each sales check line with the customer's lowest-price record for
 * that goods item. Calculate first runs InitData, which opens one connection and turns the
 * caller's customer and goods filters, limited by the user's rights, into ID tables. pssOpenData
 * then puts the filtered check lines into one temp table and the per-day in-shop counts into
 * another. GetResult joins both into a result table whose columns, grouping and order come from
 * the OutItem helper, and a size-class table is added before the connection is closed. DsCondition
 * and UserNo must be set before Calculate.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.SqlClient;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Each Calculate call creates a new DataAccess, and the filter table names and connection are
    /// then shared by every query step of that run.
    /// </summary>
    public class RptCheckHasLowestPrice
    {
        /// <summary>
        /// Shared by the query builders, which each set Length to 0 first so they do not run SQL
        /// left over from an earlier step.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private DataSet _DsCondition;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Read once per instance and used to generate both the per-size columns and the summed
        /// Quantity expression.
        /// </summary>
        private int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        /// <summary>
        /// Names of the rights-filtered tables that Generic returns; the queries look up their ID
        /// column.
        /// </summary>
        private string tbCustomerFilter, tbGoodsFilter;

        /// <summary>
        /// Write-only, and it must be set before Calculate because InitData reads its tables
        /// without a null check.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        private DataAccess da;

        private void InitData()
        {
            da = new DataAccess();
            // With ManualConnection set, every statement of the run uses this one connection, and
            // pssOpenData later closes it and clears the flag.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //Filter
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                // Either way, the rights of _UserNo are applied; only the caller's extra customer
                // filter is optional.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes ID so the EXISTS lookups in GetBillData can seek into the filter table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //输出明细
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Steps must run in this order, because GetResult joins the tables that GetBillData and
        /// GetCountInShop fill.
        /// </summary>
        private DataSet pssOpenData()
        {
            string tbBillData = Generic.GetTmpTableName();
            string tbCountCheckID = Generic.GetTmpTableName();
            string tbCountInShop = Generic.GetTmpTableName();

            GetBillData(tbBillData);
            GetCountInShop(tbCountInShop);
            DataSet dsResult = GetResult(tbBillData, tbCountCheckID, tbCountInShop);

            // Read while the connection is still open, since it queries through da before Close.
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);            

            da.Close();
            da.ManualConnection = false;
            // A DataTable can belong to only one DataSet, so it is detached before being added to
            // the result.
            if (dtSizeClass.DataSet != null)
                dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            dsResult.Tables.Add(dtSizeClass);
            dsResult.AcceptChanges();
            return dsResult;
        }
        
        /// <summary>
        /// Uses GROUP BY to collapse detail rows sharing the same header, goods line, color and
        /// length into one row with summed sizes. The constant CountCheckID of 1 lets a later SUM
        /// count rows.
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            
            string strFilter = GetOtherFilterString(ref lstPs);

            //查询销售数据
            sb.Length = 0;
            sb.AppendLine("select 1 CountCheckID,a.CheckID,a.Manual_ID,a.Customer_Id ,a.[CheckDate],a.CheckTime,a.MachineId");
            sb.AppendLine(",a.Weather,a.Temperature1,a.Temperature2,a.ClassName,a.Vip_Card");
            sb.AppendLine(",a.[Input_Date],a.Operator,a.[PostedDate],a.Postuser,a.JiZhang ,a.JzOperator");
            sb.AppendLine(", a.MarketCheckID, a.MarketVip, a.MarketSPromoID"); //联联号,会员卡,促销活动
            sb.AppendLine(",cast(a.Remark as varchar(255)) as Remark");
            sb.AppendLine(",b.Goods_no,c.[ColorID],c.[Long],b.[Status],b.BusiManID");
            sb.AppendLine(",b.[UnitPrice],b.DiscountPrice ,b.[BalancePrice]");
            sb.AppendLine(",b.[NotTaxPrice],b.TaxRate,b.CostPrice,b.CompanyCostPrice ");
            // Per-size sums and the total Quantity are generated by SizeField with the "c."
            // prefix, so the column count follows intSizeCount.
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("into " + tbBillData);
            sb.AppendLine("FROM [vn_Check] a ");
            sb.AppendLine("INNER JOIN vn_CheckGoods b ON a.CheckID=b.CheckID");
            sb.AppendLine("INNER JOIN vn_CheckDetail c on b.CheckGoodsID=c.CheckGoodsID");
            // "1=1" lets every appended condition, including the OtherFilter lines, start with
            // AND.
            sb.AppendLine("where 1=1");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine(strFilter);
            // Must list every non-aggregated column of the select above, including the same Remark
            // cast, or SQL Server rejects the statement, so edit both lists together.
            sb.AppendLine("group by a.CheckID,a.Manual_ID,a.Customer_Id ,a.[CheckDate],a.CheckTime,a.MachineId");
            sb.AppendLine(",a.Weather,a.Temperature1,a.Temperature2,a.ClassName,a.Vip_Card");
            sb.AppendLine(",a.[Input_Date],a.Operator,a.[PostedDate],a.Postuser,a.JiZhang ,a.JzOperator");
            sb.AppendLine(",cast(a.Remark as varchar(255))");
            sb.AppendLine(",b.Goods_no,c.[ColorID],c.[Long],b.[Status],b.BusiManID");
            sb.AppendLine(",b.[UnitPrice],b.DiscountPrice ,b.[BalancePrice]");
            sb.AppendLine(",b.[NotTaxPrice],b.TaxRate,b.CostPrice,b.CompanyCostPrice ");
            sb.AppendLine(", a.MarketCheckID, a.MarketVip, a.MarketSPromoID");//联联号,会员卡,促销活动

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            // Binds the parameters created in GetOtherFilterString to the @names in strFilter.
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
        }

        /// <summary>
        /// Groups the bill table per customer and day into distinct check counts and the sum of
        /// Quantity times DiscountPrice.
        /// </summary>
        private void GetCountCheckID(string tbCountCheckID, string tbBillData)
        {
            sb.Length = 0;
            sb.AppendLine("select Customer_ID,CheckDate");
            sb.AppendLine(",Count(distinct CheckID) as CountCheckID");
            sb.AppendLine(",SUM(Quantity*DiscountPrice) as DiscountAmount");
            sb.AppendLine("into " + tbCountCheckID);
            sb.AppendLine("from " + tbBillData);
            sb.AppendLine("group by Customer_ID,CheckDate");
            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// Covers all customers, not only the filtered ones, since no filter table is joined.
        /// </summary>
        private void GetCountInShop(string tbCountInShop)
        {
            //计算单日盘点次数
            sb.Length = 0;
            sb.AppendLine("SELECT Customer_ID");
            // Style 23 formats as yyyy-mm-dd, so casting back drops the time; counts at 09:00 and
            // 17:30 on one day become one row with ISCount 2.
            sb.AppendLine(",Cast(Convert(varchar,InshopCountDate,23) as datetime) AS CheckDate");
            sb.AppendLine(",count(InshopCountDate) ISCount ");
            sb.AppendLine("into "+tbCountInShop);
            sb.AppendLine("FROM InShopCount ");
            sb.AppendLine("GROUP BY Customer_ID,Cast(Convert(varchar,InshopCountDate,23) as datetime)");
            da.ExecuteNonQuery(sb.ToString());
        }

        private DataSet GetResult(string tbBillData, string tbCountCheckID, string tbCountInShop)
        {
            // The "#尺码#" placeholder in the output list is replaced by per-size columns prefixed
            // "a." to refer to the bill table.
            string strOutItem = outItemHelper.OutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            string tbResult = Generic.GetTmpTableName();

            //查询结果
            sb.Length = 0;
            sb.AppendLine(" select " + strOutItem);
            // Wrapped in MIN so it can sit beside the helper's GROUP BY; the alias __SizeClass__
            // carries each row's size class.
            sb.AppendLine("      ,MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" from {0} a \n", tbBillData);
            sb.AppendLine("  inner join Goods G on G.Goods_No=a.Goods_No");            
            sb.AppendLine("  inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine("  inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            // Being an inner join, this drops bill lines with no vGoodsDpPrice row for that
            // customer and goods, unlike the left joins below.
            sb.AppendLine("  inner join vGoodsDpPrice vdp on vdp.Customer_ID=a.Customer_ID and vdp.Goods_No=a.Goods_No");            
            sb.AppendLine("  left  join vPlan vp on vp.Goods_No=a.Goods_No");
            // Matches only when a.CheckDate equals the midnight value built in GetCountInShop;
            // otherwise the ic columns are null.
            sb.AppendFormat("  left join {0} ic on ic.Customer_ID=a.Customer_ID and ic.CheckDate=a.CheckDate \n", tbCountInShop);//计算单日盘点次数
            sb.AppendLine("  left join BuisnessMan bm on bm.BuisnessManID=a.BusiManID ");
            sb.AppendLine("  left join CustomerVip VIP on VIP.VIP=a.VIP_Card");
            sb.AppendLine("  left join CompanyCostPlan cpyp on cpyp.Company_ID = ct.Company_ID and cpyp.Goods_No = a.Goods_No");//关联公司配货进销存
            sb.AppendLine("  LEFT JOIN [Right] ro ON a.Operator=ro.UserNo");
            sb.AppendLine("  LEFT JOIN [Right] rp ON a.Postuser=rp.UserNo");
            // Left join, so lines without a lowest price for that customer and goods keep null lp
            // columns.
            sb.AppendLine("  LEFT JOIN CustLowestPrice lp ON a.Customer_ID=lp.Customer_ID AND a.Goods_No=lp.Goods_No");
            // GroupItem and OrderItem are appended as given, so they must agree with the columns
            // in strOutItem.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);

            da.ExecuteNonQuery(sb.ToString());

            // The caller receives the paged DataSet that Generic builds from tbResult.
            DataSet ds = Generic.BuildPageDataTable(da, tbResult);
            return ds;
        }


        /// <summary>
        /// Turns each OtherFilter row into an AND condition plus a typed parameter, matching ID
        /// without regard to case; rows with other IDs add nothing. Data is parsed with
        /// DateTime.Parse or int.Parse, which throw on text they cannot read.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }

            // This local builder shadows the field, so building the filter does not touch the
            // query text in the field.
            StringBuilder sb = new StringBuilder();
            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dtOtherFilter.Rows)
            {
                string strValue = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.CheckDate >= @DateBegin");
                        IDataParameter ps = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        ps.Value = DateTime.Parse(strValue);
                        lstPs.Add(ps);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.CheckDate <= @DateEnd");
                        IDataParameter pe = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        pe.Value = DateTime.Parse(strValue);
                        lstPs.Add(pe);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter ppb = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        ppb.Value = DateTime.Parse(strValue);
                        lstPs.Add(ppb);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter ppe = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        ppe.Value = DateTime.Parse(strValue);
                        lstPs.Add(ppe);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter pgb = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        pgb.Value = DateTime.Parse(strValue);
                        lstPs.Add(pgb);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter pge = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        pge.Value = DateTime.Parse(strValue);
                        lstPs.Add(pge);
                        break;
                    case "billid":
                        sb.AppendLine("     AND a.CheckID LIKE @BillID");
                        IDataParameter pbi = da.AddParameter("@BillID", DataAccess.DataType.Char);
                        // Wrapping in % makes it a substring match; "0012" matches any CheckID
                        // containing 0012.
                        pbi.Value = "%" + strValue + "%";
                        lstPs.Add(pbi);
                        break;
                    case "posted":
                        // ISNULL counts a null Posted as 0, so a filter value of 0 also returns
                        // rows where Posted is null.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter pp = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        pp.Value = int.Parse(strValue);
                        lstPs.Add(pp);
                        break;
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter ppu = da.AddParameter("@PostUser", DataAccess.DataType.Char);
                        ppu.Value = "%" + strValue + "%";
                        lstPs.Add(ppu);
                        break;
                    case "operator":
                        sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter po = da.AddParameter("@Operator", DataAccess.DataType.Char);
                        po.Value = "%" + strValue + "%";
                        lstPs.Add(po);
                        break;
                    case "flag":
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter pf = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        pf.Value = int.Parse(strValue);
                        lstPs.Add(pf);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
