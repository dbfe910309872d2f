/*
 * Writes each timestamped log line to a daily file under the program folder and to the main
 * window's text box. It also relays replies to the backend through the SocketProcessor assigned to
 * Socket. File writes from every instance are serialized by one static lock. Calls from the socket
 * thread are marshalled onto the text box's UI thread.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace StoreManager
{
    /// <summary>
    /// 运行日志 显示到主窗体并写入log目录下的日志文件
    /// </summary>
    class Log
    {
        /// <summary>
        /// Static so that all Log instances and the static writeLogFile share one lock over the
        /// same daily file.
        /// </summary>
        private static readonly object fileLock = new object();

        private TextBox txtLog;

        //与后台的连接 由SocketProcessor设置
        public SocketProcessor Socket { get; set; }

        public Log(TextBox txtLog)
        {
            this.txtLog = txtLog;
        }

        /// <summary>
        /// 显示并记录一行日志
        /// </summary>
        /// <param name="text">日志内容</param>
        /// <param name="tag">日志标记 如[异常]</param>
        public void displayLog(string text, string tag = "")
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + tag + " " + text;
            // The file is written before the UI is touched, so the line is kept even when
            // appending to the text box fails.
            writeLogFile(line);
            try
            {
                if (txtLog.InvokeRequired)
                {
                    // BeginInvoke posts the append without waiting, so a worker thread never
                    // blocks on the UI thread.
                    txtLog.BeginInvoke(new Action<string>(txtLog.AppendText), line + Environment.NewLine);
                }
                else
                {
                    txtLog.AppendText(line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                //无窗体或窗体已关闭时只写文件
            }
        }

        /// <summary>
        /// 向后台发送数据
        /// </summary>
        /// <param name="json">发送的json文本</param>
        public void SendData(string json)
        {
            try
            {
                if (Socket == null)
                {
                    // Thrown into the local catch, so a missing connection is logged like any
                    // other send failure and never reaches the caller.
                    throw new IOException("未连接后台");
                }
                Socket.SendData(json);
                displayLog("已回复后台：" + json, "");
            }
            catch (Exception ex)
            {
                // The unsent JSON is logged in full, so the reply can be recovered from the log
                // file.
                displayLog("数据未发送 " + ex.Message + "：" + json, "[异常]");
            }
        }

        /// <summary>
        /// 写入当天的日志文件
        /// </summary>
        public static void writeLogFile(string line)
        {
            try
            {
                // The path is built from the executable's folder rather than the current working
                // directory.
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                lock (fileLock)
                {
                    Directory.CreateDirectory(logDir);
                    // The file name comes from the date at the moment of writing (yyyyMMdd.log),
                    // so logging rolls over to a new file at midnight.
                    File.AppendAllText(Path.Combine(logDir, DateTime.Now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                //日志文件不可写时不影响业务
            }
        }
    }
}
