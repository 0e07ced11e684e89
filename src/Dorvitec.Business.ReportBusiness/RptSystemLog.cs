/*
 * Produces a system log report from the SysLog table. Calculate runs InitData, which opens the
 * connection and copies filter values into fields. pssOpenData then runs the query from GetResult
 * and closes the connection. InitData takes the first OtherFilter row for each known key, and
 * GetResult turns each field that differs from its default into a parameterized WHERE clause.
 * DsCondition must be set before Calculate, and rows come back newest first.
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
    public class RptSystemLog
    {
        StringBuilder sb = new StringBuilder();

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
        /// Defaults to an early date rather than empty text, so GetResult adds the LogTime lower
        /// bound unless a dateBegin row supplies empty text. endDate uses DateTime.MaxValue as its
        /// unset marker.
        /// </summary>
        string beginDate = "1900-1-1";//默认最小日期
        //如果没有输入结束日期，那么默认是最大日期
        DateTime endDate = DateTime.MaxValue;

        /// <summary>
        /// Empty text means no filter for each of these four fields. InitData fills a field only
        /// when the matching OtherFilter row exists.
        /// </summary>
        string ClientHost = "";
        string User = "";
        string Action = "";
        string ModuleName = "";

        DataAccess da;

        /// <summary>
        /// 初始化数据，包括用到的DA对象、过滤条件
        /// </summary>
        private void InitData()
        {
            // The connection is opened once here and stays open until pssOpenData closes it after
            // the query.
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            #region 过滤条件
            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtFilter = _DsCondition.Tables["OtherFilter"];
                DataRow[] drs;

                // Select returns every row with the key, but only the first is used, so a repeated
                // key keeps its first value.
                drs = dtFilter.Select("ID = 'ClientHost'");
                if (drs.Length != 0)
                {
                    ClientHost = drs[0]["Data"].ToString();
                }
                drs = dtFilter.Select("ID = 'UserNo'");
                if (drs.Length != 0)
                {
                    User = drs[0]["Data"].ToString();
                }
                drs = dtFilter.Select("ID = 'Action'");
                if (drs.Length != 0)
                {
                    Action = drs[0]["Data"].ToString();
                }
                drs = dtFilter.Select("ID = 'ModuleName'");
                if (drs.Length != 0)
                {
                    ModuleName = drs[0]["Data"].ToString();
                }
                #region 获取动态条件
                drs = dtFilter.Select("ID = 'dateBegin'");
                if (drs.Length != 0)
                {
                    // Kept as text and passed unconverted as the value of the @BeginDate
                    // parameter.
                    beginDate = drs[0]["Data"].ToString();
                }

                drs = dtFilter.Select("ID = 'dateEnd'");
                if (drs.Length != 0)
                {
                    // Convert.ToDateTime throws when Data cannot be read as a date, which stops
                    // the report before any query runs.
                    endDate = Convert.ToDateTime(drs[0]["Data"]);
                }
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// 调用这个方面直接返回结果集
        /// </summary>
        /// <returns>显示结果</returns>
        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// 数据处理入口
        /// </summary>
        /// <returns>显示结果</returns>
        private DataSet pssOpenData()
        {

            // The query must run before the connection is closed, because GetResult uses da.
            DataSet ds = GetResult();
            //关闭连接
            da.Close();
            da.ManualConnection = false;
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// 查询系统日志，得到数据
        /// </summary>
        /// <returns></returns>
        private DataSet GetResult()
        {
            List<IDataParameter> lstPs = new List<IDataParameter>();

            sb.Length = 0;
            // CONVERT style 120 renders LogTime as yyyy-mm-dd hh:mi:ss, which is 19 characters and
            // fits in Varchar(20).
            sb.AppendLine(" SELECT CONVERT(Varchar(20), LogTime, 120) AS 登录时间, ClientHost AS 客户机名, UserNo AS 用户编号");
            sb.AppendLine(" , ModuleName AS 模块名称, [Action] AS 操作, Remark AS 备注");
            sb.AppendLine("  FROM SysLog ");
            // WHERE 1 = 1 lets every optional condition below start with AND, whichever of them
            // are added.
            sb.AppendLine("  WHERE 1 = 1  ");
            if (beginDate != "")
            {
                sb.AppendLine(" AND LogTime >= @BeginDate");
                IDataParameter ParameterBeginDate = da.AddParameter("@BeginDate", DataAccess.DataType.DateTime);
                ParameterBeginDate.Value = beginDate;
                lstPs.Add(ParameterBeginDate);
            }
            // MaxValue is the unset marker, so the upper bound is added only when a dateEnd row
            // was read.
            if (endDate != DateTime.MaxValue)
            {
                sb.AppendLine(" AND LogTime <= @EndDate");
                IDataParameter ParameterEndDate = da.AddParameter("@EndDate", DataAccess.DataType.DateTime);
                ParameterEndDate.Value = endDate;
                lstPs.Add(ParameterEndDate);
            }

            if (ClientHost != "")
            {
                // ClientHost, Action and ModuleName match as substrings through the surrounding %
                // signs, while UserNo must match exactly.
                sb.AppendLine(" AND ClientHost like @ClientHost");
                IDataParameter ParameterClientHost = da.AddParameter("@ClientHost", DataAccess.DataType.VarChar);
                ParameterClientHost.Value = "%" + ClientHost + "%";
                lstPs.Add(ParameterClientHost);
            }
            if (User != "")
            {
                sb.AppendLine("     AND UserNo = @User");
                IDataParameter ParameterUser = da.AddParameter("@User", DataAccess.DataType.VarChar);
                ParameterUser.Value = User;
                lstPs.Add(ParameterUser);
            }
            if (Action != "")
            {
                sb.AppendLine("     AND [Action] like @Action");
                IDataParameter ParameterAction = da.AddParameter("@Action", DataAccess.DataType.VarChar);
                ParameterAction.Value = "%" + Action + "%";
                lstPs.Add(ParameterAction);
            }
            if (ModuleName != "")
            {
                sb.AppendLine("     AND ModuleName like @ModuleName");
                IDataParameter ParameterModuleName = da.AddParameter("@ModuleName", DataAccess.DataType.VarChar);
                ParameterModuleName.Value = "%" + ModuleName + "%";
                lstPs.Add(ParameterModuleName);
            }
            // Newest entries come first, and entries with the same LogTime are ordered by client
            // host.
            sb.AppendLine(" ORDER BY LogTime DESC, ClientHost");

            DataAccess.CommandStruct cs;
            cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            return da.ExecuteQueryDataSet(cs);
        }
    }
}
