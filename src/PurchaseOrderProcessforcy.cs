/*
 * Store-specific hooks for a schema that keeps only receiving records. Before the receiving step,
 * BeforePchTrans builds a new receiving number from the latest existing one and writes it into the
 * order. The number is built by getNewBillNoNo, kept in the inherited jrInnerOrderId and jrOrderId
 * fields, appended to OperationRecord and copied into jOrder. The class also supplies a fallback
 * drug-code query, the sales table and time column, and default connection settings.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Data.Odbc;
using System.Data;
using StoreManager;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforcy : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select max(GoodsCode)+1 from Goods";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sheetType = "JR";
                // Any failure while building the number is logged and rethrown with its message
                // kept, including a latest id too short to split.
                getNewBillNoNo(sheetType, ref jrInnerOrderId, ref jrOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");

                OperationRecord += "  取到的收货管理新单号：" + jrInnerOrderId;

            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);
            }
            //查询到的单号有问题；跳出
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }

        void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId,
            IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        { /**********取最近的一个收货管理单号***********/
            string sqlpara = "";
            // Only "JR" gets a query; any other sheet type leaves sqlpara empty.
            if (sheetType == "JD")
            {
                //采盈只有收货管理
                sqlpara = "";
            }
            else if (sheetType == "JR")
            {
                sqlpara = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                if (string.IsNullOrWhiteSpace(sqlpara))
                {
                    // The fallback returns the largest ReceiptID of type 0, or an empty string
                    // when there is none.
                    sqlpara = "select iif(isnull(max(ReceiptID)),'',max(ReceiptID)) from Manifest where ReceiptType=0";
                }
                
            }
            string result = GetResultStrinFormSQL(sqlpara, sqlCmd);
            String resultStr = result;
            // The latest id is read as three fixed parts: characters 0-2 are a prefix, 3-5 the day
            // of the year, and 6-8 a sequence. A result shorter than nine characters makes
            // Substring throw.
            String tempdh = resultStr.Substring(0, 3);
            String tempday = resultStr.Substring(3, 3);
            String dhpart = resultStr.Substring(6, 3);
            String day = DateTime.Now.DayOfYear.ToString().PadLeft(3, '0');
            // The sequence continues only within the same day of the year and restarts at 001
            // otherwise. Example: on day 45, "ABC045012" becomes "ABC045013"; on day 46 it becomes
            // "ABC046001". PadLeft never truncates, so 999 becomes 1000.
            if (day == tempday)
            {
                int dh = int.Parse(dhpart);
                dh++;
                dhpart = dh.ToString().PadLeft(3, '0');
            }
            else
            {
                day = DateTime.Now.DayOfYear.ToString().PadLeft(3, '0');
                dhpart = "001";
            }
            // Both ids receive the same value.
            innerOrderId = tempdh + day + dhpart;
            orderId = tempdh + day + dhpart;
        }


        protected override JObject getUsingTable()
        {
            JObject usingTable = new JObject();
            usingTable["UsingTableName"] = "saledaily";
            usingTable["TimeColumnName"] = "saledate";
            return usingTable;
        }

        public override JObject getDefaultDBParam()
        {
            JObject param = new JObject();

            param["host"] = ".";
            param["user"] = "admin";
            param["pw"] = "<db-password>";

            return param;
        }

    }
}
