using System;
using System.Security.Cryptography.X509Certificates;
using PlatformNet.Data;
using PlatformNet.Tools;
using Newtonsoft.Json;


namespace PlatformNet.Api
{
    /// <summary>
    /// Contract that Client implements. The interface is internal, so code outside the assembly
    /// uses Client's public methods directly.
    /// </summary>
    internal interface IApi
    {
        string Host();
        string AK();
        string SK();
        /// <summary>
        /// Get请求
        /// </summary>
        string Get(string url);
        /// <summary>
        /// POST请求
        /// </summary>
        string Post(string url, string data);
        /// <summary>
        /// Delete请求
        /// </summary>
        string Delete(string url);
        /// <summary>
        /// PUT请求
        /// </summary>
        string Put(string url, string data);
        /// <summary>
        /// Patch请求
        /// </summary>
        string Patch(string url, string data);
        /// <summary>
        /// 模型查询
        /// </summary>
        string FindModelQuery(string query);
        /// <summary>
        /// 模型查询From ID
        /// </summary>
        string FindModelById(string id);
        /// <summary>
        /// 保存模型
        /// </summary>
        string SaveModel(string data);
        /// <summary>
        /// DelModel
        /// </summary>
        string DelModelById(string id);
        /// <summary>
        /// UpdateModel
        /// </summary>
        string UpdateModelById(string id, string data);
        /// <summary>
        /// 更新模型
        /// </summary>
        string ReplaceModelById(string id, string data);
        //------------------Node
        /// <summary>
        /// FindNodeQuery
        /// </summary>
        string FindNodeQuery(string query);
        /// <summary>
        /// FindNodeById
        /// </summary>
        string FindNodeById(string id);
        /// <summary>
        /// SaveNode
        /// </summary>
        string SaveNode(string data);
        /// <summary>
        /// DelNodeById
        /// </summary>
        string DelNodeById(string id);
        /// <summary>
        /// UpdateNodeById
        /// </summary>
        string UpdateNodeById(string id, string data);
        /// <summary>
        /// ReplaceNodeById
        /// </summary>
        string ReplaceNodeById(string id, string data);
        //-----------------User--------
        /// <summary>
        /// FindUserQuery
        /// </summary>
        string FindUserQuery(string query);
        /// <summary>
        /// FindUserById
        /// </summary>
        string FindUserById(string id);
        /// <summary>
        /// SaveUser
        /// </summary>
        string SaveUser(string data);
        /// <summary>
        ///  DelUserById
        /// </summary>
        string DelUserById(string id);
        /// <summary>
        /// UpdateUserById
        /// </summary>
        string UpdateUserById(string id, string data);
        /// <summary>
        /// ReplaceUserById
        /// </summary>
        string ReplaceUserById(string id, string data);
        // Event handler -----
        /// <summary>
        /// FindHandlerQuery
        /// </summary>
        string FindHandlerQuery(string query);
        /// <summary>
        /// FindHandlerById
        /// </summary>
        string FindHandlerById(string id);
        /// <summary>
        /// SaveHandler
        /// </summary>
        string SaveHandler(string data);
        /// <summary>
        /// DelHandlerById
        /// </summary>
        string DelHandlerById(string id);
        /// <summary>
        /// UpdateHandlerById
        /// </summary>
        string UpdateHandlerById(string id, string data);
        /// <summary>
        /// ReplaceHandlerById
        /// </summary>
        string ReplaceHandlerById(string id, string data);
        //------------ext
        /// <summary>
        /// FindExtQuery
        /// </summary>
        string FindExtQuery(string collection, string query);
        /// <summary>
        /// FindExtById
        /// </summary>
        string FindExtById(string collection, string id);
        /// <summary>
        /// SaveExt
        /// </summary>
        string SaveExt(string collection, string data);
        /// <summary>
        /// SaveManyExt
        /// </summary>
        string SaveManyExt(string collection, string data);
        /// <summary>
        /// DelExtById
        /// </summary>
        string DelExtById(string collection, string id);
        /// <summary>
        /// UpdateExtById
        /// </summary>
        string UpdateExtById(string collection, string id, string data);
        /// <summary>
        /// ReplaceExtById
        /// </summary>
        string ReplaceExtById(string collection, string id, string data);
        //---------事件
        /// <summary>
        /// FindEventQuery
        /// </summary>
        string FindEventQuery(string query);
        /// <summary>
        /// FindEventById
        /// </summary>
        string FindEventById(string id);
        /// <summary>
        /// SaveEvent
        /// </summary>
        string SaveEvent(string data);
        /// <summary>
        /// DelEventById
        /// </summary>
        string DelEventById(string id);
        /// <summary>
        /// UpdateEventById
        /// </summary>
        string UpdateEventById(string id, string data);
        /// <summary>
        /// ReplaceEventById
        /// </summary>
        string ReplaceEventById(string id, string data);
        // Setting--------
        /// <summary>
        /// FindSettingQuery
        /// </summary>
        string FindSettingQuery(string query);
        /// <summary>
        /// FindSettingById
        /// </summary>
        string FindSettingById(string id);
        /// <summary>
        /// SaveSetting
        /// </summary>
        string SaveSetting(string data);
        /// <summary>
        /// DelSettingById
        /// </summary>
        string DelSettingById(string id);
        /// <summary>
        /// UpdateSettingById
        /// </summary>
        string UpdateSettingById(string id, string data);
        /// <summary>
        /// ReplaceSettingById
        /// </summary>
        string ReplaceSettingById(string id, string data);
        //-------------Table
        /// <summary>
        /// FindTableQuery
        /// </summary>
        string FindTableQuery(string query);
        /// <summary>
        /// FindTableById
        /// </summary>
        string FindTableById(string id);
        /// <summary>
        /// SaveTable
        /// </summary>
        string SaveTable(string data);
        /// <summary>
        /// DelTableById
        /// </summary>
        string DelTableById(string id);
        /// <summary>
        /// UpdateTableById
        /// </summary>
        string UpdateTableById(string id, string data);
        /// <summary>
        /// ReplaceTableById
        /// </summary>
        string ReplaceTableById(string id, string data);
        //-----Warn
        /// <summary>
        /// FindWarnQuery
        /// </summary>
        /// <param name="archive">是否归档</param>
        string FindWarnQuery(bool archive, string query);
        /// <summary>
        /// FindWarnById
        /// </summary>
        /// <param name="archive">是否归档</param>
        string FindWarnById(string id, bool archive);
        /// <summary>
        /// SaveWarn
        /// </summary>
        /// <param name="archive">是否归档</param>
        string SaveWarn(string data, bool archive);
        /// <summary>
        /// DelWarnById
        /// </summary>
        /// <param name="archive">是否归档</param>
        string DelWarnById(string id, bool archive);
        /// <summary>
        /// UpdateWarnById
        /// </summary>
        /// <param name="archive">是否归档</param>
        string UpdateWarnById(string id, bool archive, string data);
        /// <summary>
        /// ReplaceWarnById
        /// </summary>
        /// <param name="archive">是否归档</param>
        string ReplaceWarnById(string id, bool archive, string data);
        // Data------
        /// <summary>
        /// 获取实时数据
        /// </summary>
        RealTimeData[] GetLatest(string query);
        /// <summary>
        /// 获取实时数据
        /// </summary>
        RealTimeData[] PostLatest(string data);
        /// <summary>
        /// 获取历史数据
        /// </summary>
        QueryData GetQuery(string query);
        /// <summary>
        /// 获取历史数据
        /// </summary>
        QueryData PostQuery(string query);
        /// <summary>
        /// 更改参数命令
        /// </summary>
        string ChangeCommand(string id, string data);
        /// <summary>
        /// 获取驱动配置
        /// </summary>
        byte[] DriverConfig(string driverId, string serviceId);
    }


