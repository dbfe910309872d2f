/*
 * Writes purchase documents to the database by filling configured SQL templates from a JSON order
 * and running them on one shared command, for three flows: purchase sheet with auto-acceptance,
 * purchase plan, and stock-in record. Each Before hook first fetches a code with a configured
 * query and stores it in the order under its own key, so the matching insert method can substitute
 * it into its templates. Every insert method keeps the same order: one summary insert, then each
 * detail row's inserts and updates, then one summary update. A step whose template is empty is
 * skipped, and the first failing statement is logged and rethrown, which stops the remaining
 * steps.
 */
namespace StoreManager.PurchaseOrderProcess
{
    internal class PurchaseOrderProcessforqjf : PurchaseOrderProcessBase
    {
        //获取最大药品编码的值
        protected override string GetSqlforNewDrugCode() { return SysConfigRequest.Instance.SqlStrForNewDrugCode; }
        /// <summary>
        /// Runs the query held in the SqlStrForUpdatePchOrdTmpOrder setting on dbc, logs the string
        /// it yields and returns it. The three Before hooks all call this, so they run the same
        /// query and differ only in the key they store the result under.
        /// </summary>
        public string GetOrderCode(System.Data.IDbCommand dbc, Log debuglog)
        {
            //自写sql
            string sqlm = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string maxSaleCode = GetResultStrinFormSQL(sqlm, dbc);
            debuglog.displayLog(maxSaleCode, "");
            return maxSaleCode;
        }

