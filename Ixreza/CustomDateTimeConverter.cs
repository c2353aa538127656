/*
 * Newtonsoft.Json converter for DateTime and nullable DateTime. A value the reader already parsed
 * is returned as is; text is tried against the exact JSON format with invariant culture, then
 * handed to DateTime.Parse. Writing uses the same format, so values round-trip at whole-second
 * precision.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Ixreza
{
    // DateTime and DateTime? as Base.s_JSON_DateTimeFormat text; null or "" read as null (default for DateTime)
    public class CustomDateTimeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The token is already a DateTime when the reader's own date parsing recognized it.
            if (reader.Value is DateTime date)
            {
                return date;
            }
            string text = reader.Value as string;
            if (string.IsNullOrEmpty(text))
            {
                return objectType == typeof(DateTime?) ? (object)null : default(DateTime);
            }
            if (DateTime.TryParseExact(text, Base.s_JSON_DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            // Other text, such as ISO 8601 with a "T", goes to DateTime.Parse, which throws
            // FormatException when it cannot read it.
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
            }
            else
            {
                // Fractions of a second are dropped on writing.
                writer.WriteValue(((DateTime)value).ToString(Base.s_JSON_DateTimeFormat, CultureInfo.InvariantCulture));
            }
        }
    }
}
