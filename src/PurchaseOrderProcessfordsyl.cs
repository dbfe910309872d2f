/*
 * Store-specific purchase-order hooks layered on PurchaseOrderProcessBase. Before a receiving
 * transaction, two receipt numbers are built by one dated SQL query against rukuguaqi and stored
 * in the order JSON. proOrderInsertForPchTrans then fills four configurable SQL templates from
 * that JSON and runs them on the caller's command: header insert, then an insert and an update for
 * each detail, then the header update. getOfficialDbName searches the local SQL Server for the
 * business database that holds a jf_jilu table. proCreatDrugInfo fills in a drug code and runs the
 * configured creation statement inside its own transaction.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Everything not overridden here is inherited unchanged from PurchaseOrderProcessBase.
    /// </summary>
    class PurchaseOrderProcessfordsyl : PurchaseOrderProcessBase
    {
        private int bshid;
        private string machineNum = "101";

        /// <summary>
        /// Running text of every receipt number this instance has fetched. It is only ever appended
        /// to, so the empty-number error message also lists numbers from earlier orders handled by
        /// the same instance.
        /// </summary>
        private string strForSerialOrder = "";

        /// <summary>
        /// Writes RKDSheetId and RKDId into the order before the receiving SQL runs. Both come from
        /// getNewIdByProcedureForDalleLor on the same command, and this method writes nothing in
        /// between, so both are computed from the same rukuguaqi state unless another session
        /// changes it.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // pchTransSheetId is inherited state. It is overwritten again below, so after this
                // method it holds the value that went into RKDId.
                pchTransSheetId = getNewIdByProcedureForDalleLor(sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + pchTransSheetId, "");
                strForSerialOrder += "  取到的收货单号：" + pchTransSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            // An empty number counts as failure. The thrown message carries every number collected
            // so far to help trace the sequence.
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            jOrder["RKDSheetId"] = pchTransSheetId;
            // The second call has no emptiness check of its own. Any failure arrives already
            // wrapped by getNewIdByProcedureForDalleLor.
            pchTransSheetId = getNewIdByProcedureForDalleLor(sqlCmd, debugLog);
            jOrder["RKDId"] = pchTransSheetId;
        }
        /// <summary>
        /// 收货管理插入和更新采购部分DB
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="isRejectedCheck"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            // Any template left empty in configuration skips its step. Run order is fixed: header
            // insert, then for each detail its insert followed by its update, then the header
            // update last, after every detail row has been written.
            string SqlStrForInsertPchTransOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string SqlStrForInsertPchTransDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string SqlStrForUpdatePchTransOrder = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string SqlStrForUpdatePchTransDetail = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;

            // Working copies of the templates. Each is reset to the raw template right after use,
            // so the next detail line is filled from placeholders rather than from the previous
            // line's already substituted SQL.
            string SqlStrprogress1 = SqlStrForInsertPchTransOrder;
            string SqlStrprogress2 = SqlStrForInsertPchTransDetail;
            string SqlStrprogress3 = SqlStrForUpdatePchTransOrder;
            string SqlStrprogress4 = SqlStrForUpdatePchTransDetail;
            // orderId must be present and convertible to int, otherwise the cast throws before any
            // SQL runs. It is only used in log text.
            int orderIdForTmp = (int)jOrder["orderId"];
            // Ends up holding the affected-row count of the last insert executed, whether header
            // or detail; updates never change it. Example: header insert returns 1 and three
            // detail inserts return 1 each, so 1 is returned; with no insert templates configured
            // the result is 0.
            int result = 0;
            if (!String.IsNullOrEmpty(SqlStrForInsertPchTransOrder))
            {
                // A null detail argument marks header-level filling. The last argument only labels
                // the substitution.
                SqlStrprogress1 = JsonProcess.replaceStr(SqlStrprogress1, jOrder, null, "收货管理 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(SqlStrprogress1, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderIdForTmp, "");
                    // This method never touches a transaction; it only uses the caller's command.
                    // Rolling back after this exception is left to whoever owns sqlCmd. The
                    // message includes the fully substituted SQL.
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + SqlStrprogress1);
                }
                SqlStrprogress1 = SqlStrForInsertPchTransOrder;
            }
            // details must exist and hold objects. drugCode is read from each one even when both
            // detail templates are empty, so a detail without drugCode fails here.
            foreach (JObject tempData in jOrder["details"])
            {
                string drugCode = tempData["drugCode"].ToString();
                if (!String.IsNullOrEmpty(SqlStrForInsertPchTransDetail))
                {
                    SqlStrprogress2 = JsonProcess.replaceStr(SqlStrprogress2, jOrder, tempData, "收货管理 明细插入");
                    try
                    {
                        result = SqlProcessor.ExecuteCommd(SqlStrprogress2, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderIdForTmp + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + SqlStrprogress2);
                    }
                    SqlStrprogress2 = SqlStrForInsertPchTransDetail;
                }

                // Runs after this detail's own insert, so the statement sees that row already
                // written in the same command's context.
                if (!String.IsNullOrEmpty(SqlStrForUpdatePchTransDetail))
                {
                    SqlStrprogress4 = JsonProcess.replaceStr(SqlStrprogress4, jOrder, tempData, "收货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(SqlStrprogress4, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderIdForTmp + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + SqlStrprogress4);
                    }
                    SqlStrprogress4 = SqlStrForUpdatePchTransDetail;
                }
            }

            // Runs once, after all detail rows have been inserted and updated.
            if (!String.IsNullOrEmpty(SqlStrForUpdatePchTransOrder))
            {
                SqlStrprogress3 = JsonProcess.replaceStr(SqlStrprogress3, jOrder, null, "收货管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(SqlStrprogress3, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderIdForTmp, "");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + SqlStrprogress3);
                }
                SqlStrprogress3 = SqlStrForUpdatePchTransOrder;
            }

            return result;
        }

        /// <summary>
        /// 获取正式业务数据库名称
        /// </summary>
        /// <returns></returns>
        public override string getOfficialDbName()
        {
            // Connects to the local default instance's master database with
            // Trusted_Connection=Yes, i.e. Windows integrated authentication.
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string selectDB = "";
            // A newly created SqlConnection starts Closed, so execution always enters this branch.
            if (conn.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    conn.Open();
                    ArrayList dbNameList = new ArrayList();
                    ArrayList selectDBList = new ArrayList();
                    ArrayList orderTimeList = new ArrayList();
                    DataTable ds = new DataTable();
                    // Lists every database on the server. Each one is then probed individually on
                    // the same open connection.
                    SqlDataAdapter myda = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (myda)
                    {
                        myda.Fill(ds);
                    }
                    foreach (DataRow dr in ds.Rows)
                    {
                        dbNameList.Add(dr["name"]);
                    }
                    //获取当前服务器上的所有数据（去除掉相关系统数据库）
                    foreach (string dbName in dbNameList)
                    {
                        // System and sample databases are never candidates.
                        if (dbName == "master" || dbName == "model" || dbName == "msdb" || dbName == "Northwind" || dbName == "pubs" || dbName == "tempdb")
                        {
                            continue;
                        }
                        // A candidate is any database with a user table named exactly jf_jilu; the
                        // count is 1 when the table exists.
                        string sqlStr = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='jf_jilu'", dbName);
                        DataTable ds1 = new DataTable();
                        SqlDataAdapter myda1 = new SqlDataAdapter(sqlStr, conn);
                        lock (myda)
                        {
                            myda1.Fill(ds1);
                        }
                        foreach (DataRow dr in ds1.Rows)
                        {
                            if (dr[0].ToString().Equals("1"))
                            {
                                selectDBList.Add(dbName);
                            }
                        }

                    }
                    // With exactly one candidate it is returned directly. With none,
                    // selectDBList[0] throws, the catch logs it and "" is returned.
                    if (selectDBList.Count > 1)
                    {
                        foreach (string dbName in selectDBList)
                        {
                            // Among several candidates, those with jf_jilu rows whose jilutime
                            // falls on the current server date are gathered first.
                            string sqlStr = string.Format("select COUNT(*) from [{0}]..jf_jilu  where datediff(day,jilutime,getdate())=0", dbName);
                            DataTable ds2 = new DataTable();
                            SqlDataAdapter myda1 = new SqlDataAdapter(sqlStr, conn);
                            lock (myda)
                            {
                                myda1.Fill(ds2);
                            }
                            foreach (DataRow dr in ds2.Rows)
                            {
                                if (int.Parse(dr[0] == null ? "0" : dr[0].ToString()) > 0)
                                {
                                    orderTimeList.Add(dbName);
                                }
                            }
                        }
                        // Exactly one database active today wins. With zero or several, selection
                        // falls through to name filtering and then row counts.
                        if (orderTimeList.Count == 1)
                        {
                            selectDB = orderTimeList[0].ToString();
                        }
                        else//排除lx数据库名称库(测试库的存在)
                        {
                            // RemoveAt shifts the following items left, so i is stepped back to
                            // recheck the same index. Example: [a_lx, b_lx, c]: a_lx is removed at
                            // 0, b_lx moves to 0 and is removed, c remains.
                            for (int i = 0; i < selectDBList.Count; i++)
                            {
                                if (selectDBList[i].ToString().Contains("lx"))
                                {
                                    selectDBList.RemoveAt(i);
                                    i--;
                                }
                            }
                            // If every candidate contained "lx", the list is empty, the loop below
                            // runs zero times and selectDBList[0] throws, giving "".
                            if (selectDBList.Count == 1)
                            {
                                selectDB = selectDBList[0].ToString();
                            }
                            else
                            {
                                // Picks the database with the most jf_jilu rows. Strict > keeps
                                // the earliest on ties, and if every count is 0 dbnnumber stays 0.
                                // Example: counts [5, 12, 12] select index 1.
                                int count = 0;
                                int dbnnumber = 0;
                                for (int j = 0; j < selectDBList.Count; j++)
                                {
                                    string dbName = selectDBList[j].ToString();
                                    string sqlStr = string.Format("select COUNT(*) from [{0}]..jf_jilu", dbName);
                                    DataTable ds3 = new DataTable();
                                    SqlDataAdapter myda1 = new SqlDataAdapter(sqlStr, conn);
                                    lock (myda)
                                    {
                                        myda1.Fill(ds3);
                                    }
                                    int num = int.Parse(ds3.Rows[0][0] == null ? "0" : ds3.Rows[0][0].ToString());
                                    if (num > count)
                                    {
                                        count = num;
                                        dbnnumber = j;
                                    }
                                }
                                selectDB = selectDBList[dbnnumber].ToString();
                            }

                        }
                    }
                    else
                    {
                        selectDB = selectDBList[0].ToString();
                    }

                    return selectDB;
                }
                catch (Exception ex)
                {
                    // Every failure, including finding no candidate, is logged upstream and
                    // reported as "". Callers must treat "" as "not found".
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    // Runs on both the return and the error path, so the connection is always
                    // closed.
                    conn.Close();
                }
            }
            return "";
        }

        /// <summary>
        /// Overrides the base hook for drug-code SQL; here it returns the configured
        /// SqlStrForUpdatePchShtDetail string.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }


        /// <summary>
        /// requstObj["data"] must be a JObject. jObj is a reference into it, so the caller sees
        /// every key added here.
        /// </summary>
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool result = false;
            JObject jObj = (JObject)requstObj["data"];
            string strDrugInfoProcess = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;

            // Both keys are set to empty text so they exist on the object before the creation
            // template is filled from it.
            jObj["goInnerOrderId"] = "";
            jObj["goOrderId"] = "";

            if (jObj["sorts"] != null)
            {
                int intSortCount = 0;
                // Flattens each sort entry into sortId_<sortListId> and sortName_<sortListId>.
                // Example: {sortListId:2, sortId:"07", sortName:"X"} gives sortId_2="07" and
                // sortName_2="X". A repeated sortListId overwrites earlier values. Entries are
                // read by index, which matches sortInfo.
                foreach (JObject sortInfo in jObj["sorts"])
                {
                    jObj["sortId_" + jObj["sorts"][intSortCount]["sortListId"]] = jObj["sorts"][intSortCount]["sortId"].ToString();
                    jObj["sortName_" + jObj["sorts"][intSortCount]["sortListId"]] = jObj["sorts"][intSortCount]["sortName"].ToString();
                    intSortCount++;
                }
            }

            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            // Uses its own connection, separate from any caller's. Every exit path below closes
            // it.
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);

            try
            {
                // The code is always generated but only used when the incoming drugCode is empty.
                // drugCode must be present, or ToString throws.
                string sqlStrForCreateDrugInfo = GetNewDrugCode(debugLog);

                if (jObj["drugCode"].ToString().Equals(""))
                {
                    jObj["drugCode"] = sqlStrForCreateDrugInfo;
                }
            }
            catch
            {
                // No transaction exists yet, so closing the connection is the only cleanup before
                // rethrowing.
                sqlConn.Close();
                throw;
            }

            // The transaction covers only the creation statement; the code generation above ran
            // before it.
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
                // Zero affected rows returns false but still commits. Only an exception leads to a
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

                // A failing rollback is logged and swallowed so the original error is still the
                // one thrown below.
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
        /// Describe:通过SQL查询取单号
        /// create time:2016-12-30 10:11:44
        /// </summary>
        /// <param name="dbc"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public string getNewIdByProcedureForDalleLor(IDbCommand dbc,Log debugLog)
        {
            // Builds 'a-RK' + today's date as yyyyMMdd + '-' + a sequence. The sequence is the
            // largest numeric suffix after the last '-' among today's rukudanhao1 values, plus 1;
            // characters 5–12 hold the date because the prefix is four characters. With no row for
            // today the sequence starts at 2. Example: today's suffixes 7 and 12 give 13, since
            // the comparison is numeric, not textual.
            string newSheetId;
            try
            {
                string strSerialOrderget = "select 'a-RK'+ CONVERT(VARCHAR,GETDATE(),112) +'-'+case when isnull((select max(rukudanhao1) from  rukuguaqi where  SUBSTRING(rukudanhao1,5,8) = RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 8)),'') = '' then '2' else convert(varchar, (select max(convert(int, right(rukudanhao1, charindex('-', reverse(rukudanhao1)) - 1))) + 1 from rukuguaqi where SUBSTRING(rukudanhao1, 5, 8) = CONVERT(VARCHAR, GETDATE(), 112))) end";

                string strSerialOrder = GetResultStrinFormSQL(strSerialOrderget, dbc);

                debugLog.displayLog(strSerialOrder, "");
                newSheetId = strSerialOrder;

            }
            catch (Exception ex)
            {
                // Rewrapped with the same message and the original kept as the inner exception.
                debugLog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
            return newSheetId;
        }
    }
}
