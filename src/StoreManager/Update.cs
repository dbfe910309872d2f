/*
 * Keeps the installed program current by launching an external updater file stored beside it. The
 * constructor downloads that updater when it is missing, then starts a background loop that waits
 * for a store id from Global and calls CheckBeginUpdate about every 30 minutes. isNeedUpdate
 * compares the running version with the release and public-test versions and package URLs in
 * SysConfigRequest. When it returns true with a URL, CheckBeginUpdate stops an already running
 * updater and starts a new one, passing the store id, URL, this process's name and the domain.
 * Decisions are shown in the debug log and uploaded through SqlProcessor.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
namespace StoreManager
{
    public class Update
    {
        /// <summary>
        /// UPDATE_NEW and UPDATE_NEWEST hold the IsForceUpdateNew values meaning update to the
        /// release and to the newest public-test version. UPDATE_NEW is not constant because a
        /// manual check temporarily replaces it.
        /// </summary>
        private int NO_UPDATE, UPDATE_NEW=1, UPDATE_NEWEST=2;
        private string curVersion = "0.0";

        private Thread proThreadForUpdate;//主处理线程
        private int drugstoreId;

        public Update(string curVersion)
        {
            this.curVersion = curVersion;
            // The store id is captured once here; the worker re-reads Global only while it is 0.
            drugstoreId = Global.getDrugStoreID();

            // The updater path is fixed relative to the startup folder, and CheckBeginUpdate
            // launches the same path.
            string zdyUpdateFullPath = Application.StartupPath + "\\update-zdyV1.exe";
            // The download location depends on whether the configured domain contains 'test'; any
            // other domain gets the production location.
            string zdyUpdateUrl = "";
            //指定更新程序存放路径  在启动界面 程序启动时 需要检测更新程序是否存在
            if (!File.Exists(zdyUpdateFullPath))
            {
                //不存在 再次下载一份
                if (Global.getDomain().Contains("test"))
                {
                    if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                    {
                        Global.getNewMain().DebugLog.displayLog("发现升级程序不存在时 从服务器(测试服)上拉取下载", "");
                    }
                    zdyUpdateUrl = "https://dl.update-host.example/package/dian/test-update/update-zdyV1.exe";
                }
                else
                {
                    if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                    {
                        Global.getNewMain().DebugLog.displayLog("发现升级程序不存在时 从服务器(正式服)上拉取下载", "");
                    }
                    zdyUpdateUrl = "https://dl.update-host.example/package/dian/prod-update/update-zdyV1.exe";
                }
                

                // Runs synchronously on the constructing thread, so construction waits for the
                // download to finish or fail.
                HttpDownload(zdyUpdateUrl, zdyUpdateFullPath);

            }

            proThreadForUpdate = new Thread(new ThreadStart(startWorkForUpdate));
            // A background thread does not keep the process alive, so the endless loop ends when
            // the application exits.
            proThreadForUpdate.IsBackground = true;
            proThreadForUpdate.Start(); 
        }
        //处理线程执行的方法();
        public void startWorkForUpdate()
        {
            // The loop never exits. Each pass sleeps, so the thread wakes every 5 minutes while
            // the store id is unknown and every 30 minutes afterwards.
            while (true)
            {
                //判断药店id是否为零 是 隔5分钟拿一次
                if (drugstoreId == 0)
                {
                    // 5 * 60 * 1000 = 300000 ms, that is 5 minutes, before the store id is read
                    // from Global again.
                    Thread.Sleep(5 * 60 * 1000);
                    drugstoreId = Global.getDrugStoreID();
                }
                else
                {

                    //判断上一次更新的时间是否为空 
                    DateTime curTime = DateTime.Now;
                    // When a failure time is recorded, checks are skipped until more than 7 * 24 =
                    // 168 hours have passed since it; without one, every pass checks.
                    if (SysConfigManager.Instance.SysConfigData["lastUpdateFailTime"] != null)
                    {
                        //先从配置中获取上次升级失败的时间 
                        DateTime lastFailTime = DateTime.Parse(SysConfigManager.Instance.SysConfigData["lastUpdateFailTime"].ToString());
                        // Example: a failure logged 100 hours ago gives 100, which is below 168,
                        // so this pass only sleeps.
                        double lastToNowHour = (curTime - lastFailTime).TotalHours;
                        
                        //判断时间间隔大于7天
                        if(lastToNowHour > 7*24 ){

                            CheckBeginUpdate();
                            
                            //判断完更新  30分钟隔再次请求getinfo.aspx
                            Thread.Sleep(30 * 60 * 1000);

                        }else{
                            Thread.Sleep(30 * 60 * 1000);

                        }
                    }
                    else
                    {
                        CheckBeginUpdate();
                        Thread.Sleep(30 * 60 * 1000);

                    }
                }
              
            }
        }

        //检查是否有更新文件
        public bool CheckBeginUpdate(bool isUpdateByHand = false)
        {
            // Returns whether isNeedUpdate reported an update, even if no updater was then started
            // because the old one could not be stopped.
            bool isExistUpdateFile = false;
            // Saves UPDATE_NEW so a manual check can put it back afterwards.
            int updateNew = UPDATE_NEW;
            //如果是手动升级 收到后台客户端下发的强制升级业务数据需要重置本次的升级策略
            if (isUpdateByHand)
            {
                // For a manual check, UPDATE_NEW takes the configured value itself. isNeedUpdate's
                // release branch then matches whatever IsForceUpdateNew holds, unless it equals
                // UPDATE_NEWEST, which is tested first. Example: a configured 0 would normally
                // skip updating, but here UPDATE_NEW becomes 0 and the release version comparison
                // runs.
                UPDATE_NEW = SysConfigRequest.Instance.IsForceUpdateNew;
            }
            try
            {
                String url_update = "";
                // The assignment inside the condition records the result for the return value;
                // isNeedUpdate fills url_update through ref.
                if (isExistUpdateFile = isNeedUpdate(ref url_update))
                {
                    //Application.StartupPath/update-zdyV1.exe 升级程序的路径
                    string uptPath = Application.StartupPath + "\\" + "update-zdyV1.exe";

                    //如果获取的下载地址是空的就不会 执行更新任务
                    if (!url_update.Equals(""))
                    {
                        //判断先停掉正在运行的该更新exe文件
                        if (isExistProcess("update-zdyV1"))
                        {
                            if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                            {
                                Global.getNewMain().DebugLog.displayLog("升级程序正在运行 先结束再启动。。", "");
                            }
                            // Each decision is shown in the debug window when a MainNew with a
                            // DebugLog exists, and is also uploaded via
                            // SqlProcessor.uploadStoreErrorLog.
                            SqlProcessor.uploadStoreErrorLog("升级程序正在运行 先结束再启动。。", "startWorkForUpdate");

                            //结束当前运行的程序
                            if (KillProcess("update-zdyV1"))
                            {
                                if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                                {
                                    Global.getNewMain().DebugLog.displayLog("存在运行的升级程序 结束成功 启动升级程序", "");
                                }
                                SqlProcessor.uploadStoreErrorLog("存在运行的升级程序 结束成功 启动升级程序", "startWorkForUpdate");
                                //启动下载好的升级程序                             
                                startProcess(uptPath, drugstoreId.ToString() + " " + url_update + " " + Process.GetCurrentProcess().ProcessName + " " + Global.getDomain());
                            }
                            else
                            {
                                // If no process with exactly that name was killed, the updater is
                                // not launched this round; the next pass tries again.
                                if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                                {
                                    Global.getNewMain().DebugLog.displayLog("已存在的升级程序未正常结束。。不处理升级", "");
                                }
                                SqlProcessor.uploadStoreErrorLog("已存在的升级程序未正常结束。。不处理升级", "startWorkForUpdate");
                            }
                        }
                        else
                        {
                            if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                            {
                                Global.getNewMain().DebugLog.displayLog("升级程序没有在运行 直接启动升级程序", "");
                            }
                            SqlProcessor.uploadStoreErrorLog("升级程序没有在运行 直接启动升级程序", "startWorkForUpdate");

                           // 启动下载好的升级程序
                            startProcess(uptPath, drugstoreId.ToString() + " " + url_update + " " + Process.GetCurrentProcess().ProcessName + " " + Global.getDomain());
                        }
                    }else
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                        {
                            Global.getNewMain().DebugLog.displayLog("获取到下载地址为空 不处理升级", "");
                        }
                        SqlProcessor.uploadStoreErrorLog("获取到下载地址为空 不处理升级", "startWorkForUpdate");
                    }
                   
                }
                else
                {
                    if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                    {
                        Global.getNewMain().DebugLog.displayLog("isNeedUpdate==false 不处理升级。。", "");
                    }
                    SqlProcessor.uploadStoreErrorLog("isNeedUpdate==false 不处理升级。。", "startWorkForUpdate");
                }
            }
            catch (Exception ex)
            {
                if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                {
                    Global.getNewMain().DebugLog.displayLog("获取升级版本信息出现异常：" + ex.Message, "");
                }
                // Errors from the config request, version parsing or process handling end here, so
                // they do not stop the worker thread.
                SqlProcessor.uploadStoreErrorLog("获取升级版本信息出现异常：" + ex.Message, "startWorkForUpdate");
            }
            // Runs after the catch, so UPDATE_NEW is restored even when the check failed.
            if (isUpdateByHand)
            {
                UPDATE_NEW = updateNew;
            }

            return isExistUpdateFile;
        }

        //判断是否需要升级 并取得升级包的下载地址
        public bool isNeedUpdate(ref string packageUrl)
        {
            bool isNeedUpdate = false;
            String urlForDownloadPackage = "";
            // With no release version cached, the system configuration is requested first; the
            // callback only logs success.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.NewVersion))
            {
                SysConfigRequest.Instance.RequestSysConfig(() =>
                {
                    if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                    {
                        Global.getNewMain().DebugLog.displayLog("(在update界面中)已成功更新getsysconfig传过来的所有配置参数", "[成功]");
                    }
                }, null);
            }
            // The value is checked again after the request; if it is still empty, no update is
            // reported.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.NewVersion))
            {
                if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                {
                    Global.getNewMain().DebugLog.displayLog("未获取到有版本字段信息 不处理", "");
                }
                SqlProcessor.uploadStoreErrorLog("未获取到有版本字段信息 不处理", "startWorkForUpdate");
                isNeedUpdate = false;
            }
            else
            {
                Version newVer = new Version(SysConfigRequest.Instance.NewVersion);
                // A missing newest version becomes 0.0 so parsing succeeds, but the public-test
                // branch below still refuses to update.
                Version newBinVer = string.IsNullOrEmpty(SysConfigRequest.Instance.NewestVersion) ? new Version(0, 0) : new Version(SysConfigRequest.Instance.NewestVersion);//公测Version
                // The newest public-test setting is tested first, then the release setting; any
                // other IsForceUpdateNew value means no update. In either branch, true is returned
                // only with a non-empty package URL.
                Version curVer = new Version(curVersion);

                //判断一下最新公测版本 是否大于 当前版本 并且 配置要求最新公测版本

                if (SysConfigRequest.Instance.IsForceUpdateNew == UPDATE_NEWEST)//配置要求升级到最新公测版本
                {
                    if (string.IsNullOrEmpty(SysConfigRequest.Instance.NewestVersion))
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                        {
                            Global.getNewMain().DebugLog.displayLog("未获取到有版本字段信息 不处理", "");
                        }

                        SqlProcessor.uploadStoreErrorLog("未获取到有版本字段信息 不处理", "startWorkForUpdate");
                        isNeedUpdate = false;
                    }
                    else if (newBinVer > curVer)
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                        {
                            Global.getNewMain().DebugLog.displayLog("当前版本已经比较旧。升级公测版本。。当前版本是：" + curVer + "新版本是："
                               + newVer + "公测新版本是：" + newBinVer, "startWorkForUpdate");
                        }
                        SqlProcessor.uploadStoreErrorLog("当前版本已经比较旧。升级公测版本。。当前版本是：" + curVer + "新版本是："
                           + newVer + "公测新版本是：" + newBinVer, "startWorkForUpdate");

                        // Being newer is not enough: without NewestPackagUrl no update is
                        // reported.
                        if (string.IsNullOrEmpty(SysConfigRequest.Instance.NewestPackagUrl))
                        {
                            isNeedUpdate = false;
                        }else
                        {
                            urlForDownloadPackage = SysConfigRequest.Instance.NewestPackagUrl;
                            isNeedUpdate = true;
                        }
                        
                    }
                    else
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                        {
                            Global.getNewMain().DebugLog.displayLog("当前版本已经比较新。。不处理升级。。当前版本是：" + curVer + "新版本是："
                               + newVer + "公测新版本是：" + newBinVer, "");
                        }
                        SqlProcessor.uploadStoreErrorLog("当前版本已经比较新。。不处理升级。。当前版本是：" + curVer + "新版本是："
                           + newVer + "公测新版本是：" + newBinVer, "startWorkForUpdate");

                    }
                }
                else if (SysConfigRequest.Instance.IsForceUpdateNew == UPDATE_NEW)//配置要求升级到正式版本
                {

                    // Only a strictly newer version counts; two identical version strings give no
                    // update.
                    if (newVer > curVer)
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                        {
                            Global.getNewMain().DebugLog.displayLog("当前版本已经比较旧。升级正式版本。。当前版本是：" + curVer + "新版本是："
                               + newVer + "公测新版本是：" + newBinVer, "");
                        }
                        SqlProcessor.uploadStoreErrorLog("当前版本已经比较旧。升级正式版本。。当前版本是：" + curVer + "新版本是："
                           + newVer + "公测新版本是：" + newBinVer, "startWorkForUpdate");

                        if (string.IsNullOrEmpty(SysConfigRequest.Instance.PackUrl))
                        {
                            isNeedUpdate = false;
                        }else
                        {
                            urlForDownloadPackage = SysConfigRequest.Instance.PackUrl;
                            isNeedUpdate = true;
                        }
                        
                    }
                    else
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                        {
                            Global.getNewMain().DebugLog.displayLog("当前版本已经比较新。。不处理升级。。当前版本是：" + curVer + "新版本是："
                               + newVer + "公测新版本是：" + newBinVer, "");
                        }
                        SqlProcessor.uploadStoreErrorLog("当前版本已经比较新。。不处理升级。。当前版本是：" + curVer + "新版本是："
                           + newVer + "公测新版本是：" + newBinVer, "startWorkForUpdate");
                    }
                }
                else
                {
                    if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                    {
                        Global.getNewMain().DebugLog.displayLog("当前版本已经比较旧。但配置不强制升级。。不处理升级。。当前版本是：" + curVer + "新版本是："
                               + newVer + "公测新版本是：" + newBinVer, "");
                    }
                    SqlProcessor.uploadStoreErrorLog("当前版本已经比较旧。但配置不强制升级。。不处理升级。。当前版本是：" + curVer + "新版本是："
                           + newVer + "公测新版本是：" + newBinVer, "startWorkForUpdate");

                    isNeedUpdate = false;
                }
            }

            // packageUrl is always assigned, and it is an empty string whenever no update is
            // needed.
            packageUrl = urlForDownloadPackage;
            return isNeedUpdate;

        }

        //判断程序是否正在运行
        public static bool isExistProcess(string fileName)
        {
            // GetProcessesByName takes the name without the .exe extension, which is why callers
            // pass update-zdyV1.
            if (Process.GetProcessesByName(fileName).Length>0)
            {
                return true;
            }
            return false;
        }

        //根据exe文件名杀死进程
        public static bool KillProcess(string fileName)
        {
            bool res = false;
            // Kills at most one process, the first with an exactly equal name, and waits for it to
            // exit; returns false when none matched.
            Process[] ps = Process.GetProcessesByName(fileName);
            foreach (Process p in ps)
            {
                if (p.ProcessName.Equals(fileName))
                {
                    p.Kill();
                    p.WaitForExit();
                    res = true;
                    break;
                }
            }
            return res;            
        }
        //启动外部进程
        public static bool startProcess(string fileName, string arg)
        {
            // The process starts without a window and with shell execution off, which output
            // redirection requires. The Process object is not kept, so the caller cannot wait on
            // it. Returns Process.Start's result.
            Process p = new Process();
            p.StartInfo.FileName = fileName;
            p.StartInfo.Arguments = arg;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            return p.Start();

        }
        ///无进度条的文件下载  url:对方路径 path:本地路径
        public bool HttpDownload(string url, string path)
        {
            // Downloads into a temp folder beside the target under the file name plus .temp, and
            // replaces the target only after the whole body is written. So path only ever receives
            // a complete file.
            string tempPath = System.IO.Path.GetDirectoryName(path) + @"\temp";
            Directory.CreateDirectory(tempPath);  //创建临时文件目录
            string tempFile = tempPath + @"\" + System.IO.Path.GetFileName(path) + ".temp"; //临时文件
            // Deleting first makes the Append mode below start from an empty file.
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);    //存在则删除
            }
            FileStream fs = null;
            Stream s = null;
            try
            {
                fs = new FileStream(tempFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite); //创建写入文件 
                HttpWebRequest wReq = WebRequest.Create(url) as HttpWebRequest;  //打开链接
                HttpWebResponse wResp = wReq.GetResponse() as HttpWebResponse;
                s = wResp.GetResponseStream();
                byte[] bytes = new byte[1024];
                // Copies in 1024-byte chunks until Read returns 0, which marks the end of the
                // response stream.
                int size = s.Read(bytes, 0, bytes.Length);
                while (size > 0)
                {
                    fs.Write(bytes, 0, size);
                    size = s.Read(bytes, 0, bytes.Length);
                }
                // Closing before File.Move releases the temp file's handle; closing again in
                // finally has no further effect.
                fs.Close();
                s.Close();
                // An existing target is deleted first because File.Move fails when the destination
                // exists.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tempFile, path);   //移动文件
                return true;
            }
            catch (Exception e)
            {
                if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                {
                    Global.getNewMain().DebugLog.displayLog("下载升级文件请求出错：" + e.Message, "");
                }
                // Failures are logged and reported, and the method then returns false instead of
                // throwing.
                SqlProcessor.uploadStoreErrorLog("下载升级文件请求出错：" + e.Message, "HttpDownload");
            }
            finally
            {
                if (s != null) { s.Close(); }
                if (fs != null) { fs.Close(); }
            }
            return false;
        }
    }
}
