/*
 * Gives one store variant its purchase-order hooks. Before a purchase plan, it runs a configured
 * query filled from the order JSON to get a new plan number and writes that number back into the
 * order. It also names the working table and its time column, and supplies the query for the next
 * product code.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforzb : PurchaseOrderProcessBase
    {
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {

            try
            {
                // The configured template is filled from order fields. An empty result is turned
                // into an exception, and the catch below wraps every failure in one message.
                string queryNoSql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string no = GetResultStrinFormSQL(queryNoSql, sqlCmd);
                if (!string.IsNullOrEmpty(no))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + no, "");
                    jOrder["jOrder"] = no;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception e)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + e.Message.ToString());
            }
        }

        protected override JObject getUsingTable()
        {
            return new JObject
            {
                { "UsingTableName", "js_dj_ls" },
                { "TimeColumnName", "sh_date" }
            };
        }

        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // This fallback applies when no query is configured. For a numeric sort id, it
                // adds one to the four characters after the first three of the highest
                // seven-character sp_id in that class, so ...0005 becomes ...0006. Otherwise it
                // does the same over five-character ids starting with 0. With no match it starts
                // at 0001.
                return "select case when isnumeric(VAL_sortId_1)=1 then  isnull((select top 1 " +
                         "'VAL_sortId_1'+ right('0000' +cast(substring(sp_id,4,4)+1 as varchar),4)  from sp_xx where sp_id like 'VAL_sortId_1%' and sp_lb='VAL_sortId_1' and len(sp_id)=7 order by sp_id desc )" +
                         ",'VAL_sortId_1'+'0001') else isnull((select top 1 " +
                         "'0'+ right('0000' +cast(substring(sp_id,2,4)+1 as varchar),4)  from sp_xx where sp_id like '0%'  and len(sp_id)=5 order by sp_id desc )" +
                         ",'0'+'0001') end ";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
    }
}
