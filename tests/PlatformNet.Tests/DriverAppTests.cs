using Newtonsoft.Json.Linq;
using PlatformNet.Conn.Mqtt;
using PlatformNet.Dirver;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using Range = PlatformNet.Dirver.Range;

namespace PlatformNet.Tests
{
    public class DriverAppTests : IDisposable
    {
        private class TestDriver : IDriver
        {
            /// <summary>
            /// Each driver call adds a line here; Take and TryTake block until the app has made the
            /// next call, and they return the calls in order.
            /// </summary>
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
            /// <summary>
            /// The bytes from the latest Start. Tests compare them with the config file that the
            /// platform serves.
            /// </summary>
            public byte[] Config;

            public void Start(IDriverApp app, byte[] bytes)
            {
                Config = bytes;
                Calls.Add("start");
            }

            public void Reload(IDriverApp app, byte[] bytes)
            {
                Calls.Add("reload");
            }

            public object Run(IDriverApp app, string deviceID, byte[] bytes)
            {
                Calls.Add("run " + deviceID);
                return null;
            }

            public object Debug(IDriverApp app, byte[] bytes)
            {
                string text = Encoding.UTF8.GetString(bytes);
                // A payload containing fail throws, so a test can check that a driver exception
                // turns into a 400 answer carrying its message.
                if (text.Contains("fail"))
                {
                    throw new Exception("debug failed");
                }
                return "debug " + text;
            }

            public void Stop(IDriverApp app)
            {
            }

            public string Schema(IDriverApp app)
            {
                return "{\"type\":\"object\"}";
            }
        }

        private class TestHandler : IHandler
        {
            /// <summary>
            /// Set when DriverApp starts its handler; it is checked only after the driver's start
            /// call has been seen.
            /// </summary>
            public bool Started;

            public void Start()
            {
                Started = true;
            }

            public void Stop()
            {
            }
        }

        private readonly TestDriver driver = new TestDriver();
        /// <summary>
        /// Used in point uids, topics and the subscriber's client id, so messages from other tests
        /// never match.
        /// </summary>
        private readonly string uid = "uid-" + Guid.NewGuid().ToString("N");
        private DriverApp app;

        /// <summary>
        /// Starts a DriverApp as a driver program does and waits until the driver has its config.
        /// </summary>
        private DriverApp StartApp(TestHandler handler)
        {
            // The field is set before Start, so Dispose still stops the app if a later assertion
            // fails.
            app = new DriverApp();
            app.Start(driver, handler);
            // Waits up to 15 s; the first call the driver sees must be start.
            Assert.True(driver.Calls.TryTake(out string call, 15000));
            Assert.Equal("start", call);
            return app;
        }

        public void Dispose()
        {
            // Null only when a test failed before making an app; in the rabbit test the app is
            // stopped without ever having been started.
            app?.Stop();
        }

        private JToken Request(string action, string data = null)
        {
            // Posts the action to the platform's endpoint for test-driver, which passes it on to
            // the running app; the answer's data object holds the driver's code and result.
            return JObject.Parse(app.client.Post(app.client.Host() + "/driver/driver/test-driver/" + action, data))["data"];
        }

        private async Task<BlockingCollection<MqttReceivedMessage>> Subscribe(string topic)
        {
            Mqtt mqtt = new Mqtt();
            BlockingCollection<MqttReceivedMessage> received = new BlockingCollection<MqttReceivedMessage>();
            mqtt.MqttReceivedMessageHandler = (sender, message) => received.Add(message);
            await mqtt.ConnectServer("sub-" + uid, "127.0.0.1", 1883, "admin", "public");
            mqtt.SubscribeTopic(new TopicFilter { Topic = topic });
            // Gives the broker time to register the subscription; tests call this before StartApp
            // so no message from the app is missed.
            await Task.Delay(300);
            return received;
        }

        [Fact]
        public void StartConnectsAndHandsTheDriverItsConfig()
        {
            TestHandler handler = new TestHandler();
            StartApp(handler);
            Assert.True(handler.Started);
            string file = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Platform/driver-config.json");
            Assert.Equal(File.ReadAllBytes(file), driver.Config);
        }

