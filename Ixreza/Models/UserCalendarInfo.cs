/*
 * Holds a user's reservation-day limit, the holidays and the reserved dates.
 */
using System;
using System.Collections.Generic;

namespace Ixreza.Models
{
    public class UserCalendarInfo
    {
        public int max_reservation_days = 0;

        public List<HolidayInfo> holidays = new List<HolidayInfo>();
        public List<DateTime> reservations = new List<DateTime>();
    }
}
