/*
 * Handles the purchase-receipt (JH) stage for another store variant and also finds its live
 * database. BeforePchSht runs the configured other-item insert text as a query for the new number
 * and stores it as jhInnerOrderId and jhOrderId in the order JSON. proOrderInsertForPchSht then
 * fills configured SQL templates from that JSON and runs them in a fixed order on the shared
 * command, so BeforePchSht must come first if those templates read the jh keys. getOfficialDbName
 * works apart from the order flow and picks among local databases holding a pos_mast table, by
 * today's activity and total row count.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using StoreManager.PurchaseOrderProcess;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyyskls : PurchaseOrderProcessBase
    {
        /// <summary>
        /// An empty config entry yields an empty query; there is no fallback.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        /// <summary>
        /// The new JH number is held in the inherited jd fields, noted in fetchedSheetIds and
        /// written into the order under jh keys. A failure is rethrown with only the original
        /// message.
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                getNewBillNoNo("JH", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的进货记录新单号：" + jdInnerOrderId, "");
                fetchedSheetIds += "  取到的进货记录新单号：" + jdInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取进货记录新单号出现异常：" + ex.Message, "");
                throw new Exception("取进货记录新单号出现异常:" + ex.Message);
            }
            // Both outputs carry the same query result, so an empty result fails both checks at
            // once and processing stops.
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("进货记录生成的新单号为空。。。", "");
                throw new Exception("进货记录生成的新单号为空。。。");
            }
            jOrder["jhInnerOrderId"] = jdInnerOrderId;
            jOrder["jhOrderId"] = jdOrderId;
        }

        /// <summary>
        /// Statements run in this order: header insert, then per detail the detail insert,
        /// other-item insert and other-item update, then the header update. A blank template skips
        /// its step. Only the header and detail inserts set the return value, so it is the row
        /// count of the last of those; other-item statements and updates leave it alone. For
        /// example, a 1-row header plus two 1-row details returns 1, and with no header or detail
        /// insert template it returns 0.
        /// </summary>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlStrForInsertPchShtOrders = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlStrForInsertPchShtDetails = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlStrForInsertPchShtOtherItems = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string sqlStrForUpdatePchShtOrders = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sqlStrForUpdatePchShtDetails = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string sqlStrForUpdatePchShtOtherItems = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // Each working copy is replaced by its filled text and reset from the raw template
            // after it runs, so every detail starts again from the unfilled placeholders.
            string sqlStrForInsertPchShtOrder = sqlStrForInsertPchShtOrders;
            string sqlStrForInsertPchShtDetail = sqlStrForInsertPchShtDetails;
            string sqlStrForInsertPchShtOtherItem = sqlStrForInsertPchShtOtherItems;
            string sqlStrForUpdatePchShtOrder = sqlStrForUpdatePchShtOrders;
            string sqlStrForUpdatePchShtDetail = sqlStrForUpdatePchShtDetails;
            string sqlStrForUpdatePchShtOtherItem = sqlStrForUpdatePchShtOtherItems;


            int sqlRowCount = 0;

            // The cast throws if orderId is missing or cannot convert to int; the value is used
            // only in log lines.
            int iorderId = (int)jOrder["orderId"];

            // The header insert runs before any detail, so detail statements run after the header
            // row is written.
            if (!string.IsNullOrEmpty(sqlStrForInsertPchShtOrders))
            {
                sqlStrForInsertPchShtOrder = JsonProcess.replaceStr(sqlStrForInsertPchShtOrder, jOrder, null, "进货管理 汇总插入");
                try
                {
                    sqlRowCount = SqlProcessor.ExecuteCommd(sqlStrForInsertPchShtOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + iorderId, "");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchShtOrder);
                }
                sqlStrForInsertPchShtOrder = sqlStrForInsertPchShtOrders;
            }

            // Each entry of details must be a JObject with a drugCode; an empty array runs only
            // the two header statements.
            foreach (JObject theStoreOrderDetail in jOrder["details"])
            {
                string sdrugCode = theStoreOrderDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlStrForInsertPchShtDetails))
                {

                    // Filled from both the order and the current detail, so it produces one
                    // statement per detail row.
                    sqlStrForInsertPchShtDetail = JsonProcess.replaceStr(sqlStrForInsertPchShtDetail, jOrder, theStoreOrderDetail, "进货管理 明细插入");
                    try
                    {
                        sqlRowCount = SqlProcessor.ExecuteCommd(sqlStrForInsertPchShtDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + iorderId + "及药品编码=" + sdrugCode + "处", "");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchShtDetail);
                    }
                    sqlStrForInsertPchShtDetail = sqlStrForInsertPchShtDetails;
                }
                // The same other-item insert config text is also what getNewBillNoNo runs to get
                // the JH number, so editing that entry changes both uses.
                if (!string.IsNullOrEmpty(sqlStrForInsertPchShtOtherItems))
                {
                    sqlStrForInsertPchShtOtherItem = JsonProcess.replaceStr(sqlStrForInsertPchShtOtherItem, jOrder, theStoreOrderDetail, "进货管理 其它明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlStrForInsertPchShtOtherItem, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + iorderId + "及药品编码=" + sdrugCode + "处", "");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchShtOtherItem);
                    }
                    sqlStrForInsertPchShtOtherItem = sqlStrForInsertPchShtOtherItems;
                }
                if (!string.IsNullOrEmpty(sqlStrForUpdatePchShtOtherItems))
                {
                    // Runs after the other-item insert for the same detail, so it can act on the
                    // row just inserted for that detail.
                    sqlStrForUpdatePchShtOtherItem = JsonProcess.replaceStr(sqlStrForUpdatePchShtOtherItem, jOrder, theStoreOrderDetail, "进货管理 其它明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlStrForUpdatePchShtOtherItem, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + iorderId + "及药品编码=" + sdrugCode + "处", "");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchShtOtherItem);
                    }
                    sqlStrForUpdatePchShtOtherItem = sqlStrForUpdatePchShtOtherItems;
                }
            }
            // The header update runs only after all details, so it can read the detail rows just
            // written.
            if (!string.IsNullOrEmpty(sqlStrForUpdatePchShtOrders))
            {
                sqlStrForUpdatePchShtOrder = JsonProcess.replaceStr(sqlStrForUpdatePchShtOrder, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = sqlStrForUpdatePchShtOrder;
                try
                {
                    SqlProcessor.ExecuteCommd(sqlStrForUpdatePchShtOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + iorderId, "");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchShtOrder);
                }
                sqlStrForUpdatePchShtOrder = sqlStrForUpdatePchShtOrders;
            }

            return sqlRowCount;
        }

        /// <summary>
        /// 取新单号
        /// </summary>
        /// <param name="sheetType"></param>
        /// <param name="innerOrderId"></param>
        /// <param name="orderId"></param>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd)
        {
            // Only JH has a query; other types run an empty one. The result is taken as is for
            // both numbers, with no parsing, date or counter.
            string sqlStrForNewBill;
            if (sheetType == "JH")
            {
                sqlStrForNewBill = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            else
            {
                sqlStrForNewBill = "";
            }
            string maxbillnoResult = GetResultStrinFormSQL(sqlStrForNewBill, sqlCmd);


            innerOrderId = maxbillnoResult;
            orderId = maxbillnoResult;
        }

        /// <summary>
        /// Connects to master on the local default instance and keeps the databases holding a user
        /// table named pos_mast; a single candidate is returned directly. With several, one that
        /// alone has pos_mast rows dated today wins. Otherwise names containing lx are dropped and
        /// the one with the most pos_mast rows is picked, the earliest on ties. Errors, including
        /// having no candidate, are uploaded through uploadStoreErrorLog and return an empty
        /// string.
        /// </summary>
        public override string getOfficialDbName()
        {
            SqlConnection sqlCon = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string comDbName = "";
            if (sqlCon.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    sqlCon.Open();
                    System.Collections.ArrayList ArrListDatabase = new System.Collections.ArrayList();
                    System.Collections.ArrayList ArrListAllCom = new System.Collections.ArrayList();
                    System.Collections.ArrayList ArrListUpdateCom = new System.Collections.ArrayList();

                    DataTable dt = new DataTable();
                    SqlDataAdapter adpt = new SqlDataAdapter("select name from master..sysdatabases where status>=0", sqlCon);
                    lock (adpt)
                    {
                        adpt.Fill(dt);
                    }
                    foreach (DataRow dr in dt.Rows)
                    {
                        ArrListDatabase.Add(dr["name"]);
                    }
                    foreach (string dtname in ArrListDatabase)
                    {
                        // The listed built-in databases are excluded before probing for pos_mast.
                        if (!dtname.Equals("master") && !dtname.Equals("model") && !dtname.Equals("msdb") && !dtname.Equals("Northwind") && !dtname.Equals("pubs") && !dtname.Equals("tempdb"))
                        {
                            // ']' is doubled so the name stays inside the bracket quotes; the
                            // row's value is 1 only when pos_mast exists as a user table.
                            string sql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='{1}'", dtname.Replace("]", "]]"), "pos_mast");
                            DataTable dtTableNum = new DataTable();
                            SqlDataAdapter adptTableNum = new SqlDataAdapter(sql, sqlCon);
                            lock (adpt)
                            {
                                adptTableNum.Fill(dtTableNum);
                            }
                            foreach (DataRow dr in dtTableNum.Rows)
                            {
                                if (dr[0].ToString().Equals("1"))
                                {
                                    ArrListAllCom.Add(dtname);
                                }
                            }
                        }
                    }
                    if (ArrListAllCom.Count > 1)
                    {
                        foreach (string dtname in ArrListAllCom)
                        {
                            // Counts pos_mast rows whose rq column falls on the server's current
                            // day; any positive count marks the database as active today.
                            string sql = string.Format("select COUNT(*) from [{0}]..pos_mast where datediff(day,rq,getdate())=0", dtname.Replace("]", "]]"));
                            DataTable dtupdateNum = new DataTable();
                            SqlDataAdapter adptupdateNum = new SqlDataAdapter(sql, sqlCon);
                            lock (adpt)
                            {
                                adptupdateNum.Fill(dtupdateNum);
                            }
                            foreach (DataRow dr in dtupdateNum.Rows)
                            {
                                if (int.Parse(dr[0] == null ? "0" : dr[0].ToString()) > 0)
                                {
                                    ArrListUpdateCom.Add(dtname);
                                }
                            }
                        }
                        // Exactly one database active today settles the choice. Two or more, or
                        // none, go on to the lx filter.
                        if (ArrListUpdateCom.Count == 1)
                        {
                            comDbName = ArrListUpdateCom[0].ToString();
                        }
                        else
                        {
                            for (int i = 0; i < ArrListAllCom.Count; i++)
                            {
                                if (ArrListAllCom[i].ToString().Contains("lx"))
                                {
                                    ArrListAllCom.RemoveAt(i);
                                    // Stepping i back after RemoveAt rechecks the name that moved
                                    // into the freed slot, so consecutive lx names are all
                                    // removed.
                                    i--;
                                }
                            }
                            if (ArrListAllCom.Count == 1)
                            {
                                comDbName = ArrListAllCom[0].ToString();
                            }
                            else
                            {
                                int maxNum = 0;
                                int maxIndex = 0;
                                for (int i = 0; i < ArrListAllCom.Count; i++)
                                {
                                    string dtname = ArrListAllCom[i].ToString();
                                    string sql = string.Format("select COUNT(*) from [{0}]..pos_mast", dtname.Replace("]", "]]"));
                                    DataTable dtupdateNum = new DataTable();
                                    SqlDataAdapter adptupdateNum = new SqlDataAdapter(sql, sqlCon);
                                    lock (adpt)
                                    {
                                        adptupdateNum.Fill(dtupdateNum);
                                    }
                                    // Strict greater-than keeps the earliest database on a tie,
                                    // and all-zero counts keep index 0. If the filter emptied the
                                    // list, the loop does nothing and the index below throws into
                                    // the catch.
                                    int currentNum = int.Parse(dtupdateNum.Rows[0][0] == null ? "0" : dtupdateNum.Rows[0][0].ToString());
                                    if (currentNum > maxNum)
                                    {
                                        maxNum = currentNum;
                                        maxIndex = i;
                                    }
                                }
                                comDbName = ArrListAllCom[maxIndex].ToString();
                            }
                        }

                    }
                    else
                    {
                        // Reached with one candidate or none; none makes the index throw, which
                        // the catch turns into an empty string.
                        comDbName = ArrListAllCom[0].ToString();
                    }
                    return comDbName;
                }
                catch (Exception ex)
                {
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    // Closes the connection after every outcome, including the returns from try
                    // and catch.
                    sqlCon.Close();
                }
            }
            return "";
        }

    }
}
