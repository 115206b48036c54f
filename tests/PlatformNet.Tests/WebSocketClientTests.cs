/*
 * Runs a small WebSocket server on HttpListener that records each text message and a "closed"
 * marker when a connection ends. The test then checks that the client's Close reaches the server
 * and that a JSON send made afterwards still arrives.
 */
using PlatformNet.Conn.WsProtocol;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PlatformNet.Tests
{
    public class WebSocketClientTests
    {
        [Fact]
        public void SendAfterCloseReconnectsAndDelivers()
        {
            // A WebSocket server that collects the text messages of every connection.
            BlockingCollection<string> received = new BlockingCollection<string>();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18082/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    WebSocket socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
                    // Each accepted connection gets its own reader task, so a later connection
                    // from the client is served while the accept loop keeps waiting.
                    _ = Task.Run(async () =>
                    {
                        byte[] buffer = new byte[1024];
                        WebSocketReceiveResult result;
                        // Each receive takes at most 1024 bytes and is stored as its own item; the
                        // loop ends at the first non-text result, such as the client's close
                        // frame.
                        while ((result = await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType == WebSocketMessageType.Text)
                        {
                            received.Add(Encoding.UTF8.GetString(buffer, 0, result.Count));
                        }
                        // The marker shows that Close reached the server before anything is sent
                        // afterwards.
                        received.Add("closed");
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    });
                }
            });

            WebSocketClient client = new WebSocketClient();
            client.DialWS("ws://127.0.0.1:18082/");
            client.Close();
            Assert.True(received.TryTake(out string closed, 5000));
            Assert.Equal("closed", closed);
            // The first connection is already closed, so this message can only arrive over a new
            // connection that the client opens.
            client.SendJson("{\"a\":1}");
            Assert.True(received.TryTake(out string message, 5000));
            Assert.Equal("{\"a\":1}", message);
            client.Close();
            listener.Stop();
        }
    }
}
