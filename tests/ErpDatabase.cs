/*
 * Gives tests the ERP database. Use copies the connection string, domain and store ID from the
 * local config into Global; Execute and Scalar then run SQL through the program's own
 * SqlProcessor.
 */
using System.Data;

namespace StoreManager.Tests
{
    /// <summary>
    /// Points Global at the ERP database of sysconfig.json (stubs/erp/schema.sql on MariaDB), as MainNew does on load.
    /// </summary>
    static class ErpDatabase
    {
        public static void Use()
        {
            Global.setSqlConnString((string)SysConfigManager.Instance.SysConfigData["sqlConnString"]);
            Global.setDomain((string)SysConfigManager.Instance.SysConfigData["domain"]);
            Global.setDrugStoreID((int)SysConfigManager.Instance.SysConfigData["drugStoreId"]);
        }

        public static int Execute(string sql)
        {
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            // Each call gets its own connection, which the using block disposes after the
            // statements run; several semicolon-separated statements may be passed in one string.
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            using (sqlConn)
            {
                return SqlProcessor.ExecuteCommd(sql, sqlCmd);
            }
        }

        public static string Scalar(string sql)
        {
            DataTable table = SqlProcessor.readDataSetDataFromDB(sql).Tables[0];
            // Returns null when there are no rows; when the query fails, readDataSetDataFromDB
            // returns null, so Tables[0] throws.
            return table.Rows.Count == 0 ? null : table.Rows[0][0].ToString();
        }
    }
}
