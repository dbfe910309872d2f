/*
 * For the cydt variant, the pre-insert hook runs the configured SqlStrForInsertPchShtOtherItem
 * query as it stands, without filling in order fields. It stores the result in the shared
 * jdOrderId field and in jOrder["JHOrderId"]. The class also returns default connection
 * parameters, the table and date column to use, and the configured drug code SQL, which has no
 * built-in fallback.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforcydt : PurchaseOrderProcessBase
    {
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            try
            {
                string sql = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                jdOrderId = GetResultStrinFormSQL(sql, sqlCmd);
                debugLog.displayLog("取到的采购记录新单号：" + jdOrderId, "");
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购进货新单号出现异常：" + e.Message, "");
                throw new Exception("取采购进货新单号出现异常:" + e.Message);
            }
            // This check runs after the try, so its exception is not rewrapped, and the fetched
            // value has already been logged.
            if (jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购进货的新单号为空。。。", "");
                throw new Exception("采购进货生成的新单号为空。。。");
            }
            jOrder["JHOrderId"] = jdOrderId;
        }

        protected override String GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        public override JObject getDefaultDBParam()
        {
            return new JObject() {
                {"host","." },
                {"user","sa" },
                {"pw","" }
            }
            ;
        }


        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                { "DefaultDBName",""},
                { "UsingTableName","History_Sales"},
                { "TimeColumnName","jzrq"}
            };
        }
    }
}
