/*
 * Checks that MigrationManager.Run moves the legacy mapID and contact_sync_status JSON files into
 * the SQLite status database and backs them up. The constructor points the Constant paths into a
 * fresh temp folder for each test. Dispose closes the static database connection before deleting
 * that folder, because the database file lives inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using M2KContactLibrary;
using Microsoft.Data.Sqlite;
using OutlookSync;
using Utility;
using Xunit;

namespace OutlookSync.Tests
{
    [Collection("Static")]
    public class MigrationTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor, so every test gets its own folder.
        /// </summary>
        private readonly string _sDir = Directory.CreateTempSubdirectory("migration").FullName;

        public MigrationTests()
        {
            Constant.appPath = _sDir;
            Constant.mapIDFile = Path.Combine(_sDir, "mapID");
            Constant.contactSyncStatusFile = Path.Combine(_sDir, "contact_sync_status");
            Constant.dbFile = Path.Combine(_sDir, "status_database");
        }

        public void Dispose()
        {
            StatusDatabase.closeDbConnection();
            Directory.Delete(_sDir, true);
        }

        /// <summary>
        /// Reads through the connection that Run leaves open, which is the connection Dispose later
        /// closes.
        /// </summary>
        private static long count(string sTable)
        {
            using (SqliteCommand cmd = StatusDatabase.connection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM " + sTable;
                return (long)cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void oldStatusFilesMoveIntoDatabaseAndBackUp()
        {
            // Two calendars with two and one events, which should yield 2 CalendarStatus rows and
            // 3 EventStatus rows.
            File.WriteAllText(Constant.mapIDFile, """
            [ { "sM2KCalendarID": "1", "nType": 0, "sRDOEntryID": "A1", "sDisplayNameAtOutlook": "Mine",
                "stEventStatusList": [ { "sICalUID": "ev1", "sRDOEntryID": "E1" }, { "sICalUID": "ev2", "sRDOEntryID": "E2" } ] },
              { "sM2KCalendarID": "7", "nType": 1, "sRDOEntryID": "A7", "sDisplayNameAtOutlook": "Team",
                "stEventStatusList": [ { "sICalUID": "ev7", "sRDOEntryID": "E7" } ] } ]
            """);
            File.WriteAllText(Constant.contactSyncStatusFile, """
            { "c1": { "sAdbID": "", "sM2KContactID": "c1", "sRDOEntryID": "C1", "nLastModified": 5 } }
            """);
            List<int> lstProgress = new List<int>();

            Assert.True(MigrationManager.Run(new SyncProgress(lstProgress)));

            // The last reported value is 100 once migration completes.
            Assert.Equal(100, lstProgress.Last());
            Assert.Equal(2, count("CalendarStatus"));
            Assert.Equal(3, count("EventStatus"));
            // The status list is reloaded from the database, since the old files are gone by now.
            CalendarSyncStatus.loadCalendarStatusList();
            Assert.Equal("A7", CalendarSyncStatus.M2KCalendarIDToEntryID("7", M2KCalendarType.Shared));
            Assert.Equal(new[] { "E7" }, CalendarSyncStatus.getCalendarStatus("7", M2KCalendarType.Shared).stEventStatusList.Select(x => x.sRDOEntryID));
            Assert.Equal("C1", Assert.Single(new ContactSyncStatus(null).getContactStatusList("")).sRDOEntryID);
            // Neither original file remains in place; each one is moved into the "back up status"
            // subfolder.
            Assert.False(File.Exists(Constant.mapIDFile) || File.Exists(Constant.contactSyncStatusFile));
            Assert.True(File.Exists(Path.Combine(_sDir, "back up status", "mapID")));
            Assert.True(File.Exists(Path.Combine(_sDir, "back up status", "contact_sync_status")));
        }

        [Fact]
        public void unreadableOldFileFailsAndKeepsIt()
        {
            File.WriteAllText(Constant.mapIDFile, "not json");

            // Run without a progress reporter returns false on an unparsable file and leaves that
            // file where it was.
            Assert.False(MigrationManager.Run());
            Assert.True(File.Exists(Constant.mapIDFile));
        }

        /// <summary>
        /// Reports synchronously, unlike Progress, so the list is complete when Run returns.
        /// </summary>
        private class SyncProgress : IProgress<int>
        {
            private readonly List<int> _lst;
            public SyncProgress(List<int> lst) { _lst = lst; }
            public void Report(int value) { _lst.Add(value); }
        }
    }
}
