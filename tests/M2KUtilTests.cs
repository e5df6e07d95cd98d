/*
 * Tests the static M2KUtil and M2KAPI client calls against a local M2KServerHost loaded with
 * TestServer's sample data. For each test the constructor resets Settings.conf and the
 * forced-settings list, then starts a fresh server, which also points Settings.account at it as
 * the first sample account. Dispose stops that server again. Most tests log in first because the
 * later calls read the static session that login stores. The "Static" collection keeps these tests
 * from running in parallel with the other classes that change the same static settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using M2KContactLibrary;
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

namespace OutlookSync.Tests
{
    [Collection("Static")]
    public class M2KUtilTests : IDisposable
    {
        private readonly TestServer _server;

        public M2KUtilTests()
        {
            // Settings.conf is replaced before the server starts because TestServer's constructor
            // writes bEncryptedConnectionMode into Settings.conf. In the other order, that write
            // would go to the object that is then thrown away.
            Settings.conf = new Settings.Configuration();
            // forceConfList is static and outlives a test, so it is cleared to keep
            // SetConfByServer's exact-list assertions free of earlier entries.
            M2KUtil.forceConfList.Clear();
            _server = new TestServer();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        [Fact]
        public void Login_WithAlias_ThenAnotherAccount_SignsInAsTheNewAccount()
        {
            // Account setup: the typed alias goes into sEmail; MainWindow reads the real address from the session.
            Settings.account.sEmail = "E001";

            // The login succeeds with an employee ID in sEmail because the first sample account
            // carries sEmployeeID "E001", and the session then names that account's address.
            Assert.Equal(M2KErrorNum.SUCCESS, M2KUtil.login());
            Assert.Equal("alice@example.com", sessionEmail());

            // MainWindow's swap, then Ctrl+Alt+D with another account typed in.
            Settings.account.sEmployeeID = Settings.account.sEmail;
            Settings.account.sEmail = sessionEmail();
            Settings.account.sEmail = "bob@example.com";
            Settings.account.sPassword = "bobpw";

            // The second login must sign in with the newly typed address, even though sEmployeeID
            // still holds "E001" from the first login.
            Assert.Equal(M2KErrorNum.SUCCESS, M2KUtil.login());
            Assert.Equal("bob@example.com", sessionEmail());
        }

        /// <summary>
        /// Takes the text before the first ':' and then everything after the first '.'. The count
        /// of 2 keeps dots inside the address, so a session "t.a.b:9" gives "a.b".
        /// </summary>
        private static string sessionEmail() => M2KUtil.session.Split(':')[0].Split(".".ToCharArray(), 2)[1];

        [Fact]
        public void Login_WrongPassword_IsPasswordExpire()
        {
            Settings.account.sPassword = "wrong";

            // A rejected password is reported as PASSWORD_EXPIRE, and the failed login leaves
            // session null.
            Assert.Equal(M2KErrorNum.PASSWORD_EXPIRE, M2KUtil.login());
            Assert.Null(M2KUtil.session);
        }

        [Fact]
        public void Login_ServerStopped_IsRequestError()
        {
            _server.host.Stop();

            // With nothing listening on the port, the request itself fails, and login reports
            // API_REQUEST_ERROR.
            Assert.Equal(M2KErrorNum.API_REQUEST_ERROR, M2KUtil.login());
        }

        [Fact]
        public void Login_GarbledAnswer_IsResponseError()
        {
            // Port 0 lets the OS choose a free port. The listener answers one connection with a
            // well-formed HTTP reply whose body "hello" is not JSON, so the failure comes from
            // reading the answer, not from the transport.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using TcpClient client = listener.AcceptTcpClient();
                NetworkStream stream = client.GetStream();
                // At least one byte of the request is read before answering. Passing false makes
                // an early end of stream return instead of throwing.
                stream.ReadAtLeast(new byte[4096], 1, false);
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\nhello");
                stream.Write(answer, 0, answer.Length);
            });
            Settings.account.sHost = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";

            Assert.Equal(M2KErrorNum.API_RESPONSE_ERROR, M2KUtil.login());
            listener.Stop();
        }

        [Fact]
        public void Login_EncryptedMode_SwitchesUriToHttpsKeepingPort()
        {
            Settings.conf.bEncryptedConnectionMode = true;

            // The stand-in speaks plain HTTP only, so the TLS call cannot connect.
            Assert.Equal(M2KErrorNum.API_REQUEST_ERROR, M2KUtil.login());
            // Encrypted mode changes the scheme to https but keeps the server's port; AbsoluteUri
            // adds the trailing slash.
            Assert.Equal($"https://127.0.0.1:{_server.nPort}/", M2KUtil.uri.AbsoluteUri);
        }

        [Fact]
        public void GetCalendarsByType_GivesVisibleCalendarsWithOwnersAndFeeds()
        {
            M2KUtil.login();

            // The first account owns personal calendars 1 and 2, is a member of shared calendar 7,
            // and sees public calendar 3. The second account's own calendar "1" must not appear.
            List<M2KCalendar> personal = M2KUtil.getCalendarsByType(M2KCalendarType.Personal);
            M2KCalendar shared = Assert.Single(M2KUtil.getCalendarsByType(M2KCalendarType.Shared));
            M2KCalendar pub = Assert.Single(M2KUtil.getCalendarsByType(M2KCalendarType.Public));

            Assert.Equal(new[] { "1", "2" }, personal.Select(c => c.sID));
            Assert.All(personal, c => Assert.Equal("alice@example.com", c.sOwner));
            Assert.Equal(("7", "bob@example.com", "Team"), (shared.sID, shared.sOwner, shared.sDisplayName));
            Assert.Equal("3", pub.sID);
            // Each calendar's feeds must map back to the same type the calendar was listed under.
            Assert.All(personal.Append(shared).Append(pub), c => Assert.Equal(c.Type, M2KCalendar.getCalendarTypeFromFeed(c.sFeeds)));
        }

        [Fact]
        public void Calls_WithBadSession_Fail()
        {
            M2KUtil.login();
            // A session token the server does not accept makes both calls return null instead of
            // throwing.
            M2KUtil.session = "x.alice@example.com:0";

            Assert.Null(M2KUtil.getCalendarsByType(M2KCalendarType.Personal));
            Assert.Null(M2KAPI.getAddressBookList());
        }

        [Fact]
        public void ModifyCalendarName_ReachesServer()
        {
            M2KUtil.login();
            M2KCalendar shared = M2KUtil.getCalendarsByType(M2KCalendarType.Shared)[0];
            CalendarStatus status = new CalendarStatus() { sM2KCalendarID = "7", nType = M2KCalendarType.Shared };

            Assert.True(M2KUtil.modifyCalendarName(status, shared, "Team renamed"));

            // The rename is checked both in the server's stored data and in a fresh fetch through
            // the client.
            Assert.Equal("Team renamed", _server.data.calendars.Find(c => c.sID == "7").sDisplayName);
            Assert.Equal("Team renamed", M2KUtil.getCalendarsByType(M2KCalendarType.Shared)[0].sDisplayName);
        }

        [Fact]
        public void SetConfByServer_WritesForcedSettingsAndRefillsList()
        {
            M2KUtil.login();
            // forcedSettings is read on each call, so changing it after login still takes effect.
            // The server key nSyncIntervalIndex lands in nCalendarSyncIntervalIndex.
            _server.data.forcedSettings = JObject.Parse("{ \"nSyncIntervalIndex\": 4, \"bCompatibilityMode\": true, \"bNotificationMode\": false }");

            M2KUtil.setConfByServer();

            Assert.Equal(4, Settings.conf.nCalendarSyncIntervalIndex);
            Assert.True(Settings.conf.bCompatibilityMode);
            Assert.False(Settings.conf.bNotificationMode);
            Assert.Equal(new[] { "nSyncIntervalIndex", "bCompatibilityMode", "bNotificationMode" }, M2KUtil.forceConfList);

            _server.data.forcedSettings = JObject.Parse("{ \"nContactSyncIntervalIndex\": 1 }");
            M2KUtil.setConfByServer();

            // The second call replaces the list instead of appending, so only the newly forced key
            // remains.
            Assert.Equal(new[] { "nContactSyncIntervalIndex" }, M2KUtil.forceConfList);
        }

        [Fact]
        public void GetAddressBookList_GivesOwnAndCommonBooks()
        {
            M2KUtil.login();

            M2KAddressBook[] books = M2KAPI.getAddressBookList();

            // The own book has the empty ID "", and the second account's personal book is left
            // out.
            Assert.Equal(new[] { ("", "Personal"), ("corp", "Company") }, books.Select(b => (b.adb_id, b.adb_name)));
        }
    }
}
