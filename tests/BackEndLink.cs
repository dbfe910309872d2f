/*
 * Plays the back end's side of the push socket. It listens on loopback, starts the program's
 * SocketProcessor against that address, and exchanges newline-delimited JSON with it. Send writes
 * one raw JSON line and reads one answer. Answer reads a further answer when one request yields
 * several, as each stock-in order gets its own reply.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.Tests
{
    /// <summary>
    /// The back-end's side of the push link on loopback, with the program's SocketProcessor connected to it
    /// (adapter of sysconfig.json, served SQL of stubs/server/sysconfig.json, ERP database of stubs/erp/schema.sql).
    /// </summary>
    public sealed class BackEndLink : IDisposable
    {
        private readonly TcpListener listener;
        private readonly TcpClient client;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        public BackEndLink()
        {
            ErpDatabase.Use();
            // Loads the served SQL into the shared SysConfigRequest singleton before the socket
            // starts handling messages.
            JsonConvert.PopulateObject(File.ReadAllText("served-sysconfig.json"), SysConfigRequest.Instance);
            SysConfigManager.Instance.SysConfigData["socketServer"] = "127.0.0.1:18090";
            listener = new TcpListener(IPAddress.Loopback, 18090);
            // The listener must be running before SocketProcessor starts so its connect finds it;
            // AcceptTcpClient then blocks until that connection arrives.
            listener.Start();
            new SocketProcessor(new Log(null), null).Start();
            client = listener.AcceptTcpClient();
            // A 30-second receive timeout makes a missing answer fail the read instead of hanging
            // the run.
            client.ReceiveTimeout = 30000;
            // UTF-8 without a byte-order mark, so no mark bytes precede the first JSON line;
            // AutoFlush sends each line at once.
            reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        public JObject Send(object message)
        {
            writer.WriteLine(JsonConvert.SerializeObject(message));
            return Answer();
        }

        public JObject Answer()
        {
            // Answers may arrive gzipped behind the GZIP: prefix, so each line goes through
            // unpackData before parsing.
            return JObject.Parse(SocketProcessor.unpackData(reader.ReadLine()));
        }

        public void Dispose()
        {
            client.Close();
            listener.Stop();
        }
    }
}
