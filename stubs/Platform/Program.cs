// Stand-in for the IoT platform that PlatformNet joins: the real one, a server that commands
// drivers, cannot be had here. On http://127.0.0.1:8010 (HTTP and WebSocket on one port, as the SDK
// expects) it answers just what the SDK sends: tokens, a document store in memory for the CRUD
// calls, the driver config, the driver WebSocket and the requests sent through it, and the data
// points and logs that drivers publish on MQTT or RabbitMQ.
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using MQTTnet;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var tokens = new ConcurrentDictionary<string, bool>();
var drivers = new ConcurrentDictionary<string, DriverChannel>();
var store = new Dictionary<string, Dictionary<string, JsonObject>>();
var points = new List<JsonObject>();

// Everything but the token, the driver config and the driver socket needs an issued token.
app.Use(async (context, next) =>
{
    string path = context.Request.Path.Value;
    bool open = path == "/core/auth/token" || path == "/driver/ws"
        || (HttpMethods.IsGet(context.Request.Method) && path.StartsWith("/driver/driver/") && path.EndsWith("/config"));
    if (!open && !tokens.ContainsKey(context.Request.Headers.Authorization.ToString()))
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

app.MapGet("/core/auth/token", (HttpRequest request) =>
{
    if (string.IsNullOrEmpty(request.Query["appkey"]) || string.IsNullOrEmpty(request.Query["appsecret"]))
    {
        return Results.Unauthorized();
    }
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = true;
    // The lifetime, two hours, in nanoseconds.
    return Results.Json(new { token, expires = 7200L * 1000000000 });
});

app.MapGet("/driver/driver/{driverId}/{serviceId}/config", () =>
    Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "driver-config.json")), "application/json"));

app.Map("/driver/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    string driverId = context.Request.Query["driverId"];
    DriverChannel channel = new DriverChannel(await context.WebSockets.AcceptWebSocketAsync());
    drivers[driverId] = channel;
    Console.WriteLine("driver connected: " + context.Request.QueryString);
    await channel.Receive();
    drivers.TryRemove(new KeyValuePair<string, DriverChannel>(driverId, channel));
    Console.WriteLine("driver disconnected: " + driverId);
});

// A request to a connected driver; Client.ChangeCommand posts to .../command, which drivers know as run.
app.MapPost("/driver/driver/{driverId}/{action}", async (string driverId, string action, HttpRequest request) =>
{
    if (!drivers.TryGetValue(driverId, out DriverChannel channel))
    {
        return Results.NotFound();
    }
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    string reply = await channel.Request(action == "command" ? "run" : action, body == "" ? null : JsonNode.Parse(body));
    return reply == null ? Results.StatusCode(504) : Results.Text(reply, "application/json");
});

// The last value of each tag of each uid (the query is not applied).
app.MapMethods("/core/data/latest", new[] { "GET", "POST" }, () =>
{
    var latest = new Dictionary<(string, string), JsonNode>();
    lock (points)
    {
        foreach (JsonObject point in points)
        {
            foreach (var field in point["fields"].AsObject())
            {
                latest[((string)point["uid"], field.Key)] = new JsonObject
                {
                    ["tagId"] = field.Key, ["uid"] = point["uid"]?.DeepClone(), ["time"] = point["time"]?.DeepClone(), ["value"] = field.Value?.DeepClone()
                };
            }
        }
    }
    return Json(new JsonArray(latest.Values.ToArray()));
});

// Every point received, one series a uid (the query is not applied).
app.MapMethods("/core/data/query", new[] { "GET", "POST" }, () =>
{
    JsonArray series = new JsonArray();
    lock (points)
    {
        foreach (var byUid in points.GroupBy(point => (string)point["uid"]))
        {
            List<string> tags = byUid.SelectMany(point => point["fields"].AsObject().Select(field => field.Key)).Distinct().ToList();
            JsonArray values = new JsonArray();
            foreach (JsonObject point in byUid)
            {
                values.Add(new JsonArray(tags.Select(tag => point["fields"][tag]?.DeepClone()).Prepend(point["time"]?.DeepClone()).ToArray()));
            }
            JsonArray columns = new JsonArray(tags.Select(tag => (JsonNode)tag).Prepend("time").ToArray());
            series.Add(new JsonObject { ["name"] = byUid.Key, ["columns"] = columns, ["values"] = values });
        }
    }
    return Json(new JsonObject { ["results"] = new JsonArray(new JsonObject { ["series"] = series }) });
});

