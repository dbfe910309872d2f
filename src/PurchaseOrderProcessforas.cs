/*
 * Fetches a new receiving number right before the receiving order is written. It runs the
 * configured number query on the caller's command and keeps the result in the inherited jrOrderId
 * and OperationRecord fields. It then stores the number in the order as SHOrderId. The
 * new-drug-code SQL is taken from configuration unchanged.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforas : PurchaseOrderProcessBase
    {
        protected override String GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }


        /// <summary>
        /// 收货管理新单号
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // 调整为收货管理自己取订单
            // 默认取 数据库中的号码
            try
            {
                // 取到本次应该生成单据的号码
                jrOrderId = GetResultStrinFormSQL(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, sqlCmd);
                // The number is logged and appended to OperationRecord before the empty check
                // below, so an empty result still leaves a trace in both.
                debugLog.displayLog("取到的收货管理新单号：" + jrOrderId, "");
                OperationRecord = OperationRecord + "  取到的收货管理新单号：" + jrOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
                // Any failure of the query is rethrown as a plain Exception that keeps only the
                // original message.
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);
            }
            if (jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            // Written into the ref order object, so every later step that receives this jOrder
            // carries SHOrderId along.
            jOrder["SHOrderId"] = jrOrderId;
        }
    }


}
