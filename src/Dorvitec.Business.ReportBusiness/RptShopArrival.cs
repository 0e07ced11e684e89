/*
 * Builds a shop arrival report from Type=2 arrivals, filtered by permission-limited customer,
 * goods and supplier tables, and returns it as a DataSet. Calculate runs InitData to open one
 * connection and create and index the filter tables. pssOpenData then has GetBillData write the
 * matching lines into a temporary table, and GetResult turn them into the report. Unlike the
 * warehouse report, GetResult writes its rows into another temporary table and returns the DataSet
 * that Generic.BuildPageDataTable makes from it. GetOtherFilterString sets IsVerticalSize during
 * GetBillData, which GetResult depends on.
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
    public class RptShopArrival
    {
        #region 参数属性
        /// <summary>
        /// Must be set before Calculate; it is read for CustomerFilter, GoodsFilter, SupplyFilter,
        /// OutItem and OtherFilter.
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
        /// Passed to each Generic filter builder, so the filter tables hold only what this user may
        /// see.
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
        /// Names of temporary filter tables from Generic, used in EXISTS tests on their ID column.
        /// </summary>
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private string tbSupplyFilter;
        /// <summary>
        /// Set only by an "isvertical" row in OtherFilter and never reset; it picks the
        /// row-per-size layout in both GetBillData and GetResult.
        /// </summary>
        private bool IsVerticalSize = false;
        private OutItemHelper outItemHelper = new OutItemHelper();
        private DataAccess da;
        /// <summary>
        /// Number of size columns, S1 up to Sn, that the size SQL covers.
        /// </summary>
        private int intSizeCount = 0;
        #endregion

        #region 制作数据

        /// <summary>
        /// Must run first: it sets da, the three filter tables and outItemHelper, which every later
        /// step uses.
        /// </summary>
        void InitData()
        {
            da = new DataAccess();
            // The connection opened here is kept for every statement in the report until
            // pssOpenData closes it.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            intSizeCount = Generic.GetMaxSizeCount();     //得到尺码最多的尺码组有多少个尺码

            //获取客户过滤表
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table's ID column, which the EXISTS lookups in GetBillData test
            // against.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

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
            // Order matters: InitData creates the state that pssOpenData reads.
            InitData();
            return pssOpenData();
        }

        private DataSet pssOpenData()
        {
            string tbResult = Generic.GetTmpTableName();
            string tbBillData = Generic.GetTmpTableName();

            // Fills tbBillData and sets IsVerticalSize, which GetResult then reads.
            GetBillData(tbBillData);

            DataSet ds = GetResult(tbResult, tbBillData);

            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);

            // Detaches the table from the DataSet Generic put it in, since a DataTable cannot be
            // in two DataSets at once.
            if (dtSizeClass.DataSet != null)
                dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            ds.Tables.Add(dtSizeClass);   //如果没有SIZECLASS表  会导致客户端在ds.tables[1]出错

            // Closes the connection opened in InitData.
            da.Close();
            da.ManualConnection = false;
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 获取所有的单据资料
        /// </summary>
        private void GetBillData(string tbBillData)
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();
            // Called before the IsVerticalSize test because this call is what sets the flag.
            string sFilter = GetOtherFilterString(ref lstPs);

            if (this.IsVerticalSize)
            {
                // With intSizeCount 2 this builds two statements. The first creates tbBillData
                // with Size 'S1' and SUM(S1), and the second inserts the 'S2' rows. Price is read
                // from ArrivalGoods and is part of the grouping, so the same goods at two prices
                // gives two rows.
                for (int iSizeIndex = 1; iSizeIndex <= intSizeCount; iSizeIndex++)
                {
                    if (iSizeIndex > 1)
                    {
                        // The blank line ends the previous statement's HAVING clause before the
                        // next INSERT begins.
                        sb.AppendLine("");
                        sb.AppendLine("insert into " + tbBillData);
                    }
                    sb.AppendLine(" SELECT A.ArrivalID,a.Manual_ID,a.esti_Date,a.Purchase_ID,a.Supply_No,A.Customer_ID ");
                    sb.AppendLine(" ,a.Input_Date,a.[PostedDate],a.Operator,a.Postuser,CAST(a.[Remark] AS VarChar(200)) AS Remark ");
                    sb.AppendLine(" ,b.Goods_no ,c.[ColorID],c.[Long] ");
                    sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size ,b.[Price]\n", iSizeIndex.ToString());       //单一尺码
                    sb.AppendFormat(", SUM(S{0}) as Quantity \n", iSizeIndex.ToString());     //单一数据

                    if (iSizeIndex == 1)
                    {
                        // Only the first pass may use INTO, because SELECT … INTO creates the
                        // table.
                        sb.AppendLine("into " + tbBillData);  //只有第一次进Table才需加此行
                    }
                    sb.AppendLine("FROM Arrival a ");
                    sb.AppendLine("INNER JOIN ArrivalGoods b ON a.ArrivalID=b.ArrivalID");
                    sb.AppendLine("INNER JOIN ArrivalDetail c on b.ArrivalGoodsID=c.ArrivalGoodsID");
                    // Shop arrivals are the Type=2 rows, each tested against the customer filter
                    // instead of a warehouse filter.
                    sb.AppendLine("where a.Type=2");
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
                    sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Supply_No) \n", tbSupplyFilter);
                    sb.AppendLine(sFilter);
                    sb.AppendLine("group by a.ArrivalID,a.Manual_ID,a.Postuser,a.esti_Date,a.Purchase_ID,a.Supply_No,a.Customer_ID ");
                    sb.AppendLine(" ,a.Input_Date,a.[PostedDate],a.Operator,CAST(a.[Remark] AS VarChar(200))");
                    sb.AppendLine(" ,b.Goods_no ,c.[ColorID],c.[Long],b.[Price] ");

                    // Leaves out sizes whose summed quantity is zero.
                    sb.AppendFormat("HAVING SUM(S{0}) <> 0", iSizeIndex.ToString());       //某一尺码的数量和必须不为0
                }
                //执行sql
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sb.ToString();
                cs.Parameters = lstPs.ToArray();
                cs.CommandType = CommandType.Text;
                // All size statements go to the server as one batch, with one shared parameter
                // list.
                da.ExecuteNonQuery(cs);
            }
            else
            {
                // In the horizontal layout each row keeps all size columns and a total Quantity.
                // Placeholders: {0} per-size columns, {1} total, {2} target table, {3} supplier
                // filter, {4} customer filter, {5} goods filter, {6} extra conditions. Any literal
                // brace added to this SQL would have to be doubled for string.Format.
                string strSql = @"SELECT a.ArrivalID,a.Manual_ID,a.esti_Date,a.Purchase_ID,a.Supply_No,a.Customer_ID
                    ,a.Input_Date,a.[PostedDate],a.Operator,a.Postuser
                    ,CAST(a.[Remark] AS VarChar(200)) AS Remark
                    ,b.Goods_no ,c.[ColorID],c.[Long],b.[Price]
                    ,{0},{1} as Quantity
                INTO [{2}]
                FROM Arrival a 
                    INNER JOIN ArrivalGoods b ON a.ArrivalID=b.ArrivalID
                    INNER JOIN ArrivalDetail c on b.ArrivalGoodsID=c.ArrivalGoodsID
                WHERE a.Type=2
                    AND EXISTS (SELECT 1 FROM {3} WHERE ID=a.Supply_No)
                    AND EXISTS (SELECT 1 FROM {4} WHERE ID=a.Customer_ID)
                    AND EXISTS (SELECT 1 FROM {5} WHERE ID=b.Goods_No)
                    {6}
                GROUP BY a.ArrivalID,a.Manual_ID,a.esti_Date,a.Purchase_ID,a.Supply_No,a.Customer_ID
                    ,a.Input_Date,a.[PostedDate],a.Operator,a.Postuser
                    ,CAST(a.[Remark] AS VarChar(200)) 
                    ,b.Goods_no ,c.[ColorID],c.[Long],b.[Price]
            ";

                //执行sql
                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                // The order of the arguments must follow the {n} numbers in strSql, not the order
                // of the EXISTS lines.
                cs.CommandText = string.Format(strSql, SizeField.GetSizeSinglSumField(intSizeCount, "c.", "")
                    , SizeField.GetSizeSumField(intSizeCount, "c."), tbBillData, tbSupplyFilter, tbCustomerFilter, tbGoodsFilter, sFilter);
                cs.Parameters = lstPs.ToArray();
                cs.CommandType = CommandType.Text;
                da.ExecuteNonQuery(cs);
            }
        }

        private DataSet GetResult(string tbResult, string tbBillData)
        {
            // GroupItem and OrderItem carry their own GROUP BY and ORDER BY keywords when they are
            // not empty; the keyword is added below only when they are empty.
            string sOutItem = outItemHelper.OutItem;
            string sGroupItem = outItemHelper.GroupItem;
            string sOrderItem = outItemHelper.OrderItem;

            //最后查询的尺码
            if (sOutItem.Contains("#尺码#"))
            {
                // Vertical mode puts the real size name in place of #尺码# and groups and sorts by
                // it, so the rows follow vGoodsSize.DisplayIndex.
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
                    // Horizontal mode puts the per-size columns of tbBillData in place of the
                    // placeholder, and adds MIN(g.Size_Class) as an aggregate so each grouped row
                    // carries a size class.
                    sOutItem = sOutItem.Replace("#尺码#", SizeField.GetSizeSinglSumField(intSizeCount, "a.", ""));
                    sOutItem += " ,MIN(g.Size_Class) AS [__SizeClass__]";
                }
            }

            // The final rows go into another temporary table instead of being returned directly,
            // so that BuildPageDataTable can read them.
            string tbInsBillData = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT " + sOutItem);
            sb.AppendLine(" INTO " + tbInsBillData);
            sb.AppendLine(" FROM [" + tbBillData + "] a");
            // Inner joins to Customer, Supply, Goods and vGoodsColor drop bill rows that have no
            // match in any of them.
            sb.AppendLine("         INNER JOIN Customer ct on ct.Customer_ID=a.Customer_ID");
            sb.AppendLine("         INNER JOIN Supply st on st.Supply_No=a.Supply_No");
            sb.AppendLine("         INNER JOIN Goods g ON g.Goods_No=a.Goods_No");
            sb.AppendLine("         INNER JOIN vGoodsColor vgc ON vgc.Goods_No=a.Goods_No AND vgc.ColorID=a.ColorID");

            if (this.IsVerticalSize)
            {
                // Matches the stored 'Sn' label to vGoodsSize.FieldName to get the size that #尺码#
                // shows.
                sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
            }
            sb.AppendLine(sGroupItem);
            sb.AppendLine(sOrderItem);
            da.ExecuteNonQuery(sb.ToString());

            // The returned DataSet comes from Generic.BuildPageDataTable reading tbInsBillData;
            // pssOpenData then adds SizeClass to it.
            DataSet dsRet = Generic.BuildPageDataTable(da, tbInsBillData);

            return dsRet;
        }

        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            // Without OtherFilter, no conditions are added and IsVerticalSize stays false.
            if (this._DsCondition.Tables.Contains("OtherFilter") == false)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();

            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                string sData = dr["Data"].ToString();
                // The ID is lower-cased before matching; rows with an unrecognised ID are ignored.
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.Esti_Date >= @DateBegin");
                        IDataParameter pDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws on bad input, which ends the report before
                        // GetBillData runs its SQL.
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
                        // Wrapping the value in % gives a contains-match, so "12" finds any
                        // ArrivalID with 12 anywhere in it.
                        pBillID.Value = "%" + sData + "%";
                        lstPs.Add(pBillID);
                        break;
                    case "posted":
                        // NULL Posted is treated as 0, and int.Parse throws if Data is not a whole
                        // number.
                        sb.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter pPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        pPosted.Value = int.Parse(sData);
                        lstPs.Add(pPosted);
                        break;
                    case "postuser":
                        // ISNULL turns a NULL PostUser into an empty string, so those rows still
                        // match the filter "%%" that an empty Data value gives.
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
                        // Switches both later queries to the row-per-size layout; no SQL or
                        // parameter is added.
                        IsVerticalSize = true;
                        break;
                }
            }
            return sb.ToString();
        }
        #endregion
    }
}
