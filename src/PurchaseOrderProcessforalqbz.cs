/*
 * Customises purchase-order processing by running configured SQL templates filled from the order
 * JSON. BeforeOrdTmp runs four lookup queries and stores their results on jOrder.
 * proOrderInsertForPchOrdTmp then inserts the header, inserts and updates each detail row, and
 * updates the header last. The remaining overrides supply a fallback next-drug-code query, the
 * table and time column to use, and default connection values. jOrder is the shared state, so keys
 * added by BeforeOrdTmp are visible to any later template filled from the same object.
 */
using System;
using System.Linq;
using System.Data;

using Newtonsoft.Json.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforalqbz : StoreManager.PurchaseOrderProcessBase
    {
        /// <summary>
        /// Each configured query is filled from jOrder and run on sqlCmd. Only the first result
        /// decides success, and the other three are copied whatever they hold.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder,Log debugLog)
        {           
            try
            {
                string sql1forNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
                sql1forNo = JsonProcess.replaceStr(sql1forNo, jOrder, null, "获取采购1订单NO");
                string no1 = GetResultStrinFormSQL(sql1forNo, sqlCmd);
 
                string sql2forNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                sql2forNo = JsonProcess.replaceStr(sql2forNo, jOrder, null, "获取采购2订单NO");
                string no2 = GetResultStrinFormSQL(sql2forNo, sqlCmd);
 
                string sql3forNo = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                sql3forNo = JsonProcess.replaceStr(sql3forNo, jOrder, null, "获取采购3订单NO");
                string no3 = GetResultStrinFormSQL(sql3forNo, sqlCmd);


                string sqlforNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
                sqlforNo = JsonProcess.replaceStr(sqlforNo, jOrder, null, "获取采购入库id");
                string no = GetResultStrinFormSQL(sqlforNo, sqlCmd);


                // An empty first result leaves jOrder untouched and raises an error, even if the
                // other three queries returned values.
                if (!string.IsNullOrEmpty(no1))
                {
                    debugLog.displayLog("取到采购1订单No为:" + no1, "");
                    debugLog.displayLog("取到采购2订单No为:" + no2, "");
                    debugLog.displayLog("取到采购3订单No为:" + no3, "");
                    debugLog.displayLog("取到采购入库id为:" + no, "");

                    jOrder["dOrder"] = no1;
                    jOrder["jOrder"] = no2;
                    jOrder["rOrder"] = no3;
                    jOrder["iOrder"] = no;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }

            }
            catch (Exception ex)
            {
                // Every failure is rewrapped, including the empty-result error above, so the
                // caller sees this prefix followed by the inner message.
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }

        }

        /// <summary>
        /// Returns the row count from the header insert, or 1 when no header insert template is
        /// configured. Each step is skipped when its template is empty, and any failing statement
        /// stops the whole sequence.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            //取出INSERT语句 
            string sql2pchOrdCho = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder ;
            string sql2pchOrdItem = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail ;

            string sql2pchOrdChoU = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string sql2pchOrdItemU = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string pchOrdCho = sql2pchOrdCho;
            string pchOrdItem = sql2pchOrdItem;

            string pchOrdChoU = sql2pchOrdChoU;
            string pchOrdItemU = sql2pchOrdItemU;

            // orderId is read only for log messages.
            int orderId = (int)jOrder["orderId"];

            int row1 = 1;


            if (!string.IsNullOrEmpty(sql2pchOrdCho))
            {

                pchOrdCho = JsonProcess.replaceStr(pchOrdCho, jOrder, null, "采购记录 汇总插入");
                try
                {
                    row1 = SqlProcessor.ExecuteCommd(pchOrdCho, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + pchOrdCho);
                }
                //重置该条insert sql，仍有后续调用
                pchOrdCho = sql2pchOrdCho;
            }

            //订单包含多个药品明细必须拆分为多条INSERT
            foreach (JObject item in jOrder["details"])
            {
                // drugCode is read outside the try blocks, so an item without it fails before any
                // of its SQL runs.
                string tDrugCode = item["drugCode"].ToString();
                
                if (!string.IsNullOrEmpty(sql2pchOrdItem))
                {
                    // Filling overwrites pchOrdItem, so the reset after execution is what lets the
                    // next item start again from the raw template.
                    pchOrdItem = JsonProcess.replaceStr(pchOrdItem, jOrder, item, "采购记录 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(pchOrdItem, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号="+orderId+"及药品编码=" + tDrugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + pchOrdItem);
                    }
                    //重置该条insert sql，仍有后续调用
                    pchOrdItem = sql2pchOrdItem;
                }



                // Each item is updated right after its own insert, so the update can see the row
                // just written.
                if (!string.IsNullOrEmpty(sql2pchOrdItemU))
                {
                    pchOrdItemU = JsonProcess.replaceStr(pchOrdItemU, jOrder, item, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(pchOrdItemU, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + tDrugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + pchOrdItemU);
                    }
                    //重置该条update sql，仍有后续调用
                    pchOrdItemU = sql2pchOrdItemU;
                }


            }

            // The header update runs only after every detail item has been inserted and updated.
            if (!string.IsNullOrEmpty(sql2pchOrdChoU))
            {

                pchOrdChoU = JsonProcess.replaceStr(pchOrdChoU, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(pchOrdChoU, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + pchOrdChoU);
                }
                //重置该条update sql，仍有后续调用
                pchOrdChoU = sql2pchOrdChoU;
            }

            return row1;
        }



        /// <summary>
        /// The built-in query is used only when no query is configured. It appends a four-digit
        /// counter to the VAL_sortId_1 text, which is left as it stands. Example: if the highest
        /// suffix is 12, then 13 is padded to 000013 and RIGHT keeps 0013. If no rows match, isnull
        /// yields 0001.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            string sqlfornewdrugcode = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sqlfornewdrugcode))
            {
                sqlfornewdrugcode = "select 'VAL_sortId_1'+RIGHT(REPLICATE('0',4)+isnull(CAST((select max(right(HH,(len(HH)-len('VAL_sortId_1'))))+1 from CSSPBMZD where LB='VAL_sortId_1' and len(a21)=6 )  as varchar(50)),'0001'),4)";
            }
            return sqlfornewdrugcode;
        }

        /// <summary>
        /// Names the table and its bracketed time column for the base class to use.
        /// </summary>
        protected override JObject getUsingTable()
        {
            JObject OrdinaryJSON = new JObject();
            OrdinaryJSON["UsingTableName"] = "JZXSD";
            OrdinaryJSON["TimeColumnName"] = "[KDRQ]";

            return OrdinaryJSON;
        }


        /// <summary>
        /// Supplies the host, user and pw values for a direct connection when no others are given.
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            //直连参数
            JObject itemJSON = new JObject();
            itemJSON["host"] = ".";
            itemJSON["user"] = "sa";
            itemJSON["pw"] = "";
            return itemJSON;
        }
    }
}
