/*
 * Assigns bill numbers, derives drug codes and writes purchase details and headers through
 * configured SQL templates, with every step reading and extending one order or drug JObject.
 * BeforePchSht gets a base number from getNewSheetIdByProcedureForBX5_3 and stores it as
 * billIDNum. It then turns that number into billID through a second template.
 * proOrderInsertForPchSht later reads billID, so BeforePchSht must have run on the same jOrder
 * first. InitDrugInfo flattens the sorts array into plain fields and fills drugCode when it is
 * absent, and each SQL text comes from SysConfigRequest.Instance, with built-in fallbacks used
 * only when a setting is blank.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforbxsq7 : PurchaseOrderProcessBase
    {
        /// <summary>
        /// 获取新的单号
        /// 先用配置的sql取单号，没有配置则取cg1表的cgdh
        /// 取不到则为日期+danhao表的cgdh+1(补足4位)，danhao表没有则为日期+'0001'
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <param name="debugLog"></param>

        public string getNewSheetIdByProcedureForBX5_3(IDbCommand sqlCmd, Log debugLog)
        {
            // Any failure is logged by its message and rethrown wrapped, with the original
            // exception kept as InnerException, so the caller still aborts.
            try
            {

                // The setting named SqlStrForUpdatePchRejectedOrder is reused here as the number
                // query; when it is blank, the first cgdh value returned from cg1 is taken.
                string strSql = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
                if(string.IsNullOrWhiteSpace(strSql))
                {
                    strSql = "Select top 1 cgdh from [cg1]";
                }

                string newSheetId = "";
                // The first result is trimmed, and only a blank result switches to the date-based
                // number below.
                newSheetId = GetResultStrinFormSQL(strSql,sqlCmd).Trim();
                
                if(string.IsNullOrEmpty(newSheetId))
                {
                    string dateName = System.DateTime.Now.ToString("yyyyMMdd");
                    string zeroDate = dateName;
                    // Today's yyyyMMdd stamp selects the danhao row, and the query returns that
                    // row's cgdh already incremented by one.
                    string strSql1 = "Select cgdh+1 from danhao  where sdate = '" + dateName + "'";
                    string sheetLsitNum = GetResultStrinFormSQL(strSql1,sqlCmd);
                    // A returned text of NULL is treated the same as no row, so both cases fall
                    // through to the 0001 default.
                    if (sheetLsitNum == "NULL")
                    {
                        sheetLsitNum = "";
                    }
                    if (!string.IsNullOrEmpty(sheetLsitNum))
                    {
                        // Left-pads to four digits: a result of 12 gives addZero 2, then 0012, and
                        // the bill becomes the date followed by 0012. A result of four or more
                        // digits makes addZero zero or negative, so the loop adds nothing and the
                        // digits are kept whole.
                        int addZero = 4 - sheetLsitNum.Length;
                        //先补充0
                        for (int i = 0; i < addZero; i++)
                        {
                            newSheetId = newSheetId + "0";
                        }
                        newSheetId = newSheetId + sheetLsitNum;
                        newSheetId = zeroDate + newSheetId;
                    }
                    else
                    {
                        // With no counter for today, the number is the date followed by 0001.
                        newSheetId = zeroDate + "0001";
                    }
                }

                debugLog.displayLog(newSheetId,"");
                return newSheetId;
            }
            catch (Exception exp)
            {
                debugLog.displayLog(exp.Message,"");
                throw new Exception(exp.Message, exp);
            }
        }
        /// <summary>
        /// The fallback returns the next yaoid after the current maximum, or 1 when the table is
        /// empty; with a maximum of 57 the query yields 58.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "SELECT  CASE when COUNT(*)>0 THEN MAX(yaoid)+1 ELSE 1 end  FROM  yaoid ";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }
        /// <summary>
        /// 插入相关主从表之前要做的事情，例如验证等
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            // The base number must be on jOrder before replaceStr runs, because the fallback
            // template refers to it through the VAL_billIDNum token.
            string newSheetId = getNewSheetIdByProcedureForBX5_3(sqlCmd, debugLog);
            jOrder["billIDNum"] = newSheetId;
            //获取单号
            string strSql = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;
            if(string.IsNullOrWhiteSpace(strSql))
            {
                // The default template prefixes RK to billIDNum, so a base number ending in 0001
                // gives a billID that also ends in 0001. proOrderInsertForPchSht checks that
                // ending to choose between inserting and updating the other-item table.
                strSql = "select 'RK'+'VAL_billIDNum'";
            }

            string strSql_real = JsonProcess.replaceStr(strSql, jOrder, null, "获取单号");
            string recordBillNostr = GetResultStrinFormSQL(strSql_real, sqlCmd);
            // billID is set only when a value came back; an empty result stops the order with an
            // exception.
            if (!string.IsNullOrEmpty(recordBillNostr))
            {
                debugLog.displayLog("取到单号为:" + recordBillNostr,"");
                jOrder["billID"] = recordBillNostr;
            }
            else
            {
                throw new Exception("取到单号为空");
            }
        }
        /// <summary>
        /// Returns true only when the sorts list was processed and drugCode ends up non-empty.
        /// Every failure is logged, uploaded as a store error and reported as false instead of
        /// thrown. storeRecJson is the data object inside requstObj, so the fields added here are
        /// seen by the caller.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref  JObject requstObj, Log debugLog)
        {
            bool ret = false;
            // A missing or non-object data node is rejected before any field is read.
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                ret = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空","");
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return ret;
            }
            JObject storeRecJson = (JObject)requstObj["data"];
            debugLog.displayLog("开始进行商品属性类别列表的处理","");
            try
            {
                // A missing sorts node becomes an empty array, so both loops are skipped; a sorts
                // value that is not an array fails the cast and ends in the catch below.
                JArray sortJsons = (JArray)storeRecJson["sorts"] ?? new JArray();
                // The first pass copies names into fixed fields by list id: 1 to type1, 2 to type2
                // and 3 to jx, while other ids are ignored here. It runs before the checks below,
                // so an entry lacking sortName can already fail here and land in the same catch.
                foreach (JObject sortJson in sortJsons)
                {
                    if (Convert.ToString(sortJson["sortListId"]).Trim() == "1")
                    {
                        storeRecJson["type1"] = sortJson["sortName"].ToString();
                    }
                    else if (Convert.ToString(sortJson["sortListId"]).Trim() == "2")
                    {
                        storeRecJson["type2"] = sortJson["sortName"].ToString();
                    }
                    else if (Convert.ToString(sortJson["sortListId"]).Trim() == "3")
                    {
                        storeRecJson["jx"] = sortJson["sortName"].ToString();
                    }
                }
                if (storeRecJson["sorts"] != null && storeRecJson["sorts"] is JArray)
                {
                    JArray sortJsons1 = storeRecJson["sorts"] as JArray;
                    int sortCount = sortJsons1.Count;
                    // The second pass requires sortListId, sortId and sortName on every entry and
                    // adds fields suffixed with the list id. An entry with sortListId 2 and sortId
                    // A7 sets sortId_2 to A7 and sortName_2 to its name, and a repeated list id
                    // overwrites the earlier entry's fields.
                    for (int i = 0; i < sortCount; i++)
                    {
                        if (sortJsons1[i] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}]为空", i));
                        }
                        if (sortJsons1[i]["sortListId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortListId]为空", i));
                        }
                        if (sortJsons1[i]["sortId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortId]为空", i));
                        }
                        if (sortJsons1[i]["sortName"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortName]为空", i));
                        }
                        storeRecJson["sortId_" + storeRecJson["sorts"][i]["sortListId"]] = storeRecJson["sorts"][i]["sortId"].ToString();
                        storeRecJson["sortName_" + storeRecJson["sorts"][i]["sortListId"]] = storeRecJson["sorts"][i]["sortName"].ToString();
                    }
                }

            }
            catch (Exception exp)
            {
                ret = false;
                string errorMsg = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", exp.Message.ToString());
                debugLog.displayLog(errorMsg,"");
                SqlProcessor.uploadStoreErrorLog(errorMsg, "proRemoteOrder");
                return ret;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode","");
            try
            {

                // A blank code query is reported as failure rather than run.
                string strSql = GetSqlforNewDrugCode();
                if(string.IsNullOrWhiteSpace(strSql))
                {
                    ret = false;
                    string errorMsg = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(errorMsg,"");
                    SqlProcessor.uploadStoreErrorLog(errorMsg, "proRemoteOrder");
                    return ret;
                }
                // An existing drugCode is kept; the query runs only when the field is absent or
                // empty, after replaceStr fills it from the drug data.
                if (storeRecJson["drugCode"] == null || storeRecJson["drugCode"].ToString().Equals(""))
                {
                    string newDrugCode = "";
                    strSql = JsonProcess.replaceStr(strSql, storeRecJson, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + strSql,"");
                    newDrugCode = GetResultStrinFormSQL(strSql);
                    storeRecJson["drugCode"] = newDrugCode;
                }
                // Checked again because the query itself may return nothing.
                if (storeRecJson["drugCode"] == null || storeRecJson["drugCode"].ToString().Equals(""))
                {
                    ret = false;
                    string errorMsg = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(errorMsg,"");
                    SqlProcessor.uploadStoreErrorLog(errorMsg, "proRemoteOrder");
                    return ret;
                }
                ret = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + storeRecJson["drugCode"].ToString(),"");

            }
            catch (Exception exp)
            {
                ret = false;
                string errorMsg = string.Format("新建首营获取的商品编码出错 错误为:{0}", exp.Message.ToString());
                debugLog.displayLog(errorMsg,"");
                SqlProcessor.uploadStoreErrorLog(errorMsg, "proRemoteOrder");
                return ret;
            }
            return ret;
        }
        /// <summary>
        /// Returns false whatever the order and flags are.
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            return false;
        }
        /// <summary>
        /// 采购管理的数据插入
        /// </summary>
        /// <param name="jOrder"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            //采购管理的订单表 处理
            string strSql_pchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            //采购管理的细单表 处理
            string strSql_pchShtDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            //采购管理的其他附表 处理
            string strSql_pchShtOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            //采购管理的订单表更新 处理
            string strSql_pchShtUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            //采购管理的细单表更新 处理
            string strSql_pchShtDetailUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            //采购管理的其他附表更新 处理
            string strSql_pchShtOtherItemUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // Each _real string holds the template after substitution for the current row, while
            // the plain variables keep the raw template so it can be restored after every use.
            string strSql_pchShtOrder_real = strSql_pchShtOrder;
            string strSql_pchShtDetail_real = strSql_pchShtDetail;
            string strSql_pchShtOtherItem_real = strSql_pchShtOtherItem;
            string strSql_pchShtOtherItemUpdate_real = strSql_pchShtOtherItemUpdate;

            // orderId must be an integer token and billID must be present; both are read up front
            // for the logs and for the insert-or-update choice.
            int orderId = (int)jOrder["orderId"];
            string recordBillNostr = jOrder["billID"].ToString();
            int flag = 0;
            //初始化一值 避免发生错误
            int counti = 0;
            decimal xsjetotal = 0;
            if (flag == 0)
            {
                
                // Details are written before the header because the header needs xsje, the sum of
                // price times quantity over all details.
                foreach (JObject price in jOrder["details"])
                {
                    string drugCode = price["drugCode"].ToString();
                    // With no detail template configured, nothing is inserted and no prices are
                    // summed, so xsje falls back to cost.
                    if (!strSql_pchShtDetail.Equals(""))
                    {
                        //获取药品的价格
                        string DruginsSql = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
                        // The setting named SqlStrForInsertPchRejectedDetail serves as the price
                        // query; the fallback reads the item's xsdj1 through the @drugCode
                        // parameter.
                        if (string.IsNullOrWhiteSpace(DruginsSql))
                        {
                            DruginsSql = "select xsdj1 from  yaoid where yaoid = @drugCode";
                        }
                        string strSqldrugPrice = JsonProcess.replaceStr(DruginsSql, jOrder, price, "获取药品价格");

                        // @drugCode is bound on the shared command only for the price query and is
                        // cleared right after. It is therefore not still attached when the detail
                        // insert runs on the same command, or when the next item adds it again.
                        IDbDataParameter drugCodeParameter = sqlCmd.CreateParameter();
                        drugCodeParameter.ParameterName = "@drugCode";
                        drugCodeParameter.Value = drugCode;
                        sqlCmd.Parameters.Add(drugCodeParameter);
                        string bigPriceStr = GetResultStrinFormSQL(strSqldrugPrice, sqlCmd);
                        sqlCmd.Parameters.Clear();
                        // A missing price counts as 0. For example, a price of 2.5 with qty 4 adds
                        // 10 to xsjetotal, while a non-numeric price or qty makes decimal.Parse
                        // throw.
                        if (string.IsNullOrEmpty(bigPriceStr))
                        {
                            bigPriceStr = "0";
                        }
                        xsjetotal += decimal.Parse(bigPriceStr) * decimal.Parse(price["qty"].ToString());
                        // The detail template is filled with both order fields and the current
                        // item's fields.
                        strSql_pchShtDetail_real = JsonProcess.replaceStr(strSql_pchShtDetail_real, jOrder, price, "采购管理 明细插入");
                        debugLog.displayLog(strSql_pchShtDetail_real,"");
                        sqlCmd.CommandText = strSql_pchShtDetail_real;
                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            debugLog.displayLog("插入采购明细表时出现异常","");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处","");
                            throw exp;
                        }
                        // Reset to the raw template so the next item is filled from scratch rather
                        // than from this item's already substituted text.
                        strSql_pchShtDetail_real = strSql_pchShtDetail;
                    }
                }
                if (!strSql_pchShtOrder.Equals(""))
                {
                    // A total of exactly 0, whether because no detail template is set or because
                    // all prices are zero or missing, is replaced by the order's cost.
                    if (xsjetotal == 0)
                    {
                        xsjetotal = decimal.Parse(jOrder["cost"].ToString());
                    }
                    // xsje is put on jOrder before the header template is filled, so the template
                    // can refer to it.
                    jOrder["xsje"] = xsjetotal;
                    strSql_pchShtOrder_real = JsonProcess.replaceStr(strSql_pchShtOrder_real, jOrder, null,"采购订单 汇总插入");
                    debugLog.displayLog(strSql_pchShtOrder_real,"");
                    sqlCmd.CommandText = strSql_pchShtOrder_real;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception exp)
                    {
                        debugLog.displayLog("插入采购汇总表时出现异常","");
                        debugLog.displayLog("异常订单号为：" + orderId,"");
                        throw exp;
                    }
                }
                // A billID ending in 0001 runs the other-item insert template, and any other
                // number runs the other-item update template instead; either step is skipped when
                // its template is empty.
                if (recordBillNostr.EndsWith("0001"))
                {
                    if (!strSql_pchShtOtherItem.Equals(""))
                    {
                        strSql_pchShtOtherItem_real = JsonProcess.replaceStr(strSql_pchShtOtherItem_real, jOrder, null, "采购管理 其他明细插入");
                        debugLog.displayLog(strSql_pchShtOtherItem_real,"");
                        sqlCmd.CommandText = strSql_pchShtOtherItem_real;
                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            debugLog.displayLog("插入采购其他明细表时出现异常","");
                            debugLog.displayLog("异常发生在 订单号=" + orderId, "");
                            throw exp;
                        }
                        strSql_pchShtOtherItem_real = strSql_pchShtOtherItem;
                    }
                }
                else
                {
                    if (!strSql_pchShtOtherItemUpdate.Equals(""))
                    {
                        strSql_pchShtOtherItemUpdate_real = JsonProcess.replaceStr(strSql_pchShtOtherItemUpdate_real, jOrder, null, "采购管理 其他明细更新");
                        debugLog.displayLog(strSql_pchShtOtherItemUpdate_real,"");
                        sqlCmd.CommandText = strSql_pchShtOtherItemUpdate_real;
                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            debugLog.displayLog("更新采购其他明细表时出现异常","");
                            debugLog.displayLog("异常发生在 订单号=" + orderId, "");
                            throw exp;
                        }
                        strSql_pchShtOtherItemUpdate_real = strSql_pchShtOtherItemUpdate;
                    }
                }
                // Reaching this point means every statement succeeded, so the method returns 1;
                // any failure has already propagated as an exception.
                counti++;
            }
            strSql_pchShtOrder_real = strSql_pchShtOrder;
            return counti;
        }
        /// <summary>
        /// Overrides the base lookup with the xsjie table and its xsrq time column, building a new
        /// JObject on every call.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                { "UsingTableName", "xsjie" },
                { "TimeColumnName", "xsrq" }
            };
        }
    }
}
