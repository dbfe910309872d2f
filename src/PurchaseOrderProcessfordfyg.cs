/*
 * Supplies purchase-order hooks for a store back end whose sales history sits in lsd_hdr_his.
 * BeforePchTrans builds the receiving bill number through getNewBillNoNo, which reads today's
 * highest sequence with a configured query and adds one, then writes both forms of the number into
 * the order JSON as jrInnerOrderId and jrOrderId. getOfficialDbName locates the live database
 * among all databases on the local instance, using the same staged narrowing as the other store
 * variants but keyed on lsd_hdr_his and its qrsj date. GetSqlforNewDrugCode returns the configured
 * detail-update statement.
 */
using System;
using System.Collections;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfordfyg : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        /// <summary>
        /// Builds a number of the form P01 + yyMMdd + a four-digit sequence. For JR, the configured
        /// SqlStrForUpdatePchShtOtherItem is filled with today's date as yyyy-MM-dd, and its result
        /// is read as the current top sequence. The next sequence is that value plus one, or 0001
        /// when the result is 0 or empty. If the query returns 12, the sequence is 0013; orderId
        /// and the return value are P01, the six date digits, then 0013, while innerOrderId is the
        /// same without the P01 prefix. A non-numeric result makes int.Parse throw.
        /// </summary>
        private String getNewBillNoNo(String sheetType, ref String innerOrderId, ref String orderId, IDbConnection sqlConn, IDbCommand sqlCmd)
        {
            String newSheetId = "";
            String qSql = "";
            String otherInfo = "";
            String newDateStr = DateTime.Now.ToString("yyyy-MM-dd");
            if (sheetType == "JR")
            {
                qSql = string.Format(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, newDateStr);
            }
            else
            {
                qSql = "";
            }
            int maxSheetId = 0;
            if (!GetResultStrinFormSQL(qSql, sqlCmd).Equals("") && GetResultStrinFormSQL(qSql, sqlCmd) != null)
            {
                maxSheetId = int.Parse(GetResultStrinFormSQL(qSql, sqlCmd));
            }
            // Zero covers both an empty query result and a result of 0, so the first number of a
            // day is 0001.
            if (maxSheetId == 0)
            {
                otherInfo = "0001";
            }
            else
            {
                maxSheetId++;
                // PadLeft only widens short values; from 10000 upward the sequence takes five
                // digits and the whole number grows by one character.
                otherInfo = maxSheetId.ToString().PadLeft(4, '0');
            }
            // The date is reformatted to yyMMdd for the number itself; the yyyy-MM-dd form was
            // only used to fill the query.
            newDateStr = DateTime.Now.ToString("yyMMdd");
            newSheetId = "P01" + newDateStr + otherInfo;
            innerOrderId = newDateStr + otherInfo;
            orderId = "P01" + newDateStr + otherInfo;
            return newSheetId;
        }
        /// <summary>
        /// 取采购订单作为入库单新的单号
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {

            //单号生成
            try
            {
                // The return value is not used; the two numbers arrive through the ref fields
                // jrInnerOrderId and jrOrderId. fetchedSheetIds accumulates a readable record of
                // every number drawn for this order.
                getNewBillNoNo("JR", ref jrInnerOrderId, ref jrOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                fetchedSheetIds = fetchedSheetIds + "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception error)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + error.Message, "");
                // Any failure, including a non-numeric sequence from the query, is logged and
                // rethrown as a plain Exception carrying only the message.
                throw new Exception("取收货管理新单号出现异常:" + error.Message);
            }

            // Refuses to continue with an empty number so the order is never written without one.
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("收货管理生成的新单号为空。。。");
            }

            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }

        /// <summary>
        /// Picks the live database in the same stages as the other store variants, but the marker
        /// table is lsd_hdr_his and today's activity is judged by its qrsj column. Example: shopA,
        /// shop_lx and shopB all hold lsd_hdr_his and none has a row for today, so shop_lx is
        /// dropped; shopA with 40 rows then loses to shopB with 95, and shopB is returned. Errors
        /// are logged and give an empty string.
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
                    ArrayList storeDBTable = new ArrayList(); //用来接收所有符合规则的数据库表（即所有带lsd_hdr_his的数据库表）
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
                    foreach (string TableName in AllDbTables)
                    {
                        //步骤一：从上述获得的数据库表过滤出正式库的表    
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
                            // The count is 1 only when the database has a user table named
                            // lsd_hdr_his; bracket quoting with doubled closing brackets keeps odd
                            // names intact.
                            string QuerytStrin = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='lsd_hdr_his'", TableName.Replace("]", "]]"));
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
                                    storeDBTable.Add(TableName); //获取所有带lsd_hdr_his的数据库表 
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
                            string item = string.Format("select COUNT(*) from [{0}]..lsd_hdr_his where datediff(day,qrsj,getdate())=0", dbTableName.Replace("]", "]]"));
                            DataTable dt = new DataTable();
                            SqlDataAdapter adapter_emp = new SqlDataAdapter(item, sqlConn);
                            lock (SDA)
                            {
                                adapter_emp.Fill(dt);
                            }
                            foreach (DataRow row in dt.Rows)
                            {
                                // COUNT(*) yields exactly one row, so each database is added to
                                // the candidates at most once.
                                if (Int32.Parse((row[0] == null ? "0" : row[0].ToString())) > 0)
                                {
                                    DBTableCandidate.Add(dbTableName);
                                }
                            }
                        }
                        //步骤二.2：如果带lsd_hdr_his的数据库表有且仅有1个有当天订单记录，那么这个便是正式库了；如果大于1个，或者为0则需要往下判断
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
                                // Only a lowercase lx is matched; stepping i back after RemoveAt
                                // keeps the next element from being skipped.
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
                                // Reached when, after dropping lx names, zero or several databases
                                // remain; with zero, storeDBTable[maxIndex] throws and the catch
                                // returns an empty string.
                                for (int i = 0; i < storeDBTable.Count; i++)
                                {
                                    //步骤二.4：过滤掉lx类的数据库表 统计剩下的数据库表中那个最有可能正确的数据库 通过判断订单总数来做
                                    string LsdCount = storeDBTable[i].ToString();
                                    string item = string.Format("select COUNT(*) from [{0}]..lsd_hdr_his", LsdCount.Replace("]", "]]"));
                                    DataTable dt = new DataTable();
                                    SqlDataAdapter adapter_emp = new SqlDataAdapter(item, sqlConn);
                                    lock (SDA)
                                    {
                                        adapter_emp.Fill(dt);
                                    }
                                    int LsdHisTotalCount = Int32.Parse((dt.Rows[0][0] == null ? "0" : dt.Rows[0][0].ToString()));
                                    // Strict greater-than keeps the earliest database on a tie,
                                    // and index 0 when all totals are zero.
                                    if (LsdHisTotalCount > maxCount)
                                    {
                                        maxCount = LsdHisTotalCount;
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
                        // Covers one matching database or none; with none, indexing throws into
                        // the catch.
                        OfficialDbName = storeDBTable[0].ToString();
                    }
                    return OfficialDbName;
                }
                catch (Exception error)
                {
                    // The error is reported with the method name so a failed search can be traced,
                    // and the empty return means not found.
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

    }
}
