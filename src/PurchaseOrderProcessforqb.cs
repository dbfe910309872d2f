/*
 * For the qb variant, before the purchase plan step, it fills and runs the
 * SqlStrForUpdatePchShtDetail template to get a new purchase plan number and stores it on the
 * order under "jOrder". An empty result or any error is rethrown with one prefixed message. It
 * also names t_rm_saleflow and oper_date as the table and time column, and provides a fallback
 * query for new item numbers.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforqb : PurchaseOrderProcessBase
    {

        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try {
                // The configured template is used with no fallback, and the order is the only
                // substitution source.
                string sqlforpchordNo =JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail,jOrder,null,"获取采购计划NO");
                string jsonStr = GetResultStrinFormSQL(sqlforpchordNo, sqlCmd);
                if (!string.IsNullOrEmpty(jsonStr))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + jsonStr, "");
                    jOrder["jOrder"] = jsonStr;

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
            JObject result = new JObject();
            result["UsingTableName"] = "t_rm_saleflow";
            result["TimeColumnName"] = "oper_date";
          

            return result;
        }


        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // The fallback adds one to max(item_no) and left-pads the result to 7 digits, so a
                // maximum of 1234 gives 0001235.
                return @"select right('0000000'+ cast(max(item_no)+1 as  varchar),7)  from t_bd_item_info";
            }

            // A non-empty configured query always takes precedence over the fallback.
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }


    }
}
