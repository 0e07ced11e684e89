/*
 * Builds a sales report of posted checks per check, goods, color and size, in one of two layouts.
 * The horizontal layout has one column per size plus a total Quantity; the vertical layout, chosen
 * by the IsVertical filter, has one row per size. Calculate runs InitData, which opens a manual
 * connection, creates and indexes the customer and goods filter tables, and reads IsVertical, the
 * end date, the sale-type filter and the output column settings. pssOpenData then builds the bill
 * temp table with GetBillData and fills the sale-type column with UpdateCheckType when it is
 * needed. GetResult writes the final rows into another temp table that BuildPageDataTable returns,
 * and the size table is appended as SizeClass. The steps share da, the filter table names,
 * checkTypeWhere and _IsVertical.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptGSCheck
    {
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// False by default, so the report is horizontal unless OtherFilter sets IsVertical.
        /// </summary>
        private bool _IsVertical = false;
        /// <summary>输入条件明细集合</summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>操作员编号</summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Read when the object is constructed; it sets how many size columns the SizeField helpers
        /// generate.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();

        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //过滤客户
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table's ID column for the EXISTS probes in GetBillData. The goods
            // filter gets the same index below.
            da.ExecuteNonQuery(string.Format(
                "CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]",
                tbCustomerFilter));

            //过滤商品
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format(
                "CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]",
                tbGoodsFilter));

            // OtherFilter is dereferenced without a Contains check here, so InitData requires that
            // table.
            DataRow[] dataRow = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (dataRow.Length != 0)
            {
                _IsVertical = DataConvert.ToBool(dataRow[0]["Data"]);
            }

            // A blank Data value leaves EndDate unchanged; only a missing row defaults it to
            // today.
            dataRow = _DsCondition.Tables["OtherFilter"].Select("ID = 'dateEnd'");
            if (dataRow.Length != 0)
            {
                if (dataRow[0]["Data"].ToString().Trim().Length != 0) EndDate = Convert.ToDateTime(dataRow[0]["Data"]);
            }
            else
            {
                EndDate = System.DateTime.Today;
            }

            //销售类型

            if (_DsCondition.Tables.Contains("CheckTypeFilter"))
            {
                DataTable checkTypeTable = _DsCondition.Tables["CheckTypeFilter"];
                StringBuilder sbCheckTypeIDs = new StringBuilder();
                // Builds ,'A','B' and then strips the leading comma, giving " AND a.销售类型 IN
                // ('A','B')". With no rows, checkTypeWhere stays null.
                foreach (DataRow dr in checkTypeTable.Rows)
                {
                    sbCheckTypeIDs.AppendFormat(",'{0}'", dr["ID"].ToString().Replace("'", "''"));
                }
                if (sbCheckTypeIDs.Length >= 1)
                {
                    checkTypeWhere = string.Format(" AND a.销售类型 IN ({0})", sbCheckTypeIDs.Remove(0, 1));
                }
            }

            // The helper's OutItem, GroupItem and OrderItem strings drive the select, grouping and
            // ordering in GetResult.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            //中间表
            string tbBillData = this.GetBillData();
            // 销售类型 (sale type) starts empty in the bill table. It is filled only when the output
            // shows it or the sale-type filter compares against it.
            if (outItemHelper.OutItem.Contains("销售类型") || (!string.IsNullOrEmpty(checkTypeWhere)))
            {
                this.UpdateCheckType(tbBillData);
            }

            //结果
            DataSet ds = this.GetResult(tbBillData);

            //获取尺码信息
            DataTable dt = Generic.GetSizeTable(da, tbGoodsFilter);
            // The connection is closed after the size table is read, because no further statements
            // run.
            da.Close();
            da.ManualConnection = false;
            // A DataTable can belong to only one DataSet, so it is detached from its current set
            // before being added to ds.
            if (dt.DataSet != null)
                dt.DataSet.Tables.Remove(dt);
            dt.TableName = "SizeClass";
            ds.Tables.Add(dt);
            ds.AcceptChanges();

            return ds;
        }

        //中间表
        private string GetBillData()
        {
            // In the vertical layout this table is written by AlterRowToCol from the intermediate
            // table. Otherwise the query writes it directly.
            string tbBillData = Generic.GetTmpTableName();
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Returns the date conditions and fills lstPs with the matching parameters.
            string strWhere = GetOtherFilterString(ref lstPs);

            // The vertical layout first writes per-size sums as columns into gstable.
            // AlterRowToCol then produces tbBillData, which must carry a Size column because
            // GetResult joins vGoodsSize on a.Size.
            if (_IsVertical)//竖
            {
                string gstable = Generic.GetTmpTableName();
                StringBuilder sql = new StringBuilder(); 

                sql.AppendLine("SELECT A.CheckID, B.Goods_No, B.[Status], B.Explain, B.SaleTypeID, B.BusiManID,");
                sql.AppendLine("       B.UnitPrice, B.DiscountPrice, B.BalancePrice, B.NotTaxPrice,");
                sql.AppendLine("       B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.[ColorID], C.[Long],A.RetailOrderID");
                sql.AppendLine(",b.Warehouse_No,SUM(b.Integral) Integral,b.Pre_DiscountPrice");
                // Empty varchar(50) placeholder for 销售类型, filled later by UpdateCheckType.
                sql.AppendLine(",CAST('' AS VARCHAR(50)) 销售类型");
                sql.AppendLine(",b.RetailOrderID 预售零售订单号,");
                sql.AppendLine("     kpf.PlatformName,");
                sql.AppendLine("     kro.EOrderID,kro.SaleTypeID OnlineSaleTypeID,");
                //尺码分列
                sql.AppendLine(SizeField.GetSizeSinglSumField(this.intSizeCount,"C.",""));
                
                sql.AppendLine("INTO " + gstable);
                sql.AppendLine("FROM [vn_Check] A");
                sql.AppendLine("     INNER JOIN vn_CheckGoods B ON A.CheckID = B.CheckID");
                sql.AppendLine("     INNER JOIN vn_CheckDetail C ON B.CheckGoodsID = C.CheckGoodsID");
                sql.AppendLine("     LEFT JOIN KS2_RetailOrder kro ON a.RetailOrderID=kro.RetailOrderID");
                sql.AppendLine("     LEFT JOIN KS2_Platform kpf ON kro.PlatformID=kpf.ID");
                // strWhere contains only the @DateBegin and @DateEnd conditions, bound through the
                // parameters attached to the command below.
                sql.AppendLine("WHERE a.Posted=1 " + strWhere);
                sql.AppendLine("  AND Exists (SELECT 1 FROM " + tbCustomerFilter + " WHERE ID = A.Customer_ID)");
                sql.AppendLine("  AND Exists (SELECT 1 FROM " + tbGoodsFilter + " WHERE ID = B.Goods_No)");
                sql.AppendLine("GROUP BY A.CheckID, B.Goods_No, B.[Status], B.Explain, B.SaleTypeID, B.BusiManID,");
                sql.AppendLine("         B.UnitPrice, B.DiscountPrice, B.BalancePrice, B.NotTaxPrice,");
                sql.AppendLine("         B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.[ColorID], C.[Long],A.RetailOrderID");

                sql.AppendLine("     ,kpf.PlatformName,");
                sql.AppendLine("     kro.EOrderID,kro.SaleTypeID,b.Pre_DiscountPrice");
                sql.AppendLine(",b.Warehouse_No");
                sql.AppendLine(",b.RetailOrderID");

                // The parameters travel with the command, so the date values are bound at
                // execution.
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sql.ToString();
                cs.Parameters = lstPs.ToArray();
                cs.CommandType = CommandType.Text;

                da.ExecuteNonQuery(cs);

                Generic.AlterRowToCol(da, gstable, tbBillData);
            }
            else//横
            {
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("SELECT A.CheckID, B.Goods_No, B.[Status], B.Explain, B.SaleTypeID, B.BusiManID,");
                sql.AppendLine("       B.UnitPrice, B.DiscountPrice, B.BalancePrice, B.NotTaxPrice,");
                sql.AppendLine("       B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.[ColorID], C.[Long],A.RetailOrderID,b.Pre_DiscountPrice");
                sql.AppendLine(",b.Warehouse_No,SUM(b.Integral) Integral");
                sql.AppendLine(",CAST('' AS VARCHAR(50)) 销售类型");
                sql.AppendLine(",b.RetailOrderID 预售零售订单号,");
                sql.AppendLine("     kpf.PlatformName,");
                sql.AppendLine("     kro.EOrderID,kro.SaleTypeID OnlineSaleTypeID,");
                //尺码分列
                sql.AppendLine(SizeField.GetSizeSinglSumField(this.intSizeCount, "c.", "") + ",");
                // The horizontal layout also adds the sum of all size columns as Quantity.
                sql.AppendLine(SizeField.GetSizeSumField(this.intSizeCount, "c.") + " AS Quantity");
                
                sql.AppendLine("INTO " + tbBillData);
                sql.AppendLine("FROM [vn_Check] A");
                sql.AppendLine("     INNER JOIN vn_CheckGoods B ON A.CheckID = B.CheckID");
                sql.AppendLine("     INNER JOIN vn_CheckDetail C ON B.CheckGoodsID = C.CheckGoodsID");
                sql.AppendLine("     LEFT JOIN KS2_RetailOrder kro ON a.RetailOrderID=kro.RetailOrderID");
                sql.AppendLine("     LEFT JOIN KS2_Platform kpf ON kro.PlatformID=kpf.ID");
                sql.AppendLine("WHERE a.Posted=1 " + strWhere);
                sql.AppendLine("  AND Exists (SELECT 1 FROM " + tbCustomerFilter + " WHERE ID = A.Customer_ID)");
                sql.AppendLine("  AND Exists (SELECT 1 FROM " + tbGoodsFilter + " WHERE ID = B.Goods_No)");
                sql.AppendLine("GROUP BY A.CheckID, B.Goods_No, B.[Status], B.Explain, B.SaleTypeID, B.BusiManID,");
                sql.AppendLine("         B.UnitPrice, B.DiscountPrice, B.BalancePrice, B.NotTaxPrice,");
                sql.AppendLine("         B.TaxRate, B.CostPrice, B.CompanyCostPrice, C.[ColorID], C.[Long],A.RetailOrderID");

                sql.AppendLine("     ,kpf.PlatformName,");
                sql.AppendLine("     kro.EOrderID,kro.SaleTypeID,b.Pre_DiscountPrice");
                sql.AppendLine(",b.Warehouse_No");
                sql.AppendLine(",b.RetailOrderID");

                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sql.ToString();
                cs.Parameters = lstPs.ToArray();
                cs.CommandType = CommandType.Text;

                da.ExecuteNonQuery(cs);
            }
            return tbBillData;
        }

        //结果
        private DataSet GetResult(string tbBillData)
        {
            // Local copies, so the placeholder replacement and the extra grouping affect only this
            // query.
            string outItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;
            // #尺码# (size) is a placeholder token in OutItem. In the vertical layout it becomes the
            // vgz.Size column, and grouping and ordering gain DisplayIndex so sizes sort in
            // display order; an empty groupItem becomes "GROUP BY vgz.Size, vgz.DisplayIndex". The
            // appended ", …" assumes a non-empty GroupItem already starts with GROUP BY.
            if (outItem.Contains("#尺码#"))
            {
                if (_IsVertical)
                {
                    outItem = outItem.Replace("#尺码#", "vgz.Size AS 尺码");
                    if (groupItem.Length>0)
                    {
                        groupItem += ", vgz.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        groupItem = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    }
                    if (orderItem.Length>0)
                    {
                        orderItem += ", vgz.DisplayIndex";
                    }
                    else
                    {
                        orderItem = "ORDER BY vgz.DisplayIndex";
                    }
                }
                else
                {
                    // In the horizontal layout the placeholder expands to the per-size sum columns
                    // taken from the bill table.
                    outItem = outItem.Replace("#尺码#",SizeField.GetSizeSinglSumField(this.intSizeCount, "a.", ""));
                }
            }
            string tbresult = Generic.GetTmpTableName();
            // Indexes CheckID and Goods_No, the columns the result query joins the bill table on.
            da.ExecuteNonQuery(
                "CREATE NONCLUSTERED INDEX [IX_CheckID] ON [dbo].[" + tbBillData + "]([CheckID] ASC)");
            da.ExecuteNonQuery(
                "CREATE NONCLUSTERED INDEX [IX_Goods_No] ON [dbo].[" + tbBillData + "]([Goods_No] ASC)");
           
            StringBuilder sql = new StringBuilder();
			sql.AppendLine("SELECT " + outItem);
			sql.AppendLine("INTO " + tbresult);
			sql.AppendLine("FROM " + tbBillData + " a ");
			sql.AppendLine("     INNER  JOIN vn_Check CK ON a.CheckID = CK.CheckID");
			sql.AppendLine("     INNER JOIN Goods G ON G.Goods_No = A.Goods_No");
			sql.AppendLine("     LEFT  JOIN Supply su ON su.Supply_no = G.Supply_no");
			// The inner joins drop bill rows with no matching goods-color row or customer.
			sql.AppendLine("     INNER JOIN vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
			sql.AppendLine("     INNER JOIN Customer ct on ct.Customer_ID=CK.Customer_ID");
			sql.AppendLine("     LEFT  JOIN vGoodsDpPrice vdp on vdp.Customer_ID=CK.Customer_ID and vdp.Goods_No=a.Goods_No");
			sql.AppendLine("     LEFT  JOIN vPlan vp on vp.Goods_No=a.Goods_No");
			sql.AppendLine("     LEFT  JOIN BuisnessMan bm on bm.BuisnessManID = a.BusiManID ");
			sql.AppendLine("     LEFT  JOIN CustomerVip VIP on VIP.VIP = CK.VIP_Card");
			sql.AppendLine("     LEFT  JOIN CompanyCostPlan cpyp on cpyp.Company_ID = ct.Company_ID and cpyp.Goods_No = a.Goods_No");
			sql.AppendLine("     LEFT  JOIN Company com on com.Company_ID = ct.Company_ID");
            sql.AppendLine("     LEFT JOIN [Right] ro ON CK.Operator = ro.UserNo");
            sql.AppendLine("     LEFT JOIN [Right] rp ON CK.Postuser = rp.UserNo");
            
            if (this._IsVertical)
            {
                // vGoodsSize is joined only in the vertical layout, so output columns that
                // reference vgz work only there.
                sql.AppendLine("     LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.Size = a.Size");            
            }
            sql.AppendLine("WHERE 1=1 ");
            // checkTypeWhere may be null, in which case only a line break is appended.
            sql.AppendLine(this.checkTypeWhere);
            
            sql.AppendLine(groupItem);
            sql.AppendLine(orderItem);

            da.ExecuteNonQuery(sql.ToString());

            DataSet ds = Generic.BuildPageDataTable(da, tbresult);

            return ds;
        }

        /// <summary>
        /// Reads each OtherFilter row whose Data is not blank and matches IDs without regard to
        /// case. DateTime.Parse throws on a value it cannot read.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                string data = dr["Data"].ToString();
                if (data.Trim().Length == 0) continue;
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.CheckDate >= @DateBegin");
                        // The parameter is created through da and collected in lstPs, which
                        // GetBillData attaches to its command.
                        IDataParameter pDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        pDateBegin.Value = DateTime.Parse(data);
                        lstPs.Add(pDateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.CheckDate <= @DateEnd");
                        IDataParameter pDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        pDateEnd.Value = DateTime.Parse(data);
                        lstPs.Add(pDateEnd);
                        break;
                }
            }

            return sb.ToString();
        }

        private DateTime EndDate;
        //销售类型
        private string checkTypeWhere;
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private DataAccess da;

        /// <summary>
        /// The three updates must run in this order. The first maps SaleTypeID through
        /// DictSaleType. The second marks lines that are still 正常 (normal), null or empty and carry
        /// a RetailOrderID as 线上发货 (online shipment). The third renames whatever is left in that
        /// state to 正常销售 (normal sale). For example, a 正常 line with RetailOrderID R1 becomes 线上发货,
        /// while one without becomes 正常销售.
        /// </summary>
        private void UpdateCheckType(string tbBillData)
        {
            StringBuilder sb = new StringBuilder();
            //更新普通销售类型
            sb.AppendLine("UPDATE a SET a.销售类型=b.SaleType");
            // The inner join leaves rows whose SaleTypeID has no DictSaleType entry empty, so the
            // later updates still classify them.
            sb.AppendFormat("FROM {0} a ", tbBillData);
            sb.AppendLine(" INNER JOIN DictSaleType b ON a.SaleTypeID=b.ID");
            da.ExecuteNonQuery(sb.ToString());
            //更新线上发货类型
            sb.Length = 0;
            sb.AppendFormat("UPDATE {0} SET 销售类型='线上发货' ", tbBillData);
            sb.AppendLine("WHERE (销售类型='正常' OR 销售类型 IS NULL OR 销售类型 = '')");
            sb.AppendLine("AND RetailOrderID IS NOT NULL AND RetailOrderID <> ''");
            da.ExecuteNonQuery(sb.ToString());
            //更新正常销售
            sb.Length = 0;
            sb.AppendFormat("UPDATE {0} SET 销售类型='正常销售' ", tbBillData);
            sb.AppendLine("WHERE 销售类型='正常' OR 销售类型 IS NULL OR 销售类型 = ''");
            da.ExecuteNonQuery(sb.ToString());
        }

    }
}
