/*
 * Runs the contact sync against the in-memory Outlook and the test server, then checks the contact
 * folders and the server's address books. The personal address book, whose ID is the empty string,
 * lands in the folder "Personal address book"; address book "corp" lands in "Company". Each test
 * syncs once to fill Outlook, changes Outlook or the server, syncs again, and checks which side
 * wins. The status file sits in _sDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using M2KContactLibrary;
using Redemption;
using Utility;
using Xunit;

namespace OutlookSync.Tests
{
    [Collection("Static")]
    public class ContactSyncTests : SyncTestBase
    {
        public ContactSyncTests()
        {
            // "" is the personal address book and "corp" the company one; the tests expect these
            // two folder names for them.
            Settings.syncData.adbList.AddRange(new[] { "", "corp" });
            // Outlook's in-memory store lives as long as the process: each test starts without the folders.
            RDOUtil.getContactsFolder("Personal address book").Delete();
            RDOUtil.getContactsFolder("Company").Delete();
        }

        /// <summary>
        /// PageMain.syncAddressBook, after its login.
        /// </summary>
        private void sync()
        {
            Assert.Equal(M2KErrorNum.SUCCESS, M2KUtil.login());
            var csPlugin = new ContactSynchronizer(new ContactSyncStatus(Path.Combine(_sDir, "contact_sync_status")), worker());
            // This name is given to the personal address book's folder, which the tests look up by
            // it.
            csPlugin.defaultName = "Personal address book";
            csPlugin.doSync();
        }

        private static RDOContactItem[] folder(string sName)
        {
            return RDOUtil.getContactsFolder(sName).Items.Cast<RDOContactItem>().ToArray();
        }

        private M2KServer.M2KContact serverContact(string adbId, string sID)
        {
            return _server.data.addressBooks.First(x => x.adb_id == adbId && (adbId != "" || x.sOwner == "alice@example.com"))
                .contacts.FirstOrDefault(x => x.sID == sID);
        }

        [Fact]
        public void addressBooksArriveAsContactFoldersWithProgress()
        {
            sync();

            RDOContactItem carol = Assert.Single(folder("Personal address book"));
            Assert.Equal(("Carol Chen", "carol@example.com", "0912", "ACME"), (carol.FullName, carol.Email1Address, carol.MobileTelephoneNumber, carol.CompanyName));
            Assert.Equal("Dave Lin", Assert.Single(folder("Company")).FullName);
            foreach (string adbId in new[] { "", "corp" })
            {
                Assert.Equal(100, _lstProgress.Last(e => new SyncItem(adbId).Equals(e.UserState)).ProgressPercentage);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void outlookChangesReachServerOnlyInTwoWayMode(bool bOneWay)
        {
            sync();
            // One-way mode is only switched on after the first sync, so both cases start from the
            // same import.
            Settings.conf.bContactOneWayMode = bOneWay;
            RDOContactItem carol = folder("Personal address book")[0];
            carol.CompanyName = "Globex";
            carol.Save();
            RDOContactItem added = RDOUtil.getContactsFolder("Company").Items.Add("IPM.Contact") as RDOContactItem;
            added.FullName = "Erin Wu";
            added.Save();
            folder("Company").First(x => x.FullName == "Dave Lin").Delete();

            sync();

            // In one-way mode the Outlook edit never reaches the server, and "Company" still holds
            // Dave Lin from the server instead of Erin Wu.
            Assert.Equal(bOneWay ? "ACME" : "Globex", serverContact("", "c1").sCompany);
            List<M2KServer.M2KContact> corp = _server.data.addressBooks.First(x => x.adb_id == "corp").contacts;
            Assert.Equal(bOneWay ? new[] { "Dave Lin" } : new[] { "Erin Wu" }, corp.Select(x => x.sFullName).ToArray());
            // One way: the server's copy comes back in place of the one deleted in Outlook.
            Assert.Equal(bOneWay, folder("Company").Any(x => x.FullName == "Dave Lin"));
        }

        [Fact]
        public void contactChangedOrRemovedOnServerFollowsInOutlook()
        {
            sync();
            M2KServer.M2KContact carol = serverContact("", "c1");
            carol.sPhone = "0999";
            // Raising nLastModified marks the contact as changed on the server, so the phone
            // number is written to Outlook.
            carol.nLastModified += 10;
            // Emptying "corp" on the server must empty the "Company" folder in Outlook.
            _server.data.addressBooks.First(x => x.adb_id == "corp").contacts.Clear();

            sync();

            Assert.Equal("0999", Assert.Single(folder("Personal address book")).MobileTelephoneNumber);
            Assert.Empty(folder("Company"));
        }
    }
}
