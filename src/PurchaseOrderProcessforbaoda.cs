/*
 * Writes one incoming purchase order into several databases and manages drug master records. The
 * POS database names held in Global get a default before insertion. Each write method then maps
 * every POS name to its BD counterpart and puts that name into the configured SQL templates. It
 * fills order and detail fields through JsonProcess.replaceStr and runs the statements on the
 * caller's command. Each stage (plan, record, receiving, rejected) has an IsEnter gate that needs
 * its flag plus at least one configured template. Separately, the class lists BD databases on the
 * local server, and checks for or creates a drug record on its own connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforbaoda : PurchaseOrderProcessBase
    {
        // 调整为固定取  因为POS 的库名包含状态  和数量
        // 不能重设pos库名
        // 在首营之前 将数据库替换里的库名 增加 不固定的变量

        /// <summary>
        /// 配置数据库
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            // The default goes in through Global.getBDDbName(), the same call every write method
            // loops over. If the list is still empty when a write runs, its loop runs zero times,
            // nothing is written, and it returns 0.
            if (Global.getBDDbName().Count == 0)
            {
                // 设置默认值
                Global.getBDDbName().Add("POS_Ypgl_V8");
            }
            foreach (string curdbname in Global.getBDDbName())
            {
                // Each name goes to the local log and also through uploadStoreErrorLog under the
                // tag proOrderBeforeInsert, although nothing has failed here.
                debugLog.displayLog("入库的数据库有:" + curdbname.ToString(), "");
                SqlProcessor.uploadStoreErrorLog("入库的数据库有:" + curdbname.ToString(), "proOrderBeforeInsert");
            }
        }
        /// <summary>
        /// 是否插入采购计划
        /// </summary>
        /// <param name="jOrder"></param>
        /// <param name="isPlanCheck"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override Boolean IsEnterPchPlan(JObject jOrder,Boolean isPlanCheck, Log debugLog)
        {
            // True only when the caller's flag is set and at least one of the four plan
            // header/detail templates is non-empty. The total-item templates are not consulted, so
            // a configuration that sets only those skips the plan stage entirely.
            return isPlanCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail.Equals(""));
        }

        /// <summary>
        /// No preparation is done for the plan stage; the write below works from jOrder as it
        /// arrives.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog) { }
        /// <summary>
        /// 将订单插入到采购计划表
        /// </summary>
        /// <param name="sqlConn">数据库连接</param>
        /// <param name="sqlCmd">数据库执行语句</param>
        /// <param name="jOrder">订单数据</param>
        /// <returns></returns>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Only header-insert row counts are summed across databases; detail, total-item and
            // update statements add nothing. Example: two configured names that each insert one
            // header row return 2. An empty header-insert template returns 0 even when detail rows
            // were written.
            int resultInt = 0;
            // The target name is the configured name upper-cased, with every POS replaced by BD.
            // For example, POS_Ypgl_V8 becomes POS_YPGL_V8 and then BD_YPGL_V8. That name replaces
            // each $dbname$ in all six plan templates, so one template set serves every database.
            foreach (string curdbname in Global.getBDDbName())
            {
                // 取到对应BD数据库
                string targetDbName = curdbname.ToUpper().Replace("POS", "BD");
                // 这里是 idx 多个数据库 的关系
                string insertPlanOrderSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder.Replace("$dbname$", targetDbName);
                // The substitution is done per database inside the loop, so each pass starts from
                // the raw configured template and no database name leaks into the next pass.
                string insertPlanItemSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail.Replace("$dbname$", targetDbName);
                // 添加 药品总数据统计表
                string insertPlanTotalItemSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem.Replace("$dbname$", targetDbName);

                // The update templates get the same database name. A template configured as empty
                // stays empty, and its step is skipped below.
                string updatePlanOrderSqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder.Replace("$dbname$", targetDbName);
                string updatePlanItemSqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail.Replace("$dbname$", targetDbName);
                // 添加 药品总数据统计表
                string updatePlanTotalItemSqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem.Replace("$dbname$", targetDbName);

                // The sqlcmdstr variables are working copies. replaceStr output is stored in them,
                // and after each execution they are reset to this database's template.
                string sqlcmdstrOder = insertPlanOrderSqlStr;
                string sqlcmdstrDetail = insertPlanItemSqlStr;
                string sqlcmdstrTotalItem = insertPlanTotalItemSqlStr;
                string sqlcmdstrOderForUpdate = updatePlanOrderSqlStr;
                string sqlcmdstrDetailForUpdate = updatePlanItemSqlStr;
                string sqlcmdstrTotalItemForUpdate = updatePlanTotalItemSqlStr;
                // orderId must be present as an integer. It is read before any SQL runs for this
                // database, so a missing value throws before anything is written here; it is used
                // only in log text.
                int orderId = (int)jOrder["orderId"];
                int resultForInt = 0;
                // 处理 汇总表
                if (!string.IsNullOrEmpty(insertPlanOrderSqlStr))
                {
                    // Header statements are filled from the order alone (null detail), so their
                    // placeholders can refer only to order-level fields.
                    sqlcmdstrOder = JsonProcess.replaceStr(sqlcmdstrOder, jOrder, null, "采购计划 汇总插入");
                    try
                    {
                        // Only this count is kept, and it becomes this database's share of the
                        // return value.
                        resultForInt = SqlProcessor.ExecuteCommd(sqlcmdstrOder, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        // 增加代码来查出回滚的原因
                        debugLog.displayLog("插入采购计划汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        debugLog.displayLog("异常语句为：" + sqlcmdstrOder, "");
                        // The method does not roll back. The exception carries the driver message
                        // and the filled SQL. Statements already run on sqlCmd, including those
                        // for earlier databases, are left for whoever owns the command.
                        throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrOder);
                    }
                    sqlcmdstrOder = insertPlanOrderSqlStr;
                }

                // details must be an array of objects; each item is combined with the order to
                // fill up to four statements. The fixed order per drug is detail insert,
                // total-item insert, detail update, total-item update. An empty array runs none of
                // them but still reaches the header update.
                foreach (JObject jData in jOrder["details"])
                {
                    // drugCode is used only in log messages. A detail without it throws here,
                    // before any of that drug's statements run.
                    string drugCode = jData["drugCode"].ToString();
                    // 如果没有详情Sql 则说明不需要
                    if (!string.IsNullOrEmpty(insertPlanItemSqlStr))
                    {
                        sqlcmdstrDetail = JsonProcess.replaceStr(sqlcmdstrDetail, jOrder, jData, "采购计划 明细插入");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlcmdstrDetail, sqlCmd);
                        }
                        catch (Exception ex)
                        {
                            // 增加代码来查出回滚的原因
                            debugLog.displayLog("插入采购计划明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            debugLog.displayLog("异常语句为：" + sqlcmdstrDetail, "");
                            throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrDetail);
                        }
                        // Without this reset, the next drug would be filled from an
                        // already-substituted string with no placeholders left and would repeat
                        // the first drug's values.
                        sqlcmdstrDetail = insertPlanItemSqlStr;
                    }

                    // Same fill, execute and reset pattern as the detail insert, using the
                    // total-item template with the same order and detail.
                    if (!string.IsNullOrEmpty(insertPlanTotalItemSqlStr))
                    {
                        sqlcmdstrTotalItem = JsonProcess.replaceStr(sqlcmdstrTotalItem, jOrder, jData, "采购计划 明细汇总插入");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlcmdstrTotalItem, sqlCmd);
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入采购计划明细汇总表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            debugLog.displayLog("异常语句为：" + sqlcmdstrTotalItem, "");
                            throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrTotalItem);
                        }
                        sqlcmdstrTotalItem = insertPlanTotalItemSqlStr;
                    }
                    // The updates for a drug run only after both of its inserts in this pass, so
                    // each drug is fully handled before the next one starts.
                    if (!string.IsNullOrEmpty(updatePlanItemSqlStr))
                    {
                        sqlcmdstrDetailForUpdate = JsonProcess.replaceStr(sqlcmdstrDetailForUpdate, jOrder, jData, "采购计划 明细更新");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlcmdstrDetailForUpdate, sqlCmd);
                        }
                        catch (Exception ex)
                        {
                            // 增加代码来查出回滚的原因
                            debugLog.displayLog("更新采购计划明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            debugLog.displayLog("异常语句为：" + sqlcmdstrDetailForUpdate, "");
                            throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrDetailForUpdate);
                        }
                        sqlcmdstrDetailForUpdate = updatePlanItemSqlStr;
                    }
                    // An error here also aborts the remaining drugs and the header update for this
                    // database and all later databases.
                    if (!string.IsNullOrEmpty(updatePlanTotalItemSqlStr))
                    {
                        sqlcmdstrTotalItemForUpdate = JsonProcess.replaceStr(sqlcmdstrTotalItemForUpdate, jOrder, jData, "采购计划 明细汇总更新");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlcmdstrTotalItemForUpdate, sqlCmd);
                        }
                        catch (Exception ex)
                        {
                            // 增加代码来查出回滚的原因
                            debugLog.displayLog("更新采购计划明细汇总表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            debugLog.displayLog("异常语句为：" + sqlcmdstrTotalItemForUpdate, "");
                            throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrTotalItemForUpdate);
                        }
                        sqlcmdstrTotalItemForUpdate = updatePlanTotalItemSqlStr;
                    }
                }
                // The header update runs once per database, after the detail loop has finished for
                // every drug.
                if (!string.IsNullOrEmpty(updatePlanOrderSqlStr))
                {
                    sqlcmdstrOderForUpdate = JsonProcess.replaceStr(sqlcmdstrOderForUpdate, jOrder, null, "采购计划 汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlcmdstrOderForUpdate, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        // 增加代码来查出回滚的原因
                        debugLog.displayLog("更新采购计划汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        debugLog.displayLog("异常语句为：" + sqlcmdstrOderForUpdate, "");
                        throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrOderForUpdate);
                    }
                    sqlcmdstrOderForUpdate = updatePlanOrderSqlStr;
                }
                // resultForInt is still 0 when the header-insert template is empty, so that
                // database adds nothing.
                resultInt += resultForInt;
            }

            return resultInt;
        }

        /// <summary>
        /// 是否插入采购入库单
        /// </summary>
        /// <param name="jOrder"></param>
        /// <param name="isOrdTmpCheck"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override Boolean IsEnterOrdTmp(JObject jOrder, Boolean isOrdTmpCheck, Log debugLog)
        {
            // Purchase-record gate: the caller's flag plus any of the four record templates; there
            // are no total-item templates in this stage.
            return isOrdTmpCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail.Equals("")
    || !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail.Equals(""));
        }
        /// <summary>
        /// No preparation is done; record templates see only what jOrder already holds.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog) { }

        /// <summary>
        /// 将订单插入到采购记录表
        /// </summary>
        /// <param name="sqlConn">数据库连接</param>
        /// <param name="sqlCmd">数据库执行语句</param>
        /// <param name="jOrder">订单数据</param>
        /// <returns></returns>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Same per-database flow as the plan write, but without total-item statements. The
            // steps are header insert, then insert and update per drug, then header update. Only
            // header-insert counts are summed.
            int resultInt = 0;
            foreach (string curdbname in Global.getBDDbName())
            {
                // 取到对应BD数据库
                string targetDbName = curdbname.ToUpper().Replace("POS", "BD");
                // 这里是 idx 多个数据库 的关系
                string insertOrdTmpOrderSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder.Replace("$dbname$", targetDbName);
                // All four record templates get the BD name; the same POS-to-BD mapping as the
                // plan stage applies.
                string insertOrdTmpItemSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail.Replace("$dbname$", targetDbName);
                string updateOrdTmpOrderSqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder.Replace("$dbname$", targetDbName);
                string updateOrdTmpItemSqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail.Replace("$dbname$", targetDbName);
                string sqlcmdstrOder = insertOrdTmpOrderSqlStr;
                string sqlcmdstrDetail = insertOrdTmpItemSqlStr;
                string sqlcmdstrOderForUpdate = updateOrdTmpOrderSqlStr;
                string sqlcmdstrDetailForUpdate = updateOrdTmpItemSqlStr;
                int orderId = (int)jOrder["orderId"];
                int resultForInt = 0;
                // 处理 汇总表
                if (!string.IsNullOrEmpty(insertOrdTmpOrderSqlStr))
                {
                    sqlcmdstrOder = JsonProcess.replaceStr(sqlcmdstrOder, jOrder, null, "采购记录 汇总插入");
                    try
                    {
                        resultForInt = SqlProcessor.ExecuteCommd(sqlcmdstrOder, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        // 增加代码来查出回滚的原因
                        debugLog.displayLog("插入采购记录汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        // Unlike the plan write, failures here log the order and drug but not the
                        // statement. The filled SQL is still included in the exception message.
                        throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrOder);
                    }
                    sqlcmdstrOder = insertOrdTmpOrderSqlStr;
                }

                // Each drug's insert runs before its update, and the working copies are reset
                // after each execution so the next drug starts from clean templates.
                foreach (JObject jData in jOrder["details"])
                {
                    string drugCode = jData["drugCode"].ToString();
                    // 如果没有详情Sql 则说明不需要
                    if (!string.IsNullOrEmpty(insertOrdTmpItemSqlStr))
                    {
                        sqlcmdstrDetail = JsonProcess.replaceStr(sqlcmdstrDetail, jOrder, jData, "采购记录 明细插入");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlcmdstrDetail, sqlCmd);
                        }
                        catch (Exception ex)
                        {
                            // 增加代码来查出回滚的原因
                            debugLog.displayLog("插入采购记录明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrDetail);
                        }
                        sqlcmdstrDetail = insertOrdTmpItemSqlStr;
                    }
                    if (!string.IsNullOrEmpty(updateOrdTmpItemSqlStr))
                    {
                        // The update is filled from the same order and detail as the insert just
                        // executed for this drug.
                        sqlcmdstrDetailForUpdate = JsonProcess.replaceStr(sqlcmdstrDetailForUpdate, jOrder, jData, "采购记录 明细更新");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlcmdstrDetailForUpdate, sqlCmd);
                        }
                        catch (Exception ex)
                        {
                            // 增加代码来查出回滚的原因
                            debugLog.displayLog("更新采购记录明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrDetailForUpdate);
                        }
                        sqlcmdstrDetailForUpdate = updateOrdTmpItemSqlStr;
                    }
                }
                // The header update runs after all drugs for this database; a failure leaves the
                // earlier inserts on sqlCmd as they are.
                if (!string.IsNullOrEmpty(updateOrdTmpOrderSqlStr))
                {
                    sqlcmdstrOderForUpdate = JsonProcess.replaceStr(sqlcmdstrOderForUpdate, jOrder, null, "采购记录 汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlcmdstrOderForUpdate, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        // 增加代码来查出回滚的原因
                        debugLog.displayLog("更新采购记录汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrOderForUpdate);
                    }
                    sqlcmdstrOderForUpdate = updateOrdTmpOrderSqlStr;
                }

                resultInt += resultForInt;
            }
            return resultInt;

        }


        /// <summary>
        /// 是否插入验收单
        /// </summary>
        /// <param name="jOrder"></param>
        /// <param name="isTransCheck"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override Boolean IsEnterPchTrans(JObject jOrder, Boolean isTransCheck, Log debugLog)
        {
            // Receiving gate: the caller's flag plus any of the four receiving templates.
            return isTransCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.Equals("")
    || !SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.Equals(""));
        }

        /// <summary>
        /// Empty in this variant, so no receiving number is added to jOrder before the write.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog) { }
        /// <summary>
        /// 将订单插入到收货表
        /// </summary>
        /// <param name="sqlConn">数据库连接</param>
        /// <param name="sqlCmd">数据库执行语句</param>
        /// <param name="jOrder">订单数据</param>
        /// <returns></returns>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Boolean isRejectedCheck, Log debugLog)
        {
            // Same header, per-drug and header-update flow as the purchase-record write, using the
            // receiving templates and replaceStr tags.
            int resultInt = 0;
            foreach (string curdbname in Global.getBDDbName())
            {
                // 取到对应BD数据库
                string targetDbName = curdbname.ToUpper().Replace("POS", "BD");
                // 这里是 idx 多个数据库 的关系
                string insertPchTransOrderSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.Replace("$dbname$", targetDbName);
                // The receiving templates get the BD name mapped from the current POS name.
                string insertPchTransItemSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.Replace("$dbname$", targetDbName);
                string updatePchTransOrderSqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.Replace("$dbname$", targetDbName);
                string updatePchTransItemSqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.Replace("$dbname$", targetDbName);
                string sqlcmdstrOder = insertPchTransOrderSqlStr;
                string sqlcmdstrDetail = insertPchTransItemSqlStr;
                string sqlcmdstrOderForUpdate = updatePchTransOrderSqlStr;
                string sqlcmdstrDetailForUpdate = updatePchTransItemSqlStr;
                int orderId = (int)jOrder["orderId"];
                int resultForInt = 0;
                // 处理 汇总表
                if (!string.IsNullOrEmpty(insertPchTransOrderSqlStr))
                {
                    sqlcmdstrOder = JsonProcess.replaceStr(sqlcmdstrOder, jOrder, null, "收货管理 汇总插入");
                    try
                    {
                        resultForInt = SqlProcessor.ExecuteCommd(sqlcmdstrOder, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        // 增加代码来查出回滚的原因
                        debugLog.displayLog("插入收货汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrOder);
                    }
                    sqlcmdstrOder = insertPchTransOrderSqlStr;
                }

                // A failure in any drug stops the loop; later drugs and databases are not written,
                // and the exception includes the filled SQL.
                foreach (JObject jData in jOrder["details"])
                {
                    string drugCode = jData["drugCode"].ToString();
                    // 如果没有详情Sql 则说明不需要
                    if (!string.IsNullOrEmpty(insertPchTransItemSqlStr))
                    {
                        sqlcmdstrDetail = JsonProcess.replaceStr(sqlcmdstrDetail, jOrder, jData, "收货管理 明细插入");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlcmdstrDetail, sqlCmd);
                        }
                        catch (Exception ex)
                        {
                            // 增加代码来查出回滚的原因
                            debugLog.displayLog("插入收货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrDetail);
                        }
                        sqlcmdstrDetail = insertPchTransItemSqlStr;
                    }
                    if (!string.IsNullOrEmpty(updatePchTransItemSqlStr))
                    {
                        sqlcmdstrDetailForUpdate = JsonProcess.replaceStr(sqlcmdstrDetailForUpdate, jOrder, jData, "收货管理 明细更新");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlcmdstrDetailForUpdate, sqlCmd);
                        }
                        catch (Exception ex)
                        {
                            // 增加代码来查出回滚的原因
                            debugLog.displayLog("更新收货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrDetailForUpdate);
                        }
                        sqlcmdstrDetailForUpdate = updatePchTransItemSqlStr;
                    }
                }
                if (!string.IsNullOrEmpty(updatePchTransOrderSqlStr))
                {
                    sqlcmdstrOderForUpdate = JsonProcess.replaceStr(sqlcmdstrOderForUpdate, jOrder, null, "收货管理 汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlcmdstrOderForUpdate, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        // 增加代码来查出回滚的原因
                        debugLog.displayLog("更新收货汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrOderForUpdate);
                    }
                    sqlcmdstrOderForUpdate = updatePchTransOrderSqlStr;
                }



                resultInt += resultForInt;
            }
            return resultInt;
        }

        /// <summary>
        /// 是否插入退厂单
        /// </summary>
        /// <param name="jOrder"></param>
        /// <param name="isRejectedCheck"></param>
        /// <param name="isCheck"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override Boolean IsEnterPchRejected(JObject jOrder, Boolean isRejectedCheck, Boolean isCheck, Log debugLog)
        {
            // Both flags must be true (isRejectedCheck != false is the same as isRejectedCheck
            // being true), and at least one rejected-order template must be set.
            return isCheck && isRejectedCheck != false && (!SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
    || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""));
        }
        /// <summary>
        /// No preparation is done for the rejected-order stage.
        /// </summary>
        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog) { }

        /// <summary>
        /// 将订单插入到验收表
        /// </summary>
        /// <param name="sqlConn">数据库连接</param>
        /// <param name="sqlCmd">数据库执行语句</param>
        /// <param name="jOrder">订单数据</param>
        /// <returns></returns>
        public override int proOrderInsertForPchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Uses the PchRejected templates with the same per-database flow. The replaceStr tags
            // and log messages use acceptance wording, but the SQL comes only from the
            // rejected-order settings.
            int resultInt = 0;
            foreach (string curdbname in Global.getBDDbName())
            {
                // 取到对应BD数据库
                string targetDbName = curdbname.ToUpper().Replace("POS", "BD");
                // 这里是 idx 多个数据库 的关系
                string insertPchRejectedOrderSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Replace("$dbname$", targetDbName);
                // Detail and update templates are mapped to the same BD name as the header
                // template.
                string insertPchRejectedItemSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Replace("$dbname$", targetDbName);
                string updatePchRejectedOrderSqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Replace("$dbname$", targetDbName);
                string updatePchRejectedItemSqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Replace("$dbname$", targetDbName);
                string sqlcmdstrOder = insertPchRejectedOrderSqlStr;
                string sqlcmdstrDetail = insertPchRejectedItemSqlStr;
                string sqlcmdstrOderForUpdate = updatePchRejectedOrderSqlStr;
                string sqlcmdstrDetailForUpdate = updatePchRejectedItemSqlStr;
                int orderId = (int)jOrder["orderId"];
                int resultForInt = 0;
                // 处理 汇总表
                if (!string.IsNullOrEmpty(insertPchRejectedOrderSqlStr))
                {
                    sqlcmdstrOder = JsonProcess.replaceStr(sqlcmdstrOder, jOrder, null, "验收管理 汇总插入");
                    try
                    {
                        resultForInt = SqlProcessor.ExecuteCommd(sqlcmdstrOder, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        // 增加代码来查出回滚的原因
                        debugLog.displayLog("插入验收汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        throw new Exception("插入验收汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrOder);
                    }
                    sqlcmdstrOder = insertPchRejectedOrderSqlStr;
                }

                // Per drug: insert, then update, each with a fresh copy of the template.
                foreach (JObject jData in jOrder["details"])
                {
                    string drugCode = jData["drugCode"].ToString();

                    // 如果没有详情Sql 则说明不需要
                    if (!string.IsNullOrEmpty(insertPchRejectedItemSqlStr))
                    {
                        sqlcmdstrDetail = JsonProcess.replaceStr(sqlcmdstrDetail, jOrder, jData, "验收管理 明细插入");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlcmdstrDetail, sqlCmd);
                        }
                        catch (Exception ex)
                        {
                            // 增加代码来查出回滚的原因
                            debugLog.displayLog("插入验收明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("插入验收明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrDetail);
                        }
                        sqlcmdstrDetail = insertPchRejectedItemSqlStr;
                    }
                    if (!string.IsNullOrEmpty(updatePchRejectedItemSqlStr))
                    {
                        sqlcmdstrDetailForUpdate = JsonProcess.replaceStr(sqlcmdstrDetailForUpdate, jOrder, jData, "验收管理 明细更新");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlcmdstrDetailForUpdate, sqlCmd);
                        }
                        catch (Exception ex)
                        {
                            // 增加代码来查出回滚的原因
                            debugLog.displayLog("更新验收明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("更新验收明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrDetailForUpdate);
                        }
                        sqlcmdstrDetailForUpdate = updatePchRejectedItemSqlStr;
                    }
                }
                // The rejected-order header update follows all drug statements for this database.
                if (!string.IsNullOrEmpty(updatePchRejectedOrderSqlStr))
                {
                    sqlcmdstrOderForUpdate = JsonProcess.replaceStr(sqlcmdstrOderForUpdate, jOrder, null, "验收管理 汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlcmdstrOderForUpdate, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        // 增加代码来查出回滚的原因
                        debugLog.displayLog("更新验收汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        throw new Exception("更新验收汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlcmdstrOderForUpdate);
                    }
                    sqlcmdstrOderForUpdate = updatePchRejectedOrderSqlStr;
                }

                resultInt += resultForInt;
            }
            return resultInt;
        }


        /// <summary>
        /// 获取官方的数据库名称
        /// </summary>
        /// <returns></returns>
        public override string getOfficialDbName()
        {
            // 创建链接对象
            SqlConnection SqlCon = new SqlConnection(String.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            // 获取状态信息
            ConnectionState SqlResult = SqlCon.State;
            // 初始化一个Sql语句.
            String SqlGetDatabaseName = @"select name from master..sysdatabases where status>=0 and name like '%BD%' order by name";
            // Lists databases on the local server whose names contain BD, sorted by name. Two rows
            // give "first,second", for example BD_A and BD_B give "BD_A,BD_B". Exactly one row
            // gives that name. Three or more rows give only the first name.
            String strResult = "";
            // 若连接是关闭状态则进行操作.如果不是的话直接返回错误信息即可.
            if (SqlResult == ConnectionState.Closed)
            {
                // 实例化获取对象
                try
                {
                    // 进行连接.
                    SqlCon.Open();
                    // 初始化结果集合.
                    ArrayList dataArry = new ArrayList();
                    // 查询数据库名称
                    DataTable dtOrderGoods = new DataTable();
                    // 初始化SqlDataAdapter对象.
                    SqlDataAdapter sdapFormRetailOrderGoods = new SqlDataAdapter(SqlGetDatabaseName, SqlCon);
                    // 操作数据库.
                    lock (sdapFormRetailOrderGoods)
                    {
                        sdapFormRetailOrderGoods.Fill(dtOrderGoods);
                    }
                    // 遍历DT数据表集合内的数据.
                    foreach (DataRow aData in dtOrderGoods.Rows)
                    {
                        dataArry.Add(aData["name"]);
                    }
                    // 返回数据库结果集.
                    if (dataArry.Count == 2)
                    {
                        strResult = dataArry[0].ToString() + "," + dataArry[1].ToString();
                    }
                    else
                    {
                        // With zero rows this index throws, so the catch below turns an empty
                        // result into an empty string.
                        strResult = dataArry[0].ToString();
                    }
                    return strResult;
                }

                catch (Exception ex)
                {
                    // 如果执行出现问题则返回空.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getBDOfficialDbName");
                    // Any failure, including a failed Open or no matching database, is reported
                    // through uploadStoreErrorLog and returned as an empty string. The finally
                    // block still closes the connection.
                    return "";
                }
                finally
                {
                    // 关闭数据库链接
                    SqlCon.Close();
                }
            }
            // Reached only when the connection created above is not in the Closed state; the
            // caller then gets null instead of an empty string.
            return null;
        }
        public override JObject getDefaultDBParam()
        {
            // Connection defaults for the local server: host "." plus fixed user and pw entries.
            JObject dd = new JObject();
            dd["host"] = ".";
            dd["user"] = "sa";
            dd["pw"] = "";
            return dd;
        }

        /// <summary>
        /// Returns the configured new-drug-code SQL exactly as stored.
        /// </summary>
        protected override String GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        ///  创建首营药品信息之前
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool BeforeCreateDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            // Always permits creation; this variant makes no change to the request before the
            // existence check.
            return true;
        }

        /// <summary>
        /// 检查首营是否存在
        /// </summary>
        /// <param name="msgId">消息编号</param>
        /// <param name="requstObj">请求中的订单内容</param>
        /// <param name="debugLog">首营的日志</param>
        /// <returns>如果可以创建返回true 否则返回false</returns>
        public override bool CheckDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            // Starts as true (creation allowed) and becomes false when the lookup finds a row or
            // throws. A query error therefore blocks creation instead of letting it go ahead
            // unchecked.
            bool result = true;
            JObject drugCreateData = ((JObject)requstObj["data"]);
            Dictionary<String, Object> paramsDic = new Dictionary<string, object>();
            paramsDic["drugCode"] = "";
            paramsDic["drugCode"] = drugCreateData["barCode"];
            drugCreateData["drugCode"].ToString();
            // 如果编码不为空着采用编码 
            if (!drugCreateData["drugCode"].ToString().Equals(""))
            {
                paramsDic["drugCode"] = drugCreateData["drugCode"];
            }
            // 声明到外部 为了断开连接使用
            System.Data.IDbConnection sqlConn = null;
            System.Data.IDbCommand sqlCmd = null;
            // The lookup runs on its own connection from SqlProcessor, separate from any order
            // command, and that connection is closed before returning.
            String checkSqlStr = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
            // 获取连接 执行
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            try
            {
                // Placeholders are filled from the request's data object. Any returned row counts
                // as an existing drug, whatever its contents.
                checkSqlStr = JsonProcess.replaceStr(checkSqlStr, drugCreateData, null, "药品编码查询");
                sqlCmd.CommandText = checkSqlStr;
                IDataReader dr = sqlCmd.ExecuteReader();
                if (dr.Read())
                {
                    result = false;
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                result = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex.Message, "");
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message, "proCreatDrugInfo");
            }
            // Reached on both the success and error paths. sqlConn is null only if
            // getSqlConForOrderSync left it unassigned.
            if (sqlConn != null)
                sqlConn.Close();
            return result;
        }


        /// <summary>
        /// 创建首营药品信息
        /// </summary>
        /// <param name="msgId">消息编号</param>
        /// <param name="requstObj">请求中的订单内容</param>
        /// <param name="debugLog">首营的日志</param>
        /// <returns>返回处理结果</returns>
        public override bool proCreatDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            // Creates the drug record with one configured statement in its own transaction on a
            // fresh connection. No affected rows means false with a commit. An exception means
            // rollback, logging, and a rethrow.
            bool result = false;
            debugLog.displayLog("开始创建药品首营", "");
            JObject drugCreateData = ((JObject)requstObj["data"]);
            String createSqlStr = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;
            System.Data.IDbConnection sqlConn = null;
            System.Data.IDbCommand sqlCmd = null;

            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            // BeginTransaction is called right after getSqlConForOrderSync, so the connection must
            // already be open. Binding the transaction to sqlCmd makes the create statement part
            // of it.
            System.Data.IDbTransaction sqlTansaction = sqlConn.BeginTransaction();
            sqlCmd.Transaction = sqlTansaction;
            try
            {
                createSqlStr = JsonProcess.replaceStr(createSqlStr, drugCreateData, null, "药品首营资料创建");
                debugLog.displayLog("新建首营执行sql: " + createSqlStr, "");

                // 创建订单
                int rowCount = 0;
                try
                {
                    // The inner catch only logs the request data and passes the same exception on
                    // to the outer handler, which rolls back.
                    rowCount = SqlProcessor.ExecuteCommd(createSqlStr, sqlCmd);
                }
                catch (Exception subEx)
                {
                    // 增加代码来查出回滚的原因
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + drugCreateData.ToString(), "");
                    throw subEx;
                }

                // Zero or fewer rows means the statement ran but created nothing. result stays
                // false, yet the transaction below is still committed.
                if (rowCount <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + drugCreateData.ToString(), "");
                }
                else
                {
                    debugLog.displayLog("新建首营创建成功", "");
                    result = true;
                }
                sqlTansaction.Commit();
            }
            catch (Exception ex)
            {
                // 打印回滚原因.
                Console.WriteLine("Commit Exception Type: {0}", ex.GetType());
                Console.WriteLine("  Message: {0}", ex.Message);

                debugLog.displayLog(ex.Message, "");
                // The cause is written to the console, the local log and uploadStoreErrorLog
                // before the rollback is attempted.
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + ex.Message, "proCreatDrugInfo");
                try
                {
                    // A rollback failure is logged and swallowed, so the exception thrown
                    // afterwards always reflects the original error.
                    sqlTansaction.Rollback();
                }
                catch (Exception subEx)
                {
                    Console.WriteLine("Rollback Exception Type: {0}", subEx.GetType());
                    Console.WriteLine("  Message: {0}", subEx.Message);

                    debugLog.displayLog(subEx.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + subEx.Message, "proCreatDrugInfo");
                }
                result = false;
                // Only the message is kept; the original exception type and stack trace are not
                // carried into the new exception.
                throw new Exception(ex.Message);
            }
            finally
            {
                // The finally block closes the connection on every path, including the rethrow.
                if (sqlConn != null)
                    sqlConn.Close();
            }
            if (sqlConn != null)
                sqlConn.Close();
            return result;
        }



    }
}
