/*
 * Gives the yh variant a configuration-driven version of the purchase-record and receipt steps.
 * Each step is entered only when its check flag is set and at least one of its four SQL templates
 * (header insert, detail insert, header update, detail update) is non-empty. The empty Before
 * overrides mean nothing is fetched into jOrder first. Each insert method runs, on the one sqlCmd,
 * the header insert, then each detail's insert and update, then the header update. It skips any
 * template left empty and stops at the first failure. Dates come from ackb.日期, and new goods codes
 * default to a max-plus-one query on adacp.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Data;
using MySql.Data.MySqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyh : PurchaseOrderProcessBase
    {
        /// <summary>
        /// 确定
        /// </summary>
        /// <param name="jOrder"></param>
        /// <param name="isOrdTmpCheck"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool IsEnterOrdTmp(JObject jOrder, bool isOrdTmpCheck, Log debugLog)
        {
            // True only when isOrdTmpCheck is set and at least one record template is non-empty.
            // Example: with the flag true and only the detail insert configured, it returns true,
            // and proOrderInsertForPchOrdTmp then runs just that one statement per detail. A
            // template made only of whitespace counts as configured here.
            return (isOrdTmpCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail.Equals("")));
        }

        /// <summary>
        /// 处理采购记录单需要
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        /// <summary>
        /// 插入采购记录
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // The four templates are read once at the start and kept untouched, as the source for
            // every reset below.
            string sqlForInsertPchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string sqlForInsertPchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string sqlForUpdatePchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string sqlForUpdatePchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            // The _temp copies hold the substituted SQL. Each is set back to its raw template
            // after use, so the next substitution starts from the template and not from text that
            // was already filled.
            string sqlStrForInsertPchOrdTmpOrder_temp = sqlForInsertPchOrdTmpOrder;
            string sqlStrForInsertPchOrdTmpDetail_temp = sqlForInsertPchOrdTmpDetail;
            string sqlStrForUpdatePchOrdTmpOrder_temp = sqlForUpdatePchOrdTmpOrder;
            string sqlStrForUpdatePchOrdTmpDetail_temp = sqlForUpdatePchOrdTmpDetail;
            // jOrder must hold an orderId that converts to int, or the cast throws before any SQL
            // runs. The value is used only in log and error messages.
            int orderId = (int)jOrder["orderId"];
            //执行个数
            int ret = 0;
            // A null or empty header-insert template skips the header insert, and ret stays 0
            // unless a detail insert runs.
            if (!string.IsNullOrEmpty(sqlForInsertPchOrdTmpOrder))
            {
                sqlStrForInsertPchOrdTmpOrder_temp = JsonProcess.replaceStr(sqlStrForInsertPchOrdTmpOrder_temp, jOrder, null, "采购记录 汇总插入");

                try
                {
                    // ret takes the value ExecuteCommd returns for this insert. Later inserts
                    // overwrite it and do not add to it.
                    ret = SqlProcessor.ExecuteCommd(sqlStrForInsertPchOrdTmpOrder_temp, sqlCmd);

                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    // The rethrown message includes the filled SQL, so the failing statement can
                    // be seen. Nothing after this point runs for the order.
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchOrdTmpOrder_temp);
                }
                sqlStrForInsertPchOrdTmpOrder_temp = sqlForInsertPchOrdTmpOrder;
            }
            // jOrder["details"] must enumerate as JObjects. An empty list runs no detail
            // statements, but the header update below still runs.
            foreach (JObject detail in jOrder["details"])
            {
                // drugCode is read before any detail statement and serves only the failure logs.
                // Each detail needs a drugCode entry even when no detail template is configured.
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlForInsertPchOrdTmpDetail))
                {
                    // Unlike the header statements, the current detail is passed as the third
                    // argument of replaceStr.
                    sqlStrForInsertPchOrdTmpDetail_temp = JsonProcess.replaceStr(sqlStrForInsertPchOrdTmpDetail_temp, jOrder, detail, "采购记录 明细插入");

                    try
                    {
                        ret = SqlProcessor.ExecuteCommd(sqlStrForInsertPchOrdTmpDetail_temp, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchOrdTmpDetail_temp);
                    }
                    // Without this reset, the next detail would be substituted into the previous
                    // row's finished SQL.
                    sqlStrForInsertPchOrdTmpDetail_temp = sqlForInsertPchOrdTmpDetail;//重置
                }

                //明细的更新与插入同时进行。
                if (!string.IsNullOrEmpty(sqlForUpdatePchOrdTmpDetail))
                {
                    // The detail update runs right after that row's insert, in the same pass. For
                    // two details the order is insert1, update1, insert2, update2.
                    sqlStrForUpdatePchOrdTmpDetail_temp = JsonProcess.replaceStr(sqlStrForUpdatePchOrdTmpDetail_temp, jOrder, detail, "采购记录 明细更新");

                    try
                    {
                        // The update's return value is dropped, so ret reflects inserts only.
                        SqlProcessor.ExecuteCommd(sqlStrForUpdatePchOrdTmpDetail_temp, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchOrdTmpDetail_temp);
                    }
                    sqlStrForUpdatePchOrdTmpDetail_temp = sqlForUpdatePchOrdTmpDetail;//重置
                }
            }

            //更新汇总表
            if (!string.IsNullOrEmpty(sqlForUpdatePchOrdTmpOrder))
            {
                // The header update runs once, after every detail row is inserted and updated, as
                // the last statement of the step.
                sqlStrForUpdatePchOrdTmpOrder_temp = JsonProcess.replaceStr(sqlStrForUpdatePchOrdTmpOrder_temp, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sqlStrForUpdatePchOrdTmpOrder_temp, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchOrdTmpOrder_temp);
                }
                sqlStrForUpdatePchOrdTmpOrder_temp = sqlForUpdatePchOrdTmpOrder;//重置
            }

            // Worked example: the header insert returns 1 and three detail inserts return 1 each,
            // so ret is 1 (from the last detail insert), not 4. With no insert template set, 0 is
            // returned even when updates ran.
            return ret;
        }

        /// <summary>
        /// 确定
        /// </summary>
        /// <param name="jOrder"></param>
        /// <param name="isTransCheck"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool IsEnterPchTrans(JObject jOrder, bool isTransCheck, Log debugLog)
        {
            // Mirrors IsEnterOrdTmp for the receipt step. It is false whenever isTransCheck is
            // false; otherwise it is true if any of the four receipt templates is non-empty.
            return (isTransCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.Equals("")));
        }

        /// <summary>
        /// 前置语句
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        /// <summary>
        /// Runs the receipt templates in the same order as the record step, all on sqlCmd: header
        /// insert, then each detail's insert and update, then the header update.
        /// </summary>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            string sqlForInsertPchTransOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string sqlForInsertPchTransDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string sqlForUpdatePchTransOrder = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string sqlForUpdatePchTransDetail = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;

            string sqlStrForInsertPchTransOrder_temp = sqlForInsertPchTransOrder;
            string sqlStrForInsertPchTransDetail_temp = sqlForInsertPchTransDetail;
            string sqlStrForUpdatePchTransOrder_temp = sqlForUpdatePchTransOrder;
            string sqlStrForUpdatePchTransDetail_temp = sqlForUpdatePchTransDetail;
            // Casting orderId before any SQL means a missing or non-integer orderId fails the step
            // before anything is written.
            int orderId = (int)jOrder["orderId"];
            int ret = 0;
            if (!string.IsNullOrEmpty(sqlForInsertPchTransOrder))
            {
                sqlStrForInsertPchTransOrder_temp = JsonProcess.replaceStr(sqlStrForInsertPchTransOrder_temp, jOrder, null, "收货管理 汇总插入");
                try
                {
                    // Only inserts set ret: first the header insert here, then each detail insert
                    // overwrites it.
                    ret = SqlProcessor.ExecuteCommd(sqlStrForInsertPchTransOrder_temp, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchTransOrder_temp);
                }
                sqlStrForInsertPchTransOrder_temp = sqlForInsertPchTransOrder;
            }
            // Each detail runs its insert and then its update before the next detail. An exception
            // in either one aborts the remaining rows and the header update.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlForInsertPchTransDetail))
                {
                    sqlStrForInsertPchTransDetail_temp = JsonProcess.replaceStr(sqlStrForInsertPchTransDetail_temp, jOrder, detail, "收货管理 明细插入");

                    try
                    {

                        ret = SqlProcessor.ExecuteCommd(sqlStrForInsertPchTransDetail_temp, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        // The log lines above name the order and drug code, and this message
                        // carries the filled SQL.
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchTransDetail_temp);
                    }
                    // Restores the raw template so the next row is substituted from scratch.
                    sqlStrForInsertPchTransDetail_temp = sqlForInsertPchTransDetail;
                }
                if (!string.IsNullOrEmpty(sqlForUpdatePchTransDetail))
                {
                    sqlStrForUpdatePchTransDetail_temp = JsonProcess.replaceStr(sqlStrForUpdatePchTransDetail_temp, jOrder, detail, "收货管理 明细更新");

                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlStrForUpdatePchTransDetail_temp, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchTransDetail_temp);
                    }
                    sqlStrForUpdatePchTransDetail_temp = sqlForUpdatePchTransDetail;
                }
            }
            // Runs after all details, last in the step, and only when a header-update template is
            // configured.
            if (!string.IsNullOrEmpty(sqlForUpdatePchTransOrder))
            {
                sqlStrForUpdatePchTransOrder_temp = JsonProcess.replaceStr(sqlStrForUpdatePchTransOrder_temp, jOrder, null, "收货管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sqlStrForUpdatePchTransOrder_temp, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchTransOrder_temp);
                }
                sqlStrForUpdatePchTransOrder_temp = sqlForUpdatePchTransOrder;
            }
            // Returns the last insert's ExecuteCommd value, or 0 when no insert template is
            // configured.
            return ret;
        }
        protected override JObject getUsingTable()
        {
            // The date lookup for this variant uses table ackb and its column 日期.
            return new JObject { { "UsingTableName", "ackb" },
                                { "TimeColumnName", "日期" } };
        }
        protected override string GetSqlforNewDrugCode()
        {
            string sql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // Here a setting made only of whitespace also counts as unset, unlike the ydwls
            // variant.
            if (string.IsNullOrWhiteSpace(sql))
            {
                //默认的sql
                sql = "select max(产品序号)+1 from adacp";
            }
            // Fallback example: if the largest 产品序号 in adacp is 2000, the default query yields
            // 2001.
            return sql;
        }
    }
}
