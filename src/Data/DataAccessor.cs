/*
 * Plain data holders: an auth token with its expiry, a status-and-message result, query results
 * made of named series with column names and value rows, and one real-time tag value.
 */
using PlatformNet.Tools;

namespace PlatformNet.Data
{
    public class AuthToken
    {
        public long expires;
        public string token;
    }

    public class CommResult
    {
        public bool Status;
        public string Message;

        public CommResult(bool status, string message)
        {
            Status = status;
            Message = message;
        }
    }


    public class QueryData
    {
        public Result[] results;
    }

    public class Series
    {
        public string name;
        public string[] columns;
        public object[][] values;
    }

    public class Result
    {
        public Series[] series;
    }

    public class RealTimeData
    {
        public string tagId;
        public string uid;
        public long time;
        public object value;
    }
}
