/*
 * Shows the company's schedule, email, phone and address, and points three buttons at phone, mail
 * and map URIs. It creates no views itself: the labels and buttons come by name from PageFactory
 * on the first OnAppearing. The data is read again from AppManager on every appearance. The
 * company contact setting is used if present, otherwise the global config contact. It sends no
 * queries, so QueryFinished always returns false.
 */
using System;

using Xamarin.Essentials;
using Xamarin.Forms;

using Newtonsoft.Json;

namespace Ixreza.Views
{
    public class ContactPage : MainPage, IWebQueryCallable
    {
        protected CustomLabel m_scheduleLabel = null;
        protected CustomLabel m_emailLabel = null;
        protected CustomLabel m_phoneLabel = null;
        protected CustomLabel m_addressLabel = null;

        protected LibraryElement m_phoneButton = null;
        protected LibraryElement m_mailButton = null;
        protected LibraryElement m_mapButton = null;

        public ContactPage(MainPage prevPage) : base (prevPage)
        {

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A null schedule label marks the first appearance. The four labels and three buttons
            // are looked up once and then reused.
            if (m_scheduleLabel == null)
            {
                m_scheduleLabel = PageFactory.GetInstance.GetElement("ScheduleLabel").m_visualElement as CustomLabel;
                m_emailLabel = PageFactory.GetInstance.GetElement("EmailLabel").m_visualElement as CustomLabel;
                m_phoneLabel = PageFactory.GetInstance.GetElement("PhoneLabel").m_visualElement as CustomLabel;
                m_addressLabel = PageFactory.GetInstance.GetElement("AddressLabel").m_visualElement as CustomLabel;

                m_phoneButton = PageFactory.GetInstance.GetElement("PhoneButton");
                m_mailButton = PageFactory.GetInstance.GetElement("MailButton");
                m_mapButton = PageFactory.GetInstance.GetElement("MapButton");
            }

            ContactInfo contactInfo = null;
            string contactString = AppManager.GetInstance.GetCompanySettings(CompanySettings.SETTINGS_COMPANY_CONTACT);
            if (!String.IsNullOrEmpty(contactString))
            {
                // The stored setting has its escaped quotes (\") turned into plain quotes before
                // it is parsed as JSON.
                contactInfo = JsonConvert.DeserializeObject<ContactInfo>(contactString.Replace("\\\"", "\""));
            } else
            {
                contactInfo = JsonConvert.DeserializeObject<ContactInfo>(AppManager.GetInstance.GetGlobalConfig().contact);
            }

            // If parsing yields null, the labels and tap actions keep whatever they held before.
            if (contactInfo != null)
            {
                m_scheduleLabel.Text = contactInfo.schedule;
                m_emailLabel.Text = contactInfo.email;
                m_phoneLabel.Text = contactInfo.tel;
                m_addressLabel.Text = contactInfo.addr;
                // The stored phone number gets "+34" placed in front of it as it stands.
                m_phoneButton.TapAction = "URI:tel:+34" + contactInfo.tel;
                m_mailButton.TapAction = "URI:mailto:" + contactInfo.email;
                // HttpUtility.UrlEncode turns spaces into '+'. For example, "Calle 1" becomes
                // "geo:?q=Calle+1".
                m_mapButton.TapAction = "URI:geo:?q=" + System.Web.HttpUtility.UrlEncode(contactInfo.addr);
            }

            UpdateContactLabels();
            AppManager.GetInstance.AddCaller(this);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            AppManager.GetInstance.RemoveCaller(this);
        }

        public override void OnLoadFinished()
        {
            base.OnLoadFinished();
        }

        private void UpdateContactLabels()
        {
            // Every contact label uses 95% of the Buttons group size. For example, a group size of
            // 20 gives 19.
            double fontSizeBase = PageFactory.GetInstance.GetElementFactory().GetResizeGroupSize(Base.TextGroup.Buttons) * 0.95;

            m_scheduleLabel.FontSize = fontSizeBase;
            m_emailLabel.FontSize = fontSizeBase;
            m_phoneLabel.FontSize = fontSizeBase;
            m_addressLabel.FontSize = fontSizeBase;
        }

        public override bool QueryFinished(string query, int value, string result)
        {

            return false;
        }

        /// <summary>
        /// Newtonsoft fills these public fields from the JSON keys of the same names.
        /// </summary>
        public class ContactInfo
        {
            public string schedule;
            public string tel;
            public string email;
            public string addr;
        }
    }
}
