/*
 * Checks how Update decides whether to update and which package to use. The decision is driven by
 * IsForceUpdateNew, NewVersion, NewestVersion and the two package URLs in SysConfigRequest. A
 * second test checks that a forced update starts the updater with the expected arguments.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace StoreManager.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Sets the three served values before each check, since they live in the shared
        /// SysConfigRequest instance.
        /// </summary>
        private static bool IsNeedUpdate(Update update, int isForceUpdateNew, string newVersion, string newestVersion, ref string packageUrl)
        {
            SysConfigRequest.Instance.IsForceUpdateNew = isForceUpdateNew;
            SysConfigRequest.Instance.NewVersion = newVersion;
            SysConfigRequest.Instance.NewestVersion = newestVersion;
            return update.isNeedUpdate(ref packageUrl);
        }

        [Fact]
        public void IsNeedUpdateFollowsTheServedStrategyAndVersions()
        {
            Global.setDomain("127.0.0.1:1");
            Global.setDrugStoreID(0);
            SysConfigRequest.Instance.PackUrl = "http://127.0.0.1/official.zip";
            SysConfigRequest.Instance.NewestPackagUrl = "http://127.0.0.1/newest.zip";
            string url = "";
            using (new UpdaterStandIn())
            {
                Update update = new Update("3.2.0.0");

                Assert.True(IsNeedUpdate(update, 1, "3.3.0.0", "", ref url));
                Assert.Equal("http://127.0.0.1/official.zip", url);
                Assert.True(IsNeedUpdate(update, 2, "3.2.0.0", "3.2.1.0", ref url));
                Assert.Equal("http://127.0.0.1/newest.zip", url);
                // Strategy 1 ignores NewestVersion, and strategy 2 below ignores NewVersion.
                // Equal, older or empty versions give no update, and so does strategy 0.
                Assert.False(IsNeedUpdate(update, 1, "3.2.0.0", "4.0.0.0", ref url));
                Assert.False(IsNeedUpdate(update, 2, "9.0.0.0", "3.1.0.0", ref url));
                Assert.False(IsNeedUpdate(update, 2, "9.0.0.0", "", ref url));
                Assert.False(IsNeedUpdate(update, 1, "", "", ref url));
                Assert.False(IsNeedUpdate(update, 0, "9.0.0.0", "9.0.0.0", ref url));
                SysConfigRequest.Instance.PackUrl = "";
                // An empty PackUrl prevents the update even when NewVersion is newer.
                Assert.False(IsNeedUpdate(update, 1, "9.0.0.0", "", ref url));
            }
        }

        [Fact]
        public void ForcedUpdateStartsTheUpdaterWithStoreAddressProcessAndDomain()
        {
            Global.setDomain("127.0.0.1:1");
            Global.setDrugStoreID(1001);
            //不强制升级的配置 只有手动(强制)升级会启动升级程序
            SysConfigRequest.Instance.IsForceUpdateNew = 0;
            SysConfigRequest.Instance.NewVersion = "3.3.0.0";
            SysConfigRequest.Instance.PackUrl = "http://127.0.0.1/official.zip";
            using (UpdaterStandIn updater = new UpdaterStandIn())
            {
                Update update = new Update("3.2.0.0");

                Assert.True(update.CheckBeginUpdate(true));

                // Polls at most 100 times at 100 ms, about ten seconds, for the log to appear; if
                // it never does, ReadAllText throws and the test fails.
                for (int i = 0; i < 100 && !File.Exists(updater.LogPath); i++)
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(200);
                // The expected arguments end with store ID 1001, the package URL, this process's
                // name and the domain, in that order.
                Assert.EndsWith(" 1001 http://127.0.0.1/official.zip " + Process.GetCurrentProcess().ProcessName + " 127.0.0.1:1",
                    File.ReadAllText(updater.LogPath).Trim());
            }
        }
    }
}
