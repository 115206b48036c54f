/*
 * Starts TaskApp with a CountTask that registers CountJob with Quartz to fire every second, then
 * counts the runs to check that the job runs while the app is started and stops once it is
 * stopped.
 */
using PlatformNet.Schedule;
using PlatformNet.Tools;
using Quartz;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PlatformNet.Tests
{
    public class TaskAppTests
    {
        /// <summary>
        /// Static because Quartz creates CountJob instances from the type itself; it is changed
        /// with Interlocked because jobs run on scheduler threads.
        /// </summary>
        private static int runs;

        public class CountJob : IJob
        {
            public Task Execute(IJobExecutionContext context)
            {
                Interlocked.Increment(ref runs);
                return Task.CompletedTask;
            }
        }

        private class CountTask : ITask
        {
            public bool Stopped;

            public void Start(ITaskApp app)
            {
                // A Quartz cron expression with a leading seconds field, so it fires every second;
                // ? leaves day-of-week unset.
                app.GetQuartz().AddJob<CountJob>("count", "* * * * * ?");
            }

            public void Stop(ITaskApp app)
            {
                Stopped = true;
            }
        }

        [Fact]
        public void RegisteredJobRunsUntilTheAppStops()
        {
            TaskApp app = new TaskApp();
            CountTask task = new CountTask();
            app.Start(task);
            Assert.True(TestSupport.WaitUntil(() => runs >= 2));

            app.Stop();
            Assert.True(task.Stopped);
            int seen = runs;
            // 1.5 s with no new run shows the scheduler itself stopped, not only that the task was
            // told to stop.
            Thread.Sleep(1500);
            Assert.Equal(seen, runs);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CreateUnstarted()
        {
            new TaskApp();
        }

        [Fact]
        public void CollectingAnUnstartedAppLeavesTheProcessRunning()
        {
            CreateUnstarted();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        [Fact]
        public void LogLevelInConfigIsKept()
        {
            TaskApp app = new TaskApp();
            app.Start(new CountTask());
            app.Stop();
            // Starting and stopping must leave the log level in ./etc/config.xml at info.
            Assert.Equal("info", new XmlConfigUtil("./etc/config.xml").Read("log", "level"));
        }
    }
}
