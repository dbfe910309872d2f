/*
 * Carries out the purchase-receipt and new-drug steps of PurchaseOrderProcessBase for a database
 * queried with CASE/SUBSTRING/CONVERT SQL, with drug codes kept in BM_YP. BeforePchSht must run
 * first: it stores one RKD sheet ID in jOrder["shtSheetId"]. proOrderInsertForPchSht reads that ID
 * while numbering details and running the configured templates through the caller's sqlCmd. The
 * sheet-ID and XH queries pass that same sqlCmd to GetResultStrinFormSQL. InitDrugInfo derives LB
 * and a drugCode from the request's sorts and reports most failures only by log and error upload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.OleDb;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Net.Sockets;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 采购管理
    /// </summary>
    class PurchaseOrderProcessforstsq : PurchaseOrderProcessBase
    {

        /// <summary>
        /// 药品首营的时候生成新的编码码的语句
        /// </summary>
        /// <param name="LB">分类</param>
        /// <returns></returns>
        protected string GetSqlforNewDrugCode(string LB)
        {

            // Builds the next-code query for category LB. The default takes max(BM)+1 over BM_YP
            // rows whose LB starts with the category and whose BM is under 10 characters and does
            // not start with '0'. Quotes in LB are doubled to keep it inside the LIKE literal. A
            // configured SqlStrForNewDrugCode replaces the default, with {0} as the category.
            string safeLB = LB.Trim().Replace("'", "''");

            //没有配置用指定语句
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                return string.Format("select max(BM)+1 from BM_YP where LB like '{0}%' and len(BM)<10 and BM not like '0%'", safeLB);
            }

            else
            {
                return string.Format(SysConfigRequest.Instance.SqlStrForNewDrugCode, safeLB);
            }





        }



        /// <summary>
        /// Builds the next RKD ID from three parts. The first is the last six digits of CONVERT
        /// style 112 (yyyymmdd), then '0000', then characters 11–12 of the largest RKD_ZB ID, or
        /// '13' if RKD_ZB is empty. After that comes today's next RKD serial from GG_LSH, padded to
        /// four digits: 42 gives "0042", and an empty result gives "0001". GG_LSH is only read
        /// here, so repeated calls return the same ID until it changes.
        /// </summary>
        public string getNewSheetIdByProcedureForST(IDbCommand sqlCmd, Log debugLog)
        {



            try
            {


                string leftpart = GetResultStrinFormSQL(
                   "select  RIGHT(CONVERT(varchar(100),getdate(),112),6) +'0000'+ case when COUNT(*)>0 then SUBSTRING(MAX(ID),11,2) else '13' end as leftpart from RKD_ZB"

                    , sqlCmd);


                string num = GetResultStrinFormSQL(
                    "select  case when COUNT(*)>0  then  max(LSH)+1 else 1 end as num from  GG_LSH where DJLX ='RKD' and  RQ = CONVERT(varchar(100),getdate(),112)", sqlCmd);

                string result = "";
                if (!string.IsNullOrEmpty(num))
                {

                    //表示还差几位
                    int temp = 4 - num.Length;

                    for (int i = 0; i < temp; i++)
                    {

                        result += "0";

                    }//end for


                    result += num;
                    result = leftpart + result;
                }
                else
                {

                    result = leftpart + "0001";

                }

                debugLog.displayLog(result, "");

                return result;



            }
            catch (Exception e)
            {


                // Rethrows with the original exception as InnerException.
                debugLog.displayLog(e.Message, "");

                throw new Exception(e.Message, e);


            }


        }

        /// <summary>
        /// Only the RKD ID is made here; pchShtSheetId and jOrder["shtSheetId"] hold the same
        /// value.
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {

            //rk单产生新的sheetId;
            pchShtSheetId = getNewSheetIdByProcedureForST(sqlCmd, debugLog);
            jOrder["shtSheetId"] = pchShtSheetId;
        }


        /// <summary>
        /// Runs the per-item detail insert, summary insert, zero-row check, other-item insert,
        /// detail update and other-item update in that order. Each step is skipped when its
        /// SysConfigRequest template is empty, and a failing statement is logged with the order ID
        /// and rethrown. Only qtyHj is totalled; no price total is added. Returns the other-item
        /// update's row count, or 0 if that template is empty.
        /// </summary>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {

            string tempSqlStrForInsertPchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string tempSqlStrForInsertPchShtDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string tempSqlStrForInsertPchShtOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;

            string tempSqlStrForUpdatePchShtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string tempSqlStrForUpdatePchShtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string tempSqlStrForUpdatePchShtOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;



            string localSqlStrForInsertPchShtOrder = tempSqlStrForInsertPchShtOrder;
            string localSqlStrForInsertPchShtDetail = tempSqlStrForInsertPchShtDetail;
            string localSqlStrForInsertPchShtOtherItem = tempSqlStrForInsertPchShtOtherItem;

            string localSqlStrForUpdatePchShtOrder = tempSqlStrForUpdatePchShtOrder;
            string localSqlStrForUpdatePchShtDetail = tempSqlStrForUpdatePchShtDetail;
            string localSqlStrForUpdatePchShtOtherItem = tempSqlStrForUpdatePchShtOtherItem;

            //为了插入其他表使用
            int orderId = (int)jOrder["orderId"];

            string shtSheetId = jOrder["shtSheetId"].ToString();


            // rowCount always holds the affected rows of the statement executed last, which the
            // check after the summary insert reads.
            int rowCount = 0;
            int colIndex = 0;

            if (rowCount == 0)
            {
                // Highest XH in RKD_MX, or '1001' if empty. Each item gets XH = that + index, so
                // with 1001 and two items the XH values are 1002 and 1003.
                string maxXH = GetResultStrinFormSQL("select CASE WHEN COUNT(*)>0 THEN MAX(XH) ELSE '1001' end   from RKD_MX", sqlCmd);



                JToken details = jOrder["details"];
                int index = 1;
                int qtyHj = 0;

                foreach (JObject item in details)
                {
                    var drugCode = item["drugCode"].ToString();
                    item["NB"] = index;// 暂时使用对药品编码进行编号
                    item["XH"] = int.Parse(maxXH.Trim()) + index;
                    index += 1;
                    qtyHj += (int)item["qty"];


                    //执行语句

                    //遍历明细表
                    if (!tempSqlStrForInsertPchShtDetail.Equals(""))
                    {
                        // Substituted against the order and the item, then reset to the raw
                        // template below so the next item starts from unsubstituted SQL.
                        localSqlStrForInsertPchShtDetail = JsonProcess.replaceStr(localSqlStrForInsertPchShtDetail, jOrder, item, "采购管理 明细插入");
                        debugLog.displayLog(localSqlStrForInsertPchShtDetail, "");
                        sqlCmd.CommandText = localSqlStrForInsertPchShtDetail;



                        try
                        {
                            rowCount = sqlCmd.ExecuteNonQuery();

                        }
                        catch (Exception ee)
                        {

                            debugLog.displayLog("插入采购明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");//

                            throw ee;
                        }



                        localSqlStrForInsertPchShtDetail = tempSqlStrForInsertPchShtDetail;

                    }



                }




                //执行语句

                //遍历汇总表
                if (!tempSqlStrForInsertPchShtOrder.Equals(""))
                {

                    // Put in just before substitution so the summary template can use it; item
                    // quantities 4 and 3 give 7.
                    jOrder["qtyHj"] = qtyHj;

                    localSqlStrForInsertPchShtOrder = JsonProcess.replaceStr(localSqlStrForInsertPchShtOrder, jOrder, null, "采购订单 汇总插入");

                    debugLog.displayLog(localSqlStrForInsertPchShtOrder, "");

                    sqlCmd.CommandText = localSqlStrForInsertPchShtOrder;
                    try
                    {
                        rowCount = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ee)
                    {
                        debugLog.displayLog("插入采购汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");

                        throw ee;
                    }


                }


                //三个参数都为空表示参数错误
                if (rowCount == 0)
                {

                    // The last statement run affected no rows, or none ran. That statement is the
                    // summary insert, or the final detail insert if no summary template is set.
                    // The receipt stops before the remaining steps.
                    debugLog.displayLog("插入采购汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("插入汇总失败,可能选择了不存在的药品编码或供应商");
                }






                //执行语句

                //遍历其他表
                if (!tempSqlStrForInsertPchShtOtherItem.Equals(""))
                {
                    localSqlStrForInsertPchShtOtherItem = JsonProcess.replaceStr(localSqlStrForInsertPchShtOtherItem, jOrder, null, "采购管理 其它明细插入");


                    debugLog.displayLog(localSqlStrForInsertPchShtOtherItem, "");
                    sqlCmd.CommandText = localSqlStrForInsertPchShtOtherItem;
                    try
                    {
                        rowCount = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ee)
                    {
                        debugLog.displayLog("插入采购其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "处", "");

                        throw ee;
                    }


                    localSqlStrForInsertPchShtOtherItem = tempSqlStrForInsertPchShtOtherItem;

                }













                //执行语句
                if (!tempSqlStrForUpdatePchShtDetail.Equals(""))
                {

                    localSqlStrForUpdatePchShtDetail = JsonProcess.replaceStr(localSqlStrForUpdatePchShtDetail, jOrder, null, "采购管理 明细更新");


                    debugLog.displayLog(localSqlStrForUpdatePchShtDetail, "");
                    sqlCmd.CommandText = localSqlStrForUpdatePchShtDetail;
                    try
                    {
                        rowCount = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ee)
                    {
                        debugLog.displayLog("更新采购明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "处", "");

                        throw ee;
                    }



                    localSqlStrForUpdatePchShtDetail = tempSqlStrForUpdatePchShtDetail;
                }







                //执行语句
                if (!tempSqlStrForUpdatePchShtOtherItem.Equals(""))
                {
                    // Num is the last four characters of shtSheetId, the padded serial, made
                    // available to this template.
                    jOrder["Num"] = shtSheetId.Substring(shtSheetId.Length - 4, 4);
                    localSqlStrForUpdatePchShtOtherItem = JsonProcess.replaceStr(localSqlStrForUpdatePchShtOtherItem, jOrder, null, "采购管理 其它明细更新");

                    debugLog.displayLog(localSqlStrForUpdatePchShtOtherItem, "");
                    sqlCmd.CommandText = localSqlStrForUpdatePchShtOtherItem;
                    try
                    {
                        rowCount = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ee)
                    {
                        debugLog.displayLog("更新采购其他明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "处", "");

                        throw ee;
                    }


                    // Only this count is returned.
                    colIndex = rowCount;
                    localSqlStrForUpdatePchShtOtherItem = tempSqlStrForUpdatePchShtOtherItem;

                }






            }


            localSqlStrForInsertPchShtOrder = tempSqlStrForInsertPchShtOrder;
            return colIndex;


        }


        /// <summary>
        /// Returns max(BM)+1 over BM_YP rows whose LB starts with the category and whose BM
        /// ISNUMERIC treats as numeric, with no length or leading-zero filter. An empty result
        /// gives the trimmed LB + "001"; LB "5" gives "5001". Quotes are doubled only in the query,
        /// not in the fallback.
        /// </summary>
        public string getNewDrugCode(string LB)
        {


          string sql = string.Format(
                " select max(BM)+1 from BM_YP" +
                " WHERE    LB like '{0}%' AND  ISNUMERIC(BM) = 1", LB.Trim().Replace("'", "''"));
            string result=GetResultStrinFormSQL(sql);
            if (string.IsNullOrEmpty(result))
            {
                result = LB.Trim() + "001";
            }
            return result;


        }

        /// <summary>
        /// 药品首营资料插入时对特殊值的处理
        /// 这个处理的特点是直接操作requstObj，但是如果出现错误因为没有放大括号中，
        /// 所以不会出现错误
        /// 不为真的值其实应该是排除在括号中，但是没有括号只能特别对待
        /// </summary>
        /// <param name="requstObj"></param>
        /// <returns>是否需要在主函数返回值</returns>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {

            // Fills requstObj["data"] in place and returns true only when data ends up with a
            // non-empty drugCode. Most failures only log, upload the message through
            // SqlProcessor.uploadStoreErrorLog and return false without sending a reply.
            bool needReturn = false;
            //检查数据资料是否齐全
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                needReturn = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");


                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return needReturn;
            }


            JObject data = (JObject)requstObj["data"];




            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {


                //先进行属性处理，结合属性处理和SQL语句生成drugCode






                foreach (JObject item in (JArray)data["sorts"] ?? new JArray())
                {
                    // sortListId 1 sets LB from sortId; 2 sets JXMC and 3 sets JLDW from sortName.
                    // A later entry with the same ID wins. A missing sorts gives an empty loop,
                    // and a sorts that is not an array fails the cast and is caught below.
                    if (Convert.ToString(item["sortListId"]).Trim() == "1")
                    {

                        data["LB"] = item["sortId"].ToString();

                    }
                    else if (Convert.ToString(item["sortListId"]).Trim() == "2")
                    {

                        data["JXMC"] = item["sortName"].ToString();

                    }
                    else if (Convert.ToString(item["sortListId"]).Trim() == "3")
                    {

                        data["JLDW"] = item["sortName"].ToString();

                    }
                }

                // Runs after the mapping, so for list IDs 1–3 a missing field the loop above reads
                // has already failed there. {sortListId: 3, sortId: 9, sortName: X} adds sortId_3
                // = "9" and sortName_3 = "X".
                if (data["sorts"] != null && data["sorts"] is JArray)
                {
                    JArray sorts = data["sorts"] as JArray;

                    for (int i = 0, sortCount = sorts.Count; i < sortCount; i++)
                    {
                        if (sorts[i] == null)
                        {
                            throw new Exception(String.Format("sorts[{0}]为空", i));
                        }
                        if (sorts[i]["sortListId"] == null)
                        {
                            throw new Exception(String.Format("sorts[{0}][sortListId]为空", i));
                        }
                        if (sorts[i]["sortId"] == null)
                        {
                            throw new Exception(String.Format("sorts[{0}][sortId]为空", i));
                        }

                        if (sorts[i]["sortName"] == null)
                        {
                            throw new Exception(String.Format("sorts[{0}][sortName]为空", i));
                        }
                        data["sortId_" + data["sorts"][i]["sortListId"]] = data["sorts"][i]["sortId"].ToString();
                        data["sortName_" + data["sorts"][i]["sortListId"]] = data["sorts"][i]["sortName"].ToString();
                    }
                }

                // With no list-1 sort, LB comes from the first row BM_YP returns.
                if (data["LB"] == null)
                {
                    String sql = string.Format("select TOP 1 LB from BM_YP ");

                    String lb2 = GetResultStrinFormSQL(sql);
                    data["LB"] = lb2;
                }



            }
            catch (Exception e)
            {
                needReturn = false;
                String errorString = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", e.Message.ToString());
                debugLog.displayLog(errorString, "");

                SqlProcessor.uploadStoreErrorLog(errorString, "proRemoteOrder");
                return needReturn;

            }

            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");




            try
            {

                String sql = GetSqlforNewDrugCode(data["LB"].ToString());
                // The only failure here that also sends a reply: readRemoteOrderInfoToJson(414,
                // msgId, message, an empty drugCode, 4002).
                if (String.IsNullOrWhiteSpace(sql))
                {
                    needReturn = false;
                    String errorString = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(errorString, "");
                    Dictionary<string, Object> dic = new Dictionary<string, Object>();
                    dic["drugCode"] = "";
                    //传回为空
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(414, msgId, errorString, dic, 4002));
                    SqlProcessor.uploadStoreErrorLog(errorString, "proRemoteOrder");
                    return needReturn;
                }





                // A drugCode sent in the request is kept. Otherwise the substituted query gives
                // 5008 when the largest matching code for LB "5" is 5007, and an empty result
                // gives "5001".
                if (data["drugCode"] == null || data["drugCode"].ToString().Equals(""))
                {
                    String resultDrugCode = "";

                    sql = JsonProcess.replaceStr(sql, data, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sql, "");
                    resultDrugCode = GetResultStrinFormSQL(sql);
                    if (String.IsNullOrEmpty(resultDrugCode))
                    {
                        resultDrugCode = data["LB"].ToString().Trim() + "001";
                    }
                    data["drugCode"] = resultDrugCode;
                }



                //检查一下药品编码，是否正常生成；
                if (data["drugCode"] == null || data["drugCode"].ToString().Equals(""))
                {
                    needReturn = false;
                    String errorString = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(errorString, "");

                    SqlProcessor.uploadStoreErrorLog(errorString, "proRemoteOrder");
                    return needReturn;

                }






                needReturn = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + data["drugCode"].ToString(), "");


            }
            catch (Exception e)
            {
                needReturn = false;
                String errorString = string.Format("新建首营获取的商品编码出错 错误为:{0}", e.Message.ToString());
                debugLog.displayLog(errorString, "");

                SqlProcessor.uploadStoreErrorLog(errorString, "proRemoteOrder");
                return needReturn;
            }




            return needReturn;



        }






        /// <summary>
        /// Gives the base class XSD_ZB as the table and RQ as its time column.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                ["UsingTableName"] = "XSD_ZB",
                ["TimeColumnName"] = "RQ"
            };
        }
    }
}
