/*
 * Static helpers shared across the app: date and time formats, Spanish day and month names, an
 * asset path prefix, colour lookup by hex or by Color member name via reflection, MD5 hex hashing
 * used for request passwords, email checking, and Monday-based weekday and week-of-month
 * arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Ixreza
{
    // Shared constants and helpers of the app (formats, Spanish names, colours, paths).
    public static class Base
    {
        // Text resize groups: JSON pages give them by number in TextResizeGroup.
        public enum TextGroup
        {
            Buttons = 0,
            PageButton = 1,
            MenuButton = 2,
            PopupTitle = 3,
            PopupItem = 4,
            PopupSubIcons = 5,
            ErrorLabel = 6,
            TableLabel = 7,
            Calendar = 8,
            AdminCalendar = 9,
            AdminPageButton = 10,
            ReservationInfo = 11,
            Arrows = 12,
            Calendar2 = 13
        }

        public static string s_defaultFontFamily = "sans-serif";
        public static double TextScaleFactor = 1.0;

        /// <summary>
        /// The same format CustomDateTimeConverter reads and writes.
        /// </summary>
        public static readonly string s_JSON_DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        public static readonly string s_USER_DateFormat = "dd/MM/yyyy";
        public static readonly string s_USER_TimeFormat = "HH:mm";
        public static readonly string s_USER_DateTimeFormat = "dd/MM/yyyy HH:mm:ss";
        public static readonly string s_USER_DateTimeMinutesFormat = "dd/MM/yyyy HH:mm";
        /// <summary>
        /// The colon must be escaped in a TimeSpan format; hh is hours 0 to 23, so days are
        /// dropped.
        /// </summary>
        public static readonly string s_TimeSpanFormat = @"hh\:mm";

        // Monday first, indexed by GetDayOfWeek and ClassroomSessionInfo.day
        public static readonly List<string> DaysOfWeek = new List<string> { "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado", "Domingo" };
        /// <summary>
        /// Same Monday-first order as DaysOfWeek.
        /// </summary>
        public static readonly List<string> DaysOfWeekMin = new List<string> { "LUN", "MAR", "MIÉ", "JUE", "VIE", "SÁB", "DOM" };
        public static readonly List<string> DaysOfWeekLetter = new List<string> { "L", "M", "X", "J", "V", "S", "D" };

        /// <summary>
        /// Indexed by DateTime.Month minus 1.
        /// </summary>
        public static readonly List<string> s_MonthNames = new List<string> { "ENERO", "FEBRERO", "MARZO", "ABRIL", "MAYO", "JUNIO", "JULIO", "AGOSTO", "SEPTIEMBRE", "OCTUBRE", "NOVIEMBRE", "DICIEMBRE" };
        public static readonly List<string> s_MonthNamesMin = new List<string> { "ENE", "FEB", "MAR", "ABR", "MAY", "JUN", "JUL", "AGO", "SEP", "OCT", "NOV", "DIC" };

        static string s_assetsPrefix = "";

        public static void SetAssetsPrefix(string prefix)
        {
            s_assetsPrefix = prefix ?? "";
        }

        public static string GetPath(string file)
        {
            // With an empty prefix the file name comes back unchanged.
            return s_assetsPrefix + file;
        }

        // Colour name ("White", "LightGray"...) or "#RGB", "#ARGB", "#RRGGBB", "#AARRGGBB"
        public static Color GetColor(string color)
        {
            if (string.IsNullOrEmpty(color))
            {
                return Color.Transparent;
            }
            if (color.StartsWith("#"))
            {
                return Color.FromHex(color);
            }
            BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase;
            // Case is ignored, so "white" finds Color.White; a static field is tried before a
            // property, members of another type are rejected, and an unknown name gives
            // Transparent, as empty input does.
            FieldInfo field = typeof(Color).GetField(color, flags);
            if (field != null && field.FieldType == typeof(Color))
            {
                return (Color)field.GetValue(null);
            }
            PropertyInfo property = typeof(Color).GetProperty(color, flags);
            if (property != null && property.PropertyType == typeof(Color))
            {
                return (Color)property.GetValue(null);
            }
            return Color.Transparent;
        }

        // Lowercase hex MD5 of the UTF-8 text
        public static string CalculateMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    // "x2" gives two lowercase digits per byte, 32 characters for the 16-byte
                    // hash.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrEmpty(email) && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        // Monday = 0 ... Sunday = 6
        public static int GetDayOfWeek(DateTime date)
        {
            // .NET counts Sunday as 0, so Sunday gives (0+6)%7 = 6 and Monday gives (1+6)%7 = 0.
            return ((int)date.DayOfWeek + 6) % 7;
        }

        // 1 for the week (Monday to Sunday) holding the 1st of the month
        public static int GetWeekOfMonth(DateTime date)
        {
            DateTime first = new DateTime(date.Year, date.Month, 1);
            // If the 1st falls on a Wednesday (index 2), day 5 gives (4+2)/7+1 = 1, and Monday the
            // 6th gives (5+2)/7+1 = 2.
            return (date.Day - 1 + GetDayOfWeek(first)) / 7 + 1;
        }
    }
}
