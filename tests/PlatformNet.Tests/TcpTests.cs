/*
 * Starts a TcpServer on a fixed loopback port and connects the project's TcpClient to check
 * traffic both ways. It then checks that the server drops a client that half-closes, that later
 * sends still reach the remaining client, and that Close stops the listener.
 */
using PlatformNet.Conn.TCP;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using TcpClient = PlatformNet.Conn.TCP.TcpClient;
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
            // Received messages go into a blocking collection so the test thread can wait for them
            // with a timeout.
            client.OnRecviveMessageHandler = message => received.Add(message);
            client.ConnectTcpServer("127.0.0.1", 18081);

            // The server lists the connection once its accept thread has taken it.
            Assert.True(TestSupport.WaitUntil(() =>
            {
                // Sending is repeated on each round because a send made before the server has
                // taken the connection does not reach this client; each try waits up to 200 ms for
                // it.
                server.SendMessage("hello");
                return received.TryTake(out string message, 200) && message == "hello";
            }));
            string ping = "ping " + Guid.NewGuid();
            // This first call redirects Console.Out to the capturing writer, so the server's
            // output about the ping is recorded.
            TestSupport.ConsoleText();
            client.Send(ping);
            // Passes only once the server side has written the ping text, made unique by the Guid,
            // to the console.
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ConsoleText().Contains(ping)));

            client.Close();
            server.Close();
        }

        [Fact]
        public void ServerDropsDepartedClientsAndStopsOnClose()
        {
            TcpServer server = new TcpServer();
            server.Start("127.0.0.1", 18083);
            // The receive timeout stops the Receive below from blocking longer than 5 seconds;
            // past that it throws a SocketException.
            Socket departed = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
            departed.Connect("127.0.0.1", 18083);
            // Closing only the send side tells the server this client is done, while the socket
            // can still see the server's close as a 0-byte receive.
            departed.Shutdown(SocketShutdown.Send);
            // The server closes its side once the client has gone.
            Assert.Equal(0, departed.Receive(new byte[16]));
            departed.Close();

            TcpClient client = new TcpClient();
            BlockingCollection<string> received = new BlockingCollection<string>();
            client.OnRecviveMessageHandler = message => received.Add(message);
            client.ConnectTcpServer("127.0.0.1", 18083);
            Assert.True(TestSupport.WaitUntil(() =>
            {
                server.SendMessage("one");
                return received.TryTake(out string message, 200) && message.EndsWith("one");
            }));
            // No retry is needed here: the client is already registered, and the send must reach
            // it even though the earlier client has gone.
            server.SendMessage("two");
            Assert.True(received.TryTake(out string second, 5000));
            Assert.EndsWith("two", second);

            server.Close();
            // With the listener closed, a fresh connection to the port is refused and Connect
            // throws.
            Assert.Throws<SocketException>(() => new System.Net.Sockets.TcpClient().Connect("127.0.0.1", 18083));
            client.Close();
        }
    }
}
