/*
 * Writes one purchase order into the database using SQL templates from SysConfigRequest. The order
 * is a JObject with an integer orderId and a details array. There are four stages: purchase plan,
 * purchase record, receiving and acceptance. Each stage runs the same shape of work on the
 * caller's sqlCmd: an optional header insert, then inserts and updates for every detail, then an
 * optional header update. JsonProcess.replaceStr fills each template, and any stage step whose
 * template is empty is skipped. BeforePchPlan first fetches a new plan number into
 * jOrder["jOrder"], so later templates filled from jOrder can use it, and the class also supplies
 * its own table names and new-code query to the base class.
 */
using System;
using System.Data;
using System.Windows.Forms;
using StoreManager;
using StoreManager.PurchaseOrderProcess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhbtls : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Fills the SqlStrForUpdatePchShtDetail template from jOrder alone (no detail row), runs
        /// it, and reads back one string as the new plan number. jOrder is changed in place: the
        /// value goes under the key "jOrder", so any template filled from this same object
        /// afterwards can refer to it.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string strUpdate = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string tempJorder;
                // GetResultStrinFormSQL runs the statement on the caller's sqlCmd; a null or empty
                // result is treated as failure just below.
                tempJorder = GetResultStrinFormSQL(strUpdate, sqlCmd);
                if (!string.IsNullOrEmpty(tempJorder))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + tempJorder, "");
                    jOrder["jOrder"] = tempJorder;
                }
                else
                {
                    // This throw is caught by the catch below and wrapped again, so the caller
                    // sees the outer prefix followed by this text.
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (System.Exception ex)
            {
                // Every failure, whether from filling the template, running it or the empty check,
                // leaves as a plain Exception carrying only message text. jOrder is written only
                // on success, so it is untouched in that case.
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// Writes the purchase-plan stage. First the header insert runs. Then, for each detail, a
        /// detail insert, a total insert, a detail update and a total update run in that order.
        /// Last comes the header update. Any empty template is skipped, so configuration decides
        /// which of the six statements run. The return value is what ExecuteCommd gave for the last
        /// header or detail insert; total inserts and all updates never change it.
        /// </summary>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string strSqlPlanForOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            string strSqlPlanForDetail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string strSqlPlanForTotal = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;
            string strUpdatePlanForOrder = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            string strUpdatePlanForDetail = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            string strUpdatePlanForTotal = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;
            // Working copies: replaceStr overwrites each with a filled statement, and each is set
            // back to its raw template after it runs.
            string strTmpPlan_order = strSqlPlanForOrder;
            string strTmpPlan_detail = strSqlPlanForDetail;
            string strTmpPlan_total = strSqlPlanForTotal;
            string strTmpUpdatePlan_order = strUpdatePlanForOrder;
            string strTmpUpdatePlan_detail = strUpdatePlanForDetail;
            string strTmpUpdatePlan_total = strUpdatePlanForTotal;
            // orderId is used only in log and error text, but the cast still requires
            // jOrder["orderId"] to hold an integer-convertible value, or the method fails before
            // any SQL runs.
            int orderId = (int)jOrder["orderId"];
            // Stays 0 when neither insert template is configured. Example: the header insert
            // returns 1 and three detail inserts return 1 each, so the method returns the third
            // detail's 1.
            int result = 0;

            // The header insert is filled from jOrder only (detail argument null) and runs once
            // per call, before any detail row is touched.
            if (!string.IsNullOrEmpty(strSqlPlanForOrder))
            {
                strTmpPlan_order = JsonProcess.replaceStr(strTmpPlan_order, jOrder, null, "采购计划 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(strTmpPlan_order, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    debugLog.displayLog("异常语句为：" + strTmpPlan_order, "[异常]");
                    // This method issues no rollback: statements already run through sqlCmd in
                    // this call are left to whatever transaction the caller holds. The thrown text
                    // carries the driver message plus the failing statement.
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpPlan_order);
                }
                strTmpPlan_order = strSqlPlanForOrder;
            }
            // jOrder["details"] must be present and hold objects. An empty array goes straight to
            // the header update, leaving result at the header insert's value.
            foreach (JObject tempDetail in jOrder["details"])
            {
                // drugCode is read only for log lines, yet a detail without it throws here before
                // any of its statements run.
                string drugCode = tempDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(strSqlPlanForDetail))
                {
                    // The working copy, not the raw template, is passed in, so it must hold the
                    // raw template at this point; the reset after execution keeps that true for
                    // every iteration.
                    strTmpPlan_detail = JsonProcess.replaceStr(strTmpPlan_detail, jOrder, tempDetail, "采购计划 明细插入");
                    try
                    {
                        result = SqlProcessor.ExecuteCommd(strTmpPlan_detail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + strTmpPlan_detail, "[异常]");
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpPlan_detail);
                    }
                    // Restores the raw template. Without it, the second detail would be filled
                    // from the first detail's already-substituted statement and would repeat its
                    // values.
                    strTmpPlan_detail = strSqlPlanForDetail;
                }
                // The total insert runs per detail, after that detail's own insert, and its return
                // value is discarded.
                if (!string.IsNullOrEmpty(strSqlPlanForTotal))
                {
                    strTmpPlan_total = JsonProcess.replaceStr(strTmpPlan_total, jOrder, tempDetail, "采购计划 明细汇总插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(strTmpPlan_total, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + strTmpPlan_total, "[异常]");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpPlan_total);
                    }
                    strTmpPlan_total = strSqlPlanForTotal;
                }
                // The detail update for a detail runs only after both of that detail's inserts, on
                // the same command.
                if (!string.IsNullOrEmpty(strUpdatePlanForDetail))
                {
                    strTmpUpdatePlan_detail = JsonProcess.replaceStr(strTmpUpdatePlan_detail, jOrder, tempDetail, "采购计划 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(strTmpUpdatePlan_detail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + strTmpUpdatePlan_detail, "[异常]");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpUpdatePlan_detail);
                    }
                    strTmpUpdatePlan_detail = strUpdatePlanForDetail;
                }
                // The total update is the last statement for each detail; its reset below prepares
                // the next detail the same way as the other three.
                if (!string.IsNullOrEmpty(strUpdatePlanForTotal))
                {
                    strTmpUpdatePlan_total = JsonProcess.replaceStr(strTmpUpdatePlan_total, jOrder, tempDetail, "采购计划 明细汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(strTmpUpdatePlan_total, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + strTmpUpdatePlan_total, "[异常]");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpUpdatePlan_total);
                    }
                    strTmpUpdatePlan_total = strUpdatePlanForTotal;
                }
            }
            // The header update runs once, after every detail has been processed, and is filled
            // from jOrder alone.
            if (!string.IsNullOrEmpty(strUpdatePlanForOrder))
            {
                strTmpUpdatePlan_order = JsonProcess.replaceStr(strTmpUpdatePlan_order, jOrder, null, "采购计划 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(strTmpUpdatePlan_order, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    debugLog.displayLog("异常语句为：" + strTmpUpdatePlan_order, "[异常]");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpUpdatePlan_order);
                }
                strTmpUpdatePlan_order = strUpdatePlanForOrder;
            }
            return result;

        }

        /// <summary>
        /// This variant fetches no number before the purchase-record stage, so jOrder reaches
        /// proOrderInsertForPchOrdTmp unchanged.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            return ;
        }
        /// <summary>
        /// Purchase-record stage with the same pattern as the plan stage, but only four statements:
        /// header insert, per-detail insert and update, and header update. There is no total step.
        /// Failures are logged without the statement text, which appears only in the thrown
        /// message.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string strSqlOrdTmpForOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string strSqlOrdTmpForDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string strUpdateOrdTmpForOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string strUpdateOrdTmpForDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
            string strTmpOrdTmp_order = strSqlOrdTmpForOrder;
            string strTmpOrdTmp_detail = strSqlOrdTmpForDetail;
            string strTmpUpdateOrdTmp_order = strUpdateOrdTmpForOrder;
            string strTmpUpdateOrdTmp_detail = strUpdateOrdTmpForDetail;
            // As in the plan stage, orderId serves only the log text but must be
            // integer-convertible.
            int orderId = (int)jOrder["orderId"];
            int result = 0;

            if (!string.IsNullOrEmpty(strSqlOrdTmpForOrder))
            {
                strTmpOrdTmp_order = JsonProcess.replaceStr(strTmpOrdTmp_order, jOrder, null, "采购记录 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(strTmpOrdTmp_order, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpOrdTmp_order);
                }
                strTmpOrdTmp_order = strSqlOrdTmpForOrder;
            }
            // Each detail needs a drugCode; an empty details array leaves result at the header
            // insert's value.
            foreach (JObject tempDetail in jOrder["details"])
            {
                string drugCode = tempDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(strSqlOrdTmpForDetail))
                {
                    strTmpOrdTmp_detail = JsonProcess.replaceStr(strTmpOrdTmp_detail, jOrder, tempDetail, "采购记录 明细插入");
                    try
                    {
                        result = SqlProcessor.ExecuteCommd(strTmpOrdTmp_detail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpOrdTmp_detail);
                    }
                    // Reset to the raw template so the next detail is filled from scratch rather
                    // than from the previous detail's statement.
                    strTmpOrdTmp_detail = strSqlOrdTmpForDetail;
                }
                if (!string.IsNullOrEmpty(strUpdateOrdTmpForDetail))
                {
                    strTmpUpdateOrdTmp_detail = JsonProcess.replaceStr(strTmpUpdateOrdTmp_detail, jOrder, tempDetail, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(strTmpUpdateOrdTmp_detail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpUpdateOrdTmp_detail);
                    }
                    strTmpUpdateOrdTmp_detail = strUpdateOrdTmpForDetail;
                }
            }
            // The header update always comes after the whole detail loop, so it runs after every
            // detail row has been written.
            if (!string.IsNullOrEmpty(strUpdateOrdTmpForOrder))
            {
                strTmpUpdateOrdTmp_order = JsonProcess.replaceStr(strTmpUpdateOrdTmp_order, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(strTmpUpdateOrdTmp_order, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpUpdateOrdTmp_order);
                }
                strTmpUpdateOrdTmp_order = strUpdateOrdTmpForOrder;
            }
            // Returns the last insert's ExecuteCommd value, or 0 if neither insert template is
            // set.
            return result;
        }
        /// <summary>
        /// Receiving stage (labelled 收货管理), built like the purchase-record stage but driven by the
        /// SqlStrFor…PchTrans templates.
        /// </summary>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            string strSqlOrdTmpForOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string strSqlOrdTmpForDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string strUpdateOrdTmpForOrder = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string strUpdateOrdTmpForDetail = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
            string strTmpOrdTmp_order = strSqlOrdTmpForOrder;
            string strTmpOrdTmp_detail = strSqlOrdTmpForDetail;
            string strTmpUpdateOrdTmp_order = strUpdateOrdTmpForOrder;
            string strTmpUpdateOrdTmp_detail = strUpdateOrdTmpForDetail;
            int orderId = (int)jOrder["orderId"];
            int result = 0;

            if (!string.IsNullOrEmpty(strSqlOrdTmpForOrder))
            {
                strTmpOrdTmp_order = JsonProcess.replaceStr(strTmpOrdTmp_order, jOrder, null, "收货管理 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(strTmpOrdTmp_order, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpOrdTmp_order);
                }
                strTmpOrdTmp_order = strSqlOrdTmpForOrder;
            }
            // Same per-detail order as the other stages: insert first, then update, each skipped
            // when its template is empty.
            foreach (JObject tempDetail in jOrder["details"])
            {
                string drugCode = tempDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(strSqlOrdTmpForDetail))
                {
                    strTmpOrdTmp_detail = JsonProcess.replaceStr(strTmpOrdTmp_detail, jOrder, tempDetail, "收货管理 明细插入");
                    try
                    {
                        result = SqlProcessor.ExecuteCommd(strTmpOrdTmp_detail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpOrdTmp_detail);
                    }
                    // Resetting keeps each detail's statement independent of the one before.
                    strTmpOrdTmp_detail = strSqlOrdTmpForDetail;
                }
                if (!string.IsNullOrEmpty(strUpdateOrdTmpForDetail))
                {
                    strTmpUpdateOrdTmp_detail = JsonProcess.replaceStr(strTmpUpdateOrdTmp_detail, jOrder, tempDetail, "收货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(strTmpUpdateOrdTmp_detail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpUpdateOrdTmp_detail);
                    }
                    strTmpUpdateOrdTmp_detail = strUpdateOrdTmpForDetail;
                }
            }
            if (!string.IsNullOrEmpty(strUpdateOrdTmpForOrder))
            {
                strTmpUpdateOrdTmp_order = JsonProcess.replaceStr(strTmpUpdateOrdTmp_order, jOrder, null, "收货管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(strTmpUpdateOrdTmp_order, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpUpdateOrdTmp_order);
                }
                strTmpUpdateOrdTmp_order = strUpdateOrdTmpForOrder;
            }
            return result;
        }
        /// <summary>
        /// Acceptance stage (labelled 验收管理), with the same four-statement shape, driven by the
        /// SqlStrFor…PchRejected templates.
        /// </summary>
        public override int proOrderInsertForPchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string strSqlOrdTmpForOrder = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder;
            string strSqlOrdTmpForDetail = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
            string strUpdateOrdTmpForOrder = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
            string strUpdateOrdTmpForDetail = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;
            string strTmpOrdTmp_order = strSqlOrdTmpForOrder;
            string strTmpOrdTmp_detail = strSqlOrdTmpForDetail;
            string strTmpUpdateOrdTmp_order = strUpdateOrdTmpForOrder;
            string strTmpUpdateOrdTmp_detail = strUpdateOrdTmpForDetail;
            int orderId = (int)jOrder["orderId"];
            int result = 0;

            if (!string.IsNullOrEmpty(strSqlOrdTmpForOrder))
            {
                strTmpOrdTmp_order = JsonProcess.replaceStr(strTmpOrdTmp_order, jOrder, null, "验收管理 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(strTmpOrdTmp_order, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入验收汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpOrdTmp_order);
                }
                strTmpOrdTmp_order = strSqlOrdTmpForOrder;
            }
            // A missing details key makes the foreach fail after the header insert has already
            // run.
            foreach (JObject tempDetail in jOrder["details"])
            {
                string drugCode = tempDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(strSqlOrdTmpForDetail))
                {
                    strTmpOrdTmp_detail = JsonProcess.replaceStr(strTmpOrdTmp_detail, jOrder, tempDetail, "验收管理 明细插入");
                    try
                    {
                        result = SqlProcessor.ExecuteCommd(strTmpOrdTmp_detail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入验收明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpOrdTmp_detail);
                    }
                    // Without this reset, the second detail would reuse the first detail's filled
                    // statement.
                    strTmpOrdTmp_detail = strSqlOrdTmpForDetail;
                }
                if (!string.IsNullOrEmpty(strUpdateOrdTmpForDetail))
                {
                    strTmpUpdateOrdTmp_detail = JsonProcess.replaceStr(strTmpUpdateOrdTmp_detail, jOrder, tempDetail, "验收管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(strTmpUpdateOrdTmp_detail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新验收明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpUpdateOrdTmp_detail);
                    }
                    strTmpUpdateOrdTmp_detail = strUpdateOrdTmpForDetail;
                }
            }
            if (!string.IsNullOrEmpty(strUpdateOrdTmpForOrder))
            {
                strTmpUpdateOrdTmp_order = JsonProcess.replaceStr(strTmpUpdateOrdTmp_order, jOrder, null, "验收管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(strTmpUpdateOrdTmp_order, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新验收汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + strTmpUpdateOrdTmp_order);
                }
                strTmpUpdateOrdTmp_order = strUpdateOrdTmpForOrder;
            }
            // The return value follows the same rule as the other stages: the last insert's
            // result, or 0.
            return result;
        }
        /// <summary>
        /// Hands the base class a table name and its time column, as a JObject with the keys
        /// UsingTableName and TimeColumnName.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                ["UsingTableName"] = "ywdn",
                ["TimeColumnName"] = "f15"
            };
        }

        /// <summary>
        /// Returns the configured new-drug-code query. It falls back to the built-in one when the
        /// setting is null, empty or only whitespace. The built-in query adds 1 to the largest
        /// id_com in mm1: with a largest value of 120 it yields 121.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            string newDrugCode = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(newDrugCode))
            {
                newDrugCode = "select max(id_com)+1 from mm1 ";
            }
            return newDrugCode;
        }

    }
}
