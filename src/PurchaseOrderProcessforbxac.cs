/*
 * Implements the bxac purchase-order process on top of PurchaseOrderProcessBase. It builds RK bill
 * numbers from the danhao counter, prepares incoming drug master data and gives it a drug code,
 * checks drug codes for duplicates, and writes a purchase sheet from a formatted order JSON.
 * BeforePchSht must run before proOrderInsertForPchSht, because it puts the new bill number into
 * jOrder["billID"], which the insert reads to choose between the insert and update templates for
 * the other-item record. SQL templates come from SysConfigRequest.Instance and are filled from the
 * JSON by JsonProcess.replaceStr. Failures in the drug steps are logged, answered through
 * debugLog.SendData with code 414, and uploaded as store error logs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Overrides the steps whose SQL, prices or table names are specific to this store type;
    /// everything else comes from PurchaseOrderProcessBase.
    /// </summary>
    class PurchaseOrderProcessforbxac : PurchaseOrderProcessBase
    {       

        /// <summary>
        /// Builds the next bill number as "RK", then the local yyyyMMdd stamp, then a counter of at
        /// least four digits. The counter is cgdh+1 read from the danhao row whose sdate is today's
        /// stamp.
        /// </summary>
        public string getNewSheetIdByProcedureForBX5_3(IDbCommand sqlCmd)
        {
            try
            {
                string sheetID = "";
                if (string.IsNullOrEmpty(sheetID))
                {
                    string time = System.DateTime.Now.ToString("yyyyMMdd");
                    string tmpSheetId = "RK" + time;
                    string BillNumber = this.GetResultStrinFormSQL("Select cgdh+1 from danhao  where sdate = '" + time + "'");
                    if (!string.IsNullOrEmpty(BillNumber))
                    {
                        // Left-pads the counter with zeros to four digits, so "37" gets two zeros
                        // and becomes "0037". A counter of four or more digits, such as "12345",
                        // is appended unchanged.
                        for (int i = 4 - BillNumber.Length; i > 0; i--)
                        {
                            sheetID += "0";
                        }
                        sheetID += BillNumber;
                        sheetID = tmpSheetId + sheetID;
                    }
                    else
                    {
                        // An empty lookup starts the day at 0001. proOrderInsertForPchSht treats a
                        // bill number ending in 0001 as the case for its other-item insert
                        // template.
                        sheetID = tmpSheetId + "0001";
                    }
                }
                return sheetID;
            }
            catch (Exception e)
            {
                // Rewraps the error, keeping its message and the original as the inner exception.
                throw new Exception(e.Message,e);
            }
        }

        /// <summary>
        /// 获取新建调出商品信息的SQL
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {
            // A configured SqlStrForNewDrugCode always wins. The built-in query is used only when
            // that setting is blank or whitespace.
            if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // The next yaoid is the current maximum plus one, or 1 when the table has no rows;
                // a maximum of 1050 yields 1051.
                return "select iif(count(*)>0,MAX(yaoid)+1,1)  FROM  yaoid";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// Prepares the drug record in requstObj["data"] in place. It flattens the sorts list into
        /// type and sort fields, then assigns a drugCode if none was sent. Returns true only when a
        /// non-empty drugCode is in place. Every failure path sends a 414 response with code 4002
        /// and an empty drugCode, uploads the message under proRemoteOrder and returns false.
        /// </summary>
        public override bool InitDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            bool retSuccess = false;

            #region 完成对返回序列SortId的处理
            // A missing request, a missing data member, or data that is not a JSON object is
            // rejected before any field is read.
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                retSuccess = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["drugCode"] = "";//药品编码--药品首营用
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414,
                    msgId, "socket收到的药品首营资料信息为空", data, 4002));
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return retSuccess;
            }
            var dataRow = (JObject)requstObj["data"];
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");

            try
            {
                // Both order references are set to empty strings, so templates that reference them
                // find the fields present.
                dataRow["goInnerOrderId"] = "";//盘点自营用，经营类型中来源经营自营店时需要用到，参考自营店采购从配送中心返回的订单ID，修改为buyInnerOrderId
                dataRow["goOrderId"] = "";//盘点自营用，经营类型中来源经营自营店时需要用到，参考总部采购到配送中心返回的订单ID，修改为buyOrderId
                // A missing sorts member becomes an empty array, so no type fields are set. A
                // sorts value that is not an array makes the cast throw, which the catch below
                // reports. Entries map by trimmed sortListId: 1 to type1, 2 to type2, 3 to jx.
                // Other ids are skipped, and a repeated id overwrites the earlier value.
                foreach (JObject tmp in (JArray)dataRow["sorts"] ?? new JArray())
                {
                    if (Convert.ToString(tmp["sortListId"]).Trim() == "1") dataRow["type1"] = tmp["sortName"].ToString();
                    else if (Convert.ToString(tmp["sortListId"]).Trim() == "2") dataRow["type2"] = tmp["sortName"].ToString();
                    else if (Convert.ToString(tmp["sortListId"]).Trim() == "3") dataRow["jx"] = tmp["sortName"].ToString();
                }
                if (dataRow["sorts"] != null&&dataRow["sorts"] is JArray)
                {
                    var jArrSorts = dataRow["sorts"] as JArray;
                    // This second pass requires sortListId, sortId and sortName on every entry and
                    // stops at the first gap with a message naming its index. Each entry then adds
                    // fields keyed by its list id, so {sortListId: 2, sortId: "A7", sortName: "X"}
                    // sets sortId_2 = "A7" and sortName_2 = "X".
                    for (int i = 0, j = jArrSorts.Count; i < j; i++)
                    {
                        if (jArrSorts[i] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}]为空", i));
                        }
                        if (jArrSorts[i]["sortListId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortListId]为空", i));
                        }
                        if (jArrSorts[i]["sortId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortId]为空", i));
                        }
                        if (jArrSorts[i]["sortName"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortName]为空", i));
                        }
                        dataRow["sortId_" + dataRow["sorts"][i]["sortListId"]] = dataRow["sorts"][i]["sortId"].ToString();
                        dataRow["sortName_" + dataRow["sorts"][i]["sortListId"]] = dataRow["sorts"][i]["sortName"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                retSuccess = false;
                string strErr = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(strErr, "");
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["drugCode"] = "";//药品编码--药品首营用
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414,
                    msgId, strErr, data, 4002));
                SqlProcessor.uploadStoreErrorLog(strErr, "proRemoteOrder");
                return retSuccess;
            }

            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            #endregion
            #region 完成对返回序列Sort的分析
            try
            {
                string sqlDrugCode = GetSqlforNewDrugCode();
                // A blank template is reported as a failure rather than run.
                if (string.IsNullOrWhiteSpace(sqlDrugCode))
                {
                    retSuccess = false;
                    string strErr = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(strErr, "");
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    data["drugCode"] = "";//药品编码--药品首营用
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414,
                        msgId, strErr, data, 4002));
                    SqlProcessor.uploadStoreErrorLog(strErr, "proRemoteOrder");
                    return retSuccess;
                }
                // A drugCode already present in the request is kept; only a missing or empty one
                // is generated.
                if ((dataRow["drugCode"] == null || dataRow["drugCode"].ToString().Equals("")))
                {
                    string tmpCode = "";
                    // Placeholders are filled from dataRow before the query runs, so a configured
                    // query can use the type and sort fields set above.
                    sqlDrugCode = JsonProcess.replaceStr(sqlDrugCode, dataRow, null, "药品首营新增首营药品编码");//使用内置的掌店易计算编码
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sqlDrugCode, "");
                    tmpCode = this.GetResultStrinFormSQL(sqlDrugCode);
                    dataRow["drugCode"] = tmpCode;
                }
                // Checked again because the generation query may have returned an empty string.
                if ((dataRow["drugCode"] == null || dataRow["drugCode"].ToString().Equals("")))
                {
                    retSuccess = false;
                    string strErr = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(strErr, "");
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    data["drugCode"] = "";//药品编码--药品首营用
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414,
                        msgId, strErr, data, 4002));
                    SqlProcessor.uploadStoreErrorLog(strErr, "proRemoteOrder");
                    return retSuccess;
                }
                retSuccess = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + dataRow["drugCode"].ToString(), "");
            }
            catch (Exception ex)
            {
                retSuccess = false;
                string strErr = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(strErr, "");
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["drugCode"] = "";//药品编码--药品首营用
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414,
                    msgId, strErr, data, 4002));
                SqlProcessor.uploadStoreErrorLog(strErr, "proRemoteOrder");
                return retSuccess;
            }
            #endregion
            return retSuccess;
        }

        /// <summary>
        /// Returns true only when SqlStrForDrugInfoCode, filled from the request data, returns an
        /// empty result, meaning no record with that code was found. Any non-empty result returns
        /// false without sending a response. The drugCode read runs before the try, so a request
        /// without data or drugCode throws to the caller. A query error sends a 414 response with
        /// code 4003 carrying the drugCode, uploads the message under proCreatDrugInfo, and returns
        /// false.
        /// </summary>
        public override bool CheckDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            bool retSucess = false;
            debugLog.displayLog("药品首营开始查重", "");
            JObject dataRow = (JObject)requstObj["data"];
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["drugCode"] = dataRow["drugCode"].ToString();//药品编码--药品首营用
            try
            {
                string strSql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                strSql = JsonProcess.replaceStr(strSql, dataRow, null, "药品编码查询");
                debugLog.displayLog("药品首营查重sql语句" + strSql, "");
                if (!string.IsNullOrEmpty(this.GetResultStrinFormSQL(strSql)))
                {
                    retSucess = false;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "");
                    retSucess = true;
                }
            }
            catch (Exception ex)
            {
                retSucess = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex.Message, "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414,
                    msgId, "创建药品首营资料失败", data, 4003));
              SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常："+ex.Message, "proCreatDrugInfo");
            }
            return retSucess;
        }

        /// <summary>
        /// 描述 采购提单时，使用的其他单据的表字段的处理
        /// 添加 从远程订单，根据采购提单的相关字段
        /// </summary>
        /// <param name="jOrder">采购提单的相关格式化之后的json表格</param>
        /// <param name="debugLog"></param>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Stores the new bill number both on the instance and in jOrder["billID"].
            // proOrderInsertForPchSht reads billID from the order, so this call must come first.
            this.pchShtSheetId = this.getNewSheetIdByProcedureForBX5_3(sqlCmd);
            jOrder["billID"] = this.pchShtSheetId;
        }

        /// <summary>
        /// 描述 向采购提单相关的表中插入
        /// </summary>
        /// <param name="sqlConn">数据库连接对象</param>
        /// <param name="jOrder">已经格式化之后的采购提单的JOSN表格</param>
        /// <param name="debugLog"></param>
        /// <returns>插入操作影响的行数</returns>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Templates are read once per call. An empty detail, header or other-item template
            // switches its step off rather than failing.
            string strSqlForPchSqt = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;//采购提单的插入语句（{}内包含的为需要替换的内容）
            string strSqlForPchShtItem = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;//採購提單明細插入
            string strSqlForPchShtDynamic = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;//採購提單倉庫明細插入
            string strSqlForPchSqtUpdata = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;//采购提单的插入语句（{}内包含的为需要替换的内容）
            string strSqlForPchShtItemUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;//採購提單明細插入
            string strSqlForPchShtDynamicUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;//採購提單倉庫明細插入

            string tempStrForPchShtSqlOrder = strSqlForPchSqt;
            string tempStrForPchShtSqlDetail = strSqlForPchShtItem;
            string tempStrForPchShtSqlOtherItem = strSqlForPchShtDynamic;
            string tempStrForPchShtSqlOtherItemUpdate = strSqlForPchShtDynamicUpdate;
            // orderId must hold an integer and billID must be present, or these reads throw before
            // anything is written.
            int sheetIdWeb = (int)jOrder["orderId"];
            string sheetIdDb = jOrder["billID"].ToString();
            int flag = 0;
            int retCount = 0;
            decimal totalCost;//交易总金额
            totalCost = 0;
            if (flag == 0)
            {
                // jOrder["details"] must be an array of objects; each one becomes one detail
                // statement.
                foreach (JObject tempDetailJObject in (JArray)jOrder["details"])
                {
                    string strOrderCode = tempDetailJObject["drugCode"].ToString();
                    if (!strSqlForPchShtItem.Equals(""))
                    {
                        string strOrderCost = "";
                        long drugCodeNumber;
                        // Only a numeric drugCode is priced, from yaoid.lsj. A non-numeric code or
                        // an empty lookup counts as price 0, so that line adds nothing to the
                        // total.
                        if (long.TryParse(strOrderCode.Trim(), out drugCodeNumber))
                        {
                            string strSqlforDetial = "select lsj from  yaoid where yaoid = " + drugCodeNumber;
                            strOrderCost = GetResultStrinFormSQL(strSqlforDetial, sqlCmd);
                        }
                        if (string.IsNullOrEmpty(strOrderCost))
                        {
                            strOrderCost = "0";
                        }
                        // Adds price times quantity, so lsj 2.5 with qty 4 adds 10. The qty value
                        // must parse as a decimal, or the method exits before this line is
                        // inserted.
                        totalCost = totalCost + decimal.Parse(strOrderCost) * decimal.Parse(tempDetailJObject["qty"].ToString());

                        // The template is filled from both the order and the current detail, so it
                        // can mix header and line fields.
                        tempStrForPchShtSqlDetail = JsonProcess.replaceStr(tempStrForPchShtSqlDetail, jOrder, tempDetailJObject, "采购管理 明细插入");
                        debugLog.displayLog(tempStrForPchShtSqlDetail, "");        
                        sqlCmd.CommandText = tempStrForPchShtSqlDetail;
                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入采购明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + sheetIdWeb + "及药品编码=" + strOrderCode + "处", "");
                            // Logs the order and drug code, then rethrows. Rows already executed
                            // in earlier iterations are not undone here.
                            throw ex;
                        }
                        // Restores the raw template, because the working copy now holds this
                        // line's values and would have no placeholders left for the next line.
                        tempStrForPchShtSqlDetail = strSqlForPchShtItem;
                    }
                }//结束对每一个明细的循环的数据的插入

                if (!strSqlForPchSqt.Equals(""))
                {

                    // When no line could be priced the total stays 0, and the order's own cost is
                    // used instead; cost must then be present and parse as a decimal.
                    if (totalCost == 0)
                    {
                        totalCost = decimal.Parse(jOrder["cost"].ToString());
                    }
                    // Written into the order before substitution, so the header template can
                    // reference xsje.
                    jOrder["xsje"] = totalCost;
                    tempStrForPchShtSqlOrder = JsonProcess.replaceStr(tempStrForPchShtSqlOrder, jOrder, null, "采购订单 汇总插入");
                    debugLog.displayLog(tempStrForPchShtSqlOrder, "");

                    sqlCmd.CommandText = tempStrForPchShtSqlOrder;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + sheetIdWeb, "");
                        throw ex;
                    }
                }
                //增加其他单据的插入
                if (sheetIdDb.EndsWith("0001"))
                {
                    // This block runs for a billID ending in 0001, as the generator produces when
                    // today's counter is missing or equals 1, and also for counters such as 10001.
                    // It runs the other-item insert template and then restores it.
                    if (!strSqlForPchShtDynamic.Equals(""))
                    {
                        tempStrForPchShtSqlOtherItem = JsonProcess.replaceStr(tempStrForPchShtSqlOtherItem, jOrder, null, "采购管理 其他明细插入");
                        debugLog.displayLog(tempStrForPchShtSqlOtherItem, "");

                        sqlCmd.CommandText = tempStrForPchShtSqlOtherItem;

                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入采购其他明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + sheetIdWeb, "");
                            throw ex;
                        }
                        tempStrForPchShtSqlOtherItem = strSqlForPchShtDynamic;
                    }
                }
                else
                {
                    // Any other billID runs the other-item update template instead.
                    if (!strSqlForPchShtDynamicUpdate.Equals(""))
                    {
                        tempStrForPchShtSqlOtherItemUpdate = JsonProcess.replaceStr(tempStrForPchShtSqlOtherItemUpdate, jOrder, null, "采购管理 其他明细更新");
                        debugLog.displayLog(tempStrForPchShtSqlOtherItemUpdate, "");

                        sqlCmd.CommandText = tempStrForPchShtSqlOtherItemUpdate;

                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("更新采购其他明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + sheetIdWeb, "");
                            throw ex;
                        }
                        tempStrForPchShtSqlOtherItemUpdate = strSqlForPchShtDynamicUpdate;
                    }
                }

                // Counts the sheet once, so a completed call returns 1 however many detail lines
                // there were.
                retCount++;
            }//给出所有的

            tempStrForPchShtSqlOrder = strSqlForPchSqt;

            return retCount;
        }

        /// <summary>
        /// 描述 获取结单时根据来源获取参数的
        /// </summary>
        /// <returns></returns>
        protected override JObject getUsingTable()
        {
            // Names xsdh as the table and xsrq as its time column, under the keys UsingTableName
            // and TimeColumnName.
            return new JObject
            {
                { "UsingTableName","xsdh"},
                { "TimeColumnName","xsrq"},
            };
        }
    }
}
