/*
 * Main window: it hosts the log text box and runs startup in Load. Startup first copies local
 * config into Global, then fetches backend config, checks the desktop shortcut and autostart, and
 * finally opens the backend connection. Each step logs its outcome. Shortcut and autostart
 * failures are caught, so the remaining steps still run. The socket is started last, after the
 * Global values it reads have been set.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace StoreManager
{
    /// <summary>
    /// 主窗体 显示运行日志
    /// </summary>
    class MainNew : Form
    {
        private TextBox txtLog;

        public Log DebugLog { get; private set; }

        public MainNew()
        {
            Text = "掌店易";
            Width = 800;
            Height = 600;
            txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill
            };
            Controls.Add(txtLog);
            // The Log is created in the constructor so it exists before Load fires and every
            // startup step can write to it.
            DebugLog = new Log(txtLog);
            Load += MainNew_Load;
        }

        private void MainNew_Load(object sender, EventArgs e)
        {
            Global.setNewMain(this);

            //本地配置
            JObject sysConfig = SysConfigManager.Instance.SysConfigData;
            // Missing keys fall back to an empty string or 0, so the Global setters never receive
            // null.
            Global.setSqlConnString((string)sysConfig["sqlConnString"] ?? "");
            Global.setDomain((string)sysConfig["domain"] ?? "");
            Global.setDrugStoreID((int?)sysConfig["drugStoreId"] ?? 0);
            DebugLog.displayLog("已读取本地配置 数据库类型：" + sysConfig["sqlType"] + " 药店ID：" + Global.getDrugStoreID() + " 后台地址：" + Global.getDomain(), "[信息]");

            //后台配置
            SysConfigRequest.Instance.RequestSysConfig(() =>
            {
                DebugLog.displayLog("已成功更新getsysconfig传过来的所有配置参数", "[成功]");
            }, (error) =>
            {
                DebugLog.displayLog("获取getsysconfig配置参数失败：" + error, "[异常]");
            });

            //桌面快捷方式及开机自启动
            ShortCutManager shortCutManager = new ShortCutManager(DebugLog);
            try
            {
                shortCutManager.CreateDesktopQuick();
                DebugLog.displayLog("已检查桌面快捷方式", "[信息]");
            }
            catch (Exception ex)
            {
                DebugLog.displayLog("创建桌面快捷方式失败：" + ex.Message, "[异常]");
            }
            // Autostart is enabled when the key is absent or null, and is turned off only by an
            // explicit false.
            bool isAutoStart = (bool?)sysConfig["autoStart"] ?? true;
            try
            {
                shortCutManager.SetAutoStart(isAutoStart);
                DebugLog.displayLog("已设置开机自启动：" + isAutoStart, "[信息]");
            }
            catch (Exception ex)
            {
                DebugLog.displayLog("设置开机自启动失败：" + ex.Message, "[异常]");
            }

            //升级检查 强制升级时也使用
            Update update = new Update(Global.CurrentVersion);

            //与后台的连接
            new SocketProcessor(DebugLog, update).Start();
        }
    }
}
