/*
 * Checks Base's Monday-first day numbering and day-name tables, the time format, and the JSON date
 * converter on UserInfo. It also checks that MainPage's confirm popup answers through
 * OptionsCallback with accept or cancel and the given id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixreza;
using Ixreza.Models;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xunit;

namespace Ixreza.Tests
{
    public class BaseTests
    {
        [Fact]
        public void DayOfWeekIsMondayFirst()
        {
            // 2024-01-01 was a Monday
            Assert.Equal(0, Base.GetDayOfWeek(new DateTime(2024, 1, 1)));
            // Sunday is the last index, 6.
            Assert.Equal("Domingo", Base.DaysOfWeek[Base.GetDayOfWeek(new DateTime(2024, 1, 7))]);
            Assert.Equal("X", Base.DaysOfWeekLetter[Base.GetDayOfWeek(new DateTime(2024, 1, 3))]);
            // The 8th falls in the month's second week.
            Assert.Equal(2, Base.GetWeekOfMonth(new DateTime(2024, 1, 8)));
        }

        [Fact]
        public void TimeSpanFormatParsesBack()
        {
            TimeSpan time = new TimeSpan(9, 5, 0);
            // Hours and minutes always have two digits, and TimeSpan.Parse reads the text back to
            // the same value.
            Assert.Equal("09:05", time.ToString(Base.s_TimeSpanFormat));
            Assert.Equal(time, TimeSpan.Parse(time.ToString(Base.s_TimeSpanFormat)));
        }

        [Fact]
        public void DateConverterReadsAndWritesJsonFormat()
        {
            // Dates are read as "yyyy-MM-dd HH:mm:ss". Both null and an empty string give a null
            // birthday, and writing the object back uses the same format and writes null.
            UserInfo user = JsonConvert.DeserializeObject<UserInfo>("{\"created\":\"2024-03-05 10:20:30\",\"birthday\":null}");
            Assert.Equal(new DateTime(2024, 3, 5, 10, 20, 30), user.created);
            Assert.Null(user.birthday);
            Assert.Null(JsonConvert.DeserializeObject<UserInfo>("{\"birthday\":\"\"}").birthday);
            Assert.Equal(new DateTime(1990, 2, 1), JsonConvert.DeserializeObject<UserInfo>("{\"birthday\":\"1990-02-01 00:00:00\"}").birthday);

            string json = JsonConvert.SerializeObject(user);
            Assert.Contains("\"created\":\"2024-03-05 10:20:30\"", json);
            Assert.Contains("\"birthday\":null", json);
        }

        /// <summary>
        /// A MainPage that records each OptionsCallback call as "option:param:id" and does nothing
        /// else.
        /// </summary>
        class ConfirmPage : MainPage
        {
            public List<string> answers = new List<string>();

            public ConfirmPage() : base(null)
            {
            }

            public override void OptionsCallback(string option, string param, int id = -1)
            {
                answers.Add(option + ":" + param + ":" + id);
            }
        }

        /// <summary>
        /// Walks the logical tree depth-first, each element before its children.
        /// </summary>
        static IEnumerable<Element> Tree(Element element)
        {
            yield return element;
            foreach (Element child in element.LogicalChildren)
            {
                foreach (Element e in Tree(child))
                {
                    yield return e;
                }
            }
        }

        /// <summary>
        /// Fires the first gesture recognizer of the first FramedButton whose label text matches;
        /// First throws if no button matches.
        /// </summary>
        static void Tap(Page page, string text)
        {
            FramedButton button = Tree(page).OfType<FramedButton>().First(b => b.GetLabel().Text == text);
            ((TapGestureRecognizer)button.GestureRecognizers[0]).SendTapped(button);
        }

        [Fact]
        public void ConfirmPopupAnswersOptionsCallback()
        {
            ConfirmPage page = new ConfirmPage();
            page.ShowConfirmPopup("Borrar", "¿Seguro?", "confirm_delete", 7, "No, Volver", "Si, Borrar", Color.Red);
            Tap(page, "Si, Borrar");
            page.ShowConfirmPopup("Borrar", "¿Seguro?", "confirm_delete", 3, "No, Volver", "Si, Borrar", Color.Red);
            Tap(page, "No, Volver");

            // The accept button returns "accept" with id 7, and the cancel button returns "cancel"
            // with id 3.
            Assert.Equal(new List<string> { "confirm_delete:accept:7", "confirm_delete:cancel:3" }, page.answers);
            // After the popup is answered, taps are enabled again.
            Assert.True(page.IsTapEnabled());
        }
    }
}
