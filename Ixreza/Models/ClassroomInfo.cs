/*
 * Models a classroom's reservation settings together with its sessions and reminders, and edits
 * those two lists in memory. Sessions and reminders that arrive with unique_id -1 get negative
 * temporary ids from one private counter shared by both lists, and each call takes a new, lower
 * number. Lookups and deletes search the lists by unique_id. The copy constructor rebuilds both
 * lists from per-item copies.
 */
using Ixreza.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Ixreza.Models
{
    /// <summary>
    /// unique_id and reservation_type start at -1, which matches no ReservationType member, until
    /// they are set. The two dates are written through CustomDateTimeConverter.
    /// </summary>
    public class ClassroomInfo
    {
        // Local Database
        public int unique_id = -1;

        // General data
        public int reservation_type = -1;
        public string name = "";
        public string description = "";
        public int duration;
        public int max_number;
        public bool auto_confirmation;

        // Fechas
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime start_date = DateTime.Now;
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime? end_date = null;

        // Administrador
        public bool admin_reservations;
        public int reservation_days;

        // Género 
        public bool gender_types;
        public int max_gender_diff;
        public int min_gender_to_check;

        //GPS
        public double? mapX = null;
        /// <summary>
        /// mapX and mapY stay null while no position is given.
        /// </summary>
        public double? mapY = null;

        // Sesiones de la clase
        public List<ClassroomSessionInfo> sessions = new List<ClassroomSessionInfo>();
        /// <summary>
        /// On a new instance both lists start empty rather than null, so Find and Add can run at
        /// once.
        /// </summary>
        public List<ClassroomReminderInfo> reminders = new List<ClassroomReminderInfo>();

        // No guardados en Bd
        private int unregistered_ids = -1;

        //-----------------------------------------------------------------------------
        public ClassroomInfo()
        {

        }

        //-----------------------------------------------------------------------------
        public ClassroomInfo(ClassroomInfo other)
        {
            unique_id = other.unique_id;
            reservation_type = other.reservation_type;
            name = other.name;
            description = other.description;
            duration = other.duration;
            max_number = other.max_number;
            auto_confirmation = other.auto_confirmation;
            start_date = other.start_date;
            end_date = other.end_date;
            admin_reservations = other.admin_reservations;
            reservation_days = other.reservation_days;
            gender_types = other.gender_types;
            max_gender_diff = other.max_gender_diff;
            min_gender_to_check = other.min_gender_to_check;
            mapX = other.mapX;
            mapY = other.mapY;
            // Carrying the counter over lets the copy keep numbering temporary ids from where the
            // source stopped.
            unregistered_ids = other.unregistered_ids;


            // Each item is rebuilt through its own copy constructor, so adding or removing items
            // on the copy's lists leaves the source's lists unchanged.
            sessions = new List<ClassroomSessionInfo>();
            foreach (var s in other.sessions)
                sessions.Add(new ClassroomSessionInfo(s));

            reminders = new List<ClassroomReminderInfo>();
            foreach (var s in other.reminders)
                reminders.Add(new ClassroomReminderInfo(s));
        }

        //-----------------------------------------------------------------------------
        public bool CanReserveRegisteredUsers()
        {
            // RT_MIXED passes both this check and CanReserveUnregisteredUsers. RT_COUPON and the
            // -1 default pass neither.
            return reservation_type == (int)ReservationType.RT_ONLY_REGISTER || reservation_type == (int)ReservationType.RT_MIXED;
        }

        //-----------------------------------------------------------------------------
        public bool CanReserveUnregisteredUsers()
        {
            return reservation_type == (int)ReservationType.RT_WITHOUT_REGISTER || reservation_type == (int)ReservationType.RT_MIXED;
        }

        //-----------------------------------------------------------------------------
        public ClassroomSessionInfo GetSessionInfo(int id)
        {
            // List.Find returns null when no session has this id.
            return sessions.Find(s => s.unique_id == id);
        }

        //-----------------------------------------------------------------------------
        public void AddSession(ClassroomSessionInfo info)
        {
            // -1 marks an item without an id. The pre-decrement moves the counter before using it,
            // so -1 is never handed out. Example: on a new object, AddSession then AddReminder
            // assign -2 and then -3.
            if (info.unique_id == -1)
                info.unique_id = --unregistered_ids;

            sessions.Add(info);
        }

        //-----------------------------------------------------------------------------
        public void DeleteSession(int id)
        {
            // Only the first session with the id is removed; an id that is not found changes
            // nothing.
            var session = sessions.Find(s => s.unique_id == id);
            if (session != null)
                sessions.Remove(session);
        }

        //-----------------------------------------------------------------------------
        public ClassroomReminderInfo GetReminderInfo(int id)
        {
            return reminders.Find(s => s.unique_id == id);
        }

        //-----------------------------------------------------------------------------
        public void AddReminder(ClassroomReminderInfo info)
        {
            // Uses the same counter as AddSession, so a reminder's temporary id never repeats a
            // session's within this object.
            if (info.unique_id == -1)
                info.unique_id = --unregistered_ids;

            reminders.Add(info);
        }

        //-----------------------------------------------------------------------------
        public void DeleteReminder(int id)
        {
            // Only the first match is removed; an unknown id changes nothing.
            var info = reminders.Find(s => s.unique_id == id);
            if (info != null)
                reminders.Remove(info);
        }

        //-----------------------------------------------------------------------------
        public static string GetReservationType(int id)
        {
            // Maps a reservation type number to its Spanish display label.
            switch (id)
            {
                case (int)ReservationType.RT_WITHOUT_REGISTER:  return "Sin Registro";
                case (int)ReservationType.RT_ONLY_REGISTER:     return "Solo Registrados";
                case (int)ReservationType.RT_MIXED:             return "Registrados y Sin Registrar";
                case (int)ReservationType.RT_COUPON:            return "Abono";
            }

            // Any other number, including the -1 default, gets "---".
            return "---";
        }
    }
}
