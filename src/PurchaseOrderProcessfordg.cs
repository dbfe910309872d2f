/*
 * For the dg variant, writes the purchase sheet through six configured statements and supplies a
 * drug code query plus the sale table with its date column. Its BeforePchSht override has an empty
 * body, so nothing runs for that hook. The write method fills each statement from the order, and
 * for detail statements from the current detail as well, then runs it on the shared sqlCmd. On
 * failure it logs the order and drug code and throws with the filled SQL.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfordg: PurchaseOrderProcessBase
    {
        protected override String GetSqlforNewDrugCode()
        {
            if (String.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
                return "select max(Drugid)+1 from Drug  ";
            else
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        /// <summary>
        /// Order of steps: the header insert; then for each detail its insert, other-item insert,
        /// detail update and other-item update; then the header update. Empty templates are
        /// skipped. Every statement that runs overwrites UpdateAmount, so the result is the count
        /// of the last one run, usually the header update, or 0 if nothing ran.
        /// </summary>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlStrDe = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlStrSt = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string usql = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string usqlDe = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string usqlSt = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            string sqlCmdtxt = sqlStr;
            string sqlCmdtxtDe = sqlStrDe;
            string sqlCmdtxtSt = sqlStrSt;
            string usqlCmdtxt = usql;
            string usqlCmdtxtDe = usqlDe;
            string usqlCmdtxtSt = usqlSt;

            int UpdateAmount = 0;
            // Throws before any SQL runs if orderId is missing or not a number.
            int orderId = (int)jOrder["orderId"];

            if (!string.IsNullOrEmpty(sqlStr))
            {
                sqlCmdtxt = JsonProcess.replaceStr(sqlCmdtxt, jOrder, null, "进货管理 汇总插入");

                try
                {
                    UpdateAmount = SqlProcessor.ExecuteCommd(sqlCmdtxt, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");

                    throw new Exception("插入进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlCmdtxt);
                }
                sqlCmdtxt = sqlStr;
            }
            // jOrder["details"] must be present. Each element must be a JObject with a drugCode,
            // or the cast or the ToString call throws.
            foreach (JObject dei in jOrder["details"])
            {
                string drugCode = dei["drugCode"].ToString();

                if (!string.IsNullOrEmpty(sqlStrDe))
                {
                    sqlCmdtxtDe = JsonProcess.replaceStr(sqlCmdtxtDe, jOrder, dei, "进货管理 明细插入");
                    try
                    {
                        UpdateAmount = SqlProcessor.ExecuteCommd(sqlCmdtxtDe, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        // The log names the order and drug code, and the thrown message includes
                        // the SQL as filled for this detail.
                        throw new Exception("插入进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlCmdtxtDe);
                    }
                    // Resetting to the raw template means the next detail's values go into fresh
                    // placeholders rather than into text already filled.
                    sqlCmdtxtDe = sqlStrDe;
                }
                // This runs after the same detail's insert, so a failure here comes after that
                // insert has already executed on sqlCmd.
                if (!string.IsNullOrEmpty(sqlStrSt))
                {
                    sqlCmdtxtSt = JsonProcess.replaceStr(sqlCmdtxtSt, jOrder, dei, "进货管理 其它明细插入");
                    try
                    {
                        UpdateAmount = SqlProcessor.ExecuteCommd(sqlCmdtxtSt, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlCmdtxtSt);
                    }
                    sqlCmdtxtSt = sqlStrSt;
                }
                if (!string.IsNullOrEmpty(usqlDe))
                {
                    usqlCmdtxtDe = JsonProcess.replaceStr(usqlCmdtxtDe, jOrder, dei, "进货管理 明细更新");

                    try
                    {
                        UpdateAmount = SqlProcessor.ExecuteCommd(usqlCmdtxtDe, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + usqlCmdtxtDe);
                    }
                    usqlCmdtxtDe = usqlDe;
                }
                if (!string.IsNullOrEmpty(usqlSt))
                {
                    usqlCmdtxtSt = JsonProcess.replaceStr(usqlCmdtxtSt, jOrder, dei, "进货管理 其它明细更新");

                    try
                    {
                        UpdateAmount = SqlProcessor.ExecuteCommd(usqlCmdtxtSt, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + usqlCmdtxtSt);
                    }
                    usqlCmdtxtSt = usqlSt;
                }
            }
            // The header update runs last, only after every detail statement has succeeded.
            if (!string.IsNullOrEmpty(usql))
            {
                usqlCmdtxt = JsonProcess.replaceStr(usqlCmdtxt, jOrder, null, "进货管理 汇总更新");

                // The filled header update is also assigned to sqlCmd.CommandText before
                // ExecuteCommd is given the same text.
                sqlCmd.CommandText = usqlCmdtxt;

                try
                {
                    UpdateAmount = SqlProcessor.ExecuteCommd(usqlCmdtxt, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");

                    throw new Exception("更新进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + usqlCmdtxt);
                }
                usqlCmdtxt = usql;
            }
            return UpdateAmount;
        }

        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                { "UsingTableName","sale"},
                { "TimeColumnName","SaleDate"}
            };
        }
    }
}
