/*
 * Holds one IPv4 TCP connection to a server, sends UTF-8 strings on it and runs a dedicated thread
 * that hands each chunk it reads, decoded as UTF-8, to OnRecviveMessageHandler. ConnectTcpServer
 * sets isConnecting after connecting and Close clears it. The receive loop runs only while the
 * flag is true. Reconnecting first closes the old socket, which makes the old thread's blocked
 * Receive throw and end.
 */
using PlatformNet.Tools;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace PlatformNet.Conn.TCP
{
    public class TcpClient
    {
        private bool isConnecting;

        private Socket socket;

        private Thread recvThread;

        /// <summary>
        /// Invoked on the receive thread, not on the caller's thread; while it is null, received
        /// data is dropped.
        /// </summary>
        public OnReceivedMessageDelegate OnRecviveMessageHandler;

        public TcpClient()
        {

        }

        /// <summary>
        /// IPv4 only; the address must be a literal IP string, not a host name. A failed connect is
        /// logged, closes the socket and leaves isConnecting false.
        /// </summary>
        public void ConnectTcpServer(string ip, int port)
        {
            // Any earlier socket is released first, so one object keeps one connection at a time.
            Close();
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IPAddress ipAddress = IPAddress.Parse(ip);
                socket.Connect(new IPEndPoint(ipAddress, port));
                isConnecting = true;
                recvThread = new Thread(Receive);
                recvThread.Start();
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
                socket.Close();
            }

        }

        public void Close()
        {
            if (socket != null)
            {
                // Shutdown is called only on a connected socket, because Socket.Shutdown throws on
                // one that is not connected.
                if (isConnecting)
                    socket.Shutdown(SocketShutdown.Both);
                socket.Close();
                isConnecting = false;
            }
        }

        public void Send(string message)
        {
            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(message);
                // Errors are logged and not passed on; this includes the exception from sending
                // before any connection exists.
                socket.Send(buffer);
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
            }
        }

        public void Receive()
        {

            while (isConnecting)
            {
                if (socket == null)
                {
                    return;
                }
                try
                {
                    // Each read takes at most 1024 bytes. TCP keeps no message boundaries, so one
                    // handler call may carry part of one Send or several Sends.
                    byte[] buffer = new byte[1024];
                    int length = socket.Receive(buffer);
                    if (length == 0 && !IsSocketConnected(socket))
                    {
                        Logger.LogInfo("连接已断开");
                        break;
                    }
                    string message = Encoding.UTF8.GetString(buffer, 0, length);

                    if (OnRecviveMessageHandler != null)
                    {
                        OnRecviveMessageHandler.Invoke(message);
                    }

                }
                catch (Exception e)
                {
                    // Any error ends the loop after logging, including the one raised when Close
                    // closes the socket under a blocked Receive.
                    Logger.LogError(e.Message);
                    break;
                }

            }

        }

        private bool IsSocketConnected(Socket client)
        {
            // The original blocking mode is saved so the finally block restores it on every path,
            // the exception path included.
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
