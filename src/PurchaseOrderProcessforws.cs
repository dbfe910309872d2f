/*
 * Generates document numbers before purchase steps, each by filling a configured SQL template from
 * jOrder and reading its single result on the caller's command. BeforePchPlan stores a new plan
 * number in jOrder under the key jOrder. BeforeOrdTmp stores a new purchase record number under
 * jrOrder. An empty result or any error is rethrown with a fixed message, so the step that follows
 * does not run.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;


namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 采购处理类,继承采购处理基类的代码
    /// </summary>
    class PurchaseOrderProcessforws : PurchaseOrderProcessBase
    {

        /// <summary>
        /// 保存采购计划之前的相关处理，主要是生成单号 根据数据库返回新单号
        /// </summary>
        /// <param name="sqlConn">数据库连接对象</param>
        /// <param name="sqlCmd">数据库操作命令对象</param>
        /// <param name="jOrder">采购单数据对象</param>
        /// <param name="debugLog">日志对象</param>
        /// <returns></returns>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {

                // The number query comes from the SqlStrForUpdatePchShtDetail setting.
                string sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string newSheetOrderIdVal = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(newSheetOrderIdVal))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + newSheetOrderIdVal, "");
                    jOrder["jOrder"] = newSheetOrderIdVal;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception exc)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + exc.Message.ToString());
            }
        }
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Same pattern as BeforePchPlan, but from the other-item template and into a
                // different key, so both numbers can sit on one order.
                string sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string newSheetOrderIdVal = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(newSheetOrderIdVal))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + newSheetOrderIdVal, "");
                    jOrder["jrOrder"] = newSheetOrderIdVal;
                }
                else
                {
                    throw new Exception("取到的采购记录新单号");
                }
            }
            catch (Exception exc)
            {
                throw new Exception("取到的采购记录新单号,错误为: " + exc.Message.ToString());
            }
        }
        protected override JObject getUsingTable()
        {
            return new JObject { { "UsingTableName", "lingshoud" }, { "TimeColumnName", "xiaoshousj" } };
        }

        protected override string GetSqlforNewDrugCode()
        {
            // The configured SQL wins when set. The fallback takes the largest id plus one; on an
            // empty shangpin MAX gives NULL, so the result is NULL rather than 1.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select max(id)+1 from shangpin";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
    }
}
