/*
 * Gives the ydwls variant. Before the purchase-plan step and the purchase-record step, it fills a
 * configured query from jOrder, runs it on sqlCmd and stores the non-empty result under
 * jOrder["jOrder"] or jOrder["jrOrder"], so the later inserts can use it. Either fetch aborts its
 * step when the result is empty or the query fails. The date lookup points at SalShtChk.SDate. New
 * goods codes fall back to a max-plus-one query when none is configured.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Data;
using MySql.Data.MySqlClient;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforydwls : PurchaseOrderProcessBase
    {
        /// <summary>
        /// 采购计划需要
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Both fetches follow one shape: read the configured query, pass it with jOrder to
                // JsonProcess.replaceStr, run the result through GetResultStrinFormSQL, and accept
                // only a non-empty string.
                String sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
                sqlStr = JsonProcess.replaceStr(sqlStr, jOrder, null, "获取采购计划NO");
                string jOrder_id = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(jOrder_id))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + jOrder_id, "");
                    jOrder["jOrder"] = jOrder_id;
                }
                else
                {
                    // This exception is raised inside the try, so the catch below wraps it. The
                    // caller sees "取采购计划新单号出现异常,错误为: 取到采购订单No为空".
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message is carried over, so the original exception type and stack are
                // not kept in what the caller receives.
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// 处理采购记录单需要
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                String sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                sqlStr = JsonProcess.replaceStr(sqlStr, jOrder, null, "获取采购计划NO");
                string jOrder_id = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(jOrder_id))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + jOrder_id, "");
                    jOrder["jrOrder"] = jOrder_id;
                }
                else
                {
                    // This is also rewrapped by the catch below, and jOrder["jrOrder"] stays unset
                    // on this path.
                    throw new Exception("取到的采购记录新单号");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取到的采购记录新单号,错误为: " + ex.Message.ToString());
            }

        }

        /// <summary>
        /// 根据销售管理写入时登记的日期，如存在补单相关问题，可能会发生将补上的单据登记为今日销售的问题
        /// </summary>
        /// <returns></returns>
        protected override JObject getUsingTable()
        {
            // Names the table and its date column as a two-key JObject: table SalShtChk with
            // column SDate.
            return new JObject { { "UsingTableName", "SalShtChk" },
                                { "TimeColumnName", "SDate" } };
        }


        /// <summary>
        /// 取采购管理中存储该单据中生成的新单号(ydwls方案)
        /// 注:这儿ydwls方案只能作为最后的补充！！！需具体使用时检查最大值是否只能取到最新创建的那个
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            // Only null or empty counts as unset; a setting made only of whitespace is returned
            // unchanged. Fallback example: if the largest GoodsItemID is 1050, the query yields
            // 1051.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select max(GoodsItemID)+1 from bsgoods";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;

        }
    }
}
