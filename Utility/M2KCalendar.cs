using System;

namespace Utility
{
    /// <summary>
    /// Outcomes of a request to the M2K server.
    /// </summary>
    public enum M2KErrorNum
    {
        SUCCESS = 0,
        PASSWORD_EXPIRE = 1,
        API_REQUEST_ERROR = 2,
        API_RESPONSE_ERROR = 3
    }

    public enum M2KCalendarType
    {
        Personal,
        Shared,
        Public
    }

    public class M2KCalendar
    {
        public string sID;
        public string sDisplayName;
        public string sOwner;
        public string sFeeds;
        public M2KCalendarType Type;

        /// <summary>
        /// The feed names the calendar's type as its first path segment, e.g. "personal/1".
        /// </summary>
        public static M2KCalendarType getCalendarTypeFromFeed(string sFeeds)
        {
            return (M2KCalendarType)Enum.Parse(typeof(M2KCalendarType), sFeeds.Split('/')[0], true);
        }
    }

    /// <summary>
    /// One event of a server calendar.
    /// </summary>
    public class M2KEvent
    {
        public string sUID;
        public string sSummary;
        public string sLocation;
        public string sDescription;
        public DateTime dtStart;
        public DateTime dtEnd;
        public bool bAllDay;
        /// <summary>
        /// Unix seconds of the last change on the server.
        /// </summary>
        public long nLastModified;
    }
}
