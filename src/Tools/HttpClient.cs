using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace PlatformNet.Tools
{
    /// <summary>
    /// Blocking HTTP calls used by the platform API client.
    /// </summary>
    public static class HttpClient
    {
        private static readonly System.Net.Http.HttpClient client = new System.Net.Http.HttpClient() { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Sends the request with header Authorization set to token when token is not empty and data
        /// as a UTF-8 JSON body. Returns the response body, for an error status too, or null when no
        /// response came within timeout milliseconds.
        /// </summary>
        public static string CommHttpRequest(string url, string token, string method, string data = null, int timeout = 10000)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.TryAddWithoutValidation("Authorization", token);
            }
            if (data != null)
            {
                request.Content = new StringContent(data, Encoding.UTF8, "application/json");
            }
            try
            {
                using (CancellationTokenSource cancel = new CancellationTokenSource(timeout))
                using (HttpResponseMessage response = client.Send(request, cancel.Token))
                using (StreamReader reader = new StreamReader(response.Content.ReadAsStream(cancel.Token)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Logger.LogError(string.Format("{0} {1} failed: {2}", method, url, e.Message));
                return null;
            }
        }
    }
}
