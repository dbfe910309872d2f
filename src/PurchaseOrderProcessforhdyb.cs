/*
 * Before an hdyb order is inserted, a configured or built-in query is filled from the order and
 * run to get the length of the incrementing suffix of accept numbers. The single result is stored
 * on the order as billLen for later templates to use. An empty result or any error is rethrown
 * with a prefixed message.
 */
using Newtonsoft.Json.Linq;
using System.Data;
using System;
using System.Data.OleDb;
namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhdyb : PurchaseOrderProcessBase
    {

        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            try
            {
                string sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                if (string.IsNullOrWhiteSpace(sqlStr))
                {
                    // The fallback takes an acceptno from u_long_accept_m and returns the length
                    // of its text from position 6 + len('001') + 1 = 10 onward, which is
                    // everything after the first 9 characters.
                    sqlStr = "select len(substring((select top 1 acceptno from u_long_accept_m),6+len('001')+1,100))";
                }

                string sqlforgetbilllen = JsonProcess.replaceStr(sqlStr, jOrder, null, "获取订单后面递增字符长度");
                string jsonStr = GetResultStrinFormSQL(sqlforgetbilllen, sqlCmd);
                if (!string.IsNullOrEmpty(jsonStr))
                {
                    debugLog.displayLog("订单后面递增字符长度为:" + jsonStr, "");
                    jOrder["billLen"] = jsonStr;

                }
                else
                {
                    throw new Exception("订单后面递增字符长度为空");
                }
            }
            catch (Exception e)
            {
                throw new Exception("订单后面递增字符长度出错,错误为: " + e.Message.ToString());
            }

        }





    }


}
