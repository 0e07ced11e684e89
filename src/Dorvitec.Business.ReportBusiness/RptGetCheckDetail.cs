/*
 * Returns the line items of one sale identified by a checkid value, plus a size-class table for
 * the goods in that sale. Calculate runs InitData, which opens the connection and reads checkid
 * from the OtherFilter rows. It then runs GetResult and closes the connection in every case.
 * GetResult's first query fills a table named ReportData that includes size columns S1 to Sn. A
 * second step puts the sale's goods numbers in a temporary table and gets the matching size table
 * from Generic.GetSizeTable. It then adds a copy named SizeClass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 销售详情单
    /// </summary>
    public class RptGetCheckDetail
    {
        /// <summary>
        /// Stays empty when no checkid row is supplied, and the queries then filter on an empty
        /// check ID.
        /// </summary>
        private string checkID = string.Empty;

        private DataSet _DsCondition;
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        private DataAccess da;

        public DataSet Calculate()
        {
            DataSet dsResult = null;

            try
            {
                InitData();

                dsResult = GetResult();
            }
            finally
            {
                if (da != null) da.Close();
            }

            return dsResult;
        }

        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            if (_DsCondition != null)
            {
                if (_DsCondition.Tables.Contains("OtherFilter"))
                {
                    foreach (DataRow dr in _DsCondition.Tables["OtherFilter"].Rows)
                    {
                        // IDs are trimmed and lower-cased before matching, so "CheckID" and "
                        // checkid " both match; if several rows match, the last one wins.
                        switch (dr["ID"].ToString().Trim().ToLower())
                        {
                            case "checkid":
                                this.checkID = dr["Data"].ToString().Trim();
                                break;
                        }
                    }

                }
            }
        }

        private DataSet GetResult()
        {

            DataSet dsResult;

            StringBuilder sb = new StringBuilder();

            //尺码范围
            int intSizeCount = Generic.GetMaxSizeCount();
            string strSizeField = string.Empty;
            //返回尺码字段
            for (int i = 1; i <= intSizeCount; i++)
            {
                // Builds one extra column per size, for example a count of 3 gives ",S1,S2,S3"; a
                // count of 0 adds no size columns.
                strSizeField += string.Format(",S{0}", i.ToString());
            }

            // Doubles each single quote so the check ID stays inside the quoted SQL literal below.
            string safeCheckID = this.checkID.Replace("'", "''");

            sb.Clear();
            sb.AppendLine("SELECT B.Status AS 销售状态, B.Goods_No AS 货号, C.ColorID AS 颜色编号, D.Color AS 颜色说明");
            sb.AppendLine("      ,G.Size_Class AS [__SizeClass__]" + strSizeField + ",B.Quantity AS 数量, G.UnitPrice AS 吊牌价, B.DiscountPrice AS 折扣价, B.Discount AS 折扣, BM.Name AS 营业员");
            sb.AppendLine("FROM [vn_Check] A ");
            sb.AppendLine("INNER JOIN [vn_CheckGoods] B ON A.CheckID = B.CheckID ");
            sb.AppendLine("INNER JOIN [vn_CheckDetail] C ON B.CheckGoodsID = C.CheckGoodsID ");
            sb.AppendLine("INNER JOIN vGoodsColor D ON B.Goods_No = D.Goods_No AND C.ColorID = D.ColorID ");
            sb.AppendLine("INNER JOIN Goods G ON B.Goods_No = G.Goods_No");
            sb.AppendLine("LEFT JOIN BuisnessMan BM ON B.BusiManID = BM.BuisnessManID ");
            sb.AppendFormat("WHERE A.CheckID = '{0}' ", safeCheckID);
            // Ends the WHERE line, since AppendFormat does not add a line break.
            sb.AppendLine("");

            dsResult = da.ExecuteQueryDataSet(sb.ToString());
            // The first result table is renamed so that callers can find it as ReportData.
            dsResult.Tables[0].TableName = "ReportData";


            //尺码表 DataTable
            string tempFilterTbName = Generic.GetTmpTableName();
            sb.Clear();
            sb.AppendLine("SELECT Goods_No AS ID ");
            // Builds a temporary table of the sale's goods numbers, in the ID column, that
            // Generic.GetSizeTable reads.
            sb.AppendLine("INTO " + tempFilterTbName);
            sb.AppendLine("FROM vn_CheckGoods A ");
            sb.AppendFormat("WHERE A.CheckID = '{0}'", safeCheckID);

            da.ExecuteNonQuery(sb.ToString());

            DataTable tableSizeClass = Generic.GetSizeTable(da, tempFilterTbName);
            // A DataTable can belong to only one DataSet, so the size table is detached from any
            // DataSet it came in before it is renamed.
            if (tableSizeClass.DataSet != null)
                tableSizeClass.DataSet.Tables.Remove(tableSizeClass);
            tableSizeClass.TableName = "SizeClass";

            // A copy of the size table, named SizeClass, is added next to ReportData as the second
            // table.
            dsResult.Tables.Add(tableSizeClass.Copy());
            
            return dsResult;
        }
    }
}
