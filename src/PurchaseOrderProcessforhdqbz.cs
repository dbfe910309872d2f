/*
 * Customizes purchase order handling for the hdqbz variant. Inserts run with a 300-second command
 * timeout, and receipt-sheet writing is driven entirely by four configured SQL templates.
 * proOrderInsertForPchSht fills each non-empty template from the order JSON through
 * JsonProcess.replaceStr and runs it on the shared command in a fixed order: the header insert,
 * then a detail insert and a detail update for each line, then the header update. IsEnterPchSht
 * and IsEnterPchRejected switch the receipt and rejection paths on when any of their four
 * templates is set. A failing statement is logged with the order number and rethrown together with
 * the SQL it ran.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.OleDb;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhdqbz : PurchaseOrderProcessBase
    {

        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            // Every statement later run on this same command object gets up to 300 seconds before
            // timing out.
            sqlCmd.CommandTimeout = 300;
        }

        public override bool IsEnterPchSht(JObject jOrder, Log debugLog)
        {
            // Each template is compared with Equals(""), so an unset template must hold an empty
            // string rather than null. The method returns false only when all four are empty.
            if (SysConfigRequest.Instance.SqlStrForInsertPchShtOrder.Equals("")
                && SysConfigRequest.Instance.SqlStrForInsertPchShtDetail.Equals("")
                && SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder.Equals("")
                && SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
            {
                return false;
            }
            return true;
        }

        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string SqlstrForOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string SqlStrForDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string SqlStrForUpdateOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string SqlStrForUpdateDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;

            // Each working copy is overwritten with the filled-in SQL before it runs and reset to
            // the raw template afterwards. Without the reset, the next detail line would be
            // substituted into the previous line's SQL instead of the unfilled template.
            string SqlStrNow4Order = SqlstrForOrder;
            string SqlStrNow4Detail = SqlStrForDetail;
            string SqlStrNow4UpdateOrder = SqlStrForUpdateOrder;
            string SqlStrNow4UpdateDetail = SqlStrForUpdateDetail;


            int result = 0;
            // The explicit cast throws if orderId is missing or not numeric. The value is used
            // only in log and error messages.
            int orderID = (int)jOrder["orderId"];

            // The header insert runs first. Its affected-row count is the only value returned, so
            // the result stays 0 when this template is empty.
            if (!string.IsNullOrEmpty(SqlstrForOrder))
            {
                SqlStrNow4Order = JsonProcess.replaceStr(SqlStrNow4Order, jOrder, null, "进货管理 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(SqlStrNow4Order, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog(@"异常订单号为：" + orderID, "[异常]");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + SqlStrNow4Order);
                }
                SqlStrNow4Order = SqlstrForOrder;
            }


            // Each element of details is treated as a JObject. An empty array skips all detail
            // work and goes straight to the header update.
            foreach (JObject detailJson in jOrder["details"])
            {
                // drugCode is read only to identify the failing line in error messages.
                string druginfo = detailJson["drugCode"].ToString();

                if (!string.IsNullOrEmpty(SqlStrForDetail))
                {
                    // Both the order and the current detail are passed, so placeholders can draw
                    // on header fields as well as line fields.
                    SqlStrNow4Detail = JsonProcess.replaceStr(SqlStrNow4Detail, jOrder, detailJson, "进货管理 明细插入");

                    try
                    {
                        SqlProcessor.ExecuteCommd(SqlStrNow4Detail, sqlCmd);
                    }
                    catch (Exception e)
                    {

                        debugLog.displayLog("插入进货明细表时出现异常", "[异常]");
                        debugLog.displayLog(@"异常发生在 订单号=" + orderID + @"及药品编码=" + druginfo + @"处", "[异常]");
                        // Rethrowing ends the loop. The remaining lines and the header update are
                        // skipped, and the caller gets the database message plus the exact SQL
                        // that ran.
                        throw new Exception("插入进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + SqlStrNow4Detail);
                    }
                    SqlStrNow4Detail = SqlStrForDetail;
                }

                // For each line, the detail update runs after that line's insert.
                if (!string.IsNullOrEmpty(SqlStrForUpdateDetail))
                {
                    SqlStrNow4UpdateDetail = JsonProcess.replaceStr(SqlStrNow4UpdateDetail, jOrder, detailJson, "进货管理 明细更新");

                    try
                    {
                        SqlProcessor.ExecuteCommd(SqlStrNow4UpdateDetail, sqlCmd);
                    }
                    catch (Exception e)
                    {

                        debugLog.displayLog("更新进货明细表时出现异常", "[异常]");
                        debugLog.displayLog(@"异常发生在 订单号=" + orderID + @"及药品编码=" + druginfo + @"处", "[异常]");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + SqlStrNow4UpdateDetail);
                    }
                    SqlStrNow4UpdateDetail = SqlStrForUpdateDetail;
                }

            }

            // The header update runs last, after every detail line has been written.
            if (!string.IsNullOrEmpty(SqlStrForUpdateOrder))
            {
                SqlStrNow4UpdateOrder = JsonProcess.replaceStr(SqlStrNow4UpdateOrder, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = SqlStrNow4UpdateOrder;
                try
                {
                    SqlProcessor.ExecuteCommd(SqlStrNow4UpdateOrder, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog(@"异常订单号为：" + orderID, "[异常]");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + SqlStrNow4UpdateOrder);
                }
                SqlStrNow4UpdateOrder = SqlStrForUpdateOrder;
            }
            // Only the header insert's row count is returned; the counts from detail statements
            // and updates are not kept.
            return result;

        }

        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {

            // The answer depends only on the four rejection templates. The flag arguments do not
            // affect the result.
            if (SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")
                && SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                && SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")
                && SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""))
            {
                return false;
            }
            return true;
        }

    }

}
