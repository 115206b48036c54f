using System;
using System.IO;
using System.Threading;
using Xunit;

// The apps read and write ./etc/config.xml and the console, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlatformNet.Tests
{
    internal static class TestSupport
    {
        private static readonly StringWriter console = new StringWriter();
        private static readonly TextWriter syncConsole = TextWriter.Synchronized(console);

        /// <summary>
        /// Everything written to the console since the first call, where Logger writes.
        /// </summary>
        public static string ConsoleText()
        {
            if (Console.Out != syncConsole)
            {
                Console.SetOut(syncConsole);
            }
            lock (syncConsole)
            {
                return console.ToString();
            }
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
