/*
 * Builds a transfer-out notice tracking report that sets posted notice quantities against the
 * posted outbound and inbound documents that follow them. Calculate reads filters and options from
 * the condition DataSet. On one manually held connection it then creates an empty result table and
 * fills it in three passes: notice rows, outbound rows for those notices, and inbound rows for
 * those outbound documents. The passes must run in that order because each later insert keeps only
 * documents whose parent ID is already in the table. Quantities are laid out either as one row per
 * size (vertical) or as one column per size, and signed difference columns let sums give notice
 * minus outbound and outbound minus inbound. GetResult then projects the table through the
 * caller's output, group and order clauses into a paged DataSet, and a size table is added to it.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using Dorvitec.DB;

namespace Dorvitec.Business.ReportBusiness
{
    /// <summary>
    /// 调出通知跟踪表
    /// </summary>
    public class RptShopApplyOutTrack
    {
        /// <summary>
        /// Shared builder for the SQL statements; each method resets it with Length = 0 before
        /// appending.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private DataSet _DsCondition;
        private string _UserNo;
        /// <summary>
        /// Row layout flag read from the IsVertical row of OtherFilter; when false, each size is a
        /// column.
        /// </summary>
        private bool _IsVertical = false;
        private OutItemHelper outItemHelper = new OutItemHelper();
        /// <summary>
        /// Filter table names stay empty when the condition has no such table, and then the
        /// matching EXISTS clause is left out; the goods filter is always assigned by InitData.
        /// </summary>
        private string tbTinShopFilter;
        private string tbGoodsFilter;
        private string tbToutShopFilter;

        /// <summary>
        /// Number of size columns S1..Sn, taken when the object is created; every per-size loop and
        /// column list runs from 1 to this count.
        /// </summary>
        private int intSizeCount = Generic.GetMaxSizeCount();

        /// <summary>
        /// One DataAccess is used for every statement of a Calculate run; it is opened in InitData
        /// and closed at the end of pssOpenData.
        /// </summary>
        private DataAccess da;

        /// <summary>
        /// Must be set before Calculate. InitData reads its OtherFilter and OutItem tables without
        /// checking that they exist, while the three filter tables are optional.
        /// </summary>
        public DataSet DsCondition
        {
            set
            {
                _DsCondition = value;
            }
        }

        /// <summary>
        /// User number passed to the right-checked filter builders; must be set before Calculate.
        /// </summary>
        public string UserNo
        {
            set
            {
                _UserNo = value;
            }
        }

        /// <summary>
        /// Resets the filters and layout so a second Calculate on the same object does not reuse
        /// the previous run's values, then opens the connection and reads the condition tables.
        /// </summary>
        private void InitData()
        {
            tbTinShopFilter = string.Empty;
            tbGoodsFilter = string.Empty;
            tbToutShopFilter = string.Empty;
            _IsVertical = false;

            da = new DataAccess();
            // Manual mode with an explicitly created connection sends every following statement
            // through the same connection until pssOpenData closes it.
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            //客户范围
            if (_DsCondition.Tables.Contains("TinShopFilter"))
            {
                tbTinShopFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["TinShopFilter"], _UserNo);
            }
            //商品范围
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, _DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                // Without a goods filter table, null is passed so the goods range still comes from
                // the user's rights.
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            //仓库范围
            if (_DsCondition.Tables.Contains("ToutShopFilter"))
            {
                tbToutShopFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["ToutShopFilter"], _UserNo);
            }
            //纵向
            DataRow[] drs = _DsCondition.Tables["OtherFilter"].Select("ID = 'IsVertical'");
            // Only the first IsVertical row counts; with no such row the layout stays horizontal.
            if (drs.Length != 0)
            {
                _IsVertical = DataConvert.ToBool(drs[0]["Data"]);
            }
            //输出选项
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }


        /// <summary>
        /// 计算开始
        /// </summary>
        /// <returns></returns>
        public DataSet Calculate()
        {
            // InitData must run first: it opens da and sets the filters and layout that every
            // later step reads.
            InitData();
            //数据重排
            return pssOpenData();
        }

        /// <summary>
        /// Inserts posted notice lines into the result table, filtered by the date range, shop
        /// filters and goods filter, and seeds ShopToutDiff with the notice quantity so that the
        /// outbound rows added later can subtract from it.
        /// </summary>
        private void GetShopApplyOutData(string tbResultData)
        {
            List<IDataParameter> ps = new List<IDataParameter>();
            // The filter text is embedded in the SQL for both branches; the parameters collected
            // in ps are only passed in the horizontal branch.
            string strOtherFilter = GetOtherFilterString(ref ps);

            if (_IsVertical)
            {
                sb.Length = 0;
                sb.AppendFormat("INSERT INTO [{0}]", tbResultData);
                sb.AppendLine("(ShopApplyOutID,Goods_No,ColorID,Long,Size,ShopApplyOut$Total,ShopToutDiff$Total)");
                // The notice quantity goes into both ShopApplyOut$Total and ShopToutDiff$Total.
                // Outbound rows later add the negated outbound quantity to ShopToutDiff, so for
                // notice 10 and outbound 8 the sum is 10 + (-8) = 2.
                sb.AppendLine("SELECT a.ShopApplyOutID,b.Goods_No,c.ColorID,c.Long,s.Size,c.S{0},c.S{0}");
                sb.AppendLine("	    FROM ShopApplyOut a");
                sb.AppendLine("	    INNER JOIN ShopApplyOutGoods b ON a.ShopApplyOutID=b.ShopApplyOutID");
                sb.AppendLine("	    INNER JOIN ShopApplyOutDetail c ON b.ShopApplyOutGoodsID=c.ShopApplyOutGoodsID");
                sb.AppendLine("     INNER JOIN Goods g ON b.Goods_No=g.Goods_No");
                // Joining DictSize on FieldName 'S{i}' turns the column index into the size label
                // of the goods' size class; goods whose size class has no entry for that column
                // produce no row.
                sb.AppendLine("     INNER JOIN DictSize s ON g.Size_Class=s.Size_Class AND s.FieldName='S{0}'");
                // The date conditions test the notice's Esti_Date. The filter table names are
                // substituted while building, so only the S{0} placeholders remain for the loop's
                // string.Format.
                sb.AppendFormat("	    WHERE a.Posted=1 {0}\n", strOtherFilter);
                if (!string.IsNullOrEmpty(tbTinShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.TinShop) \n", tbTinShopFilter);
                }
                if (!string.IsNullOrEmpty(tbToutShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.ToutShop) \n", tbToutShopFilter);
                }
                // The goods filter clause is appended unconditionally, unlike the two shop
                // filters.
                sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=b.Goods_No) \n", tbGoodsFilter);

                string sql = sb.ToString();
                // Runs one INSERT per size column: with intSizeCount 3 the statement runs for S1,
                // S2 and S3. Zero quantities are not skipped here; GetResult later deletes
                // vertical rows whose three totals are all zero.
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // A fresh parameter list is built for each execution, so every command gets
                    // its own parameter objects instead of sharing those in ps.
                    List<IDataParameter> _ps = new List<IDataParameter>();
                    GetOtherFilterString(ref _ps);
                    DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                    cs.CommandText = string.Format(sql, i);
                    cs.Parameters = _ps.ToArray();
                    cs.CommandType = CommandType.Text;
                    da.ExecuteNonQuery(cs);
                }
            }
            else
            {
                sb.Length = 0;
                sb.AppendFormat("INSERT INTO [{0}]", tbResultData);
                sb.AppendLine("(ShopApplyOutID,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "ShopApplyOut$"));
                sb.AppendLine(",ShopApplyOut$Total");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "ShopToutDiff$"));
                sb.AppendLine(",ShopToutDiff$Total)");
                sb.AppendLine("SELECT a.ShopApplyOutID,b.Goods_No,c.ColorID,c.Long");
                // The select list mirrors the insert list: per-size and total quantities twice,
                // with the second copy seeding the ShopToutDiff columns with the notice quantity,
                // grouped per notice, goods, colour and length.
                sb.AppendLine("," + SizeField.GetSizeSingleSumField(intSizeCount, ""));
                sb.AppendFormat("," + SizeField.GetSizeSumField(intSizeCount, ""));
                sb.AppendLine("," + SizeField.GetSizeSingleSumField(intSizeCount, ""));
                sb.AppendFormat("," + SizeField.GetSizeSumField(intSizeCount, ""));
                sb.AppendLine("	    FROM ShopApplyOut a");
                sb.AppendLine("	    INNER JOIN ShopApplyOutGoods b ON a.ShopApplyOutID=b.ShopApplyOutID");
                sb.AppendLine("	    INNER JOIN ShopApplyOutDetail c ON b.ShopApplyOutGoodsID=c.ShopApplyOutGoodsID");
                sb.AppendFormat("	    WHERE a.Posted=1 {0}\n", strOtherFilter);
                if (!string.IsNullOrEmpty(tbTinShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.TinShop) \n", tbTinShopFilter);
                }
                if (!string.IsNullOrEmpty(tbToutShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.ToutShop) \n", tbToutShopFilter);
                }
                sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendLine("	    GROUP BY a.ShopApplyOutID,b.Goods_No,c.ColorID,c.Long");

                DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
                cs.CommandText = sb.ToString();
                cs.Parameters = new IDataParameter[ps.Count];
                ps.CopyTo(cs.Parameters);
                cs.CommandType = CommandType.Text;
                da.ExecuteNonQuery(cs);
            }
        }

        /// <summary>
        /// Adds posted outbound lines only for notices already in the result table, so this must
        /// run after GetShopApplyOutData, and the date range applies only through those notices.
        /// Each outbound quantity is recorded as outbound, negated into the outbound difference,
        /// and positive into the inbound difference that inbound rows later reduce.
        /// </summary>
        private void GetShopToutData(string tbResultData)
        {
            if (_IsVertical)
            {
                sb.Length = 0;
                sb.AppendFormat("INSERT INTO [{0}]", tbResultData);
                sb.AppendLine("(ShopApplyOutID,ShopToutID,Goods_No,ColorID,Long,Size,ShopTout$Total,ShopToutDiff$Total,ShopTinDiff$Total)");
                // For outbound 8 and a later inbound 7, ShopTinDiff sums to 8 + (-7) = 1.
                sb.AppendLine("SELECT a.ShopApplyOutID,a.ShopToutID,b.Goods_No,c.ColorID,c.Long,s.Size,c.S{0},(-1)*c.S{0},c.S{0}");
                sb.AppendLine("	    FROM ShopTout a");
                sb.AppendLine("	    INNER JOIN ShopToutGoods b ON a.ShopToutID=b.ShopToutID");
                sb.AppendLine("	    INNER JOIN ShopToutDetail c ON b.ShopToutGoodsID=c.ShopToutGoodsID");
                sb.AppendLine("     INNER JOIN Goods g ON b.Goods_No=g.Goods_No");
                sb.AppendLine("     INNER JOIN DictSize s ON g.Size_Class=s.Size_Class AND s.FieldName='S{0}'");
                // Unlike the notice pass, zero or null size quantities are skipped here.
                sb.AppendLine("	    WHERE a.Posted=1 AND ISNULL(c.S{0},0)<>0");
                sb.AppendFormat("       AND EXISTS (SELECT 1 FROM [{0}] WHERE ShopApplyOutID=a.ShopApplyOutID) \n", tbResultData);
                if (!string.IsNullOrEmpty(tbTinShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.TinShop) \n", tbTinShopFilter);
                }
                if (!string.IsNullOrEmpty(tbToutShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.ToutShop) \n", tbToutShopFilter);
                }
                sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=b.Goods_No) \n", tbGoodsFilter);

                string sql = sb.ToString();
                for (int i = 1; i <= intSizeCount; i++)
                {
                    // No parameters are needed; the same text runs once per size column with its
                    // index substituted.
                    da.ExecuteNonQuery(string.Format(sql, i));
                }
            }
            else
            {
                sb.Length = 0;
                sb.AppendFormat("INSERT INTO [{0}]", tbResultData);
                sb.AppendLine("(ShopApplyOutID,ShopToutID,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "ShopTout$"));
                sb.AppendLine(",ShopTout$Total");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "ShopToutDiff$"));
                sb.AppendLine(",ShopToutDiff$Total");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "ShopTinDiff$"));
                sb.AppendLine(",ShopTinDiff$Total)");
                sb.AppendLine("SELECT a.ShopApplyOutID,a.ShopToutID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSingleSumField(intSizeCount, ""));
                sb.AppendFormat("," + SizeField.GetSizeSumField(intSizeCount, ""));
                // The "(-1)*" prefix negates the second copy of the quantities, which fills the
                // ShopToutDiff columns.
                sb.AppendLine("," + SizeField.GetSizeSingleSumField(intSizeCount, "(-1)*"));
                sb.AppendFormat("," + SizeField.GetSizeSumField(intSizeCount, "(-1)*"));
                sb.AppendLine("," + SizeField.GetSizeSingleSumField(intSizeCount, ""));
                sb.AppendFormat("," + SizeField.GetSizeSumField(intSizeCount, ""));
                sb.AppendLine("	    FROM ShopTout a");
                sb.AppendLine("	    INNER JOIN ShopToutGoods b ON a.ShopToutID=b.ShopToutID");
                sb.AppendLine("	    INNER JOIN ShopToutDetail c ON b.ShopToutGoodsID=c.ShopToutGoodsID");
                sb.AppendLine("     WHERE a.Posted=1");
                sb.AppendFormat("       AND EXISTS (SELECT 1 FROM [{0}] WHERE ShopApplyOutID=a.ShopApplyOutID) \n", tbResultData);
                if (!string.IsNullOrEmpty(tbTinShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.TinShop) \n", tbTinShopFilter);
                }
                if (!string.IsNullOrEmpty(tbToutShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.ToutShop) \n", tbToutShopFilter);
                }
                sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendLine("     GROUP BY a.ShopApplyOutID,a.ShopToutID,b.Goods_No,c.ColorID,c.Long");

                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Adds posted inbound lines whose ShopToutID is already in the result table, so this must
        /// run after GetShopToutData. The notice ID is taken from the joined ShopTout header,
        /// because inbound rows carry none of their own.
        /// </summary>
        private void GetShopTinData(string tbResultData)
        {
            //实际调入数是否从ShopTinCompare中查询
            string ShopTin = "ShopTin";
            sb.Length = 0;
            // Counts user tables named ShopTinCompare; when one exists, goods and detail lines
            // come from ShopTinSSGoods and ShopTinSSDetail instead of ShopTinGoods and
            // ShopTinDetail, while the header stays ShopTin.
            sb.AppendLine("SELECT COUNT(0) FROM sysobjects");
            sb.AppendFormat("WHERE id = OBJECT_ID(N'[{0}]') AND OBJECTPROPERTY(id,N'IsUserTable') = 1", "ShopTinCompare");
            if (Convert.ToInt32(da.ExecuteScalar(sb.ToString())) >= 1)
                ShopTin = "ShopTinSS";

            if (_IsVertical)
            {
                sb.Length = 0;
                sb.AppendFormat("INSERT INTO [{0}]", tbResultData);
                sb.AppendLine("(ShopApplyOutID,ShopToutID,ShopTinID,Goods_No,ColorID,Long,Size,ShopTin$Total,ShopTinDiff$Total)");
                // The inbound quantity is stored positive as ShopTin$Total and negated into
                // ShopTinDiff$Total.
                sb.AppendLine("SELECT tout.ShopApplyOutID,a.ShopToutID,a.ShopTinID,b.Goods_No,c.ColorID,c.Long,s.Size,c.S{0},(-1)*c.S{0}");
                sb.AppendLine("	    FROM ShopTin a");
                sb.AppendFormat("	    INNER JOIN {0}Goods b ON a.ShopTinID=b.ShopTinID \n", ShopTin);
                sb.AppendFormat("	    INNER JOIN {0}Detail c ON b.{0}GoodsID=c.{0}GoodsID \n", ShopTin);
                sb.AppendLine("	    INNER JOIN ShopTout tout ON a.ShopToutID=tout.ShopToutID");
                sb.AppendLine("     INNER JOIN Goods g ON b.Goods_No=g.Goods_No");
                sb.AppendLine("     INNER JOIN DictSize s ON g.Size_Class=s.Size_Class AND s.FieldName='S{0}'");
                sb.AppendLine("	    WHERE a.Posted=1 AND ISNULL(c.S{0},0)<>0");
                sb.AppendFormat("       AND EXISTS (SELECT 1 FROM [{0}] WHERE ShopToutID=a.ShopToutID) \n", tbResultData);
                if (!string.IsNullOrEmpty(tbTinShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.TinShop) \n", tbTinShopFilter);
                }
                if (!string.IsNullOrEmpty(tbToutShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.ToutShop) \n", tbToutShopFilter);
                }
                sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=b.Goods_No) \n", tbGoodsFilter);

                string sql = sb.ToString();
                for (int i = 1; i <= intSizeCount; i++)
                {
                    da.ExecuteNonQuery(string.Format(sql, i));
                }
            }
            else
            {
                sb.Length = 0;
                sb.AppendFormat("INSERT INTO [{0}]", tbResultData);
                sb.AppendLine("(ShopApplyOutID,ShopToutID,ShopTinID,Goods_No,ColorID,Long");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "ShopTin$"));
                sb.AppendLine(",ShopTin$Total");
                sb.AppendLine("," + SizeField.GetSizeFieldForInsert(intSizeCount, "ShopTinDiff$"));
                sb.AppendLine(",ShopTinDiff$Total)");
                sb.AppendLine("SELECT tout.ShopApplyOutID,a.ShopToutID,a.ShopTinID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeSingleSumField(intSizeCount, ""));
                sb.AppendFormat("," + SizeField.GetSizeSumField(intSizeCount, ""));
                // The negated copy fills the ShopTinDiff columns, offsetting the positive values
                // written by the outbound pass.
                sb.AppendLine("," + SizeField.GetSizeSingleSumField(intSizeCount, "(-1)*"));
                sb.AppendFormat("," + SizeField.GetSizeSumField(intSizeCount, "(-1)*"));
                sb.AppendLine("	    FROM ShopTin a");
                sb.AppendFormat("	    INNER JOIN {0}Goods b ON a.ShopTinID=b.ShopTinID \n", ShopTin);
                sb.AppendFormat("	    INNER JOIN {0}Detail c ON b.{0}GoodsID=c.{0}GoodsID \n", ShopTin);
                sb.AppendLine("	    INNER JOIN ShopTout tout ON a.ShopToutID=tout.ShopToutID");
                sb.AppendLine("     WHERE a.Posted=1");
                sb.AppendFormat("       AND EXISTS (SELECT 1 FROM [{0}] WHERE ShopToutID=a.ShopToutID) \n", tbResultData);
                if (!string.IsNullOrEmpty(tbTinShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.TinShop) \n", tbTinShopFilter);
                }
                if (!string.IsNullOrEmpty(tbToutShopFilter))
                {
                    sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=a.ToutShop) \n", tbToutShopFilter);
                }
                sb.AppendFormat("       AND EXISTS (SELECT 1 FROM {0} WHERE ID=b.Goods_No) \n", tbGoodsFilter);
                sb.AppendLine("	    GROUP BY tout.ShopApplyOutID,a.ShopToutID,a.ShopTinID,b.Goods_No,c.ColorID,c.Long");

                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// SELECT TOP 0 ... INTO over a comma join of the source tables creates the result table
        /// with no rows, and each column takes the type of its source column. The NULL casts fix
        /// the types of columns with no source. Both layouts carry ShopToutID and ShopTinID, which
        /// stay null on notice rows.
        /// </summary>
        private void CreateResultTable(string tbResultData)
        {
            if (_IsVertical)
            {
                sb.Length = 0;
                sb.AppendLine("SELECT TOP 0 a.ShopApplyOutID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine(",s.Size,CAST(NULL AS INT) ShopApplyOut$Total");
                sb.AppendLine(",CAST(NULL AS VARCHAR(50)) ShopToutID,CAST(NULL AS INT) ShopTout$Total,CAST(NULL AS INT) ShopToutDiff$Total");
                sb.AppendLine(",CAST(NULL AS VARCHAR(50)) ShopTinID,CAST(NULL AS INT) ShopTin$Total,CAST(NULL AS INT) ShopTinDiff$Total");
                sb.AppendFormat("INTO [{0}] \n", tbResultData);
                sb.AppendLine("	    FROM ShopApplyOut a,ShopApplyOutGoods b,ShopApplyOutDetail c,ShopTout stout,ShopTin stin,DictSize s");

                da.ExecuteNonQuery(sb.ToString());
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine("SELECT TOP 0 a.ShopApplyOutID,b.Goods_No,c.ColorID,c.Long");
                sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "", "ShopApplyOut$"));
                // Each total column takes the type of the source column s1.
                sb.AppendFormat(",s1 as ShopApplyOut$Total \n");
                sb.AppendLine(",CAST(NULL AS VARCHAR(50)) ShopToutID");
                sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "", "ShopTout$"));
                sb.AppendFormat(",s1 as ShopTout$Total \n");
                sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "", "ShopToutDiff$"));
                sb.AppendFormat(",s1 as ShopToutDiff$Total \n");
                sb.AppendLine(",CAST(NULL AS VARCHAR(50)) ShopTinID");
                sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "", "ShopTin$"));
                sb.AppendFormat(",s1 as ShopTin$Total \n");
                sb.AppendLine("," + SizeField.GetSizeFieldWithoutIsNull(intSizeCount, "", "ShopTinDiff$"));
                sb.AppendFormat(",s1 as ShopTinDiff$Total \n");
                sb.AppendFormat("INTO [{0}] \n", tbResultData);
                sb.AppendLine("	FROM ShopApplyOut a,ShopApplyOutGoods b,ShopApplyOutDetail c,ShopTout stout,ShopTin stin");

                da.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Runs the fixed sequence create, notices, outbound, inbound, then aggregate, so every
        /// insert can see the rows it filters on.
        /// </summary>
        private DataSet pssOpenData()
        {
            string tbResultData = Generic.GetTmpTableName();//结果表
            string tbData = Generic.GetTmpTableName();
            string tbDataSum = Generic.GetTmpTableName();
            string tbResultView = Generic.GetTmpTableName();

            //创建结果表，写入列定义
            CreateResultTable(tbResultData);

            //获取调出数
            GetShopApplyOutData(tbResultData);

            //获取实际调出数
            GetShopToutData(tbResultData);

            //获取实际调入数
            GetShopTinData(tbResultData);

            //聚合数据
            DataSet ds = GetResult(tbResultData);

            //获取尺码表
            DataTable dtSizeClass = Generic.GetSizeTable(da, tbResultData, "Goods_No");
            // A DataTable can belong to only one DataSet, so it is detached before being added to
            // ds; otherwise Add throws.
            if (dtSizeClass.DataSet != null) dtSizeClass.DataSet.Tables.Remove(dtSizeClass);
            dtSizeClass.TableName = "SizeClass";
            ds.Tables.Add(dtSizeClass);
            // The connection is closed only after the last query, including the size table lookup.
            da.Close();
            da.ManualConnection = false;

            // Marks all rows unchanged so the caller receives no pending changes.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// Cleans and aligns the result table, then runs the caller's output, group and order
        /// clauses over it into a new table that is returned as a paged DataSet.
        /// </summary>
        private DataSet GetResult(string tbResultData)
        {
            if (_IsVertical)
            {
                sb.Length = 0;
                // In vertical mode a size row is dropped when its notice, outbound and inbound
                // totals are all null or zero, for example a size with 0 on the notice and no
                // outbound or inbound lines.
                sb.AppendFormat("DELETE FROM [{0}] \n", tbResultData);
                sb.AppendLine("WHERE ISNULL(ShopApplyOut$Total,0)=0 AND ISNULL(ShopTout$Total,0)=0 AND ISNULL(ShopTin$Total,0)=0");
                da.ExecuteNonQuery(sb.ToString());
            }

            string OutItem, GroupItem, OrderItem, tbResultView;
            DataSet ds;

            // The "##" prefix names a global temporary table, and the GUID keeps the name unique
            // between runs.
            string tbTemp = "##" + System.Guid.NewGuid().ToString("N");

            //先处理调出时出库通知单号重复产生多个出库单号问题
            sb.Length = 0;
            // For each notice, the MAX ShopToutID and MAX ShopTinID across its rows are written
            // back to all of its rows, including notice rows that held null. For notice N1 with
            // outbound T1 and T2, every N1 row ends up carrying T2, so the later joins give one
            // outbound and one inbound document per notice.
            sb.AppendFormat("SELECT ShopApplyOutID,MAX(ShopToutID) ShopToutID,MAX(ShopTinID) ShopTinID INTO [{0}] FROM [{1}] GROUP BY ShopApplyOutID \n", tbTemp, tbResultData);
            sb.AppendLine("UPDATE A SET A.ShopToutID=B.ShopToutID,A.ShopTinID=B.ShopTinID");
            sb.AppendFormat("FROM {0} A \n", tbResultData);
            sb.AppendFormat("INNER JOIN [{0}] B ON A.ShopApplyOutID=B.ShopApplyOutID", tbTemp);
            da.ExecuteNonQuery(sb.ToString());

            OutItem = outItemHelper.OutItem;
            GroupItem = outItemHelper.GroupItem;
            OrderItem = outItemHelper.OrderItem;

            // "#尺码#" marks where size output goes in the output list.
            if (OutItem.Contains("#尺码#"))
            {
                //尺码替换
                if (_IsVertical)
                {
                    OutItem = OutItem.Replace("#尺码#", "a.Size AS 尺码");
                    // Vertical size grouping is appended to an existing clause, which is expected
                    // to already start with GROUP BY, or starts a new clause.
                    if (GroupItem.Length > 0)
                    { GroupItem += ", a.Size"; }
                    else
                    { GroupItem = "GROUP BY a.Size"; }
                }
                else
                {
                    // In the horizontal layout the placeholder becomes five per-size column lists,
                    // one for each quantity family, each with its own caption prefix.
                    OutItem = OutItem.Replace("#尺码#",
                        SizeField.GetSizeSinglSumField(intSizeCount, "a.ShopApplyOut$", "调出通知$")
                        + "," + SizeField.GetSizeSinglSumField(intSizeCount, "a.ShopTout$", "实际调出$")
                        + "," + SizeField.GetSizeSinglSumField(intSizeCount, "a.ShopToutDiff$", "实际调出差异$")
                        + "," + SizeField.GetSizeSinglSumField(intSizeCount, "a.ShopTin$", "实际调入$")
                        + "," + SizeField.GetSizeSinglSumField(intSizeCount, "a.ShopTinDiff$", "实际调入差异$"));
                }
            }
            if (!_IsVertical)
            {
                // The horizontal layout has total columns rather than single quantity columns, so
                // quantity captions are renamed to the total captions. "实际调出数" does not occur
                // inside "实际调出差异数", so the order of these replacements does not matter.
                OutItem = OutItem.Replace("调出通知单数", "调出通知$合计");
                OutItem = OutItem.Replace("实际调出数", "实际调出$合计");
                OutItem = OutItem.Replace("实际调出差异数", "实际调出差异$合计");
                OutItem = OutItem.Replace("实际调入数", "实际调入$合计");
                OutItem = OutItem.Replace("实际调入差异数", "实际调入差异$合计");

            }

            tbResultView = Generic.GetTmpTableName();
            sb.Length = 0;
            sb.AppendLine(" SELECT " + OutItem);
            sb.AppendLine(" INTO " + tbResultView);
            sb.AppendFormat(" FROM {0} a \n", tbResultData);
            // The INNER JOINs on the notice, Goods and vGoodsColor drop rows without a match; the
            // LEFT JOINs keep rows that have no outbound, inbound or customer record.
            sb.AppendLine(" INNER JOIN ShopApplyOut sao on a.ShopApplyOutID=sao.ShopApplyOutID");
            sb.AppendLine(" LEFT JOIN ShopTout so on a.ShopToutID=so.ShopToutID");
            sb.AppendLine(" LEFT JOIN ShopTin si on a.ShopTinID=si.ShopTinID");
            sb.AppendLine(" INNER JOIN Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" INNER JOIN vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" LEFT JOIN Customer cout on cout.Customer_ID=sao.ToutShop");
            sb.AppendLine(" LEFT JOIN Customer cint on cint.Customer_ID=sao.TinShop");

            // The caller's GROUP BY and ORDER BY text is appended as-is after the joins.
            sb.AppendLine(GroupItem);
            sb.AppendLine(OrderItem);

            da.ExecuteNonQuery(sb.ToString());

            ds = Generic.BuildPageDataTable(da, tbResultView);
            return ds;
        }

        /// <summary>
        /// Builds AND conditions on a.Esti_Date from OtherFilter rows whose ID is datebegin or
        /// dateend, in any letter case, and adds one parameter for each. Other rows, such as
        /// IsVertical, are ignored, and an empty string is returned when there is no OtherFilter
        /// table. Callers must alias the notice table as a.
        /// </summary>
        private string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
                return "";

            // The local builder shadows the field, so calling this in the middle of building a
            // statement leaves the field's contents intact.
            StringBuilder sb = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];

            foreach (DataRow dr in dt.Rows)
            {
                string attVal = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        sb.AppendLine("     AND a.Esti_Date >= @DateBegin");
                        IDataParameter pBegin = da.AddParameter("@DateBegin", DataAccess.DataType.Date);
                        // DateTime.Parse uses the current culture and throws FormatException when
                        // Data is not a date.
                        pBegin.Value = DateTime.Parse(attVal);
                        lstPs.Add(pBegin);
                        break;

                    case "dateend":
                        sb.AppendLine("     AND a.Esti_Date <= @DateEnd");
                        IDataParameter pEnd = da.AddParameter("@DateEnd", DataAccess.DataType.Date);
                        pEnd.Value = DateTime.Parse(attVal);
                        lstPs.Add(pEnd);
                        break;
                }
            }

            return sb.ToString();
        }

    }
}
