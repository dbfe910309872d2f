/*
 * Handles purchase-receipt sheets and new drug master records for the qfbj variant by overriding
 * the base order-processing hooks. BeforePchSht gets a sheet code, first from a stored procedure
 * and otherwise from the highest existing JH code, and stores it in the inherited pchShtSheetId
 * field and in jOrder. proOrderInsertForPchSht then fills the configured SQL templates from jOrder
 * and runs them on the caller's command: the header insert, then checks, inserts and updates for
 * each detail, then the header update. proCreatDrugInfo builds ptype fields from the request's
 * sorts, assigns a new drug code and Rec, checks for a duplicate, and then, inside its own
 * transaction, makes sure the manufacturer exists and runs the configured create statement. The
 * plan, temporary-order, transfer and rejected-return flows are switched off by returning false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforqfbj : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Holds the trimmed drug code of each detail whose lookup returned nothing. Nothing in
        /// this class clears the list, so codes build up for as long as the instance lives.
        /// </summary>
        public List<string> errDrugCodeList = new List<string>();
        #region 可以独立使用的函数

        #region 进货单处理相关流程
        //********************** 前端进货单业务判断使用函数START ***********************
        // 0.1 判断是否进入进货单处理
        public override bool IsEnterPchSht(JObject jOrder, Log debugLog)
        {
            //查看配置中有没有SQL语句
            return !(SysConfigRequest.Instance.SqlStrForInsertPchShtOrder.Equals("") ||
                   SysConfigRequest.Instance.SqlStrForInsertPchShtDetail.Equals(""));
        }
        
        // 1.9进货单的单号处理
        public  override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // A failure from either the stored procedure or its fallback is logged and rethrown
            // with a prefix, which stops the sheet before any SQL runs. A missing opId fails here
            // in the same way.
            try
            {
                  // The result is kept in the inherited field so that later steps of the same
                  // order use the same code.
                  pchShtSheetId = getNewSheetIdByProcedureForLANLERO(jOrder["opId"].ToString(), debugLog);
                debugLog.displayLog("取到的进货新单号：" + pchShtSheetId, "");
                // Adds each code to a running text record instead of replacing it, so every code
                // fetched stays traceable.
                fetchedSheetIds = fetchedSheetIds + "  取到的进货新单号：" + pchShtSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取进货新单号出现异常：" + e.Message, "");
                throw new Exception("取进货新单号出现异常:" + e.Message);
            }
            // If the procedure's output parameter comes back as DBNull, ToString gives an empty
            // string, and that case ends here. jOrder["shtSheetId"] is assigned only after this
            // check passes.
            if (pchShtSheetId.Equals(""))
            {
                throw new Exception("取到的进货新单号为空");
            }
            //在这里赋值确保该单号在orderDetail的ShtSheetId字段中存储
            jOrder["shtSheetId"] = pchShtSheetId;
        }

        //1.10 进货单的执行日志中插入处理函数，这里还处理主表和细单表插入和更新
        public  override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            #region 定义变量
            // An empty template skips its step. Only the order and detail insert templates are
            // required, and only by IsEnterPchSht, not by this method.
            string sqlStrInsertPchOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlStrInsertPchDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlStrInsertPchOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string sqlStrUpdatePchOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sqlStrUpdatePchDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string sqlStrUpdatePchOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // These are working copies. Each substituted statement is written into its copy and
            // then reset to the template after each detail, so the next detail starts from the
            // unfilled placeholders.
            string sqlStr = sqlStrInsertPchOrder;
            string sqlStrDetail = sqlStrInsertPchDetail;
            string sqlStrDetailPlus = sqlStrInsertPchOtherItem;
            string sqlStrUpPchOrder = sqlStrUpdatePchOrder;
            string sqlStrUpPchDetail = sqlStrUpdatePchDetail;
            string sqlStrUpPchDetailPlus = sqlStrUpdatePchOtherItem;

            // The cast throws if orderId is missing or not an integer. The value is used only in
            // log messages.
            Int32 orderId = (Int32)jOrder["orderId"];
            #endregion
            // 插入进货总单
            sqlStr = JsonProcess.replaceStr(sqlStr, jOrder, null, "进货管理 汇总插入");
            debugLog.displayLog(sqlStr, "");
            sqlCmd.CommandText = sqlStr;
            // rtNum is overwritten by every statement that follows. rtNum1 keeps the header insert
            // count, and that count is what the method returns.
            Int32 rtNum = 0;
            Int32 rtNum1 = 0;
            // 执行
            try
            {
                rtNum = sqlCmd.ExecuteNonQuery();
                rtNum1 = rtNum;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("插入进货汇总表时出现异常", "");
                debugLog.displayLog("异常订单号为：" + orderId, "");
                // Logs the order id and passes the exception on to the caller, so no detail
                // statement runs.
                throw ex;
            }
            // Details are processed only if the header insert affected at least one row. If it
            // affected none, the details are skipped, the header update below still runs, and 0 is
            // returned.
            if (rtNum > 0)
            {
                // Every element of jOrder["details"] must be a JSON object, because the loop casts
                // each one to JObject.
                foreach (JObject childJson in jOrder["details"])
                {
                    String drugCode = childJson["drugCode"].ToString();//进货单细单药品编码
                    //如果药品编码查询语句不为空则进行药品编码匹配判断
                    if (!SysConfigRequest.Instance.SqlStrForDrugInfoCode.Equals(""))
                    {
                        string returnCode = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                        returnCode = JsonProcess.replaceStr(returnCode, jOrder, childJson, "查询是否存在此药品编码");
                        debugLog.displayLog(returnCode, "");
                        //执行语句返回Rec
                        string drugRec = GetResultStrinFormSQL(returnCode, sqlCmd);

                        // A null or empty result means the drug code is unknown. The code is
                        // recorded and an exception ends the loop, and statements already run for
                        // earlier details are not undone here.
                        if (string.IsNullOrEmpty(drugRec))
                        {
                            errDrugCodeList.Add(childJson["drugCode"].ToString().Trim());
                            throw new Exception(drugCode + "药品编码不存在,请勿输入条形码");
                        }
                    }
                    //插入进货单细单                       
                    if (!sqlStrInsertPchDetail.Equals(""))
                    {
                        // Substitution uses both the header (jOrder) and the current detail
                        // (childJson), so the template can refer to fields from either.
                        sqlStrDetail = JsonProcess.replaceStr(sqlStrDetail, jOrder, childJson, "进货管理 明细插入");
                        debugLog.displayLog(sqlStrDetail, "");
                        sqlCmd.CommandText = sqlStrDetail;

                        try
                        {
                            rtNum = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入进货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw ex;
                        }
                        // 还原带参数的SQL语句
                        sqlStrDetail = sqlStrInsertPchDetail;
                    }
                    //插入进货其它明细
                    if (!sqlStrInsertPchOtherItem.Equals(""))
                    {
                        // Runs once for each detail after the main detail insert and uses the same
                        // two sources.
                        sqlStrDetailPlus = JsonProcess.replaceStr(sqlStrDetailPlus, jOrder, childJson, "进货管理 其它明细插入");
                        debugLog.displayLog(sqlStrDetailPlus, "");
                        sqlCmd.CommandText = sqlStrDetailPlus;

                        try
                        {
                            rtNum = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入进货其它明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw ex;
                        }
                        // 还原带参数的SQL语句
                        sqlStrDetailPlus = sqlStrInsertPchOtherItem;
                    }
                    //更新进货明细表
                    if (!sqlStrUpdatePchDetail.Equals(""))
                    {
                        // The detail update runs after both inserts for the same detail, so it can
                        // act on the rows those inserts just wrote.
                        sqlStrUpPchDetail = JsonProcess.replaceStr(sqlStrUpPchDetail, jOrder, childJson, "进货管理 明细更新");
                        debugLog.displayLog(sqlStrUpPchDetail, "");
                        sqlCmd.CommandText = sqlStrUpPchDetail;
                        try
                        {
                            rtNum = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("更新进货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw ex;
                        }
                        // Resets the template so the next detail substitutes into the placeholders
                        // again.
                        sqlStrUpPchDetail = sqlStrUpdatePchDetail;
                    }
                    //更新进货其它明细
                    if (!sqlStrUpdatePchOtherItem.Equals(""))
                    {
                        // This is the last statement for each detail. It resets in the same way as
                        // the statements before it.
                        sqlStrUpPchDetailPlus = JsonProcess.replaceStr(sqlStrUpPchDetailPlus, jOrder, childJson, "进货管理 其它明细更新");
                        debugLog.displayLog(sqlStrUpPchDetailPlus, "");
                        sqlCmd.CommandText = sqlStrUpPchDetailPlus;
                        try
                        {
                            rtNum = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("更新进货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw ex;
                        }
                        sqlStrUpPchDetailPlus = sqlStrUpdatePchOtherItem;
                    }
                }

            }
            // 更新进货总单
            if (!sqlStrUpdatePchOrder.Equals(""))
            {
                // Substitution uses the header only (the detail is null). This runs after all
                // details, whatever the header insert count was.
                sqlStrUpPchOrder = JsonProcess.replaceStr(sqlStrUpPchOrder, jOrder, null, "进货管理 汇总更新");
                debugLog.displayLog(sqlStrUpPchOrder, "");
                sqlCmd.CommandText = sqlStrUpPchOrder;
                try
                {
                    rtNum = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw ex;
                }
                sqlStrUpPchOrder = sqlStrUpdatePchOrder;
            }
            sqlStr = sqlStrInsertPchOrder;
            // Example: the header insert affects 1 row and a detail update then affects 3, so 1 is
            // returned, not 3.
            return rtNum1;
        }
        //********************** 前端进货单业务判断使用函数END ***********************

        #endregion

        #region 进货计划单相关流程
        //********************** 前端进货计划单业务判断使用函数START ***********************
        // 0.1 判断是否进入进货计划单处理
        public override bool IsEnterPchPlan(JObject jOrder, bool isPlanCheck, Log debugLog)
        {
            // Purchase plans are never entered for this variant.
            return false;
        }
        //********************** 前端进货计划单业务判断使用函数END ***********************
        #endregion

        #region 相关流程
        //********************** 前端业务判断使用函数START ***********************
        // 0.1 判断是否进入前端临时单日志记录
        //因为多个操作对象共享采购入库单，因此无需单独存储前面已存储的采购入库单数据
        public override bool IsEnterOrdTmp(JObject jOrder, bool isOrdTmpCheck, Log debugLog)
        {
            // Always false, so no temporary-order record is written for this variant.
            return false;
        }

        // 0.1 判断是否进入进转单处理
        public override bool IsEnterPchTrans(JObject jOrder, bool isTransCheck, Log debugLog)
        {
            //qfbj没有该功能

            return false;
        }
        //7采购退厂 
        //0.2 判断是否将退厂单传递给pchrejected表
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // Rejected-return sheets are never sent on for this variant.
            return false;
        }
        //********************** 前端业务判断使用函数END ***********************
        #endregion

        #region 前端相关的函数
        // 可以独立使用的前端函数
        // 取UsingTabel
        protected override JObject getUsingTable()
        {
            // Returns the table name RetailBillIndex and its time column BillDate under the keys
            // UsingTableName and TimeColumnName.
            JObject usingTable = new JObject();
            usingTable["UsingTableName"] = "RetailBillIndex";
            usingTable["TimeColumnName"] = "BillDate";
            return usingTable;
        }

        /// <summary>
        /// Accepts every request without looking at it.
        /// </summary>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool isOk = true;
            return isOk;
        }

        /// <summary>
        /// Builds the SQL that produces the next drug code.
        /// </summary>
        protected string GetSqlforNewDrugCode(JObject jo)
        {
            // The default query looks only at ptype UserCodes that start with "ys" and are numeric
            // once "ys" is removed. Example: ys1, ys7 and ys12 give 12+1, so the result is "ys13".
            // With no such codes the result is "ys1".
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                return @"SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(UserCode, 'ys','')))+1)  ELSE 'ys1' end   FROM  ptype WHERE  UserCode LIKE 'ys%' AND  ISNUMERIC(REPLACE(UserCode,'ys','')) = 1";

            }
            else
                return JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForNewDrugCode, jo, null, "药品编码新建");
        }

        /// <summary>
        /// Does nothing and always reports success.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool isOk = true;
            return isOk;
        }

        //用于药品首营资料创建的方法使用表  ptype 
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool rtValue = false;
            // requstObj["data"] must be a JSON object. Every field added below is written into it,
            // and the create SQL is later filled from it.
            JObject parObj = (JObject)requstObj["data"];
            string strSql = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;

            // Both keys are set to empty strings before any SQL is built from parObj.
            parObj["goInnerOrderId"] = "";
            parObj["goOrderId"] = "";
            //连接池连接
            IDbConnection mySqlCon = null;
            IDbCommand mySqlCmd = null;
            // Both references are filled by the shared helper. This connection is closed on every
            // path, either by the catch below or by the later finally.
            SqlProcessor.getSqlConForOrderSync(ref mySqlCon, ref mySqlCmd);
            try
            {
                #region 药品分类系统
                // A missing sorts array is treated as empty. List 1 sets the category LB and its
                // derived type id and row index, list 2 sets JX, list 3 sets GSP and list 4 sets
                // yxq. Other list ids are ignored here, and if a list id repeats, its last entry
                // wins.
                foreach (JObject childJo in (JArray)parObj["sorts"] ?? new JArray())
                {
                    //替换分类处理逻辑  20150416
                    if (Convert.ToString(childJo["sortListId"]).Trim() == "1")
                    {
                        parObj["LB"] = childJo["sortId"].ToString();
                        // GetTypeId appends the next five-digit child suffix under LB. Example: LB
                        // "00003" with children ending up to 00012 gives "0000300013". With no
                        // children it gives "0000300001".
                        string sqlTypeIdForMinType = GetTypeId(parObj["LB"].ToString());
                        string typeIdForMintype = GetResultStrinFormSQL(sqlTypeIdForMinType, mySqlCmd);
                        parObj["FenLeiId"] = typeIdForMintype;
                        parObj["LBId"] = typeIdForMintype;
                        // Row index is the highest RowIndex under LB plus one, padded to five
                        // digits. Example: "00004" gives "00005". With no rows it gives "00000".
                        parObj["rowindex"] = GetResultStrinFormSQL(GetRowIndex(parObj["LB"].ToString()), mySqlCmd);

                    }
                    else if (Convert.ToString(childJo["sortListId"]).Trim() == "2")
                    {
                        parObj["JX"] = childJo["sortName"].ToString();
                    }
                    else if (Convert.ToString(childJo["sortListId"]).Trim() == "3")
                    {
                        parObj["GSP"] = childJo["sortId"].ToString();
                    }
                    else if (Convert.ToString(childJo["sortListId"]).Trim() == "4")
                    {
                        parObj["yxq"] = childJo["sortName"].ToString();
                    }

                }
                #endregion 

                #region 根据药品分类系统里边编码 得到本地药品分类表里边编码关系
                // A second pass checks each entry and copies it into flat keys named after its
                // list id. Example: sortListId 2 with sortId "A1" sets sortId_2 = "A1" and
                // sortName_2 to its name. The error message names the index of the faulty entry.
                if (parObj["sorts"] != null && parObj["sorts"] is JArray)
                {
                    JArray jarySorts = parObj["sorts"] as JArray;
                    int y = 0;
                    int l = jarySorts.Count;
                    for (; y < l; y++)
                    {
                        if (jarySorts[y] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}]为空", y));
                        }
                        if (jarySorts[y]["sortListId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortListId]为空", y));
                        }
                        if (jarySorts[y]["sortId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortId]为空", y));
                        }
                        if (jarySorts[y]["sortName"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortName]为空", y));
                        }
                        parObj["sortId_" + parObj["sorts"][y]["sortListId"]] = parObj["sorts"][y]["sortId"].ToString();
                        parObj["sortName_" + parObj["sorts"][y]["sortListId"]] = parObj["sorts"][y]["sortName"].ToString();
                    }
                }

                // Without a list 1 sort, the parent category defaults to "00000", and the type id
                // and row index are derived under that parent.
                if (parObj["LB"] == null)
                {
                    parObj["LB"] = "00000";
                    string sqlTypeIdForMinType = GetTypeId(parObj["LB"].ToString());
                    string typeIdForMintype = GetResultStrinFormSQL(sqlTypeIdForMinType, mySqlCmd);
                    parObj["FenLeiId"] = typeIdForMintype;
                    parObj["LBId"] = typeIdForMintype;
                    parObj["rowindex"] = GetResultStrinFormSQL(GetRowIndex(parObj["LB"].ToString()), mySqlCmd);
                }
                #endregion

                // 取ID
                String sqlStrId = GetSqlforNewDrugCode(parObj);

                // The code query's result becomes the new drugCode that the duplicate check and
                // the create SQL both use.
                String maxId = GetResultStrinFormSQL(sqlStrId, mySqlCmd);
                parObj["drugCode"] = maxId;
                debugLog.displayLog(maxId, "");

                // 取Rec
                parObj["Rec"] = GetResultStrinFormSQL(GetRecId(), mySqlCmd);
                //药品首营 查重检查
                try
                { 

                    // The duplicate check runs without the pooled command. Its own "already
                    // exists" exception is also caught just below, so it is logged and wrapped a
                    // second time.
                    string sqlDrugCodeCheck = SysConfigRequest.Instance.SqlStrForDrugInfoCode;

                    sqlDrugCodeCheck = JsonProcess.replaceStr(sqlDrugCodeCheck, parObj, null, "药品编码查询");
                    debugLog.displayLog("药品首营查重sql语句" + sqlDrugCodeCheck, "");
                    if (!string.IsNullOrEmpty(GetResultStrinFormSQL(sqlDrugCodeCheck)))
                    {
                        debugLog.displayLog("查询药品编码是否存在 返回信息是：" + parObj["drugCode"].ToString() + "编码已存在", "[异常]");
                        SqlProcessor.uploadStoreErrorLog("创建药品首营资料失败 返回系统已存在drugCode： " + parObj["drugCode"].ToString(), "proCreatDrugInfo");

                        throw new Exception("查询药品编码是否存在");
                    }
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "[成功]");
                }
                catch (Exception e)
                {
                    debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + e.Message, "[异常]");
                    SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + e.Message, "proCreatDrugInfo");
                    throw new Exception("查询药品编码出现异常：" + e.Message);


                }

                //创建药品资料
                #region 创建药品资料


                //加入事务处理
            }
            catch
            {
                // Closes the connection before rethrowing, because the finally further down covers
                // only the transactional part.
                mySqlCon.Close();
                throw;
            }
            // The transaction starts only after every lookup has passed. Attaching it to the
            // command makes the manufacturer insert and the create statement commit or roll back
            // together.
            IDbTransaction tran = mySqlCon.BeginTransaction();
            mySqlCmd.Transaction = tran;

            try
            {

                //添加厂商信息 706-2014-6
                parObj["CS"] = "";
                // CS and CsUserCode default to empty strings, so they stay empty when the
                // manufacturer step is skipped.
                parObj["CsUserCode"] = "";

                // Manufacturer handling runs only when this setting is non-empty. The same
                // setting's SQL is run below to get the new CsUserCode.
                if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail))
                {
                    string resfactory = parObj["factory"].ToString().Trim();
                    // Single quotes in the factory name are doubled before it is placed in the
                    // literal. The lookup compares the trimmed name.
                    string cssql = "SELECT rec  FROM  dbo.cstype WHERE FullName = '" + resfactory.Replace("'", "''") + "'";
                    cssql = JsonProcess.replaceStr(cssql, parObj, null, "检查厂商");
                    string resCS = GetResultStrinFormSQL(cssql, mySqlCmd);
                    // If the manufacturer already exists, its rec is used as CS and nothing is
                    // inserted.
                    if (!string.IsNullOrEmpty(resCS))
                    {
                        parObj["CS"] = resCS;
                    }

                    else
                    {
                        string sqlStrCs = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;
                        parObj["CsUserCode"] = GetResultStrinFormSQL(sqlStrCs, mySqlCmd);

                        //插入一条新的数据
                        string sqlInster = "DECLARE @updateTag INT  UPDATE dbo.cstype SET Counter=Counter+1 ,soncount = soncount +1,sonnum = sonnum + 1 WHERE Rec = 0   UPDATE XW_BaseUpdateTag SET UpdateTag = UpdateTag+1,@UpdateTag =UpdateTag+1  WHERE BaseType = 'S'  INSERT dbo.cstype(typeid,parid,leveal,soncount,sonnum,UserCode,FullName,AddDate,isStop,DELETED,Updatetag,RowIndex,Counter) VALUES(@CsUserCode,'00000',1,0,0,@CsUserCode,@factory,GETDATE(),0,0,@UpdateTag,'00000',0)";
                        // A single batch increments the counters on the cstype row with Rec 0 and
                        // bumps XW_BaseUpdateTag for BaseType 'S', keeping the new value in
                        // @UpdateTag. It then inserts the manufacturer with CsUserCode as both
                        // typeid and UserCode, under parent '00000'.
                        mySqlCmd.CommandText = sqlInster;
                        // These values are bound as parameters and not substituted into the SQL
                        // text.
                        AddStringParameter(mySqlCmd, "@CsUserCode", parObj["CsUserCode"].ToString());
                        AddStringParameter(mySqlCmd, "@factory", parObj["factory"].ToString());
                        try
                        {
                            mySqlCmd.ExecuteNonQuery();
                        }
                        finally
                        {
                            // The parameters are cleared even if the insert fails, so later
                            // commands on this shared command object do not carry them.
                            mySqlCmd.Parameters.Clear();
                        }
                        //新插入的厂商更新一次grsc
                        cssql = JsonProcess.replaceStr(cssql, parObj, null, "检查厂商");
                        // The lookup runs again inside the same transaction to pick up the rec of
                        // the row just inserted.
                        resCS = GetResultStrinFormSQL(cssql, mySqlCmd);
                        if (!string.IsNullOrEmpty(resCS))
                        {
                            parObj["CS"] = resCS;
                        }
                        debugLog.displayLog(resCS, "");

                    }
                }

                debugLog.displayLog(parObj.ToString(), "");
                // The create template is filled from parObj with everything gathered above,
                // including drugCode, Rec, the category fields, the sort keys and the manufacturer
                // fields.
                strSql = JsonProcess.replaceStr(strSql, parObj, null, "药品首营资料创建");
                debugLog.displayLog(strSql, "");
                mySqlCmd.CommandText = strSql;
                int rutnumber = 0;
                try
                {
                    rutnumber = mySqlCmd.ExecuteNonQuery();

                }
                catch (Exception e)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + parObj.ToString(), "");
                    // Passes the exception to the outer catch, which rolls back.
                    throw e;
                }

                // If no row is affected, the transaction is rolled back and false is returned
                // without throwing. Any positive count commits it and returns true.
                if (rutnumber <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + parObj.ToString(), "");
                    rtValue = false;//下级创建失败处理
                    tran.Rollback();
                }
                else
                {
                    rtValue = true;
                    tran.Commit();
                }
            }
            catch (Exception e)
            {
                // This catch also receives a failure from Commit. A rollback is attempted, and if
                // it fails, that is only logged.
                Console.WriteLine("Commit Exception Type: {0}", e.GetType());
                Console.WriteLine("  Message: {0}", e.Message);
                // Attempt to roll back the transaction.
                debugLog.displayLog(e.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + e.Message, "proCreatDrugInfo");
                try
                {
                    tran.Rollback();
                }
                catch (Exception ex2)
                {
                    // This catch block will handle any errors that may have occurred
                    // on the server that would cause the rollback to fail, such as
                    // a closed connection.
                    Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    Console.WriteLine("  Message: {0}", ex2.Message);

                    debugLog.displayLog(ex2.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex2.Message, "proCreatDrugInfo");
                }
                rtValue = false;
                // Only the original message is carried on. The exception type is lost.
                throw new Exception(e.Message);

            }
            finally
            {
                // Closes the pooled connection whether the transaction committed, rolled back or
                // threw.
                if (mySqlCon != null)
                {
                    mySqlCon.Close();
                }
            }


            if (mySqlCon != null)
            {
                mySqlCon.Close();
            }
            #endregion

            // True only when the create statement affected at least one row and the commit
            // succeeded.
            return rtValue;
        }
        #endregion

        #region 自定义函数

        // 新写个存取方法。

        private string getNewSheetIdByProcedureForLANLERO(string opId, Log debugLog)
        {
            // First asks the stored procedure GP_CreateBillCode for a code over a separate
            // SqlConnection. Any exception on the way switches to the fallback below.
            SqlConnection myConn = null;
            try
            {
                //获取用户类型
                long opRec;
                // If opId is not numeric, TryParse leaves opRec at 0, so the query looks up rec 0.
                long.TryParse(opId, out opRec);
                // The employee's typeId is passed to the procedure as @userid.
                string strTypeId = GetResultStrinFormSQL(string.Format("SELECT typeId from employee  where rec={0}", opRec));
                //获取POSID，暂时用第一行数据
                string strPosId = GetResultStrinFormSQL("SELECT Top 1 PosId from posinfo");
                // The shared connection string carries an OLE DB Provider keyword, which
                // SqlConnection does not accept, so it is removed first.
                myConn = new SqlConnection(Global.getSqlConnString().Replace("Provider=SQLOLEDB;", ""));
                SqlCommand comm = new SqlCommand();
                comm.CommandText = "[GP_CreateBillCode]";
                comm.Connection = myConn;
                comm.CommandType = CommandType.StoredProcedure;
                comm.Parameters.Add("@nBillId", SqlDbType.Int).Value = 0;
                comm.Parameters.Add("@nBillType", SqlDbType.Int).Value = 34;
                comm.Parameters.Add("@machineId", SqlDbType.Int).Value = 0;
                comm.Parameters.Add("@userid", SqlDbType.VarChar, 25).Value = strTypeId;
                comm.Parameters.Add("@PosId", SqlDbType.VarChar, 10).Value = strPosId;
                // The output parameter holds up to 50 characters and is read only after
                // ExecuteNonQuery has finished.
                comm.Parameters.Add("@szBillCode", SqlDbType.VarChar, 50).Direction = ParameterDirection.Output;
                myConn.Open();
                comm.ExecuteNonQuery();
                return comm.Parameters["@szBillCode"].Value.ToString();
            }
            catch (Exception ex)
            {
                // Fallback: works out the next code from existing bills, then writes its numeric
                // tail to MODETYPE.CurNo for HeadDefault 'JH'. Example: JH0000000123 gives
                // '0000000123' + 1, which is 124, as CurNo.
                try
                {
                    IDbConnection mySqlCon = null;
                    IDbCommand mySqlCmd = null;
                    string isHaveMaxSheetId = getNewSheetIdByProcedureForLANLERONew(opId, debugLog);
                    string sqlforCurNo = " UPDATE  dbo.MODETYPE SET  CurNo= RIGHT('" + isHaveMaxSheetId + "',10) +1   WHERE   HeadDefault ='JH'";
                    SqlProcessor.getSqlConForOrderSync(ref mySqlCon, ref mySqlCmd);
                    mySqlCmd.CommandText = sqlforCurNo;
                    try
                    {
                        mySqlCmd.ExecuteNonQuery();
                    }
                    finally
                    {
                        // The pooled connection is closed even if the update fails.
                        mySqlCon.Close();
                    }
                    // Returns the computed code, not the CurNo value.
                    return isHaveMaxSheetId;
                }
                catch (Exception ex1)
                {
                    debugLog.displayLog(ex1.Message, "");
                    // Only the fallback's failure is reported. The stored procedure's exception is
                    // not logged.
                    throw new Exception(ex1.Message, ex1);
                }
            }
            finally
            {
                // Closes the separate connection on every path, including after the fallback has
                // run.
                if (myConn != null)
                {
                    myConn.Close();
                }
            }
        
        
        }

        //<summary>
        // 根据现有进货单号取最大单号
        //</summary>
        public string getNewSheetIdByProcedureForLANLERONew(string opId, Log debugLog)
        {
            // Gives the next JH code, one higher than the highest existing one.
            try
            {
                // Counts only bill type 34 codes starting with JH whose remainder is numeric and
                // below 10000000. It takes the part after "JH", adds one, and returns the maximum.
                // Example: JH0000000122 gives 123.
                string getMaxNoSql = @"SELECT MAX(CONVERT(INT,SUBSTRING(BillCode,3,LEN(BillCode)-2)+1))  from   BillIndex  where   billtype = 34  AND BillCode LIKE 'JH%' and  ISNUMERIC(replace(BillCode,'JH',''))=1  and    convert(bigint,replace(BillCode,'JH',''))<10000000";
                string maxSheetNo = GetResultStrinFormSQL(getMaxNoSql);
                debugLog.displayLog(maxSheetNo, "");
                if (!String.IsNullOrEmpty(maxSheetNo))
                {
                    // Pads to 12 characters in total. Example: "123" needs 12 - 3 - 2 = 7 zeros,
                    // giving JH0000000123. A longer number gives a negative count, and then no
                    // zeros are added.
                    int length = 12 - maxSheetNo.Length - 2;
                    string new_CurNo = "JH";
                    for (int i = 0; i < length; i++)
                    {
                        new_CurNo += "0";
                    }
                    new_CurNo += maxSheetNo;
                    debugLog.displayLog(new_CurNo, "");
                    return new_CurNo;
                }

                else
                {
                    // When the query returns nothing, numbering starts at 1.
                    return "JH0000000001";
                }
            }

            catch (Exception ex)
            {
                debugLog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }

        }



        //查询药品分类信息,由小类获取FenLeiId
        protected string GetTypeId(string LB)
        {
            // Builds SQL that returns LB followed by the next five-digit suffix among ptype rows
            // whose ParId is LB. The CASE chain left-pads the incremented maximum to five digits.
            return string.Format(@"SELECT '{0}'+ CASE WHEN COUNT(*)=0 THEN '00001' ELSE CASE when  LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=5 THEN '' when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=4 THEN '0' when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=3 THEN '00'when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=2 THEN '000'when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=1 THEN '0000' END + CONVERT(VARCHAR,MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1) END   FROM  dbo.ptype WHERE ParId = '{0}'", (LB ?? "").Replace("'", "''"));
        }

        //查询药品分类信息,由小类获取rowinde
        protected string GetRowIndex(string LB)
        {
            // Same padding as GetTypeId, but applied to the highest RowIndex under LB and without
            // the LB prefix.
            return string.Format(@"SELECT  CASE WHEN COUNT(*)=0 THEN '00000' ELSE CASE when LEN(MAX(RowIndex)+1)=5 THEN '' when LEN(MAX(RowIndex)+1)=4 THEN '0' when LEN(MAX(RowIndex)+1)=3 THEN '00'when LEN(MAX(RowIndex)+1)=2 THEN '000'when LEN(MAX(RowIndex)+1)=1 THEN '0000' END + CONVERT(VARCHAR,MAX(RowIndex)+1) END    FROM  dbo.ptype WHERE ParId = '{0}'", (LB ?? "").Replace("'", "''"));
        }

        /// <summary>
        /// Adds a string parameter to the command and sends a null value as DBNull.
        /// </summary>
        private static void AddStringParameter(IDbCommand cmd, string name, string value)
        {
            IDbDataParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            p.DbType = DbType.String;
            p.Value = (object)value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        // 取Rec
        protected string GetRecId()
        {
            // Returns SQL for the next ptype Rec.
            return "SELECT  ISNULL(MAX(Rec)+1,0)  FROM dbo.ptype";
        }

        // 查询条码是否已存在
        protected string CheckSameDrugCode(string barcode, string pack)
        {
            // Builds SQL that finds the usercode of ptype rows matching both barcode and Standard,
            // with single quotes in both values doubled.
            return string.Format("SELECT usercode  FROM dbo.ptype WHERE  BarCode = '{0}'  AND Standard = '{1}'", (barcode ?? "").Replace("'", "''"), (pack ?? "").Replace("'", "''"));
        }
        //********************** 前端函数END ***********************
        #endregion

        #endregion
    }
}
