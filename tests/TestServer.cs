/*
 * Runs an M2KServerHost on a loopback port from JSON written to a temp file, and points
 * Settings.account at it. SyncTestBase builds on this: it replaces the settings objects, starts
 * the server, creates and opens a status database, then picks the machine's default Outlook
 * profile and loads its store through Redemption. Each step asserts success, so a sync test fails
 * at setup rather than midway. Dispose in both classes removes the temp folders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using M2KServer;
using Redemption;
using Utility;
using Xunit;

namespace OutlookSync.Tests
{
    /// <summary>
    /// Runs the stand-in M2K server on a free loopback port with the given data (default: sampleData)
    /// and points Settings.account at it as alice. Change server-side data through host.data.
    /// </summary>
    public class TestServer
    {
        /// <summary>
        /// Two accounts, of which only the first has an employee ID; five calendars, including one
        /// owned by the second account; and three address books. forcedSettings is empty.
        /// </summary>
        public const string sampleData = """
        {
          "accounts": [
            { "sEmail": "alice@example.com", "sEmployeeID": "E001", "sPassword": "secret" },
            { "sEmail": "bob@example.com", "sPassword": "bobpw" }
          ],
          "calendars": [
            { "sID": "1", "Type": "Personal", "sOwner": "alice@example.com", "sDisplayName": "",
              "events": [
                { "sUID": "ev1", "sSummary": "Meeting", "sLocation": "Room 1", "sDescription": "Weekly",
                  "dtStart": "2025-03-03T09:00:00", "dtEnd": "2025-03-03T10:00:00", "bAllDay": false, "nLastModified": 1740000000 },
                { "sUID": "ev2", "sSummary": "Holiday", "sLocation": "", "sDescription": "",
                  "dtStart": "2025-03-05T00:00:00", "dtEnd": "2025-03-06T00:00:00", "bAllDay": true, "nLastModified": 1740000000 } ] },
            { "sID": "2", "Type": "Personal", "sOwner": "alice@example.com", "sDisplayName": "Work" },
            { "sID": "1", "Type": "Personal", "sOwner": "bob@example.com", "sDisplayName": "" },
            { "sID": "7", "Type": "Shared", "sOwner": "bob@example.com", "sDisplayName": "Team", "members": [ "alice@example.com" ],
              "events": [
                { "sUID": "ev7", "sSummary": "Team lunch", "sLocation": "", "sDescription": "",
                  "dtStart": "2025-03-04T12:00:00", "dtEnd": "2025-03-04T13:00:00", "bAllDay": false, "nLastModified": 1740000000 } ] },
            { "sID": "3", "Type": "Public", "sOwner": "admin@example.com", "sDisplayName": "Company" }
          ],
          "addressBooks": [
            { "adb_id": "", "adb_name": "Personal", "sOwner": "alice@example.com",
              "contacts": [ { "sID": "c1", "sFullName": "Carol Chen", "sEmail": "carol@example.com", "sPhone": "0912", "sCompany": "ACME", "nLastModified": 1740000000 } ] },
            { "adb_id": "", "adb_name": "Personal", "sOwner": "bob@example.com" },
            { "adb_id": "corp", "adb_name": "Company",
              "contacts": [ { "sID": "c2", "sFullName": "Dave Lin", "sEmail": "dave@example.com", "sPhone": "", "sCompany": "ACME", "nLastModified": 1740000000 } ] }
          ],
          "forcedSettings": {}
        }
        """;

        public readonly M2KServerHost host;
        public readonly int nPort;
        private readonly string _sDir;

        public TestServer(string sData = sampleData)
        {
            _sDir = Directory.CreateTempSubdirectory("m2kserver").FullName;
            string sPath = Path.Combine(_sDir, "data.json");
            File.WriteAllText(sPath, sData);
            // freePort finds a port by briefly binding port 0, and the host binds that port number
            // next.
            nPort = freePort();
            host = new M2KServerHost(sPath, nPort);
            host.Start();
            // Overwrites each account field a test may have changed, and clears sEmployeeID so
            // login goes by sEmail.
            Settings.account.sHost = $"http://127.0.0.1:{nPort}";
            Settings.account.sEmail = "alice@example.com";
            Settings.account.sEmployeeID = null;
            Settings.account.sPassword = "secret";
            Settings.conf.bEncryptedConnectionMode = false;
        }

        /// <summary>
        /// Returns the host's live data, so tests can change server-side state directly and read it
        /// back.
        /// </summary>
        public M2KData data => host.data;

        public static int freePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is stopped so the port is free for the host to bind.
            listener.Stop();
            return nPort;
        }

        public void Stop()
        {
            host.Stop();
            // The data folder is deleted only after the host has stopped.
            Directory.Delete(_sDir, true);
        }
    }

    /// <summary>
    /// A sync test's world: fresh settings, the stand-in server, a new status database in a temp folder,
    /// and the default profile's store loaded as account setup leaves it.
    /// </summary>
    public abstract class SyncTestBase : IDisposable
    {
        protected readonly TestServer _server;
        protected readonly string _sDir;
        protected readonly List<ProgressChangedEventArgs> _lstProgress = new List<ProgressChangedEventArgs>();

        protected SyncTestBase()
        {
            Settings.conf = new Settings.Configuration();
            Settings.syncData = new Settings.SyncData();
            _server = new TestServer();
            _sDir = Directory.CreateTempSubdirectory("sync").FullName;
            string sDb = Path.Combine(_sDir, "status_database");
            // The database file is created first, then the static connection is opened on it;
            // Dispose closes that connection.
            Assert.True(StatusDatabase.CreateDatabase(sDb));
            StatusDatabase.initDbConnection(sDb);
            // Uses whatever default MAPI profile the machine has.
            Settings.account.sProfile = new RDOSession().Profiles.DefaultProfileName;
            Assert.True(Settings.account.updateStore(_sDir));
            // The store chosen by updateStore is loaded, as account setup leaves it.
            Assert.True(RDOUtil.loadProfileAndStore(Settings.account.sProfile, Settings.account.sStore));
        }

        /// <summary>
        /// A worker as PageMain.sync makes it; its progress lands in _lstProgress.
        /// </summary>
        protected BackgroundWorker worker()
        {
            // WorkerReportsProgress must be true, or ReportProgress throws
            // InvalidOperationException.
            BackgroundWorker bw = new BackgroundWorker { WorkerReportsProgress = true };
            bw.ProgressChanged += (s, e) => _lstProgress.Add(e);
            return bw;
        }

        public void Dispose()
        {
            // The connection is closed before the folder holding the database file is deleted.
            StatusDatabase.closeDbConnection();
            _server.Stop();
            Directory.Delete(_sDir, true);
        }
    }
}
