/*
 * Builds the 专柜结算单 report from Balance rows of Type 2. Calculate runs InitData to open the
 * connection, resolve the customer and goods filter tables for UserNo, read the IsVertical flag
 * and load the OutItem layout. pssOpenData then calls GetBillData, which writes summed quantities
 * per bill line into a temp table, either one row per size or all sizes in one row. GetResult
 * joins that table to goods, customer, price and size views, and a SizeClass table is appended.
 * The methods share da, sb, the temp-table names, _IsVertical and intSizeCount. DsCondition and
 * UserNo must be set before Calculate.
 */
using System;
using System.Data;
using Dorvitec.DB;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 专柜结算单
    /// </summary>
    public class RptShopBalance
    {
        /// <summary>
        /// Shared by GetBillData and GetResult, each of which resets it before building its SQL.
        /// GetOtherFilterString uses its own local builder, so its conditions are not mixed into
        /// this one.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// Sets up everything the later methods read. ManualConnection is turned on before opening
        /// and turned off in pssOpenData after Close.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();
            #region 获取过滤列表

            // When a filter table is absent, null is passed in its place together with UserNo.
            if (_DsCondition.Tables.Contains("CustomerFilter"))
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            else
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            if (_DsCondition.Tables.Contains("GoodsFilter"))
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            else
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            #endregion

            #region 获取其它过滤条件

            // IsVertical is read here, not in GetOtherFilterString, because it picks the shape of
            // the SQL rather than adding a WHERE condition. This Select matches the ID
            // case-sensitively, unlike the lowercased switch. Only the first matching row counts.
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (drs.Length > 0)
                _IsVertical = DataConvert.ToBool(drs[0]["Data"]);

            #endregion

            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 计算表格
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }
        /// <summary>
        /// 打开数据
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            string tbBillData = Generic.GetTmpTableName();
            string tb = Generic.GetTmpTableName();
            string tbGoods = Generic.GetTmpTableName();
            // GetBillData must run before GetResult, because GetResult reads the tbBillData table
            // that GetBillData creates.
            GetBillData(tbBillData);
            DataSet ds = GetResult(tbBillData);

            // The size table is built from the same goods filter table as the bill data.
            DataTable dt = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached from its current one
            // before ds.Tables.Add.
            if (dt.DataSet != null)
                dt.DataSet.Tables.Remove(dt);
            dt.TableName = "SizeClass";
            ds.Tables.Add(dt);

            da.Close();
            da.ManualConnection = false;
            // Marks every row in every table as unchanged before the DataSet is returned.
            ds.AcceptChanges(); return ds;
        }

        /// <summary>
        /// 从业务中获取原始数据
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            string strWhere = GetOtherFilterString(ref lstPs);

            #region 生成SQL语句
            // Vertical mode unpivots sizes into rows within one SQL batch. For example, with
            // intSizeCount = 3 the first statement uses SELECT ... INTO to create tbBillData from
            // S1, and the next two INSERT INTO it from S2 and S3. Each row is tagged Size 'S1',
            // 'S2' or 'S3' and carries that column's sum as Quantity.
            if (_IsVertical)
            {
                sb.Length = 0;
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (i > 1)
                    {
                        // From the second size on, the table already exists, so rows are appended
                        // to it.
                        sb.AppendLine("insert into " + tbBillData);
                    }
                    sb.AppendLine("select a.BalanceID,a.Manual_ID,a.[Balance_Date],a.Customer_ID");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                    sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                    sb.AppendLine(",b.CostPrice ,b.CompanyCostPrice ");
                    // The cast fixes the column width from the first SELECT INTO, so that later
                    // labels such as 'S10' still fit the column created for 'S1'.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());
                    // SELECT INTO needs INTO between the select list and FROM, and only the first
                    // statement creates the table.
                    if (i == 1)
                        sb.AppendLine("into " + tbBillData);
                    sb.AppendLine("FROM Balance a ");
                    sb.AppendLine("INNER JOIN BalanceGoods b ON a.BalanceID=b.BalanceID");
                    sb.AppendLine("INNER JOIN BalanceDetail c on b.BalanceGoodsID=c.BalanceGoodsID");
                    sb.AppendLine("Left JOIN [Right] u on a.Postuser=u.UserNo");
                    sb.AppendLine("where Type=2");
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    // The same filter text and parameters serve every statement in the batch,
                    // since they are declared once for the whole command.
                    sb.AppendLine(strWhere);

                    sb.AppendLine("group by a.BalanceID,a.Manual_ID,a.[Balance_Date],a.Customer_ID");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)) ,JiZhang,JiZhangOperator,JiZhangDate ");
                    sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                    sb.AppendLine(",b.CostPrice ,b.CompanyCostPrice ");
                    // Drops rows whose sum for this size is zero, so a goods line only appears
                    // under the sizes it actually has.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());
                }
            }
            else
            {
                // Horizontal mode keeps one row per grouped bill line. It carries the size columns
                // SizeField builds for intSizeCount with prefix c., plus their total as Quantity.
                sb.Length = 0;
                sb.AppendLine("select a.BalanceID,a.Manual_ID,a.[Balance_Date],a.Customer_ID");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                sb.AppendLine(",b.CostPrice ,b.CompanyCostPrice ");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.",""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM Balance a ");
                sb.AppendLine("INNER JOIN BalanceGoods b ON a.BalanceID=b.BalanceID");
                sb.AppendLine("INNER JOIN BalanceDetail c on b.BalanceGoodsID=c.BalanceGoodsID");
                sb.AppendLine("Left JOIN [Right] u on a.Postuser=u.UserNo");
                sb.AppendLine("where Type=2");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendLine(strWhere);
                sb.AppendLine("group by a.BalanceID,a.Manual_ID,a.[Balance_Date],a.Customer_ID");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)),JiZhang,JiZhangOperator,JiZhangDate  ");
                sb.AppendLine(",b.Goods_no,C.[ColorID],C.[Long]");
                sb.AppendLine(",b.CostPrice ,b.CompanyCostPrice ");
            }
            #endregion
            // The batch creates tbBillData and returns no rows. lstPs supplies the parameters
            // named in strWhere.
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
        }

        /// <summary>
        /// 从原始数据表汇总得到结果
        /// </summary>
        /// <param name="tbBillData"></param>
        /// <returns>返回DataSet</returns>
        private DataSet GetResult(string tbBillData)
        {
            // Copies the layout strings so the 尺码 placeholder and extra grouping can be rewritten
            // locally without changing outItemHelper.
            string strSelect = this.outItemHelper.OutItem;
            string strGroup = this.outItemHelper.GroupItem;
            string strOrder = this.outItemHelper.OrderItem;

            // Retail price columns are requested, so the distinct customers and goods in the bill
            // data are copied into two indexed temp tables. PriceHelper uses them to fill
            // priceTable, which is joined as p below.
            if (strSelect.Contains("零售价") || strSelect.Contains("零售额"))
            {
                string tbCustomer = Generic.GetTmpTableName();
                string tbGoods = Generic.GetTmpTableName();
                sb.Clear();
                sb.AppendLine("SELECT DISTINCT Customer_ID INTO " + tbCustomer + " FROM " + tbBillData);
                sb.AppendLine("SELECT DISTINCT Goods_No  INTO " + tbGoods + " FROM " + tbBillData);
                da.ExecuteNonQuery(sb.ToString());

                da.ExecuteNonQuery("CREATE NONCLUSTERED INDEX [IX_Customer_ID] ON [dbo].[" + tbCustomer + "](Customer_ID ASC)");
                da.ExecuteNonQuery("CREATE NONCLUSTERED INDEX [IX_Goods_No] ON [dbo].[" + tbGoods + "](Goods_No ASC)");

                PriceHelper ph = new PriceHelper(da);
                // priceTable is set through ref here and is only read under the same 零售价/零售额 test
                // further down.
                ph.GetCustomerGoodsRetailPrice(tbCustomer, "Customer_ID", tbGoods, "Goods_No", ref priceTable);
            }

            // In vertical mode the placeholder becomes the size label, and the grouping and
            // ordering are extended with the size and its display index. For example, "GROUP BY
            // G.Goods_No" becomes "GROUP BY G.Goods_No, vgz.Size, vgz.DisplayIndex". An empty
            // group string becomes a new GROUP BY clause.
            if (strSelect.Contains("#尺码#"))
            {
                if (_IsVertical)
                {
                    strSelect = strSelect.Replace("#尺码#", "vgz.Size AS 尺码");
                    if (strGroup.Length > 0)
                    {
                        strGroup += ", vgz.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        strGroup = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    }

                    if (strOrder.Length > 0)
                    {
                        strOrder += ", vgz.DisplayIndex";
                    }
                    else
                    {
                        strOrder = "ORDER BY vgz.DisplayIndex";
                    }

                }
                else
                {
                    // In horizontal mode the placeholder expands to the per-size columns read from
                    // tbBillData through alias a.
                    strSelect = strSelect.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.",""));
                }
            }
            string tbResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" select " + strSelect);
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" From {0} a \n", tbBillData);
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine(" left join [Right] u on a.PostUser=u.UserNo");
            // This is an inner join, so bill rows with no vGoodsDpPrice match for their customer
            // and goods are left out of the result.
            sb.AppendLine(" inner join vGoodsDpPrice vdp on vdp.Customer_ID=a.Customer_ID and vdp.Goods_No=a.Goods_No");
            sb.AppendLine(" LEFT JOIN [right] ou ON a.operator=ou.userNo");
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            // This repeats the earlier test, so p is joined only when priceTable has been filled.
            // The 尺码 replacement text never adds these words.
            if (strSelect.Contains("零售价") || strSelect.Contains("零售额"))
            {
                sb.AppendFormat(" left join {0} p on p.Customer_ID=a.Customer_ID and P.Goods_No=a.Goods_No \n", priceTable);
            }
            if (_IsVertical)
            {
                // vgz is joined only in vertical mode, pairing each row's Size label ('S1' and so
                // on) with FieldName. The rewritten select, group and order strings refer to vgz.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
            }
            sb.AppendLine(strGroup);
            sb.AppendLine(strOrder);

            da.ExecuteNonQuery(sb.ToString());

            DataSet ds = Generic.BuildPageDataTable(da, tbResult);
            return ds;
        }

        /// <summary>
        /// 获取其他过滤条件 
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // Returns an empty string and adds no parameters when OtherFilter is missing.
            // Unrecognised IDs, such as IsVertical, match no case and are skipped.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
                return "";
            StringBuilder sb = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                string strValue = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.Balance_Date >= @DateBegin");
                        IDataParameter ptDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        ptDateBegin.Value = DateTime.Parse(strValue);
                        lstPs.Add(ptDateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Balance_Date <= @DateEnd");
                        IDataParameter ptDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        ptDateEnd.Value = DateTime.Parse(strValue);
                        lstPs.Add(ptDateEnd);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter ptPostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        ptPostedDateBegin.Value = DateTime.Parse(strValue);
                        lstPs.Add(ptPostedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter ptPostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        ptPostedDateEnd.Value = DateTime.Parse(strValue);
                        lstPs.Add(ptPostedDateEnd);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter ptInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        ptInputDateBegin.Value = DateTime.Parse(strValue);
                        lstPs.Add(ptInputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter ptInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        ptInputDateEnd.Value = DateTime.Parse(strValue);
                        lstPs.Add(ptInputDateEnd);
                        break;
                    case "billid":
                        // BillID, PostUser and Operator are matched as substrings, since the value
                        // is wrapped in %. For example, Data "123" becomes '%123%'.
                        sb.AppendLine("     AND a.BalanceID LIKE @BillID");
                        IDataParameter ptBillID = da.AddParameter("@BillID", DataAccess.DataType.String);
                        ptBillID.Value = "%" + strValue + "%";
                        lstPs.Add(ptBillID);
                        break;
                    case "posted":
                        // ISNULL makes a null Posted compare as 0. int.Parse throws on non-numeric
                        // Data.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter ptPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        ptPosted.Value = int.Parse(strValue);
                        lstPs.Add(ptPosted);
                        break;
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter ptPostUser = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        ptPostUser.Value = "%" + strValue + "%";
                        lstPs.Add(ptPostUser);
                        break;
                    case "operator":
                        sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter ptOperator = da.AddParameter("@Operator", DataAccess.DataType.String);
                        ptOperator.Value = "%" + strValue + "%";
                        lstPs.Add(ptOperator);
                        break;
                    case "flag":
                        // As with Posted, a null Flag counts as 0, and Data must parse as an
                        // integer.
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter ptFlag = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        ptFlag.Value = int.Parse(strValue);
                        lstPs.Add(ptFlag);
                        break;
                }
            }
            return sb.ToString();
        }

        private DataSet _DsCondition;
        private string _UserNo;

        private string tbCustomerFilter;
        private string tbGoodsFilter;
        /// <summary>
        /// Stays unset unless retail price columns are requested in GetResult.
        /// </summary>
        private string priceTable;
        private DataAccess da;
        private bool _IsVertical = false;  //是否竖显
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Set once when the object is constructed. It gives the number of size columns, S1 up to
        /// this count, used in both modes.
        /// </summary>
        private int intSizeCount = Generic.GetMaxSizeCount();
    }
}
