/*
 * Writes info and error messages to the console, one line each. Every line is prefixed with the
 * local time to the millisecond and the level in brackets.
 */
using System;

namespace HuarayVMCore
{
    /// <summary>
    /// 日志输出：每条一行，带时间与级别，写到控制台
    /// </summary>
    public static class LogHelper
    {
        /// <summary>信息日志</summary>
        public static void LogInfo(string message)
        {
            Write("INFO", message);
        }

        /// <summary>错误日志</summary>
        public static void LogError(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
