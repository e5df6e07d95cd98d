using System;
using Redemption;

namespace Utility
{
    /// <summary>
    /// Outlook's side through Redemption: the chosen profile and store, and the folders of the synced calendars.
    /// </summary>
    public static class RDOUtil
    {
        private static RDOSession _session;
        private static RDOStore _store;

        /// <summary>
        /// Logs on to the profile and picks the store by name (the default store when none is named).
        /// </summary>
        public static bool loadProfileAndStore(string profile, string store)
        {
            try
            {
                RDOSession session = new RDOSession();
                session.Logon(profile, Type.Missing, false, true);
                RDOStore stStore = null;
                if (string.IsNullOrEmpty(store))
                {
                    stStore = session.Stores.DefaultStore;
                }
                else
                {
                    for (int i = 1; i <= session.Stores.Count; i++)
                    {
                        if (session.Stores[i].Name == store) { stStore = session.Stores[i]; break; }
                    }
                }
                if (stStore == null)
                {
                    Log.Write(LogLevel.Error, "Cannot find store {0} in profile {1}", store, profile);
                    session.Logoff();
                    return false;
                }
                if (_session != null && _session.LoggedOn) { _session.Logoff(); }
                _session = session;
                _store = stStore;
                return true;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Cannot log on to profile {0}: {1}", profile, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// The name of the profile's default store, or null.
        /// </summary>
        public static string getDefaultStoreName(string sProfile)
        {
            try
            {
                RDOSession session = new RDOSession();
                session.Logon(sProfile, Type.Missing, false, true);
                string sName = session.Stores.DefaultStore.Name;
                session.Logoff();
                return sName;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Cannot get default store of profile {0}: {1}", sProfile, e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Gives the calendar an Outlook folder and a status, unless it has a status with a live folder. In default
        /// mode the personal calendar "1" is the store's default calendar folder.
        /// </summary>
        public static void importM2KCalendar(M2KCalendar calendar, bool bDefaultMode)
        {
            CalendarStatus status = CalendarSyncStatus.getCalendarStatus(calendar.sID, calendar.Type);
            if (status != null)
            {
                if (isM2KCalendarExist(status.sRDOEntryID)) { return; }
                CalendarSyncStatus.removeCalendar(status, false);
            }

            RDOFolder folder;
            if (bDefaultMode && calendar.Type == M2KCalendarType.Personal && calendar.sID == "1")
            {
                folder = defaultCalendar();
            }
            else
            {
                folder = _store.IPMRootFolder.Folders.Add(calendar.sDisplayName + typeMark(calendar.Type), rdoDefaultFolders.olFolderCalendar);
            }
            Log.Write(LogLevel.Info, "Import calendar {0} ({1}) into folder {2}", calendar.sID, calendar.Type, folder.Name);

            CalendarSyncStatus.addCalendar(new CalendarStatus
            {
                sM2KCalendarID = calendar.sID,
                nType = calendar.Type,
                sRDOEntryID = folder.EntryID,
                sDisplayNameAtOutlook = folder.Name
            });
        }

        public static bool isM2KCalendarExist(string entryID)
        {
            return getM2KCalendarByEntryID(entryID) != null;
        }

        public static RDOFolder getM2KCalendarByEntryID(string entryID)
        {
            if (string.IsNullOrEmpty(entryID) || _session == null) { return null; }
            try
            {
                return _session.GetFolderFromID(entryID);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the calendar's folder; the store's default calendar folder is never deleted.
        /// </summary>
        public static void removeM2KCalendar(string entryID)
        {
            RDOFolder folder = getM2KCalendarByEntryID(entryID);
            if (folder == null || folder.EntryID == defaultCalendar().EntryID) { return; }
            folder.Delete();
        }

        /// <summary>
        /// Removes every imported calendar: its folder (or, in the default calendar, its events) and its status.
        /// </summary>
        public static void removeAllM2KCalendar()
        {
            foreach (CalendarStatus status in CalendarSyncStatus.getCalendarStatusList().ToArray())
            {
                CalendarSyncStatus.removeCalendar(status, true);
            }
        }

        /// <summary>
        /// The calendar's server name from its folder's name: drops the mark that import adds for the type.
        /// </summary>
        public static string getOriginName(string outlookName, M2KCalendarType type)
        {
            string sMark = typeMark(type);
            if (outlookName != null && sMark.Length > 0 && outlookName.EndsWith(sMark))
            {
                return outlookName.Substring(0, outlookName.Length - sMark.Length);
            }
            return outlookName;
        }

        /// <summary>
        /// The file of the current store, or null when it is not a PST.
        /// </summary>
        public static string GetPstPath()
        {
            if (_store == null) { return null; }
            if (_store.StoreKind != TxStoreKind.skPstAnsi && _store.StoreKind != TxStoreKind.skPstUnicode) { return null; }
            return (_store as RDOPstStore)?.PstPath;
        }

        /// <summary>
        /// The Outlook item of that entry ID in the current session, or null.
        /// </summary>
        public static RDOMail getItemByEntryID(string entryID)
        {
            if (string.IsNullOrEmpty(entryID) || _session == null) { return null; }
            try
            {
                return _session.GetMessageFromID(entryID);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void removeItem(string entryID)
        {
            getItemByEntryID(entryID)?.Delete();
        }

        /// <summary>
        /// The contacts folder of that name under the store's default contacts folder, created when missing.
        /// </summary>
        public static RDOFolder getContactsFolder(string sName)
        {
            RDOFolder contacts = _store.GetDefaultFolder(rdoDefaultFolders.olFolderContacts);
            foreach (RDOFolder folder in contacts.Folders)
            {
                if (folder.Name == sName)
                {
                    return folder;
                }
            }
            return contacts.Folders.Add(sName, rdoDefaultFolders.olFolderContacts);
        }

        private static RDOFolder defaultCalendar()
        {
            return _store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
        }

        private static string typeMark(M2KCalendarType type)
        {
            switch (type)
            {
                case M2KCalendarType.Shared: return " (Shared)";
                case M2KCalendarType.Public: return " (Public)";
                default: return "";
            }
        }
    }
}
