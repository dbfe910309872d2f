/*
 * Provides a PurchaseOrderProcessBase variant whose steps are all driven by SQL templates read
 * from SysConfigRequest. BeforeOrdTmp looks up two order numbers and stores them on the order
 * JObject under dOrder and jOrder, which makes them available to every statement later built from
 * it. proOrderInsertForPchOrdTmp writes the order's header and detail records through the caller's
 * command in a fixed sequence. Further overrides return a default code-numbering query, the table
 * and time column in use, and default database connection values.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforalhbs:PurchaseOrderProcessBase
    {
        /// <summary>
        /// Mutates the passed order object; the ref parameter itself is never reassigned.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sql1 = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购1订单NO");

                // The second query runs regardless of this result; the check comes only after both
                // have run.
                string strResult1 = GetResultStrinFormSQL(sql1, sqlCmd);


                string sql2 = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购2订单NO");

                string strResult2 = GetResultStrinFormSQL(sql2, sqlCmd);

                // Success depends on the first number alone; the second is stored even if it is
                // empty.
                if (!string.IsNullOrEmpty(strResult1))
                {
                    debugLog.displayLog("取到采购1订单No为:" + strResult1, "");
                    debugLog.displayLog("取到采购2订单No为:" + strResult2, "");
                  
                    jOrder["dOrder"] = strResult1;
                    jOrder["jOrder"] = strResult2;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception e)
            {
                // Wraps every failure, including the empty-number case thrown just above, into a
                // new Exception that carries only the message text.
                throw new Exception("取采购订单No出错,错误为: " + e.Message.ToString());
            }
        }
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sql_inorderfororall = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string sql_inDetailfororall = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string sql_update_order = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string sql_update_detail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
            string tempSqlForOrder = sql_inorderfororall;
            string tempSqlForDetail = sql_inDetailfororall;
            string tempSqlForOrder2 = sql_update_order;
            string tempSqlForDetail2 = sql_update_detail;
            // orderId has to exist and cast to int; it is used only in log lines.
            int orderId = (int)jOrder["orderId"];
            int rowCount = 1;
            if (!string.IsNullOrEmpty(sql_inorderfororall))
            {
                tempSqlForOrder = JsonProcess.replaceStr(tempSqlForOrder, jOrder, null, "采购记录 汇总插入");
                try
                {
                    // Only this count is returned; it stays 1 if no header insert template is
                    // configured.
                    rowCount = SqlProcessor.ExecuteCommd(tempSqlForOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tempSqlForOrder);
                }
                tempSqlForOrder = sql_inorderfororall;
            }
            // details must hold JObject elements; with none, only the header statements run.
            foreach (JObject o in jOrder["details"])
            {
                // A detail lacking drugCode fails here, before any of its statements run.
                string drugCode = o["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sql_inDetailfororall))
                {
                    tempSqlForDetail = JsonProcess.replaceStr(tempSqlForDetail, jOrder, o, "采购记录 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tempSqlForDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tempSqlForDetail);
                    }
                    // Resetting to the raw template is required so the next detail is filled from
                    // scratch rather than from this detail's already filled SQL.
                    tempSqlForDetail = sql_inDetailfororall;
                }
                if (!string.IsNullOrEmpty(sql_update_detail))
                {
                    tempSqlForDetail2 = JsonProcess.replaceStr(tempSqlForDetail2, jOrder, o, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tempSqlForDetail2, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        // Earlier statements on sqlCmd stay executed; the message includes the SQL
                        // that failed.
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tempSqlForDetail2);
                    }
                    tempSqlForDetail2 = sql_update_detail;
                }
            }
            // The header update runs last, after every detail statement.
            if (!string.IsNullOrEmpty(sql_update_order))
            {
                tempSqlForOrder2 = JsonProcess.replaceStr(tempSqlForOrder2, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tempSqlForOrder2, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tempSqlForOrder2);
                }
                tempSqlForOrder2 = sql_update_order;
            }
            return rowCount;
        }

        protected override string GetSqlforNewDrugCode()
        {
            string tempsql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(tempsql))
            {
                // Used when no numbering query is configured. It takes the largest existing suffix
                // after the prefix, adds one and pads to four digits. Example: a highest suffix of
                // 0009 yields 10, and RIGHT('0000'+'10',4) = '0010'. If no CSSPBMZD row matches,
                // isnull gives '0001'.
                tempsql = "select 'VAL_sortId_1'+RIGHT(REPLICATE('0',4)+isnull(CAST((select max(right(HH,(len(HH)-len('VAL_sortId_1'))))+1 from CSSPBMZD where LB='VAL_sortId_1' and len(a21)=6 )  as varchar(50)),'0001'),4)";
            }
            return tempsql;
        }



        protected override JObject getUsingTable()
        {
            // Returns the table name plus a pre-bracketed time column for SQL text.
            return new JObject { { "UsingTableName", "JZXSD" }, { "TimeColumnName", "[KDRQ]" } };
        }


        public override JObject getDefaultDBParam()
        {
            // Returns keys host, user and pw; '.' addresses the local SQL Server instance.
            return new JObject { { "host", "." }, { "user", "sa" }, { "pw", "" } };
        }
    }
}
