/*
 * Declares a callback that receives one message as a string.
 */
namespace PlatformNet.Conn.TCP
{
    public delegate void OnReceivedMessageDelegate(string msg);
}
