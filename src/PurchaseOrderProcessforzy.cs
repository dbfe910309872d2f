/*
 * Another store's variant of the purchase-order hooks. Plan (BHS), adjustment (CGD) and receipt
 * (RKD) records each get two numbers before they are written. The first is a numeric sheet id read
 * from t_sys_bill counters, scoped by machine number. The second is a dated text number built from
 * the matching master table. proOrderBeforeInsert resolves machineNum from t_sys_zd using the
 * host's MAC address; the Before* hooks read that field, so they use the default "101" unless it
 * has already run on this instance. proCreatDrugInfo maps sort entries to fields, generates a
 * category-prefixed drug code and runs the configured creation statement in a transaction.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforzy : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Holds the numeric BHS sheet id parsed in BeforePchPlan.
        /// </summary>
        private int bshid;
        /// <summary>
        /// Default machine number. Replaced by the lookup in proOrderBeforeInsert and used as the
        /// counter scope in getNewSheetIdByProcedureForDorreLia.
        /// </summary>
        private string machineNum = "101";

        private string strForSerialOrder = "";
        
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            // Colons in the MAC address become hyphens before matching sMacAddress. On no match it
            // falls back to an arbitrary first row of t_sys_zd (TOP 1 with no ORDER BY), and only
            // if the table is empty to "101".
            machineNum = GetResultStrinFormSQL(string.Format("SELECT j# FROM t_sys_zd WHERE  sMacAddress ='{0}'", SqlProcessor.GetMacAdress().Replace(":", "-")), sqlCmd);
            if (string.IsNullOrEmpty(machineNum))
            {
                machineNum = GetResultStrinFormSQL("SELECT TOP 1 j# FROM t_sys_zd ", sqlCmd);
                if (string.IsNullOrEmpty(machineNum))
                {
                    debugLog.displayLog("获取机器号出错,随机生成机器号", "");
                    machineNum = "101";
                }
            }
        }
        /// <summary>
        /// 采购入库单被转为t_bhd_master时的前处理
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // BHS uses t_sys_bill counter sb = 7 within this machine's block.
                pchPlanSheetId = getNewSheetIdByProcedureForDorreLia("BHS", machineNum, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购入库单号：" + pchPlanSheetId, "");
                strForSerialOrder += "  取到的采购入库单号：" + pchPlanSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            jOrder["BHSSheetId"] = pchPlanSheetId;
            // The sheet id must parse as an Int32. Ids are machineNum × 10,000,000 and up, so
            // machine 214 gives 2,140,000,000, which still fits, while 215 gives 2,150,000,000,
            // which is above Int32.MaxValue, so parsing throws.
            bshid = Int32.Parse(pchPlanSheetId.Trim());
            // The second value is the dated text number from t_bhd_master.bhno.
            pchPlanSheetId = getNewIdByProcedureForDorreLia("BHS", sqlCmd, debugLog);
            jOrder["BHSId"] = pchPlanSheetId;
        }
        /// <summary>
        /// 调整单被转为t_dhd_master时的前处理
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // CGD uses counter sb = 1. Its text number comes from t_dhd_master.dhno.
                pchOrdTmpSheetId = getNewSheetIdByProcedureForDorreLia("CGD", machineNum, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购入库单号：" + pchOrdTmpSheetId, "");
                strForSerialOrder += "  取到的采购入库单号：" + pchOrdTmpSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            if (pchOrdTmpSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            jOrder["CGDSheetId"] = pchOrdTmpSheetId;
            pchOrdTmpSheetId = getNewIdByProcedureForDorreLia("CGD", sqlCmd, debugLog);
            jOrder["CGDId"] = pchOrdTmpSheetId;
        }
        /// <summary>
        /// Same two-step numbering as the other hooks. RKD uses counter sb = 2, and its text number
        /// comes from t_rkd_master.rkno.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                pchTransSheetId = getNewSheetIdByProcedureForDorreLia("RKD", machineNum, sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + pchTransSheetId, "");
                strForSerialOrder += "  取到的收货单号：" + pchTransSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            jOrder["RKDSheetId"] = pchTransSheetId;
            pchTransSheetId = getNewIdByProcedureForDorreLia("RKD", sqlCmd, debugLog);
            jOrder["RKDId"] = pchTransSheetId;
        }

        /// <summary>
        /// 需要取最大订单号的表名称
        /// </summary>
        /// <returns></returns>
        protected override JObject getUsingTable()
        {
            // Base hook; names t_xsd_master with js_Date as its time column.
            return new JObject
                (
                    new JProperty("UsingTableName", "t_xsd_master"),
                    new JProperty("TimeColumnName", "js_Date")
                );
        }

        /// <summary>
        /// 订单更新前的数据处理
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Does no preprocessing and always reports success.
            return true;
        }
        protected override string GetSqlforNewDrugCode()
        {
            // {0} is filled with the category id LB. The default SQL takes max(sx#)+1 over items
            // whose sx# starts with the category as an integer, or else category + '0001'.
            // Example: LB '03' converts to 3, so items starting with '3' are matched; max 30017
            // gives 30018, and no match gives '030001'. LB must be numeric text for CONVERT(INT)
            // to work.
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {//以类别编号开头生成新的药品编码
                return @"SELECT ISNULL(MAX(sx#)+1, '{0}'+'0001')   FROM  t_item_info  WHERE   LEFT(sx#,LEN(CONVERT(INT,'{0}'))) =  CONVERT(VARCHAR,CONVERT(INT,'{0}')) ";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool result = false;
            JObject jObj = (JObject)requstObj["data"];

            string strDrugInfoProcess = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;
            jObj["goInnerOrderId"] = "";
            jObj["goOrderId"] = "";

            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);

            try
            {
                // First pass over the sorts: sortListId 1 sets LB from sortId, 2 sets HS from
                // sortId, and 3 sets JX from sortName. A missing sorts key means an empty list. A
                // later entry with the same id overwrites. Any throw inside this try closes the
                // connection and rethrows.
                foreach (JObject sortInfo in (JArray)jObj["sorts"] ?? new JArray())
                {
                    if (Convert.ToString(sortInfo["sortListId"]).Trim() == "1")
                    {
                        jObj["LB"] = sortInfo["sortId"].ToString();
                    }
                    else if (Convert.ToString(sortInfo["sortListId"]).Trim() == "2")
                    {
                        jObj["HS"] = sortInfo["sortId"].ToString();
                    }
                    else if (Convert.ToString(sortInfo["sortListId"]).Trim() == "3")
                    {
                        jObj["JX"] = sortInfo["sortName"].ToString();
                    }
                }

                // Second pass checks every entry has all three fields, naming the index in the
                // error. It then flattens each into sortId_<sortListId> and sortName_<sortListId>.
                if (jObj["sorts"] != null && jObj["sorts"] is JArray)
                {
                    JArray sortsArray = jObj["sorts"] as JArray;
                    for (int i = 0, size = sortsArray.Count; i < size; i++)
                    {
                        if (sortsArray[i] == null)
                            throw new Exception(string.Format("sorts[{0}]为空", i));
                        if (sortsArray[i]["sortListId"] == null)
                            throw new Exception(string.Format("sorts[{0}][sortListId]为空", i));
                        if (sortsArray[i]["sortId"] == null)
                            throw new Exception(string.Format("sorts[{0}][sortId]为空", i));
                        if (sortsArray[i]["sortName"] == null)
                            throw new Exception(string.Format("sorts[{0}][sortName]为空", i));
                        jObj["sortId_" + jObj["sorts"][i]["sortListId"]] = jObj["sorts"][i]["sortId"].ToString();
                        jObj["sortName_" + jObj["sorts"][i]["sortListId"]] = jObj["sorts"][i]["sortName"].ToString();
                    }
                }
                // Single quotes are doubled because the value is placed inside SQL string literals
                // in the template. With no category the prefix is empty.
                string sortPrefix = jObj["LB"] == null ? "" : jObj["LB"].ToString().Replace("'", "''");
                // String.Format fills every {0}. Any configured replacement template must contain
                // no other brace pairs, or formatting throws.
                string sqlStr = String.Format(GetSqlforNewDrugCode(), sortPrefix);
                string sqlStrForCreateDrugInfo = GetResultStrinFormSQL(sqlStr, sqlCmd);


                // Unlike the other store's class, an incoming drugCode is always replaced by the
                // generated one.
                jObj["drugCode"] = sqlStrForCreateDrugInfo;
                debugLog.displayLog("newDrugCode", "");
            }
            catch
            {
                sqlConn.Close();
                throw;
            }

            // The transaction covers only the creation statement; the code was computed before it
            // began.
            IDbTransaction trans = sqlConn.BeginTransaction();
            sqlCmd.Transaction = trans;
            try
            {
                strDrugInfoProcess = JsonProcess.replaceStr(strDrugInfoProcess, jObj, null, "药品首营资料创建");
                sqlCmd.CommandText = strDrugInfoProcess;

                int outCome = 0;
                try
                {
                    outCome = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ocEx)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + jObj.ToString(), "");
                    throw ocEx;
                }
                // Zero affected rows still commits and returns false. Only an exception triggers a
                // rollback.
                if (outCome <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + jObj.ToString(), "");
                    result = false;
                }
                else
                {
                    result = true;
                }
                trans.Commit();
            }
            catch (Exception e)
            {
                Console.WriteLine("Commit Exception Type: {0}", e.GetType());
                Console.WriteLine("  Message: {0}", e.Message);

                debugLog.displayLog(e.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + e.Message, "proCreatDrugInfo");

                // Rollback failure is logged and swallowed so the original error is what gets
                // thrown.
                try
                {
                    trans.Rollback();
                }
                catch (Exception ex2)
                {
                    Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    Console.WriteLine("  Message: {0}", ex2.Message);

                    debugLog.displayLog(ex2.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex2.Message, "proCreatDrugInfo");
                }

                result = false;
                throw new Exception(e.Message);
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

            return result;
        }

        /// <summary>
        /// Describe:通过t_sys_bill取单号
        /// create time:2016-12-30 10:11:44
        /// </summary>
        /// <param name="type"></param>
        /// <param name="machineNum"></param>
        /// <param name="dbc"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        private string getNewSheetIdByProcedureForDorreLia(string type, string machineNum, IDbCommand dbc, Log debugLog)
        {
            // Counters live in t_sys_bill rows keyed by sb (7 for BHS, 1 for CGD, 2 for anything
            // else). Each machine owns the block where js# / 10,000,000 equals machineNum. The
            // current js# is returned as read, and an existing row is never incremented here.
            // Example with machine 101: on first use it inserts 1010000001 and returns
            // "1010000000"; later calls return whatever the row then holds. machineNum goes
            // unquoted into SQL, so it must be numeric.
            string newSheetId;
            try
            {
                if (type == "BHS")
                {
                    string strSerialOrderget = string.Format("select js# from t_sys_bill where sb =7 and js# / 10000000 ={0} ", machineNum);

                    string strSerialOrder = GetResultStrinFormSQL(strSerialOrderget, dbc);

                    if (string.IsNullOrEmpty(strSerialOrder))
                    {
                        strSerialOrder = machineNum + "0000000";
                        string strSerialOrderset = string.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 7, {0} )", Int64.Parse(strSerialOrder) + 1);
                        dbc.CommandText = strSerialOrderset;
                        dbc.ExecuteNonQuery();
                    }

                    debugLog.displayLog(strSerialOrder, "");
                    newSheetId = strSerialOrder;
                }
                else if (type == "CGD")
                {

                    string strSerialOrderget = string.Format("select js# from t_sys_bill where sb =1 and js# / 10000000 ={0} ", machineNum);

                    string strSerialOrder = GetResultStrinFormSQL(strSerialOrderget, dbc);
                    if (string.IsNullOrEmpty(strSerialOrder))
                    {
                        strSerialOrder = machineNum + "0000000";
                        string strSerialOrderset = string.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 1, {0} )", Int64.Parse(strSerialOrder) + 1);
                        dbc.CommandText = strSerialOrderset;
                        dbc.ExecuteNonQuery();
                    }
                    debugLog.displayLog(strSerialOrder, "");
                    newSheetId = strSerialOrder;
                }
                else
                {

                    string strSerialOrderget = string.Format("select js# from t_sys_bill where sb =2 and js# / 10000000 ={0} ", machineNum);

                    string strSerialOrder = GetResultStrinFormSQL(strSerialOrderget, dbc);

                    if (string.IsNullOrEmpty(strSerialOrder))
                    {
                        strSerialOrder = machineNum + "0000000";
                        string strSerialOrderset = string.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 2, {0} )", Int64.Parse(strSerialOrder) + 1);
                        dbc.CommandText = strSerialOrderset;
                        dbc.ExecuteNonQuery();
                    }
                    debugLog.displayLog(strSerialOrder, "");
                    newSheetId = strSerialOrder;
                }
            }
            catch (Exception ex)
            {
                debugLog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
            return newSheetId;
        }

        /// <summary>
        /// Builds prefix + '001' + yyMMdd + a four-digit sequence, and looks only at today's rows
        /// (first twelve characters equal that stem). The next sequence is the largest last-four
        /// digits plus 1, left-padded to four. Example: max '0009' gives 10, padded to '0010'; no
        /// row gives '0001'. Past 9999 the result is 10000, with no padding.
        /// </summary>
        public string getNewIdByProcedureForDorreLia(string type, IDbCommand dbc, Log debugLog)
        {
            string newSheetId;
            try
            {
                if (type == "BHS")
                {
                    string strSqlBhno = @"SELECT 'BHS001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( bhno , Len ( bhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=1 THEN '000'
                                        WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=2 THEN '00'
                                        WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=3 THEN '0'
                                        ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4 )))+1)     end  from t_bhd_master where Substring (bhno,1, 12 ) ='BHS001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";

                    string resultNewId = GetResultStrinFormSQL(strSqlBhno, dbc);

                    debugLog.displayLog(resultNewId, "");
                    newSheetId = resultNewId;

                }
                else if (type == "CGD")
                {
                    string strSqlBhno = @"SELECT 'CGD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( dhno , Len ( dhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=1 THEN '000'
                                        WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=2 THEN '00'
                                        WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=3 THEN '0'
                                        ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4 )))+1)     end  from t_dhd_master where Substring (dhno,1, 12 ) ='CGD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";

                    string resultNewId = GetResultStrinFormSQL(strSqlBhno, dbc);
                    debugLog.displayLog(resultNewId, "");
                    newSheetId = resultNewId;
                }
                else
                {
                    string strSqlBhno = @"SELECT 'RKD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( rkno , Len ( rkno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=1 THEN '000'
                                        WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=2 THEN '00'
                                        WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=3 THEN '0'
                                        ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4 )))+1)     end  from t_rkd_master where Substring (rkno,1, 12 ) ='RKD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";

                    string resultNewId = GetResultStrinFormSQL(strSqlBhno, dbc);
                    debugLog.displayLog(resultNewId, "");
                    newSheetId = resultNewId;
                }
            }
            catch (Exception ex)
            {
                debugLog.displayLog(ex.Message, "");
                // Rewrapped with the same message, with the original kept as the inner exception.
                throw new Exception(ex.Message, ex);
            }
            return newSheetId;
        }
    }
}
