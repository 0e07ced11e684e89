/*
 * Builds and runs one query over the LogData table for a log report. The caller sets DsCondition
 * and then calls Calculate. InitData opens a manually managed connection. It copies values from
 * the OtherFilter table into the filter fields and turns any non-empty list filter into a table
 * name through DataTableToSqlTmpTable. GetResult uses those fields to assemble the SELECT: it adds
 * a join for each list table and a condition for each field that is not at its default.
 * pssOpenData closes the connection after the query returns. The fields and the open connection
 * link the steps, so Calculate's order of InitData then pssOpenData must be kept.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptLogData
    {
        /// <summary>
        /// Condition package from the caller. InitData reads its OtherFilter, ModuleFilter,
        /// ActionFilter, SourceFilter and LocationFilter tables, and each of these tables is
        /// optional.
        /// </summary>
        private DataSet _DsCondition;
        /// <summary>
        /// Kept for the life of the instance; GetResult empties it with Length = 0 before it builds
        /// each query.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Sentinel defaults. GetResult adds a LogTime bound only when the value differs from
        /// MinValue or MaxValue, so a missing dateBegin or dateEnd row leaves that side of the
        /// range open.
        /// </summary>
        private DateTime beginDate = DateTime.MinValue;
        private DateTime endDate = DateTime.MaxValue;
        /// <summary>
        /// Each string filter stays "" unless OtherFilter has a row with the matching ID. GetResult
        /// adds no condition for a "" value.
        /// </summary>
        private string pcID = "";
        private string pcName = "";
        private string IP = "";
        private string logTypeID = "";
        private string source = "";
        private string location = "";
        private string module = "";
        private string action = "";
        private string User = "";
        private string billNo = "";
        private string message = "";

        /// <summary>
        /// Table names produced from the list filters; null means GetResult adds no join. A name is
        /// only produced when the matching single-value field (module, action, location or source)
        /// is empty, so a typed value takes precedence over a list.
        /// </summary>
        private string tbModuleFilter = null;
        private string tbActionFilter = null;
        private string tbLocationFilter = null;
        private string tbSourceFilter = null;

        /// <summary>
        /// Created in InitData with ManualConnection set, so the connection stays open from
        /// InitData through GetResult until pssOpenData closes it.
        /// </summary>
        private DataAccess da;

        private string _UserNo;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// The connection is opened first because DataTableToSqlTmpTable below runs on it. Each
        /// lookup selects rows whose ID equals a fixed key and uses only the first row's Data. For
        /// example, a row with ID 'IP' and Data '10.0' sets IP to "10.0".
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();

            // When OtherFilter is absent this whole block is skipped, and every field keeps its
            // default.
            if (_DsCondition.Tables.Contains("OtherFilter")){
                DataTable tbSrc = _DsCondition.Tables["OtherFilter"];
                DataRow[] rows = tbSrc.Select("ID = 'dateBegin'");
                if (rows.Length != 0){
                    // Convert.ToDateTime throws on a value it cannot read as a date, so a
                    // malformed dateBegin or dateEnd stops Calculate before any query runs.
                    beginDate = Convert.ToDateTime(rows[0]["Data"]);
                }
                rows = tbSrc.Select("ID = 'dateEnd'");
                if (rows.Length != 0){
                    endDate = Convert.ToDateTime(rows[0]["Data"]);
                }
                rows = tbSrc.Select("ID = 'PCID'");
                if (rows.Length != 0){
                    pcID = rows[0]["Data"].ToString();
                }
                rows = tbSrc.Select("ID = 'PCName'");
                if (rows.Length != 0){
                    pcName = rows[0]["Data"].ToString();
                }
                rows = tbSrc.Select("ID = 'IP'");
                if (rows.Length != 0){
                    IP = rows[0]["Data"].ToString();
                }
                rows = tbSrc.Select("ID = 'Location'");
                if (rows.Length != 0){
                    location = rows[0]["Data"].ToString();
                }
                rows = tbSrc.Select("ID = 'LogTypeID'");
                if (rows.Length != 0){
                    logTypeID = rows[0]["Data"].ToString();
                }
                rows = tbSrc.Select("ID = 'Source'");
                if (rows.Length != 0){
                    source = rows[0]["Data"].ToString();
                }
                rows = tbSrc.Select("ID = 'User'");
                if (rows.Length != 0){
                    User = rows[0]["Data"].ToString();
                }
                rows = tbSrc.Select("ID = 'BillNo'");
                if (rows.Length != 0){
                    billNo = rows[0]["Data"].ToString();
                }
                rows = tbSrc.Select("ID = 'Message'");
                if (rows.Length != 0){
                    message = rows[0]["Data"].ToString();
                }
                rows = tbSrc.Select("ID = 'Action'");
                if (rows.Length != 0){
                    action = rows[0]["Data"].ToString();
                }
                rows = tbSrc.Select("ID = 'Module'");
                if (rows.Length != 0){
                    module = rows[0]["Data"].ToString();
                }
            }

            // A non-empty Module value read above skips the list, and tbModuleFilter keeps
            // whatever it held (null on a fresh instance). An empty list table also leaves it
            // null, so the query gets no join instead of a join that would match nothing.
            if (_DsCondition.Tables.Contains("ModuleFilter")){
                if (module == ""){
                    tbModuleFilter = null;
                    if (_DsCondition.Tables["ModuleFilter"].Rows.Count != 0)
                        tbModuleFilter = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["ModuleFilter"]);
                }
            }

            // Same rule as the module list: a typed Action value wins over the ActionFilter list.
            if (_DsCondition.Tables.Contains("ActionFilter")){
                if (action == ""){
                    tbActionFilter = null;
                    if (_DsCondition.Tables["ActionFilter"].Rows.Count != 0)
                        tbActionFilter = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["ActionFilter"]);
                }
            }

            // Same rule for Source and SourceFilter.
            if (_DsCondition.Tables.Contains("SourceFilter")){
                if (source == ""){
                    tbSourceFilter = null;
                    if (_DsCondition.Tables["SourceFilter"].Rows.Count != 0)
                        tbSourceFilter = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["SourceFilter"]);
                }
            }

            // Same rule for Location and LocationFilter.
            if (_DsCondition.Tables.Contains("LocationFilter")){
                if (location == ""){
                    tbLocationFilter = null;
                    if (_DsCondition.Tables["LocationFilter"].Rows.Count != 0)
                        tbLocationFilter = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["LocationFilter"]);
                }
            }
        }

        //获取一个整套的查询语句
        public DataSet Calculate()
        {
            // InitData must run first, because it opens da and fills the fields and table names
            // that GetResult reads.
            InitData();

            return pssOpenData();
        }

        /// <summary>
        /// Runs the query, then closes the connection and turns ManualConnection off. AcceptChanges
        /// marks every returned row as unchanged, so the DataSet reports no pending edits.
        /// </summary>
        private DataSet pssOpenData()
        {
            DataSet myDs = GetResult();
            da.Close();
            da.ManualConnection = false;
            myDs.AcceptChanges();
            return myDs;
        }

        private DataSet GetResult()
        {
            sb.Length = 0;
            // The column aliases are Chinese display headings. CONVERT style 120 renders LogTime
            // as yyyy-mm-dd hh:mi:ss text.
            sb.AppendLine(" SELECT CONVERT(Varchar(20), LogTime,120) AS 日志时间, L.PcID AS 计算机编号,L.PcName AS 计算机名称,L.IP,L.Location AS 区域 ");
            sb.AppendLine(" , CAST(LogType AS VARCHAR(10)) AS 日志类型,L.Source AS 日志来源, L.UserNo AS 用户编号 ");
            sb.AppendLine(" ,r.UserName AS 用户名称, L.Module AS 模块名称, L.[Action] AS 操作,L.BillNo AS 单号,L.Message AS 消息 ");
            sb.AppendLine("  FROM LogData  L ");
            // These are inner joins, so a log row whose UserNo has no [Right] entry, or whose
            // LogTypeID has no DictLogType entry, is left out of the report.
            sb.AppendLine(" INNER JOIN [Right] r on r.UserNo= L.UserNo ");
            sb.AppendLine(" INNER JOIN DictLogType dict on dict.ID= L.LogTypeID ");
            // Each list filter becomes an inner join, so only rows whose value appears in that
            // table survive. AppendFormat adds no line break, so each following fragment depends
            // on its own leading spaces to stay separate.
            if (tbModuleFilter != null)
            {
                sb.AppendFormat("         INNER JOIN {0} m on m.Module=L.Module", tbModuleFilter);
            }
            if (tbActionFilter != null)
            {
                sb.AppendFormat("         INNER JOIN {0} b on b.[Action]=L.[Action]", tbActionFilter);
            }
            if (tbLocationFilter != null)
            {
                sb.AppendFormat("         INNER JOIN {0} c on c.Location=L.Location", tbLocationFilter);
            }
            if (tbSourceFilter != null)
            {
                sb.AppendFormat("         INNER JOIN {0} d on d.Source=L.Source", tbSourceFilter);
            }
            // WHERE 1 = 1 lets every optional condition below start with AND, whichever of them
            // are present.
            sb.AppendLine("  WHERE 1 = 1  ");

            // The bound is written with DateTime.ToString(), so its text follows the current
            // culture's default date format.
            if (beginDate != DateTime.MinValue) { sb.AppendLine(" AND L.LogTime >= '" + beginDate.ToString() + "'"); }
            if (endDate != DateTime.MaxValue) { sb.AppendLine(" AND L.LogTime <= '" + endDate.ToString() + "'"); }
            // Text filters are substring matches. Quotes are doubled so a value such as O'Neil
            // stays inside the literal, and % wraps both sides of the value. For example, pcID
            // "PC1" gives L.PcID like '%PC1%', which also matches PC10.
            if (pcID != "") { sb.AppendLine(" AND L.PcID like '%" + pcID.Replace("'", "''") + "%'"); }
            if (pcName != "") { sb.AppendLine(" AND L.PcName like '%" + pcName.Replace("'", "''") + "%'"); }
            if (IP != "") { sb.AppendLine(" AND L.IP like '%" + IP.Replace("'", "''") + "%'"); }
            if (location != "") { sb.AppendLine(" AND L.Location like '%" + location.Replace("'", "''") + "%'"); }
            // LogTypeID is matched with LIKE as well, so "1" also matches IDs such as 10 or 21.
            if (logTypeID != "") { sb.AppendLine(" AND L.LogTypeID like '%" + logTypeID.Replace("'", "''") + "%'"); }
            if (source != "") { sb.AppendLine(" AND L.Source like '%" + source.Replace("'", "''") + "%'"); }
            // User is the only exact match, and it accepts either the user number or the user name
            // from [Right].
            if (User != "") { sb.AppendLine("     AND (L.UserNo = '" + User.Replace("'", "''") + "' or r.UserName = '" + User.Replace("'", "''") + "')"); }
            if (billNo != "") { sb.AppendLine("     AND L.BillNo like '%" + billNo.Replace("'", "''") + "%'"); }
            if (message != "") { sb.AppendLine("     AND L.Message like '%" + message.Replace("'", "''") + "%'"); }
            if (action != "") { sb.AppendLine("     AND L.[Action] like '%" + action.Replace("'", "''") + "%'"); }
            if (module != "") { sb.AppendLine("     AND L.Module like '%" + module.Replace("'", "''") + "%'"); }
            // Newest entries come first.
            sb.AppendLine(" ORDER BY L.LogTime DESC");

            return da.ExecuteQueryDataSet(sb.ToString());
        }
    }
}
