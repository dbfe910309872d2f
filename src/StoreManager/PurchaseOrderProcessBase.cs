/*
 * Turns one incoming order, held as a JObject, into writes against a configured store database,
 * and also creates drug master records and changes drug prices. Each order stage pairs an IsEnter
 * gate, a Before hook and a proOrderInsertFor writer. The base writers take SQL templates from
 * SysConfigRequest.Instance, fill them from the order and each entry of its details array through
 * JsonProcess.replaceStr, and run them through SqlProcessor.ExecuteCommd on the caller's command.
 * The drug methods open and close their own connection via SqlProcessor.getSqlConForOrderSync.
 * getOfficialDbName scans a SQL Server or MySQL server for the database holding a configured
 * table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Newtonsoft.Json.Linq;

namespace StoreManager
{
    /// <summary>
    /// Base for per-deployment order processing. Every stage is virtual and the state is protected,
    /// so a subclass can replace single stages and keep the rest. Several hooks here do nothing or
    /// return fixed values: IsEnterPchSht gives true and IsEnterPchLastCheck gives false. Those
    /// stages therefore only do work when overridden.
    /// </summary>
    class PurchaseOrderProcessBase
    {
        /// <summary>
        /// Protected so subclasses can read and write them across the stage calls made on one
        /// instance; each starts as an empty string.
        /// </summary>
        protected string pchPlanSheetId = "";
        protected string pchPlanSheetDateId = "";
        protected string pchOrdTmpSheetId = "";
        protected string pchTransSheetId = "";
        protected string pchRejectedSheetId = "";
        protected string pchShtSheetId = "";
        protected string pchShtSheetDateId = "";
        /// <summary>
        /// 机读订单号
        /// </summary>
        protected string jdInnerOrderId = "";
        /// <summary>
        /// 机读单号
        /// </summary>
        protected string jdOrderId = "";
        /// <summary>
        /// 机读通知，入库通知使用的内部表单号
        /// </summary>
        protected string jrInnerOrderId = "";
        /// <summary>
        /// 机读通知，入库通知传输到上位机窗口所需的单号
        /// </summary>
        protected string jrOrderId = "";
        /// <summary>
        /// 机读通知，机读通知使用的内部表单号
        /// </summary>
        protected string jjInnerOrderId = "";
        /// <summary>
        /// 机读通知，机读通知使用的单号
        /// </summary>
        protected string jjOrderId="";
        /// <summary>
        /// 已取到的各单号 取号出错时写进异常信息
        /// </summary>
        protected string fetchedSheetIds = "";
        /// <summary>
        /// 当前订单的处理记录
        /// </summary>
        protected internal string OperationRecord = "";

        /// <summary>
        /// InitInstockList (人工审方)
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="tempData"></param>
        public virtual void InitInStockList(IDbConnection sqlConn, IDbCommand sqlCmd, JObject AllOrderData, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            // An empty or null template switches the whole step off. The method then returns
            // before any validation and leaves jOrder untouched. This is the only place debugLog
            // is checked for null; the code below calls it directly, so past here a non-null log
            // is required.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForInStockList)) // 判断sql是否配置
            {
                if (debugLog != null)
                {
                    debugLog.displayLog("由于入库相关的额外下拉列表sql为空,不进行处理", "[信息]");
                }
                return;
            }
            // The payload must carry a JObject under data. This check sits outside the try block,
            // so its exception reaches the caller as thrown here and is not rewrapped by the catch
            // below. The error is shown in the log and uploaded first.
            if (AllOrderData == null || AllOrderData["data"] == null || !(AllOrderData["data"] is JObject))
            {
                debugLog.displayLog("socket收到的一键入库数据为空", "[异常]");

                SqlProcessor.uploadStoreErrorLog("socket收到的一键入库数据为空", "proRemoteOrder");

                throw new Exception("socket收到的一键入库数据为空");
            }
            JObject jData = (JObject)AllOrderData["data"];

            debugLog.displayLog("开始进行入库相关的额外下拉列表的处理", "");

            // Every failure in this block is caught below, including the explicit checks' own
            // throws and any cast or lookup error. It reaches the caller as a plain Exception
            // whose message starts with the handler's prefix.
            try
            {
                if (jData["sorts"] != null && jData["sorts"] is JArray)
                {

                    JArray tempSorts = jData["sorts"] as JArray;
                    // index caches the count once; the loop never adds or removes entries, so this
                    // matches re-reading Count.
                    for (int i = 0, index = tempSorts.Count; i < index; i++)
                    {
                        if (tempSorts[i] == null)
                        {
                            throw new Exception(string.Format("入库相关的额外下拉列表的处理失败 错误为:sorts[{0}]为空", i));
                        }
                        // Each entry needs inStockListId, inStockId and inStockName. The first
                        // missing key aborts the whole list, and keys already written for earlier
                        // entries stay on jOrder.
                        if (tempSorts[i]["inStockListId"] == null)
                        {
                            throw new Exception(string.Format("入库相关的额外下拉列表的处理失败 错误为:sorts[{0}][inStockListId]为空", i));
                        }
                        if (tempSorts[i]["inStockId"] == null)
                        {
                            throw new Exception(string.Format("入库相关的额外下拉列表的处理失败 错误为:sorts[{0}][inStockId]为空", i));
                        }
                        if (tempSorts[i]["inStockName"] == null)
                        {
                            throw new Exception(string.Format("入库相关的额外下拉列表的处理失败 错误为:sorts[{0}][inStockName]为空", i));
                        }
                        // Flattens the entry into two keys named after its list id, and jOrder is
                        // passed by ref so later stages see them. Example: {inStockListId: 3,
                        // inStockId: "A1", inStockName: "Shelf A"} gives jOrder["inStockId_3"] =
                        // "A1" and jOrder["inStockName_3"] = "Shelf A". A later entry with the
                        // same list id overwrites both keys.
                        jOrder["inStockId_" + tempSorts[i]["inStockListId"].ToString()] = tempSorts[i]["inStockId"].ToString();
                        jOrder["inStockName_" + tempSorts[i]["inStockListId"].ToString()] = tempSorts[i]["inStockName"].ToString();
                    }
                    if (debugLog != null)
                    {
                        debugLog.displayLog("入库额外下拉列表处理完成", "[成功]");
                    }

                }
                else
                {
                    // With the template configured, a missing sorts array is an error rather than
                    // an empty list. An empty array, by contrast, passes and writes nothing.
                    throw new Exception("入库相关的额外下拉列表的处理失败 错误为:不存在sorts列表或sorts不能转化为数组类型");
                }
            }
            catch (Exception ex)
            {
                // The original exception is reduced to its message and uploaded under this
                // method's name before being rethrown.
                string logStr = string.Format("入库相关的额外下拉列表的处理失败 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(logStr, "[异常]");

                SqlProcessor.uploadStoreErrorLog(logStr, "InitInStockList");

                throw new Exception(logStr);
            }
        }

        /// <summary>
        /// proOrderBeforeInsert(提前处理JORDER内容)
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="tempData"></param>
        public virtual void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {

        }


        /// <summary>
        /// 判断是否需要生成采购验收相关的采购记录
        /// </summary>
        /// <param name="jOrder">订单数据</param>
        /// <param name="debugLog">日志</param>
        /// <returns></returns>
        public virtual bool IsEnterPchSht(JObject jOrder, Log debugLog)
        {
            // Always true in the base. Whether the Sht stage does anything therefore depends on
            // its writer, which returns 0 here.
            return true;
        }

        //采购验收之前处理
        public virtual void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        //生成采购验收单
        public virtual int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Writes nothing and returns 0 unless overridden.
            int innerRuleId = 0;

            return innerRuleId;
        }

        /// <summary>
        /// 判断是否需要生成采购记录
        /// </summary>
        /// <param name="jOrder">订单数据</param>
        /// <param name="isPlanCheck">采购记录开关</param>
        /// <param name="debugLog">日志类</param>
        /// <returns></returns>
        public virtual bool IsEnterPchPlan(JObject jOrder, bool isPlanCheck, Log debugLog)
        {

            // True only when the caller's switch is on and at least one of the four order or
            // detail templates is non-empty. The two TotalItem templates are not counted, so
            // configuring only those leaves the gate false.
            return isPlanCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail.Equals(""));
        }

        //采购计划之前的处理
        public virtual void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        //生成采购记录
        public virtual int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // All six templates are read at the start of the call. Any of them may be empty, and
            // each empty one simply skips its statement.
            string insertPlanOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            string insertPlanDetail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string insertPlanDetailTotal = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;
            string updatePlanOrder = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            string updatePlanDetail = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            string updatePlanDetailTotal = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;


            // Working copies: each is filled by replaceStr, executed, then reset to its raw
            // template. The reset matters inside the detail loop, because the next item is filled
            // from the working variable. Without it, the second item would get a statement with
            // the first item's values already substituted.
            string insertPlanOrderSql = insertPlanOrder;
            string insertPlanDetailSql = insertPlanDetail;
            string insertPlanDetailTotalSql = insertPlanDetailTotal;
            string updatePlanOrderSql = updatePlanOrder;
            string updatePlanDetailSql = updatePlanDetail;
            string updatePlanDetailTotalSql = updatePlanDetailTotal;

            //插入订单主表
            int innerOrderId = (int)jOrder["orderId"];//订单号

            // Only the header insert's affected-row count is kept and returned. Counts from detail
            // and update statements are discarded, and 0 comes back when no header insert template
            // is set.
            int x = 0;//用x表示 影响的行数
            // Statements run in a fixed order: header insert, then for each detail its insert,
            // total-item insert, detail update and total-item update, and finally the header
            // update. With all six templates set and two details that is 1 + 2 × 4 + 1 = 10
            // statements. The first failure stops the rest.
            if (!string.IsNullOrEmpty(insertPlanOrder))
            {
                // The item argument is null because header statements take only order-level
                // values; the final string names the step.
                insertPlanOrderSql = JsonProcess.replaceStr(insertPlanOrderSql, jOrder, null, "采购计划 汇总插入");
                try
                {
                    // ExecuteCommd's integer result is taken as the affected-row count.
                    x = SqlProcessor.ExecuteCommd(insertPlanOrderSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + innerOrderId, "[异常]");
                    debugLog.displayLog("异常语句为：" + insertPlanOrderSql, "[异常]");
                    // The thrown message carries the database error and the filled SQL. This
                    // method opens no transaction of its own, so undoing statements that already
                    // ran is left to the caller.
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insertPlanOrderSql);
                }
                insertPlanOrderSql = insertPlanOrder;
            }

            //插入详情表
            foreach (JObject item in (JArray)jOrder["details"])
            {
                // drugCode is required on every detail and is read before any template check,
                // although here it only appears in error logs.
                string drugCode = item["drugCode"].ToString();
                if (!string.IsNullOrEmpty(insertPlanDetail))
                {
                    // Unlike the header calls, this one passes the current detail entry as the
                    // third argument together with the whole order.
                    insertPlanDetailSql = JsonProcess.replaceStr(insertPlanDetailSql, jOrder, item, "采购计划 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(insertPlanDetailSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + innerOrderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + insertPlanDetailSql, "[异常]");
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insertPlanDetailSql);
                    }
                    insertPlanDetailSql = insertPlanDetail;
                }

                // The total-item statement is also issued once per detail, not once per order, so
                // its template runs for each drug in turn.
                if (!string.IsNullOrEmpty(insertPlanDetailTotal))
                {
                    insertPlanDetailTotalSql = JsonProcess.replaceStr(insertPlanDetailTotalSql, jOrder, item, "采购计划 明细汇总插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(insertPlanDetailTotalSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + innerOrderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + insertPlanDetailTotalSql, "[异常]");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insertPlanDetailTotalSql);
                    }
                    insertPlanDetailTotalSql = insertPlanDetailTotal;
                }

                if (!string.IsNullOrEmpty(updatePlanDetail))
                {
                    updatePlanDetailSql = JsonProcess.replaceStr(updatePlanDetailSql, jOrder, item, "采购计划 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(updatePlanDetailSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + innerOrderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + updatePlanDetailSql, "[异常]");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + updatePlanDetailSql);
                    }
                    updatePlanDetailSql = updatePlanDetail;
                }

                if (!string.IsNullOrEmpty(updatePlanDetailTotal))
                {
                    updatePlanDetailTotalSql = JsonProcess.replaceStr(updatePlanDetailTotalSql, jOrder, item, "采购计划 明细汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(updatePlanDetailTotalSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + innerOrderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + updatePlanDetailTotalSql, "[异常]");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + updatePlanDetailTotalSql);
                    }
                    updatePlanDetailTotalSql = updatePlanDetailTotal;
                }

            }
            // The header update runs only after every detail statement has succeeded; its row
            // count is ignored.
            if (!string.IsNullOrEmpty(updatePlanOrder))
            {
                updatePlanOrderSql = JsonProcess.replaceStr(updatePlanOrderSql, jOrder, null, "采购计划 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(updatePlanOrderSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + innerOrderId, "[异常]");
                    debugLog.displayLog("异常语句为：" + updatePlanOrderSql, "[异常]");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + updatePlanOrderSql);
                }
                updatePlanOrderSql = updatePlanOrder;
            }
            return x;
        }


        /// <summary>
        /// 判断是否需要生成采购验收相关的采购记录
        /// </summary>
        /// <param name="jOrder">订单数据</param>
        /// <param name="isOrdTmpCheck">采购记录开关</param>
        /// <param name="debugLog">日志</param>
        /// <returns></returns>
        public virtual bool IsEnterOrdTmp(JObject jOrder, bool isOrdTmpCheck, Log debugLog)
        {
            // tmp's initial true is never returned. With the switch off the method returns false.
            // With it on, it returns whether any of the four templates is set, logging that value
            // first.
            bool tmp = true;
            if (isOrdTmpCheck)
            {

                tmp = !SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail.Equals("");
                debugLog.displayLog("tmp:" + tmp.ToString(), "");
                return tmp;
            }
            return false;
        }

        //采购验收之前处理
        public virtual void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        //生成采购验收单
        public virtual int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Same pattern as the plan writer, but with four templates and no total-item step:
            // header insert, per-detail insert and update, then header update. With three details
            // and all four templates set, 1 + 3 × 2 + 1 = 8 statements run.
            string insertOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string insertOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string updateOrdTmpOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string updateOrdTmpDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;


            string insertOrdTmpOrderSql = insertOrdTmpOrder;
            string insertOrdTmpDetailSql = insertOrdTmpDetail;
            string updateOrdTmpOrderSql = updateOrdTmpOrder;
            string updateOrdTmpDetailSql = updateOrdTmpDetail;

            //插入订单主表
            int innerOrderId = (int)jOrder["orderId"];//订单号

            int x = 0;//用x表示 影响的行数
            if (!string.IsNullOrEmpty(insertOrdTmpOrder))
            {
                insertOrdTmpOrderSql = JsonProcess.replaceStr(insertOrdTmpOrderSql, jOrder, null, "采购记录 汇总插入");
                try
                {
                    x = SqlProcessor.ExecuteCommd(insertOrdTmpOrderSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    // Unlike the plan writer, these handlers log no SQL; the filled statement
                    // appears only in the thrown message.
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + innerOrderId, "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insertOrdTmpOrderSql);
                }
                insertOrdTmpOrderSql = insertOrdTmpOrder;
            }

            //插入详情表
            foreach (JObject item in (JArray)jOrder["details"])
            {
                string drugCode = item["drugCode"].ToString();
                if (!string.IsNullOrEmpty(insertOrdTmpDetail))
                {
                    insertOrdTmpDetailSql = JsonProcess.replaceStr(insertOrdTmpDetailSql, jOrder, item, "采购记录 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(insertOrdTmpDetailSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + innerOrderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insertOrdTmpDetailSql);
                    }
                    insertOrdTmpDetailSql = insertOrdTmpDetail;
                }

                if (!string.IsNullOrEmpty(updateOrdTmpDetail))
                {
                    updateOrdTmpDetailSql = JsonProcess.replaceStr(updateOrdTmpDetailSql, jOrder, item, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(updateOrdTmpDetailSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + innerOrderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + updateOrdTmpDetailSql);
                    }
                    updateOrdTmpDetailSql = updateOrdTmpDetail;
                }

            }
            if (!string.IsNullOrEmpty(updateOrdTmpOrder))
            {
                updateOrdTmpOrderSql = JsonProcess.replaceStr(updateOrdTmpOrderSql, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(updateOrdTmpOrderSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + innerOrderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + updateOrdTmpOrderSql);
                }
                updateOrdTmpOrderSql = updateOrdTmpOrder;
            }
            return x;
        }

        /// <summary>
        /// 判断是否需要生成采购验收相关的采购记录
        /// </summary>
        /// <param name="jOrder">订单数据</param>
        /// <param name="isTransCheck">是否需要保存历史表</param>
        /// <param name="debugLog">日志</param>
        /// <returns></returns>
        public virtual bool IsEnterPchTrans(JObject jOrder, bool isTransCheck, Log debugLog)
        {
            // Same rule as the plan gate, applied to the four Trans templates.
            return isTransCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.Equals(""));
        }

        //采购计划之前的处理
        public virtual void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {

        }

        //生成采购验收单
        public virtual int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            // Four-template flow identical to the OrdTmp writer, labelled as receiving steps in
            // replaceStr and the logs.
            string insertTransOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string insertTransDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string updateTransOrder = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string updateTransDetail = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;


            string insertTransOrderSql = insertTransOrder;
            string insertTransDetailSql = insertTransDetail;
            string updateTransOrderSql = updateTransOrder;
            string updateTransDetailSql = updateTransDetail;

            //插入订单主表
            int innerOrderId = (int)jOrder["orderId"];//订单号

            int x = 0;//用x表示 影响的行数
            if (!string.IsNullOrEmpty(insertTransOrder))
            {
                insertTransOrderSql = JsonProcess.replaceStr(insertTransOrderSql, jOrder, null, "收货管理 汇总插入");
                try
                {
                    x = SqlProcessor.ExecuteCommd(insertTransOrderSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + innerOrderId, "[异常]");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insertTransOrderSql);
                }
                insertTransOrderSql = insertTransOrder;
            }

            //插入详情表
            foreach (JObject item in (JArray)jOrder["details"])
            {
                string drugCode = item["drugCode"].ToString();
                if (!string.IsNullOrEmpty(insertTransDetail))
                {
                    insertTransDetailSql = JsonProcess.replaceStr(insertTransDetailSql, jOrder, item, "收货管理 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(insertTransDetailSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + innerOrderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insertTransDetailSql);
                    }
                    insertTransDetailSql = insertTransDetail;
                }

                if (!string.IsNullOrEmpty(updateTransDetail))
                {
                    updateTransDetailSql = JsonProcess.replaceStr(updateTransDetailSql, jOrder, item, "收货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(updateTransDetailSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + innerOrderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + updateTransDetailSql);
                    }
                    updateTransDetailSql = updateTransDetail;
                }

            }
            if (!string.IsNullOrEmpty(updateTransOrder))
            {
                updateTransOrderSql = JsonProcess.replaceStr(updateTransOrderSql, jOrder, null, "收货管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(updateTransOrderSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + innerOrderId, "[异常]");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + updateTransOrderSql);
                }
                updateTransOrderSql = updateTransOrder;
            }
            return x;
        }


        /// <summary>
        /// 判断是否需要生成采购验收相关的采购记录
        /// </summary>
        /// <param name="jOrder">订单数据</param>
        /// <param name="isRejectedCheck">是否需要保存历史表</param>
        /// <param name="isCheck">前台收货还是验收标志</param>
        /// <param name="debugLog">日志</param>
        /// <returns></returns>
        public virtual bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck,bool isCheck, Log debugLog)
        {
            // Three conditions must all hold: isCheck, the isRejectedCheck switch, and at least
            // one non-empty Rejected template. isRejectedCheck != false is simply isRejectedCheck.
            return isCheck && (isRejectedCheck != false) && (!SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""));
        }

        //采购计划之前的处理
        public virtual void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {

        }

        //生成采购验收单
        public virtual int proOrderInsertForPchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Four-template flow identical to the OrdTmp writer, labelled as acceptance steps in
            // replaceStr and the logs.
            string insertRejectedOrder = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder;
            string insertRejectedDetail = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
            string updateRejectedOrder = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
            string updateRejectedDetail = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;


            string insertRejectedOrderSql = insertRejectedOrder;
            string insertRejectedDetailSql = insertRejectedDetail;
            string updateRejectionOrderSql = updateRejectedOrder;
            string updateRejectionDetailSql = updateRejectedDetail;

            //插入订单主表
            int innerOrderId = (int)jOrder["orderId"];//订单号

            int x = 0;//用x表示 影响的行数
            if (!string.IsNullOrEmpty(insertRejectedOrder))
            {
                insertRejectedOrderSql = JsonProcess.replaceStr(insertRejectedOrderSql, jOrder, null, "验收管理 汇总插入");
                try
                {
                    x = SqlProcessor.ExecuteCommd(insertRejectedOrderSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + innerOrderId, "[异常]");
                    throw new Exception("插入验收汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insertRejectedOrderSql);
                }
                insertRejectedOrderSql = insertRejectedOrder;
            }

            //插入详情表
            foreach (JObject item in (JArray)jOrder["details"])
            {
                string drugCode = item["drugCode"].ToString();
                if (!string.IsNullOrEmpty(insertRejectedDetail))
                {
                    insertRejectedDetailSql = JsonProcess.replaceStr(insertRejectedDetailSql, jOrder, item, "验收管理 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(insertRejectedDetailSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + innerOrderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入验收明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insertRejectedDetailSql);
                    }
                    insertRejectedDetailSql = insertRejectedDetail;
                }

                if (!string.IsNullOrEmpty(updateRejectedDetail))
                {
                    updateRejectionDetailSql = JsonProcess.replaceStr(updateRejectionDetailSql, jOrder, item, "验收管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(updateRejectionDetailSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + innerOrderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新验收明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + updateRejectionDetailSql);
                    }
                    updateRejectionDetailSql = updateRejectedDetail;
                }

            }
            if (!string.IsNullOrEmpty(updateRejectedOrder))
            {
                updateRejectionOrderSql = JsonProcess.replaceStr(updateRejectionOrderSql, jOrder, null, "验收管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(updateRejectionOrderSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + innerOrderId, "[异常]");
                    throw new Exception("更新验收汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + updateRejectionOrderSql);
                }
                updateRejectionOrderSql = updateRejectedOrder;
            }
            return x;
        }

        //判断是否上送修改成品的库存
        public virtual bool IsEnterPchLastCheck(JObject jOrder, Log debugLog)
        {
            // False in the base, so the LastCheck stage is skipped unless a subclass enables it;
            // its writer below returns 0.
            return false;
        }

        //生成采购验收单
        public virtual void BeforePchLastCheck(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        //生成采购验收单
        public virtual int proOrderInsertForPchLastCheck(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            return 0;
        }

        /// <summary>
        /// 获取正式使用的数据库名
        /// </summary>
        /// <returns></returns>
        public virtual string getOfficialDbName()
        {
            // Starts from the configured DefaultDBName. That value is the fallback returned
            // whenever the scan below is skipped or fails.
            string dbName = "";

            //优先使用配置的数据库
            if (getUsingTable()["DefaultDBName"] != null &&
               !string.IsNullOrEmpty(getUsingTable()["DefaultDBName"].ToString())
                )
            {
                dbName = getUsingTable()["DefaultDBName"].ToString();
            }


            try
            {
                // The scan needs both the table name and its time column; if either is missing,
                // the configured default comes back unchanged. The base getUsingTable leaves both
                // empty, so the base class always returns here.
                if (getUsingTable()["UsingTableName"] == null || string.IsNullOrEmpty(getUsingTable()["UsingTableName"].ToString()) ||
                    getUsingTable()["TimeColumnName"] == null || string.IsNullOrEmpty(getUsingTable()["TimeColumnName"].ToString())
                    )
                {
                    return dbName;
                }
                // A missing sqlType key makes this throw, and the outer catch then returns the
                // configured default.
                string sqlType = SysConfigManager.Instance.SysConfigData["sqlType"].ToString();
                switch (sqlType)
                {
                    case "sqlserver":

                        // Connects to the master database. With Trusted_Connection=Yes, SqlClient
                        // uses Windows authentication, so the uid and pwd filled in below are not
                        // what authenticates the connection.
                        string connectionParam = "server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes";
                        // An empty host becomes "." and an empty user becomes "sa". Each
                        // getDefaultDBParam() call builds a fresh object. The keys host, user and
                        // pw must all exist with values; otherwise ToString throws and the outer
                        // catch returns the default.
                        object[] temparamsArr = { getDefaultDBParam()["host"].ToString().Equals("") ? "." : getDefaultDBParam()["host"].ToString(), "master",
                                            string.IsNullOrEmpty(getDefaultDBParam()["user"].ToString()) ? "sa" : getDefaultDBParam()["user"].ToString(),
                                            string.IsNullOrEmpty(getDefaultDBParam()["pw"].ToString()) ? "" : getDefaultDBParam()["pw"].ToString() };
                        System.Data.SqlClient.SqlConnection sqlSvrConn = new System.Data.SqlClient.SqlConnection(string.Format(connectionParam, temparamsArr));
                        // A newly built connection is always Closed, so this branch runs every
                        // time.
                        if (sqlSvrConn.State == ConnectionState.Closed)
                        {
                            try
                            {
                                sqlSvrConn.Open();


                                ArrayList dbNames = new ArrayList();
                                ArrayList matchDbnames = new ArrayList();
                                ArrayList matchpchByDayDbnames = new ArrayList();
                                DataTable dt = new DataTable();
                                // Reads every database name from master..sysdatabases into dbNames
                                // for probing.
                                System.Data.SqlClient.SqlDataAdapter dbListAdapter = new System.Data.SqlClient.SqlDataAdapter("select name from master..sysdatabases where status>=0", sqlSvrConn);
                                lock (dbListAdapter)
                                {
                                    dbListAdapter.Fill(dt);
                                }
                                foreach (DataRow dr in dt.Rows)
                                {
                                    dbNames.Add(dr["name"]);
                                }
                                foreach (string name in dbNames)
                                {
                                    // System and sample databases are skipped by exact name; every
                                    // other database is probed for the table.
                                    if (name != "master" && name != "model" && name != "msdb"
                                        && name != "Northwind" && name != "pubs" && name != "tempdb")
                                    {
                                        // The database name is inserted in brackets, while the
                                        // table name goes in as the @tableName parameter. The
                                        // query counts user tables (xtype 'U') with that name.
                                        string checkDbHasTableSql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name=@tableName", name);
                                        DataTable sqlTable = new DataTable();
                                        System.Data.SqlClient.SqlDataAdapter sqlAdapter = new System.Data.SqlClient.SqlDataAdapter(checkDbHasTableSql, sqlSvrConn);
                                        sqlAdapter.SelectCommand.Parameters.AddWithValue("@tableName", getUsingTable()["UsingTableName"].ToString());
                                        lock (dbListAdapter)
                                        {
                                            sqlAdapter.Fill(sqlTable);
                                        }

                                        foreach (DataRow dr in sqlTable.Rows)
                                        {
                                            // Only a count of exactly 1 makes the database a
                                            // candidate.
                                            if (dr[0].ToString().Equals("1"))
                                            {
                                                matchDbnames.Add(name);
                                            }
                                        }
                                    }
                                }


                                // Rules for choosing among several candidates, in order. If
                                // exactly one has rows dated today, it wins. Otherwise names
                                // containing lx are dropped, and a single survivor wins. Otherwise
                                // the one with the most rows overall wins. Example: A, B and X_lx
                                // have 0, 5 and 2 rows today. Two have rows, so X_lx is dropped,
                                // and totals of A = 100 and B = 40 pick A.
                                if (matchDbnames.Count > 1)
                                {
                                    foreach (string name in matchDbnames)
                                    {
                                        // datediff(day, column, getdate()) = 0 counts rows whose
                                        // time falls on the server's current date.
                                        string checkDbHasTodayPchDataSql = string.Format("select COUNT(*) from [{0}]..{1} where datediff(day,{2},getdate())=0", name,
                                                                                                                                                               getUsingTable()["UsingTableName"].ToString(),
                                                                                                                                                               getUsingTable()["TimeColumnName"].ToString());
                                        DataTable sqlTable = new DataTable();
                                        System.Data.SqlClient.SqlDataAdapter sqlAdapter = new System.Data.SqlClient.SqlDataAdapter(checkDbHasTodayPchDataSql, sqlSvrConn);
                                        lock (dbListAdapter)
                                        {
                                            sqlAdapter.Fill(sqlTable);
                                        }

                                        foreach (DataRow dr in sqlTable.Rows)
                                        {
                                            if (int.Parse((dr[0] == null ? "0" : dr[0].ToString())) > 0)
                                            {
                                                matchpchByDayDbnames.Add(name);
                                            }
                                        }
                                    }


                                    //如果只有一个数据库同步过记录
                                    if (matchpchByDayDbnames.Count == 1)
                                    {
                                        dbName = matchpchByDayDbnames[0].ToString();
                                    }
                                    else
                                    {
                                        //删除供应链系统生成的数据库名
                                        for (int i = 0; i < matchDbnames.Count; i++)
                                        {
                                            // Contains is case-sensitive, so only lowercase lx
                                            // matches. RemoveAt shifts later entries down one
                                            // place, and the i-- makes the next pass check the
                                            // entry that moved into slot i instead of skipping it.
                                            if (matchDbnames[i].ToString().Contains("lx"))
                                            {
                                                matchDbnames.RemoveAt(i);
                                                i--;
                                            }
                                        }

                                        if (matchDbnames.Count == 1)
                                        {
                                            dbName = matchDbnames[0].ToString();
                                        }
                                        else
                                        {

                                            // Ties keep the earlier database because the
                                            // comparison is strict, and if every table is empty
                                            // index 0 stays chosen. If the lx filter removed every
                                            // candidate, reading index 0 throws and the catch
                                            // below returns the configured default.
                                            int existCountMax = 0;
                                            int existMaxNumIndex = 0;

                                            for (int i = 0; i < matchDbnames.Count; i++)
                                            {
                                                string tdbName = matchDbnames[i].ToString();
                                                string getCountSql = string.Format("select COUNT(*) from [{0}]..{1}", tdbName, getUsingTable()["UsingTableName"].ToString());
                                                DataTable sqlTable = new DataTable();
                                                System.Data.SqlClient.SqlDataAdapter sqlAdapter = new System.Data.SqlClient.SqlDataAdapter(getCountSql, sqlSvrConn);
                                                lock (dbListAdapter)
                                                {
                                                    sqlAdapter.Fill(sqlTable);
                                                }

                                                // COUNT(*) yields one row, so Rows[0][0] is read
                                                // directly and parsed as an int.
                                                int temCountNum = int.Parse((sqlTable.Rows[0][0] == null ? "0" : sqlTable.Rows[0][0].ToString()));

                                                if (temCountNum > existCountMax)
                                                {
                                                    existCountMax = temCountNum;
                                                    existMaxNumIndex = i;
                                                }
                                            }

                                            dbName = matchDbnames[existMaxNumIndex].ToString();
                                        }
                                    }

                                }
                                else
                                {
                                    // Reached with at most one candidate. With none, index 0
                                    // throws ArgumentOutOfRangeException, which the catch below
                                    // logs before returning the configured default.
                                    dbName = matchDbnames[0].ToString();
                                }

                                return dbName;
                            }
                            catch (Exception ex)
                            {
                                // Any failure in the scan is uploaded, and the configured default,
                                // possibly empty, is returned; the finally still closes the
                                // connection.
                                SqlProcessor.uploadStoreErrorLog("寻找匹配数据库发生异常: " + ex.Message.ToString(), "getOfficialDbName");
                                return dbName;
                            }
                            finally
                            {
                                sqlSvrConn.Close();
                            }
                        }
                        return dbName;
                    case "mysql":
                        connectionParam = "server={0};port={1};database={2};user id={3}; password={4};CharSet=utf8; ";
                        object[] mysqlParams = { (string.IsNullOrEmpty(getDefaultDBParam()["host"].ToString()) ? "127.0.0.1" : getDefaultDBParam()["host"].ToString().Split(',')[0]),
                                 getDefaultDBParam()["host"].ToString().Contains(",") ? getDefaultDBParam()["host"].ToString().Split(',')[1] : "3306",
                                 "information_schema",
                                 string.IsNullOrEmpty(getDefaultDBParam()["user"].ToString()) ? "mysql" : getDefaultDBParam()["user"].ToString(),
                                 string.IsNullOrEmpty(getDefaultDBParam()["pw"].ToString()) ? "" : getDefaultDBParam()["pw"].ToString() };

                        MySql.Data.MySqlClient.MySqlConnection mysqlConn = new MySql.Data.MySqlClient.MySqlConnection(string.Format(connectionParam, mysqlParams));
                        if (mysqlConn.State == ConnectionState.Closed)
                        {
                            try
                            {
                                mysqlConn.Open();


                                ArrayList dbNames = new ArrayList();
                                ArrayList matchDbnames = new ArrayList();
                                ArrayList matchpchByDayDbnames = new ArrayList();
                                DataTable dt = new DataTable();
                                // show databases returns a single column named Database, read
                                // below.
                                MySql.Data.MySqlClient.MySqlDataAdapter dbListAdapter = new MySql.Data.MySqlClient.MySqlDataAdapter(new MySql.Data.MySqlClient.MySqlCommand("show databases;", mysqlConn));
                                lock (dbListAdapter)
                                {
                                    dbListAdapter.Fill(dt);
                                }

                                foreach (DataRow dr in dt.Rows)
                                {
                                    dbNames.Add(dr["Database"]);
                                }
                                foreach (string name in dbNames)
                                {
                                    // Only the three listed schemas are skipped; every other
                                    // schema is probed.
                                    if (name != "information_schema" && name != "mysql"
                                        && name != "performance_schema"
                                        )
                                    {
                                        // Here both the schema and the table name are parameters,
                                        // and only base tables count, not views.
                                        string checkDbHasTableSql = "select count(*) from information_schema.tables where table_schema=@schema and table_type='base table' and table_name=@tableName;";
                                        DataTable sqltable = new DataTable();
                                        MySql.Data.MySqlClient.MySqlCommand checkCmd = new MySql.Data.MySqlClient.MySqlCommand(checkDbHasTableSql, mysqlConn);
                                        checkCmd.Parameters.AddWithValue("@schema", name);
                                        checkCmd.Parameters.AddWithValue("@tableName", getUsingTable()["UsingTableName"].ToString());
                                        MySql.Data.MySqlClient.MySqlDataAdapter mysqlAdapter = new MySql.Data.MySqlClient.MySqlDataAdapter(checkCmd);
                                        lock (dbListAdapter)
                                        {
                                            mysqlAdapter.Fill(sqltable);
                                        }

                                        foreach (DataRow dr in sqltable.Rows)
                                        {
                                            if (dr[0].ToString().Equals("1"))
                                            {
                                                matchDbnames.Add(name);
                                            }
                                        }
                                    }
                                }


                                if (matchDbnames.Count > 1)
                                {
                                    foreach (string name in matchDbnames)
                                    {
                                        // MySQL DATEDIFF(a, b) gives the whole days between two
                                        // dates, so 0 means the time column falls on the current
                                        // date. The selection rules that follow match the SQL
                                        // Server path.
                                        string checkDbHasTodayPchDataSql = string.Format("select COUNT(*) from {0}.{1}  where datediff({2},now())=0", name,
                                                                                                                                                               getUsingTable()["UsingTableName"].ToString(),
                                                                                                                                                               getUsingTable()["TimeColumnName"].ToString());
                                        DataTable sqlTable = new DataTable();
                                        MySql.Data.MySqlClient.MySqlDataAdapter mysqlAdapter = new MySql.Data.MySqlClient.MySqlDataAdapter(new MySql.Data.MySqlClient.MySqlCommand(checkDbHasTodayPchDataSql, mysqlConn));
                                        lock (dbListAdapter)
                                        {
                                            mysqlAdapter.Fill(sqlTable);
                                        }

                                        foreach (DataRow dr in sqlTable.Rows)
                                        {
                                            if (int.Parse((dr[0] == null ? "0" : dr[0].ToString())) > 0)
                                            {
                                                matchpchByDayDbnames.Add(name);
                                            }
                                        }
                                    }

                                    if (matchpchByDayDbnames.Count == 1)
                                    {
                                        dbName = matchpchByDayDbnames[0].ToString();
                                    }
                                    else
                                    {
                                        //删除供应链系统生成的数据库名
                                        for (int i = 0; i < matchDbnames.Count; i++)
                                        {
                                            if (matchDbnames[i].ToString().Contains("lx"))
                                            {
                                                matchDbnames.RemoveAt(i);
                                                i--;
                                            }
                                        }
                                        if (matchDbnames.Count == 1)
                                        {
                                            dbName = matchDbnames[0].ToString();
                                        }
                                        else
                                        {

                                            int existCountMax = 0;
                                            int existMaxNumIndex = 0;

                                            for (int i = 0; i < matchDbnames.Count; i++)
                                            {
                                                string tdbName = matchDbnames[i].ToString();
                                                string getCountSql = string.Format("select COUNT(*) from {0}.{1}", tdbName, getUsingTable()["UsingTableName"].ToString());
                                                DataTable sqlTable = new DataTable();
                                                MySql.Data.MySqlClient.MySqlDataAdapter mysqlAdapter = new MySql.Data.MySqlClient.MySqlDataAdapter(new MySql.Data.MySqlClient.MySqlCommand(getCountSql, mysqlConn));
                                                lock (dbListAdapter)
                                                {
                                                    mysqlAdapter.Fill(sqlTable);
                                                }

                                                int temCountNum = int.Parse((sqlTable.Rows[0][0] == null ? "0" : sqlTable.Rows[0][0].ToString()));

                                                if (temCountNum > existCountMax)
                                                {
                                                    existCountMax = temCountNum;
                                                    existMaxNumIndex = i;
                                                }
                                            }

                                            dbName = matchDbnames[existMaxNumIndex].ToString();
                                        }
                                    }

                                }
                                else
                                {
                                    dbName = matchDbnames[0].ToString();
                                }

                                return dbName;
                            }
                            catch (Exception ex)
                            {
                                // This handler uploads only the message, without the prefix used
                                // on the SQL Server path.
                                SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                                return dbName;
                            }
                            finally
                            {
                                mysqlConn.Close();
                            }
                        }
                        return dbName;
                    // Oracle returns an empty name without scanning and ignores DefaultDBName.
                    case "oracle":
                        return "";
                    // Access and SQL Server Compact return a fixed prompt text instead of a
                    // database name, and callers receive that text as the result.
                    case "access":
                        return "请选择数据库所在文件";
                    case "sqlservercompact":
                        return "请选择数据库所在文件";

                }
                // Any other sqlType also returns empty, even when DefaultDBName is set.
                return "";
            }
            catch (Exception ex)
            {
                // Outer catch: covers the config and parameter lookups made before either
                // connection exists.
                SqlProcessor.uploadStoreErrorLog("寻找匹配数据库发生异常: " + ex.Message, "getOfficialDbName");
                return dbName;
            }
        }

        /// <summary>
        /// 获取默认地址
        /// </summary>
        /// <returns></returns>
        public virtual JObject getDefaultDBParam()
        {
            // Default connection settings. Overrides must keep the host, user and pw keys, because
            // getOfficialDbName calls ToString on each without a null check.
            return new JObject { { "host", "." }, { "user", "sa" }, { "pw", "" } };
        }

        /// <summary>
        /// 获取使用的表对象
        /// </summary>
        /// <returns></returns>
        protected virtual JObject getUsingTable()
        {
            // All three values are empty in the base, which makes getOfficialDbName return before
            // scanning; a subclass supplies real names to enable the scan.
            return new JObject { { "DefaultDBName", "" }, { "UsingTableName", "" }, { "TimeColumnName", "" } };
        }

        /// <summary>
        /// 获取首营新建的另种编码配置sql
        /// </summary>
        /// <returns>返回获取另种编码途径的sql</returns>
        protected virtual string GetSqlforNewDrugCode()
        {
            // Whitespace-only configuration counts as not set and yields "", which InitDrugInfo
            // treats as a failure.
            if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// 自动生成药品商品编码 编码方式的sql语句
        /// </summary>
        /// <param name="msgId">消息流水Id</param>
        /// <param name="requstObj">请求的数据消息内容</param>
        /// <param name="debugLog">日志记录类</param>
        /// <returns>是否处理成功</returns>
        public virtual bool BeforeCreateDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Always succeeds in the base and leaves requstObj as received.
            return true;
        }

        /// <summary>
        /// 生成药品首营相关信息
        /// </summary>
        /// <param name="msgId">消息流水Id</param>
        /// <param name="requstObj">首营药品的所有相关信息</param>
        /// <param name="debugLog">日志记录类</param>
        /// <returns>是否处理成功</returns>
        public virtual bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Prepares a new drug record in place. It checks the payload, optionally flattens
            // sorts into jData, then makes sure jData has a drugCode, generating one from the
            // configured SQL if needed. Every failure is logged, uploaded and reported as false
            // rather than thrown. jData is the very token under requstObj["data"], so the caller
            // sees the added keys and code.
            bool isSuccessful = false;

            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                isSuccessful = false;

                debugLog.displayLog("socket收到的药品首营资料信息为空", "[异常]");


                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");

                return isSuccessful;
            }
            JObject jData = (JObject)requstObj["data"];

            // The sorts step runs only when the sort-list template is set; otherwise sorts is
            // ignored and the method goes straight to the code step.
            if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForDrugAllSortList))
            {
                debugLog.displayLog("开始进行商品属性类别列表的处理", "");

                try
                {
                    if (jData["sorts"] != null && jData["sorts"] is JArray)
                    {

                        JArray tempSorts = jData["sorts"] as JArray;
                        for (int i = 0, index = tempSorts.Count; i < index; i++)
                        {
                            if (tempSorts[i] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}]为空", i));
                            }
                            if (tempSorts[i]["sortListId"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortListId]为空", i));
                            }
                            if (tempSorts[i]["sortId"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortId]为空", i));
                            }
                            if (tempSorts[i]["sortName"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortName]为空", i));
                            }
                            // Example: {sortListId: 2, sortId: "S7", sortName: "Tablet"} adds
                            // jData["sortId_2"] = "S7" and jData["sortName_2"] = "Tablet". A
                            // repeated list id overwrites the earlier pair.
                            jData["sortId_" + jData["sorts"][i]["sortListId"]] = jData["sorts"][i]["sortId"].ToString();
                            jData["sortName_" + jData["sorts"][i]["sortListId"]] = jData["sorts"][i]["sortName"].ToString();
                        }

                    }
                    else
                    {
                        // With the template set, missing sorts is a failure, and the method
                        // returns false before any code is generated.
                        throw new Exception("药品新建首营数据中sorts为空或不能转换为数组");
                    }
                }
                catch (Exception ex)
                {
                    isSuccessful = false;
                    string logStr = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
                    debugLog.displayLog(logStr, "[异常]");



                    SqlProcessor.uploadStoreErrorLog(logStr, "proRemoteOrder");

                    return isSuccessful;
                }
                debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            }
            else
            {
                if (debugLog != null)
                {
                    debugLog.displayLog("商品属性类别列表sql为空,不进行属性列表处理", "[信息]");
                }
            }


            try
            {
                // An unset code template fails the call even when the payload already carries a
                // drugCode.
                string getCodesqlStr = GetSqlforNewDrugCode();

                if (string.IsNullOrWhiteSpace(getCodesqlStr))
                {
                    isSuccessful = false;

                    string logError = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(logError, "[异常]");



                    SqlProcessor.uploadStoreErrorLog(logError, "proRemoteOrder");

                    return isSuccessful;
                }


                // A code supplied in the payload is kept; the template runs only when drugCode is
                // missing or empty.
                if (jData["drugCode"] == null || jData["drugCode"].ToString().Equals(""))
                {
                    string codeStr = "";
                    // jData is the fill source here, so it already includes the sortId_ and
                    // sortName_ keys added above.
                    getCodesqlStr = JsonProcess.replaceStr(getCodesqlStr, jData, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + getCodesqlStr, "");
                    // Runs on a separate connection that the one-argument overload opens and
                    // closes. A NULL cell and a missing row both come back as an empty string.
                    codeStr = GetResultStrinFormSQL(getCodesqlStr);
                    jData["drugCode"] = codeStr;
                }

                // An empty generated code is a failure.
                if (jData["drugCode"] == null || jData["drugCode"].ToString().Equals(""))
                {
                    isSuccessful = false;

                    string logError = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(logError, "");



                    SqlProcessor.uploadStoreErrorLog(logError, "proRemoteOrder");

                    return isSuccessful;

                }

                // Success is reported only once a non-empty drugCode sits in jData.
                isSuccessful = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + jData["drugCode"].ToString(), "");
            }
            catch (Exception ex)
            {
                // Errors from filling or running the code query end here and return false.
                isSuccessful = false;
                string logStr = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(logStr, "");



                SqlProcessor.uploadStoreErrorLog(logStr, "proRemoteOrder");

                return isSuccessful;
            }

            return isSuccessful;
        }

        /// <summary>
        /// 药品资料查重
        /// </summary>
        /// <param name="msgId">消息流水Id</param>
        /// <param name="requstObj">首营药品的所有相关信息，</param>
        /// <param name="debugLog">日志记录类</param>
        /// <returns>是否处理成功</returns>
        public virtual bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Returns true only when the lookup finds nothing. requstObj["data"] and its drugCode
            // are read before the try, so a payload without them throws to the caller instead of
            // returning false. After a successful InitDrugInfo, drugCode is present.
            bool isSuccessful = false;

            debugLog.displayLog("药品首营开始查重", "");

            JObject jData = (JObject)requstObj["data"];

            Dictionary<string, object> temparamDict = new Dictionary<string, object>();
            temparamDict["drugCode"] = jData["drugCode"].ToString();

            try
            {
                string checkCodeSql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;

                checkCodeSql = JsonProcess.replaceStr(checkCodeSql, jData, null, "药品编码查询");
                debugLog.displayLog("药品首营查重sql语句" + checkCodeSql, "");
                // Any non-empty first cell means the code exists. A COUNT query would return "0",
                // which is non-empty and reads as a duplicate. The configured template must
                // therefore return no row or NULL for a code not yet taken.
                string temIsHasCode = GetResultStrinFormSQL(checkCodeSql);

                if (!string.IsNullOrEmpty(temIsHasCode))
                {
                    // A duplicate returns false without a log entry, unlike the error path below.
                    isSuccessful = false;

                    return isSuccessful;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "[成功]");
                    isSuccessful = true;
                }
            }
            catch (Exception ex)
            {
                isSuccessful = false;
                // A failed lookup also returns false, so the result alone does not tell a
                // duplicate apart from a query error.
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex.Message, "[异常]");
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message, "proCreatDrugInfo");
            }

            return isSuccessful;
        }

        /// <summary>
        /// 执行药品资料创建操作
        /// </summary>
        /// <param name="msgId">消息流水Id</param>
        /// <param name="requstObj">首营药品的所有相关信息，</param>
        /// <param name="debugLog">日志记录类</param>
        /// <returns>是否处理成功</returns>
        public virtual bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Inserts the drug record inside its own transaction, on a connection it opens and
            // closes. Returns true only when the statement affects at least one row. A zero-row
            // result is logged as a failure, but the transaction is still committed. A thrown
            // error rolls back and is rethrown as a plain Exception carrying the original message.
            bool isSuccessful = false;

            debugLog.displayLog("开始创建药品首营", "");

            JObject jData = (JObject)requstObj["data"];

            string sqlStr = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;

            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            // Fills both references. BeginTransaction right after this needs the returned
            // connection to be open.
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            IDbTransaction idbTran = sqlConn.BeginTransaction();
            // ADO.NET providers such as SqlClient require a command on a connection with a pending
            // transaction to carry that transaction, so it is attached before the command is used.
            sqlCmd.Transaction = idbTran;


            try
            {
                sqlStr = JsonProcess.replaceStr(sqlStr, jData, null, "药品首营资料创建");
                debugLog.displayLog("新建首营执行sql: " + sqlStr, "");
                int x = 0;

                try
                {
                    x = SqlProcessor.ExecuteCommd(sqlStr, sqlCmd);
                }
                catch (Exception ex2)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + jData.ToString(), "[异常]");

                    throw ex2;
                }

                // Zero affected rows still reaches Commit below; only the returned flag reports
                // the failure.
                if (x <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + jData.ToString(), "[异常]");
                }
                else
                {
                    debugLog.displayLog("新建首营创建成功", "[成功]");
                    isSuccessful = true;
                }
                idbTran.Commit();

            }
            catch (Exception ex)
            {
                debugLog.displayLog("创建药品首营资料出现异常：" + ex.Message, "[异常]");
                debugLog.displayLog("创建药品首营资料出现异常, 栈堆为：" + ex.StackTrace, "[异常]");
                if (ex.GetType() != null)
                {
                    debugLog.displayLog("创建药品首营资料出现异常, Commit Exception Type为：" + ex.GetType(), "[异常]");
                }

                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + ex.Message, "proCreatDrugInfo");

                // A failing rollback is logged and uploaded but not thrown, so the caller still
                // receives the original error.
                try
                {
                    idbTran.Rollback();
                }
                catch (Exception ex2)
                {
                    debugLog.displayLog("创建药品首营资料回滚出现异常：" + ex2.Message, "[异常]");
                    debugLog.displayLog("创建药品首营资料回滚出现异常, 栈堆为：" + ex2.StackTrace, "[异常]");
                    if (ex2.GetType() != null)
                    {
                        debugLog.displayLog("创建药品首营资料回滚出现异常, Commit Exception Type为：" + ex2.GetType(), "[异常]");
                    }

                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex2.Message, "proCreatDrugInfo");

                }
                isSuccessful = false;
                // Only the message travels on. The type and stack of the original exception are
                // logged above but not passed to the caller.
                throw new Exception(ex.Message);
            }
            finally
            {
                // The connection is closed on every path, including after a rollback.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }

            if (sqlConn != null)
            {
                sqlConn.Close();
            }
            return isSuccessful;
        }

        /// <summary>
        /// 商品价格格式发生变化时 在不使用商品资料的页面修改价格的方式
        /// </summary>
        /// <param name="msgId">消息流水Id</param>
        /// <param name="requstObj">首营药品的所有相关信息，</param>
        /// <param name="debugLog">日志记录类</param>
        /// <returns>是否处理成功</returns>
        public virtual bool ChangePrice(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Updates a drug's prices with the configured statement inside its own transaction. An
            // optional priceList is flattened into jData first. As in proCreatDrugInfo, zero
            // affected rows commits but returns false, and any error rolls back and is rethrown.
            bool isSuccessful = false;

            debugLog.displayLog("开始修改药品价格", "");

            JObject jData = (JObject)requstObj["data"];

            string sqlStr = SysConfigRequest.Instance.SqlforUpdateDrugPrice;

            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            IDbTransaction idbTran = sqlConn.BeginTransaction();
            sqlCmd.Transaction = idbTran;


            try
            {
                // Only a missing drugCode key is rejected; an empty value goes on to the SQL.
                if (jData["drugCode"] == null)
                {
                    debugLog.displayLog("药品价格修改异常 异常信息是：无药品编号[异常]", "");
                    throw new Exception("药品价格修改异常 异常信息是：无药品编号[异常]");
                }
                //额外价格列表
                if (requstObj["data"]["priceList"] != null && requstObj["data"]["priceList"] is JArray)
                {

                    // priceList is optional. When it is absent or not an array, no price keys are
                    // added and the statement is filled from jData as received.
                    JArray tempSorts = requstObj["data"]["priceList"] as JArray;
                    for (int i = 0, index = tempSorts.Count; i < index; i++)
                    {
                        if (tempSorts[i] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}]为空", i));
                        }
                        if (tempSorts[i]["priceId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][priceId]为空", i));
                        }
                        if (tempSorts[i]["priceValue"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][priceValue]为空", i));
                        }
                        if (tempSorts[i]["priceName"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][priceName]为空", i));
                        }
                        // Example: {priceId: "retail", priceValue: "12.50", priceName: "Retail"}
                        // adds jData["priceValue_retail"] = "12.50" and jData["priceName_retail"]
                        // = "Retail". These keys are in jData when the template is filled below.
                        jData["priceValue_" + requstObj["data"]["priceList"][i]["priceId"]] = requstObj["data"]["priceList"][i]["priceValue"].ToString();
                        jData["priceName_" + requstObj["data"]["priceList"][i]["priceId"]] = requstObj["data"]["priceList"][i]["priceName"].ToString();
                    }
                }

                sqlStr = JsonProcess.replaceStr(sqlStr, jData, null, "药品价格修改");
                debugLog.displayLog("药品价格修改执行sql: " + sqlStr, "");
                int x = 0;

                try
                {
                    x = SqlProcessor.ExecuteCommd(sqlStr, sqlCmd);
                }
                catch (Exception ex2)
                {
                    debugLog.displayLog("药品价格修改异常 异常信息是：" + jData.ToString(), "[异常]");

                    throw ex2;
                }

                if (x <= 0)
                {
                    debugLog.displayLog("药品价格修改未成功 药品信息是：" + jData.ToString(), "[异常]");
                }
                else
                {
                    debugLog.displayLog("药品价格修改成功", "[成功]");
                    isSuccessful = true;
                }
                idbTran.Commit();

            }
            catch (Exception ex)
            {
                debugLog.displayLog("药品价格修改异常 异常信息是：" + jData.ToString(), "[异常]");
                idbTran.Rollback();
                throw ex;
            }
            finally
            {
                // Closes the connection on every path, including after Rollback.
                sqlConn.Close();
            }
            return isSuccessful;
        }

        /// <summary>
        /// 获取药品存在的最大的编码
        /// </summary>
        /// <returns>返回存在的最大编码值</returns>
        public virtual string GetNewDrugCode(Log debugLog)
        {
            // Runs the configured code query as it stands, without replaceStr, on a connection
            // opened here and closed in finally. Used this way, the template must be complete
            // without placeholders. Errors are logged, uploaded and rethrown.
            IDbConnection sqlConn = null;
            try
            {
                IDbCommand sqlCmd = null;
                SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
                return GetResultStrinFormSQL(GetSqlforNewDrugCode(), sqlCmd);
            }
            catch (Exception ex)
            {
                debugLog.displayLog("请求获取自编码 发生异常 " + ex.Message, "[异常]");
                SqlProcessor.uploadStoreErrorLog("请求获取自编码 发生异常：" + ex.Message, "proRemoteOrder");
                throw ex;
            }
            finally
            {
                if (sqlConn != null) { sqlConn.Close(); }
            }
        }

        /// <summary>
        /// 执行sql语句获得其第一行第一列的数据
        /// 只限于使用sql字符串替换参数的sql语句 外调使用
        /// </summary>
        /// <param name="sql">运行的sql语句</param>
        /// <param name="sqlCmd">执行sql语句</param>
        /// <returns>第一行第一列的值</returns>
        protected virtual string GetResultStrinFormSQL(string sql, IDbCommand sqlCmd)
        {
            // Uses the caller's command and overwrites its CommandText. ExecuteScalar returns null
            // when there is no row and DBNull for a NULL cell. The first leaves result as "", and
            // DBNull's ToString also gives "", so both read as empty. Errors come back wrapped
            // together with the SQL that ran.
            string result = "";
            try
            {
                sqlCmd.CommandText = sql;

                object resultObject = sqlCmd.ExecuteScalar();

                if (resultObject != null)
                {
                    result = resultObject.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("运行sql获取值出错,错误为:" + ex.Message + ",运行的sql为: " + sql);
            }
            return result;
        }
        /// <summary>
        /// 执行sql语句获得其第一行第一列的数据
        /// 只限于使用sql字符串替换参数的sql语句 内调使用  无context 自行创建并关闭
        /// </summary>
        /// <param name="sql">运行的sql语句</param>
        /// <returns>第一行第一列的值</returns>
        protected virtual string GetResultStrinFormSQL(string sql)
        {
            // Same as the overload above but on a fresh connection from
            // SqlProcessor.getSqlConForOrderSync, closed in finally, so each call costs its own
            // connection.
            string result = "";
            IDbConnection sqlConn=null;
            IDbCommand sqlCmd=null;
            try
            {

                SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
                sqlCmd.CommandText = sql;

                object resultObject = sqlCmd.ExecuteScalar();

                if (resultObject != null)
                {
                    result = resultObject.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("运行sql获取值出错,错误为:" + ex.Message + ",运行的sql为: " + sql);
            }
            finally
            {
                if (sqlConn != null) { sqlConn.Close(); }
            }
            return result;
        }
    }
}
