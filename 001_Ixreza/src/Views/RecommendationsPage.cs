using System;
using System.Linq;
using Xamarin.Forms;
using Ixreza.Models;

namespace Ixreza.Views
{
    public class RecommendationsPage : MainPage, IWebQueryCallable
    {
        protected StackLayout m_layout = null;

        public RecommendationsPage(MainPage prevPage) : base(prevPage)
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (m_layout == null)
            {
                m_layout = PageFactory.GetInstance.GetElement("StackLayout").m_visualElement as StackLayout;

                foreach (RecomendationInfo rec in RecomendationsList.recomendations.Where(r => r.visible).OrderBy(r => r.order))
                {
                    FramedButton button = new FramedButton(rec.title, AppManager.GetInstance.GetAppConfig().buttonColor, Recomendation_Clicked, Base.TextGroup.MenuButton)
                    {
                        CustomId = rec.order,
                        HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.07
                    };
                    m_layout.Children.Add(button);
                }
            }

            AppManager.GetInstance.AddCaller(this);
        }

        private void Recomendation_Clicked(object sender, EventArgs e)
        {
            AppManager.GetInstance.SetRecomendationId((sender as FramedButton).CustomId);
            PageFactory.GetInstance.TapManagement(this, "Navigate:CustomPush:ViewRecomendationPage");
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            AppManager.GetInstance.RemoveCaller(this);
        }

        public override bool QueryFinished(string query, int value, string result)
        {
            return false;
        }
    }
}
