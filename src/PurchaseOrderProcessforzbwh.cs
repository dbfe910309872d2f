/*
 * Gives a store variant its goods-receipt (purchase sheet) handling. BeforePchSht draws a monthly
 * PI number from the counter table and puts it into the order JSON. proOrderInsertForPchSht then
 * runs up to six configured SQL templates against the order and each of its details, all through
 * the caller's command, with the header first, the per-detail statements next and the header
 * update last. getNewBillNoNo and getOfficialDbName follow the same rules as in the sibling
 * variant: daily or monthly counters in sys_t_sheet_flow, and picking the local database that
 * holds live sales.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforzbwh : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            // The configured query wins. Whitespace-only configuration counts as absent.
            string sql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sql))
            {
                // The query adds one to the characters from the third onward of the highest
                // item_subno in the class, ignoring subnos with letters or characters in the
                // bracketed range. It pads the result to four digits, so 0023 becomes 0024. With
                // no match the code is the class plus 0001.
                sql= "select isnull((select  'VAL_sortId_1'+ right('0000'+cast((substring(max(item_subno),3,10)+1) as varchar),4) from  bi_t_item_info (nolock) where item_clsno='VAL_sortId_1' and (item_subno not like '%[a-z]%' and item_subno not like '%[吖-座]%') and item_no not in ('0','cf00000000001')),'VAL_sortId_1'+'0001')";
            }
            return sql;
        }

        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // "PI" draws from the month counter, so both ids have the form PI + 00 + yyMM + 00
                // + sequence. Unlike the stage hooks elsewhere, no empty-number check follows.
                getNewBillNoNo("PI", ref pchShtSheetDateId, ref pchShtSheetId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的进货新单号：" + pchShtSheetId, "");
                debugLog.displayLog("取到的进货新开单号：" + pchShtSheetDateId, "");
                OperationRecord += "  取到的进货新单号：" + pchShtSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取进货新单号出现异常：" + e.Message, "");
                throw new Exception("取进货新单号出现异常:" + e.Message);
            }
            // These keys must be set before proOrderInsertForPchSht runs, because its templates
            // are filled from the order JSON.
            jOrder["shtSheetId"] = pchShtSheetId;
            jOrder["shtSheetDateId"] = pchShtSheetDateId;
        }



        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Each template comes from configuration. An empty one disables its step, so any
            // subset of the six statements may run.
            string PchShtSql_OrderInsert = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string PchShtSql_detailInsert = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string PchShtSql_OtherItemInsert = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string PchShtSql_OrderUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string PchShtSql_detailUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string PchShtSql_OtherItemUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            string replacedPchShtSql_OrderInsert = PchShtSql_OrderInsert;
            string replacedPchShtSql_detailInsert = PchShtSql_detailInsert;
            string replacedPchShtSql_OtherItemInsert = PchShtSql_OtherItemInsert;
            string replacedPchShtSql_OrderUpdate = PchShtSql_OrderUpdate;
            string replacedPchShtSql_detailUpdate = PchShtSql_detailUpdate;
            string replacedPchShtSql_OtherItemUpdate = PchShtSql_OtherItemUpdate;
            int result = 0;
            // orderId must be present and convertible to int. It is used only in the log and
            // exception texts below.
            int orderId = (int)jOrder["orderId"];

            // The header insert runs once per order. Its affected-row count is the only value the
            // method returns.
            if (!string.IsNullOrEmpty(PchShtSql_OrderInsert))
            {
                replacedPchShtSql_OrderInsert = JsonProcess.replaceStr(replacedPchShtSql_OrderInsert, jOrder, null, "进货管理 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(replacedPchShtSql_OrderInsert, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + replacedPchShtSql_OrderInsert);
                }
                // Each replaced string is reset to its template after use. Without the reset, the
                // next detail would be substituted into SQL already filled for the previous
                // detail.
                replacedPchShtSql_OrderInsert = PchShtSql_OrderInsert;
            }

            // For each detail the order is: detail insert, other-item insert, detail update,
            // other-item update. Every element of details must be a JSON object with a drugCode.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(PchShtSql_detailInsert))
                {
                    // The template is filled from both the order and the current detail.
                    replacedPchShtSql_detailInsert = JsonProcess.replaceStr(replacedPchShtSql_detailInsert, jOrder, detail, "进货管理 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(replacedPchShtSql_detailInsert, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        // The first failing statement aborts the whole method. The message carries
                        // the executed SQL, and statements already run are not undone here.
                        throw new Exception("插入进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + replacedPchShtSql_detailInsert);
                    }
                    replacedPchShtSql_detailInsert = PchShtSql_detailInsert;
                }
                if (!string.IsNullOrEmpty(PchShtSql_OtherItemInsert))
                {
                    replacedPchShtSql_OtherItemInsert = JsonProcess.replaceStr(replacedPchShtSql_OtherItemInsert, jOrder, detail, "进货管理 其它明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(replacedPchShtSql_OtherItemInsert, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + replacedPchShtSql_OtherItemInsert);
                    }
                    replacedPchShtSql_OtherItemInsert = PchShtSql_OtherItemInsert;
                }
                if (!string.IsNullOrEmpty(PchShtSql_detailUpdate))
                {
                    replacedPchShtSql_detailUpdate = JsonProcess.replaceStr(replacedPchShtSql_detailUpdate, jOrder, detail, "进货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(replacedPchShtSql_detailUpdate, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + replacedPchShtSql_detailUpdate);
                    }
                    replacedPchShtSql_detailUpdate = PchShtSql_detailUpdate;
                }
                if (!string.IsNullOrEmpty(PchShtSql_OtherItemUpdate))
                {
                    replacedPchShtSql_OtherItemUpdate = JsonProcess.replaceStr(replacedPchShtSql_OtherItemUpdate, jOrder, detail, "进货管理 其它明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(replacedPchShtSql_OtherItemUpdate, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + replacedPchShtSql_OtherItemUpdate);
                    }
                    replacedPchShtSql_OtherItemUpdate = PchShtSql_OtherItemUpdate;
                }
            }

            // The header update runs after all details, so it can reflect rows inserted above.
            if (!string.IsNullOrEmpty(PchShtSql_OrderUpdate))
            {
                replacedPchShtSql_OrderUpdate = JsonProcess.replaceStr(replacedPchShtSql_OrderUpdate, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = replacedPchShtSql_OrderUpdate;
                try
                {
                    SqlProcessor.ExecuteCommd(replacedPchShtSql_OrderUpdate, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + replacedPchShtSql_OrderUpdate);
                }
                replacedPchShtSql_OrderUpdate = PchShtSql_OrderUpdate;
            }
            // The return value is 0 when no header-insert template is configured.
            return result;
        }

        private void getNewBillNoNo(String sheetType, ref String innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            string getNo = "";
            string Prefix = "";
            string sqlnewFort = "";

            // The sheet type picks the counter. PI reads a yymm row (style 12 cut to four
            // characters), and JD, JR and the default JH read a yymmdd row.
            if (sheetType == "JD")
            {
                getNo = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(6),GETDATE(),12) and sheet_id ='PO'";
                Prefix = "PO";
            }
            else if (sheetType == "JR")
            {
                getNo = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(6),GETDATE(),12) and sheet_id ='DH'";
                Prefix = "DH";
            }
            else if (sheetType == "GO")
            {
                getNo = "";
            }
            else if (sheetType == "PI")
            {
                getNo = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(4),GETDATE(),12) and sheet_id ='PI'";
                Prefix = "PI";
            }
            else
            {
                getNo = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(6),GETDATE(),12) and sheet_id ='JH'";
                Prefix = "JH";
            }
            // An empty result means the current period has no counter row yet.
            string Stno = GetResultStrinFormSQL(getNo, sqlCmd);
            string pnoStr = "";
            string generateNo = "";
            // PI numbers use 00 + yyMM + 00, and the others use 00 + yyMMdd. Either way the date
            // part is eight characters wide.
            if (Prefix == "PI")
            {
                pnoStr = DateTime.Now.ToString("yyMM");
                generateNo = pnoStr.ToString().PadLeft(6, '0') + "00";
            }
            else
            {
                pnoStr = DateTime.Now.ToString("yyMMdd");
                generateNo = pnoStr.ToString().PadLeft(8, '0');
            }

            // When the stored value is 7, the next sequence is 8, written as 008, and the row is
            // updated to 8. Values from 1000 upward keep all their digits.
            if (!Stno.Equals(""))
            {
                int getnoo = int.Parse(Stno);
                getnoo++;
                Stno = getnoo.ToString().PadLeft(3, '0');

                sqlnewFort = String.Format("update sys_t_sheet_flow SET sheet_value ={0} WHERE sheet_id ='{1}' AND sheet_date ='{2}'  ",
                      getnoo, Prefix, pnoStr);
            }
            else
            {
                // The first number of the period is 001, and a row holding 1 is inserted for it.
                Stno = "001";
                sqlnewFort = String.Format("INSERT INTO sys_t_sheet_flow ( sheet_id , sheet_date , sheet_value ) VALUES ( '{0}' , '{1}' , {2} )   ",
                   Prefix, pnoStr, 1);
            }

            // For example, PI + 00 + yyMM + 00 + 008 gives a 13-character number. Both ref outputs
            // get the same value.
            innerOrderId = Prefix + generateNo + Stno;
            orderId = Prefix + generateNo + Stno;

            int effectedRows = 0;
            try
            {
                debugLog.displayLog("生成单号：" + orderId, "");
                effectedRows = SqlProcessor.ExecuteCommd(sqlnewFort, sqlCmd);
                debugLog.displayLog("单号表更新影响条数：" + effectedRows, "");

                // An update or insert that affects no rows is logged, uploaded and thrown. The
                // catch then rewraps it with the SQL that was run.
                if (effectedRows <= 0)
                {
                    debugLog.displayLog(String.Format("单号表更新未成功 sql是：{0}", sqlnewFort), "");
                    SqlProcessor.uploadStoreErrorLog("单号表更新未成功,当前执行sql为：" + sqlnewFort, "getNewBiLLNoNo");
                    throw new Exception("单号表更新异常，影响条数为：" + effectedRows);
                }
            }
            catch (Exception e)
            {
                debugLog.displayLog("异常新单号为：" + orderId, "");
                throw new Exception("单号表更新出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlnewFort);
            }
        }

        public override string getOfficialDbName()
        {
            // The method connects to master on the local server to list all databases. A newly
            // created connection is closed, so the try branch runs.
            SqlConnection sqlconn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string OfficialDbName = "";
            if (sqlconn.State == ConnectionState.Closed)
            {
                try
                {
                    sqlconn.Open();
                    ArrayList AllDBName = new ArrayList();
                    ArrayList DBName_1 = new ArrayList();
                    ArrayList DBName_2 = new ArrayList();

                    DataTable DBNames = new DataTable();
                    SqlDataAdapter sqlDA1 = new SqlDataAdapter("select name from master..sysdatabases where status>=0", sqlconn);
                    lock (sqlDA1)
                    { sqlDA1.Fill(DBNames); }
                    foreach (DataRow dr in DBNames.Rows)
                    {
                        AllDBName.Add(dr["name"]);
                    }
                    foreach (string a in AllDBName)
                    {
                        // System and sample databases are excluded before checking for the sales
                        // table.
                        if (a == "master" || a == "model" || a == "msdb" || a == "Northwind" || a == "pubs" || a == "tempdb")
                        { continue; }
                        // Doubling closing brackets keeps the name inside its brackets. A count of
                        // 1 marks a database that owns a user table called pos_t_saleflow.
                        String checksqlstr = String.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_t_saleflow'", a.Replace("]", "]]"));

                        DataTable DBTname_1 = new DataTable();
                        lock (sqlDA1)
                        { new SqlDataAdapter(checksqlstr, sqlconn).Fill(DBTname_1); }
                        foreach (DataRow dr in DBTname_1.Rows)
                        {
                            if (dr[0].ToString().Equals("1"))
                            {
                                DBName_1.Add(a);
                            }
                        }
                    }
                    // With more than one candidate, the first filter keeps databases that have
                    // sales rows dated today or yesterday.
                    if (DBName_1.Count > 1)
                    {
                        foreach (string a in DBName_1)
                        {
                            string checkOperSqlStr = String.Format("select COUNT(*) from [{0}]..pos_t_saleflow where datediff(day,oper_date,getdate())=0 or datediff(day,oper_date,getdate())=1", a.Replace("]", "]]"));
                            DataTable DbTnameTemp = new DataTable();
                            lock (sqlDA1)
                            { new SqlDataAdapter(checkOperSqlStr, sqlconn).Fill(DbTnameTemp); }
                            foreach (DataRow dr in DbTnameTemp.Rows)
                            {
                                if (int.Parse(dr[0] == null ? "0" : dr[0].ToString()) > 0)
                                {
                                    DBName_2.Add(a);
                                }
                            }
                        }
                        // A single database with recent sales is chosen directly. Otherwise names
                        // containing "lx" are removed, and i is stepped back after each removal so
                        // the next element is still checked.
                        if (DBName_2.Count == 1)
                        {
                            OfficialDbName = DBName_2[0].ToString();
                        }
                        else
                        {
                            for (int i = 0; i < DBName_1.Count; i++)
                            {
                                if (DBName_1[i].ToString().Contains("lx"))
                                {
                                    DBName_1.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (DBName_1.Count == 1)
                            {
                                OfficialDbName = DBName_1[0].ToString();
                            }
                            else
                            {
                                // The fallback picks the candidate with the largest pos_t_saleflow
                                // row count. Only a strictly larger count replaces the current
                                // choice, so ties and all-zero counts keep the earlier or first
                                // entry.
                                int maxOperCount = 0, OperTemp_index = 0;
                                for (int i = 0; i < DBName_1.Count; i++)
                                {
                                    string DBName_1str = DBName_1[i].ToString();
                                    string opersql = String.Format("select COUNT(*) from [{0}]..pos_t_saleflow", DBName_1str.Replace("]", "]]"));
                                    DataTable opertimeall = new DataTable();
                                    lock (sqlDA1)
                                    { new SqlDataAdapter(opersql, sqlconn).Fill(opertimeall); }
                                    int tempcount = int.Parse(opertimeall.Rows[0][0] == null ? "0" : opertimeall.Rows[0][0].ToString());
                                    if (tempcount > maxOperCount)
                                    {
                                        maxOperCount = tempcount;
                                        OperTemp_index = i;
                                    }
                                }
                                OfficialDbName = DBName_1[OperTemp_index].ToString();
                            }
                        }
                    }
                    else
                    {
                        // This branch expects exactly one candidate. With zero, the index access
                        // throws, and the catch returns an empty string.
                        OfficialDbName = DBName_1[0].ToString();
                    }
                    return OfficialDbName;
                }
                catch (Exception ex)
                {
                    // Errors are uploaded with the method name and produce an empty string. The
                    // connection is closed in finally on every path.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    sqlconn.Close();
                }
            }
            else
            {
                return "";
            }
        }

    }
}
