/*
 * Gives the jbd variant of the purchase-order steps. New goods codes come straight from the
 * configured query. Before the receipt step it runs a configured query, keeps the result in
 * jrOrderId and copies it into jOrder["jhOrderId"], so every later step that reads the order sees
 * that number.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Data;
using MySql.Data.MySqlClient;



namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjbd : PurchaseOrderProcessBase
    {
        /// <summary>
        /// 取采购管理中存储该单据中生成的新单号
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }


        /// <summary>
        /// 前置语句
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Any failure of the query is logged, then rethrown with only its message text. This
            // stops the step before jOrder is changed.
            try
            {
                //用来取当前生成的单号
                jrOrderId = GetResultStrinFormSQL(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, sqlCmd);
                debugLog.displayLog("取到的收货管理新单号：" + jrOrderId, "");
                this.OperationRecord = this.OperationRecord + "  " + "取到的收货管理新单号：" + jrOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);
            }
            // An empty result is also treated as a failure, so jOrder never gets an empty
            // jhOrderId.
            if (jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            jOrder["jhOrderId"] = jrOrderId;
        }
    }
}
