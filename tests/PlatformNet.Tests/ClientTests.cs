using Newtonsoft.Json.Linq;
using PlatformNet.Api;
using PlatformNet.Conn.Mqtt;
using PlatformNet.Data;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace PlatformNet.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// xUnit makes a new instance of this class for each test, so each test builds its own
        /// Client.
        /// </summary>
        private readonly Client client = new Client("http", "127.0.0.1", 8010, "test-ak", "test-sk");

        [Fact]
        public void ModelCrudCycle()
        {
            string id = (string)JObject.Parse(client.SaveModel("{\"name\":\"boiler\",\"unit\":\"C\"}"))["id"];
            Assert.Equal("boiler", (string)JObject.Parse(client.FindModelById(id))["name"]);

            // UpdateModelById merges, so name stays and unit becomes K; ReplaceModelById swaps the
            // whole body, so unit is gone afterwards.
            JObject updated = JObject.Parse(client.UpdateModelById(id, "{\"unit\":\"K\"}"));
            Assert.Equal("boiler", (string)updated["name"]);
            Assert.Equal("K", (string)updated["unit"]);
            JObject replaced = JObject.Parse(client.ReplaceModelById(id, "{\"name\":\"pump\"}"));
            Assert.Null(replaced["unit"]);
            // An empty filter lists all models, the replaced one among them.
            Assert.Contains(JArray.Parse(client.FindModelQuery("{}")), model => (string)model["id"] == id && (string)model["name"] == "pump");

            Assert.Equal("pump", (string)JObject.Parse(client.DelModelById(id))["name"]);
            // A deleted model reads back as an empty string, not as null or an exception.
            Assert.Equal("", client.FindModelById(id));
        }

        [Fact]
        public void WarningsAndExtRecordsAreStored()
        {
            string id = (string)JObject.Parse(client.SaveWarn("{\"level\":\"high\"}", true))["id"];
            Assert.Equal("high", (string)JObject.Parse(client.FindWarnById(id, true))["level"]);

            // A fresh table name means the query sees only these two rows; they are sorted because
            // their order is not asserted.
            string table = "t" + Guid.NewGuid().ToString("N");
            client.SaveManyExt(table, "[{\"n\":1},{\"n\":2}]");
            Assert.Equal(new[] { 1, 2 }, JArray.Parse(client.FindExtQuery(table, "{}")).Select(row => (int)row["n"]).OrderBy(n => n));
        }

        [Fact]
        public async Task PublishedPointsAreReadBackParsed()
        {
            string uid = "uid-" + Guid.NewGuid().ToString("N");
            Mqtt mqtt = new Mqtt();
            await mqtt.ConnectServer(uid, "127.0.0.1", 1883, "admin", "public");
            // The point at time 2000 carries only t1, so the latest t2 still comes from the point
            // at time 1000.
            await mqtt.PublishTopic("data/" + uid, "{\"uid\":\"" + uid + "\",\"time\":1000,\"fields\":{\"t1\":1.5,\"t2\":\"on\"}}");
            await mqtt.PublishTopic("data/" + uid, "{\"uid\":\"" + uid + "\",\"time\":2000,\"fields\":{\"t1\":2.5}}");
            mqtt.Close();

            // Two entries for this uid means one latest value each for t1 and t2, once both points
            // have arrived.
            Assert.True(TestSupport.WaitUntil(() => client.GetLatest("{}").Count(data => data.uid == uid) == 2));
            RealTimeData t1 = client.GetLatest("{}").Single(data => data.uid == uid && data.tagId == "t1");
            Assert.Equal(2000, t1.time);
            Assert.Equal(2.5, Convert.ToDouble(t1.value));

            // One series per uid, one row per point and the columns time then tags; the second
            // point has no t2, so its cell is null.
            Series series = client.PostQuery("{}").results[0].series.Single(s => s.name == uid);
            Assert.Equal(new[] { "time", "t1", "t2" }, series.columns);
            Assert.Equal(2, series.values.Length);
            Assert.Equal("on", series.values[0][2]);
            Assert.Null(series.values[1][2]);
        }

        [Fact]
        public void DriverConfigIsTheConfigFile()
        {
            // Five levels up from the build output folder is the repository root; DriverConfig
            // must return this file's bytes unchanged.
            string file = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Platform/driver-config.json");
            Assert.Equal(File.ReadAllBytes(file), client.DriverConfig("test-driver", "service-1"));
        }

        [Fact]
        public void ExpiredTokenIsFetchedAgain()
        {
            // A token past its expiry time, which the platform no longer takes.
            typeof(Client).GetField("expires", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, 0L);
            // The names must match Client's private fields; after a rename GetField returns null
            // and the test fails with NullReferenceException.
            typeof(Client).GetField("Token", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, "expired");
            // Success shows Client treats expires 0 as past and fetches a new token before
            // sending.
            Assert.NotNull(JObject.Parse(client.SaveModel("{\"name\":\"valve\"}"))["id"]);
        }

        [Fact]
        public void HttpsIsNotSentAsPlainHttp()
        {
            // The stand-in speaks plain HTTP only.
            Assert.ThrowsAny<Exception>(() => new Client("https", "127.0.0.1", 8010, "test-ak", "test-sk"));
        }

        [Fact]
        public void ConstructionThrowsWhenNothingAnswers()
        {
            // Nothing listens on port 1.
            Assert.ThrowsAny<Exception>(() => new Client("http", "127.0.0.1", 1, "test-ak", "test-sk"));
        }
    }
}
