/*
 * Listens on an IPv4 address and port and accepts clients on a background thread. Each accepted
 * socket gets its own background thread, which reads UTF-8 text and only logs it. ConnectedSockets
 * is the shared state. The accept loop adds each socket, and a client's receive thread removes and
 * closes it when its loop ends. Close and SendMessage work on the list, and every access holds a
 * lock on it. Start must run before Close or SendMessage, because Start creates the lists.
 */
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
                // Up to 20 pending connections may queue before Accept takes them.
                socket.Listen(20);
                ConnectedSockets = new List<Socket>();
                RecvThread = new List<Thread>();
                // Background accept loop. Each client gets its own background receive thread, and
                // a client leaves the list when its receive loop ends.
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
            // Closing the listener first makes the blocked Accept throw, which ends ListenConnect
            // before any more clients are added.
            socket.Close();
            // Receive threads that end because their socket is closed here must wait for this lock
            // before removing it. The list therefore cannot change during the foreach.
            lock (ConnectedSockets)
            {
                foreach (var item in ConnectedSockets)
                {
                    item.Shutdown(SocketShutdown.Both);
                    item.Close();
                }
            }
        }

        private void ListenConnect()
        {
            while (true)
            {
                Socket socketConn;
                try
                {
                    socketConn = socket.Accept();
                }
                catch (Exception)
                {
                    // Close has closed the listening socket.
                    break;
                }
                Logger.LogDebug("客户端连接成功");

                // socketConn is declared inside the loop body, so each lambda captures its own
                // socket rather than the latest one accepted.
                Thread resvThread = new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            byte[] buffer = new byte[1024];
                            int length = socketConn.Receive(buffer);
                            string msg = Encoding.UTF8.GetString(buffer, 0, length);
                            // Only a zero-length read decodes to an empty string; only then is the
                            // socket probed to decide whether the loop ends.
                            if (string.IsNullOrEmpty(msg) && !IsSocketConnected(socketConn))
                            {
                                break;
                            }
                            // Received text is only logged; the server passes it to no handler.
                            Logger.LogInfo("接收到信息：" + msg);

                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e.Message);
                            break;
                        }

                    }
                    // Removal takes the same lock as SendMessage and Close, so it cannot
                    // interleave with their iteration over the list.
                    lock (ConnectedSockets)
                    {
                        ConnectedSockets.Remove(socketConn);
                    }
                    socketConn.Close();
                })
                { IsBackground = true };
                // Added before the receive thread starts, so that thread's removal comes after.
                lock (ConnectedSockets)
                {
                    ConnectedSockets.Add(socketConn);
                }
                resvThread.Start();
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
            // The message is encoded once, and the same bytes go to every client.
            byte[] buffer = Encoding.UTF8.GetBytes(message);
            // Sends to every connected socket; an exception from one socket stops the loop and
            // reaches the caller.
            lock (ConnectedSockets)
            {
                foreach (Socket socket in ConnectedSockets)
                {
                    socket.Send(buffer);
                }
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
