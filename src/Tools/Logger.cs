using System;

namespace PlatformNet.Tools
{
    /// <summary>
    /// Console logger shared by the whole SDK. Lines below the level set by SetLevel are dropped.
    /// </summary>
    public static class Logger
    {
        private static readonly string[] levels = { "DEBUG", "INFO", "WARN", "ERROR" };

        private static int level;

        /// <summary>
        /// DEBUG, INFO, WARN or ERROR in any case; any other value keeps the current level.
        /// </summary>
        public static void SetLevel(string name)
        {
            int index = Array.IndexOf(levels, (name ?? "").ToUpper());
            if (index >= 0)
            {
                level = index;
            }
        }

        public static void LogDebug(string msg)
        {
            Log(0, msg);
        }

        public static void LogInfo(string msg)
        {
            Log(1, msg);
        }

        public static void LogWarn(string msg)
        {
            Log(2, msg);
        }

        public static void LogError(string msg)
        {
            Log(3, msg);
        }

        private static void Log(int msgLevel, string msg)
        {
            if (msgLevel >= level)
            {
                Console.WriteLine("{0} [{1}] {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), levels[msgLevel], msg);
            }
        }
    }
}
