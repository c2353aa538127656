// Stands in for namespaces of Xamarin.Android and AndroidX that Ixreza.Android's files import but whose members they never
// call (Android.Animation, Android.Views.Animations, Android.Media, Android.Gms.Extensions, AndroidX.AppCompat.Widget)
// and for the two classes its `using static` lines name: one empty type each so that the usings resolve.
namespace Android.Animation
{
    internal static class Anchor { }
}

namespace Android.Views.Animations
{
    internal static class Anchor { }
}

namespace Android.Media
{
    internal static class Anchor { }
}

namespace Android.Gms.Extensions
{
    internal static class Anchor { }
}

namespace AndroidX.AppCompat.Widget
{
    internal static class Anchor { }
}

namespace Android.Icu.Text
{
    public class Transliterator { }

    public class CaseMap { }
}
