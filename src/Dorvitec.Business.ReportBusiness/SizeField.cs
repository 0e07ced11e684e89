/*
 * Builds SQL text for numbered size columns named Prev + "S" + n, for n from 1 to intSizeCount, to
 * compose SELECT lists, sums, CREATE TABLE column definitions and INSERT column lists. List-style
 * methods append ",item" pieces and then strip the first comma. Expression-style methods start
 * from "(0" or "SUM(0", so their text stays valid even for zero sizes. Prev is inserted verbatim,
 * so "a." gives a.S1, and AsName prefixes each alias in the same pattern.
 */
using System.Collections.Generic;

namespace Dorvitec.Business.ReportBusiness
{
    public class SizeField
    {
        #region 生成Size1件……sizeN件
        /// <summary>
        /// 生成Size1件……sizeN件
        /// 
        /// 生成N字段（ISNULL将查询结果为NULL的替换为0）
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="Prev">取前面字段名</param>
        /// <param name="AsName">为生成字段重命名名字</param>
        /// <returns></returns>
        public static string GetSizeField(int intSizeCount, string Prev, string AsName)
        {
            // With 2, "a." and "In" the result is ISNULL(a.S1, 0) AS 'InS1',ISNULL(a.S2, 0) AS
            // 'InS2'.
            string result = "";
            // With intSizeCount 0 or less, the result stays empty and Remove(0, 1) throws
            // ArgumentOutOfRangeException. The same holds for every method here that strips a
            // leading comma.
            for (int i = 1; i <= intSizeCount; i++)
            {
                result += ",ISNULL(" + Prev + "S" + i.ToString() + ", 0) AS '" + AsName + "S" + i.ToString() + "'"; 
            }
            //去掉起始逗号
            return result.Remove(0, 1);
        }
        #endregion

        #region 生成Size1件……sizeN件
        /// <summary>
        /// 生成Size1件……sizeN件
        /// 
        /// 生成N字段（生成N字段不带ISNULL判断，用于明细表中）
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="Prev">取前面字段名</param>
        /// <param name="AsName">为生成字段重命名名字</param>
        /// <returns></returns>
        public static string GetSizeFieldWithoutIsNull(int intSizeCount, string Prev, string AsName)
        {
            string result = "";
            for (int i = 1; i <= intSizeCount; i++)
            {
                // NULL stays NULL because there is no ISNULL. CAST to INT drops any fractional
                // part of a size value.
                result += ",CAST(" + Prev + "S" + i.ToString() + " AS INT) AS '" + AsName + "S" + i.ToString() + "'";
            }
            //去掉起始逗号
            return result.Remove(0, 1);
        }
        #endregion

        #region 生成无前缀Size1件……sizeN件 ，为零
        /// <summary>
        /// 生成无前缀Size1件……sizeN件（为0）
        /// 
        /// 生成N字段（生成N字段不带ISNULL判断，用于明细表中）
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="AsName">为生成字段重命名名字</param>
        /// <returns></returns>
        public static string GetSizeFieldWithZero(int intSizeCount, string AsName)
        {
            string result = "";
            for (int i = 1; i <= intSizeCount; i++)
            {
                // Gives constant zero columns with no source: 2 and "Out" give CAST(0 AS INT) AS
                // 'OutS1',CAST(0 AS INT) AS 'OutS2'.
                result += ",CAST(0 AS INT) AS '" + AsName + "S" + i.ToString() + "'";
            }
            //去掉起始逗号
            return result.Remove(0, 1);
        }
        #endregion

        #region 生成求和SUM(Size1数量)……SUM(sizeN数量)
        /// <summary>
        /// 生成求和SUM(Size1数量)……SUM(sizeN数量)
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="Prev">取前面字段名</param>
        /// <param name="AsName">为生成字段重命名名字</param>
        /// <returns></returns>
        public static string GetSizeSinglSumField(int intSizeCount, string Prev, string AsName)
        {
            string result = "";
            for (int i = 1; i <= intSizeCount; i++)
            {
                // ISNULL wraps the SUM, so a group whose values are all NULL, or an empty
                // aggregate, is shown as 0.
                result += ",ISNULL(SUM(" + Prev + "S" + i.ToString() + "),0) AS '" + AsName + "S" + i.ToString() + "'";
            }
            //去掉起始逗号
            return result.Remove(0, 1);
        }
        #endregion

        #region 生成求和SUM(Size1数量)……SUM(sizeN数量)
        /// <summary>
        /// 生成求和SUM(Size1数量)……SUM(sizeN数量)
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="Prev">取前面字段名</param>
        /// <param name="AsName">为生成字段重命名名字</param>
        /// <param name="suffix">后缀</param>
        /// <returns></returns>
        public static string GetSizeSinglSumField(int intSizeCount, string Prev, string AsName,string suffix)
        {
            string result = "";
            for (int i = 1; i <= intSizeCount; i++)
            {
                // The suffix goes after the size number inside SUM: "a." with "_Qty" reads
                // a.S1_Qty, while the alias stays AsName + "S1".
                result += ",ISNULL(SUM(" + Prev + "S" + i.ToString() + suffix + "),0) AS '" + AsName + "S" + i.ToString() + "'";
            }
            //去掉起始逗号
            return result.Remove(0, 1);
        }
        #endregion

