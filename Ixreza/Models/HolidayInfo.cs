/*
 * Describes a holiday for the server: a date range, an optional classroom id, a name and a repeat
 * flag. unique_id stays -1 until a local id is set. The copy constructor copies each field.
 * DateTime and int? are values and strings are immutable, so the copy shares nothing mutable with
 * its source.
 */
using Newtonsoft.Json;
using System;

namespace Ixreza.Models
{
    public class HolidayInfo
    {
        // Datos para BD local
        public int unique_id = -1;

        //--------------------
        // - Parámetros de envío al servidor
        //--------------------

        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime start_date = DateTime.Now;
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime end_date = DateTime.Now;
        /// <summary>
        /// Nullable, so a holiday can be sent with no classroom id at all.
        /// </summary>
        public int? classroom = null;
        public string name = "";
        public bool repeat = false;

        //-----------------------------------------------------------------------------
        public HolidayInfo()
        { }

        //-----------------------------------------------------------------------------
        public HolidayInfo(HolidayInfo other)
        {
            //--------------------
            // - Datos locales
            unique_id = other.unique_id;

            //--------------------
            // - Datos de server
            classroom = other.classroom;
            start_date = other.start_date;
            end_date = other.end_date;
            name = other.name;
            repeat = other.repeat;
        }

    }
}
