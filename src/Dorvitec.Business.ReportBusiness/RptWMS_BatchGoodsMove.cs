/*
 * Produces a batch goods-move report from the condition DataSet. Calculate opens one connection,
 * and InitData derives rights-limited goods and warehouse filter tables and the output settings.
 * pssOpenData then runs two SQL stages on that connection. Stage one repeats a query once per size
 * column, turning each S-column of the move details into rows with a size label in a scratch
 * table. Stage two joins those rows to header, warehouse, goods, color, shelf and user tables and
 * passes the result table to Generic.BuildPageDataTable. DsCondition and UserNo must be set before
 * Calculate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dorvitec.DB;
using Torvoza.Common.Dal;
using Torvoza.Common;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptWMS_BatchGoodsMove
    {
        // 输入参数
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// These hold the table names returned by the Generic ...ByRight calls in InitData. Stage
        /// one keeps only rows whose a.Warehouse_No and b.Goods_No appear in the ID column of these
        /// tables.
        /// </summary>
        private string tbWarehouseFilter;
        private string tbGoodsFilter;
        private StringBuilder sb = new StringBuilder();


        private DataAccess da;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Count of size columns S1..Sn. pssOpenData makes one extraction pass per column, so with
        /// 0 no pass runs and the scratch table is never created.
        /// </summary>
        private int intSizeCount = Commons.GetSizeCount();

        /// <summary>
        /// Tables read: GoodsFilter, WarehouseFilter and OtherFilter are optional and checked with
        /// Contains, while OutItem is passed on without a check. If this is never set, InitData
        /// throws NullReferenceException.
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }
          
        private void InitData()
        {
            // 初始化数据库连接
            da = new DataAccess();
            // A new connection is opened if it comes back closed, and every later statement in
            // this class runs on it until Calculate closes it.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            // 产品过虑
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table's ID column, which the stage-one EXISTS test probes with
            // b.Goods_No.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}]" +
                "(ID ASC) ON [PRIMARY]", tbGoodsFilter));
            // 仓库过虑
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Same index for the warehouse filter. Both indexes can be named [ID] because SQL
            // Server index names need only be unique within one table.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}]" +
                "(ID ASC) ON [PRIMARY]", tbWarehouseFilter));
            // 分類匯總选项
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }
        #region Calculate
        /// <summary>
        /// InitData has to run first because it sets da, both filter table names and outItemHelper.
        /// Exceptions, such as a FormatException from OtherFilter data, still propagate after the
        /// finally block closes the connection.
        /// </summary>
        public DataSet Calculate()
        {
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                if (da != null) da.Close();
            }
        }
        #endregion

        #region pssOpenData
        /// <summary>
        /// The stage-one table is read back as alias b, so OutItem expressions can use its columns:
        /// BatchGoodsMoveID, Goods_No, ColorID, Long, OldShelfID, NewShelfID, Size and Quantity.
        /// </summary>
        private DataSet pssOpenData()
        {
            string sTempID = Generic.GetTmpTableName();

            // 提取数据 1-S码别
            string strSQL = @"{0}
                    SELECT a.BatchGoodsMoveID,b.Goods_No,c.ColorID,c.Long,c.OldShelfID,c.NewShelfID,s.Size,SUM(c.S{1}) Quantity
                    {2}
                    FROM [WMS_BatchGoodsMove] a
                        INNER JOIN [WMS_BatchGoodsMoveGoods] b ON a.[BatchGoodsMoveID]=b.[BatchGoodsMoveID]
                        INNER JOIN [WMS_BatchGoodsMoveDetail] c ON b.[BatchGoodsMoveGoodsID]=c.[BatchGoodsMoveGoodsID]                    
                        INNER JOIN [Goods] g ON b.Goods_No=g.Goods_No
                        INNER JOIN [DictSize] s ON g.Size_Class=s.Size_Class AND s.FieldName='S{1}'
                    WHERE 1=1 {3} {4}
                    GROUP BY a.BatchGoodsMoveID,b.Goods_No,c.ColorID,c.Long,c.OldShelfID,c.NewShelfID,s.Size
                    HAVING SUM(c.S{1})<>0
                ";
            // 执行每条查询并添加数据到临时表
            for (int i = 1; i <= intSizeCount; i++)
            {
                // 附加过虑条件
                List<IDataParameter> lstPs = new List<IDataParameter>();
                // Filter text and parameters are built afresh on each pass, so every command gets
                // its own parameter list.
                string otherFilter = GetOtherFilterString(ref lstPs);
                // 执行SQL语句
                DataAccess.CommandStruct csql = new DataAccess.CommandStruct();
                // {0} and {2} switch between creating and appending: pass 1 runs SELECT ... INTO
                // the scratch table and later passes INSERT INTO it, so pass 1 must come first.
                // {1} picks the size column. For i = 3 the query sums c.S3 and joins DictSize on
                // FieldName 'S3' for the label; goods whose Size_Class has no S3 row drop out, and
                // HAVING discards groups totalling 0. {3} is the OtherFilter text and {4} the
                // rights filters.
                csql.CommandText = string.Format(strSQL, i == 1 ? "" : string.Format("INSERT INTO [{0}]", sTempID), i,
                    i == 1 ? string.Format("INTO [{0}]", sTempID) : "", otherFilter, 
                    string.Format(@"AND EXISTS(SELECT 0 FROM [{0}] WHERE ID=a.Warehouse_No)
                        AND EXISTS(SELECT 0 FROM [{1}] WHERE ID=b.Goods_No)
                    ", tbWarehouseFilter, tbGoodsFilter));
                csql.Parameters = lstPs.ToArray();
                csql.CommandType = CommandType.Text;
                da.ExecuteNonQuery(csql);
            }

            // 提取数据 2-报表内容
            string sResultTempID = Generic.GetTmpTableName();
            // {0} is the OutItem select list, {1} the stage-one table, {2} and {3} the group and
            // order clauses, and {4} the new result table. Rows with no match in Warehouse, Goods
            // or vGoodsColor are dropped. Old and new shelves, their storage areas and both user
            // lookups are left joins, so their columns come out NULL when absent.
            string resultsql = @"SELECT {0}
                    INTO [{4}]
                    FROM [WMS_BatchGoodsMove] a
                        INNER JOIN [Warehouse] wt ON a.Warehouse_No=wt.Warehouse_No

                        INNER JOIN [{1}] b ON a.BatchGoodsMoveID=b.BatchGoodsMoveID
                        INNER JOIN [Goods] g ON b.Goods_No=g.Goods_No
                        INNER JOIN [vGoodsColor] clr ON b.Goods_No=clr.Goods_No AND b.ColorID=clr.ColorID

                        LEFT JOIN WMS_Shelf os ON os.ShelfID = b.OldShelfID
                        LEFT JOIN WMS_GoodsStorageAreas ogsa ON os.GoodsStorageAreasID=ogsa.GoodsStorageAreasID

                        LEFT JOIN WMS_Shelf ns ON ns.ShelfID = b.NewShelfID
                        LEFT JOIN WMS_GoodsStorageAreas ngsa ON ns.GoodsStorageAreasID=ngsa.GoodsStorageAreasID

                        LEFT JOIN [Right] ro ON ro.UserNo=a.Operator
                        LEFT JOIN [Right] rp ON rp.UserNo=a.PostUser
                        
                    {2}
                    {3}
                ";
            da.ExecuteNonQuery(string.Format(resultsql,
                outItemHelper.OutItem, sTempID, outItemHelper.GroupItem, outItemHelper.OrderItem, sResultTempID));

            DataSet dsResult = Generic.BuildPageDataTable(da, sResultTempID);

            return dsResult;

        }
        #endregion

        #region GetOtherFilterString
        /// <summary>
        /// Turns OtherFilter rows (columns ID and Data) into AND conditions on header alias a,
        /// adding each condition's parameter to lstPs. It returns an empty string when the table is
        /// absent. IDs match case-insensitively, and unknown ones are skipped. Data that
        /// DateTime.Parse or int.Parse rejects throws FormatException.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }
            StringBuilder sbFilter = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                string strData = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        // DateBegin and DateEnd drop any time part and are compared inclusively.
                        sbFilter.AppendLine("     AND a.BatchGoodsMoveDate >= @DateBegin");
                        IDataParameter paraDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        paraDateBegin.Value = DateTime.Parse(strData).Date;
                        lstPs.Add(paraDateBegin);
                        break;
                    case "dateend":
                        sbFilter.AppendLine("     AND a.BatchGoodsMoveDate <= @DateEnd");
                        IDataParameter paraDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        paraDateEnd.Value = DateTime.Parse(strData).Date;
                        lstPs.Add(paraDateEnd);
                        break;
                    case "posteddatebegin":
                        sbFilter.AppendLine("     AND a.PostedDate >= @PostedDateBegin");
                        IDataParameter paraFCheckDateBegin = da.AddParameter("@PostedDateBegin", DataAccess.DataType.DateTime);
                        paraFCheckDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(paraFCheckDateBegin);
                        break;
                    case "posteddateend":
                        sbFilter.AppendLine("     AND a.PostedDate < @PostedDateEnd");
                        IDataParameter paraFCheckDateEnd = da.AddParameter("@PostedDateEnd", DataAccess.DataType.DateTime);
                        // The end bound becomes midnight of the next day and is compared with <,
                        // so the whole end day counts. Data of 18:00 on a day yields 00:00 of the
                        // following day, and a post at 23:59 on the end day still matches. The
                        // begin bound keeps its time part as parsed.
                        paraFCheckDateEnd.Value = DateTime.Parse(strData).Date.AddDays(1);
                        lstPs.Add(paraFCheckDateEnd);
                        break;
                    case "inputdatebegin":
                        sbFilter.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter paraInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        paraInputDateBegin.Value = DateTime.Parse(strData);
                        lstPs.Add(paraInputDateBegin);
                        break;
                    case "inputdateend":
                        sbFilter.AppendLine("     AND a.Input_Date < @InputDateEnd");
                        IDataParameter paraInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        paraInputDateEnd.Value = DateTime.Parse(strData).Date.AddDays(1);
                        lstPs.Add(paraInputDateEnd);
                        break;
                    case "billid":
                        sbFilter.AppendLine("     AND a.BatchGoodsMoveID LIKE @BillID");
                        IDataParameter paraBillID = da.AddParameter("@BillID", DataAccess.DataType.String);
                        // Wrapped in % for a contains match, so Data 0012 matches any bill ID
                        // containing 0012.
                        paraBillID.Value = "%" + strData + "%";
                        lstPs.Add(paraBillID);
                        break;
                    case "posted":
                        // ISNULL turns a NULL Posted into 0, so Data 0 also picks rows where
                        // Posted was never set.
                        sbFilter.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter paraPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        paraPosted.Value = int.Parse(strData);
                        lstPs.Add(paraPosted);
                        break;
                    case "postuser":
                        // A NULL PostUser compares as ''. Empty Data gives the pattern %%, which
                        // matches every row, NULLs included.
                        sbFilter.AppendLine("     AND ISNULL(a.PostUser, '') LIKE @PostUser");
                        IDataParameter paraPostUser = da.AddParameter("@PostUser", DataAccess.DataType.String);
                        paraPostUser.Value = "%" + strData + "%";
                        lstPs.Add(paraPostUser);
                        break;
                    case "operator":
                        sbFilter.AppendLine("     AND ISNULL(a.Operator, '') LIKE @Operator");
                        IDataParameter paraOperator = da.AddParameter("@Operator", DataAccess.DataType.String);
                        paraOperator.Value = "%" + strData + "%";
                        lstPs.Add(paraOperator);
                        break;
                }
            }
            return sbFilter.ToString();

        }
        #endregion

    }
}
