// Stand-in for BrarozaCommon.Util (the maker's helper library): a time-stamped log file beside the program.
using System;
using System.IO;

namespace BrarozaCommon
{
    public static class Util
    {
        static readonly object logLock = new object();
        static readonly string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrarozaCommon.log");

        public static void Log(string text)
        {
            lock (logLock)
            {
                try
                {
                    File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
