/*
 * For the cy1 variant, the pre-insert hook blocks the run in two cases: when YP_CGYS holds rows
 * for another provider, or when the selected rows mix providers. Before the temporary order step
 * it fetches a plan number into jOrder["jOrder"]. It writes the temporary order through up to four
 * configured statements, and it supplies table info and a date-based drug code query. Each
 * blocking check shows a service-notification message box and then throws, so the flow stops after
 * the user has been told.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforcy1 : PurchaseOrderProcessBase
    {
        public override void proOrderBeforeInsert(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, ref Newtonsoft.Json.Linq.JToken tempData, Log debugLog)
        {
            String providerCode = "";
            // Counts the rows whose danweiBM_Id differs from the order's provider; any such row,
            // even a count of 1, stops the insert. Single quotes in the code are doubled so the
            // value stays inside the SQL literal.
            String sqlstr = "Select count(*) from YP_CGYS where danweiBM_Id<>'" + jOrder["providerCode"].ToString().Replace("'", "''") + "'";
            // int.Parse throws if the query result is not plain integer text.
            int rightsort = int.Parse(this.GetResultStrinFormSQL(sqlstr));
            if (rightsort > 0)
            {
                MessageBox.Show("系统存在还没审核的入库单，请先审核！", "系统提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                throw new Exception("系统存在还没审核的入库单，请先审核！");
            }

            // The first entry fixes the provider code, and every later entry must match it; for
            // example A, A, B fails on the third entry. An empty first code leaves providerCode
            // blank, so the next entry sets it.
            foreach (JObject dei in tempData)
            {
                if (providerCode == "")
                {
                    providerCode = dei["providerCode"].ToString();
                }
                if (dei["providerCode"].ToString() != providerCode)
                {
                    MessageBox.Show("请选择同一个供应商,多选的供应商编号为："+ dei["providerCode"]?.ToString() , "系统提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                    throw new Exception("一次入库不能选择不同供应商");
                }
            }
        }

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string jsOrder = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(jsOrder))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + jsOrder, "");
                    jOrder["jOrder"] = jsOrder;
                }
                else throw new Exception("取到采购订单No为空");
            }
            catch (Exception e)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + e.Message.ToString());
            }
        }

        /// <summary>
        /// Runs the header insert, then for each detail a detail insert and a detail update, then
        /// the header update, all on the same sqlCmd. Any step whose configured text is empty is
        /// skipped. Update counts are not stored, so it returns the row count of the last insert
        /// that ran, or 0 if no insert ran.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlStr = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string sqlStrDe = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string usql = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string usqlDe = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string sqlCmdtxt = sqlStr;
            string sqlCmdtxtDe = sqlStrDe;
            string usqlCmdtxt = usql;
            string usqlCmdtxtDe = usqlDe;

            // The cast throws when orderId is missing or not a number, before any SQL runs.
            int orderId = (int)jOrder["orderId"];
            int UpdateAmount = 0;

            if (!string.IsNullOrEmpty(sqlStr))
            {
                sqlCmdtxt = JsonProcess.replaceStr(sqlCmdtxt, jOrder, null, "采购记录 汇总插入");

                try
                {
                    UpdateAmount = SqlProcessor.ExecuteCommd(sqlCmdtxt, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");

                    // The thrown message carries the SQL with values already filled in, so the log
                    // shows the exact text that ran.
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlCmdtxt);
                }
                sqlCmdtxt = sqlStr;
            }
            foreach (JObject dei in jOrder["details"])
            {
                string drugCode = dei["drugCode"].ToString();

                if (!string.IsNullOrEmpty(sqlStrDe))
                {
                    sqlCmdtxtDe = JsonProcess.replaceStr(sqlCmdtxtDe, jOrder, dei, "采购记录 明细插入");
                    try
                    {
                        UpdateAmount = SqlProcessor.ExecuteCommd(sqlCmdtxtDe, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlCmdtxtDe);
                    }
                    // Resetting to the raw template means the next detail substitutes into fresh
                    // placeholders; otherwise it would get the text already filled for this
                    // detail.
                    sqlCmdtxtDe = sqlStrDe;
                }
                if (!string.IsNullOrEmpty(usqlDe))
                {
                    usqlCmdtxtDe = JsonProcess.replaceStr(usqlCmdtxtDe, jOrder, dei, "采购记录 明细更新");

                    try
                    {
                        SqlProcessor.ExecuteCommd(usqlCmdtxtDe, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + usqlCmdtxtDe);
                    }
                    usqlCmdtxtDe = usqlDe;
                }
            }
            if (!string.IsNullOrEmpty(usql))
            {
                usqlCmdtxt = JsonProcess.replaceStr(usqlCmdtxt, jOrder, null, "采购记录 汇总更新");

                try
                {
                    SqlProcessor.ExecuteCommd(usqlCmdtxt, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");

                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + usqlCmdtxt);
                }
                usqlCmdtxt = usql;
            }

            return UpdateAmount;
        }

        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                { "UsingTableName","yp_pos_bill"},
                { "TimeColumnName","sys_CreateDate"}
            };
        }
        protected override String GetSqlforNewDrugCode()
        {
            String s = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (String.IsNullOrWhiteSpace(s))
                s= "select 'YPML'+CONVERT(varchar(20),GETDATE(),112)+" +
                  "  (select case when " +
                  "(select top 1 convert(varchar(10),编号日期,121)  from maxbh where 类型='YPML' order by recordid desc)= CONVERT(varchar(10),GETDATE(),121) then " +
                  " right ('0000'+cast((select  top 1 最大编号  from maxbh where 类型='YPML' order by recordid desc)+1 as varchar),4)" +
                  "else '0001' end)";
            return s;
        }
    }
}
