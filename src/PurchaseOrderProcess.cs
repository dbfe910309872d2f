/*
 * Supplies site-specific variants of PurchaseOrderProcessBase that plug into its hooks for
 * purchase plans, purchase records, receiving and drug information. The bzl variant allocates a
 * new bill number before each document is written. A configured probe query decides between a
 * date-plus-four-digit counter and a plain ten-digit counter. The newest stored number is read and
 * incremented, and the result goes both into inherited fields and into the order JSON that later
 * placeholder replacement reads. The bz variant checks that all orders share one supplier before
 * inserting, and runs the receiving SQL templates statement by statement on the caller's command.
 * The getOfficialDbName overrides scan the local SQL Server for the database holding a marker
 * table, and the remaining overrides only choose which configured SQL or table names the base
 * class gets.
 */
using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 订单处理类
    /// </summary>
    class PurchaseOrderProcessforbzl : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Returns true as soon as the query yields at least one row in any table, and false when
        /// it yields no rows or the DataSet is null. The callers use it as a probe to choose the
        /// ten-digit counter format. The first column of that first row is cast to string, so a
        /// non-string or DBNull value there throws InvalidCastException instead of returning.
        /// </summary>
        private bool isZeroBill(string sqlStr)
        {
            bool result = false;
            DataSet ds = SqlProcessor.readDataSetDataFromDB(sqlStr, 30);
            if (ds == null)
            {
                return result;
            }
            foreach (System.Data.DataTable dt in ds.Tables)
            {
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    foreach (System.Data.DataColumn dc in dt.Columns)
                    {
                        string val = (string)dr[dc];
                        result = true;
                        break;
                    }
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Builds the next date-based number: a two-character prefix, today's yyMMdd and a
        /// four-digit counter. Example: newest billnono "AB" + today + "0041" gives "AB" + today +
        /// "0042" as return value and innerOrderId, and "AB" + "JD" + today + "0042" as orderId
        /// when sheetType is "JD". Returns "" without touching the ref arguments only when the
        /// DataSet is null.
        /// </summary>
        private string getNewBiLLNoNoForbzl(string sheetType, ref string innerOrderId, ref string orderId)
        {
            string sql = "";
            // The sheet type picks the header table to read: JD, JR and GO each map to their own
            // table, and every other value, including "JJ", falls through to jhjh_h.
            if (sheetType == "JD")
            {
                sql = "select top 1 billnono from jhdd_h order by billnono desc";
            }
            else if (sheetType == "JR")
            {
                sql = "select top 1 billnono from jhrk_h order by billnono desc";
            }
            else if (sheetType == "GO")
            {
                sql = "select top 1 billnono from good_h order by billnono desc";
            }
            else
            {
                sql = "select top 1 billnono from jhjh_h order by billnono desc";
            }
            DataSet ds = SqlProcessor.readDataSetDataFromDB(sql, 30);
            if (ds == null)
            {
                return "";
            }
            string oldBillNo = "";
            // Only the first column of each row is read, and top 1 returns at most one row, so
            // oldBillNo ends as the newest stored number or stays empty.
            foreach (System.Data.DataTable dt in ds.Tables)
            {
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    foreach (System.Data.DataColumn dc in dt.Columns)
                    {
                        oldBillNo = (string)dr[dc];
                        break;
                    }
                }
            }
            if (oldBillNo.Equals(""))
            {
                // With no prior number the seed carries today's date and counter 0000, so the date
                // test below matches and the first issued number is YD + today + 0001.
                oldBillNo = "YD" + DateTime.Now.ToString("yyMMdd") + "0000";
            }
            string strPiFix = oldBillNo.Substring(0, 2);
            // The middle segment is everything between the two-character prefix and the four-digit
            // tail, so a stored number whose length is not 12 gives a segment that never equals
            // the six-digit date and the counter restarts.
            string strDateTime = oldBillNo.Substring(2, oldBillNo.Length - 2-4);
            string strNo = oldBillNo.Substring(oldBillNo.Length - 4, 4);
            string strNow = DateTime.Now.ToString("yyMMdd");
            // The same day continues the counter and any other day restarts it at 0001. int.Parse
            // throws FormatException on a non-numeric tail, and past 9999 the padded value grows
            // to five digits.
            if(strNow == strDateTime)
            {
                int no = int.Parse(strNo);
                no++;
                strNo = no.ToString().PadLeft(4, '0');
            }
            else
            {
                strNow = DateTime.Now.ToString("yyMMdd");
                strNo = "0001";
            }
            string newBillno = strPiFix + strNow + strNo;
            innerOrderId = strPiFix + strNow + strNo;
            // orderId differs from innerOrderId only by the sheet type inserted after the prefix.
            orderId = strPiFix + sheetType + strNow + strNo;
            return newBillno;
        }
        /// <summary>
        /// Builds the next counter-only number: a two-character prefix plus a ten-digit zero-padded
        /// counter, with no date. For JD, JR and the default case the query is the same configured
        /// SQL string the Before hooks used as a probe. GO uses a fixed query limited to numbers
        /// whose third and fourth characters are 00. Example: "AB0000000041" becomes
        /// "AB0000000042", and orderId becomes "ABJR0000000042" for sheetType "JR".
        /// </summary>
        private string getNewBiLLNoNoForbzl_other(string sheetType, ref string innerOrderId, ref string orderId)
        {
            string sql = "";
            if (sheetType == "JD")
            {
                sql = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            else if (sheetType == "JR")
            {
                sql = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            }
            else if (sheetType == "GO")
            {
                sql = "select top 1 billnono from good_h where billnono like '__00%' order by billnono desc";
            }
            else
            {
                sql = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            }
            // As in the date-based builder, a null DataSet returns "" and leaves the ref arguments
            // unchanged.
            DataSet ds = SqlProcessor.readDataSetDataFromDB(sql, 30);
            if (ds == null)
            {
                return "";
            }
            string oldBillNo = "";
            foreach (System.Data.DataTable dt in ds.Tables)
            {
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    foreach (System.Data.DataColumn dc in dt.Columns)
                    {
                        oldBillNo = (string)dr[dc];
                        break;
                    }
                }
            }
            string strPiFix = "";
            string strNo = "";
            // When nothing is found the prefix is YD and the counter starts at "1", which the
            // increment below turns into 2, giving "YD0000000002".
            if (oldBillNo.Equals(""))
            {
                strPiFix = "YD";
                strNo = "1";
            }
            else
            {
                strPiFix = oldBillNo.Substring(0, 2);
                // Substring(2, 10) needs at least 12 characters in the stored number or throws
                // ArgumentOutOfRangeException; any characters after the twelfth are ignored.
                strNo = oldBillNo.Substring(2, 10);
            }
            // The counter is parsed as a 32-bit int, so ten digits above 2147483647 throw
            // OverflowException, as does any non-numeric text.
            int no = int.Parse(strNo);
            no++;
            strNo = no.ToString().PadLeft(10, '0');
            string newBillno = strPiFix + strNo;
            innerOrderId = strPiFix + strNo;
            orderId = strPiFix + sheetType + strNo;
            return newBillno;
        }

        /// <summary>
        /// Allocates the purchase plan number ("JJ") into the inherited jjInnerOrderId and
        /// jjOrderId and copies both into jOrder so later placeholder replacement can use them. An
        /// empty SqlStrForUpdatePchShtDetail forces the date-based format. Otherwise that query is
        /// run as a probe, and any returned row selects the counter-only format, which reads the
        /// newest number with the same string.
        /// </summary>
        public override void BeforePchPlan(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //采购计划生成新单号
            try
            {
                if (! SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
                {
                    if (isZeroBill(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail))
                    {
                        this.getNewBiLLNoNoForbzl_other("JJ", ref jjInnerOrderId, ref jjOrderId);
                    }
                    else
                    {
                        this.getNewBiLLNoNoForbzl("JJ", ref jjInnerOrderId, ref jjOrderId);
                    }
                }
                else
                {
                    this.getNewBiLLNoNoForbzl("JJ", ref jjInnerOrderId, ref jjOrderId);
                }
                debugLog.displayLog("取到的采购计划新单号：" + this.jjInnerOrderId, "");
                // Both the debug log and OperationRecord record only the inner number, not
                // orderId.
                OperationRecord += "  取到的采购计划新单号：" + this.jjInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购计划新单号出现异常：" + ex.Message, "");
                // The rethrown exception carries only the original message with a prefix, not the
                // original exception object.
                throw new Exception("取采购计划新单号出现异常:" + ex.Message);
            }
            // A helper that returns early on a null DataSet leaves the ref fields as they were, so
            // this check then tests their earlier values.
            if (jjInnerOrderId.Equals("") || jjOrderId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。", "");
                throw new Exception("采购计划生成的新单号为空。。。");
            }
            jOrder["jjInnerOrderId"] = jjInnerOrderId;
            jOrder["jjOrderId"] = jjOrderId;
        }

        /// <summary>
        /// Same sequence as BeforePchPlan for purchase records ("JD"), with
        /// SqlStrForInsertPchShtOtherItem as both probe and counter query, filling jdInnerOrderId
        /// and jdOrderId.
        /// </summary>
        public override void BeforeOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // 采购记录生成新单号
            try
            {
                if (!SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem.Equals(""))
                {
                    if (isZeroBill(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem))
                    {
                        this.getNewBiLLNoNoForbzl_other("JD", ref jdInnerOrderId, ref jdOrderId);
                    }
                    else
                    {
                        this.getNewBiLLNoNoForbzl("JD", ref jdInnerOrderId, ref jdOrderId);
                    }
                }
                else
                {
                    this.getNewBiLLNoNoForbzl("JD", ref jdInnerOrderId, ref jdOrderId);
                }
                debugLog.displayLog("取到的采购记录新单号：" + this.jdInnerOrderId, "");
                OperationRecord += "  取到的采购记录新单号：" + this.jdInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + ex.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + ex.Message);
            }
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }

        /// <summary>
        /// Same sequence for receiving ("JR"), with SqlStrForUpdatePchShtOtherItem as both probe
        /// and counter query, filling jrInnerOrderId and jrOrderId.
        /// </summary>
        public override void BeforePchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                if (!SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem.Equals(""))
                {
                    if (isZeroBill(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem))
                    {
                        this.getNewBiLLNoNoForbzl_other("JR", ref jrInnerOrderId, ref jrOrderId);
                    }
                    else
                    {
                        this.getNewBiLLNoNoForbzl("JR", ref jrInnerOrderId, ref jrOrderId);
                    }
                }
                else
                {
                    this.getNewBiLLNoNoForbzl("JR", ref jrInnerOrderId, ref jrOrderId);
                }
                debugLog.displayLog("取到的收货管理新单号：" + this.jrInnerOrderId, "");
                OperationRecord += "  取到的收货管理新单号：" + this.jrInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);
            }
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");

            }
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }

        /// <summary>
        /// Finds the business database by connecting to master on the local default SQL Server
        /// instance. Candidates are user databases that contain a user table named XSPS_H. A single
        /// candidate wins. With several, the only one holding XSPS_H rows dated today by
        /// BILL_HEDATE wins; otherwise names containing "lx" are dropped, and the sole survivor or
        /// the one with the most XSPS_H rows is chosen. Any exception, including having no
        /// candidate, is logged and yields "".
        /// </summary>
        public override string getOfficialDbName()
        {
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));

            string DBName = "";
            // A newly constructed SqlConnection is Closed, so this branch runs on every call.
            if (conn.State.ToString() == "Closed")
            {
                try
                {
                    conn.Open();
                    ArrayList DBNameList = new ArrayList();
                    ArrayList qsDBName = new ArrayList();
                    ArrayList credsDBName = new ArrayList();
                    DataTable dt = new DataTable();
                    SqlDataAdapter sda = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (sda)
                    {
                        sda.Fill(dt);
                    }
                    foreach (DataRow r in dt.Rows)
                    {
                        DBNameList.Add(r["name"]);
                    }
                    foreach (string n in DBNameList)
                    {
                        // The listed system and sample databases are skipped; every other name is
                        // probed.
                        if (n != "master" && n != "model" && n != "msdb" && n != "Northwind" && n != "pubs" && n != "tempdb")//去掉sql自带的数据库
                        {
                            // Closing brackets in the name are doubled so it stays valid inside [
                            // ] quoting. The query counts user tables named XSPS_H, and a count of
                            // exactly 1 marks the database as a candidate.
                            string sql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='XSPS_H'", n.Replace("]", "]]"));
                            DataTable dt1 = new DataTable();
                            SqlDataAdapter sda1 = new SqlDataAdapter(sql, conn);
                            lock (sda)
                            {
                                sda1.Fill(dt1);
                            }
                            foreach (DataRow dr1 in dt1.Rows)
                            {
                                if (dr1[0].ToString().Equals("1"))
                                {
                                    qsDBName.Add(n);
                                }
                            }

                        }
                    }
                    // With zero candidates the else branch reads qsDBName[0], which throws
                    // ArgumentOutOfRangeException and ends in the catch returning "".
                    if (qsDBName.Count > 1)
                    {
                        foreach (string n in qsDBName)
                        {
                            // datediff(day, BILL_HEDATE, getdate())=0 counts rows whose
                            // BILL_HEDATE falls on the server's current day.
                            string sql = string.Format("select COUNT(*) from [{0}]..XSPS_H where datediff(day,BILL_HEDATE,getdate())=0", n.Replace("]", "]]"));
                            DataTable dt1 = new DataTable();
                            SqlDataAdapter sda1 = new SqlDataAdapter(sql, conn);
                            lock (sda)
                            {
                                sda1.Fill(dt1);
                            }
                            foreach (System.Data.DataRow dr1 in dt1.Rows)
                            {
                                if (int.Parse(dr1[0] == null ? "0" : dr1[0].ToString()) > 0)
                                {
                                    credsDBName.Add(n);
                                }
                            }
                        }
                        // Exactly one database with today's rows decides the result; zero or
                        // several fall through to the name filter and the row-count comparison.
                        if (credsDBName.Count == 1)
                        {
                            DBName = credsDBName[0].ToString();
                        }
                        else
                        {
                            for (int i = 0; i < qsDBName.Count; i++)
                            {
                                if (qsDBName[i].ToString().Contains("lx"))
                                {
                                    // Decrementing i after RemoveAt keeps the loop from skipping
                                    // the element that shifts into the removed slot.
                                    qsDBName.RemoveAt(i--);
                                }
                            }
                            if (qsDBName.Count == 1)
                            {
                                DBName = qsDBName[0].ToString();
                            }
                            else
                            {
                                // Counts are compared with strict greater-than, so a tie keeps the
                                // earlier database and all-zero counts keep index 0. If the filter
                                // removed every name, qsDBName[0] below throws and the catch
                                // returns "".
                                int max = 0;
                                int index = 0;
                                for (int j = 0; j < qsDBName.Count; j++)
                                {
                                    string DBNames = qsDBName[j].ToString();
                                    string sql = string.Format("select COUNT(*) from [{0}]..XSPS_H", DBNames.Replace("]", "]]"));
                                    DataTable dt1 = new DataTable();
                                    SqlDataAdapter sda1 = new SqlDataAdapter(sql, conn);
                                    lock (sda)
                                    {
                                        sda1.Fill(dt1);
                                    }
                                    int creds = int.Parse(dt1.Rows[0][0] == null ? "0" : dt1.Rows[0][0].ToString());
                                    if (creds > max)
                                    {
                                        max = creds;
                                        index = j;
                                    }
                                }
                                DBName = qsDBName[index].ToString();
                            }
                        }
                    }
                    else
                    {
                        DBName = qsDBName[0].ToString();
                    }
                    return DBName;
                }
                catch (Exception ex)
                {
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getBZLOfficialDbName");
                    return "";
                }
                finally
                {
                    // The finally block closes the connection on both success and failure, after
                    // the return value is computed.
                    conn.Close();
                }
            }
            return null;
        }

        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// Creates drug information from requstObj["data"] by running the configured
        /// SqlStrForCreateDrugInfo inside its own transaction. jOrder is the same JObject as
        /// requstObj["data"], so the go number fields written here are visible to the caller.
        /// Returns true only when the statement affected at least one row. A zero count is logged,
        /// still committed and returns false; any exception rolls back and is rethrown as a new
        /// Exception with the original message.
        /// </summary>
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool result = false;
            JObject jOrder = (JObject)requstObj["data"];
            string sql = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;
            // The go fields are reset to "" first, so a template that uses them without triggering
            // number generation gets empty values rather than stale ones.
            jOrder["goInnerOrderId"] = "";
            jOrder["goOrderId"] = "";
            string goInnerOrderId = "";
            string goOrderId = "";
            // A number is generated only when the template mentions good_h in any letter case and
            // contains the placeholder VAL_goInnerOrderId exactly as written.
            if (sql.ToLower().Contains("good_h") && sql.Contains("VAL_goInnerOrderId"))
            {
                // The probe looks for a stored number whose third to sixth characters are 0000; a
                // hit selects the ten-digit counter format, whose own query uses the wider '__00%'
                // pattern.
                if (isZeroBill("select top 1 billnono from good_h where billnono like '__0000%' order by billnono desc"))
                {
                    this.getNewBiLLNoNoForbzl_other("GO", ref goInnerOrderId, ref goOrderId);
                }
                else
                {
                    this.getNewBiLLNoNoForbzl("GO", ref goInnerOrderId, ref goOrderId);
                }
                jOrder["goInnerOrderId"] = goInnerOrderId;
                jOrder["goOrderId"] = goOrderId;
            }

            System.Data.IDbConnection sqlConn = null;
            System.Data.IDbCommand sqlCmd = null;
            // The connection and command arrive through the ref arguments. The transaction is
            // attached to the command before any statement runs on it.
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            IDbTransaction trans = sqlConn.BeginTransaction();
            sqlCmd.Transaction = trans;
            try
            {
                // Placeholders in the template are filled from jOrder alone; no detail object is
                // passed.
                sql = JsonProcess.replaceStr(sql, jOrder, null, "药品首营资料创建");
                sqlCmd.CommandText = sql;
                int recordNumber = 0;
                try
                {
                    recordNumber = sqlCmd.ExecuteNonQuery(); 
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + jOrder.ToString(), "");
                    throw ex;
                }
                // Zero affected rows is not treated as an error: result stays false but the commit
                // still runs.
                if (recordNumber <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + jOrder.ToString(), ""); 
                }
                else
                {
                    result = true;
                }
                trans.Commit();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Commit Exception Type: {0}", ex.GetType());
                System.Console.WriteLine("  Message: {0}", ex.Message);
                debugLog.displayLog(ex.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + ex.Message, "proCreatDrugInfo");
                // A rollback failure is logged and swallowed, so the caller always sees the first
                // exception's message.
                try
                {
                    trans.Rollback();
                }
                catch (Exception ex2)
                {
                    System.Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    System.Console.WriteLine("  Message: {0}", ex2.Message);
                    debugLog.displayLog(ex2.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex2.Message, "proCreatDrugInfo");
                }
                result = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                // The connection is closed only after commit or rollback has run.
                if (sqlConn != null)
                    sqlConn.Close();
            }
            return result;
        }
    }

    /// <summary>
    /// Variant that checks supplier consistency before inserts and runs the receiving templates
    /// itself instead of allocating bill numbers.
    /// </summary>
    class PurchaseOrderProcessforbz : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Rejects the insert with a modal message box and an exception when t_gjrk has any row
        /// whose bz differs from this order's providerCode, or when the entries in tempData do not
        /// all share one providerCode.
        /// </summary>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            //每次入库的订单必须来自添加订单的同一个供应商
            String checkStr = "";   //用于对比控制的供应商是否来自统一供应商
            // Single quotes in the provider code are doubled so the value stays one SQL literal.
            // GetResultStrinFormSQL must return an integer string or int.Parse throws.
            if (int.Parse(GetResultStrinFormSQL("Select count(*) from t_gjrk where bz<>'" + jOrder["providerCode"].ToString().Replace("'", "''") + "'")) > 0)
            {
                // The box is shown before the throw and blocks until dismissed;
                // ServiceNotification lets it appear without an owner window.
                System.Windows.Forms.MessageBox.Show("系统存在还没审核的入库单，请先审核！", "系统提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                throw new Exception("系统存在还没审核的入库单，请先审核！");
            }
            // Each element of tempData is cast to JObject, so a non-object element throws
            // InvalidCastException. The first providerCode seen becomes the reference; if that
            // value is the empty string, the next entry supplies it instead.
            foreach (JObject requstObj in tempData)
            {
                if (checkStr == "")
                {
                    checkStr = requstObj["providerCode"].ToString();
                }
                if (requstObj["providerCode"].ToString() != checkStr)
                {
                    System.Windows.Forms.MessageBox.Show("请选择同一个供应商,多选的供应商编号为：" + requstObj["providerCode"], "系统提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                    throw new Exception("一次入库不能选择不同供应商");
                }
            }

        }
        /// <summary>
        /// Overrides the receiving hook with logging only, so this variant allocates no JR number.
        /// </summary>
        public override void BeforePchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            debugLog.displayLog("执行收货管理", "");
        }
        /// <summary>
        /// Runs up to four configured templates on the caller's command in a fixed order: the
        /// header insert once, then the detail insert and detail update for each detail, then the
        /// header update once. An empty template is skipped. Example: the header insert affects 1
        /// row and two details insert 1 row each, so the method returns 1, the last detail insert's
        /// count. Update counts are never returned.
        /// </summary>
        public override int proOrderInsertForPchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            string sql = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string sqlDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string sqlUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string sqlDetailUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
            String sqlForSql = sql;
            String sqlDetailForSql = sqlDetail;
            String sqlUpdateForSql = sqlUpdate;
            string sqlDetailUpdateForSql = sqlDetailUpdate;
            // orderId must convert to int or the cast throws before any SQL runs; it appears only
            // in log messages.
            int orderId = (int)jOrder["orderId"];
            int recordNumber = 0;
            int retRowUpdate = 0;
            if (!string.IsNullOrEmpty(sql))
            {
                //---替换sql语句
                sqlForSql = JsonProcess.replaceStr(sqlForSql, jOrder, null, "收货管理 汇总插入");

                sqlCmd.CommandText = sqlForSql;
                try
                {
                    // A template containing semicolons is split, and each non-empty piece runs
                    // separately on the same command, so recordNumber keeps only the last piece's
                    // count.
                    if (sqlForSql.Contains(";"))
                    {
                        string[] sqls = sqlForSql.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        recordNumber = 0;
                        for (int j = 0; j < sqls.Length; j++)
                        {
                            sqlCmd.CommandText = sqls[j];
                            recordNumber = 0;
                            try
                            {
                                recordNumber = sqlCmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                debugLog.displayLog("插入收货汇总表 异常信息是：" + ex.Message, "");
                                throw ex;
                            }
                        }
                    }
                    else
                    {
                        recordNumber = sqlCmd.ExecuteNonQuery();
                    }
                    retRowUpdate = recordNumber;

                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "");
                    debugLog.displayLog(("异常订单号为：" + orderId), "");
                    // The inner catch has already logged the piece's error. This wrapper adds the
                    // full replaced SQL, not just the failing piece.
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlForSql);
                }
                // Restoring the raw template matters because replaceStr's output was written into
                // the same variable.
                sqlForSql = sql;
            }

            // jOrder["details"] must exist and hold objects, or the loop or cast throws; with no
            // details only the header templates run.
            foreach (JObject goods in jOrder["details"])
            {
                string drugCode = goods["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlDetail))
                {
                    //---替换sql语句
                    sqlDetailForSql = JsonProcess.replaceStr(sqlDetailForSql, jOrder, goods, "收货管理 明细插入");

                    sqlCmd.CommandText = sqlDetailForSql;
                    try
                    {
                        if (sqlDetailForSql.Contains(";"))
                        {
                            string[] sqls = sqlDetailForSql.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            // Detail insert counts overwrite retRowUpdate, so after the loop it
                            // holds the count of the last statement of the last detail's insert.
                            retRowUpdate = 0;
                            for (int j = 0; j < sqls.Length; j++)
                            {
                                sqlCmd.CommandText = sqls[j];
                                retRowUpdate = 0;
                                try
                                {
                                    retRowUpdate = sqlCmd.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    debugLog.displayLog("插入收货明细表 异常信息是：" + ex.Message, "");
                                    throw ex;
                                }
                            }
                        }
                        else
                        {
                            retRowUpdate = sqlCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlDetailForSql);
                    }
                    // Restoring the raw template after each detail makes the next goods row get
                    // fresh placeholders instead of the first row's substituted text.
                    sqlDetailForSql = sqlDetail;
                }
                if (!string.IsNullOrEmpty(sqlDetailUpdate))
                {
                    //---替换sql语句
                    sqlDetailUpdateForSql = JsonProcess.replaceStr(sqlDetailUpdateForSql, jOrder, goods, "收货管理 明细更新");

                    // Detail update counts go to recordNumber and never affect the return value.
                    sqlCmd.CommandText = sqlDetailUpdateForSql;
                    try
                    {
                        if (sqlDetailUpdateForSql.Contains(";"))
                        {
                            string[] sqls = sqlDetailUpdateForSql.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            recordNumber = 0;
                            for (int j = 0; j < sqls.Length; j++)
                            {
                                sqlCmd.CommandText = sqls[j];
                                recordNumber = 0;
                                try
                                {
                                    recordNumber = sqlCmd.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    debugLog.displayLog("更新收货明细表 异常信息是：" + ex.Message, "");
                                    throw ex;
                                }
                            }
                        }
                        else
                        {
                            recordNumber = sqlCmd.ExecuteNonQuery();
                        }

                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlDetailUpdateForSql);
                    }
                    // Same reset as for the detail insert, so each goods row starts from the raw
                    // update template.
                    sqlDetailUpdateForSql = sqlDetailUpdate;
                }
            }
            // The header update runs after every detail, so it sees the rows written above through
            // the same command and connection.
            if (!string.IsNullOrEmpty(sqlUpdate))
            {
                // ---替换sql语句
                sqlUpdateForSql = JsonProcess.replaceStr(sqlUpdateForSql, jOrder, null, "收货管理 汇总更新");

                sqlCmd.CommandText = sqlUpdateForSql;
                try
                {
                    if (sqlUpdateForSql.Contains(";"))
                    {
                        string[] sqls = sqlUpdateForSql.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        recordNumber = 0;
                        for (int j = 0; j < sqls.Length; j++)
                        {
                            sqlCmd.CommandText = sqls[j];
                            recordNumber = 0;
                            try
                            {
                                recordNumber = sqlCmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                debugLog.displayLog("更新收货汇总表 异常信息是：" + ex.Message, "");
                                throw ex;
                            }
                        }
                    }
                    else
                    {
                        recordNumber = sqlCmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlUpdateForSql);
                }
                sqlUpdateForSql = sqlUpdate;
            }
            // Holds the header insert's count only when no detail insert ran; otherwise it holds
            // the last detail insert's count.
            return retRowUpdate;
        }

        /// <summary>
        /// Names t_header and its rkrq column as this variant's working table and time column for
        /// the base class.
        /// </summary>
        protected override JObject getUsingTable()
        {
            JObject jb = new JObject();
            jb["UsingTableName"] = "t_header";
            jb["TimeColumnName"] = "rkrq";
            return jb;
        }

        /// <summary>
        /// Returns SqlStrForUpdatePchShtDetail as the new-drug-code query; the bzl variant uses the
        /// same setting as a bill-number probe.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
    }

    /// <summary>
    /// Variant that overrides only the new-drug-code query and the database detection.
    /// </summary>
    class PurchaseOrderProcessforshhd : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
        /// <summary>
        /// Same detection algorithm as the bzl variant, keyed on a u_sale_m table and its finaltime
        /// column. Any exception, including having no candidate, is logged and yields "".
        /// </summary>
        public override string getOfficialDbName()
        {
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));

            string DBName = "";
            if (conn.State.ToString() == "Closed")
            {
                try
                {
                    conn.Open();
                    ArrayList DBNameList = new ArrayList();
                    ArrayList qsDBName = new ArrayList();
                    ArrayList credsDBName = new ArrayList();
                    DataTable dt = new DataTable();
                    SqlDataAdapter sda = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (sda)
                    {
                        sda.Fill(dt);
                    }
                    foreach (DataRow r in dt.Rows)
                    {
                        DBNameList.Add(r["name"]);
                    }
                    foreach (string n in DBNameList)
                    {
                        if (n != "master" && n != "model" && n != "msdb" && n != "Northwind" && n != "pubs" && n != "tempdb")//去掉sql自带的数据库
                        {
                            // A database becomes a candidate when exactly one user table named
                            // u_sale_m exists in it.
                            string sql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='u_sale_m'", n.Replace("]", "]]"));
                            DataTable dt1 = new DataTable();
                            SqlDataAdapter sda1 = new SqlDataAdapter(sql, conn);
                            lock (sda)
                            {
                                sda1.Fill(dt1);
                            }
                            foreach (DataRow dr1 in dt1.Rows)
                            {
                                if (dr1[0].ToString().Equals("1"))
                                {
                                    qsDBName.Add(n);
                                }
                            }

                        }
                    }
                    // Zero candidates make qsDBName[0] in the else branch throw, so the catch
                    // returns "".
                    if (qsDBName.Count > 1)
                    {
                        foreach (string n in qsDBName)
                        {
                            // Counts u_sale_m rows whose finaltime falls on the server's current
                            // day.
                            string sql = string.Format("select COUNT(*) from [{0}]..u_sale_m  where datediff(day,finaltime,getdate())=0", n.Replace("]", "]]"));
                            DataTable dt1 = new DataTable();
                            SqlDataAdapter sda1 = new SqlDataAdapter(sql, conn);
                            lock (sda)
                            {
                                sda1.Fill(dt1);
                            }
                            foreach (System.Data.DataRow dr1 in dt1.Rows)
                            {
                                if (int.Parse(dr1[0] == null ? "0" : dr1[0].ToString()) > 0)
                                {
                                    credsDBName.Add(n);
                                }
                            }
                        }
                        // Exactly one database with today's rows decides the result; zero or
                        // several fall through to the name filter.
                        if (credsDBName.Count == 1)
                        {
                            DBName = credsDBName[0].ToString();
                        }
                        else
                        {
                            for (int i = 0; i < qsDBName.Count; i++)
                            {
                                if (qsDBName[i].ToString().Contains("lx"))
                                {
                                    // Decrementing i keeps the element shifted into the removed
                                    // slot from being skipped.
                                    qsDBName.RemoveAt(i--);
                                }
                            }
                            if (qsDBName.Count == 1)
                            {
                                DBName = qsDBName[0].ToString();
                            }
                            else
                            {
                                // Strict greater-than keeps the earlier database on ties and index
                                // 0 when all counts are zero.
                                int max = 0;
                                int index = 0;
                                for (int j = 0; j < qsDBName.Count; j++)
                                {
                                    string DBNames = qsDBName[j].ToString();
                                    string sql = string.Format("select COUNT(*) from [{0}]..u_sale_m", DBNames.Replace("]", "]]"));
                                    DataTable dt1 = new DataTable();
                                    SqlDataAdapter sda1 = new SqlDataAdapter(sql, conn);
                                    lock (sda)
                                    {
                                        sda1.Fill(dt1);
                                    }
                                    int creds = int.Parse(dt1.Rows[0][0] == null ? "0" : dt1.Rows[0][0].ToString());
                                    if (creds > max)
                                    {
                                        max = creds;
                                        index = j;
                                    }
                                }
                                DBName = qsDBName[index].ToString();
                            }
                        }
                    }
                    else
                    {
                        DBName = qsDBName[0].ToString();
                    }
                    return DBName;
                }
                catch (Exception ex)
                {
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    conn.Close();
                }
            }
            // Reached only if the connection was not Closed, and it returns "" where the bzl
            // variant returns null.
            return "";
        }
    }

    /// <summary>
    /// Variant that lengthens the command timeout before inserts and names u_sale_m as its working
    /// table.
    /// </summary>
    class PurchaseOrderProcessforhd : PurchaseOrderProcessBase
    {
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            // The timeout is set on the shared command that was passed in, so it applies to every
            // later statement run through that command, not just this hook.
            sqlCmd.CommandTimeout = 300;//设置查询超时时间为300秒
        }
        protected override string GetSqlforNewDrugCode()
        {
            // Returns SqlStrForUpdatePchShtOtherItem as the new-drug-code query; the bzl variant
            // uses this setting for JR bill numbers.
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
        }

        /// <summary>
        /// Names u_sale_m and its finaltime column as this variant's working table and time column
        /// for the base class.
        /// </summary>
        protected override JObject getUsingTable()
        {
            JObject jb = new JObject();
            jb["UsingTableName"] = "u_sale_m";
            jb["TimeColumnName"] = "finaltime";
            return jb;
        }
    }
}
