using PlatformNet.Conn.TCP;
using System;
using System.Collections.Concurrent;
using Xunit;

namespace PlatformNet.Tests
{
    public class TcpTests
    {
        [Fact]
        public void ServerAndClientExchangeMessages()
        {
            TcpServer server = new TcpServer();
            server.Start("127.0.0.1", 18081);
            TcpClient client = new TcpClient();
            BlockingCollection<string> received = new BlockingCollection<string>();
            client.OnRecviveMessageHandler = message => received.Add(message);
            client.ConnectTcpServer("127.0.0.1", 18081);

            // The server lists the connection once its accept thread has taken it.
            Assert.True(TestSupport.WaitUntil(() =>
            {
                server.SendMessage("hello");
                return received.TryTake(out string message, 200) && message == "hello";
            }));
            string ping = "ping " + Guid.NewGuid();
            TestSupport.ConsoleText();
            client.Send(ping);
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ConsoleText().Contains(ping)));

            client.Close();
            server.Close();
        }
    }
}
