/*
 * Gives another store variant its purchase-order hooks. Each stage hook (plan, purchase record,
 * receipt) draws a fresh bill number from the daily counters in sys_t_sheet_flow through
 * getNewBillNoNo. The hook stores the number in inherited fields, adds it to OperationRecord and
 * copies it into the order JSON for later templates. The number is written to the counter table
 * through the same command the caller passes in, so it shares that command's connection and any
 * transaction on it. getOfficialDbName separately picks which local database holds the live sales
 * data.
 */
using System;
using System.Linq;
using System.Data;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Collections;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforzbw : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            string sql = "";
            // The built-in query is used only when the configured SqlStrForUpdatePchShtDetail is
            // empty. Otherwise that configured string is returned as the code query.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail))
            {
                // The query takes the highest item_subno in the class, skipping subnos containing
                // letters or characters in the bracketed range, and adds one to the characters
                // from the third onward. The result is padded to four digits, so 0023 becomes
                // 0024. With no match the code is the class plus 0001.
                sql = "select isnull((select  'VAL_sortId_1'+ right('0000'+cast((substring(max(item_subno),3,10)+1) as varchar),4) from  bi_t_item_info (nolock) where item_clsno='VAL_sortId_1' and (item_subno not like '%[a-z]%' and item_subno not like '%[吖-座]%') and item_no not in ('0','cf00000000001')),'VAL_sortId_1'+'0001')";
            }
            else
            {
                sql = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            }
            return sql;
        }

        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // "JJ" falls into the JH branch of getNewBillNoNo. Both ref fields receive the
                // same number.
                getNewBillNoNo("JJ", ref jjInnerOrderId, ref jjOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的计划新单号：" + jjOrderId, "");
                debugLog.displayLog("取到的计划新开单号：" + jjInnerOrderId, "");
                OperationRecord += "  取到的计划新单号：" + jjOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取计划新单号出现异常：" + e.Message, "");
                throw new Exception("取计划新单号出现异常:" + e.Message);
            }
            // This guard stops the plan from continuing with a blank bill number, even when
            // getNewBillNoNo returned without throwing.
            if (jjInnerOrderId.Equals("") || jjOrderId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。", "");
                throw new Exception("采购计划生成的新单号为空。。。");

            }
            jOrder["jjOrderId"] = jjOrderId;
            jOrder["jjInnerOrderId"] = jjInnerOrderId;
        }

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // "JD" maps to the PO counter. The same empty-number guard follows before the ids
                // are copied into the order.
                getNewBillNoNo("JD", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购记录新单号：" + jdInnerOrderId, "");
                OperationRecord += "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + e.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + e.Message);
            }
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");

            }
            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }

        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {

            try
            {
                // "JR" maps to the DH counter.
                getNewBillNoNo("JR", ref jrInnerOrderId, ref jrOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单新单号：" + jrInnerOrderId, "");
                OperationRecord += "  取到的收货单新单号：" + jrInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取收货单新单号出现异常：" + e.Message, "");
                throw new Exception("取收货单新单号出现异常:" + e.Message);
            }
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货单生成的新单号为空。。。", "");
                throw new Exception("收货单生成的新单号为空。。。");

            }

            // Only the outer receipt number is copied into the order here. jrInnerOrderId stays in
            // its field.
            jOrder["jrOrderId"] = jrOrderId;
        }

        private void getNewBillNoNo(String sheetType, ref String innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            string getNo = "";
            string Prefix = "";
            string sqlnewFort = "";

            // Each sheet type selects a counter row keyed by sheet_id and date. Style 12 of SQL
            // Server's convert gives yymmdd, and varchar(4) cuts it to yymm, so PI counts per
            // month and the others count per day. Unknown types fall to JH.
            if (sheetType == "JD")
            {
                getNo = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(6),GETDATE(),12) and sheet_id ='PO'";
                Prefix = "PO";
            }
            else if (sheetType == "JR")
            {
                getNo = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(6),GETDATE(),12) and sheet_id ='DH'";
                Prefix = "DH";
            }
            else if (sheetType == "GO")
            {
                getNo = "";
            }
            else if (sheetType == "PI")
            {
                getNo = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(4),GETDATE(),12) and sheet_id ='PI'";
                Prefix = "PI";
            }
            else
            {
                getNo = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(6),GETDATE(),12) and sheet_id ='JH'";
                Prefix = "JH";
            }
            // The counter query returns the last issued sequence for the current period. An empty
            // string means no counter row exists yet.
            string Stno = GetResultStrinFormSQL(getNo, sqlCmd);
            string pnoStr = "";
            string generateNo = "";
            // The date part is left-padded with zeros. For PI it is 00 + yyMM + 00, and otherwise
            // 00 + yyMMdd. Both give eight characters, so every number has the same width while
            // the counter stays below 1000.
            if (Prefix == "PI")
            {
                pnoStr = DateTime.Now.ToString("yyMM");
                generateNo = pnoStr.ToString().PadLeft(6, '0') + "00";
            }
            else
            {
                pnoStr = DateTime.Now.ToString("yyMMdd");
                generateNo = pnoStr.ToString().PadLeft(8, '0');
            }

            // When the stored value is 41, the next sequence is 42, written as 042, and the row is
            // updated to 42. PadLeft never shortens, so 1000 and above produce four or more
            // digits.
            if (!Stno.Equals(""))
            {
                int getnoo = int.Parse(Stno);
                getnoo++;
                Stno = getnoo.ToString().PadLeft(3, '0');

                sqlnewFort = String.Format("update sys_t_sheet_flow SET sheet_value ={0} WHERE sheet_id ='{1}' AND sheet_date ='{2}'  ",
                      getnoo, Prefix, pnoStr);
            }
            else
            {
                // This is the first number of the period. It starts at 001, and a new row with
                // value 1 is inserted.
                Stno = "001";
                sqlnewFort = String.Format("INSERT INTO sys_t_sheet_flow ( sheet_id , sheet_date , sheet_value ) VALUES ( '{0}' , '{1}' , {2} )   ",
                   Prefix, pnoStr, 1);
            }

            // For example, PO + 00 + yyMMdd + 042 gives a 13-character number. The inner and outer
            // ids are always identical.
            innerOrderId = Prefix + generateNo + Stno;
            orderId = Prefix + generateNo + Stno;

            int effectedRows = 0;
            try
            {
                debugLog.displayLog("生成单号：" + orderId, "");
                effectedRows = SqlProcessor.ExecuteCommd(sqlnewFort, sqlCmd);
                debugLog.displayLog("单号表更新影响条数：" + effectedRows, "");

                // If the update or insert touches no row, the number was not recorded. The error
                // is uploaded and thrown, then the catch below rewraps it together with the SQL
                // text.
                if (effectedRows <= 0)
                {
                    debugLog.displayLog(String.Format("单号表更新未成功 sql是：{0}", sqlnewFort), "");
                    SqlProcessor.uploadStoreErrorLog("单号表更新未成功,当前执行sql为：" + sqlnewFort, "getNewBiLLNoNo");
                    throw new Exception("单号表更新异常，影响条数为：" + effectedRows);
                }
            }
            catch (Exception e)
            {
                debugLog.displayLog("异常新单号为：" + orderId, "");
                throw new Exception("单号表更新出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlnewFort);
            }
        }

        public override string getOfficialDbName()
       {
            // The method connects to the local server's master database to enumerate every
            // database there. A newly built connection is closed, so the branch with the try block
            // is the one taken.
            SqlConnection sqlconn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string OfficialDbName = "";
            if (sqlconn.State == ConnectionState.Closed)
            {
                try
                {
                    sqlconn.Open();
                    ArrayList AllDBName = new ArrayList();
                    ArrayList DBName_1 = new ArrayList();
                    ArrayList DBName_2 = new ArrayList();

                    DataTable DBNames = new DataTable();
                    SqlDataAdapter sqlDA1 = new SqlDataAdapter("select name from master..sysdatabases where status>=0", sqlconn);
                    lock (sqlDA1)
                    { sqlDA1.Fill(DBNames); }
                    foreach (DataRow dr in DBNames.Rows)
                    {
                        AllDBName.Add(dr["name"]);
                    }
                    foreach (string a in AllDBName)
                    {
                        // System and sample databases are skipped before the table check.
                        if (a == "master" || a == "model" || a == "msdb" || a == "Northwind" || a == "pubs" || a == "tempdb")
                        { continue; }
                        // Closing brackets in the name are doubled so the bracket-quoted
                        // identifier stays intact. A count of 1 means the database has a user
                        // table named pos_t_saleflow.
                        String checksqlstr = String.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_t_saleflow'", a.Replace("]", "]]"));

                        DataTable DBTname_1 = new DataTable();
                        lock (sqlDA1)
                        {  new SqlDataAdapter(checksqlstr, sqlconn).Fill(DBTname_1); }
                        foreach (DataRow dr in DBTname_1.Rows)
                        {
                            if (dr[0].ToString().Equals("1"))
                            {
                                DBName_1.Add(a);
                            }
                        }
                    }
                    // With several candidates, the first filter keeps those that have sales rows
                    // dated today or yesterday.
                    if (DBName_1.Count > 1)
                    {
                        foreach (string a in DBName_1)
                        {
                            string checkOperSqlStr = String.Format("select COUNT(*) from [{0}]..pos_t_saleflow where datediff(day,oper_date,getdate())=0 or datediff(day,oper_date,getdate())=1", a.Replace("]", "]]"));
                            DataTable DbTnameTemp = new DataTable();
                            lock (sqlDA1)
                            {new SqlDataAdapter(checkOperSqlStr, sqlconn).Fill(DbTnameTemp); }
                            foreach (DataRow dr in DbTnameTemp.Rows)
                            {
                                if (int.Parse(dr[0] == null ? "0" : dr[0].ToString()) > 0)
                                {
                                    DBName_2.Add(a);
                                }
                            }
                        }
                        // If exactly one candidate has recent sales, it wins outright. Otherwise
                        // names containing "lx" are dropped, and the index is decremented after
                        // RemoveAt so the element shifted into that slot is not skipped.
                        if (DBName_2.Count == 1)
                        {
                            OfficialDbName = DBName_2[0].ToString();
                        }
                        else
                        {
                            for (int i = 0; i < DBName_1.Count; i++)
                            {
                                if (DBName_1[i].ToString().Contains("lx"))
                                {
                                    DBName_1.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (DBName_1.Count == 1)
                            {
                                OfficialDbName = DBName_1[0].ToString();
                            }
                            else
                            {
                                // This is the last resort: the candidate with the most
                                // pos_t_saleflow rows wins. Ties and all-zero counts keep the
                                // earlier index, and index 0 is the default.
                                int maxOperCount = 0, OperTemp_index = 0;
                                for (int i = 0; i < DBName_1.Count; i++)
                                {
                                    string DBName_1str = DBName_1[i].ToString();
                                    string opersql = String.Format("select COUNT(*) from [{0}]..pos_t_saleflow", DBName_1str.Replace("]", "]]"));
                                    DataTable opertimeall = new DataTable();
                                    lock (sqlDA1)
                                    { new SqlDataAdapter(opersql, sqlconn).Fill(opertimeall); }
                                    int tempcount = int.Parse(opertimeall.Rows[0][0] == null ? "0" : opertimeall.Rows[0][0].ToString());
                                    if (tempcount > maxOperCount)
                                    {
                                        maxOperCount = tempcount;
                                        OperTemp_index = i;
                                    }
                                }
                                OfficialDbName = DBName_1[OperTemp_index].ToString();
                            }
                        }
                    }
                    else
                    {
                        // Exactly one candidate is expected here. With none, the indexing throws,
                        // and the catch logs the error and returns an empty name.
                        OfficialDbName = DBName_1[0].ToString();
                    }
                    return OfficialDbName;
                }
                catch (Exception ex)
                {
                    // Any failure is reported to the store error log and yields an empty string.
                    // The finally block closes the connection on every path.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    sqlconn.Close();
                }
            }
            else
            {
                return "";
            }
       }
    }
}
