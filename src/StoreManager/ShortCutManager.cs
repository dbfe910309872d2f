/*
 * Manages Windows .lnk shortcuts that point at the running executable, in the user's Startup
 * folder and on the desktop, through the Windows Script Host COM shortcut objects. SetAutoStart
 * scans the Startup folder for shortcuts whose target equals the process's main module path. It
 * then trims duplicates, creates a shortcut, or makes sure the single match carries the self-start
 * argument; turning it off deletes every match. CreateDesktopQuick runs the same scan on the
 * desktop and creates a shortcut only when none matches. Creation failures are logged through the
 * Log given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IWshRuntimeLibrary;
using File = System.IO.File;

namespace StoreManager
{
    internal class ShortCutManager
    {
        /// <summary>
        /// Log
        /// </summary>
        private Log Log;

        /// <summary>
        /// 传递给程序的自启动参数
        /// </summary>
        public const string SelfStartArguments = "SELFSTART";
        /// <summary>
        /// Resolved on each access to the current user's Startup folder, whose shortcuts Windows
        /// runs at logon.
        /// </summary>
        public string SystemStartPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            }
        }
        public string AppAllPath
        {
            get
            {
                // Full path of the running executable; GetQuickFromFolder matches shortcuts
                // against it by exact string equality, so a target stored with different casing or
                // formatting does not count as a match.
                return System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            }
        }
        public string DesktopPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }
        /// <summary>
        ///掌店易
        /// </summary>
        private const string QuickName = "掌店易";

        /// <summary>
        /// The log is only written to when CreateShortcut catches an exception.
        /// </summary>
        public ShortCutManager(Log debuglog)
        {
            Log = debuglog;
        }


        #region 公开方法，调用此方法，用于设置开机自启动
        /// <summary>
        /// 开机自启动设置
        /// </summary>
        /// <param name="onOff">开启自启动，默认开启</param>
        public void SetAutoStart(bool onOff = true)
        {
            if (onOff)
            {
                /*设置开机自启动*/

                List<string> quickFiles = GetQuickFromFolder(this.SystemStartPath, this.AppAllPath);

                // With two or more matches, index 0 is kept and the rest are deleted; for three
                // matches, items 1 and 2 go. The kept shortcut's arguments are not checked in this
                // branch.
                if (quickFiles.Count >= 2)
                {
                    //如果文件夹中已经存在多于两个就留下第一个然后全部删除
                    for (int i = 1; i < quickFiles.Count; i++)
                    {
                        DeleteFile(quickFiles[i]);
                    }
                }
                else if (quickFiles.Count < 1)
                {
                    //不存在创建快捷方式
                    CreateShortcut(SystemStartPath, QuickName, AppAllPath, QuickName, isSelfStart: true);
                }
                else if (quickFiles.Count == 1)
                {
                    //如果只有一个必定是当前程序的快捷方式
                    CheckShortcut(SystemStartPath, System.IO.Path.GetFileNameWithoutExtension(quickFiles[0]), AppAllPath, QuickName, isSelfStart: true);
                }
            }
            else
            {
                //删除对应的自启快捷方式
                List<string> quickFiles = GetQuickFromFolder(this.SystemStartPath, this.AppAllPath);
                // Every Startup shortcut targeting this executable is removed, whatever its file
                // name or arguments.
                if (quickFiles.Count > 0)
                {
                    for (int i = 0; i < quickFiles.Count; i++)
                    {
                        DeleteFile(quickFiles[i]);
                    }
                }
            }
        }
        #endregion

        #region 创建快捷方式
        /// <summary>
        /// 创建快捷方式
        /// </summary>
        /// <param name="directory">快捷方式希望在的目录</param>
        /// <param name="shortcutName">快捷方式希望的名称</param>
        /// <param name="targetPath">目标应用程序的路径</param>
        /// <param name="description">描述（可选）</param>
        /// <param name="iconLocation">图标路径（可选，如果不传默认使用程序路径）</param>
        /// <param name="isSelfStart">该快捷方式是否用作于开机自启动（使用自启动会在参数中加入对应值，你可以通过判断参数是否来判断是否由自启引起，并作出相应的操作）</param>
        /// <returns>是否成功</returns>
        private bool CreateShortcut(string directory, string shortcutName, string targetPath,
                                    string description = null, string iconLocation = null, bool isSelfStart = false)
        {
            try
            {

                //目录不存在新建目录
                if (!System.IO.Directory.Exists(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                string shortcutPath = System.IO.Path.Combine(directory, string.Format("{0}.lnk", shortcutName));//合成快捷方式路径
                // CreateShortcut on WshShell only builds an object for the path and loads it if
                // the file exists; nothing is written until Save, which overwrites any .lnk of the
                // same name.
                WshShell shell = new WshShell();
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);//创建快捷方式对象
                shortcut.TargetPath = targetPath;//指定目标路径
                shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(targetPath);//设置起始位置
                shortcut.WindowStyle = 1;//设置运行方式，默认为常规窗口
                shortcut.Description = description;//设置备注
                // A null, empty or whitespace icon location falls back to the target, so the icon
                // is taken from the executable.
                shortcut.IconLocation = string.IsNullOrWhiteSpace(iconLocation) ? targetPath : iconLocation;//设置图标路径
                /*将自启时的参数设置位设定值*/
                if (isSelfStart)
                    shortcut.Arguments = SelfStartArguments;
                // Only self-start shortcuts get SelfStartArguments, which lets the program tell
                // from its command line that it was launched at logon.
                shortcut.Save();//保存快捷方式
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as an access error or a COM error, is logged and reported
                // through the false return.
                Log.displayLog("创建快捷方式失败：" + ex.Message, "[异常]");
            }
            return false;
        }
        #endregion

        #region 从文件夹中获取快捷方式
        /// <summary>
        /// 从文件夹中获取快捷方式路径
        /// </summary>
        /// <param name="directory">目录</param>
        /// <param name="targetPath">在此目录文件夹中寻找指向对应程序地址的文件</param>
        /// <returns>快捷方式路径集合</returns>
        private List<string> GetQuickFromFolder(string directory, string targetPath)
        {
            List<string> quickFiles = new List<string>();

            // Only the top level of the directory is searched, and Directory.GetFiles throws if
            // the directory does not exist.
            string[] files = System.IO.Directory.GetFiles(directory, "*.lnk");
            if (files == null || files.Length < 1)
            { return quickFiles; }

            foreach (var item in files)
            {
                // Ordinal string comparison; a shortcut whose target cannot be read returns an
                // empty string and never matches a real executable path.
                if (GetAppPathFromQuick(item) == targetPath)
                {
                    quickFiles.Add(item);
                }
            }
            return quickFiles;
        }

        /// <summary>
        /// 从快捷方式中获取程序地址
        /// </summary>
        /// <param name="shortcutPath">快捷方式所在位置</param>
        /// <returns></returns>
        private string GetAppPathFromQuick(string shortcutPath)
        {
            if (File.Exists(shortcutPath))
            {
                // Loading an existing .lnk this way reads back its stored TargetPath without
                // changing the file.
                WshShell shell = new WshShell();
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);//创建快捷方式对象
                return shortcut.TargetPath;
            }
            return "";
        }
        #endregion
        #region 删除文件/文件夹
        private void DeleteFile(string path)
        {
            // Paths reaching here come from GetFiles with the *.lnk pattern, so in this class they
            // take the File.Delete branch.
            if (File.GetAttributes(path) == System.IO.FileAttributes.Directory)
            {
                System.IO.Directory.Delete(path, true);
            }
            else
            {
                File.Delete(path);
            }
        }
        #endregion
        #region 创建桌面快捷方式
        /// <summary>
        /// 创建桌面快捷方式
        /// </summary>
        /// <param name="desktopPath">桌面路径</param>
        /// <param name="appPath">程序路径</param>
        /// <param name="quickName">快捷方式名称</param>
        public void CreateDesktopQuick(string desktopPath = "", string quickName = "", string appPath = "")
        {
            if (string.IsNullOrWhiteSpace(desktopPath))
            {
                desktopPath = this.DesktopPath;
            }
            if (string.IsNullOrWhiteSpace(quickName))
            {
                quickName = QuickName;
            }
            if (string.IsNullOrWhiteSpace(appPath))
            {
                appPath = this.AppAllPath;
            }
            // A shortcut is created only when no .lnk on the desktop already targets appPath, so
            // repeated calls add no duplicates and leave an existing shortcut with another name as
            // it is.
            if (GetQuickFromFolder(desktopPath, appPath).Count < 1)
            {
                // The description is always the QuickName constant, even when a different
                // quickName was passed in.
                CreateShortcut(desktopPath, quickName, appPath, QuickName);
            }
        }
        #endregion
        #region 检测快捷方式参数
        /// <summary>
        /// 检查快捷方式参数
        /// </summary>
        /// <param name="directory">快捷方式希望在的目录</param>
        /// <param name="shortcutName">快捷方式希望的名称</param>
        /// <param name="targetPath">目标应用程序的路径</param>
        /// <param name="description">描述（可选）</param>
        /// <param name="iconLocation">图标路径（可选，如果不传默认使用程序路径）</param>
        /// <param name="isSelfStart">是否为开机自启动项</param>
        public void CheckShortcut(string directory, string shortcutName, string targetPath,
                                    string description = null, string iconLocation = null, bool isSelfStart = false)
        {
            // Nothing happens unless isSelfStart is true. Arguments are rewritten and saved only
            // when they differ from SelfStartArguments, so an already correct shortcut is not
            // saved again. The description and icon parameters are not applied here.
            if (isSelfStart)
            {
                string shortcutPath = System.IO.Path.Combine(directory, string.Format("{0}.lnk", shortcutName));//合成快捷方式路径
                WshShell shell = new WshShell();
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);//创建快捷方式对象
                if (shortcut.Arguments != SelfStartArguments)
                {
                    shortcut.Arguments = SelfStartArguments;
                    shortcut.Save();//保存快捷方式
                }
                return;
            }
        }
        #endregion


    }

}
