using PlatformNet.Tools;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace PlatformNet.Conn.TCP
{
    public class TcpServer
    {
        private Socket socket;
        private List<Socket> ConnectedSockets;
        private List<Thread> RecvThread;

        public TcpServer()
        {

        }

        public void Start(string ip, int port)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IPAddress ipAddress = IPAddress.Parse(ip);
                socket.Bind(new IPEndPoint(ipAddress, port));
                // Up to 20 pending connections can queue before Accept takes them.
                socket.Listen(20);
                ConnectedSockets = new List<Socket>();
                RecvThread = new List<Thread>();
                // Background accept loop. Each client gets its own background receive thread, and
                // accepted sockets are never removed from the list.
                new Thread(ListenConnect)
                {
                    IsBackground = true
                }.Start();
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
            }

        }

        public void Close()
        {
            foreach (var item in ConnectedSockets)
            {
                item.Shutdown(SocketShutdown.Both);
                item.Close();
            }
        }

        private void ListenConnect()
        {
            while (true)
            {
                Socket socketConn = socket.Accept();
                Logger.LogDebug("客户端连接成功");

                Thread resvThread = new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            byte[] buffer = new byte[1024];
                            int length = socketConn.Receive(buffer);
                            string msg = Encoding.UTF8.GetString(buffer, 0, length);
                            // An empty read ends this client's loop only when the probe returns
                            // true.
                            if (string.IsNullOrEmpty(msg) && !IsSocketConnected(socketConn))
                            {
                                break;
                            }
                            Logger.LogInfo("接收到信息：" + msg);

                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e.Message);
                            break;
                        }

                    }
                })
                { IsBackground = true };
                resvThread.Start();
                // Other threads iterate this list in Close and SendMessage while Accept adds to
                // it, without any lock.
                ConnectedSockets.Add(socketConn);
                RecvThread.Add(resvThread);
            }
        }

        private void RecvMessage(Object sender)
        {
            if (sender != null)
            {
                return;
            }

        }

        public void SendMessage(string message)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(message);
            // Sends to every socket accepted so far; an exception from one socket stops the loop
            // and reaches the caller.
            foreach (Socket socket in ConnectedSockets)
            {
                socket.Send(buffer);
            }
        }

        private bool IsSocketConnected(Socket client)
        {
            bool blockingState = client.Blocking;
            try
            {
                byte[] tmp = new byte[1];
                client.Blocking = false;
                client.Send(tmp, 0, SocketFlags.None);
                return false;
            }
            catch (SocketException e)
            {
                // 产生 10035 == WSAEWOULDBLOCK 错误，说明被阻止了，但是还是连接的
                if (e.NativeErrorCode.Equals(10035))
                {
                    return false;
                }
                return true;
            }
            finally
            {
                client.Blocking = blockingState;
            }
        }
    }


}
