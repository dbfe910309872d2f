/*
 * For the cxqbz variant, four hooks each run one configured query before a stage of the flow and
 * store the returned number in the order JSON: the plan number as jOrder, the order number as
 * jrOrder, the receiving number as jzOrder and the acceptance number as jfOrder. Each hook fills
 * order fields into its SQL first, throws if the result is empty, and rewraps any failure with the
 * stage's message. The settings read are the ones named after sheet insert and update statements,
 * so editing those settings changes how these numbers are obtained. The class also names its table
 * and gives the drug code SQL.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforcxqbz : PurchaseOrderProcessBase
    {
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string jsOrder = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(jsOrder))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + jsOrder, "");
                    jOrder["jOrder"] =jsOrder;
                }
                else throw new Exception("取到采购订单No为空");
            }
            catch (Exception e)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + e.Message.ToString());
            }
        }

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
               string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购订单NO");
                 string jrOrder = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(jrOrder))
                {
                    debugLog.displayLog("取到的采购订单新单号:" + jrOrder, "");
                    // Each hook writes a distinct key into the same ref JObject, so running the
                    // hooks in turn builds up all four numbers on one order.
                    jOrder["jrOrder"] = jrOrder;
                }
                else throw new Exception("取到的采购订单新单号");
            }
            catch (Exception e)
            {
                throw new Exception("取到的采购订单新单号,错误为: " + e.Message.ToString());
            }
        }

        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem, jOrder, null, "获取收货管理NO");
                string jzOrder = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(jzOrder))
                {
                    debugLog.displayLog("取到的收货管理新单号:" + jzOrder, "");
                    jOrder["jzOrder"] =jzOrder;
                }
                else throw new Exception("取到的收货管理新单号");
            }
            catch (Exception e)
            {
                throw new Exception("取到的收货管理新单号,错误为: " + e.Message.ToString());
            }
        }

        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // An empty result throws inside the try, so it comes out wrapped with the stage
                // text just like a query error.
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder, jOrder, null, "获取验收入库NO");
                string jfOrder = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(jfOrder))
                {
                    debugLog.displayLog("取到的验收入库新单号:" + jfOrder, "");
                    jOrder["jfOrder"] = jfOrder;
                }
                else throw new Exception("取到的验收入库新单号");
            }
            catch (Exception e)
            {
                throw new Exception("取到的验收入库新单号,错误为: " + e.Message.ToString());
            }
        }

        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                { "UsingTableName","retmxls"},
                { "TimeColumnName","rq"}
            };
        }
        protected override String GetSqlforNewDrugCode()
        {
            // This reads SqlStrForInsertPchShtOrder, not SqlStrForNewDrugCode. A blank or
            // whitespace setting falls back to the built-in query.
            String s = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            if (String.IsNullOrWhiteSpace(s))
                s= "SELECT  'SPH'+ CASE WHEN COUNT(*)=0 THEN '00000001' ELSE RIGHT('00000000'+CONVERT(VARCHAR,MAX(recnum)+1),8) END  " +
                    "FROM  maxbh " +
                    "WHERE biaoshi = 'SPH'";
            return s;
        }
    }
}
