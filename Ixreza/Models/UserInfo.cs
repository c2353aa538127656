/*
 * Models a user record for the server. A new user defaults to ST_REGISTERED, active and created
 * now, with unique_id -1 until a local id is set. The copy constructor copies all thirteen fields.
 * GetCompleteName builds a display name, and GetStatusString maps status numbers to Spanish
 * labels.
 */
using Newtonsoft.Json;
using System;

namespace Ixreza.Models
{
    public class UserInfo
    {
        // Datos para local
        public int unique_id= -1;

        //--------------------
        // - Parámetros de envío al servidor
        //--------------------
        public string name = "";
        public string surname = "";
        public string phone = "";
        public string email = "";
        public string md5 = "";
        public int gender = 0;
        /// <summary>
        /// Nullable, so a user can have no group.
        /// </summary>
        public int? group = null;
        /// <summary>
        /// Defaults to ST_REGISTERED, which is 1.
        /// </summary>
        public int status = (int)EUserStatus.ST_REGISTERED;
        public int tickets = 0;
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime created = DateTime.Now;
        public bool active = true;
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime? birthday = null;

        public UserInfo()
        { }

        public UserInfo(UserInfo other)
        {
            unique_id = other.unique_id;
            name = other.name;
            surname = other.surname;
            phone = other.phone;
            email = other.email;
            md5 = other.md5;
            gender = other.gender;
            group = other.group;
            status = other.status;
            tickets = other.tickets;
            created = other.created;
            birthday = other.birthday;
            active = other.active;
        }

        //-----------------------------------------------------------------------------
        public string GetCompleteName()
        {
            // Always inserts the space. Example: name "A" and an empty surname give "A ".
            return name + " " + surname;
        }

        //-----------------------------------------------------------------------------
        public static string GetStatusString(int status)
        {
            // Compares against EUserStatus values.
            switch (status)
            {
                case (int)EUserStatus.ST_OFFLINE:       return "Sin Registrar";
                case (int)EUserStatus.ST_REGISTERED:    return "Registrado";
                case (int)EUserStatus.ST_CONFIRMED:     return "Confirmado";
                case (int)EUserStatus.ST_BLOCKED:       return "Bloqueado";
            }

            // Any number outside 0 to 3 returns an empty label.
            return "";
        }
    }
}
