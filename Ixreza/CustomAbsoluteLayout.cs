/*
 * Extends AbsoluteLayout with a date, a mode number and a session count.
 */
using System;
using Xamarin.Forms;

namespace Ixreza
{
    // A calendar day cell
    public class CustomAbsoluteLayout : AbsoluteLayout
    {
        public DateTime Datetime { get; set; }
        public int Mode { get; set; }
        public int SessionsCount { get; set; }
    }
}
