/*
 * Overrides PurchaseOrderProcessBase for first-time drug registration and purchase receiving.
 * InitDrugInfo checks the incoming request and flattens its sort list into sortId_/sortName_ keys
 * on the data object. When no drugCode was sent, it fills and runs the SQL from
 * GetSqlforNewDrugCode to create one. It reports every failure by logging locally, uploading the
 * error and returning false. BeforePchTrans tidies jOrder, and proOrderInsertForPchTrans then
 * writes the receiving header and details from configured SQL templates on the caller's command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 采购处理类,继承采购处理基类的代码
    /// </summary>
    class PurchaseOrderProcessfortssq : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            // IsNullOrEmpty here lets a whitespace-only setting through; InitDrugInfo's
            // IsNullOrWhiteSpace check then rejects it. The fallback returns 1 on an empty ypzdk
            // and MAX(ypid)+1 otherwise, for example 58 when the largest ypid is 57.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode)) {
                return "SELECT CASE WHEN COUNT(*)>0 THEN MAX(ypid)+1 ELSE 1 END  FROM  ypzdk  ";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool bInitDrugInfo = false;
            // data must be a JObject. Anything else is reported and returns false without touching
            // the request.
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                bInitDrugInfo = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "[异常]");
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return bInitDrugInfo;
            }

            // jObj is the data token inside requstObj itself, so every key set below changes the
            // caller's request object.
            JObject jObj = (JObject)requstObj["data"];
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                // Both order ids are cleared on every call, whatever the request carried.
                jObj["goInnerOrderId"] = "";
                jObj["goOrderId"] = "";
                if (jObj["sorts"] != null)
                {
                    int mm = 0;
                    // mm indexes sorts in step with the enumeration. An entry {sortListId: 1,
                    // sortId: "A01", sortName: "X"} yields sortId_1 = "A01" and sortName_1 = "X".
                    // A repeated sortListId overwrites the earlier pair.
                    foreach (var itm in (JArray)jObj["sorts"])
                    {
                        jObj["sortId_" + jObj["sorts"][mm]["sortListId"]] = jObj["sorts"][mm]["sortId"].ToString();
                        jObj["sortName_" + jObj["sorts"][mm]["sortListId"]] = jObj["sorts"][mm]["sortName"].ToString();
                        mm++;
                    }
                }
                // A sort with sortListId 1 is required: when sortName_1 is absent, the ToString
                // call throws and the catch returns false. The marker 不填 becomes an empty name.
                if (jObj["sortName_1"].ToString() == "不填")
                {
                    jObj["sortName_1"] = "";
                }
            }
            catch (Exception exc)
            {
                bInitDrugInfo = false;
                string errMsg = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", exc.Message.ToString());
                debugLog.displayLog(errMsg, "[异常]");
                SqlProcessor.uploadStoreErrorLog(errMsg, "proRemoteOrder");
                return bInitDrugInfo;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            try
            {
                string sqlStr = GetSqlforNewDrugCode();
                if (string.IsNullOrWhiteSpace(sqlStr))
                {
                    bInitDrugInfo = false;
                    var errMsg = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(errMsg, "[异常]");
                    SqlProcessor.uploadStoreErrorLog(errMsg, "proRemoteOrder");
                    return bInitDrugInfo;
                }
                
                // A drugCode sent in the request is kept; a new one is generated only when it is
                // missing or empty.
                if (jObj["drugCode"] == null || jObj["drugCode"].ToString().Equals(""))
                {
                    String newDrugCode = ""; //用于存放新生成的商品编码
                    sqlStr = JsonProcess.replaceStr(sqlStr, jObj, null, "药品首营新增首营药品编码"); //进行sql语句的参数替换
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sqlStr, "");
                    // Runs through the overload that takes only the SQL text, with no command
                    // passed in.
                    newDrugCode = GetResultStrinFormSQL(sqlStr);
                    jObj["drugCode"] = newDrugCode;
                }
                // Checked again because the query can return an empty result; an empty code fails
                // the call.
                if (jObj["drugCode"] == null || jObj["drugCode"].ToString().Equals(""))
                {
                    bInitDrugInfo = false;
                    var errMsg = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(errMsg, "");
                    SqlProcessor.uploadStoreErrorLog(errMsg, "proRemoteOrder");
                    return bInitDrugInfo;
                }
                bInitDrugInfo = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + jObj["drugCode"].ToString(), "");
            }
            catch (Exception exc)
            {
                // Any exception from filling or running the code SQL ends here and is reported
                // like the empty cases, returning false.
                bInitDrugInfo = false;
                var errMsg = string.Format("新建首营获取的商品编码出错 错误为:{0}", exc.Message.ToString());
                debugLog.displayLog(errMsg, "");
                SqlProcessor.uploadStoreErrorLog(errMsg, "proRemoteOrder");
                return bInitDrugInfo;
            }
            return bInitDrugInfo;
        }
        /// <summary>
        /// 采购入库之前的相关处理
        /// </summary>
        /// <param name="sqlConn">数据库连接对象</param>
        /// <param name="sqlCmd">数据库操作命令对象</param>
        /// <param name="jOrder">采购单数据对象</param>
        /// <param name="debugLog">日志对象</param>
        /// <returns></returns>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // wareName must be present, or this line throws. After trimming, the marker 不填 is
            // turned into an empty string.
            if (jOrder["wareName"].ToString().Trim() == "不填")
            {
                jOrder["wareName"] = "";
            }
        }

        /// <summary>
        /// 采购入库订单到数据库
        /// </summary>
        /// <param name="sqlConn">数据库连接对象</param>
        /// <param name="sqlCmd">数据库操作命令对象</param>
        /// <param name="jOrder">采购单数据对象</param>
        /// <param name="isRejectedCheck">当前是否为采购退货的采购配置检查</param>
        /// <param name="debugLog">日志对象</param>
        /// <returns></returns>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            /*
             插入采购单sql语句
           */
            string orderSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string detailSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string orderUpdateStr = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string detailUpdateStr = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
            string replaceOrderSqlStr = orderSqlStr;
            string replaceDetailSqlStr = detailSqlStr;
            string replaceOrderUpdateStr = orderUpdateStr;
            string replaceDetailUpdateStr = detailUpdateStr;
            // orderId must exist and cast to int. It only appears in log lines and exception text.
            int orderId = (int)jOrder["orderId"];
            int retVal = 0;
            // Starts as the header insert's row count and is the method's result unless the final
            // check below replaces it.
            int AffectNum = 0;
            //插入收货主表
            if (!string.IsNullOrEmpty(orderSqlStr))
            {
                replaceOrderSqlStr = JsonProcess.replaceStr(replaceOrderSqlStr, jOrder, null, "收货管理 汇总插入");
                try
                {
                    retVal = SqlProcessor.ExecuteCommd(replaceOrderSqlStr, sqlCmd);
                    AffectNum = retVal;
                }
                catch (Exception exc)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("插入收货汇总表时出现异常 " + "具体是：" + exc.Message + "当前执行的sql是：" + replaceOrderSqlStr);
                }
                replaceOrderSqlStr = orderSqlStr;
            }
            foreach (JObject detail in (JArray)jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                //插入或更新收货从表
                if (!string.IsNullOrEmpty(detailSqlStr))
                {
                    replaceDetailSqlStr = JsonProcess.replaceStr(replaceDetailSqlStr, jOrder, detail, "收货管理 明细插入");
                    try
                    {
                        retVal = SqlProcessor.ExecuteCommd(replaceDetailSqlStr, sqlCmd);
                    }
                    catch (Exception exc)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入收货明细表时出现异常 " + "具体是：" + exc.Message + "当前执行的sql是：" + replaceDetailSqlStr);
                    }
                    replaceDetailSqlStr = detailSqlStr;
                }
                if (!string.IsNullOrEmpty(detailUpdateStr))
                {
                    replaceDetailUpdateStr = JsonProcess.replaceStr(replaceDetailUpdateStr, jOrder, detail, "收货管理 明细更新");
                    try
                    {
                        // Unlike the header insert, every later statement, detail updates and the
                        // header update included, overwrites retVal, so it ends as the count of
                        // the last statement run.
                        retVal = SqlProcessor.ExecuteCommd(replaceDetailUpdateStr, sqlCmd);
                    }
                    catch (Exception exc)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新收货明细表时出现异常 " + "具体是：" + exc.Message + "当前执行的sql是：" + replaceDetailUpdateStr);
                    }
                    replaceDetailUpdateStr = detailUpdateStr;
                }
            }

            if (!string.IsNullOrEmpty(orderUpdateStr))
            {
                replaceOrderUpdateStr = JsonProcess.replaceStr(replaceOrderUpdateStr, jOrder, null, "收货管理 汇总更新");
                try
                {
                    retVal = SqlProcessor.ExecuteCommd(replaceOrderUpdateStr, sqlCmd);
                }
                catch (Exception exc)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("更新收货汇总表时出现异常 " + "具体是：" + exc.Message + "当前执行的sql是：" + replaceOrderUpdateStr);
                }
                replaceOrderUpdateStr = orderUpdateStr;
            }

            // Collapses a positive last count to 1. Header insert of 1 row with last count 0
            // returns 1, from AffectNum. No header insert template and last count 0 returns 0. A
            // header insert of 3 rows with last count 0 returns 3.
            if (retVal > 0)
            {
                AffectNum = 1;
            }
            return AffectNum;
        }

        /// <summary>
        /// Names lsb and its 销售日期 column as the sales table and time column.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return  new JObject { { "UsingTableName", "lsb" }, { "TimeColumnName", "销售日期" } };
        }
    }
}
