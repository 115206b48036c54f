// Stand-in for the websocket-sharp client types that src/Conn/WsProtocol/WsClient.cs calls (the
// served build throws PlatformNotSupportedException inside Connect() on .NET). It hands on to
// System.Net.WebSockets.ClientWebSocket, a new one for each connect.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketSharp
{
    public enum WebSocketState
    {
        Connecting,
        Open,
        Closing,
        Closed
    }

    public class MessageEventArgs : EventArgs
    {
        public string Data { get; internal set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public string Message { get; internal set; }
        public Exception Exception { get; internal set; }
    }

    public class CloseEventArgs : EventArgs
    {
        public ushort Code { get; internal set; }
        public string Reason { get; internal set; }
        public bool WasClean { get; internal set; }
    }

    public class WebSocket
    {
        private readonly Uri uri;
        private ClientWebSocket socket;

        public event EventHandler OnOpen;
        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<CloseEventArgs> OnClose;

        public WebSocketState ReadyState { get; private set; }

        public WebSocket(string url)
        {
            uri = new Uri(url);
        }

        /// <summary>
        /// Blocks until the socket is open and OnOpen has run; raises OnError when it cannot open.
        /// </summary>
        public void Connect()
        {
            ClientWebSocket current = new ClientWebSocket();
            socket = current;
            ReadyState = WebSocketState.Connecting;
            try
            {
                current.ConnectAsync(uri, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                ReadyState = WebSocketState.Closed;
                OnError?.Invoke(this, new ErrorEventArgs { Message = e.Message, Exception = e });
                return;
            }
            ReadyState = WebSocketState.Open;
            OnOpen?.Invoke(this, EventArgs.Empty);
            Task.Run(() => ReceiveLoop(current));
        }

        public void ConnectAsync()
        {
            Task.Run(Connect);
        }

        public void Close()
        {
            if (socket == null || ReadyState != WebSocketState.Open)
            {
                return;
            }
            ReadyState = WebSocketState.Closing;
            try
            {
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                socket.Abort();
            }
        }

        public void CloseAsync()
        {
            Task.Run(Close);
        }

        public void Send(string data)
        {
            Send(Encoding.UTF8.GetBytes(data), WebSocketMessageType.Text);
        }

        public void Send(byte[] data)
        {
            Send(data, WebSocketMessageType.Binary);
        }

        private void Send(byte[] data, WebSocketMessageType type)
        {
            socket.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Raises OnMessage for each text message until the socket closes, then OnClose; a socket
        /// that fails without being closed from this side raises OnError first.
        /// </summary>
        private async Task ReceiveLoop(ClientWebSocket current)
        {
            byte[] buffer = new byte[8192];
            MemoryStream message = new MemoryStream();
            CloseEventArgs closed = new CloseEventArgs { Code = 1006, Reason = "" };
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await current.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        closed = new CloseEventArgs { Code = (ushort)(result.CloseStatus ?? WebSocketCloseStatus.Empty), Reason = result.CloseStatusDescription, WasClean = true };
                        if (current.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        {
                            await current.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        }
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // Only text messages raise OnMessage in this stub, and MessageEventArgs
                        // carries only Data; websocket-sharp also raises OnMessage for binary
                        // messages and gives their bytes in RawData.
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            OnMessage?.Invoke(this, new MessageEventArgs { Data = Encoding.UTF8.GetString(message.ToArray()) });
                        }
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception e)
            {
                if (current == socket && ReadyState == WebSocketState.Open)
                {
                    ReadyState = WebSocketState.Closed;
                    OnError?.Invoke(this, new ErrorEventArgs { Message = e.Message, Exception = e });
                }
            }
            current.Dispose();
            if (current == socket)
            {
                ReadyState = WebSocketState.Closed;
            }
            OnClose?.Invoke(this, closed);
        }
    }
}
