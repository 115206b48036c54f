using System.IO;

namespace PlatformNet.Tools.HttpServer
{
    /// <summary>
    /// Http的get回调函数
    /// </summary>
    public delegate void GetHandlerDelegate(HttpProcessor p);

    /// <summary>
    /// Http的Post回调函数
    /// </summary>
    public delegate void PostHandlerDelegate(HttpProcessor p, StreamReader data);
}
