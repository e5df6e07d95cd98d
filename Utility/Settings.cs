/*
 * Holds the settings in three static objects and moves them to and from two JSON files: the
 * account alone in "account", and conf and syncData wrapped together in "config". Both file paths
 * are combined from _sStorePath on every access, so setStorePath must come first. load replaces
 * all three objects under _lock, falling back to defaults for any file that is missing, unreadable
 * or null. save writes them back under the same lock and logs failures rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Utility
{
    /// <summary>
    /// The program's settings, kept as two JSON files in the store path: the account, and the
    /// configuration together with the sync data.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// The two settings files.
        /// </summary>
        public enum type
        {
            ACCOUNT = 0,
            Configuration = 1
        }

        public class Configuration
        {
            public bool bShowMinimizeAlert = true;
            public LogLevel nLogLevel = LogLevel.Info;
            public bool bRunStartup = true;
            public bool bDelayContactSync = false;
            public int nCalendarSyncIntervalIndex = 2;
            /// <summary>
            /// The length of the interval table means manual contact sync.
            /// </summary>
            public int nContactSyncIntervalIndex = 0;
            public int nRetryCount = 3;
            public bool bDefaultMode = false;
            public long nLastSyncStartTime = 0;
            public bool bEncryptedConnectionMode = false;
            public bool bCompatibilityMode = false;
            public bool? bNotificationMode = null;
            public bool bContactOneWayMode = false;
        }

        public class Account
        {
            public string sProfile;
            public string sStore;
            public string sEmail;
            public string sEmployeeID;
            public string sHost;
            /// <summary>
            /// Written to the file only when bRememberPass is set.
            /// </summary>
            public string sPassword;
            public bool bRememberPass;
            public string sLanguage;
            /// <summary>
            /// Set once the account has been saved after a successful sign-in.
            /// </summary>
            public bool bValidate;

            /// <summary>
            /// Json.NET calls a public method named ShouldSerialize plus a member's name before
            /// writing that member, so sPassword is left out whenever bRememberPass is false and
            /// stays null after the next load.
            /// </summary>
            public bool ShouldSerializesPassword()
            {
                return bRememberPass;
            }

            /// <summary>
            /// Picks the default store of the newly chosen profile into sStore.
            /// </summary>
            public bool updateStore(string path)
            {
                // Logs on to the profile only to read its default store's name; path appears only
                // in the error log. On failure sStore keeps its old value.
                string sStoreName = RDOUtil.getDefaultStoreName(sProfile);
                if (sStoreName == null)
                {
                    Log.Write(LogLevel.Error, "Cannot get the store of profile {0}, data path: {1}", sProfile, path);
                    return false;
                }
                sStore = sStoreName;
                return true;
            }
        }

        public class SyncData
        {
            public List<Tuple<string, M2KCalendarType>> SyncCalendars = new List<Tuple<string, M2KCalendarType>>();
            public List<string> adbList = new List<string>();
            /// <summary>
            /// Makes Json.NET write and read this private field, so the flag survives a round trip
            /// through the config file.
            /// </summary>
            [JsonProperty]
            private bool bSaved;

            /// <summary>
            /// False while the sync setup was never saved.
            /// </summary>
            public bool Validate()
            {
                return bSaved;
            }

            internal void setSaved()
            {
                bSaved = true;
            }
        }

        private class ConfigurationFile
        {
            public Configuration conf;
            public SyncData syncData;
        }

        private static readonly string[] _languages = { "zh-TW", "zh-CN", "en-US" };
        /// <summary>
        /// While empty, both files resolve relative to the working directory, e.g. just "account".
        /// </summary>
        private static string _sStorePath = "";
        private static readonly object _lock = new object();

        /// <summary>
        /// load assigns new objects here, so a reference kept from before load no longer reflects
        /// the settings.
        /// </summary>
        public static Configuration conf = new Configuration();
        public static Account account = new Account();
        public static SyncData syncData = new SyncData();

        private static string accountFile => Path.Combine(_sStorePath, "account");
        private static string configurationFile => Path.Combine(_sStorePath, "config");

        public static void setStorePath(string path)
        {
            _sStorePath = path;
        }

        /// <summary>
        /// The stored language, readable before load(); zh-TW when none of the dictionaries is stored.
        /// </summary>
        public static string lang
        {
            get
            {
                // Reads the file anew on each get, without _lock. A missing file, bad JSON or an
                // unlisted value such as null all give zh-TW.
                string sLanguage = readFile<Account>(accountFile)?.sLanguage;
                return Array.IndexOf(_languages, sLanguage) >= 0 ? sLanguage : _languages[0];
            }
        }

        public static bool AccountFileExist()
        {
            return File.Exists(accountFile);
        }

        public static void load()
        {
            lock (_lock)
            {
                account = readFile<Account>(accountFile) ?? new Account();
                ConfigurationFile file = readFile<ConfigurationFile>(configurationFile);
                // Each part falls back on its own, so a file holding only conf still yields a new
                // SyncData whose Validate is false.
                conf = file?.conf ?? new Configuration();
                syncData = file?.syncData ?? new SyncData();
            }
        }

        /// <summary>
        /// Saves everything; the sync setup counts as saved from now on.
        /// </summary>
        public static void save()
        {
            // The flag is set in memory first, so it stays set even when a write below fails and
            // is only logged.
            syncData.setSaved();
            save(type.ACCOUNT);
            save(type.Configuration);
        }

        public static void save(type t)
        {
            lock (_lock)
            {
                try
                {
                    if (t == type.ACCOUNT)
                    {
                        // Every account save marks it validated, so the written file always
                        // carries true.
                        account.bValidate = true;
                        File.WriteAllText(accountFile, JsonConvert.SerializeObject(account, Formatting.Indented));
                    }
                    else
                    {
                        // Saving the configuration also writes the current syncData, since both
                        // live in one file.
                        ConfigurationFile file = new ConfigurationFile() { conf = conf, syncData = syncData };
                        File.WriteAllText(configurationFile, JsonConvert.SerializeObject(file, Formatting.Indented));
                    }
                }
                catch (Exception e)
                {
                    Log.Write(LogLevel.Error, "Save setting {0} failed, exception: {1}", t, e.ToString());
                }
            }
        }

        private static T readFile<T>(string path) where T : class
        {
            try
            {
                if (File.Exists(path))
                {
                    // A file holding JSON null gives null, which callers replace with defaults, as
                    // for a missing file. Read errors are logged and also give null.
                    return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Read setting {0} failed, exception: {1}", path, e.ToString());
            }
            return null;
        }
    }
}
