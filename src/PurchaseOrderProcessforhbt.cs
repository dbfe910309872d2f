/*
 * For the hbt variant, before the temporary order step it runs the configured
 * SqlStrForUpdatePchShtDetail text, filled from the order, to get a plan number into
 * jOrder["jOrder"]. It writes the temporary order through up to four configured statements. It
 * also names the ywdn table with column f15 and gives a drug code query over mm1.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhbt : PurchaseOrderProcessBase
    {
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // An empty result throws inside the try, so it reaches the caller wrapped in the
                // same message as a query error.
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string jsOrder = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(jsOrder))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + jsOrder, "");
                    jOrder["jOrder"] = jsOrder;
                }
                else throw new Exception("取到采购订单No为空");
            }
            catch (Exception e)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + e.Message.ToString());
            }
        }

        /// <summary>
        /// Runs the header insert, then each detail's insert and update, then the header update,
        /// all on the shared sqlCmd; any empty template is skipped. Only insert counts are kept, so
        /// it returns the rows of the last insert that ran, or 0 if none ran.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlStr = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string sqlStrDe = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string usql = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string usqlDe = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string sqlCmdtxt = sqlStr;
            string sqlCmdtxtDe = sqlStrDe;
            string usqlCmdtxt = usql;
            string usqlCmdtxtDe = usqlDe;

            // Throws before any SQL runs if orderId is missing or not a number.
            int orderId = (int)jOrder["orderId"];
            int UpdateAmount = 0;

            if (!string.IsNullOrEmpty(sqlStr))
            {
                sqlCmdtxt = JsonProcess.replaceStr(sqlCmdtxt, jOrder, null, "采购记录 汇总插入");

                try
                {
                    UpdateAmount = SqlProcessor.ExecuteCommd(sqlCmdtxt, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");

                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlCmdtxt);
                }
                sqlCmdtxt = sqlStr;
            }
            // Each detail must be a JObject with a drugCode. Here drugCode is read only for the
            // error log.
            foreach (JObject dei in jOrder["details"])
            {
                string drugCode = dei["drugCode"].ToString();

                if (!string.IsNullOrEmpty(sqlStrDe))
                {
                    sqlCmdtxtDe = JsonProcess.replaceStr(sqlCmdtxtDe, jOrder, dei, "采购记录 明细插入");
                    try
                    {
                        UpdateAmount = SqlProcessor.ExecuteCommd(sqlCmdtxtDe, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlCmdtxtDe);
                    }
                    // Resetting means the next detail fills a fresh copy of the template instead
                    // of the text already filled for this one.
                    sqlCmdtxtDe = sqlStrDe;
                }
                if (!string.IsNullOrEmpty(usqlDe))
                {
                    usqlCmdtxtDe = JsonProcess.replaceStr(usqlCmdtxtDe, jOrder, dei, "采购记录 明细更新");

                    try
                    {
                        // The update's row count is discarded, so it does not affect the return
                        // value.
                        SqlProcessor.ExecuteCommd(usqlCmdtxtDe, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + usqlCmdtxtDe);
                    }
                    usqlCmdtxtDe = usqlDe;
                }
            }
            // The header update runs only after every detail's statements have succeeded; any
            // failure above stops the method before this point.
            if (!string.IsNullOrEmpty(usql))
            {
                usqlCmdtxt = JsonProcess.replaceStr(usqlCmdtxt, jOrder, null, "采购记录 汇总更新");

                try
                {
                    SqlProcessor.ExecuteCommd(usqlCmdtxt, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");

                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + usqlCmdtxt);
                }
                usqlCmdtxt = usql;
            }

            return UpdateAmount;
        }

        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                { "UsingTableName","ywdn"},
                { "TimeColumnName","f15"}
            };
        }

        protected override String GetSqlforNewDrugCode()
        {
            String sql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sql))
                sql = "select top 1 'VAL_sortId_1' + right('000000'+cast(substring(f11,3,6)+1 as varchar),6) from mm1 where f11 like'VAL_sortId_1%' order by f11 desc";
            return sql;
        }
    }
}
