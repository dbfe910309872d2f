/*
 * Store-specific purchase-order hooks: a fallback query for the next drug code, two bill-number
 * generators, purchase plans switched off, and rejected-order handling switched on only when some
 * rejected-order SQL is configured. Before the order-temp step, BeforeOrdTmp calls the newer
 * generator and writes its number into the order as jdInnerOrderId. Each generator reads the
 * number through one configured query and then runs a second configured statement on the same
 * command.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Data.Odbc;
using System.Data;
using StoreManager;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforbx : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // Yields MAX(yaoid)+1, or 1 when the table has no rows, so an empty table still
                // gets a numeric first code.
                return "SELECT  CASE when COUNT(*)>0 THEN MAX(yaoid)+1 ELSE 1 end  FROM  yaoid ";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

        public String getNewBiLLNoNoForbx(IDbConnection sqlConn, IDbCommand sqlCmd, Log debuglog)
        {
            string newOrdersql = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail ;
            string yaoidsql = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;

            // Reads through SqlProcessor rather than through sqlCmd, so this query does not run on
            // the passed command.
            DataSet ds = SqlProcessor.readDataSetDataFromDB(newOrdersql, 30);

            if (ds == null)
                return "";

            string dl2 = "";
            string sdate = "";

            // Takes sdate and dh2 from the first row of each table only, because the break leaves
            // the row loop after one row. With several tables, the last table that has rows wins.
            foreach (DataTable dt in ds.Tables)

                foreach (DataRow dr in dt.Rows)
                {
                    foreach (DataColumn dc in dt.Columns)
                    {
                        if (dc.ColumnName.Equals("sdate"))
                        {
                            sdate = dr[dc].ToString();
                        }
                        if (dc.ColumnName.Equals("dh2"))
                        {
                            dl2 = dr[dc].ToString();
                        }

                    }
                    break;
                }

            sqlCmd.CommandText = yaoidsql;
            sqlCmd.ExecuteNonQuery();

            // If no row supplied dh2, dl2 stays empty and int.Parse throws. Example: sdate "X" and
            // dh2 "41" give "X0042", because the counter is padded to four digits.
            int dd = int.Parse(dl2) + 1;
            return sdate + dd.ToString().PadLeft(4, '0');
        }

        public String getNewBiLLNoNoForbxNew(IDbConnection sqlConn, IDbCommand sqlCmd, Log debuglog)
        {
            string ordersqlNew = "";
            string sqlpara = "";
            string newOrdersql = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string yaoidsql = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            sqlpara = newOrdersql;
            string result = GetResultStrinFormSQL(sqlpara, sqlCmd);
            debuglog.displayLog(result, "");

            // The query result must contain a '*': the text before it is the prefix and the text
            // after it is an integer counter, so "PX*41" yields "PX0042". Without a '*', index 1
            // throws.
            string userippart = result.Split('*')[1];

            ordersqlNew = result.Split('*')[0] + (int.Parse(userippart) + 1).ToString().PadLeft(4, '0');

            debuglog.displayLog(ordersqlNew, "");

            // The second statement runs only after the number is built; its row count is logged,
            // not checked.
            sqlCmd.CommandText = yaoidsql;
            int i = 0;
            i= sqlCmd.ExecuteNonQuery();
            debuglog.displayLog(i.ToString(), "");

            return ordersqlNew;

        }

        public override bool IsEnterPchPlan(JObject jOrder, bool isPlanCheck, Log debugLog)
        {
            // Purchase plans are never entered for this store, whatever the flags say.
            return false;
        }

        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // True when any of the four rejected-order statements is configured; the order and
            // both flags play no part.
            return (!SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""));
        }

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            string jdInnerOrderId = getNewBiLLNoNoForbxNew(sqlConn, sqlCmd, debugLog);
            jOrder["jdInnerOrderId"] = jdInnerOrderId;
        }

        protected override JObject getUsingTable()
        {
            JObject usingTable = new JObject();
            usingTable["UsingTableName"] = "xsjie";
            usingTable["TimeColumnName"] = "xsrq";
            return usingTable;
        }

    }
}
