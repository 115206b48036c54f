/*
 * Runs one of three sample apps, picked by the first command-line argument, and blocks until
 * Ctrl+C. The driver sample keeps the device list parsed from its config bytes and writes a start
 * point for the first device. It turns each command into a point for the device whose nodeId
 * matches, and sends every point through the app's WritePoints, waiting on the result. The task
 * sample registers a Quartz job that prints the time. The service sample answers GET with the
 * requested URL and echoes POST bodies.
 */
using Newtonsoft.Json.Linq;
using PlatformNet.Data;
using PlatformNet.Dirver;
using PlatformNet.Schedule;
using PlatformNet.Service;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// Hosts one of the three app kinds, chosen by the first argument (driver, task or service),
    /// until Ctrl+C. Each reads ./etc/config.xml.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// With no argument, or any first argument other than task or service, the driver sample
        /// runs.
        /// </summary>
        public static void Main(string[] args)
        {
            ManualResetEventSlim stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default Ctrl+C termination lets Wait return normally, so the
                // chosen app's Stop call still runs.
                e.Cancel = true;
                stopped.Set();
            };
            switch (args.Length > 0 ? args[0] : "driver")
            {
                case "task":
                    TaskApp taskApp = new TaskApp();
                    taskApp.Start(new ClockTask());
                    stopped.Wait();
                    taskApp.Stop();
                    break;
                case "service":
                    new ServiceApp().Start(new EchoService());
                    stopped.Wait();
                    break;
                default:
                    DriverApp driverApp = new DriverApp();
                    driverApp.Start(new ExampleDriver());
                    stopped.Wait();
                    driverApp.Stop();
                    break;
            }
        }
    }

    /// <summary>
    /// A driver for the devices of its config: {"devices":[{"uid","nodeId","modelId","tags":[…]}]}.
    /// </summary>
    public class ExampleDriver : IDriver
    {
        /// <summary>
        /// The list stays empty until Start, so a Run that arrives before Start finds no device and
        /// First throws.
        /// </summary>
        private JArray devices = new JArray();

        public void Start(IDriverApp app, byte[] bytes)
        {
            string config = Encoding.UTF8.GetString(bytes);
            devices = (JArray)JObject.Parse(config)["devices"];
            app.LogInfo("example-driver", "started with config " + config);
            // Only the first device gets the start reading. An empty device array throws here, and
            // duplicate tag ids make ToDictionary throw.
            JObject device = (JObject)devices[0];
            // One reading of 12 for every tag, converted by the tag's rules.
            Write(app, device, device["tags"].ToDictionary(tag => (string)tag["id"], tag => (object)12.0));
        }

        public void Reload(IDriverApp app, byte[] bytes)
        {
            app.LogInfo("example-driver", "reloaded");
            // Reload is a fresh Start: the device list is replaced and another start point of 12
            // per tag is written.
            Start(app, bytes);
        }

        /// <summary>
        /// The command is an object of tag id and value, written as a point of that node.
        /// </summary>
        public object Run(IDriverApp app, string deviceID, byte[] bytes)
        {
            // The device id is matched against nodeId, not uid; when nothing matches, First throws
            // InvalidOperationException.
            JObject device = (JObject)devices.First(d => (string)d["nodeId"] == deviceID);
            JObject command = (JObject)JObject.Parse(Encoding.UTF8.GetString(bytes))["command"];
            // For {"command":{"t1":5}} this writes one field t1 with value 5 as a long, the type
            // Json.NET gives integers; an object or array value fails the JValue cast.
            Write(app, device, command.Properties().ToDictionary(p => p.Name, p => ((JValue)p.Value).Value));
            return null;
        }

        public object Debug(IDriverApp app, byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        public void Stop(IDriverApp app)
        {
            app.LogInfo("example-driver", "stopped");
        }

        public string Schema(IDriverApp app)
        {
            return "{\"type\":\"object\",\"properties\":{\"devices\":{\"type\":\"array\"}}}";
        }

        /// <summary>
        /// Each field's tag is the device's tag object with that id, or a bare object holding only
        /// the id when the device has none, so unknown command keys still reach the point; time is
        /// Unix milliseconds.
        /// </summary>
        private static void Write(IDriverApp app, JObject device, Dictionary<string, object> values)
        {
            Point point = new Point
            {
                uid = (string)device["uid"],
                nodeId = (string)device["nodeId"],
                modelId = (string)device["modelId"],
                time = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                fields = values.Select(v => new Field { tag = device["tags"].FirstOrDefault(t => (string)t["id"] == v.Key) ?? new JObject { ["id"] = v.Key }, value = v.Value }).ToArray()
            };
            // .Result blocks until WritePoints finishes, and a failure there surfaces as an
            // AggregateException.
            CommResult result = app.WritePoints(point).Result;
            Console.WriteLine("wrote point of {0}: {1} {2}", point.uid, result.Status, result.Message);
        }
    }

    public class ClockTask : ITask
    {
        public void Start(ITaskApp app)
        {
            // A Quartz cron with a seconds field: it fires at seconds 0, 5, …, 55 of every minute.
            app.GetQuartz().AddJob<ClockJob>("clock", "0/5 * * * * ?");
        }

        public void Stop(ITaskApp app)
        {
            Console.WriteLine("clock task stopped");
        }
    }

    public class ClockJob : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            Console.WriteLine("the time is " + DateTime.Now.ToString("HH:mm:ss"));
            return Task.CompletedTask;
        }
    }

    public class EchoService : IService
    {
        public void Start(IServiceApp app)
        {
            app.GetHttpServer().GetHandler = p =>
            {
                p.WriteSuccess("text/plain");
                p.outputStream.Write("you asked for " + p.url);
            };
            app.GetHttpServer().PostHandler = (p, data) =>
            {
                p.WriteSuccess();
                p.outputStream.Write(data.ReadToEnd());
            };
        }

        public void Stop(IServiceApp app)
        {
        }
    }
}
