/*
 * Builds a purchase-arrival statistics report and returns it as a DataSet. Calculate first runs
 * InitData, which opens one DataAccess connection and prepares the permission-limited warehouse,
 * goods and supplier filter tables. pssOpenData then has GetBillData copy the matching Type=1
 * arrival lines into a temporary table, and GetResult query that table with the display columns
 * from OutItem. A SizeClass table is added before the connection is closed. GetOtherFilterString
 * runs inside GetBillData and sets IsVerticalSize, so GetResult must run after GetBillData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptArrival
    {
        #region 参数属性
        /// <summary>
        /// Set-only input read by InitData and GetOtherFilterString, which look for the tables
        /// WarehouseFilter, GoodsFilter, SupplyFilter, OutItem and OtherFilter; it must be set
        /// before Calculate, because InitData reads its Tables at once.
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// 条件数据集
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        /// <summary>
        /// Passed to each Generic.Get…FilterByRight call, which builds the filter tables for this
        /// user.
        /// </summary>
        private string _UserNo;
        /// <summary>
        /// 用户编号
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        #endregion

        #region 全局变量
        /// <summary>
        /// SQL生成器
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Names of the filter tables built by Generic; the SQL uses them in EXISTS tests on ID,
        /// and InitData indexes them on that column.
        /// </summary>
        private string tbWarehouseFilter;
        private string tbGoodsFilter;
        private string tbSupplyFilter;
        /// <summary>
        /// Stays false unless OtherFilter has a row whose ID is "isvertical"; GetOtherFilterString
        /// sets it and nothing resets it, so an instance that has seen the flag keeps vertical mode
        /// on later Calculate calls.
        /// </summary>
        private bool IsVerticalSize = false;
        private OutItemHelper outItemHelper = new OutItemHelper();
        private DataAccess da;
        /// <summary>
        /// Highest size count over all size groups; it sets how many size columns, S1 up to Sn, the
        /// queries read.
        /// </summary>
        private int intSizeCount = 0;
        #endregion

        #region 制作数据

        /// <summary>
        /// Must run before any other step: it creates the DataAccess, the filter tables and
        /// outItemHelper that the rest of the report uses.
        /// </summary>
        void InitData()
        {
            da = new DataAccess();
            // With manual connection on, the connection opened here stays in use for every
            // statement until pssOpenData closes it.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            intSizeCount = Generic.GetMaxSizeCount();     //得到尺码最多的尺码组有多少个尺码

            //获取仓库过滤表
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table on ID so the EXISTS lookups in GetBillData can seek on it;
            // the index is named ID on each filter table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            //获取商品过滤表
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //获取供应商过滤表
            if (_DsCondition.Tables.Contains("SupplyFilter"))
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, _DsCondition.Tables["SupplyFilter"], _UserNo);
            }
            else
            {
                tbSupplyFilter = Generic.GetSupplyFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbSupplyFilter));

            //获取显示列信息
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// 进货统计数据
        /// </summary>
        public DataSet Calculate()
        {
            // InitData must come first, because pssOpenData uses da, the filter tables and
            // outItemHelper.
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            string tbResult = Generic.GetTmpTableName();
            string tbBillData = Generic.GetTmpTableName();

            // Runs before GetResult because it fills tbBillData and, through GetOtherFilterString,
            // decides IsVerticalSize, which GetResult reads.
            GetBillData(tbBillData);

            DataSet ds = GetResult(tbResult, tbBillData);

            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);

            // A DataTable can belong to only one DataSet, so it is detached from the one Generic
            // returned before being added to the result.
            if (dtSizeClass.DataSet != null)
                dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            ds.Tables.Add(dtSizeClass);   //如果没有SIZECLASS表  会导致客户端在ds.tables[1]出错

            // Closes the connection that InitData opened and turns manual connection handling off
            // again.
            da.Close();
            da.ManualConnection = false;
            // Marks every row as unchanged, so the returned tables report no pending changes.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 获取所有的单据资料
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Called first because it both builds the extra WHERE conditions and sets
            // IsVerticalSize, which the branch below reads.
            string sFilter = GetOtherFilterString(ref lstPs);

            // sb is shared with GetResult, so it is cleared before this statement is built.
            sb.Length = 0;
            if (this.IsVerticalSize)
            {
                // Vertical mode turns each size column into its own rows. For example, with
                // intSizeCount 3 there are three SELECTs. The first creates tbBillData with Size
                // 'S1' and Quantity SUM(S1), and the second and third insert the 'S2' and 'S3'
                // rows.
                for (int iSizeIndex = 1; iSizeIndex <= intSizeCount; iSizeIndex++)
                {
                    if (iSizeIndex > 1)
                    {
                        sb.AppendLine("insert into " + tbBillData);
                    }

                    sb.AppendLine(" SELECT a.ArrivalID,a.Manual_ID,a.esti_Date,a.Purchase_ID,a.Supply_No,a.WareHouse_No,a.GoodsType,a.ReceiptMode ");
                    sb.AppendLine(" ,a.Input_Date,a.[PostedDate],a.Operator,a.Postuser,CAST(a.[Remark] AS VarChar(200)) AS Remark ");
                    sb.AppendLine(" ,b.Goods_no ,c.[ColorID],c.[Long] ");
                    // The literal 'S1', 'S2'… is stored as Size; GetResult later matches it
                    // against vGoodsSize.FieldName to get the real size name.
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", iSizeIndex.ToString());       //单一尺码
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", iSizeIndex.ToString());     //单一数量

                    // Only the first SELECT uses SELECT … INTO, which creates the table; later
                    // passes must use INSERT INTO because the table then already exists.
                    if (iSizeIndex == 1)
                    {
                        sb.AppendLine("into " + tbBillData);  //只有第一次进Table才需加此行
                    }

                    sb.AppendLine("FROM Arrival a ");
                    sb.AppendLine("INNER JOIN ArrivalGoods b ON a.ArrivalID=b.ArrivalID");
                    sb.AppendLine("INNER JOIN ArrivalDetail c on b.ArrivalGoodsID=c.ArrivalGoodsID");
                    sb.AppendLine("where Type=1");
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Supply_No) \n", tbSupplyFilter);
                    sb.AppendLine(sFilter);
                    sb.AppendLine("group by a.ArrivalID,a.Manual_ID,a.esti_Date,a.Purchase_ID,a.Supply_No,a.WareHouse_No,a.GoodsType,a.ReceiptMode ");
                    sb.AppendLine(" ,a.Input_Date,a.[PostedDate],a.Operator,a.Postuser,CAST(a.[Remark] AS VarChar(200)) ");
                    sb.AppendLine(" ,b.Goods_no ,c.[ColorID],c.[Long] ");

                    // Drops any group whose total for this size is zero, so a size nobody received
                    // gives no row.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", iSizeIndex.ToString());       //某一尺码的数量和必须不为0
                }
            }
            else
            {
                sb.AppendLine(" SELECT a.ArrivalID,a.Manual_ID,a.esti_Date,a.Purchase_ID,a.Supply_No,a.WareHouse_No,a.GoodsType,a.ReceiptMode ");
                sb.AppendLine(" ,a.Input_Date,a.[PostedDate],a.Operator,a.Postuser,CAST(a.[Remark] AS VarChar(200)) AS Remark ");
                sb.AppendLine(" ,b.Goods_no ,c.[ColorID],c.[Long] ");
                // Horizontal mode writes one row per bill, goods, color and length. It holds all
                // size columns from SizeField, plus a Quantity built by SizeField.GetSizeSumField
                // over the c. columns.
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
                sb.AppendLine("into " + tbBillData);  //只有第一次进Table才需加此行
                sb.AppendLine("FROM Arrival a ");
                sb.AppendLine("INNER JOIN ArrivalGoods b ON a.ArrivalID=b.ArrivalID");
                sb.AppendLine("INNER JOIN ArrivalDetail c on b.ArrivalGoodsID=c.ArrivalGoodsID");
                sb.AppendLine("where Type=1");
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Warehouse_No) \n", tbWarehouseFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Supply_No) \n", tbSupplyFilter);
                sb.AppendLine(sFilter);
                sb.AppendLine("group by a.ArrivalID,a.Manual_ID,a.esti_Date,a.Purchase_ID,a.Supply_No,a.WareHouse_No,a.GoodsType,a.ReceiptMode ");
                sb.AppendLine(" ,a.Input_Date,a.[PostedDate],a.Operator,a.Postuser,CAST(a.[Remark] AS VarChar(200))  ");
                sb.AppendLine(" ,b.Goods_no ,c.[ColorID],c.[Long] ");
            }

            //执行sql
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            // The parameters come from GetOtherFilterString; each @name used in sFilter has a
            // matching parameter in this list.
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
        }

        private DataSet GetResult(string tbResult, string tbBillData)
        {
            // These three strings come from OutItem; a non-empty GroupItem or OrderItem already
            // holds its GROUP BY or ORDER BY keyword, because only the empty case below adds the
            // keyword.
            string sOutItem = outItemHelper.OutItem;
            string sGroupItem = outItemHelper.GroupItem;
            string sOrderItem = outItemHelper.OrderItem;

            //最后查询的尺码
            if (sOutItem.Contains("#尺码#"))
            {
                // In vertical mode the #尺码# placeholder becomes one size-name column from
                // vGoodsSize. Size and DisplayIndex are then added to the grouping and to the
                // sort, so sizes come out in their display order.
                if (this.IsVerticalSize)
                {
                    sOutItem = sOutItem.Replace("#尺码#", "vgz.Size AS 尺码");

                    if (sGroupItem.Length > 0)
                    {
                        sGroupItem += ", vgz.Size, vgz.DisplayIndex";
                    }
                    else
                    {
                        sGroupItem = "GROUP BY vgz.Size, vgz.DisplayIndex";
                    }
                    if (sOrderItem.Length > 0)
                    {
                        sOrderItem += ", vgz.DisplayIndex";
                    }
                    else
                    {
                        sOrderItem = "ORDER BY vgz.DisplayIndex";
                    }
                }
                else
                {
                    // In horizontal mode the placeholder becomes the per-size column list over
                    // tbBillData (alias a).
                    sOutItem = sOutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                    // MIN(g.Size_Class) is an aggregate, so each output row can carry a size class
                    // next to grouped columns; the client can pair it with the SizeClass table.
                    sOutItem += " ,MIN(g.Size_Class) AS [__SizeClass__]";
                }
            }

            sb.Length = 0;
            sb.AppendLine(" select " + sOutItem);
            sb.AppendFormat(" From {0} a \n", tbBillData);
            sb.AppendLine("         INNER JOIN Warehouse w on w.Warehouse_No=a.Warehouse_No");
            sb.AppendLine("         INNER JOIN Supply s on s.Supply_No=a.Supply_No");
            sb.AppendLine("         INNER JOIN Goods g ON g.Goods_No=a.Goods_No");
            sb.AppendLine("         INNER JOIN vGoodsColor vgc ON vgc.Goods_No=a.Goods_No AND vgc.ColorID=a.ColorID");
            // A LEFT JOIN, so goods without a vPlan row still appear, with NULL plan columns.
            sb.AppendLine(" left join vPlan vp on vp.Goods_No=a.Goods_No");

            if (this.IsVerticalSize)
            {
                // Turns the stored 'Sn' label into the goods' real size by matching
                // vGoodsSize.FieldName.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");

                string tbTmpBillData = Generic.GetTmpTableName();
                // Writes goods, color, length and the resolved size into another temporary table,
                // which Generic.GetBarcodeTable uses to build the barcode table joined below.
                da.ExecuteNonQuery(string.Format(@"SELECT  A.Goods_No,A.ColorID,A.Long,vgz.Size INTO [{0}]  FROM [{1}] A LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size"
                    , tbTmpBillData, tbBillData));

                string targetBarcodeTable = Generic.GetBarcodeTable(da, tbTmpBillData);
                // A LEFT JOIN on goods, color, length and size, so rows without a barcode are
                // kept.
                sb.AppendLine("         LEFT  JOIN [" + targetBarcodeTable + "] bc ON A.Goods_No = bc.Goods_No AND A.ColorID = bc.ColorID ");
                sb.AppendLine("             AND A.Long = bc.Long AND vgz.Size = bc.Size");
            }
            sb.AppendLine(sGroupItem);
            sb.AppendLine(sOrderItem);

            // Runs the final query and returns its DataSet; pssOpenData then adds SizeClass to it.
            return da.ExecuteQueryDataSet(sb.ToString());
        }

        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // With no OtherFilter table there are no extra conditions or parameters, and vertical
            // mode stays off.
            if (this._DsCondition.Tables.Contains("OtherFilter") == false)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();

            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                string sData = dr["Data"].ToString();
                // IDs are compared in lower case, so "DateBegin" and "datebegin" match the same
                // case; an unknown ID adds nothing.
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        // Each condition begins with AND so it can follow the fixed WHERE Type=1
                        // and EXISTS clauses.
                        sb.AppendLine("     AND a.Esti_Date >= @DateBegin");
                        IDataParameter pDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws FormatException on text it cannot read, and the
                        // report then stops before any bill data is written.
                        pDateBegin.Value = DateTime.Parse(sData);
                        lstPs.Add(pDateBegin);
                        break;
                    case "dateend":
                        sb.AppendLine("     AND a.Esti_Date <= @DateEnd");
                        IDataParameter pDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        pDateEnd.Value = DateTime.Parse(sData);
                        lstPs.Add(pDateEnd);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter pPostedDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        pPostedDateBegin.Value = DateTime.Parse(sData);
                        lstPs.Add(pPostedDateBegin);
                        break;
                    case "posteddateend":
                        sb.AppendLine("     AND a.PostedDate <= @PostedDateEnd");
                        IDataParameter pPostedDateEend = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        pPostedDateEend.Value = DateTime.Parse(sData);
                        lstPs.Add(pPostedDateEend);
                        break;
                    case "inputdatebegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter pInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        pInputDateBegin.Value = DateTime.Parse(sData);
                        lstPs.Add(pInputDateBegin);
                        break;
                    case "inputdateend":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter pInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        pInputDateEnd.Value = DateTime.Parse(sData);
                        lstPs.Add(pInputDateEnd);
                        break;
                    case "billid":
                        sb.AppendLine("     AND a.ArrivalID LIKE @BillID");
                        IDataParameter pBillID = da.AddParameter("@BillID", DataAccess.DataType.String);
                        // The value is wrapped in % so the LIKE matches the text anywhere in
                        // ArrivalID; "A01" becomes "%A01%".
                        pBillID.Value = "%" + sData + "%";
                        lstPs.Add(pBillID);
                        break;
                    case "posted":
                        // ISNULL makes a NULL Posted count as 0, so a "0" filter also returns rows
                        // that were never posted.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter pPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        pPosted.Value = int.Parse(sData);
                        lstPs.Add(pPosted);
                        break;
                    case "postuser":
                        sb.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter pPostUser = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        pPostUser.Value = "%" + sData + "%";
                        lstPs.Add(pPostUser);
                        break;
                    case "flag":
                        sb.AppendLine("     AND ISNULL(a.Flag, 0) =  @Flag");
                        IDataParameter pFlag = da.AddParameter("@Flag", DataAccess.DataType.Int);
                        pFlag.Value = int.Parse(sData);
                        lstPs.Add(pFlag);
                        break;
                    case "isvertical":  //是否竖向显示尺码
                        // Only sets the mode and adds no SQL; the row's Data value is not read.
                        IsVerticalSize = true;
                        break;
                }
            }
            return sb.ToString();
        }
        #endregion
    }
}
