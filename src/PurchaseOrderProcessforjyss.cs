/*
 * Supplies the jyss variant of the purchase-order process: the SQL for new drug codes comes
 * straight from configuration, and the official database is found by scanning the local SQL Server
 * instance. getOfficialDbName narrows the server's databases in stages and returns the name that
 * survives. It keeps databases that hold a pos_saleseq user table, then filters by today's
 * activity, then by name, then by total row count. One connection serves the whole scan and is
 * closed in the finally block, and any failure is logged through SqlProcessor and reported as an
 * empty string.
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
    class PurchaseOrderProcessforjyss : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            // Returns the configured SqlStrForUpdatePchShtDetail text unchanged, so an empty
            // configuration value yields an empty SQL string here.
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        public override string getOfficialDbName()
        {
            // Connects to master on the local default instance ('.') with Trusted_Connection, so
            // the sysdatabases listing below covers every database on the server.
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
                    // Every database name is collected first; the per-database queries below all
                    // reuse this same open connection.
                    new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn).Fill(tmp);
                    foreach (DataRow row in tmp.Rows)
                        databaseName.Add(row["name"]);

                    foreach (string sDb in databaseName)
                    {
                        // System and sample databases are skipped by exact, case-sensitive name
                        // comparison.
                        if (sDb == "master" || sDb == "model" || sDb == "msdb" || sDb == "Northwind" || sDb == "pubs" || sDb == "tempdb")
                            continue;
                        // Counts user tables named pos_saleseq in the candidate database; doubling
                        // any ']' keeps a name like a]b inside the bracketed identifier. Only a
                        // count of exactly "1" marks the database as a candidate.
                        string sql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_saleseq'", sDb.Replace("]", "]]"));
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
                    // With zero or one candidate the else branch takes index 0 directly; with
                    // several, each is tested for pos_saleseq rows whose oper_date falls on the
                    // server's current day.
                    if (officialDbName.Count > 1)
                    {
                        foreach (string sDb in officialDbName)
                        {
                            string sql = string.Format("select COUNT(*) from [{0}]..pos_saleseq  where datediff(day,oper_date,getdate())=0", sDb.Replace("]", "]]"));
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

                        // A single database with sales today wins outright; zero or several active
                        // databases fall through to the name and volume rules.
                        if (officialDbSaleTotal.Count == 1)
                        {
                            retDatabaseName = officialDbSaleTotal[0].ToString();
                        }
                        else
                        {
                            //取出门诊药房所在的库
                            for (int i = 0; i < officialDbName.Count; i++)
                            {
                                // Candidates whose names contain the lowercase text "lx" are
                                // dropped; stepping i back after RemoveAt keeps the next element,
                                // which shifted into slot i, from being skipped.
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
                                // Picks the candidate with the largest total pos_saleseq row
                                // count. The strict greater-than keeps the earliest one on ties,
                                // and if every count is 0, maxflag stays 0 so the first remaining
                                // candidate is returned; e.g. counts 40, 90, 90 choose index 1.
                                for (int i = 0; i < officialDbName.Count; i++)
                                {
                                    string sDb = officialDbName[i].ToString();
                                    string sSql = string.Format("select COUNT(*) from [{0}]..pos_saleseq", sDb.Replace("]", "]]"));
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
                        // When no database holds pos_saleseq, indexing 0 throws, which the catch
                        // turns into a logged error and an empty return value.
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
                    // Runs after either return, so the connection is closed whether a name was
                    // found or the scan failed.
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
