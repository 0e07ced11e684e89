/*
 * Builds the goods information report. InitData opens one connection, turns the goods condition
 * into a filter table, indexes that table's ID column and reads the output items. GetResultData
 * then selects goods with their colour, length, barcode and size data into a temp table, which is
 * loaded into the returned DataSet. Calculate closes the connection in a finally block, whether or
 * not the query succeeds.
 */
using Dorvitec.DB;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 商品资料报表
    /// </summary>
    public class Rpt_GoodsInfo
    {
        private DataSet _DsCondition;
        /// <summary>
        /// 条件
        /// </summary>
        public DataSet DsCondition { set { _DsCondition = value; } }

        private string _UserNo;
        /// <summary>
        /// 操作人
        /// </summary>
        public string UserNo { set { _UserNo = value; } }

        private StringBuilder sb = new StringBuilder();

        private string dtGoodsTable = "";

        private DataAccess da;

        private OutItemHelper outItemHelper;

        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;

            da.Connection = da.NewConnection();

            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //商品查询条件
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                dtGoodsTable = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                dtGoodsTable = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            #region 索引
            // Creates an index named ID on the filter table's ID column, which backs the EXISTS
            // lookup on g.Goods_No in GetResultData.
            string index = string.Format(@"CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]",dtGoodsTable);
            da.ExecuteNonQuery(index);
            #endregion

            //出品项目
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }

        /// <summary>
        /// 查询报表的数据
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                // da is null only when InitData failed before creating it, so the null check keeps
                // Close from being called on nothing.
                if (da != null) da.Close();
            }
        }

        /// <summary>
        /// 查询报表的数据
        /// </summary>
        /// <returns></returns>
        private DataSet pssOpenData()
        {
            // A fresh builder on each call, so text left from an earlier run cannot leak into this
            // statement.
            sb = new StringBuilder();
            DataSet ds = GetResultData();
            ds.AcceptChanges();

            return ds;
        }

        /// <summary>
        /// 查询的数据
        /// </summary>
        /// <returns></returns>
        private DataSet GetResultData()
        {
            #region 报表临时表
            string rptTable = Generic.GetTmpTableName();
            string output = outItemHelper.OutItem;
            // The #条形码# placeholder in the output list is expanded to the size and barcode columns
            // of the BarCode join.
            if (outItemHelper.OutItem.Contains("#条形码#"))
            {
                output = output.Replace("#条形码#", " bc.Size 尺码,bc.BarCode 条形码 ");
            }
             sb.Length = 0;
             sb.AppendLine("select " + output);
             sb.AppendLine("INTO " + rptTable);
             sb.AppendLine("from Goods g ");
             sb.AppendLine("inner join vGoodsColorLong vgc on vgc.Goods_No=g.Goods_No ");
             sb.AppendLine("LEFT JOIN BarCode bc ON vgc.Goods_no = bc.Goods_no AND vgc.colorID = bc.ColorID AND vgc.long= bc.Long");
             sb.AppendLine("LEFT JOIN DictSize ds on ds.Size=bc.Size AND ds.Size_Class=g.Size_class");
             sb.AppendLine("LEFT JOIN DictSizeType dst on g.SizeTypeID=dst.SizeTypeID AND ds.FieldName=dst.FieldName ");
             // The Supply join is added only when the output text names the supplier short-name
             // column.
             if (output.Contains("货品供应商简称"))
             {
                 sb.AppendLine("left join Supply s on s.Supply_No=g.Supply_No");                 
             }
            // where 1=1 lets every later condition begin with and, whether or not any date filter
            // is present.
            sb.AppendLine("where 1=1");
            #endregion

            #region 其他查询条件
            // The date bounds are sent as string parameters. They are collected here and attached
            // to the command at the end.
            List<IDataParameter> lstPs = new List<IDataParameter>();
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataRow[] ors = null;
                // Only the first datebegin row and the first dateend row are used. A missing row
                // leaves that side of the range open.
                ors = _DsCondition.Tables["OtherFilter"].Select("ID = 'datebegin'");
                if (ors.Length != 0)
                {
                    sb.AppendLine(" and g.Input_Date >=@DateBegin \n");
                    IDataParameter pDateBegin = da.AddParameter("@DateBegin", DataAccess.DataType.String);
                    pDateBegin.Value = ors[0]["Data"].ToString();
                    lstPs.Add(pDateBegin);
                }
                ors = null;
                ors = _DsCondition.Tables["OtherFilter"].Select("ID = 'dateend'");
                if (ors.Length != 0)
                {
                    sb.AppendLine(" and g.Input_Date <=@DateEnd \n");
                    IDataParameter pDateEnd = da.AddParameter("@DateEnd", DataAccess.DataType.String);
                    pDateEnd.Value = ors[0]["Data"].ToString();
                    lstPs.Add(pDateEnd);
                }
            }
            // Always applied, so only goods whose number appears in the filter table built by
            // InitData reach the report.
            sb.AppendFormat("and Exists(select 1 from {0} where ID=g.Goods_No) \n", dtGoodsTable);
            
            //加入出品的分组项目
            sb.AppendLine(outItemHelper.GroupItem);

            // This test looks for 条形码 without the # marks, so bc.Size and bc.BarCode are appended
            // to the GROUP BY list whenever a barcode column is output. The leading comma expects
            // GroupItem to end in a column list.
            if(outItemHelper.OutItem.Contains("条形码"))
            {
                sb.AppendLine(",bc.Size,bc.BarCode");
            }

            sb.AppendLine(outItemHelper.OrderItem);
            //插入临时表
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = lstPs.ToArray();
            da.ExecuteNonQuery(cs);
            #endregion

            DataSet dsReturn;

            // Copies the filled temp table into a DataSet. Its first table is then renamed
            // ReportData for the caller.
            dsReturn = Generic.BuildPageDataTable(da, rptTable);

            //设置数据集名称
            dsReturn.Tables[0].TableName = "ReportData";

            return dsReturn;
        }

    }
}
