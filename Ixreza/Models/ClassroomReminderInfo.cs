/*
 * Describes one reminder setting: its type, texts, a time value and whether it goes out by email
 * and by notification. It has a field-by-field copy constructor and a helper that names the
 * reminder type in Spanish.
 */
namespace Ixreza.Models
{
  public class ClassroomReminderInfo
  {
    public int unique_id = -1;

    public int type_id = -1;
    public string name = "";
    public string title = "";
    public string message = "";
    public int time = 0;
    public bool email_enabled = false;
    public bool notification_enabled = false;

    public ClassroomReminderInfo()
    {
    }

    public ClassroomReminderInfo(ClassroomReminderInfo other)
    {
      this.unique_id = other.unique_id;
      this.type_id = other.type_id;
      this.name = other.name;
      this.title = other.title;
      this.message = other.message;
      this.time = other.time;
      this.email_enabled = other.email_enabled;
      this.notification_enabled = other.notification_enabled;
    }

    /// <summary>
    /// Only REMINDER_TIME and REMINDER_CANCEL have names; any other id yields "---".
    /// </summary>
    public static string GetReminderTypeName(int id)
    {
      switch(id)
      {
        case (int)RemiderType.REMINDER_TIME: return "Tiempo";
        case (int)RemiderType.REMINDER_CANCEL: return "Cancelación";
      }
      return "---";
    }
  }
}
