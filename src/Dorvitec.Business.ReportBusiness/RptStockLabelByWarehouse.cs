/*
 * Builds a tag-price stock report by warehouse for the current day, following the same InitData,
 * stock, result and size table steps as the customer version. In InitData, an index on ID is added
 * to each filter temp table. GetStock writes one row per size by chaining one SELECT per size
 * column into a single batch. GetResult maps each size code to the goods' size name through
 * vGoodsSize.FieldName and keeps only filtered warehouses. DsCondition and UserNo must be set
 * before Calculate, and all steps share da and sb on a single connection that pssOpenData closes.
 */
using System.Data;
using System;
using System.Text;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptStockLabelByWarehouse
    {
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Name of the temp table of warehouse numbers from GetWarehouseFilterByRight, matched on
        /// its ID column.
        /// </summary>
        private string tbWarehouseFilter;
        private string tbGoodsFilter;
        private DataAccess da;

        /// <summary>
        /// 当前时段，输入类型:DataSet，描述:查询条件
        /// </summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }
        /// <summary>
        /// 当前使用者的工号，输入类型:string，描述:调用此报表的使用者工号.如不提供相关字段导致无法取得报表值
        /// </summary>
        public string UserNo
        {
            set { _UserNo = value; }
        }

        private StringBuilder sb = new StringBuilder();
        private OutItemHelper outItemHelper = new OutItemHelper();
        private int intSizeCount = 0;          // 尺码数
        /// <summary>
        /// When false, GetResult drops rows whose total quantity is zero.
        /// </summary>
        private bool _IsShowNoQtyRecord = false;
        private DateTime EndDate = DateTime.Today;
      
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();

            //载入条件
            da.ManualConnection = true;
            // A manually held connection keeps every statement on one session, so the temp tables
            // stay visible from step to step.
            da.Connection = da.NewConnection();
            if (da.Connection.State == System.Data.ConnectionState.Closed)
            {
                da.Open();
            }
            intSizeCount = Commons.GetSizeCount();

            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], this._UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, this._UserNo);
            }

            // Indexes the ID column, which the EXISTS checks and joins later search by.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));

            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], this._UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, this._UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            // Data above 0 turns the option on, so "1" gives true; a missing row leaves it false,
            // and non-numeric text throws.
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsShowNoQtyRecord'");
            if (drs.Length != 0)
            {
                _IsShowNoQtyRecord = Convert.ToInt32(drs[0]["Data"].ToString()) > 0;
            }

            drs = null;
            //初始化其他自定义项
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);

        }

        /// <summary>
        /// 计算
        /// </summary>
        public DataSet Calculate()
        {
            // 初始化数据(输出设定、查询条件、单据明细临时表等)
            InitData();
      
            return pssOpenData();

        }

        private DataSet pssOpenData()
        {
            #region "取得进出存结果"
            ///*-------------------临时表-------------------*/
            string tbCStock;
            tbCStock = Generic.GetTmpTableName();
            ///*--------------------------------------------*/
            //测试时可关闭与开启
            string strWheDate = outItemHelper.OutItem;

            //统计明细结果
            GetStock(tbCStock);

      
            #endregion

            DataSet dsResult = GetResult(tbCStock);
            DataTable dtSize = Generic.GetSizeTable(da, tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is removed from any current one
            // before Tables.Add.
            if (dtSize.DataSet != null)
                dtSize.DataSet.Tables.Remove(dtSize);
            dtSize.TableName = "SizeClass";
            dsResult.Tables.Add(dtSize);

            // Closes the shared connection, restores automatic handling, and marks all result rows
            // unchanged.
            da.Close();
            da.ManualConnection = false;
            dsResult.AcceptChanges();
            return dsResult;
        }
        /// <summary>
        /// 库存明细
        /// </summary>
        /// <param name="tbCStock">库存明细临时表</param> 
        private void GetStock(string tbCStock)
        {
            sb.Length = 0;
            // If the filter has any row, adds one more with ID '' so the '' warehouse number given
            // to goods without stock passes the ID filters; an empty filter gets no row.
            sb.AppendLine(" INSERT INTO " + tbWarehouseFilter);
            sb.AppendLine(" SELECT TOP 1 '' FROM " + tbWarehouseFilter);
            da.ExecuteNonQuery(sb.ToString());
            sb.Length = 0;
            //结果集
            StockHelper stockHelper = new StockHelper(da);
            string tbStockResult = Generic.GetTmpTableName();
            // Recalculates stock as of today for the filtered goods and warehouses into
            // tbStockResult.
            stockHelper.ReCalcStockByWarehouse(tbGoodsFilter, "ID", tbWarehouseFilter, "ID", System.DateTime.Today, ref tbStockResult);

            #region L<sp_StockStock1>
            // One SELECT per size: the first creates tbCStock with SELECT INTO and later ones
            // INSERT into it. With 3 sizes this gives rows with Size 'S1', 'S2' and 'S3', each
            // totalling its own column. The CAST to VARCHAR(5) makes the created column wide
            // enough for later codes such as 'S10'.
            for (int i = 1; i <= intSizeCount; i++)
            {
                if (i > 1)
                {
                    sb.AppendLine("insert into " + tbCStock);
                }
                sb.AppendLine("select w.Company_ID,ISNULL(a.Warehouse_No,'') Warehouse_No,aa.Goods_No,aa.ColorID,aa.Long");
                sb.AppendFormat(", CAST('S{0}' AS VARCHAR(5)) as Size \n", i.ToString());
                sb.AppendFormat(", SUM(S{0}) as Total \n", i.ToString());
                if (i == 1)
                {
                    sb.AppendLine("into " + tbCStock);
                }

                // Starting from vGoodsColorLong with LEFT JOINs lists every colour and length of
                // the filtered goods, even with no stock; these get warehouse '' and a NULL sum.
                sb.AppendLine(" from vGoodsColorLong aa");
                sb.AppendLine("LEFT JOIN " + tbStockResult + " a  on a.Goods_no=aa.Goods_No and a.ColorId=aa.colorID and a.Long=aa.long");
                sb.AppendLine(" LEFT join Warehouse w on w.Warehouse_No=ISNULL(a.Warehouse_No,'')");
                sb.AppendFormat(" LEFT join {0} tw on tw.ID=a.Warehouse_No", tbWarehouseFilter);	
                sb.AppendFormat(" where Exists(select id from {0} where ID=aa.Goods_No) \n", tbGoodsFilter);
                sb.AppendLine("group by w.Company_ID,ISNULL(a.Warehouse_No,''),aa.Goods_No,aa.ColorID,aa.Long");
            }



            // Runs all per-size statements as one batch, so the table created by the first exists
            // for the inserts that follow.
            da.ExecuteNonQuery(sb.ToString());
            #endregion
        }
            /// <summary>
        /// 取得结果
        /// </summary>
        /// <param name="tbCStock">库存明细临时表</param> 
        private DataSet GetResult(string tbCStock)
        {

            // The size label here is the goods' own size name from vGoodsSize, not the S-code
            // stored in tbCStock.
            string strField = "t1.Warehouse_No AS [仓库编号], w.Warehouse_Na AS [仓库名称], t1.Goods_no AS [货号], g.Goods_Name AS [货品名称], t1.ColorID AS [颜色编号], vgc.Color AS [颜色说明], t1.Long AS [内长], vgz.Size AS 尺码, sum(t1.Total) AS [数量], g.UnitPrice AS [吊牌价], sum(t1.Total*g.UnitPrice) AS [吊牌额], CAST(NULL AS IMAGE) AS [图片]";
            string strGroupBy = "GROUP BY t1.Warehouse_No, w.Warehouse_Na, t1.Goods_no, g.Goods_Name, t1.ColorID, vgc.Color, t1.Long, g.UnitPrice, vgz.Size, vgz.DisplayIndex";
            string strOrderBy = "ORDER BY t1.Warehouse_No, w.Warehouse_Na, t1.Goods_no, g.Goods_Name, t1.ColorID, vgc.Color, t1.Long, g.UnitPrice, vgz.DisplayIndex";
            strField = strField.Replace("#尺码#", "vgz.Size AS 尺码");
            string tbTransform = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" select " + strField);
            sb.AppendLine(" , MIN(g.Size_Class) AS __SizeClass__");
            sb.AppendLine(" into " + tbTransform);
            sb.AppendFormat(" from {0} t1 \n", tbCStock);
            // INNER JOIN, so stock rows whose warehouse number has no Warehouse row are dropped.
            sb.AppendLine("INNER join Warehouse w on w.Warehouse_No=t1.Warehouse_No");
            sb.AppendLine("inner join Goods G on G.Goods_No=t1.Goods_No");
            sb.AppendLine("left join vGoodsColor vgc on vgc.Goods_No=t1.Goods_No and vgc.ColorID=t1.ColorID");
            // Matches the S-code in t1.Size to vGoodsSize.FieldName to get the size name and its
            // DisplayIndex for sorting.
            sb.AppendLine("left join vGoodsSize vgz on vgz.Goods_No = t1.Goods_No and vgz.FieldName = t1.Size");
            sb.AppendFormat(" WHERE Exists(select id from {0} where ID=t1.Warehouse_No) \n", tbWarehouseFilter);	
            sb.AppendLine(strGroupBy);
            // For example, a group whose quantities cancel out to 0, or that has only NULL totals,
            // is removed.
            if (!_IsShowNoQtyRecord)
            {
                sb.AppendLine("having  isnull(sum(t1.Total),0)<>0");
            }
            sb.AppendLine(strOrderBy);
            da.ExecuteNonQuery(sb.ToString());

       
                // The result rows sit in tbTransform, which is turned into the returned paged
                // DataSet.
                return Generic.BuildPageDataTable(da, tbTransform);
         



        }

    }
}
