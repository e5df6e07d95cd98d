using System;
using System.IO;

namespace Utility
{
    /// <summary>
    /// Log levels, most severe first: a message is written when its level is not above Log.Level.
    /// </summary>
    public enum LogLevel
    {
        Fatal = 0,
        Error = 1,
        Warn = 2,
        Info = 3,
        DEBUG = 4,
        AllInfo = 5
    }

    /// <summary>
    /// Writes one file a day, named by the base path plus ".yyyyMMdd". Safe to call from worker threads.
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();
        private static string _sLogFile;
        /// <summary>
        /// Day files older than this many days are removed by deleteExpiredLog.
        /// </summary>
        private const int nKeepDays = 7;

        public static LogLevel Level = LogLevel.Info;

        public static void setLogFile(string path)
        {
            _sLogFile = path;
        }

        public static string getLogFilePath()
        {
            return _sLogFile;
        }

        public static void Write(LogLevel level, string format, params object[] args)
        {
            if (level > Level || _sLogFile == null)
            {
                return;
            }

            // A plain message may hold braces of its own, so it is formatted only when there are args.
            string sMessage = (args == null || args.Length == 0) ? format : string.Format(format, args);
            DateTime now = DateTime.Now;
            string sLine = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", now, level, sMessage, Environment.NewLine);

            lock (_lock)
            {
                try
                {
                    string sDir = Path.GetDirectoryName(_sLogFile);
                    if (!string.IsNullOrEmpty(sDir) && !Directory.Exists(sDir))
                    {
                        Directory.CreateDirectory(sDir);
                    }
                    File.AppendAllText(_sLogFile + now.ToString(".yyyyMMdd"), sLine);
                }
                catch
                {
                    // A log that cannot be written must not stop the caller.
                }
            }
        }

        /// <summary>
        /// Deletes the day files of the log that are older than nKeepDays.
        /// </summary>
        public static void deleteExpiredLog()
        {
            if (_sLogFile == null)
            {
                return;
            }

            string sDir = Path.GetDirectoryName(_sLogFile);
            string sBase = Path.GetFileName(_sLogFile) + ".";
            if (string.IsNullOrEmpty(sDir) || !Directory.Exists(sDir))
            {
                return;
            }

            DateTime expire = DateTime.Today.AddDays(-nKeepDays);
            foreach (string sFile in Directory.GetFiles(sDir, sBase + "*"))
            {
                string sDate = Path.GetFileName(sFile).Substring(sBase.Length);
                if (DateTime.TryParseExact(sDate, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out DateTime day) && day < expire)
                {
                    lock (_lock)
                    {
                        Util.deleteFile(sFile);
                    }
                }
            }
        }
    }
}
