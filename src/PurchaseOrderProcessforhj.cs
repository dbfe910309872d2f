/*
 * Customises the shared purchase-order processing for one variant. Before the plan stage it
 * fetches a new plan number into jOrder["jOrder"], and it supplies its own table names and
 * new-code query.
 */
using System;
using System.Data;
using System.Windows.Forms;
using StoreManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhj : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Runs the filled SqlStrForUpdatePchShtDetail query and stores its non-empty string result
        /// under jOrder["jOrder"]. An empty result or any error comes out as one wrapped Exception.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string strUpdate = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null,"获取采购计划NO");
                string tempJorder;
                tempJorder = GetResultStrinFormSQL(strUpdate, sqlCmd);
                if (!string.IsNullOrEmpty(tempJorder))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + tempJorder, "");
                    jOrder["jOrder"] = tempJorder;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (System.Exception ex)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }

        protected override JObject getUsingTable()
        {
            return new JObject
            {
                ["UsingTableName"] = "SalShtChk",
                ["TimeColumnName"] = "SDate"
            };
        }

        /// <summary>
        /// Only null or empty falls back here, so a setting of just spaces is returned unchanged.
        /// The fallback adds 1 to the largest id in tb_MedDictionary.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select max(id)+1 from tb_MedDictionary ";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

    }
}
