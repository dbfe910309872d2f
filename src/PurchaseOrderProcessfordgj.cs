/*
 * For the dgj variant, before the temporary order step it fetches an order number into
 * jOrder["invid"] and sets totals from the order. It also gives the inventory table, the
 * configured drug code SQL and default connection parameters.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfordgj : PurchaseOrderProcessBase
    {
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购订单NO");
                string jrOrder = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(jrOrder))
                {
                    debugLog.displayLog("取到采购订单No为:" + jrOrder, "");
                    jOrder["invid"] = jrOrder;
                }
                else throw new Exception("取到采购订单No为空");
            }
            catch (Exception e)
            {
                throw new Exception("取采购订单No出错,错误为: " + e.Message.ToString());
            }

            // The totals are computed outside the try, so parse errors here propagate without the
            // number-fetch wrapping. totalmoney copies cost. SumCount adds each detail's qty, so 3
            // and 5 give 8; qty must be whole-number text or int.Parse throws.
            var details = jOrder["details"];
            int sumCount = 0;
            decimal sumMoney = 0;
            sumMoney=decimal.Parse(jOrder["cost"].ToString());
            foreach (JObject detail in details)
            {
                sumCount += int.Parse(detail["qty"].ToString());
            }
            jOrder["totalmoney"] = sumMoney;
            jOrder["SumCount"] = sumCount;
        }

        protected override String GetSqlforNewDrugCode()
        {
            string sql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // A blank or whitespace setting becomes an empty string; there is no built-in query.
            if (string.IsNullOrWhiteSpace(sql))
                sql = "";
            return sql;
        }
        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                { "UsingTableName","inventory"},
                { "TimeColumnName","[inv_today]"}
            };
        }
        public override JObject getDefaultDBParam()
        {
            return new JObject()
            {
                { "host","."},
                { "user","sa"},
                { "pw","YOUR_DB_PASSWORD"}
            }
            ;
        }
    }
}
