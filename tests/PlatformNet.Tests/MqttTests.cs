using PlatformNet.Conn.Mqtt;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PlatformNet.Tests
{
    public class MqttTests
    {
        [Fact]
        public async Task SubscribedMessagesReachTheHandlerUntilUnsubscribed()
        {
            string prefix = "test/" + Guid.NewGuid().ToString("N") + "/";
            Mqtt mqtt = new Mqtt();
            BlockingCollection<MqttReceivedMessage> received = new BlockingCollection<MqttReceivedMessage>();
            mqtt.MqttReceivedMessageHandler = (sender, message) => received.Add(message);
            await mqtt.ConnectServer(prefix, "127.0.0.1", 1883, "admin", "public");

            Assert.True(mqtt.SubscribeTopic(new TopicFilter { Topic = prefix + "one", QualityOfServiceLevel = QualityOfServiceLevel.AtLeastOnce }));
            Assert.True(mqtt.SubscribeTopics(new List<TopicFilter> { new TopicFilter { Topic = prefix + "two" } }));
            Thread.Sleep(500);
            // Reason code 0 means the broker accepted the publish; the non-ASCII payload must come
            // back unchanged.
            Assert.Equal(0, (await mqtt.PublishTopic(prefix + "one", "温度 21")).ReasonCode);
            await mqtt.PublishTopic(prefix + "two", "b");
            Assert.True(received.TryTake(out MqttReceivedMessage first, 5000));
            Assert.Equal(prefix + "one", first.Topic);
            Assert.Equal("温度 21", first.Payload);
            Assert.True(received.TryTake(out MqttReceivedMessage second, 5000));
            Assert.Equal(prefix + "two", second.Topic);

            Assert.True(mqtt.UnSubscribeTopic(prefix + "one"));
            Thread.Sleep(500);
            await mqtt.PublishTopic(prefix + "one", "c");
            // After unsubscribing from one, a publish to that topic delivers nothing within 1 s.
            Assert.False(received.TryTake(out _, 1000));
            // An empty topic gives null instead of throwing.
            Assert.Null(await mqtt.PublishTopic("", "x"));
            mqtt.Close();

            // A connect right after Close keeps its new client.
            await mqtt.ConnectServer(prefix, "127.0.0.1", 1883, "admin", "public");
            await Task.Delay(200);
            // Non-null shows that the publish went through the reconnected client.
            Assert.NotNull(await mqtt.PublishTopic(prefix + "two", "d"));
            mqtt.Close();
        }
    }
}
