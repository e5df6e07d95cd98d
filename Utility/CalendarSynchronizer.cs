/*
 * Mirrors one server calendar's events into its Outlook folder. Server events are matched by iCal
 * UID against the calendar's event rows in CalendarSyncStatus. Unmatched events get a new
 * appointment and a new row. Matched events are rewritten when their item is missing or their
 * nLastModified differs. Rows left unmatched are deleted together with their items. The in-memory
 * stEventStatusList is kept in step with each database change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Redemption;

namespace Utility
{
    /// <summary>
    /// Brings one server calendar's events into its Outlook folder: new ones are added, changed ones (by
    /// nLastModified) rewritten, and those gone from the server deleted.
    /// </summary>
    public class CalendarSynchronizer
    {
        private readonly M2KCalendar _calendar;
        private readonly BackgroundWorker _worker;

        public CalendarSynchronizer(M2KCalendar calendar, BackgroundWorker worker)
        {
            _calendar = calendar;
            _worker = worker;
        }

        public void syncEventsInCalendar()
        {
            CalendarStatus status = CalendarSyncStatus.getCalendarStatus(_calendar.sID, _calendar.Type);
            RDOFolder folder = RDOUtil.getM2KCalendarByEntryID(status?.sRDOEntryID);
            // Without a folder, the method stops before fetching events, and no rows change.
            if (folder == null)
            {
                Log.Write(LogLevel.Error, "No Outlook folder for calendar {0} ({1})", _calendar.sID, _calendar.Type);
                return;
            }

            List<M2KEvent> lstEvents = M2KUtil.getEvents(_calendar);
            if (lstEvents == null)
            {
                Log.Write(LogLevel.Error, "Cannot get events of calendar {0} ({1})", _calendar.sID, _calendar.Type);
                return;
            }
            report(0);

            Dictionary<string, EventStatus> dicOld = new Dictionary<string, EventStatus>();
            // Rows that share a UID keep only the last one in the map.
            foreach (EventStatus ev in status.stEventStatusList) { dicOld[ev.sICalUID] = ev; }

            int nDone = 0;
            foreach (M2KEvent m2kEvent in lstEvents)
            {
                EventStatus ev;
                if (dicOld.TryGetValue(m2kEvent.sUID, out ev))
                {
                    // Removing matched rows leaves only rows with no server event, which the loop
                    // after this one deletes.
                    dicOld.Remove(m2kEvent.sUID);
                    RDOAppointmentItem item = RDOUtil.getItemByEntryID(ev.sRDOEntryID) as RDOAppointmentItem;
                    // An item deleted in Outlook is written again: the server's calendar wins.
                    if (item == null || ev.nLastModified != m2kEvent.nLastModified)
                    {
                        // The existing item is reused if present. The entry id is stored again
                        // because a recreated item has a new one.
                        ev.sRDOEntryID = write(item ?? (RDOAppointmentItem)folder.Items.Add("IPM.Appointment"), m2kEvent);
                        ev.nLastModified = m2kEvent.nLastModified;
                        CalendarSyncStatus.updateEventStatusToDb(ev);
                    }
                }
                else
                {
                    ev = new EventStatus
                    {
                        nCalendarStatusDbID = status.nCalendarStatusDbID,
                        sICalUID = m2kEvent.sUID,
                        sRDOEntryID = write((RDOAppointmentItem)folder.Items.Add("IPM.Appointment"), m2kEvent),
                        nLastModified = m2kEvent.nLastModified
                    };
                    CalendarSyncStatus.insertEventStatusToDb(ev);
                    status.stEventStatusList.Add(ev);
                }
                nDone++;
                // During the loop progress runs up to 99, and 100 is sent only after removals.
                // With 3 events it goes 33, 66, 99.
                report(nDone * 99 / lstEvents.Count);
            }

            // Events left over are gone from the server.
            foreach (EventStatus ev in dicOld.Values)
            {
                RDOUtil.removeItem(ev.sRDOEntryID);
                CalendarSyncStatus.deleteEventStatusFromDb(ev);
                status.stEventStatusList.Remove(ev);
            }
            // The removal loop leaves dicOld unchanged, so its count here is the number of events
            // removed.
            Log.Write(LogLevel.DEBUG, "Calendar {0} ({1}): {2} events, {3} removed", _calendar.sID, _calendar.Type, lstEvents.Count, dicOld.Count);
            report(100);
        }

        /// <summary>
        /// The item is saved before its EntryID is returned, because the caller stores that id.
        /// </summary>
        private static string write(RDOAppointmentItem item, M2KEvent m2kEvent)
        {
            item.Subject = m2kEvent.sSummary;
            item.Location = m2kEvent.sLocation;
            item.Body = m2kEvent.sDescription;
            item.AllDayEvent = m2kEvent.bAllDay;
            item.Start = m2kEvent.dtStart;
            item.End = m2kEvent.dtEnd;
            item.Save();
            return item.EntryID;
        }

        private void report(int nPercent)
        {
            if (_worker != null && _worker.WorkerReportsProgress)
            {
                _worker.ReportProgress(nPercent, new SyncItem(_calendar.sID, _calendar.Type));
            }
        }
    }
}
