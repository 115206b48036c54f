using PlatformNet.Api;
using PlatformNet.Data;
using PlatformNet.Service;
using System;
using System.Threading.Tasks;

namespace PlatformNet.Dirver
{
    /// <summary>
    /// A driver plugged into the platform. The byte arrays carry configuration or request data, and
    /// every call receives its host app.
    /// </summary>
    public interface IDriver
    {
        /// <summary>
        /// 启动
        /// </summary>
        void Start(IDriverApp app, Byte[] bytes);
        /// <summary>
        /// 重载
        /// </summary>
        void Reload(IDriverApp app, Byte[] bytes);
        /// <summary>
        /// 执行
        /// </summary>
        Object Run(IDriverApp app, String deviceID, Byte[] bytes);
        /// <summary>
        /// debug
        /// </summary>
        Object Debug(IDriverApp app, Byte[] bytes);
        /// <summary>
        /// 结束
        /// </summary>
        void Stop(IDriverApp app);
        /// <summary>
        /// 参数
        /// </summary>
        String Schema(IDriverApp app);
    }

    /// <summary>
    /// 驱动应用接口
    /// </summary>
    public interface IDriverApp
    {
        /// <summary>
        /// 开启驱动应用
        /// </summary>
        void Start(IDriver driver, params IHandler[] handlers);
        /// <summary>
        /// 写点
        /// </summary>
        Task<CommResult> WritePoints(Point point);
        /// <summary>
        /// 日志调试
        /// </summary>
        void LogDebug(String uid, Object msg);
        /// <summary>
        /// 日志调试
        /// </summary>
        void LogInfo(String uid, Object msg);
        /// <summary>
        /// 日志调试
        /// </summary>
        void LogWarn(String uid, Object msg);
        /// <summary>
        /// 日志调试
        /// </summary>
        void LogError(String uid, Object msg);
    }

    /// <summary>
    /// 事件处理器接口
    /// </summary>
    public interface IHandler
    {
        /// <summary>
        /// 开启事件监听
        /// </summary>
        void Start();
        /// <summary>
        /// 结束事件监听
        /// </summary>
        void Stop();
    }
}
