/*
 * Fetches the receiving-order number before the purchase transaction and stores it in jOrder as
 * SHOrderId, failing the step when the configured query yields nothing; the drug code query comes
 * from settings with no fallback.
 */
using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhdlsdz : PurchaseOrderProcessBase
    {
        /// <summary>
        /// 获取新商品编码的sql
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            try
            {
                // The query text is used unchanged from the SqlStrForUpdatePchShtOtherItem
                // setting, with no substitution from jOrder. The result is kept in the inherited
                // jrOrderId and appended to OperationRecord.
                jrOrderId = GetResultStrinFormSQL(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem,sqlCmd);
                debugLog.displayLog("取到的收货管理新单号：" + jrOrderId,"");
                OperationRecord = OperationRecord + "  取到的收货管理新单号：" + jrOrderId;
            }
            catch (Exception exp)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + exp.Message,"");
                throw new Exception("取收货管理新单号出现异常:" + exp.Message);
            }
            // An empty number aborts the step before SHOrderId is written.
            if (jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。","");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            jOrder["SHOrderId"] = jrOrderId;
        }
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                { "UsingTableName", "u_sale_m" },
                { "TimeColumnName", "finaltime" }
            };
        }
    }
}