    /// <summary>
    /// 提供对平台的api调用
    /// </summary>
    public class Client : IApi
    {
        /// <summary>
        /// http or https, the scheme of every request.
        /// </summary>
        private string protocol;
        private string host;
        /// <summary>
        /// App key, sent with the secret as query parameters when a token is fetched.
        /// </summary>
        private string ak;
        private string sk;
        /// <summary>
        /// Token passed to Get, Post, Delete, Put and Patch; it stays null until a fetch stores
        /// one.
        /// </summary>
        private string Token;
        /// <summary>
        /// Whole seconds, counted from the same fixed 1970 base as the clock check, at which the
        /// token is fetched again. While it is 0, CurrentToken fetches on every call.
        /// </summary>
        private long expires = 0;
        public Client(string protocol, string host, int port, string ak, string sk)
        {
            this.protocol = protocol;
            this.host = string.Format("{0}://{1}:{2}", protocol, host, port);
            this.ak = ak;
            this.sk = sk;
            FindToken();
        }

        public string AK()
        {
            return ak;
        }
        public string Host()
        {
            return host;
        }
        public string SK()
        {
            return sk;
        }

        private void FindToken()
        {
            // The token argument is null on this request because this is the request that obtains
            // the token.
            var temp = new Uri(host + "/core/auth/token?appkey=" + ak + "&appsecret=" + sk).ToString();
            string header = HttpClient.CommHttpRequest(temp, null, "GET");
            // Only parsing is inside the try; exceptions from the request above are not wrapped.
            try
            {
                AuthToken authToken = JsonConvert.DeserializeObject<AuthToken>(header);
                // A null result leaves Token and expires unchanged, so once expires has passed
                // CurrentToken keeps trying on every call.
                if (authToken == null)
                    return;
                Token = authToken.token;

                // Elapsed local time since 1970-01-01 08:00; CurrentToken measures against the
                // same base, so the two values compare consistently.
                TimeSpan ts1970 = (DateTime.Now - new DateTime(1970, 1, 1, 8, 0, 0));
                //当前秒数
                long secondNow = Convert.ToInt64((ts1970.TotalSeconds - ts1970.TotalSeconds % 1).ToString());
                //+ 从当前时间到过期时间expires跨越多少秒
                expires = (long)(authToken.expires / 10000000000d) + secondNow;
            }
            catch (Exception ex)
            {
                // Parse failures are rethrown as a plain Exception whose message carries the
                // original message.
                throw new Exception("获取Token失败，message=" + ex.Message);
            }
            Logger.LogDebug("Token = ******");
        }

