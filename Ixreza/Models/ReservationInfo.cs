/*
 * Models one reservation sent to the server, plus the local-only fields code and class_name, and
 * maps status numbers to Spanish labels. New instances default to CONFIRMED, today's date at
 * midnight, and creation_date DateTime.MinValue. The copy constructor copies every field one by
 * one.
 */
using Ixreza;
using Newtonsoft.Json;
using System;

namespace Ixreza.Models
{
    public class ReservationInfo
    {
        //--------------------
        // - Parámetros de envío al servidor
        //--------------------

        // Id de la reserva en Bbdd del server
        public int unique_id = -1;

        // La Clase y su sesion
        public int? classroom_id;
        public int? session_id;
        /// <summary>
        /// Defaults to CONFIRMED, which is 2.
        /// </summary>
        public int status = (int)ReservationStatus.CONFIRMED;
        public int? user_id;

        // Tipo de prioridad
        public int priority = -1;

        // Datos de la reserva
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime creation_date = DateTime.MinValue;
        public string name = "";
        public string email = "";
        public string phone = "";
        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime date = DateTime.Now.Date;
        public string comments = "";
        public int amount = 0;
        public int reminder_status = 0;
        /// <summary>
        /// coupon_id and reservation_id stay null until set.
        /// </summary>
        public int? coupon_id = null;
        public int? reservation_id = null;
        public int extra_1 = 0;
        public int extra_2 = 0;


        //--------------------
        // - En local
        //--------------------
        public string code = "";
        public string class_name = "";

        //-----------------------------------------------------------------------------
        public ReservationInfo()
        { }

        //-----------------------------------------------------------------------------
        public ReservationInfo(ReservationInfo info)
        {
            // Each of the twenty fields is assigned in turn. Strings are immutable and the rest
            // are value types, so the copy shares no mutable state with its source.
            unique_id = info.unique_id;
            classroom_id = info.classroom_id;
            session_id = info.session_id;
            status = info.status;
            user_id = info.user_id;
            priority = info.priority;
            coupon_id = info.coupon_id;
            creation_date = info.creation_date;
            name = info.name;
            email = info.email;
            phone = info.phone;
            date = info.date;
            comments = info.comments;
            amount = info.amount;
            reminder_status = info.reminder_status;
            reservation_id = info.reservation_id;
            extra_1 = info.extra_1;
            extra_2 = info.extra_2;
            code = info.code;
            class_name = info.class_name;
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Obtiene un string con el estado de la reserva para mostrarlo
        /// </summary>
        /// <param name="iStatus"></param>
        /// <returns></returns>
        public static string GetReservationStatusString(int iStatus)
        {          
            // Compares against ReservationStatus values.
            switch(iStatus)
            {
                case (int)ReservationStatus.PENDING_CONFIRMATION:   return "Pendiente";
                case (int)ReservationStatus.CONFIRMED:              return "Confirmada";
                case (int)ReservationStatus.REJECTED:               return "Rechazada";
                case (int)ReservationStatus.PENDING_SURVEY:         return "Encuesta";
                case (int)ReservationStatus.SURVEY_CONFIRMED:       return "Completada";
                case (int)ReservationStatus.CANCELLED:              return "Cancelada";
            }

            // Reached by any unlisted number, so it shares "Pendiente" with PENDING_CONFIRMATION.
            // Example: 6 and 7, which appear only in AdminReservationStatus, both return
            // "Pendiente".
            return "Pendiente";
        }
        
        //-----------------------------------------------------------------------------
        public static string GetReservationPriorityString(int priority)
        {
            return "";
        }
    }
}
