/*
 * Small static helpers: a shared User-Agent string, a file delete that logs and returns false
 * instead of throwing, an existence check, and DateTime to Unix-seconds conversion.
 */
using System;
using System.IO;

namespace Utility
{
    public static class Util
    {
        /// <summary>
        /// Sent as the User-Agent of every request to the M2K server.
        /// </summary>
        public static string userAgent = "OutlookSync";

        public static bool deleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // A missing file also counts as success, since there is nothing left to delete.
                return true;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Delete file {0} failed, exception: {1}", path, e.ToString());
                return false;
            }
        }

        public static bool CheckFileExist(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public static long datetime2Timestamp(DateTime dt)
        {
            // The offset follows dt.Kind: Utc values convert as UTC, while Local and Unspecified
            // are taken as local time.
            return new DateTimeOffset(dt).ToUnixTimeSeconds();
        }
    }
}