        /// <summary>
        /// The token, fetched again once its expires time has passed. When that fetch fails the
        /// old token is sent, and the call fails as it would have.
        /// </summary>
        private string CurrentToken()
        {
            // Compares the current second against expires; when expires is 0, or a fetch never set
            // it, the test is true on every call.
            if ((DateTime.Now - new DateTime(1970, 1, 1, 8, 0, 0)).TotalSeconds >= expires)
            {
                try
                {
                    // A failed fetch is logged here rather than thrown. If no fetch ever
                    // succeeded, Token is still null and the request goes out with it.
                    FindToken();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                }
            }
            return Token;
        }

        /// <summary>
        /// All five verbs send the current token.
        /// </summary>
        public string Get(string url)
        {
            // Each verb calls CurrentToken before sending, so any due fetch happens ahead of the
            // request itself.
            return HttpClient.CommHttpRequest(url, CurrentToken(), "GET");
        }

        public string Post(string url, string data)
        {
            // data is sent as the body exactly as given; nothing is serialized here.
            return HttpClient.CommHttpRequest(url, CurrentToken(), "POST", data);
        }

        public string Delete(string url)
        {
            return HttpClient.CommHttpRequest(url, CurrentToken(), "DELETE");
        }

        public string Put(string url, string data)
        {
            return HttpClient.CommHttpRequest(url, CurrentToken(), "PUT", data);
        }

        public string Patch(string url, string data)
        {
            return HttpClient.CommHttpRequest(url, CurrentToken(), "PATCH", data);
        }

        /// <summary>
        /// query is appended without encoding, so the caller must pass it already fit for a query
        /// string.
        /// </summary>
        public string FindModelQuery(string query)
        {
            string url = host + "/core/model?query=" + query;
            return Get(url);
        }

        public string FindModelById(string id)
        {
            string url = host + "/core/model/" + id;
            return Get(url);
        }

