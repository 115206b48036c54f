/*
 * Wraps one MQTTnet client for connecting to a broker, subscribing, unsubscribing and publishing
 * UTF-8 text. ConnectServer must run first: it closes any earlier client, builds a new one and
 * wires its receive, connect and disconnect callbacks. Incoming messages go through Received,
 * which decodes the payload and passes the topic and text to MqttReceivedMessageHandler.
 * Subscribe, unsubscribe and publish first check that a client exists and is connected, and return
 * false or null when it isn't.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Subscribing;
using MQTTnet.Client.Publishing;
using MQTTnet.Client.Receiving;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Protocol;
using PlatformNet.Tools;

namespace PlatformNet.Conn.Mqtt
{
    /// <summary>
    /// Handler signature; Received passes null as sender, while
    /// MqttClient_ApplicationMessageReceived passes on the sender it was given.
    /// </summary>
    public delegate void MqttReceivedMessageDelegate(object sender, MqttReceivedMessage message);

    /// <summary>
    /// Values match MQTT's levels 0, 1 and 2, so a cast to MqttQualityOfServiceLevel keeps the same
    /// level.
    /// </summary>
    public enum QualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2,
    }

    /// <summary>
    /// Wraps a single MQTTnet client. Each ConnectServer call disconnects the previous client and
    /// replaces it.
    /// </summary>
    public class Mqtt
    {
        /// <summary>
        /// mqtt客户端
        /// </summary>
        private IMqttClient mqttClient = null;

        /// <summary>
        /// 收到mqtt broker发来的消息时的处理函数
        /// </summary>
        public MqttReceivedMessageDelegate MqttReceivedMessageHandler;

        /// <summary>
        /// 连接Broker
        /// </summary>
        /// <param name="clientID">客户端Id</param>
        /// <param name="ip">服务Ip</param>
        /// <param name="port">端口</param>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <returns></returns>
        public async Task<MqttClientAuthenticateResult> ConnectServer(string clientID, string ip, int? port, string username, string password)
        {
            // The old client's disconnect runs in the background, and the new client is created
            // without waiting for it to finish.
            Close();
            var factory = new MqttFactory();
            mqttClient = factory.CreateMqttClient();

            // Handlers are attached before ConnectAsync, so events that arrive as soon as the
            // connection opens reach them.
            mqttClient.ApplicationMessageReceivedHandler =  new MqttApplicationMessageReceivedHandlerDelegate(e =>
            {
                Received(e);
            });


            //连接并发布topic and message事件
            mqttClient.ConnectedHandler = new MqttClientConnectedHandlerDelegate(e =>
            {
                Connected(e);
            });

            //断开连接事件
            mqttClient.DisconnectedHandler = new MqttClientDisconnectedHandlerDelegate(e =>
            {
                Disconnected(e);
            });

            Logger.LogInfo($"mqtt: clientID={clientID}, IP={ip}, port={port}, username={username}, password=******");
            // With a clean session the broker keeps no earlier subscriptions, so callers must
            // subscribe again after every ConnectServer. The keep-alive period is 2000 seconds.
            return await mqttClient.ConnectAsync(new MqttClientOptionsBuilder()
            .WithClientId(clientID)
            .WithTcpServer(ip, port)
            .WithCredentials(username, password)
            .WithCleanSession(true)
            .WithKeepAlivePeriod(TimeSpan.FromSeconds(2000))
            .Build());
        }

        /// <summary>
        /// 关闭Mqtt服务器
        /// </summary>
        public void Close()
        {
            if (mqttClient != null)
            {
               // Fire-and-forget: Close returns before the disconnect has finished, and any
               // exception from DisconnectAsync is lost. The client is taken now, so that a
               // ConnectServer right after keeps its new one.
               IMqttClient client = mqttClient;
               _ = Task.Run(async () =>
                {
                    await client.DisconnectAsync();
                });
            }
        }

        /// <summary>
        /// 连接Mqtt服务器
        /// </summary>
        /// <param name="args"></param>
        private void Connected(MqttClientConnectedEventArgs args)
        {
            Logger.LogDebug("连接Mqtt服务");
        }

        /// <summary>
        /// 断开Mqtt服务
        /// </summary>
        /// <param name="args"></param>
        private void Disconnected(MqttClientDisconnectedEventArgs args)
        {
            Logger.LogDebug("Mqtt服务断开");
        }

        /// <summary>
        /// 接收消息处理函数
        /// </summary>
        /// <param name="e"></param>
        private void Received(MqttApplicationMessageReceivedEventArgs e)
        {
            // Messages with a null payload are dropped without reaching the handler.
            if (e != null
                && e.ApplicationMessage != null
                && e.ApplicationMessage.Payload != null)
            {
                string topic = e.ApplicationMessage.Topic;
                // Payload bytes are decoded as UTF-8; for example, bytes 0x68 0x69 become "hi".
                string payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
                Logger.LogDebug("Receive mqtt message:主题：" + topic + ",负载:" + payload);
                // Nothing is invoked when no handler is set, and the sender passed on is null.
                MqttReceivedMessageHandler?.Invoke(null,new MqttReceivedMessage { Topic = topic, Payload = payload });
            }
        }

        /// <summary>
        /// 订阅主题
        /// </summary>
        /// <param name="topicFilter">订阅主题及服务质量级别0：至多发送一次；1：收到确认至少收到一次；2： 保证只收到一次</param>
        /// <returns></returns>
        public bool SubscribeTopic(TopicFilter topicFilter)
        {
            // A null filter returns false before the connection is checked.
            if (topicFilter == null)
                return false;
            if (this.mqttClient == null || !this.mqttClient.IsConnected)
            {
                Logger.LogError("未初始化MQTT客户端或者MQTT连接已断开");
                return false;
            }
            var options = new MqttClientSubscribeOptions
            {
                TopicFilters = new List<MqttTopicFilter>
                { 
                   new MqttTopicFilter
                   {
                      Topic = topicFilter.Topic,
                      // 0：至多发送一次；1：收到确认至少收到一次；2： 保证只收到一次
                      QualityOfServiceLevel = (MqttQualityOfServiceLevel)topicFilter.QualityOfServiceLevel
                   }
                }
            };
            // SubscribeAsync is not awaited, so true means only that the request was started, not
            // that the broker accepted it. Its errors don't reach this method.
            this.mqttClient.SubscribeAsync(options);
            Logger.LogDebug("已订阅主题： " + topicFilter.Topic);
            return true;
        }

        /// <summary>
        /// 订阅多个主题
        /// </summary>
        /// <param name="topicFilters"></param>
        /// <returns></returns>
        public bool SubscribeTopics(List<TopicFilter> topicFilters)
        {
            if (topicFilters == null)
                return false;
            if (this.mqttClient == null || !this.mqttClient.IsConnected)
            {
                Logger.LogError("未初始化MQTT客户端或者MQTT连接已断开");
                return false;
            }
            var options = new MqttClientSubscribeOptions
            {
                TopicFilters = new List<MqttTopicFilter>()
            };
            // Adds one MqttTopicFilter per entry, each with its own level; an empty list still
            // passes the checks and reaches SubscribeAsync.
            for (int i = 0; i < topicFilters.Count; i++)
                options.TopicFilters.Add(new MqttTopicFilter
                {
                    Topic = topicFilters[i].Topic,
                    QualityOfServiceLevel = (MqttQualityOfServiceLevel)topicFilters[i].QualityOfServiceLevel
                });
            this.mqttClient.SubscribeAsync(options);

            Logger.LogDebug("已订阅主题");
            return true;
        }

        /// <summary>
        /// 取消订阅主题
        /// </summary>
        /// <param name="topics">主题</param>
        /// <returns></returns>
        public bool UnSubscribeTopic(params string[] topics)
        {
            if (topics == null)
                return false;
            if (this.mqttClient == null || !this.mqttClient.IsConnected)
            {
                Logger.LogError("未初始化MQTT客户端或者MQTT连接已断开");
                return false;
            }
            // Not awaited either; true reports only that the unsubscribe was started.
            this.mqttClient.UnsubscribeAsync(topics);
            Logger.LogDebug($"已取消订阅主题： {string.Join(",", topics)} ");
            return true;
        }

        /// <summary>
        /// 发布消息
        /// </summary>
        /// <param name="topic">主题</param>
        /// <param name="payload">负载/消息</param>
        /// <param name="level">服务质量级别0：至多发送一次；1：收到确认至少收到一次；2： 保证只收到一次</param>
        /// <returns></returns>
        public async Task<MqttClientPublishResult> PublishTopic(string topic, string payload,  QualityOfServiceLevel level = QualityOfServiceLevel.AtMostOnce)
        {
            // Empty payloads are rejected as well, so this method can't publish a zero-length
            // message.
            if (string.IsNullOrEmpty(topic) || string.IsNullOrEmpty(payload))
            {
                Logger.LogError("主题或者负载不能为空");
                return null;
            }
            if (this.mqttClient == null || !this.mqttClient.IsConnected)
            {
                Logger.LogError("未初始化MQTT客户端或者MQTT连接已断开");
                return null;
            }
            var message = new MqttApplicationMessage()
            {
                Topic = topic,
                Payload = Encoding.UTF8.GetBytes(payload),
                QualityOfServiceLevel= (MqttQualityOfServiceLevel)level
            };
            // Awaited, unlike subscribe, so publish errors propagate to the caller.
            var result =await this.mqttClient.PublishAsync(message);
            Logger.LogInfo($"Publish mqtt message:主题：{topic},负载:{payload}");
            return result;
        }

        /// <summary>
        /// Decodes the same way as Received but passes on the sender it was given; ConnectServer
        /// attaches Received, not this method.
        /// </summary>
        private void MqttClient_ApplicationMessageReceived(object sender, MqttApplicationMessageReceivedEventArgs e)
        {
            if (e != null
                && e.ApplicationMessage != null
                && e.ApplicationMessage.Payload != null)
            {
                string topic = e.ApplicationMessage.Topic;
                string payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
                Logger.LogDebug("Receive mqtt message:主题：" + topic + ",负载:" + payload);
                MqttReceivedMessageHandler?.Invoke(sender, new MqttReceivedMessage { Topic = topic, Payload = payload });
            }
        }
    }

    /// <summary>
    /// Topic and UTF-8-decoded payload of one received message.
    /// </summary>
    public class MqttReceivedMessage
    {
        public string Topic { get; set; }

        public string Payload { get; set; }
    }

    /// <summary>
    /// Topic plus QoS level, cast to MQTTnet's level type when subscribing.
    /// </summary>
    public class TopicFilter
    {
        /// <summary>
        /// 主题
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        ///主题的质量服务级别
        /// </summary>
        public QualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }
}
