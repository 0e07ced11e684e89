/*
 * Builds a per-goods cost table as of a given date, either overall or for one company. Both
 * methods first make sure the goods list has a Goods_No column. They then check for saved cost
 * rows on that date: with none, a stored procedure fills the result table; otherwise rows are
 * selected from a table named after the date and joined to the goods list. The result table is
 * then indexed on Goods_No, and every statement goes through the one shared DataAccess.
 */
using System;
using System.Text;

using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
	public class CostHelper
	{
		/// <summary>
		/// Runs every statement; either built here from a connection string or supplied by the
		/// caller.
		/// </summary>
		private DataAccess _sqlHelper;

		public CostHelper( string connectionString )
		{
			_sqlHelper = new DataAccess();
			_sqlHelper.ConnectionString = connectionString;
		}

		public CostHelper( DataAccess sqlHelper )
		{
			 _sqlHelper=sqlHelper;
		}

		/// <summary>
		/// Returns false only when goodsTable is null or empty, before any SQL runs, and true
		/// otherwise. resultTable is ref: when null or empty it receives a generated name, so the
		/// caller learns where the rows went.
		/// </summary>
		public bool CalCost(string goodsTable ,string goodsIDFieldName,DateTime endDate,ref string resultTable)
        {
            StringBuilder strSql=new StringBuilder();

            if (goodsTable == null || goodsTable == "")
                return false ;

            if (resultTable == null || resultTable == "")
                resultTable = Generic.GetTmpTableName();

            // The check ignores case, so "GOODS_NO" uses the table as it is; any other field is
            // copied as distinct values under the name Goods_No, which the procedure call and the
            // join rely on.
            if (goodsIDFieldName.ToLower() != "goods_no") 
            {
                string result= Generic.GetTmpTableName();

                strSql.Length=0;
                strSql.AppendLine (string.Format ("SELECT DISTINCT {0} AS [Goods_No] INTO {1} FROM {2} ",goodsIDFieldName,result,goodsTable)); 
                _sqlHelper.ExecuteNonQuery (strSql.ToString() );

                goodsTable=result;
            }

            strSql.Length=0;
            strSql.AppendLine (string.Format ("SELECT Count(*) FROM Cost "));
            strSql.AppendLine (string.Format ("WHERE SaveDate='{0}' ",endDate.ToShortDateString() )); 
            // A count of "0" means no Cost rows are saved for the date, so the cost is computed by
            // the procedure instead of being read from a saved table.
            if ( _sqlHelper.ExecuteScalar (strSql.ToString()  ).ToString () =="0"   )
            {
                strSql.Length=0;
                strSql.AppendLine (string.Format ("EXEC p_GetCostPrice  '{0}','{1}','','{2}' ",
                    resultTable,goodsTable,endDate.ToShortDateString()) );
            }
            else 
            {
                strSql.Length=0;
                strSql.AppendLine (string.Format ("SELECT A.Goods_No, A.CostPrice, A.Quantity, A.CostAmount Amount")); 
                strSql.AppendLine (string.Format ("INTO {0}",resultTable)); 
                // The table name carries endDate as yyyyMMdd, while the count query and procedure
                // call use the culture's short date pattern.
                strSql.AppendLine (string.Format ("FROM [Cost#{0}] A ",	endDate.ToString ("yyyyMMdd"))); 
                strSql.AppendLine (string.Format ("INNER JOIN {0} B On A.Goods_no =B.Goods_no ",goodsTable)); 
            }
            _sqlHelper.ExecuteNonQuery (strSql.ToString() );
            // Runs after either branch has created resultTable, so both branches must yield a
            // Goods_No column.
            _sqlHelper.ExecuteNonQuery ("CREATE NONCLUSTERED INDEX [IX_Goods_No] ON [dbo].["+resultTable+"](Goods_No ASC)");

            return true;
        }


		public bool CalCompanyCost(string goodsTable ,string goodsIDFieldName, string companyID,DateTime endDate,ref string resultTable)
        {
            StringBuilder strSql=new StringBuilder();

            if (goodsTable == null || goodsTable == "")
                return false ;

            if (companyID == null || companyID == "")
                return false;

            // Doubling apostrophes keeps the ID inside the quoted literals of the count query and
            // procedure call.
            string safeCompanyID = companyID.Replace("'", "''");

            if (resultTable == null || resultTable == "")
                resultTable = Generic.GetTmpTableName();

            if (goodsIDFieldName.ToLower() != "goods_no") 
            {
                string result= Generic.GetTmpTableName();

                strSql.Length=0;
                strSql.AppendLine (string.Format ("SELECT DISTINCT {0} AS [Goods_No] INTO {1} FROM {2} ",goodsIDFieldName,result,goodsTable)); 
                _sqlHelper.ExecuteNonQuery (strSql.ToString() );

                goodsTable=result;
            }

            strSql.Length=0;
            strSql.AppendLine (string.Format ("SELECT Count(*) FROM CompanyCost "));
            strSql.AppendLine (string.Format ("WHERE SaveDate='{0}' AND Company_ID='{1}' ",endDate.ToShortDateString (),safeCompanyID )); 
            if ( _sqlHelper.ExecuteScalar (strSql.ToString()  ).ToString () =="0"   )
            {
                strSql.Length=0;
                strSql.AppendLine (string.Format ("EXEC p_GetCompanyCostPrice  '{0}','{1}','','{2}','{3}' ",
                    resultTable,goodsTable,safeCompanyID,endDate.ToShortDateString()) );
            }
            else 
            {
                strSql.Length=0;
                // Unlike CalCost, quantity is always the constant 0 here.
                strSql.AppendLine (string.Format ("SELECT A.Goods_No, A.CostPrice, 0 Quantity, A.CostAmount Amount")); 
                strSql.AppendLine (string.Format ("INTO {0}",resultTable)); 
                // This name uses the trimmed ID with "]" doubled so it stays inside the brackets;
                // the quoted literals above use the untrimmed ID.
                strSql.AppendLine (string.Format ("FROM [GSCost#{0}#{1}] A ",	endDate.ToString ("yyyyMMdd"),companyID.Trim ().Replace("]", "]]") )); 
                strSql.AppendLine (string.Format ("INNER JOIN {0} B On A.Goods_no =B.Goods_no ",goodsTable)); 
            }
            _sqlHelper.ExecuteNonQuery (strSql.ToString() );
            _sqlHelper.ExecuteNonQuery ("CREATE NONCLUSTERED INDEX [IX_Goods_No] ON [dbo].["+resultTable+"](Goods_No ASC)");

			return true;
        }

	}
}
