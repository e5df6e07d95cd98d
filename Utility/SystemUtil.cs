using System;
using System.Diagnostics;

namespace Utility
{
    public static class SystemUtil
    {
        /// <summary>
        /// True when another process of this program is running.
        /// </summary>
        public static bool checkDup()
        {
            Process current = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id != current.Id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Null when Outlook is installed, else the resource key of the message to show.
        /// </summary>
        public static string checkOffice()
        {
            try
            {
                if (Type.GetTypeFromProgID("Outlook.Application") != null)
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Check Outlook failed, exception: {0}", e.ToString());
            }
            return "msgOutlookNotFound";
        }
    }
}
