/*
 * Generates daily purchase-order and goods-receipt numbers, then runs the configured purchase-plan
 * and order-record SQL templates for one order. GetOrderId queries the po.dbf or grn.dbf table
 * through its own connection for the next four-digit suffix under today's prefix. BeforePchPlan
 * writes the two numbers into jOrder, the same object later passed to JsonProcess.replaceStr when
 * each template is filled. The two insert methods then run header, per-detail and closing header
 * statements on the caller's sqlCmd, in a fixed order. Any failing statement is logged and
 * rethrown with its SQL text, which stops the remaining steps.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StoreManager.PurchaseOrderProcess;
using System.Data;
using System.Windows.Forms;
using System.Data.OracleClient;
namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforls3000 : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Both numbers are computed before any plan SQL runs, PO first and then GRN. Each one
        /// takes a separate query on a separate connection.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            jOrder["PoShtId"] = GetOrderId("PO");
            jOrder["GrnShtId"] = GetOrderId("GRN");


        }
        /// <summary>
        /// Returns prefix + yyMMdd + a suffix of at least four digits. Only "PO" takes the po.dbf
        /// branch, and any other value, not just "GRN", takes the grn.dbf branch. The query returns
        /// 1 when no number exists yet for today, otherwise the highest existing suffix plus one.
        /// For example, if today's highest number ends in 0041, the next one ends in 0042.
        /// </summary>
        public string GetOrderId(string type)
        {
            string result="";

            // The date comes from the local clock. Because the LIKE pattern holds the six-digit
            // date, only numbers issued today are counted, so the sequence restarts at 0001 each
            // day.
            DateTime dt = System.DateTime.Now;
            string date = dt.ToString("yyMMdd");
            string postStr="";
            
            if (type == "PO")
            {
                postStr = "YSBPO";
                // The query uses xBase functions (iif, VAL, right, trim) against a .dbf table.
                // right(trim(po_no),4) reads the last four characters as a number, and
                // INT(max(...)+1) gives the next one.
                result = "SELECT iif(count(*)=0,1,INT(max(VAL(right(trim(po_no),4))+1)))from po.dbf where po_no like 'YSBPO" + date + "%'";
                // The value comes back as text through the one-parameter overload, which opens its
                // own connection rather than using the caller's.
                string srcStr = GetResultStrinFormSQL(result);

                string newStr = "";

                // When the query yields nothing, the suffix stays empty and only prefix + date is
                // returned.
                if (!string.IsNullOrEmpty(srcStr))
                {
                    // This is left-padding to four digits: "42" gives supplements = 2 and then
                    // "0042". A value of five or more digits gives a negative count, so the loop
                    // does not run and the suffix keeps its full length, e.g. "10000".
                    int supplements = 4 - srcStr.Length;
                    for (int i = 0; i < supplements; i++)
                    {
                        newStr += "0";
                    }
                    newStr += srcStr;
                }
                return postStr + date + newStr;
            }
            else
            {
                // This is the same scheme as the PO branch, applied to grn_no in grn.dbf with its
                // own prefix.
                postStr = "YSBGRN";
                result = "SELECT iif(count(*)=0,1,INT(max(VAL(right(trim(grn_no),4))+1)))from grn.dbf where grn_no like 'YSBGRN" + date + "%'";
                string srcStr = GetResultStrinFormSQL(result);
                string newStr = "";

                if (!string.IsNullOrEmpty(srcStr))
                {
                    int supplements = 4 - srcStr.Length;
                    for (int i = 0; i < supplements; i++)
                    {
                        newStr += "0";
                    }
                    newStr += srcStr;
                }
                return postStr + date + newStr;
            }
            

        }
        /// <summary>
        /// Executes sql as a scalar query on a connection obtained from
        /// SqlProcessor.getSqlConForOrderSync, so it is independent of any connection or command
        /// the caller holds. It returns the first column of the first row as text, or the initial
        /// value when ExecuteScalar returns null.
        /// </summary>
        protected virtual string GetResultStrinFormSQL( string sql)
        {
            string result = "";
            IDbConnection conn = null;
            IDbCommand cmd = null;

            try
            {

                SqlProcessor.getSqlConForOrderSync(ref conn, ref cmd);
                cmd.CommandText = sql;
                object countObj = cmd.ExecuteScalar();

                if (countObj != null)
                {
                    result = countObj.ToString();
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a new exception whose message carries both the
                // original message and the SQL that was run.
                throw new Exception("运行sql获取值出错,错误为:" + ex.Message + ",运行的sql为: " + sql);
            }
            finally
            {
                // Closing in finally releases the connection whether the query succeeded or threw.
                if (conn != null)
                    conn.Close();
            }
            return result;
        }
        /// <summary>
        /// Reads six templates from SysConfigRequest and runs each non-empty one. The header insert
        /// runs once. Then, for every detail, the detail insert, total-item insert, detail update
        /// and total-item update run in that order. Finally the header update runs once. An empty
        /// template skips its step. The return value is the affected-row count of the header insert
        /// only, and stays 0 when that template is empty.
        /// </summary>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            
            string SqlStrForInsertPchPlanOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            string SqlStrForInsertPchPlanDetail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string SqlStrForInsertPchPlanTotalItem = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;


            string SqlStrForUpdatePchPlanOrder = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            string SqlStrForUpdatePchPlanDetail = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            string SqlStrForUpdatePchPlanTotalItem = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;


            // The sqlN numbering does not follow execution order: sql2 is the header insert, sql1
            // the detail insert, and sql5 the header update.
            string sql2 = SqlStrForInsertPchPlanOrder;
            string sql1 = SqlStrForInsertPchPlanDetail;
            string sql3 = SqlStrForInsertPchPlanTotalItem;
            string sql5 = SqlStrForUpdatePchPlanOrder;
            string sql4 = SqlStrForUpdatePchPlanDetail;
            string sql6 = SqlStrForUpdatePchPlanTotalItem;
            // orderId is converted up front and used only in log and exception text. A value that
            // cannot be converted to an int therefore fails before any SQL runs.
            int jOrderid = Convert.ToInt32(jOrder["orderId"]);
            int result = 0;
            if (!string.IsNullOrEmpty(SqlStrForInsertPchPlanOrder))
            {
                // Header-level templates are filled from jOrder alone, so null is passed for the
                // detail object. The last argument is a label passed along with the template.
                sql2 = JsonProcess.replaceStr(sql2, jOrder, null, "采购计划 汇总插入");
                try
                {
                    // This is the only statement whose ExecuteCommd result is kept.
                    result = SqlProcessor.ExecuteCommd(sql2, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + jOrderid, "[异常]");
                    debugLog.displayLog("异常语句为：" + sql2, "[异常]");
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql2);
                }
                // Restoring the raw template keeps the variable holding placeholders rather than
                // values already filled in.
                sql2 = SqlStrForInsertPchPlanOrder;
            }
            // jOrder["details"] must be present and hold JSON objects, since each element is cast
            // to JObject. An empty array skips straight to the header update.
            foreach (JObject drugInfo in jOrder["details"])
            {
                // Every detail needs drugCode, because it is read unconditionally to identify the
                // item in error logs.
                string DrugCode = drugInfo["drugCode"].ToString();
                if (!string.IsNullOrEmpty(SqlStrForInsertPchPlanDetail))
                {
                    // Detail templates are filled from both the order and the current detail, so
                    // per-item values differ on each pass.
                    sql1 = JsonProcess.replaceStr(sql1, jOrder, drugInfo,"采购计划 明细插入");

                    try
                    {
                        SqlProcessor.ExecuteCommd(sql1, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + jOrderid + "及药品编码=" + DrugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql1, "[异常]");
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql1);

                    }
                    // This reset is required inside the loop. Without it, the second detail would
                    // be filled into text that was already filled from the first detail, and the
                    // same values would repeat.
                    sql1 = SqlStrForInsertPchPlanDetail;
                }
                // The total-item insert runs after the detail insert for the same item.
                if (!string.IsNullOrEmpty(SqlStrForInsertPchPlanTotalItem))
                {
                    sql3 = JsonProcess.replaceStr(sql3, jOrder, drugInfo, "采购计划 明细汇总插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql3, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + jOrderid + "及药品编码=" + DrugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql3, "[异常]");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql3);
                    }
                    sql3 = SqlStrForInsertPchPlanTotalItem;
                }
                // Updates for an item run only after both of that item's inserts have succeeded.
                if (!string.IsNullOrEmpty(SqlStrForUpdatePchPlanDetail))
                {
                    sql4 = JsonProcess.replaceStr(sql4, jOrder, drugInfo, "采购计划 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql4, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + jOrderid + "及药品编码=" + DrugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql4, "[异常]");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql4);

                    }
                    sql4 = SqlStrForUpdatePchPlanDetail;
                }
                if (!string.IsNullOrEmpty(SqlStrForUpdatePchPlanTotalItem))
                {
                    sql6 = JsonProcess.replaceStr(sql6, jOrder, drugInfo, "采购计划 明细汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql6, sqlCmd);

                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + jOrderid + "及药品编码=" + DrugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql6, "[异常]");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql6);
                    }
                    sql6 = SqlStrForUpdatePchPlanTotalItem;

                }

            }
            // The header update runs once, after every detail statement has completed.
            if (!string.IsNullOrEmpty(SqlStrForUpdatePchPlanOrder))
            {
                sql5 = JsonProcess.replaceStr(sql5, jOrder, null, "采购计划 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sql5, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");

                    debugLog.displayLog("异常订单号为：" + jOrderid, "[异常]");
                    debugLog.displayLog("异常语句为：" + sql5, "[异常]");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql5);
                }
                sql5 = SqlStrForUpdatePchPlanOrder;

            }
            return result;
        }
        /// <summary>
        /// This follows the same pattern with four templates: header insert, then detail insert and
        /// detail update for each item, then header update. Unlike the plan method, the logs here
        /// do not print the SQL, although the thrown message still includes it. The return value is
        /// the header insert's row count, or 0 when that template is empty.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            
            string SqlStrForInsertPchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string SqlStrForInsertPchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;

            string SqlStrForUpdatePchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string SqlStrForUpdatePchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;


            string sql1 = SqlStrForInsertPchOrdTmpOrder;
            string sql2 = SqlStrForInsertPchOrdTmpDetail;
            string sql3 = SqlStrForUpdatePchOrdTmpOrder;
            string sql4 = SqlStrForUpdatePchOrdTmpDetail;
            int jOrderid = Convert.ToInt32(jOrder["orderId"]);
            int result = 0;
            if (!string.IsNullOrEmpty(SqlStrForInsertPchOrdTmpOrder))
            {
                sql1 = JsonProcess.replaceStr(sql1, jOrder, null, "采购记录 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(sql1, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + jOrderid, "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql1);

                }
                sql1 = SqlStrForInsertPchOrdTmpOrder;
            }
            // The same preconditions apply as in the plan method: details must be an array of
            // objects, and each one needs drugCode.
            foreach (JObject drugInfo in jOrder["details"])
            {
                string DrugCode = drugInfo["drugCode"].ToString();
                if (!string.IsNullOrEmpty(SqlStrForInsertPchOrdTmpDetail))
                {
                    sql2 = JsonProcess.replaceStr(sql2, jOrder, drugInfo, "采购记录 明细插入");

                    try
                    {
                        SqlProcessor.ExecuteCommd(sql2, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + jOrderid + "及药品编码=" + DrugCode + "处", "[异常]");

                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql2);

                    }
                    // The template is reset so the next detail is filled from placeholders.
                    sql2 = SqlStrForInsertPchOrdTmpDetail;
                }
                if (!string.IsNullOrEmpty(SqlStrForUpdatePchOrdTmpDetail))
                {
                    sql4 = JsonProcess.replaceStr(sql4, jOrder, drugInfo, "采购记录 明细更新");


                    try
                    {
                        SqlProcessor.ExecuteCommd(sql4, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + jOrderid + "及药品编码=" + DrugCode + "处", "[异常]");

                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql4);

                    }
                    sql4 = SqlStrForUpdatePchOrdTmpDetail;
                }
            }
            // The header update runs after all details.
            if (!string.IsNullOrEmpty(SqlStrForUpdatePchOrdTmpOrder))
            {
                sql3 = JsonProcess.replaceStr(sql3, jOrder, null, "采购记录 汇总更新");

                try
                {
                    SqlProcessor.ExecuteCommd(sql3, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + jOrderid, "[异常]");

                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql3);

                }
                sql3 = SqlStrForUpdatePchOrdTmpOrder;
            }
            return result;
        }
    }
}
