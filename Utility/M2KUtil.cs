/*
 * Client for the M2K server's JSON API over HTTP. login builds uri from the account host,
 * optionally upgrades it to https, posts the credentials and stores the returned session. Every
 * later call goes through request, which attaches that session. request maps the outcomes to
 * M2KErrorNum. get wraps it to deserialize the answer and return null on any failure. uri, session
 * and forceConfList are shared static state, so login has to run before other calls. Without a
 * uri, request fails inside its try and returns API_REQUEST_ERROR. feed builds the "type/id" path
 * segment that the calendar calls use.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// The M2K server's HTTP + JSON calls. Calls block: callers run them on worker threads.
    /// </summary>
    public static class M2KUtil
    {
        public static Uri uri;
        /// <summary>
        /// "&lt;token&gt;.&lt;email&gt;:&lt;rest&gt;", sent with every call after login.
        /// </summary>
        public static string session;
        /// <summary>
        /// Keys of the settings the server forces (the names NotifyIconHandler hides).
        /// </summary>
        public static List<string> forceConfList = new List<string>();

        /// <summary>
        /// One client is shared by all calls. A call that exceeds 60 seconds throws inside request
        /// and yields API_REQUEST_ERROR.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient() { Timeout = TimeSpan.FromSeconds(60) };

        public static void enforceUriToHttps()
        {
            if (uri == null || uri.Scheme == Uri.UriSchemeHttps)
            {
                return;
            }
            UriBuilder builder = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps };
            if (uri.IsDefaultPort)
            {
                builder.Port = -1;
            }
            uri = builder.Uri;
        }

        /// <summary>
        /// Signs in with sEmail (the account as typed on the account page, the session's address after it) and keeps the session.
        /// </summary>
        public static M2KErrorNum login()
        {
            // The session is cleared first, so the login request carries no old session and a
            // failed login leaves none behind.
            session = null;
            string sHost = Settings.account.sHost ?? "";
            if (!Uri.TryCreate(sHost.Contains("://") ? sHost : "http://" + sHost, UriKind.Absolute, out uri))
            {
                return M2KErrorNum.API_REQUEST_ERROR;
            }
            if (Settings.conf.bEncryptedConnectionMode)
            {
                enforceUriToHttps();
            }
            M2KErrorNum nResult = request(HttpMethod.Post, "api/login", new { account = Settings.account.sEmail, password = Settings.account.sPassword }, out JToken answer);
            if (nResult != M2KErrorNum.SUCCESS)
            {
                return nResult;
            }
            // A missing key gives a null session, as does an answer that is not an object, and
            // either returns API_RESPONSE_ERROR.
            string sSession = (string)(answer as JObject)?["session"];
            if (string.IsNullOrEmpty(sSession))
            {
                return M2KErrorNum.API_RESPONSE_ERROR;
            }
            session = sSession;
            return M2KErrorNum.SUCCESS;
        }

        public static List<M2KCalendar> getCalendarsByType(M2KCalendarType type)
        {
            // The type is lowercased, so Shared queries "type=shared".
            return get<List<M2KCalendar>>("api/calendars?type=" + type.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Times are the calendar's wall-clock times as the server gives them.
        /// </summary>
        public static List<M2KEvent> getEvents(M2KCalendar calendar)
        {
            // For example, a Personal calendar with id "a b" reads
            // "api/calendars/personal/a%20b/events".
            return get<List<M2KEvent>>($"api/calendars/{feed(calendar.Type, calendar.sID)}/events");
        }

        public static bool modifyCalendarName(CalendarStatus calendarStatus, M2KCalendar calendar, string newName)
        {
            // The path comes from the stored status if one is given, and from the server calendar
            // otherwise.
            string sPath = calendarStatus != null ? feed(calendarStatus.nType, calendarStatus.sM2KCalendarID) : feed(calendar.Type, calendar.sID);
            if (request(HttpMethod.Put, "api/calendars/" + sPath, new { sDisplayName = newName }, out _) != M2KErrorNum.SUCCESS)
            {
                return false;
            }
            // The local name changes only after the server accepts the rename.
            if (calendar != null)
            {
                calendar.sDisplayName = newName;
            }
            return true;
        }

        /// <summary>
        /// Writes the server's forced settings into Settings.conf and lists their keys in forceConfList.
        /// </summary>
        public static void setConfByServer()
        {
            // A null result means the request or the conversion failed. The method returns before
            // clearing, so the previous forceConfList is kept.
            JObject forced = get<JObject>("api/settings");
            if (forced == null)
            {
                return;
            }
            forceConfList.Clear();
            foreach (JProperty property in forced.Properties())
            {
                // The server key "nSyncIntervalIndex" sets the field nCalendarSyncIntervalIndex,
                // but forceConfList records the server's key.
                string sField = property.Name == "nSyncIntervalIndex" ? "nCalendarSyncIntervalIndex" : property.Name;
                // Matching is by exact public field name. Names with no field are logged and
                // skipped.
                FieldInfo field = typeof(Settings.Configuration).GetField(sField);
                if (field == null)
                {
                    Log.Write(LogLevel.Warn, "Unknown forced setting {0}", property.Name);
                    continue;
                }
                // The JSON value is converted to the field's own type before it is set on
                // Settings.conf.
                field.SetValue(Settings.conf, property.Value.ToObject(field.FieldType));
                forceConfList.Add(property.Name);
            }
        }

        /// <summary>
        /// A GET whose JSON answer is read as T; default (null) on any failure.
        /// </summary>
        public static T get<T>(string sPath) where T : class
        {
            try
            {
                // Conversion errors in ToObject are caught below, so the caller sees only null.
                return request(HttpMethod.Get, sPath, null, out JToken answer) == M2KErrorNum.SUCCESS ? answer.ToObject<T>() : null;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Read answer of {0} failed, exception: {1}", sPath, e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Sends one call (session and user agent included; body as JSON) and reads its JSON answer.
        /// 401 gives PASSWORD_EXPIRE, no connection or a 5xx API_REQUEST_ERROR, other failures API_RESPONSE_ERROR.
        /// </summary>
        public static M2KErrorNum request(HttpMethod method, string sPath, object body, out JToken answer)
        {
            answer = null;
            HttpResponseMessage response;
            string sText;
            try
            {
                HttpRequestMessage message = new HttpRequestMessage(method, uri.AbsoluteUri.TrimEnd('/') + "/" + sPath);
                // Adding without validation keeps a user agent that fails the header's parse rules
                // from throwing.
                message.Headers.TryAddWithoutValidation("User-Agent", Util.userAgent);
                if (session != null)
                {
                    message.Headers.Add("X-M2K-Session", session);
                }
                if (body != null)
                {
                    message.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }
                // Blocks until the answer arrives. Network errors and timeouts are caught below.
                response = _client.SendAsync(message).GetAwaiter().GetResult();
                sText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Request {0} {1} failed, exception: {2}", method, sPath, e.ToString());
                return M2KErrorNum.API_REQUEST_ERROR;
            }
            // 401 is checked before parsing, so it is reported even if the body is not JSON.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Log.Write(LogLevel.Warn, "Request {0} {1} unauthorized", method, sPath);
                return M2KErrorNum.PASSWORD_EXPIRE;
            }
            // Server errors count as request errors no matter what body they carry.
            if ((int)response.StatusCode >= 500)
            {
                Log.Write(LogLevel.Error, "Request {0} {1}: server error {2}", method, sPath, (int)response.StatusCode);
                return M2KErrorNum.API_REQUEST_ERROR;
            }
            try
            {
                // An empty or non-JSON body gives API_RESPONSE_ERROR, even with a 2xx status.
                answer = JToken.Parse(sText);
            }
            catch (JsonException)
            {
                Log.Write(LogLevel.Error, "Request {0} {1}: unreadable answer", method, sPath);
                return M2KErrorNum.API_RESPONSE_ERROR;
            }
            // A JSON error body with a status other than 401 or 5xx is logged in full.
            if (!response.IsSuccessStatusCode)
            {
                Log.Write(LogLevel.Error, "Request {0} {1}: status {2}, {3}", method, sPath, (int)response.StatusCode, sText);
                return M2KErrorNum.API_RESPONSE_ERROR;
            }
            return M2KErrorNum.SUCCESS;
        }

        /// <summary>
        /// Builds the path segment from the lowercased type and the escaped id, for example
        /// "public/x%2Fy" for id "x/y".
        /// </summary>
        private static string feed(M2KCalendarType type, string sID)
        {
            return type.ToString().ToLowerInvariant() + "/" + Uri.EscapeDataString(sID);
        }
    }
}
