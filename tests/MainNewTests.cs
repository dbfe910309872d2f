/*
 * Opens the main window on its own STA thread, as Windows Forms needs, and checks that it
 * registers with Global and writes to its log text box.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace StoreManager.Tests
{
    public class MainNewTests
    {
        [Fact]
        public void MainWindowOpensAndShowsItsLog()
        {
            string logText = null;
            // Exceptions on the UI thread, failed asserts included, are stored and checked after
            // Join, because an exception thrown on another thread would not fail the test.
            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try
                {
                    using (MainNew main = new MainNew())
                    {
                        main.Show();
                        main.DebugLog.displayLog("测试日志", "[信息]");
                        // Lets pending window messages run so the log line reaches the text box
                        // before it is read.
                        Application.DoEvents();
                        Assert.Same(main, Global.getNewMain());
                        // Exactly one TextBox is expected among the form's direct controls; Single
                        // throws otherwise.
                        logText = main.Controls.OfType<TextBox>().Single().Text;
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            using (new UpdaterStandIn())
            {
                ui.Start();
                ui.Join();
            }

            Assert.Null(error);
            Assert.Contains("已读取本地配置", logText);
            Assert.Contains("[信息] 测试日志", logText);
        }
    }
}
