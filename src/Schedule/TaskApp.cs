using PlatformNet.Tools;
using PlatformNet.Tools.TaskSchedule;
using System;

namespace PlatformNet.Schedule
{
    public class TaskApp : ITaskApp
    {
        private QuartzManager quartz;
        private ITask task;

        public TaskApp()
        {
            Init();
            quartz = new QuartzManager();
            
        }

        /// <summary>
        /// The finalizer also calls Stop, so Stop runs when the object is collected even if it was
        /// never called explicitly.
        /// </summary>
        ~TaskApp()
        {
            Stop();
        }

        public void Stop()
        {
            // The scheduler is shut down before the task's Stop runs; a task that was never
            // started is not stopped. After Stop the finalizer does not run it again.
            GC.SuppressFinalize(this);
            GetQuartz().Uninit();
            task?.Stop(this);
        }

        public void Start(ITask task)
        {
            this.task = task;
            task.Start(this);
        }

        public QuartzManager GetQuartz()
        {
            return quartz;
        }

        private void Init()
        {
            XmlConfigUtil xmlConfig = new XmlConfigUtil("./etc/config.xml");
            // The default is written only when the key is absent, so an existing log level in the
            // config file wins.
            xmlConfig.WriteDefault("DEBUG", "log", "level");
            Logger.SetLevel(xmlConfig.Read("log", "level"));

        }
    }
}
