/*
 * Reads sysconfig.json from the program folder once, when Instance is first used. A missing file
 * gives an empty object, so every key lookup returns null. Invalid JSON throws from the type
 * initializer.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace StoreManager
{
    /// <summary>
    /// 本地配置 程序目录下的sysconfig.json
    /// </summary>
    class SysConfigManager
    {
        public static readonly SysConfigManager Instance = new SysConfigManager();

        public JObject SysConfigData { get; private set; }

        private SysConfigManager()
        {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sysconfig.json");
            SysConfigData = File.Exists(configPath) ? JObject.Parse(File.ReadAllText(configPath)) : new JObject();
        }
    }
}
