/*
 * Assigns document numbers for three kinds of sheet, BHS, CGD and RKD, and creates drug records
 * for one store variant. proOrderBeforeInsert first resolves machineNum from t_sys_zd. Each
 * Before* hook then reads a machine-scoped serial from t_sys_bill, seeding a row when none exists,
 * and also builds a dated sequence id from the matching master table. Both values are written into
 * jOrder. The hooks depend on machineNum, so they use the "101" default unless
 * proOrderBeforeInsert ran earlier on this instance. proCreatDrugInfo opens its own connection,
 * derives category fields and a new drug code from the request, and runs the configured insert
 * inside a transaction.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Management;
using System.Security.Cryptography;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforzlc : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Reassigned on every proOrderBeforeInsert; it keeps this default only when the hooks run
        /// before that call.
        /// </summary>
        private string machineNum = "101";

        /// <summary>
        /// Grows with every number obtained by this instance and is not cleared in this class; it
        /// is appended to the empty-number error messages as a trail of earlier results.
        /// </summary>
        private string strForSerialOrder = "";
        /// <summary>
        /// Holds the BHS serial parsed as int in BeforePchPlan.
        /// </summary>
        private int bshid;

        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)  //为订单预处理方法
        {
            // Colons in the MAC from SqlProcessor become dashes before matching sMacAddress, so
            // "00:1A:2B" is looked up as "00-1A-2B".
            string sqlstr = string.Format("SELECT j# FROM t_sys_zd WHERE  sMacAddress ='{0}'", SqlProcessor.GetMacAdress().Replace(":", "-"));

            machineNum = GetResultStrinFormSQL(sqlstr, sqlCmd);

            if (string.IsNullOrEmpty(machineNum))
            {
                // With no MAC match, any row is used; TOP 1 has no ORDER BY, so the database
                // decides which row that is.
                machineNum = GetResultStrinFormSQL("SELECT TOP 1 j# FROM t_sys_zd ", sqlCmd);
                if (string.IsNullOrEmpty(machineNum))
                {
                    debugLog.displayLog("获取机器号出错,随机生成机器号", "");

                    // Last resort: the same value as the field default.
                    machineNum = "101";
                }
            }
        }
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)  //为订单预处理方法
        {
            try
            {
                // The serial goes first into pchPlanSheetId and is checked below before that field
                // is reused for the dated id.
                pchPlanSheetId = getNewSheetIdByProcedureForBoYou("BHS", machineNum, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购入库单号：" + pchPlanSheetId, "");
                strForSerialOrder = strForSerialOrder + "  取到的采购入库单号：" + pchPlanSheetId;

            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            // An empty serial aborts with the accumulated trail of earlier numbers in the message.
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }

            jOrder["BHSSheetId"] = pchPlanSheetId;
            // Must be numeric and fit in int. A serial built from machine number 215 is
            // 2150000000, which exceeds 2147483647, so int.Parse throws OverflowException.
            bshid = int.Parse(pchPlanSheetId.Trim());
            pchPlanSheetId = getNewIdByProcedureForBoYou("BHS", sqlCmd, debugLog);
            jOrder["BHSId"] = pchPlanSheetId;
        }

        /// <summary>
        /// Same steps as BeforePchPlan for the CGD kind: the serial goes to CGDSheetId and the
        /// dated id to CGDId, with no int parse.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)  //为订单预处理方法
        {
            try
            {
                pchOrdTmpSheetId = getNewSheetIdByProcedureForBoYou("CGD", machineNum, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购入库单号：" + pchOrdTmpSheetId, "");
                strForSerialOrder = strForSerialOrder + "  取到的采购入库单号：" + pchOrdTmpSheetId;

            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            if (pchOrdTmpSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }

            jOrder["CGDSheetId"] = pchOrdTmpSheetId;
            pchOrdTmpSheetId = getNewIdByProcedureForBoYou("CGD", sqlCmd, debugLog);
            jOrder["CGDId"] = pchOrdTmpSheetId;
        }

        /// <summary>
        /// Same steps for the RKD kind: the serial goes to RKDSheetId and the dated id to RKDId.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)  //为订单预处理方法
        {
            try
            {
                pchTransSheetId = getNewSheetIdByProcedureForBoYou("RKD", machineNum, sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + pchTransSheetId, "");
                strForSerialOrder = strForSerialOrder + "  取到的收货单号：" + pchTransSheetId;

            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }

            jOrder["RKDSheetId"] = pchTransSheetId;
            pchTransSheetId = getNewIdByProcedureForBoYou("RKD", sqlCmd, debugLog);
            jOrder["RKDId"] = pchTransSheetId;
        }

        protected override JObject getUsingTable()  //更新时间列-表名
        {
            // This variant names table t_pos_syd with time column ct.
            return new JObject() { { "UsingTableName", "t_pos_syd" }, { "TimeColumnName", "ct" } };
        }
        protected override string GetSqlforNewDrugCode()
        {
            // The default text has {0} slots that proCreatDrugInfo fills through string.Format
            // with the LB category id. For LB "12" it matches 8-character sx# values starting with
            // "12" and returns the max plus one, or "120001" when none exist. A configured query
            // goes through string.Format as well, so literal braces in it must be doubled.
            if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "SELECT ISNULL(MAX(sx#)+1, '{0}'+'0001')   FROM  t_item_info  WHERE   LEFT(sx#,LEN(CONVERT(INT,'{0}'))) =  CONVERT(VARCHAR,CONVERT(INT,'{0}')) AND LEN(sx#)=8 ";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// Accepts every request unchanged and always returns true.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)//初始化药品信息 绑定货号
        {
            bool rtnValue = true;
            return rtnValue;
        }

        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)//校验药品信息
        {
            // No checks are made; the result is always true.
            bool rtnValue = true;

            return rtnValue;
        }

        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)//创建药品首营资料
        {
            // Returns true only when the insert affects at least one row. It returns false when no
            // row is affected, and that transaction is still committed. Failures are rethrown. The
            // "data" object inside requstObj is modified in place: goInnerOrderId, goOrderId, LB,
            // HS, JX and drugCode are written onto it.
            bool bResult = false;

            JObject jOrder = (JObject)requstObj["data"];//获取订单Json节点
            string strsql = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;

            jOrder["goInnerOrderId"] = "";  //记录该订单对应的内部订单号
            jOrder["goOrderId"] = "";  //记录该订单对应的内部订单号

            IDbConnection sqlConn = null;
            IDbCommand dbc = null;
            // The connection and command come back through ref arguments; every exit path below
            // closes the connection.
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref dbc);

            try
            {
                // A missing sorts array is replaced by an empty one, so the loop is skipped.
                // sortListId 1 sets LB and 2 sets HS from sortId, 3 sets JX from sortName, and
                // other values are ignored. Repeated list ids overwrite earlier ones.
                foreach (JObject sortItem in (JArray)jOrder["sorts"] ?? new JArray())
                {
                    if (Convert.ToString(sortItem["sortListId"]).Trim() == "1")
                    {
                        jOrder["LB"] = sortItem["sortId"].ToString();
                    }
                    else if (Convert.ToString(sortItem["sortListId"]).Trim() == "2")
                    {
                        jOrder["HS"] = sortItem["sortId"].ToString();
                    }
                    else if (Convert.ToString(sortItem["sortListId"]).Trim() == "3")
                    {
                        jOrder["JX"] = sortItem["sortName"].ToString();
                    }
                }
                string sortIdForSql = (string)jOrder["LB"];
                // Single quotes are doubled so the id stays inside the SQL string literals. With
                // no LB, the null argument is formatted as an empty string.
                string strsqlforDrugCode = string.Format(GetSqlforNewDrugCode(), sortIdForSql == null ? null : sortIdForSql.Replace("'", "''"));
                string drugcode = GetResultStrinFormSQL(strsqlforDrugCode, dbc);

                jOrder["drugCode"] = drugcode;
            }
            catch
            {
                // No transaction exists yet, so failure here only needs the connection closed
                // before rethrowing.
                sqlConn.Close();
                throw;
            }
            // The transaction begins only after the drug code lookup, so that lookup runs outside
            // it.
            IDbTransaction transaction = sqlConn.BeginTransaction();
            dbc.Transaction = transaction;
            try
            {
                // The template is filled from the order, including the LB, HS, JX and drugCode
                // values just set.
                strsql = JsonProcess.replaceStr(strsql, jOrder, null, "药品首营资料创建");

                dbc.CommandText = strsql;
                int resultNum = 0;

                try
                {
                    resultNum = dbc.ExecuteNonQuery();
                }
                catch (Exception ex)
                {

                    // The whole order JSON is logged, then the error passes to the outer handler,
                    // which rolls back.
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + jOrder.ToString(), "");
                    throw ex;

                }

                // Zero or negative affected rows are logged and reported as false, not as an
                // exception.
                if (resultNum <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + jOrder.ToString(), "");

                    bResult = false;
                }
                else
                {
                    bResult = true;
                }
                //Commit
                transaction.Commit();
            }
            catch (Exception setupException)
            {
                // The error is printed, logged and uploaded, then a rollback is attempted. A
                // rollback failure is only logged, and the original message is rethrown in a new
                // exception.
                Console.WriteLine("Commit Exception Type: {0}", setupException.GetType());
                Console.WriteLine("  Message: {0}", setupException.Message);
                debugLog.displayLog(setupException.Message,
                                  "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + setupException.Message, "proCreatDrugInfo");
                try
                {
                    transaction.Rollback();
                }
                catch (Exception threadException)
                {
                    Console.WriteLine("Rollback Exception Type: {0}", threadException.GetType());
                    Console.WriteLine("  Message: {0}", threadException.Message);
                    debugLog.displayLog(threadException.Message,
                                  "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + threadException.Message, "proCreatDrugInfo");
                }

                bResult = false;
                throw new Exception(setupException.Message);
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

            return bResult;
        }

        /// <summary>
        /// 获【单据号 特殊】
        /// </summary>
        private string getNewSheetIdByProcedureForBoYou(string type, string machineNum, IDbCommand dbc, Log debugLog)
        {
            // Reads the t_sys_bill row for this kind (BHS uses sb 7, CGD sb 1, any other type sb
            // 2) whose js# divided by 10000000 equals machineNum. For machine "101", js#
            // 1010000042 gives 101 and is returned. With no row, it returns "1010000000" and
            // inserts js# 1010000001 for that sb. The serial is not advanced in this method.
            string retVal = "";

            try
            {
                if ("BHS" == type)
                {
                    string strForGetSerialOrder = string.Format("select js# from t_sys_bill where sb =7 and js# / 10000000 ={0} ", machineNum);//t_sys_bill 取流水号
                    retVal = GetResultStrinFormSQL(strForGetSerialOrder, dbc);
                    if (string.IsNullOrEmpty(retVal))
                    {
                        retVal = machineNum + "0000000";
                        string sqlstr = string.Format(@"INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 7, {0} )", (Int32.Parse(retVal) + 1));
                        dbc.CommandText = sqlstr;
                        dbc.ExecuteNonQuery();
                    }

                    debugLog.displayLog(retVal, "");
                    return retVal;
                }
                else if ("CGD" == type)
                {
                    string strForGetSerialOrder = string.Format("select js# from t_sys_bill where sb =1 and js# / 10000000 ={0} ", machineNum);//t_sys_bill 取流水号
                    retVal = GetResultStrinFormSQL(strForGetSerialOrder, dbc);
                    if (string.IsNullOrEmpty(retVal))
                    {
                        retVal = machineNum + "0000000";
                        string sqlstr = string.Format(@"INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 1, {0} )", (Int32.Parse(retVal) + 1));
                        dbc.CommandText = sqlstr;
                        dbc.ExecuteNonQuery();
                    }

                    debugLog.displayLog(retVal, "");
                    return retVal;
                }
                else
                {
                    string strForGetSerialOrder = string.Format("select js# from t_sys_bill where sb =2 and js# / 10000000 ={0} ", machineNum);//t_sys_bill 取流水号
                    retVal = GetResultStrinFormSQL(strForGetSerialOrder, dbc);
                    if (string.IsNullOrEmpty(retVal))
                    {
                        retVal = machineNum + "0000000";
                        string sqlstr = string.Format(@"INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 2, {0} )", (Int32.Parse(retVal) + 1));
                        dbc.CommandText = sqlstr;
                        dbc.ExecuteNonQuery();
                    }

                    debugLog.displayLog(retVal, "");
                    return retVal;
                }
            }
            catch (Exception ex)
            {
                // The message is logged and rethrown with the original exception kept as the inner
                // one.
                debugLog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// 获【记录ID（除kernel表和対账4表））】
        /// </summary>
        public string getNewIdByProcedureForBoYou(string type, IDbCommand dbc, Log debugLog)
        {
            // Builds prefix + yyyymmdd (style 112) + a four-digit sequence. The sequence is one
            // more than the highest last-four value among today's numbers in the kind's master
            // table: t_bhd_master.bhno for BHS, t_dhd_master.dhno for CGD, t_rkd_master.rkno for
            // any other type. Only the first 11 characters are compared. If today's highest number
            // ends in "0041", the result ends in "0042", and with none today it ends in "0001".
            // Values below 1000 are zero-padded to four digits; 9999 plus one gives five digits
            // with no padding.
            string retVal = "";
            try
            {

                if ("BHS" == type)
                {
                    string sql = "SELECT 'BHS'+ CONVERT(VARCHAR,GETDATE(),112) + CASE WHEN  max ( substring ( bhno , Len ( bhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4 )))+1)     end  from t_bhd_master where Substring (bhno,1, 11 ) ='BHS'+ CONVERT(VARCHAR,GETDATE(),112) ";
                    retVal = GetResultStrinFormSQL(sql, dbc);
                    debugLog.displayLog(retVal, "");
                    return retVal;
                }
                else if ("CGD" == type)
                {
                    string sql = "SELECT 'CGD'+ CONVERT(VARCHAR,GETDATE(),112) + CASE WHEN  max ( substring ( dhno , Len ( dhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4 )))+1)     end  from t_dhd_master where Substring (dhno,1, 11 ) ='CGD'+ CONVERT(VARCHAR,GETDATE(),112) ";
                    retVal = GetResultStrinFormSQL(sql, dbc);
                    debugLog.displayLog(retVal, "");
                    return retVal;
                }
                else
                {
                    string sql = "SELECT 'RKD'+ CONVERT(VARCHAR,GETDATE(),112) + CASE WHEN  max ( substring ( rkno , Len ( rkno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4 )))+1)     end  from t_rkd_master where Substring (rkno,1, 11 ) ='RKD'+ CONVERT(VARCHAR,GETDATE(),112) ";
                    retVal = GetResultStrinFormSQL(sql, dbc);
                    debugLog.displayLog(retVal, "");
                    return retVal;
                }

            }
            catch (Exception ex)
            {
                // Logged, then rethrown with the original exception kept as the inner one.
                debugLog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
