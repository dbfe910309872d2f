/*
 * Store-specific hooks that take every SQL statement from configuration. Three pre-step hooks each
 * fill a configured query from the order with JsonProcess.replaceStr and store the single value it
 * returns in the order as a new plan, record or receiving number. Three writer methods then apply
 * an order on the caller's command in a fixed sequence: header insert, per-detail statements, then
 * header update. Any step whose configured statement is empty is skipped. Each template is filled
 * from a fresh copy for every use, and the first failing statement stops the sequence with an
 * exception that carries its SQL text.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.OleDb;
using StoreManager;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhyaoshi : PurchaseOrderProcessBase
    {

        /// <summary>
        /// Fills the SqlStrForUpdatePchShtDetail setting with order values and stores the single
        /// returned value under the "jOrder" key. A null or empty result throws.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            string sqlpara;
            string result ;
            try
            {
                sqlpara = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail,
                    jOrder, null, "获取采购计划NO");
                result = GetResultStrinFormSQL(sqlpara, sqlCmd);
                if (!string.IsNullOrEmpty(result))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + result, "");
                    jOrder["jOrder"] = result;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: "+ex.Message.ToString());
            }
        }

        /// <summary>
        /// Same pattern with the SqlStrForUpdatePchShtOtherItem setting; the value is stored under
        /// "pOrder".
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            string sqlpara;
            string result;
            try
            {
                sqlpara = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem,
                    jOrder, null, "获取采购计划NO");
                result = GetResultStrinFormSQL(sqlpara, sqlCmd);
                if (!string.IsNullOrEmpty(result))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + result, "");
                    jOrder["pOrder"] = result;
                }
                else
                {
                    throw new Exception("取到的采购记录新单号");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取到的采购记录新单号,错误为: "+ex.Message.ToString());
            }
        }

        /// <summary>
        /// Same pattern with the SqlStrForInsertPchShtOtherItem setting; the value is stored under
        /// "transSheetId".
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            string sqlpara;
            string result;
            try
            {
                sqlpara = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem,
                    jOrder, null, "获取采购计划NO");
                result = GetResultStrinFormSQL(sqlpara, sqlCmd);
                if (!string.IsNullOrEmpty(result))
                {
                    debugLog.displayLog("取到的收货管理新单号:" + result, "");
                    jOrder["transSheetId"] = result;
                }
                else
                {
                    throw new Exception("取到的收货管理新单号");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取到的收货管理新单号,错误为: "+ex.Message.ToString());
            }
        }

        protected override JObject getUsingTable()
        {
            // Names the sales table and its date column for this schema.
            JObject usingTable = new JObject();
            usingTable["UsingTableName"] = "sale";
            usingTable["TimeColumnName"] = "rq";
            return usingTable;
        }

        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // The fallback next code ignores rows whose shflag is '2'.
                return "select max(ypdm)+1 from ypdmk where shflag!='2'";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

        /// <summary>
        /// Writes a purchase plan from six optional settings: header insert, then for each detail a
        /// detail insert, detail-total insert, detail update and detail-total update, then header
        /// update. The return value is the row count of the last header insert, detail insert or
        /// header update that ran, since the other three steps never assign res. It is 0 if none of
        /// those ran.
        /// </summary>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string rawOrderSqlPchPlanH = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            string rawOrderSqlPchPlanD = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string rawOrderSqlPchPlanDTotal = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;
            string rawOrderSqlPchPlanHT = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            string rawOrderSqlPchPlanDT = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            string rawOrderSqlPchPlanDTotalT = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;

            string orderSqlPchPlanH = rawOrderSqlPchPlanH;
            string orderSqlPchPlanD = rawOrderSqlPchPlanD;
            string orderSqlPchPlanDTotal = rawOrderSqlPchPlanDTotal;
            string orderSqlPchPlanHT = rawOrderSqlPchPlanHT;
            string orderSqlPchPlanDT=rawOrderSqlPchPlanDT;
            string orderSqlPchPlanDTotalT=rawOrderSqlPchPlanDTotalT;

            // jOrder must hold an integer orderId. It appears only in log and error text, but a
            // missing or non-integer value makes the cast throw before any SQL runs.
            int orderId = (int)jOrder["orderId"];

            int res=0;

            // 替换insert语句的参数 pch_order表
            if (!string.IsNullOrEmpty(rawOrderSqlPchPlanH))
            {
                // Header statements are filled from the order alone, with no detail object.
                orderSqlPchPlanH = JsonProcess.replaceStr(orderSqlPchPlanH, jOrder, null, "采购计划 汇总插入");
                try
                {
                    res = SqlProcessor.ExecuteCommd(orderSqlPchPlanH, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    debugLog.displayLog("异常语句为：" + orderSqlPchPlanH, "[异常]");
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchPlanH);
                }
                // The reset matters little for the header, which runs once, but it keeps the same
                // shape as the detail steps.
                orderSqlPchPlanH = rawOrderSqlPchPlanH;//恢复初始的sql语句
            }

            //循环执行详单sql
            foreach (JObject jOrderDetail in jOrder["details"])
            {
                string drugCode = jOrderDetail["drugCode"].ToString();

                // 替换insert语句的参数
                // 采购计划单明细
                if (!string.IsNullOrEmpty(rawOrderSqlPchPlanD))
                {
                    // Each detail is filled from the reset template. Without the reset after
                    // execution, the second detail would get the first detail's already-filled
                    // statement, which has no placeholders left to replace.
                    orderSqlPchPlanD = JsonProcess.replaceStr(orderSqlPchPlanD, jOrder, jOrderDetail, "采购计划 明细插入");
                    try
                    {
                        res = SqlProcessor.ExecuteCommd(orderSqlPchPlanD, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + orderSqlPchPlanD, "[异常]");
                        // Statements already executed for earlier steps or details are not undone
                        // by this method. The thrown message includes the filled SQL for
                        // diagnosis.
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchPlanD);
                    }
                    orderSqlPchPlanD = rawOrderSqlPchPlanD;//恢复初始的sql语句
                }


                //替换insert语句的参数
                // 采购计划汇总单明细表
                if (!string.IsNullOrEmpty(rawOrderSqlPchPlanDTotal))
                {
                    orderSqlPchPlanDTotal = JsonProcess.replaceStr(orderSqlPchPlanDTotal, jOrder, jOrderDetail, "采购计划 明细汇总插入");
                    try
                    {
                        // The count is discarded, so this step never affects the returned value.
                        SqlProcessor.ExecuteCommd(orderSqlPchPlanDTotal, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + orderSqlPchPlanDTotal, "[异常]");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchPlanDTotal);
                    }
                    orderSqlPchPlanDTotal = rawOrderSqlPchPlanDTotal;//恢复初始的sql语句
                }

                // 采购计划单明细	
                // 替换insert语句的参数
                if (!string.IsNullOrEmpty(rawOrderSqlPchPlanDT))
                {
                    // Within one detail the order is fixed: detail insert, total insert, detail
                    // update, then total update.
                    orderSqlPchPlanDT = JsonProcess.replaceStr(orderSqlPchPlanDT, jOrder, jOrderDetail, "采购计划 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(orderSqlPchPlanDT, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + orderSqlPchPlanDT, "[异常]");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchPlanDT);
                    }
                    orderSqlPchPlanDT = rawOrderSqlPchPlanDT;//恢复初始的sql语句
                }

                // 采购计划单汇总表	
                //替换insert语句的参数
                if (!string.IsNullOrEmpty(rawOrderSqlPchPlanDTotalT))
                {
                    // Like the total insert, this step leaves res unchanged.
                    orderSqlPchPlanDTotalT = JsonProcess.replaceStr(orderSqlPchPlanDTotalT, jOrder, jOrderDetail, "采购计划 明细汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(orderSqlPchPlanDTotalT, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + orderSqlPchPlanDTotalT, "[异常]");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchPlanDTotalT);

                    }
                    orderSqlPchPlanDTotalT = rawOrderSqlPchPlanDTotalT;//恢复初始的sql语句
                }

            }

            // 采购计划单汇总表	
            // 替换insert语句的参数
            if (!string.IsNullOrEmpty(rawOrderSqlPchPlanHT))
            {
                // The header update runs once, after every detail statement has been executed.
                orderSqlPchPlanHT = JsonProcess.replaceStr(orderSqlPchPlanHT, jOrder, null, "采购计划 汇总更新");
                try
                {
                    res = SqlProcessor.ExecuteCommd(orderSqlPchPlanHT, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    debugLog.displayLog("异常语句为：" + orderSqlPchPlanHT, "[异常]");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchPlanHT);
                }
                orderSqlPchPlanHT = rawOrderSqlPchPlanHT;//恢复初始的sql语句
            }
            // Example: with the header insert and header update configured and two details, res
            // ends as the header update's count. With only detail inserts configured, it is the
            // count from the last detail.
            return res;

        }

        /// <summary>
        /// Writes an order record from four optional settings: header insert, then for each detail
        /// an insert followed by an update, then header update. Every step assigns res, so the last
        /// step that ran gives the returned count, or 0 when none ran.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string rawOrderSqlPchOrdTmpH = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string rawOrderSqlPchOrdTmpD = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string rawOrderSqlPchOrdTmpHT = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string rawOrderSqlPchOrdTmpDT = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string orderSqlPchOrdTmpH = rawOrderSqlPchOrdTmpH;
            string orderSqlPchOrdTmpD = rawOrderSqlPchOrdTmpD;
            string orderSqlPchOrdTmpHT = rawOrderSqlPchOrdTmpHT;
            string orderSqlPchOrdTmpDT = rawOrderSqlPchOrdTmpDT;

            // Same rule as the plan writer: an integer orderId must be present, or the cast throws
            // first.
            int orderId = (int)jOrder["orderId"];
            int res = 0;

            // 替换insert语句的参数 pch_order表
            if (!string.IsNullOrEmpty(rawOrderSqlPchOrdTmpH))
            {
                orderSqlPchOrdTmpH = JsonProcess.replaceStr(orderSqlPchOrdTmpH, jOrder, null, "采购记录 汇总插入");
                try
                {
                    res = SqlProcessor.ExecuteCommd(orderSqlPchOrdTmpH, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    // Unlike the plan writer, failures here log only the order and drug code. The
                    // SQL text appears only in the thrown message.
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchOrdTmpH);
                }
                orderSqlPchOrdTmpH = rawOrderSqlPchOrdTmpH;//恢复初始的sql语句
            }

            //循环执行详单sql
            foreach (JObject jOrderDetail in jOrder["details"])
            {
                string drugCode = jOrderDetail["drugCode"].ToString();

                // 替换insert语句的参数
                // 采购记录单明细
                if (!string.IsNullOrEmpty(rawOrderSqlPchOrdTmpD))
                {
                    // Filled from the reset template for the same reason as in the plan writer:
                    // each detail needs its own unfilled placeholders.
                    orderSqlPchOrdTmpD = JsonProcess.replaceStr(orderSqlPchOrdTmpD, jOrder, jOrderDetail, "采购记录 明细插入");
                    try
                    {
                        res = SqlProcessor.ExecuteCommd(orderSqlPchOrdTmpD, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchOrdTmpD);
                    }
                    orderSqlPchOrdTmpD = rawOrderSqlPchOrdTmpD;//恢复初始的sql语句
                }

                // 采购记录单明细	
                // 替换insert语句的参数
                if (!string.IsNullOrEmpty(rawOrderSqlPchOrdTmpDT))
                {
                    // Runs after this detail's insert and before the next detail's insert.
                    orderSqlPchOrdTmpDT = JsonProcess.replaceStr(orderSqlPchOrdTmpDT, jOrder, jOrderDetail, "采购记录 明细更新");
                    try
                    {
                        res = SqlProcessor.ExecuteCommd(orderSqlPchOrdTmpDT, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchOrdTmpDT);
                    }
                    orderSqlPchOrdTmpDT = rawOrderSqlPchOrdTmpDT;//恢复初始的sql语句
                }

            }

            // 采购记录单汇总表	
            // 替换insert语句的参数
            if (!string.IsNullOrEmpty(rawOrderSqlPchOrdTmpHT))
            {
                // Runs once, after all details, with the order alone.
                orderSqlPchOrdTmpHT = JsonProcess.replaceStr(orderSqlPchOrdTmpHT, jOrder, null, "采购记录 汇总更新");
                try
                {
                    res = SqlProcessor.ExecuteCommd(orderSqlPchOrdTmpHT, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchOrdTmpHT);
                }
                orderSqlPchOrdTmpHT = rawOrderSqlPchOrdTmpHT;//恢复初始的sql语句
            }
            return res;
        }

        /// <summary>
        /// Writes a receiving record with the same four-step sequence and the same orderId,
        /// drugCode and reset rules as the order-record writer.
        /// </summary>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            string rawOrderSqlPchTransH = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string rawOrderSqlPchTransD = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string rawOrderSqlPchTransHT = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string rawOrderSqlPchTransDT = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;

            string orderSqlPchTransH = rawOrderSqlPchTransH;
            string orderSqlPchTransD = rawOrderSqlPchTransD;
            string orderSqlPchTransHT = rawOrderSqlPchTransHT;
            string orderSqlPchTransDT = rawOrderSqlPchTransDT;

            int orderId = (int)jOrder["orderId"];

            int res = 0;
           
            // 替换insert语句的参数 pch_order表
            if (!string.IsNullOrEmpty(rawOrderSqlPchTransH))
            {
                orderSqlPchTransH = JsonProcess.replaceStr(orderSqlPchTransH, jOrder, null, "收货管理 汇总插入");
                try
                {
                    res = SqlProcessor.ExecuteCommd(orderSqlPchTransH, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchTransH);
                }
                orderSqlPchTransH = rawOrderSqlPchTransH;//恢复初始的sql语句
            }

            //循环执行详单sql
            foreach (JObject jOrderDetail in jOrder["details"])
            {
                string drugCode = jOrderDetail["drugCode"].ToString();

                // 替换insert语句的参数
                // 收货管理单明细
                if (!string.IsNullOrEmpty(rawOrderSqlPchTransD))
                {
                    // Each detail's receiving insert is filled from the raw template, then the
                    // text is restored.
                    orderSqlPchTransD = JsonProcess.replaceStr(orderSqlPchTransD, jOrder, jOrderDetail, "收货管理 明细插入");
                    try
                    {
                        res = SqlProcessor.ExecuteCommd(orderSqlPchTransD, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchTransD);
                    }
                    orderSqlPchTransD = rawOrderSqlPchTransD;//恢复初始的sql语句
                }

                // 收货管理单明细	
                // 替换insert语句的参数
                if (!string.IsNullOrEmpty(rawOrderSqlPchTransDT))
                {
                    // The detail update follows its own detail's insert inside the same loop pass.
                    orderSqlPchTransDT = JsonProcess.replaceStr(orderSqlPchTransDT, jOrder, jOrderDetail, "收货管理 明细更新");
                    try
                    {
                        res = SqlProcessor.ExecuteCommd(orderSqlPchTransDT, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchTransDT);
                    }
                    orderSqlPchTransDT = rawOrderSqlPchTransDT;//恢复初始的sql语句
                }

            }

            // 收货管理单汇总表	
            // 替换insert语句的参数
            if (!string.IsNullOrEmpty(rawOrderSqlPchTransHT))
            {
                orderSqlPchTransHT = JsonProcess.replaceStr(orderSqlPchTransHT, jOrder, null, "收货管理 汇总更新");
                try
                {
                    res = SqlProcessor.ExecuteCommd(orderSqlPchTransHT, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + orderSqlPchTransHT);
                }
                orderSqlPchTransHT = rawOrderSqlPchTransHT;//恢复初始的sql语句
            }
            // Returns the count of the last step that ran, or 0 when all four settings are empty.
            return res;
        }

        
    }
}
