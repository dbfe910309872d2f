/*
 * Entry point: it records whether the program was launched with the autostart shortcut's argument,
 * then runs the main window on an STA thread, as WinForms requires.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace StoreManager
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            //来自开机自启动的快捷方式
            if (args.Contains(ShortCutManager.SelfStartArguments))
            {
                Global.setIsFromSelfStart(true);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainNew());
        }
    }
}
