/*
 * Builds a purchase-return report from the condition DataSet for one user. Calculate first runs
 * InitData, which opens one held connection, resolves the user's permitted goods and warehouse
 * filter tables, and reads the size count, the layout flag and the output clauses. GetBillData
 * then copies matching return lines into a temporary table: either one row per line carrying every
 * size column, or, in the vertical layout, one row per line and non-zero size. GetResult
 * aggregates that table into a second temporary table with the caller's select, group and order
 * clauses and pages it, and pssOpenData adds the size-class table before closing the connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dorvitec.DB;
using System.Data;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 按代理商采购退货报表
    /// </summary>
    public class RptAgentPuReturn
    {
        /// <summary>
        /// Condition tables. InitData reads OtherFilter and OutItem without checking that they
        /// exist. GoodsFilter and WarehouseFilter are optional; without them the user's rights
        /// alone decide. Set this before Calculate.
        /// </summary>
        public DataSet DsCondition
        {
            set
            {
                _DsCondition = value;
            }
        }
        /// <summary>
        /// User whose rights narrow the goods and warehouse filter tables; set before Calculate.
        /// </summary>
        public string UserNo
        {
            set
            {
                _UserNo = value;
            }
        }

        /// <summary>
        /// Shared by GetBillData and GetResult. Each resets Length to 0 before composing its own
        /// statement.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size slots S1..Sn. It drives both the vertical loop and the horizontal size
        /// field lists.
        /// </summary>
        int intSizeCount = 0;
        /// <summary>
        /// True when sizes become rows instead of columns. It stays false when OtherFilter has no
        /// IsVertical row.
        /// </summary>
        bool isVertical = false;

        #region 初始化数据

        /// <summary>
        /// Must run before GetBillData, because it sets the filter table names, size count and
        /// layout flag that the SQL builders read. ManualConnection stays true until pssOpenData
        /// resets it and closes the connection.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            da.Open();
            intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Both bill queries probe this table per row with EXISTS (... where ID = ...), so ID
            // is indexed.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));


            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));


            // Only the first IsVertical row counts. Convert.ToBoolean accepts a boolean or the
            // strings true/false and throws FormatException on other text.
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            if (drs.Length > 0)
            {
                isVertical = Convert.ToBoolean(drs[0]["Data"]);
            }

            // Supplies the select list, GROUP BY and ORDER BY clauses used by GetResult.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        #endregion
        /// <summary>
        /// Each call builds a fresh connection and fresh temporary tables. The returned DataSet
        /// holds the paged result plus a table named SizeClass.
        /// </summary>
        public DataSet Calculate()
        {

            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// Order matters: the bill table must exist before GetResult reads it, and the size table
        /// is fetched before the connection closes.
        /// </summary>
        private DataSet pssOpenData()
        {
            string tbBillData = Generic.GetTmpTableName();
            GetBillData(tbBillData);

            DataSet ds = GetResult(tbBillData);

            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);

            da.ManualConnection = false;
            da.Close();

            // A DataTable can belong to only one DataSet, so it is detached before being renamed
            // and added here.
            if (dtSize.DataSet != null) dtSize.DataSet.Tables.Remove(dtSize);
            dtSize.TableName = "SizeClass";
            ds.Tables.Add(dtSize);


            ds.AcceptChanges();
            return ds;
        }



        #region 生成报表数据

        /// <summary>
        /// 获取订单数据
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            // Each optional filter becomes an "and ..." line placed after "where 1=1". Single
            // quotes are doubled before embedding, e.g. Posted x'y gives and a.Posted='x''y'.
            string sqlSubCriteria = "";

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'Posted'");
                if (drs.Length > 0)
                {
                    sqlSubCriteria += "and a.Posted='" + drs[0]["Data"].ToString().Replace("'", "''") + "' \n";
                }

                drs = null;
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsAgent'");
                if (drs.Length > 0)
                {
                    sqlSubCriteria += string.Format("and a.IsAgent ='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));
                }
                drs = null;
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'JiZhang'");
                if (drs.Length > 0)
                {
                    sqlSubCriteria += string.Format("and a.JiZhang ='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));
                }

                drs = null;
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateBegin'");
                if (drs.Length > 0)
                {
                    // Both date bounds are inclusive, and the value is passed as a string literal
                    // for the database to convert.
                    sqlSubCriteria += string.Format("and a.Receipt_Date >='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));
                }

                drs = null;
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateEnd'");
                if (drs.Length > 0)
                {
                    sqlSubCriteria += string.Format("and a.Receipt_Date <='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));
                }

                drs = null;
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedDateBegin'");
                if (drs.Length > 0)
                {
                    sqlSubCriteria += string.Format("and a.PostedDate >='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));
                }

                drs = null;
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostedDateEnd'");
                if (drs.Length > 0)
                {
                    sqlSubCriteria += string.Format("and a.PostedDate <='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));
                }

                drs = null;
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillNo'");
                if (drs.Length > 0)
                {
                    // Substring match: BillNo 123 matches any PuReturnID containing 123.
                    sqlSubCriteria += string.Format("and a.PuReturnID like '%{0}%'   \n", drs[0]["Data"].ToString().Replace("'", "''"));
                }

                drs = null;
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostUser'");
                if (drs.Length > 0)
                {
                    sqlSubCriteria += string.Format("and a.PostUser like '%{0}%'   \n", drs[0]["Data"].ToString().Replace("'", "''"));
                }
            }

            // Vertical layout: one statement per size slot, all sent as one batch.
            if (isVertical) // 横排尺码
            {
                sb.Length = 0;

                // With intSizeCount 3 this builds SELECT ... INTO for S1, then INSERT INTO for S2
                // and S3. With 0 nothing is appended and no table is created.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (i > 1)
                    {
                        // Only the first statement creates the table, so column types come from
                        // the S1 query and later statements must match them.
                        sb.AppendLine("insert into " + tbBillData);
                    }
                    sb.AppendLine("select a.PuReturnID ,a.Manual_ID,a.[Receipt_Date],a.ReceiptMode,a.Supply_No,a.Warehouse_No");
                    sb.AppendLine(",a.Purchase_ID ,a.PuRenoticeID,a.AddressID");
                    sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark");
                    sb.AppendLine(",b.Goods_no ,b.[Explain],c.[ColorID] ,c.[Long] ");
                    sb.AppendLine(",b.[UnitPrice],b.[NotTaxPrice],b.TaxRate,b.[MaterialPrice]");
                    // Casting fixes Size as VARCHAR(5) when the table is created, so later labels
                    // such as S10 still fit.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());
                    if (i == 1)
                    {
                        sb.AppendLine("into " + tbBillData);
                    }

                    sb.AppendLine("FROM PuReturn a ");
                    sb.AppendLine("INNER JOIN PuReturnGoods b ON a.PuReturnID=b.PuReturnID");
                    sb.AppendLine("INNER JOIN PuReturnDetail c on b.PuReturnGoodsID=c.PuReturnGoodsID");
                    // "1=1" lets every following condition start with "and".
                    sb.AppendLine("where 1=1");
                    // Keeps only warehouses and goods present in the user's filter tables.
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendLine(sqlSubCriteria);
                    sb.AppendLine("group by a.PuReturnID ,a.Manual_ID,a.[Receipt_Date],a.ReceiptMode,a.Supply_No,a.Warehouse_No");
                    sb.AppendLine(",a.Purchase_ID ,a.PuRenoticeID,a.AddressID");
                    sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser");
                    // GROUP BY repeats the same cast expression used in the select list.
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200))");
                    sb.AppendLine(",b.Goods_no ,b.[Explain],c.[ColorID] ,c.[Long] ");
                    sb.AppendLine(",b.[UnitPrice],b.[NotTaxPrice],b.TaxRate,b.[MaterialPrice]");
                    // Drops zero totals: a line with S1=2, S2=0, S3=5 yields rows only for S1 and
                    // S3.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());
                }
            }
            else
            {
                // Horizontal layout: a single SELECT INTO that keeps every size column.
                sb.Length = 0;
                sb.AppendLine("select a.PuReturnID ,a.Manual_ID,a.[Receipt_Date],a.ReceiptMode,a.Supply_No,a.Warehouse_No");
                sb.AppendLine(",a.Purchase_ID ,a.PuRenoticeID,a.AddressID");
                sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark");
                sb.AppendLine(",b.Goods_no ,b.[Explain],c.[ColorID] ,c.[Long] ");
                sb.AppendLine(",b.[UnitPrice],b.[NotTaxPrice],b.TaxRate,b.[MaterialPrice]");
                // Per-size sums taken from PuReturnDetail (prefix c.). Quantity is their total
                // across all sizes.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);

                sb.AppendLine("FROM PuReturn a ");
                sb.AppendLine("INNER JOIN PuReturnGoods b ON a.PuReturnID=b.PuReturnID");
                sb.AppendLine("INNER JOIN PuReturnDetail c on b.PuReturnGoodsID=c.PuReturnGoodsID");
                sb.AppendLine("where 1=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendLine(sqlSubCriteria);
                sb.AppendLine("group by a.PuReturnID ,a.Manual_ID,a.[Receipt_Date],a.ReceiptMode,a.Supply_No,a.Warehouse_No");
                sb.AppendLine(",a.Purchase_ID ,a.PuRenoticeID,a.AddressID");
                sb.AppendLine(",a.[Input_Date],a.[PostedDate],a.Operator,a.Postuser");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200))");
                sb.AppendLine(",b.Goods_no ,b.[Explain],c.[ColorID] ,c.[Long] ");
                sb.AppendLine(",b.[UnitPrice],b.[NotTaxPrice],b.TaxRate,b.[MaterialPrice]");
            }

            // In the vertical layout this batch holds intSizeCount statements; otherwise it holds
            // one.
            da.ExecuteNonQuery(sb.ToString());
        }



        #region 生成统计表结果

        /// <summary>
        /// 获得结果
        /// </summary>
        private DataSet GetResult(string tbBillData)
        {
            // The fallbacks below show that GroupItem and OrderItem are either empty or full
            // clauses beginning with GROUP BY / ORDER BY.
            string sqlOutItem = outItemHelper.OutItem;
            string sqlGroupItem = outItemHelper.GroupItem;
            string sqlOrderItem = outItemHelper.OrderItem;
            // The placeholder #尺码# marks where the size output goes.
            if (sqlOutItem.Contains("#尺码#"))
            {
                if (isVertical)
                {
                    // The size label from vGoodsSize is grouped together with DisplayIndex, so
                    // each size forms its own group and sorts by display order rather than by
                    // label text.
                    sqlOutItem = sqlOutItem.Replace("#尺码#", "vgz.Size AS 尺码");

                    if (sqlGroupItem.Length > 0)
                    {
                        sqlGroupItem += ", vgz.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        sqlGroupItem = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    }
                    if (sqlOrderItem.Length > 0)
                    {
                        sqlOrderItem += ", vgz.DisplayIndex";
                    }
                    else
                    {
                        sqlOrderItem = "ORDER BY vgz.DisplayIndex";
                    }
                }
                else
                {
                    // Horizontal: the placeholder becomes the per-size sum fields of the bill
                    // table (alias a).
                    sqlOutItem = sqlOutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                }
            }
            string tbSelectResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select " + sqlOutItem);
            // MIN yields one size class per group, so the column is valid under any GROUP BY.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" INTO " + tbSelectResult); 
            sb.AppendFormat("from {0} a \n", tbBillData);
            sb.AppendLine("inner join Goods g on g.Goods_No=a.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine("left join vPlan vp on vp.Goods_No=a.Goods_No");
            sb.AppendLine("left join Purchase on Purchase.Purchase_ID=a.Purchase_ID");
            sb.AppendLine("left join SupplyAddress sd on sd.Supply_No=a.Supply_No and sd.AddressID=a.AddressID");
            if (isVertical)
            {
                // Joined only in the vertical layout, where a.Size exists and the clauses
                // reference vgz. It maps a label like S2 to the goods' size row through FieldName.
                sb.AppendLine("LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
            }
            sb.AppendLine(sqlGroupItem);
            sb.AppendLine(sqlOrderItem);

            da.ExecuteNonQuery(sb.ToString());
            // Pages the result table into the returned DataSet.
            DataSet ds = Generic.BuildPageDataTable(da, tbSelectResult);
            return ds;
        }
        #endregion

        #endregion

        #region 私有变量
        /// <summary>
        /// 商品过滤条件
        /// </summary>
        string tbGoodsFilter;


        /// <summary>
        /// 仓库过滤条件
        /// </summary>
        string tbWarehouseFilter;

        /// <summary>
        /// Created in InitData for each Calculate call and closed in pssOpenData.
        /// </summary>
        DataAccess da;
        DataSet _DsCondition;
        private string _UserNo;
        #endregion

    }
}
