/*
 * Overrides two steps of PurchaseOrderProcessBase's purchase flow. BeforeOrdTmp fetches a new plan
 * number into jOrder before the temporary purchase record is written. proOrderInsertForPchOrdTmp
 * then writes that record by filling configured SQL templates from jOrder and running them on the
 * caller's command, stopping at the first failure. The order is: header insert, then an insert and
 * an update for each detail, then a header update. Two more overrides name the sales table and its
 * time column and give a fallback SQL for new drug codes.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 采购处理类,继承采购处理基类的代码
    /// </summary>
    class PurchaseOrderProcessforsjdzg : PurchaseOrderProcessBase
    {

        /// <summary>
        /// 保存订单数据到数据库(插入采购临时表 采购订单表)之前的相关处理，主要是生成单号 根据数据库返回新单号
        /// </summary>
        /// <param name="sqlConn">数据库连接对象</param>
        /// <param name="sqlCmd">数据库操作命令对象</param>
        /// <param name="jOrder">采购单数据对象</param>
        /// <param name="debugLog">日志对象</param>
        /// <returns></returns>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {

                // The template is filled from jOrder alone, and its single result becomes the new
                // number, stored under the key jOrder.
                string sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string newSheetOrderIdVal = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(newSheetOrderIdVal))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + newSheetOrderIdVal, "");
                    jOrder["jOrder"] = newSheetOrderIdVal;
                }
                else
                {
                    // Thrown inside the try, so the empty case also reaches the caller wrapped in
                    // the outer message.
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception exc)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + exc.Message.ToString());
            }
        }

        /// <summary>
        /// 插入采购订单到数据库
        /// </summary>
        /// <param name="sqlConn">数据库连接对象</param>
        /// <param name="sqlCmd">数据库操作命令对象</param>
        /// <param name="jOrder">采购单数据对象</param>
        /// <param name="debugLog">日志对象</param>
        /// <returns></returns>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            /*
            插入采购单sql语句
          */
            string orderSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string detailSqlStr = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string orderUpdateStr = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string detailUpdateStr = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
            string replaceOrderSqlStr = orderSqlStr;
            string replaceDetailSqlStr = detailSqlStr;
            string replaceOrderUpdateStr = orderUpdateStr;
            string replaceDetailUpdateStr = detailUpdateStr;
            // orderId must be present and convertible to int, or the cast throws before any SQL
            // runs. It is used only in log and error text.
            int orderId = (int)jOrder["orderId"];
            // Ends as the row count of the last insert run, header or detail; the updates never
            // change it. It stays 0 when no insert template is configured.
            int retVal = 0;
            //插入采购主表
            if (!string.IsNullOrEmpty(orderSqlStr))
            {
                replaceOrderSqlStr = JsonProcess.replaceStr(replaceOrderSqlStr, jOrder, null, "采购记录 汇总插入");
                try
                {
                    retVal = SqlProcessor.ExecuteCommd(replaceOrderSqlStr, sqlCmd);
                }
                catch (Exception exc)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 " + "具体是：" + exc.Message + "当前执行的sql是：" + replaceOrderSqlStr);
                }
                replaceOrderSqlStr = orderSqlStr;
            }
            // details must be a JArray of objects, each with a drugCode; a missing details key
            // makes the foreach throw. For each detail the insert runs before the update.
            foreach (JObject detail in (JArray)jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                //插入或更新采购从表
                if (!string.IsNullOrEmpty(detailSqlStr))
                {
                    replaceDetailSqlStr = JsonProcess.replaceStr(replaceDetailSqlStr, jOrder, detail, "采购记录 明细插入");
                    try
                    {
                        retVal = SqlProcessor.ExecuteCommd(replaceDetailSqlStr, sqlCmd);
                    }
                    catch (Exception exc)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 " + "具体是：" + exc.Message + "当前执行的sql是：" + replaceDetailSqlStr);
                    }
                    // Restoring the raw template matters because replaceStr is fed
                    // replaceDetailSqlStr. Without this line, the next detail would start from
                    // text already filled with this detail's values.
                    replaceDetailSqlStr = detailSqlStr;
                }
                if (!string.IsNullOrEmpty(detailUpdateStr))
                {
                    replaceDetailUpdateStr = JsonProcess.replaceStr(replaceDetailUpdateStr, jOrder, detail, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(replaceDetailUpdateStr, sqlCmd);
                    }
                    catch (Exception exc)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 " + "具体是：" + exc.Message + "当前执行的sql是：" + replaceDetailUpdateStr);
                    }
                    replaceDetailUpdateStr = detailUpdateStr;
                }
            }

            // The header update runs last, after every detail has been written.
            if (!string.IsNullOrEmpty(orderUpdateStr))
            {
                replaceOrderUpdateStr = JsonProcess.replaceStr(replaceOrderUpdateStr, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(replaceOrderUpdateStr, sqlCmd);
                }
                catch (Exception exc)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 " + "具体是：" + exc.Message + "当前执行的sql是：" + replaceOrderUpdateStr);
                }
                replaceOrderUpdateStr = orderUpdateStr;
            }

            return retVal;
        }

        /// <summary>
        /// Names the sales table and its time column for the base class, under the keys
        /// UsingTableName and TimeColumnName.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return  new JObject { { "UsingTableName", "商品销售2020" }, { "TimeColumnName", "销售时间" } };
        }

        protected override string GetSqlforNewDrugCode()
        {
            var sql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // The configured SQL wins when set; otherwise the next 序号 is one more than the
            // largest. On an empty table MAX gives NULL, so the fallback then yields NULL rather
            // than 1.
            if (string.IsNullOrWhiteSpace(sql))
            {
                sql = "select max(序号)+1 from 商品材料表";
            }
            return sql;
        }
    }
}
