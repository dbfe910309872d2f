/*
 * Writes one purchase order, held as a JObject with an orderId and a details array, into three
 * document stages: a purchase plan, a purchase record and a goods receipt. Each stage has a
 * Before* method that asks the database for a new sheet number and stores it in jOrder. It then
 * has a proOrderInsertFor* method that runs configured SQL templates against the caller's command,
 * once per order header and once per detail line. The sheet numbers reach the templates through
 * jOrder, which every insert and update passes to JsonProcess.replaceStr, so each Before* call
 * must run before its matching insert method. getOfficialDbName separately chooses a business
 * database on the local server by probing each one for an output table.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Stage hooks overridden from PurchaseOrderProcessBase; the sheet-number fields
    /// pchPlanSheetId, pchOrdTmpSheetId, pchTransSheetId and the running fetchedSheetIds text are
    /// inherited state shared across calls on one instance.
    /// </summary>
    class PurchaseOrderProcessforcygsp : PurchaseOrderProcessBase
    {
        /// <summary>
        /// The new-drug-code SQL is whatever the purchase sheet detail update statement in
        /// SysConfigRequest holds, so changing that setting changes both uses.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        /// <summary>
        /// Fetches two numbers in sequence, the QH number first and then the PLA number, and writes
        /// them to jOrder under SheetQHId and SheetJHId. Any failure or empty result throws,
        /// leaving jOrder without the later key.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Sheet numbers built from the clock have one-second resolution, so two requests
                // with the same prefix in the same second return the same text; this pause puts at
                // least a second between this call and anything that ran just before it.
                System.Threading.Thread.Sleep(1000);
                // The helper only rethrows with the message; this catch logs it and wraps it
                // again, so the caller sees a message prefixed with the stage name.
                pchPlanSheetId = getNewSheetIdByProcedureForCY("QH", sqlCmd, jOrder, debugLog);
                debugLog.displayLog("取到的缺货单单号：" + pchPlanSheetId, "");
                // fetchedSheetIds only grows on this instance, so the empty-number error messages
                // below list every number taken so far, not just this order's.
                fetchedSheetIds = fetchedSheetIds + "  取到的缺货单单号：" + pchPlanSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购缺货单号出现异常：" + ex.Message, "");
                throw new Exception("取采购缺货单号出现异常:" + ex.Message);
            }
            // An empty string means the query ran but produced nothing usable; it is checked
            // separately from exceptions so that a blank number never reaches jOrder.
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取缺货单号出现异常,缺货单单号为空," + fetchedSheetIds);
            }

            // Saved before the field is reused for the plan number on the next call, since
            // pchPlanSheetId ends up holding only the PLA number.
            jOrder["SheetQHId"] = pchPlanSheetId;

            try
            {
                // PLA maps to the 'JH' prefix in the helper, so this number differs from the QH
                // one even within the same second.
                pchPlanSheetId = getNewSheetIdByProcedureForCY("PLA", sqlCmd, jOrder, debugLog);
                debugLog.displayLog("取到的采购计划单号：" + pchPlanSheetId, "");
                fetchedSheetIds = fetchedSheetIds + "  取到的采购计划单号：" + pchPlanSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取计划单号出现异常：" + ex.Message, "");
                throw new Exception("取计划单号出现异常:" + ex.Message);
            }
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取计划单号出现异常,计划单号为空," + fetchedSheetIds);
            }

            jOrder["SheetJHId"] = pchPlanSheetId;
        }

        /// <summary>
        /// Runs up to six configured statements in a fixed order: header insert, then for each
        /// detail line the detail insert, total-item insert, detail update and total-item update,
        /// then the header update. Any statement left empty in configuration is skipped. The first
        /// exception aborts the rest and is rethrown with the failing SQL attached; nothing here
        /// rolls back statements that already ran on sqlCmd.
        /// </summary>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Templates are read once per call; the _perRecord copies below hold the substituted
            // text for one execution and are reset to the template afterwards.
            string sqlStr_PchPlanOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            string sqlStr_PchPlanDetail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string sqlStr_PchPlanTotalItem = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;
            string sqlStr_PchPlanOrder_Upd = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            string sqlStr_PchPlanDetail_Upd = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            string sqlStr_PchPlanTotalItem_Upd = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;

            string sql_PchPlanOrder_perRecord = sqlStr_PchPlanOrder;
            string sql_PchPlanDetail_perRecord = sqlStr_PchPlanDetail;
            string sql_PchPlanTotalItem_perRecord = sqlStr_PchPlanTotalItem;
            string sql_PchPlanOrder_Upd_perRecord = sqlStr_PchPlanOrder_Upd;
            string sql_PchPlanDetail_Upd_perRecord = sqlStr_PchPlanDetail_Upd;
            string sql_PchPlanTotalItem_Upd_perRecord = sqlStr_PchPlanTotalItem_Upd;

            // orderId is read only for log and error messages; the SQL gets its values through
            // replaceStr.
            int orderId = (int)jOrder["orderId"];
            // The return value is the header insert's affected-row count, overwritten with 1
            // whenever any detail insert affects a row. Example: header not configured and three
            // details each inserting 1 row gives 1; header inserting 1 row with an empty details
            // array gives 1; nothing affected gives 0.
            int result = 0;//返回结果 用来判定 是否继续 下一步

            if (!string.IsNullOrEmpty(sqlStr_PchPlanOrder))
            {//有语法 者 执行
                // The header statements pass null for the detail argument, so only order-level
                // values can be substituted into them.
                sql_PchPlanOrder_perRecord = JsonProcess.replaceStr(sql_PchPlanOrder_perRecord, jOrder, null, "采购计划 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(sql_PchPlanOrder_perRecord, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    debugLog.displayLog("异常语句为：" + sql_PchPlanOrder_perRecord, "[异常]");
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchPlanOrder_perRecord);
                }
                // Restoring the raw template matters for the per-detail statements below, where
                // the same variable is filled again on each loop pass; without the reset, later
                // passes would substitute into already-filled text.
                sql_PchPlanOrder_perRecord = sqlStr_PchPlanOrder;
            }


            // Each element must be a JObject because of the foreach cast; drugCode is taken up
            // front only so the error messages can name the failing line.
            foreach (JObject jDetail in jOrder["details"])
            {
                string drugCode = jDetail["drugCode"].ToString();
                #region 执行 采购计划明细表 插入 insert
                if (!string.IsNullOrEmpty(sqlStr_PchPlanDetail))
                {//有语法 者 执行
                    sql_PchPlanDetail_perRecord = JsonProcess.replaceStr(sql_PchPlanDetail_perRecord, jOrder, jDetail, "采购计划 明细插入");
                    try
                    {
                        // Only a positive row count sets result; a detail insert that affects zero
                        // rows leaves the header's count in place.
                        if (SqlProcessor.ExecuteCommd(sql_PchPlanDetail_perRecord, sqlCmd) > 0)
                        {
                            result = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql_PchPlanDetail_perRecord, "[异常]");
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchPlanDetail_perRecord);

                    }
                    // Reset so the next detail line starts again from the placeholder text rather
                    // than this line's values.
                    sql_PchPlanDetail_perRecord = sqlStr_PchPlanDetail;
                }
                #endregion

                #region 执行 采购计划明细汇总表 插入 insert
                // The total-item insert's row count is ignored, so it never affects the returned
                // result.
                if (!string.IsNullOrEmpty(sqlStr_PchPlanTotalItem))
                {//有语法 者 执行
                    sql_PchPlanTotalItem_perRecord = JsonProcess.replaceStr(sql_PchPlanTotalItem_perRecord, jOrder, jDetail, "采购计划 明细汇总插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql_PchPlanTotalItem_perRecord, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql_PchPlanTotalItem_perRecord, "[异常]");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchPlanTotalItem_perRecord);
                    }
                    sql_PchPlanTotalItem_perRecord = sqlStr_PchPlanTotalItem;
                }
                #endregion

                #region 执行 采购计划明细表 更新 update
                // Detail updates run after both inserts for the same line, so they can act on rows
                // just inserted for it.
                if (!string.IsNullOrEmpty(sqlStr_PchPlanDetail_Upd))
                {//有语法 者 执行
                    sql_PchPlanDetail_Upd_perRecord = JsonProcess.replaceStr(sql_PchPlanDetail_Upd_perRecord, jOrder, jDetail, "采购计划 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql_PchPlanDetail_Upd_perRecord, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql_PchPlanDetail_Upd_perRecord, "[异常]");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchPlanDetail_Upd_perRecord);

                    }
                    sql_PchPlanDetail_Upd_perRecord = sqlStr_PchPlanDetail_Upd;
                }
                #endregion

                #region 执行 采购计划明细汇总表 更新 update
                // Runs last for each line, after the detail update, and like the other updates
                // does not touch result.
                if (!string.IsNullOrEmpty(sqlStr_PchPlanTotalItem_Upd))
                {//有语法 者 执行
                    sql_PchPlanTotalItem_Upd_perRecord = JsonProcess.replaceStr(sql_PchPlanTotalItem_Upd_perRecord, jOrder, jDetail, "采购计划 明细汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql_PchPlanTotalItem_Upd_perRecord, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql_PchPlanTotalItem_Upd_perRecord, "[异常]");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchPlanTotalItem_Upd_perRecord);

                    }
                    sql_PchPlanTotalItem_Upd_perRecord = sqlStr_PchPlanTotalItem_Upd;
                }
                #endregion
            }

            #region 执行 采购计划汇总表 更新 update
            // Runs once, after every detail line has been processed, with order-level values only.
            if (!string.IsNullOrEmpty(sqlStr_PchPlanOrder_Upd))
            {//有语法 者 执行
                sql_PchPlanOrder_Upd_perRecord = JsonProcess.replaceStr(sql_PchPlanOrder_Upd_perRecord, jOrder, null, "采购计划 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sql_PchPlanOrder_Upd_perRecord, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    debugLog.displayLog("异常语句为：" + sql_PchPlanOrder_Upd_perRecord, "[异常]");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchPlanOrder_Upd_perRecord);
                }
                sql_PchPlanOrder_Upd_perRecord = sqlStr_PchPlanOrder_Upd;
            }
            #endregion
            // Callers compare this to decide whether to go on to the next stage, per the comment
            // on result.
            return result;
        }

        /// <summary>
        /// Same pattern as BeforePchPlan for the purchase record stage: one DH number, stored under
        /// SheetCGDId, with no pause before the request.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                pchOrdTmpSheetId = getNewSheetIdByProcedureForCY("DH", sqlCmd, jOrder, debugLog);
                debugLog.displayLog("取到的采购入库单号：" + pchOrdTmpSheetId, "");
                fetchedSheetIds = fetchedSheetIds + "  取到的采购入库单号：" + pchOrdTmpSheetId;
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
            // This key is how the purchase record templates below can refer to the new number.
            jOrder["SheetCGDId"] = pchOrdTmpSheetId;
        }

        /// <summary>
        /// Same sequence and result rule as proOrderInsertForPchPlan, but with four statements:
        /// header insert, per-line detail insert and detail update, then header update. Unlike the
        /// plan stage, its error logs do not print the failing SQL; it appears only in the thrown
        /// message.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlStr_PchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string sqlStr_PchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string sqlStr_PchOrdTmpOrder_Upd = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string sqlStr_PchOrdTmpDetail_Upd = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string sql_PchOrdTmpOrder_perRecord = sqlStr_PchOrdTmpOrder;
            string sql_PchOrdTmpDetail_perRecord = sqlStr_PchOrdTmpDetail;
            string sql_PchOrdTmpOrder_Upd_perRecord = sqlStr_PchOrdTmpOrder_Upd;
            string sql_PchOrdTmpDetail_Upd_perRecord = sqlStr_PchOrdTmpDetail_Upd;

            int orderId = (int)jOrder["orderId"];
            int result = 0;//返回结果 用来判定 是否继续 下一步

            // result starts from the header insert's row count, as in the plan stage.
            if (!string.IsNullOrEmpty(sqlStr_PchOrdTmpOrder))
            {//有语法 者 执行
                sql_PchOrdTmpOrder_perRecord = JsonProcess.replaceStr(sql_PchOrdTmpOrder_perRecord, jOrder, null, "采购记录 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(sql_PchOrdTmpOrder_perRecord, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchOrdTmpOrder_perRecord);
                }
                sql_PchOrdTmpOrder_perRecord = sqlStr_PchOrdTmpOrder;
            }

            // Each detail runs its insert before its update; an exception on any line stops the
            // loop and skips the header update.
            foreach (JObject jDetail in jOrder["details"])
            {
                string drugCode = jDetail["drugCode"].ToString();
                #region 执行 采购记录明细表 插入 insert
                if (!string.IsNullOrEmpty(sqlStr_PchOrdTmpDetail))
                {//有语法 者 执行
                    sql_PchOrdTmpDetail_perRecord = JsonProcess.replaceStr(sql_PchOrdTmpDetail_perRecord, jOrder, jDetail, "采购记录 明细插入");
                    try
                    {
                        // A positive count from any line's detail insert makes the return value 1.
                        if (SqlProcessor.ExecuteCommd(sql_PchOrdTmpDetail_perRecord, sqlCmd) > 0)
                        {
                            result = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchOrdTmpDetail_perRecord);

                    }
                    sql_PchOrdTmpDetail_perRecord = sqlStr_PchOrdTmpDetail;
                }
                #endregion

                #region 执行 采购记录明细表 更新 update
                if (!string.IsNullOrEmpty(sqlStr_PchOrdTmpDetail_Upd))
                {//有语法 者 执行
                    sql_PchOrdTmpDetail_Upd_perRecord = JsonProcess.replaceStr(sql_PchOrdTmpDetail_Upd_perRecord, jOrder, jDetail, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql_PchOrdTmpDetail_Upd_perRecord, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchOrdTmpDetail_Upd_perRecord);

                    }
                    sql_PchOrdTmpDetail_Upd_perRecord = sqlStr_PchOrdTmpDetail_Upd;
                }
                #endregion
            }

            #region 执行 采购记录汇总表 更新 update
            // The closing header update runs only when every line succeeded.
            if (!string.IsNullOrEmpty(sqlStr_PchOrdTmpOrder_Upd))
            {//有语法 者 执行
                sql_PchOrdTmpOrder_Upd_perRecord = JsonProcess.replaceStr(sql_PchOrdTmpOrder_Upd_perRecord, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sql_PchOrdTmpOrder_Upd_perRecord, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchOrdTmpOrder_Upd_perRecord);
                }
                sql_PchOrdTmpOrder_Upd_perRecord = sqlStr_PchOrdTmpOrder_Upd;
            }
            #endregion
            // 0 here means neither the header insert nor any detail insert reported affected rows.
            return result;
        }

        /// <summary>
        /// Takes one YS number for the receipt stage and stores it under SheetYSId; its log and
        /// error texts reuse the purchase record wording.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // YS numbers come from existing rows rather than the clock, as shown in
                // getNewSheetIdByProcedureForCY.
                pchTransSheetId = getNewSheetIdByProcedureForCY("YS", sqlCmd, jOrder, debugLog);
                debugLog.displayLog("取到的收货单号：" + pchTransSheetId, "");
                fetchedSheetIds = fetchedSheetIds + "  取到的收货单号：" + pchTransSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + fetchedSheetIds);
            }
            jOrder["SheetYSId"] = pchTransSheetId;
        }

        /// <summary>
        /// Same flow and return rule as proOrderInsertForPchOrdTmp, applied to the receipt
        /// templates; isRejectedCheck does not change anything in this body.
        /// </summary>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            string sqlStr_PchTransOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string sqlStr_PchTransDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string sqlStr_PchTransOrder_Upd = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string sqlStr_PchTransDetail_Upd = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;

            string sql_PchTransOrder_perRecord = sqlStr_PchTransOrder;
            string sql_PchTransDetail_perRecord = sqlStr_PchTransDetail;
            string sql_PchTransOrder_Upd_perRecord = sqlStr_PchTransOrder_Upd;
            string sql_PchTransDetail_Upd_perRecord = sqlStr_PchTransDetail_Upd;

            int orderId = (int)jOrder["orderId"];
            int result = 0;//返回结果 用来判定 是否继续 下一步

            // The header insert's row count seeds the return value.
            if (!string.IsNullOrEmpty(sqlStr_PchTransOrder))
            {//有语法 者 执行
                sql_PchTransOrder_perRecord = JsonProcess.replaceStr(sql_PchTransOrder_perRecord, jOrder, null, "收货管理 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(sql_PchTransOrder_perRecord, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchTransOrder_perRecord);
                }
                sql_PchTransOrder_perRecord = sqlStr_PchTransOrder;
            }

            // Each detail line gets its insert and then its update, with the template reset after
            // each.
            foreach (JObject jDetail in jOrder["details"])
            {
                string drugCode = jDetail["drugCode"].ToString();
                #region 执行 收货明细表 插入 insert
                if (!string.IsNullOrEmpty(sqlStr_PchTransDetail))
                {//有语法 者 执行
                    sql_PchTransDetail_perRecord = JsonProcess.replaceStr(sql_PchTransDetail_perRecord, jOrder, jDetail, "收货管理 明细插入");
                    try
                    {
                        // As in the other stages, one successful detail insert is enough to return
                        // 1.
                        if (SqlProcessor.ExecuteCommd(sql_PchTransDetail_perRecord, sqlCmd) > 0)
                        {
                            result = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchTransDetail_perRecord);
                    }
                    sql_PchTransDetail_perRecord = sqlStr_PchTransDetail;
                }
                #endregion

                #region 执行 收货明细表 更新 update
                if (!string.IsNullOrEmpty(sqlStr_PchTransDetail_Upd))
                {//有语法 者 执行
                    sql_PchTransDetail_Upd_perRecord = JsonProcess.replaceStr(sql_PchTransDetail_Upd_perRecord, jOrder, jDetail, "收货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql_PchTransDetail_Upd_perRecord, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchTransDetail_Upd_perRecord);
                    }
                    sql_PchTransDetail_Upd_perRecord = sqlStr_PchTransDetail_Upd;
                }
                #endregion
            }

            #region 执行 收货汇总表 更新 update
            // The header update runs after the loop and only when no line threw.
            if (!string.IsNullOrEmpty(sqlStr_PchTransOrder_Upd))
            {//有语法 者 执行
                sql_PchTransOrder_Upd_perRecord = JsonProcess.replaceStr(sql_PchTransOrder_Upd_perRecord, jOrder, null, "收货管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sql_PchTransOrder_Upd_perRecord, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sql_PchTransOrder_Upd_perRecord);

                }
                sql_PchTransOrder_Upd_perRecord = sqlStr_PchTransOrder_Upd;
            }
            #endregion
            // Returned count follows the same rule as the other two insert methods.
            return result;
        }
        
        /// <summary>
        /// Chooses a fixed SELECT by type and returns GetResultStrinFormSQL's text from running it
        /// on dbc. Failures are logged, then rethrown with the message and the original exception
        /// as inner exception. Any type other than the four listed leaves sqlStr empty.
        /// </summary>
        private string getNewSheetIdByProcedureForCY(string type, IDbCommand dbc, JObject jObj, Log debugLog)
        {
            string sqlStr = "";
            try
            {
                // QH, PLA and DH build a prefix plus the server clock: CONVERT style 20 gives
                // 'yyyy-mm-dd hh:mi:ss', and removing '-', ':' and ' ' leaves 14 digits, so PLA
                // gives 'JH' followed by yyyymmddhhmiss and DH gives 'D' plus the same. YS gives
                // 'R', then the single clinic_no from dept, then the highest in_bill_code suffix
                // from character 6 on plus one, padded to 8 digits. For example, a largest suffix
                // of 123 becomes 124, and RIGHT of '0000000124' gives '00000124'. MAX compares the
                // suffixes as text before the +1 converts to a number.
                if (type == "QH")
                    sqlStr = @"SELECT 'QH'+REPLACE(REPLACE(REPLACE(CONVERT(varchar(100),GETDATE(),20),'-',''),':',''),' ','')";
                else if (type == "PLA")
                    sqlStr = @"SELECT 'JH'+REPLACE(REPLACE(REPLACE(CONVERT(varchar(100),GETDATE(),20),'-',''),':',''),' ','')";
                else if (type == "DH")
                    sqlStr = @"SELECT 'D'+REPLACE(REPLACE(REPLACE(CONVERT(varchar(100),GETDATE(),20),'-',''),':',''),' ','')";
                else if (type == "YS")
                    sqlStr = @"select 'R'+(SELECT DISTINCT clinic_no FROM dept)+RIGHT('0000000'+CONVERT(VARCHAR,MAX(substring(in_bill_code,6,len(in_bill_code)-1))+1 ),8)from inputrecord WHERE in_bill_code LIKE 'R%'";
                 
                // Whatever text comes back is logged and returned unchanged; emptiness is checked
                // by the Before* callers, not here.
                string resultStr = GetResultStrinFormSQL(sqlStr, dbc);
                debugLog.displayLog(resultStr, "");
                return resultStr;
            }
            catch (Exception ex)
            {
                debugLog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Searches the local server for the database holding a user table named output and returns
        /// its name, or "" on any error. Candidates are narrowed in steps: a single database with
        /// today's output rows wins, then a single database whose name lacks "lx", and otherwise
        /// the one with the most output rows.
        /// </summary>
        public override string getOfficialDbName()
        {
            //获取正式 数据库名称
            SqlConnection strconn;     //Sql数据库连接对象            
            // Uses a fresh connection to the master database on the local default instance,
            // separate from the caller's connection and closed in finally.
            strconn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string DBName = "";
            // A SqlConnection that has just been constructed reports Closed, so the search always
            // runs.
            if (strconn.State == ConnectionState.Closed)
            {
                try
                {
                    strconn.Open();
                    ArrayList alDatebases = new ArrayList();    //数据库集
                    ArrayList alShuju = new ArrayList();        //二次过滤数据库集
                    ArrayList alShuju2 = new ArrayList(); //初始化数据集
                    DataTable dt = new DataTable();
                    // Lists every database name on the server; later queries name each database
                    // explicitly, so the connection itself stays on master.
                    SqlDataAdapter da = new SqlDataAdapter("select name from master..sysdatabases where status>=0", strconn);
                    lock (da)
                    {
                        da.Fill(dt);//控制版的数据库名称 
                    }
                    foreach (DataRow dr in dt.Rows)
                    {
                        alDatebases.Add(dr["name"]);
                    }
                    //遍历数据库，判断数据库里如果有这张表 就添加到集合中
                    foreach (string option in alDatebases)
                    {
                        // Skips a fixed list of system and sample database names; every other
                        // database is probed.
                        if (option != "master" && option != "model" && option != "msdb" && option != "Northwind" && option != "pubs" && option != "tempdb" )
                        {
                            // Counts user tables named output in that database; doubling ']' keeps
                            // a name containing ']' valid inside the bracketed identifier.
                            string sqlstr = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='output'", option.Replace("]", "]]"));
                            DataTable dtall = new DataTable();
                            SqlDataAdapter qlda = new SqlDataAdapter(sqlstr, strconn);
                            lock (da)
                            {
                                qlda.Fill(dtall);
                            }
                            foreach (DataRow ro in dtall.Rows)
                            {
                                // Only a count of exactly 1 makes the database a candidate.
                                if (ro[0].ToString().Equals("1"))
                                {
                                    alShuju.Add(option);
                                }
                            }

                        }
                    }
                    
                    //判断集合中是否经过过滤
                    if (alShuju.Count > 1)
                    {
                        //判断库的时间   循环出当前时间的库
                        foreach (string option in alShuju)
                        {
                            // Runs only when more than one candidate has an output table: counts
                            // output rows whose OPER_DTIME falls on today's server date, since
                            // datediff by day is 0 only for same-day values.
                            string sqlstr = string.Format("select COUNT(*) from [{0}]..output  where datediff(day,OPER_DTIME,getdate())=0", option.Replace("]", "]]"));
                            DataTable dtall = new DataTable();
                            SqlDataAdapter qlda = new SqlDataAdapter(sqlstr, strconn);
                            lock (da)
                            {
                                qlda.Fill(dtall);
                            }
                            foreach (DataRow ro in dtall.Rows)
                            {
                                if (Int32.Parse(ro[0] == null ? "0" : ro[0].ToString()) > 0)
                                {
                                    alShuju2.Add(option);
                                }
                            }
                        }

                        // Exactly one database with today's rows wins outright; zero or several
                        // fall through to the next filters.
                        if (alShuju2.Count == 1)
                        {
                            DBName = alShuju2[0].ToString();
                        }
                        else
                        {
                            // Drops candidates whose name contains "lx"; i is stepped back after
                            // each removal so the element shifted into slot i is still checked.
                            for (int i = 0; i < alShuju.Count; i++)
                            {
                                if (alShuju[i].ToString().Contains("lx"))
                                {
                                    alShuju.RemoveAt(i);
                                    i--;
                                }
                            }

                            // One remaining name is returned directly.
                            if (alShuju.Count == 1)
                            {
                                DBName = alShuju[0].ToString();
                            }
                            else
                            {
                                // Count keeps the largest row total seen and k its index; both
                                // start at 0, so if every table is empty, or no names remain, the
                                // choice falls on index 0.
                                int Count = 0;
                                int k = 0;
                                for (int i = 0; i < alShuju.Count; i++)
                                {
                                    string a = alShuju[i].ToString();

                                    string sqlstr = string.Format("select COUNT(*) from [{0}]..output", a.Replace("]", "]]"));
                                    DataTable dtall = new DataTable();
                                    SqlDataAdapter qlda = new SqlDataAdapter(sqlstr, strconn);
                                    lock (da)
                                    {
                                        qlda.Fill(dtall);
                                    }
                                    // COUNT(*) returns exactly one row, so row 0, column 0 always
                                    // holds the total.
                                    int count = Int32.Parse(dtall.Rows[0][0] == null ? "0" : dtall.Rows[0][0].ToString());
                                    // Strict greater-than keeps the earliest database on ties, for
                                    // example totals 50, 80, 80 choose index 1.
                                    if (count > Count)
                                    {
                                        Count = count;
                                        k = i;
                                    }
                                }

                                // If the "lx" filter removed every candidate, index 0 does not
                                // exist and this throws, which the catch turns into "".
                                DBName = alShuju[k].ToString();
                            }
                        }
                    }
                    else
                    {
                        // Reached with zero or one candidate; with zero, the index throws and the
                        // method returns "" through the catch.
                        DBName = alShuju[0].ToString();
                    }


                    return DBName;
                }
                catch (Exception ex)
                {
                    // Errors are reported through SqlProcessor.uploadStoreErrorLog instead of
                    // being thrown, so callers must treat "" as "no database found".
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    // Runs after both the return and the catch, so the master connection is closed
                    // on every path.
                    strconn.Close();          //关闭Sql服务器连接                  
                }
            }
            else
            {
                return "";
            }
        }
    }
}
