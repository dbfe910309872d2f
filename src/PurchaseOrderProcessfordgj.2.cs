using System;
using System.Data;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfordgj : PurchaseOrderProcessBase
    {

        public override void BeforeOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            try
            {
                String tmpStr = JsonProcess.replaceStr(
                                    SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem,
                                    jOrder, null, "获取采购订单NO");
                String result = GetResultStrinFormSQL(tmpStr, sqlCmd);
                if(!string.IsNullOrEmpty(result))
                {
                    debugLog.displayLog("取到采购订单No为:" + result, "");                    
                    jOrder["invid"] = result;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch(Exception _ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + _ex.Message.ToString());

            }

            JToken details = jOrder["details"];
            int _SumCount = 0;
            decimal _totalmoney = 0;
            _totalmoney = decimal.Parse(jOrder["cost"].ToString());
            foreach (JObject detail in details)
            {             
                _SumCount += int.Parse(detail["qty"].ToString());
            }
            jOrder["totalmoney"] = _totalmoney;
            jOrder["SumCount"] = _SumCount;

        }

        protected override string GetSqlforNewDrugCode()
        {
            string sqlForNewDrugCode = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sqlForNewDrugCode))
            {
                sqlForNewDrugCode = "";
            }
            return sqlForNewDrugCode;
        }

        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                ["UsingTableName"] = "inventory",
                ["TimeColumnName"] = "[inv_today]"
            };
        }

        public override JObject getDefaultDBParam()
        {
            return new JObject()
            {
                ["host"] = ".",
                ["user"] = "sa",
                ["pw"] = "DB_PASSWORD_PLACEHOLDER"
            };
        }

    }
}
