/*
 * Supplies purchase-order hooks for a store back end whose bill numbers come from the stored
 * procedure p_ins_no. proOrderBeforeInsert must run first: it fills in a default warehouse when
 * the order has none and stores the operator and database signs (OprSign, DbSign) on the order.
 * Every later hook reads those two keys to draw numbers through getHYSNewSheetIdByProcedure for
 * the plan, purchase record, receipt, each receipt batch and each rejection inspection line.
 * proOrderInsertForPchRejected then runs the configured rejection SQL templates, and
 * IsEnterPchRejected turns that step on whenever any of those templates is set. getOfficialDbName
 * finds the live database by its retail table.
 */
using System;
using System.Collections;
using System.Linq;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.OracleClient;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforxsdhys : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Runs one lookup chosen by signtype and returns its single value. Id is trimmed and
        /// single quotes are doubled before it is placed inside a quoted literal. DbSign reads the
        /// sign of the database a store belongs to, OprSign the operator's sign, and WareName the
        /// store's name. WareId ignores Id and returns the store_id with the most stock_remain rows
        /// whose str_in_date falls within the last two months, which serves as the fallback
        /// warehouse.
        /// </summary>
        public String getSign(String Id,String signtype,IDbCommand sqlCmd)
        {
            String QuerytStrin = "";
            if (signtype == "DbSign")
                QuerytStrin = string.Format("select a.sign from dbinfo a left join store b on a.database_id=b.database_id where b.store_id='{0}'", Id.Trim().Replace("'", "''"));
            else if (signtype == "OprSign")
                QuerytStrin = string.Format("select sign from operator where operator_id = '{0}'", Id.Trim().Replace("'", "''"));
            else if (signtype == "WareId") //XSDHYS 没有仓库的概念和字段，那么随便找一个仓库
                QuerytStrin = string.Format(@"SELECT top 1 t.store_id FROM (SELECT  stock_remain_id,store_id FROM stock_remain where str_in_date > DATEADD(m,-2,GETDATE()) ) t GROUP BY t.store_id ORDER BY COUNT(t.stock_remain_id)desc");
            else if (signtype == "WareName")
                QuerytStrin = string.Format("select store_name from store where store_id='{0}'", Id.Trim().Replace("'", "''"));
            // All four lookups share one path, so the shape of the result depends only on
            // GetResultStrinFormSQL.
            String ReturnValue = GetResultStrinFormSQL(QuerytStrin, sqlCmd);
            return ReturnValue;
        }

        public String getHYSNewSheetIdByProcedure(String OprSign, String DbSign, String InsName)
        {
            String sheetId = "";
            IDbConnection SqlConn = null;
            try
            {
                if (Global.getSqlConnString().Contains("Provider=SQLOLEDB;"))
                {
                    OleDbConnection SqlConn2 = null;
                    SqlConn2 = new OleDbConnection(Global.getSqlConnString());
                    SqlConn = SqlConn2;

                    OleDbCommand cmd = new OleDbCommand();
                    cmd.CommandText = "[p_ins_no]";
                    cmd.Connection = SqlConn2;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    cmd.Parameters.Add("@OprSign", System.Data.OleDb.OleDbType.VarChar, 10).Value = OprSign;
                    cmd.Parameters.Add("@DbSign", System.Data.OleDb.OleDbType.VarChar, 10).Value = DbSign;
                    cmd.Parameters.Add("@InsName", System.Data.OleDb.OleDbType.VarChar, 20).Value = InsName;
                    // @BillId carries no input; the procedure fills it, and it is read only after
                    // ExecuteNonQuery returns.
                    cmd.Parameters.Add("@BillId", System.Data.OleDb.OleDbType.VarChar, 20).Direction = ParameterDirection.Output;

                    SqlConn2.Open();
                    cmd.ExecuteNonQuery();

                    // A DBNull output becomes an empty string here; BeforePchPlan, BeforeOrdTmp
                    // and BeforePchTrans reject an empty main number, but the per-line batch and
                    // inspection numbers are not checked.
                    sheetId = cmd.Parameters["@BillId"].Value.ToString();
                }
                else
                {
                    SqlConnection SqlConn2 = null;
                    SqlConn2 = new SqlConnection(Global.getSqlConnString());
                    SqlConn = SqlConn2;

                    SqlCommand cmd = new SqlCommand();
                    cmd.CommandText = "[p_ins_no]";
                    cmd.Connection = SqlConn2;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    cmd.Parameters.Add("@OprSign", System.Data.SqlDbType.VarChar, 10).Value = OprSign;
                    cmd.Parameters.Add("@DbSign", System.Data.SqlDbType.VarChar, 10).Value = DbSign;
                    cmd.Parameters.Add("@InsName", System.Data.SqlDbType.VarChar, 20).Value = InsName;
                    cmd.Parameters.Add("@BillId", System.Data.SqlDbType.VarChar, 20).Direction = ParameterDirection.Output;

                    SqlConn2.Open();
                    cmd.ExecuteNonQuery();

                    sheetId = cmd.Parameters["@BillId"].Value.ToString();
                }

                return sheetId.ToUpper();
            }
            catch (SqlException sqlError)
            {
                throw new Exception(sqlError.Message, sqlError);
            }
            finally
            {
                if (SqlConn != null)
                    SqlConn.Close();
            }
        }

        /// <summary>
        /// 插入订单之前对订单进行处理
        /// </summary>
        /// <param name="sqlConn">SQL Server 的连接若要对Sql做的预处理，可以使用此连接对数据库先操作</param>
        /// <param name="sqlCmd">SQL操作辅助类</param>
        /// <param name="jOrder">当前订单，可以对此订单进行一系列的处理后再执行</param>
        /// <param name="tempData">如果是采购进货单 此tempData有数据 如果是采购退货单 此为null</param>
        /// <param name="debugLog">记录类 用来处理程序运行的结果</param>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            // When the order has no wareId, the busiest recent store is looked up, and its name is
            // then read with that id. Both are written back so the DbSign lookup below uses the
            // same warehouse. OprSign comes from opId, and DbSign from the wareId that may have
            // just been defaulted. Both are written into jOrder because the numbering hooks read
            // them from there, so this method must run before any of them. tempData is not used.
            String wareId = "", wareName = "";
            if (jOrder["wareId"].ToString() == null || jOrder["wareId"].ToString().Equals(""))
            {
                wareId = getSign(wareId, "WareId", sqlCmd);
                wareName = getSign(wareId, "WareName", sqlCmd);
                debugLog.displayLog("获得默认仓库ID：" + wareId, "");
                debugLog.displayLog("获得默认仓库名：" + wareName, "");
                jOrder["wareId"] = wareId;
                jOrder["wareName"] = wareName;
            }
            String OprSign, DbSign;
            OprSign = getSign(jOrder["opId"].ToString(), "OprSign", sqlCmd);
            DbSign = getSign(jOrder["wareId"].ToString(), "DbSign", sqlCmd);
            jOrder["OprSign"] = OprSign;
            jOrder["DbSign"] = DbSign;
            debugLog.displayLog("仓库Sign：" + DbSign, "");
        }

        /// <summary>
        /// 取采购计划单新单号加在JSON中
        /// </summary>
        /// <param name="sqlConn">SQL Server 的连接若要对Sql做的预处理，可以使用此连接对数据库先操作</param>
        /// <param name="sqlCmd">SQL操作辅助类</param>
        /// <param name="jOrder">当前订单，可以对此订单进行一系列的处理后再执行</param>
        /// <param name="debugLog">记录类 用来处理程序运行的结果</param>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // pch_plan_id is the counter name passed to p_ins_no. The number is kept in
                // pchPlanSheetId and also appended to fetchedSheetIds, which gathers every number
                // drawn for this order in one string.
                pchPlanSheetId = getHYSNewSheetIdByProcedure(jOrder["OprSign"].ToString(), jOrder["DbSign"].ToString(), "pch_plan_id");
                debugLog.displayLog("取到的采购计划新单号：" + pchPlanSheetId, "");
                fetchedSheetIds = fetchedSheetIds + "取到的采购计划新单号：" + pchPlanSheetId;
            }
            catch (Exception error)
            {
                debugLog.displayLog("取采购计划新单号或者取采购计划开单号出现异常：" + error.Message, "");
                // Errors from the procedure or from missing sign keys on the order are logged and
                // rethrown as a plain Exception with only the message.
                throw new Exception("取采购计划新单号或者取采购计划开单号出现异常:" + error.Message);
            }

            if (pchPlanSheetId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。", "");
                throw new Exception("采购计划生成的新单号为空。。。");
            }

            jOrder["planSheetId"] = pchPlanSheetId;
        }

        /// <summary>
        /// 取采购记录新单号加在JSON中
        /// </summary>
        /// <param name="sqlConn">SQL Server 的连接若要对Sql做的预处理，可以使用此连接对数据库先操作</param>
        /// <param name="sqlCmd">SQL操作辅助类</param>
        /// <param name="jOrder">当前订单，可以对此订单进行一系列的处理后再执行</param>
        /// <param name="debugLog">记录类 用来处理程序运行的结果</param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Uses the PchOrder_id counter. Reading OprSign and DbSign from jOrder throws if
                // proOrderBeforeInsert has not run first.
                pchOrdTmpSheetId = getHYSNewSheetIdByProcedure(jOrder["OprSign"].ToString(), jOrder["DbSign"].ToString(), "PchOrder_id");
                debugLog.displayLog("取到的采购记录新单号：" + pchOrdTmpSheetId, "");
                fetchedSheetIds = fetchedSheetIds + " 取到的采购记录新单号：" + pchOrdTmpSheetId;
            }
            catch (Exception error)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + error.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + error.Message);
            }

            if (pchOrdTmpSheetId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }

            jOrder["ordTmpSheetId"] = pchOrdTmpSheetId;
        }

        /// <summary>
        /// 取采购订单作为入库单新的单号
        /// </summary>
        /// <param name="sqlConn">SQL Server 的连接若要对Sql做的预处理，可以使用此连接对数据库先操作</param>
        /// <param name="sqlCmd">SQL操作辅助类</param>
        /// <param name="jOrder">当前订单，可以对此订单进行一系列的处理后再执行</param>
        /// <param name="debugLog">记录类 用来处理程序运行的结果</param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The receipt header number uses the str_in_bill_id counter and is stored on the
                // order as transSheetId.
                pchTransSheetId = getHYSNewSheetIdByProcedure(jOrder["OprSign"].ToString(), jOrder["DbSign"].ToString(), "str_in_bill_id");
                debugLog.displayLog("取到的收货管理新单号：" + pchTransSheetId, "");
                fetchedSheetIds = fetchedSheetIds + "  取到的收货管理新单号：" + pchTransSheetId;
            }
            catch (Exception error)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + error.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + error.Message);
            }

            if (pchTransSheetId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }

            jOrder["transSheetId"] = pchTransSheetId;


            // After the receipt number, every detail line gets its own batch number from the
            // batch_id counter, with one p_ins_no call and one new connection per line, so n lines
            // cost n more round trips. The loop stops at the first line whose drugCode is empty,
            // leaving that line and every later one without storeBatchId; for codes X, Y, empty,
            // Z, only X and Y get one.
            JArray items = (JArray)jOrder["details"];
            int itemCount = items.Count();
            for (int m = 0; m < itemCount; m++)
            {
                //还没到最后一条明细就为空 说明之前漏了一条
                if (((String)items[m]["drugCode"]).Equals(""))
                    break;
                // Each call is independent, so if a later call fails, batch numbers already drawn
                // for earlier lines stay assigned in the order JSON while the exception
                // propagates.
                items[m]["storeBatchId"] = getHYSNewSheetIdByProcedure(jOrder["OprSign"].ToString(), jOrder["DbSign"].ToString(), "batch_id");
            }
        }

        /// <summary>
        /// 如果要记录采购退货的话 此方法返回是否要做采购退货
        /// </summary>
        /// <param name="jOrder"></param>
        /// <param name="isRejectedCheck">采购退货是否需要先验收</param>
        /// <param name="isCheck">采购是否需要先验收</param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override Boolean IsEnterPchRejected(JObject jOrder, Boolean isRejectedCheck, Boolean isCheck, Log debugLog)
        {
            // The answer depends only on configuration: rejection is entered when any of the four
            // rejection SQL strings is set. jOrder, isRejectedCheck, isCheck and debugLog are not
            // consulted.
            return !SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")
                || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("");
        }

        /// <summary>
        /// 计算明细行的数量 退货明细里需要增加新收货号
        /// </summary>
        /// <param name="sqlConn">SQL Server 的连接若要对Sql做的预处理，可以使用此连接对数据库先操作</param>
        /// <param name="sqlCmd">SQL操作辅助类</param>
        /// <param name="jOrder">当前订单，可以对此订单进行一系列的处理后再执行</param>
        /// <param name="debugLog">记录类 用来处理程序运行的结果</param>
        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //HYS  直接生成验收单号给明细表 退货时分批退货需要做成表格 允许驳回验收单号不同的数据
            JArray items = (JArray)jOrder["details"];
            // Gives each detail line its own inspection number from the exam_id counter under
            // rejectedSheetId, so lines of one return can carry different inspection numbers. As
            // in BeforePchTrans, the loop ends at the first line with an empty drugCode. No header
            // number or sign lookup happens here, so OprSign and DbSign must already be on the
            // order.
            int itemCount = items.Count();
            for (int m = 0; m < itemCount; m++)
            {
                //还没到最后一条明细就为空 说明之前漏了一条
                if (((String)items[m]["drugCode"]).Equals(""))
                    break;
                // Each line costs one p_ins_no call on a fresh connection; a failure stops the
                // loop and leaves earlier lines numbered.
                items[m]["rejectedSheetId"] = getHYSNewSheetIdByProcedure(jOrder["OprSign"].ToString(), jOrder["DbSign"].ToString(), "exam_id");
            }
        }

        /// <summary>
        /// 插入采购退货验收单
        /// </summary>
        /// <param name="sqlConn">SQL Server 的连接若要对Sql做的预处理，可以使用此连接对数据库先操作</param>
        /// <param name="sqlCmd">SQL操作辅助类</param>
        /// <param name="jOrder">当前订单，可以对此订单进行一系列的处理后再执行</param>
        /// <param name="debugLog">记录类 用来处理程序运行的结果</param>
        public override int proOrderInsertForPchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Runs up to four configured templates in a fixed order: the header insert once, then
            // for each detail line the detail insert followed by the detail update, then the
            // header update once. An empty template skips its step. The return value reports only
            // inserts: the header insert's row count when a header template exists, otherwise 1 if
            // any detail insert affected a row, else 0. For a configuration without a header
            // template and three lines affecting 0, 1 and 0 rows, the result is 1.
            string sqlExamHeader = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder;
            string sqlExamDetail = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
            string sqlForUpdatePchRejectedOrder = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
            string sqlForUpdatePchRejectedDetail = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;

            string oSql = sqlExamHeader;
            string dSql = sqlExamDetail;
            string oSqlByDetail = sqlForUpdatePchRejectedOrder;
            string dSqlByDetail = sqlForUpdatePchRejectedDetail;

            // orderId is read up front only for the error logs; the explicit cast throws before
            // any SQL runs if the order holds no integer-convertible orderId.
            Int32 orderId = (Int32)jOrder["orderId"];
            Int32 flag = 0;
            Int32 Alterflag = 0;
            //验收表头
            if (!String.IsNullOrEmpty(sqlExamHeader))
            {
                // replaceStr fills the template from the order alone; passing null as the item
                // means the header template has no line values to use.
                oSql = JsonProcess.replaceStr(oSql, jOrder, null, "验收管理 汇总插入");
                try
                {
                    flag = SqlProcessor.ExecuteCommd(oSql, sqlCmd);
                    Alterflag = flag;
                }
                catch (Exception error)
                {
                    debugLog.displayLog("插入验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    // The filled-in SQL is appended to the message so the failing statement is
                    // visible; statements already executed are not undone here.
                    throw new Exception("插入验收汇总表时出现异常 具体是：" + error.Message + "当前执行的sql是：" + oSql);
                }
                oSql = sqlExamHeader;
            }
            //验收明细
            foreach (JObject drugItem in (JArray)jOrder["details"])
            {
                String drugCode = drugItem["drugCode"].ToString();
                //插入验收明细
                if (!String.IsNullOrEmpty(sqlExamDetail))
                {
                    // Detail templates are filled from both the order and the current line, so the
                    // same template yields different SQL per line.
                    dSql = JsonProcess.replaceStr(dSql, jOrder, drugItem, "验收管理 明细插入");
                    try
                    {
                        flag = SqlProcessor.ExecuteCommd(dSql, sqlCmd);
                        // When a header template exists, Alterflag already holds its count and
                        // detail results are ignored; otherwise the first detail insert with a
                        // positive count sets it to 1, and it stays 1.
                        if (String.IsNullOrEmpty(sqlExamHeader))
                        {
                            if (flag > 0)
                            {
                                Alterflag = 1;
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        debugLog.displayLog("插入验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入验收明细表时出现异常 具体是：" + error.Message + "当前执行的sql是：" + dSql);
                    }
                    // Resetting to the raw template matters because dSql is both input and output
                    // of replaceStr; without it the next line would start from SQL already filled
                    // for the previous line.
                    dSql = sqlExamDetail;
                }
                //更新验收明细
                if (!String.IsNullOrEmpty(sqlForUpdatePchRejectedDetail))
                {
                    dSqlByDetail = JsonProcess.replaceStr(dSqlByDetail, jOrder, drugItem, "验收管理 明细更新");
                    try
                    {
                        // The update's count lands in flag but never in Alterflag, so updates do
                        // not change the result.
                        flag = SqlProcessor.ExecuteCommd(dSqlByDetail, sqlCmd);
                    }
                    catch (Exception error)
                    {
                        debugLog.displayLog("更新验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新验收明细表时出现异常 具体是：" + error.Message + "当前执行的sql是：" + dSqlByDetail);
                    }
                    // Restored for the same reason as the insert template: each line must be
                    // filled from the unfilled text.
                    dSqlByDetail = sqlForUpdatePchRejectedDetail;
                }
            }

            //更新验收汇总
            if (!String.IsNullOrEmpty(sqlForUpdatePchRejectedOrder))
            {
                // The header update runs after all lines, so it can see everything the detail
                // statements wrote.
                oSqlByDetail = JsonProcess.replaceStr(oSqlByDetail, jOrder, null, "验收管理 汇总更新");
                try
                {
                    flag = SqlProcessor.ExecuteCommd(oSqlByDetail, sqlCmd);
                }
                catch (Exception error)
                {
                    debugLog.displayLog("更新验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新验收汇总表时出现异常 具体是：" + error.Message + "当前执行的sql是：" + oSqlByDetail);
                }
                oSqlByDetail = sqlForUpdatePchRejectedOrder;
            }
            return Alterflag;
        }

        /// <summary>
        /// Finds the live database among all databases on the local instance in stages: those with
        /// a user table retail, then the single one with any pre_retail or retail row whose
        /// operator_date is today, then after dropping names containing lx, the one with the
        /// largest combined pre_retail plus retail count. Errors are logged and give an empty
        /// string.
        /// </summary>
        public override string getOfficialDbName()
        {
            SqlConnection sqlConn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            String OfficialDbName = "";
            if (sqlConn.State == ConnectionState.Closed)
            {
                try
                {
                    sqlConn.Open();
                    ArrayList AllDbTables = new ArrayList(); //用来接收所有数据库表
                    ArrayList storeDBTable = new ArrayList(); //用来接收所有符合规则的数据库表（即所有带retail的数据库表）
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
                            // The count is 1 only when the database has a user table named retail;
                            // closing brackets are doubled so the name stays one identifier.
                            string QuerytStrin = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='retail'", TableName.Replace("]", "]]"));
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
                                    storeDBTable.Add(TableName); //获取所有带retail的数据库表 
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
                            // Today's activity is the sum of both tables in one scalar query: 3
                            // pre_retail rows and 5 retail rows today give 8, so the database
                            // becomes a candidate. pre_retail must exist as well, or this query
                            // throws and the method returns an empty string.
                            string item = string.Format("select(select count(*) from  [{0}]..pre_retail  where datediff(day,operator_date,GETDATE())=0)+(select count(*) from  [{0}]..retail  where datediff(day,operator_date,GETDATE())=0)", dbTableName.Replace("]", "]]"));
                            DataTable dt = new DataTable();
                            SqlDataAdapter adapter_emp = new SqlDataAdapter(item, sqlConn);
                            lock (SDA)
                            {
                                adapter_emp.Fill(dt);
                            }
                            foreach (DataRow row in dt.Rows)
                            {
                                if (Int32.Parse((row[0] == null ? "0" : row[0].ToString())) > 0)
                                {
                                    DBTableCandidate.Add(dbTableName);
                                }
                            }
                        }
                        //步骤二.2：如果带retail的数据库表有且仅有1个有当天订单记录，那么这个便是正式库了；如果大于1个，或者为0则需要往下判断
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
                                // Only a lowercase lx is matched, and i is stepped back after
                                // RemoveAt so the element that moves into slot i is still checked.
                                // When several databases had activity today, this works on the
                                // full list rather than on those candidates.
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
                                // Ranks the remaining databases by their combined totals: totals
                                // of 200 and 350 pick the second, a tie keeps the earlier one, and
                                // all zeros keep index 0. If every name contained lx the list is
                                // empty and indexing throws into the catch.
                                for (int i = 0; i < storeDBTable.Count; i++)
                                {
                                    //步骤二.4：过滤掉lx类的数据库表 统计剩下的数据库表中那个最有可能正确的数据库 通过判断订单总数来做
                                    string retailCount = storeDBTable[i].ToString();
                                    string item = string.Format("select(select count(*) from  [{0}]..pre_retail)+(select count(*) from  [{0}]..retail)", retailCount.Replace("]", "]]"));
                                    DataTable dt = new DataTable();
                                    SqlDataAdapter adapter_emp = new SqlDataAdapter(item, sqlConn);
                                    lock (SDA)
                                    {
                                        adapter_emp.Fill(dt);
                                    }
                                    // The COUNT query always returns exactly one row, so the first
                                    // cell is read directly.
                                    int retailTotalCount = Int32.Parse((dt.Rows[0][0] == null ? "0" : dt.Rows[0][0].ToString()));
                                    if (retailTotalCount > maxCount)
                                    {
                                        maxCount = retailTotalCount;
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
                        // Covers one matching database or none; with none, indexing throws and the
                        // catch returns an empty string.
                        OfficialDbName = storeDBTable[0].ToString();
                    }
                    return OfficialDbName;
                }
                catch (Exception error)
                {
                    // The failure is reported with the method name, and callers see an empty
                    // string as not found.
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
                return null;
            }
        }
    }

}
