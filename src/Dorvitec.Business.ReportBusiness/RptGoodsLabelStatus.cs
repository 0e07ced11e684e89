/*
 * Builds a goods-label status report. Calculate first runs InitData, which opens a connection and
 * prepares a goods permission table for the user. pssOpenData then runs the single query built by
 * GetResult and closes the connection. The permission table name is kept in tbGoodsFilter and
 * spliced into the SQL. Optional date and bill filters from the condition's OtherFilter table
 * become parameters, collected by GetOtherFilterString. DsCondition and UserNo must be set before
 * Calculate, because InitData reads both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptGoodsLabelStatus
    {
        /// <summary>
        /// Shared SQL buffer. GetResult clears it by setting Length to 0, while
        /// GetOtherFilterString uses its own local builder, so the two texts never mix.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Filter input. InitData and GetOtherFilterString look up the GoodsFilter and OtherFilter
        /// tables in it by name.
        /// </summary>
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

        /// <summary>
        /// Name of the table returned by Generic.GetGoodsFilterByRight. GetResult keeps only labels
        /// whose Goods_No appears in its ID column.
        /// </summary>
        string tbGoodsFilter = "";

        DataAccess da;

        int intSizeCount = 0;

        /// <summary>
        /// 初始化数据，包括用到的DA对象、货品过滤条件
        /// </summary>
        private void InitData()
        {
            // The connection is opened once here and stays open across the filter-table, index and
            // report statements until pssOpenData closes it.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            #region 货品信息
            //条件附带的货品过滤表
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                // With a GoodsFilter table, the user's own goods selection is passed in. Without
                // one, null is passed instead.
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            //如果条件里面没有特定选择的货品编号,那么就生成所有有权限的货品编号
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table on ID, the column that the EXISTS test in GetResult probes
            // for every label row.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            #endregion
        }

        /// <summary>
        /// 调用这个方面直接返回结果集
        /// </summary>
        /// <returns>显示结果</returns>
        public DataSet Calculate()
        {
            // InitData must run first, because it creates da and the filter table that pssOpenData
            // and GetResult depend on.
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 数据处理入口
        /// </summary>
        /// <returns>显示结果</returns>
        private DataSet pssOpenData()
        {
            DataSet ds = GetResult();
            //关闭连接
            da.Close();
            da.ManualConnection = false;
            // AcceptChanges marks every loaded row as Unchanged before the DataSet goes back to
            // the caller.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 得到结果
        /// </summary>
        /// <returns></returns>
        private DataSet GetResult()
        {
            
            List<IDataParameter> lstPs = new List<IDataParameter>();
            
            #region 其他过滤条件

            // Built before the main SELECT because its clauses and the parameters it adds to lstPs
            // belong to the same command.
            string otherFilterString = GetOtherFilterString(ref lstPs);

            #endregion

            sb.Length = 0;
            sb.AppendFormat(" Select a.LabelNo AS 标签,b.Status AS 状态,a.Input_Date AS 生成日期, a.Goods_No AS 货号, G.Goods_Name AS 货品名称 \n");
            sb.AppendFormat(" ,a.ColorID AS 颜色编号, vgc.Color AS 颜色说明, a.Long AS 内长, a.Size AS 尺码 ,a.Supply_No AS 供应商编号,S.Supply_Abv AS 供应商简称\n");
            sb.AppendFormat(" ,a.Warehouse_No AS 仓库编号,W.Warehouse_Na AS 仓库名称,a.Customer_ID AS 店铺编号,C.Abbrev AS 店铺简称  \n");
            sb.AppendFormat(" from GoodsLabel a  \n");
            // Inner joins drop labels with no matching status, goods or goods-color row. The left
            // joins below keep labels that lack supplier, warehouse, customer or bill data.
            sb.AppendFormat(" INNER JOIN DictGoodsLabelExStatus b ON a.LabelStatus=b.ID  \n");
            sb.AppendFormat(" INNER JOIN Goods G on G.Goods_No=a.Goods_No \n");
            sb.AppendFormat(" INNER JOIN vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID    \n");
            sb.AppendFormat(" Left JOIN Supply S ON a.Supply_No=S.Supply_No  \n");
            sb.AppendFormat(" Left JOIN Warehouse W on W.Warehouse_No=a.Warehouse_No \n");
            sb.AppendFormat(" Left JOIN Customer C ON a.Customer_ID=C.Customer_ID   \n");
            // GoodsLabelBill is joined only so the AccBillNo and AccBillType filters can test it.
            // A label with several bill rows would repeat, and the GROUP BY over every selected
            // column folds those repeats back into one row.
            sb.AppendFormat(" Left JOIN GoodsLabelBill GB ON a.LabelNo=GB.LabelNo   \n");
            sb.AppendFormat(" where 1=1 \n");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Goods_No) \n", tbGoodsFilter);
            sb.AppendFormat("{0} \n", otherFilterString);
            sb.AppendFormat(" Group by a.LabelNo,b.Status,a.Input_Date,a.Goods_No, G.Goods_Name,a.ColorID, vgc.Color   \n");
            sb.AppendFormat(" , a.Long , a.Size ,a.Supply_No,S.Supply_Abv,a.Warehouse_No ,W.Warehouse_Na,a.Customer_ID,C.Abbrev    \n");

            DataAccess.CommandStruct cs;
            cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            return da.ExecuteQueryDataSet(cs);
        }

        #region 其他过滤条件 private string GetOtherFilterString()
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {

            // With no OtherFilter table there is no extra condition, and lstPs stays empty.
            if (!_DsCondition.Tables.Contains("OtherFilter")) return "";
            StringBuilder sb = new StringBuilder();
            DataTable dtFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dtFilter.Rows)
            {
                // Each row holds a filter key in ID and its value in Data. Rows whose keys differ
                // from the four cases below add nothing.
                string drData = dr["Data"].ToString();
                switch (dr["ID"].ToString())
                {
                    case "InputDateBegin":
                        sb.AppendLine("     AND a.Input_Date >= @InputDateBegin");
                        IDataParameter ParameterInputDateBegin = da.AddParameter("@InputDateBegin", DataAccess.DataType.DateTime);
                        // DateTime.Parse throws FormatException when Data is not a date, which
                        // aborts the whole report.
                        ParameterInputDateBegin.Value = DateTime.Parse(drData);
                        lstPs.Add(ParameterInputDateBegin);
                        break;
                    case "InputDateEnd":
                        sb.AppendLine("     AND a.Input_Date <= @InputDateEnd");
                        IDataParameter ParameterInputDateEnd = da.AddParameter("@InputDateEnd", DataAccess.DataType.DateTime);
                        ParameterInputDateEnd.Value = DateTime.Parse(drData);
                        lstPs.Add(ParameterInputDateEnd);
                        break;
                    case "AccBillNo":
                        sb.AppendLine("     AND GB.AccBillNo LIKE @AccBillNo");
                        IDataParameter ParameterAccBillNo = da.AddParameter("@AccBillNo", DataAccess.DataType.VarChar);
                        // Wrapping the value in % makes LIKE match it anywhere in the field. For
                        // example, Data 123 matches any AccBillNo containing 123.
                        ParameterAccBillNo.Value = "%" + drData + "%";
                        lstPs.Add(ParameterAccBillNo);
                        break;
                    case "AccBillType":
                        sb.AppendLine("     AND GB.AccBillType LIKE @AccBillType");
                        IDataParameter ParameterAccBillType = da.AddParameter("@AccBillType", DataAccess.DataType.VarChar);
                        ParameterAccBillType.Value = "%" + drData + "%";
                        lstPs.Add(ParameterAccBillType);
                        break;
                }
            }
            return sb.ToString();
        }
        #endregion
    }
}
