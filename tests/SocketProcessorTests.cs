/*
 * Checks the framing of push-link messages and the lookup of the adapter database name for the
 * ydwls adapter.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using StoreManager.PurchaseOrderProcess;
using Xunit;

namespace StoreManager.Tests
{
    public class SocketProcessorTests
    {
        [Fact]
        public void LongMessagesTravelGzippedAndShortOnesPlain()
        {
            // Repeating a four-character string 200 times gives an 800-character value, long
            // enough to be packed.
            string longJson = new JObject { { "msg", string.Concat(Enumerable.Repeat("一键入库", 200)) } }.ToString();

            string packed = SocketProcessor.packData(longJson);

            // Long text gets the GZIP: prefix and unpacks back unchanged; short JSON passes
            // through packData untouched.
            Assert.StartsWith("GZIP:", packed);
            Assert.Equal(longJson, SocketProcessor.unpackData(packed));
            Assert.Equal("{\"code\":200}", SocketProcessor.packData("{\"code\":200}"));
        }

        /// <summary>ydwls with the MariaDB login in place of its SQL Server default.</summary>
        private class MariaDbYdwls : PurchaseOrderProcessforydwls
        {
            /// <summary>
            /// Points the adapter at the local MariaDB login so getOfficialDbName queries the test
            /// server.
            /// </summary>
            public override JObject getDefaultDBParam()
            {
                return new JObject { { "host", "127.0.0.1" }, { "user", "storemanager" }, { "pw", "storemanager" } };
            }
        }

        [Fact]
        public void OfficialDbNameIsTheDatabaseHoldingTheAdaptersTable()
        {
            Assert.Equal("erp_store", new MariaDbYdwls().getOfficialDbName());
        }
    }
}