        public string SaveModel(string data)
        {
            // Save posts to the collection path with no id segment.
            string url = host + "/core/model";
            return Post(url, data);
        }

        /// <summary>
        /// Find, Del, Update and Replace by id share one URL and differ only in the HTTP verb.
        /// </summary>
        public string DelModelById(string id)
        {
            string url = host + "/core/model/" + id;
            return Delete(url);
        }

        /// <summary>
        /// Update uses PATCH and Replace uses PUT; every resource group below keeps this same
        /// split.
        /// </summary>
        public string UpdateModelById(string id, string data)
        {
            string url = host + "/core/model/" + id;
            return Patch(url, data);
        }

        public string ReplaceModelById(string id, string data)
        {
            string url = host + "/core/model/" + id;
            return Put(url, data);
        }

        //------------------ Node ----------
        public string FindNodeQuery(string query)
        {
            // Nodes follow the model pattern exactly, under the /core/node path.
            string url = host + "/core/node?query=" + query;
            return Get(url);
        }
        public string FindNodeById(string id)
        {
            string url = host + "/core/node/" + id;
            return Get(url);
        }
        public string SaveNode(string data)
        {
            string url = host + "/core/node";
            return Post(url, data);
        }
        public string DelNodeById(string id)
        {
            string url = host + "/core/node/" + id;
            return Delete(url);
        }
        public string UpdateNodeById(string id, string data)
        {
            string url = host + "/core/node/" + id;
            return Patch(url, data);
        }
        public string ReplaceNodeById(string id, string data)
        {
            string url = host + "/core/node/" + id;
            return Put(url, data);
        }

        //-----------------User--------
        public string FindUserQuery(string query)
        {
            // Users follow the same six-call pattern under /core/user; the id is appended
            // unchanged as the last path segment.
            string url = host + "/core/user?query=" + query;
            return Get(url);
        }
        public string FindUserById(string id)
        {
            string url = host + "/core/user/" + id;
            return Get(url);
        }
        public string SaveUser(string data)
        {
            string url = host + "/core/user";
            return Post(url, data);
        }
        public string DelUserById(string id)
        {
            string url = host + "/core/user/" + id;
            return Delete(url);
        }
        public string UpdateUserById(string id, string data)
        {
            string url = host + "/core/user/" + id;
            return Patch(url, data);
        }
        public string ReplaceUserById(string id, string data)
        {
            string url = host + "/core/user/" + id;
            return Put(url, data);
        }

        // Event handler -----
        public string FindHandlerQuery(string query)
        {
            // Handler calls use the /core/eventHandler path.
            string url = host + "/core/eventHandler?query=" + query;
            return Get(url);
        }
        public string FindHandlerById(string id)
        {
            string url = host + "/core/eventHandler/" + id;
            return Get(url);
        }
        public string SaveHandler(string data)
        {
            string url = host + "/core/eventHandler";
            return Post(url, data);
        }
        public string DelHandlerById(string id)
        {
            string url = host + "/core/eventHandler/" + id;
            return Delete(url);
        }
        public string UpdateHandlerById(string id, string data)
        {
            string url = host + "/core/eventHandler/" + id;
            return Patch(url, data);
        }
        public string ReplaceHandlerById(string id, string data)
        {
            string url = host + "/core/eventHandler/" + id;
            return Put(url, data);
        }

        //------------ext
        public string FindExtQuery(string tableName, string query)
        {
            // The collection name is a path segment placed before the query or id. For example,
            // FindExtQuery("t1", "q") requests host + "/core/ext/t1?query=q".
            string url = host + "/core/ext/" + tableName + "?query=" + query;
            return Get(url);
        }
        public string FindExtById(string tableName, string id)
        {
            string url = host + "/core/ext/" + tableName + "/" + id;
            return Get(url);
        }
        public string SaveExt(string tableName, string data)
        {
            string url = host + "/core/ext/" + tableName;
            return Post(url, data);
        }
        public string SaveManyExt(string tableName, string data)
        {
            // Bulk save posts to the /many suffix of the same collection path, with the caller's
            // body passed through unchanged.
            string url = host + "/core/ext/" + tableName + "/many";
            return Post(url, data);
        }
        public string DelExtById(string tableName, string id)
        {
            string url = host + "/core/ext/" + tableName + "/" + id;
            return Delete(url);
        }
        public string UpdateExtById(string tableName, string id, string data)
        {
            string url = host + "/core/ext/" + tableName + "/" + id;
            return Patch(url, data);
        }
        public string ReplaceExtById(string tableName, string id, string data)
        {
            string url = host + "/core/ext/" + tableName + "/" + id;
            return Put(url, data);
        }

