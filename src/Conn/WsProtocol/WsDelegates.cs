/*
 * Declares callback signatures for open, close, error and received-text events; each passes the
 * sender first.
 */
using System;

namespace PlatformNet.Conn.WsProtocol
{
    public delegate void OnCloseDelegate(object sender, ClosedEventArgs args);

    public delegate void OnErrorDelegate(object sender, string message, Exception exception);

    public delegate void OnOpenDelegate(object sender);

    public delegate void OnReceiveMessageDelegate(object sender, string message);
}
