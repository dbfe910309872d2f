/*
 * Overrides for a store whose drug-code query comes straight from one configuration setting, and
 * which finds its working database by probing the local SQL Server. getOfficialDbName lists the
 * databases and keeps the non-system ones that hold a pos_saleseq user table. When several remain,
 * it narrows them by today's sales rows, then by dropping names containing "lx", then by the
 * largest pos_saleseq row count. Any failure, including finding no candidate, is logged through
 * SqlProcessor.uploadStoreErrorLog and yields an empty string; the connection is closed in
 * finally.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using System.Data.Odbc;
using System.Data;
using StoreManager;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjyssb : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            // There is no fallback: the SqlStrForUpdatePchShtDetail setting is returned as is,
            // even when empty.
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
        public override string getOfficialDbName()
        {
            System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(
                string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string officialDbName = "";
            // A newly created SqlConnection starts Closed, so this block runs.
            if (con.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    con.Open();
                    ArrayList DBNameList = new ArrayList();
                    ArrayList officialDBNameList = new ArrayList();
                    ArrayList curdateDbNameList = new ArrayList();

                    System.Data.DataTable dt = new System.Data.DataTable();
                    SqlDataAdapter sda = new SqlDataAdapter("select name from master..sysdatabases where status>=0", con);
                    lock (sda)
                    {
                        sda.Fill(dt);
                    }
                    foreach (System.Data.DataRow ss in dt.Rows)
                    {
                        DBNameList.Add(ss["name"]);
                    }

                    foreach (string DBName in DBNameList)
                    {
                        // Skips system and sample databases by exact, case-sensitive name.
                        if (!DBName.Equals("master") && !DBName.Equals("model") && !DBName.Equals("msdb") &&
                                 !DBName.Equals("Northwind") && !DBName.Equals("pubs") && !DBName.Equals("tempdb"))
                        {
                            // Doubling ']' keeps a database name inside its bracketed identifier.
                            // A database counts as a candidate only when the query returns exactly
                            // 1.
                            string checkCountSql = string.Format(@"Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_saleseq'", DBName.Replace("]", "]]"));
                            System.Data.DataTable dt2 = new System.Data.DataTable();
                            SqlDataAdapter sda2 = new SqlDataAdapter(checkCountSql, con);
                            lock (sda)
                            {
                                sda2.Fill(dt2);
                            }
                            foreach (System.Data.DataRow row in dt2.Rows)
                            {
                                if (row[0].ToString().Equals("1"))
                                {
                                    officialDBNameList.Add(DBName);
                                }
                            }
                        }
                    }

                    // With exactly one candidate it is used directly. With none, index 0 throws
                    // and the catch returns an empty string.
                    if (officialDBNameList.Count > 1)
                    {
                        foreach (string DBName in officialDBNameList)
                        {
                            // Counts rows whose oper_date falls on the server's current calendar
                            // day, via datediff by day.
                            string checkDaySql = string.Format(@"select COUNT(*) from [{0}]..pos_saleseq  where datediff(day,oper_date,getdate())=0", DBName.Replace("]", "]]"));
                            System.Data.DataTable dt3 = new System.Data.DataTable();
                            SqlDataAdapter sda3 = new SqlDataAdapter(checkDaySql, con);
                            lock (sda)
                            {
                                sda3.Fill(dt3);
                            }
                            foreach (DataRow ds in dt3.Rows)
                            {
                                if (int.Parse(ds[0] == null ? "0" : ds[0].ToString()) > 0)
                                {
                                    curdateDbNameList.Add(DBName);
                                }
                            }
                        }
                        // A single database with sales today decides the result; zero or several
                        // fall through to the name and size tests.
                        if (curdateDbNameList.Count == 1)
                        {
                            officialDbName = curdateDbNameList[0].ToString();
                        }
                        else
                        {
                            // Decrementing i after RemoveAt keeps the following name from being
                            // skipped. The "lx" match is case-sensitive.
                            for (int i = 0; i < officialDBNameList.Count; i++)
                            {
                                if (officialDBNameList[i].ToString().Contains("lx"))
                                {
                                    officialDBNameList.RemoveAt(i);
                                    i--;
                                }
                            }

                            if (officialDBNameList.Count == 1)
                            {
                                officialDbName = officialDBNameList[0].ToString();
                            }
                            else
                            {
                                // Picks the candidate with the most pos_saleseq rows. The strict >
                                // keeps the first on a tie, and index 0 when all are empty.
                                // Example: A with 50 rows and C with 80 gives C. If every
                                // candidate contained "lx", the list is empty and index 0 throws,
                                // so an empty string is returned.
                                int maxnum = 0;
                                int dbIndex = 0;
                                for (int j = 0; j < officialDBNameList.Count; j++)
                                {
                                    string DBName = officialDBNameList[j].ToString();
                                    string checkDaySql = string.Format(@"select COUNT(*) from [{0}]..pos_saleseq", DBName.Replace("]", "]]"));
                                    System.Data.DataTable dt3 = new System.Data.DataTable();
                                    SqlDataAdapter sda3 = new SqlDataAdapter(checkDaySql, con);
                                    lock (sda)
                                    {
                                        sda3.Fill(dt3);
                                    }
                                    int tempnum = int.Parse(dt3.Rows[0][0] == null ? "0" : dt3.Rows[0][0].ToString());
                                    if (tempnum > maxnum)
                                    {
                                        maxnum = tempnum;
                                        dbIndex = j;
                                    }
                                }
                                officialDbName = officialDBNameList[dbIndex].ToString();
                            }
                        }
                    }
                    else
                    {
                        officialDbName = officialDBNameList[0].ToString();
                    }

                    return officialDbName;
                }
                catch (System.Exception ex1)
                {
                    SqlProcessor.uploadStoreErrorLog(ex1.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    con.Close();
                }
            }
            return "";
        }
    }
}
