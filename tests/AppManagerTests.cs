/*
 * Checks how AppManager and DataManager queue requests, cache lists, pass replies to callers and
 * work out sessions, reservation summaries, company settings and saved credentials. The requests
 * go to a local server that ServerFixture starts once per run. Each test registers Recorder
 * callers, then starts or enqueues requests or feeds replies straight into QueryFinished. Pump
 * then runs the UI-thread queue until a condition holds, and the test asserts on the recorded
 * reply strings and the data AppManager derived from them. Both managers are singletons that keep
 * their state from test to test, so tests remove their callers and call ForceUpdate on any list
 * they filled, making later tests fetch it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ixreza;
using Ixreza.Models;
using Ixreza.Views;
using IxrezaServer;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xunit;

// AppManager, DataManager and the UI-thread queue are process-wide singletons
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixreza.Tests
{
    // One server stand-in for the whole run, on a free loopback port, with the app pointed at it
    public class ServerFixture
    {
        /// <summary>
        /// Static because xUnit builds one fixture instance for each test class that asks for it;
        /// the field keeps a second class from starting a second server or running Init again.
        /// </summary>
        static ServerHost s_host;
        public ServerHost Host;

        public ServerFixture()
        {
            if (s_host == null)
            {
                // A fresh GUID-named folder under the temp path, set before the server starts and
                // before Init runs, so both see it.
                Environment.SetEnvironmentVariable("IXREZA_DATA_DIR", Path.Combine(Path.GetTempPath(), "ixreza-tests-" + Guid.NewGuid().ToString("N")));
                // Port 0 leaves the port choice to the OS; everything after reads the real address
                // back from s_host.Url.
                s_host = ServerHost.Start("http://127.0.0.1:0/");
                Environment.SetEnvironmentVariable("IXREZA_SERVER", s_host.Url);
                Environment.SetEnvironmentVariable("IXREZA_IMAGES_SERVER", s_host.Url + "images/");
                // The live GlobalConfig is pointed at the host as well as the environment, and
                // before Init, so requests made from Init on go to the host.
                AppManager.GetInstance.GetGlobalConfig().server = s_host.Url;
                AppManager.GetInstance.GetGlobalConfig().images_server = s_host.Url + "images/";
                // The device id and model match those that LoginJson sends.
                AppManager.GetInstance.Init("test-device", "android");
            }
            Host = s_host;
        }
    }

    public class AppManagerTests : IClassFixture<ServerFixture>
    {
        const string CLIENT = "cliente@ixreza.test";
        const string CLIENT_PASS = "cliente123";

        /// <summary>
        /// Records every reply as "query:value:pending" or "query:value:done". The suffix shows
        /// whether AppManager still had queued requests at the moment this caller was told, so
        /// tests can check both order and when the queue emptied.
        /// </summary>
        class Recorder : IWebQueryCallable
        {
            public List<string> replies = new List<string>();
            public string lastResult;

            public bool QueryFinished(string query, int value, string result)
            {
                replies.Add(query + ":" + value + (AppManager.GetInstance.AreTherePendingRequests() ? ":pending" : ":done"));
                lastResult = result;
                return false;
            }
        }

        // Runs the UI-thread queue until done() holds
        static void Pump(Func<bool> done)
        {
            // done() is checked first, so a condition that already holds returns at once.
            // Otherwise the loop runs queued UI actions and sleeps 10 ms whenever none ran, giving
            // background requests time to finish. After 20 seconds it fails the test.
            DateTime limit = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.Now < limit, "timeout");
                if (!Device.RunPendingActions())
                {
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Builds the user_login body the way the app does: the app name and pass1 come from
        /// GlobalConfig, and the password is sent as its MD5 hash from Base.CalculateMD5Hash.
        /// </summary>
        static string LoginJson(string email, string password)
        {
            GlobalConfig config = AppManager.GetInstance.GetGlobalConfig();
            return "{\"action\":\"user_login\", \"app\":\"" + config.appName + "\",\"pass\":\"" + config.pass1 + "\", \"email\":\"" + email
                + "\",\"password\":\"" + Base.CalculateMD5Hash(password) + "\",\"device_id\":\"test-device\",\"model\":\"android\",\"type\":\"1\",\"notification_token\":\"\"}";
        }

        [Fact]
        public void RequestsGoOneAtATimeWaitWhileDataManagerIsBusyAndReachEveryCaller()
        {
            // Only page starts the login itself; other is just registered, so it hears only the
            // requests AppManager enqueues.
            Recorder page = new Recorder();
            Recorder other = new Recorder();
            AppManager.GetInstance.AddCaller(page);
            AppManager.GetInstance.AddCaller(other);
            AppManager.GetInstance.SetUserInfo(CLIENT, CLIENT_PASS);

            // The lists queue behind the page's own request; one already waiting is not queued twice, and none starts until the reply before it reaches the callers
            Pump(() => DataManager.GetInstance.StartRequest("user_login", LoginJson(CLIENT, CLIENT_PASS), page));
            // Enqueueing with true is accepted even while the login is still in flight.
            Assert.True(AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_RESERVATIONS, true));
            Assert.True(AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_NOTIFICATIONS, true));
            // The second GET_USER_NOTIFICATIONS still returns true, but the replies below show it
            // was not queued again.
            Assert.True(AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_NOTIFICATIONS, true));
            Assert.True(AppManager.GetInstance.AreTherePendingRequests());

            Pump(() => !AppManager.GetInstance.AreTherePendingRequests());
            AppManager.GetInstance.RemoveCaller(page);
            AppManager.GetInstance.RemoveCaller(other);

            // Only the last reply sees an empty queue. The login reply reaches page but not other,
            // because page started that request directly.
            Assert.Equal(new[] { "user_login:0:pending", "get_user_reservations:0:pending", "get_user_notifications:0:done" }, page.replies);
            Assert.Equal(new[] { "get_user_reservations:0:pending", "get_user_notifications:0:done" }, other.replies);

            // A request and a file send with no caller that fail every retry free DataManager; the next caller hears -100
            GlobalConfig config = AppManager.GetInstance.GetGlobalConfig();
            // GetTempFileName creates an empty file, so SendFile has a real path to send.
            string server = config.server, file = Path.GetTempFileName();
            // Nothing listens on loopback port 1, so each retry fails.
            config.server = "http://127.0.0.1:1/";
            try
            {
                // Each Pump retries its StartRequest or SendFile until DataManager accepts it. The
                // second and third can only start once the one before has used up its retries and
                // freed DataManager.
                Pump(() => DataManager.GetInstance.StartRequest("user_login", LoginJson(CLIENT, CLIENT_PASS), null));
                Pump(() => DataManager.GetInstance.SendFile("upload_image", file, null));
                Pump(() => DataManager.GetInstance.StartRequest("user_login", LoginJson(CLIENT, CLIENT_PASS), page));
                // Four replies: the three from the first part plus this failed login.
                Pump(() => page.replies.Count == 4);
            }
            finally
            {
                // The address is restored in finally so later tests reach the server even when an
                // assertion here fails.
                config.server = server;
                File.Delete(file);
            }
            Assert.Equal("user_login:-100:done", page.replies.Last());
        }

        [Fact]
        public void CachedListIsFetchedAgainOnlyWhenForced()
        {
            Recorder page = new Recorder();
            AppManager.GetInstance.AddCaller(page);
            AppManager.GetInstance.SetUserInfo(CLIENT, CLIENT_PASS);

            // Passing true fetches the list even if it is already cached.
            Assert.True(AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_CLASSROOMS, true));
            Pump(() => !AppManager.GetInstance.AreTherePendingRequests());
            // Classroom 1, named "Consulta", comes from the server's seed data.
            Assert.Equal("Consulta", AppManager.GetInstance.GetUserClassroomInfo(1).name);

            // Once the list is cached, an unforced enqueue returns false and queues nothing.
            Assert.False(AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_CLASSROOMS));
            Assert.False(AppManager.GetInstance.AreTherePendingRequests());

            // ForceUpdate marks the list stale, so the next unforced enqueue is accepted.
            AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_CLASSROOMS);
            Assert.True(AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_CLASSROOMS));
            Pump(() => !AppManager.GetInstance.AreTherePendingRequests());
            AppManager.GetInstance.RemoveCaller(page);
            // Marked stale again so a later test does not reuse this cached list.
            AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_CLASSROOMS);

            Assert.Equal(new[] { "get_user_classrooms:0:done", "get_user_classrooms:0:done" }, page.replies);
        }

        [Fact]
        public void AdminListsAndHolidayFromTheServerDecideTheSessions()
        {
            Recorder page = new Recorder();
            Pump(() => DataManager.GetInstance.StartRequest("user_login", LoginJson("admin@ixreza.test", "admin123"), page));
            Pump(() => page.replies.Count == 1);
            // The login reply carries the employee name and code, which UpdateEmployeeData stores
            // for the admin-only requests below.
            LoginPage.GlobalLoginResult login = JsonConvert.DeserializeObject<LoginPage.GlobalLoginResult>(page.lastResult);
            AppManager.GetInstance.UpdateEmployeeData(login.em_name, login.em_code);

            AppManager.GetInstance.EnqueueRequest(AppManager.GET_CLASSROOMS, true);
            AppManager.GetInstance.EnqueueRequest(AppManager.GET_HOLIDAYS, true);
            Pump(() => !AppManager.GetInstance.AreTherePendingRequests());

            // The seed's "Navidad" repeats every 25 December; the classroom has five sessions each weekday
            DateTime christmas = new DateTime(DateTime.Now.Year, 12, 25);
            // GetDayOfWeek counts from Monday as 0, so above 4 means Saturday or Sunday. For
            // example, if 25 December is a Saturday (5), the loop moves on to the next year, and
            // stops at the first year it falls on a weekday.
            while (Base.GetDayOfWeek(christmas) > 4)
            {
                christmas = christmas.AddYears(1);
            }
            // With true, holidays remove every session that day; with false, all five stay; a week
            // earlier, with no holiday, all five are offered.
            Assert.Empty(AppManager.GetInstance.GetAvailableSessions(christmas, 1, true));
            Assert.Equal(5, AppManager.GetInstance.GetAvailableSessions(christmas, 1, false).Count);
            Assert.Equal(5, AppManager.GetInstance.GetAvailableSessions(christmas.AddDays(-7), 1, true).Count);
        }

        [Fact]
        public void AvailableSessionsFollowDayValidityAndTheClassroomsHolidays()
        {
            // Monday is 0, so 7 minus today's day number gives the next Monday. From a Wednesday
            // (2) that is 5 days ahead; from a Monday (0) it is 7, so the date is never today.
            DateTime monday = DateTime.Now.Date.AddDays(7 - Base.GetDayOfWeek(DateTime.Now));
            ClassroomInfo classroom = new ClassroomInfo { unique_id = 77, duration = 60, start_date = new DateTime(2020, 1, 1) };
            classroom.sessions.Add(new ClassroomSessionInfo { unique_id = 1, day = 0, time = new TimeSpan(16, 0, 0) });
            classroom.sessions.Add(new ClassroomSessionInfo { unique_id = 2, day = 0, time = new TimeSpan(10, 0, 0) });
            // Session 3 ended the day before and session 4 starts the day after, so neither is
            // offered on that Monday.
            classroom.sessions.Add(new ClassroomSessionInfo { unique_id = 3, day = 0, time = new TimeSpan(11, 0, 0), end_date = monday.AddDays(-1) });
            classroom.sessions.Add(new ClassroomSessionInfo { unique_id = 4, day = 0, time = new TimeSpan(12, 0, 0), start_date = monday.AddDays(1) });
            classroom.sessions.Add(new ClassroomSessionInfo { unique_id = 5, day = 1, time = new TimeSpan(10, 0, 0) });
            // Holiday 1 belongs to classroom 77 and covers 09:30–10:30, which overlaps the 10:00
            // session. Holiday 2 belongs to classroom 78, so it leaves the 16:00 session alone.
            List<HolidayInfo> holidays = new List<HolidayInfo>
            {
                new HolidayInfo { unique_id = 1, classroom = 77, start_date = monday.AddHours(9.5), end_date = monday.AddHours(10.5) },
                new HolidayInfo { unique_id = 2, classroom = 78, start_date = monday.AddHours(15), end_date = monday.AddHours(18) }
            };
            // The lists are fed in as if the server had replied, with no network call.
            AppManager.GetInstance.QueryFinished(AppManager.GET_CLASSROOMS, 0, JsonConvert.SerializeObject(new List<ClassroomInfo> { classroom }));
            AppManager.GetInstance.QueryFinished(AppManager.GET_HOLIDAYS, 0, JsonConvert.SerializeObject(holidays));

            // Sessions come back sorted by time, so 10:00 (id 2) comes before 16:00 (id 1) even
            // though they were added the other way round.
            Assert.Equal(new[] { 2, 1 }, AppManager.GetInstance.GetAvailableSessions(monday, 77, false).Select(s => s.unique_id));
            Assert.Equal(new[] { 1 }, AppManager.GetInstance.GetAvailableSessions(monday, 77, true).Select(s => s.unique_id));
            Assert.Equal(new[] { 5 }, AppManager.GetInstance.GetAvailableSessions(monday.AddDays(1), 77, true).Select(s => s.unique_id));
            // Both lists are marked stale so later tests fetch the real ones and not these.
            AppManager.GetInstance.ForceUpdate(AppManager.GET_CLASSROOMS);
            AppManager.GetInstance.ForceUpdate(AppManager.GET_HOLIDAYS);
        }

        [Fact]
        public void ReservationsResumeDropsHolidaysAndPastTimes()
        {
            DateTime today = DateTime.Now.Date;
            DateTime tomorrow = today.AddDays(1);
            UserCalendarInfo calendar = new UserCalendarInfo { max_reservation_days = 30 };
            // The bookings are yesterday at 10:00, today at midnight (already past), five tomorrow
            // added out of order, and one 40 days ahead, beyond max_reservation_days of 30.
            calendar.reservations.AddRange(new[] { today.AddDays(-1).AddHours(10), today, tomorrow.AddHours(12), tomorrow.AddHours(10), tomorrow.AddHours(11), tomorrow.AddHours(17), today.AddDays(40).AddHours(10) });
            calendar.holidays.Add(new HolidayInfo { start_date = tomorrow.AddHours(11), end_date = tomorrow.AddHours(12) });
            calendar.holidays.Add(new HolidayInfo { classroom = 99, start_date = tomorrow.AddHours(12), end_date = tomorrow.AddHours(13) });
            // Four years back, so that a 29 February repeats on one
            calendar.holidays.Add(new HolidayInfo { repeat = true, start_date = tomorrow.AddYears(-4).AddHours(17), end_date = tomorrow.AddYears(-4).AddHours(18) });
            AppManager.GetInstance.SetCalendarInfo(calendar);

            // 11:00 falls inside the first holiday and 17:00 inside the yearly one, so both go.
            // 12:00 stays even though it is the first holiday's end and the classroom-99 holiday's
            // start. The result is sorted, so 10:00 comes before 12:00.
            Assert.Equal(new[] { new TimeSpan(10, 0, 0), new TimeSpan(12, 0, 0) }, AppManager.GetInstance.GetReservationsResume(tomorrow, 5));
            Assert.Empty(AppManager.GetInstance.GetReservationsResume(today.AddDays(-1), 5));
            Assert.Empty(AppManager.GetInstance.GetReservationsResume(today, 5));
            Assert.Empty(AppManager.GetInstance.GetReservationsResume(today.AddDays(40), 5));
        }

        [Fact]
        public void CompanySettingsFromTheSettingsThreadReachCallersOnTheUiThread()
        {
            Recorder page = new Recorder();
            AppManager.GetInstance.AddCaller(page);
            // GetCompanySettings works on its own thread; SpinUntil waits for it to post an action
            // to the UI queue. The caller has heard nothing yet, because nothing has run that
            // queue.
            DataManager.GetInstance.GetCompanySettings();
            Assert.True(SpinWait.SpinUntil(() => Device.PendingActionsCount > 0, 20000));
            Assert.Empty(page.replies);

            Pump(() => page.replies.Count > 0);
            AppManager.GetInstance.RemoveCaller(page);
            Assert.Equal("company_settings:0:done", page.replies.Single());
            // These flags and the contact phone come from the server's seed settings.
            Assert.True(AppManager.GetInstance.CheckCompanySettings(CompanySettings.CLASSROOMS_MANAGE_ONLY_ONE));
            Assert.False(AppManager.GetInstance.CheckCompanySettings(CompanySettings.MULTI_CLASSROOMS_MODE));
            Assert.Contains("912345678", AppManager.GetInstance.GetCompanySettings(CompanySettings.SETTINGS_COMPANY_CONTACT));
        }

        [Fact]
        public void RememberedCredentialsSurviveARestart()
        {
            AppManager.GetInstance.SetRememberEnabled(true);
            AppManager.GetInstance.SetUserInfo(CLIENT, CLIENT_PASS);
            // Only this SaveUserInfo persists anything; the changes after it are in memory only,
            // and Init below reloads the saved values over them.
            AppManager.GetInstance.SaveUserInfo();
            AppManager.GetInstance.SetRememberEnabled(false);
            AppManager.GetInstance.SetUserInfo("", "");

            AppManager.GetInstance.Init("test-device", "android");
            Assert.True(AppManager.GetInstance.IsRememberEnabled());
            Assert.Equal(CLIENT, AppManager.GetInstance.GetUserId());
            Assert.Equal(CLIENT_PASS, AppManager.GetInstance.GetUserPass());
            // Remembering is switched off and saved so later Init calls and restarts start with
            // empty credentials.
            AppManager.GetInstance.SetRememberEnabled(false);
            AppManager.GetInstance.SaveUserInfo();
        }
    }
}
