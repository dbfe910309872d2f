/*
 * Adapts the base purchase process for jh2010. Before the temporary order step, it runs the
 * configured SqlStrForUpdatePchShtOtherItem query to fetch a purchase order number and stores it
 * on the order under the key "jOrder". It also names the sales table and date column handed to the
 * base class, supplies default connection values, and chooses the SQL that yields a new product
 * code.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjh2010 : PurchaseOrderProcessBase
    {

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {

               // There is no fallback here: the configured template is used as is. An empty result
               // is thrown and then caught below, so every failure surfaces under one wrapped
               // message.
               string sqlStr= JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string jsonStr = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(jsonStr))
                {
                    debugLog.displayLog("取到采购订单No为:" + jsonStr, "");
                    jOrder["jOrder"] = jsonStr;

                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception e)
            {
                throw new Exception("取采购订单No出错,错误为: " + e.Message.ToString());
            }

        }

        protected override JObject getUsingTable()
        {
            JObject result = new JObject();
            result["UsingTableName"] = "零售单主";
            result["TimeColumnName"] = "[日期]";

            return result;
        }

        public override JObject getDefaultDBParam()
        {

            JObject dbParam = new JObject();
            dbParam["host"] = ".";
            dbParam["user"] = "sa";
            dbParam["pw"] = "";
            return dbParam;
        }

        protected override string GetSqlforNewDrugCode()
        {
           string newDrugCodeSql= SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            if (string.IsNullOrWhiteSpace(newDrugCodeSql))
            {
                // By default, the next product code is the current maximum 商品编码 plus one, so a
                // maximum of 1000 gives 1001.
                newDrugCodeSql = @"select max(商品编码)+1 from 商品目录";
            }
            return newDrugCodeSql;
        }
    }

    
}
