/*
 * Supplies the mp variant's purchase hooks, mainly generating new document numbers before insert.
 * proOrderBeforeInsert calls getNewBillNoNo, which lowercases and joins the eight trans and
 * rejection templates, then computes a number only for each table those templates mention. The
 * numbers are written onto the order as CJOrderId and seven related keys, so later templates can
 * use them. Each number comes from an Access-style query (& concatenation, iif, format) that takes
 * the current maximum and adds one. The class also fixes the sales table and time column, default
 * connection values, the new-drug-code query and the rejection gate.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.OleDb;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessformp:PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
          // The configured query is returned as is, with no built-in fallback.
          return  SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {

            try
            {
                // This has to run before any template that uses the generated ids, because this
                // call is what sets them on jOrder.
                this.getNewBillNoNo(ref jOrder, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的新单号：" + jOrder["CJOrderId"], "");
                // The generated number is added to OperationRecord, so it appears in the operation
                // trail as well as in the debug log.
                this.OperationRecord += "  取到的新单号：" + jOrder["CJOrderId"];
            }
            catch (Exception e)
            {
                debugLog.displayLog("取新单号出现异常：" + e.Message, "");
                throw  new Exception("取新单号出现异常:" + e.Message);
            }

        }

        /// <summary>
        /// The body is empty, so nothing runs before the transfer step for this variant.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
          
        }

        /// <summary>
        /// As in the other variants, the rejection path is entered when any of the four rejection
        /// templates is non-empty.
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {

            if (SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")
                && SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                && SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")
                && SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""))
            {
                return false;
            }
            return true;
        }


        private void getNewBillNoNo(ref JObject jOrder, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        { 
            string newOrderSql = "";

            string newCJJHNOSql = "";
            string newCJHTNOSql = "";
            string newCJDHTZNOSql = "";
            string newCJDHQYDNOSql = "";
            string newCJYSTZDNOSql = "";
            string newGJJLNOSql = "";
            string newCJSHJLNOSql = "";


            // All eight templates are lowercased and concatenated, so one Contains check per table
            // name shows which tables the configured SQL touches. Every template must be non-null
            // for ToLower to succeed.
            string ordBilSql = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.ToLower() + SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.ToLower() +
                              SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.ToLower() + SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.ToLower() +
                              SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.ToLower() + SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.ToLower() +
                              SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.ToLower() + SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.ToLower();



            // When shdj is referenced, the search for the highest id covers both shdj and jhd, so
            // the sequence continues past ids in either table. Otherwise only jhd is searched.
            if (ordBilSql.Contains("shdj"))
            {
                // The id is CJ, then yymmdd, then the VAL_opId placeholder filled by replaceStr,
                // then a 4-digit sequence. If the highest matching id ends in 0007, right(...,4)+1
                // gives 8, which is padded to 0008. With no match, iif yields 0, so the first id
                // ends in 0001.
                newOrderSql = @"select 'CJ'& format(date(),'yymmdd')&'VAL_opId'&right('0000'&(right(iif(isnull(max(id)),0,max(id)),4)+1),4) from  (select id from shdj union select id from jhd)a  where id like 'CJ'& format(date(),'yymmdd')&'VAL_opId'&'%'";

            }
            else
            {
                newOrderSql = @"select 'CJ'& format(date(),'yymmdd')&'VAL_opId'&right('0000'&(right(iif(isnull(max(id)),0,max(id)),4)+1),4) from  (select id from jhd)a  where id like 'CJ'& format(date(),'yymmdd')&'VAL_opId'&'%'";
            }

            // A configured SqlStrForInsertPchShtOtherItem replaces both built-in queries entirely.
            if (!string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem))
            {
                newOrderSql = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }


            // The main order number is always queried. The seven numbers below are queried only
            // when their table appears in the templates; otherwise their order keys get empty
            // strings.
            string newOrderBill = GetResultStrinFormSQL(JsonProcess.replaceStr(newOrderSql, jOrder, null, "生成单号"), sqlCmd);
            if (ordBilSql.Contains("gsp_jhjh"))
            {
                // This uses the same max-plus-one pattern with a 10-digit sequence after a fixed
                // prefix: CJJH0000000041 becomes CJJH0000000042. The six blocks below differ only
                // in their prefix and table.
                newCJJHNOSql = GetResultStrinFormSQL(JsonProcess.replaceStr(@"select 'CJJH'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhjh  where RecNo like 'CJJH%'", jOrder, null, "生成进货计划单号"), sqlCmd);
            }
            if (ordBilSql.Contains("gsp_jhht"))
            {
                newCJHTNOSql = GetResultStrinFormSQL(JsonProcess.replaceStr(@"select 'CJHT'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhht  where RecNo like 'CJHT%'", jOrder, null, "生成进货合同单号"), sqlCmd);
            }
            if (ordBilSql.Contains("gsp_jhdhtz"))
            {
                newCJDHTZNOSql = GetResultStrinFormSQL(JsonProcess.replaceStr(@"select 'CJDHTZ'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhdhtz  where RecNo like 'CJDHTZ%'", jOrder, null, "生成到货通知单号"), sqlCmd);
            }
            if (ordBilSql.Contains("gsp_jhdhqyd"))
            {
                newCJDHQYDNOSql = GetResultStrinFormSQL(JsonProcess.replaceStr(@"select 'CJDHQYD'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhdhqyd  where RecNo like 'CJDHQYD%'", jOrder, null, "生成到货请验单号"), sqlCmd);
            }
            if (ordBilSql.Contains("gsp_jhysrktzd"))
            {
                newCJYSTZDNOSql = GetResultStrinFormSQL(JsonProcess.replaceStr(@"select 'CJYSTZD'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhysrktzd  where RecNo like 'CJYSTZD%'", jOrder, null, "生成验收通知单号"), sqlCmd);
            }
            if (ordBilSql.Contains("gsp_gjjltz"))
            {
                newGJJLNOSql = GetResultStrinFormSQL(JsonProcess.replaceStr(@"select 'GJJLTZ'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_gjjltz  where RecNo like 'GJJLTZ%'", jOrder, null, "生成记录台账单号"), sqlCmd);
            }
            if (ordBilSql.Contains("gsp_jhshjlb"))
            {
                newCJSHJLNOSql = GetResultStrinFormSQL(JsonProcess.replaceStr(@"select 'CJSHJL'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhshjlb  where RecNo like 'CJSHJL%'", jOrder, null, "生成收货记录单号"), sqlCmd);
            }


            // The keys are assigned only after every query has succeeded, so a failure partway
            // through leaves jOrder unchanged and the caller wraps the exception.
            jOrder["CJOrderId"] = newOrderBill;
            jOrder["CJJHOrderId"] = newCJJHNOSql;
            jOrder["CJHTOrderId"] = newCJHTNOSql;
            jOrder["CJDHTZOrderId"] = newCJDHTZNOSql;
            jOrder["CJDHQYDOrderId"] = newCJDHQYDNOSql;
            jOrder["CJYSTZDOrderId"] = newCJYSTZDNOSql;
            jOrder["GJJLTZOrderId"] = newGJJLNOSql;
            jOrder["CJSHJLOrderId"] = newCJSHJLNOSql;




        }



        /// <summary>
        /// These are the sales table and time column names returned to the base class as
        /// UsingTableName and TimeColumnName.
        /// </summary>
        protected override JObject getUsingTable()
        {
            JObject result = new JObject();
            result["UsingTableName"] = "posxsd";
            result["TimeColumnName"] = "xsrq";

            return result;
        }

        /// <summary>
        /// The default connection targets the local host "." with a fixed user and password.
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            JObject dbParam = new JObject();
            dbParam["host"] = ".";
            dbParam["user"] = "admin";
            dbParam["pw"] = "<db-password>";
            return dbParam;
        }





    }





 





}