        //---------事件
        public string FindEventQuery(string query)
        {
            // Events use the /event/event prefix rather than the /core prefix used by most other
            // groups.
            string url = host + "/event/event?query=" + query;
            return Get(url);
        }
        public string FindEventById(string id)
        {
            string url = host + "/event/event/" + id;
            return Get(url);
        }
        public string SaveEvent(string data)
        {
            string url = host + "/event/event";
            return Post(url, data);
        }
        public string DelEventById(string id)
        {
            string url = host + "/event/event/" + id;
            return Delete(url);
        }
        public string UpdateEventById(string id, string data)
        {
            string url = host + "/event/event/" + id;
            return Patch(url, data);
        }
        public string ReplaceEventById(string id, string data)
        {
            string url = host + "/event/event/" + id;
            return Put(url, data);
        }

        // Setting--------
        public string FindSettingQuery(string query)
        {
            // Settings use /core/setting with the same verb mapping as the groups above.
            string url = host + "/core/setting?query=" + query;
            return Get(url);
        }
        public string FindSettingById(string id)
        {
            string url = host + "/core/setting/" + id;
            return Get(url);
        }
        public string SaveSetting(string data)
        {
            string url = host + "/core/setting";
            return Post(url, data);
        }
        public string DelSettingById(string id)
        {
            string url = host + "/core/setting/" + id;
            return Delete(url);
        }
        public string UpdateSettingById(string id, string data)
        {
            string url = host + "/core/setting/" + id;
            return Patch(url, data);
        }
        public string ReplaceSettingById(string id, string data)
        {
            string url = host + "/core/setting/" + id;
            return Put(url, data);
        }

        //-------------Table
        public string FindTableQuery(string query)
        {
            // Tables use /core/table with the same verb mapping.
            string url = host + "/core/table?query=" + query;
            return Get(url);
        }
        public string FindTableById(string id)
        {
            string url = host + "/core/table/" + id;
            return Get(url);
        }
        public string SaveTable(string data)
        {
            string url = host + "/core/table";
            return Post(url, data);
        }
        public string DelTableById(string id)
        {
            string url = host + "/core/table/" + id;
            return Delete(url);
        }
        public string UpdateTableById(string id, string data)
        {
            string url = host + "/core/table/" + id;
            return Patch(url, data);
        }
        public string ReplaceTableById(string id, string data)
        {
            string url = host + "/core/table/" + id;
            return Put(url, data);
        }

        // Data-------

