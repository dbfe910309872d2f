/*
 * Customises the shared purchase-order process with a plan-number query, a usage-table description
 * and a fallback new-code query. The plan number is fetched from a configured scalar query on the
 * caller's command and stored in jOrder before the plan step.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StoreManager.PurchaseOrderProcess;
using System.Data;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforlx : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Fills the SqlStrForUpdatePchShtDetail template from jOrder, runs it as a scalar query
        /// and stores the result under the key "jOrder". An empty result throws, and the catch
        /// wraps every failure, including that one, in a second message.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            { 
                string getShtNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
                getShtNo = JsonProcess.replaceStr(getShtNo, jOrder, null,"获取采购计划NO");
                string shtNo = GetResultStrinFormSQL(getShtNo, sqlCmd);

                if (!string.IsNullOrEmpty(shtNo))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + shtNo, "");
                    jOrder["jOrder"] = shtNo;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Returns the table name and time column under the keys UsingTableName and TimeColumnName.
        /// </summary>
        protected override JObject getUsingTable()
        {
            JObject result = new JObject();
            result["UsingTableName"] = "xyck";
            result["TimeColumnName"] = "出库时间";
            return result;
        }

        /// <summary>
        /// If SqlStrForNewDrugCode is not configured, the next code is max(id)+1 from jbyp; for
        /// example, a highest id of 120 gives 121.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return ("select max(id)+1 from jbyp");
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }
    }

}
