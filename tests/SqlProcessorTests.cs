/*
 * Checks SqlProcessor's statement and query helpers on the ERP database, reading and briefly
 * changing its seeded drugs 100001 and 100002.
 */
using System.Data;
using Xunit;

namespace StoreManager.Tests
{
    public class SqlProcessorTests
    {
        public SqlProcessorTests()
        {
            ErpDatabase.Use();
        }

        [Fact]
        public void ExecuteCommdCountsRowsOfTheOpenTransaction()
        {
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            using (sqlConn)
            {
                // The command runs inside an open transaction, so the row count comes back without
                // the change persisting.
                sqlCmd.Transaction = sqlConn.BeginTransaction();

                // Both IDs exist, so 2 rows are affected.
                Assert.Equal(2, SqlProcessor.ExecuteCommd("UPDATE bsgoods SET Price = Price + 1 WHERE GoodsItemID IN (100001, 100002)", sqlCmd));

                sqlCmd.Transaction.Rollback();
            }
            // Read on a new connection after the rollback, the price is still 12.50.
            Assert.Equal("12.50", SqlProcessor.readDataSetDataFromDB("SELECT Price FROM bsgoods WHERE GoodsItemID = 100001").Tables[0].Rows[0][0].ToString());
        }

        [Fact]
        public void ReadDataSetDataFromDBGivesRowsOrNull()
        {
            // ORDER BY makes 100001 the first row.
            DataSet ds = SqlProcessor.readDataSetDataFromDB("SELECT GoodsName FROM bsgoods WHERE GoodsItemID IN (100001, 100002) ORDER BY GoodsItemID", 30);

            Assert.Equal("阿莫西林胶囊", ds.Tables[0].Rows[0]["GoodsName"]);
            Assert.Equal(2, ds.Tables[0].Rows.Count);
            // A failing query yields null instead of throwing.
            Assert.Null(SqlProcessor.readDataSetDataFromDB("SELECT NoSuchColumn FROM bsgoods"));
        }
    }
}
