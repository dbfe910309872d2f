/*
 * Writes purchase documents and first-time drug records into a T-SQL store database from JSON
 * orders. Each document kind follows two steps. A Before* method reserves sheet numbers and ids
 * and writes them into the order JObject. The matching proOrderInsertFor* method then runs SQL
 * templates from SysConfigRequest, and JsonProcess.replaceStr fills their placeholders from the
 * order and each detail line. Sheet numbers are a prefix plus the next counter from BillSNStyle or
 * gspSNStyle, and bill ids are read back as table maxima right after a summary insert, so that
 * insert-then-read order must be kept. The drug section validates incoming data, derives a drug
 * code, then creates the product inside one transaction.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    internal class PurchaseOrderProcessforyyt : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Returns the current highest billid, not the next one. Callers run it after inserting a
        /// summary row and derive further ids by adding to it. With an empty orderidx, ISNULL
        /// yields 1.
        /// </summary>
        public String getNewBillId(IDbCommand sqlCmd, String type = "")
        {
            String sql = "SELECT ISNULL(MAX(billid),1) FROM  orderidx ";
            if (type == "GSP")
            {
                // For "GSP" the result is the largest GSPbillid minus 2, so that the caller's +1
                // and +2 land on the maximum. If the largest GSPbillid is 100, this returns 98 and
                // proOrderInsertForPchPlan assigns 98, 99 and 100.
                sql = "SELECT ISNULL(MAX(GSPbillid)-2,1) FROM  GSPbillidx  ";
            }
            return GetResultStrinFormSQL(sql, sqlCmd);
        }

        /// <summary>
        /// Returns the highest smb_id in orderbill, or 1 when the table is empty. The type
        /// parameter is not read.
        /// </summary>
        public String getNewSmpId(IDbCommand sqlCmd, String type = "")
        {
            String sql = "SELECT ISNULL(MAX(smb_id),1) FROM  orderbill ";
            return GetResultStrinFormSQL(sql, sqlCmd);
        }

        public String getY_id(IDbCommand sqlCmd)
        {
            // Takes one non-deleted company with child_count 0 as the Y_ID value. Any exception
            // from the query is swallowed and the literal "2" is returned instead.
            try
            {
                String sql = "SELECT TOP 1 company_id FROM  dbo.company WHERE deleted = 0  AND  child_count =0 ";
                return GetResultStrinFormSQL(sql, sqlCmd);
            }
            catch
            {
                return "2";
            }
        }

        /// <summary>
        /// Builds a sheet number as a prefix plus a zero-padded counter. The prefix is chosen by
        /// type, and the counter is MAX(SNCount)+1 for that BillType, read from BillSNStyle, or
        /// from gspSNStyle for "2205" and "2222".
        /// </summary>
        public String getNewSheetIdByProcedureForYaoYiTongNew(String type, IDbCommand sqlCmd, Log debugLog)
        {
            

            // This is the default prefix for every type not matched below, such as "20", "22",
            // "26", "511" and "521": CG-, then the current local date as yyyy-MM-dd, then a dash.
            String sql1 = "CG-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";

            if (type == "531")
            {
                sql1 = "SJ-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }

            // The CASE pads the next counter to four digits. MAX(SNCount) 41 gives 42 with LEN 2,
            // so the result is '00' + '42' = '0042'. 9999 gives 10000 with LEN 5, which hits ELSE
            // '' and stays '10000'. When no row has this BillType, MAX is NULL and the whole
            // expression is NULL. type is placed unquoted into the WHERE clause.
            String sql = String.Format("SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' ELSE '' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  BillSNStyle WHERE  BillType = {0}", type);

            // "2205" switches both the prefix and the counter table to gspSNStyle; the padding
            // logic is unchanged.
            if (type == "2205")
            {
                sql1 = "YP-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
                sql = String.Format("SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' ELSE '' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  gspSNStyle WHERE  BillType = {0}", type);

            }
            // This if starts a new chain, so "2205" passes through it untouched. Only "2222" or
            // "YP" change the result from here on.
            if (type == "2222")
            {
                sql1 = "GJ-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
                sql = String.Format("SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' ELSE '' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  gspSNStyle WHERE  BillType = {0}", type);
            }
            else if (type == "YP")
            {
                sql1 = "YP-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
                // For "YP" the counter is the largest last-four-characters value among GspTable
                // billcodes with billtype 22 that begin with the prefix, plus 1, padded to four
                // digits. With no such codes, ISNULL supplies '0001'.
                sql = String.Format("SELECT  '{0}' + CASE WHEN LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=1 THEN '000' when LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=2 THEN '00' when LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=3 THEN '0' ELSE '' END  +CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001'))  FROM  GspTable   WHERE  billcode LIKE '{0}%' AND  billtype = 22", sql1);
            }
            // The query's single value is appended to the prefix. Nothing here rejects an empty
            // value; callers check only the first number they fetch.
            String num = GetResultStrinFormSQL(sql, sqlCmd);

            debugLog.displayLog(sql1 + num, "");

            return sql1 + num;
        }

        /// <summary>
        /// This variant always reads BillSNStyle filtered to Y_ID = 2 and chooses among more
        /// prefixes. "22" and "20" use fixed prefixes with no date, so counter 0042 under "20"
        /// yields CR00000042.
        /// </summary>
        public String getNewSheetIdByProcedureForYaoYiTongNew2(String type, IDbCommand sqlCmd, Log debugLog)
        {


            String sql1 = "CG-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";

            if (type == "22")
            {
                sql1 = "CH0000";
            }
            else if (type == "26")
            {
                sql1 = "CH-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "511")
            {
                sql1 = "CG-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "521")
            {
                sql1 = "CG-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "531")
            {
                sql1 = "SJ-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "20")
            {
                sql1 = "CR0000";
            }

            // Uses the same four-digit padding as getNewSheetIdByProcedureForYaoYiTongNew. The
            // Y_ID filter is the literal 2, not the value from getY_id.
            String sql = String.Format("SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' ELSE '' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  BillSNStyle WHERE  BillType = {0} and Y_ID = 2 ", type);   

            String num = GetResultStrinFormSQL(sql, sqlCmd);

            debugLog.displayLog(sql1 + num, "");

            return sql1 + num;
        }

        /// <summary>
        /// Follows the same scheme as getNewSheetIdByProcedureForYaoYiTongNew2 with another set of
        /// prefixes. "22" gives "2-CGDD-" plus the date as yyyyMMdd with no separator, so counter
        /// 0042 yields 2-CGDD-yyyyMMdd0042. "531" gives ST- rather than SJ-.
        /// </summary>
        public String getNewSheetIdByProcedureForYaoYiTongNew1(String type, IDbCommand sqlCmd, Log debugLog)
        {


            String sql1 = "CG-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";

            if (type == "22")
            {
                sql1 = "2-CGDD-" + DateTime.Now.ToString("yyyyMMdd") ;
            }
            else if (type == "26")
            {
                sql1 = "2-CG-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "511")
            {
                sql1 = "CG-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "521")
            {
                sql1 = "CG-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "531")
            {
                sql1 = "ST-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "20")
            {
                sql1 = "CG-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }


            String sql = String.Format("SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' ELSE '' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  BillSNStyle WHERE  BillType = {0} and Y_ID=2", type);

           

            String num = GetResultStrinFormSQL(sql, sqlCmd);

            debugLog.displayLog(sql1 + num, "");

            return sql1 + num;
        }





        /// <summary>
        /// Returns SQL text, not an id: it selects the highest billid in billdraftidx.
        /// proOrderInsertForPchOrdTmp executes it right after its summary insert. ordernumber3 is
        /// not read.
        /// </summary>
        public String getRuKuId(String ordernumber3)
        {

           
                return "select max(billid) from billdraftidx ";
           
        }





        /// <summary>
        /// Prepares the order for proOrderInsertForPchSht. It reserves four sheet numbers and one
        /// smb id and stores them under billnumber1, billnumber2, Gspbillnumber, Gspbillnumber2 and
        /// smbid1, together with Yid and totalqty, so replaceStr can substitute them later.
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {


            String smpid = "";
            try
            {

                // Only this first number and the smb id are fetched inside the try. A failure is
                // logged and rethrown with its message, and an empty number is rejected with the
                // accumulated fetchedSheetIds text appended.
                pchShtSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("26", sqlCmd, debugLog);
                smpid = this.getNewSmpId(sqlCmd, "");
                debugLog.displayLog("取到的收货单号：" + pchShtSheetId, "");
                this.fetchedSheetIds = this.fetchedSheetIds + "  取到的收货单号：" + pchShtSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);

            }
            if (pchShtSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空,"+fetchedSheetIds);
            }




            // The "26" number goes to billnumber1 before pchShtSheetId is reused for the following
            // fetches.
            jOrder["billnumber1"] = pchShtSheetId;

            // pchShtSheetId serves as a scratch variable here, so after this method it holds the
            // "2222" number, not the "26" one.
            pchShtSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("22", sqlCmd, debugLog);
            jOrder["billnumber2"] = pchShtSheetId;

            


            pchShtSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("2205", sqlCmd, debugLog);
           
            jOrder["Gspbillnumber"] = pchShtSheetId;

            pchShtSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("2222", sqlCmd, debugLog);

            jOrder["Gspbillnumber2"] = pchShtSheetId;

            // smpid was read before any insert, so it is the existing maximum smb_id, not a new
            // one.
            jOrder["smbid1"] = smpid;

            // getY_id never throws; on a query failure the order gets "2".
            jOrder["Yid"] = getY_id(sqlCmd);

            JToken details = jOrder["details"];


            decimal totalqty = 0;
            // Sums qty over every detail line as a decimal, e.g. lines with 2 and 3.5 give 5.5. A
            // qty that decimal.Parse cannot read throws and aborts the preparation after all sheet
            // numbers were fetched.
            foreach (JObject info in details)
            {
                totalqty += decimal.Parse(info["qty"].ToString());
            }
            jOrder["totalqty"] = totalqty;
        }

        /// <summary>
        /// Writes the document in a fixed order: summary insert, bill id lookup, summary update,
        /// per-line detail and other-item inserts, then per-line detail and other-item updates.
        /// Each of the six templates is optional, and an empty one skips its step. A failing
        /// statement is logged with the order id (and the drug code for lines) and rethrown with
        /// the executed SQL; nothing is rolled back here.
        /// </summary>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Templates come from configuration; insert and update templates are kept apart so
            // each step can be switched off on its own.
            String objTotalStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            String objDetailStr = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            String objOtherDetailStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;

            String objTotalStr1 = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            String objDetailStr1 = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            String objOtherDetailStr1 = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            String objTotalStrReplaced = objTotalStr;
            String objDetailStrReplaced = objDetailStr;
            String objOtherDetailStrReplaced = objOtherDetailStr;

            String objTotalStrReplaced1 = objTotalStr1;
            String objDetailStrReplaced1 = objDetailStr1;
            String objOtherDetailStrReplaced1 = objOtherDetailStr1;

            int orderType = 0;

            // The explicit JToken cast throws if orderId is missing or cannot convert to int.
            int orderId = (int)jOrder["orderId"];

            if (!String.IsNullOrEmpty(objTotalStr))
            {
                // replaceStr fills the placeholders from the order, and the result becomes the
                // working copy. The copy is reset to the raw template afterwards, so the next call
                // starts again from placeholders.
                objTotalStrReplaced = JsonProcess.replaceStr(objTotalStrReplaced, jOrder, null, "进货管理 汇总插入");
                //插入汇总
                sqlCmd.CommandText = objTotalStrReplaced;
                try
                {

                    orderType = sqlCmd.ExecuteNonQuery();

                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objTotalStrReplaced);
                }
                objTotalStrReplaced = objTotalStr;
            }
            //取得billid
            string billId = this.getNewBillId(sqlCmd);
            // getNewBillId must run after the summary insert so that MAX(billid) is the row just
            // written. billid2 is that value plus 1, e.g. 512 and 513. int.Parse throws if the
            // lookup is not an integer string.
            jOrder["billid1"] =billId;
            jOrder["billid2"] = int.Parse(billId) + 1;

            debugLog.displayLog("billid1:" + jOrder["billid1"].ToString(), "");
            debugLog.displayLog("billid2:" + jOrder["billid2"].ToString(), "");

            // The summary update runs only after billid1 and billid2 are set in the order, so its
            // template can refer to them.
            if (!String.IsNullOrEmpty(objTotalStr1))
            {
                objTotalStrReplaced1 = JsonProcess.replaceStr(objTotalStrReplaced1, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = objTotalStrReplaced1;
                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objTotalStrReplaced1);
                }
                objTotalStrReplaced1 = objTotalStr1;
            }

            JToken details = jOrder["details"];
            // The first pass inserts rows for each detail line, filling each template from both
            // the order and the current line.
            foreach (JObject info in details)
            {
                // 订单明细
                String drugCode = info["drugCode"].ToString();

                if (!String.IsNullOrEmpty(objDetailStr))
                {
                    objDetailStrReplaced = JsonProcess.replaceStr(objDetailStrReplaced, jOrder, info, "进货管理 明细插入");
                    sqlCmd.CommandText = objDetailStrReplaced;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objDetailStrReplaced);
                    }
                    // The reset is required here: without it, the second line would get the first
                    // line's already substituted SQL instead of fresh placeholders.
                    objDetailStrReplaced = objDetailStr;
                }


                if (!String.IsNullOrEmpty(objOtherDetailStr))
                {
                    objOtherDetailStrReplaced = JsonProcess.replaceStr(objOtherDetailStrReplaced, jOrder, info, "进货管理 其它明细插入");
                    sqlCmd.CommandText = objOtherDetailStrReplaced;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objOtherDetailStrReplaced);
                    }
                    objOtherDetailStrReplaced = objOtherDetailStr;
                }


            }





                // The second pass starts only after every insert has run, so the updates can see
                // all inserted lines.
                foreach (JObject info in details)
                {
                    // 订单明细
                    String drugCode = info["drugCode"].ToString();

                    if (!String.IsNullOrEmpty(objDetailStr1))
                    {
                        objDetailStrReplaced1 = JsonProcess.replaceStr(objDetailStrReplaced1, jOrder, info, "进货管理 明细更新");
                        sqlCmd.CommandText = objDetailStrReplaced1;
                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("更新进货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("更新进货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objDetailStrReplaced1);
                        }
                        objDetailStrReplaced1 = objDetailStr1;
                    }


                    if (!String.IsNullOrEmpty(objOtherDetailStr1))
                    {
                        // This template is filled from the order only, with null passed for the
                        // line, so the same statement runs once per detail line.
                        objOtherDetailStrReplaced1 = JsonProcess.replaceStr(objOtherDetailStrReplaced1, jOrder, null, "进货管理 其它明细更新");
                        sqlCmd.CommandText = objOtherDetailStrReplaced1;
                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("更新进货其它明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId, "");
                            throw new Exception("更新进货其它明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objOtherDetailStrReplaced1);
                        }
                        objOtherDetailStrReplaced1 = objOtherDetailStr1;
                    }
                }

            

            debugLog.displayLog("更新进货完成", "");
            // orderType holds the affected-row count of the summary insert, or 0 when that
            // template is empty.
            return orderType;
        }

        ///----------------采购计划

        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {

            // Reserves three sheet numbers with types "511", "521" and "531" and stores them as
            // gspBillNumber1 to gspBillNumber3. Only the first is covered by the try and the empty
            // check.
            try
            {
                pchPlanSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("511", sqlCmd, debugLog);
              

                debugLog.displayLog("取到的收货单号：" + pchPlanSheetId, "");
                this.fetchedSheetIds = this.fetchedSheetIds + "  取到的收货单号：" + pchPlanSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);

            }
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + fetchedSheetIds);
            }

            jOrder["gspBillNumber1"] = pchPlanSheetId;

            // "521" shares the default CG- prefix with "511" but reads its own BillSNStyle
            // counter; "531" below gets SJ-.
            pchPlanSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("521", sqlCmd, debugLog);

            jOrder["gspBillNumber2"] = pchPlanSheetId;

            pchPlanSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("531", sqlCmd, debugLog);

            jOrder["gspBillNumber3"] = pchPlanSheetId;
        }

        /// <summary>
        /// Writes the plan in this order: summary insert, three GSP bill ids, then for each line
        /// its detail insert, item insert, detail update and item update, and finally the summary
        /// update after all lines. Returns the summary insert's row count, or 0 when that template
        /// is empty.
        /// </summary>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            String objTotalStr = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            String objDetailStr = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            String objTotalDetailStr = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;

            String objTotalStr1 = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            String objDetailStr1 = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            String objTotalDetailStr1 = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;

            String objTotalStrReplaced = objTotalStr;
            String objDetailStrReplaced = objDetailStr;
            String objTotalDetailStrReplaced = objTotalDetailStr;

            String objTotalStrReplaced1 = objTotalStr1;
            String objDetailStrReplaced1 = objDetailStr1;
            String objTotalDetailStrReplaced1 = objTotalDetailStr1;

            int orderId = (int)jOrder["orderId"];
            // The orderId cast above has already run, so a missing id fails before any SQL is
            // executed.
            debugLog.displayLog("插入采购计划汇总", "");
            int orderNum = 0;
            if (!String.IsNullOrEmpty(objTotalStr))
            {
                objTotalStrReplaced = JsonProcess.replaceStr(objTotalStrReplaced, jOrder, null, "采购计划 汇总插入");
                //插入汇总
                sqlCmd.CommandText = objTotalStrReplaced;
                try
                {

                    orderNum = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    debugLog.displayLog("异常语句为：" + objTotalStrReplaced, "");
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objTotalStrReplaced);
                }
                objTotalStrReplaced = objTotalStr;
            }
            //取得billid
            string billId = this.getNewBillId(sqlCmd, "GSP");
            // The "GSP" lookup returns MAX(GSPbillid)-2, and the three ids are that value, +1 and
            // +2. A maximum of 100 gives 98, 99 and 100. It runs after the summary insert so the
            // maximum includes it.
            jOrder["gspBillId1"] = billId;
            jOrder["gspBillId2"] = int.Parse(billId) + 1;
            jOrder["gspBillId3"] = int.Parse(billId) + 2;

            JToken details = jOrder["details"];
            // Unlike the PchSht path, the inserts and updates for one line all run before the next
            // line starts.
            foreach (JObject info in details)
            {
                // 订单明细
                String drugCode = info["drugCode"].ToString();

                if (!String.IsNullOrEmpty(objDetailStr))
                {
                    objDetailStrReplaced = JsonProcess.replaceStr(objDetailStrReplaced, jOrder, info, "采购计划 明细插入");
                    sqlCmd.CommandText = objDetailStrReplaced;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        debugLog.displayLog("异常语句为：" + objDetailStrReplaced, "");
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objDetailStrReplaced);
                    }
                    // Each working copy is reset after use so the next line is substituted from
                    // the raw template.
                    objDetailStrReplaced = objDetailStr;
                }
                if (!String.IsNullOrEmpty(objTotalDetailStr))
                {
                    objTotalDetailStrReplaced = JsonProcess.replaceStr(objTotalDetailStrReplaced, jOrder, info, "采购计划 明细汇总插入");
                    sqlCmd.CommandText = objTotalDetailStrReplaced;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        debugLog.displayLog("异常语句为：" + objTotalDetailStrReplaced, "");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objTotalDetailStrReplaced);
                    }
                    objTotalDetailStrReplaced = objTotalDetailStr;
                }

                if (!String.IsNullOrEmpty(objDetailStr1))
                {
                   objDetailStrReplaced1 = JsonProcess.replaceStr(objDetailStrReplaced1, jOrder, info, "采购计划 明细更新");
                    sqlCmd.CommandText = objDetailStrReplaced1;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        debugLog.displayLog("异常语句为：" + objDetailStrReplaced1, "");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objDetailStrReplaced1);
                    }
                    objDetailStrReplaced1 = objDetailStr1;
                }
                if (!String.IsNullOrEmpty(objTotalDetailStr1))
                {
                    objTotalDetailStrReplaced1 = JsonProcess.replaceStr(objTotalDetailStrReplaced1, jOrder, info, "采购计划 明细汇总更新");
                    sqlCmd.CommandText = objTotalDetailStrReplaced1;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        debugLog.displayLog("异常语句为：" + objTotalDetailStrReplaced1, "");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objTotalDetailStrReplaced1);
                    }
                    objTotalDetailStrReplaced1 = objTotalDetailStr1;
                }
            }


            // The summary update runs once, after every line's rows are written.
            if (!String.IsNullOrEmpty(objTotalStr1))
            {
                objTotalStrReplaced1 = JsonProcess.replaceStr(objTotalStrReplaced1, jOrder, null, "采购计划 汇总更新");
                sqlCmd.CommandText = objTotalStrReplaced1;
                try
                {

                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    debugLog.displayLog("异常语句为：" + objTotalStrReplaced1, "");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objTotalStrReplaced1);
                }
                objTotalStrReplaced1 = objTotalStr1;
            }

           

            return orderNum;
        }

        ///------------采购入库
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Reserves one number with type "20", which uses the default CG- prefix and the
            // BillSNStyle counter, and stores it as billnumber3.
            try
            {
                pchOrdTmpSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("20", sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + pchOrdTmpSheetId, "");
                this.fetchedSheetIds = this.fetchedSheetIds + "  取到的收货单号：" + pchOrdTmpSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);

            }
            if (pchOrdTmpSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + fetchedSheetIds);
            }

            jOrder["billnumber3"] = pchOrdTmpSheetId;
        }

        /// <summary>
        /// Writes the receipt record in this order: summary insert, bill id read from billdraftidx,
        /// one detail insert for the whole order, per-line detail updates, then the summary update.
        /// Returns the summary insert's row count.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            String objTotalStr = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            String objDetailStr = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            String objTotalStr1 = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            String objDetailStr1 = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            String objTotalStrReplaced = objTotalStr;
            String objDetailStrReplaced = objDetailStr;
            String objTotalStrReplaced1 = objTotalStr1;
            String objDetailStrReplaced1 = objDetailStr1;

            int orderId = (int)jOrder["orderId"];
            int orderNum = 0;
            debugLog.displayLog("插入采购记录汇总表", "");
            if (!String.IsNullOrEmpty(objTotalStr))
            {
                objTotalStrReplaced = JsonProcess.replaceStr(objTotalStrReplaced, jOrder, null, "采购记录 汇总插入");
                //插入汇总
                sqlCmd.CommandText = objTotalStrReplaced;
                try
                {
                    orderNum = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objTotalStrReplaced);
                }
                objTotalStrReplaced = objTotalStr;
            }
            //取得billid
            jOrder["billid3"] = this.GetResultStrinFormSQL(this.getRuKuId(jOrder["billnumber3"].ToString()), sqlCmd);

            if (!String.IsNullOrEmpty(objDetailStr))
            {
                // This detail insert is filled from the order only, with null passed for the line,
                // and runs once rather than per line.
                objDetailStrReplaced = JsonProcess.replaceStr(objDetailStrReplaced, jOrder, null, "采购记录 明细插入");
                sqlCmd.CommandText = objDetailStrReplaced;
                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录明细表时出现异常", "");
                    debugLog.displayLog("异常发生在 订单号=" + orderId , "");
                    throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objDetailStrReplaced);
                }
                objDetailStrReplaced = objDetailStr;
            }

            JToken details = jOrder["details"];
            foreach (JObject info in details)
            {
                // 订单明细
                String drugCode = info["drugCode"].ToString();

                if (!String.IsNullOrEmpty(objDetailStr1))
                {
                    // The per-line updates can use billid3, which is already in the order.
                    objDetailStrReplaced1 = JsonProcess.replaceStr(objDetailStrReplaced1, jOrder, info, "采购记录 明细更新");
                    sqlCmd.CommandText = objDetailStrReplaced1;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objDetailStrReplaced1);
                    }
                    objDetailStrReplaced1 = objDetailStr1;
                }
            }

            if (!String.IsNullOrEmpty(objTotalStr1))
            {
                objTotalStrReplaced1 = JsonProcess.replaceStr(objTotalStrReplaced1, jOrder, null, "采购记录 汇总更新");
                sqlCmd.CommandText = objTotalStrReplaced1;
                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + objTotalStrReplaced1);
                }
                objTotalStrReplaced1 = objTotalStr1;
            }

           

            return orderNum;
        }

        /// <summary>
        /// Uses the configured SqlStrForNewDrugCode when present. Otherwise the default query takes
        /// serial numbers of the form ys plus digits, adds 1 to the largest numeric suffix and
        /// prefixes ys again: ys7 and ys12 give ys13, and none at all gives ys1.
        /// </summary>
        protected override String GetSqlforNewDrugCode()
        {
            if (String.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return " SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(serial_number, 'ys','')))+1)  ELSE 'ys1' end   FROM  products WHERE  serial_number LIKE 'ys%' AND  ISNUMERIC(REPLACE(serial_number,'ys','')) = 1";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }




        //--------------------------
        //-----------药品首营开始
        //--------------------------

        private static string EscapeSqlValue(string value)
        {
            // Doubles each single quote so the value fits inside a '...' literal, e.g. a'b becomes
            // a''b; null stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        protected string GetFactoryID(string factory)
        {
            // Returns a T-SQL batch, not an id. The batch inserts the factory name into
            // AccountComment when it is absent, then selects its CommID, so running it both
            // creates and reads the row.
            return String.Format("IF not EXISTS(SELECT * FROM AccountComment WHERE AccountComment = '{0}') \r\n BEGIN \r\n INSERT AccountComment(AccountComment,pinyin,classflag) VALUES('{0}','','2') \r\n END \r\n  SELECT CommID FROM dbo.AccountComment WHERE AccountComment = '{0}'", EscapeSqlValue(factory));
        }

        /// <summary>
        /// 获取药品分类ID
        /// </summary>
        /// <param name="parentId"></param>
        /// <returns></returns>
        protected string GetClassID(string parentId)
        {
                // parentId is not read. The text matches the default new-drug-code query, so
                // classId receives the next ys serial.
                return "SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(serial_number, 'ys','')))+1)  ELSE 'ys1' end   FROM  products WHERE  serial_number LIKE 'ys%' AND  ISNUMERIC(REPLACE(serial_number,'ys','')) = 1";
        }

        protected string GetPID()
        {
            // The next product_id is the current maximum plus 1; on an empty products table MAX is
            // NULL, so the result is NULL.
            return "SELECT  MAX(product_id)+1 FROM  products";
        }

        protected string getUnitId(string unit, IDbCommand sqlCmd)
        {

            // Looks up a non-deleted unit by name; an empty result means no such unit exists yet.
            String sql1 = "SELECT *  FROM  dbo.unit WHERE  deleted = 0  AND  name ='" + EscapeSqlValue(unit) + "'";

            String num = GetResultStrinFormSQL(sql1, sqlCmd);

            if (String.IsNullOrEmpty(num))
            {
                // When the name is missing, a new unit is inserted and its id is read back as
                // MAX(unit_id), on the same command and transaction as the insert.
                sql1 = "INSERT dbo.unit( name, deleted )VALUES  ('" + EscapeSqlValue(unit) + "' ,0)";
                sqlCmd.CommandText = sql1;
                sqlCmd.ExecuteNonQuery();

                sql1 = "SELECT MAX(unit_id) FROM unit";
                num = GetResultStrinFormSQL(sql1, sqlCmd);


            }
            return num;
        }


        /// <summary>
        /// 首营药品创建新的rowindex
        /// </summary>
        /// <param name="parentID"></param>
        /// <returns></returns>
        protected string GetRowIndex(string parentID)
        {
            // The RowIndex for a new product under the parent is 1 when the parent has no
            // products, otherwise the largest RowIndex plus 1.
            return String.Format("SELECT  CASE WHEN COUNT(*)=0 THEN '1' ELSE MAX(RowIndex)+1  end FROM  products WHERE parent_id = '{0}'", EscapeSqlValue(parentID));
        }

        /// <summary>
        /// Duplicate check before creation: fills SqlStrForDrugInfoCode from the request data and
        /// returns true only when the query gives an empty result. A non-empty result or any
        /// exception gives false, and the exception is also uploaded as an error log.
        /// </summary>
        public override bool CheckDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            bool result = false; //默认不同步


            debugLog.displayLog("药品首营开始查重", "");
            JObject jParams = (JObject)requstObj["data"];// 获得线上订单信息对象 由于订单对象中的关键字会重复，为暂时区分，需要更改订单对象中重复的关键字。
            Dictionary<String, Object> extObj = new Dictionary<string, object>();
            extObj["drugCode"] = jParams["drugCode"].ToString();



            try
            {

                string sql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;

                    // replaceStr substitutes drugCode and other request fields into the configured
                    // lookup SQL.
                    sql = JsonProcess.replaceStr(sql, jParams, null, "药品编码查询");

                    debugLog.displayLog("药品首营查重sql语句" + sql,"");


                if (!String.IsNullOrEmpty(GetResultStrinFormSQL(sql)))
                {
                    result = false;
                }

                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "");
                    result = true;
                }


            }
            catch (Exception ex)
            {
                result = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" +  ex.Message,"");
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message, "proCreatDrugInfo");
            }


            return result;

        }


        /// <summary>
        /// Creates the first-time drug record inside one transaction, on a connection from
        /// SqlProcessor.getSqlConForOrderSync. It first derives Pid, factId, Yid, classId, rowindex
        /// and unitID on the same command and writes them into the request data. It then runs the
        /// filled SqlStrForCreateDrugInfo. Because the factory and unit lookups may insert rows,
        /// those inserts are committed or rolled back together with the product.
        /// </summary>
        public override bool proCreatDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            bool result = false; //默认不同步
            debugLog.displayLog("开始创建药品首营", "");


            JObject jParams = (JObject)requstObj["data"];// 获得线上订单信息对象 由于订单对象中的关键字会重复，为暂时区分，需要更改订单对象中重复的关键字。


            string sql = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;


            //使用事物
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            IDbTransaction qlTran = sqlConn.BeginTransaction();

            // Binding the transaction to the command makes every lookup and insert below part of
            // it.
            sqlCmd.Transaction = qlTran;

            try
            {

                // jParams is the object inside requstObj, so these derived keys are also visible
                // to the caller after the method returns.
                jParams["Pid"] = GetResultStrinFormSQL(GetPID(), sqlCmd);
                // Executing the factory batch may add an AccountComment row before returning its
                // CommID.
                jParams["factId"] = GetResultStrinFormSQL(GetFactoryID(jParams["factory"].ToString()), sqlCmd);

                jParams["Yid"] = getY_id(sqlCmd);
                jParams["classId"] = GetResultStrinFormSQL(GetClassID(jParams["parentId"].ToString()), sqlCmd);
                String temp_unit = jParams["unit"].ToString().Trim();
                jParams["rowindex"] = GetResultStrinFormSQL(GetRowIndex(jParams["parentId"].ToString()), sqlCmd);

                jParams["unitID"] = getUnitId(temp_unit, sqlCmd);

                // Substitution happens only after every derived key is set, so the create template
                // can use all of them.
                sql = JsonProcess.replaceStr(sql, jParams, null, "药品首营资料创建");
                debugLog.displayLog("新建首营执行sql: " +  sql, "");

                int num = 0;
                try
                {
                    num = SqlProcessor.ExecuteCommd(sql, sqlCmd);
                }
                catch(Exception ex)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + jParams.ToString(), "");
                    throw ex;
                }
                // Zero affected rows leaves result false but does not throw, so the transaction is
                // still committed.
                if (num <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + jParams.ToString(), "");
                }
                else
                {
                    debugLog.displayLog("新建首营创建成功", "");
                    result = true;
                }

                

                

                qlTran.Commit();
            }
            catch (Exception ex)
            {
                // On any failure the original message is reported and logged and the transaction
                // is rolled back. A new Exception carrying only that message is then thrown. A
                // failed rollback is logged but does not replace that exception.
                result = false;
                System.Console.WriteLine("Commit Exception Type: {0}", ex.GetType());
                System.Console.WriteLine("  Message: {0}", ex.Message);
                debugLog.displayLog(ex.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + ex.Message, "proCreatDrugInfo");
                try
                {
                    // Attempt to roll back the transaction.
                    qlTran.Rollback();
                }
                catch (Exception ex2)
                {
                    // This catch block will handle any errors that may have occurred
                    // on the server that would cause the rollback to fail, such as
                    // a closed connection.
                    System.Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    System.Console.WriteLine("  Message: {0}", ex2.Message);
                    debugLog.displayLog(ex2.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex2.Message, "proCreatDrugInfo");
                }

                throw new Exception(ex.Message);
            }
            finally
            {
                // The finally block closes the connection on every path, including after the
                // exception is rethrown.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }

            if (sqlConn != null)
            {
                sqlConn.Close();
            }


            return result;
        }

        /// <summary>
        /// Prepares request data for drug creation. It copies sort entries into flat keys, then
        /// makes sure drugCode is non-empty, generating one when absent. It returns false, after
        /// logging and uploading a message, when data is missing, sort handling fails or no code
        /// can be obtained.
        /// </summary>
        public override bool InitDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            bool result = false; //默认不同步


            //检查信息是否存在“data”
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                result = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return result;
            }
            JObject jParams = (JObject)requstObj["data"];// 获得线上订单信息对象 由于订单对象中的关键字会重复，为暂时区分，需要更改订单对象中重复的关键字。

            //商品属性类别列表----
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            //药品分类
            //药品产地、药品规格由于返回的类型不同以及相同的键值在之前就使用了，为方便管理不进行列操作。
            try
            {
                // Both order id keys are set to empty text, so later templates substitute empty
                // values for them.
                jParams["goInnerOrderId"] = "";
                jParams["goOrderId"] = "";
                if (jParams["sorts"] != null)
                {
                    // Entries are matched by sortListId 1 to 5. A later entry with the same
                    // sortListId overwrites an earlier one, and other ids are ignored. For 5 the
                    // sortName is stored rather than the sortId.
                    foreach (JObject info in (JArray)jParams["sorts"])
                    {
                        
                        if (info["sortListId"].ToString().Trim() == "1")//药品分类
                        {
                            jParams["parentId"] = info["sortId"].ToString();                            
                        }
                        else if (info["sortListId"].ToString().Trim() == "2")//药品范围
                        {
                            jParams["GSPID"] = info["sortId"].ToString();
                        }
                        else if (info["sortListId"].ToString().Trim() == "3")//剂型
                        {
                            jParams["RangeID"] = info["sortId"].ToString();
                        }
                        else if (info["sortListId"].ToString().Trim() == "4")//医保类型
                        {
                            jParams["medtype"] = info["sortId"].ToString();
                        }
                        else if (info["sortListId"].ToString().Trim() == "5")//处方类型
                        {
                            jParams["opName"] = info["sortName"].ToString();
                        }
                       
                    }

                    
                    #region 数据验证
                    // Validation runs after the mapping loop, so a missing sortListId has usually
                    // already thrown there. Either way the catch below turns it into a false
                    // result.
                    if (jParams["sorts"] != null && jParams["sorts"] is JArray)
                    {
                        JArray outArray = jParams["sorts"] as JArray;
                        for (int i = 0, count = outArray.Count; i < count; i++)
                        {
                            if (outArray[i] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}]为空", i));
                            }

                            if (outArray[i]["sortListId"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortListId]为空", i));
                            }

                            if (outArray[i]["sortId"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortId]为空", i));
                            }

                            if (outArray[i]["sortName"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortName]为空", i));
                            }
                            //新增键值对
                            jParams["sortId_" + jParams["sorts"][i]["sortListId"]] = jParams["sorts"][i]["sortId"].ToString();
                            jParams["sortName_" + jParams["sorts"][i]["sortListId"]] = jParams["sorts"][i]["sortName"].ToString();
                        }
                        
                    }
                    #endregion
                }



            }
            catch (Exception ex)
            {
                
                result = false;
                string msg = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(msg, "");
                SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                return result;

            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            try
            {
               string sql = GetSqlforNewDrugCode();

                // An empty SQL text from GetSqlforNewDrugCode ends with false before any query
                // runs.
                if (String.IsNullOrWhiteSpace(sql))
                {
                    result = false;
                    string msg = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(msg, "");
                    SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                    return result;
                }
                // A drugCode already supplied is kept. Only a missing or empty one is generated,
                // after the SQL is filled from the request data.
                if (jParams["drugCode"] == null || jParams["drugCode"].ToString().Equals(""))
                {
                    String num = "";
                    sql = JsonProcess.replaceStr(sql, jParams, null, "药品首营新增首营药品编码");

                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sql, "");
                    num = GetResultStrinFormSQL(sql);
                    jParams["drugCode"] = num;
                }

                //检查药品id是否成功获取
                if (jParams["drugCode"] == null || jParams["drugCode"].ToString().Equals(""))
                {
                    result = false;
                    string msg = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(msg, "");
                    SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                    return result;
                }
                // true here means a usable drugCode now sits in the request data; nothing has been
                // written to the database yet.
                result = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + jParams["drugCode"].ToString(), "");
            }
            catch (Exception ex)
            {
               
                result = false;
                string msg = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(msg, "");
                SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                return result;

            }


            return result;
        }


        //--------------------------
        //------------药品首营结束
        //--------------------------


        protected override JObject getUsingTable()
        {
            // Returns a fixed description naming billidx as the table and billdate as its time
            // column.
            return new JObject
            {
                {"UsingTableName","billidx" },
                {"TimeColumnName","billdate"}
            };
        }
    }
}
