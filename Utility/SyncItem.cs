namespace Utility
{
    /// <summary>
    /// Names what a sync progress report is about: a calendar (id and type) or an address book (id).
    /// Equal by value, so a report finds its progress row.
    /// </summary>
    public class SyncItem
    {
        public string sID;
        public M2KCalendarType? Type;

        public SyncItem(string calendarId, M2KCalendarType type)
        {
            sID = calendarId;
            Type = type;
        }

        public SyncItem(string adbId)
        {
            sID = adbId;
            Type = null;
        }

        public override bool Equals(object obj)
        {
            SyncItem item = obj as SyncItem;
            return item != null && item.sID == sID && item.Type == Type;
        }

        public override int GetHashCode()
        {
            return (sID ?? "").GetHashCode() ^ (Type.HasValue ? (int)Type.Value + 1 : 0);
        }

        public override string ToString()
        {
            return Type.HasValue ? string.Format("{0} ({1})", sID, Type.Value) : sID;
        }
    }
}
