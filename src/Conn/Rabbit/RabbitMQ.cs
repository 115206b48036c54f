/*
 * Sends and receives UTF-8 text on RabbitMQ queues, opening a fresh connection and channel for
 * each call and disposing both before returning. CreateConnection logs a failure and returns null;
 * Send then does nothing and Receive returns null. Receive polls the queue until a message arrives
 * or 15 seconds pass, and acknowledges the message only after decoding it.
 */
using System;
using System.Text;
using RabbitMQ.Client;
using System.Threading.Tasks;
using PlatformNet.Tools;

namespace PlatformNet.Conn.Rabbit
{
    public class Rabbit
    {
        private string host;

        private int port;

        private string username;

        private string password;

        public Rabbit(string host, int port, string username, string password)
        {
            this.host = host;
            this.port = port;
            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// Automatic recovery is enabled, although each connection lives for just one Send or
        /// Receive.
        /// </summary>
        private IConnection CreateConnection()
        {
            ConnectionFactory factory = new ConnectionFactory()
            {
                HostName = this.host,
                Port = this.port,
                UserName = this.username,
                Password = this.password,
                AutomaticRecoveryEnabled = true //设置重连
            };
            try
            {
                return factory.CreateConnection();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="msg">定义消息格式</param>
        public void Send(RabbitMessage msg)
        {
            if (msg == null)
                return;
            // A null or empty queue name or body drops the message without logging anything.
            if (string.IsNullOrEmpty(msg.QueueName) || string.IsNullOrEmpty(msg.MessageBody))
                return;

            using (var connection = CreateConnection())
            {
                if (connection == null)
                    return;
                using (var channel = connection.CreateModel())
                {

                    // Declares the queue before publishing so it exists; the flags must match any
                    // existing declaration of the same queue, or the broker refuses it.
                    channel.QueueDeclare(queue: msg.QueueName,
                                         durable: msg.Durable,
                                         exclusive: msg.Exclusive,
                                         autoDelete: msg.AutoDelete,
                                         arguments: null);
                    string message = msg.MessageBody;
                    byte[] body = Encoding.UTF8.GetBytes(message);
                    // A null exchange becomes "", the default exchange, which routes by queue
                    // name; that is why QueueName is passed as the routing key.
                    var exchange = msg.Exchange == null ? "" : msg.Exchange;
                    channel.BasicPublish(exchange: exchange,
                                         routingKey: msg.QueueName,
                                         basicProperties: null,
                                         body: body);
                    Logger.LogInfo("已发送:" + message);
                }
            }
        }

        /// <summary>
        /// 接收消息
        /// </summary>
        /// <returns></returns>
        public async Task<string> Receive(string queueName)
        {
            string message = string.Empty;
            Logger.LogDebug("开始接收到消息");
            using (var connection = CreateConnection())
            {
                // A failed connection returns null, while a timeout or error in the polling loop
                // returns an empty string.
                if (connection == null)
                    return null;
                using (var channel = connection.CreateModel())
                {
                    // 15000 is the polling limit in milliseconds.
                    message = await Receive(channel, queueName, 15000);
                }
            }
            return message;
        }

        private async Task<string> Receive(IModel model, string queueName, int timeout)
        {
            DateTime curTime = DateTime.Now;
            string message = string.Empty;
            await Task.Run(() =>
            {
                try
                {
                    BasicGetResult getResult = null;
                    while (true)
                    {
                        // autoAck is false, so the message stays unacknowledged until BasicAck
                        // below; if decoding throws first, the broker still holds it.
                        getResult = model.BasicGet(queueName, false);
                        if (getResult != null)
                            break;
                        else
                        {
                            // With a 10 ms sleep between polls, the 15000 ms limit allows roughly
                            // 1500 attempts before giving up with an empty string.
                            if ((DateTime.Now - curTime).TotalMilliseconds >= timeout)
                            {
                                Logger.LogWarn("接收超时");
                                return;
                            }
                            else
                                System.Threading.Thread.Sleep(10);
                        }
                    }
                    message = Encoding.UTF8.GetString(getResult.Body.ToArray());
                    Logger.LogDebug("收到消息:" + message);
                    // Acknowledges only this delivery tag, because multiple is false.
                    model.BasicAck(getResult.DeliveryTag, false);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                }
            });
            return message;
        }
    }

    /// <summary>
    /// Send reads Exchange, QueueName, the three declare flags and MessageBody.
    /// </summary>
    public class RabbitMessage
    {
        public string Exchange { get; set; }
        public string QueueName { get; set; }

        public string RouterKey { get; set; }
        public bool Durable { get; set; }
        public bool Exclusive { get; set; }
        public bool AutoDelete { get; set; }
        public string MessageBody { get; set; }
    }
}
