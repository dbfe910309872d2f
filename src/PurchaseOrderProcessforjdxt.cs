/*
 * Adapts the purchase flow for one store database. Before the order template runs, it fetches a
 * number with a configured query. It also supplies its own drug-code query, reporting table and
 * default database parameters.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Management;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjdxt: PurchaseOrderProcessBase
    {
        /// <param name="sqlConn">sql连接对象</param>   
        /// <param name="sqlCmd">sql执行对象</param>   
        /// <param name="debugLog">调试本次操作记录</param>   
        override public void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
           
            try
            {
                // The SqlStrForUpdatePchShtOtherItem setting is filled from jOrder and run, and a
                // non-empty result is stored on jOrder under the key jOrder. An empty result
                // throws inside the try and is rewrapped, so the message carries both texts.
                string sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem ;

                sqlStr = JsonProcess.replaceStr(sqlStr, jOrder, null, "获取采购计划NO");
                string gysbh = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(gysbh))
                {
                    debugLog.displayLog("取到采购订单No为:" + gysbh, "");
                    jOrder["jOrder"] = gysbh;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception e)
            {
                throw new Exception("取采购订单No出错,错误为: " + e.Message.ToString());
            }
        }

        override protected string GetSqlforNewDrugCode()
        {
            string ret = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(ret))
            {
                // The default takes one above the highest numeric med_no; rows that ISNUMERIC
                // rejects are skipped. Example: 1005 gives 1006.
                ret = "select cast(max(cast(med_no as numeric))+1 as varchar) from Mat_med where ISNUMERIC(med_no)=1 ";
            }
                return ret;
        }


        protected override JObject getUsingTable()
        {
            // The time column is given with SQL Server identifier brackets.
            JObject jRst = new JObject(
                new JProperty("UsingTableName", "mat_retail"),
                new JProperty("TimeColumnName", "[retail_billdate]")
                );
            return jRst;
        }
        public override JObject getDefaultDBParam()
        {
            // Fixed defaults for host, user and pw.
            JObject oRet = new JObject(new JProperty("host", "."), new JProperty("user", "sa"), new JProperty("pw", ""));
            return oRet;
        }
    }
}
