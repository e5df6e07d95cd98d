/*
 * Runs the calendar part of the sync against the in-memory Outlook and the test server in
 * _server.data, then checks Outlook folders, appointment items and the calendar status database.
 * The private sync replays the sync order: login, load the status, drop the status of chosen
 * calendars whose folder is gone, fetch server calendars by type, then import and sync each chosen
 * one, and remove the folders of calendars that are no longer chosen. The tests change server
 * data, Outlook items or Settings between two syncs and then assert what the second sync did.
 * Settings and CalendarSyncStatus are static and shared by every test in the class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Redemption;
using Utility;
using Xunit;

namespace OutlookSync.Tests
{
    /// <summary>
    /// ContactSyncTests uses the same collection name, so xUnit runs the two classes one after
    /// another and they never touch the static Settings and status at the same time.
    /// </summary>
    [Collection("Static")]
    public class CalendarSyncTests : SyncTestBase
    {
        /// <summary>
        /// A calendar is keyed by server ID together with type, so "1" Personal and "1" Shared
        /// would be two different calendars.
        /// </summary>
        private static readonly Tuple<string, M2KCalendarType> personal1 = Tuple.Create("1", M2KCalendarType.Personal);
        private static readonly Tuple<string, M2KCalendarType> personal2 = Tuple.Create("2", M2KCalendarType.Personal);
        private static readonly Tuple<string, M2KCalendarType> shared7 = Tuple.Create("7", M2KCalendarType.Shared);

        public CalendarSyncTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test.
            CalendarSyncStatus.setIsValid(false);
        }

        /// <summary>
        /// The calendar part of PageMain.sync, in its order.
        /// </summary>
        private void sync()
        {
            Assert.Equal(M2KErrorNum.SUCCESS, M2KUtil.login());
            CalendarSyncStatus.loadCalendarStatusList();
            List<Tuple<string, M2KCalendarType>> syncCalendars = Settings.syncData.SyncCalendars;
            List<Tuple<string, M2KCalendarType>> existCalendars = CalendarSyncStatus.getAllCalendarIDTuple();
            foreach (var calendar in syncCalendars)
            {
                // A chosen calendar whose Outlook folder was deleted loses its status here, so the
                // import further down creates a new folder and refills it; the third test depends
                // on this.
                if (!RDOUtil.isM2KCalendarExist(CalendarSyncStatus.M2KCalendarIDToEntryID(calendar)))
                {
                    CalendarSyncStatus.removeCalendar(calendar, true);
                }
            }

            var server = new Dictionary<M2KCalendarType, List<M2KCalendar>>();
            // Every type is fetched before the loop, so the pruning after it can index server by
            // any type a chosen calendar may have.
            foreach (M2KCalendarType type in Enum.GetValues<M2KCalendarType>())
            {
                server[type] = M2KUtil.getCalendarsByType(type);
            }
            BackgroundWorker bw = worker();
            foreach (M2KCalendarType type in server.Keys)
            {
                // Only Personal calendars can use default mode; Shared and Public always pass
                // false.
                bool bDefaultMode = type == M2KCalendarType.Personal && Settings.conf.bDefaultMode;
                foreach (M2KCalendar calendar in server[type])
                {
                    // A calendar with no display name gets "My calendar", which the first test
                    // finds as the folder name.
                    if (string.IsNullOrEmpty(calendar.sDisplayName)) { calendar.sDisplayName = "My calendar"; }
                    // Tuples compare by value, so a new Tuple matches the entries added from
                    // personal1 or shared7.
                    if (syncCalendars.Contains(Tuple.Create(calendar.sID, calendar.Type)))
                    {
                        RDOUtil.importM2KCalendar(calendar, bDefaultMode);
                        // syncCalendarInfo reads the calendar's status and Outlook folder, so it
                        // runs after the import.
                        syncCalendarInfo(calendar, bDefaultMode);
                        new CalendarSynchronizer(calendar, bw).syncEventsInCalendar();
                    }
                    else if (!string.IsNullOrEmpty(CalendarSyncStatus.M2KCalendarIDToEntryID(calendar.sID, calendar.Type)))
                    {
                        RDOUtil.removeM2KCalendar(CalendarSyncStatus.M2KCalendarIDToEntryID(calendar.sID, calendar.Type));
                    }
                }
            }

            // syncCalendars is the same list as Settings.syncData.SyncCalendars, so this also
            // removes choices from the settings when their calendar no longer exists on the
            // server.
            syncCalendars.RemoveAll(x => !server[x.Item2].Exists(y => y.sID == x.Item1));
            // existCalendars was read before this sync. Any calendar in it that is no longer
            // chosen loses both its folder and its status.
            foreach (var pair in existCalendars)
            {
                if (!syncCalendars.Contains(pair))
                {
                    RDOUtil.removeM2KCalendar(CalendarSyncStatus.M2KCalendarIDToEntryID(pair));
                    CalendarSyncStatus.removeCalendar(pair, true);
                }
            }
        }

        /// <summary>
        /// PageMain.syncCalendarInfo: a folder renamed in Outlook renames the server calendar.
        /// </summary>
        private static void syncCalendarInfo(M2KCalendar calendar, bool bDefaultMode)
        {
            // Public calendars are never renamed. Calendar "1" Personal in default mode is
            // Outlook's default Calendar, whose name is never sent to the server.
            if (calendar.Type == M2KCalendarType.Public) { return; }
            if (calendar.Type == M2KCalendarType.Personal && calendar.sID == "1" && bDefaultMode) { return; }
            // The status is looked up with the type taken from the calendar's feeds, not with
            // calendar.Type.
            CalendarStatus status = CalendarSyncStatus.getCalendarStatus(calendar.sID, M2KCalendar.getCalendarTypeFromFeed(calendar.sFeeds));
            RDOFolder folder = RDOUtil.getM2KCalendarByEntryID(status.sRDOEntryID);
            // The && means the server is only asked when the names differ, and the status is
            // stored only when modifyCalendarName returns true. For example, a folder renamed from
            // "Team" plus its type mark to "Lunch club" plus the same mark sends "Lunch club".
            if (status.sDisplayNameAtOutlook != folder.Name
                && M2KUtil.modifyCalendarName(status, calendar, RDOUtil.getOriginName(folder.Name, status.nType)))
            {
                status.sDisplayNameAtOutlook = folder.Name;
                CalendarSyncStatus.updateCalendarStatusToDb(status.nCalendarStatusDbID,
                    new Dictionary<string, object> { { "sDisplayNameAtOutlook", folder.Name } });
            }
        }

        private static RDOFolder folderOf(Tuple<string, M2KCalendarType> calendar)
        {
            return RDOUtil.getM2KCalendarByEntryID(CalendarSyncStatus.M2KCalendarIDToEntryID(calendar));
        }

        private static List<RDOAppointmentItem> items(RDOFolder folder)
        {
            return folder.Items.Cast<RDOAppointmentItem>().ToList();
        }

        private M2KServer.M2KCalendar serverCalendar(string sID, string sType)
        {
            return _server.data.calendars.Find(c => c.sID == sID && c.Type == sType && (sType != "Personal" || c.sOwner == "alice@example.com"));
        }

        [Fact]
        public void Sync_ChosenCalendarArrivesWithItsEvents_ThenFollowsServerChanges()
        {
            // Chooses one Personal and one Shared calendar. Personal "1" has no display name on
            // the server, so its folder is named "My calendar".
            Settings.syncData.SyncCalendars.AddRange(new[] { personal1, shared7 });

            sync();

            RDOFolder folder = folderOf(personal1);
            Assert.Equal("My calendar", folder.Name);
            RDOAppointmentItem meeting = items(folder).Single(x => x.Subject == "Meeting");
            Assert.Equal(("Room 1", "Weekly", new DateTime(2025, 3, 3, 9, 0, 0), new DateTime(2025, 3, 3, 10, 0, 0), false),
                (meeting.Location, meeting.Body, meeting.Start, meeting.End, meeting.AllDayEvent));
            Assert.True(items(folder).Single(x => x.Subject == "Holiday").AllDayEvent);
            Assert.Equal(new[] { "Team lunch" }, items(folderOf(shared7)).Select(x => x.Subject));
            // Progress is reported per calendar with a SyncItem as UserState. The last report for
            // calendar "1", and the last report of all, must both be 100.
            Assert.Equal(100, _lstProgress.Last(x => x.UserState.Equals(new SyncItem("1", M2KCalendarType.Personal))).ProgressPercentage);
            Assert.Equal(100, _lstProgress.Last().ProgressPercentage);

            // Fresh database: ids start at 1 in insert order, events linked to their calendar.
            CalendarSyncStatus.loadCalendarStatusList();
            // Status rows are numbered in insert order: calendar "1" first, then "7".
            Assert.Equal(new[] { 1, 2 }, CalendarSyncStatus.getCalendarStatusList().Select(x => x.nCalendarStatusDbID));
            Assert.Equal(new[] { 1, 2 }, CalendarSyncStatus.getCalendarStatus("1", M2KCalendarType.Personal).stEventStatusList.Select(x => x.nEventStatusDbID));

            // On the server: ev1 changed, ev2 removed, ev3 added; ev7 unchanged keeps its item as it is in Outlook.
            var events = serverCalendar("1", "Personal").events;
            events[0].sSummary = "Meeting moved";
            // Raising nLastModified is what marks ev1 as changed; the summary change alone is not
            // what the test relies on.
            events[0].nLastModified++;
            events.RemoveAt(1);
            events.Add(new M2KServer.M2KEvent { sUID = "ev3", sSummary = "Review", dtStart = new DateTime(2025, 3, 7, 14, 0, 0), dtEnd = new DateTime(2025, 3, 7, 15, 0, 0), nLastModified = 1740000100 });
            // The server event behind this item is unchanged, so the Outlook edit has to survive
            // the second sync.
            items(folderOf(shared7))[0].Subject = "Edited in Outlook";

            sync();

            // Same instance means the second sync reused the existing folder instead of creating a
            // new one.
            Assert.Same(folder, folderOf(personal1));
            Assert.Equal(new[] { "Meeting moved", "Review" }, items(folder).Select(x => x.Subject).OrderBy(x => x));
            // The changed event keeps its Outlook item: the entry ID is the one it had after the
            // first sync.
            Assert.Equal(meeting.EntryID, items(folder).Single(x => x.Subject == "Meeting moved").EntryID);
            Assert.Equal("Edited in Outlook", items(folderOf(shared7))[0].Subject);
            CalendarSyncStatus.loadCalendarStatusList();
            // The status now holds ev1 and ev3; the status for the removed ev2 is gone.
            Assert.Equal(new[] { "ev1", "ev3" }, CalendarSyncStatus.getCalendarStatus("1", M2KCalendarType.Personal).stEventStatusList.Select(x => x.sICalUID));
        }

        [Fact]
        public void Sync_FolderRenamedInOutlook_RenamesServerCalendarWithoutTheTypeMark()
        {
            Settings.syncData.SyncCalendars.Add(shared7);
            sync();
            RDOFolder folder = folderOf(shared7);
            // The folder name is "Team" plus a type mark, which getOriginName removes.
            Assert.Equal("Team", RDOUtil.getOriginName(folder.Name, M2KCalendarType.Shared));

            // Only the part before the type mark is replaced, so the mark stays after "Lunch
            // club".
            folder.Name = "Lunch club" + folder.Name.Substring("Team".Length);
            sync();

            Assert.Equal("Lunch club", serverCalendar("7", "Shared").sDisplayName);
            CalendarSyncStatus.loadCalendarStatusList();
            // After a successful rename, the new Outlook name is stored so the next sync sees no
            // difference.
            Assert.Equal(folder.Name, CalendarSyncStatus.getCalendarStatus("7", M2KCalendarType.Shared).sDisplayNameAtOutlook);
            Assert.Same(folder, folderOf(shared7));
        }

        [Fact]
        public void Sync_CalendarDroppedFromList_LosesFolderAndStatus_AndFolderDeletedInOutlookComesBack()
        {
            Settings.syncData.SyncCalendars.AddRange(new[] { personal1, personal2 });
            sync();
            // The entry ID is kept so the test can check that the folder is gone after personal2
            // leaves the list.
            string sWork = CalendarSyncStatus.M2KCalendarIDToEntryID(personal2);
            Assert.True(RDOUtil.isM2KCalendarExist(sWork));

            Settings.syncData.SyncCalendars.Remove(personal2);
            // Deleting personal1's folder in Outlook makes the next sync drop its status and
            // import it again with both events.
            folderOf(personal1).Delete();
            sync();

            Assert.False(RDOUtil.isM2KCalendarExist(sWork));
            CalendarSyncStatus.loadCalendarStatusList();
            // Only personal1 still has status: personal2 was dropped because it is no longer in
            // the list.
            Assert.Equal(new[] { personal1 }, CalendarSyncStatus.getAllCalendarIDTuple());
            Assert.Equal(2, items(folderOf(personal1)).Count);
        }

        [Fact]
        public void Sync_DefaultMode_PutsCalendarOneIntoDefaultCalendar_LeavingItKeepsTheEvents()
        {
            // Logs on directly to reach Outlook's default Calendar in the account's profile.
            RDOSession session = new RDOSession();
            session.Logon(Settings.account.sProfile);
            RDOFolder defaultCalendar = session.Stores.DefaultStore.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
            Settings.conf.bDefaultMode = true;
            Settings.syncData.SyncCalendars.AddRange(new[] { personal1, shared7 });

            sync();

            // In default mode, calendar "1" is stored under the default Calendar's entry ID rather
            // than in a folder of its own.
            Assert.Equal(defaultCalendar.EntryID, CalendarSyncStatus.M2KCalendarIDToEntryID(personal1));
            List<string> lstEntryIDs = CalendarSyncStatus.getCalendarStatus("1", M2KCalendarType.Personal).stEventStatusList.Select(x => x.sRDOEntryID).ToList();
            // Both events of calendar "1" are items of the default Calendar.
            Assert.Equal(2, lstEntryIDs.Intersect(items(defaultCalendar).Select(x => x.EntryID)).Count());

            // Leaving default mode (PageMain.btnOK_Click) drops only the status: the events stay, the next sync
            // gives calendar "1" a folder of its own.
            Settings.conf.bDefaultMode = false;
            // Passing false drops the status of calendar "1" but leaves its items in the default
            // Calendar.
            CalendarSyncStatus.removeCalendar(CalendarSyncStatus.getCalendarStatus("1", M2KCalendarType.Personal), false);
            sync();

            Assert.Equal(2, lstEntryIDs.Intersect(items(defaultCalendar).Select(x => x.EntryID)).Count());
            Assert.NotEqual(defaultCalendar.EntryID, CalendarSyncStatus.M2KCalendarIDToEntryID(personal1));
            // The new folder gets its own two copies of the events, besides the two that stay in
            // the default Calendar.
            Assert.Equal(2, items(folderOf(personal1)).Count);

            // Account reload: every imported calendar goes; the default calendar itself stays.
            string sShared = CalendarSyncStatus.M2KCalendarIDToEntryID(shared7);
            // Leaves no calendar status at all, as the check after reloading the status shows.
            RDOUtil.removeAllM2KCalendar();

            Assert.False(RDOUtil.isM2KCalendarExist(sShared));
            Assert.True(RDOUtil.isM2KCalendarExist(defaultCalendar.EntryID));
            CalendarSyncStatus.loadCalendarStatusList();
            Assert.Empty(CalendarSyncStatus.getAllCalendarIDTuple());
        }
    }
}
