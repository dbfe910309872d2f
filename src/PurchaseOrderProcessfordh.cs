/*
 * Handles a store whose receiving flow checks supplier consistency before insert and runs
 * multi-statement SQL templates. proOrderBeforeInsert stops the flow, with a message box and an
 * exception, when temp_rklist holds rows for another supplier or when tempData mixes suppliers.
 * BeforePchTrans only logs, so no sheet id is added to jOrder. proOrderInsertForPchTrans then runs
 * the configured header insert, per-detail insert and update, and header update, splitting each
 * template on semicolons.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfordh : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Both checks show a MessageBox with ServiceNotification, which displays on the active
        /// desktop even without an owner window, and then throw so the caller stops.
        /// </summary>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            string supplierCode="";
            // Counts temp_rklist rows whose hhid differs from this order's providerCode, with
            // quotes doubled; any such row means an earlier receipt is still waiting for review.
            // int.Parse throws if the query returns an empty or non-numeric result.
            if (int.Parse(GetResultStrinFormSQL("Select count(*) from temp_rklist where hhid<>'" + jOrder["providerCode"].ToString().Replace("'", "''") + "'")) > 0)
            {
                System.Windows.Forms.MessageBox.Show("系统存在还没审核的入库单，请先审核！", "系统提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.None, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.ServiceNotification);
                throw new Exception("系统存在还没审核的入库单，请先审核！");
            }
            // The first item's providerCode becomes the reference, and any later item with a
            // different code fails. Example: codes P1, P1, P2 fail on the third item. An empty
            // reference is replaced by the next item's code, because it is reassigned while still
            // empty.
            foreach (JObject item in tempData)
            {
                if(supplierCode=="")
                    supplierCode = item["providerCode"].ToString();
                if (item["providerCode"].ToString() != supplierCode)
                {
                    System.Windows.Forms.MessageBox.Show("请选择同一个供应商,多选的供应商编号为：" + item["providerCode"], "系统提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.None, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.ServiceNotification);
                    throw new Exception("一次入库不能选择不同供应商");
                }
            }
        }
        override public void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Only logs; nothing is fetched or written into jOrder.
            debugLog.displayLog("执行收货管理", "");
        }
        /// <summary>
        /// Keeps the usual step order, but each filled template containing ';' is split and run as
        /// separate commands, with empty pieces dropped. Example: 'INSERT ...;UPDATE ...;' runs two
        /// commands. The split works on raw text, so a ';' inside a filled-in value splits there
        /// too.
        /// </summary>
        override public int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder,
            bool isRejectedCheck, Log debugLog)
        {
            string isqlstr = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string isqlstrfordetails = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string usqlstr = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string usqlstrfordetails = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
            string isqlstr_bak = isqlstr;
            string isqlstrfordetails_bak = isqlstrfordetails;
            string usqlstr_bak = usqlstr;
            string usqlstrfordetails_bak = usqlstrfordetails;
            // The cast throws when orderId is absent; the value only feeds log messages.
            int orderId = (int)jOrder["orderId"];
            int iOrderFullExCnt = 0;
            // Returned value. It takes the header insert count and is then overwritten by every
            // detail-insert statement, so the result is the row count of the last detail-insert
            // statement run, or the header count if none ran. Example: a header insert of 1 row,
            // then details whose template 'A;B' affects 1 and then 0 rows, returns 0.
            int dOrderFullExCnt = 0;
            string drugCode = "";

            if (!string.IsNullOrEmpty(isqlstr))
            {
                //插入采购入库汇总表  
                isqlstr = JsonProcess.replaceStr(isqlstr, jOrder, null, "收货管理 汇总插入");

                // Set to the whole text first; in the split branch each piece replaces it.
                sqlCmd.CommandText = isqlstr;
                try
                {
                    if (isqlstr.Contains(";"))
                    {
                        string[] sArray = isqlstr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        iOrderFullExCnt = 0;
                        for (int i = 0; i < sArray.Length; i++)
                        {
                            sqlCmd.CommandText = sArray[i];
                            iOrderFullExCnt = 0;
                            try
                            {
                                iOrderFullExCnt = sqlCmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                debugLog.displayLog("插入收货汇总表 异常信息是：" + e.Message, "");
                                // Rethrown to the catch below, which logs the order id and appends
                                // the full filled SQL to the message.
                                throw e;
                            }
                        }
                    }
                    else
                    {
                        iOrderFullExCnt = sqlCmd.ExecuteNonQuery();
                    }
                    
                    dOrderFullExCnt = iOrderFullExCnt;
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + isqlstr);
                }
                isqlstr = isqlstr_bak;
            }

            foreach (JObject jdetails in jOrder["details"])
            {
                // Declared outside the loop so the error messages name the detail being processed.
                drugCode = jdetails["drugCode"].ToString();
                if (!string.IsNullOrEmpty(isqlstrfordetails))
                {
                    //插入采购入库明细表  
                    isqlstrfordetails = JsonProcess.replaceStr(isqlstrfordetails, jOrder, jdetails, "收货管理 明细插入");
                    sqlCmd.CommandText = isqlstrfordetails;
                    try
                    {
                        if (isqlstrfordetails.Contains(";"))
                        {
                            string[] sArray = isqlstrfordetails.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            dOrderFullExCnt = 0;
                            for (int i = 0; i < sArray.Length; i++)
                            {
                                sqlCmd.CommandText = sArray[i];
                                dOrderFullExCnt = 0;
                                try
                                {
                                    dOrderFullExCnt = sqlCmd.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    debugLog.displayLog("插入收货明细表 异常信息是：" + e.Message, "");
                                    throw e;
                                }
                            }
                        }
                        else
                        {
                            dOrderFullExCnt = sqlCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + isqlstrfordetails);
                    }
                    // Restoring the unfilled template lets the next detail be filled from the
                    // template again rather than from this detail's text.
                    isqlstrfordetails = isqlstrfordetails_bak;
                }
                if (!string.IsNullOrEmpty(usqlstrfordetails))
                {
                    //更新采购入库明细表  
                    usqlstrfordetails = JsonProcess.replaceStr(usqlstrfordetails, jOrder, jdetails, "收货管理 明细更新");
                    sqlCmd.CommandText = usqlstrfordetails;
                    try
                    {
                        if (usqlstrfordetails.Contains(";"))
                        {
                            string[] sArray = usqlstrfordetails.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            iOrderFullExCnt = 0;
                            for (int i = 0; i < sArray.Length; i++)
                            {
                                sqlCmd.CommandText = sArray[i];
                                iOrderFullExCnt = 0;
                                try
                                {
                                    iOrderFullExCnt = sqlCmd.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    debugLog.displayLog("更新收货明细表 异常信息是：" + e.Message, "");
                                    throw e;
                                }
                            }
                        }
                        else
                        {
                            iOrderFullExCnt = sqlCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + usqlstrfordetails);
                    }
                    usqlstrfordetails = usqlstrfordetails_bak;
                }
            }


            // iOrderFullExCnt is updated by the detail and header updates, but it is not the
            // returned count.
            if (!string.IsNullOrEmpty(usqlstr))
            {
                //更新采购入库汇总表  
                usqlstr = JsonProcess.replaceStr(usqlstr, jOrder, null, "收货管理 汇总更新");

                sqlCmd.CommandText = usqlstr;

                try
                {
                    if (usqlstr.Contains(";"))
                    {
                        string[] sArray = usqlstr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        iOrderFullExCnt = 0;
                        for (int i = 0; i < sArray.Length; i++)
                        {
                            sqlCmd.CommandText = sArray[i];
                            iOrderFullExCnt = 0;
                            try
                            {
                                iOrderFullExCnt = sqlCmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                debugLog.displayLog("更新收货汇总表 异常信息是：" + e.Message, "");
                                throw e;
                            }
                        }
                    }
                    else
                    {
                        iOrderFullExCnt = sqlCmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + usqlstr);
                }
                usqlstr = usqlstr_bak;
            }

            return dOrderFullExCnt;
        }

        /// <summary>
        /// Supplies table xfsp with time column 下单日期 to the base hook.
        /// </summary>
        protected override JObject getUsingTable()
        {
            JObject jRst = new JObject(
                new JProperty("UsingTableName", "xfsp"),
                new JProperty("TimeColumnName", "下单日期")
                );
            return jRst;
        }
        /// <summary>
        /// The fallback takes one above the highest SPID in SP; an empty SP gives NULL.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            string ret = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(ret))
            {
                ret = "select max(SPID)+1 from SP";
            }
            return ret;
        }
    }
}
