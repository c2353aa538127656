/*
 * Date input that can be left empty: a switch in the first column decides whether a date is set,
 * and a date picker in the third column supplies it. m_value is null while the switch is off and
 * holds the picker's date while it is on. SetValue, the switch's Toggled handler and the picker's
 * DateSelected handler keep it in step. An optional external view is enabled along with the value.
 * Two force-disabled flags keep the picker or that view inactive even when a date is set.
 */
using System;

using Xamarin.Forms;

namespace Ixreza
{
    public class OptionalDatePicker : Grid
    {
        protected DateTime? m_value;
        protected Switch m_activeSwitch;
        protected DatePicker m_datePicker;
        protected View m_externalView;
        protected bool m_bForceDisabled = false;
        protected bool m_bForceDisabledExternal = false;

        public OptionalDatePicker()
        {
            this.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Star widths 6:1:10 give the switch about 6/17 of the width, an empty spacer 1/17 and
            // the picker 10/17.
            this.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
            this.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            this.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10, GridUnitType.Star) });

            m_activeSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
                OnColor = AppManager.GetInstance.GetAppConfig().buttonColor
            };

            if (Device.RuntimePlatform == Device.Android)
            {
                m_activeSwitch.ThumbColor = Color.White;
            }

            m_activeSwitch.Toggled += ActiveSwitch_Toggled;
            this.Children.Add(m_activeSwitch, 0, 0);

            m_datePicker = new DatePicker
            {
                Format = Base.s_USER_DateFormat,
                FontSize = 12,
                FontFamily = Base.s_defaultFontFamily,
                TextColor = Color.Black,
                BackgroundColor = Color.Transparent
            };
            m_datePicker.DateSelected += DatePicker_DateSelected;
            this.Children.Add(m_datePicker, 2, 0);
        }

        public Switch GetSwitch()
        {
            return m_activeSwitch;
        }

        public DatePicker GetDatePicker()
        {
            return m_datePicker;
        }

        public void SetExternalView(View view)
        {
            m_externalView = view;

            if (m_externalView != null)
            {
                // Brings the newly attached view in line with the current value right away.
                m_externalView.IsEnabled = !m_bForceDisabledExternal && m_value != null;
            }
        }

        public DateTime? GetValue()
        {
            return m_value;
        }

        public void SetValue(DateTime? date)
        {
            m_value = date;
            // With no value, or when force-disabled, the picker is made input-transparent and
            // grayed out rather than disabled.
            bool bEnable = !m_bForceDisabled && m_value != null;
            m_datePicker.InputTransparent = !bEnable;
            m_datePicker.TextColor = bEnable ? Color.Black : Color.Gray;

            if (m_externalView != null)
            {
                m_externalView.IsEnabled = !m_bForceDisabledExternal && m_value != null;
            }

            if (date != null)
            {
                // The date is written before the switch is turned on, so if turning it on raises
                // Toggled, that handler reads this new date into m_value.
                m_datePicker.Date = (DateTime)date;
                m_activeSwitch.IsToggled = true;
            }
            else
            {
                m_activeSwitch.IsToggled = false;
            }
        }

        private void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
            // With the switch off, picked dates are not recorded and the value stays null.
            if (m_activeSwitch.IsToggled)
            {
                m_value = m_datePicker.Date;
            }
        }

        public void SetEnabled(bool bEnabled, bool bForcedDisabled = false, bool bForcedDisabledExternal = false)
        {
            // Only stores the force flags; they take effect on the next SetValue or toggle, not on
            // the picker's current state.
            m_activeSwitch.IsEnabled = bEnabled;
            m_bForceDisabled = bForcedDisabled;
            m_bForceDisabledExternal = bForcedDisabledExternal;
        }

        private void ActiveSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            bool bEnabled = !m_bForceDisabled && m_activeSwitch.IsToggled;
            m_datePicker.InputTransparent = !bEnabled;
            m_datePicker.TextColor = bEnabled ? Color.Black : Color.Gray;

            if (m_externalView != null)
            {
                m_externalView.IsEnabled = !m_bForceDisabledExternal && m_activeSwitch.IsToggled;
            }

            if (!m_activeSwitch.IsToggled)
            {
                m_value = null;
            }
            else
            {
                m_value = m_datePicker.Date;
            }
        }
    }
}
