using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using SqlServer.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReportBusiness.Tests
{
    /// <summary>
    /// 测试的共用部分:拼条件 DataSet,像 ReportHost 一样运行报表,读替代品收到的 T-SQL
    /// </summary>
    public class ReportRun
    {
        /// <summary>
        /// Tables accumulate across builder calls, so two OutItem calls append two rows to the same
        /// OutItem table.
        /// </summary>
        private readonly DataSet _Conditions = new DataSet("Conditions");

        /// <summary>
        /// 如宿主启动时一样注册数据提供程序
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterProviders()
        {
            // As a module initializer, this runs once when the test assembly loads, before any
            // test.
            ReportHost.Program.RegisterProviders();
        }

        public DataSet Conditions
        {
            get { return _Conditions; }
        }

        /// <summary>
        /// 输出项:FieldName AS [FieldCaption],isGroup 则进 GROUP BY / ORDER BY
        /// </summary>
        public ReportRun OutItem(string fieldName, string fieldCaption, bool isGroup)
        {
            return OutItem(fieldName, fieldCaption, isGroup, true);
        }

        /// <summary>
        /// 输出项;isAllowAs 为 false 时不加 AS,如报表自行替换的 #尺码#、#数量# 等占位项
        /// </summary>
        public ReportRun OutItem(string fieldName, string fieldCaption, bool isGroup, bool isAllowAs)
        {
            DataTable dt = Table("OutItem", "ParentID", "FieldName", "FieldCaption", "IsAllowAs", "IsGroup");
            // The flags are stored as the strings "true" and "false", and ParentID is always "1".
            dt.Rows.Add("1", fieldName, fieldCaption, isAllowAs ? "true" : "false", isGroup ? "true" : "false");
            return this;
        }

        /// <summary>
        /// 占位输出项(#尺码#、#数量# ...):不加 AS,不分组,由报表自行替换
        /// </summary>
        public ReportRun Placeholders(params string[] fieldNames)
        {
            // For example, "#尺码#" gets the caption "尺码", because Trim removes '#' only from the
            // two ends.
            foreach (string fieldName in fieldNames) OutItem(fieldName, fieldName.Trim('#'), false, false);
            return this;
        }

        /// <summary>
        /// 过滤表(GoodsFilter、CustomerFilter...),一列,每个值一行
        /// </summary>
        public ReportRun Filter(string tableName, params string[] ids)
        {
            DataTable dt = Table(tableName, "ID");
            foreach (string id in ids) dt.Rows.Add(id);
            return this;
        }

        /// <summary>
        /// OtherFilter 的一项:ID、Data
        /// </summary>
        public ReportRun Other(string id, object data)
        {
            // Data is converted with the invariant culture, so 1.5 is stored as "1.5" whatever the
            // machine culture.
            Table("OtherFilter", "ID", "Data").Rows.Add(id, Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture));
            return this;
        }

        /// <summary>
        /// OtherFilter 的多项:ID、Data 成对
        /// </summary>
        public ReportRun Others(params string[] idData)
        {
            // Values are read in pairs. An odd-length array throws IndexOutOfRangeException on the
            // last pair.
            for (int i = 0; i < idData.Length; i += 2) Other(idData[i], idData[i + 1]);
            return this;
        }

        /// <summary>
        /// 取(没有则建)一个全为字符串列的条件表
        /// </summary>
        public DataTable Table(string tableName, params string[] columns)
        {
            // The columns argument is used only when the table is first created. Later calls
            // return the existing table unchanged, even if they pass other column names.
            if (!_Conditions.Tables.Contains(tableName))
            {
                DataTable dt = _Conditions.Tables.Add(tableName);
                foreach (string column in columns) dt.Columns.Add(column, typeof(string));
            }
            return _Conditions.Tables[tableName];
        }

        /// <summary>
        /// 经 ReportHost 运行报表的 Calculate() 或指名的方法;先清空替代品的记录
        /// </summary>
        public object Run(string reportClass, string methodName = "Calculate", params string[] args)
        {
            // Clearing first means Received afterwards holds only this run's commands.
            StandInServer.Clear();
            return ReportHost.Program.Run(reportClass, _Conditions, "9001", methodName, args);
        }

        public DataSet Calculate(string reportClass)
        {
            // The cast throws InvalidCastException if the called method returns anything other
            // than a DataSet.
            return (DataSet)Run(reportClass);
        }

        /// <summary>
        /// 替代品收到的全部批与过程调用(含参数值)
        /// </summary>
        public static string Received()
        {
            StringBuilder sb = new StringBuilder();
            foreach (ReceivedCommand command in StandInServer.Snapshot())
            {
                sb.AppendLine(command.CommandText);
                // Each command's parameters follow its text in their stored order, one "name =
                // value" line each.
                foreach (KeyValuePair<string, object> parameter in command.Parameters)
                    sb.AppendLine(parameter.Key + " = " + Convert.ToString(parameter.Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// T-SQL 含每一段
        /// </summary>
        public static void Has(string sql, params string[] parts)
        {
            // Stops at the first part not found in the SQL, so the failure names that part.
            foreach (string part in parts) Assert.Contains(part, sql);
        }

        /// <summary>
        /// 结果表的列名
        /// </summary>
        public static string[] Columns(DataTable dt)
        {
            List<string> names = new List<string>();
            // The names keep the table's column order, so tests can compare them with an ordered
            // array.
            foreach (DataColumn column in dt.Columns) names.Add(column.ColumnName);
            return names.ToArray();
        }
    }
}
