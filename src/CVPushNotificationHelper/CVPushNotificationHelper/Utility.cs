/*
 * Shared helpers: a process-wide logger, an HTTP POST helper using one static HttpClient,
 * Unix-time conversions, and a DataContext whose constructor fills a static CommservDBContext.
 * CVShareSubscriptionCache reads DataContext.CSDBRef, which stays null until a DataContext has
 * been constructed.
 */
using DM2WebLib;
using System;
using System.Net.Http;

namespace CVEdgeNotification
{
    using CV.WebServer.Services;

    internal static class Logger
    {
        static EvDebugDM2Wrapper _logger;
        const String appName = "CVNotification";

        /// <summary>
        /// The static constructor runs once before first use, so every GetLogger call returns the
        /// same wrapper.
        /// </summary>
        static Logger()
        {
            if (null == _logger)
            {
                _logger = DM2WebLib.Utils.LogUtil.getLogger(appName);
            }
        }

        public static EvDebugDM2Wrapper GetLogger()
        {
            return _logger;
        }
    }

    public class Helper
    {
        /// <summary>
        /// One static client is reused by every HttpPost call.
        /// </summary>
        private static HttpClient httpClient = new HttpClient();
        public static void HttpPost(string url, string data, string token, string contentType = "application/xml")
        {
            try
            {
                HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url);
                // The token travels in the Cookie2 header.
                httpRequestMessage.Headers.Add("Cookie2", token);

                HttpContent httpContent = new StringContent(data);
                httpContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                httpRequestMessage.Content = httpContent;
                // Blocks synchronously on the send; send errors land in the catch below and are
                // only logged, so callers get no failure signal.
                HttpResponseMessage response = httpClient.SendAsync(httpRequestMessage).Result;
                if (response.IsSuccessStatusCode)
                {
                    Logger.GetLogger().DebugLvl("HttpPost", dmConsts.Level_5, "Successfully posted data [{0}] to url [{1}]", data, url);
                }
                else
                {
                    // Non-success statuses are logged with the response body, not thrown.
                    Logger.GetLogger().DebugLvl("HttpPost", dmConsts.Level_5, "Failed to post data [{0}] to url [{1}]. Status code[{2}], message[{3}]", data, url, response.StatusCode, response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().logException("HttpPost", ex);
            }
        }

        public static int DateTimeToUnixTime(System.DateTime argTime)
        {
            return DM2WebLib.Utilities.DateTimeToUnixTime(argTime);
        }

        public static System.DateTime UnixTimeToDateTime(int unixTime)
        {
            // Example: 86400 yields exactly one day after the Unix epoch, as a UTC DateTime.
            return System.DateTime.UnixEpoch.AddSeconds(unixTime);
        }
    }

    internal class DataContext : CV.WebServer.Handlers.CVWebHandlerBase
    {
        public static CommservDBContext CSDBRef { get; set; }

        private DataContext()
        {
            //Get the CommservDBContext (DAL). This is required to call database calls.
            if (CSDBRef == null)
            {
                // Only the first constructed instance resolves the context; later ones see it
                // already set.
                CSDBRef = GetService<CommservDBContext>();
            }
        }
    }
}
