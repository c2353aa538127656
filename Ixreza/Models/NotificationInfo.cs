/*
 * Holds an admin notification record and turns status and type numbers into Spanish labels for
 * display.
 */
using System;

namespace Ixreza.Models
{
    public class NotificationInfo
    {
        public int unique_id;
        /// <summary>
        /// Nullable, so a record can carry no employee id.
        /// </summary>
        public int? employee_id;

        public int status;    
        public string title;
        public string message;
        public string html;

        public DateTime send_date;

        /// <summary>
        /// devices_pending and devices_sent hold two separate delivery counts.
        /// </summary>
        public int devices_pending;
        public int devices_sent;

        public bool email;
        public bool notification;

        //-----------------------------------------------------------------------------
        public static string GetNotificationStatusName(int id)
        {
            // The int is cast to AdminNotificationStatus. ADDED has no case, so it falls through
            // to the default label.
            switch ((AdminNotificationStatus)id)
            {
                case AdminNotificationStatus.QUEUED:     return "Pendiente";
                case AdminNotificationStatus.SENDING:    return "Enviando";
                case AdminNotificationStatus.COMPLETED:  return "Completado";
                case AdminNotificationStatus.FAILED:     return "Error";
            }

            // Reached by ADDED (1) and by any unknown number. Example: 7 matches no case and
            // returns "Añadido".
            return "Añadido";
        }

        //-----------------------------------------------------------------------------
        public static string GetNotificationTypeName(int id)
        {
            // Reads the number as a NotificationType member.
            switch ((NotificationType)id)
            {
                case NotificationType.USERS_LIST:           return "Clientes";
                case NotificationType.PENDING_TICKETS:      return "Tickets";
                case NotificationType.CLASS_LIST:           return "Clase";
                case NotificationType.CLASS_SESSION_LIST:   return "Sesión";
                case NotificationType.GLOBAL:               return "Global";
            }

            // USERS_LIST and any unknown number, COUNT (6) among them, share the label "Clientes".
            return "Clientes";
        }
    }
}
