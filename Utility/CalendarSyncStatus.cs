using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace Utility
{
    /// <summary>
    /// One synced calendar: its server id and type and its Outlook folder (a row of table CalendarStatus).
    /// </summary>
    public class CalendarStatus
    {
        public int nCalendarStatusDbID;
        public string sM2KCalendarID;
        public M2KCalendarType nType;
        public string sRDOEntryID;
        public string sDisplayNameAtOutlook;
        public List<EventStatus> stEventStatusList = new List<EventStatus>();
    }

    /// <summary>
    /// One event of a synced calendar: its iCal UID and its Outlook item (a row of table EventStatus).
    /// </summary>
    public class EventStatus
    {
        public int nEventStatusDbID;
        public int nCalendarStatusDbID;
        public string sICalUID;
        public string sRDOEntryID;
        /// <summary>
        /// The server's nLastModified of the event when it was last written to Outlook.
        /// </summary>
        public long nLastModified;
    }

    /// <summary>
    /// The calendars' statuses, kept in the status database and mirrored in memory.
    /// </summary>
    public static class CalendarSyncStatus
    {
        /// <summary>
        /// The old JSON status file ("mapID") that load reads.
        /// </summary>
        public static string filepath;

        private static List<CalendarStatus> _lstCalendarStatus = new List<CalendarStatus>();
        /// <summary>
        /// False while the list in memory is not the database's: the next use reloads it.
        /// </summary>
        private static bool _bIsValid;

        private static readonly string[] _arrColumns = { "sM2KCalendarID", "nType", "sRDOEntryID", "sDisplayNameAtOutlook" };

        public static void setFilepath(string path)
        {
            filepath = path;
        }

        public static void setIsValid(bool bValid)
        {
            _bIsValid = bValid;
        }

        public static List<CalendarStatus> getCalendarStatusList()
        {
            return list();
        }

        public static void setCalendarStatusList(List<CalendarStatus> lstStatus)
        {
            _lstCalendarStatus = lstStatus;
        }

        /// <summary>
        /// Reads the old JSON file (path, or filepath when null): an array of CalendarStatus with their events.
        /// A missing file gives an empty list.
        /// </summary>
        public static void load(string path)
        {
            string sFile = path ?? filepath;
            List<CalendarStatus> lstStatus = null;
            if (sFile != null && File.Exists(sFile))
            {
                lstStatus = JsonConvert.DeserializeObject<List<CalendarStatus>>(File.ReadAllText(sFile));
            }
            _lstCalendarStatus = lstStatus ?? new List<CalendarStatus>();
            _bIsValid = true;
        }

        /// <summary>
        /// Reads every calendar status and its events from the database.
        /// </summary>
        public static void loadCalendarStatusList()
        {
            List<CalendarStatus> lstStatus = new List<CalendarStatus>();
            using (SqliteCommand cmd = StatusDatabase.command(
                "SELECT nCalendarStatusDbID, sM2KCalendarID, nType, sRDOEntryID, sDisplayNameAtOutlook FROM CalendarStatus ORDER BY nCalendarStatusDbID"))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    lstStatus.Add(new CalendarStatus
                    {
                        nCalendarStatusDbID = reader.GetInt32(0),
                        sM2KCalendarID = reader.IsDBNull(1) ? null : reader.GetString(1),
                        nType = (M2KCalendarType)reader.GetInt32(2),
                        sRDOEntryID = reader.IsDBNull(3) ? null : reader.GetString(3),
                        sDisplayNameAtOutlook = reader.IsDBNull(4) ? null : reader.GetString(4)
                    });
                }
            }
            using (SqliteCommand cmd = StatusDatabase.command(
                "SELECT nEventStatusDbID, nCalendarStatusDbID, sICalUID, sRDOEntryID, nLastModified FROM EventStatus ORDER BY nEventStatusDbID"))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    EventStatus ev = new EventStatus
                    {
                        nEventStatusDbID = reader.GetInt32(0),
                        nCalendarStatusDbID = reader.GetInt32(1),
                        sICalUID = reader.IsDBNull(2) ? null : reader.GetString(2),
                        sRDOEntryID = reader.IsDBNull(3) ? null : reader.GetString(3),
                        nLastModified = reader.IsDBNull(4) ? 0 : reader.GetInt64(4)
                    };
                    lstStatus.Find(x => x.nCalendarStatusDbID == ev.nCalendarStatusDbID)?.stEventStatusList.Add(ev);
                }
            }
            _lstCalendarStatus = lstStatus;
            _bIsValid = true;
        }

        public static List<Tuple<string, M2KCalendarType>> getAllCalendarIDTuple()
        {
            return list().Select(x => new Tuple<string, M2KCalendarType>(x.sM2KCalendarID, x.nType)).ToList();
        }

        public static CalendarStatus getCalendarStatus(string id, M2KCalendarType type)
        {
            return list().Find(x => x.sM2KCalendarID == id && x.nType == type);
        }

        public static string M2KCalendarIDToEntryID(Tuple<string, M2KCalendarType> calendar)
        {
            return calendar == null ? null : M2KCalendarIDToEntryID(calendar.Item1, calendar.Item2);
        }

        public static string M2KCalendarIDToEntryID(string id, M2KCalendarType type)
        {
            return getCalendarStatus(id, type)?.sRDOEntryID;
        }

        public static void removeCalendar(Tuple<string, M2KCalendarType> calendar, bool bRemoveOutlookData)
        {
            if (calendar == null) { return; }
            removeCalendar(getCalendarStatus(calendar.Item1, calendar.Item2), bRemoveOutlookData);
        }

        /// <summary>
        /// Removes the calendar's status and its events' statuses. With bRemoveOutlookData its events' Outlook
        /// items and its folder go too (the store's default calendar folder itself stays); without it the
        /// Outlook data is left as it is.
        /// </summary>
        public static void removeCalendar(CalendarStatus status, bool bRemoveOutlookData)
        {
            if (status == null) { return; }
            if (bRemoveOutlookData)
            {
                foreach (EventStatus ev in status.stEventStatusList)
                {
                    RDOUtil.removeItem(ev.sRDOEntryID);
                }
                RDOUtil.removeM2KCalendar(status.sRDOEntryID);
            }
            StatusDatabase.execute("DELETE FROM EventStatus WHERE nCalendarStatusDbID = @p0", status.nCalendarStatusDbID);
            StatusDatabase.execute("DELETE FROM CalendarStatus WHERE nCalendarStatusDbID = @p0", status.nCalendarStatusDbID);
            list().Remove(status);
        }

        /// <summary>
        /// Sets the given columns (CalendarStatus field names) of one calendar's row.
        /// </summary>
        public static void updateCalendarStatusToDb(int dbId, Dictionary<string, object> dicValues)
        {
            List<object> lstArgs = new List<object> { dbId };
            List<string> lstSet = new List<string>();
            foreach (KeyValuePair<string, object> pair in dicValues)
            {
                if (!_arrColumns.Contains(pair.Key)) { throw new ArgumentException("Unknown column " + pair.Key); }
                lstSet.Add(pair.Key + " = @p" + lstArgs.Count);
                lstArgs.Add(pair.Value is M2KCalendarType ? (int)pair.Value : pair.Value);
            }
            if (lstSet.Count == 0) { return; }
            StatusDatabase.execute("UPDATE CalendarStatus SET " + string.Join(", ", lstSet) + " WHERE nCalendarStatusDbID = @p0", lstArgs.ToArray());
        }

        /// <summary>
        /// Writes a new row for the calendar and sets its nCalendarStatusDbID (the list in memory is not changed).
        /// </summary>
        public static void InsertCalendarToDb(CalendarStatus status)
        {
            status.nCalendarStatusDbID = StatusDatabase.insert(
                "INSERT INTO CalendarStatus (sM2KCalendarID, nType, sRDOEntryID, sDisplayNameAtOutlook) VALUES (@p0, @p1, @p2, @p3)",
                status.sM2KCalendarID, (int)status.nType, status.sRDOEntryID, status.sDisplayNameAtOutlook);
        }

        /// <summary>
        /// Writes a new row for the event (linked by its nCalendarStatusDbID) and sets its nEventStatusDbID.
        /// </summary>
        public static void insertEventStatusToDb(EventStatus ev)
        {
            ev.nEventStatusDbID = StatusDatabase.insert(
                "INSERT INTO EventStatus (nCalendarStatusDbID, sICalUID, sRDOEntryID, nLastModified) VALUES (@p0, @p1, @p2, @p3)",
                ev.nCalendarStatusDbID, ev.sICalUID, ev.sRDOEntryID, ev.nLastModified);
        }

        internal static void updateEventStatusToDb(EventStatus ev)
        {
            StatusDatabase.execute("UPDATE EventStatus SET sRDOEntryID = @p1, nLastModified = @p2 WHERE nEventStatusDbID = @p0",
                ev.nEventStatusDbID, ev.sRDOEntryID, ev.nLastModified);
        }

        internal static void deleteEventStatusFromDb(EventStatus ev)
        {
            StatusDatabase.execute("DELETE FROM EventStatus WHERE nEventStatusDbID = @p0", ev.nEventStatusDbID);
        }

        /// <summary>
        /// A new calendar: its row in the database and its place in the list.
        /// </summary>
        internal static void addCalendar(CalendarStatus status)
        {
            InsertCalendarToDb(status);
            list().Add(status);
        }

        private static List<CalendarStatus> list()
        {
            if (!_bIsValid) { loadCalendarStatusList(); }
            return _lstCalendarStatus;
        }
    }
}
