/*
 * Singleton that keeps the session, screen selections and downloaded lists, and turns list names
 * into JSON queries sent through DataManager. EnqueueRequest adds a name to a pending queue unless
 * its list is cached. StartNextRequest sends the head of the queue only while nothing is in
 * flight, retrying on a timer when DataManager refuses it. QueryFinished parses each reply into
 * the matching list, marks it cached, relays it to every registered caller and then starts the
 * next request. m_lock guards the queue, the cache set, the in-flight name and the company
 * settings.
 */
using Ixreza.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

namespace Ixreza
{
    // Holds the session and the cached lists, runs the GET_* requests one at a time and passes each reply on to the callers.
    public class AppManager : IWebQueryCallable
    {
        /// <summary>
        /// Each name is both the "action" sent to the server and the query key that QueryFinished
        /// and the callers receive; names starting with get_user_ are sent with user credentials.
        /// </summary>
        public const string GET_CLASSROOMS = "get_classrooms";
        public const string GET_RESERVATIONS = "get_reservations";
        public const string GET_HOLIDAYS = "get_holidays";
        public const string GET_USERS = "get_users";
        public const string GET_NOTIFICATIONS = "get_notifications";
        public const string GET_FAV_NOTIFICATIONS = "get_fav_notifications";
        public const string GET_USER_CLASSROOMS = "get_user_classrooms";
        public const string GET_USER_RESERVATIONS = "get_user_reservations";
        public const string GET_USER_NOTIFICATIONS = "get_user_notifications";