         //业务前对数据的处理
        public override void BeforePchSht(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            // jOrder is changed in place, so proOrderInsertForPchSht can substitute orderCode_1
            // into its templates only if the caller runs this hook first.
            jOrder["orderCode_1"] = GetOrderCode(sqlCmd,debugLog);
        }
        //进货自动验收
        public override int proOrderInsertForPchSht(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            // All six templates are read from configuration on every call. The steps run in this
            // order, each only when its template is non-empty: summary insert, then per row the
            // detail insert, other-item insert, detail update and other-item update, then the
            // summary update.
            string sqlStrForInsertPchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlStrForInsertPchShtDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlStrForInsertPchShtOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;

            string sqlStrForUpdatePchShtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sqlStrForUpdatePchShtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string sqlStrForUpdatePchShtOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // These are working copies: each is overwritten with its filled-in SQL and reset to
            // the raw template after it runs.
            string sqlstrT = sqlStrForInsertPchShtOrder;
            string sqlstrT2 = sqlStrForInsertPchShtDetail;
            string sqlstrT3 = sqlStrForInsertPchShtOtherItem;

            string sqlstrTU = sqlStrForUpdatePchShtOrder;
            string sqlstrTU2 = sqlStrForUpdatePchShtDetail;
            string sqlstrTU3 = sqlStrForUpdatePchShtOtherItem;

            // Only the summary and detail inserts write to result2, and each detail insert
            // overwrites it. With two rows the method returns the second row's detail-insert
            // result. With no rows or no detail template it returns the summary-insert result, and
            // 0 when neither runs.
            int result2 = 0;
            // This is read before any SQL runs, so an order without a usable integer orderId fails
            // with a conversion exception before anything is written. The value only appears in
            // log and error messages.
            int orderId = (int)jOrder["orderId"];
            if (!string.IsNullOrEmpty(sqlStrForInsertPchShtOrder))
            {
                // Summary statements are filled from the order alone (the row argument is null);
                // the last argument is the text naming this step.
                sqlstrT = JsonProcess.replaceStr(sqlstrT, jOrder, null, "进货管理 汇总插入");
                try
                {
                    result2 = SqlProcessor.ExecuteCommd(sqlstrT, sqlCmd);
                }
                catch (System.Exception ex)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    // The new exception carries the database message and the filled-in SQL.
                    // Statements already run on sqlCmd are not undone here, and every later step
                    // is skipped.
                    throw new System.Exception("插入进货汇总表时出现异常 具体是："
                                + ex.Message + "当前执行的sql是：" + sqlstrT);
                }
                // Restoring the template keeps the working copy and the setting in step, matching
                // the per-row steps below.
                sqlstrT = sqlStrForInsertPchShtOrder;
            }
            // Each element of details must be a JObject with a drugCode. A missing details list, a
            // missing drugCode or a non-object element throws before that row's SQL runs. DrugCode
            // is only used to locate failures in the log.
            foreach (Newtonsoft.Json.Linq.JObject subjsonrow in jOrder["details"])
            {
                //得到主键值
                string DrugCode = subjsonrow["drugCode"].ToString();


                if (!string.IsNullOrEmpty(sqlStrForInsertPchShtDetail))
                {
                    // Detail templates are filled from both the order and the current row, so one
                    // statement runs per row; three rows mean three detail inserts.
                    sqlstrT2 = JsonProcess.replaceStr(sqlstrT2, jOrder, subjsonrow, "进货管理 明细插入");
                    try
                    {
                        result2 = SqlProcessor.ExecuteCommd(sqlstrT2, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                        + DrugCode + "处", "[异常]");
                        throw new System.Exception("插入进货明细表时出现异常 具体是："
                                            + ex.Message + "当前执行的sql是：" + sqlstrT2);

                    }
                    // Without this reset the second row would start from the first row's
                    // already-substituted SQL and repeat the first row's values.
                    sqlstrT2 = sqlStrForInsertPchShtDetail;
                }

                if (!string.IsNullOrEmpty(sqlStrForInsertPchShtOtherItem))
                {
                    sqlstrT3 = JsonProcess.replaceStr(sqlstrT3, jOrder, subjsonrow, "进货管理 其它明细插入");
                    try
                    {
                        // The other-item insert and both updates discard their results, so they
                        // never change the returned value.
                        SqlProcessor.ExecuteCommd(sqlstrT3, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                        + DrugCode + "处", "[异常]");
                        throw new System.Exception("插入进货其它明细表时出现异常 具体是："
                                            + ex.Message + "当前执行的sql是：" + sqlstrT3);

                    }
                    sqlstrT3 = sqlStrForInsertPchShtOtherItem;
                }

                // The row's updates run after both of its inserts and before the next row's
                // inserts.
                if (!string.IsNullOrEmpty(sqlStrForUpdatePchShtDetail))
                {
                    sqlstrTU2 = JsonProcess.replaceStr(sqlstrTU2, jOrder, subjsonrow, "进货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlstrTU2, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                        + DrugCode + "处", "[异常]");
                        throw new System.Exception("更新进货明细表时出现异常 具体是："
                                            + ex.Message + "当前执行的sql是：" + sqlstrTU2);

                    }
                    sqlstrTU2 = sqlStrForUpdatePchShtDetail;
                }

                if (!string.IsNullOrEmpty(sqlStrForUpdatePchShtOtherItem))
                {
                    sqlstrTU3 = JsonProcess.replaceStr(sqlstrTU3, jOrder, subjsonrow, "进货管理 其它明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlstrTU3, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                        + DrugCode + "处", "[异常]");
                        throw new System.Exception("更新进货其它明细表时出现异常 具体是："
                                            + ex.Message + "当前执行的sql是：" + sqlstrTU3);
                    }
                    sqlstrTU3 = sqlStrForUpdatePchShtOtherItem;
                }
            }
            // The summary update runs once, after every detail row has been written.
            if (!string.IsNullOrEmpty(sqlStrForUpdatePchShtOrder))
            {
                sqlstrTU = JsonProcess.replaceStr(sqlstrTU, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = sqlstrTU;
                try
                {
                    SqlProcessor.ExecuteCommd(sqlstrTU, sqlCmd);
                }
                catch (System.Exception ex)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new System.Exception("更新进货汇总表时出现异常 具体是："
                                + ex.Message + "当前执行的sql是：" + sqlstrTU);
                }
                sqlstrTU = sqlStrForUpdatePchShtOrder;
            }
            return result2;


        }


        
        //业务前对数据的处理
        public override void BeforePchPlan(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            // Same lookup as the other hooks, stored under orderCode_2 for the purchase-plan
            // templates.
            jOrder["orderCode_2"] = GetOrderCode(sqlCmd, debugLog);
        }
        //进货计划
        public override int proOrderInsertForPchPlan(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            // Same shape as proOrderInsertForPchSht, with a total-item step in place of the
            // other-item step. On each failure it also logs the filled-in SQL before throwing.
            // result2 again ends as the last detail insert's result, or the summary insert's when
            // no detail insert runs.
            string sqlStrForInsertPchPlanOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            string sqlStrForInsertPchPlanDetail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string sqlStrForInsertPchPlanTotalItem = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;

            string sqlStrForUpdatePchPlanOrder = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            string sqlStrForUpdatePchPlanDetail = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            string sqlStrForUpdatePchPlanTotalItem = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;

            string sqlstrT = sqlStrForInsertPchPlanOrder;
            string sqlstrT2 = sqlStrForInsertPchPlanDetail;
            string sqlstrT3 = sqlStrForInsertPchPlanTotalItem;

            string sqlstrTU = sqlStrForUpdatePchPlanOrder;
            string sqlstrTU2 = sqlStrForUpdatePchPlanDetail;
            string sqlstrTU3 = sqlStrForUpdatePchPlanTotalItem;

            // Read before any SQL, so a bad orderId aborts the plan before the summary insert.
            int orderId = (int)jOrder["orderId"];
            int result2 = 0;
            if (!string.IsNullOrEmpty(sqlStrForInsertPchPlanOrder))
            {
                sqlstrT = JsonProcess.replaceStr(sqlstrT, jOrder, null, "采购计划 汇总插入");
                try
                {
                    result2 = SqlProcessor.ExecuteCommd(sqlstrT, sqlCmd);
                }
                catch (System.Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    debugLog.displayLog("异常语句为：" + sqlstrT, "[异常]");
                    throw new System.Exception("插入采购计划汇总表时出现异常 具体是："
                                + ex.Message + "当前执行的sql是：" + sqlstrT);
                }
                sqlstrT = sqlStrForInsertPchPlanOrder;
            }
            foreach (Newtonsoft.Json.Linq.JObject subjsonrow in jOrder["details"])
            {
                //得到主键值
                string DrugCode = subjsonrow["drugCode"].ToString();


                if (!string.IsNullOrEmpty(sqlStrForInsertPchPlanDetail))
                {
                    sqlstrT2 = JsonProcess.replaceStr(sqlstrT2, jOrder, subjsonrow, "采购计划 明细插入");
                    try
                    {
                        result2 = SqlProcessor.ExecuteCommd(sqlstrT2, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                        + DrugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sqlstrT2, "[异常]");
                        throw new System.Exception("插入采购计划明细表时出现异常 具体是："
                                            + ex.Message + "当前执行的sql是：" + sqlstrT2);

                    }
                    // Reset so the next row fills the raw template again.
                    sqlstrT2 = sqlStrForInsertPchPlanDetail;
                }

                if (!string.IsNullOrEmpty(sqlStrForInsertPchPlanTotalItem))
                {
                    sqlstrT3 = JsonProcess.replaceStr(sqlstrT3, jOrder, subjsonrow, "采购计划 明细汇总插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlstrT3, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                        + DrugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sqlstrT3, "[异常]");
                        throw new System.Exception("插入采购计划明细汇总表时出现异常 具体是："
                                            + ex.Message + "当前执行的sql是：" + sqlstrT3);

                    }
                    sqlstrT3 = sqlStrForInsertPchPlanTotalItem;
                }


                if (!string.IsNullOrEmpty(sqlStrForUpdatePchPlanDetail))
                {
                    sqlstrTU2 = JsonProcess.replaceStr(sqlstrTU2, jOrder, subjsonrow, "采购计划 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlstrTU2, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                        + DrugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sqlstrTU2, "[异常]");
                        throw new System.Exception("更新采购计划明细表时出现异常 具体是："
                                            + ex.Message + "当前执行的sql是：" + sqlstrTU2);

                    }
                    sqlstrTU2 = sqlStrForUpdatePchPlanDetail;
                }

                if (!string.IsNullOrEmpty(sqlStrForUpdatePchPlanTotalItem))
                {
                    sqlstrTU3 = JsonProcess.replaceStr(sqlstrTU3, jOrder, subjsonrow, "采购计划 明细汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlstrTU3, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                        + DrugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sqlstrTU3, "[异常]");
                        throw new System.Exception("更新采购计划明细汇总表时出现异常 具体是："
                                            + ex.Message + "当前执行的sql是：" + sqlstrTU3);
                    }
                    sqlstrTU3 = sqlStrForUpdatePchPlanTotalItem;
                }
            }
            // Runs once after all rows; its result is not kept.
            if (!string.IsNullOrEmpty(sqlStrForUpdatePchPlanOrder))
            {
                sqlstrTU = JsonProcess.replaceStr(sqlstrTU, jOrder, null, "采购计划 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sqlstrTU, sqlCmd);
                }
                catch (System.Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    debugLog.displayLog("异常语句为：" + sqlstrTU, "[异常]");
                    throw new System.Exception("更新采购计划汇总表时出现异常 具体是："
                                + ex.Message + "当前执行的sql是：" + sqlstrTU);
                }
                sqlstrTU = sqlStrForUpdatePchPlanOrder;
            }
            return result2;
        }

