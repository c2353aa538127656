/*
 * Holds one notification as delivered to a user, with its type, an optional reservation id,
 * status, send date and an index.
 */
using System;

namespace Ixreza.Models
{
    public class UserNotificationInfo
    {
        public int unique_id;
        public int notification_id;
        public int type_id; // Tipo NotificationType
        public int? reservation_id = null;

        public string title;
        public string message;
        public string html;

        public int status;

        public DateTime send_date;

        public int index;
    }
}
