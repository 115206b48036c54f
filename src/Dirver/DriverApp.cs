/*
 * Runs a driver against a platform. Construction reads ./etc/config.xml, writing defaults, then
 * connects MQTT (plus RabbitMQ when sendMethod is rabbit) and builds an HTTP Client. Start starts
 * the handlers and opens a WebSocket to host:port/driver/ws. It answers each JSON request by
 * calling the IDriver and replying with the same requestId. A background thread polls for the
 * driver configuration while the WebSocket is up and starts the driver once, unless a start or
 * reload request came first. WritePoints scales and range-checks fields and publishes the point;
 * the Log methods publish JSON records over MQTT.
 */
using MQTTnet.Client.Publishing;
using Newtonsoft.Json;
using PlatformNet.Api;
using PlatformNet.Conn.Mqtt;
using PlatformNet.Conn.Rabbit;
using PlatformNet.Conn.WsProtocol;
using PlatformNet.Data;
using PlatformNet.Tools;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PlatformNet.Dirver
{
    public class DriverApp : IDriverApp
    {
        /// <summary>
        /// Compared case-insensitively with "rabbit" in Init and WritePoints; any other value sends
        /// data over MQTT.
        /// </summary>
        public string sendMethod;
        public Mqtt mqtt;
        /// <summary>
        /// Created only when sendMethod is rabbit, and WritePoints uses it only in that case.
        /// </summary>
        public Rabbit rabbit;
        public WebSocketClient ws;
        public Client client;
        public string driverId;
        /// <summary>
        /// A random 20-character id made per instance. It is passed first to mqtt.ConnectServer and
        /// goes into the WebSocket URL and every DriverConfig call.
        /// </summary>
        public string serviceId;
        public string driverName;
        public string distributed;


        public string host;
        public int port;

        private IDriver driver;
        private IHandler[] handlers;

        private XmlConfigUtil xmlConfig;

        private string configPath;

        /// <summary>
        /// Set by the WebSocket open, close and error handlers on the library's threads, and read
        /// by the ThreadHandler loop.
        /// </summary>
        private bool wsConnected;

        /// <summary>
        /// Set when a start or reload request arrives, so that ThreadHandler does not start the
        /// driver again after its own config fetch.
        /// </summary>
        private bool reloadFlag;

        public DriverApp()
        {
            Init();
        }

        /// <summary>
        /// Runs only when the object is finalized; Stop does not call it. One try covers
        /// everything, so no exception leaves the finalizer. A throw from driver.Stop, including
        /// when Start never set driver, skips stopping the handlers.
        /// </summary>
        ~DriverApp()
        {
            try
            {
                driver.Stop(this);
                
                if (handlers != null && handlers.Length != 0)
                {
                    foreach (IHandler handler in handlers)
                    {
                        handler.Stop();
                    }
                }
                
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
            }

        }


        

        private void Init()
        {
            configPath = "./etc/config.xml";
            xmlConfig = new XmlConfigUtil(configPath);

            // The value comes first and then the element path, as the matching Read calls show;
            // ak, sk and the driver settings get no default.
            xmlConfig.WriteDefault("debug", "log", "level");
            xmlConfig.WriteDefault("traefik", "host");
            xmlConfig.WriteDefault("80", "port");
            xmlConfig.WriteDefault("mqtt", "mqtt", "host");
            xmlConfig.WriteDefault("1883", "mqtt", "port");
            xmlConfig.WriteDefault("admin", "mqtt", "username");
            xmlConfig.WriteDefault("public", "mqtt", "password");
            xmlConfig.WriteDefault("rabbit", "rabbit", "host");
            xmlConfig.WriteDefault("5672", "rabbit", "port");
            xmlConfig.WriteDefault("admin", "rabbit", "username");
            xmlConfig.WriteDefault("public", "rabbit", "password");

            host = xmlConfig.Read("host");
            // If the port is missing or not a number, port keeps its default of 0.
            if (int.TryParse(xmlConfig.Read("port"), out int portTemp))
            {
                port = portTemp;
            }

            string ak = xmlConfig.Read("credentials", "ak");
            string sk = xmlConfig.Read("credentials", "sk");

            driverId = xmlConfig.Read("driver", "id");
            driverName = xmlConfig.Read("driver", "name");
            distributed = xmlConfig.Read("driver", "distributed");
            sendMethod = xmlConfig.Read("driver", "sendMethod");
            Logger.SetLevel(xmlConfig.Read("log", "level"));

            // Throwing here fails the constructor, so no DriverApp exists without a driver id and
            // name.
            if (string.IsNullOrEmpty(driverId) || string.IsNullOrEmpty(driverName))
            {
                throw new Exception("驱动id或name不能为空");
            }

            serviceId = Tool.GetRandomString(20);

            mqtt = new Mqtt();
            // TryParse sets portTemp to 0 when it fails, so an unparsable MQTT or Rabbit port is
            // passed on as 0.
            int.TryParse(xmlConfig.Read("mqtt", "port"), out portTemp);
            mqtt.ConnectServer(serviceId, xmlConfig.Read("mqtt", "host"), portTemp
                , xmlConfig.Read("mqtt", "username"), xmlConfig.Read("mqtt", "password"));
            

            if (sendMethod.ToLower().Equals("rabbit"))
            {
                int.TryParse(xmlConfig.Read("rabbit", "port"), out portTemp);
                rabbit = new Rabbit(xmlConfig.Read("rabbit", "host"), portTemp, xmlConfig.Read("rabbit", "username"), xmlConfig.Read("rabbit", "password"));
            }

            // The HTTP client uses the same host and port as the WebSocket, with the credentials
            // read above.
            client = new Client("http", host, port, ak, sk);

        }

        /// <summary>
        /// driver is set and the handlers are started before the WebSocket is dialed. The config
        /// thread starts only after DialWS returns, so both requests and the first poll can call
        /// driver at once.
        /// </summary>
        public void Start(IDriver div, params IHandler[] hds)
        {
            driver = div;
            handlers = hds;
            if (handlers != null && handlers.Length != 0)
            {
                foreach (IHandler handler in handlers)
                {
                    handler.Start();
                }
            }


            // The error handler captures both variables, and every error shares them. The first
            // five failures wait 10 seconds before reconnecting, the sixth and later wait 60, and
            // nothing here resets the count.
            int timeConnect = 0;
            int timeOut = 10;
            string url = string.Format("ws://{0}:{1}/driver/ws?driverId={2}&driverName={3}&serviceId={4}&distributed={5}",
                host, port, Uri.EscapeDataString(driverId), Uri.EscapeDataString(driverName), serviceId, distributed);
            Console.WriteLine(url);
            ws = new WebSocketClient();
            ws.OnOpenHandler = (sender) =>
            {
                wsConnected = true;
            };
            ws.OnCloseHandler = (sender, args) =>
            {
                wsConnected = false;
            };
            ws.OnErrorHandler = async (sender, msg, ex) =>
            {
                // Task.Run moves the wait and the reconnect off the library's event thread, so the
                // error callback returns at once. WsReConnect then starts a new attempt, and if
                // that attempt fails it raises this handler again.
                await Task.Run(() =>
                {
                    wsConnected = false;
                    timeConnect++;
                    if (timeConnect > 5)
                    {
                        timeOut = 60;
                    }
                    Logger.LogError(string.Format("尝试重新连接WebSocket第{0}次失败,{1}", timeConnect, msg));
                    Thread.Sleep(timeOut * 1000);
                    ws.WsReConnect();
                });
            };
            ws.OnReceiveMessageHandler = (sender, message) =>
            {
                // An empty message gets no reply, and neither does one that fails to parse.
                if (string.IsNullOrEmpty(message))
                {
                    return;
                }
                Logger.LogDebug("Receive message: " + message);
                WsRequest request = null;
                try
                {
                    request = JsonConvert.DeserializeObject<WsRequest>(message);
                }
                catch (Exception e)
                {
                    Logger.LogError(e.Message);
                    return;
                }
                WsResponse response = new WsResponse();
                response.requestId = request.requestId;
                // Result here is this namespace's Result, with code and result. C# finds it before
                // the PlatformNet.Data Result that the using directive imports.
                Result result = new Result();

                switch (request.action)
                {
                    case "start":
                        reloadFlag = true;
                        // The config is fetched again for each start request, not taken from
                        // ThreadHandler. A null config means the query failed, and the driver is
                        // not called.
                        byte[] configTemp = client.DriverConfig(driverId, serviceId);
                        if (configTemp != null)
                        {
                            try
                            {
                                driver.Start(this, configTemp);
                                result.code = 200;
                                result.result = "驱动启动成功";
                            }
                            catch (Exception e)
                            {
                                result.code = 400;
                                result.result = e.Message;
                            }
                        }
                        else
                        {
                            result.code = 400;
                            result.result = "查询配置错误";
                        }

                        break;
                    case "reload":
                        reloadFlag = true;
                        // Same flow as start, but it calls driver.Reload.
                        byte[] configTemp1 = client.DriverConfig(driverId, serviceId);
                        if (configTemp1 != null)
                        {
                            try
                            {
                                driver.Reload(this, configTemp1);
                                result.code = 200;
                                result.result = "驱动重启成功";
                            }
                            catch (Exception e)
                            {
                                result.code = 400;
                                result.result = e.Message;
                            }
                        }
                        else
                        {
                            result.code = 400;
                            result.result = "查询配置错误";
                        }
                        break;
                    case "run":
                        // Newtonsoft gives request.data as a JSON token, so it is serialized back
                        // and read as a Command only to get nodeId. driver.Run receives the whole
                        // data object as UTF-8 JSON. For example, data
                        // {"nodeId":"n1","command":{...}} calls Run(this, "n1", bytes of that
                        // whole object).
                        string commandStr = JsonConvert.SerializeObject(request.data);
                        Command command = JsonConvert.DeserializeObject<Command>(commandStr);
                        if (command != null)
                        {
                            try
                            {
                                byte[] param = Encoding.UTF8.GetBytes(commandStr);
                                driver.Run(this, command.nodeId, param);
                                result.code = 200;
                                result.result = "指令写入成功";
                            }
                            catch (Exception e)
                            {
                                result.code = 400;
                                result.result = "指令写入错误:" + e.Message;
                            }
                        }
                        else
                        {
                            result.code = 400;
                            result.result = "指令转换错误";
                        }
                        break;
                    case "debug":
                        // With no data, the switch breaks without filling result, so the reply
                        // carries code 0 and a null result.
                        if (request.data == null)
                        {
                            break;
                        }
                        try
                        {
                            string json = JsonConvert.SerializeObject(request.data);
                            byte[] data = Encoding.UTF8.GetBytes(json);
                            object ret = driver.Debug(this, data);
                            result.code = 200;
                            result.result = ret;
                        }
                        catch (Exception e)
                        {
                            result.code = 400;
                            result.result = "驱动调试错误:" + e.Message;
                        }
                        break;
                    case "schema":
                        try
                        {
                            string res = driver.Schema(this);
                            result.code = 200;
                            result.result = res;
                        }
                        catch (Exception e)
                        {
                            result.code = 400;
                            result.result = "schema error:" + e.Message;
                        }
                        break;
                    default:
                        result.code = 400;
                        result.result = "未找到执行动作";
                        break;

                }
                response.data = result;
                string responseStr = JsonConvert.SerializeObject(response);
                // SendJson reopens the WebSocket first if it is not open, so sending a reply can
                // trigger a reconnect.
                ws.SendJson(responseStr);
                Logger.LogDebug("Return response: " + responseStr);
            };
            // Called after every handler is assigned, so the first open or message event already
            // finds them; it blocks until the connect attempt ends.
            ws.DialWS(url);

            //启动查询驱动配置线程
            new Thread(new ThreadStart(ThreadHandler)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes only the WebSocket and MQTT. It does not call driver.Stop or the handlers' Stop;
        /// only the finalizer does that.
        /// </summary>
        public void Stop()
        {
            if (ws != null)
            {
                ws.Close();
            }
            if (mqtt != null)
            {
                mqtt.Close();
            }
        }

        public void ThreadHandler()
        {
            if (driver == null)
            {
                return;
            }
            byte[] config = null;
            // The first query happens right away. After each miss (WebSocket down, an exception or
            // a null config) the loop sleeps 10 seconds, and it ends only when a config is found.
            while (true)
            {
                if (wsConnected)
                {
                    try
                    {
                        config = client.DriverConfig(driverId, serviceId);
                        if (config != null)
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {

                        Logger.LogError("查询配置错误:" + e.Message);
                    }
                }
                Thread.Sleep(10000);
            }
            // A start or reload request handled during polling has already started the driver with
            // its own config, so this config is not used.
            if (!reloadFlag)
            {
                try
                {
                    driver.Start(this, config);
                }
                catch (Exception e)
                {
                    Logger.LogError("驱动启动错误:" + e.Message);
                }
            }
        }
        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public async Task<CommResult> WritePoints(Point point)
        {
            // Each identity field and at least one field entry are required; otherwise nothing is
            // sent.
            if (point == null || string.IsNullOrEmpty(point.uid) || string.IsNullOrEmpty(point.nodeId) || string.IsNullOrEmpty(point.modelId)
                || point.fields == null || point.fields.Length == 0)
            {
                return new CommResult(false, "数据有空值");
            }

            Dictionary<string, object> dataDic = new Dictionary<string, object>();
            Field[] fields = point.fields;
            foreach (Field field in fields)
            {
                // A field with a null tag or value is skipped with a warning; the rest of the
                // point still goes out.
                if (field.tag == null || field.value == null)
                {
                    Logger.LogWarn(string.Format("资产 [{0}] 数据点为空", point.uid));
                    continue;
                }
                // tag may arrive as any JSON-shaped object, so it is round-tripped through JSON
                // into a Tag.
                string tagstr = JsonConvert.SerializeObject(field.tag);
                Tag tagTemp = JsonConvert.DeserializeObject<Tag>(tagstr);
                if (tagTemp == null)
                {
                    Logger.LogWarn(string.Format("资产 [{0}] 转换Tag失败", field.tag));
                    continue;
                }
                decimal numberTemp = (decimal)0;
                // Only these six numeric types are scaled and range-checked. Any other value, such
                // as a string, bool or decimal, is stored under the tag id unchanged.
                if (field.value is float)
                {
                    numberTemp = new decimal((float)field.value);
                }
                else if (field.value is double)
                {
                    numberTemp = new decimal((double)field.value);
                }
                else if (field.value is uint)
                {
                    numberTemp = new decimal((uint)field.value);
                }
                else if (field.value is ulong)
                {
                    numberTemp = new decimal((ulong)field.value);
                }
                else if (field.value is int)
                {
                    numberTemp = new decimal((int)field.value);
                }
                else if (field.value is long)
                {
                    numberTemp = new decimal((long)field.value);
                }
                else
                {
                    dataDic[tagTemp.id] = field.value;
                    continue;
                }
                // Scaling comes before the range check, so the range applies to the scaled value.
                var value=ConvertValue(tagTemp, numberTemp);
                object newValue = ConvertRange(tagTemp.range, value);
                // ConvertRange returns double.NaN for a discarded value. Double.Equals, unlike ==,
                // treats NaN as equal to NaN, so the field is dropped. A later field with the same
                // tag id overwrites an earlier one.
                if (!newValue.Equals(double.NaN))
                {
                    dataDic[tagTemp.id] = newValue;
                }
            }
            // If every field was skipped or discarded, nothing is sent and the result reports
            // failure.
            if (dataDic.Count == 0)
            {
                return new CommResult(false, "数据点为空值");
            }
            PointTmp poi = new PointTmp() { uid = point.uid, modelId = point.modelId, nodeId = point.nodeId, time = point.time, fields = dataDic };
            string payload = JsonConvert.SerializeObject(poi);
            Logger.LogDebug("保存数据，" + payload);
            if (sendMethod.ToLower().Equals("rabbit"))
            {
                // Rabbit routes by exchange data and queue data.<uid>; MQTT publishes to topic
                // data/<uid>.
                rabbit.Send(new RabbitMessage() { Exchange = "data", QueueName = "data." + point.uid, MessageBody = payload });
            }
            else
            {
                // MQTT publishes at QoS 0 with no delivery guarantee; the Rabbit path above
                // reports success without checking its send.
                // A null result means MQTT is not connected.
                MqttClientPublishResult result = await mqtt.PublishTopic("data/" + point.uid, payload, QualityOfServiceLevel.AtMostOnce);
                if (result == null || result.ReasonCode != 0)
                {
                    // ReasonString is null when the result itself is null.
                    return new CommResult(false, result?.ReasonString);
                }
            }

            return new CommResult(true, "");

        }

        /// <summary>
        /// Checks the scaled value against tagRange and decides what to store; the comparison is
        /// done in decimal and the result is a double. With range 0 to 100 and raw 120: fixed with
        /// fixedValue 50 gives 50, boundary gives 100, discard gives NaN, and any other active
        /// value gives 120. Raw 80 gives 80 in every mode.
        /// </summary>
        private double ConvertRange(Range tagRange, decimal raw)
        {
            double dataTemp = (double)raw;
            if (tagRange == null)
            {
                return dataTemp;
            }
            // A NaN bound or an empty active turns the check off. A bound missing from the JSON
            // deserializes to 0, not NaN.
            if (double.IsNaN(tagRange.minValue) || double.IsNaN(tagRange.maxValue) || string.IsNullOrEmpty(tagRange.active))
            {
                return dataTemp;
            }
            decimal minRangeTemp = new decimal(tagRange.minValue);
            decimal maxRangeTemp = new decimal(tagRange.maxValue);
            
            if (raw >= minRangeTemp && raw <= maxRangeTemp)
            {
                return dataTemp;
            }
            switch (tagRange.active)
            {
                case "fixed":
                    if (double.IsNaN(tagRange.fixedValue))
                    {
                        return dataTemp;
                    }
                    return tagRange.fixedValue;
                case "boundary":
                    if (raw<minRangeTemp)
                    {
                        return tagRange.minValue;
                    }
                    if (raw > maxRangeTemp)
                    {
                        return tagRange.maxValue;
                    }
                    return dataTemp;
                case "discard":
                    return double.NaN;
                default:
                    return dataTemp;
            }
        }

        /// <summary>
        /// 根据修改系数换算值
        /// </summary>
        /// <param name="tagTemp"></param>
        /// <param name="raw"></param>
        /// <returns></returns>
        private decimal ConvertValue(Tag tagTemp, decimal raw)
        {
            // Clamps raw to [minRaw, maxRaw], maps that range linearly onto [minValue, maxValue],
            // rounds to Fixed places and then multiplies by mod; a Fixed or mod of 0 skips that
            // step. For example, mapping raw 0..4095 onto 0..100, raw 2048 becomes 50.0122...,
            // Fixed 2 gives 50.01 and mod 10 gives 500.1. Raw 5000 is clamped to 4095 and gives
            // 100.
            decimal newValue = raw;
            if (tagTemp.tagValue != null)
            {
                decimal minRaw = new decimal(tagTemp.tagValue.minRaw);
                if (newValue < minRaw)
                {
                    newValue = minRaw;
                }
                decimal maxRaw = new decimal(tagTemp.tagValue.maxRaw);
                if (newValue > maxRaw)
                {
                    newValue = maxRaw;
                }
                decimal minValue = new decimal(tagTemp.tagValue.minValue);
                decimal maxValue = new decimal(tagTemp.tagValue.maxValue);
                
                // Equal raw bounds skip the mapping, which avoids a division by zero, and the
                // value is then only clamped. A tagValue whose bounds are all 0 therefore turns
                // every value into 0.
                if (maxRaw != minRaw)
                {
                    newValue = (newValue - minRaw) / (maxRaw - minRaw) * (maxValue - minValue) + minValue;
                }
            }
            if (tagTemp.Fixed != 0)
            {
                // decimal.Round with no mode rounds midpoints to even, so 2.345 at 2 places gives
                // 2.34.
                newValue = decimal.Round(newValue, tagTemp.Fixed);
            }
            if (tagTemp.mod != 0)
            {
                newValue *= new decimal(tagTemp.mod);
            }

            return newValue;
        }

        /// <summary>
        /// async void: callers return before the publish finishes and cannot observe its outcome;
        /// errors are only logged.
        /// </summary>
        private async void Send(string topic, string payload)
        {
            MqttClientPublishResult result = await mqtt.PublishTopic(topic, payload, QualityOfServiceLevel.AtMostOnce);
            // PublishTopic has logged why a null result came.
            if (result != null && result.ReasonCode != 0)
            {
                Logger.LogError(result.ReasonString);
            }
        }

        /// <summary>
        /// Each Log method builds the same record, with local time as yyyy-MM-dd HH:mm:ss. They
        /// differ only in topic: logs/, logs/debug/, logs/error/, logs/info/ or logs/warn/,
        /// followed by uid.
        /// </summary>
        public void Log(string uid, object msg)
        {
            string payload = JsonConvert.SerializeObject(new LogData() { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), uid = uid, message = msg });
            Send("logs/" + uid, payload);
        }

        public void LogDebug(string uid, object msg)
        {
            string payload = JsonConvert.SerializeObject(new LogData() { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), uid = uid, message = msg });
            Send("logs/debug/" + uid, payload);
        }

        public void LogError(string uid, object msg)
        {
            string payload = JsonConvert.SerializeObject(new LogData() { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), uid = uid, message = msg });
            Send("logs/error/" + uid, payload);
        }

        public void LogInfo(string uid, object msg)
        {
            string payload = JsonConvert.SerializeObject(new LogData() { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), uid = uid, message = msg });
            Send("logs/info/" + uid, payload);
        }

        public void LogWarn(string uid, object msg)
        {
            string payload = JsonConvert.SerializeObject(new LogData() { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), uid = uid, message = msg });
            Send("logs/warn/" + uid, payload);
        }

        private class LogData
        {
            public string time;
            public string uid;
            public object message;
        }
    }

    /// <summary>
    /// id becomes the key in the published fields. Fixed is the number of decimal places and mod a
    /// multiplier, and each is skipped when 0.
    /// </summary>
    public class Tag
    {
        public string id;
        public string name;
        public TagValue tagValue;
        [System.Runtime.Serialization.DataMember(Name = "fixed")]
        public int Fixed;
        public double mod;
        public Range range;
    }

    public class TagValue
    {
        public double minValue;
        public double maxValue;
        public double minRaw;
        public double maxRaw;
    }

    /// <summary>
    /// active selects what ConvertRange does with an out-of-range value: fixed, boundary or
    /// discard.
    /// </summary>
    public class Range
    {
        public double minValue;
        public double maxValue;
        public string active;
        public double fixedValue;
    }

    public class Point
    {
        public string uid;
        public string modelId;
        public string nodeId;

        /// <summary>
        /// Each entry pairs a tag object with a raw value; WritePoints turns them into
        /// PointTmp.fields keyed by tag id.
        /// </summary>
        public Field[] fields;

        /// <summary>
        /// Passed through to the payload unchanged.
        /// </summary>
        public long time;
    }

    public class Field {
        public object tag;
        public object value;
    }

    public class PointTmp
    {
        public string uid;
        public string modelId;
        public string nodeId;

        public long time;

        public Dictionary<string, object> fields;
    }

    /// <summary>
    /// data stays untyped and is re-read for each action, for example as a Command for run.
    /// </summary>
    public class WsRequest
    {
        public string requestId;
        public string action;
        public object data;

    }

    /// <summary>
    /// Carries the request's requestId back with the result.
    /// </summary>
    public class WsResponse
    {
        public string requestId;
        public Result data;
    }

    public class Result
    {
        public int code;
        public object result;
    }

    public class Command
    {
        /// <summary>
        /// Only nodeId is read; command reaches the driver inside the full JSON bytes.
        /// </summary>
        public string nodeId;
        public object command;
    }

    public class ResultMsg
    {
        public string message;
    }
}
