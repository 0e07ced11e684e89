/*
 * Static pass-throughs that hand each object-to-type conversion straight to DataConvert, so
 * callers get exactly its results, including for null or DBNull input.
 */
using System;
using Dorvitec.Business.ReportBusiness;

namespace Torvoza.Core
{
    /// <summary>
    /// 类型转换:与 DataConvert 相同,转交给它
    /// </summary>
    public class ConvertService
    {
        public static string ConvertToString(object obj)
        {
            return DataConvert.ToString(obj);
        }

        public static int ConvertToInt(object obj)
        {
            return DataConvert.ToInt(obj);
        }

        public static DateTime ConvertToDateTime(object obj)
        {
            return DataConvert.ToDateTime(obj);
        }

        public static bool ConvertToBool(object obj)
        {
            return DataConvert.ToBool(obj);
        }
    }
}
