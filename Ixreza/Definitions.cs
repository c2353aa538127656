/*
 * Declares the shared types of the Ixreza namespace. These are option enums for image aspect, UI
 * element kind, layout and text alignment; interfaces for loading asset text, picking a photo,
 * handling page taps and reporting finished web queries; and a numeric error code enum. The four
 * option enums carry StringEnumConverter, so JSON holds their member names rather than numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Ixreza.Models;
using Ixreza;

namespace Ixreza
{
    // Definciones

    [DefaultValue(AspectOpt.Fill)]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AspectOpt
    {
        /// <summary>
        /// Members have no explicit values, so they number from 0 in declaration order. That order
        /// matters only where the numbers, not the JSON names, are used.
        /// </summary>
        AspectFit,
        AspectFill,
        Fill
    };

    [DefaultValue(ElementType.None)]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ElementType
    {
        /// <summary>
        /// None is first and so equals 0, the value an unset ElementType field holds.
        /// </summary>
        None,
        Grid,
        HorizontalStackLayout,
        VerticalStackLayout,
        Selector,
        AbsoluteLayout,
        ScrollView,
        Label,
        CustomLabel,
        Image,
        Button,
        Entry,
        Editor,
        DatePicker,
        Picker,
        TimePicker,
        Browser,
        Map,
        CustomMap,
        MapPin,
        Frame
    };

    [DefaultValue(LayoutOpt.Fill)]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum LayoutOpt
    {
        Start,
        Center,
        End,
        Fill,
        StartAndExpand,
        CenterAndExpand,
        EndAndExpand,
        FillAndExpand
    };

    [DefaultValue(TextOpt.Center)]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TextOpt { Start, Center, End };

    public interface IAssetsManager
    {
        void InitBasePath();

        string LoadTextFile(string sFilename);
    }

    public interface IPhotoPickerService
    {
        Task<string> GetImagePathAsync();
    }

    public interface IPageCallbacksManager
    {
        void SetCurrentUWPPage(object page);

        void TapManagement(MainPage page, string argument);
    }

    public interface IWebQueryCallable
    {
        bool QueryFinished(string query, int value, string result);
    }

    /// <summary>
    /// OK is 0 and every failure is negative. CONNECTION_ERROR sits at -100, apart from the run
    /// from -1 to -14.
    /// </summary>
    public enum ErrorCode
    {
        OK = 0,
        CONNECTION_ERROR = -100,
        UNKNOWN = -1,
        EXCEPTION = -2,
        INVALID_APP_DATA = -3,
        INVALID_EMPLOYEE_DATA = -4,
        ALREADY_REGISTERED_USER = -5,
        INVALID_CODE = -6,
        INVALID_USER_DATA = -7,
        EMPLOYEE_NEED_PERMISSION = -8,
        SESSION_FULL = -9,
        PENDING_SCHEDULE = -10,
        INVALID_APP_VERSION = -11,
        INVALID_DATES = -12,
        SESSION_EXPIRED = -13,
        DATABASE_ERROR = -14
    };
}
