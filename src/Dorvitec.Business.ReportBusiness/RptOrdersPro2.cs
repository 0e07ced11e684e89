/*
 * Builds a report that sets order lines (the 订货$ columns) against delivery lines (the 出货$ columns)
 * and their difference (the 欠数$ columns), optionally beside warehouse stock. Calculate first runs
 * InitData, which opens one DataAccess connection, builds permission-limited warehouse, customer
 * and goods filter tables and reads the OutItem settings. pssOpenData then creates an empty
 * staging table, inserts order rows and then delivery rows into it, and fills stock tables when
 * needed. GetResult aggregates everything into the result table. The connection stays open across
 * every step until pssOpenData closes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Torvoza.Common.Dal;
using System.Data.OleDb;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// Set DsCondition and UserNo, then call Calculate; the fields below hold state that InitData
    /// fills and later steps read.
    /// </summary>
    public class RptOrdersPro2
    {
        /// <summary>
        /// Must be set before Calculate; InitData reads its filter and OutItem tables, and both
        /// filter-string methods reread OtherFilter while SQL is built.
        /// </summary>
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Names of the filter tables built in InitData; every order and delivery query checks
        /// membership with EXISTS on their ID column.
        /// </summary>
        private string tbWarehouseFilter;
        private string tbCustomerFilter;
        private string tbGoodsFilter;
        private Dorvitec.DB.DataAccess da;
        /// <summary>
        /// Shared builder for the generated statements; each step sets Length to 0 before
        /// appending, so a step must execute its SQL before the next step starts.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Stays true unless OtherFilter turns it off; when false, GetResult zeroes the 欠数$ columns
        /// of staging rows whose Flag is 1.
        /// </summary>
        private bool _IsCalculateFinishedBill = true;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Number of size columns S1..Sn used in every generated select, insert and update.
        /// </summary>
        private int intSizeCount = Generic.GetMaxSizeCount();

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Must run before any query, because it sets da and the filter-table names that every
        /// later step uses; a null DsCondition fails here.
        /// </summary>
        private void InitData()
        {
            da = new Dorvitec.DB.DataAccess();
            // ManualConnection with an explicit connection keeps one open connection for all
            // following statements, until pssOpenData closes it.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            // Indexes ID because the EXISTS membership tests in both filter strings look rows up
            // by ID.
            da.ExecuteNonQuery(string.Format(@"CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format(@"CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format(@"CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            if (_DsCondition.Tables.Contains("OtherFilter"))
            {
                DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
                DataRow[] drs = dtOtherFilter.Select("ID = 'IsCalculateFinishedBill'");
                if (drs.Length != 0)
                {
                    // Only the first matching row counts; a Data value above 0 gives true, 0 or
                    // less gives false, and a non-numeric value makes Convert.ToInt32 throw.
                    this._IsCalculateFinishedBill = Convert.ToInt32(drs[0]["Data"]) > 0;
                }
            }

            // OutItem is read without a Contains check, so DsCondition must carry that table.
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        public DataSet Calculate()
        {
            InitData();
            return pssOpenData();
        }

        /// <summary>
        /// The order of steps is fixed: the staging table must exist before both inserts, and the
        /// stock tables must exist before GetResult joins them.
        /// </summary>
        private DataSet pssOpenData()
        {
            string tbResult = Generic.GetTmpTableName();
            string tbTempResult = Generic.GetTmpTableName();
            string tbStock = Generic.GetTmpTableName();
            string tbUsableStock = Generic.GetTmpTableName();
            string tbSecurityStock = Generic.GetTmpTableName();

            String strOutItem = this.outItemHelper.OutItem;

            this.CreateTempTable(tbTempResult);

            this.GetOrderData(tbTempResult);
            
            this.GetDeliveryData(tbTempResult);

            

            // Stock is only computed when an output item mentions 库存; GetStock then decides which
            // of its two tables to fill.
            if (strOutItem.Contains("库存"))
            {
                this.GetStock(tbStock, tbUsableStock);
            }

            DataSet dsResult = this.GetResult(tbResult, tbTempResult, tbStock, tbUsableStock);

            DataTable dtSizeClass = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached from any current owner
            // before being added as SizeClass.
            if (dtSizeClass.DataSet != null) dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            dsResult.Tables.Add(dtSizeClass);

            // Ends the connection opened in InitData; nothing after this point queries the
            // database.
            da.Close();
            da.ManualConnection = false;

            dsResult.AcceptChanges();
            return dsResult;
        }

        /// <summary>
        /// 创建中间表
        /// </summary>
        private void CreateTempTable(string tbTempResult)
        {
            sb.Length = 0;
            // SELECT TOP 0 ... INTO creates the staging table with the source columns' types and
            // no rows; the CASTs force Flag to INT and the amount and discount columns to
            // DECIMAL(20,4).
            sb.AppendLine("select top 0 a.Customer_ID,a.Type, CAST(a.Flag AS INT) AS Flag, b.Goods_No,c.ColorID,c.Long");

            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "订货$"));
            sb.AppendLine(",b.Quantity as 订货$数量,CAST(0 AS DECIMAL(20,4)) as  订货$结算额");
            // Neither insert below fills the 结算价 or 结算折扣 columns, so they stay NULL in every
            // staging row.
            sb.AppendLine(",b.Unitprice as 订货$结算价, CAST(0 AS DECIMAL(20,4)) as 订货$结算折扣");

            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "出货$"));
            sb.AppendLine(",b.Quantity as 出货$数量,CAST(0 AS DECIMAL(20,4)) as  出货$结算额");
            sb.AppendLine(",b.Unitprice as 出货$结算价, CAST(0 AS DECIMAL(20,4)) as 出货$结算折扣");

            sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "c.", "欠数$"));
            sb.AppendLine(",b.Quantity as 欠数$数量,CAST(0 AS DECIMAL(20,4)) as  欠数$结算额");
             
            sb.AppendLine("into " + tbTempResult);
            sb.AppendLine("from Orders a,OrderGoods b,OrderDetail c ");
            da.ExecuteNonQuery(sb.ToString());
         }

        /// <summary>
        /// 获取订货数据
        /// </summary>
        private void GetOrderData(string tbTempResult)
        {
            sb.Length = 0;
            // Each order group is written once into both the 订货$ and the 欠数$ columns of the same
            // row, so the owed figures start equal to the ordered ones.
            sb.AppendLine("insert into " + tbTempResult);
          
            sb.AppendLine("(Customer_ID,Type, Flag, Goods_No,ColorID,Long");

            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "订货$"));
            sb.AppendLine(",订货$数量,订货$结算额");

            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "欠数$"));
            sb.AppendLine(",欠数$数量,欠数$结算额)");

            sb.AppendLine("select a.Customer_ID,a.Type, ISNULL(a.Flag, 0) AS Flag, b.Goods_No,c.ColorID,c.Long");
            //订货
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            // The amount multiplies the summed size quantities by the line's UnitPrice inside the
            // SUM.
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));

            //欠数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));

            sb.AppendLine("from Orders a");
            sb.AppendLine("inner join OrderGoods b on a.OrderID=b.OrderID");
            sb.AppendLine("inner join OrderDetail c on b.OrderGoodsID=c.OrderGoodsID");
            // WHERE 1 = 1 lets every line from GetOrdersFilterString begin with AND.
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(GetOrdersFilterString());
            sb.AppendLine("group by a.Customer_ID,a.Type, a.Flag, b.Goods_No,c.ColorID,c.Long");

            da.ExecuteNonQuery(sb.ToString());
        }

        /// <summary>
        /// 获取出货数据
        /// </summary>
        private void GetDeliveryData(string tbTempResult)
        {
            sb.Length = 0;
            sb.AppendLine("insert into " + tbTempResult);
            sb.AppendLine("(Customer_ID,Type,Flag,Goods_No,ColorID,Long");

            
            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "出货$"));
            sb.AppendLine(",出货$数量,出货$结算额");

            sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "欠数$"));
            sb.AppendLine(",欠数$数量,欠数$结算额)");

            // The delivery's Mode goes into the Type column, and Flag is taken from the linked
            // order, 0 when there is none.
            sb.AppendLine("select a.Customer_ID,a.Mode,ISNULL(d.Flag,0),b.Goods_No,c.ColorID,c.Long");

            //出货
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "c."));

            //欠数
            sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "-c.", ""));
            sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount, "-c."));
            sb.AppendFormat(",sum({0}*b.UnitPrice) as Amount \n", SizeField.GetSizeAddField(intSizeCount, "-c."));

            sb.AppendLine("from Delivery a");
            sb.AppendLine("inner join DeliveryGoods b on a.DeliveryID=b.DeliveryID");
            sb.AppendLine("inner join DeliveryDetail c on b.DeliveryGoodsID=c.DeliveryGoodsID");
            // A left join, so deliveries without a matching order still count, with Flag 0.
            sb.AppendLine("left  join Orders d on a.OrderID=d.OrderID");
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(GetDeliveryFilterString(tbTempResult));
            sb.AppendLine("group by a.Customer_ID,a.Mode,ISNULL(d.Flag,0),b.Goods_No,c.ColorID,c.Long");

            da.ExecuteNonQuery(sb.ToString());



        }

        /// <summary>
        /// 获取库存数据
        /// </summary>
        private void GetStock(string tbStock, string tbUseableStock)
        {
            // tbNowStock is passed by ref to StockHelper; the select that follows reads whatever
            // table name it holds after the call.
            string tbNowStock = Generic.GetTmpTableName();
            string strOutItem = this.outItemHelper.OutItem;

            StockHelper stockHelper = new StockHelper(da);
            if (strOutItem.Contains("仓库库存") || strOutItem.Contains("库存欠数差异"))
            {
                // Computes stock as of today for the permitted goods and warehouses, then
                // collapses warehouses into one row per Goods_No, ColorID and Long.
                stockHelper.ReCalcStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", DateTime.Today, ref tbNowStock);
                sb.Length = 0;
                sb.AppendLine("select Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount,"",""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount,""));
                sb.AppendLine("into " + tbStock);
                sb.AppendLine("from " + tbNowStock);
                sb.AppendLine("group by Goods_No,ColorID,Long");
                da.ExecuteNonQuery(sb.ToString());
                // The intermediate stock table is dropped once its totals are copied into tbStock.
                da.ExecuteNonQuery("DROP TABLE " + tbNowStock);
            }

            if (strOutItem.Contains("仓库可用库存"))
            {
                // Same shape as the branch above, but fed by the usable-stock calculation and
                // written to tbUseableStock.
                stockHelper.ReCalcUsableStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", ref tbNowStock);
                sb.Length = 0;
                sb.AppendLine("select Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendFormat(",{0} as Quantity \n", SizeField.GetSizeSumField(intSizeCount,""));
                sb.AppendLine("into " + tbUseableStock);
                sb.AppendLine("from " + tbNowStock);
                sb.AppendLine("group by Goods_No,ColorID,Long");
                da.ExecuteNonQuery(sb.ToString());
                da.ExecuteNonQuery("DROP TABLE " + tbNowStock);
            }
        }

        /// <summary>
        /// 组装结果集
        /// </summary>
        private DataSet GetResult(string tbResult, string tbTempResult, string tbStock, string tbUsableStock)
        {
            // Turns the OutItem text into the final select list. Marker items set the Having flags
            // and add aggregate columns, stock is regrouped to the output key, and one SELECT INTO
            // builds the result table.
            string strOutItem = this.outItemHelper.OutItem;
            string tbTempStock = Generic.GetTmpTableName();
            string tbTempUStock = Generic.GetTmpTableName();

            string strKeyStock2 = "";
            string strKeyStock3 = "";
            bool HavingSize = false;
            bool HavingQuantity = false;
            bool HavingAmount = false;
            bool HavingGuideAmount = false;
            bool HavingCustomerAmount = false;
            bool HavingStock = false;
            bool HavingUStock = false;
            bool HavingSocStock = false;

            // Normalises ", " to "," so removing a marker leaves ",," that can be collapsed: "x,
            // #数量#, y" becomes "x,#数量#,y", then "x,,y", then "x,y".
            strOutItem = strOutItem.Replace(", ", ",");
            if (strOutItem.Contains("#尺码#"))
            {
                HavingSize = true;
                strOutItem = strOutItem.Replace("#尺码#", "");
                strOutItem = strOutItem.Replace(",,", ",");
            }
            if (strOutItem.Contains("#数量#"))
            {
                HavingQuantity = true;
                strOutItem = strOutItem.Replace("#数量#", "");
                strOutItem = strOutItem.Replace(",,", ",");
            }
            if (strOutItem.Contains("#吊牌额#"))
            {
                HavingAmount = true;
                strOutItem = strOutItem.Replace("#吊牌额#", "");
                strOutItem = strOutItem.Replace(",,", ",");
            }
            if (strOutItem.Contains("#渠道吊牌额#"))
            {
                HavingCustomerAmount = true;
                strOutItem = strOutItem.Replace("#渠道吊牌额#", "");
                strOutItem = strOutItem.Replace(",,", ",");
            }
            if (strOutItem.Contains("#结算额#"))
            {
                HavingGuideAmount = true;
                strOutItem = strOutItem.Replace("#结算额#", "");
                strOutItem = strOutItem.Replace(",,", ",");
            }
            if (strOutItem.Contains("#仓库库存#"))
            {
                HavingStock = true;
                strOutItem = strOutItem.Replace("#仓库库存#", "");
                strOutItem = strOutItem.Replace(",,", ",");
            }
            if (strOutItem.Contains("#仓库可用库存#"))
            {
                HavingUStock = true;
                strOutItem = strOutItem.Replace("#仓库可用库存#", "");
                strOutItem = strOutItem.Replace(",,", ",");
            }
            if (strOutItem.Contains("#库存欠数差异#"))
            {
                HavingSocStock = true;
                strOutItem = strOutItem.Replace("#库存欠数差异#", "");
                strOutItem = strOutItem.Replace(",,", ",");
            }
            // Drops the comma left behind when the last item was a marker, e.g. "x,#数量#" becomes
            // "x," and then "x".
            if (strOutItem.Length > 0 && strOutItem.Substring(strOutItem.Length - 1, 1) == ",") strOutItem = strOutItem.Remove(strOutItem.Length - 1, 1);


            // Stock columns use max because a key's single stock row is repeated on every matching
            // t1 row; a sum would count it once per joined row.
            if (HavingSize)
            {
                strOutItem = strOutItem + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.订货$", "订货$");
                strOutItem = strOutItem + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.出货$", "出货$");
                strOutItem = strOutItem + "," + SizeField.GetSizeSinglSumField(intSizeCount, "t1.欠数$", "欠数$");
                
                for (int i = 1; i <= intSizeCount; i++)
                {
                    if (HavingStock)
                    {
                        strOutItem += String.Format(",max(t2.S{0}) as 仓库库存$S{0} ", i.ToString());
                    }
                    if (HavingUStock)
                    {
                        strOutItem += String.Format(",max(t3.S{0}) as 仓库可用库存$S{0} ", i.ToString());
                    }

                    if (HavingSocStock)
                    {
                        // The per-size difference treats missing stock or owed values as 0: stock
                        // 5 against owed sums of 2 and 1 gives 2.
                        strOutItem += String.Format(",isnull(max(t2.S{0}),0)-isnull(sum(isnull(t1.欠数$S{0},0)),0) as 库存欠数差异$S{0} \n", i.ToString());
                    }
                }
            }

            if (HavingQuantity)
            {
                strOutItem += ",sum(t1.订货$数量) as 订货$数量,sum(t1.出货$数量) as 出货$数量,sum(t1.欠数$数量) as 欠数$数量 \n "; 
                if (HavingStock) strOutItem += ",max(t2.Quantity) as 仓库库存$数量";
                if (HavingUStock) strOutItem += ",max(t3.Quantity) as 仓库可用库存$数量";
                if (HavingSocStock) strOutItem += ",isnull(max(t2.Quantity),0)-isnull(sum(t1.欠数$数量),0) as 库存欠数差异$数量 \n ";
            }

            if (HavingAmount)
            {
                // The 吊牌额 columns multiply quantities by Goods.UnitPrice; the 渠道吊牌额 columns below
                // use the customer-specific DpPriceByRetail from vGoodsDpPrice.
                strOutItem += ",sum(t1.订货$数量*g.UnitPrice) as 订货$吊牌额,sum(t1.出货$数量*g.UnitPrice) as 出货$吊牌额,sum(t1.欠数$数量*g.UnitPrice) as 欠数$吊牌额 \n ";
            }

            if (HavingCustomerAmount)
            {
                strOutItem += ",sum(t1.订货$数量*vdp.DpPriceByRetail) as 订货$渠道吊牌额,sum(t1.出货$数量*vdp.DpPriceByRetail) as 出货$渠道吊牌额,sum(t1.欠数$数量*vdp.DpPriceByRetail) as 欠数$渠道吊牌额 \n ";
            }

            if (HavingGuideAmount)
            {
                strOutItem += ",sum(t1.订货$结算额) as 订货$结算额,sum(t1.出货$结算额) as 出货$结算额,sum(t1.欠数$结算额) as 欠数$结算额";
            }

            // When only markers were given the list starts with a comma from the appended columns,
            // e.g. ",sum(...)", which is stripped here.
            if (strOutItem.Length > 0)
            {
                if (strOutItem[0] == ',')
                {
                    strOutItem = strOutItem.Substring(1);
                }
                if (strOutItem[strOutItem.Length - 1] == ',')
                {
                    strOutItem = strOutItem.Remove(strOutItem.Length - 1);
                }
            }

            // The stock grouping key follows the output by substring: 货号 adds Goods_No, 颜色
            // ColorID, 内长 Long, and the matching t2/t3 join conditions are built alongside.
            string strKey = "";
            if (strOutItem.Contains("货号"))
            {
                strKey = strKey + "Goods_No,";
                strKeyStock2 = strKeyStock2 + " and t2.Goods_No=t1.Goods_No";
                strKeyStock3 = strKeyStock3 + " and t3.Goods_No=t1.Goods_No";
            }
            
            if (strOutItem.Contains("颜色"))
            {
                strKey = strKey + "ColorID,";
                strKeyStock2 = strKeyStock2 + " and t2.ColorID=t1.ColorID";
                strKeyStock3 = strKeyStock3 + " and t3.ColorID=t1.ColorID";
            }
           
            if (strOutItem.Contains("内长"))
            {
                strKey = strKey + "Long,";
                strKeyStock2 = strKeyStock2 + " and t2.Long=t1.Long";
                strKeyStock3 = strKeyStock3 + " and t3.Long=t1.Long";
            }

            sb.Length = 0;
            // The stock snapshots are regrouped to the output key; when both are needed, the two
            // SELECT INTO statements run as one batch.
            if (HavingStock || HavingSocStock)
            {
                sb.AppendLine("select " + strKey);
                sb.AppendLine(SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine(",sum(Quantity) as Quantity");
                sb.AppendLine("into " + tbTempStock);
                sb.AppendLine("from " + tbStock);
                // With an empty key there is no GROUP BY, so the stock becomes one total row that
                // the ON 1=1 join attaches to every t1 row.
                if (strKey.Length > 0) sb.AppendLine("group by " + strKey.Remove(strKey.Length - 1));
            }
            if (HavingUStock)
            {
                sb.AppendLine("select " + strKey);
                sb.AppendLine(SizeField.GetSizeSinglSumField(intSizeCount, "", ""));
                sb.AppendLine(",sum(Quantity) as Quantity");
                sb.AppendLine("into " + tbTempUStock);
                sb.AppendLine("from " + tbUsableStock);
                if (strKey.Length > 0) sb.AppendLine("group by " + strKey.Remove(strKey.Length - 1));
            }
            if (sb.Length > 0) da.ExecuteNonQuery(sb.ToString());

            // Zeroing happens in the staging table before aggregation, so the 欠数$ totals, and any
            // difference built on them, leave out orders with Flag 1 and deliveries linked to such
            // orders.
            if (!this._IsCalculateFinishedBill)
            {
                sb.Length = 0;
                sb.AppendLine("UPDATE " + tbTempResult);
                sb.AppendLine("SET ");
                for (int i = 1; i <= intSizeCount; ++i)
                {
                    sb.AppendFormat("欠数$S{0} = 0, ", i.ToString());
                }
                sb.AppendLine("欠数$数量 = 0");
                sb.AppendLine(",欠数$结算额 = 0");
                sb.AppendLine("WHERE Flag = 1");
                da.ExecuteNonQuery(sb.ToString());
            }

            string tbResult2 = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" select " + strOutItem);
            // __SizeClass__ carries the smallest Goods.Size_Class of each output row.
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbResult2);
            sb.AppendFormat(" from {0} t1 \n", tbTempResult);

            // ON 1=1 lets each key condition start with "and", and leaves a plain cross join when
            // the key is empty.
            if (HavingStock | HavingSocStock) sb.AppendFormat("left join {0} t2 on 1=1 " + strKeyStock2 + " \n ", tbTempStock, "2");
            if (HavingUStock) sb.AppendFormat("left join {0} t3 on 1=1 " + strKeyStock3 + " \n ", tbTempUStock, "3");

            // Inner joins drop staging rows that lack a Goods, goods-color, Customer or
            // vGoodsDpPrice match.
            sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
            sb.AppendLine("inner join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            sb.AppendLine("inner join Customer ct on ct.Customer_ID=t1.Customer_ID");
            sb.AppendLine("inner join vGoodsDpPrice vdp on vdp.Goods_No=t1.Goods_No and vdp.Customer_ID=t1.Customer_ID");

            // GroupItem and OrderItem come from the OutItem settings and are appended verbatim
            // after the joins.
            sb.AppendLine(this.outItemHelper.GroupItem);
            sb.AppendLine(this.outItemHelper.OrderItem);
            da.ExecuteNonQuery(sb.ToString());

            DataSet dsResult = Generic.BuildPageDataTable(da, tbResult2);

            return dsResult;
        }

        private string GetOrdersFilterString()
        {
            // A local builder is used because this runs while the shared sb holds the unfinished
            // insert statement.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("   AND a.Posted = 1");

            sb.AppendFormat("     AND EXISTS (SELECT 1 FROM {0} WHERE ID = a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("     AND EXISTS (SELECT 1 FROM {0} WHERE ID = b.Goods_No) \n", tbGoodsFilter);

            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return sb.ToString();
            }

            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow drOtherFilter in dtOtherFilter.Rows)
            {
                string szData = drOtherFilter["Data"].ToString();

                // IDs are compared in lower case; rows with any other ID are skipped, and dates
                // are embedded as text with single quotes doubled.
                switch (drOtherFilter["ID"].ToString().ToLower())
                {
                    case "orderdatebegin":
                        sb.AppendFormat("     AND a.Order_date >= '{0}' \n", szData.Replace("'", "''"));
                        continue;
                    case "orderdateend":
                        sb.AppendFormat("     AND a.Order_date <= '{0}' \n", szData.Replace("'", "''"));
                        continue;
                    case "type":
                        // An empty type list adds 1 = 2, so no order rows are inserted.
                        if (szData == "")
                        {
                            sb.AppendLine("     AND 1 = 2");
                            continue;
                        }
                        sb.AppendLine("     AND ISNULL(a.Type, '') IN (" + Generic.QuoteInList(szData) + ")");
                        continue;
                }
            }

            return sb.ToString();
        }

        private string GetDeliveryFilterString(string tbTempResult)
        {
            StringBuilder sb = new StringBuilder();

            // Deliveries are limited to posted rows of Type 1 or 2; the "type" filter below is
            // checked against Mode, the value stored as Type.
            sb.AppendLine("       AND a.Posted=1 AND a.Type in (1,2)");

            sb.AppendFormat("     AND EXISTS (SELECT 1 FROM {0} WHERE ID = a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("     AND EXISTS (SELECT 1 FROM {0} WHERE ID = b.Goods_No) \n", tbGoodsFilter);

            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return sb.ToString();
            }

            DataTable dtOtherFilter = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow drOtherFilter in dtOtherFilter.Rows)
            {
                string szData = drOtherFilter["Data"].ToString();

                switch (drOtherFilter["ID"].ToString().ToLower())
                {
                    case "type":
                        if (szData == "")
                        {
                            sb.AppendLine("     AND 1 = 2");
                            continue;
                        }
                        sb.AppendLine("     AND ISNULL(a.Mode, '') IN (" + Generic.QuoteInList(szData) + ")");
                        continue;
                    case "deliverydatebegin":
                        sb.AppendFormat("     AND a.Delivery_Date >= '{0}' \n", szData.Replace("'", "''"));
                        continue;
                    case "deliverydateend":
                        sb.AppendFormat("     AND a.Delivery_Date <= '{0}' \n", szData.Replace("'", "''"));
                        continue;
                }
            }

            return sb.ToString();
        }
    }
}
