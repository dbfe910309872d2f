/*
 * Customises the shared processing for one variant. A new order number is fetched before the
 * purchase-record stage rather than the plan stage. The class also supplies a seven-digit new-code
 * query, its table names and default connection values.
 */
using System;
using System.Data;
using System.Windows.Forms;
using StoreManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhk : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Stores the non-empty result of the filled SqlStrForUpdatePchShtDetail query under
        /// jOrder["jOrder"]. An empty result is thrown inside the try and wrapped again with the
        /// outer prefix.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string strUpdate = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null,"获取采购订单NO");
                string tempJorder;
                tempJorder = GetResultStrinFormSQL(strUpdate, sqlCmd);
                if (!string.IsNullOrEmpty(tempJorder))
                {
                    debugLog.displayLog("取到采购订单No为:" + tempJorder, "");
                    jOrder["jOrder"] = tempJorder;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (System.Exception ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }
        } 

        protected override string GetSqlforNewDrugCode()
        {
            string newDrugCode = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(newDrugCode))
            {
                // Takes the largest seven-character pro_id plus 1, left-pads it with zeros and
                // keeps the last seven characters, so a largest pro_id of 0000123 becomes 0000124.
                // With no such row, isnull gives 0000001.
                newDrugCode = "select isnull(RIGHT(REPLICATE('0',7)+CAST((select max(pro_id)+1 from product where len(pro_id)=7)  as varchar(50)),7),'0000001')";
            }
            return newDrugCode;
        }
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                ["UsingTableName"] = "p_sale",
                ["TimeColumnName"] = "[psl_date]"
            };
        }

        /// <summary>
        /// Supplies default connection values; host "." is the local SQL Server instance.
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            return new JObject

            {
                ["host"] = ".",
                ["user"] = "sa",
                ["pw"] = ""
            };
        }
    }
}
