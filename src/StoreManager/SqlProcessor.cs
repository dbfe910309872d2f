/*
 * Database and backend helpers. getSqlConForOrderSync is the single place an ERP connection is
 * opened, choosing the provider from the configured sqlType. The caller owns the connection and
 * must close it, as readDataSetDataFromDB does in its finally block. Other helpers run a statement
 * on a prepared command, read the MAC of the first active adapter, and post error logs to the
 * backend without blocking.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using MySql.Data.MySqlClient;

namespace StoreManager
{
    static class SqlProcessor
    {
        /// <summary>
        /// 按本地配置的数据库类型打开ERP数据库连接
        /// </summary>
        public static void getSqlConForOrderSync(ref IDbConnection sqlConn, ref IDbCommand sqlCmd)
        {
            string connString = Global.getSqlConnString();
            // The provider is chosen from sqlType. "sqlserver" and any unknown or missing value
            // fall to the default case.
            switch ((string)SysConfigManager.Instance.SysConfigData["sqlType"])
            {
                case "mysql":
                    sqlConn = new MySqlConnection(connString);
                    break;
                case "oracle":
                    sqlConn = new OracleConnection(connString);
                    break;
                case "access":
                    sqlConn = new OleDbConnection(connString);
                    break;
                default:
                    // A connection string containing "Provider=" is treated as OLE DB; any other
                    // string goes to SqlClient.
                    sqlConn = connString.Contains("Provider=") ? (IDbConnection)new OleDbConnection(connString) : new SqlConnection(connString);
                    break;
            }
            sqlConn.Open();
            sqlCmd = sqlConn.CreateCommand();
            // CommandTimeout is in seconds, so Global.TIMEOUT is divided by 1000. For example,
            // 30000 gives 30.
            sqlCmd.CommandTimeout = Global.TIMEOUT / 1000;
        }

        /// <summary>
        /// 执行sql 返回影响的行数
        /// </summary>
        public static int ExecuteCommd(string sql, IDbCommand sqlCmd)
        {
            sqlCmd.CommandText = sql;
            // Runs on whatever connection and transaction are already attached to sqlCmd, and
            // returns the provider's affected-row count.
            return sqlCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 查询数据 出错时返回null
        /// </summary>
        public static DataSet readDataSetDataFromDB(string sql, int timeout = 30)
        {
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            try
            {
                getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
                sqlCmd.CommandText = sql;
                // Replaces the timeout set when the connection was opened. The value is in
                // seconds, 30 by default.
                sqlCmd.CommandTimeout = timeout;
                // The factory is taken from the connection's own type, so one code path yields the
                // matching MySQL, Oracle, OLE DB or SqlClient adapter.
                DbDataAdapter adapter = DbProviderFactories.GetFactory((DbConnection)sqlConn).CreateDataAdapter();
                adapter.SelectCommand = (DbCommand)sqlCmd;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            }
            catch (Exception ex)
            {
                // Errors go only to the log file and the method returns null, so callers must test
                // for null before reading tables.
                Log.writeLogFile("查询数据出现异常：" + ex.Message + " 执行的sql是：" + sql);
                return null;
            }
            finally
            {
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
        }

        /// <summary>
        /// 本机网卡的MAC地址 格式AA:BB:CC:DD:EE:FF
        /// </summary>
        public static string GetMacAdress()
        {
            // Takes the first interface that is up and not loopback, in the order the system
            // reports them.
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            if (nic == null)
            {
                return "";
            }
            // Each byte becomes two uppercase hex digits joined by colons. When no adapter
            // qualifies, the result is "".
            return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// 上传门店的错误日志 在线程池中发送 不阻塞调用者
        /// </summary>
        /// <param name="text">日志内容</param>
        /// <param name="where">发生的位置</param>
        public static void uploadStoreErrorLog(string text, string where)
        {
            // The upload is queued to the thread pool, so the caller returns at once. Failures are
            // written to the log file and never thrown.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.UploadValues(string.Format("http://{0}/uploadstoreerrorlog", Global.getDomain()), new NameValueCollection
                        {
                            { "drugStoreId", Global.getDrugStoreID().ToString() },
                            { "where", where },
                            { "text", text },
                            { "version", Global.CurrentVersion }
                        });
                    }
                }
                catch (Exception ex)
                {
                    Log.writeLogFile("上传错误日志失败：" + ex.Message + " 日志内容：" + where + " " + text);
                }
            });
        }
    }
}
