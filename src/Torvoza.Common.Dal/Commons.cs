using System;
using Dorvitec.Business.ReportBusiness;

namespace Torvoza.Common.Dal
{
    public class Commons
    {
        /// <summary>
        /// 尺码列 S1..Sn 的个数,同 Generic.GetMaxSizeCount()
        /// </summary>
        public static int GetSizeCount()
        {
            // Adds nothing to Generic.GetMaxSizeCount(); its result and failures pass through.
            return Generic.GetMaxSizeCount();
        }
    }
}
