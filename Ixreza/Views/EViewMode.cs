/*
 * Selects monthly or weekly view; Monthly_View equals 0.
 */
using Xamarin.Forms;

namespace Ixreza.Views
{
    public enum EViewMode
    {
        Monthly_View,
        Weekly_view
    };
}
