/*
 * Writes incoming JSON purchase orders into the store database through SQL templates read from
 * SysConfigRequest, and creates new drug master records. For each of three document kinds, a
 * Before… method first asks the database for new bill numbers and ids and stores them on the
 * JObject. The matching proOrderInsertFor… method then fills those fields into header and detail
 * templates with JsonProcess.replaceStr and runs them on the caller's command in a fixed
 * insert-then-update order. The inherited sheet-id fields and OperationRecord carry values between
 * calls, so the Before method has to run first on the same order object. For drugs, InitDrugInfo
 * fills parentId and drugCode on the data object, CheckDrugInfo looks for an existing code, and
 * proCreatDrugInfo derives ids and inserts the record inside one transaction on its own
 * connection.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Sockets;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Overrides PurchaseOrderProcessBase hooks for one store database schema (orderidx,
    /// billdraftidx, GspTable, products). Every id generator here reads a MAX from a table and
    /// works from it, so it relies on the caller's command and transaction for consistency.
    /// </summary>
    class PurchaseOrderProcessforyytv9 : PurchaseOrderProcessBase
    {

        /// <summary>
        /// 取得新的进货计划单号
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public string getNewBillId(IDbCommand sqlCmd, string type = "")
        {
            // Returns the current maximum, not maximum plus one, and ISNULL gives 1 on an empty
            // table. proOrderInsertForPchSht calls this after its header insert, so the maximum
            // already counts any row that insert added.
            string sqlstr = @"SELECT ISNULL(MAX(billid),1) FROM  orderidx ";
            if (type == "GSP")
            {
                // The GSP branch subtracts 2 from the maximum. proOrderInsertForPchPlan adds 0, 1
                // and 2 to the result, so with MAX(GSPbillid)=100 the three ids come out as 98, 99
                // and 100.
                sqlstr = @"SELECT ISNULL(MAX(GSPbillid)-2,1) FROM  GSPbillidx  ";
            }
            return GetResultStrinFormSQL(sqlstr, sqlCmd);
        }

        /// <summary>
        /// 取得新的进货计划单号
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public string getNewSmpId(IDbCommand sqlCmd, string type = "")
        {
            // Current maximum smb_id, or 1 when orderbill has no rows. Nothing is incremented
            // here.
            string sqlstr = @"SELECT ISNULL(MAX(smb_id),1) FROM  orderbill ";
            return GetResultStrinFormSQL(sqlstr, sqlCmd);
        }

        public string getY_id(IDbCommand sqlCmd)
        {
            try
            {
                // TOP 1 has no ORDER BY. When several undeleted companies have child_count 0, the
                // server decides which company_id comes back.
                string sqlstr = @"SELECT TOP 1 company_id FROM  dbo.company WHERE deleted = 0  AND  child_count =0 ";
                return GetResultStrinFormSQL(sqlstr, sqlCmd);
            }
            catch (Exception)
            {
                // Any exception from the lookup returns the fixed id "2" rather than failing the
                // caller.
                return "2";
            }
        }

        /// <summary>
        /// 取得新的单据编号
        /// </summary>
        /// <param name="type">单据类型</param>
        /// <param name="sqlCmd"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public string getNewSheetIdByProcedureForYaoYiTongNew(string type, IDbCommand sqlCmd, Log debugLog)
        {
            // The date part comes from the local clock at call time. Numbers taken on either side
            // of midnight therefore get different prefixes.
            string billPrefix = "CG-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            // Type "531" is the only numeric type given the SJ- prefix. All others keep CG-.
            if (type == "531")
            {
                billPrefix = "SJ-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            // Pads MAX(SNCount)+1 to four digits. For example, a max of 41 gives 42, length 2, so
            // '00' is added and the suffix is "0042". The CASE covers lengths 1 to 4 only. The
            // type goes into the SQL unquoted, and the callers in this class pass numeric codes.
            string strParamProc = string.Format(@"SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  BillSNStyle WHERE  BillType = {0}", type);
            // YP replaces both the prefix and the query before anything runs, so the BillSNStyle
            // query above is never executed for YP.
            if (type == "YP")
            {
                billPrefix = "YP-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
                // Takes the last four characters of existing GspTable codes that start with
                // today's prefix (billtype 22), adds one and pads to four digits. A max of "0007"
                // gives 8, which becomes "0008". With no match, ISNULL supplies '0001'.
                strParamProc = string.Format(@"SELECT  '{0}' + CASE WHEN LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=1 THEN '000' when LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=2 THEN '00' when LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=3 THEN '0' ELSE '' END  +CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001'))  FROM  GspTable   WHERE  billcode LIKE '{0}%' AND  billtype = 22", billPrefix);
            }
            string billNumberSuffix = GetResultStrinFormSQL(strParamProc, sqlCmd);
            debugLog.displayLog(billPrefix + billNumberSuffix);
            // The same concatenated string is logged and returned, so the log shows exactly the
            // number handed to the caller.
            return billPrefix + billNumberSuffix;
        }


        #region 退回此
        public string getRuKuId(string ordernumber3)
        {
            // Returns SQL text, not an id. proOrderInsertForPchOrdTmp runs it right after the
            // record header insert to read the newest billdraftidx billid.
            return "select max(billid) from billdraftidx ";

        }
        #endregion
        #region 采购入库单
        /// <summary>
        /// Fills jOrder with billnumber1, billnumber2, smbid1, Yid and totalqty, which the
        /// templates in proOrderInsertForPchSht are expected to reference. It has to run on the
        /// same jOrder before that method.
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {

            string smbid1 = "";
            try
            {
                // The type "26" number is the one checked for emptiness below and stored as
                // billnumber1.
                this.pchShtSheetId = getNewSheetIdByProcedureForYaoYiTongNew("26", sqlCmd, debugLog);


                // smbid1 is read here, before any insert, so it is the current maximum at the
                // moment the receipt is prepared.
                smbid1 = getNewSmpId(sqlCmd);
                debugLog.displayLog("取到的收货单号：" + this.pchShtSheetId);
                this.OperationRecord += "  取到的收货单号：" + this.pchShtSheetId;

            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message);
                // Rethrows with the message only, so the caller sees a plain Exception whose text
                // carries the original error.
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            // An empty number aborts before anything is written to jOrder, so no partial order
            // fields are left behind.
            if (this.pchShtSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + this.OperationRecord);
            }
            jOrder["billnumber1"] = this.pchShtSheetId;
            // Overwrites pchShtSheetId, so from here on the field holds the type "22" number
            // stored as billnumber2, not billnumber1. This second number is not checked for
            // emptiness.
            this.pchShtSheetId = getNewSheetIdByProcedureForYaoYiTongNew("22", sqlCmd, debugLog);
            jOrder["billnumber2"] = this.pchShtSheetId;
            jOrder["smbid1"] = smbid1;
            // getY_id never throws; a failed lookup yields "2".
            jOrder["Yid"] = getY_id(sqlCmd);

            // 计算出总数量
            JToken Details = jOrder["details"];
            decimal totalqty = 0;
            // Each element of details must be a JSON object, or the cast in the foreach throws.
            foreach (JObject item in Details)
            {
                // decimal.Parse uses the current culture and throws on a missing or non-numeric
                // qty. Quantities "2" and "3.5" give a totalqty of 5.5.
                totalqty += decimal.Parse(item["qty"].ToString());
            }
            jOrder["totalqty"] = totalqty;
        }


        /// <summary>
        /// 更新订单信息到表中
        /// </summary>
        /// <param name="jOrder"></param>
        /// <returns></returns>
        public override Int32 proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Six configured templates drive the method. An empty or null template skips its step
            // entirely instead of failing.
            string sqlInsertOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlInsertDeatail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlInsertOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string sqlUpdateOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sqlUpdateDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string sqlUpateOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // Working copies of each template. After every use they are reset to the untouched
            // template, because replaceStr returns a filled-in string and reusing it would leave
            // no placeholders for the next row.
            string sqlRunningIOrder = sqlInsertOrder;
            string sqlRunningIDetail = sqlInsertDeatail;
            string sqlRunningIOtherItem = sqlInsertOtherItem;

            string sqlRunningUOrder = sqlUpdateOrder;
            string sqlRunningUDetail = sqlUpdateDetail;
            string sqlRunningUOtherItem = sqlUpateOtherItem;

            Int32 result = 0;
            // The explicit cast throws when orderId is absent or not convertible to int. It is
            // only used in log lines.
            int currOrderId = (int)jOrder["orderId"];


            //插入
            #region 插入


            #region 插入订单


            if (!string.IsNullOrEmpty(sqlInsertOrder))
            {
                // Passing null as the detail means only header fields of jOrder can be substituted
                // into the header insert.
                sqlRunningIOrder = JsonProcess.replaceStr(sqlRunningIOrder, jOrder, null, "进货管理 汇总插入");
                sqlCmd.CommandText = sqlRunningIOrder;
                try
                {
                    // The rows affected by the header insert become the method's return value. It
                    // stays 0 when no header template is configured.
                    result = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常");
                    debugLog.displayLog("异常订单号为：" + currOrderId);
                    // The thrown message includes the filled-in SQL, so the failing statement can
                    // be read directly from the error.
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningIOrder);
                }
                sqlRunningIOrder = sqlInsertOrder;
            }
            #endregion


            #region 更新订单

            // Read after the header insert so that row counts in the maximum. int.Parse throws if
            // the result is not an integer. billid2 is simply billid1 plus one: with billid1
            // "500", billid2 is 501.
            string billid1 = getNewBillId(sqlCmd);
            jOrder["billid1"] = billid1;
            jOrder["billid2"] = int.Parse(billid1) + 1;
            // In this method the header update runs before any detail rows. The plan and record
            // methods run it last.
            if (!string.IsNullOrEmpty(sqlUpdateOrder))
            {
                sqlRunningUOrder = JsonProcess.replaceStr(sqlRunningUOrder, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = sqlRunningUOrder;
                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常");
                    debugLog.displayLog("异常订单号为：" + currOrderId);
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningUOrder);
                }
                sqlRunningUOrder = sqlUpdateOrder;
            }
            #endregion


            // details is read from jOrder again; BeforePchSht already required it to be an array
            // of objects.
            JToken Details = jOrder["details"];

            #region 插入明细

            // For each detail row the detail insert runs first, then the other-item insert, both
            // with header and row fields available for substitution.
            foreach (JObject jDetail in Details)
            {
                // drugCode is only used in error logs, but a row without drugCode throws a
                // NullReferenceException here before any SQL for that row runs.
                string drugCode = jDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlInsertDeatail))
                {
                    sqlRunningIDetail = JsonProcess.replaceStr(sqlRunningIDetail, jOrder, jDetail, "进货管理 明细插入");
                    sqlCmd.CommandText = sqlRunningIDetail;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常");
                        debugLog.displayLog("异常发生在 订单号=" + currOrderId + "及药品编码=" + drugCode + "处");

                        throw new Exception("插入进货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningIDetail);
                    }
                    // Restores the raw template so the next row is filled from scratch.
                    sqlRunningIDetail = sqlInsertDeatail;
                }

                #region 插入其它
                if (!string.IsNullOrEmpty(sqlInsertOtherItem))
                {
                    sqlRunningIOtherItem = JsonProcess.replaceStr(sqlRunningIOtherItem, jOrder, jDetail, "进货管理 其它明细插入");
                    sqlCmd.CommandText = sqlRunningIOtherItem;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常");
                        debugLog.displayLog("异常发生在 订单号=" + currOrderId + "及药品编码=" + drugCode + "处");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningIOtherItem);
                    }
                    sqlRunningIOtherItem = sqlInsertOtherItem;
                }
                #endregion
            }
            #endregion

            #endregion

            #region 更新


            #region 更新明细

            // Updates run in a second pass, so every detail and other-item row is inserted before
            // any update touches them.
            foreach (JObject jDetail in Details)
            {

                string drugCode = jDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlUpdateDetail))
                {
                    sqlRunningUDetail = JsonProcess.replaceStr(sqlRunningUDetail, jOrder, jDetail, "进货管理 明细更新");
                    sqlCmd.CommandText = sqlRunningUDetail;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();

                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常");
                        debugLog.displayLog("异常发生在 订单号=" + currOrderId + "及药品编码=" + drugCode + "处");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningUDetail);
                    }
                    sqlRunningUDetail = sqlUpdateDetail;
                }

                if (!string.IsNullOrEmpty(sqlUpateOtherItem))
                {
                    sqlRunningUOtherItem = JsonProcess.replaceStr(sqlRunningUOtherItem, jOrder, jDetail, "进货管理 其它明细更新");
                    sqlCmd.CommandText = sqlRunningUOtherItem;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常");
                        debugLog.displayLog("异常发生在 订单号=" + currOrderId + "");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningUOtherItem);
                    }
                    sqlRunningUOtherItem = sqlUpateOtherItem;
                }
            }
            #endregion

            #endregion



            // Only the header insert count is reported. Detail and update results are not added
            // in.
            return result;
        }
        #endregion

        #region 采购计划单
        /// <summary>
        /// 生成采购计划单子子单号
        /// </summary>
        /// <param name="jOrder"></param>
        /// <returns></returns>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //取采购计划单号
            try
            {
                // Only this first number (type "511") is checked for emptiness below; the next two
                // are not.
                this.pchPlanSheetId = getNewSheetIdByProcedureForYaoYiTongNew("511", sqlCmd, debugLog);

                debugLog.displayLog("取到的收货单号：" + this.pchPlanSheetId);
                this.OperationRecord += "  取到的收货单号：" + this.pchPlanSheetId;

            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message);
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            if (this.pchPlanSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + this.OperationRecord);
            }
            jOrder["gspBillNumber1"] = this.pchPlanSheetId;

            this.pchPlanSheetId = getNewSheetIdByProcedureForYaoYiTongNew("521", sqlCmd, debugLog);
            jOrder["gspBillNumber2"] = this.pchPlanSheetId;

            // Type "531" gets the SJ- prefix in getNewSheetIdByProcedureForYaoYiTongNew; "511" and
            // "521" get CG-.
            this.pchPlanSheetId = getNewSheetIdByProcedureForYaoYiTongNew("531", sqlCmd, debugLog);
            jOrder["gspBillNumber3"] = this.pchPlanSheetId;


        }


        /// <summary>
        /// 更新订单信息到表中
        /// </summary>
        /// <param name="jOrder"></param>
        /// <returns></returns>
        public override Int32 proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // The plan uses a third template pair for total items in place of the receipt's other
            // items. Empty templates skip their step.
            string sqlInsertOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            string sqlInsertDeatail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string sqlInsertTotalItem = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;
            string sqlUpdateOrder = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            string sqlUpdateDetail = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            string sqlUpateTotalItem = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;

            string sqlRunningIOrder = sqlInsertOrder;
            string sqlRunningIDetail = sqlInsertDeatail;
            string sqlRunningITotalItem = sqlInsertTotalItem;

            string sqlRunningUOrder = sqlUpdateOrder;
            string sqlRunningUDetail = sqlUpdateDetail;
            string sqlRunningUTotalItem = sqlUpateTotalItem;

            // Throws before any SQL runs if orderId is absent or not convertible to int.
            int currOrderId = (int)jOrder["orderId"];
            Int32 result = 0;


            //插入
            #region 插入


            #region 插入订单


            if (!string.IsNullOrEmpty(sqlInsertOrder))
            {
                sqlRunningIOrder = JsonProcess.replaceStr(sqlRunningIOrder, jOrder, null, "采购计划 汇总插入");
                sqlCmd.CommandText = sqlRunningIOrder;
                try
                {
                    // The rows affected by the header insert become the return value, or 0 without
                    // a header template.
                    result = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常");
                    debugLog.displayLog("异常订单号为：" + currOrderId);
                    debugLog.displayLog("异常语句为：" + sqlRunningIOrder);
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningIOrder);
                }
                sqlRunningIOrder = sqlInsertOrder;
            }
            #endregion


            #region 插入明细
            // Taken after the header insert with the GSP rule (maximum minus 2, or 1 when empty).
            // The next two ids are consecutive: a base of 98 gives 98, 99 and 100.
            string billid1 = getNewBillId(sqlCmd,"GSP");
            jOrder["gspBillId1"] = billid1;
            jOrder["gspBillId2"] = int.Parse(billid1) + 1;
            jOrder["gspBillId3"] = int.Parse(billid1) + 2;
            JToken Details = jOrder["details"];
            #endregion
            #region 插入明细

            // Each row runs four statements in order: detail insert, total insert, detail update,
            // total update. The row's update therefore sees that row's inserts but not those of
            // later rows.
            foreach (JObject jDetail in Details)
            {
                string drugCode = jDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlInsertDeatail))
                {
                    sqlRunningIDetail = JsonProcess.replaceStr(sqlRunningIDetail, jOrder, jDetail, "采购计划 明细插入");
                    sqlCmd.CommandText = sqlRunningIDetail;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常");
                        debugLog.displayLog("异常发生在 订单号=" + currOrderId + "及药品编码=" + drugCode + "处");
                        debugLog.displayLog("异常语句为：" + sqlRunningIDetail);
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningIDetail);
                    }
                    // Restores the raw template so the next row is substituted from scratch.
                    sqlRunningIDetail = sqlInsertDeatail;
                }

                if (!string.IsNullOrEmpty(sqlInsertTotalItem))
                {
                    sqlRunningITotalItem = JsonProcess.replaceStr(sqlRunningITotalItem, jOrder, jDetail, "采购计划 明细汇总插入");
                    sqlCmd.CommandText = sqlRunningITotalItem;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常");
                        debugLog.displayLog("异常发生在 订单号=" + currOrderId + "及药品编码=" + drugCode + "处");
                        debugLog.displayLog("异常语句为：" + sqlRunningITotalItem);
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningITotalItem);
                    }
                    sqlRunningITotalItem = sqlInsertTotalItem;
                }
                #endregion


                #region 更新明细
                if (!string.IsNullOrEmpty(sqlUpdateDetail))
                {
                    sqlRunningUDetail = JsonProcess.replaceStr(sqlRunningUDetail, jOrder, jDetail, "采购计划 明细更新");
                    sqlCmd.CommandText = sqlRunningUDetail;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常");
                        debugLog.displayLog("异常发生在 订单号=" + currOrderId + "及药品编码=" + drugCode + "处");
                        debugLog.displayLog("异常语句为：" + sqlRunningUDetail);
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningUDetail);
                    }
                    sqlRunningUDetail = sqlUpdateDetail;
                }

                if (!string.IsNullOrEmpty(sqlUpateTotalItem))
                {
                    sqlRunningUTotalItem = JsonProcess.replaceStr(sqlRunningUTotalItem, jOrder, jDetail, "采购计划 明细汇总更新");
                    sqlCmd.CommandText = sqlRunningUTotalItem;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常");
                        debugLog.displayLog("异常发生在 订单号=" + currOrderId + "及药品编码=" + drugCode + "处");

                        debugLog.displayLog("异常语句为：" + sqlRunningUTotalItem);
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningUTotalItem);
                    }
                    sqlRunningUTotalItem = sqlUpateTotalItem;
                }
                #endregion

            }

            #endregion



            #region 更新订单
            // The header update runs only after every detail row is written, so it can refer to
            // the detail data.
            if (!string.IsNullOrEmpty(sqlUpdateOrder))
            {
                sqlRunningUOrder = JsonProcess.replaceStr(sqlRunningUOrder, jOrder, null, "采购计划 汇总更新");
                sqlCmd.CommandText = sqlRunningUOrder;
                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常");
                    debugLog.displayLog("异常订单号为：" + currOrderId + "");
                    debugLog.displayLog("异常语句为：" + sqlRunningUOrder);
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningUOrder);
                }
                sqlRunningUOrder = sqlUpdateOrder;
            }
            #endregion

            // Returns only the header insert count.
            return result;
        }
        #endregion

        #region 采购记录

        /// <summary>
        /// 生成采购记录单号
        /// </summary>
        /// <param name="jOrder"></param>
        /// <returns></returns>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //取采购记录单号
            try
            {
                this.pchOrdTmpSheetId = getNewSheetIdByProcedureForYaoYiTongNew("20", sqlCmd, debugLog);

                debugLog.displayLog("取到的收货单号：" + this.pchOrdTmpSheetId);
                this.OperationRecord += "  取到的收货单号：" + this.pchOrdTmpSheetId;

            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message);
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            // An empty number stops before billnumber3 is set.
            if (this.pchOrdTmpSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + this.OperationRecord);
            }
            jOrder["billnumber3"] = this.pchOrdTmpSheetId;

        }



        /// <summary>
        /// 采购记录
        /// </summary>
        /// <param name="jOrder"></param>
        /// <returns></returns>
        public override Int32 proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Only four templates apply here; there is no other-item or total-item step.
            string sqlInsertOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string sqlInsertDeatail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string sqlUpdateOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string sqlUpdateDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string sqlRunningIOrder = sqlInsertOrder;
            string sqlRunningIDetail = sqlInsertDeatail;

            string sqlRunningUOrder = sqlUpdateOrder;
            string sqlRunningUDetail = sqlUpdateDetail;

            int currOrderId = (int)jOrder["orderId"];

            Int32 result = 0;

            #region 插入


            #region 插入订单
            if (!string.IsNullOrEmpty(sqlInsertOrder))
            {
                sqlRunningIOrder = JsonProcess.replaceStr(sqlRunningIOrder, jOrder, null, "采购记录 汇总插入");
                sqlCmd.CommandText = sqlRunningIOrder;
                try
                {
                    // The header insert count is the return value, 0 when its template is empty.
                    result = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常");
                    debugLog.displayLog("异常订单号为：" + currOrderId + "");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningIOrder);
                }
                sqlRunningIOrder = sqlInsertOrder;
            }

            #endregion

            #region 获取billid
            // Runs right after the header insert and stores the largest billdraftidx billid as
            // billid3, taken to be the row just inserted.
            jOrder["billid3"] = GetResultStrinFormSQL(this.getRuKuId(jOrder["billnumber3"].ToString()), sqlCmd);
            #endregion
            #region 插入明细
            if (!string.IsNullOrEmpty(sqlInsertDeatail))
            {
                // The detail insert runs once, not per row, with a null detail. Only header fields
                // of jOrder, including billid3, can be substituted.
                sqlRunningIDetail = JsonProcess.replaceStr(sqlRunningIDetail, jOrder, null, "采购记录 明细插入");
                sqlCmd.CommandText = sqlRunningIDetail;
                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录明细表时出现异常");

                    debugLog.displayLog("异常发生在 订单号=" + currOrderId + "");
                    throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningIDetail);
                }
                sqlRunningIDetail = sqlInsertDeatail;
            }

            // details is read only after the detail insert, and only the update loop below uses
            // it.
            JToken Details = jOrder["details"];
            #endregion


            #endregion

            #region 更新

            #region 更新明细
            // Each detail row gets one update. A row without drugCode throws when drugCode is
            // read.
            foreach (JObject jDetail in Details)
            {
                string drugCode = jDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlUpdateDetail))
                {
                    sqlRunningUDetail = JsonProcess.replaceStr(sqlRunningUDetail, jOrder, jDetail, "采购记录 明细更新");
                    sqlCmd.CommandText = sqlRunningUDetail;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常");
                        debugLog.displayLog("异常发生在 订单号=" + currOrderId + "及药品编码=" + drugCode + "处");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningUDetail);
                    }
                    sqlRunningUDetail = sqlUpdateDetail;
                }
            }
            #endregion


            #region 更新订单
            // The header update runs last, after all row updates.
            if (!string.IsNullOrEmpty(sqlUpdateOrder))
            {
                sqlRunningUOrder = JsonProcess.replaceStr(sqlRunningUOrder, jOrder, null, "采购记录 汇总更新");
                sqlCmd.CommandText = sqlRunningUOrder;
                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常");
                    debugLog.displayLog("异常订单号为：" + currOrderId + "");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlRunningUOrder);
                }
                sqlRunningUOrder = sqlUpdateOrder;
            }

            #endregion

            #endregion

            return result;
        }

        #endregion

        #region 药品创建

        /// <summary>
        /// 取得没有重复的药品编号的sql语句
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            // A configured SqlStrForNewDrugCode always wins; the built-in query is only a
            // fallback.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // Finds serial numbers "ys" followed by digits and returns "ys" plus the largest
                // number plus one. With ys41 as the highest, it returns "ys42"; with none, it
                // returns "ys1". ISNUMERIC keeps non-numeric tails out of the INT conversion.
                const string strSql = " SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(serial_number, 'ys','')))+1)  ELSE 'ys1' end   FROM  products WHERE  serial_number LIKE 'ys%' AND  ISNUMERIC(REPLACE(serial_number,'ys','')) = 1";
                return strSql;
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

        /// <summary>
        /// 转义sql字符串中的单引号
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            // Doubles every single quote so the value stays inside a quoted SQL literal: a'b
            // becomes a''b. null is passed through unchanged.
            return value == null ? null : value.Replace("'", "''");
        }

        protected string GetFactoryID(string factory)
        {
            // Returns, without running, a batch that inserts the factory name into AccountComment
            // when it is missing and then selects its CommID. Running it twice for the same name
            // yields the same id.
            string strSql =
                string.Format(@"IF not EXISTS(SELECT * FROM AccountComment WHERE AccountComment = '{0}') 
 BEGIN 
 INSERT AccountComment(AccountComment,pinyin,classflag) VALUES('{0}','','2') 
 END 
  SELECT CommID FROM dbo.AccountComment WHERE AccountComment = '{0}'", EscapeSqlValue(factory));
            return strSql;
        }
        protected string GetClassID(string parentId)
        {
            // Builds a class id of parentId plus a six-digit child number. With parent "01" and
            // highest child "01000003", REPLACE leaves "000003", plus one gives 4, so '00000' is
            // added and the result is "01000004". With no children, it is "01000001".
            string strSql =
                string.Format(@"SELECT '{0}' + CASE WHEN COUNT(*) = 0 THEN '000001' ELSE CASE when LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 6 THEN '' WHEN LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 5 THEN '0' when LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 4 THEN '00' when LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 3 THEN '000'when LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 2 THEN '0000'when LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 1 THEN '00000' END + CONVERT(VARCHAR, MAX(REPLACE(class_id, parent_id, '')) + 1) END   FROM  dbo.products WHERE parent_id = '{0}'", EscapeSqlValue(parentId));
            return strSql;
        }
        protected string GetPID()
        {
            // The next product_id is the current maximum plus one. On an empty products table this
            // SQL yields NULL.
            string strSql =
                string.Format(@"SELECT  MAX(product_id)+1 FROM  products");
            return strSql;
        }
        protected string getUnitId(string unit, IDbCommand sqlCmd)
        {
            // Looks up an undeleted unit by exact name. The value read from the first row is what
            // the caller receives.
            string strSql =
               @"SELECT *  FROM  dbo.unit WHERE  deleted = 0  AND  name ='" + EscapeSqlValue(unit) + "'";
            string result = GetResultStrinFormSQL(strSql, sqlCmd);
            // An unknown unit is created on the spot. On the transaction from proCreatDrugInfo, a
            // later rollback removes that row again.
            if (string.IsNullOrEmpty(result))
            {
                strSql =
              @"INSERT dbo.unit( name, deleted )VALUES  ('" + EscapeSqlValue(unit) + "' ,0)";
                sqlCmd.CommandText = strSql;
                sqlCmd.ExecuteNonQuery();
                // The new unit's id is read back as the largest unit_id, on the assumption that
                // the insert above produced it.
                strSql = "SELECT MAX(unit_id) FROM unit";
                result = GetResultStrinFormSQL(strSql, sqlCmd);
            }

            return result;
        }


        protected string GetRowIndex(string parentID)
        {
            // The next RowIndex among products with the same parent_id, or '1' for the first
            // child.
            string strSql =
                 string.Format(@"SELECT  CASE WHEN COUNT(*)=0 THEN '1' ELSE MAX(RowIndex)+1  end FROM  products WHERE parent_id = '{0}'", EscapeSqlValue(parentID));
            return strSql;
        }
        /// <summary>
        /// Returns true only when the configured lookup finds nothing for the incoming drug code.
        /// Both a hit and any exception give false.
        /// </summary>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool result = false;
            debugLog.displayLog("药品首营开始查重");

            // This cast and the drugCode read below sit outside the try. A missing data object or
            // drugCode throws to the caller instead of returning false.
            JObject data = (JObject)requstObj["data"];

            Dictionary<string, object> dp = new Dictionary<string, object>();
            dp.Add("drugCode", data["drugCode"].ToString());
            try
            {
                string sqlstr = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                // drugCode and any other data fields are substituted into SqlStrForDrugInfoCode.
                // This overload of GetResultStrinFormSQL takes no command.
                sqlstr = JsonProcess.replaceStr(sqlstr, data, null, "药品编码查询");
                debugLog.displayLog("药品首营查重sql语句" + sqlstr);
                // Any non-empty result counts as a duplicate, whatever value it holds.
                if (!string.IsNullOrEmpty(GetResultStrinFormSQL(sqlstr)))
                {
                    result = false;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码");
                    result = true;
                }
            }
            catch (Exception ex)
            {
                result = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex.Message);
                // The failure is also sent to the store error log under "proCreatDrugInfo" before
                // false is returned.
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message, "proCreatDrugInfo");
            }
            return result;
        }
        /// <summary>
        /// Derives every id the creation template may need, then runs it, all in one transaction on
        /// a connection opened here. A failure rolls back the unit and factory rows the helpers may
        /// have inserted.
        /// </summary>
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool result = false;
            debugLog.displayLog("开始创建药品首营");

            JObject data = (JObject)requstObj["data"];


            string strSql = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;



            IDbConnection sqlCon = null;
            IDbCommand sqlCmd = null;
            // The connection and command come from SqlProcessor. The transaction is attached to
            // the command so every helper query below takes part in it.
            SqlProcessor.getSqlConForOrderSync(ref sqlCon, ref sqlCmd);
            IDbTransaction sqltrans = sqlCon.BeginTransaction();
            sqlCmd.Transaction = sqltrans;
            try
            {

                // Each helper only returns SQL text. It is run on sqlCmd, inside the transaction.
                data["Pid"] = GetResultStrinFormSQL(this.GetPID(), sqlCmd);
                // The factory lookup, which may insert into AccountComment, only runs when the
                // template mentions factoryc_id, compared case-insensitively.
                if (strSql.ToLower().Contains("factoryc_id"))
                {
                    data["factId"] = GetResultStrinFormSQL(this.GetFactoryID(data["factory"].ToString()), sqlCmd);
                }
                data["Yid"] = getY_id(sqlCmd);
                // parentId is expected on data already; InitDrugInfo copies it from the sorts
                // entry whose sortListId is 1. Without it, ToString throws and the transaction
                // rolls back.
                data["classId"] = GetResultStrinFormSQL(this.GetClassID(data["parentId"].ToString()), sqlCmd);

                string unit = data["unit"].ToString().Trim();

                data["rowindex"] = GetResultStrinFormSQL(this.GetRowIndex(data["parentId"].ToString()), sqlCmd);

                // Runs after rowindex so that any unit insert is part of the same transaction as
                // the final statement.
                data["unitID"] = this.getUnitId(unit, sqlCmd);
                // All derived values (Pid, factId, Yid, classId, rowindex, unitID) are now on data
                // and can be substituted into the template.
                strSql = JsonProcess.replaceStr(strSql, data, null, "药品首营资料创建");
                debugLog.displayLog("新建首营执行sql: " + strSql);
                int iResult = 0;

                try
                {
                    iResult = SqlProcessor.ExecuteCommd(strSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + data.ToString());
                    throw ex;
                }

                // Zero affected rows is logged and returns false, but the transaction is still
                // committed below, keeping any unit or factory rows created above.
                if (iResult <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + data.ToString());
                }
                else
                {
                    debugLog.displayLog("新建首营创建成功");
                    result = true;
                }
                sqltrans.Commit();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Commit Exception Type: {0}", e.GetType());
                System.Console.WriteLine("  Message: {0}", e.Message);
                debugLog.displayLog(e.Message);
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + e.Message, "proCreatDrugInfo");
                try
                {
                    // A failing rollback is only logged and uploaded, so the original error still
                    // reaches the caller.
                    sqltrans.Rollback();
                }
                // Catch exceptions from your Rollback() call.
                catch (Exception ex)
                {
                    System.Console.WriteLine("Rollback Exception Type: {0}", ex.GetType());
                    System.Console.WriteLine("  Message: {0}", ex.Message);
                    debugLog.displayLog(ex.Message);
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex.Message, "proCreatDrugInfo");
                }

                result = false;
                // Rethrown as a new Exception carrying only the message.
                throw new Exception(e.Message);
            }
            finally
            {
                // The connection is closed on every path, including after the rethrow.
                if (sqlCon != null) sqlCon.Close();
            }

            if (sqlCon != null) sqlCon.Close();
            return result;
        }

        /// <summary>
        /// Prepares the request data for drug creation: flattens sort categories into fields and
        /// makes sure drugCode is set. Every failure returns false after logging and uploading the
        /// message, with no exception.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool result = false;

            // Rejects a missing request, a missing data member, or data that is not a JSON object
            // before any cast.
            if (requstObj == null
                || requstObj["data"] == null
                || !(requstObj["data"] is JObject))
            {//服务端返回空
                result = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空");
                SqlProcessor.uploadStoreErrorLog(
                    "socket收到的药品首营资料信息为空", "proRemoteOrder");
                return result;
            }

            JObject data = (JObject)requstObj["data"];



            debugLog.displayLog("开始进行商品属性类别列表的处理");
            #region 商品属性类别列表的处理
            try
            {
                // Both fields are reset to empty strings, so templates that reference them always
                // find a value.
                data["goInnerOrderId"] = "";
                data["goOrderId"] = "";
                if (null != data["sorts"])
                {
                    // Maps sortListId 1 to 5 onto named fields: sortId goes to parentId, GSPID,
                    // RangeID and medtype, and list 5 stores its sortName as opName. A repeated
                    // list id overwrites the earlier value, and other ids are ignored here.
                    foreach (JObject item in (JArray)data["sorts"])
                    {
                        if (item["sortListId"].ToString().Trim() == "1")
                        {
                            data["parentId"] = item["sortId"].ToString();
                        }
                        else if (item["sortListId"].ToString().Trim() == "2")
                        {
                            data["GSPID"] = item["sortId"].ToString();
                        }
                        else if (item["sortListId"].ToString().Trim() == "3")
                        {
                            data["RangeID"] = item["sortId"].ToString();
                        }
                        else if (item["sortListId"].ToString().Trim() == "4")
                        {
                            data["medtype"] = item["sortId"].ToString();
                        }
                        else if (item["sortListId"].ToString().Trim() == "5")
                        {
                            data["opName"] = item["sortName"].ToString();
                        }
                    }
                    // A second pass checks that each entry has sortListId, sortId and sortName,
                    // then copies every entry into generic fields. Any missing member throws and
                    // the catch returns false.
                    if (null != data["sorts"]
                        && data["sorts"] is JArray)
                    {
                        var jArray = data["sorts"] as JArray;
                        for (var i = 0; i < jArray.Count; i++)
                        {
                            if (jArray[i] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}]为空", i));
                            }
                            if (jArray[i]["sortListId"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortListId]为空", i));
                            }
                            if (jArray[i]["sortId"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortId]为空", i));
                            }
                            if (jArray[i]["sortName"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortName]为空", i));
                            }

                            // Field names are built from the list id. An entry with sortListId
                            // "3", sortId "A1" and sortName "B" adds sortId_3 = "A1" and
                            // sortName_3 = "B".
                            data["sortId_" + data["sorts"][i]["sortListId"]] = data["sorts"][i]["sortId"].ToString();
                            data["sortName_" + data["sorts"][i]["sortListId"]] = data["sorts"][i]["sortName"].ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                result = false;
                string message = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", e.Message.ToString());
                debugLog.displayLog(message);
                SqlProcessor.uploadStoreErrorLog(
                    message, "proRemoteOrder");
                return result;
            }
            #endregion

            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode");


            #region 生成新的商品编码
            try
            {
                // A blank code query stops creation, since there would be no way to produce a
                // code.
                string strSqlParam = GetSqlforNewDrugCode();
                if (string.IsNullOrWhiteSpace(strSqlParam))
                {
                    result = false;
                    string message = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(message);
                    SqlProcessor.uploadStoreErrorLog(
                        message, "proRemoteOrder");
                    return result;
                }
                // A code is only generated when the request has no drugCode, or an empty one. An
                // existing code is kept as it is.
                if (data["drugCode"] == null || data["drugCode"].ToString().Equals(""))
                {
                    strSqlParam = JsonProcess.replaceStr(strSqlParam, data, null, "药品首营新增首营药品编码");

                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + strSqlParam);
                    GetResultStrinFormSQL(strSqlParam);
                    // drugCode is then taken from barCode. A request without barCode throws here
                    // and ends in the catch below.
                    data["drugCode"] = data["barCode"].ToString();
                }
                // Checks again after generation, so an empty barCode also fails with the
                // empty-code message.
                if (data["drugCode"] == null || data["drugCode"].ToString().Equals(""))
                {
                    result = false;
                    string message = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(message);
                    SqlProcessor.uploadStoreErrorLog(
                        message, "proRemoteOrder");
                    return result;
                }
                // Reaching here means the sorts were processed and drugCode is non-empty.
                result = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + data["drugCode"].ToString());
            }
            catch (Exception e)
            {
                result = false;
                string message = string.Format("新建首营获取的商品编码出错 错误为:{0}", e.Message.ToString());
                debugLog.displayLog(message);
                SqlProcessor.uploadStoreErrorLog(
                    message, "proRemoteOrder");
                return result;
            }
            #endregion

            return result;

        }
        /// <summary>
        /// 重载基类方法获得表名
        /// </summary>
        /// <returns></returns>
        protected override JObject getUsingTable()
        {
            // Gives the base class the table name billidx and its time column billdate, so its
            // table-based logic runs on those names.
            return new JObject { { "UsingTableName", "billidx" }, { "TimeColumnName", "billdate" } };
        }

        #endregion
    }
}
