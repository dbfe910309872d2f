using System;
using System.IO;
using System.Windows.Forms;

namespace StoreManager.Tests
{
    /// <summary>
    /// Puts stubs/update-zdyV1 where Update looks for it: beside the running exe (under dotnet test, the test host).
    /// </summary>
    sealed class UpdaterStandIn : IDisposable
    {
        private readonly string updaterPath = Path.Combine(Application.StartupPath, "update-zdyV1.exe");

        public readonly string LogPath = Path.Combine(Application.StartupPath, "update-zdyV1.log");

        public UpdaterStandIn()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-zdyV1.exe"), updaterPath, true);
            File.Delete(LogPath);
        }

        public void Dispose()
        {
            File.Delete(updaterPath);
            File.Delete(LogPath);
        }
    }
}
