/*
 * Assigns a CRK voucher number to purchase orders, flattens drug category lists, derives drug
 * codes, and writes purchase details and the order header through configured SQL templates.
 * BeforePchSht stores the number as A15Num on jOrder, where later templates can pick it up.
 * InitDrugInfo edits the request's data object in place and reports failure as false rather than
 * throwing. proOrderInsertForPchSht inserts one detail row per item before the header and lets any
 * database error propagate.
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
    class PurchaseOrderProcessforqav3 : PurchaseOrderProcessBase
    {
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
            //获取单号
            string strSql =  SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            // The setting named SqlStrForUpdatePchShtOtherItem is the number query; when it is
            // blank, a built-in T-SQL batch is used.
            if (string.IsNullOrWhiteSpace(strSql))
            {
                // The fallback builds CRK, then the value substituted for VAL_opId, then today's
                // yyyyMMdd, then a four-digit suffix. The suffix is 0001 when jhpbak has no CRK
                // row for that VAL_opId today. Otherwise it is the highest existing suffix plus
                // one, left-padded to four digits, so a day whose largest number ends in 0012
                // yields one ending in 0013.
                strSql = " DECLARE @a15 varchar(50) if not exists(select * from jhpbak with (nolock) where a17 = (Select CONVERT(varchar(100), GETDATE(), 112)) and zy_id = 'VAL_opId' and a15 like 'CRK' + '%') set @a15 = 'CRK' + 'VAL_opId' + (Select CONVERT(varchar(100), GETDATE(), 112))+'0001';if  exists(select * from jhpbak with (nolock) where a17 = (Select CONVERT(varchar(100), GETDATE(), 112)) and zy_id = 'VAL_opId' and a15 like 'CRK' + '%') set @a15 = 'CRK' + 'VAL_opId' + (Select CONVERT(varchar(100), GETDATE(), 112))+RIGHT(REPLICATE('0', 4) + CAST((replace((select max(a15) from jhpbak with (nolock) where a17 = (Select CONVERT(varchar(100), GETDATE(), 112)) and zy_id = 'VAL_opId' and a15 like 'CRK' + '%'), 'CRK' + 'VAL_opId' + (Select CONVERT(varchar(100), GETDATE(), 112)),'')+1) as varchar(50)),4);select @a15; ";
            }

            // replaceStr fills the template from jOrder before it runs.
            string strSql_real = JsonProcess.replaceStr(strSql, jOrder, null, "获取单号");
            string recordBillNostr = GetResultStrinFormSQL(strSql_real, sqlCmd);
            // A15Num is stored only for a non-empty number; otherwise the order fails with an
            // exception.
            if (!string.IsNullOrEmpty(recordBillNostr))
            {
                debugLog.displayLog("取到单号为:" + recordBillNostr,"");
                jOrder["A15Num"] = recordBillNostr;
            }
            else
            {
                throw new Exception("取到单号为空");
            }
        }
        /// <summary>
        /// Returns true only when the sorts list was handled and drugCode ends up non-empty; each
        /// failure is logged, uploaded as a store error and turned into false.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref  JObject requstObj, Log debugLog)
        {
            bool ret = false;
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
                // A missing sorts node becomes an empty array and both loops do nothing; a
                // non-array value fails the cast and is caught below.
                JArray sortJsons = (JArray)storeRecJson["sorts"] ?? new JArray();
                // Maps list ids to fixed fields: 1 to JX, 2 to ZDW, 3 to YSLX and 4 to CCLB, while
                // other ids get only the suffixed fields below. This pass runs before the checks,
                // so an entry without sortName can already throw here, into the same catch.
                foreach (JObject sortJson in sortJsons)
                {
                    if (Convert.ToString(sortJson["sortListId"]).Trim() == "1")
                    {
                        storeRecJson["JX"] = sortJson["sortName"].ToString();
                    }
                    else if (Convert.ToString(sortJson["sortListId"]).Trim() == "2")
                    {
                        storeRecJson["ZDW"] = sortJson["sortName"].ToString();
                    }
                    else if (Convert.ToString(sortJson["sortListId"]).Trim() == "3")
                    {
                        storeRecJson["YSLX"] = sortJson["sortName"].ToString();
                    }
                    else if (Convert.ToString(sortJson["sortListId"]).Trim() == "4")
                    {
                        storeRecJson["CCLB"] = sortJson["sortName"].ToString();
                    }
                }
                // Every entry must carry sortListId, sortId and sortName and adds sortId_ and
                // sortName_ fields suffixed with its list id. An entry with sortListId 4 and
                // sortId 9 sets sortId_4 to 9, and a repeated list id overwrites the earlier
                // values.
                int count1 = sortJsons.Count;
                for (int i = 0; i < count1; i++)
                {
                    if (sortJsons[i] == null)
                    {
                       throw new Exception(string.Format("sorts[{0}]为空", i));
                    }
                    if (sortJsons[i]["sortListId"] == null)
                    {
                        throw new Exception(string.Format("sorts[{0}][sortListId]为空",i));
                    }
                    if (sortJsons[i]["sortId"] == null)
                    {
                        throw new Exception(string.Format("sorts[{0}][sortId]为空", i));
                    }
                    if (sortJsons[i]["sortName"] == null)
                    {
                        throw new Exception(string.Format("sorts[{0}][sortName]为空", i));
                    }
                    storeRecJson["sortId_" + storeRecJson["sorts"][i]["sortListId"]] = storeRecJson["sorts"][i]["sortId"].ToString();
                    storeRecJson["sortName_" + storeRecJson["sorts"][i]["sortListId"]] = storeRecJson["sorts"][i]["sortName"].ToString();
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
                string strSql_replace = GetSqlforNewDrugCode();
                // A blank code query counts as failure and is not run.
                if (string.IsNullOrWhiteSpace(strSql_replace))
                {
                    ret = false;
                    string errorMsg = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(errorMsg,"");
                    SqlProcessor.uploadStoreErrorLog(errorMsg, "proRemoteOrder");
                    return ret;
                }
                // An existing drugCode is kept; only an absent or empty one is derived from the
                // query, after replaceStr fills it from the drug data.
                if (storeRecJson["drugCode"] == null || storeRecJson["drugCode"].ToString().Equals(""))
                {
                    string newDrugCode = "";
                    strSql_replace = JsonProcess.replaceStr(strSql_replace, storeRecJson, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + strSql_replace,"");
                    newDrugCode = GetResultStrinFormSQL(strSql_replace);
                    storeRecJson["drugCode"] = newDrugCode;
                }
                // Rechecked because the query can return nothing.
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
        /// Returns false for any input.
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
            string strSql_pchSht = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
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

            // The _real copies hold the filled text for the current row, while the raw templates
            // are kept so the copies can be restored after each use.
            string strSql_pchSht_real = strSql_pchSht;
            string strSql_pchShtDetail_real = strSql_pchShtDetail;

            // orderId must be an integer token; here it only identifies the order in error logs.
            int orderId = (int)jOrder["orderId"];
            int flag = 0;
            //初始化一值 避免发生错误
            int counti = 0;

            if (flag == 0)
            {
                
                // One detail row is inserted per item before the header, each from the template
                // filled with order and item fields; an empty detail template skips them all.
                foreach (JObject price in jOrder["details"])
                {
                    string drugCode = price["drugCode"].ToString();
                    if (!strSql_pchShtDetail.Equals(""))
                    {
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
                        // Reset to the raw template so the next item starts from unfilled text.
                        strSql_pchShtDetail_real = strSql_pchShtDetail;
                    }
                }
                // The header is inserted once, after all details, and an empty template skips it.
                if (!strSql_pchSht.Equals(""))
                {
                    strSql_pchSht_real = JsonProcess.replaceStr(strSql_pchSht_real, jOrder, null, "采购订单 汇总插入");
                    debugLog.displayLog(strSql_pchSht_real,"");
                    sqlCmd.CommandText = strSql_pchSht_real;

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
                // Reaching this point means every statement succeeded, so 1 is returned; failures
                // have already been rethrown.
                counti++;
            }
            strSql_pchSht_real = strSql_pchSht;
            return counti;
        }
        /// <summary>
        /// Overrides the base lookup with the viewchp table and its a17 time column.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                { "UsingTableName", "viewchp" },
                { "TimeColumnName", "a17" }
            };
        }
    }
}
