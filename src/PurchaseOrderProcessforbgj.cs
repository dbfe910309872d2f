/*
 * Obtains a purchase number before the purchase record is written. A configured SQL, filled from
 * the order, returns the number, and the order keeps it as invid for the later record statements.
 * The class also turns a blank new-drug-code setting into an empty string and names the table and
 * time column to use. It supplies local-server connection defaults as well.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforbgj : PurchaseOrderProcessBase
    {
        // 需要自己取订单

        /// <summary>
        /// 插入采购记录前取采购单号
        /// </summary>
        /// <param name="sqlConn">数据库连接</param>
        /// <param name="sqlCmd">数据库执行语句</param>
        /// <param name="jOrder">订单数据</param>
        /// <param name="debugLog"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // 需要取出订单号放到 orderData 中 然后再插入数据库
            // 取到采购单号
            try
            {
                String sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                // A null or empty result is rejected. The throw below is caught by this method's
                // own catch, so every failure surfaces as one exception whose message starts with
                // the lookup error text.
                String result = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(result))
                {
                    debugLog.displayLog("取到采购订单No为:" + result, "");
                    jOrder["invid"] = result;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }
        }
        protected override String GetSqlforNewDrugCode()
        {
            String tmpResult = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // A null, empty or whitespace-only setting all become an empty string, so the result
            // is never null.
            if (string.IsNullOrWhiteSpace(tmpResult))
            {
                tmpResult = "";
            }
            return tmpResult;
        }

        protected override JObject getUsingTable()
        {
            JObject jObject = new JObject();
            jObject["UsingTableName"] =  "inventory";
            // The column name is already in SQL Server bracket quoting, so it can be placed into a
            // statement as is.
            jObject["TimeColumnName"] = "[inv_today]";
            return jObject;
        }

        public override JObject getDefaultDBParam()
        {
            JObject dd = new JObject();
            dd["host"] = ".";
            dd["user"] = "sa";
            dd["pw"] = "";
            return dd;
        }
    }


}