        [Fact]
        public void PlatformRequestsReachTheDriver()
        {
            StartApp(new TestHandler());

            JToken schema = Request("schema");
            Assert.Equal(200, (int)schema["code"]);
            Assert.Equal("{\"type\":\"object\"}", (string)schema["result"]);
            Assert.Equal("debug {\"text\":\"hi\"}", (string)Request("debug", "{\"text\":\"hi\"}")["result"]);

            // A command for node-1 reaches the driver as Run with deviceID node-1.
            JToken run = JObject.Parse(app.client.ChangeCommand("test-driver", "{\"nodeId\":\"node-1\",\"command\":{\"valve\":1}}"))["data"];
            Assert.Equal(200, (int)run["code"]);
            Assert.Equal("run node-1", driver.Calls.Take());
            // The start action calls the driver's Start again, so a second start is recorded after
            // the one from StartApp.
            Assert.Equal(200, (int)Request("start")["code"]);
            Assert.Equal("start", driver.Calls.Take());
            Assert.Equal(200, (int)Request("reload")["code"]);
            Assert.Equal("reload", driver.Calls.Take());
        }

        [Fact]
        public void FailingDriverAndUnknownActionAnswer400()
        {
            StartApp(new TestHandler());

            JToken failed = Request("debug", "{\"text\":\"fail\"}");
            Assert.Equal(400, (int)failed["code"]);
            Assert.Contains("debug failed", (string)failed["result"]);
            JToken unknown = Request("dance");
            Assert.Equal(400, (int)unknown["code"]);
            // An action the app does not know answers 400 with this fixed text as its result.
            Assert.Equal("未找到执行动作", (string)unknown["result"]);
        }

        [Fact]
        public async Task WritePointsConvertsAndPublishes()
        {
            BlockingCollection<MqttReceivedMessage> received = await Subscribe("data/" + uid);
            StartApp(new TestHandler());
            // Each rule traced: scaled maps raw 12 in 4..20 onto 0..100, (12-4)/(20-4)*100 = 50;
            // Fixed = 2 rounds 3.14159 to 3.14; mod = 10 turns 2 into 20; out-of-range values
            // become fixedValue -1, are clamped to maxValue 10 (also for the long 15L), or are
            // dropped for discard; the string passes unchanged.
            Point point = new Point
            {
                uid = uid, modelId = "boiler", nodeId = "node-1", time = 1000,
                fields = new[]
                {
                    new Field { tag = new Tag { id = "scaled", tagValue = new TagValue { minRaw = 4, maxRaw = 20, minValue = 0, maxValue = 100 } }, value = 12.0 },
                    new Field { tag = new Tag { id = "rounded", Fixed = 2 }, value = 3.14159 },
                    new Field { tag = new Tag { id = "modded", mod = 10 }, value = 2 },
                    new Field { tag = new Tag { id = "fixed", range = new Range { minValue = 0, maxValue = 10, active = "fixed", fixedValue = -1 } }, value = 11 },
                    new Field { tag = new Tag { id = "boundary", range = new Range { minValue = 0, maxValue = 10, active = "boundary" } }, value = 15L },
                    new Field { tag = new Tag { id = "discarded", range = new Range { minValue = 0, maxValue = 10, active = "discard" } }, value = 11.0 },
                    new Field { tag = new Tag { id = "state" }, value = "on" }
                }
            };
            Assert.True((await app.WritePoints(point)).Status);

            // The payload's fields object holds the converted values, keyed by tag id.
            Assert.True(received.TryTake(out MqttReceivedMessage message, 5000));
            JObject fields = (JObject)JObject.Parse(message.Payload)["fields"];
            Assert.Equal(50.0, (double)fields["scaled"]);
            Assert.Equal(3.14, (double)fields["rounded"]);
            Assert.Equal(20.0, (double)fields["modded"]);
            Assert.Equal(-1.0, (double)fields["fixed"]);
            Assert.Equal(10.0, (double)fields["boundary"]);
            Assert.Null(fields["discarded"]);
            Assert.Equal("on", (string)fields["state"]);
        }