        //业务前对数据的处理
        public override void BeforeOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            // Same lookup again, stored under orderCode_3 for the stock-in record templates.
            jOrder["orderCode_3"] = GetOrderCode(sqlCmd, debugLog);
        }
        //进货入库
        public override int proOrderInsertForPchOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            // This is the two-level variant: a summary insert, a detail insert and update for each
            // row, then a summary update. It has no third per-row table. It returns the last
            // detail insert's result, or the summary insert's result when no detail insert runs.
            string sqlStrForInsertPchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string sqlStrForInsertPchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;

            string sqlStrForUpdatePchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string sqlStrForUpdatePchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string sqlstrT = sqlStrForInsertPchOrdTmpOrder;
            string sqlstrT2 = sqlStrForInsertPchOrdTmpDetail;


            string sqlstrTU = sqlStrForUpdatePchOrdTmpOrder;
            string sqlstrTU2 = sqlStrForUpdatePchOrdTmpDetail;


            int orderId = (int)jOrder["orderId"];
            int result2 = 0;
            if (!string.IsNullOrEmpty(sqlStrForInsertPchOrdTmpOrder))
            {
                sqlstrT = JsonProcess.replaceStr(sqlstrT, jOrder, null, "采购记录 汇总插入");
                try
                {
                    result2 = SqlProcessor.ExecuteCommd(sqlstrT, sqlCmd);
                }
                catch (System.Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new System.Exception("插入采购记录汇总表时出现异常 具体是："
                                + ex.Message + "当前执行的sql是：" + sqlstrT);
                }
                sqlstrT = sqlStrForInsertPchOrdTmpOrder;
            }
            foreach (Newtonsoft.Json.Linq.JObject subjsonrow in jOrder["details"])
            {
                //得到主键值
                string DrugCode = subjsonrow["drugCode"].ToString();


                if (!string.IsNullOrEmpty(sqlStrForInsertPchOrdTmpDetail))
                {
                    sqlstrT2 = JsonProcess.replaceStr(sqlstrT2, jOrder, subjsonrow, "采购记录 明细插入");
                    try
                    {
                        result2 = SqlProcessor.ExecuteCommd(sqlstrT2, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                        + DrugCode + "处", "[异常]");
                        throw new System.Exception("插入采购记录明细表时出现异常 具体是："
                                            + ex.Message + "当前执行的sql是：" + sqlstrT2);

                    }
                    // Reset so the next row substitutes its own values into the raw template.
                    sqlstrT2 = sqlStrForInsertPchOrdTmpDetail;
                }


                if (!string.IsNullOrEmpty(sqlStrForUpdatePchOrdTmpDetail))
                {
                    sqlstrTU2 = JsonProcess.replaceStr(sqlstrTU2, jOrder, subjsonrow, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlstrTU2, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                        + DrugCode + "处", "[异常]");
                        throw new System.Exception("更新采购记录明细表时出现异常 具体是："
                                            + ex.Message + "当前执行的sql是：" + sqlstrTU2);

                    }
                    sqlstrTU2 = sqlStrForUpdatePchOrdTmpDetail;
                }
            }
            // The summary update runs last; a failure here still leaves every earlier statement
            // executed.
            if (!string.IsNullOrEmpty(sqlStrForUpdatePchOrdTmpOrder))
            {
                sqlstrTU = JsonProcess.replaceStr(sqlstrTU, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sqlstrTU, sqlCmd);
                }
                catch (System.Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new System.Exception("更新采购记录汇总表时出现异常 具体是："
                                + ex.Message + "当前执行的sql是：" + sqlstrTU);
                }
                sqlstrTU = sqlStrForUpdatePchOrdTmpOrder;
            }
            return result2;
        }
    }
}
