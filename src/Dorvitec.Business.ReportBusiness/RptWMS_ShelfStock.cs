/*
 * Builds a shelf stock report that totals stored quantity per shelf, goods, colour, length and
 * size, limited by goods and warehouse filters drawn from the user's rights and by optional shelf
 * filters. Callers set DsCondition and UserNo, then call Calculate. Calculate opens a connection,
 * builds the filter tables and output layout, then runs one query per size column into a shared
 * temporary table. A second query joins that table with goods, colour and warehouse data into an
 * output table, which is then paged. All of these steps use one DataAccess object kept in a field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Dorvitec.DB;
using Dorvitec.Business;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptWMS_ShelfStock
    {
        #region  属性声明

        /// <summary>
        /// Must hold an OutItem table because InitData reads it without checking; the GoodsFilter,
        /// WarehouseFilter and OtherFilter tables are optional.
        /// </summary>
        private DataSet _DsCondition { set; get; }
        /// <summary>查询条件（必要）</summary>
        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        private string _UserNo;
        public string UserNo
        {
            set { _UserNo = value; }
        }

        /// <summary>
        /// Name of a table built by Generic from the user's rights; the per-size query matches
        /// against its ID column.
        /// </summary>
        private string tbWarehouseFilter;

        private string tbGoodsFilter;

        private DataAccess da;

        #endregion


        /// <summary>
        /// Uses a manual connection opened once so that every later command shares it. If a filter
        /// table is absent, null is passed and the filter rests only on the user's rights.
        /// </summary>
        private void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed) da.Open();
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter =
                    Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter =
                    Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            // Indexes ID because every per-size query runs an EXISTS lookup on this table by ID.
            da.ExecuteNonQuery(string.Format(
                "CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));
            if (_DsCondition.Tables.Contains("WarehouseFilter"))
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, _DsCondition.Tables["WarehouseFilter"], _UserNo);
            }
            else
            {
                tbWarehouseFilter = Generic.GetWarehouseFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format(
                "CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbWarehouseFilter));
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>计算数据</summary>
        public DataSet Calculate()
        {
            // Must run first, since pssOpenData needs da, both filter table names and
            // outItemHelper.
            InitData();
            return pssOpenData();
        }

        private StringBuilder sb = new StringBuilder();

        private OutItemHelper outItemHelper = new OutItemHelper();
        int intSizeCount = Torvoza.Common.Dal.Commons.GetSizeCount();
        /// <summary>进行实际的报表数据计算.供Calculate调用</summary>
        private DataSet pssOpenData()
        {
            string tmpTableName = Generic.GetTmpTableName();
            // Placeholders: {0} is the INSERT prefix, {1} the size column number, {2} the INTO
            // clause, {3} the shelf filters and {4} the rights filters. DictSize turns column S{1}
            // into a size name, and HAVING drops zero totals.
            string sqlTmp = @"{0}
                    SELECT a.ShelfID,a.Goods_No,a.ColorID,a.Long,s.Size,SUM(a.S{1}) Quantity
                    {2}
                    FROM [WMS_ShelfStockDetail] a      
                        INNER JOIN [Goods] g ON a.Goods_No=g.Goods_No
                        INNER JOIN [DictSize] s ON g.Size_Class=s.Size_Class AND s.FieldName='S{1}'
                        INNER JOIN [WMS_Shelf] ws ON a.ShelfID=ws.ShelfID
                    WHERE 1=1 {3} {4}
                    GROUP BY a.ShelfID,a.Goods_No,a.ColorID,a.Long,s.Size
                    HAVING SUM(a.S{1})<>0
                ";
            // With 3 sizes, pass 1 runs SELECT ... INTO, which creates the temp table from S1.
            // Passes 2 and 3 run INSERT INTO the same table from S2 and S3, so sizes become rows.
            for (int i = 1; i <= intSizeCount; i++)
            {
                List<IDataParameter> psSelect;
                string strFilter;
                // A new parameter list and filter string are built on each pass, because every
                // command receives its own parameter array.
                psSelect = new List<IDataParameter>();
                strFilter = GetOtherFilterString(ref psSelect);
                DataAccess.CommandStruct csOpenData = new DataAccess.CommandStruct();
                // A shelf is kept only when its storage area's warehouse appears in the warehouse
                // filter table, and its goods number in the goods filter table.
                csOpenData.CommandText = string.Format(
                    sqlTmp,
                    i == 1 ? "" : string.Format("INSERT INTO [{0}]", tmpTableName),
                    i, i == 1 ? string.Format("INTO [{0}]", tmpTableName) : "",
                    strFilter,
                    string.Format(
                        @"AND EXISTS(SELECT 0 FROM [{0}] www
                                INNER JOIN WMS_GoodsStorageAreas gsa ON www.ID=gsa.Warehouse_No
                                INNER JOIN WMS_Shelf sss ON gsa.GoodsStorageAreasID=sss.GoodsStorageAreasID
                            WHERE sss.ShelfID=a.ShelfID)
                            AND EXISTS(SELECT 0 FROM [{1}] WHERE ID=a.Goods_No)
                        ", tbWarehouseFilter, tbGoodsFilter)
                 );
                csOpenData.Parameters = psSelect.ToArray();
                csOpenData.CommandType = CommandType.Text;
                da.ExecuteNonQuery(csOpenData);
            }
            string outTableName = Generic.GetTmpTableName();

            // Placeholders: {0} is the output columns, {1} the per-size table, {2} grouping, {3}
            // ordering and {4} the new output table. The inner join on Warehouse excludes rows
            // whose shelf resolves to no warehouse.
            string sqlOutput = @"SELECT {0}
                    INTO [{4}]
                    FROM [{1}] a
                        INNER JOIN [Goods] g ON a.Goods_No=g.Goods_No
                        INNER JOIN [vGoodsColor] clr ON a.Goods_No=clr.Goods_No AND a.ColorID=clr.ColorID

                        LEFT JOIN WMS_Shelf s ON s.ShelfID = a.ShelfID
                        LEFT JOIN WMS_GoodsStorageAreas gsa ON s.GoodsStorageAreasID=gsa.GoodsStorageAreasID
                        INNER JOIN [Warehouse] wt ON gsa.Warehouse_No=wt.Warehouse_No
                        
                    {2}
                    {3}
                ";

            da.ExecuteNonQuery(string.Format(
                sqlOutput, outItemHelper.OutItem, tmpTableName, outItemHelper.GroupItem, outItemHelper.OrderItem, outTableName));

            // Reads the output table into the returned DataSet.
            DataSet dsData = Generic.BuildPageDataTable(da, outTableName);
            return dsData;
        }

        /// <summary>
        /// Each OtherFilter row gives an ID, matched case-insensitively, and a Data value.
        /// "shelfid" and "shelfno" add a LIKE parameter wrapped in %, which makes it a contains
        /// match; other IDs are ignored. The method returns an empty string when the table is
        /// absent.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter")) return "";
            StringBuilder sbFilter = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow drOf in dt.Rows)
            {
                string strData = drOf["Data"].ToString();
                switch (drOf["ID"].ToString().ToLower())
                {
                    case "shelfid":
                        sbFilter.AppendLine("     AND a.ShelfID LIKE @ShelfID");
                        IDataParameter p = da.AddParameter("@ShelfID", DataAccess.DataType.VarChar);
                        p.Value = "%" + strData + "%";
                        lstPs.Add(p);
                        break;
                    case "shelfno":
                        sbFilter.AppendLine("     AND ws.ShelfNo LIKE @ShelfNo");
                        IDataParameter p2 = da.AddParameter("@ShelfNo", DataAccess.DataType.VarChar);
                        p2.Value = "%" + strData + "%";
                        lstPs.Add(p2);
                        break;
                }
            }
            return sbFilter.ToString();
        }

    }

}
