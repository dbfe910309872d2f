/*
 * Exercises ShortCutManager against fresh temporary folders rather than a real desktop or startup
 * folder, and reads the results back through the Windows Script Host shortcut API.
 */
using System.Diagnostics;
using System.IO;
using IWshRuntimeLibrary;
using Xunit;

namespace StoreManager.Tests
{
    public class ShortCutManagerTests
    {
        /// <summary>
        /// A random name makes each folder new and empty, so the count of .lnk files starts from
        /// zero.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "shortcuts-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void DesktopShortcutIsMadeOnceAndTargetsTheRunningExe()
        {
            string desktop = NewFolder();
            ShortCutManager shortCutManager = new ShortCutManager(new Log(null));

            shortCutManager.CreateDesktopQuick(desktop);
            // Called twice to check that the second call does not add a second shortcut.
            shortCutManager.CreateDesktopQuick(desktop);

            string[] shortcuts = Directory.GetFiles(desktop, "*.lnk");
            Assert.Single(shortcuts);
            // The shortcut must point at the main module of the current process.
            Assert.Equal(Process.GetCurrentProcess().MainModule.FileName, ((IWshShortcut)new WshShell().CreateShortcut(shortcuts[0])).TargetPath);
            Directory.Delete(desktop, true);
        }

        [Fact]
        public void CheckShortcutPutsSelfStartIntoTheArguments()
        {
            string startup = NewFolder();
            // A shortcut with other arguments is saved beforehand, so CheckShortcut has to rewrite
            // an existing one.
            IWshShortcut shortcut = (IWshShortcut)new WshShell().CreateShortcut(Path.Combine(startup, "掌店易.lnk"));
            shortcut.TargetPath = "/opt/StoreManager.exe";
            shortcut.Arguments = "-debug";
            shortcut.Save();

            new ShortCutManager(new Log(null)).CheckShortcut(startup, "掌店易", "/opt/StoreManager.exe", isSelfStart: true);

            IWshShortcut saved = (IWshShortcut)new WshShell().CreateShortcut(Path.Combine(startup, "掌店易.lnk"));
            // Arguments are replaced by SelfStartArguments while the target path is kept.
            Assert.Equal(ShortCutManager.SelfStartArguments, saved.Arguments);
            Assert.Equal("/opt/StoreManager.exe", saved.TargetPath);
            Directory.Delete(startup, true);
        }
    }
}
