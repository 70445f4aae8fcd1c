/*
 * Talks to the backend over HTTP, fetching the logged-in user and uploading device measurement
 * data as JSON. Both requests send the token as Authorization plus the application assembly
 * version, and both target a base address that getUrl rebuilds from app settings on each call.
 * Calls block on the async HTTP helpers through Result. The upload path turns every outcome into a
 * SyncResult, whose Retryable flag lets the caller decide whether to resend the same payload.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Interop;
using Newtonsoft.Json;
using bradelio.Utils;

namespace bradelio.Models
{
    public class Syncer
    {
        public static Topazer? topazer = null;
        public static bool IsCanceled = false;
        public static string MacAddress = string.Empty;
        static Syncer()
        {
            // The static constructor fills MacAddress once, before any static member of Syncer is
            // first used.
            MacAddress = MacUtil.GetMacByNetworkInterface();
        }

        public static UserInfo? GetLoginUserInfoApi(string? token)
        {
            try
            {
                var headers = new Dictionary<string, string>
                {
                    {"Authorization",token},
                    {"ClientVerson",Application.ResourceAssembly.GetName().Version.ToString()}
                };
                var resp = HttpUtil.GetAsync(getUrl() + "/c/user/getInfo", headers).Result;
                var result = JsonConvert.DeserializeObject<Result<UserInfo>>(resp);
                // Only Code 200 yields the user. Any other code prints the server message and
                // falls through to null. Any exception in the try, including a null deserialized
                // result, is swallowed and also gives null.
                if (result.Code == 200)
                {
                    return result.data;
                }
                else
                {
                    Console.WriteLine(result.Message);
                }
            }
            catch (Exception ex)
            {

            }
            return null;
        }


        public static SyncResult SyncProductInfoByDevice(string data, string? token)
        {
            // A missing or whitespace token returns before any request is made and is marked
            // non-retryable, because resending the same call would stop here again.
            if (string.IsNullOrWhiteSpace(token))
            {
                return new SyncResult { Error = "没有登录凭证，未发起上传", Retryable = false };
            }
            var headers = new Dictionary<string, string>
            {
                {"Authorization", token},
                {"ClientVerson", Application.ResourceAssembly.GetName().Version.ToString()}
            };
            var posted = HttpUtil.PostAsyncJson(getUrl() + "/c/colorimeter/v2/syncProductInfosByDevice", data, headers).Result;
            // Failures at the HTTP level are classified by status code alone, and the response
            // body becomes the error text.
            if (!posted.Ok)
            {
                // Network unreachable (status 0) or 5xx / 408 / 429 — worth retrying.
                // 4xx other than 408 / 429 = client/data bug, not retryable.
                return new SyncResult
                {
                    Error = posted.Body,
                    Retryable = IsRetryableStatus(posted.StatusCode),
                };
            }
            try
            {
                // The body must parse as Result<bool>. An empty response or a body that fails to
                // parse is retryable, while a non-200 code or data false is final. For example,
                // Code 500 inside an HTTP 200 reply is not retried.
                var result = JsonConvert.DeserializeObject<Result<bool>>(posted.Body);
                if (result == null)
                    return new SyncResult { Error = "服务端返回空响应", Retryable = true };
                if (result.Code != 200)
                    return new SyncResult { Error = $"服务端拒绝：{result.Code} {result.Message}", Retryable = false };
                if (!result.data)
                    return new SyncResult { Error = "服务端未接受数据", Retryable = false };
                return new SyncResult { Ok = true };
            }
            catch (Exception ex)
            {
                return new SyncResult { Error = "响应解析失败：" + ex.Message, Retryable = true };
            }
        }

        /// <summary>
        /// Example: 503 and 0 return true, while 400, 401 and 404 return false.
        /// </summary>
        private static bool IsRetryableStatus(int status)
        {
            if (status == 0) return true;            // transport / timeout
            if (status == 408) return true;          // request timeout
            if (status == 429) return true;          // rate limited
            return status >= 500;                    // server side error
        }

        /// <summary>
        /// Ok is set only on full success, and Error then stays null; Retryable only matters when
        /// Ok is false.
        /// </summary>
        public class SyncResult
        {
            public bool Ok;
            public string? Error;
            public bool Retryable;
        }

        public static string getUrl()
        {
            return System.Configuration.ConfigurationManager.AppSettings["Agreement"] + "://" + System.Configuration.ConfigurationManager.AppSettings["Url"] + "/api";

        }
    }

}
