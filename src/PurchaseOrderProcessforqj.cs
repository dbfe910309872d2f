/*
 * Supplies the qj variant of the purchase-order process, mainly by generating new sheet numbers
 * before a purchase plan (JD) or a receipt (GO) is written. BeforePchPlan runs the configured
 * SqlStrForUpdatePchShtDetail query through isZeroBill to choose between a plain running-number
 * scheme and a date-stamped one. BeforePchTrans always uses the date-stamped scheme. Both
 * generators read the highest stored number from a table chosen by sheet type and derive the next
 * one. They hand back an inner id and an order id through ref parameters, which the hooks copy
 * into the order JSON and append to fetchedSheetIds.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforqj : PurchaseOrderProcessBase
    {
        #region "采购计划"
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // An empty configured query always selects the date-stamped numbering; a non-empty
                // one is executed, and any returned value switches to the running-number scheme.
                if (!SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
                {
                    bool isTest = isZeroBill(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail);
                    if (isTest)
                    {
                        getNewBiLLNoNoForbzl_other("JD", ref jjInnerOrderId, ref jjOrderId);
                    }
                    else
                    {
                        getNewBiLLNoNoForbzl("JD", ref jjInnerOrderId, ref jjOrderId);
                    }
                }
                else
                {
                    getNewBiLLNoNoForbzl("JD", ref jjInnerOrderId, ref jjOrderId);
                }
                
                debugLog.displayLog("取到的采购计划新单号：" + jjInnerOrderId, "");
                fetchedSheetIds = fetchedSheetIds + "  取到的采购计划新单号：" + jjInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购计划新单号出现异常：" + e.Message, "");
                // Rethrowing as a plain Exception keeps only the message text, so callers see one
                // exception type for any numbering failure.
                throw new Exception("取采购计划新单号出现异常:" + e.Message);
            }

            // Either id left empty, for instance when the number query returned no DataSet, stops
            // the plan before jOrder is changed.
            if (jjInnerOrderId.Equals("") || jjOrderId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。", "");
                throw new Exception("采购计划生成的新单号为空。。。");
            }

            jOrder["jjInnerOrderId"] = jjInnerOrderId;
            jOrder["jjOrderId"] = jjOrderId;
        }
        public override bool IsEnterOrdTmp(JObject jOrder, bool isOrdTmpCheck, Log debugLog)
        {
            // Always false for this variant, whatever the order or the isOrdTmpCheck flag.
            return false;
        }
        #endregion

        #region  “收货管理”
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                getNewBiLLNoNoForbzl("GO", ref jrInnerOrderId, ref jrOrderId);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                fetchedSheetIds = fetchedSheetIds + "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + e.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + e.Message);
            }

            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("收货管理生成的新单号为空。。。");
            }

            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }
        protected override JObject getUsingTable()
        {
            return new JObject(){{"UsingTableName","hosreceipt_xianjin"},{ "TimeColumnName", "paydate"}};
        }
        /// <summary>
        /// 计算新的药品编码的sql
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // Fallback when no query is configured: one more than the largest itemno, padded
                // by prefixing seven zeros and keeping the last eight characters, so a maximum of
                // 123 yields "00000124".
                return "select substr('0000000'||(max(itemno)+1), -8, 8) FROM ITEM_FEIYAOPIN";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;    
            }
            
        }
        /// <summary>
        /// Returns true as soon as the query yields at least one row with at least one column,
        /// whatever its value; a null DataSet or no rows gives false. The breaks leave only the
        /// column and row loops, but b is never set back to false.
        /// </summary>
        private bool isZeroBill(string sqlStr)
        {
            bool b = false;
            DataSet ds = SqlProcessor.readDataSetDataFromDB(sqlStr);
            if (ds == null)
            {
                return b;
            }
            foreach (DataTable t in ds.Tables)
            {
                foreach (DataRow r in t.Rows)
                {
                    foreach (DataColumn c in t.Columns)
                    {
                        string vals = r[c].ToString();
                        b = true;
                        break;
                    }
                    break;
                }
            }
            return b;
        }
        private string getNewBiLLNoNoForbzl_other(string sheetType, ref string innerOrderId, ref string orderId)
        {
            string sqlStr = "";

            if (sheetType == "JD")
            {
                // JD and GO read the newest DAO12 or DAA15 value; any other sheet type falls to
                // the D_cgPlan query.
                sqlStr = "select DAO12 from DAO1 where 1 order by DAO12 desc limit 1";
            }
            else if (sheetType == "GO")
            {
                sqlStr = "select DAA15 from DAA1 where 1 order by DAA15 desc limit 1";
            }
            else
            {
                sqlStr = "select top 1 planid from D_cgPlan order by planid desc";
            }
            DataSet ds = SqlProcessor.readDataSetDataFromDB(sqlStr);
            if (ds == null)
            {
                return "";
            }
            string lsReDrugCode = "";
            foreach (DataTable t in ds.Tables)
            {
                foreach (DataRow r in t.Rows)
                {
                    foreach (DataColumn c in t.Columns)
                    {
                        // Takes the first column of each row, so the last row read wins; the
                        // queries ask for a single row.
                        lsReDrugCode = (string)r[c];
                        break;
                    }
                }
            }
            string lsDrugCodeHead = "";
            string lsDrugCodeCenter = "";

            // With no stored number the prefix is YD and the counter starts from 1, so the first
            // id produced is "YD0000000002".
            if (lsReDrugCode.Equals(""))
            {
                lsDrugCodeHead = "YD";
                lsDrugCodeCenter = "1";
            }
            else
            {
                // A stored number splits into a two-character prefix and a remainder that must
                // parse as an int; "YD0000000041" gives YD and 41, which becomes 42, padded to
                // "0000000042".
                lsDrugCodeHead = lsReDrugCode.Substring(0, 2);
                lsDrugCodeCenter = lsReDrugCode.Substring(2, lsReDrugCode.Length - 2);

            }

            int newCenterCode = int.Parse(lsDrugCodeCenter);
            newCenterCode++;
            lsDrugCodeCenter = newCenterCode.ToString().PadLeft(10, '0');
            lsReDrugCode = lsDrugCodeHead + lsDrugCodeCenter;
            innerOrderId = lsDrugCodeHead + lsDrugCodeCenter;
            // The order id puts the sheet type after the prefix, e.g. "YDJD0000000042", while the
            // inner id and the return value omit it.
            orderId = lsDrugCodeHead + sheetType + lsDrugCodeCenter;

            return lsReDrugCode;
        }

        private string getNewBiLLNoNoForbzl(string sheetType, ref string innerOrderId, ref string orderId)
        {
            string sqlStr = "";

            if (sheetType == "JD")
            {
                sqlStr = "select DAO12 from DAO1 where 1 order by DAO12 desc limit 1";
            }
            else if (sheetType == "JR")
            {
                sqlStr = "select top 1 orderid from D_cgOrder order by orderid desc";
            }
            else if (sheetType == "GO")
            {
                sqlStr = "select DAA15 from DAA1 where 1 order by DAA15 desc limit 1";
            }
            else
            {
                sqlStr = "select top 1 planid from D_cgPlan order by planid desc";
            }
            DataSet ds = SqlProcessor.readDataSetDataFromDB(sqlStr);
            if (ds == null)
            {
                return "";
            }
            string lsReDrugCode = "";
            foreach (DataTable t in ds.Tables)
            {
                foreach (DataRow r in t.Rows)
                {
                    foreach (DataColumn c in t.Columns)
                    {
                        lsReDrugCode = (string)r[c];
                        break;
                    }
                }
            }
            if (lsReDrugCode.Equals(""))
            {
                // With no stored number a seed with today's yyMMdd and counter 0000 is used, so
                // the first id of the day ends in 0001.
                lsReDrugCode = "YD" + DateTime.Now.ToString("yyMMdd") + "0000";
            }
            // Assumes a two-character prefix, a middle date part and a four-digit counter; the
            // middle slice is Length-6 characters, so a 12-character id gives exactly the six date
            // digits.
            string lsDrugCodeHead = lsReDrugCode.Substring(0, 2);
            string lsDrugCodeTwo = lsReDrugCode.Substring(2, lsReDrugCode.Length - 6);
            string lsDrugCodeCenter = lsReDrugCode.Substring(lsReDrugCode.Length - 4, 4);

            // The counter continues only when the stored date equals today: with today as D,
            // "YD"+D+"0007" becomes "YD"+D+"0008", while a number from any other day restarts at
            // 0001.
            if (DateTime.Now.ToString("yyMMdd") == lsDrugCodeTwo)
            {
                int newCenterCode = int.Parse(lsDrugCodeCenter);
                newCenterCode++;
                lsDrugCodeCenter = newCenterCode.ToString().PadLeft(4, '0');
            }
            else
            {
                lsDrugCodeCenter = "0001";
            }

            string lsDrugCodeDate = DateTime.Now.ToString("yyMMdd");
            lsReDrugCode = lsDrugCodeHead + lsDrugCodeDate + lsDrugCodeCenter;
            innerOrderId = lsDrugCodeHead + lsDrugCodeDate + lsDrugCodeCenter;
            // For JD the order id becomes "YDJD" + date + counter; the inner id and returned value
            // omit the sheet type.
            orderId = lsDrugCodeHead + sheetType + lsDrugCodeDate + lsDrugCodeCenter;
            
            return lsReDrugCode;
        }
        #endregion
    }
}
