/*
 * Wraps a websocket-sharp WebSocket. DialWS creates it, binds its open, message, error and close
 * events to private methods that log and forward to the public delegate fields, then connects.
 * These events arrive on the library's threads, so the delegates run there. locker serializes
 * connect, reconnect, close and send, so no send runs while another call on this object is opening
 * or closing the socket. DialWS must run first, because the other public methods use ws.
 */
using PlatformNet.Tools;
using System;
using System.Runtime.CompilerServices;
using WebSocketSharp;

namespace PlatformNet.Conn.WsProtocol
{
    /// <summary>
    /// Carries the close code, reason and clean-close flag of a close event to OnCloseHandler.
    /// </summary>
    public class ClosedEventArgs
    {
        public ushort Code;
        public string Reason;
        public bool WasClean;
    }

    public class WebSocketClient
    {
        private WebSocket ws;
        private string url;

        public OnOpenDelegate OnOpenHandler;
        public OnCloseDelegate OnCloseHandler;
        public OnErrorDelegate OnErrorHandler;
        public OnReceiveMessageDelegate OnReceiveMessageHandler;

        private readonly object locker = new object();

        public WebSocketClient()
        {
        }

        public void DialWS(string url)
        {
            this.url = url;
            //拨号，获取连接对象
            ws = new WebSocket(url);
            //事件绑定
            this.ws.OnOpen += OnOpen;
            // The handlers are bound before Connect, so the open or error event raised by the
            // connect attempt reaches them.
            this.ws.OnMessage += OnMessage;
            this.ws.OnError += OnError;
            this.ws.OnClose += OnClose;
            // Connect blocks until the handshake succeeds or fails.
            lock (locker)
            {
                //发起ws连接
                ws.Connect();
            }
        }

        private void OnOpen(object sender, EventArgs args)
        {
            // OnOpenHandler runs only if the socket is still open when the event is handled.
            if (ws.ReadyState == WebSocketState.Open)
            {
                Logger.LogDebug("websocket connected");
                OnOpenHandler?.Invoke(sender);
            }
        }

        private void OnMessage(object sender, MessageEventArgs args)
        {
            if (args != null)
            {
                Logger.LogDebug("websocket receive message = " + args.Data);

                OnReceiveMessageHandler?.Invoke(sender, args.Data);
            }
        }
        private void OnError(object sender, WebSocketSharp.ErrorEventArgs args)
        {
            if (args != null)
            {
                Logger.LogDebug("websocket error = " + args.Message);

                OnErrorHandler?.Invoke(sender, args.Message, args.Exception);
            }
        }
        private void OnClose(object sender, CloseEventArgs args)
        {
            Logger.LogDebug("websocket cloesd");

            // OnCloseHandler runs only when the state is Closed; the log line above is written
            // either way.
            if (ws.ReadyState == WebSocketState.Closed)
            {
                ClosedEventArgs closedEventArgs = new ClosedEventArgs()
                {
                    Code = args.Code,
                    Reason = args.Reason,
                    WasClean = args.WasClean
                };
                OnCloseHandler?.Invoke(sender, closedEventArgs);
            }
        }

        //重新连接
        public void WsReConnect()
        {
            lock (locker)
            {
                // Close blocks, but ConnectAsync returns at once, so the lock covers only the
                // start of the new attempt. Its outcome arrives later through OnOpen or OnError.
                ws.Close();
                ws.ConnectAsync();
            }
        }
        public void Close()
        {
            lock (locker)
            {
                // CloseAsync returns without waiting; the close event reports when it is done.
                ws.CloseAsync();
            }
        }

        //发送信息确保完成发送动作
        public void Send(byte[] bytes)
        {
            // A null array is ignored without logging.
            if (bytes == null)
            {
                return;
            }
            lock (locker)
            {
                if (ws.ReadyState != WebSocketState.Open)
                {
                    // Reconnects and waits for it, so the message goes out on the new connection.
                    ws.Close();
                    ws.Connect();
                }
                try
                {
                    ws.Send(bytes);
                }
                catch (Exception e)
                {
                    // Failures are logged and not rethrown, so the caller gets no error back.
                    Logger.LogError(e.Message);
                }
            }
        }

        //发送信息确保完成发送动作
        public void SendJson(string json)
        {
            // A null or empty string is ignored.
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            lock (locker)
            {
                if (ws.ReadyState != WebSocketState.Open)
                {
                    // Reconnects and waits for it, so the message goes out on the new connection.
                    ws.Close();
                    ws.Connect();
                }
                try
                {
                    ws.Send(json);
                }
                catch (Exception e)
                {
                    Logger.LogError(e.Message);
                }
            }
        }
    }
}
