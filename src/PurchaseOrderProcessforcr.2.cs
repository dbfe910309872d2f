using System;
using System.Data;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforcr : PurchaseOrderProcessBase
    {
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                String tmpStr = JsonProcess.replaceStr(
                                    SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail,
                                    jOrder, null, "获取采购计划NO");
                String result = GetResultStrinFormSQL(tmpStr, sqlCmd);
                if (!string.IsNullOrEmpty(result))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + result, "");
                    jOrder["jOrder"] = result;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception _ex)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + _ex.Message.ToString());               
            }
        }

        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                ["UsingTableName"] = "gxywhz",
                ["TimeColumnName"] = "rq"
            };
        }

        protected override string GetSqlforNewDrugCode()
        {
            if(string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select top 1 'SPZ'+ right('00000000'+cast(substring(spid,4,8)+1 as varchar),8) FROM spzl where spid like 'SPZ%' order by spid desc";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

    }


}
