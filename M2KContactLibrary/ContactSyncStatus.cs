using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Utility;

namespace M2KContactLibrary
{
    /// <summary>
    /// Which server contact of which address book belongs to which Outlook contact item.
    /// </summary>
    public class ContactStatus
    {
        public int nContactStatusDbID;
        public string sAdbID;
        public string sM2KContactID;
        public string sRDOEntryID;
        /// <summary>
        /// The server's change time (unix seconds) that the Outlook item holds.
        /// </summary>
        public long nLastModified;
        /// <summary>
        /// The Outlook item's LastModificationTime ticks when the last sync wrote it; another value means a change in Outlook.
        /// </summary>
        public long nRDOLastModified;
    }

    /// <summary>
    /// The contacts' status, kept in the status database; the old JSON file "contact_sync_status" (an object of
    /// ContactStatus by id) is read only for the migration.
    /// </summary>
    public class ContactSyncStatus
    {
        private readonly string _sOldFilePath;
        private Dictionary<string, ContactStatus> _oldStatus = new Dictionary<string, ContactStatus>();

        public ContactSyncStatus(string oldFilePath)
        {
            _sOldFilePath = oldFilePath;
        }

        public void load()
        {
            if (File.Exists(_sOldFilePath))
            {
                _oldStatus = JsonConvert.DeserializeObject<Dictionary<string, ContactStatus>>(File.ReadAllText(_sOldFilePath))
                    ?? new Dictionary<string, ContactStatus>();
            }
        }

        public List<string> getIdList()
        {
            return _oldStatus.Keys.ToList();
        }

        public void saveContactStatusToDb(string id)
        {
            insertContactStatus(_oldStatus[id]);
        }

        public List<ContactStatus> getContactStatusList(string adbId)
        {
            List<ContactStatus> list = new List<ContactStatus>();
            using (SqliteCommand cmd = StatusDatabase.command("SELECT nContactStatusDbID, sAdbID, sM2KContactID, sRDOEntryID, nLastModified, nRDOLastModified FROM ContactStatus WHERE sAdbID = @p0", adbId))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(new ContactStatus()
                    {
                        nContactStatusDbID = reader.GetInt32(0),
                        sAdbID = reader.GetString(1),
                        sM2KContactID = reader.GetString(2),
                        sRDOEntryID = reader.IsDBNull(3) ? null : reader.GetString(3),
                        nLastModified = reader.GetInt64(4),
                        nRDOLastModified = reader.GetInt64(5)
                    });
                }
            }
            return list;
        }

        public void insertContactStatus(ContactStatus status)
        {
            status.nContactStatusDbID = StatusDatabase.insert("INSERT INTO ContactStatus (sAdbID, sM2KContactID, sRDOEntryID, nLastModified, nRDOLastModified) VALUES (@p0, @p1, @p2, @p3, @p4)",
                status.sAdbID ?? "", status.sM2KContactID, status.sRDOEntryID, status.nLastModified, status.nRDOLastModified);
        }

        public void updateContactStatus(ContactStatus status)
        {
            StatusDatabase.execute("UPDATE ContactStatus SET sRDOEntryID = @p0, nLastModified = @p1, nRDOLastModified = @p2 WHERE nContactStatusDbID = @p3",
                status.sRDOEntryID, status.nLastModified, status.nRDOLastModified, status.nContactStatusDbID);
        }

        public void deleteContactStatus(ContactStatus status)
        {
            StatusDatabase.execute("DELETE FROM ContactStatus WHERE nContactStatusDbID = @p0", status.nContactStatusDbID);
        }
    }
}
