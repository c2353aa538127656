/*
 * Holds one reservation as the admin side sees it. Its two dates are read and written through
 * CustomDateTimeConverter when Newtonsoft.Json serializes them. A copy constructor and two static
 * helpers turn the stored status and priority integers into Spanish display labels. The defaults
 * act as an empty record: -1 for unique_id, null foreign keys, CONFIRMED status and
 * DateTime.MinValue dates.
 */
using Newtonsoft.Json;
using System;

namespace Ixreza.Models
{
  public class AdminReservationInfo
  {
    public int unique_id = -1;
    public int? classroom_id = null;
    public int status = (int)ReservationStatus.CONFIRMED;
    public int? user_id = null;
    public int? coupon_id = null;
    public int priority = 0;
    [JsonConverter(typeof(CustomDateTimeConverter))]
    public DateTime creation_date = DateTime.MinValue;
    public string name = "";
    public string email = "";
    public string phone = "";
    [JsonConverter(typeof(CustomDateTimeConverter))]
    public DateTime date = DateTime.MinValue;
    public string comments = "";
    public string notes = "";
    public int duration = 0;
    public int amount = 0;
    public int reminder_status = 0;
    public string code = "";
    public int extra_1 = -1;
    public int extra_2 = -1;

    public AdminReservationInfo()
    {
    }
    /// <summary>
    /// Copies all nineteen fields one by one, so a field added to the class must be added here too,
    /// or copies will keep its default.
    /// </summary>
    public AdminReservationInfo(AdminReservationInfo info)
    {
      unique_id = info.unique_id;
      classroom_id = info.classroom_id;
      status = info.status;
      user_id = info.user_id;
      coupon_id = info.coupon_id;
      priority = info.priority;
      creation_date = info.creation_date;
      name = info.name;
      email = info.email;
      phone = info.phone;
      date = info.date;
      comments = info.comments;
      notes = info.notes;
      duration = info.duration;
      amount = info.amount;
      reminder_status = info.reminder_status;
      code = info.code;
      extra_1 = info.extra_1;
      extra_2 = info.extra_2;
    }

    /// <summary>
    /// PENDING_SURVEY and SURVEY_CONFIRMED both show as "Completado"; any value outside the six
    /// listed statuses shows "-----".
    /// </summary>
    public static string GetAdminReservationStatusString(int iStatus)
    {
      switch (iStatus)
      {
        case (int)ReservationStatus.PENDING_CONFIRMATION: return "Pendiente";

        case (int)ReservationStatus.CONFIRMED: return "Confirmado";

        case (int)ReservationStatus.PENDING_SURVEY: return "Completado";

        case (int)ReservationStatus.SURVEY_CONFIRMED: return "Completado";

        case (int)ReservationStatus.REJECTED: return "Rechazado";

        case (int)ReservationStatus.CANCELLED: return "Cancelado";
      }
      return "-----";
    }

    /// <summary>
    /// Any unlisted value falls back to "Urgencia", the same label as URGENCY, so an unknown
    /// priority reads as urgent on screen.
    /// </summary>
    public static string GetReservationPriorityString(int iPriority)
    {
      switch (iPriority)
      {
        case (int)ReservationPriority.URGENCY: return "Urgencia";

        case (int)ReservationPriority.REVISION: return "Revisión";

        case (int)ReservationPriority.GENERAL: return "General";

        case (int)ReservationPriority.ORTHODONTICS: return "Ortodoncia";

        case (int)ReservationPriority.IMPLANTOLOGY: return "Implantología";

        case (int)ReservationPriority.OTHERS: return "Otros";
      }
      return "Urgencia";
    }
  }
}
