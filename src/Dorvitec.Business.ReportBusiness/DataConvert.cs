using System;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// RptAbnormalConsumption uses OutItem as the SELECT list and appends GroupItem and OrderItem
    /// verbatim after the WHERE conditions, so whatever text they hold becomes part of that
    /// statement as is.
    /// </summary>
    public class OutItemHelper
    {
        private string _OutItem;
        private string _AsOutItem;
        private string _GroupItem;
        private string _OrderItem;
        private string _ShortGroupItem;
        private string _ShortOrderItem;
        //根据设置的输出项用于查询
        private string _AsGroupItem;
        private string _AsOrderItem;

        public string OutItem
        {
            get { return _OutItem; }
            set { _OutItem = value; }
        }

        public string AsOutItem
        {
            get { return _AsOutItem; }
            set { _AsOutItem = value; }
        }

        public string GroupItem
        {
            get { return _GroupItem; }
            set { _GroupItem = value; }
        }

        public string OrderItem
        {
            get { return _OrderItem; }
            set { _OrderItem = value; }
        }

        public string ShortGroupItem
        {
            get { return _ShortGroupItem; }
            set { _ShortGroupItem = value; }
        }

        public string ShortOrderItem
        {
            get { return _ShortOrderItem; }
            set { _ShortOrderItem = value; }
        }

        public string AsGroupItem
        {
            get { return _AsGroupItem; }
            set { _AsGroupItem = value; }
        }

        public string AsOrderItem
        {
            get { return _AsOrderItem; }
            set { _AsOrderItem = value; }
        }
    }

    /// <summary>
    /// 用于进货统计明细表的表头处理
    /// </summary>
    public class AmountColumn
    {
        private string _SizeColPrev;
        private string _QuantityCol;
        private string _AmountCol;

        public string SizeColPrev
        {
            get { return _SizeColPrev; }
            set { _SizeColPrev = value; }
        }

        public string QuantityCol
        {
            get { return _QuantityCol; }
            set { _QuantityCol = value; }
        }

        public string AmountCol
        {
            get { return _AmountCol; }
            set { _AmountCol = value; }
        }
    }

	public class DataConvert
	{
		#region 转换为Int
		/// <summary>
		/// 将object转换为Int
		/// </summary>
		/// <param name="obj">object</param>
		/// <returns>如果出现异常返回0</returns>
		public static int ToInt(object obj)
		{
			try
			{
                // DBNull is compared by reference and mapped to 0 before it reaches Convert, which
                // would throw InvalidCastException for DBNull. A boxed double 2.5 converts with
                // round-half-to-even, giving 2.
                if (obj == System.DBNull.Value || obj == null)
                    return 0;
				else
					return System.Convert.ToInt32(obj);
			}
			catch
			{
				// Any failure yields 0, so a caller cannot tell a real zero from a failed
				// conversion. For example, the string "12.5" or "abc", or a value outside the
				// Int32 range, all give 0.
				return 0;
			}
		}
		#endregion

        #region 转换为Decimal
		/// <summary>
		/// 将object转换为Decimal
		/// </summary>
		/// <param name="obj">object</param>
		/// <returns>如果出现异常返回0</returns>
		public static decimal ToDecimal(object obj)
		{
			try
			{
                if (obj == System.DBNull.Value || obj == null)
                    return 0;
				else
					return System.Convert.ToDecimal(obj);
			}
			catch
			{
				// Same rule as ToInt: "abc" or an out-of-range value gives 0 instead of an
				// exception.
				return 0;
			}
		}
		#endregion

        #region 转换为String
		/// <summary>
		/// 将object转换为String
		/// </summary>
		/// <param name="obj">object</param>
		/// <returns>如果出现异常返回""</returns>
		public static string ToString(object obj)
		{
			try
			{
                if (obj == System.DBNull.Value || obj == null)
					return string.Empty;
				else
					return System.Convert.ToString(obj);
			}
			catch
			{
				return "";
			}
		}
		#endregion

        #region 转为Bool行
        /// <summary>
        /// Trimmed "1" is true. Any other text goes to Boolean.TryParse, so "True" or "false" in
        /// any letter case parse normally, while "0", "2" or "yes" fail to parse and leave the
        /// result at false.
        /// </summary>
        public static bool ToBool(object obj)
		{
            if (obj == System.DBNull.Value || obj == null)
				return false;
			else
			{
				string re = obj.ToString().Trim();
				if(re=="1")
					return true;
				else
				{
					bool result = false;
					System.Boolean.TryParse(obj.ToString(),out result);
					return result;
				}
			}
		}
        #endregion

		#region 转换为Double
		public static double ToDouble(object obj)
		{
            if (obj == System.DBNull.Value || obj == null)
				return 0;
			else
				return System.Convert.ToDouble(obj);
		}
		#endregion

        #region 转换为Datetime
		/// <summary>
		/// Null and DBNull become DateTime.MinValue. Text that Convert cannot read as a date throws
		/// FormatException.
		/// </summary>
		public static DateTime ToDateTime(object obj)
		{
            if (obj == System.DBNull.Value || obj == null)
                return DateTime.MinValue;
			else
				return System.Convert.ToDateTime(obj);
		}
		#endregion

        #region 转为Guid行
        /// <summary>
        /// Empty text also maps to Guid.Empty. Any other text must be in a format the Guid
        /// constructor accepts, or FormatException is thrown.
        /// </summary>
        public static Guid ToGuid(object obj)
		{
            if (obj == System.DBNull.Value || obj == null)
				return Guid.Empty;
			else
			{
				string sObj = obj.ToString();
				if (string.IsNullOrEmpty(sObj))
					return Guid.Empty;
				else
				    return new Guid(sObj);
			}
		}
        #endregion
	}
}
