/*
 * Covers the purchase-order (JD) stage for another store variant. BeforeOrdTmp obtains the inner
 * and outer numbers from two separate configured queries and writes them into the order JSON.
 * getOfficialDbName picks the live store database on a fixed local server instance and port. Query
 * results are used as returned, except that an empty result is replaced by '1'. New drug codes
 * come from the configured detail-update text.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforytx : PurchaseOrderProcessBase
    {
        /// <summary>
        /// No fallback applies; an empty config entry is passed on as an empty query.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        /// <summary>
        /// Writes into the inherited jd fields and fetchedSheetIds, then into the order JSON as
        /// jdInnerOrderId and jdOrderId. A failure is rethrown carrying only the original message.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                getNewBillNoNo("JD", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购记录新单号：" + jdInnerOrderId, "");
                fetchedSheetIds += "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + ex.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + ex.Message);
            }
            // Because getNewBillNoNo replaces empty results with '1', an empty string from that
            // method does not reach here; the check still guards the fields before they enter the
            // order.
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }
        /// <summary>
        /// 取新单号
        /// </summary>
        /// <param name="sheetType"></param>
        /// <param name="innerOrderId"></param>
        /// <param name="orderId"></param>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            // For JD, the inner number comes from the configured other-item insert text and the
            // outer number from the other-item update text, so the two can differ. Every other
            // type leaves both queries empty and still runs them.
            string sqlStrForNewBill = "";
            string sqlStrForNewBill1 = "";
            if (sheetType == "JD")
            {
                sqlStrForNewBill = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                sqlStrForNewBill1 = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            }
            string maxbillnoResult = GetResultStrinFormSQL(sqlStrForNewBill, sqlCmd);
            string maxbillnoResult1 = GetResultStrinFormSQL(sqlStrForNewBill1, sqlCmd);
            // Each empty result is replaced on its own. If only the first query returns nothing,
            // the inner id is '1' and the outer id is the second result as returned.
            if (maxbillnoResult.Equals(""))
            {
                maxbillnoResult = "1";
            }
            if (maxbillnoResult1.Equals(""))
            {
                maxbillnoResult1 = "1";
            }
            innerOrderId = maxbillnoResult;
            orderId = maxbillnoResult1;
        }

        /// <summary>
        /// Connects to master, keeps the databases holding a user table named ls_fs, and returns
        /// the only one if there is exactly one. With several, one that alone has ls_fs rows dated
        /// today wins. Otherwise names containing lx are dropped and the one with the most ls_fs
        /// rows is chosen, the earliest on a tie. Errors, including having no candidate, are
        /// uploaded through uploadStoreErrorLog and give an empty string.
        /// </summary>
        public override string getOfficialDbName()
        {
            SqlConnection sqlCon = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", "127.0.0.1,8829", "master", "sa", ""));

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
                        // The listed built-in databases are skipped before the table probe.
                        if (!dtname.Equals("master") && !dtname.Equals("model") && !dtname.Equals("msdb") && !dtname.Equals("Northwind") && !dtname.Equals("pubs") && !dtname.Equals("tempdb"))
                        {
                            // Doubling ']' keeps the name inside the bracket quotes; a count of 1
                            // marks ls_fs as present.
                            string sql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='{1}'", dtname.Replace("]", "]]"), "ls_fs");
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
                            // The date column is 日期; datediff by day equal to 0 selects rows dated
                            // on the server's current day.
                            string sql = string.Format("select COUNT(*) from [{0}]..ls_fs where datediff(day,日期,getdate())=0", dtname.Replace("]", "]]"));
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
                        // Two or more databases with today's rows, or none, fall through to the lx
                        // filter and the row-count comparison.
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
                                    // i-- makes up for RemoveAt shifting the next name into slot
                                    // i.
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
                                    string sql = string.Format("select COUNT(*) from [{0}]..ls_fs", dtname.Replace("]", "]]"));
                                    DataTable dtupdateNum = new DataTable();
                                    SqlDataAdapter adptupdateNum = new SqlDataAdapter(sql, sqlCon);
                                    lock (adpt)
                                    {
                                        adptupdateNum.Fill(dtupdateNum);
                                    }
                                    // If the filter emptied the list, the loop does nothing and
                                    // the index below throws into the catch; all-zero counts keep
                                    // index 0.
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
                        // Zero candidates also land here; the index throw becomes an empty result
                        // in the catch.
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
                    // Runs after every return in try or catch, so the connection never stays open.
                    sqlCon.Close();
                }
            }
            return "";
        }
    }
}
