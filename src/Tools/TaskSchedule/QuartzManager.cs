using Quartz;
using Quartz.Impl;
using System;
using System.Collections.Specialized;

namespace PlatformNet.Tools.TaskSchedule
{
    /// <summary>
    /// One Quartz scheduler, started on construction; a task registers its jobs through AddJob.
    /// </summary>
    public class QuartzManager
    {
        private readonly IScheduler scheduler;

        public QuartzManager()
        {
            // A name of its own, so that each app gets its own scheduler from the factory.
            NameValueCollection properties = new NameValueCollection { { "quartz.scheduler.instanceName", Guid.NewGuid().ToString() } };
            scheduler = new StdSchedulerFactory(properties).GetScheduler().GetAwaiter().GetResult();
            scheduler.Start().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Schedules job T under name on a cron trigger.
        /// </summary>
        public void AddJob<T>(string name, string cron) where T : IJob
        {
            IJobDetail job = JobBuilder.Create<T>().WithIdentity(name).Build();
            ITrigger trigger = TriggerBuilder.Create().WithIdentity(name).WithCronSchedule(cron).Build();
            scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
        }

        public void Uninit()
        {
            scheduler.Shutdown().GetAwaiter().GetResult();
        }
    }
}
