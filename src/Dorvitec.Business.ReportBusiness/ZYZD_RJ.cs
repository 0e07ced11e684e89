/*
 * Produces a summary per day and per shop over a date range: sales quantity, retail and actual
 * amounts, plus quantities and document counts for several kinds of posted stock documents.
 * InitData opens the connection, resolves a customer filter table through
 * Generic.GetCustomerFilterByRight, and reads DateBegin and DateEnd. pssOpenData then creates a
 * scratch table and fills it through a fixed sequence of steps, each keyed by a yyyy-mm-dd date
 * string plus a shop ID. Most steps insert only keys not yet present, so the call order decides
 * which rows exist. A final grouped query uses Max to merge duplicate keys into one row per day
 * and shop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Linq;
using Dorvitec.DB;
namespace Dorvitec.Business.ReportBusiness
{
    public class RptZYZDRJ  
    {
        /// <summary>
        /// Must contain an OtherFilter table, because InitData calls Select on it unconditionally;
        /// a CustomerFilter table is optional.
        /// </summary>
        DataSet _DsCondition;
        string _UserNo;
        DataTable accDataTable;
        /// <summary>
        /// Name of a table whose [id] column lists the shops to include; every query limits shops
        /// with in (select [id] from ...).
        /// </summary>
        string tbCustomerFilter;
        /// <summary>
        /// _DateBegin and _DateEnd stay at DateTime.MinValue when their filter rows are absent,
        /// which formats as 0001-01-01 in the SQL.
        /// </summary>
        DateTime _DateBegin;
        DateTime _DateEnd;

        /// <summary>
        /// Scratch table name from Generic.GetTmpTableName. GetTempTableName sets it before any
        /// statement that uses it.
        /// </summary>
        string strTbResult = "";

        StringBuilder sb = new StringBuilder();

        List<string> fieldHead = new List<string>();
        public DataSet DsCondition { set { _DsCondition = value; } }
        public string UserNo { set { _UserNo = value; } }

        OutItemHelper outItemHelper = new OutItemHelper();

        DataAccess da;
        /// <summary>
        /// Must run before any query: it opens da and sets the filter table name and the dates that
        /// the Cal* methods embed in their SQL.
        /// </summary>
        void InitData()
        {
            da = new DataAccess();
            da.ManualConnection = true;
            da.Connection = da.NewConnection();
            if (da.Connection.State == ConnectionState.Closed)
            {
                da.Open();
            }
            if (_DsCondition.Tables.Contains("CustomerFilter"))
            {
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, _DsCondition.Tables["CustomerFilter"], _UserNo);
            }
            else
            {
                // With no CustomerFilter table, null is passed in place of the caller's filter
                // table.
                tbCustomerFilter = Generic.GetCustomerFilterByRight(da, null, _UserNo);
            }
            // Indexes the filter table's ID column, which the in (select [id] ...) subqueries look
            // up. CREATE INDEX fails if an index with this name already exists on that table; the
            // error then escapes Calculate after the connection is closed.
            da.ExecuteNonQuery(string.Format("CREATE NONCLUSTERED INDEX [ID] ON [{0}](ID ASC) ON [PRIMARY]", tbCustomerFilter));
            //其他条件
            DataRow[] dr = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateBegin'");
            if (dr.Length != 0)
            {
                _DateBegin = Convert.ToDateTime((dr[0]["Data"]).ToString());
            }
            DataRow[] dr1 = _DsCondition.Tables["OtherFilter"].Select("ID = 'DateEnd'");
            if (dr1.Length != 0)
            {
                _DateEnd = Convert.ToDateTime((dr1[0]["Data"]).ToString());
            }
            outItemHelper = Generic.GetOutItem(_DsCondition.Tables["OutItem"]);
        }

        /// <summary>
        /// Closes the connection in finally, whether pssOpenData returns or throws.
        /// </summary>
        public DataSet Calculate()
        {
            try
            {
                InitData();
                return pssOpenData();
            }
            finally
            {
                if (da != null) da.Close();
            }
        }


        private DataSet pssOpenData()
        {
            // Order matters. The name must exist before CreateTempTable, and each Cal* not-exists
            // insert sees only the keys added by the steps before it.
            GetTempTableName();
            CreateTempTable();
            Calposdaybalance();
            CalXS();
            CalDPSH();
            CalDPTH();
            CalDPDC();
            CalDPDR();
            CalDPSY();
            CalDPPD();

            sb.Length = 0;
            sb.AppendLine("select z.ddate 日期,z.customer_id 店铺编号,ct.abbrev 店铺简称");
            // The discount is 生意额 divided by 零售额, kept to two decimals: 150.00 over 200.00 gives
            // 0.75. It is 0.00 when 零售额 is null or zero, which avoids dividing by zero.
            sb.AppendLine(",Max(销售数) 销售数,Max(零售额) 零售额,Max(生意额) 生意额,CASE WHEN isnull(Max(零售额),0)=0 THEN 0.00 ELSE CAST(isnull(Max(生意额),0)*1.00/isnull(Max(零售额),0) AS decimal(18,2)) END 折扣");
            // Difference of the two maxima; it is null if either one is null.
            sb.AppendLine(",Max(零售额)-Max(生意额) AS 折让");
            sb.AppendLine(",Max(销售单据) 销售单据,Max(店铺收货) 店铺收货,Max(店铺收货单据) 店铺收货单据,Max(店铺退货) 店铺退货,Max(店铺退货单据) 店铺退货单据,Max(店铺调出) 店铺调出");
            sb.AppendLine(",Max(店铺调出单据) 店铺调出单据,Max(店铺调入) 店铺调入,Max(店铺调入单据) 店铺调入单据,Max(店铺损益) 店铺损益,Max(店铺损益单据) 店铺损益单据");
            sb.AppendLine(",Max(店铺盘点) 店铺盘点,Max(店铺盘点单据) 店铺盘点单据");
            sb.AppendLine(" from  "+strTbResult+" z");
            sb.AppendLine(" left join customer ct on z.customer_id=ct.customer_id");
            // Max ignores NULLs, so a key with one row from Calposdaybalance (only date and shop
            // filled) and another from CalXS (sales filled) comes out as one row with the sales
            // values. The left join adds the short name and keeps rows with no matching customer.
            sb.AppendLine(" group by z.ddate,z.customer_id,ct.abbrev");
            sb.AppendLine(" order by z.ddate,z.customer_id");

            return da.ExecuteQueryDataSet(sb.ToString());
        }


        private void GetTempTableName()
        {
            strTbResult = Generic.GetTmpTableName();
        }

        private void CreateTempTable()
        {
            // ddate is text that matches the convert(char(10), ..., 120) output yyyy-mm-dd used as
            // the key everywhere. Every metric column allows NULL so rows can be filled column by
            // column.
            string sql = "create table "+strTbResult+" (ddate varchar(200) null,"+
                          "customer_id        varchar(200)     null,"+
                          "销售数             int             null,"+
                          "零售额             decimal(30,2)   null,"+
                          "生意额             decimal(30,2)   null,"+
                          "销售单据           int             null,"+
                          "店铺收货           int             null,"+
                          "店铺收货单据       int             null,"+
                          "店铺退货           int             null,"+
                          "店铺退货单据       int             null,"+
                          "店铺调出           int             null,"+
                          "店铺调出单据       int             null,"+
                          "店铺调入           int             null,"+
                          "店铺调入单据       int             null,"+
                          "店铺损益           int             null,"+
                          "店铺损益单据       int             null,"+
                          "店铺盘点           int             null,"+
                          "店铺盘点单据       int             null)";
            da.ExecuteNonQuery(sql);
        }

        private void Calposdaybalance()
        {
            // Seeds one row for each distinct day and shop that has a posdaybalance record in
            // range; all metric columns stay NULL.
            string sql="insert "+strTbResult+" (ddate,customer_id) select distinct convert(char(10),BalanceDate,120),Customer_ID from posdaybalance where customer_id in (select [id] from "
                +tbCustomerFilter+" ) and BalanceDate>='"+_DateBegin.ToString("yyyy-MM-dd")
                +"' and BalanceDate<='"+_DateEnd.ToString("yyyy-MM-dd")+" '";
            da.ExecuteNonQuery(sql);

        }

        private void CalXS()
        {
            // This insert has no not-exists check, so a key already seeded by Calposdaybalance
            // gets a second row, which the final grouping merges. Retail is quantity times
            // unitPrice and actual is quantity times discountPrice: 3 units at 100 with
            // discountPrice 80 give 300 and 240.
            string sql ="insert "+strTbResult+" (ddate,customer_id,销售数,零售额,生意额) select "
                +" convert(char(10),a.checkdate,120),a.customer_id,sum(b.quantity),"
                +" sum(b.quantity*b.unitPrice),sum(b.quantity*b.discountPrice)"
                +" from [Vn_check] a left join Vn_checkgoods b on a.checkid=b.checkid "
                +" where  a.customer_id in (select [id] from "+tbCustomerFilter+") and a.posted=1 and a.checkdate>='"+_DateBegin.ToString("yyyy-MM-dd")
                +"' and a.checkdate<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' group by convert(char(10),a.checkdate,120),a.customer_id";
            da.ExecuteNonQuery(sql);

            // Counts posted checks per key from Vn_check alone and writes the count to every row
            // with that key, including the seeded row.
            sql="update  "+strTbResult+"  set 销售单据=z.nid from (select convert(char(10),a.checkdate,120) ddate,a.customer_id,"
                +" count(a.checkid) nid from [Vn_check] a where a.customer_id in (select [id] from "+tbCustomerFilter
                +") and a.posted=1 and a.checkdate>='"+_DateBegin.ToString("yyyy-MM-dd")+"' and a.checkdate<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' group by convert(char(10),a.checkdate,120),a.customer_id) z where  " 
                +strTbResult+".ddate=z.ddate and  "+strTbResult+".customer_id=z.customer_id";
            da.ExecuteNonQuery(sql);
        }

        private void CalDPSH()
        {
            // Takes type=1 shoptin documents. The not-exists clause adds only keys no earlier step
            // created, and the grouping gives one row per key, so this insert creates no duplicate
            // keys.
            string sql ="insert  "+strTbResult+" (ddate,customer_id,店铺收货) select "
                +" convert(char(10),a.tin_date,120),a.tinshop,sum(b.quantity)"
                +" from [shoptin] a left join shoptingoods b on a.shoptinid=b.shoptinid "
                +" where a.tinshop in (select [id] from "+tbCustomerFilter+") and a.posted=1 and a.type=1 and a.tin_date>='"+_DateBegin.ToString("yyyy-MM-dd")
                +"' and a.tin_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and not exists (select 1 from "+strTbResult+" r where r.ddate=convert(char(10),a.tin_date,120) and r.customer_id=a.tinshop)"
                +" group by convert(char(10),a.tin_date,120),a.tinshop";
            da.ExecuteNonQuery(sql);

            //更新店铺收货数量
            sql="update  "+strTbResult+" set 店铺收货=z.店铺收货 from (select convert(char(10),a.tin_date,120) ddate,a.tinshop,sum(b.quantity)"
                +" 店铺收货 from [shoptin] a left join shoptingoods b on a.shoptinid=b.shoptinid where a.tinshop in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 and a.type=1 and a.tin_date>='"+_DateBegin.ToString("yyyy-MM-dd")
                +"' and a.tin_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and convert(char(10),tin_date,120) in (select ddate from "+strTbResult+")"
                +" group by convert(char(10),a.tin_date,120),a.tinshop) z where  "
                +strTbResult+".ddate=z.ddate and  "+strTbResult
                +".customer_id=z.tinshop";
            da.ExecuteNonQuery(sql);

            //更新店铺收货单据
            sql="update "+strTbResult+" set 店铺收货单据=z.nid from (select convert(char(10),a.tin_date,120) ddate,a.tinshop,count(a.shoptinid) nid"
                +" from [shoptin] a where a.tinshop in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 and a.type=1 and a.tin_date>='"+_DateBegin.ToString("yyyy-MM-dd")+"' and a.tin_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' group by convert(char(10),a.tin_date,120),a.tinshop) z where "+strTbResult
                +".ddate=z.ddate and "+strTbResult+".customer_id=z.tinshop";
            da.ExecuteNonQuery(sql);
        }
        /// <summary>
        /// Same insert, quantity update and count update pattern as CalDPSH, applied to posted
        /// dealereturn documents keyed by return_date and customer_id.
        /// </summary>
        private void CalDPTH()
        {
            string sql ="insert "+strTbResult+" (ddate,customer_id,店铺退货) select convert(char(10),a.return_date,120),a.customer_id,"
                +" sum(b.quantity) from [dealereturn] a left join dealereturngoods b on a.dealereturnid=b.dealereturnid"
                +" where a.customer_id in (select [id] from "+tbCustomerFilter
                +") and a.posted=1 and a.return_date>='"+_DateBegin.ToString("yyyy-MM-dd")+"' and a.return_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and not exists (select 1 from "+strTbResult+" r where r.ddate=convert(char(10),a.return_date,120) and r.customer_id=a.customer_id)"
                +" group by convert(char(10),a.return_date,120),a.customer_id";
            da.ExecuteNonQuery(sql);

            //更新退货数量
            sql="update "+strTbResult+" set 店铺退货=z.店铺退货 from (select convert(char(10),a.return_date,120) ddate,a.customer_id,sum(b.quantity)"
                +" 店铺退货 from [dealereturn] a left join dealereturngoods b on a.dealereturnid=b.dealereturnid where a.customer_id in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 and a.return_date>='"+_DateBegin.ToString("yyyy-MM-dd")
                +"' and a.return_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and convert(char(10),return_date,120) in (select ddate from "+strTbResult+")"
                +" group by convert(char(10),a.return_date,120),a.customer_id) z where "+strTbResult
                +".ddate=z.ddate and "+strTbResult+".customer_id=z.customer_id";
            da.ExecuteNonQuery(sql);

            //更新退货单据
            sql="update "+strTbResult+" set 店铺退货单据=z.nid from (select convert(char(10),a.return_date,120) ddate,a.customer_id,count(a.dealereturnid) nid"
                +" from [dealereturn] a where a.customer_id in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 and a.return_date>='"+_DateBegin.ToString("yyyy-MM-dd")+"' and a.return_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' group by convert(char(10),a.return_date,120),a.customer_id) z where "+strTbResult
                +".ddate=z.ddate and "+strTbResult+".customer_id=z.customer_id";
            da.ExecuteNonQuery(sql);
        }
        /// <summary>
        /// Same pattern applied to posted shoptout documents, keyed by the sending shop toutshop
        /// and tout_date.
        /// </summary>
        private void CalDPDC()
        {
            string sql ="insert "+strTbResult+" (ddate,customer_id,店铺调出) select convert(char(10),a.tout_date,120),a.toutshop,"
                +" sum(b.quantity) from [shoptout] a left join shoptoutgoods b on a.shoptoutid=b.shoptoutid"
                +" where a.toutshop in (select [id] from "+tbCustomerFilter
                +") and a.posted=1 and a.tout_date>='"+_DateBegin.ToString("yyyy-MM-dd")+"' and a.tout_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and not exists (select 1 from "+strTbResult+" r where r.ddate=convert(char(10),a.tout_date,120) and r.customer_id=a.toutshop)"
                +" group by convert(char(10),a.tout_date,120),a.toutshop";
            da.ExecuteNonQuery(sql);

            sql="update "+strTbResult+" set 店铺调出=z.店铺调出 from (select convert(char(10),a.tout_date,120) ddate,a.toutshop,sum(b.quantity)"
                +" 店铺调出 from [shoptout] a left join shoptoutgoods b on a.shoptoutid=b.shoptoutid where a.toutshop in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 and a.tout_date>='"+_DateBegin.ToString("yyyy-MM-dd")
                +"' and a.tout_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and convert(char(10),tout_date,120) in (select ddate from "+strTbResult+")"
                +" group by convert(char(10),a.tout_date,120),a.toutshop) z where "+strTbResult
                +".ddate=z.ddate and "+strTbResult+".customer_id=z.toutshop";
            da.ExecuteNonQuery(sql);

            sql="update "+strTbResult+" set 店铺调出单据=z.nid from (select convert(char(10),a.tout_date,120) ddate,a.toutshop,count(a.shoptoutid) nid"
                +" from [shoptout] a where a.toutshop in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 and a.tout_date>='"+_DateBegin.ToString("yyyy-MM-dd")+"' and a.tout_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' group by convert(char(10),a.tout_date,120),a.toutshop) z where "+strTbResult
                +".ddate=z.ddate and "+strTbResult+".customer_id=z.toutshop";
            da.ExecuteNonQuery(sql);
        }
        /// <summary>
        /// Same pattern over the same shoptin tables as CalDPSH but with type=2, so type 1 records
        /// go to 店铺收货 and type 2 records to 店铺调入.
        /// </summary>
        private void CalDPDR()
        {
            string sql="insert "+strTbResult+" (ddate,customer_id,店铺调入) select convert(char(10),a.tin_date,120),a.tinshop,"
                +" sum(b.quantity) from [shoptin] a left join shoptingoods b on a.shoptinid=b.shoptinid"
                +" where a.tinshop in (select [id] from "+tbCustomerFilter
                +") and a.posted=1 and a.type=2 and a.tin_date>='"+_DateBegin.ToString("yyyy-MM-dd")+"' and a.tin_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and not exists (select 1 from "+strTbResult+" r where r.ddate=convert(char(10),a.tin_date,120) and r.customer_id=a.tinshop)"
                +" group by convert(char(10),a.tin_date,120),a.tinshop";
            da.ExecuteNonQuery(sql);

            sql="update "+strTbResult+" set 店铺调入=z.店铺调入 from (select convert(char(10),a.tin_date,120) ddate,a.tinshop,sum(b.quantity)"
                +" 店铺调入 from [shoptin] a left join shoptingoods b on a.shoptinid=b.shoptinid where a.tinshop in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 and a.type=2 and a.tin_date>='"+_DateBegin.ToString("yyyy-MM-dd")
                +"' and a.tin_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and convert(char(10),tin_date,120) in (select ddate from "+strTbResult+")"
                +" group by convert(char(10),a.tin_date,120),a.tinshop) z where "+strTbResult
                +".ddate=z.ddate and "+strTbResult+".customer_id=z.tinshop";
            da.ExecuteNonQuery(sql);

            sql="update "+strTbResult+" set 店铺调入单据=z.nid from (select convert(char(10),a.tin_date,120) ddate,a.tinshop,count(a.shoptinid) nid"
                +" from [shoptin] a where a.tinshop in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 and a.type=2 and a.tin_date>='"+_DateBegin.ToString("yyyy-MM-dd")+"' and a.tin_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' group by convert(char(10),a.tin_date,120),a.tinshop) z where "+strTbResult
                +".ddate=z.ddate and "+strTbResult+".customer_id=z.tinshop";
            da.ExecuteNonQuery(sql);
        }
        private void CalDPSY()
        {
            // Posted type=2 balance documents. Because count runs over the goods left join, the
            // insert and the first update count one per goods line, or one for a document with no
            // lines.
            string sql="insert "+strTbResult+" (ddate,customer_id,店铺损益,店铺损益单据) select convert(char(10),a.balance_date,120),a.customer_id,"
                +" sum(b.quantity),count(a.balanceid) from [balance] a left join balancegoods b on a.balanceid=b.balanceid"
                +" where a.customer_id in (select [id] from "+tbCustomerFilter
                +") and a.posted=1 and a.type=2 and a.balance_date>='"+_DateBegin.ToString("yyyy-MM-dd")+"' and a.balance_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and not exists (select 1 from "+strTbResult+" r where r.ddate=convert(char(10),a.balance_date,120) and r.customer_id=a.customer_id)"
                +" group by convert(char(10),a.balance_date,120),a.customer_id";
            da.ExecuteNonQuery(sql);

            sql="update "+strTbResult+" set 店铺损益=z.店铺损益,店铺损益单据=z.店铺损益单据 from (select convert(char(10),a.balance_date,120) ddate,a.customer_id,sum(b.quantity)"
                +" 店铺损益,count(a.balanceid) 店铺损益单据"
                +" from [balance] a left join balancegoods b on a.balanceid=b.balanceid where a.customer_id in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 and a.type=2 and a.balance_date>='"+_DateBegin.ToString("yyyy-MM-dd")
                +"' and a.balance_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and convert(char(10),balance_date,120) in (select ddate from "+strTbResult+")"
                +" group by convert(char(10),a.balance_date,120),a.customer_id) z where "+strTbResult
                +".ddate=z.ddate and "+strTbResult+".customer_id=z.customer_id";
            da.ExecuteNonQuery(sql);

            // Recounts from balance alone and overwrites 店铺损益单据, so the final value counts each
            // document once; this update must stay after the one above.
            sql="update "+strTbResult+" set 店铺损益单据=z.nid from (select convert(char(10),a.balance_date,120) ddate,a.customer_id,count(a.balanceid) nid"
                +" from [balance] a where a.customer_id in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 "+" and a.type=2 and a.balance_date>='"+_DateBegin.ToString("yyyy-MM-dd")+"' and a.balance_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' group by convert(char(10),a.balance_date,120),a.customer_id) z where "+strTbResult
                +".ddate=z.ddate and "+strTbResult+".customer_id=z.customer_id";
            da.ExecuteNonQuery(sql);

        }
        private void CalDPPD()
        {
            // Same as CalDPSY but for posted type=2 pdstock documents: the insert and the first
            // update write a count per goods line.
            string sql="insert "+strTbResult+" (ddate,customer_id,店铺盘点,店铺盘点单据) select convert(char(10),a.pdstock_date,120),a.customer_id,"
                +" sum(b.quantity),count(a.pdstockid) from [pdstock] a left join pdstockgoods b on a.pdstockid=b.pdstockid"
                +" where a.customer_id in (select [id] from "+tbCustomerFilter
                +") and a.posted=1 and a.type=2 and a.pdstock_date>='"+_DateBegin.ToString("yyyy-MM-dd")+"' and a.pdstock_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and not exists (select 1 from "+strTbResult+" r where r.ddate=convert(char(10),a.pdstock_date,120) and r.customer_id=a.customer_id)"
                +" group by convert(char(10),a.pdstock_date,120),a.customer_id";
            da.ExecuteNonQuery(sql);

            sql="update "+strTbResult+" set 店铺盘点=z.店铺盘点,店铺盘点单据=z.店铺盘点单据 from (select convert(char(10),a.pdstock_date,120) ddate,a.customer_id,sum(b.quantity)"
                +" 店铺盘点,count(a.pdstockid) 店铺盘点单据"
                +" from [pdstock] a left join pdstockgoods b on a.pdstockid=b.pdstockid where a.customer_id in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 and a.type=2 and a.pdstock_date>='"+_DateBegin.ToString("yyyy-MM-dd")
                +"' and a.pdstock_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' and convert(char(10),pdstock_date,120) in (select ddate from "+strTbResult+")"
                +" group by convert(char(10),a.pdstock_date,120),a.customer_id) z where "+strTbResult
                +".ddate=z.ddate and "+strTbResult+".customer_id=z.customer_id";
            da.ExecuteNonQuery(sql);

            // Replaces that count with one counted from pdstock alone, so the final 店铺盘点单据 counts
            // each document once.
            sql="update "+strTbResult+" set 店铺盘点单据=z.nid from (select convert(char(10),a.pdstock_date,120) ddate,a.customer_id,count(a.pdstockid) nid"
                +" from [pdstock] a where a.customer_id in (select [id] from "
                +tbCustomerFilter+") and a.posted=1 "+" and a.type=2 and a.pdstock_date>='"+_DateBegin.ToString("yyyy-MM-dd")+"'" +
                " and a.pdstock_date<='"+_DateEnd.ToString("yyyy-MM-dd")
                +"' group by convert(char(10),a.pdstock_date,120),a.customer_id) z where "+strTbResult
                +".ddate=z.ddate and "+strTbResult+".customer_id=z.customer_id";
            da.ExecuteNonQuery(sql);
            }
    }
}
