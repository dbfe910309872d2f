/*
 * Supplies the purchase-order hooks for a store back end that keeps its bills in a t_bill_header
 * table. Before an order is inserted, proOrderBeforeInsert rejects a batch of goods drawn from
 * more than one provider, so every goods row in tempData must share one providerCode.
 * getOfficialDbName scans every database on the local SQL Server instance and picks the one most
 * likely to be the live store database, returning an empty string when it cannot.
 * GetSqlforNewDrugCode gives the base class the configured detail-update statement instead of
 * building one here.
 */
using System;
using System.Collections;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;

using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 宝众SQL版
    /// </summary>
    class PurchaseOrderProcessforbzsql : PurchaseOrderProcessBase
    {
        /// <summary>
        /// The first non-empty providerCode becomes the reference, and every later goods row is
        /// compared with it; the first row that differs stops the insert. For codes A, A, B the
        /// third row fails and B is shown to the operator. Empty codes seen before any real code
        /// are passed over, because aValue is still empty and simply takes the next code, but an
        /// empty code after the reference is set counts as a mismatch.
        /// </summary>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            String aValue = "";//操作上一次请求对应的供应商标识
            foreach (JObject jgoods in tempData)
            {
                if (aValue == "")
                {
                    aValue = jgoods["providerCode"].ToString();
                }
                if (jgoods["providerCode"].ToString() != aValue)
                {
                    // The message box only tells the operator which provider code broke the rule;
                    // the exception thrown right after is what aborts the insert.
                    MessageBox.Show("请选择同一个供应商,多选的供应商编号为：" + jgoods["providerCode"], "系统提示",
                        MessageBoxButtons.OK, MessageBoxIcon.None,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                    throw new Exception("一次入库不能选择不同供应商");
                }
            }
        }

        /// <summary>
        /// Narrows all databases on the local default instance in stages: those holding a user
        /// table t_bill_header, then the single one with a bill dated today in pjrq, then those
        /// whose names do not contain lx, and finally the one with the most t_bill_header rows. Any
        /// exception, including indexing an empty list when no database has the table, is logged
        /// through uploadStoreErrorLog and turned into an empty string. Callers must therefore
        /// treat an empty result as not found.
        /// </summary>
        public override String getOfficialDbName()
        {
            SqlConnection sqlConn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            String OfficialDbName = "";
            if (sqlConn.State == ConnectionState.Closed)
            {
                try
                {
                    sqlConn.Open();
                    ArrayList AllDbTables = new ArrayList(); //用来接收所有数据库表
                    ArrayList storeDBTable = new ArrayList(); //用来接收所有符合规则的数据库表（即所有带t_bill_header的数据库表）
                    ArrayList DBTableCandidate = new ArrayList();  //用来接收最可能为正式数据库的候选数据库表
                    DataTable DT = new DataTable();
                    SqlDataAdapter SDA = new SqlDataAdapter("select name from master..sysdatabases where status>=0", sqlConn);//设置命令SDA用来显示所有库名
                    lock (SDA)
                    {
                        SDA.Fill(DT);
                    }
                    foreach (DataRow row in DT.Rows)
                    {
                        AllDbTables.Add(row["name"]); //获得所有数据库表的名
                    }
                    // The listed system and sample databases are skipped before any per-database
                    // query runs.
                    foreach (string TableName in AllDbTables)
                    {
                        //步骤一：从上述获得的数据库表过滤出正式库的表    取所有含有t_bill_header表的库
                        if (TableName == "master" ||
                            TableName == "model" ||
                            TableName == "msdb" ||
                            TableName == "Northwind" ||
                            TableName == "pubs" ||
                            TableName == "tempdb")
                        {
                            continue;//跳过不符合规则的补偿性数据库
                        }
                        else
                        {
                            // Closing brackets in the name are doubled so it stays one bracketed
                            // identifier; the count is 1 only when that database has a user table
                            // named t_bill_header.
                            string QuerytStrin = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='t_bill_header'", TableName.Replace("]", "]]"));
                            DataTable dt = new DataTable();
                            SqlDataAdapter adapter_emp = new SqlDataAdapter(QuerytStrin, sqlConn);
                            lock (SDA)
                            {
                                adapter_emp.Fill(dt);
                            }
                            foreach (DataRow row in dt.Rows)
                            {
                                if (row[0].ToString().Equals("1"))
                                {
                                    storeDBTable.Add(TableName); //获取所有带t_bill_header的数据库表 
                                }
                            }
                        }
                    }
                    //步骤二：一般到这一步就可以找到正式的数据库表了
                    if (storeDBTable.Count > 1)
                    {
                        //步骤二.1：将当天有订单记录的数据库名记录下来
                        foreach (string dbTableName in storeDBTable)
                        {
                            string item = string.Format("select COUNT(*) from [{0}]..t_bill_header  where datediff(day,pjrq,getdate())=0", dbTableName.Replace("]", "]]"));
                            DataTable dt = new DataTable();
                            SqlDataAdapter adapter_emp = new SqlDataAdapter(item, sqlConn);
                            lock (SDA)
                            {
                                adapter_emp.Fill(dt);
                            }
                            foreach (DataRow row in dt.Rows)
                            {
                                // A database is a candidate only if at least one bill has a pjrq
                                // on the server's current calendar day; datediff(day, ...) = 0
                                // compares days, so a bill from late yesterday does not count.
                                if (Int32.Parse((row[0] == null ? "0" : row[0].ToString())) > 0)
                                {
                                    DBTableCandidate.Add(dbTableName);
                                }
                            }
                        }
                        //步骤二.2：如果带t_bill_header的数据库表有且仅有1个有当天订单记录，那么这个便是正式库了；如果大于1个，或者为0则需要往下判断
                        if (DBTableCandidate.Count == 1)
                        {
                            //通过判断得到正式库
                            OfficialDbName = DBTableCandidate[0].ToString();
                        }
                        else
                        {
                            #region
                            //步骤二.3： 如果存在没有当天订单记录的库有多个或者没有则进入下面流程
                            //由于没有订单记录的库出现在备份数据库和补偿性数据库即正式数据库中的一种会出现情况，只要把备份数据库剔出来，剩下的便是正式库了
                            for (int i = 0; i < storeDBTable.Count; i++)
                            {
                                // Contains is case-sensitive, so only a lowercase lx is matched.
                                // When two or more databases had bills today, this fallback works
                                // on the full list, not only on those candidates. i is stepped
                                // back after RemoveAt so the element that slides into slot i is
                                // still checked.
                                if (storeDBTable[i].ToString().Contains("lx"))
                                {
                                    storeDBTable.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (storeDBTable.Count == 1)
                            {
                                //存在lx库的情况
                                OfficialDbName = storeDBTable[0].ToString();
                            }
                            else
                            {
                                int maxCount = 0;//存储带订单数据库的最多条数
                                int maxIndex = 0;//存储带订单数据库的最多条数的那个库的下标值 
                                for (int i = 0; i < storeDBTable.Count; i++)
                                {
                                    //步骤二.4：过滤掉lx类的数据库表 统计剩下的数据库表中那个最有可能正确的数据库 通过判断订单总数来做
                                    string tBillHeaderCount = storeDBTable[i].ToString();
                                    string item = string.Format("select COUNT(*) from [{0}]..t_bill_header", tBillHeaderCount.Replace("]", "]]"));
                                    DataTable dt = new DataTable();
                                    SqlDataAdapter adapter_emp = new SqlDataAdapter(item, sqlConn);
                                    lock (SDA)
                                    {
                                        adapter_emp.Fill(dt);
                                    }
                                    int billHeaderTotalCount = Int32.Parse((dt.Rows[0][0] == null ? "0" : dt.Rows[0][0].ToString()));
                                    // Strict greater-than keeps the first database on a tie and
                                    // leaves index 0 when every count is zero; counts 120, 300,
                                    // 300 pick the second database. If every name contained lx the
                                    // list is empty and indexing throws into the catch.
                                    if (billHeaderTotalCount > maxCount)
                                    {
                                        maxCount = billHeaderTotalCount;
                                        maxIndex = i;
                                    }
                                }
                                OfficialDbName = storeDBTable[maxIndex].ToString();
                            }
                            #endregion
                        }
                    }
                    else//只有一个的情况下 取该库为正式库
                    {
                        // Reached with one matching database or none; with none, indexing throws
                        // and the catch returns an empty string.
                        OfficialDbName = storeDBTable[0].ToString();
                    }
                    return OfficialDbName;
                }
                catch (Exception error)
                {
                    SqlProcessor.uploadStoreErrorLog(error.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    sqlConn.Close();
                }
            }
            else
            {
                return "";
            }
        }        
        
        /// <summary>
        /// The statement comes straight from configuration, so changing it needs no code change
        /// here.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
    }
}
