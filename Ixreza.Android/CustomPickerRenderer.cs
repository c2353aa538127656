/*
 * Replaces the picker's tap behaviour with its own dialog. On each tap it builds a NumberPicker
 * from the Forms Picker's items inside an AlertDialog. On Ok it writes the chosen index back to
 * the element and shows that item's text. While the dialog is open the element's IsFocused is
 * true; Cancel, Ok and any dismissal set it back to false. The Ok button takes the app's
 * configured button colour and Cancel is grey.
 */
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Widget;
using Ixreza;
using Ixreza.Droid;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static Android.Icu.Text.CaseMap;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(CustomPicker), typeof(CustomPickerRenderer))]
namespace Ixreza.Droid
{
    class CustomPickerRenderer : PickerRenderer
    {
        /// <summary>
        /// Dialog currently shown; it is set to null when Cancel or Ok is pressed.
        /// </summary>
        AlertDialog _dialog;
        /// <summary>
        /// Exposes the element through IElementController, so the renderer can set bindable
        /// properties with SetValueFromRenderer.
        /// </summary>
        IElementController ElementController => Element;

        public CustomPickerRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // The click handler is detached before disposal, so the native control no longer calls
            // into this renderer.
            if (Control != null)
            {
                Control.Click -= Control_Click;
            }
            base.Dispose(disposing);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                Control.SetBackgroundResource(Resource.Drawable.edittext);

                Control.Gravity = GravityFlags.CenterVertical | GravityFlags.Start;
                // Removing before adding keeps a single subscription when OnElementChanged runs
                // more than once for the same control.
                Control.Click -= Control_Click;
                Control.Click += Control_Click;
            }
        }

        private void Control_Click(object sender, EventArgs e)
        {
            Picker model = Element;
            var picker = new NumberPicker(Context);

            // With no items the NumberPicker is left unconfigured, and the dialog still opens.
            if (model.Items != null && model.Items.Any())
            {
                // The range runs from 0 to Count - 1, so each wheel value is an item index. For
                // example, three items give values 0, 1 and 2, displayed as their item strings.
                picker.MaxValue = model.Items.Count - 1;
                picker.MinValue = 0;
                picker.SetDisplayedValues(model.Items.ToArray());
                picker.WrapSelectorWheel = false;
                // Blocking descendant focus keeps the picker's inner text field from taking focus.
                picker.DescendantFocusability = DescendantFocusability.BlockDescendants;
                picker.Value = model.SelectedIndex;
            }

            var layout = new LinearLayout(Context) { Orientation = Android.Widget.Orientation.Vertical };
            layout.AddView(picker);

            // Focus is raised before the dialog is built. Every exit path below lowers it again.
            ElementController.SetValueFromRenderer(VisualElement.IsFocusedProperty, true);

            var alert = new AlertDialog.Builder(Context);
            alert.SetView(layout);
            alert.SetTitle(model.Title ?? "");

            alert.SetNegativeButton("Cancel", (s, a) =>
            {
                ElementController?.SetValueFromRenderer(VisualElement.IsFocusedProperty, false);
                Control?.ClearFocus();
                _dialog = null;
            });

            alert.SetPositiveButton("Ok", (s, a) =>
            {
                if (ElementController != null)
                {
                    // The wheel value is written straight into SelectedIndex. The control text is
                    // then taken from the item at the index the element now reports.
                    ElementController.SetValueFromRenderer(Xamarin.Forms.Picker.SelectedIndexProperty, picker.Value);
                    if (Element != null)
                    {
                        if(model.Items.Count > 0 && Element.SelectedIndex >= 0)
                        {
                            Control.Text = model.Items[Element.SelectedIndex];
                        }
                        ElementController.SetValueFromRenderer(VisualElement.IsFocusedProperty, false);
                        Control?.ClearFocus();
                    }
                }

                _dialog = null;
            });

            _dialog = alert.Create();
            // The dismiss event fires on every close, including back or a tap outside, so
            // IsFocused is cleared even when neither button was pressed.
            _dialog.DismissEvent += (ssender, args) =>
            {
                ElementController?.SetValueFromRenderer(VisualElement.IsFocusedProperty, false);
            };
            _dialog.Show();
            // Dialog buttons exist only after Show, so their text colours are set afterwards.
            var pButton = _dialog.GetButton((int)Android.Content.DialogButtonType.Positive);
            pButton.SetTextColor(AppManager.GetInstance.GetAppConfig().buttonColor.ToAndroid());

            var nButton = _dialog.GetButton((int)Android.Content.DialogButtonType.Negative);
            nButton.SetTextColor(Color.Gray);
        }
    }
}
