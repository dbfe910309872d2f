/*
 * Customises the shared process for the order-record step: before it runs, a configured scalar
 * query supplies the order number, which is stored in jOrder as invid. It also supplies the usage
 * table, the new-code query setting and default connection parameters.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StoreManager.PurchaseOrderProcess;
using System.Data;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforly : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Uses SqlStrForUpdatePchShtOtherItem on the caller's command. A missing or empty result
        /// becomes an exception that is wrapped once more by the catch.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string getShtNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                getShtNo = JsonProcess.replaceStr(getShtNo, jOrder, null,"获取采购订单NO");
                string shtNo = GetResultStrinFormSQL(getShtNo, sqlCmd);
                if (!string.IsNullOrEmpty(shtNo))
                {
                    debugLog.displayLog("取到采购订单No为:" + shtNo, "");
                    jOrder["invid"] = shtNo;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// A whitespace-only setting is treated the same as an unset one. No built-in fallback
        /// query is offered here.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            string result = SysConfigRequest.Instance.SqlStrForNewDrugCode;

            if (string.IsNullOrWhiteSpace(result))
            {
                result = "";
            }
            return result;
        }

        protected override JObject getUsingTable()
        {

            JObject result = new JObject();
            result["UsingTableName"] = "jxc_jhd";
            // The column name is written with SQL Server bracket quoting.
            result["TimeColumnName"] = "[j_jhrq]";
            return result;

        }

        /// <summary>
        /// Default connection parameters under the keys host, user and pw. In SQL Server, the host
        /// "." refers to the local machine.
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            JObject result = new JObject();
            result["host"] = ".";
            result["user"] = "sa";
            result["pw"] = "";
            return result;
        }
    }
   
}
