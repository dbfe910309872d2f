/*
 * Customises the shared process for an SQL Server store database. Before an order is inserted, it
 * generates a main document number plus optional numbers for GSP record tables and writes them all
 * into jOrder. Which extra numbers are made depends on which table names appear in the configured
 * transfer and rejected templates. Every query runs on the caller's command. Rejected-goods
 * handling is reported as enabled whenever any rejected template is configured.
 */
using System;
using System.Linq;
using StoreManager.PurchaseOrderProcess;
using System.Data;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessformpsql : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// Generates the numbers and records the main one in both the debug log and
        /// OperationRecord. Any failure is logged and rethrown, which stops the insert that would
        /// follow.
        /// </summary>
        public override void proOrderBeforeInsert(IDbConnection sqlConn,IDbCommand sqlCmd, ref JObject jOrder,ref JToken tempData, Log debugLog)
        {
            try
            {
                getNewBillNoNo(ref jOrder, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的新单号：" + jOrder["CJOrderId"],"");
                OperationRecord += "  取到的新单号：" + jOrder["CJOrderId"];
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取新单号出现异常：" + ex.Message, "");
                throw new Exception("取新单号出现异常:" + ex.Message);
            }
        }
        //进货退货
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            
        }
        //是否有退货
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck,Log debugLog)
        {
            // The jOrder and flag parameters are ignored. The result is true when at least one of
            // the four rejected-goods templates is non-empty.
            return (!SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""));
        }

        /// <summary>
        /// 自定义取单号的方法
        /// </summary>
        private void getNewBillNoNo(ref JObject jOrder,IDbConnection sqlConn, IDbCommand sqlCmd,Log debugLog)
        {
            // Each variable keeps its initial value unless its table is referenced, and all eight
            // are written into jOrder at the end.
            string getShtNo = "";
            string getJHOrderID = "";
            string getHTOrderID = "";
            string getDHTZOrderID = "";
            string getDHQYDOrderId = "";
            string getYSTZDOrderId = "";
            string getGJJLTZOrderId = "";
            string getCJSHJLOrderId = "";
            // Concatenating and lowercasing all eight templates lets one Contains call per table
            // name test, regardless of case, whether any template uses that table.
            string alTsql = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.ToLower()  
                + SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.ToLower() 
                + SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.ToLower() 
                + SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.ToLower() 
                + SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.ToLower() 
                + SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.ToLower() 
                + SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.ToLower() 
                + SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.ToLower();
            if (alTsql.Contains("shdj"))//有可能是返回值多于一行，要取到第一行的值即可
            {
                // The main number is 'CJ' + yyMMdd (the last six characters of style 112,
                // yyyymmdd) + the VAL_opId token + a four-digit suffix. The token is left in the
                // text for JsonProcess.replaceStr. The suffix is the last four characters of the
                // highest matching id plus one, padded by right('0000'+…,4). If none match, isnull
                // gives 0, so the suffix is 0001, and an id ending 0009 leads to 0010. The union
                // with shdj keeps numbers unique across both tables.
                getShtNo = "select 'CJ'+ right(CONVERT(varchar(100),GETDATE(), 112),6)+'VAL_opId'+right('0000'+cast((right(isnull(max(id),0),4)+1) as varchar),4) from  (select id from shdj union select id from jhd)a  where id like 'CJ'+right(CONVERT(varchar(100),GETDATE(), 112),6)+'VAL_opId'+'%'";
            }
            else
            {
                // When shdj is not referenced, only jhd is searched for today's highest id.
                getShtNo = "select 'CJ'+ right(CONVERT(varchar(100),GETDATE(), 112),6)+'VAL_opId'+right('0000'+cast((right(isnull(max(id),0),4)+1) as varchar),4) from  (select id from jhd)a  where id like 'CJ'+ right(CONVERT(varchar(100),GETDATE(), 112),6)+'VAL_opId'+'%'"; 
            }
            
            

            // A configured SqlStrForInsertPchShtOtherItem replaces the built-in query entirely,
            // whichever branch was chosen above.
            if (!string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem))
            {
                getShtNo = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }

            getShtNo = JsonProcess.replaceStr(getShtNo, jOrder, null,"生成单号"); 

            // The lookup runs on the caller's sqlCmd.
            string resultStrOrderId = GetResultStrinFormSQL(getShtNo,sqlCmd);
            #region 进货退货附带表
            if (alTsql.Contains("gsp_jhjh"))
            {
                // GSP numbers use a fixed prefix and a ten-digit counter with no date part, so
                // they never reset. For example, CJJH0000000041 is followed by CJJH0000000042, and
                // an empty table gives CJJH0000000001.
                string getJHgetShtNo = "select 'CJJH'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhjh  where RecNo like 'CJJH%'";
                getJHgetShtNo = JsonProcess.replaceStr(getJHgetShtNo, jOrder, null, "生成进货计划单号");

                getJHOrderID = GetResultStrinFormSQL(getJHgetShtNo, sqlCmd);
            }

            if (alTsql.Contains("gsp_jhht"))
            {
                string getHTgetShtNo = "select 'CJHT'+right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhht  where RecNo like 'CJHT%'";
                getHTgetShtNo = JsonProcess.replaceStr(getHTgetShtNo, jOrder, null, "生成进货合同单号");

                getHTOrderID = GetResultStrinFormSQL(getHTgetShtNo, sqlCmd);

            }
            // The remaining GSP tables follow the same rule. Each one is queried only when its
            // name appears in the templates.
            if (alTsql.Contains("gsp_jhdhtz"))
            {
                string getDHTZgetShtNo = "select 'CJDHTZ'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhdhtz  where RecNo like 'CJDHTZ%'";
                getDHTZgetShtNo = JsonProcess.replaceStr(getDHTZgetShtNo, jOrder, null, "生成到货通知单号");

                getDHTZOrderID = GetResultStrinFormSQL(getDHTZgetShtNo, sqlCmd);
            }
            if (alTsql.Contains("gsp_jhdhqyd"))
            {
                string getDHQYDgetShtNo = "select 'CJDHQYD'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhdhqyd  where RecNo like 'CJDHQYD%'";
                getDHQYDgetShtNo = JsonProcess.replaceStr(getDHQYDgetShtNo, jOrder, null, "生成到货请验单号");
                getDHQYDOrderId = GetResultStrinFormSQL(getDHQYDgetShtNo, sqlCmd);
            }
            if (alTsql.Contains("gsp_jhysrktzd"))
            {
                string getYSTZDgetShtNo = "select 'CJYSTZD'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhysrktzd  where RecNo like 'CJYSTZD%'";
                getYSTZDgetShtNo = JsonProcess.replaceStr(getYSTZDgetShtNo, jOrder, null, "生成验收通知单号");
                getYSTZDOrderId = GetResultStrinFormSQL(getYSTZDgetShtNo, sqlCmd);
            }
            if (alTsql.Contains("gsp_gjjltz"))
            {
                // This prefix is GJJLTZ, without CJ, and the jOrder key set below matches it.
                string getGJJLTZgetShtNo = "select 'GJJLTZ'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_gjjltz  where RecNo like 'GJJLTZ%'";
                getGJJLTZgetShtNo = JsonProcess.replaceStr(getGJJLTZgetShtNo, jOrder, null, "生成记录台账单号");
                getGJJLTZOrderId = GetResultStrinFormSQL(getGJJLTZgetShtNo, sqlCmd);
            }
            if (alTsql.Contains("gsp_jhshjlb"))
            {
                string getCJSHJLgetShtNo = "select 'CJSHJL'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhshjlb  where RecNo like 'CJSHJL%'";
                getCJSHJLgetShtNo = JsonProcess.replaceStr(getCJSHJLgetShtNo, jOrder, null, "生成收货记录单号");
                getCJSHJLOrderId = GetResultStrinFormSQL(getCJSHJLgetShtNo, sqlCmd);
            }
            #endregion
            // All eight keys are always written, so templates can reference any of them. The ones
            // for tables that were not referenced keep their variables' initial value.
            jOrder["CJOrderId"] = resultStrOrderId;
            jOrder["CJJHOrderId"] = getJHOrderID;
            jOrder["CJHTOrderId"] = getHTOrderID;
            jOrder["CJDHTZOrderId"] = getDHTZOrderID;
            jOrder["CJDHQYDOrderId"] = getDHQYDOrderId;
            jOrder["CJYSTZDOrderId"] = getYSTZDOrderId;
            jOrder["GJJLTZOrderId"] = getGJJLTZOrderId;
            jOrder["CJSHJLOrderId"] = getCJSHJLOrderId;

        }

        protected override JObject getUsingTable()
        {
            JObject result = new JObject();
            result["UsingTableName"] = "posxsd";
            result["TimeColumnName"] = "xsrq";
            return result;
        }

        /// <summary>
        /// Default connection parameters under host, user and pw, with "." meaning the local
        /// machine.
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            JObject result = new JObject();
            result["host"] = ".";
            result["user"] = "admin";
            result["pw"] = "";
            return result;
        }
    }
}
