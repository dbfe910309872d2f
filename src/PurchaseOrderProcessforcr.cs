/*
 * Supplies the cr variant's hooks for the shared purchase-order flow. Before the purchase plan
 * step it runs a configured query to get a new plan number and stores it in the order. It also
 * names the table and date column to read, and gives the SQL that produces a new drug code.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforcr : PurchaseOrderProcessBase
    {
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The text configured as SqlStrForUpdatePchShtDetail serves here as the number
                // query, with fields from the order filled in before it runs.
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string jsOrder = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(jsOrder))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + jsOrder, "");
                    jOrder["jOrder"] = jsOrder;
                }
                else throw new Exception("取到采购订单No为空");
            }
            catch (Exception e)
            {
                // The empty-result exception above is caught here too, so every failure reaches
                // the caller with this wrapped message.
                throw new Exception("取采购计划新单号出现异常,错误为: " + e.Message.ToString());
            }
        }
        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                { "UsingTableName","gxywhz"},
                { "TimeColumnName","rq"}
            };
        }
        protected override String GetSqlforNewDrugCode()
        {
            if (String.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
                return "select top 1 'SPZ'+ right('00000000'+cast(substring(spid,4,8)+1 as varchar),8) FROM spzl where spid like 'SPZ%' order by spid desc";
            else
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
    }
}
