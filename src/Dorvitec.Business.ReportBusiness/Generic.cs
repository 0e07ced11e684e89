/*
 * Static helpers for a SQL Server report layer. They page large result sets, turn per-user
 * permission lists into global temporary tables, look up options, rights, sizes, cost prices and
 * barcodes, and reshape size columns into rows. Several operations come as overload sets: a short
 * form that passes null, a DataAccess form that creates a new DataAccess when given null, and a
 * Database plus DbConnection form that runs commands on the caller's connection. Large reports
 * flow through BuildPageDataTable, which copies rows into a numbered physical table and records it
 * in SolidTempTable; GetPageDataTable later fetches pages from it by name, and DropSolidTempTable
 * removes both the table and its registry row. The *FilterByRight methods each return the name of
 * a '##' table with an indexed ID column for callers to join against.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using Dorvitec.DB;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using System.Text;
using System.Collections.Generic;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Every member is static and the class keeps no fields. State carries between calls only
    /// through the data access object or connection a caller passes in, and through the database
    /// tables the methods create.
    /// </summary>
    public class Generic
    {
        /// <summary>
        /// 删除实体临时表
        /// </summary>
        /// <param name="reportTable">要删除的临时表</param>
        public static void DropSolidTempTable(string reportTable)
        {
            // Passing null selects the two-argument DataAccess overload, so the drop runs on a
            // newly created DataAccess.
            DropSolidTempTable(null, reportTable);
        }

        /// <summary>
        /// 删除实体临时表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="reportTable">要删除的临时表</param>
        public static void DropSolidTempTable(Database db, DbConnection conn, string reportTable)
        {
            // Runs two batches on the caller's connection, which must already be open because
            // DbCommand.ExecuteNonQuery is called directly. The first batch drops the named table
            // and its registry row; the second runs the cleanup procedure.
            StringBuilder cmdText = new StringBuilder();

            cmdText.Length = 0;
            // The name is escaped twice because it sits inside brackets inside an N'...' literal:
            // ']' is doubled for the identifier, then quotes are doubled for the literal, so a]b's
            // becomes a]]b''s. Only a user table (type U) in dbo counts, so a missing table is
            // skipped instead of raising an error.
            cmdText.AppendLine(" IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + EscapeSqlString(EscapeSqlIdentifier(reportTable)) + "]') AND type in (N'U'))");
            cmdText.AppendLine("     DROP TABLE [" + EscapeSqlIdentifier(reportTable) + "]");
            cmdText.AppendLine();
            // The registry delete has its own guard, so a database without SolidTempTable still
            // gets the table dropped. The registry row is matched on the raw name, escaped only as
            // a string literal.
            cmdText.AppendLine(" IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SolidTempTable]') AND type in (N'U'))");
            cmdText.AppendLine("    DELETE FROM SolidTempTable WHERE [TableName] = '" + EscapeSqlString(reportTable) + "'");

            DbCommand cmd = db.GetSqlStringCommand(cmdText.ToString());
            cmd.Connection = conn;
            // The drop and the registry delete run as one batch; if it throws, the cleanup batch
            // below is never reached.
            cmd.ExecuteNonQuery();

            // 最后执行一次清除实体临时表过程
            cmdText.Length = 0;
            // Runs only when the cleanup procedure exists. It receives the same table-kind literal
            // that InsertSolidTempReportTable records.
            cmdText.AppendLine(" IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[p_ClearSolidTempTable]') AND type in (N'P'))");
            cmdText.AppendLine("    EXEC [P_ClearSolidTempTable] 'MyDorvitec_Report'");

            // A fresh command is built for the second batch and bound to the same connection
            // again.
            cmd = db.GetSqlStringCommand(cmdText.ToString());
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

        }

        /// <summary>
        /// 删除实体临时表
        /// </summary>
        /// <param name="da"></param>
        /// <param name="reportTable">要删除的临时表</param>
        public static void DropSolidTempTable(DataAccess da, string reportTable)
        {
            // Same two batches as the Database overload, executed through DataAccess, which is
            // created here when the caller passes null.
            StringBuilder cmdText = new StringBuilder();

            if (da == null) da = new DataAccess();


            cmdText.Length = 0;
            cmdText.AppendLine(" IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + EscapeSqlString(EscapeSqlIdentifier(reportTable)) + "]') AND type in (N'U'))");
            cmdText.AppendLine("     DROP TABLE [" + EscapeSqlIdentifier(reportTable) + "]");
            cmdText.AppendLine();
            cmdText.AppendLine(" IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SolidTempTable]') AND type in (N'U'))");
            cmdText.AppendLine("    DELETE FROM SolidTempTable WHERE [TableName] = '" + EscapeSqlString(reportTable) + "'");


            // The second batch runs only after this one returns, so the cleanup procedure always
            // sees the registry row already deleted.
            da.ExecuteNonQuery(cmdText.ToString());

            // 最后执行一次清除实体临时表过程
            cmdText.Length = 0;
            cmdText.AppendLine(" IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[p_ClearSolidTempTable]') AND type in (N'P'))");
            cmdText.AppendLine("    EXEC [P_ClearSolidTempTable] 'MyDorvitec_Report'");


            da.ExecuteNonQuery(cmdText.ToString());
        }



        /// <summary>
        /// 获取单页的记录数量
        /// </summary>
        /// <returns></returns>
        public static int GetSinglePageRecordCount()
        {
            return GetSinglePageRecordCount(null);
        }

        /// <summary>
        /// 获取单页的记录数量
        /// </summary>
        /// <param name="da"></param>
        /// <returns></returns>
        public static int GetSinglePageRecordCount(DataAccess da)
        {
            // Page size for BuildPageDataTable. It is read from the Options row named
            // SinglePageRecordCount and falls back to 1000 when that row is missing, NULL, empty
            // or only whitespace.
            int defaultCount = 1000;

            if (da == null) da = new DataAccess();

            // GetOptions returns an empty string for both a missing row and a NULL value, which is
            // why one empty check covers both cases.
            string sSinglePageRecordCount = GetOptions(da, "SinglePageRecordCount");
            if (string.IsNullOrEmpty(sSinglePageRecordCount)) return defaultCount;
            if (sSinglePageRecordCount.Trim().Length == 0) return defaultCount;

            // A non-numeric option value makes Convert.ToInt32 throw FormatException instead of
            // falling back to the default. A value of 0 sends any non-empty result down the paging
            // branch of BuildPageDataTable.
            return Convert.ToInt32(sSinglePageRecordCount);
        }

        /// <summary>
        /// 生成分页数据
        /// </summary>
        /// <param name="tempTable"></param>
        /// <returns></returns>
        public static DataSet BuildPageDataTable(string tempTable)
        {
            // Null routes to the DataAccess overload, which creates its own DataAccess.
            return BuildPageDataTable(null, tempTable);
        }

        /// <summary>
        /// 生成分页数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tempTable"></param>
        /// <returns></returns>
        public static DataSet BuildPageDataTable(Database db, DbConnection conn, string tempTable)
        {
            // Returns one of two shapes. Either the whole result is one table named ReportData, or
            // the first page is ReportData plus a one-row ReportPageTable describing the paged
            // copy. The two shapes differ only by whether ReportPageTable is present.
            DataSet dataSet = null;

            DbCommand cmd = null;
            StringBuilder cmdText = new StringBuilder();
            // Name for the numbered copy, unique per call: the prefix is followed by a GUID with
            // its dashes removed. It carries no '#' prefix, so it is a regular table that outlives
            // the connection until DropSolidTempTable removes it.
            string sReportTable = String.Format("MyDorvitec_Rpt_{0}", Guid.NewGuid().ToString().Replace("-", ""));

            // The page size is read through a new DataAccess, not through db and conn.
            int singlePageRecordCount = GetSinglePageRecordCount();
            // The source name is bracketed with ']' doubled, so names containing spaces or
            // brackets still resolve.
            string cmdRecords = string.Format("SELECT COUNT(*) FROM [{0}]", EscapeSqlIdentifier(tempTable));
            cmd = db.GetSqlStringCommand(cmdRecords);
            cmd.Connection = conn;
            int totalRecordCount = DataConvert.ToInt(cmd.ExecuteScalar());

            // With the default page size of 1000, a 1000-row source is returned whole, while 1001
            // rows take the paging branch.
            if (totalRecordCount <= singlePageRecordCount)
            {
                cmd = db.GetSqlStringCommand(string.Format("SELECT * FROM [{0}]", EscapeSqlIdentifier(tempTable)));
                cmd.Connection = conn;

                dataSet = db.ExecuteDataSet(cmd);

                // Renamed so the rows sit under the same table name in both branches.
                dataSet.Tables[0].TableName = "ReportData";
                dataSet.AcceptChanges();
            }
            else
            {
                cmdText.Length = 0;
                // SELECT ... INTO with the IDENTITY function creates the new table and numbers its
                // rows from 1 in steps of 1. GetPageDataTable later filters on this RowNumber
                // column and removes it from its result.
                cmdText.AppendLine(" SELECT IDENTITY(INT,1,1) As RowNumber, *");
                cmdText.AppendLine(" INTO " + sReportTable);
                cmdText.AppendLine(" FROM [" + EscapeSqlIdentifier(tempTable) + "]");
                cmd = db.GetSqlStringCommand(cmdText.ToString());
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                // The one-row ReportPageTable carries what is needed to request further pages: the
                // numbered table's name, the total row count and the page size. For example, 2500
                // rows at 1000 per page give 3 pages, the last holding rows 2001 to 2500.
                DataTable dtPageTable = new DataTable("ReportPageTable");

                DataColumn dcPageTableName = new DataColumn("PageTableName", typeof(string));
                DataColumn dcTotalRecordCount = new DataColumn("TotalRecordCount", typeof(int));
                DataColumn dcSinglePageRecordCount = new DataColumn("SinglePageRecordCount", typeof(int));

                dtPageTable.Columns.Add(dcPageTableName);
                dtPageTable.Columns.Add(dcTotalRecordCount);
                dtPageTable.Columns.Add(dcSinglePageRecordCount);

                DataRow drPageTable = dtPageTable.NewRow();
                drPageTable["PageTableName"] = sReportTable;
                drPageTable["TotalRecordCount"] = totalRecordCount;
                drPageTable["SinglePageRecordCount"] = singlePageRecordCount;

                dtPageTable.Rows.Add(drPageTable);
                dtPageTable.AcceptChanges();

                // Records the numbered table in SolidTempTable under the report kind;
                // DropSolidTempTable later deletes that entry by name.
                InsertSolidTempReportTable(db, conn, sReportTable);

                // Page 1 is fetched with the same page-size value. The metadata table is added
                // afterwards, so Tables[0] is ReportData and ReportPageTable comes second.
                dataSet = GetPageDataTable(db, conn, sReportTable, 1, singlePageRecordCount);
                dataSet.Tables.Add(dtPageTable);
                dataSet.AcceptChanges();
            }


            return dataSet;
        }

        /// <summary>
        /// 生成分页数据
        /// </summary>
        /// <param name="da"></param>
        /// <param name="tempTable"></param>
        /// <returns></returns>
        public static DataSet BuildPageDataTable(DataAccess da, string tempTable)
        {
            // Same two-shape result as the Database overload, using the supplied or a newly
            // created DataAccess for every step, including the page-size lookup.
            DataSet dataSet = null;

            if (da == null) da = new DataAccess();


            StringBuilder cmdText = new StringBuilder();
            string sReportTable = String.Format("MyDorvitec_Rpt_{0}", Guid.NewGuid().ToString().Replace("-", ""));

            int singlePageRecordCount = GetSinglePageRecordCount(da);
            string cmdRecords = string.Format("SELECT COUNT(*) FROM [{0}]", EscapeSqlIdentifier(tempTable));
            // The COUNT(*) scalar decides the branch; DataConvert.ToInt turns the returned object
            // into the count compared below.
            int totalRecordCount = DataConvert.ToInt(da.ExecuteScalar(cmdRecords));
            if (totalRecordCount <= singlePageRecordCount)
            {
                DataTable reportData = da.ExecuteQueryDataTable(string.Format("SELECT * FROM [{0}]", EscapeSqlIdentifier(tempTable)));
                // A DataTable can belong to only one DataSet, so it is detached from any DataSet
                // DataAccess placed it in; otherwise Tables.Add below would throw.
                if (reportData.DataSet != null) reportData.DataSet.Tables.Remove(reportData);
                reportData.TableName = "ReportData";
                dataSet = new DataSet();
                dataSet.Tables.Add(reportData);
            }
            else
            {
                cmdText.Length = 0;
                cmdText.AppendLine(" SELECT IDENTITY(INT,1,1) As RowNumber, *");
                cmdText.AppendLine(" INTO " + sReportTable);
                cmdText.AppendLine(" FROM [" + EscapeSqlIdentifier(tempTable) + "]");

                // In this branch only page 1 reaches the caller; the remaining rows stay in the
                // numbered table for GetPageDataTable.
                da.ExecuteNonQuery(cmdText.ToString());


                DataTable dtPageTable = new DataTable("ReportPageTable");

                DataColumn dcPageTableName = new DataColumn("PageTableName", typeof(string));
                DataColumn dcTotalRecordCount = new DataColumn("TotalRecordCount", typeof(int));
                DataColumn dcSinglePageRecordCount = new DataColumn("SinglePageRecordCount", typeof(int));

                dtPageTable.Columns.Add(dcPageTableName);
                dtPageTable.Columns.Add(dcTotalRecordCount);
                dtPageTable.Columns.Add(dcSinglePageRecordCount);

                DataRow drPageTable = dtPageTable.NewRow();
                drPageTable["PageTableName"] = sReportTable;
                drPageTable["TotalRecordCount"] = totalRecordCount;
                drPageTable["SinglePageRecordCount"] = singlePageRecordCount;

                dtPageTable.Rows.Add(drPageTable);
                dtPageTable.AcceptChanges();

                // Recorded under the report table kind through the same DataAccess, then page 1 is
                // read from the new table.
                InsertSolidTempReportTable(da, sReportTable);

                dataSet = GetPageDataTable(da, sReportTable, 1, singlePageRecordCount);
                dataSet.Tables.Add(dtPageTable);
                dataSet.AcceptChanges();
            }


            return dataSet;
        }


        /// <summary>
        /// 插入一个实体临时报表
        /// </summary>
        /// <param name="tableName">表名</param>
        public static void InsertSolidTempReportTable(string tableName)
        {
            // Null routes to the DataAccess overload, and a DataAccess is then created inside
            // InsertSolidTempTable.
            InsertSolidTempReportTable(null, tableName);
        }
        /// <summary>
        /// 插入一个实体临时报表
        /// </summary>
        /// <param name="da"></param>
        /// <param name="tableName">表名</param>
        public static void InsertSolidTempReportTable(DataAccess da, string tableName)
        {
            // Fixes the table kind to the same literal that DropSolidTempTable passes to the
            // cleanup procedure.
            InsertSolidTempTable(da, "MyDorvitec_Report", tableName);
        }

        /// <summary>
        /// 插入一个实体临时报表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tableName">表名</param>
        public static void InsertSolidTempReportTable(Database db, DbConnection conn, string tableName)
        {
            // Database overload: the registry insert runs on the caller's connection, alongside
            // the SELECT ... INTO that created the table.
            InsertSolidTempTable(db, conn, "MyDorvitec_Report", tableName);
        }

        /// <summary>
        /// 插入一个实体临时表
        /// </summary>
        /// <param name="tableKind">表类(公共、报表、抛单)</param>
        /// <param name="tableName">表名</param>
        public static void InsertSolidTempTable(string tableKind, string tableName)
        {
            // Null selects the three-argument DataAccess overload; the Database form needs four
            // arguments, so the call is unambiguous.
            InsertSolidTempTable(null, tableKind, tableName);
        }
        /// <summary>
        /// 插入一个实体临时表
        /// </summary>
        /// <param name="tableKind">表类(公共、报表、抛单)</param>
        /// <param name="tableName">表名</param>
        public static void InsertSolidTempTable(DataAccess da, string tableKind, string tableName)
        {
            // Adds one registry row with a new GUID ID and the server's current time. The insert
            // is skipped without error when SolidTempTable does not exist, and nothing stops a
            // second row for the same name.
            StringBuilder cmdText = new StringBuilder();

            if (da == null) da = new DataAccess();


            cmdText.Length = 0;
            cmdText.AppendLine(" IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SolidTempTable]') AND type in (N'U'))");
            cmdText.AppendLine(" BEGIN");
            cmdText.AppendLine("     INSERT INTO SolidTempTable([ID], [TableKind], [TableName], [CreateDateTime]) ");
            cmdText.AppendLine("     VALUES(NEWID(), @TableKind, @TableName, GETDATE())");
            cmdText.AppendLine(" END");

            // Kind and name go in as VarChar parameters rather than spliced text, so quotes in
            // either value need no escaping.
            IDataParameter[] parameters = new IDataParameter[]{
			    da.AddParameter("@TableKind",DataAccess.DataType.VarChar),
				da.AddParameter("@TableName",DataAccess.DataType.VarChar)};
            parameters[0].Value = tableKind;
            parameters[1].Value = tableName;
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = cmdText.ToString();
            cs.CommandType = System.Data.CommandType.Text;
            cs.Parameters = parameters;
            da.ExecuteNonQuery(cs);
        }

        /// <summary>
        /// 插入一个实体临时表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tableKind">表类(公共、报表、抛单)</param>
        /// <param name="tableName">表名</param>
        public static void InsertSolidTempTable(Database db, DbConnection conn, string tableKind, string tableName)
        {
            // Same guarded insert, run on the caller's connection, which must already be open
            // because ExecuteNonQuery is called on the command directly.
            StringBuilder cmdText = new StringBuilder();


            cmdText.Length = 0;
            cmdText.AppendLine(" IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SolidTempTable]') AND type in (N'U'))");
            cmdText.AppendLine(" BEGIN");
            cmdText.AppendLine("     INSERT INTO SolidTempTable([ID], [TableKind], [TableName], [CreateDateTime]) ");
            cmdText.AppendLine("     VALUES(NEWID(), @TableKind, @TableName, GETDATE())");
            cmdText.AppendLine(" END");

            DbCommand cmd = db.GetSqlStringCommand(cmdText.ToString());
            // Both values are bound as String input parameters through the Database object rather
            // than written into the text.
            db.AddInParameter(cmd, "TableKind", DbType.String, tableKind);
            db.AddInParameter(cmd, "TableName", DbType.String, tableName);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 返回分页数据
        /// </summary>
        /// <param name="reportTable"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageRecordCount"></param>
        /// <returns></returns>
        public static DataSet GetPageDataTable(string reportTable, int pageIndex, int pageRecordCount)
        {
            // Null routes to the DataAccess overload, which creates its own DataAccess.
            return GetPageDataTable(null, reportTable, pageIndex, pageRecordCount);
        }

        /// <summary>
        /// 返回分页数据
        /// </summary>
        /// <param name="da"></param>
        /// <param name="reportTable"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageRecordCount"></param>
        /// <returns></returns>
        public static DataSet GetPageDataTable(DataAccess da, string reportTable, int pageIndex, int pageRecordCount)
        {
            // Fetches one 1-based page from a table built by BuildPageDataTable. That table must
            // have the RowNumber column, which is removed from the returned data.
            DataSet dataSet = null;

            StringBuilder cmdText = new StringBuilder();
            if (da == null) da = new DataAccess();

            IDataParameter[] parameters = new IDataParameter[]{
				da.AddParameter("@BeginIndex",DataAccess.DataType.Int),
				da.AddParameter("@EndIndex",DataAccess.DataType.Int)
			};
            // The bounds are inclusive: page 3 at 1000 per page gives BeginIndex 2001 and EndIndex
            // 3000. A page past the end returns an empty ReportData table. pageIndex 0 gives
            // bounds -999 to 0, which match nothing because numbering starts at 1.
            parameters[0].Value = (pageIndex - 1) * pageRecordCount + 1;
            parameters[1].Value = pageIndex * pageRecordCount;

            cmdText.Length = 0;
            cmdText.AppendLine(" SELECT *");
            cmdText.AppendLine(" FROM [" + EscapeSqlIdentifier(reportTable) + "]");
            cmdText.AppendLine(" WHERE RowNumber >= @BeginIndex AND RowNumber <= @EndIndex");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = cmdText.ToString();
            cs.CommandType = System.Data.CommandType.Text;
            cs.Parameters = parameters;
            dataSet = da.ExecuteQueryDataSet(cs);
            dataSet.Tables[0].TableName = "ReportData";
            // Columns.Remove throws if RowNumber is absent, so only tables from the paging branch
            // can be read here, not the raw source table.
            dataSet.Tables[0].Columns.Remove("RowNumber");

            return dataSet;
        }

        /// <summary>
        /// 返回分页数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageRecordCount"></param>
        /// <returns></returns>
        public static DataSet GetPageDataTable(Database db, DbConnection conn, string reportTable, int pageIndex, int pageRecordCount)
        {
            // Same query as the DataAccess overload. The bounds are added as Int32 input
            // parameters and the command runs on the caller's connection.
            DataSet dataSet = null;

            StringBuilder cmdText = new StringBuilder();

            cmdText.Length = 0;
            cmdText.AppendLine(" SELECT *");
            cmdText.AppendLine(" FROM [" + EscapeSqlIdentifier(reportTable) + "]");
            cmdText.AppendLine(" WHERE RowNumber >= @BeginIndex AND RowNumber <= @EndIndex");

            DbCommand cmd = db.GetSqlStringCommand(cmdText.ToString());
            db.AddInParameter(cmd, "BeginIndex", DbType.Int32, (pageIndex - 1) * pageRecordCount + 1);
            db.AddInParameter(cmd, "EndIndex", DbType.Int32, pageIndex * pageRecordCount);
            cmd.Connection = conn;
            dataSet = db.ExecuteDataSet(cmd);
            dataSet.Tables[0].TableName = "ReportData";
            dataSet.Tables[0].Columns.Remove("RowNumber");

            return dataSet;
        }

        /// <summary>
        /// 返回一个临时表名称
        /// </summary>
        /// <returns></returns>
        public static string GetTmpTableName()
        {
            // The '##' prefix makes a SQL Server global temporary table, visible to other sessions
            // and dropped once the creating session ends and no other session still uses it. The
            // GUID with dashes removed keeps names unique: '##' followed by 32 hex digits.
            return "##" + Guid.NewGuid().ToString().Replace("-", "");
        }

        /// <summary>
        /// 将逗号分隔的取值列表整理为 SQL 字符串常量列表:去掉每项外层的一对单引号,再以单引号括起并转义
        /// </summary>
        public static string QuoteInList(string szData)
        {
            // Splits on every comma, so a quoted value that itself contains a comma becomes two
            // items. A null input throws NullReferenceException, and an empty string yields the
            // single empty literal ''.
            string[] items = szData.Split(',');
            for (int i = 0; i < items.Length; i++)
            {
                string item = items[i].Trim();
                // An item is unwrapped only if it starts and ends with a quote after trimming. Its
                // doubled quotes are undone first so they are not doubled twice below: 'it''s'
                // becomes it's, then 'it''s' again.
                if (item.Length >= 2 && item[0] == '\'' && item[item.Length - 1] == '\'')
                {
                    item = item.Substring(1, item.Length - 2).Replace("''", "'");
                }
                // Trace for a, 'b', c'd: the items become 'a', 'b' and 'c''d', joined with commas
                // and no spaces into 'a','b','c''d'.
                items[i] = "'" + item.Replace("'", "''") + "'";
            }
            return string.Join(",", items);
        }

        /// <summary>
        /// 获取系统中存在的尺码最大数量
        /// </summary>
        /// <returns></returns>
        public static int GetMaxSizeCount()
        {
            // Calls pn_GetMaxSizeCount, which returns its answer through a VarChar(4) output
            // parameter. The string is parsed as an int, and a NULL output leaves the result at 0.
            int sizeCount = 0;

            DataAccess da = new DataAccess();
            IDataParameter[] parameters = new IDataParameter[]
            {
                da.AddParameter("@sizeCount",DataAccess.DataType.VarChar,4),
            };
            parameters[0].Direction = ParameterDirection.Output;

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = "pn_GetMaxSizeCount";
            cs.CommandType = CommandType.StoredProcedure;
            cs.Parameters = parameters;
            da.ExecuteNonQuery(cs);

            if (parameters[0].Value != DBNull.Value)
            {
                // int.Parse throws FormatException if the procedure returns non-numeric text.
                sizeCount = int.Parse(parameters[0].Value.ToString());
            }

            return sizeCount;
        }

        /// <summary>
        /// 经过权限过滤后的会员
        /// </summary>
        /// <param name="da"></param>
        /// <param name="dtCustomerVip"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static string GetCustomerVipFilterByRight(DataAccess da, DataTable dtCustomerVip, string userNo)
        {
            // Builds a '##' table of member IDs and returns its name. A non-empty dtCustomerVip is
            // used as given, with no rights check. A null or empty table means every CustomerVip
            // whose customer the user may see.
            string tmpName = GetTmpTableName();
            StringBuilder cmdSQL = new StringBuilder();

            bool hasFilterRows = false;
            if (dtCustomerVip != null)
            {
                if (dtCustomerVip.Rows.Count > 0)
                {
                    hasFilterRows = true;
                    // DataAccess copies the caller's rows into a temporary table and returns its
                    // name. The first column of that table, whatever it is called, is the one
                    // used; pn_GetFirstFiledWithTempTable looks up its name.
                    string tmpFilter = da.DataTableToSqlTmpTable(string.Empty, dtCustomerVip);

                    cmdSQL.Length = 0;
                    cmdSQL.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                    cmdSQL.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", tmpFilter);
                    cmdSQL.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                    // Dynamic SQL is needed because the column name is only known at run time. The
                    // chosen column is copied twice, as ID and as Vip, so this branch produces a
                    // Vip column that the rights branch lacks.
                    cmdSQL.AppendFormat("EXEC ('SELECT [' + @FirstColumnName + '] AS ID,[' + @FirstColumnName + '] AS Vip INTO [{1}] FROM [{0}]') \n", tmpFilter, tmpName);
                }
            }

            if (!hasFilterRows)
            {
                cmdSQL.Length = 0;
                cmdSQL.AppendLine("SELECT Vip AS ID  ");
                cmdSQL.AppendFormat("INTO [{0}] \n", tmpName);
                cmdSQL.AppendLine("FROM CustomerVip a");
                // A RightCust row holding '全部' as its customer matches every customer, so such a
                // user gets all members; other users get only members of customers listed for
                // their userNo.
                cmdSQL.AppendLine(string.Format("WHERE EXISTS(SELECT 1 FROM [RightCust] WHERE (Customer_ID = a.Customer_ID OR Customer_ID = '全部') AND UserNo = '{0}')", EscapeSqlString(userNo)));
            }

            da.ExecuteNonQuery(cmdSQL.ToString());

            cmdSQL.Length = 0;
            // The index is built in a separate batch after the rows are loaded, so callers joining
            // on ID can use it.
            cmdSQL.AppendFormat("CREATE NONCLUSTERED INDEX [K_Id] ON [{0}]([Id] ASC) ON [PRIMARY]", tmpName);
            da.ExecuteNonQuery(cmdSQL.ToString());

            return tmpName;
        }

        /// <summary>
        /// Variant that builds the member list from search criteria instead of a list of IDs, and
        /// always applies the user's customer rights. Optional tables Sex, VipGrade and Customer in
        /// _DsCondition become temp tables used in EXISTS tests. A SingleCondition table of ID/Data
        /// rows adds text conditions, and an absent table adds nothing.
        /// </summary>
        public static string GetCustomerVipFilterByRight2(DataAccess da, DataSet _DsCondition, string userNo)
        {
            string tmpName = GetTmpTableName();
            StringBuilder cmdSQL = new StringBuilder();

            string tmpSex = string.Empty;
            string tmpVipGrade = string.Empty;
            string tmpCustomer = string.Empty;

            // Each lookup table is copied to the server only when present. The empty name left
            // otherwise makes the matching EXISTS clause be skipped below.
            if (_DsCondition.Tables.Contains("Sex"))
                tmpSex = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["Sex"]);
            if (_DsCondition.Tables.Contains("VipGrade"))
                tmpVipGrade = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["VipGrade"]);
            if (_DsCondition.Tables.Contains("Customer"))
                tmpCustomer = da.DataTableToSqlTmpTable(string.Empty, _DsCondition.Tables["Customer"]);

            cmdSQL.Clear();
            cmdSQL.AppendLine("SELECT a.VIP AS ID ");
            cmdSQL.AppendFormat("INTO [{0}] \n",tmpName);
            cmdSQL.AppendLine("FROM CustomerVip a");
            // WHERE 1=1 lets every later condition start with AND, whichever ones are present.
            cmdSQL.AppendLine("WHERE 1=1");

            if (_DsCondition.Tables.Contains("SingleCondition"))
            {
                foreach (DataRow dr in _DsCondition.Tables["SingleCondition"].Rows)
                {
                    // ID names the field and is matched case-insensitively through ToLower. Data
                    // is the value, trimmed and with quotes doubled before it goes inside the
                    // literal. IDs outside the switch are ignored.
                    string tmpFieldName = ConvertService.ConvertToString(dr["ID"]).Trim();
                    string tmpValue = EscapeSqlString(ConvertService.ConvertToString(dr["Data"]).Trim());

                    switch (tmpFieldName.ToLower())
                    {
                        case "vip":
                            // Text fields match as substrings, so Data 138 matches any value
                            // containing 138. The value's own % and _ still act as LIKE wildcards.
                            cmdSQL.AppendFormat(" AND a.VIP LIKE '%{0}%' ", tmpValue);
                            break;
                        case "encryptvip":
                            cmdSQL.AppendFormat(" AND a.EncryptVIP LIKE '%{0}%' ", tmpValue);
                            break;
                        case "name":
                            cmdSQL.AppendFormat(" AND a.Name LIKE '%{0}%' ", tmpValue);
                            break;
                        case "mobiletel":
                            cmdSQL.AppendFormat(" AND a.MobileTel LIKE '%{0}%' ", tmpValue);
                            break;
                        case "age":
                            // Age, Status and OriginalCustomer are compared for equality with the
                            // value as a quoted literal, not as a substring.
                            cmdSQL.AppendFormat(" AND a.Age= '{0}' ", tmpValue);
                            break;
                        case "status":
                            cmdSQL.AppendFormat(" AND a.Status= '{0}' ", tmpValue);
                            break;
                        case "originalcustomer":
                            cmdSQL.AppendFormat(" AND a.OriginalCustomer= '{0}' ", tmpValue);
                            break;
                        default:
                            break;
                    }

                }
            }

            // Ends the line of single conditions so the EXISTS clauses start on lines of their
            // own.
            cmdSQL.AppendLine();
            // A non-blank temp table name means the matching lookup table was supplied and copied
            // above.
            if (!string.IsNullOrWhiteSpace(tmpSex))
                cmdSQL.AppendFormat("AND EXISTS (SELECT 1 FROM [{0}] WHERE Sex=a.Sex) \n", tmpSex);
            if (!string.IsNullOrWhiteSpace(tmpVipGrade))
                cmdSQL.AppendFormat("AND EXISTS (SELECT 1 FROM [{0}] WHERE VipGrade=a.VipGrade) \n", tmpVipGrade);
            if (!string.IsNullOrWhiteSpace(tmpCustomer))
                cmdSQL.AppendFormat("AND EXISTS (SELECT 1 FROM [{0}] WHERE Customer_ID=a.Customer_ID) \n", tmpCustomer);
            // Rights are always applied here, with the same '全部' wildcard rule as
            // GetCustomerVipFilterByRight.
            cmdSQL.AppendFormat("AND EXISTS (SELECT 1 FROM [RightCust] WHERE (Customer_ID = a.Customer_ID OR Customer_ID = '全部') AND UserNo = '{0}') \n", EscapeSqlString(userNo));
            

            da.ExecuteNonQuery(cmdSQL.ToString());

            cmdSQL.Length = 0;
            cmdSQL.AppendFormat("CREATE NONCLUSTERED INDEX [K_Id] ON [{0}]([Id] ASC) ON [PRIMARY]",tmpName);
            da.ExecuteNonQuery(cmdSQL.ToString());

            return tmpName;
        }
        /// <summary>
        /// 判断用户是否拥有某个模块权限
        /// </summary>
        /// <param name="userNo"></param>
        /// <param name="moduleID"></param>
        /// <returns></returns>
        public static bool IsHasRight(string userNo,string moduleID)
        {
            // Returns true when RightAdd has at least one row for the user and module with any of
            // the six permission flags set to 1. A missing or NULL scalar leaves the result false.
            bool result = false;
            StringBuilder cmdSQL = new StringBuilder();

            cmdSQL.AppendLine("SELECT  COUNT(1)");
            cmdSQL.AppendLine("FROM    [RightAdd]");
            cmdSQL.AppendLine("WHERE   ModuleID =@ModuleID AND (AddNew =1 or [Modify] = 1 or DeleteRec= 1 or ReadRec = 1 or Post =1 or AddIn =1) AND UserNo = @UserNo ");

            DataAccess da = new DataAccess();
            IDataParameter[] parameters = new IDataParameter[] {
                da.AddParameter("@UserNo", DataAccess.DataType.VarChar),
                da.AddParameter("@ModuleID", DataAccess.DataType.VarChar)
            };

            parameters[0].Value = userNo;
            parameters[1].Value = moduleID;

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = cmdSQL.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = parameters;

            Object count = da.ExecuteScalar(cs);
            if (count != null && count != DBNull.Value)
            {
                result = int.Parse(count.ToString()) > 0;
            }

            return result;
        }
        /// <summary>
        /// 判断用户是否拥有某个模块权限
        /// </summary>
        /// <param name="userNo"></param>
        /// <param name="moduleID"></param>
        /// <param name="rightType"></param>
        /// <returns></returns>
        public static bool IsHasRight(string userNo, string moduleID,RightType rightType)
        {
            bool result = false;
            StringBuilder cmdSQL = new StringBuilder();

            cmdSQL.AppendLine("SELECT  COUNT(1)");
            cmdSQL.AppendLine("FROM    [RightAdd]");
            // The enum member's name is used as a bracketed column name, so every RightType value
            // passed here must match a column of RightAdd exactly.
            cmdSQL.AppendFormat("WHERE   ModuleID =@ModuleID AND [{0}] = 1 AND UserNo = @UserNo ", rightType.ToString());

            DataAccess da = new DataAccess();
            IDataParameter[] parameters = new IDataParameter[] {
                da.AddParameter("@UserNo", DataAccess.DataType.VarChar),
                da.AddParameter("@ModuleID", DataAccess.DataType.VarChar)
            };

            parameters[0].Value = userNo;
            parameters[1].Value = moduleID;            

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = cmdSQL.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = parameters;

            Object count = da.ExecuteScalar(cs);
            if (count != null && count != DBNull.Value)
            {
                result = int.Parse(count.ToString()) > 0;
            }

            return result;
        }
        /// <summary>
        /// 判断某存储过程中是否包含某参数
        /// </summary>
        /// <param name="procedureName">存储过程名称</param>
        /// <param name="parameterName">参数名称</param>
        /// <returns></returns>
        public static bool IsExistProcedureParameter(string procedureName, string parameterName)
        {
            // Counts procedure parameters through the syscolumns and sysobjects compatibility
            // views, where a procedure's parameters are listed as columns of the procedure object.
            // XTYPE 'p' limits the match to stored procedures. Parameter names there keep their
            // '@', so parameterName needs it too.
            StringBuilder cmdSQL = new StringBuilder();
            Int32 count = 0;
            DataAccess da = new DataAccess();
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();

            cmdSQL.AppendLine("SELECT COUNT(*) ");
            cmdSQL.AppendLine("FROM syscolumns");
            cmdSQL.AppendLine("WHERE name = @ParameterName");
            cmdSQL.AppendLine("  AND EXISTS( SELECT 1 FROM sysobjects WHERE sysobjects.ID = syscolumns.ID AND name = @ProcedureName AND XTYPE = 'p')");

            IDataParameter[] parameters = new IDataParameter[] {
                da.AddParameter("@ParameterName",DataAccess.DataType.VarChar),
                da.AddParameter("@ProcedureName",DataAccess.DataType.VarChar)
            };
            parameters[0].Value = parameterName;
            parameters[1].Value = procedureName;

            cs.CommandText = cmdSQL.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = parameters;

            object result = da.ExecuteScalar(cs);
            if (result != DBNull.Value && result != null)
            {
                // TryParse leaves count at 0 on unparsable text, so the method returns false
                // instead of throwing.
                Int32.TryParse(result.ToString(), out count);
            }

            return count >= 1;
        }

        /// <summary>
        /// 判断表中是否存在某一个列
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static bool IsExistsTableColumn(string tableName, string columnName)
        {
            // OBJECT_ID with type N'U' resolves only user tables. A view, or a name that does not
            // resolve, gives NULL and therefore a count of 0.
            StringBuilder cmdSQL = new StringBuilder();
            Int32 count = 0;
            DataAccess da = new DataAccess();
            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();

            cmdSQL.AppendLine("SELECT COUNT(*) ");
            cmdSQL.AppendLine("FROM    sys.columns");
            cmdSQL.AppendLine("WHERE   name = @ColumnName");
            cmdSQL.AppendLine("        AND object_id = OBJECT_ID(@TableName, N'U')");

            IDataParameter[] parameters = new IDataParameter[] {
                da.AddParameter("@ColumnName",DataAccess.DataType.VarChar),
                da.AddParameter("@TableName",DataAccess.DataType.VarChar)
            };
            parameters[0].Value = columnName;
            parameters[1].Value = tableName;

            cs.CommandText = cmdSQL.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = parameters;

            object result = da.ExecuteScalar(cs);
            if (result != DBNull.Value && result != null)
            {
                Int32.TryParse(result.ToString(), out count);
            }

            return count >= 1;
        }

        /// <summary>
        /// 取用户保存打印项
        /// </summary>
        /// <param name="userNo"></param>
        /// <param name="moduleName"></param>
        /// <returns></returns>
        public static DataTable GetSavedOutItem(string userNo, string moduleName)
        {
            // Returns the user's saved output-item rows for the module in OrdLst order. GetOutItem
            // keeps the row order it is given when building its lists.
            StringBuilder cmdSQL = new StringBuilder();

            cmdSQL.AppendLine("SELECT * ");
            cmdSQL.AppendLine("FROM TmpQuerys");
            cmdSQL.AppendLine("WHERE ModuleName = @ModuleName AND UserNo = @UserNo");
            cmdSQL.AppendLine("ORDER BY OrdLst");

            DataAccess da = new DataAccess();
            IDataParameter[] parameters = new IDataParameter[] {
                da.AddParameter("@UserNo", DataAccess.DataType.VarChar),
                da.AddParameter("@ModuleName", DataAccess.DataType.VarChar)
            };

            parameters[0].Value = userNo;
            parameters[1].Value = moduleName;

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = cmdSQL.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = parameters;

            return da.ExecuteQueryDataTable(cs);
        }

        /// <summary>
        /// Same pattern as GetCustomerVipFilterByRight, for companies. A non-empty dtCompany is
        /// taken as given; otherwise the result is every company allowed by RightCompany, where a
        /// '全部' row allows all. The result has only an ID column.
        /// </summary>
        public static string GetCompanyFilterByRight(DataAccess da, DataTable dtCompany, string userNo)
        {
            string tmpName = GetTmpTableName();
            StringBuilder cmdSQL = new StringBuilder();

            bool hasFilterRows = false;
            if (dtCompany != null)
            {
                if (dtCompany.Rows.Count > 0)
                {
                    hasFilterRows = true;
                    string tmpFilter = da.DataTableToSqlTmpTable(string.Empty, dtCompany);

                    cmdSQL.Length = 0;
                    cmdSQL.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                    cmdSQL.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", tmpFilter);
                    cmdSQL.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                    cmdSQL.AppendFormat("EXEC ('SELECT [' + @FirstColumnName + '] AS ID INTO [{1}] FROM [{0}]') \n", tmpFilter, tmpName);
                }
            }
            if (!hasFilterRows)
            {
                cmdSQL.Length = 0;
                cmdSQL.AppendLine("SELECT Company_ID AS ID  ");
                cmdSQL.AppendFormat("INTO [{0}] \n", tmpName);
                cmdSQL.AppendLine("FROM Company a");
                cmdSQL.AppendFormat("WHERE EXISTS (SELECT 1 FROM RightCompany WHERE (Company_ID = a.Company_ID OR Company_ID = '全部') AND UserNo = '{0}') \n", EscapeSqlString(userNo));
            }

            da.ExecuteNonQuery(cmdSQL.ToString());

            cmdSQL.Length = 0;
            cmdSQL.AppendFormat("CREATE NONCLUSTERED INDEX [K_Id] ON [{0}]([Id] ASC) ON [PRIMARY]", tmpName);
            da.ExecuteNonQuery(cmdSQL.ToString());

            return tmpName;
        }

        /// <summary>
        /// Same pattern for customers, with one difference: an empty or null userNo drops the WHERE
        /// clause, so every customer is returned.
        /// </summary>
        public static string GetCustomerFilterByRight(DataAccess da, DataTable dtCustomer, string userNo)
        {
            string tmpName = GetTmpTableName();
            StringBuilder cmdSQL = new StringBuilder();

            bool hasFilterRows = false;
            if (dtCustomer != null)
            {
                if (dtCustomer.Rows.Count > 0)
                {
                    hasFilterRows = true;
                    string tmpFilter = da.DataTableToSqlTmpTable(string.Empty, dtCustomer);

                    cmdSQL.Length = 0;
                    cmdSQL.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                    cmdSQL.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", tmpFilter);
                    cmdSQL.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                    cmdSQL.AppendFormat("EXEC ('SELECT [' + @FirstColumnName + '] AS ID INTO [{1}] FROM [{0}]') \n", tmpFilter, tmpName);
                }
            }
            if (!hasFilterRows)
            {
                cmdSQL.Length = 0;
                cmdSQL.AppendLine("SELECT Customer_ID AS ID  ");
                cmdSQL.AppendFormat("INTO [{0}] \n", tmpName);
                cmdSQL.AppendLine("FROM Customer a");
                if (!string.IsNullOrEmpty(userNo))
                    cmdSQL.AppendFormat("WHERE EXISTS (SELECT 1 FROM RightCust WHERE (Customer_ID = a.Customer_ID OR Customer_ID = '全部') AND UserNo = '{0}') \n", EscapeSqlString(userNo));
            }

            da.ExecuteNonQuery(cmdSQL.ToString());

            cmdSQL.Length = 0;
            cmdSQL.AppendFormat("CREATE NONCLUSTERED INDEX [K_Id] ON [{0}]([Id] ASC) ON [PRIMARY]", tmpName);
            da.ExecuteNonQuery(cmdSQL.ToString());

            return tmpName;
        }

        /// <summary>
        /// Same pattern for goods, but rights are checked by brand: a goods number is included when
        /// RightBrand lists its Brand, or '全部', for the user. Unlike the customer version, an empty
        /// userNo still filters and then matches only rights rows stored with an empty user number.
        /// </summary>
        public static string GetGoodsFilterByRight(DataAccess da, DataTable dtGoods, string userNo)
        {
            string tmpName = GetTmpTableName();
            StringBuilder cmdSQL = new StringBuilder();

            bool hasFilterRows = false;
            if (dtGoods != null)
            {
                if (dtGoods.Rows.Count > 0)
                {
                    hasFilterRows = true;
                    string tmpFilter = da.DataTableToSqlTmpTable(string.Empty, dtGoods);

                    cmdSQL.Length = 0;
                    cmdSQL.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                    cmdSQL.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", tmpFilter);
                    cmdSQL.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                    cmdSQL.AppendFormat("EXEC ('SELECT ['+ @FirstColumnName + '] AS ID INTO [{1}] FROM [{0}]') \n", tmpFilter, tmpName);
                }
            }
            if (!hasFilterRows)
            {
                cmdSQL.Length = 0;
                cmdSQL.AppendLine("SELECT Goods_No AS ID  ");
                cmdSQL.AppendFormat("INTO [{0}] \n", tmpName);
                cmdSQL.AppendLine("FROM Goods a");
                cmdSQL.AppendFormat("WHERE EXISTS (SELECT 1 FROM RightBrand WHERE (Brand = a.Brand OR Brand = '全部') AND UserNo = '{0}') \n", EscapeSqlString(userNo));
            }

            da.ExecuteNonQuery(cmdSQL.ToString());

            cmdSQL.Length = 0;
            cmdSQL.AppendFormat("CREATE NONCLUSTERED INDEX [K_Id] ON [{0}]([Id] ASC) ON [PRIMARY]", tmpName);
            da.ExecuteNonQuery(cmdSQL.ToString());

            return tmpName;
        }

        /// <summary>
        /// Same pattern for purchase records, with no rights table at all. Without filter rows
        /// every Purchase_ID is returned, and there is no userNo parameter.
        /// </summary>
        public static string GetPurchaseFilterByRight(DataAccess da, DataTable dtPurchase)
        {
            string tmpName = GetTmpTableName();
            StringBuilder cmdSQL = new StringBuilder();

            bool hasFilterRows = false;
            if (dtPurchase != null)
            {
                if (dtPurchase.Rows.Count > 0)
                {
                    hasFilterRows = true;
                    string tmpFilter = da.DataTableToSqlTmpTable(string.Empty, dtPurchase);

                    cmdSQL.Length = 0;
                    cmdSQL.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                    cmdSQL.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", tmpFilter);
                    cmdSQL.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                    cmdSQL.AppendFormat("EXEC ('SELECT ['+ @FirstColumnName + '] AS ID INTO [{1}] FROM [{0}]') \n", tmpFilter, tmpName);
                }
            }
            if (!hasFilterRows)
            {
                cmdSQL.Length = 0;
                cmdSQL.AppendLine("SELECT Purchase_ID AS ID  ");
                cmdSQL.AppendFormat("INTO [{0}] \n", tmpName);
                cmdSQL.AppendLine("FROM Purchase a");
            }

            da.ExecuteNonQuery(cmdSQL.ToString());

            cmdSQL.Length = 0;
            cmdSQL.AppendFormat("CREATE NONCLUSTERED INDEX [K_Id] ON [{0}]([Id] ASC) ON [PRIMARY]", tmpName);
            da.ExecuteNonQuery(cmdSQL.ToString());

            return tmpName;
        }

        /// <summary>
        /// Same pattern for cost accounts, checked against RightCostAccount with the '全部' wildcard.
        /// </summary>
        public static string GetCostAccountsFilterByRight(DataAccess da, DataTable dtCostAccounts, string userNo)
        {
            string tmpName = GetTmpTableName();
            StringBuilder cmdSQL = new StringBuilder();

            bool hasFilterRows = false;
            if (dtCostAccounts != null)
            {
                if (dtCostAccounts.Rows.Count > 0)
                {
                    hasFilterRows = true;
                    string tmpFilter = da.DataTableToSqlTmpTable(string.Empty, dtCostAccounts);

                    cmdSQL.Length = 0;
                    cmdSQL.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                    cmdSQL.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", tmpFilter);
                    cmdSQL.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                    cmdSQL.AppendFormat("EXEC ('SELECT ['+ @FirstColumnName + '] AS ID INTO [{1}] FROM [{0}]') \n", tmpFilter, tmpName);
                }
            }
            if (!hasFilterRows)
            {
                cmdSQL.Length = 0;
                cmdSQL.AppendLine("SELECT CostAccountNo AS ID  ");
                cmdSQL.AppendFormat("INTO [{0}] \n", tmpName);
                cmdSQL.AppendLine("FROM CostAccount a");
                cmdSQL.AppendFormat("WHERE EXISTS (SELECT 1 FROM RightCostAccount WHERE (CostAccountNo = a.CostAccountNo OR CostAccountNo = '全部') AND UserNo = '{0}') \n", EscapeSqlString(userNo));
            }

            da.ExecuteNonQuery(cmdSQL.ToString());

            cmdSQL.Length = 0;
            cmdSQL.AppendFormat("CREATE NONCLUSTERED INDEX [K_Id] ON [{0}]([Id] ASC) ON [PRIMARY]", tmpName);
            da.ExecuteNonQuery(cmdSQL.ToString());

            return tmpName;
        }
        /// <summary>
        /// Same pattern for warehouses, checked against RightWare. As with customers, an empty or
        /// null userNo returns every warehouse.
        /// </summary>
        public static string GetWarehouseFilterByRight(DataAccess da, DataTable dtWarehouse, string userNo)
        {
            string tmpName = GetTmpTableName();
            StringBuilder cmdSQL = new StringBuilder();

            bool hasFilterRows = false;
            if (dtWarehouse != null)
            {
                if (dtWarehouse.Rows.Count > 0)
                {
                    hasFilterRows = true;
                    string tmpFilter = da.DataTableToSqlTmpTable(string.Empty, dtWarehouse);

                    cmdSQL.Length = 0;
                    cmdSQL.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                    cmdSQL.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", tmpFilter);
                    cmdSQL.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                    cmdSQL.AppendFormat("EXEC ('SELECT ['+ @FirstColumnName + '] AS ID INTO [{1}] FROM [{0}]') \n", tmpFilter, tmpName);
                }
            }
            if (!hasFilterRows)
            {
                cmdSQL.Length = 0;
                cmdSQL.AppendLine("SELECT Warehouse_No AS ID  ");
                cmdSQL.AppendFormat("INTO [{0}] \n", tmpName);
                cmdSQL.AppendLine("FROM Warehouse a");
                if (!string.IsNullOrEmpty(userNo))
                    cmdSQL.AppendFormat("WHERE EXISTS (SELECT 1 FROM RightWare WHERE (Warehouse_No = a.Warehouse_No OR Warehouse_No = '全部') AND UserNo = '{0}') \n", EscapeSqlString(userNo));
            }

            da.ExecuteNonQuery(cmdSQL.ToString());

            cmdSQL.Length = 0;
            cmdSQL.AppendFormat("CREATE NONCLUSTERED INDEX [K_Id] ON [{0}]([Id] ASC) ON [PRIMARY]", tmpName);
            da.ExecuteNonQuery(cmdSQL.ToString());

            return tmpName;
        }

        /// <summary>
        /// Same pattern for suppliers, checked against RightSupply and always filtered by userNo.
        /// </summary>
        public static string GetSupplyFilterByRight(DataAccess da, DataTable dtSupply, string userNo)
        {
            string tmpName = GetTmpTableName();
            StringBuilder cmdSQL = new StringBuilder();

            bool hasFilterRows = false;
            if (dtSupply != null)
            {
                if (dtSupply.Rows.Count > 0)
                {
                    hasFilterRows = true;
                    string tmpFilter = da.DataTableToSqlTmpTable(string.Empty, dtSupply);

                    cmdSQL.Length = 0;
                    cmdSQL.AppendLine("DECLARE @FirstColumnName VARCHAR(50)");
                    cmdSQL.AppendFormat("EXEC [pn_GetFirstFiledWithTempTable] @TableName = '{0}', \n", tmpFilter);
                    cmdSQL.AppendLine("    @FirstColumnName = @FirstColumnName OUTPUT");
                    cmdSQL.AppendFormat("EXEC ('SELECT ['+ @FirstColumnName + '] AS ID INTO [{1}] FROM [{0}]') \n", tmpFilter, tmpName);
                }
            }
            if (!hasFilterRows)
            {
                cmdSQL.Length = 0;
                cmdSQL.AppendLine("SELECT Supply_No AS ID  ");
                cmdSQL.AppendFormat("INTO [{0}] \n", tmpName);
                cmdSQL.AppendLine("FROM Supply a");
                cmdSQL.AppendFormat("WHERE EXISTS (SELECT 1 FROM RightSupply WHERE (Supply_No = a.Supply_No OR Supply_No = '全部') AND UserNo = '{0}') \n", EscapeSqlString(userNo));
            }

            da.ExecuteNonQuery(cmdSQL.ToString());

            cmdSQL.Length = 0;
            cmdSQL.AppendFormat("CREATE NONCLUSTERED INDEX [K_Id] ON [{0}]([Id] ASC) ON [PRIMARY]", tmpName);
            da.ExecuteNonQuery(cmdSQL.ToString());

            return tmpName;
        }

        /// <summary>
        /// Turns saved output-item rows into SQL fragments. It builds a select list, a GROUP BY and
        /// an ORDER BY over the field expressions, plus alias-based versions over the captions.
        /// Rows with an empty ParentID are skipped. IsAllowAs adds an AS alias, and IsGroup adds
        /// the field to both grouping and ordering.
        /// </summary>
        public static OutItemHelper GetOutItem(DataTable dtOutItem)
        {
            OutItemHelper result = new OutItemHelper();

            // Every fragment starts empty, so an input with no usable rows yields empty strings
            // rather than nulls or bare GROUP BY keywords.
            result.OutItem = "";
            result.AsOutItem = "";
            result.GroupItem = "";
            result.OrderItem = "";
            result.ShortOrderItem = "";
            result.ShortGroupItem = "";
            result.AsGroupItem = "";
            result.AsOrderItem = "";

            foreach (DataRow dr in dtOutItem.Rows)
            {
                // ParentID is compared as text, so both an empty string and DBNull, whose ToString
                // is empty, count as header rows and are skipped.
                if (dr["ParentID"].ToString() == "")
                {
                    continue;
                }

                result.OutItem = result.OutItem + ", " + dr["FieldName"].ToString();
                // Convert.ToBoolean throws InvalidCastException on DBNull, so IsAllowAs and
                // IsGroup must be filled for every row that is not skipped.
                if (Convert.ToBoolean(dr["IsAllowAs"]))
                {
                    // The trimmed caption becomes the bracketed alias; AsOutItem gets the same
                    // trimmed caption without brackets.
                    result.OutItem = result.OutItem + " AS [" + dr["FieldCaption"].ToString().Trim() + "]";
                    result.AsOutItem = result.AsOutItem + "," + dr["FieldCaption"].ToString().Trim();
                }

                if (Convert.ToBoolean(dr["IsGroup"]))
                {
                    result.GroupItem = result.GroupItem + ", " + dr["FieldName"].ToString();
                    result.OrderItem = result.OrderItem + ", " + dr["FieldName"].ToString();
                    // The As* group and order lists use the caption untrimmed and without
                    // brackets, unlike AsOutItem.
                    result.AsGroupItem = result.AsGroupItem + ", " + dr["FieldCaption"].ToString();
                    result.AsOrderItem = result.AsOrderItem + ", " + dr["FieldCaption"].ToString();
                }
            }

            // Each list was built with a leading separator; removing one character drops the comma
            // but keeps the following space. Trace with a.No (alias No, grouped) and a.Qty (no
            // alias): OutItem is ' a.No AS [No], a.Qty', GroupItem is 'GROUP BY  a.No',
            // ShortGroupItem is ' a.No' and AsOutItem is 'No'.
            if (result.OutItem.Length > 0)
            {
                result.OutItem = result.OutItem.Remove(0, 1);
            }

            if (result.GroupItem.Length > 0)
            {
                // The short forms must be taken before GroupItem and OrderItem are overwritten
                // with their keyword versions.
                result.ShortGroupItem = result.GroupItem.Remove(0, 1);
                result.GroupItem = "GROUP BY " + result.GroupItem.Remove(0, 1);
            }

            if (result.OrderItem.Length > 0)
            {
                result.ShortOrderItem = result.OrderItem.Remove(0, 1);
                result.OrderItem = "ORDER BY " + result.OrderItem.Remove(0, 1);
            }

            if (result.AsOutItem.Length > 0)
            {
                result.AsOutItem = result.AsOutItem.Remove(0, 1);
            }

            if (result.AsGroupItem.Length > 0)
            {
                result.AsGroupItem = "GROUP BY " + result.AsGroupItem.Remove(0, 1);
            }

            if (result.AsOrderItem.Length > 0)
            {
                result.AsOrderItem = "ORDER BY " + result.AsOrderItem.Remove(0, 1);
            }

            return result;
        }

        /// <summary>
        /// Removes every row whose FieldCaption equals the given text. AcceptChanges commits the
        /// removal, so the rows are gone rather than marked Deleted. Returns false when nothing
        /// matches.
        /// </summary>
        public static bool DeleteOutItem(DataTable dtOutItem, string fieldCaption)
        {
            DataRow[] drs = dtOutItem.Select(string.Format("FieldCaption = '{0}'", fieldCaption));
            if (drs.Length == 0) return false;

            for (int i = 0; i < drs.Length; i++) dtOutItem.Rows.Remove(drs[i]);
            dtOutItem.AcceptChanges();
            return true;
        }

        /// <summary>
        /// Null routes to the DataAccess overload below, which creates its own DataAccess.
        /// </summary>
        public static string GetOptions(string optionsName)
        {
            return GetOptions(null, optionsName);
        }

        /// <summary>
        /// Returns the Data column of the Options row with that Name, as text. A missing row and a
        /// NULL Data both give an empty string.
        /// </summary>
        public static string GetOptions(DataAccess da,string optionsName)
        {
            string value = "";
            if (da == null) da = new DataAccess();
            var temp = da.ExecuteScalar(string.Format("SELECT Data FROM Options WHERE Name = '{0}' \n", EscapeSqlString(optionsName)));
            if (temp != null && temp != DBNull.Value)
            {
                value = temp.ToString();
            }

            return value;
        }

        /// <summary>
        /// Unpivots size quantity columns into one row per size. For each source row and size index
        /// i, it emits a row when a quantity in S{i} is non-zero; the new row carries the size
        /// label in a 尺码 column and the S{i} value in the quantity column(s). Amount columns named
        /// in AmountColumnList are split across sizes in proportion to quantity. The source needs a
        /// 货号 goods column and a quantity column named 数量, or prefix plus 数量.
        /// </summary>
        public static DataTable ChangedRowToColumn(string TempTable, List<AmountColumn> AmountColumnList, DataAccess da)
        {
            var sb = new StringBuilder();

            // A global temp table with the source's columns but no rows exists only to produce the
            // output schema; p_DropTable removes it at the end.
            string strTmpTable = GetTmpTableName();

            da.ExecuteNonQuery("select top 0 * into " + strTmpTable + " from [" + EscapeSqlIdentifier(TempTable) + "]");

            var strdelete = "";
            var dt = da.ExecuteQueryDataTable("select * from [" + EscapeSqlIdentifier(TempTable) + "]");
            var colname = new ArrayList();
            var sizecolname = new ArrayList();
            // Columns are classified by name. Any name containing a capital S counts as a size
            // column and is dropped from the output schema; every other column is copied per row.
            // A name with '$' contributes its prefix up to and including the last '$' (Red$S3 adds
            // Red$). These prefixes mark several quantity groups in one row, and repeats only
            // repeat the same checks below.
            for (var i = 0; i < dt.Columns.Count; i++)
            {
                if (!dt.Columns[i].ColumnName.Contains("S"))
                {
                    colname.Add(dt.Columns[i].ColumnName);
                }
                else
                {
                    strdelete = strdelete + "ALTER TABLE " + strTmpTable + " DROP COLUMN [" + EscapeSqlIdentifier(dt.Columns[i].ColumnName) + "];";
                    if (dt.Columns[i].ColumnName.Contains("$"))
                    {
                        string colstr = dt.Columns[i].ColumnName;
                        var lastIndex = colstr.LastIndexOf("$");
                        sizecolname.Add(colstr.Substring(0, lastIndex + 1));
                    }
                }
            }
            // All the DROP COLUMN statements, separated by semicolons, run as one batch before the
            // reduced schema is read back.
            da.ExecuteNonQuery(strdelete);

            var retdt = da.ExecuteQueryDataTable("select * from "+strTmpTable);

            if (sizecolname.Count > 0)
            {
                // The size column is placed at the position of the first group's quantity column,
                // pushing that column right. IndexOf returns -1 when the quantity column is
                // absent, and SetOrdinal then throws, so that column is required.
                retdt.Columns.Add("尺码").SetOrdinal(retdt.Columns.IndexOf(sizecolname[0] + "数量"));
            }
            else
            {
                retdt.Columns.Add("尺码").SetOrdinal(retdt.Columns.IndexOf("数量"));
            }

            foreach (DataRow dr in dt.Rows)
            {

                sb = new StringBuilder();
                sb.Length = 0;
                // The size count comes from a shared helper and is re-read for every source row. i
                // runs from 1 to that count inclusive, matching the column names S1, S2 and so on.
                for (int i = 1; i <= Torvoza.Common.Dal.Commons.GetSizeCount(); i++)
                {
                    var size_fieldname = "";
                    // One query per row and size finds the posted size label stored for field S{i}
                    // in the goods' size class. With no label, that size index is skipped for this
                    // goods number even if its column holds a quantity.
                    object size_fieldname_object = da.ExecuteScalar("select [Size] from DictSize where FieldName='S" + i.ToString() + "' and Size_Class=(select Size_Class from Goods where Goods_No='" + EscapeSqlString(dr["货号"].ToString()) + "') and Posted=1");
                    if (size_fieldname_object != null && size_fieldname_object != DBNull.Value)
                    {
                        size_fieldname = size_fieldname_object.ToString();
                    }
                    if (size_fieldname != "")
                    {
                        //一行按多列中是否有一个数量ok对于这行数据
                        bool isOk = false;

                        //查询当前这行中是否有一个数量ok
                        if (sizecolname.Count > 0)
                        {
                            // With groups, the row qualifies when any group's S{i} is non-zero.
                            // NULLs are skipped, and the loop stops at the first non-zero value.
                            foreach (var sizecolname_item in sizecolname)
                            {
                                object temp_val = dr[sizecolname_item + "S" + i.ToString()];
                                if (temp_val != null && temp_val != DBNull.Value)
                                {
                                    isOk = Convert.ToInt32(temp_val) == 0 ? false : true;
                                    //只要当前行的任意一个颜色的数量不为0就跳出当前for以便插入数据
                                    if (isOk)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without groups, the single S{i} column decides, and a NULL counts as
                            // zero.
                            object temp_val = dr["S" + i.ToString()];

                            if (temp_val != null && temp_val != DBNull.Value)
                            {
                                isOk = Convert.ToInt32(temp_val) == 0 ? false : true;
                            }
                        }

                        if (isOk)
                        {
                            var newr = retdt.NewRow();

                            foreach (var item in colname)
                            {
                                //若没有额则添加成1行
                                if (((string)item).Contains("额"))
                                {
                                    // An amount column is filled only if an AmountColumn entry
                                    // names it; otherwise it stays empty. Its value is amount
                                    // divided by total quantity times the size quantity, formatted
                                    // with two decimals and parsed back. Amount 300, quantity 6
                                    // and size quantity 2 give 100.00. A total quantity of zero
                                    // gives 0 instead of a division.
                                    foreach (AmountColumn item_AmountColumn in AmountColumnList)
                                    {
                                        if (item_AmountColumn.AmountCol == item.ToString())
                                        {
                                            if (DataConvert.ToInt(dr[item_AmountColumn.QuantityCol]) != 0)
                                                newr[item.ToString()] = Convert.ToDecimal((DataConvert.ToDecimal(dr[item_AmountColumn.AmountCol] == DBNull.Value ? 0 : dr[item_AmountColumn.AmountCol]) / DataConvert.ToDecimal(dr[item_AmountColumn.QuantityCol] == DBNull.Value ? 0 : dr[item_AmountColumn.QuantityCol]) * DataConvert.ToDecimal(dr[item_AmountColumn.SizeColPrev + "S" + i.ToString()] == DBNull.Value ? 0 : dr[item_AmountColumn.SizeColPrev + "S" + i.ToString()])).ToString(".00"));
                                            else
                                                newr[item.ToString()] = 0;
                                        }
                                    }
                                }
                                else
                                {
                                    // Every other non-size column is copied unchanged from the
                                    // source row.
                                    newr[item.ToString()] = dr[item.ToString()];
                                }
                            }
                            if (sizecolname.Count > 0)
                            {
                                foreach (var item in sizecolname)
                                {
                                    // Each group's quantity column receives that group's S{i}
                                    // value, even zero, once any group has made the row qualify.
                                    newr[item + "数量"] = dr[item + "S" + i.ToString()];
                                }
                            }
                            else
                            {
                                newr["数量"] = dr["S" + i.ToString()];
                            }
                            newr["尺码"] = size_fieldname;

                            retdt.Rows.Add(newr);
                        }
                    }
                }
                if (sb.Length > 0) da.ExecuteNonQuery(sb.ToString());
            }

            // Only the in-memory table is returned; the temp table that supplied its schema is no
            // longer needed.
            da.ExecuteNonQuery("p_DropTable "+strTmpTable);
            return retdt;
        }

        /// <summary>
        /// 获取当前的库存成本价(取本次进货)
        /// 如果只有当前成本表，则取出来的即原生库存成本表
        /// </summary>
        /// <param name="da">数据库</param>
        /// <param name="TmpTable">临时存成本价表</param>
        /// <param name="Date">当前成本日期</param>
        /// <param name="GoodsTable">商品临时表</param>
        /// <param name="GoodsIdField">商品表中所含有的ID列</param>
        public static void GetCostPrice(DataAccess da, string TmpTable, DateTime Date, string GoodsTable, string GoodsIdField)
        {
            // Creates TmpTable with Goods_No, CostPrice, Quantity and CostAmount, filled from the
            // dated cost snapshot or left empty, so a later join against it works either way.
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            // The presence check writes the date in the current culture's short date format. The
            // snapshot table name below uses a fixed eight-digit year-month-day form.
            sb.AppendLine("select Count(1) from cost where SaveDate='" + Date.ToShortDateString() + "'");
            int CostCount = Convert.ToInt32(da.ExecuteScalar(sb.ToString()));
            if (CostCount > 0)
            {
                sb.Length = 0;
                sb.AppendLine("select t1.Goods_No,t1.CostPrice,t1.Quantity,t1.CostAmount ");
                sb.AppendLine("into [" + EscapeSqlIdentifier(TmpTable) + "]");
                // The snapshot is a table named Cost# followed by the date. Only goods present in
                // GoodsTable under GoodsIdField are copied.
                sb.AppendLine("from [Cost#" + Date.ToString("yyyyMMdd") + "] t1");
                sb.AppendLine("inner join [" + EscapeSqlIdentifier(GoodsTable) + "] t2 on t1.Goods_No=t2.[" + EscapeSqlIdentifier(GoodsIdField) + "]");
                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                // When no snapshot exists for the date, TOP 0 with SELECT INTO copies column
                // definitions from DeliveryGoods and no rows. CostPrice is aliased as CostAmount
                // to keep the same four column names.
                sb.AppendLine("select Top 0 Goods_No,CostPrice,Quantity,CostPrice AS CostAmount");
                sb.AppendLine("into [" + EscapeSqlIdentifier(TmpTable) + "]");
                sb.AppendLine("from DeliveryGoods");
                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// 获取当前的库存成本价(取本次进货)
        /// </summary>
        /// <param name="da">数据库</param>
        /// <param name="TmpTable">临时存成本价表</param>
        /// <param name="Date">当前成本日期</param>
        /// <param name="tmpGoodsTable">商品临时表</param>
        /// <param name="GoodsIdField">商品表中所含有的ID列</param>
        public static void GetCostPriceNew(DataAccess da, string TmpTable, DateTime Date, string tmpGoodsTable, string GoodsIdField)
        {
            // Copies the caller's goods column into a new '##' table with a single Goods_No
            // column. It then passes that table's name, TmpTable as @DataTable, and the date to
            // pn_GetCostPrice.
            string goodsTable = GetTmpTableName();

            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            sb.AppendLine("SELECT  [" + EscapeSqlIdentifier(GoodsIdField) + "] AS Goods_No ");
            sb.AppendLine("INTO " + goodsTable);
            sb.AppendLine("FROM [" + EscapeSqlIdentifier(tmpGoodsTable) + "]");
            da.ExecuteNonQuery(sb.ToString());

            sb.Length = 0;
            sb.AppendLine(string.Format("EXECUTE pn_GetCostPrice "));
            sb.AppendLine(string.Format("    @DataTable ='{0}'", EscapeSqlString(TmpTable)));
            sb.AppendLine(string.Format("   ,@GoodsTable = '{0}'", goodsTable));
            // The date is sent as text with hours, minutes and seconds, so the time of day travels
            // with it.
            sb.AppendLine(string.Format("   ,@Date = '{0}'", Date.ToString("yyyy-MM-dd HH:mm:ss")));
            da.ExecuteNonQuery(sb.ToString());
        }
        /// <summary>
        /// 获取当前的库存成本价(取公司成本价)
        /// </summary>
        /// <param name="da">数据库</param>
        /// <param name="TmpTable">临时存成本价表</param>
        /// <param name="Date">临时商品表最新库存成本日期(String转DateTime失败的情况)</param>
        /// <param name="Company_Id">公司编号</param>
        /// <param name="GoodsTable">商品临时表</param>
        /// <param name="GoodsNoField">商品表中所含有的GoodsNo列</param>
        public static void GetCompanyCostPrice(DataAccess da, string TmpTable, DateTime Date, string Company_Id, string GoodsTable, string GoodsNoField)
        {
            // Appends company cost prices to an existing TmpTable, which must already have
            // Company_ID, Goods_No and CostPrice columns. It acts only when exactly one
            // CompanyCost row matches the date, and the company when one is given; zero or several
            // matches insert nothing.
            StringBuilder cmdText = new StringBuilder();
            cmdText.Length = 0;
            cmdText.AppendLine("select * from CompanyCost where SaveDate='" + Date.ToShortDateString() + "'");
            if (Company_Id != "" && Company_Id != null) cmdText.AppendLine(" and Company_Id='" + EscapeSqlString(Company_Id) + "'");
            DataTable tableCompanyCost = da.ExecuteQueryDataTable(cmdText.ToString());
            if (tableCompanyCost.Rows.Count == 1)
            {
                cmdText.Length = 0;
                cmdText.AppendFormat("insert into [{0}](Company_ID,Goods_No,CostPrice) \n", EscapeSqlIdentifier(TmpTable));
                // The SaveFile value of the matching row names the table that holds the prices.
                // Company_Id is written as a constant into every inserted row.
                cmdText.AppendFormat("select '{0}'  AS [Company_Id], a.Goods_No,a.CostPrice from [{1}] a \n", EscapeSqlString(Company_Id), EscapeSqlIdentifier(tableCompanyCost.Rows[0]["SaveFile"].ToString()));
                cmdText.AppendFormat("inner join [{0}] b on a.Goods_No=b.[{1}] \n", EscapeSqlIdentifier(GoodsTable), EscapeSqlIdentifier(GoodsNoField));
                da.ExecuteNonQuery(cmdText.ToString());
            }
        }

        /// <summary>
        /// Defaults the filter table's key column to ID, the column the *FilterByRight methods
        /// create.
        /// </summary>
        public static DataTable GetSizeTable(DataAccess da, string tbGoodsFilter) {
            return GetSizeTable(da, tbGoodsFilter, "ID");
        }

        /// <summary>
        /// Returns distinct size class, size field name and size label rows from DictSize. With a
        /// goods filter table, only size classes used by the listed goods are returned; with a null
        /// or empty name, every row of DictSize is.
        /// </summary>
        public static DataTable GetSizeTable(DataAccess da, string tbGoodsFilter, string goodsFilterIDFieldName)
        {
            StringBuilder sb = new StringBuilder();
            
            sb.AppendLine("SELECT DISTINCT a.Size_Class as SizeClass,a.FieldName,a.Size");
            sb.AppendLine("     FROM DictSize a");
            if (!string.IsNullOrEmpty(tbGoodsFilter))
            {
                sb.AppendLine("     INNER JOIN Goods g ON a.Size_Class=g.Size_Class");
                sb.AppendFormat("     INNER JOIN [{0}] ggg ON g.Goods_No=ggg.[{1}]", EscapeSqlIdentifier(tbGoodsFilter), EscapeSqlIdentifier(goodsFilterIDFieldName));
            }

            return da.ExecuteQueryDataTable(sb.ToString());
        }

        /// <summary>
        /// Maps a goods number and size label to the size field name through vGoodsSize. A missing
        /// row gives an empty string, and a NULL FieldName also becomes empty through ToString.
        /// </summary>
        public static string GetSizeFieldName(DataAccess da, string goods_no, string size)
        {
            StringBuilder cmdText = new StringBuilder();
            cmdText.Length = 0;
            cmdText.AppendLine(" SELECT FieldName");
            cmdText.AppendLine(" FROM vGoodsSize a");
            cmdText.AppendLine(" WHERE Goods_No = @Goosd_No AND Size = @Size ");

            List<IDataParameter> prms = new List<IDataParameter>();
            IDataParameter prmGoods_No = da.AddParameter("@Goosd_No", DataAccess.DataType.VarChar);
            prmGoods_No.Value = goods_no;
            prms.Add(prmGoods_No);

            IDataParameter prmSizeName = da.AddParameter("@Size", DataAccess.DataType.VarChar);
            prmSizeName.Value = size;
            prms.Add(prmSizeName);

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = cmdText.ToString();
            cs.Parameters = prms.ToArray();
            cs.CommandType = CommandType.Text;

            object o = da.ExecuteScalar(cs);
            if (o == null) return string.Empty;

            return o.ToString();
        }

        /// <summary>
        /// 判断当前登陆用户是否存在全部的权限
        /// </summary>
        /// <param name="item"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static bool ExistAllRight(string item, string userNo)
        {
            // Returns true when the user has the '全部' row for the item kind. The keys warehouse,
            // customer and brand are matched case-sensitively, and any other key returns true
            // without a query.
            string Strsql = string.Empty;
            switch (item)
            {
                case "warehouse":
                    Strsql = "SELECT COUNT(1) FROM RightWare WHERE UserNo=@UserNo AND Warehouse_No='全部'";
                    break;
                case "customer":
                    Strsql = "SELECT COUNT(1) FROM RightCust WHERE UserNo=@UserNo AND Customer_ID='全部'";
                    break;
                case "brand":
                    Strsql = "SELECT COUNT(1) FROM RightBrand WHERE UserNo=@UserNo AND Brand='全部'";
                    break;

                default:
                    return true;

            }

            // Uses a new Database from DatabaseService rather than DataAccess, with userNo bound
            // as a parameter; one or more matching rows mean full rights.
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand(Strsql);
            db.AddInParameter(cmd, "UserNo", DbType.String, userNo);
            return ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) >= 1;



        }

        /// <summary>
        /// Looks up by the ID column. Returns true with the first match's Data value in value, or
        /// false with value left null.
        /// </summary>
        public static bool GetDataTableValue(DataTable table, string ID, out object value)//获得数据表的值
        {
            return GetDataTableValue(table, "ID", ID, out value);
        }

        public static bool GetDataTableValue(DataTable table, string fieldName, string fieldValue, out object value)
        {
            value = null;
            // Builds a DataTable filter expression, so fieldName must be a column of table and
            // fieldValue is compared as a quoted string. The table also needs a Data column.
            DataRow[] drs = table.Select(string.Format("{0} = '{1}'", fieldName, fieldValue));
            if (drs != null)
            {
                if (drs.Length > 0)
                {
                    value = drs[0]["Data"];
                    return true;
                }
            }

            return false;
        }




        /// <summary>
        /// Passes the two table names to p_GetColDataFromSize as VarChar inputs named RowTable and
        /// ColTable.
        /// </summary>
        public static void AlterRowToCol(DataAccess da, string rowTable, string colTable)
        {
            List<IDataParameter> prms = new List<IDataParameter>();

            IDataParameter prmRowTable = da.AddParameter("RowTable", DataAccess.DataType.VarChar);
            prmRowTable.Direction = ParameterDirection.Input;
            prmRowTable.Value = rowTable;
            prms.Add(prmRowTable);

            IDataParameter prmColTable = da.AddParameter("ColTable", DataAccess.DataType.VarChar);
            prmColTable.Direction = ParameterDirection.Input;
            prmColTable.Value = colTable;
            prms.Add(prmColTable);

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandType = CommandType.StoredProcedure;
            cs.CommandText = "p_GetColDataFromSize";
            cs.Parameters = prms.ToArray();

            da.ExecuteNonQuery(cs);
        }

        /// <summary>
        /// Same call shape as AlterRowToCol, but runs p_GetColDataFromSizeNotDelete.
        /// </summary>
        public static void AlterRowToColEx(DataAccess da, string rowTable, string colTable) {
            List<IDataParameter> prms = new List<IDataParameter>();

            IDataParameter prmRowTable = da.AddParameter("RowTable", DataAccess.DataType.VarChar);
            prmRowTable.Direction = ParameterDirection.Input;
            prmRowTable.Value = rowTable;
            prms.Add(prmRowTable);

            IDataParameter prmColTable = da.AddParameter("ColTable", DataAccess.DataType.VarChar);
            prmColTable.Direction = ParameterDirection.Input;
            prmColTable.Value = colTable;
            prms.Add(prmColTable);

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandType = CommandType.StoredProcedure;
            cs.CommandText = "p_GetColDataFromSizeNotDelete";
            cs.Parameters = prms.ToArray();

            da.ExecuteNonQuery(cs);
        }




        /// <summary>
        /// 获取数码档案数据
        /// </summary>
        /// <param name="da"></param>
        /// <param name="tableName"></param>
        /// <param name="fieldName"></param>
        /// <param name="fieldValue"></param>
        /// <param name="returnFieldName"></param>
        /// <returns></returns>
        public static object GetScaleData(DataAccess da,string tableName,string fieldName,string fieldValue,string returnFieldName)
        {
            // Reads one column of one row from any table. The three names are bracketed with ']'
            // doubled, while the compared value goes in as a VarChar parameter.
            object result = null;
            string sql = string.Format("SELECT [{0}] FROM [{1}] WHERE [{2}] = @Value", EscapeSqlIdentifier(returnFieldName), EscapeSqlIdentifier(tableName), EscapeSqlIdentifier(fieldName));

            List<IDataParameter> prms = new List<IDataParameter>();

            IDataParameter prmValue = da.AddParameter("@Value", DataAccess.DataType.VarChar);
            prmValue.Direction = ParameterDirection.Input;
            prmValue.Value = fieldValue;
            prms.Add(prmValue);

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandType = CommandType.Text;
            cs.CommandText = sql;
            cs.Parameters = prms.ToArray();

            result = da.ExecuteScalar(cs);

            // No row and a NULL value both return string.Empty, so the caller receives either that
            // or the raw column value as object.
            if (result == null) return string.Empty;
            if (result == DBNull.Value) return string.Empty;
            return result;
        }

        /// <summary>
        /// Builds a '##' table with one barcode per goods number, color, length and size found in
        /// colTable, indexed on those four keys, and returns its name. Two more '##' tables hold
        /// the intermediate steps.
        /// </summary>
        public static string GetBarcodeTable(DataAccess da, string colTable)
        {
            StringBuilder sb = new StringBuilder();
            string tableBarcode = GetTmpTableName();
            string tableTmpBarcode = GetTmpTableName();
            string tempBarcode = GetTmpTableName();

            sb.Length = 0;
            // Every matching Barcode row is numbered, so that when several barcodes share the same
            // four keys one can be chosen by its number.
            sb.AppendLine(" SELECT ROW_NUMBER() OVER(ORDER BY Goods_No, ColorID, Long, Size) AS ID,");
            sb.AppendLine("        Goods_No, ColorID, Long, Size, Barcode ");
            sb.AppendLine(" INTO " + tableTmpBarcode);
            sb.AppendLine(" FROM Barcode");
            sb.AppendLine(" WHERE EXISTS( SELECT 1 FROM [" + EscapeSqlIdentifier(colTable) + "]");
            sb.AppendLine("               WHERE Goods_No = Barcode.Goods_No AND ColorID = Barcode.ColorID");
            sb.AppendLine("                 AND Long = Barcode.Long AND Size = Barcode.Size");
            sb.AppendLine("              ) ");
            da.ExecuteNonQuery(sb.ToString());

            //统计出重复的行
            sb.Length = 0;
            // Keeps one row per key, the one with the lowest number; joining back on that number
            // below leaves exactly one barcode per key.
            sb.AppendLine(" SELECT Goods_No, ColorID, Long, Size, MIN(ID) As ID");
            sb.AppendLine(" INTO " + tempBarcode);
            sb.AppendLine(" FROM [" + tableTmpBarcode + "] A");
            sb.AppendLine(" GROUP BY Goods_No, ColorID, Long, Size ");
            da.ExecuteNonQuery(sb.ToString());

            //从表中移除重复的行，只保留第一个货号匹配的 Barcode
            sb.Length = 0;
            sb.AppendLine(" SELECT A.Goods_No, A.ColorID, A.Long, A.Size, A.Barcode");
            sb.AppendLine(" INTO " + tableBarcode);
            sb.AppendLine(" FROM [" + tableTmpBarcode + "] A");
            sb.AppendLine("      INNER JOIN [" + tempBarcode + "] B ON A.ID = B.ID");
            da.ExecuteNonQuery(sb.ToString());


            sb.Length = 0;
            // The composite index lets callers join on all four keys.
            sb.AppendFormat("CREATE INDEX [K_ID] ON [{0}](Goods_No,ColorID,Long,Size ASC)", tableBarcode);
            da.ExecuteNonQuery(sb.ToString());


            return tableBarcode;
        }

        /// <summary>
        /// Like GetBarcodeTable, but colTable.Size holds a size field name, which vGoodsSize
        /// translates into the size label stored in Barcode.Size. The output keeps Barcode's labels
        /// and gets no index.
        /// </summary>
        public static string GetBarcodeTable2(DataAccess da, string colTable)
        {
            StringBuilder sb = new StringBuilder();
            string tableBarcode = GetTmpTableName();
            string tableTmpBarcode = GetTmpTableName();
            string tempBarcode = GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" SELECT ROW_NUMBER() OVER(ORDER BY Goods_No, ColorID, Long, Size) AS ID,");
            sb.AppendLine("        Goods_No, ColorID, Long, Size, Barcode ");
            sb.AppendLine(" INTO " + tableTmpBarcode);
            sb.AppendLine(" FROM Barcode");
            sb.AppendLine(" WHERE EXISTS( SELECT 1 FROM [" + EscapeSqlIdentifier(colTable) + "] AS A");
            sb.AppendLine(" INNER JOIN vGoodsSize vgz ON vgz.Goods_No = A.Goods_No AND vgz.FieldName = A.Size");
            sb.AppendLine("               WHERE A.Goods_No = Barcode.Goods_No AND A.ColorID = Barcode.ColorID");
            sb.AppendLine("                 AND A.Long = Barcode.Long AND vgz.Size = Barcode.Size");
            sb.AppendLine("              ) ");
            da.ExecuteNonQuery(sb.ToString());

            //统计出重复的行
            sb.Length = 0;
            sb.AppendLine(" SELECT Goods_No, ColorID, Long, Size, MIN(ID) As ID");
            sb.AppendLine(" INTO " + tempBarcode);
            sb.AppendLine(" FROM [" + tableTmpBarcode + "] A");
            sb.AppendLine(" GROUP BY Goods_No, ColorID, Long, Size ");
            da.ExecuteNonQuery(sb.ToString());

            //从表中移除重复的行，只保留第一个货号匹配的 Barcode
            sb.Length = 0;
            sb.AppendLine(" SELECT A.Goods_No, A.ColorID, A.Long, A.Size, A.Barcode");
            sb.AppendLine(" INTO " + tableBarcode);
            sb.AppendLine(" FROM [" + tableTmpBarcode + "] A");
            sb.AppendLine("      INNER JOIN [" + tempBarcode + "] B ON A.ID = B.ID");
            da.ExecuteNonQuery(sb.ToString());

            return tableBarcode;
        }

        public static void DropColumnOfTable(DataAccess da, string tableName, string columnName)
        {
            // Drops the column only when it is found in the current database or in tempdb, so
            // regular and '#'/'##' tables are both handled and a missing column is not an error.
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            sb.AppendLine(" DECLARE @IsHaveTable BIT");
            sb.AppendLine(" SET @IsHaveTable = 0");
            sb.AppendLine(" IF EXISTS ( SELECT 1 FROM sysColumns WHERE ID=Object_ID('[{2}]') AND Name='{3}')");
            sb.AppendLine("     SET @IsHaveTable = 1");
            sb.AppendLine(" IF EXISTS ( SELECT 1 FROM tempdb.dbo.sysColumns WHERE ID=Object_ID('tempdb.dbo.[{2}]') AND Name='{3}')");
            sb.AppendLine("     SET @IsHaveTable = 1");
            sb.AppendLine(" IF @IsHaveTable = 1");
            sb.AppendLine("     ALTER TABLE [{0}] DROP COLUMN [{1}]");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            // {0} and {1} sit inside brackets and get ']' doubled. {2} sits inside brackets inside
            // a quoted literal and is escaped both ways; {3} is escaped only as a literal. Table
            // a]b becomes [a]]b] in the ALTER and '[a]]b]' in the lookups.
            cs.CommandText = string.Format(sb.ToString(), EscapeSqlIdentifier(tableName), EscapeSqlIdentifier(columnName), EscapeSqlString(EscapeSqlIdentifier(tableName)), EscapeSqlString(columnName));
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
        }

        /// <summary>
        /// Doubles each single quote for use inside a '...' literal, so O'Neil becomes O''Neil.
        /// Null stays null, which string.Format and concatenation then render as empty text.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Doubles each ']' for use inside [...] identifiers, so a]b becomes a]]b. Null stays null.
        /// </summary>
        private static string EscapeSqlIdentifier(string value)
        {
            return value == null ? null : value.Replace("]", "]]");
        }
    }
}
