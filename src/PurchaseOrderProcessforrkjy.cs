/*
 * Handles a stock-in and receiving flow. Two Before hooks each fill a configured query from the
 * order, run it, and store the returned number in the order under the keys jOrder and jrOrder,
 * throwing if the result is empty. The stock-in and receiving insert methods then write a summary
 * row, inserts and updates for each detail row, and a summary update, all from configured
 * templates. The receiving method runs statements itself through sqlCmd and splits a template
 * containing semicolons into separate statements. Two lookup overrides fix the table and time
 * column used for drug codes and supply a default new-drug-code query.
 */
namespace StoreManager.PurchaseOrderProcess
{
    //入库交易专用PurchaseOrderProcess
    internal class PurchaseOrderProcessforrkjy : PurchaseOrderProcessBase
    {
        //业务前对数据的处理
        public override void BeforeOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            try
            {
                // In this class the SqlStrForUpdatePchShtDetail setting serves as a lookup: it is
                // filled with order fields and its single string result is taken as the new
                // number.
                string sqlm = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string poid = GetResultStrinFormSQL(sqlm, sqlCmd);
                if (!string.IsNullOrEmpty(poid))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + poid, "");
                    // The number is stored under the key jOrder inside the order object itself,
                    // where later templates filled from this order can read it.
                    jOrder["jOrder"] = poid;
                }
                else
                {
                    // An empty or null result counts as failure. The catch below rewraps this
                    // exception, so the final message holds both texts.
                    throw new System.Exception("取到采购订单No为空");
                }
            }
            catch (System.Exception ex)
            {
                // Every failure, including one from substitution or from the query, surfaces as
                // this single exception. The assignment is the last step, so the order stays
                // unchanged. Nothing is logged here.
                throw new System.Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }
        //入库统表针对入库交易单独建立
        public override int proOrderInsertForPchOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            // Runs the same steps as the stock-in method in PurchaseOrderProcessforqjf, but
            // returns flag_j instead of result2, and the detail update also writes result2.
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
            // flag_j first takes the summary-insert result. Then, before each row's detail insert,
            // it takes whatever result2 held at that point. Trace with one row: the summary insert
            // gives 1, so flag_j is 1; the row's insert and update change only result2, and the
            // method returns 1. With two rows, flag_j ends as the first row's last result.
            int flag_j = 0;
            if (!string.IsNullOrEmpty(sqlStrForInsertPchOrdTmpOrder))
            {
                sqlstrT = JsonProcess.replaceStr(sqlstrT, jOrder, null, "采购记录 汇总插入");
                try
                {
                    result2 = SqlProcessor.ExecuteCommd(sqlstrT, sqlCmd);
                    flag_j = result2;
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
                    // The copy is taken before the insert runs, so it holds the previous step's
                    // result, not this row's.
                    flag_j = result2;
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
                    sqlstrT2 = sqlStrForInsertPchOrdTmpDetail;
                }


                if (!string.IsNullOrEmpty(sqlStrForUpdatePchOrdTmpDetail))
                {
                    sqlstrTU2 = JsonProcess.replaceStr(sqlstrTU2, jOrder, subjsonrow, "采购记录 明细更新");
                    try
                    {
                        result2 = SqlProcessor.ExecuteCommd(sqlstrTU2, sqlCmd);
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
            if (!string.IsNullOrEmpty(sqlStrForUpdatePchOrdTmpOrder))
            {
                sqlstrTU = JsonProcess.replaceStr(sqlstrTU, jOrder, null, "采购记录 汇总更新");
                try
                {
                    // result2 is overwritten here, but only flag_j is returned.
                    result2 = SqlProcessor.ExecuteCommd(sqlstrTU, sqlCmd);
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
            return flag_j;
        }
        //业务前对数据的处理 入库交易采用JR单号
        public override void BeforePchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            try
            {
                // Here the SqlStrForUpdatePchShtOtherItem setting serves as the lookup query. It
                // is filled from the order, and a non-empty result is stored under jrOrder.
                string sqlm = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string poid = GetResultStrinFormSQL(sqlm, sqlCmd);
                if (!string.IsNullOrEmpty(poid))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + poid, "");
                    jOrder["jrOrder"] = poid;
                }
                else
                {
                    // An empty or null result throws, and the catch below rewraps it together with
                    // any other failure.
                    throw new System.Exception("取到的采购记录新单号");
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("取到的采购记录新单号,错误为: " + ex.Message.ToString());
            }
        }
        public override int proOrderInsertForPchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, Newtonsoft.Json.Linq.JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            // Unlike the other insert methods, this one runs SQL directly with
            // sqlCmd.ExecuteNonQuery. Any filled template containing ';' is run as separate
            // statements, one after another, on the same command.
            string sqlStrForInsertPchTransOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string sqlStrForInsertPchTransDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;

            string sqlStrForUpdatePchTransOrder = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string sqlStrForUpdatePchTransDetail = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;

            string sqlstrT = sqlStrForInsertPchTransOrder;
            string sqlstrT2 = sqlStrForInsertPchTransDetail;

            string sqlstrTU = sqlStrForUpdatePchTransOrder;
            string sqlstrTU2 = sqlStrForUpdatePchTransDetail;

            int result2 = 0;
            int orderId = (int)jOrder["orderId"];
            // resflag is the return value. It is set from the summary insert and then overwritten
            // by each detail insert. The update results go to result2 and are not returned.
            int resflag = 0;
            if (!string.IsNullOrEmpty(sqlStrForInsertPchTransOrder))
            {
                sqlstrT = JsonProcess.replaceStr(sqlstrT, jOrder, null, "收货管理 汇总插入");
                sqlCmd.CommandText = sqlstrT;
                try
                {
                    if (sqlstrT.Contains(";"))
                    {
                        // RemoveEmptyEntries drops the empty piece after a trailing semicolon, so
                        // "A;B;" runs A and then B. result2 is reset to 0 before each piece, so
                        // only the last statement's row count is kept.
                        string[] sqlstrs = sqlstrT.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                        result2 = 0;
                        for (int i = 0; i < sqlstrs.Length; i++)
                        {
                            sqlCmd.CommandText = sqlstrs[i];
                            result2 = 0;
                            try
                            {
                                result2 = sqlCmd.ExecuteNonQuery();
                            }
                            catch (System.Exception ex)
                            {
                                debugLog.displayLog("插入收货汇总表 异常信息是：" + ex.Message, "");
                                // Logs the database message, then rethrows to the outer catch. The
                                // outer catch logs the order id and wraps the error together with
                                // the whole unsplit SQL text.
                                throw ex;
                            }
                        }
                    }
                    else
                    {
                        result2 = sqlCmd.ExecuteNonQuery();
                    }
                    // With "A;B", where A affects 1 row and B affects 0 rows, resflag becomes 0,
                    // which is B's count.
                    resflag = result2;
                }
                catch (System.Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                    throw new System.Exception("插入收货汇总表时出现异常 具体是："
                                + ex.Message + "当前执行的sql是：" + sqlstrT);
                }
                sqlstrT = sqlStrForInsertPchTransOrder;
            }
            foreach (Newtonsoft.Json.Linq.JObject subjsonrow in jOrder["details"])
            {
                //得到主键值
                string DrugCode = subjsonrow["drugCode"].ToString();


                if (!string.IsNullOrEmpty(sqlStrForInsertPchTransDetail))
                {
                    sqlstrT2 = JsonProcess.replaceStr(sqlstrT2, jOrder, subjsonrow, "收货管理 明细插入");
                    sqlCmd.CommandText = sqlstrT2;
                    try
                    {
                        if (sqlstrT2.Contains(";"))
                        {
                            string[] sqlstrs = sqlstrT2.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                            // Each detail insert replaces resflag. With two rows each inserting 1
                            // row, the method returns 1 from the second row. If details is empty,
                            // the summary count stays.
                            resflag = 0;
                            for (int i = 0; i < sqlstrs.Length; i++)
                            {
                                sqlCmd.CommandText = sqlstrs[i];
                                resflag = 0;
                                try
                                {
                                    resflag = sqlCmd.ExecuteNonQuery();
                                }
                                catch (System.Exception ex)
                                {
                                    debugLog.displayLog("插入收货明细表 异常信息是：" + ex.Message, "");
                                    throw ex;
                                }
                            }
                        }
                        else
                        {
                            resflag = sqlCmd.ExecuteNonQuery();
                        }

                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                       + DrugCode + "处", "");
                        throw new System.Exception("插入收货明细表时出现异常 具体是："
                                           + ex.Message + "当前执行的sql是：" + sqlstrT2);
                    }
                    // Reset so the next row's substitution starts from the raw template.
                    sqlstrT2 = sqlStrForInsertPchTransDetail;
                }


                if (!string.IsNullOrEmpty(sqlStrForUpdatePchTransDetail))
                {
                    sqlstrTU2 = JsonProcess.replaceStr(sqlstrTU2, jOrder, subjsonrow, "收货管理 明细更新");
                    sqlCmd.CommandText = sqlstrTU2;
                    try
                    {
                        if (sqlstrTU2.Contains(";"))
                        {
                            string[] sqlstrs = sqlstrTU2.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                            result2 = 0;
                            for (int i = 0; i < sqlstrs.Length; i++)
                            {
                                sqlCmd.CommandText = sqlstrs[i];
                                result2 = 0;
                                try
                                {
                                    result2 = sqlCmd.ExecuteNonQuery();
                                }
                                catch (System.Exception ex)
                                {
                                    debugLog.displayLog("更新收货明细表 异常信息是：" + ex.Message, "");
                                    throw ex;
                                }
                            }
                        }
                        else
                        {
                            result2 = sqlCmd.ExecuteNonQuery();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码="
                                        + DrugCode + "处", "");
                        throw new System.Exception("更新收货明细表时出现异常 具体是："
                                            + ex.Message + "当前执行的sql是：" + sqlstrTU2);
                    }
                    sqlstrTU2 = sqlStrForUpdatePchTransDetail;
                }
            }
            // Runs once after all rows. Its count lands in result2 and does not change the
            // returned resflag.
            if (!string.IsNullOrEmpty(sqlStrForUpdatePchTransOrder))
            {
                sqlstrTU = JsonProcess.replaceStr(sqlstrTU, jOrder, null, "收货管理 汇总更新");
                sqlCmd.CommandText = sqlstrTU;
                try
                {
                    if (sqlstrTU.Contains(";"))
                    {
                        string[] sqlstrs = sqlstrTU.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                        result2 = 0;
                        for (int i = 0; i < sqlstrs.Length; i++)
                        {
                            sqlCmd.CommandText = sqlstrs[i];
                            result2 = 0;
                            try
                            {
                                result2 = sqlCmd.ExecuteNonQuery();
                            }
                            catch (System.Exception ex)
                            {
                                debugLog.displayLog("更新收货汇总表 异常信息是：" + ex.Message, "");
                                throw ex;
                            }
                        }
                    }
                    else
                    {
                        result2 = sqlCmd.ExecuteNonQuery();
                    }
                }
                catch (System.Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                    throw new System.Exception("更新收货汇总表时出现异常 具体是："
                                + ex.Message + "当前执行的sql是：" + sqlstrTU);
                }
                sqlstrTU = sqlStrForUpdatePchTransOrder;
            }

            return resflag;
        }
        //交易获取药品编码用交易使用的表
        protected override Newtonsoft.Json.Linq.JObject getUsingTable()
        {
            // Returns fixed values in a new JObject: sell_yp_hj under UsingTableName and p1 under
            // TimeColumnName.
            Newtonsoft.Json.Linq.JObject JoTmp = new Newtonsoft.Json.Linq.JObject();
            JoTmp["UsingTableName"] = "sell_yp_hj";
            JoTmp["TimeColumnName"] = "p1";
            return JoTmp;
        }

        //获取最大药品编码的值
        protected override string GetSqlforNewDrugCode()
        {
            // The configured query is used whenever it has any non-space text.
            string sql_tmp = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sql_tmp))
            {
                // The default returns one more than the largest p9 in product; with a maximum p9
                // of 1050 it yields 1051. On an empty product table max yields NULL, and in SQL
                // NULL+1 is also NULL.
                sql_tmp = "select max(p9)+1 from product";
            }
            return sql_tmp;
        }
    }
}
