// Stand-in for the MQTTnet 3.x client types that src/ calls (MQTTnet 3.x is not served here).
// Each call is handed on to the real MQTTnet 5 client.
extern alias MQTTnet5;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Publishing;
using MQTTnet.Client.Receiving;
using MQTTnet.Client.Subscribing;
using MQTTnet.Protocol;
using M5 = MQTTnet5::MQTTnet;

namespace MQTTnet
{
    public class MqttFactory
    {
        public IMqttClient CreateMqttClient()
        {
            return new MqttClient(new M5.MqttClientFactory().CreateMqttClient());
        }
    }

    /// <summary>
    /// Carries only topic, payload and QoS; MQTTnet 3's message also has Retain, ContentType, user
    /// properties and more, none of which pass through this stub in either direction.
    /// </summary>
    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class MqttTopicFilter
    {
        public string Topic { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessage ApplicationMessage { get; set; }
    }

    /// <summary>
    /// A handler built from an Action, as the 3.x handler classes are.
    /// </summary>
    public class MqttHandlerDelegate<T>
    {
        private readonly Action<T> handler;

        public MqttHandlerDelegate(Action<T> handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Runs the action synchronously inside the MQTTnet 5 event, whereas MQTTnet 3's handler
        /// delegates also accept a Func returning Task.
        /// </summary>
        public void Handle(T e)
        {
            handler(e);
        }
    }
}

namespace MQTTnet.Client
{
    public interface IMqttClient
    {
        MqttApplicationMessageReceivedHandlerDelegate ApplicationMessageReceivedHandler { get; set; }
        MqttClientConnectedHandlerDelegate ConnectedHandler { get; set; }
        MqttClientDisconnectedHandlerDelegate DisconnectedHandler { get; set; }
        bool IsConnected { get; }
        Task<MqttClientAuthenticateResult> ConnectAsync(MqttClientOptions options);
        Task DisconnectAsync();
        Task SubscribeAsync(MqttClientSubscribeOptions options);
        Task UnsubscribeAsync(params string[] topics);
        Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage message);
    }

    public class MqttClient : IMqttClient
    {
        private readonly M5.IMqttClient client;

        public MqttApplicationMessageReceivedHandlerDelegate ApplicationMessageReceivedHandler { get; set; }
        public MqttClientConnectedHandlerDelegate ConnectedHandler { get; set; }
        public MqttClientDisconnectedHandlerDelegate DisconnectedHandler { get; set; }

        public MqttClient(M5.IMqttClient client)
        {
            this.client = client;
            client.ApplicationMessageReceivedAsync += e =>
            {
                ApplicationMessageReceivedHandler?.Handle(new MqttApplicationMessageReceivedEventArgs
                {
                    ApplicationMessage = new MqttApplicationMessage
                    {
                        Topic = e.ApplicationMessage.Topic,
                        Payload = e.ApplicationMessage.Payload.ToArray(),
                        QualityOfServiceLevel = (MqttQualityOfServiceLevel)e.ApplicationMessage.QualityOfServiceLevel
                    }
                });
                return Task.CompletedTask;
            };
            client.ConnectedAsync += e =>
            {
                ConnectedHandler?.Handle(new MqttClientConnectedEventArgs());
                return Task.CompletedTask;
            };
            client.DisconnectedAsync += e =>
            {
                DisconnectedHandler?.Handle(new MqttClientDisconnectedEventArgs());
                return Task.CompletedTask;
            };
        }

        public bool IsConnected => client.IsConnected;

        public async Task<MqttClientAuthenticateResult> ConnectAsync(MqttClientOptions options)
        {
            await client.ConnectAsync(options.Options, CancellationToken.None);
            // Returns an empty result: unlike MQTTnet 3, no connect result code or reason is
            // reported.
            return new MqttClientAuthenticateResult();
        }

        public Task DisconnectAsync()
        {
            return client.DisconnectAsync(new M5.MqttClientDisconnectOptions(), CancellationToken.None);
        }

        /// <summary>
        /// Returns a plain Task, where MQTTnet 3 returns a subscribe result with a code per topic
        /// filter.
        /// </summary>
        public Task SubscribeAsync(MqttClientSubscribeOptions options)
        {
            var builder = new M5.MqttClientSubscribeOptionsBuilder();
            foreach (MqttTopicFilter filter in options.TopicFilters)
            {
                builder.WithTopicFilter(filter.Topic, (MQTTnet5::MQTTnet.Protocol.MqttQualityOfServiceLevel)filter.QualityOfServiceLevel);
            }
            return client.SubscribeAsync(builder.Build(), CancellationToken.None);
        }

        public Task UnsubscribeAsync(params string[] topics)
        {
            var builder = new M5.MqttClientUnsubscribeOptionsBuilder();
            foreach (string topic in topics)
            {
                builder.WithTopicFilter(topic);
            }
            return client.UnsubscribeAsync(builder.Build(), CancellationToken.None);
        }

        public async Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage message)
        {
            M5.MqttClientPublishResult result = await client.PublishAsync(new M5.MqttApplicationMessageBuilder()
                .WithTopic(message.Topic)
                .WithPayload(message.Payload)
                .WithQualityOfServiceLevel((MQTTnet5::MQTTnet.Protocol.MqttQualityOfServiceLevel)message.QualityOfServiceLevel)
                .Build(), CancellationToken.None);
            return new MqttClientPublishResult { ReasonCode = (int)result.ReasonCode, ReasonString = result.ReasonString };
        }
    }
}