// The document store: a collection is /core/{name}, /core/ext/{table}, /event/event or
// /warning/warning, and a document is {collection}/{id}.
app.Map("/{**path}", async (HttpRequest request, string path) =>
{
    string[] parts = path.Split('/');
    int length = parts.Length > 2 && parts[0] == "core" && parts[1] == "ext" ? 3 : 2;
    if (parts.Length < length || parts.Length > length + 1 || !new[] { "core", "event", "warning" }.Contains(parts[0]))
    {
        return Results.NotFound();
    }
    string id = parts.Length > length ? parts[length] : null;
    string text = await new StreamReader(request.Body).ReadToEndAsync();
    JsonNode body = text == "" ? null : JsonNode.Parse(text);
    lock (store)
    {
        string name = string.Join("/", parts.Take(length));
        if (!store.TryGetValue(name, out Dictionary<string, JsonObject> documents))
        {
            store[name] = documents = new Dictionary<string, JsonObject>();
        }
        if (id == null && request.Method == "GET")
        {
            return Json(new JsonArray(documents.Values.Select(document => document.DeepClone()).ToArray()));
        }
        if (id == null && request.Method == "POST")
        {
            return Json(new JsonObject { ["id"] = Save(documents, body.AsObject()) });
        }
        if (id == "many" && request.Method == "POST")
        {
            return Json(new JsonObject { ["ids"] = new JsonArray(body.AsArray().Select(document => (JsonNode)Save(documents, document.AsObject())).ToArray()) });
        }
        if (id == null || !documents.TryGetValue(id, out JsonObject found))
        {
            return Results.NotFound();
        }
        switch (request.Method)
        {
            case "GET":
                break;
            case "PATCH":
                foreach (var field in body.AsObject())
                {
                    found[field.Key] = field.Value?.DeepClone();
                }
                break;
            case "PUT":
                found = body.DeepClone().AsObject();
                found["id"] = id;
                documents[id] = found;
                break;
            case "DELETE":
                documents.Remove(id);
                break;
            default:
                return Results.StatusCode(405);
        }
        return Json(found);
    }
});

// Points and logs that drivers publish; a broker that is not up yet is tried again.
_ = Task.Run(async () =>
{
    IMqttClient mqtt = new MqttClientFactory().CreateMqttClient();
    mqtt.ApplicationMessageReceivedAsync += e =>
    {
        string payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload.ToArray());
        if (e.ApplicationMessage.Topic.StartsWith("logs/"))
        {
            Console.WriteLine(e.ApplicationMessage.Topic + " " + payload);
        }
        else
        {
            AddPoint(payload);
        }
        return Task.CompletedTask;
    };
    while (true)
    {
        try
        {
            if (!mqtt.IsConnected)
            {
                await mqtt.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).WithClientId("platform-" + Guid.NewGuid()).Build());
                await mqtt.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter("data/#").WithTopicFilter("logs/#").Build());
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("mqtt: " + e.Message);
        }
        await Task.Delay(2000);
    }
});

_ = Task.Run(async () =>
{
    while (true)
    {
        try
        {
            IConnection connection = new ConnectionFactory { HostName = "127.0.0.1", UserName = "admin", Password = "public", AutomaticRecoveryEnabled = true }.CreateConnection();
            IModel channel = connection.CreateModel();
            channel.ExchangeDeclare("data", ExchangeType.Topic);
            string queue = channel.QueueDeclare().QueueName;
            channel.QueueBind(queue, "data", "data.#");
            EventingBasicConsumer consumer = new EventingBasicConsumer(channel);
            consumer.Received += (sender, e) => AddPoint(Encoding.UTF8.GetString(e.Body.ToArray()));
            channel.BasicConsume(queue, true, consumer);
            return;
        }
        catch (Exception e)
        {
            Console.WriteLine("rabbit: " + e.Message);
            await Task.Delay(2000);
        }
    }
});

app.Run("http://127.0.0.1:8010");

void AddPoint(string payload)
{
    try
    {
        JsonObject point = JsonNode.Parse(payload).AsObject();
        lock (points)
        {
            points.Add(point);
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("bad point: " + e.Message);
    }
}

string Save(Dictionary<string, JsonObject> documents, JsonObject document)
{
    document = document.DeepClone().AsObject();
    string id = document["id"]?.ToString() ?? Guid.NewGuid().ToString("N");
    document["id"] = id;
    documents[id] = document;
    return id;
}

IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

/// <summary>
/// One driver's socket: sends it requests and hands each reply to the request with its requestId.
/// </summary>
class DriverChannel
{
    private readonly WebSocket socket;
    private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> waiting = new ConcurrentDictionary<string, TaskCompletionSource<string>>();

    public DriverChannel(WebSocket socket)
    {
        this.socket = socket;
    }

    /// <summary>
    /// The driver's reply, or null when none comes within 10 s.
    /// </summary>
    public async Task<string> Request(string action, JsonNode data)
    {
        string requestId = Guid.NewGuid().ToString("N");
        var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        waiting[requestId] = reply;
        byte[] message = Encoding.UTF8.GetBytes(new JsonObject { ["requestId"] = requestId, ["action"] = action, ["data"] = data }.ToJsonString());
        await sending.WaitAsync();
        try
        {
            await socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            sending.Release();
        }
        Task done = await Task.WhenAny(reply.Task, Task.Delay(10000));
        waiting.TryRemove(requestId, out _);
        return done == reply.Task ? reply.Task.Result : null;
    }

    public async Task Receive()
    {
        byte[] buffer = new byte[65536];
        MemoryStream message = new MemoryStream();
        try
        {
            while (true)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    string requestId = JsonNode.Parse(text)?["requestId"]?.ToString();
                    if (requestId != null && waiting.TryGetValue(requestId, out var reply))
                    {
                        reply.TrySetResult(text);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("driver socket: " + e.Message);
        }
    }
}