        /// <summary>
        /// Created on first access; the constructor is private, so all code shares this one object.
        /// </summary>
        public static AppManager GetInstance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new AppManager();
                }
                return m_instance;
            }
        }

        AppManager()
        {
        }

        //-----------------------------------------------------------------------------
        // Device, configuration and saved data

        public void Init(string deviceId, string model)
        {
            m_deviceId = deviceId;
            m_deviceModel = model;
            // Only the exact, case-sensitive "android" gives type 1; any other model gives 2.
            m_notificationType = model == "android" ? 1 : 2;
            // A missing or unreadable file leaves the defaults, because LoadUserInfo swallows
            // every exception.
            LoadUserInfo();
        }

        public string GetDeviceId() { return m_deviceId; }
        public string GetDeviceModel() { return m_deviceModel; }
        public int GetNotificationType() { return m_notificationType; }
        public GlobalConfig GetGlobalConfig() { return m_globalConfig; }
        public AppConfig GetAppConfig() { return m_appConfig; }
        public PushConfig GetPushConfig() { return m_pushConfig; }

        public void UpdatePushConfig(string token)
        {
            m_pushConfig.token = token;
            // The token is written to disk at once, together with any remembered credentials.
            SaveUserInfo();
        }

        // The saved data file: IXREZA_DATA_DIR, else the user's local app data folder
        public static string GetDataFile()
        {
            // Only an unset variable falls back to the local app data folder.
            string dir = Environment.GetEnvironmentVariable("IXREZA_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixreza");
            return Path.Combine(dir, "user.json");
        }

        /// <summary>
        /// Shape of user.json; the field names become the JSON keys.
        /// </summary>
        class SavedData
        {
            public bool remember;
            public string email = "";
            public string password = "";
            public string token = "";
        }

        void LoadUserInfo()
        {
            try
            {
                // A file holding JSON null deserializes to null and is treated like a missing
                // file.
                SavedData data = File.Exists(GetDataFile()) ? JsonConvert.DeserializeObject<SavedData>(File.ReadAllText(GetDataFile())) : null;
                if (data != null)
                {
                    m_bRemember = data.remember;
                    // Null fields in the file become empty strings.
                    m_userId = data.email ?? "";
                    m_userPass = data.password ?? "";
                    // A token already set before loading, for example by UpdatePushConfig, wins
                    // over the saved one.
                    m_pushConfig.token = string.IsNullOrEmpty(m_pushConfig.token) ? data.token ?? "" : m_pushConfig.token;
                }
            }
            catch (Exception)
            {
            }
        }

        public void SaveUserInfo()
        {
            // The token is always saved; email and password are kept only when remember is on, and
            // otherwise are written as empty strings, wiping earlier remembered ones.
            SavedData data = new SavedData { remember = m_bRemember, token = m_pushConfig.token ?? "" };
            if (m_bRemember)
            {
                data.email = m_userId;
                data.password = m_userPass;
            }
            try
            {
                // Creates the folder on the first save; write failures are dropped, so they only
                // show as missing data on the next start.
                Directory.CreateDirectory(Path.GetDirectoryName(GetDataFile()));
                File.WriteAllText(GetDataFile(), JsonConvert.SerializeObject(data));
            }
            catch (Exception)
            {
            }
        }

        public void StoreDeviceLogin()
        {
            SaveUserInfo();
        }

        //-----------------------------------------------------------------------------
        // User session

        public bool IsRememberEnabled() { return m_bRemember; }
        public void SetRememberEnabled(bool enabled) { m_bRemember = enabled; }

        public void SetUserInfo(string email, string password)
        {
            m_userId = email ?? "";
            m_userPass = password ?? "";
            // A temporal password pending for the previous user is discarded.
            m_temporalPass = "";
            // The lists fetched for the last user are not this one's
            ForceUpdate(GET_USER_RESERVATIONS);
            ForceUpdate(GET_USER_NOTIFICATIONS);
        }

        public string GetUserId() { return m_userId; }
        public string GetUserPass() { return m_userPass; }

        public void SetUserData(string name, string surname, string phone, int status)
        {
            m_userName = name ?? "";
            m_userSurname = surname ?? "";
            m_userPhone = phone ?? "";
            m_userStatus = status;
        }

        public string GetUserName() { return m_userName; }
        public string GetUserSurname() { return m_userSurname; }
        public string GetUserPhone() { return m_userPhone; }
        public int GetUserStatus() { return m_userStatus; }

        public void SetTemporalPassword(string password) { m_temporalPass = password ?? ""; }
        public string GetTemporalPassword() { return m_temporalPass; }

        /// <summary>
        /// Only a non-empty temporal password replaces the stored one; it is cleared afterwards, so
        /// a second call changes nothing.
        /// </summary>
        public void ApplyTemporalPassword()
        {
            if (!string.IsNullOrEmpty(m_temporalPass))
            {
                m_userPass = m_temporalPass;
                m_temporalPass = "";
            }
        }

        /// <summary>
        /// Name and code are sent as "identification" and "session" in every request not starting
        /// with get_user_.
        /// </summary>
        public void UpdateEmployeeData(string name, string code)
        {
            m_employeeName = name ?? "";
            m_employeeCode = code ?? "";
        }

        public string GetEmployeeName() { return m_employeeName; }
        public string GetEmployeeCode() { return m_employeeCode; }

        public void SetSelectedClassroom(int id) { m_selectedClassroom = id; }
        public int GetSelectedClassroom() { return m_selectedClassroom; }
        public void SetReservationDate(DateTime date) { m_reservationDate = date; }
        public DateTime GetReservationDate() { return m_reservationDate; }
        public void SetReservationId(int id) { m_reservationId = id; }
        public int GetCurrentReservationId() { return m_reservationId; }
        public void SetMessageId(int id) { m_messageId = id; }
        public int GetCurrentMessageId() { return m_messageId; }
        public void SetRecomendationId(int id) { m_recomendationId = id; }
        public int GetCurrentRecomendationId() { return m_recomendationId; }
        /// <summary>
        /// Null becomes an empty info, so m_calendarInfo itself is never null.
        /// </summary>
        public void SetCalendarInfo(UserCalendarInfo info) { m_calendarInfo = info ?? new UserCalendarInfo(); }

        //-----------------------------------------------------------------------------
        // Company settings (set from DataManager's settings thread)

        public void SetCompanySettings(List<CompanySettingInfo> settings)
        {
            lock (m_lock)
            {
                // The list is swapped under the lock because GetCompanySettings may read it from
                // another thread.
                m_companySettings = settings ?? new List<CompanySettingInfo>();
            }
            // The reply is serialized from the argument, so a null list is relayed as JSON null
            // while an empty list is stored.
            string result = JsonConvert.SerializeObject(settings);
            // Callers are told on the main thread, as with QueryFinished replies.
            Device.BeginInvokeOnMainThread(() => PassOn("company_settings", (int)ErrorCode.OK, result));
        }

        public string GetCompanySettings(string name)
        {
            lock (m_lock)
            {
                CompanySettingInfo setting = m_companySettings.Find(s => s.name == name);
                // An unknown name or a null value gives "".
                return setting != null && setting.value != null ? setting.value : "";
            }
        }

        public bool CheckCompanySettings(string name)
        {
            // "1", "true" or " TRUE " count as on; anything else, including a missing setting, is
            // off.
            string value = GetCompanySettings(name).Trim().ToLower();
            return value == "1" || value == "true";
        }

        //-----------------------------------------------------------------------------
        // Callers and requests

        public void AddCaller(IWebQueryCallable caller)
        {
            // Duplicate registrations are ignored, so each caller gets a reply once.
            if (!m_callers.Contains(caller))
            {
                m_callers.Add(caller);
            }
        }

        public void RemoveCaller(IWebQueryCallable caller)
        {
            m_callers.Remove(caller);
        }

        // Queues a list request; false when that list is cached and not forced
        public bool EnqueueRequest(string name, bool force = false)
        {
            lock (m_lock)
            {
                // A cached list is refused unless forced; a name already pending is not added
                // twice, yet true is still returned.
                if (!force && m_cached.Contains(name))
                {
                    return false;
                }
                if (!m_pending.Contains(name))
                {
                    m_pending.Add(name);
                }
            }
            // Runs even when the name was already queued; it returns at once if a request is in
            // flight.
            StartNextRequest();
            return true;
        }

        // The list will be fetched again on its next EnqueueRequest
        public void ForceUpdate(string name)
        {
            lock (m_lock)
            {
                m_cached.Remove(name);
            }
        }

        public bool AreTherePendingRequests()
        {
            lock (m_lock)
            {
                // Counts the in-flight request, so this stays true until QueryFinished clears
                // m_current.
                return m_current != null || m_pending.Count > 0;
            }
        }

        void StartNextRequest()
        {
            lock (m_lock)
            {
                if (m_current != null || m_pending.Count == 0)
                {
                    return;
                }
                string name = m_pending[0];
                // The head leaves the queue only once DataManager accepts it, so a refused request
                // keeps its place and is retried after 100 ms by a one-shot timer.
                if (DataManager.GetInstance.StartRequest(name, BuildRequest(name), this))
                {
                    m_current = name;
                    m_pending.RemoveAt(0);
                }
                else
                {
                    // DataManager is busy: try again shortly
                    m_retryTimer = new Timer(_ => StartNextRequest(), null, 100, Timeout.Infinite);
                }
            }
        }

        string BuildRequest(string name)
        {
            // Only email and employee name pass through JsonConvert.ToString, which quotes and
            // escapes them; the other values are placed between literal quotes as they are.
            string request = "{\"action\":\"" + name + "\", \"app\":\"" + m_globalConfig.appName + "\",\"pass\":\"" + m_globalConfig.pass1 + "\"";
            if (name.StartsWith("get_user_"))
            {
                // The password goes as the 32-character lowercase MD5 hex of the stored password,
                // never as the password itself.
                request += ", \"email\":" + JsonConvert.ToString(m_userId) + ", \"password\":\"" + Base.CalculateMD5Hash(m_userPass) + "\", \"device_id\":\"" + m_deviceId + "\"}";
            }
            else
            {
                request += ", \"identification\":" + JsonConvert.ToString(m_employeeName) + ",\"session\":\"" + m_employeeCode + "\"}";
            }
            return request;
        }

        // The reply of a list request (on the UI thread)
        public bool QueryFinished(string query, int value, string result)
        {
            // On OK the reply is parsed; a parse error turns the code into EXCEPTION, so the list
            // is neither replaced nor cached, yet callers still get the raw result.
            if (value == (int)ErrorCode.OK)
            {
                try
                {
                    StoreList(query, result);
                    lock (m_lock)
                    {
                        // Marked cached only after a successful parse, so a failed reply is
                        // fetched again by the next EnqueueRequest.
                        m_cached.Add(query);
                    }
                }
                catch (Exception)
                {
                    value = (int)ErrorCode.EXCEPTION;
                }
            }
            lock (m_lock)
            {
                // Only a reply for the in-flight name frees the slot; a reply for another name
                // leaves it busy.
                if (m_current == query)
                {
                    m_current = null;
                }
            }
            // Callers see the reply before the next queued request starts.
            PassOn(query, value, result);
            StartNextRequest();
            return true;
        }

        void StoreList(string query, string result)
        {
            // A name missing from this switch stores nothing but is still cached and relayed.
            switch (query)
            {
                case GET_CLASSROOMS: m_classrooms = Parse<ClassroomInfo>(result); break;
                case GET_RESERVATIONS: m_adminReservations = Parse<AdminReservationInfo>(result); break;
                case GET_HOLIDAYS: m_holidays = Parse<HolidayInfo>(result); break;
                case GET_USERS: m_users = Parse<UserInfo>(result); break;
                case GET_NOTIFICATIONS: m_notifications = Parse<NotificationInfo>(result); break;
                case GET_FAV_NOTIFICATIONS: m_favNotifications = Parse<NotificationTemplateInfo>(result); break;
                case GET_USER_CLASSROOMS: m_userClassrooms = Parse<ClassroomInfo>(result); break;
                case GET_USER_RESERVATIONS: m_deviceReservations = Parse<ReservationInfo>(result); break;
                case GET_USER_NOTIFICATIONS: m_userNotifications = Parse<UserNotificationInfo>(result); break;
            }
        }

        static List<T> Parse<T>(string json)
        {
            // JSON null gives an empty list, so a reply never leaves a list null.
            return JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
        }

        void PassOn(string query, int value, string result)
        {
            // Iterates a copy and rechecks membership, so a caller may remove itself or others
            // during the callback; removed ones are skipped and ones added meanwhile are not
            // called.
            foreach (IWebQueryCallable caller in m_callers.ToList())
            {
                if (m_callers.Contains(caller))
                {
                    caller.QueryFinished(query, value, result);
                }
            }
        }

        //-----------------------------------------------------------------------------
        // Lists

        public List<ClassroomInfo> GetClassroomsList() { return m_classrooms; }
        /// <summary>
        /// Each of these lookups returns null when no item has that unique_id.
        /// </summary>
        public ClassroomInfo GetClassroomInfo(int id) { return m_classrooms.Find(c => c.unique_id == id); }
        public ClassroomInfo GetUserClassroomInfo(int id) { return m_userClassrooms.Find(c => c.unique_id == id); }
        public List<AdminReservationInfo> GetAdminReservationList() { return m_adminReservations; }
        public AdminReservationInfo GetAdminReservationInfo(int id) { return m_adminReservations.Find(r => r.unique_id == id); }
        public List<HolidayInfo> GetHolidaysList() { return m_holidays; }
        public HolidayInfo GetHolidayInfo(int id) { return m_holidays.Find(h => h.unique_id == id); }
        public List<UserInfo> GetUsersList() { return m_users; }
        public UserInfo GetUserInfo(int id) { return m_users.Find(u => u.unique_id == id); }
        public List<NotificationInfo> GetNotificationsList() { return m_notifications; }
        public NotificationInfo GetNotificationInfo(int id) { return m_notifications.Find(n => n.unique_id == id); }
        public List<NotificationTemplateInfo> GetFavoriteNotificationsList() { return m_favNotifications; }
        public NotificationTemplateInfo GetFavoriteNotification(int id) { return m_favNotifications.Find(n => n.unique_id == id); }
        public List<ReservationInfo> GetDeviceReservationList() { return m_deviceReservations; }
        public ReservationInfo GetDeviceReservationInfo(int id) { return m_deviceReservations.Find(r => r.unique_id == id); }
        public List<UserNotificationInfo> GetUserNotificationsList() { return m_userNotifications; }
        public UserNotificationInfo GetUserNotificationInfo(int id) { return m_userNotifications.Find(n => n.unique_id == id); }

        /// <summary>
        /// Only the local copy's status changes; an unknown id is ignored.
        /// </summary>
        public void CancelReservation(int id)
        {
            ReservationInfo reservation = GetDeviceReservationInfo(id);
            if (reservation != null)
            {
                reservation.status = (int)ReservationStatus.CANCELLED;
            }
        }

        //-----------------------------------------------------------------------------
        // Derived lookups

        // The classroom's sessions valid on that date; without the ones a holiday blocks when checkHolidays
        public List<ClassroomSessionInfo> GetAvailableSessions(DateTime date, int classroom, bool checkHolidays)
        {
            // The admin list is searched first and the user list second.
            ClassroomInfo info = GetClassroomInfo(classroom) ?? GetUserClassroomInfo(classroom);
            // A date outside the classroom's start and optional end dates yields no sessions.
            if (info == null || date.Date < info.start_date.Date || (info.end_date.HasValue && date.Date > info.end_date.Value.Date))
            {
                return new List<ClassroomSessionInfo>();
            }
            // Sessions match by Monday-based weekday index, so a Wednesday gives 2 and keeps
            // sessions whose day is 2, each within its own optional date range, sorted by time.
            return info.sessions.Where(s => s.day == Base.GetDayOfWeek(date)
                && (!s.start_date.HasValue || s.start_date.Value.Date <= date.Date)
                && (!s.end_date.HasValue || s.end_date.Value.Date >= date.Date)
                && (!checkHolidays || !IsHoliday(date.Date + s.time, info.duration, classroom, m_holidays)))
                .OrderBy(s => s.time).ToList();
        }

        // The day's free slot times from the calendar reply, less holidays and past times
        public List<TimeSpan> GetReservationsResume(DateTime date, int classroom)
        {
            // Here the user list comes first; an unknown classroom gives duration 0, which
            // IsHoliday treats as one minute.
            ClassroomInfo info = GetUserClassroomInfo(classroom) ?? GetClassroomInfo(classroom);
            int duration = info != null ? info.duration : 0;
            // With max_reservation_days 30, any date past today plus 30 days gives nothing; 0 or
            // less means no limit.
            if (m_calendarInfo.max_reservation_days > 0 && date.Date > DateTime.Now.Date.AddDays(m_calendarInfo.max_reservation_days))
            {
                return new List<TimeSpan>();
            }
            // Keeps only future times on that date, tested against the calendar reply's holidays
            // rather than m_holidays; repeated times collapse to one and come out sorted.
            return m_calendarInfo.reservations.Where(t => t.Date == date.Date && t > DateTime.Now
                && !IsHoliday(t, duration, classroom, m_calendarInfo.holidays))
                .Select(t => t.TimeOfDay).Distinct().OrderBy(t => t).ToList();
        }

        // Whether a slot starting at 'start' lasting 'minutes' overlaps a holiday of that classroom (or of all)
        static bool IsHoliday(DateTime start, int minutes, int classroom, List<HolidayInfo> holidays)
        {
            // At least one minute, so a zero-length slot still hits a holiday containing its
            // start.
            DateTime end = start.AddMinutes(Math.Max(minutes, 1));
            foreach (HolidayInfo h in holidays)
            {
                // A holiday with a classroom applies only to it; one without applies to all.
                if (h.classroom.HasValue && h.classroom.Value != classroom)
                {
                    continue;
                }
                // A repeating holiday is moved forward by the year gap and, in the loop, by one
                // year less, so one running from late December into January still catches an
                // early-January slot through the previous December's copy.
                int years = h.repeat ? start.Year - h.start_date.Year : 0;
                for (int y = years; y >= (h.repeat ? years - 1 : years); y--)
                {
                    // Half-open overlap: a slot ending exactly when a holiday starts does not
                    // count.
                    if (start < h.end_date.AddYears(y) && end > h.start_date.AddYears(y))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        static AppManager m_instance;
        /// <summary>
        /// Guards m_pending, m_cached, m_current and m_companySettings.
        /// </summary>
        readonly object m_lock = new object();
        readonly GlobalConfig m_globalConfig = new GlobalConfig();
        readonly AppConfig m_appConfig = new AppConfig();
        readonly PushConfig m_pushConfig = new PushConfig();

        string m_deviceId = "";
        string m_deviceModel = "";
        int m_notificationType;

        bool m_bRemember;
        string m_userId = "";
        string m_userPass = "";
        string m_temporalPass = "";
        string m_userName = "";
        string m_userSurname = "";
        string m_userPhone = "";
        int m_userStatus;
        string m_employeeName = "";
        string m_employeeCode = "";

        /// <summary>
        /// -1 until the matching Set call.
        /// </summary>
        int m_selectedClassroom = -1;
        DateTime m_reservationDate = DateTime.Now.Date;
        int m_reservationId = -1;
        int m_messageId = -1;
        int m_recomendationId = -1;
        UserCalendarInfo m_calendarInfo = new UserCalendarInfo();
        List<CompanySettingInfo> m_companySettings = new List<CompanySettingInfo>();

        readonly List<IWebQueryCallable> m_callers = new List<IWebQueryCallable>();
        /// <summary>
        /// Names waiting to be sent, oldest first, without duplicates.
        /// </summary>
        readonly List<string> m_pending = new List<string>();
        /// <summary>
        /// Names whose last reply parsed; ForceUpdate removes one to make it fetch again.
        /// </summary>
        readonly HashSet<string> m_cached = new HashSet<string>();
        /// <summary>
        /// Name of the request DataManager accepted and has not yet answered, or null.
        /// </summary>
        string m_current;
        /// <summary>
        /// Keeps the one-shot retry timer reachable until it fires; each refusal replaces it.
        /// </summary>
        Timer m_retryTimer;

        /// <summary>
        /// Each reply replaces a whole list; items are never merged.
        /// </summary>
        List<ClassroomInfo> m_classrooms = new List<ClassroomInfo>();
        List<ClassroomInfo> m_userClassrooms = new List<ClassroomInfo>();
        List<AdminReservationInfo> m_adminReservations = new List<AdminReservationInfo>();
        List<HolidayInfo> m_holidays = new List<HolidayInfo>();
        List<UserInfo> m_users = new List<UserInfo>();
        List<NotificationInfo> m_notifications = new List<NotificationInfo>();
        List<NotificationTemplateInfo> m_favNotifications = new List<NotificationTemplateInfo>();
        List<ReservationInfo> m_deviceReservations = new List<ReservationInfo>();
        List<UserNotificationInfo> m_userNotifications = new List<UserNotificationInfo>();
    }
}