        public RealTimeData[] GetLatest(string query)
        {
            // Starts as null and stays null when the response is empty or fails to parse, so
            // callers must check for null.
            RealTimeData[] realTimes = null;
            string url = host + "/core/data/latest?query=" + query;
            string res = Get(url);
            if (!string.IsNullOrEmpty(res))
            {
                try
                {
                    realTimes = JsonConvert.DeserializeObject<RealTimeData[]>(res);
                }
                catch (Exception jre)
                {
                    // Parse errors are logged and swallowed; the caller receives null instead of
                    // an exception.
                    Logger.LogError(jre.Message);
                }
            }
            return realTimes;

        }
        public RealTimeData[] PostLatest(string data)
        {
            RealTimeData[] realTimes = null;
            string url = host + "/core/data/latest";
            // Post form of the latest-data call: the filter travels in the request body instead of
            // the URL.
            string post = Post(url, data);
            if (!string.IsNullOrEmpty(post))
            {
                try
                {
                    realTimes = JsonConvert.DeserializeObject<RealTimeData[]>(post);
                }
                catch (Exception jre)
                {
                    Logger.LogError(jre.Message);
                }
            }

            return realTimes;
        }
        public QueryData GetQuery(string query)
        {
            // Same null-on-empty and null-on-parse-error contract as GetLatest, for history data.
            QueryData queryData = null;
            string url = host + "/core/data/query?query=" + query;
            string get = Get(url);
            if (!string.IsNullOrEmpty(get))
            {
                try
                {
                    queryData = JsonConvert.DeserializeObject<QueryData>(get);
                }
                catch (Exception jre)
                {
                    Logger.LogError(jre.Message);
                }
            }

            return queryData;
        }
        public QueryData PostQuery(string query)
        {
            QueryData queryData = null;
            string url = host + "/core/data/query";
            // The query argument is sent as the POST body, not in the URL.
            string post = Post(url, query);
            if (!string.IsNullOrEmpty(post))
            {
                try
                {
                    queryData = JsonConvert.DeserializeObject<QueryData>(post);
                }
                catch (Exception jre)
                {
                    Logger.LogError(jre.Message);
                }
            }

            return queryData;
        }
        //-----Warn
        /// <summary>
        /// FindWarnQuery
        /// </summary>
        /// <param name="archive">是否归档</param>
        public string FindWarnQuery(bool archive, string query)
        {
            // A C# bool interpolates as True or False, so FindWarnQuery(true, "q") requests host +
            // "/warning/warning?query=q&archive=True".
            string url = $"{host}/warning/warning?query={query}&archive={archive}";
            return Get(url);
        }

        /// <summary>
        /// FindWarnById
        /// </summary>
        /// <param name="archive">是否归档</param>
        public string FindWarnById(string id, bool archive)
        {
            // FindWarnById("7", false) requests host + "/warning/warning/7?archive=False".
            string url = $"{host}/warning/warning/{id}?archive={archive}";
            return Get(url);
        }
        /// <summary>
        /// SaveWarn
        /// </summary>
        /// <param name="archive">是否归档</param>
        public string SaveWarn(string data, bool archive)
        {
            // The archive flag goes in the query string while the record itself goes in the body.
            string url = $"{host}/warning/warning?archive={archive}";
            return Post(url, data);
        }
        /// <summary>
        /// DelWarnById
        /// </summary>
        /// <param name="archive">是否归档</param>
        public string DelWarnById(string id, bool archive)
        {
            string url = $"{host}/warning/warning/{id}?archive={archive}";
            return Delete(url);
        }
        /// <summary>
        /// UpdateWarnById
        /// </summary>
        /// <param name="archive">是否归档</param>
        public string UpdateWarnById(string id, bool archive, string data)
        {
            // Same URL as Find, Del and Replace by id; only the PATCH verb differs.
            string url = $"{host}/warning/warning/{id}?archive={archive}";
            return Patch(url, data);
        }
        /// <summary>
        /// ReplaceWarnById
        /// </summary>
        /// <param name="archive">是否归档</param>
        public string ReplaceWarnById(string id, bool archive, string data)
        {
            string url = $"{host}/warning/warning/{id}?archive={archive}";
            return Put(url, data);
        }
        /// <summary>
        /// 调用命令
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data">参数json(需序列化)</param>
        /// <returns></returns>
        public string ChangeCommand(string id, string data)
        {
            // Posts the caller's JSON to the driver's command path through Post, so the current
            // token is sent.
            string url = host + "/driver/driver/" + id + "/command";
            return Post(url, data);
        }

        public byte[] DriverConfig(string driverId, string serviceId)
        {
            byte[] config = null;
            // Unlike the other calls, this passes a null token instead of going through
            // CurrentToken, and adds a fifth argument of 60000.
            string get = HttpClient.CommHttpRequest(host + "/driver/driver/" + driverId + "/" + serviceId + "/config", null, "GET", null, 60000);
            if (!string.IsNullOrEmpty(get))
            {
                // The response text is returned as UTF-8 bytes. An empty or failed response gives
                // null, as the callers check.
                config = System.Text.Encoding.UTF8.GetBytes(get);
            }

            return config;
        }


    }
}
