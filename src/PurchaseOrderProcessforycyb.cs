/*
 * Gets document numbers from the stored procedure pro_bill_code:
 * getNewSheetIdByProcedureForYiChuang builds a T-SQL batch per document type and returns the
 * procedure's output parameter. BeforePchRejected stores a new receiving code in jOrder as
 * RECSheetId. BeforeCreateDrugInfo uses its own order-sync connection to store a new registration
 * code in the request's data as GoodsNo. Both append the code to OperationRecord and throw when it
 * comes back empty. IsEnterPchRejected turns rejected-purchase handling on when any of its four
 * SQL templates is configured.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    //================================
    //     采购处理类相关代码
    //================================
    /// <summary>
    /// 采购处理类,继承采购处理基类的代码
    /// </summary>
    class PurchaseOrderProcessforycyb : PurchaseOrderProcessBase
    {
        /// <summary>
        /// 采购退货之前的相关处理
        /// </summary>
        /// <param name="sqlConn">数据库连接对象</param>
        /// <param name="sqlCmd">数据库操作命令对象</param>
        /// <param name="jOrder">采购单数据对象</param>
        /// <param name="debugLog">日志对象</param>
        /// <returns></returns>
        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            
  
                try
                {
                // pchTransSheetId and OperationRecord are inherited members; the code is kept
                // there as well as written into jOrder below.
                pchTransSheetId = getNewSheetIdByProcedureForYiChuang("REC", sqlCmd, jOrder, debugLog);
                    debugLog.displayLog("取到的验收入库单号：" + pchTransSheetId, "");
                    OperationRecord = OperationRecord + "  取到的验收入库单号：" +     pchTransSheetId  ;
                }
                catch (Exception exc)
                {
                    // Any failure from the number query is logged and rethrown with a prefix, and
                    // nothing is written to jOrder.
                    debugLog.displayLog("取采购入库单号出现异常：" + exc.Message, "");
                    throw new Exception("取采购入库单号出现异常:" + exc.Message);
                }
                 
            // Checked outside the try, so the message carries the accumulated OperationRecord
            // rather than the catch prefix.
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + OperationRecord);
            }
            // Set only after the empty check passes.
            jOrder["RECSheetId"] = pchTransSheetId;

        }

        /// <summary>
        /// 判断是否进行采购退货，配置了任一采购退货sql时才进行退货处理
        /// </summary>
        /// <param name="jOrder">采购单数据对象</param>
        /// <param name="isRejectedCheck">当前是否为采购退货的采购配置检查</param>
        /// <param name="isCheck">当前是否为检查</param>
        /// <param name="debugLog">日志对象</param>
        /// <returns></returns>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // Any one non-empty template of the four turns rejected-purchase handling on; all four
            // empty turns it off.
            if (!SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")
                || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("")
                )
            {
                return true;
            }
            return false;
            
        }
        /// <summary>
        /// 创建药品之前的相关处理，生成首营单号
        /// </summary>
        /// <param name="msgId">第三方此次同步的消息id</param>
        /// <param name="requstObj">供应商信息对象以及药品首营信息对象</param>
        /// <param name="debugLog">日志对象</param>
        public override bool BeforeCreateDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            IDbConnection sqlOrderSyncConn = null;
            IDbCommand cmdSql = null;
            try
            {
                
           
                // Works on a connection of its own rather than one passed in. The finally closes
                // it whether or not the code is obtained.
                SqlProcessor.getSqlConForOrderSync(ref sqlOrderSyncConn, ref cmdSql);


                pchPlanSheetId = getNewSheetIdByProcedureForYiChuang("GGS", cmdSql, requstObj, debugLog);

                    debugLog.displayLog("取到的首营入库单号：" + pchPlanSheetId, "");
                    OperationRecord = OperationRecord + "  取到的首营入库单号：" + pchPlanSheetId;
                }
                catch (Exception exc)
                {
                    debugLog.displayLog("取首营单号出现异常：" + exc.Message, "");
                    throw new Exception("取首营单号出现异常:" + exc.Message);
                }
                finally
                {
                    if (sqlOrderSyncConn != null)
                    {
                        sqlOrderSyncConn.Close();
                    }
                }
            // Reached only when no exception was thrown. requstObj must carry a data object for
            // GoodsNo to be set.
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取首营单号出现异常,首营单号为空," + OperationRecord);
            }
            requstObj["data"]["GoodsNo"] = pchPlanSheetId;

            debugLog.displayLog("requstObj：" + requstObj, "");
            return true;
        }
        protected override string GetSqlforNewDrugCode()
        {
            var sql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // The configured SQL wins when set; the fallback calls pro_bill_code with '02' and
            // empty arguments and selects its output.
            if (string.IsNullOrWhiteSpace(sql))
            {
                sql = "declare @P1 nvarchar(50) set @P1='' exec pro_bill_code '02','','','','','','',@P1 out select @P1";
            }
            return sql;
        }

        private string getNewSheetIdByProcedureForYiChuang(string type, IDbCommand dbc, JObject jObj, Log debugLog)
        {
            string retStrCode = "";
            try
            {
                // Each branch only chooses the batch text; the single query below runs it and
                // returns its first result.
                if (type == "PLN")
                {
                    // Reads @organno from fun_get_ini. Builds @bill_date from convert style 112
                    // (eight digits, year, month, day) by taking characters 3 to 8, which drops
                    // the century. pro_bill_code then writes the number into @incomeno for the
                    // final select. INE, ACC, SUL and REC use the same batch with a different
                    // first argument.
                    retStrCode = "declare @organno varchar(10) " +
                                     " declare @bill_date varchar(6) " +
                                     " declare @incomeno varchar(30)" +
                                     " set @organno = dbo.fun_get_ini('1001') " +
                                     " select @bill_date = substring(aa,3,6) " +
                                     " from (select convert(char(8),getdate(),112) as aa) tab " +
                                     " exec pro_bill_code '71',@organno,@bill_date,'','','','',@incomeno OUT " +
                                     " SELECT @incomeno";
                }
                else if (type == "INE")
                {
                    retStrCode = "declare @organno varchar(10) " +
                                     " declare @bill_date varchar(6) " +
                                     " declare @incomeno varchar(30)" +
                                     " set @organno = dbo.fun_get_ini('1001') " +
                                     " select @bill_date = substring(aa,3,6) " +
                                     " from (select convert(char(8),getdate(),112) as aa) tab " +
                                     " exec pro_bill_code '03',@organno,@bill_date,'','','','',@incomeno OUT " +
                                     " SELECT @incomeno";
                }
                else if (type == "ACC")
                {
                    retStrCode = "declare @organno varchar(10) " +
                                     " declare @bill_date varchar(6) " +
                                     " declare @incomeno varchar(30)" +
                                     " set @organno = dbo.fun_get_ini('1001') " +
                                     " select @bill_date = substring(aa,3,6) " +
                                     " from (select convert(char(8),getdate(),112) as aa) tab " +
                                     " exec pro_bill_code '04',@organno,@bill_date,'','','','',@incomeno OUT " +
                                     " SELECT @incomeno";
                }
                else if (type == "SUL")
                {
                    retStrCode = "declare @organno varchar(10) " +
                                     " declare @bill_date varchar(6) " +
                                     " declare @incomeno varchar(30)" +
                                     " set @organno = dbo.fun_get_ini('1001') " +
                                     " select @bill_date = substring(aa,3,6) " +
                                     " from (select convert(char(8),getdate(),112) as aa) tab " +
                                     " exec pro_bill_code '05',@organno,@bill_date,'','','','',@incomeno OUT " +
                                     " SELECT @incomeno";
                }
                else if (type == "GGS")
                {
                    // Unlike the other types, passes empty organisation and date arguments.
                    retStrCode =
                    "declare @P1 nvarchar(50) set @P1='' exec pro_bill_code '52','','','','','','',@P1 out select @P1"
                    ;
                }
                else if (type == "REC")//验收入库
                {
                    retStrCode = retStrCode = "declare @organno varchar(10) " +
                                     " declare @bill_date varchar(6) " +
                                     " declare @incomeno varchar(30)" +
                                     " set @organno = dbo.fun_get_ini('1001') " +
                                     " select @bill_date = substring(aa,3,6) " +
                                     " from (select convert(char(8),getdate(),112) as aa) tab " +
                                     " exec pro_bill_code '06',@organno,@bill_date,'','','','',@incomeno OUT " +
                                     " SELECT @incomeno";
                }

                // A type matching no branch leaves the batch empty, and it is still passed on.
                string returnStr = GetResultStrinFormSQL(retStrCode, dbc);

                debugLog.displayLog(returnStr, "");

                return returnStr;
            }
            catch (Exception ecd)
            {
                debugLog.displayLog(ecd.Message, "");
                // Rethrows with the same message and keeps the original as the inner exception.
                throw new Exception(ecd.Message, ecd);
            }
        }

        protected override JObject getUsingTable()
        {
            // Besides the sales table and time column, names the default database.
            return new JObject { { "DefaultDBName", "echa" }, { "UsingTableName", "ls_sale_m" }, { "TimeColumnName", "created_date" } };
        }
    }
}
