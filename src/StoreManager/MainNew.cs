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
            DebugLog = new Log(txtLog);
            Load += MainNew_Load;
        }

        private void MainNew_Load(object sender, EventArgs e)
        {
            Global.setNewMain(this);

            //本地配置
            JObject sysConfig = SysConfigManager.Instance.SysConfigData;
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

            //与后台的连接
            new SocketProcessor(DebugLog, null).Start();
        }
    }
}
