/*
 * Checks how JsonProcess.replaceStr fills SQL templates from order and detail JSON. The assembly
 * attribute below runs every test in the run one at a time, since they share singletons, Global
 * and one database.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StoreManager.Tests
{
    public class JsonProcessTests
    {
        [Fact]
        public void ReplaceStrTakesDetailBeforeOrderDoublesQuotesAndEmptiesNull()
        {
            JObject order = new JObject { { "orderId", 7 }, { "drugCode", "order" }, { "memo", null } };
            JObject detail = new JObject { { "drugCode", "O'Neil" } };

            // Worked case: $drugCode$ and VAL_drugCode both take the detail's O'Neil over the
            // order's value and double its quote. The null memo becomes empty, and orderId 7 fills
            // both forms.
            string sql = JsonProcess.replaceStr("$orderId$ '$drugCode$' '$memo$' 'VAL_drugCode'+VAL_orderId", order, detail, "测试");

            Assert.Equal("7 'O''Neil' '' 'O''Neil'+7", sql);
        }

        [Fact]
        public void ReplaceStrNamesWhatAndTheMissingField()
        {
            // A missing field throws, and the message carries both the caller's label and the
            // field name; a null detail is accepted.
            Exception ex = Assert.Throws<Exception>(() => JsonProcess.replaceStr("'$batchNo$'", new JObject(), null, "收货管理 明细插入"));

            Assert.Contains("收货管理 明细插入", ex.Message);
            Assert.Contains("batchNo", ex.Message);
        }
    }
}
