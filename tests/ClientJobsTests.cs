/*
 * Drives the app's pages through Phone's Tap, Type, Login, Restart and Do helpers and checks the
 * text dumps of each screen, which include page names such as "== LoginPage", controls and alerts.
 * The app runs against the shared ServerFixture host. Tests also reach into the host's Store: they
 * seed users, classrooms, bookings and notifications as other devices would, read mailed codes
 * from Host.Mails and check what the app wrote back. Entries are added to and removed from
 * Store.Data under Store.Lock. Tests that change shared server or app state undo it in finally
 * blocks or with ForceUpdate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Messaging;
using Ixreza.Droid;
using IxrezaServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixreza.Tests
{
    public class ClientJobsTests : Phone
    {
        /// <summary>
        /// A shared counter; Interlocked.Increment gives each user and classroom made here an id no
        /// other one in the run shares.
        /// </summary>
        static int s_ids = 900000;

        public ClientJobsTests(ServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// The store of the one host shared by every test.
        /// </summary>
        Store Store { get { return m_server.Host.Store; } }

        // A client added straight to the server's store (status 2: confirmed, 1: not yet)
        User NewClient(string pass, int status = 2)
        {
            // A random ten-character local part gives every test its own account. The password is
            // stored as the store's MD5 hash.
            User user = new User { unique_id = Interlocked.Increment(ref s_ids), name = "Prueba", surname = "Cliente", phone = "600000000", email = "c" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@ixreza.test", md5 = Store.Md5(pass), status = status };
            lock (Store.Lock)
            {
                Store.Data.users.Add(user);
            }
            return user;
        }

        (int, string) Request(string action, JObject q)
        {
            // Adds the action, app name and pass1 fields that every app request carries, then
            // calls the store's handler directly; tests treat an Item1 of 0 as accepted.
            q["action"] = action;
            q["app"] = Store.Data.appName;
            q["pass"] = Store.Data.pass1;
            return Store.Handle(q);
        }

        // Books the client's first free 10:00 session from 'from' on, as the client's own device would
        DateTime Reserve(User user, DateTime from, string comments)
        {
            // Tries 10:00 on each day from 'from' on, one day at a time, and returns the first
            // date the server accepts. The password is sent as the stored hash, as the app does.
            for (DateTime d = from.Date.AddHours(10); ; d = d.AddDays(1))
            {
                JObject q = new JObject { ["email"] = user.email, ["password"] = user.md5, ["class_id"] = Store.Data.classrooms[0].unique_id, ["date"] = d.ToString("yyyy-MM-dd HH:mm:ss"), ["duration"] = 0, ["amount"] = 1, ["comments"] = comments };
                if (Request("user_reserve_session_reg", q).Item1 == 0)
                {
                    return d;
                }
            }
        }

        string LastCode(string email)
        {
            lock (m_server.Host.Mails)
            {
                // Takes the newest mail line that starts with "[mail] to <email>:" and returns its
                // last space-separated word, the code. Last throws if no mail was sent.
                return m_server.Host.Mails.Last(m => m.StartsWith("[mail] to " + email + ":")).Split(' ').Last();
            }
        }

        string Menu(string email, string pass)
        {
            // Logs in and fails the test unless the menu page is shown.
            string screen = Login(email, pass);
            Assert.Contains("== OptionsPage", screen);
            return screen;
        }

        // The spinner loop of the page on top
        static Task Spinner()
        {
            // Reads the private m_loadingTask field of the page on top of the NavigationPage
            // through reflection. It throws if the main page is not a NavigationPage.
            Xamarin.Forms.Page page = ((Xamarin.Forms.NavigationPage)Xamarin.Forms.Application.Current.MainPage).CurrentPage;
            return (Task)page.GetType().GetField("m_loadingTask", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
        }

        // An e-mail whose local part is quoted (RFC 5321 allows it)
        static string Quoted(string email)
        {
            return "\"" + email.Replace("@", "\"@");
        }

        [Fact]
        public void StartShowsLoginAndLoginReachesTheMenu()
        {
            Assert.Contains("== LoginPage", m_screen);
            // Logging in with empty fields, then with a wrong password, shows these two alerts.
            Assert.Contains("Por favor, rellene los datos para iniciar sesión.", Tap("Iniciar Sesión"));
            Assert.Contains("Los datos introducidos no son válidos", Login("cliente@ixreza.test", "mala"));
            Tap("Aceptar");
            // The spinner task is taken while the login page is still on top, so the check below
            // sees that loop end after navigating away.
            Task spinner = Spinner();
            Assert.Contains("== OptionsPage", Login("cliente@ixreza.test", "cliente123"));
            // Away, the page's spinner loop ends; back, it runs again
            Assert.True(SpinWait.SpinUntil(() => spinner.IsCompleted, 5000));
            Tap("Cerrar sesión");
            Assert.False(Spinner().IsCompleted);
            User user = NewClient("q1");
            // user is the same object held in Store.Data.users, so the stored account gets the
            // quoted address too.
            user.email = Quoted(user.email);
            Assert.Contains("Mis citas", Menu(user.email, "q1"));
        }

        [Fact]
        public void RecordarmeKeepsTheLoginAcrossARestart()
        {
            Type("(Correo electrónico)", "cliente@ixreza.test");
            Type("(Contraseña)", "cliente123");
            // The switch turns on before logging in; after Restart both fields come back filled.
            Assert.Contains("Switch on", Tap("Recordarme"));
            Assert.Contains("== OptionsPage", Tap("Iniciar Sesión"));
            Restart();
            Assert.Contains("Entry \"cliente@ixreza.test\" (Correo electrónico)", m_screen);
            Assert.Contains("Entry \"cliente123\" (Contraseña)", m_screen);
            Assert.Contains("== OptionsPage", Tap("Iniciar Sesión"));
            Tap("Cerrar sesión");
            // Turning the switch off and logging in again leaves the fields empty after the next
            // restart.
            Assert.Contains("Switch off", Tap("Recordarme"));
            Assert.Contains("== OptionsPage", Tap("Iniciar Sesión"));
            Restart();
            Assert.Contains("Entry \"\" (Correo electrónico)", m_screen);
        }

        [Fact]
        public void RegisterChecksItsFieldsThenConfirmsWithTheMailedCode()
        {
            string email = Quoted("r" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@ixreza.test");
            // The client before on this device had a reservation
            User before = NewClient("p1");
            // A booking 40 days ahead by the client who used this device before, shown under "Mis
            // citas" to check that the new account does not inherit it.
            string booked = Reserve(before, DateTime.Today.AddDays(40), "").ToString("dd-MM-yyyy HH:mm");
            Menu(before.email, "p1");
            Assert.Contains(booked, Tap("Mis citas"));
            Tap("< Volver");
            Tap("Cerrar sesión");
            Tap("Registrarse");
            Task spinner = Spinner();
            Type("(Nombre)", "Ana");
            Type("(Apellidos)", "Ruiz Gil");
            Type("(Teléfono)", "600111222");
            Type("(Contraseña)", "clave1");
            Type("(Repite la contraseña)", "clave2");
            Type("(Email)", "cliente@ixreza.test");
            // A mismatched repeat is refused first; after that is fixed, an address the server
            // already holds is refused.
            Assert.Contains("Las contraseñas no coinciden", Tap("Aceptar"));
            Tap("Aceptar", 1);
            Type("(Repite la contraseña)", "clave1");
            Assert.Contains("Ya existe un usuario con ese email.", Tap("Aceptar"));
            Tap("Aceptar", 1);
            Type("(Email)", email);
            Assert.Contains("== ConfirmAccountPage", Tap("Aceptar"));
            // Once the page is left for ConfirmAccountPage, the register page's spinner loop
            // stops.
            Assert.True(SpinWait.SpinUntil(() => spinner.IsCompleted, 5000));
            Type("(Código)", "000000");
            // A wrong code makes the server mail a new one, so LastCode below picks that newer
            // code.
            Assert.Contains("El código introducido no es correcto. Hemos enviado un nuevo código a tu email.", Tap("Enviar"));
            Tap("Aceptar");
            Type("(Código)", LastCode(email));
            Assert.Contains("== OptionsPage", Tap("Enviar"));
            Assert.DoesNotContain(booked, Tap("Mis citas"));
        }

        [Fact]
        public void UnconfirmedLoginLeadsToConfirmAccountAndBackLeavesLoginUsable()
        {
            // Status 1 marks an unconfirmed account, so logging in leads to ConfirmAccountPage.
            User user = NewClient("clave9", 1);
            Assert.Contains("== ConfirmAccountPage", Login(user.email, "clave9"));
            Assert.Contains("== LoginPage", Tap("Volver"));
            Menu("cliente@ixreza.test", "cliente123");
        }

        [Fact]
        public void ForgottenPasswordSetsANewOneThroughTheMailedCode()
        {
            User user = NewClient("vieja1");
            // Quoting the email also changes the stored account, which is the same object.
            user.email = Quoted(user.email);
            Tap("He olvidado");
            Type("(Correo electrónico)", user.email);
            Assert.Contains("== EnterCodePage", Tap("Enviar"));
            Type("(Código)", LastCode(user.email));
            Type("(Nueva Contraseña)", "nueva1");
            Type("(Repite la contraseña)", "nueva2");
            Assert.Contains("Las contraseñas no coinciden", Tap("Aceptar"));
            Tap("Aceptar", 1);
            Type("(Repite la contraseña)", "nueva1");
            Assert.Contains("== LoginPage", Tap("Aceptar"));
            Menu(user.email, "nueva1");
        }

        [Fact]
        public void ChangePasswordRefusesAWrongCurrentOne()
        {
            User user = NewClient("actual1");
            user.email = Quoted(user.email);
            Menu(user.email, "actual1");
            Tap("Cambiar contraseña");
            Task spinner = Spinner();
            Type("(Contraseña actual)", "mala");
            Type("(Nueva contraseña)", "nueva1");
            Type("(Repetir contraseña)", "nueva1");
            // A wrong current password is refused; the right one signs the user out, and only the
            // new password logs in again.
            Assert.Contains("Los contraseña actual no es válida", Tap("Aceptar"));
            Tap("Aceptar", 1);
            Type("(Contraseña actual)", "actual1");
            Assert.Contains("== LoginPage", Tap("Aceptar"));
            Assert.True(SpinWait.SpinUntil(() => spinner.IsCompleted, 5000));
            Menu(user.email, "nueva1");
        }

        [Fact]
        public void ContactOpensPhoneMailAndMap()
        {
            Menu("cliente@ixreza.test", "cliente123");
            // The contact screen shows the company phone; the buttons open it as a tel: link with
            // the +34 prefix, a mailto: link, and a maps query with the address escaped.
            Assert.Contains("CustomLabel \"912345678\"", Tap("Contacto"));
            Assert.Contains("OPENED tel:+34912345678", Tap("Llamar"));
            Assert.Contains("OPENED mailto:info@ixreza.test", Tap("Enviar correo"));
            Assert.Contains("OPENED http://maps.google.com/?q=Calle+Mayor+1%2c+28013+Madrid\n", Tap("Ver en el mapa"));
        }

        [Fact]
        public void RecommendationsListOpensTheTextAndLegalNoticeIsEntry100()
        {
            Menu("cliente@ixreza.test", "cliente123");
            string list = Tap("Recomendaciones");
            // The recommendations list has four buttons, and "Aviso Legal" is not one of them; it
            // is reached from the menu instead.
            Assert.Equal(4, Regex.Matches(list, "FramedButton").Count);
            Assert.DoesNotContain("Aviso Legal", list);
            Assert.Contains("La kinesiología utiliza el test muscular", Tap("Kinesiología"));
            Tap("< Volver");
            Tap("< Volver");
            Assert.Contains("Información sobre protección de datos", Tap("Aviso legal"));
        }

        [Fact]
        public void MessagesMarkReadShowImagesAndDeleteAfterConfirmation()
        {
            User user = NewClient("m1");
            // The seeded admin is the user with an employee name. Adding "tests" to its em_codes
            // gives a session that send_notification accepts.
            User admin = Store.Data.users.Find(u => !string.IsNullOrEmpty(u.em_name));
            lock (Store.Lock)
            {
                admin.em_codes.Add("tests");
            }
            foreach (string[] m in new[] { new[] { "Horario", "Cerramos el lunes.", "" }, new[] { "Nueva sala", "Mire la foto.", m_server.Host.Url + "images/bienvenida.png" } })
            {
                // The second message carries an image URL from the host in its html field.
                string info = JsonConvert.SerializeObject(new SendInfo { title = m[0], message = m[1], html = m[2], type = 1, users = new List<int> { user.unique_id } }, Store.Json);
                Assert.Equal(0, Request("send_notification", new JObject { ["identification"] = admin.em_name, ["session"] = "tests", ["notification"] = info }).Item1);
            }
            // Both messages start unread. Opening one marks it read and lowers the count to one.
            Assert.Contains("Mensajes (2 sin leer)", Menu(user.email, "m1"));
            Assert.Equal(2, Regex.Matches(Tap("Mensajes"), "ic_mensaje_nuevo.png").Count);
            Assert.Contains("Cerramos el lunes.", Tap("Horario"));
            Assert.Contains("ic_mensaje_abierto.png Horario", Tap("< Volver"));
            Assert.Contains("Mensajes (1 sin leer)", Tap("< Volver"));
            Tap("Mensajes");
            Assert.Contains("Image " + m_server.Host.Url + "images/bienvenida.png", Tap("Nueva sala"));
            // Answering "No, Volver" keeps the message; "Si, Borrar" deletes it and goes back to a
            // list without it.
            Assert.Contains("¿ Estás seguro de borrar este mensaje ?", Tap("Borrar mensaje"));
            Assert.Contains("== ViewMessagePage", Tap("No, Volver"));
            Tap("Borrar mensaje");
            string list = Tap("Si, Borrar");
            Assert.Contains("== MessagesListPage", list);
            Assert.DoesNotContain("Nueva sala", list);
            Assert.Contains("Horario", list);
        }

        [Fact]
        public void MyReservationsListDetailsAndCancelAFutureOne()
        {
            User user = NewClient("r1");
            // The second booking is searched from the day after the first, so the two fall on
            // different dates.
            List<DateTime> booked = new List<DateTime> { Reserve(user, DateTime.Today.AddDays(40), "Cita 0") };
            booked.Add(Reserve(user, booked[0].AddDays(1), "Cita 1"));
            Menu(user.email, "r1");
            string list = Tap("Mis citas");
            string first = booked[0].ToString("dd-MM-yyyy HH:mm"), second = booked[1].ToString("dd-MM-yyyy HH:mm");
            Assert.True(list.IndexOf(first) < list.IndexOf(second), list);
            string details = Tap(second);
            Assert.Contains("Cita 1", details);
            Assert.Contains("¿ Estás seguro de cancelar esta cita ?", Tap("Cancelar cita"));
            Assert.Contains(second + " Cancelada", Tap("Si, Confirmar"));
            Assert.Contains(first + " Confirmada", m_screen);
            // After cancelling, the store holds status 8 for that booking, while the screen shows
            // "Cancelada".
            Assert.Equal(8, Store.Reservations.Find(r => r.user_id == user.unique_id && r.date == booked[1]).status);
        }

        [Fact]
        public void BookASessionFromTheCalendarAndAFullSlotShowsTaken()
        {
            User user = NewClient("b1"), other = NewClient("b2");
            user.email = Quoted(user.email);
            Menu(user.email, "b1");
            // With a second classroom the calendar shows the first one's
            Classroom second = new Classroom { unique_id = Interlocked.Increment(ref s_ids), name = "Sala 2" };
            lock (Store.Lock)
            {
                Store.Data.classrooms.Add(second);
            }
            AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_CLASSROOMS);
            string month;
            try
            {
                month = Tap("Pedir cita");
            }
            finally
            {
                lock (Store.Lock)
                {
                    Store.Data.classrooms.Remove(second);
                }
            }
            Assert.Contains(Base.s_MonthNames[DateTime.Today.Month - 1] + " DE " + DateTime.Today.Year, month);
            DateTime next = DateTime.Today.AddMonths(1);
            Assert.Contains(Base.s_MonthNames[next.Month - 1] + " DE " + next.Year, Tap("ic_flecha_cal_next.png"));
            // A day cell with a two-digit day and from 2 to 9 free hours, so at least one hour is
            // still free after one is taken below.
            Match day = Regex.Match(m_screen, "CustomAbsoluteLayout \" (\\d\\d)  ([2-9]) H\"");
            Assert.True(day.Success, m_screen);
            string ask = Tap(day.Value);
            Assert.Contains("Fecha: " + day.Groups[1].Value + "/" + next.ToString("MM/yyyy"), ask);
            // Accepting without choosing a time is refused.
            Assert.Contains("Es necesario seleccionar la hora de la cita.", Tap("Aceptar"));
            Tap("Aceptar", 1);
            // The first "HH:mm - " slot listed for that day.
            string slot = Regex.Match(ask, "\"(\\d\\d:\\d\\d) - ").Groups[1].Value;
            DateTime date = DateTime.ParseExact(day.Groups[1].Value + next.ToString("/MM/yyyy ") + slot, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            // Another client books the same slot straight on the server, so the app's attempt to
            // book it fails.
            JObject q = new JObject { ["email"] = other.email, ["password"] = other.md5, ["class_id"] = Store.Data.classrooms[0].unique_id, ["date"] = date.ToString("yyyy-MM-dd HH:mm:ss"), ["duration"] = 0, ["amount"] = 1 };
            Assert.Equal(0, Request("user_reserve_session_reg", q).Item1);
            Tap(slot + " - ");
            Assert.Contains("La sesión seleccionada ha sido reservada por otro usuario.", Tap("Aceptar"));
            string calendar = Tap("Aceptar", 1);
            Assert.Contains("== CalendarPage", calendar);
            // The calendar cell now shows one free hour fewer.
            Assert.Contains(Cell(date) + " " + (int.Parse(day.Groups[2].Value) - 1) + " H\"", calendar);
            ask = TapDay(date);
            // The taken slot is gone; the first slot still free is booked with a comment and shows
            // up as confirmed.
            Assert.DoesNotContain(slot + " - ", ask);
            string free = Regex.Match(ask, "\"(\\d\\d:\\d\\d) - ").Groups[1].Value;
            Tap(free + " - ");
            Type("(Añadir Comentarios)", "Primera visita");
            Assert.Contains("== OptionsPage", Tap("Aceptar"));
            Assert.Contains(date.ToString("dd-MM-yyyy ") + free + " Confirmada", Tap("Mis citas"));
            AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_CLASSROOMS);
        }

        [Fact]
        public void PushTokenIsSentAtLoginAndAMessageBecomesANotification()
        {
            string token = "token-" + Guid.NewGuid().ToString("N");
            // The token is registered before login, and the login then sends it to the server,
            // which stores it on the user.
            new MyFirebaseMessagingService().OnNewToken(token);
            Menu("cliente@ixreza.test", "cliente123");
            Assert.Equal(token, Store.Data.users.Find(u => u.email == "cliente@ixreza.test").notification_token);
            Assert.Contains("NOTIFICATION \"FCM Message\" \"Su cita está confirmada\"", Do("push Su cita está confirmada"));
            // A message with only a data id still raises a notification, with an empty body.
            new MyFirebaseMessagingService().OnMessageReceived(new RemoteMessage(null, new Dictionary<string, string> { { "id", "7" } }));
            Assert.Contains("NOTIFICATION \"FCM Message\" \"\"", Do("wait"));
        }

        [Fact]
        public void NoConnectionAndAnExpiredSessionLeaveTheUserOnLogin()
        {
            GlobalConfig config = AppManager.GetInstance.GetGlobalConfig();
            string server = config.server;
            // Nothing listens on loopback port 1, so the login shows the generic error; the
            // address is restored in finally.
            config.server = "http://127.0.0.1:1/";
            try
            {
                Assert.Contains("Ha ocurrido un error, por favor inténtalo de nuevo.", Login("cliente@ixreza.test", "cliente123"));
            }
            finally
            {
                config.server = server;
            }
            Tap("Aceptar");
            Assert.Contains("== OptionsPage", Tap("Iniciar Sesión"));
            Tap("Cerrar sesión");
            Menu("admin@ixreza.test", "admin123");
            lock (Store.Lock)
            {
                // Clearing the admin's codes ends its server session. After ForceUpdate, opening
                // Administración fetches classrooms again, is refused, and returns to login with
                // the inactivity alert.
                Store.Data.users.Find(u => u.email == "admin@ixreza.test").em_codes.Clear();
            }
            AppManager.GetInstance.ForceUpdate(AppManager.GET_CLASSROOMS);
            string login = Tap("Administración");
            Assert.Contains("== LoginPage", login);
            Assert.Contains("ALERT \"Sesión Cerrada por inactividad\"", login);
            Do("ok 1");
            // Popping to the root page still leaves the login page on screen.
            PageFactory.GetInstance.TapManagement(PageFactory.GetInstance.GetCurrentPage(), "Navigate:PopToRoot:-1");
            Assert.Contains("== LoginPage", Do("wait"));
        }
    }
}
