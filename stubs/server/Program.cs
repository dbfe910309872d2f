// Stand-in for the back-end server that commands the store clients (not rebuilt here). It serves
// GET /getsysconfig from a JSON file, prints each POST /uploadstoreerrorlog, listens for the client's
// push link and, once the client connects, sends the message files named on its command line in
// turn, printing each answer (a line of JSON, or "GZIP:" and the base64 of its gzip). It ends when
// every message has its answers (one per order for 411, else one), or when the given seconds run out.
//
// mono StoreManagerServer.exe <web host:port> <link host:port> <settings.json> <seconds> [message.json ...]
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManagerServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            string settings = File.ReadAllText(args[2]);
            DateTime deadline = DateTime.Now.AddSeconds(int.Parse(args[3]));

            HttpListener web = new HttpListener();
            web.Prefixes.Add("http://" + args[0] + "/");
            web.Start();
            new Thread(() => ServeWeb(web, settings)) { IsBackground = true }.Start();

            string[] linkAddress = args[1].Split(':');
            TcpListener link = new TcpListener(IPAddress.Parse(linkAddress[0]), int.Parse(linkAddress[1]));
            link.Start();
            Console.WriteLine("等待客户端连接 " + args[1]);
            Task<TcpClient> accept = link.AcceptTcpClientAsync();
            if (!accept.Wait(Remaining(deadline)))
            {
                Console.WriteLine("超时 客户端未连接");
                return 1;
            }
            NetworkStream stream = accept.Result.GetStream();
            StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            Console.WriteLine("客户端已连接");

            foreach (string file in args.Skip(4))
            {
                JObject message = JObject.Parse(File.ReadAllText(file));
                JArray orders = (message["data"] as JObject)?["orders"] as JArray;
                int expected = (int)message["msgType"] == 411 && orders != null ? orders.Count : 1;
                Console.WriteLine("发送 " + file);
                writer.WriteLine(message.ToString(Formatting.None));
                while (expected > 0)
                {
                    Task<string> read = reader.ReadLineAsync();
                    if (!read.Wait(Remaining(deadline)) || read.Result == null)
                    {
                        Console.WriteLine("超时或连接断开 未收到 " + file + " 的回复");
                        return 1;
                    }
                    string answer = Unpack(read.Result);
                    Console.WriteLine("回复 " + answer);
                    if ((string)JObject.Parse(answer)["msgId"] == (string)message["msgId"])
                    {
                        expected--;
                    }
                }
            }
            Console.WriteLine("全部消息已回复");
            return 0;
        }

        static void ServeWeb(HttpListener web, string settings)
        {
            while (true)
            {
                HttpListenerContext context = web.GetContext();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + WebUtility.UrlDecode(body));
                byte[] answer = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/getsysconfig" ? settings : "{}");
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        static string Unpack(string line)
        {
            if (!line.StartsWith("GZIP:"))
            {
                return line;
            }
            using (GZipStream gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(line.Substring(5))), CompressionMode.Decompress))
            {
                return new StreamReader(gzip, Encoding.UTF8).ReadToEnd();
            }
        }

        static int Remaining(DateTime deadline)
        {
            return Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds);
        }
    }
}
