/*
 * Runs one order variant's configured purchase-order SQL on the caller's command. BeforeOrdTmp
 * queries a new number and writes it onto the order. proOrderInsertForPchOrdTmp runs up to four
 * templates in a fixed order: the header insert, then an insert and an update for each detail
 * line, then the header update. Each template goes through JsonProcess.replaceStr with the order,
 * and also with the current line for line statements. Failures are logged with the order id, plus
 * the drug code for lines, and rethrown with the executed SQL; no transaction is begun here.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Management;
using System.Security.Cryptography;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforzds : PurchaseOrderProcessBase
    {
        /// <summary>
        /// jOrder is passed by ref, and the query result lands in its "jOrder" key, so the caller's
        /// object holds the new number afterwards.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)  //为订单预处理方法
        {
            try
            {
                string sqlstr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string orderInDB = GetResultStrinFormSQL(sqlstr, sqlCmd);
                // A null or empty result is treated as failure, so the order never continues
                // without a number.
                if (!string.IsNullOrEmpty(orderInDB))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + orderInDB, "");
                    jOrder["jOrder"] = orderInDB;
                }
                else
                {
                    // Caught by the handler below, so the caller sees a single exception whose
                    // message is the outer prefix followed by this text.
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// Returns the affected-row count of the last insert executed: the header insert, or the
        /// final line's insert when detail SQL is set; update counts are ignored. A header
        /// inserting 1 row and three lines inserting 1 row each return 1. With no insert templates
        /// configured, it returns 0.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string orderSql = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string detailSql = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string orderUpdateSql = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string detailUpdateSql = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
            // Working copies of the templates; each is reset after use, so the next detail line is
            // substituted into the raw template, not into the previous line's text.
            string tempSql = orderSql;
            string tempSql1 = detailSql;
            string temSql2 = orderUpdateSql;
            string temSql3 = detailUpdateSql;
            // orderId must exist and convert to int, or the cast throws before any SQL is sent; it
            // only appears in log messages.
            int tableOrderId = (int)jOrder["orderId"];
            int result = 0;
            if (!string.IsNullOrEmpty(orderSql))
            {
                tempSql = JsonProcess.replaceStr(tempSql, jOrder, null, "采购记录 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(tempSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + tableOrderId, "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tempSql);
                }
                tempSql = orderSql;
            }
            // details must be present and contain objects. The header insert has already run by
            // now, so reverting it after a failing line is up to the caller.
            foreach (JObject item in jOrder["details"])
            {
                string tableDrugCode = item["drugCode"].ToString();
                if (!string.IsNullOrEmpty(detailSql))
                {
                    tempSql1 = JsonProcess.replaceStr(tempSql1, jOrder, item, "采购记录 明细插入");
                    try
                    {
                        result = SqlProcessor.ExecuteCommd(tempSql1, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + tableOrderId + "及药品编码=" + tableDrugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tempSql1);
                    }
                    tempSql1 = detailSql;
                }
                // The line update follows that line's insert immediately, before the next line is
                // processed.
                if (!string.IsNullOrEmpty(detailUpdateSql))
                {
                    temSql3 = JsonProcess.replaceStr(temSql3, jOrder, item, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(temSql3, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + tableOrderId + "及药品编码=" + tableDrugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + temSql3);
                    }
                    temSql3 = detailUpdateSql;
                }

            }
            // Runs once, after all lines.
            if (!string.IsNullOrEmpty(orderUpdateSql))
            {
                temSql2 = JsonProcess.replaceStr(temSql2, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(temSql2, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + tableOrderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + temSql2);
                }
                temSql2 = orderUpdateSql;
            }
            return result;
        }
        /// <summary>
        /// Both the table name and the time column are empty for this variant.
        /// </summary>
        protected override JObject getUsingTable()  //更新时间列-表名
        {
            return new JObject() { { "UsingTableName", "" }, { "TimeColumnName", "" } };
        }
        protected override string GetSqlforNewDrugCode()
        {
            string strsql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // A blank or whitespace-only setting falls back to a query that just selects a fixed
            // literal.
            if (string.IsNullOrWhiteSpace(strsql))
            {
                strsql = "select 'VAL_pinyin'";
            }

            return strsql;
        }
    }
}
