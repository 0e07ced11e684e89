/*
 * Builds a purchase-notice report from the condition DataSet for one user, always laying sizes out
 * as columns. Calculate runs InitData to open one held connection, resolve the user's goods and
 * warehouse filter tables and read the output clauses. GetBillData then copies matching notice
 * lines whose Type is 1 into a temporary table with per-size columns and a total Quantity.
 * GetResult aggregates that table into a second temporary table with the caller's clauses and
 * pages it, and pssOpenData adds the size-class table before closing. DsCondition and UserNo must
 * be set first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorvitec.DB;


namespace Dorvitec.Business.ReportBusiness
{
    ///<summary>
    ///按代理商采购通知报表
    /// </summary>
    public class RptAgentPurenotice1 
    {
        /// <summary>
        /// Condition tables. OutItem is read without a check. OtherFilter, GoodsFilter and
        /// WarehouseFilter are optional. Set before Calculate.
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
        /// Shared by GetBillData and GetResult, each of which resets it before composing SQL.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        OutItemHelper outItemHelper = new OutItemHelper();
        int intSizeCount = 0;

        #region 初始化数据
        /// <summary>
        /// Opens the connection only when the new one is closed. Must run before GetBillData, which
        /// reads the filter table names and size count set here.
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
            //读取尺码个数
            intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();


            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Both filter tables are probed per row by ID in EXISTS subqueries, hence the index.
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

            // Supplies the select list, GROUP BY and ORDER BY clauses for GetResult.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        #endregion

        /// <summary>
        /// Each call builds a fresh connection and fresh temporary tables and returns the paged
        /// result plus SizeClass.
        /// </summary>
        public DataSet Calculate()
        {

            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// GetBillData fills the second name. GetResult receives both names and selects from its
        /// second parameter, which is that same filled table.
        /// </summary>
        private DataSet pssOpenData()
        {
            string tbBillData = Generic.GetTmpTableName();
            string tbResult = Generic.GetTmpTableName();

            GetBillData(tbResult);
            DataSet ds = GetResult(tbBillData, tbResult);

            // Fetched before the connection is closed.
            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);

            da.Close();
            da.ManualConnection = false;

            // Detached first because a DataTable can belong to only one DataSet.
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
        private  void GetBillData(string tbBillData)
        {
            // Optional filters become "and ..." lines appended after "where Type=1". Single quotes
            // are doubled, e.g. x'y becomes 'x''y'.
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
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateBegin'");
                if (drs.Length > 0)
                {
                    // Inclusive bounds on Esti_Date, passed as string literals for the database to
                    // convert.
                    sqlSubCriteria += string.Format("and a.Esti_Date >='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));
                }

                drs = null;
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'BillDateEnd'");
                if (drs.Length > 0)
                {
                    sqlSubCriteria += string.Format("and a.Esti_Date <='{0}' \n", drs[0]["Data"].ToString().Replace("'", "''"));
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
                    // Substring match on PurenoticeID.
                    sqlSubCriteria += string.Format("and a.PurenoticeID like '%{0}%'   \n", drs[0]["Data"].ToString().Replace("'", "''"));
                }
                drs = null;
                drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'PostUser'");
                if (drs.Length > 0)
                {
                    sqlSubCriteria += string.Format("and a.PostUser like '%{0}%'   \n", drs[0]["Data"].ToString().Replace("'", "''"));
                }
            }

                sb.Length = 0;
                sb.AppendLine("select a.PurenoticeID ,a.Manual_ID ,a.[Esti_date],a.Warehouse_No,a.Supply_no");
                sb.AppendLine(",a.[Purchase_ID],a.[ReceiptMode],a.[GoodsType],a.[AddressID]");
                sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator,a.Postuser");
                sb.AppendLine(",CAST(a.Remark AS VarChar(200)) AS Remark");
                sb.AppendLine(",b.Goods_no,c.[ColorID],c.[Long],b.[Price],b.[NotTaxPrice],b.[TaxRate]");
                // Per-size sums from PurenoticeDetail (prefix c.). Quantity is their total across
                // sizes.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);
                sb.AppendLine("FROM Purenotice a ");
                sb.AppendLine("INNER JOIN PurenoticeGoods b ON a.PurenoticeID=b.PurenoticeID");
                sb.AppendLine("INNER JOIN PurenoticeDetail c on b.PurenoticeGoodsID=c.PurenoticeGoodsID");
                // Only rows with Type 1 are taken. The permission EXISTS checks and optional
                // criteria follow as "and" lines.
                sb.AppendLine("where Type=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendLine(sqlSubCriteria);
                // The grouping repeats every selected non-aggregate expression, including the
                // Remark cast.
                sb.AppendLine("group by a.PurenoticeID ,a.Manual_ID ,a.[Esti_date],a.Warehouse_No,a.Supply_no");
                    sb.AppendLine(",a.[Purchase_ID],a.[ReceiptMode],a.[GoodsType],a.[AddressID]");
                    sb.AppendLine(",a.Input_Date,a.[PostedDate],a.Operator,a.Postuser");
                    sb.AppendLine(",CAST(a.Remark AS VarChar(200)) ");
                    sb.AppendLine(",b.Goods_no,c.[ColorID],c.[Long],b.[Price],b.[NotTaxPrice],b.[TaxRate]");

            da.ExecuteNonQuery(sb.ToString());
        }

        #region 生成统计表结果

        /// <summary>
        /// 获得结果
        /// </summary>
        private DataSet GetResult(string tbResult, string tbBillData)
        {
            // The size placeholder always becomes the per-size sum fields of the bill table (alias
            // a).
            string sqlOutItem = outItemHelper.OutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
            string tbSelectResult = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine("select " + sqlOutItem);
            // MIN gives one size class per group, so the column is valid under GROUP BY.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" INTO " + tbSelectResult);
            sb.AppendFormat("from {0} a \n", tbBillData);
            sb.AppendLine("inner join Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine("left join SupplyAddress sa on sa.Supply_No=a.Supply_No and sa.AddressID=a.AddressID");
            sb.AppendLine("inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine("left join vPlan vp on vp.Goods_No=a.Goods_No");
            // Clauses are inserted as given. Empty strings leave the result ungrouped and
            // unordered.
            sb.AppendLine(outItemHelper.GroupItem);
            sb.AppendLine(outItemHelper.OrderItem);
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