namespace MQTTnet.Client.Connecting
{
    public class MqttClientAuthenticateResult
    {
    }

    /// <summary>
    /// Carries no data, whereas in MQTTnet 3 it holds the authenticate result.
    /// </summary>
    public class MqttClientConnectedEventArgs : EventArgs
    {
    }

    public class MqttClientConnectedHandlerDelegate : MqttHandlerDelegate<MqttClientConnectedEventArgs>
    {
        public MqttClientConnectedHandlerDelegate(Action<MqttClientConnectedEventArgs> handler) : base(handler)
        {
        }
    }
}

namespace MQTTnet.Client.Disconnecting
{
    /// <summary>
    /// Carries no data, whereas in MQTTnet 3 it tells whether the client was connected and holds
    /// the exception behind the disconnect.
    /// </summary>
    public class MqttClientDisconnectedEventArgs : EventArgs
    {
    }

    public class MqttClientDisconnectedHandlerDelegate : MqttHandlerDelegate<MqttClientDisconnectedEventArgs>
    {
        public MqttClientDisconnectedHandlerDelegate(Action<MqttClientDisconnectedEventArgs> handler) : base(handler)
        {
        }
    }
}

namespace MQTTnet.Client.Receiving
{
    public class MqttApplicationMessageReceivedHandlerDelegate : MqttHandlerDelegate<MqttApplicationMessageReceivedEventArgs>
    {
        public MqttApplicationMessageReceivedHandlerDelegate(Action<MqttApplicationMessageReceivedEventArgs> handler) : base(handler)
        {
        }
    }
}

namespace MQTTnet.Client.Options
{
    public class MqttClientOptions
    {
        internal M5.MqttClientOptions Options;
    }

    public class MqttClientOptionsBuilder
    {
        private readonly M5.MqttClientOptionsBuilder builder = new M5.MqttClientOptionsBuilder();

        public MqttClientOptionsBuilder WithClientId(string clientId)
        {
            builder.WithClientId(clientId);
            return this;
        }

        public MqttClientOptionsBuilder WithTcpServer(string host, int? port)
        {
            builder.WithTcpServer(host, port);
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string username, string password)
        {
            builder.WithCredentials(username, password);
            return this;
        }

        public MqttClientOptionsBuilder WithCleanSession(bool value)
        {
            builder.WithCleanSession(value);
            return this;
        }

        public MqttClientOptionsBuilder WithKeepAlivePeriod(TimeSpan value)
        {
            builder.WithKeepAlivePeriod(value);
            return this;
        }

        public MqttClientOptions Build()
        {
            return new MqttClientOptions { Options = builder.Build() };
        }
    }
}

namespace MQTTnet.Client.Subscribing
{
    public class MqttClientSubscribeOptions
    {
        public List<MqttTopicFilter> TopicFilters { get; set; }
    }
}

namespace MQTTnet.Client.Publishing
{
    /// <summary>
    /// ReasonCode is an int cast from the MQTTnet 5 code, where MQTTnet 3 uses the
    /// MqttClientPublishReasonCode enum.
    /// </summary>
    public class MqttClientPublishResult
    {
        /// <summary>
        /// 0 on success.
        /// </summary>
        public int ReasonCode { get; set; }
        public string ReasonString { get; set; }
    }
}

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }
}
