/*
 * Looks up, for one store, one goods number and one calendar day, the promotion and discounted
 * price of the latest sale made under a retail promotion, by building parameterized SQL and
 * running it through DataAccess. The table holds at most one row, or none when no such sale
 * exists; a card number, if given, narrows it to that member's sales.
 */
using System;
using System.Data;
using System.Text;
using Dorvitec.DB;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 零售促销
    /// </summary>
    public class SPromoEx7
    {
        /// <summary>
        /// 店铺某日某商品的零售促销价及设定它的零售促销单:
        /// 取当日该店铺零售单中按促销单(CheckSPromoEx/CheckSPromoExSource)成交的该商品最后一笔的折后价
        /// </summary>
        /// <param name="da"></param>
        /// <param name="date">日期</param>
        /// <param name="customerId">店铺</param>
        /// <param name="goodsNo">货号</param>
        /// <param name="vip">会员卡,空则不限</param>
        /// <returns>SPromoID, RetailPrice;无促销时无行</returns>
        public static DataTable GetGoodsRetailPrice(DataAccess da, DateTime date, string customerId, string goodsNo, string vip)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT TOP 1 A.SPromoID, D.DiscountPrice AS RetailPrice");
            sb.AppendLine("FROM SPromoEx A");
            sb.AppendLine("INNER JOIN CheckSPromoEx B ON A.SPromoID = B.SPromoID");
            sb.AppendLine("INNER JOIN [Check] C ON B.CheckID = C.CheckID");
            sb.AppendLine("INNER JOIN CheckGoods D ON C.CheckID = D.CheckID");
            // This join keeps only check lines credited to the same promotion, so other goods on a
            // promoted check don't count.
            sb.AppendLine("INNER JOIN CheckSPromoExSource E ON E.SPromoID = A.SPromoID AND E.CheckGoodsID = D.CheckGoodsID");
            sb.AppendLine("WHERE C.Customer_ID = @Customer_ID AND D.Goods_No = @Goods_No");
            sb.AppendLine("  AND C.CheckDate >= @DateBegin AND C.CheckDate < @DateEnd");
            // The card filter appears only for a non-empty card, yet @Vip is always bound below,
            // with null sent as an empty string.
            if (!string.IsNullOrEmpty(vip)) sb.AppendLine("  AND C.VIP_Card = @Vip");
            // Checks with the same CheckDate fall back to the higher CheckID, so TOP 1 has a fixed
            // choice.
            sb.AppendLine("ORDER BY C.CheckDate DESC, C.CheckID DESC");

            IDataParameter[] parameters = new IDataParameter[] {
                da.AddParameter("@Customer_ID", DataAccess.DataType.VarChar),
                da.AddParameter("@Goods_No", DataAccess.DataType.VarChar),
                da.AddParameter("@DateBegin", DataAccess.DataType.DateTime),
                da.AddParameter("@DateEnd", DataAccess.DataType.DateTime),
                da.AddParameter("@Vip", DataAccess.DataType.VarChar)
            };
            parameters[0].Value = customerId;
            parameters[1].Value = goodsNo;
            // Half-open day window: a time such as 15:30 on a day gives that day's midnight up to,
            // but not including, the next midnight.
            parameters[2].Value = date.Date;
            parameters[3].Value = date.Date.AddDays(1);
            parameters[4].Value = vip == null ? string.Empty : vip;

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = parameters;
            return da.ExecuteQueryDataTable(cs);
        }
    }
}
