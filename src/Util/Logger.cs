/*
 * Formats each message with the time, thread id and level, passes it to an attached debugger, and
 * appends it to a daily file in a Log folder beside the application. The file is named like
 * App.exe_yyyy-MM-dd.log. Every failure is swallowed, so logging never throws to its caller.
 */
using System.Diagnostics;
using System;
using System.IO;
using System.Threading;

namespace NSEC.Core.Util
{
    public static class Logger
    {
        private static readonly object sync = new object();
        public static void Log(LOG_LEVEL level, string mark, string log)
        {
            // Joins mark and text with '!', as in "ConnectEx!message".
            string log1 = mark + "!" + log;
            Log(level, log1);
        }
        public static void Log(LOG_LEVEL level, string log)
        {
            try
            {
                // B.Debugger output 日志
                string log1 = $"[{Convert.ToDateTime(DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss")}][TID:{Thread.CurrentThread.ManagedThreadId}][LEV:{level}]{log}";
                Debugger.Log(0, null, log1);

                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);
                string exename = Path.GetFileName(path);
                string dir = Path.GetDirectoryName(path) + @"\Log";

                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The lock serializes file appends from concurrent threads; the debugger output
                // above runs outside it.
                lock (sync)
                using (StreamWriter sw = new StreamWriter(string.Format(@"{0}\{1}_{2}.log", dir, exename,
                DateTime.Now.ToString("yyyy-MM-dd")), true))
                {
                    sw.WriteLine(log1);
                }
            }
            catch
            {
            }
        }
    }
}
