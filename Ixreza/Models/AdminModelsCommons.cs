namespace Ixreza.Models
{
    /// <summary>
    /// Values start at 1, so default(ReservationType) is 0 and matches no member. RT_COUNT is 5,
    /// one past the last value, not the four real types.
    /// </summary>
    public enum ReservationType
    {
        RT_WITHOUT_REGISTER = 1,        // Solo sin registro, todo son reservas de usuarios sin registrar.
        RT_ONLY_REGISTER    = 2,        // Solo registrados, un usuario registrado es necesario para hacer la reserva.
        RT_MIXED            = 3,        // Mixto RD | RSD, Se pueden hacer reservas con o sin registrar.
        RT_COUPON           = 4,        // Reserva de tipo abono, el usuario tiene un número de sesiones que pune gastar hasta que se agoten por lo tanto es reserva de tipo registrado.

        // Counter
        RT_COUNT
    };

    /// <summary>
    /// The shared values match AdminReservationStatus, so an int casts between the two. Values 6
    /// and 7 exist only on the admin side.
    /// </summary>
    public enum ReservationStatus
    {
        PENDING_CONFIRMATION    = 1,    // Pendiente de confirmar
        CONFIRMED               = 2,    // Confirmado
        REJECTED                = 3,    // Rechazado
        PENDING_SURVEY          = 4,    // Encuesta: Pero si se rellena, la plaza estará ocupada, Sólo si se le ha enviado el link
        SURVEY_CONFIRMED        = 5,    // Encuesta completada y plaza ocupada
        CANCELLED               = 8     // Cancelada por el usuario
    }

    // Admin reservation status
    public enum AdminReservationStatus
    {
        PENDING_CONFIRMATION    = 1,
        CONFIRMED               = 2,
        REJECTED                = 3,
        PENDING_SURVEY          = 4,
        SURVEY_CONFIRMED        = 5,
        SURVEY_REJECTED         = 6,
        TIMED_OUT               = 7,
        CANCELLED               = 8
    }

    // New Notification sistem data
    // User notification status
    public enum NotificationStatus
    {
        /// <summary>
        /// Numbering differs from AdminNotificationStatus: QUEUED is 1 here but 2 there, so the two
        /// must not be cast into each other.
        /// </summary>
        QUEUED = 1,     // Created and never sent
        SENT = 2,       // Sent pending to ack
        READED = 3,     // Readed by the user
        REJECTED = 4,   // Rejected for user
        ACCEPTED = 5,
        DELETED = 6,    // Deleted by user
        FAILED = 7      // Problem on the sending process
    }

    // Notification types
    public enum NotificationType
    {
        /// <summary>
        /// COUNT is 6, one past GLOBAL, because numbering starts at 1.
        /// </summary>
        USERS_LIST = 1,             // By user list
        PENDING_TICKETS = 2,        // Pending tikets list
        CLASS_LIST = 3,             // Class registered users list
        CLASS_SESSION_LIST = 4,     // Class session registered list
        GLOBAL = 5,                 // Global

        // Coutner
        COUNT
    }

    // Admin notification status
    public enum AdminNotificationStatus
    {
        ADDED = 1,      // Created and added on the database
        QUEUED = 2,     // Waiting to send
        SENDING = 3,    // Sendint process
        COMPLETED = 4,  // Completed
        FAILED = 5      // Something was wrong
    }

    // User states
    public enum EUserStatus
    {
        /// <summary>
        /// ST_OFFLINE is 0, so an unset int status reads as offline.
        /// </summary>
        ST_OFFLINE      = 0,
        ST_REGISTERED   = 1,
        ST_CONFIRMED    = 2,
        ST_BLOCKED      = 3
    }

    // Reservation priority
    public enum ReservationPriority
    {
        /// <summary>
        /// Numbering starts at 0, so PRIORITY_COUNT (6) equals the number of priorities and fits as
        /// an array length.
        /// </summary>
        URGENCY,
        REVISION,
        GENERAL,
        ORTHODONTICS,
        IMPLANTOLOGY,
        OTHERS,
        
        // Counter
        PRIORITY_COUNT
    };

    // Remider types
    public enum RemiderType
    {
        REMINDER_TIME = 1,      // 1 - Recordatario cada X horas
        REMINDER_CANCEL = 2,    // 2 - Recordatorio si la reserva se cancela
    };
}
