/*
 * Builds a report of dressing records for the customers and goods the user may see, with output
 * columns chosen by the caller. Calculate prepares the connection and the customer and goods
 * rights tables in InitData. pssOpenData then copies the filtered bill rows into a temp table,
 * runs the chosen output query over it and pages the result. A size table is added to the returned
 * DataSet as SizeClass before the connection is closed, and the date, bill and posted conditions
 * from OtherFilter are passed as SQL parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Dorvitec.DB;

using Torvoza.Common.Dal;

namespace Dorvitec.Business.ReportBusiness
{
    public class RptDressing
    {
        private DataSet _DsCondition;
        private string _UserNo ;

        public DataSet DsCondition
        {
            set { _DsCondition = value; }
        }

        public string UserNo
        {
            set
            {
                _UserNo = value;
            }
        }
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Replaced in InitData by the helper built from the OutItem table; its OutItem, GroupItem
        /// and OrderItem strings shape the result query.
        /// </summary>
        OutItemHelper outItemHelper = new OutItemHelper();
        int intSizeCount = Commons.GetSizeCount();
        string tbCustomerFilter;
        string tbGoodsFilter;

        DataAccess da;

        /// <summary>
        /// Creates a new connection on each call, then builds the customer and goods rights tables
        /// and indexes their ID columns for the EXISTS checks in GetBillData.
        /// </summary>
        void InitData()
        {
            //-----初始化DataAccess信息-----
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();

            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }

            //-----取得客户对应的权限-----
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da,_DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));

            //-----取得商品对应的权限-----
            if (_DsCondition.Tables.Contains("GoodsFilter"))
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da,_DsCondition.Tables["GoodsFilter"], _UserNo);
            }
            else
            {
                tbGoodsFilter = Generic.GetGoodsFilterByRight(da, null, _UserNo);
            }
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbGoodsFilter));

            //-----取得要输出的项目-----
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// InitData must run before pssOpenData, which needs the connection, both filter tables and
        /// the output items.
        /// </summary>
        public DataSet Calculate()
        {
            InitData();

            return pssOpenData();
        }

        DataSet pssOpenData()
        {
            string tbBillData = Generic.GetTmpTableName();       //临时存储查询条件得到的修饰单数据
            string tbRealCostPrice = Generic.GetTmpTableName();
            string tbCompanyCostPrice = Generic.GetTmpTableName();
            
            string outItem = outItemHelper.OutItem;
            GetBillData(tbBillData); 
            DataSet dsResult = GetResult(tbBillData, tbRealCostPrice, tbCompanyCostPrice);

            //增加“显示用的规格表”
            DataTable dt = Generic.GetSizeTable(da,tbGoodsFilter);
            // A DataTable can belong to only one DataSet, so it is detached from any DataSet it
            // came in before being added to the result.
            if (dt.DataSet != null) dt.DataSet.Tables.Remove(dt);
            dt.TableName = "SizeClass";
            dsResult.Tables.Add(dt);

            da.Close();
            da.ManualConnection = false;

            // AcceptChanges marks every row as unchanged, so the returned DataSet reports no
            // pending edits.
            dsResult.AcceptChanges();

            return dsResult;
        }

        #region 获取单据数据
        void GetBillData(string tbBillData)
        {
            // The parameters collected by GetOtherFilterString travel with the command, so the @
            // names in the filter text resolve.
            List<IDataParameter> lstPs = new List<IDataParameter>();

            string other = GetOtherFilterString(ref  lstPs);

            sb.Length = 0;
            // The GROUP BY over every selected column merges identical record rows; Remark is cast
            // to VarChar(200) so it can be grouped, and IsBuy = 1 is turned into text.
            sb.AppendLine("select a.DressingID,a.Manual_ID,a.[Dressing_Date],CAST(a.Dressing_Time AS Time(0)) AS Dressing_Time,a.Customer_ID,a.VIP,a.BuisnessManID ");
            sb.AppendLine(",b.UnitPrice,CAST(a.Remark AS VarChar(200)) AS Remark,a.Input_Date,a.PostedDate,a.Operator,a.Postuser");
            sb.AppendLine(", (CASE WHEN b.IsBuy = 1 THEN N'是' Else '否' END) AS IsBuy,b.DressingPrice,b.DressingMaterial,b.DressingPattern,b.DressingColour,b.DressingSalePolicy");
            sb.AppendLine(",b.CheckID,b.Grade,b.Goods_no,b.[ColorID],b.[Long],b.Size,b.Quantity");
            sb.AppendLine("into " + tbBillData);
            sb.AppendLine("FROM Dressing a ");
            sb.AppendLine("INNER JOIN DressingRecord b ON a.DressingID=b.DressingID ");
            sb.AppendLine("INNER JOIN Customer ct ON ct.Customer_ID = a.Customer_ID ");
            sb.AppendLine("where 1=1 ");
            sb.AppendFormat("and Exists (select 1 from {0} where ID=a.Customer_ID) \n", tbCustomerFilter);
            sb.AppendFormat("and Exists (select 1 from {0} where ID=b.Goods_No) \n", tbGoodsFilter);
            sb.AppendLine(other);
            sb.AppendLine("group by a.DressingID,a.Manual_ID,a.[Dressing_Date],CAST(a.Dressing_Time AS Time(0)),a.Customer_ID,a.BuisnessManID,a.VIP,a.Input_Date,a.PostedDate,a.Operator,a.Postuser,b.DressingPrice,b.DressingMaterial,b.DressingPattern,b.DressingColour,b.DressingSalePolicy");
            sb.AppendLine(",b.UnitPrice ,CAST(a.Remark AS VarChar(200)), b.IsBuy");
            sb.AppendLine(",b.CheckID,b.Grade,b.Goods_no,b.[ColorID],b.[Long],b.Size,b.Quantity");

            DataAccess.CommandStruct cs = new DataAccess.CommandStruct();
            cs.CommandText = sb.ToString();
            cs.Parameters = lstPs.ToArray();
            cs.CommandType = CommandType.Text;
            da.ExecuteNonQuery(cs);
        }
        #endregion

        #region 获取结果数据集
        DataSet GetResult(string tbBillData, string tbRealCostPrice, string tbCompanyCostPrice)
        {
            string outItem = outItemHelper.OutItem;
            string sharpItem = outItemHelper.GroupItem;
            string orderItem = outItemHelper.OrderItem;

            // The #尺码# token in the output list stands for the size column: it is swapped for
            // vgz.Size, and DisplayIndex is added to grouping and ordering, opening the GROUP BY
            // or ORDER BY clause when the helper supplied none, so sizes sort by display order.
            if (outItem.Contains("#尺码#"))
            {
                outItem = outItem.Replace("#尺码#", "vgz.Size AS 尺码");

                if (sharpItem.Length > 0)
                {
                    sharpItem += ", vgz.Size, vgz.DisplayIndex";
                }
                else
                {
                    sharpItem = "GROUP BY vgz.Size, vgz.DisplayIndex";
                }

                if (orderItem.Length > 0)
                {
                    orderItem += ", vgz.DisplayIndex";
                }
                else
                {
                    orderItem = "ORDER BY vgz.DisplayIndex";
                }
            }

            string tbResult = Generic.GetTmpTableName();

            sb.Length = 0;
            sb.AppendLine(" select " + outItem);
            sb.AppendLine(" into " + tbResult);
            sb.AppendFormat(" from {0} a \n", tbBillData);
            sb.AppendLine(" inner join Goods G on G.Goods_No=a.Goods_No");
            sb.AppendLine(" inner join vGoodsColor vgc on vgc.Goods_No=a.Goods_No and vgc.ColorID=a.ColorID");
            sb.AppendLine(" INNER JOIN Customer ct ON ct.Customer_ID = a.Customer_ID");
            // INNER joins to VIP and business man drop bill rows without a match there; the size
            // view is LEFT joined on the record's Size field name, so rows without a size match
            // keep a NULL size.
            sb.AppendLine(" INNER JOIN CustomerVIP v ON v.VIP = a.VIP");
            sb.AppendLine(" INNER JOIN BuisnessMan b ON b.BuisnessManID = a.BuisnessManID");
            sb.AppendLine(" LEFT JOIN vGoodsSize vgz ON vgz.Goods_No = a.Goods_No AND vgz.FieldName = a.Size");
            sb.AppendLine(sharpItem);
            sb.AppendLine(orderItem);

            da.ExecuteNonQuery(sb.ToString());

            DataSet data = Generic.BuildPageDataTable(da,tbResult);

            return data;
        }
        #endregion

        #region 拼“其他查询条件”
        /// <summary>
        /// Returns extra WHERE conditions, each starting with AND, and adds a matching parameter to
        /// lstPs; returns an empty string when there is no OtherFilter table. IDs match
        /// case-insensitively and unknown IDs are ignored. A bill ID becomes a contains match, e.g.
        /// 123 gives %123%; unparsable date or posted values make DateTime.Parse or int.Parse
        /// throw.
        /// </summary>
        string GetOtherFilterString(ref List<IDataParameter> lstPs)
        {
            if (!_DsCondition.Tables.Contains("OtherFilter"))
            {
                return "";
            }

            StringBuilder filter = new StringBuilder();
            DataTable dt = _DsCondition.Tables["OtherFilter"];
            foreach (DataRow dr in dt.Rows)
            {
                string value = dr["Data"].ToString();
                switch (dr["ID"].ToString().ToLower())
                {
                    case "datebegin":
                        filter.AppendLine("     AND a.Dressing_Date >= @DateBegin");
                        IDataParameter pIDBegin = da.AddParameter("@DateBegin", DataAccess.DataType.DateTime);
                        pIDBegin.Value = DateTime.Parse(value);
                        lstPs.Add(pIDBegin);
                        break;
                    case "dateend":
                        filter.AppendLine("     AND a.Dressing_Date <= @DateEnd");
                        IDataParameter pIDEnd = da.AddParameter("@DateEnd", DataAccess.DataType.DateTime);
                        pIDEnd.Value = DateTime.Parse(value);
                        lstPs.Add(pIDEnd);
                        break;
                    case "billid":
                        filter.AppendLine("     AND a.DressingID LIKE @PdstockID");
                        IDataParameter pIDbillid = da.AddParameter("@PdstockID", DataAccess.DataType.String);
                        pIDbillid.Value = "%" + value + "%";
                        lstPs.Add(pIDbillid);
                        break;
                    case "posted":
                        // A null Posted value counts as 0.
                        filter.AppendLine("     AND ISNULL(a.Posted, 0) =  @Posted");
                        IDataParameter pIDPosted = da.AddParameter("@Posted", DataAccess.DataType.Int);
                        pIDPosted.Value = int.Parse(value);
                        lstPs.Add(pIDPosted);
                        break;
                }
            }

            return filter.ToString();
        }
        #endregion
    }
}