        #region 生成Size1+……+sizeN
        /// <summary>
        /// 生成Size1+……+sizeN
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="Prev">取前面字段名</param>
        /// <returns></returns>
        public static string GetSizeSumField(int intSizeCount, string Prev)
        {
            // One SUM over the row-wise total of all sizes, starting at 0 so that intSizeCount 0
            // gives SUM(0). For example, 2 and "a." give SUM(0+ISNULL(a.S1, 0)+ISNULL(a.S2, 0))
            // with a trailing space.
            string result = "SUM(0";
            for (int i = 1; i <= intSizeCount; i++)
            {
                result += "+ISNULL(" + Prev + "S" + i.ToString() + ", 0)";
            }
            result += ") ";
            return result;
        }
        #endregion

        #region 生成Size1+……+sizeN带Null处理
        /// <summary>
        /// 生成Size1+……+sizeN
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="Prev">取前面字段名</param>
        /// <returns></returns>
        public static string GetSizeAddField(int intSizeCount, string Prev, string AsName)
        {
            string result = "(0";
            for (int i = 1; i <= intSizeCount; i++)
            {
                result += "+ISNULL(" + Prev + "S" + i.ToString() + ", 0)";
            }
            // The alias is added only when AsName has non-whitespace text, and it is wrapped in
            // brackets rather than the single quotes the list methods use.
            result = result + ")" + (string.IsNullOrWhiteSpace(AsName) ? "" : " AS [" + AsName + "]");
            return result;
        }
        #endregion

        #region 生成Size1+……+sizeN带Null处理
        /// <summary>
        /// 生成Size1+……+sizeN带Null处理
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="Prev">取前面字段名</param>
        /// <returns></returns>
        public static string GetSizeAddField(int intSizeCount, string Prev)
        {
            // Same row total without an alias; 0 sizes give (0).
            string result = "(0";
            for (int i = 1; i <= intSizeCount; i++)
            {
                result += "+ISNULL(" + Prev + "S" + i.ToString() + ", 0)";
            }
            result += ")";
            return result;
        }
        #endregion

        #region 生成创建字段sizeN
        /// <summary>
        /// 生成创建字段sizeN
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="Prev">取前面字段名</param>
        /// <returns></returns>
        public static string GetSizeCreateField(int intSizeCount, string Prev)
        {
            string result = "";
            for (int i = 1; i <= intSizeCount; i++)
            {
                // Column definitions for CREATE TABLE: 3 and "In" give InS1 INT NULL,InS2 INT
                // NULL,InS3 INT NULL.
                result += "," + Prev + "S" + i.ToString() + " INT NULL";    
            }
            //去掉起始逗号
            return result.Remove(0, 1);
        }
        #endregion

        #region 生成字段sizeN用于insert操作
        /// <summary>
        /// 生成字段sizeN用于insert操作
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="Prev">取前面字段名</param>
        /// <returns></returns>
        public static string GetSizeFieldForInsert(int intSizeCount, string Prev)
        {
            string result = "";
            for (int i = 1; i <= intSizeCount; i++)
            {
                // Bare column names in the same order and naming as GetSizeCreateField, so with
                // the same Prev the two line up.
                result += "," + Prev + "S" + i.ToString();
            }
            //去掉起始逗号
            return result.Remove(0, 1);
        }
        #endregion

        #region 生成字段sizeN用于insert操作
        /// <summary>
        /// 生成字段sizeN用于insert操作
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="prev">取前面字段名</param>
        /// <returns></returns>
        public static string GetSizeFieldForInsert(int intSizeCount, string prev ,string suffix)
        {
            string result = "";
            for (int i = 1; i <= intSizeCount; i++)
            {
                // The suffix follows each size number: "a." with "_New" gives a.S1_New,a.S2_New.
                result += "," + prev + "S" + i.ToString() + suffix;
            }
            //去掉起始逗号
            return result.Remove(0, 1);
        }
        #endregion

        #region 生成求和Size1,……sizeN
        /// <summary>
        /// 生成求和Size1,……sizeN
        /// </summary>
        /// <param name="intSizeCount"></param>
        /// <param name="prev">取前面字段名</param>
        /// <returns></returns>
        internal static string GetSizeSingleSumField(int intSizeCount, string prev)
        {
            string result = "";
            for (int i = 1; i <= intSizeCount; i++)
            {
                // Here ISNULL sits inside SUM and every alias is fixed to S1..Sn whatever prev is:
                // "a." gives SUM(ISNULL(a.S1,0)) AS S1. A group with rows sums to a number, but an
                // aggregate over no rows still gives NULL.
                result += ",SUM(ISNULL(" + prev + "S" + i.ToString() + ",0)) AS S" + i.ToString() ;
            }
            //去掉起始逗号
            return result.Remove(0, 1);
        }
       #endregion


    }
}
