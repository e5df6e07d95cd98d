/*
 * Syncs each configured address book between the server and Outlook contacts in two passes, with
 * rows of ContactSyncStatus linking each server contact to its Outlook item. doSync fetches the
 * server's address books once and runs syncAddressBook for each configured id that the server
 * lists. syncAddressBook loads that book's status rows into one in-memory list that both passes
 * share. In two-way mode, sendOutlookChanges runs first and pushes Outlook-side deletions, edits
 * and additions. The server pass then writes new or newer contacts into Outlook, saves their rows,
 * and removes items whose contacts left the server. Progress is reported at 50 and 100 per book.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Redemption;
using Utility;

namespace M2KContactLibrary
{
    /// <summary>
    /// Brings each address book of Settings.syncData.adbList into an Outlook contacts folder; unless
    /// Settings.conf.bContactOneWayMode, contacts added, changed or deleted in Outlook go back to the server first.
    /// </summary>
    public class ContactSynchronizer
    {
        /// <summary>
        /// The folder name of the personal address book (adb_id "").
        /// </summary>
        public string defaultName;
        /// <summary>
        /// Used to read, insert, update and delete the status rows during both passes.
        /// </summary>
        private readonly ContactSyncStatus _status;
        /// <summary>
        /// May be null, in which case no progress is reported.
        /// </summary>
        private readonly BackgroundWorker _worker;

        public ContactSynchronizer(ContactSyncStatus status, BackgroundWorker worker)
        {
            _status = status;
            _worker = worker;
        }

        public void doSync()
        {
            // A null list is treated as a failed request, and no address book is synced.
            M2KAddressBook[] adbList = M2KAPI.getAddressBookList();
            if (adbList == null)
            {
                Log.Write(LogLevel.Error, "Cannot get address books from server");
                return;
            }

            // Iterates the configured ids rather than the server's list, so books the user has not
            // chosen are never touched.
            foreach (string adbId in Settings.syncData.adbList)
            {
                M2KAddressBook adb = Array.Find(adbList, x => x.adb_id == adbId);
                if (adb == null)
                {
                    // A configured id that the server no longer lists is skipped without a log
                    // entry.
                    continue;
                }

                // A failed address book is only logged; its row stays below 100 and the others still sync.
                try
                {
                    syncAddressBook(adb);
                }
                catch (Exception e)
                {
                    Log.Write(LogLevel.Error, "Sync address book {0} failed, exception: {1}", adb.adb_id, e.ToString());
                }
            }
        }

        private void syncAddressBook(M2KAddressBook adb)
        {
            // The personal book (adb_id "") uses defaultName as its folder name, and every other
            // book uses its server name.
            RDOFolder folder = RDOUtil.getContactsFolder(adb.adb_id == "" ? defaultName : adb.adb_name);
            List<ContactStatus> statusList = _status.getContactStatusList(adb.adb_id);

            if (!Settings.conf.bContactOneWayMode)
            {
                sendOutlookChanges(adb.adb_id, folder, statusList);
            }
            // The 50 mark is reported even in one-way mode, when the first pass is skipped.
            reportProgress(adb.adb_id, 50);

            List<M2KContact> contacts = M2KAPI.getContactList(adb.adb_id);
            // Returning here also skips the removal loop, so a failed fetch never deletes Outlook
            // items or rows.
            if (contacts == null)
            {
                Log.Write(LogLevel.Error, "Cannot get contacts of address book {0}", adb.adb_id);
                return;
            }

            foreach (M2KContact contact in contacts)
            {
                ContactStatus status = statusList.Find(x => x.sM2KContactID == contact.sID);
                RDOContactItem item = status == null ? null : RDOUtil.getItemByEntryID(status.sRDOEntryID) as RDOContactItem;
                // A contact is skipped only if its Outlook item still exists and the server time
                // is not newer. For example, a stored 1700 and a server 1700 skip, while a server
                // 1750 rewrites.
                if (item != null && contact.nLastModified <= status.nLastModified)
                {
                    continue;
                }

                // New on the server, changed there, or gone from Outlook while only the server counts.
                item = item ?? folder.Items.Add("IPM.Contact") as RDOContactItem;
                // Only these four fields are copied, and other fields of an existing item keep
                // their Outlook values.
                item.FullName = contact.sFullName;
                item.Email1Address = contact.sEmail;
                item.MobileTelephoneNumber = contact.sPhone;
                item.CompanyName = contact.sCompany;
                // The item is saved before its EntryID and LastModificationTime are read for the
                // row below.
                item.Save();

                if (status == null)
                {
                    status = new ContactStatus() { sAdbID = adb.adb_id, sM2KContactID = contact.sID };
                    statusList.Add(status);
                }
                status.sRDOEntryID = item.EntryID;
                status.nLastModified = contact.nLastModified;
                // Storing the ticks as they stand after the save lets sendOutlookChanges treat any
                // later difference as an edit made in Outlook.
                status.nRDOLastModified = item.LastModificationTime.Ticks;
                // An id of 0 means the row was never stored, and insertContactStatus fills the id
                // in. Rows added by sendOutlookChanges already have one, so they are updated.
                if (status.nContactStatusDbID == 0)
                {
                    _status.insertContactStatus(status);
                }
                else
                {
                    _status.updateContactStatus(status);
                }
            }

            // Removed on the server: the Outlook item goes too.
            foreach (ContactStatus status in statusList)
            {
                // Checks every row, including those kept from earlier syncs, against the server
                // list just fetched.
                if (!contacts.Exists(x => x.sID == status.sM2KContactID))
                {
                    RDOUtil.removeItem(status.sRDOEntryID);
                    _status.deleteContactStatus(status);
                }
            }

            reportProgress(adb.adb_id, 100);
        }

        /// <summary>
        /// Sends contacts deleted, changed or added in Outlook to the server.
        /// </summary>
        private void sendOutlookChanges(string adbId, RDOFolder folder, List<ContactStatus> statusList)
        {
            // Iterates over a copy, because rows are removed from statusList inside the loop.
            foreach (ContactStatus status in statusList.ToArray())
            {
                RDOContactItem item = RDOUtil.getItemByEntryID(status.sRDOEntryID) as RDOContactItem;
                if (item == null)
                {
                    // The row is dropped only if the server deletion succeeds. Otherwise it stays,
                    // and the server pass recreates the item if the contact still exists there.
                    if (M2KAPI.deleteContact(adbId, status.sM2KContactID))
                    {
                        _status.deleteContactStatus(status);
                        statusList.Remove(status);
                    }
                }
                else if (status.nRDOLastModified != item.LastModificationTime.Ticks)
                {
                    // The row is left unchanged here. Its times are refreshed only if the server
                    // pass below rewrites the item.
                    M2KAPI.updateContact(adbId, toM2KContact(item, status.sM2KContactID));
                }
            }

            // A contact item whose EntryID matches no row is treated as added in Outlook.
            foreach (RDOMail mail in folder.Items)
            {
                RDOContactItem item = mail as RDOContactItem;
                // Items that are not contacts are skipped, as are items that already have a row.
                if (item == null || statusList.Exists(x => x.sRDOEntryID == item.EntryID))
                {
                    continue;
                }

                // A null id lets the server assign one. On a null result the item stays without a
                // row and is offered again at the next sync.
                string sID = M2KAPI.addContact(adbId, toM2KContact(item, null));
                if (sID != null)
                {
                    // nLastModified 0: the server's copy is written back below, which records both times.
                    ContactStatus status = new ContactStatus() { sAdbID = adbId, sM2KContactID = sID, sRDOEntryID = item.EntryID };
                    _status.insertContactStatus(status);
                    statusList.Add(status);
                }
            }
        }

        /// <summary>
        /// Carries the same four fields that syncAddressBook writes into Outlook.
        /// </summary>
        private static M2KContact toM2KContact(RDOContactItem item, string sID)
        {
            return new M2KContact()
            {
                sID = sID,
                sFullName = item.FullName,
                sEmail = item.Email1Address,
                sPhone = item.MobileTelephoneNumber,
                sCompany = item.CompanyName
            };
        }

        /// <summary>
        /// ReportProgress throws unless the worker is set to report progress, hence the check.
        /// </summary>
        private void reportProgress(string adbId, int percent)
        {
            if (_worker != null && _worker.WorkerReportsProgress)
            {
                _worker.ReportProgress(percent, new SyncItem(adbId));
            }
        }
    }
}
