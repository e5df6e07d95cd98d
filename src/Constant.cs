/*
 * Holds static paths, language choices, sync interval options and the product's name and version.
 * Most data files sit in an OutlookSync folder under the user's roaming AppData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OutlookSync
{
    class Constant
    {
        public static string appPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\OutlookSync";
        public static string mapIDFile = Constant.appPath + "\\mapID"; // 保存了ical_ID與OutlookID的mapping，每次執行前會讀取這個檔
        public static string logFile = Constant.appPath + "\\log";

        /// <summary>
        /// This path is built from the executable's base directory, not from the data folder.
        /// </summary>
        public static string pathAccCleaner = AppDomain.CurrentDomain.BaseDirectory + "\\AccCleaner.exe";

        public static string contactSyncStatusFile = Constant.appPath + "\\contact_sync_status";

        public static string dbFile = Constant.appPath + "\\status_database";

        /// <summary>
        /// Each pair holds a display name and a culture code such as zh-TW.
        /// </summary>
        public static List<Tuple<string, string>> languages = new List<Tuple<string, string>>()
        {
            new Tuple<string, string>("正體中文", "zh-TW"),
            new Tuple<string, string>("简体中文", "zh-CN"),
            new Tuple<string, string>("English", "en-US")
        };

        /// <summary>
        /// Taken from the current culture when the class is first used, for example en-US.
        /// </summary>
        public static string defaultLang = CultureInfo.CurrentCulture.Name;

        public static int[] calendarSyncInterval = { 1, 2, 5, 10, 15, 30, 60, 90 };

        public static int[] contactSyncInterval = { 1, 6, 12, 24 };

        /// <summary>
        /// Logged at startup and joined with ProductName to form Util.userAgent, for example
        /// "Lanverio OutlookSync/3.0.22".
        /// </summary>
        public static string version = "3.0.22";

        public static string ProductName = "Lanverio OutlookSync";
    }
}
