/*
 * Handles the purchase-receipt (JH) stage for one store variant. BeforePchSht fetches a new sheet
 * number through a configured query and writes it into the order JSON. proOrderInsertForPchSht
 * then fills configured SQL templates from that JSON and runs them on the shared command. The
 * number is held in the inherited jdInnerOrderId and jdOrderId fields and stored in the order as
 * jhInnerOrderId and jhOrderId, so BeforePchSht must run first if the templates read those keys.
 * Any failing step logs and throws, which stops every later step.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using StoreManager.PurchaseOrderProcess;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyjlls : PurchaseOrderProcessBase
    {
        /// <summary>
        /// The new-drug-code query text comes straight from configuration, with no fallback when it
        /// is empty.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// The inherited jd fields hold the JH number here, and fetchedSheetIds gathers a note of
        /// every number fetched. A failure is rethrown as a new Exception that carries only the
        /// original message.
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                getNewBillNoNo("JH", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的进货记录新单号：" + jdInnerOrderId, "");
                fetchedSheetIds += "  取到的进货记录新单号：" + jdInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取进货记录新单号出现异常：" + ex.Message, "");
                throw new Exception("取进货记录新单号出现异常:" + ex.Message);
            }
            // An empty number in either output stops processing here, before the order JSON is
            // touched.
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("进货记录生成的新单号为空。。。", "");
                throw new Exception("进货记录生成的新单号为空。。。");
            }
            jOrder["jhInnerOrderId"] = jdInnerOrderId;
            jOrder["jhOrderId"] = jdOrderId;
        }

        /// <summary>
        /// Statements run in this order: header insert, then for each detail its insert and its
        /// update, then the header update. Each template is blank-checked first, so an empty config
        /// entry skips that step. The return value is the row count of the last insert that ran,
        /// and the updates never change it. For example, a 1-row header insert followed by three
        /// 1-row detail inserts returns 1; with no insert templates it returns 0.
        /// </summary>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlStrForInsertPchShtOrders = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlStrForInsertPchShtDetails = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlStrForInsertPchShtOtherItems = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string sqlStrForUpdatePchShtOrders = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sqlStrForUpdatePchShtDetails = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string sqlStrForUpdatePchShtOtherItems = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // These working copies are overwritten by placeholder substitution and reset from the
            // raw template after use. That way every detail row is filled from the untouched
            // template, not from text already filled for the previous row.
            string sqlStrForInsertPchShtOrder = sqlStrForInsertPchShtOrders;
            string sqlStrForInsertPchShtDetail = sqlStrForInsertPchShtDetails;
            string sqlStrForInsertPchShtOtherItem = sqlStrForInsertPchShtOtherItems;
            string sqlStrForUpdatePchShtOrder = sqlStrForUpdatePchShtOrders;
            string sqlStrForUpdatePchShtDetail = sqlStrForUpdatePchShtDetails;
            string sqlStrForUpdatePchShtOtherItem = sqlStrForUpdatePchShtOtherItems;

            int sqlRowCount = 0;

            // The cast throws if orderId is missing or cannot convert to int; the value is used
            // only in log lines.
            int iorderId = (int)jOrder["orderId"];

            if (!string.IsNullOrEmpty(sqlStrForInsertPchShtOrders))
            {
                sqlStrForInsertPchShtOrder = JsonProcess.replaceStr(sqlStrForInsertPchShtOrder, jOrder, null, "进货管理 汇总插入");
                try
                {
                    sqlRowCount = SqlProcessor.ExecuteCommd(sqlStrForInsertPchShtOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + iorderId, "");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchShtOrder);
                }
                sqlStrForInsertPchShtOrder = sqlStrForInsertPchShtOrders;
            }

            // Each element of details is cast to JObject and must have a drugCode, which appears
            // only in error logs; an empty array runs only the header statements.
            foreach (JObject theStoreOrderDetail in jOrder["details"])
            {
                string sdrugCode = theStoreOrderDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlStrForInsertPchShtDetails))
                {

                    sqlStrForInsertPchShtDetail = JsonProcess.replaceStr(sqlStrForInsertPchShtDetail, jOrder, theStoreOrderDetail, "进货管理 明细插入");
                    try
                    {
                        sqlRowCount = SqlProcessor.ExecuteCommd(sqlStrForInsertPchShtDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + iorderId + "及药品编码=" + sdrugCode + "处", "");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchShtDetail);
                    }
                    sqlStrForInsertPchShtDetail = sqlStrForInsertPchShtDetails;
                }
                if (!string.IsNullOrEmpty(sqlStrForUpdatePchShtDetails))
                {

                    sqlStrForUpdatePchShtDetail = JsonProcess.replaceStr(sqlStrForUpdatePchShtDetail, jOrder, theStoreOrderDetail ,"进货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlStrForUpdatePchShtDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + iorderId + "及药品编码=" + sdrugCode + "处", "");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchShtDetail);
                    }
                    sqlStrForUpdatePchShtDetail = sqlStrForUpdatePchShtDetails;
                }
            }
            if (!string.IsNullOrEmpty(sqlStrForUpdatePchShtOrders))
            {
                sqlStrForUpdatePchShtOrder = JsonProcess.replaceStr(sqlStrForUpdatePchShtOrder, jOrder, null,"进货管理 汇总更新");
                sqlCmd.CommandText = sqlStrForUpdatePchShtOrder;
                try
                {
                    SqlProcessor.ExecuteCommd(sqlStrForUpdatePchShtOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + iorderId, "");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchShtOrder);
                }
                sqlStrForUpdatePchShtOrder = sqlStrForUpdatePchShtOrders;
            }

            return sqlRowCount;
        }


        /// <summary>
        /// Only sheet type JH has a query, taken from the configured other-item insert text; any
        /// other type runs an empty query. The single result is used unchanged as both the inner
        /// and the outer number, with no date or counter formatting.
        /// </summary>
        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd)
        {
            string sqlStrForNewBill;
            if (sheetType == "JH")
            {
                sqlStrForNewBill = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            else
            {
                sqlStrForNewBill = "";
            }
            string maxbillnoResult = GetResultStrinFormSQL(sqlStrForNewBill, sqlCmd);


            innerOrderId = maxbillnoResult;
            orderId =  maxbillnoResult;
        }

    }
}
