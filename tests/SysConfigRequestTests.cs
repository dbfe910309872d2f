/*
 * Runs RequestSysConfig against a one-shot HTTP listener on loopback and against a port with no
 * listener. Each test checks which callback fires and what ends up in the SysConfigRequest
 * singleton.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace StoreManager.Tests
{
    public class SysConfigRequestTests
    {
        [Fact]
        public void RequestSysConfigSetsWhatTheBackEndServes()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18081/");
            listener.Start();
            string query = null;
            Task serve = Task.Run(() =>
            {
                // GetContext serves exactly one request; the path and query are kept for an assert
                // made after the task finishes.
                HttpListenerContext context = listener.GetContext();
                query = context.Request.Url.PathAndQuery;
                // PackUrl is null in the served body, to check that a null value leaves the
                // existing setting alone.
                byte[] body = Encoding.UTF8.GetBytes("{\"NewVersion\":\"9.1.0.0\",\"IsForceUpdateNew\":2,\"SqlStrForNewDrugCode\":\"SELECT 1\",\"PackUrl\":null}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            Global.setDomain("127.0.0.1:18081");
            Global.setDrugStoreID(1001);
            // Set beforehand so the test can check that it survives.
            SysConfigRequest.Instance.PackUrl = "http://127.0.0.1/old.zip";
            bool succeeded = false;

            // Any call to onFail fails the test through Assert.True(false, error).
            SysConfigRequest.Instance.RequestSysConfig(() => succeeded = true, error => Assert.True(false, error));

            serve.Wait();
            listener.Stop();
            Assert.True(succeeded);
            // The request path is getsysconfig, with the store ID from Global passed as
            // drugStoreId.
            Assert.Equal("/getsysconfig?drugStoreId=1001", query);
            Assert.Equal("9.1.0.0", SysConfigRequest.Instance.NewVersion);
            Assert.Equal(2, SysConfigRequest.Instance.IsForceUpdateNew);
            Assert.Equal("SELECT 1", SysConfigRequest.Instance.SqlStrForNewDrugCode);
            // Still the old value, since the served PackUrl was null.
            Assert.Equal("http://127.0.0.1/old.zip", SysConfigRequest.Instance.PackUrl);
        }

        [Fact]
        public void RequestSysConfigCallsOnFailWhenNothingAnswers()
        {
            // Port 1 on loopback, where nothing is expected to listen, so the request fails and
            // only onFail should run.
            Global.setDomain("127.0.0.1:1");
            string failure = null;

            SysConfigRequest.Instance.RequestSysConfig(() => Assert.True(false, "不应成功"), error => failure = error);

            Assert.NotNull(failure);
        }
    }
}
