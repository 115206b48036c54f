using PlatformNet.Tools.HttpServer;

namespace PlatformNet.Service
{
    /// <summary>
    /// A small web service. Start and Stop receive the app that hosts it.
    /// </summary>
    public interface IService
    {
        /// <summary>
        /// 启动
        /// </summary>
        void Start(IServiceApp app);
        /// <summary>
        /// 结束
        /// </summary>
        void Stop(IServiceApp app);
    }

    /// <summary>
    /// Hosts a service and provides the HttpServer on which the service registers its handlers.
    /// </summary>
    public interface IServiceApp
    {
        /// <summary>
        /// 开启服务应用
        /// </summary>
        void Start(IService service);
        /// <summary>
        /// 获取Http root
        /// </summary>
        HttpServer GetHttpServer();
    }
}
