/*
 * Builds a report of spot-check stock counts. Calculate first runs InitData, which opens one
 * manually held connection and builds the warehouse and goods filter tables. pssOpenData then
 * gathers the matching count lines into a temporary table and, when asked, loads actual and
 * company cost snapshots into two more. GetResult joins these into a grouped result table, which
 * Generic.BuildPageDataTable returns as the report. All steps share da, the filter table names and
 * sb, so DsCondition and UserNo must be set before Calculate, and the private steps work only in
 * the order Calculate runs them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptPdStockByWarehouse
    {
        /// <summary>
        /// Shared SQL buffer; each method that uses it clears it with Length = 0 before appending,
        /// so none relies on earlier contents.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Report conditions: may hold WarehouseFilter, GoodsFilter and OtherFilter tables, and is
        /// read for an OutItem table.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;
        OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns the SizeField helpers expand over, read once when the instance is
        /// created.
        /// </summary>
        int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        /// <summary>
        /// Names of temporary tables of allowed IDs, created in InitData and matched with EXISTS
        /// against Warehouse_No and Goods_No.
        /// </summary>
        private string tbWarehouseFilter;
        private string tbGoodsFilter;
        /// <summary>
        /// True only when the OtherFilter row IsVerticalSize has Data "1"; it switches GetResult to
        /// one row per size and stops pssOpenData from adding the SizeClass table.
        /// </summary>
        bool IsVerticalSize = false;
        /// <summary>
        /// Kept in manual connection mode from InitData to the end of pssOpenData, so every step
        /// runs on one connection.
        /// </summary>
        Dorvitec.DB.DataAccess da;

        /// <summary>
        /// Write-only; must be assigned before Calculate, since InitData reads its tables with no
        /// null check.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Opens the connection only if it is still closed, then builds both filter tables, reads
        /// the size layout option and loads the output item texts.
        /// </summary>
        private void InitData()
        {
            da = new Dorvitec.DB.DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //仓库权限过滤表
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                // Without a WarehouseFilter table, null is passed in place of a selection, and
                // Generic.GetWarehouseFilterByRight alone decides which warehouses qualify.
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo); 
            }
            // The ID column is indexed because later queries probe this table with EXISTS once per
            // bill row.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            if(_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Same index for the goods filter, probed per goods row in GetBillData and
            // GetRealCostPrcie.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dt = _DsCondition.Tables["OtherFilter"];
                //报表尺码是否竖向排列
                IsVerticalSize = false;
                // Only the first matching row counts; any Data other than "1", or no row at all,
                // keeps the horizontal layout.
                DataRow[] drs = dt.Select("ID = 'IsVerticalSize'");
                if (drs.Length > 0)
                {
                    if (drs[0]["Data"].ToString() == "1")
                        IsVerticalSize = true;
                }
            }
            // OutItemHelper supplies the select list, group text and order text that GetResult
            // uses.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Entry point; returns the paged result, plus a SizeClass table when sizes are horizontal.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// All three temporary table names are taken up front even when a cost step is skipped;
        /// GetResult joins a cost table only when its marker is in the output list.
        /// </summary>
        private DataSet pssOpenData()
        {
            string tbBillData = Generic.GetTmpTableName();//盘点单数据
            string tbRealCostPrice = Generic.GetTmpTableName();//实际成本单价
            string tbCompanyCostPrice = Generic.GetTmpTableName();//公司成本单价

            string strOutItem = outItemHelper.OutItem;

            GetBillData(tbBillData);
            // Actual cost snapshots are loaded only when the select list asks for them, keyed by
            // save date and goods.
            if (strOutItem.Contains("实际成本"))
            {
                GetRealCostPrcie(tbRealCostPrice, tbBillData);
            }

            if (strOutItem.Contains("公司成本"))
            {
                GetCompanyCost(tbCompanyCostPrice, tbBillData);
            }

            DataTable dtSize = null;
            DataSet ds = GetResult(tbBillData, tbRealCostPrice, tbCompanyCostPrice);

            if (!IsVerticalSize)
            {
                dtSize = Generic.GetSizeTable(da, tbGoodsFilter);
                // A DataTable can belong to only one DataSet, so it is detached from any set it
                // came in before being added here.
                if (dtSize.DataSet != null)//drow add in dataset
                    dtSize.DataSet.Tables.Remove(dtSize);
                dtSize.TableName = "SizeClass";
                ds.Tables.Add(dtSize);
            }

            // da is not reopened after this, so the private steps cannot run again without
            // InitData.
            da.Close();
            da.ManualConnection = false;
            // Marks all rows unchanged, so the caller gets a DataSet with no pending row changes.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// Collects every spot-check count line that passes the warehouse, goods and other filters
        /// into tbBillData by SELECT INTO, with one row per bill, location, grade, goods, color and
        /// length, and sizes summed over detail rows.
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            //外部参数
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Called before sb is cleared; it writes into its own local builder and adds its
            // parameters to lstPs, which are bound to the command below.
            string otherFilterSql = GetOtherFilterString(ref lstPs);
            sb.Length = 0;
            sb.AppendLine("select a.PdStockID,a.Manual_ID,a.[PdStock_Date],a.Warehouse_No,w.Company_ID,a.PdTimes ");
            // Remark is cast to VarChar(200) both here and in the GROUP BY, so the two expressions
            // match and the column can be grouped; longer remarks are cut to 200 characters.
            sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator ,a.Postuser ,CAST(a.Remark AS VarChar(200)) AS Remark");
            sb.AppendLine(", (CASE WHEN a.IsPdStockAnalyse = 1 THEN N'是' Else '否' END) AS IsPdStockAnalyse");
            sb.AppendLine(",b.Location,b.Grade,b.Goods_no,c.[ColorID],c.[Long]");
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            // Quantity is the total expression SizeField builds over the intSizeCount size
            // columns.
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendLine("into " + tbBillData);
            sb.AppendLine("FROM Pdstock a ");
            sb.AppendLine("INNER JOIN PdstockGoods b ON a.PdstockID=b.PdstockID");
            sb.AppendLine("INNER JOIN PdstockDetail c on b.PdstockGoodsID=c.PdstockGoodsID");
            sb.AppendLine("INNER JOIN Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine("where a.Type=1");//类行信息：0 初盘盘；1 抽盘；2 复盘。此报表只针对抽盘
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            // Each filter clause begins with AND, so it extends the WHERE above; the text is empty
            // when there is no OtherFilter table.
            sb.AppendLine(otherFilterSql);
            sb.AppendLine("group by a.PdStockID,a.Manual_ID,a.[PdStock_Date],a.Warehouse_No,w.Company_ID,a.PdTimes ");
            sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator ,a.Postuser ,CAST(a.Remark AS VarChar(200)), a.IsPdStockAnalyse");
            sb.AppendLine(",b.Location,b.Grade,b.Goods_no,C.[ColorID],C.[Long]");

            DataAccess.CommandStruct csInfo = new DataAccess.CommandStruct();
            csInfo.CommandText = sb.ToString();
            csInfo.Parameters = lstPs.ToArray();
            csInfo.CommandType = CommandType.Text;
            da.ExecuteNonQuery(csInfo);
        }

        /// <summary>
        /// SELECT TOP 0 INTO creates tbRealCost empty but with the column types of cost.SaveDate
        /// and vPlan's Goods_No and CostPrice. The table is then filled from each saved cost
        /// snapshot.
        /// </summary>
        private void GetRealCostPrcie(string tbRealCost, string tbBillData)
        {
            sb.Length = 0;
            sb.AppendLine("select top 0 a.SaveDate,b.Goods_No,b.CostPrice");
            sb.AppendLine("into " + tbRealCost);
            sb.AppendLine("from cost a,vPlan b ");
            da.ExecuteNonQuery(sb.ToString());


            sb.Length = 0;
            sb.AppendLine("select SaveDate,SaveFile from cost ");
            // Only snapshots saved on a date that some PdStock row carries are read.
            sb.AppendLine("where exists(select 1 from PdStock where PdStock_Date=Cost.SaveDate)");
            DataTable dtSaveCost = da.ExecuteQueryDataTable(sb.ToString());
            foreach (DataRow dr in dtSaveCost.Rows)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbRealCost);
                sb.AppendLine("(SaveDate,Goods_No,CostPrice)");
                sb.AppendLine("select @SaveDate as SaveDate,Goods_No,CostPrice ");
                // SaveFile names the snapshot table itself, so it is spliced into the SQL text;
                // only the save date goes in as a parameter.
                sb.AppendFormat("from {0} a \n", dr["SaveFile"].ToString());
                sb.AppendFormat("where Exists(select 1 from {0} where ID=a.Goods_No) \n", tbGoodsFilter);

                // A new parameter object is made for each snapshot, since each command carries its
                // own parameter array.
                IDataParameter paraSaveDate = da.AddParameter("@SaveDate", DataAccess.DataType.Char);
                paraSaveDate.Value = dr["SaveDate"].ToString();
                DataAccess.CommandStruct csInsert = new DataAccess.CommandStruct();
                csInsert.CommandText = sb.ToString();
                csInsert.Parameters = new IDataParameter[] { paraSaveDate };
                csInsert.CommandType = CommandType.Text;
                da.ExecuteNonQuery(csInsert);
            }
        }

        /// <summary>
        /// Same pattern as GetRealCostPrcie, but keyed also by Company_ID and reading only
        /// snapshots whose company and date match a collected bill row.
        /// </summary>
        private void GetCompanyCost(string tbCompanyCost, string tbBillData)
        {
            sb.Length = 0;
            sb.AppendLine("select top 0 a.Company_ID,a.SaveDate,b.Goods_No,b.CostPrice");
            sb.AppendLine("into " + tbCompanyCost);
            sb.AppendLine("from CompanyCost a,vPlan b");
            da.ExecuteNonQuery(sb.ToString());


            //同一公司 同一天，会保存多条历史档
            sb.Length = 0;
            // DISTINCT collapses the repeats caused by joining to many bill rows; each different
            // SaveFile for one company and day is still copied.
            sb.AppendLine("select distinct a.Company_ID,a.SaveDate,a.SaveFile ");
            sb.AppendLine("from CompanyCost a");
            sb.AppendFormat("inner join {0} b on b.Company_ID=a.Company_ID and b.PdStock_Date=a.SaveDate \n",tbBillData);
            DataTable dtSaveCost = da.ExecuteQueryDataTable(sb.ToString());
            foreach (DataRow dr in dtSaveCost.Rows)
            {
                sb.Length = 0;
                sb.AppendLine("insert into " + tbCompanyCost);
                sb.AppendLine("(Company_ID,SaveDate,Goods_No,CostPrice)");
                sb.AppendLine("select @Company_ID as Company_ID,@SaveDate as SaveDate,a.Goods_No,a.CostPrice ");
                sb.AppendFormat("from {0} a \n", dr["SaveFile"].ToString());

                IDataParameter paraCompanyID = da.AddParameter("@Company_ID", DataAccess.DataType.VarChar);
                paraCompanyID.Value = dr["Company_ID"].ToString();
                IDataParameter paraSaveDate = da.AddParameter("@SaveDate", DataAccess.DataType.Char);
                paraSaveDate.Value = dr["SaveDate"].ToString();
                DataAccess.CommandStruct csInsert = new DataAccess.CommandStruct();
                csInsert.CommandText = sb.ToString();
                csInsert.Parameters = new IDataParameter[] { paraCompanyID, paraSaveDate };
                csInsert.CommandType = CommandType.Text;
                da.ExecuteNonQuery(csInsert);
            }
        }

        /// <summary>
        /// Builds the final grouped result into a new temporary table and pages it out, with the
        /// #尺码# size marker in the select list replaced to suit the layout.
        /// </summary>
        private DataSet GetResult(string tbBillData, string tbRealCostPrice, string tbCompanyCostPrice)
        {
            string strOutItem = outItemHelper.OutItem;
            string strGroupItem = outItemHelper.GroupItem;
            string strOrderItem = outItemHelper.OrderItem;

            //尺码竖向排列
            if (IsVerticalSize)
            {                
                string tb_VSize = Generic.GetTmpTableName();
                // Quantity is dropped before Generic.AlterRowToCol rewrites the bill data into
                // tb_VSize; from here on the query reads the size from a.Size.
                da.ExecuteNonQuery(string.Format("ALTER TABLE [{0}] DROP COLUMN Quantity", tbBillData));
                Generic.AlterRowToCol(da, tbBillData, tb_VSize);
                tbBillData = tb_VSize;
                // Size grouping and ordering are added only when the output holds the size marker;
                // S.DisplayIndex comes from the DictSize join below, so sizes sort in dictionary
                // order.
                if (strOutItem.Contains("#尺码#"))
                {
                    strOutItem = strOutItem.Replace("#尺码#", "a.Size as 尺码");
                    strGroupItem += ", a.Size, S.DisplayIndex";
                    strOrderItem += ", S.DisplayIndex";
                }
            }
            else
            {
                //横坐向排列
                strOutItem = strOutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            }

            string tbResult = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" select " + strOutItem);
            // Size_Class is wrapped in MIN so it can stand beside the grouped output columns
            // without joining the GROUP BY.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" from {0} a \n", tbBillData);
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            if (IsVerticalSize)
                sb.AppendLine(" left  join DictSize S ON G.Size_Class = S.Size_Class AND a.Size = S.Size");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine(" Left JOIN [Right] u on a.Postuser=u.UserNo");
            sb.AppendLine(" Left JOIN [Right] u2 on a.Operator=u2.UserNo");
            // Joins are chosen by searching the select list; since "公司计划成本" contains "计划成本",
            // asking for company plan cost also adds the vPlan join.
            if (strOutItem.Contains("计划成本"))
            {
                sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");
            }
            if (strOutItem.Contains("公司计划成本"))
            {
                sb.AppendLine(" left join CompanyCostPlan cpyp on cpyp.Goods_No = a.Goods_No AND cpyp.Company_ID = w.Company_ID");
            }

            if (strOutItem.Contains("实际成本"))
            {
                // Left joins keep bill rows that have no cost snapshot for their date; their cost
                // columns come out NULL.
                sb.AppendFormat(" left join {0} cost on cost.SaveDate=a.PdStock_Date and cost.Goods_No=a.Goods_No \n", tbRealCostPrice);
            }
            if (strOutItem.Contains("公司成本"))
            {
                sb.AppendFormat(" left join {0} ccost on ccost.Company_ID=a.Company_ID and ccost.SaveDate=a.PdStock_Date and ccost.Goods_No=a.Goods_No ", tbCompanyCostPrice);
            }
            // Group and order text from outItemHelper are appended as given, after all joins.
            sb.AppendLine(strGroupItem);
            sb.AppendLine(strOrderItem);
            da.ExecuteNonQuery(sb.ToString());

            // Generic.BuildPageDataTable turns tbResult into the DataSet handed back to
            // pssOpenData.
            DataSet ds = Generic.BuildPageDataTable(da, tbResult);
            return ds;
        }

        /// <summary>
        /// Turns each OtherFilter row, matched on its lower-cased ID, into an AND clause with a
        /// named parameter added to lstPs; any other ID, such as IsVerticalSize, adds nothing.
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
                string strData = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.PdStock_Date >= @DateBegin");
                        IDataParameter paraDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.Char);
                        // DateTime.Parse throws a FormatException on text it cannot read, which
                        // stops the whole report; the same holds for every date case below.
                        paraDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(paraDateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.PdStock_Date <= @DateEnd");
                        IDataParameter paraDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.Char);
                        paraDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(paraDateEnd);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter paraPostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.Char);
                        paraPostedDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(paraPostedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter paraPostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.Char);
                        paraPostedDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(paraPostedDateEnd);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter paraInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.Char);
                        paraInputDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(paraInputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter paraInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.Char);
                        paraInputDateEnd.Value = DateTime.Parse(strData);
                        lstPs.Add(paraInputDateEnd);
                        break;
                    case "billid":
                        sb.AppendLine("     AND a.PdstockID LIKE @PdstockID");
                        IDataParameter paraPdstockID = da.AddParameter("@PdstockID", DataAccess.DataType.VarChar);
                        // The value is wrapped in % so it matches anywhere in the ID; an empty
                        // value matches every ID.
                        paraPdstockID.Value = "%" + strData + "%";
                        lstPs.Add(paraPdstockID);
                        break;
                    case "posted":
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter paraPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        // int.Parse throws on non-numeric Data; ISNULL in the clause makes a NULL
                        // Posted compare as 0.
                        paraPosted.Value = int.Parse(strData);
                        lstPs.Add(paraPosted);
                        break;
                    case "postuser":
                        // ISNULL turns a NULL PostUser into '', so such rows still match an empty
                        // search value.
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter paraPostUser = da.AddParameter("@PostUser", DataAccess.DataType.VarChar);
                        paraPostUser.Value = "%" + strData + "%";
                        lstPs.Add(paraPostUser);
                        break;
                    case "operator":
                        sb.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter paraOperator = da.AddParameter("@Operator", DataAccess.DataType.VarChar);
                        paraOperator.Value = "%" + strData + "%";
                        lstPs.Add(paraOperator);
                        break;
                    case "flag":
                        // Same rule as Posted: a NULL Flag compares as 0, and non-numeric Data
                        // throws.
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter paraFlag = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        paraFlag.Value = int.Parse(strData);
                        lstPs.Add(paraFlag);
                        break;
                }
            }
            // Returns the clauses in the order the rows appear, one per line.
            return sb.ToString();
        }
    }
}
