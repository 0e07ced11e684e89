/*
 * Builds a tracking report for one goods label. Calculate takes the label number from the
 * condition DataSet, then pssOpenData runs SQL over the label's bill history and the label record
 * and returns both as two tables. The bill query lists every GoodsLabelBill row for the label in
 * update-time order. For each row it uses the bill type to pull the date, manual number, sending
 * and receiving parties and price type from the matching document table. The latest bill's type
 * and receiving party go into a temporary table, which the label query joins to split that party
 * into warehouse, shop or supplier code and short name. DsCondition must be set before Calculate,
 * and the connection is opened and closed inside pssOpenData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dorvitec.DB;
using System.Data;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Calculate keeps its working state in instance fields (label number, builder, data access),
    /// so two overlapping calls on one instance would overwrite each other's values.
    /// </summary>
    public class RptLabelBusinessFollow
    {
        /// <summary>
        /// 查询条件集合
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// Write-only. InitData reads the Data column of the first row of its first table as the
        /// label number, so that table needs at least one row before Calculate, or the indexing
        /// throws.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// 操作用户账号
        /// </summary>
        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// 执行计算
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // InitData must run first because every statement built in pssOpenData splices in
            // _LabelNo.
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 数据库访问
        /// </summary>
        private StringBuilder sb;
        /// <summary>
        /// Created anew by each pssOpenData call and closed in its finally block.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// 标签号-传入条件
        /// </summary>
        private string _LabelNo;


        private void InitData()
        {
            // Trim removes surrounding whitespace, and doubling each single quote keeps the value
            // inside the quoted SQL literals it is spliced into; for example, input " A'1 "
            // becomes A''1.
            _LabelNo = _DsCondition.Tables[0].Rows[0]["Data"].ToString().Trim().Replace("'", "''");
        }


        /// <summary>
        /// Runs up to three statements on one connection: the bill history query, a SELECT INTO
        /// holding the latest bill's type and receiving party, and the label query. It returns a
        /// DataSet whose first table is GoodsLabel and second is GoodsLabelBill.
        /// </summary>
        private DataSet pssOpenData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            // The open is guarded, so a connection that NewConnection returns already open is not
            // opened a second time.
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // Everything after the connection is open sits in try, so the finally block closes it
            // even when a query throws.
            try
            {
            sb = new StringBuilder();
            sb.Length = 0;
            // The raw type '盘点单' is renamed to '仓库盘点单' only in this output column. Every CASE
            // below switches on the raw glb.AccBillType, which is why '盘点单' has its own branches,
            // while the label query later sees only the renamed value.
            sb.AppendLine("select case glb.AccBillType when '盘点单' then '仓库盘点单' else  glb.AccBillType end as 单据类型,glb.AccBillNo as 单号, ");
            // Each CASE maps the bill type to the table holding that document and looks it up by
            // AccBillNo. Several types share a table (仓库收退货单, 店铺收退货单 and 仓库调入单 all read
            // PuReceipt), and a type with no branch yields null. Each scalar subquery may match at
            // most one row, or SQL Server raises an error.
            sb.AppendLine("单据日期 = case glb.AccBillType  ");
            sb.AppendLine("when '仓库调出通知单' then (select a.Esti_Date from ApplyOut a where a.ApplyoutID = glb.AccBillNo)    ");
            sb.AppendLine("when '配货单' then (select a.Sorting_Date from Sorting a where a.SortingID = glb.AccBillNo)    ");
            sb.AppendLine("when '采购单' then (select a.Purch_Date from Purchase a where a.Purchase_ID = glb.AccBillNo)  ");
            sb.AppendLine("when '厂家到货通知单' then (select a.esti_Date from Arrival a where a.ArrivalID = glb.AccBillNo)  ");
            sb.AppendLine("when '厂家收货单' then (select a.Receipt_Date from Pureceipt a where a.PureceiptID = glb.AccBillNo)  ");
            sb.AppendLine("when '采购退货单' then (select a.Receipt_Date from PuReturn a where a.pureturnID = glb.AccBillNo)  ");
            sb.AppendLine("when '出货单' then (select a.Delivery_Date from Delivery a where a.DeliveryID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库收退货单' then (select a.Receipt_Date from PuReceipt a where a.PureceiptID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺收退货单' then (select a.Receipt_Date from PuReceipt a where a.PureceiptID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库调出单' then (select a.Delivery_Date from Delivery a where a.DeliveryID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库调入单' then (select a.Receipt_Date from PuReceipt a where a.PureceiptID = glb.AccBillNo) ");
            sb.AppendLine("when '仓库盘点单' then (select a.PdStock_Date from PdStock a where a.PdStockID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库损益单' then (select a.Balance_Date from Balance a where a.BalanceID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺收货单' then (select a.Tin_Date from ShopTin a where a.ShopTinID = glb.AccBillNo) ");
            sb.AppendLine("when '店铺调出单' then (select a.Tout_Date from ShopTout a where a.ShopToutID = glb.AccBillNo) ");
            sb.AppendLine("when '店铺调入单' then (select a.Tin_Date from ShopTin a where a.ShopTinID = glb.AccBillNo)  ");
            sb.AppendLine("when '核销单' then (select a.CheckDate from [vn_Check] a where a.CheckID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺退货单' then (select a.Return_Date from Dealereturn a where a.DealereturnID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺盘点单' then (select a.PdStock_Date from PdStock a where a.PdStockID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺损益单' then (select a.Balance_Date from Balance a where a.BalanceID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺采购收货单' then (select a.Tin_Date from ShopTin a where a.ShopTinID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺采购退货单' then (select a.Return_Date from Dealereturn a where a.DealereturnID = glb.AccBillNo)  ");
            sb.AppendLine("when '盘点单'  then (select a.PdStock_Date from PdStock a where a.PdStockID = glb.AccBillNo)  ");
            sb.AppendLine("else null end, ");
            // Unlike the date column, this CASE has no branch for the raw '盘点单' type, so such rows
            // get a null manual number.
            sb.AppendLine("手工单号 = case glb.AccBillType ");
            sb.AppendLine("when '仓库调出通知单' then (select a.Manual_ID from ApplyOut a where a.ApplyoutID = glb.AccBillNo)    ");
            sb.AppendLine("when '配货单' then (select a.Manual_ID from Sorting a where a.SortingID = glb.AccBillNo)     ");
            sb.AppendLine("when '采购单' then (select a.Manual_ID from Purchase a where a.Purchase_ID = glb.AccBillNo)  ");
            sb.AppendLine("when '厂家到货通知单' then (select a.Manual_ID from Arrival a where a.ArrivalID = glb.AccBillNo)  ");
            sb.AppendLine("when '厂家收货单' then (select a.Manual_ID from Pureceipt a where a.PureceiptID = glb.AccBillNo) ");
            sb.AppendLine("when '采购退货单' then (select a.Manual_ID from PuReturn a where a.pureturnID = glb.AccBillNo) ");
            sb.AppendLine("when '出货单' then (select a.Manual_ID from Delivery a where a.DeliveryID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库收退货单' then (select a.Manual_ID from PuReceipt a where a.PureceiptID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺收退货单' then (select a.Manual_ID from PuReceipt a where a.PureceiptID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库调出单' then (select a.Manual_ID from Delivery a where a.DeliveryID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库调入单' then (select a.Manual_ID from PuReceipt a where a.PureceiptID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库盘点单' then (select a.Manual_ID from PdStock a where a.PdStockID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库损益单' then (select a.Manual_ID from Balance a where a.BalanceID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺收货单' then (select a.Manual_ID from ShopTin a where a.ShopTinID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺调出单' then (select a.Manual_ID from ShopTout a where a.ShopToutID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺调入单' then (select a.Manual_ID from ShopTin a where a.ShopTinID = glb.AccBillNo)  ");
            sb.AppendLine("when '核销单' then (select a.Manual_ID from [vn_Check] a where a.CheckID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺退货单' then (select a.Manual_ID from Dealereturn a where a.DealereturnID = glb.AccBillNo) ");
            sb.AppendLine("when '店铺盘点单' then (select a.Manual_ID from PdStock a where a.PdStockID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺损益单' then (select a.Manual_ID from Balance a where a.BalanceID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺采购收货单' then (select a.Manual_ID from ShopTin a where a.ShopTinID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺采购退货单' then (select a.Manual_ID from Dealereturn a where a.DealereturnID = glb.AccBillNo) ");
            sb.AppendLine("else null end , ");
            // The sending party is formatted as code(name), trimmed on both sides, from Warehouse,
            // Customer or Supply depending on the document. The name comes through a LEFT JOIN, so
            // a missing name row makes the whole concatenation null under SQL Server's default
            // null-concatenation setting. 采购单, 核销单, the stocktake types and the 损益 types have no
            // branch and give null.
            sb.AppendLine("出货单位 = case glb.AccBillType ");
            sb.AppendLine("when '仓库调出通知单' then (select rtrim(ltrim(a.ToutWarehouse_no))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from ApplyOut a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.ToutWarehouse_no=b.Warehouse_no");
            sb.AppendLine(" where a.ApplyoutID = glb.AccBillNo)    ");
            sb.AppendLine("when '配货单' then (select rtrim(ltrim(a.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from Sorting a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.Warehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.SortingID = glb.AccBillNo)    ");
            sb.AppendLine("when '厂家到货通知单' then (select rtrim(ltrim(a.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from Arrival a  ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.Warehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.ArrivalID = glb.AccBillNo)    ");
            sb.AppendLine("when '厂家收货单' then (select rtrim(ltrim(a.Supply_No))+'('+rtrim(ltrim(b.Supply_Abv))+')' from Pureceipt a ");
            sb.AppendLine(" LEFT JOIN Supply b on a.Supply_No=b.Supply_No");
            sb.AppendLine(" where a.PureceiptID = glb.AccBillNo)    ");
            sb.AppendLine("when '采购退货单' then (select rtrim(ltrim(a.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from PuReturn a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.Warehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.pureturnID = glb.AccBillNo)    ");
            sb.AppendLine("when '出货单' then (select rtrim(ltrim(a.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from Delivery a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.Warehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.DeliveryID = glb.AccBillNo)    ");
            sb.AppendLine("when '仓库收退货单' then (select rtrim(ltrim(a.Customer_ID))+'('+rtrim(ltrim(b.Abbrev))+')' from PuReceipt a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.Customer_ID=b.Customer_ID");
            sb.AppendLine(" where a.PureceiptID = glb.AccBillNo)    ");
            sb.AppendLine("when '店铺收退货单' then (select rtrim(ltrim(a.Customer_ID))+'('+rtrim(ltrim(b.Abbrev))+')' from PuReceipt a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.Customer_ID=b.Customer_ID");
            sb.AppendLine(" where a.PureceiptID = glb.AccBillNo)    ");
            sb.AppendLine("when '仓库调出单' then (select rtrim(ltrim(a.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from Delivery a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.Warehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.DeliveryID = glb.AccBillNo)    ");
            sb.AppendLine("when '仓库调入单' then (select rtrim(ltrim(a.FmWarehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from PuReceipt a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.FmWarehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.PureceiptID = glb.AccBillNo)    ");
            sb.AppendLine("when '店铺收货单' then (select rtrim(ltrim(a.FmWarehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from ShopTin a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.FmWarehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.ShopTinID = glb.AccBillNo)    ");
            sb.AppendLine("when '店铺调出单' then (select rtrim(ltrim(a.ToutShop))+'('+rtrim(ltrim(b.Abbrev))+')' from ShopTout a  ");
            sb.AppendLine(" LEFT JOIN Customer b on a.ToutShop=b.Customer_ID");
            sb.AppendLine(" where a.ShopToutID = glb.AccBillNo)    ");
            sb.AppendLine("when '店铺调入单' then (select rtrim(ltrim(a.ToutShop))+'('+rtrim(ltrim(b.Abbrev))+')' from ShopTin a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.ToutShop=b.Customer_ID");
            sb.AppendLine(" where a.ShopTinID = glb.AccBillNo)    ");
            sb.AppendLine("when '店铺退货单' then (select rtrim(ltrim(a.Customer_id))+'('+rtrim(ltrim(b.Abbrev))+')' from Dealereturn a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.Customer_ID=b.Customer_ID");
            sb.AppendLine(" where a.DealereturnID = glb.AccBillNo)    ");
            sb.AppendLine("when '店铺采购收货单' then (select rtrim(ltrim(a.FmWarehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from ShopTin a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.FmWarehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.ShopTinID = glb.AccBillNo)    ");
            sb.AppendLine("when '店铺采购退货单' then (select rtrim(ltrim(a.Customer_id))+'('+rtrim(ltrim(b.Abbrev))+')' from Dealereturn a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.Customer_id=b.Customer_id");
            sb.AppendLine(" where a.DealereturnID = glb.AccBillNo)    ");
            sb.AppendLine("else null end , ");
            // Same code(name) shape. This is the column the label query later splits. The two
            // stocktake branches pick one warehouse or customer with TOP 1 from PdStock, and 店铺盘点单
            // uses Customer_Na rather than Abbrev for the name.
            sb.AppendLine("收货单位 = case glb.AccBillType ");
            sb.AppendLine("when '仓库调出通知单' then (select rtrim(ltrim(a.TinWarehouse_no))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from ApplyOut a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.TinWarehouse_no=b.Warehouse_no");
            sb.AppendLine(" where a.ApplyoutID = glb.AccBillNo)    ");
            sb.AppendLine("when '配货单' then (select rtrim(ltrim(a.Customer_id))+'('+rtrim(ltrim(b.Abbrev))+')' from Sorting a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.Customer_id=b.Customer_ID");
            sb.AppendLine(" where a.SortingID = glb.AccBillNo)     ");
            sb.AppendLine("when '厂家到货通知单' then (select rtrim(ltrim(a.Customer_ID))+'('+rtrim(ltrim(b.Abbrev))+')' from Arrival a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.Customer_id=b.Customer_ID");
            sb.AppendLine(" where a.ArrivalID = glb.AccBillNo)  ");
            sb.AppendLine("when '厂家收货单' then (select rtrim(ltrim(a.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from Pureceipt a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.Warehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.PureceiptID = glb.AccBillNo) ");
            sb.AppendLine("when '采购退货单' then (select rtrim(ltrim(a.Supply_No))+'('+rtrim(ltrim(b.Supply_Abv))+')' from PuReturn a ");
            sb.AppendLine(" LEFT JOIN Supply b on a.Supply_No=b.Supply_No");
            sb.AppendLine(" where a.pureturnID = glb.AccBillNo) ");
            sb.AppendLine("when '出货单' then (select rtrim(ltrim(a.Customer_id))+'('+rtrim(ltrim(b.Abbrev))+')' from Delivery a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.Customer_id=b.Customer_ID");
            sb.AppendLine(" where a.DeliveryID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库收退货单' then (select rtrim(ltrim(a.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from PuReceipt a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.Warehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.PureceiptID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺收退货单' then (select rtrim(ltrim(a.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from PuReceipt a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.Warehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.PureceiptID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库调出单' then (select rtrim(ltrim(a.ToWarehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from Delivery a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.ToWarehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.DeliveryID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库调入单' then (select rtrim(ltrim(a.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from PuReceipt a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.Warehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.PureceiptID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺收货单' then (select rtrim(ltrim(a.TinShop))+'('+rtrim(ltrim(b.Abbrev))+')' from ShopTin a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.TinShop=b.Customer_ID");
            sb.AppendLine(" where a.ShopTinID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺调出单' then (select rtrim(ltrim(a.TinShop))+'('+rtrim(ltrim(b.Abbrev))+')' from ShopTout a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.TinShop=b.Customer_ID");
            sb.AppendLine(" where a.ShopToutID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺调入单' then (select rtrim(ltrim(a.TinShop))+'('+rtrim(ltrim(b.Abbrev))+')' from ShopTin a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.TinShop=b.Customer_ID");
            sb.AppendLine(" where a.ShopTinID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺退货单' then (select rtrim(ltrim(a.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from Dealereturn a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.Warehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.DealereturnID = glb.AccBillNo) ");
            sb.AppendLine("when '店铺采购收货单' then (select rtrim(ltrim(a.TinShop))+'('+rtrim(ltrim(b.Abbrev))+')' from ShopTin a ");
            sb.AppendLine(" LEFT JOIN Customer b on a.TinShop=b.Customer_ID");
            sb.AppendLine(" where a.ShopTinID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺采购退货单' then (select rtrim(ltrim(a.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' from Dealereturn a ");
            sb.AppendLine(" LEFT JOIN Warehouse b on a.Warehouse_No=b.Warehouse_no");
            sb.AppendLine(" where a.DealereturnID = glb.AccBillNo) ");
            sb.AppendLine("when '盘点单' then  ( select rtrim(ltrim(b.Warehouse_No))+'('+rtrim(ltrim(b.Warehouse_Na))+')' FROM Warehouse b WHERE Warehouse_No= (select TOP 1 a.Warehouse_No from PdStock a where a.PdStockID = glb.AccBillNo)  )");
            sb.AppendLine("when '店铺盘点单' then  (select rtrim(ltrim(b.Customer_id))+'('+rtrim(ltrim(b.Customer_Na))+')' FROM Customer b WHERE Customer_id= (select TOP 1 a.Customer_id from PdStock a where a.PdStockID = glb.AccBillNo) ) ");
            sb.AppendLine("else null end , ");
            // Only the three listed types carry a price type; every other bill gets null.
            sb.AppendLine("价格类型 = case glb.AccBillType ");
            sb.AppendLine("when '出货单' then (select a.mode from Delivery a where a.DeliveryID = glb.AccBillNo)  ");
            sb.AppendLine("when '仓库收退货单' then (select a.PriceType from PuReceipt a where a.PureceiptID = glb.AccBillNo)  ");
            sb.AppendLine("when '店铺收退货单' then (select a.PriceType from PuReceipt a where a.PureceiptID = glb.AccBillNo)  ");
            sb.AppendLine("else null end , ");
            sb.AppendLine("glb.UpdateTime as 更新时间");
            // The derived table glb limits GoodsLabelBill to the requested label. Ascending
            // UpdateTime puts the latest bill in the last row, which the code below relies on.
            sb.AppendLine("from (select AccBillType,AccBillNo,UpdateTime  ");
            // AppendFormat adds no newline, so the next fragment starts with a space to keep the
            // SQL tokens apart.
            sb.AppendFormat("from GoodsLabelBill where LabelNo = '{0}' ) as glb  ", _LabelNo);
            sb.AppendLine(" ORDER BY glb.UpdateTime");
            DataTable dtBill = da.ExecuteQueryDataTable(sb.ToString());
            // The name returned here is the target of the SELECT INTO below and is referenced
            // again in the label query's FROM list.
            string newTableName = Generic.GetTmpTableName();
            DataTable dtLabel = new DataTable();
            // With at least one bill, the label is classified from the latest bill. Otherwise the
            // else branch returns the same column names filled with empty strings.
            if (dtBill.Rows.Count >= 1)
            {
                sb.Length = 0;
                // Takes the type and receiving party from the last row (latest UpdateTime) and
                // doubles quotes because they become string literals. A null 收货单位 comes through as
                // an empty string, since DBNull.ToString returns "".
                sb.AppendFormat("  SELECT '{0}' 单据类型,'{1}' 收货单位",
                    dtBill.Rows[dtBill.Rows.Count - 1]["单据类型"].ToString().Replace("'", "''"),
                    dtBill.Rows[dtBill.Rows.Count - 1]["收货单位"].ToString().Replace("'", "''"));
                // SELECT INTO creates the table with exactly one row, so the comma join in the
                // label query pairs each matching GoodsLabel row with that single row.
                sb.AppendLine(" INTO " + newTableName);
                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                sb.AppendLine("select g.LabelNo as 标签, d.[Status] as 状态,g.Input_Date as 生成日期,");
                // Types whose receiving party is a warehouse fill 仓库编号/仓库简称, and types whose
                // receiving party is a shop or customer fill 店铺编号/店铺简称; every other type gets ''.
                // 厂家到货通知单 is in the shop list and also in the supplier rule below.
                sb.AppendLine("CASE WHEN b.单据类型='仓库调出通知单' OR b.单据类型='厂家收货单' OR b.单据类型='仓库收退货单' OR b.单据类型='店铺收退货单' OR b.单据类型='仓库调出单'");
                sb.AppendLine(" OR b.单据类型='仓库调入单' OR b.单据类型='店铺退货单' OR b.单据类型='店铺采购退货单'");
                // For 'W01(Main)', CHARINDEX('(') is 4, and substring from position 0 with length
                // 4 yields the 3 characters before the bracket, 'W01'. With no '(' CHARINDEX is 0
                // and the result is ''.
                sb.AppendLine(" THEN substring(收货单位,0,CHARINDEX('(',收货单位)) ELSE '' END [仓库编号]");
                sb.AppendLine(",CASE WHEN b.单据类型='仓库调出通知单' OR b.单据类型='厂家收货单' OR b.单据类型='仓库收退货单' OR b.单据类型='店铺收退货单' OR b.单据类型='仓库调出单'");
                sb.AppendLine(" OR b.单据类型='仓库调入单' OR b.单据类型='店铺退货单' OR b.单据类型='店铺采购退货单'");
                // The name starts after '(' and its length is the ')' position minus the '('
                // position minus 1: for 'W01(Main)' that is 9-4-1 = 4, giving 'Main'. ABS keeps
                // the length non-negative, because SQL Server's substring rejects a negative
                // length.
                sb.AppendLine(" THEN substring(收货单位,CHARINDEX('(',收货单位)+1, ABS((CHARINDEX(')',收货单位)-CHARINDEX('(',收货单位)-1))) ELSE '' END [仓库简称]");
                sb.AppendLine(",CASE WHEN b.单据类型='配货单' OR b.单据类型='厂家到货通知单' OR b.单据类型='出货单' OR b.单据类型='店铺收货单'");
                sb.AppendLine(" OR b.单据类型='店铺调出单' OR b.单据类型='店铺调入单' OR b.单据类型='店铺采购收货单'");
                sb.AppendLine(" THEN substring(收货单位,0,CHARINDEX('(',收货单位)) ELSE '' END [店铺编号]");
                sb.AppendLine(",CASE WHEN b.单据类型='配货单' OR b.单据类型='厂家到货通知单' OR b.单据类型='出货单' OR b.单据类型='店铺收货单'");
                sb.AppendLine(" OR b.单据类型='店铺调出单' OR b.单据类型='店铺调入单' OR b.单据类型='店铺采购收货单'");
                sb.AppendLine(" THEN substring(收货单位,CHARINDEX('(',收货单位)+1, ABS((CHARINDEX(')',收货单位)-CHARINDEX('(',收货单位)-1))) ELSE '' END [店铺简称]");
                // For 采购退货单 the receiving party is the supplier and is split the same way. For 采购单
                // and 厂家到货通知单 the supplier comes from the label's own Supply_No joined to Supply.
                sb.AppendLine(",CASE WHEN b.单据类型='采购退货单'");
                sb.AppendLine(" THEN substring(收货单位,0,CHARINDEX('(',收货单位)) ");
                sb.AppendLine(" WHEN b.单据类型='采购单' OR b.单据类型='厂家到货通知单' THEN G.Supply_No");
                sb.AppendLine(" ELSE '' END [供应商编号]");
                sb.AppendLine(",CASE WHEN b.单据类型='采购退货单'");
                sb.AppendLine(" THEN substring(收货单位,CHARINDEX('(',收货单位)+1, ABS((CHARINDEX(')',收货单位)-CHARINDEX('(',收货单位)-1))) ");
                sb.AppendLine(" WHEN b.单据类型='采购单' OR b.单据类型='厂家到货通知单' THEN SP.Supply_Abv");
                sb.AppendLine(" ELSE '' END [供应商简称]");
                sb.AppendLine(" from GoodsLabel as g");
                sb.AppendLine(" LEFT JOIN Supply SP on g.Supply_No=SP.Supply_No");
                // The comma after the LEFT JOIN cross-joins the one-row table b. Its 单据类型 holds
                // the renamed type, so a raw 盘点单 arrives here as 仓库盘点单 and matches none of the
                // lists.
                sb.AppendFormat(" left join DictGoodsLabelExStatus as d on d.ID = g.LabelStatus, {0} b", newTableName);
                sb.AppendFormat(" where g.LabelNo = '{0}'", _LabelNo);
                dtLabel = da.ExecuteQueryDataTable(sb.ToString());
            }
            else
            {
                // With no bill rows, the label is returned with the six party columns as empty
                // varchar(50), so callers find the same column names. If the label number matches
                // no GoodsLabel row, the table is empty.
                sb.Length = 0;
                sb.AppendLine("select g.LabelNo as 标签, d.[Status] as 状态,g.Input_Date as 生成日期,");
                sb.AppendLine("CONVERT(VARCHAR(50),'') as 供应商编号, CONVERT(VARCHAR(50),'') as  供应商简称,CONVERT(VARCHAR(50),'') as 仓库编号 , ");
                sb.AppendLine("CONVERT(VARCHAR(50),'') as 仓库简称, CONVERT(VARCHAR(50),'') as 店铺编号 , CONVERT(VARCHAR(50),'') as 店铺简称");
                sb.AppendLine("from GoodsLabel as g");
                sb.AppendLine("left join DictGoodsLabelExStatus as d on d.ID = g.LabelStatus");
                sb.AppendFormat("where g.LabelNo = '{0}'", _LabelNo);
                dtLabel = da.ExecuteQueryDataTable(sb.ToString());
            }
            // These names are what callers look up in the result: GoodsLabel for the label rows,
            // GoodsLabelBill for the history.
            dtLabel.TableName = "GoodsLabel";
            dtBill.TableName = "GoodsLabelBill";
            // A DataTable can belong to only one DataSet, and DataTableCollection.Add throws if
            // the table already has a parent. Each table is therefore detached from any DataSet it
            // came in before being added to ds.
            if (dtLabel.DataSet != null)
            {
                dtLabel.DataSet.Tables.Remove(dtLabel);
            }
            if (dtBill.DataSet != null)
            {
                dtBill.DataSet.Tables.Remove(dtBill);
            }
            DataSet ds = new DataSet();
            ds.Tables.Add(dtLabel);
            ds.Tables.Add(dtBill);
            return ds;
            }
            finally
            {
                // Runs after the result is built or when any statement throws, closing the
                // connection opened at the start of the method.
                da.Close();
            }
        }
    }
}
