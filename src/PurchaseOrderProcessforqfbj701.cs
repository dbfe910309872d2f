/*
 * Writes purchase receipt sheets and creates drug master records in a SQL Server store database,
 * driven mostly by SQL templates from SysConfigRequest.Instance. For orders, only the
 * purchase-sheet path is enabled: IsEnterPchSht checks that the insert templates exist,
 * BeforePchSht gets a new sheet number and stores it in jOrder["shtSheetId"], and
 * proOrderInsertForPchSht fills the templates from the order and each detail and runs them on the
 * caller's command. The plan, temp, transfer and rejection paths always return false.
 * proCreatDrugInfo derives category, row index, drug code and Rec values by querying ptype, checks
 * the new code for duplicates, then inserts the drug inside its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;

using StoreManager.PurchaseOrderProcess;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforqfbj701 : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Both the header and detail insert templates must be configured. proOrderInsertForPchSht
        /// always runs the header template and uses the detail template per line, so either one
        /// being empty turns the whole path off. jOrder is not inspected.
        /// </summary>
        public override bool IsEnterPchSht(JObject jOrder, Log debugLog)
        {
            //判断是否需要插入进货单  当sql中有insert语句时返回true
            if (SysConfigRequest.Instance.SqlStrForInsertPchShtOrder.Equals("") || SysConfigRequest.Instance.SqlStrForInsertPchShtDetail.Equals(""))
            {
                return false;

            }
            return true;
        }
        /// <summary>
        /// Must run before proOrderInsertForPchSht. The new number is kept in pchShtSheetId and
        /// also written into jOrder, where later template filling from jOrder can read it. Any
        /// failure to get a number becomes an exception, so the insert step never runs with a
        /// missing sheet id.
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //插入进货单之前的预处理
            try
            {
                // opId must be numeric because the helper parses it as a long. A parse failure
                // there sends the helper to its fallback numbering path rather than out of this
                // method.
                pchShtSheetId = getNewSheetIdByProcedureForQFBJ(jOrder["opId"].ToString(), debugLog);
                debugLog.displayLog("取到的进货新单号：" + pchShtSheetId, "");
                // fetchedSheetIds is appended to, not replaced, so it keeps every number fetched
                // across calls on this instance.
                fetchedSheetIds = fetchedSheetIds + "  取到的进货新单号：" + pchShtSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取进货新单号出现异常：" + ex.Message, "");
                throw new Exception("取进货新单号出现异常:" + ex.Message);
            }
            // The stored procedure path can yield an empty string, because a DBNull output value
            // gives "" from ToString. That case is rejected here.
            if (pchShtSheetId.Equals(""))
            {
                throw new Exception("取到的进货新单号为空");
            }
            jOrder["shtSheetId"] = pchShtSheetId;
        }

        /// <summary>
        /// Returns the header insert's affected-row count only, for example 1. Later statements
        /// overwrite vResult, but they never change the return value. Each template is read once
        /// into a pristine copy. The working variable is filled with JsonProcess.replaceStr and
        /// restored after every execution, so each detail starts from the unfilled template.
        /// </summary>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string tmpsqlStrForInsertPchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string tmpSqlStrForInsertPchShtDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string tmpSqlStrForInsertPchShtOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;

            string tmpSqlStrForUpdatePchShtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string tmpSqlStrForUpdatePchShtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string tmpSqlStrForUpdatePchShtOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            string sqlStr = tmpsqlStrForInsertPchShtOrder;
            string sqlStrForInsertPchShtDetail = tmpSqlStrForInsertPchShtDetail;
            string sqlStrForInsertPchShtOtherItem = tmpSqlStrForInsertPchShtOtherItem;

            string sqlStrForUpdatePchShtOrder = tmpSqlStrForUpdatePchShtOrder;
            string sqlStrForUpdatePchShtDetail = tmpSqlStrForUpdatePchShtDetail;
            string sqlStrForUpdatePchShtOtherItem = tmpSqlStrForUpdatePchShtOtherItem;

            // The cast throws if orderId is missing or not an integer. The value is only used in
            // log messages.
            int orderId = (int)jOrder["orderId"];


            // The header template is filled from the order alone, with a null detail object.
            sqlStr = JsonProcess.replaceStr(sqlStr, jOrder, null, "进货管理 汇总插入");
            debugLog.displayLog(sqlStr, "");
            sqlCmd.CommandText = sqlStr;
            int vResult = 0;
            int reVal = 0;
            try
            {
                // reVal is captured here, before vResult is reused by the detail and update
                // statements.
                vResult = sqlCmd.ExecuteNonQuery();
                reVal = vResult;
            }
            catch (Exception e)
            {
                debugLog.displayLog("插入进货汇总表时出现异常", "");
                debugLog.displayLog("异常订单号为：" + orderId, "");
                throw e;
            }

            // Details are processed only when the header insert affected at least one row. The
            // header update further down runs either way.
            if (vResult > 0)      //当insert进货单成功，继续详情的处理
            {
                foreach (JObject j in jOrder["details"])
                {
                    string drugCode = j["drugCode"].ToString();
                    // The drug-code lookup runs only when its template is configured. An empty
                    // result records the trimmed code in errDrugCodeList and throws. That stops
                    // the loop, so later details are not written, while statements already
                    // executed for earlier details have been run on sqlCmd.
                    if (!SysConfigRequest.Instance.SqlStrForDrugInfoCode.Equals(""))
                    {
                        string tmpsql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                        tmpsql = JsonProcess.replaceStr(tmpsql, jOrder, j, "查询是否存在此药品编码");
                        debugLog.displayLog(tmpsql, "");


                        // The lookup goes through the caller's sqlCmd, so it runs on the same
                        // connection as the inserts. It overwrites CommandText, which the next
                        // statement sets again.
                        string tmpstr = GetResultStrinFormSQL(tmpsql, sqlCmd);
                        if (String.IsNullOrEmpty(tmpstr))
                        {
                            Dictionary<string, object> errorDic = new Dictionary<string, object>();
                            errorDic["drugCode"] = j["drugCode"].ToString().Trim();
                            errDrugCodeList.Add(j["drugCode"].ToString().Trim());

                            throw new Exception(drugCode + "药品编码不存在,请勿输入条形码");
                        }
                    }




                    // Per detail, up to four statements run in a fixed order: detail insert,
                    // other-item insert, detail update, other-item update. Each one is skipped
                    // when its template is empty, and any failure is logged with order id and drug
                    // code, then rethrown.
                    if (!tmpSqlStrForInsertPchShtDetail.Equals(""))
                    {
                        sqlStrForInsertPchShtDetail = JsonProcess.replaceStr(sqlStrForInsertPchShtDetail, jOrder, j, "进货管理 明细插入");
                        debugLog.displayLog(sqlStrForInsertPchShtDetail, "");
                        sqlCmd.CommandText = sqlStrForInsertPchShtDetail;

                        try
                        {
                            vResult = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("插入进货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw e;
                        }


                        // The filled SQL replaced the template text in the working variable, so it
                        // is reset here. Without this, the next detail would get the previous
                        // detail's already-substituted statement.
                        sqlStrForInsertPchShtDetail = tmpSqlStrForInsertPchShtDetail;
                    }
                    if (!tmpSqlStrForInsertPchShtOtherItem.Equals(""))
                    {
                        sqlStrForInsertPchShtOtherItem = JsonProcess.replaceStr(sqlStrForInsertPchShtOtherItem, jOrder, j, "进货管理 其它明细插入");
                        debugLog.displayLog(sqlStrForInsertPchShtOtherItem, "");
                        sqlCmd.CommandText = sqlStrForInsertPchShtOtherItem;

                        try
                        {
                            vResult = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("插入进货其它明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw e;
                        }


                        sqlStrForInsertPchShtOtherItem = tmpSqlStrForInsertPchShtOtherItem;
                    }
                    if (!tmpSqlStrForUpdatePchShtDetail.Equals(""))
                    {
                        sqlStrForUpdatePchShtDetail = JsonProcess.replaceStr(sqlStrForUpdatePchShtDetail, jOrder, j, "进货管理 明细更新");
                        debugLog.displayLog(sqlStrForUpdatePchShtDetail, "");
                        sqlCmd.CommandText = sqlStrForUpdatePchShtDetail;

                        try
                        {
                            vResult = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("更新进货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw e;
                        }

                        sqlStrForUpdatePchShtDetail = tmpSqlStrForUpdatePchShtDetail;
                    }
                    if (!tmpSqlStrForUpdatePchShtOtherItem.Equals(""))
                    {
                        sqlStrForUpdatePchShtOtherItem = JsonProcess.replaceStr(sqlStrForUpdatePchShtOtherItem, jOrder, j, "进货管理 其它明细更新");
                        debugLog.displayLog(sqlStrForUpdatePchShtOtherItem, "");
                        sqlCmd.CommandText = sqlStrForUpdatePchShtOtherItem;

                        try
                        {
                            vResult = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("更新进货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw e;
                        }

                        sqlStrForUpdatePchShtOtherItem = tmpSqlStrForUpdatePchShtOtherItem;
                    }
                }
            }


            // The header update runs once, after all details, and is filled from the order with no
            // detail object.
            if (!tmpSqlStrForUpdatePchShtOrder.Equals(""))
            {
                sqlStrForUpdatePchShtOrder = JsonProcess.replaceStr(sqlStrForUpdatePchShtOrder, jOrder, null, "进货管理 汇总更新");
                debugLog.displayLog(sqlStrForUpdatePchShtOrder, "");
                sqlCmd.CommandText = sqlStrForUpdatePchShtOrder;
                try
                {
                    vResult = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw e;
                }


                sqlStrForUpdatePchShtOrder = tmpSqlStrForUpdatePchShtOrder;
            }


            sqlStr = tmpsqlStrForInsertPchShtOrder;

            return reVal;//返回的汇总表插入成功行数应为1
        }




        /// <summary>
        /// isPlanCheck and jOrder are ignored, so replenishment plans are never written for this
        /// store type.
        /// </summary>
        public override bool IsEnterPchPlan(JObject jOrder, bool isPlanCheck, Log debugLog)
        {
            //不插入补货计划单

            return false;
        }

        /// <summary>
        /// Always false whatever isOrdTmpCheck says, so the order temp step is never entered for
        /// this store type.
        /// </summary>
        public override bool IsEnterOrdTmp(JObject jOrder, bool isOrdTmpCheck, Log debugLog)
        {
            return false;
        }


        /// <summary>
        /// Always false whatever isTransCheck says, so transfer records are never written for this
        /// store type.
        /// </summary>
        public override bool IsEnterPchTrans(JObject jOrder, bool isTransCheck, Log debugLog)
        {
            return false;
        }

        /// <summary>
        /// Both check flags and the order are ignored.
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            //不插入 拒单表
            return false;
        }



        /// <summary>
        /// Returns a new object on each call, naming the table RetailBillIndex and its time column
        /// BillDate under the UsingTableName and TimeColumnName keys.
        /// </summary>
        protected override JObject getUsingTable()
        {
            JObject tmpObj = new JObject { };
            tmpObj["UsingTableName"] = "RetailBillIndex";
            tmpObj["TimeColumnName"] = "BillDate";
            return tmpObj;
        }


        /// <summary>
        /// Performs no validation and leaves requstObj untouched, so every drug passes this check.
        /// </summary>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {

            return true;
        }


        /// <summary>
        /// With no configured template, the default query takes every ptype UserCode of the form ys
        /// plus a number and picks the largest number numerically. It then returns ys followed by
        /// that number plus one, or ys1 when none exist. Example: ys7 and ys12 give ys13, because
        /// the comparison is numeric rather than textual. A configured template is filled from jo
        /// with no detail object.
        /// </summary>
        protected string GetSqlforNewDrugCode(JObject jo)
        {
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                return "SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(UserCode, 'ys','')))+1)  ELSE 'ys1' end   FROM  ptype WHERE  UserCode LIKE 'ys%' AND  ISNUMERIC(REPLACE(UserCode,'ys','')) = 1";
            }

            return JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForNewDrugCode, jo, null, "药品编码新建");

        }
        /// <summary>
        /// Always succeeds and changes nothing in requstObj.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {

            return true;
        }


        /// <summary>
        /// requstObj["data"] must be a JObject. It is enriched in place with every derived field
        /// before being used to fill the create template. All lookups run on a connection from
        /// SqlProcessor.getSqlConForOrderSync before any transaction exists; only the final insert
        /// is transactional. The method returns true only when that insert affects rows and
        /// commits. It returns false after a rollback when no rows are affected, and any failure is
        /// rethrown.
        /// </summary>
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool reVal = false;
            JObject argObj = (JObject)requstObj["data"];
            string sqlStr = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;

            // Both keys are set to empty strings before the create template is filled from argObj.
            argObj["goInnerOrderId"] = "";
            argObj["goOrderId"] = "";



            #region



            IDbConnection sqlCon_insertDrugInfo = null;
            IDbCommand sqlCmd_insertDrugInfo = null;

            SqlProcessor.getSqlConForOrderSync(ref sqlCon_insertDrugInfo, ref sqlCmd_insertDrugInfo);
            try
            {
                // A missing sorts array gives an empty loop. sortListId 1 sets LB from sortId and
                // looks up the type id and row index under it. 2 sets JX from sortName, 3 sets GSP
                // from sortId, and 4 sets yxq from sortName. A later entry with the same list id
                // overwrites an earlier one.
                foreach (JObject j in (JArray)argObj["sorts"] ?? new JArray())
                {
                    if (Convert.ToString(j["sortListId"]).Trim() == "1")
                    {
                        argObj["LB"] = j["sortId"].ToString();
                        string typeid = GetResultStrinFormSQL(this.GetTypeId(argObj["LB"].ToString()), sqlCmd_insertDrugInfo);
                        argObj["FenLeiId"] = typeid;
                        argObj["LBId"] = typeid;
                        argObj["rowindex"] = GetResultStrinFormSQL(this.GetRowIndex(argObj["LB"].ToString()), sqlCmd_insertDrugInfo);


                    }
                    else if (Convert.ToString(j["sortListId"]).Trim() == "2")
                    {
                        argObj["JX"] = j["sortName"].ToString();
                    }
                    else if (Convert.ToString(j["sortListId"]).Trim() == "3")
                    {
                        argObj["GSP"] = j["sortId"].ToString();
                    }
                    else if (Convert.ToString(j["sortListId"]).Trim() == "4")
                    {
                        argObj["yxq"] = j["sortName"].ToString();
                    }

                }



                #region 填充可能存在的全部药品分类情况

                // Every sort entry must have sortListId, sortId and sortName, or an exception
                // names the index. Each entry is also copied under keys suffixed with its list id.
                // Example: sortListId 2 with sortName X adds sortName_2 = X, so templates can
                // reach any category kind.
                if (argObj["sorts"] != null && argObj["sorts"] is JArray)
                {
                    JArray argArray = argObj["sorts"] as JArray;
                    for (int i1 = 0, count1 = (argArray as JArray).Count; i1 < count1; i1++)
                    {
                        if (argArray[i1] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}]为空", i1));

                        }
                        if (argArray[i1]["sortListId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortListId]为空", i1));
                        }
                        if (argArray[i1]["sortId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortId]为空", i1));
                        }
                        if (argArray[i1]["sortName"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortName]为空", i1));
                        }


                        argObj["sortId_" + argObj["sorts"][i1]["sortListId"]] = argObj["sorts"][i1]["sortId"].ToString();
                        argObj["sortName_" + argObj["sorts"][i1]["sortListId"]] = argObj["sorts"][i1]["sortName"].ToString();
                    }
                }
                #endregion
                #region 补全字段违空

                // Without a list-1 sort, the category defaults to 00000, and the type id and row
                // index are computed under that parent.
                if (argObj["LB"] == null)//填补LB-分类字段
                {
                    argObj["LB"] = "00000";
                    string typeid = GetResultStrinFormSQL(this.GetTypeId(argObj["LB"].ToString()), sqlCmd_insertDrugInfo);
                    argObj["FenLeiId"] = typeid;
                    argObj["LBId"] = typeid;

                    argObj["rowindex"] = GetResultStrinFormSQL(this.GetRowIndex(argObj["LB"].ToString()), sqlCmd_insertDrugInfo);

                }




                #endregion



                #endregion


                #region 使用药品习惯的最大编号并+1的sql语句插入

                // Runs after the sort fields are set, because a configured code template is filled
                // from argObj. The code is the current maximum plus one, read before the insert
                // transaction starts.
                string sqlGetNewDrugCode = GetSqlforNewDrugCode(argObj);


                string drugCode = this.GetResultStrinFormSQL(sqlGetNewDrugCode, sqlCmd_insertDrugInfo);

                argObj["drugCode"] = drugCode;

                debugLog.displayLog(drugCode, "");

                #region 制取下一个rec

                // Rec is the largest ptype Rec plus one. When the table is empty, MAX is NULL and
                // ISNULL yields 0. Example: a largest Rec of 41 gives 42.
                argObj["Rec"] = this.GetResultStrinFormSQL(this.GetRecId(), sqlCmd_insertDrugInfo);

                #endregion
                #endregion




                #region 药品首营查重


                // Checks the generated code against the configured lookup, using the overload
                // without the command opened here. Any non-empty result counts as a duplicate. Its
                // exception is caught by the catch below, which logs, uploads and rethrows with a
                // prefixed message. The outer catch then closes the connection.
                try
                {
                    string tmpsql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                    tmpsql = JsonProcess.replaceStr(tmpsql, argObj, null, "药品编码查询");

                    debugLog.displayLog("药品首营查重sql语句" + tmpsql, "");

                    if (!String.IsNullOrEmpty(this.GetResultStrinFormSQL(tmpsql)))
                    {
                        debugLog.displayLog("查询药品编码是否存在 返回信息是：" + argObj["drugCode"].ToString() + "编码已存在", "[异常]");
                        SqlProcessor.uploadStoreErrorLog("创建药品首营资料失败 返回系统已存在drugCode： " + argObj["drugCode"].ToString(), "proCreatDrugInfo");
                        throw new Exception("查询药品编码是否存在");
                    }
                    else
                    {
                        debugLog.displayLog("药品首营查重通过,没有该重复编码", "[成功]");
                        //继续创建
                    }
                }
                catch (Exception e)
                {
                    debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + e.Message, "[异常]");
                    SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + e.Message, "proCreatDrugInfo");
                    throw new Exception("查询药品编码出现异常：" + e.Message);
                }


                #endregion
            }
            catch
            {
                // Closes the connection when preparation fails, since the finally further down
                // covers only the transaction phase.
                sqlCon_insertDrugInfo.Close();
                throw;
            }
            // The transaction wraps only the insert, so all values derived above were read outside
            // it.
            IDbTransaction sqlTran = sqlCon_insertDrugInfo.BeginTransaction();
            sqlCmd_insertDrugInfo.Transaction = sqlTran;
            try
            {
                // factory is required: a missing key makes ToString throw, which leads to the
                // rollback path.
                string factory = argObj["factory"].ToString().Trim();

                #region run
                // CS is set to an empty string before the template is filled, so the origin is
                // always empty.
                argObj["CS"] = "";//产地默认为空字符
                debugLog.displayLog(argObj.ToString(), "");

                sqlStr = JsonProcess.replaceStr(sqlStr, argObj, null, "药品首营资料创建");
                debugLog.displayLog(sqlStr, "");
                sqlCmd_insertDrugInfo.CommandText = sqlStr;



                int vResult = 0;
                try
                {
                    vResult = sqlCmd_insertDrugInfo.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + argObj.ToString(), "");
                    throw e;
                }

                // A zero row count is not an exception. It rolls back and returns false.
                if (vResult <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + argObj.ToString(), "");
                    reVal = false;
                    sqlTran.Rollback();
                }
                else
                {
                    reVal = true;
                    sqlTran.Commit();
                }
                #endregion
            }
            catch (Exception e)
            {
                Console.WriteLine("Commit Exception Type: {0}", e.GetType());
                Console.WriteLine("  Message: {0}", e.Message);
                debugLog.displayLog(e.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + e.Message, "proCreatDrugInfo");
                // A rollback failure is logged and uploaded but swallowed, so the exception
                // rethrown below carries the original error's message.
                try
                {
                    sqlTran.Rollback();
                }
                catch (Exception e2)
                {
                    Console.WriteLine("Rollback Exception Type: {0}", e2.GetType());
                    Console.WriteLine("  Message: {0}", e2.Message);
                    debugLog.displayLog(e2.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + e2.Message, "proCreatDrugInfo");
                }

                reVal = false;
                throw new Exception(e.Message);
            }
            finally
            {
                if (sqlCon_insertDrugInfo != null)
                {
                    sqlCon_insertDrugInfo.Close();
                }
            }





            if (sqlCon_insertDrugInfo != null)
            {
                sqlCon_insertDrugInfo.Close();
            }

            return reVal;
        }

        #region 进货单insert
        /// <summary>
        /// 取新单号调存储过程
        /// </summary>
        /// <param name="opId">操作员编号</param>
        /// <returns>返回新生成的单据号或空(为空需外层判断)</returns>

        private string getNewSheetIdByProcedureForQFBJ(string opId, Log debugLog)
        {
            // The operator's typeId comes from employee by rec equal to opId, and PosId from the
            // first posinfo row. Both are passed to GP_CreateBillCode, whose output @szBillCode is
            // the new number. The provider keyword is removed because SqlConnection does not
            // accept the OLE DB Provider setting. Any failure, including a non-numeric opId,
            // switches to the fallback below.
            string sqlStr = "[GP_CreateBillCode]";
            System.Data.SqlClient.SqlConnection sqlCon = null;
            try
            {
                string typeId = GetResultStrinFormSQL(string.Format("SELECT typeId from employee  where rec={0}", long.Parse(opId)));
                string posId = GetResultStrinFormSQL("SELECT Top 1 PosId from posinfo");
                sqlCon = new System.Data.SqlClient.SqlConnection(Global.getSqlConnString().Replace("Provider=SQLOLEDB;", ""));
                System.Data.SqlClient.SqlCommand sqlCmd = new System.Data.SqlClient.SqlCommand();
                sqlCmd.CommandText = sqlStr;
                sqlCmd.Connection = sqlCon;
                sqlCmd.CommandType = CommandType.StoredProcedure;
                sqlCmd.Parameters.Add("@nBillId", SqlDbType.Int).Value = 0;
                sqlCmd.Parameters.Add("@nBillType", SqlDbType.Int).Value = 34;
                sqlCmd.Parameters.Add("@machineId", SqlDbType.Int).Value = 0;
                sqlCmd.Parameters.Add("@userid", SqlDbType.VarChar, 25).Value = typeId;
                sqlCmd.Parameters.Add("@PosId", SqlDbType.VarChar, 10).Value = posId;
                sqlCmd.Parameters.Add("@szBillCode", SqlDbType.VarChar, 50).Direction = System.Data.ParameterDirection.Output;
                sqlCon.Open();
                sqlCmd.ExecuteNonQuery();
                return sqlCmd.Parameters["@szBillCode"].Value.ToString();
            }
            catch (Exception exp)
            {
                // Fallback: computes the next JH code from existing bills, then updates MODETYPE
                // rows with HeadDefault JH so CurNo is the code's last ten characters plus one.
                // Example: JH0000000124 gives CurNo = 0000000124 + 1, which SQL Server converts to
                // 125. If the fallback fails, its own exception is rethrown, and the original one
                // is not included.
                try
                {
                    IDbConnection sqlCon1 = null;
                    IDbCommand sqlCmd1 = null;

                    string unCodeString = getNewSheetIdByProcedureForQFBJNew(opId, debugLog);
                    //更新版本对应单号  取新单号的后10位加1
                    string sqlstr = " UPDATE  dbo.MODETYPE SET  CurNo= RIGHT('" + unCodeString + "',10) +1   WHERE   HeadDefault ='JH'";
                    SqlProcessor.getSqlConForOrderSync(ref sqlCon1, ref sqlCmd1);
                    sqlCmd1.CommandText = sqlstr;
                    try
                    {
                        sqlCmd1.ExecuteNonQuery();
                    }
                    finally
                    {
                        sqlCon1.Close();
                    }


                    return unCodeString;

                }
                catch (Exception exp1)
                {
                    debugLog.displayLog(exp1.Message, "");
                    throw new Exception(exp1.Message, exp1);
                }
            }
            finally
            {
                // sqlCon is null when the failure happened before it was constructed. Otherwise it
                // is closed even after the fallback has returned a code.
                if (sqlCon != null)
                {
                    sqlCon.Close();
                }
            }
        }


        /// <summary>
        /// 存储过程取新单号失败时按已有单据重取
        /// </summary>
        /// <param name="opId">操作员编号</param>
        /// <param name="debugLog">日志</param>
        /// <returns>新单号</returns>
        public string getNewSheetIdByProcedureForQFBJNew(string opId, Log debugLog)
        {
            // Strips the two-character prefix from each JH bill code of bill type 34, adds one,
            // which converts the digits to a number, and takes the maximum. Example: JH0000000123
            // yields 124. The result carries no zero padding.
            string sqlStr = "Select MAX(CONVERT(INT,SUBSTRING(BillCode,3,LEN(BillCode)-2)+1))  from   BillIndex  where   billtype = 34  AND BillCode LIKE 'JH%'";
            try
            {
                string tmpCode = GetResultStrinFormSQL(sqlStr);
                debugLog.displayLog(tmpCode, "");
                if (!String.IsNullOrEmpty(tmpCode))
                {

                    // Pads to twelve characters in total. Example: 124 has length 3, so 12 - 3 - 2
                    // = 7 zeros give JH0000000124. A result longer than ten digits makes the count
                    // negative, so no zeros are added and the code exceeds twelve characters.
                    int ft_length = 12 - tmpCode.Length - 2;//给定12除去单号长度，除去前缀JH的长度，得到需要添加的0的个数
                    string ft = "JH";
                    for (int i = 0; i < ft_length; i++)
                    {
                        ft = ft + "0";
                    }
                    ft = ft + tmpCode;
                    debugLog.displayLog(ft, "");
                    return ft;

                }
                else
                {
                    // An empty result, meaning no JH bills exist, starts numbering at
                    // JH0000000001.
                    return "JH0000000001";
                }
            }
            catch (Exception exp2)
            {
                debugLog.displayLog(exp2.Message, "");
                throw new Exception(exp2.Message, exp2);
            }
        }

        #endregion
        #region 创建药品 生成typeid
        /// <summary>
        /// Builds a query for the next child type id under parent LB. It takes the largest
        /// last-five-character suffix among ptype rows with that ParId, adds one, and left-pads to
        /// five digits after the LB prefix. With no children, the suffix is 00001. Example: LB
        /// 00003 with largest suffix 00017 gives 0000300018.
        /// </summary>
        protected string GetTypeId(string LB)
        {
            return string.Format(@"SELECT '{0}'+ CASE WHEN COUNT(*)=0 THEN '00001' ELSE CASE when  LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=5 THEN '' when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=4 THEN '0' when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=3 THEN '00'when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=2 THEN '000'when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=1 THEN '0000' END + CONVERT(VARCHAR,MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1) END   FROM  dbo.ptype WHERE ParId = '{0}'", EscapeSqlText(LB));
        }

        /// <summary>
        /// Same padding scheme as GetTypeId, applied to the largest RowIndex under parent LB.
        /// Example: 17 gives 00018. With no children, the result is 00000, not 00001.
        /// </summary>
        protected string GetRowIndex(string LB)
        {
            return string.Format(@"SELECT  CASE WHEN COUNT(*)=0 THEN '00000' ELSE CASE when LEN(MAX(RowIndex)+1)=5 THEN '' when LEN(MAX(RowIndex)+1)=4 THEN '0' when LEN(MAX(RowIndex)+1)=3 THEN '00'when LEN(MAX(RowIndex)+1)=2 THEN '000'when LEN(MAX(RowIndex)+1)=1 THEN '0000' END + CONVERT(VARCHAR,MAX(RowIndex)+1) END    FROM  dbo.ptype WHERE ParId = '{0}'", EscapeSqlText(LB));
        }
        #endregion
        /// <summary>
        /// Returns only the query text; proCreatDrugInfo runs it on its own command to get the next
        /// Rec.
        /// </summary>
        protected string GetRecId()
        {
            return @"SELECT  ISNULL(MAX(Rec)+1,0)  FROM dbo.ptype";
        }

        /// <summary>
        /// Builds a query for the usercode of any ptype row with the same barcode and package
        /// standard. Both values go through EscapeSqlText before being placed inside quotes.
        /// </summary>
        protected string CheckSameDrugCode(string barcode, string pack)
        {
            return string.Format(@"SELECT usercode  FROM dbo.ptype WHERE  BarCode = '{0}'  AND Standard = '{1}'", EscapeSqlText(barcode), EscapeSqlText(pack));
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside a T-SQL string literal. Example: O'Neil
        /// becomes O''Neil. Null stays null, which string.Format inserts as empty text.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }




        /// <summary>
        /// 处理插入进货时存在编码不一致
        /// </summary>
        public List<string> errDrugCodeList = new List<string>();
    }
}
