/*
 * Builds a store-receiving summary report. Calculate first runs InitData, which opens one
 * connection, reads the option flags, and resolves the customer and goods filter tables and the
 * output-item settings. It then runs pssOpenData. That step has GetBillData copy matching ShopTin
 * bill lines into a new table and has GetResult select the configured output columns from it into
 * a paged result. It then appends the size-class table and closes the connection. DsCondition and
 * UserNo must be set before Calculate, and the methods share the fields da and sb, so they must
 * run in this order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 门店收货汇总表
    /// </summary>
    public class RptShopLoadIn
    {
        /// <summary>
        /// Shared query builder used by GetBillData and GetResult; each use sets Length to 0 first
        /// so text from the previous statement is not carried into the next one.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        private bool _IsVertical = false;
        private bool _FilterCustomerOut = false;
        private bool _FilterCustomerIn = false;
        private DataSet _DsCondition;
        private string _UserNo;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns S1..Sn, read once when the object is created; it sets how many
        /// statements the vertical loop builds and how many columns the size-sum fields cover.
        /// </summary>
        private int intSizeCount = Generic.GetMaxSizeCount();

        /// <summary>
        /// Names of filter tables returned by Generic; each is matched on its ID column inside an
        /// Exists clause. The two customer ones are only assigned when the matching flag is true.
        /// </summary>
        private string tbCustomerFilterIn;
        private string tbGoodsFilter;
        private string tbCustomerFilterOut;
        /// <summary>
        /// One connection held open from InitData until pssOpenData closes it, so every statement
        /// in the report runs on the same connection.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Must carry an OtherFilter table, which InitData selects from without checking, and an
        /// OutItem table. CustomerFilterIn, CustomerFilterOut and GoodsFilter are optional.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// Passed to the inbound-customer and goods filter lookups; the outbound-customer lookup
        /// receives an empty string instead.
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }
        /// <summary>
        /// Opens the connection and turns the condition DataSet into the flag fields and filter
        /// table names that the query builders read.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            // ManualConnection is set before the connection is opened and is only reset in
            // pssOpenData, so the connection stays open across all later statements.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            // Each flag is a row whose ID names the option and whose Data holds the value; if the
            // row is missing, the flag keeps its false default.
            DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (rows.Length > 0)
            {
                _IsVertical = DataConvert.ToBool(rows[0]["Data"]);
            }
            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'FilterCustomerOut'");
            if (rows.Length > 0)
            {
                _FilterCustomerOut = DataConvert.ToBool(rows[0]["Data"]);
            }
            rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'FilterCustomerIn'");
            if (rows.Length > 0)
            {
                _FilterCustomerIn = DataConvert.ToBool(rows[0]["Data"]);
            }


            // When the flag is set but no CustomerFilterIn table was sent, null is passed, and
            // Generic builds the filter from the user number alone.
            if (_FilterCustomerIn == true)
            {
                if (_DsCondition.Tables.Contains("CustomerFilterIn"))
                {
                    tbCustomerFilterIn = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilterIn"], _UserNo);
                }
                else
                {
                    tbCustomerFilterIn = Generic.GetCustomerFilterByRight(da, null, _UserNo);
                }
            }

            // The goods filter is always built, unlike the two customer filters, because both
            // query shapes always add an Exists test on Goods_No.
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }

            // Here an empty string is passed in place of _UserNo, unlike the inbound filter above.
            if (_FilterCustomerOut == true)
            {
                if (_DsCondition.Tables.Contains("CustomerFilterOut"))
                {
                    tbCustomerFilterOut = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilterOut"], "");
                }
                else
                {
                    tbCustomerFilterOut = Generic.GetCustomerFilterByRight(da, null, "");
                }
            }
            // Replaces the helper created at construction with the output, group and order clauses
            // described by the OutItem table.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Public entry point; InitData must run first because pssOpenData depends on da and on the
        /// filter names it sets.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }


        /// <summary>
        /// Runs the two query stages, adds the size-class table under the name SizeClass, then ends
        /// the manual connection.
        /// </summary>
        private DataSet pssOpenData()
        {
            string tbBillData = Generic.GetTmpTableName();
            string tbPriceLog = Generic.GetTmpTableName();
            string tbSumPriceLog = Generic.GetTmpTableName();
            GetBillData(tbBillData);
            DataSet dsResult = GetResult(tbBillData);

            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached from the set Generic
            // built it in before being added to dsResult; otherwise Add would throw.
            if (dtSizeClass.DataSet != null)
            {
                dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            }
            dtSizeClass.TableName = "SizeClass";
            dsResult.Tables.Add(dtSizeClass);

            da.Close();
            da.ManualConnection = false;
            // Marks every row as unchanged so callers see no pending edits.
            dsResult.AcceptChanges();
            return dsResult;
        }

        /// <summary>
        /// Copies the matching receiving lines (Type=2) into tbBillData, grouped per bill, goods,
        /// color, length and price fields.
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Built once; the same filter text and parameter list serve every statement in the
            // batch, since each statement refers to the same parameter names.
            string cmdWhere = GetOtherFilterString(ref lstPs);

            DataAccess.CommandStruct cmd;
            if (_IsVertical)
            {
                sb.Length = 0;
                // Vertical mode emits one statement per size in a single batch. For example, with
                // intSizeCount 3, size 1 does SELECT ... INTO and creates the table with Size
                // 'S1', then sizes 2 and 3 INSERT rows with 'S2' and 'S3'.
                for (int size = 1; size <= intSizeCount; size++)
                {
                    if (size > 1)
                    {
                        sb.AppendLine("insert into " + tbBillData);
                    }
                    sb.AppendLine(@"select a.ShopTinID,a.ShopToutID,a.Manual_ID,a.[Tin_Date],a.TinShop,a.ToutShop");
                    sb.AppendLine(@",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName");
                    sb.AppendLine(@",CAST(a.Remark AS VarChar(200)) AS Remark, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                    sb.AppendLine(@",b.Goods_no,C.[ColorID],C.[Long]");
                    sb.AppendLine(@",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice,b.[NotTaxPrice],b.TaxRate,b.Discount ");
                    // The label is cast to VARCHAR(5) so that the column type set by the first
                    // statement also holds later labels such as 'S10'. GetResult matches this
                    // label against vGoodsSize.FieldName.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", size.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", size.ToString());
                    // INTO has to sit between the select list and FROM, so it is written only for
                    // the first size, where the table is created.
                    if (size == 1)
                    {
                        sb.AppendLine("into " + tbBillData);
                    }
                    sb.AppendLine("FROM ShopTin a ");
                    sb.AppendLine("INNER JOIN ShopTinGoods b ON a.ShopTinID=b.ShopTinID");
                    sb.AppendLine("INNER JOIN ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID");
                    sb.AppendLine("Left JOIN [Right] u on a.Postuser=u.UserNo");
                    sb.AppendLine("where Type=2");
                    if (_FilterCustomerIn == true)
                    {
                        sb.AppendFormat("and Exists (select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilterIn);
                    }
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    if (_FilterCustomerOut == true)
                    {
                        sb.AppendFormat("and Exists (select 1 from {0} where ID=a.ToutShop) \n", tbCustomerFilterOut);
                    }
                    // Each filter line already begins with AND, so it can follow the fixed where
                    // clause and the Exists tests directly.
                    sb.AppendLine(cmdWhere);

                    sb.AppendLine("group by a.ShopTinID,a.ShopToutID,a.Manual_ID,a.[Tin_Date],a.TinShop,a.ToutShop");
                    sb.AppendLine(@",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName");
                    sb.AppendLine(@",CAST(a.Remark AS VarChar(200)) ,JiZhang,JiZhangOperator,JiZhangDate");
                    sb.AppendLine(@",b.Goods_no,C.[ColorID],C.[Long]");
                    sb.AppendLine(@",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice ,b.[NotTaxPrice],b.TaxRate,b.Discount");
                    // Drops groups whose quantity for this size sums to zero, so the vertical
                    // table only holds sizes that actually occur.
                    sb.AppendFormat(@"HAVING SUM(S{0}) <> 0", size.ToString());

                }
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine(@"select a.ShopTinID,a.ShopToutID,a.Manual_ID,a.[Tin_Date],a.TinShop,a.ToutShop");
                sb.AppendLine(@",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName");
                sb.AppendLine(@",CAST(a.Remark AS VarChar(200)) AS Remark, isnull(JiZhang,0) JiZhang,JiZhangOperator,JiZhangDate");
                sb.AppendLine(@",b.Goods_no,C.[ColorID],C.[Long]");
                sb.AppendLine(@",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice,b.[NotTaxPrice],b.TaxRate,b.Discount ");
                // Horizontal mode keeps one row per group, with the per-size sums as columns and
                // their total as Quantity.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM ShopTin a ");
                sb.AppendLine("INNER JOIN ShopTinGoods b ON a.ShopTinID=b.ShopTinID");
                sb.AppendLine("INNER JOIN ShopTinDetail c on b.ShopTinGoodsID=c.ShopTinGoodsID");
                sb.AppendLine("Left JOIN [Right] u on a.Postuser=u.UserNo");
                sb.AppendLine("where Type=2");
                if (_FilterCustomerIn == true)
                {
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.TinShop) \n", tbCustomerFilterIn);
                }
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                if (_FilterCustomerOut == true)
                {
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.ToutShop) \n", tbCustomerFilterOut);
                }
                sb.AppendLine(cmdWhere);

                sb.AppendLine("group by a.ShopTinID,a.ShopToutID,a.Manual_ID,a.[Tin_Date],a.TinShop,a.ToutShop");
                sb.AppendLine(@",a.Input_Date,a.[PostedDate],a.Operator ,a.Postuser,a.Posted,u.UserName");
                sb.AppendLine(@",CAST(a.Remark AS VarChar(200)),JiZhang,JiZhangOperator,JiZhangDate ");
                sb.AppendLine(@",b.Goods_no,C.[ColorID],C.[Long]");
                sb.AppendLine(@",b.[UnitPrice] ,b.[BalancePrice],b.CostPrice ,b.CompanyCostPrice,b.[NotTaxPrice],b.TaxRate,b.Discount ");
            }
            // The whole text, including every per-size statement in vertical mode, runs as one
            // command carrying the date and text parameters.
            cmd = new DataAccess.CommandStruct();
            cmd.CommandText = sb.ToString();
            cmd.Parameters = lstPs.ToArray();
            cmd.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Turns the bill table into the final report by substituting placeholders in the
        /// configured output fields, optionally overwriting prices, and selecting into a paged
        /// table.
        /// </summary>
        private DataSet GetResult(string tbBillData)
        {
            string cmdShowField = outItemHelper.OutItem;
            string cmdGroupBy = outItemHelper.GroupItem;
            string cmdOrderBy = outItemHelper.OrderItem;

            // In vertical mode, #尺码# becomes the size name from vGoodsSize, and DisplayIndex is
            // added to the grouping and ordering so sizes sort in display order. A non-empty
            // GroupItem or OrderItem is extended with a comma, so it must already begin with its
            // keyword.
            if (cmdShowField.Contains("#尺码#"))
            {
                if (_IsVertical)
                {
                    cmdShowField = cmdShowField.Replace("#尺码#", "vgz.Size AS 尺码");
                    if (cmdGroupBy.Length > 0)
                    {
                        cmdGroupBy = cmdGroupBy + ", vgz.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        cmdGroupBy = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    }

                    if (cmdOrderBy.Length > 0)
                    {
                        cmdOrderBy = cmdOrderBy + ", vgz.DisplayIndex";
                    }
                    else
                    {
                        cmdOrderBy = "ORDER BY vgz.DisplayIndex";
                    }
                }
                else
                {
                    // In horizontal mode, the placeholder expands to the per-size column list read
                    // from the bill table alias a.
                    cmdShowField = cmdShowField.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                }
            }

            string tbCustomerGoodsRetailPrice = string.Empty;

            // When a retail price or retail amount column is requested, UnitPrice in the bill
            // table is overwritten with each receiving shop's retail price. Because of the LEFT
            // JOIN, rows with no matching price get NULL.
            if(cmdShowField.Contains("零售价") || cmdShowField.Contains("零售额"))
            {
                PriceHelper pHelper = new PriceHelper(da);
                pHelper.GetCustomerGoodsRetailPrice(tbBillData, "TinShop",
                    tbGoodsFilter, "ID", ref tbCustomerGoodsRetailPrice);

                sb.Length = 0;
                sb.AppendLine("UPDATE A SET UnitPrice=B.Price FROM ");
                sb.AppendFormat("{0} A LEFT JOIN {1} B ON A.TinShop=B.Customer_ID AND A.Goods_No=B.Goods_No", 
                    tbBillData, tbCustomerGoodsRetailPrice);
                da.ExecuteNonQuery(sb.ToString());
            }


            #region 最后结果集
            // The final select reads from tbBillData with alias a, which is the alias the OutItem
            // fields and the size columns are written against.
            string tbResult = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" select " + cmdShowField);
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" From {0} a \n", tbBillData);
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join Customer ou on ou.Customer_ID=a.ToutShop");
            sb.AppendLine(" inner join Customer ct on ct.Customer_ID=a.TinShop");
            sb.AppendLine(" left join [Right] u on a.PostUser=u.UserNo");
            sb.AppendLine(" LEFT JOIN [right] ru ON a.operator=ru.userNo");
            // These inner joins drop bill rows that lack a goods, color, customer or vGoodsDpPrice
            // match for the receiving shop.
            sb.AppendLine(" inner join vGoodsDpPrice vdp on vdp.Customer_ID=a.TinShop and vdp.Goods_No=a.Goods_No");
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            if (_IsVertical)
            {
                // The stored label such as 'S2' is mapped to the size name, and the barcode table
                // is joined on that name together with goods, color and length.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
                string tbBarcodeTable = Generic.GetBarcodeTable2(da, tbBillData);
                sb.AppendFormat(" left join {0} bar on a.Goods_No=bar.Goods_No and a.[ColorID]=bar.[ColorID] and a.[Long]=bar.[Long] and vgz.Size=bar.Size \n", tbBarcodeTable);
            }

            // Grouping and ordering come from the helper, extended above for vertical sizes;
            // either may be empty.
            sb.AppendLine(cmdGroupBy);
            sb.AppendLine(cmdOrderBy);

            da.ExecuteNonQuery(sb.ToString());

            #endregion 最后结果集
            // The finished result table is handed to Generic, which builds the returned DataSet
            // from it.
            DataSet ds = Generic.BuildPageDataTable(da, tbResult);
            return ds;
        }

        /// <summary>
        /// Turns the OtherFilter rows into AND clauses for the bill query and adds a typed
        /// parameter for each one to lstPs.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // Without an OtherFilter table there is nothing to add, and the where clause stays as
            // the fixed filters.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow row in dtOtherFilter.Rows)
            {
                string strData = row["Data"].ToString();
                // IDs are compared in lower case; option rows such as IsVertical match no case and
                // add nothing.
                switch (row["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.Tin_Date >= @DateBegin");
                        IDataParameter pDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws a FormatException if Data is not a valid date, so
                        // the whole report fails.
                        pDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(pDateBegin);
                        break;
                    case "dateend":
                        // The end date is inclusive. A date given without a time parses to
                        // midnight, so later entries on that day fall outside the range.
                        sb.AppendLine("     AND a.Tin_Date <= @DateEnd");
                        IDataParameter pDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        pDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(pDateEnd);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter pPostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        pPostedDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(pPostedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter pPostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        pPostedDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(pPostedDateEnd);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter pInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        pInputDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(pInputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter pInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        pInputDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(pInputDateEnd);
                        break;
                    case "billid":
                        sb.AppendLine("     AND a.ShopTinID LIKE @BillID");
                        IDataParameter pBillID = da.AddParameter("@BillID", DataAccess.DataType.Char);
                        // Wrapped in % so that any ShopTinID containing the entered text matches.
                        pBillID.Value = "%" + strData + "%";
                        lstPs.Add(pBillID);
                        break;
                    case "posted":
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter pPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        // int.Parse throws if Data is not an integer. A NULL Posted is treated as
                        // 0 by ISNULL.
                        pPosted.Value = int.Parse(strData);
                        lstPs.Add(pPosted);
                        break;
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter pPostUser = da.AddParameter("@PostUser", DataAccess.DataType.Char);
                        pPostUser.Value = "%" + strData + "%";
                        lstPs.Add(pPostUser);
                        break;
                    case "operator":
                        sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter pOperator = da.AddParameter("@Operator", DataAccess.DataType.Char);
                        pOperator.Value = "%" + strData + "%";
                        lstPs.Add(pOperator);
                        break;
                    case "flag":
                        // Same pattern as Posted: a NULL Flag counts as 0, and Data must parse as
                        // an integer.
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter pFlag = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        pFlag.Value = int.Parse(strData);
                        lstPs.Add(pFlag);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
