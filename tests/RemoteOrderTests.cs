/*
 * Drives the adapter through the push link as the back end would, sending typed messages and
 * checking the answers and the ERP rows they leave. One BackEndLink, and so one socket connection,
 * is shared by every test in the class, so each answer must be read before the next message is
 * sent. Answers carry the request's msgType plus one. The tests expect code 200 on success, 4003
 * when a database step fails and 4002 for a message that cannot be handled.
 */
using System.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace StoreManager.Tests
{
    public class RemoteOrderTests : IClassFixture<BackEndLink>
    {
        private readonly BackEndLink link;

        public RemoteOrderTests(BackEndLink link)
        {
            this.link = link;
            // xUnit builds an instance per test, so this runs before each one and clears every row
            // the tests can create. That covers order IDs from 9000 up, plan and order numbers
            // starting JH9 or CG9, and the test drug, which keeps reruns independent.
            ErpDatabase.Execute("DELETE FROM pchplan WHERE OrderId >= 9000; DELETE FROM pchplan_item WHERE PlanNo LIKE 'JH9%';"
                + "DELETE FROM pchord WHERE OrderId >= 9000; DELETE FROM pchord_item WHERE OrdNo LIKE 'CG9%';"
                + "DELETE FROM pchtrans WHERE OrderId >= 9000; DELETE FROM pchtrans_item WHERE OrderId >= 9000;"
                + "DELETE FROM pchcheck WHERE OrderId >= 9000; DELETE FROM pchcheck_item WHERE OrderId >= 9000;"
                + "DELETE FROM bsgoods WHERE GoodsName = '测试药品'");
        }

        /// <summary>
        /// Builds a stock-in request (msgType 411) with every stage flag true except isOrdTmpCheck;
        /// the orders array is sent as given.
        /// </summary>
        private static object StockIn(params object[] orders)
        {
            return new
            {
                msgType = 411,
                msgId = "t411",
                data = new { isPlanCheck = true, isOrdTmpCheck = false, isTransCheck = true, isRejectedCheck = true, isCheck = true, orders }
            };
        }

        private static object Order(int orderId, string drugCode)
        {
            // Each order has one detail whose batch number holds a single quote, to check that the
            // quote survives the SQL templates.
            return new { orderId, providerCode = "GYS9", cost = 25.5, details = new[] { new { drugCode, qty = 2, price = 12.75, batchNo = "B'1" } } };
        }

        [Fact]
        public void StockInBooksEachEnabledStageOfEachOrder()
        {
            // Two orders yield two answers, one per order and in order; Send returns the first and
            // Answer reads the second.
            JObject first = link.Send(StockIn(Order(9001, "100001"), Order(9002, "100002")));
            JObject second = link.Answer();

            Assert.Equal(412, (int)first["msgType"]);
            Assert.Equal(new[] { 200, 200 }, new[] { (int)first["code"], (int)second["code"] });
            Assert.Equal(new[] { 9001, 9002 }, new[] { (int)first["data"]["orderId"], (int)second["data"]["orderId"] });
            // The plan for order 9002 is expected under PlanNo JH9002, with cost 25.5 read back as
            // 25.50.
            Assert.Equal("25.50", ErpDatabase.Scalar("SELECT Cost FROM pchplan WHERE PlanNo = 'JH9002'"));
            // B''1 is the SQL literal for B'1, so one row per order means the quote was stored
            // intact.
            Assert.Equal("2", ErpDatabase.Scalar("SELECT COUNT(*) FROM pchtrans_item WHERE OrderId IN (9001, 9002) AND BatchNo = 'B''1'"));
            Assert.Equal("2", ErpDatabase.Scalar("SELECT COUNT(*) FROM pchcheck_item WHERE OrderId IN (9001, 9002)"));
            // isOrdTmpCheck was false, so no pchord rows are expected.
            Assert.Equal("0", ErpDatabase.Scalar("SELECT COUNT(*) FROM pchord WHERE OrderId IN (9001, 9002)"));
        }

        [Fact]
        public void FailingStatementRollsBackItsOwnOrderAlone()
        {
            // The second order's drug code is expected to make one of its statements fail, while
            // the first order must still be booked.
            JObject good = link.Send(StockIn(Order(9003, "100001"), Order(9004, "不存在")));
            JObject failed = link.Answer();

            Assert.Equal(200, (int)good["code"]);
            Assert.Equal(4003, (int)failed["code"]);
            Assert.Equal(9004, (int)failed["data"]["orderId"]);
            Assert.Equal("1", ErpDatabase.Scalar("SELECT COUNT(*) FROM pchtrans WHERE OrderId = 9003"));
            // Order 9004 leaves no plan row, so its earlier stages were rolled back along with the
            // failing one.
            Assert.Equal("0", ErpDatabase.Scalar("SELECT COUNT(*) FROM pchplan WHERE OrderId = 9004"));
        }

        [Fact]
        public void DrugRecordIsCreatedOnceAndAnsweredWithItsCode()
        {
            // An empty drugCode asks for a new record; the answer carries the code that was
            // assigned.
            object drug = new { msgType = 413, msgId = "t413", data = new { drugCode = "", drugName = "测试药品", spec = "10片", unit = "盒", factory = "测试药厂", price = 9.9 } };

            JObject created = link.Send(drug);
            string drugCode = (string)created["data"]["drugCode"];
            // Resending the same code is refused with 4003 and must not add a second row.
            JObject duplicate = link.Send(new { msgType = 413, msgId = "t413-2", data = new { drugCode, drugName = "测试药品", spec = "", unit = "", factory = "", price = 1 } });

            Assert.Equal(414, (int)created["msgType"]);
            Assert.Equal(200, (int)created["code"]);
            Assert.Equal("测试药品", ErpDatabase.Scalar("SELECT GoodsName FROM bsgoods WHERE GoodsItemID = '" + drugCode + "'"));
            Assert.Equal(4003, (int)duplicate["code"]);
            Assert.Equal("1", ErpDatabase.Scalar("SELECT COUNT(*) FROM bsgoods WHERE GoodsName = '测试药品'"));
        }

        [Fact]
        public void NewDrugCodeFollowsTheLargest()
        {
            JObject answer = link.Send(new { msgType = 415, msgId = "t415" });

            Assert.Equal(416, (int)answer["msgType"]);
            Assert.Equal(200, (int)answer["code"]);
            // The new code is expected to equal the largest existing GoodsItemID plus one, read
            // back as text.
            Assert.Equal(ErpDatabase.Scalar("SELECT MAX(GoodsItemID) + 1 FROM bsgoods"), (string)answer["data"]["drugCode"]);
        }

        [Fact]
        public void NewDrugCodeGivesItsConnectionBack()
        {
            string connections = "SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE USER = 'storemanager'";
            // One request is made before counting, so the baseline includes whatever connections
            // the link keeps open in steady use.
            link.Send(new { msgType = 415, msgId = "t415-1" });
            int before = int.Parse(ErpDatabase.Scalar(connections));

            link.Send(new { msgType = 415, msgId = "t415-2" });
            link.Send(new { msgType = 415, msgId = "t415-3" });

            // Two more requests must not raise the count, so each request gives its connection
            // back.
            Assert.InRange(int.Parse(ErpDatabase.Scalar(connections)), 0, before);
        }

        [Fact]
        public void PriceChangeUpdatesTheDrug()
        {
            JObject answer = link.Send(new { msgType = 417, msgId = "t417", data = new { drugCode = "100001", price = 13.2 } });
            string price = ErpDatabase.Scalar("SELECT Price FROM bsgoods WHERE GoodsItemID = 100001");
            // Puts 12.50 back, the price SqlProcessorTests expect for drug 100001.
            link.Send(new { msgType = 417, msgId = "t417-2", data = new { drugCode = "100001", price = 12.5 } });

            Assert.Equal(418, (int)answer["msgType"]);
            Assert.Equal(200, (int)answer["code"]);
            Assert.Equal("13.20", price);
        }

        [Fact]
        public void FailedPriceChangeIsRolledBackAndHoldsNoLock()
        {
            string updatePrice = SysConfigRequest.Instance.SqlforUpdateDrugPrice;
            // The appended statement fails after the UPDATE has run; the finally block restores
            // the served SQL for later tests.
            SysConfigRequest.Instance.SqlforUpdateDrugPrice = updatePrice + "; SELECT NoSuchColumn FROM bsgoods";
            JObject answer;
            try
            {
                answer = link.Send(new { msgType = 417, msgId = "t417-3", data = new { drugCode = "100002", price = 99 } });
            }
            finally
            {
                SysConfigRequest.Instance.SqlforUpdateDrugPrice = updatePrice;
            }
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            using (sqlConn)
            {
                // With a one-second lock wait, the UPDATE below fails quickly if the failed
                // request still held a lock on drug 100002's row.
                SqlProcessor.ExecuteCommd("SET SESSION innodb_lock_wait_timeout = 1", sqlCmd);

                Assert.Equal(4003, (int)answer["code"]);
                // One updated row shows the row is free; the next statement undoes the stock
                // change.
                Assert.Equal(1, SqlProcessor.ExecuteCommd("UPDATE bsgoods SET Stock = Stock + 1 WHERE GoodsItemID = 100002", sqlCmd));
                SqlProcessor.ExecuteCommd("UPDATE bsgoods SET Stock = Stock - 1 WHERE GoodsItemID = 100002", sqlCmd);
            }
            // The price is not 99.00, so the failed update was rolled back.
            Assert.NotEqual("99.00", ErpDatabase.Scalar("SELECT Price FROM bsgoods WHERE GoodsItemID = 100002"));
        }

        [Fact]
        public void MessageWithoutDataOrOfUnknownTypeAnswers4002()
        {
            // A 411 without data still answers 412, with code 4002, and echoes the msgId.
            JObject noData = link.Send(new { msgType = 411, msgId = "t411-none" });
            JObject unknown = link.Send(new { msgType = 499, msgId = "t499" });

            Assert.Equal(new[] { 412, 4002 }, new[] { (int)noData["msgType"], (int)noData["code"] });
            Assert.Equal("t411-none", (string)noData["msgId"]);
            Assert.Equal(4002, (int)unknown["code"]);
        }
    }
}
