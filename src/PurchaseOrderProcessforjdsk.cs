/*
 * Customises the shared processing for one variant and finds which database on the local SQL
 * Server holds the live data. getOfficialDbName lists the server's databases and keeps those with
 * a pos_mast table. When there are several, it narrows them by today's pos_mast rows, then by
 * name, then by total row count. A new order number is fetched into jOrder["jOrder"] before the
 * purchase-record stage. The new-code query always comes from configuration, which is reloaded
 * when empty.
 */
using System;
using System.Data;
using System.Windows.Forms;
using StoreManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Collections;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjdsk : PurchaseOrderProcessBase
    {
        /// <summary>
        /// There is no built-in fallback. When the setting is empty, the configuration is requested
        /// again and whatever it then holds is returned, which may still be empty.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                SysConfigRequest.Instance.RequestSysConfig(null, null);
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        /// <summary>
        /// Stores the non-empty result of the filled SqlStrForUpdatePchShtDetail query under
        /// jOrder["jOrder"]. An empty result is thrown inside the try and wrapped again with the
        /// outer prefix.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string strUpdate = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购订单NO");
                string tempJorder;
                tempJorder = GetResultStrinFormSQL(strUpdate, sqlCmd);
                if (!string.IsNullOrEmpty(tempJorder))
                {
                    debugLog.displayLog("取到采购订单No为:" + tempJorder, "");
                    jOrder["jOrder"] = tempJorder;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (System.Exception ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Picks a query by sheet type (JD, JR, or anything else) and runs it unfilled twice, once
        /// for each ref output, so the two values come from separate executions.
        /// </summary>
        private void getNewBiLLNoNo(string sheetType, ref string innerOrderId, ref string orderId
            , IDbConnection sqlConn, IDbCommand sqlCmd)
        {
            string strUpdate = "";
            if (sheetType == "JD")
            {
                strUpdate = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            else if (sheetType == "JR")
            {
                strUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            }
            else
            {
                strUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            }
            innerOrderId = GetResultStrinFormSQL(strUpdate, sqlCmd);
            orderId = GetResultStrinFormSQL(strUpdate, sqlCmd);
        }
        public override string getOfficialDbName()
        {
            // Connects to the master database of the local server, where sysdatabases lists every
            // database.
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string dbName = "";
            if (conn.State == ConnectionState.Closed)
            {
                try
                {
                    conn.Open();//打开数据库连接
                    ArrayList tableName = new ArrayList();
                    ArrayList tableName2 = new ArrayList();//标签表存在
                    ArrayList tableName3 = new ArrayList();//流水有数据
                    DataTable dt = new DataTable();
                    SqlDataAdapter sda = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (sda)
                    {
                        sda.Fill(dt);
                    }
                    foreach (DataRow filePath in dt.Rows)
                    {
                        tableName.Add(filePath["name"]);
                    }
                    // System and sample databases are never candidates.
                    foreach (string file in tableName)
                    {
                        if (!(file == "master" || file == "model" || file == "msdb" || file == "Northwind"
                        || file == "pubs" || file == "tempdb"))
                        {
                            // Closing brackets in the name are doubled so it stays inside the [ ]
                            // quoting. A count of 1 means this database has a user table named
                            // pos_mast.
                            string isTabExistsql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_mast'", file.Replace("]", "]]"));
                            DataTable dt0 = new DataTable();
                            SqlDataAdapter sda0 = new SqlDataAdapter(isTabExistsql, conn);
                            lock (sda)
                            {
                                sda0.Fill(dt0);
                            }
                            foreach (DataRow dr in dt0.Rows)
                            {
                                if (dr[0].ToString().Equals("1"))
                                {
                                    tableName2.Add(file);
                                }
                            }
                        }
                    }


                    // One or zero candidates skip the narrowing and go straight to the first
                    // entry.
                    if (tableName2.Count > 1)
                    {
                        foreach (string file in tableName2)
                        {
                            // Counts pos_mast rows whose rq falls on today's date; a database with
                            // any such row counts as active.
                            string isTabExistsql = string.Format("select COUNT(*) from [{0}]..pos_mast where datediff(day,rq,getdate())=0", file.Replace("]", "]]"));
                            DataTable dt0 = new DataTable();
                            SqlDataAdapter sda0 = new SqlDataAdapter(isTabExistsql, conn);
                            lock (sda)
                            {
                                sda0.Fill(dt0);
                            }
                            foreach (DataRow dr in dt0.Rows)
                            {
                                if (int.Parse(dr[0] == null ? "0" : dr[0].ToString()) > 0)
                                {
                                    tableName3.Add(file);
                                }
                            }
                        }
                        // Exactly one active database decides the answer. None or several fall
                        // through to the name and size checks over all candidates.
                        if (tableName3.Count == 1)
                        {
                            dbName = tableName3[0].ToString();
                        }
                        else
                        {
                            // Drops candidates whose name contains lx. The i-- re-examines the
                            // same index after RemoveAt shifts the list: for [a_lx, b], a_lx is
                            // removed and b is then checked at index 0.
                            for (int i = 0; i < tableName2.Count; i++)
                            {
                                if (tableName2[i].ToString().Contains("lx"))
                                {
                                    tableName2.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (tableName2.Count == 1)
                            {
                                dbName = tableName2[0].ToString();
                            }
                            else
                            {
                                // Keeps the candidate with the most pos_mast rows. The strict >
                                // keeps the earlier one on a tie, and all-zero counts pick index
                                // 0. If every candidate was dropped, the indexing below throws and
                                // the catch returns an empty string.
                                int lastMaxTime = 0;
                                int lastIndex = 0;
                                for (int i = 0; i < tableName2.Count; i++)
                                {
                                    string file = tableName2[i].ToString();
                                    string isTabExistsql = string.Format("select COUNT(*) from [{0}]..pos_mast", file.Replace("]", "]]"));
                                    DataTable dt0 = new DataTable();
                                    SqlDataAdapter sda0 = new SqlDataAdapter(isTabExistsql, conn);
                                    lock (sda)
                                    {
                                        sda0.Fill(dt0);
                                    }
                                    int thisRecordCount = int.Parse(dt0.Rows[0][0] == null ? "0" : dt0.Rows[0][0].ToString());
                                    if (thisRecordCount > lastMaxTime)
                                    {
                                        lastMaxTime = thisRecordCount;
                                        lastIndex = i;
                                    }
                                }
                                dbName = tableName2[lastIndex].ToString();
                            }
                        }
                    }
                    else
                    {
                        // With no candidate at all, this index throws, and the catch turns that
                        // into an empty result.
                        dbName = tableName2[0].ToString();
                    }


                    return dbName;
                }
                catch (Exception ex)
                {
                    // Any failure is sent through uploadStoreErrorLog and reaches the caller as an
                    // empty name; finally closes the connection on every path.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    conn.Close();
                }

            }
            else
            {
                return "";
            }


        }
    }
}
