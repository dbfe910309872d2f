/*
 * Implements the receiving-order and new-drug steps for one store database on top of
 * PurchaseOrderProcessBase. BeforePchTrans reads a sheet id from maxbh and writes it into jOrder
 * as caogaoId. proOrderInsertForPchTrans then runs the configured SQL templates in a fixed order:
 * header insert; for each detail a code check, detail insert and detail update; then header
 * update. proCreatDrugInfo opens its own connection, maps the sort list onto the request data,
 * computes a new spid and drug code, then inserts inside a transaction. Templates come from
 * SysConfigRequest.Instance, with built-in defaults where a setting is blank.
 */
using System;
using System.Data;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Management;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforcx: PurchaseOrderProcessBase
    {
        /// <summary>
        /// Collects every sheet id BeforePchTrans fetches. Nothing in this class clears it, so the
        /// empty-id error message carries all ids fetched by this instance.
        /// </summary>
        private string strForSerialOrder = "";
        /// <param name="sqlConn">sql连接对象</param>   
        /// <param name="sqlCmd">sql执行对象</param>   
        /// <param name="debugLog">调试本次操作记录</param>   
        override public void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd,ref JObject jOrder, Log debugLog)
        {
            try
            {
                pchTransSheetId = getNewSheetIdByProcedureForBellaNia(sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + pchTransSheetId, "");
                strForSerialOrder = strForSerialOrder + "  取到的收货单号：" + pchTransSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                // Rewrapping keeps only the message text; the original exception type is not
                // carried over.
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }


            // An empty id is refused here, so jOrder never receives a blank caogaoId.
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            // Stored on jOrder, which proOrderInsertForPchTrans hands to JsonProcess.replaceStr
            // when filling its templates.
            jOrder["caogaoId"] = pchTransSheetId;

        }
        /// <summary>
        /// Returns the SqlStrForUpdatePchRejectedDetail setting when it is non-empty, otherwise a
        /// query over the maxbh rows with biaoshi SPH. Example: with MAX(recnum)=41 it returns
        /// 'SPH' + RIGHT('00000000'+'42',8) = 'SPH00000042'; with no SPH rows it returns
        /// 'SPH00000001'. The query only reads maxbh.
        /// </summary>
        protected string GetSqlforNewSpid()
        {
            if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail))
            {
                return SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;
            }
            return "SELECT  'SPH'+ CASE WHEN COUNT(*)=0 THEN '00000001' ELSE RIGHT('00000000'+CONVERT(VARCHAR,MAX(recnum)+1),8) END  FROM  maxbh WHERE biaoshi = 'SPH'";
        }

        /// <summary>
        /// The default uses {0} both as the prefix and in the LIKE filter, and proCreatDrugInfo
        /// fills it through string.Format. A configured replacement must use {0} the same way,
        /// because any other unescaped brace makes string.Format throw. The last four characters of
        /// matching spbh values give the maximum, which is incremented and left-padded to four
        /// digits. Example: prefix A with highest A0123 gives 124, which has length 3, so the
        /// result is 'A'+'0'+'124' = 'A0124'; no match gives 'A0001'. At 9999 the sum has five
        /// digits, no WHEN matches, and the padding CASE yields NULL.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "SELECT '{0}'+ CASE WHEN COUNT(*)=0 THEN '0001' ELSE  CASE  WHEN LEN(MAX(RIGHT(spbh,4))+1)=4 THEN ''" + 
                    "WHEN LEN(MAX(RIGHT(spbh,4))+1)=3 THEN '0'" +
                    "WHEN LEN(MAX(RIGHT(spbh,4))+1)=2 THEN '00' " + 
                    "WHEN LEN(MAX(RIGHT(spbh,4))+1)=1 THEN '000' " + 
                    " END + CONVERT(VARCHAR,MAX(RIGHT(spbh,4))+1) end " +
                    " FROM  spkfk "+ 
                    " WHERE  spbh LIKE '{0}%'";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        /// <summary>
        /// Builds an exact-match lookup on spkfk. Single quotes are doubled so the code stays
        /// inside the SQL literal, and null is looked up as the empty string.
        /// </summary>
        protected string CheckDurgCode(string drugCode)
        {
            return "SELECT spbh FROM spkfk WHERE spbh = '" + (drugCode ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Runs up to four configured templates on the caller's command. Each is filled from
        /// jOrder, and from the current detail where there is one, by JsonProcess.replaceStr; a
        /// blank template skips its step. Returns the header insert's row count, or 0 without a
        /// header insert template. Any execution failure is rethrown with the filled SQL appended.
        /// </summary>
        override public int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd,JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            string isqlstr = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string isqlstrfordetails = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string usqlstr = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string usqlstrfordetails = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
            // Unfilled copies of each template. The filled text replaces the working variable, so
            // it is restored after use; otherwise the next detail would be filled from
            // already-filled text instead of from the template.
            string isqlstr_bak = isqlstr;
            string isqlstrfordetails_bak = isqlstrfordetails;
            string usqlstr_bak = usqlstr;
            string usqlstrfordetails_bak = usqlstrfordetails;
            int orderId = (int)jOrder["orderId"];
            int iOrderFullExCnt = 0;


            if (!string.IsNullOrEmpty(isqlstr))
            {
                //插入采购入库汇总表  
                isqlstr = JsonProcess.replaceStr(isqlstr, jOrder, null, "收货管理 汇总插入");

                sqlCmd.CommandText = isqlstr;
                try
                {
                    iOrderFullExCnt = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + isqlstr);
                }
                isqlstr = isqlstr_bak;
            }

            // jOrder must carry a details array. Details run one at a time, so a failure stops the
            // loop after earlier details have already executed on sqlCmd.
            foreach (JObject jdetails in jOrder["details"])
            {
                string drugCode = jdetails["drugCode"].ToString();
                
                // A code with no spkfk row aborts the whole order before its detail insert. The
                // message tells the user not to enter a barcode in place of the drug code.
                string shflag=GetResultStrinFormSQL(CheckDurgCode(drugCode), sqlCmd);
                if (string.IsNullOrEmpty(shflag))
                {
                    throw new Exception(drugCode + "药品编码不存在,请勿输入条形码");
                }

                if (!string.IsNullOrEmpty(isqlstrfordetails))
                {
                    //插入采购入库明细表  
                    isqlstrfordetails = JsonProcess.replaceStr(isqlstrfordetails, jOrder, jdetails, "收货管理 明细插入");
                    sqlCmd.CommandText = isqlstrfordetails;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                       
                        throw new Exception("插入收货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + isqlstrfordetails);
                    }
                    isqlstrfordetails = isqlstrfordetails_bak;
                }
                if (!string.IsNullOrEmpty(usqlstrfordetails))
                {
                    //更新采购入库明细表  
                    usqlstrfordetails = JsonProcess.replaceStr(usqlstrfordetails, jOrder, jdetails, "收货管理 明细更新");
                    sqlCmd.CommandText = usqlstrfordetails;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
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


            if (!string.IsNullOrEmpty(usqlstr))
            {
                //更新采购入库汇总表  
                usqlstr = JsonProcess.replaceStr(usqlstr, jOrder, null, "收货管理 汇总更新");

                sqlCmd.CommandText = usqlstr;

                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + usqlstr);
                }
                usqlstr = usqlstr_bak;
            }

            return iOrderFullExCnt;
        }

        /// <param name="debugLog">日志类</param>  
        /// <returns>返回订单处理结果</returns>  
        override public bool proCreatDrugInfo(string msgId, ref JObject requstObj,Log debugLog)
        {

            bool retBool = false;
            JObject jData = (JObject)requstObj["data"];


            string isqlstr = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;

            jData["goInnerOrderId"]="";
            jData["goOrderId"]="";
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            try
            {
                // A missing sorts key casts to null and falls back to an empty array. Repeated
                // sortListId values let the last entry win. Ids 1, 3 and 4 copy sortName; id 2
                // copies sortId.
                foreach(JObject jsort in (JArray)jData["sorts"] ?? new JArray())
                {
                    if(Convert.ToString(jsort["sortListId"]).Trim() == "1")
                    {
                        jData["JX"] = jsort["sortName"].ToString();
                    }
                    else if (Convert.ToString(jsort["sortListId"]).Trim() == "2")
                    {
                        jData["LB"] = jsort["sortId"].ToString();
                    }
                    else if (Convert.ToString(jsort["sortListId"]).Trim() == "3")
                    {
                        jData["businessscope"] = jsort["sortName"].ToString();
                    }
                    else if (Convert.ToString(jsort["sortListId"]).Trim() == "4")
                    {
                        jData["chflx"] = jsort["sortName"].ToString();
                    }

                }

                string NewSpid = GetResultStrinFormSQL(GetSqlforNewSpid(), sqlCmd);
                jData["spid"] = NewSpid;

                //生成新的药品编码  
                string lbValue = jData["LB"] == null ? "" : jData["LB"].ToString();
                // LB becomes the {0} prefix, with quotes doubled. Without an LB sort the prefix is
                // empty and the LIKE matches every spbh.
                string LBStr=string.Format(GetSqlforNewDrugCode(), lbValue.Replace("'", "''"));

                string NewDrugCode = GetResultStrinFormSQL(LBStr, sqlCmd);
                jData["drugCode"] = NewDrugCode;
            }
            catch
            {
                // The finally below is not reached yet at this point, so the connection is closed
                // here before rethrowing.
                sqlConn.Close();
                throw;
            }

            IDbTransaction isTransaction = sqlConn.BeginTransaction();
            sqlCmd.Transaction = isTransaction;
            try
            {   
                //先构建orderinfo的整体sql
                isqlstr = JsonProcess.replaceStr(isqlstr, jData, null, "药品首营资料创建");
                debugLog.displayLog(isqlstr, "");
                sqlCmd.CommandText = isqlstr;

                int iOrderFullExCnt = 0;

                try
                {
                    iOrderFullExCnt = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是："+jData.ToString(),"");
                    throw e;
                }

                if (iOrderFullExCnt <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + jData.ToString(), "");
                    retBool = false;
                }
                else
                {
                    retBool = true;
                }
                isTransaction.Commit();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Commit Exception Type: {0}", ex.GetType());
                Console.WriteLine("  Message: {0}", ex.Message);
                debugLog.displayLog(ex.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + ex.Message, "proCreatDrugInfo");
                try
                {
                    // A rollback failure is only logged; the original error's message is what gets
                    // rethrown.
                    isTransaction.Rollback();
                }
                catch (Exception ex2)
                {
                    Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    Console.WriteLine("  Message: {0}", ex2.Message);
                    debugLog.displayLog(ex2.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex2.Message, "proCreatDrugInfo");
                }
                retBool = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
            if (sqlConn != null)
            {
                sqlConn.Close();
            }
            return retBool;
        }

        /// <summary>
        /// 配送商商品目录创建
        /// </summary>
        override public bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Does nothing and always reports success.
            return true;
        }

        /// <summary>
        /// Reads the CAO row of maxbh. SUBSTRING starting at 0 returns one character fewer than its
        /// length argument, so the result is maxbh without its last LEN(recnum) characters,
        /// followed by recnum. Example: maxbh 'AB00120' (7 chars) and recnum 121 give
        /// SUBSTRING(...,0,5) = 'AB00', then 'AB00121'.
        /// </summary>
        public string getNewSheetIdByProcedureForBellaNia(IDbCommand sqlCmd, Log debugLog)
        {
            try
            {
                //调用类型为CAO  
                string sqlCheck = "SELECT  SUBSTRING(maxbh,0,LEN(maxbh)-LEN(recnum)+1)+ CONVERT(VARCHAR,recnum)    FROM dbo.maxbh WHERE biaoshi ='CAO'";
                string rstStr = GetResultStrinFormSQL(sqlCheck, sqlCmd);
                debugLog.displayLog(rstStr, "");
                return rstStr;
            }
            catch (Exception e)
            {
                debugLog.displayLog(e.Message, "");
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Supplies table retmxls with time column rq to the base hook.
        /// </summary>
        protected override JObject getUsingTable()
        {
            JObject jRst = new JObject(
               new JProperty("UsingTableName", "retmxls"),
               new JProperty("TimeColumnName", "rq")
               );
            return jRst;
        }
    }
}
