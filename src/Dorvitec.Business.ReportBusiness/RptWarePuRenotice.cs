/*
 * Produces the purchase notice report, limited to the warehouses, goods and suppliers that the
 * user's rights and the given filters allow. Calculate runs InitData, which opens a single held
 * connection, reads the largest size count, and builds and indexes three permission tables.
 * pssOpenData then has GetBillData write the notice lines into a work table. GetResult shapes that
 * table with the output items into a paged DataSet, and a SizeClass table is added before the
 * connection is closed. Sizes are shown either vertically, as one row per size, or horizontally,
 * as one column per size, and this choice is known only after GetBillData reads the OtherFilter
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Text;
using Dorvitec.DB;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Report class for purchase notices (Purenotice rows with Type = 1).
    /// </summary>
    class RptWarePuRenotice
    {
        #region 传入参数

        /// <summary>
        /// 查询参数 
        /// </summary>
        private DataSet _DsCondition;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// 用户名
        /// </summary>
        private string _UserNo;

        public string UserNo
        {
            set { _UserNo = value; }
        }
        #endregion

        #region 内部变量定义
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Turned on only by an isvertical row in OtherFilter, which GetOtherFilterString reads at
        /// the start of GetBillData. GetResult relies on it being set by then.
        /// </summary>
        private bool IsVerticalSize = false;//是否是纵向尺码。

        /// <summary>
        /// 数据访问
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// 仓库表根据权限做出的数据过滤 
        /// </summary>
        private string tbWarehouseFilter;
        /// <summary>
        /// 货号根据权限做出的数据过滤 
        /// </summary>
        private string tbGoodsFilter;
        /// <summary>
        /// 供应商根据权限做出的数据过滤 
        /// </summary>
        private string tbSupplyFilter;



        /// <summary>
        /// 子函数
        /// </summary>
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// 尺码组数
        /// </summary>
        private int intSizeCount = 0;
        #endregion

        #region 初始化

        /// <summary>
        /// 初始化信息
        /// </summary>
        private void InitData() 
        {


            // ManualConnection keeps one open connection for every command up to pssOpenData,
            // which closes it. The filter tables, bill table and result table are all used across
            // separate commands on it.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            intSizeCount = Generic.GetMaxSizeCount();


            #region 仓库

            // As with the other two filters, null is passed when the condition set has no table of
            // its own. In every case the returned name refers to a table with an ID column.
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }

            // Indexes the ID column that the EXISTS checks in GetBillData look up for every notice
            // line.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));
            #endregion

            #region 货号
            
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }

            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            #endregion

            #region 供应商

             
            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }

            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbSupplyFilter));
            #endregion

            // The OutItem table is required here. Its output, grouping and ordering text is used
            // by GetResult.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }


        #endregion

        /// <summary>
        /// Entry point. DsCondition and UserNo must be set first. Call Calculate once per instance,
        /// because IsVerticalSize and the shared sb are not reset.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        #region 报表主逻辑
        private DataSet pssOpenData()
        {
            string tbResult = Generic.GetTmpTableName();
            string tbBillData = Generic.GetTmpTableName();
            //生成按数量取单据信息表  
            GetBillData(tbBillData);
            //生成结果表  
            DataSet ds = GetResult(tbResult, tbBillData);
            //加入尺码组表（尺码组程序会根据客户端的请求自动调用，但由于本报表使用了推式SQL，SQLD必须计算好尺码组信息）
            DataTable dtSizeGroup = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, and Add throws if it still belongs to
            // another. It is therefore detached first and renamed SizeClass before being added to
            // the result.
            if (dtSizeGroup.DataSet != null) dtSizeGroup.DataSet.Tables.Remove(dtSizeGroup);
            dtSizeGroup.TableName = "SizeClass";
            ds.Tables.Add(dtSizeGroup);

            da.Close();
            da.ManualConnection = false;
            ds.AcceptChanges();
            return ds;
        }
        #endregion

        #region 核心逻辑

        /// <summary>
        /// 生成按尺码取的单据信息
        /// </summary>
        /// <param name="tbBillData"></param>
        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> ps = new List<IDataParameter>();
            // This must run before IsVerticalSize is tested, because reading the isvertical row is
            // what sets it. The parameters it creates are shared by every statement built below.
            string filter = GetOtherFilterString(ref ps);
            DataAccess.CommandStruct cs;
            // Vertical mode writes one batch with a statement for each size column. Statement 1
            // creates the table with SELECT ... INTO, and the later ones INSERT into it. With
            // intSizeCount = 3, the rows are tagged 'S1', 'S2' and 'S3', each carrying that
            // column's sum. The batch is built in the shared sb, which nothing has written to
            // before this point.
            if (IsVerticalSize)
            {
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (i > 1)
                    {
                        // Starts a new line, because the previous statement's HAVING was appended
                        // without a line break.
                        sb.AppendLine("");
                        sb.AppendLine("insert into " + tbBillData);
                    }
                    //单据 
                    sb.AppendLine(" SELECT a.PurenoticeID ,a.Manual_ID ,a.[Esti_date],a.Warehouse_No,a.Supply_no ");
                    sb.AppendLine(" ,a.[Purchase_ID],a.[ReceiptMode],a.[GoodsType],a.[AddressID],a.Input_Date,a.[PostedDate],a.Operator,a.Postuser ");
                    sb.AppendLine(" ,CAST(a.Remark AS VarChar(200)) AS Remark ");
                    //明细
                    sb.AppendFormat(",b.Goods_no,c.[ColorID],c.[Long],b.[Price],b.[NotTaxPrice],b.[TaxRate], CAST('S{0}' AS VARCHAR(5)) as Size\n", i.ToString());
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", i.ToString());
                    if (i == 1)
                    {
                        sb.AppendLine("into " + tbBillData);
                    }
                    sb.AppendLine("FROM Purenotice a ");
                    sb.AppendLine("INNER JOIN PurenoticeGoods b ON a.PurenoticeID=b.PurenoticeID");
                    sb.AppendLine("INNER JOIN PurenoticeDetail c on b.PurenoticeGoodsID=c.PurenoticeGoodsID");
                    sb.AppendLine("where a.Type=1");
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Supply_No) \n", tbSupplyFilter);

                    // --- 附加过滤
                    sb.AppendLine(filter);

                    sb.AppendLine("group by a.PurenoticeID ,a.Manual_ID ,a.[Esti_date],a.Warehouse_No,a.Supply_no ");
                    sb.AppendLine(" ,a.[Purchase_ID],a.[ReceiptMode],a.[GoodsType],a.[AddressID],a.Input_Date,a.[PostedDate],a.Operator,a.Postuser,CAST(a.Remark AS VarChar(200))");
                    sb.AppendLine(" ,b.Goods_no,c.[ColorID],c.[Long],b.[Price],b.[NotTaxPrice],b.[TaxRate]");
                    // Leaves out sizes whose summed quantity is 0, so each line only has rows for
                    // sizes that are really present.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", i.ToString());
                }
                cs = new DataAccess.CommandStruct();
                cs.CommandText = sb.ToString();
                cs.Parameters = ps.ToArray();
                cs.CommandType = CommandType.Text;
                da.ExecuteNonQuery(cs);
            }
            else
            {
                // Horizontal mode keeps one row per notice line. {0} expands to the per-size sums
                // and {1} to their total as Quantity. {6} is the extra filter text, whose clauses
                // each start with AND.
                string strSql = @"select a.PurenoticeID ,a.Manual_ID ,a.[Esti_date],a.Warehouse_No,a.Supply_no
                    ,a.[Purchase_ID],a.[ReceiptMode],a.[GoodsType],a.[AddressID]
                    ,a.Input_Date,a.[PostedDate],a.Operator,a.Postuser
                    ,CAST(a.Remark AS VarChar(200)) AS Remark
                    ,b.Goods_no,c.[ColorID],c.[Long],b.[Price],b.[NotTaxPrice],b.[TaxRate]
                    ,{0},{1} as Quantity
                        INTO [{2}]
                    FROM Purenotice a
                        INNER JOIN PurenoticeGoods b ON a.PurenoticeID=b.PurenoticeID
                        INNER JOIN PurenoticeDetail c on b.PurenoticeGoodsID=c.PurenoticeGoodsID
                    where a.Type=1
                    AND EXISTS (SELECT 1 FROM {3} WHERE ID=a.Supply_No)
                    AND EXISTS (SELECT 1 FROM {4} WHERE ID=a.Warehouse_No)
                    AND EXISTS (SELECT 1 FROM {5} WHERE ID=b.Goods_No)
                    {6}
                    group by a.PurenoticeID ,a.Manual_ID ,a.[Esti_date],a.Warehouse_No,a.Supply_no
                    ,a.[Purchase_ID],a.[ReceiptMode],a.[GoodsType],a.[AddressID]
                    ,a.Input_Date,a.[PostedDate],a.Operator,a.Postuser
                    ,CAST(a.Remark AS VarChar(200)) 
                    ,b.Goods_no,c.[ColorID],c.[Long],b.[Price],b.[NotTaxPrice],b.[TaxRate]
            ";

                cs = new DataAccess.CommandStruct();
                cs.CommandText = string.Format(strSql, SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""), SizeField.GetSizeSumField(intSizeCount, "c."), tbBillData, tbSupplyFilter, tbWarehouseFilter, tbGoodsFilter, filter);
                cs.Parameters = ps.ToArray();
                cs.CommandType = CommandType.Text;
                da.ExecuteNonQuery(cs);
            }
        }

        /// <summary>
        /// 生成结果
        /// </summary>
        /// <param name="tbResult"></param>
        /// <param name="tbBillData"></param>
        /// <returns></returns>
        private DataSet GetResult(string tbResult, string tbBillData)
        {
            // The output, group and order strings include their own SELECT list text and GROUP BY
            // / ORDER BY keywords, which is why an empty group or order string is replaced by a
            // complete clause below.
            string outItem = outItemHelper.OutItem;
            string groupItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;
            // #尺码# is a placeholder in the output items that is filled in only when sizes are
            // requested. In vertical mode it becomes the real size name from vGoodsSize, sorted by
            // its DisplayIndex. In horizontal mode it becomes the per-size sum columns plus the
            // goods' size class.
            if (outItem.Contains("#尺码#"))
            {
                if (IsVerticalSize)
                {
                    outItem = outItem.Replace("#尺码#", "vgz.Size AS 尺码");
                    if (groupItem.Length > 0)
                    {
                        groupItem += ", vgz.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        groupItem = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    }
                    if (orderItem.Length > 0)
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
                    outItem = outItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                    outItem += " ,MIN(g.Size_Class) AS [__SizeClass__]";
                }
            }

            sb.Length = 0;
            string tbSelect = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT " + outItem);
            sb.AppendLine(" INTO " + tbSelect);
            sb.AppendLine(" FROM [" + tbBillData + "] a");
            sb.AppendLine("        INNER JOIN Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine("         INNER JOIN Supply s on s.Supply_No=a.Supply_No");
            sb.AppendLine("         LEFT JOIN SupplyAddress sa ON sa.Supply_No=a.Supply_No AND sa.AddressID=a.AddressID");
            sb.AppendLine("         INNER JOIN Goods g ON g.Goods_No=a.Goods_No");
            sb.AppendLine("         INNER JOIN vGoodsColor vgc ON vgc.Goods_No=a.Goods_No AND vgc.ColorID=a.ColorID");
            if (IsVerticalSize)
            {
                // Bill rows hold a column name such as S2 in Size. Joining vGoodsSize on FieldName
                // turns it into the real size.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
                string tbTmp = Generic.GetTmpTableName();
                // The barcode lookup is built from every goods, colour, length and size
                // combination in the bill table. The report is then joined to it on all four.
                da.ExecuteNonQuery(string.Format("SELECT  A.Goods_No,A.ColorID,A.Long,vgz.Size INTO [{0}]  FROM [{1}] A LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size", tbTmp, tbBillData));
                string tbBarcode = Generic.GetBarcodeTable(da, tbTmp);
                sb.AppendLine("         LEFT  JOIN [" + tbBarcode + "] bc ON A.Goods_No = bc.Goods_No AND A.ColorID = bc.ColorID ");
                sb.AppendLine("             AND A.Long = bc.Long AND vgz.Size = bc.Size");
            }
            sb.AppendLine(groupItem);
            sb.AppendLine(orderItem);
            da.ExecuteNonQuery(sb.ToString());
            // The result is written to a work table and then handed to BuildPageDataTable by name.
            DataSet ds = Generic.BuildPageDataTable(da, tbSelect);
            return ds;
        }

        /// <summary>
        /// 获取附加条件
        /// </summary>
        /// <param name="lstPs"></param>
        /// <returns></returns>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // Without an OtherFilter table no extra clauses are added and vertical mode stays off.
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                // Option IDs are matched without regard to case, and IDs that are not recognised
                // are skipped. Every clause starts with AND so it can follow the fixed WHERE
                // conditions. A repeated ID adds its clause and its parameter again.
                string data = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.Esti_Date >= @DateBegin");
                        IDataParameter pDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // The date and Posted values are parsed here, so text that cannot be
                        // parsed throws before any SQL runs.
                        pDateBegin.Value = DateTime.Parse(data);
                        lstPs.Add(pDateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Esti_Date <= @DateEnd");
                        IDataParameter pDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        pDateEnd.Value = DateTime.Parse(data);
                        lstPs.Add(pDateEnd);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter pPostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        pPostedDateBegin.Value = DateTime.Parse(data);
                        lstPs.Add(pPostedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter pPostedDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        pPostedDateEnd.Value = DateTime.Parse(data);
                        lstPs.Add(pPostedDateEnd);
                        break;
                    case "billid":
                        sb.AppendLine("     AND a.PurenoticeID LIKE @BillID");
                        IDataParameter pBillID = da.AddParameter("@BillID", DataAccess.DataType.VarChar);
                        // Wrapping the text in % makes LIKE match it anywhere in the notice ID, so
                        // "12" matches both "A120" and "B012".
                        pBillID.Value = "%" + data + "%";
                        lstPs.Add(pBillID);
                        break;
                    case "posted":
                        // A NULL Posted counts as 0, so asking for 0 also returns notices whose
                        // Posted was never set.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter pStatus = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        pStatus.Value = int.Parse(data);
                        lstPs.Add(pStatus);
                        break;
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter pPostUser = da.AddParameter("@PostUser", DataAccess.DataType.VarChar);
                        pPostUser.Value = "%" + data + "%";
                        lstPs.Add(pPostUser);
                        break;
                    case "isvertical":
                        IsVerticalSize = true;
                        break;
                }
            }
            return sb.ToString();
        }




        #endregion
    }

}
