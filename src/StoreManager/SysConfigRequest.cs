/*
 * Holds settings supplied by the backend: release and public-test versions with their package
 * URLs, the upgrade policy, and SQL templates for each order and drug operation. RequestSysConfig
 * downloads JSON from getsysconfig and copies the matching properties onto the shared Instance.
 * Templates start as empty strings, so an unconfigured one reads as "" rather than null.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace StoreManager
{
    /// <summary>
    /// 后台下发的配置 由getsysconfig获取
    /// </summary>
    class SysConfigRequest
    {
        /// <summary>
        /// The single shared instance that startup fills and other classes read.
        /// </summary>
        public static readonly SysConfigRequest Instance = new SysConfigRequest();

        //正式版本号及升级包地址
        public string NewVersion { get; set; } = "";
        public string PackUrl { get; set; } = "";
        //公测版本号及升级包地址
        public string NewestVersion { get; set; } = "";
        public string NewestPackagUrl { get; set; } = "";
        //升级策略 1--升级到正式版本 2--升级到最新公测版本
        public int IsForceUpdateNew { get; set; }

        public string SqlStrForCreateDrugInfo { get; set; } = "";
        public string SqlStrForDrugAllSortList { get; set; } = "";
        public string SqlStrForDrugInfoCode { get; set; } = "";
        public string SqlStrForInStockList { get; set; } = "";
        public string SqlStrForInsertPchOrdTmpDetail { get; set; } = "";
        public string SqlStrForInsertPchOrdTmpOrder { get; set; } = "";
        public string SqlStrForInsertPchPlanDetail { get; set; } = "";
        public string SqlStrForInsertPchPlanOrder { get; set; } = "";
        public string SqlStrForInsertPchPlanTotalItem { get; set; } = "";
        public string SqlStrForInsertPchRejectedDetail { get; set; } = "";
        public string SqlStrForInsertPchRejectedOrder { get; set; } = "";
        public string SqlStrForInsertPchShtDetail { get; set; } = "";
        public string SqlStrForInsertPchShtOrder { get; set; } = "";
        public string SqlStrForInsertPchShtOtherItem { get; set; } = "";
        public string SqlStrForInsertPchTransDetail { get; set; } = "";
        public string SqlStrForInsertPchTransOrder { get; set; } = "";
        public string SqlStrForNewDrugCode { get; set; } = "";
        public string SqlStrForUpdatePchOrdTmpDetail { get; set; } = "";
        public string SqlStrForUpdatePchOrdTmpOrder { get; set; } = "";
        public string SqlStrForUpdatePchPlanDetail { get; set; } = "";
        public string SqlStrForUpdatePchPlanOrder { get; set; } = "";
        public string SqlStrForUpdatePchPlanTotalItem { get; set; } = "";
        public string SqlStrForUpdatePchRejectedDetail { get; set; } = "";
        public string SqlStrForUpdatePchRejectedOrder { get; set; } = "";
        public string SqlStrForUpdatePchShtDetail { get; set; } = "";
        public string SqlStrForUpdatePchShtOrder { get; set; } = "";
        public string SqlStrForUpdatePchShtOtherItem { get; set; } = "";
        public string SqlStrForUpdatePchTransDetail { get; set; } = "";
        public string SqlStrForUpdatePchTransOrder { get; set; } = "";
        public string SqlforUpdateDrugPrice { get; set; } = "";

        /// <summary>
        /// 请求后台配置 成功时更新所有配置参数
        /// </summary>
        /// <param name="onSuccess">成功回调</param>
        /// <param name="onFail">失败回调 参数为错误信息 可为空</param>
        public void RequestSysConfig(Action onSuccess, Action<string> onFail)
        {
            try
            {
                // Builds the URL from Global's domain and store ID, so both must be set before
                // this call. MainNew sets them first.
                string url = string.Format("http://{0}/getsysconfig?drugStoreId={1}", Global.getDomain(), Global.getDrugStoreID());
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    // PopulateObject overwrites only the properties present in the response.
                    // Json.NET matches names case-insensitively and ignores unknown keys.
                    // NullValueHandling.Ignore skips nulls, so a null template keeps its current
                    // value.
                    JsonConvert.PopulateObject(client.DownloadString(url), this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                }
            }
            catch (Exception ex)
            {
                // Any network, HTTP or JSON error is passed to onFail as the exception message.
                // Passing a null callback is allowed.
                if (onFail != null)
                {
                    onFail(ex.Message);
                }
                return;
            }
            // onSuccess runs only after the response has been fully applied. Both callbacks run
            // synchronously on the caller's thread.
            if (onSuccess != null)
            {
                onSuccess();
            }
        }
    }
}
