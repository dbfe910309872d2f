/*
 * Supplies the yd variant of the purchase-order process: writing a purchase sheet from configured
 * SQL templates and locating the official database on the local SQL Server.
 * proOrderInsertForPchSht fills each non-empty template from the order JSON and runs it on the
 * caller's command. The fixed order is header insert, then inserts and updates for each detail,
 * then the header update last. Any failing statement is logged with the order id and rethrown with
 * its SQL text. getOfficialDbName scans the server for databases holding a retmxls table and
 * narrows them by today's activity, name and total row count.
 */
using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyd : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            if (SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
            {
                // When the cached value is empty, configuration is requested again with null
                // arguments before it is read; if it is still empty, an empty string is returned.
                SysConfigRequest.Instance.RequestSysConfig(null, null);
            }
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Six templates come from configuration; a null or empty one skips its step entirely.
            string sqlStrHeader = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlStrDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlStrOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string sqlStrUpdateHeader = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sqlStrUpdateDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string sqlStrUpdateOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            string sqlHeader = sqlStrHeader;
            string sqlDetail = sqlStrDetail;
            string sqlOtherItem = sqlStrOtherItem;
            string sqlUpdateHeader = sqlStrUpdateHeader;
            string sqlUpdateDetail = sqlStrUpdateDetail;
            string sqlUpdateOtherItem = sqlStrUpdateOtherItem;
            int retRowCount = 0;
            // The cast requires jOrder to carry an integer orderId; it is used only in the log and
            // error messages below.
            int orderId = (int)jOrder["orderId"];
            // 插入订单表
            if (!string.IsNullOrEmpty(sqlStrHeader))
            {
                // replaceStr fills the header template from jOrder alone, with no detail object;
                // the filled text overwrites sqlHeader, which is why it is reset to the raw
                // template afterwards.
                sqlHeader = JsonProcess.replaceStr(sqlHeader, jOrder, null, "进货管理 汇总插入");

                try
                {
                    retRowCount = SqlProcessor.ExecuteCommd(sqlHeader, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlHeader);
                }
                sqlHeader = sqlStrHeader;
            }
            // 插入明细表
            foreach (JObject jOrderDetail in jOrder["details"])
            {
                // Each detail must carry drugCode; it only feeds the error messages.
                string drugCode = jOrderDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlStrDetail))
                {
                    sqlDetail = JsonProcess.replaceStr(sqlDetail, jOrder, jOrderDetail, "进货管理 明细插入");

                    try
                    {
                        retRowCount = SqlProcessor.ExecuteCommd(sqlDetail, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlDetail);
                    }
                    // Resetting to the template is needed because the next detail would otherwise
                    // find its placeholders already replaced with this detail's values.
                    sqlDetail = sqlStrDetail;
                }

                // 插入其它明细表
                if (!string.IsNullOrEmpty(sqlStrOtherItem))
                {
                    sqlOtherItem = JsonProcess.replaceStr(sqlOtherItem, jOrder, jOrderDetail, "进货管理 其它明细插入");

                    try
                    {
                        // Row counts from other-item and update statements are ignored;
                        // retRowCount holds only the result of the last header or detail insert.
                        SqlProcessor.ExecuteCommd(sqlOtherItem, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlOtherItem);
                    }

                    sqlOtherItem = sqlStrOtherItem;
                }

                // 更新订单明细表
                if (!string.IsNullOrEmpty(sqlStrUpdateDetail))
                {
                    sqlUpdateDetail = JsonProcess.replaceStr(sqlUpdateDetail, jOrder, jOrderDetail, "进货管理 明细更新");

                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlUpdateDetail, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlUpdateDetail);
                    }
                    sqlUpdateDetail = sqlStrUpdateDetail;
                }

                // 更新其它明细表
                if (!string.IsNullOrEmpty(sqlStrUpdateOtherItem))
                {
                    sqlUpdateOtherItem = JsonProcess.replaceStr(sqlUpdateOtherItem, jOrder, jOrderDetail, "进货管理 其它明细更新");

                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlUpdateOtherItem, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlUpdateOtherItem);
                    }

                    sqlUpdateOtherItem = sqlStrUpdateOtherItem;
                }
            }

            // 更新订单表
            if (!string.IsNullOrEmpty(sqlStrUpdateHeader))
            {
                sqlUpdateHeader = JsonProcess.replaceStr(sqlUpdateHeader, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = sqlUpdateHeader;

                try
                {
                    SqlProcessor.ExecuteCommd(sqlUpdateHeader, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlUpdateHeader);
                }
                sqlUpdateHeader = sqlStrUpdateHeader;
            }

            // Returns 0 when neither insert template is configured.
            return retRowCount;
        }
        public override string getOfficialDbName()
        {
            

            // Connects to master on the local default instance with Trusted_Connection, so the
            // sysdatabases listing covers every database on the server.
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string retDatabaseName = "";
            if (conn.State == ConnectionState.Closed)
            {
                try
                {
                    conn.Open();
                    ArrayList databaseName = new ArrayList();//保存数据库名字段
                    ArrayList officialDbName = new ArrayList();//保存数据库名字段
                    ArrayList officialDbSaleTotal = new ArrayList();//保存数据库名字段

                    DataTable tmp = new DataTable();
                    new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn).Fill(tmp);
                    foreach (DataRow row in tmp.Rows)
                        databaseName.Add(row["name"]);

                    foreach (string sDb in databaseName)
                    {
                        // System and sample databases are skipped by exact, case-sensitive name.
                        if (sDb == "master" || sDb == "model" || sDb == "msdb" || sDb == "Northwind" || sDb == "pubs" || sDb == "tempdb")
                            continue;
                        // Doubling any ']' keeps the name inside the bracketed identifier; only a
                        // count of exactly "1" for a retmxls user table marks the database as a
                        // candidate.
                        string sql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='retmxls'", sDb.Replace("]", "]]"));
                        DataTable ds = new DataTable();
                        SqlDataAdapter sqlDA = new SqlDataAdapter(sql, conn);
                        sqlDA.Fill(ds);

                        foreach (DataRow row in ds.Rows)
                        {
                            if (row[0].ToString().Equals("1"))
                            {
                                officialDbName.Add(sDb);
                            }
                        }
                    }
                    // Several candidates are first narrowed to those with retmxls rows whose riqi
                    // falls on the server's current day; zero or one candidate goes to the else
                    // branch.
                    if (officialDbName.Count > 1)
                    {
                        foreach (string sDb in officialDbName)
                        {
                            string sql = string.Format("select COUNT(*) from [{0}]..retmxls where datediff(day,riqi,getdate())=0",sDb.Replace("]", "]]"));
                            DataTable ds = new DataTable();
                            SqlDataAdapter sqlDA = new SqlDataAdapter(sql, conn);
                            sqlDA.Fill(ds);

                            foreach (DataRow row in ds.Rows)
                            {
                                int nlishu=int.Parse(row[0]==null?"0":row[0].ToString());
                                if (nlishu>0)
                                {
                                    officialDbSaleTotal.Add(sDb);
                                }
                            }
                        }

                        // Exactly one database active today is returned; none or several fall
                        // through to the name and volume rules.
                        if (officialDbSaleTotal.Count == 1)
                        {
                            retDatabaseName = officialDbSaleTotal[0].ToString();
                        }
                        else
                        {
                            //取出门诊药房所在的库
                            for (int i = 0; i < officialDbName.Count; i++)
                            {
                                // Names containing the lowercase text "lx" are removed; i-- after
                                // RemoveAt re-checks slot i, which now holds the following name.
                                if (officialDbName[i].ToString().Contains("lx"))
                                {
                                    officialDbName.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (officialDbName.Count == 1)
                            {
                                retDatabaseName = officialDbName[0].ToString();
                            }
                            else
                            {
                                   //操作流水最多的
                                int maxlishu = 0;
                                int maxflag = 0;
                                // Chooses the largest total retmxls row count; strict greater-than
                                // keeps the earliest on ties and leaves index 0 when all counts
                                // are 0, so counts 5, 0, 5 pick index 0.
                                for (int i = 0; i < officialDbName.Count; i++)
                                {
                                    string sDb = officialDbName[i].ToString();
                                    string sSql = string.Format("select COUNT(*) from [{0}]..retmxls", sDb.Replace("]", "]]"));
                                    DataTable tmp1 = new DataTable();
                                    SqlDataAdapter sqlDA = new SqlDataAdapter(sSql, conn);
                                    sqlDA.Fill(tmp1);

                                    int newlishu=int.Parse(tmp1.Rows[0][0]==null?"0":tmp1.Rows[0][0].ToString());
                                    if (newlishu>maxlishu)
                                    {
                                        maxlishu = newlishu;
                                        maxflag = i;
                                    }
                                }

                                retDatabaseName = officialDbName[maxflag].ToString();
                            }
                        }
                    }
                    else
                    {
                        // With no candidate, indexing 0 throws; the catch logs it through
                        // uploadStoreErrorLog and returns an empty string.
                        retDatabaseName = officialDbName[0].ToString();
                    }

                    return retDatabaseName;
                }
                catch (Exception e)
                {
                    SqlProcessor.uploadStoreErrorLog(e.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    // Closes the connection after either return path.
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
