/*
 * Runs purchase-order adapters directly against the ERP database, outside the socket link. Each
 * test saves the SysConfigRequest SQL it changes and puts it back in a finally block, because
 * SysConfigRequest.Instance is shared by every test in the run. Tables the test creates and rows
 * it adds are removed in the same finally block.
 */
using System;
using System.Data;
using Newtonsoft.Json.Linq;
using StoreManager.PurchaseOrderProcess;
using Xunit;

namespace StoreManager.Tests
{
    /// <summary>
    /// Adapters of other ERP products whose SQL also runs on MariaDB, called with the ERP database as proRemoteOrder calls them.
    /// </summary>
    public class AdapterTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Global is pointed at the ERP database
        /// again before every one.
        /// </summary>
        public AdapterTests()
        {
            ErpDatabase.Use();
        }

        [Fact]
        public void PlanNumberStartsTheDayAtOneAndCountsOnWithTheDate()
        {
            string today = DateTime.Now.ToString("yyMMdd");
            string billNoSql = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            // The served detail-update SQL is blanked for this test only and restored in the
            // finally block, so later tests see the served value.
            SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail = "";
            // DAO1 is rebuilt empty so the day's numbering starts from a known state.
            ErpDatabase.Execute("DROP TABLE IF EXISTS DAO1; CREATE TABLE DAO1 (DAO12 VARCHAR(20))");
            try
            {
                JObject first = new JObject();
                // Null connection and command are passed; the adapter writes its numbers into the
                // JObject given by ref.
                new PurchaseOrderProcessforqj().BeforePchPlan(null, null, ref first, new Log(null));
                // A row ending in 0003 becomes the day's largest number, so the next plan is
                // expected to continue at 0004 rather than 0002.
                ErpDatabase.Execute("INSERT INTO DAO1 VALUES ('YD" + today + "0003')");
                JObject next = new JObject();
                new PurchaseOrderProcessforqj().BeforePchPlan(null, null, ref next, new Log(null));

                // Worked case: with DAO1 empty the serial is 0001; once YD plus today plus 0003 is
                // present it is 0004, and jjOrderId carries the same serial under the YDJD prefix.
                Assert.Equal("YD" + today + "0001", (string)first["jjInnerOrderId"]);
                Assert.Equal("YD" + today + "0004", (string)next["jjInnerOrderId"]);
                Assert.Equal("YDJD" + today + "0004", (string)next["jjOrderId"]);
            }
            finally
            {
                SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail = billNoSql;
                ErpDatabase.Execute("DROP TABLE DAO1");
            }
        }

        [Fact]
        public void ReceiptStatementsMayEndWithASemicolon()
        {
            string insertOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string insertDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string updateDetail = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
            // Two statements in one string, the last ending with a semicolon; the leading DELETE
            // leaves at most one row for order 9101 when the test is run again.
            SysConfigRequest.Instance.SqlStrForInsertPchTransOrder = "DELETE FROM pchtrans WHERE OrderId = '$orderId$'; "
                + "INSERT INTO pchtrans (OrderId, ProviderCode, Cost) VALUES ('$orderId$', '$providerCode$', '$cost$');";
            // The detail SQL is blanked and details is an empty array, so the test turns on the
            // order statement alone.
            SysConfigRequest.Instance.SqlStrForInsertPchTransDetail = "";
            SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail = "";
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            try
            {
                JObject order = JObject.FromObject(new { orderId = 9101, providerCode = "GYS9", cost = 1.5, details = new object[0] });

                new PurchaseOrderProcessforrkjy().proOrderInsertForPchTrans(sqlConn, sqlCmd, order, false, new Log(null));

                Assert.Equal("GYS9", ErpDatabase.Scalar("SELECT ProviderCode FROM pchtrans WHERE OrderId = 9101"));
            }
            finally
            {
                // The connection is closed first; the config is then restored and the test row
                // deleted through a separate connection.
                sqlConn.Close();
                SysConfigRequest.Instance.SqlStrForInsertPchTransOrder = insertOrder;
                SysConfigRequest.Instance.SqlStrForInsertPchTransDetail = insertDetail;
                SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail = updateDetail;
                ErpDatabase.Execute("DELETE FROM pchtrans WHERE OrderId = 9101");
            }
        }
    }
}
