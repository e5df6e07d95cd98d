// Stand-in for the M2K mail server: the HTTP + JSON calls that Utility.M2KUtil and
// M2KContactLibrary.M2KAPI make (login, calendars, events, calendar rename, forced settings,
// address books and contacts), served on loopback from a JSON data file and kept in memory.
// Usage: M2KServer <data.json> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace M2KServer
{
    public class M2KAccount
    {
        public string sEmail;
        public string sEmployeeID;
        public string sPassword;
    }

    public class M2KEvent
    {
        public string sUID;
        public string sSummary;
        public string sLocation;
        public string sDescription;
        public DateTime dtStart;
        public DateTime dtEnd;
        public bool bAllDay;
        public long nLastModified;
    }

    /// <summary>
    /// Type is "Personal" (seen by its owner), "Shared" (seen by its members) or "Public" (seen by all).
    /// </summary>
    public class M2KCalendar
    {
        public string sID;
        public string Type;
        public string sOwner;
        public string sDisplayName;
        public List<string> members = new List<string>();
        public List<M2KEvent> events = new List<M2KEvent>();
    }

    public class M2KContact
    {
        public string sID;
        public string sFullName;
        public string sEmail;
        public string sPhone;
        public string sCompany;
        public long nLastModified;
    }

    /// <summary>
    /// adb_id "" is each user's personal book (sOwner set); a book without sOwner is seen by all.
    /// </summary>
    public class M2KAddressBook
    {
        public string adb_id;
        public string adb_name;
        public string sOwner;
        public List<M2KContact> contacts = new List<M2KContact>();
    }

    public class M2KData
    {
        public List<M2KAccount> accounts = new List<M2KAccount>();
        public List<M2KCalendar> calendars = new List<M2KCalendar>();
        public List<M2KAddressBook> addressBooks = new List<M2KAddressBook>();
        public JObject forcedSettings = new JObject();
    }

    /// <summary>
    /// The server. Requests are served one at a time; tests change data between client calls.
    /// </summary>
    public class M2KServerHost
    {
        public M2KData data;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();

        public M2KServerHost(string sDataPath, int nPort)
        {
            data = JsonConvert.DeserializeObject<M2KData>(File.ReadAllText(sDataPath));
            _listener.Prefixes.Add($"http://127.0.0.1:{nPort}/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                int nStatus = 200;
                object answer;
                try { answer = handle(ctx.Request, ref nStatus); }
                catch (Exception e) { nStatus = 400; answer = new { error = e.Message }; }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer ?? new { }));
                ctx.Response.StatusCode = nStatus;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private object handle(HttpListenerRequest req, ref int nStatus)
        {
            string[] path = req.Url.AbsolutePath.Trim('/').Split('/');
            string sMethod = req.HttpMethod;
            JObject body = req.HasEntityBody ? JObject.Parse(new StreamReader(req.InputStream).ReadToEnd()) : null;

            if (sMethod == "POST" && path.SequenceEqual(new[] { "api", "login" }))
            {
                string sName = (string)body["account"];
                M2KAccount account = data.accounts.Find(a => (a.sEmail == sName || a.sEmployeeID == sName) && !string.IsNullOrEmpty(sName));
                if (account == null || account.sPassword != (string)body["password"])
                {
                    nStatus = 401;
                    return new { error = "wrong account or password" };
                }
                string sSession = $"{Guid.NewGuid():N}.{account.sEmail}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                _sessions[sSession] = account.sEmail;
                return new { session = sSession };
            }

            string sSessionHeader = req.Headers["X-M2K-Session"];
            if (sSessionHeader == null || !_sessions.TryGetValue(sSessionHeader, out string sUser))
            {
                nStatus = 401;
                return new { error = "bad session" };
            }

            if (path.Length >= 2 && path[0] == "api" && path[1] == "calendars")
            {
                if (path.Length == 2 && sMethod == "GET")
                {
                    return data.calendars.Where(c => c.Type.Equals(req.QueryString["type"], StringComparison.OrdinalIgnoreCase) && visible(c, sUser))
                        .Select(c => new { c.sID, c.sDisplayName, c.sOwner, sFeeds = feed(c), c.Type });
                }
                M2KCalendar calendar = path.Length >= 4
                    ? data.calendars.Find(c => c.Type.Equals(path[2], StringComparison.OrdinalIgnoreCase) && c.sID == path[3] && visible(c, sUser))
                    : null;
                if (calendar != null && path.Length == 5 && path[4] == "events" && sMethod == "GET")
                {
                    return calendar.events;
                }
                if (calendar != null && path.Length == 4 && sMethod == "PUT" && calendar.Type != "Public")
                {
                    calendar.sDisplayName = (string)body["sDisplayName"];
                    return null;
                }
            }
            else if (path.SequenceEqual(new[] { "api", "settings" }) && sMethod == "GET")
            {
                return data.forcedSettings;
            }
            else if (path.SequenceEqual(new[] { "api", "addressbooks" }) && sMethod == "GET")
            {
                return data.addressBooks.Where(b => visible(b, sUser)).Select(b => new { b.adb_id, b.adb_name });
            }
            else if (path.SequenceEqual(new[] { "api", "contacts" }))
            {
                M2KAddressBook book = data.addressBooks.Find(b => b.adb_id == (req.QueryString["adb"] ?? "") && visible(b, sUser));
                string sID = req.QueryString["id"];
                M2KContact contact = book?.contacts.Find(c => c.sID == sID);
                long nNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (book != null && sMethod == "GET")
                {
                    return book.contacts;
                }
                if (book != null && sMethod == "POST")
                {
                    contact = body.ToObject<M2KContact>();
                    contact.sID = Guid.NewGuid().ToString("N");
                    contact.nLastModified = nNow;
                    book.contacts.Add(contact);
                    return new { sID = contact.sID };
                }
                if (contact != null && sMethod == "PUT")
                {
                    M2KContact changed = body.ToObject<M2KContact>();
                    changed.sID = sID;
                    changed.nLastModified = nNow;
                    book.contacts[book.contacts.IndexOf(contact)] = changed;
                    return null;
                }
                if (contact != null && sMethod == "DELETE")
                {
                    book.contacts.Remove(contact);
                    return null;
                }
            }
            nStatus = 404;
            return new { error = "not found" };
        }

        private static string feed(M2KCalendar c)
        {
            return c.Type.ToLowerInvariant() + "/" + c.sID;
        }

        private static bool visible(M2KCalendar c, string sUser)
        {
            return c.Type == "Public" || (c.Type == "Personal" && c.sOwner == sUser) || (c.Type == "Shared" && c.members.Contains(sUser));
        }

        private static bool visible(M2KAddressBook b, string sUser)
        {
            return string.IsNullOrEmpty(b.sOwner) || b.sOwner == sUser;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            new M2KServerHost(args[0], int.Parse(args[1])).Start();
            Console.WriteLine($"M2K stand-in server on http://127.0.0.1:{args[1]}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