        [Fact]
        public async Task InvalidPointsAreNotPublished()
        {
            BlockingCollection<MqttReceivedMessage> received = await Subscribe("data/" + uid);
            StartApp(new TestHandler());
            Field discarded = new Field { tag = new Tag { id = "t", range = new Range { minValue = 0, maxValue = 10, active = "discard" } }, value = 11 };
            Field valid = new Field { tag = new Tag { id = "t" }, value = 1 };

            // An empty uid fails, and so does a point whose only field is discarded, since it
            // leaves nothing to send.
            Assert.False((await app.WritePoints(new Point { uid = "", modelId = "m", nodeId = "n", fields = new[] { valid } })).Status);
            Assert.False((await app.WritePoints(new Point { uid = uid, modelId = "m", nodeId = "n", fields = new[] { discarded } })).Status);
            // One second without a message shows that neither point was published.
            Assert.False(received.TryTake(out _, 1000));
        }

        [Fact]
        public async Task PointsAndLogsFailQuietlyWhileMqttIsDown()
        {
            StartApp(new TestHandler());
            app.mqtt.Close();
            // Polls until a publish returns null, which is what a failed publish gives, so the
            // test goes on only once the connection is really down.
            Assert.True(TestSupport.WaitUntil(() => app.mqtt.PublishTopic("test/" + uid, "x").Result == null));

            Point point = new Point { uid = uid, modelId = "m", nodeId = "n", fields = new[] { new Field { tag = new Tag { id = "t" }, value = 1 } } };
            // With MQTT down, WritePoints reports Status false instead of throwing.
            Assert.False((await app.WritePoints(point)).Status);
            // There is no assertion here: the test needs only that LogInfo does not throw.
            app.LogInfo(uid, "lost");
        }

        [Fact]
        public async Task PointsGoToRabbitWhenSendMethodIsRabbit()
        {
            // DriverApp has read sendMethod by the end of its constructor, so the file is changed
            // only around the constructor and is restored in finally for the other tests.
            string original = File.ReadAllText("./etc/config.xml");
            try
            {
                XDocument config = XDocument.Parse(original);
                config.Root.Element("driver").Element("sendMethod").Value = "rabbit";
                config.Save("./etc/config.xml");
                // Never started: sending by rabbit works without Start.
                app = new DriverApp();
            }
            finally
            {
                File.WriteAllText("./etc/config.xml", original);
            }
            Point point = new Point { uid = uid, modelId = "m", nodeId = "n", time = 1000, fields = new[] { new Field { tag = new Tag { id = "level" }, value = 7 } } };
            Assert.True((await app.WritePoints(point)).Status);
            // The point goes through RabbitMQ to the platform and shows up among its latest
            // values; the check is polled because that path is asynchronous.
            Assert.True(TestSupport.WaitUntil(() => app.client.GetLatest("{}").Any(data => data.uid == uid && data.tagId == "level" && Convert.ToInt32(data.value) == 7)));
        }

        [Fact]
        public async Task LogsArePublishedByLevel()
        {
            // The + wildcard matches the single level name between logs and the uid.
            BlockingCollection<MqttReceivedMessage> received = await Subscribe("logs/+/" + uid);
            StartApp(new TestHandler());
            app.LogInfo(uid, "hello");
            app.LogError(uid, new { code = 7 });

            Assert.True(received.TryTake(out MqttReceivedMessage first, 5000));
            Assert.True(received.TryTake(out MqttReceivedMessage second, 5000));
            // Arrival order is not asserted; sorting by topic puts logs/error before logs/info.
            MqttReceivedMessage[] messages = new[] { first, second }.OrderBy(m => m.Topic).ToArray();
            Assert.Equal("logs/error/" + uid, messages[0].Topic);
            // An object message is published as a JSON object, not as a string.
            Assert.Equal(7, (int)JObject.Parse(messages[0].Payload)["message"]["code"]);
            Assert.Equal("logs/info/" + uid, messages[1].Topic);
            JObject info = JObject.Parse(messages[1].Payload);
            Assert.Equal(uid, (string)info["uid"]);
            Assert.Equal("hello", (string)info["message"]);
            // time is published as text that parses as a date.
            Assert.True(DateTime.TryParse((string)info["time"], out _));
        }
    }
}
