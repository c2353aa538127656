using System;
using System.Linq;
using Xamarin.Forms;
using Ixreza.Models;

namespace Ixreza.Views
{
    public class RecommendationsPage : MainPage
    {
        protected StackLayout m_layout = null;

        public RecommendationsPage(MainPage prevPage) : base(prevPage)
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Buttons are built only on the first appearance and are not rebuilt afterwards.
            if (m_layout == null)
            {
                m_layout = PageFactory.GetInstance.GetElement("StackLayout").m_visualElement as StackLayout;

                // Hidden entries are skipped. The order value sorts the buttons ascending and is
                // also stored as CustomId, which is what Recomendation_Clicked hands to
                // SetRecomendationId.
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
        }

        private void Recomendation_Clicked(object sender, EventArgs e)
        {
            AppManager.GetInstance.SetRecomendationId((sender as FramedButton).CustomId);
            PageFactory.GetInstance.TapManagement(this, "Navigate:CustomPush:ViewRecomendationPage");
        }
    }
}
