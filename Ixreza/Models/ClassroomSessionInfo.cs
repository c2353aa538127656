/*
 * Describes a recurring session by weekday index and time of day, optionally bounded by start and
 * end dates, and builds short display strings from Base.DaysOfWeekMin and Base.s_TimeSpanFormat.
 */
using System;

namespace Ixreza.Models
{
  public class ClassroomSessionInfo
  {
    public int unique_id = -1;
    public string name = "";
    public int day = -1;
    public TimeSpan time = TimeSpan.Zero;
    public DateTime? start_date = null;
    public DateTime? end_date = null;

    public ClassroomSessionInfo()
    {
    }
    public ClassroomSessionInfo(ClassroomSessionInfo other)
    {
      this.unique_id = other.unique_id;
      this.name = other.name;
      this.day = other.day;
      this.time = other.time;
      this.start_date = other.start_date;
      this.end_date = other.end_date;
    }

    /// <summary>
    /// day is used directly as an index into Base.DaysOfWeekMin, so it must hold a valid index
    /// before either string method runs.
    /// </summary>
    public string GetSessionDayAndTime()
    {
      return (Base.DaysOfWeekMin[this.day] + " " + this.time.ToString(Base.s_TimeSpanFormat));
    }
    /// <summary>
    /// A null or empty name falls back to the plain day-and-time text.
    /// </summary>
    public string GetSessionNameDayAndTime()
    {
      if(name != null && name.Length > 0)
      {
        return (name + " " + Base.DaysOfWeekMin[this.day] + " " + this.time.ToString(Base.s_TimeSpanFormat));
      }

      return (this.GetSessionDayAndTime());
    }
  }
}
