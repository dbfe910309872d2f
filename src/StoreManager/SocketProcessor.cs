/*
 * Keeps a reconnecting TCP link to the backend, reads one JSON message per line, dispatches it by
 * msgType to an ERP-specific order handler, and replies with msgType + 1. The constructor picks
 * the handler by reflection from erpType and may add a database name to the connection string.
 * Start then runs the read loop on a background thread. The writer is shared between that loop and
 * any sender under sendLock, and is null whenever no connection is open. Lines longer than the
 * configured length may be gzip-compressed, base64-encoded and prefixed with GZIP_HEAD, in both
 * directions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager
{
    /// <summary>
    /// 与后台的Socket连接 接收后台下发的业务数据 交给ERP对应的订单处理类处理并回复
    /// 一行一条UTF-8的json 超过压缩长度时为 "GZIP:" + gzip后的base64
    /// </summary>
    class SocketProcessor
    {
        private const string GZIP_HEAD = "GZIP:";
        //断开后重连的间隔
        private const int RECONNECT_INTERVAL = 5000;

        private Log debugLog;
        private Update update;
        private PurchaseOrderProcessBase orderProcess;
        /// <summary>
        /// Replaced on each connect and set to null on each disconnect, always under sendLock.
        /// SendData therefore either writes to the live stream or throws.
        /// </summary>
        private StreamWriter socketWriter;
        private readonly object sendLock = new object();

        public SocketProcessor(Log debugLog, Update update)
        {
            this.debugLog = debugLog;
            this.update = update;
            // Registers this instance so that Log.SendData routes every reply through this
            // connection.
            debugLog.Socket = this;

            //按配置的ERP类型创建订单处理类
            string erpType = (string)SysConfigManager.Instance.SysConfigData["erpType"];
            // The base handler stays in use when erpType is empty or no matching class is found.
            orderProcess = new PurchaseOrderProcessBase();
            if (!string.IsNullOrEmpty(erpType))
            {
                // The type name is built by convention: erpType "X" resolves
                // StoreManager.PurchaseOrderProcess.PurchaseOrderProcessforX. Without an assembly
                // name, Type.GetType searches the calling assembly and the core library.
                Type processType = Type.GetType("StoreManager.PurchaseOrderProcess.PurchaseOrderProcessfor" + erpType);
                if (processType == null)
                {
                    debugLog.displayLog("未找到ERP类型为" + erpType + "的订单处理类 使用默认处理", "[异常]");
                }
                else
                {
                    // The class needs a public parameterless constructor and must derive from
                    // PurchaseOrderProcessBase. Otherwise creation or the cast throws out of this
                    // constructor.
                    orderProcess = (PurchaseOrderProcessBase)Activator.CreateInstance(processType);
                }
            }
            debugLog.displayLog("订单处理类：" + orderProcess.GetType().Name, "[信息]");

            //连接字符串未指定数据库时 查找正式使用的数据库
            string sqlType = (string)SysConfigManager.Instance.SysConfigData["sqlType"];
            DbConnectionStringBuilder connBuilder = new DbConnectionStringBuilder { ConnectionString = Global.getSqlConnString() };
            // Applies only to mysql and sqlserver, and only when neither a "database" nor an
            // "initial catalog" key is present. DbConnectionStringBuilder matches keys
            // case-insensitively.
            if ((sqlType == "mysql" || sqlType == "sqlserver") && !connBuilder.ContainsKey("database") && !connBuilder.ContainsKey("initial catalog"))
            {
                string dbName = orderProcess.getOfficialDbName();
                debugLog.displayLog("连接字符串未指定数据库 查找正式使用的数据库结果：" + (dbName == "" ? "未找到" : dbName), "[信息]");
                if (!string.IsNullOrEmpty(dbName))
                {
                    // Both the global connection string and Global's database name are updated, so
                    // every later connection opened through SqlProcessor uses this database.
                    connBuilder["database"] = dbName;
                    Global.setSqlConnString(connBuilder.ConnectionString);
                    Global.setDb(dbName);
                }
            }
        }

        /// <summary>
        /// 启动连接线程
        /// </summary>
        public void Start()
        {
            Thread socketThread = new Thread(connectSocket);
            socketThread.IsBackground = true;
            socketThread.Start();
        }

        //连接后台 断开后隔一段时间重连
        private void connectSocket()
        {
            // Expected as "host:port". A value without a colon makes hostPort[1] throw inside the
            // try, so it is logged and retried every few seconds like any failed connect.
            string socketServer = (string)SysConfigManager.Instance.SysConfigData["socketServer"] ?? "";
            while (true)
            {
                try
                {
                    using (TcpClient tcpClient = new TcpClient())
                    {
                        string[] hostPort = socketServer.Split(':');
                        tcpClient.Connect(hostPort[0], int.Parse(hostPort[1]));
                        // UTF8Encoding(false) writes no byte-order mark, so the first line sent
                        // carries no extra bytes before the JSON.
                        StreamReader socketReader = new StreamReader(tcpClient.GetStream(), new UTF8Encoding(false));
                        lock (sendLock)
                        {
                            // AutoFlush sends each reply as soon as it is written. NewLine is
                            // fixed to "\n" instead of the Windows default "\r\n".
                            socketWriter = new StreamWriter(tcpClient.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                        }
                        Global.setIsConnSocket(true);
                        debugLog.displayLog("已连接后台 " + socketServer, "[成功]");

                        string line;
                        // ReadLine returns null when the backend closes the stream. Empty lines,
                        // such as keep-alives, are skipped.
                        while ((line = socketReader.ReadLine()) != null)
                        {
                            if (line.Length == 0)
                            {
                                continue;
                            }
                            JObject message;
                            try
                            {
                                // DateParseHandling.None keeps date-like strings as plain strings.
                                // FloatParseHandling.Decimal keeps a price such as 12.30 as the
                                // decimal 12.30, so replaceStr later prints "12.30" rather than a
                                // rounded double.
                                message = JsonConvert.DeserializeObject<JObject>(unpackData(line), new JsonSerializerSettings
                                {
                                    DateParseHandling = DateParseHandling.None,
                                    FloatParseHandling = FloatParseHandling.Decimal
                                });
                            }
                            catch (Exception ex)
                            {
                                // A bad line is logged and skipped, and the connection stays open.
                                // No reply is sent, because the msgId is unknown.
                                debugLog.displayLog("收到无法解析的数据：" + ex.Message, "[异常]");
                                continue;
                            }
                            // Handling runs on the socket thread, so the next line is read only
                            // after this message, including its database work and replies, has
                            // finished.
                            proRemoteOrder(message, debugLog);
                        }
                        // A normal close is turned into an exception, so it shares the disconnect
                        // handling below.
                        throw new IOException("后台已关闭连接");
                    }
                }
                catch (Exception ex)
                {
                    lock (sendLock)
                    {
                        // Cleared before the reconnect wait, so replies attempted during the gap
                        // fail at once instead of writing to a closed stream.
                        socketWriter = null;
                    }
                    Global.setIsConnSocket(false);
                    Global.SocketError = ex.Message;
                    debugLog.displayLog("与后台的连接断开：" + ex.Message + " " + RECONNECT_INTERVAL / 1000 + "秒后重连", "[异常]");
                }
                // Runs after every failure or close. The loop never exits, and the background
                // thread ends with the process.
                Thread.Sleep(RECONNECT_INTERVAL);
            }
        }

        /// <summary>
        /// 发送一条数据到后台
        /// </summary>
        public void SendData(string json)
        {
            lock (sendLock)
            {
                if (socketWriter == null)
                {
                    throw new IOException("未连接后台");
                }
                // The lock keeps concurrent replies from interleaving bytes on the stream.
                socketWriter.WriteLine(packData(json));
            }
        }

        /// <summary>
        /// 按压缩开关及长度压缩
        /// </summary>
        public static string packData(string json)
        {
            // Length is counted in UTF-16 characters, not UTF-8 bytes. With gzip off, or at or
            // below OpenGzipLen, the text is sent unchanged.
            if (!Global.IsUseGzip || json.Length <= Global.OpenGzipLen)
            {
                return json;
            }
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            using (MemoryStream ms = new MemoryStream())
            {
                // The inner using disposes the GZipStream before ToArray, which flushes the final
                // block and footer into ms.
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
                {
                    gzip.Write(jsonBytes, 0, jsonBytes.Length);
                }
                // Base64 keeps the compressed bytes free of newline characters, so line framing
                // still holds.
                return GZIP_HEAD + Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// 还原压缩过的数据
        /// </summary>
        public static string unpackData(string line)
        {
            // Lines without the prefix are returned as they are. StartsWith here uses
            // culture-sensitive comparison.
            if (!line.StartsWith(GZIP_HEAD))
            {
                return line;
            }
            using (GZipStream gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(line.Substring(GZIP_HEAD.Length))), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// 处理后台下发的业务数据并回复
        /// </summary>
        /// <param name="message">{"msgType", "msgId", "data"}</param>
        /// <param name="debugLog">日志</param>
        public void proRemoteOrder(JObject message, Log debugLog)
        {
            // A missing msgType becomes 0, which falls to the default branch and is answered with
            // type 1. A missing msgId becomes "".
            int msgType = (int?)message["msgType"] ?? 0;
            string msgId = (string)message["msgId"] ?? "";
            debugLog.displayLog("收到后台数据 类型：" + msgType + " 流水号：" + msgId, "[信息]");
            try
            {
                // Only these three types need a data object. Checking here lets each handler cast
                // message["data"] without a null test.
                if ((msgType == 411 || msgType == 413 || msgType == 417) && !(message["data"] is JObject))
                {
                    sendResult(debugLog, msgType + 1, msgId, "socket收到的业务数据为空", null, 4002);
                    return;
                }
                switch (msgType)
                {
                    case 411:
                        proInStock(message, msgId, debugLog);
                        break;
                    case 413:
                        proCreateDrugInfo(message, msgId, debugLog);
                        break;
                    case 415:
                        sendResult(debugLog, 416, msgId, "获取新药品编码成功", new Dictionary<string, object> { { "drugCode", orderProcess.GetNewDrugCode(debugLog) } }, 200);
                        break;
                    case 417:
                        bool isChanged = orderProcess.ChangePrice(msgId, ref message, debugLog);
                        // ChangePrice receives message by ref, so drugCodeOf reads the data as the
                        // handler left it.
                        sendResult(debugLog, 418, msgId, isChanged ? "修改药品价格成功" : "修改药品价格失败", drugCodeOf(message), isChanged ? 200 : 4003);
                        break;
                    case 419:
                        bool isUpdate = update.CheckBeginUpdate(true);
                        sendResult(debugLog, 420, msgId, isUpdate ? "已启动升级程序" : "当前不需要升级", new Dictionary<string, object> { { "isUpdate", isUpdate } }, 200);
                        break;
                    default:
                        sendResult(debugLog, msgType + 1, msgId, "未知的业务类型：" + msgType, null, 4002);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by a handler is answered with msgType + 1 and code 4003.
                sendResult(debugLog, msgType + 1, msgId, ex.Message, null, 4003);
            }
        }

        //一键入库 每个订单一个事务 逐个回复
        private void proInStock(JObject message, string msgId, Log debugLog)
        {
            // The cast cannot fail here because proRemoteOrder has already checked that data is a
            // JObject.
            JObject data = (JObject)message["data"];
            JToken orders = data["orders"];
            if (!(orders is JArray))
            {
                sendResult(debugLog, 412, msgId, "socket收到的一键入库数据中没有订单", null, 4002);
                return;
            }
            // Flags that are missing or null default to false.
            bool isPlanCheck = (bool?)data["isPlanCheck"] ?? false;
            bool isOrdTmpCheck = (bool?)data["isOrdTmpCheck"] ?? false;
            bool isTransCheck = (bool?)data["isTransCheck"] ?? false;
            bool isRejectedCheck = (bool?)data["isRejectedCheck"] ?? false;
            bool isCheck = (bool?)data["isCheck"] ?? false;

            // The count is re-read on every pass because InitInStockList and proOrderBeforeInsert
            // receive orders by ref and may replace the array.
            for (int i = 0; i < ((JArray)orders).Count; i++)
            {
                JObject jOrder = orders[i] as JObject;
                if (jOrder == null)
                {
                    // A non-object entry gets its own failure reply and does not stop the
                    // remaining orders.
                    sendResult(debugLog, 412, msgId, string.Format("orders[{0}]不是订单数据", i), null, 4002);
                    continue;
                }
                Dictionary<string, object> result = new Dictionary<string, object> { { "orderId", jOrder["orderId"] } };
                // Reset for each order, so the record logged in finally covers this order only.
                orderProcess.OperationRecord = "";
                IDbConnection sqlConn = null;
                IDbCommand sqlCmd = null;
                IDbTransaction idbTran = null;
                try
                {
                    SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
                    idbTran = sqlConn.BeginTransaction();
                    // Attached to the command so every statement the handler runs through sqlCmd
                    // joins this order's transaction.
                    sqlCmd.Transaction = idbTran;

                    // The stages run in this fixed order, each gated by its IsEnter check and the
                    // request flags. They commit or roll back together, so a failed order leaves
                    // earlier committed orders untouched.
                    orderProcess.InitInStockList(sqlConn, sqlCmd, message, ref jOrder, ref orders, debugLog);
                    orderProcess.proOrderBeforeInsert(sqlConn, sqlCmd, ref jOrder, ref orders, debugLog);
                    if (orderProcess.IsEnterPchSht(jOrder, debugLog))
                    {
                        orderProcess.BeforePchSht(sqlConn, sqlCmd, ref jOrder, debugLog);
                        orderProcess.proOrderInsertForPchSht(sqlConn, sqlCmd, jOrder, debugLog);
                    }
                    if (orderProcess.IsEnterPchPlan(jOrder, isPlanCheck, debugLog))
                    {
                        orderProcess.BeforePchPlan(sqlConn, sqlCmd, ref jOrder, debugLog);
                        orderProcess.proOrderInsertForPchPlan(sqlConn, sqlCmd, jOrder, debugLog);
                    }
                    if (orderProcess.IsEnterOrdTmp(jOrder, isOrdTmpCheck, debugLog))
                    {
                        orderProcess.BeforeOrdTmp(sqlConn, sqlCmd, ref jOrder, debugLog);
                        orderProcess.proOrderInsertForPchOrdTmp(sqlConn, sqlCmd, jOrder, debugLog);
                    }
                    if (orderProcess.IsEnterPchTrans(jOrder, isTransCheck, debugLog))
                    {
                        orderProcess.BeforePchTrans(sqlConn, sqlCmd, ref jOrder, debugLog);
                        orderProcess.proOrderInsertForPchTrans(sqlConn, sqlCmd, jOrder, isRejectedCheck, debugLog);
                    }
                    if (orderProcess.IsEnterPchRejected(jOrder, isRejectedCheck, isCheck, debugLog))
                    {
                        orderProcess.BeforePchRejected(sqlConn, sqlCmd, ref jOrder, debugLog);
                        orderProcess.proOrderInsertForPchRejected(sqlConn, sqlCmd, jOrder, debugLog);
                    }
                    if (orderProcess.IsEnterPchLastCheck(jOrder, debugLog))
                    {
                        orderProcess.BeforePchLastCheck(sqlConn, sqlCmd, ref jOrder, debugLog);
                        orderProcess.proOrderInsertForPchLastCheck(sqlConn, sqlCmd, jOrder, debugLog);
                    }
                    // The commit happens before the success reply, so success is reported only for
                    // persisted data.
                    idbTran.Commit();
                    sendResult(debugLog, 412, msgId, "一键入库成功", result, 200);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // When opening the connection or beginning the transaction failed, idbTran
                        // is still null and there is nothing to roll back.
                        if (idbTran != null)
                        {
                            idbTran.Rollback();
                        }
                    }
                    catch (Exception ex2)
                    {
                        // A rollback error is only logged. The reply still carries the original
                        // failure message.
                        debugLog.displayLog("一键入库回滚出现异常：" + ex2.Message, "[异常]");
                    }
                    sendResult(debugLog, 412, msgId, "一键入库失败：" + ex.Message, result, 4003);
                }
                finally
                {
                    if (sqlConn != null)
                    {
                        sqlConn.Close();
                    }
                    // jOrder is the ref variable as the handler left it, not necessarily the
                    // object read from the array.
                    debugLog.displayLog("订单" + jOrder["orderId"] + "处理记录：" + orderProcess.OperationRecord, "");
                }
            }
        }

        //药品首营 前两步失败为数据有误 后两步失败为创建失败
        private void proCreateDrugInfo(JObject message, string msgId, Log debugLog)
        {
            // The closures capture message, and each step receives it by ref. A replacement made
            // by one step is seen by the next steps and by drugCodeOf.
            Func<bool>[] steps =
            {
                () => orderProcess.BeforeCreateDrugInfo(msgId, ref message, debugLog),
                () => orderProcess.InitDrugInfo(msgId, ref message, debugLog),
                () => orderProcess.CheckDrugInfo(msgId, ref message, debugLog),
                () => orderProcess.proCreatDrugInfo(msgId, ref message, debugLog)
            };
            // Stops at the first step that returns false or throws. For example, a CheckDrugInfo
            // failure (step 2) replies with the "creation failed" message and 4003, while a
            // failure in step 0 or 1 replies with the "bad data" message and 4002.
            for (int step = 0; step < steps.Length; step++)
            {
                bool isSuccessful;
                string error = "";
                try
                {
                    isSuccessful = steps[step]();
                }
                catch (Exception ex)
                {
                    isSuccessful = false;
                    error = " " + ex.Message;
                }
                if (!isSuccessful)
                {
                    sendResult(debugLog, 414, msgId, (step < 2 ? "药品首营资料信息有误" : "创建药品首营资料失败") + error, drugCodeOf(message), step < 2 ? 4002 : 4003);
                    return;
                }
            }
            sendResult(debugLog, 414, msgId, "创建药品首营资料成功", drugCodeOf(message), 200);
        }

        private static Dictionary<string, object> drugCodeOf(JObject message)
        {
            // Assumes data is an object, which holds for types 413 and 417 after the check in
            // proRemoteOrder. A missing drugCode becomes "".
            return new Dictionary<string, object> { { "drugCode", (string)message["data"]["drugCode"] ?? "" } };
        }

        //回复后台 失败时记录并上传错误日志
        private static void sendResult(Log debugLog, int msgType, string msgId, string msg, Dictionary<string, object> data, int code)
        {
            // Every non-200 result is also shown in the log and uploaded in the background before
            // the reply is sent.
            if (code != 200)
            {
                debugLog.displayLog(msg, "[异常]");
                SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
            }
            // Log.SendData catches send failures and only logs them, so this method never throws
            // because of the connection.
            debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(msgType, msgId, msg, data, code));
        }
    }
}
