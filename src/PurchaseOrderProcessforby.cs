/*
 * Turns purchase-order and new-drug messages received as JSON into SQL Server rows for one store
 * database, overriding hooks of PurchaseOrderProcessBase. The drug hooks run in order:
 * InitDrugInfo flattens the category list and assigns a drugCode, then CheckDrugInfo looks for an
 * existing item with the same barcode and pack. For order documents, proOrderBeforeInsert puts the
 * terminal's machine number into jOrder, and each Before* hook then reads it to allocate two
 * numbers: a per-machine counter from t_sys_bill and a per-day sheet number. The
 * proOrderInsertFor* methods then run configured SQL templates, filled from jOrder and each
 * detail, on the caller's command object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Each document kind is tied to a type code: BHS for plan, CGD for the temporary order, SHD
    /// and YSD for rejection, and RKD for transfer. The *SheetId fields it writes are inherited
    /// and, after each Before* hook, hold the last number allocated.
    /// </summary>
    class PurchaseOrderProcessforby:PurchaseOrderProcessBase
    {
        /// <summary>
        /// Builds the query that yields the next item code for category LB. The default query takes
        /// the highest sx# whose leading digits equal LB read as an integer and adds 1, skipping
        /// codes that start with 10005. With LB "12" and existing codes 120007 and 120009 it
        /// returns 120010; with no match it returns '12'+'0001', i.e. 120001. A leading zero
        /// changes the two paths: for "012" the prefix match uses 12, but the fallback is 0120001.
        /// </summary>
        protected  String GetSqlforNewDrugCode(String LB)
        {
            // Doubling single quotes keeps LB inside the quoted SQL literal. A configured template
            // receives the same escaped value as {0}.
            String safeLB = LB == null ? null : LB.Replace("'", "''");
            // An empty SqlStrForNewDrugCode setting selects the built-in query; any other value is
            // used as a format string.
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                return string.Format("SELECT ISNULL(MAX(sx#)+1, '{0}'+'0001')   FROM  t_item_info  WHERE   LEFT(sx#,LEN(CONVERT(INT,'{0}'))) =  CONVERT(VARCHAR,CONVERT(INT,'{0}')) and sx# not like '10005%'", safeLB);
                                           
            }
            return string.Format(SysConfigRequest.Instance.SqlStrForNewDrugCode, safeLB);
        }
        /// <summary>
        /// Prepares a new-drug record in place. data is the same JObject as requstObj["data"], so
        /// the LB/HS/JX keys, the sortId_/sortName_ keys and the drugCode written here are all
        /// visible to the caller and to CheckDrugInfo. Each failure sends a status-414, code-4002
        /// reply carrying an empty drugCode, uploads an error log, and returns false. It returns
        /// true only when a non-empty drugCode is present at the end.
        /// </summary>
        public override Boolean InitDrugInfo(String msgId, ref JObject requstObj, StoreManager.Log debugLog) 
        {
            Boolean result = false;
            // A missing request, a missing data member, or data that is not an object is rejected
            // before anything is read.
            if ((requstObj == null) || (requstObj["data"] == null) || !(requstObj["data"] is JObject))
            {
                result = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<String, Object> errorData = new Dictionary<String, Object>();
                errorData["drugCode"] = "";
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414, msgId, "socket收到的药品首营资料信息为空", errorData, 4002));
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return result;
            }
            JObject data = (JObject)requstObj["data"];
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                // Both order-id fields are reset to empty strings so later templates never see
                // values carried in from the request.
                data["goInnerOrderId"] = "";
                data["goOrderId"] = "";
                // sortListId 1, 2 and 3 become the LB and HS ids and the JX name. When a list id
                // repeats, the later entry wins. Entries with other list ids are ignored here, and
                // a sort with no sortListId throws, which leads to the error reply below.
                foreach (JObject sort in(JArray)data["sorts"])
                {
                    if (sort["sortListId"].ToString().Trim() == "1")
                    {
                        data["LB"] = sort["sortId"].ToString();
                    }
                    else if (sort["sortListId"].ToString().Trim() == "2")
                    {
                        data["HS"] = sort["sortId"].ToString();
                    }
                    else if (sort["sortListId"].ToString().Trim() == "3")
                    {
                        data["JX"] = sort["sortName"].ToString();
                    }
                }
                // Every sort is also copied under keys built from its list id. For example,
                // {sortListId:2, sortId:"H1", sortName:"x"} adds sortId_2 = "H1" and sortName_2 =
                // "x". A null entry or any missing member throws with its index, and the catch
                // turns that into the error reply.
                if ((data["sorts"] != null) || !(data["sorts"] is JArray))
                {
                    JArray sorts = data["sorts"] as JArray;
                    Int32 iSorts = 0, iCountSorts = sorts.Count;
                    for (iSorts = 0; iSorts < iCountSorts; iSorts++)
                    {
                        if (sorts[iSorts] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}]为空", iSorts));
                        }
                        if (sorts[iSorts]["sortListId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortListId]为空", iSorts));
                        }
                        if (sorts[iSorts]["sortId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortId]为空", iSorts));
                        }
                        if (sorts[iSorts]["sortName"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortName]为空", iSorts));
                        }
                        data["sortId_" + data["sorts"][iSorts]["sortListId"]] = data["sorts"][iSorts]["sortId"].ToString();
                        data["sortName_" + data["sorts"][iSorts]["sortListId"]] = data["sorts"][iSorts]["sortName"].ToString();
                    }
                }
            }
            catch (Exception e)
            {
                result = false;
                String error = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", e.Message.ToString());
                debugLog.displayLog(error, "");
                Dictionary<String, Object> errorData = new Dictionary<String, Object>();
                errorData["drugCode"] = "";
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414, msgId, error, errorData, 4002));
                SqlProcessor.uploadStoreErrorLog(error, "proRemoteOrder");
                return result;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            try
            {
                // When no sort has list id 1, data["LB"] is null, and ToString throws here. The
                // catch below reports that as a code-generation error.
                String sql = GetSqlforNewDrugCode(data["LB"].ToString());
                if (String.IsNullOrWhiteSpace(sql))
                {
                    result = false;
                    String error = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(error, "");
                    Dictionary<String, Object> errorData = new Dictionary<String, Object>();
                    errorData["drugCode"] = "";
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414, msgId, error, errorData, 4002));
                    SqlProcessor.uploadStoreErrorLog(error, "proRemoteOrder");
                    return result;
                }
                // A drugCode already supplied in the request is kept, and no query runs. Only an
                // absent or empty one is generated.
                if (data["drugCode"] == null || data["drugCode"].ToString().Equals(""))
                {
                    String drugCode = "";
                    // The SQL is passed through JsonProcess.replaceStr with data as its source
                    // before it runs, so a configured template may also refer to fields of the
                    // request.
                    sql = JsonProcess.replaceStr(sql, data, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: "+ sql, "");
                    drugCode = GetResultStrinFormSQL(sql);
                    data["drugCode"] = drugCode;
                }
                // An empty query result also counts as failure, so the method never returns true
                // without a code.
                if ((data["drugCode"] == null) || data["drugCode"].ToString().Equals(""))
                {
                    result = false;
                    String error = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(error, "");
                    Dictionary<String, Object> errorData = new Dictionary<String, Object>();
                    errorData["drugCode"] = "";
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414, msgId, error, errorData, 4002));
                    SqlProcessor.uploadStoreErrorLog(error, "proRemoteOrder");
                    return result;
                }
                result = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + data["drugCode"].ToString(), "");
            }
            catch (Exception e)
            {
                result = false;
                String error = string.Format("新建首营获取的商品编码出错 错误为:{0}", e.Message.ToString());
                debugLog.displayLog(error, "");
                Dictionary<String, Object> errorData = new Dictionary<String, Object>();
                errorData["drugCode"] = "";
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414, msgId, error, errorData, 4002));
                SqlProcessor.uploadStoreErrorLog(error, "proRemoteOrder");
                return result;
            }
            return result;
        }
        /// <summary>
        /// Reports whether the drug in requstObj is new. It returns true when the lookup query
        /// returns nothing, and false when it returns a value or throws. Only the exception path
        /// sends a reply (status 414, code 4003) and uploads an error log, so a found duplicate
        /// comes back silently as false. requstObj["data"] and its drugCode must already exist, as
        /// InitDrugInfo leaves them; otherwise the reads before the try throw to the caller.
        /// </summary>
        public override Boolean CheckDrugInfo(String msgId, ref JObject requstObj, StoreManager.Log debugLog)
        {
            Boolean result = false;
            debugLog.displayLog("药品首营开始查重", "");
            JObject data = (JObject)requstObj["data"];
            Dictionary<String, Object> errorData = new Dictionary<String, Object>();
            errorData["drugCode"] = ((JObject)requstObj["data"])["drugCode"].ToString();
            try
            {
                // The configured template is filled first, and the built-in lookup is used only
                // when that result is null or empty. The built-in lookup matches the item table on
                // tm and gg, with VAL_barCode and VAL_pack left for replaceStr to fill from data.
                string sql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                sql = JsonProcess.replaceStr(sql, data, null, "药品编码查询");
                if (String.IsNullOrEmpty(sql))
                {
                    sql = JsonProcess.replaceStr("SELECT *  FROM  t_item_info WHERE  tm = 'VAL_barCode' AND gg='VAL_pack'", data, null, "药品编码查询");
                }
                debugLog.displayLog("药品首营查重sql语句" + sql, "");
                if (!string.IsNullOrEmpty(GetResultStrinFormSQL(sql)))
                {
                    result = false;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "");
                    result = true;
                }
            }
            catch (Exception e)
            {
                result = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + e.Message, "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414, msgId, "创建药品首营资料失败", errorData, 4003));
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + e.Message, "proCreatDrugInfo");
            }
            return result;
        }



        #region pchRejected
        /// <summary>
        /// The rejection path is entered when any one of its four SQL templates is configured. None
        /// of the parameters affect the result.
        /// </summary>
        public override Boolean IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, Boolean isCheck, Log debugLog)
        {
            return !SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("");
        }
        /// <summary>
        /// Allocates both numbers for a rejection: the SHD counter from t_sys_bill row sb=6 goes to
        /// SHDSheetId, and the per-day SHD sheet number goes to SHDId. jOrder["machineNum"] must
        /// already be set by proOrderBeforeInsert, or this throws.
        /// </summary>
        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder,
            StoreManager.Log debugLog)
        {
            this.pchRejectedSheetId = this.getNewSheetIdByProcedureForBoYou("SHD", jOrder["machineNum"].ToString(), sqlCmd, debugLog);
            jOrder["SHDSheetId"] = this.pchRejectedSheetId;
            this.pchRejectedSheetId = this.getNewIdByProcedureForBoYou("SHD", sqlCmd, debugLog);
            jOrder["SHDId"] = this.pchRejectedSheetId;
            debugLog.displayLog(jOrder["SHDId"].ToString(), "");
        }

        /// <summary>
        /// Writes a rejection in a fixed order: header insert, YSD number allocation, header
        /// update, then an insert and an update for each detail. The YSD numbers are allocated
        /// after the header insert, so only the update and detail templates can use YSDSheetId and
        /// YSDId. Any failing statement is logged with the order id and rethrown with its SQL text,
        /// which stops the remaining steps. Undoing the statements that already ran is left to
        /// whatever owns sqlCmd.
        /// </summary>
        public override int proOrderInsertForPchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder,StoreManager.Log debugLog)
        {
            string strPchRejectedExistSql = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder;
            string strPchRejectedNoExistSql = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
            string strPchRejectedUpdateSql = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
            string strPchRejectedDetailUpdateSql = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;

            // Each working copy starts as its template and is restored after use. This matters
            // inside the detail loop: without the restore, the second detail would run SQL already
            // filled in for the first.
            string strTempPchRejectedExistSql = strPchRejectedExistSql;
            string strTempPchRejectedNoExistSql = strPchRejectedNoExistSql;
            string strTempPchRejectedUpdateSql = strPchRejectedUpdateSql;
            string strTempPchRejectedDetailUpdateSql = strPchRejectedDetailUpdateSql;

            // orderId is read only for log messages, but the explicit cast throws when the value
            // is missing or not numeric, so the method fails before running any statement.
            int orderId = (int)jOrder["orderId"];

            int rtn = 0;

            if (!string.IsNullOrEmpty(strPchRejectedExistSql))
            {
                strTempPchRejectedExistSql = JsonProcess.replaceStr(strTempPchRejectedExistSql, jOrder, null, "验收管理 汇总插入");

                try
                {
                    rtn = SqlProcessor.ExecuteCommd(strTempPchRejectedExistSql, sqlCmd);
                }
                catch (Exception ex1)
                {
                    debugLog.displayLog("插入验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入验收汇总表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + strTempPchRejectedExistSql);
                }
                strTempPchRejectedExistSql = strPchRejectedExistSql;
            }
            // YSD numbers come from the same sb=6 counter row as SHD. The sheet id is one more
            // than the stored value.
            this.pchRejectedSheetId = this.getNewSheetIdByProcedureForBoYou("YSD", jOrder["machineNum"].ToString(), sqlCmd, debugLog);
            jOrder["YSDSheetId"] = this.pchRejectedSheetId;
            this.pchRejectedSheetId = this.getNewIdByProcedureForBoYou("YSD", sqlCmd, debugLog);
            jOrder["YSDId"] = this.pchRejectedSheetId;
            debugLog.displayLog(jOrder["YSDId"].ToString(), "");

            if (!string.IsNullOrEmpty(strPchRejectedUpdateSql))
            {
                strTempPchRejectedUpdateSql = JsonProcess.replaceStr(strTempPchRejectedUpdateSql, jOrder, null, "验收管理 汇总更新");

                try
                {
                    SqlProcessor.ExecuteCommd(strTempPchRejectedUpdateSql, sqlCmd);
                }
                catch (Exception ex1)
                {
                    debugLog.displayLog("更新验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新验收汇总表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + strTempPchRejectedUpdateSql);
                }

                strTempPchRejectedUpdateSql = strPchRejectedUpdateSql;
            }


            // Every object in details gets its own insert and its own update, each filled with
            // both the order and that detail.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();

                if (!string.IsNullOrEmpty(strPchRejectedNoExistSql))
                {
                    strTempPchRejectedNoExistSql = JsonProcess.replaceStr(strTempPchRejectedNoExistSql, jOrder, detail, "验收管理 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(strTempPchRejectedNoExistSql, sqlCmd);
                    }
                    catch (Exception ex1)
                    {
                        debugLog.displayLog("插入验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入验收明细表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + strTempPchRejectedNoExistSql);
                    }

                    strTempPchRejectedNoExistSql = strPchRejectedNoExistSql;
                }

                if (!string.IsNullOrEmpty(strPchRejectedDetailUpdateSql))
                {
                    strTempPchRejectedDetailUpdateSql = JsonProcess.replaceStr(strTempPchRejectedDetailUpdateSql, jOrder, detail, "验收管理 明细更新");

                    try
                    {
                        SqlProcessor.ExecuteCommd(strTempPchRejectedDetailUpdateSql, sqlCmd);
                    }
                    catch (Exception ex1)
                    {
                        debugLog.displayLog("更新验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新验收明细表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + strTempPchRejectedDetailUpdateSql);
                    }

                    strTempPchRejectedDetailUpdateSql = strPchRejectedDetailUpdateSql;
                }
            }

            // The returned count comes only from the header insert, and a count of 0 becomes 1.
            // This also covers the case where no header insert template is configured, so callers
            // never get 0 back from this path.
            rtn = rtn == 0 ? 1 : rtn;

            return rtn;

        }

        /// <summary>
        /// Returns the per-machine counter for a document type from t_sys_bill. The sb row is
        /// chosen by type: BHS uses 7, CGD 1, SHD 6, YSD 6 (returning the stored value plus one),
        /// and any other type, such as RKD, uses 2. The filter js# / 10000000 = machineNum uses
        /// integer division, so machine 101 owns values 1010000000 through 1019999999. machineNum
        /// is placed in the SQL without quotes, so it must be numeric.
        /// </summary>
        public string getNewSheetIdByProcedureForBoYou(string type, string machineNum, IDbCommand dbc, Log debuglog)
        {
            string id = null;
            try
            {
                if (type == "BHS")
                {
                    string sql = String.Format("select js# from t_sys_bill where sb =7 and js# / 10000000 ={0} ", machineNum);
                    id = GetResultStrinFormSQL(sql, dbc);
                    // When the machine has no row yet, the returned id is machineNum followed by
                    // seven zeros, e.g. 1010000000, and a row holding that value plus one
                    // (1010000001) is inserted. long.Parse throws for a machine number that is not
                    // numeric or is too long for a long.
                    if (String.IsNullOrEmpty(id))
                    {
                        id = machineNum + "0000000";
                        String insertsql = String.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 7, {0} )", long.Parse(id) + 1);
                        dbc.CommandText = insertsql;
                        dbc.ExecuteNonQuery();
                    }

                    debuglog.displayLog(id, "");
                    return id;

                }

                if (type == "CGD")
                {
                    string sql = String.Format("select js# from t_sys_bill where sb =1 and js# / 10000000 ={0} ", machineNum);
                    id = GetResultStrinFormSQL(sql, dbc);
                    if (String.IsNullOrEmpty(id))
                    {
                        id = machineNum + "0000000";
                        String insertsql = String.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 1, {0} )", long.Parse(id) + 1);
                        dbc.CommandText = insertsql;
                        dbc.ExecuteNonQuery();
                    }
                    debuglog.displayLog(id, "");
                    return id;

                }

                if (type == "SHD")
                {
                    string sql = String.Format("select js# from t_sys_bill where sb =6 and js# / 10000000 ={0} ", machineNum);
                    id = GetResultStrinFormSQL(sql, dbc);
                    if (String.IsNullOrEmpty(id))
                    {
                        id = machineNum + "0000000";
                        String insertsql = String.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 6, {0} )", long.Parse(id) + 1);
                        dbc.CommandText = insertsql;
                        dbc.ExecuteNonQuery();
                    }
                    debuglog.displayLog(id, "");
                    return id;

                }

                if (type == "YSD")
                {
                    // YSD reads the sb=6 row but selects js#+1. A rejection's YSDSheetId is
                    // therefore one past the value returned for SHD on the same machine when the
                    // row exists.
                    string sql = String.Format("select js#+1 from t_sys_bill where sb =6 and js# / 10000000 ={0} ", machineNum);
                    id = GetResultStrinFormSQL(sql, dbc);
                    if (String.IsNullOrEmpty(id))
                    {
                        id = machineNum + "0000000";
                        String insertsql = String.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 6, {0} )", long.Parse(id) + 1);
                        dbc.CommandText = insertsql;
                        dbc.ExecuteNonQuery();
                    }
                    debuglog.displayLog(id, "");
                    return id;

                }


                // Every type not matched above falls through to sb=2. BeforePchTrans relies on
                // this for "RKD".
                string sql2 = String.Format("select js# from t_sys_bill where sb =2 and js# / 10000000 ={0} ", machineNum);
                id = GetResultStrinFormSQL(sql2, dbc);
                if (String.IsNullOrEmpty(id))
                {
                    id = machineNum + "0000000";
                    String insertsql = String.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 2, {0} )", long.Parse(id) + 1);
                    dbc.CommandText = insertsql;
                    dbc.ExecuteNonQuery();
                }
                debuglog.displayLog(id, "");
                return id;
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown with the same message, and the original exception
                // is kept as the inner exception.
                debuglog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds a per-day sheet number: a six-letter prefix, then the server date in yyMMdd form
        /// (the last six characters of style 112), then a four-digit sequence. The sequence is the
        /// highest last-four-digit value among today's numbers in the matching table, plus 1 and
        /// left-padded with zeros. If today's highest ends in 0041, the result ends in 0042; with
        /// none it ends in 0001. Past 9999 the sequence grows to five digits without padding.
        /// </summary>
        public string getNewIdByProcedureForBoYou(string type, IDbCommand dbc, Log debuglog)
        {
            string id = null;
            try
            {
                if (type == "BHS")
                {
                    string sql = "SELECT 'BHS001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( bhno , Len ( bhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4 )))+1)     end  from t_bhd_master where Substring (bhno,1, 12 ) ='BHS001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";
                    id = GetResultStrinFormSQL(sql, dbc);
                    debuglog.displayLog(id, "");
                    return id;


                }

                if (type == "CGD")
                {
                    string sql = "SELECT 'CGD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( dhno , Len ( dhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4 )))+1)     end  from t_dhd_master where Substring (dhno,1, 12 ) ='CGD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";
                    id = GetResultStrinFormSQL(sql, dbc);
                    debuglog.displayLog(id, "");
                    return id;


                }

                // SHD and YSD both use t_xsd_master.xsno but count separately, because each
                // filters on its own prefix.
                if (type == "SHD")
                {
                    string sql = "SELECT 'SHD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( xsno , Len ( xsno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4 )))+1)     end  from t_xsd_master where Substring (xsno,1, 12 ) ='SHD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";
                    id = GetResultStrinFormSQL(sql, dbc);
                    debuglog.displayLog(id, "");
                    return id;


                }

                if (type == "YSD")
                {
                    string sql = "SELECT 'YSD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( xsno , Len ( xsno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4 )))+1)     end  from t_xsd_master where Substring (xsno,1, 12 ) ='YSD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";

                    id = GetResultStrinFormSQL(sql, dbc);
                    debuglog.displayLog(id, "");
                    return id;


                }

                // Every other type, including "RKD", gets the RKD001 prefix, counted in
                // t_rkd_master.rkno.
                string sql2 = "SELECT 'RKD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( rkno , Len ( rkno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4 )))+1)     end  from t_rkd_master where Substring (rkno,1, 12 ) ='RKD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";

                id = GetResultStrinFormSQL(sql2, dbc);
                debuglog.displayLog(id, "");
                return id;
            }
            catch (Exception ex)
            {
                debuglog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// Finds this terminal's number in t_sys_zd by its MAC address, with colons replaced by
        /// dashes to match the stored form. If nothing matches it takes the first row of the table,
        /// and if the table is empty it falls back to "101" and logs the fallback. The counter
        /// lookups above rely on the result being numeric.
        /// </summary>
        public string getMachineNum(Log debuglog, IDbCommand dbc)
        {

            string result = GetResultStrinFormSQL( String.Format("SELECT j# FROM t_sys_zd WHERE  sMacAddress ='{0}'", SqlProcessor.GetMacAdress().Replace(":","-")),dbc);

            if (String.IsNullOrEmpty(result))
            {
                // This fallback query uses the overload without dbc, so it does not run on the
                // caller's command.
                result = GetResultStrinFormSQL("SELECT TOP 1 j# FROM t_sys_zd ");
                if (String.IsNullOrEmpty(result))
                {
                    debuglog.displayLog("获取机器号出错,随机生成机器号", "");
                    result = "101";
                }

            }
            
            
            return result;
          
        }

        #endregion
        /// <summary>
        /// Must run before any Before* hook, because each of them reads jOrder["machineNum"] to
        /// allocate its counter.
        /// </summary>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            jOrder["machineNum"] = getMachineNum(debugLog, sqlCmd);
        }







        #region pchPlan

        /// <summary>
        /// Allocates the plan's BHS counter (sb=7) into BHSSheetId and its per-day BHS number into
        /// BHSId.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            
            this.pchPlanSheetId = this.getNewSheetIdByProcedureForBoYou("BHS", jOrder["machineNum"].ToString(), sqlCmd, debugLog);
            jOrder["BHSSheetId"] = this.pchPlanSheetId;
            // The parsed value is not kept, so this line only acts as a check. It throws when the
            // counter does not fit in an Int32, so BHSId is never set. For example, machine 215
            // starts at 2150000000, which exceeds 2147483647.
            int.Parse(this.pchPlanSheetId.Trim());
            this.pchPlanSheetId = this.getNewIdByProcedureForBoYou("BHS", sqlCmd, debugLog);
            jOrder["BHSId"] = this.pchPlanSheetId;
        }

        #endregion

        #region pchOrdTmp


        /// <summary>
        /// Allocates the temporary order's CGD counter (sb=1) into CGDSheetId and its per-day CGD
        /// number from t_dhd_master into CGDId.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            this.pchOrdTmpSheetId = this.getNewSheetIdByProcedureForBoYou("CGD", jOrder["machineNum"].ToString(), sqlCmd, debugLog);
            jOrder["CGDSheetId"] = this.pchOrdTmpSheetId;
            this.pchOrdTmpSheetId = this.getNewIdByProcedureForBoYou("CGD", sqlCmd, debugLog);
            jOrder["CGDId"] = this.pchOrdTmpSheetId;

        }

        /// <summary>
        /// Runs the temporary-order templates in this order: header insert, one insert per detail,
        /// header update, and a single detail update. The final update is filled from jOrder only,
        /// with no detail, so it runs once however many details there are. Unlike the rejection
        /// path, the header insert count is returned unchanged, so 0 is returned when nothing is
        /// inserted or no header template is configured. A failing statement is logged and rethrown
        /// with its SQL, which stops the steps after it.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string strPchOrdTmpExistSql = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string strPchOrdTmpNoExistSql = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string strPchOrdTmpUpdateSql = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string strPchOrdTmpDetailUpdateSql = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string strTempPchOrdTmpExistSql = strPchOrdTmpExistSql;
            string strTempPchOrdTmpNoExistSql = strPchOrdTmpNoExistSql;
            string strTempPchOrdTmpUpdateSql = strPchOrdTmpUpdateSql;
            string strTempPchOrdTmpDetailUpdateSql = strPchOrdTmpDetailUpdateSql;

            
            int orderId = (int)jOrder["orderId"];

            int rtn = 0;
            if (!string.IsNullOrEmpty(strPchOrdTmpExistSql))
            {
                strTempPchOrdTmpExistSql = JsonProcess.replaceStr(strTempPchOrdTmpExistSql, jOrder, null, "采购记录 汇总插入");
                try
                {
                    rtn = SqlProcessor.ExecuteCommd(strTempPchOrdTmpExistSql, sqlCmd);
                }
                catch (Exception ex1)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + strTempPchOrdTmpExistSql);
                }
                strTempPchOrdTmpExistSql = strPchOrdTmpExistSql;
            }
            // The insert template is restored after each detail so that every detail is filled
            // from the unmodified template.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(strPchOrdTmpNoExistSql))
                {
                    strTempPchOrdTmpNoExistSql = JsonProcess.replaceStr(strTempPchOrdTmpNoExistSql, jOrder, detail, "采购记录 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(strTempPchOrdTmpNoExistSql, sqlCmd);
                    }
                    catch (Exception ex1)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + strTempPchOrdTmpNoExistSql);
                    }
                    strTempPchOrdTmpNoExistSql = strPchOrdTmpNoExistSql;
                }

            }

            if (!string.IsNullOrEmpty(strPchOrdTmpUpdateSql))
            {
                strTempPchOrdTmpUpdateSql = JsonProcess.replaceStr(strTempPchOrdTmpUpdateSql, jOrder, null, "采购记录 汇总更新");

                try
                {
                    SqlProcessor.ExecuteCommd(strTempPchOrdTmpUpdateSql, sqlCmd);
                }
                catch (Exception ex1)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + strTempPchOrdTmpUpdateSql);
                }

                strTempPchOrdTmpUpdateSql = strPchOrdTmpUpdateSql;
            }

            if (!string.IsNullOrEmpty(strPchOrdTmpDetailUpdateSql))
            {
                strTempPchOrdTmpDetailUpdateSql = JsonProcess.replaceStr(strTempPchOrdTmpDetailUpdateSql, jOrder, null, "采购记录 明细更新");


                try
                {
                    SqlProcessor.ExecuteCommd(strTempPchOrdTmpDetailUpdateSql, sqlCmd);
                }
                catch (Exception ex1)
                {
                    debugLog.displayLog("更新采购记录明细表时出现异常", "");
                    debugLog.displayLog("异常发生在 订单号=" + orderId + "处", "");
                    throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + strTempPchOrdTmpDetailUpdateSql);
                }

                strTempPchOrdTmpDetailUpdateSql = strPchOrdTmpDetailUpdateSql;
            }
            return rtn;
        }


        #endregion

        #region pchTrans
        /// <summary>
        /// Allocates the transfer numbers. "RKD" has no branch of its own, so the counter comes
        /// from t_sys_bill row sb=2 and the per-day number from t_rkd_master with the RKD001
        /// prefix.
        /// </summary>
        public override  void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            
            this.pchTransSheetId = this.getNewSheetIdByProcedureForBoYou("RKD", jOrder["machineNum"].ToString(), sqlCmd, debugLog);
            jOrder["RKDSheetId"] = this.pchTransSheetId;
            this.pchTransSheetId = this.getNewIdByProcedureForBoYou("RKD", sqlCmd, debugLog);
            jOrder["RKDId"] = this.pchTransSheetId;

        }

        #endregion




        #region 贵宾卡
        /// <summary>
        /// Tells the base class which table it works with and which column holds its time:
        /// t_pos_syd and ct.
        /// </summary>
        protected override JObject getUsingTable()
        {
            JObject jUsingTable = new JObject();
            jUsingTable["UsingTableName"] = "t_pos_syd";
            jUsingTable["TimeColumnName"] = "ct";
            return jUsingTable;
        }

        #endregion
    }
}
