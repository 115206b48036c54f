using PlatformNet.Tools.TaskSchedule;

namespace PlatformNet.Schedule
{
    /// <summary>
    /// A scheduled job. Start and Stop receive the app that hosts it.
    /// </summary>
    public interface ITask
    {
        /// <summary>
        /// 启动
        /// </summary>
        void Start(ITaskApp app);
        /// <summary>
        /// 结束
        /// </summary>
        void Stop(ITaskApp app);
    }

    /// <summary>
    /// Hosts a task and provides the Quartz scheduler wrapper the task uses to register its jobs.
    /// </summary>
    public interface ITaskApp
    {
        /// <summary>
        /// 开启任务应用
        /// </summary>
        void Start(ITask task);
        /// <summary>
        /// 获取定义引擎
        /// </summary>
        /// <returns></returns>
        QuartzManager GetQuartz();
    }
}
