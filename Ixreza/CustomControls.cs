using Xamarin.Forms;

namespace Ixreza
{
    // Plain controls that the platform renderers restyle
    public class CustomDatePicker : DatePicker
    {
    }

    /// <summary>
    /// No members of their own; only the type differs from the base control.
    /// </summary>
    public class CustomTimePicker : TimePicker
    {
    }

    public class CustomScrollView : ScrollView
    {
    }

    public class CustomStackLayout : StackLayout
    {
    }
}
