/*
 * Builds the stock-count report from Balance bills with Type = 1. Calculate runs InitData to open
 * a connection, build goods and warehouse filter tables and read the vertical flag. pssOpenData
 * then fills a detail temp table per bill, goods, colour and length. It projects that table
 * through the OutItem select list into a second temp table, adds the size table as 'SizeClass',
 * and closes the connection. In vertical mode each size becomes its own row with a Size label;
 * otherwise sizes stay as columns.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 盘点报表
    /// </summary>
    public class RptWarehouseBalance
    {
        /// <summary>
        /// Shared buffer for the two main statements. GetOtherFilterString builds its text in a
        /// separate local builder.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        //横向数据源
        private DataSet _DsCondition;
        //竖向
        private bool _IsVertical = false;
        //用户编号
        private string _UserNo;

        OutItemHelper outItemHelper = new OutItemHelper();

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Number of size columns S1..Sn, read once when the object is created. It drives the
        /// vertical loop and the horizontal size-column lists.
        /// </summary>
        int intSizeCount = Generic.GetMaxSizeCount();

        string tbGoodsFilter, tbWarehouseFilter;
        DataAccess da;

        /// <summary>
        /// A filter table is always built, with null passed when the condition table is missing,
        /// because both detail queries require an ID match in each.
        /// </summary>
        void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
                da.Open();

            if (_DsCondition.Tables.Contains("GoodsFilter"))
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            else
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            else
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] rows = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
                if (rows.Length > 0)
                    _IsVertical = DataConvert.ToBool(rows[0]["Data"]);
            }

            // Supplies the select list, grouping and ordering texts that GetResult adapts for
            // sizes.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        DataSet pssOpenData()
        {
            string tbTmpBillData = Generic.GetTmpTableName();
            string tbTmpBillDataFromBalance = Generic.GetTmpTableName();
            string tbTmpBillQty = Generic.GetTmpTableName();
            // GetResult reads the detail table, so GetBillData must run first. The size table is
            // fetched afterwards with the same goods filter.
            GetBillData(tbTmpBillData);
            DataSet ds = GetResult(tbTmpBillData);

            //加入尺码资料
            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached first; otherwise
            // Tables.Add would throw.
            if (dtSize.DataSet != null) dtSize.DataSet.Tables.Remove(dtSize);
            dtSize.TableName = "SizeClass";
            ds.Tables.Add(dtSize);

            // Closed only after every query, including the size lookup, has run on the shared
            // connection.
            da.Close();
            da.ManualConnection = false;
            ds.AcceptChanges();
            return ds;
        }

        void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Built first so its parameters sit in lstPs. In vertical mode the same text and
            // parameters serve every per-size statement in the batch.
            var strWhere = GetOtherFilterString(ref lstPs);


            DataAccess.CommandStruct selectCommand;
            if (_IsVertical)
            {
                sb.Length = 0;
                // One statement per size. The first uses SELECT INTO to create the table and the
                // rest insert into it; all are sent as one batch. With intSizeCount 3 this gives
                // SELECT ... 'S1' INTO, then INSERT ... 'S2', then INSERT ... 'S3'.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (i > 1)
                    {
                        sb.AppendLine("insert into " + tbBillData);
                    }
                    sb.AppendLine("select a.BalanceID,a.Manual_ID,a.[Balance_Date],a.Warehouse_No");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator,R.UserName AS OperatorName,a.Postuser,u.UserName");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark");
                    sb.AppendLine(",b.Goods_no,b.CostPrice,C.[ColorID],C.[Long]");
                    // The label 'S{i}' names the source column, which lets GetResult match it to
                    // vGoodsSize.FieldName.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());
                    if (i == 1) sb.AppendLine("into " + tbBillData);
                    sb.AppendLine("FROM Balance a ");
                    sb.AppendLine("INNER JOIN BalanceGoods b ON a.BalanceID=b.BalanceID");
                    sb.AppendLine("INNER JOIN BalanceDetail c on b.BalanceGoodsID=c.BalanceGoodsID");
                    sb.AppendLine("LEFT JOIN [Right] u on a.Postuser=u.UserNo");
                    sb.AppendLine("LEFT JOIN [Right] R on a.Operator=R.UserNo");
                    sb.AppendLine("where Type=1");
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendLine(strWhere);
                    sb.AppendLine("group by a.BalanceID,a.Manual_ID,a.[Balance_Date],a.Warehouse_No");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator,R.UserName,a.Postuser,u.UserName");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)) ");
                    sb.AppendLine(",b.Goods_no,b.CostPrice,C.[ColorID],C.[Long]");
                    // Drops groups whose total for this size is zero; a goods line with S2 summing
                    // to 0 gets no S2 row.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());
                }
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("select a.BalanceID,a.Manual_ID,a.[Balance_Date],a.Warehouse_No");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator,R.UserName AS OperatorName,a.Postuser,u.UserName");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark");
                sb.AppendLine(",b.Goods_no,b.CostPrice,C.[ColorID],C.[Long]");
                // Horizontal mode keeps the sizes as columns from the SizeField helpers. It has no
                // HAVING, so rows with zero quantities stay.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM Balance a ");
                sb.AppendLine("INNER JOIN BalanceGoods b ON a.BalanceID=b.BalanceID");
                sb.AppendLine("INNER JOIN BalanceDetail c on b.BalanceGoodsID=c.BalanceGoodsID");
                sb.AppendLine("LEFT JOIN [Right] u on a.Postuser=u.UserNo");
                sb.AppendLine("LEFT JOIN [Right] R on a.Operator=R.UserNo");
                sb.AppendLine("where Type=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendLine(strWhere);
                sb.AppendLine("group by a.BalanceID,a.Manual_ID,a.[Balance_Date],a.Warehouse_No");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator,R.UserName,a.Postuser,u.UserName");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)) ");
                sb.AppendLine(",b.Goods_no,b.CostPrice,C.[ColorID],C.[Long]");
            }

            selectCommand = new DataAccess.CommandStruct();
            selectCommand.CommandText = sb.ToString();
            selectCommand.Parameters = lstPs.ToArray();
            selectCommand.CommandType = CommandType.Text;

            // The whole text, a single statement or the vertical batch, runs as one command with
            // the filter parameters.
            da.ExecuteNonQuery(selectCommand);
        }

        DataSet GetResult(string tbBillData)
        {
            string strOutItem = outItemHelper.OutItem;
            string strGroupItem = outItemHelper.GroupItem;
            string strOrderItem = outItemHelper.OrderItem;
            //竖向时加入尺码
            if (strOutItem.Contains("#尺码#"))
            {
                if (_IsVertical)
                {
                    strOutItem = strOutItem.Replace("#尺码#", "vgz.Size AS 尺码");
                    // The existing texts already start with GROUP BY or ORDER BY, so the size
                    // items are added with a comma. For example, an empty GroupItem becomes 'GROUP
                    // BY vgz.Size, vgz.DisplayIndex'. Grouping includes DisplayIndex because ORDER
                    // BY uses it.
                    if (strGroupItem.Length > 0)
                        strGroupItem += ", vgz.Size, vgz.DisplayIndex";
                    else
                        strGroupItem = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    if (strOrderItem.Length > 0)
                        strOrderItem += ", vgz.DisplayIndex";
                    else
                        strOrderItem = "ORDER BY vgz.DisplayIndex";
                }
                else
                {
                    // Horizontal mode replaces the placeholder with the per-size columns of the
                    // detail table.
                    strOutItem = strOutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                }
            }

            string tbTmpTable = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" select " + strOutItem);
            sb.AppendLine(" into " + tbTmpTable);
            sb.AppendFormat(" from {0} a \n", tbBillData);
            // Inner joins drop detail rows with no matching goods, goods colour or warehouse;
            // vPlan is optional.
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine(" left join [Right] R on a.Operator=R.UserNo");
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            if (_IsVertical == true)
            {
                // Joined only in vertical mode, since only then does the detail table have a Size
                // column to match against FieldName.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
            }
            sb.AppendLine(strGroupItem);
            sb.AppendLine(strOrderItem);
            da.ExecuteNonQuery(sb.ToString());

            DataSet ds = Generic.BuildPageDataTable(da, tbTmpTable);
            return ds;
        }

        /// <summary>
        /// Each OtherFilter row whose ID is recognised, compared case-insensitively, adds a
        /// parameterised AND condition on the Balance alias a. Other IDs, such as IsVertical, are
        /// ignored. Without an OtherFilter table the result is empty and no parameters are added.
        /// </summary>
        string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
                return "";

            StringBuilder sb = new StringBuilder();

            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                string strData = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.Balance_Date >= @DateBegin");
                        var idpDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws FormatException when the Data text is not a date.
                        idpDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(idpDateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Balance_Date <= @DateEnd");
                        var idpDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        idpDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(idpDateEnd);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        var idpPostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        idpPostedDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(idpPostedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        var idpPostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        idpPostedDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(idpPostedDateEnd);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        var idpInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        idpInputDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(idpInputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        var idpInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        idpInputDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(idpInputDateEnd);
                        break;
                    case "billid":
                        sb.AppendLine("     AND a.BalanceID LIKE @BillID");
                        var idpBillID = da.AddParameter("@BillID", DataAccess.DataType.NVarChar);
                        // Wrapped for a contains match, so '12' becomes '%12%' and matches any
                        // BalanceID containing 12.
                        idpBillID.Value = "%" + strData + "%";
                        lstPs.Add(idpBillID);
                        break;
                    case "posted":
                        // A NULL Posted counts as 0, so a filter of 0 also returns bills with no
                        // Posted value.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        var idpPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        idpPosted.Value = int.Parse(strData);
                        lstPs.Add(idpPosted);
                        break;
                    case "postuser":
                        // ISNULL turns a missing PostUser into '', which still matches an empty
                        // filter text because '%%' matches any string.
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        var idpPostUser = da.AddParameter("@PostUser", DataAccess.DataType.NVarChar);
                        idpPostUser.Value = "%" + strData + "%";
                        lstPs.Add(idpPostUser);
                        break;
                    case "operator":
                        sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        var idpOperatorNo = da.AddParameter("@Operator", DataAccess.DataType.NVarChar);
                        idpOperatorNo.Value = "%" + strData + "%";
                        lstPs.Add(idpOperatorNo);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
