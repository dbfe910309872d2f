/*
 * Assigns new bill numbers to plan, purchase and receiving orders before their rows are written.
 * Each Before hook calls a generator that reads the latest id of one table and derives the next.
 * The generator fills the inherited inner and outer id fields by ref; the hook then appends to
 * OperationRecord, copies both ids into jOrder, and throws if either is empty.
 * getNewBiLLNoNoForbzl builds two letters, today's yyMMdd and a four-digit daily counter.
 * getNewBiLLNoNoForbzl_other builds two letters and a ten-digit running counter.
 */
using System;
using System.Data;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfords : PurchaseOrderProcessBase
    {
        override public void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //采购计划存储id  
                if (!(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals("")))
                {
                    // The running-counter generator is used only when SqlStrForUpdatePchShtDetail
                    // is set and isZeroBill finds a row for it.
                    if (isZeroBill(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail))
                    {
                        // JJ matches no named branch in either generator, so plan ids come from
                        // D_cgPlan.planid.
                        getNewBiLLNoNoForbzl_other("JJ", ref jjInnerOrderId, ref jjOrderId);
                    }
                    else
                    {
                        getNewBiLLNoNoForbzl("JJ", ref jjInnerOrderId, ref jjOrderId);
                    }
                }
                else
                {
                    getNewBiLLNoNoForbzl("JJ", ref jjInnerOrderId, ref jjOrderId);
                }

                debugLog.displayLog("取到的采购计划新单号：" + jjInnerOrderId, "");
                OperationRecord = OperationRecord + "  取到的采购计划新单号：" + jjInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购计划新单号出现异常：" + e.Message, "");
                throw new Exception("取采购计划新单号出现异常:" + e.Message);
            }

            // A null DataSet leaves the ref fields unchanged, so they keep whatever they held
            // before this call.
            if (jjInnerOrderId.Equals("") || jjOrderId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。", "");
                throw new Exception("采购计划生成的新单号为空。。。");
            }
            jOrder["jjInnerOrderId"] = jjInnerOrderId;
            jOrder["jjOrderId"] = jjOrderId;
        }
        override public void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //调用新单号  
            try
            {
                // JR reads the latest D_cgOrder.orderid.
                getNewBiLLNoNoForbzl("JR", ref jdInnerOrderId, ref jdOrderId);

                debugLog.displayLog("取到的采购记录新单号：" + jdInnerOrderId, "");
                OperationRecord = OperationRecord + "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + e.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + e.Message);
            }
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }
        override public void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // GO reads the latest D_Gsp_Sh.shid.
                getNewBiLLNoNoForbzl("GO", ref jrInnerOrderId, ref jrOrderId);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                OperationRecord = OperationRecord + "  取到的收货管理新单号：" + jrInnerOrderId;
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

        /// <summary>
        /// Supplies table V_Lsd with time column zdrq.
        /// </summary>
        override protected JObject getUsingTable()
        {
            JObject jRst = new JObject(
                new JProperty("UsingTableName", "V_Lsd"),
                new JProperty("TimeColumnName", "zdrq")
                );
            return jRst;
        }

        /// <summary>
        /// Uses the SqlStrForUpdatePchShtOtherItem setting when set. The default takes 12
        /// characters of each zb...YZ pxid from position 3, keeps the largest numeric value, adds
        /// 2, and zero-pads to twelve digits. Example: highest zb000000000005YZ gives
        /// zb000000000007YZ; no match gives 1+2, so zb000000000003YZ.
        /// </summary>
        override protected string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem))
            {
                return "select 'zb'+right('000000000000'+cast((isnull(max(cast(substring(pxid,3,12) as numeric)),000000000001)+2) as varchar),12)+'YZ' from b_pxmx where pxid LIKE 'zb%%YZ'";
            }
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
        }
        /// <summary>
        /// Returns true once any table of the result has a row, after reading that row's first
        /// cell. It returns false for a null DataSet or no rows. The (string) cast throws on a
        /// non-string or DBNull cell.
        /// </summary>
        bool isZeroBill(string sqlStr)
        {
            bool rtb = false;
            DataSet ds = SqlProcessor.readDataSetDataFromDB(sqlStr, 30);
            if (ds == null)
            {
                return rtb;
            }
            foreach (DataTable item in ds.Tables)
            {
                foreach (DataRow r in item.Rows)
                {
                    foreach (DataColumn col in item.Columns)
                    {
                        string innerStr = (string)r[col];
                        rtb = true;
                        break;

                    }
                    break;
                }
            }
            return rtb;
        }

        /// <summary>
        /// Reads the latest id for the sheetType; JD uses the SqlStrForInsertPchShtOtherItem
        /// setting. Everything after the first two characters is incremented as one number padded
        /// to ten digits. Example: last id YD0000000041 gives inner YD0000000042 and, for JJ, outer
        /// YDJJ0000000042. With no id the counter starts from 1, yielding YD0000000002.
        /// </summary>
        string getNewBiLLNoNoForbzl_other(string sheetType, ref string innerOrderId, ref string orderId)
        {
            string stSql = "";
            if (sheetType == "JD")
            {
                stSql = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            else if (sheetType == "JR")
            {
                stSql = "select top 1 orderid from D_cgOrder order by orderid desc";
            }
            else if (sheetType == "GO")
            {
                stSql = "select top 1 shid from D_Gsp_Sh order by shid desc";
            }
            else
            {
                stSql = "select top 1 planid from D_cgPlan order by planid desc";
            }
            DataSet ds = SqlProcessor.readDataSetDataFromDB(stSql, 30);
            if (ds == null)
            {
                return "";
            }
            string maxOrderId = "";
            foreach (DataTable item in ds.Tables)
            {
                foreach (DataRow r in item.Rows)
                {
                    foreach (DataColumn col in item.Columns)
                    {
                        // The break only leaves the column loop, so the first cell of the last row
                        // read wins.
                        maxOrderId = (string)r[col];
                        break;
                    }
                }
            }
            string preString = "";
            string nextString = "";
            if (maxOrderId.Equals(""))
            {
                preString = "YD";//采购类  
                nextString = "1";
            }
            else
            {
                preString = maxOrderId.Substring(0, 2);
                nextString = maxOrderId.Substring(2);
            }
            int onextString = int.Parse(nextString);
            onextString++;
            nextString = onextString.ToString().PadLeft(10, '0');
            string rstString = preString + nextString;

            innerOrderId = preString + nextString;
            orderId = preString + sheetType + nextString;
            return rstString;
        }
        /// <param name="sheetType">JD:采购/退</param>  
        string getNewBiLLNoNoForbzl(string sheetType, ref string innerOrderId, ref string orderId)
        {
            string stSql = "";
            if (sheetType == "JD")
            {
                stSql = "select top 1 planid from D_cgPlan order by planid desc";
            }
            else if (sheetType == "JR")
            {
                stSql = "select top 1 orderid from D_cgOrder order by orderid desc";
            }
            else if (sheetType == "GO")
            {
                stSql = "select top 1 shid from D_Gsp_Sh order by shid desc";
            }
            else
            {
                stSql = "select top 1 planid from D_cgPlan order by planid desc";
            }
            DataSet ds = SqlProcessor.readDataSetDataFromDB(stSql, 30);
            if (ds == null)
            {
                return "";
            }
            string maxOrderId = "";
            foreach (DataTable item in ds.Tables)
            {
                foreach (DataRow r in item.Rows)
                {
                    foreach (DataColumn col in item.Columns)
                    {
                        maxOrderId = (string)r[col];
                        break;
                    }
                }
            }
            if (maxOrderId.Equals(""))
            {
                // Seeding with today and 0000 makes the first id end in 0001.
                maxOrderId = "YD" + DateTime.Now.ToString("yyMMdd") + "0000";
            }
            string preString = maxOrderId.Substring(0, 2);
            // A counter past 9999 pads to five digits, so the next call reads a seven-character
            // middle part that never equals today, and the counter restarts at 0001. Ids shorter
            // than six characters make Substring throw.
            string dateString = maxOrderId.Substring(2, maxOrderId.Length - 6);
            string nextString = maxOrderId.Substring(maxOrderId.Length - 4, 4);
            string nowString = System.DateTime.Now.ToString("yyMMdd");
            if (nowString == dateString)
            {
                int onextString = int.Parse(nextString);
                onextString++;
                nextString = onextString.ToString().PadLeft(4, '0');
            }
            else
            {
                nowString = System.DateTime.Now.ToString("yyMMdd");
                nextString = "0001";
            }
            string rstString = preString + nowString + nextString;

            innerOrderId = preString + nowString + nextString;
            orderId = preString + sheetType + nowString + nextString;
            return rstString;
        }
    }
}
