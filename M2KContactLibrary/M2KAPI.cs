/*
 * Wraps the M2K server's address book and contact calls: each method builds a relative path and
 * hands it to M2KUtil's get or request. The contacts helper composes the path for one address
 * book, plus one contact when an id is given. Writes report true or an id only when the request
 * returns M2KErrorNum.SUCCESS.
 */
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Utility;

namespace M2KContactLibrary
{
    public class M2KAddressBook
    {
        /// <summary>
        /// "" is the personal address book.
        /// </summary>
        public string adb_id;
        public string adb_name;
    }

    public class M2KContact
    {
        public string sID;
        public string sFullName;
        public string sEmail;
        public string sPhone;
        public string sCompany;
        /// <summary>
        /// Unix seconds of the last change on the server.
        /// </summary>
        public long nLastModified;
    }

    /// <summary>
    /// The M2K server's address book calls, over M2KUtil's session.
    /// </summary>
    public static class M2KAPI
    {
        public static M2KAddressBook[] getAddressBookList()
        {
            return M2KUtil.get<M2KAddressBook[]>("api/addressbooks");
        }

        public static List<M2KContact> getContactList(string adbId)
        {
            return M2KUtil.get<List<M2KContact>>(contacts(adbId, null));
        }

        /// <summary>
        /// The new contact's id, or null on failure.
        /// </summary>
        public static string addContact(string adbId, M2KContact contact)
        {
            // On success the reply must be a JSON object whose sID field is the new id; a reply of
            // any other shape also gives null.
            return M2KUtil.request(HttpMethod.Post, contacts(adbId, null), contact, out JToken answer) == M2KErrorNum.SUCCESS
                ? (string)(answer as JObject)?["sID"] : null;
        }

        public static bool updateContact(string adbId, M2KContact contact)
        {
            return M2KUtil.request(HttpMethod.Put, contacts(adbId, contact.sID), contact, out _) == M2KErrorNum.SUCCESS;
        }

        public static bool deleteContact(string adbId, string contactId)
        {
            return M2KUtil.request(HttpMethod.Delete, contacts(adbId, contactId), null, out _) == M2KErrorNum.SUCCESS;
        }

        private static string contacts(string adbId, string contactId)
        {
            // A null adbId becomes the empty id of the personal address book, and both ids are
            // URI-escaped. For example, adbId "a b" with contactId "7" gives
            // api/contacts?adb=a%20b&id=7.
            string sPath = "api/contacts?adb=" + System.Uri.EscapeDataString(adbId ?? "");
            return contactId == null ? sPath : sPath + "&id=" + System.Uri.EscapeDataString(contactId);
        }
    }
}
