// Stand-in for the Redemption library (Outlook Redemption, the COM library over Extended MAPI that reaches
// Outlook's profiles and stores). Keeps an in-memory, process-wide Outlook: one profile "Outlook" (the default)
// with a PST store holding the default Calendar and Contacts folders. Only the members the project calls, under
// the real library's names, so the same project code builds against the real interop assembly on Windows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Redemption
{
    /// <summary>
    /// Keeps every folder in Mapi.objects under its entry ID from the moment it is constructed, but
    /// puts a mail item there, and into its folder's list, only on its first Save. RDOSession finds
    /// a folder or message by entry ID and then checks that its store belongs to the logged-on
    /// profile. RDOFolder.Delete unlinks the folder from its parent and removes it, its items and
    /// its subfolders from the registry, so later lookups of those entry IDs throw
    /// MAPI_E_NOT_FOUND. Indexers on these collections are 1-based.
    /// </summary>
    public enum rdoDefaultFolders
    {
        olFolderCalendar = 9,
        olFolderContacts = 10
    }

    /// <summary>The item kinds of RDOFolder.DefaultItemType (OlItemType values).</summary>
    internal enum rdoItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1,
        olContactItem = 2
    }

    public enum TxStoreKind
    {
        skUnknown = 0,
        skPstAnsi = 1,
        skPstUnicode = 2,
        skPrimaryExchangeMailbox = 3
    }

    /// <summary>The process-wide MAPI data: profiles with their stores, and every saved object by entry ID.</summary>
    internal static class Mapi
    {
        internal const string sDefaultProfile = "Outlook";
        internal static readonly Dictionary<string, object> objects = new Dictionary<string, object>();
        internal static readonly Dictionary<string, List<RDOStore>> profiles = new Dictionary<string, List<RDOStore>>
        {
            { sDefaultProfile, new List<RDOStore> { new RDOPstStore("Outlook Data File",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook", "Outlook.pst")) } }
        };

        internal static string newEntryID()
        {
            return "00000000" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        internal static COMException notFound()
        {
            return new COMException("MAPI_E_NOT_FOUND", unchecked((int)0x8004010F));
        }
    }

    public class RDOSession
    {
        private List<RDOStore> _stores;

        public bool LoggedOn { get { return _stores != null; } }

        public RDOProfiles Profiles { get { return new RDOProfiles(); } }

        public RDOStores Stores
        {
            get
            {
                if (_stores == null) { throw new COMException("Not logged on"); }
                return new RDOStores(_stores);
            }
        }

        /// <summary>Logs on to the named profile; no name means the default profile.</summary>
        public void Logon(object ProfileName = null, object Password = null, object ShowDialog = null,
            object NewSession = null, object ParentWindowHandle = null, object NoMail = null)
        {
            string sName = ProfileName as string;
            if (string.IsNullOrEmpty(sName)) { sName = Mapi.sDefaultProfile; }
            if (!Mapi.profiles.TryGetValue(sName, out _stores)) { throw Mapi.notFound(); }
        }

        public void Logoff()
        {
            _stores = null;
        }

        public RDOFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null, object Flags = null)
        {
            RDOFolder folder = find(EntryIDFolder) as RDOFolder;
            if (folder == null || !Stores.contains(folder._store)) { throw Mapi.notFound(); }
            return folder;
        }

        public RDOMail GetMessageFromID(string EntryIDMessage, object EntryIDStore = null, object Flags = null)
        {
            RDOMail mail = find(EntryIDMessage) as RDOMail;
            if (mail == null || !Stores.contains(mail._folder._store)) { throw Mapi.notFound(); }
            return mail;
        }

        private static object find(string sEntryID)
        {
            object o;
            return sEntryID != null && Mapi.objects.TryGetValue(sEntryID, out o) ? o : null;
        }
    }

    public class RDOProfiles
    {
        private readonly List<string> _lstNames = new List<string>(Mapi.profiles.Keys);

        public int Count { get { return _lstNames.Count; } }

        /// <summary>1-based.</summary>
        public string this[object Index] { get { return _lstNames[Convert.ToInt32(Index) - 1]; } }

        public string DefaultProfileName { get { return Mapi.sDefaultProfile; } }
    }

    public class RDOStores : IEnumerable
    {
        private readonly List<RDOStore> _lstStores;

        internal RDOStores(List<RDOStore> stores) { _lstStores = stores; }

        internal bool contains(RDOStore store) { return _lstStores.Contains(store); }

        public RDOStore DefaultStore { get { return _lstStores[0]; } }

        public int Count { get { return _lstStores.Count; } }

        /// <summary>1-based.</summary>
        public RDOStore this[object Index] { get { return _lstStores[Convert.ToInt32(Index) - 1]; } }

        public IEnumerator GetEnumerator() { return _lstStores.GetEnumerator(); }
    }

    public class RDOStore
    {
        private readonly Dictionary<rdoDefaultFolders, RDOFolder> _dicDefault = new Dictionary<rdoDefaultFolders, RDOFolder>();

        internal RDOStore(string sName, TxStoreKind kind)
        {
            Name = sName;
            StoreKind = kind;
            EntryID = Mapi.newEntryID();
            IPMRootFolder = new RDOFolder("Top of Outlook data file", 0, this, null);
            _dicDefault[rdoDefaultFolders.olFolderCalendar] = IPMRootFolder.Folders.Add("Calendar", rdoDefaultFolders.olFolderCalendar);
            _dicDefault[rdoDefaultFolders.olFolderContacts] = IPMRootFolder.Folders.Add("Contacts", rdoDefaultFolders.olFolderContacts);
        }

        public string Name { get; set; }
        public string EntryID { get; }
        public TxStoreKind StoreKind { get; }
        public RDOFolder IPMRootFolder { get; }

        public RDOFolder GetDefaultFolder(rdoDefaultFolders FolderType)
        {
            RDOFolder folder;
            if (!_dicDefault.TryGetValue(FolderType, out folder)) { throw Mapi.notFound(); }
            return folder;
        }
    }

    public class RDOPstStore : RDOStore
    {
        internal RDOPstStore(string sName, string sPath) : base(sName, TxStoreKind.skPstUnicode) { PstPath = sPath; }

        public string PstPath { get; }
    }

    public class RDOFolder
    {
        internal readonly RDOStore _store;
        internal readonly RDOFolder _parent;

        internal RDOFolder(string sName, int nItemType, RDOStore store, RDOFolder parent)
        {
            Name = sName;
            DefaultItemType = nItemType;
            _store = store;
            _parent = parent;
            EntryID = Mapi.newEntryID();
            Folders = new RDOFolders(this);
            Items = new RDOItems(this);
            Mapi.objects[EntryID] = this;
        }

        public string Name { get; set; }
        public string EntryID { get; }
        public int DefaultItemType { get; }
        public RDOFolders Folders { get; }
        public RDOItems Items { get; }

        /// <summary>Deletes the folder with its items and subfolders.</summary>
        public void Delete()
        {
            if (_parent == null) { throw new COMException("MAPI_E_NO_ACCESS", unchecked((int)0x80070005)); }
            _parent.Folders._lstFolders.Remove(this);
            forget();
        }

        private void forget()
        {
            Mapi.objects.Remove(EntryID);
            foreach (RDOMail mail in Items._lstItems) { Mapi.objects.Remove(mail.EntryID); }
            foreach (RDOFolder folder in Folders._lstFolders) { folder.forget(); }
        }
    }

    public class RDOFolders : IEnumerable
    {
        private readonly RDOFolder _owner;
        internal readonly List<RDOFolder> _lstFolders = new List<RDOFolder>();

        internal RDOFolders(RDOFolder owner) { _owner = owner; }

        public int Count { get { return _lstFolders.Count; } }

        /// <summary>1-based.</summary>
        public RDOFolder this[object Index] { get { return _lstFolders[Convert.ToInt32(Index) - 1]; } }

        /// <summary>Type is an rdoDefaultFolders value: olFolderCalendar or olFolderContacts; none gives a mail folder.</summary>
        public RDOFolder Add(string Name, object Type = null)
        {
            int nItemType = (int)rdoItemType.olMailItem;
            if (Type != null && Convert.ToInt32(Type) == (int)rdoDefaultFolders.olFolderCalendar) { nItemType = (int)rdoItemType.olAppointmentItem; }
            if (Type != null && Convert.ToInt32(Type) == (int)rdoDefaultFolders.olFolderContacts) { nItemType = (int)rdoItemType.olContactItem; }
            RDOFolder folder = new RDOFolder(Name, nItemType, _owner._store, _owner);
            _lstFolders.Add(folder);
            return folder;
        }

        public IEnumerator GetEnumerator() { return _lstFolders.GetEnumerator(); }
    }

    public class RDOItems : IEnumerable
    {
        private readonly RDOFolder _owner;
        internal readonly List<RDOMail> _lstItems = new List<RDOMail>();

        internal RDOItems(RDOFolder owner) { _owner = owner; }

        public int Count { get { return _lstItems.Count; } }

        /// <summary>1-based.</summary>
        public RDOMail this[object Index] { get { return _lstItems[Convert.ToInt32(Index) - 1]; } }

        /// <summary>
        /// A new item of the given type (rdoItemType, or a message class such as "IPM.Contact"; none gives the
        /// folder's default type). It is in the folder, with an entry ID, once saved.
        /// </summary>
        public RDOMail Add(object Type = null)
        {
            int nType = Type == null ? _owner.DefaultItemType
                : Type is string ? (((string)Type).StartsWith("IPM.Appointment") ? 1 : ((string)Type).StartsWith("IPM.Contact") ? 2 : 0)
                : Convert.ToInt32(Type);
            RDOMail mail = nType == (int)rdoItemType.olAppointmentItem ? new RDOAppointmentItem()
                : nType == (int)rdoItemType.olContactItem ? new RDOContactItem() : new RDOMail("IPM.Note");
            mail._folder = _owner;
            return mail;
        }

        public IEnumerator GetEnumerator() { return _lstItems.GetEnumerator(); }
    }

    public class RDOMail
    {
        internal RDOFolder _folder;

        internal RDOMail(string sMessageClass) { MessageClass = sMessageClass; }

        public string EntryID { get; private set; }
        public string MessageClass { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime LastModificationTime { get; private set; }

        public void Save()
        {
            if (EntryID == null)
            {
                EntryID = Mapi.newEntryID();
                _folder.Items._lstItems.Add(this);
                Mapi.objects[EntryID] = this;
            }
            LastModificationTime = DateTime.Now;
        }

        public void Delete(object DeleteFlags = null)
        {
            if (EntryID == null) { return; }
            _folder.Items._lstItems.Remove(this);
            Mapi.objects.Remove(EntryID);
        }
    }

    public class RDOAppointmentItem : RDOMail
    {
        internal RDOAppointmentItem() : base("IPM.Appointment") { }

        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; }
        public bool AllDayEvent { get; set; }
    }

    public class RDOContactItem : RDOMail
    {
        internal RDOContactItem() : base("IPM.Contact") { }

        public string FullName { get; set; }
        public string Email1Address { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string CompanyName { get; set; }
    }
}
