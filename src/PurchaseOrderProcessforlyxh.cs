/*
 * Draws the next daily voucher numbers for the purchase record and the receiving record and writes
 * them into jOrder as CGOrderId and SHOrderId. Both hooks go through getNewBillNoNo and share the
 * inherited jdInnerOrderId and jdOrderId fields, so the receiving call overwrites the purchase
 * values left by an earlier call. An empty number aborts the step with an exception.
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
    class PurchaseOrderProcessforlyxh : PurchaseOrderProcessBase
    {
        /// <summary>
        /// JD reads gsp_rkys_dingdan and JR reads gsp_rkys unless the related setting is filled.
        /// Both fallbacks count only today's pzh values from 1000 to 1999 and return the highest
        /// plus one, or 1000 when none exist, so a day holding 1000 to 1004 yields 1005. The single
        /// result goes to both ref outputs.
        /// </summary>
        private void getNewBillNoNo(string sheetType ,ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            string str = "";
            if (sheetType == "JD")
            {
                str = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                if (string.IsNullOrWhiteSpace(str))
                {
                    str = "SELECT isnull(max(pzh),999)+1 FROM gsp_rkys_dingdan  where rq = convert(varchar(20),getdate(),23) and pzh>999 and pzh<999+1001";
                }
            }
            else if (sheetType == "JR")
            {
                str = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                if (string.IsNullOrWhiteSpace(str))
                {
                    str = "SELECT isnull(max(pzh),999)+1 FROM gsp_rkys  where rq = convert(varchar(20),getdate(),23) and pzh>999 and pzh<999+1001";
                }
            }
            else
            {
                str = "";
            }
            string str2 = GetResultStrinFormSQL(str, sqlCmd);
            innerOrderId = str2;
            orderId = str2;
        }

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            try
            {
                // Any query failure is rethrown as a new exception that carries only its message.
                getNewBillNoNo("JD",ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购记录新单号：" + jdOrderId,"");
                OperationRecord = OperationRecord + "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception exp)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + exp.Message,"");
                throw new Exception("取采购记录新单号出现异常:" + exp.Message);
            }
            if (jdInnerOrderId.Equals("")|| jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。","");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            jOrder["CGOrderId"] = jdOrderId;
            
        }
        /// <summary>
        /// Follows the same steps as BeforeOrdTmp, but uses the JR sequence and stores the result
        /// as SHOrderId.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            try
            {
                getNewBillNoNo("JR",ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的收货记录新单号：" + jdOrderId,"");
                OperationRecord = OperationRecord + "  取到的收货记录新单号：" + jdInnerOrderId;
            }
            catch (Exception exp)
            {
                debugLog.displayLog("取收货记录新单号出现异常：" + exp.Message,"");
                throw new Exception("取收货记录新单号出现异常:" + exp.Message);
            }
            if (jdInnerOrderId.Equals("")|| jdOrderId.Equals(""))
            {
                debugLog.displayLog("收货记录生成的新单号为空。。。","");
                throw new Exception("收货记录生成的新单号为空。。。");
            }
            jOrder["SHOrderId"] = jdOrderId;
        }
        /// <summary>
        /// 获取新商品编码的sql
        /// </summary>
        /// <returns></returns>
        protected override string  GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        /// <summary>
        /// Default connection settings keyed host, user and pw, built fresh on each call.
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            return new JObject
            {
            { "host", "." },
            { "user", "sa" },
            { "pw", "" }
            };
        }
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                { "DefaultDBName", "" },
                { "UsingTableName", "pos_skk" },
                { "TimeColumnName", "rq" }
            };
        }
    }
}
